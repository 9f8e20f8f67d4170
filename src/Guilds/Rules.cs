/*
 * Carries the server's guild rules with defaults. It serialises them into a ZPackage and derives
 * limits, costs and XP thresholds from them. Write and Read walk the fields in one fixed sequence,
 * and that sequence is the wire format. The comma-separated settings and per-upgrade cost text are
 * parsed on first use and cached in non-serialized fields. A Rules built by Read therefore starts
 * with empty caches. The derived helpers are linear in the upgrade level, except XpForLevel, which
 * grows geometrically.
 */
using System.Collections.Generic;

namespace GalbeBex.Guilds
{
    // Server-authoritative rules, sent to every member on connect.
    public class Rules
    {
        public long CreateCost = 1000;
        public int MaxMembers = 15;
        public int MaxRanks = 8;
        public int VaultSlots = 40;
        public int GearSlots = 40;
        public int InviteExpireHours = 48;
        public int RejoinCooldownHours = 12;
        public bool AllowApplications = true;
        public bool GuildWards = true;
        public bool GuildChat = true;
        // Comma-separated item prefab names the Vault refuses.
        public string BlockedVaultItems = "";

        // Comma-separated boss prefab names.
        public string BossNames =
            "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader";
        // Comma-separated trophy item prefab names the player can choose
        // from as the guild emblem.
        public string Emblems =
            "TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,"
            + "TrophyGoblinKing,TrophySeekerQueen,TrophyFader,TrophyDeer,"
            + "TrophyBoar,TrophyNeck,TrophyGreydwarf,TrophyGreydwarfBrute,"
            + "TrophyGreydwarfShaman,TrophyTroll,TrophySkeleton,TrophyDraugr,"
            + "TrophyDraugrElite,TrophyBlob,TrophyWraith,TrophyLeech,"
            + "TrophyWolf,TrophyFenring,TrophyHatchling,TrophySGolem,"
            + "TrophyGoblin,TrophyGoblinBrute,TrophyGoblinShaman,TrophyLox,"
            + "TrophyDeathsquito,TrophyGrowth,TrophySeeker,TrophySeekerBrute,"
            + "TrophyTick,TrophyGjall,TrophyDvergr,TrophyHare,TrophySerpent,"
            + "TrophyAbomination,TrophyCultist,TrophyUlv,TrophyBjorn,"
            + "TrophyAsksvin,TrophyCharredMelee,TrophyMorgen,"
            + "TrophyFallenValkyrie";

        /// <summary>
        /// Base and growth of the XP curve used by XpForLevel.
        /// </summary>
        public int LevelXpBase = 1000;
        public float LevelXpGrowth = 1.25f;
        public int MaxLevel = 30;
        public int PointsPerLevel = 1;
        public int StartingPoints = 1;
        public float ActivityXpMultiplier = 1f;

        public int XpBossFirstKill = 1500;
        public int XpBossKill = 150;
        public int XpBronze = 300;
        public int XpSilver = 1000;
        public int XpGold = 3000;
        // One XP per this many coins donated.
        public int DonationCoinsPerXp = 10;

        public bool TerritoryClaim = true;
        public bool TerritoryBarrier = true;
        public bool AlliesCanEnter = true;
        public bool TerritoryLevelling = true;
        public bool UpgradeOnlyAtBanner = true;
        public float TerritoryBaseSize = 70f;
        public float TerritorySizePerUpgrade = 10f;
        // Minimum clear space between two guilds' banners, as extra radius.
        public float TerritoryGap = 20f;
        public int VaultSlotsPerUpgrade = 10;
        public int MembersPerUpgrade = 5;
        public string BannerRecipe = "Wood:20,LeatherScraps:8,DeerHide:4,Resin:4";
        public bool ShareMemberPositions = true;
        public int MaxGuildPins = 100;
        public bool IntruderAlerts = true;
        public bool WarEnablesPvP = true;
        public bool NoFriendlyFire = true;

        // Per-upgrade cost overrides; an upgrade not listed here uses its
        // default cost.
        public Dictionary<string, string> UpgradeCosts =
            new Dictionary<string, string>();

        // Parsed cost levels, cached per upgrade id.
        [System.NonSerialized] System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LevelCost>> _costs;

        // Parsed lazily from the comma-separated settings.
        [System.NonSerialized] private HashSet<string> _blocked;
        [System.NonSerialized] private List<string> _emblems;
        [System.NonSerialized] private HashSet<string> _bosses;

        /// <summary>
        /// Built once on first access. Later changes to BlockedVaultItems on the same instance do
        /// not reach the cached set. The set removes duplicates and uses the default case-sensitive
        /// string comparison.
        /// </summary>
        public HashSet<string> Blocked
        {
            get
            {
                if (_blocked == null)
                {
                    _blocked = new HashSet<string>(Split(BlockedVaultItems));
                }

                return _blocked;
            }
        }

        public List<string> EmblemList
        {
            get
            {
                if (_emblems == null)
                {
                    // A list rather than a set, so the configured order is kept, and so are
                    // duplicates.
                    _emblems = new List<string>(Split(Emblems));
                }

                return _emblems;
            }
        }

        public HashSet<string> Bosses
        {
            get
            {
                if (_bosses == null)
                {
                    _bosses = new HashSet<string>(Split(BossNames));
                }

                return _bosses;
            }
        }

        /// <summary>
        /// Returns cached parsed levels for an upgrade. Text comes from UpgradeCosts when the id is
        /// listed there, otherwise from the definition's DefaultCost, or an empty string when the
        /// id has no definition. The result is cached under the id even when parsing yields
        /// nothing.
        /// </summary>
        public List<LevelCost> CostsFor(string upgradeId)
        {
            if (_costs == null)
            {
                _costs = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LevelCost>>();
            }

            System.Collections.Generic.List<LevelCost> costs;
            if (!_costs.TryGetValue(upgradeId, out costs))
            {
                string text;
                if (!UpgradeCosts.TryGetValue(upgradeId, out text))
                {
                    UpgradeDef def = Defs.Upgrade(upgradeId);
                    text = def == null ? "" : def.DefaultCost;
                }
                costs = LevelCost.ParseLevels(text);
                _costs[upgradeId] = costs;
            }

            return costs;
        }

        public int MaxUpgradeLevel(string id)
        {
            // The number of parsed cost levels is the highest level an upgrade can reach.
            return CostsFor(id).Count;
        }

        // XP required for `level`.
        public long XpForLevel(int level)
        {
            // The exponent is clamped at 0, so levels 0 and 1 both need LevelXpBase. With the
            // defaults, level 2 needs 1250 and level 3 needs 1562.5, which rounds to even as 1562.
            return (long)System.Math.Round(LevelXpBase * System.Math.Pow(LevelXpGrowth, System.Math.Max(0, level - 1)));
        }

        public float TerritorySize(int territoryUpgrade)
        {
            // Radius grows linearly; with the defaults, upgrade level 2 gives 70 + 10 × 2 = 90.
            return TerritoryBaseSize + TerritorySizePerUpgrade * territoryUpgrade;
        }

        public int MembersMax(int membersUpgrade)
        {
            // With the defaults, membership upgrade level 3 allows 15 + 5 × 3 = 30 members.
            return MaxMembers + MembersPerUpgrade * membersUpgrade;
        }

        public int ArmoryCapacity(Guild g)
        {
            // The armory and the warehouse both grow by VaultSlotsPerUpgrade per Vault level. With
            // the defaults, Vault level 2 gives 40 + 10 × 2 = 60 slots to each.
            return GearSlots + VaultSlotsPerUpgrade * g.UpgradeLevel("Vault");
        }

        public int WarehouseCapacity(Guild g)
        {
            return VaultSlots + VaultSlotsPerUpgrade * g.UpgradeLevel("Vault");
        }

        /// <summary>
        /// Trims each entry and drops empty ones, so "a, ,b" yields a and b. A null or empty string
        /// yields nothing.
        /// </summary>
        private static IEnumerable<string> Split(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                yield break;
            }

            foreach (string part in s.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    yield return trimmed;
                }
            }
        }

        /// <summary>
        /// The order here differs from the declaration order; for example, BossNames comes after
        /// DonationCoinsPerXp. Any field added or moved must change Write and Read identically, or
        /// every later value is read wrongly.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write(CreateCost);
            p.Write(MaxMembers);
            p.Write(MaxRanks);
            p.Write(VaultSlots);
            p.Write(GearSlots);
            p.Write(InviteExpireHours);
            p.Write(RejoinCooldownHours);
            p.Write(AllowApplications);
            p.Write(GuildWards);
            p.Write(GuildChat);
            p.Write(BlockedVaultItems);
            p.Write(Emblems);
            p.Write(LevelXpBase);
            p.Write(LevelXpGrowth);
            p.Write(MaxLevel);
            p.Write(PointsPerLevel);
            p.Write(StartingPoints);
            p.Write(ActivityXpMultiplier);
            p.Write(XpBossFirstKill);
            p.Write(XpBossKill);
            p.Write(XpBronze);
            p.Write(XpSilver);
            p.Write(XpGold);
            p.Write(DonationCoinsPerXp);
            p.Write(BossNames);
            p.Write(TerritoryClaim);
            p.Write(TerritoryBarrier);
            p.Write(AlliesCanEnter);
            p.Write(TerritoryLevelling);
            p.Write(UpgradeOnlyAtBanner);
            p.Write(TerritoryBaseSize);
            p.Write(TerritorySizePerUpgrade);
            p.Write(TerritoryGap);
            p.Write(VaultSlotsPerUpgrade);
            p.Write(MembersPerUpgrade);
            p.Write(BannerRecipe);
            p.Write(ShareMemberPositions);
            p.Write(MaxGuildPins);
            p.Write(IntruderAlerts);
            p.Write(WarEnablesPvP);
            p.Write(NoFriendlyFire);
            WriteMap(p, UpgradeCosts);
        }

        /// <summary>
        /// Reads the exact sequence Write produces. Returning a new instance means the lazy caches
        /// start empty and are rebuilt from the received strings.
        /// </summary>
        public static Rules Read(ZPackage p)
        {
            Rules r = new Rules();
            r.CreateCost = p.ReadLong();
            r.MaxMembers = p.ReadInt();
            r.MaxRanks = p.ReadInt();
            r.VaultSlots = p.ReadInt();
            r.GearSlots = p.ReadInt();
            r.InviteExpireHours = p.ReadInt();
            r.RejoinCooldownHours = p.ReadInt();
            r.AllowApplications = p.ReadBool();
            r.GuildWards = p.ReadBool();
            r.GuildChat = p.ReadBool();
            r.BlockedVaultItems = p.ReadString();
            r.Emblems = p.ReadString();
            r.LevelXpBase = p.ReadInt();
            r.LevelXpGrowth = p.ReadSingle();
            r.MaxLevel = p.ReadInt();
            r.PointsPerLevel = p.ReadInt();
            r.StartingPoints = p.ReadInt();
            r.ActivityXpMultiplier = p.ReadSingle();
            r.XpBossFirstKill = p.ReadInt();
            r.XpBossKill = p.ReadInt();
            r.XpBronze = p.ReadInt();
            r.XpSilver = p.ReadInt();
            r.XpGold = p.ReadInt();
            r.DonationCoinsPerXp = p.ReadInt();
            r.BossNames = p.ReadString();
            r.TerritoryClaim = p.ReadBool();
            r.TerritoryBarrier = p.ReadBool();
            r.AlliesCanEnter = p.ReadBool();
            r.TerritoryLevelling = p.ReadBool();
            r.UpgradeOnlyAtBanner = p.ReadBool();
            r.TerritoryBaseSize = p.ReadSingle();
            r.TerritorySizePerUpgrade = p.ReadSingle();
            r.TerritoryGap = p.ReadSingle();
            r.VaultSlotsPerUpgrade = p.ReadInt();
            r.MembersPerUpgrade = p.ReadInt();
            r.BannerRecipe = p.ReadString();
            r.ShareMemberPositions = p.ReadBool();
            r.MaxGuildPins = p.ReadInt();
            r.IntruderAlerts = p.ReadBool();
            r.WarEnablesPvP = p.ReadBool();
            r.NoFriendlyFire = p.ReadBool();
            r.UpgradeCosts = ReadMap(p);
            return r;
        }

        private static void WriteMap(ZPackage p, Dictionary<string, string> m)
        {
            // A count prefix followed by that many key and value strings.
            p.Write(m.Count);
            foreach (KeyValuePair<string, string> kv in m)
            {
                p.Write(kv.Key);
                p.Write(kv.Value);
            }
        }

        private static Dictionary<string, string> ReadMap(ZPackage p)
        {
            Dictionary<string, string> m = new Dictionary<string, string>();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                // C# evaluates the indexer argument before the assigned value, so the key is read
                // before its value, matching WriteMap. A repeated key keeps the last value.
                m[p.ReadString()] = p.ReadString();
            }
            return m;
        }
    }
}
