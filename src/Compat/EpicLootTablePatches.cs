using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using GalbeBex.Guilds;
using GalbeBex.Social;
using TMPro;

namespace GalbeBex.Compat
{
    /// <summary>
    /// Epic Loot compatibility: after every HUD update, their loot table is kept hidden
    /// where it would clash with ours.
    /// </summary>
    [HarmonyPatch]
    static class EpicLootTablePatches
    {
        /// <summary>
        /// Runs after every HUD late update. Any exception is swallowed, so a failure here never
        /// interrupts the HUD.
        /// </summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.LateUpdate))]
        [HarmonyPostfix]
        static void AfterHud() { try { EpicLootTable.HideTheirs(); } catch { } }
    }
}
