/*
 * Steers one summon toward a goal using planned routes and a hazard check before each ordinary
 * step. EscortGoal turns the leader's anchor, heading and a slot shared across all summons into a
 * world point. Follow hands that point to Walk, which replans when its timer expires or the goal
 * has moved more than two units. Drive then skips reached waypoints and calls MoveTowards. Escape
 * and TryRetreat fill the same path list with routes of their own, and the escaping flag tells
 * Walk and Escape which mode last used it. Every route request draws from a shared per-frame
 * budget, and slot numbers live in static caches shared by all summons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorviTor
{
    /// <summary>
    /// Per-summon navigation. Owns deliberate formation positions, route planning and the hazard
    /// escape.
    /// </summary>
    internal sealed class SummonMovement
    {
        /// <summary>
        /// True only while Drive's escape-mode MoveTowards call runs; the finally block clears it
        /// even if that call throws.
        /// </summary>
        internal bool DrivingEscape { get; private set; }

        /// <summary>
        /// The target of the route last accepted by Walk, or the endpoint of the current escape or
        /// retreat route.
        /// </summary>
        internal Vector3 Destination => goal;

        private readonly SummonState state;
        /// <summary>
        /// A single route buffer shared by walking, escaping and retreating, so starting one mode
        /// discards the other's route.
        /// </summary>
        private readonly List<Vector3> path = new List<Vector3>();
        /// <summary>
        /// Scratch list for revalidating the rest of an escape route; its capacity of 24 matches
        /// the longest escape route Escape accepts.
        /// </summary>
        private readonly List<Vector3> escapeRemainder = new List<Vector3>(24);
        private Vector3 goal;
        /// <summary>
        /// Direction, position and result of the last hazard probe, reused by AllowsStep while they
        /// stay close.
        /// </summary>
        private Vector3 checkedDirection;
        private Vector3 checkedPosition;
        /// <summary>
        /// Index in path of the next waypoint still to reach.
        /// </summary>
        private int corner;
        /// <summary>
        /// Counts escape probes so each retry tries a new bearing.
        /// </summary>
        private int escapeAttempt;
        private double nextPath;
        private double nextSafety;
        private double nextEscape;
        private double nextEscapeValidation;
        private bool safeDirection;
        private bool escaping;
        /// <summary>
        /// Set by every Walk or Escape call and cleared on arrival or Reset.
        /// </summary>
        internal bool WantsMovement { get; private set; }
        /// <summary>
        /// Shared by all summons; it is the time the static slot roster may next be rebuilt.
        /// </summary>
        private static double nextRoster;
        /// <summary>
        /// Leader anchor, heading and timing captured when the leader last stopped, used by the
        /// idle drift in EscortGoal.
        /// </summary>
        private Vector3 lastLeaderAnchor;
        private Vector3 restingHeading;
        private Vector3 idleOffset;
        private double restingSince;
        private double nextIdleStep;
        private bool observedLeader;
        /// <summary>
        /// Short text of the last movement outcome, such as "arrived" or "no-route".
        /// </summary>
        internal string Status { get; private set; } = "idle";

        private Character Body => state.Character;
        private MonsterAI AI => state.AI;
        /// <summary>
        /// Hazard clearance for this body, used by every safety probe below.
        /// </summary>
        private float Clearance => WolfHazards.NavigationClearance(Body);
        /// <summary>Distance scaled to body size, widened by one ring for every six companions
        /// of the same formation group.</summary>
        internal float FormationRadius
        {
            get
            {
                // Summons that are not spirit summons use the configured radius unchanged. Example
                // for the others: setting 3, body radius 1, group other than 3 gives max(5, 6, 5)
                // = 6; slot index 7 adds 7 / 6 = 1 ring of max(2, 2.5), so the result is 8.5.
                if (!state.IsSpiritSummon) return SummonSettings.FormationRadius;
                var slot = FormationSlot(state);
                float layerRing = state.FormationGroup == 3 ? 8f : 6f;
                return Mathf.Max(SummonSettings.FormationRadius + 2f, layerRing, Body.GetRadius() * 2f + 3f) +
                       slot.Index / 6 * Mathf.Max(2f, Body.GetRadius() * 2f + 0.5f);
            }
        }

        internal SummonMovement(SummonState state) { this.state = state; }

        /// <summary>
        /// rosterSize of -1 can never equal a list count, so the next FormationSlot call rebuilds
        /// regardless of the timer.
        /// </summary>
        internal static void ResetFormationCache()
        {
            Slots.Clear();
            Roster.Clear();
            nextRoster = 0;
            rosterSize = -1;
        }

        /// <summary>
        /// Drops the route and timers but keeps goal, escapeAttempt and the leader snapshot.
        /// Clearing observedLeader makes the next EscortGoal capture a fresh anchor.
        /// </summary>
        internal void Reset()
        {
            path.Clear();
            corner = 0;
            nextPath = nextSafety = nextEscape = 0;
            DrivingEscape = WantsMovement = escaping = false;
            Status = "reset";
            observedLeader = false;
            idleOffset = Vector3.zero;
            nextIdleStep = restingSince = 0;
        }

        /// <summary>
        /// Computes the formation point for this summon around the leader's escort anchor; the
        /// result is the target Follow walks to.
        /// </summary>
        internal Vector3 EscortGoal(Player leader)
        {
            var navigationAnchor = WolfEscortAnchor.Position(leader);
            var supportMount = WolfEscortAnchor.SupportingMount(leader);
            var velocity = WolfEscortAnchor.Velocity(leader);
            velocity.y = 0f;
            // Below 0.5 units per second the leader counts as standing, and its facing replaces
            // the velocity. If the facing is vertical too, world forward is used, so the heading
            // is never zero.
            bool leaderMoving = velocity.sqrMagnitude >= 0.25f;
            if (velocity.sqrMagnitude < 0.25f) velocity = leader.transform.forward;
            velocity.y = 0f;
            if (velocity.sqrMagnitude < 0.01f) velocity = Vector3.forward;

            // With a mount under the leader, the ring must clear both bodies plus a margin; the
            // radius below is at least that clearance plus 0.75.
            float mountClearance = supportMount
                ? supportMount.GetRadius() + Body.GetRadius() + 0.85f
                : 1.5f;
            float radius = Mathf.Max(FormationRadius, mountClearance + 0.75f);
            var slot = FormationSlot(state);
            // Slots fill rings of five, spread 30 degrees apart and centred on the heading. With
            // three summons, indices 0, 1 and 2 get -30, 0 and 30 degrees. Index 7 of 8 sits in
            // ring 1 with three in that ring, so it gets 30 degrees.
            int ring = slot.Index / 5;
            int countInRing = Mathf.Min(5, slot.Count - ring * 5);
            float angle = (slot.Index % 5 - (countInRing - 1) * 0.5f) * 30f;
            // Archers take the mirrored spot behind the leader.
            if (state.IsArcher) angle += 180f;
            if (!state.IsSpiritSummon) radius += ring * 1.5f;
            else
            {
                // The leader's world direction changes with its facing. Keep a formation
                // expressed relative to that facing so camera turning does not spin the vanguard.
                angle = state.FormationGroup == 3
                    ? slot.Index % 6 * 60f
                    : (slot.Index % 2 == 0 ? -1f : 1f) * (80f + slot.Index % 6 / 2 * 35f);
                double now = WolfState.Now;
                // The rest snapshot is retaken on first use, while the leader moves, or once its
                // anchor has shifted more than 0.6 horizontally.
                if (!observedLeader || leaderMoving || Horizontal(lastLeaderAnchor, navigationAnchor) > 0.6f)
                {
                    observedLeader = true;
                    lastLeaderAnchor = navigationAnchor;
                    restingSince = now;
                    restingHeading = velocity.normalized;
                    idleOffset = Vector3.zero;
                    // The first idle drift cannot start until six seconds after the leader stops.
                    nextIdleStep = now + 6.0;
                }
                else
                {
                    // Using the heading captured at rest keeps the ring from rotating while the
                    // leader only turns in place.
                    velocity = restingHeading;
                    if (now >= nextIdleStep && now - restingSince >= 6.0)
                    {
                        uint uid = state.Data.m_uid.ID;
                        // The side flips with each ten-second window, and the uid shifts the
                        // parity so neighbours differ. For example, now 25 gives window 2, and
                        // with uid 7 the sum 9 is odd, so the side is -1.
                        float side = (((long)(now / 10.0) + (long)uid) & 1L) == 0L ? 1f : -1f;
                        // While resting, a slot drifts along its tangent, switching sides over time.
                        idleOffset = Quaternion.AngleAxis(angle + 90f, Vector3.up) *
                                     velocity.normalized * side;
                        // The drift is one unit along the tangent. The next change comes 8 to 12
                        // seconds later depending on the uid.
                        nextIdleStep = now + 8.0 + uid % 5;
                    }
                }
            }
            var slotOffset = Quaternion.AngleAxis(angle, Vector3.up) *
                             velocity.normalized * radius;
            var pivot = navigationAnchor + slotOffset +
                        (state.IsSpiritSummon ? idleOffset : Vector3.zero);
            // On a mount, the point is moved to the ground height under it.
            if (supportMount) pivot.y = WolfEscortAnchor.GroundHeightAt(supportMount, pivot);
            return pivot;
        }

        /// <summary>
        /// A summon's position within its owner's formation group and the size of that group.
        /// </summary>
        private readonly struct Slot
        {
            internal readonly int Index;
            internal readonly int Count;
            internal Slot(int index, int count) { Index = index; Count = count; }
        }

        private static readonly Dictionary<ZDOID, Slot> Slots = new Dictionary<ZDOID, Slot>();
        private static readonly List<SummonState> Roster = new List<SummonState>();
        private static int rosterSize = -1;

        /// <summary>
        /// Returns the summon's slot from a roster rebuilt for all summons at once, so every summon
        /// sees consistent numbering.
        /// </summary>
        private static Slot FormationSlot(SummonState member)
        {
            // Rebuild at most once per second, or at once when the number of summons changed -
            // a summon added or freed would otherwise keep its old index while the others moved.
            if (WolfState.Now >= nextRoster || SummonState.All.Count != rosterSize)
            {
                nextRoster = WolfState.Now + 1.0;
                rosterSize = SummonState.All.Count;
                Roster.Clear();
                Slots.Clear();
                foreach (var peer in SummonState.All)
                    if (peer && peer.Ready) Roster.Add(peer);
                // Owner, group, then the full uid, so every summon claims a slot of its own.
                Roster.Sort((a, b) =>
                {
                    int c = a.OwnerId.CompareTo(b.OwnerId);
                    if (c == 0) c = a.FormationGroup.CompareTo(b.FormationGroup);
                    if (c == 0) c = a.Data.m_uid.UserID.CompareTo(b.Data.m_uid.UserID);
                    return c != 0 ? c : a.Data.m_uid.ID.CompareTo(b.Data.m_uid.ID);
                });
                // Each pass covers one run of equal owner and group in the sorted roster.
                for (int start = 0; start < Roster.Count;)
                {
                    int end = start + 1;
                    while (end < Roster.Count &&
                           Roster[end].OwnerId == Roster[start].OwnerId &&
                           Roster[end].FormationGroup == Roster[start].FormationGroup)
                        end++;

                    // Slots are numbered within each owner's formation group.
                    for (int i = start; i < end; i++)
                        Slots[Roster[i].Data.m_uid] = new Slot(i - start, end - start);
                    start = end;
                }
            }

            // A summon missing from the last rebuild is treated as alone in its group.
            return Slots.TryGetValue(member.Data.m_uid, out var slot) ? slot : new Slot(0, 1);
        }

        /// <summary>Walks next to the leader. False once it cannot reach it - the caller decides
        /// what to do then.</summary>
        internal bool Follow(Player leader, double now)
        {
            var anchor = EscortGoal(leader);
            var occupiedSupport = WolfEscortAnchor.SupportingMount(leader);
            // The mount is passed on so Walk rejects routes that end inside it.
            return Walk(anchor, now, occupiedSupport);
        }

        /// <summary>
        /// Returns true while moving along a route or once within reach of the point. It returns
        /// false when no usable route exists or the routing budget is spent, and the caller decides
        /// what to do next.
        /// </summary>
        internal bool Walk(Vector3 point, double now, Character occupiedCenter = null)
        {
            WantsMovement = true;
            if (!WolfState.IsFinite(point) || !Body || !AI) return false;
            // Within 0.8 horizontally and 1.5 vertically counts as arrived.
            if (Horizontal(Body.transform.position, point) < 0.8f &&
                Mathf.Abs(Body.transform.position.y - point.y) < 1.5f)
            {
                AI.StopMoving();
                WantsMovement = false;
                Status = "arrived";
                return true;
            }
            // A path left by Escape belongs to the escape goal and must not be driven toward this
            // point.
            if (escaping || (goal - point).sqrMagnitude > 4f)
            {
                path.Clear();
                // A goal that moved far is replanned at once instead of waiting for the timer.
                nextPath = Math.Min(nextPath, now);
            }
            escaping = false;

            if (now >= nextPath)
            {
                // When the budget is spent, nextPath stays in the past, so the next call tries
                // again.
                if (!WolfRouting.SharedBudget.TryTake(Time.frameCount, false))
                {
                    Status = "path-budget";
                    return false;
                }
                // Replans every 0.75 seconds plus up to 0.079 seconds taken from the instance id.
                // This spreads the replans of many summons over several frames.
                nextPath = now + 0.75 + (uint)state.GetInstanceID() % 80 * 0.001;
                goal = point;
                path.Clear();
                corner = 0;
                WolfPerf.CountPath();
                // Routes with more than 64 corners are rejected as well as failed ones.
                if (!Pathfinding.instance || !Pathfinding.instance.GetPath(
                    Body.transform.position, point, path, AI.m_pathAgentType, true, false, false) ||
                    path.Count == 0 || path.Count > 64)
                {
                    path.Clear();
                    Status = "no-route";
                    AI.StopMoving();
                    return false;
                }
                var routeEnd = path[path.Count - 1];
                float supportClearance = occupiedCenter
                    ? occupiedCenter.GetRadius() + Body.GetRadius() + 0.85f
                    : 0f;
                // The route must end within 1.5 of the target in both planes, and outside the
                // mount's clearance.
                if (!WolfState.IsFinite(routeEnd) || Horizontal(routeEnd, point) > 1.5f ||
                    Mathf.Abs(routeEnd.y - point.y) > 1.5f ||
                    (occupiedCenter && Horizontal(routeEnd, occupiedCenter.transform.position) <
                        supportClearance))
                {
                    path.Clear();
                    Status = "bad-endpoint";
                    AI.StopMoving();
                    return false;
                }
            }

            return Drive(now, false);
        }

        /// <summary>
        /// Advances along path, using escape to skip the per-step hazard check that escape routes
        /// already passed as a whole.
        /// </summary>
        private bool Drive(double now, bool escape)
        {
            var position = Body.transform.position;
            // Waypoints within 0.55 horizontally and 1.5 vertically count as reached, so several
            // can be skipped in one call.
            while (corner < path.Count &&
                   (Horizontal(position, path[corner]) < 0.55f &&
                    Mathf.Abs(position.y - path[corner].y) < 1.5f))
                corner++;
            if (corner >= path.Count)
            {
                AI.StopMoving();
                Status = "route-ended";
                return false;
            }

            // A non-finite waypoint must never reach MoveTowards; drop the route instead.
            var waypoint = path[corner];
            if (!WolfState.IsFinite(waypoint))
            {
                // Reset also clears timers and status flags, not just the route.
                Reset();
                AI.StopMoving();
                return false;
            }
            var toTarget = waypoint - position;
            // A blocked step discards the whole route, so the next Walk replans around the hazard.
            if (!escape && !AllowsStep(toTarget, now))
            {
                path.Clear();
                AI.StopMoving();
                Status = "hazard-blocked";
                return false;
            }
            try
            {
                DrivingEscape = escape;
                AI.MoveTowards(toTarget.normalized, true);
            }
            finally { DrivingEscape = false; }
            Status = escape ? "escape-run" : "route-run";
            return true;
        }

        /// <summary>Whether a step in this direction stays clear of hazards. The answer is reused
        /// briefly while heading and position barely change.</summary>
        internal bool AllowsStep(Vector3 direction, double now)
        {
            // With hazard avoidance off, every step is allowed.
            if (!Settings.AvoidHazards) return true;
            // A zero, non-finite or purely vertical direction is refused.
            if (!WolfState.IsFinite(direction) || direction.sqrMagnitude < 0.0001f) return false;
            var step = direction;
            step.y = 0;
            if (step.sqrMagnitude < 0.0001f) return false;
            step.Normalize();

            var position = Body.transform.position;
            // The cached answer holds for 0.2 seconds while the heading stays within about 32
            // degrees (dot 0.85) and the body within 0.5 units (squared 0.25).
            if (now >= nextSafety || Vector3.Dot(step, checkedDirection) < 0.85f ||
                (position - checkedPosition).sqrMagnitude > 0.25f)
            {
                nextSafety = now + 0.2;
                checkedDirection = step;
                checkedPosition = position;
                // Probes at most 1.1 units ahead along the direction, including its vertical part.
                var probe = position + Vector3.ClampMagnitude(direction, 1.1f);
                safeDirection = WolfHazards.SegmentIsSafe(position, probe, Clearance);
            }
            return safeDirection;
        }

        /// <summary>Leaves a hazard along a reachable route that is itself clear, trying one
        /// direction after another around the summon.</summary>
        internal bool Escape(double now)
        {
            WantsMovement = true;
            // The first call of an escape run starts the probe sequence from attempt 0 with no
            // route.
            if (!escaping)
            {
                path.Clear();
                corner = 0;
                nextEscape = 0;
                escapeAttempt = 0;
            }
            escaping = true;
            // While nextEscape lies ahead, the current route is driven and no new probe is made.
            if (now >= nextEscape)
            {
                if (path.Count == 0 || corner >= path.Count)
                {
                    if (!WolfRouting.SharedBudget.TryTake(Time.frameCount, true))
                    {
                        Status = "escape-budget";
                        return false;
                    }
                    // Set before any failure return, so a failed bearing waits 0.3 seconds before
                    // the next one is tried.
                    nextEscape = now + 0.3;
                    int attempt = escapeAttempt++ % 16;
                    // Each attempt turns by the golden angle, about 137.5 degrees, so successive
                    // probes scatter around the summon. The first eight reach 3 units out, the
                    // next eight 6, and then the cycle repeats.
                    float bearing = attempt * 2.39996323f;
                    float distance = attempt < 8 ? 3f : 6f;
                    var origin = Body.transform.position;
                    var destination = origin + new Vector3(
                        Mathf.Cos(bearing), 0, Mathf.Sin(bearing)) * distance;
                    path.Clear();
                    corner = 0;
                    if (!AreaReady(destination) || !Pathfinding.instance)
                    {
                        Status = "escape-area";
                        return false;
                    }
                    WolfPerf.CountPath();
                    // An escape route is accepted only if it has at most 24 corners, is no longer
                    // than 12, and ends clear of hazards along a clear path.
                    if (!Pathfinding.instance.GetPath(
                        origin, destination, path, AI.m_pathAgentType, true, false, false) ||
                        path.Count == 0 || path.Count > 24 ||
                        RouteLength(origin) > 12f ||
                        WolfHazards.IsDangerous(path[path.Count - 1], Clearance) ||
                        !WolfHazards.PathIsSafe(origin, path, Clearance, true))
                    {
                        path.Clear();
                        Status = "escape-no-route";
                        AI.StopMoving();
                        return false;
                    }
                    goal = path[path.Count - 1];
                }
            }
            // Every 0.4 seconds the remaining waypoints, from corner onward, are checked again.
            if (path.Count != 0 && now >= nextEscapeValidation)
            {
                // Recheck the rest of the route for hazards that appeared meanwhile.
                nextEscapeValidation = now + 0.4;
                escapeRemainder.Clear();
                for (int index = corner; index < path.Count; index++)
                    escapeRemainder.Add(path[index]);
                // An empty remainder means the route is used up, and it is treated like a route
                // that became unsafe.
                if (escapeRemainder.Count == 0 ||
                    !WolfHazards.PathIsSafe(Body.transform.position, escapeRemainder, Clearance, true))
                {
                    path.Clear();
                    AI.StopMoving();
                    Status = "escape-changed";
                    return false;
                }
            }
            return Drive(now, true);
        }

        internal bool TryRetreat(Character enemy, double now, out Vector3 point)
        {
            // Flee directly away from the enemy on the ground plane, or backward when both stand
            // in the same spot.
            var away = Body.transform.position - enemy.transform.position;
            away.y = 0;
            if (away.sqrMagnitude < 0.001f) away = -Body.transform.forward;
            point = Body.transform.position + away.normalized *
                    SummonSettings.ArcherRetreatDistance;
            if (!AreaReady(point) || !WolfRouting.SharedBudget.TryTake(Time.frameCount, false)) return false;
            path.Clear();
            corner = 0;
            WolfPerf.CountPath();
            // A retreat must take at most 16 corners, be at most 6 long, end within 0.8 of the
            // point, and pass the path hazard check.
            if (!Pathfinding.instance || !Pathfinding.instance.GetPath(
                Body.transform.position, point, path, AI.m_pathAgentType, true, false, false) ||
                path.Count == 0 || path.Count > 16 ||
                RouteLength(Body.transform.position) > 6f ||
                Horizontal(path[path.Count - 1], point) > 0.8f || !WolfHazards.PathIsSafe(
                    Body.transform.position, path, Clearance, false))
            {
                path.Clear();
                return false;
            }
            point = goal = path[path.Count - 1];
            // A following Walk to this same point keeps driving the retreat route for two seconds
            // instead of replanning.
            nextPath = now + 2.0;
            escaping = false;
            return true;
        }

        /// <summary>
        /// Sums the segments from the given start through every waypoint. A non-finite waypoint
        /// yields infinity, so any length limit rejects the route.
        /// </summary>
        private float RouteLength(Vector3 from)
        {
            float length = 0;
            for (int index = 0; index < path.Count; index++)
            {
                if (!WolfState.IsFinite(path[index])) return float.PositiveInfinity;
                length += Vector3.Distance(from, path[index]);
                from = path[index];
            }
            return length;
        }

        /// <summary>
        /// True only when the point is finite and both its zone and its scene area are loaded.
        /// </summary>
        internal static bool AreaReady(Vector3 point)
        {
            return WolfState.IsFinite(point) && ZNetScene.instance && ZoneSystem.instance &&
                   ZoneSystem.instance.IsZoneLoaded(point) && ZNetScene.instance.IsAreaReady(point);
        }

        /// <summary>
        /// Distance in the XZ plane, ignoring height.
        /// </summary>
        internal static float Horizontal(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }
    }
}
