/*
 * Builds the editor's support views: the reference library, the diagnostics hub, the history and
 * recovery list, and the preferences window. Each hub hands ShowSupport a title, an intro line and
 * a list of SupportTopic entries. Their Command actions mostly call existing click handlers,
 * passing this window as sender. History and recovery merges in-memory named checkpoints for the
 * open map with disk recovery files found by SupportRecoveryFiles. Restore actions compare the
 * document key and generation captured when the list was built. Map thumbnails need the loaded
 * palette and tiles archive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using Microsoft.Win32;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{

    /// <summary>
    /// Four topics (Combat, Artwork, Audio, Manuals). Each command calls an existing click handler
    /// with this window as sender and a new RoutedEventArgs, so no handler logic is duplicated
    /// here.
    /// </summary>
    private void ReferenceHub_Click(object sender, RoutedEventArgs e) => ShowSupport("Reference library", "Original game reference and map content have different scopes. Browsing a reference never installs content.",
        [new SupportTopic("Combat", "Combat reference", "Original statistics and controlled simulation", "Compare original combat statistics and simulate a controlled fight. This is a reference tool; authored asset and tribe modifiers belong in their studios.", [Command("Open Combat Studio", () => OpenCombatSimulator_Click(this, new RoutedEventArgs())), Command("Create or edit asset modifiers", () => OpenAssetPackStudio_Click(this, new RoutedEventArgs()))]),
        new SupportTopic("Artwork", "Original menu artwork", "Browse the selected game's archive art", "Original game archive — view the retail menu artwork. Custom asset artwork is edited in Unit & World Creation Studio and saved to a separate pack.", [Command("Browse original menu art", () => OpenMainMenu_Click(this, new RoutedEventArgs())), Command("Edit custom asset art", () => OpenAssetPackStudio_Click(this, new RoutedEventArgs()))]),
        new SupportTopic("Audio", "Original audio and mission overrides", "Audition original audio or author a separate pack", "Original game archive — browse and audition the retail sound bank and music. Select a supported game sound, then Create map audio override copies that exact resource and its PCM into a new separate pack with a named map destination. Save before attachment; a changed destination is rejected. Music is reference/export only. Original-file replacement controls remain protected.", [Command("Browse originals / choose override template", () => OpenSounds_Click(this, new RoutedEventArgs())), Command("Create asset sounds", () => OpenAssetPackStudio_Click(this, new RoutedEventArgs())), Command("Campaign mission audio", () => CampaignStudio_Click(this, new RoutedEventArgs()))]),
        new SupportTopic("Manuals", "Complete reference guides", "All existing manuals remain available", "Browse the detailed editor, artwork, audio and gameplay reference. These explain original engine behavior and supported authoring limits.", [Command("Browse guides", () => OpenGuides_Click(this, new RoutedEventArgs())), Command("Creation checklists", () => CreationGuides_Click(this, new RoutedEventArgs()))])]);

    /// <summary>
    /// Produces the plain-text report used by both hubs and the preferences window. Each optional
    /// value falls back to a readable placeholder, so the text builds without a map, selection or
    /// game folder.
    /// </summary>
    private string BuildSupportDiagnostics()
    {
        // Reads the assembly's informational version attribute; "unknown" is shown when the
        // attribute is absent.
        string version = typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        PwarMap? map = _currentMap;
        // Tile coordinates are pixel positions divided by 32, and the record number is the byte
        // offset divided by 96, using integer division. For example, Xpx 200, Ypx 64 and Offset
        // 480 give tile 6, 2 and record 5.
        string selected = _selectedEntry is { } entry ? $"{EntityName(entry.Id)} · {GameNames.GetTribeLabel(entry.Tribe)} · tile {entry.Xpx / 32}, {entry.Ypx / 32} · record {entry.Offset / 96}" : "None";
        // Event and pack counts read 0 when either the custom map info or its list is null. The
        // raw interpolated literal strips the indentation up to the closing quotes.
        return $"""
            Jurassic War World Studio {version}
            Active workspace: {(CampaignActive ? "Campaign" : "Map")}
            Scope: retained map document (includes unsaved map edits; campaign metadata is separate)
            Map document: {SupportDocumentName}
            Map document file: {_customMapPath ?? "Not saved as a custom map"}
            Map size: {(map is null ? "No map" : $"{map.Width} × {map.Height} tiles")}
            Selected entity: {selected}
            Authored events: {_customMapInfo?.Triggers?.Count ?? 0}
            Attached asset packs: {_customMapInfo?.AssetPacks?.Count ?? 0}
            Editor language: {EditorLocalization.CurrentLanguage}
            Game asset folder: {_gameDataDirectory ?? "Not selected"}
            Editor storage: {Path.GetDirectoryName(SettingsPath)}
            Runtime: {Environment.Version}
            OS: {Environment.OSVersion}

            This report contains local file paths. Review it before sharing.
            """;
    }

    /// <summary>
    /// BuildSupportDiagnostics runs when this hub opens, so the Map and Report bodies show the
    /// state at that moment. The Copy report command builds the text again when clicked, so the
    /// copied report can differ if the map changed in between.
    /// </summary>
    private void DiagnosticsHub_Click(object sender, RoutedEventArgs e) => ShowSupport("Advanced diagnostics", $"Active workspace: {(CampaignActive ? "Campaign" : "Map")} · Map tools read the retained map: {SupportDocumentName}, including unsaved map edits. Campaign metadata is separate. Readable tools first; record codes remain available.",
        [new SupportTopic("Map", "Map overview", "Dimensions, source, selection and attached content", BuildSupportDiagnostics(), [Command("Check world", () => ValidateCurrentMap_Click(this, new RoutedEventArgs())), Command("Raw map bytes (hex)", () => OpenHexViewer_Click(this, new RoutedEventArgs()))]),
        new SupportTopic("Entities", "Units, wildlife, buildings and items", "Search readable object names and locate them on the map", "Entity search uses the current unsaved map and can locate the selected result. Selected record opens only the exact currently selected pool record. All records remains available separately; opening either view does not apply pending Inspector drafts.", [Command("Find and locate objects", () => OpenMapSearch_Click(this, new RoutedEventArgs())), Command("Focus selected object", () => FocusSelection_Click(this, new RoutedEventArgs())), Command("Selected entity record (OB)", OpenSelectedSupportRecord), Command("All entity records (OB)", () => OpenObInspector_Click(this, new RoutedEventArgs()))]),
        new SupportTopic("Events", "Events and authored triggers", "Original event records and current authored map events", "Original EV records are diagnostic data. Authored map triggers are edited in the event tool and saved in this map. Changes to the original game archives are never performed by this hub.", [Command("Original event records (EV)", () => OpenEventDiagnostics_Click(this, new RoutedEventArgs())), Command("Edit authored map events", () => TriggerBoxes_Click(this, new RoutedEventArgs()))]),
        new SupportTopic("Game state", "Game state and armory data", "Readable summaries before numeric fields", "Game state summary explains the current map's original GI fields. Dump commands save technical reports only after you choose a destination. Clear active effects remains a separate explicit command in the Tools menu.", [Command("Game state summary (GI)", () => OpenGiSummary_Click(this, new RoutedEventArgs())), Command("Export game state report", () => DumpGi_Click(this, new RoutedEventArgs())), Command("Export armory report", () => DumpArmories_Click(this, new RoutedEventArgs()))]),
        new SupportTopic("Report", "Copy support report", "Editor version, document scope and local environment", BuildSupportDiagnostics(), [Command("Copy report", () => { Clipboard.SetText(BuildSupportDiagnostics()); StudioStatus.Text = "Support report copied. Review local paths before sharing."; }), Command("Preferences", () => Preferences_Click(this, new RoutedEventArgs()))])]);

    /// <summary>
    /// Opens the OB inspector on only the selected entity's pool record. It uses the same
    /// offset-to-slot rule as the diagnostics report.
    /// </summary>
    private void OpenSelectedSupportRecord()
    {
        if (_selectedEntry is not { } entry || _currentMap is null)
        {
            MessageBox.Show(this, "Select an entity on the map, then open its record.", "Selected entity record");
            return;
        }
        // Each record is 96 bytes, so an offset of 960 selects slot 10.
        int slot = entry.Offset / 96;
        ObInfo[] rows = [.. ExtractObDebug().Where(row => row.Index == slot)];
        // Zero matching rows and several matching rows both lead to the same message, and nothing
        // opens.
        if (rows.Length != 1)
        {
            MessageBox.Show(this, "The selected record is no longer active. Select the entity again.", "Selected entity record");
            return;
        }
        // The inspector is modeless and owned by this window, and its title names the document,
        // entity and slot.
        new ObInspectorWindow(rows) { Owner = this, Title = $"{SupportDocumentName} · {EntityName(entry.Id)} · record {slot} (OB)" }.Show();
    }

    /// <summary>
    /// Builds the preferences window in code. The local Section and Button functions append to the
    /// same StackPanel, so the order of the calls is the on-screen order. The window is shown
    /// modeless.
    /// </summary>
    private void Preferences_Click(object sender, RoutedEventArgs e)
    {
        var window = new Window { Title = "Editor preferences", Owner = this, Width = 780, Height = 650, MinWidth = 600, MinHeight = 430, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(16, 28, 22)), Foreground = Brushes.WhiteSmoke };
        var panel = new StackPanel { Margin = new Thickness(24) };
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(StudioArtwork.Header("Editor preferences", "Settings for this computer. Tribe rules, weather, resources and artwork belong to their map, campaign or asset pack."));
        Section("Language", true);
        Section("Editor interface language. Game launch uses a compatible installed language pack.", false);
        // "Follow game language" is a sentinel first item standing for a null preference. A null
        // PreferredLanguage therefore selects it.
        var languages = new ComboBox { ItemsSource = new[] { "Follow game language" }.Concat(EditorLocalization.SupportedLanguages).ToArray(), SelectedItem = EditorLocalization.PreferredLanguage ?? "Follow game language", MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 32 };
        var languageState = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 5), Text = "Remembered for this editor. Current interface: " + EditorLocalization.CurrentLanguage };
        // The sentinel is turned back into null before SetPreferredLanguage is called. The text
        // block shows whether the preference was stored, using the boolean result.
        languages.SelectionChanged += (_, _) =>
        {
            // The language changes even when the save fails; the result reports only the save.
            languageState.Text = EditorLocalization.SetPreferredLanguage(languages.SelectedItem as string == "Follow game language" ? null : languages.SelectedItem as string)
                ? "Preference saved. Changed labels use the new language where practical; controls created by an already open window may require reopening it."
                : "Language changed for this session. The editor preference could not be saved: " + EditorLocalization.LastPreferenceError;
        };
        panel.Children.Add(languages);
        panel.Children.Add(languageState);
        Section("Game asset library", true);
        var folder = new TextBlock { Text = _gameDataDirectory ?? "No game folder selected", TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(folder);
        Section("Used to read original art and game data and as the default install target. Choosing a folder validates its content before changing the current library.", false);
        // The game folder is validated before SetGameFolder is called, so a folder without the
        // required data leaves the current library untouched. The label is updated only when
        // SetGameFolder reports success.
        Button("Choose game folder…", async () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Select a local Jurassic War game content folder" };
            // ShowDialog returns a nullable bool, and both cancel and null end the action.
            if (dialog.ShowDialog(window) != true) return;
            if (!HasRequiredGameAssets(dialog.FolderName))
            {
                MessageBox.Show(window, "The folder does not contain the required Jurassic War data. The current folder was left unchanged.", "Unsupported game folder"); return;
            }
            if (await SetGameFolder(dialog.FolderName)) folder.Text = dialog.FolderName;
        });
        Section("Files and storage", true);
        Section($"Editor settings, recovery drafts, stamps and guide progress:\n{Path.GetDirectoryName(SettingsPath)}", false);
        Button("History & recovery", () => HistoryRecovery_Click(this, new RoutedEventArgs()));
        Button("Set up double-click file opening…", () => FileAssociations_Click(this, new RoutedEventArgs()));
        // The storage helper receives the local Section and Button functions as delegates, so its
        // rows are appended to this same panel after the file buttons.
        AddStorageSection166(panel, window,
            (p, r) => Section(p, r),
            (t, a) => Button(t, a));
        Section("Version and support", true);
        // Uses the same version lookup and "unknown" fallback as BuildSupportDiagnostics.
        Section(
            "World Studio " +
            (typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown"), false);
        // The report is rebuilt at click time, so it reflects the map as it is when copied.
        Button("Copy diagnostic report", () => Clipboard.SetText(BuildSupportDiagnostics()));
        window.Show();

        // The heading flag selects font size, weight, colour and spacing. Headings get a larger
        // top margin to separate sections.
        void Section(string text, bool heading) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = heading ? 15 : 12, FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal, Foreground = heading ? new SolidColorBrush(Color.FromRgb(230, 185, 80)) : new SolidColorBrush(Color.FromRgb(198, 208, 220)), Margin = new Thickness(0, heading ? 16 : 8, 0, heading ? 7 : 12) });
        void Button(string text, Action action) { var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 220, MinHeight = 34, Padding = new Thickness(14, 6, 14, 6), Background = new SolidColorBrush(Color.FromRgb(35, 54, 76)), Foreground = Brushes.WhiteSmoke, BorderBrush = new SolidColorBrush(Color.FromRgb(80, 108, 140)) }; button.Click += (_, _) => action(); panel.Children.Add(button); }
    }
    /// <summary>
    /// Captures the document key and generation before building the list. Restore-as-new-map
    /// commands compare these later, so a list built for an earlier document cannot restore into a
    /// different one. Refresh history simply reruns this handler.
    /// </summary>
    private void HistoryRecovery_Click(object sender, RoutedEventArgs e)
    {
        string? documentKey = _currentMapKey;
        long generation = _mapDocumentGeneration;
        List<SupportTopic> live = [
            new("Session checkpoints", "Current map checkpoints", SupportDocumentName, "Session checkpoints belong to this open map and are kept in memory until the editor closes. Compare before restoring; restoring is undoable. Disk recovery drafts are listed separately and survive a crash. Save recovered work to a normal document file.", [Command("Create / compare checkpoints", CheckpointCurrentMap), Command("Refresh history", () => HistoryRecovery_Click(this, new RoutedEventArgs())), Command("Browse another recovery file…", BrowseRecovery_Click)])];
        // Checkpoints are listed newest first. Each preview reads the checkpoint list stored under
        // the captured key, not whatever map is current when the preview runs.
        foreach (var point in ListNamedCheckpoints().OrderByDescending(p => p.Created))
            live.Add(new SupportTopic("Session checkpoints", point.Name, $"Map · {point.Created:g} · session only",
                $"Document: {SupportDocumentName}\nType: map checkpoint\nTime: {point.Created:F}\nState: in-memory session snapshot; not a saved file\nChanges from original: {point.EntityChanges} entities, {point.ItemChanges} items, {point.TileChanges} terrain values.",
                [Command("Compare with current map", () => CompareNamedCheckpoint(point.Name)),
                Command("Restore as new map", () => RestoreSupportCheckpointCopy(documentKey, generation, point.Name)),
                Command("Restore checkpoint (undoable)", () => RestoreNamedCheckpoint(point.Name))]) { Preview = () => Task.FromResult(CheckpointSupportPreview(documentKey, point.Name)) });

        // All recovery scanning uses the folder that holds _recoveryPath.
        string folder = Path.GetDirectoryName(_recoveryPath)!;
        List<FileInfo> notes;
        // Only I/O, access and security errors are caught. The list is then empty, and an
        // "unavailable" topic replaces the file entries so the rest of the view still renders.
        try { notes = [.. SupportRecoveryFiles(folder)]; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { notes = []; live.Add(new SupportTopic("Crash recovery", "Recovery folder unavailable", "Your files have not been changed", error.Message + "\nStorage: " + folder, [Command("Browse another recovery file…", BrowseRecovery_Click)])); }
        foreach (var note in notes)
        {
            string document = note.FullName;
            // The kind is chosen by suffix, and any other file falls through to "Map draft". For
            // example, "a.jwdraft" is labelled "Asset / audio draft" and "a.jwmap" is labelled
            // "Map draft".
            string kind = document.EndsWith(".jwassets", StringComparison.OrdinalIgnoreCase) ? "Spell animation recovery" : document.EndsWith(".jwdraft", StringComparison.OrdinalIgnoreCase) ? "Asset / audio draft" : document.EndsWith(".jwcampaign-recovery", StringComparison.OrdinalIgnoreCase) ? "Campaign draft" : "Map draft";
            // The restore command comes first, followed by any per-file commands from
            // RecoveryFileCommands166, spread into the same list.
            live.Add(new SupportTopic("Crash recovery", note.Name, $"{kind} · {note.LastWriteTime:g}", $"Type: {kind}\nTime: {note.LastWriteTime:F}\nState: local recovery copy; may contain incomplete fields\nFile: {document}\nThe original recovery file is retained. Restore opens an unsaved document or independent studio, then use Save as to keep a permanent copy.",
                [Command("Restore as unsaved copy", () => RestoreSupportRecovery(document)), .. RecoveryFileCommands166(document)]) { Preview = () => PreviewSupportRecoveryAsync(document) });
        }
        // The manager topics receive the same notes list, which is empty after a folder error.
        live.AddRange(RecoveryManagerTopics166(folder, notes));
        live.AddRange(FileHistoryTopics166());
        // The placeholder is added only when no topic at all has the "Crash recovery" category.
        // After a folder error the "unavailable" topic already counts, so the placeholder is
        // skipped.
        if (live.All(t => t.Category != "Crash recovery"))
            live.Add(new SupportTopic("Crash recovery", "No recovery drafts found", "No files in this editor's recovery folder", "Automatic recovery is created only for changed documents and drafts. A normal successful save can retire its own recovery copy. Recovery is separate from session checkpoints and from your permanent documents.\n\nStorage: " + folder,
                [Command("Browse another recovery file…", BrowseRecovery_Click)]));
        // The housekeeping flag chooses between the expiry message and the no-deletion message. F0
        // rounds the lifetime's days, so 7.0 shows as "7". The count check matches the cap in
        // SupportRecoveryFiles, so the note appears whenever the cap is reached, including when
        // exactly 100 files exist.
        ShowSupport("History & recovery", "Current map: " + SupportDocumentName + " · Session checkpoints and disk recovery have separate persistence. " +
            (Fix166Robust.RecoveryHousekeeping
                ? $"Copies from closed sessions expire after {RecoveryAssetStore.CrashedCopyLifetime.TotalDays:F0} days unless kept; Delete asks first."
                : "Nothing is deleted by this view.") +
            (notes.Count == 100 ? " Showing the 100 newest disk drafts; Browse opens older copies." : ""), live);
    }

    /// <summary>
    /// Returns an empty list when the folder does not exist. Enumeration errors otherwise propagate
    /// to the caller, which catches the I/O, access and security cases.
    /// </summary>
    internal static IReadOnlyList<FileInfo> SupportRecoveryFiles(string folder)
    {
        if (!Directory.Exists(folder)) return Array.Empty<FileInfo>();
        var directory = new DirectoryInfo(folder);
        // Only direct child folders named exactly AssetDrafts or SpellAnimations are searched,
        // with an ordinal case-sensitive name match, and only one level deep. Folders that are
        // reparse points are skipped, as are files that are reparse points.
        IEnumerable<FileInfo> nested = directory.EnumerateDirectories().Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0 && (d.Name == "AssetDrafts" || d.Name == "SpellAnimations")).SelectMany(d => d.EnumerateFiles());
        // .jwassets files count only inside SpellAnimations, while the other three suffixes count
        // at either level. Results are newest first by UTC write time and capped at 100.
        return [.. directory.EnumerateFiles().Concat(nested).Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0 && (f.Extension.Equals(".jwmap", StringComparison.OrdinalIgnoreCase) || f.Name.EndsWith(".jwcampaign-recovery", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".jwdraft", StringComparison.OrdinalIgnoreCase) || f.Directory?.Name == "SpellAnimations" && f.Extension.Equals(".jwassets", StringComparison.OrdinalIgnoreCase))).OrderByDescending(f => f.LastWriteTimeUtc).Take(100)];
    }

    /// <summary>
    /// Finds the checkpoint by document key and name, and the first entry wins if names repeat. A
    /// missing key, list or name yields a text-only preview.
    /// </summary>
    private SupportPreview CheckpointSupportPreview(string? key, string name)
    {
        if (key is null || !_namedCheckpoints.TryGetValue(key, out List<NamedCheckpoint>? points) || points.FirstOrDefault(p => p.Name == name) is not { } point)
            return new("Checkpoint unavailable.");
        FullMapSnapshot s = point.Snapshot;
        // Rebuilds a PwarMap from the snapshot's nine sections in the order SI, GI, OB, OI, OM,
        // BI, EV, BG, MO. The thumbnail is null when the palette or tiles archive is not loaded.
        var map = new PwarMap(s.SI, s.GI, s.OB, s.OI, s.OM, s.BI, s.EV, s.BG, s.MO);
        return new("Thumbnail: checkpoint terrain and tribe positions.", SupportMapThumbnail(map));
    }

    /// <summary>
    /// Async void, so the surrounding try/catch is where failures surface, shown as a message box.
    /// </summary>
    private async void RestoreSupportCheckpointCopy(string? key, long generation, string name)
    {
        try
        {
            // Both the key and the generation must still match the values captured when the
            // history list was built. Otherwise the user is asked to reopen the view.
            if (key is null || key != _currentMapKey || generation != _mapDocumentGeneration || !_namedCheckpoints.TryGetValue(key, out List<NamedCheckpoint>? points))
            { MessageBox.Show(this, "The active map changed. Reopen History & recovery."); return; }
            // A checkpoint that no longer exists under that name ends the action without a
            // message.
            if (points.FirstOrDefault(p => p.Name == name) is not { } point) return;
            FullMapSnapshot s = point.Snapshot;
            // A null deserialisation result becomes an empty manifest. A fresh Id gives the copy
            // its own identity apart from the source map.
            CustomMapFile.Manifest manifest = JsonSerializer.Deserialize<CustomMapFile.Manifest>(s.Metadata) ?? new();
            manifest.Id = Guid.NewGuid();
            // The name is cut to 62 characters before the 13-character " · checkpoint" suffix is
            // added, so the result is at most 75 characters. A 70-character name keeps its first
            // 62.
            manifest.Name = (manifest.Name.Length > 62 ? manifest.Name[..62] : manifest.Name) + " · checkpoint";
            manifest.Editor = JsonSerializer.Deserialize<JsonElement>(s.Project);
            RestorePackSources(manifest);
            // The sections are listed in the same order used for the PwarMap in
            // CheckpointSupportPreview, and the resource directory is the current document's.
            var map = new CustomMapFile
            {
                Info = manifest, SourceDirectory = _documentResourceDirectory,
                Sections = [Copy(s.SI), Copy(s.GI), Copy(s.OB), Copy(s.OI), Copy(s.OM), Copy(s.BI), Copy(s.EV), Copy(s.BG), Copy(s.MO)]
            };
            // Confirmation comes after the file is built, so declining just discards it. The
            // status text is set only when loading reports success.
            if (!await ConfirmDocumentReplacementAsync()) return;
            if (await LoadCustomDocumentAsync(map, null)) StudioStatus.Text = "Checkpoint opened as a new unsaved map. Save as keeps a separate file.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot restore checkpoint copy"); }
    }

    /// <summary>
    /// Returns null unless both the palette and the tiles archive are loaded. Terrain colours come
    /// from the cached terrain for the map's tileset.
    /// </summary>
    private ImageSource? SupportMapThumbnail(PwarMap map)
    {
        if (_pal is null || _tilesArc is null) return null;
        return WorldMinimap.Create(map, WorldMinimap.TerrainColours(_pal, GetCachedTerrain(map.TilesetId)), _pal);
    }

    /// <summary>
    /// Prefers the already loaded palette. Otherwise it reads MAIN.PAL from _PWAR01.TRC in the
    /// chosen game folder, or the localization game folder, on a thread-pool thread. The loaded
    /// palette is returned but not stored in _pal.
    /// </summary>
    private async Task<PwarPalette?> SupportPreviewPaletteAsync()
    {
        if (_pal is not null) return _pal;
        string? folder = _gameDataDirectory ?? EditorLocalization.GameDirectory;
        if (folder is null) return null;
        try
        {
            return await Task.Run(() =>
            {
                var archive = new TrcArchive(File.ReadAllBytes(Path.Combine(folder, "_PWAR01.TRC")));
                // The entry name match ignores case. First throws InvalidOperationException when
                // MAIN.PAL is absent, and that exception is one of those mapped to null below.
                return PwarPalette.FromMainPal(archive.ReadEntryBytes(archive.Entries.First(e => e.Name.Equals("MAIN.PAL", StringComparison.OrdinalIgnoreCase))));
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ArgumentException or System.IndexOutOfRangeException or System.InvalidOperationException) { return null; }
    }
}
