/*
 * Gathers every combat tuning value into one object and moves it between BepInEx config entries, a
 * network package and a static accessor. Bind has to run first to create the config entries.
 * FromConfig then copies their current values into a fresh object and clamps the charge range
 * along the way. Write and Read serialize every field in one fixed order behind a leading version
 * number, so a receiver keeps initializer defaults for any group an older sender left out. Current
 * returns either the copy stored by SetSynced or a local copy rebuilt from config at most once a
 * second.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Combat
{
    /// <summary>Every knob the combat overhaul exposes. Persisted, and synced to each player by the server, so a
    ///     server owner sets it once in the server's config and it applies to everyone that joins.</summary>
    public class CombatRules
    {
        /// <summary>
        /// Heavy and Medium each have their own field, and any other Weight value falls through to
        /// LightAttackCost. A Weight member added later would therefore be costed as light until it
        /// gets a branch here. With defaults, a heavy swing costs 1.15 times its base stamina and a
        /// light one 0.9 times.
        /// </summary>
        public float AttackCost(Weight w) =>
            w == Weight.Heavy ? HeavyAttackCost : w == Weight.Medium ? MediumAttackCost : LightAttackCost;

        /// <summary>
        /// No light hyper-armor setting exists, so anything that is neither Heavy nor Medium gets a
        /// fixed 1, meaning no change. With defaults a heavy weapon doubles poise (2.0) and a
        /// medium one raises it by 40 percent (1.4).
        /// </summary>
        public float HyperArmor(Weight w) =>
            w == Weight.Heavy ? HeavyHyperArmor : w == Weight.Medium ? MediumHyperArmor : 1f;

        /// <summary>
        /// Uses the same three-way mapping as AttackCost, with Light as the fallback. Defaults give
        /// 1, 1.25 and 1.6.
        /// </summary>
        public float HitStop(Weight w) =>
            w == Weight.Heavy ? HeavyHitStop : w == Weight.Medium ? MediumHitStop : LightHitStop;

        // ---- wire format --------------------------------------------------------------------------------------
        public void Write(ZPackage p)
        {
            // The leading int is the format version that Read tests before each later group. Read
            // consumes values purely by position. A new field therefore goes after FeintRefund
            // here and under a new version test in Read, with this number raised to match.
            p.Write(5);
            // Each call picks the ZPackage overload from the field's C# type, here bool or float.
            // The same slot in Read must use ReadBool or ReadSingle to match. Changing a field's
            // type or swapping two lines shifts every value after it.
            p.Write(Enabled);
            p.Write(StaminaRegenDelay);
            p.Write(StaminaDebtFloor);
            p.Write(RegenAirborne);
            p.Write(BlockRegenFactor);
            p.Write(LightAttackCost);
            p.Write(MediumAttackCost);
            p.Write(HeavyAttackCost);
            p.Write(DodgeCost);
            p.Write(BackstepCost);
            p.Write(InputBuffer);
            p.Write(DodgeCancelsRecovery);
            p.Write(BlockSpeedsRecovery);
            p.Write(CancelAfterHit);
            p.Write(RecoverySpeed);
            p.Write(PlayerPoise);
            p.Write(PoisePerArmor);
            p.Write(MaxArmorPoise);
            p.Write(MediumHyperArmor);
            p.Write(HeavyHyperArmor);
            p.Write(PoiseRecoverDelay);
            p.Write(PoiseRecoverRate);
            p.Write(ParryWindow);
            p.Write(BucklerParryWindow);
            p.Write(WeaponParryWindow);
            p.Write(TowerShieldsParry);
            p.Write(GuardBreak);
            p.Write(LightHitStop);
            p.Write(MediumHitStop);
            p.Write(HeavyHitStop);
            p.Write(FlankArc);
            p.Write(FlankDamage);
            p.Write(FlankDamagePvP);
            // Values written before this line are read by every version. From here on they form
            // the groups that Read takes only from versions 2, 3, 4 and 5 in turn.
            p.Write(Movesets);
            p.Write(SpecialAttacks);
            p.Write(ChargedHeavy);
            p.Write(ChargeFreezeAt);
            p.Write(ChargeMin);
            p.Write(ChargeMax);
            p.Write(ChargedDamage);
            p.Write(ChargedPoise);
            p.Write(ChargeStamina);
            p.Write(ChargingHyperArmor);
            p.Write(RunningAttackSpeed);
            p.Write(RollAttackWindow);
            p.Write(Abilities);
            p.Write(MasteryXp);
            p.Write(AbilityCooldown);
            p.Write(AbilityDamage);
            p.Write(PvPDamage);
            p.Write(PvPAbilityDamage);
            p.Write(PvPChargedDamage);
            p.Write(PvPPoise);
            p.Write(PvPStaggerImmunity);
            p.Write(PvPParryStaggers);
            p.Write(PvPLagGrace);
            p.Write(Feint);
            p.Write(FeintRefund);
        }

        /// <summary>
        /// Rebuilds an object from the layout Write produces. No bound is placed on the version. A
        /// value above 5 is read as if it were 5, and anything after FeintRefund stays unread in
        /// the package. A value below 2 stops after the first block.
        /// </summary>
        public static CombatRules Read(ZPackage p)
        {
            // Starting from a default instance is what fills the groups the sender's version
            // skips. For example, a version 3 package leaves PvPDamage at 0.75 and Feint at true.
            var r = new CombatRules();
            // The version is used only for the comparisons below; it is not kept on the object.
            int v = p.ReadInt();
            r.Enabled = p.ReadBool();
            r.StaminaRegenDelay = p.ReadSingle();
            r.StaminaDebtFloor = p.ReadSingle();
            r.RegenAirborne = p.ReadBool();
            r.BlockRegenFactor = p.ReadSingle();
            r.LightAttackCost = p.ReadSingle();
            r.MediumAttackCost = p.ReadSingle();
            r.HeavyAttackCost = p.ReadSingle();
            r.DodgeCost = p.ReadSingle();
            r.BackstepCost = p.ReadSingle();
            r.InputBuffer = p.ReadSingle();
            r.DodgeCancelsRecovery = p.ReadBool();
            r.BlockSpeedsRecovery = p.ReadBool();
            r.CancelAfterHit = p.ReadSingle();
            r.RecoverySpeed = p.ReadSingle();
            r.PlayerPoise = p.ReadSingle();
            r.PoisePerArmor = p.ReadSingle();
            r.MaxArmorPoise = p.ReadSingle();
            r.MediumHyperArmor = p.ReadSingle();
            r.HeavyHyperArmor = p.ReadSingle();
            r.PoiseRecoverDelay = p.ReadSingle();
            r.PoiseRecoverRate = p.ReadSingle();
            r.ParryWindow = p.ReadSingle();
            r.BucklerParryWindow = p.ReadSingle();
            r.WeaponParryWindow = p.ReadSingle();
            r.TowerShieldsParry = p.ReadBool();
            r.GuardBreak = p.ReadBool();
            r.LightHitStop = p.ReadSingle();
            r.MediumHitStop = p.ReadSingle();
            r.HeavyHitStop = p.ReadSingle();
            r.FlankArc = p.ReadSingle();
            r.FlankDamage = p.ReadSingle();
            r.FlankDamagePvP = p.ReadSingle();
            // The groups are cumulative, so each "if" assumes every earlier group was read.
            // Version 2 adds the moveset, special-attack and charge settings.
            if (v >= 2)
            {
                r.Movesets = p.ReadBool();
                r.SpecialAttacks = p.ReadBool();
                r.ChargedHeavy = p.ReadBool();
                r.ChargeFreezeAt = p.ReadSingle();
                r.ChargeMin = p.ReadSingle();
                r.ChargeMax = p.ReadSingle();
                r.ChargedDamage = p.ReadSingle();
                r.ChargedPoise = p.ReadSingle();
                r.ChargeStamina = p.ReadSingle();
                r.ChargingHyperArmor = p.ReadSingle();
                r.RunningAttackSpeed = p.ReadSingle();
                r.RollAttackWindow = p.ReadSingle();
            }

            // Version 3 adds abilities and mastery. A version 2 package returns with Abilities
            // false and these multipliers at 1.
            if (v >= 3)
            {
                r.Abilities = p.ReadBool();
                r.MasteryXp = p.ReadSingle();
                r.AbilityCooldown = p.ReadSingle();
                r.AbilityDamage = p.ReadSingle();
            }

            // Version 4 adds the PvP block in the same order Write emits it.
            if (v >= 4)
            {
                r.PvPDamage = p.ReadSingle();
                r.PvPAbilityDamage = p.ReadSingle();
                r.PvPChargedDamage = p.ReadSingle();
                r.PvPPoise = p.ReadSingle();
                r.PvPStaggerImmunity = p.ReadSingle();
                r.PvPParryStaggers = p.ReadBool();
                r.PvPLagGrace = p.ReadSingle();
            }

            // Version 5 adds the two feint values. This test and the final two Write calls must
            // stay in step.
            if (v >= 5)
            {
                r.Feint = p.ReadBool();
                r.FeintRefund = p.ReadSingle();
            }

            return r;
        }

        // ---- config -------------------------------------------------------------------------------------------
        public static ConfigEntry<bool> EnabledCfg, DodgeCancelCfg, BlockRecoveryCfg, RegenAirborneCfg, TowerParryCfg,
            GuardBreakCfg, MovesetsCfg, SpecialAttacksCfg, ChargedHeavyCfg, AbilitiesCfg;
        /// <summary>
        /// Each of these static entries is null until Bind assigns it, and the entries are shared
        /// by every instance of the class.
        /// </summary>
        public static ConfigEntry<float> ChargedDamageCfg, MasteryXpCfg, AbilityCooldownCfg, PvPDamageCfg, PvPAbilityDamageCfg,
            PvPStaggerImmunityCfg, PvPLagGraceCfg, FeintRefundCfg;
        public static ConfigEntry<bool> PvPParryStaggersCfg;
        /// <summary>
        /// Only FromConfig reads these private entries, so their values leave this class only as
        /// fields of a CombatRules object.
        /// </summary>
        static ConfigEntry<float> _regenDelay, _blockRegen, _lightCost, _medCost, _heavyCost, _dodgeCost, _backstep,
            _cancelAfter, _recSpeed, _poise, _poiseArmor, _maxArmorPoise, _medHyper, _heavyHyper, _poiseDelay, _poiseRate,
            _buckler, _weaponParry, _lightStop, _medStop, _heavyStop, _flankArc, _flank, _flankPvp,
            _pvpCharged, _pvpPoise, _chargeFreeze, _chargeMin, _chargeMax, _chargedPoise, _chargeStamina, _chargingHyper,
            _runSpeed, _rollWindow, _abilityDamage;
        /// <summary>
        /// These three are the stamina and action entries bound with an acceptable range.
        /// </summary>
        public static ConfigEntry<float> DebtFloorCfg, InputBufferCfg, ParryWindowCfg;

        /// <summary>
        /// Registers each setting under a "Combat - ..." section and stores the returned entry in
        /// its static field. Defaults come from a fresh instance, so the field initializers at the
        /// bottom of the class are the one source of default values for the config file, for Read's
        /// skipped groups and for FromConfig before binding.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            var d = new CombatRules();
            // EnabledCfg is assigned first, and FromConfig tests it alone to decide whether
            // binding has happened.
            EnabledCfg = c.Bind("Combat - Core", "Enabled", d.Enabled,
                "The combat overhaul (stamina, dodge, poise, parry…). On a server, the host's setting applies to everyone.");

            _regenDelay = c.Bind("Combat - Stamina", "RegenDelay", d.StaminaRegenDelay, "Seconds after spending stamina before it refills.");
            // AcceptableValueRange makes BepInEx clamp the stored value. A file holding -100 loads
            // as -75, and any positive value loads as 0. Entries bound with only a description
            // string, like RegenDelay above, accept any float.
            DebtFloorCfg = c.Bind("Combat - Stamina", "DebtFloor", d.StaminaDebtFloor,
                new ConfigDescription("While you have any stamina, an action may take you below zero, down to this. " +
                                      "0 = vanilla.", new AcceptableValueRange<float>(-75f, 0f)));
            RegenAirborneCfg = c.Bind("Combat - Stamina", "RegenAirborne", d.RegenAirborne, "Stamina refills while in the air.");
            _blockRegen = c.Bind("Combat - Stamina", "BlockRegenFactor", d.BlockRegenFactor, "Refill speed while holding block (vanilla 0.8).");
            _lightCost = c.Bind("Combat - Stamina", "LightAttackCost", d.LightAttackCost, "Attack stamina × this for light weapons (knives, one-handed swords, spears, fists, bows, staffs).");
            _medCost = c.Bind("Combat - Stamina", "MediumAttackCost", d.MediumAttackCost, "… medium weapons (axes, maces, atgeirs, greatswords).");
            _heavyCost = c.Bind("Combat - Stamina", "HeavyAttackCost", d.HeavyAttackCost, "… heavy weapons (sledges, battleaxes, pickaxes).");
            _dodgeCost = c.Bind("Combat - Stamina", "DodgeCost", d.DodgeCost, "Dodge stamina × this.");
            _backstep = c.Bind("Combat - Stamina", "BackstepCost", d.BackstepCost, "Extra × for a dodge with no direction held (a hop back).");

            // The value is clamped to 0.05–0.5 seconds; the default of 0.30 lies inside that
            // range.
            InputBufferCfg = c.Bind("Combat - Actions", "InputBuffer", d.InputBuffer,
                new ConfigDescription("Seconds an early attack or dodge press is remembered (vanilla 0.5).",
                    new AcceptableValueRange<float>(0.05f, 0.5f)));
            DodgeCancelCfg = c.Bind("Combat - Actions", "DodgeCancelsRecovery", d.DodgeCancelsRecovery,
                "Once an attack has hit, a dodge cuts its follow-through. Nothing cancels the wind-up.");
            BlockRecoveryCfg = c.Bind("Combat - Actions", "BlockSpeedsRecovery", d.BlockSpeedsRecovery,
                "Once an attack has hit, holding block plays the follow-through fast.");
            _cancelAfter = c.Bind("Combat - Actions", "CancelAfterHit", d.CancelAfterHit, "Seconds after the hit before a dodge or block may cut in.");
            _recSpeed = c.Bind("Combat - Actions", "RecoverySpeed", d.RecoverySpeed, "Animation speed of a follow-through shortened by block.");

            _poise = c.Bind("Combat - Poise", "PlayerPoise", d.PlayerPoise, "× vanilla stagger threshold for players.");
            _poiseArmor = c.Bind("Combat - Poise", "PoisePerArmor", d.PoisePerArmor, "Extra poise per point of armor…");
            _maxArmorPoise = c.Bind("Combat - Poise", "MaxArmorPoise", d.MaxArmorPoise, "…up to this much.");
            _medHyper = c.Bind("Combat - Poise", "MediumHyperArmor", d.MediumHyperArmor,
                "Poise × this while winding up a medium weapon's swing (until it hits).");
            _heavyHyper = c.Bind("Combat - Poise", "HeavyHyperArmor", d.HeavyHyperArmor, "… a heavy weapon's swing.");
            _poiseDelay = c.Bind("Combat - Poise", "RecoverDelay", d.PoiseRecoverDelay,
                "Seconds after a hit before built-up stagger starts draining (everyone, creatures too).");
            _poiseRate = c.Bind("Combat - Poise", "RecoverRate", d.PoiseRecoverRate, "× vanilla draining speed after that.");

            // Only this parry window has a range (0.05–0.6). BucklerParryWindow and
            // WeaponParryWindow take whatever the file holds.
            ParryWindowCfg = c.Bind("Combat - Defense", "ParryWindow", d.ParryWindow,
                new ConfigDescription("Seconds after raising a shield that a block counts as a parry (vanilla 0.25).",
                    new AcceptableValueRange<float>(0.05f, 0.6f)));
            _buckler = c.Bind("Combat - Defense", "BucklerParryWindow", d.BucklerParryWindow, "Parry window for bucklers.");
            _weaponParry = c.Bind("Combat - Defense", "WeaponParryWindow", d.WeaponParryWindow, "Parry window when blocking with a weapon.");
            TowerParryCfg = c.Bind("Combat - Defense", "TowerShieldsParry", d.TowerShieldsParry, "Tower shields can parry.");
            GuardBreakCfg = c.Bind("Combat - Defense", "GuardBreak", d.GuardBreak, "A block that runs out of stamina staggers you.");

            _lightStop = c.Bind("Combat - Feel", "LightHitStop", d.LightHitStop, "Hit-stop × this for light weapons.");
            _medStop = c.Bind("Combat - Feel", "MediumHitStop", d.MediumHitStop, "… medium weapons.");
            _heavyStop = c.Bind("Combat - Feel", "HeavyHitStop", d.HeavyHitStop, "… heavy weapons.");
            _flankArc = c.Bind("Combat - Feel", "FlankArc", d.FlankArc, "Degrees behind a target that count as its back.");
            _flank = c.Bind("Combat - Feel", "FlankDamage", d.FlankDamage, "Melee damage × this from behind.");
            _flankPvp = c.Bind("Combat - Feel", "FlankDamagePvP", d.FlankDamagePvP, "… against players.");

            MovesetsCfg = c.Bind("Combat - Attacks", "Movesets", d.Movesets,
                "Each weapon kind tunes the damage, poise and stamina of its light chain, heavy, running, jump and roll attacks.");
            SpecialAttacksCfg = c.Bind("Combat - Attacks", "SpecialAttacks", d.SpecialAttacks,
                "Attacking while sprinting, in the air or right after a dodge makes a running, jump or roll attack.");
            ChargedHeavyCfg = c.Bind("Combat - Attacks", "ChargedHeavy", d.ChargedHeavy, "Hold the heavy (secondary) attack to charge it; release to strike.");
            // The config key ChargeHoldPoint differs from the field name ChargeFreezeAt, so the
            // config file line won't match a search for the field.
            _chargeFreeze = c.Bind("Combat - Attacks", "ChargeHoldPoint", d.ChargeFreezeAt, "Seconds into the heavy swing where the wind-up holds while charging.");
            _chargeMin = c.Bind("Combat - Attacks", "ChargeMin", d.ChargeMin, "Seconds of charge before it counts.");
            // This entry has no range. FromConfig instead keeps the result above ChargeMin.
            _chargeMax = c.Bind("Combat - Attacks", "ChargeMax", d.ChargeMax, "Seconds to full charge (it then releases on its own).");
            // With a range of 1–3, a full charge can never lower damage through this entry.
            // ChargedPoise below has no range.
            ChargedDamageCfg = c.Bind("Combat - Attacks", "ChargedDamage", d.ChargedDamage,
                new ConfigDescription("Damage × this at full charge.", new AcceptableValueRange<float>(1f, 3f)));
            _chargedPoise = c.Bind("Combat - Attacks", "ChargedPoise", d.ChargedPoise, "Poise damage × this at full charge.");
            _chargeStamina = c.Bind("Combat - Attacks", "ChargeStamina", d.ChargeStamina, "Stamina per second while charging.");
            _chargingHyper = c.Bind("Combat - Attacks", "ChargingHyperArmor", d.ChargingHyperArmor, "Extra poise × this while charging.");
            _runSpeed = c.Bind("Combat - Attacks", "RunningAttackSpeed", d.RunningAttackSpeed, "Sprint speed (m/s) that turns an attack into a running attack.");
            _rollWindow = c.Bind("Combat - Attacks", "RollAttackWindow", d.RollAttackWindow, "Seconds after a dodge that an attack is a roll attack.");

            // The key is AbilitiesEnabled while the field is Abilities; the default is false.
            AbilitiesCfg = c.Bind("Combat - Abilities", "AbilitiesEnabled", d.Abilities,
                "Weapon mastery: three abilities per weapon on Q / R / F, unlocked in each weapon's mastery tree " +
                "(Character screen), plus passives. Off for now. While on, Forsaken power moves to Z, sheathe to H, " +
                "auto-run to Y.");
            MasteryXpCfg = c.Bind("Combat - Abilities", "MasteryXp", d.MasteryXp,
                new ConfigDescription("× weapon mastery XP.", new AcceptableValueRange<float>(0.1f, 10f)));
            AbilityCooldownCfg = c.Bind("Combat - Abilities", "AbilityCooldown", d.AbilityCooldown,
                new ConfigDescription("× every ability's cooldown.", new AcceptableValueRange<float>(0.1f, 3f)));
            _abilityDamage = c.Bind("Combat - Abilities", "AbilityDamage", d.AbilityDamage, "× ability damage.");

            // PvPDamage and PvPAbilityDamage are clamped to 0.1–2. ChargedDamage and Poise in this
            // section are not clamped.
            PvPDamageCfg = c.Bind("Combat - PvP", "Damage", d.PvPDamage,
                new ConfigDescription("× every hit a player lands on another player.", new AcceptableValueRange<float>(0.1f, 2f)));
            PvPAbilityDamageCfg = c.Bind("Combat - PvP", "AbilityDamage", d.PvPAbilityDamage,
                new ConfigDescription("… and × this more for ability swings and blasts.", new AcceptableValueRange<float>(0.1f, 2f)));
            _pvpCharged = c.Bind("Combat - PvP", "ChargedDamage", d.PvPChargedDamage, "… and × this more for charged heavy attacks.");
            _pvpPoise = c.Bind("Combat - PvP", "Poise", d.PvPPoise, "× poise (stagger) damage between players.");
            // The value is clamped to 0–6 seconds; the default is 2.5.
            PvPStaggerImmunityCfg = c.Bind("Combat - PvP", "StaggerImmunity", d.PvPStaggerImmunity,
                new ConfigDescription("Seconds a staggered player can't be staggered again by players (stops stun-locks in group fights).",
                    new AcceptableValueRange<float>(0f, 6f)));
            PvPParryStaggersCfg = c.Bind("Combat - PvP", "ParryStaggers", d.PvPParryStaggers, "Parrying a player's attack staggers them.");
            PvPLagGraceCfg = c.Bind("Combat - PvP", "LagGrace", d.PvPLagGrace,
                new ConfigDescription("Seconds after a dodge's i-frames end that a player's hit still counts as dodged " +
                                      "(makes up for network delay).", new AcceptableValueRange<float>(0f, 0.4f)));
        }

        /// <summary>
        /// Copies the config values into a new object, so later config edits never change an object
        /// that was already handed out. Feint and FeintRefund are not read from config here, so a
        /// locally built object carries their initializer values (true and 0.35).
        /// </summary>
        public static CombatRules FromConfig()
        {
            var r = new CombatRules();
            // A null EnabledCfg means Bind has not run. The plain defaults object is returned, and
            // Current caches it like any other snapshot.
            if (EnabledCfg == null) return r;
            r.Enabled = EnabledCfg.Value;
            r.StaminaRegenDelay = _regenDelay.Value;
            r.StaminaDebtFloor = DebtFloorCfg.Value;
            r.RegenAirborne = RegenAirborneCfg.Value;
            r.BlockRegenFactor = _blockRegen.Value;
            r.LightAttackCost = _lightCost.Value;
            r.MediumAttackCost = _medCost.Value;
            r.HeavyAttackCost = _heavyCost.Value;
            r.DodgeCost = _dodgeCost.Value;
            r.BackstepCost = _backstep.Value;
            r.InputBuffer = InputBufferCfg.Value;
            r.DodgeCancelsRecovery = DodgeCancelCfg.Value;
            r.BlockSpeedsRecovery = BlockRecoveryCfg.Value;
            r.CancelAfterHit = _cancelAfter.Value;
            r.RecoverySpeed = _recSpeed.Value;
            r.PlayerPoise = _poise.Value;
            r.PoisePerArmor = _poiseArmor.Value;
            r.MaxArmorPoise = _maxArmorPoise.Value;
            r.MediumHyperArmor = _medHyper.Value;
            r.HeavyHyperArmor = _heavyHyper.Value;
            r.PoiseRecoverDelay = _poiseDelay.Value;
            r.PoiseRecoverRate = _poiseRate.Value;
            r.ParryWindow = ParryWindowCfg.Value;
            r.BucklerParryWindow = _buckler.Value;
            r.WeaponParryWindow = _weaponParry.Value;
            r.TowerShieldsParry = TowerParryCfg.Value;
            r.GuardBreak = GuardBreakCfg.Value;
            r.LightHitStop = _lightStop.Value;
            r.MediumHitStop = _medStop.Value;
            r.HeavyHitStop = _heavyStop.Value;
            r.FlankArc = _flankArc.Value;
            r.FlankDamage = _flank.Value;
            r.FlankDamagePvP = _flankPvp.Value;
            r.Movesets = MovesetsCfg.Value;
            r.SpecialAttacks = SpecialAttacksCfg.Value;
            r.ChargedHeavy = ChargedHeavyCfg.Value;
            r.ChargeFreezeAt = _chargeFreeze.Value;
            r.ChargeMin = _chargeMin.Value;
            // Keeps ChargeMax at least 0.05 s above ChargeMin. For example, ChargeMin 0.35 with
            // ChargeMax 0.2 gives max(0.40, 0.2) = 0.40, while the defaults of 0.35 and 1.2 pass
            // through unchanged. Read does not apply this clamp, so a received object carries
            // whatever the sender wrote.
            r.ChargeMax = Mathf.Max(_chargeMin.Value + 0.05f, _chargeMax.Value);
            r.ChargedDamage = ChargedDamageCfg.Value;
            r.ChargedPoise = _chargedPoise.Value;
            r.ChargeStamina = _chargeStamina.Value;
            r.ChargingHyperArmor = _chargingHyper.Value;
            r.RunningAttackSpeed = _runSpeed.Value;
            r.RollAttackWindow = _rollWindow.Value;
            r.Abilities = AbilitiesCfg.Value;
            r.MasteryXp = MasteryXpCfg.Value;
            r.AbilityCooldown = AbilityCooldownCfg.Value;
            r.AbilityDamage = _abilityDamage.Value;
            r.PvPDamage = PvPDamageCfg.Value;
            r.PvPAbilityDamage = PvPAbilityDamageCfg.Value;
            r.PvPChargedDamage = _pvpCharged.Value;
            r.PvPPoise = _pvpPoise.Value;
            r.PvPStaggerImmunity = PvPStaggerImmunityCfg.Value;
            r.PvPParryStaggers = PvPParryStaggersCfg.Value;
            r.PvPLagGrace = PvPLagGraceCfg.Value;
            return r;
        }

        /// <summary>The rules in force for this player: the server's (synced) when there is one, otherwise the
        ///     local config.</summary>
        public static CombatRules Current
        {
            // Only a connected non-host ever sees the synced copy. Everyone else reads the cached
            // local snapshot.
            get
            {
                // Three conditions must all hold: a ZNet instance exists, this process is not the
                // server, and a synced copy is stored. A host therefore always uses its own config
                // even when _synced is set. A stored synced copy is also ignored whenever
                // ZNet.instance is null.
                if (!(ZNet.instance != null && ZNet.instance.IsServer()) && _synced != null && ZNet.instance != null) return _synced;
                // The snapshot is rebuilt when it is absent or more than 1 s old in unscaled time,
                // so a paused or slowed time scale still refreshes it. For example, a snapshot
                // built at 10.0 is reused at 10.9 and rebuilt at 11.2. Callers within that window
                // share one object, so a change to its fields reaches all of them until the next
                // rebuild.
                if (_local == null || Time.unscaledTime - _localAt > 1f) { _local = FromConfig(); _localAt = Time.unscaledTime; }
                return _local;
            }
        }

        /// <summary>
        /// Stores the reference as given, with no copy and no checks.
        /// </summary>
        public static void SetSynced(CombatRules r) { _synced = r; }
        /// <summary>
        /// After clearing, the next Current call on a client falls back to the local snapshot.
        /// </summary>
        public static void ClearSynced() { _synced = null; }
        /// <summary>
        /// _synced holds the last rules passed to SetSynced. _local holds the cached config
        /// snapshot.
        /// </summary>
        static CombatRules _synced, _local;
        /// <summary>
        /// Starting far in the past means the age test passes as well as the null test on the first
        /// call.
        /// </summary>
        static float _localAt = -99f;
        /// <summary>
        /// Enabled is the first value after the version and is read unconditionally, so every
        /// package version carries it.
        /// </summary>
        public bool Enabled = true;                                  // master switch for the combat overhaul

        // ---- player vitals ------------------------------------------------------------------------------------
        public float StaminaRegenDelay = 1.0f;
        /// <summary>
        /// The value is negative; Bind clamps it to the range -75 to 0 when it loads.
        /// </summary>
        public float StaminaDebtFloor = -30f;
        public bool RegenAirborne = false;
        /// <summary>
        /// This default is lower than the vanilla 0.8 noted in the config text.
        /// </summary>
        public float BlockRegenFactor = 0.5f;

        // ---- attack stamina ------------------------------------------------------------------------------------
        public float LightAttackCost = 0.9f;
        /// <summary>
        /// AttackCost chooses among these three; the defaults rise 0.9, 1.0, 1.15 from light to
        /// heavy.
        /// </summary>
        public float MediumAttackCost = 1.0f;
        public float HeavyAttackCost = 1.15f;
        public float DodgeCost = 1f;
        public float BackstepCost = 0.6f;

        // ---- action cancels (attack / dodge / block) ---------------------------------------------------------------
        public float InputBuffer = 0.30f;
        public bool DodgeCancelsRecovery = true;
        public bool BlockSpeedsRecovery = true;
        /// <summary>
        /// The value is in seconds, and the default is 0.08. It has no range, so any float is
        /// accepted from config.
        /// </summary>
        public float CancelAfterHit = 0.08f;
        public float RecoverySpeed = 2.5f;

        // ---- poise / hyper armor ------------------------------------------------------------------------------
        public float PlayerPoise = 1.0f;
        /// <summary>
        /// With these defaults, the MaxArmorPoise cap of 1.0 equals 100 times PoisePerArmor.
        /// </summary>
        public float PoisePerArmor = 0.01f;
        public float MaxArmorPoise = 1.0f;
        /// <summary>
        /// HyperArmor returns one of these two; light weapons have no field and get 1.
        /// </summary>
        public float MediumHyperArmor = 1.4f;
        public float HeavyHyperArmor = 2.0f;
        public float PoiseRecoverDelay = 2.0f;
        public float PoiseRecoverRate = 1f;

        // ---- parry / guard ------------------------------------------------------------------------------------
        public float ParryWindow = 0.25f;
        /// <summary>
        /// The defaults rank the windows buckler 0.35, general 0.25 and weapon 0.20. Only the
        /// general ParryWindow is range-clamped on load.
        /// </summary>
        public float BucklerParryWindow = 0.35f;
        public float WeaponParryWindow = 0.20f;
        public bool TowerShieldsParry = false;
        public bool GuardBreak = true;

        // ---- hit feel / positioning ---------------------------------------------------------------------------
        public float LightHitStop = 1f;
        /// <summary>
        /// HitStop returns these alongside LightHitStop, with light as the fallback.
        /// </summary>
        public float MediumHitStop = 1.25f;
        public float HeavyHitStop = 1.6f;
        public float FlankArc = 120f;
        public float FlankDamage = 1.15f;
        public float FlankDamagePvP = 1.05f;

        // ---- movesets: per-weapon-kind combat styles ---------------------------------------------------------------
        public bool Movesets = true;                                  // weapon kinds scale an attack's numbers
        public bool SpecialAttacks = true;                            // jump / roll / running attacks
        public bool ChargedHeavy = true;                              // hold heavy to charge

        // charged heavy attack
        public float ChargeFreezeAt = 0.18f;                          // seconds into the heavy swing where the wind-up holds while charging
        /// <summary>
        /// FromConfig raises ChargeMax to at least ChargeMin + 0.05, which these defaults (0.35 and
        /// 1.2) already satisfy.
        /// </summary>
        public float ChargeMin = 0.35f;
        public float ChargeMax = 1.2f;
        /// <summary>
        /// The default of 1.6 sits inside the 1–3 range Bind sets for ChargedDamage.
        /// </summary>
        public float ChargedDamage = 1.6f;
        public float ChargedPoise = 2f;
        public float ChargeStamina = 12f;                             // per second
        public float ChargingHyperArmor = 1.5f;
        public float RunningAttackSpeed = 4.5f;
        public float RollAttackWindow = 0.35f;                        // seconds after a dodge that an attack is a roll attack

        // ---- weapon abilities & mastery ------------------------------------------------------------------------
        public bool Abilities = false;                                // Q/R/F per weapon + passives; off for now
        /// <summary>
        /// Bind clamps MasteryXp to 0.1–10 and AbilityCooldown to 0.1–3. AbilityDamage has no
        /// range.
        /// </summary>
        public float MasteryXp = 1f;
        public float AbilityCooldown = 1f;
        public float AbilityDamage = 1f;

        // ---- PvP: player vs player, dialled separately from creatures -------------------------------------------
        public float PvPDamage = 0.75f;
        /// <summary>
        /// This value and PvPDamage are clamped to 0.1–2 on load. PvPChargedDamage and PvPPoise are
        /// not.
        /// </summary>
        public float PvPAbilityDamage = 0.7f;
        public float PvPChargedDamage = 0.85f;
        public float PvPPoise = 0.7f;                                 // stagger leverage between players
        public float PvPStaggerImmunity = 2.5f;                       // staggered players can't be staggered again (group stun-lock prevention)
        /// <summary>
        /// PvPParryStaggers is the only bool in the PvP wire group, read with ReadBool between two
        /// floats.
        /// </summary>
        public bool PvPParryStaggers = true;
        public float PvPLagGrace = 0.15f;                             // forgive a dodge judged on the attacker's delayed copy of you
        /// <summary>
        /// Feint and FeintRefund are last on the wire and read only from version 5 packages. Bind
        /// creates no entries for them, so their values come from these initializers or from a
        /// received package.
        /// </summary>
        public bool Feint = true;
        public float FeintRefund = 0.35f;
    }
}
