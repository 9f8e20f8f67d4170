using System;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat
{
    // Three behaviours: a shared attack cost scaled by weapon weight; a
    // stamina pool that is allowed to dip below zero down to a floor, so an
    // attack lands even when the bar cannot cover it; and a changed refill
    // while guarding.
    //
    // The debt allowance goes through the native channel: RPC_UseStamina and
    // HaveStamina read the same floor, on the field the base class keeps
    // private.
    [HarmonyPatch]
    internal static class StaminaPatches
    {
        private static readonly AccessTools.FieldRef<Player, float> F_stamina =
            AccessTools.FieldRefAccess<Player, float>("m_stamina");
        private static readonly AccessTools.FieldRef<Player, float> F_regenTimer =
            AccessTools.FieldRefAccess<Player, float>("m_staminaRegenTimer");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> F_attacker =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> F_weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        // Debt is refused while swimming.
        private static bool DebtAllowed(Player p)
        {
            return !p.IsSwimming();
        }

        [HarmonyPatch(typeof(Player), "RPC_UseStamina"), HarmonyPrefix]
        private static bool Use(Player __instance, float __1)
        {
            // A zero cost, Combat being off, or swimming leaves the base method to run.
            if (!Combat.On || __1 == 0f || !DebtAllowed(__instance)) return true;
            ref float s = ref F_stamina(__instance);
            // Min(0, floor) keeps a positive floor from raising the bar. With floor -20, stamina 5
            // and cost 30 the result is -20, not -25; a floor of 10 acts as 0.
            s = Mathf.Max(Mathf.Min(0f, CombatRules.Current.StaminaDebtFloor), s - __1);
            // Every use restarts the regen delay.
            F_regenTimer(__instance) = __instance.m_staminaRegenDelay;
            return false;
        }

        [HarmonyPatch(typeof(Player), "HaveStamina"), HarmonyPostfix]
        private static void Have(Player __instance, float __0, ref bool __result)
        {
            if (!Combat.On || __instance != Player.m_localPlayer || !DebtAllowed(__instance)) return;
            float floor = CombatRules.Current.StaminaDebtFloor;
            // A floor of zero or above leaves the base answer alone.
            if (floor >= 0f) return;
            float s = F_stamina(__instance);
            // An empty or indebted bar is refused: debt is only reached from
            // a positive bar, and never past the floor.
            __result = s > 0f && s - __0 >= floor;
        }

        // SetMaxStamina clamps the bar; keep an existing debt through it.
        [HarmonyPatch(typeof(Player), "SetMaxStamina"), HarmonyPrefix]
        private static void MaxBefore(Player __instance, out float __state)
        {
            __state = F_stamina(__instance);
        }

        [HarmonyPatch(typeof(Player), "SetMaxStamina"), HarmonyPostfix]
        private static void MaxAfter(Player __instance, float __state)
        {
            if (Combat.On && __state < 0f && DebtAllowed(__instance))
                F_stamina(__instance) = Mathf.Max(Mathf.Min(0f, CombatRules.Current.StaminaDebtFloor), __state);
        }

        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) }), HarmonyPrefix]
        private static void StatsBefore(Player __instance, out float __state)
        {
            __state = F_stamina(__instance);
            // The configured delay is written onto the player on every stats tick, so Use restarts
            // regen with it.
            if (Combat.On) __instance.m_staminaRegenDelay = CombatRules.Current.StaminaRegenDelay;
        }

        // After vanilla UpdateStats: debt is wiped when it is not allowed,
        // regen is undone while airborne unless the rules allow it, and the
        // regen gained while blocking is rescaled by the block factor.
        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) }), HarmonyPostfix]
        private static void StatsAfter(Player __instance, float __state)
        {
            if (!Combat.On) return;
            ref float s = ref F_stamina(__instance);
            if (s < 0f && !DebtAllowed(__instance)) s = 0f;
            float gained = s - __state;
            if (gained <= 0f) return;
            var rules = CombatRules.Current;
            if (!rules.RegenAirborne && !__instance.IsOnGround() && !__instance.IsSwimming())
            {
                s = __state;
                return;
            }
            // The gain is scaled by BlockRegenFactor / 0.8: 8 gained with a factor of 1.2 becomes
            // 12.
            if (__instance.IsBlocking()) s = __state + gained * rules.BlockRegenFactor / 0.8f;
        }

        [HarmonyPatch(typeof(Attack), "GetAttackStamina"), HarmonyPostfix]
        private static void AttackCost(Attack __instance, ref float __result)
        {
            var attacker = F_attacker(__instance) as Player;
            if (!Combat.On || attacker == null) return;
            // Weight scaling applies to every player's attacks; the passive and the buff apply
            // only to the local player's.
            __result *= CombatRules.Current.AttackCost(Combat.WeightOf(F_weapon(__instance)));
            if (attacker == Player.m_localPlayer)
                __result *= (1f - Mastery.PassiveFor(attacker, "endurance"))
                    * Abilities.Buff(attacker, s => s.BuffStamina);
        }

        [HarmonyPatch(typeof(Player), "GetDodgeStaminaUse"), HarmonyPostfix]
        private static void DodgeCost(Player __instance, ref float __result)
        {
            if (!Combat.On) return;
            var rules = CombatRules.Current;
            // The backstep factor multiplies on top of the general dodge factor.
            __result *= rules.DodgeCost * (ActionPatches.IsBackstep(__instance) ? rules.BackstepCost : 1f);
        }
    }
}
