/*
 * Implements the map editor's clipboard and the creation guide windows for the main window. Copy
 * and cut turn the current selection into a single AssetSelectionItem, a group buffer or a tile
 * buffer. Paste normally takes two steps: first a paste is armed, then it is placed at a clicked
 * tile. The context menu can instead paste straight at the clicked tile. Single-object placement
 * and removal run through EditClipboardObjectCore, which snapshots the map and undo history and
 * rolls both back on failure. The guide code reads asset pack and file identities on a background
 * task, reuses that result for two seconds, and holds it fixed for one refresh batch.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Windows;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using JurassicWar.Core.Maps;
using System.IO.Packaging;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using XamlReader = System.Windows.Markup.XamlReader;
using JurassicWar.Core.Formats;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Builds the clipboard item for the current selection, or returns null. A selected unit entry
    /// wins. It is looked up again by offset and id in the current entry list, and is refused if it
    /// is gone, not spawnable or has no asset kind.
    /// </summary>
    private AssetSelectionItem? SelectedClipboardObject()
    {
        if (_currentMap is null) return null;
        var selected = _selectedEntry;
        if (selected is not null)
        {
            var entry = _currentUnitEntries.FirstOrDefault(u => u.Offset == selected.Offset && u.Id == selected.Id);
            return entry is null || !IsSpawnable(entry) || !TryGetAssetKindForUnit(entry, out var kind) ? null :
                new AssetSelectionItem(kind, entry.Id, entry.Tribe, 0, 0, CopyUnitPayload(entry), entry.AssetId) { ExplicitOriginal = IsExplicitOriginal(entry.Offset) };
        }

        // Ground selections count only when made on this same map object; a selection left over
        // from another map is ignored.
        if (!ReferenceEquals(_selectedGroundMap, _currentMap)) return null;
        if (_selectedGroundKind == AssetKind.Item)
        {
            // An offset of 0 means no live item at the selected slot. Otherwise the item id is the
            // byte at that offset, and the payload is the 8 bytes starting there, copied into a
            // new array.
            var offset = LiveSelectedGroundItemOffset();
            return offset == 0 ? null : new AssetSelectionItem(AssetKind.Item, _currentMap.OI[offset], -1, 0, 0, _currentMap.OI.AsSpan(offset, 8).ToArray());
        }
        // Shift binds tighter than &, so the scenery id is bits 11 to 15 of the background word:
        // 0x2800 >> 11 = 5, and 5 & 31 = 5. Any other ground kind yields 0, and 0 means there is
        // nothing to copy.
        var id = _selectedGroundKind == AssetKind.Tree ? _currentMap.GetBg(_selectedGroundX, _selectedGroundY) >> 11 & 31 : 0;
        return id == 0 ? null : new AssetSelectionItem(AssetKind.Tree, id, -1, 0, 0, null);
    }

    /// <summary>
    /// Places the selection rectangle over the selected ground tile and returns true. It returns
    /// false without touching the rectangle in tile or edit mode, or when nothing copyable is
    /// selected.
    /// </summary>
    private bool UpdateGroundSelectionOverlay()
    {
        if (_editTiles || _editMode || _selectedGroundKind is null ||
            SelectedClipboardObject() is null)
            return false;

        // Tiles are 32 image pixels square, so tile (3,2) spans image points (96,64) to (128,96).
        // Both corners are mapped into the canvas so zoom and scrolling apply, and the size is
        // clamped to at least 1.
        var origin = MapImage.TranslatePoint(new Point(_selectedGroundX * 32, _selectedGroundY * 32), SelectionCanvas);
        var end = MapImage.TranslatePoint(new Point((_selectedGroundX + 1) * 32, (_selectedGroundY + 1) * 32), SelectionCanvas);
        SelectedEntityRect.Width = Math.Max(1, end.X - origin.X);
        SelectedEntityRect.Height = Math.Max(1, end.Y - origin.Y);
        Canvas.SetLeft(SelectedEntityRect, origin.X);
        Canvas.SetTop(SelectedEntityRect, origin.Y);
        SelectedEntityRect.Visibility = Visibility.Visible;
        return true;
    }

    private bool CopyMapSelection(bool cut)
    {
        // The shared clipboard is published only after a copy or cut has actually succeeded.
        var copied = CopyMapSelectionCore(cut);
        if (copied) PublishClipboardNow167();
        return copied;
    }

    private bool CopyMapSelectionCore(bool cut)
    {
        // A pending inspector edit must commit first, or the copy is refused. Starting a new copy
        // also cancels any armed paste.
        if (CampaignActive || _currentMap is null || !CommitInspectorDraft()) return false;
        SetClipboardPastePending(false);
        if (_editTiles)
        {
            // A successful tile copy or cut clears the single-object copy, so the older object
            // copy cannot outlive it.
            var moved = cut ? TryCutSelectedTiles() : TryCopySelectedTiles();
            if (moved) _singleObjectCopy = null;
            return moved;
        }
        // Area selection copies/moves the whole set; otherwise only one target is
        // used, preserving the ordinary copy workflow for a single object.
        if (_editMode && _assetSelectionToolEnabled)
            return cut ? TryCutSelectedAssets() : TryCopySelectedAssets();
        // More than one workflow target, such as a group kept by a right-click, is copied as a
        // group even outside area-selection mode.
        if (WorkflowTargets().Count > 1) return CopyWorkflowSelection(cut);
        var item = SelectedClipboardObject();
        if (item is null)
        {
            ClipboardStatus("Click a unit, building, item or scenery object first, or use Area selection for a group.");
            return false;
        }
        if (cut)
        {
            // The entry is captured here because the edit clears the selection. The local function
            // runs inside EditClipboardObject, so a failed removal rolls the map back.
            var entry = _selectedEntry;
            bool removeObject()
            {
                if (entry != null)
                {
                    // Offsets below 96 are never returned to the free pool; such an entry makes
                    // the cut fail.
                    var offset = FindObOffsetForEntry(entry);
                    return offset >= 96 && TryReturnObNodeToFreePool(_currentMap.OB, offset);
                }
                // With no unit entry selected, the cut removes the item in the selected tile slot,
                // or else the scenery on the selected tile.
                if (item.Kind == AssetKind.Item) return TryRemoveItemAtTileSlot(_selectedGroundX, _selectedGroundY, _selectedGroundOffset);
                return TryRemoveTreeAtTile(_selectedGroundX, _selectedGroundY);
            }
            if (!EditClipboardObject(removeObject))
            {
                // Only a refusal recorded by the edit check has a reason to show; other failures
                // return quietly.
                if (MapFix166.EditCheck && _pasteRefusal is not null)
                    ClipboardStatus(T166("Cannot cut:") + " " + T166(_pasteRefusal));
                return false;
            }
            // The removed ground object must not stay selected.
            _selectedGroundMap = null;
            _selectedGroundKind = null;
        }
        // The item was built before the removal ran, so a cut object can still be pasted.
        _singleObjectCopy = item;
        ClipboardStatus((cut ? "Cut" : "Copied") + " object. Ctrl+V, then click its destination. Ctrl+D duplicates a selected object.");
        return true;
    }

    private void ClipboardStatus(string message)
    {
        StudioStatus.Text = message;
        // The property text mirrors the message only when that control exists.
        if (PropText is not null)
            PropText.Text = message;
        // A paste-cancel note should outrank the progress statusline for a
        // little while, not vanish the instant the next render lands.
        if (MapFix166.OnePaste) _statusNoteUntil = Environment.TickCount64 + 6000;
    }

    private bool BeginClipboardPaste()
    {
        if (CampaignActive || _currentMap is null || !CommitInspectorDraft()) return false;
        // ?: binds looser than &&. In tile mode only the tile buffer counts; otherwise either a
        // single object or a non-empty group buffer will do.
        if (_editTiles ? _tileCopyBuffer is null : _singleObjectCopy is null && _assetCopyBuffer.Count == 0)
        {
            ClipboardStatus("Copy an object or a map area first (Ctrl+C).");
            return false;
        }
        // Other pick modes and any map pan end first, so the next click is read as the paste
        // destination.
        EndPickModesForPaste167();
        SetClipboardPastePending(true);
        EndMapPan(true);
        ToolContextHint.Text = "Paste · click a destination on the map. Escape cancels. Ctrl+V pastes another copy.";
        MapScroll.Cursor = System.Windows.Input.Cursors.Cross;
        ClipboardStatus(MapFix166.OnePaste && MapFix166.GroundCheck && !_editTiles
            ? "Click a destination to paste (red: it cannot go there; Shift+click places units anyway). Escape cancels."
            : "Click a destination to paste. Escape cancels.");
        // A negative hover tile means the pointer is off the map. Otherwise the ghost appears at
        // once instead of waiting for a mouse move.
        if (_hoverTileX >= 0 && _hoverTileY >= 0) ShowPasteGhost166(_hoverTileX, _hoverTileY);
        return true;
    }

    private bool PasteMapClipboardAt(int x, int y)
    {
        // x and y are tile coordinates. Anything outside the map, or any paste during a campaign,
        // is refused before state changes.
        if (CampaignActive || _currentMap is null || x < 0 || y < 0 || x >= _currentMapWidth || y >= _currentMapHeight) return false;
        if (LockStopsEdit167(_editTiles ? MapLayer166.Terrain : MapLayer166.Objects)) return false;
        // This message is about the destination the player just picked, so nothing
        // recorded by an earlier aborted paste may colour it.
        _pasteRefusal = null;
        // These sets record unit offsets and item pool contents before the paste. The selection
        // step afterwards treats whatever is new as pasted.
        var beforeUnits = _currentUnitEntries.Select(u => u.Offset).ToHashSet();
        var beforeContents = EnumerateOiPool(_currentMap.GI, _currentMap.OI, 206).ToHashSet();
        // A single-object copy takes precedence over the group buffer.
        var pastedSources = _singleObjectCopy is not null
            ? new[] { _singleObjectCopy }
            : _assetCopyBuffer.ToArray();
        bool success;
        if (_editTiles) success = TryPasteTileBufferAt(x, y);
        else if (_singleObjectCopy is { } pasted)
        {
            // These pre-checks reject out-of-bounds or occupied destinations before the
            // transactional edit, so such failures leave undo history untouched.
            if (pasted.Kind == AssetKind.Building && !BuildingFitsMap(pasted.Id, x, y)) return false;
            if (pasted.Kind == AssetKind.Item && TileHasItemInOi(_currentMap.OI, x, y, _currentMapWidth, _currentMapHeight))
            {
                ClipboardStatus("That tile already contains an item. Choose an empty tile to paste.");
                return false;
            }
            // This uses the same bits 11 to 15 scenery test as the copy side; a non-zero value
            // means the tile is occupied.
            if (pasted.Kind == AssetKind.Tree && (_currentMap.GetBg(x, y) >> 11 & 31) != 0)
            {
                ClipboardStatus("That tile already contains scenery. Choose an empty tile to paste.");
                return false;
            }
            // Placement runs with edit mode forced on, and the finally restores the previous mode
            // on every path.
            var wasEditMode = _editMode;
            try
            {
                _editMode = true;
                success = EditClipboardObject(() => PlaceAssetAtTile(pasted, x, y));
            }
            finally { _editMode = wasEditMode; }
        }
        else
        {
            // The fit check runs only when the clear-filter list is an empty array. A null list,
            // or one with entries, skips it.
            if (_assetCopyClearFilters is { Length: 0 } && !WorkflowClipboardFits(x, y))
            {
                ClipboardStatus("That group overlaps an item or scenery, or crosses the map edge. Choose another destination.");
                return false;
            }
            var wasEditMode = _editMode;
            try
            {
                _editMode = true;
                success = TryPasteSelectedAssetsAt(x, y);
            }
            finally { _editMode = wasEditMode; }
        }
        if (!success)
        {
            // A reason recorded by the edit check is shown when present; otherwise a generic hint
            // is given.
            if (MapFix166.EditCheck && _pasteRefusal is not null)
                ClipboardStatus(T166("Cannot paste there:") + " " + T166(_pasteRefusal) + " " + T166("Choose another destination, or press Escape."));
            else ClipboardStatus("Cannot paste there. Check map edges, available slots and asset packs, then choose another destination.");
            return false;
        }
        SetClipboardPastePending(false);
        _lastPasteTileX = x;
        _lastPasteTileY = y;
        // Tile pastes have no objects to select.
        if (!_editTiles)
        {
            // Select exactly the objects this paste just created so they can be
            // dragged, deleted or inspected straight away.
            SelectPastedWorkflowTargets(beforeUnits, beforeContents, pastedSources, x, y);
        }
        UpdateToolContext();
        UpdateMapCursor();
        ClipboardStatus($"Pasted at {x},{y}. Ctrl+V places another copy; Ctrl+Z undoes this paste.");
        return true;
    }

    private bool EditClipboardObject(Func<bool> edit)
        => EditClipboardObjectCore(edit, false);

    /// <summary>
    /// Runs edit as one undoable step. The map, both undo and redo lists and the selection are
    /// captured first. If edit returns false or throws, everything is restored and false is
    /// returned. The same happens when checks are on and edit adds a validation error that was not
    /// there before. With removal true and checks on, the result is accepted without that
    /// comparison.
    /// </summary>
    private bool EditClipboardObjectCore(Func<bool> edit, bool removal)
    {
        if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey) || !CommitInspectorDraft()) return false;
        var snapshot = CaptureEffectiveMapSnapshot();
        if (snapshot is null) return false;
        var key = _currentMapKey;
        var previousHistory = GetUndoRedoState(key);
        var previousUndo = previousHistory.Undo.ToArray();
        var previousRedo = previousHistory.Redo.ToArray();
        var restoreSelection = CaptureWorkflowSelectionRestore();
        var committed = false;
        // Errors present before the edit form the baseline, so only newly introduced errors refuse
        // it. The baseline is taken only when checks are on and this is not a removal.
        var before = MapFix166.EditCheck && !removal ? ValidationErrors166(_currentMap) : null;
        _pasteRefusal = null;
        // The undo entry is pushed before editing. On rollback, the saved list copies replace the
        // lists, so a refused edit leaves no undo step.
        RecordUndoSnapshot(key);
        _compoundEditDepth++;
        try
        {
            if (!edit()) return false;
            // Removal is exempt: deleting an object cannot strand a unit, and
            // blocking it would strand the user in an unrecoverable map.
            if (MapFix166.EditCheck && removal) { committed = true; return true; }
            var introduced = NewValidationError166(before!, _currentMap);
            if (introduced is not null)
            {
                // A non-null result refuses the edit; an empty string refuses it without recording
                // a reason.
                _pasteRefusal = introduced.Length == 0 ? null : T166("It would add a map error:") + " " + T166(introduced);
                return false;
            }
            committed = true;
            return true;
        }
        catch
        {
            // Any exception counts as a failed edit and is rolled back in the finally.
            return false;
        }
        finally
        {
            _compoundEditDepth--;
            if (!committed)
            {
                // Rollback restores the map snapshot and both history lists exactly as they were,
                // then redraws.
                ApplyFullSnapshot(key, snapshot);
                previousHistory.Undo.Clear();
                previousHistory.Undo.AddRange(previousUndo);
                previousHistory.Redo.Clear();
                previousHistory.Redo.AddRange(previousRedo);
                RenderMap();
            }
            // The steps from here run after every outcome. The old entry reference is dropped, and
            // unit entries are extracted again because the map may have changed either way.
            _selectedEntry = null;
            _currentUnitEntries = ExtractUnitEntries(_currentMap);
            RebuildAssetJumpIndex();
            // Only a rollback puts the earlier workflow selection back.
            if (!committed) restoreSelection();
            RenderTileOverlayOnly();
            RenderUnitsOverlayOnly();
            UpdateSelectedOverlay();
            UpdateSelectedPanel();
            UpdateUndoRedoUi();
        }
    }

    private bool HandleClipboardKey(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key is not (Key.C or Key.X or Key.V or Key.D)) return false;
        // Without the one-paste option, C, X and V return false in tile or area-selection mode,
        // leaving them to other handling. D is always handled here.
        if (!MapFix166.OnePaste && e.Key != Key.D && (_editTiles || (_editMode && _assetSelectionToolEnabled))) return false;
        if (e.Key == Key.V) BeginClipboardPaste();
        else if (e.Key == Key.D)
        {
            // Duplicate is a copy followed by arming a paste, and it arms only when the copy
            // worked. The key still counts as handled when either step fails.
            if (CopyMapSelection(false)) BeginClipboardPaste();
        }
        else CopyMapSelection(e.Key == Key.X);
        return true;
    }

    private void CopyMap_Click(object sender, RoutedEventArgs e) => CopyMapSelection(false);
    private void CutMap_Click(object sender, RoutedEventArgs e) => CopyMapSelection(true);
    private void PasteMap_Click(object sender, RoutedEventArgs e) => BeginClipboardPaste();
    private void DuplicateMap_Click(object sender, RoutedEventArgs e)
    {
        if (CopyMapSelection(false)) BeginClipboardPaste();
    }

    private bool PrepareMapClipboardContextSelection(double px, double py)
    {
        // Floor, not a cast, keeps points left of or above the image negative: -5 gives -1 rather
        // than 0.
        int x = (int)Math.Floor(px / 32), y = (int)Math.Floor(py / 32);
        var targets = WorkflowTargets();
        // The entity hit at the point lets a unit, critter or building group member match by
        // offset, not only by tile.
        var hitEntity = FindBestUnitEntryAtPoint(px, py, x, y);
        // A group selection survives context menus at any member, including a unit,
        // so its right-click commands can run across the whole selection.
        if (targets.Count > 1 && targets.Any(t => t.X == x && t.Y == y
            || (t.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building && hitEntity?.Offset == t.Offset)))
            return true;
        // Otherwise the click selects afresh, and the group shrinks to that one target or to none.
        SelectClipboardObjectAt(px, py);
        var single = CurrentSingleWorkflowTarget();
        SetWorkflowTargets(single is null ? Array.Empty<WorkflowTarget>() : new[] { single });
        UpdateSelectedOverlay();
        UpdateSelectedPanel();
        // The result sets whether Copy, Cut and Duplicate are enabled in the menu.
        return SelectedClipboardObject() is not null;
    }

    private bool ShowMapClipboardMenu(MouseButtonEventArgs e)
    {
        // Returns false in edit modes, campaigns or with Shift held. Every later path returns
        // true, so the click is consumed even when no menu opens.
        if (_editMode || _editTiles || CampaignActive || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return false;
        if (!CommitInspectorDraft()) return true;
        var p = e.GetPosition(MapImage);
        int x = (int)Math.Floor(p.X / 32), y = (int)Math.Floor(p.Y / 32);
        if (x < 0 || y < 0 || x >= _currentMapWidth || y >= _currentMapHeight) return true;
        var menu = new ContextMenu();
        // The selection is prepared before the menu is built, so the enabled states reflect the
        // clicked object.
        var selectedBeforeOpen = PrepareMapClipboardContextSelection(p.X, p.Y);
        AddMenu(menu, "Copy", "Ctrl+C", selectedBeforeOpen, CopyMap_Click);
        AddMenu(menu, "Cut", "Ctrl+X", selectedBeforeOpen, CutMap_Click);
        AddMenu(menu, "Duplicate…", "Ctrl+D", selectedBeforeOpen, DuplicateMap_Click);
        menu.Items.Add(new Separator());
        // Paste here skips the pending step and pastes straight at the right-clicked tile held in
        // x and y. Tile buffers never apply, since tile mode has already returned.
        AddMenu(menu, "Paste here", "", _singleObjectCopy is not null || _assetCopyBuffer.Count > 0, (_, _) => PasteMapClipboardAt(x, y));
        StudioMenuGuard.Open(menu, MapImage, false);
        return true;
    }

    /// <summary>
    /// Outside a snapshot batch, each call captures the document anew. Inside one, the first call
    /// captures it and sets the flag, so later calls get the same object, a null included. The
    /// tuple assigns both fields and yields the document.
    /// </summary>
    private CustomMapFile? CreationGuideDocument()
        => _creationSnapshotBatchDepth == 0
            ? (_currentMap is null ? null : CaptureCustomDocument())
            : _creationBatchDocumentCaptured ? _creationBatchDocument
            : (_creationBatchDocumentCaptured = true,
                _creationBatchDocument = _currentMap is null ? null : CaptureCustomDocument()).Item2;

    private GuideFileState CreationGuideFiles()
    {
        // Within a batch, the first answer, a null included, is reused.
        if (_creationSnapshotBatchDepth > 0 && _creationBatchFilesCaptured)
            return _creationBatchFiles!;
        var document = CreationGuideDocument();
        // Pack references come from the document's asset packs plus its resource restore packs,
        // rebuilt with four fields for the background read.
        var refs = (document?.Info.AssetPacks ?? new List<AssetPackReference>())
            .Concat(document is null ? [] : CustomCampaignFile.ResourceRestorePacks(document))
            .Select(r => new AssetPackReference { Id = r.Id, Name = r.Name, Sha256 = r.Sha256, SourcePath = r.SourcePath })
            .ToArray();
        var mapPath = _customMapPath;
        var assetPath = _creationAssetStudio?.GuideSourcePath;
        // The key covers the map path, the asset path, and each pack's id, hash and source path. A
        // change drops the cached state and forgets any running read.
        var key = CreationCatalog.Hash(new { mapPath, assetPath, packs = refs.Select(r => new { r.Id, r.Sha256, r.SourcePath }).ToArray() });
        if (key != _creationFileTaskKey) { _creationFileTaskKey = key; _creationFileState = null; _creationFileTask = null; }
        // A new read starts only when none is running and either there is no state yet or the last
        // check is at least two seconds old. Its continuation posts RefreshPolledAssetGuidance to
        // the dispatcher instead of touching the UI from a pool thread.
        if (_creationFileTask is null && (_creationFileState is null || DateTime.UtcNow - _creationFileChecked >= TimeSpan.FromSeconds(2)))
            (_creationFileTask = Task.Run(() => new GuideFileState(
                AssetPackDependencies.StateFingerprint(refs),
                ContentFileIdentity.Read(mapPath), ContentFileIdentity.Read(assetPath)))).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(RefreshPolledAssetGuidance)), TaskScheduler.Default);
        // While a read is in flight this returns null, which the batch reports to the studio as
        // pending.
        GuideFileState files = _creationFileTask is null ? _creationFileState! : default!;
        // One refresh batch reads the file state once; the batch clears it when it ends.
        if (_creationSnapshotBatchDepth > 0) { _creationBatchFilesCaptured = true; _creationBatchFiles = files; }
        return files;
    }

    /// <summary>
    /// Reads the file state now, bypassing the two-second reuse and the batch cache, and waits for
    /// it. It returns false and keeps nothing if another read replaced this one while it ran. The
    /// same happens if the map path, studio, guide source, studio revision or document fingerprint
    /// changed meanwhile. An exception from the read reaches the caller.
    /// </summary>
    private async Task<bool> ForceCreationGuideFilesAsync()
    {
        var document = _currentMap is null ? null : CaptureCustomDocument();
        var refs = (document?.Info.AssetPacks ?? new List<AssetPackReference>())
            .Concat(document is null ? [] : CustomCampaignFile.ResourceRestorePacks(document))
            .Select(r => new AssetPackReference { Id = r.Id, Name = r.Name, Sha256 = r.Sha256, SourcePath = r.SourcePath })
            .ToArray();
        var mapPath = _customMapPath;
        var assetPath = _creationAssetStudio?.GuideSourcePath;
        var studio = _creationAssetStudio;
        var assetRevision = studio?.GuideChangeRevision ?? 0;
        var fingerprint = DocumentFingerprint();
        var key = CreationCatalog.Hash(new { mapPath, assetPath, packs = refs.Select(r => new { r.Id, r.Sha256, r.SourcePath }).ToArray() });
        var task = Task.Run(() => new GuideFileState(
            AssetPackDependencies.StateFingerprint(refs), ContentFileIdentity.Read(mapPath), ContentFileIdentity.Read(assetPath)));
        // With the state cleared and this task current, CreationGuideFiles returns null for a
        // matching key until the read ends. The finally clears the field only if no later read has
        // replaced it.
        _creationFileTaskKey = key; _creationFileTask = task; _creationFileState = null;
        try
        {
            var state = await task;
            if (_creationFileTask != task || _customMapPath != mapPath || _creationAssetStudio != studio ||
                studio?.GuideSourcePath != assetPath || (studio?.GuideChangeRevision ?? 0) != assetRevision ||
                DocumentFingerprint() != fingerprint)
                return false;
            // The timestamp restarts the two-second window that CreationGuideFiles checks.
            _creationFileState = state; _creationFileChecked = DateTime.UtcNow;
            return true;
        }
        finally { if (_creationFileTask == task) _creationFileTask = null; }
    }

    /// <summary>
    /// Runs refresh with per-batch caches, so the document, map snapshot and file state are each
    /// read at most once. A nested call joins the outer batch and simply runs refresh.
    /// </summary>
    private void WithCreationSnapshotBatch(Action refresh, bool polling)
    {
        if (_creationSnapshotBatchDepth > 0) { refresh(); return; }
        _creationSnapshotBatchDepth = 1; _creationSnapshotPolling = polling;
        _creationBatchDocumentCaptured = false; _creationBatchDocument = null;
        _creationBatchMapSnapshot = null; _creationBatchFilesCaptured = false; _creationBatchFiles = null;
        try
        {
            // During the batch, the studio gets a callback that refreshes whichever guide or hub
            // window is visible. It also gets the asset file identity to poll: the batch's file
            // state, or the last stored one while a read is pending.
            if (_creationAssetStudio is { } studio)
            {
                studio.GuideStateChanged = () =>
                {
                    if (_creationGuide?.IsVisible == true) _creationGuide.RefreshPolledGuide();
                    if (_creationGuideHub?.IsVisible == true) _creationGuideHub.RefreshPolledProgress();
                };
                var files = CreationGuideFiles();
                studio.GuidePollingIdentity = files?.AssetFile ?? _creationFileState?.AssetFile;
                studio.GuidePollingPending = files is null;
            }
            refresh();
        }
        finally
        {
            // Polling fields are cleared and the depth returns to 0 even if refresh throws. The
            // captured-files flag is reset when the next outermost batch starts.
            if (_creationAssetStudio is { } studio)
            {
                studio.GuidePollingIdentity = null;
                studio.GuidePollingPending = false;
            }
            _creationSnapshotBatchDepth = 0; _creationSnapshotPolling = false;
            _creationBatchDocument = null; _creationBatchMapSnapshot = null;
        }
    }

    /// <summary>
    /// Created on first use and stored under CreationGuides/progress.json in the settings file's
    /// folder.
    /// </summary>
    private CreationGuideJournal CreationJournal =>
        _creationGuideJournal ??= new CreationGuideJournal(Path.Combine(
            Path.GetDirectoryName(SettingsPath)!, "CreationGuides", "progress.json"));

    private async void CreationGuides_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The method is async void, so only the listed exception types are turned into a
            // message box; others propagate.
            if (!await EnsureGameAssets(false)) return;
            // An open guide window is reused and refreshed instead of showing the hub.
            if (_creationGuide is not null) { _creationGuide.Show(); _creationGuide.RefreshGuide(); _creationGuide.Activate(); return; }
            ShowCreationGuideHub();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            // A raced guide lookup or an unreadable guide store must not become an
            // unobserved async-void exception.
            MessageBox.Show(this, ex.Message, "Creation guides");
        }
    }

    private void ShowCreationGuideHub()
    {
        if (_creationGuideHub is null)
        {
            _creationGuideHub = new CreationGuideHubWindow(CreationJournal, CreationSnapshot, StartCreationGuide, WithCreationSnapshotBatch)
            { Owner = this };
            // Clearing the field on close lets the next call build a fresh hub instead of showing
            // a closed window.
            _creationGuideHub.Closed += (_, _) => _creationGuideHub = null;
        }
        _creationGuideHub.Show(); _creationGuideHub.RefreshProgress(); _creationGuideHub.Activate();
    }

    private void StartCreationGuide(string id)
    {
        // The campaign id leaves the catalog path: it hides the current guide and opens the
        // campaign guide instead.
        if (id == "campaign") { _creationGuide?.Hide(); CampaignGuide_Click(this, new()); return; }
        var definition = CreationCatalog.Get(id);
        // Asset guides prepare the asset studio before their window exists.
        if (definition.Asset) GetCreationAssetStudio().GuidePrepare(definition);
        // The old window is closed before the new one is stored. Its Closed handler nulls
        // _creationGuide and _creationDefinition, and this order keeps that from wiping the new
        // references.
        _creationGuide?.Close();
        _creationDefinition = definition;
        _creationGuide = new CreationGuideWindow(definition, CreationJournal, CreationSnapshot, (guide, stepId) => OpenCreationTool(guide, stepId), (guide, selected) => PrepareCreationReview(guide, selected),
            key => _creationAssetStudio?.GuideSelect(key), ShowCreationGuideHub, WithCreationSnapshotBatch) { Owner = this };
        _creationGuide.Closed += (_, _) => { _creationGuide = null; _creationDefinition = null; };
        _creationGuide.Show(); _creationGuide.Activate();
    }
}
