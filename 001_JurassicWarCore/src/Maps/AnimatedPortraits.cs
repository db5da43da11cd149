using System.Globalization;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Animated message portraits (map format 16): a portrait hash may name a sprite sheet of 2..64
/// frames laid out side by side. One shared piece of code checks, indexes, packs and
/// scales sheets, so a map always demands exactly what the tools offered.
/// </summary>
public static class AnimatedPortraits
{
    /// <summary>The first game release whose engine animates portraits.</summary>
    public static readonly Version Native170 = new(1, 12, 170);

    /// <summary>The smallest number of sheet frames a portrait accepts.</summary>
    public const int MinimumFrames = 2;

    /// <summary>The largest number of sheet frames a portrait accepts.</summary>
    public const int MaximumFrames = 64;

    /// <summary>The smallest accepted time per frame, in milliseconds.</summary>
    public const int MinimumFrameMs = 40;

    /// <summary>The largest accepted time per frame, in milliseconds.</summary>
    public const int MaximumFrameMs = 2000;

    /// <summary>The default time per frame, in milliseconds.</summary>
    public const int DefaultFrameMs = 120;

    /// <summary>The widest accepted sheet, in pixels.</summary>
    public const int MaximumStripWidth = 4096;

    /// <summary>The largest accepted sheet, in bytes.</summary>
    public const int MaximumStripBytes = 4194304;

    /// <summary>The per-map portrait library inside the Pictures folder.</summary>
    public const string LibraryFile = "portrait-library.json";

    public sealed record LibraryEntry(
        string Sha,
        string Name,
        int Frames,
        int FrameMs,
        bool Loop,
        int Width,
        int Height)
    {
        public bool Animated => Frames >= 2;
    }

    /// <summary>The note every animated-portrait entry point shows the player.</summary>
    public static string Native170Notice =>
        $"Uses a 1.12.170 feature (map format 16, animated message portraits): players need Jurassic War {Native170} or newer.";

    public static bool IsAnimated(CustomMapFile.TriggerEvent? e) =>
        Fix169Editor.AnimatedPortraits && e is not null && e.Kind == "Message"
        && Fix166Events.IsPictureHash(e.Portrait) && e.PortraitFrames >= MinimumFrames;

    /// <summary>Width and height of a BMP header, or null when the bytes are no BMP.</summary>
    public static (int Width, int Height)? BmpSize(byte[] bytes)
        => bytes.Length >= 54 && bytes[0] == 0x42 && bytes[1] == 0x4D
            ? (BitConverter.ToInt32(bytes, 18), Fix166Events.BmpHeight172(bytes))
            : null;

    /// <summary>What is wrong with a sheet of <paramref name="frames"/> equal frames side by side,
    /// or with an ordinary BMP when there is no animation (so the one picker serves both).</summary>
    public static string? StripProblem(byte[] bytes, int frames)
    {
        // With fewer than 2 frames, the ordinary picture rules apply instead.
        if (frames < MinimumFrames)
        {
            return Fix166Events.PictureProblem(bytes);
        }

        if (frames > MaximumFrames)
        {
            return $"An animated portrait needs 2-{MaximumFrames} frames.";
        }

        // Size is checked before the header is read, so oversized files are rejected without
        // parsing.
        if (bytes.Length > MaximumStripBytes)
        {
            return $"An animated portrait strip can be at most {MaximumStripWidth} pixels wide and {MaximumStripBytes / 1048576} MiB.";
        }

        if (bytes.Length < 54 || bytes[0] != 0x42 || bytes[1] != 0x4D)
        {
            return "A picture must be a Windows BMP file.";
        }

        var width = BitConverter.ToInt32(bytes, 18);
        var height = Fix166Events.BmpHeight172(bytes);
        var bits = BitConverter.ToUInt16(bytes, 28);
        var compression = BitConverter.ToInt32(bytes, 30);
        // && binds tighter than ||, so the extra header check runs only when PictureRules is on.
        if (bits is not (24 or 32) || compression != 0
            || Fix172Editor.PictureRules && !Fix166Events.BmpHeaderOk172(bytes))
        {
            return "A picture must be an uncompressed BMP with 24 or 32 bits per pixel.";
        }

        if (width > MaximumStripWidth)
        {
            return $"An animated portrait strip can be at most {MaximumStripWidth} pixels wide and {MaximumStripBytes / 1048576} MiB.";
        }

        // frames is at least 2 here, so the modulo cannot divide by zero.
        if (width <= 0 || width % frames != 0)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "The portrait picture does not split into {0} equal frames.", frames);
        }

        var frameWidth = width / frames;
        // The 8..512 limits apply to one frame, not to the whole strip.
        if (frameWidth is < 8 or > 512 || height is < 8 or > 512)
        {
            return "Each frame of an animated portrait must be 8x8 to 512x512 pixels.";
        }

        if (Fix172Editor.PictureRules && !Fix166Events.BmpPixelsComplete172(bytes, width, height, bits))
        {
            return "The BMP pixel data is incomplete: the file is cut short or its header is wrong.";
        }

        return null;
    }

    /// <summary>The indexed frame count for a hash in this map's library; one means an ordinary picture.</summary>
    public static int IndexFrames(string? folder, string? sha)
        => string.IsNullOrEmpty(folder) ? 0 : ReadIndex(folder)
            .Where(r => r is not null && r.Sha == sha).Select(r => r.Frames).LastOrDefault();

    /// <summary>Pixel-level frame grid: every source must already be <c>frameWidth</c> x <c>frameHeight</c>.</summary>
    public static byte[] BuildStrip(IReadOnlyList<byte[]> frames, int frameWidth, int frameHeight)
    {
        var stripWidth = frameWidth * frames.Count;
        var pixels = new byte[stripWidth * frameHeight * 3];
        for (var f = 0; f < frames.Count; f++)
        {
            for (var y = 0; y < frameHeight; y++)
            {
                // Each source row is frameWidth * 3 packed bytes. Frame f lands at column f *
                // frameWidth of strip row y. Example: 3 frames 100 wide put frame 2, row 5 at byte
                // (5 * 300 + 200) * 3 = 5100.
                Buffer.BlockCopy(frames[f], y * frameWidth * 3, pixels, (y * stripWidth + f * frameWidth) * 3, frameWidth * 3);
            }
        }

        return Fix166Events.EncodeBmp24(stripWidth, frameHeight, pixels);
    }

    /// <summary>One frame's size inside the shared <c>frames</c>-wide limit, at most 512 by 512.</summary>
    public static (int Width, int Height) FitFrame(int width, int height, int frames)
    {
        // Scale never exceeds 1, so small frames are not enlarged. It is then cut to fit the 512
        // box and the 4096-pixel strip width. Example: 10 frames of 640x480 give min(1, 0.8, 0.64)
        // = 0.64, which is 409x307 per frame and a strip 4090 wide.
        var scale = Math.Min(1d, Math.Min(512d / width, 512d / height));
        scale = Math.Min(scale, MaximumStripWidth / ((double)frames * width));
        var strip = frames * (double)width * height * 3 * scale * scale;
        // Pixel bytes grow with the square of the scale, so the square root brings them back under
        // the limit. The estimate counts only 3 bytes per pixel, so 4096 bytes are held back for
        // what the encoded file adds.
        if (strip > MaximumStripBytes - 4096d)
        {
            scale *= Math.Sqrt((MaximumStripBytes - 4096d) / strip);
        }

        var frameWidth = Math.Clamp((int)Math.Floor(width * scale), 8, 512);
        var frameHeight = Math.Clamp((int)Math.Floor(height * scale), 8, 512);
        // Clamping up to 8 can push the strip past the width limit again. Narrowing one pixel at a
        // time restores it, and 64 frames of 8 pixels still fit.
        while (frameWidth * frames > MaximumStripWidth && frameWidth > 8)
        {
            frameWidth--;
        }

        return (frameWidth, frameHeight);
    }

    /// <summary>Store the frames of a finished strip and index them for this map's library.</summary>
    public static string StoreStrip(byte[] bmp, int frames, string folder, string name, int frameMs, bool loop)
    {
        var error = StripProblem(bmp, frames);
        if (error is not null)
        {
            throw new InvalidDataException(error);
        }

        var sha = Fix166Events.PictureHash(bmp);
        var directory = Path.Combine(folder, "Pictures");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, sha + ".bmp");
        // An existing file under the same hash is kept, but the library entry is still refreshed.
        if (!File.Exists(target))
        {
            JurassicWar.Core.Formats.AtomicFile.WriteAllBytes(target, bmp);
        }

        var size = BmpSize(bmp)!.Value;
        Remember(folder, new LibraryEntry(sha, name, frames, frameMs, loop, size.Width, size.Height));
        return sha;
    }

    /// <summary>The strongest whole-frame subsampling a sheet needs, and how many frames remain.</summary>
    public static (int Step, int Frames) Subsample(int frames)
    {
        // Ceiling division. Example: 150 frames give step 3 and 50 frames. Zero frames give step 1
        // and 0 frames.
        var step = (frames + MaximumFrames - 1) / MaximumFrames;
        return (Math.Max(1, step), (frames + Math.Max(1, step) - 1) / Math.Max(1, step));
    }

    /// <summary>A frame time from GIF delays in hundredths: rounded to ten milliseconds, clamped.</summary>
    public static int FrameMsFromDelays(IReadOnlyList<int> hundredths, int step = 1)
    {
        if (hundredths.Count == 0)
        {
            return DefaultFrameMs;
        }

        // A delay of 0 or 1 hundredth is read as 100 ms. The average is multiplied by step because
        // each kept frame stands in for step source frames. Example: delays 5 and 7 with step 2
        // give 60 * 2 = 120 ms.
        var ms = Math.Clamp(
            (int)Math.Round(hundredths.Average(d => d <= 1 ? 100d : d * 10d) * step / 10d) * 10,
            MinimumFrameMs,
            MaximumFrameMs);
        return ms;
    }

    /// <summary>A frame count for an unlisted sheet: square frames, side = height, width / side frames.</summary>
    public static int GuessFrames(int width, int height)
    {
        // Example: 480x96 guesses 5 square frames. A single square or a count outside 2..64 means
        // an ordinary picture.
        if (height <= 0 || width % height != 0)
        {
            return 1;
        }

        var frames = width / height;
        return frames is >= MinimumFrames and <= MaximumFrames ? frames : 1;
    }

    private static string LibraryPath(string folder) => Path.Combine(folder, "Pictures", LibraryFile);

    private static List<LibraryEntry> ReadIndex(string folder)
    {
        try
        {
            return File.Exists(LibraryPath(folder))
                ? System.Text.Json.JsonSerializer.Deserialize<List<LibraryEntry>>(File.ReadAllText(LibraryPath(folder))) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
            return [];
        }
    }

    public static void Remember(string folder, LibraryEntry entry)
    {
        try
        {
            // Any older entry for the same hash is replaced. An unreadable index reads as empty,
            // so it is rewritten with only this entry.
            var keep = ReadIndex(folder).Where(r => r is not null && r.Sha != entry.Sha).ToList();
            keep.Add(entry);
            Directory.CreateDirectory(Path.Combine(folder, "Pictures"));
            JurassicWar.Core.Formats.AtomicFile.WriteAllBytes(LibraryPath(folder), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                keep, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The portrait playing in this session is unaffected; only the next picker open forgets it.
        }
    }

    /// <summary>Every picture offer for this map: remembered strips plus guessed frames of shipped BMPs, newest first.</summary>
    public static List<LibraryEntry> Library(string? folder, CustomMapFile.Manifest? info)
    {
        var offers = new List<(LibraryEntry Entry, DateTime LastWrite)>();
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(Path.Combine(folder, "Pictures")))
        {
            return [];
        }

        // When a hash is listed twice, the last entry wins, matching the order Remember appends
        // in.
        var indexed = ReadIndex(folder).Where(r => r is not null).GroupBy(r => r.Sha)
            .ToDictionary(g => g.Key, g => g.Last());
        var counts = (info?.Triggers ?? new List<CustomMapFile.TriggerBox>())
            .Where(t => t?.Events is not null).SelectMany(t => t.Events!)
            .Where(e => e?.Kind == "Message" && Fix166Events.IsPictureHash(e.Portrait))
            .GroupBy(e => e.Portrait!).ToDictionary(g => g.Key, g => g.Max(e => e.PortraitFrames));
        foreach (var path in Directory.EnumerateFiles(Path.Combine(folder, "Pictures"), "*.bmp"))
        {
            var sha = Path.GetFileNameWithoutExtension(path);
            if (!Fix166Events.IsPictureHash(sha))
            {
                continue;
            }

            try
            {
                var bytes = File.ReadAllBytes(path);
                // Files whose name is not their content hash are skipped.
                if (Fix166Events.PictureHash(bytes) != sha || BmpSize(bytes) is not { } size)
                {
                    continue;
                }

                // Frame count comes from the library index first, then the largest count any
                // message event uses, else 1.
                var frames = indexed.TryGetValue(sha, out var known) ? known.Frames
                    : counts.TryGetValue(sha, out var latest) ? latest : 1;
                // A count that no longer fits falls back to an ordinary picture when the BMP
                // passes as one, otherwise to square frames.
                if (StripProblem(bytes, frames) is not null)
                {
                    frames = Fix166Events.PictureProblem(bytes) is null ? 1 : GuessFrames(size.Width, size.Height);
                }

                // Files that fit neither reading are not offered.
                if (StripProblem(bytes, frames) is not null)
                {
                    continue;
                }

                offers.Add((new LibraryEntry(sha, known?.Name ?? sha[..8], frames,
                    known?.FrameMs ?? DefaultFrameMs, known?.Loop ?? true,
                    size.Width, size.Height), File.GetLastWriteTimeUtc(path)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One vanished file must not empty the library.
            }
        }

        // Newest first, by file write time.
        return offers.OrderByDescending(r => r.LastWrite).Select(r => r.Entry).ToList();
    }
}
