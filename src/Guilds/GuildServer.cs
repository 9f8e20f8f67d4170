/*
 * Holds the authoritative guild state for one world on the server and applies every player request
 * to it. HandleOp maps the sender's connection to a player id and passes the request to Dispatch,
 * which routes it by operation code to an Op handler. Each handler checks permissions, changes
 * guilds, invites, diplomacy or cooldowns, and records what changed through Changed and
 * ChangedPlayer. Update runs the timed work: it refreshes peers, expires invites, sends the
 * changed sync packages and member positions, and does a debounced save. State lives in a
 * versioned binary file written through a temp file with a backup, and important actions are
 * appended to a plain-text audit log. Start must run before Update or HandleOp, because Init
 * builds the rules and loads the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Guilds
{
    // Authoritative in-memory guild database. The server is the single source of truth: clients
    // keep a copy that is refreshed with sync packages and speak in intents ("accept my
    // application") rather than in edits.
    public class GuildServer
    {
        /// <summary>
        /// Set by Start and cleared by Stop, so it is null whenever no guild server runs. Callers
        /// must check it before use.
        /// </summary>
        public static GuildServer Instance;
        /// <summary>
        /// Rebuilt from the config in Init and ReloadRules. Handlers read limits and costs from it
        /// at call time, so a reload takes effect on the next request.
        /// </summary>
        public Rules Rules;

        /// <summary>
        /// Guilds by id. Ids come from _nextGuildId, which is persisted, so a disbanded guild's id
        /// is not handed out again after a restart.
        /// </summary>
        readonly Dictionary<int, Guild> _guilds = new Dictionary<int, Guild>();
        /// <summary>
        /// Invitations and applications share this list and are told apart by IsApplication. A
        /// player may have several pending entries for different guilds. Join, OpCreate and
        /// DisbandGuild purge them in bulk, and ExpireInvites drops old ones.
        /// </summary>
        readonly List<Invite> _invites = new List<Invite>();
        /// <summary>
        /// One diplomacy record per pair of guilds, stored under Diplomacy.Key. A pair with no
        /// record counts as neutral (see RelationOf).
        /// </summary>
        readonly Dictionary<long, Diplomacy> _diplo = new Dictionary<long, Diplomacy>();
        /// <summary>
        /// The value is a UTC tick count. Until that moment the player cannot join or found a
        /// guild. Entries are written on leave, kick and disband, saved with the file, and pruned
        /// by ExpireInvites once they lie in the past.
        /// </summary>
        readonly Dictionary<long, long> _cooldownUntil = new Dictionary<long, long>(); // rejoin cooldown
        /// <summary>
        /// Reverse index from player id to guild id, derived from the member lists. It is not
        /// saved: LoadFrom rebuilds it, and Join, RemoveMember, OpCreate and DisbandGuild keep it
        /// in step.
        /// </summary>
        readonly Dictionary<long, int> _guildOf = new Dictionary<long, int>();
        /// <summary>
        /// Written to and read from the data file, so new guild ids keep rising across restarts.
        /// </summary>
        int _nextGuildId = 1;
        /// <summary>
        /// Set by every persistent change. Update checks it every 5 s, and Save clears it only
        /// after a successful write.
        /// </summary>
        bool _saveDirty;

        // ---- online state (rebuilt every peer refresh, never persisted) ----
        readonly Dictionary<long, long> _uidToPid = new Dictionary<long, long>();
        /// <summary>
        /// Maps a player id to its latest connection uid. IsOnline and MsgPlayer rely on it, so a
        /// player with no entry receives no messages.
        /// </summary>
        readonly Dictionary<long, long> _pidToUid = new Dictionary<long, long>();
        /// <summary>
        /// Last known name per player. The entry stays after a disconnect, so OpInvite pairs it
        /// with IsOnline.
        /// </summary>
        readonly Dictionary<long, string> _pidName = new Dictionary<long, string>();
        /// <summary>
        /// Last known position per player, read by SendPositions. As with names, an entry survives
        /// disconnects.
        /// </summary>
        readonly Dictionary<long, Vector3> _pidPos = new Dictionary<long, Vector3>();

        // stat rate limiting per player, 30 s windows
        readonly Dictionary<long, Dictionary<string, long>> _statWindow = new Dictionary<long, Dictionary<string, long>>();
        /// <summary>
        /// Start of each player's current 30 s window, in realtimeSinceStartup seconds. OpStats
        /// resets the window and its counters once more than 30 s have passed.
        /// </summary>
        readonly Dictionary<long, float> _statWindowStart = new Dictionary<long, float>();
        /// <summary>
        /// Keyed "guildId:playerId". The value is the last alert time, and OpIntruder suppresses
        /// repeats within 120 s.
        /// </summary>
        readonly Dictionary<string, float> _intruderCooldown = new Dictionary<string, float>();
        /// <summary>
        /// Keyed "guildId:bossName". It suppresses repeated reports of the same boss for one guild
        /// within 120 s, for example when several party members report a single kill.
        /// </summary>
        readonly Dictionary<string, float> _recentBossKills = new Dictionary<string, float>();

        // The sync to clients is a full summary, so only rebuild and send it when something
        // actually changed. Large guilds stay cheap; idle guilds send nothing at all.
        bool _allDirty = true;
        /// <summary>
        /// Guild ids whose own members need a fresh sync. FlushSync sends to the online members of
        /// these guilds and then clears the set.
        /// </summary>
        readonly HashSet<int> _dirtyGuilds = new HashSet<int>();
        /// <summary>
        /// Player ids whose personal view changed: invites, cooldown, or joining or losing a guild.
        /// They get a sync even if they no longer belong to any dirty guild.
        /// </summary>
        readonly HashSet<long> _dirtyPlayers = new HashSet<long>();

        /// <summary>
        /// A live view of the dictionary's values, not a copy. Enumerating it while a guild is
        /// created or disbanded throws.
        /// </summary>
        public IEnumerable<Guild> Guilds => _guilds.Values;

        /// <summary>
        /// Sets _allDirty because the rules are serialized at the head of every sync package, so
        /// every online client must receive the new values.
        /// </summary>
        public void ReloadRules()
        {
            Rules = GuildConfig.BuildRules();
            _allDirty = true;
            Plugin.Log.LogInfo("Guild rules reloaded from the config file.");
        }

        // ---------------- lifecycle ----------------

        string _dataPath;
        /// <summary>
        /// Audit log path, next to the data file with a .log extension.
        /// </summary>
        string _logPath;
        /// <summary>
        /// The world name with invalid file-name characters replaced. It names both the .dat and
        /// the .log file.
        /// </summary>
        string _world;

        /// <summary>
        /// Does nothing if a server instance already exists, so repeated calls do not reload or
        /// reset state.
        /// </summary>
        public static void Start()
        {
            if (Instance != null) return;
            Instance = new GuildServer();
            Instance.Init();
        }

        /// <summary>
        /// Saves whether or not anything is dirty. A failed save is only logged, and the instance
        /// is cleared either way, so later calls to Start build a fresh server from disk.
        /// </summary>
        public static void Stop()
        {
            if (Instance == null) return;
            try { Instance.Save(); }
            catch (Exception e) { Plugin.Log.LogError("Guild save failed on shutdown: " + e); }
            Instance = null;
        }

        void Init()
        {
            Rules = GuildConfig.BuildRules();
            // Falls back to "world" when no network instance exists, so all such sessions share
            // one file pair.
            _world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
            // Each invalid character becomes an underscore, so a world named "My:World" maps to
            // "My_World.dat" on platforms where ':' is invalid.
            foreach (char c in Path.GetInvalidFileNameChars()) _world = _world.Replace(c, '_');
            // The data lives in a fixed subfolder of the BepInEx config directory. CreateDirectory
            // does nothing when the folder already exists.
            string dir = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex"), "Guilds");
            Directory.CreateDirectory(dir);
            _dataPath = Path.Combine(dir, _world + ".dat");
            _logPath = Path.Combine(dir, _world + ".log");
            // Must follow the path setup above. On failure Load leaves the collections empty
            // rather than throwing, so the server still starts.
            Load();
            Plugin.Log.LogInfo("Guild server started for world '" + _world + "' with " + _guilds.Count + " guild(s).");
        }

        // the data file must never be lost: writes are atomic (temp file + move) and every save
        // keeps the previous file as a .bak. If the main file is unreadable, the backup is tried
        // before giving up, so a crash mid-save can never wipe the server.
        void Load()
        {
            // Tried in order: the main file first, then the backup left by the previous Save. The
            // first one that reads completely wins.
            string[] candidates = { _dataPath, _dataPath + ".bak" };
            foreach (string path in candidates)
            {
                if (!File.Exists(path)) continue;
                try
                {
                    // LoadFrom fills the collections directly, so a throw midway leaves partial
                    // data behind. The catch block below clears it.
                    LoadFrom(path);
                    // Loading from .bak means the main file was missing or unreadable, so the
                    // warning flags a possible loss of the last save.
                    if (path != _dataPath)
                        Plugin.Log.LogWarning("Guild data was restored from the backup file " + path);
                    return;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Could not read guild data from " + path + ": " + e.Message);
                    // Copies the bad file aside, overwriting any earlier .unreadable copy. A
                    // failed copy is ignored. The next Save deletes the old .bak and moves the
                    // main file into its place, so without this copy the bytes would not survive.
                    try { File.Copy(path, path + ".unreadable", true); } catch { }
                    // a corrupt attempt may have half-filled the collections, drop it before retrying
                    _guilds.Clear();
                    _invites.Clear();
                    _diplo.Clear();
                    _cooldownUntil.Clear();
                    _nextGuildId = 1;
                }
            }
        }

        void LoadFrom(string path)
        {
            // The read order must mirror Save field for field: magic, version, next id, then the
            // counted lists of guilds, invites, diplomacy and cooldown pairs.
            ZPackage p = new ZPackage(File.ReadAllBytes(path));
            // A wrong magic number throws, which sends Load on to the backup.
            if (p.ReadInt() != FileMagic) throw new Exception("not a guild file");
            int ver = p.ReadInt();
            // Files of any version up to FileVersion are accepted and read with the same layout.
            // Only a newer version is refused.
            if (ver > FileVersion) throw new Exception("file version " + ver + " is newer than supported");
            _nextGuildId = p.ReadInt();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                Guild g = Guild.Read(p);
                // Indexed by the stored id. If the file held a duplicate id, the later guild
                // replaces the earlier one.
                _guilds[g.Id] = g;
            }
            n = p.ReadInt();
            for (int i = 0; i < n; i++) _invites.Add(Invite.Read(p));
            n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                Diplomacy d = Diplomacy.Read(p);
                // Stored under the key rebuilt from its own A and B, so lookups by RelationOf and
                // OpDiplomacy find it.
                _diplo[Diplomacy.Key(d.A, d.B)] = d;
            }
            n = p.ReadInt();
            // C# evaluates the indexer before the assigned value, so the first ReadLong is the
            // player id and the second is the cooldown end, matching the order Save writes them
            // in.
            for (int i = 0; i < n; i++) _cooldownUntil[p.ReadLong()] = p.ReadLong();
            // The membership index is derived only after every guild is in place.
            RebuildIndex();
        }

        /// <summary>
        /// Written first by Save and checked first by LoadFrom to reject files that are not guild
        /// data.
        /// </summary>
        const int FileMagic = 0x56474C44; // VGLD
        /// <summary>
        /// Raising this makes older builds refuse the new files, because LoadFrom throws when a
        /// file's version is higher than its own.
        /// </summary>
        const int FileVersion = 1;

        /// <summary>
        /// Serializes everything persistent into one package, then replaces the file in three
        /// steps: write a temp file, move the current file to .bak, move the temp file into place.
        /// Online state, dirty flags and rate-limit windows are not saved.
        /// </summary>
        public void Save()
        {
            ZPackage p = new ZPackage();
            p.Write(FileMagic);
            p.Write(FileVersion);
            p.Write(_nextGuildId);
            p.Write(_guilds.Count);
            foreach (Guild g in _guilds.Values) g.Write(p);
            p.Write(_invites.Count);
            foreach (Invite i in _invites) i.Write(p);
            p.Write(_diplo.Count);
            foreach (Diplomacy d in _diplo.Values) d.Write(p);
            p.Write(_cooldownUntil.Count);
            foreach (KeyValuePair<long, long> kv in _cooldownUntil)
            {
                p.Write(kv.Key);
                p.Write(kv.Value);
            }
            string tmp = _dataPath + ".tmp";
            // If this write throws, the existing data file and backup are untouched, and the
            // exception reaches Update or Stop, which log it.
            File.WriteAllBytes(tmp, p.GetArray());
            if (File.Exists(_dataPath))
            {
                // File.Move throws when the destination exists, so the previous backup must be
                // deleted before the rotation.
                if (File.Exists(_dataPath + ".bak")) File.Delete(_dataPath + ".bak");
                // Between this move and the next one no main file exists. A crash in that gap
                // leaves the new data in .tmp and the previous data in .bak, which Load then uses.
                File.Move(_dataPath, _dataPath + ".bak");
            }
            File.Move(tmp, _dataPath);
            // Cleared only after the final move succeeds, so a failed save is retried on Update's
            // next 5 s tick.
            _saveDirty = false;
        }

        /// <summary>
        /// Appends one line per call, prefixed with a UTC timestamp in "yyyy-MM-dd HH:mm:ss" form.
        /// I/O errors are swallowed so an audit failure never aborts the operation that logs it.
        /// </summary>
        void AuditLog(string text)
        {
            try
            {
                File.AppendAllText(_logPath,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Clears and refills the player-to-guild index from every member list. A player listed in
        /// two guilds ends up indexed to whichever is enumerated last.
        /// </summary>
        void RebuildIndex()
        {
            _guildOf.Clear();
            foreach (Guild g in _guilds.Values)
                foreach (Member m in g.Members) _guildOf[m.PlayerId] = g.Id;
        }

        /// <summary>
        /// Marks the guild for a member sync and requests a save. Pass summary=false for changes
        /// that only the guild's own members see (vault, pins, invites, online status). Leave it
        /// true when something in GuildSummary changes, because every online player carries all
        /// summaries.
        /// </summary>
        void Changed(Guild g, bool summary = true)
        {
            if (g != null) _dirtyGuilds.Add(g.Id);
            if (summary) _allDirty = true;      // the per-guild summary of every other guild is stale too
            _saveDirty = true;
        }

        /// <summary>
        /// Queues a personal sync for the player and requests a save. Used when membership, invites
        /// or cooldown change for someone who may not be in the guild being changed.
        /// </summary>
        void ChangedPlayer(long pid) { _dirtyPlayers.Add(pid); _saveDirty = true; }

        // ---------------- main loop ----------------

        float _syncTimer, _posTimer, _peerTimer, _saveTimer, _expireTimer;

        /// <summary>
        /// dt is elapsed seconds. Every timer starts at zero, so all tasks run on the first call.
        /// Peers are refreshed before the sync flush, so a change marked by a reconnect goes out in
        /// the same tick.
        /// </summary>
        public void Update(float dt)
        {
            _peerTimer -= dt;
            if (_peerTimer <= 0f)
            {
                // Peer refresh runs once per second. It detects joins, leaves and character
                // switches and updates names and positions.
                _peerTimer = 1f;
                RefreshPeers();
            }

            _expireTimer -= dt;
            if (_expireTimer <= 0f)
            {
                // Invite and cooldown expiry runs once a minute. Expiry is measured in hours, so
                // finer timing would not change results.
                _expireTimer = 60f;
                ExpireInvites();
            }

            _syncTimer -= dt;
            if (_syncTimer <= 0f)
            {
                // Sync flushes every half second. Changes made within one interval are combined
                // into one package per affected player.
                _syncTimer = 0.5f;
                FlushSync();
            }

            _posTimer -= dt;
            if (_posTimer <= 0f)
            {
                // Positions go out every 2 s, and only when Rules.ShareMemberPositions is on
                // (checked inside SendPositions).
                _posTimer = 2f;
                SendPositions();
            }

            _saveTimer -= dt;
            if (_saveTimer <= 0f)
            {
                // Saves are debounced to at most one every 5 s, and only if something persistent
                // changed since the last successful save.
                _saveTimer = 5f;
                if (_saveDirty)
                {
                    try { Save(); }
                    catch (Exception e) { Plugin.Log.LogError("Guild save failed: " + e.Message); }
                }
            }
        }

        // Who is actually in the world right now. On a dedicated server GetPeers() lists every
        // connection including players still loading, so only count real, loaded characters.
        System.Collections.Generic.IEnumerable<long> OnlineUids()
        {
            // A lazy iterator: nothing is yielded until RefreshPeers enumerates it. With no
            // network instance the sequence is empty.
            if (ZNet.instance == null) yield break;
            // The host of a non-dedicated server is not among the peers, so it is yielded under
            // its own uid.
            if (!ZNet.instance.IsDedicated()) yield return ZNet.GetUID(); // listen server host
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) yield return peer.m_uid;
        }

        /// <summary>
        /// Compares the connections currently in the world with the known uid-to-player map. A uid
        /// is a reconnect when it is new or now resolves to a different player id, for example
        /// after a character switch. Reconnects get a full sync and the message of the day. Missing
        /// uids are dropped, and their guilds are marked so members see the online list change.
        /// </summary>
        void RefreshPeers()
        {
            HashSet<long> present = new HashSet<long>();
            foreach (long uid in OnlineUids())
            {
                long pid;
                string name;
                Vector3 pos;
                // A uid that cannot be resolved is left out of present, so the cleanup loop below
                // treats it as gone for now.
                if (!Resolve(uid, out pid, out name, out pos) || pid == 0) continue;
                present.Add(uid);
                bool reconnect = !_uidToPid.ContainsKey(uid) || _uidToPid[uid] != pid;
                _uidToPid[uid] = pid;
                _pidToUid[pid] = uid;
                _pidName[pid] = name;
                _pidPos[pid] = pos;
                Guild g = GuildOf(pid);
                if (g != null)
                {
                    Member m = g.GetMember(pid);
                    // Updated every second in memory without setting _saveDirty, so last-seen
                    // times reach disk only along with other changes.
                    m.LastSeenTicks = DateTime.UtcNow.Ticks;
                    // An in-game name change is copied into the member record and marks the
                    // summary dirty, because member names are part of every guild summary.
                    if (m.Name != name && !string.IsNullOrEmpty(name)) { m.Name = name; Changed(g); }
                }
                if (reconnect)
                {
                    // Sent directly instead of waiting for FlushSync, so a newly connected client
                    // has its state at once.
                    SendSyncTo(uid);
                    if (g != null)
                    {
                        if (!string.IsNullOrEmpty(g.Motd))
                            SendMsg(uid, MsgKind.Motd, "[" + g.Tag + "] " + g.Motd);
                        // Summary-less change: only the guild's own members need the updated
                        // online list.
                        Changed(g, false);
                    }
                }
            }

            // Iterates a copy of the keys because entries are removed inside the loop.
            foreach (long uid in new List<long>(_uidToPid.Keys))
            {
                if (present.Contains(uid)) continue;
                long pid = _uidToPid[uid];
                _uidToPid.Remove(uid);
                long cur;
                // The reverse entry is removed only if it still points at this uid. A player who
                // reconnected under a new uid in the same pass keeps the new mapping.
                if (_pidToUid.TryGetValue(pid, out cur) && cur == uid) _pidToUid.Remove(pid);
                Guild g = GuildOf(pid);
                if (g != null) Changed(g, false);
            }
        }

        /// <summary>
        /// Finds a connection's player id, name and position. The host reads the local Player
        /// object. Remote peers prefer values from their character's ZDO and fall back to the
        /// peer's own fields. Returns false when no non-zero player id can be found.
        /// </summary>
        bool Resolve(long uid, out long pid, out string name, out Vector3 pos)
        {
            pid = 0;
            name = "";
            pos = Vector3.zero;
            if (ZNet.instance == null) return false;
            // On a listen server the host's uid belongs to the local player, who is not reached
            // through a peer object.
            if (uid == ZNet.GetUID() && !ZNet.instance.IsDedicated())
            {
                Player lp = Player.m_localPlayer;
                if (lp == null) return false;
                pid = lp.GetPlayerID();
                name = lp.GetPlayerName();
                pos = lp.transform.position;
                return pid != 0;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null) return false;
            name = peer.m_playerName ?? "";
            pos = peer.m_refPos;
            // A peer without a spawned character has no character id, so the name and position
            // from the peer fields stay.
            ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo != null)
            {
                // Zero when the ZDO lacks the player-id field. The peer's m_playerID then fills in
                // below.
                pid = zdo.GetLong(ZDOVars.s_playerID, 0L);
                pos = zdo.GetPosition();
                string n = zdo.GetString(ZDOVars.s_playerName, "");
                if (!string.IsNullOrEmpty(n)) name = n;
            }
            // Used when the ZDO is missing or carries no id.
            if (pid == 0) pid = peer.m_playerID;
            return pid != 0;
        }

        /// <summary>
        /// Online means a player id has a current connection in _pidToUid, which RefreshPeers and
        /// HandleOp maintain.
        /// </summary>
        bool IsOnline(long pid) { return _pidToUid.ContainsKey(pid); }

        void ExpireInvites()
        {
            // For example, with InviteExpireHours at 48, any invite or application created more
            // than 48 hours ago is removed.
            long cutoff = DateTime.UtcNow.Ticks - TimeSpan.TicksPerHour * Rules.InviteExpireHours;
            // Only a removal marks everything dirty, because pending invites appear in several
            // players' syncs.
            if (_invites.RemoveAll(i => i.Ticks < cutoff) > 0) { _allDirty = true; _saveDirty = true; }
            long now = DateTime.UtcNow.Ticks;
            // Expired cooldowns are collected into a list before removal, since a dictionary
            // cannot change during enumeration. No save is requested because an expired entry
            // already acts as absent.
            foreach (long pid in new List<long>(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(_cooldownUntil, kv => kv.Value < now), kv => kv.Key)))
                _cooldownUntil.Remove(pid);
        }

        /// <summary>
        /// Returns null when the player is not indexed or the indexed guild no longer exists.
        /// </summary>
        public Guild GuildOf(long pid)
        {
            int gid;
            Guild g;
            return _guildOf.TryGetValue(pid, out gid) && _guilds.TryGetValue(gid, out g) ? g : null;
        }

        /// <summary>
        /// Builds the public view of a guild that every player receives. It holds identity, level,
        /// member ids and names, ward-access members, banner and territory size. Upgrades is copied
        /// into a new dictionary, while Buildings is assigned as it is.
        /// </summary>
        GuildSummary Summarize(Guild g)
        {
            GuildSummary s = new GuildSummary
            {
                Id = g.Id, Name = g.Name, Tag = g.Tag, Emblem = g.Emblem, Description = g.Description,
                ColorRgb = g.ColorRgb, Level = g.Level, MemberCount = g.Members.Count,
                MaxMembers = Rules.MembersMax(g.UpgradeLevel("Members")),
                HasBanner = g.HasBanner, BannerPos = g.BannerPos, TerritorySize = Rules.TerritorySize(g.UpgradeLevel("Territory")),
                Upgrades = new Dictionary<string, int>(g.Upgrades), Buildings = g.Buildings
            };
            Member leader = g.GetMember(g.LeaderId);
            // "?" is shown if the leader id has no member record.
            s.LeaderName = leader != null ? leader.Name : "?";
            foreach (Member m in g.Members)
            {
                s.MemberIds.Add(m.PlayerId);
                s.MemberNames.Add(m.Name);
                // Lists the members whose rank grants ward access, so clients can tell who has
                // access without the full rank table.
                if (g.Has(m.PlayerId, Perm.WardAccess)) s.WardMemberIds.Add(m.PlayerId);
            }
            return s;
        }

        /// <summary>
        /// Builds one player's sync in this order: rules, every guild summary, every diplomacy
        /// record, the player id and cooldown end, then an optional block with the player's full
        /// guild record, its invites and its online member ids, and finally the invites addressed
        /// to the player. The package is compressed, and its size grows with the total number of
        /// guilds.
        /// </summary>
        ZPackage BuildSync(long pid)
        {
            ZPackage inner = new ZPackage();
            Rules.Write(inner);
            inner.Write(_guilds.Count);
            foreach (Guild g in _guilds.Values) Summarize(g).Write(inner);
            inner.Write(_diplo.Count);
            foreach (Diplomacy d in _diplo.Values) d.Write(inner);
            inner.Write(pid);
            long cd;
            // 0 means no cooldown is recorded. An expired value may still be sent until
            // ExpireInvites prunes it.
            inner.Write((_cooldownUntil.TryGetValue(pid, out cd) ? cd : 0L));

            Guild mine = GuildOf(pid);
            // Flag before the optional block. The reader must check it to know whether the guild
            // record, its invites and its online list follow.
            inner.Write(mine != null);
            if (mine != null)
            {
                mine.Write(inner);
                // Both invitations sent by the guild and applications to it, so officers can see
                // and answer applications.
                List<Invite> guildInvites = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_invites, i => i.GuildId == mine.Id));
                inner.Write(guildInvites.Count);
                foreach (Invite i in guildInvites) i.Write(inner);

                List<long> online = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(mine.Members, m => IsOnline(m.PlayerId)), m => m.PlayerId));
                inner.Write(online.Count);
                foreach (long m in online) inner.Write(m);
            }

            // Invitations and applications where this player is the subject, across all guilds.
            List<Invite> mineInvites = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_invites, i => i.PlayerId == pid));
            inner.Write(mineInvites.Count);
            foreach (Invite i in mineInvites) i.Write(inner);

            ZPackage outer = new ZPackage();
            outer.WriteCompressed(inner);
            return outer;
        }

        /// <summary>
        /// Does nothing for a uid with no known player, so syncs go only to resolved connections.
        /// </summary>
        void SendSyncTo(long uid)
        {
            long pid;
            if (!_uidToPid.TryGetValue(uid, out pid)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_G_Sync", BuildSync(pid));
        }

        /// <summary>
        /// Sends a sync to each online player whose view is stale. With _allDirty everyone gets
        /// one. Otherwise a player gets one if listed in _dirtyPlayers or indexed to a dirty guild.
        /// For example, a vault deposit in guild 3 reaches only guild 3's online members, while a
        /// player kicked from it is reached through _dirtyPlayers.
        /// </summary>
        void FlushSync()
        {
            if (!_allDirty && _dirtyGuilds.Count == 0 && _dirtyPlayers.Count == 0) return;
            // Iterates a snapshot of the online map.
            foreach (KeyValuePair<long, long> kv in new System.Collections.Generic.List<KeyValuePair<long, long>>(_uidToPid))
            {
                long pid = kv.Value;
                bool need = _allDirty || _dirtyPlayers.Contains(pid);
                if (!need)
                {
                    int gid;
                    need = _guildOf.TryGetValue(pid, out gid) && _dirtyGuilds.Contains(gid);
                }
                if (need) SendSyncTo(kv.Key);
            }
            // All flags are cleared even for players who were offline. They get a full sync
            // through RefreshPeers when they reconnect.
            _allDirty = false;
            _dirtyGuilds.Clear();
            _dirtyPlayers.Clear();
        }

        /// <summary>
        /// Each guild with at least two online members gets one package listing those members and
        /// their positions, and the same package goes to each of them. A lone online member has no
        /// one to see, so no package is built.
        /// </summary>
        void SendPositions()
        {
            if (!Rules.ShareMemberPositions) return;
            foreach (Guild g in _guilds.Values)
            {
                List<Member> online = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(g.Members, m => IsOnline(m.PlayerId)));
                if (online.Count < 2) continue;
                ZPackage p = new ZPackage();
                p.Write(online.Count);
                foreach (Member m in online)
                {
                    Vector3 pos;
                    // A member with no cached position is sent at Vector3.zero.
                    _pidPos.TryGetValue(m.PlayerId, out pos);
                    new OnlineMember { PlayerId = m.PlayerId, Name = m.Name, Pos = pos }.Write(p);
                }
                foreach (Member m in online)
                    ZRoutedRpc.instance.InvokeRoutedRPC(_pidToUid[m.PlayerId], "VO_G_Pos", p);
            }
        }

        /// <summary>
        /// Sends straight to a connection uid. MsgKind is sent as an int.
        /// </summary>
        public void SendMsg(long uid, MsgKind kind, string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_G_Msg", (int)kind, text);
        }

        /// <summary>
        /// Messages to offline players are dropped, not queued.
        /// </summary>
        void MsgPlayer(long pid, MsgKind kind, string text)
        {
            long uid;
            if (_pidToUid.TryGetValue(pid, out uid)) SendMsg(uid, kind, text);
        }

        // Delivers to guild members; with a permission it addresses only those who hold it.
        void Broadcast(Guild g, MsgKind kind, string text, Perm needed = Perm.None)
        {
            foreach (Member m in g.Members)
                if (needed == Perm.None || g.Has(m.PlayerId, needed)) MsgPlayer(m.PlayerId, kind, text);
        }

        /// <summary>
        /// Sends coins and item records to a client. The package holds the coin amount, the item
        /// count, then each item. A null list is sent as zero items. Withdrawals, refunds and
        /// disbanding all return goods through this.
        /// </summary>
        void Give(long uid, List<ItemRecord> items, long coins)
        {
            ZPackage p = new ZPackage();
            p.Write(coins);
            p.Write(items == null ? 0 : items.Count);
            if (items != null) foreach (ItemRecord i in items) i.Write(p);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_G_Give", p);
        }

        void Refund(long uid, ItemRecord item, long coins, string reason)
        {
            // A refund is a Give of one item or none, optionally followed by an error message with
            // the reason.
            Give(uid, item != null ? new List<ItemRecord> { item } : null, coins);
            if (!string.IsNullOrEmpty(reason)) SendMsg(uid, MsgKind.Error, reason);
        }

        // ---------------- operations ----------------

        public void HandleOp(long uid, int opCode, ZPackage p)
        {
            // Resolves the sender afresh on every request and writes the online maps directly, so
            // a player who just connected can act before the next RefreshPeers.
            long pid;
            string name;
            Vector3 pos;
            if (!Resolve(uid, out pid, out name, out pos))
            {
                // Nothing is read from the package in this case.
                SendMsg(uid, MsgKind.Error, "Your character is not loaded yet.");
                return;
            }
            _uidToPid[uid] = pid;
            _pidToUid[pid] = uid;
            _pidName[pid] = name;
            _pidPos[pid] = pos;
            // The raw code is cast without a range check. Codes not handled below reach the
            // default branch of the second switch.
            Op op = (Op)opCode;
            // Any exception in a handler is logged and answered with a generic error. Changes made
            // before the throw stay in memory.
            try { Dispatch(uid, pid, name, pos, op, p); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Guild op " + op + " from " + name + " failed: " + e);
                SendMsg(uid, MsgKind.Error, "The server could not process that request.");
            }
        }

        /// <summary>
        /// Works in two stages. Operations that need no guild are handled and return in the first
        /// switch. For all others the sender's guild and member record are looked up once and
        /// passed to the handler. Arguments are read from the package in argument order, which C#
        /// evaluates left to right.
        /// </summary>
        void Dispatch(long uid, long pid, string name, Vector3 pos, Op op, ZPackage p)
        {
            // none of these require a guild
            switch (op)
            {
                case Op.RequestSync:
                    // Sends the sender's full view at once, outside the dirty-flag flush.
                    SendSyncTo(uid);
                    return;
                case Op.Create:
                    // Reads name, tag, color, emblem and paid coins in that order. The coins were
                    // taken from the player by the client and come back through Refund or Give if
                    // anything fails.
                    OpCreate(uid, pid, name, GuildOf(pid), p.ReadString(), p.ReadString(), p.ReadInt(), p.ReadString(), p.ReadLong());
                    return;
                case Op.Apply:
                    OpApply(uid, pid, name, GuildOf(pid), p.ReadInt());
                    return;
                case Op.WithdrawApplication:
                {
                    int gid = p.ReadInt();
                    // Removes only the sender's own application to that guild. Everything is
                    // marked dirty even when nothing was removed.
                    _invites.RemoveAll(i => i.IsApplication && i.PlayerId == pid && i.GuildId == gid);
                    _allDirty = true; _saveDirty = true;
                    return;
                }
                case Op.AcceptInvite:
                    OpAcceptInvite(uid, pid, name, GuildOf(pid), p.ReadInt());
                    return;
                case Op.DeclineInvite:
                {
                    int gid = p.ReadInt();
                    // Removes only invitations (not applications) to the sender from that guild.
                    _invites.RemoveAll(i => !i.IsApplication && i.PlayerId == pid && i.GuildId == gid);
                    _allDirty = true; _saveDirty = true;
                    return;
                }
                case Op.BossKill:
                    // These handlers run without the guild check and look up the guild, or ignore
                    // the request, themselves.
                    OpBossKill(pid, name, p.ReadString(), p.ReadInt());
                    return;
                case Op.Admin:
                    OpAdmin(uid, pid, name, p.ReadString());
                    return;
                case Op.BannerRemoved:
                    // Any player may report a removed banner. The handler matches the position
                    // against recorded banners.
                    OpBannerRemoved(name, p.ReadVector3());
                    return;
                case Op.Intruder:
                    OpIntruder(pid, name, p.ReadInt());
                    return;
            }

            Guild g = GuildOf(pid);
            if (g == null)
            {
                // Items in flight always come back, even from a player who just lost the guild.
                if (op == Op.VaultDeposit) { Refund(uid, ItemRecord.Read(p), 0, "You are not in a guild."); return; }
                // Coin deposits are refunded the same way: the amount is read and sent straight
                // back.
                if (op == Op.CoinDeposit) { Refund(uid, null, p.ReadLong(), "You are not in a guild."); return; }
                SendMsg(uid, MsgKind.Error, "You are not in a guild.");
                return;
            }
            // Non-null for every guild member, because the index and the member lists are changed
            // together.
            Member me = g.GetMember(pid);

            switch (op)
            {
                case Op.Invite:
                    OpInvite(uid, pid, name, g, p.ReadString());
                    break;
                case Op.AcceptApplication:
                    OpAnswerApplication(uid, pid, name, g, p.ReadLong(), true);
                    break;
                case Op.DeclineApplication:
                    OpAnswerApplication(uid, pid, name, g, p.ReadLong(), false);
                    break;
                case Op.Leave:
                    OpLeave(uid, pid, name, g);
                    break;
                case Op.Disband:
                    OpDisband(uid, pid, name, g);
                    break;
                case Op.Kick:
                    OpKick(uid, pid, name, g, p.ReadLong());
                    break;
                case Op.Promote:
                    // -1 moves toward index 0 (promotion) and +1 away from it (demotion).
                    // OpPromote applies the same bounds to both.
                    OpPromote(uid, pid, name, g, p.ReadLong(), -1);
                    break;
                case Op.Demote:
                    OpPromote(uid, pid, name, g, p.ReadLong(), +1);
                    break;
                case Op.TransferLeader:
                    OpTransfer(uid, pid, name, g, p.ReadLong());
                    break;
                case Op.SetInfo:
                    OpSetInfo(uid, pid, name, g, p.ReadString(), p.ReadString(), p.ReadInt(), p.ReadString());
                    break;
                case Op.Rename:
                    OpRename(uid, pid, name, g, p.ReadString(), p.ReadString());
                    break;
                case Op.RankAdd:
                    OpRankAdd(uid, pid, name, g, p.ReadString());
                    break;
                case Op.RankEdit:
                    // Permissions arrive as an unsigned integer and are cast to Perm. OpRankEdit
                    // restricts them to bits the editor holds.
                    OpRankEdit(uid, pid, name, g, p.ReadInt(), p.ReadString(), (Perm)p.ReadUInt(), p.ReadLong());
                    break;
                case Op.RankMove:
                    OpRankMove(uid, pid, name, g, p.ReadInt(), p.ReadInt());
                    break;
                case Op.RankRemove:
                    OpRankRemove(uid, pid, name, g, p.ReadInt());
                    break;
                case Op.VaultDeposit:
                    OpVaultDeposit(uid, pid, name, g, ItemRecord.Read(p));
                    break;
                case Op.VaultWithdraw:
                    // The flag selects the armory (true) or the warehouse (false), followed by the
                    // entry index and the amount.
                    OpVaultWithdraw(uid, pid, name, g, p.ReadBool(), p.ReadInt(), p.ReadInt());
                    break;
                case Op.CoinDeposit:
                    OpCoinDeposit(uid, pid, name, g, p.ReadLong());
                    break;
                case Op.CoinWithdraw:
                    OpCoinWithdraw(uid, pid, name, g, me, p.ReadLong());
                    break;
                case Op.Donate:
                    OpDonate(uid, pid, name, g, p.ReadLong());
                    break;
                case Op.Diplomacy:
                    OpDiplomacy(uid, pid, name, g, p.ReadInt(), (DiploAction)p.ReadInt());
                    break;
                case Op.BuyUpgrade:
                    OpBuyUpgrade(uid, pid, name, pos, g, p.ReadString());
                    break;
                case Op.ToggleBannerRespawn:
                    OpToggleRespawn(uid, g, me);
                    break;
                case Op.Chat:
                    OpChat(uid, pid, name, g, me, p.ReadString());
                    break;
                case Op.PinAdd:
                    OpPinAdd(uid, pid, g, p.ReadString(), p.ReadVector3(), p.ReadInt());
                    break;
                case Op.PinRemove:
                    OpPinRemove(uid, pid, g, p.ReadInt());
                    break;
                case Op.BannerPlaced:
                    OpBannerPlaced(uid, pid, name, g, p.ReadVector3());
                    break;
                case Op.StatReport:
                    OpStats(uid, pid, g, p);
                    break;
                default:
                    // The request has already been read up to its code. Unknown operations do
                    // nothing but reply with an error.
                    SendMsg(uid, MsgKind.Error, "Unknown request.");
                    break;
            }
        }

        /// <summary>
        /// Returns whether the member holds the permission. If not, it also tells the sender which
        /// permission is missing, so callers can simply return on false.
        /// </summary>
        bool Need(long uid, Guild g, long pid, Perm perm)
        {
            if (g.Has(pid, perm)) return true;
            SendMsg(uid, MsgKind.Error, "Your rank lacks the permission: " + PermInfo.Label(perm) + ".");
            return false;
        }

        // True if the actor outranks the target (leader outranks all; lower rank index = higher).
        bool Outranks(Guild g, long actor, long target)
        {
            // The leader outranks everyone but themselves, and nobody outranks the leader.
            // Otherwise a lower rank index wins. With ranks [Leader, Officer, Member, Recruit], an
            // Officer (1) outranks a Member (2), but two Officers do not outrank each other.
            if (actor == g.LeaderId) return target != actor;
            if (target == g.LeaderId) return false;
            return g.RankIndex(g.GetMember(actor).RankId) < g.RankIndex(g.GetMember(target).RankId);
        }

        /// <summary>
        /// Reports the remaining wait to the sender and returns true while a cooldown is active.
        /// Hours are rounded up, so 90 minutes left shows as 2 h.
        /// </summary>
        bool OnCooldown(long uid, long pid)
        {
            long until;
            if (_cooldownUntil.TryGetValue(pid, out until) && until > DateTime.UtcNow.Ticks)
            {
                TimeSpan left = TimeSpan.FromTicks(until - DateTime.UtcNow.Ticks);
                SendMsg(uid, MsgKind.Error, "You left a guild recently. Wait " + Math.Ceiling(left.TotalHours) + " h before joining or founding one.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trimmed length must be 3 to 24, and the untrimmed string may not contain angle or square
        /// brackets or a newline. "  ab  " fails because it trims to 2 characters.
        /// </summary>
        static bool ValidName(string s) { return s != null && s.Trim().Length >= 3 && s.Trim().Length <= 24 && s.IndexOfAny(new[] { '<', '>', '[', ']', '\n' }) < 0; }
        static bool ValidTag(string s)
        {
            // Two to four characters, each an ASCII letter or digit. The c > 127 test rejects
            // non-ASCII letters such as 'Ä', which char.IsLetterOrDigit would accept. Callers
            // upper-case the tag first.
            if (s == null || s.Length < 2 || s.Length > 4) return false;
            foreach (char c in s) if (!char.IsLetterOrDigit(c) || c > 127) return false;
            return true;
        }
        /// <summary>
        /// Case-insensitive uniqueness check. Either a name clash or a tag clash counts as taken.
        /// exceptId skips the guild being renamed, and creation passes -1 so every guild is
        /// checked. A null name or tag skips that half of the test.
        /// </summary>
        bool NameTaken(string name, string tag, int exceptId)
        {
            foreach (Guild g in _guilds.Values)
            {
                if (g.Id == exceptId) continue;
                if (name != null && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
                if (tag != null && string.Equals(g.Tag, tag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        /// <summary>
        /// Null becomes empty, every '&lt;' and '&gt;' is removed, and the result is cut to max
        /// characters. "&lt;b&gt;hi&lt;/b&gt;" with max 5 becomes "b&gt;hi/" after removal gives
        /// "bhi/b".
        /// </summary>
        static string Clip(string s, int max) { s = s ?? ""; s = s.Replace("<", "").Replace(">", ""); return s.Length <= max ? s : s.Substring(0, max); }

        // ---- individual operations ----

        void Join(Guild g, long pid, string name)
        {
            // New members take the last rank in the list, which is the lowest in priority.
            g.Members.Add(new Member
            {
                PlayerId = pid, Name = name, RankId = g.Ranks[g.Ranks.Count - 1].Id,
                JoinedTicks = DateTime.UtcNow.Ticks, LastSeenTicks = DateTime.UtcNow.Ticks
            });
            _guildOf[pid] = g.Id;
            // Joining cancels every pending invitation and application for this player, in all
            // guilds.
            _invites.RemoveAll(i => i.PlayerId == pid);
            g.AddLog(name + " joined the guild.");
            // Broadcast after the member is added, so the newcomer receives the notice as well.
            Broadcast(g, MsgKind.Notice, name + " joined the guild.");
            AuditLog("[" + g.Tag + "] join " + name + " (" + pid + ")");
            Changed(g);
            ChangedPlayer(pid);
        }

        /// <summary>
        /// Removes the member, clears the index entry and starts the rejoin cooldown. With
        /// RejoinCooldownHours at 24, the player cannot join or found a guild for 24 hours. The
        /// broadcast runs after removal, so the departing player does not receive it. ChangedPlayer
        /// makes sure they still get a sync.
        /// </summary>
        void RemoveMember(Guild g, long pid, string text)
        {
            g.Members.RemoveAll(m => m.PlayerId == pid);
            _guildOf.Remove(pid);
            _cooldownUntil[pid] = DateTime.UtcNow.Ticks + TimeSpan.TicksPerHour * Rules.RejoinCooldownHours;
            g.AddLog(text);
            Broadcast(g, MsgKind.Notice, text);
            AuditLog("[" + g.Tag + "] " + text);
            Changed(g);
            ChangedPlayer(pid);
        }

        /// <summary>
        /// Validates in a fixed order and stops at the first error. Any error refunds the full
        /// payment with the reason. Overpayment is returned, the guild is built with four default
        /// ranks and the founder as leader, and the founder's pending invites are cleared.
        /// </summary>
        void OpCreate(long uid, long pid, string name, Guild cur, string gname, string tag, int color, string emblem, long paid)
        {
            gname = (gname ?? "").Trim();
            tag = (tag ?? "").Trim().ToUpperInvariant();
            string err = null;
            if (cur != null) err = "You are already in a guild.";
            else if (paid < Rules.CreateCost) err = "Founding a guild costs " + Rules.CreateCost + " coins.";
            else if (!ValidName(gname)) err = "The guild name must be 3-24 characters.";
            else if (!ValidTag(tag)) err = "The tag must be 2-4 letters or digits.";
            else if (NameTaken(gname, tag, -1)) err = "That guild name or tag is already taken.";
            else if (!Rules.EmblemList.Contains(emblem)) err = "That emblem is not allowed.";
            else
            {
                long cd;
                // The cooldown is checked inline rather than through OnCooldown, so the message
                // differs and no hours are shown.
                if (_cooldownUntil.TryGetValue(pid, out cd) && cd > DateTime.UtcNow.Ticks)
                    err = "You left a guild recently and cannot found one yet.";
            }
            if (err != null) { Refund(uid, null, paid, err); return; }

            // For example, with CreateCost 1000 and paid 1500, 500 coins go back.
            if (paid > Rules.CreateCost) Give(uid, null, paid - Rules.CreateCost);

            Guild g = new Guild
            {
                Id = _nextGuildId++, Name = gname, Tag = tag, ColorRgb = color & 0xFFFFFF,
                Emblem = emblem, LeaderId = pid, CreatedTicks = DateTime.UtcNow.Ticks
            };
            // StartingPoints seeds the guild's upgrade points.
            g.Points = Rules.StartingPoints;
            // Rank order defines priority. Index 0 is the leader rank, and OpPromote, OpTransfer
            // and OpRankMove rely on that.
            g.Ranks.Add(new Rank { Id = g.NextRankId++, Name = "Leader", Perms = Perm.All });
            // The Officer rank gets most permissions, with a daily treasury limit of 5000 coins.
            g.Ranks.Add(new Rank { Id = g.NextRankId++, Name = "Officer", Perms = Perm.Invite | Perm.Kick | Perm.Promote | Perm.EditInfo | Perm.ManageRanks | Perm.ViewLog | Perm.VaultDeposit | Perm.VaultTakeItems | Perm.VaultTakeCoins | Perm.WardAccess | Perm.BindWards | Perm.GuildChat | Perm.MapPins | Perm.Buildings, DailyCoinLimit = 5000 });
            g.Ranks.Add(new Rank { Id = g.NextRankId++, Name = "Member", Perms = Perm.ViewLog | Perm.VaultDeposit | Perm.VaultTakeItems | Perm.WardAccess | Perm.BindWards | Perm.GuildChat | Perm.MapPins });
            g.Ranks.Add(new Rank { Id = g.NextRankId++, Name = "Recruit", Perms = Perm.VaultDeposit | Perm.GuildChat });
            // The founder is placed directly at the leader rank rather than through Join, so no
            // join notice is broadcast.
            g.Members.Add(new Member { PlayerId = pid, Name = name, RankId = g.Ranks[0].Id, JoinedTicks = DateTime.UtcNow.Ticks, LastSeenTicks = DateTime.UtcNow.Ticks });
            g.AddLog(name + " founded the guild.");
            _guilds[g.Id] = g;
            _guildOf[pid] = g.Id;
            _invites.RemoveAll(i => i.PlayerId == pid);
            AuditLog("[" + tag + "] founded '" + gname + "' by " + name + " (" + pid + ")");
            SendMsg(uid, MsgKind.Center, "You founded " + gname + " [" + tag + "]");
            Changed(g);
            ChangedPlayer(pid);
        }

        void OpApply(long uid, long pid, string name, Guild cur, int gid)
        {
            // Rules in order: not already in a guild, applications enabled, the guild exists, no
            // cooldown, no duplicate. An unknown guild id or a repeated application is ignored
            // silently.
            if (cur != null) { SendMsg(uid, MsgKind.Error, "You are already in a guild."); return; }
            if (!Rules.AllowApplications) { SendMsg(uid, MsgKind.Error, "Applications are turned off on this server."); return; }
            Guild g;
            if (!_guilds.TryGetValue(gid, out g)) return;
            if (OnCooldown(uid, pid)) return;
            if (System.Linq.Enumerable.Any(_invites, i => i.IsApplication && i.PlayerId == pid && i.GuildId == gid)) return;
            _invites.Add(new Invite { GuildId = gid, PlayerId = pid, PlayerName = name, IsApplication = true, Ticks = DateTime.UtcNow.Ticks });
            // Only members holding the invite permission are told, since only they can answer
            // (OpAnswerApplication requires it).
            Broadcast(g, MsgKind.Notice, name + " applied to join the guild.", Perm.Invite);
            SendMsg(uid, MsgKind.Info, "Application sent to " + g.Name + ".");
            Changed(g, false);
            ChangedPlayer(pid);
        }

        void OpInvite(long uid, long pid, string name, Guild g, string targetName)
        {
            // The target is found by name among online players, case-insensitively and after
            // trimming. If two online players share a name, the last one enumerated is chosen.
            if (!Need(uid, g, pid, Perm.Invite)) return;
            long target = 0;
            foreach (KeyValuePair<long, string> kv in _pidName)
                if (IsOnline(kv.Key) && string.Equals(kv.Value, (targetName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) target = kv.Key;
            if (target == 0) { SendMsg(uid, MsgKind.Error, "No online player named '" + targetName + "'."); return; }
            // The name cache holds the target, because the lookup loop above found it there.
            if (GuildOf(target) != null) { SendMsg(uid, MsgKind.Error, _pidName[target] + " is already in a guild."); return; }
            // Capacity counts current members only. Pending invites do not reserve slots, so the
            // check is repeated on acceptance.
            if (g.Members.Count >= Rules.MembersMax(g.UpgradeLevel("Members"))) { SendMsg(uid, MsgKind.Error, "The guild is full."); return; }
            if (System.Linq.Enumerable.Any(_invites, i => !i.IsApplication && i.PlayerId == target && i.GuildId == g.Id)) { SendMsg(uid, MsgKind.Info, "Already invited."); return; }
            // Invitations and applications do not block each other. The duplicate check above only
            // covers invitations from this guild.
            _invites.Add(new Invite { GuildId = g.Id, PlayerId = target, PlayerName = _pidName[target], IsApplication = false, Ticks = DateTime.UtcNow.Ticks, InvitedBy = name });
            MsgPlayer(target, MsgKind.Center, name + " invited you to " + g.Name + " [" + g.Tag + "]. Open the guild window to answer.");
            SendMsg(uid, MsgKind.Info, "Invitation sent to " + _pidName[target] + ".");
            Changed(g, false);
            ChangedPlayer(target);
        }

        void OpAcceptInvite(long uid, long pid, string name, Guild cur, int gid)
        {
            if (cur != null) { SendMsg(uid, MsgKind.Error, "You are already in a guild."); return; }
            Guild g;
            // Only an invitation (not an application) from that guild to this player counts. If
            // the guild was disbanded, its invites were removed with it.
            Invite inv = System.Linq.Enumerable.FirstOrDefault(_invites, i => !i.IsApplication && i.PlayerId == pid && i.GuildId == gid);
            if (inv == null || !_guilds.TryGetValue(gid, out g)) { SendMsg(uid, MsgKind.Error, "That invitation is no longer valid."); return; }
            if (OnCooldown(uid, pid)) return;
            // Checked again at acceptance, because the guild may have filled since the invitation
            // was sent.
            if (g.Members.Count >= Rules.MembersMax(g.UpgradeLevel("Members"))) { SendMsg(uid, MsgKind.Error, "The guild is full."); return; }
            Join(g, pid, name);
            SendMsg(uid, MsgKind.Center, "Welcome to " + g.Name + "!");
        }

        void OpAnswerApplication(long uid, long pid, string name, Guild g, long applicant, bool accept)
        {
            // Answering needs the invite permission. An application that no longer exists, for
            // example because it expired or was withdrawn, is ignored silently.
            if (!Need(uid, g, pid, Perm.Invite)) return;
            Invite inv = System.Linq.Enumerable.FirstOrDefault(_invites, i => i.IsApplication && i.PlayerId == applicant && i.GuildId == g.Id);
            if (inv == null) return;
            if (!accept)
            {
                _invites.Remove(inv);
                MsgPlayer(applicant, MsgKind.Info, "Your application to " + g.Name + " was declined.");
                Changed(g, false);
                ChangedPlayer(applicant);
                return;
            }
            // If the applicant already joined another guild, the stale application is removed
            // instead of accepted.
            if (GuildOf(applicant) != null) { _invites.Remove(inv); SendMsg(uid, MsgKind.Error, inv.PlayerName + " already joined another guild."); Changed(g, false); return; }
            // A full guild keeps the application pending, so it can be accepted once a slot opens.
            if (g.Members.Count >= Rules.MembersMax(g.UpgradeLevel("Members"))) { SendMsg(uid, MsgKind.Error, "The guild is full."); return; }
            Join(g, applicant, inv.PlayerName);
            MsgPlayer(applicant, MsgKind.Center, "Your application was accepted. Welcome to " + g.Name + "!");
        }

        void OpLeave(long uid, long pid, string name, Guild g)
        {
            // A leader with other members must transfer leadership first. A sole leader leaving
            // dissolves the guild through OpDisband, which returns the vault to them.
            if (pid == g.LeaderId)
            {
                if (g.Members.Count > 1) { SendMsg(uid, MsgKind.Error, "Hand over leadership before leaving, or disband the guild."); return; }
                OpDisband(uid, pid, name, g);
                return;
            }
            RemoveMember(g, pid, name + " left the guild.");
            SendMsg(uid, MsgKind.Info, "You left " + g.Name + ".");
        }

        void OpDisband(long uid, long pid, string name, Guild g)
        {
            if (pid != g.LeaderId) { SendMsg(uid, MsgKind.Error, "Only the leader can disband the guild."); return; }
            DisbandGuild(g, uid, name + " disbanded the guild.");
        }

        /// <summary>
        /// Ends a guild. The armory, warehouse and treasury go to receiverUid (the disbanding
        /// leader or the admin), or to nobody when it is 0. Members are notified, unindexed and
        /// queued for syncs. Only the leader gets a rejoin cooldown. The guild's invites and
        /// diplomacy records are deleted.
        /// </summary>
        void DisbandGuild(Guild g, long receiverUid, string text)
        {
            List<ItemRecord> stock = new List<ItemRecord>();
            stock.AddRange(g.Armory);
            stock.AddRange(g.Warehouse);
            // The item records are handed to Give directly. The guild object is dropped from the
            // dictionary right after.
            if (receiverUid != 0) Give(receiverUid, stock, g.Treasury);
            // Broadcast before the index entries are removed, while the member list is still
            // intact.
            Broadcast(g, MsgKind.Center, text);
            foreach (Member m in g.Members) { _guildOf.Remove(m.PlayerId); ChangedPlayer(m.PlayerId); }
            // Checked because an admin disband can reach a guild whose leader id matches no
            // current member.
            if (System.Linq.Enumerable.Any(g.Members, m => m.PlayerId == g.LeaderId))
                _cooldownUntil[g.LeaderId] = DateTime.UtcNow.Ticks + TimeSpan.TicksPerHour * Rules.RejoinCooldownHours;
            _guilds.Remove(g.Id);
            _invites.RemoveAll(i => i.GuildId == g.Id);
            // Matching keys are collected first, since entries cannot be removed from the
            // dictionary while it is enumerated.
            foreach (long key in new List<long>(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(_diplo, kv => kv.Value.A == g.Id || kv.Value.B == g.Id), kv => kv.Key)))
                _diplo.Remove(key);
            AuditLog("[" + g.Tag + "] disbanded: " + text + " (vault: " + stock.Count + " stacks, " + g.Treasury + " coins returned)");
            // Everyone gets a new sync, because the guild disappears from every summary list.
            _allDirty = true; _saveDirty = true;
        }

        void OpKick(long uid, long pid, string name, Guild g, long target)
        {
            if (!Need(uid, g, pid, Perm.Kick)) return;
            Member victim = g.GetMember(target);
            if (victim == null) return;
            // Kicking needs the permission and a strictly higher rank, so officers cannot kick
            // each other and nobody can kick the leader.
            if (!Outranks(g, pid, target)) { SendMsg(uid, MsgKind.Error, "You can only kick members below your rank."); return; }
            RemoveMember(g, target, victim.Name + " was kicked by " + name + ".");
            MsgPlayer(target, MsgKind.Center, "You were removed from " + g.Name + ".");
        }

        /// <summary>
        /// Moves a lower-ranked member one step up or down. The new index must stay below the
        /// actor's own rank, above the leader rank, and inside the list. For example, in [Leader,
        /// Officer, Member, Recruit] an Officer cannot promote a Member (the new index 1 is not
        /// below their own 1), while the leader can. Demoting a Recruit at index 3 gives 4, which
        /// is refused as already lowest.
        /// </summary>
        void OpPromote(long uid, long pid, string name, Guild g, long target, int dir)
        {
            if (!Need(uid, g, pid, Perm.Promote)) return;
            Member victim = g.GetMember(target);
            if (victim == null || !Outranks(g, pid, target)) { SendMsg(uid, MsgKind.Error, "You can only change members below your rank."); return; }
            int newIdx = g.RankIndex(victim.RankId) + dir;      // dir -1 promotes (towards 0)
            int myIdx = pid == g.LeaderId ? 0 : g.RankIndex(g.GetMember(pid).RankId);
            // newIdx <= 0 stops even the leader from promoting someone into the leader rank.
            // Leadership changes only through OpTransfer.
            if (newIdx <= myIdx || (newIdx <= 0)) { SendMsg(uid, MsgKind.Error, "You can promote at most to one rank below your own."); return; }
            if (newIdx >= g.Ranks.Count) { SendMsg(uid, MsgKind.Error, "Already at the lowest rank."); return; }
            victim.RankId = g.Ranks[newIdx].Id;
            string text = victim.Name + (dir < 0 ? " was promoted to " : " was demoted to ") + g.Ranks[newIdx].Name + " by " + name + ".";
            g.AddLog(text);
            Broadcast(g, MsgKind.Notice, text);
            AuditLog("[" + g.Tag + "] " + text);
            Changed(g);
        }

        /// <summary>
        /// Only the leader can transfer, and only to another existing member. The successor takes
        /// rank 0 and the former leader drops to rank index 1, or to rank 0 if the guild has only
        /// one rank.
        /// </summary>
        void OpTransfer(long uid, long pid, string name, Guild g, long target)
        {
            if (pid != g.LeaderId) { SendMsg(uid, MsgKind.Error, "Only the leader can hand over leadership."); return; }
            Member succ = g.GetMember(target);
            if (succ == null || target == pid) return;
            g.LeaderId = target;
            succ.RankId = g.Ranks[0].Id;
            g.GetMember(pid).RankId = g.Ranks[Math.Min(1, g.Ranks.Count - 1)].Id;
            string text = name + " handed leadership to " + succ.Name + ".";
            g.AddLog(text);
            Broadcast(g, MsgKind.Center, text);
            AuditLog("[" + g.Tag + "] " + text);
            Changed(g);
        }

        /// <summary>
        /// Needs EditInfo. The message of the day is clipped to 200 characters and the description
        /// to 500. An emblem not in the rules' list is ignored silently and the old one is kept.
        /// </summary>
        void OpSetInfo(long uid, long pid, string name, Guild g, string motd, string desc, int color, string emblem)
        {
            if (!Need(uid, g, pid, Perm.EditInfo)) return;
            g.Motd = Clip(motd, 200);
            g.Description = Clip(desc, 500);
            g.ColorRgb = color & 0xFFFFFF;
            if (Rules.EmblemList.Contains(emblem)) g.Emblem = emblem;
            g.AddLog(name + " edited the guild info.");
            Changed(g);
        }

        /// <summary>
        /// Leader only. The same trimming, upper-casing and validation as at founding, and the
        /// uniqueness check skips this guild's own name and tag.
        /// </summary>
        void OpRename(long uid, long pid, string name, Guild g, string newName, string newTag)
        {
            if (pid != g.LeaderId) { SendMsg(uid, MsgKind.Error, "Only the leader can rename the guild."); return; }
            newName = (newName ?? "").Trim();
            newTag = (newTag ?? "").Trim().ToUpperInvariant();
            if (!ValidName(newName) || !ValidTag(newTag)) { SendMsg(uid, MsgKind.Error, "Name 3-24 characters, tag 2-4 letters or digits."); return; }
            if (NameTaken(newName, newTag, g.Id)) { SendMsg(uid, MsgKind.Error, "That name or tag is already taken."); return; }
            string text = name + " renamed the guild from " + g.Name + " [" + g.Tag + "] to " + newName + " [" + newTag + "].";
            g.Name = newName;
            g.Tag = newTag;
            g.AddLog(text);
            Broadcast(g, MsgKind.Notice, text);
            AuditLog(text);
            Changed(g);
        }

        /// <summary>
        /// The leader is treated as index 0 whatever their member record says. Others use their
        /// rank's position in the list.
        /// </summary>
        int MyRankIndex(Guild g, long pid) { return pid == g.LeaderId ? 0 : g.RankIndex(g.GetMember(pid).RankId); }

        /// <summary>
        /// Needs ManageRanks and room under Rules.MaxRanks. The new rank goes to the bottom with
        /// only GuildChat, so new members (who join at the last rank) land in it.
        /// </summary>
        void OpRankAdd(long uid, long pid, string name, Guild g, string rankName)
        {
            if (!Need(uid, g, pid, Perm.ManageRanks)) return;
            if (g.Ranks.Count >= Rules.MaxRanks) { SendMsg(uid, MsgKind.Error, "This guild already has the maximum of " + Rules.MaxRanks + " ranks."); return; }
            rankName = Clip(rankName, 20).Trim();
            if (rankName.Length == 0) rankName = "New rank";
            g.Ranks.Add(new Rank { Id = g.NextRankId++, Name = rankName, Perms = Perm.GuildChat });
            g.AddLog(name + " added the rank " + rankName + ".");
            Changed(g);
        }

        /// <summary>
        /// The leader rank may only be renamed, and only by the leader. Its permissions and limit
        /// never change here. Other ranks must sit strictly below the editor's own rank, and every
        /// requested permission bit must be one the editor holds.
        /// </summary>
        void OpRankEdit(long uid, long pid, string name, Guild g, int rankId, string rankName, Perm perms, long limit)
        {
            if (!Need(uid, g, pid, Perm.ManageRanks)) return;
            int idx = g.RankIndex(rankId);
            Rank r = g.Ranks[idx];
            if (idx == 0)
            {
                if (pid != g.LeaderId) { SendMsg(uid, MsgKind.Error, "Only the leader can rename the leader rank."); return; }
                r.Name = Clip(rankName, 20).Trim();
                Changed(g);
                return;
            }
            if (idx <= MyRankIndex(g, pid)) { SendMsg(uid, MsgKind.Error, "You can only edit ranks below your own."); return; }
            // cannot grant permissions you do not have yourself
            Perm mine = g.PermsOf(pid);
            // For example, an editor with Invite|GuildChat asking for Invite|Kick is refused,
            // because the Kick bit is not among the editor's own permissions.
            if ((perms & ~mine) != 0) { SendMsg(uid, MsgKind.Error, "You can only grant permissions you have yourself."); return; }
            r.Name = Clip(rankName, 20).Trim();
            if (r.Name.Length == 0) r.Name = "Rank";
            r.Perms = perms & Perm.All;
            // Negative limits become 0. OpCoinWithdraw treats 0 as having no daily limit.
            r.DailyCoinLimit = Math.Max(0, limit);
            g.AddLog(name + " edited the rank " + r.Name + ".");
            Changed(g);
        }

        /// <summary>
        /// Swaps a rank with its neighbor. Both positions must lie strictly below the mover's own
        /// rank and inside the list, and index 0 is never touched. Members keep their rank ids, so
        /// a swap changes which members outrank which.
        /// </summary>
        void OpRankMove(long uid, long pid, string name, Guild g, int rankId, int dir)
        {
            if (!Need(uid, g, pid, Perm.ManageRanks)) return;
            int idx = g.RankIndex(rankId);
            int swapWith = idx + (dir < 0 ? -1 : 1);        // dir -1 moves up in priority
            int myIdx = MyRankIndex(g, pid);
            // For example, an Officer (index 1) may move rank 3 up to 2, but not rank 2 up to 1,
            // because the swap target would equal their own index.
            if (idx <= myIdx || swapWith <= myIdx || swapWith <= 0 || swapWith >= g.Ranks.Count)
            { SendMsg(uid, MsgKind.Error, "Cannot move that rank there."); return; }
            Rank t = g.Ranks[idx]; g.Ranks[idx] = g.Ranks[swapWith]; g.Ranks[swapWith] = t;
            g.AddLog(name + " reordered the ranks.");
            Changed(g);
        }

        void OpRankRemove(long uid, long pid, string name, Guild g, int rankId)
        {
            if (!Need(uid, g, pid, Perm.ManageRanks)) return;
            int idx = g.RankIndex(rankId);
            // Only ranks below the remover's own may be removed, and never index 0. At least two
            // ranks must remain, so the leader rank always has a rank below it.
            if (idx == 0 || idx <= MyRankIndex(g, pid)) { SendMsg(uid, MsgKind.Error, "You can only remove ranks below your own."); return; }
            if (g.Ranks.Count <= 2) { SendMsg(uid, MsgKind.Error, "A guild needs at least two ranks."); return; }
            Rank removed = g.Ranks[idx];
            g.Ranks.RemoveAt(idx);
            // After removal, the rank that was just below now sits at idx and takes over the
            // members. If the last rank was removed, the new last one does. In [L, O, M, R],
            // removing O moves its members to M, and removing R moves them to M as well.
            Rank fallback = g.Ranks[Math.Min(idx, g.Ranks.Count - 1)];
            foreach (Member m in g.Members)
                if (m.RankId == removed.Id) m.RankId = fallback.Id;
            g.AddLog(name + " removed the rank " + removed.Name + "; its members are now " + fallback.Name + ".");
            Changed(g);
        }

        bool IsGear(string prefab) { return Util.IsGear(prefab); }

        /// <summary>
        /// The item was already taken from the player by the client, so every rejection path
        /// refunds it. The item is stacked into the armory (gear) or the warehouse (everything
        /// else). Each section's capacity counts entries, not items.
        /// </summary>
        void OpVaultDeposit(long uid, long pid, string name, Guild g, ItemRecord item)
        {
            if (!g.Has(pid, Perm.VaultDeposit)) { Refund(uid, item, 0, "Your rank cannot deposit into the vault."); return; }
            if (item.Stack <= 0 || string.IsNullOrEmpty(item.Prefab) || !Util.ItemExists(item.Prefab))
            { Refund(uid, item, 0, "That item cannot be stored."); return; }
            if (Rules.Blocked.Contains(item.Prefab)) { Refund(uid, item, 0, "That item cannot be stored in the guild vault."); return; }

            bool gear = IsGear(item.Prefab);
            var section = gear ? g.Armory : g.Warehouse;
            // The capacities come from the rules evaluated for this guild.
            int cap = gear ? Rules.ArmoryCapacity(g) : Rules.WarehouseCapacity(g);
            int maxStack = Util.MaxStack(item.Prefab);
            int deposited = item.Stack;
            int left = item.Stack;

            // top up existing stacks first
            foreach (ItemRecord it in section)
            {
                // Partial stacks of matching items are topped up first. For example, with maxStack
                // 50 and an existing stack of 40, depositing 75 adds 10 here and leaves 65.
                if (left <= 0) break;
                if (it.CanStackWith(item) && it.Stack < maxStack)
                {
                    int room = maxStack - it.Stack;
                    int add = Math.Min(room, left);
                    it.Stack += add;
                    left -= add;
                }
            }
            // The rest is split into new full-size entries while capacity lasts. Continuing the
            // example, 65 becomes entries of 50 and 15 if two slots are free.
            while (left > 0 && section.Count < cap)
            {
                ItemRecord chunk = item.Clone();
                chunk.Stack = Math.Min(maxStack, left);
                left -= chunk.Stack;
                section.Add(chunk);
            }
            // Whatever did not fit is sent back. With only one free slot in the example, the 15
            // are refunded.
            if (left > 0)
            {
                ItemRecord back = item.Clone();
                back.Stack = left;
                Refund(uid, back, 0, "The vault's " + (gear ? "equipment" : "materials") + " section is full.");
            }
            int stored = deposited - left;
            // Only the amount actually stored is logged. A fully refunded deposit marks nothing
            // dirty.
            if (stored > 0)
            {
                string text = name + " deposited " + stored + "x " + Util.ItemDisplayName(item.Prefab) + ".";
                g.AddLog(text);
                AuditLog("[" + g.Tag + "] " + text);
                Changed(g, false);
            }
        }

        void OpVaultWithdraw(long uid, long pid, string name, Guild g, bool armory, int index, int amount)
        {
            if (!Need(uid, g, pid, Perm.VaultTakeItems)) return;
            var section = armory ? g.Armory : g.Warehouse;
            // An out-of-range index is ignored silently.
            if (index < 0 || index >= section.Count) return;
            ItemRecord it = section[index];
            // The amount is clamped to 1 through the stack size, so 0 takes one item and 999 from
            // a stack of 20 takes 20.
            amount = Math.Max(1, Math.Min(amount, it.Stack));
            ItemRecord taken = it.Clone();
            taken.Stack = amount;
            it.Stack -= amount;
            // An emptied entry is removed, which shifts the later indices in that section down by
            // one.
            if (it.Stack <= 0) section.RemoveAt(index);
            Give(uid, new List<ItemRecord> { taken }, 0);
            string text = name + " took " + amount + "x " + Util.ItemDisplayName(taken.Prefab) + ".";
            g.AddLog(text);
            AuditLog("[" + g.Tag + "] " + text);
            Changed(g, false);
        }

        void OpCoinDeposit(long uid, long pid, string name, Guild g, long amount)
        {
            // Zero or negative amounts are ignored, with nothing to refund.
            if (amount <= 0) return;
            if (!g.Has(pid, Perm.VaultDeposit)) { Refund(uid, null, amount, "Your rank cannot deposit coins."); return; }
            g.Treasury += amount;
            string text = name + " deposited " + amount + " coins.";
            g.AddLog(text);
            AuditLog("[" + g.Tag + "] " + text);
            Changed(g, false);
        }

        /// <summary>
        /// Needs VaultTakeCoins and enough coins in the treasury. The day number is whole UTC days
        /// counted from DateTime ticks, and the per-member counter resets when it changes. The
        /// leader has no limit, and a rank limit of 0 also means no limit.
        /// </summary>
        void OpCoinWithdraw(long uid, long pid, string name, Guild g, Member me, long amount)
        {
            if (!Need(uid, g, pid, Perm.VaultTakeCoins)) return;
            if (amount <= 0 || amount > g.Treasury) { SendMsg(uid, MsgKind.Error, "The treasury does not hold that much."); return; }
            int day = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerDay);
            if (me.CoinDay != day) { me.CoinDay = day; me.CoinsTakenToday = 0; }
            Rank rank = g.GetRank(me.RankId);
            long limit = pid == g.LeaderId ? 0 : rank.DailyCoinLimit;
            // For example, with limit 5000 and 4000 already taken today, asking for 1500 is
            // refused with "1000 more coins".
            if (limit > 0 && me.CoinsTakenToday + amount > limit)
            { SendMsg(uid, MsgKind.Error, "Daily limit: you can take " + Math.Max(0, limit - me.CoinsTakenToday) + " more coins today."); return; }
            g.Treasury -= amount;
            me.CoinsTakenToday += amount;
            Give(uid, null, amount);
            string text = name + " withdrew " + amount + " coins.";
            g.AddLog(text);
            AuditLog("[" + g.Tag + "] " + text);
            Changed(g, false);
        }

        void OpDonate(long uid, long pid, string name, Guild g, long amount)
        {
            // Converts treasury coins into guild XP. Only whole multiples of the rate are spent.
            // With DonationCoinsPerXp at 100, donating 250 grants 2 XP and spends 200, and 50 stay
            // in the treasury.
            if (!Need(uid, g, pid, Perm.Banner)) return;
            if (Rules.DonationCoinsPerXp <= 0) { SendMsg(uid, MsgKind.Error, "Donations are turned off."); return; }
            if (amount <= 0 || amount > g.Treasury) { SendMsg(uid, MsgKind.Error, "The treasury does not hold that much."); return; }
            long xpGain = amount / Rules.DonationCoinsPerXp;
            // An amount below the rate is dropped silently and nothing is spent.
            if (xpGain <= 0) return;
            long spent = xpGain * Rules.DonationCoinsPerXp;
            g.Treasury -= spent;
            string text = name + " donated " + spent + " treasury coins for " + xpGain + " XP.";
            g.AddLog(text);
            AuditLog("[" + g.Tag + "] " + text);
            AddXp(g, xpGain, null);
            Changed(g);
        }

        /// <summary>
        /// A guild counts as allied with itself. Pairs without a record are neutral.
        /// </summary>
        public Relation RelationOf(int a, int b)
        {
            if (a == b) return Relation.Alliance;
            Diplomacy d;
            return _diplo.TryGetValue(Diplomacy.Key(a, b), out d) ? d.State : Relation.Neutral;
        }

        /// <summary>
        /// Changes the relation between the sender's guild and another guild. The record is created
        /// on first use and stays stored even if the action is then refused. An alliance is
        /// proposed from neutral and accepted by the other side; war can be declared from any other
        /// state; peace is offered during war and accepting it returns the pair to neutral.
        /// OfferFrom ensures only the receiving guild accepts or declines and only the offering
        /// guild withdraws.
        /// </summary>
        void OpDiplomacy(long uid, long pid, string name, Guild g, int otherId, DiploAction action)
        {
            if (!Need(uid, g, pid, Perm.Diplomacy)) return;
            Guild other;
            if (otherId == g.Id || !_guilds.TryGetValue(otherId, out other)) return;
            long key = Diplomacy.Key(g.Id, otherId);
            Diplomacy d;
            if (!_diplo.TryGetValue(key, out d))
            {
                d = new Diplomacy { A = Math.Min(g.Id, otherId), B = Math.Max(g.Id, otherId) };
                _diplo[key] = d;
            }
            string mine = null, theirs = null;
            switch (action)
            {
                case DiploAction.ProposeAlliance:
                    if (d.State != Relation.Neutral) { SendMsg(uid, MsgKind.Error, "You can only propose an alliance to a neutral guild."); return; }
                    // A new proposal replaces any earlier pending offer on this record.
                    d.Offer = OfferKind.Alliance; d.OfferFrom = g.Id;
                    mine = name + " proposed an alliance to " + other.Name + "."; theirs = g.Name + " [" + g.Tag + "] proposes an alliance.";
                    break;
                case DiploAction.BreakAlliance:
                    if (d.State != Relation.Alliance) return;
                    d.State = Relation.Neutral; d.Offer = OfferKind.None;
                    mine = name + " broke the alliance with " + other.Name + "."; theirs = g.Name + " [" + g.Tag + "] broke the alliance.";
                    break;
                case DiploAction.DeclareWar:
                    if (d.State == Relation.War) return;
                    // Declaring war clears any pending offer, including an alliance proposal.
                    d.State = Relation.War; d.Offer = OfferKind.None;
                    mine = name + " declared war on " + other.Name + "!"; theirs = g.Name + " [" + g.Tag + "] declared WAR on your guild!";
                    break;
                case DiploAction.OfferPeace:
                    if (d.State != Relation.War) return;
                    d.Offer = OfferKind.Peace; d.OfferFrom = g.Id;
                    mine = name + " offered peace to " + other.Name + "."; theirs = g.Name + " [" + g.Tag + "] offers peace.";
                    break;
                case DiploAction.AcceptOffer:
                    // Requires a pending offer made by the other guild.
                    if (d.Offer == OfferKind.None || d.OfferFrom == g.Id) return;
                    if (d.Offer == OfferKind.Alliance) { d.State = Relation.Alliance; mine = "Alliance with " + other.Name + " accepted."; theirs = g.Name + " accepted the alliance."; }
                    else { d.State = Relation.Neutral; mine = "Peace with " + other.Name + " accepted."; theirs = g.Name + " accepted peace."; }
                    d.Offer = OfferKind.None;
                    break;
                case DiploAction.DeclineOffer:
                    if (d.Offer == OfferKind.None || d.OfferFrom == g.Id) return;
                    d.Offer = OfferKind.None;
                    mine = "Offer from " + other.Name + " declined."; theirs = g.Name + " declined your offer.";
                    break;
                case DiploAction.WithdrawOffer:
                    if (d.Offer == OfferKind.None || d.OfferFrom != g.Id) return;
                    d.Offer = OfferKind.None;
                    mine = "Offer to " + other.Name + " withdrawn."; theirs = g.Name + " withdrew their offer.";
                    break;
            }
            // An action that changed nothing returns earlier without logging. Otherwise both
            // guilds log it: the acting guild gets a notice and the other guild a center-screen
            // message.
            if (mine != null) { g.AddLog(mine); Broadcast(g, MsgKind.Notice, mine); }
            if (theirs != null) { other.AddLog(theirs); Broadcast(other, MsgKind.Center, theirs); }
            AuditLog("diplomacy [" + g.Tag + "]->[" + other.Tag + "] " + action + " => " + d.State);
            // Both guilds are marked with summary changes, because every client's diplomacy table
            // needs the new state.
            Changed(g);
            Changed(other);
        }

        // ---------------- XP, achievements, upgrades ----------------

        void AddXp(Guild g, long xp, string reason)
        {
            // XP carries across levels. For example, if XpForLevel(1) is 100 and a level-1 guild
            // has 30, gaining 250 gives 280, then level 2 with 180 left if XpForLevel(2) exceeds
            // 180. Each level adds PointsPerLevel. At the maximum level, stored XP is capped at
            // that level's requirement.
            if (xp <= 0) return;
            g.Xp += xp;
            bool leveled = false;
            while (g.Level < Rules.MaxLevel && g.Xp >= Rules.XpForLevel(g.Level))
            {
                g.Xp -= Rules.XpForLevel(g.Level);
                g.Level++;
                g.Points += Rules.PointsPerLevel;
                leveled = true;
                string text = "The guild reached level " + g.Level + "! (+" + Rules.PointsPerLevel + " guild point" + (Rules.PointsPerLevel == 1 ? "" : "s") + ")";
                g.AddLog(text);
                Broadcast(g, MsgKind.Center, text);
            }
            if (g.Level >= Rules.MaxLevel) g.Xp = Math.Min(g.Xp, Rules.XpForLevel(g.Level));
            if (reason != null) Broadcast(g, MsgKind.Notice, reason);
            // The summary is marked only when a level was gained, since Level is part of every
            // summary while XP is not.
            Changed(g, leveled);
        }

        /// <summary>
        /// Public entry for war-kill rewards. A null guild is ignored. Otherwise the kill is
        /// logged, the WarKills counter is raised and XP is awarded with the text as a notice.
        /// </summary>
        public void AddWarKillXp(Guild g, long xp, string text)
        {
            if (g == null) return;
            g.AddLog(text);
            long c;
            g.AchCounts.TryGetValue("WarKills", out c);
            g.AchCounts["WarKills"] = c + 1;
            AddXp(g, xp, text);
        }

        // Stat deltas come from the client; the server caps each stat per player in 30 s windows
        // to keep a modified client from inflating a guild.
        void OpStats(long uid, long pid, Guild g, ZPackage p)
        {
            // Reads a count, then (name, delta) pairs, stopping after 64 pairs. Unknown stats and
            // non-positive deltas are read but skipped. Each stat is capped per player per window:
            // with a cap of 100 and 80 already used, a delta of 50 counts as 20, and later reports
            // in the same window count 0. Counted amounts feed the achievement counters and XP.
            int n = p.ReadInt();
            float now = Time.realtimeSinceStartup;
            float start;
            // A new window starts on the first report or once more than 30 s have passed since the
            // window began. That discards the old per-stat totals.
            if (!_statWindowStart.TryGetValue(pid, out start) || now - start > 30f)
            {
                _statWindowStart[pid] = now;
                _statWindow[pid] = new Dictionary<string, long>();
            }
            Dictionary<string, long> window = _statWindow[pid];
            double gained = 0;
            for (int i = 0; i < Math.Min(n, 64); i++)
            {
                string stat = p.ReadString();
                long delta = p.ReadLong();
                long cap;
                if (delta <= 0 || !Defs.StatCap.TryGetValue(stat, out cap)) continue;
                long used;
                window.TryGetValue(stat, out used);
                long take = Math.Max(0, Math.Min(delta, cap - used));
                if (take <= 0) continue;
                window[stat] = used + take;
                long counts;
                g.AchCounts.TryGetValue(stat, out counts);
                g.AchCounts[stat] = counts + take;
                float xpEach;
                // XP is summed as a double and scaled by ActivityXpMultiplier.
                if (Defs.StatXp.TryGetValue(stat, out xpEach)) gained += xpEach * take * Rules.ActivityXpMultiplier;
            }
            CheckAchievements(g);
            // The sum is cut to a whole number, and a total below 1 awards nothing. The fractional
            // part is not carried over to the next report.
            if (gained >= 1) AddXp(g, (long)gained, null);
            else Changed(g, false);
        }

        /// <summary>
        /// For each achievement, sums the guild's counters for its stats and raises its tier (0 to
        /// 3) while the sum reaches the next threshold. One call can unlock several tiers. Each
        /// tier awards the bronze, silver or gold XP from the rules through AddXp.
        /// </summary>
        void CheckAchievements(Guild g)
        {
            foreach (AchievementDef a in Defs.Achievements)
            {
                long sum = 0;
                foreach (string s in a.Stats)
                {
                    long c;
                    if (g.AchCounts.TryGetValue(s, out c)) sum += c;
                }
                int tier;
                g.AchTiers.TryGetValue(a.Id, out tier);
                // Thresholds are read by the current tier, so each achievement needs three entries
                // in Tiers.
                while (tier < 3 && sum >= a.Tiers[tier])
                {
                    tier++;
                    g.AchTiers[a.Id] = tier;
                    string name = tier == 1 ? "bronze" : tier == 2 ? "silver" : "gold";
                    int xp = tier == 1 ? Rules.XpBronze : tier == 2 ? Rules.XpSilver : Rules.XpGold;
                    string text = "Achievement " + a.Label + " (" + name + ") unlocked! +" + xp + " XP";
                    g.AddLog(text);
                    AddXp(g, xp, text);
                }
            }
        }

        void OpBossKill(long pid, string killer, string boss, int bossNumber)
        {
            // Accepts the kill if the client sent a positive boss number, or if the name is in the
            // rules' boss list.
            if (bossNumber <= 0 && !Rules.Bosses.Contains(boss)) return;
            Guild g = GuildOf(pid);
            if (g == null) return;
            string key = g.Id + ":" + boss;
            float now = Time.realtimeSinceStartup;
            float last;
            // Repeat reports of the same boss for the same guild within 120 s are dropped, so one
            // fight is counted once.
            if (_recentBossKills.TryGetValue(key, out last) && now - last < 120f) return;
            _recentBossKills[key] = now;
            // Add returns true only the first time the guild records this boss, and that adds the
            // first-kill bonus.
            bool first = g.BossesKilled.Add(boss);
            long xp = Rules.XpBossKill + (first ? Rules.XpBossFirstKill : 0);
            string text = killer + "'s party slew " + Util.CreatureName(boss) + (first ? " - the guild's first kill!" : "") + " +" + xp + " XP";
            g.AddLog(text);
            long c;
            g.AchCounts.TryGetValue("BossKills", out c);
            g.AchCounts["BossKills"] = c + 1;
            // Achievements are checked before the kill XP is awarded, so a tier unlocked by this
            // kill logs its own XP gain first.
            CheckAchievements(g);
            AddXp(g, xp, text);
        }

        void OpBuyUpgrade(long uid, long pid, string name, Vector3 pos, Guild g, string id)
        {
            // Needs the Banner permission. pos is the server-resolved position from HandleOp, not
            // a value sent with the request, and the banner-distance check uses it. The cost list
            // is indexed by the current upgrade level.
            if (!Need(uid, g, pid, Perm.Banner)) return;
            UpgradeDef def = Defs.Upgrade(id);
            if (def == null) return;
            if (Rules.UpgradeOnlyAtBanner)
            {
                if (!g.HasBanner) { SendMsg(uid, MsgKind.Error, "Raise a guild banner first; upgrades are bought there."); return; }
                // A buyer more than 10 m from the banner is refused when the rules tie upgrades to
                // the banner.
                if (Vector3.Distance(pos, g.BannerPos) > 10f) { SendMsg(uid, MsgKind.Error, "Upgrades are bought at the guild banner (press E on it)."); return; }
            }
            int level = g.UpgradeLevel(id);
            List<LevelCost> costs = Rules.CostsFor(id);
            if (level >= costs.Count) { SendMsg(uid, MsgKind.Error, def.Label + " is already at its highest level."); return; }
            LevelCost c = costs[level];
            if (g.Level < c.MinLevel) { SendMsg(uid, MsgKind.Error, "Needs guild level " + c.MinLevel + "."); return; }
            if (g.Points < c.Points) { SendMsg(uid, MsgKind.Error, "Needs " + c.Points + " guild point(s)."); return; }
            if (g.Treasury < c.Coins) { SendMsg(uid, MsgKind.Error, "Needs " + c.Coins + " coins in the treasury."); return; }
            // All requirements are checked before anything is deducted, so a failed check leaves
            // points, coins and items untouched.
            foreach (KeyValuePair<string, int> kv in c.Items)
                if (CountVault(g, kv.Key) < kv.Value) { SendMsg(uid, MsgKind.Error, "The vault needs " + kv.Value + " " + Util.ItemDisplayName(kv.Key) + "."); return; }
            g.Points -= c.Points;
            g.Treasury -= c.Coins;
            // TakeVault can take each required amount in full because CountVault confirmed it
            // above.
            foreach (KeyValuePair<string, int> kv in c.Items) TakeVault(g, kv.Key, kv.Value);
            g.Upgrades[id] = level + 1;
            string text = name + " bought " + def.Label + " level " + (level + 1) + ".";
            g.AddLog(text);
            Broadcast(g, MsgKind.Center, text);
            AuditLog("[" + g.Tag + "] " + text);
            Changed(g);
        }

        /// <summary>
        /// Totals a prefab across both vault sections, whichever section it ended up in.
        /// </summary>
        static int CountVault(Guild g, string prefab)
        {
            int total = 0;
            foreach (ItemRecord it in g.Warehouse) if (it.Prefab == prefab) total += it.Stack;
            foreach (ItemRecord it in g.Armory) if (it.Prefab == prefab) total += it.Stack;
            return total;
        }

        static void TakeVault(Guild g, string prefab, int amount)
        {
            // Takes from the warehouse first, then the armory. Each section is walked from the
            // back, so removing an emptied entry does not shift entries not yet visited.
            foreach (List<ItemRecord> section in new[] { g.Warehouse, g.Armory })
                for (int i = section.Count - 1; i >= 0 && amount > 0; i--)
                {
                    if (section[i].Prefab != prefab) continue;
                    int take = Math.Min(amount, section[i].Stack);
                    section[i].Stack -= take;
                    amount -= take;
                    if (section[i].Stack <= 0) section.RemoveAt(i);
                }
        }

        void OpToggleRespawn(long uid, Guild g, Member me)
        {
            // No rank permission is needed, only a bought Respawn upgrade. The setting is per
            // member and toggles on each request.
            if (g.UpgradeLevel("Respawn") <= 0) { SendMsg(uid, MsgKind.Error, "The guild has not bought Respawn at the banner."); return; }
            me.BannerRespawn = !me.BannerRespawn;
            SendMsg(uid, MsgKind.Center, me.BannerRespawn ? "You will respawn at the guild banner." : "Banner respawn turned off.");
            Changed(g, false);
        }

        void OpChat(long uid, long pid, string name, Guild g, Member me, string text)
        {
            // Ignored silently when guild chat is off in the rules.
            if (!Rules.GuildChat) return;
            if (!Need(uid, g, pid, Perm.GuildChat)) return;
            // Clipped to 300 characters with angle brackets removed. Messages that are empty after
            // trimming are dropped.
            text = Clip(text, 300).Trim();
            if (text.Length == 0) return;
            Rank r = g.GetRank(me.RankId);
            // The leader is labeled with the leader rank's name, whatever rank id their member
            // record holds.
            Broadcast(g, MsgKind.GuildChat, "[" + (pid == g.LeaderId ? g.Ranks[0].Name : r.Name) + "] " + name + ": " + text);
        }

        void OpPinAdd(long uid, long pid, Guild g, string name, Vector3 pos, int icon)
        {
            // Needs MapPins and a free slot under MaxGuildPins. Pin ids come from the guild's own
            // counter.
            if (!Need(uid, g, pid, Perm.MapPins)) return;
            if (g.Pins.Count >= Rules.MaxGuildPins) { SendMsg(uid, MsgKind.Error, "The guild has the maximum of " + Rules.MaxGuildPins + " shared pins."); return; }
            g.Pins.Add(new SharedPin { Id = g.NextPinId++, Name = Clip(name, 40), Pos = pos, Icon = icon, Author = pid });
            Changed(g, false);
        }

        void OpPinRemove(long uid, long pid, Guild g, int id)
        {
            if (!Need(uid, g, pid, Perm.MapPins)) return;
            // Any member with MapPins can remove any pin, whoever added it. An unknown id changes
            // nothing.
            if (g.Pins.RemoveAll(x => x.Id == id) > 0) Changed(g, false);
        }

        void OpBannerPlaced(long uid, long pid, string name, Guild g, Vector3 pos)
        {
            // A guild may hold one banner. A report within 1 m of the recorded banner is accepted
            // again as the same banner. A farther one is refused while a banner exists.
            if (!Need(uid, g, pid, Perm.Banner)) return;
            if (g.HasBanner && Vector3.Distance(g.BannerPos, pos) > 1f)
            { SendMsg(uid, MsgKind.Error, "Your guild already has a banner."); return; }
            float radius = Rules.TerritorySize(g.UpgradeLevel("Territory")) * 0.5f;
            foreach (Guild o in _guilds.Values)
            {
                if (o.Id == g.Id || !o.HasBanner) continue;
                float other = Rules.TerritorySize(o.UpgradeLevel("Territory")) * 0.5f;
                float min = radius + other + Rules.TerritoryGap;
                // Territories are axis-aligned squares, so they clash only when both the x gap and
                // the z gap are below the sum of the half-sizes plus the gap. With two sizes of 64
                // and a gap of 10 the minimum is 74: a banner 70 east and 80 north is accepted,
                // because the z gap reaches 74.
                if (Mathf.Abs(o.BannerPos.x - pos.x) < min && Mathf.Abs(o.BannerPos.z - pos.z) < min)
                { SendMsg(uid, MsgKind.Error, "Too close to the territory of " + o.Name + "."); return; }
            }
            g.HasBanner = true;
            g.BannerPos = pos;
            string text = name + " raised the guild banner.";
            g.AddLog(text);
            Broadcast(g, MsgKind.Center, text);
            AuditLog("[" + g.Tag + "] banner at " + pos);
            Changed(g);
        }

        void OpBannerRemoved(string name, Vector3 pos)
        {
            // The first guild whose banner lies within 2 m of the reported spot loses it. Reports
            // that match nothing are ignored.
            Guild g = System.Linq.Enumerable.FirstOrDefault(_guilds.Values, x => x.HasBanner && Vector3.Distance(x.BannerPos, pos) < 2f);
            if (g == null) return;
            g.HasBanner = false;
            string text = name + " took down the guild banner. The territory is lost until a new banner is raised.";
            g.AddLog(text);
            Broadcast(g, MsgKind.Center, text);
            AuditLog("[" + g.Tag + "] banner removed");
            Changed(g);
        }

        // a player inside a guild's territory sends this once in a while; not outlaw enforcement,
        // just a message to the owning guild.
        void OpIntruder(long pid, string name, int guildId)
        {
            // Ignored when alerts are off, the guild is unknown, or the reporter is a member. Each
            // guild-player pair alerts at most once per 120 s, and the intruder's own tag is shown
            // when they have a guild.
            Guild g;
            if (!Rules.IntruderAlerts || !_guilds.TryGetValue(guildId, out g)) return;
            if (g.GetMember(pid) != null) return;       // own members are not intruders
            string key = guildId + ":" + pid;
            float now = Time.realtimeSinceStartup;
            float last;
            if (_intruderCooldown.TryGetValue(key, out last) && now - last < 120f) return;
            _intruderCooldown[key] = now;
            Guild own = GuildOf(pid);
            string who = own != null ? name + " [" + own.Tag + "]" : name;
            Broadcast(g, MsgKind.Center, "Intruder: " + who + " entered the territory!");
        }

        // ---------------- admin ----------------

        bool IsAdmin(long uid)
        {
            // The host of a non-dedicated server counts as admin. For remote peers the check goes
            // to Util.PeerIsAdmin.
            if (uid == ZNet.GetUID() && !ZNet.instance.IsDedicated()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            return peer != null && Util.PeerIsAdmin(peer);
        }

        void OpAdmin(long uid, long pid, string name, string args)
        {
            if (!IsAdmin(uid)) { SendMsg(uid, MsgKind.Error, "guildadmin is for server admins."); return; }
            // Arguments are split on spaces with empty entries dropped. "list", or no arguments at
            // all, lists every guild.
            string[] a = (args ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0] == "list")
            {
                if (_guilds.Count == 0) { SendMsg(uid, MsgKind.Info, "No guilds."); return; }
                foreach (Guild g in _guilds.Values)
                    SendMsg(uid, MsgKind.Info, "[" + g.Tag + "] " + g.Name + " — lvl " + g.Level + ", " + g.Members.Count + " members, leader " + (g.GetMember(g.LeaderId) != null ? g.GetMember(g.LeaderId).Name : "?"));
                return;
            }
            if (a.Length < 2) { SendMsg(uid, MsgKind.Info, "guildadmin list | disband <TAG> | leader <TAG> <player> | kick <TAG> <player> | rename <TAG> <NEWTAG> <new name>"); return; }
            // The guild is chosen by tag, case-insensitively.
            Guild g2 = System.Linq.Enumerable.FirstOrDefault(_guilds.Values, x => string.Equals(x.Tag, a[1], StringComparison.OrdinalIgnoreCase));
            if (g2 == null) { SendMsg(uid, MsgKind.Error, "No guild with tag " + a[1]); return; }
            // Player names may contain spaces, so every word after the tag is joined back
            // together: "kick ABC Old Tom" looks for a member named "Old Tom". The match is
            // against member records, so offline members can be targeted.
            Member target = a.Length >= 3 ? System.Linq.Enumerable.FirstOrDefault(g2.Members, m => string.Equals(m.Name, string.Join(" ", a, 2, a.Length - 2), StringComparison.OrdinalIgnoreCase)) : null;
            switch (a[0])
            {
                case "disband":
                    // The vault and treasury go to the admin's own connection.
                    DisbandGuild(g2, uid, "An admin disbanded the guild.");
                    SendMsg(uid, MsgKind.Info, "Disbanded; the vault and treasury were given to you.");
                    break;
                case "leader":
                    if (target == null) { SendMsg(uid, MsgKind.Error, "No such member."); return; }
                    Member oldL = g2.GetMember(g2.LeaderId);
                    // The previous leader, if still a member, drops to rank index 1. Unlike
                    // OpTransfer, the new leader is not told by broadcast.
                    if (oldL != null) oldL.RankId = g2.Ranks[Math.Min(1, g2.Ranks.Count - 1)].Id;
                    g2.LeaderId = target.PlayerId;
                    target.RankId = g2.Ranks[0].Id;
                    g2.AddLog("An admin made " + target.Name + " the leader.");
                    Changed(g2);
                    SendMsg(uid, MsgKind.Info, "Done.");
                    break;
                case "kick":
                    if (target == null) { SendMsg(uid, MsgKind.Error, "No such member."); return; }
                    // The leader cannot be kicked, because a guild's leader id must match a
                    // member.
                    if (target.PlayerId == g2.LeaderId) { SendMsg(uid, MsgKind.Error, "Make someone else leader first."); return; }
                    RemoveMember(g2, target.PlayerId, target.Name + " was removed by an admin.");
                    SendMsg(uid, MsgKind.Info, "Done.");
                    break;
                case "rename":
                {
                    if (a.Length < 4) { SendMsg(uid, MsgKind.Error, "guildadmin rename <TAG> <NEWTAG> <new name>"); return; }
                    // Here a[2] is the new tag and every later word forms the new name, checked
                    // like a player rename.
                    string nt = a[2].ToUpperInvariant();
                    string nn = string.Join(" ", a, 3, a.Length - 3);
                    if (!ValidTag(nt) || !ValidName(nn) || NameTaken(nn, nt, g2.Id)) { SendMsg(uid, MsgKind.Error, "Invalid or taken name/tag."); return; }
                    g2.Name = nn;
                    g2.Tag = nt;
                    g2.AddLog("An admin renamed the guild to " + nn + " [" + nt + "].");
                    Changed(g2);
                    SendMsg(uid, MsgKind.Info, "Done.");
                    break;
                }
                default: SendMsg(uid, MsgKind.Error, "Unknown guildadmin command."); break;
            }
            // Logs only commands that reach the end. Early returns on bad input or a missing
            // member skip it.
            AuditLog("admin " + name + ": guildadmin " + args);
        }

        /// <summary>
        /// Returns null for unknown ids.
        /// </summary>
        public Guild GetGuild(int id) { Guild g; return _guilds.TryGetValue(id, out g) ? g : null; }
    }
}
