/*
 * HazardTargetRetries makes a rejected target wait 3 s from its latest rejection and holds at most
 * eight targets, dropping the one that expires first. WithinNativeReach takes the second argument
 * off the distance and compares the remaining gap with the reach.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class HazardTargetRetriesTests
{
    [Fact]
    public void ARejectedTargetWaitsThreeSecondsAndARepeatRestartsTheWait()
    {
        var retries = new HazardTargetRetries<int>();
        retries.Reject(1, 10);
        // 10 + 3 − 11 = 2 s left.
        Assert.Equal(2, retries.Remaining(1, 11));
        retries.Reject(1, 12);
        Assert.Equal(3, retries.Remaining(1, 12));
        Assert.Equal(0, retries.Remaining(1, 15));
        retries.Clear(1);
        Assert.Equal(0, retries.Remaining(1, 13));
    }

    [Fact]
    public void ANinthTargetReplacesTheEarliestExpiring()
    {
        var retries = new HazardTargetRetries<int>();
        for (int target = 1; target <= 9; target++) retries.Reject(target, target * 0.1);
        Assert.Equal(0, retries.Remaining(1, 0.9));
        // Target 1 expires first, at 3.1, so the ninth rejection evicts it.
        Assert.True(retries.Remaining(2, 0.9) > 0);
        Assert.Equal(3, retries.Remaining(9, 0.9));
    }

    [Fact]
    public void NativeReachIsTheGapToTheTargetsSurface()
    {
        Assert.True(HazardTargetRetries<int>.WithinNativeReach(2.9f, 1, 2));
        // 3 − 1 leaves a gap of 2, equal to the reach, so the bound is strict. A reach of zero
        // never passes, even at distance 0.
        Assert.False(HazardTargetRetries<int>.WithinNativeReach(3, 1, 2));
        Assert.False(HazardTargetRetries<int>.WithinNativeReach(0, 1, 0));
    }
}
