namespace JurassicWar.Core.Graphics;

/// <summary>
/// Converts RGBA artwork into palette indices for the game. Index 0 is transparent and index 1 is the ground shadow;
/// all other pixels are matched to the palette.
/// </summary>
public static class ArtConversion
{
    /// <summary>The artwork is drawn at four times the classic game size.</summary>
    public const int Density = 4;

    /// <summary>Alpha from which a pixel counts as opaque body rather than translucent shadow.</summary>
    public const int OpaqueAlpha = 180;

    /// <summary>Barely visible antialiasing is transparency.</summary>
    public const int ClassicAlphaThreshold = 32;

    /// <summary>
    /// 4x4 ordered-dither matrix read row by row, holding each value 0..15 once.
    /// </summary>
    private static readonly int[] Bayer4 = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    /// <summary>The key colour that marks ground shadow.</summary>
    public static readonly byte[] ShadowKey = [0, 255, 255];

    private static bool DarkTranslucent(byte[] rgba, int p, int minimumAlpha)
    {
        var a = rgba[p + 3];
        return a >= minimumAlpha && a < OpaqueAlpha && rgba[p] < 40 && rgba[p + 1] < 40 && rgba[p + 2] < 40;
    }

    /// <summary>
    /// The ground shadow of 4x artwork. 16 is the smallest region floor that gives the HD growth in
    /// the full overload; nothing shows another value, and the alpha floor is the classic threshold.
    /// </summary>
    public static bool[] ShadowMask(byte[] rgba, int w, int h, ShadowMode mode) =>
        ShadowMask(rgba, w, h, mode, 16, ClassicAlphaThreshold);

    /// <summary>
    /// Finds the ground shadow. In legacy mode every dark translucent pixel is shadow; in key colour mode every pixel
    /// of the key colour. Otherwise the opaque body is grown by distance, and connected dark translucent regions
    /// that lie mostly outside the grown body make up the shadow.
    /// </summary>
    public static bool[] ShadowMask(byte[] rgba, int w, int h, ShadowMode mode, int minimumRegion, int minimumAlpha)
    {
        if (rgba.Length != w * h * 4) throw new ArgumentException("The image does not match its size.", nameof(rgba));
        var result = new bool[w * h];
        switch (mode)
        {
            case ShadowMode.None: return result;
            case ShadowMode.Legacy:
                for (var i = 0; i < result.Length; i++) result[i] = DarkTranslucent(rgba, i * 4, minimumAlpha);
                return result;
            case ShadowMode.KeyColour:
                for (var i = 0; i < result.Length; i++)
                {
                    var p = i * 4;
                    result[i] = rgba[p + 3] >= minimumAlpha
                                && rgba[p] == ShadowKey[0] && rgba[p + 1] == ShadowKey[1] && rgba[p + 2] == ShadowKey[2];
                }
                return result;
        }

        // Larger minimum regions grow the body further before a dark region counts as shadow.
        var start = minimumRegion >= 16 ? 8 : 2;
        var distance = new byte[w * h];
        // 255 marks a pixel that the growth has not reached yet.
        Array.Fill(distance, (byte)255);
        var queue = new Queue<int>();
        for (var i = 0; i < distance.Length; i++)
        {
            if (rgba[i * 4 + 3] >= OpaqueAlpha) { distance[i] = 0; queue.Enqueue(i); }
        }

        while (queue.Count > 0)
        {
            var p = queue.Dequeue();
            // Growth stops at distance start, so stored distances never exceed start and always
            // fit a byte. Pixels still at 255 were never reached.
            if (distance[p] >= start) continue;
            var x = p % w;
            var y = p / w;
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                var nx = x + dx;
                var ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                var np = ny * w + nx;
                if (distance[np] != 255) continue;
                // Using eight neighbours makes this a chessboard distance, so diagonals grow as
                // fast as straight steps.
                distance[np] = (byte)(distance[p] + 1);
                queue.Enqueue(np);
            }
        }

        var seen = new bool[w * h];
        var region = new List<int>();
        var stack = new Stack<int>();
        void Visit(int nx, int ny)
        {
            if (nx < 0 || ny < 0 || nx >= w || ny >= h) return;
            var np = ny * w + nx;
            if (seen[np] || !DarkTranslucent(rgba, np * 4, minimumAlpha)) return;
            // Marking on push, not on pop, keeps a pixel from being pushed twice by different
            // neighbours.
            seen[np] = true;
            stack.Push(np);
        }

        for (var i = 0; i < result.Length; i++)
        {
            if (seen[i] || !DarkTranslucent(rgba, i * 4, minimumAlpha)) continue;
            region.Clear();
            stack.Push(i);
            seen[i] = true;
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                region.Add(p);
                var x = p % w;
                var y = p / w;
                Visit(x + 1, y);
                Visit(x - 1, y);
                Visit(x, y + 1);
                Visit(x, y - 1);
            }

            if (region.Count < minimumRegion) continue;
            var foreign = 0;
            foreach (var p in region)
                if (distance[p] <= start) foreign++;
            // A region is rejected only when more than half of it lies near the body. Exactly half
            // still counts as shadow.
            if (foreign * 2 > region.Count) continue;
            foreach (var p in region) result[p] = true;
        }

        return result;
    }

    /// <summary>
    /// Converts a frame directly, pixel by pixel: each pixel is either transparent, ground shadow or matched
    /// to the palette.
    /// </summary>
    public static byte[] ToIndices(byte[] rgba, int w, int h, PaletteMatcher matcher, ShadowMode shadow,
                                   int alphaThreshold = ClassicAlphaThreshold)
    {
        // The conversion threshold doubles as the shadow's minimum alpha, so every shadow pixel
        // also passes the transparency test below.
        var mask = ShadowMask(rgba, w, h, shadow, 4, alphaThreshold);
        var result = new byte[w * h];
        for (var i = 0; i < result.Length; i++)
        {
            var p = i * 4;
            // Skipped pixels keep the default 0, which is the transparent index.
            if (rgba[p + 3] < alphaThreshold) continue;
            result[i] = mask[i] ? (byte)1 : matcher.Match(rgba[p], rgba[p + 1], rgba[p + 2]);
        }

        return result;
    }

    /// <summary>
    /// Downscales 4x artwork to the classic game size using alpha-weighted box filtering, then quantizes to the palette.
    /// Weighting by alpha matters: plain averaging would drag every transparent neighbour into the colour.
    /// Translucent antialiasing is not shadow; only the supplied shadow mask remains index 1.
    /// </summary>
    /// <param name="keepOutlines">
    /// Keeps a dark cell close to the average instead of disappearing in it. At the edge of the artwork,
    /// a cell with enough dark pixels takes their colour instead of the cell average.
    /// </param>
    public static byte[] ClassicFromHd(byte[] hd, int cw, int ch, PaletteMatcher matcher, bool[]? hdShadow,
                                       DitherMode dither, bool keepOutlines, bool opaque)
    {
        var hw = cw * Density;
        var hh = ch * Density;
        if (hd.Length != hw * hh * 4) throw new ArgumentException("HD artwork must be exactly 4x the Classic size.", nameof(hd));
        if (hdShadow is not null && hdShadow.Length != hw * hh)
            throw new ArgumentException("The shadow mask does not match the artwork.", nameof(hdShadow));

        bool Shadow(int i) => hdShadow is not null && hdShadow[i];

        // A pixel is clear when it is shadow or mostly transparent. Outside the artwork it counts as clear
        // only for artwork with alpha; opaque artwork has no background around it.
        bool Clear(int x, int y)
        {
            if (x < 0 || y < 0 || x >= hw || y >= hh) return !opaque;
            var i = y * hw + x;
            return Shadow(i) || hd[i * 4 + 3] < 128;
        }

        var kinds = new byte[cw * ch];
        var sums = new double[cw * ch * 3];
        for (var cy = 0; cy < ch; cy++)
        for (var cx = 0; cx < cw; cx++)
        {
            long r = 0, g = 0, b = 0, weight = 0;
            var shadow = 0;
            for (var dy = 0; dy < Density; dy++)
            for (var dx = 0; dx < Density; dx++)
            {
                var p = ((cy * Density + dy) * hw + cx * Density + dx);
                if (Shadow(p)) { shadow++; continue; }
                var i = p * 4;
                // Opaque artwork weights every pixel fully; otherwise alpha weights the colour.
                var alpha = opaque ? 255 : hd[i + 3];
                r += hd[i] * alpha;
                g += hd[i + 1] * alpha;
                b += hd[i + 2] * alpha;
                weight += alpha;
            }

            var index = cy * cw + cx;
            // A cell in which artwork covers less than half is background and stays transparent;
            // a game pixel where half of the area is shadow is still shadow.
            if (opaque ? weight > 0 : weight >= 128L * Density * Density)
            {
                // weight is positive in this branch, so the division is always defined.
                var rr = (double)r / weight;
                var gg = (double)g / weight;
                var bb = (double)b / weight;
                if (keepOutlines && !opaque)
                {
                    var average = 0.299 * rr + 0.587 * gg + 0.114 * bb;
                    long dr = 0, dg = 0, db = 0;
                    var darkCount = 0;
                    // Only cells with a clear pixel in them or in the ring around them keep their outline.
                    var bordering = false;
                    // This scans the 6x6 block made of the cell and its one-pixel ring. The break
                    // only leaves the inner loop, so the outer condition ends the scan.
                    for (var dy = -1; dy <= Density && !bordering; dy++)
                    for (var dx = -1; dx <= Density; dx++)
                        if (Clear(cx * Density + dx, cy * Density + dy)) { bordering = true; break; }
                    if (bordering)
                    {
                    for (var dy = 0; dy < Density; dy++)
                    for (var dx = 0; dx < Density; dx++)
                    {
                        var p = (cy * Density + dy) * hw + cx * Density + dx;
                        var i = p * 4;
                        if (!Shadow(p) && hd[i + 3] >= 128)
                        {
                            var luminance = 0.299 * hd[i] + 0.587 * hd[i + 1] + 0.114 * hd[i + 2];
                            // Both tests must pass, so the stricter one applies. With an average
                            // of 200, a pixel must be below min(152, 130) = 130. With an average
                            // of 100, it must be below min(52, 65) = 52.
                            if (luminance < average - 48 && luminance < average * 0.65)
                            {
                                darkCount++;
                                dr += hd[i]; dg += hd[i + 1]; db += hd[i + 2];
                            }
                        }
                    }
                    }

                    // At least 4 of the 16 pixels must be dark, a quarter of the cell, before the
                    // dark colour replaces the average.
                    if (bordering && darkCount >= 4)
                    {
                        rr = (double)dr / darkCount;
                        gg = (double)dg / darkCount;
                        bb = (double)db / darkCount;
                    }
                }

                kinds[index] = (byte)CellClass.Colour;
                sums[index * 3] = rr; sums[index * 3 + 1] = gg; sums[index * 3 + 2] = bb;
            }
            else if (shadow * 2 >= Density * Density) kinds[index] = (byte)CellClass.Shadow;
        }

        return Quantize(kinds, sums, cw, ch, matcher, dither);
    }

    /// <summary>
    /// The numeric order is part of the output: Quantize writes Transparent and Shadow cells
    /// straight into the result, so they must stay 0 and 1 to match the transparent and shadow
    /// palette indices.
    /// </summary>
    private enum CellClass : byte { Transparent, Shadow, Colour }

    public static byte[] Quantize(byte[] kind, double[] colour, int w, int h, PaletteMatcher matcher, DitherMode dither)
    {
        // Clamps to 0..255 and rounds half up, so 254.5 becomes 255.
        byte Byte(double v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);
        var result = new byte[w * h];

        if (dither == DitherMode.FloydSteinberg)
        {
            // Serpentine scan with diffusion weights 7/16, 3/16, 5/16, 1/16, restricted to artwork pixels so the
            // spaces between characters in a sprite sheet cannot bleed into their neighbours.
            var work = (double[])colour.Clone();
            for (var y = 0; y < h; y++)
            {
                var reverse = (y & 1) == 1;
                for (var x = 0; x < w; x++)
                {
                    var sx = reverse ? w - 1 - x : x;
                    var cell = y * w + sx;
                    if (kind[cell] != (byte)CellClass.Colour) { result[cell] = kind[cell]; continue; }
                    var r = Byte(work[cell * 3]);
                    var g = Byte(work[cell * 3 + 1]);
                    var b = Byte(work[cell * 3 + 2]);
                    var index = matcher.Match(r, g, b);
                    result[cell] = index;
                    var chosen = matcher.Colour(index);
                    // The error is taken from the unrounded working value. The clamping and
                    // rounding done by Byte are therefore diffused as well.
                    var er = work[cell * 3] - chosen.R;
                    var eg = work[cell * 3 + 1] - chosen.G;
                    var eb = work[cell * 3 + 2] - chosen.B;
                    var step = reverse ? -1 : 1;
                    void Push(int nx, int ny, double share)
                    {
                        // Only the current and the next row are targeted, so ny can never be
                        // negative.
                        if (nx < 0 || nx >= w || ny >= h) return;
                        var target = ny * w + nx;
                        if (kind[target] != (byte)CellClass.Colour) return;
                        // Error is clamped so one extreme choice cannot snowball through its whole neighbourhood.
                        work[target * 3] = Math.Clamp(work[target * 3] + er * share, -64, 319);
                        work[target * 3 + 1] = Math.Clamp(work[target * 3 + 1] + eg * share, -64, 319);
                        work[target * 3 + 2] = Math.Clamp(work[target * 3 + 2] + eb * share, -64, 319);
                    }

                    Push(sx + step, y, 7.0 / 16);
                    Push(sx - step, y + 1, 3.0 / 16);
                    Push(sx, y + 1, 5.0 / 16);
                    Push(sx + step, y + 1, 1.0 / 16);
                }
            }
        }
        else
        {
            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var cell = y * w + x;
                if (kind[cell] != (byte)CellClass.Colour) { result[cell] = kind[cell]; continue; }
                // Maps the Bayer value 0..15 to a zero-centred offset of -15..+15 in steps of 2.
                // For example, 0 gives (0.5/16 - 0.5) * 32 = -15 and 15 gives +15. The same offset
                // is added to all three channels.
                var offset = dither == DitherMode.Ordered ? ((Bayer4[(y & 3) * 4 + (x & 3)] + 0.5) / 16 - 0.5) * 32 : 0;
                result[cell] = matcher.Match(Byte(colour[cell * 3] + offset), Byte(colour[cell * 3 + 1] + offset),
                    Byte(colour[cell * 3 + 2] + offset));
            }
        }

        return result;
    }
}
