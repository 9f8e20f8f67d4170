// Stand-in for UnityEngine.InputSystem. Placeholder skeleton; filled in by the Unity UI stand-in work.
namespace UnityEngine.InputSystem
{
    public enum Key { None = 0 }
    public class Keyboard { public static Keyboard current; }
    public class Mouse { public static Mouse current; }
    public class Gamepad { public static Gamepad current; }
}
namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton { DpadUp = 0 }
    public struct GamepadState { }
}
