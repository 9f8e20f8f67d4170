/*
 * Draws a replacement start screen with the Raldavex immediate-mode helpers, while the game's own
 * start-menu object, reached by reflection, does the real work: its buttons act by calling the
 * game's methods or by writing into the game's fields, toggles and input boxes. AfterUpdate runs
 * with the game's start object, works out whether this screen covers the game, hides the game's
 * root canvas and the start panel's tab handlers while it does, and advances the new-character
 * journey. Draw then paints the current page, or a loading or EULA cover while the game's own
 * screen is up. The two passes share state only through the static fields below, so the cover
 * flags and _panel set in one are what the other reads. A game member that can't be found resolves
 * to null, and its use is skipped rather than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GalbeBex.Compat;
using GalbeBex.Guilds;

namespace GalbeBex.UI
{
    // The main menu, our screen over the game's: characters and worlds, a new world,
    // the server browser and the game's settings, all driven through the game's own
    // screens. Quit and the game's dialogs stay the game's.
    public static partial class RaldavexMain
    {
        // The profile last started through the game's character screen.
        private static string _startedProfile;

        /// <summary>
        /// True from OpenSettings until the game's Settings window is gone; AfterUpdate clears it
        /// when the game closes the window on its own, and OurState and EmbeddingSettings both
        /// depend on it.
        /// </summary>
        private static bool _settingsOpen;
        /// <summary>
        /// The game's root canvas, looked up once from the main menu object in AfterUpdate and
        /// hidden whenever this screen or one of its covers is showing.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Remembers that the root was hidden last frame, so AfterUpdate sends exactly one
        /// SetHidden(false) when covering stops instead of touching the canvas every frame.
        /// </summary>
        private static bool _hidingRoot;
        /// <summary>
        /// Which right-hand page Draw shows; Worlds is the home page, and each back path returns
        /// here.
        /// </summary>
        private static Panel _panel = Panel.Worlds;
        /// <summary>
        /// Index of the left-menu row under the pointer; it survives while the pointer stays inside
        /// the menu column and drops to -1 on a repaint once the pointer leaves.
        /// </summary>
        private static int _hoverItem = -1;
        private static Vector2 _scroll;

        /// <summary>
        /// Time and row of the last world-row click, used to recognise a second click on the same
        /// row within 0.35 seconds as a double click that plays.
        /// </summary>
        private static float _lastClickT;
        private static int _lastClickI = -1;
        /// <summary>
        /// Name of the game screen that VanillaOnTop found on top (a field name such as
        /// "m_loading", or a short label), or null when none.
        /// </summary>
        private static string _why;
        /// <summary>
        /// Set by AfterUpdate while the game is loading or logging in, so Draw paints the loader
        /// instead of the menu.
        /// </summary>
        private static bool _loadingCover;
        /// <summary>
        /// Set by AfterUpdate while the game's EULA window is active, so Draw paints this screen's
        /// EULA card over it.
        /// </summary>
        private static bool _eulaCover;
        // Our EULA: the game's text with its buttons (below the text, not in our scroll).
        private static Vector2 _eulaScroll;
        /// <summary>
        /// Last state written to the log; starting at "?" makes the first real state get logged,
        /// and DrawLoading reads it to pick between its two lines.
        /// </summary>
        private static string _lastWhy = "?";
        /// <summary>
        /// Tab handlers switched off while this screen covers; only handlers that were enabled are
        /// recorded, so ones the game had already disabled stay off when the list is restored.
        /// </summary>
        private static readonly List<Behaviour> _tabHandlers = new List<Behaviour>();
        /// <summary>
        /// Name of the world awaiting removal confirmation; while it is non-null the remove dialog
        /// is modal and the page beneath ignores input.
        /// </summary>
        private static string _confirmRemove;
        /// <summary>
        /// Filename of the profile the game's preview player was last set up for, and when;
        /// starting at -99 lets the first setup run without waiting out the one-second throttle.
        /// </summary>
        private static string _previewFor;
        private static float _previewAt = -99f;
        /// <summary>
        /// Text of the new-world name and seed boxes; they are kept separately here and only copied
        /// into the game's own boxes by CreateWorld.
        /// </summary>
        private static string _nwName = "";
        private static string _nwSeed = "";
        /// <summary>
        /// Message shown under the new-world form in place of the seed summary when no name error
        /// applies.
        /// </summary>
        private static string _nwMsg;
        private static Vector2 _nwScroll;
        /// <summary>
        /// Repaints left before the world modifiers are reset; set to 2 when the options panel is
        /// prepared and counted down in DrawWorldOptions.
        /// </summary>
        private static int _nwReset;
        /// <summary>
        /// Repaints left during which ForceNormal writes the Normal preset back into the options
        /// panel after a reset.
        /// </summary>
        private static int _forceNormal;

        // Create character, driven through the game's own flow, one stage every other frame.
        private static Journey _journey;
        /// <summary>
        /// One character-creation run, stepped by JourneyTick: Stage goes 0 (create the character),
        /// 1 (select it), 2 (create or select the world), 3 (play), and Frames counts calls so a
        /// stage runs only every second frame.
        /// </summary>
        private class Journey
        {
            public string Name;
            public int Origin;
            public bool NewWorld;
            public string World;
            public int Stage;
            public int Frames;
        }

        // Join
        private enum Panel { Worlds, New, Join, Settings }
        /// <summary>
        /// Search text for the server lists; it is pushed into the game's filter only when it
        /// changes.
        /// </summary>
        private static string _srvQ = "";
        /// <summary>
        /// Selected join tab: values below the number of the game's lists point into those lists,
        /// and a value equal to that number is the Direct tab appended after them.
        /// </summary>
        private static int _joinTab;
        /// <summary>
        /// Direct-connect address and password boxes, plus the error shown under them; a null error
        /// lets the hint text show instead.
        /// </summary>
        private static string _dcAddr = "";
        private static string _dcPw = "";
        private static string _dcErr;
        /// <summary>
        /// Quick filters applied on top of the game's own filtered list when the table is built;
        /// they change nothing in the game.
        /// </summary>
        private static bool _hideFull;
        private static bool _hideLocked;
        /// <summary>
        /// The server-browser types, found by name; each is null when the game has no such type,
        /// and everything built from them checks for that.
        /// </summary>
        private static readonly Type T_IServerList = AccessTools.TypeByName("IServerList");
        private static readonly Type T_Entry = AccessTools.TypeByName("ServerListEntryData");
        private static readonly Type T_JoinData = AccessTools.TypeByName("ServerJoinData");
        private static readonly Type T_Dedicated = AccessTools.TypeByName("ServerJoinDataDedicated");
        /// <summary>
        /// Accessors on the game's server-list interface; all of them stay null when the interface
        /// type was not found.
        /// </summary>
        private static readonly MethodInfo M_listName = T_IServerList != null ? AccessTools.Method(T_IServerList, "get_DisplayName") : null;
        private static readonly MethodInfo M_listTotal = T_IServerList != null ? AccessTools.Method(T_IServerList, "get_TotalServers") : null;
        private static readonly MethodInfo M_listCanRefresh = T_IServerList != null ? AccessTools.Method(T_IServerList, "get_CanRefresh") : null;
        private static readonly MethodInfo M_listFiltered = T_IServerList != null ? AccessTools.Method(T_IServerList, "GetFilteredList") : null;
        /// <summary>
        /// Private members of the game's server browser used for join codes: the add-server input
        /// box and the flag that is true while a lookup is still running.
        /// </summary>
        private static readonly FieldInfo F_addInput = AccessTools.Field(typeof(ServerListGui), "m_addServerTextInput");
        private static readonly FieldInfo F_awaitingAdd = AccessTools.Field(typeof(ServerListGui), "m_isAwaitingServerAdd");
        /// <summary>
        /// One shared buffer for server entries, cleared and refilled on each call to Entries by
        /// both the list table and the recents list.
        /// </summary>
        private static readonly List<object> _entries = new List<object>();
        private static Vector2 _srvScroll;
        private static float _srvClickT;
        private static int _srvClickI = -1;
        /// <summary>
        /// Password typed for the chosen server in the list; it is cleared when a different server
        /// is picked or the tab changes.
        /// </summary>
        private static string _srvPw = "";
        /// <summary>
        /// Join code being looked up and the time the lookup started; PollJoinCode gives up 20
        /// seconds after that time.
        /// </summary>
        private static string _codePending;
        private static float _codeAt;

        // The game's menu, reached by reflection; a member that isn't there is null and
        // its call is skipped.
        private static readonly Type TF = typeof(FejdStartup);
        /// <summary>
        /// Private members of the game's start object, looked up once by name when the class loads;
        /// each is null when the game has no such field.
        /// </summary>
        private static readonly FieldInfo F_mainMenu = Fld("m_mainMenu");
        private static readonly FieldInfo F_startPanel = Fld("m_startGamePanel");
        private static readonly FieldInfo F_createPanel = Fld("m_createWorldPanel");
        private static readonly FieldInfo F_serverOptions = Fld("m_serverOptions");
        private static readonly FieldInfo F_charSelect = Fld("m_characterSelectScreen");
        private static readonly FieldInfo F_newCharPanel = Fld("m_newCharacterPanel");
        private static readonly FieldInfo F_profiles = Fld("m_profiles");
        private static readonly FieldInfo F_profileIndex = Fld("m_profileIndex");
        private static readonly FieldInfo F_worlds = Fld("m_worlds");
        private static readonly FieldInfo F_world = Fld("m_world");
        private static readonly FieldInfo F_openToggle = Fld("m_openServerToggle");
        private static readonly FieldInfo F_publicToggle = Fld("m_publicServerToggle");
        private static readonly FieldInfo F_crossToggle = Fld("m_crossplayServerToggle");
        private static readonly FieldInfo F_password = Fld("m_serverPassword");
        private static readonly FieldInfo F_passwordError = Fld("m_passwordError");
        private static readonly FieldInfo F_newName = Fld("m_newWorldName");
        private static readonly FieldInfo F_newSeed = Fld("m_newWorldSeed");
        private static readonly FieldInfo F_serverListPanel = Fld("m_serverListPanel");
        private static readonly FieldInfo F_eula = Fld("m_eulaWindow");
        private static readonly FieldInfo F_manageSaves = Fld("m_manageSavesMenu");
        private static readonly FieldInfo F_settingsPopup = Fld("m_settingsPopup");
        /// <summary>
        /// Game screens that, when active anywhere in the hierarchy, mean the game's own UI is on
        /// top and this screen must step away; VanillaOnTop checks them in this order and reports
        /// the first match.
        /// </summary>
        private static readonly FieldInfo[] F_vanillaOnTop =
        {
            Fld("m_characterSelectScreen"), Fld("m_creditsPanel"), Fld("m_cinematicsMenuList"),
            Fld("m_loading"), Fld("m_pleaseWait"), Fld("m_connectionFailedPanel"),
            Fld("m_worldVersionPanel"), Fld("m_playerVersionPanel"), Fld("m_newGameVersionPanel"),
            Fld("m_ndaPanel"), Fld("m_removeWorldDialog"), Fld("m_removeCharacterDialog"),
            Fld("m_cloudStorageWarningNextSave"),
        };
        /// <summary>
        /// Methods on the game's start object, looked up once; the ones given argument types are
        /// matched on that exact overload, and the rest are looked up by name alone.
        /// </summary>
        private static readonly MethodInfo M_charStart = Mth("OnCharacterStart");
        private static readonly MethodInfo M_startGame = Mth("OnStartGame");
        private static readonly MethodInfo M_updateWorlds = Mth("UpdateWorldList", new[] { typeof(bool) });
        private static readonly MethodInfo M_setWorld = Mth("SetSelectedWorld", new[] { typeof(int), typeof(bool) });
        private static readonly MethodInfo M_refreshWorlds = Mth("RefreshWorldSelection");
        private static readonly MethodInfo M_worldStart = Mth("OnWorldStart");
        private static readonly MethodInfo M_removeYes = Mth("OnButtonRemoveWorldYes");
        private static readonly MethodInfo M_worldRemove = Mth("OnWorldRemove");
        private static readonly MethodInfo M_newWorldDone = Mth("OnNewWorldDone", new[] { typeof(bool) });
        private static readonly MethodInfo M_optionsDone = Mth("OnServerOptionsDone");
        private static readonly MethodInfo M_setupPreview = Mth("SetupCharacterPreview", new[] { typeof(PlayerProfile) });
        private static readonly MethodInfo M_getPreview = Mth("GetPreviewPlayer");
        private static readonly MethodInfo M_joinStart = Mth("OnJoinStart");
        private static readonly MethodInfo M_setJoin = Mth("SetServerToJoin");
        private static readonly MethodInfo M_getJoin = Mth("GetServerToJoin");
        private static readonly MethodInfo M_hasJoin = Mth("HasServerToJoin");
        private static readonly MethodInfo M_settings = Mth("OnButtonSettings");
        /// <summary>
        /// These three are looked up on the EULA window, not on the start object, so they go
        /// through InvokeEula with the window as the target rather than through Call.
        /// </summary>
        private static readonly MethodInfo M_eulaAccept = AccessTools.Method(typeof(EulaWindow), "AcceptButton");
        private static readonly MethodInfo M_eulaDecline = AccessTools.Method(typeof(EulaWindow), "DeclineButton");
        private static readonly MethodInfo M_eulaLink = AccessTools.Method(typeof(EulaWindow), "LinkButton");
        private static readonly MethodInfo M_quit = Mth("OnAbort");
        private static readonly MethodInfo M_canStart = Mth("CanStartServer");
        private static readonly MethodInfo M_setPw = Mth("set_ServerPassword", new[] { typeof(string) });
        /// <summary>
        /// A static method, so it is invoked with a null target in Profiles.
        /// </summary>
        private static readonly MethodInfo M_allProfiles = AccessTools.Method(typeof(SaveSystem), "GetAllPlayerProfiles");

        private static FieldInfo Fld(string n) { return AccessTools.Field(TF, n); }
        /// <summary>
        /// With no argument list the lookup is by name alone; passing types selects one overload.
        /// </summary>
        private static MethodInfo Mth(string n, Type[] args = null)
        {
            return args != null ? AccessTools.Method(TF, n, args) : AccessTools.Method(TF, n);
        }
        /// <summary>
        /// The game's live start object; null outside the start scene, which makes every Get and
        /// Call below return null.
        /// </summary>
        private static FejdStartup F { get { return FejdStartup.instance; } }

        private static T Get<T>(FieldInfo f) where T : class
        {
            // Returns null when the field wasn't found, the start object is gone, the value is of
            // another type, or reading it throws, so callers only need a null check.
            try { return f != null && F != null ? f.GetValue(F) as T : null; }
            catch { return null; }
        }
        private static object Call(MethodInfo m, params object[] a)
        {
            // A missing method or a missing start object gives null without logging; callers that
            // expect a bool treat null as "no answer".
            if (m == null || F == null) return null;
            try { return m.Invoke(F, a); }
            catch (Exception e)
            {
                // Reflection wraps the game's exception in an outer one, so the inner message is
                // logged when present; the call then returns null and the frame carries on.
                Plugin.Log.LogWarning("Main menu: " + m.Name + ": " + (e.InnerException ?? e).Message);
                return null;
            }
        }
        private static GameObject AsGo(object o)
        {
            // Accepts either a GameObject or any Component, since the game's fields hold both
            // kinds.
            if (o is GameObject) return (GameObject)o;
            Component c = o as Component;
            return c != null ? c.gameObject : null;
        }
        /// <summary>
        /// Uses activeInHierarchy, so a panel that is switched on under an inactive parent counts
        /// as not showing.
        /// </summary>
        private static bool On(object o) { GameObject g = AsGo(o); return g != null && g.activeInHierarchy; }

        public static bool Enabled { get { return RaldavexInventory.Enabled; } }

        // Settings embed once the window is open and not stacking a dialog of its own.
        internal static bool EmbeddingSettings
        {
            get
            {
                // Embedding needs the window opened through this screen, a live Settings instance,
                // the screens enabled, the start object present, and no sub-dialog of the settings
                // window stacked on top.
                return _settingsOpen && Settings.instance != null && Enabled && F != null
                    && !RaldavexPause.SettingsSubDialog();
            }
        }

        // What the game has on screen right now (besides Settings, which is ours): the
        // world selection isn't in the list — it's the body of our page.
        private static bool VanillaOnTop()
        {
            // Each check below sets _why before returning true, so AfterUpdate can tell from it
            // which game screen won; the order decides which name is reported when several are up
            // at once.
            FejdStartup f = F;
            _why = null;
            // Without the start object there is nothing to cover, so the game counts as on top.
            if (f == null) { _why = "no FejdStartup"; return true; }
            // The character select is the game's, embedded as this screen's body.
            bool csBody = RaldavexCreate.Active || _journey != null;
            // Missing fields are skipped; a field that throws when read is ignored rather than
            // counted as showing.
            foreach (FieldInfo fld in F_vanillaOnTop)
            {
                if (fld == null) continue;
                // During character creation, or while a journey runs, the game's character select
                // is the page body, so its being active must not make this screen step away.
                if (csBody && fld.Name == "m_characterSelectScreen") continue;
                try { if (On(fld.GetValue(f))) { _why = fld.Name; return true; } }
                catch { }
            }
            try
            {
                // The saves manager is checked through its own visibility call rather than
                // activeInHierarchy.
                ManageSavesMenu ms = Get<ManageSavesMenu>(F_manageSaves);
                if (ms != null && ms.IsVisible()) { _why = "manage saves"; return true; }
            }
            catch { }
            // The game's EULA: ours is drawn over it as a cover.
            try
            {
                EulaWindow eu = Get<EulaWindow>(F_eula);
                if (eu != null && eu.IsWindowActive()) { _why = "EULA"; return true; }
            }
            catch { }
            // The game's shared popup counts as on top too.
            try { if (UnifiedPopup.IsVisible()) { _why = "popup"; return true; } }
            catch { }
            // A dialog opened from inside the settings window hands the screen to the game until
            // it closes.
            if (Settings.instance != null && RaldavexPause.SettingsSubDialog())
                { _why = "settings dialog"; return true; }
            // A Settings window that wasn't opened through OpenSettings belongs to the game, so
            // the game stays on top.
            if (Settings.instance != null && !_settingsOpen)
                { _why = "vanilla settings"; return true; }
            return false;
        }
        private static bool OurState()
        {
            // This screen owns the moment while the game's main menu, start panel or create-world
            // panel is active, or while the settings window opened here is up.
            return On(Get<object>(F_mainMenu)) || On(Get<object>(F_startPanel))
                || On(Get<object>(F_createPanel))
                || (_settingsOpen && Settings.instance != null);
        }

        public static bool Covering()
        {
            // Covers only when enabled, on a state this screen owns (or creating a character) and
            // with no game screen on top; VanillaOnTop is evaluated last, so _why is only
            // refreshed when the earlier conditions pass.
            if (!Enabled || F == null || !(OurState() || RaldavexCreate.Active || _journey != null) || VanillaOnTop())
                return false;
            // Another mod can ask this screen to stand aside; asked last, after every other
            // condition has passed.
            if (ModCompat.StepAside("menu", true)) return false;
            return true;
        }

        // ---- After the game's Update: hiding the game's canvas -------------------------
        internal static void AfterUpdate(FejdStartup f)
        {
            // The canvas is found lazily because the main menu object may not exist on the first
            // calls; once found it is kept.
            if (f == null) return;
            if (_root == null)
            {
                GameObject main = AsGo(F_mainMenu.GetValue(f));
                Canvas c = main != null ? main.GetComponentInParent<Canvas>() : null;
                if (c != null) _root = c.rootCanvas.gameObject;
            }
            // Settings closed by the game → back to the worlds.
            if (_settingsOpen && Settings.instance == null)
            {
                // The game can close Settings itself; when it does, the flag is cleared and a page
                // left on Settings falls back to the worlds.
                _settingsOpen = false;
                if (_panel == Panel.Settings) _panel = Panel.Worlds;
            }
            // Runs the creation screen, the portrait render and the journey before Covering, so
            // their state is current when the cover decision is made; a creation error is logged
            // and doesn't stop the rest of the update.
            try { RaldavexCreate.AfterUpdate(); } catch (Exception e) { Plugin.Log.LogWarning("Create: " + e.Message); }
            RaldavexPortrait.Render();
            JourneyTick();
            bool cover = Covering();
            // Reason for the log: screens off, covering, a game screen this screen doesn't own, or
            // otherwise the screen VanillaOnTop reported.
            string why = !Enabled ? "screens off" : cover ? "covering"
                : !OurState() ? "vanilla screen" : _why;
            // While the game loads the world (m_loading) and then logs in (m_pleaseWait),
            // our loader is the cover.
            _loadingCover = !cover && Enabled && (why == "m_loading" || why == "m_pleaseWait");
            // While the game's EULA is up, ours is drawn over it.
            _eulaCover = !cover && Enabled && why == "EULA";
            if (why != _lastWhy) { _lastWhy = why; Plugin.Log.LogInfo("Main menu: " + why); }
            // The game's canvas is hidden for the full cover and for both partial covers, since
            // each paints the whole screen.
            bool down = cover || _loadingCover || _eulaCover;
            if (_root != null && (down || _hidingRoot))
            {
                // Sent while hiding and once more on the first frame after, which shows the canvas
                // again.
                RaldavexHud.SetHidden(_root, down);
                _hidingRoot = down;
            }
            // While we cover, the start panel's tab handlers are switched off; they come
            // back when we stop covering.
            if (cover && _tabHandlers.Count == 0)
            {
                    // The tab handlers are collected only once per covering stretch, when the list
                    // is empty, so repeated frames don't record them twice.
                    GameObject startPage = AsGo(F_startPanel.GetValue(f));
                    if (startPage != null)
                    {
                        Behaviour[] hs = startPage.GetComponentsInChildren<TabHandler>(true);
                        foreach (Behaviour h in hs)
                        {
                            if (!h.enabled) continue;
                            h.enabled = false;
                            _tabHandlers.Add(h);
                        }
                    }
            }
            else if (!cover && _tabHandlers.Count > 0)
            {
                // Handlers destroyed in the meantime are skipped; the list is cleared so the next
                // cover collects afresh.
                foreach (Behaviour h in _tabHandlers) if (h != null) h.enabled = true;
                _tabHandlers.Clear();
            }
        }

        // ---- Data ----------------------------------------------------------------------
        private static List<PlayerProfile> Profiles()
        {
            // When the game hasn't filled its profile list yet, it is loaded from the save system
            // and stored back into the game's field, so the game and this screen then share one
            // list.
            List<PlayerProfile> l = Get<List<PlayerProfile>>(F_profiles);
            if (l == null && M_allProfiles != null)
            {
                try { l = M_allProfiles.Invoke(null, null) as List<PlayerProfile>; F_profiles.SetValue(F, l); }
                catch { }
            }
            // Never returns null: an empty list stands in when nothing could be loaded.
            return l ?? new List<PlayerProfile>();
        }
        private static int ProfileIndex
        {
            // Falls back to 0 when the field is missing or unreadable.
            get { try { return (int)F_profileIndex.GetValue(F); } catch { return 0; } }
            set { try { F_profileIndex.SetValue(F, value); } catch { } }
        }
        /// <summary>
        /// Null when the index is out of range, which covers an empty list and an index of -1.
        /// </summary>
        private static PlayerProfile CurrentProfile
        {
            get
            {
                List<PlayerProfile> l = Profiles();
                int i = ProfileIndex;
                return i >= 0 && i < l.Count ? l[i] : null;
            }
        }
        // Starts the character through the game's own screen when it isn't up or the
        // character changed.
        private static bool EnsureCharacter()
        {
            // Returns false only when there is no current profile; otherwise the game's character
            // start is called whenever neither the start nor the create-world panel is up, or the
            // profile changed since the last start, and the filename is remembered to skip repeat
            // calls.
            PlayerProfile p = CurrentProfile;
            if (p == null) return false;
            if (!(On(Get<object>(F_startPanel)) || On(Get<object>(F_createPanel)))
                || _startedProfile != p.GetFilename())
            {
                Call(M_charStart);
                _startedProfile = p.GetFilename();
            }
            return true;
        }
        /// <summary>
        /// When the game's list is null it asks the game to rebuild it without its own refresh
        /// flag, then reads the field again; an empty list stands in if it is still null.
        /// </summary>
        private static List<World> Worlds()
        {
            List<World> l = Get<List<World>>(F_worlds);
            if (l == null) { Call(M_updateWorlds, false); l = Get<List<World>>(F_worlds); }
            return l ?? new List<World>();
        }
        private static World SelectedWorld
        {
            get
            {
                // With no selected world, the game is asked to refresh its selection once before
                // giving up and returning null.
                World w = Get<World>(F_world);
                if (w == null && F != null) { Call(M_refreshWorlds); w = Get<World>(F_world); }
                return w;
            }
        }
        private static void SelectWorld(int i) { Call(M_setWorld, i, false); }

        /// <summary>
        /// A world counts as playable only when the game reports no data error for it.
        /// </summary>
        private static bool WorldOk(World w) { return w != null && w.m_dataError == World.SaveDataError.None; }

        // Start the selected world (host mode per the toggles); no world yet → New world.
        private static void Play()
        {
            // Without a profile the game's own start flow runs instead; with a profile but no
            // world the new-world page opens; a world that the game says can't start is left
            // alone.
            if (!EnsureCharacter()) { Call(M_startGame); return; }
            if (SelectedWorld == null) { OpenNew(); return; }
            if (!CanStart()) return;
            Call(M_worldStart);
        }
        private static bool CanStart()
        {
            // When the check is missing or fails, the result is not a bool and starting counts as
            // allowed; only an explicit false blocks it.
            object ok = Call(M_canStart);
            return !(ok is bool) || (bool)ok;
        }

        // ---- Draw ----------------------------------------------------------------------
        public static void Draw()
        {
            // When not covering, at most one of the two covers is drawn: the loader takes
            // precedence over the EULA card.
            if (!Covering())
            {
                // The loader: ours covers the game's own screens while the world loads.
                if (_loadingCover && F != null) { DrawLoading(); return; }
                if (_eulaCover && F != null) { DrawEula(); return; }
                return;
            }
            // UI scale follows screen height against a 900-pixel reference times the configured
            // scale, clamped to 0.6–4; a 1080-pixel screen at scale 1 gives 1.2.
            Raldavex.BeginFrame(Mathf.Clamp((float)Screen.height / 900f * GuildConfigScale(), 0.6f, 4f));
            float w = Raldavex.W2;
            float h = Raldavex.H2;

            // The walk to a new character: the loading art over the game's own forms.
            if (_journey != null)
            {
                // Only painted on repaint events, so the journey's frames take no input while the
                // game's forms are driven underneath.
                if (Event.current.type == EventType.Repaint)
                {
                    RaldavexLoading.DrawArt(RaldavexLoading.Picture, 1f);
                    Raldavex.Label(new Rect(0f, h * 0.74f, w, 40f), "Setting out…", 20f, Raldavex.N400, W.Medium,
                              TextAnchor.MiddleCenter, false);
                }
                Raldavex.EndFrame();
                return;
            }

            if (RaldavexCreate.Active)
            {
                // The creation screen is drawn with input open, taking the whole page.
                Raldavex.Blocked = false;
                RaldavexCreate.Draw();
                Raldavex.EndFrame();
                return;
            }

            // Settings: the menu's backdrop, with the game's own window embedded on top.
            if (_panel == Panel.Settings)
            {
                // Settings reuses the pause menu's window drawer in its embedded mode; if the
                // window has vanished the page falls back to the worlds without drawing it.
                Backblur.Draw();
                Keys();
                Raldavex.Blocked = false;
                if (Settings.instance == null) { _panel = Panel.Worlds; }
                else RaldavexPause.DrawWindow(true, CloseSettings);
                Raldavex.EndFrame();
                return;
            }

            // Keys runs after the background and before the panels, so Escape and Enter are
            // handled before any widget sees the event.
            Raldavex.MenuBackground();
            Keys();

            // Layout in scaled units: at a 1600-wide frame the margin is 96, the gap 64, the left
            // column 432 and the right panel min(760, 1600 − 192 − 432 − 64 = 912) = 760; right
            // panels narrower than 320 are skipped entirely.
            float margin = Mathf.Clamp(w * 0.06f, 24f, 96f);
            float gap = Mathf.Clamp(w * 0.04f, 24f, 64f);
            float left = Mathf.Clamp(w * 0.27f, 300f, 460f);
            Rect l = new Rect(margin, margin, left, h - 2f * margin);
            float rw = Mathf.Min(760f, w - margin * 2f - left - gap);
            Rect rp = new Rect(w - margin - rw, margin, rw, h - 2f * margin);

            // While a modal is open, the page widgets are drawn blocked; the block is lifted just
            // before the modal so only the modal takes input.
            Raldavex.Blocked = _confirmRemove != null || ModCheck.Warning != null;
            DrawLeft(l);
            if (rw > 320f)
            {
                switch (_panel)
                {
                    case Panel.Worlds: DrawWorlds(rp); break;
                    case Panel.New: DrawNew(rp); break;
                    case Panel.Join: DrawJoin(rp); break;
                }
            }
            // The remove dialog takes precedence over the mod warning when both are pending.
            if (_confirmRemove != null)
            {
                Raldavex.Blocked = false;
                Raldavex.Modal(DrawRemove);
            }
            else if (ModCheck.Warning != null)
            {
                Raldavex.Blocked = false;
                Raldavex.Modal(DrawModWarning);
            }
            Raldavex.EndFrame();
        }

        // The join was refused over mods: the mismatch, with OK to dismiss it.
        private static void DrawModWarning()
        {
            // The card height is the sum of its rows plus the wrapped message: 22 + 38 + 52 + 20 +
            // 34 + 24 = 190 plus the message height, so a 60-high message gives a 250-high card.
            float w = 560f;
            string msg = ModCheck.Warning ?? "";
            float mh = Raldavex.WrapHeight(msg, 13f, w - 48f, W.Regular, 1.5f);
            float h = 22f + 38f + 52f + mh + 20f + 34f + 24f;
            Rect r = new Rect((Raldavex.W2 - w) / 2f, (Raldavex.H2 - h) / 2f, w, h);
            Raldavex.Card(r, 2, 14f);
            float y = r.y + 22f;
            Raldavex.Label(new Rect(r.x + 24f, y, w - 48f, 28f), "Your mods don't match the host's",
                      20f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false);
            y += 38f;
            Raldavex.Label(new Rect(r.x + 24f, y, w - 48f, 40f), "To play together, both of you need the same mods and versions. Install or remove these, then join again.",
                      13f, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true);
            y += 52f;
            Raldavex.Label(new Rect(r.x + 24f, y, w - 48f, mh), msg, 13f, Raldavex.Text, W.Regular, TextAnchor.UpperLeft, true);
            float bw = 110f;
            if (Raldavex.Button(new Rect(r.xMax - 24f - bw, r.yMax - 24f - 34f, bw, 34f), "OK",
                           Btn.Primary, null, false, null, 14f, 17f))
                ModCheck.Dismiss();
        }

        // Our own loader: the loading art, a kicker and one line. While the world builds
        // and while the server logs us in.
        private static void DrawLoading()
        {
            // Draws only on repaint: the loader has no buttons, so it takes no input.
            Raldavex.BeginFrame(Mathf.Clamp((float)Screen.height / 900f * GuildConfigScale(), 0.6f, 4f));
            if (Event.current.type == EventType.Repaint)
            {
                float w = Raldavex.W2;
                float h = Raldavex.H2;
                // The art falls back in turn from the loading picture to the art found on the
                // game's loading object, then to the art found on the HUD.
                RaldavexLoading.DrawArt(RaldavexLoading.Picture ?? RaldavexLoading.ArtFrom(AsGo(Fld("m_loading").GetValue(F)))
                    ?? RaldavexLoading.ArtFrom(Hud.instance != null ? Hud.instance.gameObject : null), 1f);
                float cx = h * 0.74f;
                Raldavex.Label(new Rect(0f, cx - 20f, w, 14f), Raldavex.Kicker("Ravenview"), 11f,
                          Raldavex.A300, W.Regular, TextAnchor.MiddleCenter, false);
                // The second line follows the last logged reason: the login wait shows
                // "Connecting…", anything else the world-entering line.
                Raldavex.Label(new Rect(0f, cx, w, 40f), _lastWhy == "m_pleaseWait" ? "Connecting…" : "Entering the world…", 24f,
                          Raldavex.Text, W.Medium, TextAnchor.MiddleCenter, false);
            }
            Raldavex.EndFrame();
        }

        // The EULA's words, as the game loaded them: its longest label, tags stripped.
        private static string EulaText(EulaWindow eu)
        {
            // Takes the longest text among all labels, inactive ones included, as the body; the
            // regex then removes rich-text tags, so "<b>Terms</b>" becomes "Terms".
            string text = "";
            foreach (TMPro.TMP_Text t in eu.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (t == null || t.text == null) continue;
                if (t.text.Length > text.Length) text = t.text;
            }
            return System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");
        }

        /// <summary>
        /// Draws over the game's EULA window while _eulaCover is set and forwards each button to
        /// that window's own handler; nothing is drawn when the window can't be read.
        /// </summary>
        private static void DrawEula()
        {
            EulaWindow eu = Get<EulaWindow>(F_eula);
            if (eu == null) return;
            Raldavex.BeginFrame(Mathf.Clamp((float)Screen.height / 900f * GuildConfigScale(), 0.6f, 4f));
            float w = Raldavex.W2;
            float h = Raldavex.H2;
            Raldavex.MenuBackground();
            float cw = Mathf.Min(620f, w - 48f);
            float ch = Mathf.Min(560f, h - 48f);
            Rect card = new Rect((w - cw) / 2f, (h - ch) / 2f, cw, ch);
            Raldavex.Card(card, 2, 14f);
            float x = card.x + 24f;
            float tw = cw - 48f;
            float y = card.y + 22f;
            Raldavex.Label(new Rect(x, y, tw, 14f), Raldavex.Kicker("Before you play online"), 11f,
                      Raldavex.A300, W.Regular);
            Raldavex.Label(new Rect(x, y + 18f, tw, 28f), "End user license agreement", 20f,
                      Raldavex.Text, W.Medium);
            y += 58f;
            // The game's own text, in our scroll area.
            string text = EulaText(eu);
            // The text box ends above the button row: 24 of margin, 40 of buttons and a 16 gap are
            // reserved at the card's bottom.
            Rect box = new Rect(x, y, tw, card.yMax - 24f - 40f - 16f - y);
            Raldavex.Fill(box, Raldavex.A(Raldavex.N900, 0.6f), 8f);
            Rect br = new Rect(box.x + 14f, box.y + 12f,
                               box.width - 28f - 8f, box.height - 24f);
            // The scroll content height is the wrapped height of the whole text at the inner
            // width, so a long agreement scrolls instead of being cut.
            float ch2 = Raldavex.WrapHeight(text, 13f, br.width, W.Regular);
            _eulaScroll = Raldavex.BeginScroll(br, _eulaScroll, ch2);
            Raldavex.Label(new Rect(0f, 0f, br.width, ch2), text, 13f, Raldavex.N300, W.Regular,
                      TextAnchor.UpperLeft, true);
            Raldavex.EndScroll(br, _eulaScroll, ch2);
            float by = card.yMax - 24f - 40f;
            float ba = Raldavex.ButtonWidth("Accept", "ph-check", Btn.Secondary) + 24f;
            float bd = Raldavex.ButtonWidth("Decline") + 24f;
            float bl = Raldavex.ButtonWidth("Read online", "ph-arrow-square-out",
                                       Btn.Secondary) + 16f;
            if (Raldavex.Button(new Rect(card.xMax - 24f - ba, by, ba, 40f), "Accept",
                           Btn.Primary, "ph-check", radius: 8f))
            {
                // The scroll is reset after Accept or Decline so a later EULA starts at the top.
                InvokeEula(M_eulaAccept, eu);
                _eulaScroll = Vector2.zero;
            }
            if (Raldavex.Button(new Rect(card.xMax - 24f - ba - 10f - bd, by, bd, 40f), "Decline",
                           Btn.Secondary, null, false, null, 14f, 8f))
            {
                InvokeEula(M_eulaDecline, eu);
                _eulaScroll = Vector2.zero;
            }
            // The link button is drawn only when the game's window has a link handler.
            if (M_eulaLink != null && Raldavex.Button(new Rect(x, by, bl, 40f), "Read online",
                           Btn.Ghost, "ph-arrow-square-out", radius: 8f))
                InvokeEula(M_eulaLink, eu);
            Raldavex.EndFrame();
        }

        private static void InvokeEula(MethodInfo m, EulaWindow eu)
        {
            // A missing handler is skipped quietly; a throwing one is logged with the inner
            // message.
            try { if (m != null) m.Invoke(eu, null); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Main menu: EULA " + (m != null ? m.Name : "?")
                    + ": " + (e.InnerException ?? e).Message);
            }
        }

        /// <summary>
        /// Confirms removal of the world named in _confirmRemove; the game's own remove path does
        /// the deleting.
        /// </summary>
        private static void DrawRemove()
        {
            float w = 440f, h = 190f;
            Rect r = new Rect((Raldavex.W2 - w) / 2f, (Raldavex.H2 - h) / 2f, w, h);
            Raldavex.Card(r, 2, 14f);
            Raldavex.Label(new Rect(r.x + 24f, r.y + 22f, w - 48f, 28f), "Remove " + _confirmRemove + "?",
                      20f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false);
            Raldavex.Label(new Rect(r.x + 24f, r.y + 56f, w - 48f, 50f), "The world and everything built in it is deleted. Characters keep their items.",
                      14f, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true);
            float bw = 120f;
            float by = r.yMax - 24f - 36f;
            if (Raldavex.Button(new Rect(r.xMax - 24f - bw, by, bw, 36f), "Remove", Btn.Primary, "ph-trash",
                           false, Raldavex.Danger))
            {
                // The name is taken and the dialog closed first, so the dialog shuts whether or
                // not the removal happens.
                string name = _confirmRemove;
                _confirmRemove = null;
                // The character is started so the game's world selection is live, and removal only
                // proceeds if the selected world still has the confirmed name, so a selection that
                // changed meanwhile is never removed.
                EnsureCharacter();
                World sel = SelectedWorld;
                if (sel != null && sel.m_name == name)
                {
                    // The game's remove request followed by its own confirm handler, in that
                    // order.
                    Call(M_worldRemove);
                    Call(M_removeYes);
                    Plugin.Log.LogInfo("Main menu: removed world '" + name + "'.");
                }
            }
            if (Raldavex.Button(new Rect(r.xMax - 24f - bw - 10f - bw, by, bw, 36f), "Cancel")) _confirmRemove = null;
        }

        // =============================== Input ================================
        private static float GuildConfigScale()
        {
            // The configured UI scale; unset or 0.1 and below falls back to 1.
            ConfigEntry<float> e = GuildConfig.UiScale;
            // A configured value of 0.1 or less falls back to 1, so the scale can't shrink to
            // nothing.
            return e != null && e.Value > 0.1f ? e.Value : 1f;
        }
        /// <summary>
        /// Handles the pad back button once per frame on repaint events, and Escape and Enter on
        /// key-down events.
        /// </summary>
        private static void Keys()
        {
            Event e = Event.current;
            // Pad back: the mod warning, the remove dialog, settings, then any panel back
            // to the worlds.
            if (e.type == EventType.Repaint)
            {
                // Back closes one thing per press, in priority order: the mod warning, the remove
                // dialog, settings, then any page other than the worlds.
                if (RaldavexPad.Back())
                {
                    if (ModCheck.Warning != null) ModCheck.Dismiss();
                    else if (_confirmRemove != null) _confirmRemove = null;
                    else if (_panel == Panel.Settings) CloseSettings();
                    else if (_panel != Panel.Worlds) _panel = Panel.Worlds;
                }
                // Repaint events carry no keys, so nothing further is checked on them.
                return;
            }
            if (e.type != EventType.KeyDown) return;
            // Any control holding keyboard focus means a text field is being typed in, which keeps
            // Enter from starting a game.
            bool inField = GUIUtility.keyboardControl != 0;
            if (e.keyCode == KeyCode.Escape)
            {
                // In settings Escape first clears the search and only closes the window when there
                // was nothing to clear; focus is dropped and the key consumed in every case.
                if (_confirmRemove != null) _confirmRemove = null;
                else if (_panel == Panel.Settings)
                { if (!RaldavexPause.ClearSearch()) CloseSettings(); }
                else if (_panel != Panel.Worlds) _panel = Panel.Worlds;
                GUI.FocusControl(null);
                e.Use();
            }
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                // Enter plays only on the worlds page with no dialog open and no text field
                // focused.
                if (!inField && _panel == Panel.Worlds && _confirmRemove == null)
                {
                    e.Use();
                    Play();
                }
            }
        }

        // =============================== Left panel ===========================
        private static void DrawLeft(Rect r)
        {
            // Draws the brand block, then one row per menu item: the fixed items, one per mod
            // config and Quit last, each an array of icon, title, subtitle, action and page.
            float y = r.y;
            Raldavex.Label(new Rect(r.x, y, r.width, 16f), Raldavex.Kicker("A Valheim mod"), 12f, Raldavex.Accent);
            y += 26f;
            // Brand size is 5.5% of the frame width clamped to 44–84, then shrunk so the spaced
            // title fits the column plus 30: at a 1600 frame it is 84, and a 500-wide title in a
            // 432 column scales it by 462/500 to about 77.6.
            float brand = Mathf.Clamp(Raldavex.W2 * 0.055f, 44f, 84f);
            brand *= Mathf.Min(1f, (r.width + 30f) / Mathf.Max(1f, Raldavex.Measure(Spaced("RAVENVIEW"), brand, W.Medium).x));
            Raldavex.Label(new Rect(r.x - 3f, y, r.width + 40f, brand * 1.1f), Spaced("RAVENVIEW"), brand, Raldavex.Text, W.Medium);
            y += brand * 1.1f + 10f;
            Raldavex.Label(new Rect(r.x, y, Mathf.Min(r.width, 360f), 48f), "Band together, raise your hall, and hold it against every rival guild.",
                      16f, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true);
            y += 84f;

            PlayerProfile p = CurrentProfile;
            World w = SelectedWorld;
            // The subtitle of the first row follows the state: no profile, no world, or character
            // and world names.
            string summary = p == null ? "Create a character first"
                : w == null ? "No world yet · make one"
                : p.GetName() + " · " + w.m_name;

            // A null page marks items that never show as the active page; the first item carries
            // Worlds, which also never lights up that way.
            var items = new List<object[]>
            {
                new object[] { "ph-play", "Continue", summary, (Action)Play, Panel.Worlds },
                new object[] { "ph-user-plus", "New character", "Create a viking, then pick a world",
                               (Action)RaldavexCreate.Open, (Panel?)null },
                new object[] { "ph-plus", "New world", "Name, seed and modifiers", (Action)OpenNew, Panel.New },
                new object[] { "ph-users-three", "Join game", "Friends, servers or direct IP", (Action)OpenJoin, Panel.Join },
                new object[] { "ph-gear-six", "Settings", "Graphics, audio, controls", (Action)OpenSettings, Panel.Settings },
            };
            // Mod configs, one entry each, by name.
            foreach (KeyValuePair<string, Action> cfg in ModCompat.ConfigPanels())
            {
                // Copied into locals so each delegate captures its own mod rather than the loop
                // variable.
                Action open = cfg.Value;
                string mod = cfg.Key;
                items.Add(new object[] { "ph-puzzle-piece", mod, "Mod settings",
                    (Action)delegate {
                        OpenSettings();
                        // Opens the embedded settings and its mod tab; if the window didn't open
                        // or has no tab for the mod, the mod's own config opener runs instead.
                        if (!_settingsOpen || !RaldavexPause.SelectModTab(mod))
                            ModCompat.OpenConfig(open, mod);
                    }, (Panel?)null });
            }
            items.Add(new object[] { "ph-sign-out", "Quit", "Back to desktop", (Action)delegate { Call(M_quit); }, (Panel?)null });

            for (int i = 0; i < items.Count; i++)
            {
                object[] it = items[i];
                Rect row = new Rect(r.x, y, Mathf.Min(r.width, 380f), 62f);
                bool hover = Raldavex.Hover(row);
                if (hover) _hoverItem = i;
                // && binds tighter than ||: a row lights up when it is the open page other than
                // Worlds, or, on the worlds page, when it is under the pointer or was the last row
                // hovered.
                bool active = it[4] != null && (Panel)it[4] == _panel && _panel != Panel.Worlds || _panel == Panel.Worlds && (hover || _hoverItem == i);
                if (active)
                {
                    Raldavex.Fill(row, Raldavex.A(Raldavex.Accent, 0.10f), 8f);
                    Raldavex.Fill(new Rect(row.x, row.y, 2f, row.height), Raldavex.Accent);
                }
                Raldavex.Icon(new Rect(row.x + 16f, row.y, 22f, row.height), (string)it[0], 20f, active ? Raldavex.Accent : Raldavex.N500);
                Raldavex.Label(new Rect(row.x + 52f, row.y + 9f, row.width - 60f, 26f), (string)it[1], 19f, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(row.x + 52f, row.y + 35f, row.width - 60f, 18f), Raldavex.ClampLines((string)it[2], 13f, row.width - 60f),
                          13f, Raldavex.N500, W.Regular);
                if (Raldavex.Click(row)) ((Action)it[3])();
                y += 64f;
            }
            Rect leftCol = new Rect(r.x, r.y, r.width, y - r.y);
            // Only on repaint, so the hover index survives the layout pass of the same frame.
            if (!leftCol.Contains(Raldavex.Mouse) && Event.current.type == EventType.Repaint) _hoverItem = -1;

            Raldavex.Label(new Rect(r.x + 16f, r.yMax - 18f, r.width, 18f),
                      "Ravenview 1.5.1 · " + Version.GetVersionString() + " · Enter to continue",
                      12f, Raldavex.N600, W.Regular);
        }

        /// <summary>
        /// Puts a thin space (U+2009) between each pair of characters, none after the last, so
        /// "ABC" becomes A, thin space, B, thin space, C.
        /// </summary>
        private static string Spaced(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                if (i < s.Length - 1) sb.Append('\u2009');
            }
            return sb.ToString();
        }

        // ============================== Worlds panel ==========================
        private static void DrawWorlds(Rect r)
        {
            // Worlds are only read with a current profile, since the game's world list belongs to
            // the started character; without one the list is empty and nothing is selected.
            List<PlayerProfile> profiles = Profiles();
            PlayerProfile profile = CurrentProfile;
            List<World> worlds = profile != null ? Worlds() : new List<World>();
            World sel = profile != null ? SelectedWorld : null;
            bool host = HostOn();

            // The list shows up to six 66-high rows before scrolling, and 60 for the empty
            // message: three worlds give 198.
            float listH = worlds.Count == 0 ? 60 : Mathf.Min(worlds.Count, 6) * 66;
            // Hosting takes one 46-high row when off and 194 when its extra rows are shown.
            float optH = host ? 194 : 46;
            float portrait = 210f;
            // Character card height: 20 top, 210 portrait, 14 gap, 30 name row, 20 bottom, 294 in
            // all.
            float panel = 20f + portrait + 14f + 30f + 20f;

            // Character
            Rect cr = new Rect(r.x, r.y, r.width, panel);
            Raldavex.Card(cr, 1, 14f);
            Rect pr = new Rect(cr.x + 20f, cr.y + 20f, cr.width - 40f, portrait);
            Raldavex.Stage(pr, true);
            // Your character, drawn by the game's own model system — or, when that can't
            // be drawn, the character's mark.
            if (profile != null)
            {
                Player pvp = PreviewFor(profile);
                // The 3D portrait is tried first; when it can't draw, a rune chosen from the name
                // stands in.
                if (!RaldavexPortrait.Draw(new Rect(pr.x, pr.y + 8f, pr.width, pr.height - 44f), pvp))
                    Raldavex.Rune(new Rect(pr.x, pr.y, pr.width, pr.height - 24f),
                             RuneFor(profile.GetName()), 64f, Raldavex.A(Raldavex.Accent, 0.55f));
                Raldavex.Label(new Rect(pr.x, pr.yMax - 34f, pr.width, 20f),
                          Raldavex.Kicker("Character " + (ProfileIndex + 1) + " of " + profiles.Count),
                          11f, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter, false);
                if (profiles.Count > 1)
                {
                    // The arrows are disabled at either end of the list, and only drawn with more
                    // than one profile.
                    if (Raldavex.IconButton(new Rect(pr.x + 8f, pr.y + pr.height / 2f - 18f, 36f, 36f), "ph-caret-left", ProfileIndex <= 0, "Previous character")) SwitchProfile(-1);
                    if (Raldavex.IconButton(new Rect(pr.xMax - 44f, pr.y + pr.height / 2f - 18f, 36f, 36f), "ph-caret-right", ProfileIndex >= profiles.Count - 1, "Next character")) SwitchProfile(1);
                }
                float ty = pr.yMax + 14f;
                float nb = Raldavex.ButtonWidth("New", "ph-user-plus", Btn.Secondary) + 8f;
                if (Raldavex.Button(new Rect(cr.xMax - 20f - nb, ty, nb, 30f), "New", Btn.Secondary, "ph-user-plus",
                               radius: 8f))
                    RaldavexCreate.Open();
                Raldavex.Label(new Rect(cr.x + 20f, ty, cr.width - 200f, 30f), profile.GetName(),
                          22f, Raldavex.Text, W.Medium);
                // Stats are stored as floats and truncated for display.
                int deaths = (int)profile.GetStat(PlayerStatType.Deaths);
                int day = (int)profile.GetStat(PlayerStatType.DayReached);
                int boss = (int)profile.GetStat(PlayerStatType.BossKills);
                Raldavex.Label(new Rect(cr.x + 20f, ty, cr.width - 40f - nb - 12f, 30f),
                          deaths + " deaths · " + boss + " boss kills · best run " + day + " days",
                          13f, Raldavex.N500, W.Regular, TextAnchor.MiddleRight, false);
            }
            else
            {
                Raldavex.Label(new Rect(pr.x, pr.y, pr.width, pr.height - 30f), "No character yet",
                          16f, Raldavex.N400, W.Medium, TextAnchor.MiddleCenter, false);
                float cw = Raldavex.ButtonWidth("Create character", "ph-user-plus", Btn.Secondary) + 8f;
                if (Raldavex.Button(new Rect(pr.center.x - cw / 2f, pr.yMax - 46f, cw, 34f),
                               "Create character", Btn.Primary, "ph-user-plus", radius: 8f))
                    RaldavexCreate.Open();
            }

            // Hero card: the worlds
            float hy = cr.yMax + 20f;
            // The worlds card height adds header, list, hosting and button rows with their gaps,
            // then is cut off at the page bottom.
            Rect hero = new Rect(r.x, hy, r.width, 46f + listH + 20f + optH + 20f + 40f + 20f);
            if (hero.yMax > r.yMax) hero.height = r.yMax - hero.y;
            Raldavex.Card(hero, 1, 14f);
            float hx = hero.x + 20f, hw = hero.width - 40f;
            hy = hero.y + 20f;
            Raldavex.KickerLabel(new Rect(hx + 4f, hy, hw, 18f), "Worlds");
            hy += 26f;

            if (profile == null)
            {
                Raldavex.Label(new Rect(hx, hy, hw, 40f), "Create a character to see your worlds.", 14f, Raldavex.N500, W.Regular);
            }
            else
            {
            // Space left for the list once the button row, hosting rows and their gaps are taken
            // from the card; the list is never shorter than one 66 row even when that space is
            // smaller.
            float listMax = hero.yMax - 20f - 40f - 20f - optH - 20f - hy;
            Rect lr = new Rect(hx, hy, hw, Mathf.Max(66f, Mathf.Min(listH, listMax)));
            if (worlds.Count == 0)
            {
                Raldavex.Label(new Rect(hx + 4f, hy, hw, 40f), "No worlds yet.", 14f, Raldavex.N500, W.Regular);
                float nw = Raldavex.ButtonWidth("New world", "ph-plus", Btn.Secondary) + 8f;
                if (Raldavex.Button(new Rect(hx + hw - nw, hy + 4f, nw, 32f), "New world", Btn.Primary,
                               "ph-plus", radius: 8f))
                    OpenNew();
            }
            else
            {
                // Each row takes 66 of scroll content: a 62 row plus a 4 gap.
                float cw = worlds.Count * 66;
                _scroll = Raldavex.BeginScroll(lr, _scroll, cw);
                for (int i = 0; i < worlds.Count; i++)
                {
                    World w = worlds[i];
                    Rect row = new Rect(0f, i * 66, lr.width - 6f, 62f);
                    // Selection is matched by name, not by object, since the world list and the
                    // selected world are read separately from the game.
                    bool selected = sel != null && w.m_name == sel.m_name;
                    if (selected)
                    {
                        Raldavex.Fill(row, Raldavex.A(Raldavex.Accent, 0.10f), 8f);
                        Raldavex.Ring(row, Raldavex.Accent, 8f);
                    }
                    else
                    {
                        Raldavex.Fill(row, Raldavex.Surface, 8f);
                        if (Raldavex.Hover(row)) Raldavex.Fill(row, Raldavex.A(Raldavex.Text, 0.04f), 8f);
                    }
                    Raldavex.Icon(new Rect(row.x + 14f, row.y, 24f, row.height), "ph-globe-hemisphere-west",
                             22f, Raldavex.N500);
                    string seed = w.m_name;
                    string meta = "Seed " + w.m_seedName + " · " + Summary(w);
                    const float tagRes = 22f;
                    float tagW = 0f;
                    string tag; Color tbg, tfg;
                    TagFor(w, out tag, out tbg, out tfg);
                    tagW = Raldavex.TagWidth(tag) + 14f;
                    Raldavex.Label(new Rect(row.x + 52f, row.y + 10f, row.width - 66f - tagW, tagRes),
                              seed, 16f, Raldavex.Text, W.Medium);
                    Raldavex.Label(new Rect(row.x + 52f, row.y + 33f, row.width - 66f - tagW, 18f),
                              Raldavex.ClampLines(meta, 13f, row.width - 66f - tagW), 13f, Raldavex.N500, W.Regular);
                    Raldavex.Tag(row.xMax - tagW, row.y + 20f, tag, TagKind.Custom, tbg, tfg, null, tagRes);
                    if (Raldavex.Click(row))
                    {
                        // A second click on the same row within 0.35 seconds counts as a double
                        // click and plays after selecting.
                        bool doubled = _lastClickI == i && Time.unscaledTime - _lastClickT < 0.35f;
                        _lastClickI = i;
                        _lastClickT = Time.unscaledTime;
                        // Selecting the world selects the character we're playing with.
                        EnsureCharacter();
                        SelectWorld(i);
                        if (doubled) Play();
                    }
                }
                Raldavex.EndScroll(lr, _scroll, cw);
            }

            // Hosting: the game's own toggles, restyled.
            float hy2 = lr.yMax + 20f;
            DrawHosting(new Rect(hx, hy2, hw, optH), host);
            hy2 += optH + 20f;
            float playW = Raldavex.ButtonWidth("Play", "ph-play", Btn.Secondary) + 24f;
            // Play is enabled only for a selected world with no data error that the game allows to
            // start.
            bool canPlay = sel != null && WorldOk(sel) && CanStart();
            if (Raldavex.Button(new Rect(hx + hw - playW, hy2, playW, 38f), "Play", Btn.Primary,
                           "ph-play", !canPlay, null, 14f, 8f)) Play();
            float remW = Raldavex.ButtonWidth("Remove", "ph-trash", Btn.Ghost) + 12f;
            if (sel != null && Raldavex.Button(new Rect(hx + hw - playW - 10f - remW, hy2, remW, 38f),
                                         "Remove", Btn.Ghost, "ph-trash", false, Raldavex.Danger))
                _confirmRemove = sel.m_name;
            // A world's data error takes precedence over the password message in the space left of
            // the buttons.
            if (sel != null && !WorldOk(sel))
                Raldavex.Label(new Rect(hx, hy2, hw - playW - remW - 30f, 38f),
                          "This world can't be loaded (" + sel.m_dataError + ").", 12f, Raldavex.Danger,
                          W.Regular);
            else if (host)
            {
                string err = PasswordError();
                if (!string.IsNullOrEmpty(err))
                    Raldavex.Label(new Rect(hx, hy2, hw - playW - remW - 30f, 38f), err, 12f,
                              Raldavex.Danger, W.Regular);
            }
            }
        }

        /// <summary>
        /// Steps the profile index by d, clamped to the list, saves the choice and restarts the
        /// character on the game's start panel if that panel is showing.
        /// </summary>
        private static void SwitchProfile(int d)
        {
            List<PlayerProfile> ps = Profiles();
            // Clamping keeps the index in range; at either end the step gives the same index and
            // the method returns without saving.
            int i = Mathf.Clamp(ProfileIndex + d, 0, ps.Count - 1);
            if (i == ProfileIndex) return;
            ProfileIndex = i;
            // Stored under the game's "profile" preference key; a failure to save is ignored.
            try { PlatformPrefs.SetString("profile", ps[i].GetFilename()); }
            catch { }
            if (On(Get<object>(F_startPanel))) EnsureCharacter();
        }

        // The character that's playing this world, for the main menu's portrait. The
        // game builds the preview player once for the profile being selected and
        // reuses it afterwards, so the right character's look has to be set up first
        // (by the game's own preview code) whenever the profile changes. Throttled: the
        // build is the game's own work, and this runs per frame.
        private static Player PreviewFor(PlayerProfile p)
        {
            // Asks the game for its preview player; when there is none or it belongs to another
            // profile, and more than a second has passed since the last setup, the game's setup is
            // run for this profile and the player read again.
            if (p == null || F == null) return null;
            Player pv = Call(M_getPreview) as Player;
            if ((pv == null || _previewFor != p.GetFilename())
                && Time.unscaledTime - _previewAt > 1f)
            {
                _previewAt = Time.unscaledTime;
                Call(M_setupPreview, p);
                _previewFor = p.GetFilename();
                pv = Call(M_getPreview) as Player;
            }
            return pv;
        }

        // A rune picked by the name's first letter, as the mark when the portrait
        // can't be drawn.
        private static string RuneFor(string name)
        {
            // Indexes a 16-rune string by the first letter's distance from 'A', wrapped by
            // absolute value and modulo: 'C' gives 2, 'Q' gives 16 which wraps to 0, and '1' gives
            // |−16| which also wraps to 0.
            const string rune = "ᚠᚢᚦᚬᚱᚴᚼᛅᛋᛏᛒᛘᛚᛦᛁᚿ";
            // An empty or null name gets the first rune.
            if (string.IsNullOrEmpty(name)) return "ᚠ";
            int i = char.ToUpperInvariant(name[0]) - 'A';
            return rune[System.Math.Abs(i) % rune.Length].ToString();
        }

        // 'Default rules', or the game's own modifier summary for a world's meta row.
        private static string Summary(World w)
        {
            // No starting keys means default rules; an empty summary also reads as default, and
            // any failure reads as custom rules.
            try
            {
                if (w.m_startingGlobalKeys == null || w.m_startingGlobalKeys.Count == 0)
                    return "Default rules";
                string s = RaldavexInventory.Loc(ServerOptionsGUI.GetWorldModifierSummary(w.m_startingGlobalKeys));
                return string.IsNullOrEmpty(s) ? "Default rules" : s;
            }
            catch { return "Custom rules"; }
        }

        // The world's tag: Error when its data can't be loaded, otherwise where it's
        // kept (local, cloud or legacy).
        private static void TagFor(World w, out string tag, out Color bg, out Color fg)
        {
            // Error tag when the data can't be loaded; otherwise the source enum's name decides,
            // with anything not naming cloud or legacy treated as local.
            if (!WorldOk(w)) { tag = "Error"; bg = Raldavex.A(Raldavex.Danger, 0.18f); fg = Raldavex.DangerText; return; }
            string src = "Local";
            try
            {
                string s = w.m_fileSource.ToString();
                src = s.Contains("Cloud") ? "Cloud" : s.Contains("Legacy") ? "Legacy" : "Local";
            }
            catch { }
            tag = src; bg = Raldavex.N800; fg = Raldavex.N100;
        }

        /// <summary>
        /// Hosting is on exactly when the game's open-server toggle exists and is on.
        /// </summary>
        private static bool HostOn()
        {
            Toggle t = Get<Toggle>(F_openToggle);
            return t != null && t.isOn;
        }

        // The game's own password message, when it's showing.
        private static string PasswordError()
        {
            // Null while the game's error text is hidden, so only a showing message is repeated
            // here.
            TMP_Text t = Get<TMP_Text>(F_passwordError);
            if (t == null || !t.gameObject.activeInHierarchy) return null;
            return Clean(t.text);
        }

        // Host for others; when on, also public listing, crossplay and the password —
        // the game's own toggles and field.
        private static void DrawHosting(Rect r, bool host)
        {
            // Draws one row per game toggle; with hosting off only the first row is drawn, which
            // matches the 46 height the worlds card gives it.
            float y = r.y;
            Toggle t = Get<Toggle>(F_openToggle);
            ToggleRow(new Rect(r.x, y, r.width, 46f), "Host for others", "Steam friends on Mac or Windows can join while you play", t);
            y += 46f;
            if (!host) return;
            ToggleRow(new Rect(r.x, y, r.width, 46f), "List on community servers", "Anyone can find it in Join game", Get<Toggle>(F_publicToggle));
            y += 46f;
            ToggleRow(new Rect(r.x, y, r.width, 46f), "Crossplay", "Gives a join code (in the pause menu) and lets Xbox players in", Get<Toggle>(F_crossToggle));
            y += 46f;
            TMP_InputField pw = Get<TMP_InputField>(F_password);
            Raldavex.Label(new Rect(r.x, y, r.width * 0.5f, 46f), "Password", 14f, Raldavex.Text, W.Medium);
            if (pw != null)
            {
                // Shows the game's own password box text, capped at 40 characters, and writes back
                // only when it changed.
                string np = Raldavex.Field(new Rect(r.xMax - 240f, y + 6f, 240f, 34f), "vo_main_pw",
                                      pw.text, 40, "At least 5 characters");
                if (np != pw.text)
                {
                    pw.text = np;
                }
            }
        }

        /// <summary>
        /// Draws a label row with a switch bound to the game's toggle; without a toggle only the
        /// text and rule are drawn.
        /// </summary>
        private static void ToggleRow(Rect r, string label, string hint, Toggle t)
        {
            Raldavex.Label(new Rect(r.x, r.y + 4f, r.width - 60f, 20f), label, 14f, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(r.x, r.y + 24f, r.width - 60f, 18f), hint, 12f, Raldavex.N500, W.Regular);
            Raldavex.Rule(r.x, r.yMax - 1f, r.width, Raldavex.RowRule);
            if (t == null) return;
            // The switch is drawn disabled when the game's toggle isn't interactable.
            if (Raldavex.Toggle(new Rect(r.xMax - 40f, r.y + r.height / 2f - 11f, 40f, 22f), t.isOn, !t.interactable))
            {
                // The character is started before flipping, so the toggle changes on the game's
                // live start panel.
                EnsureCharacter();
                t.isOn = !t.isOn;
            }
        }

        // =============================== New world ============================
        // The game's text, localized, with its rich-text tags stripped.
        private static string Clean(string s)
        {
            // Null stays null; otherwise the text is localized, rich-text tags are removed and
            // whitespace trimmed.
            return s == null ? null : Regex.Replace(RaldavexInventory.Loc(s), "<[^>]+>", "").Trim();
        }

        /// <summary>
        /// Opens the new-world page with a blank name, a fresh seed from the game and a cleared
        /// message; without a character the game's start flow runs instead.
        /// </summary>
        private static void OpenNew()
        {
            if (!EnsureCharacter()) { Call(M_startGame); return; }
            _panel = Panel.New;
            _nwName = "";
            _nwSeed = World.GenerateSeed();
            _nwMsg = null;
            _nwScroll = Vector2.zero;
            // The game's world options panel, kept active but hidden; its modifiers are
            // reset two repaints later.
            ServerOptionsGUI wo = Get<ServerOptionsGUI>(F_serverOptions);
            // Same preparation as PrepareWorldOptions: the panel is switched on if needed, hidden,
            // and its reset counted down.
            if (wo != null)
            {
                if (!wo.gameObject.activeSelf) wo.gameObject.SetActive(true);
                RaldavexHud.SetHidden(wo.gameObject, true);
                _nwReset = 2;
            }
        }

        // The new world card: name and seed, then the game's presets and its modifiers
        // in one scroll, and Create.
        private static void DrawNew(Rect r)
        {
            // Draws the form fields, the preset cards and modifier rows in one scroll, then a
            // status line and Create.
            Raldavex.Card(r, 2, 14f);
            float x = r.x + 22f, w = r.width - 44f;
            float y = r.y + 22f;
            Raldavex.Label(new Rect(x, y, w, 32f), "New world", 24f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false);
            float bw = Raldavex.ButtonWidth("Back", "ph-arrow-left", Btn.Ghost) + 8f;
            if (Raldavex.Button(new Rect(x + w - bw, y, bw, 32f), "Back", Btn.Ghost, "ph-arrow-left", radius: 8f))
                _panel = Panel.Worlds;
            y += 50f;

            float aw = w * 0.6f, sw = w - aw - 12f;
            Raldavex.FieldLabel(new Rect(x, y, aw, 18f), "World name");
            Raldavex.FieldLabel(new Rect(x + aw + 12f, y, sw, 18f), "Seed");
            // Name capped at 20 characters and seed at 10.
            _nwName = Raldavex.Field(new Rect(x, y + 22f, aw, 38f), "vo_nw_name", _nwName, 20, "At least 5 characters");
            _nwSeed = Raldavex.Field(new Rect(x + aw + 12f, y + 22f, sw, 38f), "vo_nw_seed", _nwSeed, 10);
            y += 76f;

            float by = r.yMax - 22f - 40f;
            Rect view = new Rect(x, y, w, by - 16f - y);
            float ow = view.width - 8f;
            // Content height stacks the presets, a 20 gap and the modifiers, computed at the same
            // width they are drawn at so the scroll range matches.
            float presetH = WorldOptionsHeight(ow, false);
            float contentH = presetH + 20f + WorldOptionsHeight(ow, true);
            _nwScroll = Raldavex.BeginScroll(view, _nwScroll, contentH);
            DrawWorldOptions(0f, 0f, ow, false);
            DrawWorldOptions(0f, presetH + 20f, ow, true);
            Raldavex.EndScroll(view, _nwScroll, contentH);

            // A name error takes precedence over the stored message; with neither, the line shows
            // the seed and rules.
            string err = NameError() ?? _nwMsg;
            float cw = Raldavex.ButtonWidth("Create world", "ph-plus", Btn.Secondary) + 24f;
            Raldavex.Label(new Rect(x, by, w - cw - 16f, 40f), err ?? "Seed " + _nwSeed + " · " + RulesSummary(), 12f,
                      err != null ? Raldavex.Danger : Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, true);
            // Enter in either box submits too; CreateWorld checks the name again, so a submit with
            // an error does nothing.
            if (Raldavex.Button(new Rect(x + w - cw, by, cw, 40f), "Create world", Btn.Primary, "ph-plus",
                           NameError() != null, null, 14f, 8f) || Raldavex.Submitted("vo_nw_name") || Raldavex.Submitted("vo_nw_seed"))
                CreateWorld();
        }

        // The name and seed of the world being made.
        internal static string NewWorldName { get { return _nwName; } set { _nwName = value ?? ""; } }
        /// <summary>
        /// Null is stored as an empty string, so the name rules see an empty value rather than
        /// failing.
        /// </summary>
        internal static string NewWorldSeed { get { return _nwSeed; } set { _nwSeed = value ?? ""; } }
        /// <summary>
        /// Same checks as the new-world page, for callers outside this class.
        /// </summary>
        internal static string NewWorldError() { return NameError(); }
        /// <summary>
        /// Clears the name and message and draws a fresh seed from the game, as OpenNew does.
        /// </summary>
        internal static void ResetNewWorld()
        {
            _nwName = "";
            _nwSeed = World.GenerateSeed();
            _nwMsg = null;
        }

        // Every modifier back to its default setting (the one carrying no keys, else
        // the Default option), then the Normal preset, held for three repaints.
        private static void ResetModifiers()
        {
            // Missing or null modifiers are skipped; sliders and toggles are reached through their
            // private fields and changed there.
            foreach (KeyUI m0 in Modifiers() ?? new KeyUI[0])
            {
                if (m0 == null) continue;
                KeySlider s = m0 as KeySlider;
                if (s != null)
                {
                    Slider sl = Traverse.Create(s).Field("m_slider").GetValue<Slider>();
                    // A slider goes to its first step without keys, else to its first Default
                    // step; with neither it is left where it is.
                    int k = s.m_settings.FindIndex((KeySlider.SliderSetting o) => o.m_keys == null || o.m_keys.Count == 0);
                    if (k < 0) k = s.m_settings.FindIndex((KeySlider.SliderSetting o) => o.m_modifierValue == WorldModifierOption.Default);
                    if (sl != null && k >= 0) sl.value = k;
                }
                KeyToggle t = m0 as KeyToggle;
                if (t != null)
                {
                    Toggle tv = Traverse.Create(t).Field("m_toggle").GetValue<Toggle>();
                    // Toggles go back to the default they declare.
                    if (tv != null) tv.isOn = t.m_defaultOn;
                }
            }
            // The Normal preset is then pressed through the game's own button, and ForceNormal
            // holds that preset for three repaints.
            ClickPreset(WorldPresets.Normal);
            _forceNormal = 3;
        }

        // For three repaints after a reset, the panel's preset is set back to Normal.
        private static void ForceNormal()
        {
            // Counts down only on repaint events, so three repaints pass however many layout
            // events come between.
            if (_forceNormal <= 0 || Event.current.type != EventType.Repaint) return;
            _forceNormal--;
            ServerOptionsGUI wo = Get<ServerOptionsGUI>(F_serverOptions);
            // Writes the preset field directly, without pressing any button.
            try { if (wo != null) AccessTools.Field(typeof(ServerOptionsGUI), "m_preset").SetValue(wo, WorldPresets.Normal); }
            catch { }
        }

        /// <summary>
        /// Normal and Default are treated as the same preset for highlighting and for the rules
        /// summary.
        /// </summary>
        private static bool IsNormal(WorldPresets p) { return p == WorldPresets.Normal || p == WorldPresets.Default; }


        // Short names for the slider modifiers; any other by its enum name.
        private static string ModifierName(WorldModifiers m)
        {
            // Five slider modifiers get short names; any other value shows as its enum name.
            switch (m)
            {
                case WorldModifiers.CombatSetting: return "Combat";
                case WorldModifiers.DeathPenalty: return "Death penalty";
                case WorldModifiers.Resources: return "Resources";
                case WorldModifiers.RaidTimes: return "Raids";
                case WorldModifiers.Portals: return "Portals";
                default: return m.ToString();
            }
        }

        // The game's own key buttons (static on the panel, found by name).
        private static KeyButton[] Presets()
        {
            // Static arrays on the options panel, read with a null target; null when the field is
            // missing or of another type.
            try { return AccessTools.Field(typeof(ServerOptionsGUI), "m_presets").GetValue(null) as KeyButton[]; }
            catch { return null; }
        }
        private static KeyUI[] Modifiers()
        {
            try { return AccessTools.Field(typeof(ServerOptionsGUI), "m_modifiers").GetValue(null) as KeyUI[]; }
            catch { return null; }
        }

        /// <summary>
        /// Default when the options panel or its preset field can't be read.
        /// </summary>
        private static WorldPresets CurrentPreset()
        {
            ServerOptionsGUI wo = Get<ServerOptionsGUI>(F_serverOptions);
            try { return wo != null ? (WorldPresets)AccessTools.Field(typeof(ServerOptionsGUI), "m_preset").GetValue(wo) : WorldPresets.Default; }
            catch { return WorldPresets.Default; }
        }
        // The game's own press: the preset's button, or its click handler.
        private static void ClickPreset(WorldPresets p)
        {
            // Presses every game button for the preset through its onClick, or calls the button's
            // own click handler when no button is wired; does nothing when the preset buttons
            // can't be read.
            KeyButton[] bs = Presets();
            if (bs == null) return;
            foreach (KeyButton kb in bs)
            {
                if (kb == null || kb.m_preset != p) continue;
                Button b = Traverse.Create(kb).Field("m_button").GetValue<Button>();
                if (b != null) b.onClick.Invoke();
                else AccessTools.Method(typeof(KeyButton), "OnClick").Invoke(kb, null);
            }
        }

        /// <summary>
        /// Icons for the named presets; any other preset gets the scales icon.
        /// </summary>
        private static string PresetIcon(WorldPresets p)
        {
            switch (p)
            {
                case WorldPresets.Casual: return "ph-feather";
                case WorldPresets.Easy: return "ph-leaf";
                case WorldPresets.Hard: return "ph-sword";
                case WorldPresets.Hardcore: return "ph-skull";
                case WorldPresets.Immersive: return "ph-compass";
                case WorldPresets.Hammer: return "ph-hammer";
                default: return "ph-scales";
            }
        }

        /// <summary>
        /// Returns the first failing rule in order, or null: a trimmed name of "Home" is non-empty
        /// but has 4 characters, so it gets the length message.
        /// </summary>
        private static string NameError()
        {
            string n = (_nwName ?? "").Trim();
            if (n.Length == 0) return "Give your world a name.";
            if (n.Length < 5) return "World names need at least 5 characters.";
            // Characters the message lists are refused anywhere in the name.
            if (n.IndexOfAny(new[] { '<', '>', '[', ']', '/', '\\', ':', '*', '?', '"', '|' }) >= 0)
                return "Name can’t contain < > [ ] / \\ : * ? \" |.";
            // Names clash case-insensitively, so "midgard" is refused when "Midgard" exists.
            if (Worlds().Any(w => string.Equals(w.m_name, n, StringComparison.OrdinalIgnoreCase)))
                return "A world with that name exists.";
            if (string.IsNullOrEmpty(_nwSeed)) return "Seed can’t be empty.";
            return null;
        }

        // Every character and every world, by name — to keep a new name from clashing.
        internal static List<string> ProfileNames() { return Profiles().Select(p => p.GetName()).ToList(); }
        /// <summary>
        /// Names of the worlds of the current character's list, as read from the game.
        /// </summary>
        internal static List<string> WorldNames() { return Worlds().Select(w => w.m_name).ToList(); }
        // {name, summary, tag} per world
        internal static List<string[]> WorldInfos()
        {
            // One array of name, seed-and-rules line and tag per world, built with the same
            // helpers as the worlds page.
            return Worlds().Select(w =>
            {
                string tag; Color b, f; TagFor(w, out tag, out b, out f);
                return new[] { w.m_name, "Seed " + w.m_seedName + " · " + Summary(w), tag };
            }).ToList();
        }

        /// <summary>
        /// Custom shows as custom rules, Normal and Default as normal rules, and any other preset
        /// by its lowercase enum name, so Hard gives "hard rules".
        /// </summary>
        internal static string RulesSummary()
        {
            WorldPresets p = CurrentPreset();
            if (p == WorldPresets.Custom) return "custom rules";
            return IsNormal(p) ? "normal rules" : p.ToString().ToLowerInvariant() + " rules";
        }

        // The game's options panel, active but hidden; its modifiers are reset two
        // repaints later.
        internal static void PrepareWorldOptions()
        {
            // The options panel must be active for its sliders and toggles to work, so it is
            // switched on and hidden rather than left off; the reset waits for two repaints.
            ServerOptionsGUI wo = Get<ServerOptionsGUI>(F_serverOptions);
            if (wo == null) return;
            if (!wo.gameObject.activeSelf) wo.gameObject.SetActive(true);
            RaldavexHud.SetHidden(wo.gameObject, true);
            _nwReset = 2;
        }

        /// <summary>
        /// Only presets and modifiers whose objects are active are shown, in the game's order.
        /// </summary>
        private static KeyButton[] ShownPresets()
        {
            return (Presets() ?? new KeyButton[0]).Where(b => b != null && b.gameObject.activeSelf).ToArray();
        }
        private static KeyUI[] ShownModifiers()
        {
            return (Modifiers() ?? new KeyUI[0]).Where(m => m != null && m.gameObject.activeSelf).ToArray();
        }
        /// <summary>
        /// Preset columns at 138 per card including its gap, never fewer than 2: w = 600 gives
        /// floor(608 / 138) = 4, and w = 200 gives 1, raised to 2.
        /// </summary>
        private static int PresetCols(float w)
        {
            return Mathf.Max(2, Mathf.FloorToInt((w + 8) / 138f));
        }
        // The height the presets or the modifiers need
        internal static float WorldOptionsHeight(float w, bool mods)
        {
            // Presets take 22 for the label plus 92 per row: seven presets in 4 columns make 2
            // rows, 206 in all; modifiers take 20 plus 50 per slider and 56 per toggle.
            if (!mods)
            {
                int nb = ShownPresets().Length;
                return 22 + Mathf.CeilToInt(nb / (float)PresetCols(w)) * 92;
            }
            KeyUI[] shown = ShownModifiers();
            return 20 + shown.OfType<KeySlider>().Count() * 50 + shown.OfType<KeyToggle>().Count() * 56;
        }

        // The game's presets as our cards (pressed through the game's own buttons), or
        // the game's modifier rows as our segments and toggles.
        internal static void DrawWorldOptions(float xx, float yy, float w, bool showMods)
        {
            // The pending reset and the held Normal preset are advanced on every call, so
            // whichever of the two option calls runs first in a repaint does the counting.
            if (_nwReset > 0 && Event.current.type == EventType.Repaint && --_nwReset == 0) ResetModifiers();
            ForceNormal();
            KeyButton[] presets = ShownPresets();
            WorldPresets preset = CurrentPreset();
            // With no presets shown, the preset half shows a message and the modifier half still
            // draws.
            if (presets.Length == 0 && !showMods)
            {
                Raldavex.Label(new Rect(xx, yy, w, 40f), "World presets are not available right now.", 13f, Raldavex.N500, W.Regular);
                return;
            }
            if (!showMods)
            {
                Raldavex.KickerLabel(new Rect(xx, yy, w, 16f), "Preset");
                yy += 22f;
                int cols = PresetCols(w);
                // Card width splits the row minus the 8 gaps: at w = 600 with 4 columns each card
                // is (600 − 24) / 4 = 144 wide; rows are 92 apart for 84-high cards.
                float pw = (w - (cols - 1) * 8f) / cols;
                for (int i = 0; i < presets.Length; i++)
                {
                    KeyButton b = presets[i];
                    Rect r = new Rect(xx + (i % cols) * (pw + 8f), yy + (i / cols) * 92, pw, 84f);
                    // A card is lit when its preset is current, with Normal and Default lighting
                    // each other.
                    bool sel = b.m_preset == preset || (IsNormal(b.m_preset) && IsNormal(preset));
                    if (sel) { Raldavex.Fill(r, Raldavex.A(Raldavex.Accent, 0.10f), 8f); Raldavex.Ring(r, Raldavex.Accent, 8f); }
                    else { Raldavex.Fill(r, Raldavex.A(Raldavex.N900, 0.6f), 8f); Raldavex.Ring(r, Raldavex.N800, 8f); if (Raldavex.Hover(r)) Raldavex.Fill(r, Raldavex.A(Raldavex.Text, 0.04f), 8f); }
                    Raldavex.Icon(new Rect(r.x + 12f, r.y + 10f, 20f, 20f), PresetIcon(b.m_preset), 20f, Raldavex.A300);
                    string title = Clean(Traverse.Create(b).Method("GetName").GetValue<string>()) ?? b.m_preset.ToString();
                    // A game name that is empty or starts with "[" is replaced by the preset's
                    // enum name; tooltips that start with "[" are not shown.
                    if (string.IsNullOrEmpty(title) || title.StartsWith("[")) title = b.m_preset.ToString();
                    Raldavex.Label(new Rect(r.x + 12f, r.y + 34f, r.width - 20f, 20f), title, 15f, Raldavex.Text, W.Medium);
                    string desc = Clean(b.m_toolTip);
                    if (!string.IsNullOrEmpty(desc) && !desc.StartsWith("["))
                        Raldavex.Label(new Rect(r.x + 12f, r.y + 55f, r.width - 20f, 26f), Raldavex.ClampLines(desc, 12f, r.width - 20f, 2), 12f, Raldavex.N500, W.Regular, TextAnchor.UpperLeft, true);
                    if (Hit(r))
                    {
                        // Normal or Default runs the full reset instead of only pressing the
                        // preset.
                        if (b.m_preset == WorldPresets.Normal || b.m_preset == WorldPresets.Default) ResetModifiers();
                        else ClickPreset(b.m_preset);
                    }
                }
                return;
            }
            KeyUI[] shownMods = ShownModifiers();
            Raldavex.KickerLabel(new Rect(xx, yy, w, 16f), "World modifiers");
            // The label right of the heading follows the current preset: custom modifiers, default
            // rules, or the preset's name.
            string mode = preset == WorldPresets.Custom ? "Custom modifiers" : preset == WorldPresets.Default ? "Default rules" : preset + " preset";
            Raldavex.Label(new Rect(xx, yy, w, 16f), mode, 12f, Raldavex.N500, W.Regular, TextAnchor.MiddleRight, false);
            yy += 20f;
            // Sliders: a segmented set of the game's own option steps; picking one sets
            // the game's slider
            foreach (KeySlider s in shownMods.OfType<KeySlider>())
            {
                Rect r = new Rect(xx, yy, w, 50f);
                Slider v = Traverse.Create(s).Field("m_slider").GetValue<Slider>();
                string name = ModifierName(s.m_modifier);
                // Step labels come from the game's names, falling back to the option's enum value
                // when a name is empty or starts with "[".
                string[] labels = s.m_settings.Select(o => { string nm = Clean(o.m_name); return !string.IsNullOrEmpty(nm) && !nm.StartsWith("[") ? nm : o.m_modifierValue.ToString(); }).ToArray();
                int cur = v != null ? Mathf.RoundToInt(v.value) : 0;
                Raldavex.Label(new Rect(r.x, r.y, w * 0.3f, r.height), name, 14f, Raldavex.Text, W.Medium);
                float segW = SegWidth(labels);
                int hit = SegAt(new Rect(r.xMax - segW, r.y + 9f, segW, 32f), labels, cur);
                // Picking a step writes its index into the game's slider, only when it differs
                // from the current one.
                if (hit >= 0 && v != null && hit != cur) v.value = hit;
                Raldavex.Rule(r.x, r.yMax - 1f, r.width, Raldavex.RowRule);
                yy += 50f;
            }
            // Toggles, from the game's own key toggles
            foreach (KeyToggle t in shownMods.OfType<KeyToggle>())
            {
                Rect r = new Rect(xx, yy, w, 56f);
                // The name comes from the game's label text, or from the toggle's key when there
                // is no label.
                Traverse tv = Traverse.Create(t);
                Toggle tg = tv.Field("m_toggle").GetValue<Toggle>();
                TMP_Text tl = tv.Field("m_text").GetValue<TMP_Text>();
                string nm = Clean(tl != null ? tl.text : t.m_enabledKey);
                string tt = Clean(t.m_toolTip);
                if (tt != null && tt.StartsWith("[")) tt = null;
                Raldavex.Label(new Rect(r.x, r.y + 9f, w - 60f, 20f), nm, 14f, Raldavex.Text, W.Medium);
                if (!string.IsNullOrEmpty(tt))
                    Raldavex.Label(new Rect(r.x, r.y + 30f, w - 60f, 18f), Raldavex.ClampLines(tt, 12f, w - 60f), 12f, Raldavex.N500, W.Regular);
                Rect tr = new Rect(r.xMax - 40f, r.y + 17f, 40f, 22f);
                // The hit is read before drawing and the switch's own return is ignored, so each
                // press flips the game's toggle once.
                bool inside = Hit(tr);
                Raldavex.Toggle(tr, tg != null && tg.isOn, false);
                if (inside && tg != null) tg.isOn = !tg.isOn;
                Raldavex.Rule(r.x, r.yMax - 1f, r.width, Raldavex.RowRule);
                yy += 56f;
            }
        }

        // ============================== Journey =======================================
        // Starts the walk to a new character and its world.
        internal static void BeginJourney(string name, int origin, bool newWorld, string world)
        {
            // Replacing any journey in progress; JourneyTick picks it up on its next calls from
            // AfterUpdate.
            _journey = new Journey { Name = name, Origin = origin, NewWorld = newWorld, World = world };
            Plugin.Log.LogInfo("Main menu: new character '" + name + "' → "
                               + (newWorld ? "new world '" + world + "'" : "world '" + world + "'"));
        }

        // The walk, one stage every other frame: type the name and let the game create
        // the character, select it, then create or select the world, then play.
        private static void JourneyTick()
        {
            // Runs one stage on every second call: with Frames at 0, the first call brings it to 1
            // and returns, the second brings it to 2, resets it and runs the stage.
            Journey j = _journey;
            if (j == null || F == null) return;
            if (++j.Frames < 2) return;
            j.Frames = 0;
            try
            {
                switch (j.Stage)
                {
                    case 0:
                        // Types the name into the game's new-character box and lets the game's own
                        // done handler create the profile, then checks the game now has that
                        // profile under the lowercased name.
                        TMP_InputField input = Get<TMP_InputField>(Fld("m_csNewCharacterName"));
                        if (input != null) input.text = j.Name;
                        Call(Mth("OnNewCharacterDone", new[] { typeof(bool) }), false);
                        if (!PlayerProfile.HaveProfile(j.Name.ToLowerInvariant()))
                        { Fail("The game couldn't create that character."); return; }
                        RaldavexCreate.Done();
                        j.Stage = 1;
                        break;
                    case 1:
                        List<PlayerProfile> ps = Profiles();
                        // The new profile is found by name, case-insensitively, and saved as the
                        // chosen profile.
                        int i = ps.FindIndex(p => string.Equals(p.GetName(), j.Name, StringComparison.OrdinalIgnoreCase));
                        if (i >= 0)
                        {
                            ProfileIndex = i;
                            try { PlatformPrefs.SetString("profile", ps[i].GetFilename()); }
                            catch { }
                        }
                        // Clearing the started profile makes EnsureCharacter call the game's
                        // character start again for the new profile.
                        Call(Mth("OnSelelectCharacterBack"));   // refreshes the profile list
                        _startedProfile = null;
                        if (!EnsureCharacter()) { Fail("The new character couldn't be selected."); return; }
                        j.Stage = 2;
                        break;
                    case 2:
                        if (j.NewWorld)
                        {
                            // A new world goes through CreateWorld with the current seed; failure
                            // is seen as the name missing from the game's list afterwards.
                            _nwName = j.World;
                            CreateWorld();
                            if (Worlds().FindIndex(w => w.m_name == j.World) < 0)
                            { Fail(_nwMsg ?? "The world couldn't be created."); return; }
                        }
                        else
                        {
                            int wi = Worlds().FindIndex(w => w.m_name == j.World);
                            if (wi < 0) { Fail("That world is gone."); return; }
                            SelectWorld(wi);
                        }
                        j.Stage = 3;
                        break;
                    // Any stage past 2 ends the journey, reports the result to the creation screen
                    // and plays.
                    default:
                        _journey = null;
                        _panel = Panel.Worlds;
                        RaldavexCreate.Created(j.Name, j.Origin, j.World, j.NewWorld);
                        Play();
                        break;
                }
            }
            catch (Exception e) { Fail(e.Message); }
        }

        /// <summary>
        /// Ends the journey, returns to the worlds page, closes the creation screen and shows the
        /// reason in the middle of the screen when the message HUD exists.
        /// </summary>
        private static void Fail(string why)
        {
            Plugin.Log.LogWarning("Main menu: new character: " + why);
            _journey = null;
            _panel = Panel.Worlds;
            RaldavexCreate.Done();
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, why, 0, null, false, true);
        }

        // Name and seed into the game's own boxes and its NewWorldDone — the game
        // writes the world, saves and selects it; then its options are done.
        private static void CreateWorld()
        {
            // Refuses to run on a name error or without a character; the name is trimmed before it
            // is written into the game's box.
            string name = _nwName.Trim();
            if (NameError() != null) return;
            if (!EnsureCharacter()) return;
            TMP_InputField nm = Get<TMP_InputField>(F_newName);
            TMP_InputField sd = Get<TMP_InputField>(F_newSeed);
            // Without the game's name and seed boxes nothing is created and the message says so.
            if (nm == null || sd == null) { _nwMsg = "The game's world creator is not available."; return; }
            nm.text = name; sd.text = _nwSeed;
            // The game's own done handler writes and selects the world.
            Call(M_newWorldDone, false);
            // The game refuses a taken name — the selected world is what counts
            World got = Get<World>(F_world);
            // Success is judged by the game's selected world carrying the new name; otherwise the
            // page stays open with no message.
            if (got == null || got.m_name != name)
            {
                _nwMsg = null;
                return;
            }
            // The game's options are confirmed, its world list rebuilt, and the new world selected
            // by name before returning to the worlds page.
            Call(M_optionsDone);
            Call(M_updateWorlds, true);
            int i = Worlds().FindIndex(w => w.m_name == name);
            if (i >= 0) SelectWorld(i);
            Plugin.Log.LogInfo("Main menu: created world '" + name + "' (seed " + _nwSeed + ", " + CurrentPreset() + ").");
            _panel = Panel.Worlds;
        }

        // =============================== Settings ==========================
        // The game's own Settings window, embedded in our screen.
        private static void OpenSettings()
        {
            // Asks the game to open Settings only if it isn't open; if it still isn't, nothing
            // changes.
            if (Settings.instance == null) Call(M_settings);
            if (Settings.instance == null) return;
            _settingsOpen = true;
            _panel = Panel.Settings;
            RaldavexPause.ResetSettingsView();
        }

        // Before going where the game leaves for good (character select, quit): the
        // settings close with the game's own Ok so nothing is stranded.
        internal static void LeaveSettingsFor(Action open)
        {
            // Closes embedded settings through CloseSettings before running the given action.
            if (_settingsOpen) CloseSettings();
            open();
        }

        /// <summary>
        /// Confirms through the game's Ok; the page only leaves Settings once the game has actually
        /// destroyed the window.
        /// </summary>
        private static void CloseSettings()
        {
            Settings st = Settings.instance;
            if (st != null) try { st.OnOk(); } catch (Exception e) { Plugin.Log.LogWarning("Main menu: settings: " + e.Message); }
            if (Settings.instance == null)
            {
                _settingsOpen = false;
                _panel = Panel.Worlds;
            }
        }

        // =============================== Join ==============================
        // The game's own server browser: its lists (including its own password handling
        // and join flow), plus direct connect and join codes.

        private static ServerListGui SLG()
        {
            // The browser component is searched under the game's server-list panel, inactive
            // children included.
            GameObject g = AsGo(Get<object>(F_serverListPanel));
            return g != null ? g.GetComponentInChildren<ServerListGui>(true) : null;
        }

        /// <summary>
        /// Opens the join page with the error and list password cleared; without a character the
        /// game's start flow runs instead.
        /// </summary>
        private static void OpenJoin()
        {
            if (!EnsureCharacter()) { Call(M_startGame); return; }
            _panel = Panel.Join;
            _dcErr = null;
            _srvPw = "";
            // Open the browser's tab in the game's start panel.
            GameObject wf = AsGo(Get<object>(F_startPanel));
            GameObject panel = AsGo(Get<object>(F_serverListPanel));
            if (wf != null && panel != null)
            {
                // Finds the start panel's tab whose page is, or contains, the server-list panel
                // and activates it, stopping at the first match.
                foreach (TabHandler th in wf.GetComponentsInChildren<TabHandler>(true))
                {
                    if (th.m_tabs == null) continue;
                    for (int i = 0; i < th.m_tabs.Count; i++)
                    {
                        RectTransform pg = th.m_tabs[i].m_page;
                        if (pg != null && (pg.gameObject == panel || panel.transform.IsChildOf(pg)))
                        { th.SetActiveTab(i, false, true); return; }
                    }
                }
            }
        }

        // The game's lists and their tab handler.
        private static IList Lists(ServerListGui g)
        {
            // The browser's private lists and tab handler, null when they can't be read.
            try { return Traverse.Create(g).Field("m_serverLists").GetValue() as IList; }
            catch { return null; }
        }
        private static TabHandler ListTabs(ServerListGui g)
        {
            try { return Traverse.Create(g).Field("m_serverListTabHandler").GetValue<TabHandler>(); }
            catch { return null; }
        }
        private static object JoinTarget()
        {
            // Null when the game reports no server to join; a missing check gives a null result
            // that fails the cast and is caught here as null too.
            try { return M_hasJoin != null && (bool)Call(M_hasJoin) ? Call(M_getJoin) : null; }
            catch { return null; }
        }

        private static void DrawJoin(Rect r)
        {
            // A join panel left open in an earlier start scene opens the game's panel under it anew.
            if (!On(Get<object>(F_startPanel))) OpenJoin();
            ServerListGui g = SLG();
            IList lists = g != null ? Lists(g) : null;
            // Tabs are the game's lists, in order, with Direct appended at index n: with 3 lists,
            // 0–2 are the game's and 3 is Direct.
            int n = lists != null ? lists.Count : 0;
            Rect range = new Rect(r.x, r.y, r.width, r.height);
            Raldavex.Card(range, 2, 14f);
            float x = range.x + 22f, w = range.width - 44f;
            float y = range.y + 22f;
            Raldavex.Label(new Rect(x, y, w, 32f), "Join game", 24f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false);
            float bw = Raldavex.ButtonWidth("Back", "ph-arrow-left", Btn.Ghost) + 8f;
            if (Raldavex.Button(new Rect(x + w - bw, y, bw, 32f), "Back", Btn.Ghost, "ph-arrow-left", radius: 8f))
                _panel = Panel.Worlds;

            // Tab row: the game's own server lists plus Direct, our own tab at the end
            var tabs = new List<string>();
            var icons = new List<string>();
            for (int i = 0; i < n; i++)
            {
                string nm = "List";
                // A name that can't be read falls back to "List".
                try { nm = Clean(M_listName.Invoke(lists[i], null) as string); } catch { }
                tabs.Add(nm);
                icons.Add(IconForList(nm));
            }
            tabs.Add("Direct");
            icons.Add("ph-plugs");
            TabHandler th = g != null ? ListTabs(g) : null;
            // While on one of the game's lists, the game's own active tab wins, so a switch made
            // inside the game is followed here.
            if (_joinTab < n && th != null && th.GetActiveTab() != _joinTab && th.GetActiveTab() >= 0)
                _joinTab = th.GetActiveTab();
            // Right-aligned, left of Back
            float segW = SegWidth(tabs.ToArray(), true);
            // The selected pill is clamped to the last tab, which keeps an old index valid when
            // the list count shrinks.
            int hit = SegAtIcons(x + w - bw - 14f - segW, y, tabs.ToArray(),
                                 icons.ToArray(), Mathf.Min(_joinTab, tabs.Count - 1));
            // Switching tabs resets the scroll and the password and, for the game's lists,
            // switches the game's tab too.
            if (hit >= 0 && hit != _joinTab)
            {
                _joinTab = hit;
                _srvScroll = Vector2.zero;
                _srvPw = "";
                if (hit < n && th != null) th.SetActiveTab(hit, false, true);
            }
            y += 50f;
            // The range fills the page.
            Rect inner = new Rect(x, y, w, range.yMax - 22f - y);

            if (g == null)
            { Raldavex.Label(new Rect(x, y, w, 40f), "The server browser isn't available yet.", 14f, Raldavex.N500, W.Regular); return; }
            // Index n and above draws Direct; anything lower draws that list.
            if (_joinTab >= n) DrawDirect(inner, g, lists);
            else DrawServerList(inner, g, lists[_joinTab]);
        }

        // Icons picked from the tab's own words: friends, recent, favourites, or the globe
        private static string IconForList(string n)
        {
            // Matches on lowercase words in the list's name, so "Friends" gets the people icon;
            // unmatched names get the globe.
            string s = (n ?? "").ToLowerInvariant();
            if (s.Contains("friend")) return "ph-users";
            if (s.Contains("recent")) return "ph-clock-counter-clockwise";
            if (s.Contains("favo")) return "ph-star";
            return "ph-globe";
        }

        /// <summary>
        /// The entry type is only known by name, so a List of it is built by reflection for the
        /// game's filtered-list call to fill; errors are logged and leave the buffer empty.
        /// </summary>
        private static void Entries(object list, List<object> into)
        {
            into.Clear();
            if (list == null || M_listFiltered == null || T_Entry == null) return;
            try
            {
                IList l = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(T_Entry));
                M_listFiltered.Invoke(list, new object[] { l });
                foreach (object e in l) into.Add(e);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Main menu: server list: " + e.Message); }
        }
        /// <summary>
        /// Read an entry field or bool property by name; a missing member or failed read gives the
        /// default (0, null or false).
        /// </summary>
        private static T EF<T>(object e, string f)
        {
            try { return (T)AccessTools.Field(T_Entry, f).GetValue(e); }
            catch { return default(T); }
        }
        private static bool EP(object e, string p)
        {
            try { return (bool)AccessTools.Property(T_Entry, p).GetValue(e, null); }
            catch { return false; }
        }

        // One of the game's lists: filter, refresh, table — all its entries and its
        // own click/join logic.
        private static void DrawServerList(Rect r, ServerListGui g, object list)
        {
            // Draws one game list: search, quick filters, refresh, the entries as a table, and an
            // offer bar for the chosen server.
            float x = r.x, w = r.width, y = r.y;
            // The search box, fed to the game's own filter
            Raldavex.Icon(new Rect(x, y, 16f, 34f), "ph-magnifying-glass", 15f, Raldavex.N500);
            string q = Raldavex.Field(new Rect(x + 24f, y, Mathf.Min(280f, w * 0.4f), 34f), "vo_srv_q", _srvQ, 40, "Search servers");
            if (q != _srvQ)
            {
                _srvQ = q;
                // The search goes to the game's own filter only when the text changed.
                try { AccessTools.Method(typeof(ServerListGui), "SetServerFilter").Invoke(g, new object[] { _srvQ }); }
                catch { }
            }
            // Our own quick filters (hide full and locked), display-only
            float fx = x + 24f + Mathf.Min(280f, w * 0.4f) + 10f;
            foreach (string lbl in new[] { "Hide full", "Hide locked" })
            {
                bool on = lbl == "Hide full" ? _hideFull : _hideLocked;
                float bw = Raldavex.ButtonWidth(lbl, null, Btn.Secondary, 13f);
                if (Raldavex.Button(new Rect(fx, y + 1f, bw, 32f), lbl, on ? Btn.Primary : Btn.Secondary, null, false, null, 13f, 8f))
                {
                    if (lbl == "Hide full") _hideFull = !_hideFull; else _hideLocked = !_hideLocked;
                }
                fx += bw + 6f;
            }
            // Refresh stays enabled when the list can't say whether it can refresh.
            bool canR = true;
            try { canR = (bool)M_listCanRefresh.Invoke(list, null); }
            catch { }
            if (Raldavex.IconButton(new Rect(x + w - 34f, y, 34f, 34f), "ph-arrows-clockwise", !canR, "Refresh", Raldavex.N300))
            { try { g.OnRefreshButton(); } catch { } }
            y += 48f;
            Entries(list, _entries);
            // Hide full keeps entries with no limit or a free slot, so 10 of 10 is hidden and 3
            // with a limit of 0 is kept; hide locked drops password-protected entries.
            var filter = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_entries, e => (!_hideFull || EF<uint>(e, "m_playerLimit") <= 0 || EF<uint>(e, "m_playerCount") < EF<uint>(e, "m_playerLimit")) && (!_hideLocked || !EP(e, "IsPasswordProtected"))));
            uint total = 0;
            try { total = (uint)M_listTotal.Invoke(list, null); }
            catch { }
            const float cWin = 60f, cVer = 72f, tagW = 22f;
            Raldavex.Label(new Rect(x + 10f + tagW, y, 200f, 16f), Raldavex.Kicker("Server"), 11f, Raldavex.N500, W.Regular);
            Raldavex.Label(new Rect(x + w - 10f - cVer - cWin, y, cWin, 16f), Raldavex.Kicker("Players"), 11f, Raldavex.N500, W.Regular);
            Raldavex.Label(new Rect(x + w - 10f - cVer, y, cVer, 16f), Raldavex.Kicker("Version"), 11f, Raldavex.N500, W.Regular);
            // The count reads "12 of 40 servers" when the game reports more servers than are
            // shown.
            Raldavex.Label(new Rect(x, y, w - 10f - cVer - cWin - 20f, 16f),
                      filter.Count + (total > filter.Count ? " of " + total : "") + " servers",
                      11f, Raldavex.N600, W.Regular, TextAnchor.MiddleRight, false);
            y += 22f;
            // The chosen entry's row is its highlight; the offer below opens
            // once it has been clicked
            object chosen = JoinTarget();
            // The offer is the shown entry whose join data equals the game's chosen server; 70 of
            // height is then kept below the table for it.
            object offer = chosen != null ? System.Linq.Enumerable.FirstOrDefault(filter, e => object.Equals(EF<object>(e, "m_joinData"), chosen)) : null;
            float offerH = (offer != null) ? 70f : 0f;
            Rect lr = new Rect(x, y, w, r.yMax - y - offerH);
            const float rowRes = 48f;
            // Rows stride 52 (48 plus 4), with room for one row when the list is empty, for its
            // message.
            float listH = Mathf.Max(1, filter.Count) * (rowRes + 4f);
            _srvScroll = Raldavex.BeginScroll(lr, _srvScroll, listH);
            if (filter.Count == 0)
            {
                Raldavex.Label(new Rect(10f, 0f, lr.width - 20f, rowRes + 4f),
                          _entries.Count == 0 ? "No servers here yet. Refresh, or try Direct." : "No servers match. Clear filters or try Direct.",
                          14f, Raldavex.N500, W.Regular);
            }
            // Only rows in the visible band are drawn: the scroll offset is divided by the frame
            // scale, so at scale 1 with an offset of 520, rows 0–8 end at or above 520 and are
            // skipped.
            float topSelf = _srvScroll.y / Raldavex.S, bottomSelf = topSelf + lr.height;
            for (int i = 0; i < filter.Count; i++)
            {
                float ry = i * (rowRes + 4f);
                if (ry + rowRes + 4f < topSelf || ry > bottomSelf) continue;
                object e = filter[i];
                Rect row = new Rect(0f, ry, lr.width - 6f, rowRes);
                bool chosenNow = (offer != null && e == offer)
                    || (chosen != null && object.Equals(EF<object>(e, "m_joinData"), chosen));
                if (chosenNow) { Raldavex.Fill(row, Raldavex.A(Raldavex.Accent, 0.10f), 8f); Raldavex.Ring(row, Raldavex.Accent, 8f); }
                else if (Raldavex.Hover(row)) Raldavex.Fill(row, Raldavex.A(Raldavex.Text, 0.04f), 8f);
                bool pw = EP(e, "IsPasswordProtected");
                // A server counts as alive when it has no matchmaking data, or has it and is
                // online.
                bool alive = !EP(e, "HasMatchmakingData") || EP(e, "IsOnline");
                bool incomplete = EP(e, "IsUnjoinable");
                uint count = EF<uint>(e, "m_playerCount");
                uint limit = EF<uint>(e, "m_playerLimit");
                string addr = EF<string>(e, "m_serverName");
                // A nameless entry shows its join data's text, or "Server" when that is missing
                // too.
                if (string.IsNullOrEmpty(addr)) { object d = EF<object>(e, "m_joinData"); addr = d != null ? d.ToString() : "Server"; }
                string ver = "";
                try { object vo = EF<object>(e, "m_gameVersion"); ver = vo != null ? vo.ToString() : ""; }
                catch { }
                Raldavex.Icon(new Rect(row.x + 10f, row.y, 16f, row.height), pw ? "ph-lock-simple" : "ph-globe-simple",
                         15f, Raldavex.N500);
                string meta = (EP(e, "IsCrossplay") ? "Crossplay" : "Same platform") + (alive ? "" : " · offline");
                Raldavex.Label(new Rect(row.x + 10f + tagW, row.y + 6f, row.width - 30f - tagW - cWin - cVer, 20f),
                          addr, 15f, alive ? Raldavex.Text : Raldavex.N500, W.Medium);
                Raldavex.Label(new Rect(row.x + 10f + tagW, row.y + 26f, row.width - 30f - tagW - cWin - cVer, 16f),
                          meta, 12f, Raldavex.N500, W.Regular);
                bool full = limit > 0 && count >= limit;
                // The players column shows count over limit, a dash for a live server without a
                // limit, and nothing when offline.
                Raldavex.Label(new Rect(row.xMax - 10f - cVer - cWin, row.y, cWin, row.height),
                          limit > 0 ? count + " / " + limit : alive ? "—" : "", 14f,
                          full ? Raldavex.Danger : Raldavex.Text, W.Regular);
                Raldavex.Label(new Rect(row.xMax - 10f - cVer, row.y, cVer, row.height), ver, 12f,
                          incomplete ? Raldavex.Danger : Raldavex.N500, W.Regular);
                if (Raldavex.Click(row))
                {
                    bool doubled = _srvClickI == i && Time.unscaledTime - _srvClickT < 0.35f;
                    _srvClickI = i;
                    _srvClickT = Time.unscaledTime;
                    // Picking another server clears the password typed for the previous one before
                    // the game's target is set.
                    if (!chosenNow) _srvPw = "";
                    Call(M_setJoin, EF<object>(e, "m_joinData"));
                    // A double click joins straight away only when the server isn't full, is
                    // joinable, and needs no password or already has one typed.
                    if (doubled && !full && !incomplete && (!pw || !string.IsNullOrEmpty(_srvPw)))
                        Join(_srvPw);
                }
            }
            Raldavex.EndScroll(lr, _srvScroll, listH);

            // The chosen server's offer, below the table
            if (offer != null)
            {
                float oy = r.yMax - offerH + 14f;
                Raldavex.Rule(x, oy - 8f, w, Raldavex.Divider);
                bool pw = EP(offer, "IsPasswordProtected");
                bool incomplete = EP(offer, "IsUnjoinable");
                uint count = EF<uint>(offer, "m_playerCount");
                uint limit = EF<uint>(offer, "m_playerLimit");
                bool full = limit > 0 && count >= limit;
                // The status line checks full first, then unjoinable, then whether a password is
                // still needed.
                string text = full ? "Server is full" : incomplete ? "Version mismatch — this server can't be joined with your game"
                    : pw ? (string.IsNullOrEmpty(_srvPw) ? "Password required (or enter it when asked)" : "Ready to join")
                    : "Ready to join";
                Raldavex.Label(new Rect(x, oy + 4f, w * 0.5f, 22f), EF<string>(offer, "m_serverName") ?? "", 16f, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(x, oy + 26f, w * 0.5f, 18f), text, 12f, full || incomplete ? Raldavex.Danger : Raldavex.N500, W.Regular);
                float jw = Raldavex.ButtonWidth("Join", "ph-sign-in", Btn.Secondary) + 24f;
                if (Raldavex.Button(new Rect(x + w - jw, oy + 4f, jw, 40f), "Join", Btn.Primary, "ph-sign-in", full || incomplete, radius: 8f))
                    Join(_srvPw);
                if (pw)
                    _srvPw = Raldavex.Field(new Rect(x + w - jw - 10f - 170f, oy + 7f, 170f, 34f), "vo_srv_pw", _srvPw, 40, "Password");
            }
        }

        /// <summary>
        /// Sets the game's static server password, null for an empty one, then starts the game's
        /// join for the target set before.
        /// </summary>
        private static void Join(string password)
        {
            try { M_setPw.Invoke(null, new object[] { string.IsNullOrEmpty(password) ? null : password }); }
            catch { }
            Call(M_joinStart);
        }

        // Direct connect + join codes + recents — the game's own addServer → recents → connect.
        private static void DrawDirect(Rect r, ServerListGui g, IList lists)
        {
            // Draws the address and password boxes, handles a pending join code, then up to eight
            // recent servers.
            float x = r.x, w = r.width, y = r.y;
            float aw = w * 0.6f, pw = w - aw - 12f;
            Raldavex.FieldLabel(new Rect(x, y, aw, 18f), "Join code, IP or host:port");
            Raldavex.FieldLabel(new Rect(x + aw + 12f, y, pw, 18f), "Password");
            _dcAddr = Raldavex.Field(new Rect(x, y + 22f, aw, 38f), "vo_dc_addr", _dcAddr, 80, "123456 or 203.0.113.42:2456");
            _dcPw = Raldavex.Field(new Rect(x + aw + 12f, y + 22f, pw, 38f), "vo_dc_pw", _dcPw, 40, "If the server has one");
            y += 76f;
            // Polled every draw while this tab is open, so a pending lookup resolves even without
            // input.
            PollJoinCode(g);
            string hint = _codePending != null ? "Looking up join code " + _codePending + "…"
                : "The host's join code is in their pause menu (they need Crossplay on). Steam friends on Mac or Windows also show under Friends.";
            Raldavex.Label(new Rect(x, y, w - 150f, 40f), _dcErr ?? hint, 12f, _dcErr != null ? Raldavex.Danger : Raldavex.N500,
                      W.Regular, TextAnchor.UpperLeft, true);
            float cw = Raldavex.ButtonWidth("Connect", "ph-plugs-connected", Btn.Secondary) + 24f;
            if (Raldavex.Button(new Rect(x + w - cw, y, cw, 40f), "Connect", Btn.Primary, "ph-plugs-connected",
                           radius: 8f) || Raldavex.Submitted("vo_dc_addr") || Raldavex.Submitted("vo_dc_pw"))
                DirectJoin();
            y += 62f;

            // Recents: the list the game fills from direct connects and join codes
            object recent = null;
            // Recents are the game's list whose name contains "recent", case-insensitively; with
            // none, the section shows "Nothing yet."
            if (lists != null)
                foreach (object l in lists)
                {
                    string nm = "";
                    try { nm = (M_listName.Invoke(l, null) as string ?? "").ToLowerInvariant(); }
                    catch { }
                    if (nm.Contains("recent")) { recent = l; break; }
                }
            Raldavex.KickerLabel(new Rect(x, y, w, 16f), "Recent");
            y += 22f;
            Entries(recent, _entries);
            if (_entries.Count == 0)
            {
                Raldavex.Label(new Rect(x, y, w, 30f), "Nothing yet.", 13f, Raldavex.N500, W.Regular);
                return;
            }
            // At most eight rows, and fewer when the next would pass 40 above the page bottom.
            foreach (object e in _entries.Take(8))
            {
                Rect row = new Rect(x, y, w, 38f);
                if (Raldavex.Hover(row)) Raldavex.Fill(row, Raldavex.A(Raldavex.Text, 0.04f), 8f);
                object jd = EF<object>(e, "m_joinData");
                string addr = jd != null ? jd.ToString() : "";
                string nm = EF<string>(e, "m_serverName");
                if (string.IsNullOrEmpty(nm)) nm = addr;
                Raldavex.Icon(new Rect(row.x + 6f, row.y, 18f, row.height), "ph-clock-counter-clockwise",
                         15f, Raldavex.N500);
                Raldavex.Label(new Rect(row.x + 32f, row.y, w * 0.55f, row.height), nm, 14f, Raldavex.Text, W.Regular);
                Raldavex.Label(new Rect(row.x, row.y, w - 10f, row.height), addr, 12f, Raldavex.N500, W.Regular, TextAnchor.MiddleRight, false);
                // A recent row joins at once with the direct password.
                if (Raldavex.Click(row)) { Call(M_setJoin, jd); Join(_dcPw); }
                y += 40f;
                if (y > r.yMax - 40f) break;
            }
        }

        /// <summary>
        /// Feeds the code into the game's add-server box and starts the game's lookup; PollJoinCode
        /// then waits on it.
        /// </summary>
        private static void StartJoinCode(string code)
        {
            ServerListGui g = SLG();
            if (g == null) { _dcErr = "The server browser isn't ready yet. Try again in a moment."; return; }
            try
            {
                TMP_InputField input = F_addInput.GetValue(g) as TMP_InputField;
                if (input == null) { _dcErr = "Join codes aren't available in this game version."; return; }
                input.text = code;
                g.OnAddServer();
                _codePending = code;
                _codeAt = Time.unscaledTime;
                _dcErr = null;
            }
            catch (Exception e) { _dcErr = "Couldn't look up the code: " + (e.InnerException ?? e).Message; }
        }

        /// <summary>
        /// Waits while the game is still looking up and less than 20 seconds have passed; then
        /// closes the game's add dialog and reports a timeout, joins the target the lookup set, or
        /// reports the code not found.
        /// </summary>
        private static void PollJoinCode(ServerListGui g)
        {
            if (_codePending == null || g == null) return;
            bool awaiting = false;
            try { awaiting = (bool)F_awaitingAdd.GetValue(g); }
            catch { }
            if (awaiting && Time.unscaledTime - _codeAt < 20f) return;
            string code = _codePending;
            _codePending = null;
            try { g.OnAddServerClose(); }
            catch { }
            if (awaiting)
            { _dcErr = "No answer for join code " + code + ". Check the code and that the host has Crossplay on."; return; }
            if (JoinTarget() != null) { Join(_dcPw); return; }
            _dcErr = "Join code " + code + " wasn't found. Codes change each time the host starts the world.";
        }

        private static void DirectJoin()
        {
            string text = (_dcAddr ?? "").Trim();
            // Join codes are recognised first with the game's own check and never parsed as
            // addresses.
            if (ZPlayFabMatchmaking.IsJoinCode(text)) { StartJoinCode(text); return; }
            string host = text;
            ushort port = 2456;
            int colon = text.LastIndexOf(':');
            if (colon > 0 && text.IndexOf(':') == colon)
            {
                host = text.Substring(0, colon);
                // A port that isn't a number or exceeds 65535 fails the ushort parse and shows the
                // port message.
                if (!ushort.TryParse(text.Substring(colon + 1), out port))
                { _dcErr = "The port must be a number, like 2456."; return; }
            }
            // The host may hold only letters, digits, underscores, dots and hyphens.
            if (host.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(host, @"^[\w\.\-]+$"))
            { _dcErr = "Enter an address like 203.0.113.42:2456"; return; }
            try
            {
                // The dedicated-server join data is built from host and port, wrapped in the
                // general join data, and set as the game's target before joining.
                object dedicated = Activator.CreateInstance(T_Dedicated, host, port);
                object jd = Activator.CreateInstance(T_JoinData, dedicated);
                _dcErr = null;
                Call(M_setJoin, jd);
                Join(_dcPw);
            }
            catch (Exception e) { _dcErr = "Couldn't connect: " + (e.InnerException ?? e).Message; }
        }

        // ============================== Hit / segmented =======================
        private static bool Hit(Rect r)
        {
            // Clicks here go through Raldavex.Pressed, so the segment, preset and toggle hits
            // share one press test.
            return Raldavex.Pressed(r);
        }

        /// <summary>
        /// Sums each label's width at size 13 plus 24 of padding, and 20 more per pill when icons
        /// are drawn: two 40-wide labels with icons give 2 × 84 = 168.
        /// </summary>
        private static float SegWidth(string[] labels, bool icons = false)
        {
            float extra = icons ? 20f : 0f;
            float x = 0f;
            foreach (string lbl in labels) x += Raldavex.Measure(lbl ?? "", 13f).x + 24f + extra;
            return x;
        }

        // Clicks by our own hit test; Raldavex.Seg only draws the pills.
        private static int SegAtIcons(float x, float y, string[] labels, string[] icons, int selected)
        {
            // Walks the pills with the same widths SegWidth uses, so the hit rectangles line up
            // with what Seg draws; returns -1 when no pill was pressed.
            int kept = -1;
            float ax = x;
            for (int i = 0; i < labels.Length; i++)
            {
                float pw = Raldavex.Measure(labels[i] ?? "", 13f).x + 24f + 20f;
                if (Hit(new Rect(ax, y, pw, 32f))) kept = i;
                ax += pw;
            }
            Raldavex.Seg(x, y, labels, selected, icons);
            return kept;
        }

        /// <summary>
        /// Same hit test without the icon allowance, for the modifier steps placed in the given
        /// area.
        /// </summary>
        private static int SegAt(Rect area, string[] labels, int selected)
        {
            float x = area.x, y = area.y;
            int kept = -1;
            float ax = x;
            for (int i = 0; i < labels.Length; i++)
            {
                float pw = Raldavex.Measure(labels[i] ?? "", 13f).x + 24f;
                if (Hit(new Rect(ax, y, pw, 32f))) kept = i;
                ax += pw;
            }
            Raldavex.Seg(x, y, labels, selected);
            return kept;
        }
    }
}
