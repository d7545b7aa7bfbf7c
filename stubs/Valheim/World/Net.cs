// Stand-in for Valheim's network layer (ZNet, ZDO, ZNetView, ZRoutedRpc, ZNetScene...): one process that is its own server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject != null ? gameObject.name : "");
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public bool m_persistent;
    public Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDOID GetZDOID() => m_uid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.m_objectsByID.ContainsKey(m_uid);

    static int H(string name) => name.GetStableHashCode();
    T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(H(name), value);
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(string name, float value) => Set(H(name), value);
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(int hash, string value) => m_values[hash] = value ?? "";
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(int hash, Quaternion value) => m_values[hash] = value;
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(string name, bool value) => Set(H(name), value);
    public void Set(int hash, byte[] value) => m_values[hash] = value;
    public void Set(string name, byte[] value) => Set(H(name), value);
    public void Set(int hash, ZDOID value) => m_values[hash] = value;
    public void Set(string name, ZDOID value) => Set(H(name), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(H(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) && v is int i ? i != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(H(name), defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public ZDOID GetZDOID(string name) => GetZDOID(H(name));
}

public class ZDOMan
{
    public static ZDOMan instance;
    public uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++), m_position = position, m_prefab = prefabHash, m_owner = ZNet.GetUID() };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>
    /// Adds every match in one call, sets index to 1 and returns true; Valheim's version spreads
    /// the search over several calls, advancing index and returning true only when done.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.m_prefab == hash));
        index = 1;
        return true;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long s_uid = 1234567890L;
    public double m_netTime = 2430.0;

    /// <summary>
    /// Returns the fixed s_uid in this stub; in Valheim each session gets its own id.
    /// </summary>
    public static long GetUID() => s_uid;
    public void Awake() { instance = this; }
    public void Update() { m_netTime += Time.deltaTime; }
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    /// <summary>
    /// Always true in this stub, unlike Valheim, where only the instance that hosts the world is
    /// the server.
    /// </summary>
    public bool IsServer() => true;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    /// <summary>
    /// The server flag is ignored in this stub.
    /// </summary>
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>
    /// Both overloads ignore targetPeerID and run the registered handler here at once, unlike
    /// Valheim, which sends the call over the network to that peer, or to all peers for Everybody.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => Deliver(ZNet.GetUID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => Deliver(ZNet.GetUID(), methodName, parameters);
    /// <summary>
    /// targetPeerID is ignored here too; the call reaches only a ZNetView this scene holds for that
    /// ZDO and is dropped without notice otherwise.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
        var nview = go != null ? go.GetComponent<ZNetView>() : null;
        if (nview != null) nview.Deliver(ZNet.GetUID(), methodName, parameters);
    }

    public bool Deliver(long sender, string method, params object[] args)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return false;
        Call(f, sender, args);
        return true;
    }

    /// <summary>
    /// Arguments arrive as objects matched by position: IConvertible values are converted to the
    /// parameter type, and missing or null ones become the type's default. Valheim instead packs
    /// them into a ZPackage by their types.
    /// </summary>
    public static void Call(Delegate f, long sender, object[] args)
    {
        var ps = f.Method.GetParameters();
        var all = new object[ps.Length];
        all[0] = sender;
        for (int i = 1; i < ps.Length; i++)
        {
            object a = args != null && i - 1 < args.Length ? args[i - 1] : null;
            var t = ps[i].ParameterType;
            if (a != null && !t.IsInstanceOfType(a) && a is IConvertible) a = Convert.ChangeType(a, t);
            all[i] = a ?? (t.IsValueType ? Activator.CreateInstance(t) : null);
        }
        f.DynamicInvoke(all);
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_persistent;
    public bool m_syncInitialScale;
    [NonSerialized] public ZDO m_zdo;
    [NonSerialized] public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    [NonSerialized] public bool m_inited;

    public void Awake() { if (m_forceDisableInit) m_inited = true; else Init(); }

    // Other components' Awake may ask before this one's Awake ran: the first asker sets it up.
    public void Init()
    {
        if (m_inited || m_forceDisableInit || ZDOMan.instance == null || !gameObject.activeInHierarchy) return;
        m_inited = true;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.m_persistent = m_persistent;
        m_zdo.m_rotation = transform.rotation;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void LateUpdate()
    {
        if (m_zdo != null) { m_zdo.m_position = transform.position; m_zdo.m_rotation = transform.rotation; }
    }

    public void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo);
    }

    public bool IsValid() { Init(); return m_zdo != null && m_zdo.IsValid(); }
    public ZDO GetZDO() { Init(); return m_zdo; }
    public bool IsOwner() => GetZDO() != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() => GetZDO()?.SetOwner(ZNet.GetUID());
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>
    /// Both run the handler here at once; Valheim sends the first to the ZDO's owner and the second
    /// to targetID.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) => Deliver(ZNet.GetUID(), method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters) => Deliver(ZNet.GetUID(), method, parameters);

    public bool Deliver(long sender, string method, object[] args)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return false;
        ZRoutedRpc.Call(f, sender, args);
        return true;
    }
}

/// <summary>
/// Empty in this stub, so it syncs nothing; in Valheim it keeps the object's position and rotation
/// in its ZDO. Here ZNetView.LateUpdate copies them for every view.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode()) ?? m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) && p != null ? p : m_prefabs.FirstOrDefault(x => x != null && x.name.GetStableHashCode() == hash);

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var nv) && nv != null ? nv.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var nv) ? nv : null;

    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            var zdo = nview.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            nview.m_zdo = null;
        }
        UnityEngine.Object.Destroy(go);
    }

}

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String ?? "")) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
}

namespace SoftReferenceableAssets
{
    public struct AssetID
    {
        public string m_name;
        public AssetID(string name) { m_name = name; }
        public bool IsValid => !string.IsNullOrEmpty(m_name);
        public override string ToString() => m_name ?? "";
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public T m_asset;
        public int m_loads;
        public SoftReference(AssetID assetID, T asset) { m_assetID = assetID; m_asset = asset; m_loads = 0; }
        public bool IsValid => m_asset != null;
        public T Asset => m_asset;
        /// <summary>
        /// Load and Release only count calls here, and m_asset is whatever the constructor got; in
        /// Valheim, Load loads the asset.
        /// </summary>
        public void Load() => m_loads++;
        public void Release() { if (m_loads > 0) m_loads--; }
    }
}
