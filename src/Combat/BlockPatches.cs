/*
 * Harmony patches on Humanoid.BlockAttack that retune perfect-block timing and add a guard break
 * for players. The prefix saves the player's block timer in __state and rescales it against the
 * window from WindowFor. The postfix and the finalizer both write the saved value back, so the
 * rescale lasts only for that one call. NaN in __state means nothing was changed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat;

[HarmonyPatch]
internal static class BlockPatches
{
    static readonly AccessTools.FieldRef<Humanoid, float> F_blockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
    static readonly AccessTools.FieldRef<Player, float> F_stamina = AccessTools.FieldRefAccess<Player, float>("m_stamina");
    static readonly MethodInfo M_stagger = AccessTools.Method(typeof(Character), "Stagger", new[] { typeof(Vector3) });
    static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker =
        AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));

    const float VanillaWindow = 0.25f;

    /// <summary>
    /// Picks the parry window from the blocker. No blocker gives ParryWindow and a non-shield gives
    /// WeaponParryWindow. Shields are matched by name, with Tower checked before Buckler, so a name
    /// containing both counts as Tower.
    /// </summary>
    static float WindowFor(ItemDrop.ItemData blocker)
    {
        var rules = CombatRules.Current;
        if (blocker == null) return rules.ParryWindow;
        string prefab = blocker.m_dropPrefab != null ? blocker.m_dropPrefab.name : blocker.m_shared.m_name;
        string n = prefab ?? "";
        bool shield = blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        if (!shield) return rules.WeaponParryWindow;
        if (n.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0)
            return rules.TowerShieldsParry ? rules.ParryWindow : 0f;
        if (n.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0)
            return rules.BucklerParryWindow;
        return rules.ParryWindow;
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyPrefix]
    static void Before(Humanoid __instance, out float __state)
    {
        __state = float.NaN;
        if (!Combat.On || !(__instance is Player)) return;

        ref float timer = ref F_blockTimer(__instance);
        if (timer < 0f) return;                     // already outside the window — no perfect block
        __state = timer;
        float scale = WindowFor(CurrentBlocker(__instance)) * Abilities.Buff(__instance as Player, s => s.BuffParry);
        // A timer equal to scale maps onto VanillaWindow: with scale 0.5, a timer of 0.4 becomes
        // 0.4 × 0.25 / 0.5 = 0.2. A zero scale, such as a tower shield with TowerShieldsParry off,
        // pushes the timer to 9999, past any window.
        timer = scale <= 0f ? 9999f : timer * VanillaWindow / scale;
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyPostfix]
    static void After(Humanoid __instance, HitData __0, bool __result, float __state)
    {
        if (!float.IsNaN(__state)) F_blockTimer(__instance) = __state;
        if (!Combat.On || __result || __instance is not Player p || __0 == null || !CombatRules.Current.GuardBreak) return;

        // Guard break needs a failed block from the front while holding a blocker, with stamina at
        // or below zero. A player who is already staggering is skipped.
        if (CurrentBlocker(__instance) == null) return;
        if (Vector3.Dot(__0.m_dir, __instance.transform.forward) > 0f) return;   // not blocked
        if (F_stamina(p) > 0f) return;
        if (__instance.IsStaggering() || M_stagger == null) return;
        M_stagger.Invoke(__instance, new object[] { __0.m_dir });
    }

    // Restore the block timer even when BlockAttack throws.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyFinalizer]
    static void Restore(Humanoid __instance, float __state)
    {
        if (!float.IsNaN(__state)) F_blockTimer(__instance) = __state;
    }
}
