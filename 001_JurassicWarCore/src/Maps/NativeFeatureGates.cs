using System.Diagnostics;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Refuses archives the installed native game cannot run. Gates name the
/// version that first shipped each mechanic, so a future native build raises
/// no limits here.
/// </summary>
public static class NativeFeatureGates
{
    // Sizes the gate messages cite.
    public const long ClassicPackBytes = 64L * 1024 * 1024;
    public const long BigPackBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// From BigPacksNative this caps the summed file size of all a map's packs. Resident art is
    /// still limited separately by MapResidentBytes.
    /// </summary>
    public const long MapPackFileBytes = 2048L * 1024 * 1024;
    /// <summary>
    /// Below BigPacksNative this 128 MiB applies to whole file sizes. From it, the same 128 MiB
    /// applies to the resident charge.
    /// </summary>
    public const long MapResidentBytes = 128L * 1024 * 1024;

    /// <summary>
    /// The multiplayer lobby's download limit for a map's packs. Above 250 MB
    /// the editor adds a note for hosts near the limit.
    /// </summary>
    public const long LobbyDownloadBytes = 256L * 1024 * 1024;

    /// <summary>
    /// The notice fires only strictly above this. A 250 MiB total gets no note, while a 251.6 MiB
    /// total reports as 252 MB because the notice rounds to the nearest MiB.
    /// </summary>
    public const long LobbyWarningBytes = 250L * 1024 * 1024;

    /// <summary>
    /// True when the pack carries a Sounds entry holding a RIFF/WAVE file.
    /// </summary>
    public static bool HasWavSounds(CustomAssetPack pack) =>
        Fix164.PackWav && pack.Sounds?.Any(s => s?.Samples is { } b && AssetWave.IsWave(b)) == true;

    /// <summary>
    /// A map format's editor message, taken from MapVersions so the gate text
    /// stays in one table.
    /// </summary>
    private static string MapGate(int version) => MapVersions.First(g => g.PackVersion == version).Message;

    /// <summary>
    /// Whether a native build understands the big packs.
    /// </summary>
    public static bool BigPacks(Version? native) => native != null && native >= BigPacksNative;

    /// <summary>The largest pack file accepted for a native build.</summary>
    public static long MaximumPackBytes(Version? native) => BigPacks(native) ? BigPackBytes : ClassicPackBytes;

    /// <summary>
    /// Bytes a pack charges against the native 128 MiB resident limit.
    /// A pack over 64 MiB excludes its declared HD artwork, a smaller one
    /// charges the whole file; a negative value is taken off the file size.
    /// </summary>
    public static long ResidentCharge(long fileBytes, long hdBytes) => hdBytes switch
    {
        >= 0 when fileBytes > ClassicPackBytes => fileBytes - hdBytes,
        >= 0 => fileBytes,
        _ => Math.Max(0, fileBytes + hdBytes)
    };

    /// <summary>
    /// The native rule for a map's own packs. Below the big-pack build a pack
    /// may hold 64 MiB and all packs 128 MiB; from it a pack may hold 1 GiB,
    /// all packs 2 GiB, and their resident charge 128 MiB.
    /// </summary>
    public static string? MapPacksProblem(IEnumerable<(long File, long Charge)> packs, Version? native)
    {
        // An empty sequence leaves every sum at zero, so no limit is hit and the result is null.
        long file = 0;
        long charge = 0;
        long largest = 0;
        // The second element is passed to ResidentCharge as the declared HD byte count. For
        // example, a 100 MiB pack with 40 MiB HD charges 60 MiB, and a 50 MiB pack with 40 MiB HD
        // charges the full 50 MiB.
        foreach (var (fileBytes, hdBytes) in packs)
        {
            file += fileBytes;
            charge += ResidentCharge(fileBytes, hdBytes);
            largest = Math.Max(largest, fileBytes);
        }

        // Once the 128 MiB file total is exceeded, the packs are checked again as if against
        // BigPacksNative. The upgrade hint is offered only when that build would accept them. This
        // reads the sequence a second time, so it must be re-enumerable.
        if (!BigPacks(native))
            return largest > ClassicPackBytes
                ? $"Asset pack exceeds its 64 MiB limit. Packs up to 1 GiB need game {BigPacksNative} or newer."
                : file <= MapResidentBytes
                    ? null
                    : MapPacksProblem(packs, BigPacksNative) != null
                        ? "Map asset packs exceed the 128 MiB total limit."
                        : $"Map asset packs exceed the 128 MiB total limit. Game {BigPacksNative} or newer takes maps with bigger HD packs.";

        // The checks run in a fixed order: one pack's size, then the file total, then the resident
        // charge. The first limit broken gives the message.
        if (largest > BigPackBytes) return "Asset pack exceeds its 1 GiB limit.";
        if (file > MapPackFileBytes) return "Map asset packs exceed the 2 GiB total limit.";
        // The HD-exclusion wording is used only when some pack is over 64 MiB. Smaller packs are
        // charged in full anyway.
        return charge <= MapResidentBytes
            ? null
            : largest > ClassicPackBytes
                ? "Map asset packs exceed the 128 MiB limit of art the game keeps loaded: packs up to 64 MiB count in full, bigger packs count without their HD artwork."
                : "Map asset packs exceed the 128 MiB total limit.";
    }

    /// <summary>
    /// The native restore rules for a save's packs: the per-pack limit of the
    /// native build, and a 128 MiB total that counts whole files below the
    /// big-pack build and the resident charge from it.
    /// </summary>
    public static string? RestorePacksProblem(IEnumerable<(long File, long Charge)> packs, Version? native)
    {
        long charge = 0;
        long largest = 0;
        foreach (var (file, hd) in packs)
        {
            // Below BigPacksNative the whole file counts. From it, a pack over 64 MiB counts
            // without its declared HD bytes, as in ResidentCharge.
            charge += BigPacks(native) ? ResidentCharge(file, hd) : file;
            largest = Math.Max(largest, file);
        }

        // The per-pack limit is reported before the total, even when both are exceeded.
        if (largest > MaximumPackBytes(native))
            return BigPacks(native)
                ? "Asset pack exceeds its 1 GiB limit."
                : $"Asset pack exceeds its 64 MiB limit. Packs up to 1 GiB need game {BigPacksNative} or newer.";

        return charge <= MapResidentBytes ? null : "The map's original campaign audio packs exceed their 128 MiB total limit.";
    }

    /// <summary>
    /// Editor note for the lobby's 256 MB download limit, or null.
    /// </summary>
    public static string? LobbyDownloadNotice(long packFileBytes) =>
        packFileBytes > LobbyWarningBytes
            ? $"The map's asset packs total {(packFileBytes + 1024 * 1024 / 2) / (1024 * 1024)} MB. The multiplayer lobby download is limited to 256 MB: players must copy the map's Assets folder by hand."
            : null;

    /// <summary>
    /// A game version the editor emits for, taking precedence over every other
    /// source; null leaves the choice to them.
    /// </summary>
    internal static Version? WriteTargetOverride { get; set; }

    /// <summary>
    /// The active game folder the editor compiles against, supplied by the
    /// shell so the core stays independent of it.
    /// </summary>
    public static Func<string?>? EditorGameFolder { get; set; }

    /// <summary>
    /// The native game version asset packs are checked against when a map is
    /// saved: the override, else the target of the current async context,
    /// else the version of the editor's game. Null checks nothing.
    /// </summary>
    public static Version? WriteTarget
    {
        get
        {
            // A staged override wins over any async-context target and over the installed game.
            if (WriteTargetOverride is { } staged) return staged;
            var holder = s_writeTarget.Value;
            // An active scope stops the lookup here, so the game folder is never read while a
            // target is set.
            if (holder != null) return holder.Native;
            // A folder callback or version read that throws either of these exceptions yields
            // null, which makes every pack check lenient.
            try { return GameVersion(EditorGameFolder?.Invoke()); }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException) { return null; }
        }
    }

    /// <summary>
    /// The largest asset pack the translator may produce, in bytes, under the
    /// targeted game build: 1 GiB from <see cref="BigPacksNative"/>, else
    /// 64 MiB.
    /// </summary>
    public static long MaximumWriteBytes => MaximumPackBytes(WriteTarget);

    /// <summary>
    /// Aims the editor packaging pipeline at a native build for the current
    /// async context. Disposing restores the previous target; a second
    /// Dispose does nothing.
    /// </summary>
    public static IDisposable BeginWriteTarget(Version native)
    {
        // The outer holder is kept so nested scopes unwind in order. A new holder is assigned
        // rather than the old one changed, so only this async flow and flows it starts later see
        // the new target.
        var previous = s_writeTarget.Value;
        s_writeTarget.Value = new WriteTargetHolder { Native = native };
        return new WriteTargetScope(previous);
    }

    /// <summary>
    /// The major.minor.build file version stamped into a game folder's
    /// executable. Null when the game is absent or unreadable; callers then
    /// err on the lenient side.
    /// </summary>
    public static Version? GameVersion(string? gameFolder)
    {
        if (gameFolder == null) return null;
        var executable = Path.Combine(gameFolder, "JurassicWarWin11.exe");
        if (!File.Exists(executable)) return null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(executable);
            // Only three parts are kept. The file's private part is dropped, so gates written as
            // three-part versions compare on build numbers alone.
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Note shown beside an HD-graphics result when the game is older than the
    /// build that shows the HD art of menu pictures and sidebar frames, or null.
    /// </summary>
    public static string? HdArtNotice(bool menuHd, bool sidebarHd, Version? native) =>
        native == null ? null : (menuHd && native < SkinMenuHd) && sidebarHd && native < SidebarHdAllFrames
            ? "HD art of menu pictures and of sidebar frames 7-19 is shown by game 1.12.149.0 or newer; this game shows their Classic pixels in the HD view."
            : menuHd && native < SkinMenuHd
                ? "HD art of menu pictures is shown by game 1.12.149.0 or newer; this game shows their Classic pixels in the HD view."
                : sidebarHd && native < SidebarHdAllFrames
                    ? "HD art of sidebar frames 7-19 is shown by game 1.12.149.0 or newer; this game shows their Classic pixels in the HD view."
                    : null;

    /// <summary>Every asset-pack version the native pipeline has shipped from version 6.</summary>
    public static readonly PackGate[] AssetPacks =
    [
        .. Fix166Assets.Pack166 ? new PackGate[] { new(12, Fix166Assets.Native166, $"Asset pack version 12 (loop phases, soft HD shadows, free HD placement or the lean HD charge) requires native game build {Fix166Assets.Native166} or newer.") } : [],
        .. Fix164.Formats164 ? new PackGate[] { new(11, Fix164.Native164, $"Per-level food prices in asset packs (pack version 11) require native game build {Fix164.Native164} or newer.") } : [],
        new(8, new(1, 12, 133), "HD artwork in custom asset packs requires native game build 1.12.133 or newer."),
        new(9, new(1, 12, 134), "Custom sidebar artwork and icons in asset packs require native game build 1.12.134 or newer."),
        new(10, new(1, 12, 135), "HD terrain tiles in asset packs require native game build 1.12.135 or newer."),
        new(7, new(1, 12, 27), "Custom wildlife carried food requires native game build 1.12.27 or newer."),
        new(6, new(1, 12, 26), "Custom production costs and icons require native game v1.11F (build 1.12.26) or newer."),
    ];

    /// <summary>
    /// Gates for asset-pack versions 3 to 5, checked after the map formats.
    /// </summary>
    public static readonly PackGate[] OlderAssetPacks =
    [
        new(3, new(1, 12, 3), "Death artwork, combat matchups, passive wildlife, custom trees and campaign sound packs require game build 1.12.3 or newer. Update the game before installing."),
        new(4, new(1, 12, 5), "Scenery ambience requires native game build 1.12.5 or newer."),
        new(5, new(1, 12, 8), "Custom spell animations require native game build 1.12.8 or newer."),
    ];

    /// <summary>
    /// These builds feed both the MapVersions rows for formats 12 and 13 and the gates built from
    /// those rows.
    /// </summary>
    public static readonly Version CustomUnitEventsNative = new(1, 12, 152);
    public static readonly Version DefeatItemEventsNative = new(1, 12, 156);

    /// <summary>
    /// Native map-format minimums, one row per gate; formats 14 to 16 only
    /// where the editor writes them.
    /// </summary>
    public static readonly PackGate[] MapVersions =
    [
        .. Fix169Editor.AnimatedPortraits && Fix166Events.Formats166 ? new PackGate[] { new(16, AnimatedPortraits.Native170, $"Animated message portraits in scripted events (map format 16) require native game build {AnimatedPortraits.Native170} or newer.") } : [],
        .. Fix166Events.Formats166 ? new PackGate[] { new(15, Fix166Events.Native166, $"Counters, repeating timers, message audiences, translations, speakers and portraits, and camera and control-lock audiences in scripted events (map format 15) require native game build {Fix166Events.Native166} or newer.") } : [],
        .. Fix164.Formats164 ? new PackGate[] { new(14, Fix164.Native164, $"Message on-screen times in scripted events (map format 14) require native game build {Fix164.Native164} or newer.") } : [],
        new(13, DefeatItemEventsNative, $"Defeat and item pick-up events require native game build {DefeatItemEventsNative} or newer."),
        new(12, CustomUnitEventsNative, $"Custom units in scripted events require native game build {CustomUnitEventsNative} or newer."),
        new(11, new(1, 12, 140), "Alliances, more scripted events, new event conditions/actions and cinematics require native game build 1.12.140 or newer."),
        new(10, new(1, 12, 18), "Custom construction, barracks and armory choices require native game build 1.12.18 or newer."),
        new(9, new(1, 12, 12), "Original tribe exceptions require native game build 1.12.12 or newer."),
        new(8, new(1, 12, 11), "Timed fog reveals require native game build 1.12.11 or newer."),
        new(7, new(1, 12, 10), "Custom tribe colours, training rosters and Ranger resurrection require native game build 1.12.10 or newer."),
        new(6, new(1, 12, 6), "Custom spells, tribes and timed weather require native game build 1.12.6 or newer."),
        new(2, new(1, 12, 0), "Per-tribe cameras and custom asset packs require native game 1.12A or newer. Update the game before installing."),
        new(3, new(1, 12, 1), "Independent assets and timed animations require native game 1.12B or newer. Update the game before installing."),
        .. Fix164.Gates164 ? new PackGate[] {
            new(5, new(1, 12, 6), "Scripted camera, sound and spawn events and event conditions require native game build 1.12.6 or newer. Update the game before installing."),
            new(4, new(1, 12, 6), "Scripted map events require native game build 1.12.6 or newer. Update the game before installing.") } : [],
    ];

    /// <summary>Campaign format 3 shipped with native 1.12.6.</summary>
    public static readonly Gate CampaignEvents = new(new(1, 12, 6), "Campaign special events require native game build 1.12.6 or newer. Update the game before installing.");

    /// <summary>First WAV-capable native build.</summary>
    public static readonly Version PackWavNative = new(1, 12, 162);
    /// <summary>
    /// PackWavNative is declared above because static fields initialize in text order. Declared
    /// below, the message would interpolate null.
    /// </summary>
    public static readonly Gate PackWavSounds = new(PackWavNative, $"WAV sounds in asset packs require native game build {PackWavNative} or newer. Update the game before installing.");

    public static readonly Gate ContentDeployment = new(new(1, 11, 3), "Custom content deployment requires native game 1.11D or newer.");
    /// <summary>Campaign format 2 shipped with native 1.11E.</summary>
    public static readonly Gate CampaignObjectives = new(new(1, 11, 4), "These campaign objectives require native game 1.11E or newer. Update the game before installing.");
    /// <summary>The first native build that supports in-editor playtesting.</summary>
    public static readonly Gate EditorPlaytest = new(new(1, 12, 37), "In-editor playtesting requires native game build 1.12.37 or newer. Update the game to keep language restarts inside the editor.");
    /// <summary>Map format 14's native release.</summary>
    public static readonly Gate MessageTimes = new(Fix164.Native164, $"Message on-screen times in scripted events (map format 14) require native game build {Fix164.Native164} or newer.");
    /// <summary>Campaign format 5's native release.</summary>
    public static readonly Gate CampaignEventsDecide = new(Fix166Events.Native166, $"Events decide, branches after a victory or defeat, carried food and briefing pictures (campaign format 5) require native game build {Fix166Events.Native166} or newer. Update the game before installing.");
    /// <summary>Campaign fog's native release.</summary>
    public static readonly Gate CampaignFog = new(Fix164.Native164, $"A mission's own fog of war (campaign format 4) requires native game build {Fix164.Native164} or newer. Update the game before installing.");

    /// <summary>
    /// MapGate reads MapVersions, which must stay declared above these fields. If it were below,
    /// the array would still be null when these run. First also throws if a format row is missing;
    /// formats 6 to 13 are always present. Each minimum here must match its row's.
    /// </summary>
    public static readonly Gate DefeatItemEvents = new(DefeatItemEventsNative, MapGate(13));
    public static readonly Gate CustomUnitEvents = new(CustomUnitEventsNative, MapGate(12));
    public static readonly Gate ScriptedEvents = new(new(1, 12, 140), MapGate(11));
    public static readonly Gate ProductionChoices = new(new(1, 12, 18), MapGate(10));
    public static readonly Gate TribeExceptions = new(new(1, 12, 12), MapGate(9));
    public static readonly Gate TimedFogReveal = new(new(1, 12, 11), MapGate(8));
    public static readonly Gate TribeExtensions = new(new(1, 12, 10), MapGate(7));
    public static readonly Gate CustomRules = new(new(1, 12, 6), MapGate(6));

    /// <summary>First native HD-View window.</summary>
    public static readonly Version HdView = new(1, 12, 131);
    /// <summary>Native script-only project hot reload.</summary>
    public static readonly Version HotReload = new(1, 12, 135);
    /// <summary>Native hot reload rejects presentation changes.</summary>
    public static readonly Version HotReloadArtOnly = new(1, 12, 138);
    /// <summary>Native 1.12.139.0 adds per-area edit reports.</summary>
    public static readonly Version HotReloadReport = new(1, 12, 139);
    /// <summary>Native 1.12.137.0 first plays .SMK campaign films.</summary>
    public static readonly Version CampaignVideos = new(1, 12, 137);
    /// <summary>Native 1.12.138.0 skips a damaged film safely.</summary>
    public static readonly Version CampaignVideoCheck = new(1, 12, 138);
    /// <summary>Native 1.12.149.0 shows menu pictures and the whole sidebar's HD art.</summary>
    public static readonly Version SkinMenuHd = new(1, 12, 149);
    /// <summary>
    /// HdArtNotice tests this apart from SkinMenuHd, but its messages hard-code 1.12.149.0.
    /// Changing either build means changing that text.
    /// </summary>
    public static readonly Version SidebarHdAllFrames = new(1, 12, 149);
    /// <summary>
    /// Native 1.12.155.0's v12 reader understands the 64 MiB to 1 GiB big
    /// packs, charging the resident limit without declared HD artwork.
    /// </summary>
    public static readonly Version BigPacksNative = new(1, 12, 155);

    /// <summary>
    /// Each async flow sees its own holder. A child task inherits the holder current when it
    /// starts.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<WriteTargetHolder> s_writeTarget = new();

    /// <summary>One requirement: the first native build that understands it.</summary>
    public sealed record Gate(Version Minimum, string Message);

    /// <summary>A requirement keyed by its asset-pack version.</summary>
    public sealed record PackGate(int PackVersion, Version Minimum, string Message);

    /// <summary>
    /// Refuses asset packs the native build cannot run.
    /// </summary>
    public static void RequirePacks(int packVersion, Version native)
    {
        // Every gate at or below the pack version is checked, and the first failing row in array
        // order supplies the message. The array is not sorted by version, so reordering it changes
        // which message is shown.
        var gates = AssetPacks;
        foreach (var gate in gates) if (packVersion >= gate.PackVersion && native < gate.Minimum)
            throw new InvalidDataException(gate.Message);
    }

    /// <summary>
    /// Refuses content the gate applies to when the native build is older
    /// than the gate.
    /// </summary>
    public static void Require(this Gate gate, bool applies, Version native)
    {
        // A null native compares below any Version, so this would refuse when applies is true.
        if (applies && native < gate.Minimum) throw new InvalidDataException(gate.Message);
    }

    /// <summary>
    /// Refuses an archive the installed native game cannot run: its campaign,
    /// asset-pack and map formats and its WAV sounds.
    /// </summary>
    public static void RequireContent(Version native, int mapVersion, int packVersion, int campaignVersion, bool campaign, bool wavSounds = false)
    {
        // This gate always applies: any build below 1.11.3 is refused before format checks.
        ContentDeployment.Require(true, native);
        CampaignObjectives.Require(campaign && campaignVersion >= 2, native);
        // Campaign gates apply only to campaigns, and formats 3 to 5 only when their feature flag
        // is on.
        CampaignEvents.Require(Fix164.Gates164 && campaign && campaignVersion >= 3, native);
        CampaignFog.Require(Fix164.Formats164 && campaign && campaignVersion >= 4, native);
        CampaignEventsDecide.Require(Fix166Events.Formats166 && campaign && campaignVersion >= 5, native);
        PackWavSounds.Require(Fix164.Gates164 && wavSounds, native);
        // Pack versions 6 and up are checked before the map formats, so for a doubly old build the
        // pack message wins.
        RequirePacks(packVersion, native);
        // Rows are checked in array order, so formats 2 and 3 come after 6 and up, and 4 and 5
        // come last.
        foreach (var gate in MapVersions)
        {
            if (mapVersion >= gate.PackVersion && native < gate.Minimum)
                throw new InvalidDataException(gate.Message);
        }

        // Pack versions 3 to 5 come last, so any newer pack or map gate reports first.
        foreach (var gate in OlderAssetPacks)
            if (packVersion >= gate.PackVersion && native < gate.Minimum)
                throw new InvalidDataException(gate.Message);
    }

    /// <summary>Editor note for the native film gates, or null.</summary>
    public static string? FilmNotice(bool hasFilms, Version? native) => hasFilms
        ? native < CampaignVideos
            ? "This game skips campaign films: they need game 1.12.137.0 or newer. The campaign plays without them."
            : native < CampaignVideoCheck ? "This game plays campaign films without checking them; game 1.12.138.0 or newer skips a damaged film instead of playing it." : null
        : null;

    private sealed class WriteTargetHolder
    {
        /// <summary>
        /// Holds the target for one scope. BeginWriteTarget always assigns a non-null version.
        /// </summary>
        public Version? Native;
    }

    private sealed class WriteTargetScope : IDisposable
    {
        private readonly WriteTargetHolder? _previous;
        private bool _disposed;

        internal WriteTargetScope(WriteTargetHolder? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Without this, a late second Dispose could overwrite a target set by a newer scope.
            if (_disposed) return;
            _disposed = true;
            // For the outermost scope the previous holder is null, which clears the context
            // target. Restoring only affects the flow where Dispose runs.
            s_writeTarget.Value = _previous!;
        }
    }
}
