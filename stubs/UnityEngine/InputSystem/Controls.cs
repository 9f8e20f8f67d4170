// Stand-in for UnityEngine.InputSystem.Controls (ButtonControl, KeyControl, Vector2Control): controls whose state is read from the engine host or a device.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public abstract partial class InputControl
    {
        public string name { get; internal set; }
    }

    public partial class ButtonControl : InputControl
    {
        private readonly Func<bool> _held, _pressed, _released;

        internal ButtonControl(string name, Func<bool> held, Func<bool> pressed, Func<bool> released)
        {
            this.name = name;
            _held = held; _pressed = pressed; _released = released;
        }

        public bool isPressed => _held();
        public bool wasPressedThisFrame => _pressed();
        public bool wasReleasedThisFrame => _released();
        /// <summary>
        /// ReadValue gives only 0 or 1 here, while the Input System returns the control's analog
        /// value, so a half-pulled trigger reads its fraction there.
        /// </summary>
        public float ReadValue() { return isPressed ? 1f : 0f; }
    }

    public partial class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, string keyCodeName)
            : base(key.ToString(),
                   () => keyCodeName != null && EngineHost.IsHeld(keyCodeName),
                   () => keyCodeName != null && EngineHost.WasPressedThisFrame(keyCodeName),
                   () => keyCodeName != null && EngineHost.WasReleasedThisFrame(keyCodeName))
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    public partial class Vector2Control : InputControl
    {
        private readonly Func<Vector2> _read;

        internal Vector2Control(string name, Func<Vector2> read) { this.name = name; _read = read; }

        public Vector2 ReadValue() { return _read(); }
    }
}
