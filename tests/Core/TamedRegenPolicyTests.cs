/*
 * TamedRegenPolicy turns elapsed seconds into healing for a living wolf and decides combat and
 * real health loss. TamedRegenClock gives whole-second ticks aligned to a shared stamp. It takes a
 * new baseline and records a reason when samples are too far apart, go backwards, or meet an
 * unusable stamp.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class TamedRegenPolicyTests
{
    private static float Heal(float current = 100, double elapsed = 1, bool combat = false, bool hungry = false,
        bool alive = true, bool requiresFood = true) =>
        TamedRegenPolicy.HealAmount(current, 200, elapsed, combat, hungry, alive, 0.5f, 1f, requiresFood);

    [Fact]
    public void HealsAPercentOfMaxPerSecondAtTheCombatOrQuietRateCappedByTheMissingHealth()
    {
        Assert.Equal(2, Heal());
        Assert.Equal(3, Heal(elapsed: 1.5));
        Assert.Equal(1, Heal(combat: true));
        // Only 1 is missing from 200.
        Assert.Equal(1, Heal(current: 199));
        Assert.Equal(2, Heal(hungry: true, requiresFood: false));
    }

    [Theory]
    [InlineData(100, 1, false, true)] // dead
    [InlineData(100, 1, true, true)]  // hungry, food required
    [InlineData(200, 1, false, false)] // full
    [InlineData(100, 2.1, false, false)] // gap too long
    [InlineData(100, 0, false, false)]
    public void HealsNothingWhenNotEligible(float current, double elapsed, bool hungry, bool dead) =>
        Assert.Equal(0, Heal(current, elapsed, hungry: hungry, alive: !dead));

    [Theory]
    [InlineData(100, false, -1, false)]
    [InlineData(100, true, -1, true)]
    [InlineData(100, false, 90, true)]
    [InlineData(100, false, 85, false)]
    [InlineData(100, false, 101, true)] // a future stamp fails closed
    [InlineData(100, false, -5, true)]  // so does a bad one
    public void CombatLastsTheQuietTimeAfterTheLastFight(double now, bool target, double last, bool expected) =>
        Assert.Equal(expected, TamedRegenPolicy.IsInCombat(now, target, last, 15));

    [Fact]
    public void OnlyARealDropFromPositiveHealthIsALoss()
    {
        Assert.True(TamedRegenPolicy.HasActualHealthLoss(10, 9));
        Assert.False(TamedRegenPolicy.HasActualHealthLoss(10, 10));
        Assert.False(TamedRegenPolicy.HasActualHealthLoss(0, -1));
    }

    [Fact]
    public void ClockTicksOncePerSecondAfterABaselineAndAlignsToTheSharedStamp()
    {
        var clock = new TamedRegenClock();
        Assert.False(clock.TryAdvance(0, -1, true, out _));
        Assert.True(clock.ShouldWriteStamp);
        Assert.False(clock.TryAdvance(0.5, 0.3, true, out _));
        // Ticks fall on the stamp 0.3 plus whole seconds. 1.0 is too early, and 1.3 gives exactly
        // 1 s.
        Assert.False(clock.TryAdvance(1.0, 0.3, true, out _));
        Assert.True(clock.TryAdvance(1.3, 0.3, true, out double elapsed));
        Assert.Equal(1.0, elapsed, 6);
    }

    [Fact]
    public void ClockRebaselinesOnGapsRewindsAndStampsFromAnotherTimeline()
    {
        var clock = new TamedRegenClock();
        clock.TryAdvance(0, -1, true, out _);
        // 2.5 s after the baseline at 0 is too long a gap.
        Assert.False(clock.TryAdvance(2.5, -1, true, out _));
        Assert.Equal("observation-gap", clock.LastAdvanceReason);
        Assert.False(clock.TryAdvance(2, -1, true, out _));
        Assert.Equal("clock-rewind", clock.LastAdvanceReason);
        // A stamp of 50 lies ahead of the current time of 3.
        Assert.False(clock.TryAdvance(3, 50, true, out _));
        Assert.Equal("shared-clock-reset", clock.LastAdvanceReason);
        Assert.True(clock.TryAdvance(4, 3, true, out _));
        clock.TryAdvance(5, 3, false, out _);
        // After the call with false, the next call finds no baseline and starts over.
        Assert.Equal("initial-baseline", Reason(clock, 5.1));
    }

    private static string Reason(TamedRegenClock clock, double now)
    {
        clock.TryAdvance(now, -1, true, out _);
        return clock.LastAdvanceReason;
    }
}
