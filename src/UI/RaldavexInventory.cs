// RaldavexInventory.cs - chest and inventory screen.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using GalbeBex.Compat;
using GalbeBex.Guilds;

namespace GalbeBex.UI
{
    /// <summary>
    /// Draws a full replacement for the game's inventory and chest screen with immediate-mode GUI,
    /// while the game's own InventoryGui keeps running underneath and still owns every item move.
    /// Private InventoryGui fields and handlers are reached through reflection: clicks on the drawn
    /// slots are turned into calls to its select, right-click, drag, take-all and stack-all
    /// handlers, so splits, swaps and transfers follow the game's rules. AfterVanillaUpdate runs
    /// every frame after the game's update: it notices opening and closing, chooses the starting
    /// tab, suppresses tooltips and hides the game's own panels. Draw then renders the header and
    /// either the crafting or character tab, or three columns: equipment, pack and item detail, or
    /// detail, pack and chest. Static state shared across frames includes the selected item with
    /// its owning inventory, a pending mouse press, the current tab and the cached stat rows of the
    /// shown item.
    /// </summary>
    public static class RaldavexInventory
    {
        /// <summary>
        /// Handles to private InventoryGui fields. If a field is not found the handle is null, and
        /// Get then returns null instead of throwing.
        /// </summary>
        static readonly System.Reflection.FieldInfo F_root = AccessTools.Field(typeof(InventoryGui), "m_inventoryRoot");
        static readonly System.Reflection.FieldInfo F_playerGrid = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
        static readonly System.Reflection.FieldInfo F_containerGrid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        static readonly System.Reflection.FieldInfo F_container = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        static readonly System.Reflection.FieldInfo F_dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        static readonly System.Reflection.FieldInfo F_dragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        static readonly System.Reflection.FieldInfo F_dragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        static readonly System.Reflection.FieldInfo F_dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");

        /// <summary>
        /// Private InventoryGui handlers that the drawn slots and buttons call through Call, which
        /// does nothing when a handle is null.
        /// </summary>
        static readonly System.Reflection.MethodInfo M_selected = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        static readonly System.Reflection.MethodInfo M_rightClick = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");
        static readonly System.Reflection.MethodInfo M_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        static readonly System.Reflection.MethodInfo M_takeAll = AccessTools.Method(typeof(InventoryGui), "OnTakeAll");
        static readonly System.Reflection.MethodInfo M_stackAll = AccessTools.Method(typeof(InventoryGui), "OnStackAll");
        static readonly System.Reflection.MethodInfo M_openSkills = AccessTools.Method(typeof(InventoryGui), "OnOpenSkills");
        static readonly System.Reflection.MethodInfo M_changed = AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// The modifier enum nested in InventoryGrid. Selected converts a plain int into it,
        /// because reflection invocation needs an argument of the enum type. This class passes 0
        /// for ordinary picks and drops and 2 for the ctrl-click and other-side transfer path.
        /// </summary>
        static readonly Type T_modifier = AccessTools.Inner(typeof(InventoryGrid), "Modifier");

        /// <summary>
        /// Accessors for the nine equipment slots on the humanoid. The index order matches
        /// EquipLabels and EquipIcons. Equipped lays them out three to a row, and ValidateSelection
        /// falls back to indexes 0 and 1 (right, then left item) when nothing is selected.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] F_equip =
        {
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem"),
        };

        static InventoryGui Gui { get { return InventoryGui.instance; } }
        /// <summary>
        /// Reads a reflected field from the live InventoryGui. Null comes back when there is no
        /// instance, no field handle, a value of another type, or any reflection exception, so
        /// every caller must cope with null.
        /// </summary>
        static T Get<T>(System.Reflection.FieldInfo f) where T : class
        {
            try { return Gui == null || f == null ? null : f.GetValue(Gui) as T; }
            catch { return null; }
        }
        static InventoryGrid PlayerGrid { get { return Get<InventoryGrid>(F_playerGrid); } }
        static InventoryGrid ContainerGrid { get { return Get<InventoryGrid>(F_containerGrid); } }
        static Container OpenContainer { get { return Get<Container>(F_container); } }
        static ItemDrop.ItemData DragItem { get { return Get<ItemDrop.ItemData>(F_dragItem); } }
        static Inventory DragInv { get { return Get<Inventory>(F_dragInv); } }
        /// <summary>
        /// Unboxes the drag amount. It is 0 when there is no InventoryGui or the read fails, which
        /// makes Slot show the full stack and DragGhost skip its counter.
        /// </summary>
        static int DragAmount { get { try { return Gui != null ? (int)F_dragAmount.GetValue(Gui) : 0; } catch { return 0; } } }

        /// <summary>
        /// Reflected values may be a Component or a GameObject; this maps either one to its
        /// GameObject and anything else to null.
        /// </summary>
        static GameObject GO(object o)
        {
            var c = o as Component;
            if (c != null) return c.gameObject;
            return o as GameObject;
        }

        /// <summary>
        /// Invokes an InventoryGui method on the live instance. Reflection wraps exceptions thrown
        /// inside the target, so the inner exception's message is logged when present, and the
        /// failure never escapes into the GUI pass.
        /// </summary>
        static void Call(System.Reflection.MethodInfo m, params object[] args)
        {
            if (m == null || Gui == null) return;
            try { m.Invoke(Gui, args); }
            catch (Exception e) { Plugin.Log.LogWarning("Inventory: " + m.Name + " failed: " + (e.InnerException ?? e).Message); }
        }
        /// <summary>
        /// Routes a click into the game's slot-selection handler, which either picks an item up
        /// into the drag state or drops the dragged item at pos, depending on the game's own state.
        /// </summary>
        static void Selected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, int modifier)
        {
            if (grid == null || T_modifier == null) return;
            Call(M_selected, grid, item, pos, Enum.ToObject(T_modifier, modifier));
        }
        /// <summary>
        /// Ends any drag by calling SetupDragItem with no item and no inventory. It only makes the
        /// call when a drag is actually held.
        /// </summary>
        static void CancelDrag() { if (DragItem != null) Call(M_setupDrag, null, null, 1); }
        /// <summary>
        /// Calls Inventory.Changed whatever its parameter list is: each bool parameter receives
        /// false, and every other parameter receives its declared default or null. Only SortPack
        /// uses this, which is why the warning speaks of sorting.
        /// </summary>
        static void InvChanged(Inventory inv)
        {
            if (M_changed == null || inv == null) return;
            try
            {
                var args = M_changed.GetParameters().Select(p =>
                    p.ParameterType == typeof(bool) ? (object)false : (p.HasDefaultValue ? p.DefaultValue : null)).ToArray();
                M_changed.Invoke(inv, args);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Inventory: sort failed: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>
        /// The whole screen is gated by this config switch; when it is off or missing, Covering is
        /// false and the game's own screen is left alone.
        /// </summary>
        public static bool Enabled { get { return UiConfig.NocturneScreens != null && UiConfig.NocturneScreens.Value; } }

        // ----- screen state -------------------------------------------------

        static bool _fallback;
        /// <summary>
        /// 0 is the inventory view, 1 crafting and 4 character. GoTab never stores 2, 3, 5 or 6,
        /// because those values close this screen and open another.
        /// </summary>
        static int _tab;
        /// <summary>
        /// A tab requested from elsewhere. It is applied and reset to -1 on the next frame where
        /// the screen turns visible.
        /// </summary>
        public static int PendingTab = -1;
        static bool _wasVisible;
        /// <summary>
        /// Starting at -99 keeps the first frames from being treated as just after a close:
        /// unscaledTime minus -99 is at least 99, far above the 0.6 s window.
        /// </summary>
        static float _closedAt = -99f; // tooltips stay suppressed for a moment after closing

        /// <summary>
        /// The item shown in the detail column and the inventory it was taken from. _selInv decides
        /// between Take and Equip or Eat, and ValidateSelection checks both every frame before the
        /// columns are drawn.
        /// </summary>
        static ItemDrop.ItemData _sel;
        static Inventory _selInv;

        /// <summary>
        /// Where the left button went down on a slot. A release over the same slot cancels the drag
        /// that the press started, so a plain click inspects an item without moving it.
        /// </summary>
        class Press { public InventoryGrid Grid; public Vector2i Pos; }
        static Press _press;
        /// <summary>
        /// Whether the game's inventory visuals are currently hidden by this class. It lets
        /// AfterVanillaUpdate un-hide them once after they are no longer wanted.
        /// </summary>
        static bool _hiding;

        /// <summary>
        /// True only while this screen replaces the game's: the feature is enabled, a local player
        /// exists, the inventory is visible, no fallback is set and the guild window is not open.
        /// </summary>
        public static bool Covering()
        {
            if (!Enabled || Player.m_localPlayer == null || Gui == null || !InventoryGui.IsVisible()) return false;
            if (_fallback || GuildWindow.Visible) return false;
            return true;
        }

        // Runs in InventoryGui.Update's postfix, so the native handling of whatever opened it has already happened.
        internal static void AfterVanillaUpdate()
        {
            // Without an InventoryGui there is nothing to follow; the state below is left
            // untouched until one exists.
            if (Gui == null) return;
            bool visible = InventoryGui.IsVisible();
            // When the screen closes, any press that was in progress and the fallback flag are
            // dropped, so the next opening starts clean.
            if (!visible) { _fallback = false; _press = null; }

            // Runs once on the frame the inventory turns visible.
            if (visible && !_wasVisible)
            {
                var p = Player.m_localPlayer;
                // Opening at a crafting station without a chest starts on the crafting tab; any
                // other opening starts on the inventory view.
                _tab = p != null && p.GetCurrentCraftingStation() != null && OpenContainer == null ? 1 : 0;
                RaldavexCraft.OnOpen();
                RaldavexCharacter.OnOpen();
                // PendingTab is applied after both OnOpen calls, so the requested tab wins over
                // the default chosen just above.
                if (PendingTab >= 0) { int t = PendingTab; PendingTab = -1; GoTab(t); }
            }
            if (!visible && _wasVisible) _closedAt = Time.unscaledTime;
            _wasVisible = visible;

            // Game tooltips are hidden while this screen covers the game's and for 0.6 s of
            // unscaled time after closing. Exceptions from the tooltip call are ignored.
            if (Enabled && (Covering() || Time.unscaledTime - _closedAt < 0.6f))
            {
                try { UITooltip.HideTooltip(); } catch { }
            }

            // While visible, the game's panels are hidden exactly when this screen covers them.
            // While closed they stay hidden only if they already were and the feature is still
            // enabled, so turning the feature off restores them.
            bool want = visible ? Covering() : _hiding && Enabled;
            // When nothing is hidden and nothing should be, the panels are left as they are and no
            // SetHidden calls are made.
            if (!want && !_hiding) return;

            // The same flag goes to the inventory root, the game's drag icon and both key-hint
            // panels, so they appear and disappear together.
            RaldavexHud.SetHidden(GO(F_root.GetValue(Gui)), want);
            GameObject dragGo = GO(F_dragGo.GetValue(Gui));
            if (dragGo != null) RaldavexHud.SetHidden(dragGo, want);

            var hints = KeyHints.instance;
            if (hints != null)
            {
                if (hints.m_inventoryHints != null) RaldavexHud.SetHidden(GO(hints.m_inventoryHints), want);
                if (hints.m_inventoryWithContainerHints != null) RaldavexHud.SetHidden(GO(hints.m_inventoryWithContainerHints), want);
            }
            // Recorded last, so the next frame knows whether a restore is still due.
            _hiding = want;
        }

        public static void Draw()
        {
            if (!Covering()) return;
            var p = Player.m_localPlayer;
            // The configured UI scale is used only when it is above 0.1, otherwise 1. The frame
            // scale is screen height over 900 times that, clamped to 0.6 to 4; for example, 1080
            // px at scale 1 gives 1.2.
            float s = GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f ? GuildConfig.UiScale.Value : 1f;
            Raldavex.BeginFrame(Mathf.Clamp(Screen.height / 900f * s, 0.6f, 4f));
            // A low GUI.depth keeps this screen's OnGUI drawing in front of GUI drawn at higher
            // depths.
            GUI.depth = -90;
            // Input is unblocked for the key handling; Blocked is set again further down once the
            // item menu state is known.
            Raldavex.Blocked = false;
            float W = Raldavex.W2, H = Raldavex.H2;
            Backblur.Draw(0.6f);
            // Tab hotkeys are read before anything is drawn, and are ignored while the item menu
            // is open; if one switches tabs, the frame ends at once.
            if (!RaldavexItemMenu.Open && HandleKeys()) { Raldavex.EndFrame(); return; }
            // The pad's back input cancels a drag. It is tested only on Repaint so it acts once
            // per frame and not once per GUI event.
            if (DragItem != null && Event.current.type == EventType.Repaint && RaldavexPad.Back()) CancelDrag();
            // Dialogs sit above this screen in the draw order, so their clicks have to reach them first.
            Raldavex.Blocked = RaldavexItemMenu.Open;
            float M = RaldavexShell.Pad(W);
            var inv = p.GetInventory();
            // While a chest is open, the header is told that tab 0 is active whatever _tab holds.
            int clicked = RaldavexShell.Header(M, M, W - 2 * M,
                OpenContainer != null ? 0 : _tab, inv, p, null);
            // A tab clicked in the header takes effect right away and ends the frame, so nothing
            // is drawn for the old tab.
            if (clicked >= 0) { GoTab(clicked); Raldavex.EndFrame(); return; }
            float top = RaldavexShell.Top(M);
            var body = new Rect(M, top, W - 2 * M, H - top - M);

            // Crafting and character views replace the three columns only when no chest is open.
            // Any drag is cancelled first, because no grid is drawn that could receive it.
            if ((_tab == 1 || _tab == 4) && OpenContainer == null)
            {
                CancelDrag();
                if (_tab == 1) RaldavexCraft.Draw(body, p); else RaldavexCharacter.Draw(body, p);
                Raldavex.EndFrame();
                return;
            }

            // Done before the columns are drawn, so Detail never shows an item that has left its
            // inventory.
            ValidateSelection(p);
            // Below 1100 units of width, a tighter column split is used.
            bool narrow = W < 1100f;
            Rect[] col = OpenContainer != null
                ? Raldavex.Columns(body, 16f, 220f, 0.75f, 0f, 1.5f, 300f, 1.1f)
                : narrow
                    ? Raldavex.Columns(body, 16f, 170f, 0.6f, 0f, 1.6f, 200f, 0.75f)
                    : Raldavex.Columns(body, 16f, 220f, 0.7f, 0f, 1.6f, 260f, 0.85f);

            // With a chest open, the order is detail, pack, chest, so the two grids sit side by
            // side; otherwise it is equipment, pack, detail.
            if (OpenContainer != null)
            {
                Detail(col[0], p, true);
                Pack(col[1], p, inv, OpenContainer);
                Chest(col[2], p, OpenContainer);
            }
            else
            {
                Equipped(col[0], p, inv);
                Pack(col[1], p, inv, null);
                Detail(col[2], p, false);
            }

            // Drawn after the columns so the icon that follows the cursor stays on top of the
            // slots.
            DragGhost();

            // Releasing over nothing cancels the drag.
            var e = Event.current;
            // Slots and wheel cells consume a left release and clear _press themselves. A release
            // that reaches this point landed on no target, so the drag is dropped.
            if (e.type == EventType.MouseUp && e.button == 0 && _press != null) { CancelDrag(); _press = null; }
            // The item menu is drawn last, which places it above everything else on this screen.
            RaldavexItemMenu.Draw(p);
            Raldavex.EndFrame();
        }

        /// <summary>
        /// Acts only on KeyDown and only when no text field holds keyboard focus. C and K toggle:
        /// pressing C while on crafting goes back to the inventory view, and the same applies to K
        /// and the character tab.
        /// </summary>
        static bool HandleKeys()
        {
            var e = Event.current;
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0) return false;
            int tab = -1;
            switch (e.keyCode)
            {
                case KeyCode.C: tab = _tab == 1 ? 0 : 1; break;
                case KeyCode.B: tab = 2; break;
                case KeyCode.M: tab = 3; break;
                case KeyCode.K: tab = _tab == 4 ? 0 : 4; break;
                case KeyCode.P: tab = 6; break;
                default: return false;
            }
            // The key is consumed so no other GUI code sees it in the same event.
            e.Use(); GoTab(tab); return true;
        }

        /// <summary>
        /// Switches the screen or hands off to another one. Tabs 2, 3, 5 and 6 hide the inventory
        /// before opening their target; 0, 1 and 4 only change _tab, and 1 and 4 also reset their
        /// view.
        /// </summary>
        static void GoTab(int tab)
        {
            // Called before any switch, including one that ends up refused.
            RaldavexShell.Remember();
            var p = Player.m_localPlayer;
            switch (tab)
            {
                case 0: _tab = 0; break;
                case 1: _tab = 1; RaldavexCraft.OnOpen(); break;
                case 2:
                {
                    // The build tab needs the first carried item that has build pieces. It is
                    // equipped if it is not already, and the build screen is opened after the
                    // inventory hides.
                    var held = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
                    // With no such item a centre message is shown and the tab stays unchanged.
                    if (held == null) { Center("You need a building tool, like a hammer."); return; }
                    if (!p.IsItemEquiped(held)) p.EquipItem(held, true);
                    InventoryGui.instance.Hide(); RaldavexBuild.OpenSoon();
                    break;
                }
                case 3:
                    InventoryGui.instance.Hide();
                    if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                    break;
                case 4: _tab = 4; RaldavexCharacter.OnOpen(); break;
                case 5:
                    InventoryGui.instance.Hide();
                    if (!GuildWindow.Visible) GuildWindow.Open(null);
                    break;
                case 6:
                    InventoryGui.instance.Hide();
                    RaldavexSocial.Open(-1);
                    break;
            }
        }

        /// <summary>
        /// Shows a centre-screen message. A missing HUD or any exception is silently ignored.
        /// </summary>
        static void Center(string text)
        {
            try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true); } catch { }
        }

        /// <summary>
        /// Keeps _sel valid. A selection is dropped if its inventory is null, no longer contains
        /// it, or is neither the player's inventory nor the inventory of the open chest.
        /// </summary>
        static void ValidateSelection(Player p)
        {
            if (_sel != null && (_selInv == null || !_selInv.ContainsItem(_sel) ||
                (_selInv != p.GetInventory() && (OpenContainer == null || _selInv != OpenContainer.GetInventory()))))
            { _sel = null; _selInv = null; }
            // With nothing selected, the fallback is the right-hand item, then the left-hand item,
            // then the first pack item in grid order.
            if (_sel == null)
            {
                var inv = p.GetInventory();
                _sel = F_equip[0](p) ?? F_equip[1](p) ?? inv.GetAllItemsInGridOrder().FirstOrDefault();
                // The equipped fallbacks are checked for membership in the inventory; if the check
                // fails, the selection stays empty.
                if (_sel != null && !inv.ContainsItem(_sel)) _sel = null;
                _selInv = _sel != null ? inv : null;
            }
        }

        // ----- the character block on the left ------------------------------

        internal static void Showcase(Rect r, GameObject prefab, Sprite icon)
        {
            // Tries to render the 3D model of the dropped prefab. When that returns false and an
            // icon exists, the icon is drawn centred at 62% of the width instead.
            Glow(r, 0.22f, 8f);
            Raldavex.Stage(r, false);
            if (!RaldavexPortrait.DrawModel(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), prefab)
                && icon != null)
            {
                float z = r.width * 0.62f;
                Raldavex.Sprite(new Rect(r.x + (r.width - z) / 2f, r.y + (r.height - z) / 2f, z, z), icon, 1f);
            }
            Raldavex.Ring(r, Raldavex.Accent, 8f, 1f);
        }

        /// <summary>
        /// Labels and icon names for the nine slots, in F_equip order.
        /// </summary>
        static readonly string[] EquipLabels = { "Main hand", "Off hand", "Ammo", "Head", "Chest", "Legs", "Cape", "Belt", "Trinket" };
        static readonly string[] EquipIcons = { "ph-sword", "ph-shield", "ph-arrow-up-right", "ph-hard-hat", "ph-t-shirt", "ph-pants", "ph-coat-hanger", "ph-belt", "ph-diamond" };

        /// <summary>
        /// Left column: a portrait on top, then three rows of equipment slots, then a line of stats
        /// at the bottom.
        /// </summary>
        static void Equipped(Rect r, Player p, Inventory inv)
        {
            Raldavex.Card(r);
            float x = r.x + 14f, w = r.width - 28f, y = r.y + 14f;
            Raldavex.Label(new Rect(x, y, w, 14), Raldavex.Kicker("Equipped"), 11, Raldavex.N500); y += 24;

            // The portrait takes what the three slot rows and the stats line leave.
            float gap = 6f, cellW = (w - 2 * gap) / 3f, cell = Mathf.Clamp(cellW * 0.8f, 52f, 64f);
            // Portrait height is whatever is left after the bottom padding, the stats line, the
            // gaps and three slot rows, with a minimum of 60. For example, r.y 0, r.yMax 700, y 38
            // and cell 64 give 700-14-30-10-192-12-10-38 = 394.
            float model = Mathf.Max(60f, r.yMax - 14f - 30f - 10f - 3 * cell - 2 * gap - 10f - y);
            var portrait = new Rect(x, y, w, model);
            Raldavex.Stage(portrait, true);
            var myGuild = GuildClient.Mine;
            // The model area is shortened by 44 when a guild line is shown under the name, and by
            // 28 otherwise.
            if (RaldavexPortrait.Draw(new Rect(portrait.x + 4f, portrait.y + 4f, portrait.width - 8f,
                    portrait.height - (myGuild != null ? 44 : 28)), p))
            {
                float ty = portrait.yMax - (myGuild != null ? 40 : 24);
                Raldavex.Label(new Rect(portrait.x, ty, portrait.width, 18), Raldavex.Kicker(p.GetPlayerName()), 11, Raldavex.N400, W.Regular, TextAnchor.MiddleCenter);
                if (myGuild != null)
                    Raldavex.Label(new Rect(portrait.x, ty + 18, portrait.width, 16), "[" + myGuild.Tag + "] " + myGuild.Name, 11, Raldavex.A400, W.Regular, TextAnchor.MiddleCenter);
            }
            else
            {
                // If the portrait cannot be drawn, the name and guild are centred in the empty
                // stage instead.
                Raldavex.Label(new Rect(portrait.x, portrait.y + model / 2f - 14, portrait.width, 20),
                    Raldavex.Kicker(p.GetPlayerName()), 12, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter);
                if (myGuild != null)
                    Raldavex.Label(new Rect(portrait.x, portrait.y + model / 2f + 6, portrait.width, 18),
                        "[" + myGuild.Tag + "] " + myGuild.Name, 12, Raldavex.A400, W.Regular, TextAnchor.MiddleCenter);
            }
            y += model + 10;

            // Three columns for the nine equipment slots, hands first.
            for (int i = 0; i < F_equip.Length; i++)
            {
                // Slot i sits in column i % 3 and row i / 3; slot 4 (chest), for example, is in
                // the middle of the second row.
                var cellR = new Rect(x + (i % 3) * (cellW + gap), y + (i / 3) * (cell + gap), cellW, cell);
                var it = F_equip[i](p);
                bool selected = it != null && it == _sel, hov = Raldavex.Hover(cellR);
                if (selected) Glow(cellR, 0.22f, 8f);
                Raldavex.Fill(cellR, selected ? Raldavex.A900 : Raldavex.SlotBg, 8f);
                Raldavex.Ring(cellR, selected ? Raldavex.Accent : hov ? Raldavex.N600 : Raldavex.N800, 8f, 1f);
                if (it != null) RarityTint(cellR, it, selected);
                var icon = new Rect(cellR.x + (cellW - 26f) / 2f, cellR.y + (cell - 26f - 14f) / 2f, 26f, 26f);
                if (it != null) Raldavex.Sprite(icon, it.GetIcon(), 1f);
                else Raldavex.Icon(icon, EquipIcons[i], 19f, Raldavex.N700);
                Raldavex.Label(new Rect(cellR.x, cellR.yMax - 18f, cellW, 12), Raldavex.Kicker(EquipLabels[i]), 9,
                    it != null ? Raldavex.N400 : Raldavex.N600, W.Regular, TextAnchor.MiddleCenter);
                if (it != null) Raldavex.Tip(cellR, Loc(it.m_shared.m_name));
                // Gamepad focus on a filled slot selects it, just like a click.
                if (it != null && RaldavexPad.Focused(cellR)) { _sel = it; _selInv = inv; }
                if (it != null)
                {
                    // Left click selects the equipped item; right click calls UseItem on it, the
                    // same call Detail's Equip and Unequip button makes.
                    if (Raldavex.Pressed(cellR, 0)) { _sel = it; _selInv = inv; }
                    else if (Raldavex.Pressed(cellR, 1)) p.UseItem(inv, it, true);
                }
            }

            float armor = p.GetBodyArmor();
            float move = 0f;
            // Speed is the sum of the movement modifiers of everything equipped, shown as a whole
            // percent: -0.05 becomes "−5%" with a typographic minus, and 0 becomes "0%".
            foreach (var f in F_equip) { var a = f(p); if (a != null) move += a.m_shared.m_movementModifier; }
            float sy = r.yMax - 14f - 28f;
            float sx = x;
            int speedPct = Mathf.RoundToInt(move * 100f);
            var stats = new List<KeyValuePair<string, string>>();
            // Level is listed only once progression reports ready for this player.
            if (Progression.Ready(p)) stats.Add(new KeyValuePair<string, string>("Level", Progression.Level.ToString()));
            stats.Add(new KeyValuePair<string, string>("Armor", Mathf.RoundToInt(armor).ToString()));
            stats.Add(new KeyValuePair<string, string>("Speed", speedPct != 0 ? (speedPct > 0 ? "+" : "−") + Mathf.Abs(speedPct) + "%" : "0%"));
            foreach (var st in stats)
            {
                float kw = Raldavex.Measure(st.Key, 12).x + 5f;
                float vw = Raldavex.Measure(st.Value, 20, W.Medium).x;
                // Each key and value pair goes to the right of the last one. The first pair that
                // would pass the right edge, with 1 unit of slack, ends the line, so later stats
                // are dropped instead of wrapped.
                if (sx + kw + vw > x + w + 1f) break;
                Raldavex.Label(new Rect(sx, sy, kw + 2f, 28), st.Key, 12, Raldavex.N400, W.Regular, TextAnchor.LowerLeft);
                Raldavex.Label(new Rect(sx + kw, sy - 2f, vw + 4f, 30), st.Value, 20, Raldavex.Text, W.Medium, TextAnchor.LowerLeft);
                sx += kw + vw + 18f;
            }
        }

        const float SlotGap = 6f;

        // Square cells, sized so the whole thing fits instead of scrolling.
        static float CellFor(float innerW, int cols, float availH, int rows)
        {
            // The cell is the smaller of the width fit and the height fit with 6-unit gaps,
            // clamped to 30..96 and floored. For example, 500 wide with 8 columns gives 57.25, and
            // 400 high with 5 rows gives 75.2, so the result is 57.
            float byWidth = (innerW - (cols - 1) * 6f) / cols;
            float byHeight = (availH - (rows - 1) * 6f) / Mathf.Max(1, rows);
            return Mathf.Floor(Mathf.Clamp(Mathf.Min(byWidth, byHeight), 30f, 96f));
        }

        static void Pack(Rect r, Player p, Inventory inv, Container container)
        {
            // Row 0 of the player inventory is drawn as the hotbar and rows 1 and up as the pack.
            Raldavex.Card(r);
            var grid = PlayerGrid;
            int w = inv.GetWidth(), h = inv.GetHeight();
            float x = r.x + 14f, iw = r.width - 28f, y = r.y + 12f;
            // The equipment wheel strip appears under the pack only when no chest is open and the
            // wheel feature is enabled.
            bool wheelRow = container == null && RaldavexWheel.Enabled;

            // The height passed to CellFor excludes headings, gaps and the button row, plus 28 and
            // one extra row when the wheel strip is shown.
            float cell = CellFor(iw, w, r.height - (60 + (wheelRow ? 28 : 0) + 8 + 32 + 12), h + (wheelRow ? 1 : 0));
            // The cell is also capped at 1.25 times a height-based size clamped to 30..64, so it
            // never exceeds 80.
            cell = Mathf.Min(cell, Mathf.Clamp(Raldavex.H2 * 0.07f, 30f, 64f) * 1.25f);
            float gridW = w * cell + (w - 1) * 6f;

            // The bar you act from mid-fight, then what you are carrying.
            Raldavex.Label(new Rect(x, y, iw, 14), Raldavex.Kicker("Hotbar"), 11, Raldavex.N500); y += 20;
            // Only the first eight hotbar columns get a number label, 1 to 8.
            for (int cx = 0; cx < w; cx++)
                Slot(new Rect(x + cx * (cell + 6f), y, cell, cell), grid, inv, new Vector2i(cx, 0), cx < 8 ? (cx + 1).ToString() : null, true);
            y += cell + 8f;

            // Only items on rows 1 and below count as carried. The capacity is the width times the
            // rows below the hotbar: an 8x4 inventory gives 24.
            int carried = inv.GetAllItems().Count(i => i.m_gridPos.y >= 1);
            int carryCap = w * Math.Max(0, h - 1);
            Raldavex.Label(new Rect(x, y, iw, 14), Raldavex.Kicker("Pack"), 11, Raldavex.N500);
            Raldavex.Label(new Rect(x, y, gridW, 14), carried + " / " + carryCap, 12, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
            y += 20;
            for (int cy = 1; cy < h; cy++)
                for (int cx = 0; cx < w; cx++)
                    Slot(new Rect(x + cx * (cell + 6f), y + (cy - 1) * (cell + 6f), cell, cell), grid, inv,
                        new Vector2i(cx, cy), null, false);
            // Moves y past the pack rows. The last row has no trailing gap, so 6 is taken off
            // before the 8-unit spacing is added.
            y += (h - 1) * (cell + 6f) - 6f + 8f;

            if (wheelRow) WheelStrip(new Rect(x, y, gridW, 20f + cell), p, inv, cell);

            float by = r.yMax - 12f - 32f;
            float bx = x;
            float sortW = Raldavex.ButtonWidth("Sort", "ph-sort-ascending", Btn.Secondary, 14);
            if (Raldavex.Button(new Rect(bx, by, sortW, 32f), "Sort", Btn.Secondary, "ph-sort-ascending")) SortPack(inv);
            bx += sortW + 8;
            float stackW = Raldavex.ButtonWidth("Stack to chest", "ph-stack", Btn.Secondary, 14);
            // Stack to chest is disabled when no chest is open, and a tooltip says why.
            if (Raldavex.Button(new Rect(bx, by, stackW, 32f), "Stack to chest", Btn.Secondary, "ph-stack", container == null))
                Call(M_stackAll);
            if (container == null) Raldavex.Tip(new Rect(bx, by, stackW, 32f), "Open a chest first");
            bx += stackW + 12;
            // The hint line depends on whether a gamepad is active and whether a chest is open.
            string hint = RaldavexPad.On
                ? (container != null ? "A: pick up / drop · X or Y: to the other side · LB / RB: screens · B: close"
                    : "A: pick up / drop · X: menu · Y: split half · LB / RB: screens · B: close")
                : (container != null ? "Drag move · Ctrl-click to chest · Shift-drag half · Right-click menu"
                    : "Click inspect · Drag move · Shift-drag half · Right-click menu");
            Raldavex.Label(new Rect(bx, by, r.xMax - 14 - bx, 32f), hint, 11, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
        }

        // The eight wheel sectors, running the same way the wheel itself does: up, then around.
        static readonly string[] WheelDirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        /// <summary>
        /// Eight round wheel cells, labelled by direction. An item can be dropped on a cell by
        /// mouse release or gamepad press; clearing takes the second button; clicking a filled cell
        /// selects its item.
        /// </summary>
        static void WheelStrip(Rect r, Player p, Inventory inv, float cell)
        {
            Raldavex.Label(new Rect(r.x, r.y, r.width, 14), Raldavex.Kicker("Equipment wheel"), 11, Raldavex.N500);
            Raldavex.Label(new Rect(r.x, r.y, r.width, 14),
                RaldavexPad.On ? "A on an item, then A here · hold " + RaldavexPad.Glyph("JoyRadial") + " in game"
                    : "Drag items here · hold " + RaldavexWheel.KeyName + " in game",
                11, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
            // Slot names come from the wheel; each one is resolved to a carried item, and a cell
            // with no item shows the slot's icon dimmed to 40%.
            var names = RaldavexWheel.Slots(p);
            var held = DragItem;
            float y = r.y + 14 + 6;
            var e = Event.current;
            for (int i = 0; i < 8; i++)
            {
                var cellR = new Rect(r.x + i * (cell + 6f), y, cell, cell);
                // The highlight appears only while an item is being dragged over the cell.
                bool over = held != null && Raldavex.Hover(cellR);
                string slotName = names[i];
                var it = RaldavexWheel.Find(p, slotName);
                if (over) { Raldavex.Fill(cellR, Raldavex.A900, cell / 2f); Raldavex.Ring(cellR, Raldavex.A400, cell / 2f, 1f); Glow(cellR, 0.12f, cell / 2f); }
                else
                {
                    Raldavex.Fill(cellR, Raldavex.SlotBg, cell / 2f);
                    Raldavex.Ring(cellR, slotName != null ? Raldavex.N700 : Raldavex.N800, cell / 2f, 1f);
                }
                Sprite icon = it != null ? it.GetIcon() : RaldavexWheel.IconFor(slotName);
                float z = cell * 0.46f;
                if (icon != null) Raldavex.Sprite(new Rect(cellR.center.x - z / 2f, cellR.center.y - z / 2f - 3f, z, z), icon, it != null ? 1f : 0.4f);
                Raldavex.Label(new Rect(cellR.x, cellR.yMax - 14f, cellR.width, 12), WheelDirs[i], 10, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter);
                if (held == null) Raldavex.Tip(cellR, slotName != null ? Loc(slotName) + " · right-click to clear" : "Drop an item here");
                // With a gamepad active, only the two Pressed checks apply, and the continue skips
                // the mouse-event handling further down.
                if (RaldavexPad.On)
                {
                    if (Raldavex.Pressed(cellR, 0))
                    {
                        if (held != null)
                        {
                            // Items the wheel refuses produce a feed line built from the first
                            // part of their category, such as "Material can’t go on the wheel".
                            // The drag is cancelled either way.
                            if (RaldavexWheel.Wheelable(held)) RaldavexWheel.Assign(p, i, held);
                            else RaldavexHud.AddFeed(Category(held).Split('·')[0].Trim() + " can’t go on the wheel", held.GetIcon());
                            CancelDrag();
                        }
                        else if (it != null) { _sel = it; _selInv = inv; }
                    }
                    else if (Raldavex.Pressed(cellR, 1))
                    {
                        if (held != null) CancelDrag();
                        else RaldavexWheel.Clear(p, i);
                    }
                    continue;
                }
                // Mouse events are handled only when the pointer is inside the cell.
                if (!Raldavex.P(cellR).Contains(e.mousePosition)) continue;
                if (e.type == EventType.MouseUp && e.button == 0 && held != null)
                {
                    if (RaldavexWheel.Wheelable(held)) RaldavexWheel.Assign(p, i, held);
                    else RaldavexHud.AddFeed(Category(held).Split('·')[0].Trim() + " can’t go on the wheel", held.GetIcon());
                    // _press is cleared and the event used, so Draw's release-over-nothing check
                    // does not act on this release a second time.
                    CancelDrag(); _press = null; e.Use();
                }
                else if (e.type == EventType.MouseDown && e.button == 1)
                {
                    if (held != null) CancelDrag();
                    else RaldavexWheel.Clear(p, i);
                    e.Use();
                }
                else if (e.type == EventType.MouseDown && e.button == 0 && held == null && it != null)
                {
                    _sel = it; _selInv = inv; e.Use();
                }
            }
        }

        /// <summary>
        /// Tints a cell with the item's colour from ModCompat.Look at 10% alpha. The coloured ring
        /// is skipped on a selected cell so that its accent ring stays visible; an item with no
        /// look is drawn untinted.
        /// </summary>
        internal static void RarityTint(Rect r, ItemDrop.ItemData it, bool sel)
        {
            var look = ModCompat.Look(it);
            if (look == null) return;
            Raldavex.Fill(r, Raldavex.A(look.Color, 0.1f), 8f);
            if (!sel) Raldavex.Ring(r, Raldavex.A(look.Color, 0.8f), 8f, 1f);
        }

        /// <summary>
        /// Draws one grid cell and then passes it to SlotInput.
        /// </summary>
        static void Slot(Rect r, InventoryGrid grid, Inventory inv, Vector2i pos, string num, bool hotbar)
        {
            var it = inv.GetItemAt(pos.x, pos.y);
            var drag = DragItem;
            // The icon dims to 30% only when the whole stack is being dragged; part of a stack
            // leaves it at full strength.
            bool dragging = it != null && drag == it && DragAmount >= it.m_stack;
            bool selected = it != null && it == _sel;
            bool hov = Raldavex.Hover(r);
            if (selected) Glow(r, 0.28f, 8f);
            Raldavex.Fill(r, selected ? Raldavex.A900 : Raldavex.SlotBg, 8f);
            // The hover ring is brightened only when there is something to act on: an item in the
            // cell or an item being dragged.
            Raldavex.Ring(r, selected ? Raldavex.Accent : hov && (it != null || drag != null) ? Raldavex.N600 : Raldavex.N800, 8f, 1f);
            if (it != null) RarityTint(r, it, selected);
            if (num != null) Raldavex.Label(new Rect(r.x + 6f, r.y + 3f, 16f, 14f), num, 11, Raldavex.N500);
            if (it != null)
            {
                float z = r.width * 0.52f;
                Raldavex.Sprite(new Rect(r.x + (r.width - z) / 2f, r.y + (r.height - z) / 2f, z, z), it.GetIcon(), dragging ? 0.3f : 1f);
                // The count shows what stays behind during a drag: a stack of 20 with 10 dragged
                // shows 10. Counts appear only for stackable items and only when above zero.
                int shown = drag == it ? it.m_stack - DragAmount : it.m_stack;
                if (it.m_shared.m_maxStackSize > 1 && shown > 0)
                    Raldavex.Label(new Rect(r.x, r.yMax - 19f, r.width - 6f, 16), shown.ToString(), 12, Raldavex.Text, W.SemiBold, TextAnchor.MiddleRight);
                // A small accent dot marks equipped items.
                if (it.m_equipped) Raldavex.Fill(new Rect(r.xMax - 10f, r.y + 6f, 5f, 5f), Raldavex.Accent, 2.5f);
                if (it.m_shared.m_useDurability)
                {
                    float max = it.GetMaxDurability(), f = max > 0 ? Mathf.Clamp01(it.m_durability / max) : 0f;
                    // Hotbar slots always show their durability bar; other slots show it only
                    // below 99.9%. The bar turns to the danger colour below 25%.
                    if (hotbar || f < 0.999f)
                        Raldavex.Bar(new Rect(r.x + 8f, r.yMax - 6f, r.width - 16f, 2f), f, f < 0.25f ? Raldavex.Danger : Raldavex.A400, Raldavex.N800);
                }
                // The name tooltip is suppressed during a drag.
                if (drag == null) Raldavex.Tip(r, Loc(it.m_shared.m_name));
            }
            SlotInput(r, grid, inv, pos, it);
        }

        static void SlotInput(Rect r, InventoryGrid grid, Inventory inv, Vector2i pos, ItemDrop.ItemData it)
        {
            var e = Event.current;
            // Gamepad input goes through PadSlot instead.
            if (RaldavexPad.On) { PadSlot(r, grid, inv, pos, it); return; }
            // Mouse events outside the cell, or while the item menu is open, are ignored.
            if (!Raldavex.P(r).Contains(e.mousePosition) || RaldavexItemMenu.Open) return;

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // A press while something is dragged drops it on this slot through the game's
                // handler, whether the slot is empty or not.
                if (DragItem != null) { Selected(grid, it, pos, 0); _press = null; }
                else if (it != null)
                {
                    _sel = it; _selInv = inv;
                    // Ctrl-click or Cmd-click with a chest open uses modifier 2, the path the hint
                    // calls "Ctrl-click to chest". No drag is started, so no press is recorded.
                    if ((e.control || e.command) && OpenContainer != null) Selected(grid, it, pos, 2);
                    else
                    {
                        // Shift-press on a stack drags half of it, rounded down: a stack of 7
                        // drags 3. An ordinary press picks up the whole item, and the slot is
                        // remembered for the release.
                        if (e.shift && it.m_stack > 1) Call(M_setupDrag, it, inv, it.m_stack / 2);
                        else Selected(grid, it, pos, 0);
                        _press = new Press { Grid = grid, Pos = pos };
                    }
                }
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && _press != null)
            {
                if (DragItem != null)
                {
                    // Releasing on the slot where the press started cancels the pick-up, so the
                    // item stays put. Releasing on another slot drops it there.
                    if (_press.Grid == grid && _press.Pos.x == pos.x && _press.Pos.y == pos.y) CancelDrag();
                    else Selected(grid, it, pos, 0);
                }
                _press = null; e.Use();
            }
            else if (e.type == EventType.MouseDown && e.button == 1)
            {
                // Right click while dragging only cancels the drag.
                if (DragItem != null) CancelDrag();
                else if (it != null)
                {
                    _sel = it; _selInv = inv;
                    // Items in the player's own inventory open this screen's item menu, whose
                    // callback can still reach the game's right-click action. Chest items go
                    // straight to the game's right-click handler.
                    if (inv == Player.m_localPlayer.GetInventory())
                        RaldavexItemMenu.Show(it, inv, () => Call(M_rightClick, grid, it, pos));
                    else Call(M_rightClick, grid, it, pos);
                }
                e.Use();
            }
        }

        // The same outcomes as the mouse handling above, through the gamepad.
        static void PadSlot(Rect r, InventoryGrid grid, Inventory inv, Vector2i pos, ItemDrop.ItemData it)
        {
            // Nothing happens while the item menu is open or input is blocked.
            if (RaldavexItemMenu.Open || Raldavex.Blocked) return;
            // SpatialOpen is a constant false, so chestPair is the same as having a chest open.
            bool chestPair = OpenContainer != null || SpatialOpen;

            // Focus selects only when nothing is dragged, so moving across slots during a drag
            // keeps the detail column on the selected item.
            if (RaldavexPad.Focused(r) && it != null && DragItem == null) { _sel = it; _selInv = inv; }

            if (Raldavex.Pressed(r, 0))
            {
                _press = null;
                // The primary press picks up or drops through the game's handler, the same as a
                // mouse press.
                if (DragItem != null) Selected(grid, it, pos, 0);
                else if (it != null) { _sel = it; _selInv = inv; Selected(grid, it, pos, 0); }
            }
            else if (Raldavex.Pressed(r, 1))
            {
                if (DragItem != null) CancelDrag();
                else if (it != null)
                {
                    _sel = it; _selInv = inv;
                    // The second press cancels a drag. Otherwise it opens the item menu for the
                    // player's items when no chest is open, and with a chest open it moves the
                    // item to the other side.
                    if (inv == Player.m_localPlayer.GetInventory() && !chestPair)
                        RaldavexItemMenu.Show(it, inv, () => Call(M_rightClick, grid, it, pos));
                    else if (chestPair) Selected(grid, it, pos, 2);
                    else Call(M_rightClick, grid, it, pos);
                }
            }
            else if (it != null && DragItem == null && RaldavexPad.Focused(r) &&
                     Event.current.type == EventType.Repaint && RaldavexPad.Secondary())
            {
                // The secondary input is read on Repaint only, once per frame. It transfers with a
                // chest open, or drags half of a stack of more than one.
                if (chestPair) Selected(grid, it, pos, 2);
                else if (it.m_stack > 1) Call(M_setupDrag, it, inv, it.m_stack / 2);
            }
        }

        static bool SpatialOpen { get { return false; } }

        /// <summary>
        /// Draws the held item at the cursor, 48 units square and centred on it, with the dragged
        /// count when above one. It runs on Repaint only.
        /// </summary>
        static void DragGhost()
        {
            var drag = DragItem;
            if (drag == null || Event.current.type != EventType.Repaint) return;
            var m = Raldavex.Mouse;
            const float s = 48;
            var r = new Rect(m.x - s / 2f, m.y - s / 2f, s, s);
            Raldavex.Fill(r, Raldavex.A(Raldavex.A900, 0.85f), 8f);
            Raldavex.Ring(r, Raldavex.Accent, 8f, 1f);
            Raldavex.Sprite(new Rect(r.x + 8, r.y + 8, s - 16, s - 16), drag.GetIcon(), 1f);
            int n = DragAmount;
            if (n > 1) Raldavex.Label(new Rect(r.x, r.yMax - 16, r.width - 4, 14), n.ToString(), 11, Raldavex.Text, W.SemiBold, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Four rectangles, each alpha/6, are drawn around r, 12, 9, 6 and 3 units out, from the
        /// outermost inward. The overlaps make the glow denser close to the edge. Nothing is drawn
        /// outside Repaint events.
        /// </summary>
        internal static void Glow(Rect r, float alpha, float radius = 8f)
        {
            if (Event.current.type != EventType.Repaint) return;
            for (int i = 4; i >= 1; i--)
            {
                float g = i * 3f;
                Raldavex.Fill(new Rect(r.x - g, r.y - g, r.width + 2f * g, r.height + 2f * g), Raldavex.A(Raldavex.Accent, alpha / 6f), radius + g);
            }
        }

        /// <summary>
        /// Sort rank per item type; equal ranks are grouped together. Types missing here, such as
        /// non-equipable ammo, get rank 11 in SortPack and go last.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData.ItemType, int> TypeOrder = new Dictionary<ItemDrop.ItemData.ItemType, int>
        {
            { ItemDrop.ItemData.ItemType.OneHandedWeapon, 0 }, { ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0 },
            { ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, 0 }, { ItemDrop.ItemData.ItemType.Bow, 1 },
            { ItemDrop.ItemData.ItemType.Ammo, 2 }, { ItemDrop.ItemData.ItemType.Shield, 3 },
            { ItemDrop.ItemData.ItemType.Helmet, 4 }, { ItemDrop.ItemData.ItemType.Chest, 4 },
            { ItemDrop.ItemData.ItemType.Legs, 4 }, { ItemDrop.ItemData.ItemType.Shoulder, 4 },
            { ItemDrop.ItemData.ItemType.Utility, 5 }, { ItemDrop.ItemData.ItemType.Trinket, 5 },
            { ItemDrop.ItemData.ItemType.Tool, 6 },
            { ItemDrop.ItemData.ItemType.Torch, 6 }, { ItemDrop.ItemData.ItemType.Consumable, 7 },
            { ItemDrop.ItemData.ItemType.Fish, 8 }, { ItemDrop.ItemData.ItemType.Material, 9 },
            { ItemDrop.ItemData.ItemType.Trophie, 10 },
        };

        /// <summary>
        /// Re-lays the pack by assigning grid positions directly. The hotbar row is never touched.
        /// </summary>
        static void SortPack(Inventory inv)
        {
            CancelDrag();
            int w = inv.GetWidth();
            var items = inv.GetAllItems().Where(i => i.m_gridPos.y >= 1).ToList();
            // Order is by type rank, then localized name ignoring case, then higher quality first,
            // then larger stacks first.
            items = items.OrderBy(i => TypeOrder.TryGetValue(i.m_shared.m_itemType, out int o) ? o : 11)
                .ThenBy(i => Loc(i.m_shared.m_name), StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_stack).ToList();
            // Item n goes to column n % w, row 1 + n / w; with w = 8, the eleventh item (n = 10)
            // lands at (2, 2). There is room for all of them, because they were taken from those
            // same rows.
            for (int n = 0; n < items.Count; n++) items[n].m_gridPos = new Vector2i(n % w, 1 + n / w);
            // The positions were written directly into the items, so the inventory is told it
            // changed afterwards.
            InvChanged(inv);
        }

        // ----- item detail --------------------------------------------------

        static List<KeyValuePair<string, string>> _stats = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Shows the selected item: its showcase, title, category, quality, description, stats or
        /// sections, durability, and the Take or Equip, wheel and Drop buttons.
        /// </summary>
        static void Detail(Rect r, Player p, bool compact)
        {
            Raldavex.Card(r, 2);
            var it = _sel;
            float x = r.x + 16f, w = r.width - 32f, y = r.y + 16f;
            if (it == null)
            {
                Raldavex.Label(new Rect(r.x, r.y, r.width, r.height), "Select an item to inspect it",
                    14, Raldavex.N500, W.Regular, TextAnchor.MiddleCenter);
                return;
            }

            // An item from any inventory other than the player's is treated as being in the chest,
            // and its main action becomes Take.
            bool fromContainer = _selInv != null && _selInv != p.GetInventory();

            // The showcase is sized off the screen height.
            float showSize = Mathf.Clamp(Raldavex.H2 * 0.09f, 44f, 72f);
            var showR = new Rect(x, y, showSize, showSize);
            Showcase(showR, it.m_dropPrefab, it.GetIcon());
            float tx = showR.xMax + 14f, tw = r.xMax - 16f - tx;
            var look = ModCompat.Look(it);
            string title = look != null && look.Name != null ? look.Name : Loc(it.m_shared.m_name);
            // The title block is 42 units high, or 62 with the quality row, and is centred
            // vertically against the showcase.
            float ty = showR.y + (showSize - (42f + (it.m_shared.m_maxQuality > 1 ? 20f : 0f))) / 2f;
            Raldavex.Label(new Rect(tx, ty, tw, 24), Raldavex.ClampLines(title, 20, tw, 1, W.Medium), 20,
                look != null ? look.Color : Raldavex.Text, W.Medium);
            // When a look supplies the title and it had to be cut to one line, the full title goes
            // into a tooltip.
            if (look != null && Raldavex.ClampLines(title, 20, tw, 1, W.Medium) != title)
                Raldavex.Tip(new Rect(tx, ty, tw, 24), title);
            ty += 24;
            Raldavex.Label(new Rect(tx, ty, tw, 18), (look != null && !string.IsNullOrEmpty(look.Label) ? look.Label + " · " : "") + Category(it), 13,
                look != null ? Raldavex.Mix(look.Color, Raldavex.N400, 0.6f) : Raldavex.N400);
            ty += 20;
            if (it.m_shared.m_maxQuality > 1) Quality(tx, ty + 2, it.m_quality, it.m_shared.m_maxQuality);
            y += showSize + 10;

            // The description first, clamped to three lines.
            string desc = Loc(it.m_shared.m_description);
            if (!string.IsNullOrEmpty(desc))
            {
                // If the description is cut to three lines, the full text is offered as a tooltip.
                desc = Raldavex.ClampLines(desc, 13, w, 3, W.Regular);
                float dh = Raldavex.WrapHeight(desc, 13, w, W.Regular, 1.5f);
                Raldavex.Label(new Rect(x, y, w, dh), desc, 13, Raldavex.N300, W.Regular, TextAnchor.UpperLeft, true);
                Raldavex.Tip(new Rect(x, y, w, dh), Loc(it.m_shared.m_description).Length > desc.Length ? Loc(it.m_shared.m_description) : null);
                y += dh + 10;
            }

            // Then the stats; with extra sections, stats and sections scroll as one block.
            float by = r.yMax - 16 - 36f - 10f;
            bool worn = it.m_shared.m_useDurability;
            if (worn) by -= 30f;
            var sections = ModCompat.Sections(it);
            // Without extra sections, stat rows are drawn until the next one would reach by; the
            // rest are not shown. With sections, everything goes through DetailScroll.
            if (sections.Count == 0)
            {
                foreach (var st in Stats(it))
                {
                    if (y + 26 > by) break;
                    Raldavex.Label(new Rect(x, y, w * 0.62f, 26), st.Key, 13, Raldavex.N400, W.Regular, TextAnchor.MiddleLeft);
                    Raldavex.Label(new Rect(x + w * 0.38f, y, w * 0.62f, 26), st.Value, 13, Raldavex.Text, W.Medium, TextAnchor.MiddleRight);
                    Raldavex.Rule(x, y + 26, w);
                    y += 27;
                }
            }
            else
            {
                DetailScroll(new Rect(x, y, w, by - y), it, sections, look);
                y = by;
            }

            if (worn)
            {
                float max = it.GetMaxDurability();
                // Durability as a whole percent of the maximum, or 0 when the maximum is not
                // positive. Below 25% the bar uses the danger colour.
                int pct = max > 0 ? Mathf.RoundToInt(it.m_durability / max * 100f) : 0;
                y += 12;
                Raldavex.Label(new Rect(x, y, w, 14), "Durability", 12, Raldavex.N400);
                Raldavex.Label(new Rect(x, y, w, 14), pct + "%", 12, Raldavex.Text, W.Regular, TextAnchor.MiddleRight);
                Raldavex.Bar(new Rect(x, y + 20, w, 4), pct / 100f, pct < 25 ? Raldavex.Danger : Raldavex.A400);
            }

            float ay = r.yMax - 16 - 36f;
            float dropW = Raldavex.ButtonWidth("Drop", null, Btn.Secondary, 14) + 12;
            var inv = _selInv;
            string action;
            bool actionEnabled = true;
            // The main action is Take for chest items, Equip or Unequip for equipable items, and
            // Eat for consumables. Anything else shows its category's first part on a disabled
            // button.
            if (fromContainer) action = "Take";
            else if (it.IsEquipable()) action = p.IsItemEquiped(it) ? "Unequip" : "Equip";
            else if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) action = "Eat";
            else { action = Category(it).Split('·')[0].Trim(); actionEnabled = false; }

            // The wheel button adds the item to the radial menu or takes it off.
            bool canWheel = !fromContainer && RaldavexWheel.Enabled && RaldavexWheel.Wheelable(it);
            float wheelW = canWheel ? 38f : 0f;
            if (Raldavex.Button(new Rect(x, ay, w - dropW - 8 - (canWheel ? wheelW + 8 : 0), 36f), action,
                Btn.Primary, null, !actionEnabled))
            {
                // Take uses the same modifier-2 path as ctrl-click, at the item's current grid
                // position in the chest.
                if (fromContainer) Selected(ContainerGrid, it, it.m_gridPos, 2);
                else p.UseItem(inv, it, true);
            }
            if (canWheel)
            {
                bool on = RaldavexWheel.Contains(p, it);
                var wr = new Rect(x + w - dropW - 8 - wheelW, ay, wheelW, 36f);
                if (Raldavex.Button(wr, "", Btn.Secondary, "ph-circle-dashed", false, on ? Raldavex.Accent : Raldavex.N300))
                {
                    // Toggle returns a slot name only when there is something to report, and that
                    // name is posted to the feed with the item's icon.
                    string slotName = RaldavexWheel.Toggle(p, it);
                    if (slotName != null) RaldavexHud.AddFeed(slotName, it.GetIcon());
                }
                Raldavex.Tip(wr, on ? "Remove from equipment wheel" : "Add to equipment wheel");
            }
            // Drop is disabled for quest items. It drops the whole stack and clears the selection
            // only when the drop succeeds.
            if (Raldavex.Button(new Rect(x + w - dropW, ay, dropW, 36f), "Drop", Btn.Secondary, null, it.m_shared.m_questItem))
            {
                CancelDrag();
                if (p.DropItem(inv, it, it.m_stack)) { _sel = null; _selInv = null; }
            }
        }

        /// <summary>
        /// Draws max diamonds, filled up to q: q = 2, max = 4 gives two filled and two outlined.
        /// The pivot is in screen units, hence the factor Raldavex.S, and the matrix is restored after
        /// each diamond.
        /// </summary>
        static void Quality(float x, float y, int q, int max)
        {
            float size = 7f;
            for (int i = 0; i < max; i++)
            {
                // Diamonds are spaced 13 units apart, starting 5 units in.
                var center = new Vector2((x + 5 + i * 13) * Raldavex.S, (y + 7) * Raldavex.S);
                // The rotation is applied and undone only on Repaint, so layout and input events
                // never see a changed GUI.matrix.
                if (Event.current.type == EventType.Repaint)
                {
                    var mtx = GUI.matrix;
                    GUIUtility.RotateAroundPivot(45f, center);
                    var r = new Rect(x + 5 + i * 13 - size / 2, y + 7 - size / 2, size, size);
                    if (i < q) Raldavex.Fill(r, Raldavex.A300);
                    else Raldavex.Ring(r, Raldavex.A300, 0, 1f);
                    GUI.matrix = mtx;
                }
            }
            // The label starts just past the last diamond, at max × 13 + 6 units.
            Raldavex.Label(new Rect(x + max * 13 + 6, y, 120, 14), Raldavex.Kicker("Quality " + q), 11, Raldavex.A300);
        }

        /// <summary>
        /// Gives other screens the same category text shown in the detail column.
        /// </summary>
        internal static string CategoryOf(ItemDrop.ItemData it) { return Category(it); }

        /// <summary>
        /// An accent box with glow, for other screens that highlight a cell.
        /// </summary>
        internal static void GlowBox(Rect r)
        {
            Glow(r, 0.25f, 8f);
            Raldavex.Fill(r, Raldavex.SlotBg, 8f);
            Raldavex.Ring(r, Raldavex.Accent, 8f, 1f);
        }

        /// <summary>
        /// Maps the item type to a short category name; unknown types become "Misc".
        /// </summary>
        static string Category(ItemDrop.ItemData it)
        {
            string t;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: t = "One-handed"; break;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: t = "Two-handed"; break;
                case ItemDrop.ItemData.ItemType.Bow: t = "Ranged"; break;
                case ItemDrop.ItemData.ItemType.Shield: t = "Shield"; break;
                case ItemDrop.ItemData.ItemType.Helmet: t = "Head armor"; break;
                case ItemDrop.ItemData.ItemType.Chest: t = "Chest armor"; break;
                case ItemDrop.ItemData.ItemType.Legs: t = "Leg armor"; break;
                case ItemDrop.ItemData.ItemType.Shoulder: t = "Cape"; break;
                case ItemDrop.ItemData.ItemType.Utility: t = "Utility"; break;
                case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: t = "Ammo"; break;
                case ItemDrop.ItemData.ItemType.Consumable: t = "Food"; break;
                case ItemDrop.ItemData.ItemType.Material: t = "Material"; break;
                case ItemDrop.ItemData.ItemType.Trophie: t = "Trophy"; break;
                case ItemDrop.ItemData.ItemType.Torch: t = "Torch"; break;
                case ItemDrop.ItemData.ItemType.Tool: t = "Tool"; break;
                case ItemDrop.ItemData.ItemType.Fish: t = "Fish"; break;
                case ItemDrop.ItemData.ItemType.Trinket: t = "Trinket"; break;
                default: t = "Misc"; break;
            }
            var skill = it.m_shared.m_skillType;
            var ty = it.m_shared.m_itemType;
            // Weapons, bows and tools with a skill get a suffix, for example "Two-handed · "
            // followed by the localized skill name.
            if ((ty == ItemDrop.ItemData.ItemType.OneHandedWeapon || ty == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                 ty == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || ty == ItemDrop.ItemData.ItemType.Bow ||
                 ty == ItemDrop.ItemData.ItemType.Tool) && skill != Skills.SkillType.None)
            {
                string s = Loc("$skill_" + skill.ToString().ToLowerInvariant());
                // A localized result beginning with "[" is treated as no translation found, and
                // the suffix is left off.
                if (!s.StartsWith("[")) t += " · " + s;
            }
            return t;
        }

        /// <summary>
        /// Scroll offset of the detail block and the item it belongs to. Selecting another item
        /// resets it to the top.
        /// </summary>
        static Vector2 _detailScroll;
        static ItemDrop.ItemData _detailFor;

        // Stats and sections as one scrolling block; the total height is measured first.
        static void DetailScroll(Rect view, ItemDrop.ItemData it, List<GalbeBex.Compat.ItemSection> sections,
            GalbeBex.Compat.ItemLook look)
        {
            if (it != _detailFor) { _detailFor = it; _detailScroll = Vector2.zero; }
            float w = view.width - 8f;
            var stats = Stats(it);
            // The total must match the drawing loop below: 27 per stat row, 36 per section heading
            // (14 + 22), and each line's height plus 4.
            float total = stats.Count * 27f;
            foreach (var sec in sections)
            {
                total += 36f;
                foreach (var l in sec.Lines) total += LineHeight(l, w) + 4f;
            }
            _detailScroll = Raldavex.BeginScroll(view, _detailScroll, total);
            float cy = 0f;
            foreach (var st in stats)
            {
                Raldavex.Label(new Rect(0, cy, w * 0.62f, 26), st.Key, 13, Raldavex.N400, W.Regular, TextAnchor.MiddleLeft);
                Raldavex.Label(new Rect(w * 0.38f, cy, w * 0.62f, 26), st.Value, 13, Raldavex.Text, W.Medium, TextAnchor.MiddleRight);
                Raldavex.Rule(0, cy + 26, w);
                cy += 27;
            }
            foreach (var sec in sections)
            {
                cy += 14;
                Raldavex.Label(new Rect(0, cy, w, 16), Raldavex.Kicker(sec.Title), 11,
                    look != null ? Raldavex.Mix(look.Color, Raldavex.N500, 0.55f) : Raldavex.N500);
                cy += 22;
                foreach (var l in sec.Lines)
                {
                    float lh = LineHeight(l, w);
                    // A line's own colour wins; otherwise dim lines use a darker grey than normal
                    // ones.
                    var c = l.Color ?? (l.Dim ? Raldavex.N500 : Raldavex.N200);
                    float ix = 0f;
                    if (l.Bullet)
                    {
                        Raldavex.Fill(new Rect(2, cy + 7, 5, 5), Raldavex.A(c, l.Dim ? 0.5f : 0.9f), 1f);
                        ix = 14f;
                    }
                    Raldavex.Label(new Rect(ix, cy, w - ix, 18), l.Text, 13, c, W.Regular, TextAnchor.UpperLeft, true);
                    if (!string.IsNullOrEmpty(l.Detail))
                    {
                        // The detail text starts below the wrapped height of the main text, inside
                        // the height LineHeight reserved for both.
                        float head = Raldavex.WrapHeight(l.Text, 13, w - ix, W.Regular, 1.5f);
                        Raldavex.Label(new Rect(ix, cy + head, w - ix, lh - head), l.Detail, 12,
                            Raldavex.N500, W.Regular, TextAnchor.UpperLeft, true);
                    }
                    cy += lh + 4;
                }
            }
            Raldavex.EndScroll(view, _detailScroll, total);
        }

        /// <summary>
        /// Wrapped height of the text plus any detail, measured 14 units narrower for bulleted
        /// lines, and never less than 18.
        /// </summary>
        static float LineHeight(GalbeBex.Compat.ItemLine l, float w)
        {
            float tw = w - (l.Bullet ? 14f : 0f);
            float h = Raldavex.WrapHeight(l.Text ?? "", 13, tw, W.Regular, 1.5f);
            if (!string.IsNullOrEmpty(l.Detail)) h += Raldavex.WrapHeight(l.Detail, 12, tw, W.Regular, 1.5f);
            return Mathf.Max(18f, h);
        }

        /// <summary>
        /// Cache key for _stats: the item plus its quality, stack and durability. A change to any
        /// of them rebuilds the list.
        /// </summary>
        static ItemDrop.ItemData _statsFor;
        static int _statsQ, _statsStack;
        static float _statsDur;

        static List<KeyValuePair<string, string>> Stats(ItemDrop.ItemData it)
        {
            // Building the rows means fetching and parsing the tooltip, so the cached list is
            // returned while the key still matches.
            if (it == _statsFor && _statsQ == it.m_quality && _statsStack == it.m_stack &&
                Mathf.Approximately(_statsDur, it.m_durability)) return _stats;
            _statsFor = it; _statsQ = it.m_quality; _statsStack = it.m_stack; _statsDur = it.m_durability;
            _stats = new List<KeyValuePair<string, string>>();
            string tip;
            // If the tooltip throws, the empty list is returned and cached under the new key, so
            // the call is not retried until something in the key changes.
            try { tip = ModCompat.Tooltip(it); }
            catch { return _stats; }
            _stats = ParseTip(tip, it.m_shared.m_description, false);
            return _stats;
        }

        // Tooltip lines back into rows. Continuation lines (set bonuses, food breakdowns) come back
        // with an empty value rather than being mistaken for a "Key: value" stat.
        internal static List<KeyValuePair<string, string>> ParseTip(string tip, string description, bool crafting)
        {
            // Turns tooltip text into label and value rows: "Armor: 24" becomes ("Armor", "24").
            // Rich-text tags are removed, and blank lines and the line equal to the description
            // are skipped.
            var list = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(tip)) return list;
            tip = Loc(tip);
            string desc = Loc(description).Trim();
            string durLabel = Loc("$item_durability");
            string qualLabel = Loc("$item_quality");
            foreach (string raw in tip.Split('\n'))
            {
                string line = System.Text.RegularExpressions.Regex.Replace(raw, "<[^>]+>", "").Trim();
                if (line.Length == 0 || line == desc) continue;
                int colon = line.IndexOf(':');
                // A colon counts as a separator only if it is neither the first nor the last
                // character, so a line such as "Set bonus:" is handled like a line without a
                // colon.
                if (colon > 0 && colon != line.Length - 1)
                {
                    string k = line.Substring(0, colon).Trim(), v = line.Substring(colon + 1).Trim();
                    if (k == qualLabel) continue; // shown with the stars
                    if (!crafting && k == durLabel) continue; // shown with the bar
                    list.Add(new KeyValuePair<string, string>(k, v));
                }
                else if (line.Length < 40 && desc.IndexOf(line, StringComparison.Ordinal) < 0)
                {
                    list.Add(new KeyValuePair<string, string>(line, ""));
                }
            }
            return list;
        }

        // ----- the open container ------------------------------------------

        static void Chest(Rect r, Player p, Container container)
        {
            // Draws the open chest's grid, its weight, its slot usage and a Take all button.
            Raldavex.Card(r);
            var inv = container.GetInventory();
            var grid = ContainerGrid;
            if (inv == null) return;
            float x = r.x + 14f, w = r.width - 28f, y = r.y + 12f;
            Raldavex.Label(new Rect(x, y, w, 14), Raldavex.Kicker(Loc(container.m_name)), 11, Raldavex.N500);
            Raldavex.Label(new Rect(x, y, w, 14), Mathf.RoundToInt(inv.GetTotalWeight()) + " weight",
                12, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
            y += 20;

            int w2 = inv.GetWidth(), h2 = inv.GetHeight();
            // 96 units of the column height are kept for the heading and the button row before the
            // cell size is fitted.
            float cell = CellFor(w, w2, r.height - 96f, h2);
            for (int cy = 0; cy < h2; cy++)
                for (int cx = 0; cx < w2; cx++)
                    Slot(new Rect(x + cx * (cell + 6f), y + cy * (cell + 6f), cell, cell), grid,
                        inv, new Vector2i(cx, cy), null, false);

            float by = r.yMax - 12 - 32f;
            float tw = Raldavex.ButtonWidth("Take all", "ph-tray-arrow-down", Btn.Secondary, 14);
            // Take all is disabled when the chest is empty. Any drag is cancelled before the
            // game's take-all handler runs.
            if (Raldavex.Button(new Rect(x, by, tw, 32f), "Take all", Btn.Primary, "ph-tray-arrow-down", inv.NrOfItems() == 0))
            {
                CancelDrag();
                Call(M_takeAll);
            }
            // Occupied slots against the chest's full width × height, for example "12 / 32 slots".
            Raldavex.Label(new Rect(x + tw + 12, by, w - tw - 12, 32f), inv.NrOfItems() + " / " + (w2 * h2) + " slots",
                12, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Null or empty input gives an empty string; without a localization instance, the text is
        /// returned unchanged.
        /// </summary>
        internal static string Loc(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : Localization.instance == null ? s : Localization.instance.Localize(s);
        }
    }
}
