/*
 * Renders a tile map to a bitmap by turning each cell's tile index into a 32 by 32 image and
 * drawing it at the cell's position. Draw checks the size, allocates a black bitmap and scales the
 * canvas, then passes the whole map area to DrawRegion, which can also draw onto any canvas. Tile
 * images are built once per index and kept until Dispose.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using JurassicWar.Core.Graphics;

using JurassicWar.Core.Maps;

namespace JurassicWar.Render;

/// <summary>
/// Draws BG1 terrain into a bitmap.
/// </summary>
public sealed class MapRenderer : IDisposable
{
    /// <summary>The address-space limit for one complete full-map rendering.</summary>
    public const long MaximumBitmapBytes = 256L * 1024 * 1024;

    private readonly PwarPalette _palette;
    private readonly byte[] _tiles;
    /// <summary>
    /// Decoded tiles keyed by masked tile index, owned here and released in Dispose.
    /// </summary>
    private readonly Dictionary<int, SKImage> _images = new();

    public MapRenderer(PwarPalette pal, object sprites, byte[] tiles)
    { _palette = pal; _tiles = tiles ?? Array.Empty<byte>(); }
    public SKBitmap Draw(PwarMap map, int scale)
    {
        if (map.Width is < 1 or > 256 || map.Height is < 1 or > 176 || scale is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(map), "Unsupported render dimensions or scale.");
        int width = checked(map.Width * 32 * scale);
        int height = checked(map.Height * 32 * scale);
        // Four bytes per pixel: a 256 by 176 map at scale 1 is 8192 by 5632 pixels, about 184
        // million bytes and allowed, while scale 2 is four times that and rejected.
        if (checked((long)width * height * 4) > MaximumBitmapBytes)
            throw new ArgumentOutOfRangeException(nameof(scale), "Full-map image exceeds the 256 MiB render limit. Choose a smaller scale or export a smaller region.");
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        if (bitmap.GetPixels() == IntPtr.Zero)
        {
            bitmap.Dispose();
            throw new InvalidOperationException("The map image could not be allocated. Choose a smaller scale or export a smaller region.");
        }
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Black);
        // Scaling the canvas lets DrawRegion work in unscaled map pixels.
        canvas.Scale(scale);
        DrawRegion(canvas, map, new SKRect(0, 0, map.Width * 32, map.Height * 32));
        canvas.Flush();
        return bitmap;
    }
    public void DrawRegion(SKCanvas canvas, PwarMap map, SKRect region)
    {
        // The region is in unscaled pixels, so a Top of 40 and Bottom of 100 give rows 1 to 3,
        // clamped to the map.
        for (int y = Math.Max(0, (int)region.Top / 32); y < Math.Min(map.Height, (int)Math.Ceiling(region.Bottom / 32)); y++)
            for (int x = Math.Max(0, (int)region.Left / 32); x < Math.Min(map.Width, (int)Math.Ceiling(region.Right / 32)); x++)
            {
                int idx = map.GetBg(x, y) & 0x7ff;
                // Each tile is 1024 palette-indexed bytes; indices past the end of the data are
                // skipped, leaving the background.
                if ((idx + 1) * 1024 <= _tiles.Length)
                {
                    if (!_images.TryGetValue(idx, out var img))
                    {
                        byte[] rgba = new byte[1024 * 4];
                        _palette.ToRgba(_tiles.AsSpan(idx * 1024, 1024), rgba);
                        using (var data = SKData.CreateCopy(rgba))
                        {
                            img = SKImage.FromPixels(new SKImageInfo(32, 32, SKColorType.Rgba8888, SKAlphaType.Premul), data, 32 * 4);
                            _images.Add(idx, img);
                        }
                    }
                    canvas.DrawImage(img, new SKRect(x * 32, y * 32, (x + 1) * 32, (y + 1) * 32));
                }
            }
    }

    public void Dispose()
    {
        foreach (var image in _images.Values)
            image.Dispose();
        _images.Clear();
    }
}
