using System.Security.Cryptography;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Reads the packs a map names. Each reference holds the SHA-256 of the exact pack bytes, so a
/// file that changed since it was attached is refused rather than read as something else.
/// </summary>
public static class AssetPackDependencies
{
    // Within a read scope each file is read once; the key includes the hash so a changed file is read again.
    private static readonly AsyncLocal<Dictionary<(string Path, string Sha), (CustomAssetPack Pack, byte[] Bytes)>> s_scope = new();

    /// <summary>
    /// Shares the packs read until the scope is disposed, so the many checks of one save read each
    /// file once. Scopes nest; the outer one keeps the cache.
    /// </summary>
    public static IDisposable BeginReadScope(CancellationToken cancellation = default)
    {
        var previous = s_scope.Value;
        s_scope.Value = previous ?? new();
        return new Scope(previous, cancellation);
    }

    private sealed class Scope(Dictionary<(string, string), (CustomAssetPack, byte[])> previous, CancellationToken cancellation) : IDisposable
    {
        private bool _disposed;
        public CancellationToken Cancellation { get; } = cancellation;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            s_scope.Value = previous;
        }
    }

    /// <summary>Each referenced pack with its file's bytes, in reference order.</summary>
    public static IReadOnlyList<(AssetPackReference, CustomAssetPack, byte[])> Read(IReadOnlyList<AssetPackReference> references)
    {
        var result = new List<(AssetPackReference, CustomAssetPack, byte[])>();
        foreach (var reference in references ?? [])
        {
            var (pack, bytes) = ReadOne(reference);
            result.Add((reference, pack, bytes));
        }
        return result;
    }

    public static IReadOnlyList<(AssetPackReference Reference, CustomAssetPack Pack)> ReadPacks(IReadOnlyList<AssetPackReference> references) =>
        Read(references).Select(p => (p.Item1, p.Item2)).ToList();

    /// <summary>The referenced packs whose files are still there unchanged; the others are left out.</summary>
    public static IReadOnlyList<(AssetPackReference Reference, CustomAssetPack Pack)> ReadPacksKept(IReadOnlyList<AssetPackReference> references)
    {
        var result = new List<(AssetPackReference, CustomAssetPack)>();
        foreach (var reference in references ?? [])
        {
            try { result.Add((reference, ReadOne(reference).Pack)); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return result;
    }

    private static (CustomAssetPack Pack, byte[] Bytes) ReadOne(AssetPackReference reference)
    {
        if (reference == null || string.IsNullOrEmpty(reference.SourcePath))
            throw new InvalidDataException("An asset pack reference names no file.");
        string path = Path.GetFullPath(reference.SourcePath);
        var cache = s_scope.Value;
        if (cache != null && cache.TryGetValue((path, reference.Sha256.ToUpperInvariant()), out var cached)) return cached;
        if (!File.Exists(path)) throw new FileNotFoundException($"Asset pack \"{reference.Name}\" is missing: {path}", path);
        byte[] bytes = File.ReadAllBytes(path);
        string sha = Convert.ToHexString(SHA256.HashData(bytes));
        if (!sha.Equals(reference.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Asset pack \"{reference.Name}\" has changed since it was attached to the map. Attach it again to use the new version.");
        var pack = CustomAssetPack.Decode(bytes);
        if (pack.Id != reference.Id)
            throw new InvalidDataException($"Asset pack \"{reference.Name}\" is a different pack than the map names.");
        cache?.TryAdd((path, sha), (pack, bytes));
        return (pack, bytes);
    }

    /// <summary>True when the file exists and holds exactly the bytes of the hash.</summary>
    public static bool FileMatches(string path, string sha)
    {
        if (string.IsNullOrEmpty(sha) || !File.Exists(path)) return false;
        return CampaignVideoImporter.Sha(path).Equals(sha, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Copies a pack only when its bytes match the hash and decode, and checks the copy.</summary>
    public static void CopyVerified(string source, string destination, string sha, string name)
    {
        byte[] bytes = File.ReadAllBytes(source);
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(sha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Asset pack \"{name}\" changed while it was being copied. Attach it again.");
        CustomAssetPack.Verify(bytes);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        AtomicFile.WriteAllBytes(destination, bytes);
        if (!FileMatches(destination, sha))
            throw new IOException($"The copy of asset pack \"{name}\" could not be verified.");
    }

    /// <summary>A string that changes whenever a referenced pack or its file changes.</summary>
    public static string StateFingerprint(IEnumerable<AssetPackReference> references) =>
        string.Join("\n", (references ?? []).Select(r => $"{r.Id:N}|{r.Sha256}|{r.SourcePath}|{ContentFileIdentity.Read(r.SourcePath)}"));

    /// <summary>True when both lists name the same packs with the same bytes, in the same order.</summary>
    public static bool ValidateUnchanged(IReadOnlyList<AssetPackReference> before, IReadOnlyList<AssetPackReference> after) =>
        (before ?? []).Select(r => (r.Id, r.Sha256.ToUpperInvariant()))
            .SequenceEqual((after ?? []).Select(r => (r.Id, r.Sha256.ToUpperInvariant())));

    /// <summary>The note for packs near the lobby's download limit, or null.</summary>
    public static string LobbyDownloadNotice(IReadOnlyList<AssetPackReference> references) =>
        NativeFeatureGates.LobbyDownloadNotice((references ?? []).Where(r => File.Exists(r.SourcePath)).Sum(r => new FileInfo(r.SourcePath).Length));

    /// <summary>Refuses packs the targeted game cannot load: their versions and their sizes. A null target checks nothing.</summary>
    public static void RequireWritable(Version native, IReadOnlyList<AssetPackReference> references)
    {
        if (native == null) return;
        var packs = Read(references);
        foreach (var (_, pack, _) in packs) NativeFeatureGates.RequirePacks(pack.Version, native);
        if (NativeFeatureGates.MapPacksProblem(packs.Select(p => ((long)p.Item3.Length, p.Item2.HdPayloadBytes())).ToList(), native) is { } problem)
            throw new InvalidDataException(problem);
    }
}
