/*
 * Picks which items of a scrolled grid to draw: it starts at the first fully scrolled row and
 * returns its index and how many items to draw.
 */
using System;

namespace Ironbound.UI
{
    internal static class BuildMenuRules
    {
        internal static (int First, int Count) Window(int total, int columns, int rows, float offset, float rowStride)
        {
            if (total <= 0) return (0, 0);
            columns = Math.Max(1, columns); rows = Math.Max(1, rows);
            var lines = (total + columns - 1) / columns;
            var first = Math.Min(rowStride > 0 ? (int)Math.Floor(Math.Max(0f, offset) / rowStride) : 0, Math.Max(0, lines - rows)) * columns;
            // One extra row is drawn for a partly scrolled row. For example, with total 10,
            // columns 3, rows 2, offset 25 and stride 20, the first row is 1, first is 3 and the
            // count is 7.
            return (first, Math.Min(total - first, (rows + 1) * columns));
        }
    }
}
