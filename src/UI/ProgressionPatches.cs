/*
 * Harmony hooks that forward game events to Progression. Profile loads mark the player loaded, and
 * skill level-ups report the new level. Each skill raise is bracketed: the prefix records the
 * skill's level percentage and floored level before the raise, and the postfix hands those, with
 * the owning player, to Progression.OnRaise.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.UI
{
    [HarmonyPatch]
    internal static class ProgressionPatches
    {
        [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData"), HarmonyPostfix]
        private static void Loaded(Player __0) =>
            Progression.MarkLoaded(__0);

        [HarmonyPatch(typeof(Player), "OnSkillLevelup"), HarmonyPostfix]
        private static void Levelup(Player __instance, Skills.SkillType __0, float __1)
        {
            // The level is floored, so 12.7 becomes 12. Errors are only logged, so the game's
            // level-up still completes.
            try { Progression.OnNaturalLevel(__instance, __0, Mathf.FloorToInt(__1)); }
            catch (Exception e) { Plugin.Log.LogWarning("Progression: " + e.Message); }
        }

        /// <summary>
        /// Built once, this reads the owning Player out of a Skills instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Player> F_player =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");

        [HarmonyPatch(typeof(Skills), "RaiseSkill"), HarmonyPrefix]
        private static void BeforeRaise(Skills __instance, Skills.SkillType __0, out float[] __state)
        {
            // The out parameter must be set before the try. Null tells AfterRaise to skip.
            __state = null;
            try
            {
                var s = Progression.SkillOf(__instance, __0);
                // Index 0 is the percentage and index 1 is the floored level, which AfterRaise
                // reads in that order.
                if (s != null) __state = new[] { s.GetLevelPercentage(), Mathf.Floor(s.m_level) };
            }
            catch { /* ignore */ }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill"), HarmonyPostfix]
        private static void AfterRaise(Skills __instance, Skills.SkillType __0, float[] __state)
        {
            if (__state == null) return;
            try { Progression.OnRaise(F_player(__instance), __0, __state[0], (int)__state[1]); }
            catch { /* ignore */ }
        }
    }
}
