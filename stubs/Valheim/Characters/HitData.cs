// Stand-in for the game's HitData (one blow: damage types, direction, attacker) and its damage modifiers.
using System;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public bool HaveDamage() { return GetTotalDamage() > 0f; }

        public float GetTotalPhysicalDamage() { return m_blunt + m_slash + m_pierce; }

        public float GetTotalElementalDamage() { return m_fire + m_frost + m_lightning; }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier;
            m_pierce += o.m_pierce * multiplier; m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier;
            m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier; m_lightning += o.m_lightning * multiplier;
            m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }

        public DamageTypes Clone() { return (DamageTypes)MemberwiseClone(); }

        // Armour takes a share off each physical and elemental type: the plain rule of "damage above twice the armour goes through whole, below it is halved by the ratio".
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f) return;
            // This curve is the stub's own: below ac/2 the total becomes total²/(2·ac), and
            // otherwise total − ac/2. In the game, damage more than twice the armour loses the
            // whole armour value, and smaller damage becomes damage²/(4·armour).
            float after = total < ac / 2f ? total * total / (ac * 2f) : total - ac / 2f;
            float f = Mathf.Clamp01(after / total);
            m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_lightning *= f;
        }

        public void ApplyResistance(DamageModifiers mods, out DamageModifier significant)
        {
            significant = DamageModifier.Normal;
            m_blunt *= Factor(mods.m_blunt, ref significant, m_blunt);
            m_slash *= Factor(mods.m_slash, ref significant, m_slash);
            m_pierce *= Factor(mods.m_pierce, ref significant, m_pierce);
            m_chop *= Factor(mods.m_chop, ref significant, m_chop);
            m_pickaxe *= Factor(mods.m_pickaxe, ref significant, m_pickaxe);
            m_fire *= Factor(mods.m_fire, ref significant, m_fire);
            m_frost *= Factor(mods.m_frost, ref significant, m_frost);
            m_lightning *= Factor(mods.m_lightning, ref significant, m_lightning);
            m_poison *= Factor(mods.m_poison, ref significant, m_poison);
            m_spirit *= Factor(mods.m_spirit, ref significant, m_spirit);
        }

        static float Factor(DamageModifier m, ref DamageModifier significant, float amount)
        {
            if (amount > 0f && m != DamageModifier.Normal && m != DamageModifier.Ignore) significant = m;
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        public void Write(ZPackage pkg)
        {
            pkg.Write(m_damage); pkg.Write(m_blunt); pkg.Write(m_slash); pkg.Write(m_pierce); pkg.Write(m_chop);
            pkg.Write(m_pickaxe); pkg.Write(m_fire); pkg.Write(m_frost); pkg.Write(m_lightning); pkg.Write(m_poison); pkg.Write(m_spirit);
        }

        public void Read(ZPackage pkg)
        {
            m_damage = pkg.ReadSingle(); m_blunt = pkg.ReadSingle(); m_slash = pkg.ReadSingle(); m_pierce = pkg.ReadSingle();
            m_chop = pkg.ReadSingle(); m_pickaxe = pkg.ReadSingle(); m_fire = pkg.ReadSingle(); m_frost = pkg.ReadSingle();
            m_lightning = pkg.ReadSingle(); m_poison = pkg.ReadSingle(); m_spirit = pkg.ReadSingle();
        }
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public float m_healthReturn;
    public ZDOID m_attacker = ZDOID.None;

    // The attacker is kept as an object on this machine; m_attacker carries its ZDOID where one exists.
    Character m_attackerCharacter;

    public HitData() { }

    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() { return (HitData)MemberwiseClone(); }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public float GetTotalPhysicalDamage() { return m_damage.GetTotalPhysicalDamage(); }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.ApplyResistance(modifiers, out significantModifier);
    }

    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.GetZDOID().Equals(m_attacker)) return m_attackerCharacter = c;
        return null;
    }

    public bool HaveAttacker() { return GetAttacker() != null; }

    public void Serialize(ZPackage pkg)
    {
        m_damage.Write(pkg);
        pkg.Write((int)m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_attacker);
        pkg.Write((int)m_skill); pkg.Write(m_skillLevel); pkg.Write(m_skillRaiseAmount); pkg.Write((int)m_hitType); pkg.Write(m_healthReturn);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.Read(pkg);
        m_toolTier = (short)pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillLevel = pkg.ReadSingle(); m_skillRaiseAmount = pkg.ReadSingle(); m_hitType = (HitType)pkg.ReadInt(); m_healthReturn = pkg.ReadSingle();
        m_attackerCharacter = null;
    }
}
