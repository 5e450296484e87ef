/*
 * Gives custom-ammo weapons their own handling, keyed by the shared item name, and applies it as
 * each projectile is set up. A Harmony prefix on Attack.FireProjectileBurst opens a thread-static
 * Volley for weapons that have a profile, and a finalizer restores whatever volley was active
 * before. While the burst runs, the Projectile.Setup prefix uses that volley to number the shots,
 * remember the first one, and fan and split damage for a heavy Root burst. Every matching
 * projectile gets the profile and its drop. For the local player with a camera, the velocity is
 * also re-aimed at what the screen centre sees, with scatter scaled by skill and quality.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BalancedRifles
{
    /// <summary>
    /// Knows what a rifle is like to hold and what a burst is like to throw.
    ///
    /// Each weapon has a speed, a scatter, a drop and a tracer look, and each shot
    /// of the local player is aimed at what the centre of the screen sees.
    /// </summary>
    internal sealed class RifleHandling
    {
        internal readonly float Speed;
        internal readonly float Spread;
        internal readonly float Drop;
        internal readonly float Opacity;
        internal readonly float Lifetime;
        internal readonly int Count;
        internal readonly string Id;

        private RifleHandling(string id, float speed, float spread, float drop,
            int count, float opacity, float lifetime)
        {
            Id = id; Speed = speed; Spread = spread; Drop = drop;
            Count = count; Opacity = opacity; Lifetime = lifetime;
        }

        /// <summary>
        /// Keys are matched ordinally, so they are case-sensitive. Any name not listed makes Lookup
        /// return null, and every patch below then leaves the projectile as it was.
        /// </summary>
        private static readonly Dictionary<string, RifleHandling> Profiles =
            new Dictionary<string, RifleHandling>(StringComparer.Ordinal)
            {
                // speed, spread°,   drop, count, opacity, lifetime
                { "$ORCW_Drift",  new RifleHandling("Drift",  90f, 0.85f, 0.52f, 44, 1.00f, 1.00f) },
                { "$ORCW_Copper", new RifleHandling("Copper", 100f, 0.55f, 0.40f, 36, 0.90f, 0.92f) },
                { "$ORCW_Marsh",  new RifleHandling("Marsh",  112f, 0.33f, 0.30f, 30, 0.81f, 0.86f) },
                { "$ORCW_Moon",   new RifleHandling("Moon",   125f, 0.15f, 0.22f, 24, 0.73f, 0.79f) },
                { "$ORCW_Thorn",  new RifleHandling("Thorn",  138f, 0.10f, 0.16f, 19, 0.65f, 0.72f) },
                { "$ORCW_Husk",   new RifleHandling("Husk",   152f, 0.065f, 0.10f, 15, 0.56f, 0.63f) },
                { "$ORCW_Cairn",  new RifleHandling("Cairn",  165f, 0.035f, 0.06f, 11, 0.47f, 0.55f) },
                { "$ORCW_Root",   new RifleHandling("Root",   105f, 0.40f, 0.34f, 34, 0.88f, 0.90f) },
                { "$ORCW_Hare",   new RifleHandling("Hare",   138f, 0.14f, 0.22f,  9, 0.42f, 0.50f) },
                { "$ORCW_Crow",   new RifleHandling("Crow",   185f, 0.015f, 0.025f, 6, 0.36f, 0.46f) },
                { "$ORCW_Oath",   new RifleHandling("Oath",   195f, 0.010f, 0.010f, 7, 0.40f, 0.45f) },
            };

        internal static RifleHandling Lookup(string name)
        {
            RifleHandling profile;
            return name != null && Profiles.TryGetValue(name, out profile) ? profile : null;
        }

        /// <summary>Degrees of unaimed scatter: steadier hands and the finer grind are tighter.</summary>
        internal float Degrees(float skill, int quality)
        {
            // Skill is clamped to 0..1 and removes up to 35%, while quality is clamped to 1..4 and
            // removes 8% per level above 1. For example, Drift at skill 1 and quality 4 gives 0.85
            // * 0.65 * 0.76 ≈ 0.42 degrees.
            return Spread
                * (1f - 0.35f * Math.Max(0f, Math.Min(1f, skill)))
                * (1f - 0.08f * (Math.Max(1, Math.Min(4, quality)) - 1));
        }

        /// <summary>
        /// Zero means the layer mask has not been built yet, so the first call to Sight fills it
        /// in.
        /// </summary>
        private static int mask;
        /// <summary>
        /// A shared buffer of 32 entries, reused by every raycast so that no array is allocated per
        /// shot.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[32];

        /// <summary>
        /// Where the centre of the screen is looking, away from the player's own collider.
        /// </summary>
        private static Vector3 Sight(Camera cam, Character player, Vector3 origin)
        {
            if (mask == 0)
            {
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            }

            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            float range = 300f;
            int count = Physics.RaycastNonAlloc(ray, hits, range, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped some hits, so the nearest one is unknown, and the raw
            // camera direction is used instead.
            if (count == hits.Length) { return ray.direction; }
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                // Hits at or beyond the closest distance found so far are skipped, so range ends
                // as the nearest valid hit.
                if (hit.distance >= range || hit.collider.transform.IsChildOf(player.transform)) { continue; }
                // Skips hits that lie behind the muzzle or less than 0.1 units ahead of it along
                // the ray, such as colliders between the camera and the muzzle.
                if (Vector3.Dot(hit.point - origin, ray.direction) < 0.1f) { continue; }
                range = hit.distance;
            }
            // With no valid hit, this aims at the point 300 units out. The direction is taken from
            // the muzzle rather than the camera, so the shot converges on the crosshair target.
            return (ray.GetPoint(range) - origin).normalized;
        }

        /// <summary>How many arrows a burst of this weapon should be worth.</summary>
        internal static int Projectiles(string id)
        {
            // Only Root counts as three.
            return id == "Root" ? 3 : 1;
        }

        /// <summary>Sideways angle of an arrow within a fanned burst.</summary>
        internal static float Fan(int index)
        {
            // Index 1 turns 2.4° one way and index 2 the other; every other index flies straight.
            return index == 1 ? -2.4f : index == 2 ? 2.4f : 0f;
        }

        /// <summary>
        /// A burst hit is still one swing, so the blow is thirds of itself and the push
        /// and skill gain with it.
        /// </summary>
        internal static void Split(HitData hit)
        {
            if (hit == null) { return; }
            // Three split arrows together deal, push and train exactly as much as one unsplit hit.
            hit.m_damage.Modify(1f / 3f);
            hit.m_pushForce /= 3f;
            hit.m_skillRaiseAmount /= 3f;
        }

        /// <summary>
        /// The art marker a weapon's shots leave from, remembered on the volley being thrown.
        /// </summary>
        internal static ArtMarker Muzzle(Character source, ItemDrop.ItemData weapon)
        {
            Volley volley = active;
            // The cached marker is reused only for the same weapon instance and the same source,
            // and only while the marker object still exists.
            if (volley != null && ReferenceEquals(volley.weapon, weapon) && volley.source == source && volley.marker) { return volley.marker; }

            // The leading character of the item name is dropped and "(" is appended, so
            // "$ORCW_Drift" looks for markers named "ORCW_Drift(…".
            string stem = weapon.m_shared.m_name.Substring(1) + "(";
            foreach (ArtMarker marker in source.GetComponentsInChildren<ArtMarker>())
            {
                if (!marker.name.StartsWith(stem, StringComparison.Ordinal)) { continue; }
                // The first matching marker wins, and it is cached only when the volley belongs to
                // this weapon; with no match the result is null.
                if (volley != null && ReferenceEquals(volley.weapon, weapon))
                {
                    volley.source = source;
                    volley.marker = marker;
                }
                return marker;
            }
            return null;
        }

        /// <summary>The burst being thrown, and whether it came from a heavy crossbow.</summary>
        private sealed class Volley
        {
            internal ItemDrop.ItemData weapon;
            internal int count;
            /// <summary>
            /// True only when the attack fires exactly three projectiles from the Root.
            /// </summary>
            internal bool originalHeavy;
            internal PowderPuff first;
            internal Character source;
            internal ArtMarker marker;
        }
        /// <summary>
        /// Each thread sees its own volley, and the value is null outside a custom burst.
        /// </summary>
        [ThreadStatic] private static Volley active;

        /// <summary>Open a volley around a burst of the weapon and close it once the burst is shaped.</summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class Burst
        {
            private static void Prefix(Attack __instance, ItemDrop.ItemData ___m_weapon, out Volley __state)
            {
                // Saving the outer volley lets a nested burst restore it. Clearing it means bursts
                // from other weapons are never counted against it.
                __state = active;
                active = null;
                if (___m_weapon == null || ___m_weapon.m_shared == null) { return; }
                if (___m_weapon.m_shared.m_ammoType != "$orcw_ammo") { return; }
                if (Lookup(___m_weapon.m_shared.m_name) == null) { return; }
                active = new Volley
                {
                    weapon = ___m_weapon,
                    originalHeavy = __instance.m_projectiles == 3 && ___m_weapon.m_shared.m_name == "$ORCW_Root",
                };
            }

            private static void Finalizer(Volley __state)
            {
                // A finalizer runs even if the original method throws, so a failed burst still
                // restores the previous volley.
                active = __state;
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Launch
        {
            private static void Prefix(Projectile __instance, Character __0, ref Vector3 __1, HitData __3, ItemDrop.ItemData __4)
            {
                if (__0 == null || __4 == null || __4.m_shared == null || __4.m_shared.m_ammoType != "$orcw_ammo")
                { return; }
                RifleHandling profile = Lookup(__4.m_shared.m_name);
                if (profile == null) { return; }
                PowderPuff puff = __instance.GetComponent<PowderPuff>();
                // Projectiles without a PowderPuff component keep their default behaviour.
                if (!puff) { return; }

                // Every bullet takes the weapon's handling and fall.
                puff.handling = profile;
                __instance.m_gravity = profile.Drop;

                int fan = 0;
                if (active != null && ReferenceEquals(active.weapon, __4))
                {
                    // Post-increment, so the first projectile of the burst gets index 0.
                    int mine = active.count++;
                    puff.secondary = mine != 0;
                    if (mine == 0) { active.first = puff; }
                    if (profile.Id == "Root")
                    {
                        // The fourth shot of a Root burst marks the first as an extra heavy.
                        if (mine == 3 && active.first) { active.first.extraHeavy = true; }
                    }
                    // Only the first three shots of a heavy Root burst are affected. Shot 0 flies
                    // straight, shots 1 and 2 fan out, and all three carry a third of the hit.
                    if (active.originalHeavy && mine < 3)
                    {
                        // A heavy is three arrows of one blow, so each is fanned and
                        // carries a third of the hit.
                        fan = mine;
                        Split(__3);
                    }
                }

                // With near-zero velocity there is no direction to rotate, so both fan and aim are
                // skipped.
                if (__1.sqrMagnitude < 0.001f) { return; }

                // Dedicated servers have no sights, and another client
                // must not launch with somebody else's sights.
                if (Art.Headless || __0 != Player.m_localPlayer || !Camera.main)
                {
                    // The fan is the same on everyone's build, so it travels even when
                    // the aim does not.
                    if (fan > 0) { __1 = Quaternion.AngleAxis(Fan(fan), Vector3.up) * __1; }
                    // Nothing more is changed for shots that are not the local player's.
                    return;
                }

                Camera cam = Camera.main;
                if (!cam) { return; }
                Vector3 sights = Sight(cam, __0, __instance.transform.position);
                // The offset falls anywhere inside a circle whose radius is the scatter in
                // degrees.
                Vector2 sway = UnityEngine.Random.insideUnitCircle
                    * profile.Degrees(__0.GetSkillFactor(Skills.SkillType.Crossbows), __4.m_quality);
                // sway.y tilts pitch, while sway.x plus the fan angle turns yaw, both relative to
                // the sight line.
                Quaternion bore = Quaternion.LookRotation(sights)
                    * Quaternion.Euler(sway.y, sway.x + Fan(fan), 0f);
                // Only the direction changes; the speed passed in is kept.
                __1 = bore * Vector3.forward * __1.magnitude;
                // Matching the transform to the bore makes the projectile face the way it will
                // fly.
                __instance.transform.rotation = bore;
            }
        }
    }
}
