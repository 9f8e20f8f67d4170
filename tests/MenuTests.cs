/*
 * Drives the main menu, the character and world creators, the join panels, the pause screen and
 * the settings through scripted clicks and keys on the shared in-process host. Results are judged
 * by the text in the last repaint and by log lines written since a mark. Some tests start separate
 * host processes, each with its own temporary data folder, to have a server to join or to run the
 * EULA cover. AtMenu backs out of any open world or panel first. Finally blocks log out, dismiss
 * warnings, restore settings or kill processes, so the next test starts from a known state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// The three values become the choice buttons of MenuTestMod's Level row; Mid is the default
    /// that Reset tab restores.
    /// </summary>
    public enum MenuTestLevel { Low, Mid, High }

    /// <summary>Another BepInEx mod with one setting of each kind, for the settings rows.</summary>
    [BepInPlugin("test.menus", "Menu Test Mod", "1.0")]
    public class MenuTestMod : BaseUnityPlugin
    {
        public ConfigEntry<bool> Flag;
        public ConfigEntry<MenuTestLevel> Level;
        public ConfigEntry<KeyCode> Hotkey;
        public ConfigEntry<int> Count;

        /// <summary>
        /// Binds four entries under General, one bool, one enum, one KeyCode and one ranged int, so
        /// that each kind of settings row gets drawn. Count defaults to 40 within 0 to 100.
        /// </summary>
        void Awake()
        {
            Flag = Config.Bind("General", "Flag", true, "A switch");
            Level = Config.Bind("General", "Level", MenuTestLevel.Mid, "A choice");
            Hotkey = Config.Bind("General", "Hotkey", KeyCode.F7, "A key");
            Count = Config.Bind("General", "Count", 40, new ConfigDescription("A number", new AcceptableValueRange<int>(0, 100)));
        }
    }

    [Collection("host")]
    public class MenuTests
    {
        readonly Booted _b;
        public MenuTests(Booted b) { _b = b; }

        /// <summary>
        /// Exact match against any text record of the last repaint; the label must be on screen
        /// now, not just have been drawn earlier.
        /// </summary>
        bool Drawn(string text) => EngineHost.LastRepaint.Any(d => d.Text == text);
        /// <summary>
        /// Substring match that skips records without text, for labels whose full text varies or is
        /// long.
        /// </summary>
        bool DrawnPart(string text) => EngineHost.LastRepaint.Any(d => d.Text != null && d.Text.Contains(text));
        /// <summary>
        /// Asserts the label is visible before clicking, so a missing label fails with its name
        /// instead of the click silently missing.
        /// </summary>
        void Click(string text) { Assert.True(DrawnPart(text), "not drawn: " + text); _b.App.Line(":click " + text); }
        /// <summary>
        /// The two frames let the typed text reach the repaint before the next check.
        /// </summary>
        void Type(string text) { _b.App.Line(":type " + text); _b.App.Frames(2); }

        /// <summary>The start scene with the mod's main menu covering it; a world that is open is left first.</summary>
        void AtMenu()
        {
            // A world still open from an earlier test is logged out and given two frames to unload
            // before the start scene is checked.
            if (Game.instance != null) { Game.instance.Logout(); _b.App.Frames(2); }
            if (FejdStartup.instance == null) GuiScenes.CreateStartScene();
            // Waits at most 900 frames for the menu and accepts the EULA cover whenever it shows,
            // since a data folder may not have accepted it yet.
            for (int i = 0; i < 900 && !Drawn("Join game"); i++)
            {
                _b.App.Frames(1);
                if (Drawn("Accept") && DrawnPart("End user license")) _b.App.Line(":click Accept");
            }
            // A missing Continue means a sub-panel is still open, so one extra Escape is needed
            // before the unconditional one.
            if (!Drawn("Continue")) _b.App.Line(":key press Escape");
            _b.App.Line(":key press Escape");     // back to the worlds from a panel left open in an earlier start scene
            Assert.True(Drawn("Join game") && Drawn("Continue"), "main menu not up");
        }

        [Fact]
        public void CreatorMakesCharacterAndWorldThenTheWorldLoadsWithTheOriginHeadStart()
        {
            AtMenu();
            int mark = _b.Mark;
            Click("New character");
            // Clicks the name field by its placeholder text.
            Click("e.g. Sigrid");
            Type("Al9");
            Click("Next: Features");
            Assert.True(Drawn("At least 3 letters."));   // the digit was dropped as typed; two letters are too few
            // Clicks the field now showing "Al", so "rik" is appended and the name becomes
            // "Alrik".
            _b.App.Line(":click Al");
            Type("rik");
            Click("Next: Features");
            Click("Next: Origin");
            Click("Miner");
            Click("Next: World");
            _b.App.Frames(5);
            Click("e.g. Midgard");
            Type("Iron");
            Click("Review");
            // "Iron" has 4 characters, one short of the 5 required.
            Assert.True(Drawn("World names need at least 5 characters."));
            // Clicks the field showing "Iron"; typing "vale" makes "Ironvale", 8 characters.
            _b.App.Line(":click Iron");
            Type("vale");
            Click("Review");
            Assert.True(Drawn("Ironvale (new)") && Drawn("Alrik"));
            Click("Begin journey");
            bool loader = false;
            // Up to 900 frames for the local player to appear. The loading texts are sampled every
            // frame, because they may only show briefly.
            for (int i = 0; i < 900 && Player.m_localPlayer == null; i++)
            {
                _b.App.Frames(1);
                loader |= Drawn("Entering the world…") || Drawn("Connecting…");
            }
            _b.App.Frames(10);
            string[] log = _b.Since(mark);
            Assert.Contains(log, l => l.Contains("Main menu: new character 'Alrik' → new world 'Ironvale'"));
            Assert.Contains(log, l => l.Contains("Main menu: created world 'Ironvale'"));
            // The Miner origin is expected to grant Pickaxes at level 5, which the skill check
            // below confirms on the live player.
            Assert.Contains(log, l => l.Contains("Create: Alrik starts with Pickaxes 5."));
            Assert.True(loader, "no loading screen while the world loaded");
            Player p = Player.m_localPlayer;
            Assert.Equal("Alrik", p.GetPlayerName());
            Assert.Equal("Ironvale", ZNet.instance.GetWorldName());
            Assert.True(p.GetSkills().GetSkillLevel(Skills.SkillType.Pickaxes) >= 5f);
            // The arrival banner spells the world name with spaced capitals.
            Assert.True(DrawnPart("I R O N V A L E"), "no arrival banner");
            Assert.DoesNotContain(log, l => l.Contains("Portrait") || l.Contains("Backblur"));

            // The character's name is taken now: the creator refuses it again.
            AtMenu();
            Click("New character");
            Click("e.g. Sigrid");
            Type("alrik");
            Click("Next: Features");
            // The name clash is case-insensitive: "alrik" is refused because "Alrik" exists.
            Assert.True(Drawn("You already have a character with that name."));
            _b.App.Line(":key press Escape");
            _b.App.Frames(5);
            Assert.True(Drawn("Continue"));
        }

        [Fact]
        public void ModMismatchWarningIsDismissedAndDirectConnectRefusesMalformedAddresses()
        {
            AtMenu();
            UI.ModCheck.Warning = "EpicLoot 0.10.3 · the host has it, you don't";   // as a refused join leaves it
            _b.App.Frames(2);
            // The warning is drawn on the main menu with the text set just above.
            Assert.True(Drawn("Your mods don't match the host's") && DrawnPart("EpicLoot 0.10.3"));
            Click("OK");
            Assert.Null(UI.ModCheck.Warning);
            Click("Join game");
            Click("Direct");
            // Each pair is an address and the start of the error it must produce: a bad host, a
            // non-numeric port, and a six-digit join code that the matchmaking has no server for.
            foreach (var (addr, err) in new[] { ("bad host!", "Enter an address like"), ("localhost:port", "The port must be a number"), ("123456", "Join code 123456 wasn't found") })
            {
                _b.App.Line(":mouse click 5 5");
                _b.App.Line(":mouse click 1100 250");
                // Twenty Backspaces clear any earlier address; the longest one typed here,
                // "localhost:port", has 14 characters.
                for (int i = 0; i < 20; i++) _b.App.Line(":key press Backspace");
                Type(addr);
                Click("Connect");
                _b.App.Frames(3);
                Assert.True(DrawnPart(err), err);
            }
            Click("Back");
        }

        [Fact]
        public void AJoinCodeTheServiceKnowsJoinsItsServerAndAFailedConnectionComesBackToTheMenu()
        {
            AtMenu();
            // The join code path needs a character; one is made through the game's own panel when
            // the menu asks for it.
            if (Drawn("Create a character first")) GuiTestCharacter();
            ZPlayFabMatchmaking.RegisterServer(1);      // a crossplay host whose port nobody listens on
            string code = ZPlayFabMatchmaking.JoinCode;
            // Only the local code carries the join code from here on; the shared property is reset
            // to null.
            ZPlayFabMatchmaking.JoinCode = null;
            Click("Join game");
            Click("Direct");
            _b.App.Line(":mouse click 1100 250");
            for (int i = 0; i < 20; i++) _b.App.Line(":key press Backspace");
            Type(code);
            int mark = _b.Mark;
            Click("Connect");
            // Polls up to 600 frames for a failure line, then requires the specific
            // ErrorConnectFailed reason.
            for (int i = 0; i < 600 && !_b.Since(mark).Any(l => l.Contains("Connection failed")); i++) _b.App.Frames(1);
            Assert.Contains(_b.Since(mark), l => l.Contains("FejdStartup: Connection failed: ErrorConnectFailed"));
            // Escape leaves the failure, and the loop waits up to 600 frames for the main menu to
            // return.
            _b.App.Line(":key press Escape");
            for (int i = 0; i < 600 && !Drawn("Join game"); i++) _b.App.Frames(1);
            Assert.True(Drawn("Continue"));
        }

        /// <summary>A character made through the game's own panel, for tests that need one.</summary>
        void GuiTestCharacter()
        {
            // Traverse reaches the game's private name field and callback, setting the name to
            // "Tyra" and finishing creation as the panel's own button would.
            var f = Traverse.Create(FejdStartup.instance);
            f.Field("m_csNewCharacterName").GetValue<TMPro.TMP_InputField>().text = "Tyra";
            f.Method("OnNewCharacterDone", false).GetValue();
            _b.App.Frames(3);
        }

        [Fact]
        public void NewWorldIsCreatedListedAndRemovedAfterConfirming()
        {
            AtMenu();
            Click("New world");
            // Clicks the world name field by its hint text.
            Click("At least 5 characters");
            Type("Bad:Name");
            Assert.True(DrawnPart("Name can’t contain"));
            // Five Backspaces remove ":Name" from "Bad:Name", leaving "Bad"; "fjord" then makes
            // "Badfjord", the name the log must show.
            for (int i = 0; i < 5; i++) _b.App.Line(":key press Backspace");
            Type("fjord");
            Click("Hard");
            int mark = _b.Mark;
            Click("Create world");
            _b.App.Frames(5);
            // The world must appear both in the menu's list and in World.HaveWorld before it is
            // removed.
            Assert.Contains(_b.Since(mark), l => l.Contains("Main menu: created world 'Badfjord'"));
            Assert.True(Drawn("Badfjord") && World.HaveWorld("Badfjord"));
            Click("Remove");
            Assert.True(Drawn("Remove Badfjord?"));
            // The second Remove is the confirm button inside the "Remove Badfjord?" prompt.
            _b.App.Line(":click Remove");
            _b.App.Frames(3);
            Assert.Contains(_b.Since(mark), l => l.Contains("Main menu: removed world 'Badfjord'"));
            Assert.False(World.HaveWorld("Badfjord"));
        }

        [Fact]
        public void PauseMenuSavesAsksBeforeQuittingAndResumes()
        {
            _b.InWorld();
            Menu.instance.Show();
            _b.App.Frames(4);
            // Every pause button and the two settings tabs must be drawn at once.
            foreach (string t in new[] { "Resume", "Invite friends", "Players", "Save", "Save & quit to menu", "Quit game", "Interface", "Combat" })
                Assert.True(Drawn(t), t);
            int mark = _b.Mark;
            Click("Save");
            // Save must log "World saved" after the mark.
            Assert.Contains(_b.Since(mark), l => l.Contains("World saved"));
            Click("Quit game");
            Assert.True(Drawn("Quit Valheim?"));
            Click("Cancel");
            // Cancel closes the quit prompt without leaving the world.
            Assert.False(Drawn("Quit Valheim?"));
            ZPlayFabMatchmaking.RegisterServer(ZNet.m_hostPort);   // as a crossplay host is
            string code = ZPlayFabMatchmaking.JoinCode;
            _b.App.Frames(2);
            // With a join code registered, the pause screen offers a button labelled with the
            // code.
            Click("Join code " + code);
            ZPlayFabMatchmaking.JoinCode = null;
            // Clicking the code button copies it to the system clipboard.
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            _b.App.Frames(2);
            Click("Resume");
            _b.App.Frames(2);
            // Resume closes the menu while the player stays in the world.
            Assert.False(Menu.IsVisible());
            Assert.NotNull(Player.m_localPlayer);
        }

        [Fact]
        public void OtherModsSettingsGetARowOfTheirKind()
        {
            _b.InWorld();
            // The private static _modTabs of UI.RaldavexPause is set to null both before the menu
            // opens and in the finally block, so the test starts and ends with the field empty.
            var tabs = AccessTools.Field(typeof(UI.RaldavexPause), "_modTabs");
            var go = new GameObject("MenuTestMod");
            // AddComponent runs MenuTestMod's Awake, which binds the four entries the rows are
            // drawn from.
            var mod = go.AddComponent<MenuTestMod>();
            try
            {
                tabs.SetValue(null, null);
                Menu.instance.Show();
                _b.App.Frames(4);
                Click("Menu Test Mod");
                foreach (string t in new[] { "Flag", "Level", "Low", "Mid", "High", "Hotkey", "F7", "Count", "40" })
                    Assert.True(Drawn(t), t);
                Click("High");
                // Clicking the High choice must write through to the ConfigEntry at once.
                Assert.Equal(MenuTestLevel.High, mod.Level.Value);
                Click("F7");                                   // a KeyCode row captures the next key
                Assert.True(Drawn("Press a key…"));
                _b.App.Line(":key press G");
                Assert.Equal(KeyCode.G, mod.Hotkey.Value);
                Click("Reset tab");
                // Reset tab must put every entry back to the default from Awake: Mid and F7.
                Assert.Equal(MenuTestLevel.Mid, mod.Level.Value);
                Assert.Equal(KeyCode.F7, mod.Hotkey.Value);
            }
            finally
            {
                // The key is the GUID in MenuTestMod's BepInPlugin attribute.
                Chainloader.PluginInfos.Remove("test.menus");
                UnityEngine.Object.Destroy(go);
                tabs.SetValue(null, null);
                // Closes the pause menu even when an assertion failed with it open.
                if (Menu.instance != null) Menu.instance.OnClose();
                _b.App.Frames(2);
            }
        }

        /// <summary>Runs frames (with a little real time for a second host to answer) until the condition holds, up to a bound.</summary>
        bool Until(Func<bool> cond, int seconds = 40)
        {
            // The bound is real time, not frames. The condition is checked before each frame, so
            // one that already holds returns true without running any.
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                _b.App.Frames(1);
                // The 2 ms sleep gives a second host process real time to answer between frames.
                System.Threading.Thread.Sleep(2);
            }
            return true;
        }

        /// <summary>Another host process with ARGS (a data folder of its own) running SCRIPT (if any); standard input stays open.</summary>
        static Process StartHost(string args, string script, List<string> output, out string dir)
        {
            // The "N" format gives 32 hex digits without hyphens, so every call gets a fresh,
            // unique folder.
            dir = Path.Combine(Path.GetTempPath(), "ravenview-menus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "script.txt");
            // The script file is written and passed with --script only when a script is given.
            if (script != null) { File.WriteAllText(file, script); args += " --script " + file; }
            // Arguments are split on spaces with empty entries dropped, so no single value may
            // contain a space.
            return Booted.StartHost(dir, output, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Types into the Direct tab's address field (cleared first) and presses Connect.</summary>
        void DirectConnect(string address)
        {
            Click("Direct");
            _b.App.Line(":mouse click 1100 250");
            for (int i = 0; i < 20; i++) _b.App.Line(":key press Backspace");
            Type(address);
            Click("Connect");
        }

        /// <summary>The join password card: types PASSWORD and presses Join.</summary>
        void EnterPassword(string password)
        {
            // Waits up to Until's default 40 seconds for the card before clicking into the
            // password field.
            Assert.True(Until(() => Drawn("This world has a password")), "no password card");
            _b.App.Line(":click Password");
            Type(password);
            _b.App.Line(":click Join");
        }

        [Fact]
        public void DirectConnectAndTheRecentListJoinAHostWithAPasswordAndOtherMods()
        {
            var server = new List<string>();
            int port = Booted.FreePort();
            using Process proc = StartHost("--server --world Fjellheim --character Sam --port " + port + " --password fjell77 --mods epicloot", null, server, out string dir);
            try
            {
                AtMenu();
                if (Drawn("Create a character first")) GuiTestCharacter();
                // The server's output list is read under a lock on itself, the same lock taken
                // when the EULA test copies its output. The 90-second bound covers the server's
                // start-up.
                Assert.True(Until(() => { lock (server) return server.Any(l => l.Contains("[center] Meadows")); }, 90), "the server didn't start");
                int mark = _b.Mark;
                Click("Join game");
                DirectConnect("127.0.0.1:" + port);
                bool connecting = false;
                // Connecting… is sampled on every poll, because it may already be gone when the
                // password card shows.
                Assert.True(Until(() => { connecting |= Drawn("Connecting…"); return Drawn("This world has a password"); }), "no password card");
                Assert.True(connecting, "no loading screen while connecting");
                EnterPassword("wrong");                                  // refused: back to the start scene
                // A wrong password must end in ErrorPassword, and no local player may exist
                // afterwards.
                Assert.True(Until(() => _b.Since(mark).Any(l => l.Contains("Connection failed: ErrorPassword"))), "a wrong password was let in");
                Assert.Null(Player.m_localPlayer);
                _b.App.Line(":key press Escape");
                Assert.True(Until(() => Drawn("Join game")));
                // The host's mod list came before the password: the main menu shows what differs until OK.
                Assert.True(Drawn("Your mods don't match the host's") && DrawnPart("The host has, you don't: Epic Loot"));
                Click("OK");
                Assert.Null(UI.ModCheck.Warning);
                Assert.False(Drawn("Your mods don't match the host's"));
                Click("Recent");                                         // the join panel is still open                                         // the direct connect put the host on the list
                // The Recent entry is labelled with the same address that was typed for the direct
                // connect.
                Click("127.0.0.1:" + port);
                _b.App.Line(":click Join");
                EnterPassword("fjell77");
                Assert.True(Until(() => Player.m_localPlayer != null), "didn't join");
                _b.App.Frames(2);
                // Two frames after the player appears, the loader must still be up while the world
                // streams in.
                Assert.True(Drawn("Loading…"), "the loading screen didn't stay up while the world came in");
                // This host joined as a client, so it is not the server and reports the other
                // host's world.
                Assert.False(ZNet.instance.IsServer());
                Assert.Equal("Fjellheim", ZNet.instance.GetWorldName());
                // A far teleport keeps the loader up while the area loads, then the world shows.
                _b.App.Line(":tp 3000 3000");
                Assert.True(Drawn("Travelling…"), "no loading screen on a far teleport");
                _b.App.Wait(3f);
                // After 3 seconds of waiting, the teleport's loader must be gone.
                Assert.False(Drawn("Travelling…"));
            }
            finally
            {
                // Only a client session is logged out; a world this host serves itself is left
                // alone.
                if (ZNet.instance != null && !ZNet.instance.IsServer()) { Game.instance.Logout(); _b.App.Frames(5); }
                UI.ModCheck.Dismiss();
                // The server process is killed here, before the using declaration disposes it at
                // the end of the method.
                if (!proc.HasExited) proc.Kill(true);
            }
        }

        [Fact]
        public void PauseMenuPlayersInviteAndSaveAndQuitBackToTheMainMenu()
        {
            _b.InWorld();
            Menu.instance.Show();
            _b.App.Frames(4);
            int mark = _b.Mark;
            var menu = Traverse.Create(Menu.instance);
            Click("Players");
            // Players opens the game's own player list, read through its private field, and the
            // pause screen must not be drawn over it.
            Assert.NotNull(menu.Field("m_currentPlayersInstance").GetValue<GameObject>());
            Assert.False(Drawn("Resume"), "the pause screen stays over the game's player list");
            _b.App.Line(":key press Escape");
            // Escape closes the player list and clears that field; the pause menu is shown again
            // if Escape also closed it.
            Assert.Null(menu.Field("m_currentPlayersInstance").GetValue<GameObject>());
            if (!Menu.IsVisible()) Menu.instance.Show();
            _b.App.Frames(4);
            Click("Invite friends");
            // Without a platform friends list, Invite friends only writes a center message.
            Assert.Contains(_b.Since(mark), l => l.Contains("[center] No platform friends list to invite from."));
            Click("Save & quit to menu");
            // a data folder that hasn't accepted the EULA yet shows it over the menu first
            Assert.True(Until(() => { if (Drawn("Accept") && DrawnPart("End user license")) _b.App.Line(":click Accept"); return Drawn("Join game"); }), "not back at the main menu");
            Assert.Null(Player.m_localPlayer);
            // After Save & quit, neither the player nor ZNet may remain, and the save must be
            // logged.
            Assert.Null(ZNet.instance);
            Assert.Contains(_b.Since(mark), l => l.Contains("World saved"));
        }

        [Fact]
        public void GameSettingsRedrawnSetToggleSliderDropdownKeyAndSearchAndAreSavedOnBack()
        {
            AtMenu();
            Click("Settings");
            Click("Graphics");
            Settings s = Settings.instance;
            // Traverse reads the graphics page's private toggle, slider and dropdown, so the
            // redrawn controls can be checked against the game's own values.
            var page = Traverse.Create(s.GetComponentInChildren<Valheim.SettingsGui.GraphicsSettings>(true));
            Toggle vsync = page.Field("m_vsync").GetValue<Toggle>();
            Slider fov = page.Field("m_fov").GetValue<Slider>();
            TMPro.TMP_Dropdown quality = page.Field("m_textureQuality").GetValue<TMPro.TMP_Dropdown>();
            bool wasOn = vsync.isOn;
            float wasFov = fov.value;
            // The last drawn "High" gives the column where the controls sit, and Row gives a
            // label's vertical centre, so clicks land on a row's control rather than on its label.
            DrawRecord high = EngineHost.LastRepaint.Last(d => d.Text == "High");
            float Row(string label) => EngineHost.LastRepaint.Last(d => d.Text == label).Rect.center.y;
            // Clicks near the right edge of the High rectangle on the Vsync row, which must flip
            // the game's toggle.
            _b.App.Line(FormattableString.Invariant($":mouse click {high.Rect.xMax - 26} {Row("Vsync")}"));
            Assert.NotEqual(wasOn, vsync.isOn);
            // Drags rightwards along the Field of view row, from 180 units left of High's x to
            // High's x, which must raise the slider.
            _b.App.Line(FormattableString.Invariant($":mouse drag {high.Rect.x - 180} {Row("Field of view")} {high.Rect.x} {Row("Field of view")}"));
            Assert.True(fov.value > wasFov, "the slider didn't move");
            Click("Low");
            // The Low choice is index 0 of the texture quality dropdown.
            Assert.Equal(0, quality.value);
            Click("Controls");
            // LeftShift is drawn as the current binding of the Run key.
            Click("LeftShift");                                    // the Run key
            Assert.True(Drawn("Press a key…"));
            _b.App.Line(":key press X");
            Assert.True(Drawn("X") && !Drawn("LeftShift"));
            // Clicking X and pressing LeftShift puts the Run binding back.
            Click("X");
            _b.App.Line(":key press LeftShift");
            Assert.True(Drawn("LeftShift"));
            Click("Search…");
            Type("fiel");
            // The search "fiel" keeps Field of view and hides non-matching rows such as Vsync and
            // Jump.
            Assert.True(Drawn("Field of view") && !Drawn("Vsync") && !Drawn("Jump"));
            _b.App.Line(":key press Escape");                     // clears the search first
            Assert.True(Drawn("Jump"));
            Click("Back");
            _b.App.Frames(3);
            // Back must destroy the settings panel and return to the main menu.
            Assert.Null(Settings.instance);
            Assert.True(Drawn("Continue"));

            // Opened again, the game's panel shows what Back saved; then everything goes back.
            Click("Settings");
            Click("Graphics");
            // The panel is new after reopening, so its page is read again through a fresh
            // Traverse.
            page = Traverse.Create(Settings.instance.GetComponentInChildren<Valheim.SettingsGui.GraphicsSettings>(true));
            Assert.Equal(0, page.Field("m_textureQuality").GetValue<TMPro.TMP_Dropdown>().value);
            Assert.NotEqual(wasOn, page.Field("m_vsync").GetValue<Toggle>().isOn);
            Click("High");
            // Reuses the rectangle measured on the first opening to flip Vsync back, then sets the
            // slider directly to its old value, before Back saves.
            _b.App.Line(FormattableString.Invariant($":mouse click {high.Rect.xMax - 26} {Row("Vsync")}"));
            page.Field("m_fov").GetValue<Slider>().value = wasFov;
            Click("Back");
            _b.App.Frames(3);
            Assert.Null(Settings.instance);
        }

        [Fact]
        public void EulaCoverAcceptsThenQuitEndsTheHostProcess()
        {
            var output = new List<string>();
            using Process proc = StartHost("--fast", ":wait 6\n:screen\n:click Accept\n:wait 1\n:screen\n:click Quit\n", output, out string dir);
            try
            {
                // The exit is bounded at 90000 ms. The call without a timeout that follows also
                // waits until redirected output read asynchronously has been delivered, so no
                // lines are missed.
                Assert.True(proc.WaitForExit(90000), "Quit didn't end the host");
                proc.WaitForExit();
                string[] lines;
                // Lines are copied under the list's lock, then searched without it.
                lock (output) lines = output.ToArray();
                // FindIndex returns -1 when no line matches. If the cover is at 3 and the menu at
                // 10, the order check passes; a menu at -1 fails it.
                int eula = Array.FindIndex(lines, l => l.Contains("\"End user license agreement\""));
                int menu = Array.FindIndex(lines, l => l.Contains("\"Join game\""));
                Assert.True(eula >= 0 && lines.Any(l => l.Contains("label \"Decline\"")) && lines.Any(l => l.Contains("label \"Read online\"")), "no EULA cover");
                Assert.True(menu > eula, "no main menu after Accept");
                // Accepting must leave an eula_accepted file in the host's own data folder, and
                // Quit must exit with code 0.
                Assert.True(File.Exists(Path.Combine(dir, "eula_accepted")));
                Assert.Equal(0, proc.ExitCode);
            }
            finally { if (!proc.HasExited) proc.Kill(true); }
        }

        [Fact]
        public void PortraitOnTheMenuAndBackblurBehindThePauseScreenRender()
        {
            AtMenu();
            if (Drawn("Create a character first")) GuiTestCharacter();
            int mark = _b.Mark;
            // Reads the private static _live of UI.RaldavexPortrait, then its Shown and Rt members
            // through Traverse.
            var live = Traverse.Create(AccessTools.Field(typeof(UI.RaldavexPortrait), "_live").GetValue(null));
            Player preview = Traverse.Create(FejdStartup.instance).Method("GetPreviewPlayer").GetValue<Player>();
            // The preview player is read once. The object cast makes the check a reference
            // comparison, so the portrait must show that exact player within 10 seconds.
            Assert.True(Until(() => preview != null && live.Field("Shown").GetValue() == (object)preview, 10), "no portrait of the character");
            Assert.NotNull(live.Field("Rt").GetValue<RenderTexture>());
            _b.InWorld();
            var blurred = AccessTools.Field(typeof(UI.Backblur), "Blurred");
            _b.App.Frames(2);
            Assert.Null(blurred.GetValue(null));                  // nothing wants it while no screen is up
            Menu.instance.Show();
            try
            {
                // Within 10 seconds of the pause screen opening, Backblur's Blurred must hold a
                // frame.
                Assert.True(Until(() => blurred.GetValue(null) != null, 10), "no blurred frame behind the pause screen");
            }
            finally { Menu.instance.OnClose(); _b.App.Frames(2); }
            // No log line since the mark may mention Portrait, Backblur or a null texture.
            Assert.DoesNotContain(_b.Since(mark), l => l.Contains("Portrait") || l.Contains("Backblur") || l.Contains("null texture"));
        }
    }
}
