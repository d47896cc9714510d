// Stand-in for the game's production stations (assembly_valheim): smelters, fermenters, beehives,
// fires, cooking stations, shield generators and turrets, each fed through its owner's RPC.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the stations, with their state held in ZDO values. A user action checks a limit, takes
/// one item from the inventory and sends an RPC to the object's owner, whose handler adds to a
/// count. Repeating timers let the owner advance fuel, queued ore and honey by the elapsed network
/// time that Station.Since measures.
/// </summary>
internal static class Station
{
    /// <summary>Network seconds since the ZDO's last update, which is then set to now.</summary>
    public static float Since(ZDO zdo)
    {
        long now = (long)(ZNet.instance.GetTimeSeconds() * System.TimeSpan.TicksPerSecond);
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        return Mathf.Max(0f, (float)(now - last) / System.TimeSpan.TicksPerSecond);
    }

    public static bool TakeOne(Humanoid user, string name)
    {
        if (!user.GetInventory().HaveItem(name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + name);
            return false;
        }
        user.GetInventory().RemoveItem(name, 1);
        return true;
    }

    /// <summary>Takes one fuel from the user and sends it to the owner, while a whole unit fits.</summary>
    public static bool AddFuel(ZNetView nview, Humanoid user, ItemDrop.ItemData item, string fuel, float have, int max)
    {
        if (item != null && item.m_shared.m_name != fuel) return false;
        if (have > max - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!TakeOne(user, fuel)) return false;
        nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public static ItemDrop.ItemData FindFirst(Inventory inventory, IEnumerable<ItemDrop> items)
    {
        foreach (var from in items)
        {
            var item = inventory.GetItem(from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) =>
        Station.FindFirst(inventory, m_conversion.ConvertAll(c => c.m_from));

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? FindCookableItem(user.GetInventory());
        if (item == null || !m_conversion.Exists(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_shared.m_name);
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) =>
        Station.AddFuel(m_nview, user, item, m_fuelItem.m_itemData.m_shared.m_name, GetFuel(), m_maxFuel);

    public void RPC_AddOre(long sender, string name)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_queued, GetQueueSize() + 1);
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    /// <summary>Turns one queued ore into a product each m_secPerProduct, burning fuel for it.</summary>
    public void UpdateSmelter()
    {
        // Processed ore only leaves the queue and burns fuel; no product item is made, unlike the
        // game's smelter, which outputs the converted item.
        if (m_nview == null || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        float timer = zdo.GetFloat(ZDOVars.s_bakeTimer) + Station.Since(zdo);
        while (timer >= m_secPerProduct && GetQueueSize() > 0 && GetFuel() >= m_fuelPerProduct)
        {
            timer -= m_secPerProduct;
            zdo.Set(ZDOVars.s_queued, GetQueueSize() - 1);
            zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
        }
        zdo.Set(ZDOVars.s_bakeTimer, GetQueueSize() > 0 ? timer : 0f);
    }
}

public class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;

    public void Awake() => InvokeRepeating(nameof(SlowUpdate), 2f, 2f);

    /// <summary>The game's fermenting tick; the stand-in keeps no fermenting state.</summary>
    public void SlowUpdate() { }
}

public class Beehive : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateBees), 0f, 10f);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    /// <summary>Makes one honey each m_secPerUnit until the hive holds m_maxHoney.</summary>
    public void UpdateBees()
    {
        // Honey builds up without the game's hive checks on biome and free space around it.
        if (m_nview == null || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        float timer = zdo.GetFloat(ZDOVars.s_bakeTimer) + Station.Since(zdo);
        while (timer >= m_secPerUnit && GetHoneyLevel() < m_maxHoney)
        {
            timer -= m_secPerUnit;
            zdo.Set(ZDOVars.s_level, GetHoneyLevel() + 1);
        }
        zdo.Set(ZDOVars.s_bakeTimer, GetHoneyLevel() < m_maxHoney ? timer : 0f);
    }
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public bool m_infiniteFuel;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateFireplace), 0f, 2f);
    }

    public float GetTimeSinceLastUpdate() => Station.Since(m_nview.GetZDO());

    /// <summary>The owner burns fuel for the time since the last update.</summary>
    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        float burnt = GetTimeSinceLastUpdate() / m_secPerFuel;
        if (!m_infiniteFuel) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - burnt));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill) return false;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (m_canTurnOff && !alt && fuel > 0f) return false;
        if (fuel > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        if (!Station.TakeOne(user, m_fuelItem.m_itemData.m_shared.m_name)) return false;
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel) + 1f));
    }
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_slotCount = 2;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private static int Slot(int i) => ("slot" + i).GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slotCount; i++)
            if (m_nview.GetZDO().GetString(Slot(i)) == "") return i;
        return -1;
    }

    /// <summary>
    /// Nothing cooks in this stub, because slots keep the raw item's name. A done item is found
    /// only if a slot is set to a product name directly, while the game's station turns raw items
    /// into cooked and then burnt ones over time.
    /// </summary>
    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slotCount; i++)
        {
            string item = m_nview.GetZDO().GetString(Slot(i));
            if (item != "" && m_conversion.Exists(c => c.m_to.m_itemData.m_shared.m_name == item)) return true;
        }
        return false;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) =>
        Station.FindFirst(inventory, m_conversion.ConvertAll(c => c.m_from));

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) =>
        Station.AddFuel(m_nview, user, item, m_fuelItem.m_itemData.m_shared.m_name, GetFuel(), m_maxFuel);

    /// <summary>Puts one cookable item from the user's inventory on a free slot.</summary>
    public bool OnInteract(Humanoid user)
    {
        if (GetFreeSlot() < 0) return false;
        var item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_shared.m_name);
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    public void RPC_AddItem(long sender, string name)
    {
        int slot = GetFreeSlot();
        if (m_nview.IsOwner() && slot >= 0) m_nview.GetZDO().Set(Slot(slot), name);
    }
}

public class ShieldGenerator : MonoBehaviour
{
    public ZNetView m_nview;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        var fuel = item ?? Station.FindFirst(user.GetInventory(), m_fuelItems);
        return fuel != null && m_fuelItems.Exists(f => f.m_itemData.m_shared.m_name == fuel.m_shared.m_name)
            && Station.AddFuel(m_nview, user, item, fuel.m_shared.m_name, GetFuel(), m_maxFuel);
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }
}

public class Turret : MonoBehaviour
{
    public ZNetView m_nview;
    public List<ItemDrop> m_allowedAmmo = new List<ItemDrop>();
    public int m_maxAmmo = 40;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview.GetZDO().GetInt(ZDOVars.s_ammo);

    /// <summary>Loads one allowed ammo item, the given one or the first the user carries.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var ammo = m_allowedAmmo.Find(a => item == null ? user.GetInventory().HaveItem(a.m_itemData.m_shared.m_name) : a.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (ammo == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetAmmo() >= m_maxAmmo)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!Station.TakeOne(user, ammo.m_itemData.m_shared.m_name)) return false;
        m_nview.InvokeRPC("RPC_AddAmmo", ammo.m_itemData.m_shared.m_name);
        return true;
    }

    public void RPC_AddAmmo(long sender, string name)
    {
        // Ammo here only grows, while the game's turret spends it as it fires.
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_ammo, GetAmmo() + 1);
    }
}
