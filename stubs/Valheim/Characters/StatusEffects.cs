// Stand-in for the game's status effects: SEMan (a character's active effects), StatusEffect, SE_Stats, SE_Rested, and EffectList (visual/sound effects, a no-op here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    Character m_character;
    ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        if (nameHash == 0 || ObjectDB.instance == null) return null;
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) { return se != null && RemoveStatusEffect(se.NameHash(), quiet); }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects) se.Stop();
        m_statusEffects.Clear();
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.RemoveAt(i); }
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier);
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier);
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed);
    }

    /// <summary>
    /// ModifyJump leaves the jump unchanged in this stub, unlike the game's SEMan, which passes it
    /// to each active effect in turn.
    /// </summary>
    public void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public float m_ttl;
    public float m_cooldown;   // a guardian power's wait before it can be used again
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;

    public int NameHash() { return name.GetStableHashCode(); }

    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (!string.IsNullOrEmpty(m_startMessage) && character != null) character.Message(MessageHud.MessageType.TopLeft, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    public virtual void Stop() { }

    public void ResetTime() { m_time = 0f; }

    public float GetDuration() { return m_time; }

    public float GetRemaningTime() { return m_ttl - m_time; }

    public virtual string GetIconText() { return m_ttl > 0f ? GetTimeString(m_ttl - m_time) : ""; }

    public virtual string GetTooltipString() { return m_tooltip; }

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int total = Mathf.CeilToInt(time);
        int m = total / 60, s = total % 60;
        if (m > 0 || alwaysShowMinutes) return m + ":" + s.ToString("00") + (sufix ? "m" : "");
        return s + (sufix ? "s" : "");
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }

    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }

    public virtual void ModifyEitrRegen(ref float eitrRegen) { }

    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }

    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_jumpStaminaUseModifier;
    public float m_addMaxCarryWeight;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;

    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }

    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }

    public override void ModifyEitrRegen(ref float eitrRegen) { eitrRegen *= m_eitrRegenMultiplier; }

    public override void ModifySpeed(float baseSpeed, ref float speed) { speed += baseSpeed * m_speedModifier; }

    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { staminaUse += baseStaminaUse * m_jumpStaminaUseModifier; }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.All || (m_modifyAttackSkill != Skills.SkillType.None && m_modifyAttackSkill == skill))
            hitData.m_damage.Modify(m_damageModifier);
    }
}

// Rested: lasts longer the more comfort around the player; regenerates faster.
public partial class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (character != null) m_ttl = m_baseTTL + m_TTLPerComfortLevel * Mathf.Max(0, CalculateComfortLevel(character as Player) - 1);
    }

    public static int CalculateComfortLevel(Player player)
    {
        if (player == null) return 1;
        return CalculateComfortLevel(player.InShelter(), player.transform.position);
    }

    // One for being rested, one for shelter, plus the best comfort of each comfort group among pieces within 10 m.
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1 + (inShelter ? 1 : 0);
        var best = new Dictionary<Piece.ComfortGroup, int>();
        int ungrouped = 0;
        foreach (Piece p in Piece.s_allPieces)
        {
            if (p == null || p.m_comfort <= 0 || Vector3.Distance(p.transform.position, position) > 10f) continue;
            if (p.m_comfortGroup == Piece.ComfortGroup.None) { ungrouped += p.m_comfort; continue; }
            best.TryGetValue(p.m_comfortGroup, out int have);
            if (p.m_comfort > have) best[p.m_comfortGroup] = p.m_comfort;
        }
        foreach (int v in best.Values) comfort += v;
        return comfort + ungrouped;
    }
}

// Visual and sound effects: nothing is drawn or played here, so creating one makes no objects.
[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() { return m_effectPrefabs != null && m_effectPrefabs.Length > 0; }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerZdo = default)
    {
        // Always returns an empty array, whatever prefabs the list holds, unlike the game's
        // EffectList, which spawns each enabled prefab and returns the new objects.
        return new GameObject[0];
    }
}
