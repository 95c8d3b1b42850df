/*
 * Shows a countdown for the staff's cooldown in three places: over staff icons in the inventory
 * grid, over staff icons in the hotkey bar, and in a separate panel stacked above the guardian
 * power display. Harmony postfixes on the game's UI update methods do the work, and each one runs
 * at most every 0.25 seconds of unscaled time. Each grid or bar gets its own Slots object. A
 * refreshed pass starts a new frame, marks every label it sets as seen, and hides the rest in
 * Finish. The power panel is built the first time it is needed by copying the layout of the
 * guardian power icon, name and cooldown, and Reset tears everything down so it is rebuilt.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorviTor;

internal static class TrollCooldownHud
{
    /// <summary>
    /// Reusable buffer that GetWorldCorners fills with four points on each IncludeHeight call, so
    /// no array is allocated per measurement.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// Reads the grid's private element list, which InventoryTimer indexes by row-major slot
    /// position.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    /// <summary>
    /// The hotkey bar's element type is nested and private, so these fields are read through
    /// reflection with GetValue rather than typed access.
    /// </summary>
    private static readonly System.Reflection.FieldInfo HotElements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
    private static readonly System.Reflection.FieldInfo HotIcon = AccessTools.Field(AccessTools.Inner(typeof(HotkeyBar), "ElementData"), "m_icon");
    private static readonly System.Reflection.FieldInfo HotText = AccessTools.Field(AccessTools.Inner(typeof(HotkeyBar), "ElementData"), "m_amount");
    /// <summary>
    /// Holds one Slots per grid or bar component, with weak keys. This is not readonly because
    /// Reset swaps in an empty table, which forces every label to be recreated.
    /// </summary>
    private static ConditionalWeakTable<Component, Slots> views = new ConditionalWeakTable<Component, Slots>();
    private static RectTransform panel;
    private static Image staffIcon;
    private static TMP_Text name;
    private static TMP_Text timer;
    /// <summary>
    /// Unscaled time before which PowerTimer skips its work. It is a single static value shared by
    /// every Hud.
    /// </summary>
    private static float nextHud;
    /// <summary>
    /// Together with previousLanguage, this caches what is already shown so the panel text is only
    /// rewritten when it changes.
    /// </summary>
    private static int previousSeconds;
    private static string previousLanguage;
    /// <summary>
    /// Every countdown label made by Slots.Set, kept so Reset can destroy them. The power panel's
    /// labels are not listed here because they are destroyed along with the panel.
    /// </summary>
    private static readonly List<TMP_Text> created = new List<TMP_Text>();

    /// <summary>
    /// Unpadded minutes and two-digit seconds, for example 125 gives "2:05" and 59 gives "0:59".
    /// </summary>
    private static string Format(int seconds) =>
        $"{seconds / 60}:{seconds % 60:00}";

    /// <summary>
    /// Widens the range from bottom to top so it covers all four corners of rect, measured on the y
    /// axis of source's local space. Callers start with positive and negative infinity, so the
    /// first call sets both ends.
    /// </summary>
    private static void IncludeHeight(
        RectTransform rect,
        RectTransform source,
        ref float bottom,
        ref float top)
    {
        rect.GetWorldCorners(corners);
        for (int i = 0; i < corners.Length; i++)
        {
            float y = source.InverseTransformPoint(corners[i]).y;
            bottom = Mathf.Min(bottom, y);
            top = Mathf.Max(top, y);
        }
    }

    /// <summary>
    /// Builds a text object that copies the sample's font, material, size, colour, alignment and
    /// style, then lays it over the sample's spot inside the panel.
    /// </summary>
    private static TMP_Text PowerLabel(TMP_Text sample, RectTransform source)
    {
        TMP_Text label = new GameObject(
                sample.name,
                typeof(RectTransform),
                typeof(TextMeshProUGUI))
            .GetComponent<TMP_Text>();
        label.font = sample.font;
        label.fontSharedMaterial = sample.fontSharedMaterial;
        label.fontSize = sample.fontSize;
        label.color = sample.color;
        label.alignment = sample.alignment;
        label.fontStyle = sample.fontStyle;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        Place(label.rectTransform, sample.rectTransform, source);
        return label;
    }

    /// <summary>
    /// Parents target to panel, so panel must already exist. The anchor is set to the point
    /// matching source's pivot, because the panel copies source's pivot and size, which makes
    /// source's local origin line up with the anchor. Scale is the ratio of lossy scales, for
    /// example 0.8 over 1.6 gives 0.5, and a zero source axis falls back to 1 to avoid dividing by
    /// zero.
    /// </summary>
    private static void Place(
        RectTransform target,
        RectTransform original,
        RectTransform source)
    {
        target.SetParent(panel, false);
        target.anchorMin = target.anchorMax = source.pivot;
        target.pivot = original.pivot;
        target.sizeDelta = original.rect.size;
        target.anchoredPosition =
            source.InverseTransformPoint(original.position);

        Vector3 own = original.lossyScale;
        Vector3 parent = source.lossyScale;
        target.localScale = new Vector3(
            parent.x == 0f ? 1f : own.x / parent.x,
            parent.y == 0f ? 1f : own.y / parent.y,
            1f);
    }

    /// <summary>
    /// Destroying the panel also removes its icon and both power labels, and clearing the
    /// references makes PowerTimer build them again. The new table drops all Slots, so the next
    /// grid or bar pass creates fresh labels.
    /// </summary>
    internal static void Reset()
    {
        if (panel)
            UnityEngine.Object.Destroy(panel.gameObject);
        panel = null;
        name = null;
        timer = null;
        staffIcon = null;
        nextHud = 0f;
        foreach (TMP_Text label in created)
            if (label)
                UnityEngine.Object.Destroy(label.gameObject);
        created.Clear();
        views = new ConditionalWeakTable<Component, Slots>();
    }

    /// <summary>
    /// One countdown label per icon. Seen is the Slots.Frame of the last Set call. Seconds starts
    /// at 0, and because Set is only ever called with a positive value, the first call always
    /// writes the text.
    /// </summary>
    private sealed class Slot
    {
        internal TMP_Text Label;
        internal uint Seen;
        internal int Seconds;
    }

    /// <summary>
    /// Countdown labels for one grid or bar, together with its own throttle time and pass counter.
    /// </summary>
    private sealed class Slots
    {
        internal readonly Dictionary<Image, Slot> Labels =
            new Dictionary<Image, Slot>();

        internal float Next;
        internal uint Frame;

        /// <summary>
        /// Returns true at most once every 0.25 seconds and moves Frame forward, so any slot not
        /// set again in this pass is hidden by Finish. When it returns false the callers exit
        /// early, leaving the labels exactly as they were.
        /// </summary>
        internal bool Refresh()
        {
            if (Time.unscaledTime < Next)
                return false;
            Next = Time.unscaledTime + 0.25f;
            Frame++;
            return true;
        }

        internal void Set(Image icon, TMP_Text sample, int seconds)
        {
            if (!icon || !sample)
                return;
            if (!Labels.TryGetValue(icon, out Slot slot))
            {
                // Before adding a new icon, keys whose Image has been destroyed are removed. They
                // are gathered first because the dictionary cannot change while its keys are being
                // enumerated, and the list is only allocated once a dead key is found.
                if (Labels.Count > 0)
                {
                    List<Image> dead = null;
                    foreach (Image key in Labels.Keys)
                        if (!key)
                            (dead ?? (dead = new List<Image>())).Add(key);
                    if (dead != null)
                        foreach (Image key in dead)
                            Labels.Remove(key);
                }

                TMP_Text label = new GameObject(
                        "SagaTrollstavCooldown",
                        typeof(RectTransform),
                        typeof(TextMeshProUGUI))
                    .GetComponent<TMP_Text>();
                // Stretches the label across the whole icon with zero offsets, so the centred text
                // sits over the icon.
                label.rectTransform.SetParent(icon.rectTransform, false);
                label.rectTransform.anchorMin = Vector2.zero;
                label.rectTransform.anchorMax = Vector2.one;
                label.rectTransform.offsetMin = Vector2.zero;
                label.rectTransform.offsetMax = Vector2.zero;
                label.font = sample.font;
                label.fontSharedMaterial = sample.fontSharedMaterial;
                label.color = new Color(1f, 0.88f, 0.52f);
                label.alignment = TextAlignmentOptions.Center;
                label.fontSize = sample.fontSize;
                // Auto-sizing runs from 9 up to the larger of 12 and the sample's size, so a
                // sample of 16 caps the text at 16 and a sample of 10 caps it at 12.
                label.enableAutoSizing = true;
                label.fontSizeMin = 9f;
                label.fontSizeMax = Mathf.Max(12f, sample.fontSize);
                label.raycastTarget = false;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                // Destroyed labels are pruned first so the list does not keep growing with dead
                // entries.
                created.RemoveAll(text => !text);
                created.Add(label);
                Labels.Add(icon, slot = new Slot { Label = label });
            }

            slot.Seen = Frame;
            // Turns the label back on if an earlier Finish hid it.
            if (!slot.Label.gameObject.activeSelf)
                slot.Label.gameObject.SetActive(true);
            // Text is only rebuilt when the value has changed.
            if (slot.Seconds != seconds)
            {
                slot.Seconds = seconds;
                slot.Label.text = Format(seconds);
            }
        }

        /// <summary>
        /// Hides each label whose slot was not set since the last Refresh, for example after a
        /// staff was moved or its cooldown ended. Destroyed labels are skipped.
        /// </summary>
        internal void Finish()
        {
            foreach (Slot slot in Labels.Values)
                if (slot.Seen != Frame && slot.Label &&
                    slot.Label.gameObject.activeSelf)
                    slot.Label.gameObject.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    private static class InventoryTimer
    {
        private static void Postfix(InventoryGrid __instance)
        {
            Slots view = views.GetValue(__instance, key => new Slots());
            if (!view.Refresh())
                return;
            Inventory inventory = __instance.GetInventory();
            // When the feature is off or the grid has no inventory, nothing is set, so the Finish
            // call below hides all of this grid's labels.
            if (TrollSettings.Active && inventory != null)
            {
                List<InventoryElement> elements = GridElements(__instance);
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!TrollSummons.IsStaff(item))
                        continue;
                    int remaining = TrollStaffCooldown.Remaining(item.m_customData);
                    // Row-major slot index, for example with a width of 8 the position (3,2) gives
                    // 3 + 2 × 8 = 19. The bounds check protects against positions outside the
                    // element list.
                    int index = item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x;
                    if (remaining > 0 && index >= 0 && index < elements.Count)
                    {
                        InventoryElement element = elements[index];
                        view.Set(element.m_icon, element.m_amount, remaining);
                    }
                }
            }
            view.Finish();
        }
    }

    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    private static class HotbarTimer
    {
        private static void Postfix(HotkeyBar __instance, Player player)
        {
            Slots view = views.GetValue(__instance, key => new Slots());
            if (!view.Refresh())
                return;
            // Cast to IList because the element type is private. If the field is not a list,
            // nothing is set and Finish hides the labels.
            if (TrollSettings.Active && player)
                if (HotElements.GetValue(__instance) is System.Collections.IList elements)
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    {
                        // Only row 0 of the inventory maps onto the hotkey bar, where the element
                        // index is the x position.
                        int index = item.m_gridPos.x;
                        if (item.m_gridPos.y != 0 || index < 0 ||
                            index >= elements.Count || !TrollSummons.IsStaff(item))
                            continue;
                        int remaining = TrollStaffCooldown.Remaining(item.m_customData);
                        if (remaining <= 0)
                            continue;
                        object element = elements[index];
                        view.Set(
                            HotIcon.GetValue(element) as Image,
                            HotText.GetValue(element) as TMP_Text,
                            remaining);
                    }
            view.Finish();
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
    private static class PowerTimer
    {
        private static void Postfix(Hud __instance, Player player)
        {
            if (Time.unscaledTime < nextHud)
                return;
            nextHud = Time.unscaledTime + 0.25f;
            // Seconds becomes 0 when there is no player, the player is dead, the feature is off or
            // the HUD option is off, and this hides the panel.
            int seconds = player && !player.IsDead() &&
                TrollSettings.Active && TrollSettings.ShowCooldownHud
                    ? TrollStaffCooldown.Remaining(player.m_customData)
                    : 0;
            if (seconds <= 0)
            {
                if (panel && panel.gameObject.activeSelf)
                    panel.gameObject.SetActive(false);
                return;
            }

            RectTransform source = __instance.m_gpRoot;
            // The throttle time has already moved forward, so if any guardian power object is
            // missing the panel stays as it is until the next try.
            if (!source || !__instance.m_gpName || !__instance.m_gpCooldown ||
                !__instance.m_gpIcon)
                return;

            // Built once, and only when the staff's item prefab can be found for its icon.
            // Otherwise the build is retried on the next pass. The panel is made a sibling of the
            // power root so it can copy that root's layout values.
            if (!panel)
            {
                GameObject staff = ObjectDB.instance
                    ? ObjectDB.instance.GetItemPrefab("StaffRedTroll")
                    : null;
                if (!staff)
                    return;
                panel = new GameObject(
                        "SagaTrollstavPowerTimer",
                        typeof(RectTransform))
                    .GetComponent<RectTransform>();
                panel.SetParent(source.parent, false);
                staffIcon = new GameObject(
                        "Icon",
                        typeof(RectTransform),
                        typeof(Image))
                    .GetComponent<Image>();
                Place(staffIcon.rectTransform, __instance.m_gpIcon.rectTransform, source);
                staffIcon.preserveAspect = true;
                staffIcon.raycastTarget = false;
                name = PowerLabel(__instance.m_gpName, source);
                timer = PowerLabel(__instance.m_gpCooldown, source);
                staffIcon.sprite = staff.GetComponent<ItemDrop>().m_itemData.GetIcon();
                // Setting -1 and null forces both texts below to be written on the first pass.
                previousSeconds = -1;
                previousLanguage = null;
            }

            // Layout is copied again on every pass so the panel keeps following any changes to
            // source.
            panel.anchorMin = source.anchorMin;
            panel.anchorMax = source.anchorMax;
            panel.pivot = source.pivot;
            panel.localScale = source.localScale;
            panel.sizeDelta = source.sizeDelta;

            // The panel is raised by the full vertical extent of the icon, name and cooldown,
            // scaled by source's y scale, plus 4. For example, with bottom at -30, top at 50 and a
            // scale of 1, it moves up 84.
            float bottom = float.PositiveInfinity;
            float top = float.NegativeInfinity;
            IncludeHeight(__instance.m_gpIcon.rectTransform, source, ref bottom, ref top);
            IncludeHeight(__instance.m_gpName.rectTransform, source, ref bottom, ref top);
            IncludeHeight(__instance.m_gpCooldown.rectTransform, source, ref bottom, ref top);
            panel.anchoredPosition = source.anchoredPosition +
                Vector2.up * ((top - bottom) * source.localScale.y + 4f);
            if (!panel.gameObject.activeSelf)
                panel.gameObject.SetActive(true);

            string language = Localization.instance?.GetSelectedLanguage();
            // The name is relocalized when the language changes or the text is empty. The literal
            // is used when there is no Localization instance or when Localize returns null.
            if (language != previousLanguage || string.IsNullOrEmpty(name.text))
            {
                name.text = Localization.instance?.Localize("$item_staffredtroll") ?? "Trollstav";
                previousLanguage = language;
            }
            if (seconds != previousSeconds)
            {
                timer.text = Format(seconds);
                previousSeconds = seconds;
            }
        }
    }
}
