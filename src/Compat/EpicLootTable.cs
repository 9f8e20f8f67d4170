/*
 * Draws a replacement for Epic Loot's enchanting table window while leaving the real window open
 * and live. Init resolves the window's types, fields and methods by reflection once, and marks the
 * feature usable only if the required ones are found. HideTheirs makes the real window transparent
 * and click-through while Covering is true, and restores it once covering stops. Draw runs each
 * frame and lays out three columns: the tabs, the active page's item list or upgrade features, and
 * a side column. The side column walks the page's own controls. Every click is passed back to the
 * real buttons, toggles, dropdowns and fields, so the real window still does all the work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GalbeBex.Guilds;
using GalbeBex.UI;
using Object = UnityEngine.Object;

namespace GalbeBex.Compat
{
    /// <summary>
    /// Epic Loot's enchanting table window. The window itself stays open but is
    /// made invisible; its tabs, item lists, cost list and action button get
    /// drawn in our hand with values and clicks read from the live window.
    /// </summary>
    public static class EpicLootTable
    {
        /// <summary>
        /// _init guards against running Init twice; _ok is true only when every member that Draw
        /// and HideTheirs rely on without a null check was found.
        /// </summary>
        private static bool _init, _ok;
        private static Type _tUi, _tPanel, _tList, _tElem, _tFeature;
        private static PropertyInfo _instance;
        private static MethodInfo _isVisible, _hide, _getItem, _selQty, _getListElem, _getMax, _isSelected;
        private static FieldInfo _root, _scrim, _tabs, _avail, _mainBtn, _inProgress, _countdown, _btnLabel;
        private static FieldInfo _listContainer, _readOnly, _multi, _filter, _selectAll, _sortBy;
        private static FieldInfo _itemName, _itemTotal, _elemMain, _upBtn, _downBtn, _lockedBox;
        private static FieldInfo _featureButtons;

        /// <summary>
        /// The replacement is only drawn when both the restyle option and the replacement inventory
        /// screen are on.
        /// </summary>
        public static bool Enabled => ModCompat.Restyle && RaldavexInventory.Enabled;

        /// <summary>
        /// Runs once per session, even if it fails, because _init is set before the lookups.
        /// Members left out of the _ok check may be null, so every use of them is guarded at the
        /// point of use. A failed type lookup passes null on to AccessTools, so the result ends up
        /// in _ok being false rather than in a crash here.
        /// </summary>
        internal static void Init(Assembly asm)
        {
            if (_init) return;
            _init = true;
            try
            {
                _tUi = asm.GetType("EpicLoot_UnityLib.EnchantingTableUI");
                _tPanel = asm.GetType("EpicLoot_UnityLib.EnchantingTableUIPanelBase");
                _tList = asm.GetType("EpicLoot_UnityLib.MultiSelectItemList");
                _tElem = asm.GetType("EpicLoot_UnityLib.MultiSelectItemListElement");
                _tFeature = asm.GetType("EpicLoot_UnityLib.FeatureStatus");
                _instance = AccessTools.Property(_tUi, "instance");
                _isVisible = AccessTools.Method(_tUi, "IsVisible");
                _hide = AccessTools.Method(_tUi, "Hide");
                _root = AccessTools.Field(_tUi, "Root");
                _scrim = AccessTools.Field(_tUi, "Scrim");
                _tabs = AccessTools.Field(_tUi, "TabHandler");

                _avail = AccessTools.Field(_tPanel, "AvailableItems");
                _mainBtn = AccessTools.Field(_tPanel, "MainButton");
                _inProgress = AccessTools.Field(_tPanel, "_inProgress");
                _countdown = AccessTools.Field(_tPanel, "_countdown");
                _btnLabel = AccessTools.Field(_tPanel, "_buttonLabel");

                _listContainer = AccessTools.Field(_tList, "ListContainer");
                _readOnly = AccessTools.Field(_tList, "ReadOnly");
                _multi = AccessTools.Field(_tList, "Multiselect");
                _filter = AccessTools.Field(_tList, "FilterByText");
                _selectAll = AccessTools.Field(_tList, "SelectAllToggle");
                _sortBy = AccessTools.Field(_tList, "SortByDropdown");

                _getItem = AccessTools.Method(_tElem, "GetItem");
                _selQty = AccessTools.Method(_tElem, "GetSelectedQuantity");
                _getListElem = AccessTools.Method(_tElem, "GetListElement");
                _isSelected = AccessTools.Method(_tElem, "IsSelected");
                _itemName = AccessTools.Field(_tElem, "ItemName");
                _itemTotal = AccessTools.Field(_tElem, "ItemTotalQuantity");
                _elemMain = AccessTools.Field(_tElem, "MainButton");
                _upBtn = AccessTools.Field(_tElem, "QuantityUpButton");
                _downBtn = AccessTools.Field(_tElem, "QuantityDownButton");

                // These three lookups are optional. Without them, locked tabs show as unlocked,
                // the upgrade page falls back to the ordinary item-list path, and GetMax stays
                // null.
                _lockedBox = _tFeature != null ? AccessTools.Field(_tFeature, "LockedContainer") : null;
                var tUpg = asm.GetType("EpicLoot_UnityLib.UpgradeTableUI");
                _featureButtons = tUpg != null ? AccessTools.Field(tUpg, "_featureButtons") : null;
                var tIl = asm.GetType("EpicLoot_UnityLib.IListElement");
                _getMax = tIl != null ? AccessTools.Method(tIl, "GetMax") : null;

                // Only these members are required. The rest degrade to defaults where they are
                // read, such as readOnly being false and multi being true when their fields are
                // missing.
                _ok = new object[] { _tUi, _tPanel, _tList, _tElem, _instance, _isVisible, _hide, _root,
                    _tabs, _avail, _mainBtn, _listContainer, _getItem, _selQty, _elemMain }.All(o => o != null);
                Plugin.Log.LogInfo(_ok
                    ? "Mods: Epic Loot's enchanting table is drawn as a Ravenview screen."
                    : "Mods: Epic Loot's enchanting table window changed shape: shown as it is (restyled).");
            }
            catch (Exception e)
            {
                // Any exception during the lookups turns the feature off, so the real window is
                // left as it is.
                _ok = false;
                Plugin.Log.LogWarning("Mods: enchanting table: " + e.Message);
            }
        }

        /// <summary>
        /// This is the real window's static instance. Any reflection failure gives null, so callers
        /// only need a null check.
        /// </summary>
        private static object Ui { get { try { return _instance.GetValue(null, null); } catch { return null; } } }

        /// <summary>True while the window is open and ours is drawn over it.</summary>
        public static bool Covering()
        {
            // If Init has not run yet but a player exists, ModCompat.Active is read only for what
            // evaluating it does; the value itself is thrown away.
            if (!_init && Player.m_localPlayer != null) { var _ = ModCompat.Active; }
            // The pause menu, a missing local player, or the feature being off all mean the real
            // window is shown normally.
            if (!_ok || !Enabled || Player.m_localPlayer == null || Menu.IsVisible()) return false;
            // Both the window's own IsVisible and a live instance must hold. A throwing call
            // counts as not covering.
            try { return (bool)_isVisible.Invoke(null, null) && Ui != null; }
            catch { return false; }
        }

        /// <summary>
        /// Closing always goes through the real window's Hide, so its own cleanup runs. Errors are
        /// swallowed.
        /// </summary>
        private static void Close() { try { _hide.Invoke(null, null); } catch { } }

        /// <summary>
        /// Called repeatedly. When not covering and nothing was hidden last time, it returns
        /// without touching the real window. When covering stops after a hidden frame, it runs once
        /// more to set alpha back to 1 and re-enable raycasts, and then _hidden goes false.
        /// </summary>
        internal static void HideTheirs()
        {
            if (!_ok) return;
            var ui = Ui as Component;
            var root = ui != null ? _root.GetValue(ui) as GameObject : null;
            if (root == null) return;
            bool cover = Covering();
            if (!cover && !_hidden) return;
            // The CanvasGroup is cached. It is looked up again, or added, whenever the window's
            // root object changes.
            if (_cg == null || _cg.gameObject != root) _cg = root.GetComponent<CanvasGroup>() ?? root.AddComponent<CanvasGroup>();
            _cg.alpha = cover ? 0f : 1f;
            _cg.blocksRaycasts = !cover;
            // The scrim is hidden and restored the same way, so it neither dims the screen nor
            // swallows clicks under the replacement.
            var scrim = _scrim != null ? _scrim.GetValue(ui) as GameObject : null;
            if (scrim != null)
            {
                var sw = scrim.GetComponent<CanvasGroup>() ?? scrim.AddComponent<CanvasGroup>();
                sw.alpha = cover ? 0f : 1f; sw.blocksRaycasts = !cover;
            }
            // _hidden records whether the last pass hid the window, so the restore happens exactly
            // once.
            _hidden = cover;
        }
        private static CanvasGroup _cg;
        private static bool _hidden;

        /// <summary>
        /// Scroll positions and filter text persist across frames. They are cleared when the active
        /// tab changes. _lastTab starts at -1 so that the first frame always counts as a change.
        /// </summary>
        private static Vector2 _scrollList, _scrollSide;
        private static string _filterText = "";
        private static int _lastTab = -1;

        /// <summary>
        /// Per-frame entry. It gives up on any frame where Covering is false or the tab handler
        /// cannot be read.
        /// </summary>
        public static void Draw()
        {
            if (!Covering()) return;
            var player = Player.m_localPlayer;
            var ui = Ui as Component;
            var tabHandler = _tabs.GetValue(ui) as TabHandler;
            if (tabHandler == null) return;

            // A configured scale at or below 0.1 is ignored in favour of 1. For example, with a
            // 1080-pixel screen and scale 1 the frame scale is 1080/900 = 1.2. The result is
            // clamped to 0.6–4.
            float us = GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f ? GuildConfig.UiScale.Value : 1f;
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * us, 0.6f, 4f));
            Raldavex.Blocked = false;
            float W = Raldavex.W2, H = Raldavex.H2;
            Backblur.Draw();
            float pad = RaldavexShell.Pad(W);
            var inv = player.GetInventory();
            // Header returns a tab index when the player picks another screen of the shell. The
            // real window is then closed before that tab opens, and the frame is ended early.
            int go = RaldavexShell.Header(pad, pad, W - 2f * pad, -1, inv, player, Close);
            if (go >= 0) { Close(); RaldavexShell.OpenTab(go); Raldavex.EndFrame(); return; }
            float top = RaldavexShell.Top(pad);
            // Three columns come back. Draw uses cols[0] for tabs, cols[1] for the main list and
            // cols[2] for the side column.
            var cols = Raldavex.Columns(new Rect(pad, top, W - 2f * pad, H - top - pad), 16f, 210f, 0f, 0f, 1.2f, 300f, 1f);

            // is this a different page than last frame?
            int active = tabHandler.GetActiveTab();
            if (active != _lastTab) { _lastTab = active; _scrollList = _scrollSide = Vector2.zero; _filterText = ""; }

            Tabs(cols[0], tabHandler, active);

            // An out-of-range active index gives no tab and falls through to the "pick what to do"
            // placeholder.
            var tab = active >= 0 && active < tabHandler.m_tabs.Count ? tabHandler.m_tabs[active] : null;
            // The panel component may sit on the page itself or on any child, including inactive
            // ones.
            var panel = tab != null && tab.m_page != null
                ? (tab.m_page.GetComponent(_tPanel) ?? tab.m_page.GetComponentInChildren(_tPanel, true)) : null;
            if (panel == null)
            {
                Raldavex.Card(cols[1], 1); Raldavex.Label(cols[1], "Pick what to do at the table.", 14, Raldavex.N500, GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
                Raldavex.EndFrame(); return;
            }

            // the open item list on this page
            var avail = _avail.GetValue(panel) as Component;
            // The upgrade page shows feature buttons instead of an item list. It is detected by
            // the panel's runtime type name and only works when the _featureButtons field was
            // found.
            var upgradeBtns = _featureButtons != null && panel.GetType().Name == "UpgradeTableUI"
                ? _featureButtons.GetValue(panel) as IList : null;
            if (upgradeBtns != null)
            {
                Features(cols[1], upgradeBtns, TabName(tabHandler.m_tabs[active]));
                // avail is cleared so that the side column does not treat any list as already
                // drawn.
                avail = null;
            }
            else
            {
                // If the panel's own AvailableItems list is missing or inactive, the first active
                // child list that has at least one usable row takes its place.
                if (avail == null || !avail.gameObject.activeInHierarchy)
                    avail = panel.GetComponentsInChildren(_tList, false).Cast<Component>().FirstOrDefault(c => Elements(c).Count > 0);
                if (avail != null) ItemList(cols[1], avail, TabName(tabHandler.m_tabs[active]), true);
            }
            // An empty card keeps the middle column filled when there is neither a list nor
            // features.
            if (avail == null && upgradeBtns == null) Raldavex.Card(cols[1], 1);

            Side(cols[2], panel, avail, upgradeBtns);
            Raldavex.EndFrame();
        }

        /// <summary>
        /// Gives the tag-stripped text of a TextMeshPro component, or null for any other component.
        /// </summary>
        private static string Txt(Component c)
        {
            var tm = c as TMP_Text;
            return tm != null ? Strip(tm.text) : null;
        }
        /// <summary>
        /// Drops everything from '&lt;' to the next '&gt;' and trims the result. For example,
        /// "&lt;color=red&gt;Iron&lt;/color&gt; " becomes "Iron". An unclosed '&lt;' drops the rest
        /// of the string, and null or empty input is returned unchanged.
        /// </summary>
        private static string Strip(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            foreach (var ch in s)
            {
                if (ch == '<') { inTag = true; continue; }
                if (ch == '>' && inTag) { inTag = false; continue; }
                if (!inTag) sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The tab's label is the first non-empty text under its button, inactive children
        /// included. If there is none, the button's object name is used. A tab with no button gives
        /// "".
        /// </summary>
        private static string TabName(TabHandler.Tab tab)
        {
            if (tab.m_button == null) return "";
            foreach (var tm in tab.m_button.GetComponentsInChildren<TMP_Text>(true))
            {
                var s = Strip(tm.text);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            return tab.m_button.name;
        }
        /// <summary>
        /// A tab counts as locked when its button carries the feature-status component and that
        /// component's locked container is active.
        /// </summary>
        private static bool Locked(TabHandler.Tab tab)
        {
            if (_tFeature == null || _lockedBox == null || tab.m_button == null) return false;
            var fs = tab.m_button.GetComponent(_tFeature);
            var box = fs != null ? _lockedBox.GetValue(fs) as Transform : null;
            return box != null && box.gameObject.activeSelf;
        }

        /// <summary>
        /// The lookup ignores case. Tabs looks up the button's object name first and then the
        /// displayed name, and falls back to a plain circle.
        /// </summary>
        private static readonly Dictionary<string, string> TabIcons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { {"Sacrifice","ph-fire"}, {"Convert","ph-arrows-clockwise"}, {"Enchant","ph-sparkle"},
          {"Augment","ph-magic-wand"}, {"Disenchant","ph-eraser"}, {"Rune","ph-diamond"},
          {"ConvertMaterials","ph-arrows-clockwise"}, {"Convert Materials","ph-arrows-clockwise"},
          {"Storage","ph-archive-box"}, {"Runes","ph-diamond"}, {"Upgrade","ph-arrow-fat-up"}, {"Helheim","ph-skull"} };

        /// <summary>
        /// Tabs whose buttons are inactive in the real window are skipped, so the list follows what
        /// the real window offers. Locked tabs are still drawn and clickable, and get a lock icon
        /// plus a tooltip.
        /// </summary>
        private static void Tabs(Rect r, TabHandler th, int active)
        {
            Raldavex.Card(r, 1);
            float x = r.x + 10f, w = r.width - 20f;
            float y = r.y + 14f;
            Raldavex.Label(new Rect(x + 4f, y, w, 16f), Raldavex.Kicker("Enchanting table"), 11, Raldavex.N500);
            y += 26f;
            for (int i = 0; i < th.m_tabs.Count; i++)
            {
                var t = th.m_tabs[i];
                if (t.m_button == null || !t.m_button.gameObject.activeSelf) continue;
                string name = TabName(t);
                bool sel = i == active, locked = Locked(t);
                var b = new Rect(x, y, w, 40f);
                if (sel) { Raldavex.Fill(b, Raldavex.A900, 20f); Raldavex.Ring(b, Raldavex.A700, 20f); }
                else if (Raldavex.Hover(b)) Raldavex.Fill(b, Raldavex.A(Raldavex.Accent, 0.1f), 20f);
                string icon;
                if (!TabIcons.TryGetValue(t.m_button.name, out icon) && !TabIcons.TryGetValue(name, out icon)) icon = "ph-circle";
                var col = sel ? Raldavex.A100 : (locked ? Raldavex.N600 : Raldavex.N300);
                Raldavex.Icon(new Rect(b.x + 12f, y, 18f, 40f), locked ? "ph-lock-simple" : icon, 16f, col);
                Raldavex.Label(new Rect(b.x + 40f, y, w - 46f, 40f), name, 14, col, sel ? W.Medium : W.Regular);
                if (locked) Raldavex.Tip(b, "Upgrade the table to unlock this");
                // Clicking the tab that is already selected does nothing. Any other click switches
                // the real tab handler, and the next frame picks up the change through
                // GetActiveTab.
                if (Raldavex.Click(b) && !sel) th.SetActiveTab(i, false, true);
                y += 44f;
            }
        }

        // lists / elements
        private static List<Component> Elements(Component list)
        {
            var res = new List<Component>();
            var box = _listContainer.GetValue(list) as Transform;
            if (box == null) return res;
            foreach (Transform t in box)
            {
                if (!t.gameObject.activeSelf) continue;
                var e = t.GetComponent(_tElem);
                if (e != null && _getItem.Invoke(e, null) != null) res.Add(e);
            }
            return res;
        }

        /// <summary>
        /// A row's chosen quantity, or 0 if the call fails.
        /// </summary>
        private static int Selected(Component e)
        {
            try { return (int)_selQty.Invoke(e, null); } catch { return 0; }
        }

        /// <summary>
        /// Draws a list as the main column. It has a title, then a toolbar mirroring the list's own
        /// filter, select-all and sort controls when those are active, then the scrolling rows.
        /// </summary>
        private static void ItemList(Rect r, Component list, string title, bool main)
        {
            Raldavex.Card(r, 1);
            float x = r.x + 16f, w = r.width - 32f, y = r.y + 14f;
            Raldavex.Label(new Rect(x, y, w, 24f), title, 18, Raldavex.Text, W.Medium);
            y += 32f;
            // When the fields are missing, readOnly defaults to false and multi defaults to true.
            bool readOnly = _readOnly != null && (bool)_readOnly.GetValue(list);
            bool multi = _multi == null || (bool)_multi.GetValue(list);

            var filterGo = _filter != null ? _filter.GetValue(list) as TMP_InputField : null;
            var selAll = _selectAll != null ? _selectAll.GetValue(list) as Toggle : null;
            var sortBy = _sortBy != null ? _sortBy.GetValue(list) as TMP_Dropdown : null;

            float bx = x;
            if (filterGo != null && filterGo.gameObject.activeInHierarchy)
            {
                float fw = Mathf.Min(260f, w * 0.5f);
                string f = Raldavex.Field(new Rect(bx, y, fw, 32f), "vo_el_filter", _filterText, 60, "Filter…");
                // Our text is copied into the real input field only when it changes, so the real
                // list does the filtering and Elements sees the filtered rows.
                if (f != _filterText) { _filterText = f; filterGo.text = f; }
                bx += fw + 10f;
            }
            // Select-all is offered only for editable multi-select lists. Flipping isOn on the
            // real toggle lets the real list apply it.
            if (selAll != null && selAll.gameObject.activeInHierarchy && multi && !readOnly)
            {
                var c = new Rect(bx, y + 4f, 24f, 24f);
                Raldavex.Fill(c, selAll.isOn ? Raldavex.A800 : Raldavex.N900, 6f); Raldavex.Ring(c, selAll.isOn ? Raldavex.Accent : Raldavex.N700, 6f);
                if (selAll.isOn) Raldavex.Icon(c, "ph-check", 14, Raldavex.A100);
                Raldavex.Label(new Rect(c.xMax + 8f, y, 90f, 32f), "Select all", 13, Raldavex.N300);
                if (Raldavex.Click(new Rect(c.x, y, 120f, 32f))) selAll.isOn = !selAll.isOn;
                bx += 130f;
            }
            if (sortBy != null && sortBy.gameObject.activeInHierarchy && sortBy.options.Count > 0)
            {
                // The current option index is clamped, so an out-of-range value still shows a
                // label.
                string cur = Strip(sortBy.options[Mathf.Clamp(sortBy.value, 0, sortBy.options.Count - 1)].text);
                float bw = Mathf.Min(180f, (x + w) - bx);
                if (Raldavex.Button(new Rect(x + w - bw, y, bw, 32f), "Sort · " + cur, Btn.Ghost, "ph-sort-ascending",
                    false, Raldavex.N300, 12, 16f))
                    sortBy.value = (sortBy.value + 1) % sortBy.options.Count;
            }
            y += 42f;
            // The empty-state text depends on whether the list is read-only.
            DrawElements(new Rect(r.x + 8f, y, r.width - 16f, r.yMax - 12f - y), Elements(list), readOnly, multi, ref _scrollList,
                readOnly ? "Nothing here" : "No items for this right now");
        }

        /// <summary>Item rows with quantity steppers.</summary>
        private static void DrawElements(Rect view, List<Component> elems, bool readOnly, bool multi, ref Vector2 scroll, string empty)
        {
            float th = elems.Count * 54f;
            scroll = Raldavex.BeginScroll(view, scroll, th);
            if (elems.Count == 0) Raldavex.Label(new Rect(8, 4, view.width - 16, 30), empty, 13, Raldavex.N500);
            float y = 0f;
            foreach (var e in elems)
            {
                var item = _getItem.Invoke(e, null) as ItemDrop.ItemData;
                int sel = Selected(e);
                bool picked = !readOnly && sel > 0;
                var row = new Rect(0, y, view.width - 8f, 50f);
                var look = ModCompat.Look(item);
                if (picked) { Raldavex.Fill(row, Raldavex.A900, 8); Raldavex.Ring(row, Raldavex.A700, 8); }
                else if (!readOnly && Raldavex.Hover(row)) Raldavex.Fill(row, Raldavex.N900, 8);
                var icon = new Rect(row.x + 6, row.y + 5, 40f, 40f);
                Raldavex.Fill(icon, Raldavex.SlotBg, 4);
                if (look != null) { Raldavex.Fill(icon, Raldavex.A(look.Color, 0.12f), 4); Raldavex.Ring(icon, Raldavex.A(look.Color, 0.8f), 4); }
                Raldavex.Sprite(new Rect(icon.x + 6, icon.y + 6, 28f, 28f), item.GetIcon());
                var nameTx = _itemName != null ? _itemName.GetValue(e) as TMP_Text : null;
                string nm = nameTx != null ? Strip(nameTx.text) : RaldavexInventory.Loc(item.m_shared.m_name);
                var totTx = _itemTotal != null ? _itemTotal.GetValue(e) as TMP_Text : null;
                // The real total label is used when it is active. Otherwise stacks above 1 show as
                // "×n". For example, a stack of 12 shows "×12".
                string tot = totTx != null && totTx.gameObject.activeInHierarchy ? Strip(totTx.text) : (item.m_stack > 1 ? "×" + item.m_stack : "");
                // A picked row gets its selected amount in front of the total. For example, 3
                // selected with "/ 20" shows "3 / 20". Stackable items in multi-select lists get
                // the same prefix.
                if (picked && (tot ?? "").StartsWith("/")) tot = sel + " " + tot;
                else if (picked && multi && item.m_shared.m_maxStackSize > 1) tot = sel + " " + tot;
                float totW = Raldavex.Measure(tot ?? "", 13, W.SemiBold).x + 8f;

                // Steppers appear only on picked items that can stack, and only when the up-button
                // field was found. Their width is taken out of the name's width.
                bool stepper = picked && item.m_shared.m_maxStackSize > 1 && _upBtn != null;
                float stepW = stepper ? 60f : 0f;
                Raldavex.Label(new Rect(icon.xMax + 12f, row.y, row.width - 70f - totW - stepW, 50f),
                    Raldavex.ClampLines(nm, 14f, row.width - 70f - totW - stepW, 1, W.Regular), 14, look != null ? look.Color : Raldavex.Text, W.Medium);
                Raldavex.Label(new Rect(row.x, row.y, row.width - 10f - stepW, 50f), tot, 13, picked ? Raldavex.A300 : Raldavex.N400,
                    W.SemiBold, TextAnchor.MiddleRight);
                if (stepper)
                {
                    var dn = _downBtn.GetValue(e) as Button;
                    var up = _upBtn.GetValue(e) as Button;
                    var dr = new Rect(row.xMax - 58, row.y + 12, 26f, 26f);
                    var ur = new Rect(row.xMax - 30, row.y + 12, 26f, 26f);
                    // Each stepper clicks the real quantity button. It is drawn disabled when that
                    // button is missing or not interactable.
                    if (Raldavex.IconButton(dr, "ph-minus", dn == null || !dn.interactable, "Fewer")) if (dn != null) dn.onClick.Invoke();
                    if (Raldavex.IconButton(ur, "ph-plus", up == null || !up.interactable, "More")) if (up != null) up.onClick.Invoke();
                    // The row is narrowed before the whole-row click check, so a click on a
                    // stepper does not also toggle the row.
                    row.width -= stepW;
                }
                // A row click fires the element's own main button, but only when that button is
                // interactable.
                if (Raldavex.Click(row)) { var b = _elemMain.GetValue(e) as Button; if (b != null && b.interactable) b.onClick.Invoke(); }
                y += 54f;
            }
            Raldavex.EndScroll(view, scroll, th);
        }

        // right side – everything else on the page (cost headers, toggles, the pay button)
        private static void Collect(Transform t, Component skipList, Button main, List<Part> parts,
            HashSet<Transform> skip = null)
        {
            if (!t.gameObject.activeInHierarchy) return;
            // The list already drawn in the middle column, feature rows and loose item rows are
            // skipped along with everything under them.
            if (skipList != null && t == skipList.transform) return;          // the list we drew ourselves
            if (skip != null && skip.Contains(t)) return;                     // features already drawn on this page
            if (_tElem != null && t.GetComponent(_tElem) != null) return;     // loose item rows
            if (t.name == "GamepadHints" || t.name == "GamepadHint") return;

            var list = t.GetComponent(_tList);
            if (list != null) { parts.Add(new Part { Kind = PartKind.List, C = list }); return; }

            var tog = t.GetComponent<Toggle>();
            // Toggles and buttons with no visible label are dropped, since there would be nothing
            // to draw for them.
            if (tog != null) { if (ChildText(tog) != null) parts.Add(new Part { Kind = PartKind.Toggle, C = tog }); return; }

            var dd = t.GetComponent<TMP_Dropdown>();
            if (dd != null) { parts.Add(new Part { Kind = PartKind.Dropdown, C = dd }); return; }

            var b = t.GetComponent<Button>();
            // The panel's main button is left out here, because Side draws it separately at the
            // bottom.
            if (b != null) { if (b != main && ChildText(b) != null) parts.Add(new Part { Kind = PartKind.Button, C = b }); return; }

            if (t.GetComponent<TMP_InputField>() != null) return; // input fields are left out here
            var cg = t.GetComponent<CanvasGroup>();
            // A nearly transparent CanvasGroup hides its whole subtree, and that subtree is pruned
            // here.
            if (cg != null && cg.alpha < 0.05f) return;

            var tm = t.GetComponent<TMP_Text>();
            if (tm != null && tm.enabled && !string.IsNullOrEmpty(Strip(tm.text)))
                parts.Add(new Part { Kind = PartKind.Text, C = tm });

            foreach (Transform child in t)
                Collect(child, skipList, main, parts, skip);
        }

        /// <summary>
        /// Gives the first non-empty tag-stripped text among active descendants, or null.
        /// </summary>
        private static string ChildText(Component c)
        {
            foreach (var tm in c.GetComponentsInChildren<TMP_Text>(false))
            {
                var s = Strip(tm.text);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            return null;
        }

        /// <summary>
        /// Maps the real text's colour onto a theme colour, checking the cases in order. For
        /// example, (1, 0.2, 0.2) is reddish and gives Danger, while (0.9, 0.6, 0.2) fails the red
        /// test and matches the amber one. Blue and green get fixed tints, and anything else gives
        /// N300.
        /// </summary>
        private static Color TextColor(TMP_Text tm)
        {
            var c = tm.color;
            if (c.r > 0.8f && c.g < 0.4f && c.b < 0.4f) return Raldavex.Danger;
            if (c.r > 0.75f && c.g > 0.45f && c.b < 0.45f) return Raldavex.A300;
            if (c.b > 0.7f && c.r < 0.4f) return new Color(0.55f, 0.78f, 0.95f);
            if (c.g > 0.6f && c.r < 0.5f) return new Color(0.6f, 0.85f, 0.6f);
            return Raldavex.N300;
        }

        /// <summary>
        /// Draws the upgrade page's feature buttons as rows with a name, an optional icon, and
        /// either "Locked" or a level. The fields and methods resolved on the list-element type are
        /// read on these components too.
        /// </summary>
        private static void Features(Rect r, IList feats, string title)
        {
            Raldavex.Card(r, 1);
            float x = r.x + 16f, w = r.width - 32f, y = r.y + 14f;
            Raldavex.Label(new Rect(x, y, w, 24f), title, 18, Raldavex.Text, W.Medium);
            y += 36f;
            foreach (Component f in feats)
            {
                if (f == null || !f.gameObject.activeSelf) continue;
                var nameTx = _itemName != null ? _itemName.GetValue(f) as TMP_Text : null;
                string nm = nameTx != null ? Strip(nameTx.text) : f.name;
                bool sel = _isSelected != null && (bool)_isSelected.Invoke(f, null);
                var row = new Rect(x, y, w, 48f);
                if (sel) { Raldavex.Fill(row, Raldavex.A900, 8); Raldavex.Ring(row, Raldavex.A700, 8); }
                else if (Raldavex.Hover(row)) Raldavex.Fill(row, Raldavex.N900, 8);
                var icon = f.GetComponentsInChildren<Image>(true).FirstOrDefault(im => im.name == "Icon" || im.name == "ItemIcon");
                if (icon != null && icon.sprite != null) Raldavex.Sprite(new Rect(row.x + 10, row.y + 10, 28f, 28f), icon.sprite);
                Raldavex.Label(new Rect(row.x + 48, row.y, w - 150, 48f), nm, 14, sel ? Raldavex.A100 : Raldavex.Text, W.Medium);
                // tier = how many stars are shown
                var lockp = _tFeature != null ? f.GetComponentInChildren(_tFeature, true) : null;
                var lockBox = lockp != null && _lockedBox != null ? _lockedBox.GetValue(lockp) as Transform : null;
                bool locked = lockBox != null && lockBox.gameObject.activeSelf;
                // The level is the count of active images whose names start with "Star". Three
                // visible stars give "Level 3".
                int tier = f.GetComponentsInChildren<Image>(false).Count(im => im.name.StartsWith("Star"));
                Raldavex.Label(new Rect(row.x, row.y, row.width - 12f, 48f), locked ? "Locked" : "Level " + Math.Max(0, tier),
                    12, locked ? Raldavex.N500 : Raldavex.A300, W.SemiBold, TextAnchor.MiddleRight);
                if (Raldavex.Click(row)) { var b = _elemMain.GetValue(f) as Button; if (b != null && b.interactable) b.onClick.Invoke(); }
                y += 52f;
            }
        }

        /// <summary>
        /// Draws the side column: the page's remaining controls in a scroll area, with the panel's
        /// main button pinned underneath.
        /// </summary>
        private static void Side(Rect r, Component panel, Component mainList, IList feats = null)
        {
            Raldavex.Card(r, 2);
            var main = _mainBtn.GetValue(panel) as Button;
            // What is on this page, in game order, with the lists (and their labels) moved right after the first text.
            var parts = new List<Part>();
            var skip = new HashSet<Transform>();
            // Feature transforms go into the skip set, so controls already drawn in the middle
            // column are not drawn twice.
            if (feats != null) foreach (Component f in feats) if (f != null) skip.Add(f.transform);
            foreach (Transform t in panel.transform) Collect(t, mainList, main, parts, skip);

            // Lists with no rows are dropped when they are read-only, or when read-only cannot be
            // checked. Empty editable lists stay.
            parts.RemoveAll(pt => pt.Kind == PartKind.List &&
                Elements(pt.C).Count == 0 && (_readOnly == null || (bool)_readOnly.GetValue(pt.C)));

            // Lists are pulled into a tail, each preceded by its label. That label is either a
            // text part ending in ":" directly before an unlabelled list, or a synthetic heading
            // from ListLabel. The tail is then inserted after the first remaining text. For
            // example, [Title, "Cost:", List, Toggle] becomes [Title, "Cost:", List, Toggle], and
            // [Title, Toggle, costList] becomes [Title, Heading, costList, Toggle].
            var ordered = new List<Part>();
            var tail = new List<Part>();
            for (int i = 0; i < parts.Count; i++)
            {
                var pt = parts[i];
                if (pt.Kind != PartKind.List) continue;
                var prev = ListLabel(pt.C) == null && i > 0 && parts[i - 1].Kind == PartKind.Text
                    && Strip(((TMP_Text)parts[i - 1].C).text).EndsWith(":") ? parts[i - 1] : null;
                if (prev != null && !tail.Contains(prev)) tail.Add(prev);
                else if (ListLabel(pt.C) != null) tail.Add(new Part { Kind = PartKind.Heading, C = pt.C });
                tail.Add(pt);
            }
            var rest = parts.Where(pt => !tail.Contains(pt)).ToList();
            int ti = rest.FindIndex(pt => pt.Kind == PartKind.Text);
            if (ti >= 0)
            {
                ordered.AddRange(rest.Take(ti + 1));
                ordered.AddRange(tail);
                ordered.AddRange(rest.Skip(ti + 1));
            }
            else { ordered.AddRange(tail); ordered.AddRange(rest); }
            parts = ordered;

            // The bottom 16 + 44 + 14 units are kept for the main button, its progress bar and a
            // gap, so the scroll area ends above them.
            float x = r.x + 16f, w = r.width - 32f, btnY = r.yMax - 16f - 44f - 14f;
            var area = new Rect(r.x + 8f, r.y + 12f, r.width - 16f, btnY - r.y - 12f);
            float inner = area.width - 16f;
            float th = 0f;
            // The content height must be worked out with the same PartHeight and 8-unit gap that
            // the drawing loop uses, or scrolling would clip or overshoot.
            foreach (var pt in parts) th += PartHeight(pt, inner) + 8f;
            _scrollSide = Raldavex.BeginScroll(area, _scrollSide, th);
            float y = 0f;
            foreach (var pt in parts)
            {
                float ph = PartHeight(pt, inner);
                var row = new Rect(8f, y, inner, ph);
                switch (pt.Kind)
                {
                    case PartKind.Text:
                        var tm = (TMP_Text)pt.C;
                        string s = Strip(tm.text);
                        // Real text at a font size of 24 or more is treated as a heading.
                        // PartHeight uses the same test, so the measured and drawn heights agree.
                        bool head = tm.fontSize >= 24f;
                        Raldavex.Label(row, s, head ? 18 : 13, TextColor(tm), head ? W.Medium : W.Regular, TextAnchor.UpperLeft, true);
                        break;
                    case PartKind.Toggle:
                        var tog = (Toggle)pt.C;
                        string lab = ChildText(tog) ?? tog.name;
                        bool dis = !tog.interactable;
                        if (tog.isOn) { Raldavex.Fill(row, Raldavex.A900, 18f); Raldavex.Ring(row, Raldavex.A700, 18f); }
                        else { Raldavex.Fill(row, Raldavex.A(Raldavex.N900, 0.6f), 18f); Raldavex.Ring(row, Raldavex.N800, 18f); }
                        Raldavex.Icon(new Rect(row.x + 12f, row.y, 18f, row.height), tog.isOn ? "ph-check-circle" : "ph-circle", 16,
                            tog.isOn ? Raldavex.Accent : Raldavex.N500);
                        Raldavex.Label(new Rect(row.x + 38f, row.y, row.width - 46f, row.height), lab, 14, Raldavex.A(tog.isOn ? Raldavex.A100 : Raldavex.N300, dis ? 0.5f : 1f), W.Medium);
                        // In a toggle group that forbids switching off, a click can only turn a
                        // toggle on. Elsewhere it flips. Disabled toggles ignore clicks.
                        if (!dis && Raldavex.Click(row)) tog.isOn = tog.group != null && !tog.group.allowSwitchOff ? true : !tog.isOn;
                        break;
                    case PartKind.Dropdown:
                        var dd = (TMP_Dropdown)pt.C;
                        string cur = dd.options.Count > 0 ? Strip(dd.options[Mathf.Clamp(dd.value, 0, dd.options.Count - 1)].text) : "";
                        Raldavex.Fill(row, Raldavex.A(Raldavex.Bg, 0.7f), 18f); Raldavex.Ring(row, Raldavex.A(Raldavex.N700, 0.6f), 18f);
                        var dl = new Rect(row.x + 4f, row.y + 4f, 28f, 28f);
                        var dri = new Rect(row.xMax - 32f, row.y + 4f, 28f, 28f);
                        Raldavex.Icon(dl, "ph-caret-left", 13f, Raldavex.N300); Raldavex.Icon(dri, "ph-caret-right", 13f, Raldavex.N300);
                        Raldavex.Label(new Rect(row.x + 34f, row.y, row.width - 68f, row.height), cur, 13, Raldavex.Text, W.Medium, TextAnchor.MiddleCenter);
                        if (dd.interactable && dd.options.Count > 0)
                        {
                            // The arrows step through the real dropdown's options and wrap both
                            // ways. With 4 options, going left from 0 gives 3.
                            if (Raldavex.Click(dl)) dd.value = (dd.value - 1 + dd.options.Count) % dd.options.Count;
                            if (Raldavex.Click(dri)) dd.value = (dd.value + 1) % dd.options.Count;
                        }
                        break;
                    case PartKind.Heading:
                        Raldavex.Label(row, Raldavex.Kicker(ListLabel(pt.C)), 11, Raldavex.N500);
                        break;
                    case PartKind.Button:
                        var b = (Button)pt.C;
                        string bl = ChildText(b);
                        if (Raldavex.Button(row, bl ?? "", Btn.Secondary, null, !b.interactable, null, 13, 16f))
                            b.onClick.Invoke();
                        break;
                    case PartKind.List:
                        var elems = Elements(pt.C);
                        // Unlike ItemList, a missing read-only field makes side lists read-only
                        // here.
                        bool ro = _readOnly == null || (bool)_readOnly.GetValue(pt.C);
                        bool multi = _multi == null || (bool)_multi.GetValue(pt.C);
                        Raldavex.Fill(row, Raldavex.A(Raldavex.N900, 0.45f), 8);
                        DrawElementsFlat(row, elems, ro, multi);
                        break;
                }
                y += ph + 8f;
            }
            Raldavex.EndScroll(area, _scrollSide, th);

            // The main button is shown only while the real one is active in the hierarchy. Its
            // label comes from the panel's button label, then the button's own text, then "Go".
            if (main != null && main.gameObject.activeInHierarchy)
            {
                var lab = _btnLabel != null ? _btnLabel.GetValue(panel) as TMP_Text : null;
                string bl = lab != null ? Strip(lab.text) : (ChildText(main) ?? "Go");
                bool prog = _inProgress != null && (bool)_inProgress.GetValue(panel);
                var br = new Rect(x, r.yMax - 16f - 44f, w, 44f);
                // While an action is in progress, a bar fills as the countdown falls. For example,
                // a countdown of 0.2 gives 1 − 0.2/0.8 = 0.75. The button then switches to the
                // secondary style with a cross icon, and a click still goes to the real button.
                if (prog && _countdown != null)
                {
                    float c = (float)_countdown.GetValue(panel);
                    Raldavex.Bar(new Rect(x, br.y - 10f, w, 4f), Mathf.Clamp01(1f - c / 0.8f), Raldavex.Accent);
                }
                if (Raldavex.Button(br, bl, prog ? Btn.Secondary : Btn.Primary, prog ? "ph-x" : "ph-sparkle",
                    !main.interactable, null, 15, 8f))
                    main.onClick.Invoke();
            }
        }

        /// <summary>
        /// A compact row list for the side column. Rows are 38 high on a 42 stride with 4 units of
        /// top padding, which matches the height PartHeight reserves for lists. An empty list shows
        /// a dash.
        /// </summary>
        private static void DrawElementsFlat(Rect r, List<Component> elems, bool readOnly, bool multi)
        {
            if (elems.Count == 0)
            { Raldavex.Label(new Rect(r.x + 10f, r.y, r.width - 20f, 34f), "—", 13, Raldavex.N600); return; }
            float y = r.y + 4f;
            foreach (var e in elems)
            {
                var item = _getItem.Invoke(e, null) as ItemDrop.ItemData;
                var look = ModCompat.Look(item);
                var nameTx = _itemName != null ? _itemName.GetValue(e) as TMP_Text : null;
                string nm = nameTx != null ? Strip(nameTx.text) : RaldavexInventory.Loc(item.m_shared.m_name);
                var totTx = _itemTotal != null ? _itemTotal.GetValue(e) as TMP_Text : null;
                string tot = totTx != null && totTx.gameObject.activeInHierarchy ? Strip(totTx.text)
                    : (item.m_stack > 1 ? "×" + item.m_stack : "");
                int sel = Selected(e);
                // a plain required amount is shown as have / need, in red when short
                bool shortOf = false;
                // In a read-only list, a total that is exactly the stack count is treated as a
                // requirement and replaced with what the player carries. For example, needing 5
                // and carrying 3 gives "3 / 5" in the danger colour.
                if (readOnly && Player.m_localPlayer != null && item.m_stack > 0 && (tot ?? "").Trim() == item.m_stack.ToString())
                {
                    int have = Player.m_localPlayer.GetInventory().CountItems(item.m_shared.m_name);
                    tot = have + " / " + item.m_stack; shortOf = have < item.m_stack;
                }
                var row = new Rect(r.x + 4f, y, r.width - 8f, 38f);
                if (!readOnly && sel > 0) { Raldavex.Fill(row, Raldavex.A900, 4); Raldavex.Ring(row, Raldavex.A700, 4); }
                Raldavex.Sprite(new Rect(row.x + 6, row.y + 5, 28f, 28f), item.GetIcon());
                Raldavex.Label(new Rect(row.x + 42f, row.y, row.width - 110f, 38f), Raldavex.ClampLines(nm, 13f, row.width - 110f, 1, W.Regular),
                    13, look != null ? look.Color : Raldavex.N200);
                Raldavex.Label(new Rect(row.x, row.y, row.width - 8f, 38f), tot, 13, shortOf ? Raldavex.Danger : Raldavex.A300,
                    W.SemiBold, TextAnchor.MiddleRight);
                // Only editable lists pass clicks through to the element's interactable main
                // button.
                if (!readOnly && Raldavex.Click(row))
                {
                    var b = _elemMain.GetValue(e) as Button;
                    if (b != null && b.interactable) b.onClick.Invoke();
                }
                y += 42f;
            }
        }

        /// <summary>
        /// Infers a heading from the list object's name, ignoring case. Names containing "cost"
        /// give "Cost", names containing "product" or "result" give "You get", and any other name
        /// gives null.
        /// </summary>
        private static string ListLabel(Component list)
        {
            string n = list.name.ToLowerInvariant();
            if (n.Contains("cost")) return "Cost";
            if (n.Contains("product") || n.Contains("result")) return "You get";
            return null;
        }

        /// <summary>
        /// Each part is one control collected from the panel. Kind decides which component type C
        /// is cast to when measuring and drawing.
        /// </summary>
        private class Part { public PartKind Kind; public Component C; }
        private enum PartKind { Text, Toggle, Dropdown, List, Button, Heading }
        /// <summary>
        /// The height each part takes in the side column. This must stay in step with the layout in
        /// Side and DrawElementsFlat. Text is wrapped and at least 18 high. A list takes 42 per row
        /// plus 8, and never less than 42.
        /// </summary>
        private static float PartHeight(Part pt, float w)
        {
            switch (pt.Kind)
            {
                case PartKind.Text:
                    var tm = (TMP_Text)pt.C; bool head = tm.fontSize >= 24f;
                    return Mathf.Max(18f, Raldavex.WrapHeight(Strip(tm.text), head ? 18 : 13, w, head ? W.Medium : W.Regular, 1.5f));
                case PartKind.Toggle:
                case PartKind.Dropdown:
                    return 36f;
                case PartKind.Heading:
                    return 16f;
                case PartKind.Button:
                    return 34f;
                case PartKind.List:
                    return Mathf.Max(42f, Elements(pt.C).Count * 42f + 8f);
                default:
                    return 20f;
            }
        }
    }
}
