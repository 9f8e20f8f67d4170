/*
 * Runs a compact build picker as an immediate-mode Unity GUI panel. Draw reads Event.current on
 * each pass and closes itself when the player, tool or another window no longer fits. It then
 * draws the header buttons, search field, eight favorite slots, tabs with a material filter, and a
 * scrolling grid of pieces. Favorites and recents live in static collections that Load fills from
 * the player's m_customData, and Save writes them back after each change. Selecting a piece goes
 * through Select, and Select always ends in Close. The favorites row and Grid share the drag
 * fields, which the drop handling at the end of Draw reads, so Grid must run before it. PickLooked
 * is a separate path that raycasts from the camera and selects the piece it hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using GalbeBex.Guilds;

namespace GalbeBex.UI
{
    // The compact build picker: right-click with a build tool opens it instead of the full Build screen, which stays one keypress away.
    // Eight favorites in a row, tabs for recent pieces, all pieces and each category, a material filter, search over everything,
    // and a key that picks the piece you are looking at. Favorites and recents are saved on the player.
    public static class RaldavexBuildPicker
    {
        /// <summary>
        /// Stays null until Bind runs, and Enabled treats that as on.
        /// </summary>
        public static ConfigEntry<bool> EnabledCfg;
        /// <summary>
        /// PickKeyName falls back to T while this is still unbound.
        /// </summary>
        public static ConfigEntry<Key> PickKey;

        public static void Bind(ConfigFile c)
        {
            // Both settings go in the same config section, so they appear together.
            EnabledCfg = c.Bind(
                "UI - Build picker",
                "Enabled",
                true,
                "Right-click with a build tool opens the compact build picker. Off = the full Build screen, as B opens it."
            );
            PickKey = c.Bind(
                "UI - Build picker",
                "PickPieceKey",
                Key.T,
                "Selects the building piece you are looking at (when your tool has it unlocked and you could build it)."
            );
        }

        /// <summary>
        /// The picker also needs RaldavexInventory to be enabled, whatever its own setting says.
        /// </summary>
        public static bool Enabled => (EnabledCfg == null || EnabledCfg.Value) && RaldavexInventory.Enabled;

        /// <summary>
        /// Key.None shows as a dash, and "Digit" is stripped, so Key.Digit5 reads as "5".
        /// </summary>
        public static string PickKeyName
        {
            get
            {
                Key k = PickKey != null ? PickKey.Value : Key.T;
                return k == Key.None ? "—" : k.ToString().Replace("Digit", "");
            }
        }

        /// <summary>
        /// Only Open and Close change this.
        /// </summary>
        public static bool IsOpen { get; private set; }

        // A search field is taking the keyboard.
        public static bool Typing { get; private set; }

        // The picker closes and reopens between frames (on every place, selection and cancel), so Holding stays on for a beat after the close.
        private static int _openedFrame;
        /// <summary>
        /// Close sets it 0.2 s ahead on unscaled time, so pausing or a changed timescale does not
        /// stretch the window.
        /// </summary>
        private static float _holdUntil;

        /// <summary>
        /// For example, a Close at unscaledTime 10.0 keeps Holding true until 10.2, even though
        /// IsOpen is already false.
        /// </summary>
        public static bool Holding => IsOpen || Time.unscaledTime < _holdUntil;

        // Favorites and recents are stored in the player's custom data, so they travel with the character.
        private static readonly string[] _fav = new string[8];
        /// <summary>
        /// Most recent first, with no duplicates and at most MaxRecent entries.
        /// </summary>
        private static readonly List<string> _recent = new List<string>();
        /// <summary>
        /// The player the lists were last loaded for. Load rereads custom data only when this
        /// changes, so the in-memory lists are authoritative between opens.
        /// </summary>
        private static Player _listsFor;

        /// <summary>
        /// Both values are '|'-joined prefab names under these custom data keys.
        /// </summary>
        private const string K_Fav = "vo_bfav";
        private const string K_Recent = "vo_brec";
        private const int MaxRecent = 24;

        /// <summary>
        /// Returns at once for the same player, so unsaved in-memory state is never overwritten by
        /// a reload. For a new player it wipes both lists before reading.
        /// </summary>
        private static void Load(Player p)
        {
            if (p == null || p == _listsFor)
            {
                return;
            }
            _listsFor = p;
            Array.Clear(_fav, 0, _fav.Length);
            _recent.Clear();
            if (p.m_customData != null && p.m_customData.TryGetValue(K_Fav, out string f))
            {
                // Parts beyond the eighth are ignored, and an empty part becomes an empty slot, so
                // "a||b" fills slots 0 and 2 and leaves slot 1 empty.
                string[] parts = f.Split('|');
                for (int i = 0; i < 8 && i < parts.Length; i++)
                {
                    _fav[i] = parts[i].Length > 0 ? parts[i] : null;
                }
            }
            if (p.m_customData != null && p.m_customData.TryGetValue(K_Recent, out string r))
            {
                // Empty entries are dropped and only the first MaxRecent are kept, which trims an
                // overlong saved list.
                _recent.AddRange(r.Split('|').Where(x => x.Length > 0).Take(MaxRecent));
            }
        }

        /// <summary>
        /// With no custom data dictionary, changes stay in memory only and are lost when another
        /// player loads.
        /// </summary>
        private static void Save(Player p)
        {
            if (p == null || p.m_customData == null)
            {
                return;
            }
            // Empty slots are written as empty text, so the saved string always has eight
            // positions and slot order survives a reload.
            p.m_customData[K_Fav] = string.Join("|", _fav.Select(x => x ?? "").ToArray());
            p.m_customData[K_Recent] = string.Join("|", _recent.ToArray());
        }

        /// <summary>
        /// Pieces are identified by prefab name, so a saved key can be matched against any freshly
        /// gathered piece list.
        /// </summary>
        private static string PrefabKey(Piece piece) => piece != null ? Utils.GetPrefabName(piece.gameObject) : null;

        // Moves the piece to the front of the recent list; repair and remove pieces are left out.
        internal static void NoteRecent(Player p, Piece piece)
        {
            if (piece == null || piece.m_repairPiece || piece.m_removePiece)
            {
                return;
            }
            Load(p);
            string k = PrefabKey(piece);
            _recent.Remove(k);
            _recent.Insert(0, k);
            if (_recent.Count > MaxRecent)
            {
                _recent.RemoveRange(MaxRecent, _recent.Count - MaxRecent);
            }
            Save(p);
        }

        /// <summary>
        /// Does not call Load, so it relies on Open having loaded the lists for this player. A
        /// piece that is already a favorite is removed from its slot. Otherwise it goes into the
        /// first empty slot.
        /// </summary>
        private static void ToggleFavorite(Player p, Piece piece)
        {
            string k = PrefabKey(piece);
            int at = Array.IndexOf(_fav, k);
            if (at >= 0)
            {
                _fav[at] = null;
                Save(p);
                return;
            }
            int free = Array.IndexOf(_fav, null);
            // When all eight slots are filled, nothing changes and only a message is shown.
            if (free < 0)
            {
                p.Message(MessageHud.MessageType.Center, "Favorites are full: drag a piece onto a slot to replace it");
                return;
            }
            _fav[free] = k;
            Save(p);
        }

        /// <summary>
        /// If the key already sits in another slot, that slot takes the target's old content, so it
        /// is a swap. Dropping a slot-2 favorite onto slot 5 moves slot 5's piece into slot 2.
        /// </summary>
        private static void SetFavorite(Player p, int slot, string k)
        {
            int at = Array.IndexOf(_fav, k);
            if (at >= 0)
            {
                _fav[at] = _fav[slot];
            }
            _fav[slot] = k;
            Save(p);
        }

        /// <summary>
        /// Does nothing without a build tool. The search, filter, hover and drag state are reset,
        /// but _tab and the scroll positions are kept, so reopening returns to the last tab.
        /// </summary>
        public static void Open()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.GetBuildTool() == null)
            {
                return;
            }
            Load(p);
            IsOpen = true;
            _openedFrame = Time.frameCount;
            _search = "";
            _material = "";
            _hover = null;
            _drag = null;
            _dragFav = -1;
            // Clears keyboard focus so the search field does not swallow keys such as 1–8 or B
            // right after opening.
            GUIUtility.keyboardControl = 0;
        }

        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            // Clears the drag state so a drag in progress cannot complete after the panel is gone.
            IsOpen = false;
            Typing = false;
            _drag = null;
            _dragFav = -1;
            _holdUntil = Time.unscaledTime + 0.2f;
            GUIUtility.keyboardControl = 0;
            // Otherwise the click closing the picker also places whatever was selected.
            PlayerController.SetTakeInputDelay(0.25f);
        }

        /// <summary>
        /// Closes even when SetSelectedPiece refuses the piece. The sound plays only on success.
        /// </summary>
        private static void Select(Player p, Piece piece)
        {
            if (piece == null)
            {
                return;
            }
            if (p.SetSelectedPiece(piece))
            {
                p.PlayButtonSound();
            }
            Close();
        }

        /// <summary>
        /// Closes the picker first, then opens the piece selection only if it is hidden, because
        /// toggling an already visible one would hide it.
        /// </summary>
        private static void OpenCatalog()
        {
            Close();
            if (Hud.instance != null && !Hud.IsPieceSelectionVisible())
            {
                Hud.instance.TogglePieceSelection();
            }
        }

        // The tool's available pieces, gathered once per frame.
        private static int _piecesFrame = -1;
        private static readonly List<Piece> _pieces = new List<Piece>();

        /// <summary>
        /// Draw runs several times per frame (layout, repaint, input), so the list is rebuilt only
        /// when frameCount changes. Callers get the shared cached list and must not modify it or
        /// keep it past the frame.
        /// </summary>
        private static List<Piece> Available(Player p, PieceTable tool)
        {
            if (_piecesFrame == Time.frameCount)
            {
                return _pieces;
            }
            _piecesFrame = Time.frameCount;
            _pieces.Clear();
            foreach (GameObject go in tool.m_pieces)
            {
                // Entries without a Piece component, or null entries, are skipped.
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && p.IsPieceAvailable(piece))
                {
                    _pieces.Add(piece);
                }
            }
            return _pieces;
        }

        /// <summary>
        /// Linear search that returns the first piece with the key, or null for a null key or a
        /// piece that is not available.
        /// </summary>
        private static Piece Find(List<Piece> all, string k) => k == null ? null : all.FirstOrDefault(x => PrefabKey(x) == k);

        // The material comes from WearNTear.m_materialType; pieces without one count as "Other".
        private static string MaterialOf(Piece piece)
        {
            WearNTear w = piece.GetComponent<WearNTear>();
            return w != null ? RaldavexBuild.MaterialName(w.m_materialType) : "Other";
        }

        // ── Tabs ──────────────────────────────────────────────────────────────────

        private const int RecentTab = -1;
        /// <summary>
        /// Negative values so these never collide with category indexes 0..n-1.
        /// </summary>
        private const int AllTab = -2;
        /// <summary>
        /// int.MinValue means no tab has been chosen yet, and Draw then takes the tool's selected
        /// category.
        /// </summary>
        private static int _tab = int.MinValue;
        private static string _search = "";
        /// <summary>
        /// Empty means all materials.
        /// </summary>
        private static string _material = "";

        /// <summary>
        /// Set while slots and cells are drawn, and cleared at the end of each Repaint, so a stale
        /// hover cannot outlive the frame.
        /// </summary>
        private static Piece _hover;
        private static Rect _hoverRect;
        private static Piece _drag;
        /// <summary>
        /// Stored in screen points, so the drag threshold does not depend on the UI scale.
        /// </summary>
        private static Vector2 _pressAt;
        private static bool _dragging;

        private const string SearchId = "vo_bpick_search";

        // Scroll position per tab and material filter, and one for search.
        private static readonly Dictionary<string, Vector2> _scroll = new Dictionary<string, Vector2>();
        /// <summary>
        /// Index of the favorite slot a drag began on, or -1 when it began in the grid. The drop
        /// code uses this to choose between swapping and assigning.
        /// </summary>
        private static int _dragFav = -1;

        // Names wrapped to the cell width, cached per piece and width.
        private static readonly Dictionary<Piece, KeyValuePair<float, string>> _names = new Dictionary<Piece, KeyValuePair<float, string>>();

        /// <summary>
        /// For example, tab 3 filtered to "Wood" uses "3|Wood". All searches share one position.
        /// </summary>
        private static string ScrollKey => _search.Length > 0 ? "search" : _tab + "|" + _material;

        // ── Draw ──────────────────────────────────────────────────────────────────

        public static void Draw()
        {
            if (!IsOpen)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            PieceTable tool = p != null ? p.GetBuildTool() : null;
            // Each of these closes the picker instead of drawing it: a dead player, no placement
            // mode, no tool, or another window open.
            if (p == null || tool == null || p.IsDead() || !p.InPlaceMode()
                    || InventoryGui.IsVisible() || Menu.IsVisible() || Hud.IsPieceSelectionVisible()
                    || Minimap.IsOpen() || GuildWindow.Visible || RaldavexSocial.Visible)
            {
                Close();
                return;
            }
            // A missing scale, or one at or below 0.1, counts as 1. On a 1080-pixel-tall screen at
            // scale 1, the factor is 1080/900 = 1.2, kept within 0.6–4.
            float s = GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f ? GuildConfig.UiScale.Value : 1f;
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * s, 0.6f, 4f));
            Raldavex.Blocked = false;
            float screenW = Raldavex.W2;
            float screenH = Raldavex.H2;
            Event e = Event.current;
            List<Piece> all = Available(p, tool);
            // A tool without categories gets an empty list rather than null.
            List<Piece.PieceCategory> cats = tool.m_categories ?? new List<Piece.PieceCategory>();

            // The tool's selected category decides which tab opens first.
            if (_tab == int.MinValue || _tab >= cats.Count)
            {
                // Also rerun when a switched tool has fewer categories than the stored index.
                // IndexOf returns -1 for an unknown category, and Max turns that into the first
                // tab.
                _tab = Math.Max(0, cats.IndexOf(tool.GetSelectedCategory()));
            }
            // A tool without categories opens on All.
            if (_tab >= 0 && cats.Count == 0)
            {
                _tab = AllTab;
            }

            const float panelW = 760f;
            const float panelH = 500f;
            // 760×500 at most, shrunk to leave at least 16 points at each side and 32 at the top
            // and bottom.
            float pw = Mathf.Min(panelW, screenW - 32f);
            float ph = Mathf.Min(panelH, screenH - 64f);
            Rect panel = new Rect((screenW - pw) / 2f, (screenH - ph) / 2f, pw, ph);
            Raldavex.Card(panel, 3, 14f);

            // Handled before the widgets so that Escape, 1–8 and B do not also reach them. Like
            // every early return here, it must still call EndFrame to pair BeginFrame.
            if (HandleKeys(p, all))
            {
                Raldavex.EndFrame();
                return;
            }

            float x = panel.x + 16f;
            float iw = pw - 32f;
            float y = panel.y + 14f;

            Raldavex.Label(new Rect(x, y, 160f, 32f), Raldavex.Kicker("Build"), 11f, Raldavex.N400, W.Regular);

            // The header is laid out right to left. Each button moves `right` to its own left edge
            // minus an 8-point gap.
            float right = x + iw;
            Rect close = new Rect(right - 32f, y, 32f, 32f);
            if (Raldavex.Button(close, "", Btn.Ghost, "ph-x"))
            {
                Close();
                Raldavex.EndFrame();
                return;
            }
            Raldavex.Tip(close, "Close (right-click or Esc)");
            right = close.x - 8f;

            float catW = Raldavex.ButtonWidth("Catalog", "ph-squares-four", Btn.Secondary);
            Rect catalog = new Rect(right - catW, y, catW, 32f);
            if (Raldavex.Button(catalog, "Catalog", Btn.Secondary, "ph-squares-four"))
            {
                OpenCatalog();
                Raldavex.EndFrame();
                return;
            }
            Raldavex.Tip(catalog, "The full Build screen (B)");
            right = catalog.x - 8f;

            // Repair gets a button of its own; the tabs leave it out.
            Piece repair = all.FirstOrDefault(part => part.m_repairPiece);
            if (repair != null)
            {
                float repairW = Raldavex.ButtonWidth("Repair", "ph-wrench", Btn.Secondary);
                Rect rep = new Rect(right - repairW, y, repairW, 32f);
                // Drawn as primary while repair is the selected piece.
                if (Raldavex.Button(rep, "Repair",
                      tool.GetSelectedPiece() == repair ? Btn.Primary : Btn.Secondary,
                      "ph-wrench"))
                {
                    Select(p, repair);
                    Raldavex.EndFrame();
                    return;
                }
                Raldavex.Tip(rep, "Hit a damaged piece to restore it");
                right = rep.x - 8f;
            }

            // Takes whatever width the header buttons leave after a 70-point label, but never less
            // than 120.
            Rect searchRect = new Rect(x + 70f, y, Mathf.Max(120f, right - (x + 70f)), 32f);
            if (Raldavex.Submitted(SearchId) && _search.Length > 0)
            {
                // Submitting the search selects the first result.
                Piece direct = Visible(p, tool, all).FirstOrDefault();
                if (direct != null)
                {
                    Select(p, direct);
                    Raldavex.EndFrame();
                    return;
                }
            }
            string search = Raldavex.Field(searchRect, SearchId, _search, 40, "Search every piece…");
            // Exposed through Typing so other code can tell the keyboard belongs to the field.
            Typing = Raldavex.Focused(SearchId);

            if (search != _search)
            {
                _search = search;
            }
            y += 44f;

            // Favorites ────────────────────────────────────────────────────────────
            Raldavex.Label(new Rect(x, y, iw, 14f), Raldavex.Kicker("Favorites"), 11f, Raldavex.N500);
            Raldavex.Label(new Rect(x, y, iw, 14f),
                      RaldavexPad.On ? "X on a piece to add · X here to clear" : "Right-click a piece to add · drag to reorder · 1–8", 11f, Raldavex.N500,
                      align: TextAnchor.MiddleRight);
            y += 18f;

            // Cells are 50 points on a 58-point pitch, so the eight slots span 7×58+50 = 456
            // points, and the hint text takes the rest of the row.
            const float cell = 50f;
            const float step = 58f;
            Rect[] slots = new Rect[_fav.Length];
            for (int i = 0; i < _fav.Length; i++)
            {
                Rect r = slots[i] = new Rect(x + i * step, y, cell, cell);
                // Null when the saved key is not among this tool's available pieces.
                Piece piece = Find(all, _fav[i]);
                // Hovered, not held: the slot the cursor is over rather than where the drag began, so it can be dropped onto
                // an empty slot as well.
                bool lit = Raldavex.Hover(r);
                bool target = _dragging && lit;
                Raldavex.Fill(r, target ? Raldavex.A(Raldavex.A900, 0.9f) : Raldavex.SlotBg, 8f);
                // The drop target gets the accent ring, and the currently selected piece a lighter
                // accent.
                Raldavex.Ring(r, target ? Raldavex.Accent : piece != null && piece == tool.GetSelectedPiece() ? Raldavex.A600 : Raldavex.N800, 8f);
                Raldavex.Label(new Rect(r.x + 5f, r.y + 3f, 12f, 12f), (i + 1).ToString(), 10f, Raldavex.N500);
                if (piece != null)
                {
                    // A piece the player cannot afford right now is drawn at 45% opacity.
                    bool ok = p.HaveRequirements(piece, Player.RequirementMode.CanBuild);
                    Raldavex.Sprite(new Rect(r.x + 11f, r.y + 11f, 28f, 28f), piece.m_icon, ok ? 1f : 0.45f);
                    if (lit && !_dragging)
                    {
                        _hover = piece;
                        _hoverRect = r;
                    }
                }
                else if (_fav[i] != null)
                {
                    // A saved favorite whose piece the player no longer has unlocked (different tool, other save).
                    Raldavex.Icon(r, "ph-lock-simple", 14f, Raldavex.N700);
                }
                if (RaldavexPad.On)
                {
                    // Gamepad: press builds with the piece. The secondary press clears a filled or
                    // locked slot. An empty slot is only registered as a navigation target.
                    if (piece != null && Raldavex.Pressed(r))
                    {
                        Select(p, piece);
                        Raldavex.EndFrame();
                        return;
                    }
                    if (_fav[i] != null && Raldavex.Pressed(r, 1))
                    {
                        _fav[i] = null;
                        Save(p);
                    }
                    else if (piece == null && _fav[i] == null)
                    {
                        RaldavexPad.Register(r, PadKind.Button);
                    }
                }
                else if (e.type == EventType.MouseDown && lit && !Raldavex.Blocked)
                {
                    if (e.button == 1)
                    {
                        _fav[i] = null;
                        Save(p);
                        e.Use();
                    }
                    else if (e.button == 0 && _fav[i] != null)
                    {
                        _dragFav = i;
                        _drag = piece;
                        _pressAt = GUIUtility.GUIToScreenPoint(e.mousePosition);
                        _dragging = false;
                        e.Use();
                    }
                }
            }
            // The hint starts just right of the eighth slot and runs to the panel's inner right
            // edge.
            float hintX = x + 8 * step + 8f;
            Raldavex.Label(new Rect(hintX, y, x + iw - hintX, cell),
                      RaldavexPad.On ? "A: build with it · X: favorite\nLT / RT: tabs · B: close" : "Pick Piece  " + PickKeyName + "\nlooks at a piece and selects it",
                      11f, Raldavex.N500, W.Regular, TextAnchor.MiddleRight, true);
            y += cell + 14f;

            // Tabs (hidden while searching) ────────────────────────────────────────
            if (_search.Length == 0)
            {
                // labels and idx stay parallel: position k shows labels[k] and stands for the _tab
                // value idx[k].
                List<string> labels = new List<string> { "Recent", "All" };
                List<int> idx = new List<int> { RecentTab, AllTab };
                for (int i = 0; i < cats.Count; i++)
                {
                    // Categories with nothing unlocked are hidden, except the open one.
                    if (p.GetAvailableBuildPiecesInCategory(cats[i]) > 0 || i == _tab)
                    {
                        labels.Add(RaldavexBuild.CatLabel(tool, i));
                        idx.Add(i);
                    }
                }
                int current = idx.IndexOf(_tab);
                // Gamepad tab switching runs only on Repaint, so a shoulder press moves one tab
                // per frame rather than once per GUI event. It wraps: with 5 tabs, left from
                // position 0 gives (0+5-1)%5 = 4.
                if (e.type == EventType.Repaint && current >= 0)
                {
                    if (RaldavexPad.SubLeft())
                    {
                        _tab = idx[(current + idx.Count - 1) % idx.Count];
                        // Each tab has different materials, so the filter is reset whenever the
                        // tab changes.
                        _material = "";
                    }
                    else if (RaldavexPad.SubRight())
                    {
                        _tab = idx[(current + 1) % idx.Count];
                        _material = "";
                    }
                    current = idx.IndexOf(_tab);
                }
                // Seg returns the clicked segment or a negative value when nothing was clicked.
                int pick = Raldavex.Seg(x, y, labels.ToArray(), current);
                if (pick >= 0 && idx[pick] != _tab)
                {
                    _tab = idx[pick];
                    _material = "";
                }
                y += 38f;

                // The distinct materials among the current tab's pieces. "Other" is ordered under
                // the key "~" instead of its own name.
                List<string> mats = TabPieces(p, tool, all).Select(MaterialOf).Distinct().OrderBy(m => m == "Other" ? "~" : m).ToList();
                // The material bar is shown only when the tab has at least two materials.
                if (mats.Count > 1)
                {
                    List<string> segs = new List<string> { "All materials" };
                    segs.AddRange(mats);
                    int matSel = _material.Length == 0 ? 0 : segs.IndexOf(_material);
                    // A stored material missing from this tab falls back to "All materials".
                    if (matSel < 0)
                    {
                        _material = "";
                        matSel = 0;
                    }
                    int pickMat = Raldavex.Seg(x, y, segs.ToArray(), matSel, null, 26f);
                    if (pickMat >= 0)
                    {
                        _material = pickMat == 0 ? "" : segs[pickMat];
                    }
                    y += 36f;
                }
            }
            else
            {
                Raldavex.Label(new Rect(x, y, iw, 30f), "Results from every category", 12f, Raldavex.N400);
                y += 38f;
            }

            // Grid ─────────────────────────────────────────────────────────────────
            List<Piece> pieces = Visible(p, tool, all);
            // The grid fills from the current y down to 14 points above the panel's bottom edge.
            Grid(new Rect(x, y, iw, panel.yMax - 14f - y), p, tool, pieces);

            // Drag and drop onto the favorite slots; a press that never moved is a click.
            if (_drag != null)
            {
                // A press only becomes a drag after moving more than 6 screen points. A release
                // before that is treated as a click.
                if (e.type == EventType.MouseDrag && (GUIUtility.GUIToScreenPoint(e.mousePosition) - _pressAt).magnitude > 6f)
                {
                    _dragging = true;
                }
                if (_dragging && e.type == EventType.Repaint)
                {
                    // Converted into scaled units so the dragged icon sits under the cursor.
                    Vector2 mp = e.mousePosition / Raldavex.S;
                    Raldavex.Sprite(new Rect(mp.x - 16f, mp.y - 16f, 32f, 32f), _drag.m_icon, 0.85f);
                }
                if (e.type == EventType.MouseUp && e.button == 0)
                {
                    if (_dragging)
                    {
                        // Releasing outside every slot just cancels the drag with no change.
                        for (int i = 0; i < _fav.Length; i++)
                        {
                            if (Raldavex.Hover(slots[i]))
                            {
                                if (_dragFav >= 0)
                                {
                                    // A favorite dragged onto another slot: swap them.
                                    string from = _fav[i];
                                    _fav[i] = _fav[_dragFav];
                                    _fav[_dragFav] = from;
                                    Save(p);
                                }
                                else
                                {
                                    // A drag from the grid assigns the piece to the slot. If it is
                                    // already a favorite elsewhere, SetFavorite swaps it.
                                    SetFavorite(p, i, PrefabKey(_drag));
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A click, not a drag: select the piece.
                        Piece picked = _drag;
                        _drag = null;
                        _dragFav = -1;
                        Select(p, picked);
                        e.Use();
                        Raldavex.EndFrame();
                        return;
                    }
                    // Clears the drag state after any drop, including one that missed every slot.
                    _drag = null;
                    _dragFav = -1;
                    _dragging = false;
                    e.Use();
                }
            }

            // Hover card, last so it draws over everything ─────────────────────────
            if (_hover != null && !_dragging)
            {
                // Skipped while dragging, so the card does not cover the slots being dropped on.
                HoverCard(p, _hover, _hoverRect, panel);
            }
            if (e.type == EventType.Repaint)
            {
                _hover = null;
            }

            // Close on right-click, or on any left click landing outside the panel.
            if (e.type == EventType.MouseDown && e.button == 1 && Time.frameCount > _openedFrame + 1)
            {
                e.Use();
                Close();
            }
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // Every left press is consumed, so no click ever passes through the picker to the
                // game or to other GUI.
                e.Use();
                // Not in the frames right after opening; a click inside the panel drops the search field's focus.
                if (!Raldavex.Hover(panel) && Time.frameCount > _openedFrame + 1)
                {
                    Close();
                }
                else
                {
                    GUIUtility.keyboardControl = 0;
                }
            }
            Raldavex.EndFrame();
        }

        // ── Keys ──────────────────────────────────────────────────────────────────

        private static bool HandleKeys(Player p, List<Piece> all)
        {
            Event e = Event.current;
            if (e.type == EventType.Repaint && RaldavexPad.Back())
            {
                Close();
                return true;
            }
            if (e.type != EventType.KeyDown)
            {
                return false;
            }
            // True while any GUI control holds focus, not only the search field.
            bool typing = GUIUtility.keyboardControl != 0;
            if (e.keyCode == KeyCode.Escape)
            {
                e.Use();
                // The first Escape while typing with text clears the search and drops focus,
                // keeping the picker open. A second Escape closes it.
                if (typing && _search.Length > 0)
                {
                    _search = "";
                    GUIUtility.keyboardControl = 0;
                    return false;
                }
                Close();
                return true;
            }
            // While typing, B and the digits are left to the text field.
            if (typing)
            {
                return false;
            }
            if (e.keyCode == KeyCode.B)
            {
                e.Use();
                OpenCatalog();
                return true;
            }
            // Keys 1..8 select the favorites across the row.
            int digit = e.keyCode >= KeyCode.Alpha1 && e.keyCode <= KeyCode.Alpha8 ? e.keyCode - KeyCode.Alpha1 : -1;
            if (digit >= 0)
            {
                e.Use();
                Piece piece = Find(all, _fav[digit]);
                if (piece != null)
                {
                    Select(p, piece);
                    return true;
                }
            }
            return false;
        }

        // ── Grid ──────────────────────────────────────────────────────────────────

        private static IEnumerable<Piece> TabPieces(Player p, PieceTable tool, List<Piece> all)
        {
            if (_tab == RecentTab)
            {
                return _recent.Select(k => Find(all, k)).Where(x => x != null);
            }
            if (_tab == AllTab)
            {
                return all.Where(x => !x.m_repairPiece);
            }
            Piece.PieceCategory cat = _tab >= 0 && _tab < tool.m_categories.Count ? tool.m_categories[_tab] : tool.GetSelectedCategory();
            return all.Where(x => x.m_category == cat && !x.m_repairPiece);
        }

        /// <summary>
        /// Searching ignores both the tab and the material filter. The trimmed, lowercased query
        /// matches the localized name or the material name anywhere in the text, so one query can
        /// match by either.
        /// </summary>
        private static List<Piece> Visible(Player p, PieceTable tool, List<Piece> all)
        {
            if (_search.Length > 0)
            {
                string q = _search.Trim().ToLowerInvariant();
                return all.Where(x => !x.m_repairPiece
                        && (RaldavexInventory.Loc(x.m_name).ToLowerInvariant().Contains(q) || MaterialOf(x).ToLowerInvariant().Contains(q)))
                    .ToList();
            }
            IEnumerable<Piece> tab = TabPieces(p, tool, all);
            if (_material.Length > 0)
            {
                tab = tab.Where(x => MaterialOf(x) == _material);
            }
            return tab.ToList();
        }

        /// <summary>
        /// Column count comes from an 80-point pitch with 8-point gaps. At the full 728-point width
        /// that gives floor((728−6+8)/80) = 9 columns, each (722−64)/9 ≈ 73.1 wide. The content
        /// height rounds rows up: 20 pieces in 9 columns makes 3 rows, 3×84−4 = 248.
        /// </summary>
        private static void Grid(Rect r, Player p, PieceTable tool, List<Piece> pieces)
        {
            if (pieces.Count == 0)
            {
                string why = _search.Length > 0 ? "Nothing matches “" + _search + "”" : _tab == RecentTab ? "Pieces you place show up here" : "Nothing to build here yet";
                Raldavex.Label(r, why, 13f, Raldavex.N500, align: TextAnchor.MiddleCenter);
                return;
            }
            const float colW = 80f;
            const float rowH = 84f;
            int cols = Mathf.Max(1, Mathf.FloorToInt((r.width - 6f + 8f) / colW));
            float w = (r.width - 6f - (cols - 1) * 8f) / cols;
            float total = (pieces.Count + cols - 1) / cols * rowH - 8f + 4f;

            // A key with no stored position starts at the top.
            _scroll.TryGetValue(ScrollKey, out Vector2 scroll);
            scroll = Raldavex.BeginScroll(r, scroll, total);

            Event e = Event.current;
            Piece selected = tool.GetSelectedPiece();
            Piece click = null;
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece piece = pieces[i];
                // Cells are laid out in scaled units inside the scroll view, with 8-point gaps and
                // a 2-point top margin.
                Rect cell = new Rect((i % cols) * (w + 8f), 2f + (i / cols) * rowH, w, rowH - 8f);
                // A cell counts as hovered only while it is inside the visible part of the scroll
                // view. Scroll is in screen units and cells are in scaled units, hence the
                // division by Raldavex.S.
                bool hover = cell.yMax > scroll.y / Raldavex.S && cell.y < scroll.y / Raldavex.S + r.height && Raldavex.Hover(cell);
                bool ok = p.HaveRequirements(piece, Player.RequirementMode.CanBuild);
                // Favorite cells get a star in their top-right corner.
                bool fav = Array.IndexOf(_fav, PrefabKey(piece)) >= 0;

                Raldavex.Fill(cell, piece == selected ? Raldavex.A900 : hover ? Raldavex.Mix(Raldavex.Surface, Raldavex.Text, 0.94f) : Raldavex.A(Raldavex.Surface, 0.8f), 8f);
                Raldavex.Ring(cell, piece == selected ? Raldavex.Accent : hover ? Raldavex.N600 : Raldavex.N800, 8f);
                Raldavex.Sprite(new Rect(cell.center.x - 16f, cell.y + 10f, 32f, 32f), piece.m_icon, ok ? 1f : 0.45f);
                Raldavex.Label(new Rect(cell.x + 4f, cell.y + 46f, cell.width - 8f, 28f), NameFit(piece, cell.width - 8f), 11f, Raldavex.A(Raldavex.Text, ok ? 0.9f : 0.5f), W.Regular, TextAnchor.UpperCenter, true);
                if (fav)
                {
                    Raldavex.Icon(new Rect(cell.xMax - 18f, cell.y + 4f, 14f, 14f), "ph-star", 11f, Raldavex.Accent);
                }
                if (hover && !_dragging)
                {
                    _hover = piece;
                    // Converted out of scroll-view space by adding the grid's origin and
                    // subtracting the scaled scroll offset, so the card lines up with the cell on
                    // screen.
                    _hoverRect = new Rect(r.x + cell.x, r.y + cell.y - scroll.y / Raldavex.S, cell.width, cell.height);
                }
                if (RaldavexPad.On)
                {
                    // The gamepad press is only recorded here and acted on after the loop.
                    if (Raldavex.Pressed(cell))
                    {
                        click = piece;
                    }
                    if (Raldavex.Pressed(cell, 1))
                    {
                        ToggleFavorite(p, piece);
                    }
                }
                else if (hover && e.type == EventType.MouseDown && !Raldavex.Blocked)
                {
                    if (e.button == 1)
                    {
                        ToggleFavorite(p, piece);
                        e.Use();
                    }
                    else if (e.button == 0)
                    {
                        _drag = piece;
                        _dragFav = -1;
                        _pressAt = GUIUtility.GUIToScreenPoint(e.mousePosition);
                        _dragging = false;
                        e.Use();
                    }
                }
            }
            Raldavex.EndScroll(r, scroll, total);
            // Saved under the same key it was read from, so each tab and filter keeps its own
            // position.
            _scroll[ScrollKey] = scroll;

            if (click != null)
            {
                // Selected only once the scroll view is ended.
                Select(p, click);
            }
        }

        /// <summary>
        /// Cached per piece and rebuilt only when the width changes by 0.5 or more, for example
        /// after a resize. Names are cut to at most two lines at 11 points.
        /// </summary>
        private static string NameFit(Piece piece, float width)
        {
            if (_names.TryGetValue(piece, out KeyValuePair<float, string> hit) && Mathf.Abs(hit.Key - width) < 0.5f)
            {
                return hit.Value;
            }
            string fit = Raldavex.ClampLines(RaldavexInventory.Loc(piece.m_name), 11f, width, 2);
            _names[piece] = new KeyValuePair<float, string>(width, fit);
            return fit;
        }

        private static void HoverCard(Player p, Piece piece, Rect at, Rect panel)
        {
            // Entries that are null, have no item, or need zero of an item are left out and never
            // shown.
            List<Piece.Requirement> items = piece.m_resources == null
                ? new List<Piece.Requirement>()
                : piece.m_resources.Where(q => q != null && q.m_resItem != null && q.m_amount > 0).ToList();
            bool needsStation = piece.m_craftingStation != null;
            bool atStation = !needsStation || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) != null;

            // With 3 items and a station the card is 58 + 3×24 + 30 + 10 = 170 high. With no items
            // it still reserves one row for "Free".
            float h = 58f + Mathf.Max(1, items.Count) * 24f + (needsStation ? 30f : 0f) + 10f;
            float hx = at.xMax + 10f;
            // The card sits right of the hovered cell and flips to the left side if it would pass
            // the screen edge 8 points in.
            if (hx + 240f > Raldavex.W2 - 8f)
            {
                hx = at.x - 10f - 240f;
            }
            // The vertical position is clamped to keep the whole card on screen.
            float hy = Mathf.Clamp(at.y, 8f, Raldavex.H2 - h - 8f);
            Rect card = new Rect(hx, hy, 240f, h);
            Raldavex.Card(card, 2, 8f, Raldavex.Mix(Raldavex.Surface, Raldavex.Bg, 0.6f));

            float cx = card.x + 12f;
            float cw = 216f;
            float cy = card.y + 10f;
            Raldavex.Label(new Rect(cx, cy, cw, 22f), RaldavexInventory.Loc(piece.m_name), 15f, Raldavex.Text, W.Medium);
            cy += 22f;
            Raldavex.Label(new Rect(cx, cy, cw, 18f), MaterialOf(piece) == "Other" ? "" : MaterialOf(piece), 12f, Raldavex.N400);
            cy += 24f;

            Inventory inv = p.GetInventory();
            if (items.Count == 0)
            {
                Raldavex.Label(new Rect(cx, cy, cw, 24f), "Free", 13f, Raldavex.A300);
                cy += 24f;
            }
            // Items of any quality count toward the requirement.
            foreach (Piece.Requirement q in items)
            {
                ItemDrop.ItemData item = q.m_resItem.m_itemData;
                int have = inv.CountItems(item.m_shared.m_name);
                Raldavex.Sprite(new Rect(cx, cy + 3f, 18f, 18f), item.GetIcon(), 1f);
                Raldavex.Label(new Rect(cx + 26f, cy, cw - 90f, 24f), RaldavexInventory.Loc(item.m_shared.m_name), 13f, Raldavex.N200);
                Raldavex.Label(new Rect(cx, cy, cw, 24f), have + " / " + q.m_amount, 13f, have >= q.m_amount ? Raldavex.A300 : Raldavex.Danger, W.SemiBold, TextAnchor.MiddleRight);
                cy += 24f;
            }
            if (needsStation)
            {
                cy += 6f;
                Raldavex.Icon(new Rect(cx, cy, 18f, 24f), atStation ? "ph-check-circle" : "ph-warning", 14f, atStation ? Raldavex.A300 : Raldavex.Danger);
                Raldavex.Label(new Rect(cx + 24f, cy, cw - 24f, 24f), (atStation ? "" : "Needs ") + RaldavexInventory.Loc(piece.m_craftingStation.m_name) + (atStation ? " in range" : " nearby"), 13f, atStation ? Raldavex.N300 : Raldavex.DangerText);
            }
        }

        // ── Pick the piece you are looking at ─────────────────────────────────────

        private static readonly AccessTools.FieldRef<Player, int> F_rayMask =
            AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");
        private static readonly AccessTools.FieldRef<Player, int> F_rotation =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        private static readonly AccessTools.FieldRef<Player, float> F_rotDegrees =
            AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
        private static readonly AccessTools.FieldRef<Character, Transform> F_eye =
            AccessTools.FieldRefAccess<Character, Transform>("m_eye");

        /// <summary>
        /// Raycasts up to 50 units from the camera using the player's remove ray mask. The hit only
        /// counts if it lies within the player's place distance of the eye.
        /// </summary>
        internal static void PickLooked(Player p)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null)
            {
                return;
            }
            Piece piece = null;
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f,
                    F_rayMask(p)) && Vector3.Distance(hit.point, F_eye(p).position) < p.m_maxPlaceDistance)
            {
                piece = hit.collider.GetComponentInParent<Piece>();
                // When the ray hits terrain with no Piece, the closest terrain-modifier piece
                // within 2.5 units is used instead.
                if (piece == null && hit.collider.GetComponent<Heightmap>() != null)
                {
                    piece = TerrainModifier.FindClosestModifierPieceInRange(hit.point, 2.5f);
                }
            }
            if (piece == null)
            {
                p.Message(MessageHud.MessageType.Center, "Look at a building piece to pick it");
                return;
            }
            PieceTable tool = p.GetBuildTool();
            // The looked-at object is matched to the tool's available piece by prefab name, so
            // only unlocked pieces can be picked.
            Piece want = tool != null ? Find(Available(p, tool), PrefabKey(piece)) : null;
            string name = RaldavexInventory.Loc(piece.m_name);
            if (want == null)
            {
                p.Message(MessageHud.MessageType.Center, name + ": not unlocked for this tool");
                return;
            }
            // Skipped when placement cost is disabled. A missing station is reported ahead of
            // missing materials.
            if (!p.PlacementCostDisabled && !p.HaveRequirements(want, Player.RequirementMode.CanBuild))
            {
                bool ok = want.m_craftingStation == null
                    || CraftingStation.HaveBuildStationInRange(want.m_craftingStation.m_name, p.transform.position) != null;
                p.Message(MessageHud.MessageType.Center,
                    name + ": " + (ok ? "missing materials" : "needs " + RaldavexInventory.Loc(want.m_craftingStation.m_name) + " nearby"));
                return;
            }
            if (!p.SetSelectedPiece(want))
            {
                return;
            }
            // Copies the target's yaw as a count of rotation steps. A 90° yaw with 22.5° steps
            // gives 4. Max guards against a step size below 1.
            F_rotation(p) = (int)Math.Round(piece.transform.rotation.eulerAngles.y / Mathf.Max(1f, F_rotDegrees(p)));
            p.PlayButtonSound();
        }
    }
}
