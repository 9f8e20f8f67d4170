/*
 * Immediate-mode drawing kit over Unity's IMGUI: a colour palette with optional gamma-to-linear
 * correction, lazily loaded fonts, an icon glyph map and generated textures, then shapes, text
 * measuring and fitting, and controls such as buttons, text fields, sliders, scroll views and a
 * column layout. Callers work in logical units, and S scales them to screen pixels through P; most
 * drawing helpers return early outside Repaint. BeginFrame must run first in each OnGUI event,
 * before any control, to load assets, cache the correction flag into _lin, set the scale and reset
 * the tooltip. EndFrame runs last to draw the pad ring and tooltip above everything and to clear
 * focus on unclaimed clicks. Controls register their rectangles with RaldavexPad and accept its
 * activations beside mouse and keyboard events, and the static Blocked flag turns input off for
 * all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GalbeBex.UI
{
    /// <summary>Inter weight; the value indexes the three loaded fonts.</summary>
    public enum W { Regular = 0, Medium = 1, SemiBold = 2 }
    /// <summary>
    /// Button gives Secondary and Primary their own edge and fill; Ghost and Soft share the default
    /// branch there, while ButtonWidth pads only Ghost more narrowly.
    /// </summary>
    public enum Btn { Secondary, Primary, Ghost, Soft }
    /// <summary>
    /// Tag styles Neutral, Accent and Custom by their own colours and rings Outline; every other
    /// kind, Outline included, gets a clear back with Accent text.
    /// </summary>
    public enum TagKind { Neutral, Accent, Outline, Custom, Gold, Success, Out }

    public static class Raldavex
    {
        public static readonly Color Bg = Hex("#1a1612");
        public static readonly Color Surface = Hex("#27211b");
        public static readonly Color Text = Hex("#ede6da");
        public static readonly Color Accent = Hex("#cf9a5a");
        /// <summary>
        /// Divider and RowRule share Text's hue and differ only in alpha, so they stay consistent
        /// with the text colour.
        /// </summary>
        public static readonly Color Divider = Hex("#ede6da", 0.16f);
        public static readonly Color RowRule = Hex("#ede6da", 0.08f);

        #region Colour

        /// <summary>
        /// Parses a hex string with or without a leading '#' and then overwrites alpha with a, so
        /// any alpha digits in the string are ignored.
        /// </summary>
        public static Color Hex(string h, float a = 1f)
        {
            ColorUtility.TryParseHtmlString(h.StartsWith("#") ? h : "#" + h, out Color c);
            c.a = a;
            return c;
        }
        /// <summary>
        /// Note the argument order: t weights a, not b. Mix(a, b, 1) is a, Mix(a, b, 0) is b,
        /// Mix(a, b, 0.8) is 80% a.
        /// </summary>
        public static Color Mix(Color a, Color b, float t) => Color.Lerp(b, a, t);
        /// <summary>
        /// Returns a copy of c with alpha replaced; Color is a struct, so the caller's value is not
        /// changed.
        /// </summary>
        public static Color A(Color c, float a) { c.a = a; return c; }

        public static readonly Color N100 = Hex("#f8f3ea");
        public static readonly Color N200 = Hex("#ece4d6");
        public static readonly Color N300 = Hex("#d8cebd");
        public static readonly Color N400 = Hex("#bcb09d");
        public static readonly Color N500 = Hex("#9d917e");
        public static readonly Color N600 = Hex("#7e7362");
        public static readonly Color N700 = Hex("#615848");
        public static readonly Color N800 = Hex("#463e33");
        public static readonly Color N900 = Hex("#2f2a23");

        public static readonly Color A100 = Hex("#fff5e8");
        public static readonly Color A200 = Hex("#fbe6cc");
        public static readonly Color A300 = Hex("#f2cfa3");
        public static readonly Color A400 = Hex("#e3b47a");
        public static readonly Color A500 = Hex("#cf9a5a");
        public static readonly Color A600 = Hex("#ad7b40");
        public static readonly Color A700 = Hex("#865d2e");
        public static readonly Color A800 = Hex("#5f4121");
        public static readonly Color A900 = Hex("#3b2a18");

        public static readonly Color Danger = Hex("#d98a8a");
        public static readonly Color DangerText = Hex("#f0c4c4");
        /// <summary>
        /// Mixes N900 with transparent black at 0.75, giving 75% of N900's channels with alpha
        /// 0.75.
        /// </summary>
        public static readonly Color SlotBg = Mix(N900, new Color(0, 0, 0, 0), 0.75f);

        /// <summary>
        /// Card multiplies the alpha of Surface or Panel fills by this, so plain cards show what
        /// lies beneath.
        /// </summary>
        public const float PanelAlpha = 0.75f;
        /// <summary>
        /// With correction on, the scrim and panel collapse to plain Surface; otherwise Panel is
        /// 80% Surface and 20% Bg.
        /// </summary>
        public static Color Scrim => _lin ? Surface : Bg;
        public static Color Panel => _lin ? Surface : Mix(Surface, Bg, 0.80f);

        /// <summary>
        /// Live evaluation of the correction setting; BeginFrame copies it into _lin once per event
        /// so all draws in one event agree.
        /// </summary>
        public static bool Lin
        {
            get
            {
                // A null ColorFix entry in UiConfig is treated as Auto.
                var f = UiConfig.ColorFix == null ? ColorFix.Auto : (ColorFix)UiConfig.ColorFix.Value;
                if (f == ColorFix.Off) return false;
                if (f == ColorFix.On) return true;
                var plat = Application.platform;
                // Auto turns correction on only for the macOS player running in linear colour
                // space.
                return plat == RuntimePlatform.OSXPlayer
                    && QualitySettings.activeColorSpace == ColorSpace.Linear;
            }
        }
        private static bool _lin;
        public static bool LinNow => _lin;
        /// <summary>
        /// Converts r, g and b from gamma to linear space when _lin is set; alpha passes through
        /// unchanged.
        /// </summary>
        public static Color C(Color c) => _lin
            ? new Color(Mathf.GammaToLinearSpace(c.r), Mathf.GammaToLinearSpace(c.g), Mathf.GammaToLinearSpace(c.b), c.a)
            : c;

        #endregion

        /// <summary>
        /// Logical-to-pixel scale; BeginFrame clamps it to at least 0.5.
        /// </summary>
        public static float S = 1f;
        /// <summary>
        /// Screen width and height in logical units, so a full-screen rectangle is (0, 0, W2, H2).
        /// </summary>
        public static float W2 => Screen.width / S;
        public static float H2 => Screen.height / S;
        /// <summary>
        /// Scales a logical rectangle to pixels; at S = 1.5, (10, 20, 100, 40) becomes (15, 30,
        /// 150, 60).
        /// </summary>
        public static Rect P(Rect r) => new Rect(r.x * S, r.y * S, r.width * S, r.height * S);

        /// <summary>
        /// Logical pointer position: the mouse divided by S while RaldavexPad.Point is null,
        /// otherwise RaldavexPad.LocalPoint.
        /// </summary>
        public static Vector2 Mouse => RaldavexPad.Point == null
            ? Event.current.mousePosition / S
            : RaldavexPad.LocalPoint;

        /// <summary>
        /// While set, every control ignores input and Tip shows nothing.
        /// </summary>
        public static bool Blocked;
        private static string _tip;
        private static Vector2 _tipAt;
        private static object _hookedKb;
        private static string _padSubmit;

        /// <summary>Characters from the input system's text events, kept until a later frame drains them.</summary>
        private static readonly List<Typed> _typed = new List<Typed>();
        /// <summary>
        /// Unscaled time of the last native KeyDown character; the far-past start lets queued
        /// characters flow right away.
        /// </summary>
        private static float _lastNativeChar = -99f;

        /// <summary>
        /// Subscribes once per keyboard device: _hookedKb holds the hooked instance by reference,
        /// so a new device gets its own subscription and the same one is never hooked twice.
        /// </summary>
        private static void HookKeyboard()
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb == null || (object)kb == _hookedKb) return;
                kb.onTextInput += ch =>
                {
                    // Control characters are left out of the queue; each entry records the frame
                    // it arrived in.
                    if (!char.IsControl(ch)) _typed.Add(new Typed { C = ch, Frame = Time.frameCount });
                };
                _hookedKb = kb;
            }
            catch { }
        }

        /// <summary>Drains the characters typed before this frame; null while native key events are arriving.</summary>
        private static string TakeTyped()
        {
            // Empty queue means nothing to splice.
            if (_typed.Count == 0) return null;
            var sb = new System.Text.StringBuilder();
            int now = Time.frameCount;
            // Removes and collects only entries from earlier frames; characters from the current
            // frame stay queued for a later call.
            _typed.RemoveAll(t =>
            {
                if (t.Frame < now) { sb.Append(t.C); return true; }
                return false;
            });
            // The collected characters are dropped, not returned, when a native character arrived
            // within the last two seconds, because the KeyDown path in Field already inserts
            // those.
            if (sb.Length == 0 || Time.unscaledTime - _lastNativeChar < 2f) return null;
            return sb.ToString();
        }

        /// <summary>
        /// Order matters: Init before anything draws, then the keyboard hook, any pending config
        /// reload, and the _lin snapshot before colours are converted below.
        /// </summary>
        public static void BeginFrame(float scale)
        {
            Init();
            HookKeyboard();
            if (Guilds.ConfigReload.Pending) Guilds.ConfigReload.Apply();
            _lin = Lin;
            var ev = Event.current;
            // A native printable KeyDown empties the queue and stamps the time, so TakeTyped
            // yields nothing while native events are arriving.
            if (ev.type == EventType.KeyDown && ev.character != 0 && !char.IsControl(ev.character))
            { _lastNativeChar = Time.unscaledTime; _typed.Clear(); }
            S = Mathf.Max(0.5f, scale);
            // The tooltip is reset each event and set again by whichever Tip call matches this
            // event.
            _tip = null;
            RaldavexPad.BeginFrame();
            GUI.skin.settings.cursorColor = Accent;
            // Selection colour passes through C so it matches the corrected palette; the cursor
            // colour is set raw.
            GUI.skin.settings.selectionColor = C(A(Accent, 0.3f));
        }

        /// <summary>
        /// Call after all controls so the pad ring and tooltip draw over them.
        /// </summary>
        public static void EndFrame()
        {
            RaldavexPad.DrawRing();
            if (_tip != null && Event.current.type == EventType.Repaint)
            {
                var m = Measure(_tip, 12, W.Regular);
                // Tooltip box sits 14 right and 18 below the anchor, padded 8 wide and 5 tall
                // around the text.
                var r = new Rect(_tipAt.x + 14, _tipAt.y + 18, m.x + 16, m.y + 10);
                // Keeps the box 4 units inside the right screen edge by moving it left.
                if (r.xMax > W2 - 4) r.x = W2 - 4 - r.width;
                Fill(r, Surface, Raldavex.RSm); Ring(r, N500, Raldavex.RSm);
                Label(new Rect(r.x + 8, r.y, r.width - 16, r.height), _tip, 12, N200, W.Regular);
            }
            // Any click clears keyboard focus.
            if (Event.current.type == EventType.MouseDown && GUIUtility.keyboardControl != 0) GUI.FocusControl(null);
            // Stale typed characters are dropped only while no field holds keyboard focus.
            if (Event.current.type == EventType.Repaint && GUIUtility.keyboardControl == 0)
                _typed.RemoveAll(t => t.Frame < Time.frameCount);
        }

        /// <summary>
        /// True once the icon font loaded.
        /// </summary>
        public static bool IconsOk => _icons != null;

        #region Fonts

        private struct StyleKey { public int Font, Size, Anchor; public bool Wrap, Rich; }
        /// <summary>
        /// A queued character and the frame it arrived in.
        /// </summary>
        private struct Typed { public char C; public int Frame; }
        /// <summary>
        /// Indexed by W; Init fills all three slots, falling back between weights.
        /// </summary>
        private static Font[] _inter = new Font[3];
        private static Font _icons, _runes;
        private static readonly Dictionary<string, string> _iconMap = new Dictionary<string, string>();
        private static Texture2D _ramp, _backdrop, _pool;
        private static bool _init, _backdropLin;
        private static readonly Dictionary<string, Texture2D> _art = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Runs once per session; the flag is set before loading so a failing load is not retried
        /// on later frames.
        /// </summary>
        private static void Init()
        {
            if (_init) return;
            _init = true;
            // Fonts are written to a cache folder because Unity's Font constructor takes a file
            // path.
            var dir = System.IO.Path.Combine(BepInEx.Paths.CachePath, "GalbeBex");
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            _inter[0] = LoadFont(dir, "Inter-Regular.ttf");
            // Medium falls back to Regular and SemiBold to Medium, so each slot holds some font
            // when Regular loaded.
            _inter[1] = LoadFont(dir, "Inter-Medium.ttf") ?? _inter[0];
            _inter[2] = LoadFont(dir, "Inter-SemiBold.ttf") ?? _inter[1];
            // Without Regular, one OS font fills all three slots, even if Medium or SemiBold
            // loaded.
            if (_inter[0] == null)
            {
                var fb = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 16);
                _inter[0] = _inter[1] = _inter[2] = fb;
                Plugin.Log.LogWarning("UI: Inter could not be loaded; using Segoe UI.");
            }
            _icons = LoadFont(dir, "Phosphor.ttf");
            try
            {
                // Only names actually installed are passed on, compared case-insensitively.
                var installed = new HashSet<string>(Font.GetOSInstalledFontNames() ?? new string[0], StringComparer.OrdinalIgnoreCase);
                var names = new[] { "Segoe UI Historic", "Segoe UI Symbol", "Noto Sans Runic", "Apple Symbols", "Arial Unicode MS" }
                    .Where(installed.Contains).ToArray();
                if (names.Length > 0) _runes = Font.CreateDynamicFontFromOSFont(names, 32);
                Plugin.Log.LogInfo("UI: rune fonts " + (names.Length > 0 ? string.Join(", ", names) : "none installed"));
            }
            catch { }
            try
            {
                // Each line of the embedded map is a name, a space, then a hexadecimal code point.
                using (var s = typeof(Raldavex).Assembly.GetManifestResourceStream("VO.icons.txt"))
                using (var rd = new System.IO.StreamReader(s))
                    for (string line; (line = rd.ReadLine()) != null; )
                    {
                        int ix = line.IndexOf(' ');
                        // Lines without a space, or starting with one, are skipped; a later
                        // duplicate name overwrites an earlier one. ConvertFromUtf32 yields a
                        // surrogate pair for code points above U+FFFF.
                        if (ix > 0) _iconMap[line.Substring(0, ix)] = char.ConvertFromUtf32(Convert.ToInt32(line.Substring(ix + 1).Trim(), 16));
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("UI: icon map missing: " + e.Message); }
            // 64-pixel white ramp whose alpha rises from 0 at pixel 0 to 1 at pixel 63; Rule uses
            // it for fading ends.
            _ramp = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            for (int i = 0; i < 64; i++) _ramp.SetPixel(i, 0, new Color(1, 1, 1, i / 63f));
            _ramp.Apply();
            Plugin.Log.LogInfo($"UI: colour space {QualitySettings.activeColorSpace}, {SystemInfo.graphicsDeviceType}, correction {(Lin ? "on" : "off")}");
            Plugin.Log.LogInfo($"UI: fonts {(_inter[0] != null ? _inter[0].name : "none")}, icons {(_icons != null ? _iconMap.Count + " glyphs" : "missing")}, runes {(_runes != null ? "ok" : "missing")}");
        }

        /// <summary>Embedded image by file name, cached. With colour correction on, the decoded pixels are
        /// converted to linear so sRGB bytes are not sampled as linear.</summary>
        public static Texture2D Art(string file)
        {
            // Failed loads are cached as null too, so a missing image is looked up only once.
            if (_art.TryGetValue(file, out var t)) return t;
            t = null;
            try
            {
                using (var s = typeof(Raldavex).Assembly.GetManifestResourceStream("VO." + file))
                {
                    if (s != null)
                    {
                        var ms = new System.IO.MemoryStream();
                        s.CopyTo(ms);
                        // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                        // decoded image.
                        t = new Texture2D(2, 2, TextureFormat.RGB24, true) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                        if (!t.LoadImage(ms.ToArray())) t = null;
                        else if (Lin)
                        {
                            // sRGB bytes would otherwise be sampled as linear and wash out.
                            var p = t.GetPixels32();
                            var lut = new byte[256];
                            // 256-entry lookup table built per image so each channel byte is
                            // converted with one array read.
                            for (int i = 0; i < 256; i++) lut[i] = (byte)Mathf.RoundToInt(Mathf.GammaToLinearSpace(i / 255f) * 255f);
                            for (int i = 0; i < p.Length; i++) p[i] = new Color32(lut[p[i].r], lut[p[i].g], lut[p[i].b], p[i].a);
                            t.SetPixels32(p);
                            // Apply(true) rebuilds the mipmaps from the converted pixels.
                            t.Apply(true);
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("UI: art " + file + ": " + e.Message); t = null; }
            _art[file] = t;
            return t;
        }

        /// <summary>Cover-crops an image to fill the whole screen.</summary>
        public static void Cover(Texture t, float alpha = 1f, float anchorX = .5f, float anchorY = .5f)
        {
            // Draws in raw screen pixels, not through P, and applies no C correction; Art already
            // converts the pixels when correction is on.
            if (t == null || Event.current.type != EventType.Repaint) return;
            // ta is texture aspect, sa screen aspect; Max(1, …) guards against a zero height.
            float ta = (float)t.width / Mathf.Max(1, t.height), sa = (float)Screen.width / Mathf.Max(1, Screen.height);
            Rect uv = new Rect(0, 0, 1, 1);
            // Crops the axis that overflows. A 1000x1000 image on a 1920x1080 screen: sa 1.78 > ta
            // 1, so s = 0.5625 of the height is shown, and with anchorY 0.4 the band starts at
            // uv.y = 0.4375 * 0.6 = 0.2625. Texture coordinates run upward, so anchorY 0 keeps the
            // top band.
            if (sa > ta) { float s = ta / sa; uv.height = s; uv.y = (1 - s) * (1 - anchorY); }
            else { float s = sa / ta; uv.width = s; uv.x = (1 - s) * anchorX; }
            var col = GUI.color; GUI.color = new Color(1, 1, 1, alpha);
            GUI.DrawTextureWithTexCoords(new Rect(0, 0, Screen.width, Screen.height), t, uv);
            GUI.color = col;
        }

        /// <summary>Menu backdrop: key art with a dark wash deepening to the left; without the art,
        /// the generated backdrop under a light scrim.</summary>
        public static void MenuBackground()
        {
            if (Event.current.type != EventType.Repaint) return;
            var t = Art("menu-art.jpg");
            // Without the art, the generated backdrop is drawn with a 0.35 scrim over it.
            if (t == null) { Backdrop(); Fill(new Rect(0, 0, W2, H2), A(Scrim, 0.35f)); return; }
            Cover(t, anchorX: .5f, anchorY: .4f);
            // A uniform 0.22 wash first, then ten stacked strips darken toward the left.
            Fill(new Rect(0, 0, W2, H2), A(Bg, 0.22f));
            const int N = 10;
            // Strip widths run from 62% down to 17% of the screen; the leftmost 17% lies under all
            // ten strips at 0.06 alpha each, the region past 62% under none.
            for (int i = 0; i < N; i++)
                Fill(new Rect(0, 0, W2 * (0.62f - i * 0.05f), H2), A(Bg, 0.06f));
        }

        /// <summary>
        /// Falls back to the Regular slot if the weight's slot is empty.
        /// </summary>
        internal static Font InterFont(W w) { Init(); return _inter[(int)w] ?? _inter[0]; }

        /// <summary>
        /// Returns null when the resource is absent or anything fails, letting Init's fallback
        /// chain take over.
        /// </summary>
        private static Font LoadFont(string dir, string file)
        {
            try
            {
                var disk = System.IO.Path.Combine(dir, file);
                using (var s = typeof(Raldavex).Assembly.GetManifestResourceStream("VO." + file))
                {
                    if (s == null) return null;
                    // Rewrites the cached file only when missing or its length differs from the
                    // embedded resource.
                    if (!System.IO.File.Exists(disk) || new System.IO.FileInfo(disk).Length != s.Length)
                        using (var f = System.IO.File.Create(disk)) s.CopyTo(f);
                }
                var fn = new Font(disk);
                if (fn == null) return null;
                fn.name = System.IO.Path.GetFileNameWithoutExtension(file);
                return fn;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"UI: font {file} failed: " + e.Message); return null; }
        }

        #endregion

        #region Shapes

        /// <summary>
        /// Radius in pixels, capped at half the shorter side. Radius 14 at S = 1.5 is 21, but a
        /// 30-pixel-high rect caps it at 15, a full pill.
        /// </summary>
        private static Vector4 Rad(float r, Rect px)
        {
            float max = Mathf.Min(px.width, px.height) / 2;
            float v = Mathf.Min(r * S, max);
            return new Vector4(v, v, v, v);
        }

        public static void Fill(Rect r, Color c, float radius = 0)
        {
            // Fully transparent colours draw nothing.
            if (Event.current.type != EventType.Repaint || c.a <= 0) return;
            var px = P(r);
            c = C(c);
            // Square fills use the overload without radii.
            if (radius <= 0) { GUI.DrawTexture(px, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, 0, 0); return; }
            GUI.DrawTexture(px, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, Vector4.zero, Rad(radius, px));
        }

        public static void Ring(Rect r, Color c, float radius = 0, float width = 1)
        {
            if (Event.current.type != EventType.Repaint || c.a <= 0) return;
            var px = P(r);
            // Border width in whole pixels, at least one, so hairlines stay visible at any scale.
            float wpx = Mathf.Max(1, Mathf.Round(width * S));
            GUI.DrawTexture(px, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, C(c), new Vector4(wpx, wpx, wpx, wpx), Rad(radius, px));
        }

        /// <summary>Elevation: 0 no edge, 1 and up a 1px edge; 2 adds a drop shadow of 0 6 18 at .55,
        /// 3 and up 0 16 40 at .65.</summary>
        public static void Card(Rect r, int elev = 1, float radius = 14, Color? fill = null)
        {
            // Elevation 2 gets offset 6, blur 18, alpha .55; 3 and up offset 16, blur 40, alpha
            // .65.
            if (elev >= 2) Drop(r, radius, elev == 2 ? 6 : 16, elev == 2 ? 18 : 40, elev == 2 ? .55f : .65f);
            Color c = fill ?? Surface;
            // Exact equality with Surface or Panel is what enables PanelAlpha; any other fill
            // keeps its alpha.
            if (c == Surface || c == Panel) c = A(c, c.a * PanelAlpha);
            Fill(r, c, radius);
            // Edge colour: elevation 1 N800, 2 N700, 3 and up N500.
            if (elev > 0) Ring(r, elev == 2 ? N700 : elev == 1 ? N800 : N500, radius);
        }

        /// <summary>Keycap: dark ember face, ember edge and a light label.</summary>
        public static void KeyCap(Rect r, string key, int size = 11, float alpha = 1f)
        {
            Fill(r, A(A900, .85f * alpha), 4);
            Ring(r, A(A700, alpha), 4);
            Label(r, key, size, A(A200, alpha), W.SemiBold, align: TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Fakes a blurred shadow with five growing translucent rounded fills offset down by dy.
        /// </summary>
        public static void Drop(Rect r, float radius, float dy, float blur, float alpha)
        {
            if (Event.current.type != EventType.Repaint) return;
            const int N = 5;
            for (int i = N; i >= 1; i--)
            {
                // bp spreads by half the blur across the layers: blur 18 gives 9, 7.2, 5.4, 3.6
                // and 1.8. Layers overlap, so the centre is darkest.
                float bp = blur * i / N * 0.5f;
                Fill(new Rect(r.x - bp, r.y + dy - bp, r.width + 2 * bp, r.height + 2 * bp), new Color(0, 0, 0, alpha / 8f), radius + bp);
            }
        }

        /// <summary>Hairline rule that fades to nothing at each end (the section-head:after rule).</summary>
        public static void Rule(float x, float y, float w, Color? color = null)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color c = color ?? Divider;
            // Each faded end is at most 48 units and at most half the rule, so short rules are all
            // fade.
            float fade = Mathf.Min(48, w / 2);
            var oldC = GUI.color;
            GUI.color = C(c);
            // Thickness is a whole number of pixels expressed in logical units, so after P the
            // line is exactly one or more pixels high.
            GUI.DrawTextureWithTexCoords(P(new Rect(x, y, fade, 1f / S * Mathf.Max(1, Mathf.Round(S)))), _ramp, new Rect(0, 0, 1, 1));
            GUI.DrawTexture(P(new Rect(x + fade, y, w - 2 * fade, 1f / S * Mathf.Max(1, Mathf.Round(S)))), Texture2D.whiteTexture);
            // Negative UV width mirrors the ramp so the right end fades outward.
            GUI.DrawTextureWithTexCoords(P(new Rect(x + w - fade, y, fade, 1f / S * Mathf.Max(1, Mathf.Round(S)))), _ramp, new Rect(1, 0, -1, 1));
            GUI.color = oldC;
        }

        public static void Bar(Rect r, float pct, Color fg, Color? bg = null)
        {
            // Track radius is half its height, giving round ends.
            Fill(r, bg ?? N900, r.height / 2);
            pct = Mathf.Clamp01(pct);
            // The fill is at least as wide as it is tall so a tiny percentage still draws a full
            // round cap; zero draws nothing.
            if (pct > 0) Fill(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * pct), r.height), fg, r.height / 2);
        }

        /// <summary>Full-viewport backdrop: a soft radial glow toward the top left over the dark canvas.</summary>
        public static void Backdrop(float alpha = 1f)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The texture bakes C-corrected colours, so it is rebuilt when _lin changes.
            if (_backdrop == null || _backdropLin != _lin)
            {
                _backdropLin = _lin;
                const int W = 160, H = 90;
                _backdrop = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                // With correction on, core and edge both become Surface and the backdrop is a flat
                // colour.
                Color core = Scrim, edge = _lin ? core : Mix(Bg, Color.black, 0.72f);
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // Glow centre sits at 32% across and 22% down; H-1-y flips rows because
                        // texture row 0 is the bottom.
                        float dx = (x / (float)W - 0.32f) / 1.0f, dy = ((H - 1 - y) / (float)H - 0.22f) / 1.0f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / 1.1f;
                        // Blends Surface into core up to distance .58, then core into edge over
                        // the next .42.
                        var c = d < .58f ? Color.Lerp(Surface, core, d / .58f)
                                         : Color.Lerp(core, edge, Mathf.Clamp01((d - .58f) / .42f));
                        // Pulling 82% back toward core keeps the gradient subtle.
                        c = Color.Lerp(c, core, 0.82f); c.a = 1;
                        _backdrop.SetPixel(x, y, C(c));
                    }
                _backdrop.Apply();
            }
            var old = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _backdrop, ScaleMode.StretchToFill);
            GUI.color = old;
        }

        /// <summary>Glow plate over a dark card: a warm radial glow and a faint highlight. `floor` adds a
        /// dark pool under a single figure.</summary>
        public static void Stage(Rect r, bool floor = false)
        {
            Fill(r, Mix(N900, Bg, .55f), RMd);
            if (Event.current.type == EventType.Repaint)
            {
                // Shared white radial falloff texture, built once; GUI.color tints it for each
                // use.
                if (_pool == null)
                {
                    const int PS = 128;
                    _pool = new Texture2D(PS, PS, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                    for (int py = 0; py < PS; py++)
                        for (int px = 0; px < PS; px++)
                        {
                            float u = (px - (PS - 1) / 2f) / (PS / 2f), v = (py - (PS - 1) / 2f) / (PS / 2f);
                            float e = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                            // Alpha (1 - e)^2.2 is 1 at the centre and 0 from the inscribed circle
                            // outward.
                            _pool.SetPixel(px, py, new Color(1, 1, 1, Mathf.Pow(1 - e, 2.2f)));
                        }
                    _pool.Apply();
                }
                var oldC = GUI.color;
                // Inside the clip, coordinates start at the card's corner, so cr is in local
                // logical units and still goes through P.
                GUI.BeginClip(P(r));
                var cr = new Rect(0, 0, r.width, r.height);
                GUI.color = C(A(Mix(Accent, Surface, .55f), .55f));
                // Oversized glow reaching past the card's top and sides; the clip trims it.
                GUI.DrawTexture(P(new Rect(cr.width * -.15f, cr.height * -.2f, cr.width * 1.3f, cr.height * 1.25f)), _pool, ScaleMode.StretchToFill, true);
                GUI.color = C(A(Text, .06f));
                GUI.DrawTexture(P(new Rect(cr.width * .2f, cr.height * .08f, cr.width * .6f, cr.height * .6f)), _pool, ScaleMode.StretchToFill, true);
                if (floor)
                {
                    GUI.color = new Color(0, 0, 0, .55f);
                    // Floor pool width is the smaller of 70% of width and 60% of height, centred,
                    // near the bottom.
                    float fw = Mathf.Min(cr.width * .7f, cr.height * .6f);
                    GUI.DrawTexture(P(new Rect((cr.width - fw) / 2, cr.height * .86f, fw, cr.height * .10f)), _pool, ScaleMode.StretchToFill, true);
                }
                GUI.EndClip();
                GUI.color = oldC;
            }
            Ring(r, A(N700, .55f), RMd);
        }

        #endregion

        #region Text

        /// <summary>
        /// Styles cached by a packed key of font index, pixel size, anchor, wrap and rich flags.
        /// </summary>
        private static readonly Dictionary<long, GUIStyle> _styles = new Dictionary<long, GUIStyle>();

        private static GUIStyle Style(Font font, int fontIdx, float size, TextAnchor a, bool wrap, bool rich)
        {
            // Pixel size rounds from the logical size and never drops below 6.
            int px = Mathf.Max(6, Mathf.RoundToInt(size * S));
            // The font index is part of the key so styles of different fonts never share an entry.
            long key = ((long)fontIdx << 40) | ((long)px << 16) | ((long)a << 4) | (wrap ? 2 : 0) | (rich ? 1 : 0);
            // Weights use indices 0 to 2, icons 10 and runes 11. Weight 2 at size 14, S = 1,
            // MiddleLeft (3) packs as 2<<40 | 14<<16 | 3<<4.
            if (_styles.TryGetValue(key, out var st)) return st;
            st = new GUIStyle(GUI.skin.label) { font = font, fontSize = px, alignment = a, wordWrap = wrap, richText = rich, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Overflow };
            st.normal.background = null;
            _styles[key] = st;
            return st;
        }

        public static GUIStyle TextStyle(float size, W w, TextAnchor a = TextAnchor.MiddleLeft, bool wrap = false, bool rich = false)
        {
            Init();
            return Style(_inter[(int)w], (int)w, size, a, wrap, rich);
        }

        public static void Label(Rect r, string text, float size, Color c, W w = W.Regular,
            TextAnchor align = TextAnchor.MiddleLeft, bool wrap = false, bool rich = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            var st = TextStyle(size, w, align, wrap, rich);
            // Styles are shared through the cache, so the colour is set on every call.
            st.normal.textColor = c;
            if (!wrap && !rich)
            {
                float availPx = r.width * S;
                // Only single-line plain text is truncated, and only when it overflows by more
                // than half a pixel.
                if (availPx > 4 && st.CalcSize(new GUIContent(text)).x > availPx + .5f)
                    text = Ellipsize(text, st, availPx);
            }
            GUI.Label(P(r), text, st);
        }

        /// <summary>Single-line truncation: binary search over prefix length for the widest prefix+'…' that
        /// fits. Must run before GUI.Label so the cut names the real string, not the clipped render.</summary>
        private static string Ellipsize(string text, GUIStyle st, float avail)
        {
            int lo = 0, hi = text.Length;
            // Upper-biased midpoint so lo always moves and the loop ends on the longest prefix
            // that fits. If no prefix fits, lo stays 0 and only "…" is returned.
            while (lo < hi) { int mid = (lo + hi + 1) / 2; if (st.CalcSize(new GUIContent(text.Substring(0, mid) + "…")).x <= avail) lo = mid; else hi = mid - 1; }
            // Trailing spaces of the cut prefix are trimmed so the ellipsis follows a letter.
            return text.Substring(0, lo).TrimEnd() + "…";
        }

        public static Vector2 Measure(string text, float size, W w = W.Regular, bool rich = false)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            // Measures unwrapped text in pixels and converts back to logical units.
            return TextStyle(size, w, TextAnchor.MiddleLeft, false, rich).CalcSize(new GUIContent(text)) / S;
        }

        public static float WrapHeight(string text, float size, float width, W w = W.Regular, float lineHeight = 1.5f)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return TextStyle(size, w, TextAnchor.UpperLeft, true, false).CalcHeight(new GUIContent(text), width * S) / S;
        }

        /// <summary>Word-wrap measurement twin: elides the tail with '…' so the string fits maxLines.</summary>
        public static string ClampLines(string text, float size, float width, int maxLines = 1, W w = W.Regular)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Cap is the height of one line times maxLines, plus half a unit of slack for
            // rounding.
            float cap = WrapHeight("Ag", size, width, w) * maxLines + 0.5f;
            if (WrapHeight(text, size, width, w) <= cap) return text;
            var words = text.Split(' ');
            int lo = 0, hi = words.Length;
            // Binary search over word count; a first word too wide alone leaves lo at 0 and the
            // result is just "…".
            while (lo < hi) { int mid = (lo + hi + 1) / 2; if (WrapHeight(string.Join(" ", words, 0, mid) + "…", size, width, w) <= cap) lo = mid; else hi = mid - 1; }
            // Trailing separators and punctuation are trimmed before the ellipsis.
            return string.Join(" ", words, 0, lo).TrimEnd(' ', '·', ',', '.', ';') + "…";
        }

        /// <summary>Keeps whole entries while they fit maxLines, separator '·' (U+00B7), suffix ' · +N more'.
        /// Falls back to ClampLines when even the first part overflows.</summary>
        public static string FitParts(IList<string> parts, float size, float width, int maxLines)
        {
            if (parts == null || parts.Count == 0) return "";
            float cap = WrapHeight("Ag", size, width, W.Regular) * maxLines + 0.5f;
            for (int keep = parts.Count; keep >= 1; keep--)
            {
                // For three parts with keep 2: "a · b · +1 more"; keep equal to the count adds no
                // suffix.
                string s = string.Join(" · ", parts.Take(keep).ToArray()) + (keep < parts.Count ? " · +" + (parts.Count - keep) + " more" : "");
                if (WrapHeight(s, size, width, W.Regular) <= cap) return s;
            }
            // When even one part plus its suffix overflows, the word-level clamp cuts inside it.
            return ClampLines(parts[0] + (parts.Count > 1 ? " · +" + (parts.Count - 1) + " more" : ""), size, width, maxLines);
        }

        /// <summary>Section-head kicker: upper-cased, with a hair space between letters.</summary>
        public static string Kicker(string s)
        {
            s = (s ?? "").ToUpperInvariant();
            var sb = new System.Text.StringBuilder(s.Length * 2);
            // Hair space goes only between letters, none after the last: "ab" becomes "A", hair
            // space, "B".
            for (int i = 0; i < s.Length; i++) { sb.Append(s[i]); if (i < s.Length - 1) sb.Append('\u200A'); }
            return sb.ToString();
        }
        public static void KickerLabel(Rect r, string s, Color? c = null) => Label(r, Kicker(s), 12, c ?? N500);

        /// <summary>
        /// Invariant grouping, so 1234567 is always "1,234,567".
        /// </summary>
        public static string Num(long v) => v.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>Whether the icon map holds a glyph of this name, so callers can fall back instead of
        /// drawing nothing.</summary>
        public static bool HasIcon(string name)
        {
            Init();
            // A null name is looked up as an empty string.
            return _iconMap.ContainsKey(name ?? "");
        }

        /// <summary>Phosphor icon by name, tinted. No glyph means no mark, never a stray letter.</summary>
        public static void Icon(Rect r, string name, float size, Color c)
        {
            Init();
            if (_icons == null || name == null || !_iconMap.TryGetValue(name, out var glyph)) return;
            // Index 10 keeps the icon font's cached styles apart from the weights.
            var st = Style(_icons, 10, size, TextAnchor.MiddleCenter, false, false);
            st.normal.textColor = c;
            GUI.Label(P(r), glyph, st);
        }

        /// <summary>Rune glyph in an installed rune font, falling back to Inter.</summary>
        public static void Rune(Rect r, string glyph, float size, Color c)
        {
            Init();
            if (string.IsNullOrEmpty(glyph)) return;
            // Index 11 is used whether the rune font or the fallback weight draws, so one cached
            // style serves either.
            var st = Style(_runes ?? _inter[0], 11, size, TextAnchor.MiddleCenter, false, false);
            st.normal.textColor = c;
            GUI.Label(P(r), glyph, st);
        }

        /// <summary>Draw a sprite's image (cropped atlas region).</summary>
        public static void Sprite(Rect r, Sprite s, float alpha = 1f)
        {
            if (s == null || s.texture == null || Event.current.type != EventType.Repaint) return;
            var tex = s.texture; var tr = s.textureRect;
            var old = GUI.color; GUI.color = new Color(1, 1, 1, alpha);
            // textureRect is in pixels; dividing by the texture size gives the normalised UV
            // rectangle of the atlas region.
            GUI.DrawTextureWithTexCoords(P(r), tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
            GUI.color = old;
        }

        #endregion

        #region Controls

        /// <summary>
        /// While RaldavexPad.On, hover follows its focus instead of the mouse; the mouse is tested
        /// in pixel space against P(r).
        /// </summary>
        public static bool Hover(Rect r) => !Blocked && GUI.enabled && (RaldavexPad.On ? RaldavexPad.Focused(r) : P(r).Contains(Event.current.mousePosition));

        public static bool Click(Rect r)
        {
            if (Blocked) return false;
            RaldavexPad.Register(r, PadKind.Button);
            if (RaldavexPad.Activated(r)) return true;
            // An invisible GUI.Button keeps IMGUI's own click handling.
            return GUI.Button(P(r), GUIContent.none, GUIStyle.none);
        }
        public static bool Pressed(Rect r, int button = 0)
        {
            if (Blocked) return false;
            RaldavexPad.Register(r, PadKind.Button);
            // Button 0 answers RaldavexPad.Activated and button 1 RaldavexPad.ActivatedX.
            if (button == 0 && RaldavexPad.Activated(r)) return true;
            if (button == 1 && RaldavexPad.ActivatedX(r)) return true;
            var e = Event.current;
            // Fires on press, not release, and consumes the event so overlapping controls don't
            // fire as well.
            if (e.type == EventType.MouseDown && e.button == button && P(r).Contains(e.mousePosition)) { e.Use(); return true; }
            return false;
        }
        /// <summary>Horizontal step from a focused slider row: -1 left, 1 right, 0 otherwise.
        /// Controllers have no drag gesture, so sliders answer to the stick/dpad instead.</summary>
        public static int PadStep(Rect r)
        {
            if (Blocked) return 0;
            RaldavexPad.Register(r, PadKind.Slider);
            return RaldavexPad.SliderStep(r);
        }

        /// <summary>
        /// The text is stored and drawn later by EndFrame, so the last matching call in an event
        /// wins.
        /// </summary>
        public static void Tip(Rect r, string text)
        {
            if (string.IsNullOrEmpty(text) || Blocked) return;
            if (RaldavexPad.On)
            {
                if (RaldavexPad.Focused(r)) { _tip = text; _tipAt = RaldavexPad.Point.Value + new Vector2(-r.width / 2, r.height / 2 - 8); }
                return;
            }
            if (P(r).Contains(Event.current.mousePosition)) { _tip = text; _tipAt = Mouse; }
        }

        public static float ButtonWidth(string label, string icon = null, Btn kind = Btn.Secondary, float size = RLg)
        {
            // Example: label 40 wide at size 14, Secondary: 40 + 20.16 + 2 = 62.16; an icon adds 6
            // + 14 + 2 to reach 84.16, rounded up to 85.
            float padX = kind == Btn.Ghost ? 2.8f : 10.08f;
            float w = Measure(label, size, W.Medium).x + padX * 2 + 2;
            if (icon != null) w += (string.IsNullOrEmpty(label) ? 0 : 6) + size + 2;
            return Mathf.Ceil(w);
        }

        public static bool Button(Rect r, string label, Btn kind = Btn.Secondary, string icon = null, bool disabled = false,
            Color? color = null, float size = RLg, float radius = RMd)
        {
            // press reads the legacy mouse button state, not the current event.
            bool hover = !disabled && Hover(r), press = hover && Input.GetMouseButton(0);
            Color txt = color ?? (kind == Btn.Secondary ? Text : Accent), edge, fill = new Color(0, 0, 0, 0);
            switch (kind)
            {
                case Btn.Secondary:
                    edge = hover ? N600 : N700;
                    if (hover) fill = press ? N800 : N900; break;
                case Btn.Primary:
                    // A custom colour also replaces the primary edge.
                    edge = color ?? (press ? A400 : Accent);
                    if (hover) fill = A900; break;
                default:
                    edge = new Color(0, 0, 0, 0);
                    if (hover) fill = A(N800, press ? .9f : .6f); break;
            }
            // Disabled buttons draw at 45% alpha.
            float a = disabled ? .45f : 1f;
            Fill(r, A(fill, fill.a * a), radius);
            Ring(r, A(edge, edge.a * a), radius);
            // Measure both before drawing so icon and label centre together within r.
            float iconW = icon != null ? size + 2 : 0, gap = icon != null && !string.IsNullOrEmpty(label) ? 6 : 0;
            float labelW = string.IsNullOrEmpty(label) ? 0 : Measure(label, size, W.Medium).x;
            // x0 centres the combined icon, gap and label width within r.
            float x0 = r.x + (r.width - (iconW + gap + labelW)) / 2f;
            var pc = A(txt, a);
            if (icon != null) Icon(new Rect(x0, r.y, iconW, r.height), icon, size + 1, pc);
            // Two extra units stop rounding in the measured width from triggering ellipsis.
            if (labelW > 0) Label(new Rect(x0 + iconW + gap, r.y, labelW + 2, r.height), label, size, pc, W.Medium);
            // Click is called after drawing so it registers with the pad each event.
            return !disabled && Click(r);
        }

        public static bool IconButton(Rect r, string icon, bool disabled = false, string tip = null, Color? color = null, float size = 16)
        {
            bool hover = !disabled && Hover(r);
            if (hover) Fill(r, A(Accent, Input.GetMouseButton(0) ? .18f : .10f), RMd);
            Icon(r, icon, size, A(color ?? Accent, disabled ? .45f : 1f));
            if (tip != null) Tip(r, tip);
            return !disabled && Click(r);
        }

        public static float TagWidth(string text, float size = 11) => Mathf.Ceil(Measure(text, size).x + 20);

        /// <summary>Status pill: fixed height, 10px horizontal padding, optional leading icon.</summary>
        public static float Tag(float x, float y, string text, TagKind kind, Color? bg = null, Color? fg = null, string icon = null, float h = 22f)
        {
            // Width is the text plus 10 units of padding each side, plus 16 for an icon.
            float w = TagWidth(text) + (icon != null ? 16 : 0);
            var r = new Rect(x, y, w, h);
            Color back = kind == TagKind.Neutral ? N800 : kind == TagKind.Accent ? A800 : new Color(0, 0, 0, 0);
            Color txt = kind == TagKind.Neutral ? N100 : kind == TagKind.Accent ? A100 : Accent;
            if (kind == TagKind.Custom) { back = bg ?? N800; txt = fg ?? N100; }
            // Kinds with a clear back draw no fill, since Fill skips transparent colours.
            Fill(r, back, 6);
            if (kind == TagKind.Outline) Ring(r, Accent, 6);
            float tx = r.x + 10;
            if (icon != null) { Icon(new Rect(tx - 1, r.y, 13, h), icon, 12, txt); tx += 16; }
            Label(new Rect(tx, r.y, w, h), text, 11, txt);
            return w;
        }
        #endregion

        #region Controls

        // Radius tokens.
        public const float RSm = 4f; // Rsm, chips and inline elements.
        /// <summary>
        /// Default radius for buttons, inputs and cards.
        /// </summary>
        public const float RMd = 8f; // Rmd, buttons, inputs and panels.
        /// <summary>
        /// Also the default button text size and the field font size.
        /// </summary>
        public const float RLg = 14f; // Rlg, hero surfaces.

        /// <summary>Binary settings switch: rounded track and round thumb, accent when on.</summary>
        public static bool Toggle(Rect r, bool on, bool disabled = false)
        {
            float a = disabled ? .5f : 1f;
            Fill(r, A(on ? A800 : N900, a), r.height / 2);
            Ring(r, A(on ? Accent : N800, a), r.height / 2);
            // Thumb diameter is the track height minus 6, inset 3 on each side; on slides it to
            // the right end.
            float d = r.height - 6;
            Fill(new Rect(on ? r.xMax - 3 - d : r.x + 3, r.y + 3, d, d), A(on ? Accent : N500, a), d / 2);
            return !disabled && Click(r);
        }

        /// <summary>Segmented control: pill track, pad 3 all round, 12px segment padding, labels 13,
        /// 14px icons. Returns the clicked index or -1.</summary>
        public static int Seg(float x, float y, string[] labels, int selected, string[] icons = null, float h = 32, bool disabled = false)
        {
            const float padX = 12, pad = 3;
            float total = 0;
            var widths = new float[labels.Length];
            // Each segment is label width plus 12 each side, plus 14 for an icon and 6 more when
            // it has a label too: a 30-wide label alone gives 54.
            for (int i = 0; i < labels.Length; i++) total += widths[i] = (string.IsNullOrEmpty(labels[i]) ? 0 : Measure(labels[i], 13).x) + padX * 2 + (icons != null && icons[i] != null ? RLg + (string.IsNullOrEmpty(labels[i]) ? 0 : 6) : 0);
            float a = disabled ? .5f : 1;
            // The track adds 3 units of padding around the row of segments.
            var track = new Rect(x, y, total + 2 * pad, h);
            Fill(track, A(Bg, .7f * a), h / 2);
            Ring(track, A(N700, .5f * a), h / 2);
            int hit = -1; float cx = x + pad;
            for (int i = 0; i < labels.Length; i++)
            {
                var seg = new Rect(cx, y + pad, widths[i], h - 2 * pad);
                float rad = seg.height / 2;
                bool sel = i == selected;
                if (sel) { Fill(seg, A(A800, a), rad); Ring(seg, A(A600, a), rad); }
                else if (!disabled && Hover(seg)) Fill(seg, A(Text, .06f), rad);
                var c = A(sel ? A100 : N400, a);
                float tx = seg.x + padX;
                if (icons != null && icons[i] != null) { Icon(new Rect(tx, seg.y, RLg, seg.height), icons[i], RLg, c); tx += RLg + (string.IsNullOrEmpty(labels[i]) ? 0 : 6); }
                if (!string.IsNullOrEmpty(labels[i])) Label(new Rect(tx, seg.y, widths[i], seg.height), labels[i], 13, c, sel ? W.Medium : W.Regular);
                // If more than one segment reports a click, the last one wins.
                if (!disabled && Click(seg)) hit = i;
                cx += widths[i];
            }
            return hit;
        }

        private static readonly Dictionary<int, GUIStyle> _fieldStyles = new Dictionary<int, GUIStyle>();

        private static GUIStyle FieldStyle(bool multi)
        {
            int px = Mathf.RoundToInt(RLg * S);
            // One cached style per pixel size and line mode: px doubled plus 1 for multi-line.
            int key = px * 2 + (multi ? 1 : 0);
            if (_fieldStyles.TryGetValue(key, out var st)) return st;
            st = new GUIStyle { font = _inter[0], fontSize = px, wordWrap = multi, richText = false,
                alignment = multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft,
                padding = new RectOffset(Mathf.RoundToInt((10) * S), Mathf.RoundToInt((10) * S), Mathf.RoundToInt((6) * S), Mathf.RoundToInt((6) * S)),
                margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Clip };
            // Every state's background is cleared so the skin draws none; Field draws its own
            // chrome.
            foreach (var s in new[] { st.normal, st.hover, st.focused, st.active, st.onNormal, st.onHover, st.onFocused, st.onActive }) { s.background = null; s.textColor = Text; }
            _fieldStyles[key] = st;
            return st;
        }

        /// <summary>Text field: surface fill, 1px edge, accent on focus, text colour at 0.45 on hover, 8px radius.
        /// Returns the new value; bare draws no chrome or background (custom chrome wrappers).</summary>
        public static string Field(Rect r, string id, string value, int max, string placeholder = null, bool disabled = false, bool multi = false, bool digits = false, bool bare = false)
        {
            // Null value is treated as empty.
            value = value ?? "";
            if (!disabled && !Blocked)
            {
                // Gamepad input has no Event stream into a TextField, so the pad reports finished strings instead,
                // and a finished entry submits like Enter.
                bool submit;
                var typed = RaldavexPad.TakeKeyboard(id, out submit);
                if (typed != null)
                {
                    // A finished pad entry is cut to max, then reduced to digits when digits is
                    // set, and flags GUI.changed.
                    value = typed.Length > max ? typed.Substring(0, max) : typed;
                    if (digits) value = new string(Array.FindAll(value.ToCharArray(), char.IsDigit));
                    if (submit) _padSubmit = id;
                    GUI.changed = true;
                }
                RaldavexPad.Register(r, PadKind.Field, 0, id);
                // Pad activation opens the pad keyboard; if that returns false, keyboard focus
                // goes to this named control instead.
                if (RaldavexPad.Activated(r) && !RaldavexPad.OpenKeyboard(id, value, max, multi)) GUI.FocusControl(id);
            }
            // Focus is read from the name set by SetNextControlName before the TextField below.
            bool focused = GUI.GetNameOfFocusedControl() == id;
            float a = disabled ? .5f : 1f;
            if (!bare)
            {
                Fill(r, A(Surface, a), RMd);
                // Focus ring is solid ember (#CF9A5A), not Accent-at-alpha.
                Color edge = focused ? Accent : (Hover(r) && !disabled ? A(Text, .45f) : Divider);
                Ring(r, A(edge, edge.a * a), RMd);
            }
            if (value.Length == 0 && !focused && placeholder != null)
                Label(new Rect(r.x + 10, multi ? r.y + 6 : r.y, r.width - 20, multi ? 20 : r.height), placeholder, RLg, A(N500, a), W.Regular, multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft);
            // Disabled or blocked fields show the value as a plain label and return it unchanged.
            if (disabled || Blocked)
            {
                if (value.Length > 0) Label(new Rect(r.x + 10, multi ? r.y + 6 : r.y, r.width - 20, multi ? r.height - 12 : r.height), value, RLg, A(Text, a), W.Regular, multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, wrap: multi);
                return value;
            }
            // Characters that arrived only through the input system's text events are spliced into this
            // control's editor at its cursor during Layout.
            if (focused && Event.current.type == EventType.Layout && GUIUtility.keyboardControl != 0)
            {
                // Queued input-system characters reach only the focused field, and only in Layout.
                var typed = TakeTyped();
                if (typed != null && digits)
                {
                    typed = new string(Array.FindAll(typed.ToCharArray(), char.IsDigit));
                    if (typed.Length == 0) typed = null;
                }
                if (typed != null)
                {
                    var te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                    // The editor adopts the current value before splicing so the insert lands in
                    // the right text.
                    if (te.text != value) te.text = value;
                    te.ReplaceSelection(typed);
                    // Spliced text is cut to max afterwards.
                    value = te.text.Length > max ? te.text.Substring(0, max) : te.text;
                    GUI.changed = true;
                }
            }
            // A typed character is inserted directly into the control's own editor, which keeps cursor and
            // selection intact; the event is then consumed.
            var ev = Event.current;
            // Printable characters are handled here, plus newline in multi-line fields.
            if (focused && ev.type == EventType.KeyDown && ev.character != 0
                && ((!char.IsControl(ev.character)) || (multi && ev.character == '\n')))
            {
                if (GUIUtility.keyboardControl != 0)
                {
                    var te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                    // Adopt the current value first so the insert is not computed against a stale buffer.
                    if (te.text != value) te.text = value;
                    char ins = ev.character == '\n' ? '\n' : ev.character;
                    // Inserts only if the result stays within max once the selection is replaced:
                    // with max 5, "abcd" accepts a character, "abcde" does not, unless two
                    // characters are selected.
                    if (value.Length - te.SelectedText.Length < max && (!digits || char.IsDigit(ins)))
                    {
                        te.ReplaceSelection(ins.ToString());
                        value = te.text;
                        GUI.changed = true;
                    }
                    // The event is consumed even when the insert was refused, so TextField never
                    // sees the character.
                    ev.Use();
                }
            }
            GUI.SetNextControlName(id);
            string next = multi ? GUI.TextArea(P(r), value, max, FieldStyle(multi))
                                : GUI.TextField(P(r), value, max, FieldStyle(multi));
            // Text that came through TextField, such as a paste, is filtered to digits too.
            if (digits && next != value)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in next) if (char.IsDigit(ch)) sb.Append(ch);
                next = sb.ToString();
            }
            // Angle brackets are stripped from every returned value.
            return next.Replace("<", "").Replace(">", ""); // no rich-text tags in entered values
        }

        public static bool Focused(string id) => GUI.GetNameOfFocusedControl() == id;

        /// <summary>Enter on a focused field, or a finished gamepad keyboard entry for it.</summary>
        public static bool Submitted(string id)
        {
            var e = Event.current;
            // A finished gamepad entry surfaces as a submit on the next Repaint.
            if (_padSubmit == id && e.type == EventType.Repaint) { _padSubmit = null; return true; }
            // Enter is consumed so it doesn't reach other controls.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && Focused(id))
            { e.Use(); return true; }
            return false;
        }

        /// <summary>Field label: 12, regular weight, text colour at 0.7.</summary>
        public static void FieldLabel(Rect r, string text)
        {
            Label(r, text, 12, A(Text, .7f));
        }

        /// <summary>Slider track: 4px #463E33 with a 4px ember fill and a 16px #CF9A5A thumb.</summary>
        public static float Slider(Rect r, float value, float min, float max)
        {
            var track = new Rect(r.x, r.y + r.height / 2 - 2, r.width, 4);
            // pct is 0 to 1 along the track; the thumb's 16-unit circle is centred on it.
            float pct = Mathf.InverseLerp(min, max, value);
            Fill(track, N800, 2);
            Fill(new Rect(track.x, track.y, track.width * pct, 4), Accent, 2);
            Fill(new Rect(r.x + r.width * pct - 8, r.y + r.height / 2 - 8, 16, 16), Accent, 8);
            // Blocked sliders still draw but never change.
            if (Blocked) return value;
            RaldavexPad.Register(r, PadKind.Slider);
            int pad = RaldavexPad.SliderStep(r);
            // Each pad step moves 5% of the range, clamped: range 0 to 100 steps by 5.
            if (pad != 0) { value = Mathf.Clamp(value + pad * (max - min) * .05f, min, max); GUI.changed = true; }
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            // The hit area reaches 8 units beyond each end so the thumb is grabbable at 0 and 1.
            var hit = new Rect(r.x - 8, r.y, r.width + 16, r.height);
            // Taking hotControl keeps the drag on this slider even when the pointer leaves it,
            // until MouseUp releases it.
            if (e.type == EventType.MouseDown && P(hit).Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
            if (GUIUtility.hotControl == id)
            {
                if (e.type == EventType.MouseUp) { GUIUtility.hotControl = 0; e.Use(); }
                else if (e.type == EventType.MouseDrag || e.type == EventType.MouseDown || e.type == EventType.Repaint)
                {
                    // Drag position comes from Mouse in logical units, clamped to the track.
                    float t = Mathf.Clamp01((Mouse.x - r.x) / r.width);
                    value = Mathf.Lerp(min, max, t);
                }
            }
            return value;
        }

        /// <summary>Scroll view without visible bars; EndScroll draws a thin thumb when the content overflows.</summary>
        public static Vector2 BeginScroll(Rect view, Vector2 scroll, float contentH)
        {
            // scroll is in pixels; the clamp allows up to content minus view height, times S.
            scroll = RaldavexPad.BeginScroll(view, scroll, contentH);
            float max = Mathf.Max(0, contentH - view.height);
            scroll.y = Mathf.Clamp(scroll.y, 0, max * S);
            // Content is at least the view's height and one pixel narrower than the view; both
            // scroll bar styles are empty.
            return GUI.BeginScrollView(P(view), scroll, new Rect(0, 0, view.width * S - 1, Mathf.Max(contentH, view.height) * S), false, false, GUIStyle.none, GUIStyle.none);
        }

        public static void EndScroll(Rect view, Vector2 scroll, float contentH)
        {
            // Wheel handling is off while Blocked.
            GUI.EndScrollView(!Blocked);
            RaldavexPad.EndScroll();
            // Thumb drawn only when content exceeds the view by more than one unit.
            if (contentH > view.height + 1)
            {
                float ratio = view.height / contentH;
                float thumb = Mathf.Max(24, view.height * ratio);
                // Example: view 300, content 900, scroll.y 300 at S = 1: thumb 100 tall, t = 300 /
                // 600 = 0.5, so the thumb top is 100 below view.y.
                float t = scroll.y / S / (contentH - view.height);
                Fill(new Rect(view.xMax - 3, view.y + (view.height - thumb) * Mathf.Clamp01(t), 3, thumb), A(N500, .5f), 1.5f);
            }
        }

        /// <summary>Splits an area into columns from (min width, weight) pairs: spare width goes out by weight,
        /// and a column that would fall below its minimum is pinned to it.</summary>
        public static Rect[] Columns(Rect area, float gap, params float[] minFr)
        {
            // Pairs are read as (minimum, weight); a trailing odd value is ignored.
            int n = minFr.Length / 2;
            var w = new float[n]; var pinned = new bool[n];
            float avail = area.width - gap * (n - 1);
            // A pinned column stays pinned; each pass shares what remains among the rest by
            // weight, and the loop stops at the first pass that pins nothing or after n + 1
            // passes.
            for (int pass = 0; pass <= n; pass++)
            {
                float sumFr = 0, rem = avail;
                for (int i = 0; i < n; i++) { if (pinned[i]) rem -= w[i]; else sumFr += minFr[2 * i + 1]; }
                bool changed = false;
                for (int i = 0; i < n; i++)
                    if (!pinned[i])
                    {
                        w[i] = sumFr > 0 ? rem * minFr[2 * i + 1] / sumFr : 0;
                        // Example: width 500, gap 10, pairs (100,1) (50,2) (200,1). Pass 1 gives
                        // 120, 240, 120 and pins the third at 200; pass 2 shares 280 as 93.3 and
                        // 186.7, pinning the first at 100; pass 3 gives the second 180.
                        if (w[i] < minFr[2 * i]) { w[i] = minFr[2 * i]; pinned[i] = true; changed = true; }
                    }
                if (!changed) break;
            }
            var rs = new Rect[n]; float cx = area.x;
            // Columns are laid left to right with gap between them; pinned minimums can push the
            // total past the area.
            for (int i = 0; i < n; i++) { rs[i] = new Rect(cx, area.y, w[i], area.height); cx += w[i] + gap; }
            return rs;
        }

        public static void Modal(Action draw)
        {
            // Dims the whole screen, then calls draw so the dialog paints over the dim layer.
            Fill(new Rect(0, 0, W2, H2), A(N900, .5f));
            draw();
        }

        #endregion
    }
}
