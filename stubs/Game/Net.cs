// Stand-in for the game's network data: packages, world objects (ZDO) and their ids, the object manager, the scene of
// networked prefabs and the views linking GameObjects to their ZDOs; Splatform's user ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Splatform;
using UnityEngine;

/// <summary>A binary package: values written in order and read back in the same order.</summary>
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    /// <summary>The whole content, whatever the read position.</summary>
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;

    /// <summary>Writes a value by its runtime type (RPC arguments).</summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case null: Write(""); break;
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            case string[] v: Write(v.Length); foreach (var s in v) Write(s); break;
            default:
                // Other types serialize themselves: Serialize(ZPackage) and Deserialize(ZPackage).
                o.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) }).Invoke(o, new object[] { this });
                break;
        }
    }

    /// <summary>Reads a value of the given type, as WriteObject wrote it.</summary>
    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        if (t == typeof(string[])) return Enumerable.Range(0, ReadInt()).Select(_ => ReadString()).ToArray();
        var o = Activator.CreateInstance(t);
        t.GetMethod("Deserialize", new[] { typeof(ZPackage) }).Invoke(o, new object[] { this });
        return o;
    }
}

/// <summary>A handler registered under a name: reads its arguments from a package in their types and runs.</summary>
internal sealed class RpcHandler
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public RpcHandler(Delegate action)
    {
        m_action = action;
        m_types = action.GetType().GetMethod("Invoke").GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
    }

    public void Call(object first, ZPackage pkg)
    {
        var args = new object[m_types.Length + 1];
        args[0] = first;
        for (int i = 0; i < m_types.Length; i++) args[i + 1] = pkg.ReadObject(m_types[i]);
        try { m_action.DynamicInvoke(args); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    public static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var p in parameters ?? Array.Empty<object>()) pkg.WriteObject(p);
        pkg.SetPos(0);
        return pkg;
    }
}

/// <summary>A world object's id: the session that created it and a counter.</summary>
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A world object's data: prefab, position, rotation, owner and typed values by hashed key.</summary>
public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent, Distant;
    public ObjectType Type;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal uint m_revision;
    internal bool m_valid = true;

    // One map per kind: float, Vector3, Quaternion, int, long, string, byte[].
    private Dictionary<int, object>[] m_data = new Dictionary<int, object>[7];

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; Changed(); } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; Changed(); } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (!m_rotation.Equals(rot)) { m_rotation = rot; Changed(); } }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; Changed(); } }
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private void Changed() => m_revision++;

    private void Put(int kind, int key, object value)
    {
        var d = m_data[kind] ??= new Dictionary<int, object>();
        if (d.TryGetValue(key, out var old) && Equals(old, value)) return;
        d[key] = value;
        Changed();
    }

    private T Get<T>(int kind, int key, T defaultValue) =>
        m_data[kind] != null && m_data[kind].TryGetValue(key, out var v) ? (T)v : defaultValue;

    public void Set(int hash, float value) => Put(0, hash, value);
    public void Set(int hash, Vector3 value) => Put(1, hash, value);
    public void Set(int hash, Quaternion value) => Put(2, hash, value);
    public void Set(int hash, int value) => Put(3, hash, value);
    public void Set(int hash, bool value) => Put(3, hash, value ? 1 : 0);
    public void Set(int hash, long value) => Put(4, hash, value);
    public void Set(int hash, string value) => Put(5, hash, value ?? "");
    public void Set(int hash, byte[] value) => Put(6, hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(0, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(1, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(2, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(3, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(3, hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(int hash, long defaultValue = 0L) => Get(4, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(5, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(6, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_revision);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_owner);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        for (int kind = 0; kind < m_data.Length; kind++)
        {
            var d = m_data[kind];
            pkg.Write(d?.Count ?? 0);
            if (d == null) continue;
            foreach (var kv in d)
            {
                pkg.Write(kv.Key);
                pkg.WriteObject(kv.Value);
            }
        }
    }

    private static readonly Type[] s_kinds = { typeof(float), typeof(Vector3), typeof(Quaternion), typeof(int), typeof(long), typeof(string), typeof(byte[]) };

    internal static ZDO Deserialize(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID(), default);
        zdo.m_revision = pkg.ReadUInt();
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.m_owner = pkg.ReadLong();
        zdo.Persistent = pkg.ReadBool();
        zdo.Distant = pkg.ReadBool();
        zdo.Type = (ObjectType)pkg.ReadInt();
        for (int kind = 0; kind < s_kinds.Length; kind++)
        {
            int n = pkg.ReadInt();
            if (n > 0) zdo.m_data[kind] = new Dictionary<int, object>();
            for (int i = 0; i < n; i++) zdo.m_data[kind][pkg.ReadInt()] = pkg.ReadObject(s_kinds[kind]);
        }
        return zdo;
    }

    /// <summary>Takes a newer copy's state, keeping this object (views hold it).</summary>
    internal void CopyFrom(ZDO other)
    {
        m_revision = other.m_revision;
        m_prefab = other.m_prefab;
        m_position = other.m_position;
        m_rotation = other.m_rotation;
        m_owner = other.m_owner;
        Persistent = other.Persistent;
        Distant = other.Distant;
        Type = other.Type;
        m_data = other.m_data;
    }
}

/// <summary>Hashed keys of ZDO values.</summary>
public static partial class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}

/// <summary>The world's objects by id, created here or received from peers, and their replication: every change goes
/// to every ready peer (the server passes clients' changes on to the others).</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, uint>> m_sent = new Dictionary<ZNetPeer, Dictionary<ZDOID, uint>>();
    private readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    private readonly HashSet<ZDOID> m_dead = new HashSet<ZDOID>();
    private float m_sendTimer;

    public ZDOMan(long sessionID)
    {
        instance = this;
        m_sessionID = sessionID;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Removes the object here and on every peer; ZNetScene then destroys its GameObject.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        m_dead.Add(zdo.m_uid);
        m_destroyed.Add(zdo.m_uid);
    }

    /// <summary>The objects standing in a zone.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> done)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (zone.x == sector.x && zone.y == sector.y) objects.Add(zdo);
        }
    }

    /// <summary>Collects the objects of a prefab; true once all are collected (here in one call).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }

    /// <summary>Server: the persistent objects written to the world's file (at shutdown).</summary>
    internal void Save(string path)
    {
        var pkg = new ZPackage();
        var keep = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        pkg.Write(keep.Count);
        foreach (var zdo in keep) zdo.Serialize(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".new", pkg.GetArray());
        File.Move(path + ".new", path, true);
    }

    /// <summary>Server: the saved objects back, owned by this session.</summary>
    internal void Load(string path)
    {
        if (!File.Exists(path)) return;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var zdo = ZDO.Deserialize(pkg);
            zdo.SetOwner(m_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }

    internal void AddPeer(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        peer.m_rpc.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    /// <summary>A peer gone: the server drops its character and non-persistent objects and takes over the others.</summary>
    internal void RemovePeer(ZNetPeer peer, bool server)
    {
        m_sent.Remove(peer);
        if (!server || peer.m_uid == 0) return;
        foreach (var zdo in m_objectsByID.Values.Where(z => z.GetOwner() == peer.m_uid).ToList())
            if (zdo.Persistent && zdo.m_uid != peer.m_characterID) zdo.SetOwner(m_sessionID);
            else DestroyZDO(zdo);
    }

    /// <summary>Sends the changed and destroyed objects to the ready peers, ten times a second.</summary>
    internal void Update(List<ZNetPeer> peers)
    {
        m_sendTimer += Time.deltaTime;
        if (m_sendTimer < 0.1f) return;
        m_sendTimer = 0f;
        // Each changed or destroyed object goes to every ready peer, wherever the object is; the
        // game's own ZDOMan sends a peer only the objects in the sectors around that peer's
        // reference position, queued under a per-second data limit.
        foreach (var peer in peers.Where(p => p.IsReady()))
        {
            if (!m_sent.TryGetValue(peer, out var sent)) m_sent[peer] = sent = new Dictionary<ZDOID, uint>();
            var data = new ZPackage();
            int count = 0;
            foreach (var zdo in m_objectsByID.Values)
            {
                if (sent.TryGetValue(zdo.m_uid, out uint rev) && rev == zdo.m_revision) continue;
                sent[zdo.m_uid] = zdo.m_revision;
                zdo.Serialize(data);
                count++;
            }
            if (count > 0)
            {
                var pkg = new ZPackage();
                pkg.Write(count);
                pkg.Write(data);
                peer.m_rpc.Invoke("ZDOData", pkg);
            }
            if (m_destroyed.Count == 0) continue;
            var dead = new ZPackage();
            dead.Write(m_destroyed.Count);
            foreach (var id in m_destroyed)
            {
                dead.Write(id);
                sent.Remove(id);
            }
            peer.m_rpc.Invoke("DestroyZDO", dead);
        }
        m_destroyed.Clear();
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        var peer = ZNet.instance?.GetPeer(rpc);
        if (peer == null) return;
        if (!m_sent.TryGetValue(peer, out var sent)) m_sent[peer] = sent = new Dictionary<ZDOID, uint>();
        int count = pkg.ReadInt();
        var data = pkg.ReadPackage();
        for (int i = 0; i < count; i++)
        {
            var incoming = ZDO.Deserialize(data);
            if (m_dead.Contains(incoming.m_uid)) continue;
            sent[incoming.m_uid] = incoming.m_revision;
            var zdo = GetZDO(incoming.m_uid);
            if (zdo == null) m_objectsByID[incoming.m_uid] = incoming;
            else if (incoming.m_revision > zdo.m_revision) zdo.CopyFrom(incoming);
        }
    }

    private void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var id = pkg.ReadZDOID();
            m_dead.Add(id);
            DestroyZDO(GetZDO(id));
        }
    }
}

/// <summary>The networked prefabs by name hash, and the GameObjects of the ZDOs: made when a ZDO appears, destroyed
/// when it goes, moved from the ZDO when another peer owns it, their moves written to the ZDO when this one does.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private ZDO m_removing;

    /// <summary>The scene's prefab lists are filled before Awake (as a scene's saved data is); Awake indexes them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs.TryAdd(prefab.name.GetStableHashCode(), prefab);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) ? go : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out var v) && v == view) m_instances.Remove(zdo); }
    internal bool IsRemoving(ZDO zdo) => m_removing == zdo;

    public GameObject FindInstance(ZDOID id) => FindView(id)?.gameObject;

    internal ZNetView FindView(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view : null;
    }

    /// <summary>Destroys a networked object everywhere: its ZDO, then its GameObject.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        var man = ZDOMan.instance;
        if (man == null) return;
        foreach (var kv in m_instances.ToList())
        {
            var view = kv.Value;
            if (view == null) { m_instances.Remove(kv.Key); continue; }
            if (!kv.Key.IsValid())
            {
                m_removing = kv.Key;
                UnityEngine.Object.DestroyImmediate(view.gameObject);
                m_removing = null;
                m_instances.Remove(kv.Key);
            }
            else if (!kv.Key.IsOwner())
            {
                view.transform.position = kv.Key.GetPosition();
                view.transform.rotation = kv.Key.GetRotation();
            }
        }
        // A GameObject is made for every ZDO in the world that has a prefab with a ZNetView; the
        // game's own ZNetScene makes objects only within the active area around the reference
        // position and removes those that fall out of range.
        foreach (var zdo in man.m_objectsByID.Values.ToList())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            ZNetView.m_initZDO = zdo;
            var go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            // An inactive copy has not woken: its view takes the ZDO now, so it is not made twice.
            if (ZNetView.m_initZDO != null) go.GetComponent<ZNetView>().GetZDO();
            ZNetView.m_initZDO = null;
        }
    }

    private void LateUpdate()
    {
        foreach (var kv in m_instances)
        {
            if (kv.Value == null || !kv.Key.IsValid() || !kv.Key.IsOwner()) continue;
            kv.Key.SetPosition(kv.Value.transform.position);
            kv.Key.SetRotation(kv.Value.transform.rotation);
        }
    }
}

/// <summary>Links a GameObject to its ZDO: the one ZNetScene made it for, or a new one owned here. Destroying the
/// GameObject while the world runs removes the object from the world. Its RPCs reach the ZDO's owner.</summary>
public partial class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    internal static ZDO m_initZDO;
    private ZDO m_zdo;
    private int m_initFor;
    private Dictionary<int, RpcHandler> m_functions;
    private static readonly FieldInfo s_isAsset = typeof(GameObject).GetField("m_isAsset", BindingFlags.Instance | BindingFlags.NonPublic);

    private void Awake() => Init();

    private void Init()
    {
        // A copy made by Instantiate carries the original's fields; it is set up once under its own id.
        if (m_initFor == GetInstanceID()) return;
        m_initFor = GetInstanceID();
        m_functions = new Dictionary<int, RpcHandler>();
        m_zdo = null;
        var scene = ZNetScene.instance;
        var man = ZDOMan.instance;
        if (scene == null || man == null || (bool)s_isAsset.GetValue(gameObject)) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = man.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        scene.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        var zdo = m_zdo;
        var scene = ZNetScene.instance;
        if (zdo == null || scene == null) return;
        scene.RemoveInstance(zdo, this);
        if (zdo.IsValid() && !scene.IsRemoving(zdo) && ZNet.instance != null && !ZNet.instance.m_shutdown && !Engine.IsQuitting)
            ZDOMan.instance?.DestroyZDO(zdo);
    }

    public ZDO GetZDO()
    {
        Init();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);

    private void Add(string name, Delegate f)
    {
        Init();
        m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    }

    /// <summary>Calls the method on this object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    /// <summary>Calls the method on the given peer (ZRoutedRpc.Everybody: all).</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(target, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int method, ZPackage parameters)
    {
        Init();
        if (m_functions.TryGetValue(method, out var f)) f.Call(sender, parameters);
    }
}

/// <summary>The world a server runs (clients have none).</summary>
public partial class World
{
    public string m_name;
    public int m_seed;
    public World(string name, int seed) { m_name = name; m_seed = seed; }
}

namespace Splatform
{
    public partial struct Platform
    {
        private readonly string m_name;
        public Platform(string name) { m_name = name; }
        public override string ToString() => m_name ?? "";
    }

    /// <summary>A user id on a platform, written "Platform_id" (e.g. Steam_76561190000000001).</summary>
    public partial struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID) { m_platform = platform; m_userID = userID ?? ""; }

        public static bool TryParse(string text, out PlatformUserID id)
        {
            int i = text?.IndexOf('_') ?? -1;
            id = i > 0 && i < text.Length - 1 ? new PlatformUserID(new Platform(text.Substring(0, i)), text.Substring(i + 1)) : default;
            return i > 0 && i < text.Length - 1;
        }

        /// <summary>An id as written, or a bare one taken as a Steam id.</summary>
        internal static PlatformUserID FromId(string id) => TryParse(id, out var p) ? p : new PlatformUserID(new Platform("Steam"), id);

        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public bool Equals(PlatformUserID other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is PlatformUserID o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
        string DisplayName { get; }
    }

    /// <summary>The player running this process: Host.PlayerId and Host.PlayerName.</summary>
    public sealed class LocalUser : IUser
    {
        public PlatformUserID PlatformUserID => PlatformUserID.FromId(Host.PlayerId);
        public string DisplayName => Host.PlayerName;
    }

    public sealed class DistributionPlatform
    {
        public IUser LocalUser { get; } = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}
