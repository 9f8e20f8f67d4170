/*
 * Draws a replacement loading screen with immediate-mode GUI over the game's loader while the
 * loader's canvas group is visible. It fades with that group's alpha and hides the stock children
 * in the meantime. The background is Picture when that is non-null. Otherwise it is the loader's
 * own image, captured with its sprite crop and tint, written to disk once with a .tint sidecar and
 * reloaded from there in later sessions. Draw picks a status line from the local player's state
 * and shows the game's tip under an animated bar. When the join dialog is up, it switches to a
 * password card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BepInEx;

namespace GalbeBex.UI
{
    /// <summary>The loading screen, drawn over Valheim's own loader.
    /// The loader art is captured with its crop, cached to config/GalbeBex/loading.png and reused later.
    /// A status line ("Entering the world…", travelling, sleeping, dead) with the game's tip beneath it.</summary>
    public static class RaldavexLoading
    {
        /// <summary>
        /// Harmony field refs to Hud's private loader canvas group and tip text, read by Screen and
        /// Draw.
        /// </summary>
        static readonly AccessTools.FieldRef<Hud, CanvasGroup> F_screen = AccessTools.FieldRefAccess<Hud, CanvasGroup>("m_loadingScreen");
        static readonly AccessTools.FieldRef<Hud, TMP_Text> F_tip = AccessTools.FieldRefAccess<Hud, TMP_Text>("m_loadingTip");

        /// <summary>
        /// Records whether HideVanilla last hid the stock children, so un-hiding only runs after a
        /// hide.
        /// </summary>
        static bool _hiding;
        /// <summary>
        /// Holds the captured art state: the texture, the normalised crop inside it and its tint.
        /// _saved marks that a disk save was already tried this session; it is also set when the
        /// art came from disk, so that copy is not rewritten.
        /// </summary>
        static Texture _art;
        static Rect _artUv = new Rect(0, 0, 1, 1);
        static Color _artTint = Color.white;
        static bool _saved;

        static readonly FieldInfo F_loadingImage = AccessTools.Field(typeof(Hud), "m_loadingImage");
        /// <summary>
        /// Instance ids already logged as candidates, so each graphic is logged once rather than
        /// every frame.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> _logged = new System.Collections.Generic.HashSet<int>();

        /// <summary>Uses the component's image as the loading art if it is large enough.</summary>
        static bool Take(Component c)
        {
            var img = c as Image;
            var raw = c as RawImage;
            // Only Image sprites and RawImage textures count as sources; any other component, or
            // null, yields no texture.
            Texture t = img != null && img.sprite != null ? img.sprite.texture : raw != null ? raw.texture : null;
            // Textures narrower than 512 pixels are rejected, so small icons and frames are not
            // taken as the backdrop.
            if (t == null || t.width < 512) return false;
            // When the texture is the same one again, the stored crop and tint are kept and the
            // save path is skipped.
            if (ReferenceEquals(t, _art)) return true;

            _art = t;
            _artTint = c is Graphic ? ((Graphic) c).color : Color.white;
            // Alpha is forced to opaque because DrawArt applies the fade alpha itself.
            _artTint.a = 1f;

            // A sprite can be a region of a larger atlas, so its pixel rect is converted to 0–1
            // texture coordinates. For example, a 1024×512 rect at (0,512) in a 1024×1024 texture
            // gives (0, 0.5, 1, 0.5).
            if (img != null) { var tr = img.sprite.textureRect; _artUv = new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height); }
            else _artUv = raw.uvRect;

            // Saves at most once per session, and SaveArt also skips the save when both files
            // already exist.
            if (!_saved) { _saved = true; SaveArt(); }
            // Writes the tint sidecar if it is missing, even when the PNG save was skipped. File
            // errors are ignored.
            try { if (!File.Exists(ArtPath + ".tint")) File.WriteAllText(ArtPath + ".tint", "#" + ColorUtility.ToHtmlStringRGB(_artTint)); } catch { }
            return true;
        }

        static string ArtPath { get { return Path.Combine(Paths.ConfigPath, "GalbeBex", "loading.png"); } }
        static void SaveArt()
        {
            try
            {
                // If both files are present, an earlier session already cached the art.
                if (File.Exists(ArtPath) && File.Exists(ArtPath + ".tint")) return;
                // The output size is the crop in pixels; for example, a uv width of 0.5 on a
                // 2048-wide texture gives 1024.
                int w = Mathf.RoundToInt(_artUv.width * _art.width), h = Mathf.RoundToInt(_artUv.height * _art.height);
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Blit scales by the crop size and offsets by the crop origin, so only the cropped
                // region fills the render target.
                Graphics.Blit(_art, rt, new Vector2(_artUv.width, _artUv.height), new Vector2(_artUv.x, _artUv.y));
                // ReadPixels reads from the active render target, so rt is made active and the
                // previous target is restored afterwards.
                var prev = RenderTexture.active; RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0); tex.Apply();
                RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
                Directory.CreateDirectory(Path.GetDirectoryName(ArtPath));
                File.WriteAllBytes(ArtPath, tex.EncodeToPNG());
                File.WriteAllText(ArtPath + ".tint", "#" + ColorUtility.ToHtmlStringRGB(_artTint));
                // The readback texture is only needed for encoding, so it is destroyed once the
                // PNG is written.
                UnityEngine.Object.Destroy(tex);
                Plugin.Log.LogInfo("Loading art saved (" + w + "x" + h + ").");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Loading art: " + e.Message); }
        }

        static bool _diskTried;
        static Texture2D _disk;
        static Texture FromDisk()
        {
            // Loading is tried once per session, so a missing or unreadable file isn't reopened
            // every frame.
            if (_diskTried) return _disk;
            _diskTried = true;
            try
            {
                if (!File.Exists(ArtPath)) return null;
                // LoadImage replaces the 2×2 placeholder size with the PNG's own size.
                _disk = new Texture2D(2, 2, TextureFormat.RGB24, false);
                // HideAndDontSave keeps this session-long texture out of scene saving and
                // unused-asset unloading.
                _disk.hideFlags = HideFlags.HideAndDontSave;
                if (!_disk.LoadImage(File.ReadAllBytes(ArtPath))) { _disk = null; return null; }
            }
            catch { _disk = null; }
            return _disk;
        }

        /// <summary>
        /// Returns the best loader art found so far. The disk copy serves as a fallback, then Hud's
        /// loading image is tried, then the largest suitable graphic under root. A live capture
        /// replaces the disk copy, because Take swaps in any texture that differs.
        /// </summary>
        internal static Texture ArtFrom(GameObject root)
        {
            // The disk art is already cropped, so it uses the full UV range. Setting _saved stops
            // Take from saving over it this session.
            if (_art == null && FromDisk() != null) { _art = _disk; _artUv = new Rect(0, 0, 1, 1); _artTint = Color.white; _saved = true;
                // The tint is parsed from the #RRGGBB sidecar; a missing or unparsable file leaves
                // it white.
                try { if (File.Exists(ArtPath + ".tint") && ColorUtility.TryParseHtmlString(File.ReadAllText(ArtPath + ".tint").Trim(), out var tc)) _artTint = tc; } catch { } }
            var hud = Hud.instance;
            // Take returns false for a null component, so this falls through to the search when
            // the field is absent or holds no image.
            if (hud != null && F_loadingImage != null && Take(F_loadingImage.GetValue(hud) as Component)) return _art;
            if (root == null) return _art;

            Component best = null;
            float bestArea = 0;
            foreach (var g in root.GetComponentsInChildren<Graphic>(true))
            {
                var img = g as Image; var raw = g as RawImage;
                Texture t = img != null && img.sprite != null ? img.sprite.texture : raw != null ? raw.texture : null;
                if (t == null) continue;
                if (_logged.Add(g.GetInstanceID()))
                    Plugin.Log.LogInfo("Loading art candidate: " + g.name + " " + t.name + " " + t.width + "x" + t.height);

                // Skips sprites that use less than 90 % of their texture's width, so an atlas
                // slice cannot win on the size of the whole atlas.
                if (img != null) { if (img.sprite.textureRect.width < t.width * 0.9f) continue; }
                // Candidates are ranked by texture pixel area, not by on-screen size. On a tie,
                // the first one found is kept.
                float area = (float) t.width * t.height;
                if (area > bestArea) { bestArea = area; best = g; }
            }
            if (best != null) Take(best);
            return _art;
        }

        internal static Texture Picture { get { return Raldavex.Art("loading-art.jpg"); } }

        internal static void DrawArt(Texture art, float a)
        {
            float W = Raldavex.W2, H = Raldavex.H2;
            // With no art, draws the shared backdrop plus a scrim at 35 % of the fade.
            if (art == null)
            {
                var o = GUI.color; GUI.color = new Color(1, 1, 1, a);
                Raldavex.Backdrop(a);
                GUI.color = o;
                Raldavex.Fill(new Rect(0, 0, W, H), Raldavex.A(Raldavex.Scrim, 0.35f * a), 0f);
                return;
            }
            if (ReferenceEquals(art, Picture))
            {
                Raldavex.Cover(art, a, 0.5f, 0.5f);
                // Draws twelve bands of Bg at 7 % each, starting at 55 % of the height and 3.5 %
                // apart, each running to the bottom. They overlap, so the lower screen darkens
                // step by step up to twelve layers.
                for (int i = 0; i < 12; i++) Raldavex.Fill(new Rect(0, H * (0.55f + 0.035f * i), W, H), Raldavex.A(Raldavex.Bg, a * 0.07f), 0f);
                return;
            }
            Texture t = art; Rect uv = _artUv;
            // Crops the UV around its centre to match the screen's aspect. For example, a square
            // crop (natural 1) on a 16:9 screen gives k = 0.5625, which keeps the middle 56.25 %
            // of the height and moves uv.y by 21.875 % of it. Mathf.Max guards against a zero
            // height.
            float natural = uv.width * t.width / Mathf.Max(1, uv.height * t.height), target = W / H;
            if (target > natural) { float k = natural / target; uv.y += uv.height * (1 - k) / 2; uv.height *= k; }
            else { float k = target / natural; uv.x += uv.width * (1 - k) / 2; uv.width *= k; }
            var c = GUI.color;
            // Uses the captured tint with the fade as alpha.
            GUI.color = new Color(_artTint.r, _artTint.g, _artTint.b, a);
            GUI.DrawTextureWithTexCoords(Raldavex.P(new Rect(0, 0, W, H)), t, uv);
            GUI.color = c;
            for (int i = 0; i < 12; i++) Raldavex.Fill(new Rect(0, H * (0.55f + 0.035f * i), W, H), Raldavex.A(Raldavex.Bg, a * 0.07f), 0f);
        }

        static CanvasGroup Screen()
        {
            var hud = Hud.instance;
            return hud != null ? F_screen(hud) : null;
        }

        static float Alpha()
        {
            var cg = Screen();
            // Returns zero when the hud, the group or its object is missing or inactive; Draw
            // treats that as hidden.
            return cg != null && cg.gameObject.activeInHierarchy ? cg.alpha : 0f;
        }

        static void HideVanilla(bool hide)
        {
            var cg = Screen();
            // Un-hiding returns early unless a hide is in effect, so an idle loader doesn't touch
            // its children every frame.
            if (cg == null || (!hide && !_hiding)) return;
            // Only direct children are toggled. The group itself stays active, so its alpha keeps
            // driving Alpha.
            foreach (Transform child in cg.transform) RaldavexHud.SetHidden(child.gameObject, hide);
            _hiding = hide;
        }

        /// <summary>
        /// The typed password is kept between frames. It is cleared on submit, on cancel, or
        /// whenever the dialog isn't showing.
        /// </summary>
        static string _pw = "";
        /// <summary>
        /// A private ZNet method, invoked by reflection to submit the password.
        /// </summary>
        static readonly MethodInfo M_pwEntered = AccessTools.Method(typeof(ZNet), "OnPasswordEntered");

        /// <summary>The join password prompt: a card with a title, a hint and a password field.</summary>
        static void DrawPassword(float W, float H)
        {
            Raldavex.Blocked = false;     // the block covers the whole screen; the dialog has to be clickable
            // Frees and shows the cursor so the field and buttons can be used.
            UnityEngine.Cursor.visible = true; UnityEngine.Cursor.lockState = CursorLockMode.None;
            float w = 440f, h = 200f;
            var card = new Rect((W - w) / 2, H * 0.62f - h / 2, w, h);
            Raldavex.Card(card, 2, 14f);
            Raldavex.Label(new Rect(card.x + 24, card.y + 20, w - 48, 28), "This world has a password", 20f, Raldavex.Text, GalbeBex.UI.W.Medium);
            Raldavex.Label(new Rect(card.x + 24, card.y + 50, w - 48, 20), "Ask the host for it.", 13f, Raldavex.N400);
            _pw = Raldavex.Field(new Rect(card.x + 24, card.y + 82, w - 48, 38), "vo_join_pw", _pw, 64, "Password");
            // Takes focus on repaint only when no control holds keyboard focus, so a focus the
            // user set elsewhere isn't overridden every frame.
            if (!Raldavex.Focused("vo_join_pw") && Event.current.type == EventType.Repaint && GUIUtility.keyboardControl == 0)
                GUI.FocusControl("vo_join_pw");

            float bw = 120f, by = card.yMax - 24 - 34;
            bool enter = Raldavex.Submitted("vo_join_pw");
            // Pressing enter in the field or clicking Join submits; the last argument passes
            // whether the password is empty.
            if (Raldavex.Button(new Rect(card.xMax - 24 - bw, by, bw, 34), "Join", Btn.Primary, "ph-sign-in", string.IsNullOrEmpty(_pw)))
                enter = true;
            // Empty input is never sent, even when enter was registered.
            if (enter && !string.IsNullOrEmpty(_pw) && ZNet.instance != null)
            {
                // Exceptions from the invoked method arrive wrapped, so the inner message is
                // logged when there is one.
                try { M_pwEntered.Invoke(ZNet.instance, new object[] { _pw }); }
                catch (Exception e) { Plugin.Log.LogWarning("Password: " + (e.InnerException ?? e).Message); }
                _pw = "";
            }
            // Cancel, or the pad's back action checked only on repaint, logs out to abandon the
            // join.
            if (Raldavex.Button(new Rect(card.xMax - 24 - bw - 10 - bw, by, bw, 34), "Cancel", Btn.Secondary) || (Event.current.type == EventType.Repaint && RaldavexPad.Back()))
            {
                _pw = "";
                if (Game.instance != null) Game.instance.Logout(false, true);
            }
        }

        public static void Draw()
        {
            bool on = RaldavexHud.Enabled;
            float a = on ? Alpha() : 0f;
            // Calling HideVanilla(false) before the early return restores the stock children once
            // the loader fades out or the HUD is disabled.
            HideVanilla(on && a > 0.001f);
            if (a <= 0.001f) return;

            // The password card only applies before a local player exists.
            bool password = Player.m_localPlayer == null && ZNet.IsPasswordDialogShowing();
            if (!password) _pw = "";     // so re-entering the dialog starts blank

            if (Event.current.type != EventType.Repaint && !password) return;   // GUI.Button repaints & acts on layout events
            // The UI scale is the screen height over 900, clamped. For example, 1080 pixels gives
            // 1.2 and 400 pixels gives 0.6.
            Raldavex.BeginFrame(Mathf.Clamp(UnityEngine.Screen.height / 900f, 0.6f, 4f));
            float W = Raldavex.W2, H = Raldavex.H2;

            // Only while the password card is up do non-repaint events get here. They draw just
            // the card, so its input is handled without redrawing the art.
            if (Event.current.type != EventType.Repaint) { DrawPassword(W, H); Raldavex.EndFrame(); return; }

            // Picture takes precedence whenever it is non-null; only otherwise is loader art
            // captured from the screen's hierarchy.
            var art = Picture ?? ArtFrom(Screen() != null ? Screen().gameObject : null);
            DrawArt(art, a);

            var p = Player.m_localPlayer;

            // On repaint the card is drawn over the art, with no status or tip.
            if (password) { DrawPassword(W, H); Raldavex.EndFrame(); return; }

            // The checks run in order: teleporting wins over sleeping, and sleeping wins over
            // dead. A spawned player in none of these states sees "Loading…".
            string status; string tip = null;
            // Before spawning, a client that isn't connected yet shows "Connecting…" and anything
            // else shows "Entering the world…", along with the game's own tip text.
            if (p == null)
            {
                bool connecting = ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected;
                status = connecting ? "Connecting…" : "Entering the world…";
                var t = Hud.instance != null ? F_tip(Hud.instance) : null;
                tip = t != null ? t.text : null;
            }
            else if (p.IsTeleporting()) status = "Travelling…";
            else if (p.IsSleeping()) status = "Sleeping…";
            else if (p.IsDead()) status = "You have fallen";
            else status = "Loading…";

            float cy = H * 0.74f;
            Raldavex.Label(new Rect(0, cy - 20, W, 14), Raldavex.Kicker("Ravenview"), 11f, Raldavex.A(Raldavex.A300, a), GalbeBex.UI.W.Regular, TextAnchor.MiddleCenter);
            Raldavex.Label(new Rect(0, cy, W, 40), status, 24f, Raldavex.A(Raldavex.Text, a), GalbeBex.UI.W.Medium, TextAnchor.MiddleCenter);

            // PingPong over unscaled time ×0.8 sweeps bt from 0 to 1 and back every 2.5 s. This
            // slides a 40-wide segment across the 120-wide track, from offset 0 to 80.
            float barW = 120f, barX = (W - barW) / 2, bt = Mathf.PingPong(Time.unscaledTime * 0.8f, 1f);
            Raldavex.Fill(new Rect(barX, cy + 50, barW, 2), Raldavex.A(Raldavex.N800, a));
            Raldavex.Fill(new Rect(barX + (barW - 40) * bt, cy + 50, 40, 2), Raldavex.A(Raldavex.Accent, a));

            if (!string.IsNullOrEmpty(tip))
            {
                // The tip width is 560 or the screen width minus 80, whichever is smaller, and its
                // height is measured with wrapping.
                float tw = Mathf.Min(560, W - 80), th = Raldavex.WrapHeight(tip, 14f, tw);
                Raldavex.Label(new Rect((W - tw) / 2, cy + 66, tw, th), tip, 14f, Raldavex.A(Raldavex.N300, a), GalbeBex.UI.W.Regular, TextAnchor.UpperCenter, true);
            }
            Raldavex.EndFrame();
        }
    }
}
