using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// A pose or spell animation to and from image files: a PNG sheet (one cell per frame, left to
/// right), an animated GIF, and the import of a sheet or a folder pose's files.
/// </summary>
internal static class AnimationExport
{
    /// <summary>The sheet's layout: cells of one size, laid out in one row, each frame placed by its offset.</summary>
    internal sealed record Sheet(int CellWidth, int CellHeight, int Frames, bool Hd, byte[] Rgba)
    {
        internal int Width => CellWidth * Frames;
    }

    /// <summary>What an import reads: the converter of the running import, the files in frame order, and whether they are HD (4x).</summary>
    internal sealed record Source(IndexedSpriteConverter Converter, string[] Paths, bool Hd = false)
    {
        internal Source(IndexedSpriteConverter converter, string path) : this(converter, [path]) { }
    }

    private const int Density = CustomAssetPack.HdArt.Density;

    // A frame's picture as straight RGBA: index 0 transparent, index 1 the shadow (black at alpha 96),
    // as the studio's previews show it; HD uses the frame's HD art, or automatic HD made from its pixels.
    internal static (byte[] Rgba, int Width, int Height, int Left, int Top) Picture(CustomAssetPack.Frame f, Rgba32[] colours, bool hd)
    {
        if (hd)
        {
            var art = f.Hd ?? AutoHdArt.ForFrame(f, colours);
            return (art.Data.AsSpan(0, art.Width * art.Height * 4).ToArray(), art.Width, art.Height, f.X * Density + art.Left, f.Y * Density + art.Top);
        }
        var rgba = new byte[f.Width * f.Height * 4];
        for (int i = 0; i < f.Width * f.Height && i < f.Pixels.Length; i++)
        {
            byte v = f.Pixels[i];
            var c = colours[v];
            (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = v switch
            {
                0 => ((byte)0, (byte)0, (byte)0, (byte)0),
                1 => ((byte)0, (byte)0, (byte)0, (byte)96),
                _ => (c.R, c.G, c.B, (byte)255),
            };
        }
        return (rgba, f.Width, f.Height, f.X, f.Y);
    }

    /// <summary>
    /// Lays the frames out as a sheet. The cell is the bounding box of every frame at its offset,
    /// so the frames keep their alignment. Throws when there is nothing to export or the sheet is too large.
    /// </summary>
    internal static Sheet BuildSheet(IReadOnlyList<CustomAssetPack.Frame> frames, Rgba32[] colours, bool hd)
    {
        if (frames.Count == 0) throw new InvalidDataException("There are no frames to export.");
        var pictures = frames.Select(f => Picture(f, colours, hd)).ToArray();
        int left = pictures.Min(p => p.Left), top = pictures.Min(p => p.Top);
        int width = pictures.Max(p => p.Left + p.Width) - left, height = pictures.Max(p => p.Top + p.Height) - top;
        if (width < 1 || height < 1) throw new InvalidDataException("The frames are empty.");
        if ((long)width * frames.Count > 16384 || height > 16384)
            throw new InvalidDataException("The sheet would be wider or taller than 16,384 pixels. Export fewer frames or without HD.");
        int stride = width * frames.Count * 4;
        var rgba = new byte[stride * height];
        for (int n = 0; n < pictures.Length; n++)
        {
            var p = pictures[n];
            int x0 = n * width + p.Left - left, y0 = p.Top - top;
            for (int y = 0; y < p.Height; y++)
                Buffer.BlockCopy(p.Rgba, y * p.Width * 4, rgba, (y0 + y) * stride + x0 * 4, p.Width * 4);
        }
        return new Sheet(width, height, frames.Count, hd, rgba);
    }

    internal static Sheet WriteSheet(string path, IReadOnlyList<CustomAssetPack.Frame> frames, Rgba32[] colours, bool hd)
    {
        var sheet = BuildSheet(frames, colours, hd);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Bitmap(sheet.Rgba, sheet.Width, sheet.CellHeight)));
        using var stream = File.Create(path);
        encoder.Save(stream);
        return sheet;
    }

    internal static string SheetStatus(Sheet sheet) =>
        $"Exported {sheet.Frames} frame(s) as a {sheet.Width} × {sheet.CellHeight} sheet{(sheet.Hd ? " (HD, 4x)" : "")}; each cell is {sheet.CellWidth} × {sheet.CellHeight}.";

    /// <summary>Writes the frames as a looping animated GIF, one cell per frame; returns the cell size.</summary>
    internal static (int Width, int Height) WriteGif(string path, IReadOnlyList<CustomAssetPack.Frame> frames, Rgba32[] colours, bool hd)
    {
        var sheet = BuildSheet(frames, colours, hd);
        var encoder = new GifBitmapEncoder();
        for (int n = 0; n < sheet.Frames; n++)
        {
            var cell = new byte[sheet.CellWidth * sheet.CellHeight * 4];
            for (int y = 0; y < sheet.CellHeight; y++)
                Buffer.BlockCopy(sheet.Rgba, (y * sheet.Width + n * sheet.CellWidth) * 4, cell, y * sheet.CellWidth * 4, sheet.CellWidth * 4);
            encoder.Frames.Add(BitmapFrame.Create(Bitmap(cell, sheet.CellWidth, sheet.CellHeight)));
        }
        // WPF's GIF encoder writes neither frame delays nor a loop count, so the file plays at the viewer's default speed.
        using var stream = File.Create(path);
        encoder.Save(stream);
        return (sheet.CellWidth, sheet.CellHeight);
    }

    internal static string GifStatus(int frames, (int Width, int Height) cell, bool hd) =>
        $"Exported {frames} frame(s) as an animated GIF of {cell.Width} × {cell.Height}{(hd ? " (HD, 4x)" : "")}.";

    /// <summary>Cuts a sheet into cells of the given size in reading order and converts each to a frame.</summary>
    internal static CustomAssetPack.Frame[] ImportSheet(Source source, int width, int height, int ticks, int template, bool hd)
    {
        var sheet = AssetImageImporter.Read(source.Paths[0]);
        if (width < 1 || height < 1 || width > sheet.PixelWidth || height > sheet.PixelHeight)
            throw new InvalidDataException("The cell size must fit inside the sheet.");
        int columns = sheet.PixelWidth / width, rows = sheet.PixelHeight / height;
        bool spell = SpellAnimationCatalog.IsTemplate(template);
        var frames = Enumerable.Range(0, columns * rows).Select(i =>
        {
            var cell = new CroppedBitmap(sheet, new Int32Rect(i % columns * width, i / columns * height, width, height));
            cell.Freeze();
            var frame = hd ? source.Converter.ConvertHd(cell, 0, spell, default) : source.Converter.Convert(cell, 0, spell);
            frame.Ticks = ticks;
            return frame;
        }).ToArray();
        return Normalized(frames, frames.Length > 0 ? frames[0].Hd : null);
    }

    /// <summary>A folder pose's files, each file's frames in order (an animated file gives several).</summary>
    internal static CustomAssetPack.Frame[] ImportFile(Source source, int template, int slot, bool spell, int ticks)
    {
        var images = source.Paths.SelectMany(p => AssetImageImporter.ReadFrames(p)).ToArray();
        // One shared scale and canvas, so the frames of the pose stay aligned with each other.
        var canvas = IndexedSpriteConverter.SharedCanvas(images.Select(f => f.Image).ToArray(), spell, source.Hd);
        return canvas.Select((image, i) =>
        {
            var frame = source.Hd ? source.Converter.ConvertHd(image, slot, spell, default) : source.Converter.Convert(image, slot, spell);
            // A file's own frame durations count in 55 ms game ticks; a frame without one lasts the chosen ticks.
            frame.Ticks = images[i].DurationMilliseconds > 0 ? Math.Clamp((int)Math.Round(images[i].DurationMilliseconds / 55d), 1, 120) : ticks;
            return frame;
        }).ToArray();
    }

    /// <summary>A clip is all HD or all classic, as its first frame is: without HD there, the others lose theirs.</summary>
    internal static CustomAssetPack.Frame[] Normalized(CustomAssetPack.Frame[] frames, CustomAssetPack.HdArt? hd)
    {
        if (hd is null)
            foreach (var frame in frames) frame.Hd = null;
        return frames;
    }

    /// <summary>The name of a template for status lines.</summary>
    internal static string Key(int template) =>
        GameNames.Unit.GetValueOrDefault(template) ?? GameNames.Critter.GetValueOrDefault(template)
        ?? GameNames.Building.GetValueOrDefault(template)
        ?? (SpellAnimationCatalog.IsTemplate(template) ? $"Spell {template}" : $"Template {template}");

    private static BitmapSource Bitmap(byte[] rgba, int width, int height)
    {
        var bgra = rgba.ToArray();
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
