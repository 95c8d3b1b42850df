// Stand-in for the game's HUD and screens: messages to the player, the HUD, bars, menus, camera and audio (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>Shows messages to the player: each is localized, kept in m_messages, raised through Shown and logged.</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<(MessageType Type, string Text)> m_messages = new List<(MessageType, string)>();
    public static event Action<MessageType, string> Shown;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_messages.Add((type, text));
        Debug.Log("[Message " + type + "] " + text);
        Shown?.Invoke(type, text);
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public GameObject m_pieceSelectionWindow;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    public Image m_gpIcon;

    private string m_hoverText = "";

    private void Awake() => instance = this;

    private void Update()
    {
        if (!Player.m_localPlayer) return;
        UpdateCrosshair(Player.m_localPlayer);
        UpdateGuardianPower(Player.m_localPlayer);
    }

    /// <summary>Shows (logs) the hover text of what the player looks at, when it changes.</summary>
    private void UpdateCrosshair(Player player)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        string text = hoverable != null ? hoverable.GetHoverText() : "";
        if (text == m_hoverText) return;
        m_hoverText = text;
        if (text.Length > 0) Debug.Log("[Hover] " + text);
    }

    /// <summary>Shows the player's guardian power with its cooldown, or hides the panel without one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGuardianPower(Player player)
    {
        player.GetGuardianPowerHUD(out StatusEffect power, out float cooldown);
        m_gpRoot.gameObject.SetActive(power);
        if (!power) return;
        m_gpIcon.sprite = power.m_icon;
        m_gpName.text = Localization.instance.Localize(power.m_name);
        m_gpCooldown.text = cooldown > 0f ? Mathf.CeilToInt(cooldown) + "s" : Localization.instance.Localize("$hud_ready");
    }

    public bool IsVisible() => m_rootObject && m_rootObject.activeInHierarchy;
    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionWindow && instance.m_pieceSelectionWindow.activeInHierarchy;
}

public partial class GuiBar : MonoBehaviour
{
    public float m_width = 100f;
    private float m_value = 1f;
    private float m_maxValue = 1f;
    private Color m_color = Color.white;
    private Color m_originalColor = Color.white;

    /// <summary>
    /// These setters only keep the values in fields and nothing is drawn, unlike the game's bar,
    /// which resizes and recolors its image. ResetColor always restores white here, because
    /// m_originalColor is never set from anything else.
    /// </summary>
    public void SetWidth(float width) => m_width = width;
    public void SetValue(float value) => m_value = value;
    public void SetMaxValue(float value) => m_maxValue = value;
    public void SetColor(Color color) => m_color = color;
    public void ResetColor() => m_color = m_originalColor;
}

public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    /// <summary>The template of one enemy's bar.</summary>
    public GameObject m_baseHud;

    private void Awake() => instance = this;
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public GameObject m_root;

    private void Awake() => instance = this;

    public bool IsVisible() => m_root && m_root.activeInHierarchy;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_root && instance.m_root.activeInHierarchy;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_panel && instance.m_panel.activeInHierarchy;
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_rootPanel && instance.m_rootPanel.activeInHierarchy;
}

public partial class PlayerCustomizaton : MonoBehaviour
{
    /// <summary>The barber's customization window, when one is open.</summary>
    public static PlayerCustomizaton m_barberInstance;

    public static bool IsBarberGuiVisible() => m_barberInstance && m_barberInstance.gameObject.activeInHierarchy;
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;

    private void Awake() => instance = this;

    public static bool InFreeFly() => instance && instance.m_freeFly;
}

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_guiMixer;
    /// <summary>The sound-effect volume, 0 to 1.</summary>
    public float m_sfxVolume = 1f;

    private void Awake() => instance = this;

    public static float GetSFXVolume() => instance ? instance.m_sfxVolume : 1f;
}
