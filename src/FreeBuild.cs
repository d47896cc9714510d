/*
 * Decides from the configured mode which pieces are free, then patches building so that material
 * checks pass for them, the material charge is skipped when one is placed, and the placed piece is
 * marked so DropResources does nothing for it. A static flag links the patches: the TryPlacePiece
 * prefix sets it, the SetCreator postfix reads it to write the mark, the ConsumeResources prefix
 * clears it while skipping the charge, and the UpdatePlacement finalizer resets it. The mark lives
 * in the piece's ZDO, so it is read back from there whenever drops happen.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features;

/// <summary>
/// Pieces built in a chosen group cost nothing: no resources taken, and the marker on
/// the placed piece means no materials come back when it is removed or destroyed. Plants, feast
/// tables and item pieces are never free, since they could be turned into items for free.
/// </summary>
public static class FreeBuild
{
    private const string Section = "20 - Free Building";

    public static Setting<FreeBuildMode> Mode = null!;

    /// <summary>
    /// One flag shared by all patches, not kept per player.
    /// </summary>
    private static bool _placingFree;

    public static void Init(ConfigFile cfg)
    {
        Mode = ConfigSync.Bind(cfg, Section, "Free Building", FreeBuildMode.Off,
            "Which pieces cost nothing to build. StructuresOnly = walls, floors, roofs, beams, stairs (workbench and stonecutter building tabs). StructuresAndFurniture = plus the furniture tab. Everything = all pieces. Pieces built for free never drop materials when removed or destroyed. Plants, feast tables and items placed as pieces are never free, since they could be turned into items.");
    }

    public static bool IsFree(Piece piece)
    {
        var mode = Mode.Value;
        if (mode == FreeBuildMode.Off || piece == null) return false;
        // Component checks come before the category, so a plant or item piece is never free even
        // in a building tab.
        if (piece.GetComponent<Plant>() || piece.GetComponent<Pickable>() || piece.GetComponent<Feast>() || piece.GetComponent<ItemDrop>())
            return false;
        switch (piece.m_category)
        {
            case Piece.PieceCategory.Feasts:
                return false;
            case Piece.PieceCategory.BuildingWorkbench:
            case Piece.PieceCategory.BuildingStonecutter:
                return true;
            case Piece.PieceCategory.Furniture:
                // Compares by the enum's declared order, so furniture is free in
                // StructuresAndFurniture and any mode declared after it.
                return mode >= FreeBuildMode.StructuresAndFurniture;
            default:
                return mode == FreeBuildMode.Everything;
        }
    }

    /// <summary>
    /// Hashed once and used as the ZDO key of the mark.
    /// </summary>
    private static readonly int FreeFlag = "Hearthbound_free".GetStableHashCode();

    /// <summary>The stations and DLC are still checked, just the materials are free.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    private static class Requirements
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Acts only when the game already refused, and never for the IsKnown query.
            if (__result || mode == Player.RequirementMode.IsKnown || !IsFree(piece)) return;
            if (piece.m_craftingStation)
            {
                if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    // CanAlmostBuild only needs the station to be known; other modes need it in
                    // range unless the NoWorkbench global key is set.
                    if (!__instance.m_knownStations.ContainsKey(piece.m_craftingStation.m_name)) return;
                }
                else if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)
                         && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                    return;
            }
            // Only missing materials are overridden; a missing DLC still blocks.
            if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static class PlacementScope
    {
        /// <summary>
        /// A finalizer runs even if UpdatePlacement throws, so the flag never stays set past that
        /// call.
        /// </summary>
        private static void Finalizer() => _placingFree = false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static class Place
    {
        private static void Prefix(Player __instance, Piece piece)
        {
            // With the game's no-cost cheat on, the flag stays false, so the piece is not marked
            // and keeps its drops.
            _placingFree = IsFree(piece) && !__instance.NoCostCheat();
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class Mark
    {
        private static void Postfix(Piece __instance)
        {
            if (!_placingFree) return;
            var zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
            // Without a network view or ZDO there is nowhere to store the mark.
            if (zdo == null) return;
            zdo.Set(FreeFlag, true);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    private static class NoCost
    {
        private static bool Prefix()
        {
            // Returning false skips the charge; clearing the flag limits this to one skipped
            // charge per placement.
            if (!_placingFree) return true;
            _placingFree = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Piece), "DropResources")]
    private static class NoDrops
    {
        private static bool Prefix(Piece __instance)
        {
            // Falls back to GetComponent when m_nview is not set; no ZDO means drops go ahead as
            // usual.
            var nv = __instance.m_nview != null ? __instance.m_nview : __instance.GetComponent<ZNetView>();
            var zdo = nv != null ? nv.GetZDO() : null;
            return zdo == null || !zdo.GetBool(FreeFlag);
        }
    }
}
