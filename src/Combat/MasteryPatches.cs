/*
 * Feeds weapon mastery from two game hooks: a console command that sets a level directly, and a
 * damage postfix that turns the local player's landed hits into XP for the weapon held at that
 * moment. Both hand off to Mastery, which loads and saves the player's data itself.
 */
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat;

[HarmonyPatch]
internal static class MasteryPatches
{
    static bool _commands;

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    [HarmonyPostfix]
    static void Commands()
    {
        // The postfix runs on every InitTerminal call; the flag registers the command only the
        // first time.
        if (_commands) return;
        _commands = true;

        new Terminal.ConsoleCommand("vo_mastery", "Set a weapon's mastery level: vo_mastery <sword|greatsword|axe|battleaxe|mace|sledge|knife|spear|atgeir|fists> <level>",
            args =>
            {
                // Weapon names match WeaponKind ignoring case; out-of-range levels are clamped by
                // AdminSetLevel, not rejected.
                if (args.Length < 3 || !System.Enum.TryParse(args[1], true, out WeaponKind k) || !int.TryParse(args[2], out int lv))
                { args.Context.AddString("Usage: vo_mastery <weapon> <level>"); return; }
                args.Context.AddString(Mastery.AdminSetLevel(Player.m_localPlayer, k, lv));
            }, true);
    }

    // XP: landed hits (throttled, capped per hit). Not on players or tamed creatures.
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPostfix]
    static void Hit(Character __instance, HitData __0)
    {
        try
        {
            Player local = Player.m_localPlayer;
            if (!Combat.On || !CombatRules.Current.Abilities || __0 == null || local == null || __0.GetAttacker() != local) return;   // mastery is the ability layer
            if (__instance is Player || __instance.IsTamed() || __instance.IsDead()) return;
            // One timestamp covers all targets, so hits closer than 0.12 s apart earn nothing,
            // even on different creatures.
            if (Time.time - _lastAt < 0.12f) return;
            _lastAt = Time.time;
            // Example: 60 damage with MasteryXp 1 gives 12 XP; 200 damage gives 40, capped to 25;
            // tiny hits still give 1.
            int xp = Mathf.Clamp(Mathf.RoundToInt(__0.GetTotalDamage() * 0.2f * CombatRules.Current.MasteryXp), 1, 25);
            Mastery.AddXp(local, Movesets.KindOf(local.GetCurrentWeapon()), xp);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Combat: mastery XP: " + e.Message); }
    }

    static float _lastAt;
}
