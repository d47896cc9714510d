/*
 * Tests player tweaks, each compared with the behaviour when its feature is off. These cover extra
 * carry weight and cheaper sprinting, jumping and falling for players only. They also cover health
 * regeneration spread over every second, instant equip and unequip, and keeping weapons while
 * swimming. The last two are longer place and pickup ranges for the local player and a longer
 * rested effect. HungryHurtPlayer gives a player one food with 10 regen and sets health to 10 of
 * 100, so each regen step is easy to trace.
 */
using Alvelia.Features;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Alvelia.Tests;

[Collection("plugin")]
public class PlayerTests
{
    public PlayerTests(PluginFixture plugin) { }

    [Fact]
    public void CarryWeightGetsTheBonus()
    {
        var player = Scene.LocalPlayer();
        // 450 with the feature on against 300 without it: a bonus of 150.
        Assert.Equal(450f, player.GetMaxCarryWeight());
        Scene.With(PlayerTweaks.CarryEnabled, false, () => Assert.Equal(300f, player.GetMaxCarryWeight()));
    }

    [Fact]
    public void SprintJumpAndFallCostLessForPlayersOnly()
    {
        var player = Scene.LocalPlayer();
        var creature = new GameObject("Boar").AddComponent<Character>();
        float drain = 10f, jump = 10f, fall = 40f, otherDrain = 10f, otherFall = 40f;
        player.m_seman.ModifyRunStaminaDrain(10f, ref drain);
        player.m_seman.ModifyJumpStaminaUsage(10f, ref jump);
        player.m_seman.ModifyFallDamage(40f, ref fall);
        creature.m_seman.ModifyRunStaminaDrain(10f, ref otherDrain);
        creature.m_seman.ModifyFallDamage(40f, ref otherFall);
        // For the player, run drain and jump cost fall from 10 to 7.5 and fall damage from 40 to
        // 20. A plain Character keeps 10 and 40.
        Assert.Equal((7.5f, 7.5f, 20f), (drain, jump, fall));
        Assert.Equal((10f, 40f), (otherDrain, otherFall));

        Scene.With(PlayerTweaks.StaminaEnabled, false, () =>
        {
            drain = 10f;
            player.m_seman.ModifyRunStaminaDrain(10f, ref drain);
            Assert.Equal(10f, drain);
        });
    }

    private static Player HungryHurtPlayer()
    {
        var player = Scene.LocalPlayer();
        var stew = Scene.Item("RegenStew", 10, ItemType.Consumable).m_itemData;
        stew.m_shared.m_food = 75f;
        stew.m_shared.m_foodRegen = 10f;
        stew.m_shared.m_foodBurnTime = 1000f;
        // The food is added directly instead of eaten, so its time and health start at full.
        player.m_foods.Add(new Player.Food { m_item = stew, m_time = 1000f, m_health = 75f });
        player.m_maxHealth = 100f;
        player.m_health = 10f;
        return player;
    }

    [Fact]
    public void SmoothRegenHealsEverySecondInsteadOfEveryTen()
    {
        var player = HungryHurtPlayer();
        // Each one-second tick adds 1 health, a tenth of the 10 regen, so after n seconds health
        // is 10 + n.
        for (int second = 1; second <= 10; second++)
        {
            player.UpdateFood(1f, false);
            Assert.Equal(10f + second, player.GetHealth(), 3);
        }
        // A further tick with the second argument true still leaves 20, so no full regen step is
        // added on top of the smoothed amounts.
        player.UpdateFood(1f, true);
        Assert.Equal(20f, player.GetHealth(), 3);

        Scene.With(PlayerTweaks.SmoothRegen, false, () =>
        {
            var vanilla = HungryHurtPlayer();
            // Without the feature, health holds at 10 for nine seconds, then gains the whole 10 on
            // the tenth.
            for (int second = 1; second < 10; second++) vanilla.UpdateFood(1f, false);
            Assert.Equal(10f, vanilla.GetHealth());
            vanilla.UpdateFood(1f, false);
            Assert.Equal(20f, vanilla.GetHealth());
        });
    }

    [Fact]
    public void EquipAndUnequipAtOnce()
    {
        var player = Scene.LocalPlayer();
        var sword = Scene.Give(player, Scene.Item("InstantSword", 1, ItemType.OneHandedWeapon));
        // Equipping takes effect at once with nothing left queued, and unequipping is immediate
        // too.
        player.QueueEquipAction(sword);
        Assert.True(player.IsItemEquiped(sword));
        Assert.False(player.IsEquipActionQueued(sword));
        player.QueueUnequipAction(sword);
        Assert.False(player.IsItemEquiped(sword));

        Scene.With(PlayerTweaks.InstantEquip, false, () =>
        {
            player.QueueEquipAction(sword);
            Assert.True(player.IsEquipActionQueued(sword));
            Assert.False(player.IsItemEquiped(sword));
            // With the feature off, the equip is queued and completes only after game time passes;
            // 1.2 seconds is enough here.
            Scene.RunFor(1.2f);
            Assert.True(player.IsItemEquiped(sword));
        });
    }

    [Fact]
    public void WeaponsStayInHandWhileSwimming()
    {
        var player = Scene.LocalPlayer();
        var sword = Scene.Give(player, Scene.Item("SwimSword", 1, ItemType.OneHandedWeapon));
        var axe = Scene.Give(player, Scene.Item("SwimAxe", 1, ItemType.TwoHandedWeapon));
        player.EquipItem(sword);
        player.m_swimming = true;

        // An equipment update while swimming keeps the sword, and a two-handed axe can still be
        // equipped.
        player.UpdateEquipment(0.1f);
        Assert.True(player.IsItemEquiped(sword));
        Assert.True(player.EquipItem(axe));
        Assert.True(player.IsSwimming());

        Scene.With(PlayerTweaks.EquipInWater, false, () =>
        {
            // With the feature off, the update removes the axe and equipping in water is refused.
            player.UpdateEquipment(0.1f);
            Assert.False(player.IsItemEquiped(axe));
            Assert.False(player.EquipItem(sword));
        });
    }

    [Fact]
    public void LocalPlayerGetsTheLongerRanges()
    {
        var player = Scene.LocalPlayer();
        var other = Scene.NewPlayer();
        other.m_maxPlaceDistance = 7f;
        // Frames.Run drives a frame update, where the range values are set.
        Frames.Run();
        // The local player gets 10 place distance and 4 pickup range, against 5 and 2 with the
        // feature off. Another player keeps the 7 it was given.
        Assert.Equal((10f, 4f), (player.m_maxPlaceDistance, player.m_autoPickupRange));
        Assert.Equal(7f, other.m_maxPlaceDistance);

        Scene.With(PlayerTweaks.RangeEnabled, false, () =>
        {
            Frames.Run();
            Assert.Equal((5f, 2f), (player.m_maxPlaceDistance, player.m_autoPickupRange));
        });
        // Destroyed so the extra player does not stay in the scene for later tests.
        Object.Destroy(other.gameObject);
    }

    [Fact]
    public void RestedLastsTwiceAsLong()
    {
        var player = Scene.LocalPlayer();
        player.m_comfortLevel = 3;
        var rested = new SE_Rested();
        rested.Setup(player);
        // Comfort 3 gives 600 + 2 × 120 = 840 seconds, against 300 + 2 × 60 = 420 without the
        // feature. Both the base time and the per-comfort step double.
        Assert.Equal(600f + 2 * 120f, rested.m_ttl);

        Scene.With(PlayerTweaks.RestedEnabled, false, () =>
        {
            var vanilla = new SE_Rested();
            vanilla.Setup(player);
            Assert.Equal(300f + 2 * 60f, vanilla.m_ttl);
        });
    }
}
