/*
 * Checks the gates CommandPolicy puts on escort commands. They cover who may authenticate and when
 * a sacrifice is close enough. They also cover how per-sender sequence numbers and revisions
 * choose Apply, AlreadyApplied or Reject, and which orders a wolf accepts given its mode,
 * commander and distance.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class CommandPolicyTests
{
    /// <summary>
    /// Arguments run actor id, resolved id, sender, peer and alive: a case passes only when the two
    /// ids match, the sender is the peer and the player is alive.
    /// </summary>
    [Theory]
    [InlineData(5, 5, 9, 9, true, true)]
    [InlineData(0, 0, 9, 9, true, false)] // zero ids never match
    [InlineData(5, 6, 9, 9, true, false)]
    [InlineData(5, 5, 9, 8, true, false)]
    [InlineData(5, 5, 9, 9, false, false)]
    public void AuthenticatesOnlyALivingPlayerFromItsOwnPeer(long actor, long resolved, long sender, long peer, bool alive, bool expected) =>
        Assert.Equal(expected, CommandPolicy.CanAuthenticate(actor, resolved, sender, peer, alive));

    [Fact]
    public void SacrificeNeedsAuthenticationAndAdjacency()
    {
        // The last two arguments pass at equality: 5 against 5 is adjacent, while 5.1 and NaN are
        // not.
        Assert.True(CommandPolicy.CanSacrifice(5, 5, 9, 9, true, 5, 5));
        Assert.False(CommandPolicy.CanSacrifice(5, 5, 9, 9, true, 5.1f, 5));
        Assert.False(CommandPolicy.CanSacrifice(5, 5, 9, 9, true, float.NaN, 5));
        // Authentication comes first, so a mismatched resolved id fails even at distance 1.
        Assert.False(CommandPolicy.CanSacrifice(5, 6, 9, 9, true, 1, 5));
    }

    [Fact]
    public void SequencesApplyOnceAndInOrderPerSender()
    {
        // The third and fourth arguments are the incoming and last applied sequence: 4 after 3
        // applies, a repeat of 3 is already applied, and 2 is behind and rejected.
        Assert.Equal(CommandDisposition.Apply, CommandPolicy.Evaluate(9, 9, 4, 3, 2, 2));
        Assert.Equal(CommandDisposition.AlreadyApplied, CommandPolicy.Evaluate(9, 9, 3, 3, 2, 2));
        Assert.Equal(CommandDisposition.Reject, CommandPolicy.Evaluate(9, 9, 2, 3, 2, 2));
        // Another sender's sequence does not count.
        Assert.Equal(CommandDisposition.Apply, CommandPolicy.Evaluate(9, 8, 1, 3, 2, 2));
        // A zero sender and a zero sequence are each rejected, even when nothing has been applied
        // before.
        Assert.Equal(CommandDisposition.Reject, CommandPolicy.Evaluate(0, 0, 1, 0, 0, 0));
        Assert.Equal(CommandDisposition.Reject, CommandPolicy.Evaluate(9, 9, 0, 0, 0, 0));
    }

    [Fact]
    public void StaleRevisionsRejectExceptTheSameSenderOrderingItsOwnAdvancedEscort()
    {
        // The fifth argument trails the sixth here (2 against 3), which counts as stale.
        Assert.Equal(CommandDisposition.Reject, CommandPolicy.Evaluate(9, 9, 4, 3, 2, 3));
        Assert.Equal(CommandDisposition.Apply, CommandPolicy.Evaluate(9, 9, 4, 3, 2, 3, ordersOwnEscort: true));
        // With another sender (8) as the second argument, the own-escort exception no longer
        // holds.
        Assert.Equal(CommandDisposition.Reject, CommandPolicy.Evaluate(9, 8, 4, 3, 2, 3, ordersOwnEscort: true));
        // A fifth argument ahead of the sixth is refused even for the sender's own escort.
        Assert.Equal(CommandDisposition.Reject, CommandPolicy.Evaluate(9, 9, 4, 3, 3, 2, ordersOwnEscort: true));
        // Equal revisions at long.MaxValue are expected to reject rather than apply.
        Assert.Equal(CommandDisposition.Reject, CommandPolicy.Evaluate(9, 9, 4, 3, long.MaxValue, long.MaxValue));
    }

    /// <summary>
    /// Each row gives order, mode, commander and distance. The actor is always 7, with an adjacency
    /// of 5 and a command range of 120, so 4 is adjacent, 6 is not, and 121 is out of range. Order
    /// 4 is refused even from the commander of a following wolf at 4.
    /// </summary>
    [Theory]
    // Recall (0) stays adjacent and frees guards, ownerless wolves and the actor's own.
    [InlineData(0, WolfMode.Guard, 8, 4, true)]
    [InlineData(0, WolfMode.Follow, 0, 4, true)]
    [InlineData(0, WolfMode.Follow, 8, 4, false)]
    [InlineData(0, WolfMode.Guard, 8, 6, false)]
    // The commander of a following wolf may give any order within the command range.
    [InlineData(2, WolfMode.Regroup, 7, 100, true)]
    [InlineData(2, WolfMode.Regroup, 7, 121, false)]
    // A stationed wolf only takes its commander's adjacent Follow.
    [InlineData(1, WolfMode.HoldPosition, 7, 4, true)]
    [InlineData(1, WolfMode.HoldPosition, 7, 6, false)]
    [InlineData(1, WolfMode.Guard, 8, 4, false)]
    [InlineData(2, WolfMode.Guard, 7, 4, false)]
    [InlineData(4, WolfMode.Follow, 7, 4, false)]
    public void OrdersApplyByModeCommanderAndRange(int order, WolfMode mode, long commander, float distance, bool expected) =>
        Assert.Equal(expected, CommandPolicy.CanApplyToMode(order, mode, commander, 7, distance, 5, 120));
}
