/*
 * Checks the plugin's nearby-chest features: crafting and building that count and spend chest
 * contents, stations that draw fuel and input from chests, the quick-stack key, and the Trash and
 * Quick Stack buttons of the inventory screen. Each test starts from PlayerNearChests, places
 * chests at set distances, and reads counts back by the item's shared name. The last test also
 * plays a second peer by switching the local identity, so a chest that peer owns can be handed
 * over through its RPCs.
 */
using Alvelia.Features;
using UnityEngine;
using Xunit;

namespace Alvelia.Tests;

/// <summary>
/// Sharing the "plugin" collection keeps xUnit from running these classes in parallel, because they
/// change static game state such as Chat.instance, the zone system's global keys or the network
/// time.
/// </summary>
[Collection("plugin")]
public class ChestTests
{
    private static readonly ItemDrop Wood = Scene.Item("ChestWood");
    private static readonly ItemDrop Stone = Scene.Item("ChestStone");

    public ChestTests(PluginFixture plugin) { }

    private static Player PlayerNearChests()
    {
        Scene.Gui();
        var player = Scene.LocalPlayer();
        // The chest list of an earlier query is kept for a quarter second.
        Scene.RunFor(0.3f);
        return player;
    }

    /// <summary>Puts a stack of the item in the slot, off the hotbar unless y is 0.</summary>
    private static ItemDrop.ItemData Put(Inventory inventory, ItemDrop prefab, int stack, int x, int y)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = stack;
        inventory.AddItem(item, stack, x, y);
        return inventory.GetItemAt(x, y);
    }

    [Fact]
    public void CraftingUsesWhatNearbyChestsHold()
    {
        var player = PlayerNearChests();
        Scene.Give(player, Wood, 4);
        // Only this chest may count. The one at 30 m is out of range, and the others are in use, a
        // tombstone, or private with no creator to match.
        var near = Scene.Chest(5f, Wood, 8);
        Scene.Chest(30f, Wood, 8);
        var inUse = Scene.Chest(3f, Wood, 8);
        inUse.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        Scene.Chest(3f, Wood, 8, typeof(TombStone));
        var locked = Scene.Chest(3f, Wood, 8);
        locked.m_privacy = Container.PrivacySetting.Private;
        var cost = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 10 } };
        var recipe = new Recipe { m_resources = cost };
        var piece = Scene.Prefab("piece_wall", typeof(Piece)).GetComponent<Piece>();
        piece.m_resources = cost;

        // 4 carried plus 8 in the near chest make 12, enough for a cost of 10 in each of the four
        // checks.
        Assert.True(player.HaveRequirementItems(recipe, false, 1));
        Assert.True(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        Assert.NotNull(player.GetFirstRequiredItem(player.GetInventory(), recipe, 1, out _, out _));
        Assert.True(Scene.Gui().SetupRequirement(null, cost[0], player, true, 1));
        // 13 is one more than those 12, so no other chest may have been counted.
        Assert.False(player.HaveRequirementItems(new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 13 } } }, false, 1));
        Assert.Equal(8, near.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));

        // The carried 4 go first, leaving 6 to take from the near chest's 8, which keeps 2.
        player.ConsumeResources(cost, 1);
        Assert.Equal(0, player.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));
        Assert.Equal(2, near.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));

        // With CraftFromChests off, the now empty-handed player lacks even one wood, although the
        // near chest still holds 2.
        Scene.With(NearbyChests.CraftFromChests, false, () => Assert.False(player.HaveRequirementItems(new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 1 } } }, false, 1)));
    }

    [Fact]
    public void StationsPullWhatTheyTakeFromNearbyChests()
    {
        var player = PlayerNearChests();
        var ore = Scene.Item("PullOre");
        var fish = Scene.Item("PullFish");
        // The player carries nothing, so whatever the stations take must come from these chests.
        Scene.Chest(4f, Wood, 20);
        Scene.Chest(6f, ore, 5);
        Scene.Chest(6f, fish, 5);
        var smelter = Scene.Networked<Smelter>();
        smelter.m_fuelItem = Wood;
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore });
        var fire = Scene.Networked<Fireplace>();
        fire.m_fuelItem = Wood;
        var oven = Scene.Networked<CookingStation>();
        oven.m_fuelItem = Wood;
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = fish, m_to = Stone });

        Assert.True(smelter.OnAddOre(null, player, null));
        Assert.True(smelter.OnAddFuel(null, player, null));
        Assert.True(fire.Interact(player, false, false));
        Assert.True(oven.OnAddFuelSwitch(null, player, null));
        Assert.True(oven.OnInteract(player));
        Scene.Pump();
        Assert.Equal((1, 1f, 4f, 1f), (smelter.GetQueueSize(), smelter.GetFuel(), fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), oven.GetFuel()));
        Assert.Equal(0, player.GetInventory().NrOfItems());
    }

    [Fact]
    public void QuickStackKeyMovesKnownItemsIntoNearbyChests()
    {
        var player = PlayerNearChests();
        var inv = player.GetInventory();
        // The 5 off the hotbar can be stacked; the 3 in hotbar row 0 must stay.
        Put(inv, Wood, 5, 0, 1);
        Put(inv, Wood, 3, 0, 0);
        var sword = Scene.Give(player, Scene.Item("StackSword", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon));
        player.EquipItem(sword);
        var chest = Scene.Chest(5f, Wood, 1);
        chest.GetInventory().AddItem(sword.Clone());
        var far = Scene.Chest(15f, Wood, 1);

        Chat.instance = new GameObject("Chat").AddComponent<Chat>();
        // While chat has focus, holding G moves nothing, so the chest keeps its 1.
        Chat.instance.m_focused = true;
        Input.Hold(KeyCode.G, true);
        Scene.RunFor(1f);
        Input.Hold(KeyCode.G, false);
        Assert.Equal(1, chest.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));

        Chat.instance.m_focused = false;
        Input.Hold(KeyCode.G, true);
        Scene.RunFor(1f);
        Input.Hold(KeyCode.G, false);
        // 1 plus the 5 off the hotbar gives 6. The far chest at 15 m is out of range, and the
        // equipped sword stays although the chest holds one of its kind.
        Assert.Equal(6, chest.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));
        Assert.Equal(1, far.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));
        Assert.Equal(new[] { 3, 1 }, inv.GetAllItems().ConvertAll(i => i.m_stack));
        Assert.Equal("Quick-stacked 5 items", Scene.LastMessage);

        // Only hotbar and equipped items remain, so a second run finds nothing.
        NearbyChests.QuickStack();
        Scene.RunFor(1f);
        Assert.Equal("Nothing to quick-stack", Scene.LastMessage);
        player.transform.position += new Vector3(100f, 0f, 0f);
        // 100 m away no chest is in range, and this message is read at once, without running
        // frames.
        NearbyChests.QuickStack();
        Assert.Equal("No chests nearby", Scene.LastMessage);
    }

    [Fact]
    public void TrashAndQuickStackButtons()
    {
        var player = PlayerNearChests();
        var gui = Scene.Gui();
        var trash = gui.m_player.Find("Alvelia_Trash").GetComponent<UnityEngine.UI.Button>();
        var quickStack = gui.m_player.Find("Alvelia_QuickStack").GetComponent<UnityEngine.UI.Button>();
        Assert.Equal(("Trash", "Quick Stack"), (trash.GetComponentInChildren<TMPro.TMP_Text>().text, quickStack.GetComponentInChildren<TMPro.TMP_Text>().text));
        Scene.With(Trash.Enabled, false, () =>
        {
            Frames.Run();
            Assert.False(trash.gameObject.activeSelf);
            Assert.True(quickStack.gameObject.activeSelf);
        });
        Frames.Run();
        Assert.True(trash.gameObject.activeSelf);

        trash.onClick.Invoke();
        Assert.Equal("Pick up an item first, then click Trash", Scene.LastMessage);
        var stack = Put(player.GetInventory(), Wood, 20, 0, 1);
        // Dragging 5 of the 20 means Trash removes only those 5, so 15 stay in the slot.
        gui.SetupDragItem(stack, player.GetInventory(), 5);
        trash.onClick.Invoke();
        Assert.Equal(15, stack.m_stack);
        Assert.Equal("Deleted 5x $item_chestwood", Scene.LastMessage);
        var key = Scene.Give(player, Stone, 1);
        // Made a quest item, the key survives Trash.
        key.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_key", m_questItem = true };
        gui.SetupDragItem(key, player.GetInventory(), 1);
        trash.onClick.Invoke();
        Assert.True(player.GetInventory().ContainsItem(key));

        // A closed chest that another player owns is handed over before it is filled.
        var theirs = Scene.Chest(3f, Wood, 1);
        // me + 1 is an id other than the local one. Acting as it lets the owner check in the
        // chest's request RPC pass, so the chest is handed to the local player before the stack is
        // moved.
        var (me, server) = (ZNet.GetUID(), ZNet.instance.IsServer());
        theirs.m_nview.GetZDO().SetOwner(me + 1);
        quickStack.onClick.Invoke();
        Scene.ActAs(server, me + 1);
        Scene.Pump();
        Scene.ActAs(server, me);
        Scene.RunFor(1f);
        // 15 is what Trash left on the stack; 16 adds the chest's own one.
        Assert.Equal("Quick-stacked 15 items", Scene.LastMessage);
        Assert.Equal(16, Scene.Saved(theirs).CountItems(Wood.m_itemData.m_shared.m_name));
    }
}
