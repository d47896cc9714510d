/*
 * Adjusts what a player keeps on death, with every option gated by one master switch. A prefix on
 * Player.OnDeath copies the eaten food and records the remaining time of active consumable
 * effects. Its postfix puts the food back. The effects wait in a static list until the local
 * player spawns again, and are then re-added. Skill loss on death is skipped, and tombstone
 * creation is replaced when equipped or all items are kept.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Alvelia.Features;

public static class Death
{
    private const string Section = "12 - Death";

    public static Core.Setting<bool> Enabled;
    public static Core.Setting<bool> KeepFood;
    public static Core.Setting<bool> KeepPotions;
    public static Core.Setting<bool> NoSkillDrain;
    public static Core.Setting<bool> KeepEquipped;
    public static Core.Setting<bool> KeepAllItems;

    public static void Init(ConfigFile cfg)
    {
        Enabled = Core.ConfigSync.Bind(cfg, Section, "Death Tweaks Enabled", true,
            "Master switch for the options below.");
        KeepFood = Core.ConfigSync.Bind(cfg, Section, "Keep Food", true,
            "Your eaten food (and its remaining time) survives death.");
        KeepPotions = Core.ConfigSync.Bind(cfg, Section, "Keep Potions", true,
            "Active mead and potion effects survive death with their remaining time. Debuffs like Wet or Poison do not.");
        NoSkillDrain = Core.ConfigSync.Bind(cfg, Section, "No Skill Loss", true,
            "Dying does not lower your skills.");
        KeepEquipped = Core.ConfigSync.Bind(cfg, Section, "Keep Equipped Items", true,
            "Worn armor and equipped weapons stay on you; everything else goes into the tombstone.");
        KeepAllItems = Core.ConfigSync.Bind(cfg, Section, "Keep All Items", false,
            "Keep your whole inventory. No tombstone is created. Overrides Keep Equipped Items.");
    }

    /// <summary>
    /// An option counts only when both it and the master switch are on.
    /// </summary>
    private static bool On(Core.Setting<bool> s) => Enabled.Value && s.Value;

    // The status effects that consumable items give, i.e. what players drink.
    private static HashSet<int> _potionEffects;

    /// <summary>
    /// Before ObjectDB exists, an empty set is returned without being cached, so an early call does
    /// not fix an empty result for the session.
    /// </summary>
    private static HashSet<int> PotionEffects()
    {
        if (_potionEffects != null || ObjectDB.instance == null)
            return _potionEffects ?? new HashSet<int>();

        _potionEffects = new HashSet<int>();
        foreach (var go in ObjectDB.instance.m_items)
        {
            // Unity's bool conversion skips destroyed entries; items without an ItemDrop or a
            // consume effect give null.
            var status = go && go.GetComponent<ItemDrop>() is { } item
                ? item.m_itemData.m_shared.m_consumeStatusEffect
                : null;
            if (status != null)
                _potionEffects.Add(status.NameHash());
        }
        return _potionEffects;
    }

    /// <summary>
    /// This list is filled by the OnDeath prefix and emptied by the OnSpawned postfix.
    /// </summary>
    private static readonly List<SavedEffect> PendingEffects = new();

    private sealed class SavedEffect
    {
        public int Hash;
        public float Remaining;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class OnDeathPatch
    {
        private static void Prefix(Player __instance, out List<Player.Food> __state)
        {
            __state = null;

            // Only the owning client acts; elsewhere __state stays null, so the postfix changes
            // nothing.
            if (!__instance.m_nview.IsOwner())
                return;

            if (On(KeepFood))
                __state = new List<Player.Food>(__instance.m_foods);

            // The list is cleared on every death, even with the option off, so effects from an
            // earlier death are never restored later.
            PendingEffects.Clear();
            if (On(KeepPotions))
            {
                var potions = PotionEffects();
                // An m_ttl of zero or less marks an effect without a timer, and such effects are
                // not saved.
                foreach (var effect in __instance.m_seman.GetStatusEffects())
                    if (potions.Contains(effect.NameHash()) && effect.m_ttl > 0f)
                        PendingEffects.Add(new SavedEffect
                        {
                            Hash = effect.NameHash(),
                            Remaining = effect.GetRemaningTime(),
                        });
            }
        }

        private static void Postfix(Player __instance, List<Player.Food> __state)
        {
            if (__state == null)
                return;

            __instance.m_foods.Clear();
            __instance.m_foods.AddRange(__state);
        }
    }

    // The saved effects are given back once the local player has spawned again.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class RestorePotions
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player gets the effects; the list keeps them until that player
            // spawns.
            if (__instance != Player.m_localPlayer || PendingEffects.Count == 0)
                return;

            foreach (var saved in PendingEffects)
            {
                var effect = __instance.m_seman.AddStatusEffect(saved.Hash, true);
                if (effect != null && effect.m_ttl > 0f)
                    effect.m_time = Mathf.Max(0f, effect.m_ttl - saved.Remaining);
            }
            PendingEffects.Clear();
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    private static class SkillPatch
    {
        /// <summary>
        /// Returning false skips the original Skills.OnDeath, so no skill is lowered.
        /// </summary>
        private static bool Prefix() => !On(NoSkillDrain);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    private static class TombstonePatch
    {
        private static bool Prefix(Player __instance)
        {
            // Returning false skips vanilla grave creation, so the inventory stays with the
            // player.
            if (On(KeepAllItems))
                return false;

            // Returning true lets the vanilla tombstone logic run unchanged.
            if (!On(KeepEquipped))
                return true;

            var inventory = __instance.m_inventory;
            var zone = ZoneSystem.instance;
            // An empty inventory needs no grave.
            if (inventory.NrOfItems() == 0)
                return false;

            // Follows the world keys about unequipped items, which are removed before the grave is
            // filled. With DeathDeleteItems that leaves nothing for a grave, so none is made.
            if (zone.GetGlobalKey(GlobalKeys.DeathDeleteItems) || zone.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped))
                inventory.RemoveUnequipped();

            // Equipped items and quest items do not call for a grave; any other item does.
            var anyUnequipped = false;
            foreach (var item in inventory.GetAllItems())
            {
                if (!item.m_equipped && !item.m_shared.m_questItem)
                {
                    anyUnequipped = true;
                    break;
                }
            }
            if (!anyUnequipped)
                return false;

            // The grave is built here in place of the vanilla method, and its inventory receives
            // items from the player's inventory through MoveInventoryToGrave.
            var tombStone = Object.Instantiate(__instance.m_tombstone, __instance.GetCenterPoint(), __instance.transform.rotation);
            tombStone.GetComponent<Container>().GetInventory().MoveInventoryToGrave(inventory);
            var playerProfile = Game.instance.GetPlayerProfile();
            tombStone.GetComponent<TombStone>().Setup(playerProfile.GetName(), playerProfile.GetPlayerID());
            // Returning false stops the original from creating a second grave.
            return false;
        }
    }
}
