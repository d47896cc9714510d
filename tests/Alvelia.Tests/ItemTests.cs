/*
 * Tests item tweaks applied when ObjectDB is set up: larger stack sizes, and arrow recipe costs
 * scaled by a multiplier while bolt recipes stay unchanged. A second test checks that smelter,
 * fermenter and beehive copies come out faster or larger when instantiated. It also checks that
 * running each one's update with its feature off puts the prefab values back. Recipe turns (item,
 * amount) pairs into piece requirements.
 */
using System;
using Alvelia.Features;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Alvelia.Tests;

[Collection("plugin")]
public class ItemTests
{
    public ItemTests(PluginFixture plugin) { }

    private static Recipe Recipe(string name, ItemDrop item, params (ItemDrop Item, int Amount)[] costs) =>
        new Recipe
        {
            name = name,
            m_item = item,
            m_resources = Array.ConvertAll(costs, c => new Piece.Requirement { m_resItem = c.Item, m_amount = c.Amount }),
        };

    [Fact]
    public void StacksDoubleAndArrowCostsFollowTheirMultiplier()
    {
        var resin = Scene.Item("StackResin");
        var sword = Scene.Item("StackSword", 1, ItemType.OneHandedWeapon);
        var bow = Scene.Item("StackBow", 1, ItemType.Bow).m_itemData.m_shared;
        (bow.m_skillType, bow.m_ammoType) = (Skills.SkillType.Bows, "$ammo_arrows");
        var arrow = Scene.Item("StackArrow", 100, ItemType.Ammo);
        arrow.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        var bolt = Scene.Item("StackBolt", 100, ItemType.Ammo);
        bolt.m_itemData.m_shared.m_ammoType = "$ammo_bolts";
        var arrows = Recipe("Recipe_StackArrow", arrow, (resin, 8), (sword, 1));
        var bolts = Recipe("Recipe_StackBolt", bolt, (resin, 8));
        var db = ObjectDB.instance;
        db.m_recipes.AddRange(new[] { arrows, bolts });

        // Awake runs the patched setup. Resin's stack size becomes 100, the sword's single-item
        // stack stays 1, and the arrow recipe keeps its 8 resin and 1 sword at the default
        // multiplier.
        db.Awake();
        Assert.Equal((100, 1), (resin.m_itemData.m_shared.m_maxStackSize, sword.m_itemData.m_shared.m_maxStackSize));
        Assert.Equal((8, 1), (arrows.m_resources[0].m_amount, arrows.m_resources[1].m_amount));

        // After resin is reset to 50, CopyOtherDB applies the doubling again, giving 100.
        resin.m_itemData.m_shared.m_maxStackSize = 50;
        db.CopyOtherDB(db);
        Assert.Equal(100, resin.m_itemData.m_shared.m_maxStackSize);

        // At 0.5, the arrow recipe's 8 resin becomes 4, and the 1 sword stays 1 even though 1 ×
        // 0.5 is below one. Bolts use a different ammo type and keep their 8.
        Scene.With(Items.ArrowCost, 0.5f, () =>
        {
            Assert.Equal((4, 1), (arrows.m_resources[0].m_amount, arrows.m_resources[1].m_amount));
            Assert.Equal(8, bolts.m_resources[0].m_amount);
        });
        // With stacking off, resin is back at the 50 set above.
        Scene.With(Items.StackEnabled, false, () => Assert.Equal(50, resin.m_itemData.m_shared.m_maxStackSize));
    }

    [Fact]
    public void StationsWorkFasterAndHoldMore()
    {
        Scene.LocalPlayer();
        // Station sets fields on the prefab, then instantiates it. The assertions therefore read
        // the values on the new copy, after the plug-in has handled it.
        GameObject Station<T>(string name, Action<T> setup) where T : Component
        {
            var prefab = Scene.Prefab(name, typeof(ZNetView), typeof(T));
            setup(prefab.GetComponent<T>());
            return UnityEngine.Object.Instantiate(prefab);
        }
        var smelter = Station<Smelter>("smelter", s => (s.m_secPerProduct, s.m_maxOre, s.m_maxFuel) = (30f, 10, 20)).GetComponent<Smelter>();
        var fermenter = Station<Fermenter>("fermenter", f => f.m_fermentationDuration = 2400f).GetComponent<Fermenter>();
        var hive = Station<Beehive>("piece_beehive", b => (b.m_secPerUnit, b.m_maxHoney) = (1200f, 4)).GetComponent<Beehive>();
        // Smelter time is halved (30 → 15) and its ore and fuel limits double (10 → 20, 20 → 40).
        // The fermenter keeps 2400, while the beehive halves its time per unit and doubles its
        // honey limit.
        Assert.Equal((15f, 20, 40), (smelter.m_secPerProduct, smelter.m_maxOre, smelter.m_maxFuel));
        Assert.Equal(1200f, fermenter.m_fermentationDuration);
        Assert.Equal((600f, 8), (hive.m_secPerUnit, hive.m_maxHoney));

        // Each update runs with its feature off, restoring the original values that the next three
        // lines assert.
        Scene.With(Production.SmelterEnabled, false, () => smelter.UpdateSmelter());
        Scene.With(Production.FermenterEnabled, false, () => fermenter.SlowUpdate());
        Scene.With(Production.BeehiveEnabled, false, () => hive.UpdateBees());
        Assert.Equal((30f, 10, 20), (smelter.m_secPerProduct, smelter.m_maxOre, smelter.m_maxFuel));
        Assert.Equal(2400f, fermenter.m_fermentationDuration);
        Assert.Equal((1200f, 4), (hive.m_secPerUnit, hive.m_maxHoney));
    }
}
