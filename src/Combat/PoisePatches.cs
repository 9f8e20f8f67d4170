using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat
{
    // Poise is its own read: the stagger threshold is scaled by the poise
    // multiplier, and the stagger drain replaces vanilla's with one that uses
    // the same multiplier and a configurable recovery rate.
    [HarmonyPatch]
    internal static class PoisePatches
    {
        [HarmonyPatch(typeof(Character), "GetStaggerTreshold"), HarmonyPostfix]
        private static void Threshold(Character __instance, ref float __result)
        {
            // For example, a threshold of 30 with a multiplier of 1.5 becomes 45.
            if (Combat.On) __result *= Combat.PoiseMultiplier(__instance);
        }

        [HarmonyPatch(typeof(Character), "UpdateStagger"), HarmonyPrefix]
        private static bool Drain(Character __instance, float __0)
        {
            if (!Combat.On) return true;
            // Non-players with no stagger factor skip the drain. A player with a zero factor
            // passes through but drains nothing.
            if (__instance.m_staggerDamageFactor <= 0f && !__instance.IsPlayer()) return false;
            // During the pause nothing drains, and the base drain is skipped as well.
            if (Time.time < Combat.State(__instance).PoisePauseUntil) return false;
            float max = __instance.GetMaxHealth() * __instance.m_staggerDamageFactor * Combat.PoiseMultiplier(__instance);
            ref float d = ref Combat.F_staggerDamage(__instance);
            // Each second drains a fifth of the scaled threshold times PoiseRecoverRate. Health
            // 100, factor 0.3, multiplier 1 and rate 1 give 6 per second, floored at 0.
            d = Mathf.Max(0f, d - max / 5f * CombatRules.Current.PoiseRecoverRate * __0);
            return false;
        }

        // A blow that added stagger damage without staggering pauses the
        // refill.
        [HarmonyPatch(typeof(Character), "AddStaggerDamage"), HarmonyPostfix]
        private static void Added(Character __instance, bool __result)
        {
            if (Combat.On && !__result)
                Combat.State(__instance).PoisePauseUntil = Time.time + CombatRules.Current.PoiseRecoverDelay;
        }
    }
}
