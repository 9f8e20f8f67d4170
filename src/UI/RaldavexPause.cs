/*
 * Replaces the game's pause menu and settings panel with one window drawn in immediate mode. Each
 * frame AfterMenuUpdate opens the game's Settings object in the background, hides the game's own
 * windows behind this one and tracks the asynchronous save. Draw then calls DrawWindow, which asks
 * Tabs for a cached list made of three parts: hand-built rows for this mod's options, rows scanned
 * from the game's settings pages, and one tab per other BepInEx plugin's config entries. A Row
 * either points at a game Selectable that DrawRow drives directly, or carries a Mod delegate that
 * reads and writes a config entry. Static fields carry the selected tab, search text, scroll
 * position, active drag and key-capture state from one frame to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using GalbeBex.Combat;
using GalbeBex.Guilds;
using AudioSettings = Valheim.SettingsGui.AudioSettings;

namespace GalbeBex.UI
{
    /// <summary>Nocturne's pause menu and settings window. It takes over the game's own
    /// settings panel, reads its pages, controls and tooltips, and draws them as rows next
    /// to Nocturne's own settings and those of other mods.</summary>
    public static class RaldavexPause
    {
        /// <summary>
        /// RowH is the height of every settings row and binding row, and it also sets the sidebar
        /// spacing and the scroll content height. CtrlW caps the control column, which DrawRow
        /// further limits to half the row's width.
        /// </summary>
        const float RowH = 48f, CtrlW = 260f;

        /// <summary>Every other mod's settings, in Nocturne's own rows. A mod with its own
        /// panel gets an "Open setup" row instead of a guess at its layout.</summary>
        static List<Tab> _modTabs;

        /// <summary>
        /// Builds one tab per other loaded plugin, ordered by display name, and caches the list. A
        /// plugin gets a tab when it has at least one browsable config entry or a matching setup
        /// panel.
        /// </summary>
        static List<Tab> ModTabs()
        {
            // The list is built once and never rebuilt here, so plugins or panels that appear
            // after the first call are not picked up.
            if (_modTabs != null) return _modTabs;
            _modTabs = new List<Tab>();
            var panels = GalbeBex.Compat.ModCompat.ConfigPanels();
            foreach (var kv in Chainloader.PluginInfos.OrderBy(k => k.Value.Metadata.Name))
            {
                PluginInfo info = kv.Value;
                // Skips this mod's own plugin id and any plugin with no live instance.
                if (kv.Key == "com.galbebex" || info.Instance == null) continue;
                ConfigFile cfg;
                // A plugin whose Config getter throws is skipped rather than failing the whole
                // list.
                try { cfg = info.Instance.Config; } catch { continue; }
                // Entries tagged Browsable = false are dropped; a plugin with no ConfigFile gets
                // an empty entry list and can still qualify through a setup panel.
                var entries = cfg != null ? cfg.Keys.Select(k => cfg[k]).Where(Browsable).ToList()
                    : new List<ConfigEntryBase>();
                string name = info.Metadata.Name;
                // A panel matches on an exact key or on the plugin name containing the key,
                // ignoring spaces and case: a plugin "Foo Bar Extra" matches key "FooBar" because
                // "FooBarExtra" contains "FooBar" at index 0. With no match the default pair comes
                // back, whose Value is null.
                var panel = panels.FirstOrDefault(s => s.Key == name
                    || name.Replace(" ", "").IndexOf(s.Key.Replace(" ", ""),
                        StringComparison.OrdinalIgnoreCase) >= 0);
                // A plugin with neither settings nor a panel gets no tab at all.
                if (entries.Count == 0 && panel.Value == null) continue;
                // ModHeader is set only on the first mod tab, so the sidebar draws the "Mods"
                // heading once, directly above the whole mod list.
                var tab = new Tab { Name = name, Icon = "ph-puzzle-piece", Index = -1,
                    ModHeader = _modTabs.Count == 0 };
                if (panel.Value != null)
                {
                    var open = panel.Value; var sn = panel.Key;
                    tab.Rows.Add(new Row { Kind = Kind.Mod, Group = name,
                        Label = "Setup", Hint = "Presets, drop tables and everything not in the list below",
                        Mod = r =>
                        {
                            // The button is right-aligned and never wider than the row's control
                            // area.
                            float w = Mathf.Min(r.width, Raldavex.ButtonWidth("Open setup", "ph-arrow-square-out", Btn.Secondary) + 20f);
                            var b = new Rect(r.xMax - w, r.y + r.height / 2f - 16f, w, 32f);
                            // The press is read through Hit before the Button call; the Button
                            // call here only draws. On a press, opening the panel is handed to
                            // RaldavexMain.LeaveSettingsFor as a callback.
                            bool open_ = Hit(b);
                            Raldavex.Button(b, "Open setup", Btn.Secondary, "ph-arrow-square-out", false, null, 13f);
                            if (open_) RaldavexMain.LeaveSettingsFor(() =>
                                GalbeBex.Compat.ModCompat.OpenConfig(open, sn));
                        }});
                }
                // Ordering by section (case-insensitive) keeps each section's rows together, which
                // matters because DrawContent starts a new group box whenever consecutive rows
                // change group. OrderBy is stable, so keys keep their order within a section.
                foreach (var e in entries.OrderBy(e => e.Definition.Section, StringComparer.OrdinalIgnoreCase))
                {
                    var row = EntryRow(e);
                    // EntryRow always returns a row in the shown code, so the null check only
                    // guards against a future change.
                    if (row != null) tab.Rows.Add(row);
                }
                _modTabs.Add(tab);
                // One log line per mod tab, with the entry count and whether a setup panel was
                // found.
                Plugin.Log.LogInfo($"Settings: {name} · {entries.Count} setting(s)"
                    + (panel.Value != null ? " + setup panel" : "") + ".");
            }
            return _modTabs;
        }

        /// <summary>A field of the ConfigurationManagerAttributes tag on an entry, if it has one.</summary>
        static object Attr(ConfigEntryBase e, string field)
        {
            // Returns the named field or property from the first tag whose type is named
            // ConfigurationManagerAttributes. The match is by type name, so a class with that name
            // from any assembly counts. It returns null when there are no tags or no tag has the
            // member.
            if (e.Description == null || e.Description.Tags == null) return null;
            foreach (var tag in e.Description.Tags)
            {
                if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes") continue;
                var fi = tag.GetType().GetField(field);
                if (fi != null) return fi.GetValue(tag);
                var pi = tag.GetType().GetProperty(field);
                if (pi != null) return pi.GetValue(tag, null);
            }
            return null;
        }

        /// <summary>
        /// Only an explicit false hides an entry; a missing attribute or a null value leaves it
        /// visible.
        /// </summary>
        static bool Browsable(ConfigEntryBase e)
            => (Attr(e, "Browsable") as bool?) != false;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so ReadOnly locks everywhere, while IsAdminOnly locks
        /// only on a connected client that is not the server. In the main menu, where ZNet.instance
        /// is null, admin-only entries stay editable.
        /// </summary>
        static bool Locked(ConfigEntryBase e)
            => ((Attr(e, "ReadOnly") as bool?) ?? false)
               || ((Attr(e, "IsAdminOnly") as bool?) ?? false)
                  && ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>A config identifier made readable: "3 - autoAim" → "Auto aim".</summary>
        static string CfgName(string s)
        {
            // Traced: "3 - autoAim" loses its "3 - " prefix to the first pattern, the second
            // inserts a space between "o" and "A" giving "auto Aim", and the casing step gives
            // "Auto aim". "HTTPServer" becomes "HTTP Server" and then "Http server"; underscores
            // turn into spaces.
            if (string.IsNullOrEmpty(s)) return s;
            s = System.Text.RegularExpressions.Regex.Replace(s, @"^\s*[\d.]+\s*[-.:]\s*", "");
            s = System.Text.RegularExpressions.Regex.Replace(s,
                @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])|_", " ").Trim();
            // Everything after the first letter is lowercased, so acronyms lose their capitals. A
            // single character is returned as it is.
            if (s.Length > 1) s = char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
            return s;
        }

        /// <summary>
        /// Shortens a description for a row hint. Line breaks become spaces, and the text is cut
        /// after the first ". " when that falls within the first 160 characters. Otherwise the text
        /// is kept if it is at most 180 characters, or else cut to 177 characters followed by an
        /// ellipsis.
        /// </summary>
        static string FirstSentence(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            int i = s.IndexOf(". ", StringComparison.Ordinal);
            // i > 0 keeps a leading ". " from producing a one-character hint; the kept sentence
            // includes its full stop.
            if (i > 0 && i < 160) return s.Substring(0, i + 1);
            return s.Length <= 180 ? s : s.Substring(0, 177) + "…";
        }

        /// <summary>A BepInEx setting as a row: a Nocturne control of the right kind, read and
        /// written through the entry itself. Values apply live and BepInEx persists them.</summary>
        static Row EntryRow(ConfigEntryBase e)
        {
            // Picks the control from the setting's type, checked in order: bool as a switch, enum
            // (other than KeyCode) as segments or a stepper, KeyCode or KeyboardShortcut as a
            // capture button, int/float/double with a range as a slider, a value list as a
            // stepper, and anything else as a text field.
            var type = e.SettingType;
            var row = new Row { Kind = Kind.Mod, Group = CfgName(e.Definition.Section),
                Label = CfgName(e.Definition.Key), Hint = FirstSentence(e.Description?.Description), Entry = e };
            var acc = e.Description?.AcceptableValues;
            // The hash remainder lies between -69999 and 69999, so cid falls between 850001 and
            // 989999. It serves as the drag id for RangeAt and as part of the text field's control
            // name, keeping them apart from the fixed ids used by the hand-built rows.
            int cid = 920000 + (e.Definition.Section + "/" + e.Definition.Key).GetHashCode() % 70000;

            if (type == typeof(bool))
                row.Mod = r => { var on = (bool)e.BoxedValue; bool lk = Locked(e);
                    if (ToggleAt(r, on, lk) && !lk) e.BoxedValue = !on; };
            else if (type.IsEnum && type != typeof(KeyCode))
            {
                // Names and values come back in the same order, so a label index is also a value
                // index.
                var names = Enum.GetNames(type); var vals = Enum.GetValues(type);
                var labels = names.Select(CfgName).ToArray();
                row.Mod = r => { bool lk = Locked(e);
                    // IndexOf compares the boxed values with Equals; a value that matches no
                    // declared member (a combined flags value, for example) gives -1, and no
                    // segment is shown selected.
                    int cur = Array.IndexOf(vals.Cast<object>().ToArray(), e.BoxedValue);
                    // Segments are used only for four labels or fewer, and only when each label
                    // plus 14 px padding fits its share: in a 260 px area with three labels each
                    // must measure at most about 72.7 px.
                    if (labels.Length <= 4 && labels.All(l => Raldavex.Measure(l, 12f).x + 14f <= r.width / labels.Length))
                    { int i = SegAt(r, labels, cur, lk); if (i >= 0 && !lk) e.BoxedValue = vals.GetValue(i); }
                    else { int d = StepAt(r, cur >= 0 ? labels[cur] : e.GetSerializedValue(), lk);
                           // Stepping wraps, and -1 is treated as index 0. With five values, +1
                           // from index 4 gives (4+1+5)%5 = 0 and -1 from index 0 gives (0-1+5)%5
                           // = 4.
                           if (d != 0 && !lk) e.BoxedValue = vals.GetValue((Math.Max(0, cur) + d + vals.Length) % vals.Length); }
                };
            }
            else if (type == typeof(KeyCode) || type == typeof(KeyboardShortcut))
                row.Mod = r => KeyRow(r, e);
            else if (acc != null && acc.GetType().IsGenericType
                     && acc.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueRange<>)
                     && (type == typeof(int) || type == typeof(float) || type == typeof(double)))
            {
                // The bounds are read by reflection and converted to float whatever the setting's
                // numeric type.
                float min = Convert.ToSingle(acc.GetType().GetProperty("MinValue").GetValue(acc, null));
                float max = Convert.ToSingle(acc.GetType().GetProperty("MaxValue").GetValue(acc, null));
                bool whole = type == typeof(int);
                row.Mod = r =>
                {
                    bool lk = Locked(e);
                    float cur = Convert.ToSingle(e.BoxedValue);
                    // Ints show as whole numbers; other types show one decimal when the range
                    // spans more than 20 and two decimals otherwise, always with invariant
                    // formatting.
                    string lbl = whole ? ((int)cur).ToString(CultureInfo.InvariantCulture)
                        : cur.ToString(max - min > 20f ? "0.#" : "0.##", CultureInfo.InvariantCulture);
                    float v = RangeAt(r, cid, cur, min, max, lbl, null, lk);
                    if (lk) return;
                    // Ints snap to whole numbers and other types to hundredths, and the entry is
                    // written only when the snapped value differs from the stored one, so an
                    // untouched slider does not write every frame.
                    if (whole) v = Mathf.Round(v); else v = Mathf.Round(v * 100f) / 100f;
                    // ChangeType converts the float back to the entry's own type (int, float or
                    // double) before assigning it.
                    if (Mathf.Abs(v - cur) > 0.0001f) e.BoxedValue = Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
                };
            }
            else if (acc != null && acc.GetType().IsGenericType
                     && acc.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueList<>))
            {
                // The allowed values are copied once into an object array when the row is built.
                object[] list = ((Array)acc.GetType().GetProperty("AcceptableValues").GetValue(acc, null))
                    .Cast<object>().ToArray();
                row.Mod = r => { bool lk = Locked(e);
                    int cur = Array.IndexOf(list, e.BoxedValue);
                    // The stepper shows the stored value as text even when it is not one of the
                    // allowed values; stepping from such a value starts at index 0.
                    int d = StepAt(r, Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture), lk);
                    if (d != 0 && !lk && list.Length > 0) e.BoxedValue = list[(Math.Max(0, cur) + d + list.Length) % list.Length]; };
            }
            else row.Mod = r => TextRow(r, e, cid);
            return row;
        }

        /// <summary>
        /// The text typed into each entry's field, kept between frames; it is read only while that
        /// field has focus.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, string> _text = new Dictionary<ConfigEntryBase, string>();

        /// <summary>A free text or number setting: a field until focused, then applied when it
        /// parses. Nothing is written while the field is empty or half typed.</summary>
        static void TextRow(Rect r, ConfigEntryBase e, int id)
        {
            bool lk = Locked(e);
            string ctl = "vo_cfg_" + id;
            string cur;
            // Without focus the field shows the stored value; while focused it shows what was
            // typed, so a half-typed value survives from one frame to the next.
            if (!_text.TryGetValue(e, out cur) || !Raldavex.Focused(ctl)) cur = e.GetSerializedValue();
            var fr = new Rect(r.x, r.y + r.height / 2f - 15f, r.width, 30f);
            string want = Raldavex.Field(fr, ctl, cur, 200, null, lk);
            _text[e] = want;
            // Nothing is written when the row is locked or the text already equals the stored
            // serialized form; any other text is tried every frame it differs, and a parse failure
            // from SetSerializedValue is swallowed so the entry keeps its last good value.
            if (lk || want == e.GetSerializedValue()) return;
            try { e.SetSerializedValue(want); } catch { /* ignore */ }
        }

        /// <summary>
        /// The config entry currently waiting for a key press; null when none. Only one entry
        /// captures at a time.
        /// </summary>
        static ConfigEntryBase _keyCapture;

        static void KeyRow(Rect r, ConfigEntryBase e)
        {
            bool lk = Locked(e);
            bool capturing = _keyCapture == e;
            // The bound key's serialized form goes through CfgName, so "LeftShift" shows as "Left
            // shift".
            string label = capturing ? "Press a key…" : CfgName(e.GetSerializedValue());
            float wcap = Mathf.Min(r.width, Mathf.Max(64f, Raldavex.Measure(label, 12f, W.SemiBold).x + 20f));
            var b = new Rect(r.xMax - wcap, r.y + r.height / 2f - 12f, wcap, 24f);
            // A locked entry can't start capture; its label is drawn at half strength instead.
            bool cap = !lk && Hit(b);
            if (Raldavex.Hover(b) && !lk) Raldavex.Fill(b, Raldavex.A(Raldavex.Accent, .10f), 4f);
            Raldavex.Ring(b, capturing ? Raldavex.Accent : Raldavex.N700, 4f, 1f);
            Raldavex.Label(b, label, 12f, capturing ? Raldavex.Accent : Raldavex.A(Raldavex.N300, lk ? .5f : 1f), W.SemiBold, TextAnchor.MiddleCenter);
            // Pressing the button of the entry already capturing cancels; pressing another entry's
            // button moves capture to that entry.
            if (cap) _keyCapture = capturing ? null : e;
        }

        /// <summary>Key capture for mod settings: the next key pressed wins, Escape cancels.</summary>
        static void CaptureModKey()
        {
            // Runs at the top of DrawWindow on every GUI call, before any control is drawn.
            var e = _keyCapture;
            if (e == null) return;
            // Escape is checked before the key scan, so it cancels and can never itself become the
            // binding.
            if (Input.GetKeyDown(KeyCode.Escape)) { _keyCapture = null; return; }
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // Mouse0 is skipped, so left clicks, including the one that pressed the capture
                // button, never become the binding.
                if (k == KeyCode.None || k == KeyCode.Mouse0) continue;
                if (!Input.GetKeyDown(k)) continue;
                // A KeyboardShortcut is built from the single key with no modifiers. The first key
                // in enum order that went down this frame wins.
                if (e.SettingType == typeof(KeyCode)) e.BoxedValue = k;
                else e.BoxedValue = new KeyboardShortcut(k);
                _keyCapture = null;
                return;
            }
        }

        /// <summary>Jump straight to a mod tab: true when it exists.</summary>
        internal static bool SelectModTab(string modName)
        {
            // Mod tabs are recognised by Index -1 together with the puzzle icon, which the
            // hand-built Interface and Combat tabs don't use. Names match the same way as in
            // ModTabs: exact, or containing the name with spaces ignored and case ignored.
            var tabs = Tabs();
            for (int i = 0; i < tabs.Count; i++)
                if (tabs[i].Index == -1 && tabs[i].Icon == "ph-puzzle-piece"
                    && (tabs[i].Name == modName
                        || tabs[i].Name.Replace(" ", "").IndexOf(modName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0))
                { _tab = i; _wantTab = tabs[i].Name; _q = ""; _scroll = Vector2.zero; return true; }
            // False lets the caller open the mod's own panel instead.
            return false;
        }

        static Tab ModTab()
        {
            // Rebuilt on every rescan of Tabs; a row is added only when its config entry exists,
            // so a missing feature leaves no empty row.
            var t = new Tab { Name = "Interface", Icon = "ph-squares-four", Index = -1 };

            // Shared helper for plain on/off rows: a click flips the entry's value.
            Action<string, string, string, ConfigEntry<bool>> toggle = (g, label, hint, e) =>
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = g, Label = label, Hint = hint, Entry = e,
                    Mod = r => { if (ToggleAt(r, e.Value)) e.Value = !e.Value; } });

            if (UiConfig.NocturneHud != null)
                toggle("HUD", "Nocturne HUD", "Compass, meters, hotbar and event feed", UiConfig.NocturneHud);
            if (UiConfig.Density != null)
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = "HUD", Label = "HUD density",
                    Entry = UiConfig.Density, Hint = "Minimal hides the minimap and secondary meters",
                    Mod = r => { int i = UiConfig.Density.Value == HudDensity.Balanced ? 1 : 0;
                        int s = SegAt(r, new[] { "Minimal", "Balanced" }, i);
                        if (s >= 0) UiConfig.Density.Value = s == 1 ? HudDensity.Balanced : HudDensity.Minimal; }});
            if (CameraDistance.Zoom != null)
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = "Camera", Label = "Camera distance",
                    Entry = CameraDistance.Zoom, Hint = "How far the camera sits behind you",
                    Mod = r => { int i = (int)CameraDistance.Zoom.Value;
                        int s = SegAt(r, new[] { "Close", "Medium", "Far" }, i);
                        if (s >= 0) CameraDistance.Zoom.Value = (CameraZoom)s; }});
            if (UiConfig.HudScale != null)
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = "HUD", Label = "HUD size",
                    Entry = UiConfig.HudScale, Hint = "On top of the automatic fit to your screen",
                    Mod = r => { float v = RangeAt(r, 900001, UiConfig.HudScale.Value, 0.7f, 1.5f,
                        Mathf.RoundToInt(UiConfig.HudScale.Value * 100f) + "%", "70");
                        // Snaps to steps of 0.05: 1.12 × 20 = 22.4, rounds to 22, giving 1.10.
                        v = Mathf.Round(v * 20f) / 20f;
                        if (Mathf.Abs(v - UiConfig.HudScale.Value) > .001f) UiConfig.HudScale.Value = v; }});
            if (GuildConfig.ShowGuildHud != null) toggle("HUD", "Guild panel", "Guild name, members online and alerts", GuildConfig.ShowGuildHud);
            if (UiConfig.NocturneScreens != null) toggle("Screens", "Nocturne screens", "Inventory, crafting, build, map, skills, trader and this menu", UiConfig.NocturneScreens);
            if (GuildConfig.UiScale != null)
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = "Screens", Label = "Screen size",
                    Entry = GuildConfig.UiScale, Hint = "Size of the full-screen menus",
                    Mod = r => { float cur = _pendingScale > 0f ? _pendingScale
                            : (GuildConfig.UiScale.Value > 0.1f ? GuildConfig.UiScale.Value : 1f);
                        float v = RangeAt(r, 900002, cur, 0.7f, 1.5f, Mathf.RoundToInt(cur * 100f) + "%", "70");
                        v = Mathf.Round(v * 20f) / 20f;
                        if (Mathf.Abs(v - cur) > .001f) _pendingScale = v; }});
            if (GuildConfig.ShowGuildmatesOnMap != null) toggle("Guild", "Guildmates on the map", "Show where your guild is", GuildConfig.ShowGuildmatesOnMap);
            if (GuildConfig.ShowNameplateEmblems != null) toggle("Guild", "Emblems on nameplates", null, GuildConfig.ShowNameplateEmblems);
            if (GuildConfig.ShowChatTags != null) toggle("Guild", "Guild tags in chat", null, GuildConfig.ShowChatTags);
            if (Progression.EnabledCfg != null) toggle("Progression", "Player levels & stat points", "Skill levels earn player XP; levels grant points to train skills (K)", Progression.EnabledCfg);
            if (Social.SocialRuntime.ChatOverlayCfg != null) { toggle("Social", "Chat overlay", "World chat, party chat and messages on the right of the screen", Social.SocialRuntime.ChatOverlayCfg);
                // The size row is added only together with the chat overlay switch; range 0.8 to
                // 1.4 in 0.05 steps.
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = "Social", Label = "Chat overlay size",
                    Entry = Social.SocialRuntime.ChatOverlaySize,
                    Mod = r => { var e = Social.SocialRuntime.ChatOverlaySize; float v = RangeAt(r, 900003, e.Value, .8f, 1.4f, Mathf.RoundToInt(e.Value * 100f) + "%", "80"); v = Mathf.Round(v * 20f) / 20f; if (Mathf.Abs(v - e.Value) > .001f) e.Value = v; } }); }
            // Start-up options sit at the bottom of the tab.
            if (Tweaks.SkipIntro != null) toggle("Start-up", "Skip intro cinematic", null, Tweaks.SkipIntro);
            return t;
        }

        /// <summary>
        /// The combat tab stays empty except for its header when the combat config has not been
        /// created.
        /// </summary>
        static Tab CombatTab()
        {
            var t = new Tab { Name = "Combat", Icon = "ph-sword", Index = -1 };
            Action<string, string, string, ConfigEntry<bool>> toggle = (g, label, hint, e) =>
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = g, Label = label, Hint = hint, Entry = e,
                    Mod = r => { if (ToggleAt(r, e.Value)) e.Value = !e.Value; } });
            // Shared helper for number rows: the slider's value is snapped to a multiple of step
            // and written only when it moved by more than 0.0001; fmt turns the stored value into
            // the badge text.
            Action<string, string, string, ConfigEntry<float>, int, float, float, float, Func<float, string>> num =
                (g, label, hint, e, id, min, max, step, fmt) =>
                t.Rows.Add(new Row { Kind = Kind.Mod, Group = g, Label = label, Hint = hint, Entry = e,
                    Mod = r => { float v = RangeAt(r, id, e.Value, min, max, fmt(e.Value), null);
                        // Traced for stamina debt (step 5): -37.2 / 5 = -7.44 rounds to -7, giving
                        // -35.
                        v = Mathf.Round(v / step) * step;
                        if (Mathf.Abs(v - e.Value) > .0001f) e.Value = v; }});
            if (CombatRules.EnabledCfg == null) return t;
            toggle("Combat", "Combat overhaul", "Stamina, dodge, poise and parry rules. The host's setting applies on a server", CombatRules.EnabledCfg);
            // Debt floor runs from -75 to 0 in steps of 5; the time settings below store seconds
            // and display them as milliseconds, so 0.15 shows "150 ms".
            num("Stamina", "Stamina debt", "While you have any stamina, an action may take you this far below zero", CombatRules.DebtFloorCfg, 910001, -75f, 0f, 5f, v => Mathf.RoundToInt(v).ToString());
            toggle("Stamina", "Refill in the air", null, CombatRules.RegenAirborneCfg);
            num("Actions", "Input buffer", "How long an early attack or dodge press is remembered", CombatRules.InputBufferCfg, 910002, .05f, .5f, .05f, v => Mathf.RoundToInt(v * 1000f) + " ms");
            toggle("Actions", "Dodge cancels follow-through", "After an attack hits, a dodge cuts the rest of the swing", CombatRules.DodgeCancelCfg);
            toggle("Actions", "Block speeds follow-through", "After an attack hits, holding block plays the rest fast", CombatRules.BlockRecoveryCfg);
            num("Defense", "Parry window", "How soon after raising a shield a block counts as a parry", CombatRules.ParryWindowCfg, 910003, .05f, .6f, .05f, v => Mathf.RoundToInt(v * 1000f) + " ms");
            toggle("Defense", "Tower shields parry", null, CombatRules.TowerParryCfg);
            toggle("Defense", "Guard break", "A block that runs out of stamina staggers you", CombatRules.GuardBreakCfg);
            toggle("Attacks", "Weapon movesets", "Each weapon tunes its light chain, heavy and special attacks", CombatRules.MovesetsCfg);
            toggle("Attacks", "Running, jump & roll attacks", "Attack while sprinting, in the air or right after a dodge", CombatRules.SpecialAttacksCfg);
            toggle("Attacks", "Charged heavy attacks", "Hold the secondary attack to charge, release to strike", CombatRules.ChargedHeavyCfg);
            // Multipliers show two decimals after a "×", such as "×1.50".
            num("Attacks", "Full charge damage", null, CombatRules.ChargedDamageCfg, 910004, 1f, 3f, .05f, v => "×" + v.ToString("0.00"));
            num("PvP", "Damage between players", "Every hit a player lands on another player", CombatRules.PvPDamageCfg, 910005, .1f, 2f, .05f, v => "×" + v.ToString("0.00"));
            num("PvP", "Ability damage in PvP", "On top of the above, for ability swings and blasts", CombatRules.PvPAbilityDamageCfg, 910006, .1f, 2f, .05f, v => "×" + v.ToString("0.00"));
            num("PvP", "Stagger immunity", "After a player staggers you, other players can't stagger you for this long", CombatRules.PvPStaggerImmunityCfg, 910007, 0f, 6f, .5f, v => v.ToString("0.0") + " s");
            num("PvP", "Lag grace", "A hit this soon after your dodge ends still counts as dodged", CombatRules.PvPLagGraceCfg, 910008, 0f, .4f, .05f, v => Mathf.RoundToInt(v * 1000f) + " ms");
            toggle("PvP", "Parries stagger players", null, CombatRules.PvPParryStaggersCfg);
            return t;
        }

        /// <summary>
        /// Rows for the equipment wheel, placed at the top of the gameplay tab by Tabs; an empty
        /// list comes back when the wheel config does not exist.
        /// </summary>
        static List<Row> WheelRows()
        {
            var rows = new List<Row>();
            if (RaldavexWheel.EnabledCfg == null) return rows;
            Action<string, string, ConfigEntry<bool>> toggle = (l, h, e) =>
                rows.Add(new Row { Kind = Kind.Mod, Group = "Equipment wheel", Label = l, Hint = h, Entry = e,
                    Mod = r => { if (ToggleAt(r, e.Value)) e.Value = !e.Value; } });
            toggle("Equipment wheel", "Hold the wheel key, aim, release to equip", RaldavexWheel.EnabledCfg);
            rows.Add(new Row { Kind = Kind.Mod, Group = "Equipment wheel", Label = "Wheel mode", Entry = RaldavexWheel.Mode,
                Hint = "Hold: aim and release to equip · Toggle: press, then click",
                Mod = r => { int s = SegAt(r, new[] { "Hold", "Toggle" }, RaldavexWheel.Mode.Value == WheelMode.Toggle ? 1 : 0);
                    if (s >= 0) RaldavexWheel.Mode.Value = s == 1 ? WheelMode.Toggle : WheelMode.Hold; }});
            rows.Add(new Row { Kind = Kind.Mod, Group = "Equipment wheel", Label = "Wheel key", Entry = RaldavexWheel.KeyCfg,
                Hint = "Replaces the game's own radial menu on the same key",
                Mod = r => { string lbl = _wheelKeyCapture ? "Press a key…" : RaldavexWheel.KeyName;
                    float w = Mathf.Max(64f, Raldavex.Measure(lbl, 12f, W.SemiBold).x + 20f);
                    var b = new Rect(r.xMax - w, r.y + r.height / 2f - 12f, w, 24f);
                    bool cap = Hit(b);
                    if (Raldavex.Hover(b)) Raldavex.Fill(b, Raldavex.A(Raldavex.Accent, .1f), 4f);
                    Raldavex.Ring(b, _wheelKeyCapture ? Raldavex.Accent : Raldavex.N700, 4f, 1f);
                    Raldavex.Label(b, lbl, 12f, _wheelKeyCapture ? Raldavex.Accent : Raldavex.N300, W.SemiBold, TextAnchor.MiddleCenter);
                    // Starting wheel-key capture cancels pick-key capture, so at most one of the
                    // two flags is set.
                    if (cap) { _wheelKeyCapture = !_wheelKeyCapture; _pickKeyCapture = false; }
                }});
            toggle("Quick swap on tap", "Tap the wheel key to swap back to your previous item", RaldavexWheel.QuickSwap);
            toggle("Gamepad opens wheel", "Hold the left bumper, aim with the right stick", RaldavexWheel.PadOpens);
            rows.Add(new Row { Kind = Kind.Mod, Group = "Equipment wheel", Label = "Stick deadzone", Entry = RaldavexWheel.Deadzone,
                Hint = "Controller right stick",
                Mod = r => { int f = Mathf.RoundToInt(RangeAt(r, 900004, RaldavexWheel.Deadzone.Value, 10f, 80f,
                        RaldavexWheel.Deadzone.Value + "%", "10"));
                    if (f != RaldavexWheel.Deadzone.Value) RaldavexWheel.Deadzone.Value = f; }});
            return rows;
        }

        /// <summary>
        /// Covers mod-setting capture only; the wheel and pick-key flags are checked separately
        /// where Escape is handled.
        /// </summary>
        internal static bool KeyCapturing => _keyCapture != null;

        /// <summary>
        /// Build picker rows, appended after the wheel rows on the gameplay tab; empty when the
        /// picker config does not exist.
        /// </summary>
        static List<Row> BuildPickerRows()
        {
            var rows = new List<Row>();
            if (RaldavexBuildPicker.EnabledCfg == null) return rows;
            rows.Add(new Row { Kind = Kind.Mod, Group = "Building", Label = "Compact build picker",
                Hint = "Right-click with a build tool opens it; B opens the full Build screen",
                Entry = RaldavexBuildPicker.EnabledCfg, Mod = r => { if (ToggleAt(r, RaldavexBuildPicker.EnabledCfg.Value)) RaldavexBuildPicker.EnabledCfg.Value = !RaldavexBuildPicker.EnabledCfg.Value; } });
            rows.Add(new Row { Kind = Kind.Mod, Group = "Building", Label = "Pick piece key", Entry = RaldavexBuildPicker.PickKey,
                Hint = "Selects the building piece you are looking at",
                Mod = r => { string lbl = _pickKeyCapture ? "Press a key…" : RaldavexBuildPicker.PickKeyName;
                    float w = Mathf.Max(64f, Raldavex.Measure(lbl, 12f, W.SemiBold).x + 20f);
                    var b = new Rect(r.xMax - w, r.y + r.height / 2f - 12f, w, 24f);
                    bool cap = Hit(b);
                    if (Raldavex.Hover(b)) Raldavex.Fill(b, Raldavex.A(Raldavex.Accent, .1f), 4f);
                    Raldavex.Ring(b, _pickKeyCapture ? Raldavex.Accent : Raldavex.N700, 4f, 1f);
                    Raldavex.Label(b, lbl, 12f, _pickKeyCapture ? Raldavex.Accent : Raldavex.N300, W.SemiBold, TextAnchor.MiddleCenter);
                    // Starting pick-key capture cancels wheel-key capture, mirroring the wheel key
                    // row.
                    if (cap) { _pickKeyCapture = !_pickKeyCapture; _wheelKeyCapture = false; }
                }});
            return rows;
        }

        /// <summary>Key capture for the wheel settings: next key pressed wins, Escape cancels.</summary>
        static void CaptureWheelKey()
        {
            // Reads the Input System keyboard rather than the legacy Input class; nothing happens
            // without a keyboard device.
            if (!_wheelKeyCapture && !_pickKeyCapture) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            // Escape cancels both captures and is never stored as a key.
            if (kb.escapeKey.wasPressedThisFrame) { _wheelKeyCapture = _pickKeyCapture = false; return; }
            foreach (var key in kb.allKeys)
                if (key != null && key.wasPressedThisFrame)
                {
                    // The first key found pressed this frame is stored as its Key enum value;
                    // pick-key capture is checked first, then both flags clear.
                    if (_pickKeyCapture) RaldavexBuildPicker.PickKey.Value = key.keyCode;
                    else RaldavexWheel.KeyCfg.Value = key.keyCode;
                    _wheelKeyCapture = _pickKeyCapture = false;
                    return;
                }
        }

        /// <summary>
        /// This window follows the same on/off switch as the inventory screen.
        /// </summary>
        public static bool Enabled => RaldavexInventory.Enabled;

        static Menu M => Menu.instance;

        // ---- tabs: the game's own ------------------------------------------------

        static readonly FieldInfo F_settingsInst = AccessTools.Field(typeof(Menu), "m_settingsInstance");
        static readonly FieldInfo F_players = AccessTools.Field(typeof(Menu), "m_currentPlayersInstance");
        static readonly FieldInfo F_lastSaved = AccessTools.Field(typeof(Menu), "m_lastSavedDate");
        static readonly FieldInfo F_cooldown = AccessTools.Field(typeof(Menu), "m_manualSaveCooldownUntil");
        static readonly FieldInfo F_cloudWarn = AccessTools.Field(typeof(Menu), "m_cloudStorageWarning");
        static readonly FieldInfo F_cloudWarn2 = AccessTools.Field(typeof(Menu), "m_cloudStorageWarningNextSave");
        static readonly FieldInfo F_tabHandler = AccessTools.Field(typeof(Settings), "m_tabHandler");
        static readonly FieldInfo F_tooltipId = AccessTools.Field(typeof(SettingsTooltip), "m_textId");
        static readonly FieldInfo F_keys = AccessTools.Field(typeof(KeyboardMouseSettings), "m_keys");
        static readonly FieldInfo F_bindDialog = AccessTools.Field(typeof(KeyboardMouseSettings), "m_bindDialog");
        static readonly FieldInfo F_selectedKey = AccessTools.Field(typeof(KeyboardMouseSettings), "m_selectedKey");
        static readonly MethodInfo M_openBind = AccessTools.Method(typeof(KeyboardMouseSettings), "OpenBindDialog");
        /// <summary>
        /// Dialogs that open from within the settings pages; while one shows, the game's own panel
        /// is allowed to appear (see SettingsSubDialog).
        /// </summary>
        static readonly FieldInfo[] F_subDialogs = {
            AccessTools.Field(typeof(GraphicsSettings), "m_resolutionDialog"),
            AccessTools.Field(typeof(GraphicsSettings), "m_resolutionSwitchDialog"),
            AccessTools.Field(typeof(GameplaySettings), "m_blockedPlayerListInstance"),
        };

        /// <summary>
        /// The pause menu counts as open only while its root object exists and is active.
        /// </summary>
        static bool MenuOpen => M != null && M.m_root != null && M.m_root.gameObject.activeSelf;
        /// <summary>
        /// Unity's overloaded != makes a destroyed Settings read as a real null here, so callers
        /// can use `is` patterns and plain null checks safely.
        /// </summary>
        static Settings S { get { var s = Settings.instance; return s != null ? s : null; } }

        /// <summary>
        /// Accepts a GameObject or any Component and returns its GameObject; anything else gives
        /// null.
        /// </summary>
        static GameObject AsGo(object o)
        {
            if (o is GameObject) return (GameObject)o;
            var c = o as Component;
            return c != null ? c.gameObject : null;
        }
        static bool Active(object o) { var g = AsGo(o); return g != null && g.activeSelf; }

        /// <summary>
        /// True while a game dialog that belongs on top is showing: quit or logout confirmation,
        /// the player list, either cloud storage warning, feedback, or a unified popup. While this
        /// is true Covering is false and the game's window is drawn instead.
        /// </summary>
        static bool VanillaPopup()
        {
            var m = M;
            if (m == null) return false;
            if (m.m_quitDialog != null && m.m_quitDialog.gameObject.activeSelf) return true;
            if (m.m_logoutDialog != null && m.m_logoutDialog.gameObject.activeSelf) return true;
            try
            {
                // Reflection errors from the private fields are swallowed, so a failed read counts
                // as no popup from them.
                if (Active(F_players.GetValue(m)) || Active(F_cloudWarn.GetValue(m)) || Active(F_cloudWarn2.GetValue(m))) return true;
            }
            catch { /* fields vary between versions */ }
            return Feedback.IsVisible() || UnifiedPopup.IsVisible();
        }

        // ---- state ----------------------------------------------------------------

        static bool _wasOpen, _owned, _hidingMenu, _hidingSettings, _settingsYield, _pendingOk, _confirmQuit, _dumped;
        /// <summary>
        /// _pendingFrames counts frames since OnOk was called; _openFrames counts frames since the
        /// menu opened and resets to 0 while it is closed.
        /// </summary>
        static int _pendingFrames, _openFrames;
        /// <summary>
        /// Index into the current tab list; re-resolved by name on each rescan.
        /// </summary>
        static int _tab;
        /// <summary>
        /// Search text; when non-empty, rows from every tab are searched and the tab highlight is
        /// hidden.
        /// </summary>
        static string _q = "";
        static Vector2 _scroll;
        /// <summary>
        /// Id of the range control being dragged, or 0 for none; it also holds back the pending
        /// screen scale.
        /// </summary>
        static int _dragId;
        /// <summary>
        /// Screen-pixel left edge and width of the dragged track, recorded when the press starts.
        /// </summary>
        static float _dragX0, _dragW;
        /// <summary>
        /// Unscaled time after which Tabs rescans; Changed sets it to 0 to force the next call to
        /// rescan.
        /// </summary>
        static float _nextScan;
        /// <summary>
        /// The last tab list built by Tabs; null forces a rebuild.
        /// </summary>
        static List<Tab> _scan;
        static bool _wheelKeyCapture, _pickKeyCapture;
        /// <summary>
        /// Name of a tab to select once it exists, set by SelectModTab; cleared when found.
        /// </summary>
        static string _wantTab;
        /// <summary>
        /// Binding row chosen by click, waiting for the mouse button to be released before the
        /// game's bind dialog opens.
        /// </summary>
        static object _bindKey;
        /// <summary>
        /// The KeyboardMouseSettings component that _bindKey belongs to, passed as the target of
        /// OpenBindDialog.
        /// </summary>
        static Component _bindTab;
        /// <summary>
        /// Screen scale chosen by the slider but not yet applied; -1 when none.
        /// </summary>
        static float _pendingScale = -1f;

        // The game's settings panel, discovered rather than guessed: which pages carry
        // which settings, where the tooltips live, and which bindings each holds.
        class Tab
        {
            public string Name, Icon;
            public int Index = -1;                 // index in the game's TabHandler; -1 for Nocturne's own
            public GameObject Page;                // the game's page for this tab
            public Component Comp;                 // GameplaySettings / GraphicsSettings / …
            public bool ModHeader;                 // header above this tab in the sidebar
            public List<Row> Rows = new List<Row>();
            /// <summary>
            /// Set only for the keyboard and mouse page; the list holds the game's Key objects
            /// whose rows are visible.
            /// </summary>
            public List<object> Keys;              // KeyboardMouseSettings.Key, minus hidden ones
        }
        /// <summary>
        /// Toggle, Slider, Choice, Stepper and Action rows wrap a game control; Mod rows draw
        /// through their Mod delegate.
        /// </summary>
        enum Kind { Toggle, Slider, Choice, Stepper, Action, Mod }
        /// <summary>
        /// One line of the settings list: either a game control found by Scan, or a config-backed
        /// row with a Mod delegate.
        /// </summary>
        class Row
        {
            public Kind Kind;
            public string Label, Hint, Group;
            public Selectable Sel;
            public Button Left, Right;             // a stepper's arrows
            public TMP_Text Value;                 // the label that shows the current value
            public Transform ValueTf;              // for steppers
            public Action<Rect> Mod;               // settings belonging to other mods
            public ConfigEntryBase Entry;          // a BepInEx setting: read via its value and default
            /// <summary>
            /// Only rows backed by a config entry can report a change; rows wrapping game controls
            /// never show the changed dot or count toward the badge.
            /// </summary>
            public bool Changed => Entry != null && !Equals(Entry.BoxedValue, Entry.DefaultValue);
        }

        /// <summary>Applies the settings through the game's own OK, which saves them and
        /// closes the panel.</summary>
        static void SaveSettings()
        {
            // Saves through the game's own OK handler and marks the save as pending so
            // AfterMenuUpdate can wait for it.
            var s = S;
            // Nothing happens unless this code opened the panel and no save is already pending.
            if (s == null || !_owned || _pendingOk) return;
            // _pendingOk is set before OnOk so a nested call from within the save sees it and
            // returns.
            try { _pendingOk = true; _pendingFrames = 0; s.OnOk(); }
            catch (Exception e) { Plugin.Log.LogWarning("Pause: save settings: " + e.Message); _pendingOk = false; }
            if (S == null) _pendingOk = false;   // Settings destroys itself on Save — nothing left to wait for, and nothing to restore later
        }

        /// <summary>
        /// Closing the pause menu always tries to save settings first.
        /// </summary>
        static void Resume()
        {
            SaveSettings();
            if (M != null) M.OnClose();
        }
        // ---- nocturne rows --------------------------------------------------

        static List<Tab> Tabs()
        {
            // The list is cached for half a second of unscaled time, so rows and hints are re-read
            // twice a second; Changed forces an earlier rescan.
            if (_scan != null && Time.unscaledTime < _nextScan) return _scan;
            _nextScan = Time.unscaledTime + 0.5f;                // tooltips swap text as you hover
            // Order: Interface, Combat, then the game's pages in the tab handler's order, then one
            // tab per mod.
            var tabs = new List<Tab> { ModTab(), CombatTab() };
            // With no settings panel open, only the hand-built and mod tabs are listed.
            var handler = S is Settings s2 ? F_tabHandler.GetValue(s2) as TabHandler : null;
            if (handler != null && handler.m_tabs != null)
                for (int i = 0; i < handler.m_tabs.Count; i++)
                {
                    var vt = handler.m_tabs[i];
                    if (vt == null || vt.m_page == null || vt.m_button == null) continue;
                    // Pages whose tab button is hidden in the hierarchy are left out.
                    if (!vt.m_button.gameObject.activeInHierarchy) continue;
                    var tab = new Tab { Index = i, Page = vt.m_page.gameObject };
                    tab.Comp = vt.m_page.GetComponent<Valheim.SettingsGui.ISettingsTab>() as Component;
                    // The tab's name comes from its button text, falling back to the page object's
                    // name.
                    tab.Name = Clean(FirstText(vt.m_button.transform)) ?? vt.m_page.name;
                    tab.Icon = IconFor(tab.Comp);
                    // A page that fails to scan is logged and still listed, with whatever rows
                    // were read before the failure.
                    try { Scan(tab); }
                    catch (Exception e) { Plugin.Log.LogWarning("Pause: scan " + tab.Name + ": " + e.Message); }
                    if (tab.Comp is GameplaySettings)
                    {
                        // The wheel and build picker rows go first on the gameplay tab.
                        var wr = WheelRows(); wr.AddRange(BuildPickerRows()); tab.Rows.InsertRange(0, wr);
                    }
                    tabs.Add(tab);
                }
            tabs.AddRange(ModTabs());
            // The current selection is remembered by name, preferring a pending jump, so the same
            // tab stays selected when indexes shift between rescans.
            string cur = _wantTab ?? ((_scan != null && _tab < _scan.Count) ? _scan[_tab].Name : null);
            _scan = tabs;
            if (cur != null)
            {
                int idx = tabs.FindIndex(x => x.Name == cur);
                if (idx >= 0) { _tab = idx; _wantTab = null; }     // jumped to a mod panel when it existed; none yet, keep waiting
            }
            // An index past the end falls back to the first tab.
            if (_tab >= tabs.Count) _tab = 0;
            return tabs;
        }

        /// <summary>
        /// Picks a sidebar icon by the page's settings component type; unknown pages get a generic
        /// sliders icon.
        /// </summary>
        static string IconFor(Component c)
        {
            if (c is GameplaySettings) return "ph-game-controller";
            if (c is GraphicsSettings) return "ph-monitor";
            if (c is AudioSettings) return "ph-speaker-high";
            if (c is KeyboardMouseSettings) return "ph-mouse";
            if (c is GamepadSettings) return "ph-joystick";
            if (c is AccessibilitySettings) return "ph-eye";
            return "ph-sliders";
        }

        /// <summary>
        /// True when every object from t up to, but not including, page is active itself. Reaching
        /// the root without meeting page also returns true.
        /// </summary>
        static bool Shown(Transform t, Transform page)
        {
            for (var p = t; p != null; p = p.parent)
            {
                if (p == page) return true;
                if (!p.gameObject.activeSelf) return false;
            }
            return true;
        }

        /// <summary>
        /// Turns one game settings page into rows. Visible controls are read in hierarchy order,
        /// grouped under the last header seen, and labelled from nearby text.
        /// </summary>
        static void Scan(Tab tab)
        {
            var page = tab.Page.transform;
            var hiddenKeys = new HashSet<Transform>();
            if (tab.Comp is KeyboardMouseSettings)
            {
                // Key binding rows are collected and their transforms recorded, so their buttons
                // are skipped below; DrawKeys draws them instead.
                var keys = F_keys.GetValue(tab.Comp) as IList;
                if (keys != null)
                {
                    tab.Keys = new List<object>();
                    foreach (var k in keys)
                    {
                        var kt = Traverse.Create(k).Field("m_keyTransform").GetValue<Transform>();
                        if (kt == null || !Shown(kt, page)) continue;
                        tab.Keys.Add(k);
                        hiddenKeys.Add(kt);
                    }
                }
            }
            // Steppers are two unlabeled buttons in one box; the box is taken once, when
            // exactly two such arrows show in it.
            var used = new HashSet<Transform>();
            string group = null;
            var headers = HeaderTexts(page);
            // Inactive controls are included in the search and then filtered by Shown, which
            // checks activity only up to the page.
            foreach (var sel in page.GetComponentsInChildren<Selectable>(true))
            {
                if (sel is Scrollbar) continue;
                if (sel is InputField || sel is TMP_InputField) continue;   // text fields: nothing to set up yet
                if (!Shown(sel.transform, page) || InsideAny(sel.transform, hiddenKeys)) continue;
                // Controls inside a dropdown, such as its item template, are skipped; the dropdown
                // itself is kept.
                if (sel.GetComponentInParent<TMP_Dropdown>() != null && !(sel is TMP_Dropdown)) continue;
                if (sel.GetComponentInParent<Dropdown>() != null && !(sel is Dropdown)) continue;
                // A header found before this control starts a new group; without one the previous
                // group continues.
                string hdr = HeaderBefore(sel.transform, headers);
                if (hdr != null) group = hdr;

                var row = new Row { Sel = sel, Group = group };
                if (sel is Toggle)
                { row.Kind = Kind.Toggle; row.Label = OwnLabel(sel) ?? Clean(FirstText(sel.transform)) ?? LabelFor(sel.transform, page); }
                else if (sel is Slider)
                {
                    row.Kind = Kind.Slider; row.Label = OwnLabel(sel) ?? LabelFor(sel.transform, page);
                    // The slider's value label is a descendant named "Value", or else the text in
                    // a later sibling.
                    row.Value = Named(sel.transform, "Value") ?? ValueTextFor(sel.transform);
                }
                else if (sel is TMP_Dropdown || sel is Dropdown)
                { row.Kind = Kind.Choice; row.Label = OwnLabel(sel) ?? LabelFor(sel.transform, page); }
                else if (sel is Button)
                {
                    string t = Clean(FirstText(sel.transform));
                    // A button with no text, or only an arrow, is treated as half of a stepper.
                    if (string.IsNullOrEmpty(t) || t == "<" || t == ">")
                    {
                        var box = sel.transform.parent;
                        // A box already taken by its other arrow is skipped, so each stepper
                        // appears once.
                        if (box == null || used.Contains(box)) continue;
                        var arrows = box.GetComponentsInChildren<Button>(true)
                            .Where(b => Shown(b.transform, page))
                            .Where(b => { var x = Clean(FirstText(b.transform)); return string.IsNullOrEmpty(x) || x == "<" || x == ">"; })
                            .ToList();
                        // A box with more or fewer than two visible arrows is not a stepper and
                        // produces no row.
                        if (arrows.Count != 2) continue;
                        used.Add(box);
                        row.Kind = Kind.Stepper;
                        // Left and right are told apart by world x position, not by child order.
                        bool left = arrows[0].transform.position.x <= arrows[1].transform.position.x;
                        row.Left = left ? arrows[0] : arrows[1];
                        row.Right = left ? arrows[1] : arrows[0];
                        row.ValueTf = box;
                        row.Label = LabelFor(box, page);
                        // Fullscreen mode writes its (very long) description into "GraphicsModeDescr";
                        // it becomes the row's hint.
                        if (box.parent != null)
                        {
                            var descr = box.parent.Find("GraphicsModeDescr");
                            if (descr != null) row.Value = descr.GetComponent<TMP_Text>();
                        }
                    }
                    else { row.Kind = Kind.Action; row.Label = t; }
                }
                else continue;
                // With no label found, the control's object name is prettified.
                if (string.IsNullOrEmpty(row.Label)) row.Label = Pretty(sel.name);
                row.Hint = HintFor(sel.transform, page);
                if (row.Hint == null && row.Kind == Kind.Stepper && row.Value != null)
                    row.Hint = Clean(row.Value.text);        // the fullscreen mode description
                // An empty hint becomes null, so DrawRow and Match treat it as absent.
                if (row.Hint == "") row.Hint = null;
                tab.Rows.Add(row);
            }
            // Groups are filled in from the row kinds only when no header text was found on the
            // page.
            AutoGroups(tab);
        }

        /// <summary>A control's caption from the labels the game built for it ("Label"
        /// children, or "Label"/"LabelLeft" siblings), never a dropdown's caption text.</summary>
        static string OwnLabel(Selectable sel)
        {
            // The dropdown's caption shows the current choice, so it is excluded from labels.
            // Children are checked last to first.
            TMP_Text cap = null;
            var dd = sel as TMP_Dropdown;
            if (dd != null) cap = dd.captionText;
            for (int i = sel.transform.childCount - 1; i >= 0; i--)
            {
                var t = sel.transform.GetChild(i);
                if (t.name != "Label" || !t.gameObject.activeSelf) continue;
                var tx = t.GetComponent<TMP_Text>();
                if (tx != null && tx != cap && !string.IsNullOrEmpty(Clean(tx.text))) return Clean(tx.text);
            }
            var parent = sel.transform.parent;
            if (parent != null)
                for (int i = 0; i < parent.childCount; i++)
                {
                    var t = parent.GetChild(i);
                    if (t == sel.transform || !t.gameObject.activeSelf) continue;
                    if (t.name != "Label" && t.name != "LabelLeft") continue;   // sliders and steppers put the text off to the side
                    var tx = t.GetComponent<TMP_Text>();
                    if (tx != null && !string.IsNullOrEmpty(Clean(tx.text))) return Clean(tx.text);
                }
            return null;
        }

        /// <summary>
        /// Finds a descendant text by exact object name, including inactive ones.
        /// </summary>
        static TMP_Text Named(Transform t, string name)
        {
            foreach (var tx in t.GetComponentsInChildren<TMP_Text>(true))
                if (tx.name == name) return tx;
            return null;
        }

        /// <summary>Headings, where the markup gives none: the game lays each group's widgets
        /// out as a block (steppers → sliders → actions), so the headings can be read off the
        /// kinds.</summary>
        static void AutoGroups(Tab tab)
        {
            // Any row that already has a group leaves the tab untouched.
            if (tab.Rows.Any(r => r.Group != null)) return;
            string g = null;
            foreach (var r in tab.Rows)
            {
                if (tab.Comp is GraphicsSettings)
                {
                    // The game builds the page top to bottom: display, then quality, then effects.
                    if (g == null) g = "Display";
                    // Traced for graphics: rows are Display until the first stepper or a slider
                    // whose object name starts with "Quality", then Quality until the first
                    // switch, then Effects.
                    if (r.Kind == Kind.Stepper || (r.Kind == Kind.Slider && g == "Display" && r.Sel != null && r.Sel.name.StartsWith("Quality")))
                        g = "Quality";
                    if (r.Kind == Kind.Toggle && g == "Quality") g = "Effects";
                }
                else if (tab.Comp is GameplaySettings)
                {
                    if (g == null) g = "General";
                    // Gameplay action buttons under "BottomButtons" start the Account group;
                    // everything before them is General.
                    if (r.Kind == Kind.Action && r.Sel != null && r.Sel.transform.parent != null
                        && r.Sel.transform.parent.name == "BottomButtons") g = "Account";
                }
                else if (tab.Comp is AudioSettings) g = r.Kind == Kind.Slider ? "Volume" : "Music";
                else if (tab.Comp is KeyboardMouseSettings) g = "Mouse";
                else if (tab.Comp is AccessibilitySettings) g = r.Kind == Kind.Slider ? "Interface" : "Comfort";
                // Audio, accessibility and mouse pages are grouped per row by kind rather than by
                // position; other pages leave g null.
                r.Group = g;
            }
        }

        /// <summary>
        /// True when t or any ancestor is in the set.
        /// </summary>
        static bool InsideAny(Transform t, HashSet<Transform> set)
        {
            for (var p = t; p != null; p = p.parent) if (set.Contains(p)) return true;
            return false;
        }
        /// <summary>
        /// First descendant text that is non-empty after Clean. activeSelf is accepted too, so text
        /// inside a hidden parent can still be read.
        /// </summary>
        static TMP_Text FirstTextC(Transform t)
        {
            foreach (var x in t.GetComponentsInChildren<TMP_Text>(true))
                if ((x.gameObject.activeInHierarchy || x.gameObject.activeSelf) && !string.IsNullOrEmpty(Clean(x.text))) return x;
            return null;
        }
        static string FirstText(Transform t) { var x = FirstTextC(t); return x != null ? x.text : null; }

        /// <summary>The control's caption: look upward until a headed sibling with text turns up.</summary>
        static string LabelFor(Transform t, Transform page)
        {
            var cur = t;
            for (int up = 0; up < 3 && cur != page && cur.parent != null; up++, cur = cur.parent)
            {
                var parent = cur.parent;
                for (int i = cur.GetSiblingIndex() - 1; i >= 0; i--)
                {
                    var s = parent.GetChild(i);
                    if (!s.gameObject.activeSelf) continue;
                    if (s.GetComponentInChildren<Selectable>(true) != null) break;   // that's another setting's control
                    var txt = FirstText(s);
                    if (!string.IsNullOrEmpty(Clean(txt)) && !IsNumber(txt)) return Clean(txt);
                }
                var lbl = parent.GetComponent<TMP_Text>();
                if (lbl != null && !string.IsNullOrEmpty(Clean(lbl.text))) return Clean(lbl.text);
                // Stops at the page, so text outside it is never used.
                if (parent == page) break;                                           // no heading above this widget
            }
            return null;
        }

        /// <summary>The number a control shows of itself: the label built next to the slider,
        /// or failing that the widget's own text — never another setting's caption.</summary>
        static TMP_Text ValueTextFor(Transform t)
        {
            // Later siblings are read, skipping any that hold a control; with none found, the
            // slider's own first text is used.
            var parent = t.parent;
            if (parent != null)
                for (int i = t.GetSiblingIndex() + 1; i < parent.childCount; i++)
                {
                    var s = parent.GetChild(i);
                    if (!s.gameObject.activeSelf || s.GetComponentInChildren<Selectable>(true) != null) continue;
                    var txt2 = FirstTextC(s);
                    if (txt2 != null) return txt2;
                }
            return FirstTextC(t);
        }

        /// <summary>What a control does, from the tooltip component the game attaches to it.</summary>
        static string HintFor(Transform t, Transform page)
        {
            // Looks for the game's tooltip on the control and up to two ancestors, without going
            // above the page.
            var cur = t;
            for (int up = 0; up < 3 && cur != null; up++, cur = cur.parent)
            {
                var tip = cur.GetComponent<SettingsTooltip>();
                if (tip != null)
                {
                    string id = F_tooltipId != null ? F_tooltipId.GetValue(tip) as string : null;
                    if (!string.IsNullOrEmpty(id))
                    {
                        // The tooltip id is localized with a "$" prefix added when missing;
                        // results starting with "[" are skipped.
                        string loc = RaldavexInventory.Loc(id.StartsWith("$") ? id : "$" + id);
                        if (!string.IsNullOrEmpty(loc) && !loc.Trim().StartsWith("[")) { string c2 = Clean(loc); if (!string.IsNullOrEmpty(c2)) return c2; }
                    }
                }
                if (cur == page) break;
            }
            return null;
        }

        /// <summary>Section headings: texts on the page named like a header, title, topic or
        /// section that sit outside any control.</summary>
        static List<TMP_Text> HeaderTexts(Transform page)
        {
            // Collects texts whose object names contain header, title, topic or section, outside
            // any control, visible and non-empty.
            var list = new List<TMP_Text>();
            foreach (var t in page.GetComponentsInChildren<TMP_Text>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (!n.Contains("header") && !n.Contains("title") && !n.Contains("topic") && !n.Contains("section"))
                    continue;
                if (t.GetComponentInParent<Selectable>() != null) continue;
                if (!Shown(t.transform, page) || string.IsNullOrEmpty(Clean(t.text))) continue;
                list.Add(t);
            }
            return list;
        }

        static string HeaderBefore(Transform t, List<TMP_Text> headers)
        {
            // Headers are checked in hierarchy order. Every one that comes before t is consumed
            // (set to null) and the last of them is returned, so each header names a group once
            // and later controls keep it.
            string found = null;
            for (int i = 0; i < headers.Count; i++)
            {
                var h = headers[i];
                if (h == null) continue;
                if (Before(h.transform, t))
                { found = Clean(h.text); headers[i] = null; /* consumed */ }
            }
            return found;
        }

        /// <summary>
        /// Compares sibling-index paths from the root: [0,2,1] comes before [0,3] because 2 &lt; 3
        /// at the first difference. An ancestor comes before its descendants.
        /// </summary>
        static bool Before(Transform a, Transform b)
        {
            var pa = Path(a); var pb = Path(b);
            for (int i = 0; i < Mathf.Min(pa.Count, pb.Count); i++) if (pa[i] != pb[i]) return pa[i] < pb[i];
            return pa.Count < pb.Count;
        }
        /// <summary>
        /// Sibling indexes from the root down to t, the root included.
        /// </summary>
        static List<int> Path(Transform t)
        {
            var l = new List<int>();
            for (var p = t; p != null; p = p.parent) l.Add(p.GetSiblingIndex());
            l.Reverse(); return l;
        }

        /// <summary>
        /// Matches values such as "75%", "1920 x 1080" or "0:30", so they are not taken as labels.
        /// </summary>
        static bool IsNumber(string s) { s = Clean(s); return !string.IsNullOrEmpty(s) && System.Text.RegularExpressions.Regex.IsMatch(s, @"^[\d\.,%\s×x:\-]+$"); }
        /// <summary>
        /// Strips rich-text tags, localizes "$" tokens, joins lines, and drops surrounding brackets
        /// and a trailing colon: "&lt;b&gt;Volume:&lt;/b&gt;" becomes "Volume".
        /// </summary>
        static string Clean(string s)
        {
            if (s == null) return null;
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "").Trim();
            if (s.StartsWith("$")) s = RaldavexInventory.Loc(s);
            s = s.Replace("\n", " ").Trim();
            if (s.Length > 2 && s[0] == '[' && s[s.Length - 1] == ']') s = s.Substring(1, s.Length - 2).Trim();
            if (s.Length > 1 && s.EndsWith(":")) s = s.Substring(0, s.Length - 1).Trim();
            return s;
        }
        /// <summary>
        /// "m_musicVolume(Clone)" becomes "musicVolume", then "music Volume", then "Music Volume".
        /// </summary>
        static string Pretty(string n)
        {
            n = System.Text.RegularExpressions.Regex.Replace(n ?? "", @"\(Clone\)|^m_", "").Replace("_", " ").Trim();
            n = System.Text.RegularExpressions.Regex.Replace(n, "([a-z])([A-Z])", "$1 $2");
            return n.Length > 0 ? char.ToUpperInvariant(n[0]) + n.Substring(1) : n;
        }

        /// <summary>True while one of the game's settings sub-dialogs (resolution, blocked
        /// players) is up.</summary>
        internal static bool SettingsSubDialog()
        {
            // For each sub-dialog field, finds the settings component that declares it (inactive
            // children included) and checks whether the dialog is active.
            var s = S;
            if (s == null) return false;
            foreach (var f in F_subDialogs)
            {
                if (f == null) continue;
                var owner = s.GetComponentInChildren(f.DeclaringType, true);
                if (owner != null && Active(f.GetValue(owner))) return true;
            }
            return false;
        }

        /// <summary>
        /// The window covers the screen only while it is enabled, the pause menu is open, no game
        /// popup is up, the game's panel hasn't been given the screen, and no other mod asks for
        /// "pause" to step aside.
        /// </summary>
        public static bool Covering() => Enabled && MenuOpen && !VanillaPopup() && !_settingsYield && !GalbeBex.Compat.ModCompat.StepAside("pause", true);

        /// <summary>Runs after the game's menu update: takes over the settings panel while the
        /// pause menu is open, hides the game's own windows behind ours and handles Escape.</summary>
        internal static void AfterMenuUpdate()
        {
            // Called every frame after the game's menu update. It tracks open and close
            // transitions, opens the game's settings in the background, hides or shows the game's
            // windows, and handles Escape.
            var m = M;
            if (m == null) return;
            bool open = MenuOpen;

            if (!Enabled)
            {
                // Choosing "Nocturne UI" off mid-session has to bring the game's own windows
                // back: they were hidden behind Nocturne's, and the operator's only other
                // option is closing the game through a screen they can't see.
                if (_hidingMenu && m.m_menuDialog != null) RaldavexHud.SetHidden(m.m_menuDialog.gameObject, false);
                if (_hidingSettings && S != null) RaldavexHud.SetHidden(S.gameObject, false);
                _hidingMenu = _hidingSettings = false;
                _owned = false; _wasOpen = open; return;
            }

            // Opening the menu starts fresh: top of the list, no search, no quit prompt, no
            // pending save.
            if (open && !_wasOpen) { _scroll = Vector2.zero; _q = ""; _confirmQuit = false; _pendingOk = false; }
            if (!open && _wasOpen) { SaveSettings(); _confirmQuit = false; }   // closing the menu saves what was changed
            // Escape is acted on only after the menu has been open for more than two frames.
            _openFrames = open ? _openFrames + 1 : 0;
            _wasOpen = open;

            // Each time the menu is open with no settings panel, no pending save and no popup, the
            // game's own settings are opened; _owned marks that this code opened them, and the
            // scan is dropped so the new pages are read.
            if (open && S == null && !_pendingOk && !VanillaPopup())
                try { m.OnSettings(); _owned = true; _settingsYield = false; _scan = null; }
                catch (Exception e) { Plugin.Log.LogWarning("Pause: settings: " + e.Message); }

            // Saving is asynchronous: OnOk starts it and OnSave follows a frame or three later.
            // Until then our controls stay up (nobody to restore them to yet).
            if (_pendingOk)
            {
                if (S == null) { _pendingOk = false; _settingsYield = false; }
                else if (++_pendingFrames > 2) _settingsYield = true;
            }
            else _settingsYield = S != null && SettingsSubDialog();

            // The game's menu dialog is hidden for exactly as long as the pause menu is open.
            if (m.m_menuDialog != null) { RaldavexHud.SetHidden(m.m_menuDialog.gameObject, open); _hidingMenu = open; }
            if (S != null)
            {
                bool owned = _owned && !_settingsYield;
                RaldavexHud.SetHidden(S.gameObject, owned);
                _hidingSettings = owned;
                // The panel layout is dumped once per session, the first time this code hides it.
                if (owned && !_dumped) { _dumped = true; Dump(S); }
            }

            // Esc clears a search first: closing a menu over text typed a moment ago would lose it.
            if (open && _openFrames > 2 && Covering() && !_pendingOk && !Binding() && !_wheelKeyCapture && !_pickKeyCapture
                && !KeyCapturing && ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                // With the quit prompt up, Escape only closes the prompt.
                if (_confirmQuit) { _confirmQuit = false; return; }
                // Escape clears a search first; only with an empty search does it resume.
                if (!ClearSearch()) Resume();
            }
        }

        /// <summary>Closing a menu or the settings with Escape clears any search first: a menu
        /// snapping shut over text typed a moment ago would lose it without warning.</summary>
        internal static bool ClearSearch()
        {
            // Returns true only when there was text to clear; keyboard focus is dropped so the
            // field lets go of the text.
            if (string.IsNullOrEmpty(_q)) return false;
            _q = ""; _scroll = Vector2.zero; GUIUtility.keyboardControl = 0;
            return true;
        }

        /// <summary>Back to the top: the next tab view opens where everyone else's do, not
        /// wherever this one was left scrolled.</summary>
        internal static void ResetSettingsView()
        {
            // Clears every part of the view: scan, tab, pending jump, search and scroll.
            _scan = null; _tab = 0; _wantTab = null; _q = ""; _scroll = Vector2.zero;
        }

        /// <summary>While the vanilla panel owns the view, its own Update drives everything.</summary>
        internal static bool RunVanillaSettingsUpdate() => !RaldavexMain.EmbeddingSettings
            && !(Enabled && _owned && !_settingsYield && MenuOpen);

        // ---- draw -----------------------------------------------------------------

        public static void Draw()
        {
            // Nothing is drawn unless Covering is true.
            if (!Covering()) return;
            float us = (GuildConfig.UiScale != null && GuildConfig.UiScale.Value > .1f) ? GuildConfig.UiScale.Value : 1f;
            // Scale is screen height over 900 times the screen-size setting, clamped to 0.6–4:
            // 1080 px at 1.0 gives 1.2, and 2160 px at 1.5 gives 3.6.
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * us, .6f, 4f));
            // While the quit prompt is up, the controls beneath it are blocked.
            Raldavex.Blocked = _confirmQuit;
            // The gamepad back button is checked only on Repaint, so it acts once per frame: it
            // closes the quit prompt first, otherwise it resumes.
            if (Event.current.type == EventType.Repaint && RaldavexPad.Back())
            { if (_confirmQuit) _confirmQuit = false; else Resume(); }
            Backblur.Draw(.6f);
            DrawWindow(false, null);
            // Blocking is lifted so the modal's own buttons respond.
            if (_confirmQuit) { Raldavex.Blocked = false; Raldavex.Modal(DrawQuit); }
            Raldavex.EndFrame();
        }

        internal static void DrawWindow(bool menu, Action back)
        {
            // Key captures run before any control is drawn, so a key pressed while capturing is
            // taken this call.
            CaptureWheelKey();
            CaptureModKey();
            float W3 = Raldavex.W2, H3 = Raldavex.H2;
            // The margin is 3% of the width, clamped to 12–40; the panel is at most 980 by 640 and
            // centred.
            float margin = Mathf.Clamp(W3 * .03f, 12f, 40f);
            float w = Mathf.Min(980f, W3 - 2f * margin), h = Mathf.Min(640f, H3 - 2f * margin);
            var panel = new Rect((W3 - w) / 2f, (H3 - h) / 2f, w, h);
            Raldavex.Card(panel, 3, 16f);

            // header — the game's title first, controls on the right
            DrawHeader(new Rect(panel.x + 20f, panel.y, panel.width - 40f, 64f), menu, back);
            Raldavex.Fill(new Rect(panel.x, panel.y + 64f, panel.width, 1f), Raldavex.A(Raldavex.N700, .4f), 0f);

            // The sidebar takes 22% of the panel, clamped to 170–210.
            float sbW = Mathf.Clamp(panel.width * .22f, 170f, 210f);
            var side = new Rect(panel.x, panel.y + 64f + 1f, sbW, panel.height - 64f - 1f);
            Raldavex.Fill(new Rect(side.xMax, side.y, 1f, side.height), Raldavex.A(Raldavex.N700, .4f), 0f);

            var tabs = Tabs();
            DrawSidebar(side, tabs);

            DrawContent(new Rect(side.xMax + 1f, side.y, panel.xMax - side.xMax - 1f, side.height), tabs);
            // A pending screen scale is applied only after the content has drawn and once no range
            // is being dragged.
            if (_pendingScale > 0f && _dragId == 0) { GuildConfig.UiScale.Value = _pendingScale; _pendingScale = -1f; }
        }

        static void DrawHeader(Rect r, bool menu, Action back)
        {
            // "Settings" when embedded, "Paused" in a world, "Menu" otherwise.
            string title = menu ? "Settings" : (Player.m_localPlayer != null ? "Paused" : "Menu");
            Raldavex.Label(new Rect(r.x, r.y, r.width, r.height), title, 20f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft);
            float x = Raldavex.Measure(title, 20f, W.Medium).x + 16f;
            // The join code chip appears only while this game is the server and a code exists;
            // clicking it copies the code.
            string code = !menu && ZNet.instance != null && ZNet.instance.IsServer() ? ZPlayFabMatchmaking.JoinCode : null;
            if (!string.IsNullOrEmpty(code))
            {
                string chip = "Join code " + code;
                float cw = Raldavex.ButtonWidth(chip, "ph-copy", Btn.Ghost) + 12f;
                var cr = new Rect(r.x + x, r.y + (r.height - 32f) / 2f, cw, 32f);
                if (Raldavex.Button(cr, chip, Btn.Ghost, "ph-copy", color: Raldavex.A300))
                {
                    GUIUtility.systemCopyBuffer = code;
                    if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Join code " + code + " copied");
                }
                Raldavex.Tip(cr, "Copy. Friends type it under Join game → Direct");
                x += cw + 8f;
            }

            // Each item is {icon, label, subtitle, disabled flag} plus its action; the first item
            // is drawn as the primary button.
            var items = new List<KeyValuePair<string[], Action>>();
            if (menu)
            {
                items.Add(new KeyValuePair<string[], Action>(new[] { "ph-arrow-left", "Back", "" }, back));
            }
            else
            {
                var m = M;
                items.Add(new KeyValuePair<string[], Action>(new[] { "ph-play", "Resume", "" }, Resume));
                if (m.m_inviteButton != null && m.m_inviteButton.gameObject.activeSelf)
                    items.Add(new KeyValuePair<string[], Action>(new[] { "ph-user-plus", "Invite friends", "" }, () => m.InviteFriends()));
                if (m.m_playerListButton != null && m.m_playerListButton.gameObject.activeSelf)
                    items.Add(new KeyValuePair<string[], Action>(new[] { "ph-users", "Players", "" }, () => m.OnCurrentPlayers()));
                if (m.m_saveButton != null && m.m_saveButton.gameObject.activeSelf)
                {
                    string sub = ""; bool off = false;
                    try
                    { var d = (DateTime)F_lastSaved.GetValue(m);
                        // Minutes since the last save are whole minutes: under one shows "just
                        // now".
                        if (d > DateTime.MinValue) { int mins = (int)(DateTime.Now - d).TotalMinutes; sub = "Saved " + (mins < 1 ? "just now" : mins + " min ago"); }
                        // The save button is disabled while the manual-save cooldown time is still
                        // ahead of the clock.
                        off = Convert.ToSingle(F_cooldown.GetValue(m)) >= Time.unscaledTime; }
                    catch { /* field names shift */ }
                    items.Add(new KeyValuePair<string[], Action>(new[] { "ph-floppy-disk", "Save", sub, off ? "1" : "" }, () => m.OnManualSave()));
                }
                // Each mod setup panel gets a button that first tries to jump to that mod's tab
                // and opens the mod's own panel only when no tab matches.
                foreach (var kv in GalbeBex.Compat.ModCompat.ConfigPanels())
                {
                    var open = kv.Value; string sn = kv.Key;
                    items.Add(new KeyValuePair<string[], Action>(
                        new[] { "ph-puzzle-piece", sn, "" },
                        () => { if (!SelectModTab(sn)) GalbeBex.Compat.ModCompat.OpenConfig(open, sn); }));
                }
                if (m.m_logoutButton != null && m.m_logoutButton.gameObject.activeSelf)
                    items.Add(new KeyValuePair<string[], Action>(new[] { "ph-sign-out", "Save & quit to menu", "" }, () => { SaveSettings(); m.OnLogoutYes(); }));
                if (m.m_quitButton != null && m.m_quitButton.gameObject.activeSelf)
                    items.Add(new KeyValuePair<string[], Action>(new[] { "ph-power", "Quit game", "" }, () => _confirmQuit = true));
            }
            // Collapsed buttons are 36 px icons, except the first, which always keeps its full
            // width and label.
            float W2(int i, bool full) => !full && i != 0
                ? 36f
                : Raldavex.ButtonWidth(items[i].Key[1], items[i].Key[0], i == 0 ? Btn.Primary : Btn.Secondary) + 20f;
            // Labels are shown on all buttons only when their full widths plus 8 px gaps fit
            // beside the title; otherwise all but the first collapse to icons.
            bool full2 = Enumerable.Range(0, items.Count).Sum(i => W2(i, true)) + 8 * (items.Count - 1) <= r.width - x;
            float total = Enumerable.Range(0, items.Count).Sum(i => W2(i, full2)) + 8 * (items.Count - 1);
            // Buttons are laid out right-aligned, left to right.
            float bx = r.xMax - total, by = r.y + (r.height - 36f) / 2f;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i].Key;
                bool chip = it.Length > 3 && it[3] == "1";
                var rr = new Rect(bx, by, W2(i, full2), 36f);
                bool full = full2 || i == 0;
                // a save that is still cooling down shows disabled
                if (Raldavex.Button(rr, full ? it[1] : "", i == 0 ? Btn.Primary : Btn.Secondary, it[0], chip, i == 0 ? null : (Color?)Raldavex.Text, 14f, 18f)) items[i].Value();
                bx += rr.width + 8f;
            }
        }

        static void DrawQuit()
        {
            // A fixed 420 by 180 card, centred.
            float w = 420, h = 180;
            var panel = new Rect((Raldavex.W2 - w) / 2f, (Raldavex.H2 - h) / 2f, w, h);
            Raldavex.Card(panel, 2, 14f);
            Raldavex.Label(new Rect(panel.x + 24f, panel.y + 22f, w - 48f, 28f),
                "Quit Valheim?", 20f, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(panel.x + 24f, panel.y + 56f, w - 48f, 40f),
                "Your character is saved before the game closes.", 14f, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true);
            float bw = 110f, by = panel.yMax - 24f - 34f;
            if (Raldavex.Button(new Rect(panel.xMax - 24f - bw, by, bw, 34f), "Quit", Btn.Primary, "ph-power", false, null, 14f, 17f))
            {
                _confirmQuit = false;
                // Quit saves settings before handing over to the game's quit.
                SaveSettings();                // settings changed since the menu opened aren't lost on quit
                M.OnQuitYes();
            }
            if (Raldavex.Button(new Rect(panel.xMax - 24f - bw - 10f - bw, by, bw, 34f), "Cancel", Btn.Secondary, null, false, null, 14f, 17f)) _confirmQuit = false;
        }

        /// <summary>True while the key-bind dialog is up.</summary>
        static bool Binding()
        {
            // True when the game's key-bind dialog is active, read through its private field.
            var s = S;
            if (s == null) return false;
            var kbm = s.GetComponentInChildren<KeyboardMouseSettings>(true);
            return kbm != null && Active(F_bindDialog.GetValue(kbm));
        }

        static void DrawSidebar(Rect r, List<Tab> tabs)
        {
            // Draws the search field, then one entry per tab with a changed-count badge, then the
            // reset button at the bottom.
            float x = r.x + 12f, w = r.width - 24f, y = r.y + 16f;
            string q = (_q ?? "").Trim();
            var search = new Rect(x, y, w, 36f);
            Raldavex.Fill(search, Raldavex.A(Raldavex.N900, .6f), 18f);
            Raldavex.Ring(search, Raldavex.Focused("vo_pause_q") ? Raldavex.Accent : Raldavex.A(Raldavex.N700, .5f), 18f);
            Raldavex.Icon(new Rect(search.x + 10f, search.y, 16f, 36f), "ph-magnifying-glass", 15f, Raldavex.N500);
            _q = Raldavex.Field(new Rect(search.x + 24f, search.y, search.width - 30f, 36f), "vo_pause_q", _q, 40, "Search…", false, false, false, true);
            y += RowH;
            for (int i = 0; i < tabs.Count; i++)
            {
                var t = tabs[i];
                if (t.ModHeader)
                {
                    y += 6f;
                    Raldavex.Label(new Rect(x + 12f, y, w, 16f), Raldavex.Kicker("Mods"), 11f, Raldavex.N500);
                    y += 22f;
                }
                var tr = new Rect(x, y, w, 38f);
                // A tab is shown selected only while no search is typed, since a search shows rows
                // from every tab.
                bool sel = i == _tab && q.Length == 0;
                if (sel) { Raldavex.Fill(tr, Raldavex.A900, 19f); Raldavex.Ring(tr, Raldavex.A700, 19f, 1f); }
                else if (Raldavex.Hover(tr)) Raldavex.Fill(tr, Raldavex.A(Raldavex.Accent, .10f), 19f);
                Color c = sel ? Raldavex.A100 : Raldavex.N400;
                Raldavex.Icon(new Rect(tr.x + 12f, y, 18f, 38f), t.Icon, 17f, c);
                // The badge counts config-backed rows whose value differs from the default.
                int changed = t.Rows.Count(rw => rw.Changed);
                float bw = changed > 0 ? Raldavex.Measure(changed.ToString(), 11f, W.SemiBold).x + 12f : 0f;
                Raldavex.Label(new Rect(tr.x + 40f, y, w - 46f - bw, 38f), t.Name, 14f, c, W.Regular, TextAnchor.MiddleLeft);
                if (changed > 0)
                {
                    var badge = new Rect(tr.xMax - 10f - bw, y + 11f, bw, 16f);
                    Raldavex.Fill(badge, Raldavex.A800, 8f);
                    Raldavex.Label(badge, changed.ToString(), 11f, Raldavex.A100, W.SemiBold, TextAnchor.MiddleCenter);
                }
                // Choosing a tab clears search, scroll and text focus, and also switches the
                // game's own tab handler.
                if (Raldavex.Click(tr)) { _tab = i; _q = ""; _scroll = Vector2.zero; GUI.FocusControl(null); SelectVanillaTab(t); }
                y += RowH - 6f;
            }

            // Resets every config-backed row of the current tab to its default; the button is
            // disabled when none differs.
            var keyboard = tabs[Mathf.Clamp(_tab, 0, tabs.Count - 1)];
            var wheel = keyboard.Rows.Where(rw => rw.Entry != null).ToList();
            var reset = new Rect(x, r.yMax - 16f - 36f, w, 36f);
            bool any = wheel.Any(rw => rw.Changed);
            if (Raldavex.Button(reset, "Reset tab", Btn.Ghost, "ph-arrow-counter-clockwise", !any, Raldavex.N300, 12f, 18f))
                foreach (var rw in wheel) rw.Entry.BoxedValue = rw.Entry.DefaultValue;
        }

        static void DrawContent(Rect r, List<Tab> tabs)
        {
            // With a search, matching rows come from every tab; without one, only the current
            // tab's rows are used.
            string q = (_q ?? "").Trim().ToLowerInvariant();
            var cur = tabs[Mathf.Clamp(_tab, 0, tabs.Count - 1)];
            var rows = q.Length > 0
                ? tabs.SelectMany(t => t.Rows.Where(rw => Match(rw, q)).Select(rw => new KeyValuePair<Tab, Row>(t, rw)))
                : cur.Rows.Select(rw => new KeyValuePair<Tab, Row>(cur, rw));
            // Tabs stay a configuration view: one search spans them all, and each match says
            // where it lives instead of sitting under that tab's own heading.
            var shown = new List<KeyValuePair<string, List<Row>>>();     // group → rows (a tab's own groups, or tab · group when searching)
            foreach (var kv in rows)
            {
                // Rows are grouped by consecutive group names: while searching a group is "Tab ·
                // Group", otherwise the row's group or, failing that, the tab name.
                string gname = q.Length > 0 ? kv.Key.Name + (kv.Value.Group != null ? " · " + kv.Value.Group : "") : kv.Value.Group ?? kv.Key.Name;
                if (shown.Count == 0 || shown[shown.Count - 1].Key != gname) shown.Add(new KeyValuePair<string, List<Row>>(gname, new List<Row>()));
                shown[shown.Count - 1].Value.Add(kv.Value);
            }
            // Binding rows show only on the current tab and never during a search.
            bool keysAny = q.Length == 0 && cur.Keys != null && cur.Keys.Count > 0;

            var box = new Rect(r.x + 24f, r.y + 20f, r.width - 24f - 12f, r.height - 20f - 4f);
            float width = Mathf.Min(680f, box.width - 12f);
            float content = 0f;
            // Height per group is a 19 px heading plus 48 per row, with 20 between groups and 20
            // at the end: groups of 3 and 2 rows give 163 + 135 + 20 = 318.
            foreach (var kv in shown) content += (content > 0f ? 20 : 0) + 19 + kv.Value.Count * RowH;
            if (keysAny) content += (content > 0f ? 20 : 0) + 19 + cur.Keys.Count * RowH;
            content = shown.Count == 0 && !keysAny ? 40f : content + 20f;

            _scroll = Raldavex.BeginScroll(box, _scroll, content);
            float y = 0f;
            // The visible band in layout units, used to skip rows outside it.
            float v0 = _scroll.y / Raldavex.S, v1 = v0 + box.height;

            if (shown.Count == 0 && !keysAny)
                Raldavex.Label(new Rect(4f, 0f, width, 40f), q.Length > 0 ? "No settings match “" + _q.Trim() + "”." : "Nothing to set here.", 14f, Raldavex.N500);

            foreach (var kv in shown)
            {
                if (y > 0f) y += 20f;
                var box2 = GroupBox(new Rect(0f, y, width, 19f + kv.Value.Count * RowH), kv.Key);
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    float ry = box2.y + i * RowH;
                    // Rows outside the visible band are not drawn, so their controls take no input
                    // either.
                    if (ry + RowH < v0 || ry > v1) continue;                        // off screen
                    DrawRow(new Rect(box2.x, ry, box2.width, RowH), kv.Value[i], i < kv.Value.Count - 1);
                }
                y = box2.yMax;
            }
            if (keysAny)
            {
                if (y > 0f) y += 20f;
                // Only the visible rows are built: the binding list costs a label per
                // action, and it opens scrolled to the top most of the time.
                var box2 = GroupBox(new Rect(0f, y, width, 19f + cur.Keys.Count * RowH), "Key bindings · click to rebind");
                // Binding rows get the same visible band and are culled the same way.
                DrawKeys(cur, box2, v0, v1);
                y = box2.yMax;
            }
            Raldavex.EndScroll(box, _scroll, content);
        }

        /// <summary>A titled group: the name as a kicker on top, a card of rows under it.
        /// Returns the card's rect in GUI points.</summary>
        static Rect GroupBox(Rect r, string name)
        {
            // The kicker sits in the top 19 px; the card fills the rest, and its rect is returned
            // for the rows.
            Raldavex.Label(new Rect(r.x + 4f, r.y, r.width, 14f), Raldavex.Kicker(name), 11f, Raldavex.N500);
            var box = new Rect(r.x, r.y + 19f, r.width, r.height - 19f);
            Raldavex.Fill(box, Raldavex.A(Raldavex.N900, .55f), 14f);
            Raldavex.Ring(box, Raldavex.A(Raldavex.N700, .45f), 14f);
            return box;
        }

        /// <summary>
        /// The query arrives lowercased; a row matches on label, hint or group.
        /// </summary>
        static bool Match(Row r, string q) =>
            (r.Label ?? "").ToLowerInvariant().Contains(q)
            || (r.Hint ?? "").ToLowerInvariant().Contains(q)
            || (r.Group ?? "").ToLowerInvariant().Contains(q);

        /// <summary>Selecting the game's tab lets its own handler animate the switch.</summary>
        static void SelectVanillaTab(Tab t)
        {
            // Only the game's pages have an index; hand-built and mod tabs are ignored, and
            // nothing is switched while the settings panel is closed.
            if (t.Index < 0 || S == null) return;
            try
            {
                var th = F_tabHandler.GetValue(S) as TabHandler;
                if (th != null && th.GetActiveTab() != t.Index) th.SetActiveTab(t.Index, false, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pause: tab: " + e.Message); }
        }

        static void DrawRow(Rect r, Row row, bool divider)
        {
            // A game control that isn't interactable is drawn at half strength and takes no input.
            bool locked = row.Sel != null && !row.Sel.IsInteractable();
            float a = locked ? .5f : 1f;
            var tog = row.Sel as Toggle;
            var sl = row.Sel as Slider;
            var dd = row.Sel as TMP_Dropdown;
            var odd = row.Sel as Dropdown;
            string[] opts = null; int oi = -1;
            // Dropdown options go through Clean, so markup and "$" tokens don't show.
            if (dd != null) { opts = dd.options.Select(o => Clean(o.text)).ToArray(); oi = dd.value; }
            if (odd != null) { opts = odd.options.Select(o => Clean(o.text)).ToArray(); oi = odd.value; }

            float cw = Mathf.Min(CtrlW, r.width * .5f);
            var ctl = new Rect(r.xMax - 16f - cw, r.y, cw, r.height);
            // Short lists become segmented controls; what doesn't fit cycles with the arrows.
            bool seg = opts != null && opts.Length <= 4 && opts.All(o => Raldavex.Measure(o ?? "", 12f).x + 14f <= cw / opts.Length);
            if (divider) Raldavex.Fill(new Rect(r.x + 1f, r.yMax - 1f, r.width - 2f, 1f), Raldavex.A(Raldavex.N700, .4f), 0f);
            float lx = r.x + 16f, lw = ctl.x - 16f - lx;
            if (row.Kind == Kind.Action)
                Raldavex.Label(new Rect(lx, r.y, lw, r.height), row.Hint ?? "", 13f, Raldavex.N500);
            else
            {
                // The label is sized to its text, leaving 14 px for the changed dot when shown.
                float nw = Mathf.Min(lw - (row.Changed ? 14 : 0), Raldavex.Measure(row.Label, 14f, W.Medium).x + 2f);
                Raldavex.Label(new Rect(lx, r.y, nw, r.height), row.Label, 14f, Raldavex.A(Raldavex.Text, a), W.Medium, TextAnchor.MiddleLeft);
                if (row.Changed) Raldavex.Fill(new Rect(lx + nw + 8f, r.y + r.height / 2f - 3f, 6f, 6f), Raldavex.Accent, 3f);
            }

            try
            {
                switch (row.Kind)
                {
                    case Kind.Toggle:
                        // Setting isOn on a Unity Toggle raises its onValueChanged, so the game's
                        // own handler applies the change.
                        if (!locked && ToggleAt(ctl, tog.isOn)) { tog.isOn = !tog.isOn; Changed(); }
                        else if (locked) ToggleAt(ctl, tog.isOn, true);
                        break;
                    case Kind.Slider:
                        // Without the game's value label, whole-number sliders show the number and
                        // others show their position in the range: min 0, max 2, value 0.5 gives
                        // 25%.
                        string txt = row.Value != null ? Clean(row.Value.text) : null;
                        if (string.IsNullOrEmpty(txt))
                            txt = sl.wholeNumbers ? Mathf.RoundToInt(sl.value).ToString()
                                                  : Mathf.RoundToInt(Mathf.InverseLerp(sl.minValue, sl.maxValue, sl.value) * 100f) + "%";
                        // The slider's instance id serves as its drag id.
                        float v = RangeAt(ctl, sl.GetInstanceID(), sl.value, sl.minValue, sl.maxValue, txt, null, locked);
                        if (sl.wholeNumbers) v = Mathf.Round(v);
                        if (!locked && Mathf.Abs(v - sl.value) > .0001f) { sl.value = v; Changed(); }
                        break;
                    case Kind.Choice:
                        if (seg)
                        {
                            int i = SegAt(ctl, opts, oi, locked);
                            if (i >= 0 && i != oi) SetChoice(row, i);
                        }
                        else
                        {
                            int d = StepAt(ctl, oi >= 0 && oi < opts.Length ? opts[oi] : "", locked);
                            // Stepping wraps around the option list.
                            if (d != 0 && opts.Length > 0) SetChoice(row, (oi + d + opts.Length) % opts.Length);
                        }
                        break;
                    case Kind.Stepper:
                        string sv = "";
                        // The stepper's value is the first non-empty text in its box that is not
                        // inside a button and differs from the label.
                        foreach (var tx in row.ValueTf.GetComponentsInChildren<TMP_Text>())
                            if (tx.GetComponentInParent<Button>() == null)
                            {
                                string c2 = Clean(tx.text);
                                if (!string.IsNullOrEmpty(c2) && c2 != row.Label) { sv = c2; break; }
                            }
                        // The stepper is disabled only when neither arrow is interactable.
                        bool dis = !row.Left.IsInteractable() && !row.Right.IsInteractable();
                        int dir = StepAt(ctl, sv, dis);
                        // The game's own arrow handlers run, so the value changes exactly as a
                        // click on the game's panel would change it.
                        if (dir < 0) { row.Left.onClick.Invoke(); Changed(); }
                        if (dir > 0) { row.Right.onClick.Invoke(); Changed(); }
                        break;
                    case Kind.Action:
                        float bw = Mathf.Min(cw, Raldavex.ButtonWidth(row.Label, null, Btn.Secondary) + 24f);
                        var br = new Rect(ctl.xMax - bw, r.y + (r.height - 32f) / 2f, bw, 32f);
                        bool cap = !locked && Hit(br);
                        Raldavex.Button(br, row.Label, Btn.Secondary, null, locked, null, 13f);
                        // The action runs the game button's own click handler.
                        if (cap) { ((UnityEngine.UI.Button)row.Sel).onClick.Invoke(); Changed(); }
                        break;
                    case Kind.Mod:
                        // Mod rows draw themselves inside the control area.
                        row.Mod(ctl);
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pause: row " + row.Label + ": " + e.Message); }
        }

        static void SetChoice(Row row, int i)
        {
            var dd = row.Sel as TMP_Dropdown; var odd = row.Sel as Dropdown;
            // Changed then forces a rescan, so labels and hints reflect the new choice.
            if (dd != null) dd.value = i;       // fires onValueChanged → applies live
            if (odd != null) odd.value = i;
            Changed();
        }
        /// <summary>
        /// Zeroing the timer makes the next Tabs call rescan the pages.
        /// </summary>
        static void Changed() { _nextScan = 0f; }

        /// <summary>The binding keys list, rebuilt as our rows (one label + a capture button).</summary>
        static void DrawKeys(Tab tab, Rect box, float sTop, float sBot)
        {
            // Draws one row per visible binding, with the action's caption and its bound key, and
            // opens the game's bind dialog for a clicked row.
            var kbm = tab.Comp as KeyboardMouseSettings;
            bool binding = kbm != null && Active(F_bindDialog.GetValue(kbm));
            object cur = binding ? F_selectedKey.GetValue(kbm) : null;
            for (int i = 0; i < tab.Keys.Count; i++)
            {
                var r = new Rect(box.x, box.y + i * RowH, box.width, RowH);
                if (r.yMax < sTop || r.y > sBot) continue;                   // off-screen binding rows are never drawn
                var k = tab.Keys[i];
                var tr = Traverse.Create(k);
                string action = tr.Field("m_keyName").GetValue<string>();
                Transform kt = tr.Field("m_keyTransform").GetValue<Transform>();
                Button button = kt != null ? kt.GetComponentInChildren<Button>(true) : null;

                // The action's caption: text in the row outside its button, else the label
                // beside it, else its name.
                string label = null;
                if (kt != null)
                    foreach (var t in kt.GetComponentsInChildren<TMP_Text>(true))
                    {
                        if (button != null && t.transform.IsChildOf(button.transform)) continue;
                        label = Clean(t.text);
                        if (!string.IsNullOrEmpty(label)) break;
                    }
                if (string.IsNullOrEmpty(label) && kt != null && kt.parent != null)
                    label = LabelFor(kt, tab.Page.transform);
                if (string.IsNullOrEmpty(label)) label = Pretty(action);

                string bound = null;
                try { bound = Clean(Localization.instance.GetBoundKeyString(action, true)); } catch { /* editor */ }
                // A row reads "Press a key…" when it is the game's selected key or the row just
                // clicked.
                bool waiting = cur == k || _bindKey == k;
                bool none = string.IsNullOrEmpty(bound);

                if (i < tab.Keys.Count - 1)
                    Raldavex.Fill(new Rect(r.x + 1f, r.yMax - 1f, r.width - 2f, 1f), Raldavex.A(Raldavex.N700, .4f), 0f);
                Raldavex.Label(new Rect(r.x + 16f, r.y, r.width - 16f - 140f, RowH), label, 14f, Raldavex.Text, W.Medium);
                string cap = waiting ? "Press a key…" : (none ? "Not set" : bound);
                var kr = new Rect(r.xMax - 16f - 120f, r.y + 8f, 120f, 32f);
                // Clicks are ignored while the bind dialog is already open.
                bool clicked = !binding && Hit(kr);
                Raldavex.Fill(kr, Raldavex.A(Raldavex.Bg, .7f), 16f);
                if (!binding && Raldavex.Hover(kr)) Raldavex.Fill(kr, Raldavex.A(Raldavex.Accent, .1f), 16f);
                Raldavex.Ring(kr, waiting ? Raldavex.Accent : Raldavex.N700, 16f);
                Raldavex.Label(kr, cap, 12f, waiting ? Raldavex.Accent : (none ? Raldavex.N600 : Raldavex.N300), none && !waiting ? W.Regular : W.SemiBold, TextAnchor.MiddleCenter);
                if (clicked) { _bindKey = k; _bindTab = kbm; }
            }
            // The dialog opens only once the left button has been released after the click.
            if (_bindKey != null && !binding && !Input.GetMouseButton(0) && M_openBind != null)
            {
                var k = _bindKey; _bindKey = null;
                // The game's own handler opens the prompt, once the click that chose the row is released.
                try { M_openBind.Invoke(_bindTab, new object[] { k }); }
                catch (Exception e) { Plugin.Log.LogWarning("Pause: bind: " + e.Message); }
            }
        }

        // ---- controls ---------------------------------------------------------

        static bool Hit(Rect r) => Raldavex.Pressed(r);
        static bool ToggleAt(Rect area, bool on, bool disabled = false)
        {
            // The switch is 44 by 24 px, right-aligned and centred vertically; it returns the
            // click and leaves flipping to the caller.
            var s = new Rect(area.xMax - 44f, area.y + area.height / 2f - 12f, 44f, 24f);
            bool click = !disabled && Hit(s);
            Raldavex.Toggle(s, on, disabled);
            return click;
        }

        /// <summary>
        /// Returns the pressed segment's index, or -1 when none was pressed or the control is
        /// disabled.
        /// </summary>
        static int SegAt(Rect area, string[] labels, int selected, bool disabled = false)
        {
            var b = new Rect(area.x, area.y + area.height / 2f - 16f, area.width, 32f);
            float a = disabled ? .5f : 1f;
            Raldavex.Fill(b, Raldavex.A(Raldavex.Bg, .7f * a), 16f);
            Raldavex.Ring(b, Raldavex.A(Raldavex.N700, .5f * a), 16f);
            // Segments share the width equally: 260 px and three labels give (260 - 6) / 3 ≈ 84.7
            // px each.
            float sw = (b.width - 6f) / Mathf.Max(1, labels.Length);
            int pick = -1;
            for (int i = 0; i < labels.Length; i++)
            {
                var s = new Rect(b.x + 3f + i * sw, b.y + 3f, sw, 26f);
                bool sel = i == selected;
                if (sel) { Raldavex.Fill(s, Raldavex.A(Raldavex.A800, a), 13f); Raldavex.Ring(s, Raldavex.A(Raldavex.A600, a), 13f); }
                else if (!disabled && Raldavex.Hover(s)) Raldavex.Fill(s, Raldavex.A(Raldavex.Text, .06f), 13f);
                Raldavex.Label(s, labels[i] ?? "", 12f, Raldavex.A(sel ? Raldavex.A100 : Raldavex.N400, a), sel ? W.Medium : W.Regular, TextAnchor.MiddleCenter);
                if (!disabled && Hit(s)) pick = i;
            }
            return pick;
        }

        /// <summary>
        /// Returns -1 for the left arrow, 1 for the right arrow and 0 otherwise; the value text
        /// sits between them.
        /// </summary>
        static int StepAt(Rect area, string value, bool disabled)
        {
            var b = new Rect(area.x, area.y + area.height / 2f - 16f, area.width, 32f);
            float a = disabled ? .5f : 1f;
            Raldavex.Fill(b, Raldavex.A(Raldavex.Bg, .7f * a), 16f);
            Raldavex.Ring(b, Raldavex.A(Raldavex.N700, .5f * a), 16f);
            var prev = new Rect(b.x + 3f, b.y + 3f, 26f, 26f);
            var next = new Rect(b.xMax - 29f, b.y + 3f, 26f, 26f);
            int dir = 0;
            if (!disabled && Hit(prev)) dir = -1;
            if (!disabled && Hit(next)) dir = 1;
            if (!disabled && Raldavex.Hover(prev)) Raldavex.Fill(prev, Raldavex.A(Raldavex.Accent, .12f), 13f);
            if (!disabled && Raldavex.Hover(next)) Raldavex.Fill(next, Raldavex.A(Raldavex.Accent, .12f), 13f);
            Raldavex.Icon(prev, "ph-caret-left", 13f, Raldavex.A(Raldavex.N300, a));
            Raldavex.Icon(next, "ph-caret-right", 13f, Raldavex.A(Raldavex.N300, a));
            Raldavex.Label(new Rect(b.x + 30f, b.y, b.width - 60f, 32f), value ?? "", 13f, Raldavex.A(Raldavex.Text, a), W.Medium, TextAnchor.MiddleCenter);
            return dir;
        }

        /// <summary>Volume-style range control: a thin bar with a knob and the value,
        /// dragged by mouse position rather than by widget click events.</summary>
        static float RangeAt(Rect area, int id, float value, float min, float max,
            string valueLabel, string minLabel, bool disabled = false)
        {
            // A 52 px badge on the right shows the value; the track takes the rest less 80 px, so
            // a 260 px area has a 180 px track.
            float a = disabled ? .5f : 1f;
            var badge = new Rect(area.xMax - 52f, area.y + area.height / 2f - 14f, 52f, 28f);
            Raldavex.Fill(badge, Raldavex.A(Raldavex.Bg, .7f * a), 14f);
            Raldavex.Ring(badge, Raldavex.A(Raldavex.N700, .5f * a), 14f);
            Raldavex.Label(badge, valueLabel, 12f, Raldavex.A(Raldavex.Text, a), W.SemiBold, TextAnchor.MiddleCenter);
            var track = new Rect(area.x + 8f, area.y + area.height / 2f - 8f, area.width - 8f - 12f - 52f - 8f, 16f);
            float f = Mathf.InverseLerp(min, max, value);
            var bar = new Rect(track.x, track.y + 6f, track.width, 4f);
            Raldavex.Fill(bar, Raldavex.A(Raldavex.N800, a), 2f);
            Raldavex.Fill(new Rect(bar.x, bar.y, bar.width * f, 4f), Raldavex.A(Raldavex.Accent, a), 2f);
            Raldavex.Fill(new Rect(track.x + track.width * f - 8f, track.y, 16f, 16f), Raldavex.A(Raldavex.Accent, a), 8f);
            // A disabled or blocked range still draws and returns its value unchanged.
            if (disabled || Raldavex.Blocked) return value;                // a modal covering the page owns the pointer
            var ev = Event.current;
            var drag = new Rect(track.x - 8f, area.y + area.height / 2f - 14f, track.width + 16f, 28f);
            // A gamepad step moves the value by 5% of the range, clamped to the bounds: on 0.7–1.5
            // that is 0.04 per step.
            int step = Raldavex.PadStep(drag);
            if (step != 0)
                return Mathf.Clamp(value + step * (max - min) * .05f, min, max);
            // The drag records the track's left edge and width in screen pixels (layout × Raldavex.S)
            // and uses the event so nothing else takes the press. From then on the id alone tracks
            // the drag, even when the pointer leaves the row.
            if (ev.type == EventType.MouseDown && ev.button == 0 && Raldavex.P(drag).Contains(ev.mousePosition))
            { _dragId = id; _dragX0 = GUIUtility.GUIToScreenPoint(new Vector2(track.x * Raldavex.S, 0)).x; _dragW = track.width * Raldavex.S; ev.Use(); }
            if (_dragId == id)
            {
                // Releasing the left button ends the drag and returns the value unchanged.
                if (!Input.GetMouseButton(0)) { _dragId = 0; return value; }
                float mx = Input.mousePosition.x;               // screen px, same space as the layout rect
                // Maps the pointer across the recorded track: on 0.7–1.5 with the pointer 40% of
                // the way along, the value is 1.02; beyond either edge it clamps to the bound.
                value = Mathf.Lerp(min, max, Mathf.Clamp01((mx - _dragX0) / Mathf.Max(1f, _dragW)));
            }
            return value;
        }

        /// <summary>Layout of the game's settings panel, written to the BepInEx folder so its
        /// sub-panels (confirm dialogs, the binding prompt) can be read.</summary>
        static void Dump(Settings s)
        {
            // Writes an indented tree of the settings panel to a text file in the BepInEx root; a
            // failure is only logged.
            try
            {
                var sb = new System.Text.StringBuilder();
                Walk(s.transform, 0, sb);
                string path = System.IO.Path.Combine(Paths.BepInExRootPath, "vo_settings_dump.txt");
                System.IO.File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo("Pause: settings layout written to " + path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pause: dump: " + e.Message); }
        }

        static void Walk(Transform t, int d, System.Text.StringBuilder sb)
        {
            // Stops deeper than 14 levels below the root; each line lists the object's name, its
            // components, its text and any tooltip id, marking inactive objects "(off)".
            if (d > 14) return;
            var names = t.GetComponents<Component>().Where(c => c != null && !(c is Transform) && !(c is CanvasRenderer)).Select(c => c.GetType().Name);
            var tx = t.GetComponent<TMP_Text>();
            string txt = tx != null ? " \"" + (tx.text ?? "").Replace("\n", "\\n") + "\"" : "";
            var tip = t.GetComponent<SettingsTooltip>();
            if (tip != null && F_tooltipId != null) txt += " tip=" + F_tooltipId.GetValue(tip);
            sb.Append(new string(' ', d * 2)).Append(t.gameObject.activeSelf ? "" : "(off) ").Append(t.name)
              .Append(" [").Append(string.Join(",", names.ToArray())).Append("]").Append(txt).Append('\n');
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), d + 1, sb);
        }
    }
}
