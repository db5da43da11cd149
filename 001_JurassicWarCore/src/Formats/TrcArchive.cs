/*
 * Parses a TRC archive held in memory. The constructor checks the 32-byte header, then reads one
 * 32-byte table-of-contents record per entry into Entries, rejecting any entry whose stored bytes
 * would run past the buffer. ReadEntryBytes slices an entry from the data area at _dataStart plus
 * its offset, decompresses it if packed, and checks its length and checksum. ReadFile takes
 * entries nine at a time. The caller's array is kept rather than copied, so it must not change
 * afterwards.
 */
using System.Buffers.Binary;
using System.Text;

namespace JurassicWar.Core.Formats;

public sealed class TrcArchive
{
    private readonly byte[] _bytes;
    private readonly int _dataStart;

    public IReadOnlyList<Entry> Entries { get; }

    public TrcArchive(byte[] bytes)
    {
        _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        if (_bytes.Length < 32) throw new InvalidDataException("TRC file too small");
        if (_bytes[0] != (byte)'T' || _bytes[1] != (byte)'R' || _bytes[2] != (byte)'C' || _bytes[3] != 0x1A)
            throw new InvalidDataException("Invalid TRC magic");

        var tocSize = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(4));
        var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(8));
        var dataStart = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(12));
        // dataStart must leave room for the header and every record; for 9 entries it must be at
        // least 32 + 9·32 = 320. The product is taken as ulong so a large count cannot overflow.
        if (tocSize < entryCount || tocSize > 65536 || entryCount > 65536 || dataStart < 32UL + entryCount * 32UL || dataStart > (uint)_bytes.Length)
            throw new InvalidDataException("Invalid TOC size / data start");

        var offset = 32;
        var list = new List<Entry>((int)entryCount);
        for (var i = 0; i < entryCount; i++)
        {
            if (offset + 32 > _bytes.Length) throw new InvalidDataException("TRC TOC truncated");
            // A name is at most 12 ASCII bytes and stops at the first NUL, so a full 12-byte name
            // has no terminator.
            var nameSpan = _bytes.AsSpan(offset, 12);
            var nul = nameSpan.IndexOf((byte)0);
            var name = Encoding.ASCII.GetString(nul >= 0 ? nameSpan[..nul] : nameSpan);
            var entryOffset = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(offset + 12));
            var unpacked = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(offset + 16));
            var packed = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(offset + 20));
            var checksum = BinaryPrimitives.ReadUInt16LittleEndian(_bytes.AsSpan(offset + 24));
            var pack = _bytes[offset + 26];
            // Only flags 0 (stored) and 1 (packed) pass, and the bounds check uses whichever size
            // is actually stored in the file.
            if (pack > 1 || unpacked > 268435456u || (ulong)dataStart + entryOffset + (pack == 0 ? unpacked : packed) > (ulong)_bytes.Length)
                throw new InvalidDataException($"Invalid size, offset, or packing flag for {name}.");
            list.Add(new Entry(name, entryOffset, unpacked, packed, checksum, pack));
            offset += 32;
        }
        Entries = list;
        _dataStart = (int)dataStart;
    }

    public byte[] ReadEntryBytes(Entry e)
    {
        var start = _dataStart + (int)e.Offset;
        if (start < 0 || start > _bytes.Length) throw new InvalidDataException("Entry offset outside file");
        // Both paths end in Verify, so callers get only bytes that match the TOC's length and
        // checksum.
        if (e.PackFlag != 0)
        {
            if (start + (int)e.PackedSize > _bytes.Length) throw new InvalidDataException("Packed entry exceeds file size");
            var packed = _bytes.AsSpan(start, (int)e.PackedSize).ToArray();
            return Verify(e, TrcLz.Decompress(packed, (int)e.UnpackedSize));
        }
        if (start + (int)e.UnpackedSize > _bytes.Length) throw new InvalidDataException("Entry exceeds file size");
        return Verify(e, _bytes.AsSpan(start, (int)e.UnpackedSize).ToArray());
    }

    /// <summary>
    /// Map <paramref name="id"/> of a map archive: its nine sections, entries 9·id to 9·id + 8 in
    /// stored order (MapIndexFinder's groups), as TrcSerializer.ParsePwar takes them.
    /// </summary>
    public byte[][] ReadFile(int id)
    {
        // The bound is computed in long so a huge id cannot wrap; with 18 entries only ids 0 and 1
        // pass.
        if (id < 0 || (long)id * 9 + 9 > Entries.Count) throw new ArgumentOutOfRangeException(nameof(id), $"The archive holds no map {id}.");
        return [.. Enumerable.Range(id * 9, 9).Select(i => ReadEntryBytes(Entries[i]))];
    }

    static byte[] Verify(Entry entry, byte[] bytes)
    {
        // Fails when the length differs from UnpackedSize or TrcArchiveWriter's checksum disagrees
        // with the TOC value.
        if (bytes.Length != entry.UnpackedSize || TrcArchiveWriter.CalcChecksum(bytes) != entry.Checksum)
            throw new InvalidDataException($"Length or checksum failed for TRC member {entry.Name}.");
        return bytes;
    }
    internal byte[] CopyOriginalBytes() => (byte[])_bytes.Clone();

    /// <summary>
    /// Returns the bytes exactly as stored, still packed if flagged and unverified; the checked
    /// arithmetic throws OverflowException instead of wrapping.
    /// </summary>
    internal byte[] ReadStoredBytes(Entry entry) => _bytes.AsSpan(checked(_dataStart + (int)entry.Offset), checked((int)(entry.PackFlag == 0 ? entry.UnpackedSize : entry.PackedSize))).ToArray();

    public sealed record Entry(string Name, uint Offset, uint UnpackedSize, uint PackedSize, ushort Checksum, byte PackFlag);
}
