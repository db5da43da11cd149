using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

namespace JurassicWar.Render;

/// <summary>
/// The optional high-resolution companion atlas. The pack is consulted after the native decode has already been chosen,
/// and every failure acts as absent.
/// </summary>
public sealed class HdArtPack : IDisposable
{
    public const int NativeSprites = 2839;
    public const int TerrainBase = 2855;
    public const int TerrainSets = 7;
    public const int TerrainTiles = 591;
    public const int UnderlayBase = 6992;
    public const int SharedWater = 11129;

    private const long MaximumFile = 1L << 30;
    private const int MaximumPayload = 64 << 20;

    private readonly struct Entry
    {
        public readonly int Width, Height;
        public readonly short X, Y;
        public readonly long Offset;
        public readonly int Length;
        public readonly uint Crc;

        public Entry(int width, int height, short x, short y, long offset, int length, uint crc)
        {
            Width = width;
            Height = height;
            X = x;
            Y = y;
            Offset = offset;
            Length = length;
            Crc = crc;
        }
    }

    public sealed class Art
    {
        public int Left;
        public int Top;
        public int Width;
        public int Height;
        public byte[] Rgba = Array.Empty<byte>();
        public byte[] Material = Array.Empty<byte>();
    }

    private readonly object _handleLock = new();
    private readonly Dictionary<int, Entry> _entries = new();
    private readonly long _length;
    private readonly DateTime _written;
    private Microsoft.Win32.SafeHandles.SafeFileHandle? _handle;
    private bool _disposed;
    public int HandleOpens { get; private set; }

    private Microsoft.Win32.SafeHandles.SafeFileHandle Handle()
    {
        lock (_handleLock)
        {
            // Once disposed, this throws, and Read turns that into a null result.
            ObjectDisposedException.ThrowIf(_disposed, this);
            var h = _handle;
            if (h is not null && !h.IsClosed)
            {
                return h;
            }

            HandleOpens++;
            // Write and Delete sharing lets the pack be replaced while this handle is open. Read
            // then detects the change through the length check.
            return _handle = File.OpenHandle(PathName, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess);
        }
    }

    public void Dispose()
    {
        lock (_handleLock)
        {
            _disposed = true;
            _handle?.Dispose();
            _handle = null;
        }
    }

    private HdArtPack(string path, long length, DateTime written, int density)
    {
        PathName = path;
        _length = length;
        _written = written;
        Density = density;
    }

    public string PathName { get; }

    public int Density { get; }

    public int Count => _entries.Count;

    public static string PackPath(string gameDirectory) => Path.Combine(gameDirectory, "HD", "roster.jwhd");

    // The roster: int32 density and entry count, then per entry int32 id, width, height, int16 x, y,
    // int64 offset, int32 length, uint32 native crc (little-endian); the records follow anywhere in the file.
    private const int HeaderBytes = 8;
    private const int EntryBytes = 32;

    /// <summary>Opens the folder's roster. Null with no problem when there is none (a plain install); null with the reason when it does not load.</summary>
    public static HdArtPack? TryOpen(string? gameDirectory, out string? problem)
    {
        problem = null;
        if (string.IsNullOrEmpty(gameDirectory) || !File.Exists(PackPath(gameDirectory)))
        {
            return null;
        }

        var path = PackPath(gameDirectory);
        try
        {
            using var stream = OpenShared(path);
            var length = stream.Length;
            var written = File.GetLastWriteTimeUtc(path);
            if (length > MaximumFile)
            {
                problem = "The HD art roster is larger than 1 GiB.";
                return null;
            }

            using var reader = new BinaryReader(stream);
            var density = reader.ReadInt32();
            var count = reader.ReadInt32();
            // Read divides by the density, and the index must fit in the file.
            if (density < 1 || count < 0 || HeaderBytes + (long)count * EntryBytes > length)
            {
                problem = "The HD art roster's header is damaged.";
                return null;
            }

            var pack = new HdArtPack(path, length, written, density);
            for (var i = 0; i < count; i++)
            {
                var id = reader.ReadInt32();
                var entry = new Entry(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt16(), reader.ReadInt16(),
                    reader.ReadInt64(), reader.ReadInt32(), reader.ReadUInt32());
                // Read allocates the whole record at once, so its size is bounded here.
                if (entry.Length is < 16 or > MaximumPayload || entry.Offset < 0 || entry.Offset + entry.Length > length)
                {
                    problem = $"The HD art roster's entry for art {id} lies outside the file.";
                    return null;
                }

                pack._entries.TryAdd(id, entry);
            }

            return pack;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            problem = $"The HD art roster could not be read: {error.Message}";
            return null;
        }
    }

    /// <summary>The one-stat recheck behind the loader's per-entry revalidation: path, length, and mtime.</summary>
    public bool IsCurrent()
    {
        try
        {
            var now = new FileInfo(PathName);
            // Both length and last-write time must equal the values stamped when the pack was
            // loaded.
            return now.Exists && now.Length == _length && now.LastWriteTimeUtc == _written;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool Has(int id) => _entries.ContainsKey(id);

    /// <summary>The pre-read certificate every draw site checks against its native sprite: geometry plus the native crc.</summary>
    public bool Admits(int id, int width, int height, short x, short y, ReadOnlySpan<byte> native)
        => _entries.TryGetValue(id, out var entry) && entry.Width == width && entry.Height == height
           && entry.X == x && entry.Y == y && native.Length == width * height && Crc32(native) == entry.Crc;

    /// <param name="register">Apply the roster's measured registration shift — off only for the post-placement re-read.</param>
    public Art? Read(int id, bool register = true)
    {
        if (!_entries.TryGetValue(id, out var entry))
        {
            return null;
        }

        try
        {
            var payload = new byte[entry.Length];
            var handle = Handle();
            if (RandomAccess.GetLength(handle) != _length)
            {
                // A pack rewritten under the cached handle no longer matches the stamped length; treat it as absent.
                return null;
            }
            var filled = 0;
            // A read can return fewer bytes than requested, so it loops. A zero-byte read means
            // the file ends inside the record, which counts as absent.
            while (filled < payload.Length)
            {
                var read = RandomAccess.Read(handle, payload.AsSpan(filled), entry.Offset + filled);
                if (read <= 0)
                {
                    return null;
                }

                filled += read;
            }

            // The uint-to-int cast turns stored two's-complement offsets into negative origins,
            // which the left > 0 and top > 0 rejections rely on.
            var left = (int)U32(payload, 0);
            var top = (int)U32(payload, 4);
            // Widened to long so the product and the size check are not done in int arithmetic.
            var width = (long)U32(payload, 8);
            var height = (long)U32(payload, 12);
            var samples = width * height;
            // The record is a 16-byte header followed by 4 RGBA bytes and 2 material bytes per
            // texel, so the length must be exactly 16 + 6 × width × height. The frame may start at
            // or before the native origin but must reach past the native frame scaled by Density.
            // For example, a 20×10 native sprite at density 4 needs left + width ≥ 80 and top +
            // height ≥ 40.
            if (width == 0 || height == 0 || 16 + samples * 6 != entry.Length || left > 0 || top > 0
                || left % Density != 0 || top % Density != 0 || width % Density != 0 || height % Density != 0
                || left + width < entry.Width * Density || top + height < entry.Height * Density)
            {
                return null;
            }

            // The registration gate: the record must stay within the roster's padding around the native frame.
            if (Fix164.HdRegister)
            {
                // Padding is in native pixels and is scaled to pack pixels here. With padding 32
                // at density 4, the frame may extend 128 pack pixels beyond the native frame on
                // each side.
                var padding = (long)RosterPadding(id, entry.Width, entry.Height, entry.Crc) * Density;
                if (left < -padding || top < -padding || left + width > (long)entry.Width * Density + padding
                    || top + height > (long)entry.Height * Density + padding)
                {
                    return null;
                }
            }

            var art = new Art
            {
                Left = left,
                Top = top,
                Width = (int)width,
                Height = (int)height,
                Rgba = new byte[samples * 4],
                Material = new byte[samples * 2],
            };
            Buffer.BlockCopy(payload, 16, art.Rgba, 0, art.Rgba.Length);
            Buffer.BlockCopy(payload, 16 + art.Rgba.Length, art.Material, 0, art.Material.Length);
            // The art contract: transparent texels own no material, material-free texels carry no level, and with the
            // registration flag on at least one texel must be visible.
            var visible = !Fix164.HdRegister;
            // When the flag is off, visible starts true, so a fully transparent record is
            // accepted.
            for (var i = 0; i < samples; i++)
            {
                // Material byte 0 is the mask and byte 1 is the level.
                if ((art.Rgba[i * 4 + 3] == 0 && art.Material[i * 2] != 0) || (art.Material[i * 2] == 0 && art.Material[i * 2 + 1] != 0))
                {
                    return null;
                }

                visible |= art.Rgba[i * 4 + 3] != 0;
            }

            if (!visible)
            {
                return null;
            }

            // Registration: the per-record measured shift is applied here once; the post-placement re-read skips it because
            // its `left` is already the placed draw origin. The flag is sampled per read.
            if (register && Fix164.HdRegister && Density == 4 && Register(id, entry.Crc, left, top, (int)width, (int)height) is (var dx, var dy))
            {
                art.Left += dx;
                art.Top += dy;
            }

            return art;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>Per-record content padding: 128 for the native sprite range and the listed single-pixel blank records, 32 otherwise.</summary>
    internal static int RosterPadding(int id, int w, int h, uint crc)
    {
        // This covers the 16 ids from NativeSprites up to just below TerrainBase.
        if (id is >= NativeSprites and <= 2854)
        {
            return 128;
        }

        var pale = w == 1 && h == 1 && crc == 0xd202ef8du && (id is (>= 2353 and <= 2356) or (>= 2365 and <= 2368)
            or (>= 2045 and <= 2084) or (>= 1925 and <= 1964));
        return pale ? 128 : 32;
    }

    // The roster's measured registration table, indexed by id (first row wins) and built on first use.
    private static Dictionary<int, HdArtRegister.Row>? s_register;

    /// <param name="left">Record left in pack pixels; `top`, `width` and `height` likewise: the frame exactly as stored.</param>
    internal static (int Dx, int Dy)? Register(int id, uint crc, int left, int top, int width, int height)
    {
        // The group + first-wins index is built once, not per call.
        s_register ??= HdArtRegister.Rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        // The crc and the stored frame must both match exactly, so a record whose content or
        // geometry changed is never shifted.
        return s_register.TryGetValue(id, out var row) && row.Crc == crc && row.Left == left && row.Top == top
            && row.Width == width && row.Height == height && (row.Dx != 0 || row.Dy != 0)
            ? (row.Dx, row.Dy) : null;
    }

    private static FileStream OpenShared(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            4096, FileOptions.RandomAccess);

    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (var n = 0u; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                // 0u - (c & 1) is all ones when the low bit is set and zero otherwise, so the
                // polynomial is XORed in only for odd values, without a branch.
                c = (c >> 1) ^ (unchecked(0u - (c & 1u)) & 0xedb88320u);
            }

            t[n] = c;
        }

        return t;
    }

    /// <summary>The reflected CRC-32 every pack record is stamped and revalidated against (ISO 3309 / zlib).</summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc = (crc >> 8) ^ CrcTable[(int)((crc ^ b) & 0xff)];
        }

        // Starting from all ones and inverting at the end makes empty input return 0.
        return ~crc;
    }

    /// <summary>id → (native crc, 256-base multiplier), loaded once from <see cref="HdDiffuseGains"/>.</summary>
    private static readonly Dictionary<int, (uint Crc, int Gain)> Gains = BuildGains();

    private static Dictionary<int, (uint, int)> BuildGains()
    {
        var map = new Dictionary<int, (uint, int)>();
        foreach (var (id, crc, gain) in HdDiffuseGains.Table)
        {
            map[id] = (crc, gain);
        }

        return map;
    }

    /// <summary>The draw-time diffuse correction: the pack's unlit inline textures get the 256-base gains above, bounded per pixel by a luminance gate — full up to level 176, zero at 220 and over, material texels untouched.</summary>
    public static void ApplyDiffuse(int id, uint nativeCrc, Art art)
    {
        // Only gains below 256 darken. Records with no entry, a different native crc, or a gain of
        // 256 or more are left unchanged.
        if (!Gains.TryGetValue(id, out var g) || g.Crc != nativeCrc || g.Gain >= 256)
        {
            return;
        }

        var samples = art.Width * art.Height;
        for (var i = 0; i < samples; i++)
        {
            var at = i * 4;
            if (art.Rgba[at + 3] == 0 || art.Material[i * 2] != 0)
            {
                continue;
            }

            int r = art.Rgba[at], gb = art.Rgba[at + 1], b = art.Rgba[at + 2];
            // The weights sum to 256, so white stays at 255.
            var lu = (54 * r + 183 * gb + 19 * b + 128) / 256;
            // Weight falls linearly across 176–220. For example, luma 198 gives (220 − 198) × 256
            // / 44 = 128, half strength.
            var w = lu <= 176 ? 256 : lu >= 220 ? 0 : (220 - lu) * 256 / 44;
            if (r >= 248 || gb >= 248 || b >= 248)
            {
                w = 0; // Clipped highlight spans carry no shading information.
            }

            if (w == 0)
            {
                continue;
            }

            // This interpolates between no change and the full gain. With gain 192: w 256 gives
            // factor 192, and w 128 gives 256 − (64 × 128 + 128) / 256 = 224.
            var factor = 256 - ((256 - g.Gain) * w + 128) / 256;
            art.Rgba[at] = (byte)((r * factor + 128) / 256);
            art.Rgba[at + 1] = (byte)((gb * factor + 128) / 256);
            art.Rgba[at + 2] = (byte)((b * factor + 128) / 256);
        }
    }

    /// <summary>
    /// A different weighting from ApplyDiffuse's; these weights also sum to 256.
    /// </summary>
    private static int Luma(int r, int g, int b) => (r * 77 + g * 150 + b * 29 + 128) >> 8;

    private static int Percentile(int[] hist, int total, int permille)
    {
        // Ceiling of total × permille / 1000, computed in long. With total 1000 and permille 200,
        // the target is 200 samples.
        var target = (int)(((long)total * permille + 999) / 1000);
        var acc = 0;
        for (var v = 0; v < 256; v++)
        {
            acc += hist[v];
            if (acc >= target)
            {
                return v;
            }
        }

        return 255;
    }

    /// <summary>Matches the art's luma spread to the native sprite's palette colours; false when too few samples or already close.</summary>
    public static bool ToneMatch(byte[] rgba, byte[]? material, int samples, ReadOnlySpan<byte> native,
        PwarPalette palette, bool skipZero)
    {
        var nHist = new int[256];
        var wHist = new int[256];
        long nSum = 0, wSum = 0;
        var nTotal = 0;
        var wTotal = 0;
        foreach (var b in native)
        {
            if (skipZero && b == 0)
            {
                continue;
            }

            Rgba32 c = palette.Colors[b];
            // Each native palette channel has its low two bits cleared before luma is taken.
            var v = Luma(c.R & 0xFC, c.G & 0xFC, c.B & 0xFC);
            nHist[v]++;
            nSum += v;
            nTotal++;
        }

        for (var i = 0; i < samples; i++)
        {
            var at = i * 4;
            // Only opaque, material-free texels feed the histogram.
            if (rgba[at + 3] != 255 || (material is not null && material[i * 2] != 0))
            {
                continue;
            }

            var v = Luma(rgba[at], rgba[at + 1], rgba[at + 2]);
            wHist[v]++;
            wSum += v;
            wTotal++;
        }

        // Too few native or art samples make the statistics unreliable, so nothing is changed.
        if (nTotal < 48 || wTotal < 192)
        {
            return false;
        }

        var nMean = (float)nSum / nTotal;
        var wMean = (float)wSum / wTotal;
        // 200 permille is the 20th percentile, the low end of the band.
        var nP75 = Percentile(nHist, nTotal, 200);
        var wP75 = Percentile(wHist, wTotal, 200);
        // Art already within 2 of the native mean and 3 of the percentile is left untouched.
        if (Math.Abs(wMean - nMean) < 2f && Math.Abs(wP75 - nP75) < 3)
        {
            return false;
        }

        // Map the art's low-percentile-to-mean band onto the native one; without a usable band, fall back to a plain mean ratio.
        var robust = wMean - wP75 >= 4f && nMean - nP75 >= 1f ? (nMean - nP75) / (wMean - wP75) : -1f;
        float anchor, pivot;
        if (robust < 0f)
        {
            robust = wMean > 1f ? nMean / wMean : 1f;
            anchor = 0f;
            pivot = 0f;
        }
        else
        {
            // The band ratio is bounded to 0.6–1.4, so a narrow native band cannot flatten or blow
            // out the art.
            robust = Math.Clamp(robust, 0.6f, 1.4f);
            anchor = nP75;
            pivot = wP75;
        }

        for (var i = 0; i < samples; i++)
        {
            var at = i * 4;
            // The histogram used only fully opaque texels, but every visible material-free texel
            // is rescaled here.
            if (rgba[at + 3] == 0 || (material is not null && material[i * 2] != 0))
            {
                continue;
            }

            float r = rgba[at], gb = rgba[at + 1], b = rgba[at + 2];
            float lum = Luma(rgba[at], rgba[at + 1], rgba[at + 2]);
            // Black texels are skipped because the factor divides by luma.
            if (lum < 1f)
            {
                continue;
            }

            // This maps the art's pivot luma onto the native anchor. For example, with pivot 60,
            // anchor 50, ratio 1.0 and luma 100, the factor is 0.9. In the fallback, anchor and
            // pivot are 0, so the factor is the constant ratio.
            var factor = Math.Clamp((anchor + robust * (lum - pivot)) / lum, 0.45f, 1.15f);
            rgba[at] = (byte)Math.Min(255f, r * factor + 0.5f);
            rgba[at + 1] = (byte)Math.Min(255f, gb * factor + 0.5f);
            rgba[at + 2] = (byte)Math.Min(255f, b * factor + 0.5f);
        }

        return true;
    }

    /// <summary>The draw-time team remap: each material-owned texel's luma is blended toward the player's colour ramp by its mask weight.</summary>
    public static void ApplyTeam(Art art, ReadOnlySpan<uint> ramp)
    {
        var samples = art.Width * art.Height;
        for (var i = 0; i < samples; i++)
        {
            var mask = art.Material[i * 2];
            var at = i * 4;
            if (mask == 0 || art.Rgba[at + 3] == 0)
            {
                continue;
            }

            // The texel's level picks a segment of the ramp and interpolates linearly between its two entries.
            var f = art.Material[i * 2 + 1] * 3;
            var o = f / 255;
            var frac = f % 255;
            var a = ramp[Math.Min(o, 3)];
            var b = ramp[o < 3 ? o + 1 : 3];
            var lu = (54 * art.Rgba[at] + 183 * art.Rgba[at + 1] + 19 * art.Rgba[at + 2] + 128) / 256;
            for (var c = 0; c < 3; c++)
            {
                // Ramp entries hold red in bits 16–23, green in 8–15 and blue in 0–7, matching the
                // RGBA order of c.
                var sh = (2 - c) * 8;
                var tgt = (int)((((a >> sh) & 255) * (255 - frac) + ((b >> sh) & 255) * frac + 127) / 255);
                // Mask 255 gives the pure ramp colour, and lower masks blend toward the texel's
                // grey luma.
                art.Rgba[at + c] = (byte)((lu * (255 - mask) + tgt * mask + 127) / 255);
            }
        }
    }

    /// <summary>Straight RGBA → premultiplied BGRA, the engine's texture format.</summary>
    public static SkiaSharp.SKImage ToImage(byte[] rgba, int width, int height)
    {
        var premul = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            var at = i * 4;
            int a = rgba[at + 3];
            // Red and blue swap places here to produce BGRA while premultiplying.
            premul[at] = (byte)((rgba[at + 2] * a + 127) / 255);
            premul[at + 1] = (byte)((rgba[at + 1] * a + 127) / 255);
            premul[at + 2] = (byte)((rgba[at] * a + 127) / 255);
            premul[at + 3] = (byte)a;
        }

        using var data = SkiaSharp.SKData.CreateCopy(premul);
        return SkiaSharp.SKImage.FromPixels(
            new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul),
            data, width * 4);
    }
}
