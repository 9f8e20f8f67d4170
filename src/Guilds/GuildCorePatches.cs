/*
 * Hooks guild behaviour into the game through Harmony patches. The guild server is stopped as the
 * network object is destroyed and saved after each world save. Boss kills and console commands are
 * forwarded to the server as guild operations, and chat lines and player nameplates are rewritten
 * with the guild's tag and colour. The kill, chat and nameplate hooks check GuildConfig.Enabled
 * and the client's guild data before acting, and otherwise leave the game's own behaviour as it
 * is.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using Splatform;

namespace GalbeBex.Guilds
{
    [HarmonyPatch]
    internal static class GuildCorePatches
    {
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        static void ZNetDestroy()
        {
            // Runs as a prefix, so the guild server is stopped before the game's network object is
            // torn down.
            GuildServer.Stop();
        }

        [HarmonyPatch(typeof(ZNet), "Save")]
        [HarmonyPostfix]
        static void ZNetSave()
        {
            if (GuildServer.Instance != null)
            {
                // A failure is logged rather than thrown, so a guild error cannot break out of the
                // game's own save.
                try { GuildServer.Instance.Save(); }
                catch (Exception e) { Plugin.Log.LogError("Guild save failed: " + e.Message); }
            }
        }

        /// <summary>Boss kills are reported to the guild.</summary>
        [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
        [HarmonyPostfix]
        static void RegisterKill(string enemyName, int bossNumber, bool cheatsUsed)
        {
            // Only real boss kills count: a bossNumber of zero or less, a kill with cheats, or a
            // player without a guild sends nothing.
            if (!GuildConfig.Enabled || bossNumber <= 0 || cheatsUsed || GuildClient.Mine == null) return;
            // The package holds the enemy name first, then the boss number.
            GuildClient.Send(Op.BossKill, p => { p.Write(enemyName); p.Write(bossNumber); });
        }

        /// <summary>
        /// Set once the commands are registered, so a later InitTerminal call does not add them a
        /// second time.
        /// </summary>
        private static bool _commandsAdded;

        /// <summary>Guild chat and admin commands.</summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        static void AddCommands()
        {
            if (_commandsAdded) return;
            _commandsAdded = true;
            new Terminal.ConsoleCommand("g", "Guild chat: /g <message>",
                args =>
                {
                    if (!GuildConfig.Enabled) return;
                    // Args[0] is the command word, so the message is the rest joined by spaces: "g
                    // hello all" gives "hello all"; a bare "g" or only spaces prints the usage.
                    string msg = args.Args.Length > 1 ? string.Join(" ", args.Args, 1, args.Args.Length - 1) : "";
                    if (msg.Trim().Length == 0) { args.Context.AddString("Usage: /g <message>"); return; }
                    if (GuildClient.Mine == null) { Notify.Show(MsgKind.Error, "You are not in a guild."); return; }
                    GuildClient.Send(Op.Chat, p => p.Write(msg));
                });
            new Terminal.ConsoleCommand("guildadmin", "Guild admin: list | disband <TAG> | leader <TAG> <player> | kick <TAG> <player> | rename <TAG> <NEWTAG> <name>",
                args =>
                {
                    if (!GuildConfig.Enabled) return;
                    // The whole remainder goes to the server as one string, unparsed here; with no
                    // arguments it is "list".
                    var rest = args.Args.Length > 1 ? string.Join(" ", args.Args, 1, args.Args.Length - 1) : "list";
                    GuildClient.Send(Op.Admin, p => p.Write(rest));
                });
        }

        /// <summary>Guildmates' chat lines are coloured with their guild's colour and tag.</summary>
        [HarmonyPatch(typeof(Terminal), "AddString", new Type[] { typeof(PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
        [HarmonyPrefix]
        static bool ChatTag(Terminal __instance, PlatformUserID user, string text, Talker.Type type, bool timestamp)
        {
            // Returning true lets the game's AddString run unchanged; this also happens below when
            // the sender is not a known player or has no guild.
            if (!GuildConfig.Enabled || !GuildConfig.ShowChatTags.Value || !GuildClient.HasState) return true;
            if (!ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo p)) return true;
            var g = GuildClient.GuildOfName(p.m_name);
            if (g == null) return true;
            // Calls the overload that takes the name as a string, which this patch does not
            // target, so it does not re-enter; returning false then skips the original so no
            // second, untagged line appears.
            __instance.AddString("<color=#" + g.ColorHex + ">[" + g.Tag + "]</color> " + p.m_name, text, type, timestamp);
            return false;
        }

        // ----- Nameplate emblems -----

        private static FieldInfo _hudsField;
        /// <summary>
        /// Reflection handles into EnemyHud's private hud table and its HudData fields, looked up
        /// on the first Nameplates call and reused after.
        /// </summary>
        private static FieldInfo _hdChar;
        private static FieldInfo _hdName;
        private static FieldInfo _hdGui;

        /// <summary>
        /// One emblem Image per nameplate GUI object, so each plate has its icon created once and
        /// then only updated.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<GameObject, Image> _emblems
            = new System.Collections.Generic.Dictionary<GameObject, Image>();

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPostfix]
        static void Nameplates(EnemyHud __instance)
        {
            if (!GuildConfig.Enabled || !GuildConfig.ShowNameplateEmblems.Value || !GuildClient.HasState) return;
            if (_hudsField == null)
            {
                _hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
                Type hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
                _hdChar = AccessTools.Field(hudData, "m_character");
                _hdName = AccessTools.Field(hudData, "m_name");
                _hdGui = AccessTools.Field(hudData, "m_gui");
            }
            // m_huds maps characters to HudData; only entries whose character is a Player with
            // both a name text and a GUI object are handled.
            var dict = _hudsField.GetValue(__instance) as System.Collections.IDictionary;
            if (dict == null) return;
            foreach (var data in dict.Values)
            {
                var ch = _hdChar.GetValue(data) as Character;
                var player = ch as Player;
                if (player == null) continue;
                var name = _hdName.GetValue(data) as TMPro.TMP_Text;
                GameObject gui = _hdGui.GetValue(data) as GameObject;
                if (name == null || gui == null) continue;
                var guild = GuildClient.GuildOfPlayer(player.GetPlayerID());
                _emblems.TryGetValue(gui, out var item);
                // A player without a guild keeps the game's name text, and any earlier emblem is
                // hidden, not destroyed, so it can be reused.
                if (guild == null)
                {
                    if (item != null) item.enabled = false;
                    continue;
                }
                // The name becomes two lines: the guild name at 75% size, then the tag and player
                // name, both in the guild colour.
                name.text = "<size=75%><color=#" + guild.ColorHex + ">" + Util.Esc(guild.Name)
                          + "</color></size>\n<color=#" + guild.ColorHex + ">[" + guild.Tag + "]</color> " + player.GetPlayerName();
                if (item == null)
                {
                    var go = new GameObject("vo_emblem", typeof(RectTransform));
                    go.transform.SetParent(name.transform.parent, false);
                    item = go.AddComponent<Image>();
                    item.preserveAspect = true;
                    var rt = (RectTransform)go.transform;
                    var namert = name.rectTransform;
                    rt.sizeDelta = new Vector2(26, 26);
                    // Places the 26×26 icon left of the name text and 14 units up: for a name 100
                    // wide at (0, 0) the icon sits at (-56, 14).
                    rt.anchoredPosition = namert.anchoredPosition + new Vector2(-namert.rect.width * 0.5f - 6f, 14f);
                    _emblems[gui] = item;
                }
                item.sprite = Util.Icon(guild.Emblem);
                // The emblem stays hidden if no sprite is found for the guild's emblem name.
                item.enabled = item.sprite != null;
            }
            // Once more than 200 plates are cached, entries whose GameObject has been destroyed,
            // and so compares equal to null under Unity's equality, are dropped.
            if (_emblems.Count > 200)
                foreach (var key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_emblems.Keys, k => k == null)))
                    _emblems.Remove(key);
        }
    }
}
