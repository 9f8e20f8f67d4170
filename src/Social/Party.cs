/*
 * Client-side social layer: SocialClient mirrors the party, invites, conversations, leaderboard
 * and member positions that the server sends over routed RPCs, and sends requests back through a
 * single op channel. SocialRuntime, a MonoBehaviour, registers the handlers each time a new RPC
 * table appears and resets the mirror at that point. It runs the server side when hosting, polls
 * for a first sync every 3 s, reports stats every 30 s and drives PartyPins. PartyHud and
 * PartyPins only read SocialClient state. Version and ChatVersion are bumped after changes so UI
 * code can tell when to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.Social
{
    /// <summary>The persistent on-screen party roster: member bars with hp and distance, invite prompt.</summary>
    public static class PartyHud
    {
        /// <summary>Draw the member cards (or the pending invite when not in a party) from <paramref name="top"/> down.</summary>
        public static void Draw(float pad, float top)
        {
            PartyView party = SocialClient.Party;
            float y = top;
            // A party of fewer than two members is treated as no party; only the first pending
            // invite is shown, and nothing at all when there is none.
            if (party == null || party.Members.Count < 2)
            {
                if (SocialClient.Invites.Count > 0)
                {
                    string text = SocialClient.Invites[0].FromName + " invited you · P to join";
                    // 40 px on top of the text covers the icon at +10 and the label offset of +30,
                    // leaving the label width - 34.
                    float width = UI.Raldavex.Measure(text, 12f, UI.W.Medium, false).x + 40f;
                    Rect r = new Rect(pad, y, width, 28f);
                    UI.Raldavex.Fill(r, UI.Raldavex.A(UI.Raldavex.A900, 0.85f), 8f);
                    UI.Raldavex.Ring(r, UI.Raldavex.A700, 8f, 1f);
                    UI.Raldavex.Icon(new Rect(r.x + 10f, r.y, 16f, 28f), "ph-users-three", 14f, UI.Raldavex.Accent);
                    UI.Raldavex.Label(new Rect(r.x + 30f, r.y, width - 34f, 28f), text, 12f, UI.Raldavex.A100, UI.W.Medium, TextAnchor.MiddleLeft, false, false);
                }
                return;
            }
            foreach (KeyValuePair<long, string> member in party.Members)
            {
                // The own card is skipped, and y only advances for drawn cards, so no gap is left.
                if (member.Key == SocialClient.MyPid) continue;
                Rect card = new Rect(pad, y, 210f, 38f);
                bool online = party.Online.Contains(member.Key);
                UI.Raldavex.Fill(card, UI.Raldavex.A(UI.Raldavex.Bg, 0.62f), 8f);
                UI.Raldavex.Ring(card, UI.Raldavex.A(UI.Raldavex.N800, 0.9f), 8f, 1f);

                // Badge shows the uppercased first character of the name, or "?" for an empty
                // name.
                string initial = string.IsNullOrEmpty(member.Value) ? "?" : member.Value.Substring(0, 1).ToUpperInvariant();
                Rect badge = new Rect(card.x + 6f, card.y + 6f, 26f, 26f);
                UI.Raldavex.Fill(badge, UI.Raldavex.N900, 4f);
                // The leader's badge ring uses the accent colour.
                UI.Raldavex.Ring(badge, member.Key == party.Leader ? UI.Raldavex.Accent : UI.Raldavex.N700, 4f, 1f);
                UI.Raldavex.Label(badge, initial, 13f, UI.Raldavex.A300, UI.W.Medium, TextAnchor.MiddleCenter, false, false);

                UI.Raldavex.Label(new Rect(card.x + 40f, card.y + 4f, 110f, 16f), member.Value, 12f, online ? UI.Raldavex.Text : UI.Raldavex.N500, UI.W.Medium, TextAnchor.MiddleLeft, false, false);
                // Dist can return an empty string when no position is known, leaving the status
                // blank.
                string status = online ? Dist(member.Key) : "offline";
                UI.Raldavex.Label(new Rect(card.x + 40f, card.y + 4f, card.width - 48f, 16f), status, 10f, UI.Raldavex.N500, UI.W.Regular, TextAnchor.MiddleRight, false, false);

                // health: the live character when loaded nearby, else the last server position report
                float health = -1f;
                float maxHealth = 0f;
                Player near = null;
                // Linear scan of loaded players by id; a match means the member is close enough to
                // be loaded.
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl != null && pl.GetPlayerID() == member.Key) { near = pl; break; }
                }
                if (near != null)
                {
                    health = near.GetHealth();
                    maxHealth = near.GetMaxHealth();
                }
                else
                {
                    MemberPos pos;
                    // Falls back to the last position report, which may lag behind the live value.
                    if (SocialClient.Positions.TryGetValue(member.Key, out pos))
                    {
                        health = pos.Health;
                        maxHealth = pos.MaxHealth;
                    }
                }
                Rect bar = new Rect(card.x + 40f, card.y + 25f, card.width - 48f, 5f);
                // Fill is health / max clamped to 0..1, so 30 of 120 gives 0.25. Zero health
                // switches to the grey colour; unknown health draws an empty bar with a dimmer
                // track.
                if (health >= 0f && maxHealth > 0f)
                    UI.Raldavex.Bar(bar, Mathf.Clamp01(health / maxHealth), health <= 0f ? UI.Raldavex.N600 : new Color(0.72f, 0.36f, 0.36f), UI.Raldavex.A(UI.Raldavex.N800, 0.8f));
                else
                    UI.Raldavex.Bar(bar, 0f, UI.Raldavex.N600, UI.Raldavex.A(UI.Raldavex.N800, 0.5f));
                // 38 px card plus 4 px gap.
                y += 42f;
            }
        }

        /// <summary>
        /// Distance from the local player to a member, using the live character when loaded, else
        /// the reported position; empty when either is missing.
        /// </summary>
        private static string Dist(long pid)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "";
            Player other = null;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl != null && pl.GetPlayerID() == pid) { other = pl; break; }
            }
            Vector3 target;
            if (other != null) target = other.transform.position;
            else
            {
                MemberPos pos;
                if (!SocialClient.Positions.TryGetValue(pid, out pos)) return "";
                target = pos.Pos;
            }
            float d = Vector3.Distance(me.transform.position, target);
            // The km branch is checked before rounding, so 1530 gives "1.5 km" while 999.6 gives
            // "1000 m".
            if (d >= 1000f) return (d / 1000f).ToString("0.0") + " km";
            return Mathf.RoundToInt(d).ToString() + " m";
        }
    }

    /// <summary>
    /// Static client mirror of server social state. It is written by the On* handlers that
    /// SocialRuntime registers, and read by the HUD and the social panel.
    /// </summary>
    public static class SocialClient
    {
        public static readonly List<OnlineEntry> Online = new List<OnlineEntry>();
        /// <summary>
        /// False until a sync parses fully; while false, SocialRuntime requests a sync every 3 s.
        /// </summary>
        public static bool HasState;
        public static long MyPid;
        public static PartyView Party;
        public static readonly List<InviteView> Invites = new List<InviteView>();
        public static readonly List<ChatLine> PartyLog = new List<ChatLine>();
        public static readonly List<ConversationView> Conversations = new List<ConversationView>();
        public static string MyBio = "";
        /// <summary>
        /// Time of the last positions report; PartyPins ignores positions older than 5 s.
        /// </summary>
        public static float PositionsAt;

        /// <summary>
        /// Keyed by player id and replaced as a whole by each report.
        /// </summary>
        public static readonly Dictionary<long, MemberPos> Positions = new Dictionary<long, MemberPos>();
        /// <summary>
        /// Player id of the conversation thread currently held in ConvLog, 0 when none.
        /// </summary>
        public static long ConvWith;
        public static string ConvName = "";
        public static readonly List<ChatLine> ConvLog = new List<ChatLine>();
        public static readonly List<BoardEntry> Board = new List<BoardEntry>();
        /// <summary>
        /// Stamped both when a board is requested and when one arrives.
        /// </summary>
        public static float BoardAt = -99f;
        public static BoardEntry MyBoardRow;
        public static int BoardTotal;
        public static Profile Viewing;
        public static float ViewingAt;

        /// <summary>
        /// Version is bumped after most state changes (not by OnPositions); ChatVersion only when
        /// chat lines change.
        /// </summary>
        public static int Version;
        public static int ChatVersion;

        /// <summary>
        /// Total unread count summed over all conversations.
        /// </summary>
        public static int Unread
        {
            get { return Conversations.Sum(c => c.Unread); }
        }

        public static bool InParty(long pid) { return Party != null && Party.Has(pid); }

        /// <summary>
        /// Clears the per-session state, but leaves Board, MyBoardRow, BoardTotal, MyBio and
        /// ConvName as they are.
        /// </summary>
        public static void Reset()
        {
            HasState = false; MyPid = 0; Online.Clear(); Party = null;
            Invites.Clear(); PartyLog.Clear(); Conversations.Clear(); Positions.Clear();
            ConvWith = 0; ConvLog.Clear(); Viewing = null;
            Version++;
        }

        /// <summary>Send a routed server op with an encoded payload.</summary>
        public static void Send(SOp op, Action<ZPackage> write = null)
        {
            // Without an RPC table the op is dropped. Otherwise every op travels as its int value
            // plus a package filled by write, or left empty when write is null.
            if (ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            if (write != null) write(p);
            ZRoutedRpc.instance.InvokeRoutedRPC("VO_S_Op", new object[] { (int)op, p });
        }

        /// <summary>
        /// Reads a compressed package whose field order must match the server's writer. On a read
        /// error the fields already read stay replaced, and HasState and Version are left
        /// unchanged.
        /// </summary>
        public static void OnSync(ZPackage outer)
        {
            try
            {
                ZPackage p = outer.ReadCompressedPackage();
                int ver = p.ReadInt();
                MyPid = p.ReadLong();
                Online.Clear();
                int n = p.ReadInt();
                for (int i = 0; i < n; i++)
                    Online.Add(new OnlineEntry { Pid = p.ReadLong(), Name = p.ReadString(), Level = p.ReadInt(), GuildTag = p.ReadString(), PartyId = p.ReadInt() });
                // The party log is refilled whenever a party is present, and cleared when a party
                // that existed before is gone.
                bool hadParty = Party != null;
                Party = null;
                if (p.ReadBool())
                {
                    PartyView pv = new PartyView { Id = p.ReadInt(), Leader = p.ReadLong() };
                    n = p.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        // Each member entry is id, name and an online flag; online ids also go
                        // into the Online set.
                        long pid = p.ReadLong(); string nm = p.ReadString(); bool on = p.ReadBool();
                        pv.Members.Add(new KeyValuePair<long, string>(pid, nm));
                        if (on) pv.Online.Add(pid);
                    }
                    Party = pv;
                    PartyLog.Clear();
                    n = p.ReadInt();
                    for (int i = 0; i < n; i++) PartyLog.Add(ChatLine.Read(p));
                }
                else if (hadParty) PartyLog.Clear();
                Invites.Clear();
                n = p.ReadInt();
                for (int i = 0; i < n; i++)
                    Invites.Add(new InviteView { PartyId = p.ReadInt(), From = p.ReadLong(), FromName = p.ReadString(), Size = p.ReadInt() });
                Conversations.Clear();
                n = p.ReadInt();
                for (int i = 0; i < n; i++)
                    Conversations.Add(new ConversationView { Other = p.ReadLong(), OtherName = p.ReadString(), Last = p.ReadString(), LastTicks = p.ReadLong(), Unread = p.ReadInt() });
                MyBio = p.ReadString();
                // If the open thread is on screen and has unread messages, it is marked read
                // locally and the server is told.
                ConversationView open = Conversations.FirstOrDefault(c => c.Other == ConvWith);
                if (open != null && open.Unread > 0 && UI.RaldavexSocial.Visible && UI.RaldavexSocial.ShowingConversation)
                {
                    open.Unread = 0;
                    Send(SOp.ReadDm, w => w.Write(ConvWith));
                }
                HasState = true;
                Version++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Social: sync: " + e.Message); }
        }

        /// <summary>
        /// Kind 1 is party chat; any other kind is a private line in the thread with the given
        /// player. A sender id of 0 marks a system line.
        /// </summary>
        public static void OnLine(ZPackage p)
        {
            int kind = p.ReadInt(); long with = p.ReadLong();
            ChatLine line = ChatLine.Read(p);
            if (kind == 1)
            {
                PartyLog.Add(line);
                // The party log is capped at 120 lines, dropping the oldest.
                if (PartyLog.Count > 120) PartyLog.RemoveAt(0);
                ChatOverlay.Add(line.From == 0L
                        ? "<color=#9d917e>" + line.Text + "</color>"
                        : "<color=#e3b47a>[Party] " + line.FromName + ":</color> " + line.Text,
                    line.From == 0L ? ChatOverlay.Kind.System : ChatOverlay.Kind.Party);
            }
            else
            {
                // Only lines for the thread held in ConvLog are appended to it.
                if (with == ConvWith)
                {
                    ConvLog.Add(line);
                    // the thread is open on screen: mark the incoming line read right away
                    if (UI.RaldavexSocial.Visible && UI.RaldavexSocial.ShowingConversation && line.From != MyPid)
                        Send(SOp.ReadDm, w => w.Write(with));
                }
                // Incoming private lines show as "[From name]" and raise a toast unless that
                // thread is on screen; own lines echo as "[To name]".
                if (line.From != MyPid)
                {
                    ChatOverlay.Add("<color=#f2cfa3>[From " + line.FromName + "]</color> " + line.Text, ChatOverlay.Kind.Private);
                    if (!(UI.RaldavexSocial.Visible && UI.RaldavexSocial.ShowingConversation && with == ConvWith))
                        Toast("Message from " + line.FromName, false);
                }
                else
                {
                    ChatOverlay.Add("<color=#f2cfa3>[To " + NameOfPid(with) + "]</color> " + line.Text, ChatOverlay.Kind.Private);
                }
            }
            ChatVersion++; Version++;
        }

        public static void OnConversation(ZPackage p)
        {
            // The server reply sets the open thread and replaces its log, so the log is empty
            // between OpenConversation and this reply.
            ConvWith = p.ReadLong(); ConvName = p.ReadString();
            ConvLog.Clear();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++) ConvLog.Add(ChatLine.Read(p));
            ChatVersion++; Version++;
        }

        public static void OnBoard(ZPackage p)
        {
            Board.Clear();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++) Board.Add(BoardEntry.Read(p));
            // The own row is optional, flagged by a bool before it.
            MyBoardRow = p.ReadBool() ? BoardEntry.Read(p) : null;
            BoardTotal = p.ReadInt();
            BoardAt = Time.unscaledTime;
            Version++;
        }

        /// <summary>Ask the server for a leaderboard page (populates BoardTotal).</summary>
        public static void RequestBoard()
        {
            BoardAt = Time.unscaledTime;
            Send(SOp.RequestBoard, null);
        }

        public static void OnProfile(ZPackage p)
        {
            Viewing = Profile.Read(p);
            ViewingAt = Time.unscaledTime;
            Version++;
        }

        /// <summary>
        /// Does not bump Version; readers check PositionsAt instead.
        /// </summary>
        public static void OnPositions(ZPackage p)
        {
            Positions.Clear();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                MemberPos m = new MemberPos { Pid = p.ReadLong(), Pos = p.ReadVector3(), Health = p.ReadSingle(), MaxHealth = p.ReadSingle() };
                Positions[m.Pid] = m;
            }
            PositionsAt = Time.unscaledTime;
        }

        public static void OnMsg(int kind, string text)
        {
            // Kind 1 is an error toast only; other kinds also add a grey system line to the
            // overlay.
            if (kind == 1) Toast(text, true);
            else { Toast(text, false); ChatOverlay.Add("<color=#9d917e>" + text + "</color>", ChatOverlay.Kind.System); }
        }

        /// <summary>Show a short note as a top-left game message and as a social panel toast.</summary>
        public static void Toast(string text, bool error = false)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, (error ? "⚠ " : "") + text, 0, null, false, true);
            UI.RaldavexSocial.Toast(text, error);
        }

        /// <summary>
        /// Looks in the online list, then party members, then conversations, then the open thread,
        /// and falls back to "Someone".
        /// </summary>
        public static string NameOfPid(long pid)
        {
            OnlineEntry o = Online.FirstOrDefault(x => x.Pid == pid);
            if (o != null) return o.Name;
            if (Party != null) foreach (KeyValuePair<long, string> m in Party.Members) if (m.Key == pid) return m.Value;
            ConversationView cv = Conversations.FirstOrDefault(x => x.Other == pid);
            if (cv != null) return cv.OtherName;
            return pid == ConvWith ? ConvName : "Someone";
        }

        /// <summary>Open a conversation thread.</summary>
        public static void OpenConversation(long other, string name)
        {
            // A null name is resolved through NameOfPid; the log is cleared at once and refilled
            // when the server replies.
            ConvWith = other;
            ConvName = name ?? NameOfPid(other);
            ConvLog.Clear();
            Version++;
            Send(SOp.RequestConversation, w => w.Write(other));
            ConversationView cv = Conversations.FirstOrDefault(x => x.Other == other);
            // Unread messages are cleared locally straight away, and the server is told they were
            // read.
            if (cv != null && cv.Unread > 0)
            {
                cv.Unread = 0;
                Send(SOp.ReadDm, w => w.Write(other));
            }
        }

        /// <summary>Ask the server for another player's profile.</summary>
        public static void RequestProfile(long pid)
        {
            // Viewing stays null until OnProfile stores the reply.
            Viewing = null;
            Send(SOp.RequestProfile, w => w.Write(pid));
        }

    }

    /// <summary>
    /// Per-frame driver for the social layer, plus the static config entries read by ChatOverlay.
    /// </summary>
    public class SocialRuntime : MonoBehaviour
    {
        /// <summary>Whether the small world chat overlay is shown.</summary>
        public static ConfigEntry<bool> ChatOverlayCfg;
        /// <summary>Whether a sound plays for an arriving private message or party invite.</summary>
        public static ConfigEntry<bool> DmSound;
        /// <summary>Scale of the chat overlay.</summary>
        public static ConfigEntry<float> ChatOverlaySize;

        /// <summary>Bind the social config entries: the chat overlay and the message sound.</summary>
        public static void Bind(ConfigFile c)
        {
            ChatOverlayCfg = c.Bind("UI - Social", "WorldChatOverlay", true, "A small transparent chat on the right side of the screen: world chat, shouts, party chat and private messages.");
            // The size is limited to 0.8..1.4 by the config range.
            ChatOverlaySize = c.Bind("UI - Social", "WorldChatOverlaySize", 1f, new ConfigDescription("Size of the chat overlay.", new AcceptableValueRange<float>(0.8f, 1.4f)));
            DmSound = c.Bind("UI - Social", "MessageSound", true, "Play a sound when a private message or party invite arrives.");
        }

        /// <summary>
        /// The RPC table registered on; a different instance means a new session, which triggers a
        /// reset and re-registration.
        /// </summary>
        private ZRoutedRpc _registeredOn;
        /// <summary>
        /// Starts at 0, so the first sync request goes out on the first frame with a local player.
        /// </summary>
        private float _syncAsk;
        /// <summary>
        /// The first stat report is sent 10 s after start, then one every 30 s.
        /// </summary>
        private float _statTimer = 10f;

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;

            // the game creates a new RPC table per session — (re)register ours when a new one goes live
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registeredOn)
            {
                _registeredOn = ZRoutedRpc.instance;
                SocialClient.Reset();
                ZRoutedRpc r = ZRoutedRpc.instance;
                // Ops reach the server logic only where a SocialServer instance exists. The sync
                // handler has no try wrapper because OnSync catches its own errors.
                r.Register<int, ZPackage>("VO_S_Op", (sender, op, pkg) => { if (SocialServer.Instance != null) SocialServer.Instance.HandleOp(sender, op, pkg); });
                r.Register<ZPackage>("VO_S_Sync", (s, p) => SocialClient.OnSync(p));
                r.Register<ZPackage>("VO_S_Line", (s, p) => Safe(() => SocialClient.OnLine(p)));
                r.Register<ZPackage>("VO_S_Conv", (s, p) => Safe(() => SocialClient.OnConversation(p)));
                r.Register<ZPackage>("VO_S_Prof", (s, p) => Safe(() => SocialClient.OnProfile(p)));
                r.Register<ZPackage>("VO_S_Pos", (s, p) => Safe(() => SocialClient.OnPositions(p)));
                r.Register<int, string>("VO_S_Msg", (s, k, t) => Safe(() => SocialClient.OnMsg(k, t)));
                r.Register<ZPackage>("VO_S_Board", (s, p) => Safe(() => SocialClient.OnBoard(p)));
            }

            // left the game entirely (main menu) -> disengage
            if (ZNet.instance == null)
            {
                // At the main menu the server is stopped, client state is reset and the overlay is
                // emptied.
                if (SocialServer.Instance != null) SocialServer.Stop();
                if (SocialClient.HasState) SocialClient.Reset();
                ChatOverlay.Clear();
                return;
            }
            if (ZNet.instance.IsServer())
            {
                // The host starts the server once ZDOMan exists and then ticks it every frame.
                if (SocialServer.Instance == null && ZDOMan.instance != null) SocialServer.Start();
                if (SocialServer.Instance != null) SocialServer.Instance.Update(dt);
            }

            Player lp = Player.m_localPlayer;
            // Without a local player there is no sync polling, no stat report and no pin update.
            if (lp == null) return;

            if (!SocialClient.HasState)
            {
                _syncAsk -= dt;
                if (_syncAsk <= 0f) { _syncAsk = 3f; SocialClient.Send(SOp.RequestSync); }
            }

            ReportStats(lp, dt);
            PartyPins.Update(dt);
        }

        /// <summary>
        /// Runs an action and logs any exception as a warning instead of letting it escape the RPC
        /// handler.
        /// </summary>
        private static void Safe(System.Action a) { try { a(); } catch (Exception ex) { Plugin.Log.LogWarning("Social: " + ex.Message); } }

        /// <summary>Every 30 s, send the level and the tracked player stats to the server.</summary>
        private void ReportStats(Player lp, float dt)
        {
            _statTimer -= dt;
            if (_statTimer > 0f) return;
            _statTimer = 30f;
            if (Game.instance == null) return;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // Stats are read from the second entry of m_playerStats; the report is skipped when
            // fewer than two entries exist.
            if (profile == null || profile.m_playerStats == null || profile.m_playerStats.Length < 2) return;
            PlayerProfile.PlayerStats stats = profile.m_playerStats[1];
            List<KeyValuePair<string, long>> rows = new List<KeyValuePair<string, long>>();
            foreach (string name in Achievements.ReportedStats)
            {
                PlayerStatType type;
                // Names that do not parse as PlayerStatType are skipped, and a failed stat read
                // drops only that row.
                if (!Enum.TryParse(name, out type)) continue;
                try { rows.Add(new KeyValuePair<string, long>(name, (long)Math.Floor(stats[type]))); }
                catch { }
            }
            // Level falls back to 1 when progression is not ready.
            int level = UI.Progression.Ready(lp) ? UI.Progression.Level : 1;
            // The payload is the level, the row count, then each name and floored value in order.
            SocialClient.Send(SOp.StatReport, p =>
            {
                p.Write(level);
                p.Write(rows.Count);
                foreach (KeyValuePair<string, long> row in rows)
                {
                    p.Write(row.Key);
                    p.Write(row.Value);
                }
            });
        }
    }

    /// <summary>
    /// Keeps one minimap pin per party member, fed by fresh position reports, and removes pins for
    /// members no longer reported.
    /// </summary>
    internal static class PartyPins
    {
        private static readonly Dictionary<long, Minimap.PinData> _pins = new Dictionary<long, Minimap.PinData>();

        public static void Update(float dt)
        {
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            HashSet<long> keep = new HashSet<long>();
            // Pins are kept only while in a party with positions under 5 s old; otherwise keep
            // stays empty and every pin is removed.
            if (SocialClient.Party != null && Time.unscaledTime - SocialClient.PositionsAt < 5f)
                foreach (MemberPos m in SocialClient.Positions.Values)
                    if (m.Pid != SocialClient.MyPid)
                    {
                        keep.Add(m.Pid);
                        Minimap.PinData pin;
                        if (!_pins.TryGetValue(m.Pid, out pin) || pin == null)
                        {
                            // A new pin starts at the reported position and is labelled through
                            // NameOfPid.
                            pin = mm.AddPin(m.Pos, Minimap.PinType.Player, SocialClient.NameOfPid(m.Pid), false, false, 0L, default(Splatform.PlatformUserID));
                            _pins[m.Pid] = pin;
                        }
                        // Pins glide toward the report at 200 map units per second, which is 4
                        // units per frame at dt = 0.02.
                        pin.m_pos = Vector3.MoveTowards(pin.m_pos, m.Pos, 200f * dt);
                        if (pin.m_iconElement != null) pin.m_iconElement.color = UI.Raldavex.Accent;
                    }
            // Keys are copied to a list first, because the dictionary is modified inside the loop.
            List<long> gone = _pins.Keys.Where(k => !keep.Contains(k)).ToList();
            foreach (long k in gone) { Minimap.PinData pin = _pins[k]; _pins.Remove(k); if (pin != null) Guilds.MapPins.Remove(mm, pin); }
        }
    }
}
