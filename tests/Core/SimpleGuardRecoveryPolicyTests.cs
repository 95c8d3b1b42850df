/*
 * SimpleGuardRecoveryPolicy watches a guard with a pending return and reports Ready once it has
 * stayed within 1.5 m of its baseline for the stuck time. The stuck time is 30 s when the given
 * value is unusable. Samples that come too close together are NotSampled. Attempted starts a
 * cooldown that holds back Ready and keeps its remaining time across a rewound clock.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class SimpleGuardRecoveryPolicyTests
{
    private readonly SimpleGuardRecoveryPolicy policy = new();
    private static WorldPoint P(float x) => new(x, 0, 0);

    private SimpleGuardRecoveryAssessment Observe(double now, float x = 0, bool pending = true, double stuck = 30) =>
        policy.Observe(now, P(x), pending, stuck);

    [Fact]
    public void ReadyAfterTheStuckTimeWithoutMovingAndOnlyWhileAReturnIsPending()
    {
        Assert.Equal(SimpleGuardRecoveryAssessment.Inactive, Observe(0, pending: false));
        Assert.Equal(SimpleGuardRecoveryAssessment.Waiting, Observe(1));
        // 0.5 s after the last sample is too soon to count.
        Assert.Equal(SimpleGuardRecoveryAssessment.NotSampled, Observe(1.5));
        Assert.Equal(SimpleGuardRecoveryAssessment.Waiting, Observe(30));
        // Ready comes 30 s after the baseline taken at 1.
        Assert.Equal(SimpleGuardRecoveryAssessment.Ready, Observe(31));
    }

    [Fact]
    public void MovingOneAndAHalfMetresRestartsTheWait()
    {
        Observe(0);
        Assert.Equal(SimpleGuardRecoveryAssessment.Waiting, Observe(10, 1.4f));
        // Exactly 1.5 m counts and restarts the wait at 20, so 49 is only 29 s later.
        Assert.Equal(SimpleGuardRecoveryAssessment.Progressing, Observe(20, 1.5f));
        Assert.Equal(SimpleGuardRecoveryAssessment.Waiting, Observe(49, 1.5f));
    }

    [Fact]
    public void ABadStuckTimeFallsBackToThirtySeconds()
    {
        Observe(0, stuck: 0);
        Assert.Equal(SimpleGuardRecoveryAssessment.Waiting, Observe(29, stuck: 0));
        Assert.Equal(SimpleGuardRecoveryAssessment.Ready, Observe(30, stuck: double.NaN));
    }

    [Fact]
    public void AnAttemptStartsACooldownThatSuppressesReady()
    {
        policy.Attempted(0, 120);
        Assert.Equal(SimpleGuardRecoveryAssessment.Cooldown, Observe(0));
        Assert.Equal(SimpleGuardRecoveryAssessment.Cooldown, Observe(119));
        // This is 120 s after the attempt, and the stuck time since 0 has also run out.
        Assert.Equal(SimpleGuardRecoveryAssessment.Ready, Observe(120));
    }

    [Fact]
    public void ARestoredCooldownRunsFromNowAndARewindKeepsWhatWasLeft()
    {
        policy.RestoreCooldown(50, true, 0);
        Assert.Equal(120, policy.CooldownRemaining(50));
        policy.RestoreCooldown(50, false, 60);
        // With false the cooldown is cleared, whatever the third value.
        Assert.Equal(0, policy.CooldownRemaining(50));
        policy.Attempted(100, 120);
        Observe(100);
        Observe(10);
        // The rewind from 100 to 10 keeps the 120 s that were left and counts them from 10.
        Assert.Equal(120, policy.CooldownRemaining(10));
    }
}
