/*
 * Keeps a per-character account level, XP and stat-point pool, and stores it as invariant-culture
 * strings in the player's custom data dictionary. The state lives in static fields that hold one
 * character at a time. MarkLoaded flags a character, and Ready calls Load whenever the asked-for
 * character differs from the one held; the mutating entry points check Ready and then call Save.
 * Skill events and XP sources feed AddXp, which rolls XP over level thresholds and credits points.
 * Spend, Respec and the two migration routines move points between the free pool and attribute,
 * perk and realm-skill ranks, and static popup fields hold the latest gains for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GalbeBex.UI
{
    // The online level system. Your account has a LEVEL (1..250); skills earn
    // PLAYER XP as they level, and player levels grant STAT POINTS - spent in
    // the Character screen (K).
    public static class Progression
    {
        /// <summary>
        /// Stays null until Bind runs; Enabled treats a null entry as switched on.
        /// </summary>
        public static ConfigEntry<bool> EnabledCfg;

        public const bool BuySkills = false;
        /// <summary>
        /// A skill going from 19 to 21 crosses one multiple of 10 and so earns one point.
        /// </summary>
        public const int SkillMilestone = 10;   // every this many trained levels of a skill grants a stat point
        public const int BossPoints = 5;        // one-time award for a first boss kill
        public const int DailyQuestPoints = 1;

        /// <summary>
        /// Save writes these same key strings as literals, so a key renamed here must also be
        /// renamed there, or Load will read a different key than Save writes.
        /// </summary>
        const string K_Level = "vo_plv";
        const string K_Xp = "vo_pxp";
        const string K_Points = "vo_pts";
        const string K_Max = "vo_skmax";
        const string K_Attr = "vo_attr";
        const string K_Perks = "vo_perks";
        const string K_Bought = "vo_bought";
        /// <summary>
        /// K_Single and K_AttrOnly are markers: when Load finds a level key but either marker is
        /// absent, it runs the matching migration.
        /// </summary>
        const string K_SecondLife = "vo_sl";
        const string K_Single = "vo_single";
        const string K_Bonus = "vo_bonus";
        const string K_Bosses = "vo_bosses";
        const string K_AttrOnly = "vo_attronly";

        /// <summary>
        /// Derived from Level on every read, so it rises as the account levels without being
        /// stored.
        /// </summary>
        public static int SkillCap { get { return Realms.Cap(Level); } }
        public static int Level { get; private set; }   // 1..250
        public static long Xp { get; private set; }
        public static int Points { get; private set; }
        public static int BonusPoints { get; private set; }
        /// <summary>
        /// An attribute with no entry reads as rank 0; PerkRank below uses the same fallback.
        /// </summary>
        public static int Rank(string attr) { int r; return _attr.TryGetValue(attr, out r) ? r : 0; }
        public static int PerkRank(string id) { int r; return _perks.TryGetValue(id, out r) ? r : 0; }
        public static bool HasPerk(string id) { return PerkRank(id) > 0; }
        /// <summary>
        /// Returns only the level count (index 0), not the points spent on those levels.
        /// </summary>
        public static int BoughtLevels(Skills.SkillType t) { return _bought.TryGetValue(t, out var b) ? b[0] : 0; }

        /// <summary>
        /// Persisted as a comma list under K_Bosses and refilled by Load, so each prefab pays its
        /// bonus once per character.
        /// </summary>
        static readonly HashSet<string> _bosses = new HashSet<string>();  // boss prefabs slain (one-time bonus each)

        /// <summary>
        /// Resolved once when the type initialises; either may be null, and SkillOf and NextReqF
        /// check for that before invoking.
        /// </summary>
        static readonly MethodInfo M_getSkill = AccessTools.Method(typeof(Skills), "GetSkill",
            new Type[] { typeof(Skills.SkillType) });
        static readonly MethodInfo M_nextReq = AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement");

        /// <summary>
        /// Highest natural level recorded per skill; milestone counts are taken from it and it is
        /// persisted under K_Max.
        /// </summary>
        static readonly Dictionary<Skills.SkillType, int> _max = new Dictionary<Skills.SkillType, int>();   // per-skill natural max reached
        static readonly Dictionary<string, int> _attr = new Dictionary<string, int>();
        static readonly Dictionary<string, int> _perks = new Dictionary<string, int>();   // perk id -> rank
        static readonly Dictionary<Skills.SkillType, int[]> _bought = new Dictionary<Skills.SkillType, int[]>();  // XP-bought skill levels: [levels, points spent]
        /// <summary>
        /// Set by Load and cleared by MarkLoaded, which forces the next Ready to reload even for
        /// the same character.
        /// </summary>
        static Player _for;                      // who the above is loaded FOR
        // Characters whose saved data is in and may be loaded.
        static readonly HashSet<Player> _loaded = new HashSet<Player>();

        public static void Bind(ConfigFile c)
        {
            EnabledCfg = c.Bind("Progression", "StatPoints", true,
                "Player levels and stat points: skill levels earn player XP, player levels grant points that buy skill levels (Character screen, K).");
        }

        public static bool Enabled => EnabledCfg == null || EnabledCfg.Value;

        // Per-level effect line for the skill page.
        public static string PerLevel(Skills.SkillType t)
        {
            // The wording gains the past-100 clause only once SkillCap exceeds 100, matching
            // StatValue's extra 1% per level above 100.
            if (IsDamageSkill(t))
                return SkillCap <= 100 ? "+0.6% damage" : "+0.6% damage, +1% past 100";
            if (t == Skills.SkillType.Jump) return "+0.4% jump force";
            return "Vanilla effect";
        }

        // Marks this character's data as in; the next Ready() loads it afresh.
        internal static void MarkLoaded(Player p)
        {
            if (p == null) return;
            // Unity's overloaded == makes destroyed players compare equal to null, so this drops
            // characters that no longer exist.
            _loaded.RemoveWhere(x => x == null);
            _loaded.Add(p);
            // Dropping the held reference means fresh saved data replaces whatever was loaded for
            // this same character.
            if (ReferenceEquals(p, _for)) _for = null;
        }

        public static bool Loaded(Player p) { return p != null && _loaded.Contains(p); }

        // TRUE when this character is on the progression system. Loads its state
        // whenever it differs from the character the state was loaded for.
        public static bool Ready(Player p)
        {
            // A character must be both enabled and marked loaded; otherwise no progression state
            // is touched.
            if (p == null || !Enabled || !_loaded.Contains(p)) return false;
            if (!ReferenceEquals(p, _for)) Load(p);
            return true;
        }

        static void Load(Player p)
        {
            // _for is set before anything else, so Ready calls made during the migrations below
            // see this character as held and do not re-enter Load.
            _for = p;
            // All held state is reset first so nothing from the previously held character leaks in
            // when keys are missing.
            _max.Clear(); _attr.Clear(); _perks.Clear(); _bought.Clear();
            SecondLifeAt = -1e9;
            BonusPoints = 0;
            _bosses.Clear();
            // Null resets both subsystems; they read the real data further down once it is known
            // to exist.
            RealmSkills.Load(null);
            KillingIntent.Load(null);
            var d = p.m_customData;
            string v;
            if (d != null)
            {
                if (d.TryGetValue(K_Attr, out v))
                    foreach (var kv in Pairs(v)) _attr[kv.Key] = Int(kv.Value, 0);
                if (d.TryGetValue(K_Perks, out v))
                    foreach (var part in v.Split(','))
                    {
                        int i = part.IndexOf('=');
                        // A bare id counts as rank 1, and an unparsable rank after '=' also falls
                        // back to 1.
                        if (i > 0) _perks[part.Substring(0, i)] = Int(part.Substring(i + 1), 1);
                        else if (part.Length > 0) _perks[part] = 1;
                    }
                if (d.TryGetValue(K_Bought, out v))
                    foreach (var kv in Pairs(v))
                    {
                        Skills.SkillType t;
                        // The stored value is "levels:spent", so "Swords=3:4" becomes [3, 4];
                        // unknown skill names or other shapes are dropped.
                        var parts = kv.Value.Split(':');
                        if (TryType(kv.Key, out t) && parts.Length == 2)
                            _bought[t] = new int[] { Int(parts[0], 0), Int(parts[1], 0) };
                    }
                RealmSkills.Load(d);
                KillingIntent.Load(d);
                if (d.TryGetValue(K_Bonus, out v)) BonusPoints = Int(v, 0);
                if (d.TryGetValue(K_Bosses, out v))
                    foreach (var b in v.Split(','))
                        if (b.Length > 0) _bosses.Add(b);
                double sl;
                // Parsed with the invariant culture to match Save; when absent, SecondLifeAt keeps
                // its far-past value.
                if (d.TryGetValue(K_SecondLife, out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out sl))
                    SecondLifeAt = sl;
            }
            // Perks are published even for a character that has no level key yet.
            Perks.Publish(p, PerkBits(), _perks);
            if (d != null && d.TryGetValue(K_Level, out v))
            {
                // An unparsable level becomes 1, and any stored value is clamped into 1..MaxLevel.
                Level = Mathf.Clamp(Int(v, 1), 1, Realms.MaxLevel);
                long xp;
                Xp = d.TryGetValue(K_Xp, out v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out xp) ? xp : 0L;
                Points = d.TryGetValue(K_Points, out v) ? Int(v, 0) : 0;
                if (d.TryGetValue(K_Max, out v))
                    foreach (var part in v.Split(','))
                    {
                        var kv = part.Split('=');
                        Skills.SkillType t;
                        if (kv.Length == 2 && TryType(kv[0], out t)) _max[t] = Int(kv[1], 0);
                    }
                // ToSingleTrack runs before ToAttributePoints; both recompute Points from Earned
                // minus SpentPoints, and each ends in Save, which writes the single-track marker.
                if (!d.ContainsKey(K_Single)) ToSingleTrack(p);
                if (!d.ContainsKey(K_AttrOnly)) ToAttributePoints(p);
                return;
            }
            // First time on the system: existing skill levels count as earned.
            Level = 1; Xp = 0; Points = 0;
            // Example: a skill at level 3 contributes XpFor(1)+XpFor(2)+XpFor(3) = 22+24+26 = 72
            // XP.
            var skills = p.GetSkills();
            long earned = 0;
            if (skills != null)
                foreach (var s in skills.GetSkillList())
                {
                    if (s == null || s.m_info == null) continue;
                    // Fractional progress inside the current level is ignored.
                    int lvl = Mathf.FloorToInt(s.m_level);
                    _max[s.m_info.m_skill] = lvl;
                    for (int i = 1; i <= lvl; i++) earned += XpFor(i);
                }
            // announce is false, so this first grant shows no feed line, level-up panel or glow.
            AddXp(earned, false);
            // Example: a skill at 25 gives 2 milestones and one at 9 gives none; they are added to
            // BonusPoints so that later Earned recomputations keep them.
            int milestones = _max.Values.Sum(l => l / SkillMilestone);
            BonusPoints += milestones; Points += milestones;
            // Setting the marker here keeps the next load from running ToAttributePoints on a
            // character that starts on the new rules.
            if (p.m_customData != null) p.m_customData[K_AttrOnly] = "1";
            Save(p);
            Plugin.Log.LogInfo("Progression: " + p.GetPlayerName() + " starts at level " + Level + " with " + Points
                + " point(s) from existing skills.");
        }

        /// <summary>
        /// Rounds the fractional requirement returned by NextReqF.
        /// </summary>
        public static int NextReq(Skills.Skill s) { return Mathf.RoundToInt(NextReqF(s)); }
        /// <summary>
        /// Yields 0 when the skill is null or the reflected method was not found.
        /// </summary>
        static float NextReqF(Skills.Skill s) { return s == null || M_nextReq == null ? 0f : (float)M_nextReq.Invoke(s, null); }

        // The named skill in a skill BAG - the method is private.
        public static Skills.Skill SkillOf(Skills skills, Skills.SkillType t)
        {
            if (skills == null || M_getSkill == null) return null;
            // Any exception from the invoked method turns into a null result.
            try { return M_getSkill.Invoke(skills, new object[] { t }) as Skills.Skill; }
            catch { return null; }
        }

        public static long Need(int level) { return Realms.Need(level); }

        /// <summary>
        /// Levels 0-29 cost 1 point each, 30-59 cost 2 and 60 and above cost 3.
        /// </summary>
        public static int Cost(int skillLevel)
        {
            if (skillLevel >= 30) return skillLevel < 60 ? 2 : 3;
            return 1;
        }

        /// <summary>
        /// Example: reaching skill level 10 grants 20 + 20 = 40 XP.
        /// </summary>
        public static int XpFor(int newSkillLevel) { return 20 + 2 * newSkillLevel; }

        public static int PointsAt(int level) { return Realms.PointsAt(level); }

        // Moves an older character to the single level track: perks, realm skills and
        // unplayable attributes hand their points back.
        static void ToSingleTrack(Player p)
        {
            // The three refund totals feed only the log and feed lines; the actual refund comes
            // from recomputing Points once the spending has been cleared.
            int fromPerks = SpentOnPerks();
            int fromRealm = RealmSkills.SpentPoints();
            int fromAttrs = 0;
            foreach (var d in Attributes.All)
            {
                if (Attributes.Playable(d)) continue;
                // CostOf(0, rank) is the full price of every rank held in that attribute.
                fromAttrs += Attributes.CostOf(0, Rank(d.Id));
                _attr.Remove(d.Id);
            }
            _perks.Clear();
            RealmSkills.Refund();
            // If the player still spent more than they earned, a free Respec refunds all remaining
            // spending into Points.
            Points = Earned() - SpentPoints();
            bool reset = Points < 0;
            if (reset) Respec(p, true);
            Save(p);
            Plugin.Log.LogInfo("Progression: " + p.GetPlayerName() + " moved to the single level track: level " + Level + ", "
                + Points + " point(s) (back from perks " + fromPerks + ", realm skills " + fromRealm + ", attributes " + fromAttrs
                + (reset ? "; full reset" : "") + ").");
            // The feed line appears only when something was handed back or reset.
            if (fromPerks + fromRealm + fromAttrs > 0 || reset)
                RaldavexHud.AddFeed("Levels now go to 250 · points from perks and realm skills are back");
        }

        // Moves an older character to attribute-only spending: bought skill levels are
        // taken back and refunded, and skill milestones pay their points.
        static void ToAttributePoints(Player p)
        {
            int back = 0;
            var skills = p.GetSkills();
            // Each bought entry lowers its skill by the bought count and scales the accumulator so
            // the in-level fraction survives. Example: pct 0.5 at level 20 with 3 bought gives
            // level 17 and half of level 17's requirement.
            foreach (var kv in _bought)
            {
                // Counted even when the skill is missing, but only for the log line.
                back += kv.Value[1];
                var s = SkillOf(skills, kv.Key);
                if (s == null) continue;
                float pct = s.GetLevelPercentage();
                s.m_level = Mathf.Max(0f, Mathf.Floor(s.m_level) - kv.Value[0]);
                s.m_accumulator = pct * NextReqF(s);
            }
            _bought.Clear();
            // Milestones go into BonusPoints only; Earned includes BonusPoints, so the
            // recomputation below credits them to Points.
            int milestones = _max.Values.Sum(l => l / SkillMilestone);
            BonusPoints += milestones;
            Points = Earned() - SpentPoints();
            bool reset = Points < 0;
            if (reset) Respec(p, true);
            // The marker is set before Save so that it is persisted with the rest.
            p.m_customData[K_AttrOnly] = "1";
            Save(p);
            Plugin.Log.LogInfo("Progression: " + p.GetPlayerName() + " now spends points on attributes only: " + Points
                + " point(s) (" + back + " back from skill levels, " + milestones + " from skill milestones"
                + (reset ? "; full reset" : "") + ").");
            RaldavexHud.AddFeed("Stat points now go into attributes · " + Points + " to spend");
        }

        // Points earned: bonus points plus the points of every level reached.
        static int Earned()
        {
            // Level 1 grants nothing, so the loop starts at 2; at Level 3 this gives BonusPoints +
            // PointsAt(2) + PointsAt(3).
            var e = BonusPoints;
            for (int i = 2; i <= Level; i++) e += PointsAt(i);
            return e;
        }

        // A bonus-point source announcing itself - +N to BonusPoints, +N to
        // Points, a feed line, and a Progression log line carrying the why.
        internal static void AddBonus(int pts, string why)
        {
            var p = Player.m_localPlayer;
            // Tracking the award in BonusPoints keeps it when Points is later rebuilt from Earned.
            if (pts <= 0 || !Ready(p)) return;
            BonusPoints += pts; Points += pts;
            Save(p);
            RaldavexHud.AddFeed("+" + pts + " stat point" + (pts > 1 ? "s" : "") + " · " + why);
            Plugin.Log.LogInfo("Progression: +" + pts + " bonus point(s): " + why + ".");
        }

        internal static void OnBossKill(string prefab, string name)
        {
            var p = Player.m_localPlayer;
            // Keyed on the prefab; the display name is used only in the feed text.
            if (string.IsNullOrEmpty(prefab) || !Ready(p) || _bosses.Contains(prefab)) return;
            _bosses.Add(prefab);
            AddBonus(BossPoints, "first " + RaldavexInventory.Loc(name) + " kill");
        }

        // Perk points spent on rows.
        static int SpentOnPerks() { int n = 0; foreach (var kv in _perks) n += Perks.CostOf(0, kv.Value); return n; }

        static void Save(Player p)
        {
            // Every key is rewritten in full from the held state. Zero ranks and zero bought
            // levels are left out, while _max entries are written even at 0.
            if (p == null || p.m_customData == null) return;
            var d = p.m_customData;
            d["vo_plv"] = Level.ToString(CultureInfo.InvariantCulture);
            d["vo_pxp"] = Xp.ToString(CultureInfo.InvariantCulture);
            d["vo_pts"] = Points.ToString(CultureInfo.InvariantCulture);
            d["vo_skmax"] = string.Join(",", _max.Select(kv => kv.Key + "=" + kv.Value).ToArray());
            d["vo_attr"] = string.Join(",", _attr.Where(kv => kv.Value > 0).Select(kv => kv.Key + "=" + kv.Value).ToArray());
            d["vo_perks"] = string.Join(",", _perks.Where(kv => kv.Value > 0).Select(kv => kv.Key + "=" + kv.Value).ToArray());
            d["vo_bought"] = string.Join(",", _bought.Where(kv => kv.Value[0] > 0).Select(kv => kv.Key + "=" + kv.Value[0] + ":" + kv.Value[1]).ToArray());
            d["vo_sl"] = SecondLifeAt.ToString(CultureInfo.InvariantCulture);
            // The single-track marker is written on every save, so a saved character is never
            // migrated by ToSingleTrack again.
            d["vo_single"] = "1";
            d["vo_bonus"] = BonusPoints.ToString(CultureInfo.InvariantCulture);
            d["vo_bosses"] = string.Join(",", _bosses.ToArray());
            RealmSkills.Save(d);
            KillingIntent.Save(d);
            // Republishing after each save keeps the published perk data in step with _perks.
            Perks.Publish(p, PerkBits(), _perks);
        }

        static IEnumerable<KeyValuePair<string, string>> Pairs(string s)
        {
            // A null string yields nothing, and splitting on the first '=' keeps any later '='
            // inside the value.
            foreach (var part in (s ?? "").Split(','))
            {
                int i = part.IndexOf('=');
                if (i > 0) yield return new KeyValuePair<string, string>(part.Substring(0, i), part.Substring(i + 1));
            }
        }

        // Bit mask of the owned perks, published with the perk ranks.
        static int PerkBits()
        {
            int bits = 0;
            // Ids that Perks.Get does not know, and ranks of 0, add no bit.
            foreach (var kv in _perks) { var d = Perks.Get(kv.Key); if (d != null && kv.Value > 0) bits |= d.Bit; }
            return bits;
        }

        /// <summary>
        /// Returns def on any parse failure, including null.
        /// </summary>
        static int Int(string s, int def) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; }
        static bool TryType(string s, out Skills.SkillType t)
        {
            // Enum.Parse is case-sensitive here and also accepts numeric strings; failure gives
            // the default value and false.
            try { t = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), s); return true; }
            catch { t = default(Skills.SkillType); return false; }
        }

        // XP toward the account level; every crossing awards that level's stat
        // points. announce -> feed + level-up panel. Returns the levels gained.
        static int AddXp(long amount, bool announce)
        {
            // realmBefore and from are captured before XP is added, so the breakthrough check and
            // Awaken cover exactly the levels crossed by this one call.
            int levels = 0, gained = 0;
            int realmBefore = Realms.Of(Level);
            int from = Level;
            Xp += amount;
            // One call can cross several levels. Each pass subtracts that level's need and credits
            // the new level's points, and the loop stops at MaxLevel.
            while (Level < Realms.MaxLevel && Xp >= Need(Level))
            {
                Xp -= Need(Level);
                Level++;
                int pts = PointsAt(Level);
                Points += pts; gained += pts;
                levels++;
            }
            // At the top level, leftover XP is discarded instead of carried.
            if (Level >= Realms.MaxLevel) Xp = 0;
            if (levels > 0 && announce)
            {
                // These fields feed the level-up panel, and LevelUpAt stamps the time the panel
                // shows from.
                LevelUpTo = Level; LevelUpPoints = gained; LevelUpAt = Time.time;
                LevelUpRealm = Realms.Of(Level) > realmBefore;
                RaldavexHud.AddFeed(LevelUpRealm
                    ? "Breakthrough · " + Realms.Name(Level) + " · Level " + Level
                    : "Level " + Level + " · +" + gained + " stat point" + (gained > 1 ? "s" : ""));
                if (LevelUpRealm)
                    Plugin.Log.LogInfo("Progression: broke through into the " + Realms.Name(Level) + " at level " + Level + ".");
                // Awaken reports everything that opens in the range (from, Level], and Glow plays
                // the effect once for the whole call.
                Awaken(from, Level);
                Glow();
            }
            return levels;
        }

        // The award fountain: the stock skill level-up effect, over our own head.
        internal static void Glow()
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || p.m_skillLevelupEffects == null) return;
                // Reads Character.m_head through the field ref, falling back to the root transform
                // when it is null.
                var head = F_head.Invoke(p) ?? p.transform;   // trail up from the head, not the feet
                p.m_skillLevelupEffects.Create(head.position, head.rotation, head, 1f, -1, p.GetZDOID());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Progression: level-up glow: " + e.Message); }
        }

        /// <summary>
        /// Unplayable attributes get int.MaxValue, so they never fall inside an Awaken range.
        /// </summary>
        static int OpensAt(AttrDef d) { return !Attributes.Playable(d) ? int.MaxValue : Attributes.OpensAtLevel(d); }

        // Announces the realm skills, attributes and perks that open between two levels.
        static void Awaken(int from, int to)
        {
            var names = new List<string>();
            foreach (var d in RealmSkills.All)
                if (RealmSkills.Playable && d.Level > from && d.Level <= to) { names.Add(d.Name); RaldavexHud.AddFeed("New realm skill awakened · " + d.Name); }
            foreach (var d in Attributes.All)
            {
                int o = OpensAt(d);
                if (o > from && o <= to) { names.Add(d.Name); RaldavexHud.AddFeed("New attribute awakened · " + d.Name); }
            }
            foreach (var d in Perks.All)
                if (Perks.Playable && d.Level > from && d.Level <= to) { names.Add(d.Name); RaldavexHud.AddFeed("New perk awakened · " + d.Name); }
            if (names.Count == 0) return;
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center,
                names.Count == 1 ? names[0] + " has awakened" : names.Count + " new powers have awakened");
            Plugin.Log.LogInfo("Progression: awakened " + string.Join(", ", names.ToArray()) + ".");
        }

        /// <summary>
        /// Adds the XP as given, with none of the wisdom or rested multipliers that ReceiveXp
        /// applies.
        /// </summary>
        internal static void AwardSkillXp(int xp)
        {
            var p = Player.m_localPlayer;
            if (!Ready(p)) return;
            AddXp(xp, true);
            Save(p);
        }

        // Writes the held state out immediately.
        internal static void SaveLocal()
        {
            var p = Player.m_localPlayer;
            if (Ready(p)) Save(p);
        }

        internal static void OnNaturalLevel(Player p, Skills.SkillType type, int level)
        {
            // Only the local player's progression is tracked.
            if (!Ready(p) || p != Player.m_localPlayer) return;   // local progression
            // A skill with no recorded maximum reads as 0.
            int prev; _max.TryGetValue(type, out prev);
            if (level <= prev) return;              // skill levels again - already counted
            _max[type] = level;
            // Example: going from 19 to 21 gives 2 - 1 = 1 milestone, and going from 9 to 20 gives
            // 2 - 0 = 2.
            int milestones = level / SkillMilestone - prev / SkillMilestone;
            if (milestones > 0)
            {
                BonusPoints += milestones; Points += milestones;            // +1 stat point per milestone
                var skill = SkillOf(p.GetSkills(), type);
                RaldavexHud.AddFeed("+" + milestones + " stat point · " +
                               (skill != null ? SkillName(skill) : type.ToString()) + " " + level);
            }
            AddXp(XpFor(level), true);
            Save(p);
        }

        // Callers pass the pre-increment percentage and level; the delta is derived from
        // the final skill state, so the popup describes the gain that actually occurred.
        internal static void OnRaise(Player p, Skills.SkillType type, float pctBefore, int lvlBefore)
        {
            // Only the local player's skill raises produce the gain popup.
            if (p != Player.m_localPlayer || p == null) return;   // progression is local - skip NPC raises
            var s = p.GetSkills() != null ? SkillOf(p.GetSkills(), type) : null;
            if (s == null || s.m_info == null) return;
            // Example: 12 at 0.80 becoming 13 at 0.05 gives 100 + (0.05 - 0.80) * 100 = 25, shown
            // as "+25.0%".
            float gained = (Mathf.FloorToInt(s.m_level) - lvlBefore) * 100f +
                          (s.GetLevelPercentage() - pctBefore) * 100f;
            // Gains below what "0.0" can show are not announced.
            if (gained < 0.05f) return;
            GainText = SkillName(s) + " +" + gained.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            GainAt = Time.time;
        }

        // ---- popups -----------------------------------------------------------------------------
        public static int PopupXp, LevelUpTo, LevelUpPoints;   // "+1000 XP" / "Level 11: +2 points" popups
        /// <summary>
        /// Starting at -99 makes every popup count as expired before its first use.
        /// </summary>
        public static float PopupAt = -99f, GainAt = -99f, LevelUpAt = -99f;
        public static string PopupReason;
        public static string GainText;
        static readonly AccessTools.FieldRef<Character, Transform> F_head = AccessTools.FieldRefAccess<Character, Transform>("m_head");
        public static bool LevelUpRealm;        // the level-up crossed into a new realm

        public static void ReceiveXp(int amount, string reason)
        {
            var p = Player.m_localPlayer;
            if (amount <= 0 || !Ready(p)) return;
            // Wisdom raises the XP gained; being rested adds the rules' bonus.
            float mult = 1f + Attributes.Value("wisdom") / 100f;
            if (p.GetSEMan().GetStatusEffects().Any(se => se is SE_Rested))
                mult += ProgressionRules.Current.RestedXpBonus;
            // Any positive grant yields at least 1 XP after rounding.
            int xp = Mathf.Max(1, Mathf.RoundToInt(amount * mult));
            AddXp(xp, true);
            if (reason != "Console")   // console grants don't train realm skills
            {
                // Realm skills train on the unmultiplied amount.
                RealmSkills.Train("huntereye", amount * 0.05f);
                RealmSkills.Train("ascension", amount * 0.002f);
            }
            Save(p);
            string loc = RaldavexInventory.Loc(reason ?? "");
            // Grants arriving within 0.65 s of the last one merge into one popup that keeps the
            // first non-empty reason.
            if (Time.time - PopupAt < 0.65f) { PopupXp += xp; if (string.IsNullOrEmpty(PopupReason)) PopupReason = loc; }
            else { PopupXp = xp; PopupReason = loc; }
            PopupAt = Time.time;
        }

        /// <summary>
        /// Collects fractional gathering XP between calls; _gatherWhat holds the latest source
        /// name.
        /// </summary>
        static float _gatherCarry; static string _gatherWhat;

        public static void AddGatherXp(float xp, string what)
        {
            // Example: at multiplier 1, three gathers of 0.4 reach 1.2, which pops 1 XP and
            // carries 0.2. ReceiveXp then applies wisdom and rested on top.
            _gatherCarry += xp * ProgressionRules.Current.XpMultiplier * (1f + Attributes.Value("gatherer") / 100f);
            _gatherWhat = what;
            if (_gatherCarry < 1f) return;
            int pop = Mathf.FloorToInt(_gatherCarry);
            _gatherCarry -= pop;
            ReceiveXp(pop, _gatherWhat);
        }

        // When the second life was last used (world time, seconds).
        public static double SecondLifeAt = -1e9;
        public static void UseSecondLife(Player p)
        {
            if (!Ready(p) || ZNet.instance == null) return;
            // Stores network world time, which persists through Save under K_SecondLife.
            SecondLifeAt = ZNet.instance.GetTimeSeconds();
            Save(p);
        }

        public static void AdminSetLevel(Player p, int level)
        {
            if (!Ready(p)) return;
            // Out-of-range levels are clamped, XP restarts at 0, and Points is rebuilt from Earned
            // minus SpentPoints, floored at 0.
            level = Mathf.Clamp(level, 1, Realms.MaxLevel);
            Level = level; Xp = 0;
            Points = Mathf.Max(0, Earned() - SpentPoints());
            Save(p);
        }

        // Points spent on attributes, perks, bought skill levels and realm skills.
        public static int SpentPoints()
        {
            // Attributes and perks are priced from rank 0, bought skill levels use their stored
            // spend, and realm skills report their own total.
            int n = 0;
            foreach (var kv in _attr) n += Attributes.CostOf(0, kv.Value);
            foreach (var kv in _perks) n += Perks.CostOf(0, kv.Value);
            foreach (var kv in _bought.Values) n += kv[1];
            return n + RealmSkills.SpentPoints();
        }

        /// <summary>
        /// Returns null on success or a player-facing message explaining the refusal.
        /// </summary>
        public static string Respec(Player p, bool free)
        {
            if (!Ready(p)) return "Levels are turned off.";
            int spent = SpentPoints();
            if (spent == 0) return "Nothing to reset.";
            int fee = free ? 0 : ProgressionRules.Current.RespecCoins;
            var inv = p.GetInventory();
            // The coin check comes before anything changes, so a refusal leaves all state intact.
            if (fee > 0 && inv.CountItems("$item_coins", -1, true) < fee) return "You need " + fee + " coins.";
            if (fee > 0) inv.RemoveItem("$item_coins", fee, -1, true);
            var skills = p.GetSkills();
            foreach (var kv in _bought)        // XP-bought skill levels refund too
            {
                var s = SkillOf(skills, kv.Key);
                if (s == null) continue;
                float pct = s.GetLevelPercentage();
                // Each refunded skill keeps its in-level fraction, as in ToAttributePoints.
                s.m_level = Mathf.Max(0, Mathf.Floor(s.m_level) - kv.Value[0]);
                s.m_accumulator = pct * NextReqF(s);
            }
            _attr.Clear(); _perks.Clear(); _bought.Clear();
            RealmSkills.Refund();
            // Points grows by the amount spent instead of being rebuilt from Earned.
            Points += spent;
            Save(p);
            RaldavexHud.AddFeed("Respec · " + spent + " point" + (spent != 1 ? "s" : "") + " back");
            Plugin.Log.LogInfo("Progression: respec, " + spent + " point(s) refunded"
                + (fee > 0 ? " for " + fee + " coins" : "") + ".");
            return null;
        }

        // Price to take a trained skill up by `levels` from its current level.
        public static int CostOf(int fromLevel, int levels)
        {
            // Example: from 28, buying 4 prices levels 28 and 29 at 1 each and 30 and 31 at 2
            // each, for 6 points.
            int c = 0; for (int i = 0; i < levels; i++) c += Cost(fromLevel + i);
            return c;
        }

        // The transaction: buy every pending skill level plus attribute, perk and realm rows at
        // once or none at all.
        public static bool Spend(Player p, Dictionary<Skills.SkillType, int> pending,
            Dictionary<string, int> attrs = null, Dictionary<string, int> perks = null, Dictionary<string, int> realm = null)
        {
            // Null dictionaries become empty ones, so the row count check below treats all of them
            // alike.
            pending = pending ?? new Dictionary<Skills.SkillType, int>();
            attrs = attrs ?? new Dictionary<string, int>();
            perks = perks ?? new Dictionary<string, int>();
            realm = realm ?? new Dictionary<string, int>();
            if (!Ready(p) || pending.Count + attrs.Count + perks.Count + realm.Count == 0) return false;
            var skills = p.GetSkills();
            if (skills == null) return false;
            int cost = 0;
            // Every row is validated and its cost summed before anything is applied, so any
            // refusal returns false with no state changed.
            foreach (var kv in attrs)      // attributes are bought with this pool too
            {
                var d = Attributes.Get(kv.Key);
                // The check adds the requested ranks to the current rank, and the cost is priced
                // from that current rank upward.
                if (d == null || Rank(kv.Key) + kv.Value > Attributes.MaxRank(d)) return false;   // authored per-attribute ceilings
                cost += Attributes.CostOf(Rank(kv.Key), kv.Value);
            }
            // Perks are rows too, bought from the perk tab with this same pool.
            foreach (var kv in perks)
            {
                var d = Perks.Get(kv.Key);
                // A perk row needs a positive count, an account level of at least the perk's level
                // and a total rank within MaxRank.
                if (d == null || kv.Value <= 0 || Level < d.Level || PerkRank(kv.Key) + kv.Value > Perks.MaxRank) return false;
                cost += Perks.CostOf(PerkRank(kv.Key), kv.Value);
            }
            // Realm skills are rows too, bought with this same pool at their own prices.
            foreach (var kv in realm)
            {
                // CanBuy returns a reason when it refuses the purchase; any reason rejects the
                // whole transaction.
                if (RealmSkills.CanBuy(kv.Key, kv.Value) != null) return false;
                cost += RealmSkills.CostOf(RealmSkills.LevelOf(kv.Key), kv.Value);
            }
            // Skill levels can no longer be bought with points.
            if (pending.Count > 0) return false;
            foreach (var kv in pending)
            {
                var s = SkillOf(skills, kv.Key);
                if (s == null) return false;
                int lvl = Mathf.FloorToInt(s.m_level);
                if (lvl + kv.Value > SkillCap) return false;
                cost += CostOf(lvl, kv.Value);
            }
            // Affordability is checked against the summed cost of all rows together.
            if (cost > Points) return false;
            var names = new List<string>();
            foreach (var kv in pending)  // -- all of it, now
            {
                var s = SkillOf(skills, kv.Key);
                float pct = s.GetLevelPercentage();
                s.m_level = Mathf.Min(SkillCap, Mathf.Floor(s.m_level) + kv.Value);
                s.m_accumulator = s.m_level >= SkillCap ? 0 : pct * NextReqF(s);
                int lvl = Mathf.FloorToInt(s.m_level);
                int prev; _max.TryGetValue(kv.Key, out prev);
                if (lvl > prev) _max[kv.Key] = lvl;
                int[] b;
                if (!_bought.TryGetValue(kv.Key, out b)) _bought[kv.Key] = b = new int[2];
                b[0] += kv.Value; b[1] += CostOf(lvl - kv.Value, kv.Value);
                names.Add(SkillName(s) + " +" + kv.Value);
            }
            // Attributes, realm skills and perks are applied only after every check has passed.
            foreach (var kv in attrs)
            {
                _attr[kv.Key] = Rank(kv.Key) + kv.Value;
                names.Add(Attributes.Get(kv.Key).Name + " +" + kv.Value);
            }
            foreach (var kv in realm)
            {
                RealmSkills.Buy(kv.Key, kv.Value);
                names.Add(RealmSkills.Get(kv.Key).Name + " +" + kv.Value);
            }
            foreach (var kv in perks)
            {
                _perks[kv.Key] = PerkRank(kv.Key) + kv.Value;
                names.Add(Perks.Get(kv.Key).Name + " +" + kv.Value);
            }
            // The summed cost is deducted once, then saved and announced.
            Points -= cost;
            Save(p);
            RaldavexHud.AddFeed("Trained " + string.Join(", ", names.ToArray()));
            Plugin.Log.LogInfo("Progression: spent " + cost + " point(s): " + string.Join(", ", names.ToArray()));
            return true;
        }

        // Origin placement: raise a skill's CURRENT level without crediting XP or
        // Points, and remember it as reached.
        public static void ApplyOrigin(Player p, Skills.SkillType type, int level)
        {
            // Only raises a skill, never lowers it; the new level starts with no in-level
            // progress.
            var s = p.GetSkills() != null ? SkillOf(p.GetSkills(), type) : null;
            if (s == null) return;   // origin entry invalid - keep stock
            if (s.m_level < level) { s.m_level = level; s.m_accumulator = 0f; }
            // The reached maximum is recorded only for a ready character, so no XP, milestone or
            // point is credited.
            if (Ready(p))
            {
                int prev; _max.TryGetValue(type, out prev);
                if (level > prev) _max[type] = level;
                Save(p);
            }
        }

        // ---- skill names ------------------------------------------------------------------------
        public static string SkillName(Skills.Skill s)
        {
            // A localization result starting with '[' is treated as unresolved, and the enum name
            // is shown instead.
            var n = RaldavexInventory.Loc("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant());
            return n.StartsWith("[") ? s.m_info.m_skill.ToString() : n;
        }

        static bool IsDamageSkill(Skills.SkillType t)
        {
            // These skills share the damage formula used by PerLevel and StatValue.
            return t == Skills.SkillType.Axes || t == Skills.SkillType.BloodMagic
                || t == Skills.SkillType.Bows || t == Skills.SkillType.Clubs
                || t == Skills.SkillType.ElementalMagic || t == Skills.SkillType.Crossbows
                || t == Skills.SkillType.Knives || t == Skills.SkillType.Polearms
                || t == Skills.SkillType.Spears || t == Skills.SkillType.Swords
                || t == Skills.SkillType.Unarmed || t == Skills.SkillType.Pickaxes
                || t == Skills.SkillType.WoodCutting;
        }

        public static string StatName(Skills.SkillType t)
        {
            // WoodCutting and Pickaxes are checked before IsDamageSkill so that they get their own
            // labels.
            if (t == Skills.SkillType.WoodCutting) return "Chop damage";
            if (t == Skills.SkillType.Pickaxes) return "Mining damage";
            if (IsDamageSkill(t)) return "Average damage";
            if (t == Skills.SkillType.Jump) return "Jump force";
            return null;
        }

        // Damage: 40% plus 0.6% per level up to 100, then +1% per level above 100.
        public static string StatValue(Skills.SkillType t, int level)
        {
            // Example: level 100 gives 40 + 60 = 100%, and level 150 gives 40 + 60 + 50 = 150%.
            if (IsDamageSkill(t)) return Mathf.RoundToInt(40f + .6f * Mathf.Min(level, 100) + Mathf.Max(0, level - 100)) + "%";
            // Example: jump level 25 shows "+10%".
            if (t == Skills.SkillType.Jump) return "+" + (.4f * level).ToString("0.#", CultureInfo.InvariantCulture) + "%";
            return null;
        }

        public static string Bonus(Skills.SkillType t, int level)
        {
            // Example: Swords at 50 gives "70% average damage"; skills without a stat return null.
            string what = StatName(t), val = StatValue(t, level);
            return what == null || val == null ? null : val + " " + what.ToLowerInvariant();
        }
    }
}
