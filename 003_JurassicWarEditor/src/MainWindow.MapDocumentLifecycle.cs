/*
 * Manages the editor's single map document from start to close. It hooks up window and timer
 * events, tracks unsaved edits by comparing a SHA-256 fingerprint of the document state with the
 * one taken at the last save, and refreshes the titles and status text. A prepared file is bound
 * in by first clearing all document state and then copying in its sections, manifest and project
 * data. Saving goes through a hash guard that refuses to overwrite a file changed outside the
 * editor. Closing asks every open question and approves nested windows before the main window may
 * close. `_loadingDocument` and `_studioBusy` are shared flags that suppress status refreshes and
 * commands while work is under way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Editor.Models;
using Microsoft.Win32;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using WinForms = System.Windows.Forms;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Caps the read at 8 MiB (8L * 1024 * 1024 = 8,388,608 bytes, with the long literal keeping
    /// the product 64-bit). A larger file has its stream disposed and is refused, so identity
    /// hashing never reads past that size.
    /// </summary>
    private static FileStream OpenMapIdentityRead(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length <= 8L * 1024 * 1024) return stream;
        stream.Dispose();
        throw new IOException("The map destination exceeds 8 MiB. Choose another filename with Save as to keep the existing file.");
    }
    /// <summary>
    /// Returns a stream on the destination only when its SHA-256 hex digest equals `expected`. It
    /// returns null when the document had no file (MissingMapSource) and nothing exists there yet.
    /// A mismatch or any IO or access failure ends in the same user-facing IOException. The caller
    /// owns and disposes the stream that is returned.
    /// </summary>
    private static FileStream? OpenMapCommitGuard(string path, string expected)
    {
        const string changedOutside = "This map file changed, moved or was removed outside World Studio. Your map and the existing file were kept. Use Save as to keep your edits separately, or reopen the file to review its newer edition.";
        if (expected == MissingMapSource)
        {
            // A directory created at the path also counts as an outside change.
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException(changedOutside);
            return null;
        }
        FileStream? stream = null;
        try
        {
            stream = OpenMapIdentityRead(path);
            // The comparison ignores case, so a digest stored in lowercase still matches the
            // uppercase output of Convert.ToHexString.
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException(changedOutside);
            // The stream is rewound after hashing, so the holder sees the file from its start.
            stream.Position = 0;
            return stream;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            stream?.Dispose();
            // The mismatch IOException thrown above is also caught here. Callers therefore get a
            // fresh changedOutside exception that carries the first one as its inner exception.
            throw new IOException(changedOutside, error);
        }
    }
    /// <summary>
    /// The steps run in a fixed order: a quick guard check, destination validation, preparation
    /// under a pack read scope, file history, picture copy, then the commit with the guard opened
    /// again. On success the caller owns the returned PreparedMapDocument. On any failure it is
    /// disposed here and the exception is rethrown.
    /// </summary>
    private static PreparedMapDocument SaveMapSnapshotGuarded(CustomMapFile file, string path, TrsSheet retailSprites, string expected, string? pictureFolder)
    {
        // A `using` over a null result (no prior file) is allowed and disposes nothing.
        using (OpenMapCommitGuard(path, expected))
        {
            // The initial open stops stale publishes before extraction. The
            // guarded save callback below remains the final authority.
        }
        CustomMapFile.ValidateSaveDestination(path);
        // Being a using declaration, the read scope lasts until the method returns, so it covers
        // both preparation and the commit.
        using var snapshotOnly = AssetPackDependencies.BeginReadScope(CancellationToken.None);
        var prepared = PrepareCustomDocument(file, retailSprites);
        try
        {
            // The guard is opened again at commit time, so a change made during preparation still
            // stops the write. File history keeps the version on disk before the new bytes
            // replace it.
            StudioFileHistory.Keep(path);
            // A save to another folder takes the portraits along, as a campaign save does.
            if (Fix166Events.Formats166 && pictureFolder is not null)
                Fix166Events.CopyPictures(Fix166Events.MapPictures(file.Info), [pictureFolder], Path.GetDirectoryName(Path.GetFullPath(path))!);
            file.SaveWithCommitGuard(path, () => OpenMapCommitGuard(path, expected));
            return prepared;
        }
        catch
        {
            // Disposal happens only on failure, because on success ownership passes to the caller.
            prepared.Dispose();
            throw;
        }
    }

    private static string SettingsPath => StudioFolders.SettingsFile;

    /// <summary>
    /// Closing is hooked before the timer starts, so every close goes through the approval handler.
    /// Closed releases recovery sources, stops the timer, cancels pending recent-file work and
    /// drops the renderer and caches.
    /// </summary>
    private void InitializeMapStudio()
    {
        Closing += MapStudio_Closing;
        InitializeSessionEnd();
        Closed += (_, _) => { ReleaseRecoverySources(); _campaignWorkspace?.ReleaseCampaignRecoverySources(); ClearRecovery(); ClearCampaignRecovery(); _documentTimer.Stop(); _recentPreviewCancellation.Cancel(); _recentRefreshCancellation?.Dispose(); _terrainRenderer?.Dispose(); ClearSpriteCache(); _terrainCache.Clear(); EndEditorTour(); };
        // A tick does nothing while the studio is busy. Otherwise it raises
        // `_documentStatusFromTimer` for the status refresh, so HasDocumentChanges uses
        // TimerFingerprint166 and a visible status note is kept. The finally clears the flag even
        // if the refresh throws.
        _documentTimer.Tick += (_, _) =>
        {
            if (!_studioBusy)
            {
                _documentStatusFromTimer = true;
                try { UpdateDocumentStatus(); }
                finally { _documentStatusFromTimer = false; }
                SaveRecovery();
            }
        };
        _documentTimer.Start();
        InitializeFileActivation();
        try
        {
            // The folder is taken from the localization setting first, then from the
            // "gameDataDirectory" settings key. StudioSettingsFile reads that key when
            // Fix166Robust.SettingsStore is on, and a plain JSON dictionary is read otherwise. A
            // read failure is swallowed and leaves the folder null, so EnsureGameAssets will probe
            // for it later.
            _gameDataDirectory = EditorLocalization.GameDirectory;
            if (_gameDataDirectory is null)
            {
                _gameDataDirectory = Fix166Robust.SettingsStore
                    ? JurassicWar.Core.Formats.StudioSettingsFile.GetString(SettingsPath, "gameDataDirectory")
                    : File.Exists(SettingsPath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath))?.GetValueOrDefault("gameDataDirectory") : null;
            }            
        }
        catch { }
        // The lambda reads the field at call time, so a later folder change is seen without
        // registering it again.
        NativeFeatureGates.EditorGameFolder = () => _gameDataDirectory;
        InitializeWorkspaceServices();
        UpdateDocumentStatus();
    }

    /// <summary>
    /// Override dictionaries are hashed only for archive sources, with keys sorted ordinally so
    /// dictionary order cannot change the digest. Then come the nine map sections in a fixed order,
    /// the project data as JSON, and the authored metadata. The result is an uppercase hex SHA-256
    /// string.
    /// </summary>
    private string DocumentFingerprint()
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        if (_mapSourceLabel != "Custom")
        {
            foreach (var overrides in new[] { _giOverrides, _obOverrides, _oiOverrides, _omOverrides, _biOverrides, _bgOverrides, _moOverrides })
            foreach (var entry in overrides.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                hash.AppendData(Encoding.UTF8.GetBytes(entry.Key));
                hash.AppendData(entry.Value);
            }
        }
        if (_currentMap is not null)
        {
            foreach (var section in new[] { _currentMap.SI, _currentMap.GI, _currentMap.OB, _currentMap.OI, _currentMap.OM, _currentMap.BI, _currentMap.EV, _currentMap.BG, _currentMap.MO })
                hash.AppendData(section);
        }
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(_projectData));
        if (_customMapInfo is not null) AppendAuthoredMapMetadata(hash, _customMapInfo);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// No document counts as changed while loading or with no map. Timer refreshes compare
    /// TimerFingerprint166 instead of the full fingerprint.
    /// </summary>
    private bool HasDocumentChanges => !_loadingDocument && _currentMap is not null
        && (_documentStatusFromTimer ? TimerFingerprint166() : DocumentFingerprint()) != _savedFingerprint;

    private void MarkDocumentSaved()
    {
        _savedFingerprint = DocumentFingerprint();
        UpdateDocumentStatus();
    }

    /// <summary>
    /// Returns early while loading, before the title control exists, or while a campaign is active.
    /// For a map named "Valley" with unsaved edits, the title reads "Valley  •" and the window
    /// title reads "Valley * — Jurassic War World Studio" when MapFix166.Texts is on. An inspector
    /// draft that has not been applied also counts as unsaved.
    /// </summary>
    private void UpdateDocumentStatus()
    {
        if (_loadingDocument || DocumentTitle == null || CampaignActive) return;
        var hasMap = _currentMap is not null;
        MapEditingToolbar.Visibility = hasMap ? Visibility.Visible : Visibility.Collapsed;
        var unsaved = hasMap && (HasDocumentChanges || HasPendingInspectorDraft);
        var title = _customMapInfo?.Name ?? (hasMap ? "Imported map" : "Your next world starts here");
        // SetPreserveText is set only when the title shows a custom map's own name rather than one
        // of the fixed captions.
        EditorLocalization.SetPreserveText(DocumentTitle, hasMap && _customMapInfo != null);
        DocumentTitle.Text = title + (unsaved ? "  •" : "");
        // The subtitle shows, for example, "64 × 48 tiles / Save a standalone .jwmap" when the map
        // has no file yet.
        DocumentSubtitle.Text = hasMap
            ? $"{_currentMap!.Width} × {_currentMap.Height} tiles   /   {(_customMapPath is null ? "Save a standalone .jwmap" : Path.GetFileName(_customMapPath))}"
            : "Create a custom map, or use a game map as your starting point.";
        SaveMapButton.IsEnabled = hasMap && !_studioBusy;
        SaveMapButton.Content = "Save map";
        // A timer refresh leaves a status note that is still showing in place.
        if (_studioBusy || !_documentStatusFromTimer || !StatusNoteShowing)
            StudioStatus.Text = _studioBusy ? "Loading game data…" : hasMap ? (unsaved ? "Unsaved changes" : "Saved") : "Ready";
        WelcomePanel.Visibility = hasMap ? Visibility.Collapsed : Visibility.Visible;
        Title = (hasMap ? title + (unsaved ? " *" : "") + " — " : "") + (JurassicWar.Core.Maps.MapFix166.Texts ? "Jurassic War World Studio" : "Jurassic War Map Studio");
    }
    private bool ConfirmDocumentReplacement()
    {
        return AwaitMapCompatibility(ConfirmDocumentReplacementAsync);
    }
    /// <summary>
    /// `e.Cancel` is set before the first await, because WPF reads it when this async void handler
    /// yields. The real close happens only through the later dispatched call with
    /// `_closingApproved` set. `_confirmingClose` stops a second close request from starting a
    /// parallel round of prompts.
    /// </summary>
    private async void MapStudio_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closingApproved) return;
        e.Cancel = true;
        if (_studioBusy || _confirmingClose) return;
        _confirmingClose = true;
        try
        {
            if (!await AwaitOwnedCloseQuestionsAsync()) return;
            var workspace = _campaignWorkspace;
            if (workspace is not null && !await workspace.ConfirmAsync()) return;
            // An empty string stands in when there is no workspace, so the later comparison still
            // works.
            var campaign = workspace?.BackgroundRevision ?? "";
            if (!await ConfirmDocumentReplacementAsync()) return;
            // Capture only after the final replacement answer.
            var map = DocumentFingerprint(); var mapGeneration = _mapDocumentGeneration;
            // Close nested Studios from the editors upward after their
            // asynchronous pending-change prompts have resolved.
            foreach (Window child in OwnedWindows.Cast<Window>().ToArray())
            {
                // The minimap window is exempt here and in the check after this loop.
                if (child == _minimapWindow) continue;
                if (!await ApproveOwnedWindowsAsync(child)) return;
                if (child is AssetPackStudio packStudio && !await packStudio.TryApproveCloseAsync()) return;
                if (child is MapPlaytestWindow playtest && !await playtest.TryApproveCloseAsync()) return;
                var closed = TryCloseOwnedWindow(child);
                // A pack studio that is still owned after the close attempt has its approval
                // reset, so the next close asks it again.
                if (child is AssetPackStudio declinedStudio && OwnedWindows.Cast<Window>().Contains(child)) declinedStudio.ResetCloseApproval();
                if (!closed)
                {
                    StudioStatus.Text = OwnedWindowStayedOpen;
                    return;
                }
            }
            // A prompt answered during the awaits may have opened another window, which blocks the
            // close.
            if (OwnedWindows.Cast<Window>().Any(child => child != _minimapWindow)) return;
            // Let pending recovery writes finish before the final check (neither task exists
            // before the first timed write).
            await (_mapRecoveryTask ?? Task.CompletedTask);
            await (_campaignRecoveryTask ?? Task.CompletedTask);
            // The close proceeds only if a recovery cycle has run and the campaign revision, map
            // fingerprint and document generation are all unchanged since capture.
            if (!HasRecoveryCycle || !campaign.Equals(workspace?.BackgroundRevision ?? "", StringComparison.OrdinalIgnoreCase) || !map.Equals(DocumentFingerprint(), StringComparison.OrdinalIgnoreCase) || _mapDocumentGeneration != mapGeneration)
            {
                StudioStatus.Text = "A document changed while closing. Close again to review the new edits.";
                return;
            }
            // Close is queued rather than called inside Closing, and the flag makes the re-entered
            // handler return at once without cancelling.
            Dispatcher.BeginInvoke(() => { _closingApproved = true; Close(); });
        }
        catch (Exception error) when (WorkspaceStorageError(error)) { WorkspaceStorageWarning("Cannot close the editor yet", error); }
        finally { _confirmingClose = false; }
    }
    /// <summary>
    /// Closes descendants depth first, so the innermost windows are approved and closed before
    /// their owner. It stops with false at a pending question, a declined approval, or a window
    /// that stays owned, and leaves the remaining windows open.
    /// </summary>
    private static async Task<bool> ApproveOwnedWindowsAsync(Window owner)
    {
        if (CloseQuestion.Pending(owner) is not null) return false;
        foreach (Window window in owner.OwnedWindows.Cast<Window>().ToArray())
        {
            // Complete nested prompts, then let this window's own approval
            // cascade downward.
            if (!await ApproveOwnedWindowsAsync(window)) return false;
            if (window is AssetPackStudio pack && !await pack.TryApproveCloseAsync()) return false;
            if (window is MapPlaytestWindow play && !await play.TryApproveCloseAsync()) return false;
            if (!TryCloseOwnedWindow(window) || owner.OwnedWindows.Cast<Window>().Contains(window))
            {
                if (window is AssetPackStudio studio) studio.ResetCloseApproval();
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// WPF can surface a declined close question as an
    /// InvalidOperationException. Treat that branch, and any other close veto,
    /// as the intended false result: the modal remains answerable and its
    /// dirty state untouched.
    /// </summary>
    private static bool TryCloseOwnedWindow(Window window)
    {
        if (CloseQuestion.Pending(window) is not null) return false;
        // True only means Close did not throw, so callers check OwnedWindows afterwards because a
        // Closing handler can still cancel.
        try { window.Close(); return true; }
        catch (InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Waits on one pending question at a time. A Background-priority dispatcher pass then lets
    /// deferred focus work run before the window is checked again. If the answered window still
    /// exists, it gives up with false. It returns true once no descendant has a pending question.
    /// </summary>
    private async Task<bool> AwaitOwnedCloseQuestionsAsync()
    {
        Window? asking;
        // A nested Studio's close question can fail and request deferred
        // focus. Wait for that owned modal to settle before asking parent
        // level questions; otherwise parent Closing can be re-entered.
        while ((asking = OwnedDescendants(this).FirstOrDefault(window => CloseQuestion.Pending(window) is not null)) != null)
        {
            StudioStatus.Text = "Answer the open question first. World Studio closes after you answer it.";
            await CloseQuestion.Pending(asking)!;
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            if (OwnedDescendants(this).Contains(asking)) { StudioStatus.Text = OwnedWindowStayedOpen; return false; }
        }
        return true;
    }
    /// <summary>
    /// Returns false, leaving the state untouched, if any owned window other than the minimap
    /// refuses to close. Otherwise it bumps `_mapDocumentGeneration`, which the close handler
    /// compares, and clears everything with `_loadingDocument` raised so status refreshes stay
    /// suppressed until the finally.
    /// </summary>
    private bool ResetDocumentState()
    {
        foreach (Window child in OwnedWindows.Cast<Window>().ToArray())
            if (child != _minimapWindow) child.Close();
        if (OwnedWindows.Cast<Window>().Any(child => child != _minimapWindow)) return false;
        _mapDocumentGeneration++;
        ClearRecovery();
        _mapEditRevision++;
        EndStartTool();
        // The retail sprite sheet, when loaded, becomes the unit sprite sheet again in place of
        // any pack sprites.
        if (_retailPackSprites != null) _unitTrs = _retailPackSprites;
        _packDefinitions.Clear();
        _assetPackSources.Clear();
        ReleaseRecoverySources();
        _loadingDocument = true;
        try
        {
            _catalog.Clear();
            _assetImages.Clear();
            foreach (var element in new FrameworkElement[] { MapSourceSelect, MapSelect, SourceLabel, SourceMapLabel }) element.Visibility = Visibility.Visible;
            _obOverrides.Clear(); _oiOverrides.Clear(); _omOverrides.Clear(); _biOverrides.Clear(); _bgOverrides.Clear(); _moOverrides.Clear();
            _giOverrides.Clear();
            _resizedMapKeys.Clear();
            _mpMapNameOverrides.Clear(); _mapsArc13Dirty = false; ClearUndoRedoAll(); _selectedEntry = null; _selectedTiles.Clear(); _currentMap = null; _currentMapKey = null; UpdateMinimapPreview(); _selectedAssetTiles.Clear(); _assetCopyBuffer.Clear(); _assetSelectionActive = false; _singleObjectCopy = null;
            _selectedGroundMap = null; _selectedGroundKind = null;
            ClearWorkflowSelection(); ActivateWorkflowSelect(); SetClipboardPastePending(false);
            _activePlacementAsset = null; EditTilesToggle.IsChecked = false; EditModeToggle.IsChecked = false; _globalObTemplates.Clear(); _globalItemTemplates.Clear(); _itemOffsetCache.Clear(); _assetJumpIndex.Clear(); _assetJumpCursor.Clear();
            _currentMapOb = null; _currentMapOi = null; _openedZipPath = null; _documentSections = null; _customMapPath = null; _documentResourceDirectory = null; _customMapInfo = null; _projectFilePath = null; _projectData = new ProjectData();
            ClearMapSourceIdentity();
            // The original map archives are the game library's (LoadGameAssetLibraryAsync) and stay.
            _mapsArc = null; _mapsArcSave = null;
            _tilesetOverride = -1; _tilesetPasteRemapCache.Clear(); _tileCopyBuffer = null;
            if (JurassicWar.Core.Maps.Fix167Map.ClipboardMask) _tileCopyMask = null;
            ClearSpriteCache();
            MapSelect.ItemsSource = null;
            MapSourceSelect.Items.Clear();
        }
        finally { _loadingDocument = false; }
        EndMapPan(true); _spacePan = false;
        HandToolToggle.IsChecked = false;
        UpdateSelectedPanel();
        return true;
    }

    private bool LoadCustomDocument(CustomMapFile file, string? path)
    {
        return AwaitMapCompatibility(() => LoadCustomDocumentAsync(file, path));
    }

    /// <summary>
    /// `_bindingMapDocument` stays raised during binding and is cleared in the finally. A reset
    /// refused by an owned window returns false before anything is bound.
    /// </summary>
    private bool ApplyPreparedCustomDocument(PreparedMapDocument prepared, string? path)
    {
        var file = prepared.File; var project = prepared.Project;
        _bindingMapDocument = true;
        try
        {
            if (!ResetDocumentState()) return false;
            _loadingDocument = true;
            // Each section is cloned, so later changes to the file's arrays leave the document
            // sections alone.
            _documentSections = file.Sections.Select(b => (byte[])b.Clone()).ToArray();
            _customMapPath = path;
            // Resources resolve from the saved file's folder, or from the file's own
            // SourceDirectory when there is no path.
            _documentResourceDirectory = path is null ? file.SourceDirectory : Path.GetDirectoryName(Path.GetFullPath(path));
            _customMapInfo = file.Info;
            _projectData = project;
            BindMapSourceIdentity(file, path);
            if (project.MapStamps.Count > 0)
            {
                MigrateStampsToLibrary(project);
                // When migration empties the stamp list, the manifest's Editor data is serialized
                // again so it no longer carries the stamps.
                if (project.MapStamps.Count == 0)
                    _customMapInfo.Editor = JsonSerializer.SerializeToElement(project);
            }
            RetainRecoverySources(RecoveryAssetStore.Sources(file));
            RememberPackSources(file.Info.AssetPacks);
            ApplyPreparedPackResources(prepared.Packs, prepared.Sprites);
            _mapsArc08 = _libraryCampaign; _mapsArc13 = _libraryMultiplayer; _mapsArcSave = null;
            // The "Custom" label keeps archive overrides out of the fingerprint and hides the
            // archive source pickers.
            _mapSourceLabel = "Custom";
            foreach (var element in new FrameworkElement[] { MapSourceSelect, MapSelect, SourceLabel, SourceMapLabel }) element.Visibility = Visibility.Collapsed;
            MapSourceSelect.Items.Add(new ComboBoxItem { Content = "Custom" });
            MapSourceSelect.SelectedIndex = 0;
            ApplyMapSource();
            PopulateTilesetDropdown(); TilesetSelect.SelectedIndex = 0; _bindingMapDocument = false; UpdateInfoAndMaybeRender();
        }
        finally { _loadingDocument = false; _bindingMapDocument = false; }
        InspectTool_Click(this, new());
        MarkDocumentSaved();
        // A SHA-256 hex digest is never empty, so a document without a path shows as unsaved until
        // its first save.
        if (path is null) _savedFingerprint = "";
        else AddRecentDocument(path);
        MapWorkspace_Click(this, new());
        UpdateDocumentStatus();
        // Fit runs at Loaded priority, after layout has given the canvas its size.
        Dispatcher.BeginInvoke(new Action(() => { FitButton_Click(this, new RoutedEventArgs()); }), System.Windows.Threading.DispatcherPriority.Loaded);
        return true;
    }
    /// <summary>
    /// Throws when no map is open. The manifest is copied by a JSON round trip, so changes to
    /// file.Info leave `_customMapInfo` alone. The scenario name is written into the first section,
    /// and the project data is stored as the manifest's Editor element.
    /// </summary>
    private CustomMapFile CaptureCustomDocument()
    {
        if (_currentMap is null) throw new InvalidOperationException("Open or create a map first.");
        var file = CustomMapFile.FromMap(_currentMap, _customMapInfo?.Name ?? "Imported map");
        if (_customMapInfo is not null)
            file.Info = JsonSerializer.Deserialize<CustomMapFile.Manifest>(JsonSerializer.Serialize(_customMapInfo))!;
        RestorePackSources(file.Info);
        TryWriteScenarioNameToSi(file.Sections[0], file.Info.Name);
        file.Info.Editor = JsonSerializer.SerializeToElement(_projectData);
        file.SourceDirectory = _documentResourceDirectory;
        return file;
    }
    private bool SaveCustomMap(bool saveAs)
    {
        return AwaitMapCompatibility(() => SaveCustomMapAsync(saveAs));
    }
    /// <summary>
    /// For an archive source, edits to any other archive map keep the document on the archive: the
    /// path is cleared and a note is shown. Otherwise the saved file is reloaded as a custom
    /// document. A custom source simply takes the new path and identity, then is marked saved.
    /// </summary>
    private void CompleteCustomSave(CustomMapFile file, string path)
    {
        if (_mapSourceLabel != "Custom")
        {
            if (new[] { _giOverrides, _obOverrides, _oiOverrides, _omOverrides, _biOverrides, _bgOverrides, _moOverrides }
                .Any(dictionary => dictionary.Keys.Any(key => key != _currentMapKey)))
            {
                _customMapPath = null;
                StudioStatus.Text = "Current map exported. Other archive map edits remain unsaved.";
                return;
            }
            LoadCustomDocument(file, path);
            return;
        }
        _customMapPath = path; _documentResourceDirectory = Path.GetDirectoryName(Path.GetFullPath(path)); _customMapInfo = file.Info; BindMapSourceIdentity(file, path);
        RememberPackSources(file.Info.AssetPacks);
        MarkDocumentSaved(); ClearRecovery(); AddRecentDocument(path);
    }
    private void CampaignStudio_Click(object sender, RoutedEventArgs e) => ShowCampaignWorkspace();
    // Save and Save As are independent commands. Neither command falls back
    // to the other's intent.
    private async void SaveCustomMap_Click(object sender, RoutedEventArgs e) => await SaveCustomMapAsync(false);
    private async void SaveCustomMapAs_Click(object sender, RoutedEventArgs e) => await SaveCustomMapAsync(true);

    /// <summary>
    /// The undo snapshot is recorded first so the clear can be undone. GI is cloned, so the map's
    /// own array stays unchanged, and a fresh OM buffer is built. Both are stored as overrides for
    /// the current map key before the map is rendered again.
    /// </summary>
    private void ClearActiveEffects_Click(object sender, RoutedEventArgs e)
    {
        if (_currentMap is null || _currentMapKey is null) return;
        RecordUndoSnapshot(_currentMapKey);
        var gi = (byte[])_currentMap.GI.Clone();
        var om = new byte[10800];
        InitializeEmptyPool(gi, om, 36, 28, 32, 198, 202);
        _giOverrides[_currentMapKey] = gi;
        _omOverrides[_currentMapKey] = om;
        RenderMap();
        UpdateDocumentStatus();
    }
    private void MapIdentity_Click(object sender, RoutedEventArgs e) => MapDetails_Click(sender, e);

    private async void OpenCustomMap_Click(object sender, RoutedEventArgs e)
    {
        // The replacement question comes before the file dialog. The game assets are loaded only
        // after a file is chosen, and errors are shown in a message box.
        if (_studioBusy || !await ConfirmDocumentReplacementAsync()) return;
        var dialog = new OpenFileDialog { Filter = "Jurassic War map (*.jwmap)|*.jwmap" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (!await EnsureGameAssets()) return;
            await OpenCustomDocumentAsync(dialog.FileName, dialog.FileName);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Cannot open map", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void GameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_studioBusy) return;
        // Forces the folder picker, then renders the open map again with the newly loaded assets.
        try { await EnsureGameAssets(true); if (_currentMap != null) RenderMap(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Game assets", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Returns at once when the palette, tiles and folder are loaded and no archive is open.
    /// Otherwise the stored folder is checked off the UI thread. Unless that folder was chosen
    /// explicitly, each directory from the application folder upward is tried as itself, its GAME
    /// subfolder and JurassicWar/GAME, until one is valid.
    /// </summary>
    private async Task<bool> EnsureGameAssets(bool chooseFolder = false)
    {
        if (!chooseFolder && _openedZipPath is null && _pal is not null && _tilesArc is not null && _gameDataDirectory is not null) return true;
        var folder = _gameDataDirectory;
        // An explicit folder is one set through localization that equals the stored folder,
        // ignoring case. It is never replaced by probing.
        var explicitFolder = folder is not null && EditorLocalization.GameDirectoryExplicit
            && string.Equals(folder, EditorLocalization.GameDirectory, StringComparison.OrdinalIgnoreCase);
        var (found, valid) = await Task.Run(() =>
        {
            var candidate = folder;
            if (!IsGameDataFolder(candidate) && !explicitFolder)
            {
                for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null && !IsGameDataFolder(candidate); directory = directory.Parent)
                {
                    foreach (var probe in new[] { directory.FullName, Path.Combine(directory.FullName, "GAME"), Path.Combine(directory.FullName, "JurassicWar", "GAME") })
                    {
                        if (IsGameDataFolder(probe)) { candidate = probe; break; }
                    }
                }
            }
            return (candidate, IsGameDataFolder(candidate));
        });
        folder = found;
        // The picker opens when asked for or when probing found nothing, and cancelling returns
        // false. An owner handle is passed only when Fix166Robust.Accessibility is on.
        if (chooseFolder || !valid)
        {
            using var picker = new WinForms.FolderBrowserDialog
            {
                Description = EditorLocalization.Translate("Select your Jurassic War GAME folder (used as the asset library)"),
                UseDescriptionForTitle = true
            };
            var ownerHandle = Fix166Robust.Accessibility ? new System.Windows.Interop.WindowInteropHelper(this).Handle : IntPtr.Zero;
            var result = ownerHandle != IntPtr.Zero ? picker.ShowDialog(new StudioDialogOwner(ownerHandle)) : picker.ShowDialog();
            if (result != WinForms.DialogResult.OK) return false;
            folder = picker.SelectedPath;
            valid = await Task.Run(() => IsGameDataFolder(folder));
        }
        // An invalid choice throws, and the callers show it as an error. A valid folder is
        // verified off the UI thread before the asset library loads.
        if (!valid) throw new InvalidDataException("Select the GAME folder containing the original map, palette, and terrain files.");
        await Task.Run(() => VerifyCanonicalAssets(folder));
        return await LoadGameAssetLibraryAsync(folder);
    }
}
