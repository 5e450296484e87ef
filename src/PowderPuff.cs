/*
 * Builds and plays the client-side effects of a rifle shot. Sound comes from a hash-checked sample
 * file mixed with a synthesized thump, or from the synthesized thump alone. A light, a particle
 * smoke cloud and a visible round with a streak follow the projectile. LoadSolo fills the shared
 * clips once, Cloud and Wisps cache the shared materials, and each projectile's PowderPuff runs
 * Start and then LateUpdate. Harmony patches feed it the muzzle marker, hide the round on hit,
 * play the trigger click and mute the stock reload sound for rifles.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BalancedRifles
{
  // Client facet of the rifle: the powder puff. A transient cloud wearing the shooter's power colour,
  // a short muzzle flash, the report and a visible round with a streak. Everything here is client-only visuals.
  public sealed class PowderPuff : MonoBehaviour
  {
    /// <summary>
    /// Shared clips: clip caches the synthesized report, while solo and click are either both set
    /// by LoadSolo or both left null.
    /// </summary>
    static AudioClip clip, solo, click;

    /// <summary>
    /// Muzzle marker assigned by the Identify patch; its Tip places the smoke and the round.
    /// </summary>
    ArtMarker visual;

    internal RifleHandling handling;
    internal bool secondary;
    internal bool extraHeavy;

    static Material smoke, wisps;
    static Material shotMaterial;
    static Mesh pebble;
    GameObject mote;
    /// <summary>
    /// Per-projectile flight state for the round: prior is the last drawn head, origin the
    /// projectile position at the start, and correction the offset from the projectile to the
    /// muzzle tip.
    /// </summary>
    Vector3 prior, origin, correction;
    int firstFrame;
    GameObject puff;

    LineRenderer streak;

    // The solo-shot recording, decoded straight into floats. The hash first, so a wrong or damaged
    // file is refused rather than played. null when it does not decode.
    internal static float[] Decode(byte[] bytes)
    {
      // Both the length and the hash must match exactly before any bytes are read as samples.
      if(bytes.Length != 129678)return null;
      using(var sha = System.Security.Cryptography.SHA256.Create())
        if(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") != "680B95BD8F48D5FF075183B4E57B15CB6B4BC5CC2FD9FDE65451BA4FD616FE27")return null;
      var samples = new float[55440];
      for(int i = 0; i < samples.Length; i++)
      {
        // Reads signed 16-bit little-endian values from byte 78 + 2 * 9360 onward and scales them
        // into -1..1, so sample 0 comes from bytes 18798 and 18799.
        samples[i] = BitConverter.ToInt16(bytes, 78 + 2 * (9360 + i)) / 32768f;
        // A 120-sample fade-in starts the cut without a click, so sample 60 plays at half gain.
        samples[i] *= Math.Min(1f, i / 120f);
      }
      return samples;
    }

    /// <summary>
    /// Cuts the trigger click from the same raw bytes, starting at sample index 3120, and has no
    /// hash or length check of its own.
    /// </summary>
    internal static float[] ClickSamples(byte[] bytes)
    {
      var samples = new float[3600];
      for(int i = 0; i < samples.Length; i++)
      {
        // The envelope rises over 96 samples and falls over the last 720, so i = 3000 gets
        // 599/720, about 0.83, and i = 3599 gets 0.
        float envelope = Math.Min(1f, Math.Min(i / 96f, (3599 - i) / 720f));
        samples[i] = BitConverter.ToInt16(bytes, 78 + 2 * (3120 + i)) / 32768f * envelope;
      }
      return samples;
    }

    /// <summary>
    /// Builds 0.75 s of noise thump at 24 kHz. The fixed seed makes every call return identical
    /// samples, so the thump under Mix matches the thump in Report.
    /// </summary>
    static float[] Thump()
    {
      var s = new float[18000];
      var r = new System.Random(705);
      float low = 0, deep = 0;
      for(int i = 0; i < s.Length; i++)
      {
        var t = i / 24000.0;
        float noise = (float)(r.NextDouble() * 2 - 1);
        // Two chained one-pole low-pass filters produce a mid layer (low) and a deeper layer
        // (deep) from the same noise.
        low += (noise - low) * .18f; deep += (low - deep) * .044f;
        // Each layer decays at its own rate: at t = 0.1 s the factors are about 0.0009, 0.135 and
        // 0.449, so the deep layer carries the tail.
        float strike = (float)(noise * .44 * Math.Exp(-70 * t) + low * 1.8 * Math.Exp(-20 * t) + deep * 4 * Math.Exp(-8 * t));
        s[i] = Mathf.Clamp(strike, -1, 1);
      }
      return s;
    }

    /// <summary>
    /// Prepends 3360 zeros, which is 70 ms at the 48 kHz rate used for the clip.
    /// </summary>
    internal static float[] LeadIn(float[] mix)
    {
      var s = new float[3360 + mix.Length];
      Array.Copy(mix, 0, s, 3360, mix.Length);
      return s;
    }

    // Lays the 24 kHz thump, upsampled by halves, under the recording; tanh keeps the sum in range.
    internal static void Mix(float[] samples)
    {
      var thump = Thump();
      float body = 0;
      for(int i = 0; i < samples.Length; i++)
      {
        int j = i / 2;
        // Even output samples take thump[j] and odd ones average thump[j] and thump[j+1], so i = 5
        // uses the mean of thump[2] and thump[3]. Past 36000 samples the thump contributes 0.
        float t = j >= thump.Length ? 0f : (i & 1) == 0 ? thump[j] : .5f * (thump[j] + (j + 1 < thump.Length ? thump[j + 1] : 0f));
        // The body term is a slow one-pole low-pass of the thump that adds low-end weight.
        body += (t - body) * .042f;
        float s = 1.55f * samples[i] + .32f * t + .94f * body;
        // Tanh with the 0.93 factor keeps every output within ±0.93 however large the sum gets.
        samples[i] = .93f * (float)Math.Tanh(1.28f * s);
      }
    }

    internal static void LoadSolo(ManualLogSource log)
    {
      try
      {
        var folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        var file = Path.Combine(folder, "Solo.wav");
        // A missing file is not logged and leaves solo and click null, so Start falls back to
        // Report and Trigger stays silent.
        if(!File.Exists(file))return;
        // A size mismatch or a missing Credits.txt throws, which lands in the catch block and logs
        // a fallback warning.
        if(new FileInfo(file).Length != 129678L || !File.Exists(Path.Combine(folder, "Credits.txt")))
          throw new InvalidDataException();
        var bytes = File.ReadAllBytes(file);
        var decoded = Decode(bytes);
        if(decoded == null)throw new InvalidDataException();
        Mix(decoded);
        decoded = LeadIn(decoded);
        var created = AudioClip.Create("CW_Blend", decoded.Length, 1, 48000, false);
        if(!created.SetData(decoded, 0)){UnityEngine.Object.Destroy(created);throw new InvalidDataException();}
        // The click is cut from the raw bytes, not from the mixed samples.
        var fireClick = ClickSamples(bytes);
        var cock = AudioClip.Create("CW_Click", fireClick.Length, 1, 48000, false);
        if(!cock.SetData(fireClick, 0)){UnityEngine.Object.Destroy(cock);UnityEngine.Object.Destroy(created);throw new InvalidDataException();}
        // Both fields are assigned only after both clips succeed, so a failure part-way leaves
        // neither set.
        click = cock;
        solo = created;
      }
      catch(Exception e) { log.LogWarning("Rifle audio fallback active " + e.GetType().Name); }
    }

    // The synthesized report, used when the recording is not available.
    static AudioClip Report()
    {
      if(clip) return clip;
      var s = Thump();
      // Mono at 24 kHz, the rate Thump's samples were generated for.
      clip = AudioClip.Create("CW_Thump", s.Length, 1, 24000, false);
      clip.SetData(s, 0);
      return clip;
    }

    static Color Tint(string key)
    {
      switch(key)
      {
        case "Root":   return new Color(1f, .065f, .025f);
        case "Hare":   return new Color(.40f, .78f, .96f);
        case "Crow":   return new Color(.48f, .33f, .64f);
        case "Oath":   return new Color(1f, .65f, .14f);
        // Unknown ids return alpha 0, and callers test shown.a > 0 to substitute default colours.
        default: return Color.clear;
      }
    }

    // Soft round alpha-blended puff material; null when no usable shader exists.
    static Material Cloud()
    {
      if(smoke) return smoke;
      var shader = Shader.Find("Sprites/Default");
      if(!shader) shader = Shader.Find("Particles/Standard Unlit");
      if(!shader) return null;
      var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false);
      for(int y = 0; y < 48; y++)for(int x = 0; x < 48; x++)
      {
        // Alpha falls linearly from 1 at the centre to 0 at radius 23.5, so a pixel 11.75 away
        // starts at 0.5 before the noise shifts it by up to ±0.2.
        float a = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, y), new Vector2(23.5f, 23.5f)) / 23.5f);
        float n = Mathf.PerlinNoise(x * .13f, y * .13f);
        a = Mathf.Clamp01(a * .9f + (n - .5f) * .4f);
        // The smoothstep a*a*(3-2a) softens the edge of the radial fade.
        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a * (3f - 2f * a)));
      }
      tex.Apply();
      smoke = new Material(shader);
      smoke.mainTexture = tex;
      smoke.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
      smoke.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
      smoke.SetInt("_ZWrite", 0);
      // Queue 3000 draws the puff with transparent geometry, and ZWrite off keeps it from hiding
      // other transparent objects.
      smoke.renderQueue = 3000;
      smoke.EnableKeyword("_ALPHABLEND_ON");
      return smoke;
    }

    /// <summary>
    /// Wisps copies the smoke material, so Cloud must succeed first; this order keeps Wisps from
    /// copying a null material.
    /// </summary>
    internal static void PrepareSmoke() { if(Cloud())Wisps(); }

    // Wisps: clumpy wisp texture with no straight edges, on a copy of the cloud material.
    static Material Wisps()
    {
      if(wisps) return wisps;
      var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
      for(int y = 0; y < 128; y++)for(int x = 0; x < 128; x++)
      {
        float u = x / 127f, v = y / 127f;
        // Three Perlin octaves weighted .54, .29 and .17 (summing to 1) give large clumps with
        // finer breakup.
        float n = .54f * Mathf.PerlinNoise(4f * u + 7f, 4f * v)
                + .29f * Mathf.PerlinNoise(10f * u, 10f * v + 5f)
                + .17f * Mathf.PerlinNoise(28f * u, 28f * v);
        float r = 2f * Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f));
        // r is 0 at the centre and 1 at the edge midpoints. The last factor forces alpha to 0 from
        // r = 1 outward, so the corners stay empty and the noisy threshold removes straight edges.
        float a = Mathf.Clamp01((n - .27f) * 2.6f)
                * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - r) * 1.8f + (n - .55f) * 1.7f))
                * Mathf.Clamp01((1f - r) * 6f);
        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
      }
      // Clamp wrap keeps opposite edges from bleeding into each other when sampled.
      tex.wrapMode = TextureWrapMode.Clamp;
      tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
      wisps = new Material(smoke);
      wisps.mainTexture = tex;
      return wisps;
    }

    // The visible round and its streak, starting at the muzzle tip.
    void ShowRound(Vector3 tip)
    {
      if(!shotMaterial)
      {
        var shader = Shader.Find("Sprites/Default");
        // Without the shader no round or streak is created, and LateUpdate then returns at once
        // because streak stays null.
        if(!shader)return;
        shotMaterial = new Material(shader);
        shotMaterial.name = "CW_ShotInk";
      }
      if(!pebble)
      {
        pebble = new Mesh { name = "CW_Shot" };
        // Six axis points scaled to 0.067 form an octahedron of eight triangles, with a white top,
        // a dark bottom and hot-coloured equator vertices.
        var v = new Vector3[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        for(int i = 0; i < v.Length; i++) v[i] *= 0.067f;
        pebble.vertices = v;
        pebble.triangles = new[] { 0,4,3, 0,3,5, 0,5,2, 0,2,4, 1,3,4, 1,5,3, 1,2,5, 1,4,2 };
        var hot = new Color(1f, 0.72f, 0.31f);
        var dark = new Color(.34f, .20f, .12f);
        pebble.colors = new[] { Color.white, dark, hot, hot, hot, hot };
        pebble.RecalculateBounds();
      }
      origin = transform.position;
      prior = tip;
      // Stores the muzzle offset so LateUpdate can draw the round at the tip and blend it back
      // onto the projectile's path.
      correction = tip - origin;
      firstFrame = Time.frameCount;
      mote = new GameObject("CW_Round");
      mote.transform.SetParent(transform, false);
      mote.transform.position = tip;
      mote.AddComponent<MeshFilter>().sharedMesh = pebble;
      mote.AddComponent<MeshRenderer>().sharedMaterial = shotMaterial;
      var trailObject = new GameObject("CW_Trace");
      trailObject.transform.SetParent(mote.transform, false);
      streak = trailObject.AddComponent<LineRenderer>();
      streak.sharedMaterial = shotMaterial;
      streak.useWorldSpace = true;
      streak.positionCount = 2;
      streak.startWidth = .008f; streak.endWidth = .057f;
      streak.startColor = new Color(1f, .58f, .22f, 0f);
      streak.endColor = new Color(1f, .85f, .5f, .94f);
      // Both streak ends start at the tip, so the streak has zero length until the projectile
      // moves.
      streak.SetPosition(0, prior); streak.SetPosition(1, prior);
    }

    void LateUpdate()
    {
      if(!streak)return;
      // In the frame the round was created, the tip is read again and the round, smoke and streak
      // are snapped to it without advancing the streak.
      if(Time.frameCount == firstFrame && visual)
      {
        origin = transform.position;
        prior = visual.Tip;
        correction = prior - origin;
        mote.transform.position = prior;
        if(puff)puff.transform.position = prior;
        streak.SetPosition(0, prior); streak.SetPosition(1, prior);
        return;
      }
      // The offset from projectile to muzzle tip fades out over the first five metres of flight.
      float p = 1f - Mathf.SmoothStep(0f, 1f, Vector3.Distance(transform.position, origin) / 5f);
      var head = transform.position + correction * p;
      mote.transform.position = head;
      var tail = prior - head;
      // Moves under 1 mm skip the update and keep prior, so the streak never collapses to a point.
      if(tail.sqrMagnitude < 1e-6f) return;
      // The tail runs back toward the previous head, but never more than 1.25 m.
      streak.SetPosition(0, head + Vector3.ClampMagnitude(tail, 1.25f)); streak.SetPosition(1, head);
      prior = head;
    }

    void Start()
    {
      // Nothing is drawn without a graphics device or when no ZNetScene instance exists.
      if(SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || !ZNetScene.instance)return;
      // Secondary projectiles get only the round: no smoke, light or sound.
      if(secondary) { ShowRound(visual ? visual.Tip : transform.position); return; }
      var smokey = new GameObject("CW_smoke");
      smokey.transform.position = transform.position;
      smokey.transform.rotation = transform.rotation;
      puff = smokey;
      if(visual) smokey.transform.position = visual.Tip;
      // The whole smoke object, including light, audio and particles, is destroyed after 5.5 s.
      UnityEngine.Object.Destroy(smokey, 5.5f);
      var handling = this.handling ?? RifleHandling.Lookup("$ORCW_Drift");
      var shown = Tint(handling.Id);
      bool ember = handling.Id == "Root";
      var flash = smokey.AddComponent<Light>();
      flash.color = shown.a > 0 ? shown : new Color(1f, .56f, .2f);
      flash.range = ember ? 3.1f : 2.1f;
      flash.intensity = ember ? 2.1f : 1.25f;
      // The flash lasts 0.1 s for Root and 0.065 s otherwise.
      UnityEngine.Object.Destroy(flash, ember ? .1f : .065f);
      var shot = smokey.AddComponent<AudioSource>();
      shot.spatialBlend = 1f;
      // Example: with the recording loaded, extraHeavy set and Volume 1, the level is .66 * 1.12 =
      // .7392.
      shot.volume = (solo ? .66f : .52f) * (extraHeavy ? 1.12f : 1f) * Presentation.Volume;
      shot.minDistance = 3f;
      shot.maxDistance = 52f;
      shot.rolloffMode = AudioRolloffMode.Linear;
      shot.playOnAwake = false;
      shot.PlayOneShot(solo ? solo : Report());
      ShowRound(smokey.transform.position);
      // Without a usable shader the shot still has its light, sound and round, but no smoke.
      if(!Cloud())return;
      var cloud = smokey.AddComponent<ParticleSystem>();
      // The system is stopped and cleared, and emission is disabled, so particles appear only from
      // the explicit Emit calls below.
      cloud.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); var m = cloud.main; m.loop = false;
      m.simulationSpace = ParticleSystemSimulationSpace.World;
      var emit = cloud.emission; emit.enabled = false;
      var sh = cloud.shape; var n = cloud.noise; var vel = cloud.velocityOverLifetime; var size = cloud.sizeOverLifetime; size.enabled = true; var colour = cloud.colorOverLifetime; colour.enabled = true;
      var grad = new Gradient();
      cloud.GetComponent<ParticleSystemRenderer>().sharedMaterial = Wisps();
      // Example: a Lifetime of 1 gives particles 3.6 to 5.1 s.
      m.startLifetime = new ParticleSystem.MinMaxCurve(3.6f * handling.Lifetime, 5.1f * handling.Lifetime);
      float scale = handling.Lifetime * (ember ? 1.55f : 1f);
      m.startSize = new ParticleSystem.MinMaxCurve(.48f * scale, 1.13f * scale);
      m.maxParticles = 64;
      m.startSpeed = 0f;
      m.gravityModifier = 0f;
      // The cloud billows out quickly, then keeps growing slowly; RiflePlume drives it after this.
      m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
      sh.enabled = false;
      n.enabled = false;
      vel.enabled = false;
      // Particle size reaches 68% within the first 2.2% of its life, 121% by 12%, and 210% at the
      // end.
      size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
        new Keyframe(0f, .12f), new Keyframe(.022f, .68f), new Keyframe(.12f, 1.21f),
        new Keyframe(.5f, 1.58f), new Keyframe(1f, 2.1f)));
      smokey.AddComponent<RiflePlume>().Init(cloud, ember);
      var band = ember
        ? new GradientColorKey[] {
            new GradientColorKey(new Color(1f, .68f, .25f), 0f),       // yellow edge
            new GradientColorKey(new Color(1f, .12f, .028f), .018f),    // glowing orange-red edge
            new GradientColorKey(new Color(.91f, .032f, .022f), .07f),
            new GradientColorKey(new Color(.57f, .041f, .045f), .30f),
            new GradientColorKey(new Color(.33f, .07f, .085f), .62f), // red-brown
            new GradientColorKey(new Color(.34f, .22f, .23f), 1f), // rose dust
          }
        : new GradientColorKey[] {
            new GradientColorKey(shown.a > 0 ? shown : new Color(1f, .65f, .22f), 0f),
            new GradientColorKey(shown.a > 0 ? shown : new Color(.57f, .55f, .52f), .018f),
            new GradientColorKey(
              Color.Lerp(new Color(.81f, .79f, .74f), shown, shown.a * .72f), .28f),
            new GradientColorKey(new Color(.70f, .72f, .73f), 1f),
          };
      // Alpha is scaled by handling.Opacity, falling from .65 at birth to 0 at death.
      grad.SetKeys(band, new[] {
        new GradientAlphaKey(.65f * handling.Opacity, 0f), new GradientAlphaKey(.39f * handling.Opacity, .08f),
        new GradientAlphaKey(.29f * handling.Opacity, .42f), new GradientAlphaKey(.14f * handling.Opacity, .73f),
        new GradientAlphaKey(0f, 1f) });
      colour.color = new ParticleSystem.MinMaxGradient(grad);
      cloud.Play();
      cloud.Emit(Presentation.Particles(handling.Count));
      var hot = new ParticleSystem.EmitParams { startSize = .024f, startLifetime = .68f,
        startColor = ember ? new Color(1f, .38f, .16f, .9f) : new Color(.78f, .72f, .59f, .55f) };
      // Small, short-lived sparks, a sixth of the main count but at least two, so a count of 18
      // gives 3 and a count of 6 gives 2.
      cloud.Emit(hot, Presentation.Particles(Math.Max(2, handling.Count / 6)));
    }

    // Mutes the stock reload-start sound while a rifle is held.
    [HarmonyPatch(typeof(AnimationEffect), "Effect", new Type[] { typeof(AnimationEvent) })]
    static class ReloadSound
    {
      // Returning false skips the original Effect. That happens only for the sfx_reload_start
      // effect on a player whose current weapon uses $orcw_ammo and passes IsRifle; every other
      // case runs the stock code.
      static bool Prefix(AnimationEffect __instance, AnimationEvent __0)
      {
        if(__0 == null) return true;
        var effect = __0.objectReferenceParameter as GameObject;
        if(!effect || effect.name != "sfx_reload_start") return true;
        var player = __instance.GetComponentInParent<Player>();
        if(!player) return true;
        var weapon = player.GetCurrentWeapon();
        return weapon == null || weapon.m_shared == null || weapon.m_shared.m_ammoType != "$orcw_ammo" || !Progression.IsRifle(weapon.m_shared.m_name);
      }
    }

    // The local shooter hears the trigger click when a rifle attack starts.
    [HarmonyPatch(typeof(Attack), "Start")]
    static class Trigger
    {
      static void Postfix(bool __result, Humanoid __0, ItemDrop.ItemData __5)
      {
        // Plays only for the local player's successful rifle attack, and only when the recording
        // and click clips are both loaded.
        if(!__result || !click || !solo || !__0 || __0 != Player.m_localPlayer
          || __5 == null || __5.m_shared == null || !Progression.IsRifle(__5.m_shared.m_name))return;
        var holder = new GameObject("CW_Trigger");
        // Placed 1.3 m above the player's position.
        holder.transform.position = __0.transform.position + Vector3.up * 1.3f;
        var source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.volume = .9f * Presentation.Volume;
        source.minDistance = 3f;
        source.maxDistance = 52f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.PlayOneShot(click);
        // The click is 3600 samples at 48 kHz, 75 ms, so the half-second lifetime covers it.
        UnityEngine.Object.Destroy(holder, .5f);
      }
    }

    // Ties the puff to the shooter's muzzle once the projectile is set up.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    static class Identify
    {
      static void Postfix(Projectile __instance, Character __0, ItemDrop.ItemData __4)
      {
        // Skipped when Art.Headless is set and for items whose ammo type is not $orcw_ammo.
        if(Art.Headless || __4 == null || __4.m_shared == null || __4.m_shared.m_ammoType != "$orcw_ammo")return;
        var powder = __instance.GetComponent<PowderPuff>();
        if(!powder)return;
        if(!__0)return;
        powder.visual = RifleHandling.Muzzle(__0, __4);
      }
    }

    // Hides the visible round when the projectile hits.
    [HarmonyPatch(typeof(Projectile), "RPC_OnHit")]
    static class EndFlight
    {
      static void Postfix(Projectile __instance)
      {
        var powder = __instance.GetComponent<PowderPuff>();
        // The streak is a child of the mote, so deactivating the mote hides both.
        if(powder && powder.mote) powder.mote.SetActive(false);
      }
    }
  }
}
