/*
 * Draws the auto-tile hover preview and applies auto-tile strokes, and also samples the ordinary
 * brushes along the pointer's path. Mouse-down snapshots the base layer into a stroke. Each drag
 * sample adds the brush footprints along a line from the previous sample to the stroke's cell set.
 * A solve, run at once or queued on the dispatcher, recomputes the whole set from the snapshot and
 * writes only the cells that differ. The stroke object, the pending and queued flags and the
 * cached hover key are shared across these handlers, so ending a stroke must flush any pending
 * solve first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Caches preview images keyed by tile and HD mode; the whole cache is dropped when the tile
    /// bank array instance or the HD flag changes.
    /// </summary>
    private ImageSource AutoTileImage(int tile, bool hd)
    {
        // The bank is compared by reference, so loading a new array clears the cache even if its
        // bytes are equal.
        if (!ReferenceEquals(_autoTileImagesBank, _tiles) || _autoTileImagesHd != hd)
        {
            _autoTileImages.Clear();
            _autoTileImagesBank = _tiles;
            _autoTileImagesHd = hd;
        }
        if (_autoTileImages.TryGetValue((tile, hd), out ImageSource cached)) return cached;
        ImageSource image = null;
        try
        {
            if (hd)
            {
                var icon = HdTile(tile);
                if (icon is not null)
                {
                    // The HD icon is drawn into a premultiplied BGRA bitmap so its pixel buffer
                    // matches the Pbgra32 format passed to BitmapSource.Create.
                    using var bitmap = new SkiaSharp.SKBitmap(icon.Width, icon.Height,
                        SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                    using (var skCanvas = new SkiaSharp.SKCanvas(bitmap))
                    { skCanvas.Clear(SkiaSharp.SKColors.Transparent); skCanvas.DrawImage(icon, 0, 0); }
                    var src = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Pbgra32,
                        null, bitmap.GetPixels(), bitmap.RowBytes * bitmap.Height, bitmap.RowBytes);
                    src.Freeze(); image = src;
                }
            }
            // Falls back to the palette tile when no HD image was produced; tile 10, for example,
            // needs at least 11 * TileByteSize bytes in the bank.
            if (image is null && _tiles is not null && _pal is not null
                && tile >= 0 && (tile + 1) * TileByteSize <= _tiles.Length)
            {
                var bgra = new byte[32 * 32 * 4];
                _pal.ToBgra(_tiles.AsSpan(tile * TileByteSize, TileByteSize), (Span<byte>)bgra);
                // Bytes are in B,G,R,A order, so every fourth byte from index 3 is alpha and is
                // forced opaque.
                for (int alpha = 3; alpha < bgra.Length; alpha += 4) bgra[alpha] = 255;
                var src = BitmapSource.Create(32, 32, 96, 96, PixelFormats.Bgra32, null, bgra, 32 * 4);
                src.Freeze(); image = src;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            image = null;
        }
        // A null result is cached as well, so a tile that failed to load is not retried until the
        // cache is cleared.
        _autoTileImages[(tile, hd)] = image;
        return image;
    }

    private void ClearAutoTilePreview()
    {
        _autoTileHover = null;
        AutoTileLastPreview = AutoTileResult.Empty;
        _autoTileCanvas?.Children.Clear();
    }

    /// <summary>The hover preview: the exact result a click at this tile would commit — footprint,
    /// changes, locked cells — drawn on the preview layer without touching the map. Returns
    /// <see cref="AutoTileResult.Empty"/> when there is no map or no rules for it.</summary>
    internal AutoTileResult AutoTilePreviewAt(int x, int y)
    {
        // Without a map or rules, any stale preview is removed before returning the empty result.
        if (_currentMap is null || AutoTileRulesForMap() is not { } rules) { ClearAutoTilePreview(); return AutoTileResult.Empty; }
        bool hd = HdPreviewActiveSafe();
        // The hover key includes the edit revision, so any map edit forces a fresh solve even when
        // the pointer stays on the same tile.
        var hover = (x, y, _autoTileSize, _autoTileGround, _mapEditRevision, hd);
        if (_autoTileHover is { } h && h.X == x && h.Y == y && h.Size == _autoTileSize && h.Ground == _autoTileGround
            && h.Revision == _mapEditRevision && h.Hd == hd) return AutoTileLastPreview;
        var footprint = AutoTileBrush.Footprint(x, y, _autoTileSize, _currentMap.Width, _currentMap.Height).ToArray();
        // Runs the same Solve as a stroke but passes null where a stroke passes its occupied-cell
        // snapshot.
        var result = AutoTileBrush.Solve(_currentMap, rules, TerrainRules(), footprint, _autoTileGround, null);
        _autoTileHover = hover;
        AutoTileLastPreview = result;
        DrawAutoTilePreview(result, footprint, hd);
        if (StudioStatus is not null)
            StudioStatus.Text = $"{rules.Name(_autoTileGround)} · {result.Changes.Count} tiles will change"
                + (result.Blocked.Count > 0 ? $" · {result.Blocked.Count} kept under units or buildings" : "");
        return result;
    }

    private void DrawAutoTilePreview(AutoTileResult result, IReadOnlyList<MapPoint> footprint, bool hd)
    {
        if (_autoTileCanvas is null || _currentMap is null) return;
        _autoTileCanvas.Children.Clear();
        _autoTileCanvas.Width = _currentMap.Width * 32; _autoTileCanvas.Height = _currentMap.Height * 32;
        // Keeps outlines about 1.5 screen pixels thick: at zoom 0.5 this gives 3, and at zoom 4 it
        // gives 0.375, which is clamped to 1; the 0.05 floor prevents division by zero.
        double stroke = Math.Clamp(1.5 / Math.Max(0.05, _zoom), 1.0, 12.0);
        var fillColor = new SolidColorBrush(Color.FromArgb(0xE6, 0xF0, 0x96, 0x3C));
        var footColor = new SolidColorBrush(Color.FromArgb(0xFF, 0xD5, 0xB6, 0x6C));
        var footSet = new HashSet<MapPoint>(footprint);
        foreach (AutoTileChange change in result.Changes)
        {
            // Only the bits under BaseTileIdMask select the preview image.
            var image = new Image { Width = 32, Height = 32, Opacity = 0.9, Source = AutoTileImage(change.New & BaseTileIdMask, hd),
                Stretch = System.Windows.Media.Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(image, hd ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image, change.X * 32); Canvas.SetTop(image, change.Y * 32);
            _autoTileCanvas.Children.Add(image);
            // Changed cells outside the footprint are knock-on changes from the solver and get a
            // dashed frame.
            if (!footSet.Contains(new MapPoint(change.X, change.Y)))
            {
                var frame = new Rectangle { Width = 32, Height = 32, Stroke = fillColor, StrokeThickness = stroke,
                    StrokeDashArray = new DoubleCollection { 2, 2 } };
                Canvas.SetLeft(frame, change.X * 32); Canvas.SetTop(frame, change.Y * 32);
                _autoTileCanvas.Children.Add(frame);
            }
        }
        // Cells the solver left unchanged because of units or buildings get a thicker red frame.
        foreach (MapPoint locked in result.Blocked)
        {
            var frame = new Rectangle { Width = 32, Height = 32, Stroke = Brushes.IndianRed, StrokeThickness = stroke * 1.5 };
            Canvas.SetLeft(frame, locked.X * 32); Canvas.SetTop(frame, locked.Y * 32);
            _autoTileCanvas.Children.Add(frame);
        }
        if (footprint.Count > 0)
        {
            // The footprint is outlined by its bounding box, which assumes it is drawn as one
            // rectangle.
            int minX = footprint.Min(p => p.X), minY = footprint.Min(p => p.Y), maxX = footprint.Max(p => p.X), maxY = footprint.Max(p => p.Y);
            var box = new Rectangle { Width = (maxX - minX + 1) * 32, Height = (maxY - minY + 1) * 32, Stroke = footColor,
                StrokeThickness = stroke * 1.5 };
            Canvas.SetLeft(box, minX * 32); Canvas.SetTop(box, minY * 32);
            _autoTileCanvas.Children.Add(box);
        }
    }

    /// <summary>Begins one auto-tile stroke from a snapshot of the current base layer.</summary>
    internal bool BeginAutoTileStrokeCore()
    {
        // Ending any previous stroke first lets it flush its pending solve before the state is
        // replaced.
        EndAutoTileStrokeCore();
        // A stroke needs a keyed map with a base layer and rules that offer the chosen ground
        // type.
        if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey) || _currentMap.BG is null || _currentMap.BG.Length < 2
            || AutoTileRulesForMap() is not { } rules || !rules.Offers(_autoTileGround))
            return false;
        // Every later solve starts from the cloned Original, and the key and generation detect a
        // map switch during the drag.
        _autoTileStroke = new AutoTileStroke { MapKey = _currentMapKey, Generation = _mapDocumentGeneration,
            Original = (byte[])_currentMap.BG.Clone(),
            Ground = _autoTileGround,
            Occupied = AutoTileBrush.Occupied(_currentMap) };
        _autoTileCanvas?.Children.Clear();
        return true;
    }

    internal void AutoTileStrokeAdd(int x, int y)
    {
        AutoTileStroke stroke = _autoTileStroke;
        PwarMap map = _currentMap;
        if (stroke is null || map is null) return;
        // If the map or document changed mid-stroke, the stroke is abandoned rather than applied
        // to the wrong data.
        if (stroke.MapKey != _currentMapKey || stroke.Generation != _mapDocumentGeneration
            || map.BG.Length != stroke.Original.Length) { EndAutoTileStrokeCore(); return; }
        (int X, int Y) previous = stroke.Last ?? (x, y); stroke.Last = (x, y);
        int before = stroke.Cells.Count;
        foreach ((int lineX, int lineY) in BrushLine(previous.X, previous.Y, x, y))
            foreach (MapPoint cell in AutoTileBrush.Footprint(lineX, lineY, _autoTileSize, map.Width, map.Height))
                stroke.Cells.Add(cell);
        // Skips the solve when no cell was added, unless a deferred solve is still owed.
        if (stroke.Cells.Count == before && !_autoTileSolvePending166) return;
        _autoTileSolvePending166 = false;
        AutoTileStrokeSolve166(stroke, map);
    }

    /// <summary>Drag samples grow the stroke's cell set; the solve itself is queued on the
    /// dispatcher so at most one is outstanding behind the pointer.</summary>
    private void AutoTileStrokeAddDeferred166(int x, int y)
    {
        AutoTileStroke stroke = _autoTileStroke;
        PwarMap map = _currentMap;
        // With the fast path off, every sample is solved immediately.
        if (!MapFix166.AutoTileFast || stroke is null || map is null) { AutoTileStrokeAdd(x, y); return; }
        if (stroke.MapKey != _currentMapKey || stroke.Generation != _mapDocumentGeneration
            || map.BG.Length != stroke.Original.Length) { EndAutoTileStrokeCore(); return; }
        (int X, int Y) previous = stroke.Last ?? (x, y); stroke.Last = (x, y);
        int before = stroke.Cells.Count;
        foreach ((int lineX, int lineY) in BrushLine(previous.X, previous.Y, x, y))
            foreach (MapPoint cell in AutoTileBrush.Footprint(lineX, lineY, _autoTileSize, map.Width, map.Height))
                stroke.Cells.Add(cell);
        if (stroke.Cells.Count == before) return;
        // Pending records that the cell set grew; queued ensures that only one dispatcher callback
        // exists at a time.
        _autoTileSolvePending166 = true;
        if (_autoTileSolveQueued166) return;
        _autoTileSolveQueued166 = true;
        // Samples arriving before the callback runs only grow the set, and the single queued solve
        // covers all of them.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _autoTileSolveQueued166 = false;
            if (_autoTileSolvePending166 && _autoTileStroke is { } pending && _currentMap is { } current)
            {
                _autoTileSolvePending166 = false;
                AutoTileStrokeSolve166(pending, current);
            }
        }), DispatcherPriority.Input);
    }

    /// <summary>The coalesced solve: recompute the stroke's whole cell set from the gesture-start
    /// snapshot every time — the solve is pure, so the result is identical to a per-tile recompute.
    /// Cells changed by the previous solve but no longer wanted are restored to the snapshot.</summary>
    private void AutoTileStrokeSolve166(AutoTileStroke stroke, PwarMap map)
    {
        var rules = AutoTileRulesForMap(); if (rules is null) return;
        // Rebuilds the map around the snapshot so the solve never sees this stroke's own earlier
        // writes.
        var original = new PwarMap(map.SI, map.GI, map.OB, map.OI, map.OM, map.BI, map.EV, stroke.Original, map.MO);
        var result = AutoTileBrush.Solve(original, rules, TerrainRules(), stroke.Cells, stroke.Ground, stroke.Occupied);
        var wanted = result.Changes.ToDictionary(change => new MapPoint(change.X, change.Y), change => change.New);
        // The union of the previous and new changes lets cells that are no longer wanted revert to
        // their snapshot value.
        var touched = stroke.Result.Changes.Select(change => new MapPoint(change.X, change.Y))
            .Concat(wanted.Keys).Distinct().ToArray();
        // Undo is recorded once per stroke, only when some cell will actually change, and before
        // the first write.
        if (touched.Any(p => map.GetBg(p.X, p.Y) != (wanted.TryGetValue(p, out ushort id) ? id : original.GetBg(p.X, p.Y)))
            && !stroke.UndoRecorded)
        {
            _bgOverrides[stroke.MapKey] = map.BG; RecordUndoSnapshot(stroke.MapKey); stroke.UndoRecorded = true;
        }
        foreach (MapPoint cell in touched)
        {
            ushort current = original.GetBg(cell.X, cell.Y);
            ushort next = wanted.TryGetValue(cell, out ushort wantedId) ? wantedId : current;
            // Cells already holding the target id are skipped so they are not written or redrawn.
            if (map.GetBg(cell.X, cell.Y) == next) continue;
            map.SetBg(cell.X, cell.Y, next);
            UpdateBaseTileVisual(cell.X, cell.Y, next);
        }
        stroke.Result = result;
    }

    internal int EndAutoTileStrokeCore()
    {
        AutoTileStroke stroke = _autoTileStroke;
        if (stroke is null) return 0;
        // A queued solve may not have run yet; finish it here from the gesture-start snapshot so
        // the committed bank equals a whole-stroke solve.
        if (_autoTileSolvePending166 && _currentMap is not null && stroke.MapKey == _currentMapKey
            && stroke.Generation == _mapDocumentGeneration && _currentMap.BG.Length == stroke.Original.Length)
            AutoTileStrokeSolve166(stroke, _currentMap);
        // The stroke is detached before the mouse capture is released, so later events see no
        // active stroke.
        _autoTileSolvePending166 = false; _autoTileStroke = null;
        try { if (MapImage is not null && MapImage.IsMouseCaptured) MapImage.ReleaseMouseCapture(); }
        catch (InvalidOperationException) { /* capture was already lost if the view changed during drag */ }
        int changed = stroke.Result.Changes.Count;
        // Map redraw and status update happen only when this stroke wrote something.
        if (stroke.UndoRecorded)
        {
            RenderMap(); UpdateDocumentStatus();
            if (StudioStatus is not null)
            {
                string name = _autoTileRules?.Name(stroke.Ground) ?? stroke.Ground.ToString();
                StudioStatus.Text = $"{name} · {changed} tiles changed"
                    + (stroke.Result.Blocked.Count > 0 ? $" · {stroke.Result.Blocked.Count} kept under units or buildings" : "")
                    + " · Ctrl+Z undoes the stroke";
            }
        }
        // Resetting the hover key makes the next preview re-solve against the edited map.
        _autoTileHover = null; return changed;
    }

    /// <summary>Mouse-down starts an auto-tile stroke when the auto-tile tool is active and tiles
    /// are editable. The stroke is solved by <see cref="AutoTileBrush.Solve"/> — the same recipe
    /// the hover preview, <c>AutoTilePreviewAt</c>, runs, so the preview and the commit agree.
    /// </summary>
    private bool AutoTileMouseDown(MouseButtonEventArgs e)
    {
        if (!_autoTileEnabled || !_editTiles || _currentMap is null) return false;
        // Returns true even when the stroke cannot start, so the auto-tile tool still consumes the
        // click.
        if (!BeginAutoTileStrokeCore()) return true;
        try { MapImage?.CaptureMouse(); } catch (InvalidOperationException) { /* capture was already lost if the view changed during drag */ }
        var p = e.GetPosition(MapImage);
        if (TryGetMapTileAtPoint(p.X, p.Y, out int tileX, out int tileY)) AutoTileStrokeAdd(tileX, tileY);
        return true;
    }

    private void AutoTileMouseMove(MouseEventArgs e)
    {
        if (!_autoTileEnabled || _currentMap is null) return;
        var p = e.GetPosition(MapImage);
        bool hasTile = TryGetMapTileAtPoint(p.X, p.Y, out int x, out int y);
        if (_autoTileStroke is not null)
        {
            // A move event with the button already up ends the stroke, covering a release that was
            // missed.
            if (e.LeftButton != MouseButtonState.Pressed) { EndAutoTileStrokeCore(); return; }
            // Clearing Last when the pointer leaves the map stops the next sample from drawing a
            // line across the gap.
            if (hasTile) AutoTileStrokeAddDeferred166(x, y); else _autoTileStroke.Last = null;
        }
        else if (hasTile) AutoTilePreviewAt(x, y);
        else ClearAutoTilePreview();
    }

    private bool AutoTileMouseUp(MouseButtonEventArgs e)
    {
        if (_autoTileStroke is null) return false;
        var p = e.GetPosition(MapImage);
        // The release point is added synchronously before ending, then the preview is redrawn at
        // that point.
        if (TryGetMapTileAtPoint(p.X, p.Y, out int x, out int y)) AutoTileStrokeAdd(x, y);
        EndAutoTileStrokeCore();
        if (TryGetMapTileAtPoint(p.X, p.Y, out x, out y)) AutoTilePreviewAt(x, y);
        return true;
    }

    private void AutoTileMouseLeave()
    {
        if (_autoTileStroke is null) ClearAutoTilePreview();
    }

    private void InitializeBrushStrokes()
    {
        // Capture loss on the map image, window deactivation, closing and Escape all end any brush
        // gesture.
        MapImage.LostMouseCapture += (_, e) => { if (ReferenceEquals(e.OriginalSource, MapImage)) CompleteBrushGestures(); };
        Deactivated += (_, _) => CompleteBrushGestures();
        Closing += (_, _) => CompleteBrushGestures();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) CompleteBrushGestures(); };
    }

    private void ClearBrushStroke(BrushStrokeKind kind)
    {
        if (_brushStroke?.Kind == kind) _brushStroke = null;
    }

    private void CompleteBrushGestures()
    {
        // Capture is released only if a gesture was active, so unrelated captures are left alone.
        bool active = _brushStroke is not null || _tileBrushDragActive || _assetBrushDragActive || _eraseDragActive;
        _brushStroke = null;
        _tileBrushDragActive = _assetBrushDragActive = _eraseDragActive = false;
        _tileBrushRecordedUndo = false;
        _tileBrushLastTileX = _tileBrushLastTileY = -1;
        _assetBrushLastTileX = _assetBrushLastTileY = -1;
        _eraseLastTileX = _eraseLastTileY = -1;
        _tileBrushPaintedCount = 0;
        if (active && MapImage?.IsMouseCaptured == true) MapImage.ReleaseMouseCapture();
    }

    /// <summary>Paints one brush sample; while dragging, the cells between this sample and the
    /// previous one are painted too, each at most once per stroke.</summary>
    private void ApplyBrushSample(BrushStrokeKind kind, Point position, bool dragging, Action<Point> paint)
    {
        if (!dragging) { paint(position); return; }
        if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey)) return;
        BrushStroke stroke = _brushStroke;
        // If the kind, map, document generation or placement asset changed, the gesture ends and
        // this sample is dropped.
        if (stroke is not null && (stroke.Kind != kind || stroke.MapKey != _currentMapKey
            || stroke.DocumentGeneration != _mapDocumentGeneration || stroke.Asset != _activePlacementAsset))
        {
            CompleteBrushGestures();
            return;
        }
        if (stroke is null)
        {
            _brushStroke = stroke = new BrushStroke { Kind = kind, MapKey = _currentMapKey,
                DocumentGeneration = _mapDocumentGeneration, Asset = _activePlacementAsset };
            if (kind == BrushStrokeKind.Tile) _tileBrushRecordedUndo = false;
        }
        if (!TryGetMapTileAtPoint(position.X, position.Y, out int tileX, out int tileY)) { stroke.Last = null; return; }
        (int X, int Y) previous = stroke.Last ?? (tileX, tileY); stroke.Last = (tileX, tileY);
        // The outer mutation stroke is saved and restored, so nested calls see the correct one.
        BrushStroke outer = _brushMutation;
        _brushMutation = stroke;
        try
        {
            // Visited lets each cell be painted once per stroke. Only the real sample keeps its
            // exact position, and cells filled in between get a point offset by 16 inside
            // the tile.
            foreach ((int X, int Y) cell in BrushLine(previous.X, previous.Y, tileX, tileY))
                if (stroke.Visited.Add(cell))
                    paint(cell.X == tileX && cell.Y == tileY
                        ? position
                        : new Point(cell.X * 32 + 16, cell.Y * 32 + 16));
        }
        finally { _brushMutation = outer; }
    }

    /// <summary>
    /// Bresenham line that includes both ends; from (0,0) to (3,1), with dx=3, dy=-1 and error
    /// starting at 2, it yields (0,0),(1,0),(2,1),(3,1), and equal endpoints yield one cell.
    /// </summary>
    private static IEnumerable<(int X, int Y)> BrushLine(int x, int y, int endX, int endY)
    {
        int dx = Math.Abs(endX - x), sx = x < endX ? 1 : -1;
        int dy = -Math.Abs(endY - y), sy = y < endY ? 1 : -1;
        int error = dx + dy;
        while (true)
        {
            yield return (x, y);
            if (x == endX && y == endY) yield break;
            // Doubling the error lets one step move along x, along y, or both, which gives a
            // diagonal step.
            int doubled = error * 2;
            if (doubled >= dy) { error += dy; x += sx; }
            if (doubled <= dx) { error += dx; y += sy; }
        }
    }

    internal Func<string, InstallConflict?> InstallConflictDecision { get; set; }
}
