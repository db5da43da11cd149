/*
 * Exercises the graphics code: palette loading, colour and team-key matching, conversion of RGBA
 * art to palette indices, upscaling, shadow casting, tribe recolouring and Aseprite reading. Small
 * helpers build palettes that are white except for chosen entries, flatten colours into RGBA
 * bytes, and assemble Aseprite files chunk by chunk in memory, so each reader test controls every
 * byte. Most tests trace a tiny image through one call and compare whole arrays, so an expected
 * array spells out the index or colour of every pixel in order.
 */
using System.IO.Compression;
using System.Text;
using JurassicWar.Core.Graphics;
using static JurassicWar.Tests.FormatsTests;

namespace JurassicWar.Tests;

/// <summary>
/// Each test builds fresh converters and data from the helpers below; only
/// AsepriteFileReadsFramesLayersAndTags touches the disk, through a temporary file it deletes
/// again.
/// </summary>
public sealed class GraphicsTests
{
    /// <summary>
    /// Values are cast to byte, so they must already lie in 0-255; alpha defaults to opaque.
    /// </summary>
    private static Rgba32 C(int r, int g, int b, int a = 255) => new((byte)r, (byte)g, (byte)b, (byte)a);

    // A palette of white with the given entries set.
    private static Rgba32[] Pal(params (int I, int R, int G, int B)[] set)
    {
        // All 256 entries are filled because matchers and recolourers index the full byte range.
        var p = Enumerable.Repeat(C(255, 255, 255), 256).ToArray();
        foreach (var (i, r, g, b) in set) p[i] = C(r, g, b);
        return p;
    }

    /// <summary>
    /// Flattens pixels to R, G, B, A bytes in order, the layout the byte-based conversion calls
    /// take.
    /// </summary>
    private static byte[] Rgba(params Rgba32[] px) => px.SelectMany(c => new[] { c.R, c.G, c.B, c.A }).ToArray();

    [Fact]
    public void FromMainPalScalesSixBitBanks()
    {
        var data = new byte[768];
        // Entry 1 occupies bytes 3-5; with no value above 63 the bank is read as six-bit and each
        // value is multiplied by 4, giving 252, 128 and 4.
        data[3] = 63; data[4] = 32; data[5] = 1;
        var palette = PwarPalette.FromMainPal(data);
        Assert.Equal(C(252, 128, 4), palette.Colors[1]);
        var bgra = new byte[4];
        // Each index is looked up and written as B, G, R, A, four bytes per index.
        palette.ToBgra([1], bgra);
        Assert.Equal([4, 128, 252, 255], bgra);
    }

    [Fact]
    public void FromMainPalBankFormatsAndBanks()
    {
        var rgb = new byte[768];
        // The 64 shows the bank is not six-bit, so 63 and 64 are kept unscaled.
        rgb[3] = 63; rgb[5] = 64;
        Assert.Equal(C(63, 0, 64), PwarPalette.FromMainPal(rgb).Colors[1]);
        // 1024 bytes are read as 256 RGBA entries: byte 4 is entry 1's red and byte 11 entry 2's
        // alpha. Entry 1's zero alpha byte still comes back as 255, while entry 2 keeps 7.
        var rgba = new byte[1024];
        rgba[4] = 200; rgba[11] = 7;
        var p = PwarPalette.FromMainPal(rgba);
        Assert.Equal(C(200, 0, 0, 255), p.Colors[1]);
        Assert.Equal(C(0, 0, 0, 7), p.Colors[2]);
        // 3072 bytes hold four 768-byte banks; bank 3's entry 1 red of 1 scales to 4, and bank 9,
        // past the end, yields black.
        var banks = new byte[3072];
        banks[3 * 768 + 3] = 1;
        Assert.Equal(C(4, 0, 0), PwarPalette.FromMainPalBank(banks, 3).Colors[1]);
        Assert.Equal(C(0, 0, 0), PwarPalette.FromMainPalBank(banks, 9).Colors[1]);
        // 1000 bytes fits none of the accepted sizes.
        Assert.Throws<ArgumentException>(() => PwarPalette.FromMainPal(new byte[1000]));
    }

    [Fact]
    public void PaletteMatcherMatchesExactNearestAndKeyColours()
    {
        // Exact red gives 2 and a near red still gives 2; 150, 10, 140 yields team index 193 even
        // though that palette entry is white.
        var m = new PaletteMatcher(Pal((2, 200, 0, 0), (3, 0, 0, 200)));
        Assert.Equal(2, m.Match(200, 0, 0));
        Assert.Equal(2, m.Match(180, 20, 10));
        Assert.Equal(193, m.Match(150, 10, 140));
    }

    [Fact]
    public void PaletteMatcherTeamModesAndDistances()
    {
        var teams = Pal((2, 200, 0, 0), (3, 0, 0, 200), (192, 150, 10, 140));
        // With TeamColourMode.None the key colour is matched like any other and lands on red;
        // PaletteMatch takes the exact entry 192 instead.
        Assert.Equal(2, new PaletteMatcher(teams, TeamColourMode.None).Match(150, 10, 140));
        Assert.Equal(192, new PaletteMatcher(teams, TeamColourMode.PaletteMatch).Match(150, 10, 140));
        // Red-mean weighting favours the blue-ish entry, plain distance the green one; 0 and 1 never match.
        var dark = Pal((0, 0, 0, 0), (1, 0, 0, 0), (2, 0, 0, 28), (3, 0, 25, 0));
        Assert.Equal(2, new PaletteMatcher(dark, TeamColourMode.None).Match(0, 0, 0));
        // Plain squared distance gives 25² = 625 for entry 3 against 28² = 784 for entry 2.
        Assert.Equal(3, new PaletteMatcher(dark, TeamColourMode.None, legacyDistance: true).Match(0, 0, 0));
        // Zero-green purples map by level: 144 gives 192, 145 and 173/150 give 193, 174 gives 194,
        // 206 gives 195; 63, 0, 63, the green of 34 and 100, 0, 80 give -1.
        Assert.Equal([192, 193, 193, 194, 195, -1, -1, -1],
            new[] { (144, 0, 144), (145, 0, 145), (173, 0, 150), (174, 0, 174), (206, 0, 206), (63, 0, 63), (100, 34, 100), (100, 0, 80) }
                .Select(c => PaletteMatcher.KeyTeamIndex((byte)c.Item1, (byte)c.Item2, (byte)c.Item3)));
    }

    /// <summary>
    /// Dark is near-black at alpha 100, partly transparent; Clear has alpha 0.
    /// </summary>
    private static readonly Rgba32 Red = C(200, 0, 0), Dark = C(10, 10, 10, 100), Clear = C(0, 0, 0, 0);
    /// <summary>
    /// Entries 2 red, 3 the opaque form of Dark, 4 grey 191 and 5 black, the targets the conversion
    /// tests expect.
    /// </summary>
    private static PaletteMatcher ArtMatcher() =>
        new(Pal((2, 200, 0, 0), (3, 10, 10, 10), (4, 191, 191, 191), (5, 0, 0, 0)));

    /// <summary>
    /// Under ShadowMode.Legacy, alpha 10 becomes transparent 0, the partly transparent Dark becomes
    /// shadow index 1, and opaque red its index 2.
    /// </summary>
    [Fact]
    public void ArtConversionToIndicesSeparatesTransparencyShadowAndColour() =>
        Assert.Equal([0, 1, 2], ArtConversion.ToIndices(Rgba(C(0, 0, 0, 10), Dark, Red), 3, 1, ArtMatcher(), ShadowMode.Legacy));

    [Fact]
    public void ArtConversionAutoShadowKeepsOnlyLargeRegionsAwayFromTheBody()
    {
        // Body at 0 and 5; the dark region between lies near it, the one at 8-11 does not,
        // and the one at 13-14 is below the minimum region of 4.
        var px = new[] { Red, Dark, Dark, Dark, Dark, Red, Clear, Clear, Dark, Dark, Dark, Dark, Clear, Dark, Dark };
        // Each Dark pixel ends as either 1, shadow, or 3, its opaque colour match; Clear stays 0.
        Assert.Equal([2, 3, 3, 3, 3, 2, 0, 0, 1, 1, 1, 1, 0, 3, 3],
            ArtConversion.ToIndices(Rgba(px), px.Length, 1, ArtMatcher(), ShadowMode.Auto));
    }

    [Fact]
    public void ArtConversionSharesOneMatcherAcrossThreads()
    {
        // Import folder… converts its poses in parallel through one converter's matcher.
        var poses = Enumerable.Range(0, 8).Select(p => Enumerable.Range(0, 4096)
            .SelectMany(i => new[] { (byte)(i * 7 + p), (byte)(i / 16 * 3), (byte)(i % 251 + p * 5), (byte)255 }).ToArray()).ToArray();
        // The expected results use a fresh matcher per pose, so the shared run must reproduce
        // single-threaded results exactly; twenty rounds give interleavings a chance to differ.
        var expected = poses.Select(px => ArtConversion.ToIndices(px, 4096, 1, ArtMatcher(), ShadowMode.Legacy)).ToArray();
        for (int round = 0; round < 20; round++)
        {
            var shared = ArtMatcher();
            var results = new byte[poses.Length][];
            // Each task writes only its own slot of results.
            Parallel.For(0, poses.Length, i => results[i] = ArtConversion.ToIndices(poses[i], 4096, 1, shared, ShadowMode.Legacy));
            Assert.Equal(expected, results);
        }
    }

    [Fact]
    public void ArtConversionClassicFromHdBoxFiltersCells()
    {
        // Three 4x4 cells: red, shadow, and red over only 7 of 16 pixels.
        var hd = new Rgba32[12 * 4];
        // The shadow mask is given per HD pixel and covers the whole middle cell.
        var shadow = new bool[12 * 4];
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 12; x++)
            {
                // In the third cell y * 4 + x - 8 counts its pixels row by row from 0 to 15, so
                // only the first 7 are red.
                hd[y * 12 + x] = x < 4 || (x >= 8 && y * 4 + x - 8 < 7) ? Red : Clear;
                shadow[y * 12 + x] = x is >= 4 and < 8;
            }
        // 12×4 HD pixels become 3×1 classic pixels, one per 4×4 cell: full red gives 2, the masked
        // cell 1, and red over 7 of 16 gives transparent 0.
        Assert.Equal([2, 1, 0], ArtConversion.ClassicFromHd(Rgba(hd), 3, 1, ArtMatcher(), shadow, DitherMode.None, false, false));
    }

    [Fact]
    public void ArtConversionKeepOutlinesOnlyAtTheArtworkEdge()
    {
        // A black top row over white averages to grey 191; kept outlines take the black.
        var hd = Rgba(Enumerable.Range(0, 16).Select(i => i < 4 ? C(0, 0, 0) : C(255, 255, 255)).ToArray());
        byte Convert(bool keep, bool opaque) => ArtConversion.ClassicFromHd(hd, 1, 1, ArtMatcher(), null, DitherMode.None, keep, opaque)[0];
        Assert.Equal(4, Convert(false, false));
        // Keeping outlines yields black index 5 instead; with the last flag also set the grey 4
        // returns.
        Assert.Equal(5, Convert(true, false));
        Assert.Equal(4, Convert(true, true));
    }

    /// <summary>
    /// Each index fills a 4×4 block, so the 2×1 input becomes 8×4 with 5s on the left half and 7s
    /// on the right.
    /// </summary>
    [Fact]
    public void PixelArtUpscalerIndexed4xKeepsIndices() =>
        Assert.Equal(Enumerable.Range(0, 4).SelectMany(_ => new byte[] { 5, 5, 5, 5, 7, 7, 7, 7 }),
            PixelArtUpscaler.Indexed4x([5, 7], 2, 1, Pal(), true, true));

    [Fact]
    public void PixelArtUpscalerMmpxFillsDiagonalCorners()
    {
        // A 2×2 checkerboard becomes 4×4, compared through the key function; each source pixel's
        // 2×2 block keeps its colour except the inner corner, which takes the colour its two
        // diagonal neighbours share.
        const uint A = 1, B = 2;
        Assert.Equal([A, A, B, B, A, B, A, B, B, A, B, A, B, B, A, A],
            PixelArtUpscaler.Mmpx2x([A, B, B, A], 2, 2, k => (int)k));
    }

    [Fact]
    public void PixelArtUpscalerSeamlessAndFlatTiles()
    {
        // The 2×2 black and white checker passes both parts of the tuple; the 3×1 ramp from 0 to
        // 200 fails the first and passes the second.
        Assert.Equal((true, true), PixelArtUpscaler.Seamless(Rgba(C(0, 0, 0), C(255, 255, 255), C(255, 255, 255), C(0, 0, 0)), 2, 2));
        Assert.Equal((false, true), PixelArtUpscaler.Seamless(Rgba(C(0, 0, 0), C(100, 100, 100), C(200, 200, 200)), 3, 1));
        // A fully transparent 2×2 tile comes back as 8×8, 64 pixels, of the same colour with alpha
        // 255.
        var flat = Rgba(Enumerable.Repeat(C(10, 20, 30, 0), 4).ToArray());
        Assert.Equal(Rgba(Enumerable.Repeat(C(10, 20, 30), 64).ToArray()), PixelArtUpscaler.TileTexture4x(flat, 2, 2));
    }

    [Fact]
    public void ShadowMakerCastsAlongTheGround()
    {
        // Index 5 runs down column 0 of a 4×2 image and 1 is the row LowestOpaqueRow reports for
        // it; at angle 0 and 100% of the two-row body, the shadow runs right along row 1 for two
        // pixels, written as index 1.
        var r = ShadowMaker.Cast([5, 0, 0, 0, 5, 0, 0, 0], 4, 2, 1, new ShadowOptions(AngleDegrees: 0, LengthPercent: 100));
        Assert.Equal([5, 0, 0, 0, 5, 1, 1, 0], r.Pixels);
        Assert.Equal((4, 2, 2, 0), (r.Width, r.Height, r.Added, r.Clipped));
    }

    [Fact]
    public void ShadowMakerGrowsClipsAndReplaces()
    {
        // A long shadow to the left reaches x = -2: grown, or clipped; the old shadow at 0 is redrawn.
        var o = new ShadowOptions(AngleDegrees: 180, LengthPercent: 300, Grow: true);
        // At 300% of a one-row body the shadow covers x = 0, -1 and -2 from the body at x = 1;
        // growing adds two columns on the left, and all three shadow pixels count as added.
        var grown = ShadowMaker.Cast([1, 5], 2, 1, 0, o);
        Assert.Equal([1, 1, 1, 5], grown.Pixels);
        Assert.Equal((2, 3, 0), (grown.GrowLeft, grown.Added, grown.Clipped));
        // Without growing, x = -1 and -2 are clipped and only x = 0 is redrawn.
        var clipped = ShadowMaker.Cast([1, 5], 2, 1, 0, o with { Grow = false });
        Assert.Equal([1, 5], clipped.Pixels);
        Assert.Equal((1, 2), (clipped.Added, clipped.Clipped));
        // With ReplaceExisting off the old shadow at x = 0 is kept, so nothing is added.
        Assert.Equal(0, ShadowMaker.Cast([1, 5], 2, 1, 0, o with { Grow = false, ReplaceExisting = false }).Added);
        // Shadow index 1 does not count as opaque: of rows [0,0], [2,0], [1,1] only row 1
        // qualifies, and a row of shadow alone gives -1.
        Assert.Equal(1, ShadowMaker.LowestOpaqueRow([0, 0, 2, 0, 1, 1], 2, 3));
        Assert.Equal(-1, ShadowMaker.LowestOpaqueRow([1, 0], 2, 1));
        // One pixel cannot fill a 2×1 image.
        Assert.Throws<ArgumentException>(() => ShadowMaker.Cast([5], 2, 1, 0, o));
    }

    /// <summary>
    /// A red ramp at 10-12 and a green ramp at 20-22, plus blue and orange-brown entries for the HD
    /// test.
    /// </summary>
    private static readonly Rgba32[] Ramps =
        Pal((10, 50, 0, 0), (11, 100, 0, 0), (12, 150, 0, 0), (20, 0, 50, 0), (21, 0, 100, 0), (22, 0, 150, 0), (30, 0, 0, 255), (31, 100, 36, 0));
    private static readonly RecolourOptions RedToGreen = new(RecolourMode.Ramp, SourceFrom: 10, SourceTo: 12, TargetFrom: 20, TargetTo: 22);

    [Fact]
    public void TribeRecolourMapsARampAndRefusesProtectedIndices()
    {
        // Indices inside the source ramp move to the matching target step; 0 and 5 lie outside it
        // and are kept.
        Assert.Equal([0, 20, 21, 22, 5], new TribeRecolour(Ramps, RedToGreen).Classic([0, 10, 11, 12, 5]));
        // A source range reaching 192 and 193, indices KeyTeamIndex hands out, is refused at
        // construction.
        Assert.Throws<ArgumentException>(() => new TribeRecolour(Ramps, RedToGreen with { SourceFrom = 190, SourceTo = 193 }));
    }

    [Fact]
    public void TribeRecolourHdRampMovesNearColoursAndKeepsFarOnes()
    {
        // Between steps 10 and 11 by luminance; 36 from the ramp, so half way to the last target; far away.
        var hd = Rgba(C(75, 0, 0), C(100, 36, 0), C(0, 0, 255)).Concat(new byte[6]).ToArray();
        // 75 lies half way between ramp steps 50 and 100, so it becomes green 75; pure blue is too
        // far from the ramp to change.
        Assert.Equal(Rgba(C(0, 75, 0), C(50, 93, 0), C(0, 0, 255)).Concat(new byte[6]), new TribeRecolour(Ramps, RedToGreen).Hd(hd, 3));
    }

    [Fact]
    public void TribeRecolourHueShiftSparesProtectedAndMarkedPixels()
    {
        var palette = Pal((2, 255, 0, 0), (3, 0, 255, 0), (192, 255, 0, 0));
        var shift = new TribeRecolour(palette, new RecolourOptions(RecolourMode.HueShift, Hue: 120));
        // A 120° shift turns red into green, so the lookup table sends 2 to 3, while protected 192
        // maps to itself.
        Assert.Equal((3, 192), (shift.Lut[2], shift.Lut[192]));
        // The second pixel is marked in the trailing plane.
        byte[] hd = [.. Rgba(C(255, 0, 0), C(255, 0, 0)), 0, 0, 1, 0];
        // The unmarked pixel turns green and the marked one keeps its red.
        Assert.Equal([.. Rgba(C(0, 255, 0), C(255, 0, 0)), 0, 0, 1, 0], shift.Hd(hd, 2));
        // 181° lies outside the accepted shift.
        Assert.Throws<ArgumentException>(() => new TribeRecolour(palette, new RecolourOptions(RecolourMode.HueShift, Hue: 181)));
    }

    /// <summary>
    /// The 4-byte length counts the chunk's own 6-byte header of length and type as well as the
    /// payload.
    /// </summary>
    private static byte[] Chunk(int type, byte[] payload) => Bytes(c => { c.Write(payload.Length + 6); c.Write((ushort)type); c.Write(payload); });

    /// <summary>
    /// Flag value 1 marks the layer visible and 8 marks it background; type 1 serves below as a
    /// group and child sets the nesting level.
    /// </summary>
    private static byte[] Layer(bool visible, int opacity = 255, int type = 0, int child = 0, bool background = false) => Chunk(0x2004, Bytes(c =>
    {
        c.Write((ushort)((visible ? 1 : 0) | (background ? 8 : 0))); c.Write((ushort)type); c.Write((ushort)child);
        c.Write(new byte[6]); c.Write((byte)opacity); c.Write(new byte[5]);
    }));

    /// <summary>
    /// The cel header holds layer index, x, y of 0, opacity 255, the cel kind and seven zero bytes,
    /// then the kind-specific data.
    /// </summary>
    private static byte[] Cel(int layer, int x, int kind, Action<BinaryWriter> rest) => Chunk(0x2005, Bytes(c =>
    {
        c.Write((ushort)layer); c.Write((short)x); c.Write((short)0); c.Write((byte)255); c.Write((ushort)kind); c.Write(new byte[7]);
        rest(c);
    }));

    /// <summary>
    /// A kind-0 cel on layer 0 at x 0, w pixels wide and one row high, followed by the raw pixel
    /// bytes.
    /// </summary>
    private static byte[] Pixels(int w, params byte[] pixels) => Cel(0, 0, 0, c => { c.Write((ushort)w); c.Write((ushort)1); c.Write(pixels); });

    /// <summary>
    /// Each tag is its first and last frame, thirteen zero bytes and a length-prefixed ASCII name.
    /// </summary>
    private static byte[] Tags(params (int From, int To, string Name)[] tags) => Chunk(0x2018, Bytes(c =>
    {
        c.Write((ushort)tags.Length); c.Write(new byte[8]);
        foreach (var (from, to, name) in tags)
        {
            c.Write((ushort)from); c.Write((ushort)to); c.Write(new byte[13]);
            c.Write((ushort)name.Length); c.Write(Encoding.ASCII.GetBytes(name));
        }
    }));

    // A 2x1 document; frame chunks as given, each frame lasting 100 ms.
    private static byte[] Ase(int depth, params byte[][][] frames) => Bytes(b =>
    {
        // Each frame is a 16-byte header of size, magic 0xF1FA, chunk count and duration 100,
        // followed by its chunks.
        var body = frames.SelectMany(chunks => Bytes(f =>
        {
            var data = chunks.SelectMany(c => c).ToArray();
            f.Write(16 + data.Length); f.Write((ushort)0xF1FA); f.Write((ushort)chunks.Length); f.Write((ushort)100);
            f.Write(new byte[6]); f.Write(data);
        })).ToArray();
        // The header adds up to 128 bytes: 4 + 2 + 2 + 2 + 2 + 2 + 4 + 110.
        b.Write(128 + body.Length); b.Write((ushort)0xA5E0); b.Write((ushort)frames.Length); b.Write((ushort)2); b.Write((ushort)1);
        b.Write((ushort)depth); b.Write(1); b.Write(new byte[110]); b.Write(body);
    });

    [Fact]
    public void AsepriteFileReadsFramesLayersAndTags()
    {
        // Layer 1 at half opacity puts blue over layer 0's red.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".aseprite");
        File.WriteAllBytes(path, Ase(32, [Layer(true), Layer(true, opacity: 128),
            Pixels(2, 255, 0, 0, 255, 0, 0, 0, 0), Cel(1, 0, 0, c => { c.Write((ushort)1); c.Write((ushort)1); c.Write(Rgba(C(0, 0, 255))); }),
            Tags((0, 0, "walk"))]));
        AsepriteFile.Document doc;
        try { doc = AsepriteFile.Read(path); } finally { File.Delete(path); }
        Assert.Equal((2, 1, 100), (doc.Width, doc.Height, doc.Frames[0].DurationMs));
        // Blue at opacity 128 over red gives 255 × 127 / 255 = 127 red and 128 blue; the second
        // pixel is transparent on layer 0 and outside layer 1's 1×1 cel.
        Assert.Equal(Rgba(C(127, 0, 128), Clear), doc.Frames[0].Rgba);
        Assert.Equal(new AsepriteFile.Tag("walk", 0, 0), Assert.Single(doc.Tags));
    }

    [Fact]
    public void AsepriteFileIndexedCompressedLinkedAndHiddenCels()
    {
        // The palette covers indices 0 to 2, each entry two flag bytes and RGBA.
        var palette = Chunk(0x2019, Bytes(c =>
        {
            c.Write(3); c.Write(0); c.Write(2); c.Write(new byte[8]);
            foreach (var colour in new[] { C(9, 9, 9), C(255, 0, 0), C(0, 255, 0) }) { c.Write((ushort)0); c.Write(Rgba(colour)); }
        }));
        using var packed = new MemoryStream();
        // Disposing the ZLibStream flushes the compressed data before packed is read.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal)) z.Write([1, 0]);
        // Green index 2 over both pixels, on layers that must not show.
        byte[] Hidden(int layer) => Cel(layer, 0, 0, c => { c.Write((ushort)2); c.Write((ushort)1); c.Write(new byte[] { 2, 2 }); });
        // Layer 1 is hidden, and layer 3 sits in hidden group 2; index 0 is the transparent one.
        var doc = AsepriteFile.ReadBinary(Ase(8,
            [Layer(true), Layer(false), Layer(false, type: 1), Layer(true, child: 1), palette,
             Cel(0, 0, 2, c => { c.Write((ushort)2); c.Write((ushort)1); c.Write(packed.ToArray()); }), Hidden(1), Hidden(3),
             Tags((0, 1, "all"), (0, 5, "late"))],
            [Cel(0, 1, 1, c => c.Write((ushort)0))]));
        // The compressed indices 1, 0 give red and the transparent index.
        Assert.Equal(Rgba(C(255, 0, 0), Clear), doc.Frames[0].Rgba);
        // Frame 1's kind-1 cel links back to frame 0 at x 1, so the red moves one pixel right.
        Assert.Equal(Rgba(Clear, C(255, 0, 0)), doc.Frames[1].Rgba);
        // "late" runs to frame 5 of a two-frame document and is dropped.
        Assert.Equal("all", Assert.Single(doc.Tags).Name);
        // On a background layer the transparent index is an opaque colour like any other.
        var background = AsepriteFile.ReadBinary(Ase(8, [Layer(true, background: true), palette, Pixels(2, 1, 0)]));
        // Index 0 is grey 9, 9, 9 here rather than transparent.
        Assert.Equal(Rgba(C(255, 0, 0), C(9, 9, 9)), background.Frames[0].Rgba);
    }

    [Fact]
    public void AsepriteFileRefusesDamagedFiles()
    {
        var good = Ase(32, [Layer(true), Pixels(2, 255, 0, 0, 255, 0, 0, 0, 0)]);
        // Copies the valid file with one byte changed.
        byte[] With(int at, byte value) { var b = (byte[])good.Clone(); b[at] = value; return b; }
        AsepriteFile.ReadBinary(good);
        // 127 bytes is shorter than the 128-byte header.
        Assert.Throws<InvalidDataException>(() => AsepriteFile.ReadBinary(good[..127]));
        // Byte 12 is the low byte of the depth field.
        Assert.Throws<InvalidDataException>(() => AsepriteFile.ReadBinary(With(12, 24)));       // depth
        // Byte 129 is the second byte of the first frame's size, so setting it to 1 adds 256.
        Assert.Throws<InvalidDataException>(() => AsepriteFile.ReadBinary(With(129, 1)));       // frame size past the end
        // Two 32-bit pixels need eight bytes; four are given.
        Assert.Throws<InvalidDataException>(() => AsepriteFile.ReadBinary(Ase(32, [Layer(true), Pixels(2, 255, 0, 0, 255)])));
    }
}
