using System.Security.Cryptography;

namespace JurassicWar.Core.Formats;

/// <summary>
/// How the editor's saves land on disk: the content is written to a '.tmp' sibling and then swapped over the
/// destination, keeping the previous file as a '.bak' backup, so a failed save never leaves a truncated file.
/// </summary>
public static class AtomicFile
{
    /// <summary>Windows' NTFS limit for one path component.</summary>
    public const int MaximumNameLength = 255;

    /// <summary>Replaces <paramref name="path"/> with <paramref name="bytes"/> atomically.</summary>
    public static void WriteAllBytes(string path, byte[] bytes) => Write(path, s => s.Write(bytes));

    /// <summary>Checks that the file name fits the NTFS limit, leaving room for the backup's '.bak' suffix.</summary>
    public static void ValidateName(string path, bool keepsBackup = true)
    {
        string name = Path.GetFileName(Path.GetFullPath(path));
        // With a backup the limit is 251, so a 252-character name fails because its '.bak' sibling
        // would have 256.
        int limit = MaximumNameLength - (keepsBackup ? ".bak".Length : 0);
        if (name.Length > limit)
            throw new PathTooLongException($"The file name \"{name}\" has {name.Length} characters; at most {limit} are possible here. Choose a shorter file name.");
    }

    /// <summary>
    /// The temporary sibling for <paramref name="path"/>: the name, cut to at most 218 characters, plus a GUID
    /// and a '.tmp' extension.
    /// </summary>
    public static string TemporaryPath(string path)
    {
        string full = Path.GetFullPath(path), name = Path.GetFileName(full);
        // 218 keeps the temporary name within 255: 218 + '.' + 32 hex digits + '.tmp' = 255.
        int stemLength = Math.Min(name.Length, 218);
        // Cutting between a surrogate pair would leave half a character, so the cut moves one
        // earlier.
        if (stemLength > 0 && stemLength < name.Length && char.IsHighSurrogate(name[stemLength - 1])) stemLength--;
        return Path.Combine(Path.GetDirectoryName(full)!, name[..stemLength] + "." + Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>Replaces <paramref name="path"/> with the file <paramref name="write"/> produces, as one swap.</summary>
    public static void Write(string path, Action<Stream> write) => WriteCore(path, write, null, false);

    /// <summary>Like <see cref="Write"/>, and lets <paramref name="verify"/> check the written file before it replaces anything.</summary>
    public static void WriteVerified(string path, Action<FileStream> write, Action<FileStream> verify) =>
        WriteCore(path, s => write((FileStream)s), null, false, verify);

    /// <summary>
    /// Like <see cref="Write"/>, holding the guard <paramref name="commitGuard"/> returns around the final swap,
    /// and returns the committed file's SHA-256.
    /// </summary>
    public static string? WriteWithCommitGuard(string path, Action<Stream> write, Func<IDisposable?> commitGuard) =>
        WriteCore(path, write, commitGuard, true);

    private static string? WriteCore(string path, Action<Stream> write, Func<IDisposable?>? commitGuard, bool identify, Action<FileStream>? verify = null)
    {
        path = Path.GetFullPath(path);
        ValidateName(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = TemporaryPath(path);
        string? digest = null;
        // On any failure the finally deletes the temporary file. After a successful swap it no
        // longer exists.
        try
        {
            // Hashing reads the file back, so identify needs read access. CreateNew fails rather
            // than reuse an existing file.
            using (var output = verify is null
                ? new FileStream(temporary, FileMode.CreateNew, identify ? FileAccess.ReadWrite : FileAccess.Write, FileShare.None)
                : new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20))
            {
                write(output);
                // The content reaches the disk before it can replace anything.
                output.Flush(flushToDisk: true);
                if (identify)
                {
                    output.Position = 0;
                    digest = Convert.ToHexString(SHA256.HashData(output));
                }
                if (verify is not null)
                {
                    output.Position = 0;
                    // If this throws, the destination is untouched and the temporary file is
                    // deleted.
                    verify(output);
                }
            }
            // The guard is taken only once the temporary file is closed and is held through the
            // swap. A null guard is allowed.
            using var _ = commitGuard?.Invoke();
            // File.Replace needs an existing destination, so a new file is just moved into place.
            if (File.Exists(path)) Replace(temporary, path);
            else File.Move(temporary, path);
            return digest;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Tests' seam: makes the replace step fail as if the destination did not support it.</summary>
    public static bool SimulateReplaceFailureForTests { get; set; }

    /// <summary>
    /// Whether a failed <see cref="File.Replace(string,string,string?)"/> falls back to copying a backup and
    /// moving the new file over the destination.  On unless the environment variable is set to "0".
    /// </summary>
    private static readonly bool ReplaceFallback = Environment.GetEnvironmentVariable("JW_EDITOR_REPLACE_FALLBACK") != "0";

    /// <summary>How many saves have used the fallback.</summary>
    public static int ReplaceFallbacks;

    private static void Replace(string temporary, string path)
    {
        try
        {
            if (SimulateReplaceFailureForTests) throw new IOException("Simulated: the destination does not support ReplaceFile.");
            File.Replace(temporary, path, path + ".bak", ignoreMetadataErrors: true);
        }
        catch (IOException) when (ReplaceFallback && File.Exists(temporary) && File.Exists(path))
        {
            try
            {
                // The backup is copied before the move, so the previous content survives in '.bak'
                // whether or not the move succeeds.
                File.Copy(path, path + ".bak", overwrite: true);
                File.Move(temporary, path, overwrite: true);
                Interlocked.Increment(ref ReplaceFallbacks);
            }
            catch (Exception fallbackError) when (fallbackError is IOException or UnauthorizedAccessException)
            {
                // Both error kinds surface as IOException, with the original kept as the inner
                // exception.
                throw new IOException($"\"{Path.GetFileName(path)}\" could not be replaced: {fallbackError.Message} " +
                    "Another program (a sync tool, antivirus or the game) may hold it open, or the folder does not allow replacing files. " +
                    "The file on disk is unchanged. Close that program and save again, or use Save as with another folder.", fallbackError);
            }
        }
    }
}
