/*
 * Grows a destination tileset for cross-tileset paste, warns about tileset size before a save, and
 * runs the drag strokes of the terrain brush, asset brush and eraser. For paste, source ids that
 * the cached remap cannot place are hashed, deduplicated and appended to the destination tileset
 * up to a game-safe cap. The archive is then rewritten, and the remap cache is cleared and
 * rebuilt. Each brush follows one cycle: Begin* calls CompleteBrushGestures, resets its last-tile
 * and per-stroke fields and captures the mouse; each sample goes through ApplyBrushSample to a
 * per-point method that ignores repeats of the same tile; End* refreshes and Reset* clears state
 * and releases capture. The remaining helpers derive row strides and walk linked records for item
 * lookups.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Counts the used source ids that the remap cannot place: ids outside BaseBySource, or ids
    /// whose mapped base id is negative or above BaseTileIdMask. Each path returns true, so callers
    /// read the count from missing.
    /// </summary>
    private static bool TryGetMissingCountForUsedIds(
        TilesetPasteRemap remap,
        HashSet<int> usedSourceIds,
        out int missing)
    {
        missing = 0;
        // A null remap, a null set or an empty set gives missing 0.
        if (remap is null || usedSourceIds is null || usedSourceIds.Count == 0)
        {
            return true;
        }
        // A null BaseBySource is treated as empty, so every used id then counts as missing.
        int[] baseBySource = remap.BaseBySource ?? Array.Empty<int>();
        foreach (int sourceId in usedSourceIds)
        {
            if (sourceId < 0 || sourceId >= baseBySource.Length ||
                baseBySource[sourceId] < 0 || baseBySource[sourceId] > BaseTileIdMask)
            {
                missing++;
            }
        }
        return true;
    }

    /// <summary>
    /// Appends the source tiles that the paste needs but the destination lacks to the end of the
    /// destination tileset, writes them back into the tiles archive, and rebuilds the remap. It
    /// returns true with addedTiles and unresolvedAfterAdd set, and error may still hold a capacity
    /// warning after a partial add. It returns false on read or range errors, when the destination
    /// is already at the cap, or when no tile could be taken. capacityLimited reports whether the
    /// cap cut the add short.
    /// </summary>
    private bool TryExpandDestinationTilesetForPaste(
        int sourceTileset,
        int destinationTileset,
        HashSet<int> usedSourceIds,
        IReadOnlyDictionary<int, int> usedSourceIdCounts,
        out int addedTiles,
        out int unresolvedAfterAdd,
        out bool capacityLimited,
        out string error)
    {
        addedTiles = 0;
        unresolvedAfterAdd = 0;
        capacityLimited = false;
        error = string.Empty;
        // With nothing used there is nothing to add, so this returns success with every output at
        // zero.
        if (usedSourceIds is null || usedSourceIds.Count == 0)
        {
            return true;
        }
        if (_tilesArc is null)
        {
            error = "Tiles archive (_PWAR09.TRC) is not loaded.";
            return false;
        }
        if (!TryGetOrBuildTilesetPasteRemap(sourceTileset, destinationTileset, out TilesetPasteRemap? initialRemap, out error))
        {
            return false;
        }

        // Only ids inside BaseBySource whose mapping is invalid are taken here. They are ordered
        // by use count descending, with absent or non-positive counts ranked as 1, then by id. For
        // example, counts {7:3, 2:3, 9:1} give the order 2, 7, 9, so the most-used tiles get the
        // limited free slots first.
        List<int> missingIds = usedSourceIds
            .Where(id => id >= 0 && id < initialRemap.BaseBySource.Length &&
                         (initialRemap.BaseBySource[id] < 0 || initialRemap.BaseBySource[id] > BaseTileIdMask))
            .OrderByDescending(id => usedSourceIdCounts is not null && usedSourceIdCounts.TryGetValue(id, out int count) && count > 0 ? count : 1)
            .ThenBy(id => id)
            .ToList();

        if (missingIds.Count == 0)
        {
            return true;
        }
        if (!TryReadTilesetBytesForRemap(sourceTileset, out byte[]? sourceBytes, out int sourceCount, out error))
        {
            return false;
        }
        if (!TryReadTilesetBytesForRemap(destinationTileset, out byte[]? dstBytes, out int dstCount, out error))
        {
            return false;
        }
        // sourceLimit bounds which source ids can be read. The destination count and its cap are
        // both clamped to MaxBaseTileCount, and the cap is further clamped to
        // ConservativeGameSafeTilesetLimit.
        int sourceLimit = Math.Min(sourceCount, MaxBaseTileCount);
        int destinationCount = Math.Min(dstCount, MaxBaseTileCount);
        int destLimit = Math.Min(MaxBaseTileCount, ConservativeGameSafeTilesetLimit);
        // A destination already at or over the cap gets nothing added, and every missing id is
        // reported as unresolved.
        if (destinationCount >= destLimit)
        {
            capacityLimited = true;
            unresolvedAfterAdd = missingIds.Count;
            error =
                $"Receiving tileset TS{destinationTileset} has {destinationCount} tiles. " +
                $"Game-safe limit is {destLimit}; auto-add is blocked to avoid in-game crashes. " +
                $"Needed {missingIds.Count}, free 0, added 0, unresolved {missingIds.Count}.";
            return false;
        }
        // For example, with destLimit 1000 and 990 existing tiles, at most 10 tiles can be
        // appended.
        int freeSlots = destLimit - destinationCount;
        if (freeSlots <= 0)
        {
            capacityLimited = true;
            unresolvedAfterAdd = missingIds.Count;
            error = $"Not enough space in receiving tileset TS{destinationTileset}. Needed {missingIds.Count}, free 0, added 0, unresolved {missingIds.Count}. (Game-safe limit: {destLimit})";
            return false;
        }

        var missingTiles = new List<int>(Math.Min(missingIds.Count, freeSlots));
        // Groups chosen ids by SHA-1 hex so that identical source tiles are detected without
        // comparing every pair.
        var byDeterministicHash = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        foreach (int id in missingIds)
        {
            // Ids past the source tileset are skipped, and they stay unresolved.
            if (id < 0 || id >= sourceLimit)
            {
                continue;
            }
            int absolute = id * TileByteSize;
            ReadOnlySpan<byte> sourceTile = sourceBytes.AsSpan(absolute, TileByteSize);
            string hash = ComputeTileHash(sourceTile);
            bool duplicate = false;
            // A matching hash is confirmed byte by byte, so only truly identical tiles are treated
            // as duplicates. An identical tile already queued is not appended a second time.
            if (byDeterministicHash.TryGetValue(hash, out List<int>? knownIds))
            {
                foreach (int knownId in knownIds)
                {
                    int knownAbsolute = knownId * TileByteSize;
                    ReadOnlySpan<byte> knownTile = sourceBytes.AsSpan(knownAbsolute, TileByteSize);
                    if (sourceTile.SequenceEqual(knownTile))
                    {
                        duplicate = true;
                        break;
                    }
                }
            }
            if (duplicate)
            {
                continue;
            }
            missingTiles.Add(id);
            if (!byDeterministicHash.TryGetValue(hash, out knownIds))
            {
                knownIds = new List<int>();
                byDeterministicHash[hash] = knownIds;
            }
            knownIds.Add(id);
            // Stops once the free slots are filled; the remaining ids stay unresolved.
            if (missingTiles.Count >= freeSlots)
            {
                break;
            }
        }
        // missingIds is non-empty here, and its first in-range id is always taken. Zero chosen
        // tiles therefore means every missing id lay outside the source bounds.
        if (missingTiles.Count <= 0)
        {
            unresolvedAfterAdd = missingIds.Count;
            error = $"Missing source tile ids are outside source tileset bounds for TS {sourceTileset}.";
            return false;
        }
        // Fewer tiles taken than needed, from the cap, out-of-range ids or duplicates, still goes
        // on to write the tiles that were taken. The warning travels in error while the method
        // returns true.
        if (missingTiles.Count < missingIds.Count)
        {
            capacityLimited = true;
            int unresolvedByCap = missingIds.Count - missingTiles.Count;
            error =
                $"Not enough space in receiving tileset TS{destinationTileset}. " +
                $"Needed {missingIds.Count}, free {freeSlots}, added {missingTiles.Count}, unresolved {unresolvedByCap}. " +
                $"(Game-safe limit: {destLimit})";
        }

        // The new tileset is the old tiles followed by the chosen ones in order. With 990 existing
        // tiles and 3 added, the new ids are 990, 991 and 992.
        var merged = new byte[(destinationCount + missingTiles.Count) * TileByteSize];
        Buffer.BlockCopy(dstBytes, 0, merged, 0, destinationCount * TileByteSize);
        int dest = destinationCount;
        foreach (int id in missingTiles)
        {
            Buffer.BlockCopy(sourceBytes, id * TileByteSize, merged, dest * TileByteSize, TileByteSize);
            dest++;
        }

        if (destinationTileset < 0 || destinationTileset >= TileIndexMap.Length)
        {
            error = $"Destination tileset {destinationTileset} is out of range.";
            return false;
        }
        int entryIndex = TileIndexMap[destinationTileset];
        if (entryIndex < 0 || entryIndex >= _tilesArc.Entries.Count)
        {
            error = $"Destination tileset entry index {entryIndex} is outside _PWAR09.TRC bounds.";
            return false;
        }
        TrcArchive.Entry dstEntry = _tilesArc.Entries[entryIndex];
        // The replacement key has the form "{entry name}#{entry index}" and is matched
        // case-insensitively.
        var replacements = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [$"{dstEntry.Name}#{entryIndex}"] = merged
        };
        // The rewritten archive bytes are reloaded. The remap cache is cleared because cached
        // remaps were built from the old tileset contents.
        byte[] updated = TrcArchiveWriter.ReplaceEntries(_tilesArc, replacements);
        _tilesArc = new TrcArchive(updated);
        _tilesetPasteRemapCache.Clear();
        // Keeps the partial-capacity warning, because error is reassigned below.
        string limitMessage = error;
        addedTiles = missingTiles.Count;

        if (TryGetOrBuildTilesetPasteRemap(sourceTileset, destinationTileset, out TilesetPasteRemap? rebuilt, out string rebuildError))
        {
            // The recount also treats ids outside the rebuilt BaseBySource as unresolved, which
            // missingIds above did not include.
            unresolvedAfterAdd = usedSourceIds.Count(id => id < 0 || id >= rebuilt.BaseBySource.Length ||
                                                       rebuilt.BaseBySource[id] < 0 ||
                                                       rebuilt.BaseBySource[id] > BaseTileIdMask);
            error = limitMessage;
            return true;
        }
        // The archive has already been replaced and addedTiles set at this point. A false return
        // here still leaves the appended tiles in place.
        error = string.IsNullOrWhiteSpace(limitMessage)
            ? rebuildError
            : limitMessage + " Remap rebuild failed (" + rebuildError + ").";
        return false;
    }

    /// <summary>
    /// Shows a capacity warning with a note on unresolved tiles. An empty message shows nothing,
    /// and any exception from the dialog is swallowed.
    /// </summary>
    private void ShowTilesetCapacityWarning(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        try
        {
            MessageBox.Show(
                this,
                message + Environment.NewLine +
                "Unresolved tiles keep their original IDs and may appear incorrect until more space is available.",
                "Tileset Capacity Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns whether the save may go on. It scans every map cell's base tile id against the
    /// tileset's tile count and against ConservativeGameSafeTilesetLimit, and asks the user only
    /// when something exceeds them. A missing map, an unreadable tileset, a zero size or any
    /// exception all count as permission to save.
    /// </summary>
    private bool ConfirmCurrentMapTilesetRuntimeCompatibilityBeforeSave()
    {
        try
        {
            if (_currentMap is null || _currentMap.BG is null || _currentMap.BG.Length < 2)
            {
                return true;
            }
            int tilesetId = _currentMap.TilesetId;
            if (!TryReadTilesetBytesForRemap(tilesetId, out _, out int tileCount, out _))
            {
                return true;
            }
            // The editor's current width and height take precedence, and the map's stored values
            // are used only when those are not positive.
            int width = _currentMapWidth > 0 ? _currentMapWidth : _currentMap.Width;
            int height = _currentMapHeight > 0 ? _currentMapHeight : _currentMap.Height;
            if (width <= 0 || height <= 0)
            {
                return true;
            }
            int mapTiles = width * height;
            int outOfRange = 0;
            int overGameSafe = 0;
            int maxSeen = -1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Only the base id bits are compared, so flags in the upper bits do not
                    // trigger the warning.
                    int tileId = _currentMap.GetBg(x, y) & BaseTileIdMask;
                    if (tileId > maxSeen)
                    {
                        maxSeen = tileId;
                    }
                    if (tileId >= tileCount)
                    {
                        outOfRange++;
                    }
                    if (tileId >= ConservativeGameSafeTilesetLimit)
                    {
                        overGameSafe++;
                    }
                }
            }
            // A tileset larger than the safe limit warns even when no cell uses the high ids.
            bool tilesetOverSafe = tileCount > ConservativeGameSafeTilesetLimit;
            if (!tilesetOverSafe && outOfRange <= 0 && overGameSafe <= 0)
            {
                return true;
            }

            var msg = new StringBuilder();
            msg.AppendLine($"Current map uses TS{tilesetId} with {tileCount} tile(s).");
            msg.AppendLine($"Highest tile id in map: {maxSeen}.");
            if (tilesetOverSafe)
            {
                msg.AppendLine($"Tileset size exceeds conservative game-safe limit ({ConservativeGameSafeTilesetLimit}).");
            }
            if (overGameSafe > 0)
            {
                msg.AppendLine($"Map contains {overGameSafe}/{mapTiles} tile placements with id >= {ConservativeGameSafeTilesetLimit}.");
            }
            if (outOfRange > 0)
            {
                msg.AppendLine($"Map contains {outOfRange}/{mapTiles} tile placements outside TS{tilesetId} bounds (>= {tileCount}).");
            }
            msg.AppendLine();
            msg.Append("This can make the map load in the editor but crash in the original game. Save anyway?");

            // The save goes on only when the user answers Yes.
            return MessageBox.Show(
                this,
                msg.ToString(),
                "Tileset Compatibility Warning",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Adds destinationId to index under the hash of the destination tile after the given flips,
    /// paired with flipXor. A lookup by the hash of another tile can then find destination ids
    /// whose flipped form matches it. workBuffer is overwritten on each call and must hold at least
    /// TileByteSize bytes. Matches here rest on the hash alone.
    /// </summary>
    private static void AddTransformedDestinationCandidate(
        Dictionary<string, List<(int Id, ushort FlipXor)>> index,
        ReadOnlySpan<byte> destinationTile,
        int destinationId,
        bool flipH,
        bool flipV,
        ushort flipXor,
        byte[] workBuffer)
    {
        CopyFlippedTile(destinationTile, workBuffer, flipH, flipV);

        string hash = ComputeTileHash(workBuffer.AsSpan(0, TileByteSize));
        if (!index.TryGetValue(hash, out List<(int Id, ushort FlipXor)>? ids))
        {
            ids = new List<(int Id, ushort FlipXor)>();
            index[hash] = ids;
        }
        ids.Add((destinationId, flipXor));
    }

    /// <summary>
    /// Writes the tile into destination as a 32 by 32 byte grid stored row by row, mirrored
    /// horizontally and/or vertically. With no flip, the bytes are copied directly.
    /// </summary>
    private static void CopyFlippedTile(ReadOnlySpan<byte> sourceTile, byte[] destination, bool flipH, bool flipV)
    {
        if (!flipH && !flipV)
        {
            sourceTile.CopyTo(destination.AsSpan(0, TileByteSize));
            return;
        }

        for (int row = 0; row < 32; row++)
        {
            // With both flips, destination byte 0 reads source index 31*32+31 = 1023. With flipH
            // alone, destination byte 0 reads source byte 31.
            int sourceRow = flipV ? (31 - row) : row;
            int sourceIndex = sourceRow * 32;
            int destIndex = row * 32;
            for (int col = 0; col < 32; col++)
            {
                int sourceCol = flipH ? (31 - col) : col;
                destination[destIndex + col] = sourceTile[sourceIndex + sourceCol];
            }
        }
    }

    /// <summary>
    /// Reads the raw bytes of a tileset through TileIndexMap and the tiles archive, and derives the
    /// tile count. On any failure bytes is empty, tileCount is 0 and error explains the failure.
    /// </summary>
    private bool TryReadTilesetBytesForRemap(int tilesetId, out byte[] bytes, out int tileCount, out string error)
    {
        bytes = Array.Empty<byte>();
        tileCount = 0;
        error = string.Empty;
        if (_tilesArc is null)
        {
            error = "Tiles archive (_PWAR09.TRC) is not loaded.";
            return false;
        }
        if (tilesetId < 0 || tilesetId >= TileIndexMap.Length)
        {
            error = $"Tileset {tilesetId} is out of range.";
            return false;
        }
        int tileEntry = TileIndexMap[tilesetId];
        if (tileEntry < 0 || tileEntry >= _tilesArc.Entries.Count)
        {
            error = $"Tileset {tilesetId} is missing in _PWAR09.TRC.";
            return false;
        }

        bytes = _tilesArc.ReadEntryBytes(_tilesArc.Entries[tileEntry]);
        // A length that is not a whole number of tiles is rejected rather than truncated.
        if ((bytes.Length % TileByteSize) != 0)
        {
            error = $"Tileset {tilesetId} has invalid size {bytes.Length} (not divisible by {1024}).";
            return false;
        }

        tileCount = bytes.Length / TileByteSize;
        if (tileCount <= 0)
        {
            error = $"Tileset {tilesetId} has no tiles.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the SHA-1 of the bytes as 40 uppercase hex characters, used as a dictionary key.
    /// Equal keys are still confirmed by byte comparison where exactness matters.
    /// </summary>
    private static string ComputeTileHash(ReadOnlySpan<byte> source)
    {
        Span<byte> hash = stackalloc byte[20];
        SHA1.HashData(source, hash);
        return Convert.ToHexString(hash);
    }

        /// <summary>
        /// True when keyboard focus is on a text-entry control or a combo box or its item. TextBox
        /// and RichTextBox derive from TextBoxBase, so the first test already covers them.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            DependencyObject? focused = Keyboard.FocusedElement as DependencyObject;
            if (focused is null)
            {
                return false;
            }
            return focused is TextBoxBase ||
                   focused is TextBox ||
                   focused is RichTextBox ||
                   focused is PasswordBox ||
                   focused is ComboBox ||
                   focused is ComboBoxItem;
        }

        /// <summary>
        /// Calls Undo_Click only when the active map has at least one undo entry, and returns
        /// whether it did.
        /// </summary>
        private bool TryUndoFromHotkey()
        {
            string mapKey = GetActiveMapKey();
            if (string.IsNullOrEmpty(mapKey))
            {
                return false;
            }
            if (!_undoRedoByMapKey.TryGetValue(mapKey, out UndoRedoState? state) || state.Undo.Count == 0)
            {
                return false;
            }
            Undo_Click(this, new RoutedEventArgs());
            return true;
        }
        /// <summary>
        /// Ends the terrain stroke. The last tile is reset to -1 so that the next stroke's first
        /// sample is never mistaken for a repeat. Mouse capture is released only if the image holds
        /// it, and errors are ignored.
        /// </summary>
        private void ResetTileBrushDragState()
        {
            ClearBrushStroke(BrushStrokeKind.Terrain);
            _tileBrushDragActive = false;
            _tileBrushRecordedUndo = false;
            _tileBrushLastTileX = -1;
            _tileBrushLastTileY = -1;
            _tileBrushPaintedCount = 0;
            try
            {
                if (MapImage is not null && MapImage.IsMouseCaptured)
                {
                    MapImage.ReleaseMouseCapture();
                }
            }
            catch
            {
            }
        }

        private void ResetAssetBrushDragState()
        {
            ClearBrushStroke(BrushStrokeKind.Asset);
            _assetBrushDragActive = false;
            _assetBrushLastTileX = -1;
            _assetBrushLastTileY = -1;
            try
            {
                if (MapImage is not null && MapImage.IsMouseCaptured)
                {
                    MapImage.ReleaseMouseCapture();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts an asset-brush drag only in edit mode outside tile editing with the asset brush
        /// on. A missing asset or a tile asset shows a hint and cancels instead.
        /// </summary>
        private void BeginAssetBrush(MouseButtonEventArgs e)
        {
            if (!_editMode || _editTiles || !_assetBrushEnabled)
            {
                return;
            }
            if (!_activePlacementAsset.HasValue ||
                _activePlacementAsset.Value.Kind == AssetKind.Tile)
            {
                try
                {
                    if (PropText is not null)
                    {
                        MapNote(MapFix166.Texts ? "Paint assets: choose a unit, building, tree or item in the library first." : "Edit mode: pick a unit/building/tree/item in Assets to use the brush.");
                    }
                }
                catch
                {
                }
                ResetAssetBrushDragState();
                return;
            }
            if (_currentMap is null || MapImage?.Source is null)
            {
                return;
            }

            // Ends any other brush gesture before this one takes over the shared mouse capture.
            CompleteBrushGestures();
            _assetBrushDragActive = true;
            _assetBrushLastTileX = -1;
            _assetBrushLastTileY = -1;
            try
            {
                // Capture keeps move events coming to MapImage while the pointer leaves it during
                // the drag.
                MapImage?.CaptureMouse();
            }
            catch
            {
            }

            // Places at the press position at once, so a click without a drag still places one
            // asset.
            BrushPlaceAt(e.GetPosition(MapImage));
        }

        private void EndAssetBrush()
        {
            if (!_assetBrushDragActive)
            {
                return;
            }

            ResetAssetBrushDragState();
        }

        private void ResetEraserDragState()
        {
            ClearBrushStroke(BrushStrokeKind.Eraser);
            _eraseDragActive = false;
            _eraseLastTileX = -1;
            _eraseLastTileY = -1;
            try
            {
                if (MapImage is not null && MapImage.IsMouseCaptured)
                {
                    MapImage.ReleaseMouseCapture();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts an eraser drag under the same mode checks as the asset brush, then erases at the
        /// press position.
        /// </summary>
        private void BeginEraser(MouseButtonEventArgs e)
        {
            if (!_editMode || _editTiles || !_eraseToolEnabled)
            {
                return;
            }

            // MAP_EDITOR_FINAL12_STROKE_COMPLETION_FIX: eraser shares the same documented gesture.
            CompleteBrushGestures();
            _eraseDragActive = true;
            _eraseLastTileX = -1;
            _eraseLastTileY = -1;
            try
            {
                MapImage?.CaptureMouse();
            }
            catch
            {
            }
            EraseAt(e.GetPosition(MapImage));
        }

        private void EndEraser()
        {
            if (!_eraseDragActive)
            {
                return;
            }
            ResetEraserDragState();
        }


        private void EraseAt(Point pos)
        {
            ApplyBrushSample(BrushStrokeKind.Eraser, pos, _eraseDragActive, EraseBrushPoint);
        }

        /// <summary>
        /// Called for each sample of an erase stroke, so the mode is checked again each time. A
        /// sample on the same tile as the previous one is ignored, which removes at most one asset
        /// per tile crossing. Exceptions are swallowed so that a bad sample does not end the drag.
        /// </summary>
        private void EraseBrushPoint(Point pos)
        {
            try
            {
                if (!_editMode || _editTiles || !_eraseToolEnabled)
                {
                    return;
                }
                if (_currentMap is null)
                {
                    return;
                }
                if (_currentMapWidth <= 0 || _currentMapHeight <= 0)
                {
                    return;
                }
                if (!TryGetMapTileAtPoint(pos.X, pos.Y, out int tx, out int ty))
                {
                    return;
                }
                if (tx == _eraseLastTileX && ty == _eraseLastTileY)
                {
                    return;
                }
                _eraseLastTileX = tx;
                _eraseLastTileY = ty;
                TryRemoveAssetAtClick(pos.X, pos.Y);
            }
            catch
            {
            }
        }

        private void BrushPlaceAt(Point pos)
        {
            ApplyBrushSample(BrushStrokeKind.Asset, pos, _assetBrushDragActive, PlaceBrushPoint);
        }

        /// <summary>
        /// Called for each sample of an asset stroke. It rejects tile assets and repeats of the
        /// last tile, then places with brushMode set.
        /// </summary>
        private void PlaceBrushPoint(Point pos)
        {
            try
            {
                if (!_editMode || _editTiles || !_assetBrushEnabled)
                {
                    return;
                }
                if (!_activePlacementAsset.HasValue ||
                    _activePlacementAsset.Value.Kind == AssetKind.Tile)
                {
                    return;
                }
                if (_currentMap is null)
                {
                    return;
                }
                if (!TryGetMapTileAtPoint(pos.X, pos.Y, out int tx, out int ty))
                {
                    return;
                }
                if (tx == _assetBrushLastTileX && ty == _assetBrushLastTileY)
                {
                    return;
                }
                _assetBrushLastTileX = tx;
                _assetBrushLastTileY = ty;
                TryPlaceAssetAtClick(pos.X, pos.Y, brushMode: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a terrain stroke. Any tile-selection drag is cleared first, and a missing tile
        /// asset, map data or map key cancels the stroke. The tile-editing and brush flags are
        /// checked for each sample in PaintBrushPoint.
        /// </summary>
        private void BeginTileBrush(MouseButtonEventArgs e)
        {
            ResetTileSelectionDragState();

            if (!_activePlacementAsset.HasValue || _activePlacementAsset.Value.Kind != AssetKind.Tile)
            {
                try
                {
                    if (PropText is not null)
                    {
                        MapNote(MapFix166.Texts ? "Terrain: choose a terrain tile in the library (or Paint material) first." : "Edit tiles: pick a tile in Assets to use the brush.");
                    }
                }
                catch
                {
                }
                ResetTileBrushDragState();
                return;
            }
            if (_currentMap is null || _currentMap.BG is null || _currentMap.BG.Length < 2)
            {
                ResetTileBrushDragState();
                return;
            }
            if (string.IsNullOrEmpty(_currentMapKey))
            {
                ResetTileBrushDragState();
                return;
            }

            CompleteBrushGestures();
            _tileBrushDragActive = true;
            _tileBrushRecordedUndo = false;
            _tileBrushPaintedCount = 0;
            // Clears the per-stroke tallies, the lazily built occupied set and the changed-area
            // marker before the first sample.
            _brushOccupied166 = null;
            _tileBrushKept166 = 0;
            _tileBrushTreesChanged166 = false;
            _tileBrushArea166 = null;
            _tileBrushLastTileX = -1;
            _tileBrushLastTileY = -1;
            try
            {
                MapImage?.CaptureMouse();
            }
            catch
            {
            }

            BrushPaintAt(e.GetPosition(MapImage));
        }

        /// <summary>
        /// Finishes a terrain stroke: it reports the count, then redraws once for the whole stroke.
        /// Targeted mode flushes dirty tiles and redraws the overlay only if tree bits changed.
        /// Otherwise the whole map is redrawn.
        /// </summary>
        private void EndTileBrush()
        {
            if (!_tileBrushDragActive)
            {
                return;
            }
            try
            {
                if (_tileBrushPaintedCount > 0 &&
                    PropText is not null &&
                    _activePlacementAsset.HasValue)
                {
                    if (_activePlacementAsset.Value.Kind == AssetKind.Tile)
                    {
                        int id = _activePlacementAsset.Value.Id & BaseTileIdMask;
                        MapNote(MapFix166.Texts
                            ? $"Painted {_tileBrushPaintedCount} terrain tiles. Ctrl+Z undoes the stroke."
                            : $"Brush painted tile 0x{id:X3} on {_tileBrushPaintedCount} tiles.");
                    }
                }
            }
            catch
            {
            }
            // When cells were kept, this note follows the one above and reports the kept count.
            if (_tileBrushKept166 > 0)
            {
                MapNote($"Painted {_tileBrushPaintedCount} terrain tiles; {_tileBrushKept166} kept under units or buildings. Ctrl+Z undoes the stroke.");
            }

            // MAP_EDITOR_REBUILD_FINAL10: one merged region-limited refresh
            // for the whole stroke instead of one per drag sample.
            if (_tileBrushPaintedCount > 0)
            {
                try
                {
                    // _tileBrushArea166 is set together with each painted cell, so it is non-null
                    // whenever _tileBrushPaintedCount is above zero.
                    if (MapFix166.TargetedRefresh && _tileBrushArea166 is not null)
                    {
                        FlushDirtyTiles166();
                        if (_tileBrushTreesChanged166)
                        {
                            RenderTileOverlayOnly();
                        }
                        RenderAdvancedDiagnosticsOverlay();
                        UpdateUndoRedoUi();
                        UpdateDocumentStatus();
                    }
                    else
                    {
                        RenderMap();
                    }
                }
                catch
                {
                }
            }

            _brushOccupied166 = null;
            ResetTileBrushDragState();
        }

        private void BrushPaintAt(Point pos)
        {
            ApplyBrushSample(BrushStrokeKind.Terrain, pos, _tileBrushDragActive, PaintBrushPoint);
        }

        /// <summary>
        /// Paints the brush footprint around the tile under the pointer. Upper bits of each cell
        /// are kept and only the base id is replaced. Cells that come out unchanged are skipped,
        /// and cells that TerrainChangeBlocked166 refuses are counted as kept. Repeats of the last
        /// tile are ignored.
        /// </summary>
        private void PaintBrushPoint(Point pos)
        {
            try
            {
                if (!_editTiles || !_tileBrushEnabled)
                {
                    return;
                }
                if (!_activePlacementAsset.HasValue || _activePlacementAsset.Value.Kind != AssetKind.Tile)
                {
                    return;
                }
                if (_currentMap is null || _currentMap.BG is null || _currentMap.BG.Length < 2)
                {
                    return;
                }
                if (string.IsNullOrEmpty(_currentMapKey))
                {
                    return;
                }
                if (!TryGetMapTileAtPoint(pos.X, pos.Y, out int tx, out int ty))
                {
                    return;
                }
                if (tx == _tileBrushLastTileX && ty == _tileBrushLastTileY)
                {
                    return;
                }
                _tileBrushLastTileX = tx;
                _tileBrushLastTileY = ty;

                string mapKey = _currentMapKey;
                int baseTile = _activePlacementAsset.Value.Id & BaseTileIdMask;

                foreach ((int X, int Y) raw in RawBrushCells166(tx, ty))
                {
                    int x = raw.X;
                    int y = raw.Y;
                    ushort oldBg = _currentMap.GetBg(x, y);
                    // The new value keeps the old bits outside BaseTileIdMask, takes the pattern
                    // tile for this cell from BrushTileAt166, and then passes through
                    // DropTreesOnBlocked166.
                    ushort newBg = DropTreesOnBlocked166((ushort)((oldBg & ~BaseTileIdMask) | BrushTileAt166(baseTile, x, y)));
                    if (newBg == oldBg)
                    {
                        continue;
                    }
                    // The occupied set is built once per stroke on first need when GroundCheck is
                    // on, and it is cleared at the start and end of the stroke.
                    if (TerrainChangeBlocked166(x, y, oldBg, newBg, _brushOccupied166 ??= MapFix166.GroundCheck ? AutoTileBrush.Occupied(_currentMap) : null))
                    {
                        _tileBrushKept166++;
                        continue;
                    }

                    // During a drag, only the first changed cell of the stroke takes a snapshot,
                    // so one undo reverts the whole stroke. With no active drag, the condition
                    // holds for each changed cell.
                    if (!_tileBrushDragActive || !_tileBrushRecordedUndo)
                    {
                        _bgOverrides[mapKey] = _currentMap.BG;
                        RecordUndoSnapshot(mapKey);
                        _tileBrushRecordedUndo = true;
                    }

                    _currentMap.SetBg(x, y, newBg);
                    UpdateBaseTileVisual(x, y, newBg);
                    // A change in the bits under UpperNonFlipMask marks the stroke so that
                    // EndTileBrush also redraws the tile overlay.
                    if ((oldBg & UpperNonFlipMask) != (newBg & UpperNonFlipMask))
                    {
                        _tileBrushTreesChanged166 = true;
                    }
                    _tileBrushArea166 = (x, y);

                    _tileBrushPaintedCount++;
                }
            }
            catch
            {
            }
        }

        private void TryPaintSelectedTiles(int tileId)
        {
            PaintSelectedTileContents(tileId, clearDecorations: false);
        }

        /// <summary>
        /// Sets every selected cell to tileId. With clearDecorations the cell becomes exactly
        /// tileId, with all upper bits cleared. Otherwise the brush pattern is used and the old
        /// upper bits are kept. An undo snapshot is taken only before the first real change, so a
        /// fill that changes nothing leaves no undo entry.
        /// </summary>
        private void PaintSelectedTileContents(int tileId, bool clearDecorations)
        {
            try
            {
                if (!_editTiles)
                {
                    return;
                }
                if (_selectedTiles.Count == 0)
                {
                    return;
                }
                if (_currentMap is null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(_currentMapKey))
                {
                    return;
                }
                if (_currentMapWidth <= 0 || _currentMapHeight <= 0)
                {
                    return;
                }
                if (_currentMap.BG is null || _currentMap.BG.Length < 2)
                {
                    return;
                }

                string mapKey = _currentMapKey;
                tileId &= BaseTileIdMask;
                // The map's BG array is stored as this key's override before any cell changes.
                _bgOverrides[mapKey] = _currentMap.BG;

                int paintedCount = 0;
                int keptCount = 0;
                int minX = int.MaxValue;
                int minY = int.MaxValue;
                int maxX = -1;
                int maxY = -1;

                // MAP_EDITOR_GROUND_SEMANTICS_GUARD4: same guard as the brush.
                HashSet<MapPoint>? tileFillOccupied = MapFix166.GroundCheck ? AutoTileBrush.Occupied(_currentMap) : null;
                foreach (int cell in _selectedTiles)
                {
                    // Selection cells pack x in the low 16 bits and y in the next 16. For example,
                    // 0x00030005 is x 5, y 3.
                    int x = cell & 0xFFFF;
                    int y = (cell >> 16) & 0xFFFF;
                    if (x < 0 || y < 0 || x >= _currentMapWidth || y >= _currentMapHeight)
                    {
                        continue;
                    }

                    ushort oldBg = _currentMap.GetBg(x, y);
                    // Tile fill uses the brush pattern; clearing decorations stays exact.
                    int brushTile = clearDecorations ? tileId : BrushTileAt166(tileId, x, y);
                    ushort candidateBg = clearDecorations
                        ? (ushort)brushTile
                        : DropTreesOnBlocked166((ushort)((oldBg & ~BaseTileIdMask) | (ushort)brushTile));
                    if (candidateBg == oldBg)
                    {
                        continue;
                    }
                    if (TerrainChangeBlocked166(x, y, oldBg, candidateBg, tileFillOccupied))
                    {
                        keptCount++;
                        continue;
                    }
                    if (paintedCount == 0)
                    {
                        RecordUndoSnapshot(mapKey);
                    }
                    _currentMap.SetBg(x, y, candidateBg);
                    paintedCount++;
                    // The bounding box of the changed cells limits the targeted refresh.
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                }

                if (MapFix166.Texts) MapNote(paintedCount > 0 ? T166($"Painted {paintedCount} selected terrain tiles.") + (keptCount > 0 ? " " + T166($"{keptCount} tiles kept under units or buildings.") : "") + " " + T166("Ctrl+Z undoes it.") : keptCount > 0 ? $"{keptCount} tiles kept under units or buildings." : "The selection already has this terrain.");
                else
                {
                    try
                    {
                        if (PropText is not null)
                        {
                            PropText.Text = paintedCount > 0
                                ? $"Painted tile 0x{tileId:X3} on {paintedCount} selected tiles."
                                : $"Selection already has tile 0x{tileId:X3}.";
                        }
                    }
                    catch
                    {
                    }
                }

                // A targeted refresh runs only when something changed. Otherwise, or when targeted
                // refresh is off, the whole map is redrawn.
                if (paintedCount > 0 && MapFix166.TargetedRefresh)
                {
                    TerrainEditRefresh166(minX, minY, maxX, maxY);
                }
                else
                {
                    RenderMap();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Derives a row stride from the BG length as Length / 2 / 176. A length of 90112 gives
        /// 45056 / 176 = 256. A result outside 1..512, an odd length or a missing array keeps the
        /// default of 256.
        /// </summary>
        private int GetBgStrideForCurrentMap()
        {
            int stride = 256;
            try
            {
                byte[]? bg = _currentMap?.BG;
                if (bg is not null && bg.Length >= 2 && (bg.Length % 2) == 0)
                {
                    int detected = bg.Length / 2 / 176;
                    if (detected >= 1 && detected <= 512)
                    {
                        stride = detected;
                    }
                }
            }
            catch
            {
            }
            return stride;
        }

        /// <summary>
        /// Derives a stride as the OM length divided by the current map height. A zero height, a
        /// zero result or any exception falls back to the BG stride.
        /// </summary>
        private int GetOmStrideForCurrentMap()
        {
            try
            {
                if (_currentMap is null || _currentMapHeight <= 0)
                {
                    return GetBgStrideForCurrentMap();
                }
                int detected = (_currentMap.OM?.Length ?? 0) / _currentMapHeight;
                if (detected <= 0)
                {
                    detected = GetBgStrideForCurrentMap();
                }
                return detected;
            }
            catch
            {
                return GetBgStrideForCurrentMap();
            }
        }
        /// <summary>
        /// Walks the linked records in oi, starting from an offset read out of GI, and returns true
        /// if a record with a non-zero first byte has bytes 1 and 2 equal to tileX and tileY. If no
        /// valid start offset is found, the result is false.
        /// </summary>
        private bool TileHasItemInOi(byte[] oi, int tileX, int tileY, int mapWidth, int mapHeight)
        {
            try
            {
                int headerOffset = 0;
                try
                {
                    byte[]? gi = _currentMap?.GI;
                    if (gi is not null && gi.Length >= 210)
                    {
                        // Reads a little-endian 32-bit value from bytes 206 to 209 of GI, and uses
                        // it only if IsValidOiOffset accepts it for oi.
                        int candidate = (int)BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(206, 4));
                        if (IsValidOiOffset(oi, candidate))
                        {
                            headerOffset = candidate;
                        }
                    }
                }
                catch
                {
                }

                if (headerOffset != 0)
                {
                    int maxNodes = Math.Max(1, oi.Length / OiEntrySize);
                    var seenNodes = new HashSet<int>();
                    // The walk stops at an invalid offset, at a node seen before, which ends
                    // cycles, or after maxNodes steps. Bad links therefore cannot loop forever.
                    for (int node = headerOffset, guard = 0; IsValidOiOffset(oi, node) && seenNodes.Add(node) && guard++ < maxNodes;)
                    {
                        // A record with a zero first byte is not matched, but its link is still
                        // followed.
                        if (oi[node] != 0)
                        {
                            byte nodeX = oi[node + 1];
                            byte nodeY = oi[node + 2];
                            if (nodeX < mapWidth && nodeY < mapHeight && nodeX == tileX && nodeY == tileY)
                            {
                                return true;
                            }
                        }

                        // A next link of 0 ends the chain.
                        int next = ReadOiNext(oi, node);
                        if (next == 0)
                        {
                            break;
                        }
                        node = next;
                    }
                    return false;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Finds an item template in oi and falls back to the global template. When the template
        /// comes from oi, the byte at its coordinates in BI is returned as RuntimeFlags; otherwise
        /// RuntimeFlags stays null.
        /// </summary>
        private (byte[]? Template, byte? RuntimeFlags) GetItemTemplateWithFlags(int itemId, byte[] oi)
        {
            byte[]? template = FindTemplateInOi(oi, itemId);
            byte? runtimeFlags = null;
            if (template is not null && template.Length >= 3 && _currentMap is not null)
            {
                int bx = template[1];
                byte by = template[2];
                int stride = GetBgStrideForCurrentMap();
                // The index uses the BG stride with template bytes 1 and 2 as column and row.
                // Column 10 and row 3 at stride 256 give 778, which is read only if it lies inside
                // BI.
                int idx = by * stride + bx;
                if (_currentMap.BI is not null && idx >= 0 && idx < _currentMap.BI.Length)
                {
                    runtimeFlags = _currentMap.BI[idx];
                }
            }
            // The global template is used only when oi has none, and RuntimeFlags then remains
            // null.
            if (template is null)
            {
                template = FindGlobalItemTemplate(itemId);
            }
            return (template, runtimeFlags);
        }
}
