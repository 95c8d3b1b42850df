// Stand-in for the game's Attack: a weapon's melee swing and its projectile launch (plain, for building and running the plug-in here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 firstPoint;
        public float distance;
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public bool m_hitThroughWalls;
    public float m_damageMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public float m_attackEitr;
    public float m_attackHealthPercentage;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Refuses (false) an attack whose eitr the attacker lacks; else takes its eitr and its share of current health,
    /// then swings or launches at once: the game does this on the animation's hit frame.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr))
        {
            character.Message(MessageHud.MessageType.Center, "$hud_eitrrequired");
            return false;
        }
        character.UseEitr(m_attackEitr);
        if (m_attackHealthPercentage > 0f) character.SetHealth(character.GetHealth() * (1f - m_attackHealthPercentage / 100f));
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
        return true;
    }

    /// <summary>Hits every destructible in the arc in front of the attacker (unless a wall is between; a creature's swing only its enemies), with the weapon's damage and its status-effect chance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.transform.forward;
        var hits = new List<HitPoint>();
        foreach (Collider collider in Physics.OverlapSphere(origin, m_attackRange + 0.5f))
        {
            GameObject go = collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject;
            if (go == m_character.gameObject || go.GetComponent<IDestructible>() == null) continue;
            if (!m_character.IsPlayer() && go.TryGetComponent(out Character target) && !BaseAI.IsEnemy(m_character, target)) continue;
            Vector3 point = collider.ClosestPoint(origin);
            Vector3 flat = point - origin;
            flat.y = 0f;
            if (flat.magnitude > m_attackRange || flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f) continue;
            if (!m_hitThroughWalls && Physics.Linecast(origin, point, out RaycastHit block, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")) && block.collider != collider) continue;
            AddHitPoint(hits, go, collider, point, flat.magnitude, false);
        }
        foreach (HitPoint hitPoint in hits)
        {
            var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = hitPoint.firstPoint, m_dir = forward, m_pushForce = m_weapon.m_shared.m_attackForce, m_skill = m_weapon.m_shared.m_skillType };
            hit.m_damage.Modify(m_damageMultiplier);
            hit.SetAttacker(m_character);
            if (m_weapon.m_shared.m_attackStatusEffect != null && (m_weapon.m_shared.m_attackStatusEffectChance == 1f || Random.Range(0f, 1f) < m_weapon.m_shared.m_attackStatusEffectChance))
                hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect.NameHash();
            hitPoint.go.GetComponent<IDestructible>().Damage(hit);
        }
        if (hits.Count > 0) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        foreach (HitPoint existing in list)
            if (existing.go == go) return;
        list.Add(new HitPoint { go = go, collider = collider, firstPoint = point, distance = distance });
    }

    /// <summary>Launches the attack's projectile (an arrow, or a staff's spawn ability or area effect) from the attacker, set up with its owner and weapon.</summary>
    private void ProjectileAttackTriggered()
    {
        Vector3 position = m_character.transform.position + Vector3.up * m_attackHeight;
        GameObject projectile = Object.Instantiate(m_attackProjectile, position, m_character.transform.rotation);
        var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_pushForce = m_weapon.m_shared.m_attackForce, m_skill = m_weapon.m_shared.m_skillType };
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        projectile.GetComponent<IProjectile>()?.Setup(m_character, m_character.transform.forward * m_projectileVel, -1f, hit, m_weapon, null);
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}
