/*
 * Checks the rifle projectile. A locally fired shot takes the rifle's speed and gravity and aims
 * where the camera's centre line hits. The heavy Root's burst splits its damage and push into
 * three fanned shots. A game crossbow's shot is left unchanged.
 */
namespace BalancedRifles.Tests;
using System.Linq;
using UnityEngine;
using Xunit;

public class ShotTests {
    [Fact]
    public void LocalShotTakesTheProfileAndAimsAtTheScreenCentre() {
        World.Load();
        World.Armed("Drift", out var player);
        var camera = Camera.main.transform;
        camera.localRotation = Quaternion.Euler(-4f, 12f, 0f);
        var target = new GameObject("Target");
        target.transform.position = camera.position + camera.forward * 30f;
        target.AddComponent<SphereCollider>().radius = .5f;
        World.Reload(player);
        var shot = World.Fire(player).Single();
        Assert.Equal(90f, shot.m_vel.magnitude, 3);
        Assert.Equal(.52f, shot.m_gravity);
        // The aim point is the sphere's near surface, its 0.5 radius back along the camera's
        // forward from its centre. The shot must head within 0.9 degrees of it.
        var sight = target.transform.position - camera.forward * .5f - shot.transform.position;
        Assert.True(Vector3.Angle(shot.m_vel, sight) < .9f);
    }

    [Fact]
    public void HeavyRootBurstIsSplitAndFanned() {
        World.Load();
        World.Armed("Root", out var player);
        Camera.main.enabled = false;
        World.Reload(player);
        var shots = World.Fire(player);
        Assert.Equal(3, shots.Length);
        Assert.All(shots, s => Assert.Equal(34f, s.m_damage.m_damage.GetTotalDamage(), 3));
        // Each of the three shots carries 34 damage and a third of a 50 push force.
        Assert.All(shots, s => Assert.Equal(50f / 3f, s.m_damage.m_pushForce, 3));
        var yaws = shots.Select(s => System.MathF.Atan2(s.m_vel.x, s.m_vel.z) * Mathf.Rad2Deg).OrderBy(a => a).ToArray();
        // Yaws are measured from world forward: one shot flies straight and the other two at 2.4
        // degrees to each side.
        Assert.Equal(new[] { -2.4f, 0f, 2.4f }, yaws.Select(a => (float)System.Math.Round(a, 3)));
    }

    [Fact]
    public void GameCrossbowShotIsLeftAlone() {
        World.Load();
        var player = BalancedRifles.Example.Host.CreatePlayer();
        var bow = ObjectDB.instance.GetItemPrefab("CrossbowArbalest").GetComponent<ItemDrop>().m_itemData.Clone();
        var bolts = ObjectDB.instance.GetItemPrefab("BoltBone").GetComponent<ItemDrop>().m_itemData.Clone();
        // Zero accuracy makes the shot fly straight forward, so any change of direction would
        // show.
        bow.m_shared.m_attack.m_projectileAccuracy = 0f;
        player.GetInventory().AddItem(bolts);
        player.EquipItem(bow);
        World.Reload(player);
        var shot = World.Fire(player).Single();
        Assert.Equal(200f, shot.m_vel.magnitude, 3);
        Assert.Equal(2f, shot.m_gravity);
        Assert.Equal(112f, shot.m_damage.m_damage.GetTotalDamage());
        Assert.Equal(0f, Vector3.Angle(Vector3.forward, shot.m_vel), 3);
    }
}
