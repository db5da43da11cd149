using JurassicWar.Core.Graphics;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Decides which pixels of a transition tile belong to ground B. Each pixel gets a value from
/// how its colour is spread over both grounds' sample tiles. That value is blurred, mixed with
/// a bilinear prior from the four corners and thresholded at one half.
/// </summary>
public static class TransitionTiles
{
    public const int Size = 32;
    public const int Pixels = Size * Size;

    public sealed class Mask
    {
        /// <summary>Share of the tile's pixels whose colour clearly belongs to one of the two grounds.</summary>
        public double Confidence { get; init; }
        public bool CornersMatch { get; init; }
        /// <summary>
        /// A mask is reliable when at least 55% of its pixels have a clear colour and every corner
        /// agrees with its pattern.
        /// </summary>
        public bool Reliable => Confidence >= 0.55 && CornersMatch;

        public Mask Copy() => new()
        {
            B = (bool[])B.Clone(),
            Detail = (bool[])Detail.Clone(),
            Confidence = Confidence,
            CornersMatch = CornersMatch,
        };

        /// <summary>
        /// This array is row-major (y * Size + x), and true means ground B.
        /// </summary>
        public bool[] B { get; init; } = new bool[Pixels];
        public bool[] Detail { get; init; } = new bool[Pixels];
    }

    public enum MaskSource
    {
        Original = 0,
        Example = 1,
        Geometric = 2,
        // The editor's names: the shape of a chosen tile, and the shape made from the corners alone.
        Tile = Example,
        Corners = Geometric,
    }

    /// <summary>
    /// A weighted colour distance between two colours, rather than the straight-line distance
    /// in (R, G, B) space.
    /// </summary>
    private static double Distance(Rgba32 a, Rgba32 b)
    {
        var mean = (a.R + b.R) / 2;
        var r = a.R - b.R;
        var g = a.G - b.G;
        var bl = a.B - b.B;
        // This uses integer arithmetic. `mean` is truncated, and each weighted term is shifted
        // right by 8, which divides by 256. The weights 512 + mean and 767 - mean stay positive
        // because mean is at most 255. Pure red against black gives (639 * 65025) >> 8 = 162308,
        // about 402.9.
        return Math.Sqrt(((512 + mean) * r * r >> 8) + 4 * g * g + ((767 - mean) * bl * bl >> 8));
    }

    /// <summary>
    /// How strongly a pixel should belong to ground B purely because of where it lies between
    /// the four corners. Corner order matches the tile database: bit 0 north-west, bit 1
    /// north-east, bit 2 south-west, bit 3 south-east.
    /// </summary>
    public static double Prior(int corners, int x, int y)
    {
        // Pixel centres are used, so corner pixel (0,0) with only north-west set scores (63/64)² ≈
        // 0.97. With corners 3 the result is 1 - v, which crosses 0.5 between rows 15 and 16.
        var u = (x + 0.5) / Size;
        var v = (y + 0.5) / Size;
        var nw = (corners >> 0) & 1;
        var ne = (corners >> 1) & 1;
        var sw = (corners >> 2) & 1;
        var se = (corners >> 3) & 1;
        return (nw * (1 - u) + ne * u) * (1 - v) + (sw * (1 - u) + se * u) * v;
    }

    /// <summary>
    /// Derives a tile's mask from how its colours compare with both grounds' samples, nudged
    /// towards the given corner pattern. Colours that appear in no sample are judged by their
    /// distance to the nearest colour of each ground; those far from both are marked as detail.
    /// </summary>
    public static Mask Derive(
        ReadOnlySpan<byte> original,
        IReadOnlyList<byte[]> samplesA,
        IReadOnlyList<byte[]> samplesB,
        Rgba32[]? colours,
        int corners)
    {
        if (original.Length != Pixels)
            throw new ArgumentException("A terrain tile has 32 x 32 pixels.", nameof(original));
        if (samplesA.Count == 0 || samplesB.Count == 0)
            throw new ArgumentException("Both grounds need at least one sample tile.");

        var freqA = Frequencies(samplesA);
        var freqB = Frequencies(samplesB);
        var value = new double[256];
        var clear = new bool[256];
        var detail = new bool[256];
        var seenA = Enumerable.Range(0, 256).Where(i => freqA[i] > 0).ToArray();
        var seenB = Enumerable.Range(0, 256).Where(i => freqB[i] > 0).ToArray();

        for (var i = 0; i < 256; i++)
        {
            if (freqA[i] > 0 || freqB[i] > 0)
            {
                // Shares rather than raw counts are compared, because each ground's frequencies
                // sum to one. More sample tiles for one ground therefore do not favour it. A
                // colour counts as clear when its share is at most 0.25 or at least 0.75.
                value[i] = freqB[i] / (freqA[i] + freqB[i]);
                clear[i] = Math.Abs(value[i] - 0.5) >= 0.25;
                continue;
            }

            // `colours` must be non-null with 256 entries whenever any of the 256 indices appears
            // in neither ground's samples.
            var distA = seenA.Min(x => Distance(colours![i], colours[x]));
            var distB = seenB.Min(x => Distance(colours![i], colours[x]));
            // A colour near ground A gives a small distA and a value near 0, that is, ground A.
            value[i] = distA + distB <= 0 ? 0.5 : distA / (distA + distB);
            // The gap must be at least 6 and at least 35% of the larger distance.
            clear[i] = Math.Abs(distA - distB) >= Math.Max(6, 0.35 * Math.Max(distA, distB));
            detail[i] = Math.Min(distA, distB) > 40;
        }

        var p = new double[Pixels];
        var source = new bool[Pixels];
        var determined = 0;
        for (var i = 0; i < Pixels; i++)
        {
            var b = original[i];
            p[i] = value[b];
            source[i] = detail[b];
            if (clear[b])
                determined++;
        }

        // Two passes of the 5 x 5 box blur smooth over a 9 x 9 neighbourhood.
        var final = Blur(Blur(p));
        var prior = new double[Pixels];
        // The prior holds only a fifth of the weight, so colour evidence usually decides, while
        // near-even pixels lean towards the corner pattern.
        for (var y = 0; y < Size; y++)
        for (var x = 0; x < Size; x++)
            prior[y * Size + x] = 0.8 * final[y * Size + x] + 0.2 * Prior(corners, x, y);

        var masked = new bool[Pixels];
        for (var i = 0; i < Pixels; i++)
            masked[i] = prior[i] >= 0.5;
        RemoveSpecks(masked, 12);
        return new Mask
        {
            B = masked,
            Detail = source,
            Confidence = (double)determined / Pixels,
            CornersMatch = CornersAgree(masked, corners),
        };
    }

    /// <summary>
    /// Builds a mask for every edge pattern of a family. Each pattern's mask comes from its
    /// original tile, a chosen example tile or pure geometry, as <paramref name="sources"/>
    /// says; when no usable tile or samples exist the geometric mask is used.
    /// </summary>
    public static Dictionary<int, Mask> FamilyMasks(
        TransitionFamily family,
        Func<int, byte[]?> originalTile,
        Rgba32[] colours,
        IReadOnlyDictionary<int, MaskSource>? sources = null,
        IReadOnlyDictionary<int, int>? examples = null,
        bool snap = true)
    {
        // Every pattern is scored against the same samples: the family's own.
        var samplesA = family.SamplesA.Select(originalTile).Where(t => t?.Length == Pixels).Cast<byte[]>().ToList();
        var samplesB = family.SamplesB.Select(originalTile).Where(t => t?.Length == Pixels).Cast<byte[]>().ToList();

        var masks = new Dictionary<int, Mask>();
        foreach (var corners in EdgeMasks)
        {
            // The mask is derived against the pattern's corners, not the source tile's own.
            var source = sources is not null && sources.TryGetValue(corners, out var s) ? s : MaskSource.Original;
            int sourceTile;
            if (source == MaskSource.Example && examples is not null && examples.TryGetValue(corners, out var chosen))
                sourceTile = chosen;
            else
                sourceTile = family.TileFor(corners);
            var original = source == MaskSource.Geometric ? null : originalTile(sourceTile);
            // Missing or wrongly sized tiles fall back to geometry, as does a ground with no
            // usable samples.
            masks[corners] = original is { Length: Pixels } && samplesA.Count > 0 && samplesB.Count > 0
                ? Derive(original, samplesA, samplesB, colours, corners)
                : Geometric(corners);
        }
        if (snap)
            SnapBorders(masks);
        return masks;
    }

    public static Mask Geometric(int corners)
    {
        var mask = new bool[Pixels];
        // The two ripples add at most ±0.10, so the 0.5 contour wobbles instead of running
        // straight. Detail stays all false.
        for (var y = 0; y < Size; y++)
        for (var x = 0; x < Size; x++)
            mask[y * Size + x] = Prior(corners, x, y) + 0.06 * Math.Sin((x + 2 * y) * 0.55) + 0.04 * Math.Sin((3 * x - y) * 0.31) >= 0.5;
        RemoveSpecks(mask, 12);
        return new Mask { B = mask, Confidence = 1, CornersMatch = CornersAgree(mask, corners) };
    }

    private static double[] Frequencies(IReadOnlyList<byte[]> samples)
    {
        var frequency = new double[256];
        var total = 0;
        foreach (var sample in samples)
        foreach (var b in sample)
        {
            frequency[b]++;
            total++;
        }

        for (var i = 0; i < 256; i++)
            frequency[i] /= Math.Max(1, total);
        return frequency;
    }

    private static double[] Blur(double[] p)
    {
        var result = new double[Pixels];
        for (var y = 0; y < Size; y++)
        for (var x = 0; x < Size; x++)
        {
            double sum = 0;
            var count = 0;
            for (var dy = -2; dy <= 2; dy++)
            for (var dx = -2; dx <= 2; dx++)
            {
                var xx = x + dx;
                var yy = y + dy;
                if (xx < 0 || yy < 0 || xx >= Size || yy >= Size)
                    continue;
                sum += p[yy * Size + xx];
                count++;
            }

            // The centre is always in bounds, so count is never zero. Corners average 9 pixels,
            // edge pixels 15 and interior pixels 25.
            result[y * Size + x] = sum / count;
        }

        return result;
    }

    /// <summary>Flips only small enclosed islands; larger ones and those touching the border stay.</summary>
    public static void RemoveSpecks(bool[] b, int minimum)
    {
        var seen = new bool[Pixels];
        var cluster = new List<int>();
        var stack = new Stack<int>();
        for (var start = 0; start < Pixels; start++)
        {
            if (seen[start])
                continue;
            var value = b[start];
            cluster.Clear();
            stack.Push(start);
            seen[start] = true;
            var touchesBorder = false;
            while (stack.Count > 0)
            {
                var i = stack.Pop();
                cluster.Add(i);
                var x = i % Size;
                var y = i / Size;
                if (x == 0 || y == 0 || x == Size - 1 || y == Size - 1)
                    touchesBorder = true;
                Visit(x + 1, y);
                Visit(x - 1, y);
                Visit(x, y + 1);
                Visit(x, y - 1);
                continue;

                void Visit(int nx, int ny)
                {
                    if (nx < 0 || ny < 0 || nx >= Size || ny >= Size) return;
                    var n = ny * Size + nx;
                    if (seen[n] || b[n] != value) return;
                    seen[n] = true;
                    stack.Push(n);
                }
            }

            // Flipped pixels stay marked as seen, so they never merge into a later cluster during
            // this pass.
            if (cluster.Count >= minimum || touchesBorder)
                continue;
            foreach (var i in cluster)
                b[i] = !value;
        }
    }

    /// <summary>Each corner of the mask must be mostly the corner's own ground.</summary>
    public static bool CornersAgree(bool[] b, int corners)
    {
        for (var z = 0; z < 4; z++)
        {
            var expected = ((corners >> z) & 1) == 1;
            // The 4 x 4 corner patch passes at half or more (8 of 16). Otherwise the 6 x 6 patch
            // needs a strict majority (19 of 36). Either one is enough.
            if (!Patch(4, false) && !Patch(6, true))
                return false;

            bool Patch(int patch, bool strict)
            {
                var x = (z & 1) == 0 ? 0 : Size - patch;
                var y = (z & 2) == 0 ? 0 : Size - patch;
                var matches = 0;
                for (var yy = y; yy < y + patch; yy++)
                for (var xx = x; xx < x + patch; xx++)
                {
                    if (b[yy * Size + xx] != expected)
                        continue;
                    matches++;
                }

                return strict ? matches * 2 > patch * patch : matches * 2 >= patch * patch;
            }
        }

        return true;
    }

    public static void SnapBorders(IDictionary<int, Mask> masks)
    {
        bool Line(bool[] b, int side, int along, int depth) => b[Index(side, along, depth)];

        // Side: 0 north, 1 south, 2 west, 3 east. Each pair holds the corner bits at the two
        // ends of that side.
        var bits = new[] { (1, 2), (4, 8), (1, 4), (2, 8) };
        var frequency = new Dictionary<(bool North, bool B), (double Agreement, int Tiles)>();
        foreach (var (corners, mask) in masks)
        for (var side = 0; side < 4; side++)
        {
            var first = (corners & bits[side].Item1) != 0;
            var second = (corners & bits[side].Item2) != 0;
            if (first == second)
                continue;
            var agreement = 0;
            for (var s = 0; s < Size; s++)
            {
                // Only the outermost line is measured. Along runs from the first end towards the
                // second.
                if (Line(mask.B, side, s, 0) == first) agreement++;
            }

            // North and south share a key, as do west and east. A tile's south edge then gets the
            // same cut as the north edge of the tile below it.
            var key = (side < 2, first);
            frequency.TryGetValue(key, out var total);
            frequency[key] = (total.Agreement + agreement, total.Tiles + 1);
        }

        foreach (var (corners, mask) in masks)
        {
            for (var side = 0; side < 4; side++)
            {
                var first = (corners & bits[side].Item1) != 0;
                var second = (corners & bits[side].Item2) != 0;
                // On a mixed side, the cut position is the average count of outer-edge pixels that
                // matched the first end's ground, taken over every tile sharing the same key.
                // Tiles that share a key therefore cut their edge at the same pixel, so neighbours
                // meet. A uniform side is filled entirely with its single ground.
                var level = first == second
                    ? Size
                    : (int)Math.Round(frequency[(side < 2, first)].Agreement / frequency[(side < 2, first)].Tiles);
                // Mixed sides are clamped to 1..31 so both grounds keep at least one edge pixel.
                // Uniform sides may reach 32.
                level = Math.Clamp(level, 1, 31 + (first == second ? 1 : 0));
                for (var s = 0; s < Size; s++)
                for (var depth = 0; depth < 2; depth++)
                    mask.B[Index(side, s, depth)] = s < level ? first : second;
            }

            // Overwriting two rows per side can leave small enclosed islands just inside the
            // border, so they are cleared again.
            RemoveSpecks(mask.B, 12);
        }
    }

    // Maps (side, along, depth) to a row-major index.
    private static int Index(int side, int along, int depth) => side switch
    {
        0 => depth * Size + along,                 // North
        1 => (Size - 1 - depth) * Size + along,    // South
        2 => along * Size + depth,                 // West
        _ => along * Size + Size - 1 - depth,      // East
    };

    public static byte[] Compose(Mask mask, ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> original, bool keepDetail)
    {
        if (a.Length != Pixels || b.Length != Pixels)
            throw new ArgumentException("Base tiles have 32 x 32 pixels.");
        var result = new byte[Pixels];
        for (var i = 0; i < Pixels; i++)
            result[i] = keepDetail && mask.Detail[i] && original.Length == Pixels ? original[i] : mask.B[i] ? b[i] : a[i];
        return result;
    }

    // Each 32-pixel cell covers four by four HD pixels; the mask is read with bilinear
    // filtering over the four surrounding cells.
    public static byte[] ComposeHd(Mask mask, byte[] hdA, byte[] hdB, ReadOnlySpan<byte> original, bool keepDetail, Rgba32[] colours)
    {
        double At(int x, int y) => mask.B[Math.Clamp(y, 0, 31) * Size + Math.Clamp(x, 0, 31)] ? 1 : 0;

        if (hdA.Length < 128 * 128 * 4 || hdB.Length < 128 * 128 * 4)
            throw new ArgumentException("Base HD art is 128 x 128.");

        var result = new byte[128 * 128 * 4];
        for (var y = 0; y < 128; y++)
        for (var x = 0; x < 128; x++)
        {
            var cellX = x / 4;
            var cellY = y / 4;
            var i = (y * 128 + x) * 4;
            if (keepDetail && mask.Detail[cellY * Size + cellX] && original.Length == Pixels)
            {
                // A detail pixel keeps the original tile's colour.
                var c = colours[original[cellY * Size + cellX]];
                result[i] = c.R;
                result[i + 1] = c.G;
                result[i + 2] = c.B;
                result[i + 3] = 255;
                continue;
            }

            // This finds the HD pixel's centre in mask-cell coordinates. For example, x = 0 gives
            // -0.375, so cx = -1 and u = 0.625, and `At` clamps that to cell 0. x = 5 gives 0.875
            // in cell 0.
            var fx = (x + 0.5) / 4 - 0.5;
            var fy = (y + 0.5) / 4 - 0.5;
            var cx = (int)Math.Floor(fx);
            var cy = (int)Math.Floor(fy);
            var u = fx - cx;
            var v = fy - cy;
            var value = (At(cx, cy) * (1 - u) + At(cx + 1, cy) * u) * (1 - v) + (At(cx, cy + 1) * (1 - u) + At(cx + 1, cy + 1) * u) * v;
            var source = value >= 0.5 ? hdB : hdA;
            result[i] = source[i];
            result[i + 1] = source[i + 1];
            result[i + 2] = source[i + 2];
            result[i + 3] = 255;
        }

        return result;
    }

    public static int LayoutCorners(int x, int y, bool invert = false)
    {
        // x and y are grid points of the 7 x 7 layout, so a cell needs 0..5. `invert` swaps which
        // ground '1' stands for.
        int Bit(int cx, int cy) => (SeamLayout[cy][cx] == '1') != invert ? 1 : 0;
        return Bit(x, y) | (Bit(x + 1, y) << 1) | (Bit(x, y + 1) << 2) | (Bit(x + 1, y + 1) << 3);
    }

    /// <summary>Counts pixels that would still create a square seam between classified masks.</summary>
    public static int SeamErrors(IReadOnlyDictionary<int, Mask> masks)
    {
        bool[] Get(int n) => n switch
        {
            15 => Enumerable.Repeat(true, Pixels).ToArray(),
            0 => new bool[Pixels],
            _ => masks.TryGetValue(n, out var m) ? m.B : Geometric(n).B,
        };

        // Solid A (0) and solid B (15) are added so seams against plain ground count too. Every
        // ordered pair is checked, including a tile against itself.
        var indexes = masks.Keys.Append(0).Append(15).Distinct().ToArray();
        var errors = 0;
        foreach (var left in indexes)
        foreach (var right in indexes)
        {
            var a = Get(left);
            var b = Get(right);
            // The tiles can sit side by side when left's north-east and south-east corners equal
            // right's north-west and south-west. In that case left's east column is compared with
            // right's west column.
            if (((left >> 1) & 1) == (right & 1) && ((left >> 3) & 1) == ((right >> 2) & 1))
                for (var y = 0; y < Size; y++)
                    errors += a[y * Size + Size - 1] != b[y * Size] ? 1 : 0;
            // Here `right` sits below `left`: left's south-west and south-east corners must equal
            // right's north-west and north-east. Left's bottom row is then compared with right's
            // top row.
            if (((left >> 2) & 1) == (right & 1) && ((left >> 3) & 1) == ((right >> 1) & 1))
                for (var x = 0; x < Size; x++)
                    errors += a[(Size - 1) * Size + x] != b[x] ? 1 : 0;
        }

        return errors;
    }

    /// <summary>
    /// These are all patterns except solid 0 and 15 and the diagonal pairs 6 and 9.
    /// </summary>
    public static readonly int[] EdgeMasks = { 1, 2, 3, 4, 5, 7, 8, 10, 11, 12, 13, 14 };

    public static readonly string[] SeamLayout =
    {
        "0000000",
        "0111000",
        "0111110",
        "0111110",
        "0001110",
        "0001110",
        "0000000",
    };
}
