/*
 * Restyles other mods' windows to match Ravenview. Tick runs at most every 0.25 s of unscaled
 * time, and only while ModCompat.Restyle is on. It gathers windows from three places: the active
 * adapters, the active children of a "CustomGUIFront" object, and foreign panels under StoreGui.
 * It hands each window to Apply, which walks the hierarchy and swaps in rounded sprites that Init
 * builds once through Rounded, then recolours text and panel images. The _done set of instance IDs
 * makes each graphic change only once, so the repeated Ticks leave already-styled parts alone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using GalbeBex.UI;
using Object = UnityEngine.Object;

namespace GalbeBex.Compat
{
    /// <summary>
    /// Dresses other mods' stock Valheim windows (Epic Loot's config, enchanting table, trader
    /// panels…) in Ravenview's style: the metallic frame artwork goes, the look becomes the raldavex
    /// palette, type becomes a plain sans face. Behaviour is untouched.
    /// </summary>
    public static class UiSkin
    {
        /// <summary>
        /// Sprites shared by every restyled window; Init creates all of them together, and a null
        /// _panel means they are not built yet.
        /// </summary>
        static Sprite _panel, _button, _buttonHi, _field, _track, _fill, _knob, _handle;
        static Font _sans;
        static bool _fontsLogged;
        static TMPro.TMP_FontAsset _tmpSans;

        static Sprite Rounded(int r, Color fill, Color ring, float ringW = 1.5f)
        {
            // The texture is a square just large enough for four rounded corners plus a margin;
            // for example, r=14 gives a 32 px texture with centre c=16.
            int size = r * 2 + 4;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave,
            };
            var px = new Color[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far the pixel centre lies outside an inner square of
                    // half-width c-r, so d is the distance past that core; for r=14 and x=0:
                    // |0.5-16| - 2 = 13.5.
                    float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - c) - (c - r));
                    float dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - c) - (c - r));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls from 1 to 0 across one pixel around d=r, which antialiases the
                    // outer edge.
                    float a = Mathf.Clamp01(r - d + 0.5f);
                    // ra ramps up over the outermost ringW pixels, blending fill into ring colour
                    // there.
                    float ra = Mathf.Clamp01(d - (r - ringW) + 0.5f);
                    // A ring with zero alpha means no ring, so the fill colour and alpha are kept
                    // throughout.
                    var color = Color.Lerp(fill, ring, ring.a > 0f ? ra : 0f);
                    color.a = (ring.a > 0f ? Mathf.Lerp(fill.a, ring.a, ra) : fill.a) * a;
                    px[y * size + x] = color;
                }
            tex.SetPixels(px);
            tex.Apply();
            // Nine-slice borders of r+1 keep the corners unstretched; with r=14, borders of 15 on
            // each side leave a 2 px centre to stretch.
            float e = r + 1;
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(e, e, e, e));
        }

        static void Init()
        {
            if (_panel != null) return;
            _panel = Rounded(14, Raldavex.A(Raldavex.Surface, 0.94f), Raldavex.A(Raldavex.N700, 0.9f), 1.5f);
            _button = Rounded(8, Raldavex.A(Raldavex.A900, 0.95f), Raldavex.A700, 1.5f);
            _buttonHi = Rounded(8, Raldavex.A800, Raldavex.A600, 1.5f);
            _field = Rounded(6, Raldavex.A(Raldavex.Bg, 0.85f), Raldavex.A(Raldavex.N700, 0.8f), 1.5f);
            _track = Rounded(3, Raldavex.N800, new Color(0, 0, 0, 0), 1.5f);
            _fill = Rounded(3, Raldavex.A500, new Color(0, 0, 0, 0), 1.5f);
            _knob = Rounded(8, Raldavex.A300, Raldavex.A500, 1.5f);
            _handle = Rounded(3, Raldavex.A(Raldavex.N500, 0.7f), new Color(0, 0, 0, 0), 1.5f);
        }

        /// <summary>
        /// _done holds instance IDs of graphics already restyled, shared across all windows and
        /// both passes of Apply; _dumped logs each window name once; _tmp is a reused buffer for
        /// the graphic scan.
        /// </summary>
        static readonly HashSet<int> _done = new HashSet<int>();
        static readonly HashSet<string> _dumped = new HashSet<string>();
        static readonly List<Graphic> _tmp = new List<Graphic>();

        /// <summary>Recolours one window (and everything under it). Cheap to call repeatedly.</summary>
        public static int Apply(GameObject root)
        {
            if (root == null) return 0;
            Init();
            int n = 0;
            if (_dumped.Add(root.name)) Plugin.Log.LogInfo($"Mods: restyling window {root.name}.");
            // Selectables are handled before the generic pass, so their graphics, and button
            // labels marked in SkinButtonLike, are already in _done and keep their button styling
            // instead of the generic one.
            foreach (var sl in root.GetComponentsInChildren<Slider>(true)) n += SkinSlider(sl);
            foreach (var sc in root.GetComponentsInChildren<Scrollbar>(true)) n += SkinScrollbar(sc);
            foreach (var tg in root.GetComponentsInChildren<Toggle>(true)) n += SkinToggle(tg);
            foreach (var inp in root.GetComponentsInChildren<InputField>(true)) n += SkinGraphic(inp.targetGraphic as Image, _field);
            foreach (var dd in root.GetComponentsInChildren<Dropdown>(true)) n += SkinButtonLike(dd);
            foreach (var b in root.GetComponentsInChildren<Button>(true)) n += SkinButtonLike(b);

            _tmp.Clear();
            root.GetComponentsInChildren(true, _tmp);
            foreach (var g in _tmp)
            {
                // Skipping seen graphics stops Darken from darkening the same fill again on every
                // Tick.
                if (g == null || !_done.Add(g.GetInstanceID())) continue;
                if (g is Text text) { SkinText(text); n++; continue; }
                if (g is TMPro.TMP_Text tmpText) { SkinTmp(tmpText); n++; continue; }
                if (g is Image im)
                {
                    if (IsPanel(im))
                    {
                        // A white colour lets the sliced panel sprite show its own tones
                        // unchanged.
                        im.sprite = _panel; im.type = Image.Type.Sliced;
                        im.color = Color.white; im.material = null;
                        n++;
                    }
                    else if (im.sprite == null)
                        im.color = Darken(im.color); // plain fills are darkened to sit on the raldavex palette
                }
            }
            // Outlines are not tracked in _done; they are disabled again on every call.
            foreach (var ol in root.GetComponentsInChildren<Outline>(true)) ol.enabled = false; // palette replaces the 1px outline
            // After the clear, graphics seen before are processed again on their next Apply.
            if (_done.Count > 20000) _done.Clear();
            return n;
        }

        /// <summary>
        /// Big translucent sprite panels (the stock frames) vs small content images (biome
        /// portraits, resource bars): only the first are restyled.
        /// </summary>
        static bool IsPanel(Image im)
        {
            // Masked images and anything smaller than 120×60 count as content, not frames.
            if (im.sprite == null || im.GetComponent<Mask>() != null) return false;
            var r = im.rectTransform.rect;
            if (r.width < 120 || r.height < 60) return false;
            var n = im.sprite.name.ToLowerInvariant();
            // A sliced image of panel size qualifies even when its sprite name matches none of the
            // words.
            return n.Contains("wood") || n.Contains("panel") || n.Contains("frame")
                || n.Contains("border") || n.Contains("bkg") || n.Contains("background")
                || (im.type == Image.Type.Sliced);
        }

        static Color Darken(Color c)
        {
            if (c.a <= 0.01f) return c;
            // Weighted luminance: (0.5,0.5,0.5) gives 0.5, above 0.25, so it becomes N800 at 80%
            // of its alpha; (0.1,0.1,0.1) gives 0.1 and becomes Bg at the same alpha.
            float lum = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
            if (lum > 0.25f) return Raldavex.A(Raldavex.N800, c.a * 0.8f);
            return Raldavex.A(Raldavex.Bg, c.a);
        }

        static int SkinGraphic(Image im, Sprite s)
        {
            // Returns 0 for a null or already-skinned image; SkinButtonLike relies on that to
            // leave its colours and labels untouched.
            if (im == null || !_done.Add(im.GetInstanceID())) return 0;
            im.sprite = s; im.type = Image.Type.Sliced; im.color = Color.white;
            im.material = null; im.pixelsPerUnitMultiplier = 1f;
            return 1;
        }

        static int SkinButtonLike(Selectable b)
        {
            int n = SkinGraphic(b.targetGraphic as Image, _button);
            if (n == 0) return 0;
            b.transition = Selectable.Transition.ColorTint;
            // ColorTint multiplies the white sprite: pressed darkens it slightly, and disabled
            // drops alpha to 0.45.
            var c = b.colors;
            c.normalColor = Color.white;
            c.highlightedColor = new Color(1.25f, 1.18f, 1.08f, 1f);
            c.selectedColor = c.highlightedColor;
            c.pressedColor = new Color(0.85f, 0.8f, 0.75f, 1f);
            c.disabledColor = new Color(1f, 1f, 1f, 0.45f);
            c.colorMultiplier = 1f;
            b.colors = c;
            foreach (var t in b.GetComponentsInChildren<Text>(true)) { SkinText(t, true); _done.Add(t.GetInstanceID()); }
            foreach (var t in b.GetComponentsInChildren<TMPro.TMP_Text>(true)) { SkinTmp(t, true); _done.Add(t.GetInstanceID()); }
            return n;
        }

        static int SkinToggle(Toggle tg)
        {
            int n = SkinGraphic(tg.targetGraphic as Image, _field);
            // The toggle's checkmark image, when it is an Image, is tinted with the accent colour
            // once.
            if (tg.graphic is Image check && _done.Add(check.GetInstanceID()))
            {
                check.color = Raldavex.Accent;
                n++;
            }
            return n;
        }

        static int SkinSlider(Slider sl)
        {
            int n = 0;
            // The track is found by the child name "Background"; if that child is missing, only
            // the fill and knob are skinned.
            var bgT = sl.transform.Find("Background");
            if (bgT != null) n += SkinGraphic(bgT.GetComponent<Image>(), _track);
            if (sl.fillRect != null) n += SkinGraphic(sl.fillRect.GetComponent<Image>(), _fill);
            n += SkinGraphic(sl.targetGraphic as Image, _knob);
            return n;
        }

        static int SkinScrollbar(Scrollbar sb)
        {
            int n = SkinGraphic(sb.targetGraphic as Image, _handle);
            var bg = sb.GetComponent<Image>();
            if (bg != null && _done.Add(bg.GetInstanceID()))
            {
                // The scrollbar's own image is made fully transparent, so only the handle shows.
                bg.sprite = null; bg.color = new Color(0, 0, 0, 0);
                n++;
            }
            return n;
        }

        static Font SansFont()
        {
            // Each built-in font name is tried in turn, and a failed lookup is swallowed; if both
            // fail, the result is null and SkinText leaves fonts unchanged.
            if (_sans == null)
                try { _sans = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            if (_sans == null)
                try { _sans = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            return _sans;
        }

        /// <summary>
        /// The loaded TextMeshPro Sans, if any. TMP text ignores the UI.Text font swap, so it
        /// gets its own. Swapping the FONT is safe; size/outline/margins stay untouched.
        /// </summary>
        static TMPro.TMP_FontAsset TmpSans()
        {
            if (_tmpSans != null) return _tmpSans;
            // Until a match is cached, every call scans all loaded TMP font assets again.
            var all = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
            if (!_fontsLogged)
            {
                // Logged once: shows which faces are available.
                _fontsLogged = true;
                Plugin.Log.LogInfo($"Mods: TMP fonts: {string.Join(", ", System.Array.ConvertAll(all, a => a.name))}");
            }
            foreach (var f in all)
            {
                var n = f.name.ToLowerInvariant();
                // Takes the first name containing "sans" but not "serif", so a name like
                // "sans-serif" is rejected.
                if (n.Contains("sans") && !n.Contains("serif")) { _tmpSans = f; break; }
            }
            return _tmpSans;
        }

        static void SkinTmp(TMPro.TMP_Text t, bool button = false)
        {
            var c = t.color;
            // Example: (0.9,0.6,0.2) is orange and becomes A300, or A200 on a button;
            // (0.8,0.8,0.8) is bright and becomes N200, or A100; darker colours keep their colour.
            bool orange = c.r > 0.75f && c.g > 0.45f && c.b < 0.45f;
            bool bright = !orange && c.r > 0.6f && c.g > 0.55f && c.b > 0.4f;
            var sans = TmpSans();
            if (sans != null && t.font != sans) t.font = sans;
            if (orange) t.color = button ? Raldavex.A200 : Raldavex.A300;
            else if (bright) t.color = button ? Raldavex.A100 : Raldavex.N200;
            t.outlineWidth = 0f; // the old white halo around everything broke the warm look
        }

        static void SkinText(Text t, bool button = false)
        {
            var c = t.color;
            bool orange = c.r > 0.75f && c.g > 0.45f && c.b < 0.45f;
            bool bright = !orange && c.r > 0.6f && c.g > 0.55f && c.b > 0.4f;
            var sans = SansFont();
            if (sans != null)
            {
                t.font = sans;
                // Bold is applied only when the font was replaced, and only to orange text or
                // button labels.
                t.fontStyle = (orange || button) ? FontStyle.Bold : FontStyle.Normal;
            }
            if (orange) t.color = button ? Raldavex.A200 : Raldavex.A300;
            else if (bright) t.color = button ? Raldavex.A100 : Raldavex.N200;
            var shadow = t.GetComponent<Shadow>();
            // A drop shadow is switched off rather than removed, the same as the outlines in
            // Apply.
            if (shadow != null) shadow.enabled = false;
        }

        internal static void Tick()
        {
            // _next starts at 0, so the first Tick with restyling on runs immediately.
            if (Time.unscaledTime < _next || !ModCompat.Restyle) return;
            _next = Time.unscaledTime + 0.25f; // sub-half-second, unscaled: dialogs opened during hit-pause come out styled
            try
            {
                foreach (var a in ModCompat.Active)
                    foreach (var w in a.Windows())
                        if (w != null && w.activeInHierarchy) Apply(w);
                // The "CustomGUIFront" object is cached once found; while it is missing, Find runs
                // on every Tick.
                if (_front == null) _front = GameObject.Find("CustomGUIFront");
                if (_front != null)
                    foreach (Transform child in _front.transform)
                        if (child.gameObject.activeInHierarchy) Apply(child.gameObject);
                // Other mods' panels under StoreGui.
                foreach (var panel in ModCompat.ForeignTraderPanels())
                    Apply(panel);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Mods: restyling failed: {ex.Message}");
                // After a failure, restyling pauses for 5 s instead of retrying every 0.25 s.
                _next = Time.unscaledTime + 5f;
            }
        }

        static GameObject _front;
        static float _next;
    }
}
