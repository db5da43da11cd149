using System.Text.Json;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The recovery folder's storage: crash copies of maps and campaigns, and beside them (Packs/)
/// copies of the asset packs they use, named by content, so a copy still opens after its packs
/// moved. A pack copy no recovery file, pin or caller's root uses any more is pruned. Writers and
/// pruners of one folder take its lock file in turn, across editor windows.
/// </summary>
public static class RecoveryAssetStore
{
    public const string PacksFolder = "Packs";
    private const string KeptFile = "kept.json", LockFile = "recovery.lock";

    /// <summary>How long a closed session's copy is kept (unless kept for good) before housekeeping removes it.</summary>
    public static TimeSpan CrashedCopyLifetime { get; } = TimeSpan.FromDays(14);

    // Paths in use by open documents and running writes, counted so nested pins of one path work.
    private static readonly Dictionary<string, int> Pins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Keeps <paramref name="paths"/> from being pruned until the result is disposed.</summary>
    public static IDisposable PinSources(IEnumerable<string> paths)
    {
        string[] pinned = [.. paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath)];
        lock (Pins) foreach (string path in pinned) Pins[path] = Pins.GetValueOrDefault(path) + 1;
        return new Pin(pinned);
    }

    private sealed class Pin(string[] paths) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            lock (Pins)
                foreach (string path in paths)
                    if (--Pins[path] == 0) Pins.Remove(path);
        }
    }

    /// <summary>The pack files a map uses: its attached packs and those kept for restoring resources.</summary>
    public static IEnumerable<string> Sources(CustomMapFile file) =>
        (file.Info.AssetPacks ?? []).Concat(CustomCampaignFile.ResourceRestorePacks(file))
            .Select(p => p.SourcePath).Where(p => !string.IsNullOrWhiteSpace(p));

    public static void WriteMap(CustomMapFile snapshot, string path) => WriteMapWithin(snapshot, path, -1);

    /// <summary>
    /// Writes the map's recovery copy, its packs copied into the folder's pool and the copy pointing
    /// at them; waits at most <paramref name="timeoutMs"/> for the folder (-1: as long as it takes).
    /// </summary>
    public static void WriteMapWithin(CustomMapFile snapshot, string path, int timeoutMs)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        using IDisposable held = Lock(folder, timeoutMs) ?? throw Busy();
        // A copy of the manifest, so the caller's document keeps its own pack paths.
        CustomMapFile copy = new()
        {
            Info = JsonSerializer.Deserialize<CustomMapFile.Manifest>(JsonSerializer.SerializeToUtf8Bytes(snapshot.Info))!,
            Sections = snapshot.Sections,
            SourceDirectory = snapshot.SourceDirectory
        };
        foreach (AssetPackReference pack in copy.Info.AssetPacks ?? []) pack.SourcePath = Pool(folder, pack.SourcePath, pack.Sha256);
        copy.Save(path, recovery: true);
    }

    public static void WriteCampaign(CampaignRecoveryFile snapshot, string path) => WriteCampaignWithin(snapshot, path, -1);

    /// <summary>Writes the campaign's recovery copy with its missions' sound packs pooled, as <see cref="WriteMapWithin"/>.</summary>
    public static void WriteCampaignWithin(CampaignRecoveryFile snapshot, string path, int timeoutMs)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        using IDisposable held = Lock(folder, timeoutMs) ?? throw Busy();
        CampaignRecoveryFile copy = JsonSerializer.Deserialize<CampaignRecoveryFile>(JsonSerializer.SerializeToUtf8Bytes(snapshot))!;
        Dictionary<string, string> pooled = new(StringComparer.OrdinalIgnoreCase);
        foreach (AssetPackReference pack in copy.Document.Missions.Select(m => m.SoundPack).OfType<AssetPackReference>())
        {
            string at = Pool(folder, pack.SourcePath, pack.Sha256);
            pooled[pack.SourcePath] = at;
            pack.SourcePath = at;
        }
        // The sound sources of the window's state name the same files.
        for (int i = 0; i < copy.SoundSources.Length; i++)
            if (copy.SoundSources[i] is { } source && pooled.TryGetValue(source, out string? at)) copy.SoundSources[i] = at;
        copy.Save(path);
    }

    // The pack's copy in the pool (Packs/<sha256><ext>); a missing file, or one already pooled, is
    // left where it is.
    private static string Pool(string folder, string source, string sha)
    {
        string pool = Path.Combine(folder, PacksFolder);
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)
            || Path.GetDirectoryName(Path.GetFullPath(source))!.Equals(pool, StringComparison.OrdinalIgnoreCase)) return source;
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) sha = CampaignVideoImporter.Sha(source);
        string target = Path.Combine(pool, sha.ToLowerInvariant() + Path.GetExtension(source));
        if (!AssetPackDependencies.FileMatches(target, sha))
        {
            Directory.CreateDirectory(pool);
            AssetPackDependencies.CopyVerified(source, target, sha, Path.GetFileName(source));
        }
        return target;
    }

    private static IOException Busy() => new("Another World Studio window is writing recovery copies. Try again in a moment.");

    // The folder's lock: the lock file opened for this holder alone. Null when it stayed taken
    // for timeoutMs (-1 waits on).
    private static IDisposable? Lock(string folder, int timeoutMs)
    {
        Directory.CreateDirectory(folder);
        long until = Environment.TickCount64 + Math.Max(0, timeoutMs);
        while (true)
        {
            try { return new FileStream(Path.Combine(folder, LockFile), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (timeoutMs < 0 || Environment.TickCount64 < until) { Thread.Sleep(25); }
            catch (IOException) { return null; }
        }
    }

    /// <summary>Prunes the pool now if the folder is free; false when another writer holds it.</summary>
    public static bool TryPrune(string folder, IEnumerable<string> roots)
    {
        using IDisposable? held = Lock(folder, 0);
        if (held is null) return false;
        Prune(folder, roots);
        return true;
    }

    /// <summary>Removes expired crash copies (with <paramref name="expire"/>) and prunes the pool, off the caller's thread; failures only skip the cleanup.</summary>
    public static Task PruneInBackground(string folder, IEnumerable<string> roots, bool expire)
    {
        string[] captured = [.. roots];
        return Task.Run(() =>
        {
            try { _ = expire ? ExpireAndPrune(folder, captured) : TryPrune(folder, captured); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        });
    }

    /// <summary>Removes closed sessions' copies older than <see cref="CrashedCopyLifetime"/> that are not kept, then prunes; false when the folder is busy.</summary>
    public static bool ExpireAndPrune(string folder, IEnumerable<string> roots)
    {
        if (!Directory.Exists(folder)) return true;
        using IDisposable? held = Lock(folder, 0);
        if (held is null) return false;
        IReadOnlySet<string> kept = ReadKept(folder);
        DateTime limit = DateTime.UtcNow - CrashedCopyLifetime;
        foreach (FileInfo copy in RecoveryFiles(folder))
        {
            string name = copy.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) ? copy.Name[..^4] : copy.Name;
            if (copy.LastWriteTimeUtc < limit && !kept.Contains(name)) copy.Delete();
        }
        Prune(folder, roots);
        return true;
    }

    /// <summary>Deletes a recovery copy and its backup, then prunes the packs only it used.</summary>
    public static void DeleteRecoveryFile(string path, IEnumerable<string> roots)
    {
        string full = Path.GetFullPath(path);
        string[] captured = [.. roots];
        File.Delete(full);
        File.Delete(full + ".bak");
        TryPrune(Path.GetDirectoryName(full)!, captured);
    }

    // The session copies (session-….jwmap / .jwcampaign-recovery) and their .bak backups.
    private static IEnumerable<FileInfo> RecoveryFiles(string folder) =>
        new DirectoryInfo(folder).EnumerateFiles("session-*").Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0
            && (f.Name.EndsWith(CustomMapFile.Extension, StringComparison.OrdinalIgnoreCase) || f.Name.EndsWith(".jwcampaign-recovery", StringComparison.OrdinalIgnoreCase)
                || f.Name.EndsWith(CustomMapFile.Extension + ".bak", StringComparison.OrdinalIgnoreCase) || f.Name.EndsWith(".jwcampaign-recovery.bak", StringComparison.OrdinalIgnoreCase)));

    // Deletes every pooled pack that no recovery file names and nobody pinned or passed as a root.
    // A copy that cannot be read names nothing: it cannot be opened to need its packs either.
    private static void Prune(string folder, IEnumerable<string> roots)
    {
        string pool = Path.Combine(folder, PacksFolder);
        if (!Directory.Exists(pool)) return;
        HashSet<string> used = new(roots.Where(r => !string.IsNullOrWhiteSpace(r)).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        lock (Pins) used.UnionWith(Pins.Keys);
        foreach (FileInfo copy in RecoveryFiles(folder))
        {
            try
            {
                IEnumerable<string> named = copy.Name.Contains(".jwcampaign-recovery", StringComparison.OrdinalIgnoreCase)
                    ? SoundSources(CampaignRecoveryFile.Load(copy.FullName))
                    : Sources(CustomMapFile.LoadRecovery(copy.FullName));
                used.UnionWith(named.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }
        foreach (string pack in Directory.EnumerateFiles(pool))
            if (!used.Contains(Path.GetFullPath(pack))) File.Delete(pack);
    }

    private static IEnumerable<string> SoundSources(CampaignRecoveryFile recovery) =>
        recovery.SoundSources.Concat(recovery.Document.Missions.Select(m => m.SoundPack?.SourcePath ?? ""));

    /// <summary>The copies (by file name) the user chose to keep for good.</summary>
    public static IReadOnlySet<string> ReadKept(string folder)
    {
        string path = Path.Combine(folder, KeptFile);
        if (!File.Exists(path)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try { return new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(path)) ?? [], StringComparer.OrdinalIgnoreCase); }
        catch (JsonException ex) { throw new InvalidDataException("The list of kept recovery copies is damaged. " + ex.Message, ex); }
    }

    public static void SetKept(string folder, string name, bool keep)
    {
        HashSet<string> kept = [.. ReadKept(folder)];
        if (keep ? kept.Add(name) : kept.Remove(name))
            AtomicFile.WriteAllBytes(Path.Combine(folder, KeptFile), JsonSerializer.SerializeToUtf8Bytes(kept.Order(StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>The bytes of every file under <paramref name="folder"/> (0 when it does not exist); links are not followed.</summary>
    public static long FolderBytes(string folder) =>
        Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(f => f.Length)
            : 0;
}
