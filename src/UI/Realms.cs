/*
 * Defines a 1-250 level curve with stage names, experience requirements, point awards, innate
 * bonuses and skill rank names. It also patches the game's skill raising so skills past 100
 * advance on their own requirement curve. Realms maps every level to realm 0, so stage, presence
 * and attribute lookups all read the first row of their tables. SkillCapPatches reads the cap from
 * Progression once the local player is ready, and otherwise uses 100. Both patches leave skills
 * below 100 to the game's own code.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI
{
    /// <summary>Levels 1-250, realm and stage names, skill ranks, and innate power.</summary>
    public static class Realms
    {
        public const bool Single = true;
        public const int MaxLevel = 250;
        public const int FoundationAt = 100;
        public const int DivineAt = 1000;
        public const float MaxSpeedFactor = 2.5f;

        public const int DivineHalf = 1500;

        public static readonly string[] Names = { "Mortal Path", "Foundation Realm", "Divine Realm" };
        public static readonly string[] Short = { "Mortal", "Foundation", "Divine" };
        private static readonly string[] Stages = { "Early Stage", "Middle Stage", "Late Stage", "Peak Stage" };
        private static readonly float[][] PresenceMults =
        {
            new[] { 1.0f, 1.2f, 1.4f, 1.6f },
            new[] { 2.0f, 2.5f, 3.0f, 3.5f },
            new[] { 5.0f, 6.0f, 7.0f, 8.0f },
        };

        public static int Of(int level) { return 0; }

        private static int Start(int realm) { return realm == 2 ? DivineAt : realm == 1 ? FoundationAt : 1; }
        private static int End(int realm) { return realm == 2 ? MaxLevel : realm == 1 ? DivineAt - 1 : FoundationAt - 1; }

        public static string Name(int level) { return "Level " + level; }

        public static string Stage(int level)
        {
            // Of returns 0, so start is 1 and span is 99. Level 50 gives (49*4)/99 = 1, which is
            // Middle Stage, and every level from 76 up clamps to Peak Stage.
            int realm = Of(level);
            int start = Start(realm);
            int span = End(realm) - start + 1;
            return Stages[Mathf.Clamp(((level - start) * 4) / span, 0, 3)];
        }

        public static string Title(int level) { return "Level " + level; }

        /// <summary>Stage position within the realm: 0 -> 3.</summary>
        public static int StageIndex(int level)
        {
            int realm = Of(level);
            int start = Start(realm);
            int span = End(realm) - start + 1;
            // Uses the same integer division as Stage, so this index always matches the stage name
            // shown.
            return Mathf.Clamp(((level - start) * 4) / span, 0, 3);
        }

        /// <summary>Soul potency for the level's realm and stage.</summary>
        public static float PresenceMult(int level) { return PresenceMults[Of(level)][StageIndex(level)]; }

        /// <summary>No breakthrough levels - every level climbs on one steady curve.</summary>
        public static bool IsBreakthrough(int level) { return false; }

        /// <summary>Steep from level 1 with a quadratic rise, so every level after 99 gets noticeably heavier.</summary>
        public static long Need(int level)
        {
            // Level 250 and above needs nothing, which ends the curve.
            if (level >= MaxLevel) return 0;
            // The quadratic term only starts after level 99. Level 150 gives 80 + 1800 + 0.15*51^2
            // = 2270.15, which rounds to 2270, while level 1 needs 92.
            double need = 80.0 + 12.0 * level + 0.15 * Math.Pow(Math.Max(0, level - 99), 2);
            if (IsBreakthrough(level)) need *= 10;
            return (long)Math.Round(need);
        }

        public static int PointsAt(int level)
        {
            // Every fifth level awards 5 points and the rest award 4, so levels 1-5 yield 21.
            return level % 5 == 0 ? 5 : 4;
        }

        // Innate power - a little every level.
        private static float PerLevel(int level, float mortal, float foundation, float divine)
        {
            // Only the first rate is applied, to the level clamped to 0-250. InnateVitals(120) is
            // 120 hearts and InnateDamagePct(120) is 60%.
            return Mathf.Clamp(level, 0, MaxLevel) * mortal;
        }
        public static float InnateVitals(int level) { return PerLevel(level, 1f, 5f, 20f); }      // max hearts
        public static float InnateDamagePct(int level) { return PerLevel(level, 0.5f, 1f, 3f); }   // % damage dealt
        /// <summary>
        /// Regen rises by 1/150 for each heart of innate vitals, so level 150 gives a factor of 2.
        /// </summary>
        public static float RegenFactor(int level) { return 1f + InnateVitals(level) / 150f; }
        public static float InnateSpeedPct(int level) { return 0f; }

        public static float AttrMult(int level) { return new[] { 1f, 3f, 10f }[Of(level)]; }

        public static int OpensAt(int realm) { return realm == 2 ? DivineAt : realm == 1 ? FoundationAt : 0; }

        public static int Cap(int level) { return FoundationAt; }

        /// <summary>Rank name for a skill level.</summary>
        public static string SkillRank(int skillLevel)
        {
            if (skillLevel >= DivineAt) return SkillRanks[9];
            // Each full hundred adds a rank, up to four: 250 gives Grandmaster, and 600-999 stay
            // at Immortal.
            if (skillLevel >= FoundationAt) return SkillRanks[4 + Mathf.Min(4, skillLevel / FoundationAt - 1)];
            // Below 100, each 25 levels is one rank, so 60 is Adept; negative levels clamp to
            // Novice.
            return SkillRanks[Mathf.Clamp(skillLevel / 25, 0, 3)];
        }
        private static readonly string[] SkillRanks =
        {
            "Novice", "Apprentice", "Adept", "Expert", "Master",
            "Grandmaster", "Sage", "Saint", "Immortal", "Divine",
        };
    }

    /// <summary>From level 100 on, skills rise on their own requirement curve up to the current skill cap,
    /// and raising at the cap is refused.</summary>
    [HarmonyPatch]
    internal static class SkillCapPatches
    {
        /// <summary>
        /// Grows with the next whole level to the power 1.5. At level 100 it is 101^1.5*0.5 + 0.5,
        /// about 508.
        /// </summary>
        private static float Req(Skills.Skill s) { return Mathf.Pow(Mathf.Floor(s.m_level + 1f), 1.5f) * 0.5f + 0.5f; }

        private static int Cap()
        {
            Player p = Player.m_localPlayer;
            return p != null && Progression.Ready(p) ? Progression.SkillCap : 100;
        }

        [HarmonyPatch(typeof(Skills.Skill), "Raise")]
        [HarmonyPrefix]
        private static bool Raise(Skills.Skill __instance, float __0, ref bool __result)
        {
            // Returning true lets the game's own Raise handle skills under 100.
            if (__instance.m_level < 100f) return true;
            int cap = Cap();
            // At or above the cap, this reports no level-up and skips the original, so the skill
            // cannot climb further.
            if (__instance.m_level >= cap) { __result = false; return false; }
            // __0 is the Raise argument, scaled by the skill's step and the global gain rate.
            __instance.m_accumulator += __instance.m_info.m_increseStep * __0 * Game.m_skillGainRate;
            __result = false;
            if (__instance.m_accumulator >= Req(__instance))
            {
                __instance.m_level = Mathf.Min(cap, __instance.m_level + 1f);
                // The accumulator resets to zero, so any excess over the requirement is dropped.
                __instance.m_accumulator = 0f;
                __result = true;
            }
            // Returning false skips the game's Raise, so only this path applies from 100 to the
            // cap.
            return false;
        }

        [HarmonyPatch(typeof(Skills.Skill), "GetLevelPercentage")]
        [HarmonyPostfix]
        private static void Pct(Skills.Skill __instance, ref float __result)
        {
            // Between 100 and the cap the bar shows progress toward the next level.
            if (__instance.m_level < 100f || __instance.m_level >= Cap()) return;
            float need = Req(__instance);
            // Shows the accumulator as a 0-1 fraction of this patch's requirement, instead of the
            // game's own value.
            __result = need > 0f ? Mathf.Clamp01(__instance.m_accumulator / need) : 0f;
        }
    }
}
