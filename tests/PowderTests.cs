/*
 * Checks the firing effects. Each shot leaves a RiflePlume object with a coloured light, a
 * one-shot report and a smoke cloud, plus a visible round on the projectile. The cloud's size
 * follows the smoke setting and it drifts with the wind. The stock reload start sound is silenced
 * for rifles only.
 */
namespace BalancedRifles.Tests;
using System.Linq;
using BalancedRifles.Example;
using UnityEngine;
using Xunit;

public class PowderTests {
    /// <summary>
    /// Reloads, fires exactly one projectile, runs one frame so the plume exists, and returns the
    /// newest plume.
    /// </summary>
    static GameObject Shoot(Player player, out Projectile shot) {
        World.Reload(player);
        shot = World.Fire(player).Single();
        Engine.Step();
        return Object.FindObjectsOfType<RiflePlume>().Last().gameObject;
    }

    [Fact]
    public void ShotMakesFlashReportSmokeAndRound() {
        World.Load();
        World.Armed("Drift", out var player);
        var smoke = Shoot(player, out var shot);
        Assert.Equal(new Color(1f, .56f, .2f), smoke.GetComponent<Light>().color);
        var report = smoke.GetComponent<AudioSource>();
        Assert.Equal("CW_Thump", report.oneShots.Single().name);
        Assert.Equal(.52f, report.volume);
        Assert.Equal(44 + 7, smoke.GetComponent<ParticleSystem>().particleCount);
        var round = shot.transform.Find("CW_Round");
        Assert.NotNull(round.GetComponentInChildren<LineRenderer>());
        Engine.Step(6);
        // The light is gone six steps later, and a hit hides the round.
        Assert.False(smoke.GetComponent<Light>());

        shot.RPC_OnHit(shot.transform.position);
        Assert.False(round.gameObject.activeSelf);
    }

    [Fact]
    public void SmokeFollowsTheSettingAndDriftsWithTheWind() {
        World.Load();
        World.Plugin.Config.Bind("Client", "SmokePercent", 100).Value = 50;
        EnvMan.instance.m_windDir = Vector3.right;
        EnvMan.instance.m_windIntensity = 5f;
        World.Armed("Drift", out var player);
        var smoke = Shoot(player, out _);
        var cloud = smoke.GetComponent<ParticleSystem>();
        // At 50% smoke the 44 and 7 seen at the full setting become 22 and 4.
        Assert.Equal(22 + 4, cloud.particleCount);
        Engine.Step(60);
        var particles = new ParticleSystem.Particle[64];
        int count = cloud.GetParticles(particles);
        // Only particles with a start size of 0.1 or more count. After 60 steps their mean x must
        // sit more than 2 units downwind of the plume.
        Assert.True(particles.Take(count).Where(p => p.startSize >= .1f).Average(p => p.position.x) - smoke.transform.position.x > 2f);
    }

    [Fact]
    public void StockReloadSoundIsMutedForRiflesOnly() {
        World.Load();
        var rifle = World.Armed("Drift", out var player);
        Engine.Step();
        Assert.Null(GameObject.Find("sfx_reload_start(Clone)"));
        var bow = ObjectDB.instance.GetItemPrefab("CrossbowArbalest").GetComponent<ItemDrop>().m_itemData.Clone();
        player.EquipItem(bow);
        Engine.Step();
        Assert.NotNull(GameObject.Find("sfx_reload_start(Clone)"));
    }
}
