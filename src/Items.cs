using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features;

/// <summary>
/// Bigger item stacks and adjustable arrow costs. Both work by rewriting the
/// prefab values after the game has loaded ObjectDB, so the originals are remembered once and every
/// change can be undone when the mod is turned off.
/// </summary>
public static class Items
{
    private const string Section = "07 - Items";

    public static Setting<bool> StackEnabled = null!;
    public static Setting<float> StackMultiplier = null!;
    public static Setting<float> ArrowCost = null!;

    /// <summary>
    /// Originals are keyed by prefab name and recorded only the first time, so repeated calls scale
    /// from the original and never compound. Example: 50 × 2 = 100, and a later × 1.5 gives 75, not
    /// 150.
    /// </summary>
    private static readonly Dictionary<string, int> OriginalStacks = new();
    private static readonly Dictionary<string, int[]> OriginalArrowCosts = new();

    public static void Init(ConfigFile cfg)
    {
        StackEnabled = ConfigSync.Bind(cfg, Section, "Stack Size Enabled", true,
            "Multiply how many of an item fit in one slot.");
        StackMultiplier = ConfigSync.Bind(cfg, Section, "Stack Size Multiplier", 2f,
            "Stack size multiplier. Only items that already stack are affected (weapons and armor stay at 1).",
            new AcceptableValueRange<float>(1f, 100f));
        ArrowCost = ConfigSync.Bind(cfg, Section, "Arrow Crafting Cost Multiplier", 1f,
            "Multiplies the materials needed to craft arrows (arrows only, not bolts or other ammo). 0.5 = half the materials. Each material costs at least 1.",
            new AcceptableValueRange<float>(0.05f, 10f));
        // Any setting change or server sync re-runs Apply, so the current values take effect at
        // once.
        ArrowCost.Changed += Apply;
        StackEnabled.Changed += Apply;
        StackMultiplier.Changed += Apply;
        ConfigSync.Synced += Apply;
    }

    /// <summary>Safe to run at any time after ObjectDB exists, every change is reversible.</summary>
    public static void Apply()
    {
        var db = ObjectDB.instance;
        // Apply does nothing until ObjectDB exists.
        if (db == null) return;

        ApplyArrowCosts(db);

        foreach (var prefab in db.m_items)
        {
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var shared = drop.m_itemData.m_shared;
            if (!OriginalStacks.TryGetValue(prefab.name, out var original))
            {
                original = shared.m_maxStackSize;
                OriginalStacks[prefab.name] = original;
            }
            // only items that already stack are touched, weapons and armor stay at 1
            if (original > 1)
            {
                shared.m_maxStackSize = StackEnabled.Value
                    ? Mathf.Max(1, Mathf.RoundToInt(original * StackMultiplier.Value))
                    : original;
            }
        }
    }

    /// <summary>Arrow recipes only, picked by ammo type so other modded arrows are included and bolts are not.</summary>
    private static void ApplyArrowCosts(ObjectDB db)
    {
        var ammoTypes = new HashSet<string>();
        foreach (var prefab in db.m_items)
        {
            var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            if (shared != null && shared.m_skillType == Skills.SkillType.Bows
                && !string.IsNullOrEmpty(shared.m_ammoType)) ammoTypes.Add(shared.m_ammoType);
        }
        if (ammoTypes.Count == 0) ammoTypes.Add("$ammo_arrows"); // fallback if bow data did not load yet

        foreach (var recipe in db.m_recipes)
        {
            var shared = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData.m_shared : null;
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo || !ammoTypes.Contains(shared.m_ammoType))
                continue;
            // Recipe costs are recorded once by recipe name. A multiplier of 1 therefore brings
            // back the exact original amounts.
            if (!OriginalArrowCosts.TryGetValue(recipe.name, out var costs))
            {
                costs = new int[recipe.m_resources.Length];
                for (var i = 0; i < costs.Length; i++) costs[i] = recipe.m_resources[i].m_amount;
                OriginalArrowCosts[recipe.name] = costs;
            }
            // Both lengths bound the loop, in case a recipe's resource list changed size after it
            // was recorded.
            for (var i = 0; i < recipe.m_resources.Length && i < costs.Length; i++)
            {
                var original = costs[i];
                // Zero amounts stay zero. Any other amount is at least 1. Example: 8 × 0.05 = 0.4,
                // which rounds to 0 and is raised to 1.
                recipe.m_resources[i].m_amount = original > 0
                    ? Mathf.Max(1, Mathf.RoundToInt(original * ArrowCost.Value)) : original;
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class OnAwake
    {
        private static void Postfix() => Apply();
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class OnCopy
    {
        /// <summary>
        /// The recipe costs and stack sizes are applied again after the database has been copied.
        /// </summary>
        private static void Postfix() => Apply();
    }
}
