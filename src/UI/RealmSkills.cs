/*
 * Holds the fixed catalogue of realm skills and each skill's saved state (level, leftover
 * progress, bought levels, points paid, best level) in a static dictionary keyed by skill id.
 * Training adds progress scaled by the game's skill gain rate and turns it into levels along a
 * rising curve, stopping at the realm cap for the player's level. Buying adds levels at a point
 * cost that Refund can take back without touching trained levels. Save writes all state into one
 * entry of a string dictionary and Load rebuilds it from there. A Harmony postfix on Player.Update
 * feeds training from activities and calls Tick so pending progress gets saved; because Playable
 * returns false, Open fails for every skill, so Value returns 0 and Train and CanBuy stop early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GalbeBex.UI
{
    // Realm skills are passive magnitudes with their own automatic level-up
    // curve. Levels are gained by training and can also be bought with points;
    // Immortal Body carries an explicit cap.
    public static class RealmSkills
    {
        /// <summary>
        /// Rows are in rising order of unlock level. A limit of 0 means uncapped in ValueAt;
        /// Immortal Body's 50 at 0.1 per level is reached at level 500.
        /// </summary>
        public static readonly List<RealmSkillDef> All = new List<RealmSkillDef>
        {
            // name,level,  id,             icon,               perLevel,unit,                  limit,trainsBy,                      desc
            R("Breathwork",  5,    "breathwork",   "ph-wind",          0.5f,  "% stamina regen",            0,    "Spending stamina",         "Controlled breathing brings stamina back faster."),
            R("Iron Skin",   15,   "ironskin",     "ph-shield",        0.2f,  "% physical resist",          0,    "Taking blunt, slash or pierce hits", "Adds to Toughness: less blunt, slash and pierce damage."),
            R("Earth Craft", 25,   "earthcraft",   "ph-tree",          0.5f,  "% chop and mining damage",   0,    "Chopping trees and mining", "Trees and rock give way faster."),
            R("Meditation",  35,   "meditation",   "ph-flower-lotus",  0.5f,  "% health regen",             0,    "Sitting or being Rested",  "A calm mind mends the body faster."),
            R("Hunter's Eye",50,   "huntereye",    "ph-eye",           0.3f,  "% damage to creatures",      0,    "Earning XP from kills",    "Creatures take more damage from you."),
            R("Fleet Foot",  65,   "fleetfoot",    "ph-sneaker-move",  0.1f,  "% move speed",               0,    "Sprinting",                "Jog and run faster (move speed stays under 2.5×)."),
            R("Spirit Sense",80,   "spiritsense",  "ph-sparkle",       0.5f,  "% eitr regen",               0,    "Spending eitr",            "Eitr flows back faster."),
            R("Qi Refining", 100,  "qirefining",   "ph-drop",          0.5f,  "% max eitr",                 0,    "Spending eitr",            "A deeper pool of eitr."),
            R("Body Refining",150, "bodyrefining", "ph-heartbeat",     0.5f,  "% max health",               0,    "Taking damage",            "A tougher body: more maximum health."),
            R("Blade Intent",200,  "bladeintent",  "ph-sword",         0.5f,  "% melee damage",             0,    "Landing melee hits",       "Weapons and fists strike harder."),
            R("Arrow Intent",300,  "arrowintent",  "ph-crosshair",     0.5f,  "% ranged damage",            0,    "Landing ranged hits",      "Arrows, bolts and thrown weapons strike harder."),
            R("Spell Weaving",400, "spellweaving", "ph-magic-wand",    0.5f,  "% magic damage",             0,    "Landing spells",           "Elemental and blood magic strike harder."),
            R("Elemental Mastery",550, "elemmastery", "ph-lightning",  0.3f,  "% elemental resist",         0,    "Taking elemental damage",  "Adds to Warding: less fire, frost, lightning, poison and spirit damage."),
            R("Critical Insight",700, "critinsight", "ph-target",      0.05f, "% crit chance",              0,    "Landing critical hits",    "Adds to Precision: more of your hits are critical."),
            R("Heavenly Body",1000, "heavenlybody", "ph-person-arms-spread", 0.5f, "% max stamina",         0,    "Spending stamina",         "A body that doesn't tire: more maximum stamina."),
            R("Sky Walking", 1100, "skywalking",   "ph-cloud",         0.5f,  "% flight speed",             0,    "Flying",                   "Sky Stride and Soaring Spell fly faster and cost 0.3 % less per level."),
            R("Divine Wrath",1250, "divinewrath",  "ph-cloud-lightning",0.5f, "% damage to players",       0,    "Hitting other players",    "Other players take more damage from you."),
            R("Immortal Body",1400, "immortalbody", "ph-shield-star",  0.1f,  "% less damage taken", 50f,          "Taking damage",            "Every hit hurts less, up to half."),
            R("Soul Devouring",1600, "soulsight",  "ph-ghost",       0.02f,  "% lifesteal",                0,    "Dealing damage",           "Adds to Lifesteal: heal for part of the damage you deal."),
            R("Ascension",   1800, "ascension",    "ph-sun-horizon",   0.1f,  "% to realm power",           0,    "Earning player XP",        "Raises the realm's own health, stamina, eitr, damage and speed.")
        };

        /// <summary>
        /// Positional factory that keeps each table row on one line; note the argument order puts
        /// name before level and id.
        /// </summary>
        static RealmSkillDef R(string name, int level, string id, string icon, float perLevel, string unit,
                               float limit, string trainsBy, string desc)
        {
            return new RealmSkillDef
            { Id = id, Level = level, Name = name, Icon = icon, PerLevel = perLevel, Unit = unit, Limit = limit, TrainsBy = trainsBy, Desc = desc };
        }

        // On hold: realm skills can be neither trained nor bought.
        public static bool Playable { get { return false; } }

        /// <summary>
        /// Linear search by id; List.Find gives null for an unknown id, which every caller here
        /// checks.
        /// </summary>
        public static RealmSkillDef Get(string id)
        {
            return All.Find(d => d.Id == id);
        }

        /// <summary>
        /// Only skills that were loaded, trained or bought have an entry; a missing entry reads as
        /// level 0, nothing bought and no progress.
        /// </summary>
        static readonly Dictionary<string, S> _s = new Dictionary<string, S>();
        /// <summary>
        /// -1 means nothing unsaved; otherwise the Time.time at which unsaved training progress
        /// first built up.
        /// </summary>
        static float _dirtyAt = -1f;

        /// <summary>
        /// Level counts trained and bought levels together, Bought and Paid track only purchases,
        /// Best is the highest level ever reached, and Acc is leftover progress toward the next
        /// level.
        /// </summary>
        class S
        {
            public int Level, Bought, Paid, Best;
            public float Acc;
        }

        /// <summary>
        /// Creates the entry on first use; read-only paths use TryGetValue instead so they never
        /// add empty entries.
        /// </summary>
        static S Of(string id)
        {
            S s;
            if (!_s.TryGetValue(id, out s)) _s[id] = s = new S();
            return s;
        }

        public static int LevelOf(string id)
        {
            S s;
            return _s.TryGetValue(id, out s) ? s.Level : 0;
        }
        public static int BoughtOf(string id)
        {
            S s;
            return _s.TryGetValue(id, out s) ? s.Bought : 0;
        }
        public static float Progress(string id)
        {
            S s;
            // Fraction toward the next level, e.g. level 0 needs Req(0) = 1, so Acc 0.25 gives
            // 0.25; 0 when there is no state or the skill is at the cap.
            if (!_s.TryGetValue(id, out s) || s.Level >= Realms.Cap(Progression.Level)) return 0f;
            return Mathf.Clamp01(s.Acc / Req(s.Level));
        }

        public static bool Open(RealmSkillDef d)
        {
            return Playable && Progression.Level >= d.Level;
        }

        // Current bonus for a skill, in the skill's Unit (e.g. 25 = +25 %); 0
        // when training is off, the character is not ready, or still locked.
        public static float Value(string id)
        {
            Player p = Player.m_localPlayer;
            RealmSkillDef d = Get(id);
            if (p == null || d == null || !Progression.Ready(p) || !Open(d))
                return 0f;
            // Uses the stored level, which may include bought levels.
            return ValueAt(d, LevelOf(id));
        }

        // Value at a specific level, honouring the per-skill limit.
        public static float ValueAt(RealmSkillDef d, int level)
        {
            // Example: Iron Skin at level 20 gives 20 × 0.2 = 4; Immortal Body at level 600 gives
            // raw 60, cut to its limit of 50.
            float raw = level * d.PerLevel;
            return d.Limit > 0f ? Mathf.Min(d.Limit, raw) : raw;
        }

        // Progress needed to reach level+1
        static float Req(int level)
        {
            // (level+1)^1.5 / 2 + 0.5, so level 0 needs 1, level 3 needs 4.5 and level 8 needs 14.
            return Mathf.Pow(level + 1f, 1.5f) * 0.5f + 0.5f;
        }

        /// <summary>
        /// Key of the single save entry holding every skill.
        /// </summary>
        const string K = "vo_rs"; // id=level:acc:bought:paid:best, comma separated

        internal static void Load(Dictionary<string, string> d)
        {
            // Clearing first means skills missing from the save go back to zero; with no
            // dictionary or no key the tree stays empty.
            _s.Clear();
            string v;
            if (d == null || !d.TryGetValue(K, out v)) return;
            foreach (string part in v.Split(','))
            {
                int eq = part.IndexOf('=');
                // Entries without an id or with fewer than five fields are skipped, unparsable
                // numbers become 0, and a repeated id keeps its last entry.
                if (eq <= 0) continue;
                string[] f = part.Substring(eq + 1).Split(':');
                if (f.Length < 5) continue;
                _s[part.Substring(0, eq)] = new S
                {
                    Level = Int(f[0]), Acc = Flt(f[1]), Bought = Int(f[2]), Paid = Int(f[3]), Best = Int(f[4])
                };
            }
        }

        internal static void Save(Dictionary<string, string> d)
        {
            if (d == null) return;
            // Only skills with a level or some progress are written. Acc uses up to three decimals
            // in invariant culture so Load reads it back the same in any locale.
            d[K] = string.Join(",", _s.Where(kv => kv.Value.Level > 0 || kv.Value.Acc > 0)
                                        .Select(kv => kv.Key + "=" + kv.Value.Level + ":" + kv.Value.Acc.ToString("0.###", CultureInfo.InvariantCulture)
                                                    + ":" + kv.Value.Bought + ":" + kv.Value.Paid + ":" + kv.Value.Best)
                                        .ToArray());
            // Everything is written, so nothing is pending any more.
            _dirtyAt = -1f;
        }
        static int Int(string s)
        {
            int v;
            // Invariant culture matches the format Save writes.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        static float Flt(string s)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        public static void Train(string id, float amount)
        {
            Player p = Player.m_localPlayer;
            RealmSkillDef d = Get(id);
            if (amount <= 0f || p == null || d == null || !Progression.Ready(p) || !Open(d)) return;
            S s = Of(id);
            int cap = Realms.Cap(Progression.Level);
            // At the cap, extra training is discarded instead of banked.
            if (s.Level >= cap) return; // capped either way: the tree stops at the player's level
            // Example: 2 seconds of Meditation at 0.5 per second with a gain rate of 1 adds 1,
            // exactly enough for level 0 to reach 1.
            s.Acc += amount * Game.m_skillGainRate;
            bool gained = false;
            // A single large amount can cross several levels: from level 0 with Acc 6, level 1
            // costs 1 (Acc 5) and level 2 costs about 1.914 (Acc about 3.086); level 3 needs about
            // 3.098, so the loop stops at level 2.
            while (s.Level < cap && s.Acc >= Req(s.Level))
            {
                s.Acc -= Req(s.Level);
                s.Level++;
                gained = true;
                // Banked on the deepest reach, so anything that later returns
                // the progress cannot be farmed back out
                if (s.Level > s.Best)
                { s.Best = s.Level; Progression.AwardSkillXp(Progression.XpFor(s.Level)); }
            }
            if (gained)
            {
                // A level gain is shown and saved at once.
                Progression.GainText = d.Name + " " + s.Level;
                Progression.GainAt = Time.time;
                RaldavexHud.AddFeed(d.Name + " reached level " + s.Level, null);
                Progression.SaveLocal();
            }
            else if (_dirtyAt < 0f)
            {
                // Only the first unsaved gain sets the time, so the 10-second window in Tick
                // counts from then and is not pushed back by later ticks.
                _dirtyAt = Time.time; // flush within a few seconds, never per tick
            }
        }

        internal static void Tick()
        {
            // Saves once unsaved progress is more than 10 seconds old.
            if (_dirtyAt >= 0f && Time.time - _dirtyAt > 10f)
                Progression.SaveLocal();
        }

        // Points needed to buy `levels` levels starting at fromLevel.
        public static int CostOf(int fromLevel, int levels) { return Progression.CostOf(fromLevel, levels); }

        // Reason the skill cannot be bought `levels` more, or null when it can.
        internal static string CanBuy(string id, int levels)
        {
            RealmSkillDef d = Get(id);
            // A null skill and a non-positive count both report "Unknown skill".
            if (d == null || levels <= 0) return "Unknown skill";
            if (!Open(d)) return "Opens at level " + d.Level;
            // The cap counts trained and bought levels together.
            if (LevelOf(id) + levels > Realms.Cap(Progression.Level)) return "Max level";
            return null;
        }

        // Buy records the levels and their cost without checking anything; the
        // caller checks CanBuy first. Bought levels are tracked separately so
        // they can be refunded without touching levels that were trained instead.
        internal static void Buy(string id, int levels)
        {
            S s = Of(id);
            // Cost is taken from the level before the purchase is added.
            int cost = CostOf(s.Level, levels);
            s.Level += levels;
            s.Bought += levels;
            s.Paid += cost;
            // Raises Best without awarding XP, unlike Train.
            if (s.Level > s.Best) s.Best = s.Level;
        }

        // Points currently spent across the whole tree.
        internal static int SpentPoints()
        {
            // Sums Paid over every skill that has state.
            return _s.Values.Sum(s => s.Paid);
        }

        // Take back every bought level.
        internal static void Refund()
        {
            foreach (S s in _s.Values)
            {
                // Trained levels and Acc stay, and Best is kept, so retraining up to a refunded
                // level awards no XP again.
                s.Level = Mathf.Max(0, s.Level - s.Bought);
                s.Bought = 0;
                s.Paid = 0;
            }
        }
    }

    // Train realm skills off activities
    [HarmonyLib.HarmonyPatch]
    internal static class RealmSkillPatches
    {
        /// <summary>
        /// Runs after every Player.Update call, once per frame per player.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        [HarmonyLib.HarmonyPostfix]
        static void Update(Player __instance)
        {
            // Only the local player's activity trains skills.
            if (__instance != Player.m_localPlayer) return;
            // Any exception is caught and dropped so training can never break the player's Update.
            try
            {
                Player p = __instance;
                // Amounts scale with frame time, so Meditation gains 0.5 per second and Fleet Foot
                // and Sky Walking gain 1 per second before the gain rate.
                float dt = Time.deltaTime;
                // Meditation: sitting or rested
                if (p.IsSitting() || p.GetSEMan().GetStatusEffects().Any(se => se is SE_Rested))
                    RealmSkills.Train("meditation", dt * 0.5f);
                // Fleet Foot: running while actually moving
                if (p.IsRunning() && p.GetVelocity().sqrMagnitude > 1f)
                    RealmSkills.Train("fleetfoot", dt);
                // Sky Walking: the realm's own fly state
                if (PerkPatches.Flying)
                    RealmSkills.Train("skywalking", dt);
                // Called every frame so pending progress is saved within about 10 seconds.
                RealmSkills.Tick();
            }
            catch { }
        }
    }
}
