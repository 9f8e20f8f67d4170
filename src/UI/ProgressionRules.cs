/*
 * Holds the tunable numbers for XP, balance and creature levels, and moves them between the
 * BepInEx config file, a cached local copy and network packets. Bind must run first to create the
 * static config entries; until then FromConfig hands back the field defaults. Readers go through
 * Current, which on a connected client prefers the rules the server pushed through SetSynced and
 * otherwise rebuilds from config at most once a second. Write and Read serialise every field in
 * one fixed order behind a version number, so the two methods must change together.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GalbeBex.UI
{
    /// <summary>Knobs for the progression features — the server's rules win for XP amounts.</summary>
    public class ProgressionRules
    {
        /// <summary>
        /// The field initialisers are the only source of defaults. Bind reads them from a fresh
        /// instance, and FromConfig and Read also start from them. Changing a value here therefore
        /// changes the config default and also what an unbound config or an older packet falls back
        /// to.
        /// </summary>
        public float XpMultiplier = 1f;
        public float KillXpPerHealth = 0.25f;        // creature max health → XP
        public float BossXpMultiplier = 2f;
        public float StarXpBonus = 0.5f;             // extra XP per creature star

        /// <summary>Guildmates within this radius (metres) of a kill share its XP, hit or not.</summary>
        public float ShareRadius = 40f;

        /// <summary>A group of n players gets (1 + this × (n-1)) of the XP, split between them
        /// (0.1 = +10 % per extra guildmate).</summary>
        public float GroupBonusPerMember = 0.1f;
        /// <summary>Cap on that bonus (0.5 = at most +50 %, so big raids plateau).</summary>
        public float MaxGroupBonus = 0.5f;
        /// <summary>
        /// Integer fields travel through the int overloads of ZPackage in Write and Read, so
        /// changing a field's type means changing both methods in step.
        /// </summary>
        public int WarKillXp = 150;                  // player XP for killing an enemy-guild member
        public int WarKillGuildXp = 25;              // guild XP for the *killer's* guild per war kill
        public float RestedXpBonus = 0.3f;           // extra while Rested
        public float GatherXpPerHealth = 0.04f;      // chop / pickaxe damage on trees & rocks
        public float PickXp = 1f;                    // per thing picked up
        public float PvPEffectFactor = 1f;           // resists & crit apply at this fraction against players
        /// <summary>
        /// Units follow the config descriptions: PerkCost is in stat points, RespecCoins is in
        /// coins with 0 meaning free, and SecondLifeCooldown is in seconds.
        /// </summary>
        public int PerkCost = 5;
        public int RespecCoins = 500;
        public float SecondLifeCooldown = 600f;
        public bool SecondLifeInPvP = false;
        public bool MasterBuilderOwnTerritoryOnly = true;
        public float GlideFallSpeed = 4f;            // m/s while gliding

        // creature levels by distance
        public bool CreatureLevels = true;           // creatures get levels 1-2000 (with realms, elites and affixes)
        /// <summary>
        /// This class only stores and ships the creature ring settings and computes no level from
        /// them. With the defaults the ring runs from vanilla inside 300 m to level 250 at 10000 m.
        /// </summary>
        public int CreatureEdgeLevel = 250;          // level at EdgeRadius
        public float CreatureSafeRadius = 300f;      // vanilla near the stone circle
        public float CreatureEdgeRadius = 10000f;
        public float CreatureCurve = 2.2f;           // 1 = evenly, higher = slow near stones / steep near the edge
        /// <summary>
        /// Both chances are fractions: 0.05 is 5 % and 0.005 is 0.5 %.
        /// </summary>
        public float EliteChance = 0.05f;
        public float AscendedChance = 0.005f;
        public float SectorLevelsPerSqrtKill = 2f;   // killing raises levels around you
        public float CreatureLootMax = 10f;          // loot multiplier cap (scales with creature level)

        /// <summary>
        /// There is one static entry per field, and only Bind assigns them. FromConfig tests _xpMul
        /// alone for null, so every entry must be bound in the same Bind call.
        /// </summary>
        static ConfigEntry<float> _xpMul, _killXp, _bossMul, _starBonus, _shareRadius, _groupBonus, _maxGroup, _rested, _gather, _pick, _pvp,
            _slCooldown, _glide;
        static ConfigEntry<int> _warXp, _warGuildXp, _perkCost, _respec;
        static ConfigEntry<bool> _slPvp, _mbOwn;
        static ConfigEntry<bool> _cOn; static ConfigEntry<int> _cEdge;
        static ConfigEntry<float> _cSafe, _cEdgeR, _cCurve, _cElite, _cAsc, _cSector, _cLoot;

        /// <summary>Binds the progression settings in the config file, with the class defaults.</summary>
        public static void Bind(ConfigFile c)
        {
            // A throwaway instance supplies the default for each entry, which keeps the config
            // defaults equal to the field initialisers.
            var d = new ProgressionRules();
            // The section and key strings name the stored setting. BepInEx matches saved values by
            // them, so renaming either one makes existing config files fall back to the default.
            _xpMul = c.Bind("Progression - XP", "XpMultiplier", d.XpMultiplier, "Multiplies all player XP from kills, gathering and war.");
            _killXp = c.Bind("Progression - XP", "KillXpPerHealth", d.KillXpPerHealth, "Creature kill XP = its max health × this (a Greydwarf ≈ 10, a Troll ≈ 150).");
            _bossMul = c.Bind("Progression - XP", "BossXpMultiplier", d.BossXpMultiplier, "Extra multiplier for bosses.");
            _starBonus = c.Bind("Progression - XP", "StarXpBonus", d.StarXpBonus, "Extra XP per creature star (0.5 = +50 % per star).");
            _shareRadius = c.Bind("Progression - XP", "ShareRadius", d.ShareRadius, "Guildmates within this many metres of a kill share its XP, even if they didn't hit it.");
            _groupBonus = c.Bind("Progression - XP", "GroupBonusPerMember", d.GroupBonusPerMember, "A group of n players gets (1 + this × (n-1)) of the XP, split between them.");
            _maxGroup = c.Bind("Progression - XP", "MaxGroupBonus", d.MaxGroupBonus, "Cap on the group bonus.");
            _warXp = c.Bind("Progression - XP", "WarKillXp", d.WarKillXp, "Player XP for killing a member of a guild yours is at war with (shared like creature XP). 0 = off.");
            _warGuildXp = c.Bind("Progression - XP", "WarKillGuildXp", d.WarKillGuildXp, "Guild XP for the killer's guild per war kill.");
            _rested = c.Bind("Progression - XP", "RestedXpBonus", d.RestedXpBonus, "Extra XP while Rested (0.3 = +30 %).");
            _gather = c.Bind("Progression - XP", "GatherXpPerHealth", d.GatherXpPerHealth, "XP per point of chop / pickaxe damage dealt to trees, logs and rocks.");
            _pick = c.Bind("Progression - XP", "PickXp", d.PickXp, "XP for each thing picked (berries, mushrooms, flint…).");
            // The key here is PvPAttributeFactor while the field is PvPEffectFactor. The key is
            // what is stored in the file.
            _pvp = c.Bind("Progression - Balance", "PvPAttributeFactor", d.PvPEffectFactor, "Resistance and critical-hit attributes work at this fraction in fights between players (1 = full power, so a higher realm really is stronger).");
            _perkCost = c.Bind("Progression - Balance", "PerkCost", d.PerkCost, "Stat points to unlock a perk.");
            _respec = c.Bind("Progression - Balance", "RespecCoins", d.RespecCoins, "Coins to reset all attributes, perks and bought skill levels (0 = free).");
            _slCooldown = c.Bind("Progression - Balance", "SecondLifeCooldown", d.SecondLifeCooldown, "Seconds before Second Life can save you again.");
            _slPvp = c.Bind("Progression - Balance", "SecondLifeInPvP", d.SecondLifeInPvP, "Let Second Life save you from a killing blow dealt by a player.");
            _mbOwn = c.Bind("Progression - Balance", "MasterBuilderOwnTerritoryOnly", d.MasterBuilderOwnTerritoryOnly, "Master Builder only works inside your own guild's territory.");
            _glide = c.Bind("Progression - Balance", "GlideFallSpeed", d.GlideFallSpeed, "Fall speed (m/s) while gliding with Raven's Glide.");
            _cOn = c.Bind("Progression - Creatures", "CreatureLevels", d.CreatureLevels, "Creatures get levels 1-2000 (with realms, elites and affixes) by distance from the stone circle.");
            _cEdge = c.Bind("Progression - Creatures", "EdgeLevel", d.CreatureEdgeLevel, "Creature level at EdgeRadius.");
            _cSafe = c.Bind("Progression - Creatures", "SafeRadius", d.CreatureSafeRadius, "Metres around the stone circle where creatures stay vanilla.");
            _cEdgeR = c.Bind("Progression - Creatures", "EdgeRadius", d.CreatureEdgeRadius, "Distance (m) where creatures reach EdgeLevel.");
            _cCurve = c.Bind("Progression - Creatures", "Curve", d.CreatureCurve, "How levels rise with distance: 1 = evenly, higher = slow near the centre and steep near the edge.");
            _cElite = c.Bind("Progression - Creatures", "EliteChance", d.EliteChance, "Chance a creature is an Elite: a stage above its ring.");
            _cAsc = c.Bind("Progression - Creatures", "AscendedChance", d.AscendedChance, "Chance a creature is Ascended: a whole realm above its ring.");
            _cSector = c.Bind("Progression - Creatures", "SectorLevelsPerSqrtKill", d.SectorLevelsPerSqrtKill, "Killing raises creature levels in that area: + this × the square root of the kills there.");
            _cLoot = c.Bind("Progression - Creatures", "LootMax", d.CreatureLootMax, "Loot multiplier for the strongest creatures (scales with level).");
        }

        /// <summary>
        /// _synced is the copy pushed from the server, and _local is the config-built copy that
        /// Current caches.
        /// </summary>
        static ProgressionRules _synced, _local;    // client side: the server's pushed rules
        /// <summary>
        /// Starts far in the past, so the first age check in Current already counts the cache as
        /// stale.
        /// </summary>
        static float _localAt = -99f;

        /// <summary>
        /// Builds a new instance on every call, so a caller holds a snapshot that later config
        /// edits won't change.
        /// </summary>
        public static ProgressionRules FromConfig()
        {
            var p = new ProgressionRules();
            // Before Bind runs, the entries are null and reading .Value would throw, so the class
            // defaults are returned instead.
            if (_xpMul == null) return p;           // not bound yet
            p.XpMultiplier = _xpMul.Value; p.KillXpPerHealth = _killXp.Value; p.BossXpMultiplier = _bossMul.Value;
            p.StarXpBonus = _starBonus.Value; p.ShareRadius = _shareRadius.Value; p.GroupBonusPerMember = _groupBonus.Value;
            p.MaxGroupBonus = _maxGroup.Value; p.WarKillXp = _warXp.Value; p.WarKillGuildXp = _warGuildXp.Value;
            p.RestedXpBonus = _rested.Value; p.GatherXpPerHealth = _gather.Value;
            p.PickXp = _pick.Value; p.PvPEffectFactor = _pvp.Value; p.PerkCost = _perkCost.Value;
            p.RespecCoins = _respec.Value; p.SecondLifeCooldown = _slCooldown.Value; p.SecondLifeInPvP = _slPvp.Value;
            p.MasterBuilderOwnTerritoryOnly = _mbOwn.Value; p.GlideFallSpeed = _glide.Value;
            p.CreatureLevels = _cOn.Value; p.CreatureEdgeLevel = _cEdge.Value; p.CreatureSafeRadius = _cSafe.Value;
            p.CreatureEdgeRadius = _cEdgeR.Value; p.CreatureCurve = _cCurve.Value; p.EliteChance = _cElite.Value;
            p.AscendedChance = _cAsc.Value; p.SectorLevelsPerSqrtKill = _cSector.Value; p.CreatureLootMax = _cLoot.Value;
            return p;
        }

        /// <summary>
        /// Stores or drops the server's rules. Current only consults them on a client, so setting
        /// them on the server does not change what the server reads.
        /// </summary>
        public static void SetSynced(ProgressionRules r) { _synced = r; }
        public static void ClearSynced() { _synced = null; }

        /// <summary>
        /// Gameplay code reads the rules through this property. It returns shared instances, so a
        /// caller that edits fields changes what other callers see until the next refresh.
        /// </summary>
        public static ProgressionRules Current
        {
            get
            {
                // A client that has synced rules uses them as they are. A server, a run where
                // ZNet.instance is null, or a client that hasn't synced yet falls through to the
                // local config.
                if (ZNet.instance != null && !ZNet.instance.IsServer() && _synced != null) return _synced;
                // Rebuilds the local copy when none exists or when it is more than one second old
                // in unscaled time, so config edits show up within about a second without reading
                // every entry on each access. For example, a copy built at t=10.0 is reused at
                // 10.5 and rebuilt at 11.2.
                if (_local == null || Time.unscaledTime - _localAt > 1f) { _local = FromConfig(); _localAt = Time.unscaledTime; }
                return _local;
            }
        }

        /// <summary>
        /// Writes the version first and then each field in the order Read expects. Each bool, int
        /// or float slot must be read back with ReadBool, ReadInt or ReadSingle to match.
        /// </summary>
        public void Write(ZPackage p)
        {
            // Read gates the creature block on this number. New fields therefore go at the end,
            // behind a higher version and a matching check in Read.
            p.Write(2); // version (2 adds creature-level fields)
            p.Write(XpMultiplier); p.Write(KillXpPerHealth); p.Write(BossXpMultiplier); p.Write(StarXpBonus);
            p.Write(ShareRadius); p.Write(GroupBonusPerMember); p.Write(MaxGroupBonus); p.Write(WarKillXp); p.Write(WarKillGuildXp); p.Write(RestedXpBonus);
            p.Write(GatherXpPerHealth); p.Write(PickXp); p.Write(PvPEffectFactor); p.Write(PerkCost);
            p.Write(RespecCoins); p.Write(SecondLifeCooldown); p.Write(SecondLifeInPvP); p.Write(MasterBuilderOwnTerritoryOnly);
            p.Write(GlideFallSpeed);
            p.Write(CreatureLevels); p.Write(CreatureEdgeLevel); p.Write(CreatureSafeRadius); p.Write(CreatureEdgeRadius);
            p.Write(CreatureCurve); p.Write(EliteChance); p.Write(AscendedChance); p.Write(SectorLevelsPerSqrtKill); p.Write(CreatureLootMax);
        }

        /// <summary>
        /// Starts from the class defaults, so any field an older packet lacks keeps its default
        /// value.
        /// </summary>
        public static ProgressionRules Read(ZPackage p)
        {
            var r = new ProgressionRules();
            // The version is read first and only decides whether the creature block follows.
            int v = p.ReadInt();
            r.XpMultiplier = p.ReadSingle(); r.KillXpPerHealth = p.ReadSingle(); r.BossXpMultiplier = p.ReadSingle(); r.StarXpBonus = p.ReadSingle();
            r.ShareRadius = p.ReadSingle(); r.GroupBonusPerMember = p.ReadSingle(); r.MaxGroupBonus = p.ReadSingle(); r.WarKillXp = p.ReadInt(); r.WarKillGuildXp = p.ReadInt(); r.RestedXpBonus = p.ReadSingle();
            r.GatherXpPerHealth = p.ReadSingle(); r.PickXp = p.ReadSingle(); r.PvPEffectFactor = p.ReadSingle(); r.PerkCost = p.ReadInt();
            r.RespecCoins = p.ReadInt(); r.SecondLifeCooldown = p.ReadSingle(); r.SecondLifeInPvP = p.ReadBool(); r.MasterBuilderOwnTerritoryOnly = p.ReadBool();
            r.GlideFallSpeed = p.ReadSingle();
            // A version-1 packet ends after GlideFallSpeed, so its creature settings stay at the
            // defaults, for example CreatureLevels true and CreatureEdgeLevel 250.
            if (v >= 2)
            {
                r.CreatureLevels = p.ReadBool(); r.CreatureEdgeLevel = p.ReadInt(); r.CreatureSafeRadius = p.ReadSingle(); r.CreatureEdgeRadius = p.ReadSingle();
                r.CreatureCurve = p.ReadSingle(); r.EliteChance = p.ReadSingle(); r.AscendedChance = p.ReadSingle(); r.SectorLevelsPerSqrtKill = p.ReadSingle(); r.CreatureLootMax = p.ReadSingle();
            }
            return r;
        }
    }
}
