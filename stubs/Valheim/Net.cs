// Stand-in for Valheim's networking: ZNet, ZDOMan and ZDO (networked data owned by a peer), ZNetView
// (an object's ZDO and RPCs), ZNetScene (networked prefabs), ZPackage, ZDOVars, the synced transform
// and animation, and the stable string hash. One process: a host acts as another peer by setting
// ZDOMan.s_sessionID while it calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 < str.Length) hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public class ZNet : MonoBehaviour
{
    private static readonly DateTime s_epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public static ZNet instance;
    /// <summary>Host-only: the peer this process is.</summary>
    public static long LocalPeer = 1L;
    /// <summary>Host-only: the world being played.</summary>
    public long m_worldUID;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The network clock follows the host's frame clock.</summary>
    public DateTime GetTime() => s_epoch.AddTicks((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
    public long GetWorldUID() => m_worldUID;
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>Host-only: the acting peer, this process's unless a host acts as another.</summary>
    public static long s_sessionID = 1L;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextUid = 1U;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++));
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<(Type, int), object> m_values = new();

    internal ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    /// <summary>Rises on every write that changes a value.</summary>
    public uint DataRevision { get; private set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) => new ZDOID(GetLong(hashPair.Key), (uint)GetLong(hashPair.Value));

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public static KeyValuePair<int, int> GetHashZDOID(string key) =>
        new KeyValuePair<int, int>((key + "_u").GetStableHashCode(), (key + "_i").GetStableHashCode());

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out object value) ? (T)value : defaultValue;

    private void Put<T>(int hash, T value)
    {
        if (!m_values.TryGetValue((typeof(T), hash), out object old) || !Equals(old, value))
        {
            m_values[(typeof(T), hash)] = value;
            DataRevision++;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static readonly List<ZNetView> s_views = new();
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new();
    private ZDO m_zdo;
    private bool m_bound;

    private void Awake() => Bind();

    /// <summary>Binds on first use too: other components may ask in their Awake, before this one's.</summary>
    private ZDO Bind()
    {
        if (!m_bound && gameObject.activeInHierarchy)
        {
            m_bound = true;
            if (ZDOMan.instance != null)
            {
                m_zdo = ZDOMan.instance.CreateNewZDO();
            }
            s_views.Add(this);
        }
        return m_zdo;
    }

    public bool IsValid() => Bind() != null;
    public ZDO GetZDO() => Bind();
    public bool IsOwner() => Bind() != null && m_zdo.IsOwner();

    public void Register<T1, T2>(string name, Action<long, T1, T2> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T1)args[0], (T2)args[1]);
    }

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T1)args[0], (T2)args[1], (T3)args[2]);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>
    /// Runs the handlers on this ZDO's views here at once, the acting peer as sender and this
    /// process's peer acting meanwhile. Other peers have no views here: a call to one is dropped.
    /// </summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        ZDO zdo = Bind();
        if (zdo == null || targetPeerID != Everybody && targetPeerID != ZNet.LocalPeer) return;
        int hash = method.GetStableHashCode();
        long sender = ZDOMan.s_sessionID;
        ZDOMan.s_sessionID = ZNet.LocalPeer;
        try
        {
            foreach (ZNetView view in s_views.ToArray())
            {
                if (view && view.m_zdo == zdo && view.m_functions.TryGetValue(hash, out Action<long, object[]> handler))
                {
                    handler(sender, parameters);
                }
            }
        }
        finally
        {
            ZDOMan.s_sessionID = sender;
        }
    }

    private void OnDestroy()
    {
        s_views.Remove(this);
        if (m_zdo != null && m_zdo.IsOwner() && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private Dictionary<int, GameObject> m_namedPrefabs = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public static class ZDOVars
{
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

/// <summary>
/// Empty in this stub. Valheim's ZSyncTransform writes an owned object's position and rotation to
/// its ZDO and moves other peers' copies to match, so here a networked object never moves on
/// another peer.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
}

/// <summary>Animation parameters by hash; there is no animator to drive.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, bool> m_bools = new();

    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetFloat(int hash, float value) => m_floats[hash] = value;
    public void SetBool(int hash, bool value) => m_bools[hash] = value;
}
