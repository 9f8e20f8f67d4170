/*
 * Client-side tweaks driven by config: one class holds three Harmony patches that suppress the
 * arrival chat line, replace the intro cinematic coroutine, and turn on the console after it
 * wakes. Bind must run before these patches fire. Each patch checks its entry for null and falls
 * back to the game's own behavior when the entry is unbound or switched off.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex
{
    /// <summary>Skip the intro cinematic, and enable the developer console.</summary>
    [HarmonyPatch]
    public static class Tweaks
    {
        public static ConfigEntry<bool> SkipIntro, DevConsole, AnnounceArrival;

        public static void Bind(ConfigFile c)
        {
            SkipIntro = c.Bind("0. Client", "SkipIntroCinematic", true, "Skip the intro cinematic when the game starts.");
            DevConsole = c.Bind("0. Client", "EnableDevConsole", false, "Turn on the F5 console for this session (like launching with -console). Takes effect at the next game start.");
            AnnounceArrival = c.Bind("0. Client", "AnnounceArrival", false, "Shout \"I have arrived!\" in world chat when you load into a world (the game's default).");
        }

        [HarmonyPatch(typeof(Chat), "SendText")]
        [HarmonyPrefix]
        static bool NoArrival(string __1)
        {
            // __1 is the second argument of SendText. The original runs whenever announcing is on,
            // the text is empty, or localization is not ready yet.
            if (AnnounceArrival == null || AnnounceArrival.Value || string.IsNullOrEmpty(__1) || Localization.instance == null) return true;
            // Compared against the localized string, so the arrival line is recognized in the
            // current language, and only an exact match is blocked.
            return __1 != Localization.instance.Localize("$text_player_arrived");
        }

        [HarmonyPatch(typeof(FejdStartup), "TryPlayIntroCinematic")]
        [HarmonyPrefix]
        static bool IntroCo(FejdStartup __instance, ref IEnumerator __result)
        {
            if (SkipIntro == null || !SkipIntro.Value) return true;
            // Callers receive Skip's iterator in place of the cinematic coroutine, and returning
            // false keeps the original from running.
            __result = Skip(__instance);
            return false;
        }

        [HarmonyPatch(typeof(Console), "Awake")]
        [HarmonyPostfix]
        static void ConsoleOn()
        {
            if (DevConsole == null || !DevConsole.Value) return;
            try
            {
                // Looked up by name at runtime. If the method is not found nothing happens, and
                // the instance is passed only when the method is not static.
                var m = AccessTools.Method(typeof(Console), "SetConsoleEnabledForThisSession");
                if (m != null) m.Invoke(m.IsStatic ? null : Console.instance, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("EnableDevConsole: " + e.Message); }
        }

        /// <summary>
        /// As an iterator, its body runs on the first MoveNext, when the caller starts the
        /// coroutine, not when IntroCo returns it. It finishes on that same step.
        /// </summary>
        static IEnumerator Skip(FejdStartup f)
        {
            try
            {
                // The private fields are read through Traverse. A null animator or menu is
                // skipped, and the menu is activated only if it is inactive.
                var anim = Traverse.Create(f).Field("m_menuAnimator").GetValue<Animator>();
                if (anim != null) anim.SetTrigger("FadeIn");
                var menu = Traverse.Create(f).Field("m_mainMenu").GetValue<GameObject>();
                if (menu != null && !menu.activeSelf) menu.SetActive(true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("SkipIntro: " + e.Message); }
            yield break;
        }
    }
}
