using System;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat
{
    // Three body changes, each one small: input buffering capped to a set
    // length; dodge as a safe exit from an attack's recovery; and a backstep
    // with its own dodge cost.
    [HarmonyPatch]
    internal static class ActionPatches
    {
        private static readonly AccessTools.FieldRef<Player, float> F_qAttack =
            AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
        private static readonly AccessTools.FieldRef<Player, float> F_qSecond =
            AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
        private static readonly AccessTools.FieldRef<Player, float> F_qDodge =
            AccessTools.FieldRefAccess<Player, float>("m_queuedDodgeTimer");
        private static readonly AccessTools.FieldRef<Player, Vector3> F_qDodgeDir =
            AccessTools.FieldRefAccess<Player, Vector3>("m_queuedDodgeDir");
        private static readonly AccessTools.FieldRef<Player, bool> F_dodgeInvincible =
            AccessTools.FieldRefAccess<Player, bool>("m_dodgeInvincible");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> F_currentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Character, bool> F_blockInput =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        private static readonly AccessTools.FieldRef<Character, Animator> F_animator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>
        /// A backstep is a queued dodge aimed within about 18 degrees of directly behind the look
        /// direction (cos 0.95), with move input under 0.1 in length.
        /// </summary>
        internal static bool IsBackstep(Player p)
        {
            Vector3 dir = F_qDodgeDir(p);
            return dir.sqrMagnitude > 0.01f && Vector3.Dot(dir.normalized, -p.GetLookDir()) > 0.95f
                && p.GetMoveDir().sqrMagnitude < 0.01f;
        }

        // Cap the queued attack timers at the configured buffer length, so a
        // press made early is held only that long.
        [HarmonyPatch(typeof(Player), "PlayerAttackInput"), HarmonyPostfix]
        private static void Buffer(Player __instance)
        {
            if (!Combat.On) return;
            float keep = CombatRules.Current.InputBuffer;
            // The timers are only ever lowered; a shorter queue already set is kept.
            if (F_qAttack(__instance) > keep) F_qAttack(__instance) = keep;
            if (F_qSecond(__instance) > keep) F_qSecond(__instance) = keep;
        }

        [HarmonyPatch(typeof(Player), "Dodge"), HarmonyPostfix]
        private static void DodgeBuffer(Player __instance)
        {
            if (!Combat.On) return;
            float keep = CombatRules.Current.InputBuffer;
            if (F_qDodge(__instance) > keep) F_qDodge(__instance) = keep;
        }

        // CancelScope lets the dodge look as if the player is not attacking
        // for the instant UpdateDodge needs, when a dodge is queued during an
        // attack's recovery.
        [HarmonyPatch(typeof(Player), "UpdateDodge"), HarmonyPrefix]
        private static void DodgeBefore(Player __instance)
        {
            var st = Combat.State(__instance);
            // The flag is reset at the start of every call, whether or not Combat is on.
            st.CancelScope = false;
            if (!Combat.On || !CombatRules.Current.DodgeCancelsRecovery || F_qDodge(__instance) <= 0f) return;
            if (Combat.InRecovery(__instance)) st.CancelScope = true;
        }

        [HarmonyPatch(typeof(Player), "UpdateDodge"), HarmonyPostfix]
        private static void DodgeAfter(Player __instance)
        {
            var st = Combat.State(__instance);
            if (!st.CancelScope) return;
            st.CancelScope = false;
            // The queued dodge was consumed and invincibility is up: the roll
            // started, so stop the attack it cut short.
            if (F_qDodge(__instance) <= 0f && F_dodgeInvincible(__instance))
            {
                var attack = F_currentAttack(__instance);
                if (attack != null) attack.Stop();
                // -1 marks that no swing is in progress.
                st.AttackStart = -1f;
                if (Combat.DebugOverlay != null && Combat.DebugOverlay.Value)
                    Plugin.Log.LogInfo("Combat: a dodge cut an attack's follow-through.");
            }
        }

        [HarmonyPatch(typeof(Player), "InAttack"), HarmonyPrefix]
        private static bool InAttack(Player __instance, ref bool __result)
        {
            // InAttack reports false for this player only while CancelScope is set, and for every
            // caller during that time.
            if (!Combat.State(__instance).CancelScope) return true;
            __result = false;
            return false;
        }

        // Holding block during an attack's recovery raises the animation
        // speed to at least the recovery speed.
        [HarmonyPatch(typeof(Player), "FixedUpdate"), HarmonyPostfix]
        private static void FastRecovery(Player __instance)
        {
            if (!Combat.On || __instance != Player.m_localPlayer) return;
            var rules = CombatRules.Current;
            if (!rules.BlockSpeedsRecovery || !F_blockInput(__instance) || !Combat.InRecovery(__instance)) return;
            var anim = F_animator(__instance);
            // The speed is only raised; an animation already faster is left as it is.
            if (anim != null && anim.speed < rules.RecoverySpeed) anim.speed = rules.RecoverySpeed;
        }
    }
}
