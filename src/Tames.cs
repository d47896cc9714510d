/*
 * Keeps tamed creatures from fleeing and makes them never hungry, each behind its own setting. The
 * flee flags are cleared on the MonsterAI only while UpdateAI runs and put back afterwards, so
 * untamed creatures and any other code see the stored values.
 */
using BepInEx.Configuration;

namespace Alvelia.Features
{
    public static class Tames
    {
        private const string Section = "11 - Tamed Animals";
        public static Alvelia.Core.Setting<bool> NoFlee;
        public static Alvelia.Core.Setting<bool> NeverHungry;

        public static void Init(ConfigFile cfg)
        {
            NoFlee = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Tamed Never Flee", true,
                "Tamed animals keep fighting instead of running away when hurt.");
            NeverHungry = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Tamed Never Hungry", true,
                "Tamed animals are always fed, so they breed without you feeding them.");
        }

        // Flee thresholds are instance fields, so switch them off for the tick and restore them after.
        [HarmonyLib.HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class FleePatch
        {
            private sealed class Saved
            {
                public float LowHealth;
                public bool HurtUnreachable, NotAlerted;
            }

            /// <summary>
            /// __state stays null for untamed creatures or when the setting is off, which tells the
            /// Finalizer to leave the fields alone.
            /// </summary>
            private static void Prefix(MonsterAI __instance, out Saved __state)
            {
                __state = null;
                if (!NoFlee.Value || !__instance.m_character.IsTamed()) return;
                __state = new Saved
                {
                    LowHealth = __instance.m_fleeIfLowHealth,
                    HurtUnreachable = __instance.m_fleeIfHurtWhenTargetCantBeReached,
                    NotAlerted = __instance.m_fleeIfNotAlerted
                };
                // A zero threshold turns off low-health fleeing, since health never falls below
                // it.
                __instance.m_fleeIfLowHealth = 0f;
                __instance.m_fleeIfHurtWhenTargetCantBeReached = false;
                __instance.m_fleeIfNotAlerted = false;
            }

            /// <summary>
            /// Finalizers run even when UpdateAI throws, so the saved values are put back in every
            /// case.
            /// </summary>
            private static void Finalizer(MonsterAI __instance, Saved __state)
            {
                if (__state == null) return;
                __instance.m_fleeIfLowHealth = __state.LowHealth;
                __instance.m_fleeIfHurtWhenTargetCantBeReached = __state.HurtUnreachable;
                __instance.m_fleeIfNotAlerted = __state.NotAlerted;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Tameable), "IsHungry")]
        private static class HungerPatch
        {
            /// <summary>
            /// Only the result is changed, so a tamed creature counts as fed while its own feeding
            /// state is left as it is.
            /// </summary>
            private static void Postfix(Tameable __instance, ref bool __result)
            {
                // The null check keeps a Tameable without a character from throwing here.
                if (NeverHungry.Value && __instance.m_character != null && __instance.m_character.IsTamed())
                    __result = false;
            }
        }
    }
}
