using System;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat
{
    // The special-attack family: running, jumping and rolling attacks are
    // detected from the state StartAttack already has in hand (grounded,
    // recently rolled, running), and a moveset may route them onto the
    // weapon's secondary attack. The ability deck travels the same route so
    // one chain machine serves both.
    [HarmonyPatch]
    internal static class AttackPatches
    {
        private static readonly AccessTools.FieldRef<Humanoid, Attack> F_currentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Attack, int> F_chainLevel =
            AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> F_attacker =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Character, bool> F_secondaryHold =
            AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
        private static readonly AccessTools.FieldRef<Character, Animator> F_animator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        /// <summary>
        /// -1 means no slow spell is being timed; otherwise it holds the Time.time at which the
        /// animation was first seen below 0.3x.
        /// </summary>
        private static float _slowSince = -1f;

        /// <summary>
        /// The speed is not zero, so a held animation still creeps forward: one second of hold
        /// advances 0.02 seconds of animation.
        /// </summary>
        private const float HoldSpeed = 0.02f;

        private static bool Local(Character c)
        {
            return c != null && c == Player.m_localPlayer;
        }

        /// <summary>
        /// A weapon qualifies for promotion only if it has a secondary attack entry and that entry
        /// names an animation.
        /// </summary>
        private static bool HasSecondary(ItemDrop.ItemData w)
        {
            return w != null && w.m_shared.m_secondaryAttack != null
                && !string.IsNullOrEmpty(w.m_shared.m_secondaryAttack.m_attackAnimation);
        }

        // Before the base method reads the input: promote this swing to the
        // secondary input when its moveset entry asks for it. Generic and
        // heavy attacks stay as they were pressed.
        [HarmonyPatch(typeof(Humanoid), "StartAttack"), HarmonyPrefix]
        private static void Choose(Humanoid __instance, ref bool __1)
        {
            var p = __instance as Player;
            if (!Combat.On || !Local(p)) return;
            var rules = CombatRules.Current;
            var st = Combat.State(p);

            // A queued ability wins over every movement-based kind, and the input is left as
            // pressed.
            if (st.PendingAbility != null)
            {
                st.NextKind = AttackKind.Ability;
                return;
            }

            // Only a primary press made outside an ongoing attack can become a special kind, so
            // chained swings stay Generic.
            var kind = __1 ? AttackKind.Heavy : AttackKind.Generic;
            if (!__1 && rules.SpecialAttacks && !p.InAttack())
            {
                var vel = p.GetVelocity();
                // Only horizontal speed counts toward the running threshold, so falling speed
                // never does.
                vel.y = 0f;
                // The order settles ties: being airborne beats a recent roll, and a recent roll
                // beats running.
                if (!p.IsOnGround()) kind = AttackKind.Jump;
                else if (Time.time - st.DodgeEndAt <= rules.RollAttackWindow) kind = AttackKind.Roll;
                else if (p.IsRunning() && vel.magnitude >= rules.RunningAttackSpeed) kind = AttackKind.Running;
            }
            // NextKind is stored before the early returns, so the postfix sees it even when
            // nothing is promoted.
            st.NextKind = kind;
            if (kind == AttackKind.Generic || kind == AttackKind.Heavy || !rules.Movesets) return;
            var w = p.GetCurrentWeapon();
            var set = Movesets.Get(Movesets.KindOf(w));
            // The chain step is unknown until the base builds the attack, so the choice is made
            // from the step 0 entry.
            if (set != null && set.For(kind, 0).Secondary && HasSecondary(w)) __1 = true;
        }

        // After the base builds the attack: learn which chain step this was,
        // then apply its multipliers ahead of the cost pass.
        [HarmonyPatch(typeof(Humanoid), "StartAttack"), HarmonyPostfix]
        private static void Started(Humanoid __instance, bool __result)
        {
            var p = __instance as Player;
            if (!__result || !Combat.On || !Local(p)) return;
            var st = Combat.State(p);

            var attack = F_currentAttack(p);
            // Kind takes NextKind only on a successful start; a refused start keeps the previous
            // Kind.
            st.Kind = st.NextKind;
            st.Step = attack != null ? F_chainLevel(attack) : 0;
            // Each new swing drops any charge left over from the last one. ChargeDamage 1 means
            // Damage adds no bonus.
            st.Charging = false;
            st.ChargeDone = false;
            st.Charge = 0f;
            st.ChargeDamage = 1f;

            // A chosen ability takes over the swing: its multipliers apply
            // instead of the moveset's, and it costs no attack stamina.
            st.CurrentAbility = st.Kind == AttackKind.Ability ? st.PendingAbility : null;
            // The first successful start spends the pending ability, whether or not an attack
            // object exists.
            st.PendingAbility = null;
            if (attack != null && st.CurrentAbility != null)
            {
                var ab = st.CurrentAbility;
                attack.m_damageMultiplier *= ab.Damage * CombatRules.Current.AbilityDamage;
                attack.m_staggerMultiplier *= ab.Poise;
                attack.m_attackRange *= ab.Reach;
                // The arc is capped at a full circle: 180 degrees with Arc 2.5 would be 450, and
                // it is kept at 360.
                attack.m_attackAngle = Mathf.Min(360f, attack.m_attackAngle * ab.Arc);
                attack.m_attackStamina = 0f;
                return;
            }

            if (attack == null || !CombatRules.Current.Movesets) return;
            var set = Movesets.Get(Movesets.KindOf(p.GetCurrentWeapon()));
            if (set == null) return;
            // Entry multipliers compound onto the attack's own values: m_attackStamina 10 with
            // Stamina 1.5 becomes 15.
            var e = set.For(st.Kind, st.Step);
            attack.m_damageMultiplier *= e.Damage;
            attack.m_staggerMultiplier *= e.Poise;
            attack.m_attackStamina *= e.Stamina;
            attack.m_attackRange *= e.Reach;
            attack.m_attackAngle *= e.Arc;
            attack.m_speedFactor *= e.Move;
        }

        // Charge management runs per physics tick on the local player only.
        // Holding slows the animation to a near-stop; releasing is just
        // restoring the speed and, if the hold was long enough, marking the
        // swing charged.
        [HarmonyPatch(typeof(Player), "FixedUpdate"), HarmonyPostfix]
        private static void Tick(Player __instance)
        {
            if (!Combat.On || !Local(__instance)) return;
            var st = Combat.State(__instance);

            // A dodge ending starts the roll-attack window.
            bool dodging = __instance.InDodge();
            if (st.WasDodging && !dodging) st.DodgeEndAt = Time.time;
            st.WasDodging = dodging;

            var rules = CombatRules.Current;
            var anim = F_animator(__instance);

            if (st.Charging)
            {
                st.Charge += Time.fixedDeltaTime;
                // The hold ends on release, at ChargeMax, when the attack ends, on stagger, or
                // when the bar is at or below zero.
                bool done = !F_secondaryHold(__instance) || st.Charge >= rules.ChargeMax
                    || !__instance.InAttack() || __instance.IsStaggering() || __instance.GetStamina() <= 0f;
                if (done)
                {
                    Release(__instance, st, anim);
                    return;
                }
                // The speed is reapplied every tick, so a speed raised elsewhere during the hold,
                // for example by FastRecovery, is pulled back.
                if (anim != null) anim.speed = HoldSpeed;
                // Stamina drains per second held: ChargeStamina 10 held for 0.5 seconds costs 5.
                __instance.UseStamina(rules.ChargeStamina * Time.fixedDeltaTime);
                return;
            }

            // ChargeDone makes each heavy swing decide only once whether it charges.
            if (!rules.ChargedHeavy || st.Kind != AttackKind.Heavy || st.ChargeDone) return;
            if (!Combat.InWindup(__instance)) return;
            var set = Movesets.Get(Movesets.KindOf(__instance.GetCurrentWeapon()));
            // Ruling the swing out sets ChargeDone, so these checks stop repeating every tick.
            if (set == null || !set.CanCharge) { st.ChargeDone = true; return; }
            // Releasing the button before the freeze point forfeits the charge for this swing.
            if (!F_secondaryHold(__instance)) { st.ChargeDone = true; return; }
            // The freeze begins only once ChargeFreezeAt seconds have passed since StartAttack,
            // and the button must stay down until then.
            if (Time.time - st.AttackStart < rules.ChargeFreezeAt) return;

            st.Charging = true;
            st.Charge = 0f;
            if (anim != null) anim.speed = HoldSpeed;
        }

        // Runs last among the FixedUpdate postfixes to unstick a held
        // animation: when the speed stays below 0.3x for 0.6 seconds while no
        // charge is running, it is put back to normal.
        [HarmonyPatch(typeof(Player), "FixedUpdate"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Unstick(Player __instance)
        {
            // There is no Combat.On check, so a held speed is recovered even after Combat is
            // switched off.
            if (!Local(__instance)) return;
            var anim = F_animator(__instance);
            // A running charge is exempt from this and restarts the timer.
            if (anim == null || anim.speed >= 0.3f || Combat.State(__instance).Charging)
            {
                _slowSince = -1f;
                return;
            }
            // The first slow tick only starts the clock.
            if (_slowSince < 0f) { _slowSince = Time.time; return; }
            if (Time.time - _slowSince < 0.6f) return;
            Plugin.Log.LogInfo("Combat: animation was held at " + anim.speed.ToString("0.00") + "x; released.");
            anim.speed = 1f;
            _slowSince = -1f;
        }

        private static void Release(Player p, CombatState st, Animator anim)
        {
            // These are cleared before the early return, so a short hold still leaves the
            // animation at normal speed and the swing done.
            st.Charging = false;
            st.ChargeDone = true;
            if (anim != null) anim.speed = 1f;
            var rules = CombatRules.Current;
            // A hold shorter than ChargeMin gives no bonus.
            if (st.Charge < rules.ChargeMin) return;
            // t runs from 0 to 1 and is clamped. With ChargeMax 1.5, a 0.75 second hold gives t
            // 0.5, and ChargedDamage 2 then gives damage ×1.5.
            float t = Mathf.InverseLerp(0f, rules.ChargeMax, st.Charge);
            st.Kind = AttackKind.Charged;
            st.ChargeDamage = Mathf.Lerp(1f, rules.ChargedDamage, t);
            var attack = F_currentAttack(p);
            // Poise is applied to the attack now; damage is applied per hit in Damage.
            if (attack != null)
                attack.m_staggerMultiplier *= Mathf.Lerp(1f, rules.ChargedPoise, t);
            if (Combat.DebugOverlay != null && Combat.DebugOverlay.Value)
                Plugin.Log.LogInfo("Combat: charged heavy released at " + Mathf.RoundToInt(t * 100f)
                    + "% (damage ×" + st.ChargeDamage.ToString("0.00") + ").");
        }

        // The charge bonus applies only to the attack that is swinging; the
        // edge passive and the damage buff apply to every attack of the
        // local player.
        [HarmonyPatch(typeof(Attack), "ModifyDamage"), HarmonyPostfix]
        private static void Damage(Attack __instance, HitData __0)
        {
            var attacker = F_attacker(__instance) as Player;
            if (!Combat.On || !Local(attacker) || __0 == null) return;
            var st = Combat.State(attacker);
            // The charge bonus applies only while this Attack is still the current one, so a hit
            // from any other Attack object is not boosted.
            if (st.ChargeDamage != 1f && F_currentAttack(attacker) == __instance)
                __0.m_damage.Modify(st.ChargeDamage);
            // For example, an edge passive of 0.1 and a buff of 1.2 give 1.1 × 1.2 = 1.32.
            float factor = (1f + Mastery.PassiveFor(attacker, "edge"))
                * Abilities.Buff(attacker, s => s.BuffDamage);
            if (factor != 1f) __0.m_damage.Modify(factor);
        }
    }

    // Counters for a PvP session, so the numbers are reported rather than
    // felt. Hits dealt are counted when the local player is the attacker,
    // hits taken when the local player is the defender.
    public static class PvpStats
    {
        public static int HitsDealt;
        public static int HitsTaken;
        public static int LateDodges;
        public static int Staggered;
        public static int Parries;
        public static int Blocks;
        public static float DamageDealt;
        public static float DamageTaken;
        /// <summary>
        /// This is the Time.time of the last Reset. It is 0 until the first reset, so the first
        /// report spans the whole run.
        /// </summary>
        public static float Since;

        public static void Reset()
        {
            HitsDealt = HitsTaken = LateDodges = Staggered = Parries = Blocks = 0;
            DamageDealt = DamageTaken = 0f;
            Since = Time.time;
        }

        public static string Report()
        {
            // Minutes are only displayed and never divided by; the averages divide by hit counts,
            // which are checked for zero.
            float mins = Mathf.Max(0.01f, (Time.time - Since) / 60f);
            return "PvP this session (" + mins.ToString("0.0") + " min): dealt "
                + HitsDealt + " hits / " + Mathf.RoundToInt(DamageDealt) + " damage"
                + (HitsDealt > 0 ? " (avg " + (DamageDealt / HitsDealt).ToString("0.0") + ")" : "")
                + "; took " + HitsTaken + " hits / " + Mathf.RoundToInt(DamageTaken) + " damage"
                + (HitsTaken > 0 ? " (avg " + (DamageTaken / HitsTaken).ToString("0.0") + ")" : "")
                + "; blocked " + Blocks + " (" + Parries + " parries); staggered " + Staggered
                + "; late dodges forgiven " + LateDodges + ".";
        }
    }

    // Player-versus-player equalisation. Runs only while Combat is on; with
    // that switch off every handler returns before touching the hit.
    [HarmonyPatch]
    internal static class PvpPatches
    {
        private static readonly AccessTools.FieldRef<Player, bool> F_dodgeInvincible =
            AccessTools.FieldRefAccess<Player, bool>("m_dodgeInvincible");
        private static readonly AccessTools.FieldRef<Humanoid, float> F_blockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        /// <summary>
        /// This registers the console command once per process, however often InitTerminal runs.
        /// </summary>
        private static bool _commands;

        // True while the blow that is landing came from another player.
        private static bool PlayerHit(Character target, HitData hit)
        {
            // A player's own blows against themselves are excluded.
            return target is Player && hit != null && hit.GetAttacker() is Player && hit.GetAttacker() != target;
        }

        private static bool Local(Character c)
        {
            return c != null && c == Player.m_localPlayer;
        }

        // OUTGOING: scale what this player's own blows deal to other players,
        // with extra factors for abilities and charged attacks, and count it.
        [HarmonyPatch(typeof(Character), "Damage"), HarmonyPrefix]
        private static void Outgoing(Character __instance, HitData __0)
        {
            try
            {
                if (!Combat.On || !PlayerHit(__instance, __0) || !Local(__0.GetAttacker())) return;
                var rules = CombatRules.Current;
                var st = Combat.State(__0.GetAttacker());
                float factor = rules.PvPDamage;
                // Kind is the attacker's latest swing. Its factor stacks on the base factor:
                // PvPDamage 0.5 with PvPAbilityDamage 0.8 gives 0.4.
                if (st.Kind == AttackKind.Ability) factor *= rules.PvPAbilityDamage;
                else if (st.Kind == AttackKind.Charged) factor *= rules.PvPChargedDamage;
                __0.m_damage.Modify(factor);
                __0.m_staggerMultiplier *= rules.PvPPoise;
                PvpStats.HitsDealt++;
                // Damage is counted after scaling, so dealt totals reflect the equalised numbers.
                PvpStats.DamageDealt += __0.GetTotalDamage();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Combat: PvP hit: " + e.Message); }
        }

        // Remember the last frame a dodge's invincibility was up, so a blow
        // landing a fraction of a second after the roll is caught.
        [HarmonyPatch(typeof(Player), "FixedUpdate"), HarmonyPostfix]
        private static void TrackIFrames(Player __instance)
        {
            if (Local(__instance) && F_dodgeInvincible(__instance))
                Combat.State(__instance).LastIFramesAt = Time.time;
        }

        // INCOMING: a dodgeable blow from another player that lands just
        // after the roll's invincibility has lapsed, within the lag grace, is
        // dropped before any damage plays. Other blows are counted.
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static bool Incoming(Character __instance, HitData __1)
        {
            try
            {
                // Blows landing on a dead character are neither counted nor dropped.
                if (!Combat.On || !Local(__instance) || !PlayerHit(__instance, __1) || __instance.IsDead())
                    return true;
                var rules = CombatRules.Current;
                var st = Combat.State(__instance);
                // The time is set before the dodge check, so a dropped blow still marks the time
                // that Staggered compares against.
                st.LastPlayerHitAt = Time.time;
                // With PvPLagGrace 0.2, a blow 0.15 seconds after invincibility ended is dropped,
                // and one at 0.25 seconds lands.
                if (__1.m_dodgeable && !__instance.IsDodgeInvincible()
                    && Time.time - st.LastIFramesAt <= rules.PvPLagGrace)
                {
                    PvpStats.LateDodges++;
                    // Returning false skips RPC_Damage entirely, so no damage, effects or stagger
                    // from this blow play.
                    return false;
                }
                PvpStats.HitsTaken++;
                PvpStats.DamageTaken += __1.GetTotalDamage();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Combat: PvP incoming: " + e.Message); }
            return true;
        }

        [HarmonyPatch(typeof(Character), "AddStaggerDamage"), HarmonyPrefix]
        private static bool StaggerImmune(Character __instance, HitData __2, ref bool __result)
        {
            if (!Combat.On || !Local(__instance) || !PlayerHit(__instance, __2)
                || Time.time >= Combat.State(__instance).PvpStaggerImmuneUntil) return true;
            // Harmony still runs postfixes on a skipped original, so PoisePatches.Added sees false
            // here and pauses the poise refill.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Character), "RPC_Stagger"), HarmonyPostfix]
        private static void Staggered(Character __instance)
        {
            if (!Combat.On || !Local(__instance)) return;
            var st = Combat.State(__instance);
            // Only a stagger that came from the blow just taken arms the
            // immunity; a stagger triggered any other way is left alone.
            if (Time.time - st.LastPlayerHitAt > 0.6f) return;
            // Immunity is counted from the stagger, not from the hit.
            st.PvpStaggerImmuneUntil = Time.time + CombatRules.Current.PvPStaggerImmunity;
            PvpStats.Staggered++;
        }

        // PARRY: unless the rules let a PvP parry stagger, the attacker's
        // staggerWhenBlocked flag is cleared for the duration of the block
        // and put back afterwards, in the postfix and again in the finalizer.
        [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyPrefix]
        private static void ParryBefore(Humanoid __instance, HitData __0, Character __1, out bool __state)
        {
            // __state false means the flag was not touched, so the postfix and finalizer leave it
            // alone.
            __state = false;
            if (!Combat.On || !Local(__instance) || !PlayerHit(__instance, __0) || __1 == null) return;
            if (!CombatRules.Current.PvPParryStaggers && __1.m_staggerWhenBlocked)
            {
                __1.m_staggerWhenBlocked = false;
                __state = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyPostfix]
        private static void ParryAfter(Humanoid __instance, HitData __0, Character __1, bool __result, bool __state)
        {
            // The flag is restored before the early return, so it is put back on every path.
            if (__state && __1 != null) __1.m_staggerWhenBlocked = true;
            if (!__result || !Combat.On || !Local(__instance) || !PlayerHit(__instance, __0)) return;
            PvpStats.Blocks++;
            float t = F_blockTimer(__instance);
            // A block timer below ParryWindow counts as a parry; a negative timer never does.
            if (t >= 0f && t < CombatRules.Current.ParryWindow) PvpStats.Parries++;
        }

        // Every unwind out of BlockAttack, exception or return, restores the
        // attacker's stagger flag.
        [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyFinalizer]
        private static void ParryRestore(Character __1, bool __state)
        {
            // Restoring again after the postfix is harmless, because it writes the same value.
            if (__state && __1 != null) __1.m_staggerWhenBlocked = true;
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
        private static void Commands()
        {
            if (_commands) return;
            _commands = true;
            new Terminal.ConsoleCommand("vo_pvp", "PvP numbers this session (vo_pvp reset to start over)", args =>
            {
                // Any argument other than reset just shows the report.
                if (args.Length > 1 && args[1] == "reset") { PvpStats.Reset(); args.Context.AddString("PvP numbers reset."); return; }
                args.Context.AddString(PvpStats.Report());
            });
        }
    }
}
