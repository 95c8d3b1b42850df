/*
 * Tracks per-staff cooldowns and overrides the eitr and health costs of the StaffRedTroll attack.
 * Each staff gets a persistent 32-hex GUID in its custom data, and its deadline is stored there as
 * ticks that Remember only ever moves later. Times are DateTime ticks, taken from the synced AI
 * clock when its network is ready and from UTC otherwise. ApplyCosts caches the shared Attack from
 * the current ObjectDB along with its native costs before writing the configured ones.
 * RestoreCosts writes the native costs back when the database changes or the feature is inactive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor {
internal static class TrollStaffCooldown {
  private const string StaffKey = "sagacompanions.trollstav.id";
  private const string DeadlineKey = "sagacompanions.trollstav.cooldownUTC";
  private static ObjectDB database;
  private static Attack nativeAttack;
  private static float originalEitr, originalHealth;

  /// <summary>
  /// Converts clock seconds into ticks since the Unix epoch so both branches share DateTime.Ticks
  /// units.
  /// </summary>
  internal static long Now => WolfAiClockNetwork.Ready ? DateTime.UnixEpoch.Ticks +
    (long)(WolfAiClock.Now*TimeSpan.TicksPerSecond) : DateTime.UtcNow.Ticks;
  internal static string Identity(ItemDrop.ItemData item) {
    // A missing or malformed id is replaced and written back, so a staff keeps the same id from
    // then on.
    if (!item.m_customData.TryGetValue(StaffKey, out string id) || !Guid.TryParseExact(id, "N", out _))
      item.m_customData[StaffKey] = id = Guid.NewGuid().ToString("N");
    return id;
  }
  /// <summary>
  /// Rounds up to whole seconds and clamps at int.MaxValue; e.g. 15,000,001 ticks left gives 2, and
  /// a past deadline gives 0.
  /// </summary>
  internal static int Seconds(long until, long now) => until > now ?
    (int)Math.Min(int.MaxValue, Math.Ceiling((until-now)/(double)TimeSpan.TicksPerSecond)) : 0;
  internal static int Remaining(Dictionary<string, string> data) {
    // NumberStyles.None rejects signs and whitespace, so unparsable or missing text reads as no
    // cooldown.
    long until; return data != null && data.TryGetValue(DeadlineKey, out string text) &&
      long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out until) ?
      Seconds(until, Now) : 0;
  }
  internal static void Remember(Dictionary<string, string> data, long until) {
    // Past deadlines are not stored, and an existing later deadline wins, so a shorter cooldown
    // cannot cut an active one.
    if (until<=Now || data == null) return;
    if (data.TryGetValue(DeadlineKey, out string text) && long.TryParse(text, NumberStyles.None,
      CultureInfo.InvariantCulture, out long old) && old>=until) return;
    data[DeadlineKey] = until.ToString(CultureInfo.InvariantCulture);
  }

  internal static void ApplyCosts() {
    // A new ObjectDB instance or an inactive feature first restores the cached attack so the old
    // database's attack gets its native costs back.
    if (database != ObjectDB.instance || !TrollSettings.Active) {
      RestoreCosts();
      if (!TrollSettings.Active) return;
    }
    if (!ObjectDB.instance) return;
    if (nativeAttack == null) {
      database = ObjectDB.instance;
      GameObject prefab = database.GetItemPrefab("StaffRedTroll");
      nativeAttack = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
      if (nativeAttack == null) return;
      // Native costs are captured only on first lookup, before any override, so RestoreCosts
      // writes back the game's values.
      originalEitr = nativeAttack.m_attackEitr; originalHealth = nativeAttack.m_attackHealthPercentage;
    }
    SetConfiguredCosts(nativeAttack);
  }
  internal static void SetConfiguredCosts(Attack attack) {
    attack.m_attackEitr = TrollSettings.EitrCost;
    attack.m_attackHealthPercentage = TrollSettings.HealthCostPercent;
  }
  internal static void RestoreCosts() {
    if (nativeAttack != null) {
      nativeAttack.m_attackEitr = originalEitr; nativeAttack.m_attackHealthPercentage = originalHealth;
    }
    database = null; nativeAttack = null;
  }
}
}
