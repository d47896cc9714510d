/*
 * When the local player holds Shift, the same fill call is repeated on smelters, fires, cooking
 * stations, shield generators and turrets. Each prefix records the count before the player's own
 * first addition. If that call succeeded, the postfix repeats it up to max minus before minus one
 * times and stops at the first false result. The shared _repeating flag, set by Repeat, makes the
 * postfixes of the repeated calls return at once instead of starting nested repeats.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    // Hold Shift while filling a furnace or sconce and it keeps feeding until the item in hand runs out,
    // the station is full or the game rejects one.
    public static class FillMax
    {
        const string Section = "21 - Fill Stations";

        public static Setting<bool> Enabled;

        // Set while a repeat is running so the feeds it makes do not start another.
        static bool _repeating;

        public static void Init(ConfigFile cfg)
        {
            Enabled = ConfigSync.Bind(cfg, Section, "Shift E Fills To Max", true, "Hold Shift while pressing E on a smelter, kiln, furnace, refinery, windmill, spinning wheel, fire, oven, shield generator or ballista to add as much as fits.");
        }

        static bool ShiftHeld()
        {
            // The game's AltPlace button counts as well as either physical Shift key.
            return ZInput.GetButton("AltPlace") || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        static bool ShouldRepeat(Humanoid user)
        {
            // Other humanoids and calls made during a repeat are ignored.
            return Enabled.Value && !_repeating && user != null && user == Player.m_localPlayer && ShiftHeld();
        }

        static void Repeat(int times, Func<bool> addOne)
        {
            _repeating = true;
            try
            {
                // A count of zero or less runs no iterations.
                for (int i = 0; i < times; i++)
                {
                    if (!addOne()) break;
                }
            }
            finally
            {
                // Cleared in finally so that an exception does not leave shift-fill disabled for
                // good.
                _repeating = false;
            }
        }

        // Count before, the first one happened outside this patch.
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        static class SmelterOre
        {
            static void Prefix(Smelter __instance, out int __state)
            {
                __state = __instance.GetQueueSize();
            }

            static void Postfix(Smelter __instance, Switch sw, Humanoid user, bool __result, int __state)
            {
                if (!__result || !ShouldRepeat(user)) return;
                // For example, with a max of 10 and 4 queued before, the first call makes 5, and
                // 10 - 4 - 1 = 5 more fill it to 10.
                Repeat(__instance.m_maxOre - __state - 1, () => __instance.OnAddOre(sw, user, null));
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        static class SmelterFuel
        {
            static void Prefix(Smelter __instance, out int __state)
            {
                // Partial fuel is rounded up, so 2.3 counts as 3 and the repeats stop at or below
                // the maximum.
                __state = Mathf.CeilToInt(__instance.GetFuel());
            }

            static void Postfix(Smelter __instance, Switch sw, Humanoid user, bool __result, int __state)
            {
                if (!__result || !ShouldRepeat(user)) return;
                Repeat(__instance.m_maxFuel - __state - 1, () => __instance.OnAddFuel(sw, user, null));
            }
        }

        [HarmonyPatch(typeof(Fireplace), "Interact")]
        static class FireFuel
        {
            // Only Interact with alt held adds fuel, count before it from the zdo.
            static void Prefix(Fireplace __instance, out int __state)
            {
                bool reachable = __instance.m_nview != null && __instance.m_nview.IsValid();
                // int.MaxValue marks fuel that could not be read, and the postfix skips it.
                __state = reachable ? Mathf.CeilToInt(__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) : int.MaxValue;
            }

            static void Postfix(Fireplace __instance, Humanoid user, bool hold, bool alt, bool __result, int __state)
            {
                // Only a non-hold alt interaction adds fuel. The repeat calls Interact with the
                // same flags.
                if (!__result || hold || !alt || __state == int.MaxValue || !ShouldRepeat(user)) return;
                Repeat(Mathf.CeilToInt(__instance.m_maxFuel) - __state - 1, () => __instance.Interact(user, false, true));
            }
        }

        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        static class OvenFuel
        {
            static void Prefix(CookingStation __instance, out int __state)
            {
                __state = Mathf.CeilToInt(__instance.GetFuel());
            }

            static void Postfix(CookingStation __instance, Switch sw, Humanoid user, bool __result, int __state)
            {
                if (!__result || !ShouldRepeat(user)) return;
                Repeat(__instance.m_maxFuel - __state - 1, () => __instance.OnAddFuelSwitch(sw, user, null));
            }
        }

        [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel")]
        static class ShieldFuel
        {
            static void Prefix(ShieldGenerator __instance, out int __state)
            {
                __state = Mathf.CeilToInt(__instance.GetFuel());
            }

            static void Postfix(ShieldGenerator __instance, Switch sw, Humanoid user, bool __result, int __state)
            {
                if (!__result || !ShouldRepeat(user)) return;
                Repeat(__instance.m_maxFuel - __state - 1, () => __instance.OnAddFuel(sw, user, null));
            }
        }

        [HarmonyPatch(typeof(Turret), "UseItem")]
        static class TurretAmmo
        {
            static void Prefix(Turret __instance, ItemDrop.ItemData item, out int __state)
            {
                // Only a call with no item counts. Other calls store -1 and are not repeated.
                __state = item == null ? __instance.GetAmmo() : -1;
            }

            static void Postfix(Turret __instance, Humanoid user, bool __result, int __state)
            {
                // Turrets without a positive ammo maximum are skipped.
                if (!__result || __state < 0 || __instance.m_maxAmmo <= 0 || !ShouldRepeat(user)) return;
                Repeat(__instance.m_maxAmmo - __state - 1, () => __instance.UseItem(user, null));
            }
        }
    }
}
