/*
 * Changes crop farming through Harmony patches on the game's Plant, Pickable, Player, ZNetScene
 * and ObjectDB methods. It scales grow time, adds a countdown to the hover text, and snaps the
 * cultivator's placement ghost onto a grid measured from the nearest tracked plant or pickable. It
 * also adds cloned carrot saplings that grow into berry bushes, mushrooms and flowers. The Awake
 * patches on Plant and Pickable fill the shared Anchors set that the grid snap reads. Plants grown
 * from the added saplings get a ZDO flag, and the pick patch multiplies the harvest only for
 * objects that carry it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features
{
    // Grow time, a countdown shown for growing plants and plantings spread out on a grid sized for the crop.
    // Spacing is judged on the ground plane because the crop fits in the field, not a full sphere.
    public static class Farming
    {
        const string Section = "17 - Farming";

        public static Setting<bool> GrowEnabled;
        public static Setting<float> GrowTime;
        public static Setting<bool> ShowGrowTimer;
        public static Setting<bool> GridPlanting;
        public static Setting<float> GridMargin;
        /// <summary>
        /// Bound straight to the local config file, not through ConfigSync as the other settings
        /// are.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> GridToggleKey;

        public static Setting<bool> ExtraPlants;
        /// <summary>
        /// Read only once, when the saplings are first built, so changing it later has no effect
        /// until the next game start.
        /// </summary>
        public static Setting<int> ExtraPlantCost;
        public static Setting<int> ExtraHarvest;

        /// <summary>
        /// Assigned as the allowed biomes of every added sapling, in place of whatever the carrot
        /// template allows.
        /// </summary>
        const Heightmap.Biome AllowedBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

        /// <summary>
        /// MarkPlanted tells the added saplings apart by this prefix, so every clone name must
        /// start with it.
        /// </summary>
        const string SaplingPrefix = "Hearthbound_sapling_";
        /// <summary>
        /// ZDO key hashed once from the string. MarkPlanted sets it on objects grown from added
        /// saplings, and HarvestMultiplier reads it.
        /// </summary>
        static readonly int PlantedFlag = "Hearthbound_planted".GetStableHashCode();

        /// <summary>
        /// Each entry gives the key used in the clone name, the display label, the item prefab that
        /// pays for and gives the icon, and the grown prefab. Any entry whose item or grown prefab
        /// is missing is skipped with a warning.
        /// </summary>
        static readonly ExtraPlant[] Extras =
        {
            new ExtraPlant("raspberry", "Raspberry bush", "Raspberry", "RaspberryBush"),
            new ExtraPlant("blueberry", "Blueberry bush", "Blueberries", "BlueberryBush"),
            new ExtraPlant("cloudberry", "Cloudberry bush", "Cloudberry", "CloudberryBush"),
            new ExtraPlant("mushroom", "Mushroom", "Mushroom", "Pickable_Mushroom"),
            new ExtraPlant("mushroom_yellow", "Yellow mushroom", "MushroomYellow", "Pickable_Mushroom_yellow"),
            new ExtraPlant("mushroom_blue", "Blue mushroom", "MushroomBlue", "Pickable_Mushroom_blue"),
            new ExtraPlant("thistle", "Thistle", "Thistle", "Pickable_Thistle"),
            new ExtraPlant("dandelion", "Dandelion", "Dandelion", "Pickable_Dandelion")
        };

        // Kept alive so the clones keep their identity when the prefab list is rebuilt.
        static readonly List<GameObject> CreatedSaplings = new List<GameObject>();
        /// <summary>
        /// Inactive parent for the clones, created once and kept for the whole session.
        /// </summary>
        static GameObject _holder;
        /// <summary>
        /// Plants and pickables used as grid anchors and spacing checks. Only components whose
        /// ZNetView holds a ZDO are added. Destroyed ones become Unity-null and are pruned in
        /// GridSnap before each use.
        /// </summary>
        static readonly HashSet<Component> Anchors = new HashSet<Component>();
        /// <summary>
        /// Keyed by prefab name, so each prefab's colliders are measured once.
        /// </summary>
        static readonly Dictionary<string, float> ExtentCache = new Dictionary<string, float>();

        public static void Init(ConfigFile cfg)
        {
            GrowEnabled = ConfigSync.Bind(cfg, Section, "Grow Time Enabled", true, "Change how long planted crops and trees take to grow.");
            GrowTime = ConfigSync.Bind(cfg, Section, "Grow Time Multiplier", 0.5f, "Grow time. 1 = vanilla, 0.5 = twice as fast, 2 = twice as slow.", new AcceptableValueRange<float>(0.01f, 10f));
            ShowGrowTimer = ConfigSync.Bind(cfg, Section, "Show Grow Timer", true, "Hovering a growing plant shows how long until it is fully grown.");
            GridPlanting = ConfigSync.Bind(cfg, Section, "Grid Planting", true, "When planting near other plants, snap to a grid with exactly the spacing each crop needs to stay healthy, including its full-grown size.");
            GridMargin = ConfigSync.Bind(cfg, Section, "Grid Extra Spacing", 0.05f, "Extra distance added to the minimum spacing, in meters.", new AcceptableValueRange<float>(0f, 1f));
            GridToggleKey = cfg.Bind(Section, "Grid Hold To Disable", new KeyboardShortcut(KeyCode.LeftAlt), new ConfigDescription("Hold this key to place plants freely without the grid. Personal setting.", null, new ConfigurationManagerAttributes()));

            ExtraPlants = ConfigSync.Bind(cfg, Section, "Extra Plantables", true, "The cultivator can plant raspberries, blueberries, cloudberries, mushrooms, thistle and dandelions. Takes effect after restarting the game.");
            ExtraPlantCost = ConfigSync.Bind(cfg, Section, "Extra Plantables Cost", 1, "How many of the item one planting costs. Takes effect after restarting the game.", new AcceptableValueRange<int>(1, 20));
            ExtraHarvest = ConfigSync.Bind(cfg, Section, "Extra Plantables Harvest Multiplier", 3, "Harvests from planted berries, mushrooms and flowers give this many times the normal amount. Wild ones are unaffected.", new AcceptableValueRange<int>(1, 20));
        }

        /// <summary>
        /// True only when the object has a ZNetView and that view has a ZDO, which keeps objects
        /// without a network record out of Anchors.
        /// </summary>
        static bool IsReal(Component c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.GetZDO() != null;
        }

        // Farthest part of a prefab from its own center, using its colliders.
        static float Extent(GameObject go)
        {
            // Cached under the prefab name, so later calls for the same prefab skip the collider
            // walk.
            string key = Utils.GetPrefabName(go);
            if (ExtentCache.TryGetValue(key, out float cached)) return cached;

            float extent = MeasureExtent(go);
            ExtentCache[key] = extent;
            return extent;
        }

        static float MeasureExtent(GameObject go)
        {
            // Floor used when no solid collider is found.
            float extent = 0.1f;
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                // Triggers take up no physical space, so they do not count.
                if (col.isTrigger) continue;
                Vector3 s = col.transform.lossyScale;
                // Only the larger horizontal scale is used, because spacing is measured flat and
                // height does not matter.
                float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));

                Vector3 local = go.transform.InverseTransformPoint(col.transform.position);
                // Horizontal distance of the collider's transform from the root. Adding it to the
                // collider's own reach gives how far that part sticks out. For example, a sphere
                // of radius 0.5 at scale 2 sitting 0.3 off centre reaches 1.3.
                float offset = new Vector2(local.x, local.z).magnitude;

                float reach;
                // Spheres and capsules use their radius, and boxes use half their larger
                // horizontal side. Any other collider type falls back to 0.3 times the scale.
                if (col is SphereCollider sp) reach = sp.radius * scale;
                else if (col is CapsuleCollider cp) reach = cp.radius * scale;
                else if (col is BoxCollider bx) reach = Mathf.Max(bx.size.x * Mathf.Abs(s.x), bx.size.z * Mathf.Abs(s.z)) * 0.5f;
                else reach = 0.3f * scale;

                extent = Mathf.Max(extent, reach + offset);
            }
            return extent;
        }

        // Radius the crop occupies. Pickables do not collide, so use the bushes they grow into.
        static float Footprint(Component c)
        {
            // Takes the largest of the object's own extent and the extents of every grown prefab,
            // so a young plant is spaced for its full-grown size.
            float f = Extent(c.gameObject);
            if (c is Plant plant)
            {
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown != null) f = Mathf.Max(f, Extent(grown));
                }
            }
            return f;
        }

        static float GrowRadius(Component c)
        {
            // Pickables have no grow radius, so they demand no room of their own.
            return c is Plant p ? p.m_growRadius : 0f;
        }

        // Centre to centre distance both crops need to stay unaffected while the new one is still young.
        static float Spacing(Plant ghost, float ghostFootprint, Component other)
        {
            // Both directions are checked and the larger one wins. For example, ghost grow radius
            // 0.5 plus the other's footprint 0.4 gives 0.9, and the other's grow radius 0 plus the
            // ghost's footprint 0.6 gives 0.6. The result is 0.9 plus the margin, 0.05, for 0.95.
            return Mathf.Max(ghost.m_growRadius + Footprint(other), GrowRadius(other) + ghostFootprint) + GridMargin.Value;
        }

        static bool Near(Component a, Vector3 p)
        {
            // Cheap square bound of 8 m on x and z, checked before any real distance.
            return Mathf.Abs(a.transform.position.x - p.x) < 8f && Mathf.Abs(a.transform.position.z - p.z) < 8f;
        }

        static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // Wraps each grown prefab in a copy of the cultivator's sapling that produces it when the plant is done.
        static void CreateSaplings(List<GameObject> prefabs)
        {
            // The clones are built only on the first call. Later calls just put the existing
            // clones back into the given list.
            if (CreatedSaplings.Count == 0)
            {
                // The carrot sapling is the template. Without it nothing is built, and
                // AddToCultivator then finds nothing to add.
                GameObject sapling = Find(prefabs, "sapling_carrot");
                if (sapling == null)
                {
                    Plugin.Log.LogWarning("Extra plantables: sapling_carrot not found.");
                    return;
                }

                if (_holder == null)
                {
                    // Clones are parked here so they never get spawned into the world, the cultivator spawns them.
                    _holder = new GameObject("Alvelia_Prefabs");
                    // Objects created under an inactive parent do not get Awake called, so the
                    // clones stay dormant.
                    _holder.SetActive(false);
                    // Keeps the holder, and so the clones held in CreatedSaplings, through scene
                    // loads.
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }

                foreach (ExtraPlant plant in Extras)
                {
                    GameObject grown = Find(prefabs, plant.Grown);
                    ItemDrop item = Find(prefabs, plant.Item)?.GetComponent<ItemDrop>();
                    if (grown == null || item == null)
                    {
                        Plugin.Log.LogWarning("Extra plantables: skipping " + plant.Label + " (missing " + (grown == null ? plant.Grown : plant.Item) + ").");
                        continue;
                    }

                    GameObject clone = UnityEngine.Object.Instantiate(sapling, _holder.transform);
                    // Spawned copies keep this name with a suffix appended, so MarkPlanted's
                    // StartsWith check still matches.
                    clone.name = SaplingPrefix + plant.Key;

                    Piece piece = clone.GetComponent<Piece>();
                    piece.m_name = plant.Label;
                    piece.m_description = "Plant " + plant.Label.ToLower() + ". Grows into a harvestable " + plant.Label.ToLower() + ".";
                    piece.m_icon = item.m_itemData.GetIcon();
                    // One requirement only: the extra plant's own item, at the configured cost.
                    piece.m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = item, m_amount = ExtraPlantCost.Entry.Value, m_recover = true } };

                    Plant p = clone.GetComponent<Plant>();
                    p.m_name = plant.Label;
                    p.m_grownPrefabs = new GameObject[] { grown };
                    p.m_biome = AllowedBiomes;
                    // Fixed at 1 so every planted copy has the same size as the visuals built
                    // below.
                    p.m_minScale = 1f;
                    p.m_maxScale = 1f;
                    p.m_destroyIfCantGrow = false;
                    // Keeps the template's grow radius unless the grown prefab needs more. For
                    // example, a grown extent of 0.6 gives 0.85.
                    p.m_growRadius = Mathf.Max(p.m_growRadius, Extent(grown) + 0.25f);

                    ReplaceVisuals(p, grown);

                    CreatedSaplings.Add(clone);
                    Plugin.Log.LogInfo("Extra plantable ready: " + plant.Label);
                }
            }

            foreach (GameObject clone in CreatedSaplings)
            {
                // Contains keeps repeated calls from adding duplicates to the list.
                if (!prefabs.Contains(clone)) prefabs.Add(clone);
            }
        }

        // Show the finished crop itself, shrunk to a starting size.
        static void ReplaceVisuals(Plant plant, GameObject grown)
        {
            // Removes the carrot's own models before adding copies of the grown crop.
            foreach (GameObject visual in new GameObject[] { plant.m_healthy, plant.m_unhealthy, plant.m_healthyGrown, plant.m_unhealthyGrown })
            {
                if (visual != null) UnityEngine.Object.DestroyImmediate(visual);
            }

            // Bushes that regrow start larger than one-time pickables.
            Pickable pickable = grown.GetComponent<Pickable>();
            // A pickable with a respawn time regrows, like a bush, and starts at 0.8. One-time
            // pickables start at 0.6.
            float scale = pickable != null && pickable.m_respawnTimeMinutes > 0f ? 0.8f : 0.6f;

            plant.m_healthy = MakeVisual(grown, plant.transform, scale, "healthy");
            // Unhealthy is slightly smaller: 0.68 for bushes and 0.51 for one-time pickables.
            plant.m_unhealthy = MakeVisual(grown, plant.transform, scale * 0.85f, "unhealthy");
            // Only the two young visuals are rebuilt. The grown slots are cleared because their
            // objects were destroyed above.
            plant.m_healthyGrown = null;
            plant.m_unhealthyGrown = null;
        }

        static GameObject MakeVisual(GameObject grown, Transform parent, float scale, string name)
        {
            // The copy keeps the grown prefab's child names, which lets the path found below be
            // looked up again inside the copy.
            GameObject visual = UnityEngine.Object.Instantiate(grown, parent);
            visual.name = name;
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one * scale;

            Pickable pickable = grown.GetComponent<Pickable>();
            // Skipped when the hidden part is the grown root itself, since hiding it would hide
            // the whole copy.
            if (pickable != null && pickable.m_hideWhenPicked != null && pickable.m_hideWhenPicked != grown)
            {
                // Hide the part that disappears when picked, unless nothing else would be left to show.
                string path = PathFrom(grown.transform, pickable.m_hideWhenPicked.transform);
                Transform empty = path == null ? null : visual.transform.Find(path);
                if (empty != null)
                {
                    empty.gameObject.SetActive(false);
                    // The copy sits under an inactive holder, so each renderer's parts are checked up to the copy.
                    if (!Array.Exists(visual.GetComponentsInChildren<Renderer>(true), r => ShownIn(r.transform, visual.transform)))
                    {
                        // Turned back on if hiding it would leave no renderer showing.
                        empty.gameObject.SetActive(true);
                    }
                }
            }

            Strip(visual);
            return visual;
        }

        /// <summary>
        /// Walks up from t and checks activeSelf on each step until it reaches root.
        /// activeInHierarchy would report false for everything here because of the inactive holder.
        /// </summary>
        static bool ShownIn(Transform t, Transform root) => t == root || (t.gameObject.activeSelf && ShownIn(t.parent, root));

        /// <summary>
        /// Collects names from target upward and reverses them once root is reached. It returns
        /// null if root is never met.
        /// </summary>
        static string PathFrom(Transform root, Transform target)
        {
            List<string> parts = new List<string>();
            for (Transform t = target; t != null; t = t.parent)
            {
                if (t == root)
                {
                    parts.Reverse();
                    return string.Join("/", parts);
                }
                parts.Add(t.name);
            }
            return null;
        }

        // Keeps transforms, meshes, renderers and LOD groups and drops the rest. Nested behaviours can need a few passes.
        static void Strip(GameObject go)
        {
            // Unity will not destroy a component that another one still requires, so repeated
            // passes clear such chains. ZNetView is left to the second loop, which removes
            // everything outside the kept types.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb is ZNetView) continue;
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }

            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                // Entries destroyed earlier in this loop compare equal to null and are skipped.
                if (c == null) continue;
                if (c is Transform || c is MeshFilter || c is Renderer || c is LODGroup) continue;
                UnityEngine.Object.DestroyImmediate(c);
            }
        }

        static void AddToCultivator()
        {
            // Both the ZNetScene and ObjectDB patches call this, so whichever runs second finds
            // both the saplings and the cultivator.
            if (CreatedSaplings.Count == 0 || ObjectDB.instance == null) return;

            ItemDrop cultivator = ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>();
            PieceTable table = cultivator?.m_itemData.m_shared.m_buildPieces;
            if (table == null) return;

            foreach (GameObject clone in CreatedSaplings)
            {
                // Contains prevents duplicate entries, since this runs from two patches and on
                // each load.
                if (!table.m_pieces.Contains(clone)) table.m_pieces.Add(clone);
            }
        }

        static GameObject Find(List<GameObject> prefabs, string name)
        {
            // Exact name match. It returns the first hit, or null if there is none.
            return prefabs.Find(p => p != null && p.name == name);
        }

        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        static class GrowTimePatch
        {
            static void Postfix(ref float __result)
            {
                // For example, a vanilla 3000 s becomes 1500 s at 0.5. The countdown below calls
                // GetGrowTime, so it shows the scaled time too.
                if (GrowEnabled.Value) __result *= GrowTime.Value;
            }
        }

        [HarmonyPatch(typeof(Plant), "GetHoverText")]
        static class GrowTimer
        {
            static void Postfix(Plant __instance, ref string __result)
            {
                // Needs a valid network view, because the remaining time comes from the planted
                // object's own data.
                if (!ShowGrowTimer.Value || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                if (__instance.GetStatus() != Plant.Status.Healthy) return;

                // Remaining seconds against the scaled grow time. Zero or less shows "Ready to
                // grow".
                double left = __instance.GetGrowTime() - __instance.TimeSincePlanted();
                __result += left > 0 ? "\n<color=#9fd48a>Fully grown in " + FormatTime(left) + "</color>" : "\n<color=#9fd48a>Ready to grow</color>";
            }

            static string FormatTime(double seconds)
            {
                // Rounded up, so 0.2 s shows as 1s. For example, 3725 s gives "1h 2m" and 125 s
                // gives "2m 5s".
                int s = Mathf.CeilToInt((float)seconds);
                if (s >= 3600) return (s / 3600) + "h " + (s % 3600) / 60 + "m";
                if (s >= 60) return (s / 60) + "m " + (s % 60) + "s";
                return s + "s";
            }
        }

        [HarmonyPatch(typeof(Plant), "Awake")]
        static class TrackPlant
        {
            static void Postfix(Plant __instance)
            {
                if (IsReal(__instance)) Anchors.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Pickable), "Awake")]
        static class TrackPickable
        {
            static void Postfix(Pickable __instance)
            {
                if (IsReal(__instance)) Anchors.Add(__instance);
            }
        }

        // Runs right after the game has moved the ghost.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static class GridSnap
        {
            static void Postfix(Player __instance)
            {
                GameObject ghost = __instance.m_placementGhost;
                if (!GridPlanting.Value || ghost == null || !ghost.activeSelf) return;
                // While the key is held, the ghost stays where the game put it, along with the
                // game's own status.
                if (GridToggleKey.Value.IsPressed()) return;

                Plant plant = ghost.GetComponent<Plant>();
                Piece piece = ghost.GetComponent<Piece>();
                // Only pieces with a Plant component, meaning plantings, are snapped.
                if (plant == null || piece == null) return;

                // Only act when the ghost is valid or was rejected for a reason the snap checks again itself.
                Player.PlacementStatus status = __instance.m_placementStatus;
                // Other rejections are left as the game set them. NeedCultivated and MoreSpace are
                // computed again below for the snapped position.
                if (status != Player.PlacementStatus.Valid && status != Player.PlacementStatus.NeedCultivated && status != Player.PlacementStatus.MoreSpace) return;

                Vector3 raw = ghost.transform.position;
                float ghostFootprint = Footprint(plant);

                // Removes destroyed anchors before they are dereferenced.
                Anchors.RemoveWhere(a => a == null);

                Component neighbour = null;
                float spacing = 0f;
                float nearest = float.MaxValue;
                // Picks the closest anchor that lies within three times its own spacing. If
                // nothing is that close, placement stays free.
                foreach (Component a in Anchors)
                {
                    if (!Near(a, raw)) continue;
                    float s = Spacing(plant, ghostFootprint, a);
                    float d = FlatDistance(a.transform.position, raw);
                    if (d >= s * 3f || d >= nearest) continue;
                    nearest = d;
                    neighbour = a;
                    spacing = s;
                }
                if (neighbour == null) return;

                Vector3 np = neighbour.transform.position;
                // Rounds the offset from the neighbour to whole multiples of the spacing on x and
                // z separately. For example, neighbour x 10, ghost x 11.3 and spacing 0.95 give
                // 1.37, which rounds to 1, so the ghost lands at 10.95.
                Vector3 snapped = new Vector3(
                    np.x + Mathf.Round((raw.x - np.x) / spacing) * spacing,
                    raw.y,
                    np.z + Mathf.Round((raw.z - np.z) / spacing) * spacing);
                // After the horizontal move, the ghost is dropped onto the ground height at the
                // new point.
                snapped.y = ZoneSystem.instance.GetGroundHeight(snapped);
                ghost.transform.position = snapped;

                // The status is rebuilt from scratch here and replaces the game's result.
                Player.PlacementStatus result = Player.PlacementStatus.Valid;
                if (piece.m_cultivatedGroundOnly)
                {
                    Heightmap hmap = Heightmap.FindHeightmap(snapped);
                    if (hmap == null || !hmap.IsCultivated(snapped)) result = Player.PlacementStatus.NeedCultivated;
                }

                // Rejects a ghost only when it is closer than the base spacing minus 0.01. The
                // extra margin therefore spaces the grid out without rejecting neighbours planted
                // without it.
                float tolerance = GridMargin.Value + 0.01f;
                // Every nearby anchor is checked, not just the grid neighbour, since each pair can
                // need a different spacing.
                foreach (Component a in Anchors)
                {
                    if (!Near(a, snapped)) continue;
                    if (FlatDistance(a.transform.position, snapped) >= Spacing(plant, ghostFootprint, a) - tolerance) continue;
                    result = Player.PlacementStatus.MoreSpace;
                    break;
                }

                __instance.m_placementStatus = result;
                // Keeps the ghost's valid look in step with the status written above.
                __instance.SetPlacementGhostValid(result == Player.PlacementStatus.Valid);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Register
        {
            static void Prefix(ZNetScene __instance)
            {
                // Read at scene start, which is why the setting needs a restart.
                if (!ExtraPlants.Entry.Value) return;
                try
                {
                    // Runs before ZNetScene's own Awake, so the clones are already in m_prefabs
                    // when that method reads the list.
                    CreateSaplings(__instance.m_prefabs);
                }
                catch (Exception e)
                {
                    // A failure only logs. The game goes on without the extra plantables.
                    Plugin.Log.LogError("Extra plantables failed: " + e);
                }
            }

            // ObjectDB may already be loaded, so the cultivator is filled here as well.
            static void Postfix()
            {
                AddToCultivator();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class AddOnObjectDb
        {
            static void Postfix()
            {
                AddToCultivator();
            }
        }

        [HarmonyPatch(typeof(Plant), "Grow")]
        static class MarkPlanted
        {
            static void Postfix(Plant __instance, GameObject __result)
            {
                // Only objects grown from the added saplings are marked, so wild pickables keep
                // normal harvests.
                if (__result == null || !__instance.name.StartsWith(SaplingPrefix)) return;
                ZDO zdo = __result.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) return;
                // Stored in the ZDO, so the mark stays with the object's network data.
                zdo.Set(PlantedFlag, true);
            }
        }

        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        static class HarvestMultiplier
        {
            static void Prefix(Pickable __instance, out int __state)
            {
                // -1 tells the Finalizer that nothing was changed.
                __state = -1;
                ZDO zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(PlantedFlag, false)) return;

                __state = __instance.m_amount;
                // For example, an amount of 1 with a multiplier of 3 gives 3 for this pick only.
                __instance.m_amount *= ExtraHarvest.Value;
            }

            /// <summary>
            /// Runs even if RPC_Pick throws. It restores the original amount so the multiplier does
            /// not compound on later picks.
            /// </summary>
            static void Finalizer(Pickable __instance, int __state)
            {
                if (__state >= 0) __instance.m_amount = __state;
            }
        }

        sealed class ExtraPlant
        {
            public string Key;
            public string Label;
            public string Item;
            public string Grown;

            public ExtraPlant(string key, string label, string item, string grown)
            {
                Key = key;
                Label = label;
                Item = item;
                Grown = grown;
            }
        }
    }
}
