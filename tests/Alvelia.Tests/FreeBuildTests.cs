/*
 * Tests the free-build feature: pieces in chosen categories pass the build check without
 * materials, and copies placed that way drop nothing when removed. Piece makes a networked prefab
 * that costs 4 wood, with a given category and crafting station. The test steps through the
 * StructuresOnly, StructuresAndFurniture and Everything modes. Under StructuresOnly it also checks
 * several other rules: the station range still applies, the noworkbench global key lifts it,
 * DLC-tagged pieces stay blocked, and placing with the game's no-cost flag does not mark the
 * piece.
 */
using Alvelia.Features;
using UnityEngine;
using Xunit;
using Mode = Player.RequirementMode;

namespace Alvelia.Tests;

[Collection("plugin")]
public class FreeBuildTests
{
    private static readonly ItemDrop Wood = Scene.Item("FreeWood");
    /// <summary>
    /// Hashed key of the ZDO bool that marks a piece placed for free.
    /// </summary>
    private static readonly int FreeFlag = "Hearthbound_free".GetStableHashCode();

    public FreeBuildTests(PluginFixture plugin) { }

    private static Piece Piece(string name, Piece.PieceCategory category, CraftingStation station, params System.Type[] extra)
    {
        var piece = Scene.Prefab(name, typeof(ZNetView), typeof(Piece)).GetComponent<Piece>();
        foreach (var type in extra) piece.gameObject.AddComponent(type);
        (piece.m_category, piece.m_craftingStation) = (category, station);
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 4 } };
        return piece;
    }

    [Fact]
    public void ChosenPiecesCostNothingAndDropNothing()
    {
        var player = Scene.LocalPlayer();
        var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        bench.transform.position = player.transform.position;
        player.m_knownStations[bench.m_name] = 1;
        var wall = Piece("wood_wall", global::Piece.PieceCategory.BuildingWorkbench, bench);
        var chair = Piece("piece_chair", global::Piece.PieceCategory.Furniture, bench);
        var sign = Piece("sign", global::Piece.PieceCategory.Misc, null);
        var feast = Piece("feast", global::Piece.PieceCategory.Feasts, null, typeof(Feast));
        var feastTab = Piece("feast_tab", global::Piece.PieceCategory.Feasts, null);
        player.m_buildPieces = Scene.Prefab("_Hammer", typeof(PieceTable)).GetComponent<PieceTable>();
        player.m_buildPieces.m_pieces.Add(wall.gameObject);
        // With no wood and no free-build mode, the wall cannot be built.
        Assert.False(player.HaveRequirements(wall, Mode.CanBuild));

        Scene.With(FreeBuild.Mode, FreeBuildMode.StructuresOnly, () =>
        {
            Assert.True(player.HaveRequirements(wall, Mode.CanBuild));
            // Furniture is outside StructuresOnly, so the chair still needs its wood.
            Assert.False(player.HaveRequirements(chair, Mode.CanBuild));
            // Only the CanBuild check is relaxed; the IsKnown check still fails for the wall.
            Assert.False(player.HaveRequirements(wall, Mode.IsKnown));
            // The player holds 2 wood, less than the wall's 4. Placement can therefore succeed
            // only as a free build, and the count must still be 2 afterwards.
            Scene.Give(player, Wood, 2);
            // Cleared so that any item dropped by DropResources is the only ItemDrop instance.
            ItemDrop.s_instances.Clear();
            player.UpdatePlacement(true, 0.1f);
            var placed = Newest(wall);
            Assert.True(placed.m_nview.GetZDO().GetBool(FreeFlag));
            placed.DropResources();
            Assert.Empty(ItemDrop.s_instances);
            Assert.Equal(2, player.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));
            // A direct ConsumeResources call outside placement still takes wood, so 2 becomes 1.
            player.ConsumeResources(new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 1 } }, 1);
            Assert.Equal(1, player.GetInventory().CountItems(Wood.m_itemData.m_shared.m_name));

            // 100 units away, the bench is out of range, so the station requirement fails even in
            // free mode.
            bench.transform.position += new Vector3(100f, 0f, 0f);
            Assert.False(player.HaveRequirements(wall, Mode.CanBuild));
            ZoneSystem.instance.m_globalKeys.Add("noworkbench");
            Assert.True(player.HaveRequirements(wall, Mode.CanBuild));
            ZoneSystem.instance.m_globalKeys.Remove("noworkbench");
            bench.transform.position = player.transform.position;
            // A DLC-tagged piece is still refused. The tag is cleared afterwards because the wall
            // prefab is reused.
            wall.m_dlc = "Mistlands";
            Assert.False(player.HaveRequirements(wall, Mode.CanBuild));
            wall.m_dlc = "";

            // A piece placed with the game's no-cost flag is not marked free, so it drops its
            // resources as usual.
            player.m_noPlacementCost = true;
            player.UpdatePlacement(true, 0.1f);
            player.m_noPlacementCost = false;
            var cheat = Newest(wall);
            Assert.False(cheat.m_nview.GetZDO().GetBool(FreeFlag));
            cheat.DropResources();
            // Exactly one drop: s_instances was cleared earlier, and the free wall dropped
            // nothing.
            Assert.Single(ItemDrop.s_instances);
        });
        Scene.With(FreeBuild.Mode, FreeBuildMode.StructuresAndFurniture, () => Assert.True(player.HaveRequirements(chair, Mode.CanBuild)));
        Scene.With(FreeBuild.Mode, FreeBuildMode.Everything, () =>
        {
            Assert.True(player.HaveRequirements(sign, Mode.CanBuild));
            // Feasts stay paid even in Everything mode, whether the piece has a Feast component or
            // only the Feasts category.
            Assert.False(player.HaveRequirements(feast, Mode.CanBuild));
            Assert.False(player.HaveRequirements(feastTab, Mode.CanBuild));
        });
    }

    /// <summary>The copy of the piece placed last in the world.</summary>
    private static Piece Newest(Piece prefab)
    {
        ZNetView newest = null;
        // Placed copies carry the "(Clone)" suffix. Among them, the one whose ZDO uid has the
        // largest ID is chosen, and views that are already destroyed are skipped.
        foreach (var view in ZNetView.m_views.Values)
            if (view && view.name == prefab.name + "(Clone)" && (newest == null || view.GetZDO().m_uid.ID > newest.GetZDO().m_uid.ID))
                newest = view;
        return newest.GetComponent<Piece>();
    }
}
