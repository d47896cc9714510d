/*
 * Adjusts the local player's carry weight, stamina use, fall damage, food regen, equip timing, use
 * of equipment in water, reach and Rested duration through Harmony patches, each gated by its own
 * setting read on every call. Most patches scale or replace a game result in a postfix. The
 * swimming ones set a static flag in a prefix and clear it in a finalizer, and a patch on a method
 * called meanwhile reads that flag.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    // Carry weight, stamina and fall damage, health regen, equipping, swimming, ranges
    // and the Rested buff.
    public static class PlayerTweaks
    {
        private const string Section = "01 - Player";
        /// <summary>
        /// Bound in Init, which must run before any patch here reads a .Value.
        /// </summary>
        public static Setting<bool> CarryEnabled;
        public static Setting<float> CarryBonus;
        public static Setting<bool> StaminaEnabled;
        public static Setting<float> SprintStamina;
        public static Setting<float> JumpStamina;
        public static Setting<float> FallDamage;
        public static Setting<bool> SmoothRegen;
        public static Setting<bool> InstantEquip;
        public static Setting<bool> EquipInWater;
        public static Setting<bool> RangeEnabled;
        public static Setting<float> BuildRange;
        public static Setting<float> PickupRange;
        public static Setting<bool> RestedEnabled;
        public static Setting<float> RestedDuration;

        public static void Init(ConfigFile cfg)
        {
            CarryEnabled = ConfigSync.Bind(cfg, Section, "Carry Weight Enabled", true, "Add extra carry weight.");
            CarryBonus = ConfigSync.Bind(cfg, Section, "Carry Weight Bonus", 150f, "Extra carry weight added on top of the normal limit (vanilla base is 300).", new AcceptableValueRange<float>(0f, 5000f));
            StaminaEnabled = ConfigSync.Bind(cfg, Section, "Stamina And Fall Tweaks Enabled", true, "Apply the multipliers below.");
            SprintStamina = ConfigSync.Bind(cfg, Section, "Sprint Stamina Multiplier", 0.75f, "Stamina used while sprinting. 1 = vanilla, 0.5 = half, 0 = free.", new AcceptableValueRange<float>(0f, 5f));
            JumpStamina = ConfigSync.Bind(cfg, Section, "Jump Stamina Multiplier", 0.75f, "Stamina used per jump. 1 = vanilla.", new AcceptableValueRange<float>(0f, 5f));
            FallDamage = ConfigSync.Bind(cfg, Section, "Fall Damage Multiplier", 0.5f, "Damage taken from falling. 1 = vanilla, 0 = no fall damage.", new AcceptableValueRange<float>(0f, 5f));
            SmoothRegen = ConfigSync.Bind(cfg, Section, "Smooth Health Regen", true, "Food health regen flows continuously instead of arriving in a chunk every 10 seconds. Same total amount.");
            InstantEquip = ConfigSync.Bind(cfg, Section, "Instant Equip", true, "Armor and weapons equip and unequip instantly, with no equip timer.");
            EquipInWater = ConfigSync.Bind(cfg, Section, "Use Equipment While Swimming", true, "Keep weapons and tools in hand while swimming, and allow equipping them in water.");
            RangeEnabled = ConfigSync.Bind(cfg, Section, "Range Tweaks Enabled", true, "Apply the build and pickup ranges below.");
            BuildRange = ConfigSync.Bind(cfg, Section, "Build Range", 10f, "How far away you can place and remove pieces. Vanilla is 5.", new AcceptableValueRange<float>(1f, 50f));
            PickupRange = ConfigSync.Bind(cfg, Section, "Auto Pickup Range", 4f, "Radius for picking up items automatically. Vanilla is 2.", new AcceptableValueRange<float>(0f, 20f));
            RestedEnabled = ConfigSync.Bind(cfg, Section, "Rested Duration Enabled", true, "Change how long the Rested buff lasts.");
            RestedDuration = ConfigSync.Bind(cfg, Section, "Rested Duration Multiplier", 2f, "Rested buff duration. 1 = vanilla, 2 = twice as long.", new AcceptableValueRange<float>(0.1f, 20f));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class CarryWeight
        {
            /// <summary>
            /// The bonus is added after the game computes the limit, so it stacks on whatever that
            /// computation returned. Example: 300 becomes 450 with the default bonus of 150.
            /// </summary>
            private static void Postfix(ref float __result)
            {
                if (CarryEnabled.Value)
                {
                    __result += CarryBonus.Value;
                }
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
        private static class SprintStaminaPatch
        {
            /// <summary>
            /// Only characters that are Players are affected, so creatures keep their normal drain.
            /// Example: a drain of 10 becomes 7.5 at 0.75, and a multiplier of 0 makes sprinting
            /// free.
            /// </summary>
            private static void Postfix(SEMan __instance, ref float drain)
            {
                if (StaminaEnabled.Value && __instance.m_character is Player)
                {
                    drain *= SprintStamina.Value;
                }
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyJumpStaminaUsage))]
        private static class JumpStaminaPatch
        {
            private static void Postfix(SEMan __instance, ref float staminaUse)
            {
                if (StaminaEnabled.Value && __instance.m_character is Player)
                {
                    // Scales whatever jump cost SEMan has already computed.
                    staminaUse *= JumpStamina.Value;
                }
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
        private static class FallDamagePatch
        {
            private static void Postfix(SEMan __instance, ref float damage)
            {
                if (StaminaEnabled.Value && __instance.m_character is Player)
                {
                    // Applied after status effects have modified the damage. Example: 40 damage
                    // becomes 20 at the default 0.5.
                    damage *= FallDamage.Value;
                }
            }
        }

        // The vanilla tick heals the summed food regen every 10 seconds; this spreads the
        // same amount evenly over those seconds.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
        private static class SmoothRegenPatch
        {
            private static void Prefix(Player __instance, bool forceUpdate)
            {
                // Keep the vanilla timer parked so the vanilla tick never fires on top of
                // the continuous heal. Eating still triggers the vanilla immediate regen
                // because forceUpdate bypasses this.
                if (SmoothRegen.Value && !forceUpdate)
                {
                    __instance.m_foodRegenTimer = 0f;
                }
            }

            private static void Postfix(Player __instance, float dt, bool forceUpdate)
            {
                // Skipped on forced updates, because the vanilla immediate regen already ran
                // there, and for dead players or full health.
                if (!SmoothRegen.Value || forceUpdate || __instance.IsDead())
                {
                    return;
                }
                if (__instance.GetHealth() >= __instance.GetMaxHealth())
                {
                    return;
                }
                float rate = 0f;
                foreach (Player.Food food in __instance.m_foods)
                {
                    // The total is the summed regen of every active food, the same amount the
                    // vanilla tick would heal once per 10 seconds.
                    rate += food.m_item.m_shared.m_foodRegen;
                }
                if (rate <= 0f)
                {
                    return;
                }
                float multiplier = 1f;
                // Status effects scale the multiplier the same way they scale vanilla food regen.
                __instance.m_seman.ModifyHealthRegen(ref multiplier);
                // Heals rate/10 per second. Example: foods with regen 2 and 4 give rate 6. At dt
                // 0.02 and multiplier 1 that heals 0.012 per frame, which adds up to 6 over 10
                // seconds.
                __instance.Heal(rate * multiplier * dt / 10f, false);
            }
        }

        // Equip and unequip right away instead of queuing a timed action.
        [HarmonyPatch(typeof(Player), nameof(Player.QueueEquipAction))]
        private static class InstantEquipPatch
        {
            private static bool Prefix(Player __instance, ItemDrop.ItemData item)
            {
                // Falls back to the timed vanilla action when the setting is off, the item is
                // null, or an action for that item is already queued.
                if (!InstantEquip.Value || item == null || __instance.IsEquipActionQueued(item))
                {
                    return true;
                }
                __instance.EquipItem(item, true);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.QueueUnequipAction))]
        private static class InstantUnequipPatch
        {
            private static bool Prefix(Player __instance, ItemDrop.ItemData item)
            {
                // Same fallback rules as the equip patch. Otherwise the item is unequipped at once
                // and the original is skipped.
                if (!InstantEquip.Value || item == null || __instance.IsEquipActionQueued(item))
                {
                    return true;
                }
                __instance.UnequipItem(item, triggerEquipEffects: true);
                return false;
            }
        }

        /// <summary>
        /// True only while Humanoid.UpdateEquipment runs with the setting on. SwimKeepHands reads
        /// it.
        /// </summary>
        private static bool _inEquipmentUpdate;
        /// <summary>
        /// True only while Humanoid.EquipItem runs with the setting on. SwimCheck reads it.
        /// </summary>
        private static bool _inEquipItem;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        private static class SwimUpdateEquipment
        {
            private static void Prefix()
            {
                // Takes the setting's value, so with the setting off the flag stays false and the
                // hand patch does nothing.
                _inEquipmentUpdate = EquipInWater.Value;
            }

            private static void Finalizer()
            {
                // Cleared in a finalizer so an exception in UpdateEquipment cannot leave the flag
                // set for later HideHandItems calls.
                _inEquipmentUpdate = false;
            }
        }

        // While the game updates equipment, hand items are not hidden for swimming.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        private static class SwimKeepHands
        {
            private static bool Prefix(ref bool __result)
            {
                if (!_inEquipmentUpdate)
                {
                    return true;
                }
                // The original is skipped and its result forced to false, so hand items are left
                // in place.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class SwimEquip
        {
            private static void Prefix()
            {
                _inEquipItem = EquipInWater.Value;
            }

            private static void Finalizer()
            {
                _inEquipItem = false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.IsSwimming))]
        private static class SwimCheck
        {
            private static void Postfix(ref bool __result)
            {
                // The flag is static, so any character's IsSwimming call made while an EquipItem
                // is running reports false.
                if (_inEquipItem)
                {
                    __result = false;
                }
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Ranges
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                // Written every frame, so a setting change applies on the next frame. When the
                // setting is off, the fixed values 5 and 2 are written back.
                if (RangeEnabled.Value)
                {
                    __instance.m_maxPlaceDistance = BuildRange.Value;
                    __instance.m_autoPickupRange = PickupRange.Value;
                }
                else
                {
                    __instance.m_maxPlaceDistance = 5f;
                    __instance.m_autoPickupRange = 2f;
                }
            }
        }

        // Scales both parts of the Rested duration before the game computes it.
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
        private static class RestedPatch
        {
            /// <summary>
            /// Both duration fields of the effect instance are scaled before Setup runs. Example: a
            /// base of 100 and 10 per comfort level become 200 and 20 at multiplier 2.
            /// </summary>
            private static void Prefix(SE_Rested __instance)
            {
                if (!RestedEnabled.Value)
                {
                    return;
                }
                float multiplier = RestedDuration.Value;
                __instance.m_baseTTL *= multiplier;
                __instance.m_TTLPerComfortLevel *= multiplier;
            }
        }
    }
}
