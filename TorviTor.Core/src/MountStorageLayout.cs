/*
 * Chooses a storage grid of 1 to 10 cells and fits cargo into it. Dimensions picks a near-square
 * grid large enough for both the requested size and the occupied cells. Arrange keeps cargo
 * already inside that grid and moves the rest into free cells in row-major order. DepositsAllowed
 * checks a width by height grid against the requested size.
 */
using System;
using System.Collections.Generic;

namespace TorviTor.Core
{
    /// <summary>Configured storage is truth; grid keys store only contiguous cargo cells.</summary>
    public static class MountStorageLayout
    {
        public const int Maximum = 10;

        public static int Clamp(int slots) { return Math.Max(1, Math.Min(Maximum, slots)); }

        public static (int Columns, int Rows) Dimensions(int requested, int occupied)
        {
            if (occupied < 0 || occupied > Maximum) throw new ArgumentOutOfRangeException("occupied");
            // Occupied cells win over a smaller request, so cargo is never dropped. Zero or
            // negative requests still give at least one slot.
            int slots = Math.Max(Clamp(requested), occupied);
            // Rows become the largest divisor of slots not above its square root, so the grid fits
            // exactly: 6 gives 3 by 2, 10 gives 5 by 2, and a prime like 7 falls to 7 by 1.
            int rows = (int)Math.Sqrt(slots);
            while (slots % rows != 0) --rows;
            return (slots / rows, rows);
        }

        public static (int Column, int Row)[] Arrange(int requested,
            IReadOnlyList<(int Column, int Row)> positions)
        {
            var dimensions = Dimensions(requested, positions.Count);
            var moved = new (int Column, int Row)[positions.Count];
            var occupied = new HashSet<(int Column, int Row)>();
            for (int i = 0; i < positions.Count; ++i)
            {
                var position = positions[i];
                // Positions must be distinct and inside the 10 by 10 limit. Anything else throws
                // before any cell is moved.
                if (position.Column < 0 || position.Row < 0 || position.Column >= Maximum
                    || position.Row >= Maximum || !occupied.Add(position))
                    throw new ArgumentException("Invalid or duplicate cargo position", "positions");
                moved[i] = position;
            }

            // Preserve the cells that already fit the configured grid.
            occupied.Clear();
            for (int i = 0; i < moved.Length; ++i)
            {
                if (moved[i].Column >= dimensions.Columns || moved[i].Row >= dimensions.Rows)
                    continue;
                occupied.Add(moved[i]);
            }

            int slot = 0;
            for (int i = 0; i < moved.Length; ++i)
            {
                if (moved[i].Column < dimensions.Columns && moved[i].Row < dimensions.Rows)
                    continue;
                // slot scans cells row by row and never goes back, because every cell it passes is
                // taken. A free cell always exists, since the grid has at least as many cells as
                // cargo items. For example, on a 3 by 2 grid with cargo at (0,0) and (4,0), the
                // second item moves to (1,0).
                while (occupied.Contains(new ValueTuple<int, int>((
                    slot % dimensions.Columns), slot / dimensions.Columns))) ++slot;
                moved[i] = new ValueTuple<int, int>(slot % dimensions.Columns,
                    slot / dimensions.Columns);
                occupied.Add(moved[i]);
            }
            return moved;
        }

        /// <summary>Whether the requested storage size holds both the occupied cells
        /// and the whole width by height grid.</summary>
        public static bool DepositsAllowed(int requested, int width, int height, int occupied)
        {
            // Example: a request of 6 allows a 3 by 2 grid with up to 6 occupied cells. A request
            // above 10 is clamped to 10 first.
            return occupied <= Clamp(requested) && width * height <= Clamp(requested);
        }
    }
}
