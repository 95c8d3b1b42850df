/*
 * Authenticated refuses a missing local peer, the local peer's own whistle, and senders more than
 * 35 m away. WhistleReceiveGate accepts, per sender, only rising sequence numbers at least 0.25 s
 * after the last accepted one, and it tracks at most 64 senders.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class WhistleNetworkPolicyTests
{
    [Theory]
    [InlineData(9, 1, 35, true)]
    [InlineData(9, 1, 35.1f, false)]
    [InlineData(9, 0, 1, false)] // no local peer
    [InlineData(1, 1, 1, false)] // our own whistle
    public void AcceptsAuthenticatedWhistlesFromOtherPeersWithinEarshot(long sender, long local, float distance, bool expected) =>
        Assert.Equal(expected, WhistleNetworkPolicy.Authenticated(sender, local, sender, 5, 5, true, distance));

    [Fact]
    public void ReceiptsNeedRisingSequencesAndAQuarterSecondApartEvenUnderAFlood()
    {
        var gate = new WhistleReceiveGate();
        Assert.True(gate.Accept(1, 1, 0));
        Assert.False(gate.Accept(1, 1, 1));
        Assert.False(gate.Accept(1, 2, 0.1));
        Assert.False(gate.Accept(1, 3, 0.2));
        // Spacing runs from the last accepted whistle at 0, so the refused whistles did not push
        // it back.
        Assert.True(gate.Accept(1, 4, 0.25));
        Assert.False(gate.Accept(1, 3, 5));
        Assert.False(gate.Accept(1, 5, 0.1));
    }

    [Fact]
    public void AtMostSixtyFourSendersAreTracked()
    {
        var gate = new WhistleReceiveGate();
        for (long peer = 1; peer <= 64; peer++) Assert.True(gate.Accept(peer, 1, 0));
        // A 65th sender is refused rather than evicting anyone.
        Assert.False(gate.Accept(65, 1, 0));
        Assert.True(gate.Accept(64, 2, 1));
    }
}
