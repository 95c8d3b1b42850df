/*
 * Keeps minimap pins in step with the tracked wolves, cubs, registered mounts and summons.
 * Initialize binds the settings and loads embedded PNG icons. Each Tick decides whether any marker
 * category is active, advances the tracking data and, at most four times per real-time second,
 * reconciles the record list against a ZDOID-keyed pin dictionary by adding, moving, renaming and
 * removing pins. ApplyVisuals then sizes pins and toggles their name labels, both every tick and
 * after the map's own UpdatePins through a Harmony postfix. All state is static and bound to one
 * Minimap instance: a different map, or turning every category off, clears all pins, and Shutdown
 * also destroys the loaded sprites and textures.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TorviTor;

internal static class WolfMapPins
{
    /// <summary>
    /// Reconcile sets this private Minimap flag whenever a pin was added, re-iconed, moved, renamed
    /// or removed, so the map's own pin update picks up the change.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired =
        AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
    /// <summary>
    /// The only pins this class owns, one per tracked ZDOID; ClearPins and Reconcile remove exactly
    /// these from trackedMap.
    /// </summary>
    private static readonly Dictionary<ZDOID, Minimap.PinData> pins = new();
    /// <summary>
    /// Parallel to pins and removed together with them; ApplyVisuals reads it to choose each pin's
    /// scale and name setting.
    /// </summary>
    private static readonly Dictionary<ZDOID, WolfMapTrackingData.MarkerKind> pinKinds = new();
    /// <summary>
    /// Holds only kinds whose PNG loaded; a missing kind makes IconFor return null, so ShouldRender
    /// skips that mount.
    /// </summary>
    private static readonly Dictionary<WolfMapTrackingData.MarkerKind, Sprite> mountIcons = new();
    private static readonly Dictionary<WolfMapTrackingData.MarkerKind, Texture2D> mountTextures = new();
    /// <summary>
    /// Scratch collections reused by every Reconcile call; seen also rejects duplicate ids within
    /// one pass.
    /// </summary>
    private static readonly HashSet<ZDOID> seen = new();
    private static readonly List<ZDOID> removed = new();
    private static readonly List<ZDOID> visibleMountIds = new();
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> iconScale;
    private static ConfigEntry<bool> showNames;
    private static ConfigEntry<bool> showMounts;
    private static ConfigEntry<bool> showMountNames;
    private static ConfigEntry<float> mountIconScale;
    /// <summary>
    /// The Minimap the pins in the dictionary were added to; any other instance triggers ChangeMap
    /// before use.
    /// </summary>
    private static Minimap trackedMap;
    private static Canvas mapCanvas;
    private static Texture2D texture;
    private static Sprite icon;
    private static Texture2D cubTexture;
    private static Sprite cubIcon;
    /// <summary>
    /// Real-time timestamp of the next allowed Reconcile; zero makes the next Tick reconcile at
    /// once.
    /// </summary>
    private static double nextRefresh;

    internal static string Status => $"mapPins={pins.Count}";

    /// <summary>
    /// Writes one log line per authoritative record and a summary that counts records that should
    /// be drawn but have no pin, and pins whose id is absent from the records.
    /// </summary>
    internal static void LogDiagnostics()
    {
        HashSet<ZDOID> loadedHere = new();
        foreach (WolfMapTrackingData.Record local in WolfMapTrackingData.LocalRecords)
            loadedHere.Add(local.Id);

        HashSet<ZDOID> authoritativeIds = new();
        int expectedMissing = 0;
        foreach (WolfMapTrackingData.Record record in WolfMapTrackingData.Records)
        {
            authoritativeIds.Add(record.Id);
            bool expected = ShouldRender(record);
            bool mapped = pins.TryGetValue(record.Id, out Minimap.PinData pin);
            if (!mapped && expected) expectedMissing++;
            string pinPosition = mapped ? pin.m_pos.ToString() : "none";
            // The icon is labelled by reference comparison, so a cub record that fell back to the
            // adult sprite logs as "adult".
            string pinIcon = !mapped || !pin.m_icon
                ? "none"
                : pin.m_icon == cubIcon ? "cub" : pin.m_icon == icon ? "adult" : record.Kind.ToString();
            // Line breaks in names are flattened so each record stays on a single log line.
            string loggedName = record.Name.Replace("\r", " ").Replace("\n", " ");
            WolfPlugin.Log.LogInfo(
                $"TORVITOR_MAP_PIN id={record.Id} name={loggedName} kind={record.Kind} cub={record.IsCub} " +
                $"loadedHere={loadedHere.Contains(record.Id)} expected={expected} mapped={mapped} " +
                $"icon={pinIcon} dataPosition={record.Position} pinPosition={pinPosition}");
        }

        int extraMissing = 0;
        foreach (ZDOID id in pins.Keys)
            if (!authoritativeIds.Contains(id)) extraMissing++;
        WolfPlugin.Log.LogInfo(
            $"TORVITOR_MAP {WolfMapTrackingData.Diagnostics} mapPins={pins.Count} " +
            $"missing={expectedMissing} extra={extraMissing} " +
            $"wolvesVisible={enabled?.Value} mountsVisible={showMounts?.Value} summonsVisible={SummonPresentation.ShowOnMap} hex={MountMapCompatibility.Status}");
    }

    /// <summary>
    /// iconScale must be bound before the LoadIcon calls below, because LoadIcon logs
    /// iconScale.Value; both scales are limited to 0.4–1.5 by the config range.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        enabled = config.Bind("Mapa local", "ShowTamedWolves", true,
            "Mostrar lobos domesticados adultos y crías en el mapa y minimapa, en zonas cargadas por alguien de la partida. Preferencia local de cada jugador.");
        iconScale = config.Bind("Mapa local", "WolfIconScale", 0.8f,
            new ConfigDescription("Tamaño respecto a un icono normal de criatura. 0.8 equivale a un 20% más pequeño.",
                new AcceptableValueRange<float>(0.4f, 1.5f)));
        showNames = config.Bind("Mapa local", "ShowWolfNames", false,
            "Mostrar nombres al acercar el mapa grande. Desactivado muestra solo el nombre del lobo bajo el cursor.");
        showMounts = config.Bind("Mapa local", "ShowRegisteredMounts", true,
            "Mostrar lueys, asksvin y alces vivos con silla y vinculados a un jugador, solo en zonas cargadas por alguien de la partida.");
        mountIconScale = config.Bind("Mapa local", "MountIconScale", 0.8f,
            new ConfigDescription("Tamaño de los iconos de montura respecto al marcador nativo. 0.8 es un 20% menor.",
                new AcceptableValueRange<float>(0.4f, 1.5f)));
        showMountNames = config.Bind("Mapa local", "ShowMountNames", false,
            "Mostrar nombres de monturas al acercar el mapa grande. Desactivado muestra solo el nombre bajo el cursor.");
        LoadIcon("TorviTor.WolfMapIcon.png", "TorviTor tamed wolf", "adult", out texture, out icon);
        LoadIcon("TorviTor.CubMapIcon.png", "TorviTor tamed wolf cub", "cub", out cubTexture, out cubIcon);
        LoadMountIcon(WolfMapTrackingData.MarkerKind.Lox, "TorviTor.LoxMapIcon.png", "TorviTor registered lox");
        LoadMountIcon(WolfMapTrackingData.MarkerKind.Asksvin, "TorviTor.AsksvinMapIcon.png", "TorviTor registered asksvin");
        LoadMountIcon(WolfMapTrackingData.MarkerKind.Moose, "TorviTor.MooseMapIcon.png", "TorviTor registered moose");
    }

    /// <summary>
    /// Stores the texture and sprite only when they loaded; after a failure the kind stays absent
    /// from both dictionaries.
    /// </summary>
    private static void LoadMountIcon(
        WolfMapTrackingData.MarkerKind kind,
        string resource,
        string name)
    {
        LoadIcon(resource, name, kind.ToString(), out Texture2D loadedTexture, out Sprite loadedIcon);
        if (loadedTexture) mountTextures[kind] = loadedTexture;
        if (loadedIcon) mountIcons[kind] = loadedIcon;
    }

    private static bool IsMountKind(WolfMapTrackingData.MarkerKind kind) =>
        kind == WolfMapTrackingData.MarkerKind.Moose ||
        kind == WolfMapTrackingData.MarkerKind.Asksvin ||
        kind == WolfMapTrackingData.MarkerKind.Lox;

    private static bool IsSummonKind(WolfMapTrackingData.MarkerKind kind) =>
        kind is WolfMapTrackingData.MarkerKind.Summon or WolfMapTrackingData.MarkerKind.Spirit;

    /// <summary>
    /// Cubs fall back to the adult sprite when the cub PNG failed. Mount kinds, and any kind not
    /// handled above, return their loaded sprite or null.
    /// </summary>
    private static Sprite IconFor(WolfMapTrackingData.MarkerKind kind)
    {
        if (kind == WolfMapTrackingData.MarkerKind.Spirit)
            return SummonPresentation.SpiritIcon;
        if (kind == WolfMapTrackingData.MarkerKind.Summon)
            return SummonPresentation.Icon;
        if (kind == WolfMapTrackingData.MarkerKind.Cub)
            return cubIcon ? cubIcon : icon;
        if (kind == WolfMapTrackingData.MarkerKind.Wolf) return icon;
        return mountIcons.TryGetValue(kind, out Sprite mountIcon) ? mountIcon : null;
    }

    /// <summary>
    /// Used when a record's name is blank; any kind not listed, including Wolf, gets "Lobo".
    /// </summary>
    private static string DefaultName(WolfMapTrackingData.MarkerKind kind)
    {
        if (kind == WolfMapTrackingData.MarkerKind.Spirit) return "Espíritu";
        if (kind == WolfMapTrackingData.MarkerKind.Summon) return "Esqueleto";
        if (kind == WolfMapTrackingData.MarkerKind.Moose) return "Alce";
        if (kind == WolfMapTrackingData.MarkerKind.Asksvin) return "Asksvin";
        if (kind == WolfMapTrackingData.MarkerKind.Lox) return "Luey";
        return kind == WolfMapTrackingData.MarkerKind.Cub ? "Cría de lobo" : "Lobo";
    }

    /// <summary>
    /// A record is drawn only with the global switch on and a sprite for its kind. Summons and
    /// spirits follow their own settings plus ShowOnMap, mounts follow the mount settings, and
    /// every other kind follows the wolf toggle. The "?.Value == true" checks treat settings that
    /// are not yet bound as off.
    /// </summary>
    internal static bool ShouldRender(WolfMapTrackingData.Record record)
    {
        if (!Settings.Enabled || !IconFor(record.Kind)) return false;
        if (IsSummonKind(record.Kind))
            return (record.Kind == WolfMapTrackingData.MarkerKind.Spirit
                ? SummonSettings.SpiritsActive : SummonSettings.Active) && SummonPresentation.ShowOnMap;
        if (IsMountKind(record.Kind))
            return MountSettings.Enabled && showMounts?.Value == true;
        return enabled?.Value == true;
    }

    /// <summary>
    /// True only when the ZDO decodes to a mount record that this class would actually draw.
    /// </summary>
    internal static bool CoversMount(ZDO data) =>
        WolfMapTrackingData.TryReadRecord(data, out WolfMapTrackingData.Record record) &&
        IsMountKind(record.Kind) && ShouldRender(record);

    /// <summary>
    /// Reads an embedded PNG into a texture and a centred sprite at 100 pixels per unit. On any
    /// failure, partially created objects are destroyed, both outputs are null, and only a warning
    /// is logged.
    /// </summary>
    private static void LoadIcon(
        string resource,
        string name,
        string kind,
        out Texture2D loadedTexture,
        out Sprite loadedIcon)
    {
        loadedTexture = null;
        loadedIcon = null;
        try
        {
            using Stream stream = typeof(WolfMapPins).Assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidDataException("Falta el recurso " + resource);
            using MemoryStream bytes = new();
            stream.CopyTo(bytes);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's real
            // dimensions.
            loadedTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name + " texture" };
            loadedTexture.filterMode = FilterMode.Bilinear;
            loadedTexture.wrapMode = TextureWrapMode.Clamp;
            // The final argument marks the texture non-readable after upload, so its pixels cannot
            // be read back from script.
            if (!ImageConversion.LoadImage(loadedTexture, bytes.ToArray(), true))
                throw new InvalidDataException("Unity no pudo leer el PNG del marcador.");
            loadedIcon = Sprite.Create(loadedTexture,
                new Rect(0f, 0f, loadedTexture.width, loadedTexture.height), new Vector2(0.5f, 0.5f), 100f);
            loadedIcon.name = name;
            WolfPlugin.Log.LogInfo($"TORVITOR_MAP_ICON size={loadedTexture.width}x{loadedTexture.height} scale={iconScale.Value} kind={kind}");
        }
        catch (Exception ex)
        {
            if (loadedIcon) UnityEngine.Object.Destroy(loadedIcon);
            if (loadedTexture) UnityEngine.Object.Destroy(loadedTexture);
            loadedIcon = null;
            loadedTexture = null;
            WolfPlugin.Log.LogWarning($"No se pudo cargar el icono de mapa ({kind}). " + ex.Message);
        }
    }

    /// <summary>
    /// Active means at least one category is both enabled and has a sprite to draw with; for
    /// example, wolves enabled but no adult icon loaded counts as inactive for wolves.
    /// </summary>
    internal static void Tick()
    {
        bool active = Settings.Enabled &&
            (enabled?.Value == true && icon ||
             MountSettings.Enabled && showMounts?.Value == true && mountIcons.Count > 0 ||
             SummonSettings.AnyActive && SummonPresentation.ShowOnMap &&
             (SummonPresentation.Icon || SummonPresentation.SpiritIcon));
        // The tracking data is ticked even when inactive, with the flag telling it so.
        WolfMapTrackingData.Tick(active);
        Minimap map = Minimap.instance;
        if (!active || !Player.m_localPlayer || !map)
        {
            // No player, no map or nothing to show removes every owned pin and resets the refresh
            // timer.
            ClearPins();
            return;
        }
        if (trackedMap != map) ChangeMap(map);
        double now = Time.realtimeSinceStartupAsDouble;
        if (now >= nextRefresh)
        {
            // Throttles Reconcile to one call per 0.25 s of real time; a Tick at 10.10 s
            // reconciles, and the next one runs at or after 10.35 s.
            nextRefresh = now + 0.25;
            Reconcile(map, WolfMapTrackingData.Records);
        }
        // Visuals run on every tick, so hover labels react between reconciles.
        ApplyVisuals(map);
    }

    /// <summary>
    /// Brings the pin set in line with the given records. It can be called directly with any record
    /// sequence and switches maps first when needed.
    /// </summary>
    internal static void Reconcile(Minimap map, IEnumerable<WolfMapTrackingData.Record> records)
    {
        if (!map) return;
        if (trackedMap != map) ChangeMap(map);

        seen.Clear();
        visibleMountIds.Clear();
        bool changedSet = false;
        foreach (WolfMapTrackingData.Record record in records)
        {
            if (!ShouldRender(record)) continue;
            // Invalid ids and non-finite positions are skipped. When an id repeats, only its first
            // record is used.
            if (record.Id.IsNone() || !WolfState.IsFinite(record.Position) || !seen.Add(record.Id)) continue;

            string name = string.IsNullOrWhiteSpace(record.Name) ? DefaultName(record.Kind) : record.Name;
            if (!pins.TryGetValue(record.Id, out Minimap.PinData pin))
            {
                // New pins use PinType.None and are neither saved nor checked; their icon is
                // assigned just below.
                pin = map.AddPin(record.Position, Minimap.PinType.None, name, false, false);
                pins.Add(record.Id, pin);
                changedSet = true;
            }
            pinKinds[record.Id] = record.Kind;
            if (IsMountKind(record.Kind)) visibleMountIds.Add(record.Id);
            Sprite pinIcon = IconFor(record.Kind);
            if (pin.m_icon != pinIcon)
            {
                pin.m_icon = pinIcon;
                changedSet = true;
            }
            if (pin.m_pos != record.Position)
            {
                pin.m_pos = record.Position;
                changedSet = true;
            }
            if (pin.m_name != name)
            {
                pin.m_name = name;
                // An existing label was created with the old name, so its text is updated here as
                // well.
                if (pin.m_NamePinData?.PinNameText) pin.m_NamePinData.PinNameText.text = name;
                changedSet = true;
            }
        }

        // Ids are collected first and removed afterwards, because removing from a Dictionary while
        // enumerating it throws.
        removed.Clear();
        foreach (KeyValuePair<ZDOID, Minimap.PinData> pair in pins)
            if (!seen.Contains(pair.Key)) removed.Add(pair.Key);
        foreach (ZDOID id in removed)
        {
            map.RemovePin(pins[id]);
            pins.Remove(id);
            pinKinds.Remove(id);
            changedSet = true;
        }

        // Passes on the ids of the mount pins drawn in this pass.
        MountMapCompatibility.SetEligible(visibleMountIds);
        if (changedSet) PinUpdateRequired(map) = true;
    }

    /// <summary>
    /// Runs in two passes over the pins. The first resizes each pin and finds the hovered pin whose
    /// centre is nearest the pointer by squared screen distance. The second shows or hides labels,
    /// so exactly one hovered label is chosen before any label is enabled.
    /// </summary>
    internal static void ApplyVisuals(Minimap map)
    {
        if (!map || trackedMap != map || iconScale == null) return;
        bool largeMapOpen = map.m_mode == Minimap.MapMode.Large;
        Vector2 pointer = Input.mousePosition;
        // RectTransformUtility expects a null camera for screen-space overlay canvases.
        Camera labelCamera = mapCanvas && mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? mapCanvas.worldCamera : null;
        Minimap.PinData hovered = null;
        float hoveredDistance = float.PositiveInfinity;
        foreach (KeyValuePair<ZDOID, Minimap.PinData> item in pins)
        {
            Minimap.PinData pin = item.Value;
            bool isMount = pinKinds.TryGetValue(item.Key, out WolfMapTrackingData.MarkerKind pinKind) &&
                IsMountKind(pinKind);
            float scale = IsSummonKind(pinKind) ? SummonPresentation.Scale
                : isMount ? mountIconScale.Value : iconScale.Value;
            // Non-finite scales fall back to 0.8, then the clamp limits the result, so a scale of
            // 2.0 becomes 1.5 times the map's pin size.
            if (float.IsNaN(scale) || float.IsInfinity(scale)) scale = 0.8f;
            float baseSize = (largeMapOpen ? map.m_pinSizeLarge : map.m_pinSizeSmall)
                * Mathf.Clamp(scale, 0.4f, 1.5f);
            // Names are always shown only on the large map, with the category's setting on and the
            // zoom value below m_showNamesZoom.
            bool showsName = largeMapOpen && (IsSummonKind(pinKind)
                ? SummonPresentation.ShowNames : isMount ? showMountNames.Value : showNames.Value) &&
                map.LargeZoom < map.m_showNamesZoom;
            if (pin.m_uiElement)
            {
                RectTransform root = pin.m_uiElement;
                float size = pin.m_doubleSize ? baseSize * 2f : baseSize;
                if (!Mathf.Approximately(root.rect.width, size))
                    root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                if (!Mathf.Approximately(root.rect.height, size))
                    root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
                if (pin.m_iconElement)
                {
                    // A pin without a sprite falls back to the adult wolf icon.
                    Sprite iconSprite = pin.m_icon ? pin.m_icon : icon;
                    if (pin.m_iconElement.sprite != iconSprite) pin.m_iconElement.sprite = iconSprite;
                    // Turning off raycasts keeps these icons from intercepting pointer input on
                    // the map.
                    pin.m_iconElement.raycastTarget = false;
                }
                // The nearest-pointer search runs only when names are not already shown for every
                // pin of this kind.
                if (largeMapOpen && !showsName && root.gameObject.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(root, pointer, labelCamera))
                {
                    Vector2 screenCenter = RectTransformUtility.WorldToScreenPoint(labelCamera,
                        root.TransformPoint(root.rect.center));
                    float distance = (pointer - screenCenter).sqrMagnitude;
                    if (distance < hoveredDistance)
                    {
                        hovered = pin;
                        hoveredDistance = distance;
                    }
                }
            }
        }
        foreach (KeyValuePair<ZDOID, Minimap.PinData> item in pins)
        {
            Minimap.PinData pin = item.Value;
            bool isMount = pinKinds.TryGetValue(item.Key, out WolfMapTrackingData.MarkerKind pinKind) &&
                IsMountKind(pinKind);
            bool showsName = largeMapOpen && (IsSummonKind(pinKind)
                ? SummonPresentation.ShowNames : isMount ? showMountNames.Value : showNames.Value) &&
                map.LargeZoom < map.m_showNamesZoom;
            Minimap.PinNameData nameData = pin.m_NamePinData;
            if (nameData?.PinNameGameObject)
            {
                // A label is active only on the large map, for a visible pin that either shows
                // names or is the hovered one.
                bool activeName = largeMapOpen && pin.m_uiElement && pin.m_uiElement.gameObject.activeInHierarchy &&
                    (showsName || pin == hovered);
                if (nameData.PinNameGameObject.activeSelf != activeName)
                    nameData.PinNameGameObject.SetActive(activeName);
                if (nameData.PinNameText)
                {
                    // Rich text is disabled so names appear literally, and the label ignores
                    // raycasts.
                    nameData.PinNameText.richText = false;
                    nameData.PinNameText.raycastTarget = false;
                }
            }
        }
    }

    /// <summary>
    /// Reapplies sizes, sprites and label states after each run of the map's own pin update.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    private static class UpdateMapPins
    {
        private static void Postfix(Minimap __instance) => ApplyVisuals(__instance);
    }

    [HarmonyPatch(typeof(Minimap), "DelayActivation")]
    private static class DelayMapPinName
    {
        /// <summary>
        /// When the map schedules a delayed activation for one of this class's labels, a
        /// replacement coroutine is returned and the original is skipped; any other object goes
        /// through unchanged.
        /// </summary>
        private static bool Prefix(Minimap __instance, GameObject go, float delay, ref IEnumerator __result)
        {
            if (!go || trackedMap != __instance) return true;
            foreach (Minimap.PinData pin in pins.Values)
            {
                if (pin.m_NamePinData?.PinNameGameObject != go) continue;
                __result = DelayWolfLabel(__instance, go, delay);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Hides the label, waits the same delay, then lets ApplyVisuals decide visibility instead of
    /// activating the label outright.
    /// </summary>
    private static IEnumerator DelayWolfLabel(Minimap map, GameObject label, float delay)
    {
        label.SetActive(false);
        yield return new WaitForSeconds(delay);
        if (label && map && trackedMap == map) ApplyVisuals(map);
    }

    /// <summary>
    /// ClearPins removes the pins from the old map and resets trackedMap before the new map is
    /// adopted.
    /// </summary>
    private static void ChangeMap(Minimap map)
    {
        ClearPins();
        trackedMap = map;
        // The canvas comes from the large map's root and is null when that root is missing.
        mapCanvas = map.m_largeRoot ? map.m_largeRoot.GetComponentInParent<Canvas>() : null;
    }

    /// <summary>
    /// Also clears the mount eligibility state and resets nextRefresh so the next active Tick
    /// reconciles immediately.
    /// </summary>
    private static void ClearPins()
    {
        if (trackedMap)
        {
            foreach (Minimap.PinData pin in pins.Values)
                trackedMap.RemovePin(pin);
        }
        pins.Clear();
        pinKinds.Clear();
        visibleMountIds.Clear();
        MountMapCompatibility.Clear();
        seen.Clear();
        removed.Clear();
        trackedMap = null;
        mapCanvas = null;
        nextRefresh = 0d;
    }

    /// <summary>
    /// Pins are cleared before the sprites they reference are destroyed.
    /// </summary>
    internal static void Shutdown()
    {
        ClearPins();
        WolfMapTrackingData.Reset();
        if (icon) UnityEngine.Object.Destroy(icon);
        if (texture) UnityEngine.Object.Destroy(texture);
        if (cubIcon) UnityEngine.Object.Destroy(cubIcon);
        if (cubTexture) UnityEngine.Object.Destroy(cubTexture);
        icon = null;
        texture = null;
        cubIcon = null;
        cubTexture = null;
        foreach (Sprite sprite in mountIcons.Values)
            if (sprite) UnityEngine.Object.Destroy(sprite);
        foreach (Texture2D iconTexture in mountTextures.Values)
            if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
        mountIcons.Clear();
        mountTextures.Clear();
    }
}
