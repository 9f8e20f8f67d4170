/*
 * Runs RaldavexMap.AfterMinimap after every Minimap.Update, logging any exception as a warning
 * instead of letting it escape.
 */
using HarmonyLib;

namespace GalbeBex.UI
{
    [HarmonyPatch]
    internal static class RaldavexMapPatches
    {
        [HarmonyPatch(typeof(Minimap), "Update"), HarmonyPostfix]
        private static void After()
        {
            try { RaldavexMap.AfterMinimap(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Map UI: " + e.Message); }
        }
    }
}
