using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI
{
    // ==========================================================================
    //  Daily quests: three jobs a day, each tied to a land you have already
    //  walked - practise a skill there, gather a material there, slay a
    //  creature of the furthest land you qualify for. The roll is a function of
    //  player name + local date, so it is stable through the day and resets at
    //  midnight. Progress is fed from skill raises, pickups and kills, and saved
    //  in the player's custom data.
    // ==========================================================================

    public class Quest
    {
        public int Kind;               // 0 skill  1 pickup  2 kill
        public int Tier;               // 0 easy 1 medium 2 hard (drives the XP reward)
        public Heightmap.Biome Biome;
        public string Target;          // prefab, for kind 1/2
        public Skills.SkillType Skill; // kind 0, or the skill a gathered item trains
        public int Count;              // rounded goal
        public string Title;
        public float Progress;
        public bool Done;

        /// <summary>
        /// Max(1, Count) avoids dividing by zero; 15 of 30 gives 0.5.
        /// </summary>
        public float Pct => Mathf.Clamp01(Progress / Mathf.Max(1, Count));
    }

    public static class Quests
    {
        // What each land offers.
        private class BiomeInfo
        {
            public Heightmap.Biome B;
            public string Name;
            public int MinLevel;
            public string[] Creatures;
            public string[] Items;
            public Skills.SkillType[] Practice;   // skills you can train just by being here
        }
        private static readonly BiomeInfo[] Biomes =
        {
            new BiomeInfo { B = Heightmap.Biome.Meadows,     Name = "the Meadows",     MinLevel = 1,  Creatures = new[] { "Boar", "Deer", "Neck", "Greyling" },                                     Items = new[] { "Wood", "Stone", "Flint", "Raspberry", "Mushroom", "LeatherScraps" },           Practice = new[] { Skills.SkillType.WoodCutting, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Bows } },
            new BiomeInfo { B = Heightmap.Biome.BlackForest, Name = "the Black Forest", MinLevel = 10, Creatures = new[] { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Skeleton", "Troll" }, Items = new[] { "RoundLog", "CopperOre", "TinOre", "Blueberries", "Thistle", "GreydwarfEye" },  Practice = new[] { Skills.SkillType.WoodCutting, Skills.SkillType.Pickaxes, Skills.SkillType.Sneak, Skills.SkillType.Blocking } },
            new BiomeInfo { B = Heightmap.Biome.Swamp,       Name = "the Swamp",       MinLevel = 25, Creatures = new[] { "Draugr", "Draugr_Elite", "Blob", "Leech", "Surtling", "Wraith" },         Items = new[] { "IronScrap", "Guck", "WitheredBone", "Entrails", "Bloodbag", "ElderBark" },     Practice = new[] { Skills.SkillType.Swim, Skills.SkillType.Pickaxes, Skills.SkillType.Blocking, Skills.SkillType.Sneak } },
            new BiomeInfo { B = Heightmap.Biome.Mountain,    Name = "the Mountains",   MinLevel = 40, Creatures = new[] { "Wolf", "Hatchling", "StoneGolem", "Fenring", "Ulv" },                   Items = new[] { "SilverOre", "Obsidian", "Crystal", "WolfPelt", "FreezeGland" },             Practice = new[] { Skills.SkillType.Pickaxes, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Blocking } },
            new BiomeInfo { B = Heightmap.Biome.Plains,      Name = "the Plains",      MinLevel = 55, Creatures = new[] { "Goblin", "GoblinBrute", "GoblinShaman", "Deathsquito", "Lox", "BlobTar" }, Items = new[] { "Barley", "Flax", "Cloudberry", "BlackMetalScrap", "Needle", "LoxPelt" },        Practice = new[] { Skills.SkillType.Run, Skills.SkillType.Bows, Skills.SkillType.Sneak, Skills.SkillType.Blocking } },
            new BiomeInfo { B = Heightmap.Biome.Mistlands,   Name = "the Mistlands",   MinLevel = 70, Creatures = new[] { "Seeker", "SeekerBrute", "Tick", "Gjall", "Dverger" },                     Items = new[] { "BlackMarble", "YggdrasilWood", "Softtissue", "MushroomJotunPuffs", "Carapace" }, Practice = new[] { Skills.SkillType.WoodCutting, Skills.SkillType.Pickaxes, Skills.SkillType.Jump, Skills.SkillType.Sneak } },
            new BiomeInfo { B = Heightmap.Biome.AshLands,    Name = "the Ashlands",    MinLevel = 85, Creatures = new[] { "Charred_Melee", "Charred_Archer", "Morgen", "Volture", "Asksvin" },      Items = new[] { "Grausten", "FlametalOreNew", "Blackwood", "CharredBone", "Fiddleheadfern" }, Practice = new[] { Skills.SkillType.Pickaxes, Skills.SkillType.WoodCutting, Skills.SkillType.Run, Skills.SkillType.Blocking } },
        };

        // Skills that can be practised in any land.
        private static readonly Skills.SkillType[] Common =
        {
            Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Sneak,
            Skills.SkillType.Blocking, Skills.SkillType.Bows,
        };
        private static Quests.BiomeInfo Info(Heightmap.Biome b)
            => Biomes.FirstOrDefault(x => x.B == b) ?? Biomes[0];
        // The skill a picked-up material trains: wood, stone and ore only.
        private static Skills.SkillType ItemSkill(string item)
        {
            switch (item)
            {
                case "Wood": case "RoundLog": case "ElderBark": case "Blackwood": case "YggdrasilWood": return Skills.SkillType.WoodCutting;
                case "CopperOre": case "TinOre": case "SilverOre": case "IronScrap": case "BlackMetalScrap":
                case "FlametalOreNew": case "Crystal": case "Grausten": case "BlackMarble": case "Obsidian":
                case "Stone": case "Softtissue": return Skills.SkillType.Pickaxes;
                default: return Skills.SkillType.None;
            }
        }

        // ---- State, per character (player custom data rides on the save) ---------
        private const string K = "vo_quests";               // date|3 progress|done bits|level at roll|3 used-skill lists
        private const string K_Bio = "vo_qbio";             // roll pool: the lands only count once walked

        // Today's three. Rerolled the moment the local date changes;
        // progress for rolls carried over from yesterday is dropped.
        private static readonly List<Quest> _today = new List<Quest>();
        // Per quest: skill -> how many kills were credited with it.
        // Saved as SKILL=COUNT tokens per quest.
        private static readonly Dictionary<Skills.SkillType, int>[] _used =
        {
            new Dictionary<Skills.SkillType, int>(),
            new Dictionary<Skills.SkillType, int>(),
            new Dictionary<Skills.SkillType, int>(),
        };
        private static string _date;
        /// <summary>
        /// Biome values are single bits, so OR-ing them builds the set.
        /// </summary>
        private static int _visited;   // bits over the Heightmap.Biome values
        // The level when today's roll was made, so the rolled targets and pay do
        // not creep upward as you gain levels through the day.
        private static int _levelAtRoll;
        private static Player _for;
        private static readonly FieldInfo F_known = AccessTools.Field(typeof(Player), "m_knownBiome");
        private static bool _dirty;
        private static float _saveAt;

        private static string DateNow() =>
            DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Time until the next rolling of the board (local midnight).
        public static TimeSpan UntilReset()
        {
            var now = DateTime.Now;
            // At 22:30 this returns 1:30.
            return now.Date.AddDays(1) - now;
        }
        /// <summary>
        /// The value starts far in the past, so nothing shows as recent at load.
        /// </summary>
        public static float HudAt = -99f;  // drawn by the sheet while recent; set by Add/Complete

        private static bool Ready(Player p) =>
            p != null && Progression.Ready(p) && ObjectDB.instance != null && ZNetScene.instance != null;

        // Today's quests, with the roll settled for the calendar date and this body.
        public static List<Quest> Today
        {
            // When not ready, this returns the last list unchanged, which may be empty or stale.
            get { var p = Player.m_localPlayer; if (Ready(p)) Ensure(p); return _today; }
        }

        // Rolls again when the player or the local date has changed.
        private static void Ensure(Player p)
        {
            string d = DateNow();
            // The roll is kept until the player object changes, the local date changes, or the
            // list is empty.
            if (ReferenceEquals(p, _for) && d == _date && _today.Count > 0) return;   // still valid
            // A new player object reads its save. The same object after midnight reads it too, but
            // the date no longer matches, so the day starts fresh.
            bool sameBody = ReferenceEquals(p, _for);
            _for = p;
            Load(p, d, /*readSaved*/ !sameBody);
        }

        private static void Load(Player p, string date, bool readSaved)
        {
            // The lands you have walked, plus the start.
            var cd = p.m_customData;
            if (readSaved) _visited = 0;
            // A failed parse sets _visited to 0; the line below restores the Meadows.
            if (cd != null && cd.TryGetValue(K_Bio, out string bio))
                int.TryParse(bio, NumberStyles.Integer, CultureInfo.InvariantCulture, out _visited);
            // The start land is always included, even if the stored value failed to parse.
            _visited |= (int)Heightmap.Biome.Meadows;
            SeedVisited(p);

            // Saved state only applies within the same calendar date.
            string[] f = null;
            if (cd != null && cd.TryGetValue(K, out string raw)) f = raw.Split('|');
            // The level defaults to the current one. Only a save from today restores the level of
            // the first roll, so Roll rebuilds the same targets and counts as before.
            int savedLevel = Progression.Level;
            if (f != null && f.Length >= 6 && f[0] == date)
                int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out savedLevel);

            _date = date;
            _levelAtRoll = savedLevel;
            Roll(p, date, savedLevel);
            // This clears after Roll and before the restore, so only today's saved counts remain.
            foreach (var d in _used) d.Clear();

            if (f != null && f.Length >= 6 && f[0] == date)
            {
                int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int done);
                // Roll always adds exactly three quests, one per branch.
                for (int i = 0; i < _today.Count && i < 3; i++)
                {
                    float.TryParse(f[1 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out float prog);
                    _today[i].Progress = prog;
                    // Bit i of the done field marks quest i.
                    _today[i].Done = (done & (1 << i)) != 0;
                }
                for (int i = 0; i < 3 && 6 + i < f.Length; i++)
                    foreach (var pair in f[6 + i].Split(','))
                    {
                        var kv = pair.Split('=');
                        if (kv.Length != 2 || !Enum.TryParse(kv[0], out Skills.SkillType s)) continue;
                        if (int.TryParse(kv[1], out int n)) _used[i][s] = n;
                    }
            }
            Save(p);   // persist a fresh roll, or first sight of the lands
        }

        private static void Save(Player p)
        {
            // Without custom data nothing is written, and today's progress lives only in memory.
            if (p == null || p.m_customData == null) return;
            int done = 0;
            // For example, the first and third quests done give 1 | 4 = 5.
            for (int i = 0; i < _today.Count; i++) if (_today[i].Done) done |= (1 << i);
            var parts = new List<string>
            {
                _date,
                _today.Count > 0 ? _today[0].Progress.ToString("0.##", CultureInfo.InvariantCulture) : "0",
                _today.Count > 1 ? _today[1].Progress.ToString("0.##", CultureInfo.InvariantCulture) : "0",
                _today.Count > 2 ? _today[2].Progress.ToString("0.##", CultureInfo.InvariantCulture) : "0",
                done.ToString(CultureInfo.InvariantCulture),
                _levelAtRoll.ToString(CultureInfo.InvariantCulture),
            };
            for (int i = 0; i < 3; i++)
            {
                // An empty map writes an empty field. On load, its single empty token fails the
                // "=" check and is skipped.
                var pairs = _used[i].Select(kv => kv.Key + "=" + kv.Value).ToArray();
                parts.Add(string.Join(",", pairs));
            }
            p.m_customData[K] = string.Join("|", parts.ToArray());
            p.m_customData[K_Bio] = _visited.ToString(CultureInfo.InvariantCulture);
        }

        private static void SeedVisited(Player p)
        {
            // Only ever adds the lands the game already knows you have found.
            try
            {
                // Entries may be biome values or objects that carry an m_biome field; both kinds
                // are OR-ed in.
                var any = F_known != null ? F_known.GetValue(p) as System.Collections.IEnumerable : null;
                if (any == null) return;
                foreach (var it in any)
                {
                    if (it is Heightmap.Biome bi) { _visited |= (int)bi; continue; }
                    var fi = it != null ? AccessTools.Field(it.GetType(), "m_biome") : null;
                    if (fi != null && fi.GetValue(it) is Heightmap.Biome bj) _visited |= (int)bj;
                }
            }
            catch { /* a game reshuffle must never shut the quests off */ }
        }

        // Realm multiplies every goal: 1x at its base, 1.5x in realm 1, 2x in realm 2.
        private static int Realm(int level) => Realms.Of(level);

        // Only lands you have the level for (or any, past the first realm) and have walked.
        private static void Roll(Player p, string date, int level)
        {
            _today.Clear();
            // The seed is the stable hash of name, "|" and date, so the same name on the same date
            // draws the same numbers. The draws are taken in a fixed order: practice land, skill,
            // gather land, item, creature. Adding or moving a draw changes every quest of the day,
            // and saved progress is matched to quests by position only.
            var rng = new System.Random(StringExtensionMethods.GetStableHashCode(p.GetPlayerName() + "|" + date));
            // Walked lands are always required. A realm above 0 only lifts the level gate. The
            // list keeps the table order.
            var possible = Biomes.Where(b => (level >= b.MinLevel || Realm(level) > 0) && (_visited & (int)b.B) != 0).ToList();
            // This fallback keeps the index draws below from running on an empty list.
            if (possible.Count == 0) possible.Add(Biomes[0]);
            // The kill quest always comes from the land with the highest MinLevel in the pool.
            var top = possible.OrderByDescending(b => b.MinLevel).First();
            float mult = Realm(level) == 2 ? 2f : Realm(level) == 1 ? 1.5f : 1f;

            // 1) A practice target in one of the lands you have been.
            var loc = possible[rng.Next(possible.Count)];
            var sk = loc.Practice[rng.Next(loc.Practice.Length)];
            // Run, Swim and Sneak need 90; the others need 40. For example, Run in realm 1 needs
            // 135.
            int m = Mathf.RoundToInt((sk == Skills.SkillType.Run || sk == Skills.SkillType.Swim || sk == Skills.SkillType.Sneak ? 90 : 40) * mult);
            _today.Add(new Quest { Kind = 0, Tier = 0, Biome = loc.B, Skill = sk, Count = m,
                Title = PracticeTitle(sk, loc) });

            // 2) A land's tally: one of the materials the place is known for.
            var loc2 = possible[rng.Next(possible.Count)];
            // Only items with a prefab in ObjectDB are offered. If none exist, a Run quest with a
            // base of 150 takes this slot.
            var items = loc2.Items.Where(i => ObjectDB.instance.GetItemPrefab(i) != null).ToList();
            if (items.Count > 0)
            {
                var item = items[rng.Next(items.Count)];
                // Items that train a skill need 30, the others 15, both times the realm
                // multiplier. RoundToInt rounds halves to even, so 15 × 1.5 = 22.5 gives 22.
                int need = Mathf.RoundToInt((ItemSkill(item) != Skills.SkillType.None ? 30 : 15) * mult);
                _today.Add(new Quest { Kind = 1, Tier = 1, Biome = loc2.B, Target = item, Skill = ItemSkill(item), Count = need,
                    Title = "Gather " + need + " " + ItemName(item) + " in " + loc2.Name });
            }
            else _today.Add(new Quest { Kind = 0, Tier = 1, Biome = loc2.B, Skill = Skills.SkillType.Run,
                Count = Mathf.RoundToInt(150 * mult), Title = PracticeTitle(Skills.SkillType.Run, loc2) });

            // 3) A creature of the top land on the board; the big ones need fewer kills.
            var mobs = top.Creatures.Where(c => ZNetScene.instance.GetPrefab(c) != null).ToList();
            // The Meadows list is used without a prefab check, and the quest keeps the top land's
            // name.
            if (mobs.Count == 0) mobs = Biomes[0].Creatures.ToList();
            var beast = mobs[rng.Next(mobs.Count)];
            // This is a substring test, so "GoblinBrute", "SeekerBrute", "StoneGolem", "Troll",
            // "Lox" and "Morgen" all need 3 kills; the rest need 10. In realm 1, 3 × 1.5 = 4.5
            // rounds to 4.
            int km = Mathf.RoundToInt((beast.Contains("Troll") || beast.Contains("Golem") || beast.Contains("Brute")
                || beast.Contains("Lox") || beast.Contains("Morgen") ? 3 : 10) * mult);
            _today.Add(new Quest { Kind = 2, Tier = 2, Biome = top.B, Target = beast, Count = km,
                Title = "Slay " + km + " " + CreatureName(beast) + " in " + top.Name });
        }

        private static string PracticeTitle(Skills.SkillType s, BiomeInfo b)
        {
            switch (s)
            {
                case Skills.SkillType.WoodCutting: return "Chop trees in " + b.Name;
                case Skills.SkillType.Pickaxes: return "Mine in " + b.Name;
                case Skills.SkillType.Run: return "Run through " + b.Name;
                case Skills.SkillType.Jump: return "Leap across " + b.Name;
                case Skills.SkillType.Sneak: return "Stalk unseen in " + b.Name;
                case Skills.SkillType.Swim: return "Swim the waters of " + b.Name;
                case Skills.SkillType.Blocking: return "Block attacks in " + b.Name;
                case Skills.SkillType.Bows: return "Hit with arrows in " + b.Name;
                default: return "Train " + s + " in " + b.Name;
            }
        }

        // Display name of an item prefab, or the prefab name if unknown.
        private static string ItemName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var it = go != null ? go.GetComponent<ItemDrop>() : null;
            return it != null ? RaldavexInventory.Loc(it.m_itemData.m_shared.m_name) : prefab;
        }
        private static string CreatureName(string prefab)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var ch = go != null ? go.GetComponent<Character>() : null;
            string n = ch != null ? RaldavexInventory.Loc(ch.m_name) : prefab;
            // Names ending in s or x stay as they are; "Boar" becomes "Boars".
            return (n.EndsWith("s") || n.EndsWith("x")) ? n : n + "s";
        }

        public static string SkillName(Skills.SkillType t)
        {
            if (t == Skills.SkillType.None) return null;
            var n = RaldavexInventory.Loc("$skill_" + t.ToString().ToLowerInvariant());
            // A result starting with "[" is treated as untranslated, and the enum name is shown
            // instead.
            return n.StartsWith("[") ? t.ToString() : n;
        }

        // ---- Progress, fed by our other components -------------------------------
        private static void Add(Player p, int i, float amount, Skills.SkillType used = Skills.SkillType.None)
        {
            var q = _today[i];
            // Negative or zero amounts are ignored, so the "add" command cannot lower progress.
            if (q.Done || amount <= 0f) return;
            // The HUD is pinged only when the whole-number progress changes. Going from 3.8 to 4.1
            // pings it; going from 4.1 to 4.6 does not.
            int was = Mathf.FloorToInt(q.Progress);
            // Progress is capped at the goal, so an overshoot is not stored.
            q.Progress = Mathf.Min(q.Count, q.Progress + amount);
            if (used != Skills.SkillType.None)
            {
                // The count rises by one per call, which is one per kill, whatever the amount.
                _used[i].TryGetValue(used, out int n);
                _used[i][used] = n + 1;
            }
            // Complete saves straight away; _dirty still schedules a later flush.
            if (q.Progress >= q.Count) Complete(p, i);
            else if (Mathf.FloorToInt(q.Progress) != was) HudAt = Time.time;
            _dirty = true;
        }

        // A skill raised by factor counts toward a practice quest for that skill
        // in the land you are standing in.
        internal static void OnSkillRaise(Player p, Skills.SkillType t, float factor)
        {
            if (!ReferenceEquals(p, Player.m_localPlayer) || !Ready(p)) return;
            Ensure(p);
            var b = p.GetCurrentBiome();
            for (int i = 0; i < _today.Count; i++)
                if (_today[i].Kind == 0 && _today[i].Skill == t && _today[i].Biome == b) Add(p, i, factor);
        }

        internal static void OnPickup(Player p, string prefab, int amount)
        {
            if (!ReferenceEquals(p, Player.m_localPlayer) || !Ready(p) || amount <= 0) return;
            Ensure(p);
            var b = p.GetCurrentBiome();
            for (int i = 0; i < _today.Count; i++)
                if (_today[i].Kind == 1 && _today[i].Target == prefab && _today[i].Biome == b) Add(p, i, amount);
        }

        internal static IEnumerable<string> Admin(string[] a)
        {
            var p = Player.m_localPlayer;
            if (!Ready(p)) { yield return "Not in a world, or levels are off."; yield break; }
            Ensure(p);
            string act = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            // a[2] picks a quest (1..3).
            int i = -1;
            // The number is 1-based; anything out of range is refused below, but only for "done"
            // and "add".
            if (a.Length > 2 && int.TryParse(a[2], out int want))
                i = want - 1;
            // The seed does not change, so a reroll on the same day gives the same quests again
            // unless the level or the walked lands have changed. Progress and used-skill counts
            // are lost. The quest list is then printed.
            if (act == "reroll") { p.m_customData?.Remove(K); Load(p, DateNow(), false); yield return "Today's quests rolled again at level " + Progression.Level + "."; }
            else if ((act == "done" || act == "add") && (i < 0 || i >= _today.Count)) { yield return "Pick a quest 1-" + _today.Count + "."; yield break; }
            // Adding the full goal goes through Complete, so the rewards are paid.
            if (act == "done") { Add(p, i, _today[i].Count); yield return "Completed quest " + (i + 1) + "."; }
            else if (act == "add")
            {
                if (a.Length < 4 || !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) { yield return "Usage: vo_quest add <1-3> <amount>"; yield break; }
                Add(p, i, v); yield return "Quest " + (i + 1) + ": " + Mathf.FloorToInt(_today[i].Progress) + " / " + _today[i].Count + ".";
            }
            for (int k = 0; k < _today.Count; k++) yield return (k + 1) + ". " + _today[k].Title + " · " + (_today[k].Done ? "done" : (Mathf.FloorToInt(_today[k].Progress) + " / " + _today[k].Count));
        }

        // The skill a quest pays out on: the skill the job was set in, except that
        // a kill pays to whichever skill was credited with the most kills.
        public static Skills.SkillType RewardSkill(int i)
        {
            var q = _today[i];
            if (q.Kind != 2) return q.Skill;
            // A kill quest with no credited skill pays no skill levels, only XP and coins.
            return _used[i].Count > 0 ? _used[i].OrderByDescending(kv => kv.Value).First().Key : Skills.SkillType.None;
        }
        // A share of the XP needed for the next level, by tier.
        public static int RewardXp(int i) =>
            (int)Math.Min(int.MaxValue, Math.Max(10, Realms.Need(Mathf.Min(Progression.Level, 249)) * XpShare[_today[i].Tier]));
        /// <summary>
        /// For example, tier 1 at level 25 gives 25 × 1.5 = 37.5, which rounds to 38.
        /// </summary>
        public static int RewardCoins(int i) => Mathf.RoundToInt(CoinBase[_today[i].Tier] * (1f + Progression.Level / 50f));
        // Skill levels handed out on completion, by tier.
        public static int RewardLevels(int i) => SkillLevels[_today[i].Tier];

        private static readonly int[] SkillLevels = { 1, 2, 3 };
        private static readonly float[] XpShare = { 0.15f, 0.30f, 0.60f };
        private static readonly int[] CoinBase = { 10, 25, 60 };

        // Pays skill levels, XP and coins, then announces the completion.
        private static void Complete(Player p, int i)
        {
            var q = _today[i];
            // Done is set before any payout, so any later Add on this quest returns at once and
            // the rewards cannot be paid twice.
            q.Done = true;
            var skill = RewardSkill(i);
            int lv = skill != Skills.SkillType.None ? GiveSkillLevels(p, skill, RewardLevels(i)) : 0;
            int xp = RewardXp(i);
            int coins = RewardCoins(i);
            Progression.ReceiveXp(xp, "Quest");
            // Coins go to the inventory, or drop in front of the player if it is full.
            try
            {
                var go = ObjectDB.instance.GetItemPrefab("Coins");
                // If the inventory refuses the coins, they drop one unit ahead of the player and
                // one unit up.
                if (go != null && !p.GetInventory().AddItem(go, coins))
                    ItemDrop.DropItem(go.GetComponent<ItemDrop>().m_itemData.Clone(), coins,
                        p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            catch { }
            string line = (lv > 0 ? "+" + lv + " " + SkillName(skill) + (lv > 1 ? " levels" : " level") + " · " : "")
                + "+" + xp + " XP · +" + coins + " coins";
            p.Message(MessageHud.MessageType.Center, "Quest complete: " + q.Title + "\n" + line);
            RaldavexHud.AddFeed("Quest complete · " + line);
            Progression.Glow();
            HudAt = Time.time;
            Plugin.Log.LogInfo("Quests: completed \"" + q.Title + "\": " + line + ".");
            // Done quests never complete again, so this bonus fires only once: when the last open
            // quest finishes.
            if (_today.All(x => x.Done))
            {
                RaldavexHud.AddFeed("All of today's quests done · new ones at midnight");
                Progression.AddBonus(1, "all of today's quests");
            }
            Save(p);
            Progression.SaveLocal();
        }

        // Raises the skill one level per call by requesting just past the next
        // level boundary. Stops at the level cap or when a raise does not land.
        // Returns how many levels actually landed.
        private static int GiveSkillLevels(Player p, Skills.SkillType t, int levels)
        {
            var skills = p.GetSkills();
            var sk = skills != null ? Progression.SkillOf(skills, t) : null;
            if (sk == null || sk.m_info == null) return 0;
            int gained = 0;
            // This flag is up only while quest levels are being paid. The finally block clears it
            // even if RaiseSkill throws.
            QuestPatches._giving = true;
            try
            {
                for (int i = 0; i < levels; i++)
                {
                    // The cap follows the current player level through Realms.Cap.
                    if (sk.m_level >= Realms.Cap(Progression.Level)) break;
                    float before = sk.m_level;
                    // This is the accumulator limit for the next whole level. At level 10 it is
                    // 11^1.5 × 0.5 + 0.5 ≈ 18.74.
                    float nextLimit = Mathf.Pow(Mathf.Floor(sk.m_level + 1f), 1.5f) * 0.5f + 0.5f;
                    float step = Mathf.Max(0.0001f, sk.m_info.m_increseStep * Game.m_skillGainRate);
                    // The missing amount is divided by the same step and gain rate used in the
                    // line above, plus 0.01. The raise then just overshoots the boundary, giving
                    // one level per pass.
                    skills.RaiseSkill(t, (nextLimit - sk.m_accumulator) / step + 0.01f);
                    // If the level did not rise, the raise was refused or capped. Stopping here
                    // keeps the loop from counting levels that never landed.
                    if (sk.m_level <= before) break;   // capped
                    gained++;
                }
            }
            finally { QuestPatches._giving = false; }
            return gained;
        }

        internal static void OnKill(string prefab, Skills.SkillType skill)
        {
            var p = Player.m_localPlayer;
            if (!Ready(p) || string.IsNullOrEmpty(prefab)) return;
            Ensure(p);
            for (int i = 0; i < _today.Count; i++)
                if (_today[i].Kind == 2 && _today[i].Target == prefab) Add(p, i, 1f, skill);
        }

        // Marks the current land as walked and flushes unsaved progress.
        internal static void Tick(Player p)
        {
            if (!Ready(p)) return;
            Ensure(p);
            int bio = (int)p.GetCurrentBiome();
            // None is never recorded. A newly walked land marks state for saving.
            if ((_visited & bio) == 0 && bio != (int)Heightmap.Biome.None) { _visited |= bio; _dirty = true; }
            // Flush unsaved progress at most every 5 seconds. (Complete saves its own progress at once.)
            if (_dirty && Time.time > _saveAt)
            {
                // Saves happen at most once every 5 seconds.
                _dirty = false; _saveAt = Time.time + 5f;
                Save(p);
                Progression.SaveLocal();
            }
        }
    }
}
