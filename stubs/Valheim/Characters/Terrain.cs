// Stand-in for the game's terrain and world environment: Heightmap (+Biome), TerrainComp, TerrainOp, TerrainModifier, ZoneSystem (flat ground), ClutterSystem (grass, a no-op) and EnvMan (day and time of day).
using System;
using System.Collections.Generic;
using UnityEngine;

// One 64 m terrain chunk: a flat ground at height 0 plus the modifications its TerrainComp holds.
public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    public const float c_zoneSize = 64f;
    static readonly Dictionary<Vector2i, Heightmap> s_heightmaps = new Dictionary<Vector2i, Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;

    TerrainComp m_terrainComp;

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + c_zoneSize / 2f) / c_zoneSize), Mathf.FloorToInt((point.z + c_zoneSize / 2f) / c_zoneSize));
    }

    // The chunk under a point, created on first use.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        Vector2i zone = GetZone(point);
        if (s_heightmaps.TryGetValue(zone, out Heightmap hm) && hm != null) return hm;
        var go = new GameObject("Heightmap_" + zone.x + "_" + zone.y);
        go.transform.position = new Vector3(zone.x * c_zoneSize, 0f, zone.y * c_zoneSize);
        hm = go.AddComponent<Heightmap>();
        s_heightmaps[zone] = hm;
        return hm;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        Vector2i a = GetZone(point - new Vector3(radius, 0f, radius));
        Vector2i b = GetZone(point + new Vector3(radius, 0f, radius));
        for (int y = a.y; y <= b.y; y++)
            for (int x = a.x; x <= b.x; x++)
            {
                Heightmap hm = FindHeightmap(new Vector3(x * c_zoneSize, 0f, y * c_zoneSize));
                if (!heightmaps.Contains(hm)) heightmaps.Add(hm);
            }
    }

    // Rings around the world centre, as the biomes lie outward from the meadows.
    public static Biome FindBiome(Vector3 point)
    {
        float d = new Vector2(point.x, point.z).magnitude;
        if (d < 1000f) return Biome.Meadows;
        if (d < 2000f) return Biome.BlackForest;
        if (d < 3000f) return Biome.Swamp;
        if (d < 4000f) return Biome.Mountain;
        if (d < 5000f) return Biome.Plains;
        if (d < 6000f) return Biome.Mistlands;
        if (d < 8000f) return Biome.AshLands;
        return Biome.DeepNorth;
    }

    public Biome GetBiome(Vector3 point) { return FindBiome(point); }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainComp != null) return m_terrainComp;
        m_terrainComp = GetComponent<TerrainComp>();
        if (m_terrainComp == null) m_terrainComp = gameObject.AddComponent<TerrainComp>();
        return m_terrainComp;
    }

    public float GetHeight(int x, int y)
    {
        if (m_terrainComp == null) return 0f;
        return m_terrainComp.GetHeightDelta(x, y, m_width + 1);
    }

    public float GetHeightAt(Vector3 point)
    {
        int half = m_width / 2;
        Vector3 c = transform.position;
        int x = Mathf.Clamp(Mathf.RoundToInt((point.x - c.x) / m_scale) + half, 0, m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt((point.z - c.z) / m_scale) + half, 0, m_width);
        return GetHeight(x, y);
    }

    // Rebuilding the mesh is engine work; nothing to redo here.
    public void Poke(bool delayed) { }
}

// A chunk's terrain edits: level and smoothing deltas per vertex.
public partial class TerrainComp : MonoBehaviour
{
    float[] m_levelDelta;
    float[] m_smoothDelta;
    bool[] m_modifiedHeight;
    bool m_initialized;
    ZNetView m_nview;
    int m_operations;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Heightmap hm = GetComponent<Heightmap>();
        int n = hm != null ? (hm.m_width + 1) * (hm.m_width + 1) : 65 * 65;
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        m_initialized = true;
    }

    internal float GetHeightDelta(int x, int y, int res)
    {
        int i = y * res + x;
        if (!m_initialized || i < 0 || i >= m_levelDelta.Length || !m_modifiedHeight[i]) return 0f;
        return m_levelDelta[i] + m_smoothDelta[i];
    }

    /// <summary>
    /// Only counts the call in this stub, while the game's TerrainComp writes its deltas into the
    /// chunk's network data so that edits persist and reach other clients.
    /// </summary>
    void Save(bool clientSide) { m_operations++; }
}

public partial class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;

    [Serializable]
    public partial class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
}

public partial class TerrainModifier : MonoBehaviour
{
    /// <summary>
    /// Always null in this stub, so no modifier piece is ever found in range, unlike the game,
    /// which searches the placed terrain modifier pieces.
    /// </summary>
    public static Piece FindClosestModifierPieceInRange(Vector3 point, float range) { return null; }
}

// Flat ground at height 0, raised or lowered where terrain has been levelled.
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake() { instance = this; }

    public void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) { return Heightmap.FindHeightmap(p).GetHeightAt(p); }

    /// <summary>
    /// Always true in this stub; the game returns false where no terrain is loaded under the point.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    /// <summary>
    /// Ignores heightMargin and gives plain ground height in this stub, unlike the game, which also
    /// finds the top of solid objects standing at the point.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    /// <summary>
    /// Every zone counts as loaded in this stub.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) { return true; }

    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }

    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name); }

    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public void Awake() { instance = this; }

    public void ResetGrass(Vector3 center, float radius) { }
}

// Day count and time of day from the network clock: a day lasts 1800 s, fraction 0 is midnight.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800;

    public void Awake() { instance = this; }

    public void OnDestroy() { if (instance == this) instance = null; }

    double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }

    public int GetDay() { return GetDay(Now()); }

    public int GetDay(double time) { return (int)(time / m_dayLengthSec) + 1; }

    public float GetDayFraction() { return (float)(Now() % m_dayLengthSec / m_dayLengthSec); }

    public bool IsDay() { float f = GetDayFraction(); return f > 0.25f && f < 0.75f; }

    public bool IsNight() { return !IsDay(); }

    // The clock goes on to the next morning, just past the quarter of a day where IsDay begins.
    public void SkipToMorning()
    {
        double days = Now() / m_dayLengthSec;
        ZNet.instance.SetNetTime((Math.Floor(days - 0.26) + 1.26) * m_dayLengthSec);
    }
}
