/*
 * Feeds one FoodAttemptPolicy timed sightings of a food target and checks each verdict: Continue
 * while the wolf closes in, NoProgress, TimeLimit or NoRoute when an attempt fails, and Blocked
 * while a failed target waits out its delay. State carries from call to call, so each assertion
 * builds on the earlier ones in its test.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class FoodAttemptPolicyTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test starts with an empty policy.
    /// </summary>
    private readonly FoodAttemptPolicy policy = new();

    [Fact]
    public void WithoutProgressForEightSecondsTheFoodIsBlockedForTheRetryDelay()
    {
        Assert.Equal(FoodAttemptResult.Continue, policy.Observe(1, 0, 10, true));
        // 0.3 m closer is not progress; 0.5 m is and restarts the wait.
        Assert.Equal(FoodAttemptResult.Continue, policy.Observe(1, 5, 9.7f, true));
        // This is 0.5 m under the first distance of 10, so the wait restarts at 7. The rejected
        // 9.7 did not move that baseline, or 9.5 would be only 0.2 closer.
        Assert.Equal(FoodAttemptResult.Continue, policy.Observe(1, 7, 9.5f, true));
        Assert.Equal(FoodAttemptResult.Continue, policy.Observe(1, 14.9, 9.5f, true));
        // This is exactly 8 s after the restart at 7.
        Assert.Equal(FoodAttemptResult.NoProgress, policy.Observe(1, 15, 9.5f, true));
        Assert.True(policy.IsBlocked(1, 59.9));
        // A block made at 15 ends at 60, which is a retry delay of 45 s.
        Assert.False(policy.IsBlocked(1, 60));
    }

    [Fact]
    public void TheOverallLimitRunsAcrossTargetSwitchesAndWinsOverNoProgress()
    {
        policy.Observe(1, 0, 10, true);
        // The switch at 25 restarts the progress wait but not the attempt clock that began at 0.
        Assert.Equal(FoodAttemptResult.Continue, policy.Observe(2, 25, 10, true));
        // At 33 both the 30 s attempt and the 8 s progress wait have run out.
        Assert.Equal(FoodAttemptResult.TimeLimit, policy.Observe(2, 33, 10, true));
        Assert.True(policy.IsBlocked(2, 33));
        Assert.False(policy.IsBlocked(1, 33));
    }

    [Fact]
    public void AMissingRouteOrBadDistanceBlocksAtOnce()
    {
        Assert.Equal(FoodAttemptResult.NoRoute, policy.Observe(1, 0, 10, false));
        Assert.Equal(FoodAttemptResult.Blocked, policy.Observe(1, 1, 10, true));
        Assert.Equal(FoodAttemptResult.NoRoute, policy.Observe(2, 1, float.NaN, true));
    }

    [Fact]
    public void ARewoundClockClearsBlocks()
    {
        policy.Block(1, 100);
        Assert.False(policy.IsBlocked(1, 50));
    }

    [Fact]
    public void AtTheCapTheEarliestExpiringBlockMakesRoom()
    {
        // Every block has the same delay, so the block made at 1 expires first. The 33rd block
        // evicts it and 32 blocks stay.
        for (int id = 1; id <= 33; id++) policy.Block(id, id);
        Assert.False(policy.IsBlocked(1, 33));
        Assert.True(policy.IsBlocked(2, 33));
        Assert.True(policy.IsBlocked(33, 33));
    }

    [Fact]
    public void ADeferredTargetCountsItsFirstDistanceAsProgressButKeepsTheOverallLimit()
    {
        Assert.Equal(FoodAttemptResult.Continue, policy.ObserveDeferred(1, 0));
        // After a deferred start the first distance counts as progress. The wait restarts at 7,
        // and 14 is still within 8 s of it.
        policy.Observe(1, 7, 10, true);
        Assert.Equal(FoodAttemptResult.Continue, policy.Observe(1, 14, 10, true));
        policy.ResetAttempt();
        policy.ObserveDeferred(2, 20);
        Assert.Equal(FoodAttemptResult.TimeLimit, policy.ObserveDeferred(2, 50));
    }
}
