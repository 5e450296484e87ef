/*
 * Checks the rifle art. After loading, each rifle prefab's attach child hides its own mesh and
 * carries an ArtMarker child with the model, a tip anchor and a 1.3 scale, and the rifle has a
 * 64-pixel icon. Equipping ties the held marker to its wearer. Unequipping puts the rifle on the
 * back, with a leather sling only when diagonal carry is on.
 */
namespace BalancedRifles.Tests;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class ArtTests {
    [Fact]
    public void ModelsAreInstalledAndFittedToTheHolder() {
        World.Load();
        var drift = ObjectDB.instance.GetItemPrefab("ORCW_Drift");
        var attach = drift.transform.Find("attach");
        // The stock attach mesh is hidden three ways: its renderer is disabled, rendering is
        // forced off and its LOD group is disabled. The marker's own renderer stays on.
        Assert.False(attach.GetComponent<MeshRenderer>().enabled);
        Assert.True(attach.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.False(attach.GetComponent<LODGroup>().enabled);
        var marker = attach.GetComponentInChildren<ArtMarker>(true);
        Assert.Equal(ArtMarker.Anchor("Drift"), marker.localTip);
        Assert.Equal(Vector3.one * 1.3f, marker.transform.localScale);
        Assert.True(marker.GetComponent<MeshRenderer>().enabled);
        Assert.Equal(Vector3.zero, ObjectDB.instance.GetItemPrefab("ORCW_Shot").GetComponentInChildren<ArtMarker>(true).localTip);
        var icon = drift.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
        Assert.Equal("ORCW_Drift_icon", icon.name);
        Assert.Equal(64f, icon.rect.width);

        var rifle = World.Armed("Drift", out var player);
        var held = player.GetComponent<VisEquipment>().m_leftHand.GetComponentInChildren<ArtMarker>();
        // wearer is private, so it is read by reflection, and it must be the player's transform.
        Assert.Equal(player.transform, typeof(ArtMarker).GetField("wearer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(held));

        player.UnequipItem(rifle);
        var back = player.GetComponent<VisEquipment>().m_backShield;
        var strap = back.GetComponentInChildren<BackSling>().transform.Find("ORCW_LeatherSling");
        Assert.Equal(64, strap.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        Assert.Equal("ORCW_SlingLeather", strap.GetComponent<MeshRenderer>().sharedMaterial.name);
    }

    [Fact]
    public void UprightCarryHasNoSling() {
        World.Load();
        // Bind returns the entry that is already bound, so setting its value switches the live
        // setting off.
        World.Plugin.Config.Bind("Client", "DiagonalCarry", true).Value = false;
        var rifle = World.Armed("Drift", out var player);
        player.UnequipItem(rifle);
        var back = player.GetComponent<VisEquipment>().m_backShield;
        Assert.NotNull(back.GetComponentInChildren<ArtMarker>());
        Assert.Null(back.GetComponentInChildren<BackSling>());
    }
}
