// Stand-in for the game's MonsterAI and AnimalAI: hunting, following, eating and fleeing on top of BaseAI (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_maxChaseDistance;
    public bool m_fleeInLava = true;
    public bool m_attackPlayerObjects = true;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;

    private Character m_targetCreature;
    /// <summary>
    /// m_targetStatic is only ever cleared in this stub and never set, so HaveTarget and
    /// GetStaticTarget depend on the creature target alone. The game's MonsterAI can also pick
    /// static targets, such as player buildings.
    /// </summary>
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private float m_timeSinceSensedTargetCreature;
    private float m_updateTargetTimer;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private GameObject m_follow;
    /// <summary>
    /// Nothing sets m_sleeping here, so IsSleeping always gives false. In the game, a monster can
    /// sleep until something wakes it.
    /// </summary>
    private bool m_sleeping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        // Unity gives every instance its own copy of the prefab's list; the stand-in's Instantiate shares it.
        m_consumeItems = new List<ItemDrop>(m_consumeItems);
    }

    /// <summary>Picks a target, eats when hungry, then chases and attacks, follows its leader or wanders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        // A ridden mount goes where its rider steers it (Sadle).
        if (HaveRider()) return true;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (UpdateConsumeItem(humanoid, dt)) return true;
        if (AvoidFire(dt, m_targetCreature, false)) return true;
        if (m_targetCreature && humanoid)
        {
            if (canHearTarget || canSeeTarget)
            {
                m_lastKnownTargetPos = m_targetCreature.transform.position;
                m_beenAtLastPos = false;
            }
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position) - m_targetCreature.GetRadius();
            if (distance > range)
            {
                if (!m_beenAtLastPos && MoveTo(dt, m_lastKnownTargetPos, 0f, IsAlerted())) m_beenAtLastPos = true;
            }
            else
            {
                StopMoving();
                transform.rotation = Quaternion.LookRotation(FlatDirection(m_targetCreature.transform.position));
                DoAttack(m_targetCreature, false);
            }
            return true;
        }
        if (m_follow)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f && !m_character.InAttack())
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy)
            {
                m_targetCreature = enemy;
                m_targetStatic = null;
            }
        }
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature && m_maxChaseDistance > 0f && Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_maxChaseDistance) m_targetCreature = null;
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature)
        {
            canHearTarget = CanHearTarget(m_targetCreature);
            canSeeTarget = CanSeeTarget(m_targetCreature);
            if (canHearTarget || canSeeTarget)
            {
                m_timeSinceSensedTargetCreature = 0f;
                SetAlerted(true);
            }
        }
        m_timeSinceSensedTargetCreature += dt;
        if (m_timeSinceSensedTargetCreature > 30f) m_targetCreature = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_tamable && !m_tamable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (!m_consumeTarget) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            // As in the game, the eater hears of the meal while the item is still its target.
            if (m_consumeTarget.RemoveOne()) m_onConsumedItem?.Invoke(m_consumeTarget);
            m_consumeTarget = null;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDistance = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, maxRange, LayerMask.GetMask("item")))
        {
            ItemDrop item = collider.GetComponentInParent<ItemDrop>();
            if (!item || !item.GetComponent<ZNetView>().IsValid() || !CanConsume(item.m_itemData)) continue;
            float distance = Vector3.Distance(item.transform.position, transform.position);
            if (distance < bestDistance)
            {
                best = item;
                bestDistance = distance;
            }
        }
        return best;
    }

    protected bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop food in m_consumeItems)
            if (food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        return humanoid && humanoid.StartAttack(target, false);
    }

    public void Alert()
    {
        if (m_nview.IsValid() && !IsAlerted()) SetAlerted(true);
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    public override Character GetTargetCreature() => m_targetCreature;
    public override bool HaveTarget() => m_targetCreature || m_targetStatic;
    public override bool IsSleeping() => m_sleeping;

    private Vector3 FlatDirection(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        return dir.sqrMagnitude > 0.0001f ? dir : transform.forward;
    }
}

public partial class AnimalAI : BaseAI
{
    private Character m_target;
    private float m_updateTargetTimer;

    /// <summary>Runs from the nearest enemy it senses, otherwise wanders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy)
            {
                m_target = enemy;
                SetAlerted(true);
            }
        }
        if (m_target && (m_target.IsDead() || Vector3.Distance(m_target.transform.position, transform.position) > m_viewRange)) m_target = null;
        if (m_target)
        {
            MoveTowards(transform.position - m_target.transform.position, true);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    public override Character GetTargetCreature() => m_target;
}
