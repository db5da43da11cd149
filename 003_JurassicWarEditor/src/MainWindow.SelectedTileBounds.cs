using System.Windows;

namespace JurassicWar.Editor;

// Members the event editor's files call that no other part declared.
public partial class MainWindow
{
    /// <summary>
    /// The inclusive tile box around the tile selection; false when nothing is selected. Keys
    /// are (y &lt;&lt; 16) | x, as the selection tools store them.
    /// </summary>
    private bool TryGetSelectedTileBounds(out int minX, out int minY, out int maxX, out int maxY)
    {
        minX = minY = int.MaxValue;
        maxX = maxY = int.MinValue;
        foreach (int key in _selectedTiles)
        {
            int x = key & ((1 << 16) - 1), y = key >> 16;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }
        if (_selectedTiles.Count > 0) return true;
        minX = minY = maxX = maxY = 0;
        return false;
    }
}
