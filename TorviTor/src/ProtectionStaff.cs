/*
 * Two Harmony patches on Aoe share one ZDO float under RadiusKey. The Setup postfix runs when the
 * owning player casts the staff: it derives a radius from Blood Magic, applies it, and stores it
 * on the ZDO if this peer owns the object. The Initiate prefix reads that float back before each
 * pulse and reapplies it. Initialize must bind the config entries before either patch runs,
 * because both read them.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TorviTor {
  // Scale the protection staff's AoE from Blood Magic and store the result on
  // its ZDO so that later Initiate() calls reuse the same radius.
  internal static class ProtectionStaff {
    private static BepInEx.Configuration.ConfigEntry<bool> enabled;
    private static BepInEx.Configuration.ConfigEntry<float> maximum;

    internal static void Initialize(BepInEx.Configuration.ConfigFile config) {
      // Builds admin-only ConfigurationManager attributes in the same category, with the given
      // display name and sort order.
      ConfigurationManagerAttributes Rule(string label, int order) => new() {
        Category = "Invocaciones",
        DispName = label,
        Order = order,
        IsAdminOnly = true
      };
      enabled = config.Bind("Invocaciones", "ScaleProtectionStaffRange", true,
          new BepInEx.Configuration.ConfigDescription(
              "El Báculo de protección alcanza 6 m a Magia de sangre 0. Al desactivar la mejora se usa el radio del juego.",
              tags: Rule("Escalar el alcance del Báculo de protección", 837)));
      maximum = config.Bind("Invocaciones", "ProtectionStaffRangeAt100", 12f,
          new BepInEx.Configuration.ConfigDescription(
              "Radio de aplicación del escudo a Magia de sangre 100. Crece linealmente desde 6 m.",
              new BepInEx.Configuration.AcceptableValueRange<float>(6f, 30f),
              Rule("Alcance de protección a Magia de sangre 100 (m)", 836)));
    }

    /// <summary>
    /// GetStableHashCode yields the same key on every peer, so a radius written by the caster can
    /// be read by any client.
    /// </summary>
    private static readonly int RadiusKey =
        "sagacompanions.protection.radius".GetStableHashCode();

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    private static class Cast {
      private static void Postfix(Aoe __instance, Character owner,
          ItemDrop.ItemData item) {
        // Only the owning player's StaffShield cast that spawns the staff_shield_aoe prefab is
        // scaled, and only while every enabling setting is on.
        if (owner is not Player player || !player.IsOwner()
            || item?.m_dropPrefab == null
            || item.m_dropPrefab.name != "StaffShield"
            || !enabled.Value || !Settings.Enabled
            || !WolfBlessingProgress.ConfigurationReady
            || WolfState.PrefabName(__instance.gameObject) != "staff_shield_aoe")
          return;
        float blood = player.GetSkillLevel(Skills.SkillType.BloodMagic);
        // A NaN or infinite skill level would produce a meaningless radius, so the game's radius
        // is kept instead.
        if (float.IsNaN(blood) || float.IsInfinity(blood)) return;
        // Blood Magic 50 with a maximum of 12 gives Lerp(6, 12, 0.5) = 9 m; levels above 100 are
        // clamped to the maximum.
        float radius = Mathf.Lerp(6f, maximum.Value, Mathf.Clamp01(blood / 100f));
        __instance.m_radius = radius;
        ZNetView view = __instance.GetComponent<ZNetView>();
        // Only the ZDO owner writes, so other peers leave the stored radius untouched.
        if (view && view.IsValid() && view.IsOwner())
          view.GetZDO().Set(RadiusKey, radius);
        WolfPlugin.Log.LogInfo(FormattableString.Invariant(
            $"SAGACOMPANIONS_PROTECTION bloodMagic={blood:0.##} radius={radius:0.##}m"));
      }
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Initiate))]
    private static class Pulse {
      private static void Prefix(Aoe __instance) {
        // Only friendly-hitting shield AoEs that have a valid network view are adjusted.
        if (!__instance.m_hitFriendly
            || WolfState.PrefabName(__instance.gameObject) != "staff_shield_aoe"
            || !__instance.TryGetComponent(out ZNetView view) || !view.IsValid())
          return;
        float radius = view.GetZDO().GetFloat(RadiusKey);
        // The bounds match the config range, so a missing value (0 from GetFloat) or an
        // out-of-range value leaves the prefab radius unchanged.
        if (radius >= 6f && radius <= 30f) __instance.m_radius = radius;
      }
    }
  }
}
