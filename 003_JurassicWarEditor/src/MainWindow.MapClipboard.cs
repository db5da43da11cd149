using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using SkiaSharp;

namespace JurassicWar.Editor;

/// <summary>
/// Terrain copy, cut, paste and delete, and the targeted map redraw.
/// </summary>
public partial class MainWindow
{
    /// <summary>Copy the selected terrain tiles into the buffer with
    /// their bounding size, source tileset and selection mask; nothing
    /// changes, so no undo entry.</summary>
    private bool TryCopySelectedTiles166()
    {
        // The selection must be non-empty and the map size must be positive.
        if (!_editTiles || _currentMap?.BG == null ||
            _selectedTiles.Count == 0 || _currentMapWidth <= 0 ||
            _currentMapHeight <= 0)
        {
            return false;
        }

        if (!TryGetSelectedTileBounds(out var minX, out var minY,
                out var maxX, out var maxY))
        {
            return false;
        }

        // For example, selected tiles (2,3) and (4,3) give a 3 × 1 box, a three-cell buffer and
        // selected = 2.
        var width = maxX - minX + 1;
        var height = maxY - minY + 1;
        // Because of checked, an oversized box throws OverflowException instead of allocating a
        // wrapped length.
        var buffer = new ushort[checked(width * height)];
        var present = new bool[buffer.Length];
        var selected = 0;
        foreach (var entry in _selectedTiles)
        {
            // Selection entries are (y << 16) | x.
            var x = entry & 0xFFFF;
            var y = (entry >> 16) & 0xFFFF;
            // The mask keeps x and y non-negative, so only the upper edges need testing. Entries
            // beyond the current map size are dropped.
            if (x < _currentMapWidth && y < _currentMapHeight)
            {
                var j = ((y - minY) * width) + (x - minX);
                buffer[j] = _currentMap.GetBg(x, y);
                // A duplicate entry rewrites the same cell but is counted only once.
                if (!present[j])
                {
                    present[j] = true;
                    selected++;
                }
            }
        }

        if (selected == 0)
        {
            return false;
        }

        _tileCopyBuffer = buffer;
        _tileCopyWidth = width;
        _tileCopyHeight = height;
        _tileCopySourceTileset = _currentMap.TilesetId;
        // A null mask marks a fully selected box. In the example above the mask would be true,
        // false, true.
        _tileCopyMask = selected == buffer.Length ? null : present;
        ClipboardStatus(selected == buffer.Length
            ? $"Copied {width} × {height} terrain tiles. Ctrl+V, then click the destination."
            : $"Copied {selected} selected terrain tiles. " +
              "Ctrl+V, then click the destination.");
        return true;
    }

    /// <summary>Copy and fill the selection with plain ground — one
    /// undo entry for the fill.</summary>
    private bool TryCutSelectedTiles166()
    {
        if (!_editTiles || _currentMap == null ||
            _selectedTiles.Count == 0 || !CommitInspectorDraft() ||
            LockStopsEdit167(MapLayer166.Terrain))
        {
            return false;
        }

        // Copying first puts the original tiles in the buffer before the fill. A failed copy fills
        // nothing.
        if (!TryCopySelectedTiles166())
        {
            return false;
        }

        // Paste mode 0 also clears the trees; otherwise they stay.
        var filled = FillSelectedTilesWithGround166(_terrainPasteMode == 0);
        ClipboardStatus(
            $"Cut {filled} terrain tiles; plain ground fills the gap. " +
            "Ctrl+V, then click the destination. Ctrl+Z undoes the cut.");
        return true;
    }

    private bool DeleteSelectedTiles166()
    {
        if (!_editTiles || _currentMap == null ||
            _selectedTiles.Count == 0 || !CommitInspectorDraft())
        {
            return false;
        }

        if (LockStopsEdit167(MapLayer166.Terrain))
        {
            return false;
        }

        var filled = FillSelectedTilesWithGround166(false);
        MapNote(filled > 0
            ? $"Replaced {filled} terrain tiles with plain ground. Ctrl+Z undoes it."
            : "The selection is already plain ground.");
        return true;
    }

    private int FillSelectedTilesWithGround166(bool clearTrees)
    {
        if (_currentMap == null || string.IsNullOrEmpty(_currentMapKey))
        {
            return 0;
        }

        var map = _currentMap;
        var key = _currentMapKey;
        // The tileset's own grass variants.
        var grass = TerrainCatalog.GrassVariants(map.TilesetId);
        _bgOverrides[key] = map.BG;
        var changed = 0;
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = -1;
        var maxY = -1;
        // Sorting by the packed value visits cells row by row, since y sits in the high bits.
        foreach (var pick in _selectedTiles.OrderBy(static i => i))
        {
            var x = pick & 0xFFFF;
            var y = (pick >> 16) & 0xFFFF;
            if (x >= _currentMapWidth || y >= _currentMapHeight)
            {
                continue;
            }

            var previous = map.GetBg(x, y);
            // With clearTrees false the cell's upper bits stay. The low bits take a grass variant
            // chosen by position.
            var candidate = (ushort)((clearTrees ? 0 : previous & UpperNonFlipMask) |
                grass[AutoTileBrush.Variant(x, y) % grass.Length]);
            // A cell already holding its ground value is skipped and not counted, so repeating a
            // delete reports zero.
            if (candidate == previous)
            {
                continue;
            }

            // The undo snapshot is taken once, before the first real change, so a fill that
            // changes nothing adds no undo entry.
            if (changed == 0)
            {
                RecordUndoSnapshot(key);
            }

            map.SetBg(x, y, candidate);
            changed++;
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        // Only the box around the changed cells is redrawn.
        if (changed > 0)
        {
            TerrainEditRefresh166(minX, minY, maxX, maxY);
        }

        return changed;
    }

    /// <summary>Paste the buffer with its top-left corner on the
    /// clicked tile — one undo entry, with the overflow refusal done
    /// up front so nothing half-applies. Tiles are converted between
    /// tilesets 0 to 6 when source and target differ.</summary>
    private bool TryPasteTileBufferAt166(int destX, int destY)
    {
        _pasteRefusal = null;
        if (!_editTiles || _tileCopyBuffer == null ||
            _tileCopyWidth <= 0 || _tileCopyHeight <= 0)
        {
            return false;
        }

        if (_currentMap?.BG == null || string.IsNullOrEmpty(_currentMapKey))
        {
            return false;
        }

        if (destX < 0 || destY < 0 ||
            destX >= _currentMapWidth || destY >= _currentMapHeight)
        {
            return false;
        }

        // This is checked before any write, so a paste that crosses the edge changes nothing and
        // sets the refusal text. For example, a 4 × 3 buffer at (62,10) on a 64-wide map needs
        // columns 62 to 65 and is refused.
        if (destX + _tileCopyWidth > _currentMapWidth ||
            destY + _tileCopyHeight > _currentMapHeight)
        {
            _pasteRefusal =
                $"The copied terrain ({_tileCopyWidth} × {_tileCopyHeight} tiles) does not fit " +
                "there: it would cross the map edge. Choose a destination further up or left.";
            return false;
        }

        var map = _currentMap;
        var key = _currentMapKey;
        var source = _tileCopySourceTileset;
        var target = map.TilesetId;
        // Tiles are converted only when both tilesets are in 0 to 6 and they differ. Otherwise
        // they are pasted unchanged.
        var convert = source is >= 0 and <= 6 && target is >= 0 and <= 6 &&
            source != target
            ? TerrainConversion()
            : null;
        // One-ground rule: a tile that would make an occupied walkable
        // cell unwalkable is skipped, and the paste count reports the
        // skips instead of burying units.
        var catalog = TerrainRules();
        // Occupied cells are gathered once, before the loop, so they reflect the map as it was
        // before the paste.
        var occupied = MapFix166.GroundCheck
            ? AutoTileBrush.Occupied(map)
            : null;
        var retain = _terrainPasteMode == 1;
        var placed = 0;
        var skipped = 0;
        var changed = false;
        // The buffer must match the copied dimensions exactly.
        if (Fix167Map.ClipboardMask &&
            _tileCopyBuffer.Length !=
                (long)_tileCopyWidth * _tileCopyHeight)
        {
            return false;
        }

        var mask = TileCopyMask167;
        for (var j = 0; j < _tileCopyHeight; j++)
        {
            for (var i = 0; i < _tileCopyWidth; i++)
            {
                var source0 = (j * _tileCopyWidth) + i;
                // Cells outside the mask leave the destination untouched.
                if (mask != null && !mask[source0])
                {
                    continue;
                }

                var x = destX + i;
                var y = destY + j;
                var candidate = _tileCopyBuffer[source0];
                if (convert != null)
                {
                    try
                    {
                        candidate = convert.ConvertTile(
                            candidate, source, target);
                    }
                    catch (InvalidDataException)
                    {
                        // a tile the converter cannot map is pasted as-is
                    }
                }

                var current = map.GetBg(x, y);
                if (retain)
                {
                    // Only the terrain field changes; the cell's
                    // existing upper bits stay as they were.
                    candidate = (ushort)(
                        (candidate & BaseTileIdMask) | (current & UpperNonFlipMask));
                    // Trees never land on a tile the target terrain
                    // cannot walk: keep the body and drop the canopy.
                    if (MapFix166.TreeDrop &&
                        (candidate & UpperNonFlipMask) != 0 &&
                        !catalog.Walkable(target, (ushort)(candidate & BaseTileIdMask)))
                    {
                        candidate &= BaseTileIdMask;
                    }
                }

                // Only a change from walkable to unwalkable on an occupied cell is skipped. A cell
                // that is already unwalkable may still be retiled.
                if (occupied != null && occupied.Contains(new MapPoint(x, y)) &&
                    !catalog.Walkable(target, candidate) &&
                    catalog.Walkable(target, current))
                {
                    skipped++;
                    continue;
                }

                // placed counts every cell written, including cells that already held the same
                // value.
                placed++;
                if (current != candidate)
                {
                    // The override and the undo snapshot are taken just before the first write, so
                    // a paste that changes nothing adds no undo entry.
                    if (!changed)
                    {
                        _bgOverrides[key] = map.BG;
                        RecordUndoSnapshot(key);
                        changed = true;
                    }

                    map.SetBg(x, y, candidate);
                }
            }
        }

        var notice = T166($"Pasted {placed} terrain tiles at {destX},{destY}.");
        if (convert != null)
        {
            notice += " " + T166("The tiles were converted to this map's terrain set.");
        }

        if (skipped > 0)
        {
            notice += " " + T166($"{skipped} tiles kept under units or buildings.");
        }

        MapNote(notice);

        if (changed)
        {
            // The whole paste rectangle is refreshed, not just the cells that changed.
            TerrainEditRefresh166(
                destX, destY,
                destX + _tileCopyWidth - 1,
                destY + _tileCopyHeight - 1);
        }

        return true;
    }

    private void TerrainPasteMode_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (sender is ComboBox box)
        {
            // SelectedIndex is -1 when nothing is selected, and that maps to mode 0.
            _terrainPasteMode = Math.Max(0, box.SelectedIndex);
        }
    }

    /// <summary>Map-visible edit → the smallest correct refresh: the
    /// targeted RedrawBaseRegion166 plus the tile-overlay refresh, or
    /// a full viewport redraw when the targeted one fails.</summary>
    private void TerrainEditRefresh166(int x0, int y0, int x1, int y1)
    {
        if (!MapFix166.TargetedRefresh || _currentMap == null)
        {
            RenderMap();
            return;
        }

        if (RedrawBaseRegion166(x0, y0, x1, y1))
        {
            RenderTileOverlayOnly();
            // The diagnostics overlay must not linger over retiled
            // cells until pan/zoom.
            RenderAdvancedDiagnosticsOverlay();
        }
        else
        {
            RenderViewport();
        }

        if (_minimapWindow != null)
        {
            UpdateMinimapPreview();
        }

        UpdateTileSelectionVisuals();
        UpdateUndoRedoUi();
        UpdateDocumentStatus();
    }

    /// <summary>Queue one tile of a live paint's redraw — extending
    /// the pending coalesced window so a burst costs ONE targeted
    /// redraw (flush at the end). False (flag off or base bitmap
    /// gone) leaves the caller's whole-map redraw in charge.</summary>
    private bool QueueDirtyTile166(int x, int y)
    {
        if (!MapFix166.DirtyRedraw || _mapBaseBitmap == null ||
            _currentMap == null)
        {
            return false;
        }

        // For example, paints at (3,4) and then (7,2) before a frame leave the window (3,2)–(7,4).
        _dirtyTiles166 = _dirtyTiles166 is { } d
            ? (Math.Min(d.X0, x), Math.Min(d.Y0, y),
                Math.Max(d.X1, x), Math.Max(d.Y1, y))
            : (x, y, x, y);
        if (!_dirtyQueued166)
        {
            _dirtyQueued166 = true;
            // Render priority: coalesces every paint queued before
            // the next frame.
            Dispatcher.BeginInvoke(FlushDirtyTiles166,
                DispatcherPriority.Render);
        }

        return true;
    }

    private void FlushDirtyTiles166()
    {
        // The flag is cleared first, so a tile queued during this flush schedules a fresh flush.
        _dirtyQueued166 = false;
        if (_dirtyTiles166 is not { } dirty)
        {
            return;
        }

        var (x0, y0, x1, y1) = dirty;
        _dirtyTiles166 = null;
        if (!RedrawBaseRegion166(x0, y0, x1, y1))
        {
            // Render scale changed, map switched, or the base render
            // failed: fall back to the viewport redraw.
            QueueViewportRender();
        }
    }

    /// <summary>Redraw the base bitmap for a tile rectangle plus a
    /// one-tile margin, rendering over a further one-tile ring so the
    /// edges match a whole-map redraw. False when the bitmap geometry
    /// does not match the viewport.</summary>
    internal bool RedrawBaseRegion166(int x0, int y0, int x1, int y1)
    {
        try
        {
            if (_mapBaseBitmap == null || _currentMap == null ||
                _pal == null || _tiles == null)
            {
                return false;
            }

            // Bitmap ↔ viewport geometry, checked rather than assumed.
            var rect = _renderRegion;
            var scale = _renderScale;
            var width = _mapBaseBitmap.PixelWidth;
            var height = _mapBaseBitmap.PixelHeight;
            // The base bitmap must match the render region at this scale, and a tile must cover a
            // whole number of pixels. Scale 0.5 gives 16 px per tile; scale 0.3 gives 9.6 and
            // returns false.
            if (width != (int)Math.Ceiling(rect.Width * scale) ||
                height != (int)Math.Ceiling(rect.Height * scale) ||
                Math.Abs((32 * scale) - Math.Round(32 * scale)) >
                1e-9)
            {
                return false;
            }

            // Tile coordinates times 32 give render-region units, with one extra tile on each
            // side. For example, tiles 5 to 6 give 128 to 256, which covers tiles 4 to 7.
            var area = new System.Windows.Rect(
                (x0 - 1) * 32,
                (y0 - 1) * 32,
                (x1 - x0 + 3) * 32,
                (y1 - y0 + 3) * 32);
            area.Intersect(rect);
            // None of the region is in view, so there is nothing to redraw and no fallback is
            // needed.
            if (area.IsEmpty)
            {
                return true;
            }

            // The strip is rendered one tile wider on each side than the area written back, so the
            // neighbours seen by the terrain and cliff steps match a whole-map render. Only the
            // inner area is copied out.
            var redraw = new System.Windows.Rect(
                area.X - 32, area.Y - 32,
                area.Width + 64, area.Height + 64);
            redraw.Intersect(rect);
            // Clamp in double before converting to pixels.
            var bounds0 = Math.Max(
                0, (int)Math.Floor((redraw.Left - rect.X) * scale));
            var bounds1 = Math.Max(
                0, (int)Math.Floor((redraw.Top - rect.Y) * scale));
            var bounds2 = Math.Min(
                width, (int)Math.Ceiling((redraw.Right - rect.X) * scale));
            var bounds3 = Math.Min(
                height, (int)Math.Ceiling((redraw.Bottom - rect.Y) * scale));
            // With rect.X at 0 and scale 0.5, the redraw edge 96 gives bounds0 = 48 and the area
            // edge 128 gives update0 = 64, so the crop starts 16 pixels into the strip.
            var update0 = Math.Max(
                0, (int)Math.Floor((area.Left - rect.X) * scale));
            var update1 = Math.Max(
                0, (int)Math.Floor((area.Top - rect.Y) * scale));
            var update2 = Math.Min(
                width, (int)Math.Ceiling((area.Right - rect.X) * scale));
            var update3 = Math.Min(
                height, (int)Math.Ceiling((area.Bottom - rect.Y) * scale));
            // A box that rounds down to no pixels counts as done.
            if (bounds2 <= bounds0 || bounds3 <= bounds1 ||
                update2 <= update0 || update3 <= update1)
            {
                return true;
            }

            using var strip = new SKBitmap(
                bounds2 - bounds0,
                bounds3 - bounds1,
                SKColorType.Bgra8888,
                SKAlphaType.Premul);
            using (var surface = new SKCanvas(strip))
            {
                // The canvas is shifted so the strip's origin sits at pixel (bounds0, bounds1) of
                // the full bitmap before the viewport transform applies.
                surface.Clear(SKColors.Black);
                surface.Translate(-bounds0, -bounds1);
                TransformViewport(surface);
                DrawTerrain(
                    surface,
                    _currentMap,
                    new SKRect(
                        (float)redraw.Left,
                        (float)redraw.Top,
                        (float)redraw.Right,
                        (float)redraw.Bottom));
            }

            // Same post-terrain step as the full render.
            CliffQuilt(
                strip,
                _currentMap,
                new System.Windows.Rect(
                    rect.X + (bounds0 / scale),
                    rect.Y + (bounds1 / scale),
                    strip.Width / scale,
                    strip.Height / scale),
                scale);

            // Crop inside the strip bitmap and write through a byte
            // array.
            var stride = strip.RowBytes;
            var cropW = update2 - update0;
            var cropH = update3 - update1;
            var pixels = strip.GetPixelSpan();
            // Bgra8888 uses four bytes per pixel. The crop is packed with no row padding, so its
            // stride is cropW * 4, while source rows advance by RowBytes.
            var crop = new byte[cropW * 4 * cropH];
            for (var row = 0; row < cropH; row++)
            {
                var sourceRow = pixels.Slice(
                    ((update1 - bounds1 + row) * stride) +
                    ((update0 - bounds0) * 4),
                    cropW * 4);
                sourceRow.CopyTo(
                    crop.AsSpan(row * cropW * 4, cropW * 4));
            }

            _mapBaseBitmap.WritePixels(
                new System.Windows.Int32Rect(update0, update1, cropW, cropH),
                crop,
                cropW * 4,
                0);
            _dirtyRedraws166++;
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or
                OverflowException)
        {
            // Any of these three exceptions returns false, so the caller falls back to a wider
            // redraw.
            return false;
        }
    }

    /// <summary>The ground-placement check: the blocked reason for
    /// placing the unit at the cell, or null. Null whenever the check
    /// is off, no map or tile archive is loaded, or the id is out of
    /// range.</summary>
    private string? GroundProblem166(
        int id,
        int x,
        int y,
        ISet<int>? moving = null)
    {
        if (!MapFix166.GroundCheck || _currentMap == null ||
            _tilesArc == null || id is < 1 or > 39)
        {
            return null;
        }

        try
        {
            return MapFix166.PlacementProblem(
                _currentMap,
                TerrainRules(),
                id, x, y,
                MapFix166.OccupiedCells(_currentMap, moving));
        }
        catch (InvalidOperationException)
        {
            // Left to the commit's always-on check.
            return null;
        }
    }

    /// <summary>True while Shift is held.</summary>
    private static bool PlacementForced166 =>
        (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    /// <summary>True when a single-tile terrain change would make an
    /// occupied walkable cell unwalkable. An already unwalkable cell,
    /// an empty cell, and a no-op retile are never blocked.</summary>
    private bool TerrainChangeBlocked166(
        int x,
        int y,
        ushort current,
        ushort next,
        HashSet<MapPoint>? occupied)
    {
        if (!MapFix166.GroundCheck || _currentMap == null ||
            occupied == null || !occupied.Contains(new MapPoint(x, y)))
        {
            return false;
        }

        var catalog = TerrainRules();
        return !catalog.Walkable(_currentMap.TilesetId, next) &&
               catalog.Walkable(_currentMap.TilesetId, current);
    }

    /// <summary>On terrain that cannot be walked, the canopy drops and
    /// the plain body stays. Walkable terrain keeps its trees.</summary>
    private ushort DropTreesOnBlocked166(ushort value)
    {
        if (!MapFix166.TreeDrop || (value & UpperNonFlipMask) == 0 ||
            _currentMap == null || _tilesArc == null)
        {
            return value;
        }

        // Walkability is judged on the base tile alone, with the upper bits masked off.
        return TerrainRules().Walkable(
            _currentMap.TilesetId,
            (ushort)(value & BaseTileIdMask))
            ? value
            : (ushort)(value & BaseTileIdMask);
    }

    /// <summary>The map's validation errors keyed by area + message,
    /// not position, so pre-existing defects can be told apart.</summary>
    private static HashSet<string> ValidationErrors166(PwarMap map) =>
        MapIntegrityValidator.Validate(map)
            .Issues.Where(i => i.Severity ==
                MapIntegrityValidator.Severity.Error)
            .Select(i => i.Area + "\x1" + i.Message)
            .ToHashSet();

    /// <summary>
    /// The first validation error not in <paramref name="before"/>, or
    /// null. With the edit check off, an empty string when the map has
    /// any error.
    /// </summary>
    private string? NewValidationError166(
        HashSet<string>? before,
        PwarMap map) =>
        !MapFix166.EditCheck
            ? MapIntegrityValidator.Validate(map).ErrorCount > 0 ? "" : null
            : ValidationErrors166(map).FirstOrDefault(e =>
                before == null || !before.Contains(e))?.Replace("\x1", ": ");
}
