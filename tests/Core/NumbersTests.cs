using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class NumbersTests
{
    [Fact]
    public void FiniteRejectsNaNAndInfinities()
    {
        Assert.True(Numbers.IsFinite(1.5f));
        Assert.False(Numbers.IsFinite(float.NaN));
        Assert.False(Numbers.IsNonNegativeFinite(float.PositiveInfinity));
        Assert.False(Numbers.IsNonNegativeFinite(-0.5f));
    }
}
