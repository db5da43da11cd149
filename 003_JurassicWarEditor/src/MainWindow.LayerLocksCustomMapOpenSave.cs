/*
 * Handles the main window's per-layer edit locks and the opening, repairing, loading and saving of
 * custom map documents. Lock flags sit in an array indexed by layer, and the click and key checks
 * read them; when a locked layer would change, those checks post a status line and return true so
 * the input is ignored. Loading and saving do their heavy work on a thread-pool task. Before that
 * task starts, the UI thread records the edit revision, document generation and fingerprint, and
 * compares them afterwards so a result built from an older state is not taken as current. The
 * _studioBusy flag keeps a second load or save from starting while one is running.
 */
using JurassicWar.Core;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens or closes the viewer options popup, anchored on the clicked element.
    /// </summary>
    private void ViewerOptions_Click(object sender, RoutedEventArgs e)
    {
        // While the MenuClose flag is set and the popup is closed, a click from an element the
        // guard will not anchor to is ignored. A click that closes an open popup always gets
        // through.
        if (Fix169Menu.MenuClose && !ViewerOptionsPopup.IsOpen && !StudioMenuGuard.CanAnchor(sender as UIElement))
        {
            return;
        }
        // The target is set before IsOpen flips, so an opening popup is placed against the element
        // that was just clicked.
        ViewerOptionsPopup.PlacementTarget = (UIElement)sender;
        ViewerOptionsPopup.IsOpen = !ViewerOptionsPopup.IsOpen;
    }

    /// <summary>
    /// Registers a window-wide preview mouse-down handler with handledEventsToo set to true, so it
    /// also sees clicks that child controls have already marked handled. It only acts on a left
    /// click while an event-area pick is pending and the event layer is locked.
    /// </summary>
    private void InitializeLayerLock166()
    {
        AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (_eventPickWindow is null || !IsLayerLocked166(MapLayer166.Events) || e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            // Held in a local so the deferred call below reopens this same window, whatever the
            // field holds after the pick is cancelled.
            Window dialog = _eventPickWindow;
            CancelEventMapPick(false);
            e.Handled = true;
            FeatureStatus166("Event zones are locked (View > Lock event zones). Unlock them to pick an area on the map.");
            // ShowDialog blocks until the dialog closes, so it is queued to run after this mouse
            // handler returns instead of running inside it.
            Dispatcher.BeginInvoke(new Action(() => dialog.ShowDialog()));
        }), true);
    }

    /// <summary>
    /// A lock counts only while the LayerLock feature flag is on. The array is indexed by the
    /// enum's numeric value, so every MapLayer166 value must be a valid index.
    /// </summary>
    internal bool IsLayerLocked166(MapLayer166 layer)
    {
        return Fix166MapFeatures.LayerLock && _layerLocks166[(int)layer];
    }

    /// <summary>
    /// Stores the flag and ticks the matching View menu item. Locking any layer also ends the
    /// brush, auto-tile and scatter strokes in progress, so a stroke begun before the lock does not
    /// keep painting.
    /// </summary>
    internal void SetLayerLock166(MapLayer166 layer, bool locked)
    {
        _layerLocks166[(int)layer] = locked;
        // Any layer other than Terrain or Objects maps to the "LockEvents" item. If no menu item
        // is registered under that key, the menu is left alone.
        if (MapFeatureMenu166.TryGetValue(layer switch { MapLayer166.Terrain => "LockTerrain", MapLayer166.Objects => "LockObjects", _ => "LockEvents" }, out MenuItem? menu)) menu.IsChecked = locked;
        if (locked)
        {
            CompleteBrushGestures();
            EndAutoTileStrokeCore();
            EndScatterStroke166();
        }

        FeatureStatus166(layer switch
        {
            MapLayer166.Terrain => locked ? "Terrain is locked: terrain tools ignore map clicks." : "Terrain is unlocked.",
            MapLayer166.Objects => locked ? "Objects are locked: placing, erasing, paste and delete ignore map clicks." : "Objects are unlocked.",
            _ => locked ? "Event zones are locked." : "Event zones are unlocked."
        });
    }

    /// <summary>
    /// Posts the refusal message for the layer and always returns true. This lets callers write
    /// "locked &amp;&amp; LockRefused166(layer)" and return the refusal in a single expression.
    /// </summary>
    private bool LockRefused166(MapLayer166 layer)
    {
        FeatureStatus166(layer switch
        {
            MapLayer166.Terrain => "Terrain is locked (View > Lock terrain). Unlock it to change the terrain.",
            MapLayer166.Objects => "Objects are locked (View > Lock objects). Unlock them to change units, buildings, animals, trees or items.",
            _ => "Event zones are locked (View > Lock event zones). Unlock them to pick an area on the map."
        });
        return true;
    }

    /// <summary>
    /// Returns true when the current tool would change a locked layer, meaning the click must be
    /// dropped.
    /// </summary>
    private bool LayerLockBlocksClick166()
    {
        // Terrain tools are refused unless the tile selection tool is active with no paste
        // pending, because selecting tiles does not change them.
        if (_editTiles && IsLayerLocked166(MapLayer166.Terrain) && !(_tileSelectionToolEnabled && !_clipboardPastePending))
        {
            return LockRefused166(MapLayer166.Terrain);
        }
        // Object edits are refused in any mode that can change objects: edit mode without the
        // asset selection tool, the start tool, an object paste in progress (not in tile editing),
        // or a pending stamp placement. For example, a pending Ctrl+V paste while tile editing is
        // off and objects are locked is refused.
        return IsLayerLocked166(MapLayer166.Objects)
            && ((_editMode && !_assetSelectionToolEnabled) || _startTool || (_clipboardPastePending && !_editTiles) || _workflowStampPlacement is not null)
            && LockRefused166(MapLayer166.Objects);
    }

    private bool LayerLockBlocksKey166(Key key)
    {
        // Only plain Delete and Ctrl+D, Ctrl+V and Ctrl+X count. "&&" binds tighter than "||", so
        // the two checks are separate alternatives.
        bool layerKey = key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None
            || Keyboard.Modifiers == ModifierKeys.Control && key is Key.D or Key.V or Key.X;
        if (!layerKey)
        {
            return false;
        }
        // The keys act on terrain while tile editing is on, and on objects otherwise.
        MapLayer166 layer = _editTiles ? MapLayer166.Terrain : MapLayer166.Objects;
        return IsLayerLocked166(layer) && LockRefused166(layer);
    }

    /// <summary>
    /// Runs an async operation and returns its result to a synchronous caller without returning to
    /// the dispatcher loop first. A nested dispatcher frame keeps the UI thread processing
    /// messages, so continuations posted back to it can still run. Blocking on GetResult alone
    /// would deadlock whenever the operation resumes on the UI thread.
    /// </summary>
    private bool AwaitMapCompatibility(Func<Task<bool>> operation)
    {
        // Keep one private frame on the UI thread until the awaited work completes.
        SynchronizationContext? previous = SynchronizationContext.Current;
        // A dispatcher context is installed only when none exists, so awaits inside the operation
        // resume on this thread. The finally block removes it only when this method was the one
        // that installed it.
        if (previous is null)
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher));
        }
        try
        {
            Task<bool> task = operation();
            // An operation that has already finished needs no frame, and its result is read at
            // once.
            if (!task.IsCompleted)
            {
                DispatcherFrame frame = new();
                // The continuation runs on the thread pool for success, fault and cancellation
                // alike. It posts the frame's exit back to the dispatcher, and clearing Continue
                // makes PushFrame return.
                task.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                    frame.Continue = false)), TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            // GetAwaiter().GetResult() rethrows the operation's own exception rather than wrapping
            // it in an AggregateException.
            return task.GetAwaiter().GetResult();
        }
        finally
        {
            if (previous is null)
            {
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }
    }

    /// <summary>
    /// Builds an independent copy of a document for a worker thread to read while the UI keeps
    /// editing the original. The manifest goes through a JSON round trip and each section array is
    /// cloned. The source path and hash prefer the last saved values, so the copy treats the latest
    /// save as its source.
    /// </summary>
    private static CustomMapFile CloneCustomDocument(CustomMapFile file)
    {
        CustomMapFile clone = new()
        {
            Info = JsonSerializer.Deserialize<CustomMapFile.Manifest>(JsonSerializer.Serialize(file.Info))!,
            Sections = file.Sections.Select(b => (byte[])b.Clone()).ToArray(),
            SourceDirectory = file.SourceDirectory,
            LoadedSourcePath = file.LastSavedPath ?? file.LoadedSourcePath,
            LoadedSourceSha256 = file.LastSavedSha256 ?? file.LoadedSourceSha256
        };
        // SourcePath is copied straight from the original pack list by index, whatever the round
        // trip produced for it. The round trip keeps the list length, so the indexes line up.
        if (clone.Info.AssetPacks is not null && file.Info.AssetPacks is not null)
        {
            for (int i = 0; i < clone.Info.AssetPacks.Count; i++)
            {
                clone.Info.AssetPacks[i].SourcePath = file.Info.AssetPacks[i].SourcePath;
            }
        }
        return clone;
    }

    private static PreparedMapDocument PrepareCustomDocument(
        CustomMapFile file,
        TrsSheet? retailSprites)
    {
        // A null notices list selects strict reading: no integrity error is tolerated and the
        // project data is not repaired.
        return PrepareOpenedCustomDocument(file, retailSprites, null);
    }

    private static PreparedMapDocument PrepareOpenedCustomDocument(
        CustomMapFile file,
        TrsSheet? retailSprites,
        List<string>? notices)
    {
        // Asset sources are pinned for the lifetime of the prepared document. On success the
        // PreparedMapDocument takes ownership of the pins; on any failure the catch block releases
        // them before rethrowing.
        IDisposable sourcePins = RecoveryAssetStore.PinSources(
            RecoveryAssetStore.Sources(file));
        try
        {
            using IDisposable read = AssetPackDependencies.BeginReadScope();
            MapIntegrityValidator.Result integrity = MapIntegrityValidator.Validate(file.ToMap());
            // Strict mode requires zero errors. Repair mode tolerates ownership errors only. For
            // example, 2 errors that are both ownership errors pass in repair mode, while 2 errors
            // with 1 ownership error throw.
            if (integrity.ErrorCount != (notices is null ? 0 : integrity.OwnershipErrorCount))
            {
                throw new InvalidDataException(integrity.Format(file.Info.Name));
            }
            CustomAssetPack[] packs = AssetPackDependencies
                .ReadPacks(file.Info.AssetPacks).Select(p => p.Item2).ToArray();
            CampaignEntityIdentity.PreserveRoot(file.Info);
            // Strict mode deserializes the stored editor JSON, or uses defaults when there is
            // none. Repair mode goes through ReadRepairedMapProject, which may rewrite that JSON.
            ProjectData project = notices is null
                ? file.Info.Editor is { } editor
                    ? JsonSerializer.Deserialize<ProjectData>(editor) ?? new()
                    : new()
                : ReadRepairedMapProject(file, notices);
            project.Validate();
            return new PreparedMapDocument(
                file,
                project,
                packs,
                retailSprites is null ? null : AssetPackSprites.Apply(retailSprites, packs),
                sourcePins);
        }
        catch
        {
            sourcePins.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the editor project data and drops only the parts that do not read, adding one notice
    /// per repair. The repaired JSON is written back into the manifest, so a later save stores the
    /// repaired form.
    /// </summary>
    private static ProjectData ReadRepairedMapProject(CustomMapFile file, List<string> notices)
    {
        // A missing or non-object value skips the per-property repair and falls back to a direct
        // read or to defaults.
        if (file.Info.Editor is not { } editorElement || editorElement.ValueKind != JsonValueKind.Object)
        {
            return (file.Info.Editor is { } whole
                ? JsonSerializer.Deserialize<ProjectData>(whole) : null) ?? new();
        }
        try
        {
            // If the whole value reads and validates, it is returned untouched and no notice is
            // added.
            ProjectData whole = JsonSerializer.Deserialize<ProjectData>(editorElement)
                ?? new();
            whole.Validate();
            return whole;
        }
        catch (Exception ex) when (ex is JsonException or
            InvalidDataException or NotSupportedException or
            InvalidOperationException or FormatException)
        {
        }

        // Repair each independently named value without touching any value
        // that the current readers already accept.
        JsonObject node = JsonNode.Parse(editorElement.GetRawText())!.AsObject();
        // Checks a single stamp by wrapping it in an otherwise empty project, so the project's
        // stamp rules apply to that one record.
        bool StampValid(MapStampDefinition stamp)
        {
            try
            {
                new ProjectData
                {
                    MapStamps = new List<MapStampDefinition> { stamp }
                }.Validate();
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
        // A value that reads as its type (and passes `valid`) is kept as it is.
        bool TryDeserialize<T>(JsonNode value, Func<T, bool>? valid)
        {
            try { return value.Deserialize<T>() is { } record && (valid is null || valid(record)); }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException
                or InvalidOperationException or FormatException) { return false; }
        }
        // Drops the records of one named list or table that do not read, keeps the others, and
        // says how many went; a value that is neither a list nor a table goes as a whole.
        void ReadRecords<T>(string property, string noun, Func<T, bool>? valid)
        {
            // A missing or null property needs no repair.
            if (!node.TryGetPropertyValue(property, out JsonNode? value) || value is null) return;
            int removed = 0;
            if (value is JsonArray list)
            {
                // Walks the list backwards so RemoveAt does not shift entries not yet visited. For
                // example, with three records where index 1 is bad, indexes 2 and 0 stay, removed
                // becomes 1, and one notice is added.
                for (int i = list.Count - 1; i >= 0; i--)
                    if (list[i] is not { } record || !TryDeserialize(record, valid)) { list.RemoveAt(i); removed++; }
            }
            else if (value is JsonObject table)
            {
                // Iterates over a snapshot of the table, because entries are removed from it
                // during the loop.
                foreach (var (key, record) in table.ToList())
                    if (record is null || !TryDeserialize(record, valid)) { table.Remove(key); removed++; }
            }
            else
            {
                node.Remove(property);
                notices.Add($"Studio project data: removed unreadable {noun}.");
                return;
            }
            if (removed > 0) notices.Add($"Studio project data: removed {removed} unreadable {noun}.");
        }
        // Stat presets and multiplayer configurations only have to deserialize; stamps must also
        // pass StampValid.
        ReadRecords<PlacementStatOverride>("PlacementStatOverrides",
            "stat preset(s)", null);
        ReadRecords<MultiplayerMaskConfig>("MultiplayerConfigs",
            "multiplayer configuration(s)", null);
        ReadRecords<MapStampDefinition>("MapStamps", "map stamp(s)", StampValid);
        if (node.TryGetPropertyValue("Generation", out JsonNode? generation) && generation is not null
            && !TryDeserialize<MapGenerationOptions>(generation, null))
        {
            node.Remove("Generation");
            notices.Add(
                "Studio project data: removed an unreadable map-generation record (the game does not use it).");
        }
        if (node.TryGetPropertyValue("ProjectName", out JsonNode? name) && name is not null
            && name.GetValueKind() != JsonValueKind.String)
        {
            node.Remove("ProjectName");
            notices.Add("Studio project data: removed a project name that was not text.");
        }
        // The result is validated before it is stored, so if Validate still throws, the manifest
        // keeps its original editor JSON.
        JsonElement repaired = JsonSerializer.SerializeToElement(node);
        ProjectData project = JsonSerializer.Deserialize<ProjectData>(repaired) ?? new();
        project.Validate();
        file.Info.Editor = repaired;
        return project;
    }

    /// <summary>
    /// Returns true when the open document may be replaced. Uncommittable Inspector changes are
    /// either discarded with the user's consent or stop the replacement. Unsaved changes then
    /// prompt Yes, No or Cancel.
    /// </summary>
    private async Task<bool> ConfirmDocumentReplacementAsync()
    {
        if (!CommitInspectorDraft())
        {
            if (MessageBox.Show(this, "The Inspector has changes that cannot be applied:\n\n" +
                InspectorError.Text + "\n\nDiscard these Inspector changes and continue?", "Unapplied Inspector changes",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }
            UpdateSelectedPanel();
            InspectorError.Text = string.Empty;
        }
        if (!HasDocumentChanges)
        {
            return true;
        }
        MessageBoxResult result = MessageBox.Show(this, "Save your map before continuing?", "Unsaved map", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // A save can succeed and still leave newer edits unsaved, so HasDocumentChanges is checked
        // again after Yes.
        return result != MessageBoxResult.Cancel && (result == MessageBoxResult.No || (await SaveCustomMapAsync(false) && !HasDocumentChanges));
    }

    private Task<bool> LoadCustomDocumentAsync(CustomMapFile file, string path)
    {
        // The document is cloned on the UI thread before the worker starts, so the worker never
        // reads an instance the UI is still changing.
        CustomMapFile snapshot = CloneCustomDocument(file);
        TrsSheet? retailSprites = _retailPackSprites ?? _unitTrs;
        return LoadCustomDocumentWorkerAsync(() => PrepareCustomDocument(snapshot, retailSprites), path);
    }

    private async Task<bool> OpenCustomDocumentAsync(
        string source, string documentPath, bool recovery = false)
    {
        // Uses the retail pack sprites when present and falls back to _unitTrs.
        TrsSheet? retailSprites = _retailPackSprites ?? _unitTrs;
        List<string> notices = [];
        // The file is read from disk on the worker thread. The notices list is filled there and
        // read below only after the await completes.
        bool opened = await LoadCustomDocumentWorkerAsync(() =>
        {
            using IDisposable read = AssetPackDependencies.BeginReadScope();
            CustomMapFile file = recovery
                ? CustomMapFile.LoadRecoveryForEditing(source, notices)
                : CustomMapFile.LoadForEditing(source, notices);
            return PrepareOpenedCustomDocument(
                file, retailSprites, notices);
        }, documentPath);
        if (opened && notices.Count > 0)
        {
            // The status line shows the count and the first line of the first note; the message
            // box lists every note.
            StudioStatus.Text = $"Opened with {notices.Count} note(s): {notices[0].Split('\n')[0]}";
            MessageBox.Show(this, "The map was opened, with these notes:\n\n" +
                string.Join("\n\n", notices), "Map opened with repairs",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return opened;
    }

    /// <summary>
    /// Closes the owned asset pack studios and playtest windows before the prepared document
    /// replaces the current one. Each window must first approve closing. Approval can wait on the
    /// user, so the document state is checked again afterwards.
    /// </summary>
    private async Task<bool> ApplyPreparedCustomDocumentAsync(PreparedMapDocument prepared, string path)
    {
        if (HasPendingInspectorDraft)
        {
            StudioStatus.Text = "The Inspector changed while loading. Apply or discard those changes before opening the map again.";
            return false;
        }
        long revision = _mapEditRevision;
        long generation = _mapDocumentGeneration;
        string fingerprint = DocumentFingerprint();
        // Takes a snapshot with ToArray, because closing windows changes OwnedWindows.
        foreach (Window child in OwnedWindows.Cast<Window>().Where(w => w is AssetPackStudio or MapPlaytestWindow).ToArray())
        {
            if (child is AssetPackStudio assetStudio && !await assetStudio.TryApproveCloseAsync() || child is MapPlaytestWindow playtest && !await playtest.TryApproveCloseAsync())
            {
                return false;
            }
            child.Close();
            // A window that is still owned after Close refused to close. A studio's approval is
            // reset so it asks the user again next time.
            if (OwnedWindows.Cast<Window>().Contains(child))
            {
                if (child is AssetPackStudio closingStudio)
                {
                    closingStudio.ResetCloseApproval();
                }
                return false;
            }
        }
        // Any edit, document switch or new Inspector draft during the approvals makes the prepared
        // document stale.
        if (generation != _mapDocumentGeneration || revision != _mapEditRevision
            || fingerprint != DocumentFingerprint()
            || HasPendingInspectorDraft)
        {
            StudioStatus.Text = "The map changed while loading. Open it again when your edits are ready.";
            return false;
        }
        return ApplyPreparedCustomDocument(prepared, path);
    }

    /// <summary>
    /// The load path shared by every caller. It refuses to run while busy or while Inspector
    /// changes are pending. The prepare step runs on the thread pool, and exceptions from it reach
    /// the caller. The prepared document is disposed when this method returns, whether or not it
    /// was applied.
    /// </summary>
    private async Task<bool> LoadCustomDocumentWorkerAsync(Func<PreparedMapDocument> prepare, string path)
    {
        if (_studioBusy)
        {
            return false;
        }
        if (HasPendingInspectorDraft)
        {
            StudioStatus.Text = "Apply or discard the Inspector changes before opening another map.";
            return false;
        }
        long revision = _mapEditRevision;
        long generation = _mapDocumentGeneration;
        string fingerprint = DocumentFingerprint();
        _studioBusy = true;
        UpdateDocumentStatus();
        try
        {
            using PreparedMapDocument prepared = await Task.Run(prepare);
            // Edits made while the worker ran make the prepared document stale, and it is dropped
            // rather than applied over them.
            if (generation != _mapDocumentGeneration || revision != _mapEditRevision
                || fingerprint != DocumentFingerprint()
                || HasPendingInspectorDraft)
            {
                StudioStatus.Text = "The map changed while loading. Open it again when your edits are ready.";
                return false;
            }
            return await ApplyPreparedCustomDocumentAsync(prepared, path);
        }
        finally
        {
            // Cleared in finally, so a failed load still re-enables studio commands.
            _studioBusy = false;
            UpdateDocumentStatus();
        }
    }

    /// <summary>
    /// When set, replaces the save dialog. It receives the proposed file name and returns a path,
    /// or null to cancel.
    /// </summary>
    internal Func<string, string?>? MapSaveDestination { get; set; }

    /// <summary>
    /// Saves the map, returning true only if a file was written. Checks run in order: busy or no
    /// map, Inspector commit, event problems, then change confirmation (skipped for Save As). Every
    /// exception ends up in the error message box, with false returned.
    /// </summary>
    private async Task<bool> SaveCustomMapAsync(bool saveAs)
    {
        if (_studioBusy || _currentMap is null)
        {
            return false;
        }
        if (!CommitInspectorDraft())
        {
            MessageBox.Show(this, "Correct the Inspector changes or select the entity again to discard them before saving.\n\n" + InspectorError.Text, "Map was not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // The events the event list marks "Needs repair before Save" are refused here.
        if (EventSaveProblems(_customMapInfo is not null && CustomMapFile.UsesFormat12(_customMapInfo) ? CustomUnitChoices() : null) is [var problem, ..])
        {
            MessageBox.Show(this, "Repair the scripted events before saving.\n\n" + problem.Message, "Map was not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (!saveAs && !ConfirmWhatChanged166())
        {
            return false;
        }
        try
        {
            // Only documents from the "Custom" source have a path to overwrite; any other source
            // always asks for a destination.
            string? path = _mapSourceLabel == "Custom" ? _customMapPath : null;
            // A packaged copy is never overwritten: the save is turned into Save As with no path.
            if (path is not null && CustomMapFile.IsPackagedCopy(path))
            {
                saveAs = true;
                path = null;
            }
            if (saveAs || path is null)
            {
                // Characters that are invalid in file names become '_'. For example, "Rex: Isle"
                // becomes "Rex_ Isle.jwmap".
                string defaultName = string.Concat((_customMapInfo?.Name ?? "My map").Select(c =>
                    Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                SaveFileDialog dialog = new()
                {
                    Filter = "Jurassic War map (*.jwmap)|*.jwmap",
                    DefaultExt = ".jwmap",
                    AddExtension = true,
                    FileName = path is null ? defaultName + ".jwmap" : Path.GetFileName(path)
                };
                if (_customMapPath is not null && CustomMapFile.IsPackagedCopy(_customMapPath))
                {
                    dialog.Title = "Save a copy · the campaign's packaged map stays unchanged";
                }
                if (MapSaveDestination is { } packagedDestination)
                {
                    path = packagedDestination(dialog.FileName);
                    if (path is null)
                    {
                        return false;
                    }
                }
                else if (dialog.ShowDialog(this) != true)
                {
                    return false;
                }
                else
                {
                    path = dialog.FileName;
                }
            }
            CustomMapFile.ValidateSaveDestination(path);
            string? expectedSourceIdentity = MapSaveExpectedIdentity(path);
            // The nine raw sections are copied before the worker starts, so the saved-state
            // fingerprint describes exactly what was written, even if editing continues meanwhile.
            byte[][] rawSections = new[]
            {
                _currentMap.SI, _currentMap.GI, _currentMap.OB, _currentMap.OI,
                _currentMap.OM, _currentMap.BI, _currentMap.EV, _currentMap.BG,
                _currentMap.MO
            }.Select(b => (byte[])b.Clone()).ToArray();
            CustomMapFile file = CaptureCustomDocument();
            // Saving under a different full path (compared case-insensitively) gives the copy a
            // new Id. Saving to the same path keeps the existing Id.
            if (saveAs && _customMapPath is not null
                && !Path.GetFullPath(path).Equals(Path.GetFullPath(_customMapPath), StringComparison.OrdinalIgnoreCase))
            {
                file.Info.Id = Guid.NewGuid();
            }
            string fingerprint = DocumentFingerprint();
            long revision = _mapEditRevision;
            long generation = _mapDocumentGeneration;
            string key = _currentMapKey;
            // A sprite sheet is passed only for non-"Custom" sources, because only that branch
            // applies the prepared document.
            TrsSheet? retailSprites = _mapSourceLabel == "Custom"
                ? null : _retailPackSprites ?? _unitTrs;
            string? pictureFolder = CurrentDocumentFolder166();
            _studioBusy = true;
            UpdateDocumentStatus();
            try
            {
                using PreparedMapDocument prepared = await Task.Run(() =>
                    SaveMapSnapshotGuarded(
                        file, path, retailSprites, expectedSourceIdentity, pictureFolder));
                // The map key is compared too, so a switch to another archive map counts as a
                // change.
                if (!(generation == _mapDocumentGeneration
                    && revision == _mapEditRevision && key == _currentMapKey
                    && fingerprint == DocumentFingerprint()))
                {
                    // The file was written from an earlier state. If it is still the same custom
                    // document, the path, identity, manifest fields and pack sources are adopted.
                    // _savedFingerprint is built from the saved snapshot, so it describes what is
                    // on disk rather than the newer edits.
                    if (generation == _mapDocumentGeneration && key == _currentMapKey
                        && _mapSourceLabel == "Custom")
                    {
                        _customMapPath = path;
                        _documentResourceDirectory = file.SourceDirectory;
                        BindMapSourceIdentity(file, path);
                        if (_customMapInfo is not null)
                        {
                            _customMapInfo.Id = file.Info.Id;
                            _customMapInfo.ModifiedUtc = file.Info.ModifiedUtc;
                            _customMapInfo.Sections = file.Info.Sections;
                        }
                        RememberPackSources(file.Info.AssetPacks);
                        _savedFingerprint = SavedSnapshotFingerprint(file, rawSections);
                    }
                    AddRecentDocument(path);
                    StudioStatus.Text = "Earlier map edition saved. Newer edits remain unsaved.";
                    return true;
                }
                if (_mapSourceLabel != "Custom")
                {
                    // If any override table holds entries for another archive map, the export is
                    // not opened as the current document and the path is cleared, leaving those
                    // edits with the archive.
                    if (new[] { _giOverrides, _obOverrides, _oiOverrides, _omOverrides,
                        _biOverrides, _bgOverrides, _moOverrides }
                        .Any(d => d.Keys.Any(k => k != _currentMapKey)))
                    {
                        _customMapPath = null;
                        StudioStatus.Text = "Current map exported. Other archive map edits remain unsaved.";
                        return true;
                    }
                    if (!await ApplyPreparedCustomDocumentAsync(prepared, path))
                    {
                        return false;
                    }
                    // Recovery data is cleared only after the exported file has replaced the
                    // current document.
                    ClearRecovery();
                    return true;
                }
                CompleteCustomSave(file, path);
                return true;
            }
            finally
            {
                _studioBusy = false;
                UpdateDocumentStatus();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Map was not saved", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Prepares, and so validates, the document before writing it, so a document that fails
    /// preparation is never written. If the write throws, the prepared document is disposed before
    /// rethrowing.
    /// </summary>
    private static PreparedMapDocument SaveMapSnapshot(
        CustomMapFile file, string path, TrsSheet? retailSprites)
    {
        CustomMapFile.ValidateSaveDestination(path);
        using IDisposable read = AssetPackDependencies.BeginReadScope();
        PreparedMapDocument prepared = PrepareCustomDocument(file, retailSprites);
        try
        {
            file.Save(path, false);
            return prepared;
        }
        catch
        {
            prepared.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the SHA-256 fingerprint of a saved snapshot as uppercase hex. It hashes the raw
    /// sections in order, then the project data, then the authored metadata. The project data is
    /// deserialized and serialized again, so stored JSON that differs only in formatting gives the
    /// same hash. A missing project counts as the default one.
    /// </summary>
    private static string SavedSnapshotFingerprint(
        CustomMapFile file, byte[][] rawSections)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(
            HashAlgorithmName.SHA256);
        foreach (byte[] section in rawSections)
        {
            hash.AppendData(section);
        }
        ProjectData? project = file.Info.Editor is { } editor
            ? JsonSerializer.Deserialize<ProjectData>(editor)
            : null;
        project ??= new();
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(project));
        AppendAuthoredMapMetadata(hash, file.Info);
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
