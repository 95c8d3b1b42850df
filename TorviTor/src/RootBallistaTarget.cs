/*
 * A Turret.Awake postfix attaches this target to charred ballistas that have no creator and were
 * not placed by a player. Each instance joins a static list on Awake and leaves it on destroy.
 * Closest scans that list for the nearest hostile one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TorviTor {
  // Static target on a charred ballista not built by a player; hostile while
  // the turret targets players or tamed creatures.
  internal sealed class RootBallistaTarget : StaticTarget {
    internal const string Prefab = "piece_Charred_Balista";
    private static readonly List<RootBallistaTarget> Loaded = new();
    private Turret turret;

    /// <summary>
    /// Hostile only while the turret component is active and set to target players or tamed
    /// creatures.
    /// </summary>
    internal bool Hostile => turret && turret.isActiveAndEnabled
        && (turret.m_targetPlayers || turret.m_targetTamed);

    private void Awake() {
      turret = GetComponent<Turret>();
      // Keeps the ballista out of primary and random target selection.
      m_primaryTarget = m_randomTarget = false;
      Loaded.Add(this);
    }

    private void OnDestroy() => Loaded.Remove(this);

    internal static RootBallistaTarget Closest(Vector3 position, float range) {
      // Distances are compared squared. With range 10, the limit is 100, so a target 8 m away (64)
      // qualifies. A target at exactly 10 m is rejected because the check uses >=.
      float maximum = range * range, best = maximum;
      RootBallistaTarget found = null;
      foreach (RootBallistaTarget target in Loaded) {
        // Skips destroyed entries, non-hostile turrets, and targets without colliders, since
        // FindClosestPoint needs at least one collider.
        if (!target || !target.Hostile || target.GetAllColliders().Count == 0)
          continue;
        float score = (target.FindClosestPoint(position) - position).sqrMagnitude;
        if (score >= best) continue;
        best = score; found = target;
      }
      return found;
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.Awake))]
    private static class IdentifyFortressTurret {
      private static void Postfix(Turret __instance) {
        if (WolfState.PrefabName(__instance.gameObject) != Prefab) return;
        Piece piece = __instance.GetComponent<Piece>();
        ZNetView view = __instance.GetComponent<ZNetView>();
        // A creator of 0 together with no player placement marks a world-spawned ballista. The
        // GetComponent check prevents adding a second target.
        if (!view || !view.IsValid() || view.GetZDO().GetLong(ZDOVars.s_creator) != 0L
            || (piece && piece.IsPlacedByPlayer())
            || __instance.GetComponent<RootBallistaTarget>())
          return;
        __instance.gameObject.AddComponent<RootBallistaTarget>();
      }
    }
  }
}
