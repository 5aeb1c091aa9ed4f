// Stand-in for the game's skills and status effects (assembly_valheim): skill levels and the
// experience that raises them, what dying does to them, status effects with time to live, icons,
// tooltips and what they add to a skill.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level) + 1f, 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());

        /// <summary>Adds experience; returns whether a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            bool up = false;
            // This loop can gain several levels in one call and carries the leftover experience
            // over. The game's Skill.Raise gains at most one level per call and sets the
            // accumulator back to zero.
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(100f, m_level + 1f);
                up = true;
            }
            return up;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.05f;
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    Player m_player;

    void Awake() => m_player = GetComponent<Player>();

    SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(d => d.m_skill == type);

    Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out var skill)) return skill;
        var def = GetSkillDef(type) ?? new SkillDef { m_skill = type };
        return m_skillData[type] = new Skill(def);
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out var s) ? s.m_level : 0f;

    /// <summary>Experience from play, times the world's skill gain rate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || GetSkillDef(skillType) == null) return;
        var skill = GetSkill(skillType);
        if (skill.Raise(factor * Game.m_skillGainRate))
            m_player?.Message(MessageHud.MessageType.TopLeft, "Skill improved " + skillType + " (" + skill.m_level + ")");
    }

    /// <summary>The raiseskill command: a skill by name (or "all") up or down by a value.</summary>
    public void CheatRaiseSkill(string name, float value, Terminal console)
    {
        foreach (var type in Matching(name, console))
        {
            var skill = GetSkill(type);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            skill.m_accumulator = 0f;
            console.Print("Skill " + type + " = " + skill.m_level);
        }
    }

    /// <summary>The resetskill command: a skill by name (or "all") back to nothing.</summary>
    public void CheatResetSkill(string name, Terminal console)
    {
        foreach (var type in Matching(name, console))
        {
            ResetSkill(type);
            console.Print("Skill " + type + " reset");
        }
    }

    IEnumerable<SkillType> Matching(string name, Terminal console)
    {
        bool all = name.Equals("all", StringComparison.OrdinalIgnoreCase);
        var found = new List<SkillType>();
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type == SkillType.All || (!all && !type.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            if (GetSkillDef(type) != null) found.Add(type);
            else if (all) console.Print("Skill not found " + type);
        }
        if (found.Count == 0 && !all) console.Print("Skill not found " + name);
        return found;
    }

    public void ResetSkill(SkillType type) => m_skillData.Remove(type);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear() => m_skillData.Clear();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    /// <summary>A skill the effect adds levels to, and how many.</summary>
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => Object.Instantiate(this);
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == skill || m_skillLevel == Skills.SkillType.All) level += m_skillLevelModifier;
    }
}

public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se != null ? AddStatusEffect(se, resetTime) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        var have = m_statusEffects.FirstOrDefault(s => s.NameHash() == statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        var copy = statusEffect.Clone();
        copy.name = statusEffect.name;
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        return copy;
    }

    public void RemoveAllStatusEffects() => m_statusEffects.Clear();

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}
