// Stand-in for the game itself: the global-namespace classes that the plug-in patches and calls,
// with the game's plain part of each job (attack, ammunition, reload, crafting, saving), so that
// the plug-in's patches have something real to act on. Not the game; written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class Skills : MonoBehaviour {
    public enum SkillType { None, Crossbows }
}

public class Character : MonoBehaviour {
    public float m_health = 100f;
    /// <summary>Skill levels from 0 to 100.</summary>
    public Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    public bool IsDead() => m_health <= 0f;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.TryGetValue(skill, out var level) ? Mathf.Clamp01(level / 100f) : 0f;
}

public class Humanoid : Character {
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_leftItem;
    protected GameObject m_leftItemInstance, m_backItemInstance;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_leftItem;

    /// <summary>Takes the item into the left hand, where its model is attached.</summary>
    public virtual void EquipItem(ItemDrop.ItemData item) {
        // Any item goes into the left hand, and equipping always succeeds here. The game places an
        // item by its type, has a right hand as well, and returns whether equipping worked.
        if (m_leftItem != null) UnequipItem(m_leftItem);
        m_leftItem = item;
        var vis = GetComponent<VisEquipment>();
        if (m_backItemInstance) Object.Destroy(m_backItemInstance);
        if (vis) m_leftItemInstance = vis.AttachItem(item.m_dropPrefab.name, 0, vis.m_leftHand);
    }

    /// <summary>Puts the held item away; its model goes onto the back.</summary>
    public virtual void UnequipItem(ItemDrop.ItemData item) {
        if (item == null || item != m_leftItem) return;
        m_leftItem = null;
        var vis = GetComponent<VisEquipment>();
        if (m_leftItemInstance) Object.Destroy(m_leftItemInstance);
        if (vis) m_backItemInstance = vis.AttachItem(item.m_dropPrefab.name, 0, vis.m_backShield);
    }
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    public long m_playerID;
    public ItemDrop.ItemData m_weaponLoaded;
    public CraftingStation m_currentStation;
    MinorActionData m_reload;
    Attack m_currentAttack;
    double m_attackStart = double.MinValue;

    public class MinorActionData {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration, m_time;
    }

    public long GetPlayerID() => m_playerID;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    /// <summary>An attack keeps the player busy for half a second.</summary>
    public bool InAttack() => m_currentAttack != null && Time.timeAsDouble - m_attackStart < .5;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InMinorActionSlowdown() => m_reload != null;

    public void GetActionProgress(out string name, out float progress, out MinorActionData data) {
        data = m_reload;
        name = data != null ? "$hud_reloading" : "";
        progress = data != null && data.m_duration > 0 ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
    }

    public override void UnequipItem(ItemDrop.ItemData item) {
        if (item != null && item == m_leftItem) {
            CancelReloadAction();
            if (m_weaponLoaded == item) m_weaponLoaded = null;
        }
        base.UnequipItem(item);
    }

    void Update() => UpdateWeaponLoading(GetCurrentWeapon(), Time.deltaTime);

    /// <summary>
    /// Each frame a held weapon that needs reloading and is not loaded runs its reload action,
    /// which plays the reload-start effect when it begins and loads the weapon when it is done.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt) {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon || IsDead()) return;
        if (m_reload == null || m_reload.m_item != weapon) {
            m_reload = new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon,
                m_duration = weapon.m_shared.m_attack.m_reloadTime };
            var effect = GetComponentInChildren<AnimationEffect>();
            if (effect && ZNetScene.instance)
                effect.Effect(new AnimationEvent { objectReferenceParameter = ZNetScene.instance.GetPrefab("sfx_reload_start") });
        }
        m_reload.m_time += dt;
        if (m_reload.m_time >= m_reload.m_duration) { m_reload = null; SetWeaponLoaded(weapon); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetWeaponLoaded(ItemDrop.ItemData weapon) { m_weaponLoaded = weapon; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CancelReloadAction() { m_reload = null; }

    /// <summary>Attacks with the held weapon, which must be loaded when it needs reloading.</summary>
    public bool StartAttack() {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded()) return false;
        var attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, transform, GetComponent<VisEquipment>(), 0f, 1f, weapon)) return false;
        m_currentAttack = attack;
        m_attackStart = Time.timeAsDouble;
        if (weapon.m_shared.m_attack.m_requiresReload) m_weaponLoaded = null;
        return true;
    }
}

/// <summary>
/// Holds no effects and can create none here; the game's EffectList lists effect prefabs and spawns
/// them.
/// </summary>
[Serializable]
public class EffectList { }

[Serializable]
public class Attack {
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f, m_launchAngle;
    public bool m_skillAccuracy, m_randomVelocity, m_requiresReload;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public float m_speedFactor = .2f, m_reloadTime = 2f, m_attackStamina = 20f, m_reloadStaminaDrain, m_recoilPushback;
    public EffectList m_triggerEffect = new EffectList(), m_burstEffect = new EffectList();
    [NonSerialized] Humanoid m_character;
    [NonSerialized] ItemDrop.ItemData m_weapon, m_ammoItem;
    [NonSerialized] Transform m_origin;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Fires when the ammunition can be paid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Transform origin, VisEquipment visEquipment, float timeSinceLastAttack, float attackDrawPercentage, ItemDrop.ItemData weapon) {
        // Here the ammunition is paid and the shots launch at once, and visEquipment,
        // timeSinceLastAttack and attackDrawPercentage are ignored. The game also checks and takes
        // stamina, and it launches the shots when the attack animation triggers.
        m_character = character; m_origin = origin; m_weapon = weapon;
        if (!UseAmmo(ref m_ammoItem)) return false;
        FireProjectileBurst();
        return true;
    }

    /// <summary>Takes one piece of ammunition of the weapon's ammo type from the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool UseAmmo(ref ItemDrop.ItemData ammoItem) {
        ammoItem = null;
        var type = m_weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type)) return true;
        var inventory = m_character.GetInventory();
        var ammo = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == type);
        if (ammo == null) return false;
        inventory.RemoveItem(ammo, 1);
        ammoItem = ammo;
        return true;
    }

    /// <summary>Launches m_projectiles copies of the projectile from chest height, along the look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FireProjectileBurst() {
        Vector3 start = m_origin.position + Vector3.up * 1.5f + m_origin.forward * .5f;
        Vector3 aim = Quaternion.AngleAxis(-m_launchAngle, m_origin.right) * m_origin.forward;
        for (int i = 0; i < m_projectiles; i++) {
            // Here the spread is always m_projectileAccuracy and only one burst is fired. When
            // m_skillAccuracy is set, the game blends the spread from m_projectileAccuracyMin at
            // no skill to m_projectileAccuracy at full skill, and it fires m_projectileBursts
            // bursts.
            Vector3 direction = Quaternion.Euler(Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Random.Range(-m_projectileAccuracy, m_projectileAccuracy), 0f) * aim;
            float speed = m_randomVelocity ? Random.Range(m_projectileVelMin, m_projectileVel) : m_projectileVel;
            var shot = Object.Instantiate(m_attackProjectile, start, Quaternion.LookRotation(direction));
            var damage = m_weapon.GetDamage();
            if (m_ammoItem != null) damage.Add(m_ammoItem.GetDamage(), 1f);
            var hit = new HitData { m_damage = damage, m_pushForce = m_weapon.m_shared.m_attackForce, m_skillRaiseAmount = 1f };
            shot.GetComponent<Projectile>().Setup(m_character, direction * speed, 10f, hit, m_weapon, m_ammoItem);
        }
    }
}

public class HitData {
    public DamageTypes m_damage;
    public float m_pushForce, m_skillRaiseAmount;

    [Serializable]
    public struct DamageTypes {
        public float m_blunt, m_pierce, m_frost, m_fire;
        public void Modify(float multiplier) { m_blunt *= multiplier; m_pierce *= multiplier; m_frost *= multiplier; m_fire *= multiplier; }
        public void Add(DamageTypes other, float scale) {
            m_blunt += other.m_blunt * scale; m_pierce += other.m_pierce * scale; m_frost += other.m_frost * scale; m_fire += other.m_fire * scale;
        }
        public float GetTotalDamage() => m_blunt + m_pierce + m_frost + m_fire;
    }
}

public class Projectile : MonoBehaviour {
    public float m_gravity, m_ttl = 4f;
    public bool m_stayAfterHitStatic = true, m_stayAfterHitDynamic, m_respawnItemOnHit = true, m_spawnOnTtl = true, m_didHit;
    public GameObject m_spawnOnHit;
    public Vector3 m_vel;
    public HitData m_damage;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon, m_ammo;
    static readonly RaycastHit[] hits = new RaycastHit[32];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) {
        m_owner = owner; m_vel = velocity; m_damage = hitData; m_weapon = item; m_ammo = ammo;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    /// <summary>Flies under m_gravity (downward acceleration) until the path meets a collider or the time runs out.</summary>
    void Update() {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Object.Destroy(gameObject); return; }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, step = m_vel * dt;
        int count = Physics.RaycastNonAlloc(new Ray(from, step), hits, step.magnitude, ~0, QueryTriggerInteraction.Ignore);
        RaycastHit? nearest = null;
        for (int i = 0; i < count; i++)
            if ((!m_owner || !hits[i].collider.transform.IsChildOf(m_owner.transform)) && (nearest == null || hits[i].distance < nearest.Value.distance)) nearest = hits[i];
        if (nearest != null) { RPC_OnHit(nearest.Value.point); return; }
        transform.position = from + step;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    /// <summary>Ends the flight at the hit point; a projectile that does not stay is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnHit(Vector3 hitPoint) {
        // A hit only stops the projectile here: nothing is damaged, no ammunition item is
        // respawned and m_spawnOnHit is not spawned. The game's projectile applies m_damage to
        // what it hits.
        m_didHit = true;
        m_vel = Vector3.zero;
        transform.position = hitPoint;
        if (!m_stayAfterHitStatic && !m_stayAfterHitDynamic) Object.Destroy(gameObject);
    }
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData {
        public enum ItemType { None, Material, Bow, Ammo }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone() {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public HitData.DamageTypes GetDamage() {
            var damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Math.Max(0, m_quality - 1));
            return damage;
        }
    }

    [Serializable]
    public class SharedData {
        public string m_name = "", m_description = "", m_dlc = "", m_ammoType = "";
        public ItemData.ItemType m_itemType;
        public int m_maxQuality = 1, m_maxStackSize = 1;
        public Skills.SkillType m_skillType;
        public float m_weight = 1f, m_attackForce, m_backstabBonus = 1f, m_movementModifier, m_durabilityPerLevel = 50f, m_maxDurability = 100f;
        public HitData.DamageTypes m_damages, m_damagesPerLevel;
        public Object m_attackStatusEffect;
        public GameObject m_spawnOnHit;
        public Attack m_attack = new Attack();
        public bool m_useDurability, m_canBeReparied;
        public EffectList m_triggerEffect = new EffectList();
        public Sprite[] m_icons = new Sprite[0];
    }

    /// <summary>Writes the item's own values into the ZDO under keys numbered by index.</summary>
    public static void SaveToZDO(int index, ItemData item, ZDO zdo) {
        zdo.Set(index + "durability", item.m_durability);
        zdo.Set(index + "stack", item.m_stack);
        zdo.Set(index + "quality", item.m_quality);
        zdo.Set(index + "dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var pair in item.m_customData) { zdo.Set(index + "dataKey" + i, pair.Key); zdo.Set(index + "dataValue" + i++, pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadFromZDO(ItemData item, ZDO zdo, int index) {
        item.m_durability = zdo.GetFloat(index + "durability", item.m_durability);
        item.m_stack = zdo.GetInt(index + "stack", item.m_stack);
        item.m_quality = zdo.GetInt(index + "quality", item.m_quality);
        item.m_customData.Clear();
        for (int i = 0, n = zdo.GetInt(index + "dataCount", 0); i < n; i++)
            item.m_customData[zdo.GetString(index + "dataKey" + i, "")] = zdo.GetString(index + "dataValue" + i, "");
    }
}

/// <summary>A network object's named values.</summary>
public class ZDO {
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, string value) => values[name] = value;
    /// <summary>
    /// Values are keyed by the name string itself here; the game keys them by a hash of the name.
    /// </summary>
    public int GetInt(string name, int fallback) => values.TryGetValue(name, out var v) && v is int i ? i : fallback;
    public float GetFloat(string name, float fallback) => values.TryGetValue(name, out var v) && v is float f ? f : fallback;
    public string GetString(string name, string fallback) => values.TryGetValue(name, out var v) && v is string s ? s : fallback;
}

/// <summary>A save package: values are read back in the order they were written.</summary>
public class ZPackage {
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data) {
        stream = new MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0;
        writer = new BinaryWriter(stream); reader = new BinaryReader(stream);
    }
    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
}

public class Inventory {
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Stackable items join a stack of the same item that has room.</summary>
    public void AddItem(ItemDrop.ItemData item) {
        // Here the bag has no grid or size limit, and adding never fails. The game's inventory is
        // a grid, and its AddItem returns false when there is no room.
        var stack = m_inventory.FirstOrDefault(i => i.m_shared.m_maxStackSize > 1 && i.m_shared.m_name == item.m_shared.m_name
            && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null) stack.m_stack += item.m_stack; else m_inventory.Add(item);
    }
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void RemoveItem(ItemDrop.ItemData item, int amount) { item.m_stack -= amount; if (item.m_stack <= 0) m_inventory.Remove(item); }
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public void RemoveItem(string name, int amount) {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray()) {
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            if ((amount -= taken) == 0) return;
        }
    }

    public void Save(ZPackage pkg) {
        // No version number or grid position is written here, unlike the game's inventory save,
        // which begins with a version.
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory) {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_quality);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => Load(pkg, true);

    /// <summary>Reads back what Save wrote, rebuilding each item from its prefab; clear empties the bag first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool clear) {
        if (clear) m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle(); item.m_quality = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int d = pkg.ReadInt(); d > 0; d--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(item);
        }
    }
}

public class Piece : MonoBehaviour {
    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        /// <summary>m_amount to craft; m_amountPerLevel for each level an upgrade goes above 1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int quality) => quality <= 1 ? m_amount : (quality - 1) * m_amountPerLevel;
    }
}

public class Recipe : Object {
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    /// <summary>The minimum station level, one more for each quality above 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);
}

public class CraftingStation : MonoBehaviour {
    public string m_name = "";
    /// <summary>The level with the station's extensions; without them a station is level 1.</summary>
    public int m_level = 1;
    /// <summary>
    /// The level is whatever m_level was set to; the game counts the station's extensions that are
    /// in range.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => checkExtensions ? m_level : 1;
}

public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    void Awake() => instance = this;

    /// <summary>
    /// Crafts the chosen recipe, or upgrades m_craftUpgradeItem one quality, at the recipe's
    /// station and level, paying the requirements: the old item is replaced by a new one with
    /// full durability.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player) {
        var recipe = m_craftRecipe;
        if (!recipe || !recipe.m_item) return;
        var upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        var inventory = player.GetInventory();
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality || upgrade != null && !inventory.GetAllItems().Contains(upgrade)) return;
        var station = player.GetCurrentCraftingStation();
        if (recipe.m_craftingStation && (!station || station.m_name != recipe.m_craftingStation.m_name || station.GetLevel() < recipe.GetRequiredStationLevel(quality))) return;
        var costs = recipe.m_resources.Where(r => r.m_resItem).Select(r => (name: r.m_resItem.m_itemData.m_shared.m_name, amount: r.GetAmount(quality))).ToArray();
        if (costs.Any(c => inventory.CountItems(c.name) < c.amount)) return;
        foreach (var c in costs) inventory.RemoveItem(c.name, c.amount);
        if (upgrade != null) inventory.RemoveItem(upgrade);
        var item = recipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = recipe.m_item.gameObject;
        item.m_quality = quality;
        item.m_durability = item.GetMaxDurability();
        item.m_stack = upgrade != null ? 1 : recipe.m_amount;
        inventory.AddItem(item);
    }

    /// <summary>Repairs at the recipe's station when it has the level that the item's quality needs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item) {
        var station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        if (!station || !item.m_shared.m_canBeReparied || !ObjectDB.instance) return false;
        var recipe = ObjectDB.instance.GetRecipe(item);
        return recipe && recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name
            && station.GetLevel() >= recipe.GetRequiredStationLevel(item.m_quality);
    }
}

public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    void Awake() => instance = this;
    /// <summary>
    /// Searches m_items by name on each call, so an item added to the list is found at once. The
    /// game looks names up in a hash table that must be rebuilt after items are added.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() => instance = this;
    /// <summary>
    /// Likewise a plain search over m_prefabs; the game uses a name table built when the scene
    /// starts.
    /// </summary>
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class ZNet : MonoBehaviour {
    public static ZNet instance;
    void Awake() => instance = this;
}

public class EnvMan : MonoBehaviour {
    public static EnvMan instance;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity;
    void Awake() => instance = this;
    public Vector3 GetWindForce() => m_windDir.normalized * m_windIntensity;
}

public class VisEquipment : MonoBehaviour {
    public Transform m_leftHand, m_backShield;

    /// <summary>Puts a copy of the item's "attach" part (or the whole item) onto the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(string itemName, int variant, Transform joint) {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        if (!prefab || !joint) return null;
        var part = prefab.transform.Find("attach");
        var instance = Object.Instantiate(part ? part.gameObject : prefab, joint, false);
        instance.SetActive(true);
        return instance;
    }
}

public class AnimationEffect : MonoBehaviour {
    /// <summary>Spawns the event's effect prefab where this object stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Effect(AnimationEvent e) {
        if (e.objectReferenceParameter is GameObject prefab && prefab) Object.Instantiate(prefab, transform.position, transform.rotation);
    }
}
