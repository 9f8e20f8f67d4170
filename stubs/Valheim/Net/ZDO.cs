// Stand-in for the game's ZDO: a networked object's data (owner, position, rotation, prefab, and values by hashed key), with a revision counter for syncing.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid = ZDOID.None;
    public uint m_dataRevision;
    public bool Persistent = true;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public bool IsValid() { return !m_uid.IsNone(); }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        // A change of owner raises the data revision here, whereas the game keeps a separate owner
        // revision for this, so here an owner change alone resends the whole object to every peer.
        m_owner = uid;
        m_dataRevision++;
    }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }

    public Vector3 GetPosition() { return m_position; }
    /// <summary>
    /// Only stores the position and raises the revision. The game's SetPosition also moves the
    /// object into the zone sector of its new position; this stub keeps no sectors at all.
    /// </summary>
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        m_dataRevision++;
    }

    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        m_dataRevision++;
    }

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        m_dataRevision++;
    }

    private static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue)
    {
        return map.TryGetValue(hash, out T v) ? v : defaultValue;
    }

    public void Set(int hash, int value, bool okForNotOwner = false) { Put(m_ints, hash, value); }
    public void Set(int hash, bool value) { Put(m_ints, hash, value ? 1 : 0); }
    public void Set(int hash, long value) { Put(m_longs, hash, value); }
    public void Set(int hash, float value) { Put(m_floats, hash, value); }
    public void Set(int hash, string value) { Put(m_strings, hash, value); }
    public void Set(int hash, Vector3 value) { Put(m_vec3, hash, value); }
    public void Set(int hash, Quaternion value) { Put(m_quats, hash, value); }
    public void Set(int hash, byte[] value) { Put(m_bytes, hash, value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }

    public int GetInt(int hash, int defaultValue = 0) { return Get(m_ints, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(m_ints, hash, defaultValue ? 1 : 0) != 0; }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(m_longs, hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(m_floats, hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(m_strings, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(m_vec3, hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(m_quats, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(m_bytes, hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }

    /// <summary>Writes everything but the id (world file and network sync).</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_dataRevision);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(Persistent);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count); foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count); foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_bytes.Count); foreach (var kv in m_bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        m_dataRevision = pkg.ReadUInt();
        m_owner = pkg.ReadLong();
        m_prefab = pkg.ReadInt();
        Persistent = pkg.ReadBool();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_ints.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        m_longs.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        m_floats.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        m_strings.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        m_vec3.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        m_quats.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        m_bytes.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_bytes[pkg.ReadInt()] = pkg.ReadByteArray();
    }

    public override string ToString() { return "ZDO " + m_uid + " prefab " + m_prefab + " owner " + m_owner; }
}
