/*
 * Draws the whole guild screen in Unity's immediate-mode GUI through the Raldavex drawing helpers,
 * reading all guild data from GuildClient and sending player actions back through GuildClient.Send
 * with small payload lambdas. Draw runs on every GUI event: it scales the frame, handles Escape
 * and the optional shell header, then shows a loading label, the no-guild page, or the guild page
 * with its tab rail and a scroll view for the chosen tab. Each tab method lays out cards from top
 * to bottom and returns the height it used. That height is stored on Repaint and sizes the scroll
 * view on the next pass, so a tab's content height always lags one frame. Risky actions go through
 * Ask, which holds one pending confirmation; Draw paints it last and sets Raldavex.Blocked so the
 * page underneath does not react. Static fields hold drafts, selections and scroll positions
 * between frames, so there is one window state per process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using GalbeBex.UI;

namespace GalbeBex.Guilds
{
    /// <summary>
    /// The guild screen: left tab nav rail, proportional sizing, scroll views, key rebinding,
    /// confirmations and toasts — drawn with the Raldavex toolkit.
    /// </summary>
    public static class GuildWindow
    {
        /// <summary>
        /// Draw returns at once while this is false. Toggle, Open, OnEscape, the Esc buttons, the
        /// shell header and a shell tab switch change it, and every path here that clears it also
        /// calls OnClose.
        /// </summary>
        public static bool Visible;
        public static string LastError, LastInfo;
        /// <summary>
        /// True while the settings tab waits for a key. Draw sends the next key event to
        /// CaptureRebind before any other handling, and both Escape handling and ShellKeys stand
        /// aside while it is set.
        /// </summary>
        public static bool Rebinding;
        /// <summary>
        /// Id of the selected guild tab. It may hold any string, because DrawGuild falls back to
        /// "overview" when the id matches no row of Tabs or the player's rank lacks that tab's
        /// permission.
        /// </summary>
        static string _tab = "overview";
        /// <summary>
        /// Time.time of the last OpenAtBanner call; it starts at -999 so it is far in the past
        /// before any such call.
        /// </summary>
        static float _bannerOpenedAt = -999f;
        /// <summary>
        /// Game time of the last RequestSync sent while no state was loaded; Draw waits at least 3
        /// seconds between those requests.
        /// </summary>
        static float _syncAsked;
        /// <summary>
        /// Copied from RaldavexInventory.Enabled at the start of every Draw. When set, the shared
        /// shell header supplies the padding and the close control, and this window's own Esc
        /// buttons are not drawn.
        /// </summary>
        static bool _shell;
        /// <summary>
        /// Y where page content starts, set on every Draw: the padding alone, or RaldavexShell.Top
        /// below the shell header.
        /// </summary>
        static float _top;

        /// <summary>
        /// Guild color choices as "#RRGGBB" strings. Swatches parses each one with HexRgb and
        /// compares it with the stored 24-bit color, so the list order is the order of the swatches
        /// on screen.
        /// </summary>
        static readonly string[] Palette = { "#c9a25a", "#b86b5c", "#8fa86a", "#6a9aa8", "#9184d9", "#a87fa0", "#9397ab", "#d6c7a8" };
        /// <summary>
        /// 24 glyphs. RuneOf indexes this array modulo its length, and EmblemChoices takes at most
        /// this many emblems, so the first 24 emblem positions each map to a different glyph.
        /// </summary>
        static readonly string[] Runes =
        {
            "ᛟ", "ᚦ", "ᛉ", "ᛏ", "ᚱ", "ᚲ", "ᛇ", "ᛗ", "ᚹ", "ᛜ", "ᚠ", "ᚢ",
            "ᚨ", "ᚷ", "ᚺ", "ᚾ", "ᛁ", "ᛃ", "ᛈ", "ᛊ", "ᛒ", "ᛖ", "ᛚ", "ᛞ",
        };

        /// <summary>
        /// Flips visibility and runs the matching hook. Opening may request a sync and resets
        /// drafts; closing drops rebinding, the confirmation and keyboard focus.
        /// </summary>
        public static void Toggle()
        {
            Visible = !Visible;
            if (Visible) OnOpen();
            else OnClose();
        }

        /// <summary>
        /// Always makes the window visible and runs OnOpen, even when it was already open. The tab
        /// name is lowercased and "banner" becomes "upgrades"; null or empty keeps the last
        /// selected tab, and an unknown name is stored and later replaced by the overview in
        /// DrawGuild.
        /// </summary>
        public static void Open(string tab = null)
        {
            Visible = true;
            string t = (tab ?? "").ToLowerInvariant();
            if (t == "banner") t = "upgrades";
            if (t.Length > 0) _tab = t;
            OnOpen();
        }

        /// <summary>
        /// Stamps _bannerOpenedAt with the current game time, then opens on the upgrades tab
        /// through Open, which also runs OnOpen.
        /// </summary>
        public static void OpenAtBanner(Vector3 bannerPos)
        {
            _bannerOpenedAt = Time.time;
            Open("upgrades");
        }

        /// <summary>
        /// Escape unwinds one layer per press. A pending rebind is cancelled first, then an open
        /// confirmation is dropped, and only when neither is active does the window close and run
        /// OnClose.
        /// </summary>
        public static void OnEscape()
        {
            if (Rebinding) { Rebinding = false; return; }
            if (_confirm != null) { _confirm = null; return; }
            Visible = false;
            OnClose();
        }

        /// <summary>
        /// A sync is asked for only when some state already exists; while nothing is loaded, Draw
        /// itself requests a sync every 3 seconds. The info editor and any pending confirmation are
        /// cleared so a stale draft or dialog does not appear when the window opens again.
        /// </summary>
        static void OnOpen()
        {
            if (GuildClient.HasState) GuildClient.RequestSync();
            _editing = false;
            _confirm = null;
        }

        /// <summary>
        /// Clears the rebind wait and the confirmation. FocusControl(null) removes keyboard focus,
        /// so no text field keeps focus after the window is hidden.
        /// </summary>
        static void OnClose()
        {
            Rebinding = false;
            _confirm = null;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Turns server messages into toasts, but only while the window is shown. Empty texts,
        /// guild chat lines and message-of-the-day updates are skipped, and MsgKind.Error selects
        /// the error icon and color.
        /// </summary>
        public static void OnServerMessage(MsgKind kind, string text)
        {
            if (!Visible || string.IsNullOrEmpty(text)) return;
            if (kind == MsgKind.GuildChat || kind == MsgKind.Motd) return;
            Toast(kind == MsgKind.Error, text);
        }

        /// <summary>
        /// Outer margin in logical units: 2.6% of Raldavex.W2, clamped to 14..40. For example, W2 =
        /// 1000 gives 26, and W2 = 2000 gives 52, which is clamped to 40.
        /// </summary>
        static float Pad => Mathf.Clamp(Raldavex.W2 * 0.026f, 14f, 40f);
        /// <summary>
        /// Maps single keys to shell tab indices: Tab 0, C 1, B 2, M 3, K 4, P 6. No key yields 5,
        /// the index Draw passes to the shell header for this screen. It returns -1 unless the
        /// event is a KeyDown while no control has keyboard focus, no confirmation is open and no
        /// rebind is waiting, so typing in a field never switches tabs. A matched key is consumed.
        /// </summary>
        static int ShellKeys()
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0 || _confirm != null || Rebinding) return -1;
            int t = e.keyCode == KeyCode.Tab ? 0 : e.keyCode == KeyCode.C ? 1 : e.keyCode == KeyCode.B ? 2 : e.keyCode == KeyCode.M ? 3 : e.keyCode == KeyCode.K ? 4 : e.keyCode == KeyCode.P ? 6 : -1;
            if (t >= 0) e.Use();
            return t;
        }

        // ═══ entry ═══

        public static void Draw()
        {
            // The whole window is skipped while hidden; nothing below runs, including toast
            // expiry.
            if (!Visible) return;
            // Without a local player the window closes itself, so no tab ever reads a null player.
            if (Player.m_localPlayer == null) { Visible = false; OnClose(); return; }
            // A null UiScale entry, or a value of 0.1 or less, falls back to a scale of 1.
            float ui = (GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f) ? GuildConfig.UiScale.Value : 1f;
            // Frame scale is screen height divided by 900, times the user scale, clamped to
            // 0.6..4. For example, a 1080-pixel screen at scale 1 gives 1.2, and at scale 1.5 it
            // gives 1.8.
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * ui, 0.6f, 4f));
            // In Unity's IMGUI a lower depth draws on top, so -100 places this window above GUI
            // drawn at higher depths.
            GUI.depth = -100;
            // Rebind capture runs first. CaptureRebind consumes the key, so the same press cannot
            // also reach the Escape check below or a shell shortcut.
            if (Rebinding) CaptureRebind();

            // Esc while a field has focus closes the confirmation, or else just drops the focus.
            Event ek = Event.current;
            if (ek.type == EventType.KeyDown && ek.keyCode == KeyCode.Escape && GUIUtility.keyboardControl != 0) { ek.Use(); if (_confirm != null) _confirm = null; else GUI.FocusControl(null); }
            // Blocked stays set for the page while a confirmation is open. It is lifted only
            // around DrawConfirm and reset before each EndFrame, including the two early returns
            // in the shell branch.
            Raldavex.Blocked = _confirm != null;
            _shell = RaldavexInventory.Enabled;
            Backblur.Draw(0.6f);
            // The shell supplies its own padding rule from the logical width; without the shell
            // the local Pad clamp applies.
            float pad = _shell ? RaldavexShell.Pad(Raldavex.W2) : Pad;
            _top = pad;
            if (_shell)
            {
                Player sp = Player.m_localPlayer;
                // The header is told that this screen is index 5. It returns a clicked tab index,
                // or a negative value when no tab was clicked, and its close callback hides the
                // window directly.
                int key = RaldavexShell.Header(pad, pad, Raldavex.W2 - 2 * pad, 5, sp.GetInventory(), sp, () => { Visible = false; OnClose(); });
                _top = RaldavexShell.Top(pad);
                // Header clicks take precedence; keyboard shortcuts are read only when the header
                // returned no tab.
                if (key < 0) key = ShellKeys();
                // Switching to another shell tab closes this window and hands over to
                // RaldavexShell.OpenTab. Blocked is reset and the frame ended here, because the
                // rest of Draw is skipped. A result of 5 keeps this screen open.
                if (key >= 0 && key != 5) { Visible = false; OnClose(); RaldavexShell.OpenTab(key); Raldavex.Blocked = false; Raldavex.EndFrame(); return; }
                // The header's close callback may have hidden the window during this same call, so
                // the frame is closed out early.
                if (!Visible) { Raldavex.Blocked = false; Raldavex.EndFrame(); return; }
            }

            // Three page states: no data yet shows a centred loading label, loaded data with no
            // guild shows the found, invite and browse page, and otherwise the guild page is
            // drawn.
            if (!GuildClient.HasState)
            {
                // Sync requests are limited to one per 3 seconds of game time while waiting.
                // _syncAsked starts at 0, so the first request goes out once Time.time passes 3.
                if (Time.time - _syncAsked > 3f) { _syncAsked = Time.time; GuildClient.RequestSync(); }
                Raldavex.Label(new Rect(0, 0, Raldavex.W2, Raldavex.H2), "Loading guild data…", 16, Raldavex.N400, W.Regular, TextAnchor.MiddleCenter);
            }
            else if (GuildClient.Mine == null) DrawNoGuild(pad);
            else DrawGuild(pad);

            // Toasts are drawn after the page so they sit on top of it, and before the
            // confirmation so the dialog's dimming covers them.
            DrawToasts(pad);
            // Blocked is lifted only for the dialog, so its buttons respond while the page behind
            // stays inert.
            if (_confirm != null) { Raldavex.Blocked = false; DrawConfirm(); }
            Raldavex.Blocked = false;
            Raldavex.EndFrame();
        }

        // ═══ context ═══

        static Guild G => GuildClient.Mine;
        /// <summary>
        /// Local player id, used in every leader, membership and "you" comparison in this window.
        /// </summary>
        static long Me => GuildClient.LocalPid;
        static bool Has(Perm p) => GuildClient.Has(p);

        /// <summary>Deterministic rune for any emblem.</summary>
        public static string RuneOf(string emblem)
        {
            // Emblems found in the rules list use their list position. Any other string, with null
            // treated as empty, uses the absolute value of its hash code. Both are wrapped by the
            // rune count, so with 24 runes list position 25 shows the same rune as position 1.
            int i = GuildClient.Rules.EmblemList.IndexOf(emblem);
            if (i < 0) i = Math.Abs((emblem ?? "").GetHashCode());
            return Runes[i % Runes.Length];
        }
        /// <summary>
        /// At most 24 emblems are offered, the length of Runes. The info editor and the founding
        /// form both pick from this list, and DrawNoGuild resets the founding draft to its first
        /// entry when the draft is not in it.
        /// </summary>
        static List<string> EmblemChoices => GuildClient.Rules.EmblemList.Take(Runes.Length).ToList();

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque Color. For example, 0xFF8000 gives (1, 0.502,
        /// 0). Bits above the low 24 are ignored.
        /// </summary>
        static Color RgbColor(int rgb) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        /// <summary>
        /// Strips the leading '#' and parses the rest as base 16, so "#ff8000" gives 0xFF8000, the
        /// same packing that RgbColor reads.
        /// </summary>
        static int HexRgb(string hex) => Convert.ToInt32(hex.TrimStart('#'), 16);

        /// <summary>
        /// Rank position of the local player, where 0 is the leader. The leader is always 0
        /// whatever rank id is stored. A player missing from the member list gets the last index,
        /// the weakest position in the index comparisons made by the members and ranks tabs.
        /// </summary>
        static int MyIdx(Guild g)
        {
            if (Me == g.LeaderId) return 0;
            Member m = g.GetMember(Me);
            return m == null ? g.Ranks.Count - 1 : g.RankIndex(m.RankId);
        }
        /// <summary>
        /// The leader maps to 0; a negative RankIndex result is raised to 0.
        /// </summary>
        static int RankIdxOf(Guild g, Member m) => m.PlayerId == g.LeaderId ? 0 : Mathf.Max(0, g.RankIndex(m.RankId));
        /// <summary>
        /// The index is clamped into the rank list, so every member resolves to some rank even when
        /// the stored rank id is out of range.
        /// </summary>
        static Rank RankOf(Guild g, Member m) => g.Ranks[Mathf.Clamp(RankIdxOf(g, m), 0, g.Ranks.Count - 1)];
        /// <summary>
        /// Shows a dash when the local player is not in the member list.
        /// </summary>
        static string MyRankName(Guild g) { Member m = g.GetMember(Me); return m == null ? "—" : RankOf(g, m).Name; }
        /// <summary>
        /// Member cap, derived by the rules from the guild's "Members" upgrade level. The header,
        /// the overview and the local invite and accept checks all use it.
        /// </summary>
        static int MaxMembers(Guild g) => GuildClient.Rules.MembersMax(g.UpgradeLevel("Members"));
        /// <summary>
        /// XP needed for the next level, never below 1, so the header bar's Xp / need ratio never
        /// divides by zero.
        /// </summary>
        static long XpNeed(Guild g) => Math.Max(1, GuildClient.Rules.XpForLevel(g.Level));

        /// <summary>
        /// Relative time from a UTC tick count, where 0 or less means unknown. The buckets are:
        /// under a minute "Just now", under an hour whole minutes, under a day whole hours, under
        /// two days "Yesterday", and otherwise whole days. For example, 90 minutes gives "1 h ago"
        /// and 50 hours gives "2 days ago".
        /// </summary>
        static string Ago(long ticks)
        {
            if (ticks <= 0) return "—";
            var d = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - ticks);
            if (d.TotalMinutes < 1) return "Just now";
            if (d.TotalHours < 1) return ((int)d.TotalMinutes) + " m ago";
            if (d.TotalDays < 1) return ((int)d.TotalHours) + " h ago";
            if (d.TotalDays < 2) return "Yesterday";
            return ((int)d.TotalDays) + " days ago";
        }
        /// <summary>
        /// Stored UTC ticks are converted to local time and formatted as an abbreviated month and a
        /// day number. The invariant culture keeps the month names in English whatever the system
        /// locale is.
        /// </summary>
        static string Date(long ticks)
        {
            if (ticks <= 0) return "—";
            return new DateTime(ticks, DateTimeKind.Utc).ToLocalTime().ToString("MMM d", CultureInfo.InvariantCulture);
        }

        /// <summary>CSS-style flex in logical px: each item takes its basis, free space goes to items in
        /// proportion to grow, capped by max. Returns null when basis+gap overflow the
        /// row — the caller stacks instead.</summary>
        static float[] Flex(float total, float gap, float[] basis, float[] grow, float[] max = null)
        {
            // keep is the smallest width the row can have: all bases plus the gaps between items.
            // Half a unit of slack absorbs float rounding. For example, total 700 with gap 16 and
            // bases 420 and 260 gives keep 696, which fits; a total of 690 returns null.
            float keep = basis.Sum() + gap * (basis.Length - 1);
            if (keep > total + 0.5f) return null;
            float[] width = (float[])basis.Clone();
            float free = total - keep;
            List<int> open = Enumerable.Range(0, width.Length).ToList();
            // At most four passes hand out the leftover space. An item that reaches its max leaves
            // the open set, and the space it could not take goes to the remaining items in the
            // next pass.
            for (int pass = 0; pass < 4 && free > 0.5f && open.Count > 0; pass++)
            {
                float growSum = open.Sum(i => grow[i]);
                // When no open item has any grow weight, the remaining free space is left unused.
                if (growSum <= 0) break;
                float spent = 0;
                // The loop walks a copy, because capped items are removed from open inside it.
                foreach (int i in open.ToList())
                {
                    // Each open item gets a share in proportion to its weight. Continuing the 700
                    // example, free space 4 with weights 2 and 1 adds 2.67 and 1.33, giving widths
                    // 422.67 and 261.33.
                    float give = free * grow[i] / growSum;
                    // A max of 0 or less means uncapped. A capped item grows only up to its max,
                    // and then stops receiving space.
                    if (max != null && max[i] > 0 && width[i] + give > max[i]) { give = max[i] - width[i]; open.Remove(i); }
                    width[i] += give;
                    spent += give;
                }
                free -= spent;
            }
            return width;
        }

        /// <summary>How many columns of at least `min` logical width fit — never fewer than one.</summary>
        static int Cols(float w, float min, float gap) => Mathf.Max(1, Mathf.FloorToInt((w + gap) / (min + gap)));

        /// <summary>Aura emanating from an element: a few dim, growing strokes behind it.</summary>
        static void Glow(Rect r, float radius)
        {
            // Draws three accent rings at 7% alpha, from the outermost inward. Ring i sits i × 4
            // units outside the rect with a stroke of i × 4 and a radius grown by the same amount,
            // so the offsets are 12, 8 and 4.
            for (int i = 3; i >= 1; i--)
            {
                float k = i * 4f;
                Raldavex.Ring(new Rect(r.x - k, r.y - k, r.width + 2 * k, r.height + 2 * k), Raldavex.A(Raldavex.Accent, 0.07f), radius + k, k);
            }
        }

        /// <summary>Selectable tile: framed when idle, glowing + accented when selected.</summary>
        static void SelBox(Rect r, bool sel, float radius = 8f)
        {
            // The fill is drawn first so that the glow and the ring are painted over it. Selected
            // tiles get a 1-unit accent ring; idle tiles get a 1-unit neutral ring.
            Raldavex.Fill(r, sel ? Raldavex.A900 : Raldavex.SlotBg, radius);
            if (sel) { Glow(r, radius); Raldavex.Ring(r, Raldavex.Accent, radius, 1f); }
            else Raldavex.Ring(r, Raldavex.N800, radius, 1);
        }

        /// <summary>Emblem-as-avatar: the rune in a ring colored like the guild, over a dark well.</summary>
        static void EmblemBox(Rect r, string emblem, Color ring, float rune, float ringW = 2, float radius = 8, bool fill = true)
        {
            // Passing fill false lets the caller paint its own background first, as the founding
            // preview does over its dark panel.
            if (fill) Raldavex.Fill(r, Raldavex.N900, radius);
            Raldavex.Ring(r, ring, radius, ringW);
            Raldavex.Rune(r, RuneOf(emblem), rune, Raldavex.Text);
        }

        /// <summary>A two-column key/value row with a bottom rule.</summary>
        static void KV(float x, float y, float w, string k, string v)
        {
            // The key takes the left 45%, and the value is right-aligned in a rect running from
            // 30% to the full width. The two rects overlap, so a long value can extend left past
            // where the key column ends. Rows are 44 tall, with the rule on their last unit.
            Raldavex.Label(new Rect(x, y, w * 0.45f, 44), k, 14, Raldavex.N400, W.Regular);
            Raldavex.Label(new Rect(x + w * 0.3f, y, w * 0.7f, 44), v, 14, Raldavex.Text, W.Medium, TextAnchor.MiddleRight);
            Raldavex.Rule(x, y + 43, w);
        }

        /// <summary>
        /// Only exactly 1 takes the singular, so 0 reads "0 members".
        /// </summary>
        static string Plural(long n, string one, string many) => n + " " + (n == 1 ? one : many);

        // ═══ confirmation + toasts ═══

        sealed class Confirm { public string Title, Body, Verb; public Action Run; public bool Danger; }
        /// <summary>
        /// The single pending confirmation; a new Ask replaces any earlier one. While it is set,
        /// Draw blocks the page, Escape and outside clicks dismiss it, and ShellKeys ignores keys.
        /// </summary>
        static Confirm _confirm;
        /// <summary>
        /// Timestamps use unscaled time, so a toast expires at real-time pace even when the game's
        /// time scale is slowed or stopped.
        /// </summary>
        sealed class ToastItem { public string Text; public bool Error; public float At; }
        /// <summary>
        /// Oldest toast first. Toast keeps at most 4 entries, and DrawToasts removes entries older
        /// than 3.6 seconds.
        /// </summary>
        static readonly List<ToastItem> _toasts = new List<ToastItem>();

        /// <summary>
        /// Only stores the request; nothing runs until the primary button in DrawConfirm is
        /// pressed. Every caller here passes a lambda over locals such as ids, names and amounts,
        /// so the action sends the values captured when the button was pressed.
        /// </summary>
        static void Ask(string title, string body, string verb, Action run, bool danger = false)
        {
            _confirm = new Confirm { Title = title, Body = body, Verb = verb, Run = run, Danger = danger };
        }

        /// <summary>
        /// The card is at most 440 wide and leaves 12 units on each side on narrow screens. Its
        /// height adds the fixed title, gap and button rows to the wrapped body height, and the
        /// card is centred on the logical screen.
        /// </summary>
        static void DrawConfirm()
        {
            Confirm c = _confirm;
            float w = Mathf.Min(440f, Raldavex.W2 - 24);
            float pad = 11.2f;
            float inner = w - 2 * pad;
            float bodyH = Raldavex.WrapHeight(c.Body, 14, inner);
            // The sum matches the layout steps below: pad, a 26 title plus 8.4 (the 34.4 step),
            // the body, 8.4 + 5.6, the 30-unit button row, and pad. Changing one side without the
            // other misplaces the buttons relative to the card.
            float h = pad + 26 + 8.4f + bodyH + 8.4f + 5.6f + 30 + pad;
            Rect r = new Rect((Raldavex.W2 - w) / 2, (Raldavex.H2 - h) / 2, w, h);
            // A half-opaque dark fill over the whole screen dims the page behind the card.
            Raldavex.Fill(new Rect(0, 0, Raldavex.W2, Raldavex.H2), Raldavex.A(Raldavex.N900, 0.5f));
            // A click outside the card dismisses the dialog and is consumed, so it never reaches
            // the widgets underneath. The card rect goes through Raldavex.P before it is compared with
            // the mouse position.
            if (Event.current.type == EventType.MouseDown && !Raldavex.P(r).Contains(Event.current.mousePosition))
            { _confirm = null; Event.current.Use(); return; }
            // A back action from RaldavexPad also closes the dialog. It is checked only on
            // Repaint, which happens once per frame, rather than on every GUI event.
            if (Event.current.type == EventType.Repaint && RaldavexPad.Back()) { _confirm = null; return; }
            Raldavex.Card(r, 3);
            float y = r.y + pad;
            Raldavex.Label(new Rect(r.x + pad, y, inner, 26), c.Title, 20, Raldavex.Text, W.Medium);
            y += 34.4f;
            Raldavex.Label(new Rect(r.x + pad, y, inner, bodyH), c.Body, 14, Raldavex.A(Raldavex.Text, 0.85f), W.Regular, TextAnchor.UpperLeft, true);
            y += bodyH + 8.4f + 5.6f;
            float primaryW = Raldavex.ButtonWidth(c.Verb, null, Btn.Primary);
            float cancelW = Raldavex.ButtonWidth("Cancel", null, Btn.Secondary);
            if (Raldavex.Button(new Rect(r.xMax - pad - primaryW, y, primaryW, 30), c.Verb, Btn.Primary, null, false, c.Danger ? Raldavex.Danger : Raldavex.Accent))
            {
                // The dialog is cleared before the action runs, so an action that calls Ask again
                // is not overwritten afterwards. Exceptions are logged instead of breaking the GUI
                // pass.
                Action run = c.Run; _confirm = null;
                try { run(); } catch (Exception e) { Plugin.Log.LogError(e); }
            }
            // Cancel sits 5.6 units to the left of the primary button, and both are right-aligned
            // to the card padding.
            if (Raldavex.Button(new Rect(r.xMax - pad - primaryW - 5.6f - cancelW, y, cancelW, 30), "Cancel", Btn.Secondary)) _confirm = null;
        }

        /// <summary>
        /// Appends with an unscaled timestamp and trims from the front, so a fifth toast pushes out
        /// the oldest one.
        /// </summary>
        static void Toast(bool error, string text)
        {
            _toasts.Add(new ToastItem { Text = text, Error = error, At = Time.unscaledTime });
            while (_toasts.Count > 4) _toasts.RemoveAt(0);
        }

        /// <summary>
        /// Expired toasts are removed first. The loop then walks from the newest entry and stacks
        /// cards upward from the bottom-right corner, so the newest toast sits lowest.
        /// </summary>
        static void DrawToasts(float pad)
        {
            _toasts.RemoveAll(t => Time.unscaledTime - t.At > 3.6f);
            float bottom = Raldavex.H2 - pad;
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                ToastItem t = _toasts[i];
                // Text width is capped at 328, so longer texts wrap. The card adds 52 to the text
                // width for the icon and margins, and 20 to the wrapped height, which is at least
                // 20.
                float tw = Mathf.Min(Raldavex.Measure(t.Text, 14, W.Regular).x, 328);
                float th = Mathf.Max(20, Raldavex.WrapHeight(t.Text, 14, tw + 1));
                float width = tw + 52;
                float height = th + 20;
                Rect r = new Rect(Raldavex.W2 - pad - width, bottom - height, width, height);
                Raldavex.Card(r, 3, 8);
                Raldavex.Icon(new Rect(r.x + 14, r.y, 18, height), t.Error ? "ph-warning-circle" : "ph-check-circle", 18,
                    t.Error ? Raldavex.Danger : Raldavex.Accent);
                Raldavex.Label(new Rect(r.x + 42, r.y + 10, tw + 1, th),
                    t.Text, 14, Raldavex.Text, W.Regular, TextAnchor.MiddleLeft, true);
                // Each toast moves the next stacking position up by its own height plus an 8-unit
                // gap.
                bottom -= height + 8;
            }
        }

        // ═══ layout: nav rail + scrolling content ═══

        // id, label, icon, perm gate (empty = always)
        static readonly string[][] Tabs =
        {
            new[] { "overview", "Overview", "ph-house-line", "" },
            new[] { "members", "Members", "ph-users-three", "" },
            new[] { "ranks", "Ranks", "ph-crown-simple", "ManageRanks" },
            new[] { "vault", "Vault", "ph-vault", "" },
            new[] { "log", "Log", "ph-scroll", "ViewLog" },
            new[] { "diplo", "Diplomacy", "ph-handshake", "" },
            new[] { "upgrades", "Upgrades", "ph-flag-banner", "" },
            new[] { "chat", "Chat", "ph-chats-circle", "GuildChat" },
            new[] { "map", "Map pins", "ph-map-pin", "" },
            new[] { "ach", "Achievements", "ph-trophy", "" },
            new[] { "settings", "Settings", "ph-gear-six", "" },
        };

        /// <summary>
        /// Scroll position per tab id, so each tab keeps its place when the player switches away
        /// and back.
        /// </summary>
        static readonly Dictionary<string, Vector2> _scroll = new Dictionary<string, Vector2>();
        /// <summary>
        /// Content height per tab, measured on the previous Repaint and used as the scroll extent
        /// on the next pass.
        /// </summary>
        static readonly Dictionary<string, float> _contentH = new Dictionary<string, float>();

        /// <summary>
        /// An empty permission string means open to all. "GuildChat" is locked whenever the server
        /// rules turn chat off, even for ranks holding the permission. Every other non-empty entry
        /// is parsed with Enum.Parse, so it must be a Perm member name, or the parse throws.
        /// </summary>
        static bool TabLocked(string perm)
        {
            if (string.IsNullOrEmpty(perm)) return false;
            if (perm == "GuildChat" && !GuildClient.Rules.GuildChat) return true;
            return !Has((Perm)Enum.Parse(typeof(Perm), perm));
        }

        /// <summary>
        /// Lays out the guild page from top to bottom: a 76-unit header, a rule and a 17-unit gap,
        /// then the 210-wide tab rail on the left and the selected tab's content to its right,
        /// filling down to the bottom padding.
        /// </summary>
        static void DrawGuild(float pad)
        {
            Guild g = G;
            float w = Raldavex.W2 - 2 * pad;
            float y = _top;

            DrawHeader(pad, y, w, g);
            y += 76;
            Raldavex.Rule(pad, y, w);
            y += 17;

            // A tab the rank can no longer open falls back to the overview.
            string tab = _tab;
            // The lookup runs on every pass, so losing a permission moves the player off the tab
            // on the next frame.
            string[] cur = Tabs.FirstOrDefault(t => t[0] == tab);
            if (cur == null || TabLocked(cur[3]))
                tab = _tab = "overview";

            float rail = pad;
            float railY = y;
            float railW = 210;
            foreach (var entry in Tabs)
            {
                Rect r = new Rect(rail, railY, railW, 41);
                bool locked = TabLocked(entry[3]);
                bool on = tab == entry[0];
                // The selected row keeps a thin accent edge on its left.
                if (on)
                {
                    // The accent fill is painted over by a fill shifted 2 units right, leaving a
                    // 2-unit accent strip on the left of the selected row.
                    Raldavex.Fill(r, Raldavex.Accent, 8);
                    Raldavex.Fill(new Rect(r.x + 2, r.y, r.width - 2, r.height), Raldavex.A900, 8);
                }
                else if (!locked && Raldavex.Hover(r)) Raldavex.Fill(r, Raldavex.A(Raldavex.Text, 0.04f), 8);
                // Locked rows are drawn at 45% alpha with a lock icon and a tooltip, and they
                // ignore clicks.
                float alpha = locked ? 0.45f : 1f;
                Color c = Raldavex.A(on ? Raldavex.Text : Raldavex.N400, alpha);
                Raldavex.Icon(new Rect(r.x + 12, r.y, 18, r.height), entry[2], 18, c);
                Raldavex.Label(new Rect(r.x + 42, r.y, r.width - 80, r.height), entry[1], 15, c, W.Medium);
                string badge = "";
                // The Members badge counts incoming applications and shows only to ranks with
                // Invite. The Diplomacy badge counts open offers that involve this guild and came
                // from the other side.
                if (entry[0] == "members" && Has(Perm.Invite))
                { int apps = GuildClient.GuildInvites.Count(i => i.IsApplication); if (apps > 0) badge = apps.ToString(); }
                if (entry[0] == "diplo")
                { int offers = GuildClient.Diplo.Values.Count(d => (d.A == g.Id || d.B == g.Id) && d.Offer != OfferKind.None && d.OfferFrom != g.Id); if (offers > 0) badge = offers.ToString(); }
                if (locked) Raldavex.Icon(new Rect(r.xMax - 36, r.y, 13, r.height), "ph-lock-simple", 13, c);
                if (badge.Length > 0) Raldavex.Label(new Rect(r.xMax - 30, r.y, 18, r.height), badge, 12, Raldavex.A300, W.Regular, TextAnchor.MiddleRight);
                if (locked) Raldavex.Tip(r, "Your rank lacks this permission");
                else if (Raldavex.Click(r) && !on) { _tab = entry[0]; _vaultSel = -1; GUI.FocusControl(null); }
                railY += 43;
            }

            // Content starts 20 units to the right of the 210-unit rail and runs to the right
            // padding.
            float contentLeft = pad + railW + 20;
            float contentW = Raldavex.W2 - pad - contentLeft;
            Rect view = new Rect(contentLeft, y, contentW, Raldavex.H2 - pad - y);

            if (tab == "chat")
            {
                // Chat sizes its own panel and scrolls its own log.
                TabChat(view, g);
                return;
            }
            // On the first visit to a tab no measurement exists yet, so the view height stands in
            // as the content height.
            _scroll.TryGetValue(tab, out Vector2 scroll);
            if (!_contentH.TryGetValue(tab, out float lastH)) lastH = view.height;
            scroll = Raldavex.BeginScroll(view, scroll, lastH);
            float cw = contentW - 8;
            // Every tab returns its own height so the scroll view can reach its end.
            float measured = 0;
            switch (tab)
            {
                case "overview": measured = TabOverview(cw, g); break;
                case "members": measured = TabMembers(cw, g); break;
                case "ranks": measured = TabRanks(cw, g); break;
                case "vault": measured = TabVault(cw, g); break;
                case "log": measured = TabLog(cw, g); break;
                case "diplo": measured = TabDiplomacy(cw, g); break;
                case "upgrades": measured = TabUpgrades(cw, g); break;
                case "map": measured = TabMap(cw, view.height, g); break;
                case "ach": measured = TabAchievements(cw, g); break;
                case "settings": measured = TabSettings(cw); break;
            }
            // EndScroll gets the same lastH that BeginScroll got, not this pass's measurement, so
            // both calls agree within a frame.
            Raldavex.EndScroll(view, scroll, lastH);
            _scroll[tab] = scroll;
            // Heights are stored only on Repaint, after every widget of the tab has drawn; the
            // extra 4 leaves a small margin at the bottom.
            if (Event.current.type == EventType.Repaint) _contentH[tab] = measured + 4;
        }

        // ═══ header ═══

        static void DrawHeader(float x, float y, float w, Guild g)
        {
            Color ring = g.Color;
            EmblemBox(new Rect(x, y, 60, 60), g.Emblem, ring, 32);
            float tx = x + 76;
            // The name is measured so that the tag chip can start 10 units after it.
            float nameW = Raldavex.Measure(g.Name, 26, W.Medium).x;
            Raldavex.Label(new Rect(tx, y + 1, nameW + 4, 34), g.Name, 26, Raldavex.Text, W.Medium);
            Raldavex.Tag(tx + nameW + 10, y + 6, g.Tag, TagKind.Outline, null, null, null, 22);
            // The meta line uses rich text. The rank name is escaped with Util.Esc before it goes
            // inside the color tag, and the color is A300 written as RGB hex.
            string meta = "Level " + g.Level + " · " + g.Members.Count + " / " + MaxMembers(g) + " members · You are <color=#" +
                UnityEngine.ColorUtility.ToHtmlStringRGB(Raldavex.A300) + ">" + Util.Esc(MyRankName(g)) + "</color>";
            float metaW = Raldavex.Measure(meta, 13, W.Regular, true).x;
            Raldavex.Label(new Rect(tx, y + 36, metaW + 4, 20), meta, 13, Raldavex.N400, W.Regular, TextAnchor.MiddleLeft, rich: true);
            // blockW is the wider of the name-plus-tag block and the meta line; the XP bar starts
            // 28 units after it.
            float blockW = Mathf.Max(nameW + 10 + Raldavex.TagWidth(g.Tag, 11), metaW);

            float rightEnd = x + w;
            float closeW = Raldavex.ButtonWidth("Esc", "ph-x", Btn.Secondary);
            // With the shell active the close button is not drawn, but its width is still reserved
            // below, so the figures on the right keep the same position in both modes.
            if (!_shell)
            {
                if (Raldavex.Button(new Rect(rightEnd - closeW, y + 15, closeW, 30), "Esc", Btn.Secondary, "ph-x")) { Visible = false; OnClose(); }
            }
            rightEnd -= closeW + 20;

            // Right to left: coins, then points, then an XP bar in the gap after the name block.
            string coins = Raldavex.Num(g.Treasury);
            float coinsW = Raldavex.Measure(coins, 14, W.Regular).x;
            Raldavex.Label(new Rect(rightEnd - coinsW, y, coinsW + 2, 60), coins, 14, Raldavex.Text, W.Regular);
            Raldavex.Icon(new Rect(rightEnd - coinsW - 22, y, 16, 60), "ph-coins", 16, Raldavex.Accent);
            // Each figure reserves its text width plus 22 for the icon. The coins figure also
            // leaves a 20-unit gap before the points figure.
            rightEnd -= coinsW + 22 + 20;
            string pts = g.Points + " pts";
            float ptsW = Raldavex.Measure(pts, 14, W.Regular).x;
            Raldavex.Label(new Rect(rightEnd - ptsW, y, ptsW + 2, 60), pts, 14, Raldavex.Text, W.Regular);
            Raldavex.Icon(new Rect(rightEnd - ptsW - 22, y, 16, 60), "ph-star-four", 16, Raldavex.Accent);
            rightEnd -= ptsW + 22;

            float barX = tx + blockW + 28;
            // The bar is at most 260 wide and must end 28 units before the points figure. It is
            // drawn only when more than 120 units remain, so on narrow windows it disappears
            // instead of shrinking further.
            float barW = Mathf.Min(260, rightEnd - 28 - barX);
            if (barW > 120)
            {
                bool max = g.Level >= GuildClient.Rules.MaxLevel;
                long need = XpNeed(g);
                string right = max ? "Max level" : Raldavex.Num(g.Xp) + " / " + Raldavex.Num(need) + " XP";
                Raldavex.Label(new Rect(barX, y + 14, barW, 18), "Guild XP", 12, Raldavex.N400, W.Regular);
                Raldavex.Label(new Rect(barX, y + 14, barW, 18), right, 12, Raldavex.Text, W.Regular, TextAnchor.MiddleRight);
                // At max level the bar shows full. Otherwise the fill is Xp divided by need; for
                // example, 300 of 1200 gives 0.25.
                Raldavex.Bar(new Rect(barX, y + 38, barW, 4), max ? 1 : (float)g.Xp / need, Raldavex.Accent);
            }
        }

        // ═══ tab: overview ═══

        static bool _editing;
        /// <summary>
        /// Drafts for the Edit info card. Pressing Edit info copies them from the guild, and Save
        /// info sends all four together.
        /// </summary>
        static string _dMotd = "", _dDesc = "", _dEmblem = "";
        static int _dColor;
        /// <summary>
        /// Rename drafts for the leader's rename card.
        /// </summary>
        static string _rnName = "", _rnTag = "";
        /// <summary>
        /// Guild id that the rename drafts were loaded for; -1 forces a load on first use.
        /// </summary>
        static int _rnFor = -1;

        /// <summary>
        /// Two columns when 420 + 16 + 260 fit, with the message column taking twice the growth of
        /// the stats column. Otherwise both columns use the full width, and the stats card
        /// continues below the left column.
        /// </summary>
        static float TabOverview(float w, Guild g)
        {
            // Message of the day stays wide while the cards stack under it.
            float[] split = Flex(w, 16, new float[] { 420, 260 }, new float[] { 2, 1 });
            float mw = split != null ? split[0] : w;
            float sw = split != null ? split[1] : w;
            float y = 0;

            // 36 is the 18-unit card margin on each side.
            float cw = mw - 36;
            string motd = string.IsNullOrEmpty(g.Motd) ? "No message of the day yet." : g.Motd;
            float motdH = Raldavex.WrapHeight(motd, 18, cw, W.Regular);
            float descH = string.IsNullOrEmpty(g.Description) ? 0 : Raldavex.WrapHeight(g.Description, 14, cw, W.Regular);
            // Card height is 56 down to the message, then the message, an optional 10-unit gap
            // plus the description, and an 18-unit bottom margin.
            float mcH = 56 + motdH + (descH > 0 ? 10 + descH : 0) + 18;
            Raldavex.Card(new Rect(0, y, mw, mcH));
            Raldavex.KickerLabel(new Rect(18, y + 18, cw, 28), "Message of the day");
            float edit = Raldavex.ButtonWidth("Edit info", "ph-pencil-simple", Btn.Ghost);
            // The button is disabled without EditInfo. Pressing it reseeds every draft from the
            // current guild, discarding unsaved edits.
            if (Raldavex.Button(new Rect(mw - 18 - edit, y + 18, edit, 28), "Edit info", Btn.Ghost, "ph-pencil-simple", !Has(Perm.EditInfo)))
            { _editing = true; _dMotd = g.Motd ?? ""; _dDesc = g.Description ?? ""; _dColor = g.ColorRgb; _dEmblem = g.Emblem; }
            Raldavex.Label(new Rect(18, y + 56, cw, motdH), motd, 18, string.IsNullOrEmpty(g.Motd) ? Raldavex.N500 : Raldavex.Text, W.Regular, TextAnchor.UpperLeft, true);
            if (descH > 0) Raldavex.Label(new Rect(18, y + 56 + motdH + 10, cw, descH), g.Description, 14, Raldavex.N300, W.Regular, TextAnchor.UpperLeft, true);
            y += mcH + 16;

            // The editor and the rename card stack under the message card in the left column; only
            // the leader gets the rename card.
            if (_editing) y = EditInfoCard(y, mw, g) + 16;
            if (Me == g.LeaderId) y = RenameCard(y, mw, g) + 16;
            // Both columns are measured so scrolling reaches the end of the longer one.
            float rightY = y - 16;

            // In split mode the stats column starts at top 0, to the right of the left column.
            // Stacked, it starts at the current y, below the left column.
            float right = split != null ? mw + 16 : 0;
            float cardY = split != null ? 0 : y;
            GuildSummary me = GuildClient.MySummary;
            // The online count compares the roster with GuildClient.OnlineMembers by player id.
            int online = g.Members.Count(m => GuildClient.OnlineMembers.Contains(m.PlayerId));
            var rows = new List<string[]>
            {
                new[] { "Level", g.Level >= GuildClient.Rules.MaxLevel ? g.Level + " (max)" : g.Level.ToString() },
                new[] { "Guild points", g.Points.ToString() },
                new[] { "Treasury", Raldavex.Num(g.Treasury) + " coins" },
                new[] { "Members", g.Members.Count + " / " + MaxMembers(g) + " · " + online + " online" },
                new[] { "Your rank", MyRankName(g) },
                new[] { "Territory", g.HasBanner && me != null ? "Banner raised · " + me.TerritorySize.ToString("0") + " m square" : "No banner" },
            };
            // 12 units of padding plus 44 per KV row.
            float cardH = 12 + rows.Count * 44;
            Raldavex.Card(new Rect(right, cardY, sw, cardH));
            float ry = cardY + 6;
            foreach (var r in rows) { KV(right + 18, ry, sw - 36, r[0], r[1]); ry += 44; }
            cardY += cardH + 16;

            float leaveW = Raldavex.ButtonWidth("Leave guild", "ph-sign-out", Btn.Secondary);
            if (Raldavex.Button(new Rect(right, cardY, leaveW, 30), "Leave guild", Btn.Secondary, "ph-sign-out"))
            {
                // The confirmation text depends on leadership and on the rules' rejoin cooldown
                // hours. The same Leave request is sent when the dialog is confirmed.
                bool leader = Me == g.LeaderId;
                Ask("Leave " + g.Name + "?",
                    leader ? "Leaders must transfer leadership or disband first."
                           : "You will lose access to the vault and territory." +
                             (GuildClient.Rules.RejoinCooldownHours > 0 ? " A " + GuildClient.Rules.RejoinCooldownHours + "-hour rejoin cooldown applies." : ""),
                    "Leave", () => GuildClient.Send(Op.Leave), true);
            }
            // Disband is drawn only for the leader, in the danger color, and also goes through a
            // confirmation.
            if (Me == g.LeaderId && Raldavex.Button(new Rect(right + leaveW + 8, cardY, Raldavex.ButtonWidth("Disband", "ph-trash", Btn.Secondary), 30),
                "Disband", Btn.Secondary, "ph-trash", false, Raldavex.Danger))
            {
                Ask("Disband " + g.Name + "?", "This deletes the guild, its vault, treasury and territory for every member. It cannot be undone.",
                    "Disband", () => GuildClient.Send(Op.Disband), true);
            }
            cardY += 30;

            // Returns the bottom of whichever column ends lower, so the scroll view reaches both.
            return Mathf.Max(rightY, cardY);
        }

        /// <summary>
        /// The fixed 280 covers the top margin and the message, description and color rows (18 + 72
        /// + 126 + 64). The emblem grid, a gap, the 30-unit buttons and the bottom margin are added
        /// after it. Tiles are 40 wide with 6-unit gaps, so a row holds floor((cw + 6) / 46); for
        /// example, cw 400 fits 8 per row, and 24 emblems take 3 rows, 3 × 46 − 6 = 132.
        /// </summary>
        static float EditInfoCard(float y, float w, Guild g)
        {
            float mg = 18;
            float cw = w - 2 * mg;
            var choices = EmblemChoices;
            int per = Mathf.Max(1, Mathf.FloorToInt((cw + 6) / 46));
            float rowsH = Mathf.CeilToInt(choices.Count / (float)per) * 46 - 6;
            float h = 280 + (22 + rowsH) + 14 + 30 + 18;
            Raldavex.Card(new Rect(0, y, w, h), 2);
            float fy = y + 18;
            // The counters show the current length against the limits of 200 and 500 given to the
            // fields below.
            Raldavex.FieldLabel(new Rect(mg, fy, cw, 17), "Message of the day · " + _dMotd.Length + "/200");
            _dMotd = Raldavex.Field(new Rect(mg, fy + 22, cw, 36), "vo_motd", _dMotd, 200); fy += 72;
            Raldavex.FieldLabel(new Rect(mg, fy, cw, 17), "Description · " + _dDesc.Length + "/500");
            _dDesc = Raldavex.Field(new Rect(mg, fy + 22, cw, 90), "vo_desc", _dDesc, 500, multi: true); fy += 126;
            Raldavex.FieldLabel(new Rect(mg, fy, cw, 17), "Color");
            _dColor = Swatches(mg, fy + 22, _dColor); fy += 64;
            Raldavex.FieldLabel(new Rect(mg, fy, cw, 17), "Emblem");
            _dEmblem = EmblemPicker(mg, fy + 22, cw, _dEmblem); fy += 22 + rowsH + 14;
            float saveW = Raldavex.ButtonWidth("Save info", null, Btn.Primary), cancelW = Raldavex.ButtonWidth("Cancel", null, Btn.Secondary);
            if (Raldavex.Button(new Rect(w - mg - saveW, fy, saveW, 30), "Save info", Btn.Primary))
            {
                string motd = _dMotd, desc = _dDesc, emblem = _dEmblem; int col = _dColor;
                // Payload order is message, description, color, emblem. The drafts are copied into
                // locals first, so the lambda sends the values from the moment of the click.
                GuildClient.Send(Op.SetInfo, p => { p.Write(motd); p.Write(desc); p.Write(col); p.Write(emblem); });
                _editing = false;
            }
            if (Raldavex.Button(new Rect(w - mg - saveW - 8 - cancelW, fy, cancelW, 30), "Cancel", Btn.Secondary)) _editing = false;
            return y + h;
        }

        /// <summary>
        /// Only the low 24 bits of the selection are compared, so a stored color with extra high
        /// bits still highlights its swatch. A click returns the swatch's plain RGB value. When no
        /// swatch matches, none is ringed and the value is returned unchanged.
        /// </summary>
        static int Swatches(float x, float y, int selected)
        {
            for (int i = 0; i < Palette.Length; i++)
            {
                Rect r = new Rect(x + i * 36, y, 28, 28);
                int val = HexRgb(Palette[i]);
                if (val == (selected & 0xFFFFFF))
                {
                    Raldavex.Fill(new Rect(r.x - 4, r.y - 4, 36, 36), Raldavex.Accent, 18);
                    Raldavex.Fill(new Rect(r.x - 2, r.y - 2, 32, 32), Raldavex.Bg, 16);
                }
                Raldavex.Fill(r, Raldavex.Hex(Palette[i], 1f), 14);
                if (Raldavex.Click(r)) selected = val;
            }
            return selected;
        }

        /// <summary>
        /// Uses the same 46-unit tile grid that the callers use to count rows. Returns the clicked
        /// emblem, or the input unchanged when nothing was clicked.
        /// </summary>
        static string EmblemPicker(float x, float y, float w, string selected)
        {
            var choices = EmblemChoices;
            int per = Mathf.Max(1, Mathf.FloorToInt((w + 6) / 46));
            for (int i = 0; i < choices.Count; i++)
            {
                Rect r = new Rect(x + (i % per) * 46, y + (i / per) * 46, 40, 40);
                bool sel = choices[i] == selected;
                SelBox(r, sel);
                Raldavex.Rune(r, RuneOf(choices[i]), 20, Raldavex.Text);
                Raldavex.Tip(r, Util.ItemDisplayName(choices[i])); // the item name explains the rune on hover
                if (Raldavex.Click(r)) selected = choices[i];
            }
            return selected;
        }

        /// <summary>
        /// Drafts load once per guild id. After a rename is applied, the drafts already equal the
        /// new name and tag, so the Rename button turns off.
        /// </summary>
        static float RenameCard(float y, float w, Guild g)
        {
            if (_rnFor != g.Id) { _rnFor = g.Id; _rnName = g.Name; _rnTag = g.Tag; }
            float cw = w - 36;
            float btnW = Raldavex.ButtonWidth("Rename", null, Btn.Primary);
            float remain = cw - btnW - 24;
            // The two fields share the space left of the button 2:1 from bases of 200 and 90; when
            // that does not fit, a fixed 66/34 split is used instead.
            float[] fw = Flex(remain, 0, new float[] { 200, 90 }, new float[] { 2, 1 }) ?? new[] { remain * 0.66f, remain * 0.34f };
            float h = 122;
            Raldavex.Card(new Rect(0, y, w, h));
            float fy = y + 18;
            Raldavex.FieldLabel(new Rect(18, fy, fw[0], 17), "Rename guild");
            _rnName = Raldavex.Field(new Rect(18, fy + 22, fw[0], 36), "vo_rn_name", _rnName, 24);
            float tagX = 18 + fw[0] + 12;
            Raldavex.FieldLabel(new Rect(tagX, fy, fw[1], 17), "Tag");
            // The tag is uppercased on every pass, so typed letters show in capitals immediately.
            _rnTag = Raldavex.Field(new Rect(tagX, fy + 22, fw[1], 36), "vo_rn_tag", _rnTag, 4).ToUpperInvariant();
            // The first failing rule wins, with the name checked before the tag.
            string err = ValidName(_rnName) ?? ValidTag(_rnTag);
            bool same = _rnName == g.Name && _rnTag == g.Tag;
            // Disabled while either value is invalid or both equal the current name and tag; the
            // values sent are trimmed.
            if (Raldavex.Button(new Rect(18 + cw - btnW, fy + 22 + 3, btnW, 30), "Rename", Btn.Primary, null, err != null || same))
            { string n = _rnName.Trim(), t = _rnTag.Trim(); GuildClient.Send(Op.Rename, p => { p.Write(n); p.Write(t); }); }
            Raldavex.Label(new Rect(18, fy + 58 + 12, cw, 16), err ?? "Members see the new name immediately.", 12, err != null ? Raldavex.Danger : Raldavex.N500);
            return y + h;
        }

        /// <summary>
        /// Length is checked after trimming, so "  ab  " fails at 2 characters.
        /// </summary>
        static string ValidName(string n)
        {
            n = (n ?? "").Trim();
            if (n.Length < 3 || n.Length > 24) return "Name must be 3–24 characters.";
            // Rejects angle brackets, square brackets and newlines.
            if (n.IndexOfAny(new[] { '<', '>', '[', ']', '\n' }) >= 0) return "Name can’t contain < > [ ] or line breaks.";
            return null;
        }
        /// <summary>
        /// The tag is not trimmed here, so a space fails the letter-or-digit test.
        /// </summary>
        static string ValidTag(string t)
        {
            t = t ?? "";
            if (t.Length < 2 || t.Length > 4) return "Tag must be 2–4 letters or digits.";
            // char.IsLetterOrDigit alone accepts accented and other non-ASCII letters; the > 127
            // test limits tags to ASCII.
            foreach (char c in t) if (!char.IsLetterOrDigit(c) || c > 127) return "Tag must be 2–4 letters or digits.";
            return null;
        }

        // ═══ tab: members ═══

        static string _invName = "";

        /// <summary>
        /// The roster table goes on the left and the invite and application cards on the right,
        /// split 3:1 from bases of 480 and 280. The two stack when they do not fit.
        /// </summary>
        static float TabMembers(float w, Guild g)
        {
            float[] split = Flex(w, 16, new float[] { 480, 280 }, new float[] { 3, 1 });
            float lw = split != null ? split[0] : w;
            float rw = split != null ? split[1] : w;
            int myIdx = MyIdx(g);
            bool leader = Me == g.LeaderId;

            // Roster table — columns at fractions of the width, actions as icon buttons.
            var ordered = g.Members.OrderBy(m => RankIdxOf(g, m)).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Rows are 28 for the header and 47 per member.
            float hdrH = 28, rowH = 47;
            // Table height is 10 on top, the header, one row per member, and 10 at the bottom.
            float tableH = 10 + hdrH + ordered.Count * rowH + 10;
            Raldavex.Card(new Rect(0, 0, lw, tableH));
            float tx = 16, tw = lw - 32;
            // Columns start at 30%, 43.5% and 59% of the table width. If the Joined column plus 90
            // would run into the 150-unit actions area, the Rank and Last seen columns move and
            // Joined is pinned 80 units before the actions.
            float cMember = tx, cRank = tx + tw * 0.30f, cLast = tx + tw * 0.435f, cJoin = tx + tw * 0.59f;
            float actionsW = 150;
            if (cJoin + 90 > tx + tw - actionsW) { cRank = tx + tw * 0.34f; cLast = tx + tw * 0.48f; cJoin = tx + tw - actionsW - 80; }
            float ty = 10;
            Color hdrCol = Raldavex.A(Raldavex.Text, 0.6f);
            Raldavex.Label(new Rect(cMember + 5.6f, ty, 200, hdrH), Raldavex.Kicker("Member"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(cRank + 5.6f, ty, 120, hdrH), Raldavex.Kicker("Rank"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(cLast + 5.6f, ty, 120, hdrH), Raldavex.Kicker("Last seen"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(cJoin + 5.6f, ty, 120, hdrH), Raldavex.Kicker("Joined"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(tx + tw - actionsW, ty, actionsW - 5.6f, hdrH), Raldavex.Kicker("Actions"), 11, hdrCol, W.Regular, TextAnchor.MiddleRight);
            Raldavex.Rule(tx, ty + hdrH - 1, tw);
            ty += hdrH;
            foreach (Member m in ordered)
            {
                Rect rowR = new Rect(tx, ty, tw, rowH);
                if (Raldavex.Hover(rowR)) Raldavex.Fill(rowR, Raldavex.A(Raldavex.Text, 0.04f));
                bool online = GuildClient.OnlineMembers.Contains(m.PlayerId);
                int idx = RankIdxOf(g, m);
                // A leader may act on anyone but themselves; other members may act only on members
                // ranked below them (a higher index). Nobody acts on themselves or on the leader.
                bool actOn = (leader ? m.PlayerId != Me : idx > myIdx) && m.PlayerId != Me && m.PlayerId != g.LeaderId;

                // Presence dot at the row's left.
                Raldavex.Fill(new Rect(tx + 5.6f, ty + rowH / 2f - 4, 8, 8), online ? Raldavex.Accent : Raldavex.N700, 4);
                float nameW = Raldavex.Measure(m.Name, 14, W.Medium).x;
                float nameSpace = cRank - tx - 40;
                Raldavex.Label(new Rect(tx + 23.6f, ty, Mathf.Min(nameW + 2, nameSpace), rowH), m.Name, 14, Raldavex.Text, W.Medium);
                if (m.PlayerId == Me) Raldavex.Label(new Rect(tx + 23.6f + Mathf.Min(nameW, nameSpace) + 10, ty, 30, rowH), "you", 12, Raldavex.A300);
                Raldavex.Tag(cRank + 5.6f, ty + rowH / 2f - 11, RankOf(g, m).Name, idx == 0 ? TagKind.Accent : TagKind.Outline, null, null, null, 22);
                Raldavex.Label(new Rect(cLast + 5.6f, ty, cJoin - cLast - 8, rowH), online ? "Online" : Ago(m.LastSeenTicks), 14, Raldavex.N400, W.Regular);
                Raldavex.Label(new Rect(cJoin + 5.6f, ty, 90, rowH), Date(m.JoinedTicks), 14, Raldavex.N400, W.Regular);
                float bx = tx + tw - actionsW - 5.6f, by = ty + (rowH - 36) / 2f;
                long pid = m.PlayerId; string pname = m.Name;
                // Promote needs the permission, a target whose new rank stays below the actor's
                // (idx − 1 > myIdx), and never moves anyone into rank 0. For example, with the
                // actor at 1, a target at 3 may move to 2, but a target at 2 may not, because 1 is
                // not below 1.
                bool canP = Has(Perm.Promote) && actOn && idx - 1 > myIdx && idx > 1;
                // Demote stops at the last rank.
                bool canD = Has(Perm.Promote) && actOn && idx < g.Ranks.Count - 1;
                bool canK = Has(Perm.Kick) && actOn;
                // Only the leader may transfer leadership, to any member except themselves.
                bool canT = leader && m.PlayerId != Me;
                if (Raldavex.IconButton(new Rect(bx, by, 36, 36), "ph-caret-up", !canP, "Promote")) GuildClient.Send(Op.Promote, p => p.Write(pid));
                if (Raldavex.IconButton(new Rect(bx + 38, by, 36, 36), "ph-caret-down", !canD, "Demote")) GuildClient.Send(Op.Demote, p => p.Write(pid));
                if (Raldavex.IconButton(new Rect(bx + 76, by, 36, 36), "ph-user-minus", !canK, "Kick"))
                    Ask("Kick " + pname + "?", "They lose vault and territory access immediately.", "Kick", () => GuildClient.Send(Op.Kick, p => p.Write(pid)), true);
                // The dialog names rank 1 as the leader's new rank, or "an officer" when only one
                // rank exists.
                if (Raldavex.IconButton(new Rect(bx + 114, by, 36, 36), "ph-crown-simple", !canT, "Transfer leadership"))
                    Ask("Make " + pname + " leader?",
                        "You will become " + (g.Ranks.Count > 1 ? g.Ranks[1].Name : "an officer") + ". Only the new leader can undo this.",
                        "Transfer", () => GuildClient.Send(Op.TransferLeader, p => p.Write(pid)), true);
                Raldavex.Rule(tx, ty + rowH - 1, tw, Raldavex.RowRule);
                ty += rowH;
            }

            // ── right column: invite + applications, one measured stack
            float right = split != null ? lw + 16 : 0;
            // Stacked, the right column starts 16 units below the table.
            float cardY = split != null ? 0 : tableH + 16;

            bool canInvite = Has(Perm.Invite);
            // The extra 26 units hold the "can't invite" note.
            float inviteH = 100 + (canInvite ? 0 : 26);
            Raldavex.Card(new Rect(right, cardY, rw, inviteH));
            float bgA = canInvite ? 1 : 0.6f;
            Raldavex.KickerLabel(new Rect(right + 18, cardY + 18, rw - 36, 18), "Invite player", Raldavex.A(Raldavex.N500, bgA));
            float invW = Raldavex.ButtonWidth("Invite", null, Btn.Primary);
            // A submit on the invite field counts like pressing Invite. It is read before the
            // field is drawn, and only when the rank may invite.
            bool submit = canInvite && Raldavex.Submitted("vo_inv");
            _invName = Raldavex.Field(new Rect(right + 18, cardY + 46, rw - 36 - invW - 8, 36), "vo_inv", _invName, 32, "Player name", disabled: !canInvite);
            if (Raldavex.Button(new Rect(right + rw - 18 - invW, cardY + 49, invW, 30), "Invite", Btn.Primary, null, !canInvite) || submit)
            {
                string n = _invName.Trim();
                if (n.Length == 0) Toast(true, "Enter a player name.");
                else if (g.Members.Count >= MaxMembers(g)) Toast(true, "The guild is full — buy the Members upgrade.");
                else { GuildClient.Send(Op.Invite, p => p.Write(n)); _invName = ""; }
            }
            if (!canInvite) Raldavex.Label(new Rect(right + 18, cardY + 92, rw - 36, 16), "Your rank can’t invite.", 12, Raldavex.N500);
            cardY += inviteH + 16;

            // Applications and outgoing invites are split from one list, each newest first.
            var apps = GuildClient.GuildInvites.Where(i => i.IsApplication).OrderByDescending(i => i.Ticks).ToList();
            var outg = GuildClient.GuildInvites.Where(i => !i.IsApplication).OrderByDescending(i => i.Ticks).ToList();
            // The height mirrors the iy steps below: 42 to the first entry, 54 per application or
            // 24 for the empty note, 10, 24 for the second heading, 29 per invite or 22 for
            // "None.", and 18 at the bottom.
            float invListH = 42 + (apps.Count > 0 ? apps.Count * 54 : 24) + 10
                + 18 + 6 + (outg.Count > 0 ? outg.Count * 29 : 22) + 18;
            Raldavex.Card(new Rect(right, cardY, rw, invListH));
            float iy = cardY + 18;
            Raldavex.KickerLabel(new Rect(right + 18, iy, rw - 36, 18), "Applications · " + apps.Count);
            iy += 24;
            if (apps.Count == 0) { Raldavex.Label(new Rect(right + 18, iy, rw - 36, 20), "No pending applications.", 13, Raldavex.N500); iy += 24; }
            foreach (Invite app in apps)
            {
                Raldavex.Label(new Rect(right + 18, iy + 6, rw - 130, 22), app.PlayerName, 15, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(right + 18, iy + 28, rw - 130, 16), Ago(app.Ticks), 12, Raldavex.N500);
                long pid = app.PlayerId;
                if (Raldavex.IconButton(new Rect(right + rw - 18 - 36 - 46, iy + 7, 36, 36), "ph-check", !canInvite, "Accept"))
                {
                    // Accept repeats the member-cap check on the client before sending.
                    if (g.Members.Count >= MaxMembers(g)) Toast(true, "The guild is full — buy the Members upgrade.");
                    else GuildClient.Send(Op.AcceptApplication, p => p.Write(pid));
                }
                if (Raldavex.IconButton(new Rect(right + rw - 18 - 36, iy + 7, 36, 36), "ph-x", !canInvite, "Decline"))
                    GuildClient.Send(Op.DeclineApplication, p => p.Write(pid));
                iy += 54;
            }
            iy += 10;
            Raldavex.KickerLabel(new Rect(right + 18, iy, rw - 36, 18), "Outgoing invites");
            iy += 24;
            if (outg.Count == 0) { Raldavex.Label(new Rect(right + 18, iy, rw - 36, 20), "None.", 13, Raldavex.N500); }
            foreach (Invite inv in outg)
            {
                Raldavex.Label(new Rect(right + 18, iy, rw - 120, 25), inv.PlayerName, 14, Raldavex.Text);
                Raldavex.Label(new Rect(right + 18, iy, rw - 36, 25), Ago(inv.Ticks), 14, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
                iy += 29;
            }
            cardY += invListH;
            // Returns the lower of the two bottoms, the table's or the right column's.
            return Mathf.Max(tableH, cardY);
        }

        // ═══ tab: ranks ═══

        static int _rankSel = -1;
        /// <summary>
        /// Rank id that the editor drafts belong to; -1 forces a reload.
        /// </summary>
        static int _rdFor = -1;
        /// <summary>
        /// GuildClient.StateVersion at the time the drafts were loaded.
        /// </summary>
        static int _rdVersion = -1;
        /// <summary>
        /// Set once the user changes the name, the limit or a permission. While it is set, new
        /// server state does not overwrite the drafts; Save clears it.
        /// </summary>
        static bool _rdDirty;
        static string _rdName = "";
        /// <summary>
        /// The limit is kept as text for the digits-only field and parsed only when saving.
        /// </summary>
        static string _rdLimit = "0";
        static string _newRank = "";
        static Perm _rdPerms;

        /// <summary>
        /// The rank list takes a basis of 280, grows 1 and is capped at 380; the editor takes 400
        /// and grows 2 without a cap.
        /// </summary>
        static float TabRanks(float w, Guild g)
        {
            bool canManage = Has(Perm.ManageRanks);
            bool leader = Me == g.LeaderId;
            int myIdx = MyIdx(g);
            float[] split = Flex(w, 16, new float[] { 280, 400 }, new float[] { 1, 2 }, new float[] { 380, 0 });
            float lw = split != null ? split[0] : w;
            float rw = split != null ? split[1] : w;

            // When the selected id no longer exists, as after a removal or on the first visit with
            // -1, the selection moves to rank 1, or to rank 0 when only one rank exists.
            if (g.Ranks.All(r => r.Id != _rankSel)) _rankSel = g.Ranks.Count > 1 ? g.Ranks[1].Id : g.Ranks[0].Id;
            float rowH = 52;
            // 12 on top, 52 per row with 6 between rows, then space for the add field, the
            // rank-count label and the margins.
            float listH = 12 + g.Ranks.Count * (rowH + 6) - 6 + 8 + 36 + 6 + 18 + 12;
            Raldavex.Card(new Rect(0, 0, lw, listH));
            float ry = 12;
            for (int i = 0; i < g.Ranks.Count; i++)
            {
                Rank r = g.Ranks[i];
                Rect rrow = new Rect(12, ry, lw - 24, rowH);
                bool sel = r.Id == _rankSel;
                if (sel) { Glow(rrow, 8); Raldavex.Fill(rrow, Raldavex.A900, 8); Raldavex.Ring(rrow, Raldavex.Accent, 8, 1); }
                else if (Raldavex.Hover(rrow)) Raldavex.Fill(rrow, Raldavex.A(Raldavex.Text, 0.04f), 8);
                int count = g.Members.Count(m => RankOf(g, m).Id == r.Id);
                // Rank 0 reads "All permissions". Other ranks count the PermInfo.Order flags that
                // are fully set in their mask.
                int perms = i == 0 ? -1 : PermInfo.Order.Count(p => (r.Perms & p) == p);
                // A coin limit of 0 or less reads as no limit, and the leader rank always shows no
                // limit.
                string sub = (i == 0 ? "All permissions" : Plural(perms, "permission", "permissions")) + " · " +
                    (i == 0 || r.DailyCoinLimit <= 0 ? "no coin limit" : r.DailyCoinLimit + " coins/day") + " · " + Plural(count, "member", "members");
                Raldavex.Label(new Rect(rrow.x + 10, rrow.y, 18, rowH), (i + 1).ToString(), 12, Raldavex.N500);
                Raldavex.Label(new Rect(rrow.x + 38, rrow.y + 7, rrow.width - 130, 20), r.Name, 15, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(rrow.x + 38, rrow.y + 28, rrow.width - 130, 16), sub, 12, Raldavex.N500);
                int rid = r.Id;
                // Up/down arrows sit together at the right edge.
                bool canMove = canManage && i > myIdx && i > 0;
                // Moving is limited to ranks below the viewer's own, never the leader rank. Up is
                // also blocked when it would land at or above the viewer's rank or in rank 0. For
                // example, a viewer at 1 cannot move rank 2 up but can move rank 3 up.
                bool up = Raldavex.IconButton(new Rect(rrow.xMax - 82, rrow.y + 8, 36, 36), "ph-arrow-up", !canMove || i - 1 <= myIdx || i <= 1, "Move up");
                bool down = Raldavex.IconButton(new Rect(rrow.xMax - 44, rrow.y + 8, 36, 36), "ph-arrow-down", !canMove || i >= g.Ranks.Count - 1, "Move down");
                // A move sends the rank id and a direction of −1 or +1. A row click selects the
                // rank only when neither arrow fired in this pass.
                if (up) GuildClient.Send(Op.RankMove, p => { p.Write(rid); p.Write(-1); });
                else if (down) GuildClient.Send(Op.RankMove, p => { p.Write(rid); p.Write(1); });
                else if (Raldavex.Click(rrow) && !sel) { _rankSel = r.Id; _rdFor = -1; }
                ry += rowH + 6;
            }
            // the add field and the rank count sit under the rows
            ry += 2;
            int maxRanks = GuildClient.Rules.MaxRanks;
            float addW = Raldavex.ButtonWidth("Add", "ph-plus", Btn.Primary);
            _newRank = Raldavex.Field(new Rect(12, ry, lw - 24 - addW - 8, 36), "vo_newrank", _newRank, 20, "New rank name", disabled: !canManage);
            // Disabled without ManageRanks, with a blank name, or at the rules' rank cap.
            if (Raldavex.Button(new Rect(lw - 12 - addW, ry + 3, addW, 30), "Add", Btn.Primary, "ph-plus",
                !canManage || _newRank.Trim().Length == 0 || g.Ranks.Count >= maxRanks))
            { string n = _newRank.Trim(); GuildClient.Send(Op.RankAdd, p => p.Write(n)); _newRank = ""; }
            ry += 42;
            Raldavex.Label(new Rect(12, ry, lw - 24, 18), g.Ranks.Count + " of " + maxRanks + " ranks", 12, Raldavex.N500);

            // selected rank, as the one editor card
            Rank sel2 = g.Ranks.First(r => r.Id == _rankSel);
            int selIdx = g.RankIndex(sel2.Id);
            // Drafts reload when a different rank is selected, or when the server state version
            // changed and there are no unsaved edits. The leader rank's drafts always start with
            // Perm.All.
            if (_rdFor != sel2.Id || (!_rdDirty && _rdVersion != GuildClient.StateVersion))
            { _rdFor = sel2.Id; _rdVersion = GuildClient.StateVersion; _rdDirty = false; _rdName = sel2.Name; _rdLimit = sel2.DailyCoinLimit.ToString(); _rdPerms = selIdx == 0 ? Perm.All : sel2.Perms; }
            // Editing needs ManageRanks and a rank other than the leader rank that sits below the
            // viewer; the leader may edit any such rank.
            bool canEdit = selIdx != 0 && canManage && (selIdx > myIdx || leader);
            bool leaderRank = selIdx == 0;
            float cx = split != null ? lw + 16 : 0, topY = split != null ? 0 : (listH + 16);
            float cardW = rw;
            float fx = cx + 18, fw = cardW - 36;
            // Permission columns are at least 220 wide with 24-unit gaps. For example, fw 500
            // gives floor(524 / 244) = 2 columns, each (500 − 24) / 2 = 238 wide.
            int cols = Cols(fw, 220, 24);
            float permW = (fw - (cols - 1) * 24) / cols;
            int permRows = Mathf.CeilToInt(PermInfo.Order.Length / (float)cols);
            // 90 covers the top margin and the name and limit row. The leader note adds 34, each
            // permission row 43, and the buttons and bottom margin follow.
            float cardH = 90 + (leaderRank ? 34 : 0) + permRows * 43 + 6 + 30 + 18;
            Raldavex.Card(new Rect(cx, topY, cardW, cardH), 2);
            float fy = topY + 18;
            // The name and limit fields split 2:1 from bases of 200 and 140; the fallback is 60/40
            // with the gap taken from the second field.
            float[] sf = Flex(fw, 12, new float[] { 200, 140 }, new float[] { 2, 1 }) ?? new[] { fw * 0.6f, fw * 0.4f - 12 };
            Raldavex.FieldLabel(new Rect(fx, fy, sf[0], 17), "Rank name · " + _rdName.Length + "/20");
            // The leader rank's name stays editable for a leader with ManageRanks, even though
            // that rank's permissions are locked.
            string nameEd = Raldavex.Field(new Rect(fx, fy + 22, sf[0], 36), "vo_rdname", _rdName, 20, disabled: !canEdit && !(leaderRank && leader && canManage));
            if (nameEd != _rdName) { _rdName = nameEd; _rdDirty = true; }
            Raldavex.FieldLabel(new Rect(fx + sf[0] + 12, fy, sf[1], 17), "Daily coin limit · 0 = unlimited");
            string limEd = Raldavex.Field(new Rect(fx + sf[0] + 12, fy + 22, sf[1], 36), "vo_rdlimit", _rdLimit, 9, disabled: !canEdit, digits: true);
            if (limEd != _rdLimit) { _rdLimit = limEd; _rdDirty = true; }
            fy += 72;
            if (leaderRank)
            {
                Raldavex.Icon(new Rect(fx, fy, 14, 20), "ph-lock-simple", 13, Raldavex.N400);
                Raldavex.Label(new Rect(fx + 20, fy, fw - 20, 20), "The leader rank always holds every permission.", 13, Raldavex.N400);
                fy += 34;
            }
            Perm mine = g.PermsOf(Me);
            for (int i = 0; i < PermInfo.Order.Length; i++)
            {
                Perm p = PermInfo.Order[i];
                float px = fx + (i % cols) * (permW + 24);
                float py = fy + (i / cols) * 43;
                bool on = (_rdPerms & p) == p;
                // A flag is locked unless the rank is editable and the viewer holds that flag, so
                // the editor never lets a viewer grant a permission they lack.
                bool locked = !canEdit || (mine & p) != p;
                Raldavex.Label(new Rect(px, py, permW - 50, 41), PermLabel(p), 14, Raldavex.A(Raldavex.Text, locked && !leaderRank ? 0.6f : 1f));
                // Either the switch or a click on the label area flips the flag in the draft;
                // nothing is sent until Save rank.
                if (Raldavex.Toggle(new Rect(px + permW - 36, py + 10.5f, 36, 20), on, locked) ||
                    (!locked && Raldavex.Click(new Rect(px, py, permW - 40, 41))))
                { _rdPerms = on ? _rdPerms & ~p : _rdPerms | p; _rdDirty = true; }
                Raldavex.Rule(px, py + 41, permW);
            }
            fy += permRows * 43 + 6;

            float removeW = Raldavex.ButtonWidth("Remove rank", "ph-trash", Btn.Secondary);
            float saveW = Raldavex.ButtonWidth("Save rank", null, Btn.Primary);
            string selName = sel2.Name; int sid = sel2.Id;
            // Removal needs edit rights and more than two ranks. The confirm action clears
            // _rankSel, so the next pass picks a default selection.
            bool canRemove = canEdit && g.Ranks.Count > 2;
            if (Raldavex.Button(new Rect(fx, fy, removeW, 30), "Remove rank", Btn.Secondary, "ph-trash", !canRemove, Raldavex.Danger))
                Ask("Remove rank “" + selName + "”?", "Members in this rank must be moved first.", "Remove",
                    () => { GuildClient.Send(Op.RankRemove, p => p.Write(sid)); _rankSel = -1; }, true);
            bool canSave = canEdit || (leaderRank && leader && canManage);
            // Save is enabled only when there are unsaved edits and the viewer may edit this rank,
            // or renames the leader rank as the leader.
            if (Raldavex.Button(new Rect(fx + fw - saveW, fy, saveW, 30), "Save rank", Btn.Primary, null, !canSave || !_rdDirty))
            {
                // A blank name shows a toast and sends nothing. A limit that fails to parse is
                // sent as 0. The payload is the id, the name, the permission mask as a uint, and
                // the limit.
                if (_rdName.Trim().Length == 0) Toast(true, "The rank needs a name.");
                else { string n = _rdName.Trim(); uint perms = (uint)_rdPerms; long.TryParse(_rdLimit, out long lim); GuildClient.Send(Op.RankEdit, p => { p.Write(sid); p.Write(n); p.Write(perms); p.Write(lim); }); _rdDirty = false; }
            }
            return Mathf.Max(listH, topY + cardH);
        }

        /// <summary>
        /// Labels for the known flags; any other flag falls back to PermInfo.Label.
        /// </summary>
        static string PermLabel(Perm p)
        {
            switch (p)
            {
                case Perm.Invite: return "Invite & accept applications";
                case Perm.Kick: return "Kick members";
                case Perm.Promote: return "Promote & demote";
                case Perm.EditInfo: return "Edit guild info";
                case Perm.ManageRanks: return "Manage ranks";
                case Perm.ViewLog: return "View log";
                case Perm.VaultDeposit: return "Deposit to vault";
                case Perm.VaultTakeItems: return "Take vault items";
                case Perm.VaultTakeCoins: return "Withdraw coins";
                case Perm.WardAccess: return "Use guild wards";
                case Perm.BindWards: return "Bind wards to the guild";
                case Perm.GuildChat: return "Guild chat";
                case Perm.Banner: return "Banner & upgrades";
                case Perm.MapPins: return "Shared map pins";
                case Perm.Diplomacy: return "Diplomacy";
                default: return PermInfo.Label(p);
            }
        }

        // ═══ tab: vault ═══

        static bool _vaultMaterials;
        /// <summary>
        /// Index into the list currently shown (equipment or materials), -1 for none. It is reset
        /// when the list switches, when the tab changes and after a withdraw is sent.
        /// </summary>
        static int _vaultSel = -1;
        /// <summary>
        /// Text drafts for the withdraw amount and the coin amount, kept as strings for the
        /// digits-only fields.
        /// </summary>
        static string _wdAmt = "1";
        static string _coinAmt = "100";

        /// <summary>
        /// The vault grid on the left takes a basis of 440 with twice the growth; the treasury and
        /// deposit cards on the right take 300. Without room they stack in that order.
        /// </summary>
        static float TabVault(float w, Guild g)
        {
            Rules r = GuildClient.Rules;
            float[] split = Flex(w, 16, new float[] { 440, 300 }, new float[] { 2, 1 });
            float lw = split != null ? split[0] : w;
            float rw = split != null ? split[1] : w;

            // Vault grid + its own selection and withdraw controls.
            var list = _vaultMaterials ? g.Warehouse : g.Armory;
            // Capacity comes from the rules for this guild. The grid draws at least that many
            // cells, and more if the list already holds more entries.
            int slots = _vaultMaterials ? r.WarehouseCapacity(g) : r.ArmoryCapacity(g);
            int cells = Mathf.Max(slots, list.Count);
            // Drops a selection that points past the end after the list shrank.
            if (_vaultSel >= list.Count) _vaultSel = -1;
            bool canTake = Has(Perm.VaultTakeItems);
            float bx = lw - 36;
            // Cells are at least 64 wide with 8-unit gaps and fill the card's inner width. For
            // example, bx 404 gives floor(412 / 72) = 5 columns, each (404 − 32) / 5 = 74.4 wide.
            int cols = Cols(bx, 64, 8);
            float cell = (bx - (cols - 1) * 8) / cols;
            float boxH = Mathf.CeilToInt(cells / (float)cols) * (cell + 8) - 8;
            ItemRecord sel = _vaultSel >= 0 ? list[_vaultSel] : null;
            // The card grows by 64 for the selected-item row and by 28 for the no-take note.
            float contentH = 62 + boxH + (sel != null ? 64 : 0) + (canTake ? 0 : 28) + 18;
            Raldavex.Card(new Rect(0, 0, lw, contentH));
            // A negative return means no segment was clicked. Switching lists resets the selection
            // and the withdraw amount.
            int tab = Raldavex.Seg(18, 18, new[] { "Equipment", "Materials" }, _vaultMaterials ? 1 : 0);
            if (tab >= 0 && (tab == 1) != _vaultMaterials) { _vaultMaterials = tab == 1; _vaultSel = -1; _wdAmt = "1"; }
            Raldavex.Label(new Rect(18, 18, bx, 32), list.Count + " / " + slots + (_vaultMaterials ? " stacks" : " slots"), 13, Raldavex.N400, W.Regular, TextAnchor.MiddleRight);
            float cy = 62;
            for (int i = 0; i < cells; i++)
            {
                Rect rc = new Rect(18 + (i % cols) * (cell + 8), cy + (i / cols) * (cell + 8), cell, cell);
                ItemRecord it = i < list.Count ? list[i] : null;
                SelBox(rc, i == _vaultSel);
                if (it != null)
                {
                    float icon = cell * 0.62f;
                    Raldavex.Sprite(new Rect(rc.x + (cell - icon) / 2, rc.y + (cell - icon) / 2, icon, icon), Util.Icon(it));
                    if (it.Stack > 1) Raldavex.Label(new Rect(rc.x, rc.yMax - 20, cell - 5, 18), it.Stack.ToString(), 12, Raldavex.Text, W.SemiBold, TextAnchor.MiddleRight);
                    // Every equipment cell shows its quality; material cells show it only above
                    // quality 1.
                    if (it.Quality > 1 || !_vaultMaterials) Raldavex.Label(new Rect(rc.x + 5, rc.y + 2, cell, 14), "Q" + it.Quality, 10, Raldavex.A300, W.Regular);
                    Raldavex.Tip(rc, Util.ItemDisplayName(it.Prefab));
                    if (Raldavex.Click(rc)) { _vaultSel = i; _wdAmt = "1"; }
                }
            }
            cy += boxH;
            if (sel != null)
            {
                cy += 12;
                Raldavex.Rule(18, cy, bx); cy += 12;
                ItemDrop.ItemData.SharedData shared = Util.Shared(sel.Prefab);
                string sub;
                if (!_vaultMaterials && shared != null && shared.m_useDurability)
                {
                    // Max durability grows for each quality level above 1. For example, base 200
                    // plus 50 per level at quality 3 gives 300, so durability 150 reads 50%.
                    float max = shared.m_maxDurability + Mathf.Max(0, sel.Quality - 1) * shared.m_durabilityPerLevel;
                    sub = "Quality " + sel.Quality + " · Durability " + Mathf.RoundToInt(100f * sel.Durability / Mathf.Max(1, max)) + "%";
                }
                else sub = _vaultMaterials ? "Stack of " + sel.Stack : "Quality " + sel.Quality;
                if (!string.IsNullOrEmpty(sel.CrafterName)) sub += " · made by " + sel.CrafterName;
                float wd = Raldavex.ButtonWidth("Withdraw", "ph-arrow-line-down", Btn.Primary);
                float desc = bx - wd - 80 - 24;
                Raldavex.Label(new Rect(18, cy, desc, 22), Util.ItemDisplayName(sel.Prefab), 16, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(18, cy + 22, desc, 16), sub, 12, Raldavex.N500);
                _wdAmt = Raldavex.Field(new Rect(18 + bx - wd - 12 - 80, cy + 2, 80, 36), "vo_wd", _wdAmt, 5, digits: true, disabled: !canTake);
                if (Raldavex.Button(new Rect(18 + bx - wd, cy + 5, wd, 30), "Withdraw", Btn.Primary, "ph-arrow-line-down", !canTake))
                {
                    // A failed parse gives 0, and the amount is clamped to 1..stack, so an empty
                    // field withdraws 1.
                    int amt; int.TryParse(_wdAmt, out amt); amt = Mathf.Clamp(amt, 1, sel.Stack);
                    bool gear = !_vaultMaterials; int idx = _vaultSel;
                    // The payload is which list, the index and the amount. The index is the
                    // position in this client's copy of the list at click time.
                    GuildClient.Send(Op.VaultWithdraw, p => { p.Write(gear); p.Write(idx); p.Write(amt); });
                    _vaultSel = -1;
                }
                cy += 40;
            }
            if (!canTake) { cy += 12; Raldavex.Label(new Rect(18, cy, bx, 16), "Your rank can deposit but not take items.", 12, Raldavex.N500); }

            // Treasury + donate, and the deposit list from the player's inventory.
            float lx = split != null ? lw + 16 : 0;
            float ly = split != null ? 0 : contentH + 16;
            float lwid = rw - 36;
            // Unparsable coin text yields 0, which disables the coin buttons below.
            long.TryParse(_coinAmt, out long coins);
            int carrying = Util.CountCoins();
            bool canWithdraw = Has(Perm.VaultTakeCoins);
            bool canDonate = Has(Perm.Banner) && r.DonationCoinsPerXp > 0;
            bool canDep = Has(Perm.VaultDeposit);
            Member mine = g.GetMember(Me);
            // The leader, and a player missing from the roster, have no limit (0).
            long limit = Me == g.LeaderId || mine == null ? 0 : g.GetRank(mine.RankId).DailyCoinLimit;
            // The day number is whole UTC days since tick zero. CoinsTakenToday counts only when
            // it was recorded for that same day.
            int today = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerDay);
            long taken = mine != null && mine.CoinDay == today ? mine.CoinsTakenToday : 0;
            // With a limit of 0, left is long.MaxValue, meaning unlimited. For example, limit 500
            // with 120 taken gives 380.
            long left = limit > 0 ? Math.Max(0, limit - taken) : long.MaxValue;
            // Donation XP uses integer division: 250 coins at 100 coins per XP gives 2 XP, and the
            // remainder is not shown.
            string note = (canWithdraw ? (limit > 0 ? left + " of " + limit + " withdrawable today." : "No daily limit for your rank.") : "Your rank can’t withdraw coins.") +
                (canDonate ? " Donating " + Math.Max(0, coins) + " gives " + (Math.Max(0, coins) / r.DonationCoinsPerXp) + " XP." : "");
            float noteH = Raldavex.WrapHeight(note, 12, lwid);
            // 18 on top, 30 for the heading, 52 for the balance, 70 for the field, 42 for the
            // buttons, the wrapped note, and 18 at the bottom.
            float cardH = 18 + 30 + 52 + 70 + 42 + noteH + 18;
            Raldavex.Card(new Rect(lx, ly, rw, cardH), 2);
            float ty = ly + 18;
            Raldavex.KickerLabel(new Rect(lx + 18, ty, lwid, 18), "Treasury");
            ty += 30;
            Raldavex.Icon(new Rect(lx + 18, ty, 28, 40), "ph-coins", 26, Raldavex.Accent);
            Raldavex.Label(new Rect(lx + 54, ty, lwid - 36, 40), Raldavex.Num(g.Treasury), 32, Raldavex.Text, W.Medium);
            ty += 52;
            Raldavex.FieldLabel(new Rect(lx + 18, ty, lwid, 17), "Amount · you carry " + Raldavex.Num(carrying));
            _coinAmt = Raldavex.Field(new Rect(lx + 18, ty + 22, lwid, 36), "vo_coins", _coinAmt, 9, digits: true);
            ty += 70;
            float bxx = lx + 18;
            float dw = Raldavex.ButtonWidth("Deposit", "ph-arrow-line-up", Btn.Secondary);
            long amt2 = Math.Max(0, coins);
            // Needs VaultDeposit and a positive amount. When the dialog is confirmed, the carried
            // coins are counted again and compared with the amount.
            if (Raldavex.Button(new Rect(bxx, ty, dw, 30), "Deposit", Btn.Secondary, "ph-arrow-line-up", !canDep || amt2 <= 0))
                Ask("Deposit " + Raldavex.Num(amt2) + " coins?", "Coins go to the shared treasury.", "Deposit", () =>
                {
                    if (amt2 > Util.CountCoins()) { Toast(true, "You only carry " + Raldavex.Num(Util.CountCoins()) + " coins."); return; }
                    GuildClient.DepositCoins(amt2);
                });
            bxx += dw + 6;
            float ww = Raldavex.ButtonWidth("Withdraw", "ph-arrow-line-down", Btn.Secondary);
            // When confirmed, the amount is checked against left as computed when the button was
            // pressed, and against the treasury of the guild object this frame used.
            if (Raldavex.Button(new Rect(bxx, ty, ww, 30), "Withdraw", Btn.Secondary, "ph-arrow-line-down", !canWithdraw || amt2 <= 0))
                Ask("Withdraw " + Raldavex.Num(amt2) + " coins?", limit > 0 ? "This counts toward your " + limit + "/day limit." : "Taken from the shared treasury.", "Withdraw", () =>
                {
                    if (amt2 > left) { Toast(true, "Daily limit reached — " + left + " left today."); return; }
                    if (amt2 > g.Treasury) { Toast(true, "The treasury does not hold that much."); return; }
                    GuildClient.Send(Op.CoinWithdraw, p => p.Write(amt2));
                });
            bxx += ww + 6;
            // Donate is drawn only with the Banner permission and a positive rate, and is off
            // below one XP's worth of coins.
            if (canDonate && Raldavex.Button(new Rect(bxx, ty, Raldavex.ButtonWidth("Donate", "ph-sparkle", Btn.Primary), 30), "Donate", Btn.Primary, "ph-sparkle", amt2 < r.DonationCoinsPerXp))
                Ask("Donate " + Raldavex.Num(amt2) + " treasury coins?", "Converts to " + (amt2 / r.DonationCoinsPerXp) + " guild XP. Coins are consumed.", "Donate", () =>
                {
                    if (amt2 > g.Treasury) { Toast(true, "The treasury does not hold that much."); return; }
                    GuildClient.Send(Op.Donate, p => p.Write(amt2));
                });
            ty += 42;
            Raldavex.Label(new Rect(lx + 18, ty, lwid, noteH), note, 12, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true);
            ly += cardH + 16;

            var inv = Player.m_localPlayer.GetInventory();
            // Coins and items without a drop prefab are left out. Unequipped items come first,
            // then items are ordered by grid row and column.
            var mats = inv.GetAllItems().Where(it => it.m_dropPrefab != null && it.m_dropPrefab.name != "Coins").OrderBy(it => it.m_equipped ? 1 : 0).ThenBy(it => it.m_gridPos.y).ThenBy(it => it.m_gridPos.x).ToList();
            // Rows are 36 tall, or 50 when a reason line is shown (equipped or blocked), matching
            // the row-height rule in the loop below.
            float listH = mats.Count == 0 ? 24 : mats.Sum(it => it.m_equipped || r.Blocked.Contains(it.m_dropPrefab.name) ? 50f : 36f);
            float matsH = 38 + listH + 14;
            Raldavex.Card(new Rect(lx, ly, rw, matsH));
            float alpha = canDep ? 1 : 0.5f;
            Raldavex.KickerLabel(new Rect(lx + 18, ly + 14, lwid, 18), "Deposit from inventory", Raldavex.A(Raldavex.N500, alpha));
            float iy = ly + 38;
            if (mats.Count == 0) Raldavex.Label(new Rect(lx + 18, iy, lwid, 20), "Your inventory is empty.", 13, Raldavex.N500);
            foreach (ItemDrop.ItemData it in mats)
            {
                bool banned = r.Blocked.Contains(it.m_dropPrefab.name);
                bool off = !canDep || it.m_equipped || banned;
                string why = it.m_equipped ? "Equipped — unequip first" : banned ? "Not allowed in the vault" : "";
                float rowH = why.Length > 0 ? 50 : 36;
                Raldavex.Sprite(new Rect(lx + 18, iy + (rowH - 22) / 2, 22, 22), it.GetIcon(), alpha * (off ? 0.6f : 1f));
                string name = Localization.instance.Localize(it.m_shared.m_name) + (it.m_stack > 1 ? " ×" + it.m_stack : "");
                float depW = Raldavex.ButtonWidth("Deposit", null, Btn.Ghost);
                if (why.Length > 0)
                {
                    Raldavex.Label(new Rect(lx + 50, iy + 6, lwid - 40 - depW, 20), name, 14, Raldavex.A(Raldavex.Text, alpha), W.Regular);
                    Raldavex.Label(new Rect(lx + 50, iy + 26, lwid - 40 - depW, 16), why, 11, Raldavex.A(Raldavex.N500, alpha), W.Regular);
                }
                else Raldavex.Label(new Rect(lx + 50, iy, lwid - 40 - depW, rowH), name, 14, Raldavex.A(Raldavex.Text, alpha), W.Regular);
                // Deposit sends the whole stack and is off without VaultDeposit, for equipped
                // items, and for items the rules block.
                if (Raldavex.Button(new Rect(lx + rw - 18 - depW, iy + (rowH - 30) / 2, depW, 30), "Deposit", Btn.Ghost, null, off))
                    GuildClient.DepositItem(it, it.m_stack);
                iy += rowH;
            }
            ly += matsH;
            return Mathf.Max(contentH, ly);
        }

        // ═══ tab: log ═══

        static string LogIcon(string t)
        {
            // Plain substring tests on the lowercased text, where the first hit wins, so the order
            // matters. "withdrew 50 coins" gets the withdraw icon before the coins rule is
            // reached, while "deposited 50 coins" gets the coins icon, because "coins" is tested
            // before "deposited".
            t = t.ToLowerInvariant();
            if (t.Contains("found")) return "ph-sparkle";
            if (t.Contains("slew") || t.Contains("slain") || t.Contains("boss")) return "ph-skull";
            if (t.Contains("joined") || t.Contains("invited") || t.Contains("accepted")) return "ph-user-plus";
            if (t.Contains("left") || t.Contains("kicked") || t.Contains("removed from")) return "ph-user-minus";
            if (t.Contains("promoted")) return "ph-caret-up";
            if (t.Contains("demoted")) return "ph-caret-down";
            if (t.Contains("upgrade") || t.Contains("reached level")) return "ph-arrow-fat-up";
            if (t.Contains("withdrew") || t.Contains("took")) return "ph-arrow-line-down";
            if (t.Contains("coins") || t.Contains("donat") || t.Contains("treasury")) return "ph-coins";
            if (t.Contains("deposited") || t.Contains("stored")) return "ph-arrow-line-up";
            if (t.Contains("war")) return "ph-sword";
            if (t.Contains("allian") || t.Contains("peace")) return "ph-handshake";
            if (t.Contains("banner") || t.Contains("territory")) return "ph-flag-banner";
            if (t.Contains("rank") || t.Contains("leader")) return "ph-crown-simple";
            if (t.Contains("achievement") || t.Contains("bronze") || t.Contains("silver") || t.Contains("gold")) return "ph-trophy";
            if (t.Contains("level")) return "ph-star-four";
            if (t.Contains("renamed") || t.Contains("info") || t.Contains("message")) return "ph-pencil-simple";
            return "ph-scroll";
        }

        static string _logQ = "";

        static float TabLog(float w, Guild g)
        {
            // Width is capped at 900, and the filter field at 360 or the width minus 140, leaving
            // room for the icon and the entry count.
            float vw = Mathf.Min(w, 900);
            float fieldW = Mathf.Min(360, vw - 140);
            Raldavex.Icon(new Rect(0, 0, 16, 36), "ph-magnifying-glass", 16, Raldavex.N500);
            _logQ = Raldavex.Field(new Rect(26, 0, fieldW, 36), "vo_logq", _logQ, 60, "Filter log");
            string q = _logQ.Trim().ToLowerInvariant();
            // Walks the log from its end, so the newest entries come first, and keeps entries
            // whose lowercased text contains the trimmed query.
            var shown = Enumerable.Range(0, g.Log.Count).Select(i => g.Log[g.Log.Count - 1 - i])
                .Where(e => q.Length == 0 || e.Text.ToLowerInvariant().Contains(q)).ToList();
            Raldavex.Label(new Rect(26 + fieldW + 10, 0, 120, 36), Plural(shown.Count, "entry", "entries"), 13, Raldavex.N500, W.Regular);
            float y = 48;
            float ts = 110;
            // The text column starts at 176 and ends 18 units before the card edge: width minus
            // both margins, the 110 timestamp column and three 16-unit spans for the icon and
            // gaps.
            float textW = vw - 36 - ts - 16 - 16 - 16;
            // Each row is its wrapped text height, at least 21, plus 20 units of padding.
            var heights = shown.Select(e => Mathf.Max(21, Raldavex.WrapHeight(e.Text, 14, textW)) + 20).ToList();
            float cardH = 12 + (shown.Count == 0 ? 40 : heights.Sum());
            Raldavex.Card(new Rect(0, y, vw, cardH));
            float ly = y + 6;
            if (shown.Count == 0) Raldavex.Label(new Rect(18, ly, vw - 36, 40), "Nothing logged yet.", 14, Raldavex.N500);
            for (int i = 0; i < shown.Count; i++)
            {
                LogEntry e = shown[i];
                float rowH = heights[i];
                // Entries are stored as UTC ticks and shown in local time.
                DateTime when = new DateTime(e.Ticks, DateTimeKind.Utc).ToLocalTime();
                Raldavex.Label(new Rect(18, ly + 10, ts, 21), when.ToString("MMM d · HH:mm", CultureInfo.InvariantCulture), 13, Raldavex.N500, W.Regular);
                Raldavex.Icon(new Rect(144, ly + 10, 16, 21), LogIcon(e.Text), 16, Raldavex.A300);
                Raldavex.Label(new Rect(176, ly + 10, textW, rowH - 20), e.Text, 14, Raldavex.Text, W.Regular, TextAnchor.UpperLeft, true);
                Raldavex.Rule(18, ly + rowH - 1, vw - 36);
                ly += rowH;
            }
            return y + cardH;
        }

        // ═══ tab: diplomacy ═══

        static float TabDiplomacy(float w, Guild g)
        {
            bool canManage = Has(Perm.Diplomacy);
            Rules rules = GuildClient.Rules;
            Raldavex.Icon(new Rect(0, 0, 16, 20), "ph-sword", 16, Raldavex.Danger);
            Raldavex.Label(new Rect(26, 0, w - 26, 20), rules.WarEnablesPvP ? "War turns on PvP between both guilds’ members, everywhere." : "Guilds at war may cross each other’s borders.", 13, Raldavex.N300);
            float y = 32;
            // Every other known guild, highest level first, then by name.
            var others = GuildClient.Summaries.Values.Where(s => s.Id != g.Id).OrderByDescending(s => s.Level).ThenBy(s => s.Name).ToList();
            float hdrH = 28, rowH = 47;
            // At least one row is reserved so that the empty-list message fits.
            float cardH = 10 + hdrH + Mathf.Max(1, others.Count) * rowH + 10;
            Raldavex.Card(new Rect(0, y, w, cardH));
            float tx = 16, tw = w - 32;
            float cGuild = tx, cLvl = tx + tw * 0.34f, cRel = tx + tw * 0.42f, cPend = tx + tw * 0.54f;
            float ty = y + 10;
            Color hdrCol = Raldavex.A(Raldavex.Text, 0.6f);
            Raldavex.Label(new Rect(cGuild + 5.6f, ty, 200, hdrH), Raldavex.Kicker("Guild"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(cLvl + 5.6f, ty, 100, hdrH), Raldavex.Kicker("Level"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(cRel + 5.6f, ty, 120, hdrH), Raldavex.Kicker("Relation"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(cPend + 5.6f, ty, 160, hdrH), Raldavex.Kicker("Pending"), 11, hdrCol, W.Regular);
            Raldavex.Label(new Rect(tx, ty, tw - 5.6f, hdrH), Raldavex.Kicker("Actions"), 11, hdrCol, W.Regular, TextAnchor.MiddleRight);
            Raldavex.Rule(tx, ty + hdrH - 1, tw);
            ty += hdrH;
            if (others.Count == 0)
                Raldavex.Label(new Rect(tx + 5.6f, ty, tw, rowH), "There are no other guilds yet.", 14, Raldavex.N500);
            foreach (GuildSummary o in others)
            {
                Rect rowR = new Rect(tx, ty, tw, rowH);
                if (Raldavex.Hover(rowR)) Raldavex.Fill(rowR, Raldavex.A(Raldavex.Text, 0.04f));
                Diplomacy rel = GuildClient.DiploWith(o.Id);
                Relation state = rel != null ? rel.State : Relation.Neutral;
                // Avatar: dark well, emblem-colored ring, rune — same mark everywhere a guild is seen.
                Rect av = new Rect(tx + 5.6f, ty + (rowH - 28) / 2, 28, 28);
                Raldavex.Fill(av, Raldavex.N900, 4);
                Raldavex.Ring(av, o.Color, 4, 1);
                Raldavex.Rune(av, RuneOf(o.Emblem), 15, Raldavex.Text);
                float nameW = Raldavex.Measure(o.Name, 14, W.Medium).x;
                float nameSpace = cLvl - tx - 90;
                Raldavex.Label(new Rect(tx + 44, ty, Mathf.Min(nameW + 2, nameSpace), rowH), o.Name, 14, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(tx + 44 + Mathf.Min(nameW, nameSpace) + 10, ty, 60, rowH), "[" + o.Tag + "]", 12, Raldavex.N500);
                Raldavex.Label(new Rect(cLvl + 5.6f, ty, 60, rowH), o.Level.ToString(), 14, Raldavex.Text);
                string label = state == Relation.War ? "War" : state == Relation.Alliance ? "Allied" : "Neutral";
                Color tagBg = state == Relation.War ? Raldavex.Mix(Raldavex.Danger, Raldavex.Surface, 0.22f) : state == Relation.Alliance ? Raldavex.A800 : Raldavex.N800;
                Color tagFg = state == Relation.War ? Raldavex.DangerText : state == Relation.Alliance ? Raldavex.A100 : Raldavex.N100;
                Raldavex.Tag(cRel + 5.6f, ty + rowH / 2 - 11, label, TagKind.Custom, tagBg, tagFg, null, 22);
                string pend = "—";
                // mine means an open offer from the other guild waiting for our answer; ours means
                // this guild sent it.
                bool mine = rel != null && rel.Offer != OfferKind.None && rel.OfferFrom != g.Id;
                bool ours = rel != null && rel.Offer != OfferKind.None && rel.OfferFrom == g.Id;
                if (rel != null && rel.Offer != OfferKind.None) pend = (rel.Offer == OfferKind.Alliance ? "Alliance" : "Peace") + " · " + (ours ? "sent by you" : "from them");
                Raldavex.Label(new Rect(cPend + 5.6f, ty, tw * 0.2f, rowH), pend, 14, Raldavex.N400);
                int oid = o.Id; string oname = o.Name;
                // act sends Op.Diplomacy with the other guild's id and the action as an int.
                Action<DiploAction> act = a => GuildClient.Send(Op.Diplomacy, p => { p.Write(oid); p.Write((int)a); });
                var acts = new List<KeyValuePair<string, Action>>();
                var primary = new List<bool>();
                // Actions depend on the first matching case: an incoming offer gets Accept and
                // Decline, an own offer gets Withdraw, an alliance gets Break (confirmed), war
                // gets Offer peace, and neutral gets Propose alliance and Declare war (confirmed).
                if (mine) { acts.Add(new KeyValuePair<string, Action>("Accept", () => act(DiploAction.AcceptOffer))); primary.Add(true); acts.Add(new KeyValuePair<string, Action>("Decline", () => act(DiploAction.DeclineOffer))); primary.Add(false); }
                else if (ours) { acts.Add(new KeyValuePair<string, Action>("Withdraw offer", () => act(DiploAction.WithdrawOffer))); primary.Add(false); }
                else if (state == Relation.Alliance) { acts.Add(new KeyValuePair<string, Action>("Break alliance", () => Ask("Break alliance with " + oname + "?", "Their members lose access to your territory.", "Break", () => act(DiploAction.BreakAlliance), true))); primary.Add(false); }
                else if (state == Relation.War) { acts.Add(new KeyValuePair<string, Action>("Offer peace", () => act(DiploAction.OfferPeace))); primary.Add(true); }
                else { acts.Add(new KeyValuePair<string, Action>("Propose alliance", () => act(DiploAction.ProposeAlliance))); primary.Add(true); acts.Add(new KeyValuePair<string, Action>("Declare war", () => Ask("Declare war on " + oname + "?", rules.WarEnablesPvP ? "PvP turns on between both guilds immediately." : "Both guilds may cross each other’s borders.", "Declare war", () => act(DiploAction.DeclareWar), true))); primary.Add(false); }
                float bx = tx + tw - 5.6f;
                // Buttons are placed right to left starting from the last action, 4 units apart,
                // so the first action in the list ends up leftmost.
                for (int i = acts.Count - 1; i >= 0; i--)
                {
                    float bw = Raldavex.ButtonWidth(acts[i].Key, null, primary[i] ? Btn.Primary : Btn.Secondary, 13);
                    bx -= bw;
                    // Every action button is disabled without the Diplomacy permission.
                    if (Raldavex.Button(new Rect(bx, ty + (rowH - 28) / 2, bw, 28), acts[i].Key, primary[i] ? Btn.Primary : Btn.Secondary, null, !canManage, size: 13)) acts[i].Value();
                    bx -= 4;
                }
                Raldavex.Rule(tx, ty + rowH - 1, tw, Raldavex.RowRule);
                ty += rowH;
            }
            y += cardH;
            if (!canManage) { Raldavex.Label(new Rect(0, y + 12, w, 16), "Your rank can view relations but not change them.", 12, Raldavex.N500); y += 28; }
            return y;
        }

        // ═══ tab: upgrades ═══

        static int VaultCount(Guild g, string prefab)
        {
            // Adds up the stacks of one prefab across both vault lists; upgrade item costs are
            // checked against this total.
            int n = 0;
            foreach (ItemRecord x in g.Warehouse) if (x.Prefab == prefab) n += x.Stack;
            foreach (ItemRecord x in g.Armory) if (x.Prefab == prefab) n += x.Stack;
            return n;
        }

        /// <summary>Icon per upgrade id.</summary>
        static readonly Dictionary<string, string> UpgradeIcons = new Dictionary<string, string>
        {
            { "Territory", "ph-flag-banner" },
            { "Vault", "ph-vault" },
            { "Members", "ph-users-three" },
            { "Regeneration", "ph-heartbeat" },
            { "Comfort", "ph-armchair" },
            { "MonsterWard", "ph-shield-check" },
            { "SturdyWalls", "ph-wall" },
            { "Workshops", "ph-hammer" },
            { "FertileSoil", "ph-plant" },
            { "Respawn", "ph-arrow-counter-clockwise" },
        };

        static float TabUpgrades(float w, Guild g)
        {
            Rules r = GuildClient.Rules;
            bool canManage = Has(Perm.Banner);
            Player me = Player.m_localPlayer;
            // -1 marks no banner or no local player.
            float dist = g.HasBanner && me != null ? Vector3.Distance(me.transform.position, g.BannerPos) : -1;
            // Without the banner-only rule every position counts as being at the banner. With the
            // rule, the player must be within 10 units, and the -1 of the no-banner case fails.
            bool atBanner = !r.UpgradeOnlyAtBanner || (dist >= 0 && dist <= 10f);
            string banner = !g.HasBanner
                ? "Your guild has no banner. Build the Guild banner with the hammer (Misc tab) to claim land; upgrades are bought there."
                : r.UpgradeOnlyAtBanner
                    ? (atBanner ? "You’re at the guild banner (" + Mathf.RoundToInt(dist) + " m). Upgrades can be bought here."
                               : "Upgrades can only be bought within 10 m of the guild banner. You are " + Mathf.RoundToInt(dist) + " m away.")
                    : "Upgrades can be bought anywhere.";
            float bh = Mathf.Max(21, Raldavex.WrapHeight(banner, 14, w - 70));
            Rect ib = new Rect(0, 0, w, bh + 24);
            Raldavex.Fill(ib, atBanner && g.HasBanner ? Raldavex.Surface : Raldavex.N900, 8);
            Raldavex.Ring(ib, Raldavex.N800, 8);
            Raldavex.Icon(new Rect(16, 0, 20, ib.height), "ph-flag-banner", 20, Raldavex.Accent);
            Raldavex.Label(new Rect(46, 12, w - 62, bh), banner, 14, Raldavex.Text, W.Regular, TextAnchor.MiddleLeft, true);
            float y = ib.height + 16;

            // Upgrade cards sit in columns and fall back to one column as the tab narrows.
            int cols = Cols(w, 260, 12);
            float cardW = (w - (cols - 1) * 12) / cols;
            // Compute every card's height first so each row shares its tallest card's height.
            int nup = Defs.Upgrades.Length;
            float[] heights = new float[nup];
            var rows = new List<object[]>();
            for (int i = 0; i < nup; i++)
            {
                var up = Defs.Upgrades[i];
                int level = g.UpgradeLevel(up.Id);
                var costs = r.CostsFor(up.Id);
                // A level equal to the number of cost entries means maxed; otherwise costs[level]
                // is the price of the next purchase.
                bool maxed = level >= costs.Count;
                string effect = up.Effect;
                // The effect strings for these three ids are format strings, filled with the
                // per-upgrade amounts from the rules.
                if (up.Id == "Territory") effect = string.Format(effect, r.TerritorySizePerUpgrade);
                else if (up.Id == "Vault") effect = string.Format(effect, r.VaultSlotsPerUpgrade);
                else if (up.Id == "Members") effect = string.Format(effect, r.MembersPerUpgrade);
                string needs = "Fully upgraded";
                bool affordable = true;
                if (!maxed)
                {
                    LevelCost c = costs[level];
                    var parts = new List<string>();
                    if (c.Points > 0) parts.Add(c.Points + (c.Points == 1 ? " pt" : " pts"));
                    if (c.Coins > 0) parts.Add(Raldavex.Num(c.Coins) + " coins");
                    if (c.MinLevel > 0) parts.Add("guild Lv " + c.MinLevel);
                    foreach (var kv in c.Items) parts.Add(kv.Value + " " + Util.ItemDisplayName(kv.Key));
                    needs = parts.Count == 0 ? "Free" : string.Join(" · ", parts.ToArray());
                    // Affordable needs enough points, treasury coins, guild level, and every item
                    // count available in the vault.
                    affordable = g.Points >= c.Points && g.Treasury >= c.Coins && g.Level >= c.MinLevel &&
                        c.Items.All(kv => VaultCount(g, kv.Key) >= kv.Value);
                }
                // Reasons in priority order; an empty string means the button is live.
                string blocked = maxed ? "Maxed" : !canManage ? "Needs the Banner permission"
                    : !g.HasBanner ? "Raise a guild banner first" : !atBanner ? "Stand within 10 m of the banner"
                    : !affordable ? "Not enough resources" : "";
                float innerW = cardW - 32;
                float effectH = Raldavex.WrapHeight(effect, 13, innerW);
                float needsH = Raldavex.WrapHeight(needs, 12, innerW);
                // 65 for the title and pips, then the effect text, 10, the cost text, 10, the
                // 30-unit button and 16 at the bottom.
                heights[i] = 65 + effectH + 10 + needsH + 10 + 30 + 16;
                // Values are boxed into an object array and read back by index in the draw loop,
                // so the two index orders must stay in step.
                rows.Add(new object[] { up, level, costs.Count, effect, needs, affordable, blocked, maxed, effectH, needsH });
            }
            // Row r covers items r × cols up to r × cols + cols − 1. Every card in a row takes
            // that row's tallest height, and the button anchors to the card's bottom.
            for (int rowStart = 0; rowStart * cols < nup; rowStart++)
            {
                float rh = 0;
                for (int c = 0; c < cols && rowStart * cols + c < nup; c++) rh = Mathf.Max(rh, heights[rowStart * cols + c]);
                for (int c = 0; c < cols && rowStart * cols + c < nup; c++)
                {
                    var data = rows[rowStart * cols + c];
                    var up = (UpgradeDef)data[0];
                    int level = (int)data[1], maxLevel = (int)data[2];
                    string effect = (string)data[3], needs = (string)data[4], blocked = (string)data[6];
                    bool affordable = (bool)data[5], maxed = (bool)data[7];
                    float effH = (float)data[8], needH = (float)data[9];
                    float cx = c * (cardW + 12);
                    Raldavex.Card(new Rect(cx, y, cardW, rh));
                    float innerW = cardW - 32;
                    float cy = y + 16;
                    string mark;
                    UpgradeIcons.TryGetValue(up.Id, out mark);
                    Raldavex.Icon(new Rect(cx + 16, cy, 22, 26), mark ?? "ph-arrow-fat-up", 22, Raldavex.A300);
                    Raldavex.Label(new Rect(cx + 48, cy, innerW - 80, 26), up.Label, 16, Raldavex.Text, W.Medium);
                    Raldavex.Label(new Rect(cx + 16, cy, innerW, 26), level + " / " + maxLevel, 13, Raldavex.N400, W.Regular, TextAnchor.MiddleRight);
                    cy += 36;
                    // Level pips: each box is a level, dim when ahead.
                    float pipW = (innerW - (maxLevel - 1) * 3) / Mathf.Max(1, maxLevel);
                    for (int i = 0; i < maxLevel; i++) Raldavex.Fill(new Rect(cx + 16 + i * (pipW + 3), cy, pipW, 3), i < level ? Raldavex.Accent : Raldavex.N800, 1.5f);
                    cy += 13;
                    Raldavex.Label(new Rect(cx + 16, cy, innerW, effH), effect, 13, Raldavex.N300, W.Regular, TextAnchor.UpperLeft, true);
                    cy += effH + 10;
                    Raldavex.Label(new Rect(cx + 16, cy, innerW, needH), needs, 12, affordable || maxed ? Raldavex.N400 : Raldavex.Danger, W.Regular, TextAnchor.UpperLeft, true);
                    // Missing resources keep the "Buy level N" caption, disabled with a tooltip;
                    // the other blocks replace the caption with the reason.
                    string label = maxed ? "Maxed" : blocked.Length > 0 && blocked != "Not enough resources"
                        ? blocked : "Buy level " + (level + 1);
                    Rect br = new Rect(cx + 16, y + rh - 16 - 30, innerW, 30);
                    if (Raldavex.Button(br, label, Btn.Primary, null, blocked.Length > 0))
                    { string id = up.Id; GuildClient.Send(Op.BuyUpgrade, p => p.Write(id)); }
                    if (blocked.Length > 0) Raldavex.Tip(br, blocked); // why the button is off
                }
                y += rh + 12;
            }
            y += 4;

            // Guild grounds status card.
            GuildSummary me2 = GuildClient.MySummary;
            // With no summary or no player, the "You are" row reads as outside, unless there is no
            // banner at all.
            bool insideNow = me2 != null && me != null && me2.InTerritory(me.transform.position, 0f);
            var prows = new List<string[]>
            {
                new[] { "Banner", !g.HasBanner ? "Not raised" : "X " + Mathf.RoundToInt(g.BannerPos.x) + " · Z " + Mathf.RoundToInt(g.BannerPos.z) },
                new[] { "Size", me2 != null && g.HasBanner ? me2.TerritorySize.ToString("0") + " m × " + me2.TerritorySize.ToString("0") + " m" : "—" },
                new[] { "You are", !g.HasBanner ? "—" : insideNow ? "Inside the territory" : "Outside the territory" },
                new[] { "Claim", r.TerritoryClaim ? "Only members & allies can build" : "Anyone can build" },
                new[] { "Barrier", r.TerritoryBarrier ? "Outsiders can’t walk in" : "Off" },
                new[] { "Allies", r.AlliesCanEnter ? "May enter and use stations" : "Treated as outsiders" },
                new[] { "Monster ward", g.UpgradeLevel("MonsterWard") > 0 ? "Active" : "Not purchased" },
            };
            float[] split = Flex(w, 16, new float[] { 300, 260 }, new float[] { 1, 1 });
            float lw = split != null ? split[0] : w;
            float rw = split != null ? split[1] : w;
            float gh = 12 + prows.Count * 44;
            Raldavex.Card(new Rect(0, y, lw, gh));
            float gy = y + 6;
            foreach (var row in prows) { KV(18, gy, lw - 36, row[0], row[1]); gy += 44; }

            float right = split != null ? lw + 16 : 0;
            float respawnY = split != null ? y : y + gh + 16;
            // Side by side, the respawn card matches the grounds card's height; stacked, it is 80
            // tall.
            float respawnH = split != null ? gh : 80;
            bool hasRespawn = g.UpgradeLevel("Respawn") > 0;
            Member mine = g.GetMember(Me);
            // The switch shows on only when the member's flag is set and the upgrade is owned.
            bool canToggle = mine != null && mine.BannerRespawn && hasRespawn;
            float op = hasRespawn ? 1 : 0.5f;
            Raldavex.Card(new Rect(right, respawnY, rw, respawnH));
            Raldavex.Label(new Rect(right + 18, respawnY + respawnH / 2 - 21, rw - 100, 22), "Respawn at banner", 15, Raldavex.A(Raldavex.Text, op), W.Medium);
            Raldavex.Label(new Rect(right + 18, respawnY + respawnH / 2 + 1, rw - 100, 18),
                !hasRespawn ? "Requires the Respawn upgrade" : canToggle ? "You will respawn at the banner" : "You will respawn at your bed", 12, Raldavex.A(Raldavex.N500, op));
            // A click sends a toggle request; the switch changes when the server's member data
            // changes.
            if (Raldavex.Toggle(new Rect(right + rw - 18 - 40, respawnY + respawnH / 2 - 11, 40, 22), canToggle))
            {
                if (!hasRespawn) Toast(true, "Buy the Respawn upgrade first.");
                else GuildClient.Send(Op.ToggleBannerRespawn);
            }
            return Mathf.Max(y + gh, respawnY + respawnH);
        }

        // ═══ tab: chat ═══

        static string _chatIn = "";
        static Vector2 _chatScroll;
        /// <summary>
        /// Last ChatVersion seen; a change jumps the scroll position to 1e7, which is past any
        /// realistic content height.
        /// </summary>
        static int _chatSeen = -1;

        static void TabChat(Rect view, Guild g)
        {
            bool canTalk = GuildClient.Rules.GuildChat && Has(Perm.GuildChat);
            // Chat draws in the full view rect, outside DrawGuild's scroll view, capped at 860
            // wide.
            float w = Mathf.Min(view.width, 860);
            Rect card = new Rect(view.x, view.y, w, Mathf.Max(420, view.height));
            if (card.height > view.height) card.height = view.height;
            Raldavex.Card(card);
            float pad = 16;
            float innerW = w - 2 * pad;
            // The log area leaves room below it for a 10-unit gap, a 1-unit rule, another 10-unit
            // gap and the 36-unit input row.
            Rect log = new Rect(card.x + pad, card.y + pad, innerW, card.height - 2 * pad - 10 - 1 - 10 - 36);
            var entries = GuildClient.ChatLog;
            var heights = new List<float>();
            float total = 0;
            foreach (var e in entries)
            {
                // Names are capped at 160 wide. Message text wraps in the space after the 58-unit
                // time column, the name and a 12-unit gap, and the same widths are used when
                // drawing.
                float nameW = Mathf.Min(160, Raldavex.Measure(e.Who, 14, W.Medium).x);
                float hh = Mathf.Max(21, Raldavex.WrapHeight(e.Text, 14, innerW - 58 - nameW - 12)) + 8;
                heights.Add(hh);
                total += hh;
            }
            // The check runs before BeginScroll, so the scroll position moves in the same pass
            // that sees the new message.
            if (_chatSeen != GuildClient.ChatVersion) { _chatSeen = GuildClient.ChatVersion; _chatScroll.y = 1e7f; }
            _chatScroll = Raldavex.BeginScroll(log, _chatScroll, total);
            float cy = 0;
            if (entries.Count == 0) Raldavex.Label(new Rect(0, 0, innerW, 24), "No messages yet. Say hello to your guild.", 14, Raldavex.N500);
            // The profile name colors the local player's own lines with the accent; system notices
            // use a muted color.
            string me = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "";
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                Raldavex.Label(new Rect(0, cy + 4, 46, 21), e.Time.ToString("HH:mm"), 12, Raldavex.N600, W.Regular);
                float nameW = Mathf.Min(160, Raldavex.Measure(e.Who, 14, W.Medium).x);
                Color who = e.Notice ? Raldavex.N500 : e.Who == me ? Raldavex.Accent : Raldavex.A300;
                Raldavex.Label(new Rect(58, cy + 4, nameW + 2, 21), e.Who, 14, who, W.Medium);
                Raldavex.Label(new Rect(58 + nameW + 12, cy + 4, innerW - 58 - nameW - 12, heights[i] - 8), e.Text, 14, e.Notice ? Raldavex.N500 : Raldavex.Text, W.Regular, TextAnchor.UpperLeft, true);
                cy += heights[i];
            }
            Raldavex.EndScroll(log, _chatScroll, total);
            float fy = card.yMax - pad - 36;
            Raldavex.Rule(card.x + 16, fy - 10, innerW);
            float sendW = Raldavex.ButtonWidth("Send", "ph-paper-plane-tilt", Btn.Primary);
            float fieldW = innerW - sendW - 8 - 64;
            // A submit counts as Send even though the button itself may be disabled, but the text
            // must still be non-blank.
            bool submit = canTalk && Raldavex.Submitted("vo_chat");
            _chatIn = Raldavex.Field(new Rect(card.x + pad, fy, fieldW, 36), "vo_chat", _chatIn, 300,
                canTalk ? "Message your guild — or /g in the console" : "Your rank can’t use guild chat", disabled: !canTalk);
            Raldavex.Label(new Rect(card.x + pad + fieldW + 8, fy, 56, 36), _chatIn.Length + "/300", 12, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
            bool send = Raldavex.Button(new Rect(card.x + pad + innerW - sendW, fy + 3, sendW, 30), "Send", Btn.Primary, "ph-paper-plane-tilt", !canTalk || _chatIn.Trim().Length == 0);
            if (submit) send = true;
            if (send && _chatIn.Trim().Length > 0)
            {
                string text = _chatIn.Trim();
                GuildClient.Send(Op.Chat, p => p.Write(text));
                _chatIn = "";
                // Focus returns to the chat field after sending, so the next message can be typed
                // without clicking.
                GUI.FocusControl("vo_chat");
            }
        }

        // ═══ tab: map ═══

        static readonly int[] PinTypes = { 3, 0, 2, 1, 6 };
        /// <summary>
        /// PinIcons and PinLabels line up by index with PinTypes. _pinType is an index into these
        /// arrays, and PinTypes[_pinType] is the value sent.
        /// </summary>
        static readonly string[] PinIcons = { "ph-circle", "ph-fire", "ph-hammer", "ph-house", "ph-circle-notch" };
        static readonly string[] PinLabels = { "Dot", "Fire", "Hammer", "House", "Portal" };
        static string _pinName = "";
        /// <summary>
        /// Index into PinTypes, starting at 0.
        /// </summary>
        static int _pinType;

        /// <summary>
        /// A type not listed in PinTypes gets the generic pin icon.
        /// </summary>
        static string PinIcon(int type)
        {
            int i = Array.IndexOf(PinTypes, type);
            return i < 0 ? "ph-map-pin" : PinIcons[i];
        }

        /// <summary>
        /// Built on first use and kept for the rest of the session; HideAndDontSave keeps it out of
        /// scene saving and unloading.
        /// </summary>
        static Texture2D _mapTex;

        /// <summary>Stylized backdrop: soft color blobs plus a faint grid.</summary>
        static void MapBackground(Rect r)
        {
            if (_mapTex == null)
            {
                // Each blob vector holds its centre (x, y) in 0..1 texture space and its radii (z,
                // w).
                const int W = 200, H = 150;
                _mapTex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                // Three soft blobs; each pixel blends toward a blob's color by proximity.
                Vector4[] blobs = { new Vector4(0.46f, 0.52f, 0.30f, 0.26f), new Vector4(0.68f, 0.34f, 0.24f, 0.30f), new Vector4(0.28f, 0.72f, 0.22f, 0.18f) };
                Color[] colors =
                {
                    Raldavex.Mix(Raldavex.Hex("#7d9a6a", 1), Raldavex.N900, 0.38f),
                    Raldavex.Mix(Raldavex.Hex("#4f6a55", 1), Raldavex.N900, 0.45f),
                    Raldavex.Mix(Raldavex.Hex("#6d6a55", 1), Raldavex.N900, 0.4f),
                };
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // v is flipped because texture rows count upward from the bottom.
                        float u = x / (float)W, v = 1 - y / (float)H;
                        Color c = Raldavex.N900;
                        for (int i = 0; i < 3; i++)
                        {
                            float dx = (u - blobs[i].x) / blobs[i].z, dy = (v - blobs[i].y) / blobs[i].w;
                            float d = Mathf.Sqrt(dx * dx + dy * dy);
                            // Weight is 1 at a blob's centre and falls to 0 at a normalised
                            // distance of 0.7. Later blobs blend over earlier ones, so where they
                            // overlap the third blob's color is applied last.
                            float k = Mathf.Clamp01(1 - d / 0.7f);
                            c = Color.Lerp(c, colors[i], k);
                        }
                        c.a = 1;
                        _mapTex.SetPixel(x, y, c);
                    }
                _mapTex.Apply();
            }
            if (Event.current.type == EventType.Repaint)
            {
                // The 14 px logical corner radius is scaled by Raldavex.S to match the pixel rect.
                Vector4 round = new Vector4(14f * Raldavex.S, 14f * Raldavex.S, 14f * Raldavex.S, 14f * Raldavex.S);
                GUI.DrawTexture(Raldavex.P(r), _mapTex, ScaleMode.StretchToFill, false, 0, Color.white, Vector4.zero, round);
            }
            Color grid = Raldavex.A(Raldavex.Text, 0.05f);
            // Nine lines each way, at every tenth of the width and the height.
            for (int i = 1; i < 10; i++)
            {
                Raldavex.Fill(new Rect(r.x + r.width * i / 10f, r.y, 1, r.height), grid);
                Raldavex.Fill(new Rect(r.x, r.y + r.height * i / 10f, r.width, 1), grid);
            }
        }

        /// <summary>Map bounds follow the guild's pins — an (X, Z) projection of world space.</summary>
        static float TabMap(float w, float viewH, Guild g)
        {
            Rules r = GuildClient.Rules;
            bool canManage = Has(Perm.MapPins);
            // The map takes a basis of 420 with twice the growth; the pin form and list take 300.
            // Stacked, the map comes first.
            float[] split = Flex(w, 16, new float[] { 420, 300 }, new float[] { 2, 1 });
            float lw = split != null ? split[0] : w;
            float rw = split != null ? split[1] : w;
            Player me = Player.m_localPlayer;
            var pins = g.Pins;

            float right = split != null ? lw + 16 : 0;
            float rwid = rw - 32;
            float alpha = canManage ? 1 : 0.5f;
            float formH = 178;
            // In split mode the map is at least 380 tall or fills the view; stacked, it is 380.
            float mapH = split != null ? Mathf.Max(380, viewH - 4) : 380;
            float formY = split != null ? 0 : mapH + 16;
            Raldavex.Card(new Rect(right, formY, rw, formH));
            float fy = formY + 16;
            Raldavex.KickerLabel(new Rect(right + 16, fy, rwid, 18), "Share a pin at your position · " + pins.Count + " / " + r.MaxGuildPins, Raldavex.A(Raldavex.N500, alpha));
            fy += 28;
            // A submit on the pin field adds the pin when the Add button would be enabled.
            bool canPin = canManage && Raldavex.Submitted("vo_pin");
            _pinName = Raldavex.Field(new Rect(right + 16, fy, rwid, 36), "vo_pin", _pinName, 40, "Pin name", disabled: !canManage);
            fy += 46;
            // Empty labels with the icon array give an icon-only segment control with 32-wide
            // segments.
            int picked = Raldavex.Seg(right + 16, fy, new[] { "", "", "", "", "" }, _pinType, PinIcons, 32, disabled: !canManage);
            if (picked >= 0) _pinType = picked;
            fy += 42;
            // Also disabled at the rules' MaxGuildPins.
            bool addOff = !canManage || _pinName.Trim().Length == 0 || pins.Count >= r.MaxGuildPins;
            // The payload is the trimmed name, the player's current world position, and the pin
            // type taken from PinTypes.
            if (Raldavex.Button(new Rect(right + 16, fy, rwid, 30), "Add shared pin", Btn.Primary, "ph-map-pin-plus", addOff) || (!addOff && canPin))
            { string n = _pinName.Trim(); var pos = me.transform.position; int type = PinTypes[_pinType]; GuildClient.Send(Op.PinAdd, p => { p.Write(n); p.Write(pos); p.Write(type); }); _pinName = ""; }

            float ry = formY + formH + 14;
            float rh = 10 + Mathf.Max(1, pins.Count) * 50 + 10;
            Raldavex.Card(new Rect(right, ry, rw, rh));
            float iy = ry + 10;
            if (pins.Count == 0) Raldavex.Label(new Rect(right + 16, iy, rwid, 50), "No shared pins yet.", 13, Raldavex.N500);
            // Iterates a copy of the pin list.
            foreach (SharedPin p in pins.ToList())
            {
                Raldavex.Icon(new Rect(right + 16, iy, 18, 50), PinIcon(p.Icon), 17, Raldavex.A300);
                Member by = g.GetMember(p.Author);
                Raldavex.Label(new Rect(right + 44, iy + 7, rwid - 76, 20), p.Name, 14, Raldavex.Text, W.Regular);
                Raldavex.Label(new Rect(right + 44, iy + 27, rwid - 76, 16), "X " + Mathf.RoundToInt(p.Pos.x) + " · Z " + Mathf.RoundToInt(p.Pos.z) + (by != null ? " · by " + by.Name : ""), 11, Raldavex.N500, W.Regular);
                int pid = p.Id;
                if (Raldavex.IconButton(new Rect(right + rw - 16 - 36, iy + 7, 36, 36), "ph-trash", !canManage, "Remove"))
                    GuildClient.Send(Op.PinRemove, pp => pp.Write(pid));
                Raldavex.Rule(right + 16, iy + 49, rwid);
                iy += 50;
            }

            float stackH = ry + rh - (split != null ? 0 : formY);
            // In split mode the map grows to at least the bottom of the pin list, so both columns
            // end together.
            if (split != null) mapH = Mathf.Max(mapH, ry + rh);
            Rect area = new Rect(0, 0, lw, mapH);
            Raldavex.Drop(area, 14, 6, 18, 0.55f);
            MapBackground(area);
            Raldavex.Ring(area, Raldavex.N700, 14);

            // World (X, Z) → map: fit every pin, guildmate, the banner and the player.
            List<Vector2> pts = new List<Vector2>();
            foreach (SharedPin p in pins) pts.Add(new Vector2(p.Pos.x, p.Pos.z));
            // Guildmates appear only when the map setting is on, and the local player is excluded.
            var mates = GuildConfig.ShowGuildmatesOnMap.Value ? GuildClient.MemberPositions.Where(m => m.PlayerId != GuildClient.LocalPid).ToList() : new List<OnlineMember>();
            foreach (OnlineMember mate in mates) pts.Add(new Vector2(mate.Pos.x, mate.Pos.z));
            if (me != null) pts.Add(new Vector2(me.transform.position.x, me.transform.position.z));
            if (g.HasBanner) pts.Add(new Vector2(g.BannerPos.x, g.BannerPos.z));
            // The bounding box of all points; with no points it collapses to the origin.
            Vector2 min = pts.Count > 0 ? pts[0] : Vector2.zero, max = min;
            foreach (Vector2 k in pts) { min = Vector2.Min(min, k); max = Vector2.Max(max, k); }
            Vector2 center = (min + max) / 2;
            // The span fits both axes at the map's aspect ratio, plus 30% margin, and is never
            // under 200. For example, a 600×400 map with points spread 1000 on x and 300 on z
            // gives max(1000 / 1.5, 300) × 1.3 ≈ 867, so spanX is 1300.
            float span = Mathf.Max(200f, Mathf.Max((max.x - min.x) / (area.width / area.height), max.y - min.y) * 1.3f);
            float spanX = span * area.width / area.height;
            // World x maps left to right around the centre; world z maps bottom to top, hence the
            // minus sign, since screen y grows downward.
            System.Func<Vector3, Vector2> map = wp => new Vector2(area.x + area.width * (0.5f + (wp.x - center.x) / spanX), area.y + area.height * (0.5f - (wp.z - center.y) / span));

            // Banner + territory
            if (g.HasBanner)
            {
                Vector2 b = map.Invoke(g.BannerPos);
                GuildSummary ms = GuildClient.MySummary;
                if (ms != null)
                {
                    float half = ms.TerritorySize / 2f;
                    // Opposite corners of the square territory centred on the banner, north-west
                    // and south-east, projected to the map.
                    Vector2 a1 = map.Invoke(g.BannerPos + new Vector3(-half, 0, half));
                    Vector2 a2 = map.Invoke(g.BannerPos + new Vector3(half, 0, -half));
                    Rect terr = new Rect(a1.x, a1.y, a2.x - a1.x, a2.y - a1.y);
                    // Territories that project to 6 units wide or less are not drawn.
                    if (terr.width > 6) { Raldavex.Fill(terr, Raldavex.A(g.Color, 0.10f), 3); Raldavex.Ring(terr, Raldavex.A(g.Color, 0.6f), 3); }
                }
                Raldavex.Icon(new Rect(b.x - 10, b.y - 10, 20, 20), "ph-flag-banner", 18, g.Color);
            }
            // Pins: icon in a circle
            foreach (SharedPin p in pins)
            {
                Vector2 sp = map.Invoke(p.Pos);
                Rect pr = new Rect(sp.x - 13, sp.y - 13, 26, 26);
                Raldavex.Drop(pr, 13, 3, 8, 0.5f);
                Raldavex.Fill(pr, Raldavex.Surface, 13);
                Raldavex.Ring(pr, Raldavex.N700, 13);
                Raldavex.Icon(pr, PinIcon(p.Icon), 14, Raldavex.A300);
                Raldavex.Tip(pr, p.Name);
            }
            // Guildmates (accent diamonds)
            foreach (OnlineMember m in mates)
            {
                Vector2 sp = map.Invoke(m.Pos);
                Diamond(sp, 10, Raldavex.Accent);
                float nw = Raldavex.Measure(m.Name, 11, W.Regular).x + 12;
                Rect nr = new Rect(sp.x - nw / 2, sp.y + 9, nw, 17);
                Raldavex.Fill(nr, Raldavex.A(Raldavex.Bg, 0.8f), 3);
                Raldavex.Label(nr, m.Name, 11, Raldavex.Text, W.Regular, TextAnchor.MiddleCenter);
            }
            // Self: text dot with accent dot
            if (me != null)
            {
                Vector2 sp = map.Invoke(me.transform.position);
                Raldavex.Fill(new Rect(sp.x - 6, sp.y - 6, 12, 12), Raldavex.Text, 6);
                Raldavex.Fill(new Rect(sp.x - 4, sp.y - 4, 8, 8), Raldavex.Accent, 4);
                Raldavex.Tip(new Rect(sp.x - 8, sp.y - 8, 16, 16), "You");
            }
            // Returns the lower bottom of the map and the form and pin stack.
            return Mathf.Max(mapH, split != null ? ry + rh : formY + stackH);
        }

        static void Diamond(Vector2 c, float size, Color col)
        {
            // GUI.matrix is only touched on Repaint, so other events never see the rotation.
            if (Event.current.type != EventType.Repaint) return;
            Matrix4x4 prev = GUI.matrix;
            // GUI.matrix works in pixels, so the pivot is scaled by Raldavex.S. The previous matrix is
            // restored right after.
            GUIUtility.RotateAroundPivot(45, c * Raldavex.S);
            Raldavex.Fill(new Rect(c.x - size / 2, c.y - size / 2, size, size), col);
            GUI.matrix = prev;
        }

        // ═══ tab: achievements ═══

        static readonly string[][] Bosses = // label, boss key, localization token
        {
            new[] { "Eikthyr", "Eikthyr", "$enemy_eikthyr" },
            new[] { "The Elder", "gd_king", "$enemy_gdking" },
            new[] { "Bonemass", "Bonemass", "$enemy_bonemass" },
            new[] { "Moder", "Dragon", "$enemy_dragon" },
            new[] { "Yagluth", "GoblinKing", "$enemy_goblinking" },
            new[] { "The Queen", "SeekerQueen", "$enemy_seekerqueen" },
            new[] { "Fader", "Fader", "$enemy_fader" },
        };

        static float TabAchievements(float w, Guild g)
        {
            Rules r = GuildClient.Rules;
            float y = 0;

            // Boss row
            float x = 0;
            string label = Raldavex.Kicker("Bosses slain");
            float lw = Raldavex.Measure(label, 12, W.Regular).x;
            Raldavex.Label(new Rect(0, y, lw + 4, 22), label, 12, Raldavex.N500, W.Regular);
            x = lw + 16;
            foreach (string[] b in Bosses)
            {
                // A boss counts as killed when its key or its localization token appears in the
                // guild's list, ignoring case.
                bool done = g.BossesKilled.Any(s => string.Equals(s, b[1], StringComparison.OrdinalIgnoreCase) || string.Equals(s, b[2], StringComparison.OrdinalIgnoreCase));
                float bw = Raldavex.TagWidth(b[0], 11) + 16;
                // Tags wrap to a new 30-unit line, indented past the label, when the next one
                // would cross the width.
                if (x + bw > w) { x = lw + 16; y += 30; }
                Raldavex.Tag(x, y, b[0], done ? TagKind.Accent : TagKind.Outline, null, null, done ? "ph-check" : "ph-lock-simple", 22);
                x += bw + 8;
            }
            y += 40;
            Raldavex.Label(new Rect(0, y, w, 20), "Tier XP · Bronze +" + r.XpBronze + " · Silver +" + r.XpSilver + " · Gold +" + r.XpGold, 13, Raldavex.N400);
            y += 38;

            // Category grid
            int cols = Cols(w, 280, 10);
            // Cards are at least 280 wide with 10-unit gaps.
            float cardW = (w - (cols - 1) * 10) / cols;
            foreach (string cat in Defs.Achievements.Select(a => a.Category).Distinct())
            {
                Raldavex.KickerLabel(new Rect(0, y, w, 18), cat);
                y += 24;
                var items = Defs.Achievements.Where(a => a.Category == cat).ToList();
                for (int i = 0; i < items.Count; i++)
                {
                    var a = items[i];
                    float cx = (i % cols) * (cardW + 10);
                    float cy = y + (i / cols) * 106;
                    long val = 0;
                    // An achievement's value is the sum of all its stat counters.
                    foreach (string st in a.Stats) if (g.AchCounts.TryGetValue(st, out long v)) val += v;
                    long bronze = a.Tiers[0], silver = a.Tiers[1], gold = a.Tiers[2];
                    // Tiers come from three thresholds. For example, thresholds 10, 50 and 100
                    // with a value of 60 read "Silver" with the subtitle "60 / 100 for gold"; 100
                    // or more reads "complete".
                    string tier = val >= gold ? "Gold" : val >= silver ? "Silver" : val >= bronze ? "Bronze" : "—";
                    long next = val >= gold ? 0 : val >= silver ? gold : val >= bronze ? silver : bronze;
                    string sub = Raldavex.Num(val) + (next > 0 ? " / " + Raldavex.Num(next) + " for " + (val >= silver ? "gold" : val >= bronze ? "silver" : "bronze") : " · complete");
                    Raldavex.Card(new Rect(cx, cy, cardW, 96));
                    float tw2 = cardW - 32;
                    TagKind kind = tier == "—" ? TagKind.Outline : tier == "Gold" ? TagKind.Gold : TagKind.Accent;
                    float tagW = Raldavex.TagWidth(tier, 11);
                    Raldavex.Label(new Rect(cx + 16, cy + 14, tw2 - tagW - 8, 24), a.Label, 15, Raldavex.Text, W.Medium);
                    Raldavex.Tag(cx + 16 + tw2 - tagW, cy + 15, tier, kind, null, null, null, 22);
                    Rect barR = new Rect(cx + 16, cy + 50, tw2, 4);
                    // The bar is scaled to the gold threshold, with tick marks at the bronze and
                    // silver fractions.
                    Raldavex.Bar(barR, (float)val / Math.Max(1, gold), Raldavex.Accent);
                    // tier ticks: bronze then silver
                    Raldavex.Fill(new Rect(barR.x + tw2 * bronze / gold, barR.y - 3, 2, 10), Raldavex.N400);
                    Raldavex.Fill(new Rect(barR.x + tw2 * silver / gold, barR.y - 3, 2, 10), Raldavex.N400);
                    Raldavex.Label(new Rect(cx + 16, cy + 64, tw2, 18), sub, 12, Raldavex.N400);
                }
                // Each card row is 106 (a 96-unit card plus 10), minus the last gap, plus 18
                // before the next category.
                y += Mathf.CeilToInt(items.Count / (float)cols) * 106 - 10 + 18;
            }
            return y;
        }

        // ═══ tab: settings ═══

        static float _uiDraft = -1; // UI scale being dragged; committed on release

        static void CaptureRebind()
        {
            Event e = Event.current;
            // Waits for a KeyDown with a real key. Escape cancels without changing the hotkey, and
            // any other key becomes the new hotkey. Either way the rebind ends and the event is
            // consumed.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            if (e.keyCode != KeyCode.Escape) GuildConfig.Hotkey.Value = e.keyCode;
            Rebinding = false;
            e.Use();
        }

        static float TabSettings(float w)
        {
            float width = Mathf.Min(w, 720);
            float inner = width - 44;
            var toggles = new[]
            {
                new object[] { GuildConfig.ShowNameplateEmblems, "Nameplate emblems", "Show guild emblems above players" },
                new object[] { GuildConfig.ShowChatTags, "Chat tags", "Prefix chat names with [TAG]" },
                new object[] { GuildConfig.ShowGuildmatesOnMap, "Guildmates on map", "Live positions of online members" },
                new object[] { GuildConfig.ShowGuildHud, "Guild HUD", "Compact guild bar at the bottom of the screen" },
            };
            float rowH = 68;
            // 12 units plus one 68-unit row for each of the four toggles and the two extra rows,
            // UI scale and hotkey: 12 + 6 × 68 = 420.
            float h = 12 + (toggles.Length + 2) * rowH;
            Raldavex.Card(new Rect(0, 0, width, h));
            float y = 6;
            foreach (object[] t in toggles)
            {
                ConfigEntry<bool> cfg = (ConfigEntry<bool>)t[0];
                Raldavex.Label(new Rect(22, y + 14, inner - 60, 22), (string)t[1], 15, Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(22, y + 36, inner - 60, 18), (string)t[2], 12, Raldavex.N500);
                if (Raldavex.Toggle(new Rect(22 + inner - 40, y + (rowH - 22) / 2, 40, 22), cfg.Value)) cfg.Value = !cfg.Value;
                Raldavex.Rule(22, y + rowH - 1, inner);
                y += rowH;
            }
            Raldavex.Label(new Rect(22, y + 14, 200, 22), "UI scale", 15, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(22, y + 36, 200, 18), "Guild screen size", 12, Raldavex.N500);
            // During a drag the draft value is shown; otherwise the saved scale, with 0.1 or less
            // read as 1.
            float lu = _uiDraft > 0 ? _uiDraft : (GuildConfig.UiScale.Value > 0.1f ? GuildConfig.UiScale.Value : 1f);
            float pct = Mathf.Round(lu * 100);
            float next = Raldavex.Slider(new Rect(22 + inner - 44 - 16 - 200, y + (rowH - 22) / 2, 200, 22), pct, 70, 150);
            // Snaps to 5% steps; for example, 103 becomes 105 and 102 becomes 100.
            next = Mathf.Round(next / 5f) * 5f; // 5% steps
            if (Math.Abs(next - pct) > 0.1f) _uiDraft = next / 100f;
            // The new scale is written to config only when no control is hot, that is once the
            // slider is released, so the frame scale does not change mid-drag.
            if (_uiDraft > 0 && GUIUtility.hotControl == 0) { GuildConfig.UiScale.Value = _uiDraft; _uiDraft = -1; }
            Raldavex.Label(new Rect(22 + inner - 44, y, 44, rowH), Mathf.Round((_uiDraft > 0 ? _uiDraft : lu) * 100) + "%", 13, Raldavex.Text, W.Regular, TextAnchor.MiddleRight);
            Raldavex.Rule(22, y + rowH - 1, inner);
            y += rowH;
            Raldavex.Label(new Rect(22, y + 14, 220, 22), "Open guild window", 15, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(22, y + 36, 220, 18), "Hotkey", 12, Raldavex.N500);
            string hk = Rebinding ? "Cancel" : "Rebind";
            float hkW = Raldavex.ButtonWidth(hk, null, Btn.Secondary);
            // The same button starts and cancels the rebind; while it is waiting, its caption
            // reads "Cancel".
            if (Raldavex.Button(new Rect(22 + inner - hkW, y + (rowH - 30) / 2, hkW, 30), hk, Btn.Secondary)) Rebinding = !Rebinding;
            string label = Rebinding ? "Press a key…" : GuildConfig.Hotkey.Value.ToString();
            float kw = Raldavex.Measure(label, 13, W.SemiBold).x + 20;
            Rect key = new Rect(22 + inner - hkW - 16 - kw, y + (rowH - 26) / 2, kw, 26);
            Raldavex.Ring(key, Raldavex.Accent, 4);
            Raldavex.Label(key, label, 13, Raldavex.Accent, W.SemiBold, TextAnchor.MiddleCenter);
            return h;
        }

        // ═══ no guild ═══

        static string _crName = "", _crTag = "", _crEmblem = "", _browseQ = "";
        /// <summary>
        /// The default founding color; the same value appears in Palette as "#9184d9", so one
        /// swatch starts selected.
        /// </summary>
        static int _crColor = 0x9184D9;
        static Vector2 _ngScroll;
        /// <summary>
        /// Content height of this page from the last Repaint, used as its scroll extent.
        /// </summary>
        static float _ngH;

        static void DrawNoGuild(float pad)
        {
            Rules r = GuildClient.Rules;
            // This page has its own scroll view, covering everything under _top.
            Rect area = new Rect(pad, _top, Raldavex.W2 - 2 * pad, Raldavex.H2 - _top - pad);
            float hkW = Raldavex.ButtonWidth("Esc", "ph-x", Btn.Secondary);
            _ngScroll = Raldavex.BeginScroll(area, _ngScroll, _ngH);
            float pw = area.width - 8;
            float titleSize = Mathf.Clamp(Raldavex.W2 * 0.03f, 28, 40);
            Raldavex.Label(new Rect(0, 0, pw - hkW - 20, titleSize * 1.25f), "Guilds", titleSize, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(0, titleSize * 1.25f + 6, pw, 20), "You’re not in a guild. Found one, apply to one, or answer an invite.", 14, Raldavex.N400);
            float y = titleSize * 1.25f + 6 + 20 + 16;
            if (!_shell)
            {
                if (Raldavex.Button(new Rect(pw - hkW, 4, hkW, 30), "Esc", Btn.Secondary, "ph-x")) { Visible = false; OnClose(); }
            }
            // Two-column when both cards fit their floors; otherwise one column (found, then list).
            float[] split = Flex(pw, 20, new float[] { 340, 420 }, new float[] { 1, 2 }, new float[] { 460, 0 });
            float formW = split != null ? split[0] : pw;
            float listW = split != null ? split[1] : pw;

            // ── found a guild
            if (string.IsNullOrEmpty(_crEmblem) || !EmblemChoices.Contains(_crEmblem)) _crEmblem = EmblemChoices.FirstOrDefault() ?? "TrophyEikthyr";
            // Time left on the rejoin cooldown in ticks; 0 means none.
            long remain = Math.Max(0, GuildClient.CooldownUntil - DateTime.UtcNow.Ticks);
            bool cooling = remain > 0;
            float fw = formW - 40;
            var choices = EmblemChoices;
            int perRow = Mathf.Max(1, Mathf.FloorToInt((fw + 6) / 46));
            // Same 46-unit grid as EmblemPicker: rows × 46 − 6.
            float emblemRows = Mathf.CeilToInt(choices.Count / (float)perRow) * 46 - 6;
            // Must mirror the fy steps in the form below, including the 54 px cooldown banner when
            // shown.
            float formH = 60 + (cooling ? 54 : 0) + 58 + 14 + 58 + 14 + 16 + 14 + 50 + 14 + 22
                + emblemRows + 14 + 76 + 14 + 40 + 20;
            Raldavex.Card(new Rect(0, y, formW, formH), 2);
            float fy = y + 20;
            Raldavex.Label(new Rect(20, fy, fw, 26), "Found a guild", 20, Raldavex.Text, W.Medium);
            fy += 40;
            if (cooling)
            {
                Raldavex.Fill(new Rect(20, fy, fw, 40), Raldavex.N900, 8);
                Raldavex.Icon(new Rect(32, fy, 16, 40), "ph-hourglass-medium", 16, Raldavex.Accent);
                TimeSpan left = TimeSpan.FromTicks(remain);
                // Shows whole hours, then minutes and seconds; for example, 2 hours, 5 minutes and
                // 3 seconds reads "2:05:03".
                Raldavex.Label(new Rect(58, fy, fw - 50, 40), "Rejoin cooldown · " + ((int)left.TotalHours) + ":" + left.Minutes.ToString("00") + ":" + left.Seconds.ToString("00") + " left", 13, Raldavex.N300);
                fy += 54;
            }
            Raldavex.FieldLabel(new Rect(20, fy, fw, 17), "Name · 3–24 characters");
            _crName = Raldavex.Field(new Rect(20, fy + 22, fw, 36), "vo_cr_name", _crName, 24);
            fy += 72;
            Raldavex.FieldLabel(new Rect(20, fy, fw, 17), "Tag · 2–4 letters or digits");
            _crTag = Raldavex.Field(new Rect(20, fy + 22, 120, 36), "vo_cr_tag", _crTag, 4).ToUpperInvariant();
            fy += 72;
            // Errors appear only for fields the user has started typing in.
            string err = (_crName.Length > 0 ? ValidName(_crName) : null) ?? (_crTag.Length > 0 ? ValidTag(_crTag) : null);
            Raldavex.Label(new Rect(20, fy, fw, 16), err ?? "", 12, Raldavex.Danger);
            fy += 30;
            Raldavex.FieldLabel(new Rect(20, fy, fw, 17), "Color");
            _crColor = Swatches(20, fy + 22, _crColor);
            fy += 64;
            Raldavex.FieldLabel(new Rect(20, fy, fw, 17), "Emblem");
            _crEmblem = EmblemPicker(20, fy + 22, fw, _crEmblem);
            fy += 22 + emblemRows + 14;
            Raldavex.Fill(new Rect(20, fy, fw, 76), Raldavex.N900, 8);
            EmblemBox(new Rect(34, fy + 14, 48, 48), _crEmblem, RgbColor(_crColor), 24, 2, fill: false);
            long coins = Util.CountCoins();
            // With a cost of 0, any coin count is enough.
            bool enough = coins >= r.CreateCost;
            Raldavex.Label(new Rect(96, fy + 16, fw - 90, 22), (_crName.Length > 0 ? _crName : "Your guild") + " [" + (_crTag.Length > 0 ? _crTag : "TAG") + "]", 16, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(96, fy + 40, fw - 90, 18), r.CreateCost > 0 ? "Costs " + Raldavex.Num(r.CreateCost) + " coins · you carry " + Raldavex.Num(coins) : "Free to found", 12, enough ? Raldavex.N400 : Raldavex.Danger, W.Regular);
            fy += 90;
            // Disabled during the cooldown, without enough coins, or with an invalid name or tag.
            // Create gets the trimmed values.
            if (Raldavex.Button(new Rect(20, fy, fw, 40), "Found guild", Btn.Primary, null, cooling || !enough || ValidName(_crName) != null || ValidTag(_crTag) != null))
            { string n = _crName.Trim(), t = _crTag.Trim(), em = _crEmblem; int col = _crColor; GuildClient.Create(n, t, col, em); }
            float formEnd = y + formH;

            // ── invites + guild list, one right-hand column
            float right = split != null ? formW + 20 : 0;
            float secY = split != null ? y : formEnd + 20;
            // Invites only; this player's own applications show on the guild cards instead.
            var invs = GuildClient.MyInvites.Where(i => !i.IsApplication).ToList();
            if (invs.Count > 0)
            {
                float invH = 38 + invs.Count * 54 + 14;
                Raldavex.Card(new Rect(right, secY, listW, invH), 2);
                Raldavex.KickerLabel(new Rect(right + 18, secY + 14, listW - 36, 18), "Invites for you", Raldavex.A300);
                float iy = secY + 38;
                foreach (Invite inv in invs)
                {
                    GuildClient.Summaries.TryGetValue(inv.GuildId, out GuildSummary gs);
                    float aw = Raldavex.ButtonWidth("Accept", null, Btn.Primary), dw = Raldavex.ButtonWidth("Decline", null, Btn.Secondary);
                    Raldavex.Label(new Rect(right + 18, iy + 6, listW - 60 - aw - dw, 22), gs != null ? gs.Name + " [" + gs.Tag + "]" : "A guild", 15, Raldavex.Text, W.Medium);
                    Raldavex.Label(new Rect(right + 18, iy + 28, listW - 60 - aw - dw, 16), "from " + inv.InvitedBy + " · " + Ago(inv.Ticks), 12, Raldavex.N500);
                    int gid = inv.GuildId;
                    // Accepting during the cooldown only shows a toast.
                    if (Raldavex.Button(new Rect(right + listW - 18 - aw, iy + 10, aw, 30), "Accept", Btn.Primary))
                    {
                        if (cooling) Toast(true, "Rejoin cooldown — wait until it ends.");
                        else GuildClient.Send(Op.AcceptInvite, p => p.Write(gid));
                    }
                    if (Raldavex.Button(new Rect(right + listW - 18 - aw - 8 - dw, iy + 10, dw, 30), "Decline", Btn.Secondary))
                        GuildClient.Send(Op.DeclineInvite, p => p.Write(gid));
                    iy += 54;
                }
                secY += invH + 16;
            }

            Raldavex.Icon(new Rect(right, secY, 16, 36), "ph-magnifying-glass", 16, Raldavex.N500);
            _browseQ = Raldavex.Field(new Rect(right + 26, secY, Mathf.Min(360, listW - 26), 36), "vo_browse", _browseQ, 40, "Search by name or tag");
            secY += 52;
            string q = _browseQ.Trim().ToLowerInvariant();
            // Matches the name or tag, ignoring case, and sorts by level, then by member count.
            var all = GuildClient.Summaries.Values.Where(s => q.Length == 0 || s.Name.ToLowerInvariant().Contains(q) || s.Tag.ToLowerInvariant().Contains(q))
                .OrderByDescending(s => s.Level).ThenByDescending(s => s.MemberCount).ToList();
            if (all.Count == 0)
            {
                Raldavex.Label(new Rect(right, secY, listW, 24), GuildClient.Summaries.Count == 0 ? "No guilds exist yet — be the first to found one." : "No guild matches your search.", 14, Raldavex.N500);
                secY += 30;
            }
            // Guild cards are at least 300 wide with 12-unit gaps; each row takes its tallest
            // card's height.
            int cols = Cols(listW, 300, 12);
            float cardW = (listW - (cols - 1) * 12) / cols;
            for (int start = 0; start * cols < all.Count; start++)
            {
                float rh = 0;
                // Heights are sized to the column count; only the entries present in this row are
                // filled.
                float[] heights = new float[cols];
                for (int c = 0; c < cols && start * cols + c < all.Count; c++)
                {
                    var s = all[start * cols + c];
                    heights[c] = 66 + Raldavex.WrapHeight(string.IsNullOrEmpty(s.Description) ? "No description." : s.Description, 13, cardW - 32) + 10 + 30 + 16;
                    rh = Mathf.Max(rh, heights[c]);
                }
                for (int c = 0; c < cols && start * cols + c < all.Count; c++)
                {
                    var s = all[start * cols + c];
                    float cx = right + c * (cardW + 12);
                    Raldavex.Card(new Rect(cx, secY, cardW, rh));
                    EmblemBox(new Rect(cx + 16, secY + 16, 40, 40), s.Emblem, s.Color, 20, 2);
                    float nameW = cardW - 32 - 52 - (s.HasBanner ? 24 : 0);
                    float nw = Raldavex.Measure(s.Name, 16, W.Medium).x;
                    Raldavex.Label(new Rect(cx + 68, secY + 16, Mathf.Min(nw + 2, nameW - 50), 22), s.Name, 16, Raldavex.Text, W.Medium);
                    Raldavex.Label(new Rect(cx + 68 + Mathf.Min(nw, nameW - 50) + 6, secY + 16, 60, 22), "[" + s.Tag + "]", 12, Raldavex.N500);
                    Raldavex.Label(new Rect(cx + 68, secY + 38, nameW, 18), "Lv " + s.Level + " · " + s.MemberCount + "/" + s.MaxMembers + " · led by " + s.LeaderName, 12, Raldavex.N500);
                    if (s.HasBanner) { Rect flag = new Rect(cx + cardW - 16 - 18, secY + 16, 18, 40); Raldavex.Icon(flag, "ph-flag-banner", 16, Raldavex.A300); Raldavex.Tip(flag, "Holds territory"); }
                    string desc = string.IsNullOrEmpty(s.Description) ? "No description." : s.Description;
                    Raldavex.Label(new Rect(cx + 16, secY + 66, cardW - 32, rh - 66 - 56), desc, 13, Raldavex.N300, W.Regular, TextAnchor.UpperLeft, true);
                    // An existing application turns the button into Withdraw application, which
                    // stays enabled.
                    bool applied = GuildClient.MyInvites.Any(i => i.IsApplication && i.GuildId == s.Id);
                    bool full = s.MemberCount >= s.MaxMembers;
                    string action = applied ? "Withdraw application" : !r.AllowApplications ? "Applications closed" : full ? "Full" : "Apply";
                    // Apply is off when the guild is full, during the cooldown, or when the rules
                    // close applications.
                    bool off = !applied && (full || cooling || !r.AllowApplications);
                    float actW = Raldavex.ButtonWidth(action, null, applied ? Btn.Secondary : Btn.Primary);
                    int gid = s.Id;
                    if (Raldavex.Button(new Rect(cx + 16, secY + rh - 16 - 30, actW, 30),
                        action, applied ? Btn.Secondary : Btn.Primary, null, off))
                    {
                        if (applied) GuildClient.Send(Op.WithdrawApplication, p => p.Write(gid));
                        else GuildClient.Send(Op.Apply, p => p.Write(gid));
                    }
                }
                secY += rh + 12;
            }
            float listH = Mathf.Max(formEnd, secY);
            Raldavex.EndScroll(area, _ngScroll, _ngH);
            // Stored on Repaint only, with a 4-unit margin, and used as the scroll extent on the
            // next pass.
            if (Event.current.type == EventType.Repaint) _ngH = listH + 4;
        }
    }
}
