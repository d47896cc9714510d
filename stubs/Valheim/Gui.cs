// Stand-in for the game's GUI (assembly_valheim): the inventory window, the HUD and the minimap.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

/// <summary>
/// Imitates the inventory window, HUD and minimap with just enough state for inventory moves, the
/// food display, the sleep fade and map exploring. InventoryGui.Show binds the two grids to a
/// container's inventory and the local player's. OnSelectedItem either finishes a pending drag by
/// moving the dragged amount into the clicked slot, or it acts on the clicked item: it starts a
/// drag (half the stack on Split, the whole stack otherwise), moves the item between the player and
/// the open container, or drops it. SetupDragItem holds the drag state and clears it when given
/// null. Minimap.Explore marks cells within the radius in a bit grid whose centre is the world
/// origin.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop,
    }

    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public Button m_takeAllButton;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public EffectList m_moveItemEffects = new EffectList();

    public void Awake() => instance = this;

    /// <summary>The owner of an open chest keeps it marked in use.</summary>
    public void Update()
    {
        if (m_currentContainer && m_currentContainer.m_nview.IsOwner()) m_currentContainer.SetInUse(true);
    }

    public void Show(Container container)
    {
        m_currentContainer = container;
        if (m_containerGrid) m_containerGrid.m_inventory = container.GetInventory();
        if (m_playerGrid && Player.m_localPlayer) m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Object.Destroy(m_dragGo);
        m_dragGo = item != null ? new GameObject("DragItem") : null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>The stand-in has no recipe list to redraw.</summary>
    public void UpdateCraftingPanel(bool focusView = false) { }

    /// <summary>Shows how many of the requirement the player has; true when it is enough.</summary>
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        var text = elementRoot ? elementRoot.GetComponentInChildren<TMP_Text>(true) : null;
        if (text != null) text.text = have + "/" + req.m_amount;
        return have >= req.m_amount;
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (m_dragGo)
        {
            grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        var from = grid.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (!m_currentContainer) return;
                var to = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
                to.MoveItemToThis(from, item);
                break;
            case InventoryGrid.Modifier.Drop:
                player.DropItem(from, item, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split:
                SetupDragItem(item, from, Mathf.Max(1, item.m_stack / 2));
                break;
            default:
                SetupDragItem(item, from, item.m_stack);
                break;
        }
    }

    public void OnDropOutside()
    {
        if (!m_dragGo) return;
        Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image[] m_foodBars = new Image[0];
    public Image[] m_foodIcons = new Image[0];
    public TMP_Text[] m_foodTime = new TMP_Text[0];
    public float m_blackScreenAlpha;

    public void Awake() => instance = this;

    /// <summary>One icon, bar and time text per eaten food; the rest are hidden.</summary>
    public void UpdateFood(Player player)
    {
        var foods = player.m_foods;
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            bool used = i < foods.Count;
            m_foodIcons[i].gameObject.SetActive(used);
            m_foodBars[i].gameObject.SetActive(used);
            m_foodTime[i].gameObject.SetActive(used);
            if (!used) continue;
            var food = foods[i];
            m_foodTime[i].text = Mathf.CeilToInt(food.m_time / 60f) + "m";
        }
    }

    /// <summary>Fades to black while the player sleeps.</summary>
    public void UpdateBlackScreen(Player player, float dt)
    {
        float target = player != null && player.IsSleeping() ? 1f : 0f;
        m_blackScreenAlpha = Mathf.Clamp01(m_blackScreenAlpha + Mathf.Clamp(target - m_blackScreenAlpha, -dt, dt));
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Icon4,
        Boss,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
    }

    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public bool m_largeMapOpen;
    public BitArray m_explored;
    public Texture2D m_fogTexture;
    public List<PinData> m_pins = new List<PinData>();

    public void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D();
    }

    public static bool IsOpen() => instance && instance.m_largeMapOpen;

    /// <summary>Reveals the map around the local player.</summary>
    public void Update()
    {
        if (Player.m_localPlayer) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2f), cy = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2f);
        bool changed = false;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (new Vector2(x - cx, y - cy).magnitude <= r && Explore(x, y)) changed = true;
        if (changed) m_fogTexture.Apply();
    }

    public bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize || m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        return true;
    }

    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save) =>
        m_pins.Exists(p => p.m_name == name && p.m_type == type && p.m_save == save && Utils.DistanceXZ(p.m_pos, pos) < 1f);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
