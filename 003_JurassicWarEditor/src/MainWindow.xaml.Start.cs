/*
 * The start tool lets the user pick a tribe and place its player start, its AI base, its whole
 * army or its camera center on the map. A mouse-down picks the nearest start marker within a
 * zoom-scaled hit radius and records it as the drag anchor. Mouse moves turn the pixel offset into
 * a tile "ghost", and mouse-up commits either that ghost or the tile under a plain click. Army
 * edits run on a copy of the current map and are validated. Only after an undo snapshot do they
 * replace the per-map GI/OB/BI/MO overrides, and then the panel is refreshed from the new map.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Maps;
using SkiaSharp;
namespace JurassicWar.Editor;
/// Start-editing is a first-class map tool: select a tribe, then move
/// either the complete starting army or only the player-start entities.
public partial class MainWindow
{
    private void RefreshStartPanel()
    {
        // Does nothing until the tool is active, a map is loaded and the summary control exists.
        if (!_startTool || _currentMap is null || _startSummary is null) return;

        var starts = MapStartLocations.Read(_currentMap);
        var selected = starts.SingleOrDefault(s => s.Tribe == _startTribe.SelectedIndex);
        // Set while this method writes control values; the finally block clears it even if a
        // control update throws.
        _refreshingStarts = true;
        try
        {
            if (_startTarget is not null)
                _startTarget.SelectedIndex = Math.Max(0, _startScope.SelectedIndex - 1);
            if (_startMoveArmy is not null)
            {
                // The move-army box is usable for scopes 0 and 1 but is ticked only for scope 0,
                // the whole-army scope.
                _startMoveArmy.IsEnabled = _startScope.SelectedIndex is 0 or 1;
                _startMoveArmy.IsChecked = _startScope.SelectedIndex == 0;
                _startMoveArmy.Content = $"Move entire army with start ({selected?.Entities ?? 0} entities)";
            }
            for (var tribe = 0; tribe < _startCards.Length; tribe++)
            {
                if (_startCards[tribe] is null) continue;
                var card = starts.SingleOrDefault(t => t.Tribe == tribe);
                bool hasCamera = _customMapInfo?.CameraStarts?.Any(c => c.Tribe == tribe) == true;
                int preservedTribe = tribe;
                var label = StartTribeCaption(preservedTribe,
                    $"\n{(card is null ? "Start —" : "Start ✓")} · {(card?.BaseOffset > 0 ? "AI ✓" : "AI —")}\n{(hasCamera ? "Camera: custom" : "Camera: default")}");
                label.FontSize = 11;
                _startCards[tribe].Content = label;
                // The selected tribe's card gets a 2-pixel gold border; the others get a 1-pixel
                // green one.
                _startCards[tribe].BorderBrush = tribe == _startTribe.SelectedIndex
                    ? Brushes.Gold : new SolidColorBrush(Color.FromRgb(73, 92, 64));
                _startCards[tribe].BorderThickness = new Thickness(tribe == _startTribe.SelectedIndex ? 2 : 1);
            }
        }
        finally
        {
            _refreshingStarts = false;
        }

        // A BaseOffset of 0 means the tribe has no sanctuary, so the AI uses the player position.
        _startSummary.Text = selected is null
            ? "No starting army yet. Click a clear area to add this tribe."
            : $"Player: {selected.Player.X}, {selected.Player.Y}\n" +
              $"AI base: {(selected.BaseOffset != 0 ? $"{selected.Base.X}, {selected.Base.Y}" : "no sanctuary (uses player position)")}\n" +
              $"{selected.Entities} living entities · {starts.Count} tribes on map" +
              (selected.PlayerOffset == selected.BaseOffset ? "\nBoth starts share this sanctuary." : "");
        if (_startScope.SelectedIndex == 0 && selected is not null)
            _startSummary.Text += "\nWhole army selected. The destination anchors its AI base (or player start if there is no base).";

        // The camera scope replaces the whole summary, because army details do not apply to it.
        if (_startScope.SelectedIndex == 3)
            _startSummary.Text = "Camera center · this tribe only. " +
                (_customMapInfo?.CameraStarts?.Any(c => c.Tribe == _startTribe.SelectedIndex) == true
                    ? "A custom override is saved."
                    : "No override yet; the map default is used until you place one.")
                + " Click anywhere or drag the frame. The game adjusts the view at map edges for the player's screen size.";

        // The coordinate boxes show the current anchor, or are cleared when the tribe has none.
        var anchor = SelectedStartAnchor();
        if (anchor is { } point)
        {
            _startX.Text = point.X.ToString();
            _startY.Text = point.Y.ToString();
        }
        else { _startX.Clear(); _startY.Clear(); }
    }

    private void FocusStart()
    {
        if (SelectedStartAnchor() is not { } point) return;
        _fitToWindow = false;
        // Zooms in to at least 0.70 so the focused tile is readable, and never zooms out.
        SetZoom(Math.Max(0.70, _zoom), center: false, fromSlider: false);
        // Forces layout so the viewport size and scroll extent reflect the new zoom before the
        // offsets below are computed.
        MapScroll.UpdateLayout();
        // This centres the tile in the viewport. Tile 10 sits at 10*32 + 16 map pixels,
        // scaled by zoom, minus half the viewport.
        MapScroll.ScrollToHorizontalOffset((point.X * 32 + 16) * _zoom - MapScroll.ViewportWidth / 2);
        MapScroll.ScrollToVerticalOffset((point.Y * 32 + 16) * _zoom - MapScroll.ViewportHeight / 2);
        QueueViewportRender();
    }

    private bool ApplyStartPosition(int tribe, MapPoint position, StartMoveScope scope)
    {
        if (_currentMap is null || _currentMapKey is null) return false;
        // Throws instead of returning so that CommitStartPosition shows the message as feedback.
        if (!CommitInspectorDraft())
            throw new InvalidOperationException("Correct or apply the Inspector changes first. " + InspectorError.Text);
        // Round-tripping through CustomMapFile gives a working copy, so a failed validation leaves
        // _currentMap untouched.
        var map = CustomMapFile.FromMap(_currentMap, "Start edit").ToMap();
        var existing = MapStartLocations.Read(map).SingleOrDefault(s => s.Tribe == tribe);
        var catalog = TerrainRules();
        // A tribe with no start gets a new army. For the player-start scope the position passed is
        // 4 tiles above the click: a click at (20, 30) adds at (20, 26).
        if (existing is null)
            MapStartLocations.Add(map, catalog, tribe,
                scope == StartMoveScope.PlayerStart
                    ? new MapPoint(position.X, position.Y - 4)
                    : position,
                BuildStartTemplates());
        else if (scope == StartMoveScope.TribeBase && existing.BaseOffset == 0)
            MapStartLocations.Add(map, catalog, tribe, position, BuildStartTemplates(), sharedSanctuary: true);
        else
            MapStartLocations.Move(map, catalog, tribe, position, scope);

        // Offsets that were active before the edit are kept; only newly active ones have their
        // stored stats reset.
        var kept = MapStartLocations.Active(_currentMap).ToHashSet();
        foreach (var offset in MapStartLocations.Active(map).Where(o => !kept.Contains(o)))
            ResetStoredAssetStats(map.OB, offset, map.OB[offset]);

        // Any integrity error aborts here, before undo or override state is touched.
        var report = JurassicWar.Core.Maps.MapIntegrityValidator.Validate(map);
        if (report.ErrorCount > 0) throw new InvalidOperationException(report.Format("Start edit"));
        // No undo entry is recorded when neither OB nor GI changed.
        if (map.OB.SequenceEqual(_currentMap.OB) && map.GI.SequenceEqual(_currentMap.GI)) return false;
        // The snapshot must be taken before the overrides are replaced, or undo would restore the
        // edited map.
        RecordUndoSnapshot(_currentMapKey);
        _giOverrides[_currentMapKey] = map.GI;
        _obOverrides[_currentMapKey] = map.OB;
        _biOverrides[_currentMapKey] = map.BI;
        _moOverrides[_currentMapKey] = map.MO;
        _selectedEntry = null;
        RenderMap();
        UpdateSelectedPanel();
        RefreshStartPanel();
        UpdateDocumentStatus();
        return true;
    }

    private void CommitStartPosition(MapPoint position)
    {
        try
        {
            // Scope 3 is the camera center, which is stored apart from the map's start entities.
            if (_startScope.SelectedIndex == 3)
            {
                ApplyTribeCamera(_startTribe.SelectedIndex, position);
                _startFeedback.Text = "Starting camera saved for this tribe. Ctrl+Z to undo.";
                return;
            }
            ApplyStartPosition(_startTribe.SelectedIndex, position, (StartMoveScope)_startScope.SelectedIndex);
            _startFeedback.Text = $"Start positioned at {position.X}, {position.Y}. Ctrl+Z to undo.";
        }
        catch (Exception exception) { _startFeedback.Text = exception.Message; }
    }

    private bool StartMouseDown(MouseButtonEventArgs e)
    {
        if (!_startTool || _currentMap is null) return false;
        BeginStartGesture(e.GetPosition(MapImage));
        return true;
    }

    private void BeginStartGesture(System.Windows.Point point)
    {
        if (_currentMap is null) return;
        // Hit radius in map pixels: at least 20, growing at low zoom, e.g. zoom 0.5 gives 15 / 0.5
        // = 30.
        double hit = Math.Max(20, 15 / _zoom);
        _startDragOrigin = point;
        _startDragging = false;
        _startDragAnchor = null;

        // In camera scope a drag starts only if the press is within 240 map pixels of the camera
        // center on both axes, and the selection is never changed.
        if (_startScope.SelectedIndex == 3)
        {
            if (SelectedStartAnchor() is { } center &&
                Math.Abs(point.X - (center.X * 32 + 16)) <= 240 &&
                Math.Abs(point.Y - (center.Y * 32 + 16)) <= 240)
                _startDragAnchor = center;
            return;
        }

        // Each start yields a player candidate and a base candidate measured from tile centers
        // (tile * 32 + 16); base candidates are dropped when BaseOffset is 0.
        var candidates = MapStartLocations.Read(_currentMap)
            .SelectMany(s => new[] { (Start: s, Position: s.Player, Scope: StartMoveScope.PlayerStart), (Start: s, Position: s.Base, Scope: StartMoveScope.TribeBase) })
            .Where(s => s.Scope != StartMoveScope.TribeBase || s.Start.BaseOffset != 0)
            .Select(s =>
            {
                double x = s.Position.X * 32 + 16;
                double y = s.Position.Y * 32 + 16;
                return (s.Start, s.Position, s.Scope, Distance: Math.Sqrt(Math.Pow(point.X - x, 2) + Math.Pow(point.Y - y, 2)));
            })
            .Where(s => s.Distance <= hit).OrderBy(s => s.Distance).ToArray();
        if (candidates.Length == 0) return;
        var chosen = candidates[0];
        _startTribe.SelectedIndex = chosen.Start.Tribe;
        // The whole-army scope is kept; any other scope switches to the kind of marker that was
        // hit.
        if (_startScope.SelectedIndex != 0) _startScope.SelectedIndex = (int)chosen.Scope;
        // Read after the tribe and scope change, so the anchor is the position of the marker
        // actually hit.
        _startDragAnchor = SelectedStartAnchor();
        RefreshStartPanel();
    }

    private bool StartMouseMove(MouseEventArgs e)
    {
        if (!_startTool) return false;
        ContinueStartGesture(e.GetPosition(MapImage), e.LeftButton == MouseButtonState.Pressed);
        return true;
    }

    private bool ContinueStartGesture(System.Windows.Point p, bool pressed, bool capture = true)
    {
        // Ignored unless the button is held and a gesture with an anchor began, so drags on empty
        // space never produce a ghost.
        if (!pressed || _startDragOrigin is not { } origin || _startDragAnchor is not { } anchor) return false;
        // Map-pixel offsets are scaled by zoom to compare against the system drag threshold in
        // screen pixels.
        if (!_startDragging && Math.Abs(p.X - origin.X) * _zoom < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - origin.Y) * _zoom < SystemParameters.MinimumVerticalDragDistance) return false;
        _startDragging = true;
        if (capture) MapImage.CaptureMouse();
        // The ghost is the anchor plus the rounded tile delta; a 50-pixel drag is 50 / 32 =
        // 1.5625, rounded to 2 tiles.
        var candidate = new MapPoint(anchor.X + (int)Math.Round((p.X - origin.X) / 32),
            anchor.Y + (int)Math.Round((p.Y - origin.Y) / 32));
        // With MapFix166.SelectionLayer set, the overlay redraws only when the ghost reaches a new
        // tile; otherwise it redraws on every move.
        bool update = !MapFix166.SelectionLayer || _startGhost != candidate;
        _startGhost = candidate;
        if (update) RenderAdvancedDiagnosticsOverlay();
        return true;
    }

    private bool StartMouseUp(MouseButtonEventArgs e)
    {
        if (!_startTool) return false;
        FinishStartGesture(e.GetPosition(MapImage));
        return true;
    }

    private void FinishStartGesture(System.Windows.Point p)
    {
        var ghost = _startGhost;
        // A click counts only when no marker was hit, so pressing a marker without dragging
        // commits nothing.
        bool click = !_startDragAnchor.HasValue && _startDragOrigin is { } origin &&
            Math.Abs(p.X - origin.X) * _zoom < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - origin.Y) * _zoom < SystemParameters.MinimumVerticalDragDistance;
        // Gesture state is cleared before committing, so a throwing commit cannot leave a stale
        // ghost behind.
        _startDragOrigin = null; _startGhost = null; _startDragging = false;
        MapImage.ReleaseMouseCapture();
        // A dragged ghost wins over a click; a click converts pixels to a tile by truncation and
        // skips negative coordinates.
        if (ghost is { } point) CommitStartPosition(point);
        else if (click && p.X >= 0 && p.Y >= 0)
            CommitStartPosition(new MapPoint((int)(p.X / 32), (int)(p.Y / 32)));
        // Redraws to erase the ghost whether or not anything was committed.
        RenderAdvancedDiagnosticsOverlay();
    }

    private void RemoveStartArmy(int tribe)
    {
        if (_currentMap is null || _currentMapKey is null) return;
        // Unlike ApplyStartPosition, this reports the Inspector problem as feedback instead of
        // throwing.
        if (!CommitInspectorDraft())
        {
            if (_startFeedback is not null)
                _startFeedback.Text = "Correct or apply the Inspector changes first. " + InspectorError.Text;
            return;
        }
        var map = CustomMapFile.FromMap(_currentMap, "Remove starting army").ToMap();
        MapStartLocations.RemoveArmy(map, tribe);
        // If OB is unchanged there was no army to remove, so no undo entry is made.
        if (map.OB.SequenceEqual(_currentMap.OB)) return;
        var surviving = MapStartLocations.Active(map).ToHashSet();
        // Offsets that were active before the removal and are gone afterwards.
        int[] released = MapStartLocations.Active(_currentMap)
            .Where(offset => !surviving.Contains(offset)).ToArray();
        RecordUndoSnapshot(_currentMapKey);
        // Runs after the snapshot so undo captures the state from before both the removal and the
        // invalidation.
        foreach (int offset in released) InvalidateCampaignTargetIdentity(offset);
        _giOverrides[_currentMapKey] = map.GI;
        _obOverrides[_currentMapKey] = map.OB;
        _biOverrides[_currentMapKey] = map.BI;
        _moOverrides[_currentMapKey] = map.MO;
        _selectedEntry = null;
        RenderMap();
        UpdateSelectedPanel();
        RefreshStartPanel();
        UpdateDocumentStatus();
        if (_startFeedback is not null) _startFeedback.Text = "Starting army removed. Ctrl+Z to restore it.";
    }

    /// <summary>
    /// Passes the custom map's tribe rules when they exist, along with the literal true flag.
    /// </summary>
    private void DrawStartMarkers(SKCanvas canvas, PwarMap map, double zoom) =>
        DrawMapStartMarkers(canvas, map, zoom, _customMapInfo?.TribeRules, true);
}
