/*
 * RouteSearch.Find takes a caller-supplied leg cost and writes the cheapest index path into the
 * given list. It returns false when a cost is NaN, the budget runs out, or there are more than 32
 * points.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class RouteSearchTests
{
    // 0 start, 1 goal, 2 a waypoint beside the straight line.
    private static readonly WorldPoint[] Points = [new(0, 0, 0), new(10, 0, 0), new(5, 0, 3)];

    /// <summary>
    /// Only the pair 0 and 1 sums to 1, so only the start–goal leg takes the given cost; every
    /// other leg is its straight-line distance.
    /// </summary>
    private static float Leg(int a, int b, float direct) =>
        a + b == 1 ? direct : WorldPoint.Distance(Points[a], Points[b]);

    [Fact]
    public void FindsTheCheapestRouteAroundABlockedLeg()
    {
        var route = new List<int>();
        Assert.True(RouteSearch.Find(Points, (a, b) => Leg(a, b, float.PositiveInfinity), 16, route));
        Assert.Equal([0, 2, 1], route);
        Assert.True(RouteSearch.Find(Points, (a, b) => Leg(a, b, 10), 16, route));
        // Direct 10 beats the detour of 2 × √34 ≈ 11.66. The same list is refilled each time, not
        // appended to.
        Assert.Equal([0, 1], route);
    }

    [Fact]
    public void FailsOnNaNCostsAnExhaustedBudgetOrTooManyPoints()
    {
        var route = new List<int>();
        Assert.False(RouteSearch.Find(Points, (a, b) => Leg(a, b, float.NaN), 16, route));
        Assert.False(RouteSearch.Find(Points, (a, b) => Leg(a, b, float.PositiveInfinity), 2, route));
        Assert.False(RouteSearch.Find(new WorldPoint[33], (a, b) => 1, 1000, route));
    }
}
