/*
 * Registers sixteen catalog-driven items, rifles and their shot, by cloning a game crossbow and
 * bolt. It checks the registered data repeatedly at runtime and patches game methods to apply
 * custom upgrade rules. Awake reads the embedded catalog into Entry objects and localized strings,
 * then waits for vanilla items before Register builds one shared projectile, every item and their
 * recipes, rolling back on any failure. Register hands each rifle recipe to Progression.Bind,
 * whose weak tables and name set are what the Harmony patches consult. Update runs only after a
 * successful Register and verifies object database, scene and recipe data up to six times.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BalancedRifles {
    [BepInPlugin(Guid, "Balanced Rifles", Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.3")]
    [BepInIncompatibility("symevik.cinderwake")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Reads an embedded resource fully into a byte array; a missing name throws instead of
        /// returning null, so callers never get an empty result.
        /// </summary>
        private static byte[] Bytes(string resource) {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource)) {
                if (stream == null) throw new Exception("Missing embedded resource " + resource);
                using (var memory = new MemoryStream()) {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        public const string Guid = "symevik.balancedrifles";
        public const string Version = "0.6.5";
        /// <summary>
        /// Family is written into every item's ammo type, which links the shot to the rifles;
        /// Flight names the single cloned projectile that all items fire, and Update checks both by
        /// these exact strings.
        /// </summary>
        private const string Family = "$orcw_ammo", Flight = "ORCW_Cinder";
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// registered is set only at the end of a fully successful Register; verified stops Update
        /// once a validation pass finds no failures.
        /// </summary>
        private bool registered, verified;
        /// <summary>
        /// nextCheck is a real-time threshold in seconds, and attempts counts validation passes up
        /// to six.
        /// </summary>
        private float nextCheck;
        private int attempts;

        /// <summary>
        /// Configuration and Harmony patches are set up before any item exists, and the catalog is
        /// parsed here so a malformed or short catalog throws during load, before Register is ever
        /// subscribed.
        /// </summary>
        private void Awake() {
            Presentation.Initialize(Config);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            if (!Art.Headless) ReadyState.Install(Logger);
            Art.Load(Logger);

            // The shot's display string is seeded by hand because catalog lines add only their own
            // keys; Dictionary.Add throws on a repeated key, so two catalog lines with the same
            // Key abort Awake.
            var names = new Dictionary<string, string>() { { "orcw_ammo", "rifle shot" } };
            foreach (var line in System.Text.Encoding.UTF8.GetString(Bytes("catalog.txt"))
                .Split('\n')) {
                var text = line.Trim();
                // Blank lines and lines starting with '#' are skipped, so the catalog can hold
                // comments.
                if (text == "" || text.StartsWith("#")) continue;
                var e = new Entry(text);
                entries.Add(e);
                names.Add(e.Key, e.Name);
                // Literal backslash-n sequences in the catalog become real line breaks, and each
                // non-ammo entry gets the rifle-shot sentence appended to its description.
                names.Add(e.Key + "_desc", e.Text.Replace("\\n", "\n") +
                    (e.Ammo ? "" : " Uses rifle shot."));
            }
            // Exactly sixteen entries are required, the same count the success log in Update
            // reports.
            if (entries.Count != 16) throw new Exception("Incomplete catalog");
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", names);
            // Register is deferred until vanilla items exist because it clones game templates.
            ItemManager.OnVanillaItemsAvailable += Register;
        }

        /// <summary>
        /// Builds a sprite from the entry's embedded PNG, or returns null when no such resource
        /// exists. LoadImage replaces the placeholder 128x128 size with the image's own dimensions,
        /// which the sprite rect then reads back, and the centered pivot with a full-rect mesh
        /// keeps the whole image. The name Key plus "_icon" is what Update compares against the
        /// item's first icon.
        /// </summary>
        private static Sprite Icon(Entry e) {
            var resource = e.Id + ".png";
            if (typeof(Plugin).Assembly.GetManifestResourceInfo(resource) == null) return null;
            var data = Bytes(resource);
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(data, false)) throw new Exception("Invalid icon " + e.Id);
            texture.name = e.Key + "_icon";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width,
                texture.height), new Vector2(.5f, .5f), 100f, 0,
                SpriteMeshType.FullRect);
            sprite.name = texture.name;
            return sprite;
        }

        /// <summary>
        /// Puts the whole value into one damage type chosen by the entry's Damage string and leaves
        /// the others at zero; Register calls it once for base damage and once for per-level
        /// damage. An unknown string throws, which Register's catch turns into a full rollback.
        /// </summary>
        private static HitData.DamageTypes Damage(Entry e, int value) {
            var damage = new HitData.DamageTypes();
            switch (e.Damage) {
                case "blunt": damage.m_blunt = value; break;
                case "pierce": damage.m_pierce = value; break;
                case "frost": damage.m_frost = value; break;
                case "fire": damage.m_fire = value; break;
                default: throw new Exception("Invalid damage group");
            }
            return damage;
        }

        private void Register() {
            // Unsubscribing first makes the handler run only once, even if the event fires again.
            ItemManager.OnVanillaItemsAvailable -= Register;
            var prefabs = PrefabManager.Instance;
            var items = ItemManager.Instance;
            var added = new List<CustomItem>();
            GameObject flight = null;
            try {
                // All duplicate and icon checks run before anything is created, so a clash fails
                // early with nothing to roll back.
                if (prefabs.GetPrefab(Flight)) throw new Exception("Duplicate flight prefab");
                foreach (var e in entries) {
                    if (items.GetItem(e.Key) != null || prefabs.GetPrefab(e.Key))
                        throw new Exception("Duplicate item " + e.Key);
                    if (typeof(Plugin).Assembly.GetManifestResourceInfo(e.Id + ".png") == null)
                        throw new Exception("Missing icon " + e.Id);
                }
                var crossbowObject = prefabs.GetPrefab("CrossbowArbalest");
                var boltObject = prefabs.GetPrefab("BoltBone");
                if (!crossbowObject || !boltObject) throw new Exception("Missing game templates");
                var donor = crossbowObject.GetComponent<ItemDrop>().m_itemData.m_shared;
                var bolt = boltObject.GetComponent<ItemDrop>().m_itemData.m_shared;
                // The templates' ammo types are recorded so that, after the loop, the code can
                // confirm that editing the clones left the game's own crossbow and bolt untouched.
                var familyReference = donor.m_ammoType;
                var boltFamilyReference = bolt.m_ammoType;
                // The bolt's projectile is preferred, with the crossbow's as a fallback; either
                // must carry a Projectile component because its settings are edited below.
                var template = bolt.m_attack.m_attackProjectile ?
                    bolt.m_attack.m_attackProjectile : donor.m_attack.m_attackProjectile;
                if (!template || !template.GetComponent<Projectile>())
                    throw new Exception("Missing projectile template");
                // One projectile clone serves every item; its renderers and lights are switched
                // off so the template's visuals never show, and PowderPuff is added on top.
                flight = prefabs.CreateClonedPrefab(Flight, template);
                foreach (var renderer in flight.GetComponentsInChildren<Renderer>(true)) {
                    renderer.enabled = false;
                    renderer.forceRenderingOff = true;
                }
                foreach (var light in flight.GetComponentsInChildren<Light>(true))
                    light.enabled = false;
                var body = flight.GetComponent<Projectile>();
                // After a hit nothing is left behind: no lingering projectile, no respawned item
                // and no spawn on hit or timeout.
                body.m_gravity = .52f;
                body.m_stayAfterHitStatic = body.m_stayAfterHitDynamic = false;
                body.m_respawnItemOnHit = false;
                body.m_spawnOnHit = null; body.m_spawnOnTtl = false;
                flight.AddComponent<PowderPuff>();

                for (int index = 0; index < entries.Count; index++) {
                    var e = entries[index];
                    var config = new ItemConfig {
                        Name = "$" + e.Key, Description = "$" + e.Key + "_desc",
                        Amount = e.Yield, Enabled = true,
                        CraftingStation = e.Station, MinStationLevel = e.Level,
                        Icon = Icon(e) };
                    // Requirements use the union of base and upgrade materials, and a material
                    // listed in only one dictionary gets 0 for the other. For example, Costs
                    // {X:10} with Upgrade {X:5, Y:2} gives X at 10 plus 5 per level and Y at 0
                    // plus 2 per level.
                    foreach (var material in e.Costs.Keys.Union(e.Upgrade.Keys)) {
                        e.Costs.TryGetValue(material, out int baseCost);
                        e.Upgrade.TryGetValue(material, out int rate);
                        config.AddRequirement(material, baseCost, rate);
                    }
                    // The shot is cloned from BoltBone and every rifle from CrossbowArbalest.
                    var item = new CustomItem(e.Key, e.Ammo ? "BoltBone" :
                        "CrossbowArbalest", config);
                    added.Add(item);
                    var itemData = item.ItemDrop.m_itemData;
                    var shared = itemData.m_shared;
                    // The clone must own its shared data, because if it shared a template's data
                    // every edit below would land on the game's own items.
                    if (object.ReferenceEquals(shared, donor) ||
                        object.ReferenceEquals(shared, bolt))
                        throw new Exception("Unsafe shared template");
                    shared.m_dlc = "";
                    // Writing Family into every item's ammo type is what lets the rifles accept
                    // the shot.
                    shared.m_ammoType = Family;
                    shared.m_maxQuality = e.Ammo ? 1 : 4;
                    shared.m_skillType = Skills.SkillType.Crossbows;
                    shared.m_maxStackSize = e.Ammo ? 100 : 1;
                    shared.m_weight = e.Ammo ? .1f : 2.5f;
                    shared.m_damages = Damage(e, e.Power);
                    shared.m_damagesPerLevel = Damage(e, e.Step);
                    shared.m_attackForce = e.Push;
                    shared.m_backstabBonus = e.Ammo ? 1f : e.Ambush;
                    shared.m_movementModifier = e.Walk;
                    shared.m_attackStatusEffect = null;
                    shared.m_spawnOnHit = null;
                    // The attack is cloned before editing so that projectile, velocity and reload
                    // values do not leak back into the template's attack.
                    shared.m_attack = shared.m_attack.Clone();
                    var attack = shared.m_attack;
                    attack.m_attackProjectile = flight;
                    // The shot gets zero velocity, while each rifle reads its speed from
                    // RifleHandling by its "$"-prefixed name; accuracy and launch angle are
                    // zeroed, and skill no longer changes accuracy.
                    attack.m_projectileVel = attack.m_projectileVelMin = e.Ammo ? 0f :
                        RifleHandling.Lookup("$" + e.Key).Speed;
                    attack.m_projectileAccuracy = attack.m_projectileAccuracyMin = 0f;
                    attack.m_launchAngle = 0f; attack.m_skillAccuracy = false;
                    attack.m_randomVelocity = false;
                    attack.m_projectiles = RifleHandling.Projectiles(e.Id);
                    attack.m_projectileBursts = 1;
                    // Only rifles get durability, reload, stamina and recoil values, and their
                    // trigger and burst effects are replaced with empty lists.
                    if (!e.Ammo) {
                        shared.m_durabilityPerLevel = 40f;
                        shared.m_maxDurability = e.Durability;
                        itemData.m_durability = e.Durability;
                        shared.m_useDurability = true;
                        shared.m_canBeReparied = true;
                        // The Hare rifle's attack speed factor is fixed at 1, which Update later
                        // checks along with a zero movement modifier.
                        if (e.Id == "Hare") attack.m_speedFactor = 1;
                        attack.m_requiresReload = true;
                        attack.m_reloadTime = e.Cycle;
                        attack.m_attackStamina = e.Stamina;
                        attack.m_reloadStaminaDrain = e.Drain;
                        attack.m_recoilPushback = e.Recoil;
                        attack.m_triggerEffect = new EffectList();
                        attack.m_burstEffect = new EffectList();
                        shared.m_triggerEffect = new EffectList();
                    }
                    Art.Install(item.ItemPrefab, e, index);
                }
                // Throws if any edit above reached the templates' ammo types despite the cloning.
                if (donor.m_ammoType != familyReference ||
                    bolt.m_ammoType != boltFamilyReference)
                    throw new Exception("Template mutation");
                // The projectile is registered before the items that reference it, and the
                // registered prefab must be the very same object.
                prefabs.AddPrefab(flight);
                if (prefabs.GetPrefab(Flight) != flight)
                    throw new Exception("Flight registration rejected");
                foreach (var item in added)
                    if (!items.AddItem(item))
                        throw new Exception("Registration rejected " + item.ItemPrefab.name);
                // added and entries share indexes because one item was added per entry in order;
                // only rifle recipes are bound, so the patches never treat the shot as a rifle.
                for (int index = 0; index < entries.Count; index++)
                    if (!entries[index].Ammo)
                        Progression.Bind(added[index].Recipe.Recipe, entries[index]);
                registered = true;
            } catch (Exception exception) {
                // Only the exception's type name is logged.
                Logger.LogError("Balanced Rifles registration failed. Exit without saving. " +
                    exception.GetType().Name);
                // Rollback runs in reverse, removing each item through ItemManager when it was
                // registered there and otherwise removing its bare prefab. Each step has its own
                // try, so one failed removal does not stop the rest. The projectile goes last, and
                // only if the registered copy is the one created here.
                for (int index = added.Count - 1; index >= 0; index--) {
                    try {
                        var item = added[index];
                        if (object.ReferenceEquals(items.GetItem(entries[index].Key), item))
                            items.RemoveItem(item);
                        else if (item.ItemPrefab && prefabs.GetPrefab(entries[index].Key) ==
                            item.ItemPrefab)
                            prefabs.RemovePrefab(entries[index].Key);
                    } catch (Exception cleanup) {
                        Logger.LogError("Cleanup failed " + entries[index].Key + ": " +
                            cleanup.GetType().Name);
                    }
                }
                if (flight && prefabs.GetPrefab(Flight) == flight)
                    prefabs.RemovePrefab(Flight);
            }
        }

        /// <summary>
        /// Runs at most six validation passes, five real-time seconds apart, once registration has
        /// succeeded and the scene, object database and network all exist; a clean pass sets
        /// verified and stops further checks.
        /// </summary>
        private void Update() {
            if (!registered || verified || attempts >= 6 ||
                Time.realtimeSinceStartup < nextCheck || !ZNetScene.instance ||
                !ObjectDB.instance || !ZNet.instance) return;
            // Because the next time is set and the attempt counted before any check, a pass that
            // throws still uses up one of the six attempts.
            nextCheck = Time.realtimeSinceStartup + 5f;
            attempts++;
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            var failures = new List<string>();
            var missingModels = new List<string>();
            if (!scene.GetPrefab(Flight)) failures.Add(Flight);
            foreach (var e in entries) {
                var prefab = db.GetItemPrefab(e.Key);
                // An item missing from either database skips its remaining checks, since there is
                // no prefab to inspect.
                if (!prefab || !scene.GetPrefab(e.Key)) {
                    failures.Add(e.Id + " network/item"); continue;
                }
                var itemData = prefab.GetComponent<ItemDrop>().m_itemData;
                var shared = itemData.m_shared;
                if (shared.m_ammoType != Family || !shared.m_attack.m_attackProjectile ||
                    shared.m_attack.m_attackProjectile.name != Flight)
                    failures.Add(e.Id + " ammo/projectile");
                if (!Art.Headless) {
                    // Icon and model checks run only when not headless; a missing model is
                    // collected for a warning and also counted as a failure below.
                    if (shared.m_icons == null || shared.m_icons.Length == 0 ||
                        !shared.m_icons[0] || shared.m_icons[0].name != e.Key + "_icon")
                        failures.Add(e.Id + " icon");
                    if (!prefab.GetComponentsInChildren<ArtMarker>(true)
                        .Any(m => m.GetComponentsInChildren<MeshFilter>(true)
                            .Any(mf => mf.sharedMesh))) missingModels.Add(e.Id);
                }
                // Exactly one recipe must produce the item; zero or several skip the rest of that
                // entry's checks.
                var matches = db.m_recipes.Where(r => r && r.m_item &&
                    r.m_item.gameObject.name == e.Key).ToArray();
                if (matches.Length != 1) { failures.Add(e.Id + " recipes=" +
                    matches.Length); continue; }
                var recipe = matches[0];
                if (!recipe.m_enabled || !recipe.m_craftingStation ||
                    recipe.m_craftingStation.gameObject.name != e.Station ||
                    recipe.m_minStationLevel != e.Level || recipe.m_amount != e.Yield)
                    failures.Add(e.Id + " gate");
                // The resource count must equal the union of base and upgrade materials, and every
                // base cost must appear with its exact amount.
                if (recipe.m_resources.Length != e.Costs.Keys.Union(e.Upgrade.Keys).Count() ||
                    !e.Costs.All(k => recipe.m_resources.Any(v => v.m_resItem &&
                    v.m_resItem.gameObject.name == k.Key && v.m_amount == k.Value)))
                    failures.Add(e.Id + " cost");
                // For each quality, the station level must match the entry's gate. Each material
                // amount must equal its base cost at quality 1, or its upgrade value times quality
                // minus one after that. An upgrade value of 5 expects 5, 10 and 15 at qualities 2
                // to 4, matching the Cost patch, and a material absent from the dictionary expects
                // 0.
                for (int quality = 1; quality <= e.Gates.Length; quality++) {
                    if (recipe.GetRequiredStationLevel(quality) != e.Gates[quality - 1])
                        failures.Add(e.Id + " Q" + quality + " station");
                    foreach (var requirement in recipe.m_resources) {
                        (quality == 1 ? e.Costs : e.Upgrade).TryGetValue(
                            requirement.m_resItem.gameObject.name, out int valueBase);
                        if (requirement.GetAmount(quality) != valueBase *
                            Math.Max(1, quality - 1))
                            failures.Add(e.Id + " Q" + quality + " materials");
                    }
                }
                if (e.Id == "Hare") {
                    if (shared.m_movementModifier != 0 ||
                        shared.m_attack.m_speedFactor != 1)
                        failures.Add(e.Id + " mobility");
                }
                if (shared.m_attack.m_projectiles !=
                    RifleHandling.Projectiles(e.Id) ||
                    shared.m_attack.m_projectileBursts != 1)
                    failures.Add(e.Id + " shot count");
                // Reload time is compared with a 0.01 tolerance, while the other attack values
                // must match exactly.
                if (!e.Ammo && (!shared.m_attack.m_requiresReload ||
                    Math.Abs(shared.m_attack.m_reloadTime - e.Cycle) > .01f ||
                    shared.m_attack.m_attackStamina != e.Stamina ||
                    shared.m_attack.m_reloadStaminaDrain != e.Drain ||
                    shared.m_attack.m_projectileVel !=
                    RifleHandling.Lookup("$" + e.Key).Speed ||
                    shared.m_attack.m_projectileAccuracy != 0 ||
                    shared.m_attack.m_recoilPushback != e.Recoil ||
                    shared.m_maxDurability != e.Durability ||
                    shared.m_durabilityPerLevel != 40f))
                    failures.Add(e.Id + " attack");
            }
            // Missing models are logged only on the first and sixth attempts, and they also count
            // as a failure, so verification cannot pass without models.
            if (missingModels.Count > 0) {
                if (attempts == 1 || attempts == 6)
                    Logger.LogWarning("Model validation incomplete, fallback on " +
                        string.Join(", ", missingModels.ToArray()));
            }
            if (missingModels.Count > 0) failures.Add("models=" + missingModels.Count);
            // Failures are reported as a warning on the first attempt and as an error on the
            // sixth; the attempts between stay silent.
            if (failures.Count == 0) {
                verified = true;
                Logger.LogInfo("Balanced Rifles data PASS 16/16 ObjectDB items, recipes, " +
                    "station gates, costs, ammo links and 17 network prefabs");
            } else if (attempts == 6)
                Logger.LogError("Balanced Rifles validation failed " +
                    string.Join(", ", failures.ToArray()));
            else if (attempts == 1)
                Logger.LogWarning("Balanced Rifles validation " + attempts + ": " +
                    string.Join(", ", failures.ToArray()));
        }
    }

    /// <summary>
    /// Tracks bound rifle recipes, their requirement objects and their item names so the patches
    /// below act only on these rifles. The weak tables match by object identity and do not keep
    /// recipes alive; ConditionalWeakTable.Add throws if the same recipe or requirement is bound
    /// twice.
    /// </summary>
    internal static class Progression {
        internal static readonly ConditionalWeakTable<Recipe, Entry> Recipes =
            new ConditionalWeakTable<Recipe, Entry>();
        internal static readonly ConditionalWeakTable<Piece.Requirement, Entry> Materials =
            new ConditionalWeakTable<Piece.Requirement, Entry>();
        private static readonly HashSet<string> RegisteredNames =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Names are stored with the "$" prefix so they match the items' m_name tokens.
        /// </summary>
        internal static bool IsRifle(string key) { return key != null && RegisteredNames.Contains(key); }
        internal static void Bind(Recipe recipe, Entry entry) {
            Recipes.Add(recipe, entry);
            RegisteredNames.Add("$" + entry.Key);
            foreach (var requirement in recipe.m_resources) Materials.Add(requirement, entry);
        }

        /// <summary>
        /// True only for a reload whose queued item is the very object being held, and only for the
        /// Hare rifle with the shared ammo type and a registered name.
        /// </summary>
        internal static bool MobileReload(bool reload, ItemDrop.ItemData queued,
            ItemDrop.ItemData held) {
            return reload && held != null && object.ReferenceEquals(queued, held) &&
                held.m_shared != null &&
                held.m_shared.m_name == "$ORCW_Hare" &&
                held.m_shared.m_ammoType == "$orcw_ammo" &&
                IsRifle(held.m_shared.m_name);
        }

        /// <summary>
        /// Clamps stored durability down to the item's current maximum for registered rifles of
        /// quality 1 to 4; items without durability, other qualities and a non-positive maximum
        /// keep their loaded value. For example, a stored 300 against a maximum of 280 becomes 280.
        /// </summary>
        internal static void LimitLoadedDurability(ItemDrop.ItemData item) {
            if (item == null || item.m_shared == null ||
                !RegisteredNames.Contains(item.m_shared.m_name)) return;
            if (!item.m_shared.m_useDurability || item.m_quality < 1 ||
                item.m_quality > 4) return;
            float maximum = item.GetMaxDurability();
            if (maximum > 0 && item.m_durability > maximum) item.m_durability = maximum;
        }

        /// <summary>
        /// For the local player holding the Hare rifle, a true result becomes false while that same
        /// rifle is being reloaded.
        /// </summary>
        [HarmonyPatch(typeof(Player), "InMinorActionSlowdown")]
        internal static class LightStride {
            private static void Postfix(Player __instance, ref bool __result) {
                if (!__result || __instance != Player.m_localPlayer) return;
                var held = __instance.GetCurrentWeapon();
                if (held == null || held.m_shared == null ||
                    held.m_shared.m_name != "$ORCW_Hare") return;
                __instance.GetActionProgress(out string action, out float progress,
                    out var data);
                if (data != null && Progression.MobileReload(
                    data.m_type == Player.MinorActionData.ActionType.Reload,
                    data.m_item, held)) __result = false;
            }
        }

        /// <summary>
        /// Before an attack starts, lowers a registered rifle's recoil by 5 percent for each
        /// quality level above 1, working from the value in the item's shared attack: quality 1
        /// keeps 100 percent and quality 4 gets 85 percent.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "Start")]
        internal static class QualityRecoil {
            private static void Prefix(Attack __instance, ItemDrop.ItemData __5) {
                var item = __5;
                if (item == null || item.m_shared == null || item.m_quality < 1 ||
                    item.m_quality > 4 ||
                    !Progression.RegisteredNames.Contains(item.m_shared.m_name)) return;
                var donor = item.m_shared.m_attack;
                // If the attack being started is the shared one itself, assigning would overwrite
                // the stored base recoil and compound on every shot, so it is skipped.
                if (donor == null || object.ReferenceEquals(donor, __instance)) return;
                __instance.m_recoilPushback = donor.m_recoilPushback *
                    (100 - 5 * (item.m_quality - 1)) / 100f;
            }
        }

        /// <summary>
        /// Both Inventory.Load overloads and loaded item drops clamp durability once loading
        /// finishes.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) })]
        internal static class LoadedPlayerBag {
            private static void Postfix(Inventory __instance) {
                foreach (var item in __instance.GetAllItems()) Progression.LimitLoadedDurability(item);
            }
        }
        [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage), typeof(bool) })]
        internal static class LoadedInventory {
            private static void Postfix(Inventory __instance) {
                foreach (var item in __instance.GetAllItems()) Progression.LimitLoadedDurability(item);
            }
        }
        [HarmonyPatch(typeof(ItemDrop), "LoadFromZDO", new Type[] { typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int) })]
        internal static class LoadedDrop {
            private static void Postfix(ItemDrop.ItemData __0) { Progression.LimitLoadedDurability(__0); }
        }

        /// <summary>
        /// Only overturns a refused repair. For a rifle whose entry level is above 4, and whose
        /// recipe still requires that level at the player's current station, repair is allowed when
        /// the station's level reaches the entry level.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "CanRepair", new Type[] { typeof(ItemDrop.ItemData) })]
        internal static class Repair {
            private static void Postfix(ItemDrop.ItemData __0, ref bool __result) {
                if (__result || __0 == null || __0.m_shared == null ||
                    !__0.m_shared.m_canBeReparied ||
                    !Progression.RegisteredNames.Contains(__0.m_shared.m_name) ||
                    !Player.m_localPlayer || !ObjectDB.instance) return;
                var station = Player.m_localPlayer.GetCurrentCraftingStation();
                if (!station) return;
                var recipe = ObjectDB.instance.GetRecipe(__0);
                if (!recipe || !Progression.Recipes.TryGetValue(recipe, out Entry entry) ||
                    entry.Level <= 4 || recipe.m_minStationLevel != entry.Level ||
                    !recipe.m_craftingStation ||
                    recipe.m_craftingStation.m_name != station.m_name) return;
                __result = station.GetLevel(true) >= entry.Level;
            }
        }

        /// <summary>
        /// For qualities 1 to 4 of bound recipes, the station level is replaced with the entry's
        /// gate for that quality; other qualities and recipes run the game's own method.
        /// </summary>
        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        internal static class Station {
            private static bool Prefix(Recipe __instance, int __0, ref int __result) {
                if (__0 < 1 || __0 > 4 ||
                    !Progression.Recipes.TryGetValue(__instance, out Entry entry)) return true;
                __result = entry.Gates[__0 - 1];
                return false;
            }
        }

        /// <summary>
        /// For qualities 2 to 4 of bound requirements, the amount becomes the per-level amount
        /// times quality minus one, so a per-level amount of 5 gives 5, 10 and 15. Quality 1 and
        /// all other requirements use the game's own method.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        internal static class Cost {
            private static bool Prefix(Piece.Requirement __instance, int __0, ref int __result) {
                if (__0 < 2 || __0 > 4 ||
                    !Progression.Materials.TryGetValue(__instance, out Entry entry)) return true;
                __result = __instance.m_amountPerLevel * (__0 - 1);
                return false;
            }
        }
    }
}
