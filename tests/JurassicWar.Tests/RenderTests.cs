/*
 * Tests map drawing and the HD art pack. A palette with three colours and two 32×32 tiles feed a
 * 2×2 map through full and region drawing, checked by sampling pixels. A temporary pack of one
 * record is opened, checked against its native sprite's CRC, read, and then invalidated by growing
 * the file. Team recolouring is checked on a 3×1 art.
 */
using System.Buffers.Binary;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Tests;

public class RenderTests
{
    static readonly Rgba32 Red = new(200, 0, 0, 255), Green = new(0, 150, 0, 255), Blue = new(0, 0, 250, 255);

    // Tile 0 is index 1 with index 3 in its top-left pixel; tile 1 is index 2.
    static MapRenderer Renderer()
    {
        // Only indices 1–3 get colours; every other palette entry keeps the default value.
        var colors = new Rgba32[256];
        (colors[1], colors[2], colors[3]) = (Red, Green, Blue);
        // Two tiles of 1024 bytes each, one byte per pixel of a 32×32 tile.
        var tiles = new byte[2048];
        Array.Fill(tiles, (byte)1, 0, 1024);
        Array.Fill(tiles, (byte)2, 1024, 1024);
        tiles[0] = 3;
        return new MapRenderer(new PwarPalette(colors), null!, tiles);
    }

    // A 2×2 map: tile 0, tile 1 / tile 1 with decoration flags, tile 5 (no data).
    static PwarMap Map()
    {
        var gi = new byte[80];
        // The width and height fields at offsets 74 and 78 both read 2.
        gi[74] = 2; gi[78] = 2;
        var bg = new byte[2 * 2 * 176];
        ushort[] cells = [0, 1, 0xF801, 5];
        // 0xF801 keeps tile 1 in its low bits, so the map's third cell should draw tile 1 despite
        // its high flag bits.
        for (var i = 0; i < 4; i++) BinaryPrimitives.WriteUInt16LittleEndian(bg.AsSpan(i * 2), cells[i]);
        return new PwarMap([], gi, [], [], [], [], [], bg, []);
    }

    /// <summary>
    /// Compares RGB only and ignores alpha.
    /// </summary>
    static void Is(Rgba32 c, SKColor p) => Assert.Equal((c.R, c.G, c.B), (p.Red, p.Green, p.Blue));

    [Fact]
    public void DrawPaintsEachCellsTileAtScaleAndRefusesScaleFive()
    {
        using var renderer = Renderer();
        using var bitmap = renderer.Draw(Map(), 2);
        // 2 cells × 32 pixels × scale 2 = 128.
        Assert.Equal((128, 128), (bitmap.Width, bitmap.Height));
        // The single blue source pixel spans 0–1 at scale 2, so pixel 2,2 is already red.
        Is(Blue, bitmap.GetPixel(1, 1));
        Is(Red, bitmap.GetPixel(2, 2));
        Is(Green, bitmap.GetPixel(70, 10));
        Is(Green, bitmap.GetPixel(10, 70));
        // Cell 1,1 names tile 5, past the two tiles given, and stays black.
        Assert.Equal(SKColors.Black, bitmap.GetPixel(100, 100));
        Assert.Throws<ArgumentOutOfRangeException>(() => renderer.Draw(Map(), 5));
    }

    [Fact]
    public void DrawRegionDrawsOnlyCellsInItsRectangle()
    {
        using var renderer = Renderer();
        using var bitmap = new SKBitmap(64, 64);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // At one pixel per texel this rectangle covers only cell 1,0.
            renderer.DrawRegion(canvas, Map(), new SKRect(32, 0, 64, 32));
        }

        Is(Green, bitmap.GetPixel(40, 10));
        Assert.Equal(SKColors.White, bitmap.GetPixel(10, 10));
        Assert.Equal(SKColors.White, bitmap.GetPixel(10, 40));
    }

    [Fact]
    public void RosterArtIsReadAndAdmittedOnlyForItsNativeCrc()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A folder without a pack gives no pack and no problem.
            Assert.Null(HdArtPack.TryOpen(dir, out var none));
            Assert.Null(none);
            // Density 2, art 7 over a 2×1 native sprite: a 4×2 record of opaque grey, no material.
            byte[] native = [1, 2];
            var record = new byte[16 + 8 * 6];
            record[8] = 4; record[12] = 2;
            Array.Fill(record, (byte)128, 16, 32);
            var file = new byte[8 + 32 + record.Length];
            var w = new BinaryWriter(new MemoryStream(file));
            w.Write(2); w.Write(1);
            w.Write(7); w.Write(2); w.Write(1); w.Write((short)0); w.Write((short)0);
            // Offset 40 = the 8-byte header plus this single 32-byte entry.
            w.Write(40L); w.Write(record.Length); w.Write(HdArtPack.Crc32(native));
            w.Write(record);
            Directory.CreateDirectory(Path.Combine(dir, "HD"));
            File.WriteAllBytes(HdArtPack.PackPath(dir), file);

            using var pack = HdArtPack.TryOpen(dir, out var problem)!;
            Assert.Null(problem);
            Assert.True(pack.Admits(7, 2, 1, 0, 0, native));
            // Changing one native byte changes the CRC, so the record is refused.
            Assert.False(pack.Admits(7, 2, 1, 0, 0, [1, 3]));
            var art = pack.Read(7)!;
            Assert.Equal((0, 0, 4, 2), (art.Left, art.Top, art.Width, art.Height));
            Assert.Equal(record[16..48], art.Rgba);
            // A pack rewritten to another length reads as absent.
            File.AppendAllBytes(HdArtPack.PackPath(dir), [0]);
            Assert.False(pack.IsCurrent());
            Assert.Null(pack.Read(7));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ApplyTeamRecoloursOnlyMaterialTexelsAlongTheRamp()
    {
        var art = new HdArtPack.Art
        {
            Width = 3, Height = 1,
            Rgba = [90, 90, 90, 255, 90, 90, 90, 255, 90, 90, 90, 255],
            Material = [255, 0, 255, 255, 0, 0],
        };
        // The first material byte of each texel marks it. The second picks a ramp position: 0
        // gives 0x501010 and 255 gives 0xF46060. The unmarked third texel keeps its grey.
        HdArtPack.ApplyTeam(art, [0x501010, 0x8C2020, 0xC83434, 0xF46060]);
        Assert.Equal(new byte[] { 0x50, 0x10, 0x10, 255, 0xF4, 0x60, 0x60, 255, 90, 90, 90, 255 }, art.Rgba);
    }
}
