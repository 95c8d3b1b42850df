// Stand-in for the game's Player: identity, skills, controls, hover and interaction, riding, teleport and emotes (plain, for building and running the plug-in here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxInteractDistance = 5f;
    public Dictionary<string, string> m_customData;

    private int m_interactMask;
    private Skills m_skills;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private float m_teleportTimer;

    public Player() => m_faction = Faction.Players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
            if (player.GetPlayerID() == playerID) return player;
        return null;
    }

    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set("playerName", name);
    }

    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "";
    public override string GetHoverName() => GetPlayerName();
    public long GetOwner() => m_nview.GetZDO().GetOwner();

    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.GetBiome(transform.position.x, transform.position.z);

    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    /// <summary>Shows a message to this player, on the message HUD.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) MessageHud.instance.ShowMessage(type, msg, amount);
    }

    private float m_eitr;
    private float m_maxEitr;

    public float GetEitr() => m_eitr;
    /// <summary>The most eitr the player can hold, as the foods eaten give it.</summary>
    public void SetMaxEitr(float eitr)
    {
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }
    public void AddEitr(float eitr) => m_eitr = Mathf.Clamp(m_eitr + eitr, 0f, m_maxEitr);
    public override bool HaveEitr(float amount) => m_eitr >= amount;
    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);

    /// <summary>
    /// Here death only sets the dead flag, stores it on the ZDO and raises m_onDeath. The game's
    /// Player also leaves a tombstone holding its inventory and starts the respawn.
    /// </summary>
    public override void OnDeath()
    {
        m_dead = true;
        m_nview.GetZDO().Set("dead", true);
        m_onDeath?.Invoke();
    }

    /// <summary>The local player's input for this frame; a ridden doodad takes the movement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, transform.forward, run, autoRun, blockHold);
            if (jump) StopDoodadControl();
            return;
        }
        // Only movement, run and the two attack flags act here. Block, crouch, dodge, autoRun, the
        // hold flags and jump outside a doodad are ignored, unlike the game's Player, which
        // blocks, crouches, dodges, auto-runs and jumps on them.
        m_moveDir = transform.rotation * movedir;
        m_run = run;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateTeleport(Time.deltaTime);
        UpdateHover();
        UpdateEmote();
        if (this == m_localPlayer) UpdateHotbar();
        if (this == m_localPlayer && m_hovering && ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_attached && m_attachPoint) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    /// <summary>What the player looks at: the first thing the ray along their view from the eye hits, within reach for interaction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        if (!Physics.Raycast(GetEyePoint(), GetLookDir(), out RaycastHit hit, 50f, m_interactMask)) return;
        m_hoveringCreature = hit.collider.GetComponentInParent<Character>();
        if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxInteractDistance) return;
        Component target = hit.collider.GetComponentInParent<Hoverable>() as Component;
        if (target) m_hovering = target.gameObject;
    }

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;

    public void StopDoodadControl()
    {
        if (m_doodadController != null && m_doodadController.IsValid()) m_doodadController.OnUseStop(this);
        m_doodadController = null;
        AttachStop();
    }

    public IDoodadController GetDoodadController() => m_doodadController;
    public override bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;

    public void AttachStart(Transform attachPoint, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
    }

    public void AttachStop()
    {
        if (m_attached && m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
    }

    public override bool IsAttached() => m_attached;
    public override bool IsAttachedToShip() => m_attached && m_attachPoint && m_attachPoint.GetComponentInParent<Ship>();
    public bool CanMove() => !m_attached && !m_teleporting && !IsDead() && !InEmote();
    /// <summary>
    /// InDodge, IsDrawingBow, InCutscene and InPlaceMode always give false in this stub. The game's
    /// Player reports its actual dodge, bow-draw, cutscene and build-mode state.
    /// </summary>
    public bool InDodge() => false;
    public bool IsDrawingBow() => false;
    public bool InCutscene() => false;
    public bool InPlaceMode() => false;

    /// <summary>Starts a teleport; UpdateTeleport moves the player there after a short delay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is ignored here, and the move always comes after a fixed two seconds.
        // The game waits for the far area to load on a distant teleport.
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportTimer = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        m_teleporting = false;
    }

    public override bool IsTeleporting() => m_teleporting;

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (!CanMove() || InAttack()) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
        zdo.Set(ZDOVars.s_emote, emote);
        zdo.Set("emote_oneshot", oneshot);
        return true;
    }

    public bool InEmote() => m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_emote, "") != "";

    private void StopEmote()
    {
        if (InEmote()) m_nview.GetZDO().Set(ZDOVars.s_emote, "");
    }

    /// <summary>An emote (one-shot ones too) lasts until the player moves or attacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEmote()
    {
        if (InEmote() && (m_moveDir.sqrMagnitude > 0.01f || InAttack())) StopEmote();
    }
}
