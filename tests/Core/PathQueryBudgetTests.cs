/*
 * PathQueryBudget grants 16 regular queries per frame id, then 4 more to emergency requests only.
 * A new frame id gets a fresh budget.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class PathQueryBudgetTests
{
    [Fact]
    public void EachFrameAllowsSixteenRegularQueriesAndFourMoreForEmergencies()
    {
        var budget = new PathQueryBudget();
        for (int i = 0; i < 16; i++) Assert.True(budget.TryTake(1));
        Assert.False(budget.TryTake(1));
        for (int i = 0; i < 4; i++) Assert.True(budget.TryTake(1, emergency: true));
        Assert.False(budget.TryTake(1, emergency: true));
        Assert.True(budget.Available(2));
        Assert.True(budget.TryTake(2));
    }
}
