/*
 * Checks the plugin's death rules on a player who dies with food, a timed potion, a wet effect, a
 * trained skill, equipped armor and sword, and a stack of wood. By default the food, the potion
 * with its remaining time, the skill and the equipped items are kept, and the rest goes into one
 * tombstone of the profile. The other tests turn on KeepAllItems or switch the feature off and
 * expect the game's own losses.
 */
using System.Collections.Generic;
using Alvelia.Features;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Alvelia.Tests;

/// <summary>Records each copy of the prefab it sits on, so a test can find the tombstones made.</summary>
public sealed class Spawned : MonoBehaviour
{
    /// <summary>
    /// Cleared at the end of DyingPlayer, so it lists only the tombstones made by the test's
    /// deaths.
    /// </summary>
    public static readonly List<GameObject> All = new();

    public void Awake() => All.Add(gameObject);
}

[Collection("plugin")]
public class DeathTests
{
    private static readonly SE_Stats Mead = new() { name = "Potion_health", m_ttl = 600f };
    private static readonly SE_Stats Wet = new() { name = "Wet", m_ttl = 60f };
    private static readonly ItemDrop Stew = Scene.Item("DeathStew", 10, ItemType.Consumable);
    private static readonly ItemDrop Armor = Scene.Item("DeathArmor", 1, ItemType.Chest);
    private static readonly ItemDrop Sword = Scene.Item("DeathSword", 1, ItemType.OneHandedWeapon);
    private static readonly ItemDrop Wood = Scene.Item("DeathWood");
    private static readonly GameObject Tombstone = Scene.Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone), typeof(Spawned));

    static DeathTests()
    {
        Scene.Item("MeadHealth", 10, ItemType.Consumable).m_itemData.m_shared.m_consumeStatusEffect = Mead;
        ObjectDB.instance.m_StatusEffects.AddRange(new StatusEffect[] { Mead, Wet });
        Stew.m_itemData.m_shared.m_foodBurnTime = 1000f;
    }

    public DeathTests(PluginFixture plugin) { }

    private static (Player, ItemDrop.ItemData Armor, ItemDrop.ItemData Sword) DyingPlayer()
    {
        var player = Scene.LocalPlayer();
        player.m_tombstone = Tombstone;
        Game.instance.m_playerProfile = new PlayerProfile("Ragnar", 42);
        player.m_foods.Add(new Player.Food { m_item = Stew.m_itemData, m_time = 700f });
        // With m_ttl 600 and 100 s already run, the potion has 500 s left; that remainder is what
        // must survive.
        player.m_seman.AddStatusEffect(Mead).m_time = 100f;
        player.m_seman.AddStatusEffect(Wet);
        player.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 20f;
        var armor = Scene.Give(player, Armor);
        var sword = Scene.Give(player, Sword);
        player.EquipItem(armor);
        player.EquipItem(sword);
        Scene.Give(player, Wood, 10);
        Spawned.All.Clear();
        return (player, armor, sword);
    }

    [Fact]
    public void DeathKeepsFoodPotionsSkillsAndEquipment()
    {
        var (player, armor, sword) = DyingPlayer();
        player.OnDeath();
        player.OnSpawned(false);

        Assert.Equal(700f, Assert.Single(player.m_foods).m_time);
        var mead = Assert.Single(player.m_seman.GetStatusEffects());
        Assert.Equal(("Potion_health", 500f), (mead.name, mead.GetRemaningTime()));
        Assert.Equal(20f, player.m_skills.GetSkill(Skills.SkillType.Swords).m_level);
        Assert.Equal(new[] { armor, sword }, player.GetInventory().GetAllItems());
        var grave = Assert.Single(Spawned.All);
        Assert.Equal(10, grave.GetComponent<Container>().GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));
        Assert.Equal(("Ragnar", 42L), (grave.GetComponent<TombStone>().m_ownerName, grave.GetComponent<TombStone>().m_ownerUID));

        // With nothing but equipped items there is nothing to leave behind.
        player.OnDeath();
        Assert.Single(Spawned.All);

        // DeathKeepEquip still leaves a grave; DeathDeleteItems deletes the rest and leaves none.
        foreach (var key in new[] { "deathkeepequip", "deathdeleteitems" })
        {
            // Each pass adds 10 wood. The keepequip death makes the second grave and the
            // deleteitems death adds none, which is why both passes expect 2.
            Scene.Give(player, Wood, 10);
            // The key is removed right after the death, so it cannot leak into the next pass or
            // test.
            ZoneSystem.instance.m_globalKeys.Add(key);
            player.OnDeath();
            ZoneSystem.instance.m_globalKeys.Remove(key);
            Assert.Equal(new[] { armor, sword }, player.GetInventory().GetAllItems());
            Assert.Equal(2, Spawned.All.Count);
        }
    }

    [Fact]
    public void KeepAllItemsLeavesNoTombstone()
    {
        var (player, _, _) = DyingPlayer();
        Scene.With(Death.KeepAllItems, true, () => player.OnDeath());
        Assert.Empty(Spawned.All);
        // All three stay with the player: armor, sword and the wood stack.
        Assert.Equal(3, player.GetInventory().NrOfItems());
    }

    [Fact]
    public void WithTheMasterSwitchOffDeathIsVanilla()
    {
        var (player, _, _) = DyingPlayer();
        Scene.With(Death.Enabled, false, () =>
        {
            player.OnDeath();
            player.OnSpawned(false);
        });
        Assert.Empty(player.m_foods);
        Assert.Empty(player.m_seman.GetStatusEffects());
        // The game's own skill loss takes Swords from 20 down to 15.
        Assert.Equal(15f, player.m_skills.GetSkill(Skills.SkillType.Swords).m_level);
        Assert.Equal(0, player.GetInventory().NrOfItems());
        // Everything, equipped items included, lands in the one grave.
        Assert.Equal(3, Assert.Single(Spawned.All).GetComponent<Container>().GetInventory().NrOfItems());
    }
}
