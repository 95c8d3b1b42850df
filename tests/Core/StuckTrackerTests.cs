/*
 * StuckTracker uses repeated samples to decide whether a moving, non-fighting wolf has gone the
 * stuck time without progress. Ordinary travel counts only 0.5 m gained on the goal and ignores
 * wolves within MinDistance of it. Escorts count any 1.5 m move. Guards are watched even near
 * home, counting 0.5 m of travel on a return and 1.5 m on patrol. Grace time never counts, and a
 * change of mode or a rewound clock starts a new wait.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class StuckTrackerTests
{
    private readonly StuckTracker tracker = new();
    private readonly RescueSettings settings = new() { MinDistance = 5, ProgressMeters = 0.5f, StuckSeconds = 8 };
    private static readonly WorldPoint Goal = new(20, 0, 0);

    private static WorldPoint P(float x, float z = 0) => new(x, 0, z);

    private RescueAssessment Ordinary(double now, WorldPoint at, double grace = 0, bool moving = true, bool combat = false) =>
        tracker.Observe(now, at, Goal, moving, combat, grace, settings);

    [Fact]
    public void IdleCombatOrCloseToTheGoalIsNotObserved()
    {
        Assert.Equal(RescueAssessment.Inactive, Ordinary(0, P(0), moving: false));
        Assert.Equal(RescueAssessment.Inactive, Ordinary(0, P(0), combat: true));
        // P(15) is exactly 5 from the goal, and that still counts as close.
        Assert.Equal(RescueAssessment.Inactive, Ordinary(0, P(15)));
    }

    [Fact]
    public void StuckAfterTheStuckTimeWithoutProgress()
    {
        Assert.Equal(RescueAssessment.Waiting, Ordinary(0, P(0)));
        Assert.Equal(RescueAssessment.Waiting, Ordinary(7.9, P(0)));
        Assert.Equal(RescueAssessment.Stuck, Ordinary(8, P(0)));
    }

    [Fact]
    public void OnlyMovesThatCloseOnTheGoalAreProgress()
    {
        Ordinary(0, P(0));
        // (0,0,3) is about 20.2 from the goal, farther than 20, so the sideways move is not
        // progress.
        Assert.Equal(RescueAssessment.Waiting, Ordinary(1, P(0, 3)));
        Assert.Equal(RescueAssessment.Progressing, Ordinary(7, P(0.5f)));
        // The wait restarted at 7, and 14.9 is 7.9 s later.
        Assert.Equal(RescueAssessment.Waiting, Ordinary(14.9, P(0.5f)));
    }

    [Fact]
    public void GraceTimeNeverCountsTowardStuck()
    {
        Assert.Equal(RescueAssessment.GracePeriod, Ordinary(0, P(0), grace: 5));
        Assert.Equal(RescueAssessment.GracePeriod, Ordinary(4, P(0), grace: 5));
        // The 8 s are counted from the end of grace at 5, so 12.9 is short and 13 is stuck.
        Assert.Equal(RescueAssessment.Waiting, Ordinary(12.9, P(0), grace: 5));
        Assert.Equal(RescueAssessment.Stuck, Ordinary(13, P(0), grace: 5));
    }

    [Fact]
    public void EscortProgressIsAnyMoveOfOneAndAHalfMetres()
    {
        var leader = P(20);
        tracker.ObserveEscort(0, P(0), leader, true, false, 0, settings);
        Assert.Equal(RescueAssessment.Waiting, tracker.ObserveEscort(1, P(0, 1), leader, true, false, 0, settings));
        // 1.5 m from the start counts even though it is slightly farther from the leader.
        Assert.Equal(RescueAssessment.Progressing, tracker.ObserveEscort(2, P(0, -1.5f), leader, true, false, 0, settings));
    }

    [Fact]
    public void GuardsAreWatchedNearHomeWithTravelForReturnsAndThePlainStepForPatrols()
    {
        var home = P(0);
        Assert.Equal(RescueAssessment.Waiting, tracker.ObserveGuard(0, P(1), home, true, false, 0, settings, false));
        Assert.Equal(RescueAssessment.Waiting, tracker.ObserveGuard(1, P(1, 1), home, true, false, 0, settings, false));
        // The step is measured from the first sample (1,0), not from (1,1), so this is the 1.5 m
        // step.
        Assert.Equal(RescueAssessment.Progressing, tracker.ObserveGuard(2, P(1, 1.5f), home, true, false, 0, settings, false));
        Assert.Equal(RescueAssessment.Waiting, tracker.ObserveGuard(3, P(1, 1.5f), home, true, false, 0, settings, true));
        // During a return, 0.5 m of travel counts even though it leads slightly away from home.
        Assert.Equal(RescueAssessment.Progressing, tracker.ObserveGuard(4, P(1.5f, 1.5f), home, true, false, 0, settings, true));
    }

    [Fact]
    public void AModeChangeOrARewoundClockStartsAfresh()
    {
        Ordinary(0, P(0));
        // 20 s would be stuck, but switching to escort restarts the wait.
        Assert.Equal(RescueAssessment.Waiting, tracker.ObserveEscort(20, P(0), Goal, true, false, 0, settings));
        Ordinary(30, P(0));
        Ordinary(10, P(0));
        // The rewind to 10 restarted the wait, so 18 is 8 s on.
        Assert.Equal(RescueAssessment.Stuck, Ordinary(18, P(0)));
    }
}
