/*
 * Checks loading: importing the older settings file, the catalog text, and registering all sixteen
 * items with their recipes and the flight prefab. It also covers the rollback when registration
 * fails, the self-check's log and retry, and a dedicated-server run in a separate process. Catalog
 * faults are raised by patching the plug-in's resource reader with Harmony.
 */
namespace BalancedRifles.Tests;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class LoadTests {
    [Fact]
    public void LoadImportsOlderSettingsAndReadsTheCatalog() {
        // A new settings file appears beside the older one, which supplies the values: 40% smoke
        // turns 10 particles into 4, and a 250% volume comes out as 1.
        var folder = World.Folder("symevik.cinderwake.cfg", "[Client]\nSmokePercent = 40\nVolumePercent = 250\n");
        World.Load(folder: folder);
        Assert.True(File.Exists(Path.Combine(folder, "symevik.balancedrifles.cfg")));
        Assert.Equal(4, Presentation.Particles(10));
        Assert.Equal(1f, Presentation.Volume);
        Assert.Equal("Driftwood Rifle", LocalizationManager.Instance.TryTranslate("$ORCW_Drift"));
        Assert.Equal("A light rifle of seasoned driftwood.\nForgiving, slow to load. Uses rifle shot.", LocalizationManager.Instance.TryTranslate("$ORCW_Drift_desc"));
        Assert.Equal("Round shot for every rifle.", LocalizationManager.Instance.TryTranslate("$ORCW_Shot_desc"));
        Assert.Equal("rifle shot", LocalizationManager.Instance.TryTranslate("$orcw_ammo"));
    }

    [Fact]
    public void OwnSettingsFileIsNotOverwrittenByTheOlderOne() {
        var folder = World.Folder("symevik.cinderwake.cfg", "[Client]\nSmokePercent = 40\n");
        // When both files exist, the plug-in's own 70% wins over the older 40%, so 10 particles
        // give 7.
        File.WriteAllText(Path.Combine(folder, "symevik.balancedrifles.cfg"), "[Client]\nSmokePercent = 70\n");
        World.Load(folder: folder);
        Assert.Equal(7, Presentation.Particles(10));
    }

    /// <summary>
    /// Harmony prefix on Plugin.Bytes. For any other resource it returns true so the original runs.
    /// For the catalog it hands back the text without blank and comment lines and with the first
    /// entry dropped, then returns false to skip the original.
    /// </summary>
    static bool ShortCatalog(string resource, ref byte[] __result) {
        if (resource != "catalog.txt") return true;
        __result = Encoding.UTF8.GetBytes(string.Join("\n", World.Catalog().Split('\n').Where(l => l.Trim() != "" && !l.StartsWith("#")).Skip(1)));
        return false;
    }

    [Fact]
    public void CatalogWithoutSixteenEntriesFailsToLoad() {
        // LoadPlugin is called directly here rather than through World.Load, so the earlier world
        // is taken down first.
        World.TearDown();
        var harmony = new Harmony("test.catalog");
        harmony.Patch(AccessTools.Method(typeof(Plugin), "Bytes"), prefix: new HarmonyMethod(typeof(LoadTests), nameof(ShortCatalog)));
        try {
            var error = Assert.Throws<Exception>(() => BalancedRifles.Example.Host.LoadPlugin(false, World.Folder()));
            // The patch is removed in finally, even when the assertion fails, so later tests read
            // the full catalog.
            Assert.Equal("Incomplete catalog", error.Message);
        } finally { harmony.UnpatchAll("test.catalog"); }
    }

    [Fact]
    public void MalformedCatalogLinesAreRefused() {
        var line = World.Catalog().Split('\n').First(l => l.StartsWith("Drift|")).Trim();
        // One field too many gives a FormatException, and Wood listed twice gives an
        // ArgumentException.
        Assert.Throws<FormatException>(() => new Entry(line + "|1"));
        Assert.Throws<ArgumentException>(() => new Entry(line.Replace("Wood:20,", "Wood:20,Wood:1,")));
        Assert.Empty(World.Entry("Shot").Upgrade);
        Assert.True(World.Entry("Shot").Ammo);
    }

    [Fact]
    public void RegisterAddsEveryItemRecipeAndTheFlight() {
        World.Load();
        var db = ObjectDB.instance;
        var ours = db.m_items.Where(i => i.name.StartsWith("ORCW_")).ToArray();
        Assert.Equal(16, ours.Length);
        Assert.Equal(16, db.m_recipes.Count(r => ours.Contains(r.m_item.gameObject)));
        Assert.True(ZNetScene.instance.GetPrefab("ORCW_Cinder"));
        // All sixteen items share the rifle ammo type while the game's crossbow keeps its bolts,
        // and every renderer of the flight prefab is off.
        Assert.All(ours, i => Assert.Equal("$orcw_ammo", i.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType));
        Assert.Equal("$ammo_bolts", db.GetItemPrefab("CrossbowArbalest").GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType);
        Assert.DoesNotContain(ZNetScene.instance.GetPrefab("ORCW_Cinder").GetComponentsInChildren<Renderer>(true), r => r.enabled);
    }

    [Fact]
    public void MissingTemplateIsLoggedAndNothingStaysRegistered() {
        // The crossbow template is removed from both ObjectDB and ZNetScene before the
        // vanilla-items event, so registration throws. The log must report it, no item or flight
        // prefab may remain, and the self-check must not pass.
        World.Load(beforeRegister: () => {
            var crossbow = ObjectDB.instance.GetItemPrefab("CrossbowArbalest");
            ObjectDB.instance.m_items.Remove(crossbow);
            ZNetScene.instance.m_prefabs.Remove(crossbow);
        });
        Assert.Contains("registration failed. Exit without saving. Exception", World.Log.ToString());
        Assert.DoesNotContain(ObjectDB.instance.m_items, i => i.name.StartsWith("ORCW_"));
        Assert.False(ZNetScene.instance.GetPrefab("ORCW_Cinder"));
        Assert.DoesNotContain("PASS", World.Log.ToString());
    }

    [Fact]
    public void SelfCheckPasses() {
        World.Load();
        Assert.Contains("Balanced Rifles data PASS 16/16", World.Log.ToString());
    }

    [Fact]
    public void SelfCheckNamesTheBrokenItemAndTriesAgain() {
        // Doubling the Drift recipe amount before the first frame makes the first check name
        // Drift. After the amount is restored, the check has not rerun after the first later step
        // but has after the second.
        World.Load(beforeCheck: () => ObjectDB.instance.m_recipes.First(r => r.m_item.name == "ORCW_Drift").m_amount = 2);
        Assert.Contains("Balanced Rifles validation 1: Drift gate", World.Log.ToString());
        ObjectDB.instance.m_recipes.First(r => r.m_item.name == "ORCW_Drift").m_amount = 1;
        Engine.Step(1, 4f);
        Assert.DoesNotContain("PASS", World.Log.ToString());
        Engine.Step(1, 1.5f);
        Assert.Contains("PASS", World.Log.ToString());
    }

    [Fact]
    public void DedicatedServerRegistersWithoutArt() {
        // Runs the example host as its own process with --server. It must exit with 0, pass the
        // check, register 16 items and 16 recipes but no models, and print no warning.
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "BalancedRifles.Example.dll"), "--server" }) { RedirectStandardOutput = true };
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("PASS 16/16", output);
        Assert.Contains("Registered: 16 items, 16 recipes, 0 models", output);
        Assert.DoesNotContain("Warning", output);
    }
}
