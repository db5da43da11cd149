/*
 * Publishes a file by writing it to a uniquely named temporary file beside it, flushing to disk,
 * then swapping it in with File.Replace (previous content kept as path.bak) or File.Move when the
 * destination is new. WriteWithCommitGuard also hashes the temporary content with SHA-256 and
 * holds the caller's guard only around the swap.
 */
using System.Security.Cryptography;

namespace JurassicWar.Core.Formats;

/// <summary>Create-new-then-Replace publication: the destination retains its previous complete content until a complete file exists.</summary>
public static class AtomicFile
{
    public const int MaximumNameLength = 255;
    public static void WriteAllBytes(string path, byte[] bytes) => Write(path, s => s.Write(bytes));
    public static void ValidateName(string path, bool keepsBackup = true)
    {
        string name = Path.GetFileName(Path.GetFullPath(path));
        // Four characters are reserved because File.Replace creates path + ".bak", so with a
        // backup the name may have at most 251 characters.
        int maximum = MaximumNameLength - (keepsBackup ? ".bak".Length : 0);
        if (name.Length > maximum) throw new PathTooLongException($"The file name \"{name}\" has {name.Length} characters; at most {maximum} are possible here. Choose a shorter file name.");
    }

    public static string TemporaryPath(string path)
    {
        string full = Path.GetFullPath(path);
        string name = Path.GetFileName(full);
        // Leaves room for "." plus 32 hex GUID digits plus ".tmp" (37 characters): a 300-character
        // name keeps a 218-character stem, giving a 255-character temporary name.
        int stemLength = Math.Min(name.Length, MaximumNameLength - (1 + 32 + ".tmp".Length));
        // Stepping back past a high surrogate keeps a surrogate pair from being split by the
        // truncation.
        if (stemLength > 0 && stemLength < name.Length && char.IsHighSurrogate(name[stemLength - 1])) stemLength--;
        return Path.Combine(Path.GetDirectoryName(full)!, name[..stemLength] + "." + Guid.NewGuid().ToString("N") + ".tmp");
    }
    public static void Write(string path, Action<Stream> write) => WriteCore(path, write, null, false);
    /// <summary>Writes, hashes, then holds the guard only for Replace while returning the written hash.</summary>
    public static string WriteWithCommitGuard(string path, Action<Stream> write, Func<IDisposable> commitGuard) =>
        WriteCore(path, write, commitGuard, true)!;

    private static string? WriteCore(string path, Action<Stream> write, Func<IDisposable>? commitGuard, bool identify)
    {
        path = Path.GetFullPath(path);
        ValidateName(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = TemporaryPath(path);
        string? identity = null;
        try
        {
            // CreateNew fails rather than reuse an existing temporary file; read access is
            // requested only when the content must be read back for hashing.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, identify ? FileAccess.ReadWrite : FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(flushToDisk: true);
                if (identify)
                {
                    stream.Position = 0;
                    identity = Convert.ToHexString(SHA256.HashData(stream));
                }
            }

            // The guard is taken only after the temporary file is complete and closed, and is
            // disposed when the try block ends, so it spans just the swap.
            using var commit = commitGuard?.Invoke();
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", ignoreMetadataErrors: true);
            else File.Move(temporary, path);
            return identity;
        }
        finally
        {
            // After a successful Replace or Move the temporary name is gone, so this only removes
            // leftovers from a failed write or swap.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
