// Stand-in for the game's Skills: a player's skill levels, raised by use, with the level-up call to the player.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103,
        Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        // Adds the step times the factor to the accumulator; a full accumulator is one level.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor * Game.m_skillGainRate;
            float req = GetNextLevelRequirement();
            if (m_accumulator < req) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        float GetNextLevelRequirement() { return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f; }

        public float GetLevelPercentage()
        {
            if (m_level >= 100f) return 0f;
            return Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        }
    }

    const int SaveVersion = 2;

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.05f;
    public bool m_useSkillCap;
    public float m_totalSkillCap = 600f;

    Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    Player m_player;

    public void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
        // When no definitions are set, this stub makes one for every skill type except None and
        // All, with a step of 1 and no icon. The game's Skills takes its definitions as set on the
        // player prefab.
        if (m_skills.Count == 0)
            foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
                if (t != SkillType.None && t != SkillType.All)
                    m_skills.Add(new SkillDef { m_skill = t, m_description = "$skill_" + t.ToString().ToLowerInvariant() + "_description" });
    }

    SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef d in m_skills) if (d.m_skill == type) return d;
        return null;
    }

    Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill s)) return s;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        s = new Skill(def);
        m_skillData[skillType] = s;
        return s;
    }

    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }

    /// <summary>
    /// The stored level is returned as it is, and 0 for a skill never raised. The game's Skills
    /// also lets the player's status effects modify the level, which this stub skips.
    /// </summary>
    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        return m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;
    }

    public float GetSkillFactor(SkillType skillType) { return Mathf.Clamp01(GetSkillLevel(skillType) / 100f); }

    public void GetSkillInfo(SkillType skill, out float level, out float percentNextLevel)
    {
        Skill s = skill != SkillType.None ? GetSkill(skill) : null;
        level = s != null ? s.m_level : 0f;
        percentNextLevel = s != null ? s.GetLevelPercentage() : 0f;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill == null) return;
        float before = skill.m_level;
        if (skill.Raise(factor))
        {
            if (m_player != null) m_player.OnSkillLevelup(skillType, skill.m_level);
            MessageHud.MessageType type = (int)before == 0 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
            if (m_player != null) m_player.Message(type, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
        }
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (!string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase) || t == SkillType.None || t == SkillType.All) continue;
            Skill s = GetSkill(t);
            if (s == null) return;
            s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
            if (m_player != null)
            {
                m_player.OnSkillLevelup(t, s.m_level);
                if (showMessage) m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + t + ": " + (int)s.m_level);
            }
            return;
        }
    }

    public void CheatResetSkill(string name)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) ResetSkill(t);
    }

    public void ResetSkill(SkillType skillType) { m_skillData.Remove(skillType); }

    // Dying costs a share of every skill level.
    public void OnDeath()
    {
        foreach (Skill s in m_skillData.Values)
        {
            s.m_level -= s.m_level * m_DeathLowerFactor;
            s.m_accumulator = 0f;
        }
    }

    public void Clear() { m_skillData.Clear(); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int n = pkg.ReadInt();
        m_skillData.Clear();
        for (int i = 0; i < n; i++)
        {
            SkillType t = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float acc = version >= 2 ? pkg.ReadSingle() : 0f;
            Skill s = GetSkill(t);
            if (s == null) continue;
            s.m_level = level;
            s.m_accumulator = acc;
        }
    }
}
