/*
 * Checks the world changes one at a time: building support loss, rain wear, fire fuel, portal
 * damage, corpse lifetimes, skill gain, sail force, tamed creature behaviour and sleep. Each test
 * builds only the objects it needs through Scene and calls the game's own methods on them
 * directly. Where the change has a setting, the test also runs the same call inside Scene.With
 * with that setting off. The pair of numbers then shows what the change alters.
 */
using Alvelia.Features;
using UnityEngine;
using Xunit;

namespace Alvelia.Tests;

[Collection("plugin")]
public class WorldTests
{
    public WorldTests(PluginFixture plugin) { }

    [Fact]
    public void SupportIsLostHalfAsFast()
    {
        var wall = Scene.Networked<WearNTear>("wood_wall");
        wall.GetMaterialProperties(out _, out _, out float horizontal, out float vertical);
        // With the change on, the loss is 0.1 horizontal and 0.05 vertical, half of the 0.2 and
        // 0.1 seen with it off.
        Assert.Equal((0.1f, 0.05f), (horizontal, vertical));
        Scene.With(Building.StabilityEnabled, false, () =>
        {
            wall.GetMaterialProperties(out _, out _, out horizontal, out vertical);
            Assert.Equal((0.2f, 0.1f), (horizontal, vertical));
        });
    }

    [Fact]
    public void RainDoesNotWearUnroofedPieces()
    {
        var wall = Scene.Networked<WearNTear>("wood_wall");
        // With the change on, ten seconds of wear leave the wall at full health. With it off, the
        // same call takes it from 100 to 90.
        wall.UpdateWear(10f);
        Assert.Equal(100f, wall.GetHealth());
        Assert.True(wall.m_noRoofWear);
        Scene.With(Building.NoRainDamage, false, () => wall.UpdateWear(10f));
        Assert.Equal(90f, wall.GetHealth());
    }

    [Fact]
    public void LitFiresKeepTheirFuel()
    {
        var fire = Scene.Networked<Fireplace>("fire_pit");
        // Sixty seconds pass on the network clock before the update, yet the fuel is expected to
        // stay at 3.
        ZNet.instance.m_netTime += 60.0;
        fire.UpdateFireplace();
        Assert.Equal(3f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));

        Scene.With(Fires.InfiniteFuel, false, () =>
        {
            // With the change off, six more seconds bring the fuel down to 1.
            ZNet.instance.m_netTime += 6.0;
            fire.UpdateFireplace();
        });
        Assert.Equal(1f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
    }

    [Fact]
    public void PortalsTakeNoDamage()
    {
        var portal = Scene.Networked<WearNTear>("portal_wood");
        portal.gameObject.AddComponent<TeleportWorld>();
        var wall = Scene.Networked<WearNTear>("wood_wall");
        // ApplyDamage returns false for the portal and true for the wall, and only the wall loses
        // health: 100 against 90.
        Assert.False(portal.ApplyDamage(10f));
        Assert.True(wall.ApplyDamage(10f));
        Assert.Equal((100f, 90f), (portal.GetHealth(), wall.GetHealth()));
    }

    [Fact]
    public void CreatureCorpsesVanishQuicklyButPlayersKeepTheirTime()
    {
        var prefab = Scene.Prefab("Ragdoll", typeof(Ragdoll));
        // Both corpses come from one prefab with a five-second lifetime.
        prefab.GetComponent<Ragdoll>().m_ttl = 5f;
        var boar = new GameObject("Boar").AddComponent<Humanoid>();
        var player = Scene.LocalPlayer();

        var corpse = Object.Instantiate(prefab).GetComponent<Ragdoll>();
        boar.OnRagdollCreated(corpse);
        var playerCorpse = Object.Instantiate(prefab).GetComponent<Ragdoll>();
        player.OnRagdollCreated(playerCorpse);
        // After 0.6 s the creature's corpse must be gone, while the player's keeps its 5 s.
        // Unity's bool conversion of a destroyed object is false.
        Scene.RunFor(0.6f);
        Assert.False(corpse);
        Assert.True(playerCorpse);
        Scene.RunFor(5f);
        Assert.False(playerCorpse);
    }

    [Fact]
    public void SkillsRiseFaster()
    {
        var skills = Scene.LocalPlayer().m_skills;
        skills.RaiseSkill(Skills.SkillType.Swords, 1f);
        var swords = skills.GetSkill(Skills.SkillType.Swords);
        // Level and accumulator are summed so the gain counts however it is split: a raise of 1
        // gives 1.5. With the change off, a raise of 1 on axes gives level 1.
        Assert.Equal(1.5f, swords.m_level + swords.m_accumulator);
        Scene.With(SkillGain.Enabled, false, () => skills.RaiseSkill(Skills.SkillType.Axes, 1f));
        Assert.Equal(1f, skills.GetSkill(Skills.SkillType.Axes).m_level);
    }

    private static Vector3 SteadySailForce(Ship ship)
    {
        Frames.Run();
        Vector3 force = default;
        // 2000 calls at 1/60 s let the force settle, and only the last result is kept.
        for (int i = 0; i < 2000; i++) force = ship.GetSailForce(1f, 1f / 60f);
        return force;
    }

    [Fact]
    public void TheWindAlwaysPushesAlongTheBow()
    {
        Scene.LocalPlayer();
        EnvMan.instance.m_windDir = Vector3.forward;
        EnvMan.instance.m_windIntensity = 0.5f;
        var ship = new GameObject("Karve").AddComponent<Ship>();
        // Turned 90° about Y, the bow points along +X while the wind blows along +Z, across the
        // ship. The force is still expected along X, with none along Z.
        ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

        var force = SteadySailForce(ship);
        Assert.Equal(0.625f * 0.1f * 1.25f, force.x, 4);
        Assert.Equal(0f, force.z, 4);

        // With the change off, this side wind gives no force at all.
        Scene.With(Sailing.AlwaysTailwind, false, () => Assert.Equal(0f, SteadySailForce(ship).magnitude, 4));
    }

    [Fact]
    public void TamedCreaturesNeitherFleeNorHunger()
    {
        Scene.LocalPlayer();
        MonsterAI Creature(bool tamed)
        {
            var wolf = Scene.Networked<Character>("Wolf");
            wolf.m_tamed = tamed;
            // Health of 10 out of 100 is 10%, below the 0.2 threshold the tame wolf still keeps,
            // so only the wild one flees.
            wolf.m_health = 10f;
            wolf.m_maxHealth = 100f;
            wolf.gameObject.AddComponent<Tameable>();
            return wolf.gameObject.AddComponent<MonsterAI>();
        }
        var tame = Creature(true);
        var wild = Creature(false);
        tame.UpdateAI(0.1f);
        wild.UpdateAI(0.1f);
        Assert.False(tame.m_fleeing);
        Assert.Equal(0.2f, tame.m_fleeIfLowHealth);
        Assert.True(wild.m_fleeing);
        // Only the wild wolf is expected to be hungry.
        Assert.False(tame.GetComponent<Tameable>().IsHungry());
        Assert.True(wild.GetComponent<Tameable>().IsHungry());
    }

    [Fact]
    public void SleepIsWatchedAndTakesTwentySeconds()
    {
        var player = Scene.LocalPlayer();
        var env = EnvMan.instance;
        env.SkipToMorning();
        // The skip speed is the remaining time divided by 20, so skipping to morning lasts 20
        // seconds.
        Assert.Equal((env.m_skipToTime - ZNet.instance.GetTimeSeconds()) / 20.0, env.m_timeSkipSpeed, 6);

        var hud = Scene.Single<Hud>();
        player.m_sleeping = true;
        hud.m_blackScreenAlpha = 0f;
        // While the player sleeps with the change on, the black screen stays at 0 over half a
        // second. With it off, it reaches 0.5 in the same step.
        hud.UpdateBlackScreen(player, 0.5f);
        Assert.Equal(0f, hud.m_blackScreenAlpha);
        Assert.True(player.IsSleeping());

        Scene.With(Sleep.VisibleSleep, false, () =>
        {
            hud.UpdateBlackScreen(player, 0.5f);
            Assert.Equal(0.5f, hud.m_blackScreenAlpha);
        });
    }
}
