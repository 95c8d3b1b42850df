// Stand-in for the game's BaseAI: a creature's senses, movement on straight paths, alert state and regeneration (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    private static int m_viewBlockMask;

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_avoidWater = true;
    public bool m_avoidLava = true;
    public bool m_passiveAggresive;

    protected ZNetView m_nview;
    protected Character m_character;
    protected Tameable m_tamable;
    protected List<Vector3> m_path;
    protected Vector3 m_lastFindPathTarget = new Vector3(-999999f, -999999f, -999999f);
    protected float m_lastFindPathTime;
    protected bool m_lastFindPathResult;
    protected float m_randomMoveUpdateTimer;
    protected Vector3 m_randomMoveTarget;
    protected bool m_reachedRandomMoveTarget = true;
    protected float m_regenTimer;
    protected float m_timeSinceHurt = 99999f;
    protected bool m_patrol;
    protected Vector3 m_patrolPoint;
    protected bool m_alerted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        if (m_viewBlockMask == 0) m_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
        m_path = new List<Vector3>();
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        m_character.m_onDamaged += OnDamaged;
        if (m_nview.GetZDO() == null) return;
        m_patrol = m_nview.GetZDO().GetBool(ZDOVars.s_patrol, false);
        m_patrolPoint = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, transform.position);
        if (m_nview.GetZDO().GetLong("spawntime", 0L) == 0L) m_nview.GetZDO().Set("spawntime", ZNet.instance.GetTime().Ticks);
    }

    /// <summary>The AI tick: the game runs it each physics step on the simulating client.</summary>
    public void FixedUpdate()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        UpdateRegeneration(dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer <= 2f) return;
        m_regenTimer = 0f;
        if (m_tamable && m_character.IsTamed() && m_tamable.IsHungry()) return;
        m_character.Heal(m_character.GetMaxHealth() / 100f, false);
    }

    protected virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    public TimeSpan GetTimeSinceSpawned() => ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("spawntime", ZNet.instance.GetTime().Ticks));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (DistanceXZ(point, transform.position) < Mathf.Max(dist, 0.5f) || !FindPath(point) || m_path.Count == 0)
        {
            StopMoving();
            return true;
        }
        if (DistanceXZ(m_path[0], transform.position) < 0.5f)
        {
            if (m_path.Count == 1)
            {
                StopMoving();
                return true;
            }
            m_path.RemoveAt(0);
        }
        MoveTowards(m_path[0] - transform.position, run);
        return false;
    }

    private bool FindPath(Vector3 target)
    {
        if (Time.time - m_lastFindPathTime < 1f && Vector3.Distance(target, m_lastFindPathTarget) < 1f) return m_lastFindPathResult;
        m_lastFindPathTarget = target;
        m_lastFindPathTime = Time.time;
        m_lastFindPathResult = Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType);
        return m_lastFindPathResult;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool AvoidFire(float dt, Character moveToTarget, bool superAfraid)
    {
        if (!m_avoidFire) return false;
        foreach (EffectArea area in EffectArea.GetAllAreas())
        {
            if ((area.m_type & EffectArea.Type.Fire) == 0 || Vector3.Distance(area.transform.position, transform.position) > 3f) continue;
            MoveTowards(transform.position - area.transform.position, true);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt)
    {
        Vector3 centerPoint = m_patrol ? m_patrolPoint : transform.position;
        RandomMovement(dt, centerPoint);
    }

    /// <summary>
    /// In this stub snapToGround is ignored, so the random target always keeps the center point's
    /// height instead of being placed on the ground.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        if (m_randomMoveUpdateTimer <= 0f)
        {
            Vector3 offset = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(m_randomMoveRange * 0.7f, m_randomMoveRange);
            m_randomMoveTarget = centerPoint + offset;
            m_reachedRandomMoveTarget = false;
            m_randomMoveUpdateTimer = UnityEngine.Random.Range(m_randomMoveInterval, m_randomMoveInterval * 1.5f);
        }
        m_randomMoveUpdateTimer -= dt;
        if (m_reachedRandomMoveTarget) StopMoving();
        else if (MoveTo(dt, m_randomMoveTarget, 0f, false)) m_reachedRandomMoveTarget = true;
    }

    public void ResetRandomMovement()
    {
        m_reachedRandomMoveTarget = true;
        m_randomMoveUpdateTimer = UnityEngine.Random.Range(m_randomMoveInterval, m_randomMoveInterval * 1.5f);
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
    }

    protected void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("alert", alert);
    }

    public bool IsAlerted() => m_alerted;
    public bool IsAggravated() => m_nview.IsValid() && m_nview.GetZDO().GetBool("aggravated", false);
    public virtual bool IsSleeping() => false;
    public virtual bool HaveTarget() => false;
    public virtual Character GetTargetCreature() => null;
    public bool HaveRider() => m_tamable && m_tamable.HaveRider();

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Factions decide, except that tamed creatures side with players and each other.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        if (aTamed || bTamed)
            return !(aTamed && bTamed || aTamed && fb == Character.Faction.Players || bTamed && fa == Character.Faction.Players);
        if (fa == fb) return false;
        switch (fa)
        {
            case Character.Faction.AnimalsVeg:
            case Character.Faction.PlayerSpawned:
                return true;
            case Character.Faction.Players:
                return fb != Character.Faction.PlayerSpawned && fb != Character.Faction.Dverger;
            case Character.Faction.ForestMonsters:
            case Character.Faction.MistlandsMonsters:
                return fb != Character.Faction.AnimalsVeg && fb != Character.Faction.Boss;
            case Character.Faction.Undead:
                return fb != Character.Faction.Demon && fb != Character.Faction.Boss;
            case Character.Faction.Demon:
                return fb != Character.Faction.Undead && fb != Character.Faction.Boss;
            case Character.Faction.MountainMonsters:
            case Character.Faction.SeaMonsters:
            case Character.Faction.PlainsMonsters:
                return fb != Character.Faction.Boss;
            case Character.Faction.Boss:
                return fb == Character.Faction.Players;
            default:
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!IsEnemy(character) || character.IsDead() || character.m_aiSkipTarget) continue;
            BaseAI ai = character.GetBaseAI();
            if (ai && ai.IsSleeping() || !CanSenseTarget(character)) continue;
            float distance = Vector3.Distance(character.transform.position, transform.position);
            if (distance < bestDistance)
            {
                best = character;
                bestDistance = distance;
            }
        }
        return best;
    }

    public bool CanSenseTarget(Character target) =>
        CanSenseTarget(transform, m_character.GetEyePoint(), m_hearRange, m_viewRange, m_viewAngle, IsAlerted(), m_mistVision, target, m_passiveAggresive, m_character.IsTamed());

    /// <summary>Heard or seen; a passive-aggressive wild creature notices players only once alerted.</summary>
    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target, bool passiveAggresive, bool isTamed)
    {
        if (passiveAggresive && !isTamed && !alerted && target.IsPlayer()) return false;
        return CanHearTarget(me, hearRange, target) || CanSeeTarget(me, eyePoint, viewRange, viewAngle, alerted, mistVision, target);
    }

    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);
    public static bool CanHearTarget(Transform me, float hearRange, Character target) => Vector3.Distance(target.transform.position, me.position) <= hearRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target) => CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, m_viewAngle, IsAlerted(), m_mistVision, target);

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        Vector3 point = target.GetCenterPoint();
        if (Vector3.Distance(point, eyePoint) > viewRange * target.GetStealthFactor()) return false;
        Vector3 toTarget = point - eyePoint;
        toTarget.y = 0f;
        if (!alerted && Vector3.Angle(me.forward, toTarget) > viewAngle * 0.5f) return false;
        if (!mistVision && ParticleMist.IsMistBlocked(eyePoint, point)) return false;
        return !Physics.Linecast(eyePoint, point, out RaycastHit hit, m_viewBlockMask) || hit.collider == target.GetCollider();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(StaticTarget target)
    {
        Vector3 eye = m_character.GetEyePoint();
        Vector3 point = target.transform.position;
        return Vector3.Distance(point, eye) <= m_viewRange && (!Physics.Linecast(eye, point, out RaycastHit hit, m_viewBlockMask) || hit.collider.GetComponentInParent<StaticTarget>() == target);
    }

    protected static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}
