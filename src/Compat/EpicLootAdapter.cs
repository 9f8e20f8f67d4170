/*
 * Turns Epic Loot's public API into the look, tooltip and section model the rest of the program
 * reads, finding that API by reflection in the plugin's assembly. Activate binds each API method
 * to a typed delegate or reflection handle. A handle stays null when its method is absent, so the
 * other members check it before calling. Look supplies the colour, rarity label and renamed name.
 * Sections asks for the tooltip as JSON, parses it with Json, and builds effect, socket, set and
 * note sections, reusing the result for the same item over nearby frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Compat
{
    /// <summary>
    /// Epic Loot, read through EpicLoot.API — the mod's own surface, found by reflection, so the
    /// assembly stays optional.
    ///
    /// GetItemTooltipData returns the item's tooltip content as JSON, which Sections turns into
    /// item sections rather than parsing a tooltip string.
    /// </summary>
    public class EpicLootAdapter : ModAdapter
    {
        public override string Guid => "randyknapp.mods.epicloot";
        public override string Name => "Epic Loot";

        Func<ItemDrop.ItemData, bool> _isMagic;
        MethodInfo                    _tryRarity;    // public API (not a delegate): (ItemData, ref int) -> bool
        Func<ItemDrop.ItemData, string> _rarityColor, _displayName;
        Func<int, string>               _rarityName;
        Func<ItemDrop.ItemData, int, bool, bool, string>           _tooltipData;
        Func<ItemDrop.ItemData, int, bool, float, int, string>     _tooltipWithout;
        /// <summary>
        /// Reflected static members read later by StepAside (_configOpen) and Windows (_enchantUi,
        /// _enchantRoot); each stays null when its type or member is absent.
        /// </summary>
        PropertyInfo             _configOpen, _enchantUi;
        FieldInfo                _enchantRoot;

        /// <summary>
        /// Binds a static API method by name to the delegate type T. It returns null when the
        /// method is missing or its signature does not fit T, because CreateDelegate is told not to
        /// throw on a bind failure.
        /// </summary>
        static T Fn<T>(Type api, string name) where T : class
        {
            var m = AccessTools.Method(api, name);
            return m != null ? Delegate.CreateDelegate(typeof(T), m, false) as T : null;
        }

        /// <summary>
        /// Succeeds only when the API type exists and both IsMagicItem and GetItemTooltipData
        /// bound, since Look calls _isMagic and Sections calls _tooltipData without a null check;
        /// every other handle is optional.
        /// </summary>
        public override bool Activate(BaseUnityPlugin plugin)
        {
            var asm = plugin.GetType().Assembly;
            var api = asm.GetType("EpicLoot.API"); if (api == null) return false;
            _isMagic        = Fn<Func<ItemDrop.ItemData, bool>>(api, "IsMagicItem");
            _tryRarity      = AccessTools.Method(api, "TryGetRarity");
            _rarityColor    = Fn<Func<ItemDrop.ItemData, string>>(api, "GetItemRarityColor");
            _displayName    = Fn<Func<ItemDrop.ItemData, string>>(api, "GetItemDisplayName");
            _rarityName     = Fn<Func<int, string>>(api, "GetRarityDisplayNameByIndex");
            _tooltipData    = Fn<Func<ItemDrop.ItemData, int, bool, bool, string>>(api, "GetItemTooltipData");
            _tooltipWithout = Fn<Func<ItemDrop.ItemData, int, bool, float, int, string>>(api, "GetItemTooltipWithoutEpicLoot");
            var quick = asm.GetType("EpicLoot.QuickConfig.QuickConfigureTool");
            _configOpen = quick != null ? AccessTools.Property(quick, "IsOpen") : null;
            // The enchanting and merchant helpers are initialised before the final check, so they
            // run even when this method returns false.
            EpicLootTable.Init(asm);      // enchanting — see EpicLootTable.cs
            EpicLootMerchant.Init(asm);   // merchant magic-item trades — see EpicLootMerchant.cs
            // The enchanting table's own window (EpicLoot_UnityLib.EnchantingTableUI).
            var ui = asm.GetType("EpicLoot_UnityLib.EnchantingTableUI");
            _enchantUi   = ui != null ? AccessTools.Property(ui, "instance") : null;
            _enchantRoot = ui != null ? AccessTools.Field(ui, "Root") : null;
            return _isMagic != null && _tooltipData != null;
        }

        /// <summary>
        /// Parses a hex colour, adding the leading '#' when it is missing, so "ff8800" and
        /// "#ff8800" give the same colour; null, empty or unparsable text gives the fallback.
        /// </summary>
        static Color Col(string hex, Color fallback)
        {
            return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out var c)
                ? c : fallback;
        }

        public override ItemLook Look(ItemDrop.ItemData it)
        {
            if (!_isMagic(it)) return null;
            int idx = -1;
            // TryGetRarity takes its rarity by ref, so it is invoked with an argument array and
            // the written value is read back from p[1]. idx stays -1, and no label is shown, when
            // the method is absent or returns false.
            if (_tryRarity != null) { var p = new object[] { it, idx }; if ((bool)_tryRarity.Invoke(null, p)) idx = (int)p[1]; }
            var name = _displayName != null ? _displayName(it) : null;
            return new ItemLook
            {
                Color = Col(_rarityColor != null ? _rarityColor(it) : null, Color.white),
                Label = idx >= 0 && _rarityName != null ? Loc(_rarityName(idx)) : null,
                // EpicLoot renames magic items; the name comes from its API.
                Name  = string.IsNullOrEmpty(name) ? null : StripTags(Loc(name)),
            };
        }

        // The tooltip text as the game builds it without Epic Loot.
        public override string Tooltip(ItemDrop.ItemData it)
            => _tooltipWithout != null ? _tooltipWithout(it, -1, false, -1, -1) : null;

        /// <summary>
        /// Localizes through the game's Localization only when an instance exists; null or empty
        /// text is returned as is.
        /// </summary>
        static string Loc(string s)
            => Localization.instance != null && !string.IsNullOrEmpty(s) ? Localization.instance.Localize(s) : s;

        /// <summary>
        /// Reads a JSON string field, localizes it and strips tags. A missing key gives an empty
        /// string, which the Length checks in Sections rely on.
        /// </summary>
        static string T(object o, string key) => StripTags(Loc(Json.Str(o, key)));

        /// <summary>
        /// Single-entry cache for Sections: the item last asked for, the frame it was built on, and
        /// its sections (null when nothing was shown).
        /// </summary>
        ItemDrop.ItemData _for; int _forFrame; List<ItemSection> _cache;

        public override List<ItemSection> Sections(ItemDrop.ItemData it)
        {
            // Cached per item for a few frames, so the JSON is parsed once.
            if (it == _for && Time.frameCount - _forFrame < 20) return _cache;
            // The key and frame are recorded and _cache reset before parsing, so a null result is
            // cached too. Built at frame 100, the same item gets the cached value through frame
            // 119 and is rebuilt at frame 120.
            _for = it; _forFrame = Time.frameCount;
            _cache = null;

            // Empty or unparsable JSON makes Json.Parse return null, and the item then shows no
            // sections.
            var root = Json.Parse(_tooltipData(it, -1, true, true));
            if (root == null) return null;

            var sets = Json.Arr(root, "Sets");
            // Nothing to show for a mundane item that is part of no set.
            bool magic = Json.Bool(root, "IsMagic");
            // Json.Arr never returns null, so sets.Count is read directly even when "Sets" is
            // absent.
            if (!magic && Json.Str(root, "Kind") == "Mundane" && sets.Count == 0) return null;

            var list    = new List<ItemSection>();
            var rarityC = Col(Json.Str(root, "RarityColor"), Color.white);

            // — magic effects, in the rarity colour unless marked plain —
            var effects = Json.Arr(root, "Effects");
            if (effects.Count > 0)
            {
                var ra = T(root, "RarityName");
                // A rarity name "Rare" gives the title "Rare effects"; an empty name falls back to
                // "Magic effects".
                var fx = new ItemSection { Title = ra.Length == 0 ? "Magic effects" : ra + " effects" };
                foreach (var e in effects)
                    fx.Lines.Add(new ItemLine
                    {
                        Text   = T(e, "Text"),
                        Detail = T(e, "Detail"),
                        Color  = Json.Str(e, "Marker") == "Plain" ? (Color?)null : rarityC,
                        Bullet = true,
                    });
                list.Add(fx);
            }

            // — shard sockets, filled and empty —
            var sock = Json.Obj(root, "Sockets");
            // A missing "Sockets" object makes Json.Num return 0, so the section is skipped.
            // Numbers arrive as doubles and the cast truncates them.
            int count = (int)Json.Num(sock, "Count");
            if (count > 0)
            {
                var entries = Json.Arr(sock, "Entries");
                var sk = new ItemSection { Title = "Shard slots · " + ((int)Json.Num(sock, "Used")) + " / " + count };
                foreach (var e in entries)
                    sk.Lines.Add(new ItemLine { Text = T(e, "Text"), Detail = T(e, "Detail"), Bullet = true,
                                                Dim = Json.Str(e, "State") != "Active" });
                // Pads with empty slots up to Count: two entries with a count of 4 add two "Empty
                // slot" lines, and more entries than Count add none.
                for (int i = entries.Count; i < count; ++i)
                    sk.Lines.Add(new ItemLine { Text = "Empty slot", Dim = true, Bullet = true });
                list.Add(sk);
            }

            // — sets, in the set's own colour: equipped pieces and active bonuses lit, the rest dimmed —
            Color setC = Col(Json.Str(root, "SetColor"), rarityC);
            // Each set gets its own section titled with equipped and full piece counts, e.g. "Set
            // · 2 / 5" when the name is empty. setC falls back to the rarity colour when
            // "SetColor" is missing or unreadable.
            foreach (var set in sets)
            {
                var nm = T(set, "Name");
                var s  = new ItemSection { Title = (nm.Length == 0 ? "Set" : nm) + " · "
                                                 + ((int)Json.Num(set, "Equipped")) + " / " + ((int)Json.Num(set, "Full")) };
                foreach (var p in Json.Arr(set, "Pieces"))
                {
                    bool on = Json.Bool(p, "Equipped");
                    s.Lines.Add(new ItemLine { Text = T(p, "Name"), Dim = !on, Color = on ? (Color?)setC : null });
                }
                foreach (var b in Json.Arr(set, "Bonuses"))
                {
                    bool on = Json.Bool(b, "Active");
                    // A bonus at count 3 reads "(3) " followed by its text, lit in the set colour
                    // only when the JSON marks it active.
                    s.Lines.Add(new ItemLine { Text = "(" + ((int)Json.Num(b, "Count")) + ") " + T(b, "Text"),
                                               Bullet = true, Dim = !on, Color = on ? (Color?)setC : null });
                }
                list.Add(s);
            }

            // — the mod's own hint and extra blocks —
            var hints = new ItemSection { Title = "Notes" };
            // Hints and extra blocks share one "Notes" section, and any line whose text ends up
            // empty is dropped.
            foreach (var h in Json.Arr(root, "Hints")) { var t = T(h, "Text"); if (t.Length > 0) hints.Lines.Add(new ItemLine { Text = t, Dim = true }); }
            foreach (var x in Json.Arr(root, "Extra"))  { var t = T(x, "Text"); if (t.Length > 0) hints.Lines.Add(new ItemLine { Text = t, Dim = true }); }
            // The Notes section is added only if it received at least one line.
            if (hints.Lines.Count > 0) list.Add(hints);

            _cache = list;
            return list;
        }

        // Removes rich-text tags and trims.
        static string StripTags(string s)
        {
            // Drops every character from '<' through the next '>' and trims the result, so
            // "<b>Sword</b> " gives "Sword"; a '>' outside a tag is kept as text.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            foreach (char c in s)
            {
                if (c == '<') { inTag = true;  continue; }
                if (c == '>' && inTag) { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        // — the enchanting table's own window, unless EpicLootTable is covering it —
        public override IEnumerable<GameObject> Windows()
        {
            object ui = null;
            // A getter that throws leaves ui null, so no window is yielded.
            try { ui = _enchantUi != null ? _enchantUi.GetValue(null) : null; } catch { }
            var go = ui != null && _enchantRoot != null ? _enchantRoot.GetValue(ui) as GameObject : null;
            // Yields the window root only when it exists and EpicLootTable.Covering() reports
            // false; otherwise the sequence is empty.
            if (go != null && !EpicLootTable.Covering()) yield return go;
        }

        // — steps aside on the menu and pause screens while Epic Loot's quick-config tool is open —
        public override bool StepAside(string screen)
        {
            // Only the "menu" and "pause" screens are considered; any other screen returns false
            // before reflection is touched.
            if (screen != "menu" && screen != "pause") return false;
            // A missing property or a failing read counts as not open.
            try { return _configOpen != null && (bool)_configOpen.GetValue(null, null); }
            catch { return false; }
        }
    }
}
