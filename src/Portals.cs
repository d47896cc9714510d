/*
 * While the setting is on, a Harmony prefix on WearNTear.ApplyDamage skips damage for any piece
 * that has a TeleportWorld component.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    // Portals take no damage from monsters, players, weather or missing support, while
    // hammer deconstruction still works the same.
    public static class Portals
    {
        private const string Section = "05 - Portals";
        public static Setting<bool> Indestructible;

        public static void Init(ConfigFile cfg)
        {
            Indestructible = ConfigSync.Bind(cfg, Section, "Indestructible Portals", true, "Portals take no damage from monsters, players, weather or missing support. Deconstructing with the hammer still works.");
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
        private static class NoDamage
        {
            /// <summary>
            /// Other pieces, or any piece when the setting is off, go through ApplyDamage
            /// unchanged. For a portal the original never runs and the caller receives false.
            /// </summary>
            private static bool Prefix(WearNTear __instance, ref bool __result)
            {
                if (!Indestructible.Value || __instance.GetComponent<TeleportWorld>() == null)
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }
    }
}
