// The start: runs the plug-in in the stand-in host. Usage: [--server] [rifle Id, default Drift].
// Everything printed about the items is read back from what the plug-in built and changed.
namespace BalancedRifles.Example;
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program {
    public static int Main(string[] args) {
        bool server = args.Contains("--server");
        // The rifle Id is the first argument that does not start with "--", else "Drift"; the
        // prefab key puts "ORCW_" in front of it, so "Drift" gives "ORCW_Drift".
        string id = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "Drift", key = "ORCW_" + id;
        Console.WriteLine("Mode: " + (server ? "dedicated server" : "client"));
        Host.LoadPlugin(server, Path.Combine(AppContext.BaseDirectory, "config"));
        Host.CreateGame();
        // Raised only after CreateGame, so the vanilla prefabs and ObjectDB already exist when
        // anything waiting on this event runs.
        ItemManager.InvokeOnVanillaItemsAvailable();
        // The self-check runs up to six passes, five seconds apart.
        Engine.Step(31, 1f);
        var db = ObjectDB.instance;
        // The plug-in's items are picked out by the ammo type "$orcw_ammo". Weapons and the
        // ammunition they fire carry the same ammo type, so both kinds are counted here.
        var ours = db.m_items.Where(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType == "$orcw_ammo").ToArray();
        Console.WriteLine($"Registered: {ours.Length} items, {db.m_recipes.Count(r => ours.Contains(r.m_item.gameObject))} recipes, " +
            $"{ours.Count(i => i.GetComponentsInChildren<ArtMarker>(true).Length > 0)} models");
        // A dedicated server has no local player, so it stops after the registration report with
        // exit code 0.
        if (server) return 0;
        // An Id with no matching prefab ends the run with exit code 1 before any player is made.
        if (!db.GetItemPrefab(key)) { Console.WriteLine("Unknown rifle " + id); return 1; }

        var player = Host.CreatePlayer();
        var bag = player.GetInventory();
        var rifle = Host.Craft(player, key);
        // The ammunition is the first Ammo item, bag items before database items, whose m_ammoType
        // equals the rifle's. It is crafted by its prefab name, and First throws if none matches.
        var shot = Host.Craft(player, bag.GetAllItems().Concat(db.m_items.Select(i => i.GetComponent<ItemDrop>().m_itemData))
            .First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == rifle.m_shared.m_ammoType).m_dropPrefab.name);
        string Name(ItemDrop.ItemData item) => LocalizationManager.Instance.TryTranslate(item.m_shared.m_name);
        Console.WriteLine($"Crafted: {Name(rifle)} (quality {rifle.m_quality}, durability {rifle.m_durability}) and {shot.m_stack} {Name(shot)}");
        Console.WriteLine("  " + LocalizationManager.Instance.TryTranslate(rifle.m_shared.m_description).Replace("\n", " "));

        player.EquipItem(rifle);
        Console.WriteLine($"Reload: {Reload(player, out bool slowed):F2} s, slowed while reloading: {slowed}");
        var target = new GameObject("Target");
        target.transform.position = new Vector3(0, 1.6f, 40f);
        // The target sits 40 m straight ahead at about the height shots start from, with a 1.5 m
        // radius, so a level shot along the look direction meets it.
        target.AddComponent<SphereCollider>().radius = 1.5f;
        Console.WriteLine($"Fire: {player.StartAttack()}, loaded after: {player.IsWeaponLoaded()}");
        // Projectiles that have not hit yet are taken to be this attack's shots. Their damage is
        // the weapon's plus the ammunition's.
        var shots = Object.FindObjectsOfType<Projectile>().Where(p => !p.m_didHit).ToArray();
        foreach (var p in shots)
            Console.WriteLine($"  shot: speed {p.m_vel.magnitude:F1} direction {p.m_vel.normalized} gravity {p.m_gravity} damage {p.m_damage.m_damage.GetTotalDamage():F1}");
        Engine.Step();
        // The muzzle effect is looked up by name one frame after firing; when it is absent the
        // line reads none.
        var smoke = GameObject.Find("CW_smoke");
        Console.WriteLine("  effects: " + (smoke ? $"flash {(bool)smoke.GetComponent<Light>()}, report {smoke.GetComponent<AudioSource>().oneShots.FirstOrDefault()?.name}, " +
            $"smoke {smoke.GetComponent<ParticleSystem>()?.particleCount ?? 0} particles" : "none") +
            $", rounds {shots.Count(p => p.transform.Find("CW_Round"))}");
        // The rounds are collected before the flight, so their activeSelf can still be read after
        // the projectiles hit.
        var rounds = shots.Select(p => p.transform.Find("CW_Round")).Where(r => r).Select(r => r.gameObject).ToArray();
        // Steps at most 600 frames, until every shot has hit. The "p &&" test skips projectiles
        // that were already destroyed, such as one whose time ran out.
        for (int frame = 0; frame < 600 && shots.Any(p => p && !p.m_didHit); frame++) Engine.Step();
        foreach (var p in shots) Console.WriteLine($"  hit: {p.m_didHit} at {p.transform.position}");
        Console.WriteLine($"  rounds still shown after the hit: {rounds.Count(r => r.activeSelf)}");

        Reload(player, out _);
        Console.WriteLine($"Loaded again: {player.IsWeaponLoaded()}");
        player.UnequipItem(rifle);
        player.EquipItem(rifle);
        Engine.Step();
        Console.WriteLine($"Loaded after unequip and equip: {player.IsWeaponLoaded()}");
        // A save and load round trip. Load rebuilds every item, so the rifle must be fetched again
        // by its prefab name and equipped anew.
        var save = new ZPackage();
        bag.Save(save);
        bag.Load(new ZPackage(save.GetArray()));
        rifle = bag.GetAllItems().First(i => i.m_dropPrefab.name == key);
        player.EquipItem(rifle);
        Engine.Step();
        Console.WriteLine($"After save and load: quality {rifle.m_quality}, durability {rifle.m_durability}, loaded {player.IsWeaponLoaded()}");
        // Upgrades one quality at a time up to m_maxQuality. When Craft returns the same item or
        // null, the upgrade did not happen, and that ends the loop.
        while (rifle.m_quality < rifle.m_shared.m_maxQuality) {
            var better = Host.Craft(player, key, rifle);
            if (better == rifle || better == null) break;
            player.EquipItem(rifle = better);
            Engine.Step();
            Console.WriteLine($"Upgraded: quality {rifle.m_quality}, durability {rifle.m_durability}/{rifle.GetMaxDurability()}, loaded {player.IsWeaponLoaded()}");
        }
        var recipe = db.GetRecipe(rifle);
        // Costs are printed for qualities 1 to 4, whatever the rifle's maximum quality is.
        for (int quality = 1; quality <= 4; quality++)
            Console.WriteLine($"  quality {quality}: station level {recipe.GetRequiredStationLevel(quality)}, costs " +
                string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + r.GetAmount(quality))));
        return 0;
    }

    /// <summary>Steps frames until the held weapon is loaded; returns the seconds it took.</summary>
    static float Reload(Player player, out bool slowed) {
        // slowed becomes true if any stepped frame reported the reload slowdown.
        slowed = false;
        double start = Time.timeAsDouble;
        // At most 1200 frames; if the weapon never loads, the time those frames took is returned
        // anyway.
        for (int frame = 0; frame < 1200 && !player.IsWeaponLoaded(); frame++) {
            Engine.Step();
            slowed |= player.InMinorActionSlowdown();
        }
        // The result is elapsed game time, not a count of frames.
        return (float)(Time.timeAsDouble - start);
    }
}
