/*
 * Lets the local player's crafting, building, smelting, cooking and refuelling draw on chests
 * around them, and adds a quick-stack action. Prefixes on the game's requirement methods open a
 * scope with Enter, and their finalizers close it with Exit. While a scope is open, a postfix on
 * Inventory.CountItems adds the chests' stock to the player's count. Inside
 * Player.ConsumeResources, a prefix on Inventory.RemoveItem takes the part the player lacks from
 * those chests. Fuel and ingredient interactions instead move a real stack into the player's
 * inventory with PullToPlayer. Quick-stack asks each chest's owner first, fills the granted chests
 * when the answer arrives, and shows one summed message after a short delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    // Lets crafting, upgrading, building and cooking see materials stored in nearby chests,
    // and adds a key that stacks inventory items into nearby chests that already hold them.
    //
    // While the game scopes a query with Enter/Exit, CountItems returns the player's own
    // items plus the chests', and RemoveItem takes the shortfall from the chests and the
    // rest from the player.
    public static class NearbyChests
    {
        private const string Section = "15 - Nearby Chests";
        /// <summary>
        /// All settings are bound in Init, and every patch below reads .Value, so Init must run
        /// before any patch fires or those reads hit a null field.
        /// </summary>
        public static Setting<bool> CraftFromChests;
        public static Setting<float> CraftRange;
        public static Setting<bool> QuickStackEnabled;
        public static Setting<float> QuickStackRange;
        public static Setting<bool> QuickStackSkipHotbar;
        public static ConfigEntry<KeyboardShortcut> QuickStackKey;

        public static void Init(ConfigFile cfg)
        {
            CraftFromChests = ConfigSync.Bind(cfg, Section, "Craft From Nearby Chests", true, "Crafting, upgrading and building can use materials stored in nearby chests.");
            // The AcceptableValueRange keeps the radius between 1 and 100 meters, so a scope list
            // never comes from a zero or negative range.
            CraftRange = ConfigSync.Bind(cfg, Section, "Craft Range", 20f, "Radius in meters around you in which chests count.", new AcceptableValueRange<float>(1f, 100f));
            QuickStackEnabled = ConfigSync.Bind(cfg, Section, "Quick Stack Enabled", true, "Press the quick-stack key to put items into nearby chests that already contain the same item.");
            QuickStackRange = ConfigSync.Bind(cfg, Section, "Quick Stack Range", 10f, "Radius in meters for quick-stack.", new AcceptableValueRange<float>(1f, 50f));
            QuickStackSkipHotbar = ConfigSync.Bind(cfg, Section, "Quick Stack Skips Hotbar", true, "Items in your hotbar (top row) are never quick-stacked.");
            // Personal setting, deliberately not a ConfigSync, so the server can't override it.
            QuickStackKey = cfg.Bind(Section, "Quick Stack Key", new KeyboardShortcut(KeyCode.G), new ConfigDescription("Key for quick-stack. Personal setting, not controlled by the server.", null, new ConfigurationManagerAttributes()));
        }

        // All is added to in Container.Awake and removed in OnDestroyed.
        private static readonly HashSet<Container> All = new HashSet<Container>();
        /// <summary>
        /// Nesting depth of Enter/Exit. Only the outermost Enter builds the scope list, and only
        /// the Exit that brings the depth back to zero clears it.
        /// </summary>
        private static int _countScope;
        /// <summary>
        /// Above zero only while Player.ConsumeResources runs, and RemovePatch acts only then, so
        /// requirement checks and GUI counts never take anything out of a chest.
        /// </summary>
        private static int _consumeScope;
        /// <summary>
        /// Set while the patches call CountItems or RemoveItem themselves, so those nested calls
        /// pass through the patches untouched instead of re-entering the chest logic.
        /// </summary>
        private static bool _inner;
        /// <summary>
        /// Null outside a scope, and also inside one when crafting from chests is off. CountPatch
        /// and RemovePatch do nothing while it is null.
        /// </summary>
        private static List<Container> _scopeChests;
        /// <summary>
        /// Starts at -1 with _cached null, so the first Enter always builds the list.
        /// </summary>
        private static float _cachedAt = -1f;
        private static List<Container> _cached;

        /// <summary>
        /// Builds a new list on every call, in the set's iteration order, of chests the local
        /// player may use within range. It returns an empty list when there is no local player.
        /// </summary>
        private static List<Container> Usable(float range, bool includeInUse = false)
        {
            List<Container> result = new List<Container>();
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return result;
            }
            long id = Game.instance.GetPlayerProfile().GetPlayerID();
            Vector3 pos = player.transform.position;
            // Unity's overloaded == treats destroyed Containers as null, so this drops chests
            // whose objects are gone before their transforms are read below.
            All.RemoveWhere(c => c == null);
            foreach (Container c in All)
            {
                ZNetView nview = c.m_nview;
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                // Only built chests count; tombstones are skipped.
                if (c.GetComponent<Piece>() == null || c.GetComponent<TombStone>() != null)
                {
                    continue;
                }
                if (Vector3.Distance(pos, c.transform.position) > range)
                {
                    continue;
                }
                if (!c.CheckAccess(id))
                {
                    continue;
                }
                // Chests flagged to respect guard stones also need ward access at the chest's own
                // position, checked with zero radius.
                if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                {
                    continue;
                }
                // Crafting must not spend from someone else's open chest.
                if (!includeInUse && IsOpenedBySomeoneElse(c))
                {
                    continue;
                }
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// If the local GUI shows this chest, it counts as someone else's only when this client
        /// does not own its network object. The early return keeps the player's own open chest from
        /// being judged by the shared in-use flag or the wagon check below.
        /// </summary>
        private static bool IsOpenedBySomeoneElse(Container c)
        {
            if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == c)
            {
                return !c.m_nview.IsOwner();
            }
            if (c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
            {
                return true;
            }
            return c.m_wagon != null && c.m_wagon.InUse();
        }

        // Requirements are asked for many times a frame while the crafting panel is open,
        // so the chest list is reused for a quarter of a second. The consume scope always
        // refreshes it, so a craft never spends from a stale list.
        private static void Enter()
        {
            // The counter is raised even when the setting is off, so every Exit still has a
            // matching Enter. Nested calls only deepen it and reuse the current list.
            if (_countScope++ != 0)
            {
                return;
            }
            if (!CraftFromChests.Value)
            {
                _scopeChests = null;
                return;
            }
            // Example: a list built at Time.time 10.0 is reused at 10.2 and rebuilt at 10.3.
            // Inside ConsumeResources it is rebuilt regardless of age.
            if (_cached == null || Time.time - _cachedAt > 0.25f || _consumeScope > 0)
            {
                _cached = Usable(CraftRange.Value);
                _cachedAt = Time.time;
            }
            _scopeChests = _cached;
        }

        private static void Exit()
        {
            // The positive check stops an unmatched Exit from driving the depth below zero.
            if (_countScope > 0 && --_countScope == 0)
            {
                _scopeChests = null;
            }
        }

        /// <summary>
        /// Reference comparison, so only the local player's own inventory gets chest stock added or
        /// taken. CountItems and RemoveItem on chest inventories behave normally.
        /// </summary>
        private static bool IsPlayerInventory(Inventory inv)
        {
            return Player.m_localPlayer != null && ReferenceEquals(inv, Player.m_localPlayer.m_inventory);
        }

        // Pulls a real stack out of the nearest chest, so eating and equipping find it normally.
        public static int PullToPlayer(string itemName, int amount = 1)
        {
            // Returns how many items actually moved. It returns 0 when the setting is off, there
            // is no player, or amount is not positive.
            Player player = Player.m_localPlayer;
            if (!CraftFromChests.Value || player == null || amount <= 0)
            {
                return 0;
            }
            Inventory me = player.GetInventory();
            int total = 0;
            foreach (Container c in Usable(CraftRange.Value))
            {
                if (total >= amount)
                {
                    break;
                }
                Inventory inv = c.GetInventory();
                // Only one stack per chest is looked at, so a chest holding several stacks of the
                // item contributes at most one of them per call.
                ItemDrop.ItemData item = inv.GetItem(itemName);
                if (item == null)
                {
                    continue;
                }
                // Example: amount 5. The first chest's stack of 3 gives take 3 and total 3. A
                // later chest's stack of 10 gives min(10, 2) = 2, total 5, and the loop stops.
                int take = Mathf.Min(item.m_stack, amount - total);
                ItemDrop.ItemData clone = item.Clone();
                clone.m_stack = take;
                // On a full inventory the loop stops with a message, and items already moved stay
                // with the player.
                if (!me.CanAddItem(clone))
                {
                    player.Message(MessageHud.MessageType.Center, "$inventory_full");
                    break;
                }
                // Claims the chest's network object before changing its inventory, as RemovePatch
                // does.
                if (!c.m_nview.IsOwner())
                {
                    c.m_nview.ClaimOwnership();
                }
                inv.RemoveItem(item, take);
                me.AddItem(clone);
                total += take;
            }
            return total;
        }

        private static bool IsLocal(Humanoid user)
        {
            // The patched station methods receive any Humanoid. This limits chest pulls to the
            // local player's own interactions.
            return user != null && ReferenceEquals(user, Player.m_localPlayer);
        }

        // Pulls one fuel item from a nearby chest when the player has none.
        private static void EnsureOne(Humanoid user, ItemDrop fuelItem)
        {
            // Pulls exactly one item, and only when the player carries none of that fuel at all.
            if (!IsLocal(user) || fuelItem == null)
            {
                return;
            }
            string name = fuelItem.m_itemData.m_shared.m_name;
            if (!user.GetInventory().HaveItem(name))
            {
                PullToPlayer(name);
            }
        }

        // Chests asked to quick-stack, waiting for their owner's answer.
        private static readonly HashSet<Container> PendingStack = new HashSet<Container>();
        /// <summary>
        /// Items moved in the current quick-stack round. QuickStack resets it, the viewer path and
        /// StackResponse add to it, and ShowSummary reads it.
        /// </summary>
        private static int _stackedTotal;

        public static void QuickStack()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !QuickStackEnabled.Value)
            {
                return;
            }
            // Chests opened by someone else are candidates only when MultiUserChest is enabled.
            // They are then routed to the viewer path below instead of the owner request.
            List<Container> chests = Usable(QuickStackRange.Value, MultiUserChest.Enabled.Value);
            if (chests.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "No chests nearby");
                return;
            }

            _stackedTotal = 0;
            foreach (Container c in chests)
            {
                if (IsOpenedBySomeoneElse(c))
                {
                    // Someone else has it open, so stack into it as a viewer.
                    _stackedTotal += MultiUserChest.StackAllAsViewer(c, QuickStackSkipHotbar.Value);
                    continue;
                }
                // The owner answers with RPC_StackResponse, handled below.
                PendingStack.Add(c);
                // The chest is recorded before StackAll, so StackResponse can recognise the reply
                // as one this client asked for.
                c.StackAll();
            }
            // Wait for the responses before showing the total.
            if (!_summaryScheduled)
            {
                Plugin.Instance.StartCoroutine(ShowSummary());
            }
        }

        private static bool _summaryScheduled;

        /// <summary>
        /// WaitForSeconds uses scaled game time. Once PendingStack is cleared, replies arriving
        /// later are no longer intercepted and reach the game's own handler.
        /// </summary>
        private static IEnumerator ShowSummary()
        {
            _summaryScheduled = true;
            yield return new WaitForSeconds(0.6f);
            _summaryScheduled = false;
            PendingStack.Clear();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, _stackedTotal > 0 ? "Quick-stacked " + _stackedTotal + " items" : "Nothing to quick-stack");
            if (_stackedTotal > 0 && Player.m_localPlayer != null)
            {
                // The move-item effect plays at the player's position only when something was
                // stacked.
                InventoryGui.instance.m_moveItemEffects.Create(Player.m_localPlayer.transform.position, Quaternion.identity);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
        private static class StackResponse
        {
            /// <summary>
            /// Remove both tests and consumes the entry, so a reply this client did not ask for, or
            /// a second reply for the same chest, falls through to the game. For recorded chests
            /// the original is always skipped. A denial or a missing player moves nothing, and a
            /// grant runs StackInto.
            /// </summary>
            private static bool Prefix(Container __instance, bool granted)
            {
                if (!PendingStack.Remove(__instance))
                {
                    return true;
                }
                if (!granted || Player.m_localPlayer == null)
                {
                    return false;
                }
                _stackedTotal += StackInto(__instance.GetInventory(), Player.m_localPlayer.GetInventory());
                return false;
            }
        }

        /// <summary>
        /// Iterates a copy of the player's items because RemoveItem changes the inventory during
        /// the loop. The result is the change in chest.CountItems(null). CountPatch ignores null
        /// names and non-player inventories, so the count is not inflated. Example: 40 before and
        /// 55 after returns 15.
        /// </summary>
        private static int StackInto(Inventory chest, Inventory from)
        {
            int before = chest.CountItems(null);
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                // Row 0 of the grid is the hotbar.
                if (QuickStackSkipHotbar.Value && item.m_gridPos.y == 0)
                {
                    continue;
                }
                // Only item names the chest already holds are moved, and equipped items stay with
                // the player.
                if (!chest.ContainsItemByName(item.m_shared.m_name) || Player.m_localPlayer.IsItemEquiped(item))
                {
                    continue;
                }
                // An item is removed from the player only when the chest accepted it. An item that
                // does not fit stays where it was.
                if (chest.AddItem(item))
                {
                    from.RemoveItem(item);
                }
            }
            chest.Changed();
            from.Changed();
            return chest.CountItems(null) - before;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static class Track
        {
            private static void Postfix(Container __instance)
            {
                All.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
        private static class Untrack
        {
            private static void Postfix(Container __instance)
            {
                All.Remove(__instance);
            }
        }
        /// <summary>
        /// Each scope patch opens in its prefix and closes in its finalizer. Harmony runs
        /// finalizers even when the original throws, so the depth counter stays balanced.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static class ScopeRecipe
        {
            private static void Prefix()
            {
                Enter();
            }

            private static void Finalizer()
            {
                Exit();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class ScopePiece
        {
            private static void Prefix()
            {
                Enter();
            }

            private static void Finalizer()
            {
                Exit();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
        private static class ScopeFirst
        {
            private static void Prefix()
            {
                Enter();
            }

            private static void Finalizer()
            {
                Exit();
            }
        }

        /// <summary>
        /// Scoping the requirement row makes any CountItems on the player's inventory made while
        /// the row is built include chest stock.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        private static class ScopeDisplay
        {
            private static void Prefix()
            {
                Enter();
            }

            private static void Finalizer()
            {
                Exit();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class ScopeConsume
        {
            private static void Prefix()
            {
                // Raised before Enter so that Enter sees a consume scope and rebuilds the cached
                // list instead of reusing one up to a quarter second old.
                _consumeScope++;
                Enter();
            }

            private static void Finalizer()
            {
                if (_consumeScope > 0)
                {
                    _consumeScope--;
                }
                Exit();
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
        private static class CountPatch
        {
            /// <summary>
            /// Adds each scoped chest's count for the same name, quality and world-level flag to
            /// the player's own count.
            /// </summary>
            private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                // Null names are left alone, as are calls outside a scope, nested calls made by
                // these patches, and any inventory other than the local player's.
                if (_countScope == 0 || _inner || _scopeChests == null || name == null || !IsPlayerInventory(__instance))
                {
                    return;
                }
                _inner = true;
                try
                {
                    foreach (Container chest in _scopeChests)
                    {
                        if (chest != null)
                        {
                            __result += chest.GetInventory().CountItems(name, quality, matchWorldLevel);
                        }
                    }
                }
                finally
                {
                    _inner = false;
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        private static class RemovePatch
        {
            private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
            {
                if (_consumeScope == 0 || _inner || _scopeChests == null || !IsPlayerInventory(__instance))
                {
                    return;
                }
                _inner = true;
                try
                {
                    // Because _inner is set, CountPatch leaves this call alone, so mine is the
                    // player's own count only.
                    int mine = __instance.CountItems(name, itemQuality, worldLevelBased);
                    // Example: amount 10 and mine 4 give left 6. A chest with 5 gives take 5, left
                    // 1. A chest with 3 then gives take 1. Amount becomes 4, so the game removes
                    // the player's 4.
                    int left = amount - mine;
                    if (left <= 0)
                    {
                        // The player covers everything, so amount is unchanged. The finally block
                        // still clears _inner on this return.
                        return;
                    }
                    foreach (Container chest in _scopeChests)
                    {
                        if (left <= 0)
                        {
                            break;
                        }
                        // Rechecked at consume time, since a chest in the list can be destroyed or
                        // opened by someone after the list was built.
                        if (chest == null || !chest.m_nview.IsValid() || IsOpenedBySomeoneElse(chest))
                        {
                            continue;
                        }
                        Inventory inv = chest.GetInventory();
                        int have = inv.CountItems(name, itemQuality, worldLevelBased);
                        if (have <= 0)
                        {
                            continue;
                        }
                        if (!chest.m_nview.IsOwner())
                        {
                            chest.m_nview.ClaimOwnership();
                        }
                        int take = Mathf.Min(have, left);
                        inv.RemoveItem(name, take, itemQuality, worldLevelBased);
                        left -= take;
                    }
                    // The chests covered the rest; the game removes only what the player holds.
                    amount = mine;
                }
                finally
                {
                    _inner = false;
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        private static class SmelterFuel
        {
            private static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
            {
                // Only for interactions without a chosen item, and only with at least one unit of
                // room. Example: max 10 and fuel 9 pulls one, since 9 ≤ 9, while fuel 9.5 does
                // not.
                if (item == null && __instance.GetFuel() <= __instance.m_maxFuel - 1f)
                {
                    EnsureOne(user, __instance.m_fuelItem);
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        private static class SmelterOre
        {
            private static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
            {
                // Skipped when an item was chosen, the user is not the local player, or the queue
                // is already at its maximum.
                if (item != null || !IsLocal(user) || __instance.GetQueueSize() >= __instance.m_maxOre)
                {
                    return;
                }
                // If the player already carries something the smelter accepts, nothing is pulled.
                if (__instance.FindCookableItem(user.GetInventory()) != null)
                {
                    return;
                }
                // Conversions are tried in list order, and one item of the first input found in a
                // chest is pulled.
                foreach (Smelter.ItemConversion conv in __instance.m_conversion)
                {
                    if (conv.m_from != null && PullToPlayer(conv.m_from.m_itemData.m_shared.m_name) > 0)
                    {
                        break;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static class FireplaceFuel
        {
            private static void Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt)
            {
                // Held interactions, fires that cannot be refilled or burn forever, and invalid
                // network views are left to the game.
                if (hold || !__instance.m_canRefill || __instance.m_infiniteFuel || __instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return;
                }
                if (__instance.m_canTurnOff && !alt && __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f)
                {
                    return; // The game is about to turn it off, not refuel it.
                }
                // Same one-unit headroom rule as the smelter, read from the synced fuel value.
                if (__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > __instance.m_maxFuel - 1f)
                {
                    return;
                }
                EnsureOne(user, __instance.m_fuelItem);
            }
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
        private static class OvenFuel
        {
            private static void Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
            {
                if (item == null && __instance.GetFuel() <= __instance.m_maxFuel - 1f)
                {
                    EnsureOne(user, __instance.m_fuelItem);
                }
            }
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
        private static class CookFromChest
        {
            private static void Prefix(CookingStation __instance, Humanoid user)
            {
                // Nothing is pulled when the station has no free slot, shown by a negative index,
                // or has a finished item waiting.
                if (!IsLocal(user) || __instance.GetFreeSlot() < 0 || __instance.HaveDoneItem())
                {
                    return;
                }
                if (__instance.FindCookableItem(user.GetInventory()) != null)
                {
                    return;
                }
                // As with the smelter, the first conversion whose input a chest holds gets one
                // item pulled, and the loop stops.
                foreach (CookingStation.ItemConversion conv in __instance.m_conversion)
                {
                    if (conv.m_from != null && PullToPlayer(conv.m_from.m_itemData.m_shared.m_name) > 0)
                    {
                        break;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class QuickStackKeyPatch
        {
            private static void Postfix(Player __instance)
            {
                // Player.Update runs for every player object, but only the local player's frame
                // checks the key.
                if (__instance != Player.m_localPlayer || !QuickStackEnabled.Value)
                {
                    return;
                }
                // IsDown is true only on the frame the shortcut goes down, so one press gives one
                // quick-stack. Presses are ignored while chat has focus or the console, menu, text
                // input or map is open.
                if (!QuickStackKey.Value.IsDown() || Chat.instance?.HasFocus() == true || Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen())
                {
                    return;
                }
                QuickStack();
            }
        }
    }
}
