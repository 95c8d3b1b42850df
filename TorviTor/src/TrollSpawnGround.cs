/*
 * Lifts a summoned troll out of the ground when it appears buried shortly after spawning. Check
 * runs only for the owner while the ZDO's pending flag is set: it waits until the summon is 2
 * seconds old, drops the flag after 15 seconds, and retries every 5 seconds at most while the zone
 * or heightmap is unavailable. CheckSurface clears the flag and acts only if the collider's bottom
 * is at least 0.75 m below terrain. It then tries the current column and four neighbours for a
 * hazard-free capsule with no other colliders, and moves the body, transform, ZDO and home to the
 * first one found.
 */
using UnityEngine;
using TorviTor.Core;

namespace TorviTor {
internal static class TrollSpawnGround {
  private static readonly Vector3[] Offsets = {
    Vector3.zero, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
  /// <summary>
  /// Shared result buffer for the overlap query; a completely full buffer is treated as blocked,
  /// since more hits may not have fit.
  /// </summary>
  private static readonly Collider[] Occupants = new Collider[32];
  private static readonly int OccupancyMask = LayerMask.GetMask("Default", "Default_small", "static_solid",
    "piece", "terrain", "vehicle", "character", "character_net", "character_ghost");

  internal static void Check(TrollState state) {
    ZDO data = state.Data; if (data == null || !state.IsOwner || !data.GetBool("sagacompanions.troll.spawnGroundPending", false)) return;
    double now = WolfState.Now;
    // Born is stored in milliseconds and Now is in seconds, hence the division; e.g. born 100000
    // at now 103.5 gives age 3.5.
    double age = now - data.GetLong("sagacompanions.summon.born")/1000d;
    if (age < 2) return;
    if (age > 15) { data.Set("sagacompanions.troll.spawnGroundPending", false); return; }
    if (now < state.NextSpawnSurfaceAttempt) return;
    // The throttle is set before the zone and heightmap checks, so an unloaded zone is retried no
    // sooner than 5 seconds later.
    state.NextSpawnSurfaceAttempt = now + 5;
    Vector3 position = state.transform.position;
    CapsuleCollider collider = state.Character.GetCollider();
    if (ZoneSystem.instance == null || !collider || !collider.enabled || !ZoneSystem.instance.IsZoneLoaded(position) || !Heightmap.GetHeight(position, out float ground)) return;
    CheckSurface(state, collider.bounds, collider.attachedRigidbody, ground);
  }

  internal static void CheckSurface(TrollState state, Bounds bounds, Rigidbody body, float ground) {
    ZDO data = state.Data;
    if (!state.IsOwner || data == null || !data.GetBool("sagacompanions.troll.spawnGroundPending", false)) return;
    // The flag is cleared before any test, so the lift is attempted at most once per summon,
    // whether or not a spot is found.
    data.Set("sagacompanions.troll.spawnGroundPending", false);
    Vector3 position = state.transform.position;
    // Burial depth is terrain height minus the collider's lowest point; e.g. ground 10.0 and
    // bounds.min.y 9.0 give 1.0, which passes the 0.75 threshold.
    float depth = ground - bounds.min.y;
    if (depth < 0.75f) return;
    float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
    // The capsule is at least as tall as its diameter so its two end points below never cross.
    float height = Mathf.Max(2*radius, bounds.size.y);
    foreach (Vector3 direction in Offsets) {
      // Neighbours sit one collider diameter plus 0.5 away; the zero offset tests the troll's own
      // column.
      Vector3 candidate = position + direction * (radius*2 + 0.5f);
      float candidateGround = ground;
      // The zero offset reuses the height already sampled by the caller; a neighbour with no
      // heightmap sample is skipped.
      if (direction != Vector3.zero && !Heightmap.GetHeight(candidate, out candidateGround)) continue;
      // Keeps the transform's offset above the collider bottom so the bottom lands 0.15 above
      // terrain; e.g. ground 10, position.y 9.2, min.y 8.2 gives y 11.15.
      candidate.y = candidateGround + 0.15f + position.y - bounds.min.y;
      Vector3 check = bounds.center + candidate - position - Vector3.up * bounds.extents.y;
      if (!state.Character.m_tolerateFire && (WolfLiquidHazards.IsBoilingWater(check) ||
          WolfLiquidHazards.LavaAtPoint(check))) continue;
      int found = Physics.OverlapCapsuleNonAlloc(check + Vector3.up*radius,
        check + Vector3.up*(height - radius), Mathf.Max(0.1f, radius - 0.08f), Occupants,
        OccupancyMask, QueryTriggerInteraction.Ignore);
      bool clear = found < Occupants.Length;
      // Clear only if every hit belongs to the troll's own hierarchy; a destroyed collider left in
      // the buffer counts as blocking.
      for (int i = 0; clear && i < found; i++) clear = Occupants[i] && Occupants[i].transform.IsChildOf(state.transform);
      if (!clear) continue;
      // The rigidbody is moved with zeroed velocities alongside the transform so the old position
      // and motion are not carried into the next physics step.
      if (body) { body.position = candidate; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
      state.transform.position = candidate;
      data.SetPosition(candidate);
      data.Set("sagacompanions.troll.home", candidate);
      TrollBrain.Ensure(state).ResetSpawnPatrol();
      WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_TROLL_GROUND id={data.m_uid} result=lifted burial={depth:0.00}m from={position} to={candidate}");
      return;
    }
    WolfPlugin.Log?.LogInfo($"SAGACOMPANIONS_TROLL_GROUND id={data.m_uid} result=no-clear-surface burial={depth:0.00}m");
  }
}
}
