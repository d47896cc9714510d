// Stand-in for the game's network layer (assembly_valheim): packages, the session, ZDOs, network
// views and routed RPCs. The whole network lives in one process: every RPC is queued with its
// sender's peer id and delivered, in order, to this process's handlers when the network is pumped.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's network inside one process. ZNet.Awake creates the ZDO manager and the
/// routed-RPC queue, and ZNet.Update pumps that queue. ZNetView gives each object a new ZDO on
/// Awake and keeps handlers for that object. ZPackage carries RPC arguments: they are written by
/// their runtime type and read back by the parameter types of the handler that receives them.
/// </summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    /// <summary>Writes one RPC argument by its type.</summary>
    public void WriteObject(object arg)
    {
        switch (arg)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] bytes: Write(bytes); break;
            case ZPackage p: Write(p); break;
            case Vector3 v: Write(v); break;
            default: throw new ArgumentException("Can't send a " + arg?.GetType().Name);
        }
    }

    public object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("Can't receive a " + type.Name);
    }
}

public class ZRpc { }

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;

    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This process's peer id; a test switches it to act as another peer.</summary>
    public static long m_sessionID = 1;

    public bool m_isServer = true;
    public double m_netTime = 2040.0;
    public World m_world;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static World World => instance != null ? instance.m_world : null;

    public static long GetUID() => m_sessionID;

    public void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer);
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        ZRoutedRpc.instance?.Pump();
    }

    public bool IsServer() => m_isServer;

    public double GetTimeSeconds() => m_netTime;

    /// <summary>The server learns who a new connection is: the peer's id.</summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = GetPeer(rpc);
        if (peer == null) m_peers.Add(peer = new ZNetPeer(rpc));
        peer.m_uid = pkg.ReadLong();
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    /// <summary>The stand-in keeps its world in memory: there is no world file to write.</summary>
    public void Save(bool sync) { }

    public void Shutdown(bool save = true)
    {
        if (save) Save(true);
        m_peers.Clear();
    }
}

/// <summary>A registered RPC handler: its first parameter is the sender, the rest are read from the package.</summary>
public class RoutedMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public RoutedMethod(Delegate action)
    {
        m_action = action;
        var args = action.GetType().GetMethod("Invoke").GetParameters();
        m_types = new Type[args.Length - 1];
        for (int i = 1; i < args.Length; i++) m_types[i - 1] = args[i].ParameterType;
    }

    public void Invoke(long sender, ZPackage pkg)
    {
        var values = new object[m_types.Length + 1];
        values[0] = sender;
        for (int i = 0; i < m_types.Length; i++) values[i + 1] = pkg.ReadObject(m_types[i]);
        m_action.DynamicInvoke(values);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();
    private readonly List<RoutedRpcData> m_queue = new List<RoutedRpcData>();
    public long m_serverPeerID;

    public class RoutedRpcData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters;
    }

    public ZRoutedRpc(bool server)
    {
        if (server) m_serverPeerID = ZNet.GetUID();
    }

    public long GetServerPeerID() => m_serverPeerID;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Enqueue(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>
    /// In the game, a call whose target is this peer or Everybody runs its local handler at once.
    /// Here it waits for the next Pump, so nothing a call changes is visible until ZNet.Update or a
    /// test pumps the queue.
    /// </summary>
    public void Enqueue(long targetPeerID, ZDOID targetZDO, string methodName, object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var p in parameters) pkg.WriteObject(p);
        m_queue.Add(new RoutedRpcData
        {
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
            m_parameters = new ZPackage(pkg.GetArray()),
        });
    }

    /// <summary>Delivers what was queued before this call, in order, to this process's handlers.</summary>
    public void Pump()
    {
        var due = m_queue.ToArray();
        m_queue.Clear();
        foreach (var data in due)
        {
            try
            {
                // Every queued call runs in this process, because m_targetPeerID is never read. In
                // the game, a call reaches only its target peer, or every peer for Everybody.
                if (data.m_targetZDO.IsNone())
                {
                    if (m_functions.TryGetValue(data.m_methodHash, out var f)) f.Invoke(data.m_senderPeerID, data.m_parameters);
                }
                else if (ZNetView.m_views.TryGetValue(data.m_targetZDO, out var view) && view)
                {
                    view.HandleRoutedRPC(data);
                }
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                System.Console.WriteLine("[Error  :     Game] RPC failed: " + e.InnerException);
            }
        }
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0, 0);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0 && ID == 0;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public uint DataRevision;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsOwner() => m_owner == ZNet.GetUID();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;

    private void SetValue(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out var old) && Equals(old, value)) return;
        m_values[hash] = value;
        DataRevision++;
    }

    private T GetValue<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, string value) => SetValue(hash, value);

    public bool GetBool(int hash, bool defaultValue = false) => GetValue(hash, defaultValue ? 1 : 0) != 0;
    public int GetInt(int hash, int defaultValue = 0) => GetValue(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => GetValue(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => GetValue(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => GetValue(hash, defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private uint m_nextUid = 1;

    /// <summary>
    /// The position argument is ignored and the ZDO keeps no position, unlike the game's, which is
    /// created at the given position.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position) =>
        new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++), m_owner = ZNet.GetUID() };

    /// <summary>Every peer of the stand-in's network shares this process's ZDOs, so there is nothing to send.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static readonly Dictionary<ZDOID, ZNetView> m_views = new Dictionary<ZDOID, ZNetView>();

    public ZDO m_zdo;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    public void Awake()
    {
        // Each view gets a new ZDO owned by this process. The game instead attaches the existing
        // ZDO of an object loaded from the network.
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        m_views[m_zdo.m_uid] = this;
    }

    public void OnDestroy()
    {
        if (m_zdo != null) m_views.Remove(m_zdo.m_uid);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    /// <summary>Sends the call to the owner of this object.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.Enqueue(targetID, m_zdo.m_uid, method, parameters);

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRpcData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out var f)) f.Invoke(data.m_senderPeerID, data.m_parameters);
    }

    public void Destroy() => Object.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var p) ? p : null;
}
