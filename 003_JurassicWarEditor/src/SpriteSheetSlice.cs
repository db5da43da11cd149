using System.IO;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>Cuts a sprite sheet into its grid cells.</summary>
internal static class SpriteSheetSlice
{
    /// <summary>The cells' top-left pixels in reading order (left to right, rows top to bottom), one
    /// group per sheet row when rows is set (each row one pose's animation) and otherwise one per
    /// cell, leaving out fully transparent cells of the RGBA sheet when skipEmpty is set.</summary>
    internal static List<(int Left, int Top)[]> Cells(byte[] rgba, int width, int height, int cellWidth, int cellHeight, bool rows, int margin, int spacing, bool skipEmpty)
    {
        var cells = Fix166Assets.SheetCells(width, height, cellWidth, cellHeight, margin, spacing)
            ?? throw new InvalidDataException("No grid of these cells fits the sheet. Check the cell size, margin and spacing.");
        // SheetCells lists the cells in reading order; X and Y number them, Left and Top place them.
        var groups = rows ? cells.GroupBy(c => c.Y).Select(g => g.ToArray()) : cells.Chunk(1);
        var result = new List<(int Left, int Top)[]>();
        foreach (var group in groups)
        {
            var kept = group.Where(c => !skipEmpty || !Empty(c.Left, c.Top)).Select(c => (c.Left, c.Top)).ToArray();
            if (kept.Length > 0) result.Add(kept);
        }
        return result;

        bool Empty(int left, int top)
        {
            for (int y = top; y < top + cellHeight; y++)
                for (int x = left; x < left + cellWidth; x++)
                    if (rgba[(y * width + x) * 4 + 3] != 0) return false;
            return true;
        }
    }
}
