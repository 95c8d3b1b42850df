/*
 * GuardFoodTripPolicy decides whether a guarding wolf may go for food. It tracks the trip as
 * Approaching until a failure turns it into ReturnRequired, which lasts until the wolf is home.
 * Begin starts a trip, Observe feeds it the time with meal, bounds, interruption and at-home
 * flags, and Restore rebuilds it from a saved flag.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class GuardFoodTripPolicyTests
{
    private readonly GuardFoodTripPolicy trip = new();

    [Fact]
    public void FoodWithinTheGuardAndSearchRadiiIsSelectableAndOnlyOutsideTheGuardRadiusStartsATrip()
    {
        // 40.1 is past 20 + 20, the farthest food that can be selected.
        Assert.False(trip.CanSelect(1, 40.1f, 20, 20));
        // At 15 the food is inside the guard radius of 20. Begin succeeds but keeps no trip unless
        // the route leaves home.
        Assert.True(trip.Begin(1, 0, 15, 20, 20));
        Assert.False(trip.Pending);
        Assert.True(trip.Begin(1, 0, 15, 20, 20, routeLeavesHome: true));
        Assert.True(trip.Approaching);
        trip.Reset();
        Assert.True(trip.Begin(1, 0, 40, 20, 20));
        Assert.True(trip.IsTarget(1));
        // While approaching, only that food can be chosen.
        Assert.False(trip.CanSelect(2, 5, 20, 20));
        Assert.True(trip.CanSelect(1, 5, 20, 20));
    }

    [Theory]
    [InlineData(29, false, true, false, GuardFoodTripPhase.ReturnRequired)] // lost the meal
    [InlineData(29, true, false, false, GuardFoodTripPhase.ReturnRequired)] // left the bounds
    [InlineData(29, true, true, true, GuardFoodTripPhase.ReturnRequired)]   // interrupted
    [InlineData(30, true, true, false, GuardFoodTripPhase.ReturnRequired)]  // timed out
    [InlineData(5, true, true, false, GuardFoodTripPhase.Approaching)]
    [InlineData(-1, true, true, false, GuardFoodTripPhase.ReturnRequired)]  // clock went back
    public void AnyFailureTurnsTheTripIntoARequiredReturn(double now, bool retains, bool within, bool interrupted, GuardFoodTripPhase phase)
    {
        trip.Begin(1, 0, 40, 20, 20);
        // The trip began at 0, so 30 is its time limit, and any time before 0 counts as a failure.
        trip.Observe(now, retains, within, interrupted, false);
        Assert.Equal(phase, trip.Phase);
    }

    [Fact]
    public void ARequiredReturnBlocksNewFoodUntilHome()
    {
        trip.Begin(1, 0, 40, 20, 20);
        trip.Observe(1, false, true, false, false);
        Assert.False(trip.CanSelect(1, 5, 20, 20));
        // Reaching home while a return is required ends the trip.
        trip.Observe(2, true, true, false, true);
        Assert.False(trip.Pending);
        // Interrupted at home, the trip ends in the same observation.
        trip.Begin(1, 3, 40, 20, 20);
        trip.Observe(4, false, true, false, true);
        Assert.False(trip.Pending);
    }

    [Fact]
    public void OnlyARequiredReturnIsRestored()
    {
        trip.Begin(1, 0, 40, 20, 20);
        trip.Restore(true);
        Assert.Equal(GuardFoodTripPhase.ReturnRequired, trip.Phase);
        // Restoring with false clears a trip in any phase.
        trip.Restore(false);
        Assert.False(trip.Pending);
    }
}
