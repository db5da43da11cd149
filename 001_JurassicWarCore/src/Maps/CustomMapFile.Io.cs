/*
 * Reads and writes a map document: a ZIP holding a JSON manifest plus one entry per name in
 * SectionNames. Every load goes through Read, which hashes the raw bytes, parses the manifest,
 * reads each section and checks them against the hashes stored at save. It then optionally repairs
 * the manifest, and either validates or only converts to a map. Saving goes through Commit, which
 * updates the version, size, time and section hashes in the manifest and writes the whole ZIP
 * through AtomicFile. Validate and EventSaveProblems hold the checks that save and load rely on.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

public sealed partial class CustomMapFile
{
    public const string ManifestEntry = "manifest.json";
    public const string Extension = ".jwmap";

    // Nulls are left out so optional lists and texts stay absent; everything else is written, so
    // defaults that are not the CLR default (Enabled = true) survive a round trip.
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Without warnings there is no Repair, and without recovery the full Validate runs, so a
    /// document Save would refuse throws here.
    /// </summary>
    public static CustomMapFile Load(string path) => Read(path, null, recovery: false);
    /// <summary>Load, repairing what a save would refuse and saying so in <paramref name="warnings"/>.</summary>
    public static CustomMapFile LoadForEditing(string path, List<string> warnings) => Read(path, warnings, recovery: false);
    /// <summary>An autosaved copy: it holds the work as it was, so it is not held to the save checks.</summary>
    public static CustomMapFile LoadRecovery(string path) => Read(path, null, recovery: true);
    /// <summary>
    /// Repairs the manifest and skips Validate, running only ToMap.
    /// </summary>
    public static CustomMapFile LoadRecoveryForEditing(string path, List<string> warnings) => Read(path, warnings, recovery: true);

    private static CustomMapFile Read(string path, List<string>? warnings, bool recovery)
    {
        string full = Path.GetFullPath(path);
        // The hash is taken from the same buffer that is parsed, so LoadedSourceSha256 matches
        // exactly the bytes loaded; Convert.ToHexString gives uppercase hex.
        byte[] bytes = File.ReadAllBytes(full);
        CustomMapFile file = new()
        {
            SourceDirectory = Path.GetDirectoryName(full),
            LoadedSourcePath = full,
            LoadedSourceSha256 = Convert.ToHexString(SHA256.HashData(bytes))
        };
        // Only exceptions accepted by IsMalformedJson are rewrapped; others, such as a missing
        // section, pass through unchanged.
        try
        {
            using ZipArchive zip = new(new MemoryStream(bytes), ZipArchiveMode.Read);
            ZipArchiveEntry manifest = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("The map has no manifest.");
            using (JsonDocument document = JsonDocument.Parse(ReadEntry(manifest)))
            {
                // Duplicate keys are refused rather than letting the last one win.
                CustomCampaignFile.RejectDuplicateProperties(document.RootElement);
                file.Info = document.RootElement.Deserialize<Manifest>() ?? throw new InvalidDataException("The map has no manifest.");
            }
            // Sections keeps the order of SectionNames, so Sections[i] always belongs to
            // SectionNames[i]; Commit and the hash check below rely on this.
            file.Sections = [.. SectionNames.Select(name =>
                ReadEntry(zip.GetEntry(name) ?? throw new InvalidDataException($"The map has no {name} section.")))];
        }
        catch (Exception exception) when (CustomCampaignFile.IsMalformedJson(exception))
        {
            throw new InvalidDataException("The map's manifest is not valid. " + exception.Message, exception);
        }
        file.Info.SourcePath = full;
        // A too-new format is refused here even for recovery loads; a version below 1 is left to
        // Validate.
        if (file.Info.Version > MaximumVersion)
            throw new InvalidDataException($"The map uses format {file.Info.Version}; this editor reads up to format {MaximumVersion}. Update the editor.");
        // The hashes written at save tell a damaged section from an edited one.
        foreach ((string name, string hash) in file.Info.Sections ?? [])
        {
            // A hash for a name outside SectionNames counts as damage; a section without a stored
            // hash is not checked, and a null Sections dictionary skips the check entirely.
            int index = Array.IndexOf(SectionNames, name);
            if (index < 0 || !hash.Equals(Convert.ToHexString(SHA256.HashData(file.Sections[index])), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The map's {name} section is damaged.");
        }
        // Repair runs before Validate, so the editing loads pass checks such as the one for empty
        // actions.
        if (warnings is not null) Repair(file.Info, warnings);
        if (!recovery) file.Validate();
        else file.ToMap();
        return file;
    }

    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using Stream input = entry.Open();
        using MemoryStream copy = new();
        input.CopyTo(copy);
        return copy.ToArray();
    }

    // Repairs that keep the author's work: empty rows go, and references to events that are gone
    // are cleared (Save would otherwise refuse the map).
    private static void Repair(Manifest info, List<string> warnings)
    {
        if (info.Triggers is not { } triggers) return;
        // The pattern captures the count only when positive; two null rows give "2 empty scripted
        // event(s) were removed."
        if (triggers.RemoveAll(t => t is null) is > 0 and var empty)
            warnings.Add($"{empty} empty scripted event(s) were removed.");
        foreach (TriggerBox trigger in triggers)
        {
            // A null action list becomes empty without a warning, so the reference checks below
            // can enumerate it.
            trigger.Events ??= [];
            if (trigger.Events.RemoveAll(e => e is null) > 0)
                warnings.Add(Fix166Events.EventLinePrefix(triggers.IndexOf(trigger)) + trigger.Name + "\": empty actions were removed.");
        }
        // Duplicate ids collapse into one set entry; duplicates are left for Validate to refuse.
        HashSet<Guid> ids = [.. triggers.Select(t => t.Id)];
        foreach (TriggerBox trigger in triggers)
        {
            bool cleared = false;
            // Guid.Empty means no event and is never cleared; a trigger that clears several
            // references still gets just one warning.
            if (trigger.SourceEvent != Guid.Empty && !ids.Contains(trigger.SourceEvent)) { trigger.SourceEvent = Guid.Empty; cleared = true; }
            foreach (TriggerEvent e in trigger.Events.Where(e => e.Kind == "EventSwitch" && e.TargetEvent != Guid.Empty && !ids.Contains(e.TargetEvent)))
            {
                e.TargetEvent = Guid.Empty;
                cleared = true;
            }
            if (cleared)
                warnings.Add(Fix166Events.EventLinePrefix(triggers.IndexOf(trigger)) + trigger.Name + "\": it named an event that no longer exists; choose another event.");
        }
    }

    /// <summary>Writes the document; a recovery copy skips the save checks (it keeps unfinished work).</summary>
    public void Save(string path, bool recovery = false)
    {
        // A recovery save skips the destination check, so it may write a packaged copy or a name
        // without the .jwmap extension.
        if (!recovery) ValidateSaveDestination(path);
        Commit(path, recovery, null);
    }

    /// <summary>Saves, holding the guard <paramref name="commitGuard"/> opens around the final swap.</summary>
    public void SaveWithCommitGuard(string path, Func<IDisposable> commitGuard)
    {
        ValidateSaveDestination(path);
        Commit(path, false, commitGuard);
    }

    private void Commit(string path, bool recovery, Func<IDisposable?>? commitGuard)
    {
        // The version is only raised, to the newest format the document uses, and the rules follow it.
        int format = SavedFormat();
        // Example: a version 1 document whose content needs format 3 is saved as version 3 with
        // RulesFor(3) replacing its rules.
        if (format != Info.Version)
        {
            Info.Version = format;
            Info.Rules = RulesFor(format);
        }
        // Validation runs after the version change, so the range check sees the new version.
        if (!recovery) Validate();
        // ToMap supplies the width and height stored in the manifest.
        PwarMap map = ToMap();
        Info.Width = map.Width;
        Info.Height = map.Height;
        Info.ModifiedUtc = DateTime.UtcNow;
        // Hashes are recomputed on every save in the uppercase hex form that Read compares
        // case-insensitively.
        Info.Sections = SectionNames.Select((name, i) => (name, i))
            .ToDictionary(p => p.name, p => Convert.ToHexString(SHA256.HashData(Sections[p.i])));
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(Info, WriteOptions);
        string full = Path.GetFullPath(path);
        // The manifest is serialized beforehand, so the writer delegate only copies bytes into the
        // archive.
        string? sha = AtomicFile.WriteWithCommitGuard(full, output =>
        {
            using ZipArchive zip = new(output, ZipArchiveMode.Create, leaveOpen: true);
            Write(zip, ManifestEntry, manifest);
            for (int i = 0; i < SectionNames.Length; i++) Write(zip, SectionNames[i], Sections[i]);
        }, commitGuard);
        // These are set only once the write returns; if it throws, the last saved path and hash
        // keep their previous values.
        LastSavedPath = full;
        LastSavedSha256 = sha;
        Info.SourcePath = full;
    }

    private static void Write(ZipArchive zip, string name, byte[] bytes)
    {
        using Stream sink = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        sink.Write(bytes);
    }

    /// <summary>A campaign's packaged copy: Maps/&lt;sha256&gt;.jwmap beside a .jwcampaign. It is never overwritten.</summary>
    public static bool IsPackagedCopy(string path)
    {
        // Example: <64 hex digits>.jwmap inside a folder named Maps whose parent holds any
        // .jwcampaign is a packaged copy; a 63-character stem, or a parent folder without a
        // campaign, is not.
        string full = Path.GetFullPath(path);
        string stem = Path.GetFileNameWithoutExtension(full);
        string? folder = Path.GetDirectoryName(full);
        // Uri.IsHexDigit accepts both letter cases, so hashes written in lowercase by deployment
        // also match.
        if (stem.Length != 64 || !stem.All(Uri.IsHexDigit) || folder is null
            || !Path.GetFileName(folder).Equals("Maps", StringComparison.OrdinalIgnoreCase)) return false;
        string? campaign = Path.GetDirectoryName(folder);
        return campaign is not null && Directory.Exists(campaign)
            && Directory.EnumerateFiles(campaign, "*.jwcampaign").Any();
    }

    public static void ValidateSaveDestination(string path)
    {
        // The extension comparison ignores case, so .JWMAP passes.
        if (!Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Save maps as .jwmap files.");
        if (IsPackagedCopy(path))
            throw new InvalidDataException("This is a campaign's packaged map. Save a copy under another name instead.");
        AtomicFile.ValidateName(path);
    }

    /// <summary>Refuses what the game or a later load would refuse.</summary>
    public void Validate()
    {
        if (Info is null) throw new InvalidDataException("The map has no manifest.");
        // ToMap runs first, so sections that cannot form a map fail before any manifest rule is
        // checked.
        PwarMap map = ToMap();
        if (Info.Version is < 1 or > MaximumVersion)
            throw new InvalidDataException($"Unsupported map format {Info.Version}.");
        int format = SavedFormat();
        List<TriggerBox> triggers = Info.Triggers ?? [];
        // Limits follow SavedFormat rather than the stored version, matching what Commit will
        // write.
        if (triggers.Count > TriggerLimit(format))
            throw new InvalidDataException($"The map has {triggers.Count} scripted events; at most {TriggerLimit(format)} are possible.");
        // This null check must come before the id and action-count checks, which dereference each
        // trigger and its events.
        if (triggers.Any(t => t?.Events is null || t.Events.Any(e => e is null)))
            throw new InvalidDataException("A scripted event is empty.");
        if (triggers.Select(t => t.Id).Distinct().Count() != triggers.Count)
            throw new InvalidDataException("Two scripted events share one identity.");
        if (triggers.FirstOrDefault(t => t.Events.Count > ActionLimit(format)) is { } crowded)
            throw new InvalidDataException($"Scripted event \"{crowded.Name}\" has {crowded.Events.Count} actions; at most {ActionLimit(format)} are possible.");
        // Null or blank names, names that are too long, duplicate names (compared
        // case-sensitively) and too many counters all give one message.
        if (Info.Counters is { } counters && (counters.Count > Fix166Events.MaximumCounters
            || counters.Any(c => c is null || string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > Fix166Events.MaximumCounterName)
            || counters.Select(c => c.Name).Distinct().Count() != counters.Count))
            throw new InvalidDataException($"Use at most {Fix166Events.MaximumCounters} counters with unique names of up to {Fix166Events.MaximumCounterName} characters.");
        // Tribes range from 0 to 7 with the lower tribe first: (2,5) passes, while (5,2) and (3,3)
        // are refused.
        if (Info.Alliances?.Any(a => a is null || a.A is < 0 or > 7 || a.B is < 0 or > 7 || a.A >= a.B) == true)
            throw new InvalidDataException("An alliance needs two different tribes, lower tribe first.");
        if (Info.CameraStarts is { } cameras && (cameras.Any(c => c is null || c.Tribe is < 0 or > 7)
            || cameras.Select(c => c.Tribe).Distinct().Count() != cameras.Count))
            throw new InvalidDataException("Each tribe has at most one camera start.");
        // An offset must be a whole multiple of SlotBytes, and the whole slot, offset plus
        // SlotBytes, must fit within map.OB.
        if (Info.AssetInstances?.Any(i => i is null || i.Offset < 0 || i.Offset % SlotBytes != 0 || i.Offset + SlotBytes > map.OB.Length) == true)
            throw new InvalidDataException("A custom asset names an entity slot outside the map.");
        // Packs are compared by Id, so two references with one Id count as attached twice.
        if (Info.AssetPacks is { } packs && (packs.Any(p => p is null) || packs.Select(p => p.Id).Distinct().Count() != packs.Count))
            throw new InvalidDataException("An asset pack is attached twice.");
        WorldRules.Validate(Info.SpellRules, Info.TribeRules);
        CampaignEntityIdentity.Validate(Info.Editor);
    }

    /// <summary>The map's scripted-event warnings (Fix166Events.Lint).</summary>
    public List<string> EventWarnings() => Fix166Events.Lint(this);

    /// <summary>
    /// What Save would leave broken, by scripted event index: references to events that are gone
    /// and custom units none of the attached packs provides (checked when <paramref name="variants"/> is given).
    /// </summary>
    public List<(int Track, string Message)> EventSaveProblems<T>(IReadOnlyDictionary<(Guid Pack, Guid Variant), T>? variants)
    {
        // Reports without repairing, and one trigger can get up to three messages.
        List<(int, string)> problems = [];
        List<TriggerBox> triggers = Info.Triggers ?? [];
        HashSet<Guid> ids = [.. triggers.Where(t => t is not null).Select(t => t.Id)];
        for (int i = 0; i < triggers.Count; i++)
        {
            TriggerBox? t = triggers[i];
            // Null triggers are skipped, but the index still advances, so Track is the position in
            // Info.Triggers.
            if (t is null) continue;
            string prefix = Fix166Events.EventLinePrefix(i) + t.Name + "\": ";
            // Unlike Repair, Guid.Empty is not exempt here, so an EventFired trigger with no
            // source is reported unless some trigger has an empty id.
            if (t.Activation == "EventFired" && !ids.Contains(t.SourceEvent))
                problems.Add((i, prefix + "it waits for an event that no longer exists."));
            if (t.Events?.Any(e => e?.Kind == "EventSwitch" && !ids.Contains(e.TargetEvent)) == true)
                problems.Add((i, prefix + "it switches an event that no longer exists."));
            // Only the dictionary's keys are used; T is never read, and a null dictionary skips
            // the custom unit check.
            if (variants is not null && (t.UsesCustomUnit && !variants.ContainsKey((t.AssetPack, t.AssetVariant))
                || t.Events?.Any(e => e is { UsesCustomUnit: true } && !variants.ContainsKey((e.AssetPack, e.AssetVariant))) == true))
                problems.Add((i, prefix + "it names a custom unit that no attached asset pack provides."));
        }
        return problems;
    }
}
