// Stand-in for the game's ZDO, ZDOID, ZDOExtraData and ZDOVars: a networked object's key/value store
// (plain, for building and running the plug-in here). A string key and its GetStableHashCode() reach the same value.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public ZDOID m_uid;
    private int prefab;
    private long owner;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, Vector3> vecs = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, byte[]> bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }

    public uint DataRevision { get; private set; }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public int GetPrefab() => prefab;
    public void SetPrefab(int prefab) => this.prefab = prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;

    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;
    public bool IsOwner() => ZDOMan.instance != null && owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => owner = uid;

    private void Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[hash] = value;
        DataRevision++;
    }

    private static T Read<T>(Dictionary<int, T> values, int hash, T defaultValue) =>
        values.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Store(floats, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Store(ints, hash, value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Store(longs, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Store(strings, hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Store(vecs, hash, value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Store(quats, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value)
    {
        bytes[hash] = value;
        DataRevision++;
    }
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    private static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Read(floats, hash, defaultValue);
    public bool GetFloat(int hash, out float value) => floats.TryGetValue(hash, out value);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Read(ints, hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Read(longs, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Read(strings, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(vecs, hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Read(quats, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Read(bytes, hash, defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) =>
        new ZDOID(GetLong(hashPair.Key), (uint)GetLong(hashPair.Value));

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        connections[type] = target;
        DataRevision++;
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;
}

public static partial class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    public enum ConnectionType { None, Portal, SyncTransform, Spawned }

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        ZDOMan.instance == null ? new List<ZDOID>() :
        ZDOMan.instance.Objects.Where(zdo => Has(zdo, type, hash)).Select(zdo => zdo.m_uid).ToList();

    private static bool Has(ZDO zdo, Type type, int hash) => type switch
    {
        Type.Float => zdo.floats.ContainsKey(hash),
        Type.Vec3 => zdo.vecs.ContainsKey(hash),
        Type.Quat => zdo.quats.ContainsKey(hash),
        Type.Int => zdo.ints.ContainsKey(hash),
        Type.Long => zdo.longs.ContainsKey(hash),
        Type.String => zdo.strings.ContainsKey(hash),
        _ => zdo.bytes.ContainsKey(hash),
    };
}

public static partial class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit hash of the string (FNV-1a over its UTF-16 units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode is a different function, so every hash made here,
            // the ZDOVars keys included, matches other hashes made here but not hashes made by the
            // game or kept in its saved data.
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xFF)) * 16777619u;
                hash = (hash ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public static partial class ZDOVars
{
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_emoteID = "emoteID".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "haveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "maxHealth".GetStableHashCode();
    public static readonly int s_maxInstances = "maxInstances".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_randomSkillFactor = "randomSkillFactor".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "tamedName".GetStableHashCode();
    public static readonly int s_tamedNameAuthor = "tamedNameAuthor".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_worldTimeHash = "worldTime".GetStableHashCode();
}
