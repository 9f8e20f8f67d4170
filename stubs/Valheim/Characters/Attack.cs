// Stand-in for the game's Attack: one swing of a weapon, from start through the hit to its end.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackChainLevels = 1;
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_speedFactor = 0.2f;
    public float m_damageMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackHeight = 1f;
    public float m_raiseSkillAmount = 1f;
    // Seconds from the start to the hit and to the end of the swing, at animation speed 1.
    public float m_triggerTime = 0.35f;
    public float m_attackDuration = 0.9f;
    public bool m_hitTerrain = true;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();

    Humanoid m_character;
    ItemDrop.ItemData m_weapon;
    Rigidbody m_body;
    Character m_target;
    int m_currentAttackCainLevel;
    float m_time;
    bool m_triggered;
    bool m_done;

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    /// <summary>
    /// Bows here need no arrows: neither this start nor the shot checks or spends any ammunition,
    /// while the game's bow attack fails without ammo and uses one up for each shot.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, Character target = null)
    {
        m_character = character;
        m_body = body;
        m_weapon = weapon;
        m_target = target;
        m_currentAttackCainLevel = 0;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation
            && previousAttack.m_weapon == weapon && timeSinceLastAttack < 0.6f)
            m_currentAttackCainLevel = (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f))
        {
            if (character.IsPlayer() && character == Player.m_localPlayer && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            return false;
        }
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr)) return false;
        character.UseStamina(stamina);
        if (m_attackEitr > 0f) character.UseEitr(m_attackEitr);
        if (weapon.m_shared.m_useDurability && character.IsPlayer()) weapon.m_durability -= weapon.m_shared.m_useDurabilityDrain;
        m_time = 0f;
        m_triggered = false;
        m_done = false;
        if (m_startEffect != null) m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform, 1f, -1, ZDOID.None);
        return true;
    }

    public float GetAttackStamina()
    {
        if (m_character == null) return m_attackStamina;
        float skill = m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return m_attackStamina * (1f - skill * 0.33f);
    }

    public float GetLevelDamageFactor() { return 1f + Mathf.Max(0, m_character != null ? m_character.GetLevel() - 1 : 0) * 0.5f; }

    /// <summary>
    /// The hit is timed here by summing dt until it reaches m_triggerTime, whereas the game calls
    /// the trigger from an animation event, so there the moment follows the animation rather than a
    /// fixed value.
    /// </summary>
    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime)
        {
            m_triggered = true;
            if (m_character != null) m_character.OnAttackTrigger();
        }
        if (m_time >= m_attackDuration) m_done = true;
    }

    public bool IsDone() { return m_done; }

    // The next press may chain once the hit has landed.
    public bool CanChain() { return m_triggered && m_attackChainLevels > 1 && !m_done; }

    public void Stop() { m_done = true; }

    public int GetChainLevel() { return m_currentAttackCainLevel; }

    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null) return;
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) FireRanged();
        else DoMeleeAttack();
    }

    public void ModifyDamage(HitData hit, float damageFactor = 1f)
    {
        if (m_damageMultiplier != 1f) hit.m_damage.Modify(m_damageMultiplier);
        if (damageFactor != 1f) hit.m_damage.Modify(damageFactor);
        hit.m_damage.Modify(Mathf.Lerp(0.5f, 1f, m_character.GetSkillFactor(m_weapon.m_shared.m_skillType)));
        hit.m_damage.Modify(GetLevelDamageFactor());
        if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1 && m_lastChainDamageMultiplier != 1f)
            hit.m_damage.Modify(m_lastChainDamageMultiplier);
    }

    HitData NewHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData();
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillLevel = m_character.GetSkillFactor(hit.m_skill) * 100f;
        hit.m_skillRaiseAmount = m_raiseSkillAmount;
        hit.m_damage = m_weapon.GetDamage();
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }

    Vector3 Forward()
    {
        Vector3 f = m_character.GetLookDir();
        f.y = 0f;
        if (f.sqrMagnitude < 0.001f) { f = m_character.transform.forward; f.y = 0f; }
        return f.sqrMagnitude < 0.001f ? Vector3.forward : f.normalized;
    }

    bool InArc(Vector3 origin, Vector3 fwd, Vector3 pos, float range)
    {
        Vector3 d = pos - origin;
        d.y = 0f;
        if (d.magnitude > range) return false;
        if (d.sqrMagnitude < 0.01f) return true;
        return Vector3.Angle(fwd, d.normalized) <= m_attackAngle * 0.5f;
    }

    // Everything in front within reach and the swing's arc takes the blow: characters first, then trees, logs, rocks, pieces.
    void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position;
        Vector3 fwd = Forward();
        bool hitSomething = false;
        // No ray or physics cast is made, so walls, terrain and other bodies between the attacker
        // and its target never block the blow, unlike the game, whose melee swing finds its
        // targets with casts against colliders.
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            if (!InArc(origin, fwd, c.transform.position, m_attackRange + c.GetRadius())) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 dir = c.transform.position - origin; dir.y = 0f;
            HitData hit = NewHit(c.GetCenterPoint(), dir.sqrMagnitude > 0.001f ? dir.normalized : fwd);
            ModifyDamage(hit);
            c.Damage(hit);
            if (m_hitEffect != null) m_hitEffect.Create(hit.m_point, Quaternion.identity, null, 1f, -1, ZDOID.None);
            hitSomething = true;
        }
        foreach (IDestructible d in new List<IDestructible>(IDestructibleRegistry.All))
        {
            var comp = d as Component;
            if (comp == null || comp.gameObject == null) continue;
            if (!InArc(origin, fwd, comp.transform.position, m_attackRange + 0.5f)) continue;
            Vector3 dir = comp.transform.position - origin; dir.y = 0f;
            HitData hit = NewHit(comp.transform.position + Vector3.up, dir.sqrMagnitude > 0.001f ? dir.normalized : fwd);
            ModifyDamage(hit);
            d.Damage(hit);
            hitSomething = true;
        }
        if (hitSomething)
        {
            m_character.FreezeFrame(0.15f);
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        }
    }

    // Bows, staffs and thrown weapons: the target named at the start (or the nearest enemy ahead within 30 m) is hit straight away.
    void FireRanged()
    {
        // Nothing is launched here, so the shot cannot miss, be outrun or strike something on its
        // path, unlike the game, which spawns a projectile that flies and deals its damage only
        // where it lands.
        Vector3 origin = m_character.transform.position;
        Vector3 fwd = Forward();
        Character target = m_target;
        if (target == null || target.IsDead())
        {
            float best = 30f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == m_character || c.IsDead()) continue;
                Vector3 d = c.transform.position - origin; d.y = 0f;
                if (d.magnitude > best || (d.sqrMagnitude > 0.01f && Vector3.Angle(fwd, d.normalized) > 20f)) continue;
                if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c)) continue;
                best = d.magnitude;
                target = c;
            }
        }
        if (m_weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && m_character == Player.m_localPlayer && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.ArrowsShot);
        if (target == null) return;
        Vector3 dir = target.transform.position - origin; dir.y = 0f;
        HitData hit = NewHit(target.GetCenterPoint(), dir.sqrMagnitude > 0.001f ? dir.normalized : fwd);
        hit.m_ranged = true;
        ModifyDamage(hit);
        target.Damage(hit);
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }
}

// The game's interface for things a blow can damage that are not characters.
public partial interface IDestructible
{
    void Damage(HitData hit);
}

// Live damageable world objects, so a swing can find what is in front of it without physics.
public static partial class IDestructibleRegistry
{
    public static readonly List<IDestructible> All = new List<IDestructible>();
}
