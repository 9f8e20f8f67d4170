/*
 * Defines the records the social features send and receive. Chat lines, player profiles and
 * leaderboard rows each have a Write/Read pair over a ZPackage, and each Write must emit its
 * fields in exactly the order its Read consumes them. The plain view classes (online players,
 * parties, invites, conversations, member positions) have no serialization here. The static
 * achievement catalogue pairs a counter key with three thresholds. TierFor turns a counter value
 * into a tier from 0 to 3, and TierName and TierColor turn that tier into a label and a colour.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeBex.Social
{
    public class ChatLine
    {
        public long From;
        public string FromName;
        public string Text;
        public long Ticks;
        public void Write(ZPackage p)
        {
            // The field order here is the wire format that Read follows. Null names or text are
            // written as empty strings, so a null value comes back as "" after a round trip.
            p.Write(From); p.Write(FromName ?? ""); p.Write(Text ?? ""); p.Write(Ticks);
        }
        /// <summary>
        /// Object initializers run their assignments in textual order, so the reads consume the
        /// package in the same order Write filled it.
        /// </summary>
        public static ChatLine Read(ZPackage p) => new ChatLine
        {
            From = p.ReadLong(), FromName = p.ReadString(), Text = p.ReadString(), Ticks = p.ReadLong()
        };
    }

    public class Profile
    {
        public long Pid;
        public string Name = "";
        public string Bio = "";
        public int Level = 1;
        public string GuildTag = "";
        public long FirstSeen, LastSeen;
        /// <summary>
        /// Stat values keyed by name. Counter below answers 0 for any key absent from this map.
        /// </summary>
        public readonly Dictionary<string, long> Counters = new Dictionary<string, long>();
        public readonly Dictionary<string, int> Earned = new Dictionary<string, int>();
        public bool Online;

        /// <summary>
        /// A missing key yields 0, which TierFor grades as tier 0 ("Not yet") for every definition.
        /// </summary>
        public long Counter(string k) => Counters.TryGetValue(k, out var v) ? v : 0;

        public void Write(ZPackage p)
        {
            p.Write(Pid); p.Write(Name ?? ""); p.Write(Bio ?? ""); p.Write(Level);
            p.Write(GuildTag ?? ""); p.Write(FirstSeen); p.Write(LastSeen);
            // Each dictionary is written as its count followed by its key/value pairs. Read relies
            // on that count prefix to know how many pairs to take.
            p.Write(Counters.Count);
            foreach (var kv in Counters) { p.Write(kv.Key); p.Write(kv.Value); }
            p.Write(Earned.Count);
            foreach (var kv in Earned) { p.Write(kv.Key); p.Write(kv.Value); }
            // Online comes after both dictionaries, so Read can only reach it after consuming
            // every counter and earned entry.
            p.Write(Online);
        }
        public static Profile Read(ZPackage p)
        {
            // The fixed-size fields are read first. The two counted dictionaries follow, in the
            // same order Write produced them.
            var o = new Profile
            {
                Pid = p.ReadLong(), Name = p.ReadString(), Bio = p.ReadString(), Level = p.ReadInt(),
                GuildTag = p.ReadString(), FirstSeen = p.ReadLong(), LastSeen = p.ReadLong()
            };
            int n = p.ReadInt();
            // Assigning through the indexer means a repeated key in the package overwrites the
            // earlier value instead of throwing.
            for (int i = 0; i < n; i++) o.Counters[p.ReadString()] = p.ReadLong();
            n = p.ReadInt();
            for (int i = 0; i < n; i++) o.Earned[p.ReadString()] = p.ReadInt();
            o.Online = p.ReadBool();
            return o;
        }
    }

    public class BoardEntry
    {
        public int Rank;
        public long Pid;
        public string Name = "";
        public string GuildTag = "";
        public int Level = 1;
        public long Kills, Deaths, Streak, Best;
        public bool Online;

        public void Write(ZPackage p)
        {
            // Rank travels first and is taken as-is by Read. Any change to this order has to be
            // mirrored in Read.
            p.Write(Rank); p.Write(Pid); p.Write(Name ?? ""); p.Write(GuildTag ?? "");
            p.Write(Level); p.Write(Kills); p.Write(Deaths); p.Write(Streak);
            p.Write(Best); p.Write(Online);
        }
        public static BoardEntry Read(ZPackage p) => new BoardEntry
        {
            Rank = p.ReadInt(), Pid = p.ReadLong(), Name = p.ReadString(), GuildTag = p.ReadString(),
            Level = p.ReadInt(), Kills = p.ReadLong(), Deaths = p.ReadLong(),
            Streak = p.ReadLong(), Best = p.ReadLong(), Online = p.ReadBool()
        };
    }

    public class OnlineEntry
    {
        public long Pid;
        public string Name;
        public int Level;
        public string GuildTag;
        public int PartyId;
    }

    public class PartyView
    {
        public int Id;
        public long Leader;
        /// <summary>
        /// Member pids paired with display names, kept in list order.
        /// </summary>
        public readonly List<KeyValuePair<long, string>> Members = new List<KeyValuePair<long, string>>();
        public readonly HashSet<long> Online = new HashSet<long>();
        /// <summary>
        /// Does a linear scan of Members only. A pid can therefore count as a member while being
        /// absent from the Online set.
        /// </summary>
        public bool Has(long pid)
        {
            foreach (var m in Members)
                if (m.Key == pid) return true;
            return false;
        }
    }

    public class InviteView
    {
        public int PartyId;
        public long From;
        public string FromName;
        public int Size;
    }

    public class ConversationView
    {
        public long Other;
        public string OtherName;
        public string Last;
        public long LastTicks;
        public int Unread;
    }

    public class MemberPos
    {
        public long Pid;
        public Vector3 Pos;
        public float Health, MaxHealth;
    }

    /// <summary>The order is the order of the sections on screen.</summary>
    public enum AchGroup { Warrior, Explorer, Builder, Companion }

    public class AchievementDef
    {
        public string Id, Name, Icon, Unit, Counter;
        public AchGroup Group;
        /// <summary>
        /// Thresholds stored as index 0 = Bronze, 1 = Silver, 2 = Gold, as filled by the
        /// constructor.
        /// </summary>
        public long[] Tiers;
        public AchievementDef(AchGroup g, string id, string name, string icon, string counter,
            string unit, long b, long s, long gold)
        { Group = g; Id = id; Name = name; Icon = icon; Counter = counter; Unit = unit; Tiers = new[] { b, s, gold }; }
        /// <summary>
        /// Returns the number of the last threshold that v meets. For example, Monster Slayer
        /// (50/500/2500) with v = 600 gives 1 at i = 0, then 2 at i = 1, and stays 2 because 600
        /// &lt; 2500, so the tier is Silver. With v = 49 the result is 0. The loop never breaks, so
        /// with ascending thresholds the highest tier reached wins.
        /// </summary>
        public int TierFor(long v)
        {
            var t = 0;
            for (int i = 0; i < 3; i++) if (v >= Tiers[i]) t = i + 1;
            return t;
        }
    }

    public static class Achievements
    {
        /// <summary>
        /// Counter keys used by the Companion definitions and for PvP tallies. None of them appear
        /// in ReportedStats.
        /// </summary>
        public const string PartiesJoined = "vo_parties";
        public const string PartyKills = "vo_partykills";
        public const string Messages = "vo_messages";
        public const string Contacts = "vo_contacts";
        public const string PvpKills = "vo_pvpkills";
        public const string PvpDeaths = "vo_pvpdeaths";
        public const string PvpStreak = "vo_pvpstreak";
        public const string PvpBest = "vo_pvpbest";

        /// <summary>
        /// Definitions grouped by AchGroup in the same order as the enum. Each Counter names the
        /// key whose value TierFor grades against that definition's three thresholds.
        /// </summary>
        public static readonly AchievementDef[] All = new[]
        {
            new AchievementDef(AchGroup.Warrior,   "slayer",  "Monster Slayer", "ph-sword", "EnemyKills", "creatures slain", 50, 500, 2500),
            new AchievementDef(AchGroup.Warrior,   "bossbane","Bane of the Forsaken", "ph-crown-simple", "BossKills", "bosses slain", 1, 4, 8),
            new AchievementDef(AchGroup.Warrior,   "marksman","Marksman", "ph-target", "ArrowsShot", "arrows loosed", 100, 1000, 5000),
            new AchievementDef(AchGroup.Warrior,   "duelist", "Duelist", "ph-sword", "PlayerKills", "players bested", 1, 10, 50),
            new AchievementDef(AchGroup.Explorer,  "wanderer","Wanderer", "ph-footprints", "DistanceTraveled", "metres travelled", 10000, 100000, 500000),
            new AchievementDef(AchGroup.Explorer,  "seafarer","Seafarer", "ph-sailboat", "DistanceSail", "metres sailed", 5000, 50000, 200000),
            new AchievementDef(AchGroup.Explorer,  "delver",  "Delver", "ph-stairs", "PortalDungeonIn", "dungeons entered", 1, 10, 50),
            new AchievementDef(AchGroup.Explorer,  "survivor","Survivor", "ph-sun-horizon", "ConsecutiveDaysSurvivedMax", "days in a row", 5, 20, 50),
            new AchievementDef(AchGroup.Explorer,  "portal",  "Gatewalker", "ph-circles-three", "PortalsUsed", "portals taken", 10, 100, 500),
            new AchievementDef(AchGroup.Builder,   "builder", "Builder", "ph-house-line", "BuiltPieces", "pieces built", 100, 1000, 5000),
            new AchievementDef(AchGroup.Builder,   "crafter", "Crafter", "ph-hammer", "Crafts", "items crafted", 25, 250, 1000),
            new AchievementDef(AchGroup.Builder,   "cook",    "Hearth Cook", "ph-cooking-pot", "CraftFood", "meals cooked", 25, 250, 1000),
            new AchievementDef(AchGroup.Builder,   "lumberjack","Lumberjack", "ph-tree", "Tree", "trees felled", 50, 500, 2500),
            new AchievementDef(AchGroup.Builder,   "miner",   "Miner", "ph-mountains", "Mines", "rocks mined", 50, 500, 2500),
            new AchievementDef(AchGroup.Builder,   "angler",  "Angler", "ph-fish", "FishCaught", "fish caught", 5, 50, 250),
            new AchievementDef(AchGroup.Builder,   "tamer",   "Beastmaster", "ph-paw-print", "CreatureTamed", "creatures tamed", 1, 10, 50),
            new AchievementDef(AchGroup.Companion, "companion","Companion", "ph-users-three", Achievements.PartiesJoined, "parties joined", 1, 10, 50),
            new AchievementDef(AchGroup.Companion, "warband", "Warband", "ph-shield-chevron", Achievements.PartyKills, "kills in a party", 25, 250, 1000),
            new AchievementDef(AchGroup.Companion, "skald",   "Skald", "ph-chat-circle-text", Achievements.Messages, "messages sent", 25, 250, 1000),
            new AchievementDef(AchGroup.Companion, "wellmet", "Well Met", "ph-handshake", Achievements.Contacts, "people written to", 1, 5, 15),
        };

        /// <summary>
        /// These 16 names match, one for one, the Counter keys of the Warrior, Explorer and Builder
        /// definitions in All.
        /// </summary>
        public static readonly string[] ReportedStats =
        {
            "EnemyKills", "BossKills", "ArrowsShot", "PlayerKills",
            "DistanceTraveled", "DistanceSail", "PortalDungeonIn",
            "ConsecutiveDaysSurvivedMax", "PortalsUsed", "BuiltPieces", "Crafts", "CraftFood",
            "Tree", "Mines", "FishCaught", "CreatureTamed"
        };

        /// <summary>
        /// Any value of 3 or more reads as Gold, and 0 or any negative value reads as "Not yet".
        /// </summary>
        public static string TierName(int t) => t >= 3 ? "Gold" : t == 2 ? "Silver" : t == 1 ? "Bronze" : "Not yet";
        /// <summary>
        /// Uses the same tier cut-offs as TierName, so a tier's label and colour always agree. The
        /// last colour covers 0 and below.
        /// </summary>
        public static Color TierColor(int t) => t >= 3 ? new Color(0.91f, 0.74f, 0.35f)
            : t == 2 ? new Color(0.78f, 0.80f, 0.82f)
            : t == 1 ? new Color(0.72f, 0.48f, 0.30f)
            : new Color(0.40f, 0.37f, 0.33f);
    }
}
