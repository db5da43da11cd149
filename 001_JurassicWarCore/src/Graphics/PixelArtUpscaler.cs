namespace JurassicWar.Core.Graphics;

/// <summary>
/// Pixel-art upscaling: the MMPX (Morphological Magnification for Pixel-art) kernel at 2x
/// and 4x, Catmull-Rom bicubic resampling, and texture magnifiers that blend the two.
/// </summary>
/// <remarks>
/// <para>MMPX looks at the neighbourhood of every source pixel and uses the outer colours
/// only where they take part in a clean edge; elsewhere every source pixel is reproduced
/// verbatim.  Run twice it is the MMPX 4x.</para>
/// </remarks>
public static class PixelArtUpscaler
{
    /// <summary>The factor asset filters use.</summary>
    public const int Factor = 4;

    /// <summary>MMPX 2x with the neighbourhood clamped at the image edges.</summary>
    public static uint[] Mmpx2x(uint[] src, int w, int h, Func<uint, int> luma)
        => Mmpx2x(src, w, h, luma, false, false);

    /// <summary>
    /// MMPX 2x over a wrapping source: the neighbourhood samples the opposite edge instead of
    /// clamping, so ground whose pattern already repeats keeps the same phase across the seam.
    /// Output pixel (2x, 2y) has source origin (x, y).
    /// </summary>
    public static uint[] Mmpx2x(uint[] src, int w, int h, Func<uint, int> luma,
                                bool wrapX, bool wrapY)
    {
        // Wrapping takes a true modulo, so -1 on an 8-wide axis maps to 7. Clamping repeats the
        // edge pixel instead, so -2 maps to 0.
        uint S(int ch, int cw)
            => src[(wrapY ? (cw % h + h) % h : Math.Clamp(cw, 0, h - 1)) * w
                   + (wrapX ? (ch % w + w) % w : Math.Clamp(ch, 0, w - 1))];
        if (src is null) throw new ArgumentNullException(nameof(src));
        if (w <= 0 || h <= 0 || src.Length != (long)w * h)
            throw new ArgumentException("The pixel array does not match its size.", nameof(src));

        int ow = w * 2;
        // Each source pixel yields a 2x2 block, four times the pixel count; checked arithmetic
        // throws rather than wrapping past int range.
        var dst = new uint[checked((int)((long)src.Length * 4))];
        for (int cy = 0; cy < h; cy++)
        {
            for (int cx = 0; cx < w; cx++)
            {
                uint tl = S(cx - 1, cy - 1), t = S(cx, cy - 1), tr = S(cx + 1, cy - 1);
                uint l = S(cx - 1, cy), c = S(cx, cy), r = S(cx + 1, cy);
                uint bl = S(cx - 1, cy + 1), b = S(cx, cy + 1), br = S(cx + 1, cy + 1);

                // Every output is copied from a source pixel and never blended, so callers can
                // round-trip palette indices or packed values unchanged.
                uint p0 = c, p1 = c, p2 = c, p3 = c;

                // A pixel whose eight neighbours all match it has no edge to extend into:
                // skip the wider neighbourhood and the luma compares.
                if (tl != c | t != c | tr != c | l != c | r != c | bl != c | b != c | br != c)
                {
                    uint tt = S(cx, cy - 2), bb = S(cx, cy + 2), ll = S(cx - 2, cy), rr = S(cx + 2, cy);
                    // Luma only ranks colours against each other; the rules below compare these
                    // ranks, never raw values.
                    int lt = luma(t), ll2 = luma(l), lc = luma(c), rr2 = luma(r), lb = luma(b);

                    // Corner rules: a corner takes a neighbour's colour when the two neighbours
                    // flanking it agree and form an edge that differs from the opposite sides.
                    if (l == t && l != b && l != r && (lc >= ll2 || c == tl)
                        && (c == tl || c == tr || c == bl)
                        && (lc < ll2 || tl != l || c != tt || c != ll)) p0 = l;
                    if (t == r && t != l && t != b && (lc >= lt || c == tr) && (c == tl || c == tr || c == br)
                        && (lc < lt || tr != t || c != tt || c != rr)) p1 = t;
                    if (b == l && b != r && b != t && (lc >= lb || c == bl) && (c == tl || c == bl || c == br)
                        && (lc < lb || bl != b || c != bb || c != ll)) p2 = b;
                    if (r == b && r != t && r != l && (lc >= rr2 || c == br) && (c == tr || c == bl || c == br)
                        && (lc < rr2 || br != b || c != rr || c != bb)) p3 = r;

                    // A colour that wraps around c on three sides, and stops before the third
                    // pixel out, fills the two outputs on its side. The later groups can overwrite
                    // these choices, so their order matters.
                    if (c != r && c == tr && c == br && c == l && c == ll && r == t && r == b && r != S(cx + 3, cy))
                        p1 = p3 = r;
                    if (c != l && c == tl && c == bl && c == r && c == rr && l == t && l == b && l != S(cx - 3, cy))
                        p0 = p2 = l;
                    if (c != b && c == bl && c == br && c == t && c == tt && b == l && b == r && b != S(cx, cy + 3))
                        p2 = p3 = b;
                    if (c != t && c == tl && c == tr && c == b && c == bb && t == l && t == r && t != S(cx, cy - 3))
                        p0 = p1 = t;

                    // When c continues in a run of four below but differs from its other
                    // neighbours, its top half takes the top neighbour if that ranks lower. The
                    // next three rules do the same on the other sides.
                    if (lt < lc && c == bl && c == b && c == br && c == bb && c != tl && c != tr && c != l && c != r)
                        p0 = p1 = t;
                    if (lb < lc && c == tl && c == t && c == tr && c == tt && c != bl && c != br && c != l && c != r)
                        p2 = p3 = b;
                    if (rr2 < lc && c == tl && c == l && c == bl && c == ll && c != t && c != tr && c != br && c != b)
                        p1 = p3 = r;
                    if (ll2 < lc && c == tr && c == r && c == br && c == rr && c != t && c != tl && c != bl && c != b)
                        p0 = p2 = l;

                    // Slope rules copy one output onto its sibling to extend a long shallow
                    // diagonal. They read p0..p3 after the rules above have set them.
                    if (b != t)
                    {
                        if (b != tl && b != c && b != tr)
                        {
                            if (b == bl && b == r && b == rr && b != l && b != S(cx + 2, cy - 1)) p2 = p3;
                            if (b == br && b == l && b == ll && b != r && b != S(cx - 2, cy - 1)) p3 = p2;
                        }
                        if (t != br && t != bl && t != c)
                        {
                            if (t == tl && t == r && t == rr && t != l && t != S(cx + 2, cy + 1)) p0 = p1;
                            if (t == tr && t == l && t == ll && t != r && t != S(cx - 2, cy + 1)) p1 = p0;
                        }
                    }
                    if (r != l)
                    {
                        if (l != br && l != c && l != tr)
                        {
                            if (l == tl && l == b && l == bb && l != t && l != S(cx + 1, cy + 2)) p0 = p2;
                            if (l == bl && l == t && l == tt && l != b && l != S(cx + 1, cy - 2)) p2 = p0;
                        }
                        if (r != c && r != tl && r != bl)
                        {
                            if (r == tr && r == b && r == bb && r != t && r != S(cx - 1, cy + 2)) p1 = p3;
                            if (r == br && r == t && r == tt && r != b && r != S(cx - 1, cy - 2)) p3 = p1;
                        }
                    }
                }

                // Top-left of the 2x2 block for source (cx, cy), with ow as the output row stride.
                int o = (cy * 2) * ow + cx * 2;
                dst[o] = p0; dst[o + 1] = p1; dst[o + ow] = p2; dst[o + ow + 1] = p3;
            }
        }
        return dst;
    }

    /// <summary>MMPX 4x: two MMPX 2x passes.</summary>
    public static uint[] Mmpx4x(uint[] src, int w, int h, Func<uint, int> luma)
        => Mmpx2x(Mmpx2x(src, w, h, luma), w * 2, h * 2, luma);

    /// <summary>A ranking value for a pixel: its brightness plus one, scaled up as alpha falls.</summary>
    public static int Luma(byte r, byte g, byte b, byte a)
        => (r + g + b + 1) * (256 - a);

    /// <summary>
    /// One full MMPX 4x over an indexed image, each index ranked by its palette colour;
    /// index 0 may be treated as transparent and index 1 as a half-transparent shadow.
    /// </summary>
    public static byte[] Indexed4x(byte[] pixels, int w, int h,
                                   Rgba32[] colours, bool transparentZero, bool shadowOne)
    {
        if (colours is null || colours.Length != 256)
            throw new ArgumentException("A 256-colour palette is required.", nameof(colours));
        var luma = new int[256];
        for (int i = 0; i < 256; i++)
        {
            Rgba32 c = colours[i];
            // Index 1 at alpha 110 multiplies its rank by 146: above opaque colours, below the
            // transparent index.
            byte a = transparentZero && i == 0 ? (byte)0 : shadowOne && i == 1 ? (byte)110 : (byte)255;
            luma[i] = Luma(c.R, c.G, c.B, a);
        }
        var src = new uint[pixels.Length];
        for (int i = 0; i < src.Length; i++) src[i] = pixels[i];
        uint[] outPx = Mmpx4x(src, w, h, k => luma[k]);
        var dst = new byte[outPx.Length];
        // MMPX only copies source values, so every value here is an original index and the byte
        // cast loses nothing.
        for (int i = 0; i < outPx.Length; i++) dst[i] = (byte)outPx[i];
        return dst;
    }

    /// <summary>MMPX 4x over an RGBA image; fully transparent pixels are treated as one colour.</summary>
    public static byte[] Rgba4x(byte[] rgba, int w, int h)
    {
        if (rgba.Length != w * h * 4)
            throw new ArgumentException("The image does not match its size.", nameof(rgba));
        var src = new uint[w * h];
        for (int i = 0; i < src.Length; i++)
            src[i] = rgba[i * 4 + 3] == 0 ? 0
                : (uint)(rgba[i * 4] | (rgba[i * 4 + 1] << 8) | (rgba[i * 4 + 2] << 16) | (rgba[i * 4 + 3] << 24));
        uint[] outPx = Mmpx4x(src, w, h,
            k => Luma((byte)k, (byte)(k >> 8), (byte)(k >> 16), (byte)(k >> 24)));
        var dst = new byte[outPx.Length * 4];
        for (int i = 0; i < outPx.Length; i++)
        {
            uint p = outPx[i];
            dst[i * 4] = (byte)p; dst[i * 4 + 1] = (byte)(p >> 8); dst[i * 4 + 2] = (byte)(p >> 16); dst[i * 4 + 3] = (byte)(p >> 24);
        }
        return dst;
    }


    /// <summary>
    /// Smooth 4x bicubic (Catmull-Rom) RGBA resampling with clamped edges; the output is opaque.
    /// </summary>
    public static byte[] Bicubic4x(byte[] rgba, int w, int h)
    {
        if (rgba.Length != w * h * 4)
            throw new ArgumentException("The image does not match its size.", nameof(rgba));
        int ow = w * 4, oh = h * 4;
        var dst = new byte[ow * oh * 4];
        // Four-tap weights for one output pixel (source coordinate : (o + 0.5)/4 - 0.5).
        var weights = new double[4][];
        var indices = new int[4];
        for (int f = 0; f < 4; f++)
        {
            // Pixel centres are aligned. The four phases give source positions -0.375, -0.125,
            // 0.125 and 0.375, and taps start one before floor(p).
            double p = (f + 0.5) / 4 - 0.5;
            int i = (int)Math.Floor(p);
            double frac = p - i;
            indices[f] = i;
            // Weights are the kernel at the distance to each of the four taps and add up to 1. For
            // frac 0.125 they are about -0.048, 0.964, 0.091 and -0.007.
            weights[f] = new[] { CatmullRom(frac + 1), CatmullRom(frac), CatmullRom(1 - frac), CatmullRom(2 - frac) };
        }
        for (int oy = 0; oy < oh; oy++)
        {
            int sy0 = oy / 4, fyi = oy % 4;
            var wy = weights[fyi];
            for (int ox = 0; ox < ow; ox++)
            {
                int sx0 = ox / 4, fxi = ox % 4;
                var wx = weights[fxi];
                double r = 0, g = 0, b = 0;
                for (int ky = 0; ky < 4; ky++)
                {
                    int sy = Math.Clamp(sy0 + indices[fyi] - 1 + ky, 0, h - 1);
                    for (int kx = 0; kx < 4; kx++)
                    {
                        int sx = Math.Clamp(sx0 + indices[fxi] - 1 + kx, 0, w - 1);
                        int s = (sy * w + sx) * 4;
                        double wgt = wx[kx] * wy[ky];
                        r += rgba[s] * wgt; g += rgba[s + 1] * wgt; b += rgba[s + 2] * wgt;
                    }
                }
                int o = (oy * ow + ox) * 4;
                // The negative lobes can overshoot 0..255, so every channel is clamped; source
                // alpha is ignored.
                dst[o] = Clamp(r); dst[o + 1] = Clamp(g); dst[o + 2] = Clamp(b); dst[o + 3] = 255;
            }
        }
        return dst;
    }


    /// <summary>
    /// 4x magnification for an opaque texture: the MMPX result averaged with the bicubic one.
    /// </summary>
    public static byte[] Texture4x(byte[] rgba, int w, int h)
    {
        var flat = (byte[])rgba.Clone();
        // Opaque alpha stops Rgba4x from collapsing transparent pixels to 0, so their colours
        // still count.
        for (int i = 3; i < flat.Length; i += 4) flat[i] = 255;
        byte[] detail = Rgba4x(flat, w, h);
        byte[] smooth = Bicubic4x(flat, w, h);
        for (int i = 0; i < detail.Length; i += 4)
        {
            // Rounds half up: 10 and 13 give 12.
            detail[i]     = (byte)((detail[i]     + smooth[i]     + 1) >> 1);
            detail[i + 1] = (byte)((detail[i + 1] + smooth[i + 1] + 1) >> 1);
            detail[i + 2] = (byte)((detail[i + 2] + smooth[i + 2] + 1) >> 1);
            detail[i + 3] = 255;
        }
        return detail;
    }

    /// <summary>
    /// 4x magnification for a tile: two MMPX 2x passes blended 35/65 with a bicubic base,
    /// then sharpened.  Axes whose edges join seamlessly are sampled with wrapping, so a
    /// seamless tile stays seamless.  The output is opaque.
    /// </summary>
    public static byte[] TileTexture4x(byte[] rgba, int w, int h)
    {
        // Luma of an opaque pixel packed ((b<<16)|(g<<8)|r).
        int L(uint p) => Luma((byte)p, (byte)(p >> 8), (byte)(p >> 16), 255);
        if (rgba.Length != w * h * 4)
            throw new ArgumentException("The image does not match its size.", nameof(rgba));
        // Flatten the source alpha first.
        var flat = (byte[])rgba.Clone();
        for (int i = 3; i < flat.Length; i += 4) flat[i] = 255;
        // Wrap is decided once from the flattened image and used by every pass, including the
        // sharpening below.
        var (wrapX, wrapY) = Seamless(flat, w, h);
        var src = new uint[w * h];
        for (int i = 0; i < src.Length; i++)
            src[i] = (uint)(flat[i * 4] | (flat[i * 4 + 1] << 8) | (flat[i * 4 + 2] << 16) | 0xFF000000);
        // Two MMPX 2x passes.
        uint[] detail = Mmpx2x(Mmpx2x(src, w, h, L, wrapX, wrapY), w * 2, h * 2, L, wrapX, wrapY);
        byte[] baseLayer = Bicubic4x(flat, w, h, wrapX, wrapY);
        int ow = w * 4, oh = h * 4;
        var blend = new double[ow * oh * 3];
        // Both layers are 4w x 4h in the same row order, so index i is the same output pixel in
        // each.
        for (int i = 0; i < detail.Length; i++)
        {
            uint p = detail[i];
            blend[i * 3]     = 0.35 * (byte)p         + 0.65 * baseLayer[i * 4];
            blend[i * 3 + 1] = 0.35 * (byte)(p >> 8)  + 0.65 * baseLayer[i * 4 + 1];
            blend[i * 3 + 2] = 0.35 * (byte)(p >> 16) + 0.65 * baseLayer[i * 4 + 2];
        }
        var dst = new byte[ow * oh * 4];
        for (int y = 0; y < oh; y++)
            for (int x = 0; x < ow; x++)
                for (int ch = 0; ch < 3; ch++)
                {
                    double s = 0;
                    for (int ya = -1; ya <= 1; ya++)
                        for (int xa = -1; xa <= 1; xa++)
                        {
                            int bx = wrapX ? ((x + xa) % ow + ow) % ow : Math.Clamp(x + xa, 0, ow - 1);
                            int by = wrapY ? ((y + ya) % oh + oh) % oh : Math.Clamp(y + ya, 0, oh - 1);
                            s += blend[(by * ow + bx) * 3 + ch];
                        }
                    double v = blend[(y * ow + x) * 3 + ch];
                    // Unsharp mask against the 3x3 mean, e.g. v = 100 and mean 90 give 103.5,
                    // stored as 104.
                    v += 0.35 * (v - s / 9.0);
                    dst[(y * ow + x) * 4 + ch] = Clamp(v);
                }
        for (int i = 0; i < ow * oh; i++) dst[i * 4 + 3] = 255;
        return dst;
    }

    /// <summary>
    /// Whether each axis of an opaque image wraps seamlessly: the seam's difference is at
    /// most 1.1 times the largest interior column or row difference, plus 4 per pixel.
    /// </summary>
    public static (bool X, bool Y) Seamless(byte[] rgba, int w, int h)
    {
        double Diff(int x0, int y0, int x1, int y1)
        {
            int a = (y0 * w + x0) * 4, b = (y1 * w + x1) * 4;
            return Math.Abs(rgba[a] - rgba[b]) + Math.Abs(rgba[a + 1] - rgba[b + 1]) + Math.Abs(rgba[a + 2] - rgba[b + 2]);
        }
        double seamX = 0, interiorX = 0, seamY = 0, interiorY = 0;
        // Each per-pixel difference is the sum of the absolute red, green and blue differences,
        // 0..765.
        for (int y = 0; y < h; y++) seamX += Diff(w - 1, y, 0, y);
        for (int x = 0; x < w - 1; x++)
        {
            double s = 0;
            for (int y = 0; y < h; y++) s += Diff(x, y, x + 1, y);
            interiorX = Math.Max(interiorX, s);
        }
        for (int x = 0; x < w; x++) seamY += Diff(x, h - 1, x, 0);
        for (int y = 0; y < h - 1; y++)
        {
            double s = 0;
            for (int x = 0; x < w; x++) s += Diff(x, y, x, y + 1);
            interiorY = Math.Max(interiorY, s);
        }
        // Example: h = 16 and a largest interior column difference of 300 allow a seam of up to
        // 330 + 64 = 394. An axis one pixel wide has no interior, so only the 4-per-pixel
        // allowance is left.
        return (seamX <= interiorX * 1.1 + 4 * h, seamY <= interiorY * 1.1 + 4 * w);
    }

    /// <summary>
    /// <see cref="Bicubic4x(byte[], int, int)"/> with wrapping source coordinates on the given
    /// axes, so a seamless source magnifies seamlessly.
    /// </summary>
    public static byte[] Bicubic4x(byte[] rgba, int w, int h, bool wrapX, bool wrapY)
    {
        // With no wrap this reuses the clamped version, so both give identical output.
        if (!wrapX && !wrapY) return Bicubic4x(rgba, w, h);
        if (rgba.Length != w * h * 4)
            throw new ArgumentException("The image does not match its size.", nameof(rgba));
        int ow = w * 4, oh = h * 4;
        var dst = new byte[ow * oh * 4];
        var weights = new double[4][];
        var indices = new int[4];
        for (int f = 0; f < 4; f++)
        {
            double p = (f + 0.5) / 4 - 0.5;
            int i = (int)Math.Floor(p);
            double frac = p - i;
            indices[f] = i;
            weights[f] = new[] { CatmullRom(frac + 1), CatmullRom(frac), CatmullRom(1 - frac), CatmullRom(2 - frac) };
        }
        for (int oy = 0; oy < oh; oy++)
        {
            int sy0 = oy / 4, fyi = oy % 4;
            var wy = weights[fyi];
            for (int ox = 0; ox < ow; ox++)
            {
                int sx0 = ox / 4, fxi = ox % 4;
                var wx = weights[fxi];
                double r = 0, g = 0, b = 0;
                for (int ky = 0; ky < 4; ky++)
                {
                    int sy = sy0 + indices[fyi] - 1 + ky;
                    sy = wrapY ? (sy % h + h) % h : Math.Clamp(sy, 0, h - 1);
                    for (int kx = 0; kx < 4; kx++)
                    {
                        int sx = sx0 + indices[fxi] - 1 + kx;
                        sx = wrapX ? (sx % w + w) % w : Math.Clamp(sx, 0, w - 1);
                        int s = (sy * w + sx) * 4;
                        double wgt = wx[kx] * wy[ky];
                        r += rgba[s] * wgt; g += rgba[s + 1] * wgt; b += rgba[s + 2] * wgt;
                    }
                }
                int o = (oy * ow + ox) * 4;
                dst[o] = Clamp(r); dst[o + 1] = Clamp(g); dst[o + 2] = Clamp(b); dst[o + 3] = 255;
            }
        }
        return dst;
    }

    /// <summary>Catmull-Rom cubic convolution kernel (a = -0.5).</summary>
    private static double CatmullRom(double x)
    {
        x = Math.Abs(x);
        if (x < 1) return 1.5 * x * x * x - 2.5 * x * x + 1;
        return x < 2 ? -0.5 * x * x * x + 2.5 * x * x - 4 * x + 2 : 0;
    }
    /// <summary>
    /// Rounds half up, and anything at or below 0 becomes 0.
    /// </summary>
    private static byte Clamp(double v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);
}
