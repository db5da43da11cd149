/*
 * ShadowMaker casts a flat shadow from an indexed frame: every pixel valued 2 or more counts as
 * opaque, and Cast projects sub-pixel samples of it along a direction set by angle, length and
 * skew relative to a ground row. It collects the cells those samples land in and can grow the
 * canvas to fit them, up to MaximumSide per axis. It then copies the frame in and paints value 1
 * into empty cells. ShadowResult carries the new frame, the growth on each side, and counts of
 * painted and off-canvas cells.
 */
namespace JurassicWar.Core.Graphics;

public sealed record ShadowResult(
    byte[] Pixels,
    int Width,
    int Height,
    int GrowLeft,
    int GrowTop,
    int GrowRight,
    int GrowBottom,
    int Added,
    int Clipped);

public static class ShadowMaker
{
    public const byte Shadow = 1;
    public const int MaximumSide = 512;

    /// <summary>
    /// Scans rows from the bottom up and returns the first row holding an opaque pixel, or -1 when
    /// no pixel reaches 2.
    /// </summary>
    public static int LowestOpaqueRow(byte[] pixels, int w, int h)
    {
        for (var y = h - 1; y >= 0; y--)
            for (var x = 0; x < w; x++)
                if (pixels[y * w + x] >= 2)
                    return y;
        return -1;
    }

    public static ShadowResult Cast(byte[] pixels, int w, int h, int groundRow, ShadowOptions o)
    {
        if (w <= 0 || h <= 0 || pixels.Length != w * h) throw new ArgumentException("The frame has no pixels.", nameof(pixels));
        var angle = o.AngleDegrees * Math.PI / 180d;
        var length = Math.Clamp(o.LengthPercent, 0, 400) / 100d;
        var skew = Math.Clamp(o.SkewPercent, -400, 400) / 100d;
        // At angle 0 and length 100 the offset is dx=1 and dy=0, so every row flattens onto the
        // ground and shifts right by its height. At angle 90 it is dx=0 and dy=-1, and each pixel
        // maps onto itself.
        var dx = length * Math.Cos(angle) + skew;
        var dy = -length * Math.Sin(angle);
        // Rounding drops trigonometric noise, such as cos 90° not being exactly zero, so the
        // projection stays stable.
        dx = Math.Round(dx, 9);
        dy = Math.Round(dy, 9);

        // Denser sampling for longer projections keeps neighbouring samples close enough after
        // stretching to leave no gaps: dx=3 gives ceil(6)=6 samples per axis, always between 2 and
        // 16.
        var supersample = Math.Clamp((int)Math.Ceiling(2 * Math.Max(1, Math.Max(Math.Abs(dx), Math.Abs(dy)))), 2, 16);
        var added = new HashSet<(int x, int y)>();
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                if (pixels[y * w + x] < 2) continue;
                for (var sy = 0; sy < supersample; sy++)
                    for (var sx = 0; sx < supersample; sx++)
                    {
                        var sourceX = x + (sx + 0.5) / supersample;
                        var sourceY = y + (sy + 0.5) / supersample;
                        // Height is measured from the bottom edge of the ground row, so samples on
                        // or below it only take the offset.
                        var height = groundRow + 1 - sourceY;
                        double projectedX, projectedY;
                        if (height <= 0)
                        {
                            projectedX = sourceX + o.OffsetX;
                            projectedY = sourceY + o.OffsetY;
                        }
                        else
                        {
                            projectedX = sourceX + height * dx + o.OffsetX;
                            // Nudge the branch up before flooring it. Without this, when the projected branch
                            // lands exactly on a whole number its tiny floating point error can put the cast
                            // one pixel lower for some frames than for others, which makes the shadow pulse
                            // while the animation plays even though nothing else has changed. A billionth
                            // of a pixel cannot move anything on screen, it only settles the rounding.
                            projectedY = groundRow + 1 + height * dy + o.OffsetY - 1e-9;
                        }
                        added.Add(((int)Math.Floor(projectedX), (int)Math.Floor(projectedY)));
                    }
            }
        var growLeft = 0;
        var growTop = 0;
        var growRight = 0;
        var growBottom = 0;
        if (o.Grow && added.Count > 0)
        {
            growLeft = Math.Max(0, -added.Min(t => t.x));
            growTop = Math.Max(0, -added.Min(t => t.y));
            growRight = Math.Max(0, added.Max(t => t.x) - (w - 1));
            growBottom = Math.Max(0, added.Max(t => t.y) - (h - 1));
            // Trims one pixel at a time from the larger side until the axis fits MaximumSide.
            // Cells beyond the trimmed edge are then counted as clipped.
            while (w + growLeft + growRight > MaximumSide)
                if (growLeft + growRight == 0) break; else if (growLeft >= growRight) growLeft--; else growRight--;
            while (h + growTop + growBottom > MaximumSide)
                if (growTop + growBottom == 0) break; else if (growTop >= growBottom) growTop--; else growBottom--;
        }
        var nw = w + growLeft + growRight;
        var nh = h + growTop + growBottom;
        var result = new byte[nw * nh];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var c = pixels[y * w + x];
                // With ReplaceExisting, old shadow pixels become empty, so only the fresh cast
                // shows.
                result[(y + growTop) * nw + x + growLeft] = o.ReplaceExisting && c == Shadow ? (byte)0 : c;
            }
        var kept = 0;
        var outside = 0;
        foreach (var (px, py) in added.OrderBy(t => t.y).ThenBy(t => t.x))
        {
            var x = px + growLeft;
            var y = py + growTop;
            if (x < 0 || y < 0 || x >= nw || y >= nh) { outside++; continue; }
            var ix = y * nw + x;
            // The shadow only fills empty cells, so existing artwork always stays on top.
            if (result[ix] == 0) { result[ix] = Shadow; kept++; }
        }
        return new ShadowResult(result, nw, nh, growLeft, growTop, growRight, growBottom, kept, outside);
    }
}
