/*
 * Hooks game methods with Harmony to feed quest progress to Quests: skill raises, item pickups and
 * a per-frame tick for the local player. Dropped items get a ZDO flag so picking them back up does
 * not count. The pickup prefix captures prefab and stack size, and the postfix reports them only
 * if the pickup succeeded. Errors are swallowed, except in Update, which logs them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI
{
    [HarmonyPatch]
    internal static class QuestPatches
    {
        /// <summary>
        /// Reads the private m_player field to find which player raised the skill.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Player> F_player =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");

        /// <summary>
        /// While true, skill raises are not passed to Quests.
        /// </summary>
        internal static bool _giving;

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        [HarmonyPostfix]
        private static void Raise(Skills __instance, Skills.SkillType __0, float __1)
        {
            try
            {
                if (_giving) return;
                Quests.OnSkillRaise(F_player(__instance), __0, __1);
            }
            catch { /* ignore */ }
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPrefix]
        private static void PickupPre(Humanoid __instance, GameObject __0, out KeyValuePair<string, int> __state)
        {
            // A null key means "report nothing"; it is set before the try because an out parameter
            // must be assigned on every path.
            __state = new KeyValuePair<string, int>(null, 0);
            try
            {
                if (__instance != Player.m_localPlayer || __0 == null) return;
                ItemDrop drop = __0.GetComponent<ItemDrop>();
                ZNetView nv = __0.GetComponent<ZNetView>();
                // Items flagged by Dropped are skipped, so dropping and re-picking an item gives
                // no progress.
                if (drop == null || (nv != null && nv.IsValid() && nv.GetZDO().GetBool("vo_dropped", false))) return;
                string prefab = Utils.GetPrefabName(__0);
                // Captured before Pickup runs, since only the postfix knows whether it succeeded.
                int stack = drop.m_itemData.m_stack;
                __state = new KeyValuePair<string, int>(prefab, stack);
            }
            catch { /* ignore */ }
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPostfix]
        private static void PickupPost(Humanoid __instance, bool __result, KeyValuePair<string, int> __state)
        {
            try
            {
                if (__result && __state.Key != null)
                    Quests.OnPickup(__instance as Player, __state.Key, __state.Value);
            }
            catch { /* ignore */ }
        }

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        [HarmonyPostfix]
        private static void Dropped(ItemDrop __result)
        {
            try
            {
                ZNetView nv = __result != null ? __result.GetComponent<ZNetView>() : null;
                // Only the ZDO owner writes the flag.
                if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set("vo_dropped", true);
            }
            catch { /* ignore */ }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Update(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { Quests.Tick(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Quests: " + e.Message); }
        }
    }
}
