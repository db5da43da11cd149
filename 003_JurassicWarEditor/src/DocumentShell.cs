/*
 * Maps World Studio document paths to their type by extension, turns command-line arguments into
 * at most one document to open, builds short text summaries for each document kind, and installs
 * asset packs and rules libraries into a chosen game folder. The Types table is what TypeOf,
 * ParseArguments and the installer consult. Installing first checks the game folder, then reads
 * and verifies the library and names the copy by its SHA-256 hash. It writes through a pending
 * file that is moved into place, and reuses an existing copy of the same name only when its
 * content matches.
 */
using System.IO;
using System.Security.Cryptography;

namespace JurassicWar.Editor;
public static class DocumentShell
{
    /// <summary>
    /// Extension matching ignores case, so "Level.JWMAP" resolves to the map type; a path with no
    /// extension or an unlisted one throws rather than returning null.
    /// </summary>
    public static StudioDocumentType TypeOf(string path) => Types.FirstOrDefault(t => Path.GetExtension(path).Equals(t.Extension, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("This file is not a World Studio document. Open maps (.jwmap), campaigns (.jwcampaign), asset packs (.jwassets or .jwasset), rules (.jwrules), or campaign recovery files.");
    public static StudioFileRequest? ParseArguments(IEnumerable<string> arguments)
    {
        var args = arguments.ToArray();
        // The flag is searched across the whole array up front, so it applies wherever it appears
        // among the arguments.
        var openEditor = args.Contains("--open-editor", StringComparer.OrdinalIgnoreCase);
        var candidates = new List<string>();
        // Options that take a value (language, game directory and its aliases) skip that value so
        // it is never taken for a document; a bare argument counts only if it does not start with
        // "--" and has a listed extension, and anything else is ignored.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.Equals("--content", StringComparison.OrdinalIgnoreCase) || arg.Equals("--open-editor", StringComparison.OrdinalIgnoreCase))
            {
                // Both flags consume the next argument as the document even if it starts with
                // "--"; TypeOf then throws unless its extension is listed.
                if (++i >= args.Length) throw new InvalidDataException("Choose a document after " + arg + ".");
                TypeOf(args[i]);
                candidates.Add(Path.GetFullPath(args[i]));
            }
            else if (arg.Equals("--language", StringComparison.OrdinalIgnoreCase) || arg.Equals("--game-directory", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--game", StringComparison.OrdinalIgnoreCase) || arg.Equals("--game-dir", StringComparison.OrdinalIgnoreCase)) i++;
            else if (!arg.StartsWith("--", StringComparison.Ordinal) && Types.Any(t => Path.GetExtension(arg).Equals(t.Extension, StringComparison.OrdinalIgnoreCase))) candidates.Add(Path.GetFullPath(arg));
        }
        // Duplicates count too: naming the same file twice, or once bare and once after --content,
        // gives two candidates and throws.
        if (candidates.Count > 1) throw new InvalidDataException("Open one document at a time. Each double-click opens its own editor window.");
        // Null means no document was named; openEditor is true only when --open-editor appeared,
        // and that flag always brings its own path.
        return candidates.Count == 0 ? null : new(candidates[0], openEditor);
    }
    public static string Inspect(string path)
    {
        // Existence is checked first so a moved file gets a specific message; TypeOf then picks
        // the loader, so ".jwasset" and ".jwassets" both reach the asset pack summary.
        if (!File.Exists(path)) throw new FileNotFoundException("This document was moved or removed.", path);
        return TypeOf(path).Kind switch
        {
            StudioDocumentKind.Map => InspectMap(path),
            StudioDocumentKind.Campaign => DescribeCampaign(Core.Maps.CustomCampaignFile.Load(path, true)),
            StudioDocumentKind.AssetPack => DescribePack(Core.Maps.CustomAssetPack.Load(path)),
            StudioDocumentKind.Rules => DescribeRules(Core.Maps.WorldRules.Library.Load(path)),
            StudioDocumentKind.CampaignRecovery => DescribeRecovery(Core.Maps.CampaignRecoveryFile.Load(path)),
            _ => throw new InvalidDataException("Unsupported document")
        };
    }
    private static string InspectMap(string path)
    {
        var diagnostics = new List<string>();
        // LoadForEditing collects repair or problem messages in the list; they are appended to the
        // summary separated by blank lines.
        var map = Core.Maps.CustomMapFile.LoadForEditing(path, diagnostics);
        var description = DescribeMap(map);
        return diagnostics.Count == 0 ? description : description + "\n\nOpen in editor to review these repairs or remaining problems. Save the corrected map before installation:\n" + string.Join("\n\n", diagnostics);
    }
    private static string DescribeMap(Core.Maps.CustomMapFile map)
    {
        // The tile dimensions come from the map produced by ToMap, not from Info.
        var m = map.ToMap();
        return $"{map.Info.Name} · {m.Width} × {m.Height} tiles\nInstall makes this map available in Skirmish → Custom. Solo missions belong in a campaign.";
    }
    private static string DescribeCampaign(Core.Maps.CustomCampaignFile campaign) => $"{campaign.Name} · {campaign.Missions.Count} missions\nInstall makes this campaign available in Custom Campaigns.";
    private static string DescribePack(Core.Maps.CustomAssetPack pack) => $"{pack.Name} · {pack.Assets.Count} assets · {pack.Sounds.Count} sounds\nInstall stores an authoring library in your game folder. Attach it to a map or campaign in the editor to use it in play.";
    private static string DescribeRules(Core.Maps.WorldRules.Library rules) => $"Rules library · {rules.Spells.Count} spells · {rules.Tribes.Count} tribes\nInstall stores an authoring library. Open it in the editor and apply the profiles to a map to use them in play.";
    private static string DescribeRecovery(Core.Maps.CampaignRecoveryFile recovery) => recovery.Document.Name + " · recovered campaign draft\nOpens as a working copy; save a complete campaign before installation.";
    public static void ValidateGameFolder(string folder)
    {
        // Both executables must sit directly in the folder; a folder that is a reparse point
        // (junction or symbolic link) is then refused.
        if (!Directory.Exists(folder) || !File.Exists(Path.Combine(folder, "JurassicWarWin11.exe")) || !File.Exists(Path.Combine(folder, "PWAR.EXE"))) throw new InvalidDataException("Choose the Jurassic War GAME folder containing JurassicWarWin11.exe and the original PWAR.EXE.");
        var attrs = File.GetAttributes(folder);
        if ((attrs & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Choose a normal game folder, not a redirected folder.");
    }

    /// <summary>
    /// Returns the full path of the installed copy, or of an existing identical copy with the same
    /// name.
    /// </summary>
    public static string InstallLibrary(string source, string gameFolder, CancellationToken token)
    {
        ValidateGameFolder(gameFolder);
        var type = TypeOf(source).Kind;
        if (type is not (StudioDocumentKind.AssetPack or StudioDocumentKind.Rules)) throw new InvalidDataException("Only asset packs and rule libraries use the authoring library installer.");
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Asset packs may be up to 1 GiB and rules libraries up to 128 KiB; an empty file is
        // rejected either way.
        var maxBytes = type == StudioDocumentKind.AssetPack ? 1024L * 1024 * 1024 : 128L * 1024;
        if (input.Length < 1 || input.Length > maxBytes) throw new InvalidDataException("The authoring library is empty or exceeds the supported size.");
        byte[]? retainedBytes = null;
        string sha;
        // Asset packs over 64 MiB are verified and hashed from the stream instead of held in
        // memory; retainedBytes stays null for them, which later selects the hash comparison and
        // the streaming copy.
        var streamingAsset = type == StudioDocumentKind.AssetPack && input.Length > 64L * 1024 * 1024;
        if (streamingAsset)
        {
            sha = Core.Maps.CustomAssetPack.VerifyStream(input);
            token.ThrowIfCancellationRequested();
        }
        else
        {
            retainedBytes = new byte[input.Length];
            input.ReadExactly(retainedBytes);
            token.ThrowIfCancellationRequested();
            if (type == StudioDocumentKind.AssetPack)
            {
                // Install the authenticated payload, not the mutable source path. This prevents
                // a changed file from being re-read and potentially staged as different content.
                Core.Maps.CustomAssetPack.Decode(retainedBytes);
            }
            else
            {
                // Rules content is checked by loading it as a library before anything is written.
                Core.Maps.WorldRules.Library.Load(source);
            }
            // The hash is the uppercase hex SHA-256 of the whole file and becomes part of the
            // installed file name.
            sha = Convert.ToHexString(SHA256.HashData(retainedBytes));
        }
        var libraryFolder = Path.Combine(Path.GetFullPath(gameFolder), "CustomContent", type == StudioDocumentKind.AssetPack ? "AssetLibraries" : "RuleLibraries");
        var gameRoot = Path.GetFullPath(gameFolder);
        // Walks game folder, CustomContent, then the library subfolder, rejecting any step that is
        // a file or a reparse point before CreateDirectory would create or follow it.
        foreach (var segment in new[] { "CustomContent", type == StudioDocumentKind.AssetPack ? "AssetLibraries" : "RuleLibraries" })
        {
            gameRoot = Path.Combine(gameRoot, segment);
            if (File.Exists(gameRoot) || (Directory.Exists(gameRoot) && (File.GetAttributes(gameRoot) & FileAttributes.ReparsePoint) != 0)) throw new InvalidDataException("The library destination must be a normal folder: " + gameRoot);
        }
        Directory.CreateDirectory(libraryFolder);
        // Example: "Big Herds.jwassets" with hash H installs as "Big Herds-H.jwassets"; the base
        // name is cut to 60 characters so the hash is always kept whole.
        var name = Path.GetFileNameWithoutExtension(source);
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
        if (name.Length > 60) name = name[..60];
        var destination = Path.Combine(libraryFolder, name + "-" + sha + (type == StudioDocumentKind.AssetPack ? ".jwassets" : ".jwrules"));
        token.ThrowIfCancellationRequested();
        // The same name implies the same hash, so an existing copy is reused, but only after its
        // bytes are compared: against the retained array, or by hash for streamed packs.
        if (File.Exists(destination))
        {
            bool matches = retainedBytes is not null
                ? Core.Formats.FileContentComparison.Matches(destination, retainedBytes, token)
                : Core.Maps.AssetPackDependencies.FileMatches(destination, sha);
            if (!matches) throw new IOException("An existing library copy has changed. It was kept; choose another game folder or restore that file.");
            return destination;
        }
        // Install atomically so an interrupted save cannot expose a truncated library to the game.
        var pending = Path.Combine(libraryFolder, ".pending-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Depending on a shared setting flag, retained bytes are either written in one call or
            // through a stream flushed to disk before the move; the streamed copy rewinds the
            // already-hashed input first.
            if (retainedBytes is not null && !Core.Maps.Fix166Robust.SettingsStore) File.WriteAllBytes(pending, retainedBytes);
            else
            {
                if (retainedBytes is not null)
                {
                    using var fallback = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    fallback.Write(retainedBytes);
                    fallback.Flush(true);
                }
                else
                {
                    input.Position = 0;
                    using var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    input.CopyTo(output, 1024 * 1024);
                    if (Core.Maps.Fix166Robust.SettingsStore) output.Flush(true);
                }
            }
            token.ThrowIfCancellationRequested();
            // Overwrite is false, so if another install created the destination meanwhile the move
            // throws and that copy stays; the finally block then deletes the pending file, as it
            // does on cancellation or a failed write.
            File.Move(pending, destination, false);
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
        return destination;
    }
    /// <summary>
    /// TypeOf returns the first matching entry; each extension appears once, and two extensions
    /// share the asset pack kind.
    /// </summary>
    public static IReadOnlyList<StudioDocumentType> Types { get; } =
    [
        new StudioDocumentType(".jwmap", "Jurassic War map", StudioDocumentKind.Map, true),
        new StudioDocumentType(".jwcampaign", "Jurassic War campaign", StudioDocumentKind.Campaign, true),
        new StudioDocumentType(".jwassets", "Jurassic War asset pack", StudioDocumentKind.AssetPack, true),
        new StudioDocumentType(".jwasset", "Jurassic War asset pack", StudioDocumentKind.AssetPack, true),
        new StudioDocumentType(".jwrules", "Jurassic War rules library", StudioDocumentKind.Rules, true),
        new StudioDocumentType(".jwcampaign-recovery", "Jurassic War campaign recovery", StudioDocumentKind.CampaignRecovery, false)
    ];
}
