/*
 * Watches a character for active burning areas, boiling water and lava, plans an escape point with
 * a route out of them, and offers static checks that other code uses to vet points, segments and
 * paths against the same hazards. Update is meant to be called each frame with the current time
 * and drives the per-instance state: it becomes active on danger, plans an exit (normally at most
 * once a second), drops exits that stop making progress or turn unsafe, and releases control after
 * standing safely at the exit for a moment. TryGetSteeringPoint then hands out the current route
 * waypoint and rechecks the straight line to it, forcing a replan when that line is unsafe. Land
 * exits come from the pathfinder, swim exits from a physics-checked march toward shore. Static
 * caches of burning volumes, the current heightmap tile and a per-frame swim physics budget are
 * shared by every instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorviTor
{
    /// <summary>
    /// Shared environmental-hazard policy: recognises active burning areas, boiling water
    /// and lava, finds escape routes out of them, and checks routes against them.
    /// Native damage remains unchanged.
    /// </summary>
    internal sealed class WolfHazards
    {
        // Per-frame cap on physics queries spent planning swim exits. Heavier work is
        // deferred to a later frame.
        private const int SwimPhysicsPerFrame = 1024;
        /// <summary>
        /// Physics queries already spent on swim planning in frame swimPhysicsFrame;
        /// TakeSwimPhysics zeroes it when the frame changes.
        /// </summary>
        private static int swimPhysicsUsed;
        /// <summary>
        /// A null character falls back to 0.35, giving 0.35 + 0.25 = 0.6; a body radius of 1.2
        /// clamps to 0.8, giving 1.05.
        /// </summary>
        internal static float NavigationClearance(Character character)
        {
            // Body radius clamped to a sane range plus a small extra margin.
            return Mathf.Clamp(character ? character.GetRadius() : 0.35f, 0.3f, 0.8f) + 0.25f;
        }
        /// <summary>
        /// Pairs a burning collider with a bounds snapshot taken when the list is rebuilt. The
        /// collider is kept so callers can check it is still alive and run exact closest-point and
        /// penetration tests after the cheap bounds test.
        /// </summary>
        private readonly struct BurningVolume
        {
            internal readonly Collider Collider;
            internal readonly Bounds Bounds;

            internal BurningVolume(Collider collider)
            {
                Collider = collider;
                Bounds = collider.bounds;
            }
        }

        private readonly WolfState state;
        private readonly BaseAI ai;
        private readonly CapsuleCollider body;
        /// <summary>
        /// Scratch list that receives every pathfinder result and every swim leg under test; it is
        /// overwritten per candidate, so the winning route is copied into escapeRoute.
        /// </summary>
        private readonly List<Vector3> path = new List<Vector3>();
        /// <summary>
        /// Waypoints of the chosen exit, ending at escapePoint; escapeCorner indexes the one
        /// currently steered toward.
        /// </summary>
        private readonly List<Vector3> escapeRoute = new List<Vector3>();
        /// <summary>
        /// Fixed buffer for TryGround; a completely filled buffer is rejected because further hits
        /// may have been dropped.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[24];
        private Vector3 escapePoint;
        /// <summary>
        /// Position and route length at the last recorded progress; together with progressUntil
        /// they form a watchdog on the current exit.
        /// </summary>
        private Vector3 progressPosition;
        /// <summary>
        /// An exit abandoned for lack of progress; until failedExitUntil, land candidates near it
        /// get a 12 m penalty and swim candidates near it are skipped.
        /// </summary>
        private Vector3 failedExit;
        private float bestEscapeDistance;
        /// <summary>
        /// Earliest time of the next exit search; Update sets it one second ahead, and TryFindExit
        /// pulls it in when it stops early for budget reasons.
        /// </summary>
        private double nextPlan;
        private double progressUntil;
        private double safeUntil;
        private double failedExitUntil;
        private int escapeCorner;
        /// <summary>
        /// Resume index into the ring-and-direction candidate search, so a search cut short by
        /// budget continues at the same candidate on a later call.
        /// </summary>
        private int exitCandidate;
        private bool active;
        private bool hasPoint;
        /// <summary>
        /// True while standing at the reached exit and waiting for safeUntil before releasing
        /// control.
        /// </summary>
        private bool settling;
        /// <summary>
        /// Latched once the character stands clear of hazards; after that, any steering line that
        /// re-enters danger is rejected.
        /// </summary>
        private bool leftDanger;
        /// <summary>
        /// Whether the current search is the swim search; a change restarts exitCandidate, since
        /// the index means different rings in each mode.
        /// </summary>
        private bool swimmingEscape;
        /// <summary>
        /// Layers probed for walkable ground and swept for obstacles on direct land exits.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "terrain");
        /// <summary>
        /// Swim legs also collide with vehicle colliders, so a route cannot pass through them.
        /// </summary>
        private static readonly int SwimSolidMask = GroundMask |
            LayerMask.GetMask("vehicle");
        /// <summary>
        /// Five rings of eight directions give 40 swim candidates, nearest first; the largest
        /// radius also caps the length of a swim leg.
        /// </summary>
        private static readonly float[] SwimExitRadii = { 2.5f, 5f, 9f, 15f, 24f };
        private static int swimPhysicsFrame = -1;

        // Refresh the list at most once per Unity frame.
        private static readonly List<BurningVolume> BurningVolumes =
            new List<BurningVolume>();
        private static Heightmap groundTile;
        private static bool tileCanHaveLava;
        /// <summary>
        /// Starts at -1 so the first query in any frame rebuilds the list.
        /// </summary>
        private static int burningFrame = -1;

        /// <summary>
        /// body stays null when state or its character is missing, and TouchesActiveBurning then
        /// reports no contact.
        /// </summary>
        internal WolfHazards(WolfState state, BaseAI ai)
        {
            this.state = state;
            this.ai = ai;
            body = state != null && state.Character
                ? state.Character.GetComponent<CapsuleCollider>()
                : null;
        }

        /// <summary>
        /// True when the exit should be steered toward without pathfinder routing: for every swim
        /// exit and for straight-line fallback exits.
        /// </summary>
        internal bool DirectSteering { get; private set; }
        /// <summary>
        /// True only on the Update call that picked a new exit; cleared at the start of every
        /// Update.
        /// </summary>
        internal bool DestinationChanged { get; private set; }
        internal bool HasDestination => hasPoint;

        /// <summary>
        /// Also zeroes failedExitUntil, so the penalty on a timed-out exit lasts only until the
        /// episode ends; escapePoint and the progress fields are left as they are, but they are
        /// rewritten before they are read again.
        /// </summary>
        internal void Reset()
        {
            active = false;
            hasPoint = false;
            settling = false;
            DirectSteering = false;
            DestinationChanged = false;
            leftDanger = false;
            swimmingEscape = false;
            nextPlan = 0;
            progressUntil = 0;
            safeUntil = 0;
            failedExitUntil = 0;
            escapeRoute.Clear();
            escapeCorner = 0;
            exitCandidate = 0;
        }

        /// <summary>
        /// Returns true while hazard handling owns movement, with destination set to the escape
        /// point, or to the current position while settling or still planning. Returns false, with
        /// destination at the current position, when nothing needs doing.
        /// </summary>
        internal bool Update(double now, out Vector3 destination)
        {
            using (WolfPerf.Measure())
            {
                DestinationChanged = false;
                destination = state ? state.transform.position : Vector3.zero;

                // Any failed precondition clears all state, so nothing left over from an earlier
                // episode is reused after ownership, settings or death change.
                if (!Settings.AvoidHazards || !state || !state.Ready || !state.IsOwner ||
                    !state.Character || state.Character.IsDead() || !ai)
                {
                    Reset();
                    return false;
                }

                Vector3 position = state.transform.position;
                float radius = BodyRadius;
                Vector3 ignored;
                // Danger is a burning volume within radius + 0.25 of the feet, the collider
                // actually overlapping one, or exposure to a liquid hazard.
                bool danger = NearActiveBurning(position, radius + 0.25f, out ignored) ||
                              TouchesActiveBurning() ||
                              WolfLiquidHazards.IsExposed(state.Character);
                // Once active, handling continues after danger ends until the exit is reached and
                // the settle time has passed.
                if (!active && !danger)
                    return false;

                // A new episode plans immediately and starts the candidate scan from the
                // beginning.
                if (!active)
                {
                    active = true;
                    nextPlan = 0;
                    exitCandidate = 0;
                }

                if (hasPoint)
                {
                    AdvanceEscapeCorner(position);
                    float remainingDistance = RemainingEscapeDistance(position);
                    // Progress needs the remaining route to shrink by more than 0.25 and the body
                    // to have moved at least 0.25 since the last mark. With best 10 and remaining
                    // 9.7 after moving 0.3, best becomes 9.7 and the deadline moves to now + 3.
                    if (remainingDistance < bestEscapeDistance - 0.25f &&
                        Vector3.Distance(position, progressPosition) >= 0.25f)
                    {
                        bestEscapeDistance = remainingDistance;
                        progressPosition = position;
                        progressUntil = now + 3.0;
                    }

                    // The exit is rechecked every frame, so a hazard spreading onto it drops the
                    // exit and forces a replan.
                    bool exitBecameUnsafe = IsDangerous(escapePoint, radius + 0.3f);
                    if (exitBecameUnsafe || now >= progressUntil)
                    {
                        // Only a timeout marks the exit as failed; an exit that merely turned
                        // unsafe is dropped with no penalty.
                        if (now >= progressUntil)
                        {
                            failedExit = escapePoint;
                            failedExitUntil = now + 6.0;
                        }
                        hasPoint = false;
                        settling = false;
                        nextPlan = 0;
                    }
                    else if (!danger && DistanceXZ(position, escapePoint) < 1f &&
                             Mathf.Abs(position.y - escapePoint.y) < 1.2f)
                    {
                        if (!settling)
                        {
                            settling = true;
                            safeUntil = now + 0.75;
                        }
                        if (now >= safeUntil)
                        {
                            Reset();
                            return false;
                        }
                        destination = position;
                        return true;
                    }
                }

                // Danger returning during the settle wait cancels it; the arrival branch above
                // cannot run while danger is present.
                if (settling && danger)
                {
                    settling = false;
                }

                // Danger ended before any exit was found, so the episode ends.
                if (!hasPoint && !danger)
                {
                    Reset();
                    return false;
                }

                if (!hasPoint && now >= nextPlan)
                {
                    // Candidates are grounded and hazard-tested before any pathfinder
                    // work is requested.
                    nextPlan = now + 1.0;
                    Vector3 exit;
                    bool direct;
                    if (TryFindExit(position, now, out exit, out direct))
                    {
                        hasPoint = true;
                        escapePoint = exit;
                        DirectSteering = direct;
                        DestinationChanged = true;
                        progressPosition = position;
                        escapeCorner = 0;
                        // Corners already within reach are skipped before measuring, so the first
                        // progress baseline does not count them.
                        AdvanceEscapeCorner(position);
                        bestEscapeDistance = RemainingEscapeDistance(position);
                        // Records whether the character already stands clear at planning time;
                        // TryGetSteeringPoint uses this to reject lines back into danger.
                        leftDanger = !IsDangerous(position, radius + 0.15f) &&
                            !WolfLiquidHazards.IsExposed(state.Character);
                        progressUntil = now + 3.0;
                    }
                }

                // With no exit yet, the destination is the current position so the caller holds
                // still while planning continues.
                destination = hasPoint ? escapePoint : position;
                return true;
            }
        }

        /// <summary>
        /// Returns false with no route, while settling, or when the straight line to the current
        /// waypoint is unsafe; in that last case the exit is dropped and a replan is forced on the
        /// next Update.
        /// </summary>
        internal bool TryGetSteeringPoint(out Vector3 point)
        {
            point = state ? state.transform.position : Vector3.zero;
            if (!hasPoint || settling || !state || escapeRoute.Count == 0)
                return false;

            Vector3 position = state.transform.position;
            AdvanceEscapeCorner(position);
            point = escapeRoute[escapeCorner];
            float clearance = BodyRadius + 0.15f;
            bool exposedStart = WolfLiquidHazards.IsExposed(state.Character);
            // The latch persists across calls, so once clear, a later position back in danger
            // makes sample 0 fail the line.
            if (!IsDangerous(position, clearance) && !exposedStart)
                leftDanger = true;
            bool departedDanger = leftDanger;

            // Samples every 0.25 m including both ends; a 1.1 m line gives ceil(4.4) = 5 steps and
            // six points.
            int samples = Mathf.Max(1,
                Mathf.CeilToInt(Vector3.Distance(position, point) / 0.25f));
            for (int i = 0; i <= samples; i++)
            {
                Vector3 sample = Vector3.Lerp(position, point, i / (float)samples);
                bool boiling = WolfLiquidHazards.IsBoilingWater(sample);
                // Land escapes may never cross boiling water and swim escapes may never cross
                // lava, regardless of where the line starts.
                if ((!swimmingEscape && boiling) ||
                    (swimmingEscape && LavaAtFeet(sample)))
                {
                    hasPoint = false;
                    nextPlan = 0;
                    return false;
                }
                // Sample 0 counts as dangerous when exposedStart is set.
                bool sampleDangerous = boiling || IsDangerous(sample, clearance) ||
                    (i == 0 && exposedStart);
                // A line may start in danger, but once any sample (or an earlier position) was
                // clear, any later dangerous sample invalidates it.
                if (sampleDangerous && departedDanger)
                {
                    hasPoint = false;
                    nextPlan = 0;
                    return false;
                }
                if (!sampleDangerous)
                    departedDanger = true;
            }
            return true;
        }

        /// <summary>
        /// Never moves past the last waypoint, so escapeRoute[escapeCorner] is valid whenever the
        /// route is non-empty; several close waypoints can be passed in one call.
        /// </summary>
        private void AdvanceEscapeCorner(Vector3 position)
        {
            // Advance only when reached at this waypoint's own elevation.
            while (escapeCorner < escapeRoute.Count - 1 &&
                   DistanceXZ(position, escapeRoute[escapeCorner]) < 0.35f &&
                   Mathf.Abs(position.y - escapeRoute[escapeCorner].y) < 0.6f)
            {
                escapeCorner++;
            }
        }

        /// <summary>
        /// Sums the distance from position to the current waypoint and then along the remaining
        /// waypoints. From (0,0,0) with waypoints (3,0,0) and (3,0,4) this gives 3 + 4 = 7; an
        /// empty route gives 0.
        /// </summary>
        private float RemainingEscapeDistance(Vector3 position)
        {
            float distance = 0f;
            for (int i = escapeCorner; i < escapeRoute.Count; i++)
            {
                distance += Vector3.Distance(position, escapeRoute[i]);
                position = escapeRoute[i];
            }
            return distance;
        }

        /// <summary>
        /// Same clamp as NavigationClearance but without the extra margin; it reads state.Character
        /// directly, so callers must already have checked it.
        /// </summary>
        private float BodyRadius
        {
            get { return Mathf.Clamp(state.Character.GetRadius(), 0.3f, 0.8f); }
        }

        /// <summary>
        /// Tests the real collider shape instead of a foot point, so a burning volume touching any
        /// part of the body counts as danger.
        /// </summary>
        private bool TouchesActiveBurning()
        {
            if (!body || !body.enabled || !body.gameObject.activeInHierarchy)
                return false;

            // Cheap bounds rejection first, then an exact penetration test.
            RefreshBurningVolumes();
            Bounds bodyBounds = body.bounds;
            Transform bodyTransform = body.transform;
            for (int i = 0; i < BurningVolumes.Count; i++)
            {
                BurningVolume volume = BurningVolumes[i];
                if (!bodyBounds.Intersects(volume.Bounds))
                    continue;
                Collider collider = volume.Collider;
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy)
                    continue;
                Transform colliderTransform = collider.transform;
                if (Physics.ComputePenetration(body, bodyTransform.position,
                        bodyTransform.rotation, collider, colliderTransform.position,
                        colliderTransform.rotation, out Vector3 ignoredDirection,
                        out float ignoredDistance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Land search: three rings of 2.5, 4.5 and 7 m, eight directions each, fanned around the
        /// direction away from fire. Each sample is grounded and hazard-tested, then pathfound. The
        /// path must start near the character, end near the sample on a safe spot, and stay safe.
        /// The shortest path wins. If no path qualifies, straight 2.5 m exits are tried instead.
        /// </summary>
        private bool TryFindExit(Vector3 position, double now, out Vector3 result, out bool direct)
        {
            result = position;
            direct = false;
            if (!ZoneSystem.instance || !ZNetScene.instance)
                return false;

            // Swim mode only applies when the character can swim, is in water rather than lava,
            // and the liquid is an actual hazard.
            bool swimming = state.Character.m_canSwim && state.Character.InWater() &&
                !state.Character.InLava() && WolfLiquidHazards.IsExposed(state.Character);
            if (swimmingEscape != swimming)
            {
                swimmingEscape = swimming;
                exitCandidate = 0;
            }
            if (swimming)
            {
                direct = true;
                return TryFindSwimExit(position, now, out result);
            }

            // Swimming escapes do not consult the land navmesh. Ordinary land escape
            // uses it, so the chosen route is one the agent can actually follow.
            if (!Pathfinding.instance)
                return false;

            // Prefers moving away from the nearest burning volume, then backward from the facing
            // direction, then world forward; the vector is flattened before normalising.
            Vector3 awayDirection = AwayFromBurning(position);
            if (awayDirection.sqrMagnitude < 0.01f)
                awayDirection = -state.transform.forward;
            awayDirection.y = 0;
            if (awayDirection.sqrMagnitude < 0.01f)
                awayDirection = Vector3.forward;
            awayDirection.Normalize();

            float best = float.MaxValue;
            bool found = false;
            int pathAttempts = 0;
            for (int candidate = exitCandidate; candidate < 24; candidate++)
            {
                int index = candidate / 8;
                int angle = candidate % 8;
                // Candidate order within a ring is offsets 0, +45, -45, +90, -90, +135, -135 and
                // 180 degrees from awayDirection.
                float distance = index == 0 ? 2.5f : index == 1 ? 4.5f : 7f;
                // A route no longer than this ring's radius cannot be beaten by it.
                if (angle == 0 && found && best <= distance)
                    break;
                // Stored before the budget check so a cut-short search resumes at this same
                // candidate.
                exitCandidate = candidate;
                if (pathAttempts >= 4 || !WolfRouting.SharedBudget.Available(
                        Time.frameCount, true))
                {
                    // With an exit already found, the best so far is returned and the unexamined
                    // candidates are abandoned; otherwise nextPlan = now lets the next Update
                    // resume immediately instead of waiting a second.
                    if (found)
                        exitCandidate = 0;
                    else
                        nextPlan = now;
                    return found;
                }
                float offset = angle == 0 ? 0f :
                    ((angle % 2 == 1 ? 1f : -1f) * ((angle + 1) / 2) * 45f);
                Vector3 sample = position + Quaternion.AngleAxis(offset, Vector3.up) *
                    awayDirection * distance;
                if (!TryGround(sample, position.y, out sample) || IsDangerous(sample, BodyRadius + 0.75f))
                    continue;

                path.Clear();
                // Consumes one unit of the shared per-frame routing budget checked just above.
                WolfRouting.SharedBudget.TryTake(Time.frameCount, true);
                pathAttempts++;
                WolfPerf.CountPath();
                if (!Pathfinding.instance.GetPath(position, sample, path,
                        ai.m_pathAgentType, true, true, false) || path.Count == 0)
                    continue;
                // The pathfinder may snap the start to another spot; a path that does not start
                // within 1.25 m horizontally and 1 m vertically of the character is unusable.
                if (DistanceXZ(path[0], position) > 1.25f ||
                    Mathf.Abs(path[0].y - position.y) > 1f)
                    continue;
                Vector3 actualFinal = path[path.Count - 1];
                // The path end may differ from the sample, so the real endpoint is checked again;
                // the route may start in danger but must leave it and never cross boiling water.
                if (DistanceXZ(actualFinal, sample) > 1.3f ||
                    Mathf.Abs(actualFinal.y - sample.y) > 1f ||
                    IsDangerous(actualFinal, BodyRadius + 0.75f) ||
                    !PathIsSafe(position, path, BodyRadius + 0.15f, true) ||
                    !PathAvoidsBoilingWater(position, path))
                    continue;

                float remainingDistance = 0f;
                Vector3 previous = position;
                // Measures the full path from the character through every waypoint.
                for (int point = 0; point < path.Count; point++)
                {
                    remainingDistance += Vector3.Distance(previous, path[point]);
                    previous = path[point];
                }
                // A recently failed exit stays usable but costs an extra 12 m, so any reasonably
                // close alternative beats it.
                if (now < failedExitUntil &&
                    Vector3.Distance(actualFinal, failedExit) < 1.25f)
                {
                    remainingDistance += 12f;
                }
                if (remainingDistance < best)
                {
                    result = actualFinal;
                    best = remainingDistance;
                    escapeRoute.Clear();
                    escapeRoute.AddRange(path);
                    found = true;
                }
            }
            // The whole search finished within budget, so the next search starts from the first
            // candidate.
            exitCandidate = 0;
            if (found)
                return true;

            // Fallback when no pathfinder route qualified: twelve directions every 30 degrees at
            // 2.5 m, accepted only if a straight walk is unobstructed and safe. best is still
            // float.MaxValue here, so the first valid sample is taken and later ones must be
            // shorter.
            for (int angle = 0; angle < 12; angle++)
            {
                Vector3 sample = position + Quaternion.AngleAxis(angle * 30f,
                    Vector3.up) * awayDirection * 2.5f;
                if (!TryGround(sample, position.y, out sample) ||
                    IsDangerous(sample, BodyRadius + 0.75f) ||
                    !ClearDirectExit(position, sample))
                    continue;

                float remaining = Vector3.Distance(position, sample);
                if (now < failedExitUntil &&
                    Vector3.Distance(sample, failedExit) < 1.25f)
                {
                    remaining += 12f;
                }
                if (remaining < best)
                {
                    best = remaining;
                    result = sample;
                    direct = true;
                    escapeRoute.Clear();
                    escapeRoute.Add(sample);
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Swim search over 40 candidates behind the character, nearest ring first. Each call
        /// examines at most two candidates, and each needs a routing budget unit and 6 swim physics
        /// units. On shortage it returns false with exitCandidate kept and retries 0.05 s later.
        /// Candidates near a recently failed exit are skipped outright.
        /// </summary>
        private bool TryFindSwimExit(Vector3 position, double now, out Vector3 result)
        {
            result = position;
            Vector3 backward = -state.transform.forward;
            backward.y = 0f;
            if (backward.sqrMagnitude < 0.01f)
                backward = Vector3.forward;
            backward.Normalize();

            // The candidate index persists across frames, so an exhausted budget
            // resumes the search where it stopped.
            int attempts = 0;
            // Five radii times eight directions.
            int candidateCount = SwimExitRadii.Length * 8;
            while (exitCandidate < candidateCount)
            {
                if (attempts >= 2 || !WolfRouting.SharedBudget.TryTake(
                        Time.frameCount, true) || !TakeSwimPhysics(6))
                {
                    nextPlan = now + 0.05;
                    return false;
                }
                // Counted before grounding, so even quickly rejected candidates use up one of the
                // two attempts per call.
                attempts++;
                int angle = exitCandidate % 8;
                float offset = angle == 0 ? 0f :
                    ((angle % 2 == 1 ? 1f : -1f) * ((angle + 1) / 2) * 45f);
                Vector3 sample = position + Quaternion.AngleAxis(offset, Vector3.up) *
                    backward * SwimExitRadii[exitCandidate / 8];
                // TryGround rejects submerged hits, so only dry ground qualifies as a swim goal.
                if (!TryGround(sample, position.y, out sample) ||
                    IsDangerous(sample, BodyRadius + 0.75f) ||
                    (now < failedExitUntil &&
                     DistanceXZ(sample, failedExit) < 1.25f))
                {
                    exitCandidate++;
                    continue;
                }

                bool deferred;
                if (!TryBuildSwimExit(position, sample, out deferred))
                {
                    // A deferred build is retried on the same candidate 0.05 s later instead of
                    // being skipped.
                    if (deferred)
                    {
                        nextPlan = now + 0.05;
                        return false;
                    }
                    exitCandidate++;
                    continue;
                }

                escapeRoute.Clear();
                escapeRoute.AddRange(path);
                result = path[path.Count - 1];
                exitCandidate = 0;
                return true;
            }
            // Every candidate failed; restart from the first one after a one-second pause.
            exitCandidate = 0;
            nextPlan = now + 1.0;
            return false;
        }

        /// <summary>
        /// Marches from the swimmer toward dryGoal in steps of at most 0.5 m horizontally, holding
        /// the starting depth below the surface until solid ground rises above that line. Each step
        /// is tested for tar, lava, re-entering boiling water or fire, steps over 0.42 m, steep or
        /// moving surfaces, and capsule overlaps and sweeps. Accepted points go into path. deferred
        /// is true only when the physics budget ran out.
        /// </summary>
        private bool TryBuildSwimExit(Vector3 from, Vector3 dryGoal,
            out bool deferred)
        {
            deferred = false;
            path.Clear();
            float horizontalDistance = DistanceXZ(from, dryGoal);
            // A 24 m leg gives 48 steps and reserves 8 + 48 * 16 = 776 of the 1024 units available
            // per frame.
            int samples = Mathf.Max(1, Mathf.CeilToInt(horizontalDistance / 0.5f));
            // Reserve the physics budget for the whole swim leg up front.
            if (horizontalDistance > SwimExitRadii[SwimExitRadii.Length - 1] + 0.1f)
                return false;
            if (!TakeSwimPhysics(8 + samples * 16))
            {
                deferred = true;
                return false;
            }

            float seaLevel = Floating.GetLiquidLevel(from, 1f, LiquidType.Water);
            // Depth is the surface height minus the feet; the start must be no more than 0.2 m
            // above the surface and no deeper than the swim depth plus 1.5 m.
            float depth = seaLevel - from.y;
            if (!FiniteHeight(seaLevel) || seaLevel <= -9999f ||
                depth < -0.2f || depth > state.Character.m_swimDepth + 1.5f)
            {
                return false;
            }

            // The depth kept along the leg; clamping at 0 makes a start slightly above the surface
            // swim right at the surface.
            float waterLine = Mathf.Max(0f, depth);
            float clearanceRadius = Mathf.Max(0.1f, state.Character.GetRadius());
            float bodyHeight = Mathf.Max(clearanceRadius * 2f,
                state.Character.GetHeight());
            // The clearance capsule is the body lifted 0.15 m; with radius 0.5 and height 1.8 its
            // sphere centres sit at 0.65 and 1.45 above the point.
            Vector3 clearanceBottom = Vector3.up * (clearanceRadius + 0.15f);
            Vector3 clearanceTop = Vector3.up * (bodyHeight - clearanceRadius + 0.15f);
            if (Physics.CheckCapsule(from + clearanceBottom, from + clearanceTop,
                    clearanceRadius, SwimSolidMask, QueryTriggerInteraction.Ignore) ||
                Floating.GetLiquidLevel(from, 1f, LiquidType.Tar) >=
                    from.y - 0.04f || LavaAtFeet(from))
                return false;
            // The leg may start in boiling water or fire but must leave them; it must also leave
            // boiling water at some point to be accepted.
            bool leftBoilingWater = false;
            bool leftBurning = !NearActiveBurning(from, BodyRadius + 0.15f, out _);
            Vector3 previous = from;
            bool reachedShore = false;

            for (int sample = 1; sample <= samples; sample++)
            {
                Vector3 candidate = Vector3.Lerp(from, dryGoal, sample / (float)samples);
                // Probes start at the previous height so the march follows the water surface or
                // ground step by step.
                candidate.y = previous.y;
                if (!ZoneSystem.instance.IsZoneLoaded(candidate) ||
                    !ZNetScene.instance.IsAreaReady(candidate))
                    return false;

                float seaLevelAt = Floating.GetLiquidLevel(candidate, 1f, LiquidType.Water);
                if (!FiniteHeight(seaLevelAt))
                    return false;
                // Follow the surface at the current swimming depth unless solid ground
                // rises above it.
                float landableWater = seaLevelAt - waterLine;
                RaycastHit solid;
                // The ray covers from 0.45 m above to 0.95 m below the point, and a hit counts as
                // a step up only when it is at or above the swim line.
                bool stepUp = Physics.Raycast(candidate + Vector3.up * 0.45f, Vector3.down,
                    out solid, 1.4f, SwimSolidMask,
                    QueryTriggerInteraction.Ignore) &&
                    solid.point.y >= landableWater;
                // Moving bodies and slopes with normal.y below 0.65 (steeper than about 49
                // degrees) cannot be climbed out on.
                if (stepUp && (solid.rigidbody || solid.normal.y < 0.65f))
                    return false;
                candidate.y = stepUp ? solid.point.y : landableWater;
                if (Mathf.Abs(candidate.y - previous.y) > 0.42f ||
                    Floating.GetLiquidLevel(candidate, 1f,
                        LiquidType.Tar) >= candidate.y - 0.04f)
                    return false;
                // Each step is subdivided every 0.25 m for liquid and fire checks.
                int lavaSamples = Mathf.Max(1,
                    Mathf.CeilToInt(Vector3.Distance(previous, candidate) / 0.25f));
                for (int lavaSample = 1; lavaSample <= lavaSamples; lavaSample++)
                {
                    Vector3 route = Vector3.Lerp(previous, candidate,
                        lavaSample / (float)lavaSamples);
                    bool boiling = WolfLiquidHazards.IsBoilingWater(route);
                    bool activeBurning = NearActiveBurning(route, BodyRadius + 0.15f, out _);
                    if ((boiling && leftBoilingWater) || (activeBurning && leftBurning) ||
                        LavaAtFeet(route))
                        return false;
                    if (!boiling)
                        leftBoilingWater = true;
                    if (!activeBurning)
                        leftBurning = true;
                }
                // Both the body at the new point and the sweep from the previous point must be
                // free of solids.
                if (Physics.CheckCapsule(candidate + clearanceBottom,
                        candidate + clearanceTop, clearanceRadius,
                        SwimSolidMask, QueryTriggerInteraction.Ignore))
                    return false;
                Vector3 sweep = candidate - previous;
                if (Physics.CapsuleCast(previous + clearanceBottom,
                        previous + clearanceTop, clearanceRadius,
                        sweep.normalized, sweep.magnitude, SwimSolidMask,
                        QueryTriggerInteraction.Ignore))
                    return false;

                // Recomputed every step, so only the final step decides whether the leg ends on
                // ground more than 0.1 m above the water surface.
                reachedShore = stepUp && seaLevelAt < candidate.y - 0.1f;
                path.Add(candidate);
                previous = candidate;
            }

            // The leg must end on shore, out of boiling water, within 0.45 m of the goal height,
            // and on a safe spot.
            return reachedShore && leftBoilingWater &&
                   Mathf.Abs(previous.y - dryGoal.y) <= 0.45f &&
                   !IsDangerous(previous, BodyRadius + 0.75f);
        }

        /// <summary>
        /// All-or-nothing: a request larger than what remains this frame takes nothing. With 900
        /// used, a request of 200 is refused and the count stays at 900.
        /// </summary>
        private static bool TakeSwimPhysics(int count)
        {
            if (swimPhysicsFrame != Time.frameCount)
            {
                swimPhysicsFrame = Time.frameCount;
                swimPhysicsUsed = 0;
            }
            if (count > SwimPhysicsPerFrame - swimPhysicsUsed)
                return false;
            swimPhysicsUsed += count;
            return true;
        }

        private static bool FiniteHeight(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Samples every leg every 0.25 m including both ends, starting at from; unlike PathIsSafe,
        /// boiling water even at the start fails the route.
        /// </summary>
        private static bool PathAvoidsBoilingWater(Vector3 from, IList<Vector3> route)
        {
            for (int i = 0; i < route.Count; i++)
            {
                Vector3 to = route[i];
                int samples = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 0.25f));
                for (int s = 0; s <= samples; s++)
                {
                    if (WolfLiquidHazards.IsBoilingWater(Vector3.Lerp(from, to, s / (float)samples)))
                        return false;
                }
                from = to;
            }
            return true;
        }

        /// <summary>
        /// Casts down from 3 m above the candidate for 7 m and picks the hit closest in height to
        /// expectedHeight within 2 m. The hit must not be on a rigidbody, must face up with
        /// normal.y at least 0.65, and must not lie under liquid. On failure result is the
        /// unchanged candidate.
        /// </summary>
        private bool TryGround(Vector3 candidate, float expectedHeight, out Vector3 result)
        {
            result = candidate;
            // Refuse unloaded or not-ready candidates rather than probing outside the
            // active world area.
            if (!WolfState.IsFinite(candidate) || !ZoneSystem.instance ||
                !ZNetScene.instance || !ZoneSystem.instance.IsZoneLoaded(candidate) ||
                !ZNetScene.instance.IsAreaReady(candidate))
                return false;

            int hitCount = Physics.RaycastNonAlloc(candidate + Vector3.up * 3f,
                Vector3.down, groundHits, 7f, GroundMask,
                QueryTriggerInteraction.Ignore);
            if (hitCount >= groundHits.Length)
                return false;
            bool found = false;
            float bestDifference = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = groundHits[i];
                if (!hit.collider || hit.rigidbody || hit.normal.y < 0.65f)
                    continue;
                float difference = Mathf.Abs(hit.point.y - expectedHeight);
                if (difference > 2f || difference >= bestDifference ||
                    Floating.GetLiquidLevel(hit.point, 1f,
                        LiquidType.All) > hit.point.y - 0.1f)
                    continue;
                bestDifference = difference;
                result = hit.point;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Straight-line exit check: sweeps a capsule of 85% body radius along the line, then walks
        /// it in 0.4 m steps that must all ground, climb at most 0.45 m each, and never go from
        /// safe back to dangerous. A 2.5 m line gives ceil(6.25) = 7 steps. The line must end safe.
        /// </summary>
        private bool ClearDirectExit(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float radius = BodyRadius * 0.85f;
            float bodyHeight = Mathf.Max(radius * 2f + 0.1f,
                state.Character.GetHeight());
            if (Physics.CapsuleCast(from + Vector3.up * (radius + 0.15f),
                    from + Vector3.up * (bodyHeight - radius + 0.15f),
                    radius, delta.normalized, delta.magnitude,
                    GroundMask, QueryTriggerInteraction.Ignore))
                return false;

            float previousHeight = from.y;
            bool sawSafe = !IsDangerous(from, BodyRadius + 0.15f);
            int samples = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 0.4f));
            for (int i = 1; i <= samples; i++)
            {
                Vector3 sample = Vector3.Lerp(from, to, i / (float)samples);
                if (!TryGround(sample, previousHeight, out sample) ||
                    Mathf.Abs(sample.y - previousHeight) > 0.45f)
                    return false;
                bool sampleSafe = !IsDangerous(sample, BodyRadius + 0.15f);
                if (sawSafe && !sampleSafe)
                    return false;
                if (sampleSafe)
                    sawSafe = true;
                previousHeight = sample.y;
            }
            return sawSafe;
        }

        /// <summary>Conservative all-Wolf policy: a boiling source, active burning
        /// EffectArea, or lava makes the footprint unsafe.</summary>
        internal static bool IsDangerous(Vector3 footPosition, float radius = 0.35f)
        {
            // Non-finite positions count as dangerous even with avoidance turned off; with
            // avoidance off, everything else is safe. Lava is only sampled where the heightmap
            // tile may hold Ashlands.
            if (!WolfState.IsFinite(footPosition))
                return true;
            if (!Settings.AvoidHazards)
                return false;
            if (NearActiveBurning(footPosition, radius, out _))
                return true;

            return WolfLiquidHazards.IsBoilingWater(footPosition) ||
                (CanContainLava(footPosition, footPosition) && LavaAtFeet(footPosition));
        }

        private static bool LavaAtFeet(Vector3 footPosition)
        {
            return WolfLiquidHazards.LavaAtPoint(footPosition);
        }

        /// <summary>
        /// Returns false without a zone system, which turns lava sampling off in IsDangerous and
        /// CheckSegment. The tile lookup runs only when from leaves the cached tile; a missing tile
        /// counts as possibly holding lava. The cache is static and shared.
        /// </summary>
        private static bool CanContainLava(Vector3 from, Vector3 to)
        {
            if (!ZoneSystem.instance)
                return false;

            // Cache whether the current heightmap tile holds Ashlands; a segment that
            // leaves the tile is treated as possibly crossing lava.
            if (!groundTile || !groundTile.IsPointInside(from, -0.1f))
            {
                Vector3 groundPoint = from;
                ZoneSystem.instance.GetGroundData(ref groundPoint, out _, out _, out _,
                    out groundTile);
                tileCanHaveLava = !groundTile || groundTile.HaveBiome(Heightmap.Biome.AshLands);
                if (!groundTile || !groundTile.IsPointInside(from, -0.1f))
                    return true;
            }
            return tileCanHaveLava || !groundTile.IsPointInside(to, -0.1f);
        }

        /// <summary>
        /// Probes 0.35 m above the feet. The search radius is squared and at least 0.05 m, then
        /// tightened to each closer hit, so nearestCenter ends as the bounds centre of the closest
        /// volume. With radius 0.6, the limit is 0.36; a collider 0.5 m away (0.25) qualifies and
        /// becomes the new limit.
        /// </summary>
        private static bool NearActiveBurning(Vector3 footPosition, float radius,
            out Vector3 nearestCenter)
        {
            nearestCenter = footPosition;
            Vector3 center = footPosition + Vector3.up * 0.35f;
            float bestDistance = Mathf.Max(0.05f, radius) * Mathf.Max(0.05f, radius);
            bool found = false;
            RefreshBurningVolumes();
            for (int i = 0; i < BurningVolumes.Count; i++)
            {
                BurningVolume volume = BurningVolumes[i];
                if (volume.Bounds.SqrDistance(center) > bestDistance)
                    continue;
                Collider collider = volume.Collider;
                if (!collider || !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                    continue;

                float distance = (collider.ClosestPoint(center) - center).sqrMagnitude;
                if (distance > bestDistance)
                    continue;
                bestDistance = distance;
                nearestCenter = volume.Bounds.center;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Keeps only active, enabled areas that have the Burning flag, are not player-only and
        /// have a live collider. The static list is shared by every caller in the frame.
        /// </summary>
        private static void RefreshBurningVolumes()
        {
            if (burningFrame == Time.frameCount)
                return;

            burningFrame = Time.frameCount;
            BurningVolumes.Clear();
            List<EffectArea> areas = EffectArea.GetAllAreas();
            for (int i = 0; i < areas.Count; i++)
            {
                EffectArea area = areas[i];
                if (!area || !area.isActiveAndEnabled || area.m_playerOnly ||
                    (area.m_type & EffectArea.Type.Burning) == 0)
                    continue;
                Collider collider = area.GetComponent<Collider>();
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy)
                    continue;
                // Collider.bounds recomputes from transform every query. Cache it once per
                // rebuilt list, refreshed at most once per frame.
                BurningVolumes.Add(new BurningVolume(collider));
            }
        }

        /// <summary>
        /// Returns an unnormalised horizontal vector from the nearest burning centre within 3 m
        /// toward position; it is zero when none is near or when standing right over its centre,
        /// and the caller falls back.
        /// </summary>
        private static Vector3 AwayFromBurning(Vector3 position)
        {
            Vector3 nearest;
            if (!NearActiveBurning(position, 3f, out nearest))
                return Vector3.zero;
            Vector3 direction = position - nearest;
            direction.y = 0;
            return direction;
        }

        /// <summary>
        /// Adds detour points around up to two burning volumes that the straight route from→to
        /// would pass through or start inside, choosing those whose centres are nearest from. Each
        /// volume contributes its padded footprint corners and edge midpoints. The caller's list is
        /// capped at 16 points with near-duplicates skipped.
        /// </summary>
        internal static void AppendDetourCandidates(Vector3 from, Vector3 to, float radius,
            List<Vector3> points)
        {
            if (points == null || points.Count >= 16 ||
                !Settings.AvoidHazards || !WolfState.IsFinite(from) ||
                !WolfState.IsFinite(to))
                return;

            RefreshBurningVolumes();
            Vector3 route = to - from;
            float horizontalLengthSquared = route.x * route.x + route.z * route.z;
            // Only the two nearest burning volumes on the route get detour points.
            int firstCandidate = -1;
            int secondCandidate = -1;
            float firstDistance = float.MaxValue;
            float secondDistance = float.MaxValue;
            for (int i = 0; i < BurningVolumes.Count; i++)
            {
                Bounds raw = BurningVolumes[i].Bounds;
                Bounds expanded = raw;
                // Bounds.Expand grows the total size, so each side grows by radius + 1.25
                // horizontally and radius + 0.4 vertically.
                expanded.Expand(new Vector3((radius + 1.25f) * 2f,
                    radius * 2f + 0.8f, (radius + 1.25f) * 2f));
                Vector3 probe = from + Vector3.up * 0.35f;
                if (!expanded.Contains(probe) && (route.sqrMagnitude < 0.001f ||
                        !expanded.IntersectRay(new Ray(probe, route.normalized),
                            out float entry) || entry > route.magnitude))
                    continue;
                float distance = (raw.center - from).sqrMagnitude;
                if (distance < firstDistance)
                {
                    secondCandidate = firstCandidate;
                    secondDistance = firstDistance;
                    firstCandidate = i;
                    firstDistance = distance;
                }
                else if (distance < secondDistance)
                {
                    secondCandidate = i;
                    secondDistance = distance;
                }
            }
            for (int pick = 0; pick < 2; pick++)
            {
                int index = pick == 0 ? firstCandidate : secondCandidate;
                if (index < 0)
                    continue;
                    Bounds bounds = BurningVolumes[index].Bounds;

                // The volume centre is projected onto the horizontal route to pick a height; from
                // (0,0,0) to (10,2,0) with centre x = 4, progress is 0.4 and y is 0.8.
                float progress = horizontalLengthSquared <= 0.001f
                    ? 0f
                    : Mathf.Clamp01((((bounds.center.x - from.x) * route.x) +
                        ((bounds.center.z - from.z) * route.z)) / horizontalLengthSquared);
                float y = Mathf.Lerp(from.y, to.y, progress);
                // Points sit just outside the raw bounds by the clearance radius plus 0.1.
                float pad = Mathf.Max(0.05f, radius) + 0.1f;
                float minX = bounds.min.x - pad;
                float maxX = bounds.max.x + pad;
                float minZ = bounds.min.z - pad;
                float maxZ = bounds.max.z + pad;
                AddUniquePoint(points, new Vector3(minX, y, minZ), 16);
                AddUniquePoint(points, new Vector3(minX, y, maxZ), 16);
                AddUniquePoint(points, new Vector3(maxX, y, minZ), 16);
                AddUniquePoint(points, new Vector3(maxX, y, maxZ), 16);
                AddUniquePoint(points, new Vector3(minX, y, bounds.center.z), 16);
                AddUniquePoint(points, new Vector3(maxX, y, bounds.center.z), 16);
                AddUniquePoint(points, new Vector3(bounds.center.x, y, minZ), 16);
                AddUniquePoint(points, new Vector3(bounds.center.x, y, maxZ), 16);
            }
        }

        /// <summary>
        /// Skips points within 0.5 m (squared 0.25) of an existing one and stops at maximum.
        /// </summary>
        private static void AddUniquePoint(List<Vector3> points, Vector3 point, int maximum)
        {
            if (points.Count >= maximum)
                return;
            for (int i = 0; i < points.Count; i++)
            {
                if ((points[i] - point).sqrMagnitude < 0.25f)
                    return;
            }
            points.Add(point);
        }

        /// <summary>
        /// Starting with leftDanger true makes any dangerous sample, including the start, fail the
        /// segment.
        /// </summary>
        internal static bool SegmentIsSafe(Vector3 from, Vector3 to,
            float radius = 0.35f)
        {
            if (!WolfState.IsFinite(from) || !WolfState.IsFinite(to))
                return false;
            if (!Settings.AvoidHazards)
                return true;

            bool leftDanger = true;
            return CheckSegment(from, to, radius, ref leftDanger, true);
        }

        /// <summary>
        /// Only when the lifted segment's bounds, grown by radius on each side, overlap a burning
        /// volume are samples tested against burning. Lava is sampled only where CanContainLava
        /// allows it, and boiling water always. Samples are every 0.25 m, and includeStart false
        /// skips a joint already checked as the previous segment's end. leftDanger is shared by ref
        /// across segments: once a clear sample is seen, any dangerous one fails.
        /// </summary>
        private static bool CheckSegment(Vector3 from, Vector3 to, float radius,
            ref bool leftDanger, bool includeStart)
        {
            RefreshBurningVolumes();
            Vector3 lift = Vector3.up * 0.35f;
            Bounds routeBounds = new Bounds(from + lift, Vector3.zero);
            routeBounds.Encapsulate(to + lift);
            routeBounds.Expand(2f * Mathf.Max(0.05f, radius));
            bool nearBurning = false;
            for (int i = 0; i < BurningVolumes.Count; i++)
            {
                if (!routeBounds.Intersects(BurningVolumes[i].Bounds))
                    continue;
                nearBurning = true;
                break;
            }
            bool canHaveLava = CanContainLava(from, to);
            int samples = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 0.25f));
            for (int sample = includeStart ? 0 : 1; sample <= samples; sample++)
            {
                Vector3 point = Vector3.Lerp(from, to, sample / (float)samples);
                bool dangerous = (nearBurning &&
                        NearActiveBurning(point, radius, out _)) ||
                    (canHaveLava && LavaAtFeet(point)) ||
                    WolfLiquidHazards.IsBoilingWater(point);
                if (leftDanger && dangerous)
                    return false;
                if (!dangerous)
                    leftDanger = true;
            }
            return true;
        }

        /// <summary>
        /// With allowDangerousStart the route may begin in danger but must leave it and never
        /// re-enter. Returning leftDanger makes a route that never leaves danger fail. With
        /// avoidance off only finiteness is checked.
        /// </summary>
        internal static bool PathIsSafe(Vector3 from, IList<Vector3> route,
            float radius = 0.35f, bool allowDangerousStart = false)
        {
            if (route == null || route.Count == 0 || !WolfState.IsFinite(from))
                return false;
            if (!Settings.AvoidHazards)
            {
                for (int i = 0; i < route.Count; i++)
                {
                    if (!WolfState.IsFinite(route[i]))
                        return false;
                }
                return true;
            }

            // An already-exposed start is recovery input, not a route coordinate to veto.
            bool leftDanger = !allowDangerousStart;
            Vector3 previous = from;
            for (int i = 0; i < route.Count; i++)
            {
                Vector3 next = route[i];
                if (!WolfState.IsFinite(next))
                    return false;
                if (!CheckSegment(previous, next, radius, ref leftDanger, i == 0))
                    return false;
                previous = next;
            }
            return leftDanger;
        }

        /// <summary>
        /// Ignores height; a and b are struct copies, so zeroing y does not touch the caller's
        /// values.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0;
            return Vector3.Distance(a, b);
        }
    }
}
