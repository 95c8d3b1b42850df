// Stand-in for the game's Skills: a player's skill levels, raised by use (plain, for building and running the plug-in here).
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105,
        Farming = 106, Crafting = 107, Ride = 110, All = 999
    }

    private Dictionary<SkillType, float> m_levels;
    private Dictionary<SkillType, float> m_accumulators;

    public void Awake()
    {
        m_levels = new Dictionary<SkillType, float>();
        m_accumulators = new Dictionary<SkillType, float>();
    }

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;

    /// <summary>Use adds to the skill's accumulator; a full accumulator gives the next level (up to 100).</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        float level = GetSkillLevel(skill);
        if (skill == SkillType.None || level >= 100f) return;
        float accumulator = (m_accumulators.TryGetValue(skill, out float a) ? a : 0f) + factor;
        float next = Mathf.Pow(Mathf.Floor(level) + 1f, 1.5f) * 0.5f + 0.5f;
        if (accumulator >= next)
        {
            m_levels[skill] = Mathf.Min(Mathf.Floor(level) + 1f, 100f);
            accumulator = 0f;
        }
        m_accumulators[skill] = accumulator;
    }
}
