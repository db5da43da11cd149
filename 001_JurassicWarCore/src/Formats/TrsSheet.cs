/*
 * Parses a TRS sprite sheet held in one byte array and gives in-place access to each sprite's
 * one-byte-per-pixel data. The constructor checks the magic and reads a 16-byte directory record
 * per sprite after the 32-byte header. It then turns each relative offset into an absolute one
 * after checking that Width × Height bytes fit. All accessors share that array, which is the
 * caller's own, kept without copying, and GetBytes returns a copy of it.
 */
using System.Buffers.Binary;

namespace JurassicWar.Core.Formats;

/// <summary>
/// TRS indexed sprite atlas.
/// </summary>
public sealed class TrsSheet
{
    /// <summary>
    /// Offset is an absolute position in the sheet bytes, not the relative value stored in the
    /// file.
    /// </summary>
    public sealed record Sprite(
        uint Offset,
        ushort Width,
        ushort Height,
        short Ox,
        short Oy,
        short Oxf,
        short Oyf);

    private readonly byte[] _bytes;
    private readonly uint _tocSize;

    public IReadOnlyList<Sprite> Sprites { get; }

    public TrsSheet(byte[] bytes)
    {
        _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        if (_bytes.Length < 32)
            throw new ArgumentException("TRS too small");
        if (_bytes[0] != 'T' || _bytes[1] != 'R' || _bytes[2] != 'S' || _bytes[3] != 0x1A)
            throw new ArgumentException("Not a TRS file");

        uint spriteCount = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(8, 4));
        _tocSize = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(12, 4));
        // These bounds keep the directory loop and the table-relative data offsets inside the
        // buffer.
        if (spriteCount > 0x10000 || (long)(32 + spriteCount * 16ul) > _bytes.Length || _tocSize < 32 + spriteCount * 16ul ||
            _tocSize > _bytes.Length)
            throw new ArgumentException("TRS directory out of range");

        // Index 0 is an empty placeholder, so the first directory record becomes Sprites[1] and
        // real sprites sit at 1 through the count.
        var list = new List<Sprite>((int)spriteCount + 1) { new(0, 0, 0, 0, 0, 0, 0) };
        int off = 32;
        for (uint i = 0; i < spriteCount; i++)
        {
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(off, 4));
            ushort w = BinaryPrimitives.ReadUInt16LittleEndian(_bytes.AsSpan(off + 4, 2));
            ushort h = BinaryPrimitives.ReadUInt16LittleEndian(_bytes.AsSpan(off + 6, 2));
            short ox = BinaryPrimitives.ReadInt16LittleEndian(_bytes.AsSpan(off + 8, 2));
            short oy = BinaryPrimitives.ReadInt16LittleEndian(_bytes.AsSpan(off + 10, 2));
            short oxf = BinaryPrimitives.ReadInt16LittleEndian(_bytes.AsSpan(off + 12, 2));
            short oyf = BinaryPrimitives.ReadInt16LittleEndian(_bytes.AsSpan(off + 14, 2));
            off += 16;

            // Data offsets count from the table size. A stored offset of 100 with table size 64
            // puts the data at byte 164.
            long dataOff = _tocSize + (long)offset;
            long dataLen = (long)w * h;
            if (dataOff > _bytes.Length || dataLen > _bytes.Length - dataOff)
                throw new ArgumentException("TRS sprite data out of range");
            list.Add(new Sprite((uint)dataOff, w, h, ox, oy, oxf, oyf));
        }

        Sprites = list;
    }

    /// <summary>
    /// Copies the span, so the result is unaffected by later SetIndexedPixels calls.
    /// </summary>
    public byte[] GetIndexedPixels(int index) => GetIndexedPixelSpan(index).ToArray();

    /// <summary>Indexed sprite bytes as a span into the sheet buffer (no copy).</summary>
    public ReadOnlySpan<byte> GetIndexedPixelSpan(int index)
    {
        // The span aliases the sheet buffer, so a later SetIndexedPixels on the same index changes
        // what it shows.
        var s = Sprites[index];
        int size = checked(s.Width * s.Height);
        if (s.Offset + size > _bytes.Length)
            throw new ArgumentOutOfRangeException("Sprite data out of range");
        return _bytes.AsSpan((int)s.Offset, size);
    }

    public void SetIndexedPixels(int index, ReadOnlySpan<byte> pixels)
    {
        var s = Sprites[index];
        int size = checked(s.Width * s.Height);
        // The buffer must match the sprite size exactly, because only pixel bytes change and never
        // the layout.
        if (pixels.Length != size)
            throw new ArgumentException("Pixel buffer has wrong size.", nameof(pixels));
        if (s.Offset + size > _bytes.Length)
            throw new ArgumentOutOfRangeException("Sprite data out of range");
        pixels.CopyTo(_bytes.AsSpan((int)s.Offset, size));
    }

    /// <summary>Full TRS file image after any <see cref="SetIndexedPixels"/> calls.</summary>
    public byte[] GetBytes() => _bytes.AsSpan().ToArray();
}
