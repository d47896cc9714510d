// Stand-in for the game's world objects (assembly_valheim): containers, building pieces, plants,
// pickables, terrain, zones, weather and ships.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's world components. Container hands its ZDO's ownership to the player who asks
/// to open, stack or take all, and writes its inventory into that ZDO as base64 on a change while
/// it owns it. The smaller types keep plain fields, read ZDO values with a default, or are empty.
/// </summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public,
    }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Inventory m_inventory;
    public uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
    }

    public void OnDestroy() => OnDestroyed();

    /// <summary>The stand-in's world keeps nothing else of a destroyed container.</summary>
    public void OnDestroyed() { }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public void SetInUse(bool inUse)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool CheckAccess(long playerID) =>
        m_privacy != PrivacySetting.Private || GetComponent<Piece>()?.GetCreator() == playerID;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        m_nview.InvokeRPC("RPC_RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
        return true;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool inUse = IsInUse() || (m_wagon != null && m_wagon.InUse());
        if ((inUse && uid != ZNet.GetUID()) || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        GiveTo(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    private void GiveTo(long uid)
    {
        ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void StackAll() => m_nview.InvokeRPC("RPC_RequestStack", Game.instance.GetPlayerProfile().GetPlayerID());

    public void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = (!IsInUse() || uid == ZNet.GetUID()) && CheckAccess(playerID);
        if (granted) GiveTo(uid);
        m_nview.InvokeRPC(uid, "RPC_StackResponse", granted);
    }

    /// <summary>Moves the local player's items of a kind the chest holds into it.</summary>
    public void RPC_StackResponse(long sender, bool granted)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        var from = player.GetInventory();
        foreach (var item in from.GetAllItems().ToArray())
            if (m_inventory.ContainsItemByName(item.m_shared.m_name) && !player.IsItemEquiped(item))
                m_inventory.MoveItemToThis(from, item);
    }

    public bool TakeAll()
    {
        m_nview.InvokeRPC("RPC_RequestTakeAll", Game.instance.GetPlayerProfile().GetPlayerID());
        return true;
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = (!IsInUse() || uid == ZNet.GetUID()) && CheckAccess(playerID);
        if (granted) GiveTo(uid);
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", granted);
    }

    public void RPC_TakeAllResponse(long sender, bool granted)
    {
        var player = Player.m_localPlayer;
        if (!player || !granted) return;
        foreach (var item in m_inventory.GetAllItems().ToArray()) player.GetInventory().MoveItemToThis(m_inventory, item);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner()) Save();
    }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the inventory from the ZDO when it changed since the last read.</summary>
    public void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items);
        if (data == "") return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(Convert.FromBase64String(data))); }
        finally { m_loading = false; }
    }

    public void CheckForChanges()
    {
        if (m_nview.IsValid()) Load();
    }
}

public class Vagon : MonoBehaviour
{
    public bool m_inUse;

    public bool InUse() => m_inUse;
}

public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public long m_ownerUID;

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_ownerUID = ownerUID;
    }
}

public class TeleportWorld : MonoBehaviour { }

public class Feast : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
    }

    public ZNetView m_nview;
    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_haveRoof;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    /// <summary>How much support the material carries, and how much of it each piece away from the ground loses.</summary>
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        bool stone = m_materialType == MaterialType.Stone;
        maxSupport = stone ? 1000f : 100f;
        minSupport = stone ? 100f : 10f;
        horizontalLoss = stone ? 1f : 0.2f;
        verticalLoss = stone ? 0.2f : 0.1f;
    }

    /// <summary>A piece that rain can reach wears down over the time given.</summary>
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (m_noRoofWear && !m_haveRoof) ApplyDamage(time);
    }

    public bool ApplyDamage(float damage)
    {
        float health = GetHealth();
        if (health <= 0f) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, health - damage);
        return true;
    }
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        WrongBiome,
    }

    public ZNetView m_nview;
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growRadius = 1f;
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public bool m_destroyIfCantGrow;
    public Heightmap.Biome m_biome;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    public Status m_status;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetLong(ZDOVars.s_plantTime) == 0)
            zdo.Set(ZDOVars.s_plantTime, (long)(ZNet.instance.GetTimeSeconds() * TimeSpan.TicksPerSecond));
    }

    public Status GetStatus() => m_status;

    public float GetGrowTime() => m_growTime;

    public double TimeSincePlanted() =>
        ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) / (double)TimeSpan.TicksPerSecond;

    public string GetHoverText() => Localization.instance.Localize(m_name + (m_status == Status.Healthy ? " ( $piece_plant_healthy )" : " ( $piece_plant_unhealthy )"));

    /// <summary>Replaces the plant with what it grows into.</summary>
    public GameObject Grow()
    {
        // Always grows into the first grown prefab, where the game picks one of m_grownPrefabs at
        // random.
        if (m_grownPrefabs.Length == 0) return null;
        var grown = Object.Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        m_nview.Destroy();
        return grown;
    }
}

public class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    /// <summary>The owner drops m_amount of the item, plus the bonus, once.</summary>
    public void RPC_Pick(long sender, int bonus)
    {
        var zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || zdo.GetBool(ZDOVars.s_picked)) return;
        zdo.Set(ZDOVars.s_picked, true);
        ItemDrop.DropItem(m_itemPrefab.GetComponent<ItemDrop>().m_itemData, m_amount + bonus, transform.position + Vector3.up, Quaternion.identity);
        if (m_hideWhenPicked) m_hideWhenPicked.SetActive(false);
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        Mistlands = 512,
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;
    public bool m_cultivated;

    public void Awake() => s_heightmaps.Add(this);

    public void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) =>
        s_heightmaps.Find(h => h && Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    /// <summary>
    /// Answers for the whole heightmap and ignores worldPos, whereas the game checks the cultivated
    /// paint at that point.
    /// </summary>
    public bool IsCultivated(Vector3 worldPos) => m_cultivated;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());

    /// <summary>
    /// Takes the height from the heightmap's own y, or 0 when none covers the point, instead of
    /// sampling the terrain under it as the game does.
    /// </summary>
    public float GetGroundHeight(Vector3 p)
    {
        var heightmap = Heightmap.FindHeightmap(p);
        return heightmap ? heightmap.transform.position.y : 0f;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public double m_dayLengthSec = 1800.0;
    public double m_skipToTime;
    public double m_timeSkipSpeed = 1.0;
    public float m_windIntensity = 0.5f;
    public Vector3 m_windDir = Vector3.forward;

    public void Awake() => instance = this;

    public float GetWindIntensity() => m_windIntensity;

    public Vector3 GetWindDir() => m_windDir;

    /// <summary>Fast-forwards to the next morning within 12 real seconds.</summary>
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        double day = Math.Floor(now / m_dayLengthSec);
        m_skipToTime = (day + 1) * m_dayLengthSec + m_dayLengthSec * 0.15;
        m_timeSkipSpeed = (m_skipToTime - now) / 12.0;
    }
}

public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 0.1f;
    public Vector3 m_sailForce;
    public Vector3 m_windChangeVelocity;

    /// <summary>The sail pushes along the wind, by how much of it blows from behind the ship.</summary>
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        var wind = EnvMan.instance.GetWindDir();
        var forward = transform.forward;
        float fromBehind = Mathf.Clamp01(wind.x * forward.x + wind.y * forward.y + wind.z * forward.z);
        var target = wind * (Mathf.Lerp(0.25f, 1f, EnvMan.instance.GetWindIntensity()) * fromBehind * m_sailForceFactor * sailSize);
        m_sailForce = Vector3.SmoothDamp(m_sailForce, target, ref m_windChangeVelocity, 1f, 99f);
        return m_sailForce;
    }
}
