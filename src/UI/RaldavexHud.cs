/*
 * Draws a custom immediate-mode HUD over the game's own HUD and hides the vanilla pieces it
 * replaces, without destroying them. AfterVanillaUpdate runs after vanilla's Hud.Update and sets
 * CanvasGroup alpha on those pieces, caching one group per instance ID. Draw then runs in the GUI
 * pass: it gives up when ShouldDraw fails or a full-screen panel covers the view, and otherwise
 * lays out the compass, status pills, feed, prompts, banners, vitals, hotbar and build panel in
 * the logical units set by Raldavex.BeginFrame. Feed and banner state is held in static fields set
 * by AddFeed and ShowArrival and aged against Time.time, so entries expire without further calls.
 * The build info box is looked up once and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.UI
{
    /// <summary>Our own HUD drawn over vanilla's: vitals bottom-left, quickslots bottom-centre,
    /// compass on top, status and quests top-right, prompts at the centre. Vanilla objects are
    /// hidden, not destroyed.</summary>
    public static class RaldavexHud
    {
        /// <summary>
        /// One feed line. At is the Time.time when AddFeed created it, and Feed uses it to fade the
        /// line and later drop it.
        /// </summary>
        class FeedItem
        {
            public string Text;
            public Sprite Icon;
            public float  At;
        }
        /// <summary>
        /// Kept oldest first. AddFeed trims it to five entries, and Feed removes any entry older
        /// than seven seconds.
        /// </summary>
        static readonly List<FeedItem> _feed = new List<FeedItem>();

        /// <summary>
        /// Reads the humanoid's private right-hand item each frame through a cached field
        /// reference. Hotbar falls back to the left item when this is null.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> F_right =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> F_left =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// The minimap's pin list, read only by NearestPin, which wraps the call in a try.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> F_pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// Keyed by GetInstanceID, so each vanilla GameObject gets its CanvasGroup found or added
        /// only once. An entry whose group has since been destroyed compares equal to null and is
        /// replaced.
        /// </summary>
        static readonly Dictionary<int, CanvasGroup> _groups = new Dictionary<int, CanvasGroup>();
        /// <summary>
        /// Whether the last AfterVanillaUpdate pass hid the vanilla parts. After the HUD turns off,
        /// this lets one more pass run to show them again, and then those parts are left alone.
        /// </summary>
        static bool _hidingVanilla;
        /// <summary>
        /// Cached after the first successful FindFirstObjectByType. It is searched again on every
        /// VanillaParts call while it is still null.
        /// </summary>
        static HotkeyBar _hotkeyBar;
        static GameObject _infoBox;
        /// <summary>
        /// Set on the first InfoBox call that finds a Hud instance, whether or not a box was found.
        /// _infoBox stays null when the lookup fails or when the box is shared.
        /// </summary>
        static bool _infoResolved;

        // ---------------------- arrival banner (teleport / boss defeat) ----------------------

        static string _arrKicker, _arrWorld, _arrLine;
        /// <summary>
        /// Starts far in the past so the 5.2-second arrival window is already closed before any
        /// ShowArrival call.
        /// </summary>
        static float  _arrAt = -99f;

        /// <summary>Feed lines drop their markup — one feed line should not wear several colours.</summary>
        public static void AddFeed(string text, Sprite icon = null)
        {
            // Null or empty text adds nothing and does not disturb the existing lines.
            if (string.IsNullOrEmpty(text)) return;
            // Localizes before stripping, so markup that comes out of the translated string is
            // removed as well.
            if (Localization.instance != null) text = Localization.instance.Localize(text);
            text = StripTags(text);
            // Adding a sixth line removes index 0, the oldest, so at most five lines are kept.
            _feed.Add(new FeedItem { Text = text, Icon = icon, At = Time.time });
            while (_feed.Count > 5) _feed.RemoveAt(0);
        }

        /// <summary>
        /// Removes everything between angle brackets, and null becomes an empty string. For
        /// example, "&lt;b&gt;Hit&lt;/b&gt; x2" becomes "Hit x2".
        /// </summary>
        static string StripTags(string s) => Regex.Replace(s ?? "", "<[^>]+>", "");

        /// <summary>
        /// Replaces any banner already showing and restarts its timer. Banners draws it only while
        /// _arrWorld is not null and fewer than 5.2 seconds have passed.
        /// </summary>
        public static void ShowArrival(string kicker, string world, string line)
        {
            _arrKicker = kicker;
            _arrWorld = world;
            _arrLine = line;
            _arrAt = Time.time;
        }

        /// <summary>
        /// False while the config entry is not bound, so nothing is hidden or drawn until it
        /// exists.
        /// </summary>
        public static bool Enabled => UiConfig.NocturneHud != null && UiConfig.NocturneHud.Value;

        /// <summary>
        /// Gate for Draw: any single true condition below skips the whole frame.
        /// </summary>
        static bool ShouldDraw(Player p)
        {
            if (!Enabled || p == null || p.IsDead() || Hud.instance == null || Hud.IsUserHidden())
                return false;
            // Follows vanilla's own root, so when the game hides its HUD root, this HUD hides too.
            if (Hud.instance.m_rootObject != null && !Hud.instance.m_rootObject.activeInHierarchy)
                return false;
            // Full-screen surfaces someone else owns.
            if (Guilds.GuildWindow.Visible || Minimap.IsOpen() || Menu.IsVisible()
                || StoreGui.IsVisible() || TextInput.IsVisible())
                return false;
            if (Console.IsVisible()) return false;
            return true;
        }

        /// <summary>Parts we redraw ourselves.</summary>
        static IEnumerable<GameObject> VanillaParts()
        {
            Hud h = Hud.instance;
            // Without a Hud instance the sequence is empty, so AfterVanillaUpdate hides nothing.
            if (h == null) yield break;
            // Each field is checked first, so a null never reaches SetHidden through this
            // sequence.
            if (h.m_healthPanel           != null) yield return h.m_healthPanel.gameObject;
            if (h.m_staminaBar2Root       != null) yield return h.m_staminaBar2Root.gameObject;
            if (h.m_eitrBarRoot           != null) yield return h.m_eitrBarRoot.gameObject;
            if (h.m_foodBarRoot           != null) yield return h.m_foodBarRoot.gameObject;
            if (h.m_crosshair             != null) yield return h.m_crosshair.gameObject;
            if (h.m_hoverName             != null) yield return h.m_hoverName.gameObject;
            if (h.m_statusEffectListRoot  != null) yield return h.m_statusEffectListRoot.gameObject;
            if (h.m_gpRoot                != null) yield return h.m_gpRoot.gameObject;
            // The quickslot row. Ours replaces it, and leaving it shows both.
            if (_hotkeyBar == null) _hotkeyBar = UnityEngine.Object.FindFirstObjectByType<HotkeyBar>();
            if (_hotkeyBar != null) yield return _hotkeyBar.gameObject;
            // Vanilla's fight and build help.
            KeyHints kh = KeyHints.instance;
            if (kh != null)
            {
                // These two fields are already GameObjects, unlike the components above, so they
                // are yielded directly.
                if (kh.m_combatHints != null) yield return kh.m_combatHints;
                if (kh.m_buildHints  != null) yield return kh.m_buildHints;
            }
        }

        /// <summary>Hides without removing — a destroyed part would leave a gap until the next rebuild.</summary>
        internal static void SetHidden(GameObject go, bool hidden)
        {
            if (go == null) return;
            // A cached group that Unity has destroyed compares equal to null, so it is fetched or
            // added again.
            if (!_groups.TryGetValue(go.GetInstanceID(), out CanvasGroup g) || g == null)
            {
                g = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                _groups[go.GetInstanceID()] = g;
            }
            float target = hidden ? 0f : 1f;
            // Writes only when the alpha changes, so calling this every frame with the same state
            // costs just a dictionary lookup. Raycast blocking and interactivity follow the hidden
            // state, so an invisible part cannot take clicks.
            if (g.alpha != target)
            {
                g.alpha = target;
                g.blocksRaycasts = !hidden;
                g.interactable = !hidden;
            }
        }

        /// <summary>Called from the Hud.Update postfix, i.e. after vanilla has done its layout.</summary>
        public static void AfterVanillaUpdate()
        {
            Player p = Player.m_localPlayer;
            // Without a local player the vanilla parts are shown again, even when the HUD is
            // enabled.
            bool on = Enabled && p != null;

            // While on, the parts are hidden every frame. Once on turns false, a single pass with
            // on false sets alpha back to 1, and _hidingVanilla then stops further passes.
            if (on || _hidingVanilla)
            {
                foreach (var go in VanillaParts()) SetHidden(go, on);
                _hidingVanilla = on;
            }
            // Depends on Enabled rather than on, so the small map follows the config and the
            // ShowMinimap layout rule even without a player.
            if (Minimap.instance != null && Minimap.instance.m_smallRoot != null)
                SetHidden(Minimap.instance.m_smallRoot, Enabled && !ShowMinimap);

            // Vanilla draws the selected build piece's cost in its own box. Ours shows the
            // live tally with the icons, so hide that box while placing and bring it back after.
            GameObject info = InfoBox();
            // The box is hidden only while the player is placing a piece and is shown at every
            // other time.
            if (info != null)
                SetHidden(info, on && p != null && p.InPlaceMode());
        }

        // ---------------------------------------------------- build info box

        static GameObject GOf(object o)
        {
            // Accepts a Component or a GameObject and returns that GameObject. Null, or any other
            // type, gives null.
            var c = o as Component;
            if (c != null) return c.gameObject;
            return o as GameObject;
        }

        /// <summary>
        /// Builds a slash-separated path from the root down to t, for example "Canvas/Hud/Box". It
        /// is used only in the log line.
        /// </summary>
        static string PathOf(Transform t)
        {
            string path = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        static GameObject InfoBox()
        {
            // Once resolved, the cached result is returned, even when that result is null.
            if (_infoResolved) return _infoBox;
            Hud h = Hud.instance;
            if (h == null) return null;

            // Resolved once, so a failure is logged once and not every Hud.Update.
            _infoResolved = true;
            try
            {
                GameObject selection = GOf(h.m_buildSelection);
                GameObject[] req = h.m_requirementItems;
                // The first requirement slot stands for the whole requirement row. An empty array
                // ends the lookup with no box.
                GameObject icon = req != null && req.Length > 0 ? GOf(req[0]) : null;
                if (selection == null || icon == null) return null;

                // The lowest common ancestor of the two. If it also holds the piece window or
                // the health root, or is the HUD root itself, hiding it would blank more than
                // the box, so it is left alone.
                Transform commonAncestor = selection.transform.parent;
                // Walks up from the selection's parent until it reaches a transform that contains
                // the icon. Unity's IsChildOf also counts the transform itself, so the icon's own
                // parent chain can match.
                while (commonAncestor != null && !icon.transform.IsChildOf(commonAncestor))
                    commonAncestor = commonAncestor.parent;

                GameObject selWin    = GOf(h.m_pieceSelectionWindow);
                GameObject healthRt  = GOf(h.m_pieceHealthRoot);
                GameObject rootObj   = GOf(h.m_rootObject);
                // Shared is true when no ancestor was found. In that case _infoBox stays null and
                // nothing is ever hidden.
                bool shared = commonAncestor == null
                    || (selWin   != null && selWin.transform.IsChildOf(commonAncestor))
                    || (healthRt != null && healthRt.transform.IsChildOf(commonAncestor))
                    || (rootObj  != null && commonAncestor == rootObj.transform);

                Plugin.Log.LogInfo("HUD: build info box " + (commonAncestor != null ? PathOf(commonAncestor) : "?")
                    + (shared ? " (shared, left visible)" : " (hidden while placing)"));
                // Only a box that holds none of the other panels is stored for AfterVanillaUpdate
                // to hide.
                if (!shared) _infoBox = commonAncestor.gameObject;
            }
            catch (Exception e) { Plugin.Log.LogWarning("HUD: build info box: " + e.Message); }
            return _infoBox;
        }

        /// <summary>
        /// Values of 0.1 or less fall back to 1, so a zero or negative scale cannot collapse the
        /// layout.
        /// </summary>
        static float Mult => (UiConfig.HudScale != null && UiConfig.HudScale.Value > 0.1f) ? UiConfig.HudScale.Value : 1f;
        /// <summary>
        /// Screen width divided by the same scale Draw gives BeginFrame: height over 900, times
        /// Mult, clamped to 0.6–4. For example, 1920×1080 at Mult 1 gives a scale of 1.2 and a
        /// logical width of 1600.
        /// </summary>
        static float LogicalW => Screen.width / Mathf.Clamp((float)Screen.height / 900f * Mult, 0.6f, 4f);
        /// <summary>
        /// For example, a 1080×1920 portrait screen gives a scale of about 2.13 and a logical width
        /// of about 506, which counts as narrow.
        /// </summary>
        static bool Narrow => LogicalW < 760f;
        /// <summary>
        /// The small map shows only in Balanced density on a screen that is not narrow.
        /// AfterVanillaUpdate hides it in every other case.
        /// </summary>
        static bool ShowMinimap => UiConfig.Density.Value == HudDensity.Balanced && !Narrow;
        // ----------------------------------------------------- primitives

        public static void Draw()
        {
            Player p = Player.m_localPlayer;
            // This check must run before BeginFrame, so a skipped frame leaves Raldavex's frame
            // state untouched.
            if (!ShouldDraw(p)) return;
            // Our own panels cover the screen; nothing to draw under them.
            if (RaldavexInventory.Covering() || RaldavexBuild.Covering() || Compat.EpicLootTable.Covering()) return;

            // The scale uses the same expression as LogicalW, so Narrow and the widths used below
            // agree on the units.
            Raldavex.BeginFrame(Mathf.Clamp((float)Screen.height / 900f * Mult, 0.6f, 4f));
            // Set for the whole frame and cleared before EndFrame. Each external draw below is
            // wrapped in a try so that its failure cannot leave this flag set.
            Raldavex.Blocked = true;
            float W = Raldavex.W2, H = Raldavex.H2;
            // Edge padding is 2.4% of the logical width, clamped to 14–32, and the top offset uses
            // the same ratio with a cap of 28. At W 1600, 38.4 clamps to 32 and 28.
            float pad = Mathf.Clamp(W * 0.024f, 14f, 32f);
            float sliver = Mathf.Clamp(W * 0.024f, 14f, 28f);

            // With the inventory open only the vitals stay.
            bool panelOpen = InventoryGui.IsVisible();
            bool wheelOpen = RaldavexWheel.IsOpen;
            // Draw order sets stacking: blocks drawn later appear over earlier ones.
            if (!panelOpen)
            {
                Compass(p, W, sliver);
                TopRight(p, W, pad, sliver);
                Feed(pad, H);
                // The crosshair and the hover prompt are left out while placing a piece or with
                // the wheel open, since both use the centre of the screen.
                if (!p.InPlaceMode() && !wheelOpen)
                {
                    Crosshair(W, H);
                    Interact(p, W, H);
                }
                Banners(p, W, H);
            }
            // The vitals are the one block worth keeping with a panel open.
            Vitals(p, W, H, pad);
            if (!panelOpen)
            {
                Hotbar(p, W, H, pad);
                // In place mode the placing panel takes the bottom corner instead of the key
                // hints. Hints are also skipped on narrow screens.
                if      (p.InPlaceMode()) Placing(p, W, H, pad);
                else if (!wheelOpen && !Narrow) Hints(W, H, pad);
                GuildPanel(pad, sliver);
                // Moves the party list down 56 units when the guild panel shows, using the same
                // two conditions GuildPanel checks. A failure is logged, and the rest of the frame
                // still draws.
                try { GalbeBex.Social.PartyHud.Draw(pad, sliver + (Guilds.GuildClient.Mine != null && Guilds.GuildConfig.ShowGuildHud?.Value == true ? 56f : 0f)); }
                catch (Exception e) { Plugin.Log.LogWarning("Party HUD: " + e.Message); }
                if (!p.InPlaceMode() && !wheelOpen)
                {
                    try { GalbeBex.Social.ChatOverlay.Draw(W, H, pad); }
                    catch (Exception e) { Plugin.Log.LogWarning("Chat overlay: " + e.Message); }
                }
                // Drawn after the other blocks so the wheel sits over them.
                RaldavexWheel.Draw(p, W, H);
            }

            Raldavex.Blocked = false;
            Raldavex.EndFrame();
        }

        /// <summary>Centre-screen call-outs: gains, criticals, arrivals and level-ups.</summary>
        static void Banners(Player p, float W, float H)
        {
            float now = Time.time;
            // The gain text lasts 0.9 seconds and is suppressed while the wheel is open.
            if (Progression.GainText != null && now - Progression.GainAt < 0.9f && !RaldavexWheel.IsOpen)
            {
                // Appears fast, holds, then goes — the same rhythm as the arrival
                // banner, smaller, because it is said for every hit.
                float age = now - Progression.GainAt;
                // Fully opaque until 0.6 seconds, then linear to zero at 0.9. At an age of 0.75
                // seconds, (0.9 − 0.75) / 0.3 gives 0.5.
                float a = Mathf.Clamp01((0.9f - age) / 0.3f);
                SLabel(new Rect(0f, H * 0.5f - 44f, W, 16f), Progression.GainText, 12, Raldavex.A(Raldavex.A300, a), GalbeBex.UI.W.Medium, TextAnchor.MiddleCenter);
            }
            if (now - Attributes.LastCritAt < 0.5f && !RaldavexWheel.IsOpen)
            {
                // A small stamp beside the crosshair rather than a pop.
                float a = Mathf.Clamp01((0.5f - (now - Attributes.LastCritAt)) / 0.2f);
                SLabel(new Rect(W / 2 + 18f, H / 2 - 26f, 120f, 16f), Raldavex.Kicker("Critical"), 11,
                    Raldavex.A(Raldavex.Hex("#f0b35a"), a), GalbeBex.UI.W.SemiBold, TextAnchor.MiddleLeft);
            }
            // The bottom of the arrival banner, or −1 when none shows, so the level-up banner can
            // drop below it.
            float basePanel = -1f;
            if (_arrWorld != null && now - _arrAt < 5.2f)
            {
                float a = Fade(now - _arrAt, 5.2f);
                float y = H * 0.2f;
                SLabel(new Rect(0, y, W, 16), Raldavex.Kicker(_arrKicker), 12, Raldavex.A(Raldavex.A300, a), GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
                // The headline size is 6% of the width, clamped to 32–52. At W 1600, 96 clamps to
                // 52.
                float fs = Mathf.Clamp(W * 0.06f, 32f, 52f);
                SLabel(new Rect(0, y + 22, W, fs * 1.1f), Spaced(_arrWorld), fs, Raldavex.A(Raldavex.Text, a), GalbeBex.UI.W.Medium, TextAnchor.MiddleCenter);
                y += 22 + fs * 1.1f + 6;
                GlowRule(W / 2, y, Mathf.Min(240, W * 0.6f), a);
                SLabel(new Rect(0, y + 8, W, 18), _arrLine, 14, Raldavex.A(Raldavex.N300, a), GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
                // Records where the arrival banner ends, plus room for its last line.
                basePanel = y + 30;
            }
            // LevelUpTo of zero or less means no level-up banner.
            if (Progression.LevelUpTo > 0 && now - Progression.LevelUpAt < 4.2f)
            {
                float a = Fade(now - Progression.LevelUpAt, 4.2f);
                // Takes the lower of 22% of the height and the spot just below an arrival banner.
                // With no arrival, −1 + 16 = 15 loses to 22%.
                float y = Mathf.Max(H * 0.22f, basePanel + 16);
                SLabel(new Rect(0, y, W, 16), Raldavex.Kicker(Progression.LevelUpRealm
                    ? "Breakthrough · " + Realms.Name(Progression.LevelUpTo) : "Level up"), 12,
                    Raldavex.A(Raldavex.A300, a), GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
                float fs = Mathf.Clamp(W * 0.08f, 40f, 64f);
                SLabel(new Rect(0, y + 22, W, fs), Progression.LevelUpTo.ToString(), fs,
                    Raldavex.A(Raldavex.Text, a), GalbeBex.UI.W.Medium, TextAnchor.MiddleCenter);
                y += 22 + fs + 8;
                GlowRule(W / 2, y, Mathf.Min(240, W * 0.6f), a);
                int n = Progression.LevelUpPoints;
                // The noun is singular when n is 1 and plural for larger counts.
                SLabel(new Rect(0, y + 8, W, 18), "+" + n + " stat point" + (n > 1 ? "s" : "") + " · press K to spend", 14,
                    Raldavex.A(Raldavex.N300, a), GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// Ramps in over the first 0.4 seconds and out over the last 0.8. With a life of 5.2, an
        /// age of 0.2 gives 0.5, and an age of 4.8 gives 0.4 / 0.8 = 0.5.
        /// </summary>
        static float Fade(float age, float life)
        {
            // In fast, hold, out slow.
            return Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01((life - age) / 0.8f);
        }

        // Upper-cased, with a space between every letter.
        static string Spaced(string s)
        {
            // Returns an empty string for null or empty input.
            var b = new System.Text.StringBuilder();
            string up = (s ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                // Puts a space only between characters, so "Ash" becomes "A S H" with no space at
                // either end.
                if (b.Length > 0) b.Append(' ');
                b.Append(c);
            }
            return b.ToString();
        }

        static void GlowRule(float cx, float y, float w, float a)
        {
            // Draws only on Repaint, since IMGUI also runs for layout and input events, where a
            // texture draw has no effect.
            if (Event.current.type != EventType.Repaint) return;
            // A rule one unit high, centred on cx, with ends that fade out through the CFade
            // texture.
            CFade(new Rect(cx - w / 2, y, w, 1), Raldavex.A(Raldavex.Accent, a));
        }

        // ---------------------------------------------------- compass band

        static readonly string[] Dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        static void Compass(Player p, float W, float top)
        {
            // Bearing follows the camera, falling back to the player.
            Vector3 f = (GameCamera.instance != null ? GameCamera.instance.transform : p.transform).forward;
            // Flattened to the ground plane. A camera looking almost straight up or down leaves a
            // near-zero vector, and the bearing then falls back to 0.
            f.y = 0;
            // Atan2(x, z) gives 0 for +Z and 90 for +X. Adding 360 and taking modulo 360 maps
            // negative angles into the 0–360 range, so −30 becomes 330.
            float deg = f.sqrMagnitude > 0.0001f ? (Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg + 360f) % 360f : 0f;
            // The band is at most 520 units wide, or 44% of the width when that is smaller, and is
            // centred on the screen.
            float band = Mathf.Min(520f, W * 0.44f), x0 = (W - band) / 2, cx = W / 2;
            const float h = 28f;

            // A soft fade behind the band rather than a box.
            CFade(new Rect(x0 - 80, top - 6, band + 160, h + 34), Raldavex.A(Raldavex.Bg, 0.5f));
            // Sixteen marks every 22.5°: even marks carry the eight direction letters, odd marks a
            // dot.
            for (int i = 0; i < 16; i++)
            {
                float b = i * 22.5f;
                // DeltaAngle gives the signed shortest difference, from −180 to 180. Marks more
                // than 90° away are skipped, and the rest map linearly, so ±90 falls on the band
                // edges. With deg 10 and b 45, d is 35, placed 35/90 of the half-band right of
                // centre.
                float d = Mathf.DeltaAngle(deg, b);
                if (Mathf.Abs(d) > 90f) continue;
                float x = cx + (d / 90f) * (band / 2);
                // Marks fade out toward the band's edges; half-winds get a dot.
                float fade = 1f - Mathf.Clamp01((Mathf.Abs(d) - 60f) / 30f);
                if (i % 2 == 1)
                {
                    SLabel(new Rect(x - 10, top, 20, h), "·", 12, Raldavex.A(Raldavex.N400, fade), GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
                    continue;
                }
                string l = Dirs[i / 2];
                // A letter within half a sector (11.25°) of the heading is drawn larger in the
                // accent colour, so exactly one mark at most is highlighted.
                if (Mathf.Abs(d) < 11.25f) SLabel(new Rect(x - 20, top, 40, h), l, 14, Raldavex.A400, GalbeBex.UI.W.SemiBold, TextAnchor.MiddleCenter);
                else SLabel(new Rect(x - 20, top, 40, h), Raldavex.Kicker(l), 12, Raldavex.A(Raldavex.N300, fade), GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
            }
            Raldavex.Rule(x0, top + h, band);

            // Rounds first and then takes modulo 360, so a bearing of 359.6 reads 0° rather than
            // 360°.
            string title = Mathf.RoundToInt(deg) % 360 + "°";
            // The distance shown here is full 3D, while NearestPin ranks pins by horizontal
            // distance.
            var pin = NearestPin(p.transform.position);
            if (pin != null)
            {
                title += " · " + StripTags(RaldavexInventory.Loc(pin.m_name)) + " "
                    + Mathf.RoundToInt(Vector3.Distance(p.transform.position, pin.m_pos)) + " m";
            }

            SLabel(new Rect(x0, top + h + 6, band, 18), title, 12, Raldavex.N300, GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// The last pin chosen and the time it was chosen, so the search runs at most twice a
        /// second.
        /// </summary>
        static Minimap.PinData _pin;
        static float _pinT;

        static Minimap.PinData NearestPin(Vector3 pos)
        {
            // Between refreshes the cached pin is returned even when the player has moved, and the
            // pos argument is ignored.
            if (Time.time - _pinT < 0.5f) return _pin;
            _pinT = Time.time;
            _pin = null;
            // The cache timestamp is already updated, so a missing minimap also waits half a
            // second before the next try.
            if (Minimap.instance == null) return null;
            List<Minimap.PinData> pins;
            try { pins = F_pins(Minimap.instance); } catch { return null; }
            if (pins == null) return null;
            // Only pins within 1500 units count. Pins within 3 units are skipped, so standing on a
            // marked spot shows the next one. Distances are measured on the XZ plane.
            float best = 1500f;
            foreach (var q in pins)
            {
                if (q == null || string.IsNullOrEmpty(q.m_name)) continue;
                // Player markers and pings move or vanish; they are not places.
                if (q.m_type == Minimap.PinType.Player || q.m_type == Minimap.PinType.Ping) continue;
                float d = Vector2.Distance(new Vector2(q.m_pos.x, q.m_pos.z), new Vector2(pos.x, pos.z));
                if (d < best && d > 3f) { best = d; _pin = q; }
            }
            return _pin;
        }

        // ---------------------------------------------------- top right

        static void TopRight(Player p, float W, float pad, float top)
        {
            // Anchored just below the minimap while it shows.
            if (UiConfig.Density.Value == HudDensity.Balanced
                && Minimap.instance != null && Minimap.instance.m_smallRoot != null
                && Minimap.instance.m_smallRoot.activeInHierarchy)
            {
                RectTransform rt = Minimap.instance.m_smallRoot.GetComponent<RectTransform>();
                if (rt != null)
                {
                    Vector3[] c = new Vector3[4];
                    rt.GetWorldCorners(c);
                    // c[0] is the bottom-left corner. Subtracting from Screen.height turns it into
                    // a top-down GUI offset, and dividing by Raldavex.S brings it into layout units.
                    float pctClear = Screen.height - c[0].y;  // corners[0] = bottom-left, GUI Y down
                    // Only pushes the row down, never up. For example, a map bottom edge at y 700
                    // on a 1080-pixel screen gives 380 pixels, or about 317 units at a scale of
                    // 1.2, plus 10.
                    top = Mathf.Max(top, pctClear / Raldavex.S + 10f);
                }
            }

            // Pills in a row under the minimap, right-aligned.
            var pills = new List<KeyValuePair<Sprite, string>>();
            // One pill for each active status effect that has an icon, with its icon text stripped
            // of markup.
            foreach (var effect in p.GetSEMan().GetStatusEffects())
            {
                if (effect == null || effect.m_icon == null) continue;
                pills.Add(new KeyValuePair<Sprite, string>(effect.m_icon, StripTags(effect.GetIconText())));
            }
            // The guardian power is asked directly: its cooldown, or Ready.
            p.GetGuardianPowerHUD(out StatusEffect power, out float ttl);
            // Shows the remaining cooldown while ttl is positive, and "Ready" otherwise.
            if (power != null && power.m_icon != null)
                pills.Add(new KeyValuePair<Sprite, string>(power.m_icon, ttl > 0 ? StatusEffect.GetTimeString(ttl, false, false) : "Ready"));

            // Pills are laid from the right edge leftward, in list order.
            float rx = W - pad;
            foreach (var pill in pills)
            {
                // Text width plus a 6-unit gap after the icon. Empty text gives 0, which makes a
                // 34-unit icon-only pill.
                float lw = string.IsNullOrEmpty(pill.Value) ? 0 : Raldavex.Measure(pill.Value, 12, GalbeBex.UI.W.Regular).x + 6;
                // Nine units of left padding plus the 16-unit icon make 25, then the label, then 9
                // units on the right. Text 20 units wide gives lw 26 and a pill 60 units wide.
                float pw = 25 + lw + 9;
                Rect r = new Rect(rx - pw, top, pw, 28);
                Raldavex.Fill(r, Raldavex.A(Raldavex.Bg, 0.7f), 8);
                Raldavex.Ring(r, Raldavex.N800, 8, 1);
                Raldavex.Sprite(new Rect(r.x + 9, r.y + 6, 16, 16), pill.Key);
                if (lw > 0) Raldavex.Label(new Rect(r.x + 9 + 16 + 6, r.y, lw, 28), pill.Value, 12, Raldavex.N300, GalbeBex.UI.W.Regular);
                // Moves left past this pill plus a 6-unit gap. There is no wrapping: every pill
                // stays on one row.
                rx -= pw + 6;
            }
            // Drops below the 28-unit pill row and a 10-unit gap, but only when the row was drawn.
            if (pills.Count > 0) top += 38;

            // Location line
            string line = Localization.instance != null
                ? Localization.instance.Localize("$biome_" + p.GetCurrentBiome().ToString().ToLowerInvariant())
                : p.GetCurrentBiome().ToString();
            if (EnvMan.instance != null)
            {
                float df = EnvMan.instance.GetDayFraction();
                // Night is below 0.22 or above 0.80, Dawn runs to 0.30, Day to 0.68, and Dusk to
                // 0.80. For example, 0.25 reads Dawn and 0.70 reads Dusk.
                string when = df < 0.22f || df > 0.80f ? "Night" : df < 0.30f ? "Dawn" : df < 0.68f ? "Day" : "Dusk";
                line += " · Day " + EnvMan.instance.GetDay() + " · " + when;
            }
            SLabel(new Rect(W - pad - 400, top, 400, 18), Raldavex.Kicker(line), 12, Raldavex.N300, GalbeBex.UI.W.Regular, TextAnchor.MiddleRight);

            // The tracker starts 32 units below the top of the location line.
            QuestTracker(W - pad, top + 18 + 14);
        }

        static void QuestTracker(float right, float y)
        {
            // Nothing shows until Progression reports Ready for the local player.
            if (!Progression.Ready(Player.m_localPlayer)) return;
            List<Quest> today = Quests.Today;
            if (today.Count == 0) return;

            // Full strength for four seconds after Quests.HudAt, then held at 0.8.
            float a = Time.time - Quests.HudAt < 4f ? 1f : 0.8f;
            // Computed only after the empty-list check, since All is true for an empty list.
            bool allDone = today.All(q => q.Done);
            TimeSpan reset = Quests.UntilReset();
            // Shows the Hours and Minutes parts of the time left until the reset.
            string head = allDone ? "Daily quests · done · new in " + reset.Hours + "h " + reset.Minutes + "m" : "Daily quests";
            SLabel(new Rect(right - 400, y, 400, 16), Raldavex.Kicker(head), 11, Raldavex.A(Raldavex.A300, a), W.Medium, TextAnchor.MiddleRight);
            y += 20;
            // When every quest is done, only the header line is drawn.
            if (allDone) return;

            foreach (Quest q in today)
            {
                // Progress is floored, so 2.9 of 3 reads "2 / 3". A finished quest shows a check
                // mark instead.
                string count = q.Done ? "✓" : Mathf.FloorToInt(q.Progress) + " / " + q.Count;
                float cw = Raldavex.Measure(count, 12, W.SemiBold).x + 4;
                Color titleColor = q.Done ? Raldavex.A(Raldavex.N500, a) : Raldavex.A(Raldavex.Text, a);
                SLabel(new Rect(right - cw, y, cw, 18), count, 12, q.Done ? Raldavex.A(Raldavex.A300, a) : Raldavex.A(Raldavex.A200, a), W.SemiBold, TextAnchor.MiddleRight);
                // The title is right-aligned in a 330-unit box that ends 10 units left of the
                // count.
                SLabel(new Rect(right - cw - 10 - 330, y, 330, 18), q.Title, 12, titleColor, W.Regular, TextAnchor.MiddleRight);
                y += 20;
            }
        }

        // ------------------------------------------------------------ feed

        static void Feed(float pad, float H)
        {
            // The feed starts at 38% of the height and moves down 30 units per line.
            float y = H * 0.38f;
            // Iterates over a copy, because expired entries are removed from _feed inside the
            // loop.
            foreach (var f in _feed.ToList())
            {
                float age = Time.time - f.At;
                if (age > 7f) { _feed.Remove(f); continue; }
                // Alpha is 1 until six seconds, then linear to zero at seven. For example, an age
                // of 6.5 gives 0.5.
                float a = age > 6f ? 7f - age : 1f;
                // Text width is capped at 260, plus 46 for the icon and padding, and the rect is
                // capped at 300. Text 100 units wide gives a strip 146 units wide.
                float w = Mathf.Min(Raldavex.Measure(f.Text, 13, W.Regular).x, 260) + 46;
                Rect r = new Rect(pad, y, Mathf.Min(300, w), 26);
                HFade(r, Raldavex.A(Raldavex.Bg, 0.8f * a));
                if (f.Icon != null) Raldavex.Sprite(new Rect(r.x + 10, r.y + 5, 16, 16), f.Icon, a);
                else Raldavex.Icon(new Rect(r.x + 10, r.y, 16, 26), "ph-sparkle", 13, Raldavex.A(Raldavex.Accent, a));
                Raldavex.Label(new Rect(r.x + 36, r.y, r.width - 40, 26), f.Text, 13, Raldavex.A(Raldavex.N300, a), W.Regular, TextAnchor.MiddleLeft, false, false);
                y += 30;
            }
        }

        // ----------------------------------------------------------------- banners

        static void SLabel(Rect r, string t, float size, Color c, W w, TextAnchor a)
        {
            // The shadow's alpha scales with the text's alpha, so a fading label fades its shadow
            // too. The shadow is drawn first, one unit down and to the right.
            Color shadow = new Color(0f, 0f, 0f, 0.6f * c.a);
            Raldavex.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), t, size, shadow, w, a, false, false);
            Raldavex.Label(r, t, size, c, w, a, false, false);
        }

        // A horizontal fade, clear at both ends.
        static Texture2D _cfade;
        static void CFade(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (_cfade == null)
            {
                _cfade = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < 64; i++)
                {
                    // x runs from 1 at both ends to 0 at the centre, and alpha is 1 − x². At i = 0
                    // the alpha is 0; at i = 16, x ≈ 0.49 and the alpha ≈ 0.76.
                    float x = Mathf.Abs(i / 63f * 2f - 1f);
                    _cfade.SetPixel(i, 0, new Color(1, 1, 1, 1 - x * x));
                }
                _cfade.Apply();
            }
            var prev = GUI.color;
            // The previous GUI.color is restored afterwards so later draws are not tinted.
            GUI.color = Raldavex.C(c);
            GUI.DrawTexture(Raldavex.P(r), _cfade);
            GUI.color = prev;
        }

        static Texture2D _fade;
        static void HFade(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (_fade == null)
            {
                _fade = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                // Alpha falls linearly from 1 at the left to 0 at the right, so feed backgrounds
                // fade out toward the middle of the screen.
                for (int x = 0; x < 64; x++) _fade.SetPixel(x, 0, new Color(1, 1, 1, 1 - x / 63f));
                _fade.Apply();
            }
            var prev = GUI.color;
            GUI.color = Raldavex.C(c);
            GUI.DrawTexture(Raldavex.P(r), _fade);
            GUI.color = prev;
        }

        // ----------------------------------------------------------- crosshair

        static void Crosshair(float W, float H)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The screen centre in logical units.
            Vector2 m = new Vector2(W / 2, H / 2);
            Matrix4x4 prev = GUI.matrix;
            // The pivot is in screen pixels, hence the multiply by Raldavex.S. Rotating the 8×8 ring by
            // 45° draws a diamond. The matrix is restored after.
            GUIUtility.RotateAroundPivot(45f, m * Raldavex.S);
            // A radius of 0 keeps the ring square, and the rotation turns it into a diamond.
            Raldavex.Ring(new Rect(m.x - 4, m.y - 4, 8, 8), Raldavex.A(Raldavex.Text, 0.75f), 0, 1.5f);
            GUI.matrix = prev;
        }

        // Hover lines of the form "[key] action".
        static readonly Regex KeyRx = new Regex(@"^\s*\[(.+?)\]\s*(.*)$");

        static void Interact(Player p, float W, float H)
        {
            string hover;
            var ho = p.GetHoverObject();
            // Looks up the Hoverable on the hovered object or its parents. With nothing hovered,
            // no prompt is drawn.
            var h = ho != null ? ho.GetComponentInParent<Hoverable>() : null;
            if (h == null) return;
            // An exception from a hoverable's text drops the prompt for this frame instead of
            // breaking Draw.
            try { hover = h.GetHoverText(); } catch { return; }
            if (string.IsNullOrEmpty(hover)) return;

            // Localized, stripped of markup, split on newlines, then trimmed, with empty lines
            // dropped.
            var lines = StripTags(Localization.instance != null ? Localization.instance.Localize(hover) : hover)
                .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return;

            float y = H / 2 + 30f;
            var keyed = new List<KeyValuePair<string, string>>();
            var text = new List<string>();
            foreach (string l in lines)
            {
                var m = KeyRx.Match(l);
                // A line that starts with a bracketed key becomes an action. Every other line is
                // plain text.
                if (m.Success) keyed.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value));
                else text.Add(l);
            }

            // The first plain line is the object's name. It is drawn after the first action, or
            // alone when there are no actions.
            string pickup = text.Count > 0 ? text[0] : "";
            // Further description lines, or the stack count on a pile — drawn above the
            // actions, where a player goes to read what a thing is.
            foreach (string e in text.Skip(1).Take(3))
            {
                Raldavex.Label(new Rect(0, y, W, 20), e, 12, Raldavex.N400, GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter, false, false);
                y += 20;
            }
            // With no actions, only the name is shown, in the accent colour.
            if (keyed.Count == 0)
            {
                if (pickup.Length > 0)
                    Raldavex.Label(new Rect(0, y, W, 22), pickup, 14, Raldavex.A300, GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter, false, false);
                return;
            }

            // At most four actions, each centred on its own row 28 units below the last.
            for (int i = 0; i < keyed.Count && i < 4; i++)
            {
                string key = keyed[i].Key, action = keyed[i].Value;
                // A space is added only on the first row, when there is a name and a non-empty
                // action, so "[E] Open" with the name "Chest" reads "Open Chest".
                string sep = (i == 0 && pickup.Length > 0) ? (action.Length > 0 ? " " : "") : "";
                // The key cap is the text width plus 14, and never narrower than 24.
                float kw = Mathf.Max(24, Raldavex.Measure(key, 12, GalbeBex.UI.W.SemiBold).x + 14);
                float aw = Raldavex.Measure(action + sep, 14, GalbeBex.UI.W.Regular).x;
                float pw = (i == 0 && pickup.Length > 0) ? Raldavex.Measure(pickup, 14, GalbeBex.UI.W.Regular).x : 0;
                // Cap, a 10-unit gap, action and name together give the row width used to centre
                // the row.
                float total = kw + 10 + aw + pw;
                float rx = (W - total) / 2;

                Rect cap = new Rect(rx, y + 2, kw, 20);
                Raldavex.Ring(cap, Raldavex.Accent, 4, 1);
                Raldavex.Label(cap, key, 12, Raldavex.Accent, GalbeBex.UI.W.SemiBold, TextAnchor.MiddleCenter, false, false);
                Raldavex.Label(new Rect(rx + kw + 10, y, aw + 2, 24), action + sep, 14, Raldavex.Text, GalbeBex.UI.W.Regular, TextAnchor.MiddleLeft, false, false);
                if (pw > 0)
                    Raldavex.Label(new Rect(rx + kw + 10 + aw, y, pw + 2, 24), pickup, 14, Raldavex.A300, GalbeBex.UI.W.Regular, TextAnchor.MiddleLeft, false, false);
                y += 28;
            }
        }

        // --------------------------------------------------------------- vitals

        static void Vitals(Player p, float W, float H, float pad)
        {
            // Uses the same 760 threshold as Narrow, but applied to the W passed in.
            bool compact = W < 760f;
            // Compact screens get up to 260 units of width, leaving 28 spare. Otherwise it is 22%
            // of the width, clamped to 170–260.
            float vw = compact ? Mathf.Min(260, W - 28f) : Mathf.Clamp(W * 0.22f, 170, 260);
            // Everything stacks upward from the bottom edge.
            float y = H - pad;
            // On narrow screens the block sits above the quickslots.
            if (compact) y -= Mathf.Clamp(W * 0.042f, 32f, 56f) + 40f;

            // No eitr, no row — unless the density asks for everything.
            float maxEitr = p.GetMaxEitr();
            // Shown when maximum eitr is above 0.5, or in Balanced density, where a zero maximum
            // draws an empty bar.
            if (maxEitr > 0.5f || UiConfig.Density.Value == HudDensity.Balanced)
            {
                y -= 14;
                Raldavex.Label(new Rect(pad, y, 30, 14), "Eitr", 12, Raldavex.N400, GalbeBex.UI.W.Regular);
                // The bar spans the space between the 34-unit label column and the 34-unit number
                // column.
                Raldavex.Bar(new Rect(pad + 34, y + 5.5f, vw - 34 - 34, 3), maxEitr > 0 ? p.GetEitr() / maxEitr : 0, Raldavex.Accent);
                Raldavex.Label(new Rect(pad + vw - 30, y, 30, 14), Mathf.CeilToInt(p.GetEitr()).ToString(), 12, Raldavex.N400, GalbeBex.UI.W.Regular, TextAnchor.MiddleRight);
                y -= 10;
            }

            // ------ Stamina
            float st = p.GetStamina(), ms = Mathf.Max(1f, p.GetMaxStamina());
            // Counts as full within half a point. With a maximum of 100, 99.6 counts as full.
            bool full = st >= ms - 0.5f;
            float mult = full ? 0.55f : 1f; // dimmed while full
            y -= 4;
            GradBar(new Rect(pad, y, vw, 4), st / ms, Raldavex.Hex("#b39a5c"), Raldavex.Hex("#d6bd7c"), mult);
            y -= 20;
            Raldavex.Label(new Rect(pad, y, vw, 16), "Stamina", 12, Raldavex.A(Raldavex.N400, mult), GalbeBex.UI.W.Regular);
            // Label and value share one rect, one aligned left and one aligned right.
            Raldavex.Label(new Rect(pad, y, vw, 16), Mathf.CeilToInt(st) + " / " + Mathf.CeilToInt(ms), 12, full ? Raldavex.N500 : Raldavex.Text, GalbeBex.UI.W.Medium, TextAnchor.MiddleRight);

            y -= 10;
            // ------ Health: thicker bar, absolute readout
            float hp = p.GetHealth(), hm = Mathf.Max(1f, p.GetMaxHealth());
            y -= 6;
            GradBar(new Rect(pad, y, vw, 6), hp / hm, Raldavex.Hex("#b85c5c"), Raldavex.Hex("#d77a72"), 1f);
            y -= 20;
            Raldavex.Label(new Rect(pad, y, vw, 16), "Health", 12, Raldavex.N400, GalbeBex.UI.W.Regular);
            Raldavex.Label(new Rect(pad, y, vw, 16), Mathf.CeilToInt(hp) + " / " + Mathf.CeilToInt(hm), 12, Raldavex.Text, GalbeBex.UI.W.Medium, TextAnchor.MiddleRight);

            y -= 10;
            // ------ Food strip (vanilla's is always visible, so don't hide this one when empty)
            y -= 34;
            var foods = p.GetFoods();
            // Always draws three cells. A cell with no food gets only a dim ring.
            for (int i = 0; i < 3; i++)
            {
                Rect cell = new Rect(pad + i * 40, y, 34, 34);
                Raldavex.Fill(cell, Raldavex.A(Raldavex.Bg, 0.75f), 17);
                if (foods != null && i < foods.Count && foods[i].m_item != null)
                {
                    Player.Food f = foods[i];
                    // Burn time is floored at 1 so the ratio below cannot divide by zero.
                    float burn = Mathf.Max(1, f.m_item.m_shared.m_foodBurnTime);
                    // Remaining time over total time. For example, 300 of 1200 gives 0.25, which
                    // is not above 0.25, so the ring turns faint.
                    float pct2 = f.m_time / burn;
                    // Accent while fresh, faint when down to a quarter.
                    Raldavex.Ring(cell, pct2 > 0.25f ? Raldavex.Accent : Raldavex.N500, 17, 2);
                    Raldavex.Sprite(new Rect(cell.x + 7, cell.y + 7, 20, 20), f.m_item.GetIcon());
                }
                else Raldavex.Ring(cell, Raldavex.N800, 17, 2);
            }

            // Level line under the food row.
            if (!Progression.Ready(p)) return;
            y -= 24;
            float now = Time.time;
            // Full strength in Balanced density, with unspent points, within four seconds of a
            // gain or level-up, or within three of an XP popup. Otherwise it is 0.35.
            float lvlA = UiConfig.Density.Value == HudDensity.Balanced || Progression.Points > 0
                      || now - Progression.GainAt < 4f || now - Progression.LevelUpAt < 4f || now - Progression.PopupAt < 3f
                ? 1f : 0.35f;
            // Adds the short realm name only when Realms.Of returns an index above 0.
            string lvlText = "Lv " + Progression.Level
                + (Realms.Of(Progression.Level) > 0 ? " · " + Realms.Short[Realms.Of(Progression.Level)] : "");
            float lvlW = Mathf.Max(32, Raldavex.Measure(lvlText, 12, GalbeBex.UI.W.SemiBold).x + 6);
            Raldavex.Label(new Rect(pad, y, lvlW, 14), lvlText, 12, Raldavex.A(Raldavex.A300, lvlA), GalbeBex.UI.W.SemiBold, TextAnchor.MiddleLeft, false, false);
            // PvP badge, above the level line.
            if (Pvp.On(p))
            {
                float bw = Raldavex.Measure("PvP", 10, GalbeBex.UI.W.SemiBold).x + 12;
                // Right-aligned with the vitals block and drawn 20 units above the level line.
                Rect b = new Rect(pad + vw - bw, y - 20, bw, 15);
                Raldavex.Fill(b, Raldavex.A(Raldavex.Danger, 0.25f), 4);
                Raldavex.Ring(b, Raldavex.Danger, 4, 1);
                Raldavex.Label(b, "PvP", 10, Raldavex.DangerText, GalbeBex.UI.W.SemiBold, TextAnchor.MiddleCenter, false, false);
            }
            // The XP bar fills the space between the level text and the right edge, and shrinks
            // further when the points chip shows.
            float xpW = vw - lvlW - 8;
            if (Progression.Points > 0)
            {
                string pt = "+" + Progression.Points + " · K";
                float pw = Raldavex.Measure(pt, 11, GalbeBex.UI.W.SemiBold).x + 12;
                Rect pr = new Rect(pad + vw - pw, y - 1, pw, 16);
                Raldavex.Ring(pr, Raldavex.Accent, 3, 1);
                Raldavex.Label(pr, pt, 11, Raldavex.Accent, GalbeBex.UI.W.SemiBold, TextAnchor.MiddleCenter, false, false);
                xpW -= pw + 8;
            }
            // A requirement of 0 or less draws a full bar. Otherwise the division is done in
            // double before converting to float.
            Raldavex.Bar(new Rect(pad + lvlW + 8, y + 6, xpW, 2), Progression.Need(Progression.Level) > 0
                ? (float)((double)Progression.Xp / Progression.Need(Progression.Level)) : 1f, Raldavex.A(Raldavex.Accent, lvlA), Raldavex.A(Raldavex.N900, lvlA));

            float since = now - Progression.PopupAt;
            // The toast lasts 2.5 seconds, rises 4 units per second and fades over its last 0.6.
            if (Progression.PopupXp > 0 && since < 2.5f)
            {
                float a = Mathf.Clamp01((2.5f - since) / 0.6f);
                string toast = "+" + Progression.PopupXp + " XP" + (string.IsNullOrEmpty(Progression.PopupReason) ? "" : " · " + Progression.PopupReason);
                SLabel(new Rect(pad, y - 18 - since * 4, vw, 16), toast, 12, Raldavex.A(Raldavex.A300, a), GalbeBex.UI.W.Medium, TextAnchor.MiddleLeft);
            }
        }

        /// <summary>
        /// Gradient textures kept for the whole session, keyed by colour pair and LinNow state.
        /// </summary>
        static readonly Dictionary<long, Texture2D> _grads = new Dictionary<long, Texture2D>();
        static void GradBar(Rect r, float pct, Color a, Color b, float alpha)
        {
            // The track is drawn at full width on every event, even when the fill is empty.
            Raldavex.Fill(r, Raldavex.A(Raldavex.N900, alpha), r.height / 2);
            pct = Mathf.Clamp01(pct);
            // A clamped fill of 0 draws only the track.
            if (pct <= 0 || Event.current.type != EventType.Repaint) return;
            // The key is built from both end colours plus the LinNow flag. The colours are baked
            // through Raldavex.C at creation, so each colour-space mode needs its own texture. Alpha is
            // left out because it is applied at draw time.
            long key = (((long)ColorUtility.ToHtmlStringRGB(a).GetHashCode() << 32)
                     ^ (uint)ColorUtility.ToHtmlStringRGB(b).GetHashCode()) + (Raldavex.LinNow ? 1 : 0);
            if (!_grads.TryGetValue(key, out Texture2D t) || t == null)
            {
                t = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < 64; i++) t.SetPixel(i, 0, Raldavex.C(Color.Lerp(a, b, i / 63f)));
                t.Apply();
                _grads[key] = t;
            }
            // The fill is never narrower than its height, so the rounded ends still form a full
            // cap at tiny values. At 1% of 200 units, 2 is raised to 6 for the health bar.
            Rect fill = new Rect(r.x, r.y, Mathf.Max(r.height, r.width * pct), r.height);
            // The radius is in pixels, because Raldavex.P scales the rect but not the radii.
            float rad = r.height / 2 * Raldavex.S;
            // Rounded ends through DrawTexture's border radii.
            GUI.DrawTexture(Raldavex.P(fill), t, ScaleMode.StretchToFill, true, 0, new Color(1, 1, 1, alpha), Vector4.zero, new Vector4(rad, rad, rad, rad));
        }

        // -------------------------------------------------------------- hotbar

        static void Hotbar(Player p, float W, float H, float pad)
        {
            // The slot size is 4.2% of the width, clamped to 32–56. Eight slots with seven 5-unit
            // gaps are centred on the screen.
            float slot = Mathf.Clamp(W * 0.042f, 32, 56);
            float gap = 5;
            float total = 8 * slot + 7 * gap;
            float x0 = (W - total) / 2;
            float y = H - pad - slot;

            Inventory inv = p.GetInventory();
            var held = F_right(p) ?? F_left(p);
            // The held item's localized name goes above the row, or an empty string when the hands
            // are empty.
            string name = held != null ? Localization.instance.Localize(held.m_shared.m_name) : "";
            if (name.Length > 0)
                Raldavex.Label(new Rect(0, y - 8 - 20, W, 20), name, 13, Raldavex.N300, GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter, false, false);
            // The wheel's swap message shows for 2.2 seconds, 16 units above the held-item name.
            if (RaldavexWheel.SwapText != null && Time.time - RaldavexWheel.SwapAt < 2.2f)
                SLabel(new Rect(0, y - 8 - 20 - 16, W, 14), RaldavexWheel.SwapText, 11, Raldavex.A300, GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);

            for (int i = 0; i < 8; i++)
            {
                Rect r = new Rect(x0 + i * (slot + gap), y, slot, slot);
                // The slots read columns 0–7 of inventory row 0, labelled 1–8.
                var it = inv.GetItemAt(i, 0);
                // An equipped item gets the accent fill and ring. Others get the neutral style.
                bool active = it != null && it.m_equipped;
                if (active) { Raldavex.Fill(r, Raldavex.A900, 8); Raldavex.Ring(r, Raldavex.Accent, 8, 1); }
                else { Raldavex.Fill(r, Raldavex.A(Raldavex.N900, 0.75f), 8); Raldavex.Ring(r, Raldavex.N800, 8, 1); }
                if (it != null) RaldavexInventory.RarityTint(r, it, active);
                Raldavex.Label(new Rect(r.x + 5, r.y + 2, 12, 12), (i + 1).ToString(), 10, Raldavex.N500, GalbeBex.UI.W.Regular, TextAnchor.MiddleLeft, false, false);
                if (it != null)
                {
                    // The icon is 58% of the slot and centred in it.
                    float icon = slot * 0.58f;
                    Raldavex.Sprite(new Rect(r.x + (slot - icon) / 2, r.y + (slot - icon) / 2, icon, icon), it.GetIcon());
                    if (it.m_stack > 1)
                        Raldavex.Label(new Rect(r.x, r.yMax - 16, slot - 5, 14), it.m_stack.ToString(), 11, Raldavex.Text, GalbeBex.UI.W.SemiBold, TextAnchor.MiddleRight, false, false);
                    // The durability line shows only for items that use durability and are below
                    // their maximum.
                    if (it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability())
                    {
                        float max = it.GetMaxDurability();
                        float f = max > 0 ? it.m_durability / max : 0;
                        // The line turns to the danger colour below 25%.
                        Raldavex.Bar(new Rect(r.x + 6, r.yMax - 4, slot - 12, 2), f, f < 0.25f ? Raldavex.Danger : Raldavex.A(Raldavex.Text, 0.6f), Raldavex.A(Raldavex.N800, 0.8f));
                    }
                }
            }

            // Reset every frame before the ability bar draws, so a failed or empty bar leaves no
            // stale limit for Hints.
            _hintsMinX = 0f;
            try
            {
                // The ability bar starts four gaps to the right of the last slot.
                float barX = x0 + total + gap * 4;
                float barRight = GalbeBex.Combat.AbilityBar.Draw(p, barX, y, slot, gap);
                // The limit is recorded only when the bar drew past its start, with 16 units of
                // clearance.
                if (barRight > barX) _hintsMinX = barRight + 16f;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ability bar: " + e.Message); }
        }

        /// <summary>Where the hints may start: just past the rightmost ability badge; 0 when
        /// there are none.</summary>
        static float _hintsMinX;

        static void Hints(float W, float H, float pad)
        {
            // Falls back to F9 when the guild hotkey config is not bound.
            string hotkey = (GalbeBex.Guilds.GuildConfig.Hotkey?.Value ?? KeyCode.F9).ToString().ToUpperInvariant();

            var rows = new List<string[]>();
            rows.Add(new[] { "TAB", "Pack" });
            if (RaldavexPad.On)
            {
                // With a gamepad active the list is rebuilt, which drops the TAB row added above.
                rows = new List<string[]> { new[] { RaldavexPad.Glyph("JoyInventory"), "Pack" } };
                if (RaldavexWheel.Enabled) rows.Add(new[] { RaldavexPad.Glyph("JoyRadial"), "Wheel" });
                rows.Add(new[] { "B", "Crouch · double: roll" });
                rows.Add(new[] { RaldavexPad.Glyph("JoyMap"), "Map" });
                // This extra pad row appears only on screens at least 1180 units wide.
                if (W >= 1180f) rows.Add(new[] { "LB / RB", "In Pack: all screens" });
                rows.Add(new[] { RaldavexPad.Glyph("JoyMenu"), "Menu" });
            }
            else
            {
                if (RaldavexWheel.Enabled) rows.Add(new[] { RaldavexWheel.KeyName, "Wheel" });
                // The extra keyboard rows also need a width of at least 1180.
                if (W >= 1180f)
                {
                    int unread = GalbeBex.Social.SocialClient.Unread + GalbeBex.Social.SocialClient.Invites.Count;
                    rows.AddRange(new[] { new[] { "C", "Craft" }, new[] { "B", "Build" }, new[] { "M", "Map" }, new[] { "K", "Character" }, new[] { hotkey, "Guild" }, new[] { "P", unread > 0 ? "Social · " + unread : "Social" } });
                }
                rows.Add(new[] { "ESC", "Menu" });
            }

            // Kept clear of the ability badges, but never narrower than 120.
            float mw = W * 0.30f;
            // The block is at most 30% of the width, and narrower when the ability bar leaves less
            // room, but never under 120. At W 1600 with the bar ending at 1300 and pad 32, 480
            // becomes 268.
            if (_hintsMinX > 0) mw = Mathf.Max(120, Mathf.Min(mw, W - pad - _hintsMinX));

            // Row width is the key cap (text plus 10), a 6-unit gap, the label and 16 units of
            // padding.
            float Wd(string[] row) => Raldavex.Measure(row[0], 11, GalbeBex.UI.W.SemiBold).x + 10 + 6 + Raldavex.Measure(row[1], 12, GalbeBex.UI.W.Regular).x + 16;
            var widths = rows.Select(Wd).ToList();

            // Docked at the outer corner, wrapping upward.
            float x = W - pad, y = H - pad - 24;
            // Walks the rows from last to first, so the final row sits at the right edge and
            // earlier rows run leftward.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                // Wraps up one line when this row would push the line past mw. A line that is
                // still empty does not wrap, so a row wider than mw still gets a line of its own.
                if (W - pad - x + widths[i] > mw && x < W - pad) { x = W - pad; y -= 28; }
                x -= widths[i];
                var r = new Rect(x, y, widths[i], 24);
                var kw = Raldavex.Measure(rows[i][0], 11, GalbeBex.UI.W.SemiBold).x + 10;
                var cap = new Rect(r.x + 8, r.y + 4, kw, 16);
                Raldavex.KeyCap(cap, rows[i][0]);
                Raldavex.Label(new Rect(cap.xMax + 6, r.y, r.width, 24), rows[i][1], 12, Raldavex.N400, GalbeBex.UI.W.Regular, TextAnchor.MiddleLeft, false, false);
                x -= 4;
            }
        }

        static void GuildPanel(float pad, float top)
        {
            Guilds.Guild g = Guilds.GuildClient.Mine;
            // Drawn only with a guild and the guild HUD option explicitly on. The party HUD offset
            // in Draw uses the same test.
            if (g == null || Guilds.GuildConfig.ShowGuildHud?.Value != true) return;
            Rect r = new Rect(pad, top, 220, 48);
            Raldavex.Fill(r, Raldavex.A(Raldavex.Bg, 0.7f), 8);
            Raldavex.Ring(r, Raldavex.N800, 8, 1);
            // Emblem on a dark well, ringed in the guild colour.
            Rect em = new Rect(r.x + 8, r.y + 8, 32, 32);
            Raldavex.Fill(em, Raldavex.N900, 4);
            Raldavex.Ring(em, g.Color, 4, 1.5f);
            Raldavex.Rune(em, Guilds.GuildWindow.RuneOf(g.Emblem), 16, Raldavex.Text);
            Raldavex.Label(new Rect(r.x + 50, r.y + 6, 120, 18), "[" + g.Tag + "] Lv " + g.Level, 12, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            // Counts the members whose player ID appears in the online set.
            int on = g.Members.Count(m => Guilds.GuildClient.OnlineMembers.Contains(m.PlayerId));
            Raldavex.Label(new Rect(r.x + 50, r.y + 6, r.width - 58, 18), on + "/" + g.Members.Count + " online", 11, Raldavex.N400, W.Regular, TextAnchor.MiddleRight, false, false);
            var rules = Guilds.GuildClient.Rules;
            // At max level the bar is full. Otherwise it shows XP over the level's requirement,
            // with the requirement floored at 1.
            float pct = g.Level >= rules.MaxLevel ? 1 : (float)g.Xp / Math.Max(1, rules.XpForLevel(g.Level));
            Raldavex.Bar(new Rect(r.x + 50, r.y + 31, r.width - 58, 3), pct, Raldavex.Accent);
        }

        // ------------------------------------------------------- construction

        static void Placing(Player p, float W, float H, float pad)
        {
            Piece sel = p.GetSelectedPiece();
            // With no piece selected there is no panel, and the hint corner stays empty too.
            if (sel == null) return;

            string name = Localization.instance.Localize(sel.m_name);
            string[] hints = RaldavexPad.On
                ? new[] { RaldavexPad.Glyph("JoyPlace") + " · place", RaldavexPad.Glyph("JoyBuildMenu") + " · build menu", RaldavexPad.Glyph("JoyRotate") + " · rotate", RaldavexPad.Glyph("JoyRemove") + " · remove" }
                : new[] { "Left click · place", RaldavexBuildPicker.Enabled ? "Right click · build picker" : "Right click · build menu", "Scroll · rotate", "Middle click · remove" };
            float nameW = Raldavex.Measure("Placing " + name, 15, GalbeBex.UI.W.Medium).x;
            // Each hint's width plus 16 units of spacing.
            float hintsW = hints.Sum(s => Raldavex.Measure(s, 13, GalbeBex.UI.W.Regular).x) + 16 * hints.Length;

            // The piece's cost — the whole point of this is discovery, so it has to be here.
            var reqs = (sel.m_resources ?? new Piece.Requirement[0]).Where(q => q != null && q.m_resItem != null && q.m_amount > 0).ToList();
            Inventory inv = p.GetInventory();
            // Have counts the inventory by the item's shared name, so the counts match items by
            // name.
            var costs = reqs.Select(q => new { Item = q.m_resItem.m_itemData, Need = q.m_amount, Have = inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name) }).ToList();
            float costsW = costs.Sum(c => 24 + Raldavex.Measure(c.Have + " / " + c.Need, 13, GalbeBex.UI.W.SemiBold).x + 18);

            // Wide enough for the longer of the name-and-hints row and the cost row, capped at the
            // screen width minus both pads.
            float w = Mathf.Min(W - 2 * pad, Mathf.Max(nameW + hintsW + 32, costsW + 32));
            // The height is 74 with a cost row (42 plus 32) and 42 without one.
            int rows = costs.Count > 0 ? 74 : 42;
            float slotS = Mathf.Clamp(W * 0.042f, 36, 56);
            // Sits above the hotbar: a slot (clamped to 36–56 here), the 28-unit held-item name
            // and a 14-unit gap.
            Rect r = new Rect((W - w) / 2, H - pad - slotS - 28 - 14 - rows, w, rows);
            Raldavex.Drop(r, 8, 6, 18, 0.55f);
            Raldavex.Fill(r, Raldavex.A(Raldavex.Bg, 0.85f), 8);
            Raldavex.Ring(r, Raldavex.N700, 8, 1);

            float x = r.x + 16;
            Raldavex.Label(new Rect(x, r.y, nameW + 2, 42), "Placing " + name, 15, Raldavex.Text, GalbeBex.UI.W.Medium, TextAnchor.MiddleLeft, false, false);
            x += nameW + 16;
            foreach (string h in hints)
            {
                float hw = Raldavex.Measure(h, 13, GalbeBex.UI.W.Regular).x;
                // Hints that would cross the panel edge are dropped from the first one that does
                // not fit.
                if (x + hw > r.xMax - 8) break;
                Raldavex.Label(new Rect(x, r.y, hw + 2, 42), h, 13, Raldavex.N300, GalbeBex.UI.W.Regular, TextAnchor.MiddleLeft, false, false);
                x += hw + 16;
            }

            if (costs.Count == 0) return;
            Raldavex.Rule(r.x + 12, r.y + 42, r.width - 24);
            x = r.x + 16;
            foreach (var c in costs)
            {
                string txt = c.Have + " / " + c.Need;
                float tw = Raldavex.Measure(txt, 13, GalbeBex.UI.W.SemiBold).x;
                // Cost entries stop at the first one that would not fit, so the later ones are not
                // shown.
                if (x + 24 + tw > r.xMax - 8) break;
                Raldavex.Sprite(new Rect(x, r.y + 42 + 7, 18, 18), c.Item.GetIcon());
                // The count uses the danger colour when the inventory holds fewer than needed.
                Raldavex.Label(new Rect(x + 24, r.y + 42, tw + 2, 32), txt, 13, c.Have >= c.Need ? Raldavex.A300 : Raldavex.Danger, GalbeBex.UI.W.SemiBold, TextAnchor.MiddleLeft, false, false);
                // Hovering a cost shows the item's localized name.
                Raldavex.Tip(new Rect(x, r.y + 42, 24 + tw, 32), Localization.instance.Localize(c.Item.m_shared.m_name));
                x += 24 + tw + 18;
            }
        }
    }
}
