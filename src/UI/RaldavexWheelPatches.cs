using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Valheim.UI;

namespace GalbeBex.UI
{
    // While the ring holds the mouse, the clicks that pick from it must not also swing or block.
    [HarmonyPatch]
    internal static class RaldavexWheelPatches
    {
        /// <summary>
        /// Runs before SetControls. While the ring holds the mouse, the six flags after the first
        /// argument are forced false; the first argument is never touched.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPrefix]
        private static void Controls(ref bool __1, ref bool __2, ref bool __3,
                                     ref bool __4, ref bool __5, ref bool __6)
        {
            if (!RaldavexWheel.HoldsMouse) return;
            __1 = __2 = __3 = __4 = __5 = __6 = false;
        }

        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        [HarmonyPrefix]
        private static void Look(ref Vector2 __0)
        {
            // While the ring is open the game gets a zero look delta, so the camera stays still.
            if (RaldavexWheel.IsOpen) __0 = Vector2.zero;
        }

        // While a choice is being made, releasing the remove or hide button belongs to the ring,
        // so hide it from the game.
        [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
        [HarmonyPostfix]
        private static void NoRemoveOnRelease(string __0, ref bool __result)
        {
            // Only a true result is turned false, and only for these two buttons while choosing; a
            // false result is never turned true.
            if (__result && (__0 == "JoyRemove" || __0 == "JoyHide") && RaldavexWheel.Choosing) __result = false;
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonDown", typeof(string))]
        [HarmonyPostfix]
        private static void NoPlaceWhileOpen(string __0, ref bool __result)
        {
            // Only the place button's press is swallowed; every other button still reaches the
            // game.
            if (__result && __0 == "JoyPlace" && RaldavexWheel.IsOpen) __result = false;
        }

        // No hotbar use while the ring is open.
        [HarmonyPatch(typeof(Player), "UseHotbarItem")]
        [HarmonyPrefix]
        private static bool Hotbar() { return !RaldavexWheel.IsOpen; }

        // The game's own radial stays shut while ours is open or its key is held.
        [HarmonyPatch(typeof(Player), "CheckKeyboardRadialPressed")]
        [HarmonyPrefix]
        private static bool VanillaRadial(ref bool __result)
        {
            // With the ring disabled, the game's own code runs unchanged.
            if (!RaldavexWheel.Enabled) return true;
            var k = Keyboard.current;
            if (RaldavexWheel.IsOpen || (k != null && RaldavexWheel.WheelKey != Key.None && k[RaldavexWheel.WheelKey].isPressed))
            { __result = false; return false; }
            return true;
        }

        // On a gamepad the game's radial is replaced by ours.
        [HarmonyPatch(typeof(RadialBase), "Open", typeof(IRadialConfig), typeof(IRadialConfig))]
        [HarmonyPrefix]
        private static bool VanillaRadialOpen()
        {
            if (!RaldavexWheel.Enabled) return true;
            var k = Keyboard.current;
            if (RaldavexWheel.IsOpen || (k != null && RaldavexWheel.WheelKey != Key.None && k[RaldavexWheel.WheelKey].isPressed))
                return false;
            // On a gamepad our ring opens in its place, and the game's Open is skipped.
            if (ZInput.IsGamepadActive()) { RaldavexWheel.OpenFromPad(); return false; }
            return true;
        }

        // While the ring is open, Escape closes the ring instead of reaching the menu,
        // so a second Escape is needed to open the pause menu.
        [HarmonyPatch(typeof(Menu), "Update")]
        [HarmonyPrefix]
        private static bool MenuUpdate()
        {
            if (!RaldavexWheel.IsOpen) return true;
            var k = Keyboard.current;
            // Only a press made this frame counts, and Menu.Update is skipped for that frame only.
            if (k != null && k.escapeKey.wasPressedThisFrame) { RaldavexWheel.Close(false); return false; }
            return true;
        }
    }
}
