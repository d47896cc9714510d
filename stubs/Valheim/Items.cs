// Stand-in for the game's items and pieces (assembly_valheim): ItemDrop, Inventory, ObjectDB,
// recipes, piece tables, pieces and crafting stations.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates items, inventories, the object database, recipes and building pieces, keeping a
/// container's items as ItemData objects in a flat list with grid positions. Inventory.AddItem
/// first asks CanAddItem, which counts the room left in same-type stacks (same name, quality and
/// variant) plus the empty slots times the stack size. It then tops up those stacks before filling
/// empty slots scanned row by row. The slot-targeted move puts a copy into the slot first and then
/// takes from the source only as much as the slot's stack grew, so a full or mismatched slot leaves
/// the source untouched. Mutating methods call Changed, which invokes m_onChanged. Save writes each
/// item field by field, and Load reads them back in the same order, resolving prefab names through
/// ObjectDB.instance.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Legs = 11,
            TwoHandedWeapon = 14,
            Torch = 15,
            Tool = 19,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public float m_equipDuration = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant;

        public bool IsHandItem()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow || t == ItemType.Tool || t == ItemType.Torch;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }

    public ItemData m_itemData = new ItemData();

    public void Awake() => s_instances.Add(this);

    public void OnDestroy() => s_instances.Remove(this);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = item.m_dropPrefab ? Object.Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        go.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public bool HaveItem(string name, bool matchWorldLevel = true) => ContainsItemByName(name);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.Find(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>How many items of the name (all items for a null name) the inventory holds.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = 0;
        foreach (var other in m_inventory)
            if (other.IsSameType(item)) room += Mathf.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        int empty = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) empty++;
        return room + empty * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Adds the whole stack, topping up stacks of the same item first, or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (var other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (other == item || !other.IsSameType(item)) continue;
            int moved = Mathf.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
            if (moved <= 0) continue;
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0)
        {
            var slot = FindEmptySlot().Value;
            var part = item;
            if (item.m_stack > item.m_shared.m_maxStackSize)
            {
                part = item.Clone();
                part.m_stack = item.m_shared.m_maxStackSize;
                item.m_stack -= part.m_stack;
            }
            part.m_gridPos = slot;
            part.m_equipped = false;
            m_inventory.Add(part);
            if (part == item) break;
        }
        Changed();
        return true;
    }

    /// <summary>Adds a copy of up to amount of the item to the slot, leaving the item's own stack as it is; true when all of it went.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        var target = GetItemAt(x, y);
        int moved;
        if (target == null)
        {
            moved = amount;
            var placed = item.Clone();
            placed.m_stack = moved;
            placed.m_gridPos = new Vector2i(x, y);
            placed.m_equipped = false;
            m_inventory.Add(placed);
        }
        else
        {
            if (target == item || !target.IsSameType(item)) return false;
            moved = Mathf.Min(target.m_shared.m_maxStackSize - target.m_stack, amount);
            target.m_stack += moved;
        }
        Changed();
        return moved == amount;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void RemoveUnequipped()
    {
        m_inventory.RemoveAll(i => !i.m_equipped && !i.m_shared.m_questItem);
        Changed();
    }

    /// <summary>Takes every unequipped item that is not a quest item out of the original, in its own slot.</summary>
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = Mathf.Max(m_width, original.m_width);
        m_height = Mathf.Max(m_height, original.m_height);
        foreach (var item in original.m_inventory.ToArray())
        {
            if (item.m_equipped || item.m_shared.m_questItem) continue;
            m_inventory.Add(item);
            original.m_inventory.Remove(item);
        }
        original.Changed();
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == this && GetItemAt(x, y) == item) return true;
        int had = GetItemAt(x, y)?.m_stack ?? 0;
        amount = Mathf.Min(amount, item.m_stack);
        AddItem(item, amount, x, y);
        int moved = (GetItemAt(x, y)?.m_stack ?? 0) - had;
        if (moved > 0) fromInventory.RemoveItem(item, moved);
        return moved == amount;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return;
        fromInventory.RemoveItem(item);
        AddItem(item);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
        }
    }

    /// <summary>Reads a saved inventory back; items whose prefab ObjectDB does not know are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : null;
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            if (item == null) continue;
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public void Awake() => instance = this;

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public bool m_cultivatedGroundOnly;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    /// <summary>Drops the recoverable resources the piece was built from.</summary>
    public void DropResources()
    {
        foreach (var req in m_resources)
            if (req.m_resItem && req.m_recover && req.m_amount > 0)
                ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up, Quaternion.identity);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    public void Awake() => m_allStations.Add(this);

    public void OnDestroy() => m_allStations.Remove(this);

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Exists(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}
