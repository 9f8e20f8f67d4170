/*
 * Draws a three-column crafting screen over the game's InventoryGui. It reads the GUI's private
 * recipe list, selection and craft timer through reflection, and it acts by invoking the GUI's
 * private handlers. Each frame, Draw gathers the available entries and the current selection and
 * filters them by the static category index. It then hands them to Left (station, tabs,
 * categories, repair), List (scrolling recipe rows) and Detail (costs, stats, craft button). A row
 * click calls SetRecipe with that row's index in the unfiltered list, and the next frame reads the
 * selection back from the game. Item stats are cached per recipe and quality, and OnOpen resets
 * the category and scroll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI
{
    public static class RaldavexCraft
    {
        /// <summary>
        /// Reflection handles are resolved once, when the type is first used. Each use either
        /// checks for null or runs inside a try block, so a missing member degrades the UI rather
        /// than throwing out of the draw.
        /// </summary>
        private static readonly FieldInfo F_available  = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo F_selected   = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly FieldInfo F_timer      = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        private static readonly FieldInfo F_multi      = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
        private static readonly FieldInfo F_extensions = AccessTools.Field(typeof(CraftingStation), "m_attachedExtensions");

        /// <summary>
        /// The int argument is an index into the game's own available-recipe list. That is why List
        /// looks a clicked entry up in the full list rather than in the filtered one.
        /// </summary>
        private static readonly MethodInfo M_setRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe", new[] { typeof(int), typeof(bool) });
        private static readonly MethodInfo M_craft     = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
        private static readonly MethodInfo M_cancel    = AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed");
        private static readonly MethodInfo M_repair    = AccessTools.Method(typeof(InventoryGui), "OnRepairPressed");
        private static readonly MethodInfo M_canRepairAny = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
        /// <summary>
        /// This is the six-parameter overload. Stats invokes it only when it resolves to a static
        /// method and otherwise calls the instance GetTooltip.
        /// </summary>
        private static readonly MethodInfo M_tip       = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });

        /// <summary>
        /// Holds the messages LogOnce has already written, so a failure that repeats every frame
        /// reaches the log a single time.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// The position in this array is the number CatOf returns, and 0 means no filter. The order
        /// must stay in step with CatOf's return values.
        /// </summary>
        private static readonly string[] Cats = { "All", "Weapons", "Armor", "Tools", "Ammo", "Food", "Misc" };
        /// <summary>
        /// Maps a station name to the level count MaxLevel computed for it. Entries are added once
        /// and never removed.
        /// </summary>
        private static readonly Dictionary<string, int> _maxLevel = new Dictionary<string, int>();

        /// <summary>
        /// These accessors for the game's recipe/item pair type are looked up on the first non-null
        /// pair and reused for every later pair.
        /// </summary>
        private static PropertyInfo _pRecipe, _pItem, _pCan;
        /// <summary>
        /// Active category index into Cats, where 0 shows everything. It is reset by OnOpen and by
        /// tab switches.
        /// </summary>
        private static int _cat;
        /// <summary>
        /// Scroll offset of the recipe list. It returns to the top whenever the category changes.
        /// </summary>
        private static Vector2 _scroll;

        /// <summary>
        /// Flattened copy of one game pair. Upgrade is the owned item being improved and is null
        /// for a fresh craft; CanCraft is the game's own verdict.
        /// </summary>
        private struct Entry
        {
            public Recipe Recipe;
            public ItemDrop.ItemData Upgrade;
            public bool CanCraft;
        }

        /// <summary>
        /// Read fresh on every access, so code that checks it for null sees the current instance
        /// each time.
        /// </summary>
        private static InventoryGui Gui { get { return InventoryGui.instance; } }

        private static Entry ToEntry(object pair)
        {
            // A default Entry has a null Recipe, which every caller treats as "nothing".
            if (pair == null) return new Entry();
            var t = pair.GetType();
            // Only the first non-null pair fills the cache; later pairs reuse the properties taken
            // from that type.
            if (_pRecipe == null)
            {
                _pRecipe = t.GetProperty("Recipe");
                _pItem   = t.GetProperty("ItemData");
                _pCan    = t.GetProperty("CanCraft");
            }
            return new Entry
            {
                Recipe  = _pRecipe.GetValue(pair, null) as Recipe,
                Upgrade = _pItem.GetValue(pair, null) as ItemDrop.ItemData,
                CanCraft = (bool)_pCan.GetValue(pair, null)
            };
        }

        /// <summary>
        /// Rebuilds the list on every call. Pairs without a recipe are skipped. An exception
        /// mid-enumeration is logged once, and the entries gathered before it are still returned.
        /// </summary>
        private static List<Entry> Available()
        {
            var list = new List<Entry>();
            try
            {
                var raw = F_available != null && Gui != null ? F_available.GetValue(Gui) as System.Collections.IEnumerable : null;
                if (raw != null) foreach (var o in raw) { var e = ToEntry(o); if (e.Recipe != null) list.Add(e); }
            }
            catch (Exception ex) { LogOnce("recipes: " + ex.Message); }
            return list;
        }

        private static Entry Selected()
        {
            // A default Entry stands for "no selection", and Detail shows its placeholder for it.
            try { return F_selected != null && Gui != null ? ToEntry(F_selected.GetValue(Gui)) : new Entry(); }
            catch { return new Entry(); }
        }

        /// <summary>
        /// -1 means "not crafting", matching Detail's timer &gt;= 0 test. A missing field or a
        /// failed read also reads as idle.
        /// </summary>
        private static float Timer { get { try { return Gui != null ? (float)F_timer.GetValue(Gui) : -1f; } catch { return -1f; } } }

        /// <summary>
        /// Invoke wraps the target's exception, so the inner exception's message is the one logged.
        /// Null method or no GUI makes this a silent no-op.
        /// </summary>
        private static void Call(MethodInfo m, params object[] args)
        {
            if (m == null || Gui == null) return;
            try { m.Invoke(Gui, args); }
            catch (Exception e) { Plugin.Log.LogWarning("Crafting: " + m.Name + " failed: " + ((e.InnerException ?? e).Message)); }
        }

        /// <summary>
        /// HashSet.Add returns false for a message already seen, which suppresses the repeat.
        /// </summary>
        private static void LogOnce(string s) { if (_logged.Add(s)) Plugin.Log.LogWarning("Crafting UI: " + s); }

        // 1 weapons, 2 armor, 3 tools, 4 ammo, 5 food, 6 misc
        private static int CatOf(Recipe r)
        {
            // A recipe with no result prefab, or a result without item data, lands in Misc (6).
            var it = r.m_item != null ? r.m_item.m_itemData : null;
            if (it == null) return 6;
            // Any item type not listed below also falls to Misc.
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 1; // weapons
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Trinket:
                case ItemDrop.ItemData.ItemType.Utility:
                    return 2; // armor
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return 3; // tools
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4; // ammo
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 5; // food
                default: return 6;
            }
        }

        /// <summary>
        /// Only the category filter and scroll are reset; the selection stays wherever the game
        /// holds it.
        /// </summary>
        public static void OnOpen()
        {
            _cat = 0;
            _scroll = Vector2.zero;
        }

        /// <summary>
        /// Width under 1100 uses the narrower column minimums.
        /// </summary>
        public static void Draw(Rect area, Player p)
        {
            var station = p.GetCurrentCraftingStation();
            bool upgradeTab = Gui != null && Gui.InUpradeTab();
            // The full list feeds Left's counts and the identity match below, while only the
            // filtered copy reaches List.
            var all = Available();
            var sel = Selected();

            // re-find the selection so its object identity is the current one
            foreach (var e in all) if (Same(e, sel)) { sel = e; break; }

            // Stay within reach of the original three-column layout's roughly
            // 1280px width. Wider windows give the width back to the result,
            // which is the part with too much dead space.
            var cols = Raldavex.W2 < 1100f
                ? Raldavex.Columns(area, 16f, 150f, .55f, 0f, 1.3f, 220f, 1f)
                : Raldavex.Columns(area, 16f, 200f, .6f, 0f, 1.4f, 300f, 1f);
            // Category 0 keeps everything. With _cat = 2, only helmets, chests, legs, shoulders,
            // trinkets and utility items remain.
            var shown = all.Where(e => _cat == 0 || CatOf(e.Recipe) == _cat).ToList();

            // Left receives the unfiltered list so every category row's count stays right
            // whichever filter is active.
            Left(cols[0], p, station, all, upgradeTab);
            List(cols[1], shown, sel, upgradeTab, station);
            Detail(cols[2], p, sel, upgradeTab, station);
        }

        /// <summary>
        /// Counts the scene prefabs whose StationExtension points at a station with this name, plus
        /// one for the base station; three such extensions give 4. An exception keeps the count
        /// reached so far. Either way the value is cached per station name.
        /// </summary>
        private static int MaxLevel(CraftingStation st)
        {
            int max;
            if (_maxLevel.TryGetValue(st.m_name, out max)) return max;
            max = 1;
            try
            {
                // Without a scene instance the count stays at 1 and is cached as such.
                if (ZNetScene.instance != null)
                    foreach (var po in ZNetScene.instance.m_prefabs)
                    {
                        var se = po != null ? po.GetComponent<StationExtension>() : null;
                        if (se != null && se.m_craftingStation != null && se.m_craftingStation.m_name == st.m_name) max++;
                    }
            }
            catch { }
            _maxLevel[st.m_name] = max;
            return max;
        }

        /// <summary>
        /// Returns the distinct display names of the currently attached extensions, joined by
        /// commas. A missing field, a null value or any exception yields an empty string, which
        /// tells Left to omit the separator.
        /// </summary>
        private static string Extensions(CraftingStation st)
        {
            try
            {
                var raw = F_extensions != null ? F_extensions.GetValue(st) as System.Collections.IEnumerable : null;
                if (raw == null) return "";
                var names = new List<string>();
                foreach (var o in raw)
                {
                    var comp = o as Component;
                    if (comp == null) continue;
                    // The extension's own piece name is its codename ("_portal"); the
                    // Piece component holds the English label the player recognises.
                    var piece = comp.GetComponent<Piece>();
                    // Objects without a Piece fall back to the GameObject name.
                    string n = piece != null ? RaldavexInventory.Loc(piece.m_name) : comp.name;
                    // Two attached copies of the same extension are listed once.
                    if (!names.Contains(n)) names.Add(n);
                }
                return string.Join(", ", names.ToArray());
            }
            catch { return ""; }
        }

        /// <summary>
        /// Stacks its parts downward with a running y: title, level text and bar, Craft/Upgrade
        /// switch, then the category rows. The repair button is placed from the bottom edge,
        /// independent of y.
        /// </summary>
        private static void Left(Rect r, Player p, CraftingStation station, List<Entry> all, bool upgradeTab)
        {
            float x = r.x + 4, w = r.width - 8, y = r.y + 4;
            string name = station != null ? RaldavexInventory.Loc(station.m_name) : "By hand";
            Raldavex.Label(new Rect(x, y, w, 32), name, 24, Raldavex.Text, W.Medium);
            y += 34;

            if (station != null)
            {
                int lvl = station.GetLevel(true);
                // The maximum is never below the current level, so the bar always has enough
                // segments for the filled ones.
                int max = Mathf.Max(lvl, MaxLevel(station));
                string ext = Extensions(station);
                string sub = "Level " + lvl + " of " + max + (ext.Length > 0 ? " · " + ext : "");
                // Extensions join like sentences ("Oven, Spinning wheel, Cauldron"),
                // not like badges. A fixed 18px clipped the second line.
                float subH = Raldavex.WrapHeight(sub, 13, w, W.Regular, 1.5f);
                // The height comes from measuring the wrapped text, so a long extension list
                // pushes the segments down instead of overlapping them.
                Raldavex.Label(new Rect(x, y, w, subH), sub, 13, Raldavex.N400, W.Regular, align: TextAnchor.UpperLeft, wrap: true);
                y += subH + 8;
                // Segments share the width minus 4px gaps. With w = 200 and max = 4, each is (200
                // - 12) / 4 = 47px.
                float sw = (w - (max - 1) * 4f) / max;
                for (int i = 0; i < max; i++)
                    Raldavex.Fill(new Rect(x + i * (sw + 4f), y, sw, 3), i < lvl ? Raldavex.Accent : Raldavex.N800, 1.5f);
                y += 19;
            }
            else
            {
                // Advances by the same 34px as the title, keeping the category rows at a similar
                // height with or without a station.
                Raldavex.Label(new Rect(x, y, w, 18), "Stand near a workbench for more", 13, Raldavex.N400, wrap: false);
                y += 34;
            }

            if (station != null)
            {
                // A tab handler runs only when the returned index differs from the current tab.
                // The category filter then goes back to All.
                int seg = Raldavex.Seg(x, y, new[] { "Craft", "Upgrade" }, upgradeTab ? 1 : 0,
                    new[] { "ph-hammer", "ph-arrow-fat-up" }, 32);
                if (seg == 0 && upgradeTab) { Gui.OnTabCraftPressed(); _cat = 0; }
                if (seg == 1 && !upgradeTab) { Gui.OnTabUpgradePressed(); _cat = 0; }
                y += 46;
            }

            // categories
            for (int i = 0; i < Cats.Length; i++)
            {
                // Row 0 counts every recipe; every other row counts recipes whose CatOf equals the
                // row index.
                int n = i == 0 ? all.Count : all.Count(e => CatOf(e.Recipe) == i);
                // Empty categories are hidden unless active, so a filter that just emptied stays
                // visible and can be left.
                if (n == 0 && i != 0 && i != _cat) continue;
                var rr = new Rect(r.x, y, r.width, 32);
                bool on = i == _cat, hov = Raldavex.Hover(rr);
                if (on) { Raldavex.Fill(rr, Raldavex.A900, 8f); Raldavex.Fill(new Rect(rr.x, rr.y + 4, 2, rr.height - 8), Raldavex.Accent, 0f); }
                else if (hov) Raldavex.Fill(rr, Raldavex.A(Raldavex.Text, 0.05f), 8f);
                Raldavex.Label(new Rect(rr.x + 12, rr.y, rr.width - 50, rr.height), Cats[i], 14, on || hov ? Raldavex.Text : Raldavex.N400, W.Medium);
                Raldavex.Label(new Rect(rr.x, rr.y, rr.width - 12, rr.height), n.ToString(), 14, Raldavex.N500, W.Regular, align: TextAnchor.MiddleRight);
                // Picking a category also scrolls the recipe list back to the top.
                if (Raldavex.Click(rr)) { _cat = i; _scroll = Vector2.zero; }
                y += 34;
            }

            // repair — pinned to the bottom, the least-used action
            if (station != null)
            {
                bool can = false;
                // Any failure counts as nothing to repair, which shows the disabled label.
                try { can = M_canRepairAny != null && (bool)M_canRepairAny.Invoke(Gui, null); } catch { }
                // Anchored 4px above the column's bottom edge and 36px tall.
                var br = new Rect(x, r.yMax - 4 - 36, w, 36);
                if (Raldavex.Button(br, can ? "Repair an item" : "Nothing to repair", Btn.Secondary, "ph-wrench", !can)) Call(M_repair);
            }

        }

        /// <summary>
        /// Joins "amount name" for each requirement with a positive amount at the given quality,
        /// e.g. "4 Wood · 2 Stone". Null or itemless requirements are skipped.
        /// </summary>
        private static string Summary(Recipe r, int quality)
        {
            var parts = new List<string>();
            foreach (var req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                int n = req.GetAmount(quality);
                if (n > 0) parts.Add(n + " " + RaldavexInventory.Loc(req.m_resItem.m_itemData.m_shared.m_name));
            }
            return string.Join(" · ", parts.ToArray());
        }

        private static int QualityFor(Entry e)
        {
            // A fresh craft is quality 1, while an owned quality-2 item targets quality 3.
            return e.Upgrade == null ? 1 : e.Upgrade.m_quality + 1;
        }

        private static bool Same(Entry a, Entry b)
        {
            // The recipe must match and the upgrade item must be the same object. Two upgrade
            // entries for one recipe but different owned items therefore differ, and an entry with
            // no recipe matches nothing.
            return a.Recipe != null && a.Recipe == b.Recipe && ReferenceEquals(a.Upgrade, b.Upgrade);
        }

        /// <summary>
        /// Draws the scrolling rows for the filtered entries, with the selection ringed. A click
        /// hands the game the entry's index in its unfiltered list.
        /// </summary>
        private static void List(Rect r, List<Entry> shown, Entry sel, bool upgradeTab, CraftingStation station)
        {
            Raldavex.Card(r);
            float x = r.x + 10, w = r.width - 20, y = r.y + 10;
            Raldavex.KickerLabel(new Rect(x + 6, y + 2, w, 16), upgradeTab ? "Upgrades" : "Recipes");
            // The ready count covers only the rows currently shown.
            int ready = shown.Count(e => e.CanCraft);
            Raldavex.Label(new Rect(x, y + 2, w - 6, 16), ready + " ready", 12, Raldavex.N500, W.Regular, align: TextAnchor.MiddleRight);
            y += 24;

            var area = new Rect(x, y, w, r.yMax - 10 - y);
            // Rows are 38px tall on a 41px pitch, and the total drops 6px of trailing gap; 10 rows
            // give 404px.
            float content = Mathf.Max(0, shown.Count * 41 - 6);
            // The empty message depends on context: upgrade tab, no station, or an empty category.
            if (shown.Count == 0)
            {
                string msg = upgradeTab ? "Nothing here can be upgraded right now."
                    : station == null ? "Nothing to craft by hand. Find a workbench." : "No recipes in this category.";
                Raldavex.Label(area, msg, 14, Raldavex.N500, W.Regular, align: TextAnchor.MiddleCenter);
                return;
            }

            // The unfiltered list is fetched again only to map a clicked entry back to the game's
            // index.
            var all = Available();
            _scroll = Raldavex.BeginScroll(area, _scroll, content);
            float rw = w - 8;
            for (int i = 0; i < shown.Count; i++)
            {
                var e = shown[i];
                // Row rects are in scroll-content coordinates, so they start at 0 rather than at
                // the panel.
                var rr = new Rect(0, i * 41, rw, 38);
                bool onSel = Same(e, sel), hov = Raldavex.Hover(rr);
                if (onSel) { Raldavex.Fill(rr, Raldavex.A900, 8f); Raldavex.Ring(rr, Raldavex.Accent, 8f, 1f); }
                else if (hov) Raldavex.Fill(rr, Raldavex.A(Raldavex.Text, 0.05f), 8f);

                // Rows that can't be made are drawn at 60% opacity.
                float dim = e.CanCraft ? 1f : 0.6f;
                var ir = new Rect(rr.x + 4, rr.y + 3, 32, 32);
                Raldavex.Fill(ir, Raldavex.N900, 8f);
                // Upgrade rows show the owned item, while craft rows show the result prefab's
                // item.
                var it = e.Upgrade ?? (e.Recipe.m_item != null ? e.Recipe.m_item.m_itemData : null);
                if (it != null) Raldavex.Sprite(new Rect(ir.x + 5, ir.y + 5, 22, 22), it.GetIcon(), dim);

                string title = it != null ? RaldavexInventory.Loc(it.m_shared.m_name) : e.Recipe.name;
                // Upgrading a quality-2 item reads "Name  →  Q3", and a craft yielding 20 reads
                // "Name ×20".
                if (e.Upgrade != null) title += "  →  Q" + QualityFor(e);
                else if (e.Recipe.m_amount > 1) title += " ×" + e.Recipe.m_amount;

                // status badge on the right; a recipe needing a higher station level shows that level
                string tag;
                TagKind tk;
                if (e.CanCraft) { tag = "Ready"; tk = TagKind.Accent; }
                else
                {
                    int need = e.Recipe.GetRequiredStationLevel(QualityFor(e));
                    // With no station, or a level high enough, the blocker is materials. Otherwise
                    // the tag names the level the recipe needs at this quality, e.g. "Level 3".
                    tag = station == null || station.GetLevel(true) >= need ? "Missing" : "Level " + need;
                    tk = TagKind.Neutral;
                }
                float tagW = Raldavex.TagWidth(tag);
                // The title width leaves room for the tag plus 18px of spacing on the right.
                float tx = ir.xMax + 12, tw = rr.xMax - 8 - tagW - 10 - tx;

                Raldavex.Label(new Rect(tx, rr.y + 3, tw, 18), title, 14,
                    Raldavex.A(Raldavex.Text, dim), W.Medium);
                Raldavex.Label(new Rect(tx, rr.y + 20, tw, 15), Summary(e.Recipe, QualityFor(e)),
                    12, Raldavex.N500, W.Regular);

                Raldavex.Tag(rr.xMax - 8 - tagW, rr.y + 8, tag, tk);
                // Clicking the row that is already selected does nothing.
                if (Raldavex.Click(rr) && !onSel)
                {
                    // find this entry's index in the full recipe list
                    int idx = all.FindIndex(a => Same(a, e));
                    // An entry missing from the fresh list returns -1 and is ignored.
                    if (idx >= 0) Call(M_setRecipe, idx, false);
                }
            }
            Raldavex.EndScroll(area, _scroll, content);
        }

        // ----- the item's own stats, parsed from the game's tooltip text ------

        private static List<KeyValuePair<string, string>> _stats = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Cache key together with _statsQ. The -1 start means the first call always builds stats.
        /// </summary>
        private static Recipe _statsFor;
        private static int _statsQ = -1;

        /// <summary>
        /// Returns the cached rows when both recipe and quality match the previous call. Otherwise
        /// it records the new key, fetches the game's tooltip text and parses it into label/value
        /// pairs. A failed fetch is logged once and parsing still runs.
        /// </summary>
        private static List<KeyValuePair<string, string>> Stats(ItemDrop.ItemData item, Recipe r, int q)
        {
            // Resolve per recipe AND quality. The upgrade dialog shows the
            // RESULT's stats, so switching upgrade targets has to refresh.
            if (r == _statsFor && q == _statsQ) return _stats;
            _statsFor = r;
            _statsQ = q;

            string tip = null;
            try
            {
                // The static overload receives the item, the target quality and the current world
                // level.
                if (M_tip != null && M_tip.IsStatic)
                    tip = (string)M_tip.Invoke(null, new object[] { item, q, true, (float)Game.m_worldLevel, -1, false });
                else
                                        // Upgrade dialog: the game builds its preview as a hand
                    // CLONE and shows GetTooltip() with no arguments — the clone's own
                    // quality — never the clone+1 projection. Matching it gives the
                    // rating the game itself displays.
                    tip = item.GetTooltip(-1);
            }
            catch (Exception e) { LogOnce("tooltip: " + ((e.InnerException ?? e).Message)); }

            // The item's description is passed along with the tooltip, and the crafting flag is
            // set.
            _stats = RaldavexInventory.ParseTip(tip, item.m_shared.m_description, crafting: true);
            return _stats;
        }

        /// <summary>
        /// Renders the selected entry from top to bottom: header with showcase and subtitle,
        /// description clamped to three lines, requirement rows, a station-level warning, then
        /// stats. A 40px button bar is pinned at the bottom.
        /// </summary>
        private static void Detail(Rect r, Player p, Entry sel, bool upgradeTab, CraftingStation station)
        {
            Raldavex.Card(r, 2);
            if (sel.Recipe == null || sel.Recipe.m_item == null)
            {
                Raldavex.Label(r, "Pick a recipe", 14, Raldavex.N500, align: TextAnchor.MiddleCenter);
                return;
            }
            var recipe = sel.Recipe;
            // Upgrades describe the owned item, and fresh crafts describe the result prefab's
            // data.
            var item = sel.Upgrade ?? recipe.m_item.m_itemData;
            int q = QualityFor(sel);
            float x = r.x + 16, w = r.width - 32, y = r.y + 16;

            // Size the showcase by the panel height. A fixed 64px square looked
            // dwarfed in the tall right column once the window grew.
            float iconS = Mathf.Clamp(Raldavex.H2 * 0.09f, 44f, 72f);
            // The cached prefab model is the same object the item stand spawns,
            // so per-recipe tuning reaches here for free.
            var ir = new Rect(x, y, iconS, iconS);
            // The showcase gets the result prefab's GameObject together with the item icon.
            var src = recipe.m_item != null ? recipe.m_item.gameObject : null;
            RaldavexInventory.Showcase(ir, src, item.GetIcon());
            float tx = ir.xMax + 14, tw = r.xMax - 16 - tx;
            // The name ends 2px above the icon's vertical centre, and the subtitle starts 4px
            // below it.
            Raldavex.Label(new Rect(tx, ir.y + iconS / 2f - 24, tw, 26), RaldavexInventory.Loc(item.m_shared.m_name), 20, Raldavex.Text, W.Medium);

            // Misc recipes take a finer label from CategoryOf. An upgrade subtitle then reads like
            // "Armor · quality 2 → 3".
            string cat = Cats[CatOf(recipe)] == "Misc" ? RaldavexInventory.CategoryOf(item) : Cats[CatOf(recipe)];
            cat += sel.Upgrade != null ? " · quality " + sel.Upgrade.m_quality + " → " + q : " · yields " + recipe.m_amount;
            Raldavex.Label(new Rect(tx, ir.y + iconS / 2f + 4, tw, 18), cat, 13, Raldavex.N400, W.Regular);
            y += iconS + 10;

            string desc = RaldavexInventory.Loc(item.m_shared.m_description);
            if (!string.IsNullOrEmpty(desc))
            {
                // When clamping shortened the text, the full description is attached as a hover
                // tip below.
                string shown = Raldavex.ClampLines(desc, 13, w, 3);
                float dh = Raldavex.WrapHeight(shown, 13, w, W.Regular, 1.5f);
                Raldavex.Label(new Rect(x, y, w, dh), shown, 13, Raldavex.N300, W.Regular, align: TextAnchor.UpperLeft, wrap: true);
                if (shown != desc) Raldavex.Tip(new Rect(x, y, w, dh), desc);
                y += dh + 10;
            }

            // cost lines
            Raldavex.Label(new Rect(x, y, w, 14), Raldavex.Kicker("Requires"), 11, Raldavex.N500);
            y += 20;
            var inv = p.GetInventory();
            foreach (var req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                // Amounts are per target quality, so an upgrade lists its upgrade cost.
                // Zero-amount requirements are skipped.
                int need = req.GetAmount(q);
                if (need <= 0) continue;
                var res = req.m_resItem.m_itemData;
                int have = inv.CountItems(res.m_shared.m_name, -1, true);
                var rr = new Rect(x, y, w, 32);
                Raldavex.Fill(rr, Raldavex.A(Raldavex.N900, 0.7f), 8f);
                var rir = new Rect(rr.x + 3, rr.y + 3, 26, 26);
                Raldavex.Fill(rir, Raldavex.N900, 4f);
                Raldavex.Sprite(new Rect(rir.x + 4, rir.y + 4, 18, 18), res.GetIcon());
                Raldavex.Label(new Rect(rir.xMax + 10, rr.y, w - 120, 32), RaldavexInventory.Loc(res.m_shared.m_name), 13, Raldavex.Text, W.Regular);
                // The count turns the danger colour while the player holds fewer than needed.
                Raldavex.Label(new Rect(rr.x, rr.y, rr.width - 10, 32), have + " / " + need, 13,
                    have >= need ? Raldavex.A300 : Raldavex.Danger, W.SemiBold, align: TextAnchor.MiddleRight);
                y += 36;
            }
            // Computed for the target quality, so an upgrade can demand a higher level than the
            // first craft.
            int minLvl = recipe.GetRequiredStationLevel(q);
            // The warning applies only to recipes that name a station, when none is near or its
            // level is too low.
            if (recipe.m_craftingStation != null && (station == null || station.GetLevel(true) < minLvl))
            {
                Raldavex.Icon(new Rect(x + 4, y, 18, 36), "ph-warning", 15, Raldavex.Danger);
                Raldavex.Label(new Rect(x + 28, y, w - 28, 36),
                    "Needs " + RaldavexInventory.Loc(recipe.m_craftingStation.m_name) + " level " + minLvl, 14, Raldavex.DangerText, W.Regular);
                y += 40;
            }
            // The item's own stats FROM THE GAME, laid out as a label/value table
            // like the mockup. One game, one set of numbers.
            y += 6;
            // Stats own their space, down to the footer. In the upgrade dialog
            // the requirement block grows, and a fixed slot of five lines could
            // run straight through the Upgrade button.
            float statsBottom = r.yMax - 16 - 40 - 10;
            foreach (var kv in Stats(item, recipe, q))
            {
                // Stats stop before crossing 10px above the button bar. With r.yMax = 800 the
                // limit is 734: a row at y = 700 is drawn, and the next at 727 stops the loop.
                if (y + 26 > statsBottom) break;
                Raldavex.Label(new Rect(x, y, w * 0.62f, 26), kv.Key, 13, Raldavex.N400, W.Regular);
                Raldavex.Label(new Rect(x + w * 0.38f, y, w * 0.62f, 26), kv.Value, 13, Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
                Raldavex.Rule(x, y + 26, w);
                y += 27;
            }

            // The bar sits 16px above the bottom and is 40px tall.
            var bar = new Rect(x, r.yMax - 16 - 40, w, 40);
            float timer = Timer;
            // Timer's -1 marks idle, so any value from 0 up means a craft is running.
            bool crafting = timer >= 0;

            if (crafting && _craftStart < 0) _craftStart = Time.time - timer;
            if (!crafting) _craftStart = -1f;
            if (crafting)
            {
                // the track fills as the craft completes
                float dur = CraftDuration(p, station);
                // The fill is the timer's share of the duration: 1 of 2 seconds fills half the
                // bar. A zero duration shows no fill.
                float pct = dur > 0 ? Mathf.Clamp01(timer / dur) : 0f;
                Raldavex.Fill(new Rect(bar.x, bar.y, bar.width * pct, bar.height), Raldavex.A(Raldavex.Accent, 0.28f), 8f);
            }

            string label = sel.Upgrade != null ? "Upgrade" : "Craft";
            string btnText = crafting ? (sel.Upgrade != null ? "Upgrading… (click to cancel)" : "Crafting… (click to cancel)")
                : sel.CanCraft ? label : "Missing materials";
            // The button is disabled only when idle and not craftable. While crafting it stays
            // enabled and cancels.
            if (Raldavex.Button(bar, btnText, Btn.Primary, null, !crafting && !sel.CanCraft))
            {
                if (crafting) Call(M_cancel); else Call(M_craft);
            }
            // The hint appears only for fresh crafts that can start now.
            if (!crafting && sel.CanCraft && sel.Upgrade == null) Raldavex.Tip(bar, "Hold Shift to craft several");
        }

        private static float _craftStart = -1f;

        /// <summary>
        /// Takes the GUI's multi-craft or single-craft duration, then shortens it by the station's
        /// skill. A skill factor of 0.5 with a 0.5 max decrease gives dur × 0.75. Any exception,
        /// including a missing GUI, returns 2 seconds.
        /// </summary>
        private static float CraftDuration(Player p, CraftingStation station)
        {
            try
            {
                var g = Gui;
                float dur = F_multi != null && (bool)F_multi.GetValue(g) ? g.m_multiCraftDuration : g.m_craftDuration;
                // Skill shortens the craft, as it does in the game.
                if (station != null && station.m_craftingSkill != Skills.SkillType.None)
                    dur *= 1f - p.GetSkillFactor(station.m_craftingSkill) * g.m_craftDurationSkillMaxDecrease;
                return dur;
            }
            catch { return 2f; }
        }
    }
}
