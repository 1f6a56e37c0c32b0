// Stand-in for the game's network layer (ZNet, ZNetView, ZDO, ZDOID, ZNetScene): one local peer.
// Each networked object placed in the world gets a ZDO holding typed values by key hash; the local
// peer owns what it creates or claims; RPCs to the owner or to everybody run the registered handler
// at once when the local peer is the target.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        // This stub hashes with FNV-1a, while the game computes its stable hash with its own
        // different algorithm, so hashes made here do not match hashes from the game or from data
        // it saved.
        unchecked
        {
            // FNV-1a over the UTF-16 code units.
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

public class ZDO
{
    private static uint s_nextId = 1;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    internal bool m_valid = true;

    internal ZDO(long owner, int prefab) { m_uid = new ZDOID(ZNet.LocalPeerID, s_nextId++); m_owner = owner; m_prefab = prefab; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZNet.LocalPeerID;

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(string name, Vector3 value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, Quaternion value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, byte[] value) => m_values[name.GetStableHashCode()] = value;
}

public class ZNet : MonoBehaviour
{
    /// <summary>The id of the one local peer.</summary>
    public const long LocalPeerID = 1L;
    public static ZNet instance;
    /// <summary>Seconds since the world started; the host's frame loop advances it.</summary>
    public double m_netTime;
    public bool m_dedicated;
    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;
    public double GetTimeSeconds() => m_netTime;
    public bool IsDedicated() => m_dedicated;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>Set while the game builds a placement ghost: its network object stays invalid.</summary>
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit) return;
        string prefabName = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
        m_zdo = new ZDO(ZNet.LocalPeerID, prefabName.GetStableHashCode());
    }
    private void OnDestroy() { if (m_zdo != null) m_zdo.m_valid = false; }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZNet.LocalPeerID); }
    public void Destroy() { if (m_zdo != null) m_zdo.m_valid = false; Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    private void Add(string name, Delegate f)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash)) throw new InvalidOperationException($"RPC {name} registered twice on {this.name}");
        m_functions[hash] = f;
    }

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        // Unlike the game's network layer, which sends the call on to the remote peer, a target
        // other than the local peer or Everybody is dropped here without any handler running.
        if (targetPeerID != Everybody && targetPeerID != ZNet.LocalPeerID) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.LocalPeerID;
        Type[] types = f.GetType().GetGenericArguments();
        for (int i = 0; i < parameters.Length; i++)
        {
            object p = parameters[i];
            Type want = types[i + 1];
            args[i + 1] = p == null || want.IsInstanceOfType(p) ? p : Convert.ChangeType(p, want);
        }
        f.DynamicInvoke(args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public void Destroy(GameObject go) => Object.Destroy(go);
}
