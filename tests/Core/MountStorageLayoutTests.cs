/*
 * Dimensions clamps a slot count to 1–10, raises it to the occupied count, and factors it into
 * columns × rows as near square as possible with columns ≥ rows. Arrange keeps cells that lie
 * inside that grid and moves the others. DepositsAllowed compares sizes against the grid.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class MountStorageLayoutTests
{
    [Theory]
    [InlineData(10, 0, 5, 2)]
    [InlineData(7, 0, 7, 1)]
    [InlineData(9, 0, 3, 3)]
    [InlineData(0, 0, 1, 1)]   // at least one slot
    [InlineData(40, 0, 5, 2)]  // at most ten
    [InlineData(4, 6, 3, 2)]   // never fewer slots than occupied cells
    public void GridIsTheMostSquareFactoringOfTheSlots(int requested, int occupied, int columns, int rows) =>
        Assert.Equal((columns, rows), MountStorageLayout.Dimensions(requested, occupied));

    [Fact]
    public void CellsInsideTheGridStayAndOthersMoveToTheFirstFreeCell()
    {
        var moved = MountStorageLayout.Arrange(4, [(0, 0), (3, 0), (1, 0), (0, 4)]);
        // The results keep the input order. The in-grid cells (0,0) and (1,0) are claimed first,
        // so (3,0) and (0,4) fill the free cells (0,1) and (1,1) in that order.
        Assert.Equal([(0, 0), (0, 1), (1, 0), (1, 1)], moved);
    }

    [Fact]
    public void BadOrDuplicateCellsOrTooManyThrow()
    {
        Assert.Throws<ArgumentException>(() => MountStorageLayout.Arrange(4, [(0, 0), (0, 0)]));
        Assert.Throws<ArgumentException>(() => MountStorageLayout.Arrange(4, [(-1, 0)]));
        // 11 occupied cells exceed the 10-slot maximum.
        Assert.Throws<ArgumentOutOfRangeException>(() => MountStorageLayout.Dimensions(4, 11));
    }

    [Fact]
    public void DepositsNeedRoomForTheCargoAndTheWholeGrid()
    {
        // Against 6, a 3 × 2 grid of 6 cells fits. A 4 × 2 grid of 8 cells fails even with 1, and
        // 7 is more than 6.
        Assert.True(MountStorageLayout.DepositsAllowed(6, 3, 2, 6));
        Assert.False(MountStorageLayout.DepositsAllowed(6, 4, 2, 1));
        Assert.False(MountStorageLayout.DepositsAllowed(6, 3, 2, 7));
    }
}
