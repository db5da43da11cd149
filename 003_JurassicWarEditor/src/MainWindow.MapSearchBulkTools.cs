/*
 * Builds a searchable list of the current map's contents and applies batch edits to selected
 * entity records. Search rows come from three places: the OB entity chain, the OI item chain and
 * the tree bits of each BG cell. The search and bulk windows get a revision string when they open,
 * and the find, batch and bulk callbacks check it again with RequireSearchRevision so that stale
 * record offsets are rejected. Batch edits work on a copy of OB and are checked through a
 * candidate map and an asset validation. Only then does the copy replace the live OB, after an
 * undo snapshot is recorded.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Editor.Models;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new array of the same length, so the snapshots below do not share buffers with the
    /// live sections that later edits write into; a null source becomes an empty array rather than
    /// null.
    /// </summary>
    private static byte[] Copy(byte[]? source)
    {
        if (source == null)
            return Array.Empty<byte>();

        var result = new byte[source.Length];
        System.Buffer.BlockCopy(source, 0, result, 0, source.Length);
        return result;
    }

    /// <summary>
    /// Only the first capture for each map key is kept; later calls for the same key return early,
    /// so the stored snapshot stays the state seen at first capture. An empty or null key is never
    /// stored.
    /// </summary>
    private void CaptureOriginalMapIfNeeded(string mapKey, byte[] si, byte[] gi, byte[] ob, byte[] oi, byte[] om, byte[] bi, byte[] ev, byte[] bg, byte[] mo)
    {
        if (string.IsNullOrEmpty(mapKey) || _originalMapSnapshots.ContainsKey(mapKey))
            return;

        _originalMapSnapshots[mapKey] = new FullMapSnapshot(Copy(si), Copy(gi), Copy(ob), Copy(oi), Copy(om), Copy(bi), Copy(ev), Copy(bg), Copy(mo), JsonSerializer.Serialize(_customMapInfo), JsonSerializer.Serialize(_projectData));
    }

    /// <summary>
    /// Returns null when no map is loaded; otherwise it copies all nine sections of the live map
    /// and serializes the current map info and project data.
    /// </summary>
    private FullMapSnapshot? CaptureEffectiveMapSnapshot()
    {
        if (_currentMap == null)
            return null;

        return new FullMapSnapshot(
            Copy(_currentMap.SI),
            Copy(_currentMap.GI),
            Copy(_currentMap.OB),
            Copy(_currentMap.OI),
            Copy(_currentMap.OM),
            Copy(_currentMap.BI),
            Copy(_currentMap.EV),
            Copy(_currentMap.BG),
            Copy(_currentMap.MO),
            JsonSerializer.Serialize(_customMapInfo),
            JsonSerializer.Serialize(_projectData));
    }

    private static IEnumerable<int> EnumerateOiPool(byte[] gi, byte[] oi, int giHeadOffset)
    {
        // The head pointer in GI points at the first active OI item. Follow
        // the full chain and stop on a loop or an offset outside the pool.
        if (giHeadOffset < 0 || giHeadOffset + 4 > gi.Length) yield break;
        // The head is read as an unsigned value, so a zero head ends the walk at once and yields
        // nothing.
        uint current = BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(giHeadOffset, 4));
        var seen = new HashSet<uint>();
        // The iteration count is capped at the number of whole entries in OI, so even a long chain
        // of distinct valid offsets stops.
        int max = oi.Length / OiEntrySize;
        while (current != 0 && seen.Add(current) && seen.Count <= max)
        {
            // Offset 0 and misaligned offsets end the walk, and so does an entry that does not fit
            // in OI; the items already yielded are kept.
            if (current < OiEntrySize || current % OiEntrySize != 0 || current + OiEntrySize > oi.Length) yield break;
            yield return (int)current;
            // Each OI entry stores the offset of the next entry at byte 12.
            current = BinaryPrimitives.ReadUInt32LittleEndian(oi.AsSpan((int)current + 12, 4));
        }
    }


    /// <summary>
    /// Ids 1–13 are units, 14–25 critters and 26–39 buildings; 0 and anything above 39 give
    /// "Unknown". For example, id 20 gives "Critter".
    /// </summary>
    private static string EntityKind(int id) => id is >= 1 and <= 13 ? ActionUnitCaption : id is >= 14 and <= 25 ? "Critter" : id is >= 26 and <= 39 ? "Building" : "Unknown";
    /// <summary>
    /// Uses the same id ranges as EntityKind, with a generic "Entity n" label outside them.
    /// </summary>
    private static string EntityName(int id) => id is >= 1 and <= 13 ? GameNames.GetUnitLabel(id) : id is >= 14 and <= 25 ? GameNames.GetCritterLabel(id) : id is >= 26 and <= 39 ? GameNames.GetBuildingLabelHex(id) : "Entity " + id;

    private void OpenEventDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (_currentMap is null)
        {
            System.Windows.MessageBox.Show(this, "No map is loaded.", "Event diagnostics");
            return;
        }
        // Opens a non-modal window over the EV section, passing the current map dimensions.
        new EventDiagnosticsWindow(_currentMap.EV, _currentMapWidth, _currentMapHeight, EditorLocalization.Translate(MapSourceCaption)) { Owner = this }.Show();
    }

    private List<MapSearchEntry> BuildMapSearchEntries()
    {
        var rows = new List<MapSearchEntry>();
        if (_currentMap == null)
            return rows;

        // The revision is read once and stamped on every row, so all rows of one build go stale
        // together.
        string revision = SearchRevision();
        // The entity chain's head pointer is read from GI offset 190.
        foreach (int offset in EnumerateObPoolOffsets(_currentMap.GI, _currentMap.OB, 190))
        {
            // Records sit on a 96-byte stride; a record whose stride runs past the end of OB is
            // skipped.
            if (offset + 96 > _currentMap.OB.Length)
                continue;

            byte id = _currentMap.OB[offset];
            byte owner = _currentMap.OB[offset + 2];
            // Bytes 43 and 45 hold pixel positions; dividing by 32 gives the cell, so 100 px falls
            // in cell 3.
            int xCell = BinaryPrimitives.ReadUInt16LittleEndian(_currentMap.OB.AsSpan(offset + 43, 2)) / 32;
            int yCell = BinaryPrimitives.ReadUInt16LittleEndian(_currentMap.OB.AsSpan(offset + 45, 2)) / 32;

            // Include the effective balance edits so searching a stat
            // finds records this editor has already changed.
            byte[] effective = EffectiveUnitStats(_currentMap.OB.AsSpan(offset, 88).ToArray(), offset);
            string details = $"HP {effective[10]}/{effective[8]}, " +
                             $"MP {effective[13]}/{effective[9]}, OP {effective[11]}, " +
                             $"DP {effective[12]}, VP {effective[14]}";
            // Only ids 1–8 get a loadout description, and it is built from the raw 88 record
            // bytes, not from the effective stats.
            if (id is >= 1 and <= 8)
            {
                var loadoutRecord = new byte[88];
                Buffer.BlockCopy(_currentMap.OB, offset, loadoutRecord, 0, 88);
                details += " · " + GameItems.DescribeLoadout(id, loadoutRecord);
            }

            string kind = EntityKind(id);
            string baseName = EntityName(id);
            string? customName = _independentAssets.GetValueOrDefault(InstanceAsset(offset))?.Name;
            // A custom instance name wins. Without one, the plain game name is used for explicit
            // originals, and the pack asset name otherwise.
            string name = customName ?? (IsExplicitOriginal(offset) ? baseName : PackAssetName(id, baseName));
            // The slot is offset / 96, so the record at offset 192 is slot 2.
            rows.Add(new MapSearchEntry(kind, id, name, owner, xCell, yCell, offset / 96, offset, true, details) { Revision = revision });
        }

        // Standalone item objects live in the OI pool whose head pointer
        // is stored at 0x0ce in GI.
        foreach (int offset in EnumerateOiPool(_currentMap.GI, _currentMap.OI, 206))
        {
            // An item entry holds its id at byte 0 and its cell X and Y at bytes 1 and 2; items
            // have no owner, so -1 is passed.
            byte id = _currentMap.OI[offset];
            rows.Add(new MapSearchEntry("Item", id, GameNames.GetItemLabel(id), -1,
                _currentMap.OI[offset + 1], _currentMap.OI[offset + 2], offset / OiEntrySize, offset, false,
                GameItems.Get(id).Effect) { Revision = revision });
        }

        // Trees are background cells. They are searchable, but they are not
        // entity records.
        for (int y = 0; y < _currentMapHeight; y++)
        {
            for (int x = 0; x < _currentMapWidth; x++)
            {
                // The tree type is bits 11–15 of the BG value; 0x1800 gives (0x1800 >> 11) & 0x1f
                // = 3. Only type 0 means no tree.
                int treeType = (_currentMap.GetBg(x, y) >> 11) & 0x1f;
                if (treeType <= 0)
                    continue;
                // Tree types are offset by 39 when looked up as pack assets, so they follow the
                // building ids that end at 39. Tree rows carry slot and offset 0 because they are
                // not records.
                rows.Add(new MapSearchEntry("Tree", treeType, PackAssetName(treeType + 39, TreeLabels.Get(treeType)), -1, x, y, 0, 0, false, "Scenery") { Revision = revision });
            }
        }
        return rows;
    }

    private void OpenMapSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_currentMap == null)
        {
            System.Windows.MessageBox.Show(this, "No map is loaded.", "Map search");
            return;
        }

        // Rebuilding from the live map lets a search window opened before an
        // edit be refreshed and compared against the current revision instead
        // of silently acting on stale record offsets.
        var win = new MapSearchWindow(
            BuildMapSearchEntries(),
            FocusSearchEntry,
            ApplySearchBatch,
            BuildMapSearchEntries,
            SelectWorkflowSearchRows) { Owner = this };
        // Opened without blocking, so the map can be edited while the window stays open; the
        // rebuild callback is then what fetches current rows.
        win.Show();
    }

    private void FocusSearchEntry(MapSearchEntry row)
    {
        // Throws when the row came from an earlier revision, before any selection is cleared.
        RequireSearchRevision(row.Revision);
        // "Find" is a read-only navigation command: centre on the asset,
        // select it and show its details in the Inspector.
        ClearWorkflowSelection();
        // Entity rows whose 88-byte record fits in OB jump to the matching unit entry. Any other
        // row, or an entity with no matching entry, falls back to centring on its cell and writing
        // the row text to the properties panel.
        if (row.IsEntity && _currentMapOb != null && row.RecordOffset + 88 <= _currentMapOb.Length)
        {
            var unit = _currentUnitEntries.FirstOrDefault(u => u.Offset == row.RecordOffset);
            if (unit != null)
            {
                FocusOnUnitEntry(unit);
                return;
            }
        }
        FocusOnTile(row.X, row.Y);
        if (PropText != null)
            PropText.Text = $"{row.Kind}: {row.Name} at {row.X},{row.Y} (slot {row.Slot}).\n{row.Details}";
    }

    private void FocusOnTile(int x, int y)
    {
        if (MapScroll == null)
            return;

        // Raise a small zoom to 1.5x so the tile is easy to see.
        if (_zoom < 1.5)
            SetZoom(1.5, false, false);

        // The scroll is queued on the dispatcher and UpdateLayout runs first, so the viewport size
        // and extent reflect the zoom change made just above.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MapScroll.UpdateLayout();
            const double px = 32.0, pad = 16.0;
            // Each cell is 32 px and the 16 px pad reaches the cell's centre; cell 10 is 336 px,
            // and at zoom 2 that is 672 px minus half the viewport, clamped at 0.
            double xPx = x * px + pad;
            double yPx = y * px + pad;
            MapScroll.ScrollToHorizontalOffset(Math.Max(0, xPx * _zoom - MapScroll.ViewportWidth / 2));
            MapScroll.ScrollToVerticalOffset(Math.Max(0, yPx * _zoom - MapScroll.ViewportHeight / 2));
        }));
    }

    /// <summary>
    /// The revision joins the edit counter, the map key and the document fingerprint, so a change
    /// to any of them makes earlier rows stale.
    /// </summary>
    private string SearchRevision() =>
        _mapEditRevision + "/" + (_currentMapKey ?? "") + "/" + DocumentFingerprint();

    private void RequireSearchRevision(string revision)
    {
        // The message tells the user to reopen the tool, because the old offsets may no longer
        // name the same records.
        if (_currentMap == null || revision != SearchRevision())
            throw new InvalidDataException("The map changed. Reopen search or bulk tools to select the current entities.");
    }

    private void ApplySearchBatch(IReadOnlyList<MapSearchEntry> rows, BatchEditRequest request)
    {
        // Validate the complete selected batch before SelectWorkflowSearchRows
        // clears the current overlay: a stale row must not erase visual work.
        foreach (var selected in rows)
            RequireSearchRevision(selected.Revision);
        // Search rows become the workflow selection even when they are items or trees; only entity
        // rows go on to the edit.
        SelectWorkflowSearchRows(rows);

        // The whole batch is applied as one edit with one undo item.
        ApplyBatchToOffsets(
            rows.Where(r => r.IsEntity).Select(r => r.RecordOffset).Distinct().ToList(),
            request.Tribe,
            request.Preset,
            positions: null);
    }

    private List<int> GetSelectedEntityOffsets()
    {
        var offsets = new List<int>();
        if (_currentMap == null)
            return offsets;

        // A map-search selection takes precedence while the area tool is off.
        var explicitTargets = WorkflowTargets();
        if (!_assetSelectionToolEnabled && explicitTargets.Count > 0)
            return explicitTargets.Where(t => t.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building).Select(t => t.Offset).ToList();

        // Include every active entity record inside the green area.
        foreach (int offset in EnumerateObPoolOffsets(_currentMap.GI, _currentMap.OB, 190))
        {
            int xCell = BinaryPrimitives.ReadUInt16LittleEndian(_currentMap.OB.AsSpan(offset + 43, 2)) / 32;
            int yCell = BinaryPrimitives.ReadUInt16LittleEndian(_currentMap.OB.AsSpan(offset + 45, 2)) / 32;
            if (_assetSelectionActive &&
                xCell >= _assetSelectionMinX && xCell <= _assetSelectionMaxX &&
                yCell >= _assetSelectionMinY && yCell <= _assetSelectionMaxY)
            {
                byte id = _currentMap.OB[offset];
                // This check uses only upper bounds: id 0 counts as a unit, and every id above 25
                // counts as a building.
                var kind = id <= 13 ? AssetKind.Unit : id <= 25 ? AssetKind.Critter : AssetKind.Building;
                if (MatchesAssetSelectionFilter(kind))
                    offsets.Add(offset);
            }
        }

        // Preserve single-click batch behaviour when there is no area.
        if (offsets.Count == 0 && _selectedEntry != null && _currentMapOb != null)
        {
            // A selected entry whose record moved or changed is rejected, so the result can be
            // empty even with a selection.
            int offset = FindObOffsetForEntry(_selectedEntry);
            if (offset >= 0)
                offsets.Add(offset);
        }
        return offsets;
    }

    /// <summary>
    /// Re-check that a unit selection still names the same active record and
    /// payload before its offset is used.
    /// </summary>
    private int FindObOffsetForEntry(UnitEntry entry)
    {
        // The entry's record offset is kept in the local named width. It must be a positive
        // multiple of 96, fit a whole record, lie on the active OB chain and still match the first
        // 88 payload bytes; otherwise the result is -1.
        int width = entry.Offset;
        if (_currentMapOb == null || entry.Payload == null || entry.Payload.Length < 88)
            return -1;
        if (width < 96 || width % 96 != 0 || width + 96 > _currentMapOb.Length ||
            !EnumerateObPoolOffsets(_currentMap?.GI ?? Array.Empty<byte>(), _currentMapOb, 190).Contains(width))
        {
            return -1;
        }
        if (!_currentMapOb.AsSpan(width, 88).SequenceEqual(entry.Payload.AsSpan(0, 88)))
            return -1;

        return width;
    }

    private void OpenBulkTools_Click(object sender, RoutedEventArgs e)
    {
        if (_currentMap == null)
        {
            System.Windows.MessageBox.Show(this, "No map is loaded.", "Bulk tools");
            return;
        }

        // The offsets are fixed when the window opens; later changes to the selection do not reach
        // this window.
        var offsets = GetSelectedEntityOffsets();
        string status = offsets.Count == 0
            ? "No entities are selected. Create a green asset selection or select one entity."
            : $"{offsets.Count} active entity record(s) selected.";

        var workflowTargets = WorkflowTargets();
        // The anchor is the smallest X among the selected targets, then the area's minimum corner,
        // then the selected entry's pixel X divided by 32, and 0 when none of these exist.
        int anchorX = workflowTargets.Count > 0 ? workflowTargets.Min(t => t.X) : (_assetSelectionActive ? _assetSelectionMinX : (_selectedEntry?.Xpx).GetValueOrDefault() / 32);
        int anchorY = workflowTargets.Count > 0 ? workflowTargets.Min(t => t.Y) : (_assetSelectionActive ? _assetSelectionMinY : (_selectedEntry?.Ypx).GetValueOrDefault() / 32);

        string revision = SearchRevision();
        var win = new BulkToolsWindow(status, anchorX, anchorY, request =>
        {
            // After each apply the revision is renewed, so the same window can apply again after
            // its own edits, while any other edit to the map makes it throw.
            RequireSearchRevision(revision);
            ApplyBulkRequest(offsets, request);
            revision = SearchRevision();
        })
        { Owner = this };
        win.Show();
    }

    private void ApplyBulkRequest(IReadOnlyList<int> offsets, BulkEditRequest request)
    {
        Dictionary<int, (int XCell, int YCell)>? positions = null;
        // A formation name starting with "Keep" leaves positions null, so the entities are not
        // moved.
        if (!request.Formation.StartsWith("Keep", StringComparison.OrdinalIgnoreCase))
        {
            positions = new Dictionary<int, (int, int)>();
            int count = offsets.Count;
            // Grid rows hold ceil(sqrt(count)) entities; 10 entities give 4 per row.
            int perRow = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, count))));
            // Checked before any position is computed, so zero or negative spacing changes
            // nothing.
            if (request.Spacing < 1)
                throw new InvalidDataException("Spacing must be positive.");
            // The radius gives each entity about one spacing of circumference: 10 entities at
            // spacing 2 give ceil(20 / 6.283) = 4. The result is never below the spacing.
            long circleRadius = Math.Max(request.Spacing, (long)Math.Ceiling((double)Math.Max(1, count) * request.Spacing / (2 * Math.PI)));

            for (int index = 0; index < count; index++)
            {
                (long xCell, long yCell) = request.Formation switch
                {
                    "Row" => (request.AnchorX + (long)index * request.Spacing, request.AnchorY),
                    "Column" => (request.AnchorX, request.AnchorY + (long)index * request.Spacing),
                    "Grid" => (request.AnchorX + (long)(index % perRow) * request.Spacing,
                        request.AnchorY + (long)(index / perRow) * request.Spacing),
                    "Circle" => (request.AnchorX + (long)Math.Round(Math.Cos(index * 2.0 * Math.PI / Math.Max(1, count)) * circleRadius),
                        request.AnchorY + (long)Math.Round(Math.Sin(index * 2.0 * Math.PI / Math.Max(1, count)) * circleRadius)),
                    _ => (request.AnchorX, request.AnchorY)
                };
                // Clamp each position onto the map.
                positions[offsets[index]] = (
                    (int)Math.Clamp(xCell, 0, Math.Max(0, _currentMapWidth - 1)),
                    (int)Math.Clamp(yCell, 0, Math.Max(0, _currentMapHeight - 1)));
            }
        }

        ApplyBatchToOffsets(offsets, request.Tribe, request.Preset, positions);
    }

    private void ApplyBatchToOffsets(IReadOnlyList<int> offsets, int? tribe, string? preset,
        IReadOnlyDictionary<int, (int XCell, int YCell)>? positions)
    {
        // Returns silently with no map, no map key or an empty offset list, so an empty selection
        // makes no undo entry.
        if (_currentMapOb == null || _currentMap == null || string.IsNullOrEmpty(_currentMapKey) || offsets.Count == 0)
            return;

        // Pending Inspector edits are committed first so that the batch is not built on stale
        // bytes.
        if (!CommitInspectorDraft())
            throw new InvalidOperationException("Correct or apply the Inspector changes first. " + InspectorError.Text);

        // Selected targets that are not entity records stay selected after
        // the batch.
        var nonEntitySelection = WorkflowTargets().Where(t => t.Kind is AssetKind.Item or AssetKind.Tree).ToArray();

        // All writes go to this copy, so an exception later in the batch leaves the live OB
        // unchanged.
        var ob = Copy(_currentMapOb);
        var workshopInstances = new List<JurassicWar.Core.Maps.CustomMapFile.AssetInstance>();
        foreach (int offset in offsets)
        {
            // Offsets below 96 or with no room for a whole record are skipped rather than
            // rejected.
            if (offset < 96 || offset + 96 > ob.Length)
                continue;
            byte id = ob[offset];
            if (tribe != null && IsOwnershipMarker(offset))
            {
                byte oldOwner = ob[offset + 1];
                // The new owner is clamped to 0–8 and written to both bytes 1 and 2, and the asset
                // is then rebased from the old owner.
                byte owner = (byte)Math.Clamp(tribe.Value, 0, 8);
                ob[offset + 1] = ob[offset + 2] = owner;
                RebaseAssetOwner(ob, offset, oldOwner, offset);
            }
            // A non-null result is a workshop asset id that must be recorded as an instance in the
            // map info.
            var assetId = ApplyEntityPreset(ob, offset, id, preset);
            if (assetId.HasValue)
                workshopInstances.Add(new JurassicWar.Core.Maps.CustomMapFile.AssetInstance(offset, assetId.Value));
            if (positions != null && positions.TryGetValue(offset, out var cell))
            {
                int oldX = BinaryPrimitives.ReadUInt16LittleEndian(ob.AsSpan(offset + 43, 2));
                int oldY = BinaryPrimitives.ReadUInt16LittleEndian(ob.AsSpan(offset + 45, 2));
                int oldXCell = oldX / 32;
                int oldYCell = oldY / 32;
                int xCell = Math.Clamp(cell.XCell, 0, Math.Max(0, _currentMapWidth - 1));
                int yCell = Math.Clamp(cell.YCell, 0, Math.Max(0, _currentMapHeight - 1));
                // A footprint that crosses the edge aborts the whole batch, not just this entity.
                if (MapStartLocations.Footprint(id, new MapPoint(xCell, yCell)).Any(p => p.X < 0 || p.Y < 0 || p.X >= _currentMapWidth || p.Y >= _currentMapHeight))
                    throw new InvalidOperationException("The batch move would put a building footprint outside the map. Choose a position away from the edge.");
                BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(offset + 43, 2), (ushort)(xCell * 32));
                BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(offset + 45, 2), (ushort)(yCell * 32));
                // Shift the entity's targets by the same distance.
                ShiftEntityTargets(ob, offset, xCell * 32 - oldX, yCell * 32 - oldY, _currentMapWidth, _currentMapHeight);
                // These fields hold the cell position as single bytes.
                foreach (int field in new[] { 64, 79 })
                    ob[offset + field] = (byte)xCell;
                foreach (int field in new[] { 65, 80 })
                    ob[offset + field] = (byte)yCell;
                // Bytes 85 and 86 are rewritten only for ids below 26, except id 4.
                if (id != 4 && id < 26)
                {
                    ob[offset + 85] = (byte)xCell;
                    ob[offset + 86] = (byte)yCell;
                }
                // Wildlife roam bounds move with the entity.
                ShiftWildlifeBounds(ob, offset, xCell - oldXCell, yCell - oldYCell, _currentMapWidth, _currentMapHeight);
            }
        }

        // The candidate map is the current map with OB replaced by the edited copy. Ownership
        // errors are tolerated, and any other validation error throws.
        var candidateMap = JurassicWar.Core.Maps.CustomMapFile.FromMap(_currentMap, "Bulk edit").ToMap();
        ob.CopyTo(candidateMap.OB, 0);
        var candidateCheck = JurassicWar.Core.Maps.MapIntegrityValidator.Validate(candidateMap);
        if (candidateCheck.ErrorCount > candidateCheck.OwnershipErrorCount)
            throw new InvalidOperationException(candidateCheck.Format("Bulk edit"));
        // A copy of the map info is used, so a failed asset validation leaves _customMapInfo
        // unchanged.
        var candidateInfo = WorldRules.Copy(_customMapInfo ?? new());
        if (workshopInstances.Count > 0)
            (candidateInfo.AssetInstances ??= []).AddRange(workshopInstances);
        RestorePackSources(candidateInfo);
        var candidate = new CustomMapFile
        {
            Info = candidateInfo,
            Sections = new[] { candidateMap.SI, candidateMap.GI, candidateMap.OB, candidateMap.OI, candidateMap.OM, candidateMap.BI, candidateMap.EV, candidateMap.BG, candidateMap.MO }
        };
        // Validate the asset references before committing.
        WorldRules.ValidateAssets(candidate);
        // An edit that changes no bytes and adds no instances returns before the undo snapshot, so
        // it leaves no undo entry.
        if (workshopInstances.Count == 0 && ob.AsSpan().SequenceEqual(_currentMapOb))
            return;

        // The undo snapshot is taken before the override is replaced, so undo restores the state
        // from before the batch.
        RecordUndoSnapshot(_currentMapKey);
        if (workshopInstances.Count > 0)
            _customMapInfo = candidateInfo;
        _obOverrides[_currentMapKey] = ob;
        _currentMapOb = ob;
        _selectedEntry = null;
        RenderMap();
        // Keep the edited entities selected after the render.
        var changedOffsets = offsets.ToHashSet();
        // After the render, the edited entities are selected again from the refreshed targets,
        // together with the item and tree targets saved earlier.
        SetWorkflowTargets(AllWorkflowTargets().Where(t => t.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building && changedOffsets.Contains(t.Offset)).Concat(nonEntitySelection));
        RenderUnitsOverlayOnly();
        RenderAdvancedDiagnosticsOverlay();
        UpdateSelectedOverlay();
        UpdateSelectedPanel();
        UpdateLiveCapacityStatus();
    }
}
