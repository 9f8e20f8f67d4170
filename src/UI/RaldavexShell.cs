using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using GalbeBex.Guilds;

namespace GalbeBex.UI
{
    /// <summary>
    /// What surrounds the inventory and crafting windows: the seven places tabs and their keys, and
    /// the header they share.
    /// </summary>
    public static class RaldavexShell
    {
        /// <summary>
        /// Row layout is name, key label, icon. The row index is the tab id, so OpenTab's cases and
        /// Header's checks on 4, 5 and 6 depend on this order.
        /// </summary>
        static readonly string[][] Tabs = new[]
        {
            new[] { "Pack", "TAB", "ph-backpack" },
            new[] { "Craft", "C", "ph-wrench" },
            new[] { "Build", "B", "ph-hammer" },
            new[] { "Map", "M", "ph-map-trifold" },
            new[] { "Character", "K", "ph-user-circle" },
            new[] { "Guild", "F9", "ph-shield-chevron" },
            new[] { "Social", "P", "ph-users-three" },
        };

        /// <summary>
        /// _mouseAt of -1 means no restore is pending.
        /// </summary>
        static Vector2 _mouse;
        static float _mouseAt = -1f;
        static bool _sawLock;

        /// <summary>Outer padding for a panel <paramref name="W"/> wide.</summary>
        public static float Pad(float W)
        {
            // For a 1000-wide panel this gives 26. Below about 462 it stays at 12, and above about
            // 1538 at 40.
            return Mathf.Clamp(W * 0.026f, 12f, 40f);
        }

        /// <summary>Space between the header and its rule, and between the rule and the content.</summary>
        public static float Gap
        {
            get { return Mathf.Clamp(Raldavex.H2 * 0.018f, 10f, 18f); }
        }

        /// <summary>Where the content starts below the header.</summary>
        public static float Top(float pad)
        {
            // This is the 44 header row, a Gap, the 1-pixel rule Header draws at y + 44 + Gap,
            // then another Gap. With pad 20 and Gap 14 it is 20 + 44 + 14 + 1 + 14 = 93.
            return pad + 44f + Gap + 1f + Gap;
        }

        /// <summary>Where the cursor stands, so it can be put back: showing the panel hands the mouse over,
        /// and leaving puts it at the screen's middle.</summary>
        public static void Remember()
        {
            try
            {
                Mouse m = Mouse.current;
                if (m == null)
                {
                    return;
                }
                // Clearing _sawLock and _unlockedSince makes each restore wait for a fresh
                // lock-and-release.
                _mouse = m.position.ReadValue();
                _mouseAt = Time.unscaledTime;
                _sawLock = false;
                _unlockedSince = -1;
            }
            catch
            {
                // No pointer (a pad session).
            }
        }

        /// <summary>Puts the cursor back where it was, two seconds later at most: once vanilla has locked
        /// the cursor and let it go again, and a couple of frames have passed since, the pointer is
        /// warped back and the restore stops.</summary>
        public static void RestoreMouse()
        {
            if (_mouseAt < 0f)
            {
                return;
            }
            // The two seconds are unscaled, so a changed time scale doesn't stretch them.
            if (Time.unscaledTime - _mouseAt > 2f)
            {
                _mouseAt = -1f;
                return;
            }
            // Hold off while the cursor is locked, and once it has been released, wait out a couple of
            // frames before restoring.
            if (Cursor.lockState != CursorLockMode.None)
            {
                _sawLock = true;
                _unlockedSince = -1;
                return;
            }
            // A cursor that is still free before any lock has not been taken over yet, so there is
            // nothing to undo.
            if (!_sawLock)
            {
                return;
            }
            // The first unlocked frame is only recorded. If the release happens on frame 100, the
            // warp happens on frame 102.
            if (_unlockedSince < 0)
            {
                _unlockedSince = Time.frameCount;
                return;
            }
            if (Time.frameCount - _unlockedSince < 2)
            {
                return;
            }
            try
            {
                Mouse m = Mouse.current;
                if (m != null)
                {
                    m.WarpCursorPosition(_mouse);
                }
            }
            catch
            {
                // No pointer (a pad session).
            }
            // This is cleared even without a pointer, so the restore runs at most once.
            _mouseAt = -1f;
        }
        /// <summary>
        /// -1 means no unlocked frame has been recorded.
        /// </summary>
        static int _unlockedSince = -1;

        /// <summary>Opens tab <paramref name="tab"/>: the ordinary way a tab is opened; each window's own
        /// tab strip routes through here too.</summary>
        public static void OpenTab(int tab)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // Every tab opened from here stores the cursor, so a switch puts it back.
            Remember();
            switch (tab)
            {
                // Pack, Craft and Character share the inventory window. PendingTab is set before
                // Show so it is already in place when the window opens.
                case 0:
                case 1:
                case 4:
                    RaldavexInventory.PendingTab = tab;
                    if (InventoryGui.instance != null)
                    {
                        InventoryGui.instance.Show(null, 1);
                    }
                    break;
                case 2:
                    // The first carried item that has build pieces counts as the building tool.
                    ItemDrop.ItemData tool = p.GetInventory().GetAllItems()
                        .FirstOrDefault(i => i.m_shared.m_buildPieces != null);
                    if (tool == null)
                    {
                        if (MessageHud.instance != null)
                        {
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You need a building tool, like a hammer.");
                        }
                    }
                    else
                    {
                        if (!p.IsItemEquiped(tool))
                        {
                            p.EquipItem(tool, true);
                        }
                        RaldavexBuild.OpenSoon();
                    }
                    break;
                case 3:
                    if (Minimap.instance != null)
                    {
                        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                    }
                    break;
                case 5:
                    // Guild and Social are opened only when they are not already visible.
                    if (!GuildWindow.Visible)
                    {
                        GuildWindow.Open(null);
                    }
                    break;
                case 6:
                    if (!RaldavexSocial.Visible)
                    {
                        RaldavexSocial.Open(-1);
                    }
                    break;
            }
        }

        /// <summary>Title, current encumbrance, copper, the tabs. Returns the tab id to switch to, or -1.</summary>
        public static int Header(float x, float y, float w, int active, Inventory inv, Player p,
            Action onClose = null)
        {
            int go = -1;
            float tx = x;
            // Points to pay out show as a badge on the Character tab.
            int pool = p != null && Progression.Ready(p) ? Progression.Points : 0;

            RaldavexPad.ContentTop(y + 44f);
            // Pad input is read only during Repaint. IMGUI calls OnGUI several times per frame,
            // and a press must be handled once.
            if (Event.current.type == EventType.Repaint)
            {
                if (RaldavexPad.TabLeft())
                {
                    RaldavexPad.ResetFocus();
                    // This wraps: 0 goes to 6, and -1 (no active tab) also goes to 6.
                    return active > 0 ? active - 1 : Tabs.Length - 1;
                }
                if (RaldavexPad.TabRight())
                {
                    RaldavexPad.ResetFocus();
                    // From 6, or from -1, this goes to 0.
                    return active >= 0 && active < Tabs.Length - 1 ? active + 1 : 0;
                }
                // Back closes the panel only when no item menu is open and Raldavex.Blocked is false.
                if (!RaldavexItemMenu.Open && !Raldavex.Blocked && RaldavexPad.Back())
                {
                    if (onClose != null)
                    {
                        onClose();
                    }
                    else
                    {
                        InventoryGui.instance.Hide();
                    }
                    return -1;
                }
            }

            for (int i = 0; i < Tabs.Length; i++)
            {
                // On Guild the shortcut is the configured key itself.
                string key = i == 5 && GuildConfig.Hotkey != null
                    ? GuildConfig.Hotkey.Value.ToString().ToUpperInvariant() : Tabs[i][1];
                string badge = i == 4 && pool > 0 ? "+" + pool : null;
                if (i == 6)
                {
                    // On Social, unread messages plus pending invites form the badge.
                    int waiting = Social.SocialClient.Unread + Social.SocialClient.Invites.Count;
                    if (waiting > 0)
                    {
                        badge = waiting.ToString();
                    }
                }
                float nameW = Raldavex.Measure(Tabs[i][0], 16f, W.Medium, false).x;
                float keyW = Raldavex.Measure(key, 11f, W.Regular, false).x + 10f;
                float badgeW = badge != null ? Raldavex.Measure(badge, 11f, W.SemiBold, false).x + 10f : 0f;
                // Tab width is 14 padding + 18 icon + 8 + name + 8, then badge + 6 if present,
                // then key + 14. A 60-wide name with a 30-wide key and no badge gives 152.
                float tw = 40f + nameW + 8f + (badge != null ? badgeW + 6f : 0f) + keyW + 14f;

                Rect r = new Rect(tx, y, tw, 44f);
                bool on = i == active;
                bool hover = Raldavex.Hover(r);
                Color fg = on || hover ? Raldavex.Text : Raldavex.N400;
                Raldavex.Icon(new Rect(r.x + 14f, r.y, 18f, 44f), Tabs[i][2], 18f, fg);
                Raldavex.Label(new Rect(r.x + 14f + 18f + 8f, r.y, nameW + 2f, 44f), Tabs[i][0],
                    16f, fg, W.Medium, TextAnchor.MiddleLeft, false, false);
                float kx = r.x + 14f + 18f + 8f + nameW + 8f;
                if (badge != null)
                {
                    Rect bd = new Rect(kx, r.y + 13f, badgeW, 18f);
                    Raldavex.Fill(bd, Raldavex.A800, 3f);
                    Raldavex.Label(bd, badge, 11f, Raldavex.A100, W.SemiBold, TextAnchor.MiddleCenter, false, false);
                    kx += badgeW + 6f;
                }
                Raldavex.KeyCap(new Rect(kx, r.y + 13f, keyW, 18f), key, 11, 1f);
                if (on)
                {
                    Raldavex.Fill(new Rect(r.x, r.yMax - 2f, r.width, 2f), Raldavex.Accent, 0f);
                }
                // Clicking the tab that is already active returns nothing.
                if (Raldavex.Click(r) && !on)
                {
                    go = i;
                }
                // Tabs sit 2 apart. tx ends at their right edge, which the weight bar check uses.
                tx += tw + 2f;
            }

            // The right side is laid out from x + w leftwards. Each item takes its width plus a 20
            // gap from rx.
            float rx = x + w;
            float escW = Raldavex.ButtonWidth("Esc", "ph-x", Btn.Secondary, 14f);
            // Esc closes but still returns go, so a tab clicked in the same pass is reported too.
            if (Raldavex.Button(new Rect(rx - escW, y + 6f, escW, 32f), "Esc", Btn.Secondary, "ph-x", false, null, 14f, 8f))
            {
                if (onClose != null)
                {
                    onClose();
                }
                else
                {
                    InventoryGui.instance.Hide();
                }
            }
            rx -= escW + 20f;

            int coins = 0;
            try
            {
                // Any failure here leaves coins at 0.
                coins = inv.CountItems("$item_coins", -1, true);
            }
            catch
            {
                // No coins, or no item database yet.
            }
            string n = Raldavex.Num(coins);
            float numW = Raldavex.Measure(n, 13f, W.Regular, false).x;
            Raldavex.Label(new Rect(rx - numW, y, numW + 2f, 44f), n, 13f, Raldavex.Text, W.Regular, TextAnchor.MiddleLeft, false, false);
            Raldavex.Icon(new Rect(rx - numW - 6f - 16f, y, 16f, 44f), "ph-coins", 16f,
                Raldavex.Accent);
            rx -= numW + 6f + 16f + 20f;

            // PvP switch; it can't be switched off while the guild is at war.
            if (p != null)
            {
                bool pvp = Pvp.On(p);
                bool war = Pvp.AtWar(p);
                Rect sw = new Rect(rx - 40f, y + 11f, 40f, 22f);
                // The switch is disabled while the guild is at war or while the player can't
                // switch PvP.
                if (Raldavex.Toggle(sw, pvp, war || !p.CanSwitchPVP()))
                {
                    Pvp.Toggle(p);
                }
                Raldavex.Tip(sw, war ? "Your guild is at war: PvP stays on"
                    : p.CanSwitchPVP() ? "Players who also have PvP on can fight you" : "Can't switch during combat");
                float lw = Raldavex.Measure("PvP", 13f, W.Medium, false).x;
                Raldavex.Label(new Rect(sw.x - 8f - lw, y, lw + 2f, 44f), "PvP", 13f,
                    pvp ? Raldavex.Danger : Raldavex.N400, W.Medium, TextAnchor.MiddleLeft, false, false);
                rx = sw.x - 8f - lw - 20f;
            }

            float weight = inv.GetTotalWeight();
            float max = p.GetMaxCarryWeight();
            string ws = Mathf.RoundToInt(weight) + " / " + Mathf.RoundToInt(max);
            float wsw = Raldavex.Measure(ws, 13f, W.Regular, false).x;
            Raldavex.Label(new Rect(rx - wsw, y, wsw + 2f, 44f), ws, 13f, weight > max ? Raldavex.Danger : Raldavex.Text,
                W.Regular, TextAnchor.MiddleLeft, false, false);
            rx -= wsw + 10f;
            // The bar and scale icon are drawn only if 120 + 10 + 16 fits left of rx while keeping
            // 12 clear of the tabs.
            if (rx - 120f - 10f - 16f > tx + 12f)
            {
                // This guards against a zero maximum. Over the limit, f exceeds 1.
                float f = max > 0f ? weight / max : 0f;
                Raldavex.Bar(new Rect(rx - 120f, y + 20f, 120f, 4f), f,
                    weight > max ? Raldavex.Danger : Raldavex.Accent, null);
                Raldavex.Icon(new Rect(rx - 120f - 10f - 16f, y, 16f, 44f), "ph-scales", 16f, Raldavex.N400);
            }

            // The rule sits at y + 44 + Gap, which is what Top assumes.
            Raldavex.Rule(x, y + 44f + Gap, w, null);
            return go;
        }
    }

    /// <summary>Vanilla supplies the widgets: its grid, its words, its recipes, its click handlers. Raldavex
    /// supplies what they're set into.</summary>
    [HarmonyPatch]
    internal static class RaldavexInventoryPatches
    {
        /// <summary>Vanilla's stick handling on the grid is skipped while Raldavex covers the inventory.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
        [HarmonyPrefix]
        static bool GridGamepad()
        {
            // Harmony skips the original method when a prefix returns false.
            return !RaldavexInventory.Covering();
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        static void After()
        {
            // A failure is logged as a warning instead of leaving the patched Update.
            try
            {
                RaldavexInventory.AfterVanillaUpdate();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Inventory UI: " + e.Message);
            }
        }
    }

}
