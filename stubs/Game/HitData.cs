// Stand-in for the game's HitData: one hit's damage by type, resistances, armor and attacker (plain, for building and running the plug-in here).
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>The game's armor rule: armor below half the damage subtracts; more armor scales damage down quadratically.</summary>
        public static float ApplyArmor(float damage, float ac)
        {
            float result = Mathf.Clamp01(damage / (ac * 4f)) * damage;
            return ac < damage / 2f ? damage - ac : result;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>The hit on the wire, as the game sends it in RPC_Damage.</summary>
    public void Serialize(ZPackage pkg)
    {
        // The packet holds the eleven damage values, then push force, point, direction,
        // status-effect hash, skill and attacker, in that order, and Deserialize reads them back
        // in the same order. The game's HitData also carries and sends more fields, such as tool
        // tier, blockable and dodgeable, so packets written here do not match the game's.
        foreach (float value in new[] { m_damage.m_damage, m_damage.m_blunt, m_damage.m_slash, m_damage.m_pierce, m_damage.m_chop, m_damage.m_pickaxe,
                     m_damage.m_fire, m_damage.m_frost, m_damage.m_lightning, m_damage.m_poison, m_damage.m_spirit, m_pushForce })
            pkg.Write(value);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
        pkg.Write((int)m_skill);
        pkg.Write(m_attacker);
    }

    public static HitData Deserialize(ZPackage pkg) => new HitData
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(),
            m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(),
            m_spirit = pkg.ReadSingle()
        },
        m_pushForce = pkg.ReadSingle(),
        m_point = pkg.ReadVector3(),
        m_dir = pkg.ReadVector3(),
        m_statusEffectHash = pkg.ReadInt(),
        m_skill = (Skills.SkillType)pkg.ReadInt(),
        m_attacker = pkg.ReadZDOID()
    };

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    /// <summary>Scales the armor-able damage types together by how much armor leaves of their sum.</summary>
    public void ApplyArmor(float ac)
    {
        if (ac <= 0f) return;
        float total = m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_spirit;
        if (total <= 0f) return;
        float factor = DamageTypes.ApplyArmor(total, ac) / total;
        m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor; m_damage.m_fire *= factor;
        m_damage.m_frost *= factor; m_damage.m_lightning *= factor; m_damage.m_spirit *= factor;
    }

    /// <summary>Multiplies each damage type by its modifier; reports the modifier of the largest damage type.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref largest, ref significantModifier);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref largest, ref significantModifier);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref largest, ref significantModifier);
        Apply(ref m_damage.m_chop, modifiers.m_chop, ref largest, ref significantModifier);
        Apply(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref largest, ref significantModifier);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref largest, ref significantModifier);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref largest, ref significantModifier);
        Apply(ref m_damage.m_lightning, modifiers.m_lightning, ref largest, ref significantModifier);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref largest, ref significantModifier);
        Apply(ref m_damage.m_spirit, modifiers.m_spirit, ref largest, ref significantModifier);
    }

    private static void Apply(ref float damage, DamageModifier modifier, ref float largest, ref DamageModifier significant)
    {
        if (damage > largest)
        {
            largest = damage;
            significant = modifier;
        }
        switch (modifier)
        {
            case DamageModifier.Resistant: damage *= 0.5f; break;
            case DamageModifier.VeryResistant: damage *= 0.25f; break;
            case DamageModifier.SlightlyResistant: damage *= 0.75f; break;
            case DamageModifier.Weak: damage *= 1.5f; break;
            case DamageModifier.VeryWeak: damage *= 2f; break;
            case DamageModifier.SlightlyWeak: damage *= 1.25f; break;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: damage = 0f; break;
        }
    }
}
