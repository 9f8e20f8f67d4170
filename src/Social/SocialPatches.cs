/*
 * Connects the game to the social system. It reports the local player's PvP deaths, stops the
 * social server when ZNet is destroyed and saves it after each world save, and drops damage
 * between two members of the local party. It also registers party chat, direct message and debug
 * console commands, and mirrors chat-window lines into the chat overlay. Messages go out through
 * SocialClient.Send with an operation code and a writer callback.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Social;

[HarmonyPatch]
internal static class SocialPatches
{
    static bool _commands;

    // A player death caused by another player is reported to the server.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    [HarmonyPostfix]
    static void Died(Player __instance)
    {
        try
        {
            // Only the dying player's own client reports, and only once health is really gone.
            if (__instance != Player.m_localPlayer || __instance.GetHealth() > 0f) return;
            // The last hit names the killer; hits from non-players and self-kills send nothing.
            HitData hit = F_lastHit(__instance);
            Player killer = hit != null ? hit.GetAttacker() as Player : null;
            if (killer == null || killer == __instance) return;
            long kid = killer.GetPlayerID();
            SocialClient.Send(SOp.PvpDeath, w => w.Write(kid));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Social: PvP death report: " + e.Message); }
    }

    // State is saved with the world.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    [HarmonyPrefix]
    static void ZNetDestroy()
    {
        SocialServer.Stop();
    }

    [HarmonyPatch(typeof(ZNet), "Save")]
    [HarmonyPostfix]
    static void ZNetSave()
    {
        if (SocialServer.Instance == null) return;
        // A failed save is logged as an error instead of escaping into ZNet's own save.
        try { SocialServer.Instance.Save(); }
        catch (Exception e) { Plugin.Log.LogError("Social save failed: " + e.Message); }
    }

    // No friendly fire between party members.
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPrefix]
    static bool NoFriendlyFire(Character __instance, HitData hit)
    {
        // Returning false skips the original Damage. So a hit is dropped only when two different
        // players are both in the local client's party view; without a party, damage always goes
        // through.
        if (hit == null) return true;
        Player attacker = hit.GetAttacker() as Player;
        Player victim = __instance as Player;
        if (attacker == null || victim == null || attacker == victim || SocialClient.Party == null) return true;
        return !SocialClient.Party.Has(attacker.GetPlayerID()) ||
               !SocialClient.Party.Has(victim.GetPlayerID());
    }

    // /p /dm and /vo_social.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    [HarmonyPostfix]
    static void Commands()
    {
        if (_commands) return;
        _commands = true;

        new Terminal.ConsoleCommand("p", "Party chat: /p <message>", args =>
        {
            // Words after the command are rejoined with single spaces, so the original spacing is
            // lost.
            string text = args.Args.Length > 1
                ? string.Join(" ", args.Args, 1, args.Args.Length - 1) : "";
            if (text.Trim().Length == 0) { args.Context.AddString("Usage: /p <message>"); return; }
            if (SocialClient.Party == null) { SocialClient.Toast("You are not in a party.", true); return; }
            SocialClient.Send(SOp.PartyChat, p => p.Write(text));
        });

        new Terminal.ConsoleCommand("dm", "Private message: /dm <player> <message>", args =>
        {
            if (args.Args.Length < 3) { args.Context.AddString("Usage: /dm <player> <message>"); return; }
            string who = args.Args[1];
            // Lookup order: exact online name, then online name prefix, then a conversation
            // partner's name prefix. The last step allows messaging someone offline, e.g. "/dm ali
            // hi" reaching Alice through an old conversation.
            OnlineEntry target = SocialClient.Online.FirstOrDefault(o =>
                string.Equals(o.Name, who, StringComparison.OrdinalIgnoreCase));
            if (target == null)
                target = SocialClient.Online.FirstOrDefault(o =>
                    o.Name.StartsWith(who, StringComparison.OrdinalIgnoreCase));
            long pid = target != null ? target.Pid : 0;
            // A pid of 0 means no match so far.
            if (pid == 0)
            {
                var conv = SocialClient.Conversations.FirstOrDefault(x =>
                    x.OtherName.StartsWith(who, StringComparison.OrdinalIgnoreCase));
                if (conv != null) pid = conv.Other;
            }
            if (pid == 0) { SocialClient.Toast("No player called " + who + ".", true); return; }
            string text = string.Join(" ", args.Args, 2, args.Args.Length - 2);
            SocialClient.Send(SOp.Dm, p => { p.Write(pid); p.Write(text); });
        });

        new Terminal.ConsoleCommand("vo_social", "Social system state (debug)", args =>
        {
            // Server state appears only where a server instance exists; the client summary always
            // follows.
            if (SocialServer.Instance != null) args.Context.AddString(SocialServer.Instance.Debug());
            PartyView party = SocialClient.Party;
            args.Context.AddString("Client: " +
                (SocialClient.HasState ? "synced" : "no state") + ", " +
                SocialClient.Online.Count + " online, party " +
                (party == null ? "none" : "#" + party.Id + " (" + party.Members.Count + ")") + ", " +
                SocialClient.Invites.Count + " invite(s), " +
                SocialClient.Conversations.Count + " conversation(s), " +
                SocialClient.Unread + " unread.");
        });
    }

    // World events, shouts and whispers show up in the chat stream. Every chat line reaches this
    // overload with the name it is shown under, a guild member's [TAG] included.
    [HarmonyPatch(typeof(Terminal), "AddString",
        new[] { typeof(string), typeof(string), typeof(Talker.Type), typeof(bool) })]
    [HarmonyPostfix]
    static void WorldLine(Terminal __instance, string user, string text, Talker.Type type)
    {
        // Lines are mirrored only for the chat window, not the console.
        if (!(__instance is Chat)) return;
        // An empty user means a line with no speaker prefix. Shouts and whispers get their own
        // colour and wording, and anything else shows as "name:".
        string tag = string.IsNullOrEmpty(user) ? "" :
            type == Talker.Type.Shout ? "<color=#e3b47a>" + user + "</color> shouts: " :
            type == Talker.Type.Whisper ? "<color=#9d917e>" + user + " whispers:</color> " :
            "<color=#d8cebd>" + user + ":</color> ";
        ChatOverlay.Add(tag + text, ChatOverlay.Kind.World);
    }

    /// <summary>
    /// Reads the private m_lastHit field, used by Died to find the killer.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, HitData> F_lastHit =
        AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
}
