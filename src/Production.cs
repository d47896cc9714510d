/*
 * Speeds up smelters, fermenters and beehives, and enlarges smelter and beehive capacity, by
 * rewriting their timing and capacity fields before Awake and before every update tick. Each Apply
 * method first takes baseline values from VanillaOf, which records them once per component type
 * and prefab name. It then sets each field to the baseline divided by the speed or multiplied by
 * the capacity, or back to the baseline when that feature is off. Working from the stored baseline
 * means repeated ticks never compound, and changed settings reach stations that already exist.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    public static class Production
    {
        private const string Section = "09 - Production";
        /// <summary>
        /// Baseline values keyed by component type name and prefab name, so all instances of one
        /// prefab share one entry.
        /// </summary>
        private static readonly Dictionary<string, float[]> Vanilla = new Dictionary<string, float[]>();
        private static float[] VanillaOf(Component c, params float[] current)
        {
            var key = c.GetType().Name + ":" + Utils.GetPrefabName(c.gameObject);
            // Only the first call stores the passed values. Later calls ignore them because the
            // fields already carry the multiplier, and reading them again would compound: 30
            // seconds at speed 2 would become 15, then 7.5.
            if (!Vanilla.TryGetValue(key, out var v)) Vanilla[key] = v = current;
            return v;
        }

        public static Setting<bool> SmelterEnabled;
        public static Setting<float> SmelterSpeed;
        public static Setting<float> SmelterCapacity;
        public static Setting<bool> FermenterEnabled;
        public static Setting<float> FermenterSpeed;
        public static Setting<bool> BeehiveEnabled;
        public static Setting<float> BeehiveSpeed;
        public static Setting<float> BeehiveCapacity;

        public static void Init(ConfigFile cfg)
        {
            SmelterEnabled = ConfigSync.Bind(cfg, Section, "Smelter Tweaks Enabled", true, "Affects smelter, blast furnace, charcoal kiln, eitr refinery, windmill and spinning wheel.");
            SmelterSpeed = ConfigSync.Bind(cfg, Section, "Smelter Speed Multiplier", 2f, "Production speed. 2 = twice as fast.", new AcceptableValueRange<float>(0.1f, 50f));
            SmelterCapacity = ConfigSync.Bind(cfg, Section, "Smelter Capacity Multiplier", 2f, "How much ore and fuel fits in at once.", new AcceptableValueRange<float>(1f, 50f));

            FermenterEnabled = ConfigSync.Bind(cfg, Section, "Fermenter Tweaks Enabled", true, "Change fermenter speed.");
            FermenterSpeed = ConfigSync.Bind(cfg, Section, "Fermenter Speed Multiplier", 2f, "Fermenting speed. 2 = twice as fast.", new AcceptableValueRange<float>(0.1f, 50f));

            BeehiveEnabled = ConfigSync.Bind(cfg, Section, "Beehive Tweaks Enabled", true, "Change beehive speed and capacity.");
            BeehiveSpeed = ConfigSync.Bind(cfg, Section, "Beehive Speed Multiplier", 2f, "Honey production speed.", new AcceptableValueRange<float>(0.1f, 50f));
            BeehiveCapacity = ConfigSync.Bind(cfg, Section, "Beehive Capacity Multiplier", 2f, "How much honey a hive holds before it must be emptied.", new AcceptableValueRange<float>(1f, 50f));
        }

        private static void ApplySmelter(Smelter s)
        {
            var v = VanillaOf(s, s.m_secPerProduct, s.m_maxOre, s.m_maxFuel);
            var on = SmelterEnabled.Value;
            // Speed divides the time per product, so 30 seconds at a multiplier of 2 gives 15.
            s.m_secPerProduct = on ? v[0] / SmelterSpeed.Value : v[0];
            // Capacity is rounded, so 10 ore at a multiplier of 1.5 becomes 15. The capacity range
            // starts at 1, so capacity never falls below the baseline.
            s.m_maxOre = on ? Mathf.RoundToInt(v[1] * SmelterCapacity.Value) : (int)v[1];
            s.m_maxFuel = on ? Mathf.RoundToInt(v[2] * SmelterCapacity.Value) : (int)v[2];
        }

        private static void ApplyFermenter(Fermenter f)
        {
            var v = VanillaOf(f, f.m_fermentationDuration);
            // A duration of 2400 at speed 2 becomes 1200; when disabled, the stored baseline is
            // written back.
            f.m_fermentationDuration = FermenterEnabled.Value ? v[0] / FermenterSpeed.Value : v[0];
        }

        private static void ApplyBeehive(Beehive b)
        {
            var v = VanillaOf(b, b.m_secPerUnit, b.m_maxHoney);
            var on = BeehiveEnabled.Value;
            b.m_secPerUnit = on ? v[0] / BeehiveSpeed.Value : v[0];
            // The rounding works as for smelters; 4 honey at a multiplier of 2 holds 8.
            b.m_maxHoney = on ? Mathf.RoundToInt(v[1] * BeehiveCapacity.Value) : (int)v[1];
        }

        /// <summary>
        /// Awake prefixes set the fields before the component's own Awake runs. The tick prefixes
        /// reapply them on each update, so changed settings take effect on stations already placed.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static class SmelterAwake { private static void Prefix(Smelter __instance) { ApplySmelter(__instance); } }
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
        private static class SmelterTick { private static void Prefix(Smelter __instance) { ApplySmelter(__instance); } }

        [HarmonyPatch(typeof(Fermenter), "Awake")]
        private static class FermenterAwake { private static void Prefix(Fermenter __instance) { ApplyFermenter(__instance); } }
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.SlowUpdate))]
        private static class FermenterTick { private static void Prefix(Fermenter __instance) { ApplyFermenter(__instance); } }

        [HarmonyPatch(typeof(Beehive), "Awake")]
        private static class BeehiveAwake { private static void Prefix(Beehive __instance) { ApplyBeehive(__instance); } }
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
        private static class BeehiveTick { private static void Prefix(Beehive __instance) { ApplyBeehive(__instance); } }
    }
}
