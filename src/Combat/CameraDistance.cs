using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// A fixed camera distance, chosen in the config; the mouse wheel doesn't zoom.

namespace GalbeBex.Combat
{
    public enum CameraZoom { Close = 0, Medium = 1, Far = 2 }

    public static class CameraDistance
    {
        public static ConfigEntry<CameraZoom> Zoom;

        public static void Bind(ConfigFile c)
        {
            Zoom = c.Bind("Combat - Controls", "CameraDistance", CameraZoom.Medium,
                "How far the camera sits behind you (the mouse wheel doesn't zoom).");
        }

        public static float Distance(CameraZoom z)
        {
            // Any other value falls to Medium's 3.6.
            switch (z) { case CameraZoom.Far: return 5.5f; case CameraZoom.Close: return 2.2f; default: return 3.6f; }
        }
    }

    // The zoom sensitivity is zeroed while UpdateCamera runs and restored after
    // it, and the distance is then pinned to the configured one.
    [HarmonyPatch]
    internal static class CameraDistancePatches
    {
        static readonly AccessTools.FieldRef<GameCamera, float> F_distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera"), HarmonyPrefix]
        static void CamBefore(GameCamera __instance, out float __state)
        {
            // __state carries the player's setting to the postfix. Zeroing it stops wheel zoom for
            // this one update.
            __state = __instance.m_zoomSens;
            __instance.m_zoomSens = 0f;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera"), HarmonyPostfix]
        static void CamAfter(GameCamera __instance, float __state)
        {
            // Restored before any early return, so the setting is never left at zero.
            __instance.m_zoomSens = __state;

            Player p = Player.m_localPlayer;
            // Dead or not yet spawned: the camera distance isn't pinned.
            if (p == null || p.IsDead() || CameraDistance.Zoom == null) return;

            // Clamped to the camera's own minimum and maximum distance
            float keep = Mathf.Clamp(CameraDistance.Distance(CameraDistance.Zoom.Value), __instance.m_minDistance, __instance.m_maxDistance);
            // Example: with a maximum of 4, Far's 5.5 becomes 4.
            if (p.GetControlledShip() == null) F_distance(__instance) = keep; // left alone while steering a ship
        }
    }
}
