/*
 * Wraps FejdStartup.UpdateCamera with Harmony, so that RaldavexCreate.BeforeCamera runs before
 * each call and AfterCamera runs after it, each receiving the startup instance.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.UI
{
    [HarmonyPatch]
    internal static class RaldavexCreatePatches
    {
        [HarmonyPatch(typeof(FejdStartup), "UpdateCamera")]
        [HarmonyPrefix]
        private static void BeforeCamera(FejdStartup __instance) { RaldavexCreate.BeforeCamera(__instance); }

        [HarmonyPatch(typeof(FejdStartup), "UpdateCamera")]
        [HarmonyPostfix]
        private static void AfterCamera(FejdStartup __instance) { RaldavexCreate.AfterCamera(__instance); }
    }
}
