/*
 * Tests a chest that several players can use at once, where a viewer's moves are sent to the
 * owning peer instead of applied locally. ViewedChest has this process act as server peer 1,
 * owning a chest with 10 quality-2 wood shown in the GUI, then switch to client peer 2. Exchange
 * pumps messages first as the owner and then as the viewer, so one request and its reply complete.
 * Results are read from the owner's saved inventory through Scene.Saved.
 */
using Alvelia.Features;
using Xunit;
using Modifier = InventoryGrid.Modifier;

namespace Alvelia.Tests;

[Collection("plugin")]
public class MultiUserChestTests
{
    private static readonly ItemDrop Wood = Scene.Item("MucWood");
    private static readonly ItemDrop Stone = Scene.Item("MucStone");

    public MultiUserChestTests(PluginFixture plugin) { }

    /// <summary>A chest that peer 1 owns; this process then acts as peer 2 with it open.</summary>
    private static (Container, InventoryGui, Inventory) ViewedChest()
    {
        var gui = Scene.Gui();
        Scene.NewSession(server: true, uid: 1);
        var player = Scene.LocalPlayer();
        var chest = Scene.Chest(2f);
        var wood = Scene.Give(chest.GetInventory(), Wood, 10);
        // Quality 2 lets later moves be checked for carrying quality along with the stack.
        wood.m_quality = 2;
        // Save stores the contents, so the viewer starts from what the owner holds.
        chest.Save();
        gui.Show(chest);
        chest.SetInUse(true);
        Scene.ActAs(server: false, uid: 2);
        return (chest, gui, player.GetInventory());
    }

    /// <summary>The owner handles what the viewer sent, then the viewer what the owner answered.</summary>
    private static void Exchange()
    {
        Scene.ActAs(server: true, uid: 1);
        Scene.Pump();
        Scene.ActAs(server: false, uid: 2);
        Scene.Pump();
    }

    [Fact]
    public void ASecondPlayerCanOpenAChestInUse()
    {
        void Open(Container chest)
        {
            Scene.ActAs(server: true, uid: 1);
            InventoryGui.instance.Show(chest);
            chest.SetInUse(true);
            // Both peers share this process's InventoryGui. Clearing it means any container open
            // afterwards came from the viewer's Interact.
            InventoryGui.instance.m_currentContainer = null;
            Scene.ActAs(server: false, uid: 2);
            chest.Interact(Player.m_localPlayer, false, false);
            Exchange();
        }
        var (chest, gui, _) = ViewedChest();
        Open(chest);
        Assert.Same(chest, gui.m_currentContainer);
        // Ownership stays with peer 1; opening the chest as a viewer does not take it.
        Assert.Equal(1L, chest.m_nview.GetZDO().GetOwner());

        // With the feature off, the same attempt is refused with the game's in-use message and no
        // container opens.
        Scene.With(MultiUserChest.Enabled, false, () => Open(chest));
        Assert.Null(gui.m_currentContainer);
        Assert.Equal("$msg_inuse", Scene.LastMessage);
    }

    [Fact]
    public void AViewersMovesGoThroughTheOwner()
    {
        var (chest, gui, mine) = ViewedChest();
        var box = chest.GetInventory();
        // What the owner saved: a viewer's own edits of the chest are never saved.
        Inventory Saved() => Scene.Saved(chest);
        // Drags 3 of the 10 wood to player slot (2,2). After the exchange the chest holds 7 and
        // the player holds 3, still at quality 2.
        gui.SetupDragItem(box.GetItemAt(0, 0), box, 3);
        gui.OnSelectedItem(gui.m_playerGrid, null, new Vector2i(2, 2), Modifier.Select);
        Exchange();
        Assert.Equal((7, 3, 2), (Saved().GetItemAt(0, 0).m_stack, mine.GetItemAt(2, 2).m_stack, mine.GetItemAt(2, 2).m_quality));

        gui.SetupDragItem(mine.GetItemAt(2, 2), mine, 2);
        // Puts 2 of those 3 at chest slot (3,1), leaving 1 with the player. The moved stack keeps
        // quality 2.
        gui.OnSelectedItem(gui.m_containerGrid, null, new Vector2i(3, 1), Modifier.Select);
        Exchange();
        Assert.Equal((2, 2, 1), (Saved().GetItemAt(3, 1).m_stack, Saved().GetItemAt(3, 1).m_quality, mine.GetItemAt(2, 2).m_stack));

        // A move within the chest, from (3,1) to (4,1), also goes through the owner.
        gui.SetupDragItem(box.GetItemAt(3, 1), box, 2);
        gui.OnSelectedItem(gui.m_containerGrid, null, new Vector2i(4, 1), Modifier.Select);
        Exchange();
        Assert.Equal(2, Saved().GetItemAt(4, 1).m_stack);

        // Move sends the chest stack to the player, who then holds 1 + 2 = 3. Moving the player's
        // stack back leaves all 10 in the chest and the player empty.
        gui.OnSelectedItem(gui.m_containerGrid, box.GetItemAt(4, 1), new Vector2i(4, 1), Modifier.Move);
        Exchange();
        Assert.Null(Saved().GetItemAt(4, 1));
        Assert.Equal(3, mine.CountItems(Wood.m_itemData.m_shared.m_name));
        gui.OnSelectedItem(gui.m_playerGrid, mine.GetItemAt(2, 2), new Vector2i(2, 2), Modifier.Move);
        Exchange();
        Assert.Equal((10, 0), (Saved().CountItems(Wood.m_itemData.m_shared.m_name), mine.NrOfItems()));

        // Dropping a chest item directly is refused with a message. Trashing a dragged chest stack
        // through the Alvelia_Trash button is refused the same way; the chest keeps 10 and the
        // drag is cleared.
        gui.OnSelectedItem(gui.m_containerGrid, box.GetItemAt(0, 0), new Vector2i(0, 0), Modifier.Drop);
        Assert.Equal("Take the item out of the chest first", Scene.LastMessage);
        gui.SetupDragItem(box.GetItemAt(0, 0), box, 10);
        MessageHud.instance.m_messages.Clear();
        gui.m_player.Find("Alvelia_Trash").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Equal(("Take the item out of the chest first", 10, null), (Scene.LastMessage, box.CountItems(Wood.m_itemData.m_shared.m_name), gui.m_dragItem));
        // A clone that is not in the player's inventory cannot be moved into the chest, and slot
        // (4,0) stays empty.
        var stale = Wood.m_itemData.Clone();
        Assert.False(box.MoveItemToThis(mine, stale, 1, 4, 0));
        Assert.Null(box.GetItemAt(4, 0));
    }

    [Fact]
    public void TakeAllStackAllAndWhatDoesNotFit()
    {
        var (chest, _, mine) = ViewedChest();
        var box = chest.GetInventory();
        // TakeAll empties the saved chest into the player's inventory. StackAll then returns those
        // 10 on top of the 1 added to the chest, giving 11.
        Assert.True(chest.TakeAll());
        Exchange();
        Assert.Equal((0, 10), (Scene.Saved(chest).NrOfItems(), mine.CountItems(Wood.m_itemData.m_shared.m_name)));

        Scene.Give(box, Wood, 1);
        chest.Save();
        chest.StackAll();
        Exchange();
        Assert.Equal((11, 0), (Scene.Saved(chest).CountItems(Wood.m_itemData.m_shared.m_name), mine.NrOfItems()));

        // As owner, a 48-stone pile goes in. The viewer then puts 5 at that pile's slot, so the
        // chest counts 53.
        Scene.ActAs(server: true, uid: 1);
        var pile = Scene.Give(box, Stone, 48);
        chest.Save();
        Scene.ActAs(server: false, uid: 2);
        MultiUserChest.PutFromPlayer(chest, Scene.Give(mine, Stone, 5), 5, pile.m_gridPos.x, pile.m_gridPos.y);
        Exchange();
        Assert.Equal((53, 0), (Scene.Saved(chest).CountItems(Stone.m_itemData.m_shared.m_name), mine.NrOfItems()));

        Scene.ActAs(server: true, uid: 1);
        // Clears the stone and adds stacks of 50 until the chest holds 10 items. A put with no
        // target slot (-1,-1) then fails: the 5 stones stay with the player and "Chest is full" is
        // shown.
        box.RemoveItem(Stone.m_itemData.m_shared.m_name, 53);
        for (int i = box.NrOfItems(); i < 10; i++) Scene.Give(box, Stone, 50);
        Scene.ActAs(server: false, uid: 2);
        var extra = Scene.Give(mine, Stone, 5);
        MultiUserChest.PutFromPlayer(chest, extra, 5, -1, -1);
        Exchange();
        Assert.Equal(5, mine.CountItems(Stone.m_itemData.m_shared.m_name));
        Assert.Equal("Chest is full", Scene.LastMessage);
    }
}
