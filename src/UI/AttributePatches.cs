using System;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI
{
    // How the attribute ranks become real stats. Every write-back below
    // stays behind a local-player check: a client must never modify a
    // stranger.
    [HarmonyPatch]
    internal static class AttributePatches
    {
        // Marks the returned thorns hit so our own prefixes skip it.
        private const short ThornsMark = 9999;

        /// <summary>
        /// Reference comparison with the local player. It is false for null and for every character
        /// before the local player exists.
        /// </summary>
        private static bool Local(Character c)
        {
            return c != null && ReferenceEquals(c, Player.m_localPlayer);
        }

        // ---- resource pools ----

        private static readonly AccessTools.FieldRef<SEMan, Character> F_seChar =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        // Added on top of SetMaxHealth's own base, like any other flat
        // bonus. The pool multiplier (Titan) applies here too.
        [HarmonyPatch(typeof(Character), "SetMaxHealth")]
        [HarmonyPrefix]
        private static void MaxHealth(Character __instance, ref float __0)
        {
            // Flat bonuses are summed before the pool multiplier. Example: base 25, Vitality 50,
            // innate 10 and Titan 20 % give (25 + 50 + 10) × 1.2 = 102.
            if (Local(__instance))
                __0 = (__0 + Attributes.Value("vitality") + Innate()) * (1f + (Attributes.Value("titan") + RealmSkills.Value("bodyrefining")) / 100f);
        }

        // The Ascension realm skill multiplies the innate bonuses.
        private static float Asc() { return 1f + RealmSkills.Value("ascension") / 100f; }

        // Innate vitals grow with the level. No level (pre-load) -> no bonus.
        private static float Innate() { return Realms.InnateVitals(Attributes.Level) * Asc(); }


        [HarmonyPatch(typeof(Player), "SetMaxStamina")]
        [HarmonyPrefix]
        private static void MaxStamina(Player __instance, ref float __0)
        {
            // Same order as health. Boundless scales stamina here and eitr below.
            if (Local(__instance))
                __0 = (__0 + Attributes.Value("endurance") + Innate()) * (1f + (Attributes.Value("boundless") + RealmSkills.Value("heavenlybody")) / 100f);
        }

        [HarmonyPatch(typeof(Player), "SetMaxEitr")]
        [HarmonyPrefix]
        private static void MaxEitr(Player __instance, ref float __0)
        {
            if (Local(__instance) && __0 > 0f)  // no eitr system -> no eitr
                __0 = (__0 + Attributes.Value("arcana") + Innate()) * (1f + (Attributes.Value("boundless") + RealmSkills.Value("qirefining")) / 100f);
        }

        // ---- healing received (Rejuvenation) ----
        [HarmonyPatch(typeof(Character), "Heal")]
        [HarmonyPrefix]
        private static void Heal(Character __instance, ref float __0)
        {
            // Every positive heal on the local player passes through here, including the lifesteal
            // heal from Outgoing, so Rejuvenation raises lifesteal too.
            if (Local(__instance) && __0 > 0f)
                __0 = __0 * (1f + Attributes.Value("rejuvenation") / 100f);
        }

        // ---- capacity ----

        // Packhorse adds to the game's own carry weight.
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        [HarmonyPostfix]
        private static void Carry(Player __instance, ref float __result)
        {
            if (Local(__instance))
                __result += Attributes.Value("packhorse");
        }

        // ---- speed ----
        // Multiplies the game's speed factor, but never past the larger of
        // that factor and 2.5.
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        [HarmonyPostfix]
        private static void Jog(Player __instance, ref float __result)
        {
            if (Local(__instance)) __result = Speed(__result);
        }

        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        [HarmonyPostfix]
        private static void Run(Player __instance, ref float __result)
        {
            if (Local(__instance)) __result = Speed(__result);
        }

        /// <summary>
        /// Example: a factor of 1.0 with a 20 % total bonus gives 1.2. A factor of 2.2 would give
        /// 2.64 but is held at 2.5. A factor already at 3 stays 3, so the bonus adds nothing there.
        /// </summary>
        private static float Speed(float f)
        {
            return Mathf.Min(f * (1f + (Attributes.Value("swiftness") + RealmSkills.Value("fleetfoot") + Realms.InnateSpeedPct(Attributes.Level) * Asc()) / 100f),
                             Mathf.Max(f, Realms.MaxSpeedFactor));
        }

        // ---- regeneration ----
        // Post-multipliers on whatever the status effects leave, so the
        // attributes only add a percentage of that.

        [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
        [HarmonyPostfix]
        private static void HpRegen(SEMan __instance, ref float __0)
        {
            // SEMan's character is private, hence the field ref; Local copes with a null result.
            // __0 is the regen value after the status effects have adjusted it.
            if (Local(F_seChar(__instance)))
                __0 *= (1f + (Attributes.Value("recovery") + RealmSkills.Value("meditation")) / 100f) * Realms.RegenFactor(Attributes.Level);
        }

        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        [HarmonyPostfix]
        private static void StRegen(SEMan __instance, ref float __0)
        {
            if (Local(F_seChar(__instance)))
                __0 *= (1f + (Attributes.Value("wind") + RealmSkills.Value("breathwork")) / 100f) * Realms.RegenFactor(Attributes.Level);
        }

        [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
        [HarmonyPostfix]
        private static void EiRegen(SEMan __instance, ref float __0)
        {
            if (Local(F_seChar(__instance)))
                __0 *= (1f + (Attributes.Value("focus") + RealmSkills.Value("spiritsense")) / 100f) * Realms.RegenFactor(Attributes.Level);
        }

        // ---- outgoing: might, wisdom, crits ----

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Outgoing(Character __instance, HitData __0)
        {
            try
            {
                HitData hit = __0;
                // This prefix runs on the victim. Hits on the local player are left to Incoming.
                if (hit == null || Local(__instance)) return;  // not our hit
                if (!Local(hit.GetAttacker())) return;
                // Thorn echoes carry the local player as attacker. Without this check they would
                // earn lifesteal, crits and training.
                if (hit.m_toolTier == ThornsMark) return;  // our own thorns echo:
                                                           // never lifesteal or crits
                Player me = Player.m_localPlayer;

                KillingIntent.NoteHit(__instance, hit.m_skill);

                // Bonus damage through the game's Modify multiplier.
                // Elemental and blood magic read as sorcery, everything
                // else as might.
                bool player = __instance is Player;
                bool sorcery = hit.m_skill == Skills.SkillType.ElementalMagic
                            || hit.m_skill == Skills.SkillType.BloodMagic;
                bool ranged = !sorcery && hit.m_ranged;
                // The level's innate scaling rides every hit too, and so
                // does every skill level above 100.
                float bonus = Realms.InnateDamagePct(Attributes.Level) * Asc()
                            + Attributes.Value(sorcery ? "sorcery" : "might")
                            + Attributes.Value("heavensedge");
                // Every skill level above 100 adds one percent, so skill 130 gives +30.
                if (hit.m_skill != Skills.SkillType.None && me.GetSkills() != null)
                    bonus += Mathf.Max(0f, me.GetSkills().GetSkillLevel(hit.m_skill) - 100f);
                if (sorcery) bonus += RealmSkills.Value("spellweaving");
                else if (ranged)
                    bonus += Attributes.Value("marksman") + RealmSkills.Value("arrowintent");
                else
                    bonus += Attributes.Value("brawn") + RealmSkills.Value("bladeintent");
                if (player)
                    bonus += Attributes.Value("duelist") + RealmSkills.Value("divinewrath");
                else
                    bonus += Attributes.Value("hunter") + RealmSkills.Value("huntereye");
                if (__instance.IsBoss())
                    bonus += Attributes.Value("godslayer");
                // A prefix reads health before this hit lands.
                if (__instance.GetHealthPercentage() < 0.3f)
                    bonus += Attributes.Value("executioner");
                // Modify scales every damage type of the hit. Example: a bonus of 25 gives ×1.25.
                if (bonus > 0f)
                    hit.m_damage.Modify(1f + bonus / 100f);

                // Stormcaller / Frostbite: a slice added to the same hit.
                float total = hit.GetTotalDamage();
                // The slices use the total after the bonus, and the crit below multiplies them as
                // well.
                hit.m_damage.m_lightning += total * Attributes.Value("stormcaller") / 100f;
                hit.m_damage.m_frost     += total * Attributes.Value("frostbite") / 100f;
                RealmSkills.Train(sorcery ? "spellweaving" : ranged ? "arrowintent" : "bladeintent", 1f);
                if (player) RealmSkills.Train("divinewrath", 1f);
                RealmSkills.Train("soulsight", total * 0.01f);

                // Lifesteal, as a heal on the local player, capped at 50 %.
                float ls = Attributes.Value("lifesteal") + RealmSkills.Value("soulsight");
                if (ls > 0f)
                {
                    // The total now includes the Stormcaller and Frostbite slices but not the
                    // crit, and it is taken before the victim's armour or blocking. Example: 200
                    // damage at 10 % heals 20.
                    float heal = hit.GetTotalDamage() * Mathf.Min(50f, ls) / 100f;
                    // Heals of 0.5 or less are skipped.
                    if (heal > 0.5f) me.Heal(heal, false);
                }

                // Precision / Ferocity. Multiplier only, so blocks and
                // armour still count.
                float chance = (Attributes.Value("precision") + RealmSkills.Value("critinsight")) / 100f;
                if (chance <= 0f) return;
                // PvP effect factor: reduced strength against players,
                // full against mobs -- Progression owns the rule.
                if (player) chance *= ProgressionRules.Current.PvPEffectFactor;
                // A crit happens when the roll falls below the chance, so a chance of 0.1 crits on
                // about one hit in ten.
                if (UnityEngine.Random.value >= chance) return;
                float mul = 1.5f + Attributes.Value("ferocity") / 100f;
                // Against players only the extra above ×1 is scaled. Example: Ferocity 30 gives
                // ×1.8, and a PvP factor of 0.5 turns that into ×1.4.
                if (player) mul = 1f + (mul - 1f) * ProgressionRules.Current.PvPEffectFactor;
                hit.m_damage.Modify(mul);
                Attributes.LastCritAt = Time.time;
                RealmSkills.Train("critinsight", 1f);
            }
            catch (Exception e)
            {
                // The hit still goes through with whatever changes were made before the exception.
                Plugin.Log.LogWarning("Attributes: outgoing: " + e.Message);
            }
        }

        // ---- thorns: return incoming damage to the attacker (Realm 2) ----
        // The hit lands as plain untyped damage. m_toolTier 9999 marks it
        // so our own prefixes skip it.
        private static void Thorns(Character me, HitData hit)
        {
            float pct = Attributes.Value("thorns");
            Character at = hit.GetAttacker();
            // No reprisal for self-inflicted hits, hits without an attacker, or a dead attacker.
            if (pct <= 0f || at == null || ReferenceEquals(at, me) || at.IsDead()) return;
            // This stops two reprisals from bouncing back and forth between players who both have
            // Thorns.
            if (hit.m_toolTier == ThornsMark) return;  // an echo of someone's reprisal

            // Example: a 200-damage hit at 10 % returns 20. Anything under 1 is dropped.
            float dmg = hit.GetTotalDamage() * pct / 100f;
            if (dmg < 1f) return;
            HitData thorn = new HitData();
            thorn.m_point = at.GetCenterPoint();
            thorn.m_dir = (at.transform.position - me.transform.position).normalized;
            // Because the attacker is the local player, this mark also makes the Outgoing prefix
            // skip the hit.
            thorn.m_toolTier = ThornsMark;
            // Untyped damage is not part of the physical or elemental sums that the resists in
            // Incoming read.
            thorn.m_damage.m_damage = dmg;
            thorn.SetAttacker(me);
            at.Damage(thorn);
        }

        // ---- cost: flow (Realm 1) ----

        [HarmonyPatch(typeof(Player), "UseStamina")]
        [HarmonyPrefix]
        private static void FlowStamina(Player __instance, ref float __0)
        {
            if (!Local(__instance) || __0 <= 0f) return;
            // Flow is capped at 50, so a cost never falls below half. Example: 20 stamina at 10 %
            // costs 18. The training below uses the reduced cost.
            __0 *= 1f - Attributes.Value("flow") / 100f;
            RealmSkills.Train("breathwork", __0 * 0.05f);
            RealmSkills.Train("heavenlybody", __0 * 0.02f);
        }

        [HarmonyPatch(typeof(Player), "UseEitr")]
        [HarmonyPrefix]
        private static void FlowEitr(Player __instance, ref float __0)
        {
            if (!Local(__instance) || __0 <= 0f) return;
            __0 *= 1f - Attributes.Value("flow") / 100f;
            RealmSkills.Train("spiritsense", __0 * 0.1f);
            RealmSkills.Train("qirefining", __0 * 0.1f);
        }

        // ---- incoming: toughness, warding, celestial ----

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Incoming(Character __instance, HitData __1)
        {
            try
            {
                HitData hit = __1;
                if (hit == null || !Local(__instance)) return;
                // This runs before any reduction, so Thorns returns a share of the unreduced hit.
                Thorns(__instance, hit);  // echo first, from the full hit

                Character attacker = hit.GetAttacker();
                HitData.DamageTypes dm = hit.m_damage;

                // These sums are taken before the resists, so the training below counts the damage
                // as it arrived.
                float phys = dm.m_blunt + dm.m_slash + dm.m_pierce;
                float elem = dm.m_fire + dm.m_frost + dm.m_lightning + dm.m_poison + dm.m_spirit;

                // Against players the resists count at the PvP factor.
                float physPct = Attributes.ResistPct(Attributes.Value("toughness") + RealmSkills.Value("ironskin")) / 100f;
                float elemPct = Attributes.ResistPct(Attributes.Value("warding") + RealmSkills.Value("elemmastery")) / 100f;
                if (attacker is Player)
                {
                    float pvp = ProgressionRules.Current.PvPEffectFactor;
                    // The PvP factor scales the resist share: 60 % at a factor of 0.5 becomes 30
                    // %.
                    physPct *= pvp;
                    elemPct *= pvp;
                }

                // Resists plateau towards 95 % and can never make a hit heal.
                physPct = Mathf.Clamp01(1f - physPct);
                // The clamp keeps each multiplier between 0 and 1.
                elemPct = Mathf.Clamp01(1f - elemPct);

                dm.m_blunt *= physPct;
                dm.m_slash *= physPct;
                dm.m_pierce *= physPct;
                // Specific resists stack multiplicatively with the general one. Example: Warding
                // 30 % and Fireblood 20 % leave 0.7 × 0.8 = 0.56 of the fire.
                dm.m_fire *= elemPct * (1f - Attributes.ResistPct(Attributes.Value("fireblood")) / 100f);
                dm.m_frost *= elemPct * (1f - Attributes.ResistPct(Attributes.Value("frostborn")) / 100f);
                dm.m_poison *= elemPct * (1f - Attributes.ResistPct(Attributes.Value("antidote")) / 100f);
                dm.m_lightning *= elemPct;
                dm.m_spirit *= elemPct;

                // Celestial Ward & Featherfall: whole-hit multipliers at
                // the prefix stage, before blocking and armour.
                float whole = 1f - Attributes.Value("celestial") / 100f;
                whole *= 1f - RealmSkills.Value("immortalbody") / 100f;
                if (hit.m_hitType == HitData.HitType.Fall)
                    whole *= 1f - Attributes.Value("featherfall") / 100f;
                if (attacker is Player)
                    whole *= 1f - Attributes.Value("warden") / 100f;
                else if (attacker != null)
                    whole *= 1f - Attributes.Value("bulwark") / 100f;

                // DamageTypes is a struct, so dm is a copy and the changes above take effect only
                // here. The Modify below must come after this write, or it would be lost.
                hit.m_damage = dm;  // write the struct back
                // Example: Celestial 40 % and Bulwark 20 % against a creature leave 0.6 × 0.8 =
                // 0.48 of the hit. The Max guards against a negative product.
                if (whole < 1f)
                    hit.m_damage.Modify(Mathf.Max(0f, whole));


                RealmSkills.Train("ironskin", phys * 0.1f);
                RealmSkills.Train("elemmastery", elem * 0.1f);
                RealmSkills.Train("bodyrefining", (phys + elem) * 0.05f);
                RealmSkills.Train("immortalbody", (phys + elem) * 0.02f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Attributes: resist: " + e.Message);
            }
        }
    }
}
