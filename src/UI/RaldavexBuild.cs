/*
 * Replaces the game's piece-selection window with a full-screen immediate-mode panel while
 * RaldavexInventory.Enabled is set. AfterHud performs a deferred open requested through OpenSoon,
 * resets the pick when the window appears, and hides or restores the game's own build objects.
 * Draw renders the panel on each GUI pass: header tabs, category buttons, a scrollable piece grid,
 * a controls strip and a detail column for the picked piece. The static fields carry state between
 * passes, such as the pick, the scroll offset, double-click timing and a per-piece cache of fitted
 * cost text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GalbeBex.UI
{
    // Build menu. Left click picks a piece, a second one places it.
    public static class RaldavexBuild
    {
        /// <summary>
        /// Time a deferred open was requested; -1 means none is pending, and AfterHud drops a
        /// request older than 2 seconds.
        /// </summary>
        private static float _openAt = -1f;
        /// <summary>
        /// Unscaled time at which the B key last closed the panel; -1 until that happens, and
        /// stamped only by HandleKeys.
        /// </summary>
        internal static float ClosedByKeyAt = -1f;
        /// <summary>
        /// Piece shown in the detail column; cleared when the window opens or the category changes,
        /// then re-picked in Draw.
        /// </summary>
        private static Piece _sel;
        private static Vector2 _scroll;
        /// <summary>
        /// _hiding is true while the game's build objects are hidden by this class; _wasVisible is
        /// last frame's selection visibility, used to spot the frame the window opens.
        /// </summary>
        private static bool _hiding, _wasVisible;
        /// <summary>
        /// Unscaled time and piece of the last grid click; together they detect a double click
        /// within 0.35 seconds.
        /// </summary>
        private static float _lastClick;
        private static Piece _lastClickPiece;
        /// <summary>
        /// Per-piece cost text fitted to a card width, stored with that width so it is reused while
        /// the width stays within half a pixel. Entries are overwritten, never removed.
        /// </summary>
        private static readonly Dictionary<Piece, KeyValuePair<float, string>> _fit =
            new Dictionary<Piece, KeyValuePair<float, string>>();
        // Controls to learn when you first build something.
        private static readonly string[][] Controls =
        {
            new string[] { "Left click", "Place" },
            new string[] { "Right click", "Build picker" },
            new string[] { "Scroll", "Rotate" },
            new string[] { "Middle click", "Remove" },
            new string[] { "Shift", "Place freely (no snapping)" }
        };

        /// <summary>
        /// True only when the HUD exists and the game reports its piece-selection window open.
        /// </summary>
        private static bool Visible { get { return Hud.instance != null && Hud.IsPieceSelectionVisible(); } }

        /// <summary>
        /// The panel draws only when all of these hold: the inventory replacement is enabled, a
        /// local player exists, piece selection is visible, and neither the guild window nor the
        /// game menu is open.
        /// </summary>
        public static bool Covering()
        {
            return RaldavexInventory.Enabled && Player.m_localPlayer != null && Visible
                && !GalbeBex.Guilds.GuildWindow.Visible && !Menu.IsVisible();
        }

        /// <summary>
        /// Only stamps the request; AfterHud opens the window later, once the player is in place
        /// mode.
        /// </summary>
        public static void OpenSoon() { _openAt = Time.time; }

        /// <summary>
        /// Accepts either a component or a game object and returns the game object, or null for
        /// anything else.
        /// </summary>
        private static GameObject GO(object o)
        {
            Component c = o as Component;
            if (c != null) return c.gameObject;
            return o as GameObject;
        }

        internal static void AfterHud()
        {
            Hud hud = Hud.instance;
            Player p = Player.m_localPlayer;
            if (hud == null) return;

            // A pending open is retried on every call for up to 2 seconds and fires at most once;
            // it needs place mode, a closed inventory and a closed selection, and the !Visible
            // check keeps the toggle from acting on a window that is already open.
            if (_openAt >= 0f)
            {
                if (Time.time - _openAt > 2f) _openAt = -1f;
                else if (p != null && p.InPlaceMode() && !Visible && !InventoryGui.IsVisible())
                {
                    hud.TogglePieceSelection();
                    _openAt = -1f;
                }
            }

            bool v = Visible;
            // On the frame the window appears, forget the previous pick and scroll offset.
            if (v && !_wasVisible) { _sel = null; _scroll = Vector2.zero; }
            _wasVisible = v;

            // Once hiding has begun it continues after the window closes while the inventory is
            // enabled; the game's objects come back only when the window is visible but not
            // covered, or when the inventory is disabled.
            bool hide = Covering() || (!v && _hiding && RaldavexInventory.Enabled);
            // SetHidden runs while hiding and on the single frame that ends it, so restoring
            // happens once and the objects are otherwise left alone.
            if (hide || _hiding)
            {
                if (hud.m_buildUi != null) RaldavexHud.SetHidden(hud.m_buildUi.gameObject, hide);
                RaldavexHud.SetHidden(GO(hud.m_pieceSelectionWindow), hide);
                if (hud.m_hoveredPieceAuthorWindow != null) RaldavexHud.SetHidden(GO(hud.m_hoveredPieceAuthorWindow), hide);
                _hiding = hide;
            }
        }

        public static void Draw()
        {
            if (!Covering()) return;
            Player p = Player.m_localPlayer;
            PieceTable tool = p.GetBuildTool();
            if (tool == null) return;

            // A missing setting, or a configured scale at or below 0.1, falls back to 1.
            float scale = GalbeBex.Guilds.GuildConfig.UiScale != null
                          && GalbeBex.Guilds.GuildConfig.UiScale.Value > 0.1f
                        ? GalbeBex.Guilds.GuildConfig.UiScale.Value : 1f;
            // Scale follows screen height against a 900-pixel reference, e.g. a 1080-pixel screen
            // at scale 1 gives 1.2; the result is kept between 0.6 and 4.
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * scale, 0.6f, 4f));
            Raldavex.Blocked = false;
            float W = Raldavex.W2, H = Raldavex.H2;
            Backblur.Draw(0.6f);

            // A handled shortcut has already closed the panel or switched away, so the frame ends
            // before anything else draws.
            if (HandleKeys()) { Raldavex.EndFrame(); return; }

            float p16 = RaldavexShell.Pad(W);
            int t = RaldavexShell.Header(p16, p16, W - p16 * 2f, 2, p.GetInventory(), p, () => Hud.HidePieceSelection());
            // A header click on a tab returns its index; switching ends the frame at once.
            if (t >= 0) { GoTab(t); Raldavex.EndFrame(); return; }

            float bodyY = RaldavexShell.Top(p16);
            Rect body = new Rect(p16, bodyY, W - p16 * 2f, H - bodyY - p16);
            Rect[] cols = Raldavex.Columns(body, 16f, 0f, 2f, 220f, 1f);
            Rect left = cols[0], right = cols[1];

            // A null category list is treated as empty.
            List<Piece> pieces = tool.GetPiecesInSelectedCategory() ?? new List<Piece>();
            // Keep the current pick if it is still in this category; otherwise prefer the tool's
            // selected piece, then the first piece, which is null for an empty category.
            if (_sel == null || !pieces.Contains(_sel))
                _sel = pieces.Contains(tool.GetSelectedPiece()) ? tool.GetSelectedPiece() : pieces.FirstOrDefault();

            Categories(left, p, tool);
            // The grid sits under the 46-pixel category row and above the 44-pixel controls bar
            // plus a 12-pixel gap.
            Grid(new Rect(left.x, left.y + 46f, left.width, left.height - 46f - 44f - 12f), p, pieces);
            ControlsBar(new Rect(left.x, left.yMax - 44f, left.width, 44f));
            Detail(right, p, _sel);

            Raldavex.EndFrame();
        }

        private static bool HandleKeys()
        {
            Event e = Event.current;
            // Shortcuts are ignored while any control holds keyboard focus, such as a text field.
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0) return false;
            // B closes the panel and records when it did.
            if (e.keyCode == KeyCode.B)
            {
                e.Use(); Hud.HidePieceSelection();
                ClosedByKeyAt = Time.unscaledTime;
                return true;
            }
            // Letter keys map to header tab indices; any other key is left for the rest of the
            // GUI.
            int tab = e.keyCode == KeyCode.C ? 1
                    : e.keyCode == KeyCode.K ? 4
                    : e.keyCode == KeyCode.M ? 3
                    : e.keyCode == KeyCode.P ? 6
                    : -1;
            if (tab < 0) return false;
            e.Use();
            GoTab(tab);
            return true;
        }

        private static void GoTab(int tab)
        {
            // Remember is called before any switch, even for indices with no case, which then
            // change nothing else.
            RaldavexShell.Remember();
            switch (tab)
            {
                // These indices open the inventory, with the wanted tab stored in PendingTab
                // before Show is called.
                case 0:
                case 1:
                case 4:
                    Hud.HidePieceSelection();
                    RaldavexInventory.PendingTab = tab;
                    InventoryGui.instance.Show(null);
                    break;
                case 3:
                    Hud.HidePieceSelection();
                    if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                    break;
                case 5:
                    Hud.HidePieceSelection();
                    // The guild window is opened only when it is not already visible.
                    if (!GalbeBex.Guilds.GuildWindow.Visible) GalbeBex.Guilds.GuildWindow.Open();
                    break;
                case 6:
                    Hud.HidePieceSelection();
                    RaldavexSocial.Open();
                    break;
            }
        }

        // The table's own label first; the enum is the last resort.
        internal static string CatLabel(PieceTable tool, int i)
        {
            // A table label exists only if the label list is present and long enough for the
            // index.
            string label = tool.m_categoryLabels != null && i < tool.m_categoryLabels.Count ? tool.m_categoryLabels[i] : null;
            string cat = tool.m_categories[i].ToString();
            if (!string.IsNullOrEmpty(label))
            {
                // The label is localized, trimmed and stripped of trailing periods; it is rejected
                // if it still begins with a bracket or dollar sign, as an untranslated token
                // would, or merely repeats the enum name.
                label = RaldavexInventory.Loc(label).Trim().TrimEnd('.');
                if (!label.StartsWith("[") && !label.StartsWith("$") && !string.Equals(label, cat, StringComparison.OrdinalIgnoreCase)) return label;
            }
            // Fallback: three enum names get friendlier text, all others are shown as they are.
            switch (cat)
            {
                case "BuildingWorkbench": return "Building";
                case "BuildingStonecutter": return "Stone";
                case "DeepNorth": return "Deep North";
            }
            return cat;
        }

        private static void Categories(Rect r, Player p, PieceTable tool)
        {
            var cats = tool.m_categories;
            // No row is drawn when there is one category or none.
            if (cats == null || cats.Count <= 1) return;
            Piece.PieceCategory current = tool.GetSelectedCategory();
            float x = r.x;
            for (int i = 0; i < cats.Count; i++)
            {
                // Categories with no available pieces are hidden, but the active one always shows.
                if (p.GetAvailableBuildPiecesInCategory(cats[i]) == 0 && cats[i] != current) continue;
                string label = CatLabel(tool, i);
                float w = Raldavex.ButtonWidth(label, null, Btn.Secondary, 14f);
                // Buttons are laid left to right; the first one that would overflow ends the row,
                // so any later categories are dropped.
                if (x + w > r.xMax) break;
                bool on = cats[i] == current;
                // Clicking the active category does nothing; switching clears the pick and scroll
                // so Draw re-picks on the next pass.
                if (Raldavex.Button(new Rect(x, r.y, w, 32f), label, on ? Btn.Primary : Btn.Secondary, null, false, null, 14f, 8f) && !on)
                {
                    // SetBuildCategory takes the index into m_categories, not the enum value.
                    p.SetBuildCategory(i);
                    _sel = null; _scroll = Vector2.zero;
                }
                x += w + 6f;
            }
        }

        private static List<string> CostParts(Piece piece)
        {
            // Entries that are null, lack an item or have a non-positive amount are skipped, e.g.
            // 2 wood and 0 stone give only the wood part.
            if (piece.m_resources == null) return new List<string>();
            return piece.m_resources.Where(q => q != null && q.m_resItem != null && q.m_amount > 0)
                .Select(q => q.m_amount + " " + RaldavexInventory.Loc(q.m_resItem.m_itemData.m_shared.m_name)).ToList();
        }

        private static string Summary(Piece piece)
        {
            List<string> parts = CostParts(piece);
            // Full cost line joined with a middle dot; an empty list reads Free.
            return parts.Count == 0 ? "Free" : string.Join(" · ", parts);
        }

        private static string CardCost(Piece piece, float width)
        {
            KeyValuePair<float, string> hit;
            // A cache hit needs the stored width within half a pixel of the requested one.
            if (_fit.TryGetValue(piece, out hit) && Mathf.Abs(hit.Key - width) < 0.5f) return hit.Value;
            List<string> parts = CostParts(piece);
            // The fitted text may be shorter than the full summary; Grid compares the two to
            // decide on a tooltip.
            string s = parts.Count == 0 ? "Free" : Raldavex.FitParts(parts, 12f, width, 2);
            _fit[piece] = new KeyValuePair<float, string>(width, s);
            return s;
        }

        private static void Grid(Rect r, Player p, List<Piece> pieces)
        {
            if (pieces.Count == 0)
            {
                Raldavex.Label(r, "Nothing to build in this category yet.", 14f, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter);
                return;
            }
            // Each card takes about 140 pixels including a 10-pixel gap, after 8 pixels are
            // reserved at the right; e.g. width 600 gives floor(602 / 140) = 4 columns of (592 -
            // 30) / 4 = 140.5 pixels. At least one column is kept.
            int cols = Mathf.Max(1, Mathf.FloorToInt((r.width - 8f + 10f) / 140f));
            const float gap = 10f, rowH = 108f;
            float w = (r.width - 8f - (cols - 1) * gap) / cols;
            // Content height is rows times 108, minus the final gap, plus 4, with rows from
            // integer ceiling division; e.g. 9 pieces in 4 columns make 3 rows and 318 pixels.
            float h = (pieces.Count + cols - 1) / cols * rowH - gap + 4f;
            _scroll = Raldavex.BeginScroll(r, _scroll, h);

            for (int i = 0; i < pieces.Count; i++)
            {
                Piece piece = pieces[i];
                // Cells are placed row by row with a 2-pixel top inset; each is 98 pixels tall,
                // leaving the gap below.
                Rect cell = new Rect(i % cols * (w + gap), 2f + i / cols * rowH, w, rowH - 10f);
                bool sel = piece == _sel, hover = Raldavex.Hover(cell);
                // Pieces the player cannot build yet are drawn at half opacity, while their cost
                // text stays at 0.7 or more.
                float avail = p.HaveRequirements(piece, Player.RequirementMode.CanBuild) ? 1f : 0.5f;
                if (sel) RaldavexInventory.Glow(cell, 0.25f, 8f);
                Raldavex.Fill(cell, sel ? Raldavex.A900 : (hover ? Raldavex.Mix(Raldavex.Surface, Raldavex.Text, 0.96f) : Raldavex.Surface), 8f);
                Raldavex.Ring(cell, sel ? Raldavex.Accent : Raldavex.N800, 8f, 1f);

                const float pad = 12f;
                Raldavex.Sprite(new Rect(cell.x + pad, cell.y + 10f, 28f, 28f), piece.m_icon, avail);
                Raldavex.Label(new Rect(cell.x + pad, cell.y + 42f, w - pad * 2f, 20f),
                    RaldavexInventory.Loc(piece.m_name), 14f, Raldavex.A(Raldavex.Text, avail), W.Medium);
                string cost = CardCost(piece, w - pad * 2f);
                Raldavex.Label(new Rect(cell.x + pad, cell.y + 62f, w - pad * 2f, 32f),
                    cost, 12f, Raldavex.A(Raldavex.N500, Mathf.Max(avail, 0.7f)), W.Regular, TextAnchor.UpperLeft, true);
                // A tooltip with the full cost appears only when the card had to shorten it.
                if (cost != Summary(piece)) Raldavex.Tip(cell, RaldavexInventory.Loc(piece.m_name) + ": " + Summary(piece));
                if (Raldavex.Click(cell))
                {
                    // Any click selects; a second click on the same piece within 0.35 seconds of
                    // unscaled time also places it.
                    bool second = _lastClickPiece == piece && Time.unscaledTime - _lastClick < 0.35f;
                    _sel = piece; _lastClickPiece = piece; _lastClick = Time.unscaledTime;
                    if (second) Place(p, piece);
                }
            }

            Raldavex.EndScroll(r, _scroll, h);
        }

        // Same route as the vanilla card.
        private static void Place(Player p, Piece piece)
        {
            if (piece == null) return;
            try
            {
                // The build HUD's own card handler is tried first, and if it closed the selection
                // nothing more is needed. Any exception here, including from a missing HUD, is
                // swallowed and the fallback below runs.
                if (Hud.instance.m_buildUi != null)
                {
                    Hud.instance.m_buildUi.OnSelectPiece(piece);
                    if (!Visible) return;
                }
            }
            catch { }

            // Fallback: select the piece on the player and close the window if that succeeded or
            // it was already selected.
            if (p.SetSelectedPiece(piece) || p.GetSelectedPiece() == piece)
                Hud.HidePieceSelection();
        }

        private static List<KeyValuePair<string, string>> Facts(Piece piece)
        {
            var f = new List<KeyValuePair<string, string>>();
            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Building stats come only from a WearNTear component; pieces without one skip
                // these rows.
                f.Add(new KeyValuePair<string, string>("Durability", Mathf.RoundToInt(wnt.m_health).ToString()));
                f.Add(new KeyValuePair<string, string>("Material", MaterialName(wnt.m_materialType)));
                if (!wnt.m_noRoofWear)  f.Add(new KeyValuePair<string, string>("Weather", "Wears in rain without a roof"));
                if (wnt.m_burnable)  f.Add(new KeyValuePair<string, string>("Fire", "Can burn"));
            }
            // Comfort names its group in brackets only when the group is not None, e.g. +2
            // followed by the group.
            if (piece.m_comfort > 0) f.Add(new KeyValuePair<string, string>("Comfort", "+" + piece.m_comfort + (piece.m_comfortGroup != Piece.ComfortGroup.None ? " (" + piece.m_comfortGroup + ")" : "")));

            // Only the first matching placement rule is shown, checked in this order.
            string place = piece.m_cultivatedGroundOnly ? "Cultivated ground only" : piece.m_groundOnly ? "On the ground only" : piece.m_waterPiece ? "On water" : piece.m_notOnWood ? "Not on wood" : null;
            if (place != null) f.Add(new KeyValuePair<string, string>("Placement", place));
            // The biome name is looked up as a localization token built from the lowercased enum
            // name.
            if (piece.m_onlyInBiome != Heightmap.Biome.None) f.Add(new KeyValuePair<string, string>("Biome", RaldavexInventory.Loc("$biome_" + piece.m_onlyInBiome.ToString().ToLowerInvariant())));
            if (!piece.m_canBeRemoved) f.Add(new KeyValuePair<string, string>("Removable", "No"));
            return f;
        }

        internal static string MaterialName(WearNTear.MaterialType m)
        {
            // One named value and enum value 8 get their own labels; all others use the enum name.
            switch (m)
            {
                case WearNTear.MaterialType.HardWood: return "Core wood";
                case (WearNTear.MaterialType)8: return "Timber";
                default: return m.ToString();
            }
        }

        private static void Detail(Rect r, Player p, Piece piece)
        {
            Raldavex.Card(r, 2, 14f);
            // With nothing picked, only the card and a prompt are drawn.
            if (piece == null) { Raldavex.Label(r, "Pick a piece", 14f, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter); return; }

            float x = r.x + 16f, gw = r.width - 32f, y = r.y + 16f;

            // Repairers carry no prefab description.
            string desc = RaldavexInventory.Loc(piece.m_description);
            // The fixed text is used only for repair pieces whose description is empty after
            // localization.
            if (piece.m_repairPiece && string.IsNullOrEmpty(desc))
                desc = "Hit a damaged building piece with this selected to restore it to full durability. Costs nothing, but the station the piece needs must be nearby.";

            // The description is clamped to 4 lines at 13 pixels; its height includes 10 pixels of
            // spacing below.
            string descLines = string.IsNullOrEmpty(desc) ? null : Raldavex.ClampLines(desc, 13f, gw, 4, W.Regular);
            float descH = descLines != null ? Raldavex.WrapHeight(descLines, 13f, gw, W.Regular, 1.5f) + 10f : 0f;

            List<Piece.Requirement> reqs = piece.m_resources != null
                ? piece.m_resources.Where(q => q != null && q.m_resItem != null && q.m_amount > 0).ToList()
                : new List<Piece.Requirement>();
            // needStation is true only when the piece requires a station and none is within build
            // range of the player.
            bool needStation = piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) == null;
            List<KeyValuePair<string, string>> facts = piece.m_repairPiece
                ? new List<KeyValuePair<string, string>>()
                : Facts(piece);

            // These estimates mirror the drawing below: 20 for the heading plus 36 per requirement
            // row (one row when free) plus 34 for the station warning; facts take 28 plus 26 per
            // row.
            float reqH = 20 + Mathf.Max(1, reqs.Count) * 36 + (needStation ? 34 : 0);
            float factsH = facts.Count > 0 ? 28 + facts.Count * 26 : 0;

            // 52 covers the 28-pixel name line and the 24-pixel meta line.
            float meta = 52f;
            float need = meta + descH + reqH + factsH;
            // Content must stop at footer, above the 40-pixel button, its 16 pixels of padding and
            // a 12-pixel gap.
            float footer = r.yMax - 16f - 40f - 12f;
            float avail = footer - y - 12f - need;
            // The model stage gets the leftover room, from 64 pixels up to 90% of the width; e.g.
            // 616 pixels of room minus 382 needed and a 12-pixel gap leave 222 pixels if the
            // column is wide enough.
            float stageH = Mathf.Clamp(avail, 64f, Mathf.Max(64f, gw * 0.9f));
            // If even the minimum stage does not fit, the facts section is dropped and the stage
            // resized.
            if (y + stageH + 12f + need > footer)
            {
                need -= factsH;
                factsH = 0;
                facts.Clear();
                stageH = Mathf.Clamp(footer - y - 12f - need, 64f, gw * 0.9f);
            }

            Rect stage = new Rect(x, y, gw, stageH);
            Raldavex.Stage(stage, true);
            // When the model cannot be drawn, the icon is centred instead, sized at 30% of the
            // stage height within 32 to 64 pixels.
            if (!RaldavexPortrait.DrawModel(new Rect(stage.x + 8f, stage.y + 8f, stage.width - 16f, stage.height - 16f), piece.gameObject))
            {
                float s = Mathf.Clamp(stageH * 0.3f, 32f, 64f);
                Raldavex.Sprite(new Rect(stage.center.x - s / 2f, stage.center.y - s / 2f, s, s), piece.m_icon, 1f);
            }
            y = stage.yMax + 12f;

            Raldavex.Label(new Rect(x, y, gw, 26f), RaldavexInventory.Loc(piece.m_name), 20f, Raldavex.Text, W.Medium); y += 28f;
            List<string> meta2 = new List<string>();
            PieceTable tool = p.GetBuildTool();
            // The category label comes from the tool's current category; -1 skips it when there is
            // no tool or category list.
            int catIndex = tool != null && tool.m_categories != null ? tool.m_categories.IndexOf(tool.GetSelectedCategory()) : -1;
            if (catIndex >= 0) meta2.Add(CatLabel(tool, catIndex));
            if (piece.m_craftingStation != null) meta2.Add("Needs " + RaldavexInventory.Loc(piece.m_craftingStation.m_name));
            Raldavex.Label(new Rect(x, y, gw, 18f), string.Join(" · ", meta2.ToArray()), 13f, Raldavex.N400); y += 24f;

            if (descLines != null)
            {
                Raldavex.Label(new Rect(x, y, gw, descH - 10f), descLines, 13f, Raldavex.N300, W.Regular, TextAnchor.UpperLeft, true);
                // A tooltip with the full description appears only when clamping cut it.
                if (!string.Equals(descLines, desc, StringComparison.Ordinal)) Raldavex.Tip(new Rect(x, y, gw, descH - 10f), desc);
                y += descH;
            }

            Raldavex.Label(new Rect(x, y, gw, 14f), Raldavex.Kicker("Requires"), 11f, Raldavex.N500); y += 20f;
            Inventory inv = p.GetInventory();
            if (reqs.Count == 0)
            {
                Rect row = new Rect(x, y, gw, 32f);
                Raldavex.Fill(row, Raldavex.A(Raldavex.N900, 0.7f), 8f);
                Raldavex.Icon(new Rect(row.x + 8f, row.y, 18f, 32f), "ph-check-circle", 15f, Raldavex.A300);
                Raldavex.Label(new Rect(row.x + 34f, row.y, gw - 40f, 32f), "Nothing · free to use", 13f, Raldavex.N300);
                y += 36f;
            }
            foreach (Piece.Requirement q in reqs)
            {
                // Requirement rows stop before they would reach the footer.
                if (y + 32f > footer) break;
                ItemDrop.ItemData item = q.m_resItem.m_itemData;
                // Items are counted by shared name; the figure turns to the danger colour when the
                // player has fewer than needed.
                int have = inv.CountItems(item.m_shared.m_name), need2 = q.m_amount;
                Rect row = new Rect(x, y, gw, 32f);
                Raldavex.Fill(row, Raldavex.A(Raldavex.N900, 0.7f), 8f);
                Rect bg = new Rect(row.x + 3f, row.y + 3f, 26f, 26f);
                Raldavex.Fill(bg, Raldavex.N900, 4f);
                Raldavex.Sprite(new Rect(bg.x + 4f, bg.y + 4f, 18f, 18f), item.GetIcon(), 1f);
                Raldavex.Label(new Rect(bg.xMax + 10f, row.y, gw - 120f, 32f), RaldavexInventory.Loc(item.m_shared.m_name), 13f, Raldavex.Text);
                Raldavex.Label(new Rect(row.x, row.y, row.width - 10f, 32f),
                    have + " / " + need2, 13f, have >= need2 ? Raldavex.A300 : Raldavex.Danger, W.SemiBold, TextAnchor.MiddleRight);
                y += 36f;
            }
            // The station warning also needs room above the footer.
            if (needStation && y + 32f <= footer)
            {
                Raldavex.Icon(new Rect(x + 4f, y, 18f, 32f), "ph-warning", 15f, Raldavex.Danger);
                Raldavex.Label(new Rect(x + 28f, y, gw - 28f, 32f), "Build near a " + RaldavexInventory.Loc(piece.m_craftingStation.m_name),
                    13f, Raldavex.DangerText); y += 34f;
            }

            if (facts.Count > 0)
            {
                y += 8f;
                Raldavex.Label(new Rect(x, y, gw, 14f), Raldavex.Kicker("Once built"), 11f, Raldavex.N500); y += 20f;
                foreach (KeyValuePair<string, string> f in facts)
                {
                    // Each fact row is checked against the footer as well.
                    if (y + 26f > footer) break;
                    Raldavex.Label(new Rect(x, y, gw * 0.45f, 26f), f.Key, 13f, Raldavex.N400);
                    Raldavex.Label(new Rect(x + gw * 0.3f, y, gw * 0.7f, 26f), f.Value, 13f, Raldavex.Text, W.Medium, TextAnchor.MiddleRight);
                    Raldavex.Rule(x, y + 25f, gw);
                    y += 26f;
                }
            }

            // The title names the first failing condition; when requirements are missing the
            // button is tinted grey but still calls Place.
            bool missing = !p.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            Rect footRect = new Rect(x, r.yMax - 16f - 40f, gw, 40f);
            string title = !missing ? "Select & place" : needStation ? "Needs a station nearby" : "Missing materials";
            if (Raldavex.Button(footRect, title, Btn.Primary, "ph-hand-pointing", false, missing ? Raldavex.N400 : (Color?)null, 15f, 8f))
                Place(p, piece);
            Raldavex.Tip(footRect, "Double-click a piece to pick it straight away");
        }

        private static void ControlsBar(Rect r)
        {
            Raldavex.Card(r, 1, 14f);
            float x = r.x + 16f, cy = r.y + r.height / 2f;
            Raldavex.Label(new Rect(x, r.y, 120f, r.height), Raldavex.Kicker("Placing"), 11f, Raldavex.N500);
            // Key caps start after the heading text plus an 18-pixel gap.
            x += Raldavex.Measure(Raldavex.Kicker("Placing"), 11f, W.Regular).x + 18f;
            // Under gamepad the bindings are the controller's, not the mouse's.
            string[][] four = RaldavexPad.On
                ? new[] { new[] { RaldavexPad.Glyph("JoyPlace"), "Place" }, new[] { RaldavexPad.Glyph("JoyRotate"), "Rotate" },
                          new[] { RaldavexPad.Glyph("JoyRemove"), "Remove" }, new[] { RaldavexPad.Glyph("JoyAltPlace"), "Place freely (no snapping)" },
                          new[] { RaldavexPad.Glyph("JoyBuildMenu"), "Build menu" } }
                : Controls;
            // Each entry is a key cap and a label; the first pair that would not fit within 12
            // pixels of the right edge ends the strip.
            foreach (string[] c in four)
            {
                float capW = Raldavex.Measure(c[0], 11f, W.SemiBold).x + 14f;
                float labW = Raldavex.Measure(c[1], 12f).x;
                if (x + capW + 6f + labW > r.xMax - 12f) break;
                Rect cap = new Rect(x, cy - 10f, capW, 20f);
                Raldavex.KeyCap(cap, c[0]);
                Raldavex.Label(new Rect(cap.xMax + 6f, r.y, labW + 4f, r.height), c[1], 12f, Raldavex.N400);
                x = cap.xMax + 6f + labW + 18f;
            }
        }
    }
}
