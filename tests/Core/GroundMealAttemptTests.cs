/*
 * GroundMealAttempt holds one item at a time. Id 0 is refused, and a second Select fails while 7
 * is active. Only End(7) frees the slot, and Sequence counts the successful selections.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class GroundMealAttemptTests
{
    [Fact]
    public void OneMealAtATimeEndedOnlyByItsOwnItem()
    {
        var meal = new GroundMealAttempt();
        Assert.False(meal.Select(0));
        Assert.True(meal.Select(7));
        Assert.False(meal.Select(8));
        Assert.False(meal.End(8));
        Assert.True(meal.End(7));
        Assert.True(meal.Select(7));
        Assert.Equal(2, meal.Sequence);
    }
}
