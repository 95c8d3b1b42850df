/*
 * Checks EscortCommandGesture. A press holds its target for a 0.3 s window and fires Attack once
 * the window passes without a second press. A second press inside the window turns it into
 * Regroup. The pending press is dropped if the clock goes back or the window is 0.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class EscortCommandGestureTests
{
    private readonly EscortCommandGesture<string> gesture = new();

    /// <summary>
    /// In this helper a null target stands for no press.
    /// </summary>
    private GestureOrder Advance(double now, string pressed = null) => Advance(now, pressed, out _);

    private GestureOrder Advance(double now, string pressed, out string target) =>
        gesture.Advance(now, pressed != null, pressed, 0.3, out target);

    [Fact]
    public void ASinglePressAttacksItsTargetOnceTheWindowHasPassed()
    {
        Assert.Equal(GestureOrder.None, Advance(10, "wolf"));
        // 10.29 is still inside the 0.3 s window that began at 10, so the attack waits.
        Assert.Equal(GestureOrder.None, Advance(10.29));
        Assert.Equal(GestureOrder.Attack, Advance(10.31, null, out string target));
        Assert.Equal("wolf", target);
        // The attack fires only once, and later ticks have nothing pending.
        Assert.Equal(GestureOrder.None, Advance(11));
    }

    [Fact]
    public void ASecondPressRegroupsInsteadAndFurtherPressesInTheWindowDoNothing()
    {
        Advance(10, "a");
        Assert.Equal(GestureOrder.Regroup, Advance(10.1, "b"));
        Assert.Equal(GestureOrder.None, Advance(10.2, "c"));
        // The Regroup used up the pending press, so nothing fires when the window ends.
        Assert.Equal(GestureOrder.None, Advance(10.6));
        // After the window a press starts a new attack.
        Advance(10.7, "d");
        Assert.Equal(GestureOrder.Attack, Advance(11.1, null, out string target));
        Assert.Equal("d", target);
    }

    [Fact]
    public void APressThatFiresAnAttackStartsTheNext()
    {
        Advance(10, "a");
        // The press at 10.5 comes after a's window, so it fires a's attack and becomes the next
        // pending press, which fires at 10.9.
        Assert.Equal(GestureOrder.Attack, Advance(10.5, "b", out string first));
        Assert.Equal(GestureOrder.Attack, Advance(10.9, null, out string second));
        Assert.Equal(("a", "b"), (first, second));
    }

    [Fact]
    public void ARewoundClockOrABadWindowDropsThePendingAttack()
    {
        Advance(10, "a");
        Advance(9);
        Assert.Equal(GestureOrder.None, Advance(10.5));
        Advance(20, "a");
        // A window of 0 clears the press made at 20, so the following ordinary call fires nothing.
        Assert.Equal(GestureOrder.None, gesture.Advance(21, false, null, 0, out _));
        Assert.Equal(GestureOrder.None, Advance(21));
    }
}
