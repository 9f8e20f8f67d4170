// Stand-in for UnityEngine IMGUI: GUI, GUIUtility, GUILayout, GUILayoutUtility and the pass driver that records what a Repaint drew.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class ExitGUIException : Exception { }

    // Per-pass IMGUI state and the driver EngineHost.Frame calls.
    internal static partial class IMGUI
    {
        internal sealed class Clip { public Rect Screen; public Vector2 Offset; }
        internal static readonly List<Clip> s_clips = new List<Clip>();
        internal static Vector2 Offset => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Offset : Vector2.zero;
        internal static Rect ScreenClip => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Screen : new Rect(-100000, -100000, 200000, 200000);

        internal static List<DrawRecord> s_records = new List<DrawRecord>();
        internal static List<string> s_windows = new List<string>();
        internal static IReadOnlyList<DrawRecord> s_lastRepaint = new List<DrawRecord>();
        internal static IReadOnlyList<string> s_lastWindows = new List<string>();
        static readonly List<Event> s_queue = new List<Event>();
        static readonly Dictionary<MonoBehaviour, int> s_depth = new Dictionary<MonoBehaviour, int>();
        internal static int s_idBase, s_idCounter;
        static readonly Dictionary<MonoBehaviour, int> s_scriptIndex = new Dictionary<MonoBehaviour, int>();
        static int s_nextScript;
        static void Prune()
        {
            foreach (MonoBehaviour b in new List<MonoBehaviour>(s_depth.Keys)) if (b.m_destroyed) s_depth.Remove(b);
            foreach (MonoBehaviour b in new List<MonoBehaviour>(s_scriptIndex.Keys)) if (b.m_destroyed) s_scriptIndex.Remove(b);
        }
        internal static bool s_inPass;

        // ---- transforms between GUI space and screen space ----
        internal static Vector2 ToScreen(Vector2 p) { Vector3 v = GUI.matrix.MultiplyPoint(new Vector3(p.x + Offset.x, p.y + Offset.y, 0)); return new Vector2(v.x, v.y); }
        internal static Vector2 FromScreen(Vector2 p) { Vector3 v = GUI.matrix.inverse.MultiplyPoint(new Vector3(p.x, p.y, 0)); return new Vector2(v.x - Offset.x, v.y - Offset.y); }
        internal static Rect ToScreen(Rect r)
        {
            if (GUI.matrix.isIdentity) return new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);
            Vector2 a = ToScreen(new Vector2(r.xMin, r.yMin)), b = ToScreen(new Vector2(r.xMax, r.yMin)), c = ToScreen(new Vector2(r.xMin, r.yMax)), d = ToScreen(new Vector2(r.xMax, r.yMax));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Max(Math.Max(a.xMin, b.xMin), Math.Min(a.xMax, b.xMax)), Math.Max(Math.Max(a.yMin, b.yMin), Math.Min(a.yMax, b.yMax)));

        internal static void PushClip(Rect r, Vector2 scroll)
        {
            Rect scr = Intersect(ScreenClip, ToScreen(r));
            s_clips.Add(new Clip { Screen = scr, Offset = Offset + r.position - scroll });
        }
        internal static void PopClip() { if (s_clips.Count > 0) s_clips.RemoveAt(s_clips.Count - 1); }

        /// <summary>Is the (raw) mouse of the current event inside r, and inside the visible clip?</summary>
        internal static bool Hit(Rect r)
        {
            Event e = Event.current;
            return r.Contains(e.mousePosition) && ScreenClip.Contains(e.m_screenMouse);
        }

        internal static void Record(string kind, string text, Rect r, Color color, Texture texture = null)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || !s_inPass) return;
            Rect scr = ToScreen(r);
            Rect clip = ScreenClip;
            if (scr.xMax < clip.xMin || scr.xMin > clip.xMax || scr.yMax < clip.yMin || scr.yMin > clip.yMax) return;
            s_records.Add(new DrawRecord { Kind = kind, Text = text ?? "", Rect = scr, Color = color, Texture = texture });
        }

        // ---- event queue (fed by EngineHost) ----
        static EventModifiers Mods()
        {
            EventModifiers m = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.IsPending(KeyCode.LeftShift) || Input.IsPending(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.IsPending(KeyCode.LeftControl) || Input.IsPending(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.IsPending(KeyCode.LeftAlt) || Input.IsPending(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            return m;
        }
        static void Queue(Event e) { e.rawType = e.m_type; e.modifiers |= Mods(); lock (s_queue) s_queue.Add(e); }
        static readonly HashSet<int> s_buttonsDown = new HashSet<int>();
        static float s_lastClickTime = -10f; static int s_clickCount; static Vector2 s_lastClickPos;

        internal static void QueueMouse(int button, bool down)
        {
            int clicks = 1;
            if (down)
            {
                s_buttonsDown.Add(button);
                float now = Time.realtimeSinceStartup;
                clicks = now - s_lastClickTime < 0.3f && (Input.s_mouseGui - s_lastClickPos).magnitude < 4 ? s_clickCount + 1 : 1;
                s_clickCount = clicks; s_lastClickTime = now; s_lastClickPos = Input.s_mouseGui;
            }
            else s_buttonsDown.Remove(button);
            Queue(new Event { m_type = down ? EventType.MouseDown : EventType.MouseUp, m_screenMouse = Input.s_mouseGui, button = button, clickCount = clicks });
        }
        internal static void QueueKey(KeyCode k, bool down, char c)
        {
            EventModifiers fn = k >= KeyCode.UpArrow && k <= KeyCode.F15 || k == KeyCode.Delete || k == KeyCode.Backspace ? EventModifiers.FunctionKey : EventModifiers.None;
            Queue(new Event { m_type = down ? EventType.KeyDown : EventType.KeyUp, keyCode = k, character = c, m_screenMouse = Input.s_mouseGui, modifiers = fn });
        }
        internal static void QueueChar(char c)
        {
            Queue(new Event { m_type = EventType.KeyDown, keyCode = KeyCode.None, character = c == '\r' ? '\n' : c, m_screenMouse = Input.s_mouseGui });
        }
        internal static void QueueMove(Vector2 from, Vector2 to)
        {
            if (s_buttonsDown.Count == 0) return;
            int b = 0; foreach (int x in s_buttonsDown) { b = x; break; }
            Queue(new Event { m_type = EventType.MouseDrag, m_screenMouse = to, delta = to - from, button = b });
        }
        internal static void QueueScroll(float dy)
        {
            Queue(new Event { m_type = EventType.ScrollWheel, m_screenMouse = Input.s_mouseGui, delta = new Vector2(0, dy) });
        }

        // ---- passes ----
        internal static void RunPasses(Func<MonoBehaviour[]> live)
        {
            Event[] events;
            lock (s_queue) { events = s_queue.ToArray(); s_queue.Clear(); }
            if (Time.frameCount % 300 == 0) Prune();

            RunPass(new Event { m_type = EventType.Layout, rawType = EventType.Layout, m_screenMouse = Input.s_mouseGui }, live, false);
            foreach (Event e in events)
            {
                RunPass(e, live, false);
                if (e.rawType == EventType.MouseDown && e.type != EventType.Used) GUIUtility.keyboardControl = 0;
                if (e.rawType == EventType.MouseUp && e.type != EventType.Used) GUIUtility.hotControl = 0;
            }
            s_records = new List<DrawRecord>();
            s_windows = new List<string>();
            RunPass(new Event { m_type = EventType.Repaint, rawType = EventType.Repaint, m_screenMouse = Input.s_mouseGui }, live, true);
            s_lastRepaint = s_records;
            s_lastWindows = s_windows;
        }

        static void RunPass(Event e, Func<MonoBehaviour[]> live, bool backToFront)
        {
            var list = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in live())
                if (b.Methods.OnGUI != null && !b.m_destroyed && b.m_started && b.isActiveAndEnabled) list.Add(b);
            // Lower GUI.depth is on top: it gets input first and is drawn last. Stable order otherwise.
            var order = new List<(MonoBehaviour b, int d, int i)>();
            for (int i = 0; i < list.Count; i++) order.Add((list[i], s_depth.TryGetValue(list[i], out int d) ? d : 0, i));
            order.Sort((x, y) => x.d != y.d ? (backToFront ? y.d.CompareTo(x.d) : x.d.CompareTo(y.d)) : x.i.CompareTo(y.i));
            Event.current = e;
            foreach (var o in order)
            {
                MonoBehaviour b = o.b;
                if (b.m_destroyed || !b.isActiveAndEnabled) continue;
                BeginScript(b, o.d);
                try { b.Methods.OnGUI.Invoke(b, null); }
                catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is ExitGUIException) { }
                catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, b); }
                catch (Exception ex) { Debug.LogException(ex, b); }
                finally { s_depth[b] = GUI.depth; EndScript(); }
            }
            Event.current = e;
        }

        static void BeginScript(MonoBehaviour b, int depth)
        {
            s_inPass = true;
            s_clips.Clear();
            GUI.ResetState(depth);
            GUILayoutUtility.Begin();
            if (!s_scriptIndex.TryGetValue(b, out int idx)) s_scriptIndex[b] = idx = ++s_nextScript;
            s_idBase = idx * 65536;
            s_idCounter = 0;
        }
        static void EndScript()
        {
            s_clips.Clear();
            GUI.matrix = Matrix4x4.identity;
            s_inPass = false;
        }

        internal static int NextId() => s_idBase + (++s_idCounter);
    }

    public static partial class EngineHost
    {
        /// <summary>What the last Repaint pass drew, back to front (screen coordinates, y from the top).</summary>
        public static IReadOnlyList<DrawRecord> LastRepaint => IMGUI.s_lastRepaint;
        /// <summary>Titles of the GUI.Window calls in the last Repaint.</summary>
        public static IReadOnlyList<string> OpenWindows => IMGUI.s_lastWindows;
    }

    public static partial class GUIUtility
    {
        static int s_hot, s_keyboard;
        public static int hotControl { get { return s_hot; } set { s_hot = value; } }
        public static int keyboardControl
        {
            get { return s_keyboard; }
            set { s_keyboard = value; }
        }
        /// <summary>
        /// The copy buffer is only a string kept in memory in this stub, starting empty; Unity
        /// reads and writes the operating system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// Always false in this stub, even while a ModalWindow is drawn; Unity reports true while a
        /// modal window is open.
        /// </summary>
        public static bool hasModalWindow => false;
        /// <summary>
        /// Fixed at 1 in this stub; Unity returns the display scale, which is above 1 on high-DPI
        /// screens.
        /// </summary>
        public static float pixelsPerPoint => 1f;

        /// <summary>
        /// Every overload ignores its hint, focus type, content and rect in this stub and just
        /// takes the next number in the script's sequence; Unity uses the hint to keep ids steady
        /// when controls before it come and go.
        /// </summary>
        public static int GetControlID(FocusType focus) => IMGUI.NextId();
        public static int GetControlID(FocusType focus, Rect position) => IMGUI.NextId();
        public static int GetControlID(int hint, FocusType focus) => IMGUI.NextId();
        public static int GetControlID(int hint, FocusType focus, Rect position) => IMGUI.NextId();
        public static int GetControlID(GUIContent contents, FocusType focus) => IMGUI.NextId();
        public static int GetControlID(GUIContent contents, FocusType focus, Rect position) => IMGUI.NextId();

        static readonly Dictionary<(Type, int), object> s_state = new Dictionary<(Type, int), object>();
        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_state.TryGetValue((t, controlID), out object o))
            {
                o = Activator.CreateInstance(t);
                if (o is TextEditor te) te.controlID = controlID;
                s_state[(t, controlID)] = o;
            }
            return o;
        }
        public static object QueryStateObject(Type t, int controlID) => s_state.TryGetValue((t, controlID), out object o) ? o : null;

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => IMGUI.ToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => IMGUI.FromScreen(screenPoint);
        public static Rect GUIToScreenRect(Rect guiRect) => IMGUI.ToScreen(guiRect);
        public static Rect ScreenToGUIRect(Rect screenRect) { Vector2 a = ScreenToGUIPoint(screenRect.min), b = ScreenToGUIPoint(screenRect.max); return Rect.MinMaxRect(a.x, a.y, b.x, b.y); }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = IMGUI.ToScreen(pivotPoint);
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(p.x, p.y, 0), Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0));
            GUI.matrix = m * GUI.matrix;
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector2 p = IMGUI.ToScreen(pivotPoint);
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(p.x, p.y, 0), Quaternion.identity, new Vector3(scale.x, scale.y, 1)) * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0));
            GUI.matrix = m * GUI.matrix;
        }
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public static partial class GUI
    {
        static GUISkin s_defaultSkin;
        static GUISkin s_skin;
        internal static GUISkin DefaultSkin => s_defaultSkin ?? (s_defaultSkin = new GUISkin());
        public static GUISkin skin { get { return s_skin ?? DefaultSkin; } set { s_skin = value; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// No control in this stub ever writes tooltip, so it keeps whatever the script last set;
        /// Unity fills it from the tooltip of the content under the mouse.
        /// </summary>
        public static string tooltip { get; set; } = "";
        static string s_nextName;
        static string s_pendingFocus;
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        internal static void ResetState(int d)
        {
            s_skin = null;
            color = backgroundColor = contentColor = Color.white;
            enabled = true; changed = false; depth = d; matrix = Matrix4x4.identity;
            s_nextName = null;
        }

        // control ids that take keyboard focus register their name here
        static int KeyboardId()
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            if (s_nextName != null)
            {
                s_names[id] = s_nextName;
                if (s_pendingFocus != null && s_pendingFocus == s_nextName) { GUIUtility.keyboardControl = id; s_pendingFocus = null; }
                s_nextName = null;
            }
            else s_names.Remove(id);
            return id;
        }

        public static void SetNextControlName(string name) { s_nextName = name; }
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 && s_names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; s_pendingFocus = null; return; }
            foreach (var kv in s_names)
                if (kv.Value == name) { GUIUtility.keyboardControl = kv.Key; s_pendingFocus = null; return; }
            s_pendingFocus = name;
        }
        /// <summary>
        /// These four window calls do nothing in this stub; in Unity they change keyboard focus and
        /// the stacking order of windows.
        /// </summary>
        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }
        public static void BringWindowToFront(int windowID) { }
        public static void BringWindowToBack(int windowID) { }

        static Color TextColor(GUIStyle style, GUIStyleState st) => st.textColor * color * contentColor;
        static bool Hover(Rect r) => enabled && IMGUI.Hit(r);

        // ---- Label / Box ----
        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, new GUIContent(image), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            // A label is no control: it takes no control id, so a label shown or hidden doesn't move the ids of the controls after it.
            DrawContent("label", position, content, style ?? GUIStyle.none, false, false, false, false);
        }

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, Texture image) => Box(position, new GUIContent(image), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, new GUIContent(image), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            DrawContent("box", position, content, style ?? GUIStyle.none, false, false, false, false);
        }

        static void DrawContent(string kind, Rect position, GUIContent content, GUIStyle style, bool hover, bool active, bool on, bool focus)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUIStyleState st = style.StateFor(hover, active, on, focus);
            if (st.background != null && kind != "label") IMGUI.Record("background", st.background.name, position, st.background == Texture2D.whiteTexture ? backgroundColor * color : color, st.background);
            if (content?.image != null) IMGUI.Record("texture", content.image.name, position, color, content.image);
            string text = style.Visible(content?.text ?? "");
            if (text.Length > 0 || kind != "label") IMGUI.Record(kind, text, position, TextColor(style, st));
        }

        // ---- Button / Toggle ----
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            return DoButton(id, position, content, style ?? GUIStyle.none, "button", false, out _);
        }

        static bool DoButton(int id, Rect position, GUIContent content, GUIStyle style, string kind, bool on, out bool held)
        {
            Event e = Event.current;
            held = false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && IMGUI.Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (IMGUI.Hit(position)) { changed = true; return true; }
                    }
                    break;
                case EventType.Repaint:
                    DrawContent(kind, position, content, style, Hover(position), GUIUtility.hotControl == id, on, false);
                    break;
            }
            held = GUIUtility.hotControl == id && IMGUI.Hit(position);
            return false;
        }

        public static bool RepeatButton(Rect position, string text) => RepeatButton(position, new GUIContent(text), skin.button);
        public static bool RepeatButton(Rect position, GUIContent content) => RepeatButton(position, content, skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => RepeatButton(position, new GUIContent(text), style);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            DoButton(id, position, content, style ?? GUIStyle.none, "button", false, out bool held);
            return held;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, Texture image) => Toggle(position, value, new GUIContent(image), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, new GUIContent(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            // The toggle is shown as text with a "[x] " or "[ ] " prefix in this stub, and that
            // prefixed text is what gets recorded; Unity draws a checkbox image from the style and
            // leaves the text unchanged.
            var shown = new GUIContent((value ? "[x] " : "[ ] ") + (content?.text ?? ""), content?.image);
            return DoButton(id, position, shown, style ?? GUIStyle.none, "toggle", value, out _) ? !value : value;
        }

        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, texts, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => SelectionGrid(position, selected, texts, texts?.Length ?? 1, style);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => SelectionGrid(position, selected, texts, xCount, skin.button);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style)
        {
            if (texts == null || texts.Length == 0) return selected;
            xCount = Math.Max(1, xCount);
            int rows = (texts.Length + xCount - 1) / xCount;
            float w = position.width / xCount, h = position.height / rows;
            for (int i = 0; i < texts.Length; i++)
            {
                var r = new Rect(position.x + (i % xCount) * w, position.y + (i / xCount) * h, w, h);
                int id = GUIUtility.GetControlID(FocusType.Passive, r);
                if (DoButton(id, r, new GUIContent(texts[i]), style ?? GUIStyle.none, i == selected ? "button-selected" : "button", i == selected, out _)) selected = i;
            }
            return selected;
        }

        // ---- text fields ----
        public static string TextField(Rect position, string text) => DoTextField(position, text, -1, skin.textField, false, null);
        public static string TextField(Rect position, string text, int maxLength) => DoTextField(position, text, maxLength, skin.textField, false, null);
        public static string TextField(Rect position, string text, GUIStyle style) => DoTextField(position, text, -1, style, false, null);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoTextField(position, text, maxLength, style, false, null);
        public static string TextArea(Rect position, string text) => DoTextField(position, text, -1, skin.textArea, true, null);
        public static string TextArea(Rect position, string text, int maxLength) => DoTextField(position, text, maxLength, skin.textArea, true, null);
        public static string TextArea(Rect position, string text, GUIStyle style) => DoTextField(position, text, -1, style, true, null);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => DoTextField(position, text, maxLength, style, true, null);
        public static string PasswordField(Rect position, string password, char maskChar) => DoTextField(position, password, -1, skin.textField, false, maskChar);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => DoTextField(position, password, maxLength, skin.textField, false, maskChar);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => DoTextField(position, password, -1, style, false, maskChar);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => DoTextField(position, password, maxLength, style, false, maskChar);

        static string DoTextField(Rect position, string text, int maxLength, GUIStyle style, bool multiline, char? mask)
        {
            text = text ?? "";
            style = style ?? GUIStyle.none;
            int id = KeyboardId();
            var te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            te.multiline = multiline;
            te.isPasswordField = mask.HasValue;
            te.position = position;
            te.style = style;
            bool focused = GUIUtility.keyboardControl == id;
            if (!focused) { te.m_hadFocus = false; te.text = text; }
            else
            {
                te.text = text;
                if (!te.m_hadFocus) { te.m_hadFocus = true; te.OnFocus(); }
            }
            Event e = Event.current;
            string result = text;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && IMGUI.Hit(position))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        if (!te.m_hadFocus) { te.m_hadFocus = true; te.text = text; te.OnFocus(); }
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!focused || !enabled) break;
                    if (te.HandleKeyEvent(e)) { e.Use(); break; }
                    char c = e.character;
                    if (c == '\t' || (c == 0 && e.keyCode == KeyCode.None)) break;
                    if (multiline && c == 0 && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)) c = '\n';
                    if (c == 0) break;
                    if (c == '\n' && !multiline) break;
                    if (c != '\n' && char.IsControl(c)) break;
                    if (maxLength < 0 || te.text.Length - te.SelectedText.Length < maxLength) te.Insert(c);
                    e.Use();
                    break;
                case EventType.Repaint:
                    string shown = mask.HasValue ? new string(mask.Value, text.Length) : text;
                    GUIStyleState st = style.StateFor(Hover(position), GUIUtility.hotControl == id, false, focused);
                    if (st.background != null) IMGUI.Record("background", st.background.name, position, backgroundColor * color, st.background);
                    IMGUI.Record(mask.HasValue ? "password" : multiline ? "textarea" : "field", shown, position, TextColor(style, st));
                    break;
            }
            if (focused || GUIUtility.keyboardControl == id)
            {
                string nt = te.text;
                if (maxLength >= 0 && nt.Length > maxLength) nt = nt.Substring(0, maxLength);
                if (nt != text) { changed = true; result = nt; }
            }
            return result;
        }

        // ---- sliders ----
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Slider(position, value, leftValue, rightValue, true);
        /// <summary>
        /// The slider and thumb styles are ignored in this stub; Unity draws the track and thumb
        /// with them.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => Slider(position, value, leftValue, rightValue, true);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => Slider(position, value, topValue, bottomValue, false);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) => Slider(position, value, topValue, bottomValue, false);
        static float Slider(Rect position, float value, float a, float b, bool horizontal)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            Event e = Event.current;
            float At(Vector2 m) { float t = horizontal ? (m.x - position.x) / Math.Max(1f, position.width) : (m.y - position.y) / Math.Max(1f, position.height); return a + (b - a) * Mathf.Clamp01(t); }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && IMGUI.Hit(position)) { GUIUtility.hotControl = id; float v = At(e.mousePosition); if (v != value) { value = v; changed = true; } e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { float v = At(e.mousePosition); if (v != value) { value = v; changed = true; } e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    IMGUI.Record("slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), position, color);
                    break;
            }
            return value;
        }

        // ---- textures ----
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f, color, 0f, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f, color, 0f, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f, color, 0f, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => DrawTexture(position, image, scaleMode, alphaBlend, imageAspect, color, 0f, 0f);
        /// <summary>
        /// alphaBlend, the border widths and the radius are ignored in all these overloads in this
        /// stub; Unity applies them when drawing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
            => DrawTex(position, image, scaleMode, imageAspect, color);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius)
            => DrawTex(position, image, scaleMode, imageAspect, color);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses)
            => DrawTex(position, image, scaleMode, imageAspect, color);
        static void DrawTex(Rect position, Texture image, ScaleMode mode, float aspect, Color c)
        {
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTexture"); return; }
            if (Event.current.type != EventType.Repaint) return;
            if (mode != ScaleMode.StretchToFill && image.height > 0)
            {
                float ia = aspect > 0 ? aspect : image.width / (float)image.height, ra = position.width / Math.Max(1e-5f, position.height);
                if (mode == ScaleMode.ScaleToFit)
                {
                    if (ra > ia) { float w = position.height * ia; position = new Rect(position.x + (position.width - w) / 2, position.y, w, position.height); }
                    else { float h = position.width / ia; position = new Rect(position.x, position.y + (position.height - h) / 2, position.width, h); }
                }
            }
            IMGUI.Record("texture", image.name, position, c, image);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        /// <summary>
        /// texCoords is ignored in this stub, so the whole texture is recorded over position; Unity
        /// draws only that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTextureWithTexCoords"); return; }
            if (Event.current.type != EventType.Repaint) return;
            IMGUI.Record("texture", image.name, position, color, image);
        }

        // ---- groups, clips, scroll views ----
        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, string text) => BeginGroup(position, new GUIContent(text), GUIStyle.none);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position, GUIContent.none, style);
        public static void BeginGroup(Rect position, string text, GUIStyle style) => BeginGroup(position, new GUIContent(text), style);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            if (style != null && style != GUIStyle.none) DrawContent("box", position, content, style, false, false, false, false);
            IMGUI.PushClip(position, Vector2.zero);
        }
        public static void EndGroup() => IMGUI.PopClip();
        public static void BeginClip(Rect position) => IMGUI.PushClip(position, Vector2.zero);
        public static void BeginClip(Rect position, Vector2 scrollOffset, Vector2 renderOffset, bool resetOffset) => IMGUI.PushClip(position, -scrollOffset);
        public static void EndClip() => IMGUI.PopClip();

        sealed class ScrollState { public Rect Position, View; public Vector2 Scroll; public bool Apply; public int Id; }
        static readonly Stack<ScrollState> s_scrolls = new Stack<ScrollState>();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, skin.scrollView);
        /// <summary>
        /// No scrollbars are drawn or handled in this stub, so the alwaysShow flags and the
        /// scrollbar and background styles do nothing, and the whole of position stays visible;
        /// Unity draws scrollbars and shrinks the visible area to make room for them. Only the
        /// mouse wheel scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var st = (ScrollState)GUIUtility.GetStateObject(typeof(ScrollState), id);
            if (st.Apply) { scrollPosition = st.Scroll; st.Apply = false; }
            float maxX = Math.Max(0, viewRect.width - position.width), maxY = Math.Max(0, viewRect.height - position.height);
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0, maxX), Mathf.Clamp(scrollPosition.y, 0, maxY));
            st.Position = position; st.View = viewRect; st.Scroll = scrollPosition; st.Id = id;
            s_scrolls.Push(st);
            IMGUI.PushClip(position, scrollPosition - viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => EndScrollView(true);
        public static void EndScrollView(bool handleScrollWheel)
        {
            IMGUI.PopClip();
            if (s_scrolls.Count == 0) return;
            ScrollState st = s_scrolls.Pop();
            Event e = Event.current;
            if (handleScrollWheel && e.type == EventType.ScrollWheel && IMGUI.Hit(st.Position))
            {
                float maxY = Math.Max(0, st.View.height - st.Position.height), maxX = Math.Max(0, st.View.width - st.Position.width);
                Vector2 ns = new Vector2(Mathf.Clamp(st.Scroll.x + e.delta.x * 20f, 0, maxX), Mathf.Clamp(st.Scroll.y + e.delta.y * 20f, 0, maxY));
                if (ns != st.Scroll) { st.Scroll = ns; st.Apply = true; changed = true; e.Use(); }
            }
        }
        /// <summary>
        /// Does nothing in this stub; Unity scrolls the enclosing scroll views until the rect is in
        /// view.
        /// </summary>
        public static void ScrollTo(Rect position) { }

        // ---- windows ----
        public delegate void WindowFunction(int id);
        sealed class WindowState { public Vector2 Drag; public bool Dragging; }
        static Rect s_windowRect;
        static int s_windowId;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => DoWindow(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image) => DoWindow(id, clientRect, func, new GUIContent(image), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => DoWindow(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => DoWindow(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image, GUIStyle style) => DoWindow(id, clientRect, func, new GUIContent(image), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => DoWindow(id, clientRect, func, title, style);
        /// <summary>
        /// A modal window is just an ordinary window in this stub; Unity blocks input to everything
        /// outside it while it is open.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => DoWindow(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content) => DoWindow(id, clientRect, func, content, skin.window);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => DoWindow(id, clientRect, func, new GUIContent(text), style);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => DoWindow(id, clientRect, func, content, style);

        static Rect DoWindow(int id, Rect rect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            var ws = (WindowState)GUIUtility.GetStateObject(typeof(WindowState), -1 - id);
            if (ws.Drag != Vector2.zero) { rect.position += ws.Drag; ws.Drag = Vector2.zero; }
            string t = title?.text ?? "";
            if (Event.current.type == EventType.Repaint && IMGUI.s_inPass)
            {
                IMGUI.s_windows.Add(t.Length > 0 ? t : "#" + id);
                IMGUI.Record("window", t, rect, color);
            }
            Rect prevRect = s_windowRect; int prevId = s_windowId;
            s_windowRect = rect; s_windowId = id;
            IMGUI.PushClip(rect, Vector2.zero);
            int clips = IMGUI.s_clips.Count;
            // The window function runs at once, inside the calling script's OnGUI, so windows mix
            // with the controls drawn after them; Unity runs window functions after the regular
            // controls and draws windows on top of them.
            try { func?.Invoke(id); }
            finally
            {
                while (IMGUI.s_clips.Count >= clips) IMGUI.PopClip();
                s_windowRect = prevRect; s_windowId = prevId;
            }
            return rect;
        }
        public static void DragWindow() => DragWindow(new Rect(0, 0, 10000, 10000));
        public static void DragWindow(Rect position)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var ws = (WindowState)GUIUtility.GetStateObject(typeof(WindowState), -1 - s_windowId);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && IMGUI.Hit(position)) { GUIUtility.hotControl = id; ws.Dragging = true; e.Use(); }
            else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id) { ws.Drag += e.delta; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; ws.Dragging = false; e.Use(); }
        }
    }

    public sealed partial class GUILayoutOption
    {
        internal enum T { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly T type; internal readonly float value;
        internal GUILayoutOption(T type, float value) { this.type = type; this.value = value; }
    }

    public static partial class GUILayoutUtility
    {
        sealed class Group { public Rect Area; public Vector2 Cursor; public bool Horizontal; public float Extent; }
        static readonly Stack<Group> s_groups = new Stack<Group>();
        static Group Top => s_groups.Count > 0 ? s_groups.Peek() : null;

        internal static void Begin()
        {
            s_groups.Clear();
            s_groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) });
        }
        internal static void BeginGroup(Rect area, bool horizontal) => s_groups.Push(new Group { Area = area, Cursor = Vector2.zero, Horizontal = horizontal });
        internal static Rect EndGroup()
        {
            if (s_groups.Count <= 1) return new Rect();
            Group g = s_groups.Pop();
            return new Rect(g.Area.x, g.Area.y, g.Horizontal ? g.Cursor.x : g.Area.width, g.Horizontal ? g.Extent : g.Cursor.y);
        }
        internal static float AvailableWidth { get { Group g = Top; return g == null ? Screen.width : g.Horizontal ? g.Area.width - g.Cursor.x : g.Area.width; } }

        public static Rect GetRect(float width, float height) => GetRect(width, height, (GUIStyle)null, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height, null, options);
        /// <summary>
        /// Rects are placed in the order they are asked for, during every event, and ExpandHeight
        /// has no effect; Unity measures everything during the Layout event, hands out the
        /// resulting rects in later events, and can stretch heights as well.
        /// </summary>
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options)
        {
            bool expandW = false;
            float w = width, h = height;
            if (options != null)
                foreach (GUILayoutOption o in options)
                    switch (o.type)
                    {
                        case GUILayoutOption.T.Width: w = o.value; break;
                        case GUILayoutOption.T.Height: h = o.value; break;
                        case GUILayoutOption.T.MinWidth: w = Math.Max(w, o.value); break;
                        case GUILayoutOption.T.MaxWidth: w = Math.Min(w, o.value); break;
                        case GUILayoutOption.T.MinHeight: h = Math.Max(h, o.value); break;
                        case GUILayoutOption.T.MaxHeight: h = Math.Min(h, o.value); break;
                        case GUILayoutOption.T.ExpandWidth: expandW = o.value != 0; break;
                    }
            if (expandW) w = Math.Max(w, AvailableWidth);
            return Place(w, h);
        }
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            style = style ?? GUIStyle.none;
            Vector2 s = style.CalcSize(content);
            if (style.wordWrap) s.y = style.CalcHeight(content, Math.Min(s.x, AvailableWidth));
            return GetRect(Math.Min(s.x, AvailableWidth), s.y, style, options);
        }
        internal static Rect Place(float w, float h)
        {
            Group g = Top;
            if (g == null) { Begin(); g = Top; }
            Rect r = new Rect(g.Area.x + g.Cursor.x, g.Area.y + g.Cursor.y, w, h);
            if (g.Horizontal) { g.Cursor.x += w + 2; g.Extent = Math.Max(g.Extent, h); }
            else { g.Cursor.y += h + 2; g.Extent = Math.Max(g.Extent, w); }
            return r;
        }
        /// <summary>
        /// Always an empty rect in this stub; Unity returns the rect of the last layout control.
        /// </summary>
        public static Rect GetLastRect() => new Rect();
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.T.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.T.Height, height);
        public static GUILayoutOption MinWidth(float v) => new GUILayoutOption(GUILayoutOption.T.MinWidth, v);
        public static GUILayoutOption MaxWidth(float v) => new GUILayoutOption(GUILayoutOption.T.MaxWidth, v);
        public static GUILayoutOption MinHeight(float v) => new GUILayoutOption(GUILayoutOption.T.MinHeight, v);
        public static GUILayoutOption MaxHeight(float v) => new GUILayoutOption(GUILayoutOption.T.MaxHeight, v);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.T.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.T.ExpandHeight, expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static void Box(string text, params GUILayoutOption[] options) => Box(new GUIContent(text), GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(new GUIContent(text), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GUILayoutUtility.GetRect(new GUIContent("[x] " + text), style, options), value, text, style);
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GUILayoutUtility.GetRect(new GUIContent(string.IsNullOrEmpty(text) ? " " : text), style, options);
            return GUI.TextField(r, text, maxLength, style);
        }
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.TextArea(GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.textArea, options), text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => GUI.HorizontalSlider(GUILayoutUtility.GetRect(100, 12, options), value, leftValue, rightValue);
        /// <summary>
        /// Space moves the cursor by pixels plus the 2-pixel gap and also counts pixels toward the
        /// group's other dimension; Unity adds space only along the direction of the group.
        /// </summary>
        public static void Space(float pixels) => GUILayoutUtility.Place(pixels, pixels);
        /// <summary>
        /// Empty in this stub, so it takes no room and pushes nothing aside; Unity shares the
        /// leftover room among flexible spaces.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(GUILayoutUtility.GetRect(0, 0, ExpandWidth(true)).WithHeight(10000), true);
        /// <summary>
        /// The style is ignored in this stub; Unity draws it behind the group and applies its
        /// padding.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginHorizontal(options);
        public static void EndHorizontal() => Reserve(GUILayoutUtility.EndGroup());
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(new Rect(GUILayoutUtility.GetRect(0, 0, options).position, new Vector2(GUILayoutUtility.AvailableWidth, 10000)), false);
        /// <summary>
        /// The style is ignored in this stub, as in BeginHorizontal; Unity draws it and applies its
        /// padding.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginVertical(options);
        public static void EndVertical() => Reserve(GUILayoutUtility.EndGroup());
        static void Reserve(Rect used) { if (used.width > 0 || used.height > 0) GUILayoutUtility.Place(used.width, used.height); }

        public static void BeginArea(Rect screenRect) { GUI.BeginGroup(screenRect); GUILayoutUtility.BeginGroup(new Rect(0, 0, screenRect.width, screenRect.height), false); }
        /// <summary>
        /// The style and text are ignored in this stub, so no box is drawn; Unity draws them behind
        /// the area.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => BeginArea(screenRect);
        public static void EndArea() { GUILayoutUtility.EndGroup(); GUI.EndGroup(); }
    }

    internal static class RectExt
    {
        internal static Rect WithHeight(this Rect r, float h) => new Rect(r.x, r.y, r.width, h);
    }
}
