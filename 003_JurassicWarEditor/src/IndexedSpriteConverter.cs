using System.IO;
using System.Threading;

using System.Windows.Media;
using System.Windows.Media.Imaging;

using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// Converts one raster image into a classic-palette frame, two ways: a fit to the frame,
/// and the HD pipeline — a 4x source downsampled and converted to classic colours.
/// </summary>
sealed class IndexedSpriteConverter
{
    readonly Rgba32[] _colours;
    readonly PaletteMatcher _matcher;
    /// <summary>
    /// Concurrent ConvertHd calls add to this with Interlocked, and LeftoverMagenta reads it with
    /// Volatile. Only ConvertHd adds to it.
    /// </summary>
    int _leftoverMagenta;
    internal ShadowMode Shadow { get; }
    internal DitherMode SpriteDither { get; }

    internal IndexedSpriteConverter(PwarPalette palette) : this(
        palette,
        ArtworkScaling.Shadow,
        ArtworkScaling.Team,
        ArtworkScaling.DitherFor(false))
    {
    }

    /// <summary>
    /// Creates a converter for the requested import mode; every frame it converts uses the same
    /// shadow policy, team-colour substitution policy, and dither setting.
    /// </summary>
    internal IndexedSpriteConverter(PwarPalette palette, ShadowMode shadow, TeamColourMode team, DitherMode spriteDither, bool legacy = false)
    {
        // The converter keeps its own copy of the colour array, so later edits to the palette's
        // array do not change matches.
        _colours = (Rgba32[])palette.Colors.Clone();
        // Legacy mode overrides the caller's shadow and team choices: shadows become Unmarked and
        // team colours TeamAware.
        Shadow = legacy ? ShadowMode.Unmarked : shadow;
        // None is promoted to Auto, so SpriteDither is never None.
        SpriteDither = spriteDither == DitherMode.None ? DitherMode.Auto : spriteDither;
        _matcher = new PaletteMatcher(_colours, legacy ? TeamColourMode.TeamAware : team, legacy);
    }

    internal PaletteMatcher Matcher => _matcher;
    /// <summary>Leftover magenta pixels reported by the HD imports so far.</summary>
    internal int LeftoverMagenta => Volatile.Read(ref _leftoverMagenta);

    /// <summary>When set, <see cref="Convert"/> also derives HD art for each frame.</summary>
    internal bool AutoHd { get; init; }

    /// <summary>
    /// Fits the source to <paramref name="maximumSide"/>, converts it to palette indices and,
    /// when <see cref="AutoHd"/> is set, adds HD art derived from the frame.
    /// </summary>
    internal CustomAssetPack.Frame Convert(BitmapSource source, int slot, bool spell = false, int maximumSide = 512, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        source = AssetImageImporter.Fit(source, maximumSide);
        var pixels = ArtworkScaling.Rgba(source);
        cancellation.ThrowIfCancellationRequested();
        var frame = MakeFrame(ArtConversion.ToIndices(pixels, source.PixelWidth, source.PixelHeight, _matcher, Shadow), source.PixelWidth, source.PixelHeight, slot, spell);
        if (AutoHd) { cancellation.ThrowIfCancellationRequested(); frame.Hd = AutoHdArt.ForFrame(frame, _colours); }
        return frame;
    }

    /// <summary>Converts BGRA pixels to classic palette indices.</summary>
    internal byte[] ClassicPixels(byte[] bgra, int w, int h)
    {
        // The copy leaves the caller's BGRA buffer intact. Swapping bytes 0 and 2 of each pixel
        // turns BGRA into RGBA.
        var rgba = (byte[])bgra.Clone();
        for (int i = 0; i < rgba.Length; i += 4)
            (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
        return ArtConversion.ToIndices(rgba, w, h, _matcher, Shadow);
    }

    /// <summary>
    /// Derives the classic frame from 4x HD pixels, reporting the HD shadow mask (none for textures).
    /// </summary>
    internal byte[] ClassicFromHd(byte[] hdRgba, int w, int h, bool texture, out bool[] hdShadow)
    {
        // w and h are classic sizes, so the shadow mask covers the 4x HD grid.
        hdShadow = texture ? null : ArtConversion.ShadowMask(hdRgba, w * 4, h * 4, Shadow);
        var dither = texture ? ArtworkScaling.DitherFor(true) : SpriteDither;
        return ArtConversion.ClassicFromHd(hdRgba, w, h, _matcher, hdShadow, dither, !texture, texture);
    }

    /// <summary>
    /// Converts a 4x HD source: pads it to a multiple of four, derives the classic frame from it
    /// and attaches the HD art.
    /// </summary>
    internal CustomAssetPack.Frame ConvertHd(BitmapSource source, int slot, CancellationToken cancellation = default)
        => ConvertHd(source, slot, spell: false, cancellation);

    internal CustomAssetPack.Frame ConvertHd(BitmapSource source, int slot, bool spell, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        const int downsample = CustomAssetPack.HdArt.Density;
        // The ceiling is 4x the classic 512 limit, so the derived classic frame stays within 512.
        source = AssetImageImporter.Fit(source, 512 * downsample);
        var hdRgba = ArtworkScaling.Rgba(source);
        int w = source.PixelWidth, h = source.PixelHeight;
        // Rounds up so no HD pixel is dropped: w = 10 gives cw = 3 and paddedW = 12. Max keeps a
        // zero size at one classic pixel.
        int cw = Math.Max(1, (w + downsample - 1) / downsample), ch = Math.Max(1, (h + downsample - 1) / downsample);
        int paddedW = cw * downsample, paddedH = ch * downsample;
        // The new buffer is zero-filled, so the padding columns and rows are fully transparent.
        // checked turns an oversized area into OverflowException.
        var classic = new byte[checked(paddedW * paddedH * 4)];
        // Rows are copied from the source stride (w) to the padded stride (paddedW).
        for (int r = 0; r < h; r++)
            Buffer.BlockCopy(hdRgba, r * w * 4, classic, r * paddedW * 4, w * 4);

        cancellation.ThrowIfCancellationRequested();
        var frame = MakeFrame(ClassicFromHd(classic, cw, ch, false, out var shadow), cw, ch, slot, spell);
        frame.Hd = Fix166Assets.HdArtForImport(HdSamples(classic, shadow), frame, _matcher.Team == TeamColourMode.Remove, out int leftover);
        if (leftover > 0)
            Interlocked.Add(ref _leftoverMagenta, leftover);
        return frame;
    }

    /// <summary>
    /// Scales several images by one shared factor so the largest fits the ceiling, then pads the
    /// smaller ones onto a common canvas (centred horizontally; bottom-aligned unless a spell).
    /// A single image passes through unchanged.
    /// </summary>
    internal static BitmapSource[] SharedCanvas(IReadOnlyList<BitmapSource> images, bool spell, bool hd)
    {
        // With zero or one image there is nothing to align, so a copy of the input is returned.
        if (images.Count <= 1)
            return images.ToArray();
        var ceiling = hd ? 2048 : 512;
        var dominant = images.Max(i => Math.Max(i.PixelWidth, i.PixelHeight));
        // One factor for all images keeps their relative sizes: a 4096-pixel dominant side with hd
        // gives 0.5. Images are only ever shrunk, never enlarged.
        var scale = dominant > ceiling ? (double)ceiling / dominant : 1;
        var scaled = images.Select(i => scale >= 1 ? i : new TransformedBitmap(i, new ScaleTransform(scale, scale))).ToArray();
        int w = scaled.Max(i => i.PixelWidth), h = scaled.Max(i => i.PixelHeight);
        if (scaled.All(i => i.PixelWidth == w && i.PixelHeight == h))
            return scaled;

        return [.. scaled.Select(i =>
        {
            if (i.PixelWidth == w && i.PixelHeight == h)
                return i;
            var rgba = ArtworkScaling.Rgba(i);
            var canvas = new byte[w * h * 4];
            // Example: w = 100 and an image 60 wide gives left = 20. Non-spells sit on the bottom
            // edge; spells are centred vertically.
            int left = (w - i.PixelWidth) / 2, top = spell ? (h - i.PixelHeight) / 2 : h - i.PixelHeight;
            for (int row = 0; row < i.PixelHeight; row++)
                Buffer.BlockCopy(rgba, row * i.PixelWidth * 4, canvas, ((row + top) * w + left) * 4, i.PixelWidth * 4);
            // The padded bitmap is stored as BGRA.
            for (int i2 = 0; i2 < canvas.Length; i2 += 4)
                (canvas[i2], canvas[i2 + 2]) = (canvas[i2 + 2], canvas[i2]);
            var padded = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, canvas, w * 4);
            // Freezing lets the bitmap be used from other threads.
            padded.Freeze();
            return padded;
        })];
    }

    /// <summary>HD art for one classic frame, fit to 4x the frame's size.</summary>
    internal static CustomAssetPack.HdArt HdForFrame(BitmapSource source, CustomAssetPack.Frame frame, CancellationToken cancellation = default)
        => HdForFrame(source, frame, out _, cancellation);

    /// <summary>
    /// HD art fit to a frame, reporting whether the source was letterboxed because its aspect differs.
    /// </summary>
    internal static CustomAssetPack.HdArt HdForFrame(BitmapSource source, CustomAssetPack.Frame frame, out bool padded, CancellationToken cancellation = default)
    {
        const int s = CustomAssetPack.HdArt.Density;
        int tw = frame.Width * s, th = frame.Height * s;
        padded = false;
        var mode = ArtworkScaling.Shadow;
        byte[] hd;
        // This branch converts the source through RgbaFromClassicSize and returns early, so padded
        // stays false.
        if (ArtworkScaling.Scale(source, frame.Width, frame.Height) == 1)
        {
            var baseRgba = AutoHdArt.RgbaFromClassicSize(ArtworkScaling.Rgba(source), frame.Width, frame.Height);
            cancellation.ThrowIfCancellationRequested();
            return Fix166Assets.HdArtForImport(HdSamples(baseRgba, ArtConversion.ShadowMask(baseRgba, tw, th, mode)), frame, ArtworkScaling.Team == TeamColourMode.Remove, out _);
        }
        else if (ArtworkScaling.AspectDiffers(source.PixelWidth, source.PixelHeight, tw, th))
        {
            // The whole image, letterboxed when the ratios differ.
            hd = ArtworkScaling.FitPadded(source, tw, th); padded = true;
        }
        else
        {
            var fitted = source.PixelWidth == tw && source.PixelHeight == th ? source
                : new TransformedBitmap(source, new ScaleTransform((double)tw / source.PixelWidth, (double)th / source.PixelHeight));
            // TransformedBitmap rounds its pixel size, so the exact 4x size is checked rather than
            // assumed.
            if (fitted.PixelWidth != tw || fitted.PixelHeight != th)
                throw new InvalidDataException("The HD image could not be resized to 4x the frame.");
            hd = ArtworkScaling.Rgba(fitted);
        }
        cancellation.ThrowIfCancellationRequested();
        return Fix166Assets.HdArtForImport(HdSamples(hd, ArtConversion.ShadowMask(hd, tw, th, mode)), frame, ArtworkScaling.Team == TeamColourMode.Remove, out _);
    }

    /// <summary>
    /// Transparent pixels and pixels in the shadow mask are left all-zero. The other pixels are
    /// copied unchanged. A null mask masks nothing.
    /// </summary>
    static byte[] HdSamples(byte[] rgba, bool[] shadow)
    {
        var result = new byte[rgba.Length];
        for (int i = 0; i < rgba.Length; i += 4)
        {
            if (rgba[i + 3] == 0 || shadow is not null && shadow[i / 4])
                continue;
            result[i] = rgba[i];
            result[i + 1] = rgba[i + 1];
            result[i + 2] = rgba[i + 2];
            result[i + 3] = rgba[i + 3];
        }
        return result;
    }

    /// <summary>
    /// Builds the image-derived frame geometry and linked-mirror behaviour used by asset packs
    /// and the user-facing image import path.
    /// </summary>
    internal static CustomAssetPack.Frame MakeFrame(byte[] pixels, int width, int height, int slot, bool spell)
    {
        var (x, y) = Fix166Assets.DefaultAnchor(width, height, spell, 1, 1, false);
        // Spells keep the same anchor X when mirrored; other frames get the linked flipped X.
        int flippedX = spell ? x : Fix166Assets.LinkedFlippedX(width, x);
        return new CustomAssetPack.Frame
        {
            Slot = slot, Width = width, Height = height, X = x, Y = y, FlippedX = flippedX, FlippedY = y,
            LinkMirrorX = true, LinkMirrorY = true, Pixels = pixels
        };
    }
}
