/*
 * Binds the food settings and patches the game so that the active-food limit, the re-eat
 * threshold, the burn rate of food, the fading of food stats and the number of HUD food slots
 * follow them. Init must run before any patch fires, since the setting fields start as null. The
 * limit reaches CanEat and EatFood through one transpiler that swaps a constant 3 for a call to
 * CurrentMax, and the HUD patch grows its slot arrays to that same value. UpdateFood is wrapped
 * twice: the prefix rewinds the food timer and the postfix refills food stats and recomputes the
 * maximums.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Alvelia.Features;

/// <summary>
/// Food: more food slots, food that does not degrade, longer duration and eating the same food again at any time.
/// </summary>
public static class Food
{
    private const string Section = "13 - Food";

    /// <summary>
    /// Assigned in Init; until then every patch below would fail on these null fields.
    /// </summary>
    public static Setting<bool> Enabled = null!;
    public static Setting<int> MaxFoods = null!;
    public static Setting<bool> NoDegradation = null!;
    public static Setting<bool> InfiniteDuration = null!;
    public static Setting<float> DurationMultiplier = null!;
    public static Setting<float> ReEatAt = null!;

    public static void Init(ConfigFile cfg)
    {
        Enabled = ConfigSync.Bind(cfg, Section, "Food Tweaks Enabled", true,
            "Master switch for the options below.");
        MaxFoods = ConfigSync.Bind(cfg, Section, "Max Foods", 4,
            "How many different foods you can have active at once. Vanilla is 3.",
            new AcceptableValueRange<int>(1, 6));
        NoDegradation = ConfigSync.Bind(cfg, Section, "No Food Degradation", true,
            "Food gives its full health, stamina and eitr until it runs out, instead of fading over time.");
        InfiniteDuration = ConfigSync.Bind(cfg, Section, "Infinite Food Duration", false,
            "Food never runs out. Overrides the duration multiplier.");
        DurationMultiplier = ConfigSync.Bind(cfg, Section, "Food Duration Multiplier", 1.5f,
            "How long food lasts. 1 = vanilla, 2 = twice as long.",
            new AcceptableValueRange<float>(0.1f, 20f));
        ReEatAt = ConfigSync.Bind(cfg, Section, "Can Eat Again At", 0.5f,
            "Fraction of the food's time left at which you can eat the same food again. Vanilla is 0.5 (halfway). 1 = any time.",
            new AcceptableValueRange<float>(0f, 1f));
    }

    /// <summary>
    /// Value called by the transpiled code in place of 3. With the master switch off it is always
    /// 3, otherwise 1 to 6 by the bound range, e.g. Max Foods 5 gives 5.
    /// </summary>
    public static int CurrentMax() => Enabled.Value ? MaxFoods.Value : 3;

    /// <summary>The game hard-codes 3 as the food limit in two places.</summary>
    private static IEnumerable<CodeInstruction> ReplaceFoodLimit(IEnumerable<CodeInstruction> instructions)
    {
        // The pattern is a List<Player.Food>.Count call immediately followed by ldc.i4.3, so other
        // constant 3s in the method are left alone.
        var getCount = AccessTools.PropertyGetter(typeof(List<Player.Food>), nameof(List<Player.Food>.Count));
        var max = AccessTools.Method(typeof(Food), nameof(CurrentMax));
        CodeInstruction? prev = null;
        var replaced = 0;
        foreach (var ins in instructions)
        {
            // prev is always the incoming instruction, so a replaced constant still serves as prev
            // for the next check.
            if (prev != null && prev.Calls(getCount) && ins.opcode == OpCodes.Ldc_I4_3)
            {
                // Labels move to the new call so branches that targeted the constant still land on
                // the limit.
                yield return new CodeInstruction(OpCodes.Call, max).MoveLabelsFrom(ins);
                replaced++;
            }
            else
            {
                yield return ins;
            }
            prev = ins;
        }
        // Runs only after the whole sequence is enumerated; each patched method that lacks the
        // pattern logs its own warning.
        if (replaced == 0) Plugin.Log.LogWarning("Max Foods: food limit not found in game code, the setting has no effect.");
    }

    /// <summary>CanEat has a second, duplicate copy of the food limit.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.CanEat))]
    private static class CanEatLimit
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i) => ReplaceFoodLimit(i);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    private static class EatFoodLimit
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i) => ReplaceFoodLimit(i);
    }

    [HarmonyPatch(typeof(Player.Food), nameof(Player.Food.CanEatAgain))]
    private static class ReEat
    {
        private static void Postfix(Player.Food __instance, ref bool __result)
        {
            if (!Enabled.Value) return;
            // m_time is compared as time left. Burn time 1200 s with 0.5 allows eating again below
            // 600 s left; with 1 the bound is 1200.001, above any time left, and the 0.001 keeps
            // that true even for fresh food.
            __result = __instance.m_time < __instance.m_item.m_shared.m_foodBurnTime * ReEatAt.Value + 0.001f;
        }
    }

    /// <summary>
    /// Holds back the food update timer before the game advances it, so food burns slower by the
    /// duration multiplier, or not at all with infinite duration. With multiplier 1 the timer is left alone.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    private static class DurationPatch
    {
        private static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            // Forced updates are skipped so only the regular timed step is rescaled.
            if (!Enabled.Value || forceUpdate) return;
            var gameDt = dt * Game.m_foodRate;
            // Infinite removes this frame's whole scaled step. Otherwise it removes the fraction 1
            // - 1/m: m = 2 removes half, m = 1 removes nothing, and m = 0.5 gives 1 - 2 = -1, so
            // the step is added once more and food burns twice as fast.
            if (InfiniteDuration.Value)
                __instance.m_foodUpdateTimer -= gameDt;
            else
                __instance.m_foodUpdateTimer -= gameDt * (1f - 1f / DurationMultiplier.Value);
        }

        private static void Postfix(Player __instance)
        {
            // Any food below its item's full values gets all three restored.
            if (!Enabled.Value || !NoDegradation.Value || __instance.m_foods.Count == 0) return;
            var dirty = false;
            foreach (var food in __instance.m_foods)
            {
                var shared = food.m_item.m_shared;
                if (food.m_health < shared.m_food || food.m_stamina < shared.m_foodStamina || food.m_eitr < shared.m_foodEitr)
                {
                    food.m_health = shared.m_food;
                    food.m_stamina = shared.m_foodStamina;
                    food.m_eitr = shared.m_foodEitr;
                    dirty = true;
                }
            }
            // Max health, stamina and eitr are recomputed only when a food was refilled, from the
            // new totals.
            if (!dirty) return;
            __instance.GetTotalFoodValue(out var hp, out var stamina, out var eitr);
            __instance.SetMaxHealth(hp, false);
            __instance.SetMaxStamina(stamina, false);
            __instance.SetMaxEitr(eitr, false);
        }
    }

    /// <summary>
    /// The HUD has exactly three food slots. Add more by duplicating the last one (bar, icon and
    /// text), so extra foods show up. Nothing is added while the limit is 3.
    /// </summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateFood))]
    private static class HudSlots
    {
        private static void Prefix(Hud __instance)
        {
            // At least 3, so a limit below 3 never shrinks the HUD. Slots once added are never
            // removed, even if the setting drops later.
            var wanted = Mathf.Max(3, CurrentMax());
            if (__instance.m_foodIcons.Length >= wanted) return;
            // The arrays are only replaced at the end of AddSlots, so a throw leaves them as they
            // were.
            try
            {
                AddSlots(__instance, wanted);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not add food HUD slots: " + e.Message);
            }
        }

        /// <summary>
        /// Needs at least two existing slots to measure a step, and the bar, icon and time arrays
        /// must be the same length, since the icon count indexes all three.
        /// </summary>
        private static void AddSlots(Hud hud, int wanted)
        {
            var bars = new List<Image>(hud.m_foodBars);
            var icons = new List<Image>(hud.m_foodIcons);
            var times = new List<TMP_Text>(hud.m_foodTime);
            var n = icons.Count;

            // the last two slots give the step, reuse it for the extras
            var stepIcon = icons[n - 1].rectTransform.anchoredPosition - icons[n - 2].rectTransform.anchoredPosition;
            // Icons at x 0 and 60 give a step of 60, so the next copy goes to 120, then 180,
            // because each copy is made from the newest slot.
            var stepBar = bars[n - 1].rectTransform.anchoredPosition - bars[n - 2].rectTransform.anchoredPosition;
            // if the time text sits inside its icon, the copied icon brings its own
            var timeIsChild = times[n - 1].transform.IsChildOf(icons[n - 1].transform);
            // the time texts are laid out at their own step, reuse it too
            var stepTime = times[n - 1].rectTransform.anchoredPosition - times[n - 2].rectTransform.anchoredPosition;

            while (icons.Count < wanted)
            {
                var last = icons.Count - 1;

                var icon = Object.Instantiate(icons[last], icons[last].transform.parent);
                icon.rectTransform.anchoredPosition = icons[last].rectTransform.anchoredPosition + stepIcon;
                icons.Add(icon);

                var bar = Object.Instantiate(bars[last], bars[last].transform.parent);
                bar.rectTransform.anchoredPosition = bars[last].rectTransform.anchoredPosition + stepBar;
                bars.Add(bar);

                // GetComponentInChildren with true also finds an inactive text inside the copied
                // icon.
                if (timeIsChild)
                    times.Add(icon.GetComponentInChildren<TMP_Text>(true));
                else
                {
                    var text = Object.Instantiate(times[last], times[last].transform.parent);
                    text.rectTransform.anchoredPosition = times[last].rectTransform.anchoredPosition + stepTime;
                    times.Add(text);
                }
            }

            // Written back together so the three arrays stay parallel.
            hud.m_foodBars = bars.ToArray();
            hud.m_foodIcons = icons.ToArray();
            hud.m_foodTime = times.ToArray();
        }
    }
}
