using System.IO;

namespace JurassicWar.Core.Formats;

/// <summary>Tells whether a file on disk still holds exactly the given bytes.</summary>
internal static class FileContentComparison
{
    /// <summary>A missing file or one of another length does not match; the rest is compared in blocks.</summary>
    internal static bool Matches(string path, byte[] expected, CancellationToken token = default)
    {
        if (!File.Exists(path)) return false;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != expected.Length) return false;
        byte[] block = new byte[81920];
        int offset = 0;
        while (offset < expected.Length)
        {
            token.ThrowIfCancellationRequested();
            int read = stream.Read(block, 0, Math.Min(block.Length, expected.Length - offset));
            if (read == 0 || !block.AsSpan(0, read).SequenceEqual(expected.AsSpan(offset, read))) return false;
            offset += read;
        }
        return true;
    }
}
