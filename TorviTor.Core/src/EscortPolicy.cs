namespace TorviTor.Core;

public static class EscortPolicy
{
    /// <summary>Run only on an actually level terrain run that leaves room to settle before stopping.</summary>
    public static bool RunOnTrail(bool catchingUp, bool levelRunway, float alignment, float remaining, float speed) =>
        catchingUp && levelRunway && alignment >= 0.95f && Numbers.IsNonNegativeFinite(speed)
        && Numbers.IsNonNegativeFinite(remaining)
        && remaining > Math.Max(1.35f, 0.55f + speed * 0.25f);

    /// <summary>The spaced-out point clearly behind the leader while remaining on its level.</summary>
    public static WorldPoint BacktrackOnSameLevel(IReadOnlyList<WorldPoint> route, float spacing, float verticalBand)
    {
        // Null or empty routes throw. The last point is the leader, and the walk goes backward
        // from it.
        if (route is null || route.Count == 0) throw new ArgumentException("A route is required", nameof(route));
        var leader = route[^1];
        // Invalid spacing or band returns the leader itself.
        if (!leader.IsFinite || !Numbers.IsNonNegativeFinite(spacing) || !Numbers.IsNonNegativeFinite(verticalBand))
            return leader;

        var current = leader;
        float remaining = spacing;
        for (int i = route.Count - 2; i >= 0; i--)
        {
            var next = route[i];
            // The walk stops at the first non-finite point and keeps the last good position.
            if (!next.IsFinite) return current;
            float length = WorldPoint.Distance(current, next);
            // Zero-length segments are skipped without consuming spacing.
            if (length < 0.0001f) { current = next; continue; }

            float fraction = Math.Min(1, remaining / length);
            float desiredY = current.Y + (next.Y - current.Y) * fraction;
            // Current always stays inside the band, so a crossing implies next.Y differs from
            // current.Y and the division is defined.
            bool crossesBand = Math.Abs(desiredY - leader.Y) > verticalBand;
            if (crossesBand)
            {
                float boundary = leader.Y + (desiredY > leader.Y ? verticalBand : -verticalBand);
                // Clamp to the band edge. Example: leader.Y 10, band 1, current.Y 10, next.Y 13
                // with fraction 1 gives boundary 11 and fraction 1/3.
                fraction = Math.Max(0, Math.Min(fraction, (boundary - current.Y) / (next.Y - current.Y)));
            }

            var interpolated = new WorldPoint(
                current.X + (next.X - current.X) * fraction,
                current.Y + (next.Y - current.Y) * fraction,
                current.Z + (next.Z - current.Z) * fraction);
            if (crossesBand || length >= remaining) return interpolated;
            remaining -= length;
            current = next;
        }
        // If the route runs out first, the oldest usable point is returned.
        return current;
    }

    /// <summary>Push the desired point out of the leader's horizontal personal space.</summary>
    public static WorldPoint KeepOutsidePersonalSpace(WorldPoint leader, WorldPoint desired,
                                                      float personalSpace, WorldPoint fallbackDirection)
    {
        // A zero or invalid personal space leaves the desired point unchanged.
        if (!leader.IsFinite || !desired.IsFinite || !Numbers.IsNonNegativeFinite(personalSpace) || personalSpace == 0)
            return desired;
        double dx = desired.X - leader.X;
        double dz = desired.Z - leader.Z;
        double horizontal = Math.Sqrt(dx * dx + dz * dz);
        // Only the X/Z distance counts, and Y is kept.
        if (horizontal >= personalSpace) return desired;
        // A point on top of the leader takes its direction from the fallback, else from +X.
        if (horizontal < 0.0001)
        {
            dx = fallbackDirection.IsFinite ? fallbackDirection.X : 1;
            dz = fallbackDirection.IsFinite ? fallbackDirection.Z : 0;
            horizontal = Math.Sqrt(dx * dx + dz * dz);
            if (horizontal < 0.0001) { dx = 1; dz = 0; horizontal = 1; }
        }

        // Example: leader (0,0,0), desired (1,5,0) and space 2 give (2,5,0).
        return new WorldPoint(
            leader.X + (float)(dx * personalSpace / horizontal),
            desired.Y,
            leader.Z + (float)(dz * personalSpace / horizontal));
    }
}

public static class EscortRecoveryPolicy
{
    /// <summary>True when a follower is horizontally too far or across a level boundary.</summary>
    public static bool NeedsCatchUp(WorldPoint wolf, WorldPoint leader,
                                    float horizontalThreshold, float elevationGap)
    {
        // A non-positive elevation gap disables catch-up instead of always triggering it.
        if (!wolf.IsFinite || !leader.IsFinite || !Numbers.IsNonNegativeFinite(horizontalThreshold)
            || !Numbers.IsNonNegativeFinite(elevationGap) || elevationGap <= 0) return false;
        // Squares are taken in double to avoid float overflow on large coordinates.
        double dx = (double)wolf.X - leader.X, dz = (double)wolf.Z - leader.Z;
        // The horizontal test is strict; the elevation test is inclusive.
        return dx * dx + dz * dz > (double)horizontalThreshold * horizontalThreshold
            || Math.Abs((double)wolf.Y - leader.Y) >= elevationGap;
    }
}

/// <summary>
/// Fixed-size memory of the leader's path. It bounds allocation and lets a
/// distant follower retrace the route toward where the leader is heading.
/// </summary>
public sealed class EscortTrail
{
    /// <summary>
    /// Append keeps the point count at or below this cap.
    /// </summary>
    private const int MaxSteps = 192;
    private const float EntranceHistory = 4f;
    private readonly List<WorldPoint> points = new(48);
    /// <summary>
    /// -1 means no active trail; otherwise this is the index of the pending vertex.
    /// </summary>
    private int cursor = -1;
    /// <summary>
    /// Index after a cut. The segment into breakBefore is never followed, and -1 means no cut.
    /// </summary>
    private int breakBefore = -1;
    private double lastObservation;
    /// <summary>
    /// This is bumped whenever indices shift or the cursor resets, which invalidates earlier
    /// LaterStep snapshots.
    /// </summary>
    private long revision;
    public bool ReachedLanding { get; private set; }
    public bool HasActiveTrail => cursor >= 0;
    public int RecordedSteps => points.Count;
    public int PendingIndex => cursor;

    public bool TryGetPendingStep(out WorldPoint point)
    {
        point = cursor >= 0 ? points[cursor] : default;
        return cursor >= 0;
    }

    public void Clear()
    {
        points.Clear();
        cursor = breakBefore = -1;
        ReachedLanding = false;
        revision++;
    }

    public void Observe(WorldPoint leader, double now)
    {
        if (!leader.IsFinite || !Numbers.IsFinite(now)) { Clear(); return; }
        // A clock going backwards or a gap over 1.5 restarts the trail.
        if (now < lastObservation || now - lastObservation > 1.5) Clear();
        lastObservation = now;

        if (points.Count != 0)
        {
            float jump = WorldPoint.Distance(points[^1], leader);
            // Vertices stay at least 0.55 apart. A jump over 2.5 is treated as a teleport and
            // restarts the trail.
            if (jump < 0.55f) return;
            if (jump > 2.5f) Clear();
        }
        Append(leader);
    }

    private void Append(WorldPoint point)
    {
        // When full: drop history before the approach window, else merge near-collinear points,
        // and as a last resort cut a gap.
        if (points.Count == MaxSteps)
        {
            // With cursor at 0 or -1 there is no prefix to drop.
            int approach = cursor < 1 ? 0 : FirstApproachIndex();
            if (approach > 0) RemovePrefix(approach);
            else Compact();
            if (points.Count == MaxSteps)
            {
                if (breakBefore < 0) breakBefore = MaxSteps / 2;
                // Remove up to 24 points at the seam, always keeping the newest. Example:
                // breakBefore 96 removes 96..119.
                points.RemoveRange(breakBefore, Math.Min(24, MaxSteps - breakBefore - 1));
            }
        }
        points.Add(point);
    }

    private void RemovePrefix(int count)
    {
        points.RemoveRange(0, count);
        // A cursor inside the removed prefix becomes -1.
        cursor = Math.Max(-1, cursor - count);
        // A seam at or inside the prefix disappears.
        breakBefore = breakBefore > count ? breakBefore - count : -1;
        revision++;
    }

    private void Compact()
    {
        int write = 0, newBreak = -1;
        for (int read = 0; read < points.Count; read++)
        {
            if (read == breakBefore) newBreak = write;
            // Never merge the pending vertex, the one after it, the first or last point, the seam,
            // or the point before it.
            if (read > cursor + 1 && read > 0 && read + 1 < points.Count && read != breakBefore
                && read + 1 != breakBefore && Mergeable(points[write - 1], points[read], points[read + 1]))
                continue;
            points[write++] = points[read];
        }
        points.RemoveRange(write, points.Count - write);
        breakBefore = newBreak;
        revision++;
    }

    private static bool Mergeable(WorldPoint a, WorldPoint b, WorldPoint c)
    {
        float first = WorldPoint.Distance(a, b), second = WorldPoint.Distance(b, c);
        // Only spans of at most 2 units merge.
        if (first + second > 2f) return false;
        float dot = (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y) + (b.Z - a.Z) * (c.Z - b.Z);
        // A dot product above 0.999·|ab|·|bc| means a turn under about 2.6 degrees.
        return dot > first * second * 0.999f;
    }

    public bool TryNext(WorldPoint wolf, WorldPoint leader, out WorldPoint target) =>
        TryNext(wolf, leader, out target, false);

    public bool TryNext(WorldPoint wolf, WorldPoint leader, out WorldPoint target, bool keepTrailOnLevel)
    {
        target = wolf;
        ReachedLanding = false;
        // Failure leaves target at the wolf. Fewer than 2 points give no segment.
        if (!wolf.IsFinite || !leader.IsFinite || points.Count < 2) return false;

        if (cursor < 0)
        {
            // Join the trail only across a height difference, unless the trail
            // is kept on level.
            cursor = FindJoin(wolf, leader, EntranceHistory, keepTrailOnLevel, out _);
            if (cursor < 0) return false;
            // Joining past the seam drops everything older, so the trail is continuous again.
            if (breakBefore >= 0 && cursor >= breakBefore) RemovePrefix(breakBefore);
        }

        while (ReachedOrPassed(wolf, cursor))
        {
            // The next vertex lies past a cut, so the older part is dropped and following stops.
            if (cursor + 1 == breakBefore) { RemovePrefix(breakBefore); return false; }
            bool atNewestVertex = cursor == points.Count - 1;
            // At the live tip, record the leader's small moves so the trail keeps up.
            if (atNewestVertex)
            {
                float tipGap = WorldPoint.Distance(points[cursor], leader);
                // Gaps under 0.55 are never recorded by Observe, so they are appended here and
                // re-checked.
                if (tipGap > 0.1f && tipGap < 0.55f)
                {
                    Append(leader);
                    continue;
                }
            }

            // At the leader's height on the tip or a level span, hand back to ordinary following.
            bool levelSpan = cursor > 0 && Math.Abs(points[cursor].Y - points[cursor - 1].Y) < 0.15f;
            if ((atNewestVertex || (levelSpan && !keepTrailOnLevel))
                && Math.Abs(wolf.Y - leader.Y) < 0.15f)
            {
                // Keep one vertex before the cursor as history. The cursor reset overrides the
                // adjusted value.
                if (cursor > 1) RemovePrefix(cursor - 1);
                cursor = -1;
                ReachedLanding = true;
                revision++;
                return false;
            }

            // On the newest vertex, waiting for a later vertex would invalidate
            // every wolf's destination the instant the leader jumps or moves away.
            if (atNewestVertex) break;
            cursor++;
        }

        // Commit to every non-bend midpoint cleanly along the path. Places where
        // the elevation turns remain exact destinations so a wolf takes off or
        // lands correctly instead of cutting the arc.
        int end = cursor;
        WorldPoint destination = points[cursor];
        // Skip over straight vertices while the wolf can go directly: within 1.8 units and at most
        // a 0.04 detour.
        while (end + 1 < points.Count && end + 1 != breakBefore && !IsBend(end))
        {
            WorldPoint vertex = points[end + 1];
            float vertexDistance = WorldPoint.Distance(wolf, vertex);
            float straight = WorldPoint.Distance(wolf, points[end]) + WorldPoint.Distance(points[end], vertex);
            if (vertexDistance > 1.8f || straight - vertexDistance > 0.04f
                || WorldPoint.Distance(wolf, destination) + WorldPoint.Distance(destination, vertex) - vertexDistance > 0.04f)
                break;
            end++;
        }
        target = points[end];
        // The target is set even on failure, but success needs it within 4 units.
        return WorldPoint.Distance(wolf, target) <= 4f;
    }

    public bool TryGetRejoinPoint(WorldPoint wolf, WorldPoint leader, out WorldPoint point, bool keepTrailOnLevel)
    {
        point = wolf;
        return wolf.IsFinite && leader.IsFinite && points.Count >= 2
            && FindJoin(wolf, leader, 9f, keepTrailOnLevel || HasActiveTrail, out point) >= 0;
    }

    private int FirstApproachIndex()
    {
        int index = cursor;
        float traveled = 0;
        // Walk back at most EntranceHistory units of path, stopping at the seam. May return cursor
        // itself.
        while (index > 0 && index != breakBefore)
        {
            traveled += WorldPoint.Distance(points[index], points[index - 1]);
            if (traveled > EntranceHistory) break;
            index--;
        }
        return index;
    }

    /// <summary>
    /// Re-entry point within the recent approach history, preferring the latest
    /// vertex on the wolf's level that has a level segment before it, else the
    /// vertex closest in elevation.
    /// </summary>
    public bool TryGetApproachEntrance(WorldPoint wolf, out WorldPoint entrance)
    {
        entrance = default;
        // A pending vertex more than 1.5 off the wolf's height gives no entrance.
        if (!wolf.IsFinite || cursor < 0 || Math.Abs(points[cursor].Y - wolf.Y) > 1.5f) return false;
        int first = FirstApproachIndex();
        float bestElevation = float.PositiveInfinity;
        for (int index = Math.Max(first, cursor - 1); index >= first; index--)
        {
            WorldPoint candidate = points[index];
            float dy = Math.Abs(wolf.Y - candidate.Y);
            if (dy > 0.35f || WorldPoint.Distance(wolf, candidate) > 40f) continue;
            // The first vertex within 0.2 that follows a level segment (change of 0.1 or less)
            // wins immediately, scanning latest first.
            if (dy <= 0.2f && index > first && Math.Abs(points[index - 1].Y - candidate.Y) <= 0.1f)
            {
                entrance = candidate;
                return true;
            }
            // Otherwise keep the vertex closest in height, up to 0.35.
            if (dy >= bestElevation) continue;
            bestElevation = dy;
            entrance = candidate;
        }
        return bestElevation < float.PositiveInfinity;
    }

    /// <summary>Nearby later trail segments the wolf could join, nearest first.</summary>
    public int GetLaterSteps(WorldPoint wolf, List<LaterStep> output, int limit = 4)
    {
        output.Clear();
        if (!wolf.IsFinite || cursor < 0 || limit <= 0) return 0;
        // When a seam lies ahead, the scan stops before it.
        int end = breakBefore <= cursor ? points.Count - 1 : breakBefore - 1;
        for (int start = Math.Max(1, cursor); start < end; start++)
        {
            int projectedForward = start + 1;
            if (!TryProject(wolf, points[start], points[projectedForward], out WorldPoint entry, out float along)) continue;
            // An entry landing on the forward vertex is moved to the next segment; it is skipped
            // if that one is degenerate too.
            if (HorizontalSquared(entry, points[projectedForward]) < 0.01f)
            {
                entry = points[projectedForward];
                projectedForward++;
                if (projectedForward > end || HorizontalSquared(entry, points[projectedForward]) < 0.01f) continue;
            }
            float elevationDelta = entry.Y - wolf.Y;
            float distanceSquared = HorizontalSquared(wolf, entry) + elevationDelta * elevationDelta;
            // Candidates must be within 9 units and 0.7 vertically.
            if (distanceSquared > 9f * 9f
                || Math.Abs(elevationDelta) > 0.7f) continue;
            AddCandidate(output, new LaterStep(this, entry, projectedForward, distanceSquared), limit);
        }
        return output.Count;
    }

    private static void AddCandidate(List<LaterStep> output, LaterStep candidate, int limit)
    {
        // The output stays sorted by ascending DistanceSquared with at most limit entries. A full
        // list only admits strictly nearer candidates.
        if (output.Count == limit && candidate.DistanceSquared >= output[limit - 1].DistanceSquared) return;
        int insertion = output.Count;
        for (int index = 0; index < output.Count; index++)
        {
            LaterStep existing = output[index];
            // Near-duplicates are rejected even when nearer.
            if (NearlySame(candidate.Entry, existing.Entry) && NearlySame(candidate.Forward, existing.Forward)) return;
            if (insertion == output.Count && candidate.DistanceSquared < existing.DistanceSquared) insertion = index;
        }
        // A full list drops its farthest entry.
        if (output.Count == limit) output.RemoveAt(limit - 1);
        output.Insert(insertion, candidate);
    }

    /// <summary>The segment leaving the current vertex, if there is one.</summary>
    public bool TryGetCornerExit(out LaterStep step)
    {
        if (cursor < 0 || cursor + 1 >= points.Count || cursor + 1 == breakBefore)
        {
            step = default;
            return false;
        }
        step = new LaterStep(this, points[cursor], cursor + 1, 0f);
        return true;
    }

    /// <summary>Advance past the current vertex once the wolf has reached the exit's forward point.</summary>
    public bool TryCompleteCorner(LaterStep step, WorldPoint wolf)
    {
        // Only the current exit counts, once the wolf is within 0.2 of its forward point.
        if (!IsCurrent(step) || step.ForwardIndex != cursor + 1 || !wolf.IsFinite
            || WorldPoint.Distance(wolf, step.Forward) > 0.2f)
            return false;
        cursor = step.ForwardIndex;
        ReachedLanding = false;
        return true;
    }

    /// <summary>True when the step was captured from this trail at its current revision and cursor.</summary>
    public bool IsCurrent(LaterStep step)
    {
        // Any trail mutation or cursor move makes the step stale.
        return ReferenceEquals(step.Source, this) && step.Revision == revision && step.FromCursor == cursor
            && cursor >= 0 && step.ForwardIndex > cursor;
    }

    /// <summary>Handoff to a previously reserved remembered turn (not an uncontrolled swap).</summary>
    public bool TryCommitLaterStep(LaterStep step, WorldPoint wolf)
    {
        // The wolf must be within 0.35 of the entry both horizontally and vertically.
        if (!IsCurrent(step) || !wolf.IsFinite || HorizontalSquared(wolf, step.Entry) > 0.35f * 0.35f
            || Math.Abs(wolf.Y - step.Entry.Y) > 0.35f)
            return false;
        cursor = step.ForwardIndex;
        ReachedLanding = false;
        return true;
    }

    public readonly struct LaterStep
    {
        internal readonly EscortTrail Source;
        internal readonly long Revision;
        internal readonly int FromCursor;
        internal readonly float DistanceSquared;
        public readonly int ForwardIndex;
        public readonly WorldPoint Entry;
        public readonly WorldPoint Forward;

        internal LaterStep(EscortTrail trail, WorldPoint entry, int forwardIndex, float distanceSquared)
        {
            Source = trail;
            // The revision and cursor snapshot is what IsCurrent checks.
            Revision = trail.revision;
            FromCursor = trail.cursor;
            Entry = entry;
            ForwardIndex = forwardIndex;
            Forward = trail.points[forwardIndex];
            DistanceSquared = distanceSquared;
        }
    }

    private static float HorizontalSquared(WorldPoint a, WorldPoint b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    private static bool NearlySame(WorldPoint a, WorldPoint b)
    {
        float dy = a.Y - b.Y;
        // Near-identical intermediate trail entries must not consume the bounded
        // supplementary corridor capacity at the same slight turn.
        return HorizontalSquared(a, b) + dy * dy < 0.05f * 0.05f;
    }
    /// <summary>Projects the wolf onto the segment, clamped to its ends.</summary>
    private static bool TryProject(WorldPoint wolf, WorldPoint start, WorldPoint end,
                                   out WorldPoint join, out float along)
    {
        join = start;
        along = 0f;
        float dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
        // Segments with almost no horizontal extent never project. along is measured in 3D.
        if (dx * dx + dz * dz < 0.01f) return false;
        along = ((wolf.X - start.X) * dx + (wolf.Y - start.Y) * dy + (wolf.Z - start.Z) * dz)
            / (dx * dx + dy * dy + dz * dz);
        along = Math.Max(0f, Math.Min(1f, along));
        join = new WorldPoint(start.X + along * dx, start.Y + along * dy, start.Z + along * dz);
        return join.IsFinite;
    }

    private int FindJoin(WorldPoint wolf, WorldPoint leader, float radius, bool allowSameLevel, out WorldPoint point)
    {
        point = wolf;
        // Without same-level joins, a wolf within 0.5 of the leader's height never joins.
        if (!allowSameLevel && Math.Abs(wolf.Y - leader.Y) < 0.5f) return -1;
        int start = cursor < 0 ? 0 : Math.Max(0, cursor - 1);
        // With an active cursor only the segment cursor-1 to cursor is searched; without one, the
        // whole trail.
        int end = cursor < 0 ? points.Count - 1 : Math.Max(1, cursor);
        int bestIndex = -1;
        float best = radius;
        for (int index = start; index < end; index++)
        {
            if (index + 1 == breakBefore || !TryProject(wolf, points[index], points[index + 1], out WorldPoint candidate, out float along)) continue;
            if (Math.Abs(candidate.Y - wolf.Y) > 0.7f) continue;
            // Unless same-level joins are allowed, skip points at the leader's level.
            if (!allowSameLevel && Math.Abs(candidate.Y - leader.Y) < 0.35f) continue;
            float distance = WorldPoint.Distance(wolf, candidate);
            // On equal distances the later segment wins.
            if (distance > best) continue;
            best = distance;
            point = candidate;
            // A join past 5% of a segment targets its far vertex.
            bestIndex = along > 0.05f ? index + 1 : index;
        }
        return bestIndex;
    }

    /// <summary>
    /// Longest straight level chord from the wolf along the trail ahead, stopping
    /// at the first bend, height change or break.
    /// </summary>
    public bool TryGetLevelRunway(WorldPoint wolf, WorldPoint shortGoal, out WorldPoint end)
    {
        end = wolf;
        // A goal more than 0.12 off the wolf's height gives no runway.
        if (cursor < 0 || !wolf.IsFinite || !shortGoal.IsFinite || Math.Abs(shortGoal.Y - wolf.Y) > 0.12f) return false;

        int furthest = cursor - 1;
        const int lookAheadVertices = 8;
        const float lookAheadHorizontal = 4f;
        // Look at most 8 vertices and 4 horizontal units ahead, within 0.12 height. A bend vertex
        // is included, then the scan stops.
        for (int index = cursor; index < points.Count && index < cursor + lookAheadVertices; index++)
        {
            if ((index > cursor && index == breakBefore)
                || HorizontalSquared(wolf, points[index]) > lookAheadHorizontal * lookAheadHorizontal
                || Math.Abs(points[index].Y - wolf.Y) > 0.12f) break;
            furthest = index;
            if (IsBend(index)) break;
        }

        // Scan from the longest safe chord downward: a high intermediate vertex
        // must not erase a shorter chord that is still clear of the path bend.
        for (int index = furthest; index >= cursor; index--)
        {
            float distance = (float)Math.Sqrt(HorizontalSquared(wolf, points[index]));
            // Keep at least 2.5 tiles: smaller differences should end at the normal
            // 0.5-tile trail spacing instead of becoming a tiny final hop.
            if (distance < 2.5f) continue;
            float ux = (points[index].X - wolf.X) / distance;
            float uz = (points[index].Z - wolf.Z) / distance;
            if (!FitsLevelChord(wolf, ux, uz, index)) continue;
            end = points[index];
            return true;
        }
        return false;
    }

    private bool FitsLevelChord(WorldPoint wolf, float dx, float dz, int last)
    {
        float previousAlong = 0;
        // Constrain every authored vertex from the wolf to the handoff, not only
        // the chord endpoint: intermediate samples can wander aside before
        // returning to a matching exit heading.
        for (int candidate = cursor; candidate <= last; candidate++)
        {
            float rx = points[candidate].X - wolf.X, rz = points[candidate].Z - wolf.Z;
            float along = rx * dx + rz * dz;
            // With a unit heading the cross product is the sideways offset. Each vertex must stay
            // within 0.32 of it and never fall back more than 0.05.
            if (along < previousAlong - 0.05f || Math.Abs(rx * dz - rz * dx) > 0.32f) return false;
            previousAlong = along;
        }
        return true;
    }

    public void ObserveRunwayProgress(WorldPoint wolf)
    {
        // The cursor only advances over straight vertices, stopping at a bend, the seam or the
        // last point.
        while (wolf.IsFinite && cursor >= 0 && cursor + 1 < points.Count && cursor + 1 != breakBefore
               && !IsBend(cursor) && ReachedOrPassed(wolf, cursor))
            cursor++;
    }

    /// <summary>The pending vertex as a target when it is within reach.</summary>
    public bool TryShortStep(WorldPoint wolf, out WorldPoint target)
    {
        target = cursor >= 0 ? points[cursor] : wolf;
        // Reach means within 4 units.
        return cursor >= 0 && wolf.IsFinite && WorldPoint.Distance(wolf, target) <= 4f;
    }

    /// <summary>
    /// A wolf is past a vertex on its projected forward side. Sparse vertices may
    /// pass alongside the projected segment; a genuine turn must arrive in-plane.
    /// </summary>
    private bool ReachedOrPassed(WorldPoint wolf, int index)
    {
        WorldPoint vertex = points[index];
        bool bend = IsBend(index);
        // The arrival radius is 0.32 at a bend and 0.5 elsewhere. A bend also needs the wolf
        // within 0.15 in height.
        if (WorldPoint.Distance(wolf, vertex) <= (bend ? 0.32f : 0.5f))
        {
            if (!bend || Math.Abs(wolf.Y - vertex.Y) <= 0.15f) return true;
        }
        // At the last vertex or before a seam, only direct arrival counts.
        if (index + 1 == points.Count || index + 1 == breakBefore) return false;

        WorldPoint next = points[index + 1];
        float dx = next.X - vertex.X, dz = next.Z - vertex.Z;
        float lengthSquared = dx * dx + dz * dz;
        if (lengthSquared < 0.01f) return false;
        float along = ((wolf.X - vertex.X) * dx + (wolf.Z - vertex.Z) * dz) / lengthSquared;
        // The wolf must be more than 5% along the next segment.
        if (along <= 0.05f) return false;
        along = Math.Min(1f, along);
        float px = wolf.X - (vertex.X + along * dx), pz = wolf.Z - (vertex.Z + along * dz);
        float corridor = bend ? 0.45f : 0.85f;
        float verticalVertex = vertex.Y + along * (next.Y - vertex.Y);
        // The allowed sideways offset is 0.45 at a bend and 0.85 elsewhere; the allowed height
        // offset is 0.15 and 0.35.
        if (px * px + pz * pz > corridor * corridor
            || Math.Abs(wolf.Y - verticalVertex) > (bend ? 0.15f : 0.35f)) return false;
        return true;
    }

    private bool IsBend(int index)
    {
        // Endpoints and vertices next to the seam are never bends.
        if (index == 0 || index + 1 == points.Count || index == breakBefore || index + 1 == breakBefore) return false;
        WorldPoint a = points[index - 1], b = points[index], c = points[index + 1];
        float dot = (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y) + (b.Z - a.Z) * (c.Z - b.Z);
        float first = WorldPoint.Distance(a, b), second = WorldPoint.Distance(b, c);
        // A steep leg followed by a level one is a landing; otherwise a bend is
        // a sharp change of direction.
        if (Math.Abs(b.Y - a.Y) > 0.3f * first
            && Math.Abs(c.Y - b.Y) < 0.12f * second) return true;
        // Otherwise a bend is a turn of more than about 26 degrees (dot product below
        // 0.9·|ab|·|bc|).
        return dot < 0.9f * first * second;
    }
}
