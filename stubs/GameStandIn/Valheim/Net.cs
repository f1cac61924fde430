// Stands in for Valheim's network objects: ZNet (this machine is the server, the world clock),
// ZDOID, ZDO (values stored by key), ZDOMan (every ZDO by id), ZNetView (an object's link to its
// ZDO and its owner), ZNetScene (prefabs by name, live instances by ZDO) and ZRoutedRpc with the
// local peer as the server. Nothing goes over a wire: a routed call to the server or to everybody
// is handled here at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long _userID;
    private readonly uint _id;

    public ZDOID(long userID, uint id)
    {
        _userID = userID;
        _id = id;
    }

    public long UserID => _userID;
    public uint ID => _id;

    public bool IsNone() { return _userID == 0L && _id == 0u; }

    public bool Equals(ZDOID other) { return _userID == other._userID && _id == other._id; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return _userID.GetHashCode() ^ _id.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return _userID + ":" + _id; }
}

public class ZDO
{
    public ZDOID m_uid;
    private int _prefab;
    private long _owner;
    private Vector3 _position;

    // The game keeps one table per value type; a string key is its stable hash.
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        _position = position;
    }

    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }

    public int GetPrefab() { return _prefab; }
    public void SetPrefab(int prefab) { _prefab = prefab; }

    public Vector3 GetPosition() { return _position; }
    public void SetPosition(Vector3 position) { _position = position; }

    public long GetOwner() { return _owner; }
    public void SetOwner(long uid) { _owner = uid; }
    public bool HasOwner() { return _owner != 0L; }
    public bool IsOwner() { return _owner == ZDOMan.GetSessionID(); }

    public void Set(int hash, string value) { _strings[hash] = value; }
    public void Set(int hash, long value) { _longs[hash] = value; }
    public void Set(int hash, float value) { _floats[hash] = value; }
    public void Set(int hash, int value) { _ints[hash] = value; }
    // The game stores a bool as an int.
    public void Set(int hash, bool value) { _ints[hash] = value ? 1 : 0; }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }

    public string GetString(int hash, string defaultValue = "")
    {
        string value;
        return _strings.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        long value;
        return _longs.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        float value;
        return _floats.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        int value;
        return _ints.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        int value;
        return _ints.TryGetValue(hash, out value) ? value != 0 : defaultValue;
    }

    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
}

public class ZDOMan
{
    public static ZDOMan instance;

    // Non-public in the game.
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    private readonly long _sessionID;
    private uint _nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        _sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() { return instance != null ? instance._sessionID : 0L; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(_sessionID, _nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return id != ZDOID.None && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public bool m_isServer = true;

    // A fresh world starts its clock a little past zero, as the game's does.
    private double _netTimeStart;
    private float _startedAt;

    private void Awake()
    {
        instance = this;
        _netTimeStart = 2040.0;
        _startedAt = Time.time;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() { return m_isServer; }

    public double GetTimeSeconds() { return _netTimeStart + (Time.time - _startedAt); }

    public DateTime GetTime() { return new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond)); }

    // Everybody in the world, with the position each one shares.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (Player player in Player.GetAllPlayers())
        {
            ZDO zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
            list.Add(new PlayerInfo
            {
                m_name = player.GetPlayerName(),
                m_characterID = zdo != null ? zdo.m_uid : ZDOID.None,
                m_position = player.transform.position
            });
        }
        return list;
    }
}

public class ZNetView : MonoBehaviour
{
    // Set while the game makes objects that must not enter the world (prefab copies).
    public static bool m_forceDisableInit;

    public bool m_persistent;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }

        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }

    public ZDO GetZDO() { return m_zdo; }

    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }

    public bool HasOwner() { return IsValid() && m_zdo.HasOwner(); }

    public void ClaimOwnership()
    {
        if (!IsOwner() && IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    internal void ResetZDO() { m_zdo = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    // Non-public in the game.
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }

    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        if (zdo == null) return null;
        ZNetView view;
        return m_instances.TryGetValue(zdo, out view) && view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        ZNetView view;
        return zdo != null && m_instances.TryGetValue(zdo, out view) ? view : null;
    }

    // The owner destroys the object and its ZDO; anybody else only lets go of it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    // Every live networked object, for the host and the tests.
    public List<ZNetView> GetInstances() { return new List<ZNetView>(m_instances.Values); }
}

public class RoutedMethod<T>
{
    public delegate void Method(long sender, T p0);
}

public class RoutedMethod<T, U>
{
    public delegate void Method(long sender, T p0, U p1);
}

public class RoutedMethod<T, U, V>
{
    public delegate void Method(long sender, T p0, U p1, V p2);
}

public class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3);
}

public class RoutedMethod<T, U, V, B, K>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3, K p4);
}

public class RoutedMethod<T, U, V, B, K, M>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3, K p4, M p5);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public long m_id;
    private readonly bool m_server;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server, long id)
    {
        m_server = server;
        m_id = id;
        instance = this;
    }

    // Dictionary.Add: a second registration of one name throws, as in the game.
    private void Add(string name, Delegate f) { m_functions.Add(name.GetStableHashCode(), f); }

    public void Register(string name, Action<long> f) { Add(name, f); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f); }
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) { Add(name, f); }
    public void Register<T, U, V, B, K>(string name, RoutedMethod<T, U, V, B, K>.Method f) { Add(name, f); }
    public void Register<T, U, V, B, K, M>(string name, RoutedMethod<T, U, V, B, K, M>.Method f) { Add(name, f); }

    /// <summary>
    /// On a peer made with server false this returns 0, which equals Everybody, so InvokeRoutedRPC
    /// without a target still runs the local handler; in the game a client's call to the server
    /// reaches only the server.
    /// </summary>
    public long GetServerPeerID() { return m_server ? m_id : 0L; }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    // Only this peer is connected, so a call reaches a handler when it is meant for it or for everybody.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        Delegate f;
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out f)) return;

        ParameterInfo[] wanted = f.GetType().GetMethod("Invoke").GetParameters();
        object[] args = new object[parameters.Length + 1];
        args[0] = m_id;
        // The game packs each value by its own type and the handler unpacks by the types it declares:
        // a mismatch reads garbage there, so here it fails loudly.
        if (wanted.Length != args.Length)
        {
            throw new ArgumentException("RPC " + methodName + ": " + parameters.Length + " value(s) sent, the handler reads " + (wanted.Length - 1));
        }
        for (int i = 0; i < parameters.Length; i++)
        {
            Type expected = wanted[i + 1].ParameterType;
            if (parameters[i] == null || parameters[i].GetType() != expected)
            {
                throw new ArgumentException("RPC " + methodName + ": value " + i + " is " + (parameters[i] == null ? "null" : parameters[i].GetType().Name) + ", the handler reads " + expected.Name);
            }
            args[i + 1] = parameters[i];
        }
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException error)
        {
            ExceptionDispatchInfo.Capture(error.InnerException ?? error).Throw();
        }
    }
}
