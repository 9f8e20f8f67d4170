/*
 * Exchanges installed BepInEx plugin lists between host and client when a connection opens, and
 * warns the client when they differ. On a new connection the server sends its encoded list over an
 * RPC and stops there. The client instead resets its state, records the connect time and registers
 * a handler that decodes the host's list and compares it with its own, filling Warning. The
 * ZNet.Update postfix then shows one centre message once a local player exists: either the
 * mismatch notice, or, after 20 seconds with no list, a notice that the host lacks the mod.
 * Dismiss clears Warning and stops the in-game check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using System.Text;

namespace GalbeBex.UI
{
    /// <summary>
    /// Compares the client's BepInEx plugin list against the server's on join. A host with mods the
    /// client lacks behaves differently there (missing assets, missed RPCs) and produces bug reports
    /// that are really prerequisite mismatches, so the client is warned on screen and the differences
    /// are written to the client's log.
    /// </summary>
    [HarmonyPatch]
    public static class ModCheck
    {
        /// <summary>
        /// The server's Invoke and the client's Register must use this same name, or the client
        /// never receives the list.
        /// </summary>
        const string R_Mods = "VO_Mods";
        /// <summary>
        /// A value of -1 means no check is pending, so ZNetUpdate does nothing until a client
        /// connection sets it.
        /// </summary>
        static float _connectedAt = -1f;
        /// <summary>
        /// Set once the host's list arrives, which lets ZNetUpdate tell "no list yet" apart from
        /// "list matched".
        /// </summary>
        static bool _got;
        static bool _toldInGame;
        public static string Warning;

        /// <summary>guid -> display name and version.</summary>
        static Dictionary<string, KeyValuePair<string, string>> Mine()
        {
            Dictionary<string, KeyValuePair<string, string>> d = new Dictionary<string, KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                BepInPlugin meta = kv.Value == null ? null : kv.Value.Metadata;
                if (meta == null)
                {
                    continue;
                }
                // Keyed by GUID, so a repeated GUID keeps the last entry; a missing version is
                // shown as "?".
                d[meta.GUID] = new KeyValuePair<string, string>(meta.GUID == "com.galbebex" ? "Ravenview" : meta.Name,
                    meta.Version == null ? "?" : meta.Version.ToString());
            }
            return d;
        }

        /// <summary>
        /// Writes one line per plugin as guid|name|version. Pipes are stripped from the GUID and
        /// name, and newlines from the name, so Decode's splits stay aligned; for example, GUID
        /// "a.b", name "My|Mod", version 1.2.0 becomes "a.b|MyMod|1.2.0".
        /// </summary>
        static string Encode(Dictionary<string, KeyValuePair<string, string>> d)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, KeyValuePair<string, string>> kv in d)
            {
                sb.Append(kv.Key.Replace("|", "")).Append('|').Append(kv.Value.Key.Replace("|", "")
                    .Replace("\n", "")).Append('|').Append(kv.Value.Value).Append('\n');
            }
            return sb.ToString();
        }

        static Dictionary<string, KeyValuePair<string, string>> Decode(string s)
        {
            Dictionary<string, KeyValuePair<string, string>> d = new Dictionary<string, KeyValuePair<string, string>>();
            // A null string gives an empty map. The empty piece after the final newline, lines
            // with fewer than three fields, and lines with an empty GUID are skipped; fields past
            // the third are ignored.
            foreach (string line in (s ?? "").Split('\n'))
            {
                string[] f = line.Split('|');
                if (f.Length >= 3 && f[0].Length > 0)
                {
                    d[f[0]] = new KeyValuePair<string, string>(f[1], f[2]);
                }
            }
            return d;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                if (peer == null || peer.m_rpc == null)
                {
                    return;
                }
                // The server only sends; it never compares lists.
                if (__instance.IsServer())
                {
                    peer.m_rpc.Invoke(R_Mods, Encode(Mine()));
                    return;
                }
                // Reset on every connection so that a previous session's result or message doesn't
                // carry over.
                _got = false;
                _toldInGame = false;
                _connectedAt = Time.time;
                Warning = null;
                peer.m_rpc.Register<string>(R_Mods, (rpc, list) => Compare(list));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mod check: " + e.Message);
            }
        }

        static void Compare(string list)
        {
            _got = true;
            Dictionary<string, KeyValuePair<string, string>> host = Decode(list);
            Dictionary<string, KeyValuePair<string, string>> mine = Mine();
            // Missing and extra are decided by GUID alone; differ only covers GUIDs on both sides
            // whose version strings differ. Display names never count as a difference.
            List<string> missing = host.Where(kv => !mine.ContainsKey(kv.Key))
                .Select(kv => kv.Value.Key + " " + kv.Value.Value).ToList();
            List<string> extra = mine.Where(kv => !host.ContainsKey(kv.Key))
                .Select(kv => kv.Value.Key + " " + kv.Value.Value).ToList();
            List<string> differ = new List<string>();
            foreach (KeyValuePair<string, KeyValuePair<string, string>> kv in host)
            {
                if (mine.TryGetValue(kv.Key, out KeyValuePair<string, string> v) && v.Value != kv.Value.Value)
                {
                    differ.Add(kv.Value.Key + " (host " + kv.Value.Value + ", you " + v.Value + ")");
                }
            }
            // On a full match Warning stays null, so ZNetUpdate shows nothing.
            if (missing.Count + extra.Count + differ.Count == 0)
            {
                Plugin.Log.LogInfo("Mod check: same mods as the host.");
                return;
            }
            StringBuilder sb = new StringBuilder();
            if (missing.Count > 0)
            {
                sb.Append("The host has, you don't: ").Append(string.Join(", ", missing.ToArray())).Append('\n');
            }
            if (extra.Count > 0)
            {
                sb.Append("You have, the host doesn't: ").Append(string.Join(", ", extra.ToArray())).Append('\n');
            }
            if (differ.Count > 0)
            {
                sb.Append("Different versions: ").Append(string.Join(", ", differ.ToArray())).Append('\n');
            }
            // The trim drops the newline left after the last section.
            Warning = sb.ToString().TrimEnd('\n');
            Plugin.Log.LogWarning("Mod check: your mods don't match the host's.\n" + Warning);
        }

        /// <summary>Shows the warning once the player is actually playing: a message shown while the
        /// loading screen is still up is gone.</summary>
        [HarmonyPatch(typeof(ZNet), "Update")]
        [HarmonyPostfix]
        static void ZNetUpdate(ZNet __instance)
        {
            // Skips on the server, when no check is pending, after a message has already been
            // shown, and while there is no local player or HUD, as happens during loading.
            if (__instance.IsServer() || _connectedAt < 0f || _toldInGame || Player.m_localPlayer == null ||
                MessageHud.instance == null)
            {
                return;
            }
            if (Warning != null)
            {
                _toldInGame = true;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "Your mods don't match the host's. Check BepInEx/LogOutput.log");
            }
            else if (!_got && Time.time - _connectedAt > 20f)
            {
                // Reached only when 20 seconds pass with no list; if a mismatching list arrives
                // after that, _toldInGame already stops a second message.
                _toldInGame = true;
                Plugin.Log.LogWarning("Mod check: the host didn't send a mod list; it isn't running Ravenview.");
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "The host isn't running Ravenview: levels, guilds and parties won't work here");
            }
        }

        public static void Dismiss()
        {
            Warning = null;
            // With _connectedAt back at -1, ZNetUpdate returns early until the next connection.
            _connectedAt = -1f;
        }
    }
}
