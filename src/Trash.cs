/*
 * Adds Trash and Quick Stack buttons to the inventory screen by cloning the take-all button when
 * InventoryGui wakes, and shows or hides each one every frame from its setting. Trash deletes the
 * item being dragged, or the dragged part of its stack, once it has checked that the item is still
 * in its source inventory, is no quest item and does not come from a chest that is only being
 * viewed. Quick Stack calls NearbyChests.QuickStack.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Alvelia.Features
{
    public static class Trash
    {
        private const string Section = "16 - Trash";
        public static Alvelia.Core.Setting<bool> Enabled;

        /// <summary>
        /// Null until InventoryGui.Awake has created them, and UpdateVisibility skips them while
        /// null.
        /// </summary>
        private static Button _trash, _quickStack;

        public static void Init(ConfigFile cfg)
        {
            Enabled = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Trash Button", true,
                "Adds a Trash button below your inventory. Pick up an item (or a split stack) and click the button to delete it.");
        }

        // Cloned from the vanilla take-all button.
        private static Button MakeButton(InventoryGui gui, string name, string text, Vector2 position, UnityEngine.Events.UnityAction onClick)
        {
            // Parented to the player inventory panel, so the buttons move with it.
            var go = Object.Instantiate(gui.m_takeAllButton.gameObject, gui.m_player);
            go.name = name;
            var rt = (RectTransform)go.transform;
            // Anchored to the panel's bottom-right corner with a top-right pivot, so a position of
            // (-4, -4) puts the button's top-right corner 4 px left of and below that corner.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = position;
            var label = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
            {
                label.text = text;
                // Text shrinks to fit, down to 8, and never grows past the cloned font size.
                label.enableAutoSizing = true;
                label.fontSizeMax = label.fontSize;
                label.fontSizeMin = 8f;
            }
            var button = go.GetComponent<Button>();
            // A new event drops the listeners copied from the take-all button, so a click only
            // runs onClick.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            return button;
        }

        // Runs every frame from InventoryGui.Update: cheap, and keeps the buttons in sync
        // with the config toggles at runtime.
        private static void UpdateVisibility()
        {
            // SetActive is called only when the state differs from the setting.
            if (_trash != null && _trash.gameObject.activeSelf != Enabled.Value)
                _trash.gameObject.SetActive(Enabled.Value);
            bool qs = NearbyChests.QuickStackEnabled.Value;
            if (_quickStack != null && _quickStack.gameObject.activeSelf != qs)
                _quickStack.gameObject.SetActive(qs);
        }

        private static void OnTrash(InventoryGui gui)
        {
            var player = Player.m_localPlayer;
            var item = gui.m_dragItem;
            var source = gui.m_dragInventory;
            if (player == null) return;
            if (item == null || source == null)
            {
                player.Message(MessageHud.MessageType.Center, "Pick up an item first, then click Trash");
                return;
            }
            // An item no longer in its source, or a quest item, only ends the drag and nothing is
            // deleted.
            if (!source.ContainsItem(item) || item.m_shared.m_questItem)
            {
                gui.SetupDragItem(null, null, 1);
                return;
            }
            // A chest that is only viewed is edited by its owner alone, as for a drop outside.
            if (MultiUserChest.IsViewerInventory(source, out _))
            {
                player.Message(MessageHud.MessageType.Center, "Take the item out of the chest first");
                gui.SetupDragItem(null, null, 1);
                return;
            }

            // Clamps the dragged amount into 1 to the stack size, e.g. stack 20 and drag 5 remove
            // 5, and a drag of 0 removes 1.
            int amount = Mathf.Clamp(gui.m_dragAmount, 1, item.m_stack);
            // Unequipped first so the player does not keep wearing a removed item.
            if (player.IsItemEquiped(item)) player.UnequipItem(item);
            // A full stack removes the item itself; otherwise only the amount is taken off it.
            if (amount >= item.m_stack) source.RemoveItem(item);
            else source.RemoveItem(item, amount);

            player.Message(MessageHud.MessageType.Center,
                $"Deleted {amount}x {Localization.instance.Localize(item.m_shared.m_name)}");
            gui.SetupDragItem(null, null, 1);
            // Refreshes crafting because the deleted items may have been materials.
            gui.UpdateCraftingPanel(false);
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static class Create
        {
            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    _trash = MakeButton(__instance, "Alvelia_Trash", "Trash", new Vector2(-4f, -4f), () => OnTrash(__instance));
                    // 8px gap to the left of the Trash button
                    var trashRt = (RectTransform)_trash.transform;
                    // Uses the larger of the two widths, e.g. 100 puts Quick Stack at x -112.
                    float width = Mathf.Max(trashRt.rect.width, trashRt.sizeDelta.x);
                    _quickStack = MakeButton(__instance, "Alvelia_QuickStack", "Quick Stack", new Vector2(-4f - width - 8f, -4f), NearbyChests.QuickStack);
                    UpdateVisibility();
                }
                catch (System.Exception ex)
                {
                    // On failure the error is logged and the inventory screen still opens, with
                    // any missing button left null.
                    Plugin.Log.LogWarning("Could not create inventory buttons: " + ex.Message);
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class Visibility
        {
            private static void Postfix() { UpdateVisibility(); }
        }
    }
}
