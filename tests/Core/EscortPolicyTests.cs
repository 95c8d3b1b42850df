/*
 * Checks the escort helpers. It covers when a wolf may run along the trail, where a point a set
 * spacing back along the route lands, and how a point is pushed out of the personal space. It also
 * covers when a wolf must catch up, and how EscortTrail records steps and offers the next one to
 * follow.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class EscortPolicyTests
{
    /// <summary>
    /// y and z default to 0, so most cases lie on the x axis.
    /// </summary>
    private static WorldPoint P(float x, float y = 0, float z = 0) => new(x, y, z);

    /// <summary>
    /// Compares each axis to three decimal places, since the expected points come from float
    /// arithmetic.
    /// </summary>
    private static void Near(WorldPoint expected, WorldPoint actual)
    {
        Assert.Equal(expected.X, actual.X, 3);
        Assert.Equal(expected.Y, actual.Y, 3);
        Assert.Equal(expected.Z, actual.Z, 3);
    }

    [Fact]
    public void RunsOnlyAlignedOnALevelRunwayWithRoomToSettle()
    {
        // At speed 8 the room needed is 0.55 + 8 x 0.25 = 2.55 m; slow runs need 1.35 m.
        Assert.True(EscortPolicy.RunOnTrail(true, true, 0.95f, 2.6f, 8));
        Assert.False(EscortPolicy.RunOnTrail(true, true, 0.95f, 2.5f, 8));
        Assert.False(EscortPolicy.RunOnTrail(true, true, 0.95f, 1.3f, 1));
        // An alignment of 0.94 fails where 0.95 passes, even with 9 m of room.
        Assert.False(EscortPolicy.RunOnTrail(true, true, 0.94f, 9, 1));
        // With the second flag false the run is refused, despite full alignment and ample room.
        Assert.False(EscortPolicy.RunOnTrail(true, false, 1, 9, 1));
    }

    [Fact]
    public void BacktracksTheSpacingAlongTheRouteAndStopsAtTheLeadersLevelBand()
    {
        // From the leader at 10, going 8 back covers 5 to x 5, skips the zero-length repeat of 5,
        // and takes 3 more to x 2.
        Near(P(2), EscortPolicy.BacktrackOnSameLevel([P(0), P(5), P(5), P(10)], 8, 1));
        // A spacing longer than the 10 m route stops at its start.
        Near(P(0), EscortPolicy.BacktrackOnSameLevel([P(0), P(10)], 30, 1));
        // Leader at height 10 with a band of 1: the route climbing to 13 is cut at 11.
        Near(P(4 - 4 / 3f, 11), EscortPolicy.BacktrackOnSameLevel([P(0, 13), P(4, 10)], 5, 1));
        // A NaN spacing leaves the point at the leader.
        Near(P(10), EscortPolicy.BacktrackOnSameLevel([P(0), P(10)], float.NaN, 1));
    }

    [Fact]
    public void PushesThePointOutOfThePersonalSpaceHorizontally()
    {
        // At x 1 the point is 1 away horizontally, inside 2, so it moves out to x 2 and keeps its
        // height 5; at x 3 it is already outside.
        Near(P(2, 5), EscortPolicy.KeepOutsidePersonalSpace(P(0), P(1, 5), 2, P(1)));
        Near(P(3, 5), EscortPolicy.KeepOutsidePersonalSpace(P(0), P(3, 5), 2, P(1)));
        // A point straight above the centre has no horizontal offset, so the push goes toward the
        // last argument (0, 0, 3) and ends at z 2.
        Near(P(0, 1, 2), EscortPolicy.KeepOutsidePersonalSpace(P(0), P(0, 1), 2, P(0, 0, 3)));
    }

    [Fact]
    public void CatchUpIsStrictlyFarOrAtTheElevationGap()
    {
        // Exactly 10 is not far and 10.1 is; a height difference of 4 equals the gap and counts.
        Assert.False(EscortRecoveryPolicy.NeedsCatchUp(P(10), P(0), 10, 4));
        Assert.True(EscortRecoveryPolicy.NeedsCatchUp(P(10.1f), P(0), 10, 4));
        Assert.True(EscortRecoveryPolicy.NeedsCatchUp(P(0, 4), P(0), 10, 4));
        // A point 40 straight above with a gap of 0 needs no catch-up, so that vertical offset
        // does not count against the 10.
        Assert.False(EscortRecoveryPolicy.NeedsCatchUp(P(0, 40), P(0), 10, 0));
    }

    [Fact]
    public void TrailRecordsSpacedStepsAndRestartsOnATeleportOrAGap()
    {
        var trail = new EscortTrail();
        trail.Observe(P(0), 0);
        trail.Observe(P(0.5f), 0.1);
        trail.Observe(P(1), 0.2);
        // The 0.5 step is expected to be skipped, leaving only x 0 and x 1.
        Assert.Equal(2, trail.RecordedSteps);
        trail.Observe(P(4), 0.3);
        // A jump of 3 in 0.1 s restarts the trail with the new point alone.
        Assert.Equal(1, trail.RecordedSteps);
        trail.Observe(P(5), 2);
        // A pause of 1.7 s before the next point also restarts it.
        Assert.Equal(1, trail.RecordedSteps);
        for (int i = 0; i < 400; i++) trail.Observe(P(6 + i), 2 + i * 0.1);
        // After 400 more steps of 1 each, the count is expected to stay bounded at no more than
        // 192.
        Assert.InRange(trail.RecordedSteps, 2, 192);
    }

    [Fact]
    public void AWolfBelowTheLeaderFollowsTheTrailToTheNextBendButNotOnTheLeadersLevel()
    {
        // Level to x 2, then a ramp up to the leader at height 1.5: x 2 is where the climb turns.
        Assert.True(Ramp().TryNext(P(0.3f), P(5, 1.5f), out var target));
        Near(P(2), target);
        // At height 1.4 the wolf is already on the leader's level band, so no trail point is
        // given.
        Assert.False(Ramp().TryNext(P(0.3f, 1.4f), P(5, 1.5f), out _));
    }

    private static EscortTrail Ramp()
    {
        var trail = new EscortTrail();
        WorldPoint[] steps = [P(0), P(1), P(2), P(3, 0.5f), P(4, 1), P(5, 1.5f)];
        for (int i = 0; i < steps.Length; i++) trail.Observe(steps[i], i * 0.1);
        return trail;
    }
}
