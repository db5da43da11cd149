/*
 * Draws tribe start markers and placement ghosts on the SkiaSharp map canvas, and stores per-tribe
 * camera centres in the custom map manifest. It also runs the start-up offer to reopen recovery
 * files left by editor sessions that have ended. A session is identified by a 32-digit id in its
 * recovery file name, and each running editor holds a named global mutex for its own id. Another
 * instance can therefore tell a live session from an abandoned one by trying to open that mutex.
 * The same window also starts the reference-audio override flow and builds the Help hub topics.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each start location gets a circle at its player cell, plus a square at its base cell when
    /// BaseOffset is nonzero. Every marker is labelled with the 1-based tribe number. Map cells are
    /// 32 pixels, and markers are centred at cell*32+16.
    /// </summary>
    private void DrawMapStartMarkers(SKCanvas canvas, PwarMap map, double zoom,
        IEnumerable<WorldRules.Tribe> rules, bool showEditorGhost)
    {
        // Dividing by zoom keeps markers about 12 screen pixels wide: at zoom 2 the radius is 6
        // map pixels. Zoom is clamped to 0.05, which caps the radius at 240.
        float radius = (float)(12 / Math.Max(0.05, zoom));
        // Uses palette-derived colours when a palette is loaded and _tribeColors otherwise. The
        // lookup by start.Tribe below needs the array to cover every tribe that Read returns.
        SKColor[] colours = _pal is null
            ? _tribeColors!
            : WorldMinimap.TribeColours(_pal, rules).Select(rgb => new SKColor(rgb)).ToArray();
        foreach (var start in MapStartLocations.Read(map))
        {
            SKColor colour = colours[start.Tribe];
            using var ink = new SKPaint { Color = colour, IsAntialias = true };
            // A width of 2/zoom gives roughly a 2-pixel outline on screen at any zoom.
            using var rim = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = (float)(2 / zoom), IsAntialias = true };
            using var text = new SKPaint { Color = SKColors.White, TextSize = radius * 1.2f, TextAlign = SKTextAlign.Center, IsAntialias = true, FakeBoldText = true };
            using var textOutline = new SKPaint { Color = SKColors.Black, TextSize = text.TextSize, TextAlign = SKTextAlign.Center, IsAntialias = true, FakeBoldText = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)(2 / zoom) };
            void Marker(MapPoint p, bool square)
            {
                // Cell (3,5) maps to the pixel centre (112,176).
                float x = p.X * 32 + 16, y = p.Y * 32 + 16;
                if (square)
                {
                    canvas.DrawRect(x - radius, y - radius, radius * 2, radius * 2, ink);
                    canvas.DrawRect(x - radius, y - radius, radius * 2, radius * 2, rim);
                }
                else
                {
                    canvas.DrawCircle(x, y, radius, ink);
                    canvas.DrawCircle(x, y, radius, rim);
                }
                // The black outline text is drawn before the white fill, so the digit has a dark
                // edge on any tribe colour. The 0.43*radius baseline offset drops the text to sit
                // around the marker centre.
                canvas.DrawText((start.Tribe + 1).ToString(), x, y + radius * 0.43f, textOutline);
                canvas.DrawText((start.Tribe + 1).ToString(), x, y + radius * 0.43f, text);
            }
            // The base square is drawn before the player circle, so the circle stays on top when
            // the two overlap.
            if (start.BaseOffset != 0) Marker(start.Base, true);
            Marker(start.Player, false);
        }
        // In start scope 3, draws a gold 480-pixel square (15 cells) centred on the hovered ghost
        // cell, or on the selected anchor when there is no ghost. A 16-pixel cross marks the
        // centre cell.
        if (showEditorGhost && _startTool && _startScope?.SelectedIndex == 3)
        {
            var anchor = _startGhost ?? SelectedStartAnchor();
            if (anchor is not null)
            {
                var point = anchor.Value;
                using var placement = new SKPaint { Color = SKColors.Gold, Style = SKPaintStyle.Stroke, StrokeWidth = (float)(2 / zoom) };
                canvas.DrawRect(point.X * 32 + 16 - 240, point.Y * 32 + 16 - 240, 480f, 480f,
                    placement);
                canvas.DrawLine(point.X * 32 + 8, point.Y * 32 + 16,
                    point.X * 32 + 24, point.Y * 32 + 16, placement);
                canvas.DrawLine(point.X * 32 + 16, point.Y * 32 + 8,
                    point.X * 32 + 16, point.Y * 32 + 24, placement);
            }
        }
        else if (showEditorGhost && _startTool && _startGhost is { } cellGhost)
        {
            // Otherwise the ghost is a translucent 96x64 outline starting at the ghost cell's
            // top-left corner, which covers 3 by 2 cells.
            using var candidate = new SKPaint
            {
                Color = new SKColor(255, 255, 255, 180),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)(2 / zoom)
            };
            canvas.DrawRect(cellGhost.X * 32, cellGhost.Y * 32, 96, 64, candidate);
        }
    }

    /// <summary>
    /// Each tribe keeps at most one camera start. Validation and the no-change check both run
    /// before the undo snapshot, so rejected or identical requests leave no undo step. The manifest
    /// is created on first use.
    /// </summary>
    private void ApplyTribeCamera(int tribe, MapPoint point)
    {
        // Returns silently when no map is open.
        if (_currentMap is null || _currentMapKey is null) return;
        // Only tribes 0 to 7 and points inside the map grid are accepted. Anything else throws so
        // the caller can report it.
        if (tribe is < 0 or > 7 || point.X < 0 || point.Y < 0 ||
            point.X >= _currentMap.Width || point.Y >= _currentMap.Height)
        {
            throw new InvalidOperationException("Choose a camera center inside the map.");
        }
        if (_customMapInfo?.CameraStarts?.Any(c => c.Tribe == tribe &&
                c.X == point.X && c.Y == point.Y) == true) return;
        RecordUndoSnapshot(_currentMapKey);
        _customMapInfo ??= new CustomMapFile.Manifest();
        _customMapInfo.CameraStarts ??= [];
        // Removing the tribe's old entry before adding the new one replaces it rather than
        // duplicating it. The sort that follows keeps the list ordered by tribe.
        _customMapInfo.CameraStarts.RemoveAll(c => c.Tribe == tribe);
        _customMapInfo.CameraStarts.Add(new CustomMapFile.CameraStart(tribe, point.X, point.Y));
        _customMapInfo.CameraStarts.Sort((a, b) => a.Tribe.CompareTo(b.Tribe));
        // The version only ever rises: a version 1 manifest becomes 2, and a version 3 manifest
        // stays 3. Rules are then reloaded to match the version.
        _customMapInfo.Version = Math.Max(_customMapInfo.Version, 2);
        _customMapInfo.Rules = CustomMapFile.RulesFor(_customMapInfo.Version);
        // The start panel, diagnostics overlay and document status are all redrawn from the
        // changed manifest.
        RefreshStartPanel();
        RenderAdvancedDiagnosticsOverlay();
        UpdateDocumentStatus();
    }

    /// <summary>
    /// Test hooks. The first makes a test run count as an editor launch. The second replaces the
    /// dialog and receives the newest candidate and the candidate count.
    /// </summary>
    internal static bool StartupRecoveryOfferForTests { get; set; }
    internal static Func<FileInfo, int, bool>? StartupRecoveryDecision { get; set; }
    /// <summary>
    /// The offer record is kept beside the settings file.
    /// </summary>
    private static string RecoveryOfferPath => Path.Combine(Path.GetDirectoryName(SettingsPath)!, "recovery-offer.json");

    /// <summary>
    /// Creating the mutex named after this session's id makes the session look running to other
    /// instances until the window closes. If creation fails, the lock stays null and other
    /// instances will treat this session as abandoned.
    /// </summary>
    private void InitializeStartupRecoveryOffer()
    {
        string? id = RecoverySessionId(_recoveryPath);
        if (id is not null)
        {
            try { _recoverySessionLock = new System.Threading.Mutex(false, RecoverySessionLockName(id)); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Threading.WaitHandleCannotBeOpenedException)
            {
                _recoverySessionLock = null;
            }
        }
        Closed += (_, _) => { _recoverySessionLock?.Dispose(); _recoverySessionLock = null; };
        // Only a launch of the editor's own entry assembly, or the test flag, counts as an editor
        // launch.
        bool editorLaunch = System.Reflection.Assembly.GetEntryAssembly() == typeof(App).Assembly ||
            StartupRecoveryOfferForTests;
        // The offer is hooked to ContentRendered, so the dialog appears after the main window has
        // drawn. It is hooked only when App approves it for the current command-line arguments.
        if (App.ShouldOfferFileOpeningSetup(Environment.GetCommandLineArgs().Skip(1).ToArray(),
            editorLaunch)) ContentRendered += OfferStartupRecovery;
    }

    /// <summary>
    /// Requires a case-insensitive "session-" prefix followed by 32 characters that parse as a Guid
    /// in "N" form. The id is returned in lowercase so comparisons and mutex names match. Shorter
    /// names or non-hex text return null.
    /// </summary>
    internal static string? RecoverySessionId(string path)
    {
        string name = Path.GetFileName(path);
        if (name.Length < "session-".Length + 32 || !name.StartsWith("session-", StringComparison.OrdinalIgnoreCase)) return null;
        string id = name["session-".Length..].Substring(0, 32);
        return Guid.TryParseExact(id, "N", out _) ? id.ToLowerInvariant() : null;
    }

    /// <summary>
    /// The Global\ prefix makes the name visible across all sessions on the machine.
    /// </summary>
    private static string RecoverySessionLockName(string id) => @"Global\JurassicWarEditor-RecoverySession-" + id;

    /// <summary>
    /// A mutex that exists counts as running, and so does one that exists but cannot be opened
    /// because access is denied. IO and wait-handle errors count as not running.
    /// </summary>
    internal static bool RecoverySessionRunning(string id)
    {
        try
        {
            if (!System.Threading.Mutex.TryOpenExisting(RecoverySessionLockName(id), out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch (Exception ex) when (ex is IOException or System.Threading.WaitHandleCannotBeOpenedException) { return false; }
    }

    /// <summary>
    /// A missing folder yields an empty list. Files must not be reparse points, must be non-empty,
    /// and must have been written strictly after offeredUtc. They must end in .jwmap or
    /// .jwcampaign-recovery and carry a valid session id other than this instance's. That session
    /// must also not be running. Results are ordered newest first.
    /// </summary>
    internal static IReadOnlyList<FileInfo> StartupRecoveryCandidates(string? folder,
        string ownRecoveryPath, DateTime offeredUtc)
    {
        if (!Directory.Exists(folder)) return Array.Empty<FileInfo>();
        string? own = RecoverySessionId(ownRecoveryPath);
        return new DirectoryInfo(folder).EnumerateFiles("session-*")
            .Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0 && f.Length > 0 &&
                f.LastWriteTimeUtc > offeredUtc && (f.Extension.Equals(".jwmap", StringComparison.OrdinalIgnoreCase) ||
                    f.Name.EndsWith(".jwcampaign-recovery", StringComparison.OrdinalIgnoreCase)))
            .Where(f => RecoverySessionId(f.FullName) is { } id && id != own && !RecoverySessionRunning(id))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToArray();
    }

    private void OfferStartupRecovery(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the offer run once, even if ContentRendered fires again.
        ContentRendered -= OfferStartupRecovery;
        IReadOnlyList<FileInfo> candidates;
        try
        {
            candidates = StartupRecoveryCandidates(Path.GetDirectoryName(_recoveryPath), _recoveryPath,
                ReadRecoveryOffer(RecoveryOfferPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            CrashSafety.WriteLog("Start-up recovery check failed", ex);
            return;
        }
        if (candidates.Count == 0) return;
        // Only the newest copy is offered. The count tells the dialog how many older copies
        // remain.
        FileInfo newest = candidates[0];
        var restore = StartupRecoveryDecision?.Invoke(newest, candidates.Count)
            ?? AskStartupRecovery(newest, candidates.Count);
        try
        {
            // Stores the newest write time among the candidates, whether the user accepted or
            // declined. On the next start, only files written after it qualify. The second field
            // holds the current time or null, depending on the flag.
            AtomicFile.WriteAllBytes(RecoveryOfferPath, JsonSerializer.SerializeToUtf8Bytes(new RecoveryOffer(candidates.Max(f => f.LastWriteTimeUtc),
                Fix167Data.RecoveryOfferedOnly ? DateTime.UtcNow : null)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            // If writing fails, the failure is only logged, and the same files will be offered
            // again next start.
            CrashSafety.WriteLog("The recovery offer could not be remembered; it may appear again", ex);
        }
        // The restore runs after the offer has been recorded.
        if (restore) RestoreSupportRecovery(newest.FullName);
    }

    /// <summary>
    /// Files larger than PreviewCacheBudgetBytes are not loaded. Any load error returns null, and
    /// the dialog then shows no name.
    /// </summary>
    private static string? StartupRecoveryName(FileInfo file, bool campaign)
    {
        try
        {
            return file.Length > PreviewCacheBudgetBytes ? null
                : campaign ? CampaignRecoveryFile.Load(file.FullName).Document.Name
                : CustomMapFile.LoadRecovery(file.FullName).Info.Name;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns true only when "Open recovered copy" is clicked. The Keep button, Esc (via IsCancel)
    /// and closing the window all return false.
    /// </summary>
    private bool AskStartupRecovery(FileInfo newest, int count)
    {
        bool open = false, campaign = newest.Name.EndsWith(".jwcampaign-recovery",
            StringComparison.OrdinalIgnoreCase);
        string? mapName = StartupRecoveryName(newest, campaign);
        var dialog = new Window
        {
            Title = "Recover unsaved work",
            Width = 580,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.FromRgb(24, 33, 22)),
            Foreground = new SolidColorBrush(Color.FromRgb(238, 229, 202)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13
        };
        // An owner is set only while this window is visible, which matches the CenterOwner choice
        // above.
        if (IsVisible) dialog.Owner = this;
        var panel = new DockPanel { Margin = new Thickness(20) };
        dialog.Content = panel;
        var actions = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Localization.EditorLocalization.SetPreserveText(text, true);
        panel.Children.Add(text);
        void Text(string value, bool bold = false) => text.Inlines.Add(new Run(value) { FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal });
        Text("World Studio closed before this work was saved.");
        text.Inlines.Add(new LineBreak()); text.Inlines.Add(new LineBreak());
        if (!string.IsNullOrWhiteSpace(mapName)) { Text(mapName, true); text.Inlines.Add(new LineBreak()); }
        // The last write time is shown in local time, in the current culture's short date-and-time
        // format.
        Text(campaign ? "Campaign draft" : "Map draft"); Text(" · " + newest.LastWriteTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture), true);
        text.Inlines.Add(new LineBreak()); text.Inlines.Add(new LineBreak());
        Text("The Recent list opens the last saved file, which does not include these " +
            "edits. Open the recovered copy now? It opens as an unsaved document; your " +
            "saved files are not changed.");
        text.Inlines.Add(new LineBreak()); text.Inlines.Add(new LineBreak());
        // With 3 candidates, the text reports 2 older recovery copies.
        Text(count > 1
            ? $"Keep for later leaves it, and {count - 1} older recovery copies, in Help → History & recovery."
            : "Keep for later leaves it in Help → History & recovery.");
        var yes = new Button
        {
            Content = "Open recovered copy",
            IsDefault = true,
            MinWidth = 90,
            Padding = new Thickness(15, 7, 15, 7),
            Margin = new Thickness(8, 0, 0, 0)
        };
        var no = new Button
        {
            Content = "Keep for later",
            IsCancel = true,
            MinWidth = 90,
            Padding = new Thickness(15, 7, 15, 7),
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The flag is set before closing, because ShowDialog blocks until the dialog closes and
        // the method then reads it.
        yes.Click += (_, _) => { open = true; dialog.Close(); };
        no.Click += (_, _) => dialog.Close();
        actions.Children.Add(yes);
        actions.Children.Add(no);
        Localization.EditorLocalization.Apply(dialog);
        dialog.ShowDialog();
        return open;
    }

    private void ConfigureReferenceAudio(SoundsWindow window) =>
        window.ConfigureMapOverride(CreateReferenceAudioOverrideAsync);

    /// <summary>
    /// The map key, document generation and name are captured up front. The attach callback can
    /// then detect that the open map changed while the asset studio was open. With a campaign
    /// active or no map open, the pack stays standalone.
    /// </summary>
    private async Task CreateReferenceAudioOverrideAsync(int resource, string name, int rate, byte[] samples)
    {
        if (!await EnsureGameAssets(false) || _pal is null || _unitTrs is null || _gameDataDirectory is null) return;
        string key = _currentMapKey!;
        long generation = _mapDocumentGeneration;
        bool mapDestination = !CampaignActive && _currentMap is not null;
        string expectedMapName = SupportDocumentName;
        var assets = new AssetPackStudio(_pal, _retailPackSprites ?? _unitTrs, Path.Combine(_gameDataDirectory, "PWAR.EXE"), null, true) { Owner = this };
        assets.StartRetailSoundOverride(resource, name, rate, samples);
        if (mapDestination)
        {
            // Attaching throws if a campaign became active, the map key changed, or the document
            // generation moved. It also throws if the Inspector draft cannot be committed. In
            // every one of these cases the pack is left unattached.
            assets.UseAsync = path =>
            {
                if (CampaignActive || key != _currentMapKey || generation != _mapDocumentGeneration)
                    throw new InvalidOperationException("The destination map changed. The new audio pack remains separate; reopen it from the intended map to attach.");
                if (!CommitInspectorDraft())
                    throw new InvalidOperationException("Apply or correct the Inspector draft before attaching the audio pack.");
                AttachAssetPack(path);
                return Task.FromResult(true);
            };
            assets.ConfigureReferenceMapDestination(expectedMapName);
        }
        assets.StatusText = $"Copied exact original resource {resource:000} · Destination: " +
            $"{(mapDestination ? expectedMapName : "standalone audio pack; open a map later to attach")}. Save a separate pack before attachment; original archive unchanged.";
        assets.Show();
        assets.Activate();
    }

    /// <summary>
    /// Unknown source labels fall back to the Campaign caption.
    /// </summary>
    private string MapSourceCaption => _mapSourceLabel switch
    {
        "Campaign" => $"Campaign map {_currentMapNum}",
        "Demo" => $"Demo map {_currentMapNum}",
        "Multiplayer" => $"Multiplayer map {_currentMapNum}",
        "Savegame" => $"Savegame map {_currentMapNum}",
        "Custom" => $"Custom map {_currentMapNum}",
        _ => $"Campaign map {_currentMapNum}"
    };
    /// <summary>
    /// The manifest name, when present, is used untranslated. Otherwise the source caption or "No
    /// map open" is translated.
    /// </summary>
    private string SupportDocumentName => _customMapInfo?.Name ?? Localization.EditorLocalization.Translate(_currentMap is null ? "No map open" : MapSourceCaption);

    private static SupportAction Command(string label, Action action) => new(label, action);

    private void ShowSupport(string title, string scope, IEnumerable<SupportTopic> topics,
        string? query = null)
    {
        new SupportHubWindow(title, scope, topics, query) { Owner = this }.Show();
    }

    private void HelpHub_Click(object sender, RoutedEventArgs e) => OpenEditorHelp();

    /// <summary>
    /// Builds the fixed Continue, Learn, Reference and Troubleshoot topics, then adds one Learn
    /// topic per help article. The optional query is passed to the hub.
    /// </summary>
    private void OpenEditorHelp(string? query = null)
    {
        var topics = new List<SupportTopic>
        {
            new("Continue", "Continue your work", SupportDocumentName,
                $"Current map: {SupportDocumentName}\n{(CampaignActive ? "Campaign workspace: active" : "Campaign workspace: available")}\n{(_creationDefinition is null ? "Creation guide: choose a guide" : "Creation guide: " + Localization.EditorLocalization.Translate(_creationDefinition.Title))}\nChoose an action below. Opening a guide never replaces your document.",
                [Command("Return to map", () => { MapWorkspace_Click(this, new RoutedEventArgs()); Activate(); }),
                Command("Campaign workspace", () => CampaignStudio_Click(this, new RoutedEventArgs())),
                Command("Continue creation guide", () => CreationGuides_Click(this, new RoutedEventArgs())),
                Command("History & recovery", () => HistoryRecovery_Click(this, new RoutedEventArgs()))]),
            new("Learn", "Guided tour", "Replay a tour of the real controls",
                "The tour highlights editor controls and does not change your document.",
                [Command("Start guided tour", BeginEditorTour)]),
            new("Learn", "Creation checklists", "Assets, maps, campaigns, tribes, spells and events",
                "Step-by-step checklists use the actual editor tools and retain your progress.",
                [Command("Choose a creation guide", () => CreationGuides_Click(this, new RoutedEventArgs()))]),
            new("Reference", "Game and editor reference", "Combat, artwork, audio and detailed manuals",
                "Browse original game data separately from authored map overrides.",
                [Command("Open reference library", () => ReferenceHub_Click(this, new RoutedEventArgs())),
                Command("Detailed reference guides", () => OpenGuides_Click(this, new RoutedEventArgs()))]),
            new("Troubleshoot", "Check this world", "Validation, starts and diagnostic reports",
                "Use world checks first. Diagnostics show readable names, selected-object context and original record details.",
                [Command("Check world", () => ValidateCurrentMap_Click(this, new RoutedEventArgs())),
                Command("Diagnostics", () => DiagnosticsHub_Click(this, new RoutedEventArgs()))]),
            new("Troubleshoot", "Preferences and recovery", "Game folder, language, storage and crash recovery",
                "Editor preferences affect this computer. Map rules and campaign content are saved inside their own documents.",
                [Command("Preferences", () => Preferences_Click(this, new RoutedEventArgs())),
                Command("History & recovery", () => HistoryRecovery_Click(this, new RoutedEventArgs())),
                Command("About", () => OpenAbout_Click(this, new RoutedEventArgs()))])
        };
        // Titles that start with GuidePrefix are labelled as step-by-step guides. When GuideTool
        // returns a label and action pair, that command is listed before "Open full article".
        topics.AddRange(AllHelpTopics.Select(topic => new SupportTopic("Learn", topic.Title,
            topic.Title.StartsWith(GuidePrefix, StringComparison.Ordinal) ? "Step-by-step guide" : "Editor instructions",
            topic.Text, GuideTool(topic.Title) is { } tool
                ? [Command(tool.Item1, tool.Item2), Command("Open full article", () => OpenHelpArticle(topic.Title))]
                : [Command("Open full article", () => OpenHelpArticle(topic.Title))])));
        // Each call opens a new, modeless hub window owned by this editor.
        ShowSupport("Help & learning", "Context: " + SupportDocumentName + " · Search all sections or choose Continue, Learn, Reference or Troubleshoot.", topics, query);
    }
}
