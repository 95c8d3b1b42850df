/*
 * Finds a nearby spot where a wolf's body can stand on continuous, supported floor, reached by a
 * walkable route with no wall across it, and away from liquid, lava, hazards and enabled wards.
 * Candidate points come from fixed spiral and ring patterns around a center. Each point is proven
 * by downward raycasts (TryFloor, TrySupportedFloor), a capsule overlap for occupants
 * (TryGeometry) and parallel linecasts between half-metre floor waypoints (CorridorClear). TryFind
 * tests up to 16 candidates in one call. Search spreads a larger pattern over many calls under a
 * fixed per-call budget and re-proves the chosen route before returning it. All raycast and
 * overlap queries share two static result buffers, whose contents are read right after each query.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using TorviTor.Core;

namespace TorviTor
{
    internal static class WolfRescuePlacement
    {
        /// <summary>
        /// Largest height difference TryFloor accepts between a hit and the expected floor. It also
        /// sizes the ray, which starts 0.7 m above the expected height and spans 1.4 m, so it
        /// reaches 0.7 m below.
        /// </summary>
        private const float FloorTolerance = 0.6f;
        /// <summary>
        /// Gap kept between the floor and the bottom of the placed body, so the occupancy capsule
        /// in TryGeometry, whose mask includes the ground layers, does not overlap the floor it
        /// stands on.
        /// </summary>
        private const float SoleOffset = 0.08f;
        /// <summary>
        /// True only when both scene systems exist and the position's area and zone are loaded.
        /// Step passes it to StepGeometry as the areaReady callback.
        /// </summary>
        private static bool AreaReady(Vector3 position) =>
            ZNetScene.instance && ZoneSystem.instance &&
            ZNetScene.instance.IsAreaReady(position) && ZoneSystem.instance.IsZoneLoaded(position);

        /// <summary>
        /// Finds where the route to a candidate begins. Floor under the anchor within
        /// FloorTolerance of its height wins outright. Otherwise one probe toward the candidate
        /// must have a full supported footprint and a clear corridor back to the anchor. Failure
        /// reasons carry an "anchor-" prefix.
        /// </summary>
        private static bool TryCorridorStart(Vector3 anchor, Vector3 candidate, float radius,
            float height, Func<Vector3, bool> areaReady, out Vector3 start, out string reason)
        {
            start = anchor;
            reason = "anchor-missing-floor";
            if (TryFloor(anchor, anchor.y, out var anchorFloor))
            {
                start.y = anchorFloor;
                return true;
            }

            var toward = candidate - anchor;
            toward.y = 0f;
            var horizontal = toward.magnitude;
            // A candidate within 5 cm horizontally gives no direction to probe in.
            if (horizontal < 0.05f) return false;

            // A wall directly under a player leaves no valid floor directly underneath.
            // Examine an immediate approach point only; never accept a sudden cross-surface leap.
            var probe = anchor + toward / horizontal * Mathf.Min(.8f, horizontal);
            // The probe lies 0.8 m toward the candidate, or on it if nearer. For example, anchor
            // (0,y,0) and candidate (3,y,4) give a horizontal distance of 5 and a probe at
            // (0.48,y,0.64).
            if (!areaReady(probe)) { reason = "anchor-area-unavailable"; return false; }
            // The expected height is still the anchor's, so the probe's floor must lie within
            // FloorTolerance of where the wolf stands.
            if (!TrySupportedFloor(probe, anchor.y, radius, out anchorFloor, out _, out reason))
            {
                reason = "anchor-" + reason;
                return false;
            }

            start = new Vector3(probe.x, anchorFloor, probe.z);
            // Linking the anchor itself to the probe floor catches a wall between them that the
            // floor test alone would not see.
            if (!CorridorClear(anchor, start, radius, height))
            {
                reason = "anchor-separated-by-wall";
                return false;
            }
            reason = "nearby-anchor-support";
            return true;
        }

        /// <summary>
        /// Maps a search index to a point around center with y unchanged. Indexes 0-15 reuse the
        /// guard or roaming pattern, capped at 2.5 or 5.75 m and rotated by phase. Later indexes
        /// fill rings of 12 points, each ring 2.5 m farther out and capped at maximumRadius.
        /// </summary>
        internal static Vector3 ExpandedCandidateAt(Vector3 center, int index,
            float maximumRadius, bool guard, float phase)
        {
            if (index < 16)
            {
                var local = (guard
                    ? GuardCandidateAt(center, index, Mathf.Min(maximumRadius, 2.5f))
                    : CandidateAt(center, index, Mathf.Min(maximumRadius, 5.75f))) - center;
                // Rotates the offset about the vertical axis by phase radians, so searches with
                // different phases try different directions first.
                var sin = Mathf.Sin(phase);
                var cos = Mathf.Cos(phase);
                return center + new Vector3(local.x * cos - local.z * sin, 0f,
                    local.x * sin + local.z * cos);
            }

            var expandedIndex = index - 16;
            // Example: index 30, roaming, maximumRadius 20 gives expandedIndex 14 and ring 1. The
            // radius is min(20, 5.75 + 5) = 10.75, and the angle is 2 × 30° plus 0.381966 rad plus
            // phase.
            var ring = expandedIndex / 12;
            var radius = Mathf.Min(maximumRadius,
                (guard ? 2.5f : 5.75f) + (ring + 1) * 2.5f);
            // The per-ring angular offset staggers each ring against the one inside it.
            var angle = phase + expandedIndex % 12 * Mathf.PI / 6f + ring * 0.381966f;
            return center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
        }

        // Verify the route before accepting a candidate. Providing a last-known floor explicitly
        // prevents a downward raycast from hopping the wolf over a wall whose top surface is close.
        private static bool CorridorClear(Vector3 from, Vector3 to, float radius, float height)
        {
            // A tiny sphere at mid-body height over the start must not already be inside geometry.
            // Then three parallel linecasts at that height, one along the center and one offset to
            // each side by 0.65 of the radius, must all miss the ground layers.
            var horizontal = to - from;
            horizontal.y = 0f;
            var side = horizontal.sqrMagnitude > 0.0001f
                ? Vector3.Cross(horizontal.normalized, Vector3.up) * radius * 0.65f
                : Vector3.right * radius * 0.65f;
            // Example: radius 0.5 and height 1.2 give a lift of 0.6 m and side offsets of 0.325 m.
            // The lift is clamped to 0.35-0.9 m, and a zero-length route offsets along world
            // right.
            var lift = Vector3.up * Mathf.Clamp(height * 0.5f, 0.35f, 0.9f);
            return !Physics.CheckSphere(from + lift, 0.04f, GroundMask, QueryTriggerInteraction.Ignore) &&
                !Physics.Linecast(from + lift, to + lift, GroundMask, QueryTriggerInteraction.Ignore) &&
                !Physics.Linecast(from + lift + side, to + lift + side, GroundMask, QueryTriggerInteraction.Ignore) &&
                !Physics.Linecast(from + lift - side, to + lift - side, GroundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// One-shot search: tests up to 16 pattern points in order and returns the first that
        /// passes loading, footprint, occupancy, environment and line-of-sight checks. Each
        /// candidate's expected floor is center.y, and no route is traced. On failure, landing
        /// stays center and reason holds the last rejection.
        /// </summary>
        internal static bool TryFind(WolfState state, Vector3 center,
            out Vector3 landing, out string reason)
        {
            landing = center;
            reason = "area-unavailable";
            // Only the owning instance with a live character may search, and only from a ready
            // area.
            if (!state || !state.IsOwner || !state.Character ||
                !WolfState.IsFinite(center) || !ZNetScene.instance || !ZoneSystem.instance ||
                !ZNetScene.instance.IsAreaReady(center)) return false;
            var radius = Mathf.Max(.35f, state.Character.GetRadius());
            // Example: a character radius of 0.3 and height of 0.5 become 0.35 and 0.7, because
            // the radius has a floor and the height must fit two radii.
            var height = Mathf.Max(radius * 2f, state.Character.GetHeight());
            var stationed = WolfPolicy.IsStationed(state.Mode);
            // Preserve the original visible wander while reserving an outer ring for walls and
            // centered orbiting occupants. Stationed search begins on the home anchor, so keep
            // its immediate visible ring close too; the proven continuity test still applies.
            var innerRadius = stationed ? Mathf.Min(Settings.GuardRadius, 2.5f) : 5.75f;
            for (var candidateIndex = 0; candidateIndex < 16; candidateIndex++)
            {
                var candidate = stationed
                    ? GuardCandidateAt(center, candidateIndex, innerRadius)
                    : CandidateAt(center, candidateIndex, innerRadius);
                // Stationed candidates outside GuardRadius of the home point are skipped without
                // changing reason.
                if (stationed && HorizontalDistance(candidate, state.Home) > Settings.GuardRadius)
                    continue;
                if (!ZoneSystem.instance.IsZoneLoaded(candidate) || !ZNetScene.instance.IsAreaReady(candidate))
                {
                    reason = "area-unavailable";
                    continue;
                }
                // Passing the wolf's transform keeps its own colliders from counting as occupants.
                if (!TryGeometry(candidate, center.y, radius, height,
                    state.transform, out var supportedLanding, out reason)) continue;
                // A stationed anchor can remain exactly where this search began when the only
                // safe geometry is the current physical position.  Treat that as a no-op, not a
                // container reload: the reload was the infinite-loop primitive.
                if (stationed && Vector3.Distance(supportedLanding, state.transform.position) < .75f)
                {
                    // Only stationed searches reject landings within 0.75 m of the current
                    // position.
                    reason = "no-relocation";
                    continue;
                }
                if (!EnvironmentSafe(supportedLanding, radius, out reason)) continue;

                // Walls and doors are recognized terrain/structure occluders. Deliberately do not
                // include characters, items, pickables, or projectiles: Valheim doors can swing
                // through this mask, and Lox can wander through candidates without their life safety
                // depending on chasing. The final landing is still rejected if its own body overlaps.
                if (Physics.Linecast(center + Vector3.up * .75f,
                    supportedLanding + Vector3.up * .75f, GroundMask,
                    QueryTriggerInteraction.Ignore))
                {
                    reason = "separated-by-wall";
                    continue;
                }
                // Ownership is read again, so a landing is returned only while this instance still
                // owns the wolf.
                if (!state.IsOwner)
                {
                    reason = "authority-changed";
                    return false;
                }
                landing = supportedLanding;
                reason = "safe";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Layers treated as floor and walls by every raycast and linecast here.
        /// </summary>
        private static readonly int GroundMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        /// <summary>
        /// Ground layers plus character layers. Any collider in the body capsule, other than the
        /// wolf's own, marks a landing occupied.
        /// </summary>
        private static readonly int OccupancyMask = GroundMask | LayerMask.GetMask("character",
            "character_net", "character_ghost");
        /// <summary>
        /// Reflected static field of PrivateArea, read by CheckEnvironment as the list of wards.
        /// </summary>
        private static readonly FieldInfo WardList = AccessTools.Field(typeof(PrivateArea),
            "m_allAreas");
        /// <summary>
        /// Reflected PrivateArea.IsEnabled, invoked only for wards whose horizontal reach covers
        /// the landing.
        /// </summary>
        private static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea),
            "IsEnabled");
        /// <summary>
        /// Shared result buffers for TryFloor and TryGeometry. A query that fills one completely is
        /// treated as failure, because further hits could have been dropped.
        /// </summary>
        private static readonly RaycastHit[] FloorHits = new RaycastHit[24];
        private static readonly Collider[] Occupants = new Collider[32];

        /// <summary>
        /// Outcome of one Search step. Pending means call again to continue. Found carries a
        /// landing. Exhausted means the search ended, and the next call starts a new one.
        /// </summary>
        internal enum Result
        {
            Pending,
            Found,
            Exhausted
        }

        // Incremental form of TryFind. Failed geometry from one older residence jump must not
        // constrain the next one. Bound every geometry test, not only the first guard candidate
        // per frame: a bad initial anchor can otherwise make an unbounded route scan stall.
        internal sealed class Search
        {
            internal bool InProgress => active;
            /// <summary>
            /// Work counters for the most recent call, zeroed at the start of each StepGeometry.
            /// The final counter covers the unbudgeted full re-trace done before Found.
            /// </summary>
            internal int CandidatesTestedLastStep { get; private set; }
            internal int SegmentsTestedLastStep { get; private set; }
            internal int FinalSegmentsTestedLastStep { get; private set; }
            /// <summary>
            /// Reports the last result, candidates tried against pattern size, the farthest radius
            /// tried, the call count and a tally of rejection reasons.
            /// </summary>
            internal string Summary => FormattableString.Invariant(
                $"search={lastResult} candidates={checkedCount}/{total} radius={searchedRadius:0.00}/{maximum:0.00}m steps={calls} finalChecks={FinalSegmentsTestedLastStep} rejects=[{String.Join(",", rejected.Select(p => p.Key + ":" + p.Value))}] last={lastReason}");
            /// <summary>
            /// Per-call budget: at most two candidates and four corridor segments. A trace cut off
            /// by the segment budget resumes in the next call and counts as one of its two
            /// candidates.
            /// </summary>
            private const int CandidatesPerStep = 2, SegmentsPerStep = 4;
            /// <summary>
            /// Waypoint spacing. Floor height may change by up to FloorTolerance between
            /// consecutive waypoints.
            /// </summary>
            private const float SegmentLength = .5f;
            private bool active, guard;
            /// <summary>
            /// tracing marks a route left half-traced by the last call. hasStateMode and stateMode
            /// let Step restart the search when the wolf's mode changes.
            /// </summary>
            private bool tracing, hasStateMode;
            private WolfMode stateMode;
            /// <summary>
            /// anchor is the center the current pattern was built around. previousFloor is the last
            /// proven waypoint, whose y is the expected height for the next one.
            /// </summary>
            private Vector3 anchor, candidate, routeStart, previousFloor;
            /// <summary>
            /// The parameters the current search began with; a change of more than 0.001 restarts
            /// it.
            /// </summary>
            private float maximum, bodyRadius, bodyHeight, searchedRadius;
            private readonly Dictionary<string, int> rejected = new();
            private string lastReason = "idle";
            private Result lastResult = Result.Exhausted;
            /// <summary>
            /// cursor is the next pattern index and total is the pattern size. generation is never
            /// reset, so each Begin gets a new phase.
            /// </summary>
            private int cursor, total, checkedCount, segment, segments, calls, generation;
            private float phase;
            /// <summary>
            /// Written by the environment callback built in Step so StepGeometry can tally the
            /// specific reason.
            /// </summary>
            private string currentEnvironmentReason;

            /// <summary>
            /// Makes the next StepGeometry Begin a new search. generation, and with it the next
            /// pattern's rotation, keeps advancing.
            /// </summary>
            internal void Reset()
            {
                active = tracing = hasStateMode = false;
                cursor = total = checkedCount = calls = 0;
                CandidatesTestedLastStep = SegmentsTestedLastStep =
                    FinalSegmentsTestedLastStep = 0;
                searchedRadius = 0f;
                rejected.Clear();
                lastReason = "reset";
                lastResult = Result.Exhausted;
            }

            /// <summary>
            /// Runs one budgeted step for a live wolf. After a Found it re-checks ownership,
            /// loading, the home radius for stationed wolves and the environment. It ends the
            /// search with that reason if any check fails.
            /// </summary>
            internal Result Step(WolfState state, Vector3 center, out Vector3 landing,
                out string reason)
            {
                landing = center;
                if (!state || !state.IsOwner || !state.Character)
                    return End("authority-unavailable", out reason);
                if (!WolfState.IsFinite(center) || !AreaReady(center))
                    return End("anchor-area-unavailable", out reason);
                // A mode change discards the old pattern, since stationed and roaming searches
                // differ in pattern and radius.
                if (hasStateMode && stateMode != state.Mode) Reset();
                hasStateMode = true;
                stateMode = state.Mode;
                var stationed = WolfPolicy.IsStationed(state.Mode);
                var maximumRadius = stationed ? Settings.GuardRadius
                    : Settings.EscortRescueRadius;
                // Body sizes use the same floors as TryFind. The lambda stores its reason in
                // currentEnvironmentReason for StepGeometry's tally.
                var stepResult = StepGeometry(center, state.transform.position,
                    Mathf.Max(.35f, state.Character.GetRadius()),
                    Mathf.Max(state.Character.GetRadius() * 2f, state.Character.GetHeight()),
                    state.transform, stationed, maximumRadius,
                    AreaReady, (p, r) => EnvironmentSafe(p, r, out currentEnvironmentReason),
                    out landing, out reason);
                if (stepResult != Result.Found) return stepResult;
                if (!state.IsOwner) return End("authority-changed", out reason);
                if (!AreaReady(center) || !AreaReady(landing)) return End("area-unavailable", out reason);
                // A 0.001 m slack absorbs float rounding at the boundary.
                if (stationed && HorizontalDistance(landing, state.Home) > Settings.GuardRadius + .001f)
                    return End("outside-home-radius", out reason);
                // bodyRadius was stored by Begin and equals the radius passed for this search.
                if (!EnvironmentSafe(landing, bodyRadius, out var environmentReason))
                    return End(environmentReason, out reason);
                return stepResult;
            }

            /// <summary>
            /// Advances the search by one budgeted slice, taking body size, position and the
            /// loading and environment tests as arguments. A candidate passes only if every
            /// waypoint has floor near the previous one and a clear corridor. It then needs
            /// support, occupancy, relocation, radius, environment and loading checks, and finally
            /// a full re-trace.
            /// </summary>
            internal Result StepGeometry(Vector3 center, Vector3 currentPosition,
                float radius, float height, Transform ignored,
                bool stationed, float maximumRadius, Func<Vector3, bool> areaReady,
                Func<Vector3, float, bool> environmentSafe,
                out Vector3 landing, out string reason)
            {
                landing = center;
                CandidatesTestedLastStep = SegmentsTestedLastStep =
                    FinalSegmentsTestedLastStep = 0;
                // Rejects non-finite input, a radius below 0.1 m, a height under two radii, a
                // maximum outside (0, 60] m, or missing callbacks.
                if (!WolfState.IsFinite(center) || !WolfState.IsFinite(currentPosition) ||
                    !Finite(maximumRadius) || maximumRadius <= 0f || maximumRadius > 60f ||
                    !Finite(radius) || radius < .1f || !Finite(height) ||
                    height < radius * 2f || areaReady == null || environmentSafe == null)
                    return End("invalid-search", out reason);
                if (!areaReady(center)) return End("anchor-area-unavailable", out reason);
                // Restarts when idle, when the mode kind changed, when the size or radius changed
                // by more than 0.001, or when the center drifted from the anchor by more than 1 cm
                // (stationed) or 2 m (roaming).
                if (!active || guard != stationed ||
                    Mathf.Abs(maximum - maximumRadius) > .001f ||
                    Mathf.Abs(bodyRadius - radius) > .001f ||
                    Mathf.Abs(bodyHeight - height) > .001f ||
                    Vector3.Distance(center, anchor) > (stationed ? .01f : 2f)) Begin(
                    center, stationed, maximumRadius, radius, height);

                calls++;
                // A resumed trace counts as one of this call's two candidates.
                var candidatesThisCall = tracing ? 1 : 0;
                var segmentsThisCall = 0;
                CandidatesTestedLastStep = candidatesThisCall;
                // A candidate picked as the second one still gets its first segment traced in the
                // same pass.
                while (candidatesThisCall < CandidatesPerStep && segmentsThisCall < SegmentsPerStep)
                {
                    if (!tracing)
                    {
                        if (cursor >= total) return End("candidates-exhausted", out reason);
                        candidate = ExpandedCandidateAt(anchor, cursor++, maximum,
                            guard, phase);
                        checkedCount++;
                        candidatesThisCall++;
                        CandidatesTestedLastStep = candidatesThisCall;
                        // Records the farthest pattern distance reached, for Summary.
                        searchedRadius = Mathf.Max(searchedRadius,
                            HorizontalDistance(candidate, anchor));
                        // A rejection here uses candidate budget but no segment budget.
                        if (!areaReady(candidate)) { Reject("candidate-area-unavailable"); continue; }

                        if (!TryCorridorStart(anchor, candidate, radius, height,
                            areaReady, out routeStart, out var routeReason))
                        {
                            Reject(routeReason);
                            continue;
                        }

                        previousFloor = routeStart;
                        // Example: routeStart 3.2 m from the candidate gives ceil(3.2 / 0.5) = 7
                        // waypoints about 0.46 m apart. The distance is capped at maximum.
                        segments = Mathf.Max(1, Mathf.CeilToInt(Mathf.Min(maximum,
                            HorizontalDistance(candidate, routeStart)) / SegmentLength));
                        segment = 0;
                        tracing = true;
                    }

                    // Only x and z of this point feed TryFloor, whose expected height is the
                    // previous waypoint's floor. The route may climb or drop gradually, but not by
                    // more than FloorTolerance per waypoint.
                    var point = Vector3.Lerp(routeStart, candidate,
                        (segment + 1f) / segments);
                    segmentsThisCall++;
                    SegmentsTestedLastStep = segmentsThisCall;
                    // Any failure drops this candidate's trace, and the loop picks the next
                    // candidate if budget remains.
                    if (!areaReady(point)) { Reject("corridor-area-unavailable"); tracing = false; continue; }
                    if (!TryFloor(point, previousFloor.y, out var floor))
                    { Reject("discontinuous-floor"); tracing = false; continue; }
                    var waypoint = new Vector3(point.x, floor, point.z);
                    if (!CorridorClear(previousFloor, waypoint, radius, height))
                    { Reject("separated-by-wall"); tracing = false; continue; }
                    previousFloor = waypoint;
                    // Until the last waypoint, keep tracing within this call's budget.
                    if (++segment < segments) continue;
                    tracing = false;

                    // The last waypoint's floor becomes the expected height for the footprint and
                    // occupancy test at the candidate.
                    if (!TryGeometry(candidate, floor, radius, height, ignored,
                        out var supportedLanding, out var supportReason))
                    { Reject(supportReason); continue; }
                    // A landing within 0.75 m of the current position would not move the wolf.
                    if (Vector3.Distance(supportedLanding, currentPosition) < .75f)
                    { Reject("no-relocation"); continue; }
                    // Measured from this call's center, not the anchor, since a roaming anchor may
                    // differ from the center by up to 2 m.
                    if (HorizontalDistance(supportedLanding, center) > maximumRadius + .001f)
                    { Reject("outside-current-radius"); continue; }
                    // Cleared so a reason from an earlier candidate is not reported if the
                    // callback leaves it unset.
                    currentEnvironmentReason = null;
                    if (!environmentSafe(supportedLanding, radius))
                    { Reject(currentEnvironmentReason ?? "unsafe-environment"); continue; }
                    if (!areaReady(supportedLanding)) { Reject("candidate-area-unavailable"); continue; }
                    // A delayed zone load can rewrite the anchor floor after the first segment has
                    // been accepted. Re-prove the actual corridor immediately before handoff so a
                    // hidden jump, discontinuity, or wall crossing is never rewarded as safety.
                    if (!RevalidateCorridor(radius, height, areaReady, out var revalidatedFloor,
                        out var revalidationReason) || !TryGeometry(candidate, revalidatedFloor,
                        radius, height, ignored, out supportedLanding, out revalidationReason))
                    { Reject("revalidation-" + revalidationReason); break; }
                    // Found clears active, so the next call begins a fresh, rotated pattern.
                    landing = supportedLanding;
                    active = false;
                    lastReason = reason = "safe";
                    lastResult = Result.Found;
                    return Result.Found;
                }
                // Budget spent or revalidation failed. cursor and any trace state are kept, and
                // the next call continues from them.
                lastReason = reason = "search-pending";
                lastResult = Result.Pending;
                return Result.Pending;
            }

            /// <summary>
            /// Re-traces the whole route in one pass, outside the per-call budget, from a freshly
            /// computed start to the current candidate. It returns the last waypoint's floor. It
            /// uses the same rules as the budgeted trace, so floor or walls that changed after
            /// earlier segments were proven fail here.
            /// </summary>
            private bool RevalidateCorridor(float radius, float height,
                Func<Vector3, bool> areaReady, out float floor, out string reason)
            {
                // Callers use floor only when this returns true.
                floor = anchor.y;
                FinalSegmentsTestedLastStep = 1;
                if (!areaReady(anchor)) { reason = "anchor-area-unavailable"; return false; }
                if (!TryCorridorStart(anchor, candidate, radius, height,
                    areaReady, out var start, out reason)) return false;

                var finalSegments = Mathf.Max(1, Mathf.CeilToInt(Mathf.Min(maximum,
                    HorizontalDistance(candidate, start)) / SegmentLength));
                var previous = start;
                for (var finalSegment = 1; finalSegment <= finalSegments; finalSegment++)
                {
                    FinalSegmentsTestedLastStep++;
                    // Fractions run from 1/n to n/n, so the first waypoint is one segment past
                    // start and the last is the candidate.
                    var point = Vector3.Lerp(start, candidate,
                        finalSegment / (float)finalSegments);
                    if (!areaReady(point)) { reason = "corridor-area-unavailable"; return false; }
                    if (!TryFloor(point, previous.y, out floor))
                    { reason = "discontinuous-floor"; return false; }
                    var waypoint = new Vector3(point.x, floor, point.z);
                    if (!CorridorClear(previous, waypoint, radius, height))
                    { reason = "separated-by-wall"; return false; }
                    previous = waypoint;
                }
                reason = "safe";
                return true;
            }

            /// <summary>
            /// Captures the parameters that define this search, sizes the pattern and clears the
            /// tallies.
            /// </summary>
            private void Begin(Vector3 center, bool stationed, float maximumRadius,
                float radius, float height)
            {
                anchor = center;
                guard = stationed;
                maximum = maximumRadius;
                bodyRadius = radius;
                bodyHeight = height;
                active = true;
                tracing = false;
                cursor = calls = checkedCount = 0;
                searchedRadius = 0f;
                rejected.Clear();
                // Each new search turns the pattern by a further 0.618034 rad, so repeated
                // searches from one spot try new directions first.
                phase = generation++ * .618034f;
                var innerRadius = stationed ? 2.5f : 5.75f;
                // Example: roaming with maximumRadius 20 needs ceil((20 - 5.75) / 2.5) = 6 outer
                // rings, so total is 16 + 72 = 88. A maximum at or below the inner radius leaves
                // only the 16 inner points.
                total = 16 + Mathf.Max(0, Mathf.CeilToInt(
                    (maximumRadius - innerRadius) / 2.5f)) * 12;
                lastResult = Result.Pending;
            }
            /// <summary>
            /// Records the reason as the latest one and increments its tally. It does not end the
            /// search.
            /// </summary>
            private void Reject(string reason)
            {
                lastReason = reason;
                rejected.TryGetValue(reason, out var n);
                rejected[reason] = n + 1;
            }
            /// <summary>
            /// Stops the search as Exhausted, so the next StepGeometry call begins anew.
            /// </summary>
            private Result End(string failure, out string reason)
            {
                active = tracing = false;
                lastReason = reason = failure;
                lastResult = Result.Exhausted;
                return Result.Exhausted;
            }
        }

        private static bool TryFloor(Vector3 candidate, float expectedHeight, out float floor) =>
            TryFloor(candidate, expectedHeight, out floor, out _);

        /// <summary>
        /// Roaming pattern. Each index turns 2.399963 rad further and cycles through distances of
        /// 2, 3.25, 4.5 and 5.75 m. MoveTowards clamps the point to maximumRadius. Example: index 5
        /// gives an angle of 12.0 rad and a distance of 3.25 m.
        /// </summary>
        internal static Vector3 CandidateAt(Vector3 center, int index, float maximumRadius)
        {
            var angle = index * 2.399963f;
            var distance = 2f + (index % 4) * 1.25f;
            var offset = new Vector3(Mathf.Sin(angle) * distance, 0f,
                Mathf.Cos(angle) * distance);
            return Vector3.MoveTowards(center, center + offset, maximumRadius);
        }

        // The ancestral spiral is ideal when space is open, but it routes near reload
        // colliders. Safety outranks visual variation: try the immediate ring, then a small
        // ring, before the original wider search. A sole spiral candidate remains possible
        // when geometry still clears, preserving a legal home even beside its collider.
        internal static Vector3 GuardCandidateAt(Vector3 center, int index,
            float maximumRadius)
        {
            if (index == 0) return center;
            // Index 0 is the center. Indexes 1-5 lie at 0.8 m, 6-10 at 1.6 m, and 11 and above at
            // 2.5 m, each capped at maximumRadius.
            var priority = (index - 1) / 5;
            var radius = Mathf.Min(maximumRadius, priority == 0 ? .8f :
                priority == 1 ? 1.6f : 2.5f);
            var angle = (index - 1) * 2.399963f;
            return center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
        }

        // Reject a nearby ground switch as well as a sloped or partially unsupported edge. Require the
        // four-point body footprint to confirm the same expected floor, not merely one ray.
        internal static bool TryGeometry(Vector3 candidate, float expectedHeight,
            float radius, float height, Transform ignored,
            out Vector3 landing, out string reason)
        {
            landing = candidate;
            reason = "invalid-position";
            if (!WolfState.IsFinite(candidate) || !Finite(expectedHeight) ||
                !Finite(radius) || !Finite(height) || radius < .1f || height < radius * 2f)
                return false;

            if (!TrySupportedFloor(candidate, expectedHeight, radius,
                out var supportedFloor, out var floorNormal, out reason)) return false;
            // A sphere resting on a plane with normal y sits radius / normal.y above it. Example:
            // radius 0.5 and normal.y 0.8 give an extra lift of 0.125 m.
            var slopeLift = radius * (1f / floorNormal.y - 1f);
            landing = new Vector3(candidate.x, supportedFloor + SoleOffset + slopeLift,
                candidate.z);

            // The capsule spans the body from landing up to landing + height, with both end
            // spheres inside that span.
            var occupantCount = Physics.OverlapCapsuleNonAlloc(
                landing + Vector3.up * radius, landing + Vector3.up * (height - radius),
                radius, Occupants, OccupancyMask, QueryTriggerInteraction.Ignore);
            // A full buffer may hide further colliders, so it counts as crowded.
            if (occupantCount >= Occupants.Length) { reason = "crowded"; return false; }
            for (var occupantIndex = 0; occupantIndex < occupantCount; occupantIndex++)
            {
                var occupant = Occupants[occupantIndex];
                // Colliders under the ignored transform belong to the body being placed. Destroyed
                // colliders are skipped.
                if (occupant && (!ignored || !occupant.transform.IsChildOf(ignored)))
                {
                    reason = "occupied";
                    return false;
                }
            }
            reason = "supported";
            return true;
        }

        /// <summary>
        /// Needs floor at the candidate plus four samples at 0.8 of the radius along ±x and ±z.
        /// Each sample must lie within 0.25 m of the plane through the center hit with that hit's
        /// normal.
        /// </summary>
        internal static bool TrySupportedFloor(Vector3 candidate, float expectedHeight,
            float radius, out float floor, out Vector3 normal, out string reason)
        {
            if (!TryFloor(candidate, expectedHeight, out floor, out normal))
            {
                reason = "missing-floor";
                return false;
            }
            var edge = radius * .8f;
            foreach (var direction in new[] {
                Vector3.right, Vector3.left, Vector3.forward, Vector3.back
            })
            {
                var offset = direction * edge;
                // Project the expected body floor onto the footprint sample. A wide vertical wall
                // faces the same direction as its flat top, but the sloped top crosses by mid-body
                // instead of sharing this expected plane. Do not substitute a whole-set maximum:
                // that would make a parapet wall's top lip look supported.
                var continuationHeight = floor - Vector3.Dot(normal, offset) / normal.y;
                // Example: normal (0.6, 0.8, 0) and a +x offset of 0.4 give 0.24 / 0.8 = 0.3, so
                // the sample must sit near floor - 0.3. On flat ground every sample must be near
                // floor itself.
                if (!TryFloor(candidate + offset, continuationHeight, out var edgeFloor) ||
                    Mathf.Abs(edgeFloor - continuationHeight) > .25f)
                { reason = "unsupported-edge"; return false; }
            }
            reason = "supported";
            return true;
        }

        /// <summary>
        /// Casts one ray down from 0.7 m above expectedHeight for 1.4 m. It keeps the hit nearest
        /// expectedHeight that faces upward (normal.y ≥ 0.7), has no rigidbody, and belongs to no
        /// Ship or Character.
        /// </summary>
        private static bool TryFloor(Vector3 candidate, float expectedHeight, out float floor,
            out Vector3 normal)
        {
            floor = 0f;
            normal = Vector3.up;
            var upperBound = expectedHeight + FloorTolerance + .1f;
            var hitCount = Physics.RaycastNonAlloc(
                new Vector3(candidate.x, upperBound, candidate.z), Vector3.down, FloorHits,
                1.4000001f, GroundMask,
                QueryTriggerInteraction.Ignore);
            // No hits, or a full buffer that may have dropped some, counts as no floor.
            if (hitCount == 0 || hitCount >= FloorHits.Length) return false;

            // Choose the surface whose height is nearest the supplied surface instead of simply
            // accepting the first ray hit. This preserves normal terrain and stairs while
            // rejecting walls, barrels, ships, ladders, and other nearby geometry.
            var selectedDelta = FloorTolerance + .001f;
            // selectedDelta starts just above FloorTolerance, so a hit more than 0.6 m from
            // expectedHeight is never chosen.
            var found = false;
            for (var i = 0; i < hitCount; i++)
            {
                var hit = FloorHits[i];
                var delta = Mathf.Abs(hit.point.y - expectedHeight);
                if (hit.collider && !hit.rigidbody && hit.normal.y >= .7f &&
                    delta < selectedDelta &&
                    !hit.collider.GetComponentInParent<Ship>() &&
                    !hit.collider.GetComponentInParent<Character>())
                {
                    selectedDelta = delta;
                    floor = hit.point.y;
                    normal = hit.normal;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Treats the landing as outdoors: lava is tested, and wards block by horizontal distance
        /// alone.
        /// </summary>
        internal static bool EnvironmentSafe(Vector3 landing, float radius, out string reason)
        {
            return CheckEnvironment(landing, radius, false, out reason);
        }

        // Only an established arena portal may treat its own generated cavity as interior. The
        // orientation-based inverse is deliberately not public because it can misread dense
        // terrain as shelter from weather, lava, and hazards.
        internal static bool PortalEnvironmentSafe(Vector3 landing, float radius)
        {
            // An interior landing skips the lava test and ignores wards far above or below it.
            return CheckEnvironment(landing, radius, Character.InInterior(landing), out _);
        }

        /// <summary>
        /// Tests liquid, then lava and hazards, then wards. reason names the first test that fails.
        /// </summary>
        private static bool CheckEnvironment(Vector3 landing, float radius,
            bool interior, out string reason)
        {
            reason = "liquid";
            // A liquid surface higher than 0.15 m below the landing counts as wet.
            if (Floating.GetLiquidLevel(landing, 1f, LiquidType.All) > landing.y - .15f)
                return false;
            reason = "hazard";
            if ((!interior && ZoneSystem.instance.IsLava(landing, true)) ||
                WolfHazards.IsDangerous(landing, radius))
                return false;
            reason = "ward";

            if (WardList.GetValue(null) is List<PrivateArea> wards)
                for (var i = 0; i < wards.Count; i++)
                {
                    var ward = wards[i];
                    // Interior landings skip wards whose vertical offset exceeds the ward radius
                    // plus the body radius.
                    if (!ward || interior && Mathf.Abs(ward.transform.position.y - landing.y) > ward.m_radius + radius)
                        continue;
                    // A ward blocks when its radius plus the body radius reaches the landing
                    // horizontally and it is enabled. The reflected enabled check runs only after
                    // the distance test passes.
                    if (HorizontalDistance(ward.transform.position, landing) <=
                        ward.m_radius + radius && (bool)WardEnabled.Invoke(ward, null))
                        return false;
                }
            reason = "safe";
            return true;
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            // Vector3 parameters are copies, so zeroing y leaves the caller's vectors unchanged.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// NaN and both infinities fail.
        /// </summary>
        private static bool Finite(float value) =>
            !(float.IsNaN(value) || float.IsInfinity(value));
    }
}
