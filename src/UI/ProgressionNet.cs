/*
 * Turns combat, gathering and guild-war kills into player XP. On the machine that owns a creature,
 * a Harmony prefix on Character.RPC_Damage feeds AddDamage, which sums damage per player id in
 * _records. When the creature dies, a prefix packs those sums into an R_Kill package for the
 * server, and a postfix then drops the record. The server computes kill XP from max health, level
 * and boss status, splits it between groups through Award, and sends each recipient an R_Xp
 * message. Player kills between warring guilds take the R_War path instead, while gathering XP and
 * console commands are handled locally by the patches below.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using GalbeBex.Guilds;
using GalbeBex.Social;

namespace GalbeBex.UI
{
    /// <summary>
    /// Server-side progression. Damage is recorded where each strike is applied
    /// (Character.RPC_Damage only runs where the creature's ZDO is owned). On death the tallies are
    /// sent to the server, which awards XP to each attacker's group (party, guild or the player
    /// alone) in proportion to the damage dealt, scaled by the creature's health.
    /// </summary>
    public static class ProgressionNet
    {
        /// <summary>
        /// Routed RPC names. Senders and receivers must register and invoke the same strings, so
        /// changing one on only one side breaks the link between peers.
        /// </summary>
        private const string R_Kill = "VO_P_Kill";
        private const string R_War = "VO_P_War";
        private const string R_Xp = "VO_P_Xp";
        private const string R_Rules = "VO_P_Rules";
        private const string R_Boss = "VO_P_Boss";

        /// <summary>
        /// Per-creature tally: the total damage for each attacker player id, plus Last, the
        /// Time.time of the latest hit, which Tidy uses to drop stale entries.
        /// </summary>
        private class Record
        {
            public readonly Dictionary<long, float> Damage = new Dictionary<long, float>();
            public float Last;
        }

        /// <summary>
        /// Keyed by the Character object on this machine only. Entries leave through Forget after
        /// death or through Tidy.
        /// </summary>
        private static readonly Dictionary<Character, Record> _records = new Dictionary<Character, Record>();
        /// <summary>
        /// Server-side map from a victim's player id to the realtimeSinceStartup of the last scored
        /// war kill, read by the spam guard in ServerWarKill.
        /// </summary>
        private static readonly Dictionary<long, float> _recentWar = new Dictionary<long, float>();

        /// <summary>
        /// Kill and war reports are processed only on the server. XP and boss messages are acted on
        /// only when their sender is the server peer.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(R_Kill, (sender, p) =>
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()) Safe(() => ServerKill(p));
            });
            rpc.Register<ZPackage>(R_War, (sender, p) =>
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()) Safe(() => ServerWarKill(p));
            });
            rpc.Register<int, string>(R_Xp, (sender, xp, reason) =>
            {
                if (sender == ZRoutedRpc.instance.GetServerPeerID()) Safe(() => Progression.ReceiveXp(xp, reason));
            });
            rpc.Register<string, string>(R_Boss, (sender, prefab, name) =>
            {
                if (sender == ZRoutedRpc.instance.GetServerPeerID()) Safe(() => Progression.OnBossKill(prefab, name));
            });
            CreatureLevels.Register(rpc);
            // Rules sent by BroadcastRules are applied only on clients; the server ignores its own
            // broadcast and keeps reading its config.
            rpc.Register<ZPackage>(R_Rules, (sender, p) => Safe(() =>
            {
                if (!ZNet.instance.IsServer()) ProgressionRules.SetSynced(ProgressionRules.Read(p));
            }));
        }

        /// <summary>
        /// Wraps every handler so that an exception from a malformed package or missing state is
        /// logged as a warning instead of propagating out of the handler.
        /// </summary>
        private static void Safe(System.Action a)
        {
            try { a(); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Progression net: " + ex.Message); }
        }

        /// <summary>
        /// Writes the server's current config rules and sends them with target 0, which ZRoutedRpc
        /// treats as every peer; clients store them through ProgressionRules.SetSynced.
        /// </summary>
        internal static void BroadcastRules()
        {
            ZPackage p = new ZPackage();
            ProgressionRules.FromConfig().Write(p);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, R_Rules, p);
        }

        // ---------------- attacker side ----------------

        internal static void AddDamage(Character target, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            // Only hits by a player on a non-player target are tallied. Negative totals are
            // clamped to zero, and zero-damage hits leave no record.
            if (attacker == null || target is Player) return;
            float d = Mathf.Max(0f, hit.GetTotalDamage());
            if (d <= 0f) return;
            Record rec;
            // Creates the record on the first qualifying hit, and later hits add to the same
            // attacker's sum: hits of 30 and 45 by one player leave 75.
            if (!_records.TryGetValue(target, out rec)) _records[target] = rec = new Record();
            long pid = attacker.GetPlayerID();
            float cur;
            rec.Damage.TryGetValue(pid, out cur);
            rec.Damage[pid] = cur + d;
            // Refreshed on every hit so that a creature still being fought is not removed by Tidy.
            rec.Last = Time.time;
        }

        internal static void Tidy()
        {
            // Sweeps at most once every 30 seconds. It drops records whose Character has been
            // destroyed (Unity's null comparison) or that have had no hit for over 300 seconds.
            // The keys are copied with ToList first because the dictionary cannot be modified
            // while it is being enumerated.
            if (Time.time < _tidyAt) return;
            _tidyAt = Time.time + 30f;
            foreach (Character c in _records.Where(kv => kv.Key == null || Time.time - kv.Value.Last > 300f).Select(kv => kv.Key).ToList())
                _records.Remove(c);
        }

        private static float _tidyAt;

        /// <summary>Highest rank any recorded attacker has in a perk.</summary>
        internal static int KillersRank(Character c, string perk)
        {
            Record rec;
            if (c == null || !_records.TryGetValue(c, out rec)) return 0;
            int best = 0;
            // Each attacker id is looked up with Player.GetPlayer, so only players present on this
            // machine are found. A creature with no record returns 0.
            foreach (long pid in rec.Damage.Keys) best = Mathf.Max(best, Perks.PlayerRank(Player.GetPlayer(pid), perk));
            return best;
        }

        internal static void OnCreatureDeath(Character c)
        {
            Record rec;
            // Returns early for players, for creatures no player damaged, and when routed RPC is
            // not up; such deaths give no XP.
            if (c == null || c is Player || !_records.TryGetValue(c, out rec) || ZRoutedRpc.instance == null) return;
            // The write order here must match the reads in ServerKill exactly: name, prefab,
            // level, max health, boss flag, position, count, then the id and damage pairs.
            ZPackage p = new ZPackage();
            p.Write(c.m_name ?? "");
            p.Write(Utils.GetPrefabName(c.gameObject));
            p.Write(c.GetLevel());
            p.Write(c.GetMaxHealth());
            p.Write(c.IsBoss());
            p.Write(c.transform.position);
            p.Write(rec.Damage.Count);
            foreach (KeyValuePair<long, float> kv in rec.Damage) { p.Write(kv.Key); p.Write(kv.Value); }
            // No target peer is given, so the message is routed to the server, whose R_Kill
            // handler does the awarding.
            ZRoutedRpc.instance.InvokeRoutedRPC(R_Kill, p);
        }

        /// <summary>
        /// Called from the OnDeath postfix, after the prefix has already sent the tallies.
        /// </summary>
        internal static void Forget(Character c) { if (c != null) _records.Remove(c); }

        // ---------------- PvP kills between warring guilds ----------------

        internal static void ReportPlayerKill(Player killer, Player victim)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            p.Write(killer.GetPlayerID());
            p.Write(victim.GetPlayerID());
            p.Write(victim.GetPlayerName());
            // The level written is the static Progression.Level when Progression.Ready(victim)
            // holds, and 1 otherwise. ServerWarKill clamps it to the range 1 to 200 before using
            // it.
            p.Write(Progression.Ready(victim) ? Progression.Level : 1);
            p.Write(victim.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(R_War, p);
        }

        // ---------------- server side ----------------

        private struct Online { public long Pid; public long Uid; public Vector3 Pos; }

        /// <summary>
        /// Builds the server's list of connected players: the host's own player when the server is
        /// not dedicated, plus every ready peer whose character ZDO holds a non-zero player id.
        /// Award uses this list for positions when sharing XP and for the peer uid each XP message
        /// is routed to.
        /// </summary>
        private static List<Online> OnlinePlayers()
        {
            List<Online> l = new List<Online>();
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                l.Add(new Online { Pid = Player.m_localPlayer.GetPlayerID(), Uid = ZNet.GetUID(), Pos = Player.m_localPlayer.transform.position });
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                long pid = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (pid == 0L) continue;
                l.Add(new Online { Pid = pid, Uid = peer.m_uid, Pos = zdo != null ? zdo.GetPosition() : peer.m_refPos });
            }
            return l;
        }

        /// <summary>group key → XP. Positive keys are parties or guilds, negative keys are lone players.</summary>
        private static void Award(Dictionary<long, float> damage, float totalXp, Vector3 pos, string reason)
        {
            ProgressionRules r = ProgressionRules.FromConfig();
            List<Online> players = OnlinePlayers();
            GuildServer gs = GuildServer.Instance;
            SocialServer ss = SocialServer.Instance;
            // Group key: a party takes precedence over a guild, and a player in neither is keyed
            // by the negated player id. Party ids are shifted by 1000000000 so a party key differs
            // from a guild key with the same small id; for example, party 7 becomes 1000000007.
            System.Func<long, long> groupOf = pid =>
            {
                int partyId = ss != null ? ss.PartyIdOf(pid) : 0;
                if (partyId > 0) return 1000000000L + partyId;
                Guild g = gs != null ? gs.GuildOf(pid) : null;
                return g == null ? -pid : g.Id;
            };
            float totalDamage = damage.Values.Sum();
            // Nothing is awarded when no positive damage remains or the XP is not positive, which
            // also prevents a division by zero below.
            if (totalDamage <= 0f || totalXp <= 0f) return;
            foreach (System.Linq.IGrouping<long, KeyValuePair<long, float>> party in damage.GroupBy(kv => groupOf(kv.Key)))
            {
                // Each group's share follows its damage: with 100 XP and groups that dealt 60 and
                // 40, they receive 60 and 40.
                float groupXp = totalXp * party.Sum(kv => kv.Value) / totalDamage;
                HashSet<long> members = new HashSet<long>(party.Select(kv => kv.Key));
                // Only parties and guilds (positive keys) pull in extra members; a lone player
                // keeps just themselves.
                if (party.Key > 0)
                {
                    // Nearby members of the group share the kill; the group bonus is capped.
                    foreach (Online o in players)
                        if (!members.Contains(o.Pid) && groupOf(o.Pid) == party.Key && Vector3.Distance(o.Pos, pos) <= r.ShareRadius)
                            members.Add(o.Pid);
                }
                int n = members.Count;
                // Each member gets the group XP times one plus the capped bonus, split evenly. For
                // example, 60 XP shared by 3 members, with 0.1 bonus per extra member capped at
                // 0.25, gives 60 × 1.2 / 3 = 24 each.
                float each = groupXp * (1f + Mathf.Min(r.MaxGroupBonus, r.GroupBonusPerMember * (n - 1))) / n;
                // Rounded, with a floor of 1 so that every recipient gets something.
                int give = Mathf.Max(1, Mathf.RoundToInt(each));
                foreach (long pid in members)
                {
                    // A member who is not online yields the default Online with Pid 0 and is
                    // skipped, so offline attackers lose their share.
                    Online o = players.FirstOrDefault(x => x.Pid == pid);
                    if (o.Pid == 0L) continue;
                    ZRoutedRpc.instance.InvokeRoutedRPC(o.Uid, R_Xp, give, reason + (n > 1 ? " · shared ×" + n : ""));
                }
            }
        }

        private static void ServerKill(ZPackage p)
        {
            string name = p.ReadString();
            string prefab = p.ReadString();
            int lvl = p.ReadInt();
            float maxHealth = p.ReadSingle();
            bool boss = p.ReadBool();
            Vector3 pos = p.ReadVector3();
            // At most 64 attacker pairs are read. Pairs with id 0 or non-positive damage are
            // dropped, and a repeated id keeps its last value.
            int n = Mathf.Min(p.ReadInt(), 64);
            Dictionary<long, float> damage = new Dictionary<long, float>();
            for (int i = 0; i < n; i++)
            {
                long pid = p.ReadLong();
                float d = p.ReadSingle();
                if (pid != 0L && d > 0f) damage[pid] = d;
            }
            ProgressionRules r = ProgressionRules.FromConfig();
            // Clamp before converting: a hostile or corrupt package must not reach XP as a huge float.
            float xp = Mathf.Min(maxHealth, 1e9f) * r.KillXpPerHealth * (boss ? r.BossXpMultiplier : 1f)
                     * (1f + r.StarXpBonus * Mathf.Max(0, lvl - 1)) * r.XpMultiplier;
            // Example: max health 200, 0.5 XP per health, level 3 with 0.25 bonus per level above
            // one, and multiplier 1 gives 200 × 0.5 × 1.5 = 150 XP for Award to split. The floor
            // of 1 keeps even a tiny creature worth something.
            Award(damage, Mathf.Max(1f, xp), pos, string.IsNullOrEmpty(name) ? prefab : name);
            // Send boss defeats to every participant so each gets their own banner.
            if (boss)
                foreach (Online o in OnlinePlayers())
                    if (damage.ContainsKey(o.Pid))
                        ZRoutedRpc.instance.InvokeRoutedRPC(o.Uid, R_Boss, prefab, name ?? prefab);
            // Kills feed the participants' quests.
            if (SocialServer.Instance != null) SocialServer.Instance.OnKill(damage.Keys);
        }

        private static void ServerWarKill(ZPackage p)
        {
            long killer = p.ReadLong();
            long victim = p.ReadLong();
            string victimName = p.ReadString();
            int victimLevel = p.ReadInt();
            Vector3 pos = p.ReadVector3();
            ProgressionRules r = ProgressionRules.FromConfig();
            GuildServer gs = GuildServer.Instance;
            // Requires war XP to be enabled, a running guild server, and a killer and victim who
            // are different players in different guilds whose relation is War.
            if (r.WarKillXp <= 0 || gs == null || killer == victim) return;
            Guild ga = gs.GuildOf(killer);
            Guild gb = gs.GuildOf(victim);
            if (ga == null || gb == null || ga.Id == gb.Id || gs.RelationOf(ga.Id, gb.Id) != Relation.War) return;
            // Server-side spam guard: the same victim can only be scored once per 5 minutes.
            float now = Time.realtimeSinceStartup;
            float prev; if (_recentWar.TryGetValue(victim, out prev) && now - prev < 300f) return;
            // The timestamp is recorded only after every check has passed, so a refused report
            // does not restart the five-minute window.
            _recentWar[victim] = now;
            // Each victim level adds 5% after clamping to the range 1 to 200; a level 10 victim
            // gives 1.5 × WarKillXp × XpMultiplier.
            float xp = r.WarKillXp * (1f + 0.05f * Mathf.Clamp(victimLevel, 1, 200)) * r.XpMultiplier;
            // The killer is the only damage entry, so the whole amount goes to the killer's group,
            // and nearby party or guild members can share it through Award.
            Dictionary<long, float> d = new Dictionary<long, float> { { killer, 1f } };
            Award(d, xp, pos, "War kill · " + victimName);
            // Guild war score: the killer's guild gains guild XP.
            if (r.WarKillGuildXp > 0)
                gs.AddWarKillXp(ga, r.WarKillGuildXp, "[" + ga.Tag + "] slew " + victimName + " of [" + gb.Tag + "] +" + r.WarKillGuildXp + " guild XP");
            Plugin.Log.LogInfo("Progression: war kill " + killer + " → " + victim);
        }

        // ---------------- console ----------------

        internal static void AddCommands()
        {
            // The trailing true on each command marks it as a cheat command.
            new Terminal.ConsoleCommand("vo_level", "Set your player level: vo_level <level>",
                args =>
                {
                    if (args.Length < 2 || !int.TryParse(args[1], out int lvl)) { args.Context.AddString("Usage: vo_level <level>"); return; }
                    // Acts on the local player, and the reply reads Level and Points back after
                    // the change.
                    Progression.AdminSetLevel(Player.m_localPlayer, lvl);
                    args.Context.AddString("Player level set to " + Progression.Level + " (" + Progression.Points + " points).");
                }, true);
            new Terminal.ConsoleCommand("vo_xp", "Add player XP: vo_xp <amount>",
                args =>
                {
                    if (args.Length < 2 || !int.TryParse(args[1], out int x)) { args.Context.AddString("Usage: vo_xp <amount>"); return; }
                    // Calls Progression.ReceiveXp directly on this machine, without going through
                    // the server.
                    Progression.ReceiveXp(x, "Console");
                }, true);
            // Argument parsing is left to Quests.Admin, which returns the lines to print.
            new Terminal.ConsoleCommand("vo_quest", "Daily quests: vo_quest (list) · vo_quest done <1-3> · vo_quest add <1-3> <amount> · vo_quest reroll",
                args => { foreach (string line in Quests.Admin(args.Args)) args.Context.AddString(line); }, true);
            // A null result from Progression.Respec is reported as success; any text it returns is
            // shown instead.
            new Terminal.ConsoleCommand("vo_respec", "Reset attributes, perks and bought skill levels for free",
                args => args.Context.AddString(Progression.Respec(Player.m_localPlayer, true) ?? "Respec done."), true);
        }
    }

    // ---------------- hooks ----------------

    [HarmonyPatch]
    internal static class ProgressionNetPatches
    {
        /// <summary>
        /// Accessor for Character's private m_nview field, used to check ownership of the damaged
        /// creature.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> F_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// Runs as a prefix, so the hit is recorded before the original applies it; __1 is the
        /// method's second parameter, the HitData.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static void Damage(Character __instance, HitData __1)
        {
            try
            {
                ZNetView nv = F_nview(__instance);
                // Counts the hit only where this machine owns the creature's view and the creature
                // is still alive, so each hit is counted once and hits on a corpse are ignored.
                // Exceptions are swallowed so that the original damage always runs.
                if (__1 != null && nv != null && nv.IsOwner() && !__instance.IsDead()) ProgressionNet.AddDamage(__instance, __1);
            }
            catch { }
        }

        /// <summary>
        /// Runs before the original OnDeath, while the record still exists. The postfix below
        /// removes the record afterwards, so these two must keep this order.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
        private static void Death(Character __instance)
        {
            try { ProgressionNet.OnCreatureDeath(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Progression: kill: " + ex.Message); }
        }

        [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPostfix]
        private static void AfterDeath(Character __instance) { ProgressionNet.Forget(__instance); }

        // ---------------- gathering XP ----------------

        private static void Gather(HitData hit, float dmg, float maxHealth, int minTier, string what)
        {
            // Only the local player's hits count, only with a tool tier at or above the object's
            // minimum, and only when the relevant damage is positive.
            if (hit == null || dmg <= 0f || hit.GetAttacker() != Player.m_localPlayer || hit.m_toolTier < minTier) return;
            // Earthcraft adds to chopping and mining damage.
            float g = RealmSkills.Value("earthcraft");
            // Because this is a prefix, the object takes the boosted damage, while the XP below
            // uses dmg, the value read before scaling. At an earthcraft value of 20, chop and
            // pickaxe damage grow by 20%.
            if (g > 0f) { hit.m_damage.m_chop *= 1f + g / 100f; hit.m_damage.m_pickaxe *= 1f + g / 100f; }
            RealmSkills.Train("earthcraft", 1f);
            // XP is capped at the object's m_health, with a floor of 1: a 50-point chop on a tree
            // with m_health 30 counts as 30 health worth of XP.
            Progression.AddGatherXp(Mathf.Min(dmg, Mathf.Max(1f, maxHealth)) * ProgressionRules.Current.GatherXpPerHealth, what);
        }

        /// <summary>
        /// Each gather patch passes the damage type that fits the object: chop for trees and logs,
        /// pickaxe for rocks.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "Damage"), HarmonyPrefix]
        private static void Tree(TreeBase __instance, HitData __0) { try { Gather(__0, __0.m_damage.m_chop, __instance.m_health, __instance.m_minToolTier, "Woodcutting"); } catch { } }

        [HarmonyPatch(typeof(TreeLog), "Damage"), HarmonyPrefix]
        private static void Log(TreeLog __instance, HitData __0) { try { Gather(__0, __0.m_damage.m_chop, __instance.m_health, __instance.m_minToolTier, "Woodcutting"); } catch { } }

        [HarmonyPatch(typeof(MineRock), "Damage"), HarmonyPrefix]
        private static void Rock(MineRock __instance, HitData __0) { try { Gather(__0, __0.m_damage.m_pickaxe, __instance.m_health, __instance.m_minToolTier, "Mining"); } catch { } }

        [HarmonyPatch(typeof(MineRock5), "Damage"), HarmonyPrefix]
        private static void Rock5(MineRock5 __instance, HitData __0) { try { Gather(__0, __0.m_damage.m_pickaxe, __instance.m_health, __instance.m_minToolTier, "Mining"); } catch { } }

        private static readonly AccessTools.FieldRef<Pickable, bool> F_picked = AccessTools.FieldRefAccess<Pickable, bool>("m_picked");

        /// <summary>Remembers whether the pickable was already picked, so only real pickups give XP.</summary>
        [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyPrefix]
        private static void PickPre(Pickable __instance, out bool __state)
        {
            // Stays false if the field cannot be read, so a failed read lets the pickup count.
            __state = false;
            try { __state = F_picked.Invoke(__instance); } catch { }
        }

        [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyPostfix]
        private static void Pick(Pickable __instance, Humanoid __0, bool __result, bool __state)
        {
            // Gives XP only when Interact succeeded, the pickable was not already picked
            // beforehand, and the picker is the local player.
            try { if (__result && !__state && __0 == Player.m_localPlayer) Progression.AddGatherXp(ProgressionRules.Current.PickXp, "Foraging"); }
            catch { }
        }

        private static bool _commands;

        [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
        private static void Commands()
        {
            // The flag limits registration to the first InitTerminal call.
            if (_commands) return;
            _commands = true;
            ProgressionNet.AddCommands();
        }
    }
}
