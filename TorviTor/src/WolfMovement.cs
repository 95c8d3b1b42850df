/*
 * Chooses the wolf's next walk or swim target. It covers guard patrols around a home point, escort
 * slots around a player leader or the mount that leader rides, food approaches and short swim
 * steps. Candidate points are grounded by a downward raycast and checked with a WolfRouting path
 * query, and the path kept in checkedPath becomes the approach path that TryGetSafeApproach walks
 * point by point. Waypoint, pause and replan timers are shared by the guard and escort logic, so
 * Reset and SetNativeMovement clear them when the leader or movement mode changes. Path queries
 * and swim probes draw on a shared per-frame budget, and an exhausted budget is reported as
 * deferral rather than failure.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    /// <summary>
    /// Per-wolf movement state paired with one WolfState and its BaseAI; its methods use
    /// Time.frameCount and Unity physics queries, so they belong on the main thread.
    /// </summary>
    internal sealed class WolfMovement
    {
        private readonly WolfState state;
        private readonly BaseAI ai;
        private readonly WolfRouting routing;
        private Vector3 waypoint;
        private Vector3 pausePoint;
        /// <summary>
        /// bestProgressPosition and bestDistance record the best approach to the waypoint so far;
        /// ContinueWaypoint extends progressDeadline only when this improves.
        /// </summary>
        private Vector3 bestProgressPosition;
        private float bestDistance;
        private bool hasWaypoint;
        private bool escortWasMoving;
        private bool leaderKnown;
        private Vector3 lastLeaderPosition;
        /// <summary>
        /// pauseUntil, progressDeadline and the other double fields are absolute times on the
        /// WolfState.Now clock and are compared against the now argument.
        /// </summary>
        private double pauseUntil;
        private double progressDeadline;
        private double nextFormation;
        private double leaderStillSince;
        private bool arrivedPause;
        /// <summary>
        /// Both flags describe only the latest TryWalkPoint call, which resets them, so callers
        /// must read them right after the call they care about.
        /// </summary>
        private bool rejectedDangerousWalk;
        private bool walkDeferred;
        /// <summary>
        /// Field accessor into BaseAI's m_lastFindPathTime; InvalidatePath writes a time ten
        /// seconds in the past into it, so the last path search reads as ten seconds old.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, float> LastPathTime = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
        /// <summary>
        /// slot is this wolf's index in the sorted formation list; leaderId is the player ID of the
        /// last escort leader, and a change of leader triggers Reset.
        /// </summary>
        private int slot;
        private long leaderId;
        /// <summary>
        /// Zero when the leader has no supporting mount; otherwise both body radii plus 0.75 m,
        /// used as the minimum horizontal distance from the mount.
        /// </summary>
        private float escortBodyClearance;
        private Character escortSupport;
        /// <summary>
        /// Cache of the last ReachableEscortDestination result, keyed by the leader center and
        /// desired point it was computed for and valid until nextEscortRoute.
        /// </summary>
        private Vector3 escortRouteCenter;
        private Vector3 escortRouteDesired;
        private Vector3 escortRoutePoint;
        private double nextEscortRoute;
        /// <summary>
        /// Approach plan followed by TryGetSafeApproach: the goal it was built for, whether it was
        /// built dry-only, the index of the next point and the time of the next forced replan.
        /// </summary>
        private Vector3 approachGoal;
        private int approachIndex;
        private double nextApproachPlan;
        private bool hasApproach;
        private bool approachDryOnly;
        /// <summary>
        /// Guard search state persists across GuardDestination calls, so a search paused by a
        /// deferred path query resumes at the same attempt and candidate.
        /// </summary>
        private bool guardSearchActive;
        private bool guardCandidatePending;
        private int guardSearchAttempt;
        private float guardSearchRadius;
        private float guardCandidateHeight;
        private float guardCandidateMinimumWalk;
        private Vector3 guardSearchHome;
        private Vector3 guardCandidate;
        /// <summary>
        /// Overwritten by every successful routing.Find inside TryWalkPoint; it holds the path from
        /// the wolf's position to the last validated point and must be copied before another query
        /// runs.
        /// </summary>
        private readonly List<Vector3> checkedPath = new List<Vector3>();
        private readonly List<Vector3> approachPath = new List<Vector3>();
        private readonly List<Vector3> formationPath = new List<Vector3>();
        private readonly List<WorldPoint> escortRouteFacts = new List<WorldPoint>();
        /// <summary>
        /// Layers treated as walkable ground for the downward raycast in TryWalkPoint.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        /// <summary>
        /// Fixed raycast buffer; TryWalkPoint rejects a point when all 24 slots fill, since hits
        /// may then be missing.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[24];
        private readonly List<WolfState> formation = new List<WolfState>();
        private Vector3 escortHeading = Vector3.forward;
        private bool foodGoalKnown;
        private Vector3 foodGoal;
        /// <summary>
        /// Starts true, so the first SetNativeMovement(true) is a no-op.
        /// </summary>
        private bool nativeMovement = true;
        private int memberCount = 1;
        /// <summary>
        /// The delegate is created once in the constructor, which avoids a new delegate allocation
        /// on each swim probe.
        /// </summary>
        private readonly Func<Vector3, Vector3, bool> swimSegmentSafe;
        internal bool Paused { get; private set; }
        internal bool Excursion { get; private set; }
        /// <summary>
        /// Status string from the latest swim probe or the reason TryWaterStep declined to probe.
        /// </summary>
        internal string WaterStatus { get; private set; } = "idle";
        internal bool NoPatrolRoute { get; private set; }
        // Guard replanning is deferred only by path-query pressure.
        internal bool PatrolSearchDeferred { get; private set; }
        /// <summary>
        /// Mirrors NoPatrolRoute: set when a guard search exhausts its attempts or a waypoint
        /// misses its progress deadline.
        /// </summary>
        internal bool PatrolRecoveryNeeded
        {
            get { return NoPatrolRoute; }
        }
        internal bool RouteBlocked { get; private set; }
        internal bool DirectApproach { get; private set; }
        internal bool RouteDeferred { get; private set; }
        internal bool DryPatrol { get; private set; }
        /// <summary>
        /// True only for a guard wolf in dry patrol with no patrol failure, whose position and
        /// current target lie within GuardRadius of Home horizontally. A moving wolf must still be
        /// before its progress deadline, and a paused one must be in an arrival pause within 1.1 m
        /// horizontally and 2 m vertically of the pause point. A blocked route disqualifies only
        /// when it is not merely deferred.
        /// </summary>
        internal bool HasValidGuardPatrol
        {
            get
            {
                if (!state || state.Mode != WolfMode.Guard || !DryPatrol || NoPatrolRoute || (RouteBlocked && !RouteDeferred))
                {
                    return false;
                }
                Vector3 position = state.transform.position;
                // With no active waypoint, the pause point stands in as the current target.
                Vector3 destination = hasWaypoint ? waypoint : pausePoint;
                if (DistanceXZ(position, state.Home) > Settings.GuardRadius || DistanceXZ(destination, state.Home) > Settings.GuardRadius)
                {
                    return false;
                }
                if (hasWaypoint)
                {
                    return WolfState.Now < progressDeadline;
                }
                return arrivedPause && DistanceXZ(position, pausePoint) <= 1.1f
                    && Mathf.Abs(position.y - pausePoint.y) < 2f;
            }
        }
        internal string DryRouteStatus { get; private set; } = "idle";
        internal string FoodApproachStatus { get; private set; } = "idle";
        /// <summary>
        /// Each movement instance builds its own WolfRouting over the same state and AI.
        /// </summary>
        internal WolfMovement(WolfState state, BaseAI ai)
        {
            this.state = state;
            this.ai = ai;
            routing = new WolfRouting(state, ai);
            swimSegmentSafe = SwimSegmentSafe;
        }
        /// <summary>
        /// Returns every plan, timer and status to idle; leaderId is not cleared, which is why
        /// EscortDestination sets it only after calling Reset.
        /// </summary>
        internal void Reset()
        {
            hasWaypoint = false;
            arrivedPause = false;
            nextSwimProbe = 0;
            hasSwimStep = false;
            DryPatrol = false;
            WaterStatus = DryRouteStatus = "idle";
            FoodApproachStatus = "idle";
            foodGoalKnown = false;
            pauseUntil = 0;
            nextFormation = 0;
            nextEscortRoute = 0;
            nextApproachPlan = 0;
            RouteBlocked = hasApproach = false;
            DirectApproach = false;
            RouteDeferred = false;
            approachPath.Clear();
            leaderKnown = false;
            escortBodyClearance = 0f;
            escortSupport = null;
            Paused = false;
            Excursion = false;
            NoPatrolRoute = false;
            ResetGuardSearch();
            InvalidatePath();
        }
        /// <summary>
        /// Acts only on an actual change. Either direction drops the swim step and approach plan;
        /// switching to native movement also drops the patrol waypoint, pause, dry patrol flag and
        /// guard search.
        /// </summary>
        internal void SetNativeMovement(bool value)
        {
            if (nativeMovement == value)
            {
                return;
            }
            nativeMovement = value;
            hasSwimStep = false;
            nextSwimProbe = 0;
            hasApproach = false;
            nextApproachPlan = 0;
            InvalidatePath();
            if (value)
            {
                escortSupport = null;
                DryPatrol = false;
                hasWaypoint = false;
                arrivedPause = false;
                pauseUntil = 0;
                NoPatrolRoute = false;
                ResetGuardSearch();
            }
        }
        /// <summary>
        /// Treats a guard standing within GuardRadius of home as having just arrived: an arrival
        /// pause at its current spot lets HasValidGuardPatrol report true straight away.
        /// </summary>
        internal void AcceptGuardPlacement(double now)
        {
            if (state == null || state.Mode != WolfMode.Guard
                || DistanceXZ(state.transform.position, state.Home) > Settings.GuardRadius)
            {
                return;
            }
            DryPatrol = true;
            RouteBlocked = RouteDeferred = false;
            Pause(now, true);
        }
        private void InvalidatePath()
        {
            if (ai)
            {
                LastPathTime(ai) = Time.time - 10f;
            }
        }

        /// <summary>
        /// Swims toward the leader's escort anchor. When the leader is swimming, the wolf aims only
        /// far enough to close the gap to the formation radius; within 0.45 m of that ring it
        /// returns the current position, reporting true only while it is in water within 2 m of the
        /// leader's height.
        /// </summary>
        internal bool TryEscortWaterStep(double now, Player player, out Vector3 next)
        {
            Character wolf = state.Character, leader = player;
            Vector3 from = state.transform.position;
            next = from;
            if (!wolf.m_canSwim || wolf.AboveOrInLava() || wolf.HaveRider()
                || wolf.GetStandingOnShip() || leader.GetStandingOnShip() || leader.IsTeleporting())
            {
                hasSwimStep = false; nextSwimProbe = 0; return false;
            }
            // Horizontal offset to the leader; height is ignored for the formation distance.
            Vector3 leaderPosition = WolfEscortAnchor.Position(player), delta = leaderPosition - from; delta.y = 0;
            if (leader.InWater())
            {
                RefreshFormation(now);
                float drift = delta.magnitude - EffectiveFormationRadius;
                if (drift <= 0.45f)
                {
                    hasSwimStep = false; nextSwimProbe = 0;
                    return wolf.InWater() && Mathf.Abs(from.y - leader.transform.position.y) < 2f;
                }
                // Example: leader 10 m away with a 3 m formation radius gives drift 7, so the
                // target is 7 m straight toward the leader.
                leaderPosition = from + delta.normalized * drift;
            }
            return TryWaterStep(now, leaderPosition, out next);
        }
        /// <summary>
        /// Produces one swim waypoint toward a target. A probe plans a new step only when the
        /// target moves more than 2 m horizontally or 1 m vertically, or when the wolf comes within
        /// 0.45 m of the current step. Probes are throttled per wolf and per frame, and between
        /// probes the cached step is reused but still rechecked for safety.
        /// </summary>
        internal bool TryWaterStep(double now, Vector3 toward, out Vector3 next)
        {
            Character wolf = state.Character;
            Vector3 from = state.transform.position;
            next = from;
            if (!wolf.m_canSwim || wolf.AboveOrInLava() || wolf.HaveRider() || wolf.GetStandingOnShip() || !WolfState.IsFinite(toward))
            {
                hasSwimStep = false;
                WaterStatus = "ineligible";
                return false;
            }
            // Reaching the current step or changing goal forces an immediate new probe.
            if (DistanceXZ(swimGoal, toward) > 2f || Mathf.Abs(swimGoal.y - toward.y) > 1f
                || (hasSwimStep && DistanceXZ(from, swimStep) < 0.45f))
            {
                hasSwimStep = false;
                nextSwimProbe = 0;
            }
            if (now >= nextSwimProbe)
            {
                // At most two swim probes run per frame across all wolves.
                if (swimProbeFrame != Time.frameCount)
                {
                    swimProbeFrame = Time.frameCount;
                    swimProbes = 0;
                }
                if (swimProbes >= 2 || !WolfRouting.SharedBudget.TryTake(Time.frameCount, false))
                {
                    // A deferred probe is not accepted as a successful path.
                    WaterStatus = "deferred";
                    return false;
                }
                swimProbes++;
                // Stagger the next probe per wolf.
                nextSwimProbe = now + 0.4 + ((uint)state.GetInstanceID() % 80) * 0.001;
                Vector3 aim = toward - from; aim.y = 0;
                // The clamped 3 m point is used only to check that the area ahead is loaded.
                Vector3 target = from + Vector3.ClampMagnitude(aim, 3f);
                CapsuleCollider collider = wolf.GetCollider(); Vector3 scale = wolf.transform.lossyScale;
                if (!collider || !ZNetScene.instance || !ZoneSystem.instance
                    || !ZNetScene.instance.IsAreaReady(from) || !ZoneSystem.instance.IsZoneLoaded(target) || !ZNetScene.instance.IsAreaReady(target))
                {
                    // An unloaded physics/pathfinding area is retried on a later tick.
                    hasSwimStep = false;
                    WaterStatus = "unloaded";
                    return false;
                }
                // The capsule radius is scaled by the larger horizontal scale and its height by
                // the vertical scale, giving the body size the swim geometry sweeps.
                float radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float height = collider.height * Mathf.Abs(scale.y); string status = "none";
                // An existing step is first revalidated with a direct check; only when that fails,
                // or with no step, is a fresh traverse toward the goal planned.
                if (!hasSwimStep || !WolfSwimGeometry.TryDirect(from, swimStep, radius, height, wolf.m_swimDepth,
                    SwimSolidMask, WaterSurface, TarSurface, swimSegmentSafe, true, out swimStep, out status))
                {
                    hasSwimStep = WolfSwimGeometry.TryTraverse(from, toward, radius, height, wolf.m_swimDepth,
                        SwimSolidMask, WaterSurface, TarSurface, swimSegmentSafe, true, out swimStep, out status);
                }
                // The goal is recorded even when planning failed, so the replan test above
                // compares later targets against it.
                WaterStatus = status; swimGoal = toward;
            }
            // The stored step is safety-checked on every call, including between probes.
            if (!hasSwimStep || !SwimSegmentSafe(from, swimStep)) return false;
            next = swimStep;
            return true;
        }
        /// <summary>
        /// Liquid surface height samplers for water and tar, passed to WolfSwimGeometry.
        /// </summary>
        private static float WaterSurface(Vector3 point) { return Floating.GetLiquidLevel(point, 1f, LiquidType.Water); }
        private static float TarSurface(Vector3 point) { return Floating.GetLiquidLevel(point, 1f, LiquidType.Tar); }
        /// <summary>
        /// A segment counts as safe only if its endpoint's zone is loaded and area ready and
        /// WolfHazards accepts it at the wolf's navigation clearance.
        /// </summary>
        private bool SwimSegmentSafe(Vector3 from, Vector3 to)
        {
            return ZNetScene.instance && ZoneSystem.instance
                && ZoneSystem.instance.IsZoneLoaded(to) && ZNetScene.instance.IsAreaReady(to)
                && WolfHazards.SegmentIsSafe(from, to, WolfHazards.NavigationClearance(state.Character));
        }
        private Vector3 swimStep;
        private bool hasSwimStep;
        private double nextSwimProbe;
        private Vector3 swimGoal;
        /// <summary>
        /// swimProbes and swimProbeFrame are static, forming one probe counter for the current
        /// frame shared by all wolves.
        /// </summary>
        private static int swimProbes;
        /// <summary>
        /// Swim sweeps also collide with the vehicle layer on top of the ground layers.
        /// </summary>
        private static readonly int SwimSolidMask = GroundMask | LayerMask.GetMask("vehicle");
        private static int swimProbeFrame = -1;
        /// <summary>
        /// Returns home while holding or when patrolling is disabled; otherwise it continues a
        /// waypoint, holds a pause, or searches for a new patrol point. The search allows 18
        /// attempts across calls: 0–5 use the full radius around home, 6–7 cap it at 4 m, 8–9 at
        /// 2.5 m, 10–11 at 1.5 m, and 12–17 use 1.5 m around the wolf itself.
        /// </summary>
        internal Vector3 GuardDestination(double now, Vector3 home, bool hold)
        {
            DryPatrol = !hold && Settings.PatrolRadius > 0;
            if (hold || Settings.PatrolRadius <= 0)
            {
                Paused = false; NoPatrolRoute = false; ResetGuardSearch();
                return home;
            }
            if (ContinueWaypoint(now)) return waypoint;
            if (now < pauseUntil)
            {
                Paused = true;
                return pausePoint;
            }
            // A new search starts when none is active or home has moved by more than 0.1 m.
            if (!guardSearchActive || Vector3.Distance(home, guardSearchHome) > 0.1f)
            {
                ResetGuardSearch(); guardSearchActive = true; guardSearchHome = home;
                // One search in four is an excursion using PatrolExcursionRadius; the flag is
                // cleared if the point found comes from the shrunken attempts.
                Excursion = UnityEngine.Random.value < 0.25f;
                guardSearchRadius = Excursion ? Settings.PatrolExcursionRadius : Settings.PatrolRadius;
            }
            Paused = false; PatrolSearchDeferred = false;
            while (guardSearchAttempt < 18)
            {
                int attempt = guardSearchAttempt;
                if (!guardCandidatePending)
                {
                    float outer = attempt < 6 ? guardSearchRadius : Mathf.Min(guardSearchRadius, attempt < 8 ? 4f : attempt < 10 ? 2.5f : 1.5f);
                    // Example: radius 10 at attempt 0 places the candidate 5.5–10 m out with
                    // minimum walk 4 m; at attempt 10 the outer radius is 1.5, giving 0.825–1.5 m
                    // and minimum walk 1.15 m.
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f), distance = UnityEngine.Random.Range(outer * 0.55f, outer);
                    Vector3 center = attempt < 12 ? home : state.transform.position;
                    guardCandidate = center + new Vector3(Mathf.Sin(angle) * distance, 0, Mathf.Cos(angle) * distance);
                    guardCandidateHeight = center.y;
                    // Visual wandering is not progress. Require a real displacement so a locally trapped wolf must test alternatives,
                    // then defer/fail instead of spending every available second orbiting two successful steps.
                    guardCandidateMinimumWalk = Mathf.Min(4f, Mathf.Max(1.15f, outer * 0.65f));
                    guardCandidatePending = true;
                }
                // Candidates too close to the wolf are discarded before any raycast or path query.
                if (DistanceXZ(guardCandidate, state.transform.position) < guardCandidateMinimumWalk)
                {
                    // Consume straight-line trivia without taking a collider raycast or pathfinding query.
                    AdvanceGuardSearch();
                    continue;
                }
                // Dry-only check with a 6 m height tolerance around the candidate's center height.
                if (!TryWalkPoint(guardCandidate, guardCandidateHeight, out Vector3 destination, 6f, true))
                {
                    // On budget deferral the pending candidate and attempt count are kept, so the
                    // next call retries the same point while the wolf stays where it is.
                    if (walkDeferred) { PatrolSearchDeferred = true; return state.transform.position; }
                    AdvanceGuardSearch();
                    continue;
                }
                // The snapped point must still lie inside GuardRadius and still be far enough from
                // the wolf.
                if (DistanceXZ(destination, home) > Settings.GuardRadius
                    || DistanceXZ(destination, state.transform.position) < guardCandidateMinimumWalk)
                {
                    AdvanceGuardSearch();
                    continue;
                }
                if (attempt >= 6) Excursion = false;
                BeginWaypoint(now, destination);
                return waypoint;
            }
            // After all 18 attempts fail, the wolf pauses 2 s in place with NoPatrolRoute set, and
            // the cleared search makes the next call start afresh.
            ResetGuardSearch();
            Pause(now, false);
            NoPatrolRoute = true;
            return pausePoint;
        }
        private void AdvanceGuardSearch()
        {
            guardSearchAttempt++;
            guardCandidatePending = false;
        }
        private void ResetGuardSearch()
        {
            guardSearchActive = guardCandidatePending = false;
            guardSearchAttempt = 0;
            PatrolSearchDeferred = false;
        }
        /// <summary>
        /// Returns the escort target for a leader. While the leader moves, a regroup is requested,
        /// or the wolf is off level or too far away, the wolf heads for its formation station.
        /// Otherwise it wanders near the station with dry-only waypoints and pauses. Every returned
        /// route passes through ProtectLeaderRoute and ReachableEscortDestination, except pause
        /// points.
        /// </summary>
        internal Vector3 EscortDestination(double now, Player leader, bool regroup)
        {
            DryPatrol = false;
            long id = leader.GetPlayerID();
            if (leaderId != id) { Reset(); leaderId = id; }
            Vector3 leaderPosition = WolfEscortAnchor.Position(leader);
            Character support = WolfEscortAnchor.SupportingMount(leader);
            escortSupport = support;
            // On a mount, the anchor uses the mount's horizontal position and the ground height
            // under it.
            if (support) { leaderPosition.x = support.transform.position.x; leaderPosition.z = support.transform.position.z; leaderPosition.y = WolfEscortAnchor.GroundHeightAt(support, leaderPosition); }
            escortBodyClearance = support ? support.GetRadius() + state.Character.GetRadius() + 0.75f : 0f;
            // The first sighting of a leader takes its facing as the heading, with forward as the
            // fallback when that facing is nearly vertical.
            if (!leaderKnown)
            {
                lastLeaderPosition = leaderPosition;
                escortHeading = leader.transform.forward;
                escortHeading.y = 0;
                if (escortHeading.sqrMagnitude < 0.01f) escortHeading = Vector3.forward;
                escortHeading.Normalize();
                leaderStillSince = now; leaderKnown = true;
            }
            Vector3 movement = leaderPosition - lastLeaderPosition; movement.y = 0;
            Vector3 velocity = WolfEscortAnchor.Velocity(leader); velocity.y = 0;
            // Movement counts when the leader has moved over 0.25 m since the last record or is
            // faster than 0.5 m/s; heading prefers velocity over displacement.
            if (movement.sqrMagnitude > 0.0625f || velocity.sqrMagnitude > 0.25f)
            {
                leaderStillSince = now; lastLeaderPosition = leaderPosition;
                if (velocity.sqrMagnitude > 0.25f) escortHeading = velocity.normalized;
                else if (movement.sqrMagnitude > 0.01f) escortHeading = movement.normalized;
            }
            // The leader stays "moving" until 1.5 s pass without movement.
            bool leaderMoving = now - leaderStillSince < 1.5;
            RefreshFormation(now);
            float angle = Settings.FormationEnabled ? Mathf.PI * 2f * slot / memberCount : 0f;
            // slot 0 sits directly behind the leader; with four members slot 1 has angle π/2 and
            // lands on the leader's right.
            Vector3 slotDirection = Vector3.Cross(Vector3.up, escortHeading) * Mathf.Sin(angle) - escortHeading * Mathf.Cos(angle);
            float radius = EffectiveFormationRadius;
            Vector3 station = leaderPosition + slotDirection * radius;
            // Travel mode goes straight for the station and drops any wander plan on entry.
            if (leaderMoving || regroup || Mathf.Abs(state.transform.position.y - leaderPosition.y) > 0.8f
                || DistanceXZ(state.transform.position, leaderPosition) > radius + Settings.EscortWanderRadius + 1.5f)
            {
                if (!escortWasMoving) { hasWaypoint = false; pauseUntil = 0; InvalidatePath(); }
                escortWasMoving = true;
                Paused = false;
                return ReachableEscortDestination(now, leaderPosition, ProtectLeaderRoute(leaderPosition, station, slotDirection), support);
            }
            // Stopping discards the travel waypoint and pause so wandering starts fresh.
            if (escortWasMoving)
            {
                // Travel paths usually hug the slot radius. They are not acceptable destinations after stopping.
                hasWaypoint = false;
                pauseUntil = 0;
                escortWasMoving = false;
            }
            DryPatrol = true;
            // A wolf inside personal space or the mount clearance heads for its station at once
            // instead of continuing a wander plan.
            if (DistanceXZ(state.transform.position, leaderPosition) < Mathf.Max(Settings.PersonalSpace + 0.3f, escortBodyClearance))
            {
                hasWaypoint = false; pauseUntil = 0; Paused = false;
                return ReachableEscortDestination(now, leaderPosition, ProtectLeaderRoute(leaderPosition, station, slotDirection), support);
            }
            if (ContinueWaypoint(now)) return ReachableEscortDestination(now, leaderPosition, ProtectLeaderRoute(leaderPosition, waypoint, slotDirection), support);
            if (now < pauseUntil)
            {
                Paused = true;
                return pausePoint;
            }
            // Up to six wander candidates around the station are pushed outside the leader's
            // personal space and grounded with a 1.5 m tolerance; a deferred query ends the loop
            // early and falls through to a 2 s pause.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * Settings.EscortWanderRadius;
                Vector3 candidate = station + new Vector3(offset.x, 0, offset.y);
                candidate = OutsideLeader(leaderPosition, candidate, slotDirection);
                // With a positive wander radius, points within 1.8 m of the wolf are skipped as
                // not worth walking.
                if (Settings.EscortWanderRadius > 0 && DistanceXZ(candidate, state.transform.position) < 1.8f) continue;
                float patrolHeight = support ? WolfEscortAnchor.GroundHeightAt(support, candidate) : leaderPosition.y;
                if (!TryWalkPoint(candidate, patrolHeight, out candidate, 1.5f, true) || (support && !OutsideMountBody(support, candidate))) { if (!walkDeferred) continue; break; }
                BeginWaypoint(now, candidate);
                return ReachableEscortDestination(now, leaderPosition, ProtectLeaderRoute(leaderPosition, waypoint, slotDirection), support);
            }
            Pause(now, false);
            return pausePoint;
        }
        /// <summary>
        /// The wolf counts as arrived within the formation radius plus 1.5 m.
        /// </summary>
        internal float EscortArrivalRadius(double now)
        {
            RefreshFormation(now);
            return EffectiveFormationRadius + 1.5f;
        }
        /// <summary>
        /// Ring radius wide enough that members spaced max(2.5, 3×wolf radius) apart fit on its
        /// circumference, at least FormationRadius, capped at max(FormationRadius, 0.6×leash); on a
        /// mount it is never below clearance+0.75. Example: 12 members, spacing 2.5,
        /// FormationRadius 3, leash 10 gives 30/2π ≈ 4.77, under the cap of 6.
        /// </summary>
        private float EffectiveFormationRadius =>
            Mathf.Max(escortBodyClearance + (escortBodyClearance > 0 ? 0.75f : 0f),
                Mathf.Min(Mathf.Max(Settings.FormationRadius, memberCount * Mathf.Max(2.5f, state.Character.GetRadius() * 3f) / (Mathf.PI * 2f)),
                    Mathf.Max(Settings.FormationRadius, Settings.EscortLeashRadius * 0.6f)));
        /// <summary>
        /// Rebuilds the formation at most once per second from ready, adult, non-stationed, living
        /// wolves of the same commander; sorting by ZDOID string gives every member the same order
        /// and so a distinct slot.
        /// </summary>
        private void RefreshFormation(double now)
        {
            if (now < nextFormation) return;
            nextFormation = now + 1;
            formation.Clear();
            for (int i = 0; i < WolfState.All.Count; i++)
            {
                WolfState candidate = WolfState.All[i];
                if (!candidate || !candidate.Ready || candidate.IsCub || candidate.CommanderId != state.CommanderId || WolfPolicy.IsStationed(candidate.Mode)
                    || !candidate.Character || candidate.Character.IsDead()) continue;
                formation.Add(candidate);
            }
            formation.Sort((a, b) => a.Character.GetZDOID().ToString().CompareTo(b.Character.GetZDOID().ToString()));
            memberCount = Mathf.Max(1, formation.Count);
            // A wolf absent from the list takes slot 0 because IndexOf returns -1.
            slot = Mathf.Max(0, formation.IndexOf(state));
        }
        /// <summary>
        /// Arrival within 1.1 m horizontally and 2 m vertically starts an arrival pause. Progress
        /// counts only when the distance improves by more than 0.75 m and the wolf has moved at
        /// least 0.5 m since the last counted point, and each improvement resets the PatrolInterval
        /// deadline. Missing the deadline starts a 2 s pause and sets NoPatrolRoute.
        /// </summary>
        private bool ContinueWaypoint(double now)
        {
            // Paused is cleared first; callers set it again when they return a pause point.
            Paused = false;
            if (!hasWaypoint) return false;
            Vector3 position = state.transform.position;
            float distance = DistanceXZ(position, waypoint);
            if (distance <= 1.1f && Mathf.Abs(position.y - waypoint.y) < 2f)
            {
                Pause(now, true);
                return false;
            }
            if (distance < bestDistance - 0.75f && DistanceXZ(position, bestProgressPosition) >= 0.5f)
            {
                bestDistance = distance;
                bestProgressPosition = position;
                progressDeadline = now + Settings.PatrolInterval;
            }
            if (now < progressDeadline) return true;
            Pause(now, false);
            NoPatrolRoute = true;
            return false;
        }
        /// <summary>
        /// Progress tracking restarts from the current position, and failure flags and any guard
        /// search are cleared.
        /// </summary>
        private void BeginWaypoint(double now, Vector3 candidate)
        {
            waypoint = candidate;
            hasWaypoint = true;
            arrivedPause = false;
            NoPatrolRoute = RouteBlocked = RouteDeferred = false;
            ResetGuardSearch();
            Paused = false;
            bestDistance = DistanceXZ(state.transform.position, candidate);
            bestProgressPosition = state.transform.position;
            progressDeadline = now + Settings.PatrolInterval;
            InvalidatePath();
        }
        /// <summary>
        /// An arrival pause lasts a random time between PatrolPauseMin and PatrolPauseMax; a
        /// failure pause lasts 2 s; only arrival clears NoPatrolRoute.
        /// </summary>
        private void Pause(double now, bool arrived)
        {
            hasWaypoint = false;
            arrivedPause = arrived;
            Paused = true;
            pausePoint = state.transform.position;
            pauseUntil = now + (arrived ? UnityEngine.Random.Range(Settings.PatrolPauseMin, Settings.PatrolPauseMax) : 2.0);
            if (arrived) NoPatrolRoute = false;
        }
        /// <summary>
        /// Pushes the desired point out of the leader's personal space, using at least
        /// max(PersonalSpace+1, clearance+0.75) and the fallback direction when needed.
        /// </summary>
        private Vector3 OutsideLeader(Vector3 center, Vector3 desired, Vector3 fallback)
        {
            WorldPoint result = EscortPolicy.KeepOutsidePersonalSpace(Point(center), Point(desired),
                Mathf.Max(Settings.PersonalSpace + 1f, escortBodyClearance + 0.75f), Point(fallback));
            return new Vector3(result.X, result.Y, result.Z);
        }
        /// <summary>
        /// A wolf already inside the clearance is pushed out along its own bearing to clearance+1.
        /// Otherwise, if the straight path to the target passes within the clearance of the leader,
        /// the wolf's bearing is turned at most 40° toward the target so it circles around.
        /// Example: wolf 4 m behind and target 4 m ahead with clearance 2 gives a point 40° around
        /// at radius 4.
        /// </summary>
        private Vector3 ProtectLeaderRoute(Vector3 center, Vector3 desired, Vector3 fallback)
        {
            desired = OutsideLeader(center, desired, fallback);
            Vector3 wolf = state.transform.position - center, target = desired - center;
            wolf.y = target.y = 0; float clearance = Mathf.Max(Settings.PersonalSpace + 0.75f, escortBodyClearance);
            if (wolf.magnitude < clearance)
            {
                Vector3 outward = wolf.sqrMagnitude > 0.01f ? wolf.normalized : fallback.normalized;
                return center + outward * (clearance + 1f);
            }
            Vector3 segment = target - wolf;
            // Parameter of the point on the wolf-to-target segment closest to the leader, clamped
            // to the segment.
            float fraction = segment.sqrMagnitude > 0.01f ? Mathf.Clamp01(-Vector3.Dot(wolf, segment) / segment.sqrMagnitude) : 0f;
            if ((wolf + segment * fraction).magnitude >= clearance) return desired;
            float turn = Mathf.Clamp(Vector3.SignedAngle(wolf, target, Vector3.up), -40f, 40f);
            float distance = Mathf.Max(clearance + 1f, Mathf.Min(wolf.magnitude, target.magnitude));
            return center + Quaternion.AngleAxis(turn, Vector3.up) * wolf.normalized * distance;
        }

        /// <summary>
        /// Results are cached for 0.75 s while the center and desired point each move less than 1
        /// m. A direct route is tried only within 0.65 m of the leader's height and is accepted if
        /// no longer than 1.4× the straight distance plus 2 m, so 10 m allows 16 m. Otherwise it is
        /// compared with a path to the leader center, which can lead to a backtrack point along
        /// that path.
        /// </summary>
        private Vector3 ReachableEscortDestination(double now, Vector3 center, Vector3 desired, Character support)
        {
            if (now < nextEscortRoute && Vector3.Distance(center, escortRouteCenter) < 1f && Vector3.Distance(desired, escortRouteDesired) < 1f)
            {
                return escortRoutePoint;
            }
            nextEscortRoute = now + 0.75;
            escortRouteCenter = center; escortRouteDesired = desired;
            if (support) return ReachableMountedDestination(now, center, desired, support);
            bool nearLeaderLevel = Mathf.Abs(state.transform.position.y - center.y) < 0.65f;
            bool directRoute = nearLeaderLevel && TryWalkPoint(desired, center.y, out desired, 0.6f, DryPatrol);
            float directLength = directRoute ? WolfRouting.Length(state.transform.position, checkedPath) : float.PositiveInfinity;
            // A direct route within 40% plus two metres of the straight distance is taken immediately.
            if (directRoute && directLength <= Vector3.Distance(state.transform.position, desired) * 1.4f + 2f)
            {
                return CacheEscortRoute(now, desired, checkedPath);
            }
            formationPath.Clear();
            // The direct path is copied because the next TryWalkPoint overwrites checkedPath.
            if (directRoute) formationPath.AddRange(checkedPath);
            // Flags from the direct attempt are captured before the center attempt resets them; a
            // deferred direct attempt skips the center attempt since the budget is spent.
            bool centerDeferred = nearLeaderLevel && walkDeferred;
            bool centerDangerous = nearLeaderLevel && rejectedDangerousWalk;
            if (!centerDeferred && TryWalkPoint(center, center.y, out Vector3 leaderCenter, 1.5f, DryPatrol))
            {
                float fallbackLength = WolfRouting.Length(state.transform.position, checkedPath);
                // The direct route is kept if it is no more than max(2, 0.75×FormationRadius)
                // longer than the path to the leader.
                if (directRoute && directLength <= fallbackLength + Mathf.Max(2f, Settings.FormationRadius * 0.75f))
                {
                    return CacheEscortRoute(now, desired, formationPath);
                }
                escortRouteFacts.Clear();
                for (int i = 0; i < checkedPath.Count; i++) escortRouteFacts.Add(Point(checkedPath[i]));
                WorldPoint backtrack = EscortPolicy.BacktrackOnSameLevel(escortRouteFacts, Settings.FormationRadius, 0.45f);
                return CacheEscortRoute(now, new Vector3(backtrack.X, backtrack.Y, backtrack.Z), checkedPath);
            }
            centerDeferred |= walkDeferred;
            centerDangerous |= rejectedDangerousWalk;
            if (directRoute) return CacheEscortRoute(now, desired, formationPath);
            // With no route at all the wolf holds position if danger was seen, otherwise aims at
            // the leader without an approach path; the retry comes after 0.18 s when deferred,
            // else 0.75 s.
            escortRoutePoint = centerDangerous ? state.transform.position : center;
            approachGoal = escortRoutePoint; approachPath.Clear(); hasApproach = false;
            RouteDeferred = centerDeferred;
            nextApproachPlan = nextEscortRoute = now + (centerDeferred ? 0.18 : 0.75);
            return escortRoutePoint;
        }
        /// <summary>
        /// Mounted variant: heights come from the ground under the mount and endpoints must stay
        /// outside the mount body. A standoff on the formation ring along the wolf's bearing wins
        /// only when the direct route is missing or more than 2 m longer.
        /// </summary>
        private Vector3 ReachableMountedDestination(double now, Vector3 center, Vector3 desired, Character support)
        {
            float desiredHeight = WolfEscortAnchor.GroundHeightAt(support, desired);
            bool directRoute = TryWalkPoint(desired, desiredHeight, out Vector3 adjusted, 1.5f, DryPatrol) && OutsideMountBody(support, adjusted);
            float directLength = directRoute ? WolfRouting.Length(state.transform.position, checkedPath) : float.PositiveInfinity;
            if (directRoute && directLength <= Vector3.Distance(state.transform.position, adjusted) * 1.4f + 2f)
            {
                return CacheEscortRoute(now, adjusted, checkedPath);
            }
            formationPath.Clear(); if (directRoute) formationPath.AddRange(checkedPath);
            bool standoffDeferred = walkDeferred, standoffDangerous = rejectedDangerousWalk;
            Vector3 standoff = MountedStandoff(center, state.transform.position, desired, EffectiveFormationRadius);
            standoff.y = WolfEscortAnchor.GroundHeightAt(support, standoff);
            // The standoff is skipped when deferral already occurred or it lies within 0.75 m of
            // the desired point.
            if (!standoffDeferred && DistanceXZ(standoff, desired) > 0.75f
                && TryWalkPoint(standoff, standoff.y, out Vector3 safe, 1.5f, DryPatrol)
                && OutsideMountBody(support, safe))
            {
                float standoffLength = WolfRouting.Length(state.transform.position, checkedPath);
                if (!directRoute || directLength > standoffLength + 2f) return CacheEscortRoute(now, safe, checkedPath);
                return CacheEscortRoute(now, adjusted, formationPath);
            }
            standoffDeferred |= walkDeferred; standoffDangerous |= rejectedDangerousWalk;
            if (directRoute) return CacheEscortRoute(now, adjusted, formationPath);
            escortRoutePoint = standoffDangerous ? state.transform.position : standoff;
            approachGoal = escortRoutePoint; approachPath.Clear(); hasApproach = false;
            RouteDeferred = standoffDeferred;
            nextApproachPlan = nextEscortRoute = now + (standoffDeferred ? 0.18 : 0.75);
            return escortRoutePoint;
        }
        /// <summary>
        /// Uses the wolf's bearing from center, then the desired point's, then Vector3.back; the
        /// result keeps center's height. Example: center at origin, wolf at (3,0,4), radius 2 gives
        /// (1.2,0,1.6).
        /// </summary>
        internal static Vector3 MountedStandoff(Vector3 center, Vector3 wolf, Vector3 desired, float radius)
        {
            Vector3 outward = wolf - center; outward.y = 0;
            if (outward.sqrMagnitude < 0.01f) { outward = desired - center; outward.y = 0; }
            if (outward.sqrMagnitude < 0.01f) outward = Vector3.back;
            return center + outward.normalized * radius;
        }
        private bool OutsideMountBody(Character support, Vector3 endpoint)
        {
            return DistanceXZ(endpoint, support.transform.position) >= escortBodyClearance;
        }

        /// <summary>
        /// Stores the goal as the escort route and approach plan. The path is cut at the last
        /// segment passing within 1 cm of the goal and the goal appended; path A,B,C with the goal
        /// on B–C gives A,B,goal, and an empty path gives just the goal.
        /// </summary>
        private Vector3 CacheEscortRoute(double now, Vector3 goal, List<Vector3> path)
        {
            escortRoutePoint = goal; approachGoal = goal; approachDryOnly = DryPatrol; approachIndex = 0;
            approachPath.Clear();
            int end = path.Count - 1;
            for (int i = path.Count - 1; i > 0; i--)
            {
                Vector3 segment = path[i] - path[i - 1];
                float fraction = segment.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(goal - path[i - 1], segment) / segment.sqrMagnitude) : 0f;
                if ((path[i - 1] + segment * fraction - goal).sqrMagnitude <= 0.0001f) { end = i; break; }
            }
            for (int i = 0; i < end; i++) approachPath.Add(path[i]);
            approachPath.Add(goal);
            // nextApproachPlan one second out lets TryGetSafeApproach follow this plan without
            // replanning.
            hasApproach = true; RouteDeferred = RouteBlocked = false; nextApproachPlan = now + 1;
            return escortRoutePoint;
        }
        /// <summary>
        /// Tries walking first; a deferred walk returns false without attempting to swim. Otherwise
        /// it takes a swim step, reporting the straight-line distance as remaining. A goal moving
        /// 0.75 m or more drops the cached swim step.
        /// </summary>
        internal bool TryGetFoodApproach(Vector3 goal, out Vector3 next,
            out float remaining, out bool waterTravel)
        {
            waterTravel = false;
            if (!foodGoalKnown || Vector3.Distance(foodGoal, goal) >= 0.75f)
            {
                foodGoalKnown = true;
                foodGoal = goal;
                hasSwimStep = false;
                nextSwimProbe = 0;
            }
            if (TryGetSafeApproach(goal, out next, out remaining)) { FoodApproachStatus = "walk"; return true; }
            if (RouteDeferred) { FoodApproachStatus = "deferred-walk"; return false; }
            if (TryWaterStep(WolfState.Now, goal, out next))
            {
                waterTravel = true; RouteBlocked = RouteDeferred = false;
                remaining = Vector3.Distance(state.transform.position, goal);
                FoodApproachStatus = "water:" + WaterStatus; return true;
            }
            RouteDeferred = WaterStatus == "deferred";
            FoodApproachStatus = RouteDeferred ? "deferred-water" : "blocked:" + WaterStatus;
            return false;
        }
        /// <summary>
        /// Replans when the goal moves 0.75 m or more, dryOnly changes, or the one-second timer
        /// expires, and otherwise reuses approachPath. Points within 0.5 m horizontally and 0.65 m
        /// vertically are skipped, never past the last. A deferred plan is retried after 0.12–0.22
        /// s. pathDistance is the distance to the next point plus the rest of the path.
        /// </summary>
        internal bool TryGetSafeApproach(Vector3 goal, out Vector3 next, out float pathDistance, bool dryOnly = false)
        {
            using var perf = WolfPerf.Measure();
            Vector3 position = state.transform.position; double now = WolfState.Now; next = position; pathDistance = float.PositiveInfinity; DirectApproach = false;
            if (Vector3.Distance(goal, approachGoal) >= 0.75f || dryOnly != approachDryOnly || now >= nextApproachPlan)
            {
                RouteDeferred = false; approachGoal = goal; approachDryOnly = dryOnly; nextApproachPlan = now + 1; approachIndex = 0; approachPath.Clear();
                hasApproach = TryWalkPoint(goal, goal.y, out Vector3 reached, 1.5f, dryOnly);
                // On a mount, a plan to the escort route point whose end lands inside the mount
                // body is discarded.
                if (hasApproach && escortSupport && Vector3.SqrMagnitude(goal - escortRoutePoint) < 0.01f && !OutsideMountBody(escortSupport, reached)) hasApproach = false;
                if (hasApproach) approachPath.AddRange(checkedPath);
                else if (walkDeferred)
                {
                    RouteDeferred = true;
                    nextApproachPlan = now + UnityEngine.Random.Range(0.12f, 0.22f);
                }
            }
            RouteBlocked = !hasApproach;
            if (!hasApproach) return false;
            while (approachIndex < approachPath.Count - 1 && DistanceXZ(position, approachPath[approachIndex]) < 0.5f && Mathf.Abs(position.y - approachPath[approachIndex].y) < 0.65f) approachIndex++;
            if (approachPath.Count == 0) { RouteBlocked = true; return false; }
            next = approachPath[approachIndex];
            if (dryOnly)
            {
                // Validate the immediate and committed steps.
                Vector3 immediate = position + Vector3.ClampMagnitude(next - position, 0.8f);
                bool dry = routing.StepIsDry(position, immediate, out string dryStatus);
                Vector3 velocity = state.Character.GetVelocity(); velocity.y = 0;
                // Above 0.2 m/s the next 0.3 s of travel, capped at 0.8 m, must also be dry.
                if (dry && velocity.sqrMagnitude > 0.04f) dry = routing.StepIsDry(position, position + Vector3.ClampMagnitude(velocity * 0.3f, 0.8f), out dryStatus);
                if (!dry)
                {
                    // A wet step drops the plan and waypoint and forces a replan on the next call.
                    DryRouteStatus = dryStatus; hasApproach = hasWaypoint = false; nextApproachPlan = 0;
                    RouteBlocked = true; return false;
                }
            }
            if (!WolfHazards.SegmentIsSafe(position, next, WolfHazards.NavigationClearance(state.Character)))
            {
                hasApproach = false; nextApproachPlan = 0; RouteBlocked = true; return false;
            }
            pathDistance = Vector3.Distance(position, next);
            for (int i = approachIndex + 1; i < approachPath.Count; i++) pathDistance += Vector3.Distance(approachPath[i - 1], approachPath[i]);
            DirectApproach = true;
            return true;
        }
        /// <summary>
        /// A spent query budget is reported as deferral, while an unloaded area is a plain failure.
        /// The raycast covers from 5 m above to 7 m below the expected height, and hits are tried
        /// in order of closeness to it. A hit must face upward (slope under about 49°), sit within
        /// tolerance, be dry and hazard-free, and lead to a path whose end lies within 2 m
        /// horizontally and 1 m vertically of it; that snapped end is returned.
        /// </summary>
        private bool TryWalkPoint(Vector3 candidate, float expectedHeight, out Vector3 destination, float maxHeightDifference = 6f, bool dryOnly = false)
        {
            destination = candidate;
            rejectedDangerousWalk = walkDeferred = false;
            if (!routing.QueryAvailable)
            {
                walkDeferred = true;
                return false;
            }
            if (!ZNetScene.instance || !ZoneSystem.instance || !Pathfinding.instance
                || !ZNetScene.instance.IsAreaReady(candidate) || !ZoneSystem.instance.IsZoneLoaded(candidate))
            {
                return false;
            }
            int hitCount = Physics.RaycastNonAlloc(new Vector3(candidate.x, expectedHeight + 5f, candidate.z),
                Vector3.down, groundHits, 12f, GroundMask, QueryTriggerInteraction.Ignore);
            // No hits means no ground; a full buffer may have dropped hits, so the point is
            // rejected.
            if (hitCount == 0 || hitCount >= groundHits.Length) return false;
            for (int i = 1; i < hitCount; i++)
            {
                RaycastHit key = groundHits[i]; int j = i - 1;
                // Sort hits by closeness to the expected height.
                while (j >= 0 && Mathf.Abs(groundHits[j].point.y - expectedHeight) > Mathf.Abs(key.point.y - expectedHeight)) { groundHits[j + 1] = groundHits[j]; j--; }
                groundHits[j + 1] = key;
            }
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = groundHits[i];
                if (!hit.collider || hit.normal.y < 0.65f || Mathf.Abs(hit.point.y - expectedHeight) > maxHeightDifference) continue;
                destination = hit.point;
                if (!WalkSurfaceSafe(destination))
                {
                    rejectedDangerousWalk = true;
                    continue;
                }
                if (!routing.Find(state.transform.position, destination, checkedPath, allowPhysicalShortcut: true))
                {
                    rejectedDangerousWalk |= routing.RejectedDanger;
                    // Running out of budget mid-search ends the search as deferred rather than
                    // trying further hits.
                    if (routing.BudgetExhausted) { walkDeferred = true; return false; }
                    continue;
                }
                if (checkedPath.Count == 0) continue;
                Vector3 snapped = checkedPath[checkedPath.Count - 1];
                if (DistanceXZ(snapped, destination) > 2f || Mathf.Abs(snapped.y - destination.y) > 1f
                    || Mathf.Abs(snapped.y - expectedHeight) > maxHeightDifference)
                {
                    continue;
                }
                if (!WalkSurfaceSafe(snapped))
                {
                    rejectedDangerousWalk = true;
                    continue;
                }
                if (dryOnly)
                {
                    bool dry = routing.PathIsDry(state.transform.position, checkedPath, out string dryStatus);
                    DryRouteStatus = dryStatus;
                    if (!dry) continue;
                }
                destination = snapped;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Usable ground lies at least 0.1 m above any liquid surface and is not flagged dangerous
        /// by WolfHazards.
        /// </summary>
        private static bool WalkSurfaceSafe(Vector3 point)
        {
            return Floating.GetLiquidLevel(point, 1f, LiquidType.All) <= point.y - 0.1f && !WolfHazards.IsDangerous(point, 0.35f);
        }
        private static WorldPoint Point(Vector3 p) { return new WorldPoint(p.x, p.y, p.z); }
        /// <summary>
        /// Horizontal distance; the vectors are struct copies, so zeroing y does not affect the
        /// caller's values.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
    }
}
