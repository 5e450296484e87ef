// The start's host part: what the mod loader and the game do before and around the plug-in, done
// through the stand-ins in stubs/ and nothing more. The game's vanilla data lives here.
namespace BalancedRifles.Example;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

public static class Host {
    /// <summary>
    /// As the mod loader: sets client or dedicated-server mode and the settings folder, then adds
    /// the plug-in to its own GameObject so that Awake runs as it does in the game.
    /// </summary>
    public static Plugin LoadPlugin(bool server, string configFolder) {
        SystemInfo.graphicsDeviceType = server ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        BepInEx.Paths.ConfigPath = configFolder;
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// As the game: the network, scene, object database, weather and crafting window, and the
    /// vanilla prefabs the catalog builds on, kept under an inactive holder as prefabs are.
    /// Jotunn's vanilla-items event is raised separately, once this exists.
    /// </summary>
    public static GameObject CreateGame() {
        var game = new GameObject("_GameMain");
        game.AddComponent<ZNet>();
        var scene = game.AddComponent<ZNetScene>();
        var db = game.AddComponent<ObjectDB>();
        game.AddComponent<EnvMan>();
        game.AddComponent<InventoryGui>();
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        prefabs.transform.SetParent(game.transform, false);
        GameObject Prefab(string name) { var go = new GameObject(name); go.transform.SetParent(prefabs.transform, false); scene.m_prefabs.Add(go); return go; }
        ItemDrop Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack) {
            var go = Prefab(name);
            var model = new GameObject("attach");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            model.AddComponent<MeshRenderer>();
            model.AddComponent<LODGroup>();
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            db.m_items.Add(go);
            return drop;
        }
        foreach (var (name, token) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("blackforge", "$piece_blackforge") })
            Prefab(name).AddComponent<CraftingStation>().m_name = token;
        foreach (var material in new[] { "Wood", "FineWood", "LeatherScraps", "DeerHide", "Resin", "Stone", "Coal", "Copper", "Iron",
            "Guck", "Silver", "WolfFang", "FreezeGland", "BlackMetal", "Carapace", "SurtlingCore" })
            Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50);
        Prefab("sfx_reload_start").AddComponent<AudioSource>();

        var bolt = Prefab("arbalest_projectile_bone");
        var flight = bolt.AddComponent<Projectile>();
        flight.m_gravity = 2f;
        var glow = new GameObject("visual");
        glow.transform.SetParent(bolt.transform, false);
        glow.AddComponent<MeshRenderer>();
        glow.AddComponent<Light>();

        var crossbow = Item("CrossbowArbalest", "$item_crossbow_arbalest", ItemDrop.ItemData.ItemType.Bow, 1).m_itemData.m_shared;
        crossbow.m_ammoType = "$ammo_bolts";
        crossbow.m_maxQuality = 4;
        crossbow.m_useDurability = crossbow.m_canBeReparied = true;
        crossbow.m_maxDurability = 200f;
        crossbow.m_damages.m_pierce = 80f;
        crossbow.m_attack = new Attack { m_attackProjectile = bolt, m_projectileVel = 200f, m_projectileVelMin = 2f, m_requiresReload = true, m_reloadTime = 3.4f };
        var bone = Item("BoltBone", "$ammo_bolt_bone", ItemDrop.ItemData.ItemType.Ammo, 100).m_itemData.m_shared;
        bone.m_ammoType = "$ammo_bolts";
        bone.m_damages.m_pierce = 32f;
        bone.m_attack = new Attack { m_attackProjectile = bolt };
        return game;
    }

    /// <summary>
    /// As the game for the local player: a character with a skeleton (arms, hands, hips and the
    /// back attach point), equipment, animation effects, and a camera behind the eyes.
    /// </summary>
    public static Player CreatePlayer(long id = 1001) {
        var root = new GameObject("Player");
        Transform Bone(string name, Transform parent, Vector3 at) {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = at;
            return bone;
        }
        var visual = Bone("Visual", root.transform, Vector3.zero);
        visual.gameObject.AddComponent<AnimationEffect>();
        var spine = Bone("Spine", Bone("Hips", Bone("Armature", visual, Vector3.zero), new Vector3(0, 1f, 0)), new Vector3(0, .3f, 0));
        var leftHand = Bone("LeftHand", Bone("LeftForeArm", Bone("LeftArm", spine, new Vector3(-.2f, .35f, 0)), new Vector3(0, -.3f, 0)), new Vector3(0, -.25f, 0));
        Bone("RightHand", Bone("RightForeArm", Bone("RightArm", spine, new Vector3(.2f, .35f, 0)), new Vector3(0, -.3f, 0)), new Vector3(0, -.25f, 0));
        var vis = root.AddComponent<VisEquipment>();
        vis.m_leftHand = leftHand;
        vis.m_backShield = Bone("BackShield_attach", spine, new Vector3(0, .2f, -.15f));
        var player = root.AddComponent<Player>();
        player.m_playerID = id;
        Player.m_localPlayer = player;
        var camera = new GameObject("Main Camera");
        camera.transform.SetParent(root.transform, false);
        camera.transform.localPosition = new Vector3(0, 1.6f, 0);
        camera.AddComponent<Camera>();
        return player;
    }

    /// <summary>
    /// Crafts the item, or upgrades the given one, through the crafting window: the player is
    /// handed what the recipe asks for and stands at its station with the level it needs.
    /// </summary>
    public static ItemDrop.ItemData Craft(Player player, string key, ItemDrop.ItemData upgrade = null) {
        var recipe = ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == key);
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        var station = player.m_currentStation;
        if (!station || station.m_name != recipe.m_craftingStation.m_name)
            player.m_currentStation = station = Object.Instantiate(recipe.m_craftingStation.gameObject, player.transform.position + Vector3.right * 2f, Quaternion.identity).GetComponent<CraftingStation>();
        station.m_level = recipe.GetRequiredStationLevel(quality);
        var bag = player.GetInventory();
        foreach (var requirement in recipe.m_resources.Where(r => r.GetAmount(quality) > 0)) {
            var material = requirement.m_resItem.m_itemData.Clone();
            material.m_stack = requirement.GetAmount(quality);
            bag.AddItem(material);
        }
        var before = bag.GetAllItems().ToList();
        var gui = InventoryGui.instance;
        gui.m_craftRecipe = recipe;
        gui.m_craftUpgradeItem = upgrade;
        gui.DoCrafting(player);
        return bag.GetAllItems().LastOrDefault(i => !before.Contains(i) && i.m_dropPrefab == recipe.m_item.gameObject)
            ?? bag.GetAllItems().FirstOrDefault(i => i.m_dropPrefab == recipe.m_item.gameObject);
    }
}
