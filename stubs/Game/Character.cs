// Stand-in for the game's Character: a creature's body, health, taming, faction and damage (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public bool m_tolerateFire;
    public bool m_aiSkipTarget;
    public bool m_aiCannotTargetOthers;
    public bool m_useAltStatusEffectScaling;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected Animator m_animator;
    protected BaseAI m_baseAI;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected Vector3 m_currentVel;
    protected Vector3 m_pushForce;
    protected float m_maxAirAltitude;
    protected Vector3 m_lastGroundPoint;
    protected Vector3 m_lastGroundNormal = Vector3.up;
    protected Collider m_lastGroundCollider;
    protected bool m_groundContact;
    protected bool m_dead;
    protected float m_lastAttackTime = -1000f;
    protected Attack m_currentAttack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        if (!m_eye) m_eye = transform.Find("EyePos");
        // Prefab templates (no ZDO) are not part of the world.
        if (m_nview.GetZDO() == null) return;
        s_characters.Add(this);
        m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) => RPC_Damage(sender, HitData.Deserialize(pkg)));
        if (!IsPlayer() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) == 0f) SetupMaxHealth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateMotion(Time.fixedDeltaTime);
        if (GetHealth() <= 0f && !IsDead()) OnDeath();
    }

    /// <summary>Walks the body along its move direction on the ground plane and records what it stands on.</summary>
    protected void UpdateMotion(float dt)
    {
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        float speed = m_run ? m_runSpeed : m_speed;
        if (InWater() && !IsOnGround()) speed = m_swimSpeed;
        m_currentVel = dir * speed;
        transform.position += m_currentVel * dt;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);
        m_groundContact = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.6f, GroundMask());
        if (m_groundContact)
        {
            m_lastGroundCollider = hit.collider;
            m_lastGroundPoint = hit.point;
            m_lastGroundNormal = hit.normal;
        }
    }

    private static int GroundMask() => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    public static List<Character> GetAllCharacters() => s_characters;
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public CapsuleCollider GetCollider() => m_collider;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview.IsValid() && m_nview.IsOwner();
    public int GetLevel() => m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 1) : 1;

    public void SetLevel(int level)
    {
        if (!m_nview.IsValid() || level < 1) return;
        m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
    }

    public virtual string GetHoverName()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable ? tameable.GetHoverName() : Localization.instance.Localize(m_name);
    }

    /// <summary>A creature with a Tameable shows that one's text (tameness, or the tamed one's commands).</summary>
    public virtual string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable ? tameable.GetHoverText() : GetHoverName();
    }

    public float GetRadius() => m_collider ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider ? Mathf.Max(m_collider.height, m_collider.radius * 2f) : 2f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : GetCenterPoint();
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * GetHeight();
    public Vector3 GetVelocity() => m_currentVel;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void StopMovement() { m_moveDir = Vector3.zero; m_currentVel = Vector3.zero; }
    public bool IsOnGround() => m_groundContact;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public float GetStealthFactor() => 1f;

    public bool InWater() => Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water) > transform.position.y;
    public bool IsSwimming() => m_canSwim && Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water) - transform.position.y > m_swimDepth;
    public bool InLava() => ZoneSystem.instance.IsLava(transform.position, false);
    public bool AboveOrInLava() => InLava();

    public Ship GetStandingOnShip() => m_groundContact && m_lastGroundCollider ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;
    public virtual bool IsAttachedToShip() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsRiding() => false;
    public virtual bool HaveRider() => m_baseAI && m_baseAI.HaveRider();
    public virtual bool IsTeleporting() => false;
    public virtual bool InAttack() => m_currentAttack != null && Time.time - m_lastAttackTime < 1f;
    public virtual bool IsStaggering() => false;
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;

    public virtual bool IsDead() => m_dead;

    /// <summary>Only players have a HUD to show messages on (Player overrides).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0) { }

    /// <summary>Only players have eitr (Player overrides); others pay no eitr.</summary>
    public virtual bool HaveEitr(float amount) => true;
    public virtual void UseEitr(float eitr) { }

    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTamed(bool tamed)
    {
        if (!m_nview.IsValid() || IsTamed() == tamed) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();

    public void SetHealth(float health)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public float GetMaxHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase()) : GetMaxHealthBase();
    public float GetMaxHealthBase() => m_health;

    public void SetMaxHealth(float health)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupMaxHealth() => SetMaxHealth(GetMaxHealthBase() * GetLevel());

    /// <summary>
    /// In this stub showText is ignored, so no heal number is shown.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || !m_nview.IsOwner()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetBodyArmor() => 0f;

    protected virtual void DamageArmorDurability(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!m_nview.IsValid()) return;
        var pkg = new ZPackage();
        hit.Serialize(pkg);
        m_nview.InvokeRPC("RPC_Damage", pkg);
    }

    /// <summary>The owner's damage step: resistances, then armor (the body's for players, the world level's for others), then health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead()) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier significantModifier);
        if (IsPlayer())
        {
            hit.ApplyArmor(GetBodyArmor());
            DamageArmorDurability(hit);
        }
        else if (Game.m_worldLevel > 0)
        {
            hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
        }
        // A hit that resistances and armor fully absorbed does nothing further.
        if (hit.GetTotalDamage() <= 0f) return;
        ApplyDamage(hit, true, true, significantModifier);
    }

    /// <summary>
    /// In this stub showDamageText, triggerEffects and mod are ignored, so a hit shows no damage
    /// text and plays no hit effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (GetHealth() <= 0f && !IsDead()) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (!IsTamed()) return;
        Tameable tameable = GetComponent<Tameable>();
        if (!tameable || tameable.m_levelUpOwnerSkill == Skills.SkillType.None || !m_baseAI) return;
        GameObject follow = m_baseAI is MonsterAI monster ? monster.GetFollowTarget() : null;
        if (follow && follow.TryGetComponent(out Player player)) player.RaiseSkill(tameable.m_levelUpOwnerSkill, value * tameable.m_levelUpFactor);
    }
}
