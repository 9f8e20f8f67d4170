/*
 * Replaces the large-map screen with an OnGUI layout while the map is in large mode. AfterMinimap
 * runs after the game's minimap update: it enters or leaves the covered state, then moves the map
 * image, pin roots and marker groups onto the square that Draw measured in the previous OnGUI
 * pass. Enter hides everything under the large root except the kept transforms and records what it
 * changed, and Leave undoes those records and restores each saved layout. Draw paints the dimmed
 * surround, header tabs, zoom buttons, help line and a side column of pin buttons, visibility
 * chips, a position toggle and a sorted pin list. Private Minimap members are reached through
 * reflection, with failures turned into defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using GalbeBex.Guilds;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.UI
{
    /// <summary>
    /// The owner's game map.
    ///
    /// While the large map is open, this takes the screen. The map becomes a square
    /// as large as the window allows, with a slim legend column beside it. The rest
    /// of the vanilla large-map board is hidden rather than left behind as a panel
    /// with nothing on it.
    ///
    /// All drawing happens in OnGUI. After the game updates the minimap, the map
    /// image, the pin roots and the marker groups are laid over the square drawn in
    /// the previous frame. When the map closes, the saved anchors are restored.
    /// </summary>
    public static class RaldavexMap
    {
        /// <summary>
        /// Handles to private Minimap members; when one is null or the member is missing, the call
        /// on it throws inside the try blocks below and the caller gets a default instead.
        /// </summary>
        static readonly FieldInfo F_pins = AccessTools.Field(typeof(Minimap), "m_pins");
        static readonly FieldInfo F_visible = AccessTools.Field(typeof(Minimap), "m_visibleIconTypes");
        static readonly FieldInfo F_nameInput = AccessTools.Field(typeof(Minimap), "m_nameInput");
        static readonly FieldInfo F_selType = AccessTools.Field(typeof(Minimap), "m_selectedType");
        static readonly MethodInfo M_sprite = AccessTools.Method(typeof(Minimap), "GetSprite");
        /// <summary>
        /// Sprite cache per pin type; a null result is stored but looked up again next time, since
        /// the cache hit requires a non-null sprite.
        /// </summary>
        static readonly Dictionary<Minimap.PinType, Sprite> _sprites = new Dictionary<Minimap.PinType, Sprite>();

        /// <summary>
        /// Layout of each RectTransform that Place has moved, recorded only on first placement so
        /// per-frame placement never overwrites the game's values; Leave replays and clears it.
        /// </summary>
        static readonly Dictionary<RectTransform, Saved> _saved = new Dictionary<RectTransform, Saved>();
        /// <summary>
        /// Only graphics that were enabled when switched off are added, so Leave re-enables exactly
        /// those.
        /// </summary>
        static readonly List<Graphic> _disabledGraphics = new List<Graphic>();
        /// <summary>
        /// Objects hidden through RaldavexHud.SetHidden in HideRec, shown again by Leave.
        /// </summary>
        static readonly List<GameObject> _hidden = new List<GameObject>();
        static readonly FieldInfo F_pinUpdate = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

        class Saved
        {
            public Vector2 AMin, AMax, Pivot, Pos, Size;
        }

        /// <summary>
        /// Set by Enter and cleared by Leave; Draw does nothing until it is set, so the first
        /// covered OnGUI pass may come before the game layers are arranged.
        /// </summary>
        static bool _active;
        static Rect _mapPx;                            // the map square, in OnGUI pixels
        /// <summary>
        /// Pin list scroll offset, kept across frames.
        /// </summary>
        static Vector2 _listScroll;
        /// <summary>
        /// Pin last clicked in the list, compared by reference to highlight its row.
        /// </summary>
        static Minimap.PinData _selPin;

        static Minimap M { get { return Minimap.instance; } }

        /// <summary>
        /// Returns the minimap's own list object from the field, so callers read the game's live
        /// pins; a failed or non-list read gives an empty list.
        /// </summary>
        static List<Minimap.PinData> Pins()
        {
            try { return F_pins.GetValue(M) as List<Minimap.PinData> ?? new List<Minimap.PinData>(); }
            catch { return new List<Minimap.PinData>(); }
        }

        static bool TypeVisible(Minimap.PinType t)
        {
            try
            {
                var vis = F_visible.GetValue(M) as bool[];
                int i = (int)t;
                // A missing array or an index beyond its end counts as visible; for example type
                // index 20 against a 15-entry array returns true.
                return vis == null || i >= vis.Length || vis[i];
            }
            catch { return true; }
        }

        static Minimap.PinType SelectedType
        {
            // Any reflection failure falls back to the enum's zero value.
            get { try { return (Minimap.PinType)F_selType.GetValue(M); } catch { return 0; } }
        }

        /// <summary>
        /// Fetches through the game's GetSprite on a cache miss and stores the result.
        /// </summary>
        static Sprite SpriteOf(Minimap.PinType t)
        {
            Sprite s;
            if (_sprites.TryGetValue(t, out s) && s != null) return s;
            try { s = M_sprite.Invoke(M, new object[] { t }) as Sprite; } catch { s = null; }
            _sprites[t] = s;
            return s;
        }

        /// <summary>True when this OnGUI frame should be ours. See Journal.Covering.</summary>
        public static bool Covering()
        {
            // All conditions must hold; an open guild window or menu takes the frame even while
            // the map is large.
            return RaldavexInventory.Enabled
                && Player.m_localPlayer != null
                && M != null
                && M.m_mode == Minimap.MapMode.Large
                && !GuildWindow.Visible
                && !Menu.IsVisible();
        }

        /// <summary>
        /// The transforms the vanilla map UI is allowed to keep: the map image, the
        /// pin roots, the markers, the gamepad crosshair and the group that holds
        /// the pin name input.
        ///
        /// Everything else under the large root is hidden.
        /// </summary>
        static List<Transform> Keepers()
        {
            // The add helper accepts a Component or a GameObject, takes its transform and skips
            // nulls and duplicates.
            var a = M;
            var keep = new List<Transform>();
            System.Action<object> add = o =>
            {
                var c = o as Component;
                var g = o as GameObject;
                Transform tr = c != null ? c.transform : g != null ? g.transform : null;
                if (tr != null && !keep.Contains(tr)) keep.Add(tr);
            };

            add(a.m_mapImageLarge);
            add(a.m_pinRootLarge);
            add(a.m_pinNameRootLarge);
            add(a.m_largeMarker);
            add(a.m_largeShipMarker);
            add(a.m_windMarker);
            add(a.m_gamepadCrosshair);
            // If the field handle is null, nothing is added here, so the name input is hidden
            // along with the rest.
            var fullTab = F_nameInput != null ? F_nameInput.GetValue(a) as Component : null;
            if (fullTab != null)
            {
                var t = fullTab.transform;
                // Keep the name input's parent group, unless that parent is the large root itself.
                add(t.parent != null && t.parent != a.m_largeRoot.transform ? t.parent : t);
            }
            return keep;
        }

        /// <summary>
        /// Walks parents upward; t itself counts as under root.
        /// </summary>
        static bool IsUnder(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
                if (t == root) return true;
            return false;
        }

        /// <summary>
        /// Only kept transforms that really sit under the large root matter. Their intermediate
        /// parents are collected so HideRec walks into them instead of hiding them whole, because
        /// hiding a parent would also hide the kept child.
        /// </summary>
        static void Enter()
        {
            var minimap = M;
            if (minimap == null || minimap.m_largeRoot == null) return;
            var root = minimap.m_largeRoot.transform;

            var live = Keepers().Where(t => IsUnder(t, root)).ToList();
            var ancestors = new HashSet<Transform>();
            foreach (var t in live)
                for (var p = t.parent; p != null && p != root; p = p.parent) ancestors.Add(p);
            HideRec(root, new HashSet<Transform>(live), ancestors);

            // The root's own backdrop graphic is switched off too.
            var g = root.GetComponent<Graphic>();
            if (g != null && g.enabled) { g.enabled = false; _disabledGraphics.Add(g); }
            // Marks the covered state so Draw starts painting and AfterMinimap calls Leave once
            // covering ends.
            _active = true;
        }

        /// <summary>
        /// For each child: a kept one is left untouched with its whole subtree; an ancestor of a
        /// kept one loses its own graphic and is searched further; anything else is hidden whole.
        /// Example: root holds Board, Board holds MapImage and Legend; Board's graphic goes off,
        /// Legend is hidden, MapImage stays.
        /// </summary>
        static void HideRec(Transform node, HashSet<Transform> keep, HashSet<Transform> ancestors)
        {
            for (int i = 0; i < node.childCount; i++)
            {
                var c = node.GetChild(i);
                if (keep.Contains(c)) continue;
                if (ancestors.Contains(c))
                {
                    // Boards between root and a kept group: only their own graphic goes off.
                    var g = c.GetComponent<Graphic>();
                    if (g != null && g.enabled) { g.enabled = false; _disabledGraphics.Add(g); }
                    HideRec(c, keep, ancestors);
                }
                else
                {
                    RaldavexHud.SetHidden(c.gameObject, true);
                    _hidden.Add(c.gameObject);
                }
            }
        }

        static void Leave()
        {
            // Null checks skip objects destroyed while the map was covered.
            foreach (var g in _disabledGraphics) if (g != null) g.enabled = true;
            _disabledGraphics.Clear();
            foreach (var go in _hidden) if (go != null) RaldavexHud.SetHidden(go, false);
            _hidden.Clear();

            // Hand the game back exactly the anchors it laid out.
            foreach (var kv in _saved)
            {
                // Anchors and pivot are restored before size and position, since anchoredPosition
                // is measured against them.
                var rt = kv.Key;
                if (rt == null) continue;
                rt.anchorMin = kv.Value.AMin;
                rt.anchorMax = kv.Value.AMax;
                rt.pivot = kv.Value.Pivot;
                rt.sizeDelta = kv.Value.Size;
                rt.anchoredPosition = kv.Value.Pos;
            }
            _saved.Clear();
            // Cleared last, so the next covered frame runs Enter again from scratch.
            _active = false;
        }

        /// <summary>
        /// Put 'rt' over an OnGUI rect, anchored at a single point in the parent's
        /// lower-left corner. The original anchors are saved the first time.
        /// Returns whether the size or position changed.
        /// </summary>
        static bool Place(RectTransform rt, Rect px)
        {
            // The layout is recorded before the parent type check, so a transform whose parent is
            // not a RectTransform still gets an entry that Leave restores unchanged.
            if (rt == null || rt.parent == null) return false;
            if (!_saved.ContainsKey(rt))
                _saved[rt] = new Saved { AMin = rt.anchorMin, AMax = rt.anchorMax,
                    Pivot = rt.pivot, Pos = rt.anchoredPosition, Size = rt.sizeDelta };
            var parent = rt.parent as RectTransform;
            if (parent == null) return false;

            // OnGUI y grows downward from the top while screen y grows upward, so the rect's
            // bottom edge becomes Screen.height - yMax. With a 1080 screen and a rect at y 50,
            // height 800, the corners are screen y 230 and 1030.
            var c0 = parent.InverseTransformPoint(new Vector3(px.x, Screen.height - px.yMax, 0));
            var c1 = parent.InverseTransformPoint(new Vector3(px.xMax, Screen.height - px.y, 0));
            // The parent's rect in local units; its minimum corner is where the single anchor
            // sits.
            var pr = parent.rect;
            var size = new Vector2(c1.x - c0.x, c1.y - c0.y);
            var anchor = new Vector2(0f, 0f);
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            var bl = new Vector2(pr.xMin, pr.yMin);
            // The anchored position runs from the lower-left anchor to the pivot: the bottom-left
            // corner relative to the parent's minimum, plus the pivot's share of the size. With c0
            // (-400,-300), parent minimum (-960,-540), pivot (0.5,0.5) and size 800x800, it is
            // (560,240) + (400,400) = (960,640).
            var anchoredPos = new Vector2(c0.x, c0.y) - bl + Vector2.Scale(rt.pivot, size);
            // Assigning an identical value is a retained dirty flag, not a no-op.
            bool changed = false;
            // A squared difference over 0.25 means more than half a unit of movement; smaller
            // drift is left alone so nothing is written each frame.
            if ((rt.sizeDelta - size).sqrMagnitude > 0.25f) { rt.sizeDelta = size; changed = true; }
            if ((rt.anchoredPosition - anchoredPos).sqrMagnitude > 0.25f)
            { rt.anchoredPosition = anchoredPos; changed = true; }
            return changed;
        }

        /// <summary>
        /// Lay the map image, the pin roots and the marker groups over the OnGUI
        /// square. Pin roots that already sit under the image move with it; for
        /// markers, their parent group is placed unless it is the image or the
        /// large root. Any change schedules the game's own pin update.
        /// </summary>
        static void PlaceMapLayers()
        {
            // Without the large map image nothing is placed, since every other layer follows it.
            var minimap = M;
            var map = minimap.m_mapImageLarge != null ? minimap.m_mapImageLarge.rectTransform : null;
            if (map == null) return;

            bool changed = Place(map, _mapPx);
            foreach (var o in new object[] { minimap.m_pinRootLarge, minimap.m_pinNameRootLarge })
            {
                var rt = (o as Component) != null ? (o as Component).transform as RectTransform : null;
                // Pin roots already under the image move with it; placing them again would offset
                // them twice.
                if (rt == null || IsUnder(rt, map)) continue;
                changed |= Place(rt, _mapPx);
            }
            foreach (var o in new object[] { minimap.m_largeMarker, minimap.m_largeShipMarker, minimap.m_windMarker })
            {
                var m = (o as Component) != null ? (o as Component).transform as RectTransform : null;
                if (m == null) continue;
                var p = m.parent as RectTransform;
                // A marker's parent group is skipped when it is inside the image, which already
                // moves, or is the large root, whose placement would shift everything under it.
                if (p == null || IsUnder(p, map) || p == minimap.m_largeRoot.transform) continue;
                changed |= Place(p, _mapPx);
            }
            // After any size or position change, the game's pin-update flag is set so pins are
            // repositioned for the new map rect.
            if (changed && F_pinUpdate != null)
                try { F_pinUpdate.SetValue(minimap, true); } catch { }
        }

        /// <summary>
        /// Structural dump of a transform tree to the log, down to four levels.
        /// </summary>
        static void Dump(Transform t, int depth)
        {
            if (depth > 4) return;
            var rt = t as RectTransform;
            string r = "";
            if (rt != null)
            {
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                r = string.Format(" [{0:0},{1:0} {2:0}x{3:0}] amin{4} amax{5}",
                    corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y,
                    rt.anchorMin, rt.anchorMax);
            }
            var comps = string.Join(",", t.GetComponents<Component>()
                .Select(x => x.GetType().Name)
                .Where(n => n != "RectTransform" && n != "CanvasRenderer").ToArray());
            Plugin.Log.LogInfo("MapUI " + new string(' ', depth * 2) + t.name
                + (t.gameObject.activeSelf ? "" : " (off)") + r + " {" + comps + "}");
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
        }

        internal static void AfterMinimap()
        {
            // Enter and Leave run only on a change of state, so the hide and restore work happens
            // once per open or close.
            bool cover = Covering();
            if (cover && !_active) Enter();
            // Leave happens before any placement, so the restored anchors are not overwritten in
            // the same call.
            if (!cover && _active) Leave();
            // Lay the map layers over the square measured in the last OnGUI frame.
            if (cover && _mapPx.width > 10f) PlaceMapLayers();
        }

        // -------------------------------------------------------------------- frame

        public static void Draw()
        {
            if (!Covering() || !_active) return;

            var pl = Player.m_localPlayer;
            // The configured UI scale is used only when present and above 0.1, otherwise 1.
            float ui = GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f ? GuildConfig.UiScale.Value : 1f;
            // Scale follows screen height against 900 pixels times the UI scale, clamped to 0.6 to
            // 4; a 1080 screen at UI scale 1 gives 1.2.
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * ui, 0.6f, 4f));
            Raldavex.Blocked = false;
            RaldavexPad.LetGameHandle();

            float W = Raldavex.W2;
            float H = Raldavex.H2;
            float pad = RaldavexShell.Pad(W);
            float top = RaldavexShell.Top(pad);
            var content = new Rect(pad, top, W - 2 * pad, H - top - pad);

            // The square is as large as the height allows, with a legend column beside it.
            var cols = Raldavex.Columns(content, 16f, 0f, 3f, 220f, 1f);
            var mapRect = cols[0];
            var side = cols[1];
            // Stored for the next AfterMinimap call, which places the game layers over this
            // square.
            _mapPx = Raldavex.P(mapRect);

            // Only repaint events fill. The four fills cover the strips above, below, left and
            // right of the square, leaving the square itself unpainted so the game's map image
            // shows through.
            if (Event.current.type == EventType.Repaint)
            {
                var dim = Raldavex.A(Raldavex.Bg, 0.94f);
                Raldavex.Fill(new Rect(0, 0, W, mapRect.y), dim);
                Raldavex.Fill(new Rect(0, mapRect.yMax, W, H - mapRect.yMax), dim);
                Raldavex.Fill(new Rect(0, mapRect.y, mapRect.x, mapRect.height), dim);
                Raldavex.Fill(new Rect(mapRect.xMax, mapRect.y, W - mapRect.xMax, mapRect.height), dim);
                // A soft rim around the square, then a thin border on it.
                Raldavex.Ring(new Rect(mapRect.x - 6, mapRect.y - 6, mapRect.width + 12, mapRect.height + 12), dim, 20f, 7f);
                Raldavex.Ring(mapRect, Raldavex.N700, 14f, 1f);
            }

            // Hotkeys are checked before the header is drawn, and a handled key ends the frame at
            // once because the map has been put away.
            if (HandleKeys()) { Raldavex.EndFrame(); return; }

            // The header returns the chosen tab index or a negative value; the map passes 3 for
            // its own tab, which GoTab has no case for, so choosing it does nothing.
            int closeTab = RaldavexShell.Header(pad, pad, W - 2 * pad, 3, pl.GetInventory(), pl, () =>
            {
                // Close puts the large map away.
                M.SetMapMode(Minimap.MapMode.Small);
            });
            if (closeTab >= 0) { GoTab(closeTab); Raldavex.EndFrame(); return; }

            MapOverlay(mapRect);
            Side(side, pl);
            Raldavex.EndFrame();
        }

        static bool HandleKeys()
        {
            var e = Event.current;
            // Keys are ignored while an OnGUI control has keyboard focus or the minimap is taking
            // text, such as a pin name.
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0 || Minimap.InTextInput()) return false;
            // C goes to tab 1, K to tab 4 and B to tab 2; any other key is left to the game.
            int t = e.keyCode == KeyCode.C ? 1 : e.keyCode == KeyCode.K ? 4
                  : e.keyCode == KeyCode.B ? 2 : -1;
            if (t < 0) return false;
            e.Use();
            GoTab(t);
            return true;
        }

        /// <summary>
        /// Switch to another board. The map turns off first, since every other
        /// screen covers it. The map's own tab does nothing.
        /// </summary>
        static void GoTab(int tab)
        {
            // RaldavexShell.Remember runs for every tab, including ones with no case here.
            RaldavexShell.Remember();
            var pl = Player.m_localPlayer;
            switch (tab)
            {
                // Tabs 0, 1 and 4 open the inventory screen with the requested tab queued in
                // PendingTab before Show.
                case 0:
                case 1:
                case 4:
                    M.SetMapMode(Minimap.MapMode.Small);
                    RaldavexInventory.PendingTab = tab;
                    InventoryGui.instance.Show(null, 1);
                    break;
                case 2:
                    // The build tab needs an item that has build pieces; without one, a message is
                    // shown and the map stays open.
                    var hammer = pl.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
                    if (hammer == null)
                    {
                        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You need a building tool, like a hammer.");
                        break;
                    }
                    M.SetMapMode(Minimap.MapMode.Small);
                    // The tool is equipped only if it is not already, and the build screen is
                    // asked to open afterwards.
                    if (!pl.IsItemEquiped(hammer)) pl.EquipItem(hammer);
                    RaldavexBuild.OpenSoon();
                    break;
                case 5:
                    M.SetMapMode(Minimap.MapMode.Small);
                    if (!GuildWindow.Visible) GuildWindow.Open();
                    break;
                case 6:
                    M.SetMapMode(Minimap.MapMode.Small);
                    RaldavexSocial.Open(-1);
                    break;
            }
        }

        /// <summary>
        /// Zoom in the corner and the interaction help on the bottom. The help text
        /// switches to gamepad hints while a pad is in use.
        /// </summary>
        static void MapOverlay(Rect map)
        {
            var m = M;
            // Zoom in divides by 1.5 and zoom out multiplies by 1.5, both clamped to the game's
            // limits; at 0.6 with a minimum of 0.5, zooming in gives 0.4, which is raised to 0.5.
            float zoom = m.LargeZoom;
            var zIn = new Rect(map.xMax - 14 - 36, map.y + 14, 36, 36);
            var zOut = new Rect(zIn.x, zIn.yMax + 6, 36, 36);
            foreach (var z in new[] { zIn, zOut }) Raldavex.Fill(z, Raldavex.Surface, 8f);
            if (Raldavex.Button(zIn, null, Btn.Secondary, "ph-plus", false, null, 14f, 8f)) m.LargeZoom = Mathf.Clamp(zoom / 1.5f, m.m_minZoom, m.m_maxZoom);
            if (Raldavex.Button(zOut, null, Btn.Secondary, "ph-minus", false, null, 14f, 8f)) m.LargeZoom = Mathf.Clamp(zoom * 1.5f, m.m_minZoom, m.m_maxZoom);

            string help = RaldavexPad.On ? "Left stick: move the map · A: drop a pin · LB / RB: other screens · B: close"
                                    : "Double-click to drop a pin · Click a pin to cross it out · Right-click to remove · Middle-click to ping";
            float w = Raldavex.Measure(help, 12f).x + 20;
            // The help box is as wide as its text plus 20, but no wider than the map minus both
            // margins and the 50 pixels kept for the zoom column.
            var hr = new Rect(map.x + 14, map.yMax - 14 - 28, Mathf.Min(w, map.width - 28 - 50), 28);
            Raldavex.Fill(hr, Raldavex.A(Raldavex.Bg, 0.80f), 4f);
            Raldavex.Label(new Rect(hr.x + 10, hr.y, hr.width - 20, hr.height), help, 12f, Raldavex.N400);
        }

        // ----------------------------------------------------------------- pinning

        static readonly Minimap.PinType[] Custom =
        {
            Minimap.PinType.Icon0, Minimap.PinType.Icon1,
            Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.Icon4
        };
        /// <summary>
        /// Display names matched to Custom by index.
        /// </summary>
        static readonly string[] CustomNames = { "Fire", "Home", "Hammer", "Point", "Cave" };

        /// <summary>
        /// Pin type that PinLabel names as a memorial.
        /// </summary>
        const Minimap.PinType MemorialPin = (Minimap.PinType)17;

        /// <summary>
        /// Routes to the game's own per-icon handler; alt selects the alternate handler, and types
        /// without a case are ignored.
        /// </summary>
        static void PressIcon(Minimap.PinType t, bool alt)
        {
            var m = M;
            switch (t)
            {
                case Minimap.PinType.Icon0: if (alt) m.OnAltPressedIcon0(); else m.OnPressedIcon0(); break;
                case Minimap.PinType.Icon1: if (alt) m.OnAltPressedIcon1(); else m.OnPressedIcon1(); break;
                case Minimap.PinType.Icon2: if (alt) m.OnAltPressedIcon2(); else m.OnPressedIcon2(); break;
                case Minimap.PinType.Icon3: if (alt) m.OnAltPressedIcon3(); else m.OnPressedIcon3(); break;
                case Minimap.PinType.Icon4: if (alt) m.OnAltPressedIcon4(); else m.OnPressedIcon4(); break;
                case Minimap.PinType.Death: if (alt) m.OnAltPressedIconDeath(); else m.OnPressedIconDeath(); break;
                case Minimap.PinType.Boss:  if (alt) m.OnAltPressedIconBoss(); else m.OnPressedIconBoss(); break;
            }
        }

        static string PinLabel(Minimap.PinData pin)
        {
            // A localized pin name wins; otherwise the type decides, so an unnamed Icon1 pin reads
            // "Home pin".
            var n = RaldavexInventory.Loc(pin.m_name);
            if (!string.IsNullOrEmpty(n)) return n;
            switch (pin.m_type)
            {
                case Minimap.PinType.Death: return "Tombstone";
                case Minimap.PinType.Bed: return "Bed";
                case Minimap.PinType.Boss: return "Boss altar";
                case MemorialPin: return "Memorial";
                default:
                    int i = Array.IndexOf(Custom, pin.m_type);
                    return i >= 0 ? CustomNames[i] + " pin" : pin.m_type.ToString();
            }
        }

        static bool Listed(Minimap.PinData pin)
        {
            var t = pin.m_type;
            // Transient and player pins are never listed; the rest follow the game's visibility
            // filter.
            if (t == Minimap.PinType.Shout || t == Minimap.PinType.None
                || t == Minimap.PinType.Player || t == Minimap.PinType.RandomEvent
                || t == Minimap.PinType.Ping || t == Minimap.PinType.EventArea) return false;
            return TypeVisible(pin.m_type);
        }

        static void Side(Rect r, Player p)
        {
            // Sections stack downward by advancing y: new pin buttons, visibility chips, then the
            // list, with the share card reserved at the bottom.
            float x = r.x, w = r.width, y = r.y;

            Raldavex.KickerLabel(new Rect(x, y, w, 14), "New pin");
            y += 22;
            var selected = SelectedType;
            // Five buttons with 6-pixel gaps; a 220-wide column gives (220 - 24) / 5 = 39.2, under
            // the 44 cap.
            float bw = Mathf.Min(44f, (w - 24f) / Custom.Length);
            for (int i = 0; i < Custom.Length; i++)
            {
                var br = new Rect(x + i * (bw + 6f), y, bw, bw);
                bool on = Custom[i] == selected;
                bool hot = Raldavex.Hover(br);
                Raldavex.Fill(br, on ? Raldavex.A900 : Raldavex.SlotBg, 8f);
                Raldavex.Ring(br, on ? Raldavex.Accent : (hot ? Raldavex.N600 : Raldavex.N800), 8f);
                // Select, then click the map. Placement stays the game's own.
                Raldavex.Sprite(new Rect(br.x + 10, br.y + 10, bw - 20, bw - 20), SpriteOf(Custom[i]));
                Raldavex.Tip(br, CustomNames[i]);
                // Clicking only selects the type in the game; the pin is placed by the game when
                // the map is clicked.
                if (Raldavex.Click(br)) PressIcon(Custom[i], false);
            }
            y += bw + 18;

            Raldavex.KickerLabel(new Rect(x, y, w, 14), "Show on map");
            y += 22;
            // The five custom types plus Death and Boss; indexes 5 and 6 take their names from the
            // type instead of CustomNames.
            var shown = Custom.Concat(new[] { Minimap.PinType.Death, Minimap.PinType.Boss }).ToArray();
            float cx = x;
            for (int i = 0; i < shown.Length; i++)
            {
                var t = shown[i];
                string name = i < CustomNames.Length ? CustomNames[i]
                            : t == Minimap.PinType.Death ? "Deaths" : "Bosses";
                float cw = 32 + Raldavex.Measure(name, 13f).x + 12;
                // A chip that would pass the column's right edge starts a new row 38 pixels lower.
                if (cx + cw > x + w) { cx = x; y += 38; }
                var cr = new Rect(cx, y, cw, 32);
                bool on = TypeVisible(t);
                if (Raldavex.Hover(cr)) Raldavex.Fill(cr, Raldavex.A(Raldavex.Accent, 0.10f), 8f);
                Raldavex.Ring(cr, on ? Raldavex.Accent : Raldavex.Divider, 8f);
                Raldavex.Sprite(new Rect(cr.x + 10, cr.y + 8, 16, 16), SpriteOf(t), on ? 1f : 0.4f);
                Raldavex.Label(new Rect(cr.x + 32, cr.y, cw - 34, 32), name, 13f, on ? Raldavex.Accent : Raldavex.N400);
                // The alternate press of the game's handler; the chip's on state is read back from
                // the visibility array on later frames.
                if (Raldavex.Click(cr)) PressIcon(t, true);
                cx += cw + 6;
            }
            y += 48;

            float bottom = 0f;
            // The share card sits at the column bottom and reserves 56 pixels that the list leaves
            // free.
            if (M.m_publicPosition != null)
            {
                bottom = 56;
                var sr = new Rect(x, r.yMax - 48, w, 48);
                Raldavex.Card(sr, 1, 8f);
                Raldavex.Label(new Rect(sr.x + 14, sr.y, w - 80, 48), "Share my position", 14f, Raldavex.Text);
                // The game's own toggle.
                bool cur = M.m_publicPosition.isOn;
                if (Raldavex.Toggle(new Rect(sr.xMax - 14 - 40, sr.y + 13, 40, 22), cur))
                    M.m_publicPosition.isOn = !cur;
            }

            // The pin list: named pins first, then nearest first.
            var list = new Rect(x, y, w, r.yMax - bottom - y);
            Raldavex.Card(list, 1, 14f);
            var pos = p.transform.position;
            // Named pins sort before unnamed ones, then by flat distance on x and z from the
            // player, ignoring height.
            var pins = Pins().Where(Listed)
                .OrderBy(pn => string.IsNullOrEmpty(pn.m_name) ? 1 : 0)
                .ThenBy(pn => Vector2.Distance(new Vector2(pn.m_pos.x, pn.m_pos.z), new Vector2(pos.x, pos.z)))
                .ToList();
            var ir = new Rect(list.x + 6, list.y + 6, list.width - 12, list.height - 12);
            if (pins.Count == 0)
            {
                // With nothing to list, the hint is shown and no scroll area is opened.
                Raldavex.Label(ir, "No pins yet. Double-click the map to add one.", 13f, Raldavex.N500, align: TextAnchor.MiddleCenter, wrap: true);
                return;
            }

            float row = 31;
            // Each row is 31 pixels, so scroll height is 31 times the pin count.
            float content = pins.Count * row;
            _listScroll = Raldavex.BeginScroll(ir, _listScroll, content);
            float rw = ir.width - 6;
            for (int i = 0; i < pins.Count; i++)
            {
                var pn = pins[i];
                // Row rects are local to the scroll area and start at 0, one row per pin.
                var rr = new Rect(0, i * row, rw, row - 1);
                bool sel = pn == _selPin;
                bool hot = Raldavex.Hover(rr);
                if (sel) Raldavex.Fill(rr, Raldavex.A900, 8f);
                else if (hot) Raldavex.Fill(rr, Raldavex.A(Raldavex.Text, 0.05f), 8f);
                // The pin's own icon is preferred over the type sprite; crossed-out pins are
                // dimmed to 40 percent.
                Raldavex.Sprite(new Rect(rr.x + 8, rr.y + 7, 16, 16), pn.m_icon ?? SpriteOf(pn.m_type), pn.m_checked ? 0.4f : 1f);
                float d = Vector2.Distance(new Vector2(pn.m_pos.x, pn.m_pos.z), new Vector2(pos.x, pos.z));
                // From 1000 on, distance is shown in km with one decimal, so 1520 reads "1.5 km";
                // below that it is rounded meters, so 640.4 reads "640 m".
                string dist = d >= 1000 ? (d / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(d) + " m";
                float dw = Raldavex.Measure(dist, 12f).x + 4;
                Raldavex.Label(new Rect(rr.x + 32, rr.y, rw - 32 - dw - 12, row - 1), PinLabel(pn), 13f,
                    pn.m_checked ? Raldavex.N500 : Raldavex.Text);
                Raldavex.Label(new Rect(rr.x, rr.y, rw - 10, row - 1), dist, 12f, Raldavex.N500, align: TextAnchor.MiddleRight);
                // Clicking a row selects the pin and moves the map to it.
                if (Raldavex.Click(rr)) { _selPin = pn; M.ShowPointOnMap(pn.m_pos); }
            }
            // Closes the scroll area opened above with the same rect, offset and content height.
            Raldavex.EndScroll(ir, _listScroll, content);
        }
    }
}
