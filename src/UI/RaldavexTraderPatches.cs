/*
 * Harmony patches on the game's trader window that run RaldavexTrader.AfterStore after Show and
 * every Update, and can skip Update.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI
{
    [HarmonyPatch]
    internal static class RaldavexTraderPatches
    {
        /// <summary>
        /// Private StoreGui field, written through reflection.
        /// </summary>
        private static readonly FieldInfo F_hidden = AccessTools.Field(typeof(StoreGui), "m_hiddenFrames");

        /// <summary>
        /// Returning false skips the game's Update when BackFromMod reports true; any exception
        /// lets the original run.
        /// </summary>
        [HarmonyPatch(typeof(StoreGui), "Update"), HarmonyPrefix]
        private static bool Before() { try { return !RaldavexTrader.BackFromMod(); } catch { return true; } }

        // A finalizer at the lowest priority, so it runs after Show's own work.
        [HarmonyPatch(typeof(StoreGui), "Show"), HarmonyFinalizer, HarmonyPriority(Priority.Last)]
        private static void AfterShow(StoreGui __instance)
        {
            try
            {
                // Clears the hidden-frame counter when Show left the panel active.
                if (__instance != null && __instance.m_rootPanel != null && __instance.m_rootPanel.activeSelf) F_hidden.SetValue(__instance, 0);
                RaldavexTrader.AfterStore();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Trader UI: " + e.Message); }
        }

        [HarmonyPatch(typeof(StoreGui), "Update"), HarmonyPostfix]
        private static void After()
        {
            // Harmony runs this postfix even when the prefix skipped Update.
            try { RaldavexTrader.AfterStore(); }
            catch (Exception e) { Plugin.Log.LogWarning("Trader UI: " + e.Message); }
        }
    }
}
