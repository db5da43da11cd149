using System.Globalization;
using System.IO;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// An earlier version of a document the creator opened, kept in the studio's
/// Backups folder. Before every Save a document that already exists on disk is
/// copied, timestamped, into a <c>Backups/</c> folder *before* the new bytes are
/// written: the copy is the last untouched version (the Backups show the version
/// *before* the save).
/// </summary>
/// <remarks>
/// Retention is bounded: at most 5 versions per document, at most 2 GiB in total,
/// pruned oldest first; saving the same bytes twice keeps one copy; failures are
/// notes, never a failed save; the file name is local time yyyyMMdd-HHmmss-fff and
/// eligibility is extension .jwmap or .jwcampaign, never a link.
/// </remarks>
internal static class StudioFileHistory
{
    /// <summary>
    /// Versions kept per document; older ones are deleted right after each keep.
    /// </summary>
    internal static int PerDocument = 5;
    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648 bytes (2 GiB), the cap across all history folders together.
    /// </summary>
    internal static long TotalCap = 2L << 30;

    /// <summary>One kept version and the path of the document it was kept from.</summary>
    internal sealed record Version(FileInfo File, string Source);

    /// <summary>The history folder one opened document's versions live in.</summary>
    internal static string FolderFor(string document)
    {
        // The full path is upper-cased so spellings that differ only in case share one folder. The
        // key is the first 16 hex characters, which is 8 bytes of the SHA-256.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(document).ToUpperInvariant())))[..16];
        return Path.Combine(StudioFolders.BackupsFolder, key);
    }

    /// <summary>
    /// Keeps the bytes currently on disk as the previous version, unless the newest
    /// kept version is byte-identical (saving twice or saving an unchanged file).
    /// Returns the kept file, or null if nothing was kept or history is off.
    /// </summary>
    internal static string? Keep(string document)
    {
        if (!Fix166Robust.FileHistory) return null;
        try
        {
            FileInfo current = new(document);
            // Missing documents and ones over 64L << 20 bytes (64 MiB) are skipped without a note.
            if (!current.Exists || current.Length > 64L << 20) return null;
            string folder = FolderFor(document);
            Directory.CreateDirectory(folder);
            // Read through a share-compatible handle.
            byte[] bytes;
            // The sharing flags let this read succeed while another handle holds the document open
            // for writing or deletion.
            using (FileStream source = new(document, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                bytes = new byte[source.Length];
                source.ReadExactly(bytes);
            }
            Version? newest = Versions(folder).FirstOrDefault();
            // Lengths are compared first so the newest copy is only read when it could be equal.
            if (newest != null && newest.File.Length == bytes.Length
                && File.ReadAllBytes(newest.File.FullName).AsSpan().SequenceEqual(bytes))
                return null; // same bytes as the newest version: keep one copy
            DateTime now = DateTime.Now;
            // The extension is lower-cased because the listing filter compares extensions exactly,
            // so a ".JWMAP" copy would never be listed or pruned.
            string destination = Path.Combine(folder, now.ToString("yyyyMMdd-HHmmss-fff")
                                                      + current.Extension.ToLowerInvariant());
            if (Fix167Data.HistoryOrder)
            {
                // Clock/timer collision guard: never overwrite an existing version,
                // and a new copy must sort after the previous version by LastWriteTimeUtc.
                for (int n = 2; File.Exists(destination) && n < 1000; n++)
                    destination = Path.Combine(folder, now.ToString("yyyyMMdd-HHmmss-fff") + $"-{n}"
                                                       + current.Extension.ToLowerInvariant());
                AtomicFile.WriteAllBytes(destination, bytes);
                // Listing orders by write time first. By name alone "…-fff-2.jwmap" sorts below
                // "…-fff.jwmap" because '-' precedes '.', so the copy is stamped 1 ms after the
                // newest to stay first.
                if (newest != null && File.GetLastWriteTimeUtc(destination) <= newest.File.LastWriteTimeUtc)
                    File.SetLastWriteTimeUtc(destination, newest.File.LastWriteTimeUtc.AddMilliseconds(1));
            }
            else
            {
                AtomicFile.WriteAllBytes(destination, bytes);
            }
            // Rewritten on every keep so RestoreBeside can name the original. Its .txt extension
            // keeps it out of listing and pruning.
            File.WriteAllText(Path.Combine(folder, "source.txt"), Path.GetFullPath(document),
                System.Text.Encoding.UTF8);
            // Versions is newest first, so skipping PerDocument leaves the 5 newest.
            foreach (Version old in Versions(folder).Skip(PerDocument))
                TryDelete(old.File);
            TrimTotal();
            return destination;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StudioLog.Note("An earlier version could not be kept in Backups", ex);
            return null;
        }
    }

    private static IEnumerable<Version> Versions(string folder)
    {
        // Returns an array, so callers may delete files while walking it. Source is "" when
        // source.txt is absent or unreadable.
        if (!Directory.Exists(folder)) return Array.Empty<Version>();
        string source = "";
        try
        {
            string sourceFile = Path.Combine(folder, "source.txt");
            if (File.Exists(sourceFile)) source = File.ReadAllText(sourceFile).Trim();
        }
        catch (IOException) { }
        IEnumerable<FileInfo> files = new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => f.Extension is ".jwmap" or ".jwcampaign"
                        && (f.Attributes & FileAttributes.ReparsePoint) == 0);
        IEnumerable<FileInfo> ordered;
        if (Fix167Data.HistoryOrder)
        {
            ordered = files
                .OrderByDescending(f => f.LastWriteTimeUtc, null)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal);
        }
        else
        {
            ordered = files.OrderByDescending(f => f.Name, StringComparer.Ordinal);
        }
        return ordered.Select(f => new Version(f, source)).ToArray();
    }

    /// <summary>Every kept version, per document folder or across the whole Backups tree.</summary>
    internal static IReadOnlyList<Version> List(string? document = null)
    {
        if (document != null) return Versions(FolderFor(document)).ToArray();
        if (!Directory.Exists(StudioFolders.BackupsFolder)) return Array.Empty<Version>();
        // Linked directories are not followed.
        return new DirectoryInfo(StudioFolders.BackupsFolder).EnumerateDirectories()
            .Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0)
            .SelectMany(d => Versions(d.FullName))
            .OrderByDescending(v => v.File.LastWriteTimeUtc).ToArray();
    }

    /// <summary>
    /// Deletes across all documents, oldest first, until the total is at or under TotalCap.
    /// </summary>
    private static void TrimTotal()
    {
        List<Version> all = List().ToList();
        long total = all.Sum(v => v.File.Length);
        foreach (Version old in all.OrderBy(v => v.File.LastWriteTimeUtc))
        {
            if (total <= TotalCap) break;
            total -= old.File.Length;
            TryDelete(old.File);
        }
    }

    /// <summary>
    /// A file that cannot be deleted stays and is counted again on the next trim.
    /// </summary>
    private static void TryDelete(FileInfo file)
    {
        try { file.Delete(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Restores a kept version as a *new* file beside its original, named
    /// "&lt;name&gt; (saved &lt;time&gt;)" — the creator's document is never
    /// overwritten.
    /// </summary>
    internal static string RestoreBeside(Version version)
    {
        // Without a recorded source the kept file itself is the origin, so the copy lands in its
        // history folder and is named after its timestamp.
        string origin = version.Source.Length > 0 ? version.Source : version.File.FullName;
        string folder = Path.GetDirectoryName(origin) ?? "";
        if (!Directory.Exists(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string stem = Path.GetFileNameWithoutExtension(origin);
        // Local time to the minute, with '.' because Windows file names do not allow ':'. An
        // example is "Map (saved yyyy-MM-dd HH.mm).jwmap", then "… 2", "… 3".
        string stamp = version.File.LastWriteTime.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture);
        string destination = Path.Combine(folder, $"{stem} (saved {stamp}){version.File.Extension}");
        for (int n = 2; File.Exists(destination); n++)
            destination = Path.Combine(folder, $"{stem} (saved {stamp}) {n}{version.File.Extension}");
        // With overwrite false, a file that appears after the existence check raises an error and
        // is not replaced. Errors here reach the caller, unlike in Keep.
        File.Copy(version.File.FullName, destination, overwrite: false);
        return destination;
    }
}
