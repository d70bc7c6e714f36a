// Stand-in for Valheim's network layer in one process: ZDOs with typed values under hashed keys,
// owners and revisions; the ZDO manager; network views that create their ZDO when they wake; the
// scene with its prefabs; packages; routed RPCs delivered to this process with the hit data and
// packages serialised and read back, as the wire would; the game's network clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>The game's hash of a string, stable across processes.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

[Serializable]
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_maxInstances = "MaxInstances".GetStableHashCode();
    public static readonly int s_randomSkillFactor = "RandomSkillFactor".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_visual = "visual".GetStableHashCode();
    public static readonly int s_animSpeed = "anim_speed".GetStableHashCode();
}

/// <summary>Keys that are kept for the session only, never saved with the world.</summary>
public static partial class ZDOExtraData
{
    static readonly HashSet<int> SessionHashes = new();
    public static void AddSessionHash(int hash) => SessionHashes.Add(hash);
    public static bool IsSessionHash(int hash) => SessionHashes.Contains(hash);
}

public sealed partial class ZDO
{
    readonly Dictionary<int, float> floats = new();
    readonly Dictionary<int, int> ints = new();
    readonly Dictionary<int, long> longs = new();
    readonly Dictionary<int, string> strings = new();
    readonly Dictionary<int, Vector3> vecs = new();
    long owner;
    int prefab;
    public ZDOID m_uid;
    public ushort OwnerRevision { get; private set; }
    internal bool Valid = true;

    internal ZDO(ZDOID uid, long owner) { m_uid = uid; this.owner = owner; }

    public int GetPrefab() => prefab;
    public void SetPrefab(int value) => prefab = value;
    public long GetOwner() => owner;
    public bool IsOwner() => ZDOMan.instance != null && owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (owner == uid) return;
        owner = uid;
        OwnerRevision++;
    }
    public bool IsValid() => Valid;

    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => strings[hash] = value;
    public void Set(int hash, Vector3 value) => vecs[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vecs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
}

public sealed partial class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    static long sessionID;
    readonly Dictionary<ZDOID, ZDO> objects = new();
    uint nextID;

    public ZDOMan(long sessionID)
    {
        ZDOMan.sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => sessionID;
    /// <summary>Makes this process act as another peer, as a test plays one.</summary>
    public static void SetSessionID(long id) => sessionID = id;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        // The position argument is ignored in this stub, while the game stores it on the new ZDO.
        var zdo = new ZDO(new ZDOID(sessionID, ++nextID), sessionID);
        zdo.SetPrefab(prefab);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : objects.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        zdo.Valid = false;
        objects.Remove(zdo.m_uid);
    }

    internal static void Shutdown() => instance = null;
}

public sealed partial class ZPackage
{
    readonly MemoryStream stream = new();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }
    public ZPackage(byte[] data) : this()
    {
        writer.Write(data);
        stream.Position = 0;
    }

    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
    public byte[] GetArray() => stream.ToArray();

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(byte[] data) { writer.Write(data.Length); writer.Write(data); }
    public void Write(ZPackage package) => Write(package.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());
}

/// <summary>RPCs between peers. In this one process every peer is here: a call is serialised as it
/// would be for the wire and handed to the handlers registered here, with this peer as sender.</summary>
public sealed partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }
    readonly Dictionary<string, Action<long, ZPackage>> handlers = new();
    public long m_id => ZDOMan.GetSessionID();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long, ZPackage> handler) => handlers[name] = handler;

    /// <summary>A global RPC to one peer or to everybody (0).</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!handlers.TryGetValue(methodName, out var handler)) return;
        // Exactly one parameter is accepted, and it must be a package: Single throws on none or
        // several, and the cast throws on any other type. The game's routed RPC instead carries
        // any number of serialisable parameters.
        handler(m_id, (ZPackage)Wire(parameters.Single(), typeof(ZPackage)));
    }

    /// <summary>An RPC on an object, run by the network view that holds its ZDO; this process plays
    /// the target peer while the handler runs.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var view = ZNetScene.instance?.FindInstance(targetZDO);
        if (view == null) return;
        long sender = m_id;
        // Only hit data and packages are written out and read back. Every other argument reaches
        // the handler as the very same object, where the game would deliver a deserialised copy.
        var received = parameters.Select(p => Wire(p, p?.GetType())).ToArray();
        // With Everybody the session id stays the sender's, so the handler runs once as the
        // calling peer rather than on each peer as in the game.
        if (targetPeerID != Everybody) ZDOMan.SetSessionID(targetPeerID);
        try { view.HandleRoutedRPC(sender, methodName, received); }
        finally { ZDOMan.SetSessionID(sender); }
    }

    /// <summary>Writes a value as it goes over the wire and reads it back on the other side.</summary>
    internal static object Wire(object value, Type type)
    {
        switch (value)
        {
            case HitData hit:
                var sent = new ZPackage();
                hit.Serialize(ref sent);
                var received = new ZPackage(sent.GetArray());
                var copy = new HitData();
                copy.Deserialize(ref received);
                return copy;
            case ZPackage package:
                return new ZPackage(package.GetArray());
            default:
                return value;
        }
    }

    internal static void Shutdown() => instance = null;
}

/// <summary>The game's network root: its clock follows Time.time, and it owns the ZDO manager and the
/// routed RPCs while it lives.</summary>
public partial class ZNet : MonoBehaviour
{
    static readonly long Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
    public static ZNet instance { get; private set; }
    public long m_sessionID = 1001;

    void Awake()
    {
        instance = this;
        new ZDOMan(m_sessionID);
        new ZRoutedRpc();
    }

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.Shutdown();
        ZRoutedRpc.Shutdown();
    }

    public DateTime GetTime() => new(Epoch + (long)(Time.time * (double)TimeSpan.TicksPerSecond), DateTimeKind.Utc);
    public double GetTimeSeconds() => GetTime().Ticks / (double)TimeSpan.TicksPerSecond;
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> rpcs = new();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    internal void ResetZDO() => m_zdo = null;

    public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = handler;

    /// <summary>Sends the RPC to the owner of this object's ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (!rpcs.TryGetValue(method, out var handler)) return;
        handler.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    readonly Dictionary<ZDO, ZNetView> m_instances = new();

    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Adds a prefab made at run time, as mods do when the world loads.</summary>
    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Select(p => p.name).ToList();

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public ZNetView FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;
    }

    /// <summary>Destroys the object and, where this peer owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go.TryGetComponent(out ZNetView view) && view.GetZDO() is { } zdo)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
