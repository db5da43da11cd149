using System.IO.Compression;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Installs a map or campaign with everything it needs into the game's CustomContent folder, or
/// packs the same files into a shareable ZIP. A map goes to Maps\&lt;name&gt;.jwmap with its packs in
/// Maps\Assets\&lt;sha256&gt;.jwassets; a campaign gets its own folder under Campaigns, holding the
/// campaign, Maps\&lt;sha256&gt;.jwmap (its packaged maps), Assets\ and Videos\. The pictures of either go to
/// Pictures\&lt;sha256&gt;.bmp beside the document, where Fix166Events.FindPicture looks.
/// </summary>
public static class CustomContentDeployment
{
    /// <summary>One file to deliver: where it is, where it goes under the content root, and its hash when known.</summary>
    private sealed record Part(string Source, string Target, string Sha);

    private static bool IsCampaign(string path) => path.EndsWith(".jwcampaign", StringComparison.OrdinalIgnoreCase);

    private static string Root(string source, string gameFolder) => IsCampaign(source)
        ? Path.Combine(Path.GetFullPath(gameFolder), "CustomContent", "Campaigns", Path.GetFileNameWithoutExtension(source))
        : Path.Combine(Path.GetFullPath(gameFolder), "CustomContent", "Maps");

    /// <summary>The document and its dependencies; the document comes last, so it is installed once all it needs is there.</summary>
    private static List<Part> Parts(string source, bool films = true)
    {
        string full = Path.GetFullPath(source);
        var parts = new List<Part>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Packs(IEnumerable<AssetPackReference> packs)
        {
            foreach (var pack in packs)
                if (pack is not null && !string.IsNullOrEmpty(pack.Sha256) && seen.Add(pack.Sha256))
                    parts.Add(new Part(pack.SourcePath, Path.Combine("Assets", pack.Sha256.ToLowerInvariant() + ".jwassets"), pack.Sha256));
        }
        var (pictures, folders) = PictureSources(full);
        foreach (string sha in pictures)
            if (Fix166Events.FindPicture(sha, folders) is { } picture)
                parts.Add(new Part(picture, Path.Combine(Fix166Events.PicturesFolder, sha + ".bmp"), sha));
        if (!IsCampaign(full))
        {
            Packs(CustomMapFile.Load(full).Info.AssetPacks ?? []);
            parts.Add(new Part(full, Path.GetFileName(full), null));
            return parts;
        }
        var campaign = CustomCampaignFile.Load(full, true);
        foreach (var mission in campaign.Missions)
        {
            if (string.IsNullOrEmpty(mission.SourcePath) || !File.Exists(mission.SourcePath))
                throw new FileNotFoundException($"A mission's map is missing: {mission.SourcePath}", mission.SourcePath);
            string sha = string.IsNullOrEmpty(mission.MapSha256) ? CampaignVideoImporter.Sha(mission.SourcePath) : mission.MapSha256;
            if (seen.Add(sha)) parts.Add(new Part(mission.SourcePath, Path.Combine("Maps", sha.ToLowerInvariant() + ".jwmap"), sha));
            Packs((CustomMapFile.Load(mission.SourcePath).Info.AssetPacks ?? []).Append(mission.SoundPack));
        }
        if (films)
            foreach (var film in CoopLimits172.Films(campaign))
                if (FilmPath(campaign, film.Sha) is { } path)
                    parts.Add(new Part(path, Path.Combine("Videos", film.Sha.ToLowerInvariant() + ".mp4"), film.Sha));
        parts.Add(new Part(full, Path.GetFileName(full), null));
        return parts;
    }

    private static string FilmPath(CustomCampaignFile campaign, string sha)
    {
        foreach (var video in campaign.Videos())
        {
            if (sha.Equals(video.Sha256, StringComparison.OrdinalIgnoreCase) && File.Exists(video.SourcePath)) return video.SourcePath;
            if (sha.Equals(video.ClassicSha256, StringComparison.OrdinalIgnoreCase) && File.Exists(video.ClassicSourcePath)) return video.ClassicSourcePath;
        }
        return null;
    }

    /// <summary>The bytes the game downloads for a co-op partner: the document, its maps and its packs.</summary>
    public static long AutomaticDownloadSize(string path) => IsCampaign(path)
        ? CoopLimits172.CampaignBundleBase(CustomCampaignFile.Load(path, true),
            m => string.IsNullOrEmpty(m.SourcePath) || !File.Exists(m.SourcePath) ? null : CustomMapFile.Load(m.SourcePath).Info)
        : CoopLimits172.MapBundleBase(path, CustomMapFile.Load(path).Info);

    /// <summary>The bytes of the films an export would carry.</summary>
    public static long FilmBytes(string source) =>
        IsCampaign(source) ? CoopLimits172.Films(CustomCampaignFile.Load(source, true)).Sum(f => f.Bytes) : 0;

    /// <summary>
    /// How many pictures a saved map or campaign names that are found in none of the folders it
    /// is delivered from, each counted once; 0 while picture messages are off.
    /// </summary>
    public static int MissingPictures(string document)
    {
        if (!Fix167Data.CampaignPictures || !Fix166Events.Formats166) return 0;
        var (pictures, folders) = PictureSources(document);
        return pictures.Count(sha => Fix166Events.FindPicture(sha, folders) is null);
    }

    /// <summary>The pictures a saved map or campaign names, each once, and the folders it is delivered from.</summary>
    public static (List<string> Pictures, List<string> Folders) PictureSources(string document)
    {
        string full = Path.GetFullPath(document);
        var pictures = new List<string>();
        var folders = new List<string>();
        if (!IsCampaign(full))
        {
            pictures.AddRange(Fix166Events.MapPictures(CustomMapFile.Load(full).Info));
            folders.AddRange(Fix167Data.PictureFolders(Path.GetDirectoryName(full)));
        }
        else
        {
            // The campaign's own folder first, then each mission's map folder, as Save copies them.
            var campaign = CustomCampaignFile.Load(full, true);
            folders.Add(Path.GetDirectoryName(full));
            foreach (var mission in campaign.Missions)
            {
                if (Fix166Events.IsPictureHash(mission.Picture)) pictures.Add(mission.Picture);
                if (string.IsNullOrEmpty(mission.SourcePath) || !File.Exists(mission.SourcePath)) continue;
                pictures.AddRange(Fix166Events.MapPictures(CustomMapFile.Load(mission.SourcePath).Info));
                folders.AddRange(Fix167Data.PictureFolders(Path.GetDirectoryName(Path.GetFullPath(mission.SourcePath))));
            }
        }
        return ([.. pictures.Distinct(StringComparer.OrdinalIgnoreCase)], folders);
    }

    /// <summary>The installed document a different one of the same name would replace, or null.</summary>
    public static string FindInstallConflict(string source, string gameFolder)
    {
        string target = Path.Combine(Root(source, gameFolder), Path.GetFileName(source));
        return File.Exists(target) && !CampaignVideoImporter.Sha(target).Equals(CampaignVideoImporter.Sha(source), StringComparison.OrdinalIgnoreCase) ? target : null;
    }

    /// <summary>
    /// Installs the document and what it needs, and returns the installed document. A conflict is
    /// refused with InstallConflictException unless the caller chose to replace or keep both.
    /// </summary>
    public static string Install(string source, string gameFolder, CancellationToken cancellation, InstallConflict conflict)
    {
        if (!Directory.Exists(gameFolder)) throw new DirectoryNotFoundException("The game folder was not found: " + gameFolder);
        if (NativeFeatureGates.GameVersion(gameFolder) is { } native) RequireContent(source, native);
        string root = Root(source, gameFolder);
        string name = Path.GetFileName(source);
        if (FindInstallConflict(source, gameFolder) is { } target)
        {
            if (conflict == InstallConflict.Refuse) throw new InstallConflictException(target);
            if (conflict == InstallConflict.KeepBoth)
            {
                // The first free "name (n)" keeps both documents; a campaign gets a folder of that name.
                string stem = Path.GetFileNameWithoutExtension(source), extension = Path.GetExtension(source);
                string parent = Path.GetDirectoryName(root)!;
                for (int n = 2; ; n++)
                {
                    string candidate = $"{stem} ({n})";
                    string folder = IsCampaign(source) ? Path.Combine(parent, candidate) : root;
                    if (!File.Exists(Path.Combine(folder, candidate + extension))) { root = folder; name = candidate + extension; break; }
                }
            }
        }
        var parts = Parts(source);
        string installed = null;
        foreach (var part in parts)
        {
            cancellation.ThrowIfCancellationRequested();
            bool document = part == parts[^1];
            string destination = Path.Combine(root, document ? name : part.Target);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (part.Target.StartsWith("Assets", StringComparison.Ordinal))
            {
                // A pack already installed with the same bytes is shared.
                if (!AssetPackDependencies.FileMatches(destination, part.Sha))
                    AssetPackDependencies.CopyVerified(part.Source, destination, part.Sha, Path.GetFileName(part.Source));
            }
            else if (part.Sha == null || !AssetPackDependencies.FileMatches(destination, part.Sha))
                AtomicFile.WriteAllBytes(destination, File.ReadAllBytes(part.Source));
            if (document) installed = destination;
        }
        return installed;
    }

    /// <summary>
    /// Refuses a document the game cannot run: the campaign's format (at least the one its missions
    /// use, as a file from before Save wrote it says 1), the highest format of its maps, the highest
    /// version of their packs (and a campaign's sound packs) and WAV sounds in them.
    /// </summary>
    private static void RequireContent(string source, Version native)
    {
        var campaign = IsCampaign(source) ? CustomCampaignFile.Load(source, true) : null;
        // A missing mission map is left for Parts, which names it.
        var maps = (campaign is null ? [Path.GetFullPath(source)] : campaign.Missions.Select(m => m.SourcePath))
            .Where(File.Exists).Select(CustomMapFile.Load).ToList();
        // A pack whose source is gone or changed is left to Parts, which takes the installed copy of
        // the same bytes or refuses.
        var packs = AssetPackDependencies.ReadPacksKept([.. maps.SelectMany(m => m.Info.AssetPacks ?? [])
            .Concat(campaign?.Missions.Select(m => m.SoundPack) ?? []).OfType<AssetPackReference>().DistinctBy(p => p.Sha256.ToUpperInvariant())])
            .Select(p => p.Pack).ToList();
        NativeFeatureGates.RequireContent(native, maps.Select(m => m.SavedFormat()).DefaultIfEmpty(0).Max(),
            packs.Select(p => p.Version).DefaultIfEmpty(0).Max(), campaign is null ? 0 : Math.Max(campaign.Version, campaign.FormatInUse()), campaign is not null, packs.Any(NativeFeatureGates.HasWavSounds));
    }

    /// <summary>An export is a new .zip that is not the document itself.</summary>
    public static void ValidateExportDestination(string source, string destination)
    {
        if (!destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Export a shareable copy as a .zip file.");
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose another file for the export.");
        AtomicFile.ValidateName(destination);
    }

    /// <summary>Writes the document and what it needs into a ZIP laid out as the install folder is.</summary>
    public static void Export(string source, string destination, CancellationToken cancellation,
        IProgress<ContentExportProgress> progress = null, bool includeFilms = true)
    {
        ValidateExportDestination(source, destination);
        var parts = Parts(source, includeFilms);
        long total = parts.Sum(p => new FileInfo(p.Source).Length), done = 0;
        AtomicFile.Write(destination, output =>
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            foreach (var part in parts)
            {
                cancellation.ThrowIfCancellationRequested();
                // Films and packs are compressed already.
                var level = part.Target.StartsWith("Videos", StringComparison.Ordinal) ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
                using (var entry = zip.CreateEntry(part.Target.Replace('\\', '/'), level).Open())
                using (var input = File.OpenRead(part.Source))
                    input.CopyTo(entry);
                done += new FileInfo(part.Source).Length;
                progress?.Report(new ContentExportProgress(done, total, Path.GetFileName(part.Target)));
            }
        });
    }
}
