// Stand-in for UnityEngine.InputSystem devices (InputDevice, Keyboard, Mouse, Gamepad): keyboard and mouse read from the engine host, gamepads fed by queued state events.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public partial class InputDevice
    {
        public string name { get; internal set; }
        public string displayName => name;
        public bool enabled { get; internal set; } = true;

        internal virtual void OnAdded() { }
        internal virtual void OnDisabled() { }
        internal virtual void OnState(object state) { }
        internal virtual void OnText(char c) { }
    }

    public partial class Keyboard : InputDevice
    {
        /// <summary>
        /// Keyboard.current is never null here, since one keyboard always exists, whereas in the
        /// Input System it is null while no keyboard is connected.
        /// </summary>
        private static readonly Keyboard _current = new Keyboard { name = "Keyboard" };
        private static int _textFrame = -1;

        // Reading the keyboard hands it this frame's typed text first (onTextInput), so a
        // listener that reads Keyboard.current every frame gets every character once.
        public static Keyboard current { get { DeliverText(); return _current; } }

        // The text typed into the engine for this frame goes to onTextInput, once a frame.
        internal static void DeliverText()
        {
            // Typed text reaches onTextInput when Keyboard.current is read, once a frame, whereas
            // the Input System raises onTextInput while it processes text events, whether or not
            // anything reads Keyboard.current.
            if (_textFrame == Time.frameCount) return;
            _textFrame = Time.frameCount;
            foreach (char c in Input.inputString) InputSystem.QueueTextEvent(_current, c);
        }

        private readonly KeyControl[] _keys;

        public Keyboard()
        {
            var values = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[values.Length];
            foreach (var k in values)
                if (k != Key.None) _keys[(int)k] = new KeyControl(k, KeyNames.KeyCodeName(k));
        }

        /// <summary>Raised for each character typed (see InputSystem.QueueTextEvent).</summary>
        public event Action<char> onTextInput;

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || (int)key < 0 || (int)key >= _keys.Length) throw new ArgumentOutOfRangeException(nameof(key));
                return _keys[(int)key];
            }
        }

        public ReadOnlyArray<KeyControl> allKeys
        {
            get
            {
                var list = new List<KeyControl>();
                foreach (var k in _keys) if (k != null) list.Add(k);
                return new ReadOnlyArray<KeyControl>(list.ToArray());
            }
        }

        public KeyControl bKey => this[Key.B];
        public KeyControl fKey => this[Key.F];
        public KeyControl hKey => this[Key.H];
        public KeyControl kKey => this[Key.K];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl escapeKey => this[Key.Escape];

        internal override void OnText(char c) { onTextInput?.Invoke(c); }
    }

    public partial class Mouse : InputDevice
    {
        /// <summary>
        /// Mouse.current starts as a ready mouse here and nothing shown sets it to null, whereas in
        /// the Input System it is null while no mouse is connected.
        /// </summary>
        public static Mouse current { get; private set; } = new Mouse { name = "Mouse" };

        public Mouse()
        {
            position = new Vector2Control("position", () => (Vector2)Input.mousePosition);
            delta = new Vector2Control("delta", Delta);
            scroll = new Vector2Control("scroll", () => Input.mouseScrollDelta);
            leftButton = Button("leftButton", 0);
            rightButton = Button("rightButton", 1);
            middleButton = Button("middleButton", 2);
        }

        private static ButtonControl Button(string name, int b)
        {
            return new ButtonControl(name, () => Input.GetMouseButton(b), () => Input.GetMouseButtonDown(b), () => Input.GetMouseButtonUp(b));
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        // The pointer's move this frame in pixels, y up: the legacy "Mouse X/Y" axes are that
        // move times their 0.1 sensitivity.
        private Vector2 Delta()
        {
            return new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 10f;
        }

        /// <summary>Moves the pointer to a screen position (origin bottom-left).</summary>
        public void WarpCursorPosition(Vector2 position)
        {
            EngineHost.SetMousePosition(position);
        }
    }

    public partial class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> _all = new List<Gamepad>();

        /// <summary>The gamepad last added or fed; null while no enabled gamepad exists.</summary>
        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(_all.ToArray());

        // Queued states take effect on the frame after they were queued, as the input system
        // processes its queue at the start of a frame.
        private readonly List<KeyValuePair<int, GamepadState>> _queue = new List<KeyValuePair<int, GamepadState>>();
        private GamepadState _state, _frameStart;
        private int _stateFrame = -1;

        public Gamepad()
        {
            buttonSouth = Button("buttonSouth", GamepadButton.South);
            buttonEast = Button("buttonEast", GamepadButton.East);
            buttonWest = Button("buttonWest", GamepadButton.West);
            buttonNorth = Button("buttonNorth", GamepadButton.North);
            leftShoulder = Button("leftShoulder", GamepadButton.LeftShoulder);
            rightShoulder = Button("rightShoulder", GamepadButton.RightShoulder);
            leftTrigger = Button("leftTrigger", GamepadButton.LeftTrigger);
            rightTrigger = Button("rightTrigger", GamepadButton.RightTrigger);
            startButton = Button("start", GamepadButton.Start);
            selectButton = Button("select", GamepadButton.Select);
            leftStickButton = Button("leftStickPress", GamepadButton.LeftStick);
            rightStickButton = Button("rightStickPress", GamepadButton.RightStick);
            _dpad = new[]
            {
                Button("dpad/up", GamepadButton.DpadUp), Button("dpad/down", GamepadButton.DpadDown),
                Button("dpad/left", GamepadButton.DpadLeft), Button("dpad/right", GamepadButton.DpadRight),
            };
            leftStick = new Vector2Control("leftStick", () => { Sync(); return _state.leftStick; });
            rightStick = new Vector2Control("rightStick", () => { Sync(); return _state.rightStick; });
        }

        private readonly ButtonControl[] _dpad;

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }

        public ButtonControl this[GamepadButton button]
        {
            get
            {
                switch (button)
                {
                    case GamepadButton.DpadUp: return _dpad[0];
                    case GamepadButton.DpadDown: return _dpad[1];
                    case GamepadButton.DpadLeft: return _dpad[2];
                    case GamepadButton.DpadRight: return _dpad[3];
                    case GamepadButton.North: return buttonNorth;
                    case GamepadButton.East: return buttonEast;
                    case GamepadButton.South: return buttonSouth;
                    case GamepadButton.West: return buttonWest;
                    case GamepadButton.LeftStick: return leftStickButton;
                    case GamepadButton.RightStick: return rightStickButton;
                    case GamepadButton.LeftShoulder: return leftShoulder;
                    case GamepadButton.RightShoulder: return rightShoulder;
                    case GamepadButton.Start: return startButton;
                    case GamepadButton.Select: return selectButton;
                    case GamepadButton.LeftTrigger: return leftTrigger;
                    case GamepadButton.RightTrigger: return rightTrigger;
                }
                throw new ArgumentOutOfRangeException(nameof(button));
            }
        }

        private ButtonControl Button(string name, GamepadButton b)
        {
            return new ButtonControl(name,
                () => { Sync(); return _state.IsDown(b); },
                () => { Sync(); return _stateFrame == Time.frameCount && _state.IsDown(b) && !_frameStart.IsDown(b); },
                () => { Sync(); return _stateFrame == Time.frameCount && !_state.IsDown(b) && _frameStart.IsDown(b); });
        }

        // Applies the queued states that are due by this frame.
        private void Sync()
        {
            int now = Time.frameCount;
            int n = 0;
            while (n < _queue.Count && _queue[n].Key < now)
            {
                int due = _queue[n].Key + 1;
                if (due != _stateFrame) { _frameStart = _state; _stateFrame = due; }
                _state = _queue[n].Value;
                n++;
            }
            if (n > 0) _queue.RemoveRange(0, n);
        }

        internal override void OnAdded()
        {
            _all.Add(this);
            current = this;
        }

        internal override void OnDisabled()
        {
            _queue.Clear();
            _state = _frameStart = default(GamepadState);
            if (current != this) return;
            current = null;
            for (int i = _all.Count - 1; i >= 0; i--)
                if (_all[i].enabled) { current = _all[i]; break; }
        }

        internal override void OnState(object state)
        {
            if (!(state is GamepadState st)) throw new ArgumentException("A gamepad takes a GamepadState.");
            _queue.Add(new KeyValuePair<int, GamepadState>(Time.frameCount, st));
            current = this;
        }
    }
}
