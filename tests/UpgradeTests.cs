/*
 * Checks upgrades. The rifle recipes gate each quality on a station level and charge per-level
 * costs, and repair follows a per-rifle rule about station level and name. Loading an inventory or
 * a dropped item caps a rifle's durability, and a quality's recoil reduction is not written back
 * into the shared attack. Shot items are left to the game's own rules in both cases checked.
 */
namespace BalancedRifles.Tests;
using System.Linq;
using BalancedRifles.Example;
using UnityEngine;
using Xunit;

public class UpgradeTests {
    [Fact]
    public void UpgradesFollowStationGatesAndPerLevelCosts() {
        World.Load();
        var rifle = World.Armed("Drift", out var player);
        var recipe = ObjectDB.instance.GetRecipe(rifle);
        // Drift needs station levels 1 to 4 for qualities 1 to 4, and Oath needs 5, 5, 6 and 6.
        Assert.Equal(new[] { 1, 2, 3, 4 }, Enumerable.Range(1, 4).Select(recipe.GetRequiredStationLevel));
        var oath = ObjectDB.instance.m_recipes.First(r => r.m_item.name == "ORCW_Oath");
        Assert.Equal(new[] { 5, 5, 6, 6 }, Enumerable.Range(1, 4).Select(oath.GetRequiredStationLevel));
        var wood = recipe.m_resources.First(r => r.m_resItem.name == "Wood");
        // Wood costs 20 to craft, then 8 times the level for each upgrade: 8, 16 and 24.
        Assert.Equal(new[] { 20, 8, 16, 24 }, Enumerable.Range(1, 4).Select(wood.GetAmount));
        // The shot's recipe is not a rifle's: the game's own rules apply to it.
        var slug = ObjectDB.instance.m_recipes.First(r => r.m_item.name == "ORCW_Slug");
        Assert.Equal(3, slug.GetRequiredStationLevel(2));

        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone());
        InventoryGui.instance.m_craftUpgradeItem = rifle;
        player.m_currentStation.m_level = 1;
        player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Wood").m_stack = 50;
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("LeatherScraps").GetComponent<ItemDrop>().m_itemData.Clone());
        // At station level 1 the quality 2 upgrade is refused, so the rifle stays in the bag.
        // Crafting it up then gives quality 2 and 200 durability.
        InventoryGui.instance.DoCrafting(player);
        Assert.Contains(rifle, player.GetInventory().GetAllItems());
        var better = Host.Craft(player, "ORCW_Drift", rifle);
        Assert.Equal(2, better.m_quality);
        Assert.Equal(200f, better.m_durability);
    }

    [Fact]
    public void RepairIsAllowedOnlyWhereTheRuleSays() {
        World.Load();
        var player = Host.CreatePlayer();
        var oath = Host.Craft(player, "ORCW_Oath");
        var gui = InventoryGui.instance;
        var station = player.m_currentStation;
        oath.m_quality = 3;
        station.m_level = 5;
        // Oath at quality 3 repairs at level 5 but not at 4, and not at the forge even at level 9.
        // Drift at quality 3 needs level 3.
        Assert.True(gui.CanRepair(oath));
        station.m_level = 4;
        Assert.False(gui.CanRepair(oath));
        station.m_level = 9;
        station.m_name = "$piece_forge";
        Assert.False(gui.CanRepair(oath));
        var drift = Host.Craft(player, "ORCW_Drift");
        drift.m_quality = 3;
        player.m_currentStation.m_level = 2;
        Assert.False(gui.CanRepair(drift));
        player.m_currentStation.m_level = 3;
        Assert.True(gui.CanRepair(drift));
    }

    [Fact]
    public void LoadingClampsTheDurabilityOfRiflesOnly() {
        World.Load();
        var rifle = World.Armed("Copper", out var player);
        rifle.m_quality = 2;
        rifle.m_durability = 999f;
        var bag = player.GetInventory();
        var shot = bag.GetAllItems().First(i => i.m_dropPrefab.name == "ORCW_Shot");
        shot.m_durability = 999f;
        var save = new ZPackage();
        bag.Save(save);
        bag.Load(new ZPackage(save.GetArray()));
        // After a save and load, the quality 2 Copper's 999 is capped to 220 while the shot keeps
        // 999.
        Assert.Equal(220f, bag.GetAllItems().First(i => i.m_dropPrefab.name == "ORCW_Copper").m_durability);
        Assert.Equal(999f, bag.GetAllItems().First(i => i.m_dropPrefab.name == "ORCW_Shot").m_durability);

        var zdo = new ZDO();
        rifle.m_quality = 5;
        ItemDrop.SaveToZDO(0, rifle, zdo);
        var dropped = rifle.Clone();
        ItemDrop.LoadFromZDO(dropped, zdo, 0);
        // Through a ZDO, the quality 5 rifle keeps its 999 and the quality 4 rifle is capped to
        // 300.
        Assert.Equal(999f, dropped.m_durability);
        rifle.m_quality = 4;
        ItemDrop.SaveToZDO(1, rifle, zdo);
        ItemDrop.LoadFromZDO(dropped, zdo, 1);
        Assert.Equal(300f, dropped.m_durability);
    }

    [Fact]
    public void HigherQualityLowersRecoilWithoutCompounding() {
        World.Load();
        var rifle = World.Armed("Cairn", out var player);
        rifle.m_quality = 4;
        var attack = rifle.m_shared.m_attack.Clone();
        Assert.True(attack.Start(player, player.transform, null, 0f, 1f, rifle));
        // The started clone at quality 4 shows 17 recoil, while the shared attack, started afresh,
        // still shows 20, so the lowering does not stack across repeated attacks.
        Assert.Equal(17f, attack.m_recoilPushback, 3);
        Assert.True(rifle.m_shared.m_attack.Start(player, player.transform, null, 0f, 1f, rifle));
        Assert.Equal(20f, rifle.m_shared.m_attack.m_recoilPushback);
    }
}
