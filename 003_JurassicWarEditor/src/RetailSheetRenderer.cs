namespace JurassicWar.Editor;

/// <summary>Drawing helpers for retail sheet sprites shown at a whole-number scale.</summary>
internal static class RetailSheetRenderer
{
    /// <summary>Calls each(x, y) for every pixel of a width x height sprite drawn at the scale;
    /// x / scale and y / scale give the sprite pixel it shows.</summary>
    internal static void ForEachNativeRectMappedPixel(int width, int height, int scale, Action<int, int> each)
    {
        for (int y = 0; y < height * scale; y++)
            for (int x = 0; x < width * scale; x++)
                each(x, y);
    }
}
