// Stand-in for the game's Character: health, stagger, damage, death, movement state of every creature and player.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public float m_swimSpeed = 2f;
    public float m_jumpForce = 10f;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor = 0f;
    public bool m_tolerateWater = true;
    public float m_height = 1.8f;
    public Transform m_head;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected SEMan m_seman;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Vector3 m_pushForce = Vector3.zero;
    protected Vector3 m_currentVel = Vector3.zero;
    protected bool m_blocking;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_attack;
    protected bool m_attackHold;
    protected bool m_secondaryAttack;
    protected bool m_secondaryAttackHold;
    protected float m_maxAirAltitude = -10000f;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected float m_freezeTimer;
    protected HitData m_lastHit;
    protected bool m_tamed;
    protected int m_level = 1;
    protected bool m_dead;
    protected float m_currentHealth = -1f;
    protected float m_maxHealth = -1f;
    protected float m_jumpTimer;

    public virtual void Awake()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        RegisterRPCs();
        m_body = GetComponent<Rigidbody>();
        // This stub adds a Rigidbody and an Animator when none is found, so m_body and m_animator
        // are never null after Awake. The game's Character only looks these components up.
        if (m_body == null) m_body = gameObject.AddComponent<Rigidbody>();
        m_animator = GetComponent<Animator>();
        if (m_animator == null) m_animator = gameObject.AddComponent<Animator>();
        if (m_head == null) m_head = transform;
        if (m_eye == null) m_eye = transform;
        m_seman = new SEMan(this, m_nview);
        if (m_lookDir == Vector3.zero) m_lookDir = transform.forward;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            m_level = Math.Max(1, zdo.GetInt("level", m_level));
            if (zdo.GetFloat(ZDOVars.s_maxHealth, 0f) > 0f) m_maxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, 0f);
            if (zdo.GetFloat(ZDOVars.s_health, -1f) >= 0f) m_currentHealth = zdo.GetFloat(ZDOVars.s_health, -1f);
            m_tamed = zdo.GetBool("tamed", m_tamed);
        }
        if (m_maxHealth <= 0f) SetupMaxHealth();
        if (m_currentHealth < 0f) SetHealth(GetMaxHealth());
    }

    public virtual void Start() { }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void FixedUpdate()
    {
        if (m_dead) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public virtual void Update() { }

    // The per-tick work the game spreads over its updaters: status effects, stagger drain, hit stop, motion.
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!IsOwner()) return;
        m_seman.Update(dt);
        UpdateStagger(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        UpdateFreezeFrame(dt);
        UpdateMotion(dt);
    }

    // Plain motion: walk/run toward the move direction on a flat world, a push that fades, gravity down to the ground.
    protected virtual void UpdateMotion(float dt)
    {
        Vector3 pos = transform.position;
        float speed = GetMoveSpeed();
        if (IsStaggering() || InAttack()) speed *= 0.2f;
        Vector3 vel = m_moveDir * speed + m_pushForce;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(dt * 5f));
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
        float vy = m_body != null ? m_body.velocity.y : 0f;
        if (pos.y > ground + 0.01f || vy > 0f) vy -= 20f * dt;
        pos += new Vector3(vel.x, 0f, vel.z) * dt;
        pos.y += vy * dt;
        if (pos.y <= ground) { pos.y = ground; if (vy < 0f) { CheckFall(pos.y); vy = 0f; } }
        if (pos.y <= ground + 0.05f) m_maxAirAltitude = pos.y;
        else m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        m_currentVel = new Vector3(vel.x, vy, vel.z);
        if (m_body != null) m_body.velocity = m_currentVel;
        transform.position = pos;
        if (m_body != null) m_body.position = pos;
        if (m_moveDir.sqrMagnitude > 0.01f && !InAttack()) m_lookDir = new Vector3(m_moveDir.x, 0f, m_moveDir.z).normalized;
    }

    protected virtual float GetMoveSpeed() { return m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed; }

    // Landing after a drop of more than 4 m hurts, up to 100 at 20 m, as a Fall hit.
    void CheckFall(float y)
    {
        float drop = m_maxAirAltitude - y;
        m_maxAirAltitude = y;
        if (drop <= 4f) return;
        var hit = new HitData();
        hit.m_damage.m_damage = Mathf.Clamp01((drop - 4f) / 16f) * 100f;
        hit.m_point = transform.position;
        hit.m_dir = Vector3.up;
        hit.m_hitType = HitData.HitType.Fall;
        Damage(hit);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public bool IsOwner() { return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner(); }

    protected ZDO GetZDO() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null; }

    public ZDOID GetZDOID() { ZDO z = GetZDO(); return z != null ? z.m_uid : ZDOID.None; }

    public SEMan GetSEMan() { return m_seman; }

    public virtual bool IsPlayer() { return false; }

    public bool IsBoss() { return m_boss; }

    public Faction GetFaction() { return m_faction; }

    public virtual bool IsTamed() { return m_tamed; }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        ZDO z = GetZDO();
        if (z != null) z.Set("tamed", tamed);
    }

    public int GetLevel() { return m_level; }

    public void SetLevel(int level)
    {
        if (level < 1) return;
        bool unhurt = GetHealth() >= GetMaxHealth();
        m_level = level;
        ZDO z = GetZDO();
        if (z != null) z.Set("level", level);
        SetupMaxHealth();
        if (unhurt) SetHealth(GetMaxHealth());
        m_onLevelSet?.Invoke(level);
    }

    // Max health from the base value and the level: each star adds the base again.
    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * m_level);
    }

    public virtual float GetHealth()
    {
        ZDO z = GetZDO();
        if (z != null && !IsOwner()) return z.GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_currentHealth;
    }

    public virtual float GetMaxHealth()
    {
        ZDO z = GetZDO();
        if (z != null && !IsOwner()) return z.GetFloat(ZDOVars.s_maxHealth, m_maxHealth);
        return m_maxHealth;
    }

    public float GetHealthPercentage() { float max = GetMaxHealth(); return max > 0f ? GetHealth() / max : 0f; }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        ZDO z = GetZDO();
        if (z != null && IsOwner()) z.Set(ZDOVars.s_maxHealth, health);
        if (m_currentHealth > health) SetHealth(health);
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Min(health, GetMaxHealth());
        ZDO z = GetZDO();
        if (z != null && IsOwner()) z.Set(ZDOVars.s_health, m_currentHealth);
    }

    /// <summary>
    /// This stub ignores showText and shows no heal number. The game's Character passes showText
    /// along and displays the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        if (!IsOwner()) { m_nview.InvokeRPC("RPC_Heal", hp); return; }
        RPC_Heal(0L, hp);
    }

    void RPC_Heal(long sender, float hp)
    {
        if (IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() { return m_dead; }

    public virtual bool IsDodgeInvincible() { return false; }

    public bool IsStaggering() { return m_staggerTimer > 0f; }

    public float GetStaggerPercentage() { float t = GetStaggerTreshold(); return t > 0f ? Mathf.Clamp01(m_staggerDamage / t) : 0f; }

    public virtual bool InAttack() { return false; }

    public virtual bool InDodge() { return false; }

    public virtual bool IsBlocking() { return false; }

    public virtual float GetStamina() { return 0f; }

    public virtual float GetMaxStamina() { return 0f; }

    public virtual void UseStamina(float stamina) { }

    public virtual void AddStamina(float v) { }

    public virtual bool HaveStamina(float amount = 0f) { return true; }

    public virtual float GetEitr() { return 0f; }

    public virtual float GetMaxEitr() { return 0f; }

    public virtual void UseEitr(float eitr) { }

    public virtual bool HaveEitr(float amount = 0f) { return true; }

    public virtual float GetBodyArmor() { return 0f; }

    public virtual bool IsPVPEnabled() { return false; }

    public virtual bool InPlaceMode() { return false; }

    public virtual bool IsEncumbered() { return false; }

    public virtual bool IsTeleporting() { return false; }

    public virtual bool IsAttached() { return false; }

    public virtual bool IsSitting() { return false; }

    public virtual float GetSkillFactor(Skills.SkillType skill) { return 0f; }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public bool IsOnGround()
    {
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
        return transform.position.y <= ground + 0.05f;
    }

    /// <summary>
    /// Always false in this stub. The game's Character checks the liquid level at its position, so
    /// water-dependent code such as swim speed and m_tolerateWater never runs here.
    /// </summary>
    public bool InWater() { return false; }

    /// <summary>
    /// Always false in this stub, unlike the game, where a character deep enough in water swims.
    /// </summary>
    public bool IsSwimming() { return false; }

    public bool IsRunning() { return m_run && m_moveDir.sqrMagnitude > 0.01f; }

    public bool IsWalking() { return m_walk && m_moveDir.sqrMagnitude > 0.01f; }

    public Vector3 GetVelocity() { return m_body != null ? m_body.velocity : m_currentVel; }

    public void SetVelocity(Vector3 vel)
    {
        m_currentVel = vel;
        if (m_body != null) m_body.velocity = vel;
    }

    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * (m_height * 0.5f); }

    public Vector3 GetTopPoint() { return transform.position + Vector3.up * m_height; }

    /// <summary>
    /// This stub adds 0.9 of the height above the eye transform. The game's Character returns the
    /// eye transform's position itself, so eye points come out higher here.
    /// </summary>
    public Vector3 GetEyePoint() { return m_eye != null ? m_eye.position + Vector3.up * (m_height * 0.9f) : GetTopPoint(); }

    public float GetHeight() { return m_height; }

    /// <summary>
    /// Fixed at 0.5 in this stub. The game's Character takes the radius from its collider, so it
    /// differs between creatures.
    /// </summary>
    public float GetRadius() { return 0.5f; }

    public Vector3 GetLookDir() { return m_lookDir; }

    public Vector3 GetMoveDir() { return m_moveDir; }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }

    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude < 0.0001f) return;
        m_lookDir = dir.normalized;
        transform.rotation = Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z).sqrMagnitude > 0.0001f ? new Vector3(m_lookDir.x, 0f, m_lookDir.z) : transform.forward);
    }

    public void SetRun(bool run) { m_run = run; }

    public HitData GetLastHit() { return m_lastHit; }

    public virtual string GetHoverText() { return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name; }

    public virtual string GetHoverName() { return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name; }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // ---- damage ----

    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            var pkg = new ZPackage();
            hit.Serialize(pkg);
            m_nview.InvokeRPC("RPC_Damage", pkg);
            return;
        }
        RPC_Damage(ZNet.instance != null ? ZNet.GetUID() : 0L, hit);
    }

    protected void RegisterRPCs()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) =>
        {
            var hit = new HitData();
            hit.Deserialize(pkg);
            RPC_Damage(sender, hit);
        });
        m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        m_nview.Register<float>("RPC_Heal", RPC_Heal);
    }

    void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || !IsOwner()) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        if (attacker != null && attacker.IsPlayer() && IsPlayer() && attacker != this && !hit.m_ignorePVP
            && (!IsPVPEnabled() || !attacker.IsPVPEnabled())) return;
        if (hit.m_blockable && IsBlocking())
        {
            BlockAttack(hit, attacker);
            if (hit.GetTotalDamage() <= 0.01f) return;
        }
        m_lastHit = hit;
        hit.m_damage.m_chop = 0f;
        hit.m_damage.m_pickaxe = 0f;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float physical = hit.m_damage.GetTotalPhysicalDamage() + hit.m_damage.m_damage;
        if (physical > 0f && hit.m_staggerMultiplier > 0f)
            AddStaggerDamage(physical * hit.m_staggerMultiplier, hit.m_dir, hit);
        if (hit.m_pushForce > 0f) m_pushForce += new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized * Mathf.Min(hit.m_pushForce, 50f) * 0.1f;
        ApplyDamage(hit, mod);
    }

    protected virtual void ApplyDamage(HitData hit, HitData.DamageModifier mod)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        if (m_hitEffects != null) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform, 1f, -1, ZDOID.None);
        SetHealth(GetHealth() - total);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) { return false; }

    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f && !IsPlayer()) return false;
        m_staggerDamage += damage;
        float threshold = GetStaggerTreshold();
        if (threshold <= 0f || m_staggerDamage < threshold) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    public float GetStaggerTreshold() { return GetMaxHealth() * m_staggerDamageFactor; }

    void UpdateStagger(float dt)
    {
        float max = GetMaxHealth() * m_staggerDamageFactor;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - max / 5f * dt);
    }

    internal void Stagger(Vector3 forceDirection)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { m_nview.InvokeRPC("RPC_Stagger", forceDirection); return; }
        RPC_Stagger(0L, forceDirection);
    }

    void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsStaggering() || IsDead()) return;
        m_staggerTimer = 1f;
        if (forceDirection.sqrMagnitude > 0.001f) m_pushForce += new Vector3(forceDirection.x, 0f, forceDirection.z).normalized * 2f;
        OnStagger();
    }

    protected virtual void OnStagger() { }

    public void FreezeFrame(float duration)
    {
        m_freezeTimer = duration;
        if (m_animator != null) m_animator.speed = 0f;
    }

    void UpdateFreezeFrame(float dt)
    {
        if (m_freezeTimer <= 0f) return;
        m_freezeTimer -= dt;
        if (m_freezeTimer <= 0f && m_animator != null && m_animator.speed == 0f) m_animator.speed = 1f;
    }

    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation, transform, 1f, -1, ZDOID.None);
        m_onDeath?.Invoke();
        Character killer = m_lastHit != null ? m_lastHit.GetAttacker() : null;
        if (killer is Player && killer == Player.m_localPlayer && Game.instance != null)
            Game.instance.IncrementPlayerStat(PlayerStatType.EnemyKills);
        if (m_boss && !string.IsNullOrEmpty(m_defeatSetGlobalKey) && Game.instance != null)
            Game.instance.ReportBossKill(m_name, Game.BossNumber(m_defeatSetGlobalKey), killer as Player);
        s_characters.Remove(this);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
