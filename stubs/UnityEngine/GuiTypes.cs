// Stand-in for UnityEngine IMGUI data types: Event, EventType, GUIStyle, GUIStyleState, GUIContent, GUISkin, RectOffset, TextEditor.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30, TouchUp = 31, TouchMove = 32,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextClipping { Overflow = 0, Clip = 1, Ellipsis = 2 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }
    public enum FocusType { Native = 0, Keyboard = 1, Passive = 2 }

    public sealed partial class Event
    {
        internal EventType m_type;
        internal Vector2 m_screenMouse;      // position in screen (GUI top-left) pixels
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int clickCount { get; set; }
        public float pressure { get; set; }
        public int displayIndex { get; set; }
        public string commandName { get; set; } = "";

        public Event() { }
        public Event(Event other)
        {
            m_type = other.m_type; m_screenMouse = other.m_screenMouse; delta = other.delta; button = other.button; modifiers = other.modifiers;
            keyCode = other.keyCode; character = other.character; clickCount = other.clickCount; commandName = other.commandName;
            rawType = other.rawType;
        }

        /// <summary>
        /// Event.current starts as a Layout event in this stub, so it is never null outside GUI
        /// code, unlike Unity, where Event.current is null outside OnGUI.
        /// </summary>
        public static Event current { get; set; } = new Event { m_type = EventType.Layout, rawType = EventType.Layout };

        public EventType type { get { return m_type; } set { m_type = value; } }
        public EventType rawType { get; internal set; }
        /// <summary>
        /// This stub ignores controlID and returns the raw type, with Used passed through. Unity
        /// filters the event type per control.
        /// </summary>
        public EventType GetTypeForControl(int controlID)
        {
            if (m_type == EventType.Used) return EventType.Used;
            return m_type;
        }

        /// <summary>Mouse position in the current GUI space (after GUI.matrix, groups and scroll views).</summary>
        public Vector2 mousePosition
        {
            get { return GUIUtility.ScreenToGUIPoint(m_screenMouse); }
            set { m_screenMouse = GUIUtility.GUIToScreenPoint(value); }
        }

        public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } set { Mod(EventModifiers.Shift, value); } }
        public bool control { get { return (modifiers & EventModifiers.Control) != 0; } set { Mod(EventModifiers.Control, value); } }
        public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } set { Mod(EventModifiers.Alt, value); } }
        public bool command { get { return (modifiers & EventModifiers.Command) != 0; } set { Mod(EventModifiers.Command, value); } }
        public bool capsLock { get { return (modifiers & EventModifiers.CapsLock) != 0; } set { Mod(EventModifiers.CapsLock, value); } }
        public bool numeric { get { return (modifiers & EventModifiers.Numeric) != 0; } set { Mod(EventModifiers.Numeric, value); } }
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;
        public bool isKey => m_type == EventType.KeyDown || m_type == EventType.KeyUp;
        public bool isMouse => m_type == EventType.MouseDown || m_type == EventType.MouseUp || m_type == EventType.MouseMove || m_type == EventType.MouseDrag || m_type == EventType.ContextClick;
        public bool isScrollWheel => m_type == EventType.ScrollWheel;
        void Mod(EventModifiers m, bool on) { modifiers = on ? modifiers | m : modifiers & ~m; }

        public void Use()
        {
            if (m_type == EventType.Repaint || m_type == EventType.Layout) return;
            m_type = EventType.Used;
        }

        public static Event KeyboardEvent(string key)
        {
            var e = new Event { m_type = EventType.KeyDown, rawType = EventType.KeyDown };
            if (!string.IsNullOrEmpty(key))
            {
                string k = key;
                while (k.Length > 1 && "^%#&".IndexOf(k[0]) >= 0)
                {
                    if (k[0] == '^') e.control = true; else if (k[0] == '%') e.command = true; else if (k[0] == '#') e.shift = true; else e.alt = true;
                    k = k.Substring(1);
                }
                if (k.Length == 1 && !char.IsDigit(k[0])) { e.character = k[0]; Input.TryParse(k, out var kc); e.keyCode = kc; }
                else if (Input.TryParse(k, out var kc2)) e.keyCode = kc2;
            }
            return e;
        }
        /// <summary>
        /// The stub has no event queue: GetEventCount is always 0 and PopEvent never fills
        /// outEvent. In Unity both draw on the pending GUI event queue.
        /// </summary>
        public static int GetEventCount() => 0;
        public static bool PopEvent(Event outEvent) => false;

        public override string ToString() => "Event:" + m_type + (isKey ? " " + keyCode + " '" + character + "'" : isMouse ? " " + m_screenMouse + " button " + button : "");
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
    }

    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        internal static GUIContent Temp(string t) => new GUIContent(t);
        internal static GUIContent Temp(Texture i) => new GUIContent(i);
        public override string ToString() => text;
    }

    public sealed partial class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        /// <summary>
        /// Line height is estimated as the rounded 1.15 times the effective size, unlike Unity,
        /// which reads it from the font's metrics. For example, the default size 13 gives 13 × 1.15
        /// = 14.95, which rounds to 15.
        /// </summary>
        public float lineHeight => Mathf.Round(EffectiveFontSize * 1.15f);
        public bool isHeightDependantOnWidth => fixedHeight == 0 && wordWrap && imagePosition != ImagePosition.ImageOnly;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        static GUIStyle s_none;
        public static GUIStyle none => s_none ?? (s_none = new GUIStyle { name = "none" });

        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        internal int EffectiveFontSize => fontSize > 0 ? fontSize : (font != null && font.fontSize > 0 ? font.fontSize : 13);

        // ---- plain text measuring: an estimate from font size and characters ----
        static readonly Regex s_tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        internal string Visible(string text) => text == null ? "" : richText ? s_tags.Replace(text, "") : text;

        /// <summary>
        /// Widths come from fixed per-character ratios scaled by the effective font size, not from
        /// glyph metrics as in Unity. For example, 'a' at size 13 is 0.52 × 13 = 6.76 pixels, and
        /// in bold it is 6.76 × 1.06 ≈ 7.17. Every width and size result from this stub rests on
        /// this estimate.
        /// </summary>
        internal float CharWidth(char c)
        {
            float f;
            if (c == ' ' || c == '\u00A0') f = 0.28f;
            else if (c == '\u200A' || c == '\u200B') f = 0.08f;
            else if ("il.,:;'!|`".IndexOf(c) >= 0) f = 0.26f;
            else if ("fjrtI()[]{}\"-".IndexOf(c) >= 0) f = 0.36f;
            else if ("mwMW@%".IndexOf(c) >= 0) f = 0.82f;
            else if (char.IsUpper(c)) f = 0.64f;
            else if (char.IsDigit(c)) f = 0.55f;
            else if (c > 0x2E80) f = 1.0f;
            else f = 0.52f;
            if (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic) f *= 1.06f;
            return f * EffectiveFontSize;
        }
        internal float LineWidth(string s) { float w = 0; foreach (char c in s) w += CharWidth(c); return w; }

        internal List<string> WrapLines(string text, float width)
        {
            var lines = new List<string>();
            foreach (string para in Visible(text).Split('\n'))
            {
                if (!wordWrap || width <= 0) { lines.Add(para); continue; }
                var cur = new StringBuilder();
                float curW = 0;
                foreach (string word in para.Split(' '))
                {
                    float ww = LineWidth(word), sp = cur.Length > 0 ? CharWidth(' ') : 0;
                    if (cur.Length > 0 && curW + sp + ww > width)
                    {
                        lines.Add(cur.ToString()); cur.Clear(); curW = 0; sp = 0;
                    }
                    // a single word wider than the line is broken by characters
                    if (cur.Length == 0 && ww > width)
                    {
                        foreach (char ch in word)
                        {
                            float cw = CharWidth(ch);
                            if (cur.Length > 0 && curW + cw > width) { lines.Add(cur.ToString()); cur.Clear(); curW = 0; }
                            cur.Append(ch); curW += cw;
                        }
                        continue;
                    }
                    if (cur.Length > 0) cur.Append(' ');
                    cur.Append(word); curW += sp + ww;
                }
                lines.Add(cur.ToString());
            }
            return lines;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            float w = 0;
            string[] lines = Visible(text).Split('\n');
            foreach (string l in lines) w = Math.Max(w, LineWidth(l));
            float h = text.Length == 0 ? lineHeight : lines.Length * lineHeight;
            if (content?.image != null && imagePosition != ImagePosition.TextOnly)
            {
                float iw = content.image.width, ih = content.image.height;
                if (imagePosition == ImagePosition.ImageOnly || text.Length == 0) { w = iw; h = ih; }
                else if (imagePosition == ImagePosition.ImageAbove) { w = Math.Max(w, iw); h += ih; }
                else { w += iw; h = Math.Max(h, ih); }
            }
            w = Mathf.Ceil(w) + padding.horizontal;
            h = Mathf.Ceil(h) + padding.vertical;
            if (fixedWidth > 0) w = fixedWidth;
            if (fixedHeight > 0) h = fixedHeight;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string text = content?.text ?? "";
            int n = WrapLines(text, width - padding.horizontal).Count;
            float h = n * lineHeight;
            if (content?.image != null && imagePosition != ImagePosition.TextOnly) h = Math.Max(h, content.image.height);
            return Mathf.Ceil(h) + padding.vertical;
        }

        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(contentSize.x + padding.horizontal, contentSize.y + padding.vertical);

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            if (!wordWrap) { minWidth = maxWidth; return; }
            float longest = 0;
            foreach (string word in Visible(content?.text ?? "").Split(' ', '\n')) longest = Math.Max(longest, LineWidth(word));
            minWidth = Mathf.Ceil(longest) + padding.horizontal;
        }

        /// <summary>
        /// The cursor offset is summed over the characters before the index on a single row, and
        /// the y position is always the top padding. Newlines and word wrap are ignored, while
        /// Unity places the cursor on its wrapped line.
        /// </summary>
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            string t = Visible(content?.text ?? "");
            cursorStringIndex = Math.Max(0, Math.Min(cursorStringIndex, t.Length));
            return new Vector2(position.x + padding.left + LineWidth(t.Substring(0, cursorStringIndex)), position.y + padding.top);
        }
        /// <summary>
        /// The search runs along one row only and ignores cursorPixelPosition.y, so multiline text
        /// maps as if it were one line. An x past the midpoint of a character picks the index after
        /// that character.
        /// </summary>
        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition)
        {
            string t = Visible(content?.text ?? "");
            float x = position.x + padding.left;
            for (int i = 0; i < t.Length; i++) { float cw = CharWidth(t[i]); if (cursorPixelPosition.x < x + cw / 2) return i; x += cw; }
            return t.Length;
        }

        // ---- drawing (records on Repaint) ----
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(position, GUIContent.none, isHover, isActive, on, hasKeyboardFocus);
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(position, new GUIContent(text), isHover, isActive, on, hasKeyboardFocus);
        public void Draw(Rect position, Texture image, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(position, new GUIContent(image), isHover, isActive, on, hasKeyboardFocus);
        /// <summary>
        /// Nothing is rendered. The visible text, the chosen state's text colour and the tinted
        /// colour are passed to IMGUI.Record, and the state's background texture is never used.
        /// Unity draws the background and content.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUIStyleState st = StateFor(isHover, isActive, on, hasKeyboardFocus);
            IMGUI.Record("style", Visible(content?.text ?? ""), position, st.textColor * GUI.color * GUI.contentColor);
        }
        public void Draw(Rect position, GUIContent content, int controlID) => Draw(position, content, controlID, false);
        public void Draw(Rect position, GUIContent content, int controlID, bool on)
        {
            bool hover = position.Contains(Event.current.mousePosition);
            Draw(position, content, hover, GUIUtility.hotControl == controlID, on, GUIUtility.keyboardControl == controlID);
        }
        /// <summary>
        /// The body is empty, so no cursor is drawn, unlike Unity, which draws the text cursor.
        /// </summary>
        public void DrawCursor(Rect position, GUIContent content, int controlID, int character) { }
        /// <summary>
        /// The selection indices are ignored and no highlight is drawn. The call falls back to a
        /// plain Draw, while Unity paints the selection.
        /// </summary>
        public void DrawWithTextSelection(Rect position, GUIContent content, int controlID, int firstSelectedCharacter, int lastSelectedCharacter) => Draw(position, content, controlID);

        internal GUIStyleState StateFor(bool isHover, bool isActive, bool on, bool focus)
        {
            if (on)
            {
                if (isActive && onActive.background != null) return onActive;
                if (focus && onFocused.background != null) return onFocused;
                if (isHover && onHover.background != null) return onHover;
                return onNormal;
            }
            if (isActive && active.background != null) return active;
            if (focus && focused.background != null) return focused;
            if (isHover && hover.background != null) return hover;
            return normal;
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed partial class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public Color cursorColor { get; set; } = Color.white;
        public float cursorFlashSpeed { get; set; } = 1f;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f, 1f);
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalSlider { get; set; }
        public GUIStyle verticalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle horizontalScrollbarThumb { get; set; }
        public GUIStyle horizontalScrollbarLeftButton { get; set; }
        public GUIStyle horizontalScrollbarRightButton { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbarUpButton { get; set; }
        public GUIStyle verticalScrollbarDownButton { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();

        public GUISkin()
        {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle S(string n, int pad, TextAnchor a, bool bg)
            {
                var s = new GUIStyle { name = n, padding = new RectOffset(pad, pad, pad / 2 + 1, pad / 2 + 1), margin = new RectOffset(4, 4, 2, 2), alignment = a };
                foreach (GUIStyleState st in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })
                {
                    st.textColor = text;
                    if (bg) st.background = Texture2D.whiteTexture;
                }
                return s;
            }
            box = S("box", 4, TextAnchor.UpperCenter, true);
            label = S("label", 2, TextAnchor.UpperLeft, false); label.wordWrap = true;
            textField = S("textfield", 3, TextAnchor.UpperLeft, true); textField.clipping = TextClipping.Clip;
            textArea = S("textarea", 3, TextAnchor.UpperLeft, true); textArea.wordWrap = true; textArea.clipping = TextClipping.Clip;
            button = S("button", 6, TextAnchor.MiddleCenter, true);
            toggle = S("toggle", 2, TextAnchor.UpperLeft, false); toggle.padding.left = 15;
            window = S("window", 8, TextAnchor.UpperCenter, true); window.padding.top = 18;
            horizontalSlider = S("horizontalslider", 0, TextAnchor.MiddleLeft, true);
            horizontalSliderThumb = S("horizontalsliderthumb", 0, TextAnchor.MiddleLeft, true);
            verticalSlider = S("verticalslider", 0, TextAnchor.MiddleLeft, true);
            verticalSliderThumb = S("verticalsliderthumb", 0, TextAnchor.MiddleLeft, true);
            horizontalScrollbar = S("horizontalscrollbar", 0, TextAnchor.MiddleLeft, true);
            horizontalScrollbarThumb = S("horizontalscrollbarthumb", 0, TextAnchor.MiddleLeft, true);
            horizontalScrollbarLeftButton = S("horizontalscrollbarleftbutton", 0, TextAnchor.MiddleLeft, false);
            horizontalScrollbarRightButton = S("horizontalscrollbarrightbutton", 0, TextAnchor.MiddleLeft, false);
            verticalScrollbar = S("verticalscrollbar", 0, TextAnchor.MiddleLeft, true);
            verticalScrollbarThumb = S("verticalscrollbarthumb", 0, TextAnchor.MiddleLeft, true);
            verticalScrollbarUpButton = S("verticalscrollbarupbutton", 0, TextAnchor.MiddleLeft, false);
            verticalScrollbarDownButton = S("verticalscrollbardownbutton", 0, TextAnchor.MiddleLeft, false);
            scrollView = S("scrollview", 0, TextAnchor.UpperLeft, false);
            name = "Builtin Skin";
        }

        IEnumerable<GUIStyle> All()
        {
            yield return box; yield return label; yield return textField; yield return textArea; yield return button; yield return toggle; yield return window;
            yield return horizontalSlider; yield return horizontalSliderThumb; yield return verticalSlider; yield return verticalSliderThumb;
            yield return horizontalScrollbar; yield return horizontalScrollbarThumb; yield return horizontalScrollbarLeftButton; yield return horizontalScrollbarRightButton;
            yield return verticalScrollbar; yield return verticalScrollbarThumb; yield return verticalScrollbarUpButton; yield return verticalScrollbarDownButton;
            yield return scrollView;
            if (customStyles != null) foreach (GUIStyle s in customStyles) yield return s;
        }
        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in All()) if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle s = FindStyle(styleName);
            if (s != null) return s;
            Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "' " + (Event.current != null ? Event.current.type.ToString() : ""));
            return GUIStyle.none;
        }
    }

    public partial class TextEditor
    {
        string m_text = "";
        int m_cursor, m_select;
        public int controlID;
        public GUIStyle style = GUIStyle.none;
        public bool multiline;
        public bool hasHorizontalCursorPos;
        public bool isPasswordField;
        public Vector2 scrollOffset;
        public Vector2 graphicalCursorPos;
        public Vector2 graphicalSelectCursorPos;
        public Rect position { get; set; }
        public TouchScreenKeyboard keyboardOnScreen;
        internal bool m_hadFocus;

        public string text
        {
            get { return m_text; }
            set
            {
                string v = value ?? "";
                if (v == m_text) return;
                bool atEnd = m_cursor >= m_text.Length && m_select >= m_text.Length;
                m_text = v;
                if (atEnd) m_cursor = m_select = v.Length;
                else { m_cursor = Math.Min(m_cursor, v.Length); m_select = Math.Min(m_select, v.Length); }
            }
        }
        public int cursorIndex { get { return m_cursor; } set { m_cursor = Math.Max(0, Math.Min(value, m_text.Length)); } }
        public int selectIndex { get { return m_select; } set { m_select = Math.Max(0, Math.Min(value, m_text.Length)); } }
        public bool hasSelection => m_cursor != m_select;
        public string SelectedText { get { int a = Math.Min(m_cursor, m_select), b = Math.Max(m_cursor, m_select); return m_text.Substring(a, b - a); } }

        public void OnFocus() { MoveTextEnd(); }
        public void OnLostFocus() { m_select = m_cursor; }
        public bool DeleteSelection()
        {
            if (!hasSelection) return false;
            int a = Math.Min(m_cursor, m_select), b = Math.Max(m_cursor, m_select);
            m_text = m_text.Remove(a, b - a);
            m_cursor = m_select = a;
            return true;
        }
        public void ReplaceSelection(string replace)
        {
            DeleteSelection();
            replace = replace ?? "";
            m_text = m_text.Insert(m_cursor, replace);
            m_cursor = m_select = m_cursor + replace.Length;
        }
        public void Insert(char c) => ReplaceSelection(c.ToString());
        public bool Delete()
        {
            if (DeleteSelection()) return true;
            if (m_cursor >= m_text.Length) return false;
            m_text = m_text.Remove(m_cursor, 1);
            return true;
        }
        public bool Backspace()
        {
            if (DeleteSelection()) return true;
            if (m_cursor <= 0) return false;
            m_text = m_text.Remove(m_cursor - 1, 1);
            m_cursor = m_select = m_cursor - 1;
            return true;
        }
        public void MoveLeft() { if (hasSelection) m_cursor = m_select = Math.Min(m_cursor, m_select); else m_cursor = m_select = Math.Max(0, m_cursor - 1); }
        public void MoveRight() { if (hasSelection) m_cursor = m_select = Math.Max(m_cursor, m_select); else m_cursor = m_select = Math.Min(m_text.Length, m_cursor + 1); }
        public void MoveTextStart() { m_cursor = m_select = 0; }
        public void MoveTextEnd() { m_cursor = m_select = m_text.Length; }
        public void MoveLineStart() { int i = m_text.LastIndexOf('\n', Math.Max(0, m_cursor - 1)); m_cursor = m_select = m_cursor == 0 ? 0 : i + 1; }
        public void MoveLineEnd() { int i = m_text.IndexOf('\n', m_cursor); m_cursor = m_select = i < 0 ? m_text.Length : i; }
        public void SelectLeft() { m_cursor = Math.Max(0, m_cursor - 1); }
        public void SelectRight() { m_cursor = Math.Min(m_text.Length, m_cursor + 1); }
        public void SelectAll() { m_select = 0; m_cursor = m_text.Length; }
        public void SelectNone() { m_select = m_cursor; }
        public void Copy() { if (hasSelection) GUIUtility.systemCopyBuffer = SelectedText; }
        public bool Cut() { if (!hasSelection) return false; Copy(); return DeleteSelection(); }
        public bool Paste()
        {
            string s = GUIUtility.systemCopyBuffer ?? "";
            if (!multiline) s = s.Replace("\n", "").Replace("\r", "");
            if (s.Length == 0) return false;
            ReplaceSelection(s);
            return true;
        }

        /// <summary>Edits the text for a KeyDown event; true when the event was a text-editing key.</summary>
        public bool HandleKeyEvent(Event e)
        {
            bool sh = e.shift, ctl = e.control || e.command;
            switch (e.keyCode)
            {
                case KeyCode.Backspace: Backspace(); return true;
                case KeyCode.Delete: Delete(); return true;
                case KeyCode.LeftArrow: if (sh) SelectLeft(); else MoveLeft(); return true;
                case KeyCode.RightArrow: if (sh) SelectRight(); else MoveRight(); return true;
                case KeyCode.Home: if (sh) m_cursor = 0; else MoveTextStart(); return true;
                case KeyCode.End: if (sh) m_cursor = m_text.Length; else MoveTextEnd(); return true;
                case KeyCode.A: if (ctl) { SelectAll(); return true; } break;
                case KeyCode.C: if (ctl) { Copy(); return true; } break;
                case KeyCode.X: if (ctl) { Cut(); return true; } break;
                case KeyCode.V: if (ctl) { Paste(); return true; } break;
            }
            return false;
        }
    }

    public partial class TouchScreenKeyboard
    {
        public string text { get; set; } = "";
        public bool active { get; set; }
        /// <summary>
        /// Both values are fixed at false, so code paths for an on-screen keyboard never run under
        /// this stub.
        /// </summary>
        public static bool isSupported => false;
        public static bool visible => false;
    }
}
