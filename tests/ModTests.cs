/*
 * Checks the mod-compatibility layer in two ways. The in-process tests use the shared booted host.
 * With no other mods present, ModCompat reports nothing and the game's own tooltip passes through
 * unchanged. An unknown panel under the store window is offered as its own view and restyled. Json
 * and EpicLootAdapter.Sections turn tooltip JSON into display sections. The remaining tests read
 * the output of two separate host processes, started with "--mods epicloot,quickconfig". ModRun
 * and PlainRun start both lazily and block on their results. Part slices one process's output by
 * the "# NAME" markers the host echoes, and Shown, Kick and After search the "[screen]" dump lines
 * for drawn text.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalbeBex.Compat;
using Host;
using UnityEngine;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// Joining the "host" collection makes xUnit hand every class in it the same Booted fixture and
    /// run those classes one after another, so each test must leave the world and the store window
    /// as it found them.
    /// </summary>
    [Collection("host")]
    public class ModTests
    {
        /// <summary>
        /// The booted in-process host; its Mark and Since pair return only the log lines written
        /// after a given point, which keeps assertions from seeing earlier tests' output.
        /// </summary>
        readonly Booted _b;
        public ModTests(Booted b) { _b = b; }

        /// <summary>
        /// Looks only at the most recent repaint, so call it after enough frames for the wanted
        /// screen to have drawn; the match is a substring match, so "Fishing bait" also matches any
        /// longer label that contains it.
        /// </summary>
        static bool Drawn(string text) => EngineHost.LastRepaint.Any(d => d.Text != null && d.Text.Contains(text));

        [Fact]
        public void WithoutOtherModsNothingOfThemShowsAndNothingFails()
        {
            Player p = _b.InWorld();
            // Any item will do here; it only has to be a real inventory item to pass to Look and
            // Tooltip.
            var club = p.GetInventory().GetAllItems().First();
            // With no other mod loaded, every hook must be a no-op: no active mods, no look, no
            // config panels, StepAside refusing, and Tooltip returning exactly the game's own
            // GetTooltip(-1) text.
            Assert.Empty(ModCompat.Active);
            Assert.Null(ModCompat.Look(club));
            Assert.Empty(ModCompat.ConfigPanels());
            Assert.False(ModCompat.StepAside("pause", true));
            Assert.Equal(club.GetTooltip(-1), ModCompat.Tooltip(club));
            // The mark is taken before the key presses, so the check below covers only what Tab
            // and Escape logged.
            int mark = _b.Mark;
            _b.App.Line(":key press Tab");
            _b.App.Line(":key press Escape");
            // Opening and closing the inventory must neither log a "Mods: " line nor any exception
            // text.
            Assert.DoesNotContain(_b.Since(mark), l => l.Contains("Mods: ") || l.Contains("Exception"));
        }

        [Fact]
        public void AForeignPanelUnderTheTraderIsOfferedAndRestyled()
        {
            Player p = _b.InWorld();
            // The trader prefab is placed 2 units in front of the player so that Interact can open
            // its store window.
            var trader = Object.Instantiate(Catalogue.GetPrefab("Haldor"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<Trader>();
            // A RectTransform child with an unknown name under the store window is what the compat
            // layer must notice and treat as a foreign panel; SetParent with false keeps the
            // panel's local layout.
            var panel = new GameObject("TestModPanel", typeof(RectTransform));
            panel.transform.SetParent(StoreGui.instance.transform, false);
            int mark = _b.Mark;
            try
            {
                // Interact opens the store, and the 20 frames let the UI build and detect the new
                // child before anything is checked.
                trader.Interact(p, false, false);
                _b.App.Frames(20);
                // The foreign panel is offered as an extra "Bounties & secret stash" entry next to
                // the store's own listing.
                Assert.True(Drawn("Bounties & secret stash"));
                _b.App.Line(":click Bounties & secret stash");
                // While the panel's view is shown, the store's own listing (whose items include
                // "Fishing bait") is hidden; going back brings it back.
                Assert.True(Drawn("Back to trader"));
                Assert.False(Drawn("Fishing bait"));
                _b.App.Line(":click Back to trader");
                Assert.True(Drawn("Fishing bait"));
                // The restyle log line names the window by its GameObject name, here TestModPanel.
                Assert.Contains(_b.Since(mark), l => l.Contains("Mods: restyling window TestModPanel."));
            }
            finally
            {
                // Cleanup order matters: the store is hidden and given frames to close before the
                // panel and trader are destroyed. Unity's Object.Destroy only takes effect at the
                // end of a frame, so one more frame makes the removal real before the next test.
                StoreGui.instance.Hide();
                _b.App.Frames(3);
                Object.Destroy(panel);
                Object.Destroy(trader.gameObject);
                _b.App.Frames(1);
            }
        }

        [Fact]
        public void JsonReadsTooltipDataAndGivesNullOrDefaultsOnBadInput()
        {
            // One payload covers each accessor: a bool, a string, an array of objects and a nested
            // object.
            object root = Json.Parse("{\"IsMagic\":true,\"RarityName\":\"Rare\",\"Effects\":[{\"Text\":\"+5% speed\",\"Marker\":\"Plain\"}],\"Sockets\":{\"Count\":2,\"Used\":1}}");
            Assert.True(Json.Bool(root, "IsMagic"));
            Assert.Equal("Rare", Json.Str(root, "RarityName"));
            Assert.Equal("+5% speed", Json.Str(Json.Arr(root, "Effects")[0], "Text"));
            // Numbers come back as double, so the expected value is written as 2.0.
            Assert.Equal(2.0, Json.Num(Json.Obj(root, "Sockets"), "Count"));
            // Null, empty, a truncated object and an unclosed array must all parse to null rather
            // than throw.
            foreach (string bad in new[] { null, "", "{\"IsMagic\":", "[1,2" })
                Assert.Null(Json.Parse(bad));
            // The accessors tolerate a null root (empty array), a missing key (empty string) and a
            // value of the wrong type (the caller's fallback, here 7).
            Assert.Empty(Json.Arr(null, "Effects"));
            Assert.Equal("", Json.Str(root, "Missing"));
            Assert.Equal(7.0, Json.Num(root, "RarityName", 7));
        }

        [Fact]
        public void SectionsAreBuiltFromTheTooltipDataAndNoneFromMundaneOrBadData()
        {
            // The private _tooltipData delegate is replaced by reflection with a lambda that
            // returns the captured json variable. Of sets that variable and then calls Sections,
            // so each call feeds the adapter a new payload.
            var a = new EpicLootAdapter();
            string json = null;
            typeof(EpicLootAdapter).GetField("_tooltipData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(a, (System.Func<ItemDrop.ItemData, int, bool, bool, string>)((it, q, c, s) => json));
            List<ItemSection> Of(string j) { json = j; return a.Sections(new ItemDrop.ItemData()); }

            // The payload has effects with markup and details, sockets with fewer entries than
            // slots, one set with bonuses, a whitespace-only hint and an extra note.
            var secs = Of("{\"IsMagic\":true,\"RarityColor\":\"#c07bff\",\"Effects\":[{\"Text\":\"<b>+5%</b> speed\",\"Marker\":\"Plain\"},{\"Text\":\"+3 fire\",\"Detail\":\"range 1–4\"}],"
                + "\"Sockets\":{\"Count\":3,\"Used\":1,\"Entries\":[{\"Text\":\"Shard\",\"State\":\"Active\"}]},"
                + "\"Sets\":[{\"Name\":\"Wolf\",\"Equipped\":1,\"Full\":3,\"Pieces\":[{\"Name\":\"Helm\",\"Equipped\":true},{\"Name\":\"Cape\"}],\"Bonuses\":[{\"Count\":2,\"Text\":\"+10 armor\"}]}],"
                + "\"Hints\":[{\"Text\":\" \"}],\"Extra\":[{\"Text\":\"Sell for more\"}]}");
            // The socket title reads "Used / Count" (1 / 3) and the set title reads "Equipped /
            // Full" (1 / 3); Extra becomes a section titled "Notes".
            Assert.Equal(new[] { "Magic effects", "Shard slots · 1 / 3", "Wolf · 1 / 3", "Notes" }, secs.Select(x => x.Title));
            // Markup tags such as <b> are stripped from effect text, and the "Plain" marker leaves
            // the line without a colour.
            Assert.Equal("+5% speed", secs[0].Lines[0].Text);
            Assert.Null(secs[0].Lines[0].Color);
            Assert.Equal("range 1–4", secs[0].Lines[1].Detail);
            // The second effect has no Marker, and it does get a colour; its Detail string is
            // carried through unchanged.
            Assert.True(secs[0].Lines[1].Color.HasValue);
            // Slots are filled up to Count: one Active entry (not dim) plus 3 − 1 = 2 "Empty slot"
            // lines, both dim.
            Assert.Equal(new[] { false, true, true }, secs[1].Lines.Select(l => l.Dim));
            Assert.Equal("Empty slot", secs[1].Lines[2].Text);
            // The worn piece is plain, the unworn piece is dim, and the bonus line is prefixed
            // with its piece count "(2)" and is dim as well.
            Assert.Equal(new[] { "Helm", "Cape", "(2) +10 armor" }, secs[2].Lines.Select(l => l.Text));
            Assert.Equal(new[] { false, true, true }, secs[2].Lines.Select(l => l.Dim));
            // Notes holds just the Extra text.
            Assert.Equal(new[] { "Sell for more" }, secs[3].Lines.Select(l => l.Text));
            // A non-magic item with empty lists yields null rather than an empty list, and so does
            // malformed JSON.
            Assert.Null(Of("{\"IsMagic\":false,\"Kind\":\"Mundane\",\"Effects\":[],\"Sets\":[]}"));
            Assert.Null(Of("{\"IsMagic\":"));
        }

        // ---- with the stand-in mods loaded: a host process of its own (mods are detected once per process) ----

        const string ModScript = @":wait 1
:give SwordBronze
:give Wood 10
:give Stone 5
:give Hammer
:give Coins 999
:give Coins 999
# enchanting
:place piece_enchantingtable
:use Hammer
:interact piece_enchantingtable
:frames 5
:screen
:click Bronze sword
:frames 2
:click Enchant
:wait 1.5
:click Disenchant
:frames 2
:screen
# restyling
:pause
:frames 20
:key press Escape
:frames 3
# pack
:click Pack
:frames 3
:mouse click 732 222
:frames 3
:screen color
:key press Tab
# merchant
:spawn Haldor
:open Haldor
:frames 5
:click Gamble
:frames 2
:screen
:click Gamble
:frames 3
:screen
:click Nice
:frames 2
:click Bounties
:frames 2
:click Accept
:frames 2
:click Abandon
:frames 2
:click Abandon
:frames 2
:screen
:click Secret stash
:frames 2
:click Buy
:frames 2
:key press Escape
:frames 3
# pause
:pause
:frames 3
:click Epic Loot
:frames 3
:screen
:click Open setup
:frames 3
:screen
:key press Escape
:frames 3
:logout
:frames 10
:click Accept
:frames 10
# menu
:screen
:click Epic Loot
:frames 5
:click Open setup
:frames 3
:screen
:key press Escape
:frames 3
:screen
";

        // The same table and merchant with [UI - Mods] RestyleModWindows = false in the config file.
        const string PlainScript = @":wait 1
:give Wood 10
:give Stone 5
:give Hammer
:place piece_enchantingtable
:use Hammer
:interact piece_enchantingtable
:frames 5
:screen
:spawn Haldor
:wait 1
:open Haldor
:frames 20
:screen
";

        /// <summary>
        /// These tasks are static, so each host process runs at most once per test process, and
        /// every test that reads the same output shares it.
        /// </summary>
        static Task<string[]> _modRun, _plainRun;
        /// <summary>
        /// The lock keeps two tests that call StartRuns at the same time from starting a second
        /// pair of processes.
        /// </summary>
        static readonly object _runLock = new object();

        static void StartRuns()
        {
            lock (_runLock)
                if (_modRun == null)
                {
                    // Both runs start together on pool threads so they execute in parallel; later
                    // callers only wait on the same tasks.
                    _modRun = Task.Run(() => RunHost(ModScript, null));
                    // The config text is an INI section that turns RestyleModWindows off for the
                    // plain run only.
                    _plainRun = Task.Run(() => RunHost(PlainScript, "[UI - Mods]\nRestyleModWindows = false\n"));
                }
        }

        /// <summary>
        /// Result blocks the calling test until that host process has ended and its output is
        /// collected.
        /// </summary>
        static string[] ModRun() { StartRuns(); return _modRun.Result; }
        static string[] PlainRun() { StartRuns(); return _plainRun.Result; }

        /// <summary>A listen host with Epic Loot and Mod Quick Config that runs SCRIPT and ends; its output lines.</summary>
        static string[] RunHost(string script, string config)
        {
            // Each run gets its own GUID-named data folder, so the two concurrent hosts never
            // share config or save files.
            string dir = Path.Combine(Path.GetTempPath(), "ravenview-mods-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The config file is written only when one is given; otherwise the host uses its
            // defaults.
            if (config != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.galbebex.cfg"), config);
            string file = Path.Combine(dir, "script.txt");
            File.WriteAllText(file, script);
            // Each run asks FreePort for its own "--port" value, since both listen hosts run at
            // once; "--mods" names the mods to load.
            List<string> output = Booted.RunHost(dir, 180000, "--server", "--world", "W", "--character", "Mira",
                "--port", Booted.FreePort().ToString(), "--fast", "--mods", "epicloot,quickconfig", "--script", file);
            // A failed delete of the temp folder is ignored so that it never fails a test.
            try { Directory.Delete(dir, true); } catch { }
            return output.ToArray();
        }

        /// <summary>The output lines of one "# NAME" part of the script.</summary>
        static string[] Part(string job)
        {
            // Skips to the echoed marker "> # job", drops the marker itself, and stops at the next
            // marker. For example, Part("pack") returns the lines between "> # pack" and "> #
            // merchant". It returns an empty array if the marker never appears.
            return ModRun().SkipWhile(l => l != "> # " + job).Skip(1).TakeWhile(l => !l.StartsWith("> # ")).ToArray();
        }

        /// <summary>
        /// Matches only "[screen]" dump lines that contain the exact quoted text followed by " @";
        /// when a colour is given, the line must also end in " #" plus that colour. For example,
        /// Shown(lines, "Weight") matches a line such as [screen] label "Weight" @ ….
        /// </summary>
        static bool Shown(IEnumerable<string> lines, string text, string color = null)
            => lines.Any(l => l.StartsWith("[screen] ") && l.Contains("\"" + text + "\" @") && (color == null || l.EndsWith(" #" + color)));

        /// <summary>A small heading as the screens draw it: capitals with hair spaces between.</summary>
        static string Kick(string s) => string.Join("\u200A", s.ToUpperInvariant().ToCharArray());

        /// <summary>
        /// Returns the rest of the first line containing the prefix, everything after it; First
        /// throws if no line contains the prefix, which fails the test.
        /// </summary>
        static string After(IEnumerable<string> lines, string prefix)
            => lines.Where(l => l.Contains(prefix)).Select(l => l.Substring(l.IndexOf(prefix) + prefix.Length)).First();

        [Fact]
        public void EpicLootIsFoundAndFittedAtStart()
        {
            // The start-up log names each mod and states whether it got an adapter.
            var all = ModRun();
            Assert.Contains("[Info   :Ravenview] Mods: Epic Loot 0.10.7 found · fitted to Ravenview's UI.", all);
            Assert.Contains("[Info   :Ravenview] Mods: Mod Quick Config 1.2.0 · no adapter (its own UI shows as it is).", all);
        }

        [Fact]
        public void TheEnchantingTableIsARavenviewScreenActingThroughTheirWidgets()
        {
            // Every listed label, including the spaced capital heading, must be drawn by the table
            // screen.
            var part = Part("enchanting");
            foreach (string t in new[] { Kick("Enchanting table"), "Enchant", "Disenchant", "Upgrade", "Bronze sword", "Pick an item to enchant." })
                Assert.True(Shown(part, t), t);
            // Their list row and main button did it; the Disenchant tab (their TabHandler) lists the item under its new name.
            Assert.Contains(part, l => l.StartsWith("[Info   :Epic Loot] Enchanted $item_swordbronze as Magic: "));
            // The centred message carries the new item name with a " (Magic)" suffix; the suffix
            // is removed so the bare name can be matched as a drawn label.
            string name = After(part, "[center] Enchanted: ").Replace(" (Magic)", "");
            Assert.True(Shown(part, name), name);
            Assert.True(Shown(part, "Unlock disenchanting at the Upgrade tab."));
            // Their window is covered, so it is not restyled while ours is drawn.
            Assert.DoesNotContain(part, l => l.Contains("Mods: restyling window"));
        }

        [Fact]
        public void OtherModsWindowsAreRestyledOnceUncovered()
        {
            // Each window is logged by its own GameObject name when it is restyled.
            Assert.Contains("[Info   :Ravenview] Mods: restyling window Root.", Part("restyling"));
            Assert.Contains("[Info   :Ravenview] Mods: restyling window MerchantPanel.", Part("merchant"));
        }

        [Fact]
        public void AMagicItemShowsItsRarityColourLabelAndNameInTheInventory()
        {
            // The item name comes from the enchanting part's message, and it must be drawn in the
            // inventory in the given colour along with the rarity and type label.
            string name = After(Part("enchanting"), "[center] Enchanted: ").Replace(" (Magic)", "");
            var part = Part("pack");
            Assert.True(Shown(part, name, "4AA8FF"), name);
            Assert.True(Shown(part, "Magic · One-handed · Swords"));
        }

        [Fact]
        public void TheTooltipShowsEpicLootsSectionsAndTheGamesOwnStats()
        {
            // The effect text is whatever the mod logged after "as Magic: " when it enchanted the
            // item.
            string effect = After(Part("enchanting"), "as Magic: ");
            var part = Part("pack");
            Assert.True(Shown(part, Kick("Magic effects")));
            Assert.True(Shown(part, effect, "4AA8FF"), effect);
            Assert.True(Shown(part, Kick("Notes")));
            Assert.True(Shown(part, "Disenchant it at the enchanting table to remove the magic."));
            // The stats come from the tooltip without Epic Loot: the effect is not repeated as a stat row.
            Assert.True(Shown(part, "Weight"));
            // Single checks that the effect is drawn exactly once, that is, not repeated among the
            // stat rows.
            Assert.Single(part, l => l.Contains("\"" + effect + "\" @"));
        }

        [Fact]
        public void TheMerchantShowsWalletListingsGambleResultAndAbandonsABounty()
        {
            // Headings, tabs and the gamble listing must all be drawn in the merchant part.
            var part = Part("merchant");
            Assert.True(Shown(part, Kick("Epic Loot")) && Shown(part, "Bounties") && Shown(part, "A gamble: could be anything"));
            // The wallet label is found at the same position fragment before and after the gamble,
            // and it reads 100 less the second time (1,968 then 1,868).
            Assert.Contains(part, l => l.StartsWith("[screen] label \"1,968\" @ ") && l.Contains(",158 "));
            Assert.Contains(part, l => l.StartsWith("[Info   :Epic Loot] Merchant: gamble on "));
            Assert.True(Shown(part, Kick("Your gamble")));
            // The gamble result label starts with one of the four rarity names followed by a
            // colon.
            Assert.Contains(part, l => System.Text.RegularExpressions.Regex.IsMatch(l, "^\\[screen\\] label \"(Magic|Rare|Epic|Legendary): "));
            Assert.Contains(part, l => l.StartsWith("[screen] label \"1,868\" @ ") && l.Contains(",158 "));
            Assert.Contains(part, l => l.StartsWith("[Info   :Epic Loot] Bounty abandoned: "));
            Assert.Contains(part, l => l.StartsWith("[Info   :Ravenview] Epic Loot merchant: abandoned 'Bounty: "));
            Assert.True(Shown(part, "You haven't taken any bounties."));
            Assert.Contains(part, l => l.StartsWith("[Info   :Epic Loot] Merchant: bought "));
            // Exactly two Buy log lines are expected within the merchant part.
            Assert.Equal(2, part.Count(l => l.StartsWith("[Info   :Ravenview] Epic Loot merchant: Buy '")));
        }

        [Fact]
        public void PauseMenuAndMainMenuStepAsideWhileTheQuickConfigToolIsOpen()
        {
            // The same check runs for the pause menu (our "Resume") and the main menu (our
            // "Continue").
            foreach (var (job, ours) in new[] { ("pause", "Resume"), ("menu", "Continue") })
            {
                var part = Part(job);
                // The window between the tool's "opened" and "closed" log lines must contain a
                // windows dump, and our own button must be absent from it.
                var open = part.SkipWhile(l => !l.Contains("Quick configuration tool opened.")).TakeWhile(l => !l.Contains("Quick configuration tool closed.")).ToArray();
                Assert.NotEmpty(open);
                Assert.Contains(open, l => l.StartsWith("[screen] windows:"));
                Assert.False(Shown(open, ours), job);
            }
            // After the tool closes, the main menu draws "Continue" again.
            Assert.True(Shown(Part("menu").SkipWhile(l => !l.Contains("Quick configuration tool closed.")), "Continue"));
        }

        [Fact]
        public void PauseMenuAndMainMenuListModQuickConfigsPanelsAndOpenOne()
        {
            var pause = Part("pause");
            // Both the pause menu and the main menu list the config panel and log that they opened
            // it; the main menu's entry is labelled "Mod settings".
            Assert.True(Shown(pause, "Epic Loot") && Shown(pause, "Open setup"));
            Assert.Contains("[Info   :Ravenview] Mods: opened Epic Loot's config panel.", pause);
            var menu = Part("menu");
            Assert.True(Shown(menu, "Epic Loot") && Shown(menu, "Mod settings"));
            Assert.Contains("[Info   :Ravenview] Mods: opened Epic Loot's config panel.", menu);
        }

        [Fact]
        public void RestyleModWindowsOffLeavesTheirTableAndWindowsAsTheyAre()
        {
            // With restyling off, interaction still completes and the merchant still draws "Secret
            // stash", but the table never gets the spaced capital heading and nothing is restyled.
            var all = PlainRun();
            Assert.Contains("[host] interact piece_enchantingtable: done", all);
            Assert.True(Shown(all, "Secret stash"));
            Assert.False(Shown(all, Kick("Enchanting table")));
            Assert.DoesNotContain(all, l => l.Contains("Mods: restyling"));
        }
    }
}
