/*
 * Hooks the startup menu through Harmony: after each Update it runs RaldavexMain's update, and
 * while RaldavexMain is covering it blocks the menu's keyboard and gamepad input.
 */
using System;
using HarmonyLib;

namespace GalbeBex.UI
{
    [HarmonyPatch]
    static class RaldavexMainPatches
    {
        [HarmonyPatch(typeof(FejdStartup), "Update")]
        [HarmonyPostfix]
        static void AfterUpdate(FejdStartup __instance)
        {
            // Errors are logged, not rethrown, so they never break the menu's Update.
            try { RaldavexMain.AfterUpdate(__instance); } catch (Exception e) { Plugin.Log.LogWarning("Main menu UI: " + e.Message); }
        }

        [HarmonyPatch(typeof(FejdStartup), "UpdateKeyboard")]
        [HarmonyPrefix]
        static bool BeforeKeyboard() { try { return !RaldavexMain.Covering(); } catch { return true; } }

        [HarmonyPatch(typeof(FejdStartup), "UpdateGamepad")]
        [HarmonyPrefix]
        static bool BeforeGamepad() { try { return !RaldavexMain.Covering(); } catch { return true; } }
    }
}
