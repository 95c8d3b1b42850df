using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class RescueRetryPolicyTests
{
    [Theory]
    [InlineData(1, 15, 120, 15)]
    [InlineData(3, 15, 120, 60)]
    [InlineData(9, 15, 120, 120)]
    [InlineData(4, 15, 100, 100)]
    [InlineData(5, 30, 10, 30)]            // the maximum never undercuts the base
    [InlineData(2, double.NaN, 120, 30)]  // a bad base is 15 s
    [InlineData(int.MaxValue, 1, 1e300, 1073741824)] // the doubling stops after 31 failures
    public void DelayDoublesPerFailureUpToTheMaximum(int failures, double baseSeconds, double maximum, double expected) =>
        Assert.Equal(expected, RescueRetryPolicy.DelaySeconds(failures, baseSeconds, maximum));
}
