// Stand-in for the game's Minimap: the pins on the map and the map's mode and zoom (plain, for building and running the plug-in here).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3
    }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public bool m_doubleSize;
        public Sprite m_icon;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    /// <summary>A pin's name label.</summary>
    public partial class PinNameData
    {
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public float m_showNamesZoom = 0.5f;
    public GameObject m_largeRoot;
    public float m_largeZoom = 0.1f;
    private float m_smallZoom = 0.01f;
    /// <summary>The pins on the map, in the order they were added.</summary>
    public List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;

    public float LargeZoom => m_largeZoom;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        UpdatePins();
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    /// <summary>Gives every pin its marker (icon, size by map mode) and, on the large map zoomed in, its name label.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        bool large = m_mode == MapMode.Large;
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_uiElement)
            {
                GameObject marker = new GameObject("pin", typeof(RectTransform), typeof(Image));
                marker.transform.SetParent(transform, false);
                pin.m_uiElement = marker.GetComponent<RectTransform>();
                pin.m_iconElement = marker.GetComponent<Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            // The marker sits at the pin's place on the map: its world x and z from the map's centre, magnified by the zoom.
            pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z) / (large ? m_largeZoom : m_smallZoom);
            float size = (large ? m_pinSizeLarge : m_pinSizeSmall) * (pin.m_doubleSize ? 2f : 1f);
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            bool named = large && m_largeZoom < m_showNamesZoom && !string.IsNullOrEmpty(pin.m_name);
            if (named && pin.m_NamePinData == null)
            {
                GameObject label = new GameObject("name", typeof(RectTransform), typeof(TextMeshProUGUI));
                label.transform.SetParent(pin.m_uiElement, false);
                label.SetActive(false);
                pin.m_NamePinData = new PinNameData { PinNameGameObject = label, PinNameText = label.GetComponent<TMP_Text>() };
                pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name);
                StartCoroutine(DelayActivation(label, 0.5f));
            }
            else if (!named && pin.m_NamePinData != null) pin.m_NamePinData.PinNameGameObject.SetActive(false);
        }
    }

    /// <summary>Shows go after delay seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DelayActivation(GameObject go, float delay)
    {
        yield return new WaitForSeconds(delay);
        go.SetActive(true);
    }
}
