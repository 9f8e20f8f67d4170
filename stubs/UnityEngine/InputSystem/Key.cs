// Stand-in for UnityEngine.InputSystem.Key: keyboard keys, read through the engine host by their KeyCode name.
namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unlike Unity's Key enum, this one has no alias members such as AltGr or LeftWindows, which
    /// Unity maps onto RightAlt and LeftMeta.
    /// </summary>
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    /// <summary>Host entry: the UnityEngine.KeyCode name of an input-system key (Digit1 -> Alpha1,
    /// Enter -> Return, LeftCtrl -> LeftControl, Backquote -> BackQuote ...), as EngineHost.KeyDown
    /// takes it; null for keys that have no KeyCode.</summary>
    public static partial class KeyNames
    {
        public static string KeyCodeName(Key key)
        {
            switch (key)
            {
                case Key.None: return null;
                case Key.Enter: return "Return";
                case Key.Backquote: return "BackQuote";
                case Key.LeftCtrl: return "LeftControl";
                case Key.RightCtrl: return "RightControl";
                case Key.LeftMeta: return "LeftCommand";
                case Key.RightMeta: return "RightCommand";
                case Key.ContextMenu: return "Menu";
                case Key.NumLock: return "Numlock";
                case Key.PrintScreen: return "Print";
                case Key.NumpadEnter: return "KeypadEnter";
                case Key.NumpadDivide: return "KeypadDivide";
                case Key.NumpadMultiply: return "KeypadMultiply";
                case Key.NumpadPlus: return "KeypadPlus";
                case Key.NumpadMinus: return "KeypadMinus";
                case Key.NumpadPeriod: return "KeypadPeriod";
                case Key.NumpadEquals: return "KeypadEquals";
                case Key.OEM1: case Key.OEM2: case Key.OEM3: case Key.OEM4: case Key.OEM5: return null;
            }
            if (key >= Key.Digit1 && key <= Key.Digit9) return "Alpha" + (key - Key.Digit1 + 1);
            if (key == Key.Digit0) return "Alpha0";
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return "Keypad" + (key - Key.Numpad0);
            return key.ToString();
        }
    }
}
