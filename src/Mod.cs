/*
 * Remembers on a rifle's custom data that a given player already loaded it, and shapes smoke
 * particles into a drifting plume. Install checks the needed game methods and fields by
 * reflection, then patches four of them. Finishing a load records the local player's ID, a
 * successful ammo use clears it, and before the weapon-loading update a marked, equipped rifle is
 * set loaded directly. A crafting upgrade carries the marker from the consumed rifle to the single
 * new rifle one quality higher. RiflePlume repositions live particles every late update along a
 * rising, spreading path plus accumulated horizontal wind drift.
 */
namespace BalancedRifles;
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class ReadyState
{
    /// <summary>
    /// Markers are written only under Key; LegacyKey is still read and removed, so either key
    /// counts as marked.
    /// </summary>
    private const string Key = "symevik.balancedrifles.ready.v1", LegacyKey = "symevik.cinderwake.ready.v1";
    /// <summary>
    /// installed gates every hook and only becomes true after all checks and patches succeed.
    /// </summary>
    private static bool installed; private static System.Reflection.MethodInfo setLoaded, cancel; private static ManualLogSource logger;
    /// <summary>
    /// Requires an exact instance signature, public or not; a wrong return type or an open generic
    /// throws, and Install's catch handles it.
    /// </summary>
    private static System.Reflection.MethodInfo Native(Type type, string name, Type result, params Type[] args) { var method = type.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.ExactBinding, null, args, null); if (method == null || method.ReturnType != result || method.ContainsGenericParameters) throw new MissingMethodException(); return method; }
    /// <summary>
    /// Only checks existence, non-static and exact type, because the hooks receive these fields
    /// through Harmony's triple-underscore injection.
    /// </summary>
    private static void Field(Type type, string name, Type expected) { var field = AccessTools.Field(type, name); if (field == null || field.IsStatic || field.FieldType != expected) throw new MissingFieldException(); }
    private static HarmonyMethod Hook(Type type, string name) { var method = AccessTools.DeclaredMethod(type, name); if (method == null) throw new MissingMethodException(); return new HarmonyMethod(method); }
    /// <summary>
    /// On any failure, installed stays false and patches are removed; if unpatching also fails, the
    /// remaining hooks still return early because installed is false.
    /// </summary>
    internal static void Install(ManualLogSource log)
    {
        logger = log; var harmony = new Harmony("symevik.balancedrifles.memory");
        try
        {
            var itemData = typeof(ItemDrop.ItemData);
            setLoaded = Native(typeof(Player), "SetWeaponLoaded", typeof(void), itemData); cancel = Native(typeof(Player), "CancelReloadAction", typeof(void));
            var updateLoading = Native(typeof(Player), "UpdateWeaponLoading", typeof(void), itemData, typeof(float));
            // UseAmmo takes the item by ref, so the by-ref type is needed for the exact match.
            var useAmmo = Native(typeof(Attack), "UseAmmo", typeof(bool), itemData.MakeByRefType()); var doCraft = Native(typeof(InventoryGui), "DoCrafting", typeof(void), typeof(Player));
            Field(typeof(Player), "m_weaponLoaded", itemData); Field(typeof(Attack), "m_weapon", itemData); Field(typeof(Attack), "m_character", typeof(Humanoid)); Field(typeof(InventoryGui), "m_craftUpgradeItem", itemData);
            harmony.Patch(useAmmo, postfix: Hook(typeof(Fired), "Postfix")); harmony.Patch(setLoaded, postfix: Hook(typeof(Completed), "Postfix"));
            harmony.Patch(doCraft, prefix: Hook(typeof(Upgrade), "Prefix"), postfix: Hook(typeof(Upgrade), "Postfix"));
            harmony.Patch(updateLoading, prefix: Hook(typeof(Restore), "Prefix"));
            installed = true;
        }
        catch (Exception exception) { installed = false; log.LogWarning("Reload memory unavailable. Using normal reloads. " + exception.GetType().Name); try { harmony.UnpatchSelf(); } catch (Exception) { log.LogWarning("Reload memory hooks disabled in place."); } }
    }
    private static bool HasMarker(ItemDrop.ItemData item) => item.m_customData.ContainsKey(Key) || item.m_customData.ContainsKey(LegacyKey);
    /// <summary>
    /// Besides the ammo type and rifle check, custom data must exist, so Record, Remembered and
    /// Spend never touch a null dictionary.
    /// </summary>
    private static bool Eligible(ItemDrop.ItemData item) => item != null && item.m_shared != null && item.m_shared.m_ammoType == "$orcw_ammo" && Progression.IsRifle(item.m_shared.m_name) && item.m_customData != null;
    /// <summary>
    /// Owner 0 is ignored; writing Key also drops LegacyKey, migrating old markers.
    /// </summary>
    internal static void Record(ItemDrop.ItemData item, long owner) { if (owner != 0L && Eligible(item)) { item.m_customData[Key] = owner.ToString(CultureInfo.InvariantCulture); item.m_customData.Remove(LegacyKey); } }
    /// <summary>
    /// A present Key is compared without consulting LegacyKey; for owner 42 only the text "42"
    /// matches.
    /// </summary>
    internal static bool Remembered(ItemDrop.ItemData item, long owner) => owner != 0L && Eligible(item) && (item.m_customData.TryGetValue(Key, out var value) || item.m_customData.TryGetValue(LegacyKey, out value)) && value == owner.ToString(CultureInfo.InvariantCulture);
    internal static void Spend(ItemDrop.ItemData item) { if (!Eligible(item)) return; item.m_customData.Remove(Key); item.m_customData.Remove(LegacyKey); }
    private static class Upgrade
    {
        /// <summary>
        /// Runs first, so the inventory snapshot is taken before crafting changes it; nothing is
        /// captured for non-local players, unremembered rifles, rifles not in the bag, or quality 4
        /// and above.
        /// </summary>
        [HarmonyPriority(Priority.First)] private static void Prefix(Player __0, ItemDrop.ItemData ___m_craftUpgradeItem, out Pending __state)
        {
            __state = null; var input = ___m_craftUpgradeItem; if (!installed || !Presentation.Remember || !Eligible(input) || !__0 || __0 != Player.m_localPlayer || input.m_quality >= 4) return;
            var owner = __0.GetPlayerID(); if (!Remembered(input, owner)) return;
            var bag = __0.GetInventory(); if (!bag.GetAllItems().Contains(input)) return;
            __state = new Pending { input = input, quality = input.m_quality, owner = owner, bag = bag, before = new HashSet<ItemDrop.ItemData>(bag.GetAllItems()) };
        }
        [HarmonyPriority(Priority.Last)] private static void Postfix(Player __0, Pending __state)
        {
            var pending = __state;
            // Player, ID and inventory must still match the snapshot, or the result could land on
            // another bag.
            if (pending == null || !installed || !Presentation.Remember || !__0 || __0 != Player.m_localPlayer || __0.GetPlayerID() != pending.owner || __0.GetInventory() != pending.bag) return;
            // If the input rifle is still there, the upgrade did not consume it and nothing is
            // carried over.
            var items = pending.bag.GetAllItems(); if (items.Contains(pending.input)) return; ItemDrop.ItemData result = null;
            // Exactly one new item of quality plus one with the same prefab and name must exist; a
            // second match makes it ambiguous and returns without marking.
            foreach (var item in items) { if (!pending.before.Contains(item) && item.m_quality == pending.quality + 1 && Eligible(item) && item.m_dropPrefab == pending.input.m_dropPrefab && item.m_shared.m_name == pending.input.m_shared.m_name) { if (result != null) return; result = item; } }
            // An existing marker on the result is left as it is.
            if (result != null && !HasMarker(result)) Record(result, pending.owner);
        }
        internal sealed class Pending { internal ItemDrop.ItemData input; internal int quality; internal long owner; internal Inventory bag; internal HashSet<ItemDrop.ItemData> before; }
    }
    /// <summary>
    /// Records only when the loaded item is the current weapon; with Remember off the marker is
    /// cleared instead.
    /// </summary>
    private static class Completed { private static void Postfix(Player __instance, ItemDrop.ItemData __0) { if (!installed || __0 == null || __instance != Player.m_localPlayer || __instance.GetCurrentWeapon() != __0) return; if (Presentation.Remember) Record(__0, __instance.GetPlayerID()); else Spend(__0); } }
    /// <summary>
    /// Only a successful ammo use by the local player clears the marker, so the next load is a real
    /// reload.
    /// </summary>
    private static class Fired { private static void Postfix(bool __result, ItemDrop.ItemData ___m_weapon, Humanoid ___m_character) { if (!installed) return; if (__result && ___m_character == Player.m_localPlayer) Spend(___m_weapon); } }
    private static class Restore
    {
        private static void Prefix(Player __instance, ItemDrop.ItemData __0, ItemDrop.ItemData ___m_weaponLoaded)
        {
            // Skips weapons already loaded, dead players, broken or unequipped rifles, and
            // unmarked items.
            if (!installed || __0 == null || __0 == ___m_weaponLoaded || __instance != Player.m_localPlayer || !Eligible(__0) || !HasMarker(__0) || __instance.IsDead() || __0.m_durability <= 0.0F || __instance.GetCurrentWeapon() != __0) return;
            if (!Presentation.Remember) { Spend(__0); return; }
            var owner = __instance.GetPlayerID(); if (owner == 0L) return;
            // A marker holding another player's ID is removed.
            if (!Remembered(__0, owner)) { Spend(__0); return; }
            // The reload action is cancelled before loading; setLoaded goes through the patched
            // method, so Completed re-records the marker. A failure disables memory for the
            // session.
            try { cancel.Invoke(__instance, null); setLoaded.Invoke(__instance, new object[] { __0 }); }
            catch (Exception exception) { installed = false; Spend(__0); logger.LogWarning("Reload memory disabled for this session. Using normal reloads. " + exception.GetType().Name); }
        }
    }
}

public sealed class RiflePlume : MonoBehaviour
{
    /// <summary>
    /// One buffer shared by every plume; only the first 64 particles are handled per call.
    /// </summary>
    private static readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[64];
    private ParticleSystem system; private Vector3 forward, side, drift; private float age, lengthScale = 1F, widthScale = 1F, nextRefresh;
    /// <summary>
    /// Heavy shots get a longer, wider plume; forward is flattened to horizontal, with a fallback
    /// when it is nearly vertical.
    /// </summary>
    public void Init(ParticleSystem ps, bool heavy) { if (heavy) { lengthScale = 1.7F; widthScale = 1.45F; } system = ps; forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized; if (forward.sqrMagnitude < 0.01F) forward = Vector3.forward; side = Vector3.Cross(Vector3.up, forward); }
    private void LateUpdate()
    {
        if (!system) return; var dt = Time.deltaTime; age += dt;
        // Wind is ramped in with a smoothstep over the first 0.36 seconds, so drift starts near
        // zero.
        var wind = EnvMan.instance ? EnvMan.instance.GetWindForce() : Vector3.zero; wind.y = 0.0F; drift += wind * (1.35F * dt * Mathf.SmoothStep(0F, 1F, age / 0.36F));
        // Every frame for the first 0.4 seconds, then at most 36 refreshes per second.
        if (age > 0.4F) { if (age < nextRefresh) return; nextRefresh = age + 1F / 36F; }
        var count = system.GetParticles(particles); if (count == 0) return; var origin = transform.position;
        for (int i = 0; i < count; i++)
        {
            var particle = particles[i]; if (particle.startSize < 0.1F) continue;
            // The seed's low 10 bits give right in 0..1, the next 10 give lateral in -1..1, and
            // the top 12 give phase up to about 4095 × 0.001534 ≈ 6.28.
            var h = particle.randomSeed; var right = (h & 1023U) / 1023F; var lateral = (h >> 10 & 1023U) / 511.5F - 1F; var phase = (h >> 20) * 0.001534F;
            // v is particle age; with right 0 at v 0.1, jet is 1 − e^−0.9 ≈ 0.59, and from v 1 on
            // it is fixed at 1.
            var v = Mathf.Max(0F, particle.startLifetime - particle.remainingLifetime); var jet = v >= 1F ? 1F : 1F - Mathf.Exp(-v * (9F + right * 8F)); var settle = 1F - Mathf.Exp(-v * 1.8F);
            var rise = 0.08F + jet * (0.12F + 1.66F * right) + settle * 0.19F * Mathf.Sin(phase + v * 1.7F);
            var spread = jet * lateral * (0.06F + 0.30F * right) + settle * (lateral * 0.42F + 0.17F * Mathf.Cos(phase + v * 2F));
            // Positions are set absolutely from the emitter each refresh and velocity is zeroed,
            // so the particle system's own motion adds nothing.
            particle.position = origin + forward * (rise * lengthScale) + side * (spread * widthScale) + drift * (0.86F + 0.28F * right); particle.velocity = Vector3.zero;
            particles[i] = particle;
        }
        system.SetParticles(particles, count);
    }
}
