/*
 * Validates and decodes image files into frozen Bgra32 WPF bitmaps, either as one still image or
 * as a capped list of animation frames. ReadDetailed and ReadFrames both open the file through
 * Open, which checks the extension and size, then look at the first four bytes. TIFF files have
 * their directory chain parsed by hand so that sizes and page counts are checked before WPF's
 * TiffBitmapDecoder runs. Other formats go through SkiaSharp's SKCodec, whose header dimensions
 * are checked before any pixels are decoded. Every decoded buffer passes through CreateOriented,
 * which applies orientation values 2–8 and freezes the result; Fit later scales an imported bitmap
 * down to a side limit.
 */
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace JurassicWar.Editor;

/// <summary>Single shared import boundary used by both Sprite and Animation entry points.</summary>
public static class AssetImageImporter
{
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes; Open enforces it before any decoding.
    /// </summary>
    public const long MaximumFileBytes = 64L * 1024 * 1024;
    public const int MaximumSide = 8192;
    /// <summary>
    /// A square image at the full 8192 side (67,108,864 pixels) fails this cap. The largest square
    /// that passes is 5656 × 5656 (31,990,336 pixels).
    /// </summary>
    public const long MaximumPixels = 32_000_000;
    /// <summary>
    /// Applied both to SKCodec frame counts and to the number of TIFF pages in the directory chain.
    /// </summary>
    public const int MaximumAnimationFrames = 32;
    public const string SupportedFilter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp";
    /// <summary>
    /// Path.GetExtension returns the leading dot, so entries include it; IsSupported compares them
    /// ignoring case.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    public sealed record ImportResult(
        BitmapSource Image,
        string Format,
        int SourceFrameCount,
        bool OrientationCorrected)
    {
        /// <summary>
        /// Example: a 12-frame GIF of 640 × 480 reads "Gif, 640 × 480; first of 12 frames".
        /// </summary>
        public string Description =>
            $"{Format}, {Image.PixelWidth} × {Image.PixelHeight}" +
            (OrientationCorrected ? "; photo orientation corrected" : "") +
            (SourceFrameCount > 1 ? $"; first of {SourceFrameCount} frames" : "");
    }

    /// <summary>
    /// The duration is 0 for every TIFF page, and for any codec frame that has no frame info.
    /// </summary>
    public sealed record AnimationFrame(BitmapSource Image, int DurationMilliseconds);

    /// <summary>
    /// Offset is the position of this page's image file directory; Next is the following
    /// directory's offset, where 0 ends the chain.
    /// </summary>
    private sealed record TiffPage(uint Offset, int Width, int Height, int Orientation, uint Next);

    /// <summary>
    /// A path with no extension yields an empty string and so returns false.
    /// </summary>
    public static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static BitmapSource Read(string path, CancellationToken cancellation = default) =>
        ReadDetailed(path, cancellation).Image;

    /// <summary>Decode under an explicit cancellation token. Native
    /// codec work is bounded by the 8192 px / 32 million pixel caps that are validated
    /// BEFORE any full-bitmap decode; cancellation is observed at the
    /// boundaries the worker can honestly poll.</summary>
    public static ImportResult ReadDetailed(string path, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        using FileStream source = Open(path);
        // IsTiff rewinds the stream to 0, so SKCodec still sees the whole file.
        if (IsTiff(source)) return ReadTiff(source, cancellation);
        using SKCodec codec = SKCodec.Create(source) ?? throw InvalidImage();
        CheckDimensions(codec.Info.Width, codec.Info.Height);
        // SKCodec can report 0 frames for a still image, so the count is clamped to 1.
        int sourceFrames = Math.Max(1, codec.FrameCount);
        var image = Decode(codec, 0, cancellation);
        // Decode has already applied the orientation; this flag only reports that the stored
        // origin was not TopLeft.
        return new ImportResult(image, codec.EncodedFormat.ToString(), sourceFrames,
            codec.EncodedOrigin != SKEncodedOrigin.TopLeft);
    }

    public static IReadOnlyList<AnimationFrame> ReadFrames(string path, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        using FileStream source = Open(path);
        if (IsTiff(source)) return ReadTiffFrames(source, cancellation);
        using SKCodec codec = SKCodec.Create(source) ?? throw InvalidImage();
        CheckDimensions(codec.Info.Width, codec.Info.Height);
        int frameCount = Math.Max(1, codec.FrameCount);
        if (frameCount > MaximumAnimationFrames)
            throw new InvalidDataException(
                $"Animations support at most {MaximumAnimationFrames} frames. This image has {frameCount}; export a shorter animation.");
        // The cap counts pixels over all frames. For example, 1000 × 1000 × 32 frames equals
        // 32,000,000 and passes, while 1001 × 1000 × 32 fails.
        if ((long)codec.Info.Width * codec.Info.Height * frameCount > MaximumPixels)
            throw new InvalidDataException("The combined animation canvases exceed 32 million pixels. Reduce the image dimensions or frame count.");
        var infos = codec.FrameInfo;
        var frames = new List<AnimationFrame>(frameCount);
        for (int i = 0; i < frameCount; i++)
            frames.Add(new AnimationFrame(Decode(codec, i, cancellation),
                i < infos.Length ? Math.Max(0, infos[i].Duration) : 0));
        return frames;
    }

    /// <summary>
    /// Returns a frozen bitmap no larger than maximumSide on either side, keeping the aspect ratio.
    /// An image already within the limit comes back unchanged when frozen; otherwise a frozen copy
    /// is returned.
    /// </summary>
    public static BitmapSource Fit(BitmapSource image, int maximumSide)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (maximumSide is < 1 or > MaximumSide) throw new ArgumentOutOfRangeException(nameof(maximumSide));
        CheckDimensions(image.PixelWidth, image.PixelHeight);
        if (image.PixelWidth <= maximumSide && image.PixelHeight <= maximumSide)
        {
            if (image.IsFrozen) return image;
            var frozenCopy = image.CloneCurrentValue();
            frozenCopy.Freeze();
            return frozenCopy;
        }
        // The longer side lands exactly on the limit. For example, 4000 × 2000 with a limit of
        // 1000 gives a scale of 0.25, so the result is 1000 × 500.
        double scale = (double)maximumSide / Math.Max(image.PixelWidth, image.PixelHeight);
        var scaled = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    private static FileStream Open(string path)
    {
        if (!IsSupported(path)) throw new InvalidDataException("Use a PNG, JPEG, BMP, GIF, TIFF or WebP image.");
        // FileShare.Read lets other readers open the file while it is held here.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The caller's using never receives a rejected stream, so the stream is disposed here
        // before the exception is thrown.
        if (stream.Length is <= 0 or > MaximumFileBytes)
        {
            stream.Dispose();
            throw new InvalidDataException("Images must be nonempty and no larger than 64 MiB.");
        }
        return stream;
    }

    private static void CheckDimensions(int width, int height)
    {
        // The pixel product is computed in long; any side outside 1–8192 or any product over 32
        // million pixels is rejected.
        if (width is < 1 or > MaximumSide || height is < 1 or > MaximumSide || (long)width * height > MaximumPixels)
            throw new InvalidDataException("Images must be at most 8192 pixels in either direction and 32 million pixels in total.");
    }

    private static BitmapSource Decode(SKCodec codec, int frame, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Unpremultiplied Bgra8888 has the same byte layout as WPF's non-premultiplied Bgra32, so
        // the bytes are copied across without conversion.
        var target = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(target);
        // PriorFrame = -1 tells the codec that no earlier frame's pixels are already in the
        // buffer.
        var result = codec.GetPixels(target, bitmap.GetPixels(), bitmap.RowBytes, new SKCodecOptions(frame) { PriorFrame = -1 });
        // The native GetPixels call cannot be interrupted, so cancellation is checked again as
        // soon as it returns.
        cancellation.ThrowIfCancellationRequested();
        if (result != SKCodecResult.Success)
            throw new InvalidDataException($"The image is damaged or incomplete ({result}). Re-export it before importing.");
        var pixels = new byte[checked(target.Width * target.Height * 4)];
        System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        // SKEncodedOrigin values 1–8 follow EXIF orientation numbering, which CreateOriented
        // expects.
        return CreateOriented(pixels, target.Width, target.Height, (int)codec.EncodedOrigin, cancellation);
    }

    private static BitmapSource CreateOriented(
        byte[] pixels,
        int width,
        int height,
        int orientation,
        CancellationToken cancellation)
    {
        // Orientations 5–8 transpose the image. For example, a 640 × 480 source with orientation 6
        // becomes 480 × 640.
        bool swapsSides = orientation is >= 5 and <= 8;
        int resultWidth = swapsSides ? height : width;
        int resultHeight = swapsSides ? width : height;
        // Orientation 1 and any value outside 1–8 leave the pixels untouched.
        if (orientation is >= 2 and <= 8)
        {
            byte[] oriented = new byte[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                // Cancellation is polled once per source row, because remapping every pixel of a
                // large image takes time.
                cancellation.ThrowIfCancellationRequested();
                for (int x = 0; x < width; x++)
                {
                    (int targetX, int targetY) = orientation switch
                    {
                        2 => (width - 1 - x, y),
                        3 => (width - 1 - x, height - 1 - y),
                        4 => (x, height - 1 - y),
                        5 => (y, x),
                        6 => (height - 1 - y, x),
                        7 => (height - 1 - y, width - 1 - x),
                        8 => (y, width - 1 - x),
                        _ => (x, y),
                    };
                    // Moves one 4-byte pixel. Trace for orientation 6 on 640 × 480: source (0,0)
                    // goes to (479,0), so the top-left corner becomes the top-right, a clockwise
                    // quarter turn.
                    Buffer.BlockCopy(
                        pixels,
                        (y * width + x) * 4,
                        oriented,
                        (targetY * resultWidth + targetX) * 4,
                        4);
                }
            }
            pixels = oriented;
        }

        // The row stride uses the post-rotation width, at 4 bytes per pixel and 96 DPI.
        var result = BitmapSource.Create(
            resultWidth,
            resultHeight,
            96, 96, PixelFormats.Bgra32, null, pixels,
            resultWidth * 4);
        // Freezing makes the bitmap immutable so it can be used from threads other than the
        // decoding one.
        result.Freeze();
        return result;
    }

    private static bool IsTiff(Stream input)
    {
        Span<byte> magic = stackalloc byte[4];
        int read = input.Read(magic);
        input.Position = 0;
        // These are the little-endian ("II") and big-endian ("MM") TIFF headers, each carrying the
        // value 42. A file shorter than four bytes is not treated as TIFF.
        return read == 4 && (
            magic.SequenceEqual(new byte[] { 0x49, 0x49, 0x2A, 0x00 }) ||
            magic.SequenceEqual(new byte[] { 0x4D, 0x4D, 0x00, 0x2A }));
    }

    /// <summary>
    /// Sizes from the hand-parsed first directory are checked before WPF decodes, then compared
    /// with what WPF reports; any mismatch is rejected as an invalid header.
    /// </summary>
    private static ImportResult ReadTiff(Stream input, CancellationToken cancellation)
    {
        var metadata = TiffMetadata(input);
        int width = metadata.Width;
        int height = metadata.Height;
        int orientation = metadata.Orientation;
        CheckDimensions(width, height);
        input.Position = 0;
        try
        {
            var decoder = new TiffBitmapDecoder(input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            var image = decoder.Frames[0];
            CheckDimensions(image.PixelWidth, image.PixelHeight);
            if (image.PixelWidth != width || image.PixelHeight != height) throw InvalidImage();
            var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[checked(width * height * 4)];
            converted.CopyPixels(pixels, width * 4, 0);
            cancellation.ThrowIfCancellationRequested();
            return new ImportResult(
                CreateOriented(pixels, width, height, orientation, cancellation),
                "Tiff",
                decoder.Frames.Count,
                orientation is >= 2 and <= 8);
        }
        catch (Exception error) when (error is NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException or FileFormatException)
        {
            throw new InvalidDataException("The TIFF image is damaged or uses an unsupported encoding. Re-export it as PNG or TIFF.", error);
        }
    }

    /// <summary>
    /// Walks the whole directory chain first, enforcing the page cap, the per-page size and the
    /// combined pixel budget. Only after that are any pages decoded.
    /// </summary>
    private static IReadOnlyList<AnimationFrame> ReadTiffFrames(Stream input, CancellationToken cancellation)
    {
        var pages = new List<TiffPage>();
        var seenOffsets = new HashSet<uint>();
        long sourcePixels = 0;
        // 0 asks ReadTiffPage for the first directory named in the header.
        uint directory = 0;
        do
        {
            cancellation.ThrowIfCancellationRequested();
            var page = ReadTiffPage(input, directory);
            // Revisiting a directory offset would mean the chain loops, so it is rejected instead
            // of walked forever.
            if (!seenOffsets.Add(page.Offset)) throw InvalidImage();
            // The check runs before adding, so the 33rd page throws.
            if (pages.Count >= MaximumAnimationFrames)
                throw new InvalidDataException($"Animations support at most {MaximumAnimationFrames} frames. Export fewer TIFF pages.");
            CheckDimensions(page.Width, page.Height);
            sourcePixels += (long)page.Width * page.Height;
            if (sourcePixels > MaximumPixels)
                throw new InvalidDataException("The combined animation canvases exceed 32 million pixels. Reduce the image dimensions or frame count.");
            pages.Add(page);
            directory = page.Next;
        } while (directory != 0);

        input.Position = 0;
        try
        {
            var decoder = new TiffBitmapDecoder(input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            // WPF must see the same number of pages as the hand walk; otherwise the checked sizes
            // would not cover every decoded page.
            if (decoder.Frames.Count != pages.Count) throw InvalidImage();
            var frames = new List<AnimationFrame>(pages.Count);
            for (int i = 0; i < pages.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                TiffPage page = pages[i];
                var image = decoder.Frames[i];
                CheckDimensions(image.PixelWidth, image.PixelHeight);
                if (image.PixelWidth != page.Width || image.PixelHeight != page.Height) throw InvalidImage();
                var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
                var pixels = new byte[checked(page.Width * page.Height * 4)];
                converted.CopyPixels(pixels, page.Width * 4, 0);
                cancellation.ThrowIfCancellationRequested();
                frames.Add(new AnimationFrame(
                    CreateOriented(pixels, page.Width, page.Height, page.Orientation, cancellation),
                    0));
            }
            return frames;
        }
        catch (Exception error) when (error is NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException or FileFormatException)
        {
            throw new InvalidDataException("The TIFF image is damaged or uses an unsupported encoding. Re-export it as PNG or TIFF.", error);
        }
    }

    /// <summary>
    /// Reads only the first directory; ReadTiff needs nothing from later pages.
    /// </summary>
    private static (int Width, int Height, int Orientation) TiffMetadata(Stream input)
    {
        var page = ReadTiffPage(input, 0);
        return (page.Width, page.Height, page.Orientation);
    }

    private static TiffPage ReadTiffPage(Stream input, uint directory)
    {
        // leaveOpen keeps the caller's stream usable after the reader is disposed. Only raw bytes
        // are read, so the encoding has no effect.
        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
        bool little;
        ushort U16()
        {
            byte[] bytes = reader.ReadBytes(2);
            if (bytes.Length != 2) throw InvalidImage();
            return little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes)
                : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes);
        }
        uint U32()
        {
            byte[] bytes = reader.ReadBytes(4);
            if (bytes.Length != 4) throw InvalidImage();
            return little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes)
                : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        input.Position = 0;
        // IsTiff has already matched the header, so 'I' means little-endian and anything else
        // means big-endian.
        little = reader.ReadByte() == (byte)'I';
        input.Position = 2;
        if (U16() != 42) throw InvalidImage();
        // The first-directory offset is always read to move past the header, but it is used only
        // when directory is 0.
        uint firstDirectory = U32();
        uint current = directory == 0 ? firstDirectory : directory;
        // An offset below 8 would overlap the header, and one within two bytes of the end cannot
        // hold an entry count.
        if (current < 8 || current > input.Length - 2) throw InvalidImage();
        input.Position = current;
        ushort entries = U16();
        // Each entry takes 12 bytes, followed by a 4-byte next-directory offset. For example, 10
        // entries need 124 bytes after the count.
        if (entries > 4096 || input.Position + entries * 12L + 4 > input.Length) throw InvalidImage();
        int width = 0, height = 0, orientation = 1;
        for (int i = 0; i < entries; i++)
        {
            ushort tag = U16(), type = U16();
            uint count = U32();
            long valueOffset = input.Position;
            uint raw = U32();
            // These are the TIFF ImageWidth (256), ImageLength (257) and Orientation (274) tags;
            // all other tags are skipped.
            if (tag is >= 256 and <= 257 || tag == 274)
            {
                // Only a single SHORT (3) or LONG (4) value is accepted, so it always fits inline
                // in the 4-byte value field.
                if (count != 1 || type is not (3 or 4)) throw InvalidImage();
                uint value = raw;
                // A SHORT occupies the first two bytes of the field in file byte order. It is
                // reread from there, then the position skips to the field's end.
                if (type == 3)
                {
                    input.Position = valueOffset;
                    value = U16();
                    input.Position = valueOffset + 4;
                }
                if (value > int.MaxValue) throw InvalidImage();
                // A missing width or height tag leaves 0, which CheckDimensions later rejects.
                if (tag == 256) width = (int)value;
                else if (tag == 257) height = (int)value;
                else orientation = (int)value;
            }
        }
        if (orientation is < 1 or > 8) throw InvalidImage();
        // After the loop the stream sits on the next-directory offset, which this final read takes
        // as Next.
        return new TiffPage(current, width, height, orientation, U32());
    }

    private static InvalidDataException InvalidImage() =>
        new("The image header is invalid or its format is unsupported. Re-export it as PNG, JPEG, BMP, GIF, TIFF or WebP.");
}
