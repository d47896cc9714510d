using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Alvelia.Tests;

/// <summary>Builds the game objects the tests run the plug-in against, as the game sets them up.</summary>
internal static class Scene
{
    private static GameObject _prefabs;
    private static readonly Dictionary<Type, MonoBehaviour> Singles = new();
    private static int _players;

    /// <summary>A new network session (ZNet.Awake) with this process as the server or a client.</summary>
    public static ZNet NewSession(bool server = true, long uid = 1)
    {
        if (ZNet.instance) Object.Destroy(ZNet.instance.gameObject);
        ZNet.m_sessionID = uid;
        var go = new GameObject("_NetScene");
        go.SetActive(false);
        var net = go.AddComponent<ZNet>();
        net.m_isServer = server;
        go.SetActive(true);
        return net;
    }

    /// <summary>Acts as another peer: the process's role and id change, its objects stay.</summary>
    public static void ActAs(bool server, long uid)
    {
        ZNet.instance.m_isServer = server;
        ZNet.m_sessionID = uid;
    }

    public static void Pump() => ZRoutedRpc.instance.Pump();

    /// <summary>Runs frames of 1/60 s for the given game time, letting other threads deliver between them.</summary>
    public static void RunFor(float seconds, int sleepMs = 0)
    {
        for (float t = 0; t < seconds; t += 1f / 60f)
        {
            Frames.Run(1f / 60f);
            if (sleepMs > 0) System.Threading.Thread.Sleep(sleepMs);
        }
    }

    /// <summary>A singleton of the game's, made once and kept.</summary>
    public static T Single<T>() where T : MonoBehaviour
    {
        Single(typeof(T));
        return (T)Singles[typeof(T)];
    }

    /// <summary>A prefab: it sits under an inactive holder, so nothing on it wakes.</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        if (!_prefabs)
        {
            _prefabs = new GameObject("_Prefabs");
            _prefabs.SetActive(false);
        }
        var go = new GameObject(name, Array.FindAll(components, typeof(Transform).IsAssignableFrom));
        go.transform.SetParent(_prefabs.transform);
        foreach (var type in components)
            if (!typeof(Transform).IsAssignableFrom(type)) go.AddComponent(type);
        return go;
    }

    /// <summary>The local player, new for each test, in a world with the game's singletons.</summary>
    public static Player LocalPlayer()
    {
        foreach (var single in new[] { typeof(Game), typeof(MessageHud), typeof(ZoneSystem), typeof(DLCMan), typeof(EnvMan) })
            Single(single);
        if (!ZNet.instance) NewSession();
        if (Player.m_localPlayer) Object.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = NewPlayer();
        // Each test's player stands far from the others' chests and crops.
        Player.m_localPlayer.transform.position = new Vector3(1000f * ++_players, 0f, 0f);
        return Player.m_localPlayer;
    }

    public static Player NewPlayer() => Networked<Player>("Player");

    /// <summary>A networked object of the game: a GameObject with a ZNetView (and so a ZDO) and the component.</summary>
    public static T Networked<T>(string name = null) where T : Component
    {
        if (!ZNet.instance) NewSession();
        var go = new GameObject(name ?? typeof(T).Name);
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    /// <summary>Gives the player an item of the prefab and returns it.</summary>
    public static ItemDrop.ItemData Give(Humanoid who, ItemDrop prefab, int stack = 1)
    {
        return Give(who.GetInventory(), prefab, stack);
    }

    public static string LastMessage => MessageHud.instance.m_messages[^1];

    /// <summary>A built chest near the local player, holding the items given.</summary>
    public static Container Chest(float distance, ItemDrop item = null, int amount = 0, params Type[] extra)
    {
        var go = new GameObject("piece_chest_wood");
        go.transform.position = Player.m_localPlayer.transform.position + new Vector3(distance, 0f, 0f);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        foreach (var type in extra) go.AddComponent(type);
        var chest = go.AddComponent<Container>();
        if (item) Give(chest.GetInventory(), item, amount);
        return chest;
    }

    /// <summary>What the chest's owner saved of it: the items in its ZDO.</summary>
    public static Inventory Saved(Container chest)
    {
        var saved = new Inventory("Saved", null, 8, 4);
        saved.Load(new ZPackage(Convert.FromBase64String(chest.m_nview.GetZDO().GetString(ZDOVars.s_items))));
        return saved;
    }

    public static ItemDrop.ItemData Give(Inventory inventory, ItemDrop prefab, int stack)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = stack;
        inventory.AddItem(item);
        return item;
    }

    /// <summary>The inventory window, with its take-all button and its two grids.</summary>
    public static InventoryGui Gui()
    {
        if (InventoryGui.instance) return InventoryGui.instance;
        var go = new GameObject("InventoryGui");
        go.SetActive(false);
        var gui = go.AddComponent<InventoryGui>();
        gui.m_player = (RectTransform)new GameObject("Player", typeof(RectTransform)).transform;
        gui.m_player.SetParent(go.transform);
        var takeAll = new GameObject("TakeAll", typeof(RectTransform));
        takeAll.transform.SetParent(go.transform);
        ((RectTransform)takeAll.transform).sizeDelta = new Vector2(100f, 30f);
        gui.m_takeAllButton = takeAll.AddComponent<UnityEngine.UI.Button>();
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(takeAll.transform);
        label.AddComponent<TMPro.TextMeshProUGUI>().text = "Take all";
        gui.m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        gui.m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        go.SetActive(true);
        return gui;
    }

    /// <summary>Runs the body with the setting at the value, then puts the setting back.</summary>
    public static void With<T>(Alvelia.Core.Setting<T> setting, T value, Action body)
    {
        var old = setting.Entry.Value;
        setting.Entry.Value = value;
        try { body(); }
        finally { setting.Entry.Value = old; }
    }

    private static void Single(Type type)
    {
        if (Singles.TryGetValue(type, out var found) && found) return;
        Singles[type] = (MonoBehaviour)new GameObject(type.Name).AddComponent(type);
    }

    /// <summary>An item prefab registered in ObjectDB.</summary>
    public static ItemDrop Item(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        var go = Prefab(name, typeof(ItemDrop));
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = maxStack, m_itemType = type };
        drop.m_itemData.m_dropPrefab = go;
        Single<ObjectDB>().m_items.Add(go);
        return drop;
    }
}
