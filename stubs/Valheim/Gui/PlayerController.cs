// Stand-in for the game's PlayerController: turns ZInput buttons into the local player's controls.
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    private static float m_inputDelay;
    private Player m_character;

    public static bool HasInputDelay => m_inputDelay > 0f;

    public static void SetTakeInputDelay(float delayInSeconds)
    {
        m_inputDelay = Mathf.Max(m_inputDelay, delayInSeconds);
    }

    private void Awake()
    {
        m_character = GetComponent<Player>();
        ZInput.Initialize();
    }

    private void FixedUpdate()
    {
        if (m_inputDelay > 0f) m_inputDelay -= Time.fixedDeltaTime;
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        bool inMenu = InInventoryEtc();
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        Vector2 stick = ZInput.IsGamepadActive() && UnityEngine.InputSystem.Gamepad.current != null
            ? UnityEngine.InputSystem.Gamepad.current.leftStick.ReadValue() : Vector2.zero;
        move.x += stick.x;
        move.z += stick.y;
        bool attack = !inMenu && (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"));
        bool attackDown = !inMenu && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"));
        bool secondary = !inMenu && (ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"));
        bool secondaryDown = !inMenu && (ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack"));
        bool block = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
        bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
        bool jump = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
        bool crouch = ZInput.GetButtonDown("Crouch") || ZInput.GetButtonDown("JoyCrouch");
        bool run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        bool autoRun = ZInput.GetButtonDown("AutoRun");
        bool dodge = ZInput.GetButtonDown("Dodge") || ZInput.GetButtonDown("JoyDodge");
        m_character.SetControls(move, attackDown, attack, secondaryDown, secondary, blockDown, block, jump, crouch, run, autoRun, dodge);
    }

    private void LateUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        // Raw mouse delta plus right stick goes straight to the player. Unlike the game, no mouse
        // sensitivity or invert setting is applied.
        Vector2 look = TakeInput() && !InInventoryEtc() ? ZInput.GetMouseDelta() + ZInput.GetJoyRightStick() : Vector2.zero;
        m_character.SetMouseLook(look);
    }

    /// <summary>False while a chat, console, text field or screen has the input.</summary>
    public bool TakeInput()
    {
        if (m_inputDelay > 0f) return false;
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
            && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.InTextInput();
    }

    /// <summary>True while a screen that stops attacking is open.</summary>
    public bool InInventoryEtc()
    {
        return InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible();
    }
}
