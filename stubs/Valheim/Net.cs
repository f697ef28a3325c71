// Stand-in of Valheim, written from the mod's calls: the network objects (ZDO, ZNetView, ZNetScene, ZNet, the RPCs), all in one process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's data: typed values by key, its place, prefab and owner.</summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var v) && v is T t ? t : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue ? 1 : 0) != 0;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
    public void Set(string name, bool value) => m_values[name] = value ? 1 : 0;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public void Set(string name, Quaternion value) => m_values[name] = value;
    public void Set(string name, ZDOID value) => m_values[name] = value;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public override string ToString() => m_uid.ToString();
}

/// <summary>Every ZDO of the session, by id. Made by ZNet when it wakes.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static long s_sessionID = new System.Random().NextInt64(1, long.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() => instance = this;
    public static long GetSessionID() => s_sessionID;
    public void ShutDown() { m_objectsByID.Clear(); if (instance == this) instance = null; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var z) ? z : null;

    /// <summary>Removes the ZDO (only its owner may); a live object that stands for it goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        ZNetScene.instance?.RemoveInstance(zdo, true);
    }

    /// <summary>Collects the ZDOs of a prefab a slice at a time; true once every ZDO was looked at.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = m_objectsByID.Values.ToList();
        int end = Math.Min(all.Count, index + 400);
        for (; index < end; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }
}

/// <summary>The link of a game object to its ZDO, and the object's RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static bool m_forceDisableInterpolation;
    internal static ZDO s_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, false);
    }

    internal void ResetZDO() => m_zdo = null;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, RpcArgs.Get<T>(a, 0));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, RpcArgs.Get<T>(a, 0), RpcArgs.Get<U>(a, 1));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
        => m_functions[name] = (s, a) => f(s, RpcArgs.Get<T>(a, 0), RpcArgs.Get<U>(a, 1), RpcArgs.Get<V>(a, 2));

    /// <summary>To everybody: here that is this object's own handler, called with the local session as sender.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    /// <summary>
    /// Only a target of everybody or of this session reaches a handler here, and the sender is
    /// always this session; in Valheim this call travels over the network, and the overload without
    /// a target goes to the ZDO's owner rather than to everybody.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null || targetID != Everybody && targetID != ZDOMan.GetSessionID()) return;
        if (m_functions.TryGetValue(method, out var f)) f(ZDOMan.GetSessionID(), RpcArgs.Copy(parameters));
    }
}

internal static class RpcArgs
{
    public static T Get<T>(object[] a, int i)
    {
        var v = a[i];
        return v is T t ? t : (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>What the receiver gets: packages are sent as bytes, so it reads its own copy from the start.</summary>
    public static object[] Copy(object[] a) => a.Select(v => v is ZPackage p ? new ZPackage(p.GetArray()) : v).ToArray();
}

/// <summary>The scene's networked objects: the prefabs by name hash and the live object of each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Owned objects write where they stand into their ZDO.</summary>
    private void LateUpdate()
    {
        // Each owned live object copies its transform into its ZDO every frame. In Valheim that is
        // the job of a separate sync component, and the scene also makes and removes objects as
        // their zones load. Here objects appear only through CreateObject or a prefab's own wake.
        foreach (var (zdo, view) in m_instances.ToArray())
            if (view != null && zdo.IsOwner())
            {
                zdo.SetPosition(view.transform.position);
                zdo.SetRotation(view.transform.rotation);
            }
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, bool destroyObject)
    {
        if (!m_instances.TryGetValue(zdo, out var view)) return;
        m_instances.Remove(zdo);
        if (!destroyObject || view == null) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject FindInstance(ZDOID id) => ZDOMan.instance?.GetZDO(id) is ZDO zdo ? FindInstance(zdo) : null;
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v.gameObject : null;

    /// <summary>The object of a ZDO that has none yet, made from its prefab where the ZDO stands.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    /// <summary>Destroys a networked object and, when this session owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo != null && zdo.IsOwner())
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

/// <summary>The session: this process is the server, or a client of a server the host plays; connections are in-process RPC pairs.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    private static bool s_isServer = true, s_openServer, s_publicServer;
    private static string s_serverName = "", s_serverPassword = "", s_serverHost = "";
    private static World s_world;
    /// <summary>Host side: a dedicated server has no local player.</summary>
    public static bool Dedicated { get; set; }
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly HashSet<string> m_adminList = new HashSet<string>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_startOffset;

    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc();
        m_startOffset = -Time.time;
        if (s_world != null) WorldGenerator.Initialize(s_world);
        if (s_isServer) return;
        var (server, client) = ZRpc.Pair();
        Server = server;
        OnNewConnection(new ZNetPeer(client));
    }

    /// <summary>Host side, on a client: the server's end of the connection; the host plays the server on it.</summary>
    public ZRpc Server { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (var peer in m_peers) peer.m_rpc.Close();
        m_peers.Clear();
        m_zdoMan?.ShutDown();
        m_routedRpc?.ShutDown();
        WorldGenerator.Deinitialize();
        if (instance == this) instance = null;
    }

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        s_openServer = openServer;
        s_publicServer = publicServer;
        s_serverName = serverName;
        s_serverPassword = password;
        s_world = world;
    }
    public static void ResetServerHost() => s_serverHost = "";
    public static World GetWorld() => s_world;

    public bool IsServer() => s_isServer;
    public bool IsDedicated() => Dedicated;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public long GetWorldUID() => s_world != null ? s_world.m_uid : 0L;
    /// <summary>
    /// Counts from zero at each wake of this object. Valheim's network time is kept by the server
    /// and saved with the world, so it goes on across sessions.
    /// </summary>
    public double GetTimeSeconds() => m_startOffset + Time.time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!IsServer()) peer.m_rpc.Register<ZPackage>("AdminList", RPC_AdminList);
    }

    /// <summary>On a client: the server's admins (platform user ids).</summary>
    private void RPC_AdminList(ZRpc rpc, ZPackage pkg)
    {
        m_adminList.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_adminList.Add(pkg.ReadString());
    }

    public bool LocalPlayerIsAdminOrHost()
        => IsServer() || m_adminList.Contains(Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());

    /// <summary>A peer says who it is: its session id, its player's name and where it stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
    }

    /// <summary>Host side: connects a client in process. The client sends "PeerInfo" (long uid, string name, Vector3 position) on the returned end.</summary>
    public ZRpc Connect()
    {
        var (server, client) = ZRpc.Pair();
        OnNewConnection(new ZNetPeer(server));
        return client;
    }

    /// <summary>Host side: a peer leaves.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        peer.m_rpc.Close();
        m_peers.Remove(peer);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public Vector3 m_refPos;
    public long m_uid;
    public string m_playerName = "";
    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

/// <summary>One end of a connection; its other end is in this process.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    private ZRpc m_other;
    private bool m_open;

    public static (ZRpc, ZRpc) Pair()
    {
        var a = new ZRpc { m_open = true };
        var b = new ZRpc { m_other = a, m_open = true };
        a.m_other = b;
        return (a, b);
    }
    public bool IsConnected() => m_open && m_other != null && m_other.m_open;
    public void Close() => m_open = false;
    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (r, a) => f(r);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (r, a) => f(r, RpcArgs.Get<T>(a, 0));
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        if (m_other.m_functions.TryGetValue(method, out var f)) f(m_other, RpcArgs.Copy(parameters));
    }
}

/// <summary>Routed RPCs: by name, to everybody or to one session; in this process they reach the local handlers.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc() => instance = this;
    public void ShutDown() { if (instance == this) instance = null; }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, RpcArgs.Get<T>(a, 0));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, RpcArgs.Get<T>(a, 0), RpcArgs.Get<U>(a, 1));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
        => m_functions[name] = (s, a) => f(s, RpcArgs.Get<T>(a, 0), RpcArgs.Get<U>(a, 1), RpcArgs.Get<V>(a, 2));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        if (m_functions.TryGetValue(methodName, out var f)) f(ZDOMan.GetSessionID(), RpcArgs.Copy(parameters));
    }
}

/// <summary>A package of values written one after another and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    private long m_readPos;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); }
    public byte[] GetArray() => m_stream.ToArray();

    private BinaryWriter W { get { m_stream.Position = m_stream.Length; return m_writer; } }
    private T R<T>(Func<BinaryReader, T> read) { m_stream.Position = m_readPos; var v = read(m_reader); m_readPos = m_stream.Position; return v; }

    public void Write(int data) => W.Write(data);
    public void Write(long data) => W.Write(data);
    public void Write(float data) => W.Write(data);
    public void Write(bool data) => W.Write(data);
    public void Write(string data) => W.Write(data ?? "");
    public void Write(Vector3 v) { var w = W; w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    public void Write(ZPackage pkg) { var b = pkg.GetArray(); var w = W; w.Write(b.Length); w.Write(b); }
    public int ReadInt() => R(r => r.ReadInt32());
    public long ReadLong() => R(r => r.ReadInt64());
    public float ReadSingle() => R(r => r.ReadSingle());
    public bool ReadBool() => R(r => r.ReadBoolean());
    public string ReadString() => R(r => r.ReadString());
    public Vector3 ReadVector3() => R(r => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
    public ZPackage ReadPackage() => R(r => new ZPackage(r.ReadBytes(r.ReadInt32())));
}
