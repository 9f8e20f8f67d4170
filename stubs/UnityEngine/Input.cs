// Stand-in for UnityEngine.Input, KeyCode, Cursor, Screen, Application, Debug, PlayerPrefs (state fed by the host).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
        Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113,
        R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336,
        JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341, JoystickButton12 = 342, JoystickButton13 = 343,
        JoystickButton14 = 344, JoystickButton15 = 345, JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349,
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, PS4 = 25, XboxOne = 27, GameCoreXboxSeries = 36, PS5 = 44 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum SystemLanguage { English = 10, Unknown = 42 }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        // edges fed between frames become visible in the next frame
        static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_pendingUp = new HashSet<KeyCode>();
        static Vector2 s_pendingScroll;
        static string s_pendingChars = "";
        internal static Vector2 s_mouseGui = new Vector2(0, 0);

        public static Vector3 mousePosition => new Vector3(s_mouseGui.x, Screen.height - s_mouseGui.y, 0);
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool mousePresent => true;
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        public static string inputString { get; private set; } = "";
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static bool imeIsSelected => false;
        public static string compositionString => "";
        public static Vector2 compositionCursorPos { get; set; }
        public static bool multiTouchEnabled { get; set; }
        public static bool simulateMouseWithTouches { get; set; }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        /// <summary>
        /// An unknown or empty key name gives false here, whereas Unity throws an ArgumentException
        /// for a key name it does not know.
        /// </summary>
        public static bool GetKey(string name) => TryParse(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryParse(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryParse(name, out var k) && GetKeyUp(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);

        /// <summary>
        /// GetAxis here is the raw value with no smoothing, so keyboard axes jump straight between
        /// -1, 0 and 1, where Unity eases them by the axis's gravity and sensitivity settings.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                case "Mouse X": return s_mouseDelta.x * 0.1f;
                case "Mouse Y": return s_mouseDelta.y * 0.1f;
                // An axis name not listed above reads 0 here, while Unity throws an
                // ArgumentException for an axis that is not set up in the Input Manager.
                default: return 0f;
            }
        }
        /// <summary>
        /// Virtual buttons always read false here, whatever keys are held, while Unity maps the
        /// name through the Input Manager and throws for a button that is not set up.
        /// </summary>
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static string[] GetJoystickNames() => new string[0];
        public static void ResetInputAxes() { s_held.Clear(); s_down.Clear(); s_up.Clear(); }

        internal static bool TryParse(string name, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.Trim();
            if (n.Length == 1 && char.IsDigit(n[0])) n = "Alpha" + n;
            switch (n.ToLowerInvariant())
            {
                case "enter": n = "Return"; break;
                case "esc": n = "Escape"; break;
                case "shift": n = "LeftShift"; break;
                case "ctrl": case "control": n = "LeftControl"; break;
                case "alt": n = "LeftAlt"; break;
                case "up": n = "UpArrow"; break;
                case "down": n = "DownArrow"; break;
                case "left": n = "LeftArrow"; break;
                case "right": n = "RightArrow"; break;
            }
            return Enum.TryParse(n, true, out key) && Enum.IsDefined(typeof(KeyCode), key);
        }

        // Keyboard keys reach Input and the Input System a frame after their IMGUI event, as the
        // Input System processes a frame's events at the start of the next one.
        static readonly List<(KeyCode key, bool down)> s_lagged = new List<(KeyCode, bool)>();
        internal static bool IsPending(KeyCode k)
        {
            lock (s_held) return (s_pendingDown.Contains(k) && !s_pendingUp.Contains(k)) || s_lagged.FindLastIndex(e => e.key == k && e.down) > s_lagged.FindLastIndex(e => e.key == k && !e.down);
        }
        internal static void FeedKey(KeyCode k, bool down, bool lag = false)
        {
            lock (s_held)
            {
                if (lag) { s_lagged.Add((k, down)); return; }
                if (down) { if (!s_held.Contains(k)) s_pendingDown.Add(k); }
                else { if (s_held.Contains(k) || s_pendingDown.Contains(k)) s_pendingUp.Add(k); }
            }
        }
        static Vector2 s_pendingMouseDelta, s_mouseDelta;
        internal static void FeedMouseDelta(Vector2 d) { lock (s_held) s_pendingMouseDelta += d; }
        internal static void FeedScroll(float dy) { lock (s_held) s_pendingScroll.y += dy; }
        internal static void FeedChars(string s) { lock (s_held) s_pendingChars += s; }

        internal static void BeginFrame()
        {
            lock (s_held)
            {
                s_down.Clear(); s_up.Clear();
                foreach (KeyCode k in s_pendingDown) { s_held.Add(k); s_down.Add(k); }
                foreach (KeyCode k in s_pendingUp)
                {
                    // a key pressed and released between two frames: down this frame, up the next
                    if (s_pendingDown.Contains(k)) continue;
                    s_held.Remove(k); s_up.Add(k);
                }
                var carry = new List<KeyCode>();
                foreach (KeyCode k in s_pendingUp) if (s_pendingDown.Contains(k)) carry.Add(k);
                s_pendingDown.Clear(); s_pendingUp.Clear();
                foreach (KeyCode k in carry) s_pendingUp.Add(k);
                s_mouseDelta = s_pendingMouseDelta;
                s_pendingMouseDelta = Vector2.zero;
                mouseScrollDelta = s_pendingScroll;
                s_pendingScroll = Vector2.zero;
                inputString = s_pendingChars;
                s_pendingChars = "";
                var lagged = s_lagged.ToArray();
                s_lagged.Clear();
                foreach (var e in lagged) FeedKey(e.key, e.down);
            }
        }
        internal static void EndFrame() { }
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        /// <summary>
        /// SetCursor has an empty body here, so the texture and hotspot are ignored, while Unity
        /// replaces the cursor image.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public partial struct Resolution
    {
        public int width, height;
        public int refreshRate;
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// dpi is fixed at 96 here, while Unity reports the display's actual density, or 0 when it
        /// cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// refreshRate is fixed at 60 and resolutions lists only the current size here, whereas
        /// Unity reports what the monitor supports.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
        public static int sleepTimeout { get; set; }
    }

    public static partial class Application
    {
        static string s_dataRoot;
        /// <summary>Folder under which persistentDataPath etc. live; the host may set it (--dir).</summary>
        public static string DataRoot
        {
            get { return s_dataRoot ?? (s_dataRoot = Path.Combine(Path.GetTempPath(), "unity-standin")); }
            set { s_dataRoot = value; }
        }
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath => Path.Combine(DataRoot, "persistent");
        public static string dataPath => Path.Combine(DataRoot, "data");
        public static string streamingAssetsPath => Path.Combine(DataRoot, "data", "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "unity-standin-cache");
        public static string version { get; set; } = "0.0.0";
        public static string unityVersion => "2022.3.50f1";
        public static string productName { get; set; } = "Valheim";
        public static string companyName { get; set; } = "IronGate";
        public static string identifier => "com.irongate.valheim";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static bool isQuitting { get; private set; }
        public static event Action quitting;
        public static event Action<string, string, LogType> logMessageReceived;
        public static event Action<bool> focusChanged;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            isQuitting = true;
            EngineHost.Quit();
            quitting?.Invoke();
        }
        /// <summary>
        /// OpenURL only writes the URL to the log here, while Unity opens it with the system's
        /// default handler, such as a browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[Application.OpenURL] " + url);
        internal static void RaiseLog(string condition, string stack, LogType type) => logMessageReceived?.Invoke(condition, stack, type);
        internal static void RaiseFocus(bool f) => focusChanged?.Invoke(f);
    }

    public static partial class Debug
    {
        public static bool isDebugBuild => false;
        static void Write(LogType type, object message, Object context)
        {
            string s = message is Exception ? message.ToString() : message?.ToString() ?? "Null";
            string line = type == LogType.Log ? s : "[" + type + "] " + s;
            try { EngineHost.Log?.Invoke(line); } catch { }
            // The stack trace handed to logMessageReceived is always empty here and context is
            // never used, whereas Unity passes the message's stack trace and uses context to
            // highlight the object in the Editor.
            Application.RaiseLog(s, "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        /// <summary>
        /// The DrawLine and DrawRay overloads have empty bodies here, so nothing is drawn, while
        /// Unity draws them in the Scene view, and in the Game view when gizmos are on.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }

    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> s_values;
        /// <summary>
        /// Prefs are kept in a tab-separated text file under persistentDataPath here, rather than
        /// in the registry or plist files Unity uses on those platforms.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        static Dictionary<string, object> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            string[] p = line.Split(new[] { '\t' }, 3);
                            if (p.Length < 3) continue;
                            string v = Uri.UnescapeDataString(p[2]);
                            if (p[1] == "i" && int.TryParse(v, out int i)) s_values[p[0]] = i;
                            else if (p[1] == "f" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)) s_values[p[0]] = f;
                            else s_values[p[0]] = v;
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs load failed: " + e.Message); }
                return s_values;
            }
        }
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : def;
        public static float GetFloat(string key, float def = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : def;
        public static string GetString(string key, string def = "") => Values.TryGetValue(key, out var v) && v is string s ? s : def;
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void SetFloat(string key, float value) { Values[key] = value; }
        public static void SetString(string key, string value) { Values[key] = value ?? ""; }
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); }
        public static void DeleteAll() { Values.Clear(); }
        /// <summary>
        /// This stub writes the file in Save, while Unity also saves PlayerPrefs to disk on its own
        /// when the application quits.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var lines = new List<string>();
                foreach (var kv in Values)
                {
                    string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    string v = kv.Value is float f ? f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : kv.Value.ToString();
                    lines.Add(kv.Key + "\t" + t + "\t" + Uri.EscapeDataString(v));
                }
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs save failed: " + e.Message); }
        }
    }

    public static partial class EngineHost
    {
        /// <summary>Presses a key (KeyCode name, case-insensitive): Input edges for the next frame and an IMGUI KeyDown event.</summary>
        public static void KeyDown(string keyName)
        {
            if (!Input.TryParse(keyName, out KeyCode k)) { Debug.LogWarning("Unknown key: " + keyName); return; }
            bool mouse = k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;
            Input.FeedKey(k, true, !mouse);
            if (mouse) { IMGUI.QueueMouse((int)(k - KeyCode.Mouse0), true); return; }
            IMGUI.QueueKey(k, true, '\0');
        }
        /// <summary>Releases a key (KeyCode name, case-insensitive).</summary>
        public static void KeyUp(string keyName)
        {
            if (!Input.TryParse(keyName, out KeyCode k)) { Debug.LogWarning("Unknown key: " + keyName); return; }
            bool mouse = k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;
            Input.FeedKey(k, false, !mouse);
            if (mouse) { IMGUI.QueueMouse((int)(k - KeyCode.Mouse0), false); return; }
            IMGUI.QueueKey(k, false, '\0');
        }
        /// <summary>Types text: IMGUI KeyDown events carrying .character for each char, and Input.inputString.</summary>
        public static void TypeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            Input.FeedChars(s);
            foreach (char c in s) IMGUI.QueueChar(c);
        }
        /// <summary>Moves the mouse to GUI coordinates (y from the top).</summary>
        public static void MouseMove(float x, float y)
        {
            Vector2 old = Input.s_mouseGui;
            Input.s_mouseGui = new Vector2(x, y);
            Input.FeedMouseDelta(new Vector2(x - old.x, old.y - y));
            IMGUI.QueueMove(old, Input.s_mouseGui);
        }
        /// <summary>Moves the mouse to a screen position (origin bottom-left, as Input.mousePosition).</summary>
        public static void SetMousePosition(Vector2 screenPosition) => MouseMove(screenPosition.x, Screen.height - screenPosition.y);
        /// <summary>Presses or releases a mouse button at the current position.</summary>
        public static void MouseButton(int button, bool down)
        {
            Input.FeedKey(KeyCode.Mouse0 + button, down);
            IMGUI.QueueMouse(button, down);
        }
        /// <summary>Scrolls the wheel (positive = down in GUI terms, as Event.delta.y).</summary>
        public static void Scroll(float dy)
        {
            Input.FeedScroll(-dy);
            IMGUI.QueueScroll(dy);
        }

        public static bool IsHeld(string keyName) => Input.TryParse(keyName, out var k) && Input.GetKey(k);
        public static bool WasPressedThisFrame(string keyName) => Input.TryParse(keyName, out var k) && Input.GetKeyDown(k);
        public static bool WasReleasedThisFrame(string keyName) => Input.TryParse(keyName, out var k) && Input.GetKeyUp(k);

        /// <summary>Sets Application.isFocused and calls OnApplicationFocus on live behaviours.</summary>
        public static void SetFocus(bool focused)
        {
            if (Application.isFocused == focused) return;
            Application.isFocused = focused;
            Application.RaiseFocus(focused);
            foreach (MonoBehaviour b in LiveBehaviours())
                if (b.Methods.OnApplicationFocus != null && IsLive(b)) Call(b, b.Methods.OnApplicationFocus, new object[] { focused });
        }
    }
}
