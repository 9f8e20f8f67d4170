/*
 * Attributes holds the catalogue of attribute definitions and turns a character's rank in each one
 * into a bonus value. Value is the entry point the game patches read. It checks that a local
 * player is loaded and progression is ready, looks the definition up by id, checks that it is
 * open, and then passes Progression's rank to ValueAt. ValueAt applies the per-rank value, realm-0
 * scaling by level and Ascendance, and the Limit cap. Open, OpensAtLevel, Playable and MaxRank
 * gate attributes by level and realm, Cost and CostOf price ranks, and ResistPct shapes resist
 * values before the incoming-damage patch scales hits. The only shared state is LastCritAt, which
 * the outgoing damage patch writes on each critical hit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalbeBex.UI
{
    public static class Attributes
    {
        // ---- catalogue ----
        // PerRank is the bonus per rank. Limit > 0 caps the bonus with a
        // flat ceiling (Featherfall: 90).
        public static readonly List<AttrDef> All = new List<AttrDef>
        {
            new AttrDef { Id = "vitality",  Name = "Vitality",  Icon = "ph-heart",           PerRank = 5f, MaxRank = 10, Unit = " health",
                Desc = "Raises your maximum health." },
            new AttrDef { Id = "endurance", Name = "Endurance", Icon = "ph-lightning",        PerRank = 5f, MaxRank = 10, Unit = " stamina",
                Desc = "Raises your maximum stamina." },
            new AttrDef { Id = "arcana",        Name = "Arcana",          Icon = "ph-sparkle",         PerRank = 5f, MaxRank = 10, Unit = " eitr",
                Desc = "Raises your maximum eitr." },
            new AttrDef { Id = "recovery",      Name = "Recovery",        Icon = "ph-first-aid",       PerRank = 5f, MaxRank = 10, Unit = "% health regen",  Percent = true,
                Desc = "Health comes back faster." },
            new AttrDef { Id = "wind",          Name = "Second Wind",     Icon = "ph-wind",            PerRank = 5f, MaxRank = 10, Unit = "% stamina regen", Percent = true,
                Desc = "Stamina comes back faster." },
            new AttrDef { Id = "focus",         Name = "Focus",           Icon = "ph-drop",            PerRank = 5f, MaxRank = 10, Unit = "% eitr regen",    Percent = true,
                Desc = "Eitr comes back faster." },
            new AttrDef { Id = "packhorse",     Name = "Packhorse",       Icon = "ph-backpack",        PerRank = 15f, MaxRank = 10, Unit = " carry weight",
                Desc = "Carry more before you're encumbered." },
            new AttrDef { Id = "swiftness",     Name = "Swiftness",       Icon = "ph-sneaker-move",    PerRank = 1f,  MaxRank = 5,  Unit = "% move speed",   Percent = true,
                Desc = "Jog and run a little faster." },
            new AttrDef { Id = "toughness",     Name = "Toughness",       Icon = "ph-shield-check",    PerRank = 2f,  MaxRank = 10, Unit = "% physical resist", Percent = true,
                Desc = "Take less blunt, slash and pierce damage. Past 20 % it flattens out towards 95 %." },
            new AttrDef { Id = "warding",       Name = "Warding",         Icon = "ph-flame",           PerRank = 2f,  MaxRank = 10, Unit = "% elemental resist", Percent = true,
                Desc = "Take less fire, frost, lightning, poison and spirit damage. Past 20 % it flattens out towards 95 %." },
            new AttrDef { Id = "precision",     Name = "Precision",       Icon = "ph-crosshair-simple", PerRank = 1f,  MaxRank = 10, Unit = "% crit chance",  Percent = true,
                Desc = "Your hits can land as critical hits (up to 100 %)." },
            new AttrDef { Id = "ferocity",      Name = "Ferocity",        Icon = "ph-sword",           PerRank = 10f, MaxRank = 10, Unit = "% crit damage",  Percent = true,
                Desc = "Critical hits deal more (base +50 %)." },
            new AttrDef { Id = "might",         Name = "Might",           Icon = "ph-hand-fist",       PerRank = 2f,  MaxRank = 10, Unit = "% physical damage", Percent = true,
                Desc = "Weapons, arrows and fists hit harder." },
            new AttrDef { Id = "sorcery",       Name = "Sorcery",         Icon = "ph-magic-wand",      PerRank = 2f,  MaxRank = 10, Unit = "% magic damage", Percent = true,
                Desc = "Elemental and blood magic hit harder." },
            new AttrDef { Id = "wisdom",        Name = "Wisdom",          Icon = "ph-book-open",       PerRank = 3f,  MaxRank = 10, Unit = "% XP",           Percent = true, Fixed = true,
                Desc = "Earn more player XP from everything. Capped at 10 ranks in every realm, so it can't shortcut the climb." },

            // From the Foundation Realm on.
            new AttrDef { Id = "lifesteal",     Realm = 1, Level = 100, Name = "Lifesteal",     Icon = "ph-drop-half",          PerRank = 0.05f, Limit = 50f,  Unit = "% lifesteal",                         Percent = true,
                Desc = "Heal for part of the damage you deal. Opens in the Foundation Realm; up to 50 %." },
            new AttrDef { Id = "flow",          Realm = 1, Level = 100, Name = "Flow",          Icon = "ph-waves",              PerRank = 0.05f, Limit = 50f,  Unit = "% less stamina and eitr used",          Percent = true,
                Desc = "Attacks, dodges, blocks and spells cost less stamina and eitr. Opens in the Foundation Realm; up to 50 %." },

            // From the Divine Realm on.
            new AttrDef { Id = "thorns",        Realm = 2, Level = 1000, Name = "Thorns",       Icon = "ph-plant",              PerRank = 0.1f,  Limit = 50f,  Unit = "% damage returned",                   Percent = true,
                Desc = "Whoever hits you takes part of that damage back. Opens in the Divine Realm; up to 50 %." },
            new AttrDef { Id = "ascendance",    Realm = 2, Level = 1000, Name = "Ascendance",   Icon = "ph-sun",                PerRank = 0.1f,  Limit = 100f, Unit = "% to all attributes",                 Percent = true,
                Desc = "Raises the bonus of every other attribute except Wisdom. Opens in the Divine Realm; up to +100 %." },

            // Realm 0 -- opening level by level
            new AttrDef { Id = "brawn",         Level = 10,  Name = "Brawn",         Icon = "ph-barbell",          PerRank = 1f, Unit = "% melee damage",            Percent = true,
                Desc = "Melee weapons and fists hit harder. Opens at level 10." },
            new AttrDef { Id = "marksman",      Level = 20,  Name = "Marksman",      Icon = "ph-crosshair",        PerRank = 1f, Unit = "% ranged damage",           Percent = true,
                Desc = "Arrows, bolts and thrown weapons hit harder. Opens at level 20." },
            new AttrDef { Id = "hunter",        Level = 30,  Name = "Hunter",        Icon = "ph-paw-print",        PerRank = 1f, Unit = "% damage to creatures",     Percent = true,
                Desc = "Creatures take more damage from you. Opens at level 30." },
            new AttrDef { Id = "fireblood",     Level = 40,  Name = "Fireblood",     Icon = "ph-fire",             PerRank = 1f, Unit = "% fire resist",             Percent = true,
                Desc = "Take less fire damage (flattens out towards 95 %). Opens at level 40." },
            new AttrDef { Id = "frostborn",     Level = 50,  Name = "Frostborn",     Icon = "ph-snowflake",        PerRank = 1f, Unit = "% frost resist",            Percent = true,
                Desc = "Take less frost damage (flattens out towards 95 %). Opens at level 50." },
            new AttrDef { Id = "antidote",      Level = 60,  Name = "Antidote",      Icon = "ph-flask",            PerRank = 1f, Unit = "% poison resist",           Percent = true,
                Desc = "Take less poison damage (flattens out towards 95 %). Opens at level 60." },
            new AttrDef { Id = "featherfall",   Level = 70,  Name = "Featherfall",   Icon = "ph-feather",          PerRank = 2f, Limit = 90f, Unit = "% less fall damage", Percent = true,
                Desc = "Falls hurt less, up to 90 %. Opens at level 70." },
            new AttrDef { Id = "gatherer",      Level = 80,  Name = "Gatherer",      Icon = "ph-basket",           PerRank = 2f, Limit = 200f, Unit = "% gathering XP", Percent = true,
                Desc = "Chopping, mining and picking give more player XP, up to +200 %. Opens at level 80." },

            // Realm 1
            new AttrDef { Id = "executioner",   Level = 100, Realm = 1, Name = "Executioner",   Icon = "ph-skull",                 PerRank = 0.5f, Unit = "% damage to the wounded", Percent = true,
                Desc = "More damage to anything under 30 % health. Opens at level 100." },
            new AttrDef { Id = "bulwark",       Level = 150, Realm = 1, Name = "Bulwark",        Icon = "ph-shield-plus",           PerRank = 0.2f, Limit = 60f, Unit = "% less damage from creatures", Percent = true,
                Desc = "Creatures hurt you less, up to 60 %. Opens at level 150." },
            new AttrDef { Id = "duelist",       Level = 200, Realm = 1, Name = "Duelist",        Icon = "ph-sword",                 PerRank = 0.3f, Unit = "% damage to players",     Percent = true,
                Desc = "Other players take more damage from you. Opens at level 200." },
            new AttrDef { Id = "warden",        Level = 300, Realm = 1, Name = "Warden",         Icon = "ph-shield-chevron",        PerRank = 0.2f, Limit = 60f, Unit = "% less damage from players",  Percent = true,
                Desc = "Other players hurt you less, up to 60 %. Opens at level 300." },
            new AttrDef { Id = "stormcaller",   Level = 450, Realm = 1, Name = "Stormcaller",    Icon = "ph-cloud-lightning",       PerRank = 0.3f, Unit = "% of each hit as lightning", Percent = true,
                Desc = "Your hits carry extra lightning damage. Opens at level 450." },
            new AttrDef { Id = "frostbite",     Level = 600, Realm = 1, Name = "Frostbite",      Icon = "ph-snowflake",             PerRank = 0.3f, Unit = "% of each hit as frost", Percent = true,
                Desc = "Your hits carry extra frost damage. Opens at level 600." },
            new AttrDef { Id = "rejuvenation",  Level = 800, Realm = 1, Name = "Rejuvenation",   Icon = "ph-first-aid-kit",         PerRank = 0.5f, Unit = "% healing received",      Percent = true,
                Desc = "Every heal on you is stronger: food, meads, lifesteal, staffs. Opens at level 800." },

            // Realm 2
            new AttrDef { Id = "godslayer",     Level = 1000, Realm = 2, Name = "Godslayer",     Icon = "ph-crown",                 PerRank = 1f,   Unit = "% damage to bosses",      Percent = true,
                Desc = "Bosses take more damage from you. Opens at level 1000." },
            new AttrDef { Id = "titan",         Level = 1150, Realm = 2, Name = "Titan",         Icon = "ph-person-simple",         PerRank = 0.2f, Limit = 200f, Unit = "% max health",        Percent = true,
                Desc = "Multiplies your whole health pool, up to +200 %. Opens at level 1150." },
            new AttrDef { Id = "boundless",     Level = 1300, Realm = 2, Name = "Boundless",     Icon = "ph-infinity",              PerRank = 0.2f, Limit = 200f, Unit = "% max stamina and eitr", Percent = true,
                Desc = "Multiplies your stamina and eitr pools, up to +200 %. Opens at level 1300." },
            new AttrDef { Id = "celestial",     Level = 1500, Realm = 2, Name = "Celestial Ward", Icon = "ph-moon-stars",           PerRank = 0.05f, Limit = 40f, Unit = "% less damage taken", Percent = true,
                Desc = "Every hit on you is weaker, up to 40 %. Opens at level 1500." },
            new AttrDef { Id = "heavensedge",   Level = 1750, Realm = 2, Name = "Heaven's Edge", Icon = "ph-star",                  PerRank = 0.3f, Unit = "% all damage",            Percent = true,
                Desc = "Everything you hit takes more damage. Opens at level 1750." }
        };

        /// <summary>
        /// Display text for the price schedule. It is kept by hand, so it must be changed together
        /// with the thresholds in Cost.
        /// </summary>
        public const string CostNote = "1, then 2 · 3 · 5 points";

        // Time of the local player's last critical hit.
        public static float LastCritAt = -99f;

        // ---- queries ----

        public static AttrDef Get(string id)
        {
            // List.Find scans the list in order and returns the first match, or null for an
            // unknown id. ValueAt and Value turn that null into 0, so a misspelled id in a patch
            // quietly gives no bonus rather than an error. Ids must stay unique for the first
            // match to be the right one.
            return All.Find(d => d.Id == id);
        }

        // How much a rank costs: 1, then 2 · 3 · 5.
        public static int Cost(int rank)
        {
            // The argument is the zero-based index of the rank being bought: ranks 0 to 4 cost 1,
            // ranks 5 to 9 cost 2, ranks 10 to 99 cost 3, and rank 100 onwards costs 5.
            if (rank < 5) return 1;
            if (rank < 10) return 2;
            if (rank < 100) return 3;
            return 5;
        }

        // Whole cost of taking `ranks` ranks on, starting from `from`.
        public static int CostOf(int from, int ranks)
        {
            // Sums Cost for each rank from `from` up to from + ranks - 1. Example: from 3 with
            // ranks 4 prices ranks 3, 4, 5 and 6 as 1 + 1 + 2 + 2 = 6. Zero or negative ranks give
            // 0.
            int cost = 0;
            for (int i = 0; i < ranks; i++) cost += Cost(from + i);
            return cost;
        }

        // What a rank is actually worth. Realm-0 attributes that aren't
        // fixed additionally scale with the level and with Ascendance;
        // Limit caps the result.
        public static float ValueAt(AttrDef d, int rank)
        {
            // A missing definition (the null Get returns for an unknown id) and a rank of zero or
            // less are both worth nothing.
            if (d == null || rank <= 0) return 0f;
            float v = rank * d.PerRank;
            // Only realm-0 attributes that are not Fixed get the Realms.AttrMult level multiplier
            // and the Ascendance factor. Wisdom (Fixed) and every realm-1 or realm-2 attribute,
            // Ascendance included, are worth exactly rank times PerRank before the cap, so
            // Ascendance never scales itself.
            if (!d.Fixed && d.Realm == 0)
            {
                AttrDef asc = Get("ascendance");
                // Ascendance's bonus is computed inline from its raw rank, without the Open check
                // that Value applies, and is capped at its Limit of 100. Example: rank 500 gives
                // 500 * 0.1 = 50, a factor of 1.5. Rank 2000 gives 200, which is capped to 100, a
                // factor of 2.
                float asx = Mathf.Min(asc.Limit, Progression.Rank(asc.Id) * asc.PerRank);
                v *= Realms.AttrMult(Progression.Level) * (1f + asx / 100f);
            }
            // The cap comes after all scaling, so a boosted attribute still stops at Limit.
            // Featherfall at 50 ranks is 100 before scaling, and any scaled product above 90 is
            // cut to 90. A Limit of 0 means no cap.
            return d.Limit > 0f ? Mathf.Min(d.Limit, v) : v;
        }

        // Resist curve: linear up to 20 %, then flattening out towards 95 %.
        public static float ResistPct(float v)
        {
            // Values up to 20 pass through unchanged, including zero or negative ones. Above 20
            // the extra is squashed exponentially with a scale of 300, so the curve is continuous
            // at 20 and only approaches 95. Example: 50 gives 20 + 75 * (1 - e^-0.1), about 27.1.
            // An input of 320 gives 20 + 75 * (1 - e^-1), about 67.4.
            if (v <= 20f) return v;
            return 20f + 75f * (1f - Mathf.Exp(-(v - 20f) / 300f));
        }

        // Open = playable and the level it opens at is reached.
        public static bool Open(AttrDef d)
        {
            // Reads Progression.Level directly rather than the Level property below, which is the
            // one guarded by the local-player and Ready check.
            return Playable(d) && Progression.Level >= OpensAtLevel(d);
        }

        // From the attribute's own level, never below the realm's gate.
        public static int OpensAtLevel(AttrDef d)
        {
            // Taking the Max of the attribute's own Level and its realm's opening level means a
            // stat declared below its realm's gate opens only at the gate.
            return Mathf.Max(d.Level, Realms.OpensAt(d.Realm));
        }

        // Attributes opening above level 250 can never be taken.
        public static bool Playable(AttrDef d)
        {
            // Compares the same opening level against Realms.MaxLevel. An attribute that fails
            // this check is closed by Open and gets MaxRank 0 at any player level.
            return OpensAtLevel(d) <= Realms.MaxLevel;
        }

        // 0 until the attribute is open; fixed attributes keep their own
        // cap, the rest follow the level.
        public static int MaxRank(AttrDef d)
        {
            if (!Open(d)) return 0;  // gated or above the game cap
            // Only Fixed attributes read their own MaxRank field, which holds Wisdom at 10 ranks.
            // For the rest, the ceiling comes from Realms.Cap at the current level, so it moves as
            // the player levels.
            return d.Fixed ? d.MaxRank : Realms.Cap(Progression.Level);
        }

        // The level a stat opens at, for every tooltip.
        public static string OpensAt(AttrDef d)
        {
            return "Opens at level " + OpensAtLevel(d);
        }

        // The level to read for prices and caps: 0 before a character is
        // loaded.
        public static int Level
        {
            get
            {
                // Returns 0 when there is no local player or progression is not yet Ready. The
                // pool, speed and damage patches pass this value to the Realms innate-bonus and
                // regen functions.
                Player p = Player.m_localPlayer;
                return (p != null && Progression.Ready(p)) ? Progression.Level : 0;
            }
        }

        // The player's actual bonus for an effect id, as the UI sees it
        // (realm scaling included). 0 with no character loaded.
        public static float Value(string id)
        {
            // Every patch calls this on each event, so each call repeats the linear Get lookup.
            // Four conditions each return 0: no local player, an unknown id, progression not
            // ready, or an attribute that is not open. Bonuses therefore vanish before load and
            // for gated stats, whatever rank is recorded.
            Player p = Player.m_localPlayer;
            AttrDef d = Get(id);
            if (p == null || d == null || !Progression.Ready(p) || !Open(d)) return 0f;
            // The rank comes from Progression under the same id, and ValueAt adds realm scaling
            // and the Limit cap.
            return ValueAt(d, Progression.Rank(id));
        }
    }
}
