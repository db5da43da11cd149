/*
 * Builds TRC archive images in one layout: a 32-byte header, one 32-byte table record per entry,
 * then all payloads back to back in table order. ReplaceEntries walks an existing TrcArchive,
 * swaps in caller payloads that differ from an entry's current content and keeps every other
 * entry's stored bytes. BuildArchive lays out a new archive from raw payloads, using CalcChecksum
 * for each record's checksum.
 */
using System.Text;

namespace JurassicWar.Core.Formats;

/// <summary>Rewrites TRC archives with optional per-entry payload replacements (uncompressed only).</summary>
public static class TrcArchiveWriter
{
    /// <summary>
    /// Bytes is written as both the stored and the unpacked payload, so PackFlag must be 0.
    /// </summary>
    public sealed record TrcEntryData(string Name, byte[] Bytes, byte PackFlag);

    public static byte[] ReplaceEntries(TrcArchive original, Dictionary<string, byte[]>? replacements)
    {
        if (replacements is null || replacements.Count == 0)
            return original.CopyOriginalBytes();

        var entriesWritten = new List<(string Name, byte[] Payload, uint UnpackedSize, ushort Checksum, byte PackFlag)>();
        bool any = false;

        for (int i = 0; i < original.Entries.Count; i++)
        {
            var e = original.Entries[i];
            // A name#index key targets one entry among several with the same name, and otherwise a
            // plain name key applies to every entry of that name.
            if ((replacements.TryGetValue($"{e.Name}#{i}", out var custom) ||
                 replacements.TryGetValue(e.Name, out custom)))
            {
                byte[] origBytes = original.ReadEntryBytes(e);
                // A replacement equal to the current content leaves the entry as stored, keeping
                // its packing flag and checksum.
                bool changed = !custom.AsSpan().SequenceEqual(origBytes);
                if (changed)
                {
                    // Replacements go in uncompressed, with PackFlag 0 and an unpacked size equal
                    // to the payload length.
                    entriesWritten.Add((
                        e.Name,
                        custom,
                        (uint)custom.Length,
                        TrcArchiveWriter.CalcChecksum(custom),
                        0));
                    any = true;
                    continue;
                }
            }

            entriesWritten.Add((
                e.Name,
                original.ReadStoredBytes(e),
                e.UnpackedSize,
                e.Checksum,
                e.PackFlag));
        }

        // If no replacement changed anything, the original image is returned instead of a rewrite.
        if (!any)
            return original.CopyOriginalBytes();

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("TRC\u001a"));
        w.Write((uint)entriesWritten.Count);
        w.Write((uint)entriesWritten.Count);
        // The stored table size includes the 32-byte header. For 3 entries it is 32 + 96 = 128,
        // where payloads begin.
        int tocSize = checked(32 + entriesWritten.Count * 32);
        w.Write((uint)tocSize);
        // Magic, two counts and the table size take 16 bytes, and 16 zero bytes pad the header to
        // 32.
        w.Write(new byte[32 - 16]);

        uint payloadOff = 0;
        foreach (var e in entriesWritten)
        {
            byte[] nameBuf = Encoding.ASCII.GetBytes(e.Name);
            // Names fill a fixed 12-byte field, zero-padded on the right. A 12-byte name leaves no
            // terminator.
            if (nameBuf.Length > 12)
                throw new InvalidDataException("TRC entry name too long.");
            w.Write(nameBuf);
            w.Write(new byte[12 - nameBuf.Length]);
            // Each record is 12 + 4 + 4 + 4 + 2 + 1 + 5 = 32 bytes, matching tocSize.
            w.Write(payloadOff);
            w.Write(e.UnpackedSize);
            w.Write((uint)e.Payload.Length);
            w.Write(e.Checksum);
            w.Write(e.PackFlag);
            w.Write(new byte[5]);
            // Offsets are relative to the payload area, so payloads of 10 and 6 bytes get offsets
            // 0 and 10.
            payloadOff = checked(payloadOff + (uint)e.Payload.Length);
        }

        foreach (var e in entriesWritten)
            w.Write(e.Payload);

        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Builds a complete TRC archive from already-decoded entry payloads (all PackFlag must be 0).
    /// </summary>
    public static byte[] BuildArchive(IReadOnlyList<TrcEntryData> entries)
    {
        if (entries.Any(e => e.PackFlag != 0))
            throw new ArgumentException("BuildArchive requires unpacked data with PackFlag 0.");

        int tocSize = entries.Count * 32;
        int headerSize = 32 + tocSize;

        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("TRC"));
            writer.Write((byte)0x1A);
            writer.Write((uint)entries.Count);
            writer.Write((uint)entries.Count);
            writer.Write((uint)headerSize);
            // Pads the 16 bytes written so far up to the fixed 32-byte header.
            while (ms.Position < 32)
                writer.Write((byte)0);

            uint offset = 0;
            foreach (var e in entries)
            {
                var nameBuf = new byte[12];
                var nameBytes = Encoding.ASCII.GetBytes(e.Name ?? string.Empty);
                // Unlike ReplaceEntries, names longer than 12 bytes are cut to 12 instead of
                // rejected.
                Array.Copy(nameBytes, 0, nameBuf, 0, Math.Min(nameBuf.Length, nameBytes.Length));
                writer.Write(nameBuf);
                writer.Write(offset);
                writer.Write((uint)e.Bytes.Length);
                writer.Write((uint)e.Bytes.Length);
                writer.Write(CalcChecksum(e.Bytes));
                writer.Write(e.PackFlag);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((byte)0);
                offset += (uint)e.Bytes.Length;
            }

            foreach (var e in entries)
                writer.Write(e.Bytes);

            writer.Flush();
            return ms.ToArray();
        }
    }

    public static ushort CalcChecksum(byte[] bytes)
    {
        uint sum = 0;
        foreach (var b in bytes)
            sum += b;
        // Plain byte sum cut to 16 bits: bytes 0xFF and 0x01 give 0x0100.
        return (ushort)(sum & 0xFFFF);
    }
}
