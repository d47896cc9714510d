/*
 * Reworks the sail push of ships. With favorable wind on, the prefix replaces the game's
 * calculation with a force along the ship's facing. The postfix then scales whichever result was
 * returned, because Harmony runs postfixes even when a prefix skips the original.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    public static class Sailing
    {
        private const string Section = "10 - Sailing";

        public static Setting<bool> AlwaysTailwind;
        public static Setting<bool> SpeedEnabled;
        public static Setting<float> SailSpeed;

        public static void Init(ConfigFile cfg)
        {
            AlwaysTailwind = ConfigSync.Bind(cfg, Section, "Always Favorable Wind", true, "The wind always pushes your sail in the direction the boat is facing, at full angle efficiency. Wind strength still varies with the weather.");
            SpeedEnabled = ConfigSync.Bind(cfg, Section, "Sail Speed Enabled", true, "Multiply the push you get from the sail.");
            SailSpeed = ConfigSync.Bind(cfg, Section, "Sail Speed Multiplier", 1.25f, "Sail force multiplier. 1 = vanilla.", new AcceptableValueRange<float>(0.1f, 5f));
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
        private static class SailForce
        {
            private static bool Prefix(Ship __instance, float sailSize, ref Vector3 __result)
            {
                if (!AlwaysTailwind.Value) return true;
                // At least 25% of full force; calmer weather still gives less.
                var intensity = Mathf.Lerp(0.25f, 1f, EnvMan.instance.GetWindIntensity());
                // Direction comes only from the ship's forward vector, so wind direction is
                // ignored. A wind intensity of 0.5 gives 0.625 of the force factor times sail
                // size.
                var force = __instance.transform.forward * (intensity * __instance.m_sailForceFactor * sailSize);
                // Eases the stored force toward the target with a smoothing time of 1 second and a
                // speed cap of 99, keeping the velocity in the ship's own field.
                __instance.m_sailForce = Vector3.SmoothDamp(__instance.m_sailForce, force, ref __instance.m_windChangeVelocity, 1f, 99f);
                __result = __instance.m_sailForce;
                return false;
            }

            private static void Postfix(ref Vector3 __result)
            {
                // Only the returned value is multiplied, and m_sailForce stays unscaled in the
                // tailwind path, so smoothing never builds on an already multiplied force.
                if (SpeedEnabled.Value) __result *= SailSpeed.Value;
            }
        }
    }
}
