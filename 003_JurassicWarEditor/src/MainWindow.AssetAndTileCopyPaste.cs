/*
 * Implements the editor's clipboard for map assets and terrain tiles. Asset copy gathers spawnable
 * unit-like records, OI entries and tree bits inside the selection rectangle into
 * _assetCopyBuffer, with positions relative to the rectangle's top-left corner. Cut then clears
 * the area, and paste clears the destination for the copied kinds and re-creates each item through
 * the normal click placement before patching the new record with the copied bytes. Asset cut and
 * paste capture a full map snapshot and the undo and redo stacks first, and restore all of them in
 * a finally block if any step fails or adds a validation error. Tile copy stores GetBg values
 * row-major with their source tileset, and paste writes them back, remapping base ids through a
 * cached pixel-matching table when the destination tileset differs. When
 * MapFix166.TerrainClipboard is set, the tile methods hand off to their 166 counterparts.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace JurassicWar.Editor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true only when at least one asset was found. Every failed gate and an empty
        /// result return false before _assetCopyBuffer is touched, so the previous clipboard
        /// survives. Any exception also returns false.
        /// </summary>
        private bool TryCopySelectedAssets()
        {
            try
            {
            // Asset copy needs edit mode with the tile layer off.
            if (!_editMode || _editTiles)
                return false;
            if (!_assetSelectionActive)
                return false;
            if (_currentMap == null)
                return false;
            if (_currentMapWidth <= 0 || _currentMapHeight <= 0)
                return false;

            // If committing the inspector draft fails, nothing is copied.
            if (!CommitInspectorDraft())
                return false;

            int minX = _assetSelectionMinX;
            int minY = _assetSelectionMinY;
            int maxX = _assetSelectionMaxX;
            int maxY = _assetSelectionMaxY;
            // The bounds are inclusive, so min 10 and max 12 give a width of 3.
            int width = maxX - minX + 1;
            int height = maxY - minY + 1;

            if (width <= 0 || height <= 0)
                return false;

            // - units/critters/buildings must follow the "Spawnable" rule
            // - items come from OI
            // - trees come only from BG high bits
            var copied = new List<AssetSelectionItem>();

            if (_currentUnitEntries != null)
            {
                foreach (UnitEntry u in _currentUnitEntries)
                {
                    if (!IsSpawnable(u))
                        continue;

                    // Pixel positions become tiles by integer division by 32, so Xpx 100 lands on
                    // tile 3.
                    int tileX = u.Xpx / 32;
                    int tileY = u.Ypx / 32;

                    if (tileX < minX || tileY < minY || tileX > maxX || tileY > maxY)
                        continue;

                    // Entries whose id is outside 1 to 39 have no asset kind and are skipped.
                    if (!TryGetAssetKindForUnit(u, out AssetKind kind))
                        continue;

                    // Kept items store positions relative to the selection corner. With min
                    // (10,5), a unit on tile (12,7) is stored at (2,2).
                    if (!MatchesAssetSelectionFilter(kind))
                        continue;

                    // Keep the original mission-specific payload so the paste restores it.
                    copied.Add(new AssetSelectionItem(kind, u.Id, u.Tribe, tileX - minX, tileY - minY, CopyUnitPayload(u), u.AssetId)
                    {
                        ExplicitOriginal = IsExplicitOriginal(u.Offset),
                    });
                }
            }

            // The map's own OI array is used when present, with _currentMapOi as the fallback.
            // Arrays shorter than 32 bytes are not scanned.
            var oiSnapshot = _currentMap?.OI ?? _currentMapOi;
            if (MatchesAssetSelectionFilter(AssetKind.Item) && oiSnapshot != null && oiSnapshot.Length >= 32)
            {
                // Integer division drops trailing bytes that don't fill a whole entry. The loop
                // starts at 1, so entry 0 is never copied.
                int oiCount = oiSnapshot.Length / OiEntrySize;
                for (int i = 1; i < oiCount; i++)
                {
                    int off = i * OiEntrySize;
                    if (off + OiEntrySize > oiSnapshot.Length)
                        break;

                    // Byte 0 is the item type, and zero marks an unused entry. Bytes 1 and 2 are
                    // the tile x and y.
                    byte itemType = oiSnapshot[off];
                    if (itemType == 0)
                        continue;

                    int tileX = oiSnapshot[off + 1];
                    int tileY = oiSnapshot[off + 2];

                    if (tileX < minX || tileY < minY || tileX > maxX || tileY > maxY)
                        continue;

                    // Keep the whole 8-byte entry, including the bytes after type and position.
                    var itemPayload = oiSnapshot.AsSpan(off, 8).ToArray();
                    copied.Add(new AssetSelectionItem(AssetKind.Item, itemType, -1, tileX - minX, tileY - minY, itemPayload));
                }
            }

            if (MatchesAssetSelectionFilter(AssetKind.Tree) && _currentMap != null && _currentMap.BG != null && _currentMap.BG.Length >= 2)
            {
                for (int ty = minY; ty <= maxY; ty++)
                {
                    for (int tx = minX; tx <= maxX; tx++)
                    {
                        // The tree id is bits 11 to 15 of the tile value. For example, 0x5800 >>
                        // 11 & 31 gives 11. A result of 0 means no tree.
                        int treeId = (_currentMap.GetBg(tx, ty) >> 11) & 31;
                        if (treeId <= 0)
                            continue;

                        // Trees carry no payload, because the id alone describes them.
                        copied.Add(new AssetSelectionItem(AssetKind.Tree, treeId, -1, tx - minX, ty - minY, null));
                    }
                }
            }

            if (copied.Count == 0)
            {
                MapNote("Selection has no assets to copy.");
                return false;
            }

            // The width and height are saved with the buffer because paste checks them against the
            // destination and against each item's relative position.
            _assetCopyBuffer.Clear();
            _assetCopyBuffer.AddRange(copied);
            _assetCopyWidth = width;
            _assetCopyHeight = height;
            // The paste clears exactly the kinds that were copied.
            _assetCopyFilter = _assetSelectionFilter;
            // A null _assetCopyClearFilters makes paste fall back to the single _assetCopyFilter.
            _assetCopyClearFilters = null;
            // Any _singleObjectCopy from an earlier copy is discarded.
            _singleObjectCopy = null;
            try
            {
                if (PropText != null)
#pragma warning disable CS0618
                    MapNote(JurassicWar.Core.Maps.MapFix166.OnePaste
#pragma warning restore CS0618
                        ? $"Copied {copied.Count} objects ({width} × {height} area). Ctrl+V, then click the destination."
                        : $"Copied {copied.Count} assets ({width}x{height}). Click a destination and press Ctrl+V to paste.");
            }
            catch
            {
            }

            return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the first 96-byte record in _currentMapOb whose first 88 bytes equal the target's
        /// payload, then passes that record's offset to TryReturnObNodeToFreePool. Matching is by
        /// content, so when two records share their first 88 bytes the earliest one is removed.
        /// Returns false when nothing matches, when the pool return fails, or on any exception.
        /// </summary>
        private bool TryRemoveObEntry(UnitEntry target)
        {
            try
            {
            if (_currentMapOb == null || string.IsNullOrEmpty(_currentMapKey))
                return false;

            byte[] targetPayload = target.Payload;
            // A payload shorter than the 88 compared bytes can never match.
            if (targetPayload == null || targetPayload.Length < 88)
                return false;

            byte[] srcOb = _currentMapOb;
            // Trailing bytes are ignored. A 300-byte array gives 3 records.
            int recordCount = srcOb.Length / 96;
            int foundOffset = -1;

            for (int i = 0; i < recordCount; i++)
            {
                int off = i * 96;
                bool match = true;

                for (int j = 0; j < 88; j++)
                {
                    if (srcOb[off + j] != targetPayload[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    foundOffset = off;
                    break;
                }
            }

            if (foundOffset < 0)
                return false;

            // The snapshot is recorded only once a match is known and before the record changes.
            // It stays recorded even if the pool return below fails.
            RecordUndoSnapshot(_currentMapKey);

            int recordOffset = foundOffset;
            if (!TryReturnObNodeToFreePool(srcOb, recordOffset))
                return false;

            // If the selection pointed at the removed entry, it is cleared.
            if (_selectedEntry != null && ReferenceEquals(_selectedEntry, target))
                _selectedEntry = null;

            return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A cut is a copy followed by clearing the selected rectangle for the copied filter. The
        /// clear runs inside a rollback frame: unless cutDone is set, the finally block reapplies
        /// the snapshot, puts back the undo and redo stacks and re-renders. The clipboard keeps the
        /// copied assets even when the clear is rolled back.
        /// </summary>
        private bool TryCutSelectedAssets()
        {
            if (!CommitInspectorDraft())
                return false;

            // Copy the real payloads first, then realize the cut by clearing the selected area.
            if (!TryCopySelectedAssets())
                return false;

            // The snapshot is taken after the copy but before any map change.
            FullMapSnapshot before = CaptureEffectiveMapSnapshot();
            if (before == null || string.IsNullOrEmpty(_currentMapKey))
                return false;

            string replayMap = _currentMapKey;
            UndoRedoState replayStacks = GetUndoRedoState(replayMap);
            // These arrays are copies. On rollback, the undo entry recorded below and any entries
            // pushed during the clear are discarded.
            MapEditSnapshot[] beforeUndo = replayStacks.Undo.ToArray();
            MapEditSnapshot[] beforeRedo = replayStacks.Redo.ToArray();
            // This delegate re-establishes the current selection after a rollback.
            Action cutRestore = CaptureWorkflowSelectionRestore();
            bool cutDone = false;

            // With EditCheck on, the existing validation errors are captured so that only errors
            // introduced by the cut count. With it off, null is passed on.
            HashSet<string> validationBefore = JurassicWar.Core.Maps.MapFix166.EditCheck ? ValidationErrors166(_currentMap) : null;
            RecordUndoSnapshot(replayMap);

            // The depth is raised for the whole clear and lowered in finally on every path.
            _compoundEditDepth++;
            try
            {
                ClearAssetsInArea(_assetSelectionMinX, _assetSelectionMinY,
                    _assetSelectionMaxX, _assetSelectionMaxY, _assetCopyFilter);

                // A non-null result refuses the cut. An empty string refuses it without a message.
                string error = NewValidationError166(validationBefore, _currentMap);
                if (error != null)
                {
                    if (error.Length > 0)
                        ClipboardStatus("Cannot cut: it would add a map error: " + error);
                    return false;
                }

                // The selection is dropped because its entry may have been removed.
                _selectedEntry = null;
                RenderTileOverlayOnly();
                RenderUnitsOverlayOnly();
                UpdateSelectedOverlay();
                UpdateSelectedPanel();
                // cutDone is set only after all rendering succeeds, so an exception in any render
                // step still triggers the rollback.
                cutDone = true;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                _compoundEditDepth--;
                if (!cutDone)
                {
                    // Rollback restores the map first, then the stacks, so the undo UI reflects
                    // the state from before the cut.
                    ApplyFullSnapshot(replayMap, before);
                    replayStacks.Undo.Clear();
                    replayStacks.Undo.AddRange(beforeUndo);
                    replayStacks.Redo.Clear();
                    replayStacks.Redo.AddRange(beforeRedo);
                    _selectedEntry = null;
                    RenderMap();
                    cutRestore();
                    UpdateSelectedPanel();
                    UpdateUndoRedoUi();
                }
            }
        }

        /// <summary>
        /// Pastes the buffer with its top-left corner on destX, destY. The whole copied rectangle
        /// must fit: on a 64-wide map, a 10-wide copy accepts destX 0 to 54. The method clears the
        /// destination, places every item, then validates. Any failure restores the snapshot, the
        /// stacks and the selection in finally, so a partial paste is never left behind.
        /// </summary>
        private bool TryPasteSelectedAssetsAt(int destX, int destY)
        {
            if (!_editMode || _editTiles || _assetCopyBuffer.Count == 0 || _currentMap == null || string.IsNullOrEmpty(_currentMapKey))
                return false;

        // With EditCheck on, a paste that overflows the map stores a refusal message. The check
        // below rejects the same case, because destX + width > mapWidth is the same test as destX
        // > mapWidth − width.
        if (JurassicWar.Core.Maps.MapFix166.EditCheck && (destX + _assetCopyWidth > _currentMapWidth || destY + _assetCopyHeight > _currentMapHeight))
            { _pasteRefusal = $"The copied area ({_assetCopyWidth} × {_assetCopyHeight} tiles) would cross the map edge."; }
            // The last clause also rejects a buffer whose items sit outside its own recorded size.
            if (_assetCopyWidth < 1 || _assetCopyHeight < 1
                || _assetCopyWidth > _currentMapWidth || _assetCopyHeight > _currentMapHeight
                || destX < 0 || destY < 0
                || destX > (_currentMapWidth - _assetCopyWidth)
                || destY > (_currentMapHeight - _assetCopyHeight)
                || _assetCopyBuffer.Any(i => i.RelX < 0 || i.RelY < 0
                    || i.RelX >= _assetCopyWidth || i.RelY >= _assetCopyHeight))
                return false;

            if (!CommitInspectorDraft())
                return false;

            FullMapSnapshot before = CaptureEffectiveMapSnapshot();
            if (before == null)
                return false;

            string replayMap = _currentMapKey;
            UndoRedoState replayStacks = GetUndoRedoState(replayMap);
            MapEditSnapshot[] beforeUndo = replayStacks.Undo.ToArray();
            MapEditSnapshot[] beforeRedo = replayStacks.Redo.ToArray();
            Action pasteRestore = CaptureWorkflowSelectionRestore();
            bool pasted = false;

            // These are the baseline errors, used so that only errors the paste adds can refuse
            // it.
            HashSet<string> validationBefore167 = JurassicWar.Core.Maps.MapFix166.EditCheck ? ValidationErrors166(_currentMap) : null;
            RecordUndoSnapshot(replayMap);

            _compoundEditDepth++;
            try
            {
                // The source selection is the authority: clear exactly the kinds that were copied,
                // even if the panel selection changed since.
                foreach (AssetSelectionFilter filter in _assetCopyClearFilters ?? new[] { _assetCopyFilter })
                    ClearAssetsInArea(destX, destY, destX + _assetCopyWidth - 1, destY + _assetCopyHeight - 1, filter);

                // Items are placed in buffer order. The first item that fails to place ends the
                // loop, and the rollback in finally undoes every earlier placement.
                foreach (AssetSelectionItem item in _assetCopyBuffer)
                {
                    int tileX = destX + item.RelX;
                    int tileY = destY + item.RelY;
                if (!PlaceAssetAtTile(item, tileX, tileY))
                    return false;
                }

                string error = NewValidationError166(validationBefore167, _currentMap);
                if (error != null)
                {
                    if (error.Length > 0)
                        _pasteRefusal = "It would add a map error: " + error;
                    return false;
                }

                // Unit entries and the jump index are rebuilt once, after every placement has
                // succeeded.
                _currentUnitEntries = ExtractUnitEntries(_currentMap);
                RebuildAssetJumpIndex();
                RenderTileOverlayOnly();
                RenderUnitsOverlayOnly();
                UpdateSelectedOverlay();
                UpdateSelectedPanel();

#pragma warning disable CS0618
                MapNote(JurassicWar.Core.Maps.MapFix166.OnePaste
                    ? $"Pasted {_assetCopyBuffer.Count} objects at {destX},{destY}."
#pragma warning restore CS0618
                    : $"Pasted {_assetCopyBuffer.Count} assets at {destX},{destY}.");
                // pasted is set just before returning so the finally block skips the rollback.
                pasted = true;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                _compoundEditDepth--;
                if (!pasted)
                {
                    ApplyFullSnapshot(replayMap, before);
                    replayStacks.Undo.Clear();
                    replayStacks.Undo.AddRange(beforeUndo);
                    replayStacks.Redo.Clear();
                    replayStacks.Redo.AddRange(beforeRedo);
                    _selectedEntry = null;
                    RenderMap();
                    pasteRestore();
                    UpdateSelectedPanel();
                    UpdateUndoRedoUi();
                }
            }
        }

        /// <summary>
        /// Removes assets matching the filter from an inclusive rectangle that is first clamped
        /// into the map. Exceptions are swallowed, so a failure partway leaves earlier removals in
        /// place. The callers' snapshots are what undo such a partial clear.
        /// </summary>
        private void ClearAssetsInArea(int minX, int minY, int maxX, int maxY, AssetSelectionFilter filter = AssetSelectionFilter.All)
        {
            try
            {
            if (_currentMap == null || string.IsNullOrEmpty(_currentMapKey))
                return;
            if (_currentMapWidth <= 0 || _currentMapHeight <= 0)
                return;

            // Each coordinate is clamped to the map. On a 64-wide map, minX −3 becomes 0 and maxX
            // 200 becomes 63.
            minX = Math.Max(0, Math.Min(_currentMapWidth - 1, minX));
            minY = Math.Max(0, Math.Min(_currentMapHeight - 1, minY));
            maxX = Math.Max(0, Math.Min(_currentMapWidth - 1, maxX));
            maxY = Math.Max(0, Math.Min(_currentMapHeight - 1, maxY));

            // Units/critters/buildings: delete by the displayed/spawnable rule
            if (_currentUnitEntries != null)
            {
                // Matches are gathered in a first pass and removed in a second.
                var doomed = new List<UnitEntry>();
                foreach (UnitEntry u in _currentUnitEntries)
                {
                    if (!IsSpawnable(u))
                        continue;
                    if (!TryGetAssetKindForUnit(u, out AssetKind kind))
                        continue;
                    if (!MatchesAssetSelectionFilter(kind, filter))
                        continue;

                    int tileX = u.Xpx / 32;
                    int tileY = u.Ypx / 32;

                    if (tileX < minX || tileY < minY || tileX > maxX || tileY > maxY)
                        continue;

                    doomed.Add(u);
                }

                foreach (UnitEntry u in doomed)
                {
                    // The result is ignored, so a unit whose record can't be matched is left on
                    // the map.
                    TryRemoveObEntry(u);
                }
            }

            // Items: keep draining until no item remains on the tile.
            // Trees: BG high bits only
            for (int ty = minY; ty <= maxY; ty++)
            {
                for (int tx = minX; tx <= maxX; tx++)
                {
                    // Every item on the tile is removed, not only the first.
                    if (MatchesAssetSelectionFilter(AssetKind.Item, filter))
                    {
                        while (TryRemoveItemAtTile(tx, ty))
                        {
                        }
                    }

                    if (MatchesAssetSelectionFilter(AssetKind.Tree, filter))
                        TryRemoveTreeAtTile(tx, ty);
                }
            }

            // Entries are re-extracted because the removals changed the records they come from.
            if (_currentMap != null)
                _currentUnitEntries = ExtractUnitEntries(_currentMap);

            RebuildAssetJumpIndex();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-creates one buffered asset through TryPlaceAssetAtClick. It then verifies that the
        /// new record landed at the offset read beforehand and copies the buffered bytes into it.
        /// Returns true only when that check passes. _activePlacementAsset is restored in finally
        /// on every path.
        /// </summary>
        private bool PlaceAssetAtTile(AssetSelectionItem item, int tileX, int tileY)
        {
            AssetKey? savedAssetKey = _activePlacementAsset;
            try
            {
                if (_currentMap == null || tileX < 0 || tileY < 0 || tileX >= _currentMapWidth || tileY >= _currentMapHeight)
                    return false;

                bool isUnitLike =
                    item.Kind == AssetKind.Unit ||
                    item.Kind == AssetKind.Critter ||
                    item.Kind == AssetKind.Building;

                // An explicitly original selection, kind, slot and body must travel together.
                if (item.ExplicitOriginal && (!isUnitLike || item.AssetId != Guid.Empty))
                    return false;

                // Keep copied id passive, but still validate the expected pool semantics
                if (item.Kind == AssetKind.Unit && (item.Id < 1 || item.Id > 13))
                    return false;
                // These id ranges match TryGetAssetKindForUnit. Tree ids 1 to 31 fit the five tree
                // bits, and tiles are never placed here.
                if (item.Kind == AssetKind.Critter && (item.Id < 14 || item.Id > 25))
                    return false;
                if (item.Kind == AssetKind.Building && (item.Id < 26 || item.Id > 39))
                    return false;
                if (item.Kind == AssetKind.Tree && (item.Id < 1 || item.Id > 31))
                    return false;
                if (item.Kind == AssetKind.Tile)
                    return false;

                // Unit-like assets need a tribe from 0 to 8.
                if (isUnitLike && (item.Tribe < 0 || item.Tribe > 8))
                    return false;

                if (item.Kind == AssetKind.Building && !BuildingFitsMap(item.Id, tileX, tileY))
                    return false;

                // This offset is read from GI before placing: at 194 for unit-like kinds and 210
                // otherwise, as a little-endian 32-bit value. The checks after placement expect
                // the new record at that offset.
                int writeOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(_currentMap.GI.AsSpan(isUnitLike ? 194 : 210));
                // The placement key is built from the buffered kind, id, tribe and asset id. It is
                // swapped back to the saved key in the outer finally.
                _activePlacementAsset = new AssetKey(item.Kind, item.Id, item.Tribe, item.AssetId, 0);
                bool previousLoadoutMode = _placingCopiedLoadout;
                _placeAssetAtTileDepth167++;
                try
                {
                // The loadout flag is set only for unit-like items with a payload of at least 39
                // bytes. It is restored in finally even if placement throws.
                _placingCopiedLoadout = isUnitLike && item.Payload != null && item.Payload.Length >= 39;
                // The click is one pixel inside the tile's corner. Tile (3,2) clicks at (97,65),
                // which divides back to (3,2).
                TryPlaceAssetAtClick(tileX * 32 + 1, tileY * 32 + 1, true);
                }
                finally
                {
                    _placingCopiedLoadout = previousLoadoutMode;
                    _placeAssetAtTileDepth167--;
                }

                if (isUnitLike)
                {
                    // The new record must start at offset 96 or later, lie fully inside OB, be one
                    // of the pool offsets, and hold the item's id in byte 0. Any mismatch fails,
                    // and the caller rolls back.
                    if (writeOffset < 96 || writeOffset + 96 > _currentMap.OB.Length ||
                        !EnumerateObPoolOffsets(_currentMap.GI, _currentMap.OB, 190).Contains(writeOffset) ||
                        _currentMap.OB[writeOffset] != item.Id)
                        return false;
                    if (item.ExplicitOriginal)
                        BindExplicitOriginalAsset(_currentMap.OB, writeOffset);

                    // Payload bytes 8 to 38 and byte 1 replace the new record's bytes. Bytes 0, 2
                    // to 7 and 39 onward stay as placement wrote them, except for the patches
                    // below.
                    if (item.Payload != null && item.Payload.Length >= 39)
                    {
                        // Keep the placed record's own header, but restore the copied
                        // mission-specific payload.
                        System.Buffer.BlockCopy(item.Payload, 8, _currentMap.OB, writeOffset + 8, 31);
                        _currentMap.OB[writeOffset + 1] = item.Payload[1];

                        // For id 4, byte 85 is copied only when the payload reaches it, its value
                        // is at most 14, and ConstructorOutput gives no value for the item's asset
                        // id.
                        if (item.Id == 4 && item.Payload.Length > 85 && item.Payload[85] <= 14)
                        {
                            if (!ConstructorOutput(item.AssetId, _independentAssets).HasValue)
                                _currentMap.OB[writeOffset + 85] = item.Payload[85];
                        }

                        // For convoys, keep the paste destination relative to the copied
                        // waypoint origin instead of replaying the full absolute path
                        if (item.Id >= 14 && item.Id <= 23 && item.Payload.Length > 84)
                        {
                            // The copied base pixel position gives the waypoint shift. A base of
                            // (320,160) is tile (10,5), so a paste at (20,8) shifts by (10,3) and
                            // waypoints 12,6,15,9 become 22,9,25,12.
                            int sourceBasePxX = BinaryPrimitives.ReadUInt16LittleEndian(item.Payload.AsSpan(43, 2));
                            int sourceBasePxY = BinaryPrimitives.ReadUInt16LittleEndian(item.Payload.AsSpan(45, 2));
                            int originDeltaTilesX = tileX - (sourceBasePxX / 32);
                            int originDeltaTilesY = tileY - (sourceBasePxY / 32);

                            // Each shifted waypoint is clamped into the map, so a shift past the
                            // edge stops at the last row or column.
                            int remappedWptXa = Math.Clamp(item.Payload[81] + originDeltaTilesX, 0, _currentMapWidth - 1);
                            int remappedWptYa = Math.Clamp(item.Payload[82] + originDeltaTilesY, 0, _currentMapHeight - 1);
                            int remappedWptXb = Math.Clamp(item.Payload[83] + originDeltaTilesX, 0, _currentMapWidth - 1);
                            int remappedWptYb = Math.Clamp(item.Payload[84] + originDeltaTilesY, 0, _currentMapHeight - 1);

                            // Min and max keep bytes 81 and 82 at or below bytes 83 and 84,
                            // whatever order the copied corners had.
                            _currentMap.OB[writeOffset + 81] = (byte)Math.Min(remappedWptXa, remappedWptXb);
                            _currentMap.OB[writeOffset + 82] = (byte)Math.Min(remappedWptYa, remappedWptYb);
                            _currentMap.OB[writeOffset + 83] = (byte)Math.Max(remappedWptXa, remappedWptXb);
                            _currentMap.OB[writeOffset + 84] = (byte)Math.Max(remappedWptYa, remappedWptYb);
                        }

                        // The patched array is stored as the map's OB override and the entries are
                        // re-extracted. This happens only when a payload was copied.
                        _obOverrides[_currentMapKey] = _currentMap.OB;
                        _currentUnitEntries = ExtractUnitEntries(_currentMap);
                    }

                    return true;
                }

                if (item.Kind == AssetKind.Item)
                {
                    // The new OI entry must be in the pool and hold the item's type and the
                    // destination tile.
                    if (writeOffset < OiEntrySize || writeOffset + OiEntrySize > _currentMap.OI.Length ||
                        !EnumerateOiPool(_currentMap.GI, _currentMap.OI, 206).Contains(writeOffset) ||
                        _currentMap.OI[writeOffset] != item.Id || _currentMap.OI[writeOffset + 1] != tileX || _currentMap.OI[writeOffset + 2] != tileY)
                        return false;

                    if (item.Payload != null && item.Payload.Length >= 8)
                    {
                        // Bytes 3 to 7 come from the copy. Bytes 0 to 2 keep the type and the new
                        // position.
                        System.Buffer.BlockCopy(item.Payload, 3, _currentMap.OI, writeOffset + 3, 5);
                        _oiOverrides[_currentMapKey] = _currentMap.OI;
                    }

                    return true;
                }

                if (item.Kind == AssetKind.Tree)
                {
                    // A tree counts as placed only if the tile's tree bits now equal the buffered
                    // id.
                    int placed = (_currentMap.GetBg(tileX, tileY) >> 11) & 31;
                    return placed == item.Id;
                }

                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                _activePlacementAsset = savedAssetKey;
            }
        }

        /// <summary>
        /// Returns false for ids 0, negatives and anything above 39, leaving kind at Unit.
        /// </summary>
        private bool TryGetAssetKindForUnit(UnitEntry u, out AssetKind kind)
        {
            kind = AssetKind.Unit;

            if (u.Id >= 1 && u.Id <= 13)
            {
                kind = AssetKind.Unit;
                return true;
            }

            if (u.Id >= 14 && u.Id <= 25)
            {
                kind = AssetKind.Critter;
                return true;
            }

            if (u.Id >= 26 && u.Id <= 39)
            {
                kind = AssetKind.Building;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies every GetBg value in the bounding box of the selected tiles, row-major, so
        /// unselected cells inside the box are copied too. The source tileset is recorded for the
        /// remap at paste time.
        /// </summary>
        private bool TryCopySelectedTiles()
        {
            if (JurassicWar.Core.Maps.MapFix166.TerrainClipboard)
                return TryCopySelectedTiles166();

            // Any earlier copy mask is dropped, so paste treats the whole buffer as copied.
            _tileCopyMask = null;

            // Tile copy operates on terrain (BG). Keep strict Tiles-mode gate for copy,
            // because copying terrain outside Tiles mode is ambiguous.
            if (!_editTiles)
                return false;
            if (_currentMap == null || _currentMap.BG == null || _currentMap.BG.Length < 2)
                return false;
            if (_selectedTiles.Count == 0)
                return false;
            if (_currentMapWidth <= 0 || _currentMapHeight <= 0)
                return false;

            if (!TryGetSelectedTileBounds(out int minX, out int minY, out int maxX, out int maxY))
                return false;

            int width = maxX - minX + 1;
            int height = maxY - minY + 1;
            if (width <= 0 || height <= 0)
                return false;

            // The checked multiply throws OverflowException, which is not caught in this method.
            var buffer = new ushort[checked(width * height)];

            for (int yy = 0; yy < height; yy++)
            {
                int wy = minY + yy;
                // Cells outside the map stay 0 in the buffer.
                if (wy < 0 || wy >= _currentMapHeight)
                    continue;

                int dst = yy * width;
                for (int xx = 0; xx < width; xx++)
                {
                    int wx = minX + xx;
                    if (wx < 0 || wx >= _currentMapWidth)
                        continue;

                    buffer[dst + xx] = _currentMap.GetBg(wx, wy);
                }
            }

            _tileCopyBuffer = buffer;
            _tileCopyWidth = width;
            _tileCopyHeight = height;
            _tileCopySourceTileset = _currentMap.TilesetId;

            try
            {
                if (PropText != null)
                    PropText.Text = $"Copied {width}x{height} tiles from TS {_tileCopySourceTileset}. Click a destination and press Ctrl+V to paste.";
            }
            catch
            {
            }

            return true;
        }

        private bool TryCutSelectedTiles()
        {
            if (JurassicWar.Core.Maps.MapFix166.TerrainClipboard)
                return TryCutSelectedTiles166();

            // A locked terrain layer stops the cut before anything is copied.
            if (LockStopsEdit167(MapLayer166.Terrain) || !TryCopySelectedTiles())
                return false;

            // Cut = copy + clear contents for supported tile selections
            PaintSelectedTileContents(0, true);
            // The copied cells are painted with 0.
            return true;
        }

        /// <summary>
        /// Pastes the tile buffer with its corner at destX, destY, clipping whatever crosses the
        /// map edge. When the tilesets differ, it first tries to grow the destination tileset with
        /// missing tiles, then remaps each cell's base id. An undo snapshot is recorded only before
        /// the first cell that actually changes.
        /// </summary>
        private bool TryPasteTileBufferAt(int destX, int destY)
        {
            if (JurassicWar.Core.Maps.MapFix166.TerrainClipboard)
                return TryPasteTileBufferAt166(destX, destY);

            if (!_editTiles)
                return false;
            if (_tileCopyBuffer == null || _tileCopyWidth <= 0 || _tileCopyHeight <= 0)
                return false;
            if (_currentMap == null || _currentMap.BG == null || _currentMap.BG.Length < 2)
                return false;
            if (string.IsNullOrEmpty(_currentMapKey))
                return false;
            if (_currentMapWidth <= 0 || _currentMapHeight <= 0)
                return false;

            // Only the corner must be inside the map. The rest is clipped by the loops below.
            if (destX < 0 || destY < 0 || destX >= _currentMapWidth || destY >= _currentMapHeight)
                return false;

            string key = _currentMapKey;
            // The map's BG array is registered as its override before any cell is written.
            _bgOverrides[key] = _currentMap.BG;

            int placed = 0;
            int remapped = 0;
            int missed = 0;
            string remapNoteSuffix = string.Empty;
            // When the source and destination tilesets differ, each copied tile is remapped
            // to the destination tile with identical pixels, if one exists.
            int sourceTileset = _tileCopySourceTileset;
            int destinationTileset = _currentMap.TilesetId;
            bool remapPasteToDestinationTileset = false;
            int[] remapBaseBySource = Array.Empty<int>();
            ushort[] remapFlipXorBySource = Array.Empty<ushort>();
            int autoAdded = 0;
            int unresolvedAfterAdd = 0;
            // Remapping is skipped when either tileset id is negative or both are the same.
            if (sourceTileset >= 0 &&
                destinationTileset >= 0 &&
                sourceTileset != destinationTileset)
            {
                if (TryGetOrBuildTilesetPasteRemap(sourceTileset, destinationTileset,
                        out TilesetPasteRemap tilePasteRemap, out string tilePasteRemapError))
                {
                    // Before remapping, add to the destination tileset the copied tiles
                    // it does not already carry.
                    var pasteSourceCounts = CollectUsedBaseTileIdCountsFromCopiedBuffer();
                    var pasteUsedIds = new HashSet<int>(pasteSourceCounts.Keys);
                    // The destination is expanded only when some base id used in the buffer has no
                    // match.
                    if (pasteUsedIds.Count > 0 &&
                        TryGetMissingCountForUsedIds(tilePasteRemap, pasteUsedIds, out int pastePreMissing)
                        && pastePreMissing > 0)
                    {
                        if (TryExpandDestinationTilesetForPaste(sourceTileset, destinationTileset, pasteUsedIds,
                            pasteSourceCounts, out int pasteAdded, out int pasteUnresolved,
                            out bool pasteCapacityReached, out string pasteStopReason))
                        {
                            autoAdded = pasteAdded;
                            unresolvedAfterAdd = pasteUnresolved;
                            if (!string.IsNullOrWhiteSpace(pasteStopReason))
                                remapNoteSuffix = " " + pasteStopReason;
                            if (pasteCapacityReached)
                                ShowTilesetCapacityWarning(pasteStopReason);

                            // The table is rebuilt only when tiles were added. If the rebuild
                            // fails, the out parameter has already been reset to empty tables, so
                            // every cell below counts as a miss and keeps its value.
                            if (pasteAdded > 0 &&
                                !TryGetOrBuildTilesetPasteRemap(sourceTileset, destinationTileset,
                                    out tilePasteRemap, out tilePasteRemapError))
                            {
                                remapNoteSuffix = " Auto-add succeeded but remap rebuild failed (" +
                                    tilePasteRemapError + ").";
                            }
                        }
                        else
                        {
                            if (pasteCapacityReached)
                                ShowTilesetCapacityWarning(pasteStopReason);
                            remapNoteSuffix = " Auto-add unavailable (" + pasteStopReason + ").";
                        }
                    }

                    remapBaseBySource = tilePasteRemap.BaseBySource;
                    remapFlipXorBySource = tilePasteRemap.FlipXorBySource;
                    remapPasteToDestinationTileset = true;
                }
                else
                {
                    remapNoteSuffix =
                        $" Auto-remap TS{sourceTileset}->TS{destinationTileset} unavailable ({tilePasteRemapError}).";
                }
            }

            bool changedAny = false;

            // Rows and columns stop at the map edge. On a 64-wide map, an 8-wide buffer pasted at
            // x 60 writes only columns 60 to 63.
            for (int y = 0; y < _tileCopyHeight; y++)
            {
                int wy = destY + y;
                if (wy < 0 || wy >= _currentMapHeight)
                    break;

                int rowBase = y * _tileCopyWidth;
                for (int x = 0; x < _tileCopyWidth; x++)
                {
                    int wx = destX + x;
                    if (wx < 0 || wx >= _currentMapWidth)
                        break;

                    ushort valueToPaste = _tileCopyBuffer[rowBase + x];
                    if (remapPasteToDestinationTileset)
                    {
                        // The base id indexes the remap table, and −1 or an out-of-range id is a
                        // miss. A hit keeps the bits selected by UpperNonFlipMask, adds the stored
                        // flip bits, and sets the destination base id.
                        int sourceBaseId = valueToPaste & BaseTileIdMask;
                        int destinationBaseId = sourceBaseId >= 0 && sourceBaseId < remapBaseBySource.Length
                            ? remapBaseBySource[sourceBaseId]
                            : -1;

                        if (destinationBaseId >= 0 && destinationBaseId <= BaseTileIdMask)
                        {
                            ushort flipXorMask = sourceBaseId >= 0 && sourceBaseId < remapFlipXorBySource.Length
                                ? remapFlipXorBySource[sourceBaseId]
                                : (ushort)0;

                            // Apply the flip found for the matching destination tile.
                            ushort flipBitsToApply = flipXorMask;
                            ushort remappedValue = (ushort)((valueToPaste & UpperNonFlipMask)
                                | flipBitsToApply
                                | (ushort)destinationBaseId);
                            if (destinationBaseId != sourceBaseId)
                            {
                                // remapped counts only cells whose base id changed. A match at the
                                // same index is not counted.
                                remapped++;
                            }

                            valueToPaste = remappedValue;
                        }
                        else
                        {
                            // A miss pastes the original value unchanged.
                            missed++;
                        }
                    }

                    // Only cells that differ are written, so pasting identical terrain records no
                    // undo entry.
                    if (_currentMap.GetBg(wx, wy) != valueToPaste)
                    {
                        if (!changedAny)
                        {
                            RecordUndoSnapshot(key);
                            changedAny = true;
                        }

                        _currentMap.SetBg(wx, wy, valueToPaste);
                    }

                    // placed counts every cell inside the map, changed or not.
                    placed++;
                }
            }

            try
            {
                if (PropText != null)
                {
                    if (remapPasteToDestinationTileset)
                    {
                        string growth = autoAdded > 0
                            ? $", auto-added {autoAdded} tile(s)"
                            : string.Empty;
                        string residue = unresolvedAfterAdd > 0
                            ? $", unresolved after add {unresolvedAfterAdd}"
                            : string.Empty;
                        PropText.Text = $"Pasted {placed} tiles at {destX},{destY}. " +
                            $"Auto-remap TS{sourceTileset}->TS{destinationTileset}: " +
                            $"remapped {remapped}, exact misses {missed} (kept original ids){growth}{residue}.{remapNoteSuffix}";
                    }
                    else
                    {
                        PropText.Text = $"Pasted {placed} tiles at {destX},{destY}.{remapNoteSuffix}";
                    }
                }
            }
            catch
            {
            }

            RenderMap();
            return true;
        }

        /// <summary>
        /// Builds, or takes from the cache, a table that maps each source base id to a destination
        /// tile with identical pixels, plus the flip bits that make them match. Same-tileset calls
        /// get an identity table and are never cached. Only successful builds are cached.
        /// </summary>
        private bool TryGetOrBuildTilesetPasteRemap(
            int sourceTileset,
            int destinationTileset,
            out TilesetPasteRemap remap,
            out string error)
        {
            remap = new TilesetPasteRemap(Array.Empty<int>(), Array.Empty<ushort>());
            error = string.Empty;

            if (sourceTileset == destinationTileset)
            {
                // Same tileset: identity mapping
                int[] id = Enumerable.Repeat(-1, MaxBaseTileCount).ToArray();
                ushort[] xor = new ushort[MaxBaseTileCount];
                for (int i = 0; i < id.Length; i++)
                {
                    id[i] = i;
                }

                remap = new TilesetPasteRemap(id, xor);
                return true;
            }

            var key = (sourceTileset, destinationTileset);
            if (_tilesetPasteRemapCache.TryGetValue(key, out TilesetPasteRemap cachedRemap))
            {
                remap = cachedRemap;
                return true;
            }

            // When the second read fails, its error overwrites the first. Either failure returns
            // false, and nothing is cached.
            if (!TryReadTilesetBytesForRemap(sourceTileset, out byte[] sourceBytes, out int sourceCount, out error) ||
                !TryReadTilesetBytesForRemap(destinationTileset, out byte[] destinationBytes, out int destinationCount, out error))
            {
                return false;
            }

            // Both tile counts are capped at MaxBaseTileCount, so the tables stay that size.
            int loopSourceCount = Math.Min(sourceCount, MaxBaseTileCount);
            int loopDestinationCount = Math.Min(destinationCount, MaxBaseTileCount);
            // Index destination tiles by hash, byte-compare only the candidates, and prefer
            // the same index when several destination tiles match.
            var destinationHashMap = new Dictionary<string, List<(int Index, ushort FlipBits)>>(StringComparer.Ordinal);
            var flippedScratch167 = new byte[1024];
            for (int di = 0; di < loopDestinationCount; di++)
            {
                int off = di * TileByteSize;
                var destinationTile = destinationBytes.AsSpan(off, TileByteSize);
                // Each destination tile is registered under its unflipped form with flip bits 0.
                AddTransformedDestinationCandidate(
                    destinationHashMap,
                    destinationTile,
                    di,
                    flipH: false,
                    flipV: false,
                    flipXor: 0,
                    flippedScratch167);
            }

            // −1 marks a source id with no identical destination tile.
            int[] baseBySource = Enumerable.Repeat(-1, MaxBaseTileCount).ToArray();
            ushort[] flipXorBySource = new ushort[MaxBaseTileCount];
            var sourceFlipped = new byte[1024];

            for (int si = 0; si < loopSourceCount; si++)
            {
                int off = si * TileByteSize;
                var sourceTile = sourceBytes.AsSpan(off, TileByteSize);
                var sourceHash = ComputeTileHash(sourceTile);
                if (!destinationHashMap.TryGetValue(sourceHash, out var sameHashCandidates))
                {
                    continue;
                }

                int bestIndex = -1;
                ushort bestFlipBits = 0;
                // The last matching candidate wins, unless a candidate at the source's own index
                // with no flip matches, which ends the search at once.
                foreach (var candidate in sameHashCandidates)
                {
                    int destOff = candidate.Index * TileByteSize;
                    var destTile = destinationBytes.AsSpan(destOff, TileByteSize);
                    // Flip bit 16384 flips the destination tile horizontally and 32768 vertically
                    // into the scratch buffer before the byte comparison.
                    CopyFlippedTile(
                        destTile,
                        sourceFlipped,
                        flipH: (candidate.FlipBits & 16384) != 0,
                        flipV: (candidate.FlipBits & 32768) != 0);
                    if (sourceTile.SequenceEqual(sourceFlipped.AsSpan(0, TileByteSize)))
                    {
                        bestIndex = candidate.Index;
                        bestFlipBits = candidate.FlipBits;
                        if (candidate.Index == si && candidate.FlipBits == 0)
                            break;
                    }
                }

                if (bestIndex >= 0)
                {
                    baseBySource[si] = bestIndex;
                    flipXorBySource[si] = bestFlipBits;
                }
            }

            // The finished table is cached under the (source, destination) pair for later pastes.
            remap = new TilesetPasteRemap(baseBySource, flipXorBySource);
            _tilesetPasteRemapCache[key] = remap;
            return true;
        }

        /// <summary>
        /// Counts how often each base id occurs in the copied buffer. A buffer of 5, 5, 9 gives {5:
        /// 2, 9: 1}. Ids at or above MaxBaseTileCount are skipped, and only width × height cells
        /// are read.
        /// </summary>
        private Dictionary<int, int> CollectUsedBaseTileIdCountsFromCopiedBuffer()
        {
            var used = new Dictionary<int, int>();
            if (_tileCopyBuffer == null || _tileCopyWidth <= 0 || _tileCopyHeight <= 0)
                return used;

            int expectedCount = Math.Min(_tileCopyWidth * _tileCopyHeight, _tileCopyBuffer.Length);
            for (int i = 0; i < expectedCount; i++)
            {
                int baseId = _tileCopyBuffer[i] & BaseTileIdMask;
                if (baseId < 0 || baseId >= MaxBaseTileCount)
                    continue;

                used.TryGetValue(baseId, out int current);
                used[baseId] = current + 1;
            }

            return used;
        }
    }
}
