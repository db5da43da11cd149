/*
 * Decodes Aseprite animations into a Document of composited RGBA frames and named frame-range
 * tags. It reads either the native binary file or a sheet image with its JSON export. The binary
 * path walks the header, then each frame's chunks, collecting layers, cels, palette entries and
 * tags. It then works out layer visibility from group nesting and alpha-blends each frame's
 * visible cels onto a transparent canvas. The JSON path cuts each frame's rectangle out of a sheet
 * image the caller decodes, and places it at its trim offset. When Guards is set, both public
 * readers apply extra limits and rethrow parse failures as InvalidDataException.
 */
namespace JurassicWar.Core.Graphics;

using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using JurassicWar.Core.Maps;

/// <summary>
/// Reads Aseprite animations: the native file, and the sheet-and-JSON pair the editor's
/// exporter writes. Both become one thing — tagged frames the viewer plays by typing a tag.
/// </summary>
public static class AsepriteFile
{
    /// <summary>
    /// Largest width or height accepted for the canvas, for a cel and for a JSON frame's output
    /// size; at 4096 x 4096 x 4 bytes a buffer size still fits in an int.
    /// </summary>
    public const int MaximumSide = 4096;
    /// <summary>
    /// Upper bound on the frame count in either format, checked before any frame buffer is
    /// allocated.
    /// </summary>
    public const int MaximumFrames = 1600;
    /// <summary>
    /// Pixel budget: it caps width x height x frames in the binary header and, when Guards is set,
    /// the summed cel or frame areas; ReadSheetJson also uses it as the JSON file's byte limit.
    /// </summary>
    private const long MaximumPixels = 64L * 1024 * 1024;

    /// <summary>
    /// Loads an animation however it was exported. A .json on the viewer boundary is the
    /// Aseprite sheet shape (meta and frames), and its image is resolved through the caller.
    /// </summary>
    public static Document Read(string path, Func<string, (byte[] Rgba, int Width, int Height)>? readImage = null)
        => Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)
            ? ReadSheetJson(path, readImage ?? throw new ArgumentNullException(nameof(readImage)))
            : ReadBinary(File.ReadAllBytes(path));

    /// <summary>
    /// A property, so every check reads Fix167Data.Guards at the moment it runs rather than once
    /// per call.
    /// </summary>
    private static bool Guards => Fix167Data.Guards;

    /// <summary>
    /// Decodes native Aseprite bytes into frames that all share the canvas width and height from
    /// the header.
    /// </summary>
    public static Document ReadBinary(byte[] data)
    {
        // Without Guards, any exception from decoding reaches the caller unchanged.
        if (!Guards)
        {
            return ReadBinaryCore(data);
        }

        // Common decoding failures, such as a span slice past the array's end (an
        // ArgumentException), become one InvalidDataException with the original kept as the inner
        // exception.
        try
        {
            return ReadBinaryCore(data);
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException
            or OverflowException or InvalidOperationException or NotSupportedException)
        {
            throw new InvalidDataException("This Aseprite file cannot be read: damaged data.", exception);
        }
    }

    private static Document ReadBinaryCore(byte[] data)
    {
        // Builds the uniform error for every format check below.
        InvalidDataException Bad(string why) => new("This Aseprite file cannot be read: " + why + ".");
        // Running total of decoded cel areas, checked only when Guards is set.
        long totalPixels = 0;
        // 128-byte header, then frames of (DWORD size, WORD magic 0xF1FA, WORD chunk count, WORD duration, ...).
        if (data.Length < 128 || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)) != 0xA5E0)
        {
            // The check above needs at least the 128-byte header and the format's magic word at
            // byte 4.
            throw Bad("not an Aseprite file");
        }

        // Header fields are little-endian words at fixed offsets: frame count at 6, width at 8,
        // height at 10 and bits per pixel at 12.
        int frames = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6));
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10));
        int depth = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(12));
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(14));
        // Palette index that counts as transparent, used only at depth 8.
        int transparent = data[28];
        if (width < 1 || width > MaximumSide || height < 1 || height > MaximumSide
            || frames < 1 || frames > MaximumFrames || depth is not (8 or 16 or 32)
            || (long)width * height * frames > MaximumPixels)
        {
            // Example: 512 x 512 with 300 frames is 78,643,200 pixels, over the 67,108,864 budget,
            // so the file is rejected here.
            throw Bad("unsupported size, frame count or colour depth");
        }

        // Bytes per stored cel pixel: 1 (indexed), 2 (grey plus alpha) or 4 (RGBA).
        int bpp = depth / 8;
        // Bit 0 of the header flags says layer opacity values are stored; without it every layer
        // counts as fully opaque.
        bool hasOpacity = (flags & 1) != 0;
        // Entries hold R in the low byte and alpha in the high byte; an entry never written stays
        // 0, which is fully transparent.
        uint[] palette = new uint[256];
        // One entry per layer chunk, in file order, so a cel's layer number indexes this list.
        var layerOpacity = new List<(bool Visible, int Type, int Child, int Opacity, bool Background)>();
        // Cels are kept per frame, so a linked cel can copy from an earlier frame's list.
        var cels = new List<(int Layer, int X, int Y, int Opacity, int W, int H, byte[] Rgba, int Link)>[frames];
        var durations = new int[frames];
        var tags = new List<Tag>();
        // Frames start right after the header; each one's first DWORD gives its total size.
        int offset = 128;
        for (int index = 0; index < frames; index++)
        {
            if (offset + 16 > data.Length)
            {
                // A frame header is 16 bytes.
                throw Bad("truncated frame");
            }

            // A frame is rejected if its magic word is wrong or its size is smaller than its
            // header or runs past the data.
            int frameBytes = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
            // With Guards on, the end is computed in long, so a huge frame size cannot wrap past
            // int.MaxValue.
            if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 4)) != 0xF1FA || frameBytes < 16
                || (Guards ? (long)offset + frameBytes > data.Length : offset + frameBytes > data.Length))
            {
                throw Bad("damaged frame header");
            }

            // The 16-bit chunk count at offset 6 is replaced below by the 32-bit count at offset
            // 12 when that one is non-zero.
            int chunks = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 6));
            // Per-frame duration in milliseconds, passed to the Frame unchanged.
            durations[index] = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 8));
            int wide = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 12));
            if (wide != 0)
            {
                chunks = wide;
            }

            cels[index] = [];
            int cursor = offset + 16;
            int end = offset + frameBytes;
            // The loop stops at the stated chunk count or when fewer than 6 bytes (size plus type)
            // remain in the frame, whichever comes first.
            for (int chunk = 0; chunk < chunks && cursor + 6 <= end; chunk++)
            {
                int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(cursor));
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(cursor + 4));
                // Each chunk must at least hold its own 6-byte header and end inside its frame.
                if (size < 6 || (Guards ? (long)cursor + size > end : cursor + size > end))
                {
                    throw Bad("damaged chunk");
                }

                // Payload excludes the 6-byte chunk header, so offsets below count from the
                // chunk's data.
                Span<byte> payload = data.AsSpan(cursor + 6, size - 6);
                switch (type)
                {
                    // Layer entry: flag bit 0 is visibility, flag bit 3 marks a background layer,
                    // then come the layer type and child level; opacity is byte 12 when the header
                    // allows it.
                    case 0x2004:
                        if (payload.Length >= 16)
                        {
                            layerOpacity.Add((
                                (BinaryPrimitives.ReadUInt16LittleEndian(payload) & 1) != 0,
                                BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]),
                                BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]),
                                hasOpacity ? payload[12] : 255,
                                (BinaryPrimitives.ReadUInt16LittleEndian(payload) & 8) != 0));
                        }

                        break;
                    // Cel: layer index, signed X/Y position, opacity, cel type and a signed value
                    // kept as Link, all from the first 11 bytes.
                    case 0x2005:
                        if (payload.Length >= 16)
                        {
                            int layer = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                            int x = BinaryPrimitives.ReadInt16LittleEndian(payload[2..]);
                            int y = BinaryPrimitives.ReadInt16LittleEndian(payload[4..]);
                            int opacity = payload[6];
                            int kind = BinaryPrimitives.ReadUInt16LittleEndian(payload[7..]);
                            int link = BinaryPrimitives.ReadInt16LittleEndian(payload[9..]);
                            // Cel type 1 copies this layer's cels from an earlier frame with the
                            // new position and opacity; a source frame that is not earlier adds
                            // nothing.
                            if (kind == 1 && payload.Length >= 18)
                            {
                                int from = BinaryPrimitives.ReadUInt16LittleEndian(payload[16..]);
                                if (from < index)
                                {
                                    foreach (var source in cels[from].Where(l => l.Layer == layer))
                                    {
                                        cels[index].Add(source with { X = x, Y = y, Opacity = opacity });
                                    }
                                }

                                break;
                            }

                            // Cel types 0 and 2 carry a width and height at bytes 16 and 18, then
                            // pixel data from byte 20; type 0 is raw and type 2 is
                            // zlib-compressed.
                            if ((kind == 0 || kind == 2) && payload.Length >= 20)
                            {
                                int w = BinaryPrimitives.ReadUInt16LittleEndian(payload[16..]);
                                int h = BinaryPrimitives.ReadUInt16LittleEndian(payload[18..]);
                                if (w > MaximumSide || h > MaximumSide)
                                {
                                    throw Bad("cel too large");
                                }

                                if (Guards)
                                {
                                    // Example: eight 4096 x 4096 cels sum to 134,217,728 pixels,
                                    // so the file fails on the fifth.
                                    totalPixels += (long)w * h; // capped at 4096x4096 above.
                                    if (totalPixels > MaximumPixels)
                                    {
                                        throw Bad("its layers hold more pixels than World Studio reads (64 million)");
                                    }
                                }

                                // At most 4096 x 4096 x 4 = 67,108,864 bytes, which fits in an
                                // int.
                                int pixels = w * h * bpp;
                                byte[] decoded;
                                if (kind == 0)
                                {
                                    if (payload.Length < 20 + pixels)
                                    {
                                        throw Bad("truncated cel");
                                    }

                                    decoded = payload.Slice(20, pixels).ToArray();
                                }
                                else
                                {
                                    decoded = new byte[pixels];
                                    using var inflater = new ZLibStream(new MemoryStream(payload[20..].ToArray()), CompressionMode.Decompress);
                                    // Read can return fewer bytes than asked, so it loops until
                                    // the cel is full; a zero read first means the stream ended
                                    // early.
                                    for (int filled = 0; filled < pixels;)
                                    {
                                        int read = inflater.Read(decoded, filled, pixels - filled);
                                        if (read == 0)
                                        {
                                            throw Bad("truncated compressed cel");
                                        }

                                        filled += read;
                                    }
                                }

                                cels[index].Add((layer, x, y, opacity, w, h, decoded, link));
                            }
                        }

                        break;
                    // Palette chunk: a first and last index at bytes 4 and 8, then 6-byte entries
                    // (flags plus R, G, B, A) from byte 20.
                    case 0x2019:
                        if (payload.Length >= 20)
                        {
                            int first = BinaryPrimitives.ReadInt32LittleEndian(payload[4..]);
                            int last = BinaryPrimitives.ReadInt32LittleEndian(payload[8..]);
                            int cursorEntry = 20;
                            for (int entry = first; entry <= last && cursorEntry + 6 <= payload.Length; entry++)
                            {
                                ushort entryFlags = BinaryPrimitives.ReadUInt16LittleEndian(payload[cursorEntry..]);
                                // Indices outside 0..255 are stepped over without writing, so the
                                // cursor still stays in step with the entries.
                                if (entry >= 0 && entry < 256)
                                {
                                    palette[entry] = payload[cursorEntry + 2] | (uint)payload[cursorEntry + 3] << 8
                                        | (uint)payload[cursorEntry + 4] << 16 | (uint)payload[cursorEntry + 5] << 24;
                                }

                                cursorEntry += 6;
                                // Flag bit 0 marks an entry followed by a length-prefixed name,
                                // which is skipped.
                                if ((entryFlags & 1) != 0 && cursorEntry + 2 <= payload.Length)
                                {
                                    cursorEntry += 2 + BinaryPrimitives.ReadUInt16LittleEndian(payload[cursorEntry..]);
                                }
                            }
                        }

                        break;
                    // Palette packets: each adds a skip count to the running index, then gives up
                    // to 256 colours (a count byte of 0 means 256) as 3-byte RGB made fully
                    // opaque.
                    case 0x0004:
                        if (payload.Length >= 2)
                        {
                            int packets = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                            int taken = 2;
                            int index8 = 0;
                            for (int packet = 0; packet < packets && taken + 2 <= payload.Length; packet++)
                            {
                                index8 += payload[taken];
                                int count = payload[taken + 1] == 0 ? 256 : payload[taken + 1];
                                taken += 2;
                                for (int entry = 0; entry < count && taken + 3 <= payload.Length; entry += 1, index8++, taken += 3)
                                {
                                    // Only entries still 0 are filled, so a colour already read
                                    // from the 6-byte-entry palette chunk is kept.
                                    if (index8 < 256 && palette[index8] == 0)
                                    {
                                        palette[index8] = payload[taken] | (uint)payload[taken + 1] << 8 | (uint)payload[taken + 2] << 16 | 0xFF000000;
                                    }
                                }
                            }
                        }

                        break;
                    // Tag chunk: the entry count, then entries from byte 10; each gives From and
                    // To words, 17 fixed bytes, then a length-prefixed UTF-8 name.
                    case 0x2018:
                        if (payload.Length >= 10)
                        {
                            int entries = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                            int taken = 10;
                            for (int entry = 0; entry < entries && taken + 19 <= payload.Length; entry++)
                            {
                                int from = BinaryPrimitives.ReadUInt16LittleEndian(payload[taken..]);
                                int to = BinaryPrimitives.ReadUInt16LittleEndian(payload[(taken + 2)..]);
                                taken += 17;
                                int length = BinaryPrimitives.ReadUInt16LittleEndian(payload[taken..]);
                                taken += 2;
                                // A name that overruns the payload ends tag reading for this
                                // chunk, and the earlier tags are kept.
                                if (taken + length > payload.Length)
                                {
                                    break;
                                }

                                tags.Add(new(Encoding.UTF8.GetString(payload.Slice(taken, length)), from, to));
                                taken += length;
                            }
                        }

                        break;
                }

                // The declared size is used to move on, so unknown chunk types and unread tail
                // bytes are skipped.
                cursor += size;
            }

            offset += frameBytes;
        }

        // A group layer excludes its own cels, and a hidden group hides every layer beneath it.
        bool[] visibleLayer = new bool[layerOpacity.Count];
        // Holds one visibility flag per open group, indexed by child level.
        var subtreeStack = new List<bool>();
        for (int layer = 0; layer < layerOpacity.Count; layer++)
        {
            var entry = layerOpacity[layer];
            // Leaving deeper groups: a layer at level 0 clears the stack, so the groups before it
            // no longer affect it.
            while (subtreeStack.Count > entry.Child)
            {
                subtreeStack.RemoveAt(subtreeStack.Count - 1);
            }

            // Example: a hidden group at level 0 pushes false; a layer at level 1 then finds a
            // false ancestor and is hidden even if its own flag is set.
            bool ancestors = subtreeStack.All(v => v);
            visibleLayer[layer] = ancestors && entry.Visible && entry.Type != 1;
            if (entry.Type == 1)
            {
                // Missing levels between the stack top and this group are filled as visible.
                while (subtreeStack.Count < entry.Child)
                {
                    subtreeStack.Add(true);
                }

                subtreeStack.Add(entry.Visible);
            }
        }

        // Compositing runs after every chunk is read, so layer and palette data from any frame
        // apply to all cels.
        var result = new List<Frame>();
        for (int index = 0; index < frames; index++)
        {
            // Each frame begins fully transparent at the canvas size.
            byte[] rgba = new byte[width * height * 4];
            // Cels are drawn in ascending Layer + Link, then Link, so the ones later in this order
            // land on top.
            foreach (var cel in cels[index].OrderBy(c => c.Layer + c.Link).ThenBy(c => c.Link))
            {
                // Cels naming a layer with no layer chunk, hidden layers and group layers are
                // skipped.
                if (cel.Layer >= layerOpacity.Count || !visibleLayer[cel.Layer])
                {
                    continue;
                }

                // Example: cel opacity 128 on a layer of opacity 255 gives 128 * 255 / 255 = 128.
                int layerB = cel.Opacity * layerOpacity[cel.Layer].Opacity / 255;
                for (int py = 0; py < cel.H; py++)
                {
                    for (int px = 0; px < cel.W; px++)
                    {
                        int dx = cel.X + px;
                        int dy = cel.Y + py;
                        // Parts of a cel outside the canvas are clipped pixel by pixel.
                        if (dx < 0 || dy < 0 || dx >= width || dy >= height)
                        {
                            continue;
                        }

                        int source = (py * cel.W + px) * bpp;
                        // At depth 16 the first byte is copied into R, G and B and the second is
                        // used as alpha. At depth 8 the palette is looked up, and the transparent
                        // index gives 0 except on background layers.
                        uint colour = depth switch
                        {
                            16 => cel.Rgba[source] | (uint)cel.Rgba[source] << 8 | (uint)cel.Rgba[source] << 16 | (uint)cel.Rgba[source + 1] << 24,
                            32 => cel.Rgba[source] | (uint)cel.Rgba[source + 1] << 8 | (uint)cel.Rgba[source + 2] << 16 | (uint)cel.Rgba[source + 3] << 24,
                            _ => cel.Rgba[source] == transparent && !layerOpacity[cel.Layer].Background ? 0 : palette[cel.Rgba[source]],
                        };
                        // Pixel alpha is scaled by the combined opacity; fully transparent results
                        // leave the canvas untouched.
                        int alpha = (int)(colour >> 24) * layerB / 255;
                        if (alpha == 0)
                        {
                            continue;
                        }

                        int at = (dy * width + dx) * 4;
                        int under = rgba[at + 3];
                        // Source-over blending: alpha 128 over an opaque pixel gives 128 + 255 *
                        // 127 / 255 = 255, and each channel becomes (c * 128 + under * 127) / 255.
                        // Over an empty pixel the result equals the source, and outAlpha is never
                        // 0 here because alpha is.
                        int outAlpha = alpha + under * (255 - alpha) / 255;
                        for (int channel = 0; channel < 3; channel++)
                        {
                            rgba[at + channel] = (byte)(((colour >> (channel * 8) & 0xFF) * alpha
                                + rgba[at + channel] * under * (255 - alpha) / 255) / outAlpha);
                        }

                        rgba[at + 3] = (byte)outAlpha;
                    }
                }
            }

            result.Add(new Frame(rgba, width, height, durations[index]));
        }

        // The document takes the header canvas size; tags with From after To or with To past the
        // last frame are dropped.
        return new(width, height, result, tags.Where(t => t.From <= t.To && t.To < frames).ToList());
    }

    /// <summary>
    /// Reads the Aseprite exporter's output pair: a sheet PNG and a JSON naming each frame's
    /// rectangle inside it, plus the animation tags. A duration lives per frame in that shape.
    /// </summary>
    public static Document ReadSheetJson(string path, Func<string, (byte[] Rgba, int Width, int Height)> readImage)
    {
        // Without Guards there is no file-size check, and exceptions are not translated.
        if (!Guards)
        {
            return ReadSheetJsonCore(path, readImage);
        }

        try
        {
            // The 64 MiB pixel budget doubles here as a byte limit on the JSON text, checked
            // before it is read.
            if (new FileInfo(path).Length > MaximumPixels)
            {
                throw new InvalidDataException("This Aseprite sheet JSON cannot be read: the file is larger than 64 MiB.");
            }

            return ReadSheetJsonCore(path, readImage);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new InvalidDataException("This Aseprite sheet JSON cannot be read: it is not valid JSON.", exception);
        }
        catch (Exception exception) when (exception is KeyNotFoundException or FormatException or InvalidOperationException
            or OverflowException or IndexOutOfRangeException)
        {
            // A frame entry lacking a rectangle member, or one carrying a value that is not a whole number.
            throw new InvalidDataException("This Aseprite sheet JSON cannot be read: a frame entry is incomplete or has a value that is not a whole number.", exception);
        }
    }

    /// <summary>
    /// Requires frames and meta.image; each frame entry needs a frame rectangle with integer x, y,
    /// w and h.
    /// </summary>
    private static Document ReadSheetJsonCore(string path, Func<string, (byte[] Rgba, int Width, int Height)> readImage)
    {
        InvalidDataException Bad(string why) => new("This Aseprite sheet JSON cannot be read: " + why + ".");
        long totalPixels = 0;
        // The JsonDocument is disposed on return; every value is copied out before that.
        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path));
        var root = json.RootElement;
        if (!root.TryGetProperty("frames", out var framesNode) || !root.TryGetProperty("meta", out var meta)
            || !meta.TryGetProperty("image", out var imageName))
        {
            throw Bad("frames or meta.image missing");
        }

        // The exporter's image path is relative to the JSON and stays within its folder.
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Example: with the JSON in /a/b, an image of "../c.png" resolves to /a/c.png, which lacks
        // the /a/b/ prefix and is rejected. The trailing separator stops /a/bc from passing as
        // inside /a/b.
        string image = Path.GetFullPath(Path.Combine(directory, imageName.GetString() ?? ""));
        string directoryPrefix = Path.EndsInDirectorySeparator(directory) ? directory : directory + Path.DirectorySeparatorChar;
        if (!image.StartsWith(directoryPrefix, StringComparison.Ordinal))
        {
            throw Bad("meta.image lies outside the JSON's folder");
        }
        // The caller's decoder must return RGBA rows of sheetWidth * 4 bytes, since copying
        // indexes the sheet that way.
        var (rgba, sheetWidth, sheetHeight) = readImage(image);
        // The exporter writes frames either as an array or as an object keyed by name; both become
        // one ordered list.
        var entries = framesNode.ValueKind == System.Text.Json.JsonValueKind.Array
            ? framesNode.EnumerateArray().ToList()
            : framesNode.EnumerateObject().Select(p => p.Value).ToList(); // hash form, in written order
        // Zero frames and more than MaximumFrames are both rejected with this message.
        if (entries.Count is < 1 or > MaximumFrames)
        {
            throw Bad("no frames");
        }

        var frames = new List<Frame>();
        int maxWidth = 0;
        int maxHeight = 0;
        foreach (var entry in entries)
        {
            var rect = entry.GetProperty("frame");
            int x = rect.GetProperty("x").GetInt32();
            int y = rect.GetProperty("y").GetInt32();
            int w = rect.GetProperty("w").GetInt32();
            int h = rect.GetProperty("h").GetInt32();
            if (entry.TryGetProperty("rotated", out var rotated) && rotated.ValueKind == System.Text.Json.JsonValueKind.True)
            {
                throw Bad("rotated frames are not supported (export without rotation)");
            }

            // Trimmed frames keep their sprite-source origin. Absent keys mean untrimmed.
            int sourceX = 0;
            int sourceY = 0;
            // The output frame defaults to the rectangle's own size; sourceSize replaces it when
            // present.
            int width = w;
            int height = h;
            if (entry.TryGetProperty("sourceSize", out var sourceSize))
            {
                width = sourceSize.GetProperty("w").GetInt32();
                height = sourceSize.GetProperty("h").GetInt32();
            }

            if (entry.TryGetProperty("spriteSourceSize", out var spriteSource))
            {
                sourceX = spriteSource.GetProperty("x").GetInt32();
                sourceY = spriteSource.GetProperty("y").GetInt32();
            }

            // Output size must lie in 1..4096, and the rectangle must start at a non-negative
            // point and end inside the sheet.
            if (width is < 1 or > MaximumSide || height is < 1 or > MaximumSide || x < 0 || y < 0
                || (Guards
                    ? w < 0 || h < 0 || (long)x + w > sheetWidth || (long)y + h > sheetHeight
                    : x + w > sheetWidth || y + h > sheetHeight))
            {
                throw Bad("a frame lies outside the sheet");
            }

            if (Guards)
            {
                // Example: 1,600 frames of 256 x 256 sum to 104,857,600 pixels, so loading stops
                // partway.
                totalPixels += (long)width * height; // capped at 4096x4096 above.
                if (totalPixels > MaximumPixels)
                {
                    throw Bad("its frames hold more pixels than World Studio reads (64 million)");
                }
            }

            // Example: a 10 x 8 rectangle at sheet (20, 0) with spriteSourceSize (3, 2) and
            // sourceSize 16 x 16 puts sheet pixel (20, 0) at frame (3, 2); the rest of the 16 x 16
            // stays transparent.
            var frameRgba = new byte[width * height * 4];
            for (int row = 0; row < h; row++)
            {
                for (int column = 0; column < w; column++)
                {
                    int destinationX = sourceX + column;
                    int destinationY = sourceY + row;
                    // Trimmed pixels that would fall outside the output size are dropped.
                    if (destinationX >= 0 && destinationY >= 0 && destinationX < width && destinationY < height)
                    {
                        Buffer.BlockCopy(rgba, ((y + row) * sheetWidth + x + column) * 4,
                            frameRgba, (destinationY * width + destinationX) * 4, 4);
                    }
                }
            }

            // A missing or non-numeric duration becomes 100 ms.
            int duration = entry.TryGetProperty("duration", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.Number ? d.GetInt32() : 100;
            frames.Add(new Frame(frameRgba, width, height, duration));
            // The document reports the largest frame width and height, since frames here can
            // differ in size.
            maxWidth = Math.Max(maxWidth, width);
            maxHeight = Math.Max(maxHeight, height);
        }

        var tags = new List<Tag>();
        if (meta.TryGetProperty("frameTags", out var tagsNode) && tagsNode.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var tag in tagsNode.EnumerateArray())
            {
                // A tag lacking name, from or to throws here, and under Guards that becomes the
                // incomplete-entry error.
                tags.Add(new Tag(tag.GetProperty("name").GetString() ?? "", tag.GetProperty("from").GetInt32(), tag.GetProperty("to").GetInt32()));
            }
        }

        // Unlike the binary path, From is checked for being negative here, since JSON integers are
        // signed.
        return new(maxWidth, maxHeight, frames, tags.Where(t => t.From >= 0 && t.From <= t.To && t.To < frames.Count).ToList());
    }

    /// <summary>
    /// Rgba holds Width * Height * 4 bytes in R, G, B, A order, row by row.
    /// </summary>
    public sealed record Frame(byte[] Rgba, int Width, int Height, int DurationMs);

    /// <summary>
    /// From and To are inclusive frame indices, checked against the frame count before a Document
    /// is returned.
    /// </summary>
    public sealed record Tag(string Name, int From, int To);

    /// <summary>
    /// Width and Height are the canvas size for binary files and the largest frame size for sheet
    /// JSON.
    /// </summary>
    public sealed record Document(int Width, int Height, IReadOnlyList<Frame> Frames, IReadOnlyList<Tag> Tags);
}
