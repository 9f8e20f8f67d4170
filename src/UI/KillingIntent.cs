using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using GalbeBex.Guilds;
using GalbeBex.Social;
using TMPro;

namespace GalbeBex.UI
{
    /// <summary>
    /// Killing intent: points from creatures and players you helped kill, weighted by what the
    /// kill was (a creature one point plus one per star, a boss 50, a player 10 plus their
    /// intent). The square root of the points is shown as a level. Switched on, it becomes an
    /// aura: characters nearby whose pressure is below yours get slowed and weakened, the more
    /// the bigger the gap, and at the top tier they can't move at all. Off by default, one key
    /// toggles it.
    /// </summary>
    public static class KillingIntent
    {
        /// <summary>The toggle key.</summary>
        public static ConfigEntry<KeyCode> Key;
        /// <summary>Killing intent is switched off in this build.</summary>
        public static bool Playable => false;
        /// <summary>
        /// Stored in the "Progression" config section, with J as the default key.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            Key = c.Bind("Progression", "KillingIntentKey", KeyCode.J, "Turns your Killing Intent aura on and off.");
        }

        /// <summary>
        /// Raw points as a double. Only Load and Tick change it, and Level and the published value
        /// are derived from it.
        /// </summary>
        public static double Points { get; private set; }
        public static bool On { get; private set; }

        /// <summary>Level = floor(sqrt(points)) (50 points is level 7, 100 is level 10).</summary>
        public static int Level => (int)Math.Floor(Math.Sqrt(Math.Max(0d, Points)));

        /// <summary>Level bands and their names.</summary>
        static readonly int[] Steps = { 1, 5, 15, 30, 60, 100, 200, 400 };
        /// <summary>
        /// Names has one more entry than Steps because Name indexes it by how many steps the level
        /// has passed. Level 0 gives "None", level 7 passes 1 and 5 and gives "Cold", and level 400
        /// or more gives "World-ending".
        /// </summary>
        static readonly string[] Names = { "None", "Faint", "Cold", "Menacing", "Oppressive",
                                           "Suffocating", "Overwhelming", "Heaven-shaking", "World-ending" };

        public static string Name(int level)
        {
            int n = 0;
            while (n < Steps.Length && level >= Steps[n]) n++;
            return Names[n];
        }

        /// <summary>Next level at which the name changes: -1 at the top of the ladder.</summary>
        public static int NextStep(int level)
        {
            // Level 7 returns 15. Level 400 and above return -1.
            foreach (int s in Steps)
                if (level < s) return s;
            return -1;
        }

        /// <summary>
        /// Pressure from level and intent, scaled by Realms.PresenceMult.
        /// </summary>
        public static float Presence(int level, int intent) =>
            (1f + Mathf.Max(0, intent) + level / 10f) * Realms.PresenceMult(level);

        /// <summary>
        /// Aura severity: none at equal pressure or below, rising to full at 2.5x theirs;
        /// bosses feel half of it.
        /// </summary>
        public static float Severity(int myLevel, int myIntent, int theirLevel, int theirIntent, bool boss)
        {
            // The pressure ratio maps linearly onto 0..1. A ratio of 1.75 gives 0.5, a ratio of
            // 2.5 or more gives 1, and any ratio of 1 or less clamps to 0.
            float severity = Mathf.Clamp01(
                (Presence(myLevel, myIntent) / Presence(theirLevel, theirIntent) - 1f) / 1.5f);
            // Halving caps a boss at 0.5, which TierOf turns into tier 5 (ceil(0.5 × 9)). Bosses
            // therefore never reach the suppression tier.
            return boss ? severity * 0.5f : severity;
        }

        // Nine plain tiers, each 9 % slower and 8 % weaker, then the last tier: no movement,
        // no damage.
        public const int Tiers = 10;
        public const int CreatureMaxTier = 5;

        /// <summary>
        /// Any positive severity gets at least tier 1. Severity 0.3 gives ceil(2.7) = tier 3, and
        /// 0.999 or more jumps straight to tier 10.
        /// </summary>
        public static int TierOf(float severity) =>
            severity <= 0f ? 0
          : severity >= 0.999f ? Tiers
          : Mathf.Clamp(Mathf.CeilToInt(severity * (Tiers - 1)), 1, Tiers - 1);

        /// <summary>
        /// Tier 9 slows by 0.81. Tier 10 gives 1, a -1 speed modifier, so there is no movement.
        /// </summary>
        public static float SlowOf(int tier) => tier < Tiers ? tier * 0.09f : 1f;

        /// <summary>
        /// Tier 9 weakens by 0.72. Tier 10 gives 1, which leaves a damage multiplier of 0.
        /// </summary>
        public static float WeakenOf(int tier) => tier < Tiers ? tier * 0.08f : 1f;

        /// <summary>
        /// Creature level in the same units the pressure formula wants: the known level
        /// from CreatureLevels, else one level per 30 max HP (1-99).
        /// </summary>
        static int CreatureLevel(Character c)
        {
            int lv = CreatureLevels.LevelOf(c);
            // The fallback turns 600 max HP into level 20. The clamp keeps even a very weak
            // creature at level 1 or more.
            return lv > 0 ? lv : Mathf.Clamp(Mathf.RoundToInt(c.GetMaxHealth() / 30f), 1, 99);
        }

        // aura radius in metres: 8 m at level 0, 0.2 m more a level, capped at 40 m
        public static float Radius(int level) => Mathf.Min(40f, 8f + level * 0.2f);

        // persistence: read and written with the rest of the local progression
        internal static void Load(Dictionary<string, string> d)
        {
            // Reset first so that a null dictionary or a missing key leaves zero points and the
            // aura off, rather than the values held from before.
            Points = 0d;
            On = false;
            if (d == null) return;
            string s;
            double v;
            // Parsed with the invariant culture to match Save. An unparsable value leaves Points
            // at 0.
            if (d.TryGetValue(K_Points, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                Points = v;
            // Only the exact string "1" switches the aura on.
            On = d.TryGetValue(K_On, out s) && s == "1";
        }

        internal static void Save(Dictionary<string, string> d)
        {
            if (d == null) return;
            // "0.##" keeps at most two decimals, so anything finer is lost on reload.
            d[K_Points] = Points.ToString("0.##", CultureInfo.InvariantCulture);
            d[K_On] = On ? "1" : "0";
        }

        public static void Toggle()
        {
            Player p = Player.m_localPlayer;
            // While Playable is false, the toggle returns here and On never changes.
            if (p == null || !Progression.Ready(p) || !Playable) return;
            // Switching on needs level 1 or more. Switching off has no such check.
            if (!On && Level <= 0)
            {
                p.Message(MessageHud.MessageType.TopLeft, "No killing intent yet: it grows as you kill");
                return;
            }
            On = !On;
            // Saved immediately so the on/off state survives a reload.
            Progression.SaveLocal();
            p.Message(MessageHud.MessageType.TopLeft, On ? "Killing intent released · " + Name(Level) : "Killing intent withdrawn");
        }

        // recent hits, buffered until the kill (or a 5 s timeout)
        struct Hit { public Character Target; public float At; public float Worth; public string Prefab; public Skills.SkillType Skill; }
        /// <summary>
        /// Holds at most one entry per target, because NoteHit replaces instead of adding.
        /// </summary>
        static readonly List<Hit> _hits = new List<Hit>();

        // keys for the saved data and the character ZDO
        const string K_Points = "vo_ki";
        /// <summary>
        /// The same key means different things in each place. The saved data holds raw Points,
        /// while the character ZDO holds the integer Level.
        /// </summary>
        const string K_On = "vo_kion";

        /// <summary>
        /// Accessor for Character's private m_nview field.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, ZNetView> F_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        static float _pubAt;

        /// <summary>
        /// A hit landed on <paramref name="target"/>: remember it, with what the kill is worth:
        /// a player 10 plus their intent, a boss 50, a creature one plus one per star.
        /// </summary>
        internal static void NoteHit(Character target, Skills.SkillType skill = Skills.SkillType.None)
        {
            // Hits on dead or tamed targets are never buffered, so they never pay.
            if (target == null || target.IsDead() || target.IsTamed()) return;
            // A creature at level 3 is worth 3. A player showing intent 7 is worth 17.
            float worth = target is Player tp ? 10f + IntentOf(tp)
                        : target.IsBoss() ? 50f
                        : 1f + Mathf.Max(0, target.GetLevel() - 1);
            string prefab = Utils.GetPrefabName(target.gameObject);
            for (int i = 0; i < _hits.Count; i++)
                if (_hits[i].Target == target)
                {
                    // A repeat hit restarts the 5 s window and takes the latest worth and skill,
                    // so one kill pays once.
                    _hits[i] = new Hit { Target = target, At = Time.time, Worth = worth, Prefab = prefab, Skill = skill };
                    return;
                }
            _hits.Add(new Hit { Target = target, At = Time.time, Worth = worth, Prefab = prefab, Skill = skill });
        }

        /// <summary>Pay confirmed kills, drop stale hits (no pay without a death), refresh publish and aura.</summary>
        internal static void Tick(Player p)
        {
            // Walks backwards because entries are removed during the loop.
            for (int i = _hits.Count - 1; i >= 0; i--)
            {
                Hit h = _hits[i];
                // A target that no longer exists counts as gone. It therefore pays like a death if
                // that happens within 5 s of the last hit.
                bool gone = h.Target == null || h.Target.IsDead();
                if (gone && Time.time - h.At < 5f)
                {
                    int from = Level;
                    Points += h.Worth;
                    // Announced only when the level crosses into a new name band, for example 4 to
                    // 5, "Faint" to "Cold".
                    if (Level > from && Name(Level) != Name(from))
                        p.Message(MessageHud.MessageType.Center, "Killing intent: " + Name(Level));
                    Progression.SaveLocal();
                    Quests.OnKill(h.Prefab, h.Skill);
                }
                // Paid and expired entries both leave in the same pass, so each entry pays at most
                // once.
                if (gone || Time.time - h.At >= 5f) _hits.RemoveAt(i);
            }
            // Publishes at most every 3 s and runs the aura at most once a second. The 2.5 s
            // effect lifetime outlasts that 1 s gap, so the effect holds while a target stays in
            // range.
            if (Time.time - _pubAt > 3f) { _pubAt = Time.time; Publish(p); }
            if (On && Playable && Time.time - _auraAt > 1f) { _auraAt = Time.time; Aura(p); }
        }

        static ZDO Zdo(Character c)
        {
            var nview = c != null ? F_nview(c) : null;
            // Null for a null character or a missing or invalid view, which IntentOf and LevelOf
            // turn into their defaults.
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        static void Publish(Player p)
        {
            ZNetView nview = F_nview(p);
            // Only the owning client writes its own ZDO. Otherwise nothing is published this
            // round.
            var zdo = nview != null && nview.IsOwner() ? nview.GetZDO() : null;
            if (zdo == null) return;
            // The -1 default forces a first write even when the value is 0. "vo_lv" carries the
            // progression level that LevelOf reads back.
            if (zdo.GetInt(K_Points, -1) != Level) zdo.Set(K_Points, Level);
            if (zdo.GetInt("vo_lv", -1) != Progression.Level) zdo.Set("vo_lv", Progression.Level);
        }

        /// <summary>Visible killing intent of any player (0 if they don't show).</summary>
        public static int IntentOf(Player pl)
        {
            ZDO zdo = Zdo(pl);
            return zdo == null ? 0 : zdo.GetInt(K_Points, 0);
        }

        public static int LevelOf(Player pl)
        {
            ZDO zdo = Zdo(pl);
            // Players with nothing published count as level 1.
            return zdo == null ? 1 : zdo.GetInt("vo_lv", 1);
        }

        /// <summary>Same party or same guild (or allies): the aura doesn't hit your own.</summary>
        static bool Friendly(Player me, Player other)
        {
            long a = me.GetPlayerID(), b = other.GetPlayerID();
            // The party check uses only the other player's id.
            if (SocialClient.InParty(b)) return true;
            GuildSummary mine = GuildClient.GuildOfPlayer(a);
            GuildSummary his = GuildClient.GuildOfPlayer(b);
            // Both players must be in a guild, and it must be the same guild or an allied one.
            return mine != null && his != null && (mine.Id == his.Id || GuildClient.RelationBetween(mine.Id, his.Id) == Relation.Alliance);
        }

        /// <summary>Applies the tier's effect to every unfriendly, untamed character in range
        /// whose pressure is below yours.</summary>
        static void Aura(Player p)
        {
            int level = Level;
            // At level 0 there is no aura at all.
            if (level <= 0) return;
            float r = Radius(level);
            var found = new List<Character>();
            Character.GetCharactersInRange(p.transform.position, r, found);
            foreach (var c in found)
            {
                if (c == null || c == p || c.IsDead() || c.IsTamed()) continue;
                float sev;
                if (c is Player other)
                {
                    if (Friendly(p, other)) continue;
                    // Your own pressure combines your progression level with your killing-intent
                    // level as the intent. Another player's pressure comes from the values they
                    // published.
                    sev = Severity(Progression.Level, level, LevelOf(other), IntentOf(other), false);
                }
                else
                {
                    // bosses only feel it from killing intent level 30 on
                    if (c.IsBoss() && level < 30) continue;
                    // Creatures are measured with CreatureLevel and their CreatureLevels intent.
                    // Bosses take half severity.
                    sev = Severity(Progression.Level, level, CreatureLevel(c), CreatureLevels.IntentOf(c), c.IsBoss());
                }
                int tier = TierOf(sev);
                if (tier <= 0) continue;
                // Errors are swallowed per character so one failing target doesn't stop the rest.
                try { c.GetSEMan().AddStatusEffect(EffectHash(tier), true); }
                catch { }
            }
        }

        static float _auraAt;

        /// <summary>One status effect per tier: the plain slow and weakening below the top tier,
        /// full suppression at it. All share one icon.</summary>
        public static string EffectName(int tier) => "VO_KillingIntent" + tier;
        /// <summary>
        /// A stable hash, so the hash Aura adds matches the effect registered under the same name.
        /// </summary>
        public static int EffectHash(int tier) => EffectName(tier).GetStableHashCode();

        internal static void Register(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null) return;
            Sprite icon = null;
            foreach (var s in db.m_StatusEffects)
                if (s != null && s.name == "Tared") { icon = s.m_icon; break; }
            for (int tier = 1; tier <= Tiers; tier++)
            {
                string n = EffectName(tier);
                // Skipping names already present lets Register run on both hooks without adding
                // duplicates.
                if (db.m_StatusEffects.Exists(s => s != null && s.name == n)) continue;
                var e = ScriptableObject.CreateInstance<SE_Stats>();
                e.name = n;
                bool unmovable = tier >= Tiers;
                e.m_name = unmovable ? "Suppressed" : "Killing Intent";
                e.m_tooltip = unmovable ? "A cultivator far above you holds you in place: you can't move, your attacks do nothing, stamina and eitr don't come back."
                    : "A stronger killer's intent bears down on you: " + Mathf.RoundToInt(SlowOf(tier) * 100f) + " % slower, attacks " + Mathf.RoundToInt(WeakenOf(tier) * 100f) + " % weaker.";
                e.m_icon = icon;
                // Lasts longer than the 1 s aura interval, so the effect is refreshed before it
                // lapses and fades within 2.5 s after leaving range.
                e.m_ttl = 2.5f;
                e.m_speedModifier = -SlowOf(tier);
                e.m_modifyAttackSkill = Skills.SkillType.All;
                // Tier 3 leaves 0.76 of the damage, and tier 10 leaves 0.
                e.m_damageModifier = 1f - WeakenOf(tier);
                if (unmovable)
                {
                    // no stamina or eitr coming back, and jumping costs far more
                    e.m_staminaRegenMultiplier = 0f;
                    e.m_eitrRegenMultiplier = 0f;
                    // Jumping costs 50 times the normal stamina.
                    e.m_jumpStaminaUseModifier = 50f;
                }
                db.m_StatusEffects.Add(e);
            }
        }
    }

    [HarmonyPatch]
    static class KillingIntentPatches
    {
        // register on either of the two, idempotent (KillingIntent.Register checks by name)
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        [HarmonyPostfix]
        static void DbAwake(ObjectDB __instance)
        {
            // Exceptions are logged rather than thrown out of the game's own method.
            try { KillingIntent.Register(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Killing intent: " + e.Message); }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        [HarmonyPostfix]
        static void DbCopy(ObjectDB __instance)
        {
            try { KillingIntent.Register(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Killing intent: " + e.Message); }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        static void Update(Player __instance)
        {
            // Only the local player, and only once progression is ready.
            if (__instance != Player.m_localPlayer || !Progression.Ready(__instance)) return;
            try
            {
                // The key is ignored while the wheel, a window, a menu, the inventory, the console
                // or chat has input, so typing never toggles the aura.
                if (KillingIntent.Key != null && Input.GetKeyDown(KillingIntent.Key.Value)
                    && !RaldavexWheel.IsOpen && !WindowInputPatches.Blocking
                    && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Console.IsVisible()
                    && !(Chat.instance != null && Chat.instance.HasFocus()))
                    KillingIntent.Toggle();
                // Ticks every frame, whether or not the key was pressed.
                KillingIntent.Tick(__instance);
            }
            catch { }
        }
    }

    /// <summary>One perk tree entry.</summary>
    public class PerkDef
    {
        public string Id, Name, Icon, Desc;
        /// <summary>
        /// Bit must be a distinct power of two, because it is OR-ed into the "vo_perks" mask. The
        /// bits don't follow list order.
        /// </summary>
        public int Level, Bit;
    }

    /// <summary>
    /// Perks: ranked abilities unlocked by level. Owned perks are published on the character
    /// ZDO as a bit mask plus one rank per perk, so other clients can read them.
    /// </summary>
    public static class Perks
    {
        public static readonly List<PerkDef> All = new List<PerkDef>
        {
            new PerkDef { Id = "glide", Bit = 1, Level = 5, Name = "Raven's Glide", Icon = "ph-bird", Desc = "Hold Jump while falling to glide down slowly. Landing from a glide does no damage. Each rank after the first makes the fall 1 % slower." },
            new PerkDef { Id = "builder", Bit = 2, Level = 10, Name = "Master Builder", Icon = "ph-hammer", Desc = "Build pieces that need a workbench or stonecutter without one nearby, inside your own guild's territory. Materials are still used. Each rank after the first adds 0.5 % building reach (up to 4×)." },
            new PerkDef { Id = "trophy", Bit = 4, Level = 10, Name = "Trophy Hunter", Icon = "ph-trophy", Desc = "Creatures you help kill are 50 % more likely to drop their trophy, and 1 % more for each rank after the first." },
            new PerkDef { Id = "second", Bit = 8, Level = 20, Name = "Second Life", Icon = "ph-heartbeat", Desc = "A killing blow leaves you at full health instead, once per cooldown (10 minutes at rank 1, 1 % faster each rank). Doesn't work against players." },
            new PerkDef { Id = "double", Bit = 16, Level = 100, Name = "Double Jump", Icon = "ph-arrow-fat-lines-up", Desc = "Press Jump in the air to jump again. Opens in the Foundation Realm. Ranks add 0.5 % jump power each and another air jump every 250 ranks; your Jump skill and realm make it stronger too." },
            new PerkDef { Id = "blink", Bit = 128, Level = 100, Name = "Blink", Icon = "ph-lightning", Desc = "Press V to blink 3 m (10 ft) the way you're moving, or forward when standing still: a dash and a teleport in one, leaving an afterimage. Opens in the Foundation Realm. Ranks add 0.5 % distance and 1 % shorter cooldown each." },
            new PerkDef { Id = "skystride", Bit = 32, Level = 1000, Name = "Sky Stride", Icon = "ph-wind", Desc = "Body cultivation: press Z to fly, paid in stamina. Jump climbs, Crouch sinks. Opens in the Divine Realm. Ranks make flight 0.5 % faster and 1 % cheaper each." },
            new PerkDef { Id = "soaring", Bit = 64, Level = 1000, Name = "Soaring Spell", Icon = "ph-sparkle", Desc = "Magic cultivation: press Z to cast flight, paid in eitr (used before Sky Stride when you have both). Jump climbs, Crouch sinks. Opens in the Divine Realm. Ranks make flight 0.5 % faster and 1 % cheaper each." },
        };

        /// <summary>
        /// Null for an unknown id.
        /// </summary>
        public static PerkDef Get(string id) => All.Find(d => d.Id == id);

        // perks are switched off in this build
        public static bool Playable => false;
        /// <summary>The perk keys.</summary>
        public static ConfigEntry<KeyCode> FlightKey;
        public static ConfigEntry<KeyCode> BlinkKey;
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            BlinkKey = c.Bind("Progression", "BlinkKey", KeyCode.V, "Blink (Foundation Realm perk): a short dash-teleport the way you're moving.");
            FlightKey = c.Bind("Progression", "FlightKey", KeyCode.Z, "Turns Sky Stride / Soaring Spell flight on and off (Divine Realm perks).");
        }

        static readonly AccessTools.FieldRef<Character, ZNetView> F_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>Own perk rank: 0 below the perk's level.</summary>
        public static int Rank(string id)
        {
            Player p = Player.m_localPlayer;
            var d = Get(id);
            // Returns 0 with no local player, for an unknown id, while Playable is false, before
            // progression is ready, or below the perk's level.
            if (p == null || d == null || !Playable || !Progression.Ready(p) || Progression.Level < d.Level) return 0;
            return Progression.PerkRank(id);
        }

        public static bool Has(string id) => Rank(id) > 0;

        /// <summary>Stamina (or eitr) drained per second while flying, in % of the maximum:
        /// 5 % at rank 1, cheaper with rank and the skywalking realm skill.</summary>
        public static float FlightCostPct(int rank) => 5f / (1f + Extra(rank)) / (1f + RealmSkills.Value("skywalking") * 0.6f / 100f);

        /// <summary>Flight speed in m/s: 10 at rank 1, faster with rank, realm innate speed and
        /// the skywalking realm skill, capped at 40.</summary>
        public static float FlightSpeed(int rank)
        {
            var p = Player.m_localPlayer;
            int level = p != null && Progression.Ready(p) ? Progression.Level : 0;
            // Rank 1 with no realm or skill bonus gives 10 m/s. Rank 201 (Extra 2) gives 20 m/s.
            return Mathf.Min(40f, 10f * (1f + Extra(rank) * 0.5f)
                                          * (1f + Realms.InnateSpeedPct(level) / 200f)
                                          * (1f + RealmSkills.Value("skywalking") / 100f));
        }

        public static int MaxRank => Realms.Cap(Progression.Level);

        /// <summary>Cost of buying the next rank from <paramref name="rank"/>.</summary>
        public static int Cost(int rank) => rank != 0 ? Attributes.Cost(rank) : ProgressionRules.Current.PerkCost;

        /// <summary>
        /// Rank 0 costs the flat PerkCost, and later ranks use Attributes.Cost. CostOf(0, 3) is
        /// PerkCost + Cost(1) + Cost(2), and 0 ranks cost 0.
        /// </summary>
        public static int CostOf(int from, int ranks)
        {
            int total = 0;
            for (int i = 0; i < ranks; i++) total += Cost(from + i);
            return total;
        }

        // 1 % per rank after the first
        static float Extra(int rank) => Mathf.Max(0, rank - 1) / 100f;

        /// <summary>
        /// Rank 101 (Extra 1) halves the fall speed.
        /// </summary>
        public static float GlideFallSpeed(int rank) => ProgressionRules.Current.GlideFallSpeed / (1f + Extra(rank));
        /// <summary>Second Life cooldown in seconds, 1 % faster per rank.</summary>
        public static float SecondLifeCooldown(int rank) => ProgressionRules.Current.SecondLifeCooldown / (1f + Extra(rank));

        /// <summary>Trophy drop chance multiplier: 1.5x at rank 1, +1 % per extra rank.</summary>
        public static float TrophyMultiplier(int rank) => rank > 0 ? 1.5f + Extra(rank) : 1f;

        /// <summary>Building reach radius multiplier: +0.5 % per extra rank, capped at 4x.</summary>
        public static float BuildReach(int rank) => rank > 0 ? Mathf.Min(4f, 1f + Extra(rank) * 0.5f) : 1f;

        /// <summary>3.05 m (10 ft) at rank 1, +0.5 % per extra rank.</summary>
        public static float BlinkDistance(int rank) => rank > 0 ? 3.05f * (1f + Extra(rank) * 0.5f) : 0f;
        /// <summary>1.2 s at rank 1, 1 % shorter per rank.</summary>
        public static float BlinkCooldown(int rank) => 1.2f / (1f + Extra(rank));
        /// <summary>Flat stamina cost of a blink.</summary>
        public static float BlinkStamina(int rank) => 12f;

        /// <summary>Extra jumps granted in mid-air: one, plus one more every 250 ranks.</summary>
        public static int AirJumps(int rank) => rank > 0 ? 1 + rank / 250 : 0;

        /// <summary>Power of an air jump: +0.5 % per extra rank, times the Jump skill
        /// (+0.4 % per point) and the realm's innate speed.</summary>
        public static float AirJumpPower(int rank)
        {
            Player p = Player.m_localPlayer;
            float jump = p != null && p.GetSkills() != null ? p.GetSkills().GetSkillLevel(Skills.SkillType.Jump) : 0f;
            int level = Progression.Ready(p) ? Progression.Level : 0;
            // Rank 1 with Jump skill 50 and no realm bonus gives 1.2.
            return (1f + Extra(rank) * 0.5f) * (1f + jump * 0.004f) * (1f + Realms.InnateSpeedPct(level) / 200f);
        }

        /// <summary>How an owned perk does, in numbers; "Not learned yet" at rank 0.</summary>
        public static string Effect(string id, int rank)
        {
            var I = System.Globalization.CultureInfo.InvariantCulture;
            if (rank <= 0) return "Not learned yet";
            switch (id)
            {
                case "glide": return GlideFallSpeed(rank).ToString("0.##", I) + " m/s fall";
                case "second":
                {
                    float cd = SecondLifeCooldown(rank);
                    // Cooldowns under 2 minutes show in seconds, so 90 gives "90 s" and 600 gives
                    // "10 min".
                    return cd < 120f ? Mathf.RoundToInt(cd) + " s cooldown" : (cd / 60f).ToString("0.#", I) + " min cooldown";
                }
                case "trophy": return "×" + TrophyMultiplier(rank).ToString("0.##", I) + " trophy chance";
                case "double":
                {
                    int n = AirJumps(rank);
                    return n + " air jump" + (n > 1 ? "s" : "") + " · ×" + AirJumpPower(rank).ToString("0.##", I) + " power";
                }
                case "builder": return "×" + BuildReach(rank).ToString("0.##", I) + " building reach";
                case "blink": return BlinkDistance(rank).ToString("0.#", I) + " m · " + BlinkCooldown(rank).ToString("0.##", I) + " s cooldown";
                case "skystride": case "soaring":
                    // Both flight perks share the speed and cost formulas. Only the resource name
                    // differs.
                    return FlightSpeed(rank).ToString("0.#", I) + " m/s · " + FlightCostPct(rank).ToString("0.##", I) + "% " + (id == "soaring" ? "eitr" : "stamina") + "/s";
            }
            // Ids without a case fall back to the plain rank.
            return "Rank " + rank;
        }

        /// <summary>Their published perks (bits + ranks); the local player's own rank for themselves.</summary>
        public static int PlayerRank(Player pl, string id)
        {
            var d = Get(id);
            if (pl == null || d == null || !Playable) return 0;
            // The local player's rank comes from local progression, not from their own ZDO.
            if (pl == Player.m_localPlayer) return Rank(id);
            ZNetView nview = F_nview(pl);
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            // If the mask bit is not set, any stored rank is ignored.
            if (zdo == null || (zdo.GetInt("vo_perks", 0) & d.Bit) == 0) return 0;
            // Once the bit is set, the rank reads as at least 1, even if the rank key is missing
            // or 0.
            return Mathf.Max(1, zdo.GetInt("vo_perk_" + id, 1));
        }

        public static bool PlayerHas(Player pl, string id) => PlayerRank(pl, id) > 0;

        /// <summary>
        /// Publishes owned perks (bits + ranks) on the character ZDO; only the owner can
        /// write, and the ZDO may not exist the same frame (then the next tick catches up).
        /// </summary>
        internal static void Publish(Player p, int bits, System.Collections.Generic.Dictionary<string, int> ranks)
        {
            ZNetView nview = p != null ? F_nview(p) : null;
            // Only the owner writes. A missing ZDO just skips this call.
            ZDO zdo = nview != null && nview.IsOwner() ? nview.GetZDO() : null;
            if (zdo == null) return;
            if (zdo.GetInt("vo_perks", 0) != bits) zdo.Set("vo_perks", bits);
            foreach (var d in All)
            {
                // Perks missing from ranks publish 0.
                int r; ranks.TryGetValue(d.Id, out r);
                if (zdo.GetInt("vo_perk_" + d.Id, 0) != r) zdo.Set("vo_perk_" + d.Id, r);
            }
        }

        /// <summary>Cooldown left on Second Life for the local player, in seconds.</summary>
        public static float SecondLifeReadyIn()
        {
            if (ZNet.instance == null) return 0f;
            // Measured against network time and never negative.
            return Mathf.Max(0f, (float)(Progression.SecondLifeAt + SecondLifeCooldown(Rank("second")) - ZNet.instance.GetTimeSeconds()));
        }
    }
}
