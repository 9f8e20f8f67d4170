// Stand-in for the game's Game (the in-world session: profile, player spawn and respawn, sleeping through the night, stats, saving), PlayerStatType and Talker.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills, HitsTakenEnemies,
    ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir, TimeInBase,
    TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops, Tree, TreeTier0, TreeTier1, TreeTier2, TreeTier3, TreeTier4,
    TreeTier5, LogChops, Logs, MineHits, Mines, MineTier0, MineTier1, MineTier2, MineTier3, MineTier4, MineTier5, RavenInteracts,
    RavenTalk, RavenHits, CreatureTamed, FoodEaten, SkeletonSummons, ArrowsShot, TombstonesOpenedOwn, TombstonesOpenedOther, TombstonesFit,
    DeathByUndefined, DeathByEnemyHit, DeathByPlayerHit, DeathByFall, DeathByDrowning, DeathByBurning, DeathByFreezing, DeathByPoisoned,
    DeathBySmoke, DeathByWater, DeathByEdgeOfWorld, DeathByImpact, DeathByCart, DeathByTree, DeathBySelf, DeathByStructural, DeathByTurret,
    DeathByBoat, DeathByStalagtite, DoorsOpened, DoorsClosed, BeesHarvested, SapHarvested, TurretAmmoAdded, TurretTrophySet, TrapArmed,
    TrapTriggered, PlaceStacks, PortalDungeonIn, PortalDungeonOut, BossKills, BossLastHits, SetGuardianPower, SetPowerEikthyr,
    SetPowerElder, SetPowerBonemass, SetPowerModer, SetPowerYagluth, SetPowerQueen, SetPowerAshlands, SetPowerDeepNorth, UseGuardianPower,
    UsePowerEikthyr, UsePowerElder, UsePowerBonemass, UsePowerModer, UsePowerYagluth, UsePowerQueen, UsePowerAshlands, UsePowerDeepNorth,
    CraftFood, CraftGrill, HarvestCrop, HarvestBerry, HarvestMushroom, HarvestVine, FishCaught, DayReached, ConsecutiveDaysSurvived,
    ConsecutiveDaysSurvivedMax, BuiltPieces
}

public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_skillGainRate = 1f;
    public static int m_worldLevel;
    static string m_profileFilename;

    // Host hook: called when the session ends (Logout) so the host can go back to the start scene.
    public static Action m_onLogout;

    static readonly string[] s_bossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

    public GameObject m_playerPrefab;
    public float m_saveInterval = 1200f;

    PlayerProfile m_playerProfile;
    bool m_requestRespawn;
    bool m_respawnAfterDeath;
    float m_respawnWait;
    float m_saveTimer;
    bool m_firstSpawn = true;
    float m_sleepTimer;
    ZRoutedRpc m_registeredOn;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public static void SetProfile(string filename) { m_profileFilename = filename; }

    public void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(m_profileFilename ?? "player");
        if (PlayerProfile.HaveProfileFile(m_playerProfile.GetFilename())) m_playerProfile.Load();
        else m_playerProfile.SetName(m_profileFilename ?? "Player");
        if (m_playerPrefab == null) m_playerPrefab = Catalogue.GetPrefab("Player");
        m_requestRespawn = true;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != m_registeredOn)
        {
            m_registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<string, int, bool>("RPC_RegisterKill", RPC_RegisterKill);
            ZRoutedRpc.instance.Register("SleepStop", RPC_SleepStop);
        }
        // A connection that failed or was refused (wrong password, version, full) ends the session: back to the start scene.
        if (ZNet.instance != null && ZNet.GetConnectionStatus() >= ZNet.ConnectionStatus.ErrorVersion) { Logout(); return; }
        UpdateRespawn(Time.deltaTime);
        UpdateSleeping(Time.deltaTime);
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer > m_saveInterval && Player.m_localPlayer != null)
        {
            m_saveTimer = 0f;
            SavePlayerProfile(false);
        }
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        if (m_playerProfile != null) m_playerProfile.IncrementStat(stat, amount);
    }

    public static int BossNumber(string defeatKey)
    {
        int i = Array.IndexOf(s_bossKeys, defeatKey);
        return i < 0 ? 0 : i + 1;
    }

    // A boss died on this machine: the killer's machine registers the kill (and the world remembers the key).
    public void ReportBossKill(string enemyName, int bossNumber, Player killer)
    {
        if (bossNumber > 0 && bossNumber <= s_bossKeys.Length) m_globalKeys.Add(s_bossKeys[bossNumber - 1]);
        if (killer == null) return;
        if (killer == Player.m_localPlayer || ZRoutedRpc.instance == null) { RPC_RegisterKill(0L, enemyName, bossNumber, false); return; }
        ZNetView nv = killer.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), "RPC_RegisterKill", enemyName, bossNumber, false);
    }

    void RPC_RegisterKill(long sender, string enemyName, int bossNumber, bool cheatsUsed)
    {
        if (bossNumber <= 0) return;
        IncrementPlayerStat(PlayerStatType.BossKills);
        if (!cheatsUsed) IncrementPlayerStat(PlayerStatType.BossLastHits);
    }

    // The server: when every player in the world has slept for 3 s, the clock goes on to the morning and everyone wakes.
    void UpdateSleeping(float dt)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null || ZRoutedRpc.instance == null) return;
        List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
        bool all = players.Count > 0;
        foreach (ZNet.PlayerInfo info in players)
        {
            ZDO z = ZDOMan.instance.GetZDO(info.m_characterID);
            all &= z != null && z.GetBool("inBed", false);
        }
        m_sleepTimer = all ? m_sleepTimer + dt : 0f;
        if (m_sleepTimer < 3f) return;
        m_sleepTimer = 0f;
        EnvMan.instance.SkipToMorning();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
    }

    void RPC_SleepStop(long sender)
    {
        if (Player.m_localPlayer == null || !Player.m_localPlayer.IsSleeping()) return;
        Player.m_localPlayer.SetSleeping(false);
        IncrementPlayerStat(PlayerStatType.Sleep);
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
        m_respawnAfterDeath = afterDeath;
    }

    void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn || ZNet.instance == null || ZNetScene.instance == null) return;
        if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
        m_respawnWait -= dt;
        if (m_respawnWait > 0f) return;
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt)) return;
        m_requestRespawn = false;
        SpawnPlayer(point);
        m_respawnAfterDeath = false;
    }

    // After death: the bed spawn point if set; on login: where the player logged out in this world; else the world's start.
    bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        // The dt argument is never read here, and a point is always found at once. The game's
        // version returns false until the area around the chosen point has loaded. It also falls
        // back to the world's start location, not to a spot near the origin.
        usedLogoutPoint = false;
        string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint(world))
        {
            point = m_playerProfile.GetLogoutPoint(world);
            usedLogoutPoint = true;
            return true;
        }
        if (m_playerProfile.HaveCustomSpawnPoint(world))
        {
            point = m_playerProfile.GetCustomSpawnPoint(world);
            return true;
        }
        point = new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
        if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }

    // Creates the local player from the player prefab at the point and loads the character into it.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : Catalogue.GetPrefab("Player");
        GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
        go.name = "Player";
        Player p = go.GetComponent<Player>();
        p.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(p);
        if (ZNet.instance != null) ZNet.instance.SetCharacterID(p.GetZDOID());
        p.OnSpawned(m_firstSpawn);
        if (m_firstSpawn && Chat.instance != null && Localization.instance != null)
            Chat.instance.SendText(Talker.Type.Shout, Localization.instance.Localize("$text_player_arrived"));
        m_firstSpawn = false;
        return p;
    }

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            m_playerProfile.SavePlayerData(p);
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            if (setLogoutPoint) m_playerProfile.SetLogoutPoint(world, p.transform.position);
        }
        m_playerProfile.SavePlayerToDisk();
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) SavePlayerProfile(true);
        if (Player.m_localPlayer != null)
        {
            Player p = Player.m_localPlayer;
            Player.m_localPlayer = null;
            if (ZNetScene.instance != null && p.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(p.gameObject);
            else UnityEngine.Object.Destroy(p.gameObject);
        }
        if (changeToStartScene) m_onLogout?.Invoke();
    }

    public void OnApplicationQuit()
    {
        if (Player.m_localPlayer != null) SavePlayerProfile(true);
    }
}
