/*
 * IsInaccessible is true only for food that is deeper than the swimming wolf can reach and not
 * already within range. With swim 1 and range 1.5, the line falls between depths 2.5 and 3, and a
 * NaN depth gives false.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class SubmergedFoodPolicyTests
{
    [Theory]
    [InlineData(3, 1, 1.5f, 5, true)]
    [InlineData(2.5f, 1, 1.5f, 5, false)] // reachable by swimming
    [InlineData(0, 1, 1.5f, 5, false)]   // dry
    [InlineData(3, 1, 1.5f, 1.5f, false)] // already in reach
    [InlineData(float.NaN, 1, 1.5f, 5, false)]
    public void FoodIsOutOfReachOnlyWhenTooDeepBelowTheSwimmingWolf(float depth, float swim, float range, float distance, bool expected) =>
        Assert.Equal(expected, SubmergedFoodPolicy.IsInaccessible(depth, swim, range, distance));
}
