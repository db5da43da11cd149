using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace JurassicWar.Core.Formats;

/// <summary>
/// SHA-256 of large pack files, kept per full path until the file's length, write time or creation
/// time changes, so a pack that is opened again is not read twice.
/// </summary>
public static class PackHashCache
{
    // Large packs are few; past this count the oldest half is dropped so the cache stays small.
    private const int Capacity = 64;

    private static readonly ConcurrentDictionary<string, (long Length, DateTime ModifiedUtc, DateTime CreatedUtc, long Used, string Hash)> s_hashes =
        new(StringComparer.OrdinalIgnoreCase);
    private static long s_clock;

    public static string Hash(FileStream stream, string path)
    {
        var info = new FileInfo(path);
        string full = info.FullName;
        long now = Interlocked.Increment(ref s_clock);
        if (s_hashes.TryGetValue(full, out var cached)
            && cached.Length == stream.Length
            && cached.ModifiedUtc == info.LastWriteTimeUtc
            && cached.CreatedUtc == info.CreationTimeUtc)
        {
            s_hashes[full] = cached with { Used = now };
            return cached.Hash;
        }
        string hash = Convert.ToHexString(SHA256.HashData(stream));
        if (s_hashes.Count >= Capacity)
            foreach (var old in s_hashes.OrderBy(p => p.Value.Used).Take(Capacity / 2).ToList())
                s_hashes.TryRemove(old.Key, out _);
        s_hashes[full] = (stream.Length, info.LastWriteTimeUtc, info.CreationTimeUtc, now, hash);
        return hash;
    }
}
