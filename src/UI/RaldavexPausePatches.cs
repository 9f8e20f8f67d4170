/*
 * Hooks the pause menu and settings screen into RaldavexPause, logging or falling back when an
 * error occurs.
 */
using System;

namespace GalbeBex.UI
{
    [HarmonyLib.HarmonyPatch]
    internal static class RaldavexPausePatches
    {
        [HarmonyLib.HarmonyPatch(typeof(Menu), "Update"), HarmonyLib.HarmonyPostfix]
        private static void AfterMenu()
        {
            try { RaldavexPause.AfterMenuUpdate(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Pause UI: " + ex.Message); }
        }

        /// <summary>
        /// Returning false from this prefix skips Settings.Update; on an exception it returns true
        /// so the vanilla update runs.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Settings), "Update"), HarmonyLib.HarmonyPrefix]
        private static bool BeforeSettings()
        {
            try { return RaldavexPause.RunVanillaSettingsUpdate(); }
            catch { return true; }
        }
    }
}
