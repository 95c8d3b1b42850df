// Stand-in for the game's Tameable: taming by feeding, names, follow/stay commands, petting, saddles and summon limits (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public bool m_commandable;
    public float m_unsummonDistance;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public EffectList m_unSummonEffect = new EffectList();
    public Skills.SkillType m_levelUpOwnerSkill;
    public float m_levelUpFactor = 1f;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;
    public string m_tameText = "$hud_tamelove";
    public bool m_nameBeforeText = true;
    public Func<string> m_tameTextGetter;

    private ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;
    private float m_lastPetTime;
    private float m_tamingTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_character.m_onDeath += OnDeath;
        if (m_monsterAI) m_monsterAI.m_onConsumedItem += OnConsumedItem;
        if (!m_nview.IsValid()) return;
        m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        m_nview.Register<string, string>("SetName", RPC_SetName);
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        m_nview.Register("RPC_UnSummon", RPC_UnSummon);
        if (m_saddle) m_saddle.gameObject.SetActive(HaveSaddle());
        if (m_startsTamed) m_character.SetTamed(true);
    }

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSavedFollowTarget();
        UpdateSummon();
        TamingUpdate(Time.deltaTime);
    }

    /// <summary>A fed, calm wild creature tames over time.</summary>
    private void TamingUpdate(float dt)
    {
        if (m_character.IsTamed() || IsHungry() || m_monsterAI && m_monsterAI.IsAlerted()) return;
        m_tamingTimer += dt;
        if (m_tamingTimer < 3f) return;
        float left = m_nview.GetZDO().GetFloat("TameTimeLeft", m_tamingTime) - m_tamingTimer;
        m_tamingTimer = 0f;
        m_nview.GetZDO().Set("TameTimeLeft", left);
        if (left <= 0f) Tame();
    }

    public void Tame()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player closest = null;
        foreach (Player player in Player.GetAllPlayers())
            if (!closest || Vector3.Distance(player.transform.position, transform.position) < Vector3.Distance(closest.transform.position, transform.position)) closest = player;
        if (closest && Vector3.Distance(closest.transform.position, transform.position) < 30f) closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    public bool IsHungry()
    {
        if (!m_nview.IsValid()) return false;
        DateTime fed = new DateTime(m_nview.GetZDO().GetLong("TameLastFeeding", 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("TameLastFeeding", ZNet.instance.GetTime().Ticks);
    }

    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public string GetHoverName()
    {
        if (!m_character.IsTamed()) return Localization.instance.Localize(m_character.m_name);
        string name = GetText();
        return name.Length > 0 ? name : Localization.instance.Localize(m_character.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        string text = GetHoverName();
        if (m_character.IsTamed())
            return Localization.instance.Localize(text + " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
        int tameness = (int)((1f - Mathf.Clamp01(m_nview.GetZDO().GetFloat("TameTimeLeft", m_tamingTime) / m_tamingTime)) * 100f);
        return Localization.instance.Localize(text + (tameness <= 0 ? " ( $hud_wild, " : " ( $hud_tameness  " + tameness + "%, ") + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )");
    }

    /// <summary>Pets a tamed creature (at most once a second); a commandable one then toggles follow/stay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // The game's alternate use opens a rename prompt; here SetText names the creature.
        if (!m_nview.IsValid() || hold || alt || !m_character.IsTamed()) return false;
        if (Time.time - m_lastPetTime <= 1f) return false;
        m_lastPetTime = Time.time;
        m_petEffect.Create(transform.position, transform.rotation);
        if (m_commandable) Command(user);
        else user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + m_tameText);
        return true;
    }

    public void SetText(string text)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("SetName", text, "");
    }

    private void RPC_SetName(long sender, string name, string authorId)
    {
        if (!m_nview.IsOwner() || !m_character.IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
        m_nview.GetZDO().Set(ZDOVars.s_tamedNameAuthor, authorId);
    }

    public void Command(Humanoid user, bool message = true)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = null;
        foreach (Player candidate in Player.GetAllPlayers())
            if (candidate.GetZDOID() == characterID) player = candidate;
        if (!player || !m_monsterAI) return;
        if (m_monsterAI.GetFollowTarget())
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint(transform.position);
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    /// <summary>Follows again the player whose name the creature saved, once that player is around.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSavedFollowTarget()
    {
        if (!m_monsterAI || m_monsterAI.GetFollowTarget()) return;
        string name = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        if (name.Length == 0) return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.GetPlayerName() != name) continue;
            m_monsterAI.SetFollowTarget(player.gameObject);
            m_monsterAI.ResetPatrolPoint();
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSummon()
    {
        if (m_unsummonDistance <= 0f || !m_monsterAI) return;
        GameObject follow = m_monsterAI.GetFollowTarget();
        if (follow && Vector3.Distance(follow.transform.position, transform.position) > m_unsummonDistance) UnSummon();
    }

    private void UnSummon()
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_UnSummon");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_UnSummon(long sender)
    {
        m_unSummonEffect.Create(transform.position, transform.rotation);
        if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Keeps at most maxInstances summons of this kind following the same player; the oldest go first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnsummonMaxInstances(int maxInstances)
    {
        if (!m_nview.IsValid() || !m_monsterAI) return;
        GameObject follow = m_monsterAI.GetFollowTarget();
        if (!follow) return;
        var same = new List<Tameable>();
        foreach (Character character in Character.GetAllCharacters())
        {
            Tameable other = character.GetComponent<Tameable>();
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (other && ai && ai.GetFollowTarget() == follow && character.m_name == m_character.m_name) same.Add(other);
        }
        same.Sort((a, b) => a.m_nview.GetZDO().GetLong("spawntime", 0L).CompareTo(b.m_nview.GetZDO().GetLong("spawntime", 0L)));
        for (int i = 0; i < same.Count - maxInstances; i++) same[i].UnSummon();
    }

    public bool HaveSaddle() => m_saddle && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
    public bool HaveRider() => m_saddle && m_saddle.HaveValidUser();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview.IsValid() || !m_saddleItem || !m_character.IsTamed() || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveItem(item, 1);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        m_nview.InvokeRPC("SetSaddle", true);
    }

    private void RPC_SetSaddle(long sender, bool enabled)
    {
        if (m_saddle) m_saddle.gameObject.SetActive(enabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        m_nview.InvokeRPC("SetSaddle", false);
        Vector3 away = transform.position - userPoint;
        away.y = 0f;
        SpawnSaddle(away.normalized);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        GameObject saddle = Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        Rigidbody body = saddle.GetComponent<Rigidbody>();
        if (body) body.linearVelocity = Vector3.up + flyDirection * m_dropItemVel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!HaveSaddle() || !m_dropSaddleOnDeath) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        SpawnSaddle(Vector3.zero);
    }
}
