/*
 * Produces a copy of a ZIP archive with one document's bytes swapped in. FindEntry locates the
 * document by path or bare file name, ignoring case; Replace copies every source entry into a new
 * archive inside AtomicFile.Write, substituting the bytes for the match or appending a new entry.
 */
using System.IO.Compression;

namespace JurassicWar.Core.Formats;

/// <summary>
/// Writes a copy of a ZIP archive in which a single document entry is
/// replaced, or added when the archive lacked it.
/// </summary>
public static class ZipDocumentWriter
{
    public static ZipArchiveEntry? FindEntry(ZipArchive zip, string name)
    {
        var matches = zip.Entries.Where(e =>
            e.FullName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        // "doc.xml" can match both "doc.xml" and "sub/doc.xml", so two hits throw rather than pick
        // one.
        if (matches.Length > 1)
        {
            throw new InvalidDataException($"Archive contains multiple entries matching '{name}'. Resolve the duplicate before editing.");
        }
        return matches.SingleOrDefault();
    }

    public static void Replace(string source, string destination, string name, byte[] bytes)
    {
        AtomicFile.Write(destination, output =>
        {
            using var input = ZipFile.OpenRead(source);
            var target = FindEntry(input, name);
            // leaveOpen stops disposal of the archive, which writes its central directory, from
            // closing output.
            using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            foreach (var entry in input.Entries)
            {
                var copy = archive.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                copy.LastWriteTime = entry.LastWriteTime;
                // Create mode allows one open entry stream at a time; this using closes sink at
                // each iteration's end, even after continue.
                using var sink = copy.Open();
                if (ReferenceEquals(entry, target)) { sink.Write(bytes); continue; }
                using var reader = entry.Open();
                reader.CopyTo(sink);
            }

            // Add the document when the archive lacked it.
            if (target is null)
            {
                using var sink = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                sink.Write(bytes);
            }
        });
    }
}
