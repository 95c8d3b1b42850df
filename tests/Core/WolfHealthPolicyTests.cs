/*
 * 5 bosses at 30% give 240 × (1 + 1.5) = 600. A lower cap wins but never drops health below
 * normal, and PreserveFraction keeps 150 / 300 = 0.5 of the new 450.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class WolfHealthPolicyTests
{
    [Theory]
    [InlineData(240, 5, 30, 10000, 600)]
    [InlineData(240, 0, 30, 10000, 240)]
    [InlineData(240, 5, 30, 500, 500)]
    [InlineData(240, 5, 30, 100, 240)]
    public void AddsAPercentPerBossUpToACapThatNeverLowersNormalHealth(float normal, int bosses, float percent, float cap, float expected) =>
        Assert.Equal(expected, WolfHealthPolicy.CalculateMax(normal, bosses, percent, cap), 3);

    [Fact]
    public void PreservesTheHealthFraction() => Assert.Equal(225, WolfHealthPolicy.PreserveFraction(150, 300, 450), 3);
}
