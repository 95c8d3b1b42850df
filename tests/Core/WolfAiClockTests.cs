/*
 * WolfAiClock has a client take the host's time as of the midpoint of its request's round trip,
 * while a host runs on Unix UTC seconds. Saved deadlines are carried over with their remaining
 * time clamped to a limit.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class WolfAiClockTests
{
    private static double UnixNow => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    [Fact]
    public void HostRunsOnItsOwnUtcClockAndClientsOnTheHostsAtTheRoundTripMidpoint()
    {
        // The clock is static, so finally restores host mode for the tests that follow.
        try
        {
            WolfAiClock.UseHostTime(1000, WolfAiClock.LocalElapsed - 4, WolfAiClock.LocalElapsed);
            // The request was sent 4 s ago, so 1000 is taken as 2 s old, giving about 1002.
            Assert.InRange(WolfAiClock.Now, 1001.9, 1002.5);
            WolfAiClock.BeginHostSession();
            Assert.InRange(WolfAiClock.Now - UnixNow, -0.5, 0.5);
        }
        finally { WolfAiClock.BeginHostSession(); }
    }

    [Fact]
    public void LegacyDeadlinesKeepTheirTimeLeftUpToTheLimit()
    {
        Assert.Equal(5005, WolfAiClock.MigrateDeadline(105, 100, 5000, 20));
        // 50 s left is cut to the limit of 20.
        Assert.Equal(5020, WolfAiClock.MigrateDeadline(150, 100, 5000, 20));
        Assert.Equal(0, WolfAiClock.MigrateDeadline(100, 100, 5000, 20));
        Assert.Equal(0, WolfAiClock.MigrateDeadline(0, 100, 5000, 20));
    }

    [Fact]
    public void RestoredDeadlinesDropWhenExpiredAndAreClampedToTheLimit()
    {
        Assert.Equal(5005, WolfAiClock.RestoreDeadline(5005, 5000, 20));
        Assert.Equal(5020, WolfAiClock.RestoreDeadline(9000, 5000, 20));
        Assert.Equal(0, WolfAiClock.RestoreDeadline(4999, 5000, 20));
        Assert.Equal(0, WolfAiClock.RestoreDeadline(long.MinValue / 1000.0, 5000, 20));
    }
}
