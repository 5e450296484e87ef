// Test helper: loads the plug-in and the game afresh through the example's host, as the start
// does, after taking down the world of the test before (patches, registered items, objects).
using System;
using System.IO;
using System.Linq;
using BalancedRifles.Example;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BalancedRifles.Tests;

internal static class World {
    internal static StringWriter Log = new StringWriter();
    internal static Plugin Plugin;

    /// <summary>A new, empty settings folder, optionally holding one file.</summary>
    internal static string Folder(string file = null, string text = null) {
        var folder = Directory.CreateTempSubdirectory("balancedrifles").FullName;
        if (file != null) File.WriteAllText(Path.Combine(folder, file), text);
        return folder;
    }

    internal static void TearDown() {
        new Harmony("test").UnpatchAll(Plugin.Guid);
        new Harmony("test").UnpatchAll("symevik.balancedrifles.memory");
        foreach (var key in ObjectDB.instance ? ObjectDB.instance.m_items.Select(i => i.name).Where(n => n.StartsWith("ORCW_")).ToArray() : new string[0])
            ItemManager.Instance.RemoveItem(ItemManager.Instance.GetItem(key));
        PrefabManager.Instance.RemovePrefab("ORCW_Cinder");
        Player.m_localPlayer = null;
        // Objects go at the end of the next frame, after a last Update that may spawn more (the
        // old player's reload sound), so a second pass clears those.
        for (int pass = 0; pass < 2; pass++) {
            foreach (var t in Object.FindObjectsOfType<Transform>().Where(t => !t.parent)) Object.Destroy(t.gameObject);
            Engine.Step();
        }
        Log = new StringWriter();
        Console.SetOut(Log);
    }

    /// <summary>
    /// Loads the plug-in, creates the game, lets the test change it, raises the vanilla-items
    /// event and runs the first frame, where the self-check makes its first pass.
    /// </summary>
    internal static void Load(bool server = false, string folder = null, Action beforeRegister = null, Action beforeCheck = null) {
        TearDown();
        Plugin = Host.LoadPlugin(server, folder ?? Folder());
        Host.CreateGame();
        beforeRegister?.Invoke();
        ItemManager.InvokeOnVanillaItemsAvailable();
        beforeCheck?.Invoke();
        Engine.Step();
    }

    /// <summary>A local player holding the crafted rifle, with a stack of shot in the bag.</summary>
    internal static ItemDrop.ItemData Armed(string id, out Player player) {
        player = Host.CreatePlayer();
        var rifle = Host.Craft(player, "ORCW_" + id);
        Host.Craft(player, "ORCW_Shot");
        player.EquipItem(rifle);
        return rifle;
    }

    internal static void Reload(Player player) {
        for (int frame = 0; frame < 600 && !player.IsWeaponLoaded(); frame++) Engine.Step();
    }

    /// <summary>Starts the player's attack and returns the projectiles it fired.</summary>
    internal static Projectile[] Fire(Player player) {
        var before = Object.FindObjectsOfType<Projectile>();
        Xunit.Assert.True(player.StartAttack());
        return Object.FindObjectsOfType<Projectile>().Except(before).ToArray();
    }

    internal static string Catalog() => new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("catalog.txt")).ReadToEnd();
    internal static Entry Entry(string id) => new Entry(Catalog().Split('\n').First(l => l.StartsWith(id + "|")).Trim());
}
