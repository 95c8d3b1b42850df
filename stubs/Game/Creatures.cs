// Stand-in for the game's smaller creature and combat types: status effects, projectiles, visible equipment, player input and hover/damage interfaces (plain, for building and running the plug-in here).
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public partial class StatusEffect : Object
{
    public string m_name = "";
    public Sprite m_icon;

    public int NameHash() => name.GetStableHashCode();
}

public partial class Projectile : MonoBehaviour
{
}

public partial class VisEquipment : MonoBehaviour
{
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
}

/// <summary>Reads the local player's buttons each physics step and hands them to Player.SetControls.</summary>
public partial class PlayerController : MonoBehaviour
{
    private static float m_inputDelay;
    private Player m_character;

    public static bool HasInputDelay => m_inputDelay > 0f;
    public static void SetTakeInputDelay(float delayInSeconds) => m_inputDelay = delayInSeconds;

    public void Awake() => m_character = GetComponent<Player>();

    public void FixedUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        if (HasInputDelay)
        {
            m_inputDelay -= Time.fixedDeltaTime;
            return;
        }
        Vector3 move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
        bool attack = ZInput.GetButton("Attack"), secondary = ZInput.GetButton("SecondaryAttack");
        m_character.SetControls(move, attack, attack, secondary, secondary, false, false, ZInput.GetButton("Jump"), false, ZInput.GetButton("Run"), false);
    }

    private static float Axis(string positive, string negative) => (ZInput.GetButton(positive) ? 1f : 0f) - (ZInput.GetButton(negative) ? 1f : 0f);
}

/// <summary>A volume of mist; sight through it is blocked for creatures without mist vision.</summary>
public partial class ParticleMist : MonoBehaviour
{
    private static readonly List<ParticleMist> s_mists = new List<ParticleMist>();
    public float m_radius = 10f;

    public void Awake() => s_mists.Add(this);
    public void OnDestroy() => s_mists.Remove(this);

    /// <summary>Whether the line between the points passes through a mist volume.</summary>
    public static bool IsMistBlocked(Vector3 start, Vector3 end)
    {
        foreach (ParticleMist mist in s_mists)
        {
            Vector3 line = end - start;
            float t = line.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(mist.transform.position - start, line) / line.sqrMagnitude) : 0f;
            if (Vector3.Distance(start + line * t, mist.transform.position) < mist.m_radius) return true;
        }
        return false;
    }
}
