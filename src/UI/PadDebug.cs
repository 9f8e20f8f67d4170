/*
 * When the Debug VirtualPad option is on, a prefix on ZInput.Update runs Tick every frame, and
 * Tick plays a text script as virtual gamepad input. Read turns each file line into a Step and
 * appends it to the shared queue. Tick then takes one step at a time: it sends the step's state to
 * a gamepad it adds on first use, keeps it for the hold time, and sends an empty state for 0.1 s
 * before taking the next step. _cur, _until and _releasing carry this progress from one frame to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace GalbeBex.UI
{
    // Testing aid only. Adds a virtual gamepad so the ring can be driven without a controller.
    // Off by default.
    [HarmonyPatch]
    public static class PadDebug
    {
        /// <summary>
        /// Null until Bind runs, and the prefix checks for null, so nothing happens before the
        /// option is bound.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Debug", "VirtualPad", false,
                "Testing only: adds a virtual gamepad driven by BepInEx/config/GalbeBex/pad.txt. Leave off.");
        }

        private static string FilePath { get { return Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex", "pad.txt"); } }

        /// <summary>
        /// A step with Wait above zero only delays; any other step is a button, a trigger named
        /// "lt" or "rt", stick vectors and a hold time in seconds.
        /// </summary>
        private class Step { public GamepadButton? Btn; public string Trig; public Vector2 L, R; public float Hold, Wait; }
        private static readonly Queue<Step> _q = new Queue<Step>();
        private static Gamepad _pad;
        private static Step _cur;
        /// <summary>
        /// Unscaled time at which the current press, release gap or wait ends.
        /// </summary>
        private static float _until;
        /// <summary>
        /// True during the 0.1 s gap with an empty state that follows a press.
        /// </summary>
        private static bool _releasing;
        private static float _nextCheck;

        private static readonly Dictionary<string, GamepadButton> Map = new Dictionary<string, GamepadButton> {
            {"a", GamepadButton.A}, {"b", GamepadButton.B}, {"x", GamepadButton.X}, {"y", GamepadButton.Y},
            {"lb", GamepadButton.LeftShoulder}, {"rb", GamepadButton.RightShoulder},
            {"up", GamepadButton.DpadUp}, {"down", GamepadButton.DpadDown},
            {"left", GamepadButton.DpadLeft}, {"right", GamepadButton.DpadRight},
            {"start", GamepadButton.Start}, {"back", GamepadButton.Select},
            {"ls", GamepadButton.LeftStick}, {"rs", GamepadButton.RightStick},
        };

        [HarmonyPatch(typeof(ZInput), "Update")]
        [HarmonyPrefix]
        private static void BeforeZInput()
        {
            if (Enabled == null || !Enabled.Value) return;
            // A bad number in the script throws from float.Parse inside Read and is logged here;
            // lines before it are already queued, and the file has already been renamed.
            try { Tick(); } catch (Exception e) { Plugin.Log.LogWarning("PadDebug: " + e.Message); }
        }

        private static void Tick()
        {
            float now = Time.unscaledTime;
            // The file is looked for at most every 0.25 s, not every frame.
            if (now > _nextCheck) { _nextCheck = now + 0.25f; Read(); }

            if (_cur != null && now < _until) return;

            // Example: a button step with Hold 0.12 sent at t=10 stays pressed until 10.12, is
            // released until 10.22, and then the next step starts.
            if (_cur != null && !_releasing && _cur.Wait <= 0f)
            {
                _releasing = true; _until = now + 0.1f;
                Send(default(GamepadState));
                return;
            }

            // A finished wait step comes here directly, with no release gap.
            _cur = null; _releasing = false;
            if (_q.Count == 0) return;

            if (_pad == null)
            {
                _pad = InputSystem.AddDevice<Gamepad>("QuariviaVirtualPad");
                // Other gamepads are turned off while testing so they don't compete with the virtual one.
                foreach (var g in Gamepad.all.ToArray())
                    if (g != _pad) { InputSystem.DisableDevice(g); Plugin.Log.LogInfo("PadDebug: disabled " + g.displayName + " while testing."); }
                Plugin.Log.LogInfo("PadDebug: virtual gamepad added.");
            }
            _cur = _q.Dequeue();
            // A wait step sends nothing, because the gap before it already left the pad in an
            // empty state.
            if (_cur.Wait > 0f) { _until = now + _cur.Wait; return; }

            GamepadState st = default(GamepadState);
            if (_cur.Btn.HasValue) st = st.WithButton(_cur.Btn.Value);
            if (_cur.Trig == "lt") st.leftTrigger = 1f;
            if (_cur.Trig == "rt") st.rightTrigger = 1f;
            st.leftStick = _cur.L;
            st.rightStick = _cur.R;
            Send(st);
            // Holds have a floor of 0.1 s, so "lstick 1 0" with no hold (read as 0) is held for
            // 0.1 s.
            _until = now + Mathf.Max(0.1f, _cur.Hold);
        }

        private static void Send(GamepadState st)
        {
            if (_pad != null) InputSystem.QueueStateEvent(_pad, st);
        }

        // pad.txt lines: "wait <s>", "dump", "lstick|rstick <x> <y> <hold>", "lt|rt [hold]", "<button> [hold]".
        private static void Read()
        {
            string path = FilePath;
            if (!File.Exists(path)) return;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
                // The old .done file is deleted first because File.Move throws when the target
                // exists; the rename makes each script run once, and a failed read is tried again
                // on the next check.
                File.Delete(path + ".done");
                File.Move(path, path + ".done");
            }
            catch { return; }

            foreach (var raw in lines)
            {
                // Lowercasing makes the command and button names case-insensitive.
                var p = raw.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                // Arguments that are missing read as 0.
                Func<int, float> f = i => p.Length > i ? float.Parse(p[i], CultureInfo.InvariantCulture) : 0f;
                var s = new Step { Hold = 0.12f };
                switch (p[0])
                {
                    case "wait":    s.Wait = f(1); break;
                    // continue skips the Enqueue, so this line adds no step.
                    case "dump":    RaldavexPad.DumpNext = true; continue;
                    case "lstick":  s.L = new Vector2(f(1), f(2)); s.Hold = f(3); break;
                    case "rstick":  s.R = new Vector2(f(1), f(2)); s.Hold = f(3); break;
                    case "lt": case "rt": s.Trig = p[0]; if (p.Length > 1) s.Hold = f(1); break;
                    default:
                        GamepadButton gb;
                        if (!Map.TryGetValue(p[0], out gb)) { Plugin.Log.LogWarning("PadDebug: unknown '" + p[0] + "'"); continue; }
                        s.Btn = gb;
                        if (p.Length > 1) s.Hold = f(1);
                        break;
                }
                _q.Enqueue(s);
            }
            // The count also includes steps still queued from earlier files.
            Plugin.Log.LogInfo("PadDebug: " + _q.Count + " step(s) queued.");
        }
    }
}
