using System.Buffers.Binary;
using System.Text;

namespace JurassicWar.Core.Formats;

/// <summary>
/// Parser for <c>.trw</c> sound banks.
/// </summary>
/// <remarks>
/// On-disk layout:
/// <code>
///   offset 0..3   "TRW\x1A"   magic
///   offset 4..7   uint32      entry count
///   offset 12..15 uint32      == 32 + count * 16 (data block base offset)
///   offset 32     16-byte entry table
/// </code>
/// Each 16-byte entry is:
/// <code>
///   +0  uint32  data offset, relative to the data block base
///   +4  uint32  PCM size (octets)
///   +8  uint16  channel count
///   +10 uint32  (bits &lt;&lt; 16) | rateHz, where bits is 8 or 16
///   +14 uint16  flags
/// </code>
/// </remarks>
public sealed class TrwBank
{
    private readonly byte[] _bytes;

    public IReadOnlyList<Entry> Entries { get; }

    public TrwBank(byte[] bytes)
    {
        _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        if (_bytes.Length < 32) { throw new InvalidDataException("TRW too short"); }
        if (_bytes[0] != (byte)'T' || _bytes[1] != (byte)'R' || _bytes[2] != (byte)'W' || _bytes[3] != 0x1A)
        {
            throw new InvalidDataException("Bad TRW magic");
        }
        var count = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4));
        var declaredBase = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12));
        // Computed in long so that a count near uint.MaxValue cannot wrap; for example, a count of
        // 3 gives 32 + 3 * 16 = 80 (0x50).
        var computedBase = 32L + count * 16L;
        // Checked before the list is sized, so (int)count below cannot overflow and every table
        // read stays inside the array.
        if (computedBase > _bytes.Length)
        {
            throw new InvalidDataException($"TRW entry count {count} does not fit in a {_bytes.Length}-byte bank.");
        }
        if (declaredBase != computedBase)
        {
            throw new InvalidDataException($"Unexpected TRW table layout: header says 0x{declaredBase:X}, computed 0x{computedBase:X}");
        }
        var dataBase = declaredBase;
        var entries = new List<Entry>((int)count);
        var cursor = 32;
        // The last entry ends at computedBase, which has already been checked against the length,
        // so cursor + 15 is always in range.
        for (var i = 0; i < count; i++)
        {
            var offRel = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(cursor));
            var size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(cursor + 4));
            var chans = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(cursor + 8));
            var packed = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(cursor + 10));
            var flags = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(cursor + 14));
            // A long sum keeps a large relative offset from wrapping. Passing this check also
            // makes the (int) casts in GetPcm valid.
            var offAbs = (long)dataBase + offRel;
            if (offAbs + size > _bytes.Length)
            {
                throw new InvalidDataException($"TRW entry {i} runs past end of file (offset 0x{offAbs:X}, size 0x{size:X}).");
            }
            var offset = (uint)offAbs;
            var channels = chans;
            // Bits come from bits 16..23 and the rate from the low 16 bits, so the rate can be at
            // most 65535. For example, 0x00105622 gives 16 bits at 22050 Hz.
            var bits = (byte)((packed >> 16) & 0xFF);
            var rate = packed & 0xFFFFu;
            var rreserved = flags;

            // A zero channel count is treated as mono.
            if (channels == 0) { channels = 1; }

            // Any bit width other than 8 or 16 falls back to 8-bit PCM.
            bits = bits switch
            {
                8 or 16 => bits,
                _ => 8,
            };

            // A zero rate defaults to 11025 Hz.
            if (rate == 0) { rate = 11_025; }
            entries.Add(new Entry(offset, size, channels, bits, rate, rreserved));
            cursor += 16;
        }
        Entries = entries;
    }

    /// <summary>Returns the raw PCM bytes for the given index.</summary>
    public byte[] GetPcm(int index)
    {
        // The uint cast rejects negative indexes in the same comparison.
        if ((uint)index >= (uint)Entries.Count) { throw new ArgumentOutOfRangeException(nameof(index)); }
        var e = Entries[index];
        return _bytes.AsSpan((int)e.Offset, (int)e.Size).ToArray();
    }

    /// <summary>
    /// Wraps a raw PCM blob in a canonical RIFF/WAVE container.
    /// Returns the byte blob; the caller owns writing it to disk.
    /// </summary>
    public static byte[] WrapPcmToWav(byte[] pcm, ushort channels, uint rate, ushort bits)
    {
        if (channels == 0) { throw new ArgumentOutOfRangeException(nameof(channels)); }
        if (bits is not (8 or 16))
        {
            throw new ArgumentOutOfRangeException(nameof(bits), "Only 8- or 16-bit PCM is supported.");
        }
        // Bytes per sample. Two channels at 16 bits give a block of 4 and, at 22050 Hz, a byte
        // rate of 88200.
        var blockAlign = bits / 8;
        var blockLength = checked(channels * blockAlign);
        // Inside checked, a rate above int.MaxValue or an overflowing product throws
        // OverflowException.
        var byteRate = checked((int)rate * blockLength);
        using var ms = new MemoryStream();

        using var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // 36 covers "WAVE" (4), the fmt chunk (8 + 16) and the data chunk header (8).
        w.Write(36 + pcm.Length);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        // Chunk size 16 and format tag 1 (integer PCM).
        w.Write(16); w.Write((ushort)1); w.Write(channels);
        w.Write(rate); w.Write(byteRate); w.Write((ushort)blockLength);
        w.Write(bits);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(pcm.Length); w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Bits is a byte here, but WrapPcmToWav takes a ushort.
    /// </summary>
    public sealed record Entry(uint Offset, uint Size, ushort Channels, byte Bits, uint Rate, ushort Flags);
}
