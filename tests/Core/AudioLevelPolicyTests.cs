/*
 * Checks that Prepare scales samples in place by at most 2 while keeping the peak below 1, returns
 * that gain and rejects samples beyond 1, and that SourceVolume divides the gain back out.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class AudioLevelPolicyTests
{
    [Fact]
    public void QuietSoundsAreBoostedUpToTwiceWithoutClipping()
    {
        float[] quiet = [0.25f, -0.1f];
        Assert.Equal(2, AudioLevelPolicy.Prepare(quiet));
        Assert.Equal([0.5f, -0.2f], quiet);
        // A peak of 0.8 can only take 0.999 / 0.8 before clipping, so that smaller gain is
        // expected.
        Assert.Equal(0.999f / 0.8f, AudioLevelPolicy.Prepare([0.8f]), 5);
        Assert.Equal(1, AudioLevelPolicy.Prepare([-1f]));
        Assert.Throws<ArgumentException>(() => AudioLevelPolicy.Prepare([1.5f]));
    }

    [Fact]
    public void SourceVolumeCancelsThePreparedGain()
    {
        Assert.Equal(1, AudioLevelPolicy.SourceVolume(2, 2, 1));
        Assert.Equal(0.25f, AudioLevelPolicy.SourceVolume(1, 2, 0.5f));
        // A NaN first argument is expected to give 0.5 rather than NaN.
        Assert.Equal(0.5f, AudioLevelPolicy.SourceVolume(float.NaN, 2, 1));
    }
}
