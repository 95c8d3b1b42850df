using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>The plug-in beside the other plug-ins a player installs, loaded before it as the start loads them.</summary>
public class SkeletonCrewTests : SummonTest
{
    public SkeletonCrewTests() : base("SkeletonCrew") { }

    [Fact]
    public void SkeletonsAreLeftToSkeletonCrewAndSpiritsStayHandled()
    {
        Assert.True(Logged("SAGACOMPANIONS_SUMMON_DISABLED"));
        Assert.Equal(0L, Data(Cast(SkeletonStaff)).GetLong("sagacompanions.summon.owner"));
        Assert.Equal(1L, Data(Cast(SpiritStaff)).GetLong("sagacompanions.summon.owner"));
    }
}
