/*
 * Lets more than one player keep the same chest open at once, and routes every edit made by a
 * viewer who does not own the chest through RPCs to the zone owner. Harmony patches on the
 * inventory GUI, Container and Humanoid turn a viewer's drags, ctrl-clicks, take-all and stack-all
 * into request packages: an op code, then the fields for that op. On the owner, OnRequest reloads
 * the chest, edits the real inventory and answers the requester with a result package. On the
 * viewer, OnResult places those items into the local player's inventory and sends back or drops
 * whatever does not fit. Other patches let the owner accept a second opener, refresh the viewer's
 * copy on a timer, and block use, drop and stale moves on that copy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    /// <summary>
    /// Lets several players have the same chest open at once. A viewing client never edits the
    /// chest's inventory itself: every operation is an RPC to the zone owner, which does the real
    /// inventory work and sends the touched items back to the player who asked.
    /// </summary>
    public static class MultiUserChest
    {
        /// <summary>
        /// Config section that the setting below is bound under.
        /// </summary>
        private const string Section = "22 - Multi-User Chests";

        /// <summary>
        /// Bound in Init and read by FastRefresh and AllowSecondUser, so Init must run before those
        /// patches fire. The viewer-side routing does not read it and depends only on IsViewer.
        /// </summary>
        public static Setting<bool> Enabled;

        /// <summary>
        /// Registered on each container's network view in Register. Both sides must use the same
        /// strings, which is why every player needs this code.
        /// </summary>
        private const string RpcRequest = "Alvelia_MUC";
        private const string RpcResult = "Alvelia_MUC_Result";

        /// <summary>
        /// Op codes are written as the first int of a request package. OnRequest switches on them;
        /// an unknown code reads nothing more and only reaches inv.Changed.
        /// </summary>
        private const int OpTake = 1;
        private const int OpPut = 2;
        private const int OpMove = 3;
        private const int OpTakeAll = 4;

        /// <summary>
        /// ResItems marks items taken out of the chest, and their overflow is offered back to the
        /// chest. ResReturned marks items the chest refused, which show a message and drop on
        /// overflow.
        /// </summary>
        private const int ResItems = 1;
        private const int ResReturned = 2;

        /// <summary>
        /// Countdown in seconds shared by every FastRefresh call. It is reset to 0.15 after each
        /// refresh.
        /// </summary>
        private static float _refresh;

        public static void Init(ConfigFile cfg)
        {
            Enabled = ConfigSync.Bind(cfg, Section, "Multi-User Chests", true,
                "Several players can have the same chest open at the same time. All players need Alvelia.");
        }

        // =====================================================================
        // the chest being displayed right now
        // =====================================================================
        private static Container Current =>
            InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;

        /// <summary>
        /// Owners and chests that are not currently open fail this test, so every patch leaves them
        /// to vanilla code.
        /// </summary>
        public static bool IsViewer(Container c) =>
            c != null && c.m_nview != null && c.m_nview.IsValid() && !c.m_nview.IsOwner() && Current == c;

        /// <summary>
        /// The out parameter always receives the open container, even when the result is false.
        /// </summary>
        internal static bool IsViewerInventory(Inventory inv, out Container c)
        {
            c = Current;
            return inv != null && IsViewer(c) && c.GetInventory() == inv;
        }

        // Items travel inside a real Inventory save, which keeps quality, variant, durability and
        // the other item data.
        private static ZPackage PackItems(List<ItemDrop.ItemData> items)
        {
            // The width equals the item count (at least 1, so an empty list still builds an
            // inventory) and there is one row. Three items therefore land at (0,0), (1,0) and
            // (2,0).
            var inv = new Inventory("hearthbound_transfer", null, Mathf.Max(1, items.Count), 1);
            for (int i = 0; i < items.Count; i++)
            {
                // This overwrites the grid position of the passed item itself. Every caller passes
                // items that are already out of a live inventory or are clones.
                items[i].m_gridPos = new Vector2i(i, 0);
                // Adding straight to the list skips AddItem's stacking, so each item stays its own
                // entry.
                inv.m_inventory.Add(items[i]);
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            return pkg;
        }

        private static List<ItemDrop.ItemData> UnpackItems(ZPackage pkg)
        {
            // Load places each item at its saved position in this fixed 64 by 1 grid.
            var inv = new Inventory("hearthbound_transfer", null, 64, 1);
            inv.Load(pkg);
            return new List<ItemDrop.ItemData>(inv.GetAllItems());
        }

        /// <summary>
        /// The call gives no target peer. OnRequest still checks ownership, because ownership can
        /// change while the request is in flight.
        /// </summary>
        private static void Send(Container c, ZPackage pkg) => c.m_nview.InvokeRPC(RpcRequest, pkg);

        /// <summary>
        /// The result layout is kind, target x, target y, then the packed items. A position of -1
        /// means "any slot" in PutInto.
        /// </summary>
        private static void Reply(Container c, long to, int kind, List<ItemDrop.ItemData> items,
            int x = -1, int y = -1)
        {
            // An empty list sends nothing, so a put that fit completely or a take-all on an empty
            // chest gets no reply.
            if (items.Count == 0)
                return;
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(x);
            pkg.Write(y);
            pkg.Write(PackItems(items));
            c.m_nview.InvokeRPC(to, RpcResult, pkg);
        }

        // =====================================================================
        // owner side: one chest operation, then vanilla container code
        // =====================================================================
        private static void OnRequest(Container c, long sender, ZPackage pkg)
        {
            // The remaining fields are read in exactly the order the matching Send method wrote
            // them.
            int kind = pkg.ReadInt();

            if (!c.m_nview.IsOwner())
            {
                // Not the owner (any more): the items of a put go back to the sender so nothing is lost.
                if (kind == OpPut)
                {
                    // These skip the two target ints that SendPut wrote before the item package.
                    pkg.ReadInt();
                    pkg.ReadInt();
                    Reply(c, sender, ResReturned, UnpackItems(pkg.ReadPackage()));
                }
                return;
            }

            // Reloads the chest from its ZDO so the operation starts from the stored contents.
            c.Load();
            Inventory inv = c.GetInventory();

            switch (kind)
            {
                case OpTake:
                {
                    int gx = pkg.ReadInt();
                    int gy = pkg.ReadInt();
                    int amount = pkg.ReadInt();
                    // The name is checked against the item now at that slot, so a slot that has
                    // since changed contents is ignored.
                    string name = pkg.ReadString();
                    int tx = pkg.ReadInt();
                    int ty = pkg.ReadInt();
                    ItemDrop.ItemData item = inv.GetItemAt(gx, gy);
                    // Returning here also skips inv.Changed, because nothing was edited.
                    if (item == null || item.m_shared.m_name != name || amount <= 0)
                        return;
                    // From a stack of 20, an amount of 5 sends back 5 and leaves 15. An amount of
                    // 30 is clamped to 20 by TakeFrom and empties the slot.
                    Reply(c, sender, ResItems, new List<ItemDrop.ItemData> { TakeFrom(inv, item, amount) }, tx, ty);
                    break;
                }
                case OpPut:
                {
                    int tx = pkg.ReadInt();
                    int ty = pkg.ReadInt();
                    var rest = new List<ItemDrop.ItemData>();
                    // Each item is tried at (tx, ty), then anywhere. Only what fits nowhere is
                    // returned.
                    foreach (ItemDrop.ItemData item in UnpackItems(pkg.ReadPackage()))
                        if (!PutInto(inv, item, tx, ty))
                            rest.Add(item);
                    Reply(c, sender, ResReturned, rest);
                    break;
                }
                case OpMove:
                {
                    int gx = pkg.ReadInt();
                    int gy = pkg.ReadInt();
                    int nx = pkg.ReadInt();
                    int ny = pkg.ReadInt();
                    int amount = pkg.ReadInt();
                    string name = pkg.ReadString();
                    ItemDrop.ItemData item = inv.GetItemAt(gx, gy);
                    if (item == null || item.m_shared.m_name != name)
                        return;
                    ItemDrop.ItemData target = inv.GetItemAt(nx, ny);
                    // Dragging all 10 wood onto a sword swaps their positions. Dragging 4 of the
                    // 10 onto it falls through to MoveItemToThis.
                    if (target != null && target != item && !target.IsSameType(item) && amount >= item.m_stack)
                    {
                        // swap: same as the vanilla in-chest drag
                        target.m_gridPos = item.m_gridPos;
                        item.m_gridPos = new Vector2i(nx, ny);
                    }
                    else if (target != item)
                        inv.MoveItemToThis(inv, item, amount, nx, ny);
                    break;
                }
                case OpTakeAll:
                {
                    var moved = new List<ItemDrop.ItemData>();
                    // Iterates over a copy, because TakeFrom removes items from the live list.
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                        moved.Add(TakeFrom(inv, item, item.m_stack));
                    Reply(c, sender, ResItems, moved);
                    break;
                }
            }

            // Runs after every owner-side operation that did not return early, including a move
            // that changed nothing.
            inv.Changed();
        }

        private static ItemDrop.ItemData TakeFrom(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            // Asking for 30 of a 20 stack is clamped to 20.
            amount = Mathf.Min(amount, item.m_stack);
            // Cloning keeps quality, durability and the other item data. The original is then
            // removed whole or reduced by the amount.
            ItemDrop.ItemData taken = item.Clone();
            taken.m_stack = amount;
            if (amount >= item.m_stack)
                inv.RemoveItem(item);
            else
                inv.RemoveItem(item, amount);
            return taken;
        }

        // Into the given slot when it takes the item, otherwise anywhere; false when it does not fit.
        private static bool PutInto(Inventory inv, ItemDrop.ItemData item, int x, int y)
        {
            // Out-of-range coordinates, including the -1 that callers use for "anywhere", go
            // straight to AddItem(item).
            if (x >= 0 && y >= 0 && x < inv.GetWidth() && y < inv.GetHeight())
            {
                ItemDrop.ItemData slot = inv.GetItemAt(x, y);
                // The stack size before the add, so a partial merge can be measured.
                int had = slot != null ? slot.m_stack : 0;
                if (inv.AddItem(item, item.m_stack, x, y))
                    return true;
                // The slot takes a copy, so what a stack there took is taken off the item here.
                item.m_stack -= slot != null ? slot.m_stack - had : 0;
            }
            // False when the item finds no room anywhere.
            return inv.AddItem(item);
        }

        // =====================================================================
        // viewer side: apply what the owner sent back, onto the local player
        // =====================================================================
        private static void OnResult(Container c, ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            // Without a local player there is no inventory to receive the items.
            if (player == null)
                return;

            int kind = pkg.ReadInt();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            // Read in the same order that Reply wrote the fields.
            List<ItemDrop.ItemData> items = UnpackItems(pkg.ReadPackage());

            Inventory inv = player.GetInventory();
            var overflow = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in items)
                if (!PutInto(inv, it, x, y))
                    overflow.Add(it);

            if (kind == ResReturned)
            {
                // Returned by the owner: the chest had no room for it.
                player.Message(MessageHud.MessageType.Center, "Chest is full");
            }
            if (overflow.Count == 0)
                return;
            // Taken items that do not fit go back as a put with no slot. If the chest refuses that
            // put, it comes back as ResReturned and its overflow drops, so the round-trip ends
            // after one retry.
            if (kind == ResItems && c != null && c.m_nview.IsValid())
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                SendPut(c, overflow, -1, -1);
                return;
            }

            // Dropped one unit in front of the player and one unit up.
            foreach (ItemDrop.ItemData it in overflow)
                ItemDrop.DropItem(it, it.m_stack, player.transform.position + player.transform.forward + Vector3.up,
                    Quaternion.identity);
        }

        // =====================================================================
        // viewer side: player actions, sent as RPCs instead of local inventory edits
        // =====================================================================
        private static void SendTake(Container c, ItemDrop.ItemData item, int amount, int tx, int ty)
        {
            // The field order must match the reads in the OpTake case.
            var pkg = new ZPackage();
            pkg.Write(OpTake);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(amount);
            pkg.Write(item.m_shared.m_name);
            pkg.Write(tx);
            pkg.Write(ty);
            Send(c, pkg);
        }

        private static void SendPut(Container c, List<ItemDrop.ItemData> items, int x, int y)
        {
            // The field order must match the reads in the OpPut case, including the non-owner
            // branch.
            var pkg = new ZPackage();
            pkg.Write(OpPut);
            pkg.Write(x);
            pkg.Write(y);
            pkg.Write(PackItems(items));
            Send(c, pkg);
        }

        /// <summary>
        /// Removes the item (or part of its stack) from the local player and sends it to the owner,
        /// who puts it into the real chest and returns what did not fit.
        /// </summary>
        public static void PutFromPlayer(Container c, ItemDrop.ItemData item, int amount, int x, int y)
        {
            // A local player must exist; unlike StackAllAsViewer, this method does not check.
            Player player = Player.m_localPlayer;
            Inventory from = player.GetInventory();
            // Items no longer in the inventory (for example, already sent) and quest items are
            // left alone.
            if (!from.ContainsItem(item) || item.m_shared.m_questItem)
                return;

            // An amount of 0 becomes 1, and 25 of a 20 stack becomes 20.
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            // The item is unequipped and any queued equip action removed before it leaves the
            // inventory.
            if (player.IsItemEquiped(item))
                player.UnequipItem(item);
            player.RemoveEquipAction(item);

            ItemDrop.ItemData moved;
            // A whole stack sends the item object itself. A part sends a clone, so sending 5 of 20
            // leaves 15 in place.
            if (amount >= item.m_stack)
            {
                from.RemoveItem(item);
                moved = item;
            }
            else
            {
                moved = item.Clone();
                moved.m_stack = amount;
                from.RemoveItem(item, amount);
            }
            // Until the owner answers, these items exist only in the package. Whatever does not
            // fit returns as ResReturned.
            SendPut(c, new List<ItemDrop.ItemData> { moved }, x, y);
        }

        private static void SendMove(Container c, ItemDrop.ItemData item, int amount, int tx, int ty)
        {
            // The field order must match the reads in the OpMove case.
            var pkg = new ZPackage();
            pkg.Write(OpMove);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(tx);
            pkg.Write(ty);
            pkg.Write(amount);
            pkg.Write(item.m_shared.m_name);
            Send(c, pkg);
        }

        /// <summary>
        /// Puts every unequipped player item the chest already holds into the chest, via the owner.
        /// Returns the number of items sent.
        /// </summary>
        public static int StackAllAsViewer(Container c, bool skipHotbar)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return 0;

            int count = 0;
            Inventory chestInv = c.GetInventory();
            // Iterates over a copy, because PutFromPlayer removes items from the live list.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems()))
            {
                // When skipHotbar is set, row 0 of the player's grid is skipped.
                if (skipHotbar && item.m_gridPos.y == 0)
                    continue;
                if (player.IsItemEquiped(item) || item.m_shared.m_questItem ||
                    !chestInv.ContainsItemByName(item.m_shared.m_name))
                    continue;
                // Counts what was sent, not what the chest accepted; refused items come back
                // later.
                count += item.m_stack;
                PutFromPlayer(c, item, item.m_stack, -1, -1);
            }
            return count;
        }

        // =====================================================================
        // RPC registration + patches
        // =====================================================================
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Register
        {
            private static void Postfix(Container __instance)
            {
                ZNetView nv = __instance.m_nview;
                // Containers without a network view or ZDO get no handlers and so ignore these
                // RPCs.
                if (nv == null || nv.GetZDO() == null)
                    return;
                // Both handlers are registered on every networked container, owner or not, since
                // ownership can change while the chest is open.
                nv.Register<ZPackage>(RpcRequest, (sender, pkg) => OnRequest(__instance, sender, pkg));
                nv.Register<ZPackage>(RpcResult, (sender, pkg) => OnResult(__instance, pkg));
            }
        }

        // On a viewing client the chest's inventory is only a local copy, so Take-all and Stack-all
        // are sent to the owner instead.
        [HarmonyPatch(typeof(Container), "TakeAll")]
        private static class ViewerTakeAll
        {
            /// <summary>
            /// Reports success as soon as the request is sent; the items arrive later through
            /// OnResult.
            /// </summary>
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsViewer(__instance))
                    return true;
                var pkg = new ZPackage();
                pkg.Write(OpTakeAll);
                Send(__instance, pkg);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "StackAll")]
        private static class ViewerStackAll
        {
            private static bool Prefix(Container __instance)
            {
                if (!IsViewer(__instance))
                    return true;
                // Called with skipHotbar false, so hotbar items are included.
                StackAllAsViewer(__instance, false);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class FastRefresh
        {
            /// <summary>
            /// Runs on every GUI update, for owners and viewers alike.
            /// </summary>
            private static void Postfix()
            {
                Container c = Current;
                if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                    return;

                // Keeps the owner's open chest marked in use, so a later opener is handled by
                // AllowSecondUser.
                if (Enabled.Value && c.m_nview.IsOwner() && !c.IsInUse())
                    c.SetInUse(true);

                if (!IsViewer(c))
                    return;

                // Counts down between refreshes, so a viewer's copy is checked about every 0.15
                // seconds.
                _refresh -= Time.deltaTime;
                if (_refresh > 0f)
                    return;
                _refresh = 0.15f;
                // Pulls the stored contents into the viewer's copy, so edits made by the owner and
                // by other viewers show up.
                c.CheckForChanges();
            }
        }

        // The owner lets another player open a chest that is already in use: the ZDO is sent to
        // that player first, then the open response.
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static class AllowSecondUser
        {
            private static bool Prefix(Container __instance, long uid, long playerID)
            {
                // Vanilla handles the request when the setting is off, when this client is not the
                // owner, or when the owner itself asks.
                if (!Enabled.Value || !__instance.m_nview.IsOwner() || uid == ZNet.GetUID()) return true;

                // A chest on a wagon also counts as in use while the wagon is in use.
                bool containerUse = __instance.IsInUse() ||
                                    (__instance.m_wagon != null && __instance.m_wagon.InUse());
                // A chest that is not in use, or a player without access, goes through vanilla's
                // answer.
                if (!containerUse || !__instance.CheckAccess(playerID)) return true;

                // The ZDO goes out first, so the viewer has the current contents when the open
                // response arrives.
                ZDOMan.instance.ForceSendZDO(uid, __instance.m_nview.GetZDO().m_uid);
                __instance.m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class ViewerClicks
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
                Vector2i pos, InventoryGrid.Modifier mod)
            {
                Container c = Current;
                if (!IsViewer(c))
                    return true;

                Inventory chestInv = c.GetInventory();
                // Requires a local player, which an open chest implies here.
                Inventory playerInv = Player.m_localPlayer.GetInventory();
                Inventory gridInv = grid.GetInventory();

                if (__instance.m_dragGo)
                {
                    ItemDrop.ItemData dragItem = __instance.m_dragItem;
                    Inventory dragInv = __instance.m_dragInventory;
                    int amount = __instance.m_dragAmount;

                    // A drag that neither starts nor ends in the chest is left to vanilla.
                    if (dragInv != chestInv && gridInv != chestInv)
                        return true; // local move, nothing to do with the chest
                    // A dragged item no longer in its source (for example, already sent) cancels
                    // the drag.
                    if (dragItem == null || !dragInv.ContainsItem(dragItem))
                    {
                        __instance.SetupDragItem(null, null, 1);
                        return false;
                    }

                    // Chest to player sends a take, player to chest sends a put, and chest to
                    // chest sends a move. Neither inventory copy is edited here.
                    if (dragInv == chestInv && gridInv == playerInv)
                    {
                        ItemDrop.ItemData onTarget = playerInv.GetItemAt(pos.x, pos.y);
                        // The target slot is used when it is empty or holds the same type.
                        // Otherwise -1 lets the result land anywhere.
                        bool slotFree = onTarget == null || onTarget.IsSameType(dragItem);
                        SendTake(c, dragItem, amount, slotFree ? pos.x : -1, slotFree ? pos.y : -1);
                    }
                    else if (dragInv == playerInv && gridInv == chestInv)
                        PutFromPlayer(c, dragItem, amount, pos.x, pos.y);
                    else if (dragInv == chestInv && gridInv == chestInv)
                        SendMove(c, dragItem, amount, pos.x, pos.y);

                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity,
                        null, 1f);
                    // Clearing the drag ends it, whether or not a branch above sent anything.
                    __instance.SetupDragItem(null, null, 1);
                    return false;
                }

                // A click on an empty slot goes to vanilla.
                if (item == null)
                    return true;

                // ctrl+click: move the whole stack to the other side
                if (mod == InventoryGrid.Modifier.Move && !item.m_shared.m_questItem)
                {
                    // A ctrl-click on the chest side takes the whole stack to any slot; a
                    // ctrl-click on the player side puts it into any chest slot.
                    if (gridInv == chestInv)
                        SendTake(c, item, item.m_stack, -1, -1);
                    else
                        PutFromPlayer(c, item, item.m_stack, -1, -1);
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity,
                        null, 1f);
                    return false;
                }

                // dropping straight out of the chest is not allowed for a viewer
                if (mod == InventoryGrid.Modifier.Drop && gridInv == chestInv)
                {
                    // Applies to a drop-modifier click on the chest grid only.
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "Take the item out of the chest first");
                    return false;
                }

                // Other clicks, such as picking an item up to start a drag, go to vanilla.
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        private static class ViewerDropOutside
        {
            private static bool Prefix(InventoryGui __instance)
            {
                // A drag from the viewer's chest copy released outside the window is cancelled.
                if (__instance.m_dragGo && IsViewerInventory(__instance.m_dragInventory, out _))
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "Take the item out of the chest first");
                    __instance.SetupDragItem(null, null, 1);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class ViewerUse
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory)
            {
                // Only the local player's use of an item from the viewer's copy is blocked.
                if (IsViewerInventory(inventory, out _) && __instance == Player.m_localPlayer)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Take the item out of the chest first");
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static class ViewerDrop
        {
            private static bool Prefix(Inventory inventory, ref bool __result)
            {
                // A drop from the viewer's copy reports failure without acting.
                if (IsViewerInventory(inventory, out _))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A move whose item is no longer in the source inventory (for example a put round-trip that
        /// is still in flight) does nothing instead of acting on a stale item.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData),
            typeof(int), typeof(int), typeof(int))]
        private static class StaleMoveGuard
        {
            private static bool Prefix(Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
            {
                // Null arguments pass through to vanilla.
                if (fromInventory != null && item != null && !fromInventory.ContainsItem(item))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData))]
        private static class StaleMoveGuardShift
        {
            private static bool Prefix(Inventory fromInventory, ItemDrop.ItemData item)
            {
                // The same check for the two-argument overload, whose prefix sets no result.
                return fromInventory == null || item == null || fromInventory.ContainsItem(item);
            }
        }
    }
}
