using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using JurassicWar.Core.Maps;

namespace JurassicWar.Core.Formats
{
    public static class ContentFileIdentity
    {
        private static readonly ConcurrentDictionary<string, (long Length, DateTime ModifiedUtc, DateTime CreatedUtc, string Hash)> s_big =
            new(StringComparer.OrdinalIgnoreCase);

        // An identity must never fail the operation it merely identifies: a file can legitimately be written while
        // it is being hashed.
        public static string Read(string path)
        {
            if (string.IsNullOrEmpty(path)) return "missing";
            try
            {
                // Sharing read, write and delete lets the open succeed while another process is
                // still writing or replacing the file.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Files over 1 GiB are never hashed and get this fixed identity instead.
                if (stream.Length > 1024L * 1024 * 1024) return "oversized";
                return Hash(stream, path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { return "unavailable:" + exception.GetType().Name; }
        }

        // Files up to 64 MB are hashed whole; a larger file is cached until its size, write time or creation time
        // changes.
        public static string Hash(FileStream stream, string path)
        {
            if (stream.Length <= 64L * 1024 * 1024) return Convert.ToHexString(SHA256.HashData(stream));

            if (Fix166Robust.PackHashCache) return PackHashCache.Hash(stream, path);
            var info = new FileInfo(path);
            string full = info.FullName;
            // Keyed by full path, ignoring case; a hit needs length, write time and creation time
            // all unchanged, so an equal-size rewrite is still caught by its timestamps.
            if (s_big.TryGetValue(full, out var cached)
                && cached.Length == stream.Length
                && cached.ModifiedUtc == info.LastWriteTimeUtc
                && cached.CreatedUtc == info.CreationTimeUtc)
                return cached.Hash;
            string hash = Convert.ToHexString(SHA256.HashData(stream));
            s_big[full] = (stream.Length, info.LastWriteTimeUtc, info.CreationTimeUtc, hash);
            return hash;
        }
    }
}
