using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat
{
    // Where a swing is in its animation, for anything reading the Combat state
    // each tick. Valheim keeps this internally too but exposes no reader, so
    // the state carries its own copy instead of reaching into the base class.
    [HarmonyPatch]
    internal static class AttackTimeline
    {
        [HarmonyPatch(typeof(Humanoid), "StartAttack"), HarmonyPostfix]
        private static void Start(Humanoid __instance, bool __result)
        {
            // This runs for every humanoid. A refused start leaves the previous timeline in place.
            if (!__result) return;
            var st = Combat.State(__instance);
            st.AttackStart = Time.time;
            // -1 means the trigger has not fired yet for this swing.
            st.HitAt = -1f;
        }

        // The moment the attack trigger fires.
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger"), HarmonyPostfix]
        private static void Hit(Humanoid __instance)
        {
            Combat.State(__instance).HitAt = Time.time;
        }
    }
}
