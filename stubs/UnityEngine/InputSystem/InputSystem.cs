// Stand-in for UnityEngine.InputSystem.InputSystem, InputAction and LowLevel.GamepadState: adding devices and feeding them state and text.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var d = new T();
            d.name = name ?? typeof(T).Name;
            d.OnAdded();
            return d;
        }

        public static void DisableDevice(InputDevice device)
        {
            // A null device returns quietly in this stub, while Unity's DisableDevice throws
            // ArgumentNullException.
            if (device == null || !device.enabled) return;
            device.enabled = false;
            device.OnDisabled();
        }

        /// <summary>Feeds a device a new state; it shows from the next frame on.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            // A null device returns quietly here, while Unity throws ArgumentNullException. The
            // time argument is ignored here, while Unity stamps the event with it. QueueTextEvent
            // below behaves the same way.
            if (device == null || !device.enabled) return;
            device.OnState(state);
        }

        /// <summary>Feeds a typed character to a device (a keyboard raises onTextInput).</summary>
        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
        {
            if (device == null || !device.enabled) return;
            device.OnText(character);
        }
    }

    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public InputBinding(string path) { this.path = path; overridePath = null; }

        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public partial class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) _bindings.Add(new InputBinding(binding));
        }

        public string name { get; }
        public InputActionType type { get; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array) { _array = array ?? new TValue[0]; }

        public int Count => _array == null ? 0 : _array.Length;
        public TValue this[int index] => _array[index];
        public TValue[] ToArray() { return _array == null ? new TValue[0] : (TValue[])_array.Clone(); }

        public IEnumerator<TValue> GetEnumerator() { return ((IEnumerable<TValue>)(_array ?? new TValue[0])).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3,
        North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11,
        Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East,
    }

    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            else if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }

        // A trigger counts as pressed past half way.
        internal bool IsDown(GamepadButton button)
        {
            if (button == GamepadButton.LeftTrigger) return leftTrigger >= 0.5f;
            if (button == GamepadButton.RightTrigger) return rightTrigger >= 0.5f;
            return (buttons & (1u << (int)button)) != 0;
        }
    }
}
