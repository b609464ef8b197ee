using System;
using System.Collections.Generic;

namespace BetterTweaks.Persistence;

/// <summary>
/// Plans new cells for misplaced items and changes nothing; callers apply the moves. Cells are
/// y * 8 + x, in the grid and in the 8-wide recovery store. No two moves share a cell, and no move
/// lands on an occupied one.
/// </summary>
internal static class SlotPlacement
{
    /// <summary>
    /// Each item takes its preferred cell when that lies in the grid, including extraRows past the
    /// visible rows, and is free. Otherwise it takes the first free visible cell, then the first
    /// free recovery cell. A full recovery store throws. A null preferred, or (-1,-1), means any cell.
    /// </summary>
    internal static List<(ItemDrop.ItemData Item, Vector2i Position, bool Recovery)> Plan(IEnumerable<ItemDrop.ItemData> items, int rows,
        int recoveryHeight, IEnumerable<int> occupied, IEnumerable<int> recoveryOccupied, Func<ItemDrop.ItemData, Vector2i> preferred, int extraRows)
    {
        var grid = new HashSet<int>(occupied); var recovery = new HashSet<int>(recoveryOccupied);
        var moves = new List<(ItemDrop.ItemData Item, Vector2i Position, bool Recovery)>();
        foreach (var item in items)
        {
            var wanted = preferred == null ? new Vector2i(-1, -1) : preferred(item);
            if (wanted.x >= 0 && wanted.x < 8 && wanted.y >= 0 && wanted.y < rows + extraRows && grid.Add(wanted.y * 8 + wanted.x))
            { moves.Add((item, wanted, false)); continue; }
            int cell = Free(grid, rows * 8);
            if (cell >= 0) { moves.Add((item, new Vector2i(cell % 8, cell / 8), false)); continue; }
            cell = Free(recovery, recoveryHeight * 8);
            if (cell < 0) throw new InvalidOperationException("The recovery store is full.");
            moves.Add((item, new Vector2i(cell % 8, cell / 8), true));
        }
        return moves;
    }

    private static int Free(HashSet<int> taken, int cells)
    {
        for (int cell = 0; cell < cells; cell++) if (taken.Add(cell)) return cell;
        return -1;
    }
}
