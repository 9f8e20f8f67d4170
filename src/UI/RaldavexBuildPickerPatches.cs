using HarmonyLib;
using UnityEngine.InputSystem;

namespace GalbeBex.UI;

/// <summary>
/// Build-mode tools: the custom piece menu (when enabled), recording of placed pieces
/// and a pick-the-piece-you're-looking-at ability.
/// </summary>
[HarmonyPatch]
internal static class RaldavexBuildPickerPatches
{
    /// <summary>
    /// Build mode uses its own input (Player.UpdateBuildGuiInput) and opens the vanilla piece
    /// menu directly — it never calls Hud.TogglePieceSelection. So the custom menu has to be
    /// opened here, when the build-menu key/stick button goes down while in place mode.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateBuildGuiInput))]
    [HarmonyPrefix]
    static bool BuildMenuButton(Player __instance)
    {
        if (!RaldavexBuildPicker.Enabled || __instance != Player.m_localPlayer) return true;
        if (Hud.IsPieceSelectionVisible() || RaldavexBuildPicker.Holding) return true;
        var button = ZInput.IsGamepadActive() ? "JoyBuildMenu" : "BuildMenu";
        // During input delay or an open radial menu, vanilla handles the button.
        if (!ZInput.GetButtonDown(button) || PlayerController.HasInputDelay || Hud.InRadial()) return true;
        RaldavexBuildPicker.Open();
        return false;    // keep the vanilla build menu closed; ours is showing
    }

    /// <summary>Every successful placement by the local player is recorded.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    [HarmonyPostfix]
    static void Placed(Player __instance, Piece __0, bool __result)
    {
        if (__result && __instance == Player.m_localPlayer)
        {
            // Failures are swallowed because the piece is already placed and recording must never
            // disturb the game.
            try { RaldavexBuildPicker.NoteRecent(__instance, __0); }
            catch { }
        }
    }

    /// <summary>
    /// The "copy what I'm looking at" one-shot, in build mode only.
    /// Stays clear of open menus, dialogs and anything else that owns the keyboard.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [HarmonyPostfix]
    static void PickKey(Player __instance)
    {
        // Key.None or an unbound setting switches the pick key off.
        if (__instance != Player.m_localPlayer || RaldavexBuildPicker.PickKey == null ||
            RaldavexBuildPicker.PickKey.Value == Key.None) return;
        var kb = Keyboard.current;
        // Keyboard.current is null with no keyboard; wasPressedThisFrame fires once per press, not
        // while held.
        if (kb == null || !kb[RaldavexBuildPicker.PickKey.Value].wasPressedThisFrame) return;
        // && binds tighter than ||, so Chat.HasFocus is only called when a chat instance exists.
        if (!__instance.InPlaceMode() || __instance.IsDead() ||
            Guilds.WindowInputPatches.Blocking ||
            Hud.IsPieceSelectionVisible() || InventoryGui.IsVisible() || Menu.IsVisible() ||
            Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus() ||
            TextInput.IsVisible() || Minimap.IsOpen()) return;
        // Errors are logged instead of thrown so Player.Update postfixes keep running every frame.
        try { RaldavexBuildPicker.PickLooked(__instance); }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Pick piece: {ex.Message}"); }
    }
}
