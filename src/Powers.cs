/*
 * Turns boss powers into permanent passive status effects at a configurable strength. When the
 * game assigns the local player a power, CollectPower appends its id to an oldest-first,
 * comma-separated list stored in the player's custom data and marks the cache dirty. While passive
 * mode is on, NoActivation blocks activating a power. Maintain calls Refresh for the living local
 * player once a second, or at once when _dirty is set. Refresh rebuilds the clone cache after any
 * change, trims the list to MaxPowers and adds any missing clone, which MakePassive copies from
 * the game's effect and Scale weakens.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    public static class Powers
    {
        private const string Section = "14 - Forsaken Powers";
        /// <summary>
        /// Key in the player's m_customData that holds the comma-separated list of collected power
        /// ids.
        /// </summary>
        private const string SaveKey = "Hearthbound.PassivePowers";
        private const string ClonePrefix = "HB_Passive_";

        public static Setting<bool> Passive;
        public static Setting<int> MaxPowers;
        /// <summary>
        /// Seconds left until Maintain runs the next periodic Refresh; it is reset to 1 after each
        /// refresh.
        /// </summary>
        private static float _timer;

        // One strength per boss, keyed by the prefab name of the boss power.
        private static readonly Dictionary<string, Setting<float>> Strength = new Dictionary<string, Setting<float>>();
        /// <summary>
        /// Pairs of power id and display name, and each pair gets its own strength setting in Init.
        /// An id not listed here falls back to 0.5 in StrengthOf, the same as the setting's
        /// default.
        /// </summary>
        private static readonly string[][] Known =
        {
            new[] {"GP_Eikthyr", "Eikthyr"},
            new[] {"GP_TheElder", "The Elder"},
            new[] {"GP_Bonemass", "Bonemass"},
            new[] {"GP_Moder", "Moder"},
            new[] {"GP_Yagluth", "Yagluth"},
            new[] {"GP_Queen", "The Queen"},
            new[] {"GP_Ashlands", "Fader"},
            new[] {"GP_DeepNorth", "Deep North"},
        };

        /// <summary>
        /// Set by every setting change, every sync and every newly collected power. It makes
        /// Maintain refresh at once and makes Refresh discard all clones, since a clone's strength
        /// is fixed when it is built.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Passive copies keyed by power id. Refresh destroys them when dirty, and they are created
        /// again on demand.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> Clones = new Dictionary<string, StatusEffect>();

        public static void Init(ConfigFile cfg)
        {
            Passive = ConfigSync.Bind(cfg, Section, "Passive Powers", true, "Forsaken powers are always active at reduced strength instead of being activated with a cooldown. Interact with a boss stone to add its power to your set.");
            MaxPowers = ConfigSync.Bind(cfg, Section, "Max Passive Powers", 2, "How many passive powers you can have at the same time. Adding one more replaces the oldest.", new AcceptableValueRange<int>(1, 8));
            foreach (var p in Known)
            {
                var id = p[0];
                var name = p[1];
                Strength[id] = ConfigSync.Bind(cfg, Section, name + " Strength", 0.5f, "Passive strength of " + name + "'s power compared to the active version. 1 = full strength. Resistances step down one level below 1 (e.g. Resistant becomes Slightly Resistant).", new AcceptableValueRange<float>(0f, 1f));
                // Scaling is baked into each clone, so a new strength only shows after the clones
                // are rebuilt.
                Strength[id].Changed += () => _dirty = true;
            }
            Passive.Changed += () => _dirty = true;
            MaxPowers.Changed += () => _dirty = true;
            ConfigSync.Synced += () => _dirty = true;
        }

        private static float StrengthOf(string id)
        {
            return Strength.TryGetValue(id, out var s) ? s.Value : 0.5f;
        }

        // The list is sorted oldest first, so the first entries are replaced first.
        private static List<string> Load(Player p)
        {
            // An empty stored string gives an empty list rather than a list holding one empty id.
            return p.m_customData.TryGetValue(SaveKey, out var s) && s.Length > 0
                ? s.Split(',').ToList()
                : new List<string>();
        }

        private static void Save(Player p, List<string> list)
        {
            p.m_customData[SaveKey] = string.Join(",", list);
        }

        private static void Refresh(Player player)
        {
            var se = player.GetSEMan();
            // This runs before the Passive check, so turning the mode off still strips every clone
            // from the player. Each clone is removed from the status effect manager before it is
            // destroyed, so the manager keeps no destroyed object.
            if (_dirty)
            {
                foreach (var c in Clones.Values)
                {
                    se.RemoveStatusEffect(c.NameHash(), true);
                    Object.Destroy(c);
                }
                Clones.Clear();
                _dirty = false;
            }

            if (!Passive.Value) return;

            var list = Load(player);
            // Lowering MaxPowers drops the oldest entries and saves the shorter list. For example,
            // [A,B,C] with a maximum of 2 removes 1 entry and keeps [B,C].
            if (list.Count > MaxPowers.Value)
            {
                list.RemoveRange(0, list.Count - MaxPowers.Value);
                Save(player, list);
            }

            foreach (var id in list)
            {
                if (!Clones.TryGetValue(id, out var clone))
                {
                    clone = MakePassive(id);
                    // An id whose effect cannot be made is skipped and not cached, so it is tried
                    // again on the next refresh.
                    if (!clone) continue;
                    Clones[id] = clone;
                }
                // Adding only when missing keeps the once-a-second refresh from stacking copies,
                // while an effect that has left the player is put back.
                if (!se.HaveStatusEffect(clone.NameHash()))
                    se.AddStatusEffect(clone, false);
            }
        }

        private static StatusEffect MakePassive(string id)
        {
            // The game's effect is found by the stable hash of the id. The result is null if the
            // object database is not loaded yet or the lookup finds nothing.
            var vanilla = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(id.GetStableHashCode()) : null;
            if (!vanilla) return null;

            var se = Object.Instantiate(vanilla);
            se.name = ClonePrefix + id;
            se.m_nameHash = 0;
            se.m_ttl = 0;
            se.m_cooldown = 0;
            // Only SE_Stats copies are scaled; copies of other effect types keep full strength.
            if (se is SE_Stats s) Scale(s, StrengthOf(id));
            return se;
        }

        private static void Scale(SE_Stats s, float k)
        {
            // Flat values go through M and multipliers around 1 go through One. With k 0.5,
            // m_addArmor 10 becomes 5 and m_healthRegenMultiplier 1.5 becomes 1.25.
            s.m_runStaminaDrainModifier = M(s.m_runStaminaDrainModifier, k);
            s.m_jumpStaminaUseModifier = M(s.m_jumpStaminaUseModifier, k);
            s.m_attackStaminaUseModifier = M(s.m_attackStaminaUseModifier, k);
            s.m_blockStaminaUseModifier = M(s.m_blockStaminaUseModifier, k);
            s.m_blockStaminaUseFlatValue = M(s.m_blockStaminaUseFlatValue, k);
            s.m_dodgeStaminaUseModifier = M(s.m_dodgeStaminaUseModifier, k);
            s.m_swimStaminaUseModifier = M(s.m_swimStaminaUseModifier, k);
            s.m_homeItemStaminaUseModifier = M(s.m_homeItemStaminaUseModifier, k);
            s.m_sneakStaminaUseModifier = M(s.m_sneakStaminaUseModifier, k);
            s.m_runStaminaUseModifier = M(s.m_runStaminaUseModifier, k);
            s.m_staggerModifier = M(s.m_staggerModifier, k);
            s.m_timedBlockBonus = M(s.m_timedBlockBonus, k);
            s.m_healthRegenMultiplier = One(s.m_healthRegenMultiplier, k);
            s.m_staminaRegenMultiplier = One(s.m_staminaRegenMultiplier, k);
            s.m_eitrRegenMultiplier = One(s.m_eitrRegenMultiplier, k);
            s.m_addArmor = M(s.m_addArmor, k);
            s.m_armorMultiplier = M(s.m_armorMultiplier, k);
            s.m_raiseSkillModifier = M(s.m_raiseSkillModifier, k);
            s.m_skillLevelModifier = M(s.m_skillLevelModifier, k);
            s.m_skillLevelModifier2 = M(s.m_skillLevelModifier2, k);
            s.m_damageModifier = One(s.m_damageModifier, k);
            s.m_percentigeDamageModifiers.Modify(k);
            s.m_noiseModifier = M(s.m_noiseModifier, k);
            s.m_stealthModifier = M(s.m_stealthModifier, k);
            s.m_addMaxCarryWeight = M(s.m_addMaxCarryWeight, k);
            s.m_speedModifier = M(s.m_speedModifier, k);
            s.m_swimSpeedModifier = M(s.m_swimSpeedModifier, k);
            s.m_jumpModifier *= k;
            s.m_fallDamageModifier = M(s.m_fallDamageModifier, k);
            s.m_windMovementModifier = M(s.m_windMovementModifier, k);
            s.m_windRunStaminaModifier = M(s.m_windRunStaminaModifier, k);
            s.m_healthUpFront = 0;
            s.m_staminaUpFront = 0;
            s.m_eitrUpFront = 0;
            s.m_adrenalineUpFront = 0;
            // At full strength, resistances stay as they are. Below 1, each entry steps down
            // exactly one level however small k is, so Resistant becomes SlightlyResistant at k
            // 0.9 as at k 0.1. SlightlyResistant becomes Normal and is dropped.
            if (k < 1)
            {
                var mods = new List<HitData.DamageModPair>();
                foreach (var m in s.m_mods)
                {
                    var v = m;
                    v.m_modifier = Weaken(m.m_modifier);
                    // At strength 0 no resistance is kept; normal entries are dropped.
                    if (k > 0 && v.m_modifier != HitData.DamageModifier.Normal)
                        mods.Add(v);
                }
                s.m_mods = mods;
            }
        }

        // Any flat modifier moves with the strength, so 0 really is no effect.
        private static float M(float v, float k) => v * k;

        // Multipliers that stack by percent (2 -> 1.5 -> 1) need a gap of 1 closed.
        private static float One(float v, float k) => 1f + (v - 1f) * k;

        /// <summary>
        /// Steps a resistance one level toward Normal. Normal and every other value, weaknesses
        /// included, come back unchanged.
        /// </summary>
        private static HitData.DamageModifier Weaken(HitData.DamageModifier m)
        {
            return m switch
            {
                HitData.DamageModifier.Immune => HitData.DamageModifier.VeryResistant,
                HitData.DamageModifier.VeryResistant => HitData.DamageModifier.Resistant,
                HitData.DamageModifier.Resistant => HitData.DamageModifier.SlightlyResistant,
                HitData.DamageModifier.SlightlyResistant => HitData.DamageModifier.Normal,
                _ => m,
            };
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetGuardianPower))]
        private static class CollectPower
        {
            /// <summary>
            /// Records the power only for the local player, only for a non-empty name, and only
            /// while passive mode is on. A name already listed returns early and keeps its age.
            /// With a maximum of 2, [A,B] plus C gives [A,B,C], then A is removed.
            /// </summary>
            private static void Postfix(Player __instance, string name)
            {
                if (!Passive.Value || string.IsNullOrEmpty(name) || __instance != Player.m_localPlayer) return;
                var list = Load(__instance);
                if (list.Contains(name)) return;
                list.Add(name);
                while (list.Count > MaxPowers.Value) list.RemoveAt(0);
                Save(__instance, list);
                _dirty = true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
        private static class NoActivation
        {
            /// <summary>
            /// Returning false skips the game's activation and reports failure through __result,
            /// showing a centre message instead. With the mode off, the original runs.
            /// </summary>
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (!Passive.Value) return true;
                __instance.Message(MessageHud.MessageType.Center, "Forsaken powers are passive");
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Maintain
        {
            /// <summary>
            /// Only a living local player is maintained. The timer counts down by frame time, and
            /// Refresh runs when it reaches 0 or when _dirty is set; the timer then restarts at 1
            /// second.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
                _timer -= Time.deltaTime;
                if (_timer > 0 && !_dirty) return;
                _timer = 1f;
                Refresh(__instance);
            }
        }
    }
}
