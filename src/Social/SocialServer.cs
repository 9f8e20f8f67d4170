/*
 * Keeps a world's social state on the server: player profiles, parties, direct-message threads,
 * unread counts and party invites. It talks to clients through routed RPCs. Update drives the
 * periodic work. Each second it reconciles live sessions with known player IDs and expires
 * invites. Every half second it pushes a compressed snapshot to players marked dirty, and each
 * second it sends party member positions. Every five seconds it writes the file if persistent data
 * changed. Client requests enter through HandleOp, which resolves the sender's player ID and
 * routes the op to Dispatch; handlers change the shared dictionaries and mark players dirty so the
 * next flush resends their view. Profiles, conversations and unread counts survive restarts, while
 * parties, invites and sessions exist only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace GalbeBex.Social
{
    /// <summary>Client to server requests, sent as an int in VO_S_Op.</summary>
    public enum SOp
    {
        /// <summary>
        /// The cast in HandleOp maps the received int to a member by position, so reordering or
        /// inserting members changes which request a given code means.
        /// </summary>
        RequestSync, CreateParty, Invite, AcceptInvite, DeclineInvite, Leave, Kick, MakeLeader, PartyChat,
        Dm, ReadDm, RequestConversation, RequestProfile, SetBio, PvpDeath, RequestBoard, StatReport,
    }
    /// <summary>Sent as an int; the client shows kind 1 as an error.</summary>
    public enum SMsg { Info = 0, Error = 1, Invite = 2 }

    /// Server-side social state: profiles, parties, direct messages and invites. Lives in memory,
    /// persisted to one file per world.
    public class SocialServer
    {
        /// <summary>
        /// The single live instance. Start creates it once and Stop clears it, so callers must
        /// treat null as not running.
        /// </summary>
        public static SocialServer Instance;

        /// <summary>
        /// Counts the leader too. InvitePlayer also counts pending invites against this limit.
        /// </summary>
        public const int MaxParty = 4;
        /// <summary>
        /// Each log drops its oldest line once an append pushes it past its limit, so it never
        /// holds more than this many lines.
        /// </summary>
        private const int DmKeep = 100;       // lines kept per conversation
        private const int PartyKeep = 100;    // party lines kept
        /// <summary>
        /// These lengths apply after Clean has trimmed the text.
        /// </summary>
        private const int MaxText = 300;
        private const int MaxBio = 120;
        public const int BoardSize = 20;
        /// <summary>
        /// Largest distance, in world units, between victim and killer for a PvP death to be
        /// counted.
        /// </summary>
        private const float PvpRange = 150f;

        /// <summary>
        /// Keyed by stable player ID. Every player ever resolved gets a profile here, and direct
        /// messages are only accepted to IDs present in this map.
        /// </summary>
        private readonly Dictionary<long, Profile> _profiles = new Dictionary<long, Profile>();
        private readonly Dictionary<int, Party> _parties = new Dictionary<int, Party>();
        /// <summary>
        /// Reverse index from player ID to party ID. It must agree with each Party.Members list;
        /// CreateParty, AcceptInvite and RemoveFromParty update both together.
        /// </summary>
        private readonly Dictionary<long, int> _partyOf = new Dictionary<long, int>();        // pid -> party
        /// <summary>
        /// Pending invites, each valid for 120 seconds. ExpireInvites drops stale ones and ones
        /// whose party has disappeared.
        /// </summary>
        private readonly List<Invite> _invites = new List<Invite>();
        /// <summary>
        /// Keyed by Key(a, b), the two IDs with the smaller one first, so both participants share
        /// one thread.
        /// </summary>
        private readonly Dictionary<string, List<ChatLine>> _dms = new Dictionary<string, List<ChatLine>>();
        // counts of messages received while the player was away; keyed by sender
        private readonly Dictionary<long, Dictionary<long, int>> _unread = new Dictionary<long, Dictionary<long, int>>();
        /// <summary>
        /// Filled only for party members whose session dropped. RefreshPeers removes them from the
        /// party after 300 seconds away.
        /// </summary>
        private readonly Dictionary<long, float> _offlineSince = new Dictionary<long, float>(); // pid -> since
        /// <summary>
        /// Time of the last accepted party or direct message per player. RateOk enforces a 0.5
        /// second gap across both kinds.
        /// </summary>
        private readonly Dictionary<long, float> _lastMsg = new Dictionary<long, float>();     // rate limit
        /// <summary>
        /// Time of the last counted PvP death per victim, used to ignore repeat reports within 5
        /// seconds.
        /// </summary>
        private readonly Dictionary<long, float> _lastDeath = new Dictionary<long, float>();   // pvp death counted once
        /// <summary>
        /// Save never writes this counter. After a restart, party IDs start again at 1 along with
        /// the empty party table.
        /// </summary>
        private int _nextParty = 1;

        /// <summary>
        /// Session UIDs and player IDs map both ways. A player who reconnects gets a new UID, and
        /// _pidToUid keeps only the newest one.
        /// </summary>
        private readonly Dictionary<long, long> _uidToPid = new Dictionary<long, long>();
        private readonly Dictionary<long, long> _pidToUid = new Dictionary<long, long>();
        private readonly Dictionary<long, string> _pidName = new Dictionary<long, string>();

        /// <summary>
        /// _dirty holds player IDs whose snapshot must be resent, and _allDirty forces a resend to
        /// every online player. FlushSync consumes and clears both. _allDirty starts true so the
        /// first flush sends everyone a full view.
        /// </summary>
        private readonly HashSet<long> _dirty = new HashSet<long>();
        private bool _allDirty = true;
        /// <summary>
        /// Set whenever persistent data changes. While it is set, Update saves at most once every 5
        /// seconds.
        /// </summary>
        private bool _saveDirty;
        /// <summary>
        /// All timers start at zero, so the first Update runs every periodic job at once.
        /// </summary>
        private float _syncTimer, _peerTimer, _posTimer, _saveTimer;
        private string _dataPath;

        /// <summary>
        /// Header values checked by Load. A file with a higher version is refused rather than
        /// misread.
        /// </summary>
        private const int FileMagic = 0x56534F43;
        private const int FileVersion = 1;

        // ---- lifecycle -------------------------------------------------------

        public static void Start()
        {
            // Repeated calls keep the existing instance and its state.
            if (Instance != null) return;
            Instance = new SocialServer();
            Instance.Init();
        }

        public static void Stop()
        {
            if (Instance == null) return;
            // A save failure is only logged and the instance is still cleared, so shutdown does
            // not throw from here.
            try { Instance.Save(); }
            catch (Exception ex) { Plugin.Log.LogError("Social save failed on shutdown: " + ex); }
            Instance = null;
        }

        private void Init()
        {
            // Without a network instance the file name falls back to "world".
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
            // Characters invalid in file names are replaced so any world name gives a usable path;
            // for example a world named a/b is stored as a_b.dat.
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            var dir = Path.Combine(Paths.ConfigPath, "GalbeBex", "Social");
            Directory.CreateDirectory(dir);
            _dataPath = Path.Combine(dir, world + ".dat");
            // Load must run after _dataPath is set, because it reads that path and its backup.
            Load();
            Plugin.Log.LogInfo("Social server started for world '" + world + "' (" + _profiles.Count + " profile(s)).");
        }

        // A corrupt latest file is rolled back rather than abandoned: loading must never
        // leave the server empty with nothing on disk to recover from.
        private void Load()
        {
            // Tries the main file first, and the backup only if the main file is missing or fails
            // to parse. A successful read breaks out of the loop.
            foreach (var candidate in new[] { _dataPath, _dataPath + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    var p = new ZPackage(File.ReadAllBytes(candidate));
                    // A wrong header throws into the catch below, so the backup is tried next.
                    if (p.ReadInt() != FileMagic) throw new Exception("not a social file");
                    int v = p.ReadInt();
                    if (v > FileVersion) throw new Exception("file version " + v + " is newer than supported");
                    // The file holds, in order: the profile count and the profiles, the
                    // conversation count with each key, line count and lines, then the unread
                    // owner count with sender and count pairs. Save writes the same order.
                    int n = p.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        var pr = Profile.Read(p);
                        pr.Online = false; // presence is recomputed from live peers, never trusted from disk
                        _profiles[pr.Pid] = pr;
                    }
                    n = p.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        var key = p.ReadString();
                        int lines = p.ReadInt();
                        var list = new List<ChatLine>();
                        for (int j = 0; j < lines; j++) list.Add(ChatLine.Read(p));
                        _dms[key] = list;
                    }
                    n = p.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        long pid = p.ReadLong();
                        int n2 = p.ReadInt();
                        var inner = new Dictionary<long, int>();
                        for (int j = 0; j < n2; j++) inner[p.ReadLong()] = p.ReadInt();
                        _unread[pid] = inner;
                    }
                    if (candidate != _dataPath)
                        Plugin.Log.LogWarning("Social data was restored from the backup file " + candidate);
                    break;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Could not read social data from " + candidate + ": " + ex.Message);
                    // Keeps a copy of the failed file beside it, overwriting any older copy,
                    // before state is reset. A failure to copy is ignored.
                    try { File.Copy(candidate, candidate + ".unreadable", true); } catch { }
                    // Clears anything partly read from the bad file, so the next candidate starts
                    // from empty maps.
                    _profiles.Clear(); _dms.Clear(); _unread.Clear();
                }
            }
        }

        public void Save()
        {
            // Writes exactly the layout Load reads. Changing one without the other makes existing
            // files unreadable.
            var p = new ZPackage();
            p.Write(FileMagic);
            p.Write(FileVersion);
            p.Write(_profiles.Count);
            foreach (var pr in _profiles.Values) pr.Write(p);
            p.Write(_dms.Count);
            foreach (var kv in _dms)
            {
                p.Write(kv.Key);
                p.Write(kv.Value.Count);
                foreach (var l in kv.Value) l.Write(p);
            }
            p.Write(_unread.Count);
            foreach (var kv in _unread)
            {
                p.Write(kv.Key);
                p.Write(kv.Value.Count);
                foreach (var u in kv.Value) { p.Write(u.Key); p.Write(u.Value); }
            }
            // write to a temp file, then swap, keeping the previous version as .bak
            var tmp = _dataPath + ".tmp";
            File.WriteAllBytes(tmp, p.GetArray());
            // The previous file becomes .bak, which Load falls back to if the new main file cannot
            // be read.
            if (File.Exists(_dataPath))
            {
                if (File.Exists(_dataPath + ".bak")) File.Delete(_dataPath + ".bak");
                File.Move(_dataPath, _dataPath + ".bak");
            }
            File.Move(tmp, _dataPath);
            // Reached only when every write and move succeeded. A throw leaves the flag set, so
            // the next 5 second tick tries again.
            _saveDirty = false;
        }

        // ---- tick ------------------------------------------------------------

        public void Update(float dt)
        {
            // Each timer counts down by frame time and is reset to its full period rather than
            // carried over, so one long frame runs a job once, not several times.
            _peerTimer -= dt; _syncTimer -= dt; _posTimer -= dt; _saveTimer -= dt;

            if (_peerTimer <= 0f)
            {
                _peerTimer = 1f;
                // Runs before the sync check below, so dirty flags set by refresh and expiry go
                // out in this call when the sync timer is also due.
                RefreshPeers();
                ExpireInvites();
            }
            if (_syncTimer <= 0f)
            {
                _syncTimer = 0.5f;
                FlushSync();
            }
            if (_posTimer <= 0f)
            {
                _posTimer = 1f;
                SendPositions();
            }
            if (_saveTimer <= 0f)
            {
                _saveTimer = 5f;
                // A failed save is logged and retried next period, because _saveDirty stays set.
                if (_saveDirty) { try { Save(); } catch (Exception ex) { Plugin.Log.LogError("Social save failed: " + ex.Message); } }
            }
        }

        // ---- session tracking ------------------------------------------------

        // Every UID currently allowed to talk. On a hosted (non-dedicated) server the host is a
        // UID that is in no peer list, so it is added explicitly.
        private IEnumerable<long> OnlineUids()
        {
            // Without a network instance the iterator yields nothing.
            if (ZNet.instance == null) yield break;
            if (!ZNet.instance.IsDedicated()) yield return ZNet.GetUID();
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) yield return peer.m_uid;
        }

        // The stable identity is the player ID stored on the character's ZDO, falling back to
        // the peer's player ID. The local player branch covers the host's own session, which
        // has no peer at all.
        private bool Resolve(long uid, out long pid, out string name, out ZDO zdo)
        {
            pid = 0; name = ""; zdo = null;
            if (ZNet.instance == null) return false;
            // Outside dedicated mode the host's own UID has no peer entry, so its data comes from
            // the local player.
            if (uid == ZNet.GetUID() && !ZNet.instance.IsDedicated())
            {
                var local = Player.m_localPlayer;
                if (local == null) return false;
                pid = local.GetPlayerID();
                name = local.GetPlayerName();
                var nv = local.GetComponent<ZNetView>();
                zdo = nv != null ? nv.GetZDO() : null;
                // A zero player ID counts as unresolved.
                return pid != 0;
            }
            var peer = ZNet.instance.GetPeer(uid);
            if (peer == null) return false;
            name = peer.m_playerName ?? "";
            // The character's ZDO may be missing while the character is not loaded. In that case
            // the name and ID come from the peer fields.
            zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo != null)
            {
                pid = zdo.GetLong(ZDOVars.s_playerID, 0L);
                var zname = zdo.GetString(ZDOVars.s_playerName, "");
                if (!string.IsNullOrEmpty(zname)) name = zname;
            }
            // A ZDO without a stored player ID yields 0 here, so the peer's own ID is used
            // instead.
            if (pid == 0) pid = peer.m_playerID;
            return pid != 0;
        }

        /// <summary>
        /// Online means some session maps to this player ID in the current tables, which
        /// RefreshPeers and HandleOp maintain.
        /// </summary>
        public bool IsOnline(long pid) { return _pidToUid.ContainsKey(pid); }

        /// <summary>
        /// Creates a profile on first sight and marks the file dirty. A non-empty name overwrites a
        /// different stored one; a null or empty name leaves the stored name as it is.
        /// </summary>
        private Profile ProfileOf(long pid, string name = null)
        {
            Profile p;
            if (!_profiles.TryGetValue(pid, out p))
            {
                p = new Profile { Pid = pid, Name = name ?? "", FirstSeen = DateTime.UtcNow.Ticks };
                _profiles[pid] = p;
                _saveDirty = true;
            }
            if (!string.IsNullOrEmpty(name) && p.Name != name) { p.Name = name; _saveDirty = true; }
            return p;
        }

        /// <summary>
        /// Prefers the live session name, then the saved profile name, and returns "Someone" for an
        /// ID never seen.
        /// </summary>
        private string NameOf(long pid)
        {
            string n;
            if (_pidName.TryGetValue(pid, out n) && !string.IsNullOrEmpty(n)) return n;
            Profile p;
            return _profiles.TryGetValue(pid, out p) ? p.Name : "Someone";
        }

        /// <summary>
        /// Rebuilds session state each second. It resolves every online UID and records the newest
        /// UID and name per player ID, refreshing profile data along the way. It then handles
        /// sessions that vanished and party members who have been away too long.
        /// </summary>
        private void RefreshPeers()
        {
            var fresh = new HashSet<long>();
            foreach (var uid in OnlineUids())
            {
                long pid; string name; ZDO zdo;
                if (!Resolve(uid, out pid, out name, out zdo) || pid == 0) continue;
                fresh.Add(uid);

                // True for a new UID, or for a known UID that now resolves to another player.
                // Either way every client's roster needs resending.
                bool rejoined = !_uidToPid.ContainsKey(uid) || _uidToPid[uid] != pid;
                _uidToPid[uid] = pid; _pidToUid[pid] = uid; _pidName[pid] = name;
                var pr = ProfileOf(pid, name);
                pr.LastSeen = DateTime.UtcNow.Ticks;
                var gs = Guilds.GuildServer.Instance;
                // The guild tag is read from the guild server each second and only marks the file
                // dirty when it changes. With no guild server the tag becomes empty.
                var guild = gs != null ? gs.GuildOf(pid) : null;
                var tag = guild != null ? guild.Tag : "";
                if (pr.GuildTag != tag) { pr.GuildTag = tag; _saveDirty = true; }
                // A party member coming back cancels the offline timer and changes the online
                // flags other clients see.
                if (_offlineSince.Remove(pid)) _allDirty = true;

                if (rejoined)
                {
                    _allDirty = true;
                    // Sums the counts from every sender; for example, 2 from one player and 1 from
                    // another gives "3 unread messages".
                    int pending = Unread(pid).Values.Sum();
                    if (pending > 0) Notice(pid, SMsg.Info, pending + " unread message" + (pending == 1 ? "" : "s") + " · Social (P)");
                }
            }

            // sessions that are gone
            foreach (var uid in _uidToPid.Keys.ToList())
            {
                // The key list was copied before the loop, so entries can be removed inside it.
                // UIDs resolved in this tick are kept.
                if (fresh.Contains(uid)) continue;
                var pid = _uidToPid[uid];
                _uidToPid.Remove(uid);
                long latest;
                // The player ID mapping is dropped only if it still points at this UID. A player
                // who already reconnected under a new UID keeps the newer mapping.
                if (_pidToUid.TryGetValue(pid, out latest) && latest == uid) _pidToUid.Remove(pid);
                // Only party members get an offline timestamp, which starts their 300 second grace
                // period.
                if (_partyOf.ContainsKey(pid)) _offlineSince[pid] = Time.unscaledTime;
                _allDirty = true;
            }

            // members who stayed away too long leave their party
            foreach (var kv in _offlineSince.Where(kv => Time.unscaledTime - kv.Value > 300f).ToList())
            {
                // Entries older than 300 seconds are collected first and then removed. A player
                // who returned in time no longer has an entry, and the IsOnline check guards the
                // rest.
                _offlineSince.Remove(kv.Key);
                if (!IsOnline(kv.Key)) RemoveFromParty(kv.Key, NameOf(kv.Key) + " left the party (offline).");
            }
        }

        private void ExpireInvites()
        {
            int before = _invites.Count;
            // Removes invites past their deadline or whose party no longer exists. Only a change
            // in the count triggers a full resend.
            _invites.RemoveAll(i => Time.unscaledTime > i.Until || !_parties.ContainsKey(i.PartyId));
            if (_invites.Count != before) _allDirty = true;
        }

        // ---- state sync ------------------------------------------------------

        private Dictionary<long, int> Unread(long pid)
        {
            Dictionary<long, int> m;
            // Creates and stores an empty map on first access, so callers can write to the result
            // directly. Such empty entries are also written by Save.
            if (!_unread.TryGetValue(pid, out m)) _unread[pid] = m = new Dictionary<long, int>();
            return m;
        }

        private static string Key(long a, long b)
        {
            // Orders the pair so both directions give the same key; for example, Key(9, 4) and
            // Key(4, 9) both give "4:9".
            return a < b ? a + ":" + b : b + ":" + a;
        }

        // Mark a party as needing a refresh for every member.
        private void Dirty(Party p)
        {
            // Null does nothing, so callers can pass a PartyOf result directly.
            if (p != null) foreach (var m in p.Members) _dirty.Add(m);
        }

        private void FlushSync()
        {
            if (ZRoutedRpc.instance == null) return;
            // Only online players receive snapshots. Offline players marked dirty are dropped when
            // the set is cleared, and they get a full view on rejoin because rejoining sets
            // _allDirty.
            foreach (var kv in _pidToUid.ToList())
            {
                if (_allDirty || _dirty.Contains(kv.Key))
                    ZRoutedRpc.instance.InvokeRoutedRPC(kv.Value, "VO_S_Sync", BuildSync(kv.Key));
            }
            _allDirty = false;
            _dirty.Clear();
        }

        /// <summary>
        /// The snapshot holds, in order: a format number, the recipient's own ID, the online
        /// roster, the recipient's party with its newest log lines, invites addressed to the
        /// recipient, up to 50 conversations newest first, and the recipient's bio. The whole
        /// package is compressed into a wrapper.
        /// </summary>
        private ZPackage BuildSync(long pid)
        {
            var p = new ZPackage();
            p.Write(1);
            p.Write(pid);

            // roster: who is online and what they look like
            var online = _pidToUid.Keys.ToList();
            p.Write(online.Count);
            foreach (var id in online)
            {
                // Without a name, ProfileOf never renames, but it creates a blank profile if an
                // online ID has none.
                var pr = ProfileOf(id);
                int partyId;
                // A missing entry leaves 0, which means no party, since party IDs start at 1.
                _partyOf.TryGetValue(id, out partyId);
                p.Write(id);
                p.Write(NameOf(id));
                p.Write(pr.Level);
                p.Write(pr.GuildTag ?? "");
                p.Write(partyId);
            }

            // own party
            int mine;
            _partyOf.TryGetValue(pid, out mine);
            Party party;
            // With no party, mine is 0 and no party has ID 0, so the lookup fails and false is
            // written.
            _parties.TryGetValue(mine, out party);
            p.Write(party != null);
            if (party != null)
            {
                p.Write(party.Id); p.Write(party.Leader);
                p.Write(party.Members.Count);
                foreach (var mid in party.Members) { p.Write(mid); p.Write(NameOf(mid)); p.Write(IsOnline(mid)); }
                // Sends only the newest 60 of up to 100 stored lines; with 75 stored lines it
                // skips the first 15.
                var tail = party.Log.Skip(Math.Max(0, party.Log.Count - 60)).ToList();
                p.Write(tail.Count);
                foreach (var l in tail) l.Write(p);
            }

            // invites waiting for this player
            var invs = _invites.Where(i => i.To == pid).ToList();
            p.Write(invs.Count);
            foreach (var i in invs)
            {
                Party from;
                _parties.TryGetValue(i.PartyId, out from);
                p.Write(i.PartyId); p.Write(i.From); p.Write(NameOf(i.From));
                // Sends 0 members if the party vanished before ExpireInvites removed the invite.
                p.Write(from != null ? from.Members.Count : 0);
            }

            // conversations
            var list = new List<ConversationView>();
            var me = pid.ToString();
            var unread = Unread(pid);
            foreach (var kv in _dms)
            {
                // Parses the Key form to find the other participant. Keys not in "a:b" form,
                // threads without this player and empty threads are skipped.
                var parts = kv.Key.Split(':');
                if (parts.Length != 2 || (parts[0] != me && parts[1] != me) || kv.Value.Count == 0) continue;
                long other = long.Parse(parts[0] == me ? parts[1] : parts[0]);
                var last = kv.Value[kv.Value.Count - 1];
                int u;
                unread.TryGetValue(other, out u);
                list.Add(new ConversationView
                {
                    Other = other, OtherName = NameOf(other),
                    Last = (last.From == pid ? "You: " : "") + last.Text,
                    LastTicks = last.Ticks, Unread = u,
                });
            }
            // Sorted by the time of the last line and cut to 50. Older threads are still stored
            // but left out of the snapshot.
            list = list.OrderByDescending(c => c.LastTicks).Take(50).ToList();
            p.Write(list.Count);
            foreach (var c in list)
            {
                p.Write(c.Other); p.Write(c.OtherName ?? ""); p.Write(c.Last ?? ""); p.Write(c.LastTicks); p.Write(c.Unread);
            }

            p.Write(ProfileOf(pid).Bio ?? "");

            var wrapped = new ZPackage();
            wrapped.WriteCompressed(p);
            return wrapped;
        }

        // Live positions for members in the same party, broadcast once a second.
        private void SendPositions()
        {
            if (ZRoutedRpc.instance == null || ZDOMan.instance == null) return;
            foreach (var party in _parties.Values)
            {
                // A party of one has nobody to show positions to.
                if (party.Members.Count < 2) continue;
                var p = new ZPackage();
                var recs = new List<MemberPos>();
                foreach (var mid in party.Members)
                {
                    long uid, rpid; string n; ZDO zdo;
                    if (!_pidToUid.TryGetValue(mid, out uid)) continue;
                    // Members whose character ZDO cannot be resolved are left out of the list but
                    // still receive it.
                    if (!Resolve(uid, out rpid, out n, out zdo) || zdo == null) continue;
                    recs.Add(new MemberPos
                    {
                        Pid = mid, Pos = zdo.GetPosition(),
                        Health = zdo.GetFloat(ZDOVars.s_health, 0f),
                        MaxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, 0f),
                    });
                }
                p.Write(recs.Count);
                // One package is built per party and the same package is sent to every online
                // member.
                foreach (var r in recs) { p.Write(r.Pid); p.Write(r.Pos); p.Write(r.Health); p.Write(r.MaxHealth); }
                foreach (var mid in party.Members)
                {
                    long uid;
                    if (_pidToUid.TryGetValue(mid, out uid))
                        ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_S_Pos", p);
                }
            }
        }

        // ---- RPC handling ----------------------------------------------------

        private void Notice(long pid, SMsg kind, string text)
        {
            long uid;
            // Messages to players with no current session are dropped, not queued.
            if (_pidToUid.TryGetValue(pid, out uid))
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_S_Msg", (int)kind, text);
        }

        /// <summary>
        /// Channel 1 carries party lines and channel 2 direct lines. For channel 2, convWith names
        /// the other participant; party lines pass 0.
        /// </summary>
        private void SendLine(long pid, int channel, long convWith, ChatLine l)
        {
            long uid;
            if (!_pidToUid.TryGetValue(pid, out uid)) return;
            var p = new ZPackage();
            p.Write(channel); p.Write(convWith);
            l.Write(p);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_S_Line", p);
        }

        /// <summary>
        /// Entry point for every client request; uid is the sender's session.
        /// </summary>
        public void HandleOp(long uid, int opCode, ZPackage p)
        {
            long pid; string name; ZDO zdo;
            if (!Resolve(uid, out pid, out name, out zdo))
            {
                // A request sent before the character resolves gets an error straight to the
                // session, because there is no player ID to route a Notice to.
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_S_Msg", (int)SMsg.Error, "Your character is not loaded yet.");
                return;
            }
            // Updates the session maps at once, so replies during this request reach the sender
            // without waiting for the next RefreshPeers.
            _uidToPid[uid] = pid; _pidToUid[pid] = uid; _pidName[pid] = name;
            var op = (SOp)opCode;
            // Any exception from a handler is logged and turned into a generic error for the
            // sender.
            try { Dispatch(pid, name, op, p); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Social op " + op + " from " + name + " failed: " + ex);
                Notice(pid, SMsg.Error, "The server could not process that request.");
            }
        }

        private static string Clean(string s, int max)
        {
            // Removes angle brackets and turns line breaks into spaces before trimming, then cuts
            // the text to max characters; for example, a 310 character message keeps its first
            // 300.
            s = (s ?? "").Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }

        private void Dispatch(long pid, string name, SOp op, ZPackage p)
        {
            switch (op)
            {
                case SOp.RequestSync:
                    // Only marks the player. The snapshot is sent by the next flush, up to half a
                    // second later.
                    _dirty.Add(pid);
                    break;

                case SOp.CreateParty:
                    CreateParty(pid);
                    break;

                case SOp.Invite:
                {
                    var to = p.ReadLong();
                    InvitePlayer(pid, to);
                    break;
                }

                case SOp.AcceptInvite:
                    AcceptInvite(pid, p.ReadInt());
                    break;

                case SOp.DeclineInvite:
                {
                    int id = p.ReadInt();
                    var inv = _invites.FirstOrDefault(i => i.To == pid && i.PartyId == id);
                    // Declining an invite that does not exist is ignored without a reply.
                    if (inv != null) { _invites.Remove(inv); _dirty.Add(pid); Notice(inv.From, SMsg.Info, name + " declined your party invite."); }
                    break;
                }

                case SOp.Leave:
                    RemoveFromParty(pid, name + " left the party.");
                    break;

                case SOp.Kick:
                {
                    var target = p.ReadLong();
                    var party = PartyOf(pid);
                    // Every failed check gets the same message, including an attempt to kick
                    // yourself or someone outside the party.
                    if (party == null || party.Leader != pid || target == pid || !party.Members.Contains(target))
                    { Notice(pid, SMsg.Error, "Only the party leader can remove members."); break; }
                    Notice(target, SMsg.Info, "You were removed from the party.");
                    RemoveFromParty(target, NameOf(target) + " was removed from the party.");
                    break;
                }

                case SOp.MakeLeader:
                {
                    var target = p.ReadLong();
                    var party = PartyOf(pid);
                    // Failed checks are ignored without a reply.
                    if (party != null && party.Leader == pid && party.Members.Contains(target))
                    { party.Leader = target; Dirty(party); PartySystem(party, NameOf(target) + " leads the party now."); }
                    break;
                }

                case SOp.PartyChat:
                {
                    var text = Clean(p.ReadString(), MaxText);
                    // Text that is empty after cleaning sends nothing and does not use up the rate
                    // limit.
                    if (text.Length == 0) break;
                    var party = PartyOf(pid);
                    if (party == null) { Notice(pid, SMsg.Error, "You are not in a party."); break; }
                    if (!RateOk(pid)) break;
                    var line = new ChatLine { From = pid, FromName = name, Text = text, Ticks = DateTime.UtcNow.Ticks };
                    party.Log.Add(line);
                    if (party.Log.Count > PartyKeep) party.Log.RemoveAt(0);
                    // Each member with a live session gets the line at once, and the log keeps it
                    // for later snapshots.
                    foreach (var m in party.Members) SendLine(m, 1, 0, line);
                    Count(pid, "vo_messages", 1);
                    break;
                }

                case SOp.Dm:
                {
                    var to = p.ReadLong();
                    var text = Clean(p.ReadString(), MaxText);
                    // Messages to yourself, or messages empty after cleaning, are dropped without
                    // a reply.
                    if (text.Length == 0 || to == pid) break;
                    // The recipient only needs a profile, not a session, so messages to offline
                    // players are stored and counted as unread.
                    if (!_profiles.ContainsKey(to)) { Notice(pid, SMsg.Error, "That player has never been on this world."); break; }
                    if (!RateOk(pid)) break;
                    var line = new ChatLine { From = pid, FromName = name, Text = text, Ticks = DateTime.UtcNow.Ticks };
                    var k = Key(pid, to);
                    List<ChatLine> convo;
                    // First contact means the sender has not written in this thread before, even
                    // if the other player has.
                    bool firstContact = !_dms.TryGetValue(k, out convo) || !convo.Any(x => x.From == pid);
                    if (convo == null) _dms[k] = convo = new List<ChatLine>();
                    convo.Add(line);
                    if (convo.Count > DmKeep) convo.RemoveAt(0);
                    // Raises the recipient's unread count for this sender by one. ReadDm clears
                    // it.
                    var u = Unread(to); int cnt; u.TryGetValue(pid, out cnt); u[pid] = cnt + 1;
                    _saveDirty = true;
                    // The sender gets their own line back with the recipient as partner, and the
                    // recipient gets it with the sender as partner.
                    SendLine(pid, 2, to, line);
                    SendLine(to, 2, pid, line);
                    _dirty.Add(pid); _dirty.Add(to);
                    Count(pid, "vo_messages", 1);
                    if (firstContact) Count(pid, "vo_contacts", 1);
                    break;
                }

                case SOp.ReadDm:
                {
                    var other = p.ReadLong();
                    // Removing the entry resets the count to zero. Nothing changes if there were
                    // no unread messages.
                    if (Unread(pid).Remove(other)) { _saveDirty = true; _dirty.Add(pid); }
                    break;
                }

                case SOp.RequestConversation:
                {
                    var other = p.ReadLong();
                    List<ChatLine> convo;
                    // A missing thread is answered with zero lines rather than an error.
                    _dms.TryGetValue(Key(pid, other), out convo);
                    var wrap = new ZPackage();
                    // Sends the full stored history, which is at most DmKeep lines.
                    wrap.Write(other); wrap.Write(NameOf(other)); wrap.Write(convo == null ? 0 : convo.Count);
                    if (convo != null) foreach (var l in convo) l.Write(wrap);
                    long uid;
                    if (_pidToUid.TryGetValue(pid, out uid)) ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_S_Conv", wrap);
                    break;
                }

                case SOp.RequestProfile:
                {
                    var who = p.ReadLong();
                    Profile pr;
                    if (!_profiles.TryGetValue(who, out pr)) { Notice(pid, SMsg.Error, "No profile for that player yet."); break; }
                    // Online is set on the stored profile just before writing, because values
                    // loaded from disk are forced to false.
                    pr.Online = IsOnline(who);
                    var wrap = new ZPackage();
                    pr.Write(wrap);
                    long uid;
                    if (_pidToUid.TryGetValue(pid, out uid)) ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_S_Prof", wrap);
                    break;
                }

                case SOp.SetBio:
                {
                    // An empty bio is accepted and clears the stored one.
                    var bio = Clean(p.ReadString(), MaxBio);
                    ProfileOf(pid, name).Bio = bio; _saveDirty = true; _dirty.Add(pid);
                    Notice(pid, SMsg.Info, "Profile saved.");
                    break;
                }

                case SOp.PvpDeath:
                {
                    var killer = p.ReadLong();
                    PvpDeath(pid, name, killer);
                    break;
                }

                case SOp.RequestBoard:
                    SendBoard(pid);
                    break;

                case SOp.StatReport:
                {
                    var pr = ProfileOf(pid, name);
                    // The reported level is clamped; for example, 0 becomes 1 and 5000 becomes
                    // 999.
                    pr.Level = Mathf.Clamp(p.ReadInt(), 1, 999);
                    // At most 64 pairs are read, and a negative count reads none.
                    int n = Math.Min(64, p.ReadInt());
                    for (int i = 0; i < n; i++)
                    {
                        var counter = p.ReadString();
                        var value = p.ReadLong();
                        // accept only declared stats, and only as a rise
                        if (Array.IndexOf(Achievements.ReportedStats, counter) < 0 || value < 0 || value <= pr.Counter(counter)) continue;
                        pr.Counters[counter] = value;
                        _saveDirty = true;
                    }
                    // Achievements are checked after every accepted counter is applied, so one
                    // report can grant several tiers.
                    CheckAchievements(pid, pr);
                    break;
                }
            }
        }

        private void PvpDeath(long victim, string name, long killer)
        {
            // Ignored when the killer is 0, is the victim, or is offline.
            if (killer == 0 || killer == victim || !IsOnline(killer)) return;
            float last;
            // A second report for the same victim within 5 seconds of a counted death is dropped.
            if (_lastDeath.TryGetValue(victim, out last) && Time.unscaledTime - last < 5f) return;

            Vector3 vpos, kpos;
            // Counted only when both positions are known and within PvpRange; for example, players
            // 200 units apart are logged and skipped.
            if (!PosOf(victim, out vpos) || !PosOf(killer, out kpos) || Vector3.Distance(vpos, kpos) > PvpRange)
            {
                Plugin.Log.LogInfo("Social: PvP death of " + name + " not counted (killer not near).");
                return;
            }
            // The time is stored only once the death is accepted, so rejected reports do not block
            // a later valid one.
            _lastDeath[victim] = Time.unscaledTime;

            var k = ProfileOf(killer, NameOf(killer));
            var v = ProfileOf(victim, name);
            // For example, a killer with 4 kills and streak 2 goes to 5 and 3, best rises to 3 if
            // it was lower, and the victim's streak resets to 0.
            long kills = k.Counter("vo_pvpkills") + 1, streak = k.Counter("vo_pvpstreak") + 1;
            k.Counters["vo_pvpkills"] = kills;
            k.Counters["vo_pvpstreak"] = streak;
            if (streak > k.Counter("vo_pvpbest")) k.Counters["vo_pvpbest"] = streak;
            v.Counters["vo_pvpdeaths"] = v.Counter("vo_pvpdeaths") + 1;
            v.Counters["vo_pvpstreak"] = 0;
            _saveDirty = true;

            // The streak is shown only from 3 kills in a row.
            Notice(killer, SMsg.Info, "You defeated " + name + " · " + kills + " player kill" + (kills != 1 ? "s" : "")
                + (streak >= 3 ? " · streak " + streak : ""));
            Notice(victim, SMsg.Info, "Defeated by " + NameOf(killer));
            Plugin.Log.LogInfo("Social: " + NameOf(killer) + " killed " + name + " (" + kills + " kills, streak " + streak + ").");
        }

        // Position of any player, online on this server.
        private bool PosOf(long pid, out Vector3 pos)
        {
            pos = Vector3.zero;
            long uid;
            if (!_pidToUid.TryGetValue(pid, out uid) || ZNet.instance == null) return false;
            // The host's own player uses its live transform, while remote players use the peer's
            // reference position.
            if (uid == ZNet.GetUID() && !ZNet.instance.IsDedicated())
            {
                var me = Player.m_localPlayer;
                if (me == null) return false;
                pos = me.transform.position;
                return true;
            }
            var peer = ZNet.instance.GetPeer(uid);
            if (peer == null) return false;
            pos = peer.m_refPos;
            return true;
        }

        private void SendBoard(long pid)
        {
            // Ranks only players with at least one PvP kill or death: most kills first, then fewer
            // deaths, then name.
            var ranked = _profiles.Values
                .Where(x => x.Counter("vo_pvpkills") > 0 || x.Counter("vo_pvpdeaths") > 0)
                .OrderByDescending(x => x.Counter("vo_pvpkills"))
                .ThenBy(x => x.Counter("vo_pvpdeaths"))
                .ThenBy(x => x.Name).ToList();
            Func<Profile, int, BoardEntry> entry = (x, i) => new BoardEntry
            {
                Rank = i + 1, Pid = x.Pid, Name = x.Name, GuildTag = x.GuildTag ?? "",
                Level = x.Level, Online = IsOnline(x.Pid),
                Kills = x.Counter("vo_pvpkills"), Deaths = x.Counter("vo_pvpdeaths"),
                Streak = x.Counter("vo_pvpstreak"), Best = x.Counter("vo_pvpbest"),
            };
            var p = new ZPackage();
            // Sends up to BoardSize entries, then a flag and the requester's own entry if they
            // rank below the top 20, then the total count. For example, a requester ranked 25th
            // gets entries 1 to 20 plus entry 25.
            int n = Math.Min(BoardSize, ranked.Count);
            p.Write(n);
            for (int i = 0; i < n; i++) entry(ranked[i], i).Write(p);
            // FindIndex gives -1 for an unranked requester, which fails the check, so no extra
            // entry is written.
            int mine = ranked.FindIndex(x => x.Pid == pid);
            p.Write(mine >= BoardSize);
            if (mine >= BoardSize) entry(ranked[mine], mine).Write(p);
            p.Write(ranked.Count);
            long uid;
            if (_pidToUid.TryGetValue(pid, out uid)) ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VO_S_Board", p);
        }

        private bool RateOk(long pid)
        {
            float last;
            // A rejected message notifies the sender and leaves the timestamp unchanged, so 0.5
            // seconds after the last accepted message is always enough.
            if (_lastMsg.TryGetValue(pid, out last) && Time.unscaledTime - last < 0.5f)
            {
                Notice(pid, SMsg.Error, "Slow down a little.");
                return false;
            }
            _lastMsg[pid] = Time.unscaledTime;
            return true;
        }

        // ---- parties ---------------------------------------------------------

        private Party PartyOf(long pid)
        {
            int id; Party p;
            // Returns null when the player has no party or the index points to a removed party.
            return _partyOf.TryGetValue(pid, out id) && _parties.TryGetValue(id, out p) ? p : null;
        }

        /// <summary>
        /// Returns 0 for no party.
        /// </summary>
        public int PartyIdOf(long pid) { int id; return _partyOf.TryGetValue(pid, out id) ? id : 0; }

        private void CreateParty(long pid)
        {
            if (PartyOf(pid) != null) { Notice(pid, SMsg.Error, "You are already in a party."); return; }
            // The creator becomes leader and only member; invites fill the remaining slots.
            var party = new Party { Id = _nextParty++, Leader = pid };
            party.Members.Add(pid);
            _parties[party.Id] = party;
            _partyOf[pid] = party.Id;
            _allDirty = true;
            PartySystem(party, "Party created. Invite up to " + (MaxParty - 1) + " players from the Players list.");
        }

        private void InvitePlayer(long pid, long to)
        {
            var party = PartyOf(pid);
            if (to == pid) return;
            // Inviting without a party creates one first, which posts its own system line.
            if (party == null) { CreateParty(pid); party = PartyOf(pid); }
            if (party == null) return;
            if (!IsOnline(to)) { Notice(pid, SMsg.Error, "That player isn't online."); return; }
            if (PartyOf(to) != null) { Notice(pid, SMsg.Error, NameOf(to) + " is already in a party."); return; }
            // Pending invites reserve slots. With 2 members and 2 open invites the party counts as
            // full at 4.
            if (party.Members.Count + _invites.Count(i => i.PartyId == party.Id) >= MaxParty)
            { Notice(pid, SMsg.Error, "A party holds " + MaxParty + " players."); return; }
            if (_invites.Any(i => i.PartyId == party.Id && i.To == to)) { Notice(pid, SMsg.Info, NameOf(to) + " already has your invite."); return; }

            // Valid for 120 seconds of unscaled time.
            _invites.Add(new Invite { PartyId = party.Id, From = pid, To = to, Until = Time.unscaledTime + 120f });
            _dirty.Add(to); _dirty.Add(pid);
            Notice(to, SMsg.Invite, NameOf(pid) + " invited you to a party · open Social (P) to join");
            Notice(pid, SMsg.Info, "Invite sent to " + NameOf(to) + ".");
        }

        private void AcceptInvite(long pid, int partyId)
        {
            var inv = _invites.FirstOrDefault(i => i.To == pid && i.PartyId == partyId);
            Party party;
            // A missing invite and a vanished party both report as expired.
            if (inv == null || !_parties.TryGetValue(partyId, out party)) { Notice(pid, SMsg.Error, "That invite has expired."); return; }
            _invites.Remove(inv);
            // Capacity is checked again at accept time. The invite has already been removed, so a
            // full party costs the invitee that invite.
            if (party.Members.Count >= MaxParty) { Notice(pid, SMsg.Error, "That party is full."); return; }
            // Accepting while in another party leaves that party first.
            if (PartyOf(pid) != null) RemoveFromParty(pid, NameOf(pid) + " left the party.");
            party.Members.Add(pid);
            _partyOf[pid] = party.Id;
            // All other invites to this player are withdrawn.
            _invites.RemoveAll(i => i.To == pid);
            _allDirty = true;
            // The joiner always gets 1. When this join makes 2 members, the founder also gets 1.
            // In larger parties the existing members get 0, which Count ignores.
            foreach (var m in party.Members) Count(m, "vo_parties", m == pid || party.Members.Count == 2 ? 1 : 0);
            PartySystem(party, NameOf(pid) + " joined the party.");
        }

        /// <summary>
        /// Works even when the player has no party; the party mapping and offline timer are still
        /// cleared.
        /// </summary>
        private void RemoveFromParty(long pid, string why)
        {
            var party = PartyOf(pid);
            _partyOf.Remove(pid);
            _offlineSince.Remove(pid);
            if (party == null) return;
            party.Members.Remove(pid);
            _dirty.Add(pid); _allDirty = true;
            // An empty party is deleted with its pending invites, and no system line is posted.
            if (party.Members.Count == 0)
            {
                _parties.Remove(party.Id);
                _invites.RemoveAll(i => i.PartyId == party.Id);
                return;
            }
            if (party.Leader == pid)
                party.Leader = party.Members.FirstOrDefault(IsOnline) != 0 ? party.Members.First(IsOnline) : party.Members[0];
            PartySystem(party, why);
        }

        private void PartySystem(Party party, string text)
        {
            // From 0 and an empty name mark the line as a system line.
            var line = new ChatLine { From = 0, FromName = "", Text = text, Ticks = DateTime.UtcNow.Ticks };
            party.Log.Add(line);
            if (party.Log.Count > PartyKeep) party.Log.RemoveAt(0);
            foreach (var m in party.Members) SendLine(m, 1, 0, line);
            Dirty(party);
        }

        // ---- achievements ----------------------------------------------------

        private void Count(long pid, string counter, long add)
        {
            // Zero or negative amounts do nothing; AcceptInvite relies on this to skip members.
            if (add <= 0) return;
            var p = ProfileOf(pid);
            p.Counters[counter] = p.Counter(counter) + add;
            _saveDirty = true;
            CheckAchievements(pid, p);
        }

        /// <summary>
        /// Grants each achievement tier once. Only a tier above the stored one notifies the player
        /// and, in a party, posts a line to all members.
        /// </summary>
        private void CheckAchievements(long pid, Profile p)
        {
            foreach (var a in Achievements.All)
            {
                int tier = a.TierFor(p.Counter(a.Counter));
                int had;
                p.Earned.TryGetValue(a.Id, out had);
                if (tier <= had) continue;
                p.Earned[a.Id] = tier;
                _saveDirty = true;
                Notice(pid, SMsg.Info, "Achievement · " + a.Name + " (" + Achievements.TierName(tier) + ")");
                var party = PartyOf(pid);
                if (party != null) PartySystem(party, NameOf(pid) + " earned " + a.Name + " (" + Achievements.TierName(tier) + ").");
            }
        }

        /// <summary>
        /// Takes the player IDs that damaged a kill. Only those in a party of two or more get a
        /// party kill counted.
        /// </summary>
        public void OnKill(IEnumerable<long> damagers)
        {
            foreach (var pid in damagers)
            {
                var party = PartyOf(pid);
                if (party != null && party.Members.Count > 1) Count(pid, "vo_partykills", 1);
            }
        }

        public string Debug()
        {
            // One-line summary of the in-memory counts for logging.
            return "Social server: " + _profiles.Count + " profile(s), " + _parties.Count + " part" + (_parties.Count == 1 ? "y" : "ies")
                 + ", " + _invites.Count + " invite(s), " + _dms.Count + " conversation(s), " + _pidToUid.Count + " online.";
        }

        /// <summary>
        /// Exists only in memory. The order of Members decides who inherits leadership when the
        /// leader leaves.
        /// </summary>
        private class Party
        {
            public int Id;
            public long Leader;
            public readonly List<long> Members = new List<long>();
            public readonly List<ChatLine> Log = new List<ChatLine>();
        }

        private class Invite
        {
            public int PartyId;
            public long From;
            public long To;
            /// <summary>
            /// Compared with Time.unscaledTime in ExpireInvites.
            /// </summary>
            public float Until;
        }
    }
}
