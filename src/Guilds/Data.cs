/*
 * Holds the static balance data for guilds: upgrade definitions with their cost strings, per-level
 * effect tables, achievement definitions with bronze, silver and gold thresholds, and per-stat XP
 * weights and caps. Cost strings are semicolon-separated levels, and LevelCost.ParseLevels turns
 * them into one LevelCost per level. LevelCost.Describe renders one parsed level as readable text.
 * Defs.Upgrade looks up a definition by id, and Defs.Tier clamps a level into one of the effect
 * tables. Each UpgradeDef keeps its default cost string alongside a string config entry.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace GalbeBex.Guilds
{
    // An upgrade with its configurable cost per level.
    public class UpgradeDef
    {
        /// <summary>
        /// Defs.Upgrade matches this with an exact, case-sensitive string comparison.
        /// </summary>
        public string Id;
        public string Label;
        /// <summary>
        /// Territory, Vault and Members carry a {0} placeholder here; the other upgrades have fixed
        /// text.
        /// </summary>
        public string Effect;
        public bool PointsOnly;         // only paid with guild points
        public string DefaultCost;      // levels separated by ';', e.g. L5,C10000,Iron:20
        /// <summary>
        /// The constructor does not set this, so it stays null until other code assigns it.
        /// </summary>
        public ConfigEntry<string> CostEntry;

        /// <summary>
        /// Stores the cost string unparsed; parsing happens only when ParseLevels is called on it.
        /// </summary>
        public UpgradeDef(string id, string label, string effect, bool pointsOnly, string cost)
        {
            Id = id; Label = label; Effect = effect; PointsOnly = pointsOnly; DefaultCost = cost;
        }
    }

    /// <summary>
    /// Requirements for a single upgrade level; a zero field or an empty Items list means no
    /// requirement of that kind, and Describe skips it.
    /// </summary>
    public class LevelCost
    {
        public int Points;
        public int MinLevel;
        public long Coins;
        /// <summary>
        /// Keeps parse order and does not merge entries, so "Iron:5,Iron:5" yields two separate
        /// Iron entries.
        /// </summary>
        public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();

        // "P5,L10,C100000,Iron:20" -> P = guild points, L = minimum level, C = coins
        public static List<LevelCost> ParseLevels(string s)
        {
            // Example: "P5,L10,C100000,Iron:20;C500" gives two entries: Points 5, MinLevel 10,
            // Coins 100000, Items [Iron, 20]; then Coins 500 with everything else zero.
            List<LevelCost> list = new List<LevelCost>();
            // A null or empty string gives zero levels rather than one free level.
            if (string.IsNullOrEmpty(s)) return list;
            // Empty segments are kept, so a trailing ';' or ";;" adds an all-zero level that
            // Describe reports as "free".
            foreach (string level in s.Split(';'))
            {
                LevelCost lc = new LevelCost();
                foreach (string part in level.Split(','))
                {
                    string p = part.Trim();
                    // Skips blank parts, so "P1, ,C5" parses the same as "P1,C5".
                    if (p.Length == 0) continue;
                    int colon = p.IndexOf(':');
                    // colon > 0 requires a name before the colon; ":5" falls through to the letter
                    // path, where ':' matches no key and the part is ignored.
                    if (colon > 0)
                    {
                        int n;
                        // The amount must parse as an int and be positive; "Iron:0" or "Iron:x" is
                        // dropped silently. Whitespace around the name and the number is
                        // tolerated, so "Iron : 20" becomes Iron, 20.
                        if (int.TryParse(p.Substring(colon + 1), out n) && n > 0)
                            lc.Items.Add(new KeyValuePair<string, int>(p.Substring(0, colon).Trim(), n));
                        continue;
                    }
                    // The letter is case-insensitive, so "c500" equals "C500". Any other letter is
                    // ignored once its number parses.
                    char key = char.ToUpperInvariant(p[0]);
                    long v;
                    // A bare letter or a non-numeric remainder such as "C1k" is skipped without
                    // error.
                    if (!long.TryParse(p.Substring(1), out v)) continue;
                    // When a key repeats within a level, the last one wins. Points and MinLevel
                    // are narrowed from long to int.
                    if (key == 'P') lc.Points = (int)v; else if (key == 'C') lc.Coins = v; else if (key == 'L') lc.MinLevel = (int)v;
                }
                // Every segment adds an entry, even when none of its parts parsed.
                list.Add(lc);
            }
            return list;
        }

        public string Describe()
        {
            // Output order is points, coins, items, then minimum level. Example: Points 1, Coins
            // 500, Iron:20, MinLevel 5 gives "1 point, 500 coins, 20 <Iron's display name>, guild
            // level 5".
            List<string> parts = new List<string>();
            if (Points > 0) parts.Add(Points + " point" + (Points == 1 ? "" : "s"));
            if (Coins > 0) parts.Add(Coins + " coins");
            foreach (KeyValuePair<string, int> kv in Items) parts.Add(kv.Value + " " + Util.ItemDisplayName(kv.Key));
            if (MinLevel > 0) parts.Add("guild level " + MinLevel);
            // A level with nothing positive is described as "free".
            return parts.Count == 0 ? "free" : string.Join(", ", parts.ToArray());
        }
    }

    /// <summary>
    /// An achievement tracked against one or more named stats, with three thresholds.
    /// </summary>
    public class AchievementDef
    {
        public string Id;
        public string Label;
        public string Category;
        public string[] Stats;
        public long[] Tiers;            // bronze, silver, gold
        public AchievementDef(string id, string label, string cat, string[] stats, long b, long s, long g)
        {
            // Tiers always holds exactly three values in the order given. The constructor does not
            // check that they ascend.
            Id = id; Label = label; Category = cat; Stats = stats; Tiers = new long[] { b, s, g };
        }
    }

    public static class Defs
    {
        /// <summary>
        /// Comma-separated prefab names with no spaces.
        /// </summary>
        public const string DefaultEmblems = "TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,TrophyGoblinKing,TrophySeekerQueen,TrophyFader,TrophyDeer,TrophyBoar,TrophyNeck,TrophyGreydwarf,TrophyGreydwarfBrute,TrophyGreydwarfShaman,TrophyTroll,TrophySkeleton,TrophyDraugr,TrophyDraugrElite,TrophyBlob,TrophyWraith,TrophyLeech,TrophyWolf,TrophyFenring,TrophyHatchling,TrophySGolem,TrophyGoblin,TrophyGoblinBrute,TrophyGoblinShaman,TrophyLox,TrophyDeathsquito,TrophyGrowth,TrophySeeker,TrophySeekerBrute,TrophyTick,TrophyGjall,TrophyDvergr,TrophyHare,TrophySerpent,TrophyAbomination,TrophyCultist,TrophyUlv,TrophyBjorn,TrophyAsksvin,TrophyCharredMelee,TrophyMorgen,TrophyFallenValkyrie";
        /// <summary>
        /// Comma-separated boss names in the same format as DefaultEmblems.
        /// </summary>
        public const string DefaultBosses = "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader";

        /// <summary>
        /// The number of levels per upgrade equals its number of ';' segments: Territory 8, Vault
        /// 10, Members 10, Regeneration 3, Comfort 2, MonsterWard 1, SturdyWalls 3, Workshops 3,
        /// FertileSoil 3, Respawn 1. The non-point effect tables below hold one more entry than
        /// these counts, for level 0.
        /// </summary>
        public static readonly UpgradeDef[] Upgrades = new UpgradeDef[]
        {
            new UpgradeDef("Territory", "Territory", "+{0} m territory side per level", true,
                "P1;P1;P2;P2;P3;P3;P4;P4"),
            new UpgradeDef("Vault", "Vault", "+{0} vault stacks per level (equipment and materials)", true,
                "P1;P1;P1;P2;P2;P2;P3;P3;P3;P4"),
            new UpgradeDef("Members", "Members", "+{0} member slots per level", true,
                "P1;P1;P2;P2;P3;P3;P4;P4;P5;P5"),
            new UpgradeDef("Regeneration", "Regeneration", "+5 / 10 / 15 % health, stamina and eitr regeneration for all members", false,
                "C500,Wood:100,Stone:100,Resin:20;C1500,L5,Bronze:20,Guck:10,Chain:5;C4000,L10,BlackMetal:20,Needle:20,Eitr:10"),
            new UpgradeDef("Comfort", "Comfort", "+1 / +2 comfort while resting for all members", false,
                "C800,FineWood:40,DeerHide:10,Resin:20;C3000,L8,Silver:20,WolfPelt:10,Crystal:5"),
            new UpgradeDef("MonsterWard", "Monster ward", "No monster spawns or raids inside the territory", false,
                "C2000,L3,SurtlingCore:10,Iron:20,Stone:100"),
            new UpgradeDef("SturdyWalls", "Sturdy walls", "-20 / 35 / 50 % damage to structures inside the territory", false,
                "C500,Stone:150,Wood:100;C1500,L5,Iron:30,Stone:300;C4000,L10,BlackMetal:30,BlackMarble:100"),
            new UpgradeDef("Workshops", "Workshops", "Smelters, kilns, fermenters and cooking built by members +5 / 10 / 15 % faster", false,
                "C600,Copper:20,Tin:20;C2000,L6,Iron:30,Coal:50;C5000,L12,BlackMetal:20,Coal:100"),
            new UpgradeDef("FertileSoil", "Fertile soil", "Crops planted by members grow +10 / 20 / 30 % faster", false,
                "C400,Wood:50,Dandelion:10;C1500,L5,Turnip:20,Guck:10;C4000,L10,Barley:40,Flax:40"),
            new UpgradeDef("Respawn", "Respawn at the banner", "Members can choose to respawn at the guild banner", false,
                "C1500,L4,SurtlingCore:4,FineWood:20")
        };

        /// <summary>
        /// Linear search that returns the first match, or null for an unknown id.
        /// </summary>
        public static UpgradeDef Upgrade(string id)
        {
            foreach (UpgradeDef d in Upgrades) if (d.Id == id) return d;
            return null;
        }

        // Effect values per level (level 0-3).
        public static readonly float[] RegenBonus = { 0f, 0.05f, 0.10f, 0.15f };
        /// <summary>
        /// Has three entries because Comfort has only two levels, so level 3 clamps to +2.
        /// </summary>
        public static readonly int[] ComfortBonus = { 0, 1, 2 };
        public static readonly float[] SturdyReduction = { 0f, 0.20f, 0.35f, 0.50f };
        public static readonly float[] WorkshopBonus = { 0f, 0.05f, 0.10f, 0.15f };
        public static readonly float[] FertileBonus = { 0f, 0.10f, 0.20f, 0.30f };

        /// <summary>
        /// Clamps the level into the table's range. For example, level -1 reads index 0, and level
        /// 5 on RegenBonus reads index 3 (0.15). The table must not be empty, because index 0 is
        /// read even then.
        /// </summary>
        public static float Tier(float[] table, int level) { return table[Math.Max(0, Math.Min(level, table.Length - 1))]; }
        public static int Tier(int[] table, int level) { return table[Math.Max(0, Math.Min(level, table.Length - 1))]; }

        // Achievements per category, with the stats they count.
        public static readonly AchievementDef[] Achievements = new AchievementDef[]
        {
            // Combat
            new AchievementDef("slayer", "Monster slayers", "Combat", new string[] { "EnemyKills" }, 250, 2500, 15000),
            new AchievementDef("bosses", "Boss hunters", "Combat", new string[] { "BossKills" }, 3, 15, 50),
            new AchievementDef("archers", "Volley masters", "Combat", new string[] { "ArrowsShot" }, 500, 5000, 30000),
            // Crafting
            new AchievementDef("crafters", "Master crafters", "Crafting", new string[] { "Crafts" }, 100, 1000, 5000),
            new AchievementDef("upgraders", "Fine tuning", "Crafting", new string[] { "Upgrades" }, 25, 250, 1000),
            new AchievementDef("cooks", "Hearth keepers", "Crafting", new string[] { "CraftFood", "CraftGrill" }, 100, 1000, 5000),
            // Gathering
            new AchievementDef("lumber", "Lumberjacks", "Gathering", new string[] { "Tree" }, 300, 3000, 15000),
            new AchievementDef("miners", "Deep miners", "Gathering", new string[] { "Mines" }, 200, 2000, 10000),
            new AchievementDef("farmers", "Farmers", "Gathering", new string[] { "HarvestCrop", "HarvestBerry", "HarvestMushroom", "HarvestVine" }, 300, 3000, 15000),
            new AchievementDef("fishers", "Fishers", "Gathering", new string[] { "FishCaught" }, 25, 250, 1000),
            // Building
            new AchievementDef("builders", "Builders", "Building", new string[] { "Builds" }, 500, 5000, 25000),
            new AchievementDef("tamers", "Beast tamers", "Building", new string[] { "CreatureTamed" }, 5, 50, 200),
            // Exploration
            new AchievementDef("travelers", "Wanderers", "Exploration", new string[] { "DistanceTraveled" }, 50000, 500000, 2500000),
            new AchievementDef("sailors", "Seafarers", "Exploration", new string[] { "DistanceSail" }, 10000, 100000, 500000),
            new AchievementDef("portals", "Gatewalkers", "Exploration", new string[] { "PortalsUsed" }, 50, 500, 2500),
            // Other
            new AchievementDef("sleepers", "Well rested", "Other", new string[] { "Sleep" }, 25, 250, 1000),
            new AchievementDef("keepers", "Beekeepers and tappers", "Other", new string[] { "BeesHarvested", "SapHarvested" }, 25, 250, 1000),
        };

        // XP weight of each stat, and the cap per stat.
        public static readonly Dictionary<string, float> StatXp = new Dictionary<string, float>
        {
            { "EnemyKills", 2f }, { "Crafts", 1f }, { "Upgrades", 2f },
            { "CraftFood", 0.5f }, { "CraftGrill", 0.5f },
            { "Tree", 1f }, { "Mines", 1f }, { "HarvestCrop", 0.3f },
            { "HarvestBerry", 0.1f }, { "HarvestMushroom", 0.2f }, { "HarvestVine", 0.3f },
            { "FishCaught", 3f }, { "Builds", 0.2f }, { "CreatureTamed", 10f },
            { "DistanceTraveled", 0.002f }, { "DistanceSail", 0.002f },
            { "BeesHarvested", 1f }, { "SapHarvested", 1f },
        };
        /// <summary>
        /// Its keys differ from StatXp: ArrowsShot, PortalsUsed and Sleep have a cap but no XP
        /// weight, and BossKills appears in neither dictionary.
        /// </summary>
        public static readonly Dictionary<string, long> StatCap = new Dictionary<string, long>
        {
            { "EnemyKills", 60 }, { "ArrowsShot", 200 }, { "Crafts", 120 },
            { "Upgrades", 60 }, { "CraftFood", 60 }, { "CraftGrill", 60 },
            { "Tree", 40 }, { "Mines", 60 }, { "HarvestCrop", 200 },
            { "HarvestBerry", 200 }, { "HarvestMushroom", 100 }, { "HarvestVine", 100 },
            { "FishCaught", 15 }, { "Builds", 200 }, { "CreatureTamed", 5 },
            { "DistanceTraveled", 3000 }, { "DistanceSail", 3000 }, { "PortalsUsed", 20 }, { "Sleep", 2 },
            { "BeesHarvested", 20 }, { "SapHarvested", 20 },
        };
    }
}
