/*
 * Prefix patches on Character for hit-stop and backstab damage. HitStop scales a player's
 * freeze-frame duration by the rule for their weight. Flank multiplies melee damage from a player
 * when the hit lands in the target's back arc, only on the instance that owns the target's net
 * view.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat;

[HarmonyPatch]
internal static class FeelPatches
{
    static readonly AccessTools.FieldRef<Character, ZNetView> F_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

    [HarmonyPatch(typeof(Character), "FreezeFrame")]
    [HarmonyPrefix]
    static void HitStop(Character __instance, ref float __0)
    {
        if (!Combat.On || __instance is not Player) return;
        Weight kg = Combat.WeightOf(__instance);
        __0 *= CombatRules.Current.HitStop(kg);
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPrefix]
    static void Flank(Character __instance, HitData __1)
    {
        try
        {
            if (!Combat.On || __1 == null || __1.m_ranged) return;
            if (__1.GetAttacker() is not Player) return;

            ZNetView nview = F_nview(__instance);
            if (nview == null || !nview.IsOwner() || __instance.IsDead()) return;

            var rules = CombatRules.Current;
            // Both directions are flattened, so height makes no difference. A near-vertical hit
            // has no horizontal part and is skipped.
            Vector3 hit = __1.m_dir;  hit.y = 0f;
            Vector3 face = __instance.transform.forward; face.y = 0f;
            if (hit.sqrMagnitude < 0.0001f) return;

            // m_dir points from attacker to target, so facing along the hit is turning the back.
            float cos = Vector3.Dot(face.normalized, hit.normalized);
            // With FlankArc 90 the threshold is cos 45° ≈ 0.707, so the hit direction must lie
            // within 45° of the target's facing.
            float backArc = Mathf.Cos(rules.FlankArc * 0.5f * Mathf.Deg2Rad);   // target faces away from the attacker
            if (cos < backArc) return;   // attacker is not behind the target

            bool pvp = __instance is Player;
            __1.m_damage.Modify(pvp ? rules.FlankDamagePvP : rules.FlankDamage);
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so the damage RPC still runs unmodified.
            Plugin.Log.LogWarning("Combat: flank: " + e.Message);
        }
    }
}
