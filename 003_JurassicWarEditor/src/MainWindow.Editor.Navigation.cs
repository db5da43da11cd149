/*
 * Drives map navigation in the editor window: focusing a unit, zooming, centring, fit-to-window,
 * panning, undo and redo, and rebuilding map archives from per-map section overrides before
 * saving. Zoom changes go through SetZoom, which keeps the scale transform, the slider and the
 * overlays in step; fit and focus defer their scrolling through the dispatcher until layout has
 * caught up. The _suppressAutoCenter flag and the _pendingFitToken counter are shared between
 * these paths so that a deliberate focus is not undone by a later centre or auto-fit. Save helpers
 * turn override dictionaries keyed "label|mapNumber" into replaced archive entries, reading the
 * archive from memory or from the opened zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private void FocusOnUnitEntry(UnitEntry u)
    {
        // A pending Inspector edit must be applied first; if it is rejected the focus change is
        // abandoned so the draft is not lost.
        if (!CommitInspectorDraft())
            return;
        // Looks the unit up again by offset and id, because the caller may hold an instance from
        // an earlier entry list; the live instance is what selection and overlays compare against.
        u = _currentUnitEntries.FirstOrDefault(e => e.Offset == u.Offset && e.Id == u.Id) ?? u;
        // Units that no longer exist in the current list are ignored instead of being selected.
        if (!_currentUnitEntries.Any(e => ReferenceEquals(e, u)))
            return;
        _selectedEntry = u;
        SetWorkflowTargets(CurrentSingleWorkflowTarget() is { } p ? new[] { p } : Array.Empty<WorkflowTarget>());
        UpdateSelectedPanel();
        UpdateSelectedOverlay();

        // Held true while the view is being moved so that a CenterMap or auto-fit triggered by the
        // zoom change does not override the unit focus.
        _suppressAutoCenter = true;
        if (MapFix166.FocusGroup && MapScroll is not null)
        {
            // Frame every footprint cell of the selected unit.
            var centerping = u.Xpx / 32;
            // Pixel positions become tile coordinates by integer division by 32, so Xpx 100 gives
            // tile 3.
            var centerpong = u.Ypx / 32;
            var cells = MapStartLocations.Footprint(u.Id, new MapPoint(centerping, centerpong)).ToArray();
            // Cleared before framing so that any centring done while framing is not blocked.
            _suppressAutoCenter = false;  // the framed view is deliberate
            FrameTiles166(centerping, centerpong,
                cells.Max(c => c.X), cells.Max(c => c.Y), false);
            return;
        }
        // Zooms in to at least 1.5 so the unit is readable, without centring, because the scroll
        // is set explicitly below.
        if (_zoom < 1.5)
            SetZoom(1.5, center: false, fromSlider: false);
        if (MapScroll is null)
        {
            _suppressAutoCenter = false;
            return;
        }
        // Deferred to ApplicationIdle so the scroll viewer has laid out at the new zoom before
        // offsets are computed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
        {
            try
            {
                if (MapScroll is null) return;
                if (MapImage?.Source is not BitmapSource) return;
                MapScroll.UpdateLayout();
                // Centre of the unit's 32-pixel tile in zoomed pixels: Xpx 64 at zoom 2 gives (64
                // + 16) * 2 = 160.
                var cx = (u.Xpx + 16) * _zoom;
                var cy = (u.Ypx + 16) * _zoom;
                // Offsets are clamped at 0; with a 400-pixel viewport, 160 - 200 is negative, so
                // the view stays at the left edge.
                var ox = Math.Max(0, cx - MapScroll.ViewportWidth / 2d);
                var oy = Math.Max(0, cy - MapScroll.ViewportHeight / 2d);
                MapScroll.ScrollToHorizontalOffset(ox);
                MapScroll.ScrollToVerticalOffset(oy);
            }
            finally
            {
                // Released in finally so a failure while scrolling cannot leave auto-centring
                // switched off for good.
                _suppressAutoCenter = false;
            }
        });
    }

    /// <summary>
    /// Set zoom. When <paramref name="fromSlider"/> it is false, pushes the new value to the
    /// slider UI — but programmatic writes to a bound <see cref="System.Windows.Controls.Primitives.RangeBase.Value"/>
    /// must not run while the same change would try to re-enter the binding; use
    /// <see cref="_suppressZoomSliderChange"/>.
    /// </summary>
    private void SetZoom(double z, bool center, bool fromSlider)
    {
        // Zoom is kept within 0.05 to 16; a request of 20 becomes 16.
        var clamped = Math.Max(0.05, Math.Min(16.0, z));
        // Also counts as changed when the scale transform disagrees with _zoom, so a transform
        // that fell out of step is re-rendered even when _zoom holds the same value.
        var changed = _zoom != clamped
            || (MapScale != null && (MapScale.ScaleX != clamped || MapScale.ScaleY != clamped));
        _zoom = clamped;
        if (MapScale != null)
        {
            MapScale.ScaleX = _zoom;
            MapScale.ScaleY = _zoom;
            if (changed)
                QueueViewportRender();
        }
        // Keep the slider DataContext/binding in sync for zoom set from code (Fit, wheel, etc.).
        if (!fromSlider && ZoomSlider is not null)
        {
            try
            {
                // While this flag is set, ZoomSlider_ValueChanged returns early, so a code-driven
                // zoom does not switch off fit mode or zoom again around the view centre.
                _suppressZoomSliderChange = true;
                ZoomSlider.Value = _zoom;
            }
            finally
            {
                _suppressZoomSliderChange = false;
            }
        }
        // The toolbar's readout beside the slider shows the zoom the map is drawn at.
        if (ZoomPercent is not null)
            ZoomPercent.Text = $"{_zoom * 100:0}%";
        if (center)
            CenterMap();
        // Layout is forced before the overlays are repositioned so they use the new scroll
        // extents.
        MapScroll?.UpdateLayout();
        UpdateSelectedOverlay();
        UpdateTileSelectionVisuals();
        UpdateAssetSelectionVisuals();
        UpdateCameraOverlay();
        // The hover rectangle's position is stale after a zoom, so it is hidden until the next
        // mouse move places it again.
        if (HoverTileRect != null)
            HoverTileRect.Visibility = Visibility.Collapsed;
    }

    private void CenterMap()
    {
        // Skipped while a unit focus or framing owns the scroll position.
        if (_suppressAutoCenter)
            return;
        if (MapImage?.Source is not BitmapSource || MapScroll == null)
            return;
        // Map size in screen pixels is tiles times 32 times zoom: 40 tiles at zoom 0.5 is 640
        // pixels, and with a 400-pixel viewport the offset is (640 - 400) / 2 = 120; smaller maps
        // clamp to 0.
        var mapW = _currentMapWidth * 32 * _zoom;
        var mapH = _currentMapHeight * 32 * _zoom;
        MapScroll.ScrollToHorizontalOffset(Math.Max(0, (mapW - MapScroll.ViewportWidth) / 2));
        MapScroll.ScrollToVerticalOffset(Math.Max(0, (mapH - MapScroll.ViewportHeight) / 2));
    }

    private void UpdateAutoZoomToFit(int mapPixelWidth, int mapPixelHeight)
    {
        if (!_fitToWindow || MapScroll == null)
            return;
        // Each call takes a new token; queued retries from earlier calls see a different value and
        // stop, so only the latest fit request runs.
        var token = ++_pendingFitToken;
        void TryApplyAutoFit()
        {
            if (token != _pendingFitToken)
                return;
            if (_suppressAutoCenter)
                return;
            if (MapScroll is null)
                return;
            var stabilized = false;
            // Up to five passes, because a new zoom can change the viewport size (for example when
            // scroll bars appear or vanish), which changes the fit again.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (MapScroll.ViewportWidth <= 0 || MapScroll.ViewportHeight <= 0)
                    break;
                var availableWidth = MapScroll.ViewportWidth - FitPaddingPx;
                var availableHeight = MapScroll.ViewportHeight - FitPaddingPx;
                if (availableWidth <= 0 || availableHeight <= 0)
                    break;
                // The smaller of the two ratios keeps the whole map visible: a 2048-pixel-wide map
                // with 1024 pixels of usable width gives 0.5.
                var fit = Math.Min(availableWidth / mapPixelWidth, availableHeight / mapPixelHeight);
                var clamped = Math.Max(0.05, Math.Min(16.0, fit));
                // Relative difference from the current zoom; under 1% counts as settled, which
                // stops the loop from chasing tiny layout changes.
                if (Math.Abs(_zoom - clamped) / Math.Max(0.001, _zoom) > 0.01)
                {
                    SetZoom(clamped, center: false, fromSlider: false);
                    MapScroll.UpdateLayout();
                    continue;
                }
                stabilized = true;
                break;
            }
            CenterMap();
            if (!stabilized)
            {
                // If five passes were not enough, or the viewport had no size yet, another attempt
                // is queued for ContextIdle while the token is still current.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
                {
                    if (token != _pendingFitToken)
                        return;
                    TryApplyAutoFit();
                });
            }
        }
        TryApplyAutoFit();
        // A focus in progress keeps control of the view, so no further fit attempts are queued.
        if (_suppressAutoCenter)
            return;
        // A viewport with no size means the window has not been laid out yet; attempts are queued
        // both at Render and at ApplicationIdle to catch the first real size.
        if (MapScroll.ViewportWidth <= 0 || MapScroll.ViewportHeight <= 0)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(TryApplyAutoFit));
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(TryApplyAutoFit));
            return;
        }
        // Otherwise one more attempt runs at Background priority, after pending layout work.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            if (token != _pendingFitToken)
                return;
            TryApplyAutoFit();
        });
    }

    private void BiDebugToggle_Changed(object sender, RoutedEventArgs e)
    {
        _showBiDebug = BiDebugToggle?.IsChecked == true;
        // These flags only affect the tile overlay, so the base map is not redrawn.
        RenderTileOverlayOnly();
    }
    private void MoDebugToggle_Changed(object sender, RoutedEventArgs e)
    {
        _showMoDebug = MoDebugToggle?.IsChecked == true;
        RenderTileOverlayOnly();
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // NaN or non-positive values can appear while the slider is being initialised and would
        // produce an invalid zoom.
        if (double.IsNaN(e.NewValue) || e.NewValue <= 0)
            return;
        if (_suppressZoomSliderChange)
            return;
        // A zoom chosen by hand leaves fit mode, so later resizes stop re-fitting the map.
        _fitToWindow = false;
        ZoomMapAt(e.NewValue, ViewCenter);
    }

    private void FitButton_Click(object sender, RoutedEventArgs e)
    {
        _fitToWindow = true;
        // Fitting needs a rendered map; the size in pixels is tiles times 32.
        if (MapImage?.Source is BitmapSource)
            UpdateAutoZoomToFit(_currentMapWidth * 32, _currentMapHeight * 32);
    }

    private void MapScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // An inspect-mode pan, if active, takes the move before the normal map pan.
        if (ContinueInspectPan(e.GetPosition(MapScroll), e.LeftButton == MouseButtonState.Pressed, true))
        {
            e.Handled = true;
            return;
        }
        if (_panButton == null)
            return;
        // _panButton records which button started the pan, so only that button's state keeps it
        // going.
        var held = _panButton == MouseButton.Middle ?
            e.MiddleButton == MouseButtonState.Pressed :
            e.LeftButton == MouseButtonState.Pressed;
        if (held)
            PanMapTo(e.GetPosition(MapScroll));
        else
            EndMapPan(true);
        e.Handled = true;
    }

    private void SaveOverride_Click(object sender, RoutedEventArgs e) => SaveCustomMapAsync(false);
    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveCustomMapAsync(true);

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Any brush stroke in progress is finished first so it lands in history before the undo
        // runs.
        CompleteBrushGestures();
        try
        {
            var mapKey = GetActiveMapKey();
            if (string.IsNullOrEmpty(mapKey))
                return;
            // Read before committing, because committing clears the draft and the status message
            // below needs to know whether one existed.
            var pendingInspectorDraft = HasPendingInspectorDraft;
            if (!CommitInspectorDraft())
                return;
            if (!_undoRedoByMapKey.TryGetValue(mapKey, out var state) || state.Undo.Count == 0)
                return;
            // The present state is captured before the target is applied so it can be pushed onto
            // Redo.
            var current = CaptureSnapshot(mapKey);
            var target = state.Undo[^1];
            // The old size is kept so the map selection can be cleared when the restored snapshot
            // has different dimensions.
            var oldW = _currentMap?.Width ?? 0;
            var oldH = _currentMap?.Height ?? 0;
            ApplySnapshot(target);
            state.Undo.RemoveAt(state.Undo.Count - 1);
            state.Redo.Add(current);
            // Redo is capped at MaxUndoEdits by dropping its oldest entry.
            if (state.Redo.Count > MaxUndoEdits)
                state.Redo.RemoveAt(0);
            TrimUndoMemory();
            // The selected entry refers to the replaced state, so it is cleared before the map is
            // rebuilt.
            _selectedEntry = null;
            RenderMap();
            ClearMapSelectionIfSizeChanged(oldW, oldH);
            RebindWorkflowSelectionAfterHistory();
            FocusHistoryChange166(current, target);
            UpdateUndoRedoUi();
            // Index 0 is skipped; only an explicit tileset choice is re-synchronised with the
            // restored map.
            if (TilesetSelect?.SelectedIndex > 0)
                SyncTilesetSelection();
            if (pendingInspectorDraft)
                StudioStatus.Text = "Undo reverted the Inspector changes that were not applied yet. Redo restores them.";
        }
        catch (Exception ex) { StudioStatus.Text = "Cannot undo: " + ex.Message; }
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        CompleteBrushGestures();
        try
        {
            var mapKey = GetActiveMapKey();
            if (string.IsNullOrEmpty(mapKey))
                return;
            // A pending Inspector draft is applied instead of redoing, and the method returns
            // whether or not the apply succeeded.
            if (HasPendingInspectorDraft)
            {
                if (CommitInspectorDraft())
                    StudioStatus.Text = "Applied the pending Inspector changes. They replace the Redo history.";
                return;
            }
            if (!_undoRedoByMapKey.TryGetValue(mapKey, out var state) || state.Redo.Count == 0)
                return;
            // Mirror of Undo_Click: the current state goes onto Undo, capped at MaxUndoEdits, and
            // the top Redo snapshot is applied.
            var current = CaptureSnapshot(mapKey);
            var target = state.Redo[^1];
            var oldW = _currentMap?.Width ?? 0;
            var oldH = _currentMap?.Height ?? 0;
            ApplySnapshot(target);
            state.Redo.RemoveAt(state.Redo.Count - 1);
            state.Undo.Add(current);
            if (state.Undo.Count > MaxUndoEdits)
                state.Undo.RemoveAt(0);
            TrimUndoMemory();
            _selectedEntry = null;
            RenderMap();
            ClearMapSelectionIfSizeChanged(oldW, oldH);
            RebindWorkflowSelectionAfterHistory();
            FocusHistoryChange166(current, target);
            UpdateUndoRedoUi();
            if (TilesetSelect?.SelectedIndex > 0)
                SyncTilesetSelection();
        }
        catch (Exception ex) { StudioStatus.Text = "Cannot redo: " + ex.Message; }
    }

    private string? GetCurrentMapsTrcFileName()
    {
        // Maps the current source label to its archive file name, ignoring case; any other label
        // has no archive and gives null.
        if (string.Equals(_mapSourceLabel, "Campaign", StringComparison.OrdinalIgnoreCase))
            return "_PWAR08.TRC";
        if (string.Equals(_mapSourceLabel, "Demo", StringComparison.OrdinalIgnoreCase))
            return "_PWAR10.TRC";
        if (string.Equals(_mapSourceLabel, "Multiplayer", StringComparison.OrdinalIgnoreCase))
            return "_PWAR13.TRC";
        return null;
    }

    private void ApplyGiBytesDirect(string sourceLabel, int mapNum, int giIndex, byte[] updatedGi)
    {
        // Override dictionaries are keyed "label|mapNumber", matching the parsing in
        // BuildUpdatedTrcWithMapOverrides.
        var key = $"{sourceLabel}|{mapNum}";
        if (updatedGi.Length != CustomMapFile.SectionSizes[1])
            throw new InvalidDataException("GI must be 7072 bytes.");
        // The snapshot is recorded before the override changes, so undo returns to the previous
        // section bytes.
        RecordUndoSnapshot(key);
        // Stored as a copy so later changes to the caller's array do not alter the override.
        _giOverrides[key] = (byte[])updatedGi.Clone();
        RenderMap();
        UpdateDocumentStatus();
    }

    private byte[]? BuildUpdatedTrcWithMapOverrides(TrcArchive trc, string labelForTrc)
    {
        // Returns null when no override dictionary has entries, which lets the caller fall back to
        // other save paths.
        var hasOb = _obOverrides != null && _obOverrides.Count > 0;
        var hasBi = _biOverrides != null && _biOverrides.Count > 0;
        var hasGi = _giOverrides != null && _giOverrides.Count > 0;
        var hasOm = _omOverrides != null && _omOverrides.Count > 0;
        var hasMo = _moOverrides != null && _moOverrides.Count > 0;
        var hasBg = _bgOverrides != null && _bgOverrides.Count > 0;
        var hasOi = _oiOverrides != null && _oiOverrides.Count > 0;
        if (!hasOb && !hasBi && !hasGi && !hasOm && !hasMo && !hasBg && !hasOi)
            return null;
        var mapGroups = MapIndexFinder.FindMaps(trc);
        // Map numbers are 1-based; a map's first entry comes from MapIndexFinder when it found
        // that group, otherwise it is assumed to be nine entries per map, so map 3 starts at entry
        // 18.
        int GetBaseIndex(int mapNum)
        {
            var groupIndex = mapNum - 1;
            if (groupIndex < 0)
                return -1;
            if (mapGroups is not null && groupIndex < mapGroups.Count)
                return mapGroups[groupIndex].StartIndex;
            return groupIndex * 9;
        }
        // An override may change an entry's size only for maps listed in _resizedMapKeys;
        // otherwise a size mismatch skips that override.
        bool AllowResizeForMap(int mapNum)
        {
            var resizedKey = $"{labelForTrc}|{mapNum}";
            return _resizedMapKeys.Contains(resizedKey);
        }
        // Keys are "entryName#index" so entries sharing a name stay apart; each section type uses
        // its own offset from the map's first entry (GI 1, OB 2, OI 3, OM 4, BI 5, BG 7, MO 8).
        var staged = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (hasGi)
        {
            foreach (var kv in _giOverrides)
            {
                var parts = kv.Key.Split('|');
                // Only keys for this archive's label with a numeric map number are used; keys from
                // other sources are skipped.
                if (parts.Length != 2 || !string.Equals(parts[0], labelForTrc, StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out var mapNum))
                    continue;
                var content = kv.Value; 
                if (content is null)
                    continue;
                var mapBaseIndex = GetBaseIndex(mapNum);
                if (mapBaseIndex < 0)
                    continue;
                // For map 3 with no found groups, the GI section is entry 18 + 1 = 19.
                var entryIndex = mapBaseIndex + 1;
                if (entryIndex >= trc.Entries.Count)
                    continue;
                var entry = trc.Entries[entryIndex];
                if (entry.UnpackedSize != content.Length && !AllowResizeForMap(mapNum))
                    continue;
                staged[$"{entry.Name}#{entryIndex}"] = content;
            }
        }
        if (hasOb)
        {
            foreach (var kv in _obOverrides)
            {
                var parts = kv.Key.Split('|');
                if (parts.Length != 2 || !string.Equals(parts[0], labelForTrc, StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out var mapNum))
                    continue;
                var content = kv.Value;
                if (content is null)
                    continue;
                var mapBaseIndex = GetBaseIndex(mapNum);
                if (mapBaseIndex < 0)
                    continue;
                var entryIndex = mapBaseIndex + 2;
                if (entryIndex >= trc.Entries.Count)
                    continue;
                var entry = trc.Entries[entryIndex];
                if (entry.UnpackedSize != content.Length && !AllowResizeForMap(mapNum))
                    continue;
                staged[$"{entry.Name}#{entryIndex}"] = content;
            }
        }
        if (hasBi)
        {
            foreach (var kv in _biOverrides)
            {
                var parts = kv.Key.Split('|');
                if (parts.Length != 2 || !string.Equals(parts[0], labelForTrc, StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out var mapNum))
                    continue;
                var content = kv.Value;
                if (content is null)
                    continue;
                var mapBaseIndex = GetBaseIndex(mapNum);
                if (mapBaseIndex < 0)
                    continue;
                var entryIndex = mapBaseIndex + 5;
                if (entryIndex >= trc.Entries.Count)
                    continue;
                var entry = trc.Entries[entryIndex];
                if (entry.UnpackedSize != content.Length && !AllowResizeForMap(mapNum))
                    continue;
                staged[$"{entry.Name}#{entryIndex}"] = content;
            }
        }
        if (hasOm)
        {
            foreach (var kv in _omOverrides)
            {
                var parts = kv.Key.Split('|');
                if (parts.Length != 2 || !string.Equals(parts[0], labelForTrc, StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out var mapNum))
                    continue;
                var content = kv.Value;
                if (content is null)
                    continue;
                var mapBaseIndex = GetBaseIndex(mapNum);
                if (mapBaseIndex < 0)
                    continue;
                var entryIndex = mapBaseIndex + 4;
                if (entryIndex >= trc.Entries.Count)
                    continue;
                var entry = trc.Entries[entryIndex];
                if (entry.UnpackedSize != content.Length && !AllowResizeForMap(mapNum))
                    continue;
                staged[$"{entry.Name}#{entryIndex}"] = content;
            }
        }
        if (hasBg)
        {
            foreach (var kv in _bgOverrides)
            {
                var parts = kv.Key.Split('|');
                if (parts.Length != 2 || !string.Equals(parts[0], labelForTrc, StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out var mapNum))
                    continue;
                var content = kv.Value;
                if (content is null)
                    continue;
                var mapBaseIndex = GetBaseIndex(mapNum);
                if (mapBaseIndex < 0)
                    continue;
                var entryIndex = mapBaseIndex + 7;
                if (entryIndex >= trc.Entries.Count)
                    continue;
                var entry = trc.Entries[entryIndex];
                if (entry.UnpackedSize != content.Length && !AllowResizeForMap(mapNum))
                    continue;
                staged[$"{entry.Name}#{entryIndex}"] = content;
            }
        }
        if (hasMo)
        {
            foreach (var kv in _moOverrides)
            {
                var parts = kv.Key.Split('|');
                if (parts.Length != 2 || !string.Equals(parts[0], labelForTrc, StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out var mapNumMo))
                    continue;
                var contentMo = kv.Value;
                if (contentMo is null)
                    continue;
                var mapBaseIndexMo = GetBaseIndex(mapNumMo);
                if (mapBaseIndexMo < 0)
                    continue;
                var entryIndexMo = mapBaseIndexMo + 8;
                if (entryIndexMo >= trc.Entries.Count)
                    continue;
                var entryMo = trc.Entries[entryIndexMo];
                if (entryMo.UnpackedSize != contentMo.Length && !AllowResizeForMap(mapNumMo))
                    continue;
                staged[$"{entryMo.Name}#{entryIndexMo}"] = contentMo;
            }
        }
        if (hasOi)
        {
            foreach (var kv in _oiOverrides)
            {
                var parts = kv.Key.Split('|');
                if (parts.Length != 2 || !string.Equals(parts[0], labelForTrc, StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out var mapNumOi))
                    continue;
                var contentOi = kv.Value;
                if (contentOi is null)
                    continue;
                var mapBaseIndexOi = GetBaseIndex(mapNumOi);
                if (mapBaseIndexOi < 0)
                    continue;
                var entryIndexOi = mapBaseIndexOi + 3;
                if (entryIndexOi >= trc.Entries.Count)
                    continue;
                var entryOi = trc.Entries[entryIndexOi];
                if (entryOi.UnpackedSize != contentOi.Length && !AllowResizeForMap(mapNumOi))
                    continue;
                staged[$"{entryOi.Name}#{entryIndexOi}"] = contentOi;
            }
        }
        // Every override may have been skipped by the checks above, in which case there is nothing
        // to write.
        if (staged.Count == 0)
            return null;
        return TrcArchiveWriter.ReplaceEntries(trc, staged);
    }

    private byte[]? BuildUpdatedMapsTrcWithObOverrides(string trcFileName)
    {
        // Uses the archive already loaded for this file when there is one.
        var trc = trcFileName switch
        {
            "_PWAR08.TRC" => _mapsArc08,
            "_PWAR10.TRC" => _mapsArc10,
            "_PWAR13.TRC" => _mapsArc13,
            _ => null
        };
        if (trc is null)
        {
            if (string.IsNullOrEmpty(_openedZipPath))
                return null;
            // Otherwise reads the archive from the opened zip, matching the file name without
            // regard to case.
            using var zip = ZipFile.OpenRead(_openedZipPath);
            var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals(trcFileName, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return null;
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var bytes = ms.ToArray();
            // Fewer than 32 bytes is treated as no usable archive.
            if (bytes.Length < 32)
                return null;
            trc = new TrcArchive(bytes);
        }
        // The label is derived from the file name, so overrides are matched to the archive being
        // written rather than to whatever source is currently shown.
        var labelForTrc = trcFileName switch
        {
            "_PWAR08.TRC" => "Campaign",
            "_PWAR10.TRC" => "Demo",
            "_PWAR13.TRC" => "Multiplayer",
            _ => _mapSourceLabel
        } ?? _mapSourceLabel ?? "Campaign";
        if (BuildUpdatedTrcWithMapOverrides(trc, labelForTrc) is { } overridden)
            return overridden;
        // With no overrides to apply, a Multiplayer archive flagged dirty is still rebuilt from
        // its in-memory entries, but only when it is the cached _mapsArc13 instance.
        if (string.Equals(labelForTrc, "Multiplayer", StringComparison.OrdinalIgnoreCase) && _mapsArc13Dirty && ReferenceEquals(trc, _mapsArc13))
        {
            var entries = new List<TrcArchiveWriter.TrcEntryData>(trc.Entries.Count);
            foreach (var e in trc.Entries)
                entries.Add(new TrcArchiveWriter.TrcEntryData(e.Name ?? string.Empty, trc.ReadEntryBytes(e), 0));
            return TrcArchiveWriter.BuildArchive(entries);
        }
        return null;
    }

	private static string SuggestMapsCopyName(string? zipPath)
	{
		// With no zip path a bare default name is returned.
		if (string.IsNullOrEmpty(zipPath))
			return "GAME_maps_ob.zip";
		try
		{
			var dir = Path.GetDirectoryName(zipPath);
			var baseName = Path.GetFileNameWithoutExtension(zipPath);
			// Places the copy beside the source: "pack.zip" in folder "games" becomes
			// "games/pack_maps_ob.zip".
			return Path.Combine(dir ?? string.Empty, baseName + "_maps_ob.zip");
		}
		catch
		{
			// Any path error falls back to the default name instead of failing the save dialog.
			return "GAME_maps_ob.zip";
		}
	}

	private static string SuggestSaveCopyName(string? sourcePath)
	{
		if (string.IsNullOrEmpty(sourcePath))
			return "_PWARSAV_EDITED.000";
		try
		{
			var dir = Path.GetDirectoryName(sourcePath) ?? string.Empty;
			var file = Path.GetFileName(sourcePath);
			var ext = Path.GetExtension(file);
			var stem = Path.GetFileNameWithoutExtension(file);
			// Inserts "_edited" before the extension, so "_PWARSAV.000" becomes
			// "_PWARSAV_edited.000"; a file without extension just gets the suffix.
			var result = string.IsNullOrEmpty(ext)
				? $"{stem}_edited"
				: $"{stem}_edited{ext}";
			return string.IsNullOrEmpty(dir) ? result : Path.Combine(dir, result);
		}
		catch
		{
			return "_PWARSAV_EDITED.000";
		}
	}

	private static void CopyZipWithReplacement(string srcZip, string dstZip, string fileName, byte[] content)
	{
		// Writes dstZip with fileName's content replaced, delegating all zip handling to
		// ZipDocumentWriter.
		ZipDocumentWriter.Replace(srcZip, dstZip, fileName, content);
	}

	private string? ResolvePwarExePath()
	{
		try
		{
			// A user-set override path wins when it exists; file-system errors here fall through
			// to the search.
			if (!string.IsNullOrEmpty(_pwarExePathOverride) && File.Exists(_pwarExePathOverride))
				return _pwarExePathOverride;
		}
		catch { }
		return ResolvePwarExePathNear(_openedZipPath);
	}

	private static string? ResolvePwarExePathNear(string? zipPath)
	{
		// Candidates are tried in order: beside the opened zip, the application folder, the
		// current directory, then the bare name; the first that exists is returned.
		var candidates = new List<string>();
		if (!string.IsNullOrEmpty(zipPath))
		{
			var dir = Path.GetDirectoryName(zipPath);
			if (!string.IsNullOrEmpty(dir))
				candidates.Add(Path.Combine(dir, "PWAR.EXE"));
		}
		try
		{
			var baseDir = AppContext.BaseDirectory;
			if (!string.IsNullOrEmpty(baseDir))
				candidates.Add(Path.Combine(baseDir, "PWAR.EXE"));
		}
		catch { }
		try { candidates.Add(Path.Combine(Environment.CurrentDirectory, "PWAR.EXE")); } catch { }
		candidates.Add("PWAR.EXE");
		foreach (var c in candidates)
		{
			try
			{
				// Errors checking one candidate are ignored so the next one is still tried.
				if (!string.IsNullOrEmpty(c) && File.Exists(c))
					return c;
			}
			catch { }
		}
		return null;
	}

	private static byte[]? TryLoadMainPalFromZip(string zipPath)
	{
		try
		{
			using var zip = ZipFile.OpenRead(zipPath);
			// Prefers the palette stored inside _PWAR01.TRC and only looks for a loose MAIN.PAL
			// when that archive is absent.
			var palEntry = zip.Entries.FirstOrDefault(e => e.Name.Equals("_PWAR01.TRC", StringComparison.OrdinalIgnoreCase));
			if (palEntry is null)
				palEntry = zip.Entries.FirstOrDefault(e => e.Name.Equals("MAIN.PAL", StringComparison.OrdinalIgnoreCase));
			if (palEntry is null)
				return null;
			using var s = palEntry.Open();
			using var ms = new MemoryStream();
			s.CopyTo(ms);
			var bytes = ms.ToArray();
			if (palEntry.Name.EndsWith(".TRC", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					var trc = new TrcArchive(bytes);
					// Inside the archive, entry 4 is used whenever there are more than four
					// entries; the MAIN.PAL name lookup applies only to smaller archives.
					if (trc.Entries.Count > 4)
						return trc.ReadEntryBytes(trc.Entries[4]);
					var pal = trc.Entries.FirstOrDefault(x => x.Name.Equals("MAIN.PAL", StringComparison.OrdinalIgnoreCase));
					if (pal != default)
						return trc.ReadEntryBytes(pal);
				}
				catch { }
			}
			// Reached for a loose MAIN.PAL, and also when the archive could not be parsed or held
			// no palette, in which case the raw entry bytes are returned.
			return bytes;
		}
		catch
		{
			// Any zip read error yields null, which callers treat as no palette.
			return null;
		}
	}

	/// <summary>
	/// Closes the window through the normal close path.
	/// </summary>
	private void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
