/*
 * Checks DietOverlay. Apply gives back a copy of a diet list with one food added, and Restore
 * gives back a copy without that entry, so the shared list is never changed. Restore only acts on
 * the exact list Apply returned. It finds the added entry even after other entries shift, and acts
 * only once.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class DietOverlayTests
{
    /// <summary>
    /// xUnit builds a new test-class instance for each test, so every test starts with a fresh
    /// overlay.
    /// </summary>
    private readonly DietOverlay<string> overlay = new();
    private static bool IsMeat(string item) => item == "meat";

    [Fact]
    public void AddsTheFoodToACopyAndRestoresACopyWithoutIt()
    {
        var shared = new List<string> { "berries" };
        var changed = overlay.Apply(shared, "meat", IsMeat);
        Assert.Equal(["berries"], shared);
        Assert.Equal(["berries", "meat"], changed);
        var restored = overlay.Restore(changed);
        Assert.Equal(["berries"], restored);
        Assert.Equal(["berries", "meat"], changed);
    }

    [Fact]
    public void AListThatAlreadyHasTheFoodIsLeftAlone()
    {
        var shared = new List<string> { "meat" };
        Assert.Same(shared, overlay.Apply(shared, "meat", IsMeat));
        Assert.Same(shared, overlay.Restore(shared));
    }

    [Fact]
    public void AReplacedListIsNeverTouched()
    {
        overlay.Apply(new List<string>(), "meat", IsMeat);
        var replaced = new List<string> { "meat" };
        Assert.Same(replaced, overlay.Restore(replaced));
    }

    [Fact]
    public void TheAddedEntryIsFoundAfterEntriesShiftAndOnlyOnce()
    {
        // A null list is expected to give a new list holding just the food.
        var changed = overlay.Apply(null, "meat", IsMeat);
        changed.Insert(0, "fish");
        Assert.Equal(["fish"], overlay.Restore(changed));
        changed.Remove("fish");
        // Once restored, the list comes back untouched from a second Restore.
        Assert.Same(changed, overlay.Restore(changed));
    }
}
