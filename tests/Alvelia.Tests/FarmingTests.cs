/*
 * Tests the plugin's farming features: grow time halved with a countdown in the hover text, crop
 * placement ghosts snapped to a grid spaced from planted crops, and berries, mushrooms and thistle
 * turned into cultivator saplings whose grown bushes yield three times as much. Planted builds a
 * bare networked crop with a 0.5 m grow radius and a 0.2 m collider, the two sizes the snapping
 * spacing is built from.
 */
using System.Collections.Generic;
using Alvelia.Features;
using UnityEngine;
using Xunit;

namespace Alvelia.Tests;

[Collection("plugin")]
public class FarmingTests
{
    public FarmingTests(PluginFixture plugin) { }

    private static Plant Planted(Vector3 at, float growTime = 10f)
    {
        var go = new GameObject("sapling_turnip");
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = 0.2f;
        var plant = go.AddComponent<Plant>();
        (plant.m_growTime, plant.m_growRadius) = (growTime, 0.5f);
        return plant;
    }

    [Fact]
    public void PlantsGrowTwiceAsFastAndShowTheirTimer()
    {
        Scene.LocalPlayer();
        // 7450 s halved is 3725 s, or 1 h 2 m 5 s. Once hours show the seconds are dropped, while
        // 250 halves to 125 s, shown as 2m 5s.
        var plant = Planted(Vector3.zero, 7450f);
        Assert.Equal(3725f, plant.GetGrowTime());
        Assert.EndsWith("Fully grown in 1h 2m</color>", plant.GetHoverText());
        plant.m_growTime = 250f;
        Assert.EndsWith("Fully grown in 2m 5s</color>", plant.GetHoverText());
        plant.m_growTime = 50f;
        Assert.EndsWith("Fully grown in 25s</color>", plant.GetHoverText());
        // Thirty seconds on, more than the 25 s left, the countdown gives way to the ready text.
        ZNet.instance.m_netTime += 30.0;
        Assert.EndsWith("Ready to grow</color>", plant.GetHoverText());
        plant.m_status = Plant.Status.NoSun;
        // Only a healthy plant shows the colored timer.
        Assert.DoesNotContain("<color", plant.GetHoverText());
        Scene.With(Farming.GrowEnabled, false, () => Assert.Equal(50f, plant.GetGrowTime()));
    }

    [Fact]
    public void GhostSnapsToTheCropsGrid()
    {
        var player = Scene.LocalPlayer();
        var origin = player.transform.position;
        var field = new GameObject("Heightmap").AddComponent<Heightmap>();
        field.transform.position = origin + new Vector3(0f, 2f, 0f);
        field.m_cultivated = true;
        Planted(origin);
        ZNetView.m_forceDisableInit = true;
        var ghost = Planted(origin).gameObject;
        ZNetView.m_forceDisableInit = false;
        ghost.AddComponent<Piece>().m_cultivatedGroundOnly = true;
        player.m_placementGhost = ghost;
        void Place(float x, float z, Vector3 expected)
        {
            ghost.transform.position = origin + new Vector3(x, 0.3f, z);
            player.UpdatePlacementGhost(false);
            Assert.InRange((ghost.transform.position - origin - expected).magnitude, 0f, 0.01f);
        }

        // Spacing is 0.5 grow radius + 0.2 footprint + 0.05 margin.
        Place(1.6f, 0.7f, new Vector3(1.5f, 2f, 0.75f));
        // 1.6 and 0.7 round to cells 2 and 1 of 0.75 m, giving x 1.5 and z 0.75, and the height
        // drops onto the heightmap at y 2.
        Assert.Equal((Player.PlacementStatus.Valid, true), (player.m_placementStatus, player.m_placementGhostValid));
        // 0.3 and 0.2 snap to the origin cell, where the first crop already stands, so the ghost
        // is refused for lack of space.
        Place(0.3f, 0.2f, new Vector3(0f, 2f, 0f));
        Assert.Equal((Player.PlacementStatus.MoreSpace, false), (player.m_placementStatus, player.m_placementGhostValid));
        field.m_cultivated = false;
        Place(1.6f, 0.7f, new Vector3(1.5f, 2f, 0.75f));
        Assert.Equal(Player.PlacementStatus.NeedCultivated, player.m_placementStatus);
        field.m_cultivated = true;
        // At 5 m off there is no snapping at all, height included.
        Place(5f, 0f, new Vector3(5f, 0.3f, 0f));
        // Holding Left Alt turns snapping off; the finally releases it so later tests don't start
        // with the key held.
        Input.Hold(KeyCode.LeftAlt, true);
        try { Place(1.6f, 0.7f, new Vector3(1.6f, 0.3f, 0.7f)); }
        finally { Input.Hold(KeyCode.LeftAlt, false); }
    }

    [Fact]
    public void BerriesMushroomsAndFlowersBecomePlantable()
    {
        Scene.LocalPlayer();
        var carrot = Scene.Prefab("sapling_carrot", typeof(ZNetView), typeof(Piece), typeof(Plant));
        var carrotLook = new GameObject("healthy");
        carrotLook.transform.SetParent(carrot.transform);
        carrot.GetComponent<Plant>().m_healthy = carrotLook;
        var prefabs = new List<GameObject> { carrot };
        var plants = new[] { ("Raspberry", "RaspberryBush"), ("Blueberries", "BlueberryBush"), ("Cloudberry", "CloudberryBush"), ("Mushroom", "Pickable_Mushroom"), ("MushroomYellow", "Pickable_Mushroom_yellow"), ("MushroomBlue", "Pickable_Mushroom_blue"), ("Thistle", "Pickable_Thistle") };
        foreach (var (item, grown) in plants)
        {
            var drop = Scene.Item(item, 50);
            var bush = Scene.Prefab(grown, typeof(ZNetView), typeof(Pickable), typeof(LODGroup));
            // The part hidden when picked; a mushroom is nothing else.
            if (item != "Mushroom") bush.AddComponent<MeshRenderer>();
            var picked = new GameObject("picked", typeof(MeshRenderer));
            picked.transform.SetParent(bush.transform);
            bush.GetComponent<Pickable>().m_hideWhenPicked = picked;
            (bush.GetComponent<Pickable>().m_itemPrefab, bush.GetComponent<Pickable>().m_amount, bush.GetComponent<Pickable>().m_respawnTimeMinutes) = (drop.gameObject, 2, 60f);
            prefabs.AddRange(new[] { drop.gameObject, bush });
        }
        var cultivator = Scene.Item("Cultivator", 1, ItemDrop.ItemData.ItemType.Tool);
        cultivator.m_itemData.m_shared.m_buildPieces = Scene.Prefab("_CultivatorPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        var go = new GameObject("_ZNetScene");
        // The object stays inactive while the component is added, so ZNetScene's Awake runs only
        // at SetActive(true), after m_prefabs is filled.
        go.SetActive(false);
        var scene = go.AddComponent<ZNetScene>();
        scene.m_prefabs = prefabs;
        go.SetActive(true);
        ObjectDB.instance.Awake();

        // Dandelion is not among the seven pairs, so its bush prefab is missing and it is skipped
        // with this log line.
        Assert.Contains("skipping Dandelion (missing Pickable_Dandelion)", PluginFixture.Log);
        var sapling = scene.GetPrefab("Hearthbound_sapling_raspberry");
        Assert.Equal(7, prefabs.FindAll(p => p.name.StartsWith("Hearthbound_sapling_")).Count);
        Assert.Equal(7, cultivator.m_itemData.m_shared.m_buildPieces.m_pieces.Count);
        var cost = Assert.Single(sapling.GetComponent<Piece>().m_resources);
        Assert.Equal(("Raspberry", 1, true), (cost.m_resItem.name, cost.m_amount, cost.m_recover));
        var plant = sapling.GetComponent<Plant>();
        Assert.Equal("RaspberryBush", Assert.Single(plant.m_grownPrefabs).name);
        // The sapling's look is a copy of the bush at 0.8 scale, without its Pickable and with the
        // picked part hidden.
        Assert.Equal(Vector3.one * 0.8f, plant.m_healthy.transform.localScale);
        Assert.Null(plant.m_healthy.GetComponent<Pickable>());
        Assert.NotNull(plant.m_healthy.GetComponent<LODGroup>());
        Assert.False(plant.m_healthy.transform.Find("picked").gameObject.activeSelf);
        // The mushroom keeps its picked part showing, since that part is all there is of it.
        Assert.True(scene.GetPrefab("Hearthbound_sapling_mushroom").GetComponent<Plant>().m_healthy.transform.Find("picked").gameObject.activeSelf);
        // The carrot sapling's own look is left as it was.
        Assert.Same(carrotLook, carrot.GetComponent<Plant>().m_healthy);

        // Grown from a sapling it gives three times its amount; a wild bush gives its own.
        var bushPrefab = plant.m_grownPrefabs[0].GetComponent<Pickable>();
        var grownBush = Object.Instantiate(sapling).GetComponent<Plant>().Grow().GetComponent<Pickable>();
        var wildBush = Object.Instantiate(bushPrefab.gameObject).GetComponent<Pickable>();
        // Clearing s_instances leaves only the two drops below to count.
        ItemDrop.s_instances.Clear();
        grownBush.RPC_Pick(0L, 0);
        wildBush.RPC_Pick(0L, 0);
        Assert.Equal(new[] { 6, 2 }, ItemDrop.s_instances.ConvertAll(d => d.m_itemData.m_stack));
        // The tripling happens on picking; the grown bush's m_amount stays 2.
        Assert.Equal(2, grownBush.m_amount);
    }
}
