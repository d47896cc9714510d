/*
 * Tests the passive-powers feature, which turns collected forsaken powers into lasting status
 * effects at a configurable strength. Power builds a status effect with fixed values. After three
 * guardian powers are set in turn, the player's custom data lists GP_TheElder and GP_Bonemass but
 * not GP_Eikthyr. After a second of game time, copies named "HB_Passive_" plus the power name
 * appear. The test checks the scaling at 0.5, the refusal to activate a power, rescaling when the
 * strength setting changes, and removal when the feature is off.
 */
using System.Collections.Generic;
using Alvelia.Features;
using Xunit;

namespace Alvelia.Tests;

[Collection("plugin")]
public class PowerTests
{
    private readonly PluginFixture _plugin;

    public PowerTests(PluginFixture plugin) { _plugin = plugin; }

    private static SE_Stats Power(string name) => new()
    {
        name = name,
        m_ttl = 300f,
        m_cooldown = 1200f,
        m_runStaminaDrainModifier = -0.6f,
        m_healthRegenMultiplier = 2f,
        m_staminaUpFront = 50f,
        m_mods = new List<HitData.DamageModPair> { new() { m_modifier = HitData.DamageModifier.Resistant } },
    };

    private static SE_Stats Passive(Player player, string id) =>
        (SE_Stats)player.m_seman.GetStatusEffect(("HB_Passive_" + id).GetStableHashCode());

    [Fact]
    public void CollectedPowersArePassiveAtHalfStrength()
    {
        ObjectDB.instance.m_StatusEffects.AddRange(new[] { Power("GP_Eikthyr"), Power("GP_TheElder"), Power("GP_Bonemass") });
        var player = Scene.LocalPlayer();
        foreach (var stone in new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass" }) player.SetGuardianPower(stone);
        Assert.Equal("GP_TheElder,GP_Bonemass", player.m_customData["Hearthbound.PassivePowers"]);

        Scene.RunFor(1.1f);
        var bonemass = Passive(player, "GP_Bonemass");
        Assert.NotNull(Passive(player, "GP_TheElder"));
        Assert.Null(Passive(player, "GP_Eikthyr"));
        Assert.False(player.m_seman.HaveStatusEffect("GP_Bonemass".GetStableHashCode()));
        // At strength 0.5 the passive copy has no time limit and run drain goes from -0.6 to -0.3.
        // Health regen goes from 2 to 1.5, halfway to 1, and the up-front stamina cost is 0.
        Assert.Equal((0f, -0.3f, 1.5f, 0f), (bonemass.m_ttl, bonemass.m_runStaminaDrainModifier, bonemass.m_healthRegenMultiplier, bonemass.m_staminaUpFront));
        // Resistant becomes SlightlyResistant at half strength.
        Assert.Equal(HitData.DamageModifier.SlightlyResistant, Assert.Single(bonemass.m_mods).m_modifier);

        // Activating the power is refused with a message, and only the two passive effects remain.
        Assert.False(player.StartGuardianPower());
        Assert.Equal("Forsaken powers are passive", MessageHud.instance.m_messages[^1]);
        Assert.Equal(2, player.m_seman.GetStatusEffects().Count);

        // Binding the same section and key returns the plug-in's existing entry, so setting its
        // value changes the feature's strength. It is put back to 0.5 in the finally block.
        var strength = _plugin.Manager.GetComponent<Plugin>().Config.Bind("14 - Forsaken Powers", "Bonemass Strength", 0.5f, "");
        strength.Value = 1f;
        try
        {
            Scene.RunFor(0.1f);
            // At strength 1 the full -0.6 applies.
            Assert.Equal(-0.6f, Passive(player, "GP_Bonemass").m_runStaminaDrainModifier);
        }
        finally { strength.Value = 0.5f; }

        Scene.With(Powers.Passive, false, () =>
        {
            Scene.RunFor(0.1f);
            Assert.Empty(player.m_seman.GetStatusEffects());
        });
    }
}
