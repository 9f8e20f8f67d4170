/*
 * Maps a held item to a weapon family and keeps one table of attack multipliers per family. KindOf
 * classifies the item by its skill and by whether it is two-handed; Abilities.Usable uses that
 * family to pick its ability row. Get returns the family's Moveset, and Moveset.For picks one
 * Tuning row by attack kind and chain step. The table holds ten shared Moveset instances, so a
 * change made to a returned moveset is seen by every later caller for that family.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Per-weapon attack tuning.
//
// A moveset holds one row of multipliers per attack type: a chain of three
// Light attacks (the last one a finisher), the Heavy (also used for Charged),
// and the Running, Jump and Roll attacks. Movesets keeps one moveset per
// weapon family.

namespace GalbeBex.Combat
{
    // Multipliers over the weapon's own stats. 1,1 is using it unchanged.
    public class Tuning
    {
        public Tuning() { }
        /// <summary>
        /// Stamina defaults to 1 and Secondary to false, so new Tuning(1.1f, 1.1f) means 10% more
        /// damage and poise at normal stamina cost with the primary attack. Reach, Arc and Move
        /// have no parameter and stay at 1 unless set afterwards, as Movesets.With does.
        /// </summary>
        public Tuning(float damage, float poise, float stamina = 1f, bool secondary = false) { Damage = damage; Poise = poise; Stamina = stamina; Secondary = secondary; }

        public bool Secondary; // use the weapon's secondary attack
        public float Damage = 1f;
        public float Poise = 1f; // staggers foes harder
        public float Stamina = 1f;
        /// <summary>
        /// Reach, Arc and Move are only changed by direct assignment; in the table below, only the
        /// Spear and Atgeir running attacks set Reach.
        /// </summary>
        public float Reach = 1f;
        public float Arc = 1f;
        public float Move = 1f;
    }

    public class Moveset
    {
        // Default rows; the per-family movesets in Movesets replace them.
        public Tuning[] Light = { new Tuning(), new Tuning(), new Tuning(1.1f, 1.1f) }; // base / base / finisher
        public Tuning Heavy = new Tuning(1.0f, 1.3f, 1f);
        public Tuning Running = new Tuning(1.20f, 1.3f, 1f); // the power attack out of a run
        public Tuning Jump = new Tuning(1.30f, 1.5f, 1f);   // and out of the air
        public Tuning Roll = new Tuning(1.15f, 1.0f, 1f);   // and out of a roll
        public bool CanCharge = true;

        /// <summary>
        /// Heavy and Charged share one row. Any kind without its own case, Light included, falls to
        /// the chain.
        /// </summary>
        public Tuning For(AttackKind k, int step)
        {
            switch (k)
            {
                case AttackKind.Heavy:
                case AttackKind.Charged: return Heavy;
                case AttackKind.Running: return Running;
                case AttackKind.Jump: return Jump;
                case AttackKind.Roll: return Roll;
                // The step is clamped into the chain, so with three rows step 5 reads the finisher
                // at index 2 and step -1 reads index 0; an out-of-range step never throws here. An
                // empty Light array would make the clamp range 0 to -1, and the index would fail.
                default: return Light[Mathf.Clamp(step, 0, Light.Length - 1)];
            }
        }
    }

    /// <summary>Names are the vo_mastery words and the mastery save keys.</summary>
    public enum WeaponKind { None = 0, Sword, GreatSword, Axe, BattleAxe, Mace, Sledge, Knife, Spear, Atgeir, Fists, Pickaxe }

    // The weapon family of an item, off its skill and whether it is held in
    // both hands, and the moveset of each family.
    public static class Movesets
    {
        /// <summary>
        /// Every entry sets all five rows, so the defaults in Moveset are not used for these
        /// families. CanCharge is false only for Knife, Spear and Fists. Pickaxe and None have no
        /// entry, so Get returns null for them.
        /// </summary>
        static readonly Dictionary<WeaponKind, Moveset> _table = new Dictionary<WeaponKind, Moveset>
        {
            { WeaponKind.Sword, new Moveset {
                Light = new[] { new Tuning(), new Tuning(), new Tuning(1.1f, 1.1f) },
                Heavy = new Tuning(1f, 1.2f),
                Running = new Tuning(1.2f, 1.3f, 1f, true),
                Jump = new Tuning(1.3f, 1.5f),
                Roll = new Tuning(1.15f, 1f) } },
            { WeaponKind.GreatSword, new Moveset {
                Light = new[] { new Tuning(), new Tuning(), new Tuning(1.15f, 1.2f) },
                Heavy = new Tuning(1f, 1.3f),
                Running = new Tuning(1.25f, 1.4f, 1f, true),
                Jump = new Tuning(1.35f, 1.6f),
                Roll = new Tuning(1.2f, 1.1f) } },
            { WeaponKind.Axe, new Moveset {
                Light = new[] { new Tuning(), new Tuning(), new Tuning(1.1f, 1.15f) },
                Heavy = new Tuning(1f, 1.3f),
                Running = new Tuning(1.2f, 1.3f),
                Jump = new Tuning(1.3f, 1.6f),
                Roll = new Tuning(1.1f, 1f) } },
            { WeaponKind.BattleAxe, new Moveset {
                Light = new[] { new Tuning(), new Tuning(), new Tuning(1.2f, 1.25f) },
                Heavy = new Tuning(1f, 1.4f),
                Running = new Tuning(1.3f, 1.5f),
                Jump = new Tuning(1.4f, 1.8f),
                Roll = new Tuning(1.15f, 1.1f) } },
            { WeaponKind.Mace, new Moveset {
                Light = new[] { new Tuning(1f, 1.2f), new Tuning(1f, 1.2f), new Tuning(1.1f, 1.35f) },
                Heavy = new Tuning(1f, 1.5f),
                Running = new Tuning(1.2f, 1.5f, 1f, true),
                Jump = new Tuning(1.35f, 2f, 1f, true),
                Roll = new Tuning(1.1f, 1.2f) } },
            { WeaponKind.Sledge, new Moveset {
                Light = new[] { new Tuning(1f, 1.3f), new Tuning(1f, 1.3f), new Tuning(1.1f, 1.45f) },
                Heavy = new Tuning(1f, 1.6f),
                Running = new Tuning(1.25f, 1.8f),
                Jump = new Tuning(1.4f, 2.2f, 1f, true),
                Roll = new Tuning(1.15f, 1.4f) } },
            { WeaponKind.Knife, new Moveset {
                Light = new[] { new Tuning(1f, 1f, 0.9f), new Tuning(1f, 1f, 0.9f), new Tuning(1.05f, 1f, 0.9f) },
                Heavy = new Tuning(1f, 1f),
                Running = new Tuning(1.25f, 1f, 1f, true),
                Jump = new Tuning(1.3f, 1.2f),
                Roll = new Tuning(1.3f, 1f),
                CanCharge = false } },
            { WeaponKind.Spear, new Moveset {
                Light = new[] { new Tuning(), new Tuning(), new Tuning(1.1f, 1.1f) },
                Heavy = new Tuning(1f, 1f),
                Running = With(new Tuning(1.3f, 1.3f), t => t.Reach = 1.15f),
                Jump = new Tuning(1.3f, 1.4f),
                Roll = new Tuning(1.2f, 1f),
                CanCharge = false } },
            { WeaponKind.Atgeir, new Moveset {
                Light = new[] { new Tuning(), new Tuning(), new Tuning(1.1f, 1.15f) },
                Heavy = new Tuning(1f, 1.3f),
                Running = With(new Tuning(1.25f, 1.4f), t => t.Reach = 1.1f),
                Jump = new Tuning(1.3f, 1.5f),
                Roll = new Tuning(1.15f, 1.1f) } },
            { WeaponKind.Fists, new Moveset {
                Light = new[] { new Tuning(), new Tuning(), new Tuning(1.15f, 1.2f) },
                Heavy = new Tuning(1f, 1.3f),
                Running = new Tuning(1.2f, 1.3f),
                Jump = new Tuning(1.3f, 1.5f),
                Roll = new Tuning(1.25f, 1f),
                CanCharge = false } },
        };

        public static WeaponKind KindOf(ItemDrop.ItemData w)
        {
            // A missing item or missing shared data counts as bare hands, so an empty grip still
            // gets the Fists moveset and abilities.
            if (w == null || w.m_shared == null) return WeaponKind.Fists;
            var s = w.m_shared;
            // Left-handed two-handers count as two-handed too. Handedness only splits Swords,
            // Clubs and Axes; Knives, Spears and Polearms ignore it.
            bool two = s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                       || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            switch (s.m_skillType)
            {
                case Skills.SkillType.Swords: return two ? WeaponKind.GreatSword : WeaponKind.Sword;
                case Skills.SkillType.Knives: return WeaponKind.Knife;
                case Skills.SkillType.Clubs: return two ? WeaponKind.Sledge : WeaponKind.Mace;
                case Skills.SkillType.Polearms: return WeaponKind.Atgeir;
                case Skills.SkillType.Spears: return WeaponKind.Spear;
                case Skills.SkillType.Axes: return two ? WeaponKind.BattleAxe : WeaponKind.Axe;
                case Skills.SkillType.Unarmed: return WeaponKind.Fists;
                case Skills.SkillType.Pickaxes: return WeaponKind.Pickaxe;
                // Any other skill, such as a bow's, gives None, which has no moveset.
                default: return WeaponKind.None;
            }
        }

        // The family's moveset, or null when it has none.
        public static Moveset Get(WeaponKind k)
            => _table.TryGetValue(k, out var m) ? m : null;

        /// <summary>
        /// Runs the action on the object and returns that same object, so a field without a
        /// constructor parameter can be set inside the table initializer. For example, With(new
        /// Tuning(1.3f, 1.3f), t =&gt; t.Reach = 1.15f) yields Damage 1.3, Poise 1.3 and Reach
        /// 1.15.
        /// </summary>
        static T With<T>(T t, Action<T> a)
        {
            a(t);
            return t;
        }
    }
}
