/*
 * Drives the map's select tool: mouse press, move and release on the map image either place a
 * pending stamp, move an entity through the 166 drag helpers, draw a marquee, or select by click.
 * The selection is a list of targets stamped with the map document generation and map key.
 * WorkflowTargets re-resolves that list against the live map and returns nothing once either stamp
 * is stale. SetWorkflowTargets is the one writer of that list, and it keeps the older
 * single-object selection fields in step. Copy and cut build a buffer of positions relative to the
 * selection's corner, and WorkflowClipboardFits checks a destination against map bounds and
 * occupied cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Wires the handlers once, and the flag makes later calls return early. Preview events are
    /// used so that a handler returning true can mark the event handled before MapImage's ordinary
    /// mouse handlers see it.
    /// </summary>
    private void InitializeSelectionWorkflow()
    {
        if (_selectionWorkflowInitialized) return;
        _selectionWorkflowInitialized = true;

        MapImage.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (WorkflowSelectMouseDown(e)) { e.Handled = true; }
        };
        MapImage.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (WorkflowSelectMouseUp(e)) { e.Handled = true; }
        };
        MapImage.PreviewMouseMove += (_, e) =>
        {
            if (WorkflowSelectMouseMove(e)) { e.Handled = true; }
        };
        MapImage.MouseLeave += (_, _) => { if (_workflowStampPlacement != null) HideWorkflowGhost(); };
        // If capture is lost while a press is being tracked, the drag, marquee and entity-move
        // state are dropped so a later move is not read as continuing that drag.
        MapImage.LostMouseCapture += (_, _) =>
        {
            if (_workflowDragStart is not null)
            {
                _workflowDragStart = null;
                _workflowMarquee = false;
                _dragMoveEntity166 = null;
                HideWorkflowGhost();
            }
        };
        MapScroll.ScrollChanged += (_, _) => UpdateWorkflowSelectionOverlay();
        // Hiding the map workspace resets to plain selection, dropping any pending stamp or drag.
        MapWorkspace.IsVisibleChanged += (_, _) =>
        {
            if (!MapWorkspace.IsVisible) ActivateWorkflowSelect();
        };
        AssetGallery.MouseDoubleClick += (_, e) =>
        {
            if (AssetGallery.SelectedItem is CatalogAsset asset)
            {
                SelectCatalogAsset(asset);
                e.Handled = true;
            }
        };

        InitializeLibrarySearchChips();
        RefreshWorkflowContext();
    }

    /// <summary>
    /// True only when no other tool or mode owns the mouse and a map is loaded; each flag listed
    /// here hands map clicks to a different handler.
    /// </summary>
    private bool WorkflowSelectMode =>
        !CampaignActive && _currentMap is not null && _eventPickWindow is null && !_editMode && !_editTiles
        && !_cameraViewVisible && !_pickingTerrain && !_startTool && !_handTool && !_spacePan;

    private void CancelWorkflowStampPlacement()
    {
        _workflowStampPlacement = null;
        HideWorkflowGhost();
    }

    /// <summary>
    /// Clears drag and stamp state together and releases capture, so no half-finished gesture
    /// survives the switch; MapImage is null-checked before its capture is touched.
    /// </summary>
    private void ActivateWorkflowSelect()
    {
        _workflowDragStart = null;
        _workflowMarquee = false;
        _workflowStampPlacement = null;
        HideWorkflowGhost();
        if (MapImage is not null && MapImage.IsMouseCaptured) MapImage.ReleaseMouseCapture();
        RefreshWorkflowContext();
    }

    private void HideWorkflowGhost()
    {
        _workflowGhost.Visibility = Visibility.Collapsed;
        _workflowStampGhost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With a stamp pending, the press is swallowed and only the inspector draft is committed,
    /// because placement happens on release. If the draft cannot be committed, the event is still
    /// consumed but no drag starts. Capturing the mouse keeps move and release events arriving when
    /// the pointer leaves the image.
    /// </summary>
    private bool WorkflowSelectMouseDown(MouseButtonEventArgs e)
    {
        if (_workflowStampPlacement != null)
        {
            CommitInspectorDraft();
            return true;
        }
        if (!WorkflowSelectMode || _clipboardPastePending) return false;
        if (!CommitInspectorDraft()) return true;

        _workflowDragStart = e.GetPosition(MapImage);
        _workflowMarquee = false;
        BeginDragMove166(_workflowDragStart.Value);
        _pendingInspectPan = null;
        MapScroll.Focus();
        MapImage.CaptureMouse();
        return true;
    }

    /// <summary>
    /// With a stamp pending, the ghost snaps to grid cells of 32 pixels and spans the stamp size.
    /// For example, a pointer at (70,40) with a 2x1 stamp gives cell (2,1) and a ghost from (64,32)
    /// to (128,64).
    /// </summary>
    private bool WorkflowSelectMouseMove(MouseEventArgs e)
    {
        if (_workflowStampPlacement is { } stamp)
        {
            var p = e.GetPosition(MapImage);
            ShowWorkflowGhost(
                new Point(Math.Floor(p.X / 32) * 32, Math.Floor(p.Y / 32) * 32),
                new Point((Math.Floor(p.X / 32) + stamp.Width) * 32, (Math.Floor(p.Y / 32) + stamp.Height) * 32));
            return true;
        }
        // Returns false unless a press was recorded and the left button is still down.
        if (_workflowDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return false;
        var current = e.GetPosition(MapImage);
        // An entity drag-move, once started, takes precedence over the marquee.
        if (ContinueDragMove166(current)) { return true; }
        // Movement under the threshold on both axes still counts as a click. Once the marquee flag
        // is set it stays set until release, so moving back near the start does not turn it back
        // into a click.
        if (!_workflowMarquee && Math.Abs(current.X - start.X) < DragThreshold166(5)
            && Math.Abs(current.Y - start.Y) < DragThreshold166(5)) return true;
        _workflowMarquee = true;
        ShowWorkflowGhost(start, current);
        return true;
    }

    /// <summary>
    /// Both image points are translated onto the overlay canvas so the ghost lines up under
    /// scrolling. The rectangle is normalised to its top-left corner with a minimum size of 1, so a
    /// zero-size drag still shows. The ghost elements are added to the canvas the first time they
    /// are needed.
    /// </summary>
    private void ShowWorkflowGhost(Point start, Point end)
    {
        if (!_selectionWorkflowInitialized) return;
        if (!AssetSelectionCanvas.Children.Contains(_workflowGhost)) AssetSelectionCanvas.Children.Add(_workflowGhost);
        if (!AssetSelectionCanvas.Children.Contains(_workflowStampGhost)) AssetSelectionCanvas.Children.Add(_workflowStampGhost);
        var a = MapImage.TranslatePoint(start, AssetSelectionCanvas);
        var b = MapImage.TranslatePoint(end, AssetSelectionCanvas);
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var w = Math.Max(1, Math.Abs(a.X - b.X));
        var h = Math.Max(1, Math.Abs(a.Y - b.Y));
        Canvas.SetLeft(_workflowGhost, x);
        Canvas.SetTop(_workflowGhost, y);
        _workflowGhost.Width = w;
        _workflowGhost.Height = h;
        _workflowGhost.Visibility = Visibility.Visible;
        if (_workflowStampPlacement != null)
        {
            Canvas.SetLeft(_workflowStampGhost, x);
            Canvas.SetTop(_workflowStampGhost, y);
            _workflowStampGhost.Width = w;
            _workflowStampGhost.Height = h;
            _workflowStampGhost.Visibility = Visibility.Visible;
        }
    }

    private bool WorkflowSelectMouseUp(MouseButtonEventArgs e)
    {
        var end = e.GetPosition(MapImage);
        // The cell under the pointer is the stamp's top-left destination. Success leaves stamp
        // mode. A misfit, or one of the three listed exception types, keeps the stamp pending and
        // shows a status message. Any other exception propagates.
        if (_workflowStampPlacement is { } stamp)
        {
            var x = (int)Math.Floor(end.X / 32);
            var y = (int)Math.Floor(end.Y / 32);
            try
            {
                if (PlaceWorkflowStamp(stamp, x, y))
                {
                    _workflowStampPlacement = null;
                    HideWorkflowGhost();
                    RefreshWorkflowContext();
                }
                else
                {
                    ClipboardStatus("The stamp does not fit there. Choose another destination, or press Escape.");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                ClipboardStatus($"{ex.Message} Choose another destination, or press Escape.");
            }
            return true;
        }
        if (_workflowDragStart is not { } start) return false;
        // The marquee flag is read before the reset below clears it.
        var moving = _workflowMarquee;
        _workflowDragStart = null;
        _workflowMarquee = false;
        if (MapImage.IsMouseCaptured) MapImage.ReleaseMouseCapture();
        // A release that finished an entity move changes no selection.
        if (EndDragMove166(end))
        {
            RefreshWorkflowContext();
            return true;
        }
        HideWorkflowGhost();
        // If the inspector draft cannot be committed, the selection stays as it was, but the
        // release is still reported as handled.
        if (!CommitInspectorDraft()) return true;
        if (moving)
        {
            // With Shift held, the region is added to the existing selection.
            SelectWorkflowRegion(start, end, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }
        else
        {
            // A click selects through the older single-object path first, and the result is then
            // mirrored into the workflow list as one target or none.
            SelectClipboardObjectAt(end.X, end.Y);
            var target = CurrentSingleWorkflowTarget();
            SetWorkflowTargets(target is null ? [] : [target]);
        }
        UpdateSelectedPanel();
        UpdateSelectedOverlay();
        UpdateWorkflowSelectionOverlay();
        RefreshWorkflowContext();
        return true;
    }

    /// <summary>
    /// Builds a target from the older selection fields: a selected unit entry wins, then a ground
    /// item or tree, but only if the ground selection belongs to this map object. The tree id is
    /// bits 11 to 15 of the background cell, so a value of 0x3800 gives tree 7, and 0 means no
    /// tree.
    /// </summary>
    private WorkflowTarget? CurrentSingleWorkflowTarget()
    {
        if (_currentMap == null) return null;
        if (_selectedEntry is { } entry && TryGetAssetKindForUnit(entry, out var kind))
            return new(kind, entry.Id, entry.Offset, entry.Xpx / 32, entry.Ypx / 32);
        if (!ReferenceEquals(_selectedGroundMap, _currentMap)) return null;
        if (_selectedGroundKind == AssetKind.Item)
        {
            var offset = LiveSelectedGroundItemOffset();
            if (offset > 0) return new(AssetKind.Item, _currentMap.OI[offset], offset, _selectedGroundX, _selectedGroundY);
        }
        var treeId = _selectedGroundKind == AssetKind.Tree ? (_currentMap.GetBg(_selectedGroundX, _selectedGroundY) >> 11) & 0x1f : 0;
        return treeId == 0 ? null : new(AssetKind.Tree, treeId, 0, _selectedGroundX, _selectedGroundY);
    }

    /// <summary>
    /// Lazily yields every selectable object: spawnable unit entries with a known kind, then items
    /// from the OI pool (id at the offset, cell X and Y at offset+1 and offset+2), then trees from
    /// a full scan of every cell. Each call costs the whole map area. It yields nothing when no map
    /// is loaded.
    /// </summary>
    private IEnumerable<WorkflowTarget> AllWorkflowTargets()
    {
        if (_currentMap == null) yield break;
        foreach (var entry in _currentUnitEntries.Where(IsSpawnable))
            if (TryGetAssetKindForUnit(entry, out var kind))
                yield return new(kind, entry.Id, entry.Offset, entry.Xpx / 32, entry.Ypx / 32);
        foreach (var offset in EnumerateOiPool(_currentMap.GI, _currentMap.OI, 206))
            yield return new(AssetKind.Item, _currentMap.OI[offset], offset, _currentMap.OI[offset + 1], _currentMap.OI[offset + 2]);
        for (int y = 0; y < _currentMapHeight; y++) for (int x = 0; x < _currentMapWidth; x++)
        {
            var tree = (_currentMap.GetBg(x, y) >> 11) & 0x1f;
            if (tree != 0) yield return new(AssetKind.Tree, tree, 0, x, y);
        }
    }

    /// <summary>
    /// Converts the corners into an inclusive cell range in either drag direction. For example,
    /// dragging from (100,10) to (40,70) covers columns 1 to 3 and rows 0 to 2. Duplicates from
    /// additive selection are removed by Distinct in SetWorkflowTargets.
    /// </summary>
    private void SelectWorkflowRegion(Point first, Point last, bool additive = false)
    {
        var minX = (int)Math.Floor(Math.Min(first.X, last.X) / 32);
        var minY = (int)Math.Floor(Math.Min(first.Y, last.Y) / 32);
        var maxX = (int)Math.Floor(Math.Max(first.X, last.X) / 32);
        var maxY = (int)Math.Floor(Math.Max(first.Y, last.Y) / 32);
        var targets = AllWorkflowTargets().Where(t => t.X >= minX && t.X <= maxX && t.Y >= minY && t.Y <= maxY).ToList();
        if (additive) targets.AddRange(WorkflowTargets());
        _selectedEntry = null;
        _selectedGroundMap = null;
        _selectedGroundKind = null;
        SetWorkflowTargets(targets);
        UpdateSelectedPanel();
        UpdateSelectedOverlay();
    }

    /// <summary>
    /// Returns nothing if the document generation or map key changed since the selection was set.
    /// Identity ignores position except for trees, whose offset is always 0, so a moved unit or
    /// item stays selected and comes back with its new cell. When IdleScan is set, a separate
    /// lookup is used instead.
    /// </summary>
    private List<WorkflowTarget> WorkflowTargets()
    {
        if (_workflowSelectionGeneration != _mapDocumentGeneration || _workflowSelectionKey != _currentMapKey)
            return [];
        if (MapFix166.IdleScan) return WorkflowTargetsDirect166();
        var identities = _workflowSelection.Select(t =>
            (t.Kind, t.Id, t.Offset, X: t.Kind == AssetKind.Tree ? t.X : -1, Y: t.Kind == AssetKind.Tree ? t.Y : -1))
            .ToHashSet();
        return AllWorkflowTargets().Where(t => identities.Contains((
            t.Kind, t.Id, t.Offset, X: t.Kind == AssetKind.Tree ? t.X : -1, Y: t.Kind == AssetKind.Tree ? t.Y : -1))).ToList();
    }

    /// <summary>
    /// Besides emptying the list, detaches it from the current generation and map key.
    /// </summary>
    private void ClearWorkflowSelection()
    {
        _workflowSelection.Clear();
        _workflowSelectionGeneration = -1;
        _workflowSelectionKey = null;
    }

    /// <summary>
    /// Snapshots the targets, or the single older-path target, together with the generation and
    /// key. The returned action reapplies the snapshot only if the same document generation and map
    /// are still current, and otherwise it does nothing.
    /// </summary>
    private Action? CaptureWorkflowSelectionRestore()
    {
        var targets = WorkflowTargets();
        if (targets.Count == 0)
        {
            var current = CurrentSingleWorkflowTarget();
            if (current != null) targets.Add(current);
        }
        var generation = _mapDocumentGeneration;
        var key = _currentMapKey;
        return () =>
        {
            if (generation == _mapDocumentGeneration && key == _currentMapKey)
                SetWorkflowTargets(targets);
        };
    }

    /// <summary>
    /// Trees are matched by cell and other kinds by offset. Nothing happens unless the stored
    /// selection belongs to the current document.
    /// </summary>
    private void ForgetRemovedWorkflowTarget(AssetKind kind, int offset, int x = -1, int y = -1)
    {
        if (_workflowSelectionGeneration != _mapDocumentGeneration || _workflowSelectionKey != _currentMapKey) return;
        if (_workflowSelection.RemoveAll(t => t.Kind == kind
            && (kind == AssetKind.Tree ? t.X == x && t.Y == y : t.Offset == offset)) > 0)
            RebindWorkflowSelectionAfterHistory();
    }

    /// <summary>
    /// Besides the identity matches, keeps any unit, critter or building whose offset was selected,
    /// even if its id changed. If the selection is stale, this applies an empty list.
    /// </summary>
    private void RebindWorkflowSelectionAfterHistory()
    {
        var targets = WorkflowTargets();
        if (_workflowSelectionGeneration == _mapDocumentGeneration && _workflowSelectionKey == _currentMapKey)
        {
            var entityOffsets = _workflowSelection
                .Where(t => t.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building)
                .Select(t => t.Offset).ToHashSet();
            targets = AllWorkflowTargets().Where(t =>
                targets.Contains(t)
                || (t.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building && entityOffsets.Contains(t.Offset)))
                .ToList();
        }
        SetWorkflowTargets(targets);
        UpdateSelectedOverlay();
        UpdateSelectedPanel();
    }

    /// <summary>
    /// Duplicates are removed before storing. Stamping the generation and key here is what makes
    /// the list readable by WorkflowTargets. Exactly one entity is mirrored into _selectedEntry by
    /// offset, and exactly one item or tree into the ground fields, so single-object panels keep
    /// working.
    /// </summary>
    private void SetWorkflowTargets(IEnumerable<WorkflowTarget> targets)
    {
        _workflowSelection.Clear();
        _workflowSelection.AddRange(targets.Distinct());
        _selectedGroundMap = null;
        _selectedGroundKind = null;
        _workflowSelectionGeneration = _mapDocumentGeneration;
        _workflowSelectionKey = _currentMapKey;

        _selectedEntry = null;
        if (_workflowSelection.Count == 1 && _workflowSelection[0] is { Kind: AssetKind.Unit or AssetKind.Critter or AssetKind.Building } unit)
            _selectedEntry = _currentUnitEntries.FirstOrDefault(u => u.Offset == unit.Offset);

        // Keep the existing ground adapter coherent for one selected item or tree.
        if (_workflowSelection.Count == 1 && _workflowSelection[0] is
            { Kind: AssetKind.Item or AssetKind.Tree } ground)
        {
            SetGroundSelectionIdentity(ground.X, ground.Y);
            _selectedGroundKind = ground.Kind;
            _selectedGroundOffset = ground.Offset;
            _selectedGroundId = ground.Id;
        }
        _assetSelectionActive = false;
        // In the compact interface, a non-empty selection opens the dock.
        if (_workflowSelection.Count > 0 && _compactInterface) SetWorkflowDock(true);
        UpdateWorkflowSelectionOverlay();
        RefreshWorkflowContext();
    }

    /// <summary>
    /// For example, two units and one tree read "3 selected · 2 units · 1 tree"; the kind name gets
    /// an s only when its count exceeds one.
    /// </summary>
    private string WorkflowSelectionSummary
    {
        get
        {
            var targets = WorkflowTargets();
            if (targets.Count == 0 && CurrentSingleWorkflowTarget() is { } current) targets.Add(current);
            return targets.Count == 0
                ? "Select · Click an object or drag around a group. Space-drag pans."
                : $"{targets.Count} selected · " + string.Join(" · ", targets.GroupBy(t => t.Kind).Select(g => $"{g.Count()} {g.Key.ToString().ToLowerInvariant()}{(g.Count() > 1 ? "s" : "")}"));
        }
    }

    /// <summary>
    /// The first matching state in this order wins: stamp, paste, placement, terrain, then the
    /// selection summary. If there is no context TextBlock, nothing happens.
    /// </summary>
    private void RefreshWorkflowContext()
    {
        if (FindName("SelectionContextText") is not TextBlock context) return;
        context.Text = _workflowStampPlacement != null
            ? $"Place stamp · {_workflowStampPlacement.Name} · Click a destination. Escape cancels."
            : _clipboardPastePending
            ? "Paste · Click a destination on the map. Escape cancels."
            : _editMode && !_assetSelectionToolEnabled
            ? $"{_catalog.FirstOrDefault(a => a.Key == _activePlacementAsset)?.Name ?? "Place"} · Click to place. Escape returns to Select."
            : _editTiles
            ? "Terrain · Select an area or paint a material. Space/middle-drag pans."
            : WorkflowSelectionSummary;
    }

    /// <summary>
    /// Only selections of more than one target get per-tile highlights, packed as Y&lt;&lt;16|X, so
    /// X=3 and Y=2 gives 131075. Nothing is done while the asset-selection tool is enabled.
    /// </summary>
    private void UpdateWorkflowSelectionOverlay()
    {
        if (!_selectionWorkflowInitialized || _assetSelectionToolEnabled) return;
        var targets = WorkflowTargets();
        _selectedAssetTiles.Clear();
        if (targets.Count > 1)
            foreach (var t in targets)
                _selectedAssetTiles.Add(t.Y << 16 | t.X);
        UpdateAssetSelectionVisuals();
    }

    /// <summary>
    /// Buffer positions are relative to the selection's top-left cell. Targets at (5,7) and (8,9)
    /// become (0,0) and (3,2), with a copy size of 4 by 3. Entities carry their unit payload, items
    /// carry 8 OI values from their offset, and trees carry nothing. Single throws unless exactly
    /// one entry has the offset.
    /// </summary>
    private bool CopyWorkflowSelection(bool cut)
    {
        if (!CommitInspectorDraft()) return false;
        var targets = WorkflowTargets();
        if (targets.Count == 0) return false;
        var minX = targets.Min(t => t.X);
        var minY = targets.Min(t => t.Y);
        var buffer = new List<AssetSelectionItem>();
        foreach (var target in targets)
            if (target.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building)
            {
                var entry = _currentUnitEntries.Single(u => u.Offset == target.Offset);
                buffer.Add(new AssetSelectionItem(target.Kind, entry.Id, entry.Tribe,
                    target.X - minX, target.Y - minY, CopyUnitPayload(entry), entry.AssetId)
                { ExplicitOriginal = IsExplicitOriginal(entry.Offset) });
            }
            else
                buffer.Add(new AssetSelectionItem(target.Kind, target.Id, -1,
                    target.X - minX, target.Y - minY,
                    target.Kind == AssetKind.Item ? _currentMap!.OI.AsSpan(target.Offset, 8).ToArray() : null));

        // Copy must never mutate the document or history. Only cut is an
        // edit, and it is validated before the copied buffer is committed.
        if (cut && !EditClipboardObject(() => RemoveWorkflowTargets(targets)))
        {
            // A refusal reason is shown only when EditCheck is on and a reason was recorded.
            if (MapFix166.EditCheck && _pasteRefusal is not null)
                ClipboardStatus(T166("Cannot cut:") + " " + T166(_pasteRefusal));
            return false;
        }

        // The clipboard is replaced only after a cut has succeeded. Filters and the single-object
        // copy are reset so a paste uses this multi-object buffer.
        _assetCopyBuffer.Clear();
        _assetCopyBuffer.AddRange(buffer);
        _assetCopyWidth = targets.Max(t => t.X) - minX + 1;
        _assetCopyHeight = targets.Max(t => t.Y) - minY + 1;
        _assetCopyFilter = AssetSelectionFilter.All;
        _assetCopyClearFilters = [];
        _singleObjectCopy = null;
        // After a cut, the selection points at removed objects, so it is cleared.
        if (cut) { ClearWorkflowSelection(); _selectedGroundMap = null; UpdateWorkflowSelectionOverlay(); }
        ClipboardStatus(cut ? $"Cut {buffer.Count} objects. Paste, then click a destination." : $"Copied {buffer.Count} objects. Paste, then click a destination.");
        RefreshWorkflowContext();
        return true;
    }

    /// <summary>
    /// Removes targets in order and stops at the first failure; removals already made in this loop
    /// are not undone here.
    /// </summary>
    private bool RemoveWorkflowTargets(IReadOnlyList<WorkflowTarget> targets)
    {
        foreach (var target in targets)
        {
            var removed = target.Kind switch
            {
                AssetKind.Item => TryRemoveItemAtTileSlot(target.X, target.Y, target.Offset),
                AssetKind.Tree => TryRemoveTreeAtTile(target.X, target.Y),
                _ => TryReturnObNodeToFreePool(_currentMap!.OB, target.Offset),
            };
            if (!removed) return false;
        }
        return true;
    }

    /// <summary>
    /// Each item's destination cell must lie inside the map. Item and tree destinations must also
    /// be free of items and trees, while entities get only the bounds check. An empty buffer always
    /// fits.
    /// </summary>
    private bool WorkflowClipboardFits(int x, int y)
    {
        if (_currentMap == null) return false;
        foreach (var item in _assetCopyBuffer)
        {
            var tx = x + item.RelX;
            var ty = y + item.RelY;
            // A stamp that would overrun the map is denied before painting.
            if (tx < 0 || ty < 0 || tx >= _currentMapWidth || ty >= _currentMapHeight) return false;
            if (item.Kind == AssetKind.Item && TileHasItemInOi(_currentMap.OI, tx, ty, _currentMapWidth, _currentMapHeight)
                || item.Kind == AssetKind.Tree && ((_currentMap.GetBg(tx, ty) >> 11) & 0x1f) != 0) return false;
        }
        return true;
    }
}
