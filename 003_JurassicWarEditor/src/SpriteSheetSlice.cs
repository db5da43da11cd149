using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>Cuts a sprite sheet into its grid cells.</summary>
internal static class SpriteSheetSlice
{
    /// <summary>The cells left to right by rows (or top to bottom by columns when rows is false),
    /// leaving out fully transparent cells when skipEmpty is set.</summary>
    internal static List<BitmapSource> Frames(BitmapSource sheet, int cellWidth, int cellHeight, bool rows, int margin, int spacing, bool skipEmpty)
    {
        var cells = Fix166Assets.SheetCells(sheet.PixelWidth, sheet.PixelHeight, cellWidth, cellHeight, margin, spacing)
            ?? throw new InvalidDataException("No grid of these cells fits the sheet. Check the cell size, margin and spacing.");
        var ordered = rows ? cells.OrderBy(c => c.Y).ThenBy(c => c.X) : cells.OrderBy(c => c.X).ThenBy(c => c.Y);
        var result = new List<BitmapSource>();
        foreach (var (x, y, _, _) in ordered)
        {
            var cell = new CroppedBitmap(sheet, new Int32Rect(x, y, cellWidth, cellHeight));
            cell.Freeze();
            if (skipEmpty && ArtworkScaling.Rgba(cell).Where((_, i) => i % 4 == 3).All(a => a == 0)) continue;
            result.Add(cell);
        }
        return result;
    }
}
