using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    // Lit fires and lights never run out of fuel.
    public static class Fires
    {
        const string Section = "04 - Fires";

        public static Setting<bool> InfiniteFuel;

        public static void Init(ConfigFile cfg)
        {
            InfiniteFuel = ConfigSync.Bind(cfg, Section, "Infinite Fires And Lights", true, "Campfires, hearths, torches, braziers, sconces and the hot tub keep burning once lit. They still need fuel once to light. Smelters, kilns, furnaces and ovens are not affected.");
        }

        // Taking up the time since the last update first leaves the game no elapsed time to burn fuel for.
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        static class NoFuelDrain
        {
            static void Prefix(Fireplace __instance)
            {
                // Only the owner burns fuel, so other clients skip this.
                if (!InfiniteFuel.Value || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                // Result is discarded because the call resets the stored timestamp, leaving no
                // time for the original to burn.
                __instance.GetTimeSinceLastUpdate();
            }
        }
    }
}
