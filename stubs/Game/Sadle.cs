// Stand-in for the game's Sadle (a mount's saddle): riding requests, the rider's controls, stamina and saddle removal (plain, for building and running the plug-in here).
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public partial class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public float m_maxUseRange = 10f;
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;

    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tambable;
    private MonsterAI m_monsterAI;
    private bool m_haveValidUser;
    private Vector3 m_controlDir;
    private bool m_run;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character.GetComponent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
        m_nview.Register<Vector3, bool>("Controls", RPC_Controls);
    }

    public void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        CalculateHaveValidUser();
        UpdateStamina(Time.fixedDeltaTime);
        if (!m_haveValidUser) return;
        float drain = m_run && m_controlDir.sqrMagnitude > 0.01f ? m_runStaminaDrain * Time.fixedDeltaTime : 0f;
        bool run = m_run && GetStamina() > drain;
        if (drain > 0f && run) SetStamina(GetStamina() - drain);
        m_character.SetMoveDir(m_controlDir);
        m_character.SetRun(run);
    }

    public Character GetCharacter() => m_character;
    public bool IsValid() => this;
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool HaveValidUser() => m_haveValidUser;
    private long GetUser() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    /// <summary>The saved rider (the user id of the rider's character) counts only while that character is near.</summary>
    public void CalculateHaveValidUser()
    {
        m_haveValidUser = false;
        long user = GetUser();
        if (user == 0L) return;
        foreach (ZDO character in ZNet.instance.GetAllCharacterZDOS())
            if (character.m_uid.UserID == user)
            {
                m_haveValidUser = Vector3.Distance(character.GetPosition(), transform.position) < m_maxUseRange;
                return;
            }
    }

    public float GetMaxStamina() => m_maxStamina;
    public float GetStamina() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat("stamina", GetMaxStamina()) : 0f;
    private void SetStamina(float stamina) => m_nview.GetZDO().Set("stamina", stamina);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStamina(float dt)
    {
        float stamina = GetStamina();
        if (stamina >= GetMaxStamina()) return;
        float regen = m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        SetStamina(Mathf.Min(GetMaxStamina(), stamina + regen * dt));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!Player.m_localPlayer || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_maxUseRange)
            return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        return Localization.instance.Localize(m_character.GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove");
    }

    public string GetHoverName() => m_character.GetHoverName();

    /// <summary>Use asks to ride; alternate use asks to take the saddle off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview.IsValid() || !m_character.IsTamed() || !(character is Player player)) return false;
        if (Vector3.Distance(character.transform.position, transform.position) > m_maxUseRange) return false;
        if (alt)
        {
            m_nview.InvokeRPC("RemoveSaddle", character.transform.position);
            return true;
        }
        m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        CalculateHaveValidUser();
        bool granted = GetUser() == playerID || !m_haveValidUser;
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
        if (granted) m_nview.GetZDO().SetOwner(sender);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestRespons(long sender, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        Player.m_localPlayer.StartDoodadControl(this);
        if (m_attachPoint) Player.m_localPlayer.AttachStart(m_attachPoint, m_detachOffset);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        m_controlDir = Vector3.zero;
        m_character.SetMoveDir(Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        CalculateHaveValidUser();
        if (m_nview.IsOwner() && !m_haveValidUser) m_tambable.DropSaddle(userPoint);
    }

    public void OnUseStop(Player player)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetZDOID().UserID);
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        // autoRun and block are dropped here, and only direction and run reach the mount. The
        // game's Sadle uses them to step and hold its speed setting.
        Vector3 dir = Quaternion.LookRotation(lookDir) * moveDir;
        m_nview.InvokeRPC("Controls", dir, run);
    }

    private void RPC_Controls(long sender, Vector3 dir, bool run)
    {
        m_controlDir = dir;
        m_run = run;
    }
}
