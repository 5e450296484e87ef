/*
 * Checks reloading: which rifle reloads without slowing the player, and the loaded state kept in
 * the rifle's custom data. That state survives unequipping, a save and load, and an upgrade, and
 * it is cleared by firing. A setting turns it off, and it is moved from an older key and tied to
 * one player.
 */
namespace BalancedRifles.Tests;
using System.Linq;
using BalancedRifles.Example;
using UnityEngine;
using Xunit;

public class ReloadTests {
    [Fact]
    public void OnlyTheHareReloadsWithoutSlowing() {
        World.Load();
        World.Armed("Hare", out var player);
        Engine.Step();
        // GetActionProgress confirms a reload is under way, so the missing slowdown does not come
        // from an idle player.
        player.GetActionProgress(out _, out _, out var action);
        Assert.Equal(Player.MinorActionData.ActionType.Reload, action.m_type);
        Assert.False(player.InMinorActionSlowdown());
        player.EquipItem(Host.Craft(player, "ORCW_Drift"));
        Engine.Step();
        Assert.True(player.InMinorActionSlowdown());
    }

    [Fact]
    public void LoadedRifleStaysLoadedUntilItFires() {
        World.Load();
        var rifle = World.Armed("Drift", out var player);
        World.Reload(player);
        player.UnequipItem(rifle);
        player.EquipItem(rifle);
        Engine.Step();
        Assert.True(player.IsWeaponLoaded());

        var bag = player.GetInventory();
        var save = new ZPackage();
        bag.Save(save);
        bag.Load(new ZPackage(save.GetArray()));
        // The saved and reloaded inventory holds new item objects, so the rifle is found again by
        // prefab name.
        rifle = bag.GetAllItems().First(i => i.m_dropPrefab.name == "ORCW_Drift");
        player.EquipItem(rifle);
        Engine.Step();
        Assert.True(player.IsWeaponLoaded());

        rifle = Host.Craft(player, "ORCW_Drift", rifle);
        Assert.Equal(2, rifle.m_quality);
        player.EquipItem(rifle);
        Engine.Step();
        Assert.True(player.IsWeaponLoaded());

        Assert.True(player.StartAttack());
        Engine.Step();
        Assert.False(player.IsWeaponLoaded());
        // Firing empties the rifle and removes its marker.
        Assert.Empty(rifle.m_customData);
    }

    [Fact]
    public void SettingOffGivesNormalReloads() {
        World.Load(folder: World.Folder("symevik.balancedrifles.cfg", "[Client]\nRememberLoadedRifles = false\n"));
        var rifle = World.Armed("Drift", out var player);
        World.Reload(player);
        Assert.Empty(rifle.m_customData);
        player.UnequipItem(rifle);
        player.EquipItem(rifle);
        Engine.Step();
        Assert.False(player.IsWeaponLoaded());
    }

    [Fact]
    public void MarkersBelongToOnePlayer() {
        World.Load();
        var rifle = World.Armed("Drift", out var player);
        // A marker under the older key is moved to the new key with its value, and the test
        // expects it to count for this player.
        rifle.m_customData["symevik.cinderwake.ready.v1"] = "1001";
        Engine.Step();
        Assert.True(player.IsWeaponLoaded());
        Assert.Equal("1001", rifle.m_customData["symevik.balancedrifles.ready.v1"]);
        Assert.False(rifle.m_customData.ContainsKey("symevik.cinderwake.ready.v1"));

        player.UnequipItem(rifle);
        player.m_playerID = 2002;
        player.EquipItem(rifle);
        Engine.Step();
        // Under another player ID the marker no longer matches, so the rifle is unloaded and the
        // marker is dropped.
        Assert.False(player.IsWeaponLoaded());
        Assert.Empty(rifle.m_customData);
    }
}
