/*
 * Connects a guild system to the game through Harmony patches and one runtime MonoBehaviour. The
 * patches register the mod's prefabs, and they mute player input, controller input, Escape and raw
 * keys while the guild window, the social panel or the build picker is up; another patch toggles
 * the window on a hotkey. GuildClient keeps a client-side mirror of guild state, filled from
 * server sync packages, and sends operations through the "VO_G_Op" routed RPC. GuildData gives
 * patches one view of guilds whichever side holds the data. GuildRuntime registers the RPC
 * handlers for each new ZRoutedRpc, starts and stops the server, polls for sync, reports stat
 * deltas and draws every UI layer in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GalbeBex.UI;

namespace GalbeBex.Guilds
{
    /// <summary>
    /// ObjectDB registration runs after both Awake and CopyOtherDB, so an ObjectDB has the mod's
    /// prefabs however it was filled.
    /// </summary>
    [HarmonyPatch]
    internal static class PrefabPatches
    {
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        static void ZNetSceneAwake(ZNetScene __instance) { Prefabs.RegisterInZNetScene(__instance); }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        static void ObjectDBAwake(ObjectDB __instance) { Prefabs.RegisterInObjectDB(__instance); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        static void ObjectDBCopy(ObjectDB __instance) { Prefabs.RegisterInObjectDB(__instance); }
    }

    [HarmonyPatch]
    internal static class WindowInputPatches
    {
        /// <summary>
        /// Holds while the guild window or social panel is visible or the build picker is held;
        /// this wider test gates player input, mouse capture, Escape handling and raw key reads.
        /// </summary>
        public static bool Blocking
        {
            get { return GuildWindow.Visible || RaldavexSocial.Visible || RaldavexBuildPicker.Holding; }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPostfix]
        static void PlayerTakeInput(ref bool __result)
        {
            // A postfix runs after vanilla has computed the result, so it can only force input off
            // and never turns it on.
            if (Blocking) { __result = false; }
        }

        /// <summary>
        /// Uses picker typing instead of picker holding, so a held picker keeps the controller
        /// moving while Player.TakeInput is still false.
        /// </summary>
        private static bool MoveBlocking
        {
            get { return GuildWindow.Visible || RaldavexSocial.Visible || RaldavexBuildPicker.Typing; }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        static void ControllerTakeInput(ref bool __result)
        {
            if (MoveBlocking) { __result = false; }
        }

        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        [HarmonyPostfix]
        static void ControllerInMenu(ref bool __result)
        {
            // Makes the controller treat an open picker like an open menu.
            if (RaldavexBuildPicker.IsOpen) { __result = true; }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        static void MouseCapture()
        {
            // Running after vanilla capture overrides any lock vanilla just applied, so the cursor
            // is freed and shown on every frame while blocking lasts.
            if (!Blocking) { return; }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        [HarmonyPrefix]
        static bool MenuUpdate()
        {
            // Returning false skips vanilla Menu.Update for this frame, so Escape closes the
            // topmost custom panel instead of opening the pause menu. The picker is checked first,
            // then the social panel, then the guild window.
            if (Blocking && Input.GetKeyDown(KeyCode.Escape))
            {
                if (RaldavexBuildPicker.IsOpen) { RaldavexBuildPicker.Close(); }
                else if (RaldavexSocial.Visible) { RaldavexSocial.OnEscape(); }
                else { GuildWindow.OnEscape(); }
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch]
    internal static class GameKeysWhileOpen
    {
        /// <summary>
        /// Button names left live when the only blocker is a held build picker.
        /// </summary>
        static readonly HashSet<string> Moves = new HashSet<string>
        {
            "Forward", "Backward", "Left", "Right", "Jump", "Run", "Crouch", "AutoRun", "ToggleWalk"
        };

        /// <summary>
        /// Returns false when nothing blocks or while RaldavexPad is reading input, so pad reading
        /// always sees real buttons. When the only blocker is RaldavexBuildPicker.Holding, movement
        /// buttons pass through and all other buttons, including a null name, are hidden.
        /// GuildWindow, RaldavexSocial or picker typing hide every button.
        /// </summary>
        private static bool Hide(string button)
        {
            if (!WindowInputPatches.Blocking || RaldavexPad.Reading) { return false; }
            if (!GuildWindow.Visible && !RaldavexSocial.Visible && !RaldavexBuildPicker.Typing)
            {
                return button == null || !Moves.Contains(button); // movement stays live
            }
            return true;
        }

        /// <summary>
        /// The three button prefixes share one pattern: returning true lets ZInput run, while a
        /// hidden button gets result false and returns false to skip the original.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
        [HarmonyPrefix]
        static bool Down(string __0, ref bool __result)
        {
            if (!Hide(__0)) { return true; }
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(ZInput), "GetButton")]
        [HarmonyPrefix]
        static bool Held(string __0, ref bool __result)
        {
            if (!Hide(__0)) { return true; }
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
        [HarmonyPrefix]
        static bool Up(string __0, ref bool __result)
        {
            if (!Hide(__0)) { return true; }
            __result = false;
            return false;
        }

        /// <summary>
        /// Raw key queries ignore the movement list and RaldavexPad.Reading. They read false whenever
        /// Blocking holds, even while only the build picker is held.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetKeyDown", new Type[] { typeof(KeyCode), typeof(bool) })]
        [HarmonyPrefix]
        static bool KeyDown(ref bool __result)
        {
            // Only the (KeyCode, bool) overloads are patched; other overloads of these methods are
            // untouched.
            if (!WindowInputPatches.Blocking) { return true; }
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(ZInput), "GetKey", new Type[] { typeof(KeyCode), typeof(bool) })]
        [HarmonyPrefix]
        static bool Key(ref bool __result)
        {
            if (!WindowInputPatches.Blocking) { return true; }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class WindowHotkey
    {
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        static void Update(Player __instance)
        {
            // Acts only for the local player and only while guilds are enabled; the checks below
            // run in order and any one of them drops the keypress.
            if (!GuildConfig.Enabled || __instance != Player.m_localPlayer) { return; }
            if (!Input.GetKeyDown(GuildConfig.Hotkey.Value)) { return; }
            if (RaldavexBuildPicker.IsOpen) { return; }
            // A focused chat box or any text entry gets the key as typing, not as a window toggle.
            if (Chat.instance != null && Chat.instance.HasFocus()) { return; }
            if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsVisible()) { return; }
            // A nonzero keyboardControl means an IMGUI control has keyboard focus, such as a text
            // field inside the open window, so the hotkey letter typed there does not close it.
            if (GUIUtility.keyboardControl != 0 && GuildWindow.Visible) { return; }
            // While a key is being rebound, the press belongs to the rebind.
            if (GuildWindow.Rebinding) { return; }
            GuildWindow.Toggle();
        }
    }

    // A per-client read-only view of one guild for the source-side patches.
    public class GuildView
    {
        public int Id;
        public bool HasBanner;
        public Vector3 BannerPos;
        public float TerritorySize;
        public Dictionary<string, int> Upgrades;
        public List<BuildingRecord> Buildings;

        /// <summary>
        /// Returns 0 for an unknown upgrade id and when Upgrades is null.
        /// </summary>
        public int UpgradeLevel(string id)
        {
            int v;
            return Upgrades != null && Upgrades.TryGetValue(id, out v) ? v : 0;
        }

        /// <summary>
        /// The territory is an axis-aligned square centred on the banner with side TerritorySize,
        /// tested on x and z only, so height is ignored and the edges count as inside. For example,
        /// size 40 with the banner at x 100 and z 100 covers x and z from 80 to 120. A guild with
        /// no banner has no territory.
        /// </summary>
        public bool InTerritory(Vector3 pos)
        {
            if (!HasBanner) { return false; }
            float half = TerritorySize * 0.5f;
            return Mathf.Abs(pos.x - BannerPos.x) <= half && Mathf.Abs(pos.z - BannerPos.z) <= half;
        }
    }

    // The patch-facing facade: the rest of the mod asks here, whoever owns the data.
    public static class GuildData
    {
        /// <summary>
        /// _cache maps guild id to view, and _pidCache maps player id to guild id; Refresh rebuilds
        /// both together.
        /// </summary>
        private static readonly Dictionary<int, GuildView> _cache = new Dictionary<int, GuildView>();
        private static readonly Dictionary<long, int> _pidCache = new Dictionary<long, int>();
        /// <summary>
        /// _cacheTime throttles the server path and _cacheState tracks the client StateVersion; -1
        /// forces a rebuild on the first call.
        /// </summary>
        private static float _cacheTime = -1f;
        private static int _cacheState = -1;

        /// <summary>
        /// True when this process runs the guild server, such as a host or dedicated server; the
        /// views are then built from the server's guilds rather than the synced summaries.
        /// </summary>
        private static bool UseServer { get { return GuildServer.Instance != null; } }

        private static void Refresh()
        {
            if (UseServer)
            {
                // On the server the cache is rebuilt at most every 2 seconds of scaled game time,
                // so a change can take up to 2 seconds to show unless Invalidate is called.
                if (Time.time - _cacheTime < 2f) { return; }
                _cacheTime = Time.time;
                _cache.Clear();
                _pidCache.Clear();
                Rules rules = GuildServer.Instance.Rules;
                foreach (Guild g in GuildServer.Instance.Guilds)
                {
                    _cache[g.Id] = new GuildView
                    {
                        Id = g.Id,
                        HasBanner = g.HasBanner,
                        BannerPos = g.BannerPos,
                        TerritorySize = rules.TerritorySize(g.UpgradeLevel("Territory")),
                        Upgrades = g.Upgrades,
                        Buildings = g.Buildings,
                    };
                    // If a player id appears in more than one guild, the guild enumerated last
                    // wins.
                    foreach (Member m in g.Members) { _pidCache[m.PlayerId] = g.Id; }
                }
            }
            else
            {
                // The client path has no time throttle; it rebuilds only when a new full state has
                // been applied.
                if (_cacheState == GuildClient.StateVersion) { return; }
                _cacheState = GuildClient.StateVersion;
                _cache.Clear();
                _pidCache.Clear();
                foreach (GuildSummary s in GuildClient.Summaries.Values)
                {
                    _cache[s.Id] = new GuildView
                    {
                        Id = s.Id,
                        HasBanner = s.HasBanner,
                        BannerPos = s.BannerPos,
                        TerritorySize = s.TerritorySize,
                        Upgrades = s.Upgrades,
                        Buildings = s.Buildings,
                    };
                    foreach (long pid in s.MemberIds) { _pidCache[pid] = s.Id; }
                }
            }
        }

        public static GuildView OfPlayer(long pid)
        {
            // Player id 0 returns null without touching the cache.
            if (pid == 0L) { return null; }
            Refresh();
            int gid;
            GuildView g;
            return _pidCache.TryGetValue(pid, out gid) && _cache.TryGetValue(gid, out g) ? g : null;
        }

        /// <summary>
        /// Returns the first guild whose square holds the position in dictionary enumeration order,
        /// so where territories overlap, which guild wins is not fixed.
        /// </summary>
        public static GuildView TerritoryAt(Vector3 pos)
        {
            Refresh();
            foreach (GuildView g in _cache.Values)
            {
                if (g.InTerritory(pos)) { return g; }
            }
            return null;
        }

        /// <summary>
        /// This hands out the cache's live value collection; Refresh clears and refills the same
        /// dictionary, so callers should finish enumerating before anything else can trigger a
        /// refresh.
        /// </summary>
        public static IEnumerable<GuildView> All
        {
            get { Refresh(); return _cache.Values; }
        }

        public static Rules Rules
        {
            get { return UseServer ? GuildServer.Instance.Rules : GuildClient.Rules; }
        }

        /// <summary>
        /// Resetting both markers makes the next query rebuild, whether it takes the server path or
        /// the client path.
        /// </summary>
        public static void Invalidate() { _cacheTime = -1f; _cacheState = -1; }
    }

    // Client-side mirror of the guild state plus the operations the window calls.
    public static class GuildClient
    {
        public class ChatEntry
        {
            public DateTime Time;
            public bool Notice;
            public string Who = "", Rank = "", Text = "";
        }

        public static Rules Rules = new Rules();
        public static readonly Dictionary<int, GuildSummary> Summaries = new Dictionary<int, GuildSummary>();
        public static readonly Dictionary<long, Diplomacy> Diplo = new Dictionary<long, Diplomacy>();
        public static Guild Mine;
        public static long MyPid;
        public static long CooldownUntil;
        public static List<Invite> GuildInvites = new List<Invite>();
        public static List<Invite> MyInvites = new List<Invite>();
        public static HashSet<long> OnlineMembers = new HashSet<long>();
        public static List<OnlineMember> MemberPositions = new List<OnlineMember>();
        public static readonly List<ChatEntry> ChatLog = new List<ChatEntry>();
        /// <summary>
        /// False until the first OnSync; GuildRuntime keeps requesting sync while it stays false.
        /// </summary>
        public static bool HasState;
        // bumped on every full state application - lets the patch-layer cache
        // (GuildData) refresh without throttling
        public static int StateVersion;

        /// <summary>
        /// Reverse lookups rebuilt from the summaries on each sync; the name map ignores case.
        /// </summary>
        static readonly Dictionary<long, int> _guildOfPid = new Dictionary<long, int>();
        static readonly Dictionary<string, int> _guildOfName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Incremented on every added chat line, so the UI can tell when the log changed.
        /// </summary>
        public static int ChatVersion;

        /// <summary>
        /// Raised at the end of each OnSync, after the rules have been applied.
        /// </summary>
        public static event Action OnState;

        /// <summary>
        /// Clears the mirror when a session starts or ends; StateVersion, ChatVersion and
        /// CooldownUntil are left as they are.
        /// </summary>
        public static void Reset()
        {
            ChatLog.Clear();
            Summaries.Clear();
            Diplo.Clear();
            Mine = null;
            GuildInvites.Clear();
            MyInvites.Clear();
            OnlineMembers.Clear();
            MemberPositions.Clear();
            _guildOfPid.Clear();
            _guildOfName.Clear();
            MapPins.Clear();
            HasState = false;
            MyPid = 0;
            Rules = new Rules();
        }

        /// <summary>
        /// Reads the compressed inner package in a fixed order that must match the server's writer:
        /// rules, summaries, diplomacy, own player id, cooldown, a flag followed by own guild, its
        /// invites and online ids, and finally invites addressed to this player.
        /// </summary>
        public static void OnSync(ZPackage outer)
        {
            ZPackage p = outer.ReadCompressedPackage();
            Rules = Rules.Read(p);

            Summaries.Clear();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                GuildSummary s = GuildSummary.Read(p);
                Summaries[s.Id] = s;
            }

            Diplo.Clear();
            n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                Diplomacy d = Diplomacy.Read(p);
                // Stored under Diplomacy.Key of both guild ids, the same key RelationBetween and
                // DiploWith look up.
                Diplo[Diplomacy.Key(d.A, d.B)] = d;
            }

            MyPid = p.ReadLong();
            CooldownUntil = p.ReadLong();

            // Fresh lists replace the old ones, so a reference taken earlier keeps the previous
            // contents rather than seeing them cleared.
            GuildInvites = new List<Invite>();
            OnlineMembers = new HashSet<long>();
            if (p.ReadBool())
            {
                Mine = Guild.Read(p);
                n = p.ReadInt();
                for (int i = 0; i < n; i++) { GuildInvites.Add(Invite.Read(p)); }
                n = p.ReadInt();
                for (int i = 0; i < n; i++) { OnlineMembers.Add(p.ReadLong()); }
            }
            else
            {
                Mine = null;
            }
            // Positions stop coming once a guildmate is alone online, so the offline ones are dropped here.
            MemberPositions = MemberPositions.FindAll(m => OnlineMembers.Contains(m.PlayerId));

            // Personal invites are read whether or not the player is in a guild.
            MyInvites = new List<Invite>();
            n = p.ReadInt();
            for (int i = 0; i < n; i++) { MyInvites.Add(Invite.Read(p)); }

            _guildOfPid.Clear();
            _guildOfName.Clear();
            foreach (GuildSummary s in Summaries.Values)
            {
                foreach (long pid in s.MemberIds) { _guildOfPid[pid] = s.Id; }
                foreach (string name in s.MemberNames)
                {
                    // Empty names are skipped so they never map to a guild.
                    if (!string.IsNullOrEmpty(name)) { _guildOfName[name] = s.Id; }
                }
            }

            // State is marked ready and the version bumped before applying recipes, so OnState
            // handlers see the new state. A failure in recipes or a handler is logged and does not
            // undo the sync.
            HasState = true;
            StateVersion++;
            try { Prefabs.ApplyRules(Rules); }
            catch (Exception ex) { Plugin.Log.LogWarning("Applying guild recipes failed: " + ex.Message); }
            if (OnState != null)
            {
                try { OnState(); }
                catch (Exception ex) { Plugin.Log.LogError(ex); }
            }
        }

        /// <summary>
        /// Replaces the whole position list with the newest snapshot rather than merging.
        /// </summary>
        public static void OnPositions(ZPackage p)
        {
            List<OnlineMember> list = new List<OnlineMember>();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++) { list.Add(OnlineMember.Read(p)); }
            MemberPositions = list;
        }

        public static void OnMsg(int kind, string text)
        {
            MsgKind k = (MsgKind)kind;
            // Only guild chat and notices enter the chat log; every kind is still shown as a
            // notification and forwarded to the window.
            if (k == MsgKind.GuildChat || k == MsgKind.Notice) { AddChat(k, text); }
            Notify.Show(k, text);
            GuildWindow.OnServerMessage(k, text);
        }

        /// <summary>
        /// Splits chat text into rank, sender and message: "[Officer] Scout: hello" gives Rank
        /// "Officer", Who "Scout", Text "hello". Without a leading bracket pair the rank stays
        /// empty, and without ": " after the first character the whole string becomes the text.
        /// </summary>
        private static void AddChat(MsgKind k, string text)
        {
            ChatEntry e = new ChatEntry { Time = DateTime.Now, Notice = k == MsgKind.Notice };
            if (!e.Notice)
            {
                string s = text ?? "";
                if (s.StartsWith("["))
                {
                    int close = s.IndexOf(']');
                    if (close > 0) { e.Rank = s.Substring(1, close - 1); s = s.Substring(close + 1).TrimStart(); }
                }
                int colon = s.IndexOf(": ");
                if (colon > 0) { e.Who = s.Substring(0, colon); e.Text = s.Substring(colon + 2); }
                else { e.Text = s; }
            }
            else { e.Who = "Notice"; e.Text = text; }
            ChatLog.Add(e);
            // Keeps at most 200 entries by dropping the oldest one.
            if (ChatLog.Count > 200) { ChatLog.RemoveAt(0); }
            ChatVersion++;
        }

        /// <summary>
        /// Payload is a coin count, then an item count, then that many item records, all handed to
        /// the local player.
        /// </summary>
        public static void OnGive(ZPackage p)
        {
            long coins = p.ReadLong();
            int n = p.ReadInt();
            List<ItemRecord> items = new List<ItemRecord>();
            for (int i = 0; i < n; i++) { items.Add(ItemRecord.Read(p)); }
            Util.GiveToLocalPlayer(items, coins);
        }

        public static long LocalPid
        {
            get
            {
                Player lp = Player.m_localPlayer;
                // Falls back to the player id from the last sync when no local player exists.
                return lp != null ? lp.GetPlayerID() : MyPid;
            }
        }

        public static GuildSummary MySummary
        {
            get
            {
                GuildSummary s;
                return Mine != null && Summaries.TryGetValue(Mine.Id, out s) ? s : null;
            }
        }

        public static GuildSummary GuildOfPlayer(long pid)
        {
            int gid;
            GuildSummary s;
            return pid != 0 && _guildOfPid.TryGetValue(pid, out gid) && Summaries.TryGetValue(gid, out s) ? s : null;
        }

        public static GuildSummary GuildOfName(string name)
        {
            int gid;
            GuildSummary s;
            return !string.IsNullOrEmpty(name) && _guildOfName.TryGetValue(name, out gid) && Summaries.TryGetValue(gid, out s) ? s : null;
        }

        public static bool Has(Perm p) { return Mine != null && Mine.Has(LocalPid, p); }

        public static Relation RelationBetween(int a, int b)
        {
            // A guild counts as allied with itself, and pairs with no diplomacy entry count as
            // neutral.
            if (a == b) { return Relation.Alliance; }
            Diplomacy d;
            return Diplo.TryGetValue(Diplomacy.Key(a, b), out d) ? d.State : Relation.Neutral;
        }

        public static Diplomacy DiploWith(int other)
        {
            if (Mine == null) { return null; }
            Diplomacy d;
            return Diplo.TryGetValue(Diplomacy.Key(Mine.Id, other), out d) ? d : null;
        }

        // Which guild's territory (grown by the margin) holds this position.
        public static GuildSummary TerritoryAt(Vector3 pos, float margin = 0f)
        {
            // Like GuildData.TerritoryAt, the first matching summary in enumeration order wins;
            // the margin widens the test area.
            foreach (GuildSummary s in Summaries.Values)
            {
                if (s.InTerritory(pos, margin)) { return s; }
            }
            return null;
        }

        public static bool HasTerritoryAccess(GuildSummary owner, long pid)
        {
            // Unclaimed ground gives access to everyone; claimed ground gives it only to the
            // owner's ward member ids.
            return owner == null || owner.WardMemberIds.Contains(pid);
        }

        /// <summary>
        /// Entry is allowed when there is no owner or the barrier rule is off, and members always
        /// pass. A guildless outsider is kept out, a guild at war may enter, an ally enters only
        /// when AlliesCanEnter is set, and neutral guilds are kept out.
        /// </summary>
        public static bool CanEnterTerritory(GuildSummary owner, long pid)
        {
            if (owner == null || !Rules.TerritoryBarrier) { return true; }
            if (owner.IsMember(pid)) { return true; }
            GuildSummary theirs = GuildOfPlayer(pid);
            if (theirs == null) { return false; }
            Relation r = RelationBetween(owner.Id, theirs.Id);
            if (r == Relation.War) { return true; }
            if (r == Relation.Alliance && Rules.AlliesCanEnter) { return true; }
            return false;
        }

        /// <summary>
        /// Sends the op as an int plus a payload built by the optional writer; with no routed RPC
        /// it shows an error and sends nothing.
        /// </summary>
        public static void Send(Op op, Action<ZPackage> write = null)
        {
            if (ZRoutedRpc.instance == null) { Notify.Show(MsgKind.Error, "Not connected."); return; }
            ZPackage pkg = new ZPackage();
            if (write != null) { write(pkg); }
            ZRoutedRpc.instance.InvokeRoutedRPC("VO_G_Op", (int)op, pkg);
        }

        public static void RequestSync() { Send(Op.RequestSync); }

        public static void Create(string name, string tag, int color, string emblem)
        {
            // The founding cost is taken from the inventory locally first and then sent along with
            // the request.
            long cost = Rules.CreateCost;
            if (!Util.TakeCoins(cost))
            {
                Notify.Show(MsgKind.Error, "Founding a guild costs " + cost + " coins (you need them in your inventory).");
                return;
            }
            Send(Op.Create, p => { p.Write(name); p.Write(tag); p.Write(color); p.Write(emblem); p.Write(cost); });
        }

        public static void DepositItem(ItemDrop.ItemData item, int amount)
        {
            ItemRecord rec = Util.TakeItemForVault(item, amount);
            // Nothing is sent when no item record could be taken.
            if (rec == null) { return; }
            Send(Op.VaultDeposit, p => rec.Write(p));
        }

        public static void DepositCoins(long amount)
        {
            // Zero or negative amounts are ignored without a message.
            if (amount <= 0) { return; }
            if (!Util.TakeCoins(amount)) { Notify.Show(MsgKind.Error, "You don't have that many coins."); return; }
            Send(Op.CoinDeposit, p => p.Write(amount));
        }
    }

    public class GuildRuntime : MonoBehaviour
    {
        public static GuildRuntime Instance;
        private ZRoutedRpc _registeredOn;
        private float _syncRequestTimer;
        /// <summary>
        /// Starts at 30, so the first stat report waits 30 seconds.
        /// </summary>
        private float _statTimer = 30f;

        private void Awake()
        {
            Instance = this;

            // Resolve only the stat names configured as valid types.
            foreach (string name in Defs.StatCap.Keys)
            {
                // Stat names that are not PlayerStatType members are logged and skipped.
                try { TrackedStats.Add(new KeyValuePair<string, PlayerStatType>(name, (PlayerStatType)Enum.Parse(typeof(PlayerStatType), name))); }
                catch { Plugin.Log.LogWarning("Unknown stat type " + name + " (ignored)."); }
            }
        }

        private void Update()
        {
            if (!GuildConfig.Enabled) { return; }
            // Unscaled time keeps timers running when game time is slowed or paused.
            float dt = Time.unscaledDeltaTime;

            // A new ZRoutedRpc instance means a new session: the client mirror is cleared and the
            // handlers are registered once on that instance.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registeredOn)
            {
                _registeredOn = ZRoutedRpc.instance;
                GuildClient.Reset();
                Register(ZRoutedRpc.instance);
            }

            // Without ZNet the game is out of a world, so the server is stopped, client state is
            // cleared and the hammer check is re-armed for the next session.
            if (ZNet.instance == null)
            {
                if (GuildServer.Instance != null) { GuildServer.Stop(); }
                if (GuildClient.HasState) { GuildClient.Reset(); }
                _hammerChecked = false;
                return;
            }

            if (ZNet.instance.IsServer())
            {
                // The server starts only once ZDOMan exists and is then updated every frame; a
                // host keeps going below to run client work too.
                if (GuildServer.Instance == null && ZDOMan.instance != null) { GuildServer.Start(); }
                if (GuildServer.Instance != null) { GuildServer.Instance.Update(dt); }
            }

            if (ConfigReload.Pending) { ConfigReload.Apply(); }

            Player p = Player.m_localPlayer;
            // Without a local player, as on a dedicated server, all client work is skipped.
            if (p == null) { return; }

            // Hammer entries are added once per session, after both the scene and the object
            // database exist.
            if (!_hammerChecked && ZNetScene.instance != null && ObjectDB.instance != null)
            {
                _hammerChecked = true;
                Prefabs.AddToHammer();
            }

            SelfTest.Tick();

            if (!GuildClient.HasState)
            {
                // The timer starts at 0, so the first request goes out at once and then repeats
                // every 3 seconds until a sync arrives.
                _syncRequestTimer -= dt;
                if (_syncRequestTimer <= 0f)
                {
                    _syncRequestTimer = 3f;
                    GuildClient.RequestSync();
                }
            }

            ReportStats(p, dt);
            MapPins.Update(dt);
            Territory.ClientUpdate(p, dt);
        }

        /// <summary>
        /// Later draws sit on top of earlier ones, and RaldavexPad's begin and end calls bracket them
        /// all. Any exception hides the guild window, which also lifts the input blocking that
        /// depends on it.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                RaldavexPad.BeginGui();
                RaldavexShell.RestoreMouse();
                // Once per frame on the layout pass: let the custom look re-apply itself.
                if (Event.current.type == EventType.Layout)
                {
                    GalbeBex.Compat.UiSkin.Tick();
                }
                Pvp.DrawMarkers();
                RaldavexHud.Draw();
                RaldavexLoading.Draw();
                RaldavexInventory.Draw();
                RaldavexBuild.Draw();
                RaldavexBuildPicker.Draw();
                RaldavexMap.Draw();
                RaldavexTrader.Draw();
                GalbeBex.Compat.EpicLootTable.Draw();
                // The guild HUD and window are drawn only while guilds are enabled; the other
                // layers always draw.
                if (GuildConfig.Enabled) { GuildHud.Draw(); GuildWindow.Draw(); }
                RaldavexSocial.Draw();
                RaldavexPause.Draw();
                RaldavexMain.Draw();
                RaldavexPad.EndGui();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Guild UI error: " + ex);
                GuildWindow.Visible = false;
            }
        }

        private static void Register(ZRoutedRpc rpc)
        {
            // Ops are handled only where a server instance exists; the other four handlers accept
            // packages only from the server peer.
            rpc.Register<int, ZPackage>("VO_G_Op", (sender, op, pkg) =>
            {
                if (GuildServer.Instance != null) { GuildServer.Instance.HandleOp(sender, op, pkg); }
            });
            rpc.Register<ZPackage>("VO_G_Sync", (sender, pkg) =>
            {
                if (FromServer(rpc, sender)) { GuildClient.OnSync(pkg); }
            });
            rpc.Register<ZPackage>("VO_G_Pos", (sender, pkg) =>
            {
                if (FromServer(rpc, sender)) { GuildClient.OnPositions(pkg); }
            });
            rpc.Register<int, string>("VO_G_Msg", (sender, kind, text) =>
            {
                if (FromServer(rpc, sender)) { GuildClient.OnMsg(kind, text); }
            });
            rpc.Register<ZPackage>("VO_G_Give", (sender, pkg) =>
            {
                if (FromServer(rpc, sender)) { GuildClient.OnGive(pkg); }
            });
            Territory.RegisterRpcs(rpc);
        }

        private static bool FromServer(ZRoutedRpc rpc, long sender)
        {
            return sender == rpc.GetServerPeerID();
        }

        // Ship vanilla stat deltas to the server.
        private static readonly List<KeyValuePair<string, PlayerStatType>> TrackedStats = new List<KeyValuePair<string, PlayerStatType>>();
        /// <summary>
        /// Last value seen for each tracked stat, the baseline for the next delta.
        /// </summary>
        private readonly Dictionary<PlayerStatType, float> _lastStats = new Dictionary<PlayerStatType, float>();
        /// <summary>
        /// Player id the baselines belong to; a change means the values come from another
        /// character.
        /// </summary>
        private long _statsForPid;
        private bool _hammerChecked;

        /// <summary>
        /// Runs every 30 seconds and reads the profile's stats entry at index 1. After a player id
        /// change it only records baselines, so the new character's totals are not sent as one
        /// delta. Each delta compares floored values: a previous 10.7 and a current 12.2 give 12 -
        /// 10 = 2. Zero or negative deltas are dropped.
        /// </summary>
        private void ReportStats(Player lp, float dt)
        {
            _statTimer -= dt;
            if (_statTimer > 0f) { return; }
            _statTimer = 30f;

            if (Game.instance == null) { return; }
            PlayerProfile prof = Game.instance.GetPlayerProfile();
            if (prof == null || prof.m_playerStats == null || prof.m_playerStats.Length < 2) { return; }
            PlayerProfile.PlayerStats cur = prof.m_playerStats[1];
            long pid = lp.GetPlayerID();
            bool baselineReset = _statsForPid != pid;
            _statsForPid = pid;

            List<KeyValuePair<string, long>> deltas = new List<KeyValuePair<string, long>>();
            foreach (KeyValuePair<string, PlayerStatType> t in TrackedStats)
            {
                float val = cur[t.Value];
                float prev;
                if (!baselineReset && _lastStats.TryGetValue(t.Value, out prev))
                {
                    long d = (long)Math.Floor(val) - (long)Math.Floor(prev);
                    if (d > 0) { deltas.Add(new KeyValuePair<string, long>(t.Key, d)); }
                }
                _lastStats[t.Value] = val;
            }

            // Baselines were already updated above, so progress made while not in a guild is never
            // sent later.
            if (deltas.Count == 0 || GuildClient.Mine == null) { return; }
            GuildClient.Send(Op.StatReport, p =>
            {
                p.Write(deltas.Count);
                foreach (KeyValuePair<string, long> d in deltas) { p.Write(d.Key); p.Write(d.Value); }
            });
        }
    }
}
