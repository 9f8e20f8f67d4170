// Stand-in host program (plays BepInEx's chainloader and the game): boot, scenes, frame loop and console lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public partial class HostApp
    {
        public const float FrameTime = 1f / 60f;
        public readonly Options Opt;
        public readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        public Action<string> Out = System.Console.Out.WriteLine;
        public bool ConsoleLog = true;

        public HostApp(Options opt)
        {
            Opt = opt;
            // One fixed step a frame, so the player controller (FixedUpdate) sees every frame's key presses.
            Time.fixedDeltaTime = FrameTime;
        }

        /// <summary>BepInEx's part: paths, log listener, then every [BepInPlugin] class of the plug-in assemblies.</summary>
        public void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            // Unlike BepInEx, which takes its root from the game's install and loads every
            // assembly it finds in its plugins folder, this host roots everything at Opt.Dir and
            // loads only the assemblies it is handed.
            Directory.CreateDirectory(Opt.Dir);
            Paths.SetRoot(Opt.Dir);
            EngineHost.Log = s => Out("[unity] " + s);
            if (ConsoleLog) BepInEx.Logging.Logger.Listeners.Add(new BepInEx.Logging.ConsoleLogListener());
            // Plug-ins are created in the order the assemblies and their GetTypes give them.
            // BepInEx's chainloader instead sorts plug-ins by their BepInDependency attributes and
            // skips any plug-in with a missing dependency, a listed incompatibility or a process
            // filter that doesn't match. None of that is checked here.
            foreach (Assembly asm in assemblies)
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    // Each plug-in gets its own GameObject, named by its GUID. In BepInEx every
                    // plug-in is added as a component of one shared manager object, so here a
                    // plug-in's own GameObject holds no other plug-in.
                    var go = new GameObject(meta.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    // Only Metadata, Location and Instance are set on the PluginInfo. BepInEx also
                    // fills in its dependencies, incompatibilities, processes and type name, and
                    // this host does not.
                    var info = new PluginInfo { Metadata = meta, Location = asm.Location };
                    Chainloader.PluginInfos[meta.GUID] = info;
                    var plugin = (BaseUnityPlugin)go.AddComponent(t);
                    info.Instance = plugin;
                    Plugins.Add(plugin);
                }
        }

        public static IEnumerable<Assembly> PluginAssemblies(Options opt)
        {
            foreach (string mod in opt.Mods)
            {
                string name = mod.ToLowerInvariant() switch
                {
                    "epicloot" => "EpicLoot",
                    "quickconfig" => "ModQuickConfig",
                    _ => throw new ArgumentException("unknown mod " + mod + " (epicloot, quickconfig)")
                };
                yield return Assembly.Load(name);
            }
            if (!opt.NoRavenview) yield return typeof(GalbeBex.Plugin).Assembly;
        }

        /// <summary>Runs n frames of the game.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                EngineHost.Frame(FrameTime);
                if (Opt.Realtime) System.Threading.Thread.Sleep(15);
            }
        }

        public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds / FrameTime)));

        /// <summary>One console line: "/text" into chat, ":..." a host line, anything else into the F5 console.</summary>
        public bool Line(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            try
            {
                if (line.StartsWith(":")) return HostLine(line.Substring(1).Trim());
                if (line.StartsWith("/")) TypeIntoChat(line);
                else TypeIntoConsole(line);
                Frames(1);
            }
            catch (Exception e) { Out("[host] error: " + e.Message); }
            return true;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        bool HostLine(string line)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest(int from) => string.Join(" ", a.Skip(from));
            switch (a[0].ToLowerInvariant())
            {
                case "quit": case "exit": return false;
                case "wait": Wait(a.Length > 1 ? F(a[1]) : 1f); break;
                case "frames": Frames(a.Length > 1 ? int.Parse(a[1]) : 1); break;
                case "key":
                    string mode = a[1].ToLowerInvariant();
                    // A key reaches Input a frame after its GUI event; a press is held for three frames.
                    if (mode == "down") { EngineHost.KeyDown(a[2]); Frames(2); }
                    else if (mode == "up") { EngineHost.KeyUp(a[2]); Frames(2); }
                    else { EngineHost.KeyDown(a[a.Length - 1]); Frames(3); EngineHost.KeyUp(a[a.Length - 1]); Frames(2); }
                    break;
                case "type": EngineHost.TypeText(rest(1)); Frames(1); break;
                case "mouse":
                    switch (a[1].ToLowerInvariant())
                    {
                        case "move": EngineHost.MouseMove(F(a[2]), F(a[3])); Frames(1); break;
                        case "click": Click(F(a[2]), F(a[3]), a.Length > 4 ? int.Parse(a[4]) : 0); break;
                        case "drag": Drag(F(a[2]), F(a[3]), F(a[4]), F(a[5])); break;
                        case "scroll": EngineHost.Scroll(F(a[2])); Frames(1); break;
                    }
                    break;
                case "click":
                    string text = rest(1);
                    var hit = EngineHost.LastRepaint.LastOrDefault(d => d.Text != null && d.Text.Equals(text, StringComparison.OrdinalIgnoreCase))
                           ?? EngineHost.LastRepaint.LastOrDefault(d => d.Text != null && d.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (hit == null) { Out("[host] nothing drawn reads \"" + text + "\""); break; }
                    Click(hit.Rect.x + hit.Rect.width / 2, hit.Rect.y + hit.Rect.height / 2, 0);
                    break;
                case "screen": Screen(a.Skip(1).Any(w => Is(w, "color")), a.Skip(1).Any(w => Is(w, "all"))); break;
                case "pad": Pad(a); break;
                default:
                    if (!WorldLine(a)) Out("[host] unknown host line :" + line);
                    break;
            }
            return true;
        }

        void Click(float x, float y, int button)
        {
            EngineHost.MouseMove(x, y); Frames(1);
            EngineHost.MouseButton(button, true); Frames(1);
            EngineHost.MouseButton(button, false); Frames(1);
        }

        void Drag(float x1, float y1, float x2, float y2)
        {
            EngineHost.MouseMove(x1, y1); Frames(1);
            EngineHost.MouseButton(0, true); Frames(1);
            for (int i = 1; i <= 5; i++) { EngineHost.MouseMove(x1 + (x2 - x1) * i / 5f, y1 + (y2 - y1) * i / 5f); Frames(1); }
            EngineHost.MouseButton(0, false); Frames(1);
        }

        UnityEngine.InputSystem.Gamepad _pad;

        /// <summary>:pad press BUTTON on the player's gamepad (plugged in at its first press); :pad off unplugs it.</summary>
        void Pad(string[] a)
        {
            if (a.Length > 1 && Is(a[1], "off"))
            {
                if (_pad != null) UnityEngine.InputSystem.InputSystem.DisableDevice(_pad);
                _pad = null; Frames(2);
                return;
            }
            string n = a.Length > 2 ? a[2] : "";
            n = Is(n, "LB") ? "LeftShoulder" : Is(n, "RB") ? "RightShoulder" : Is(n, "LT") ? "LeftTrigger" : Is(n, "RT") ? "RightTrigger"
              : Is(n, "Up") || Is(n, "Down") || Is(n, "Left") || Is(n, "Right") ? "Dpad" + n : n;
            if (!Enum.TryParse(n, true, out UnityEngine.InputSystem.LowLevel.GamepadButton b))
            {
                Out("[host] :pad press A|B|X|Y|LB|RB|LT|RT|Up|Down|Left|Right|Start|Select, or :pad off");
                return;
            }
            if (_pad == null || !_pad.enabled) { _pad = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>("HostPad"); Frames(2); }
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(_pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(b));
            Frames(3);
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(_pad, new UnityEngine.InputSystem.LowLevel.GamepadState());
            Frames(2);
        }

        /// <summary>Prints what the last Repaint drew: each text with its rect (and its colour), with all also each
        /// texture (its name or type, its size, rect and tint), back to front; then the open windows.</summary>
        public void Screen(bool colors = false, bool all = false)
        {
            foreach (DrawRecord d in EngineHost.LastRepaint)
                if (all && d.Texture != null && (d.Kind == "texture" || d.Kind == "background"))
                    Out(string.Format(CultureInfo.InvariantCulture, "[screen] {0} {1} {2}x{3} @ {4:0},{5:0} {6:0}x{7:0} tint #{8}",
                        d.Kind, d.Text.Length > 0 ? "\"" + d.Text + "\"" : "(" + d.Texture.GetType().Name + ")", d.Texture.width, d.Texture.height,
                        d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, ColorUtility.ToHtmlStringRGBA(d.Color)));
                else if (!string.IsNullOrEmpty(d.Text) && d.Kind != "texture" && d.Kind != "background")
                    Out(string.Format(CultureInfo.InvariantCulture, "[screen] {0} \"{1}\" @ {2:0},{3:0} {4:0}x{5:0}",
                        d.Kind, d.Text.Replace("\n", "\\n"), d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height)
                        + (colors ? " #" + ColorUtility.ToHtmlStringRGB(d.Color) : ""));
            // The large map's pins are the game's own UI, not IMGUI: each pin of a type its filter shows, with its name and place.
            bool[] shown = Minimap.IsOpen() ? typeof(Minimap).GetField("m_visibleIconTypes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance) as bool[] : null;
            if (shown != null)
                foreach (Minimap.PinData pin in Minimap.instance.GetPins().Where(p => shown[(int)p.m_type]))
                    Out("[screen] map pin " + pin.m_type + " \"" + pin.m_name + "\" at " + P(pin.m_pos) + (pin.m_checked ? ", crossed out" : ""));
            Out("[screen] windows: " + string.Join(", ", EngineHost.OpenWindows));
        }
    }
}
