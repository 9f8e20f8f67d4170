// Stand-in for the game's ZInput: named buttons mapped to keys, mouse buttons (UnityEngine.Input/KeyCode) and gamepad controls (InputSystem Gamepad).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

public partial class ZInput
{
    /// <summary>One named button: a key or mouse button, and/or a gamepad control or left-stick direction.</summary>
    public class ButtonDef
    {
        public string m_name;
        public KeyCode m_key;
        public bool m_hasPad;
        public GamepadButton m_pad;
        public int m_stickDir;          // 1 up, 2 down, 3 left, 4 right on the left stick
        public InputAction ButtonAction;
        public int m_resetFrame = -1;
        public bool m_stickHeld, m_stickHeldLast;
    }

    private static ZInput m_instance;
    public static ZInput instance => m_instance;

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private const float StickThreshold = 0.5f;

    /// <summary>Creates the instance and the object that updates it every frame; safe to call again.</summary>
    public static void Initialize()
    {
        if (m_instance != null) return;
        m_instance = new ZInput();
        m_instance.Load();
        var go = new GameObject("_ZInput");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<ZInputUpdater>();
    }

    private void Key(string name, KeyCode key)
    {
        m_buttons[name] = new ButtonDef { m_name = name, m_key = key, ButtonAction = new InputAction(name, InputActionType.Button, KeyPath(key)) };
    }

    private void Pad(string name, GamepadButton pad)
    {
        m_buttons[name] = new ButtonDef { m_name = name, m_hasPad = true, m_pad = pad, ButtonAction = new InputAction(name, InputActionType.Button, PadPath(pad)) };
    }

    private void Stick(string name, int dir)
    {
        m_buttons[name] = new ButtonDef { m_name = name, m_stickDir = dir, ButtonAction = new InputAction(name, InputActionType.Button, "<Gamepad>/leftStick/" + (dir == 1 ? "up" : dir == 2 ? "down" : dir == 3 ? "left" : "right")) };
    }

    private void Load()
    {
        Key("Forward", KeyCode.W); Key("Backward", KeyCode.S); Key("Left", KeyCode.A); Key("Right", KeyCode.D);
        Key("Jump", KeyCode.Space); Key("Crouch", KeyCode.LeftControl); Key("Run", KeyCode.LeftShift);
        Key("AutoRun", KeyCode.Q); Key("ToggleWalk", KeyCode.C); Key("Use", KeyCode.E); Key("Hide", KeyCode.R);
        Key("Sit", KeyCode.X); Key("GP", KeyCode.F); Key("Inventory", KeyCode.Tab); Key("Map", KeyCode.M);
        Key("Chat", KeyCode.Return); Key("Attack", KeyCode.Mouse0); Key("SecondaryAttack", KeyCode.Mouse2);
        Key("Block", KeyCode.Mouse1); Key("BuildMenu", KeyCode.Mouse1); Key("Remove", KeyCode.Mouse2);
        Key("AltPlace", KeyCode.LeftShift); Key("Dodge", KeyCode.LeftAlt);
        Key("Hotbar1", KeyCode.Alpha1); Key("Hotbar2", KeyCode.Alpha2); Key("Hotbar3", KeyCode.Alpha3); Key("Hotbar4", KeyCode.Alpha4);
        Key("Hotbar5", KeyCode.Alpha5); Key("Hotbar6", KeyCode.Alpha6); Key("Hotbar7", KeyCode.Alpha7); Key("Hotbar8", KeyCode.Alpha8);

        Pad("JoyButtonA", GamepadButton.South); Pad("JoyButtonB", GamepadButton.East);
        Pad("JoyButtonX", GamepadButton.West); Pad("JoyButtonY", GamepadButton.North);
        Pad("JoyTabLeft", GamepadButton.LeftShoulder); Pad("JoyTabRight", GamepadButton.RightShoulder);
        Pad("JoyLTrigger", GamepadButton.LeftTrigger); Pad("JoyRTrigger", GamepadButton.RightTrigger);
        Pad("JoyDPadUp", GamepadButton.DpadUp); Pad("JoyDPadDown", GamepadButton.DpadDown);
        Pad("JoyDPadLeft", GamepadButton.DpadLeft); Pad("JoyDPadRight", GamepadButton.DpadRight);
        Stick("JoyLStickUp", 1); Stick("JoyLStickDown", 2); Stick("JoyLStickLeft", 3); Stick("JoyLStickRight", 4);
        Pad("JoyMenu", GamepadButton.Start); Pad("JoyMap", GamepadButton.Select);
        Pad("JoyJump", GamepadButton.South); Pad("JoyUse", GamepadButton.West); Pad("JoyDodge", GamepadButton.East);
        Pad("JoyInventory", GamepadButton.North); Pad("JoyAttack", GamepadButton.RightTrigger);
        Pad("JoyBlock", GamepadButton.LeftTrigger); Pad("JoySecondaryAttack", GamepadButton.RightShoulder);
        Pad("JoyAltKeys", GamepadButton.LeftShoulder); Pad("JoyRun", GamepadButton.LeftStick);
        Pad("JoyCrouch", GamepadButton.RightStick); Pad("JoyHide", GamepadButton.RightStick);
        Pad("JoyRadial", GamepadButton.RightShoulder); Pad("JoyBuildMenu", GamepadButton.West);
        Pad("JoyPlace", GamepadButton.RightTrigger); Pad("JoyRemove", GamepadButton.East);
        Pad("JoyRotate", GamepadButton.RightShoulder); Pad("JoyAltPlace", GamepadButton.LeftShoulder);
    }

    private static string KeyPath(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            default: return "<Keyboard>/" + key.ToString().ToLowerInvariant();
        }
    }

    private static string PadPath(GamepadButton b)
    {
        switch (b)
        {
            case GamepadButton.South: return "<Gamepad>/buttonSouth";
            case GamepadButton.East: return "<Gamepad>/buttonEast";
            case GamepadButton.West: return "<Gamepad>/buttonWest";
            case GamepadButton.North: return "<Gamepad>/buttonNorth";
            case GamepadButton.LeftShoulder: return "<Gamepad>/leftShoulder";
            case GamepadButton.RightShoulder: return "<Gamepad>/rightShoulder";
            case GamepadButton.LeftTrigger: return "<Gamepad>/leftTrigger";
            case GamepadButton.RightTrigger: return "<Gamepad>/rightTrigger";
            case GamepadButton.DpadUp: return "<Gamepad>/dpad/up";
            case GamepadButton.DpadDown: return "<Gamepad>/dpad/down";
            case GamepadButton.DpadLeft: return "<Gamepad>/dpad/left";
            case GamepadButton.DpadRight: return "<Gamepad>/dpad/right";
            case GamepadButton.Start: return "<Gamepad>/start";
            case GamepadButton.Select: return "<Gamepad>/select";
            case GamepadButton.LeftStick: return "<Gamepad>/leftStickPress";
            case GamepadButton.RightStick: return "<Gamepad>/rightStickPress";
            default: return "<Gamepad>/" + b;
        }
    }

    /// <summary>Runs once a frame (ZInputUpdater): stick directions are turned into button presses.</summary>
    public void Update(float dt)
    {
        Gamepad gp = Gamepad.current;
        Vector2 stick = gp != null && gp.enabled ? gp.leftStick.ReadValue() : Vector2.zero;
        foreach (ButtonDef d in m_buttons.Values)
        {
            if (d.m_stickDir == 0) continue;
            d.m_stickHeldLast = d.m_stickHeld;
            d.m_stickHeld = d.m_stickDir == 1 ? stick.y > StickThreshold : d.m_stickDir == 2 ? stick.y < -StickThreshold
                : d.m_stickDir == 3 ? stick.x < -StickThreshold : stick.x > StickThreshold;
        }
    }

    /// <summary>Binds a button to another key (the settings key-binding rows).</summary>
    public void Rebind(string name, KeyCode key)
    {
        if (!m_buttons.TryGetValue(name, out ButtonDef d)) return;
        d.m_key = key;
        d.ButtonAction = new InputAction(name, InputActionType.Button, KeyPath(key));
    }

    public ButtonDef GetButtonDef(string name)
    {
        return name != null && m_buttons.TryGetValue(name, out ButtonDef d) ? d : null;
    }

    private static ButtonDef Def(string name)
    {
        if (m_instance == null) Initialize();
        ButtonDef d = m_instance.GetButtonDef(name);
        return d != null && d.m_resetFrame != Time.frameCount ? d : null;
    }

    private static ButtonControl PadControl(ButtonDef d)
    {
        Gamepad gp = Gamepad.current;
        return d.m_hasPad && gp != null && gp.enabled ? gp[d.m_pad] : null;
    }

    public static bool GetButton(string name)
    {
        ButtonDef d = Def(name);
        if (d == null) return false;
        if (d.m_stickDir != 0) return d.m_stickHeld;
        ButtonControl c = PadControl(d);
        return (d.m_key != KeyCode.None && Input.GetKey(d.m_key)) || (c != null && c.isPressed);
    }

    public static bool GetButtonDown(string name)
    {
        ButtonDef d = Def(name);
        if (d == null) return false;
        if (d.m_stickDir != 0) return d.m_stickHeld && !d.m_stickHeldLast;
        ButtonControl c = PadControl(d);
        return (d.m_key != KeyCode.None && Input.GetKeyDown(d.m_key)) || (c != null && c.wasPressedThisFrame);
    }

    public static bool GetButtonUp(string name)
    {
        ButtonDef d = Def(name);
        if (d == null) return false;
        if (d.m_stickDir != 0) return !d.m_stickHeld && d.m_stickHeldLast;
        ButtonControl c = PadControl(d);
        return (d.m_key != KeyCode.None && Input.GetKeyUp(d.m_key)) || (c != null && c.wasReleasedThisFrame);
    }

    /// <summary>The button reads as not pressed for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name)
    {
        if (m_instance == null) return;
        ButtonDef d = m_instance.GetButtonDef(name);
        if (d != null) d.m_resetFrame = Time.frameCount;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool IsGamepadActive() => Gamepad.current != null && Gamepad.current.enabled;

    public static Vector2 GetJoyRightStick()
    {
        Gamepad gp = Gamepad.current;
        return gp != null && gp.enabled ? gp.rightStick.ReadValue() : Vector2.zero;
    }

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static Vector2 GetMouseDelta() => Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;

    /// <summary>The key a button is bound to, as text ("E", "Mouse1", "buttonSouth"), or null.</summary>
    public static string GetBoundKeyString(string name)
    {
        if (m_instance == null) Initialize();
        ButtonDef d = m_instance.GetButtonDef(name);
        if (d == null) return null;
        if (d.m_key != KeyCode.None) return d.m_key.ToString();
        string path = d.ButtonAction.bindings[0].effectivePath;
        return path.Substring(path.IndexOf('/') + 1);
    }
}

/// <summary>Calls ZInput.Update once a frame, as the game's input loop does.</summary>
public partial class ZInputUpdater : MonoBehaviour
{
    private void Update()
    {
        if (ZInput.instance != null) ZInput.instance.Update(Time.unscaledDeltaTime);
    }
}

/// <summary>Stand-in for the game's ZCursor: the cursor lock and visibility.</summary>
public static partial class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static void Show() { Cursor.visible = true; }

    public static void Hide() { Cursor.visible = false; }
}
