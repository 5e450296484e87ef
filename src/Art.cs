/*
 * Loads an optional asset bundle stored next to the plugin assembly and, for each catalog entry,
 * hides the game's item renderers and puts a bundled model with a grip anchor in their place.
 * Entry parses one 22-field pipe-separated catalog line, and its Key names the prefab in the
 * bundle. A Harmony postfix on VisEquipment.AttachItem finds that model's ArtMarker. In the left
 * hand it records the owner, so LateUpdate can tilt the rifle and, during the local player's
 * reload, pull the right arm toward it with a two-bone reach. On the back it can add a BackSling
 * that draws a generated leather strap. Presentation binds the client settings; on headless runs
 * nothing loads or binds, and its getters return defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Logging;

namespace BalancedRifles {
// Visual assets for local cosmetics.
internal static class Art {
 static AssetBundle bundle;

 /// <summary>
 /// True when the graphics device type is Null, which is how Unity reports a run with no renderer.
 /// Load and Initialize return early in that case, so the bundle and every config entry stay null.
 /// </summary>
 internal static bool Headless {
  get { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; }
 }

 /// <summary>
 /// If the bundle file is absent or fails to load, bundle stays null and a warning is logged.
 /// Install then returns at once, so the game's own models stay in place.
 /// </summary>
 internal static void Load(ManualLogSource log) {
  if (Headless) return;
  PowderPuff.LoadSolo(log);
  PowderPuff.PrepareSmoke();
  string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "balancedrifles");
  if (File.Exists(path)) bundle = AssetBundle.LoadFromFile(path);
  if (!bundle) log.LogWarning("Art bundle missing. Using the default models.");
 }

 // Attach a weapon's distinct visual model.
 public static void Install(GameObject go, Entry e, int index) {
  if (!bundle) return;
  GameObject prefab = bundle.LoadAsset<GameObject>(e.Key);
  if (!prefab) {
   Debug.LogWarning("Unavailable model " + e.Key);
   return;
  }
  // Tries three child names in order and uses the first one found as the parent of the new model.
  Transform origin = go.transform.Find("attach") ?? go.transform.Find("attach_skin") ?? go.transform.Find("default");
  if (!origin) throw new Exception("No visual root for " + e.Key);
  // The renderers are collected before Instantiate, so only the original visuals are hidden. The
  // new model's renderers also end up under origin and must stay visible.
  Renderer[] hidden = origin.GetComponentsInChildren<Renderer>(true);
  GameObject model = UnityEngine.Object.Instantiate(prefab, origin, false);
  ArtMarker marker = model.AddComponent<ArtMarker>();
  // Only non-ammo entries (Yield <= 1) get a grip anchor. Ammo keeps localTip at zero, and Fit
  // uses that to skip it. Anchor throws for an Id it does not list.
  if (!e.Ammo) marker.localTip = ArtMarker.Anchor(e.Id);
  // The new model gets the original root's layer, so cameras and culling treat it the same way.
  foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = origin.gameObject.layer;
  // Keep one distinct shape per rifle.
  foreach (LODGroup lod in origin.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
  // forceRenderingOff keeps these renderers from drawing even if something sets enabled back to
  // true.
  foreach (Renderer r in hidden) { r.enabled = false; r.forceRenderingOff = true; }
  // The rotation, offset and 1.3 scale apply to rifles only. Ammo keeps the prefab's own
  // transform.
  if (!e.Ammo) {
   // Align the export axis with the grip.
   model.transform.localEulerAngles = new Vector3(0, 90, 0);
   model.transform.localPosition = new Vector3(0, 0.055f, -0.115f);
   model.transform.localScale = Vector3.one * 1.3f;
  }
 }
}

// Catalog and presentation entries.
public class Entry {
 /// <summary>
 /// Field positions: 0 Id, 1 Name, 2 Tier, 3 Station, 4 Level, 5 Yield, 6 Power, 7 Damage, 8 Cycle,
 /// 9 Stamina, 10 Push, 11 Ambush, 12 Walk, 13 Accent, 14 costs, 15 Text, 16 Step, 17 Gates, 18
 /// upgrade costs, 19 Drain, 20 Recoil, 21 Durability.
 /// </summary>
 public string Id, Name, Tier, Station, Damage, Accent, Text;
 public int Level, Yield, Power, Push, Durability;
 public float Cycle, Stamina, Ambush, Walk, Drain, Recoil;
 public int Step;
 public int[] Gates;
 /// <summary>
 /// Name of the prefab looked up in the bundle: the Id with the "ORCW_" prefix.
 /// </summary>
 public string Key { get { return "ORCW_" + Id; } }
 public Dictionary<string, int> Costs = new Dictionary<string, int>();
 public Dictionary<string, int> Upgrade = new Dictionary<string, int>();
 /// <summary>
 /// For example, Yield 20 counts as ammo and Yield 1 as a rifle.
 /// </summary>
 public bool Ammo { get { return Yield > 1; } }
 public Entry(string line) {
  string[] p = line.Split('|');
  // The float fields are parsed with the invariant culture, so '.' is always the decimal point.
  // The int fields other than Durability use the current culture.
  if (p.Length != 22) throw new FormatException("Expected 22 catalog fields");
  Drain = float.Parse(p[19], System.Globalization.CultureInfo.InvariantCulture);
  Recoil = float.Parse(p[20], System.Globalization.CultureInfo.InvariantCulture);
  Durability = int.Parse(p[21], System.Globalization.CultureInfo.InvariantCulture);
  Id = p[0]; Name = p[1]; Tier = p[2]; Station = p[3]; Level = int.Parse(p[4]); Yield = int.Parse(p[5]);
  Power = int.Parse(p[6]); Damage = p[7];
  Cycle = float.Parse(p[8], System.Globalization.CultureInfo.InvariantCulture); Stamina = float.Parse(p[9], System.Globalization.CultureInfo.InvariantCulture);
  Push = int.Parse(p[10]); Ambush = float.Parse(p[11], System.Globalization.CultureInfo.InvariantCulture); Walk = float.Parse(p[12], System.Globalization.CultureInfo.InvariantCulture);
  Accent = p[13];
  // Parses comma-separated name:count pairs; for example, "Wood:10,Iron:2" gives two entries. A
  // repeated name makes Dictionary.Add throw, and a piece without ':' fails when x[1] is read.
  foreach (string c in p[14].Split(',')) { string[] x = c.Split(':'); Costs.Add(x[0], int.Parse(x[1])); }
  Text = p[15];
  Step = int.Parse(p[16]);
  Gates = Array.ConvertAll(p[17].Split(','), int.Parse);
  // Upgrade costs are read only for rifles, so field 18 of an ammo line is ignored.
  if (!Ammo) foreach (string c in p[18].Split(',')) { string[] x = c.Split(':'); Upgrade.Add(x[0], int.Parse(x[1])); }
 }
}

// Local presentation settings.
internal static class Presentation {
 static BepInEx.Configuration.ConfigEntry<int> volume, smoke;
 static BepInEx.Configuration.ConfigEntry<bool> pose, diagonal, remember;

 /// <summary>
 /// Copies an older settings file from the same folder, but only when this plugin's file does not
 /// exist yet and the older one does. Reload makes the config read the copied values. Initialize
 /// calls this before any Bind, so bound entries start from the imported values. Returns whether a
 /// copy was made.
 /// </summary>
 internal static bool ImportLegacy(BepInEx.Configuration.ConfigFile config) {
  string target = config.ConfigFilePath;
  string source = Path.Combine(Path.GetDirectoryName(target), "symevik.cinderwake.cfg");
  if (File.Exists(target) || !File.Exists(source)) return false;
  File.Copy(source, target, false);
  config.Reload();
  return true;
 }

 internal static void Initialize(BepInEx.Configuration.ConfigFile config) {
  if (Art.Headless) return;
  // Import is best effort.
  try { ImportLegacy(config); }
  catch (Exception e) { Debug.LogWarning("Balanced Rifles settings import failed: " + e.GetType().Name); }
  // Both percentage settings are limited to the range 0 to 100.
  BepInEx.Configuration.AcceptableValueRange<int> percent = new BepInEx.Configuration.AcceptableValueRange<int>(0, 100);
  volume = config.Bind("Client", "VolumePercent", 100, new BepInEx.Configuration.ConfigDescription("Firing sound volume.", percent));
  smoke = config.Bind("Client", "SmokePercent", 100, new BepInEx.Configuration.ConfigDescription("Local smoke particle count.", percent));
  diagonal = config.Bind("Client", "DiagonalCarry", true, "Wear the leather shoulder sling on stowed rifles. Turn off to use the original upright pose.");
  remember = config.Bind("Client", "RememberLoadedRifles", true, "Remember completed reloads per character and rifle across equipment changes and saves. Turn off to use normal reloads.");
  pose = config.Bind("Client", "ReloadPose", true, "Apply the local hand pose during reload.");
 }

 /// <summary>
 /// When the config was never bound (headless), Remember reports false, Volume 1, and Diagonal and
 /// Pose true.
 /// </summary>
 internal static bool Remember { get { return remember != null && remember.Value; } }
 /// <summary>
 /// Converts the percentage to a factor; for example, 40 gives 0.4.
 /// </summary>
 internal static float Volume { get { return volume != null ? volume.Value * 0.01f : 1f; } }
 internal static bool Diagonal { get { return diagonal == null || diagonal.Value; } }
 internal static bool Pose { get { return pose == null || pose.Value; } }
 internal static int Particles(int count) {
  // Integer division with +50 rounds to the nearest whole number. For example, count 5 at 50%
  // gives (250+50)/100 = 3, and count 7 at 30% gives 260/100 = 2.
  return smoke != null ? (count * smoke.Value + 50) / 100 : count;
 }
}

// Local mirror of Valheim's fixed-step reload progress.
internal static class ReloadMotion {
 /// <summary>
 /// Returns raw unchanged when the duration or step is not positive, or when raw lies outside the
 /// open range 0 to 1. Otherwise it holds progress back by the part of the fixed step not yet run.
 /// The result never exceeds raw, and never falls below previous unless previous is above raw.
 /// Example: raw .5, duration 2, step .02, remainder .005 give movement .015 and .5 - .0075 =
 /// .4925; if previous is .49, the result is .4925.
 /// </summary>
 internal static float Phase(float raw, float previous, float duration, float step, float remainder) {
  if (duration <= 0f || step <= 0f || raw <= 0f || raw >= 1f) return raw;
  // Next fixed-step position.
  float movement = Math.Max(0f, step - Math.Max(0f, remainder));
  return Math.Min(raw, Math.Max(previous, raw - movement / duration));
 }
}

// Client-only placement and rifle-only hand pose.
[DefaultExecutionOrder(-40)]
public sealed class ArtMarker : MonoBehaviour {
 /// <summary>
 /// Set by Fit only for the left-hand attach. Until then LateUpdate does nothing, so a marker on
 /// the back stays inert.
 /// </summary>
 Transform wearer;
 Quaternion neutral;
 // Preserve Valheim's pose.
 Quaternion baseUpper, baseElbow, baseHand;
 Quaternion appliedUpper, appliedElbow, appliedHand;
 bool applied;
 // Reload target.
 Player owner;
 Transform upper, elbow, hand;
 bool searched;
 // Reload lifetime.
 object activeReload;
 // Smooth targets.
 bool tracking;
 Vector3 smoothReach;
 // Persistent SmoothDamp velocity.
 Vector3 reachVelocity;
 Vector3 smoothBend;
 Quaternion smoothWrist;
 /// <summary>
 /// The last output of Phase, passed back in as previous on the next frame.
 /// </summary>
 float visualProgress;
 // Detect replacement.
 float lastProgress;
 // Ease away near body.
 float clearance;
 public Vector3 localTip;

 // Exact undo.
 void Restore() {
  if (!applied) return;
  applied = false;
  // applied is cleared first, so missing bones do not make every later frame try again.
  if (!upper || !elbow || !hand) return;
  // Another pose pass owns the change.
  if (Mathf.Abs(Quaternion.Dot(upper.localRotation, appliedUpper)) > 0.999999f) upper.localRotation = baseUpper;
  if (Mathf.Abs(Quaternion.Dot(elbow.localRotation, appliedElbow)) > 0.999999f) elbow.localRotation = baseElbow;
  if (Mathf.Abs(Quaternion.Dot(hand.localRotation, appliedHand)) > 0.999999f) hand.localRotation = baseHand;
 }

 /// <summary>
 /// Undoing the pose before the next frame's work keeps the reach offset from stacking frame after
 /// frame.
 /// </summary>
 void FixedUpdate() { if (applied) Restore(); }
 void Update() { if (applied) Restore(); }
 /// <summary>
 /// Also clears the tracking state, so the next enable starts without stale smoothing.
 /// </summary>
 void OnDisable() { Restore(); ResetMotion(); }

 void LateUpdate() {
  if (!wearer || !transform.parent) return;
  // Local effect only.
  float facing = Vector3.Dot(transform.parent.forward, wearer.forward);
  // facing of .95 or more gives 0, and .64 or less gives 1, with smoothstep easing in between. For
  // example, .795 gives InverseLerp .5, smoothstep .5, and a roll of 5.75 degrees.
  float yawReturn = Mathf.InverseLerp(.95f, .64f, facing); yawReturn = yawReturn * yawReturn * (3f - 2f * yawReturn);
  Quaternion live = neutral * Quaternion.AngleAxis(11.5f * yawReturn, Vector3.forward);
  Vector3 side = wearer.InverseTransformDirection(transform.parent.TransformDirection(live * Vector3.right));
  // side is the rifle's right axis in the player's space. turn and climb are products of smooth
  // windows over its components, adding up to 6.5 degrees of yaw and 3 degrees of roll.
  float turn = Blend(.18f, .32f, side.x) * Blend(.70f, .82f, -side.z) * Blend(0f, .035f, -side.y);
  float climb = Blend(.25f, .44f, side.z) * Blend(.44f, .56f, -side.y) * Blend(.36f, .55f, side.x);
  transform.localRotation = live * Quaternion.Euler(0, -6.5f * turn, 3f * climb);
  if (Presentation.Pose) ReloadPose(); else ResetMotion();
 }

 static float Blend(float from, float to, float v) {
  // A smooth ramp from 0 to 1 as v moves from 'from' to 'to'; when from > to, the ramp runs the
  // other way. For example, Blend(.14, .52, .33) = .5.
  return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, v));
 }

 /// <summary>
 /// Leaves searched and the found bones as they are, so the bone search is not repeated.
 /// </summary>
 void ResetMotion() { activeReload = null; tracking = false; reachVelocity = Vector3.zero; lastProgress = visualProgress = clearance = 0f; }

 void ReloadPose() {
  // Poses only the local player's unloaded weapon, and only outside an attack.
  if (!owner || owner != Player.m_localPlayer || owner.InAttack() || owner.IsWeaponLoaded()) { ResetMotion(); return; }
  string name;
  float raw;
  Player.MinorActionData action;
  owner.GetActionProgress(out name, out raw, out action);
  if (action == null || action.m_type != Player.MinorActionData.ActionType.Reload || action.m_item == null || action.m_item != owner.GetCurrentWeapon()) { ResetMotion(); return; }
  // Raw progress can repeat after sheathe.
  if (!ReferenceEquals(action, activeReload) || raw < lastProgress) { ResetMotion(); activeReload = action; }
  lastProgress = raw;
  // Valheim applies release while Time.time still belongs to the fixed step.
  // Reuse its own pending Unity time, which also follows TimeScale.
  float progress = visualProgress = ReloadMotion.Phase(raw, visualProgress, action.m_duration, Time.fixedDeltaTime, (float)(Time.timeAsDouble - Time.fixedTimeAsDouble));
  float desired = Blend(.14f, .52f, Vector3.Dot(-transform.right, wearer.up));
  // Eases clearance toward how far the rifle's left axis points up, at an exponential rate of 28
  // per second.
  clearance = Mathf.Lerp(clearance, desired, 1f - Mathf.Exp(-Time.deltaTime * 28f));
  // Weight ramps in over progress .015 to .16 and back out over .74 to .97, scaled by clearance.
  float strength = Blend(.015f, .16f, progress) * (1f - Blend(.74f, .97f, progress)) * clearance;
  if (progress <= 0f || progress >= 1f) { tracking = false; return; }
  // The search runs once per marker and needs the RightArm > RightForeArm > RightHand chain. If
  // that chain is not found, the bones stay null and the pose is never applied.
  if (!searched) {
   searched = true;
   foreach (Transform candidate in owner.GetComponentsInChildren<Transform>())
    if (candidate.name == "RightHand" && candidate.parent && candidate.parent.name == "RightForeArm" && candidate.parent.parent && candidate.parent.parent.name == "RightArm") { hand = candidate; elbow = hand.parent; upper = elbow.parent; break; }
  }
  if (!upper || !elbow || !hand) return;
  // A fixed point on the holder, separate from localTip.
  Vector3 tip = transform.TransformPoint(new Vector3(.205f, .103f, -.025f));
  Vector3 right = wearer.right;
  Vector3 shoulder = upper.position + right * .145f - Vector3.up * .445f + wearer.forward * .12f;
  Vector3 reload = tip + right * .115f + Vector3.up * .14f;
  float bring = Blend(.17f, .61f, progress);
  // A quadratic Bezier from a point below the shoulder, through a point above and beside the tip,
  // to the tip, with bring as the parameter.
  Vector3 target = Vector3.Lerp(Vector3.Lerp(shoulder, reload, bring), Vector3.Lerp(reload, tip, bring), bring);
  Reach(target, strength);
 }

 /// <summary>
 /// Two-bone reach: moves the hand weight of the way toward target, keeping both bone lengths and
 /// choosing a bend direction for the elbow.
 /// </summary>
 void Reach(Vector3 target, float weight) {
  Vector3 shoulder = upper.position, elbowPosition = elbow.position, handPosition = hand.position;
  Vector3 upperBone = elbowPosition - shoulder; float upperLength = upperBone.magnitude;
  Vector3 foreBone = handPosition - elbowPosition; float foreLength = foreBone.magnitude;
  Vector3 desired = Vector3.Lerp(handPosition, target, weight) - shoulder;
  if (upperLength < .01f || foreLength < .01f || desired.sqrMagnitude < .001f) return;
  Vector3 localDesired = wearer.InverseTransformPoint(shoulder + desired);
  Quaternion localWrist = Quaternion.Inverse(wearer.rotation) * hand.rotation;
  float dt = Time.deltaTime, blend = 1f - Mathf.Exp(-dt * 24f);
  // Mixes the smoothed values in over progress 0 to .045 and back out over .88 to .99; in the
  // middle it follows them fully, and at both ends it follows the raw targets.
  float correction = Blend(0f, .045f, visualProgress) * (1f - Blend(.88f, .99f, visualProgress));
  // The first frame, or a hitch longer than .1 s, resets the smoothing to the current pose instead
  // of easing from old values.
  if (!tracking || dt > .1f) { smoothReach = localDesired; reachVelocity = Vector3.zero; smoothWrist = localWrist; smoothBend = wearer.InverseTransformDirection(elbowPosition - shoulder).normalized; tracking = true; }
  else if (dt > 0f) { smoothReach = Vector3.SmoothDamp(smoothReach, localDesired, ref reachVelocity, .055f, 8f, dt); smoothWrist = Quaternion.Slerp(smoothWrist, localWrist, blend); }
  desired = wearer.TransformPoint(Vector3.Lerp(localDesired, smoothReach, correction)) - shoulder;
  if (desired.sqrMagnitude < .001f) return;
  Vector3 direction = desired.normalized;
  // The clamp keeps the triangle possible. along uses the law of cosines. For example, both bones
  // .3 long and distance .4 give along .2 and an elbow offset of sqrt(.09-.04) ≈ .224.
  float distance = Mathf.Clamp(desired.magnitude, Mathf.Abs(upperLength - foreLength) + .005f, upperLength + foreLength - .003f);
  float along = (upperLength * upperLength - foreLength * foreLength + distance * distance) / (2f * distance);
  Vector3 bend = Vector3.ProjectOnPlane(elbowPosition - shoulder, (handPosition - shoulder).normalized);
  // Contract inward and down.
  bend = Vector3.ProjectOnPlane(Vector3.Lerp(bend, wearer.right * .23f - Vector3.up * .18f - wearer.forward * .100f, weight * .72f), direction);
  if (bend.sqrMagnitude < .00001f) return;
  Vector3 localBend = wearer.InverseTransformDirection(bend.normalized);
  smoothBend = Vector3.Slerp(smoothBend, localBend, blend);
  Vector3 bendNow = Vector3.ProjectOnPlane(wearer.TransformDirection(smoothBend), direction);
  if (bendNow.sqrMagnitude > .001f) bend = Vector3.Slerp(bend.normalized, bendNow.normalized, correction);
  Vector3 middle = shoulder + direction * along + bend.normalized * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
  Quaternion wrist = Quaternion.Slerp(hand.rotation, wearer.rotation * smoothWrist, correction);
  // Bone rotations before the change, kept for Restore.
  baseUpper = upper.localRotation; baseElbow = elbow.localRotation; baseHand = hand.localRotation;
  upper.rotation = Quaternion.FromToRotation(elbowPosition - shoulder, middle - shoulder) * upper.rotation;
  // Uses hand.position after the upper arm has turned, so this order is needed: the upper arm sets
  // the elbow first, then the forearm aims at the final hand point.
  elbow.rotation = Quaternion.FromToRotation(hand.position - elbow.position, shoulder + direction * distance - elbow.position) * elbow.rotation;
  // At full weight the hand rotates 70% of the way toward wrist.
  hand.rotation = Quaternion.Slerp(hand.rotation, wrist, 1f - .3f * weight);
  appliedUpper = upper.localRotation; appliedElbow = elbow.localRotation; appliedHand = hand.localRotation;
  applied = true;
 }

 public Vector3 Tip { get { return transform.TransformPoint(localTip); } }

 // Mesh-to-grip anchors.
 internal static Vector3 Anchor(string id) {
  float local;
  switch (id) {
   case "Drift": local = -0.470f; break;
   case "Copper": local = -0.540f; break;
   case "Marsh": local = -0.6325f; break;
   case "Moon": local = -0.630f; break;
   case "Thorn": local = -0.665f; break;
   case "Husk": local = -0.600f; break;
   case "Cairn": local = -0.680f; break;
   case "Root": local = -0.545f; break;
   case "Hare": local = -0.5105f; break;
   case "Crow": local = -0.716f; break;
   case "Oath": local = -0.7295f; break;
   default: throw new ArgumentException("Unknown visual " + id);
  }
  return new Vector3(local, .013f, 0);
 }

 [HarmonyLib.HarmonyPatch(typeof(VisEquipment), "AttachItem")]
 static class Fit {
  /// <summary>
  /// __2 is the attach joint. Only the back-shield and left-hand joints are handled, and markers
  /// with a zero localTip (ammo) are skipped.
  /// </summary>
  static void Postfix(VisEquipment __instance, Transform __2, GameObject __result) {
   if (!__result || !__2 || (__2 != __instance.m_backShield && __2 != __instance.m_leftHand)) return;
   ArtMarker marker = __result.GetComponentInChildren<ArtMarker>(true);
   if (!marker || marker.localTip == Vector3.zero) return;
   if (__2 == __instance.m_backShield) {
    marker.transform.localPosition += new Vector3(.003f, -.155f + .042f, -.029f);
    Player owner = __instance.GetComponentInParent<Player>();
    if (Presentation.Diagonal && owner) marker.gameObject.AddComponent<BackSling>().Bind(owner);
   } else {
    Player owner = __instance.GetComponentInParent<Player>(); if (!owner) return;
    // The current local rotation becomes neutral, the base that LateUpdate tilts from.
    marker.neutral = marker.transform.localRotation; marker.wearer = owner.transform; marker.owner = owner;
   }
  }
 }
}

// Display-only shoulder sling.
[DefaultExecutionOrder(120)]
internal sealed class BackSling : MonoBehaviour {
 /// <summary>
 /// Runs LateUpdate late in the frame and places the sling from the arm and hip bones.
 /// </summary>
 Transform left, right, hips, body;
 static readonly Quaternion Tilt = Quaternion.AngleAxis(9, Vector3.right) * Quaternion.AngleAxis(-83, Vector3.forward);
 static readonly Vector3 Centre = new Vector3(.259f, -.267f, -.245f);
 static Mesh leather;
 static Material hide;

 public void Bind(Player player) {
  body = player.transform;
  Transform search = transform.parent;
  while (search && search != body && search.name != "Hips") search = search.parent;
  if (!search || search == body) { enabled = false; return; }
  foreach (Transform t in search.GetComponentsInChildren<Transform>()) {
   if (t.name == "LeftArm" && !left) left = t;
   if (t.name == "RightArm" && !right) right = t;
   if (t.name == "Hips" && !hips) hips = t;
  }
  if (!left || !right || !hips) { enabled = false; return; }
  transform.localScale = Vector3.one * 1.12f;
  // Places the sling once now, before its first frame.
  LateUpdate();
  // One mesh and one material are shared by every sling.
  if (!leather) leather = CreateStrap();
  if (!hide) hide = CreateHide();
  if (!hide) return;
  GameObject child = new GameObject("ORCW_LeatherSling");
  child.layer = gameObject.layer;
  child.transform.SetParent(transform, false);
  Quaternion inverse = Quaternion.Inverse(Tilt);
  child.transform.localRotation = inverse;
  child.transform.localScale = Vector3.one / 1.12f;
  // Undoes this object's Tilt, its 1.12 scale and its Centre offset. World position = chest +
  // frame*Centre + frame*Tilt*1.12*(Tilt⁻¹*-Centre/1.12) = chest, and rotation = frame, so the
  // strap sits in the chest frame.
  child.transform.localPosition = inverse * -Centre / 1.12f;
  child.AddComponent<MeshFilter>().sharedMesh = leather;
  child.AddComponent<MeshRenderer>().sharedMaterial = hide;
 }

 void LateUpdate() {
  if (!left || !right || !hips || !body) return;
  // upward points from the hips to the chest. LookRotation aims z outward from the chest and y
  // along that line.
  Vector3 chest = (left.position + right.position) * .5f, upward = chest - hips.position;
  Vector3 across = right.position - left.position, outward = Vector3.Cross(across, upward);
  // The cross product's sign depends on bone layout, so it is flipped to match the body's forward.
  if (outward.sqrMagnitude < .0001f) return; if (Vector3.Dot(outward, body.forward) < 0) outward = -outward;
  Quaternion frame = Quaternion.LookRotation(outward, upward);
  transform.SetPositionAndRotation(chest + frame * Centre, frame * Tilt);
 }

 Material CreateHide() {
  // Copies the first child MeshRenderer's material, so the strap is shaded like the rifle.
  Material replica = GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
  Texture2D image = new Texture2D(32, 128, TextureFormat.RGBA32, true) { name = "ORCW_OiledHide", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
  for (int y = 0; y < 128; y++) for (int x = 0; x < 32; x++) {
   // edge is the distance to the nearer side column. Columns 0 to 2 form a dark border, column 4
   // gets stitch dashes on 3 of every 5 rows, and rows 46 to 52 draw a buckle.
   int edge = Math.Min(x, 31 - x);
   float grain = .89f + .03f * ((x * 7 + y / 3 + x * y / 14) % 7);
   Color c = new Color(.400f, .205f, .093f) * grain;
   if (edge < 3) c = new Color(.180f, .085f, .045f);
   if (edge == 4 && y % 5 < 3) c = new Color(.790f, .520f, .250f);
   if (y >= 46 && y <= 52 && (edge < 4 || y == 46 || y == 52 || y == 49)) c = new Color(.800f, .570f, .290f);
   c.a = 1; image.SetPixel(x, y, c);
  }
  // Builds the mipmaps and then makes the texture non-readable.
  image.Apply(true, true);
  Material m = new Material(replica); m.name = "ORCW_SlingLeather"; m.mainTexture = image; m.SetFloat("_Glossiness", .15f);
  return m;
 }

 static Mesh CreateStrap() {
  // Sixteen centreline points, from one end of the strap over the shoulder to the other.
  Vector3[] centreline = { new Vector3(.220f,.050f,-.195f), new Vector3(.204f,.069f,-.130f), new Vector3(.191f,.084f,-.065f), new Vector3(.180f,.092f,.002f),
   new Vector3(.170f,.077f,.067f), new Vector3(.163f,.040f,.109f), new Vector3(.155f,-.010f,.136f), new Vector3(.151f,-.088f,.146f),
   new Vector3(.155f,-.159f,.145f), new Vector3(.170f,-.221f,.123f), new Vector3(.190f,-.262f,.087f), new Vector3(.204f,-.290f,.035f),
   new Vector3(.209f,-.317f,-.045f), new Vector3(.222f,-.353f,-.132f), new Vector3(.258f,-.432f,-.225f), new Vector3(.295f,-.530f,-.287f) };
  Vector3[] vertices = new Vector3[centreline.Length * 4]; Vector2[] uvs = new Vector2[vertices.Length]; List<int> triangles = new List<int>();
  Vector3 side = Vector3.right;
  for (int i = 0; i < centreline.Length; i++) {
   Vector3 tangent = (centreline[Math.Min(i + 1, centreline.Length - 1)] - centreline[Math.Max(0, i - 1)]).normalized;
   // Projects the previous side vector off the new tangent, which carries the frame along the
   // curve without sudden twists.
   side = Vector3.ProjectOnPlane(side, tangent).normalized;
   Vector3 across = Vector3.Cross(tangent, side).normalized;
   // Each ring is a thin rectangle, .058 wide (.038 at both ends) and .008 thick.
   float half = i == 0 || i == centreline.Length - 1 ? .019f : .029f;
   for (int c = 0; c < 4; c++) {
    int index = i * 4 + c;
    bool outer = c == 1 || c == 2;
    vertices[index] = centreline[i] + side * (outer ? half : -half) + across * (c < 2 ? .004f : -.004f);
    uvs[index] = new Vector2(outer ? 1 : 0, (float)i / (centreline.Length - 1));
    if (i == 0) continue;
    int next = i * 4 + (c + 1) % 4;
    // Joins each side of the previous ring to the current one with two triangles. 15 segments × 4
    // sides give 120 triangles from 64 vertices, and the ends are left open.
    triangles.AddRange(new[] { index - 4, index, next, next, next - 4, index - 4 });
   }
  }
  Mesh m = new Mesh { name = "ORCW_Shoulder", vertices = vertices, uv = uvs, triangles = triangles.ToArray() };
  m.RecalculateNormals(); m.RecalculateBounds(); return m;
 }
}
}
