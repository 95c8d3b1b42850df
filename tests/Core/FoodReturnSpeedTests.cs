/*
 * Weights each speed by its seconds and drops samples with zero time or a negative speed: (2·1 +
 * 4·3) / 4 = 3.5.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class FoodReturnSpeedTests
{
    [Fact]
    public void MeanIsTimeWeightedAndBadSamplesAreIgnored()
    {
        var speed = new FoodReturnSpeed();
        speed.Observe(2, 1);
        speed.Observe(4, 3);
        speed.Observe(9, 0);
        speed.Observe(-1, 1);
        Assert.Equal((3.5, 4f, 4.0), (speed.Mean, speed.Peak, speed.Seconds));
    }
}
