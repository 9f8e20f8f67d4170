// Stand-in for the game's PlayerProfile (a character file: name, id, stats, per-world points, the player's save data), SaveSystem's profile listing, and PlayerCustomizaton.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerProfile
{
    const int Version = 1;

    // The data folder; characters go under characters_local. Null means World.SaveRoot (the host sets it from --dir).
    public static string SaveRoot;

    public partial class PlayerStats
    {
        public readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

        public float this[PlayerStatType type]
        {
            get { return m_stats.TryGetValue(type, out float v) ? v : 0f; }
            set { m_stats[type] = value; }
        }
    }

    partial class WorldPlayerData
    {
        public bool m_haveLogoutPoint, m_haveCustomSpawnPoint, m_haveDeathPoint;
        public Vector3 m_logoutPoint, m_customSpawnPoint, m_deathPoint;
    }

    // [0] this session, [1] the character's totals (saved).
    public PlayerStats[] m_playerStats = { new PlayerStats(), new PlayerStats() };

    string m_filename;
    string m_playerName = "";
    long m_playerID;
    byte[] m_playerData;
    readonly Dictionary<string, WorldPlayerData> m_worldData = new Dictionary<string, WorldPlayerData>();

    public PlayerProfile(string filename = null)
    {
        m_filename = string.IsNullOrEmpty(filename) ? "player" : filename;
        m_playerName = m_filename;
        m_playerID = System.Random.Shared.NextInt64(1, long.MaxValue);
    }

    static string Root => SaveRoot ?? World.SaveRoot;

    public static string GetCharacterFolderPath() { return Path.Combine(Root, "characters_local"); }

    static string PathOf(string filename) { return Path.Combine(GetCharacterFolderPath(), filename + ".fch"); }

    public string GetPath() { return PathOf(m_filename); }

    public static bool HaveProfileFile(string filename) { return File.Exists(PathOf(filename)); }

    // A profile of that (file) name exists.
    public static bool HaveProfile(string name) { return HaveProfileFile(name); }

    public string GetFilename() { return m_filename; }

    public string GetName() { return m_playerName; }

    public void SetName(string name) { m_playerName = name ?? ""; }

    public long GetPlayerID() { return m_playerID; }

    public float GetStat(PlayerStatType type) { return m_playerStats[1][type]; }

    public void IncrementStat(PlayerStatType type, float amount = 1f)
    {
        m_playerStats[0][type] += amount;
        m_playerStats[1][type] += amount;
    }

    WorldPlayerData Data(string world)
    {
        world = world ?? "";
        if (!m_worldData.TryGetValue(world, out WorldPlayerData d)) m_worldData[world] = d = new WorldPlayerData();
        return d;
    }

    public bool HaveLogoutPoint(string world) { return Data(world).m_haveLogoutPoint; }
    public Vector3 GetLogoutPoint(string world) { return Data(world).m_logoutPoint; }
    public void SetLogoutPoint(string world, Vector3 point) { var d = Data(world); d.m_haveLogoutPoint = true; d.m_logoutPoint = point; }
    public void ClearLogoutPoint(string world) { Data(world).m_haveLogoutPoint = false; }
    public bool HaveCustomSpawnPoint(string world) { return Data(world).m_haveCustomSpawnPoint; }
    public Vector3 GetCustomSpawnPoint(string world) { return Data(world).m_customSpawnPoint; }
    public void SetCustomSpawnPoint(string world, Vector3 point) { var d = Data(world); d.m_haveCustomSpawnPoint = true; d.m_customSpawnPoint = point; }
    public void ClearCustomSpawnPoint(string world) { Data(world).m_haveCustomSpawnPoint = false; }
    public bool HaveDeathPoint() { return Data(CurrentWorld()).m_haveDeathPoint; }
    public Vector3 GetDeathPoint() { return Data(CurrentWorld()).m_deathPoint; }
    public void SetDeathPoint(Vector3 point) { var d = Data(CurrentWorld()); d.m_haveDeathPoint = true; d.m_deathPoint = point; }

    static string CurrentWorld() { return ZNet.instance != null ? ZNet.instance.GetWorldName() : ""; }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        m_playerName = player.GetPlayerName().Length > 0 ? player.GetPlayerName() : m_playerName;
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null && m_playerData.Length > 0) player.Load(new ZPackage(m_playerData));
    }

    /// <summary>
    /// The file layout here is this stub's own: version, name, ID, the saved stats by enum name,
    /// the per-world points, then the player data. The game's PlayerProfile also stores a hash of
    /// the data with the file. This stub neither writes that hash nor checks it in Load.
    /// </summary>
    public bool SavePlayerToDisk()
    {
        var pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_playerStats[1].m_stats.Count);
        foreach (KeyValuePair<PlayerStatType, float> kv in m_playerStats[1].m_stats) { pkg.Write(kv.Key.ToString()); pkg.Write(kv.Value); }
        pkg.Write(m_worldData.Count);
        foreach (KeyValuePair<string, WorldPlayerData> kv in m_worldData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value.m_haveLogoutPoint); pkg.Write(kv.Value.m_logoutPoint);
            pkg.Write(kv.Value.m_haveCustomSpawnPoint); pkg.Write(kv.Value.m_customSpawnPoint);
            pkg.Write(kv.Value.m_haveDeathPoint); pkg.Write(kv.Value.m_deathPoint);
        }
        pkg.Write(m_playerData ?? new byte[0]);
        try
        {
            Directory.CreateDirectory(GetCharacterFolderPath());
            string tmp = GetPath() + ".new";
            File.WriteAllBytes(tmp, pkg.GetArray());
            File.Move(tmp, GetPath(), true);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to save character " + m_filename + ": " + e.Message);
            return false;
        }
    }

    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
            int version = pkg.ReadInt();
            m_playerName = pkg.ReadString();
            m_playerID = pkg.ReadLong();
            m_playerStats[1].m_stats.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                float v = pkg.ReadSingle();
                if (Enum.TryParse(key, out PlayerStatType t)) m_playerStats[1][t] = v;
            }
            m_worldData.Clear();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var d = new WorldPlayerData();
                string key = pkg.ReadString();
                d.m_haveLogoutPoint = pkg.ReadBool(); d.m_logoutPoint = pkg.ReadVector3();
                d.m_haveCustomSpawnPoint = pkg.ReadBool(); d.m_customSpawnPoint = pkg.ReadVector3();
                d.m_haveDeathPoint = pkg.ReadBool(); d.m_deathPoint = pkg.ReadVector3();
                m_worldData[key] = d;
            }
            m_playerData = pkg.ReadByteArray();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Failed to load character " + m_filename + ": " + e.Message);
            return false;
        }
    }

    public static void RemoveProfile(string filename)
    {
        if (File.Exists(PathOf(filename))) File.Delete(PathOf(filename));
    }
}

public static partial class SaveSystem
{
    // Every character file in the data folder, loaded, sorted by name.
    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var list = new List<PlayerProfile>();
        string dir = PlayerProfile.GetCharacterFolderPath();
        if (!Directory.Exists(dir)) return list;
        // Only the local characters folder is listed here; the game's SaveSystem also lists
        // characters kept in cloud storage.
        foreach (string file in Directory.GetFiles(dir, "*.fch"))
        {
            var p = new PlayerProfile(Path.GetFileNameWithoutExtension(file));
            if (p.Load()) list.Add(p);
        }
        list.Sort((a, b) => string.Compare(a.GetName(), b.GetName(), StringComparison.OrdinalIgnoreCase));
        return list;
    }
}

// The character creator's look controls: body model, hair and beard choices, skin and hair colour sliders, put on the start scene's preview player.
public partial class PlayerCustomizaton : MonoBehaviour
{
    public Color m_skinColor0 = new Color(1f, 0.85f, 0.7f);
    public Color m_skinColor1 = new Color(0.35f, 0.22f, 0.15f);
    public Color m_hairColor0 = new Color(1f, 0.9f, 0.6f);
    public Color m_hairColor1 = new Color(0.2f, 0.15f, 0.1f);
    public float m_hairMaxLevel = 1f;
    public float m_hairMinLevel = 0.1f;
    public Slider m_skinHue;
    public Slider m_hairLevel;
    public Slider m_hairTone;

    List<ItemDrop> m_hairs = new List<ItemDrop>();
    List<ItemDrop> m_beards = new List<ItemDrop>();

    public void Awake()
    {
        m_hairs = new List<ItemDrop>();
        m_beards = new List<ItemDrop>();
        if (ObjectDB.instance == null) return;
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d == null || d.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Customization) continue;
            if (go.name.StartsWith("Hair", StringComparison.Ordinal)) m_hairs.Add(d);
            else if (go.name.StartsWith("Beard", StringComparison.Ordinal)) m_beards.Add(d);
        }
    }

    Player GetPlayer() { FejdStartup f = GetComponentInParent<FejdStartup>(); return f != null ? f.GetPreviewPlayer() : null; }

    // The sliders' colours go on the preview player every frame.
    void Update()
    {
        Player player = GetPlayer();
        if (player == null) return;
        Color skin = Color.Lerp(m_skinColor0, m_skinColor1, m_skinHue.value);
        player.SetSkinColor(new Vector3(skin.r, skin.g, skin.b));
        Color hair = Color.Lerp(m_hairColor0, m_hairColor1, m_hairTone.value) * Mathf.Lerp(m_hairMinLevel, m_hairMaxLevel, m_hairLevel.value);
        player.SetHairColor(new Vector3(hair.r, hair.g, hair.b));
    }

    public int GetPlayerModel() { Player player = GetPlayer(); return player != null ? player.GetPlayerModel() : 0; }

    // The second body has no beard.
    public void SetPlayerModel(int index)
    {
        Player player = GetPlayer();
        if (player == null) return;
        player.SetPlayerModel(Mathf.Clamp(index, 0, 1));
        if (index == 1) player.SetBeard("BeardNone");
    }

    void SetHair(int index)
    {
        Player player = GetPlayer();
        if (player != null && m_hairs.Count > 0) player.SetHair(m_hairs[Mathf.Clamp(index, 0, m_hairs.Count - 1)].gameObject.name);
    }

    void SetBeard(int index)
    {
        Player player = GetPlayer();
        if (player != null && m_beards.Count > 0) player.SetBeard(m_beards[Mathf.Clamp(index, 0, m_beards.Count - 1)].gameObject.name);
    }

    int GetHairIndex() { Player player = GetPlayer(); return player != null ? Math.Max(0, m_hairs.FindIndex(d => d.gameObject.name == player.GetHair())) : 0; }

    int GetBeardIndex() { Player player = GetPlayer(); return player != null ? Math.Max(0, m_beards.FindIndex(d => d.gameObject.name == player.GetBeard())) : 0; }
}
