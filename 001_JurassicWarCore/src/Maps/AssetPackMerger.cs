namespace JurassicWar.Core.Maps;

public static class AssetPackMerger
{
    // Identifiers are renamed only when colliding identities. Version-1 overlapping
    // building/unit replacements are made independent rather than creating unsafe map bindings.
    // Identical shared sounds are kept once. The original files remain untouched.

    /// <summary>What a merge does with an asset identity that two packs both carry.</summary>
    public enum SharedIdentity
    {
        /// <summary>Every repeat gets a new identity (the older merge).</summary>
        Reject,
        /// <summary>Identical copies are kept once; copies that differ stop the merge with <see cref="SharedIdentityConflict"/>.</summary>
        FileHash,
        /// <summary>One copy of each shared identity is kept: the first pack's.</summary>
        DuplicateUnity,
        /// <summary>The first pack's differing copies are skipped, so the later pack's copy is kept.</summary>
        SkipConflicts,
    }

    /// <summary>Packs carry the same asset identity with different content; each conflict is (identity, asset, first pack, second pack).</summary>
    public sealed class SharedIdentityConflict(IReadOnlyList<(Guid Id, string Asset, string FirstPackName, string SecondPackName)> conflicts, Guid firstPack, Guid secondPack)
        : Exception($"{conflicts.Count} shared asset identit{(conflicts.Count == 1 ? "y has" : "ies have")} different content in the packs being merged.")
    {
        public IReadOnlyList<(Guid Id, string Asset, string FirstPackName, string SecondPackName)> Conflicts { get; } = conflicts;
        /// <summary>The packs of the first conflict.</summary>
        public Guid FirstPack { get; } = firstPack;
        public Guid SecondPack { get; } = secondPack;
    }

    public static Result Merge(IEnumerable<CustomAssetPack> sources, string name = "Merged assets", SharedIdentity rule = SharedIdentity.Reject)
    {
        ArgumentNullException.ThrowIfNull(sources);
        CustomAssetPack[] packs = sources.ToArray();
        if (packs.Length < 2) throw new InvalidDataException("Choose at least two asset packs to merge.");
        if (packs.Length > 1152) throw new InvalidDataException("Too many source packs for one merged library.");
        foreach (CustomAssetPack pack in packs) { ArgumentNullException.ThrowIfNull(pack); pack.Validate(); }
        if (packs.Sum(p => (long)p.Assets.Count) > 128)
            throw new InvalidDataException("The merged pack would exceed 128 assets. Choose a smaller group of packs.");

        // Edits below act on snapshots, while identity sets and source metadata read the packs as
        // passed in.
        CustomAssetPack[] source = packs.Select(AssetPackDraft.Snapshot).ToArray();
        var merged = new CustomAssetPack
        {
            Name = name,
            Version = source.Max(p => p.Version),
        };
        string authors = string.Join("; ", source.Select(p => p.Author).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct());
        merged.MergedSources = packs.SelectMany(p => new[]
                {
                    new CustomAssetPack.MergeSource { Id = p.Id, Name = p.Name, Author = p.Author, Description = p.Description }
                }.Concat(p.MergedSources ?? Enumerable.Empty<CustomAssetPack.MergeSource>()))
            .DistinctBy(s => (s.Id, s.Name, s.Author, s.Description))
            .Select(s => new CustomAssetPack.MergeSource { Id = s.Id, Name = s.Name, Author = s.Author, Description = s.Description }).ToList();
        // Over 120 characters the joined list is replaced; full authors stay in MergedSources.
        merged.Author = authors.Length <= 120 ? authors : "Multiple authors (see source details)";
        merged.Description = $"Combined library from {packs.Length} packs. Full source names, authors and descriptions are preserved in MergedSources metadata. Original files remain unchanged.";

        // Seeded with every original id so fresh GUIDs never reuse one still held by another pack.
        HashSet<Guid> usedIds = packs.SelectMany(p => p.Assets).Select(a => a.Id).ToHashSet();
        var seen = new HashSet<Guid>();
        int remapped = 0, independent = 0, sharedSounds = 0;
        // The kept copy of each identity, with the pack it came from.
        var owners = new Dictionary<Guid, (CustomAssetPack Pack, CustomAssetPack.Definition Asset, string Key)>();
        var conflicts = new List<(Guid, string, string, string)>();
        var conflictPacks = new List<(Guid First, Guid Second)>();
        var losing = new List<(Guid Pack, Guid Asset)>();
        var renamed = new Dictionary<(Guid Pack, Guid Asset), Guid>();
        var replacementNames = new List<string>();
        foreach (CustomAssetPack pack in source)
        {
            var dropped = new HashSet<CustomAssetPack.Definition>(ReferenceEqualityComparer.Instance);
            // Built per pack before any reference is rewritten, because Produces and sound links
            // point to ids in the same pack, which may be renamed later in that pack's list.
            var mapping = new Dictionary<Guid, Guid>();
            foreach (CustomAssetPack.Definition asset in pack.Assets)
            {
                Guid old = asset.Id;
                // The first pack to use an id keeps it; only later repeats are renamed, so earlier
                // references stay valid.
                bool repeat = !seen.Add(old);
                if (repeat && rule != SharedIdentity.Reject)
                {
                    // A shared identity: identical copies are one asset; differing ones follow the rule.
                    var owner = owners[old];
                    string key = ContentKey(asset);
                    if (key != owner.Key)
                    {
                        conflicts.Add((old, asset.Name, owner.Pack.Name, pack.Name));
                        conflictPacks.Add((owner.Pack.Id, pack.Id));
                        if (rule == SharedIdentity.SkipConflicts)
                        {
                            merged.Assets.Remove(owner.Asset);
                            merged.Sounds.RemoveAll(sound => sound.Asset == old);
                            losing.Add((owner.Pack.Id, old));
                            owners[old] = (pack, asset, key);
                            mapping.Add(old, old);
                            continue;
                        }
                        losing.Add((pack.Id, old));
                    }
                    dropped.Add(asset);
                    mapping.Add(old, old);
                    continue;
                }
                if (repeat)
                {
                    // A GUID that is new across every source pack's original ids and every
                    // replacement already issued, so a renamed asset cannot collide with an id
                    // still to be read from a later pack.
                    Guid replacement; do replacement = Guid.NewGuid(); while (!usedIds.Add(replacement));
                    asset.Id = replacement; remapped++;
                    renamed[(pack.Id, old)] = replacement;
                }
                mapping.Add(old, asset.Id);
                if (rule != SharedIdentity.Reject) owners.Add(asset.Id, (pack, asset, ContentKey(asset)));
            }
            foreach (CustomAssetPack.Definition asset in pack.Assets)
            {
                if (dropped.Contains(asset)) continue;
                // Rewritten through this pack's own mapping; an id from another pack would throw
                // KeyNotFoundException here.
                if (asset.Produces is { } produced) asset.Produces = mapping[produced];
                // Pixel arrays are copied so the merged pack holds buffers separate from the
                // source objects.
                foreach (CustomAssetPack.Frame frame in asset.DataImages) frame.Pixels = frame.Pixels.ToArray();
                merged.Assets.Add(asset);
            }
            foreach (CustomAssetPack.Sound sound in pack.Sounds)
            {
                // A copy that lost its shared identity takes its sounds with it.
                if (sound.Asset is { } bound && losing.Contains((pack.Id, bound))) continue;
                if (sound.Asset is { } asset) sound.Asset = mapping[asset];
                // Sounds match on both asset link and resource slot; a second identical copy is
                // counted and dropped, a differing one aborts the whole merge.
                var existing = merged.Sounds.FirstOrDefault(s => s.Asset == sound.Asset && s.Resource == sound.Resource);
                if (existing is not null)
                {
                    if (!SameSoundContent(existing, sound))
                        throw new InvalidDataException($"Packs override shared sound {sound.Resource} differently. Keep these packs separate or remove one shared override before merging; no sound was discarded.");
                    sharedSounds++;
                    continue;
                }
                sound.Samples = sound.Samples.ToArray();
                merged.Sounds.Add(sound);
            }
        }
        if (conflicts.Count > 0 && rule == SharedIdentity.FileHash)
            throw new SharedIdentityConflict(conflicts, conflictPacks[0].First, conflictPacks[0].Second);
        // Version-1 template ownership is map-wide. Overlapping scenery or spell
        // overrides are rejected; all other overlapping replacements become
        // independent so the merged library is unambiguous and keeps all artwork.
        foreach (var duplicates in merged.Assets.Where(a => !a.Independent).GroupBy(a => a.Template)
            .Where(g => g.Count() > 1))
        {
            // Templates 40 and above are scenery or spell overrides, which cannot be made
            // independent.
            if (duplicates.Key >= 40) throw new InvalidDataException($"Multiple packs replace scenery or spell template {duplicates.Key}. One merged pack can have only one map-wide replacement per template; keep these packs separate. No artwork was discarded.");
            foreach (CustomAssetPack.Definition asset in duplicates) { asset.Independent = true; independent++; }
            replacementNames.AddRange(duplicates.Select(a => a.Name).Distinct());
            // Independent replacements need format version 2 or later, so the version is raised
            // only when some were created.
            merged.Version = Math.Max(merged.Version, 2);
        }
        merged.ValidateEncoding();
        return new Result(merged, packs.Length, remapped, independent, sharedSounds)
        {
            Bases = packs,
            RemovedPackIds = packs.Select(p => p.Id).ToHashSet(),
            Renamed = renamed,
            ReplacementNames = replacementNames,
            SharedIdentityConflicts = conflicts.Count == 0 ? null : new SharedIdentityConflict(conflicts, conflictPacks[0].First, conflictPacks[0].Second),
            Losing = losing,
        };
    }

    public static Result MergeFiles(IEnumerable<string> sourcePaths, string name = "Merged assets")
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        // Paths are made absolute and compared case-insensitively so one file chosen twice counts
        // once.
        string[] paths = sourcePaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length < 2) throw new InvalidDataException("Choose at least two different asset pack files.");
        if (paths.Length > 1152) throw new InvalidDataException("Too many source packs for one merged library.");
        var packs = new List<CustomAssetPack>();
        var sharedSounds = new Dictionary<int, CustomAssetPack.Sound>();
        long totalPayload = 0;
        int totalAssets = 0, totalUniqueSounds = 0, sharedSoundCount = 0;
        foreach (string path in paths)
        {
            CustomAssetPack pack = CustomAssetPack.Load(path);
            var queued = new List<CustomAssetPack.Sound>();
            CustomAssetPack.Sound? combined = null;
            foreach (CustomAssetPack.Sound sound in pack.Sounds)
            {
                // Only unbound sounds (no asset) are shared across files; bound sounds always stay
                // with their pack.
                if (sound.Asset is null && sharedSounds.TryGetValue(sound.Resource, out CustomAssetPack.Sound? earlier))
                {
                    if (!SameSoundContent(earlier, sound))
                        throw new InvalidDataException($"Packs override shared sound {sound.Resource} differently. Keep these packs separate or remove one shared override before merging; no sound was discarded.");
                    // Keeps the first matching earlier sound, used if this pack ends up empty.
                    combined ??= earlier;
                    sharedSoundCount++;
                    continue;
                }
                queued.Add(sound);
                totalPayload += sound.Samples.Length; totalUniqueSounds++;
                if (sound.Asset is null) sharedSounds.Add(sound.Resource, sound);
            }
            // Never accidentally lose a pack made only of duplicate sounds.
            if (pack.Assets.Count == 0 && queued.Count == 0 && combined is not null)
            {
                // A pack of only duplicate shared sounds would be empty, so one duplicate is put
                // back and no longer counted as combined.
                queued.Add(combined);
                sharedSoundCount--;
            }
            // Running totals are checked after each file so an oversized selection fails before
            // loading the rest.
            pack.Sounds = queued; totalPayload += pack.Assets.SelectMany(a => a.DataImages).Sum(f => (long)f.Pixels.Length);
            totalAssets += pack.Assets.Count;
            // 67108864 bytes is 64 MiB of sound samples plus frame pixels across all files.
            if (totalPayload > 67108864L || totalAssets > 128)
                throw new InvalidDataException("The selected libraries exceed one pack's 128-asset or 64 MiB limit. Choose a smaller group.");
            if (totalUniqueSounds > 1024) throw new InvalidDataException("Sound resource slots must be unique.");
            packs.Add(pack);
        }
        // Merge also counts duplicates that remain inside the packs; the file-level count is added
        // to it.
        Result result = Merge(packs, name);
        // Sharing is across files; report combined count instead of only one pack's internal duplicates.
        return result with { SharedSounds = result.SharedSounds + sharedSoundCount };
    }

    /// <summary>A hash of an asset's content: its metadata without file spans, then every payload.</summary>
    private static string ContentKey(CustomAssetPack.Definition asset)
    {
        foreach (var frame in asset.DataImages)
        {
            frame.Offset = frame.Length = 0;
            if (frame.Hd is { } hd) hd.Offset = hd.Length = 0;
        }
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        hash.AppendData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(asset));
        foreach (var frame in asset.DataImages)
        {
            hash.AppendData(frame.Pixels);
            if (frame.Hd is { } hd) hash.AppendData(hd.Data);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static bool SameSoundContent(CustomAssetPack.Sound left, CustomAssetPack.Sound right) =>
        left.Name == right.Name && left.Rate == right.Rate && left.IntervalSeconds == right.IntervalSeconds &&
        left.VolumePercent == right.VolumePercent && left.Samples.AsSpan().SequenceEqual(right.Samples);

    /// <summary>Writes the merged pack to a new file and returns the SHA-256 of the bytes written.</summary>
    public static string SaveNew(Result result, string destination)
    {
        string path = Path.GetFullPath(destination);
        CustomAssetPack.ValidateSaveDestination(path);
        byte[] bytes = result.Pack.Encode();
        // Checked before anything is written; the file is written to a temporary path and then
        // moved, never overwriting an existing destination.
        JurassicWar.Core.Formats.AtomicFile.ValidateName(path, false);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = JurassicWar.Core.Formats.AtomicFile.TemporaryPath(path);
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { output.Write(bytes); output.Flush(flushToDisk: true); }
            File.Move(temp, path, overwrite: false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // The same form as CustomAssetPack.EncodedSha256, which the studio compares it with.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    public sealed record Result(CustomAssetPack Pack, int SourceCount, int RemappedIdentities, int IndependentReplacements, int SharedSounds)
    {
        /// <summary>The packs merged, as they were passed in.</summary>
        public IReadOnlyList<CustomAssetPack> Bases { get; init; } = [];
        /// <summary>The packs the merged one replaces.</summary>
        public IReadOnlySet<Guid> RemovedPackIds { get; init; } = new HashSet<Guid>();
        public Guid MergedId => Pack.Id;
        /// <summary>The new identity of each renamed asset, by the pack and identity it had.</summary>
        public IReadOnlyDictionary<(Guid Pack, Guid Asset), Guid> Renamed { get; init; } = new Dictionary<(Guid, Guid), Guid>();
        /// <summary>The assets that several packs used to replace one original family map-wide.</summary>
        public IReadOnlyList<string> ReplacementNames { get; init; } = [];
        /// <summary>The shared identities whose copies differed, settled by the merge's rule; null when none.</summary>
        public SharedIdentityConflict SharedIdentityConflicts { get; init; }
        internal IReadOnlyList<(Guid Pack, Guid Asset)> Losing { get; init; } = [];

        /// <summary>The copies left out for a shared identity: the pack each came from and its identity.</summary>
        public IReadOnlyList<(Guid Pack, Guid Asset)> LosingSharedCopies() => Losing;

        /// <summary>The packs a map loads after the merge: the given ones, then the merged pack in place of its sources.</summary>
        public CustomAssetPack[] With(IEnumerable<CustomAssetPack> others) =>
            [.. (others ?? []).Where(p => !RemovedPackIds.Contains(p.Id)), Pack];

        public string Summary => $"Merged {SourceCount} packs: {Pack.Assets.Count} assets and {Pack.Sounds.Count} sounds. {RemappedIdentities} duplicate identities renewed; {IndependentReplacements} overlapping unit replacements made independent; {SharedSounds} identical shared sounds combined. Source files are unchanged.";
    }
}
