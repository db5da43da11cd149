/*
 * Shows a summary of the selected map and renders it, and resizes the currently loaded map in
 * place. UpdateInfoAndMaybeRender reads a map's nine sections, swaps in any per-map override
 * buffers, builds a PwarMap, and reports its size and counts before rendering. ResizeCurrentMap
 * checks a request and refuses any resize that would clip start locations, ground items or active
 * effects. It then rebuilds the tile-grid buffers around the anchor offset and rewrites header
 * coordinates. Scripted metadata changes are first gathered as a dry run for confirmation and
 * applied only after an undo snapshot. The results are stored as overrides, and the key is added
 * to the resized set, which lets the info refresh accept override buffers whose length differs
 * from the stored sections.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using SkiaSharp;
using WinForms = System.Windows.Forms;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the properties text for the map chosen in MapSelect, then renders it and fits or
    /// centres the view; with nothing usable loaded it clears the text and the image and stops.
    /// </summary>
    private void UpdateInfoAndMaybeRender()
    {
        if ((_mapsArc == null && _documentSections == null) || _mapCount <= 0 || MapSelect == null)
        {
            PropText.Text = "No maps loaded";
            MapImage.Source = null;
            return;
        }

        // With no selection, the first map is chosen, so mapNum is 1-based and never below 1 past
        // this point.
        if (MapSelect.SelectedIndex < 0) MapSelect.SelectedIndex = 0;
        int mapNum = MapSelect.SelectedIndex + 1;
        int totalSections = _documentSections?.Length ?? _mapsArc!.Entries.Count;
        // Each map spans nine consecutive sections. A known group supplies its own start index;
        // otherwise map n starts at (n-1)*9, so map 3 starts at section 18.
        int baseIdx = _mapGroups != null && mapNum - 1 < _mapGroups.Count ? _mapGroups[mapNum - 1].StartIndex : (mapNum - 1) * 9;
        // All nine sections baseIdx..baseIdx+8 must exist. With 27 sections, map 3 (base 18) ends
        // at 26 and passes; map 4 (base 27) is rejected.
        if (baseIdx < 0 || baseIdx + 8 >= totalSections)
        {
            PropText.Text = $"Invalid map index (mapNum={mapNum})";
            MapImage.Source = null;
            return;
        }

        // Section order within a map is header, GI, OB, OI, OM, BI, EV, BG, MO; the PwarMap
        // constructor below takes them in that order.
        byte[]? header = ReadDocumentSection(baseIdx, 0);
        byte[]? gi = ReadDocumentSection(baseIdx, 1);
        byte[]? ob = ReadDocumentSection(baseIdx, 2);
        byte[]? oi = ReadDocumentSection(baseIdx, 3);
        byte[]? om = ReadDocumentSection(baseIdx, 4);
        byte[]? bi = ReadDocumentSection(baseIdx, 5);
        byte[]? ev = ReadDocumentSection(baseIdx, 6);
        byte[]? bg = ReadDocumentSection(baseIdx, 7);
        byte[]? mo = ReadDocumentSection(baseIdx, 8);

        // Overrides are keyed by source label and 1-based map number. The header and EV sections
        // have no override here.
        string overKey = $"{_mapSourceLabel}|{mapNum}";
        bool resized = _resizedMapKeys.Contains(overKey);
        // An override replaces its section only if it has the same length or the map was resized.
        // A length-changed buffer for a key not in the resized set is ignored, and the stored
        // section is used.
        if (_giOverrides.TryGetValue(overKey, out var giBytes) && giBytes != null && (resized || giBytes.Length == (gi?.Length ?? 0))) gi = giBytes;
        if (_oiOverrides.TryGetValue(overKey, out var oiBytes) && oiBytes != null && (resized || oiBytes.Length == (oi?.Length ?? 0))) oi = oiBytes;
        if (_omOverrides.TryGetValue(overKey, out var omBytes) && omBytes != null && (resized || omBytes.Length == (om?.Length ?? 0))) om = omBytes;
        if (_biOverrides.TryGetValue(overKey, out var biBytes) && biBytes != null && (resized || biBytes.Length == (bi?.Length ?? 0))) bi = biBytes;
        if (_bgOverrides.TryGetValue(overKey, out var bgBytes) && bgBytes != null && (resized || bgBytes.Length == (bg?.Length ?? 0))) bg = bgBytes;
        if (_moOverrides.TryGetValue(overKey, out var moBytes) && moBytes != null && (resized || moBytes.Length == (mo?.Length ?? 0))) mo = moBytes;
        if (_obOverrides.TryGetValue(overKey, out var obBytes) && obBytes != null && (resized || obBytes.Length == (ob?.Length ?? 0))) ob = obBytes;

        // Missing sections become empty arrays, so PwarMap always gets nine non-null buffers.
        header ??= Array.Empty<byte>();
        var pwMap = new PwarMap(
            header,
            gi ?? Array.Empty<byte>(),
            ob ?? Array.Empty<byte>(),
            oi ?? Array.Empty<byte>(),
            om ?? Array.Empty<byte>(),
            bi ?? Array.Empty<byte>(),
            ev ?? Array.Empty<byte>(),
            bg ?? Array.Empty<byte>(),
            mo ?? Array.Empty<byte>());

        string paletteUsed = "MAIN.PAL";
        int extras = 0;
        int items = 0;
        // Any exception while counting is swallowed, so the panel still shows, with extras and
        // items at whatever value they reached.
        try
        {
            // Counts cells whose BG value has a nonzero top five bits (11–15); a cell value of
            // 0x0800 counts, 0x07FF does not.
            for (int y = 0; y < pwMap.Height; y++)
            for (int x = 0; x < pwMap.Width; x++)
                if (((pwMap.GetBg(x, y) >> 11) & 0x1F) > 0) extras++;
            items = ExtractItems(pwMap).Count;
        }
        catch { }

        // Victory text is looked up with the 0-based map index.
        string vicText = GetVictoryConditionDisplay(mapNum - 1, _mapCount);
        PropText.Text = string.Join(Environment.NewLine, new[]
        {
            "Loaded source: " + _mapSourceLabel,
            $"Maps in file: {_mapCount}",
            $"Using map #{mapNum} (baseIdx={baseIdx})",
            $"Map {mapNum} size: {pwMap.Width}x{pwMap.Height}",
            vicText,
            $"TilesetId={pwMap.TilesetId}",
            $"GI bytes: {pwMap.GI.Length}",
            $"BG bytes: {pwMap.BG.Length}",
            $"Extras (BG>>11 >0): {extras}",
            $"Ground items (OI): {items}",
            $"Tiles bytes: {_tiles?.Length ?? 0}",
            "Palette used: " + paletteUsed,
            $"Sprite bank: {_unitTrs?.Sprites.Count ?? 0} sprites",
        });

        // Rendering runs after the text is set, and the fit or centre request follows so it uses
        // the freshly rendered map.
        RenderMap();
        RequestFitOrCenterAfterMapLoad();
    }

    /// <summary>
    /// Returns null on success, ResizeCancelled if the user declines the listed metadata changes,
    /// or a message to show. Every return before the undo snapshot leaves the stored map and its
    /// overrides untouched, because all edits up to then act on clones.
    /// </summary>
    private string? ResizeCurrentMap(MapResizeRequest req)
    {
        if (_currentMap == null || string.IsNullOrEmpty(_currentMapKey))
            return "No map is currently loaded.";
        // New size must be 1..256 tiles wide and 1..176 tiles high.
        if (req.NewWidth <= 0 || req.NewHeight <= 0 || req.NewWidth > 256 || req.NewHeight > 176)
            return "Invalid map size.";
        // Pending Inspector edits are committed first, so the buffers cloned below include them.
        if (!CommitInspectorDraft())
            return "Correct or apply the Inspector changes first. " + InspectorError.Text;

        // A map reporting zero width or height falls back to the tracked dimensions.
        int oldWidth = _currentMap.Width > 0 ? _currentMap.Width : _currentMapWidth;
        int oldHeight = _currentMap.Height > 0 ? _currentMap.Height : _currentMapHeight;
        if (oldWidth <= 0 || oldHeight <= 0)
            return "Current map size is unknown.";
        (int offsetX, int offsetY) = GetResizeAnchorOffset(oldWidth, oldHeight, req.NewWidth, req.NewHeight, req.Anchor);

        // Clones let UpdateGiForResize and the Shift calls edit in place without touching
        // _currentMap if a later check refuses the resize or the user cancels.
        byte[] giBytes = CloneBytes(_currentMap.GI) ?? Array.Empty<byte>();
        byte[] obBytes = CloneBytes(_currentMap.OB) ?? Array.Empty<byte>();
        byte[] oiBytes = CloneBytes(_currentMap.OI) ?? Array.Empty<byte>();
        byte[] bgBytes = CloneBytes(_currentMap.BG) ?? Array.Empty<byte>();
        byte[] biBytes = CloneBytes(_currentMap.BI) ?? Array.Empty<byte>();
        byte[] moBytes = CloneBytes(_currentMap.MO) ?? Array.Empty<byte>();
        byte[] omBytes = CloneBytes(_currentMap.OM) ?? Array.Empty<byte>();

        // The layout comes from the BG buffer (two bytes per tile); BI and MO are then resized
        // with the same stride and layout height.
        if (!TryGetTileLayout(bgBytes.Length / 2, oldWidth, oldHeight, out int bgOldStride, out int bgLayoutHeight, out bool bgFixedHeight, out string? error))
            return error;

        // A fixed-height layout keeps 176 rows and is always re-laid out with a stride of 256.
        // Otherwise the new layout is exactly the new width by the new height.
        if (bgFixedHeight && req.NewHeight > bgLayoutHeight)
            return $"Max height supported is {bgLayoutHeight} tiles.";
        int bgNewLayoutHeight = bgFixedHeight ? bgLayoutHeight : req.NewHeight;
        int bgNewStride = bgFixedHeight ? 256 : req.NewWidth;
        if (bgFixedHeight && req.NewWidth > bgNewStride)
            return $"Max width supported is {bgNewStride} tiles.";

        // An unchanged size still goes ahead if a buffer needs re-laying out. For example, a fixed
        // layout with stride 128 has 45056 BG bytes, while the new layout needs 256*176*2 = 90112.
        if (req.NewWidth == oldWidth && req.NewHeight == oldHeight)
        {
            bool unchanged = true;
            int newBgBytes = checked(bgNewStride * bgNewLayoutHeight * 2);
            int newEntityBytes = checked(bgNewStride * bgNewLayoutHeight);
            if (bgBytes.Length != 0 && bgBytes.Length != newBgBytes)
                unchanged = false;
            if (biBytes.Length != 0 && biBytes.Length != newEntityBytes)
                unchanged = false;
            if (moBytes.Length != 0 && moBytes.Length != newEntityBytes)
                unchanged = false;
            if (unchanged)
                return $"Map size is already {oldWidth} x {oldHeight}.";
        }

        // Start locations are checked in pixels, 32 per tile, from the 16-bit fields at +43 and
        // +45 of each OB entry. Both the origin and every footprint tile must fit. The slot is
        // reported as its offset divided by 96.
        foreach (int slot in MapStartLocations.Active(_currentMap))
        {
            int ox = BinaryPrimitives.ReadUInt16LittleEndian(obBytes.AsSpan(slot + 43)) + offsetX * 32;
            int oy = BinaryPrimitives.ReadUInt16LittleEndian(obBytes.AsSpan(slot + 45)) + offsetY * 32;
            bool inside = ox >= 0 && oy >= 0 && ox < req.NewWidth * 32 && oy < req.NewHeight * 32;
            if (!inside || MapStartLocations.Footprint(obBytes[slot], new MapPoint(ox / 32, oy / 32))
                .Any(p => p.X >= req.NewWidth || p.Y >= req.NewHeight))
                return $"This resize would clip entity slot {slot / 96} or its building footprint. Move or remove it before resizing.";
        }

        // Ground items hold tile coordinates in bytes 1 and 2 of their entry; any that would fall
        // outside the new size blocks the resize.
        foreach (int slot in EnumerateOiPool(giBytes, oiBytes, 206))
        {
            int itemX = oiBytes[slot + 1] + offsetX;
            int itemY = oiBytes[slot + 2] + offsetY;
            if (itemX < 0 || itemY < 0 || itemX >= req.NewWidth || itemY >= req.NewHeight)
                return $"This resize would clip ground item slot {slot / OiEntrySize}. Move or remove it before resizing.";
        }

        // Each grid copy can only fail on a malformed source; the first failure aborts with its
        // message before anything is stored.
        if (!TryResizeTileBufferU16(bgBytes, oldWidth, oldHeight, bgOldStride, bgLayoutHeight, req.NewWidth, req.NewHeight,
            bgNewLayoutHeight, bgNewStride, offsetX, offsetY, out byte[] bgNew, out error))
            return error;
        if (!TryResizeTileBufferByte(biBytes, oldWidth, oldHeight, bgOldStride, bgLayoutHeight, req.NewWidth, req.NewHeight,
            bgNewLayoutHeight, bgNewStride, offsetX, offsetY, out byte[] biNew, out error))
            return error;
        if (!TryResizeTileBufferByte(moBytes, oldWidth, oldHeight, bgOldStride, bgLayoutHeight, req.NewWidth, req.NewHeight,
            bgNewLayoutHeight, bgNewStride, offsetX, offsetY, out byte[] moNew, out error))
            return error;

        // OM is not re-laid out, only length-checked, and is stored as is.
        if (omBytes.Length != 10800)
            return "The effect pool has an invalid size. Repair it before resizing.";
        // A nonzero 32-bit value at GI offset 198 blocks any resize that shifts or shrinks. A pure
        // grow at the top-left anchor is still allowed.
        uint active = BinaryPrimitives.ReadUInt32LittleEndian(giBytes.AsSpan(198, 4));
        if (active != 0 && (offsetX != 0 || offsetY != 0 || req.NewWidth < oldWidth || req.NewHeight < oldHeight))
            return "This resize would move or clip active effects. Use Tools → Clear active effects first; that action can be undone.";
        byte[] omNew = omBytes;
        // These rewrite the cloned GI, OB and OI buffers in place to the new size and offset.
        UpdateGiForResize(giBytes, req.NewWidth, req.NewHeight, offsetX, offsetY);
        ShiftObEntries(obBytes, req.NewWidth, req.NewHeight, offsetX, offsetY);
        ShiftOiEntries(oiBytes, req.NewWidth, req.NewHeight, offsetX, offsetY);
        // Dry runs with apply false only list what would change. Lost notes join the same list so
        // the user confirms everything at once.
        _lastResizeMetadataChanges = ResizeMetadataChanges(offsetX, offsetY, req.NewWidth, req.NewHeight, apply: false);
        var notes167 = ResizeNotes167(offsetX, offsetY, req.NewWidth, req.NewHeight, apply: false);
        _lastResizeMetadataChanges.AddRange(notes167.Lost);
        _lastResizeNotesMoved167 = notes167.Moved;
        _lastResizeNotesOutside167 = notes167.Lost.Count;
        // Confirmation is asked only when there are changes and a callback is set; with no
        // callback the resize proceeds.
        if (_lastResizeMetadataChanges.Count > 0 && _confirmResizeMetadataChanges != null
            && !_confirmResizeMetadataChanges(_lastResizeMetadataChanges))
            return ResizeCancelled;
        // The snapshot is taken before metadata and overrides change, so undo restores the full
        // pre-resize state.
        RecordUndoSnapshot(_currentMapKey);
        ResizeMetadataChanges(offsetX, offsetY, req.NewWidth, req.NewHeight, apply: true);
        ResizeNotes167(offsetX, offsetY, req.NewWidth, req.NewHeight, apply: true);
        _giOverrides[_currentMapKey] = giBytes;
        _obOverrides[_currentMapKey] = obBytes;
        _oiOverrides[_currentMapKey] = oiBytes;
        _bgOverrides[_currentMapKey] = bgNew;
        _biOverrides[_currentMapKey] = biNew;
        _moOverrides[_currentMapKey] = moNew;
        if (omNew != null && omNew.Length > 0) _omOverrides[_currentMapKey] = omNew;
        // Adding the key lets UpdateInfoAndMaybeRender accept these length-changed overrides.
        _resizedMapKeys.Add(_currentMapKey);
        // The selection is cleared before the info, overlay, panel and diagnostics refresh against
        // the new buffers.
        ClearMapSelectionAfterResize();
        UpdateInfoAndMaybeRender();
        UpdateSelectedOverlay();
        UpdateSelectedPanel();
        RenderAdvancedDiagnosticsOverlay();
        return null;
    }

    /// <summary>
    /// Lists readable descriptions of how camera starts and scripted events are affected by the
    /// shift and new size. It mutates _customMapInfo only when apply is true, so it is called once
    /// as a dry run and once to commit.
    /// </summary>
    private List<string> ResizeMetadataChanges(int offsetX, int offsetY, int newWidth, int newHeight, bool apply)
    {
        var changes = new List<string>();
        if (_customMapInfo == null) return changes;

        // A shifted target that leaves the map is clamped onto its nearest edge tile.
        (int X, int Y) ClampTarget(int x, int y) =>
            (Math.Clamp(x + offsetX, 0, newWidth - 1), Math.Clamp(y + offsetY, 0, newHeight - 1));

        // A camera start outside the new area is reported as clamped. One that stays inside but
        // shifts is reported as moved. With offset 0 and new width 50, x=60 becomes 49 and is
        // reported as outside.
        if (_customMapInfo.CameraStarts != null)
        {
            foreach (var camera in _customMapInfo.CameraStarts)
            {
                var target = ClampTarget(camera.X, camera.Y);
                if (target.X != camera.X + offsetX || target.Y != camera.Y + offsetY)
                    changes.Add($"{GameNames.GetTribeLabel(camera.Tribe)} camera start {camera.X},{camera.Y} is outside the new map; it moves to {target.X},{target.Y}.");
                else if (target.X != camera.X || target.Y != camera.Y)
                    changes.Add($"{GameNames.GetTribeLabel(camera.Tribe)} camera start moves from {camera.X},{camera.Y} to {target.X},{target.Y} with the resized terrain.");
            }
            if (apply)
            {
                // Starts are rebuilt with `with`, so each record is replaced, not edited.
                _customMapInfo.CameraStarts = _customMapInfo.CameraStarts.Select(camera =>
                {
                    var (x, y) = ClampTarget(camera.X, camera.Y);
                    return camera with { X = x, Y = y };
                }).ToList();
            }
        }

        if (_customMapInfo.Triggers == null) return changes;
        var removed = new List<CustomMapFile.TriggerBox>();
        foreach (var trigger in _customMapInfo.Triggers)
        {
            // The box is shifted, then clamped so it keeps at least one tile inside the map. With
            // X=45, Width=10, offset 0 and new width 50: left 45, width clamp(55,46,50)-45 = 5, so
            // it is reported as clipped.
            int sourceX = trigger.X + offsetX, sourceY = trigger.Y + offsetY;
            int sourceRight = sourceX + trigger.Width, sourceBottom = sourceY + trigger.Height;
            int left = Math.Clamp(sourceX, 0, newWidth - 1);
            int top = Math.Clamp(sourceY, 0, newHeight - 1);
            int width = Math.Clamp(sourceRight, left + 1, newWidth) - left;
            int height = Math.Clamp(sourceBottom, top + 1, newHeight) - top;
            bool usesRegion = trigger.UsesRegion;
            bool hasUndoneRegion = usesRegion || trigger.Events.Any(e => e.UsesRegion);
            // A box is wholly outside when its shifted right or bottom edge is at or before 0, or
            // its shifted left or top edge is at or past the new size.
            bool regionOutside = sourceRight <= 0 || sourceBottom <= 0 || sourceX >= newWidth || sourceY >= newHeight;
            string owner = $"\"{trigger.Name}\" ({trigger.X},{trigger.Y}, {trigger.Width}×{trigger.Height})";
            // A region used by the trigger itself, or by every one of its events, makes the
            // trigger removed. Otherwise only the region-using events go and the trigger stays.
            if (hasUndoneRegion && regionOutside)
            {
                if (usesRegion || trigger.Events.All(e => e.UsesRegion))
                {
                    changes.Add($"Scripted event {owner} lies wholly outside the new map and is removed.");
                    removed.Add(trigger);
                    continue;
                }
                changes.Add(trigger.Events.Where(e => e.UsesRegion).All(e => e.Kind == "RevealFog")
                    ? $"Scripted event {owner}: its Reveal fog box lies wholly outside the new map, so the Reveal fog action is removed; the event and its other actions stay."
                    : $"Scripted event {owner}: its region lies wholly outside the new map, so the actions that use the region are removed; the event and its other actions stay.");
                if (apply) trigger.Events.RemoveAll(e => e.UsesRegion);
                // After its region-using events are dropped, the trigger is not reported again as
                // clipped or moved.
                hasUndoneRegion = false;
            }
            if (hasUndoneRegion && (width != trigger.Width || height != trigger.Height))
                changes.Add($"Scripted event {owner} is clipped to {left},{top}, {width}×{height}.");
            else if (hasUndoneRegion && (left != trigger.X || top != trigger.Y))
                changes.Add($"Scripted event {owner} moves to {left},{top}, {width}×{height} with the resized terrain.");

            // Camera, Spawn and Move-order targets are point coordinates, shifted and clamped like
            // camera starts.
            foreach (var triggerEvent in trigger.Events.Where(e => e.Kind is "Camera" or "Spawn"
                || (e.Kind == "Order" && e.Order == "Move")))
            {
                var target = ClampTarget(triggerEvent.X, triggerEvent.Y);
                if (target.X != triggerEvent.X + offsetX || target.Y != triggerEvent.Y + offsetY)
                    changes.Add($"{triggerEvent.Kind} target {triggerEvent.X},{triggerEvent.Y} of \"{trigger.Name}\" is outside the new map; it moves to {target.X},{target.Y}.");
                else if (target.X != triggerEvent.X || target.Y != triggerEvent.Y)
                    changes.Add($"{triggerEvent.Kind} target of \"{trigger.Name}\" moves from {triggerEvent.X},{triggerEvent.Y} to {target.X},{target.Y} with the resized terrain.");
                if (apply)
                {
                    triggerEvent.X = target.X; triggerEvent.Y = target.Y;
                }
            }
            // The clamped box is written even for triggers that do not use a region, so all stored
            // bounds stay inside the map.
            if (apply)
            {
                trigger.X = left; trigger.Y = top; trigger.Width = width; trigger.Height = height;
            }
        }
        // Other triggers that reference a removed one are reported. On apply, their references are
        // cleared before the removed triggers are deleted.
        foreach (var trigger in removed)
            foreach (var owner in CustomMapFile.TriggerReferences(_customMapInfo, trigger.Id, false).Where(owner => !removed.Contains(owner)))
                changes.Add($"Scripted event \"{owner.Name}\" uses the removed event \"{trigger.Name}\"; choose another event for it before saving.");
        if (apply) foreach (var trigger in removed) CustomMapFile.ClearTriggerReferences(_customMapInfo, trigger.Id);
        if (apply && removed.Count > 0) _customMapInfo.Triggers.RemoveAll(removed.Contains);
        return changes;
    }

    /// <summary>
    /// Returns where the old map's origin lands in the new map, in tiles. Values are negative when
    /// shrinking. Halves truncate toward zero: Center from 100 to 80 gives -10, so old column 10
    /// becomes column 0; a change of -5 gives -2.
    /// </summary>
    private static (int offsetX, int offsetY) GetResizeAnchorOffset(int oldWidth, int oldHeight, int newWidth, int newHeight, MapResizeAnchor anchor)
    {
        int deltaX = newWidth - oldWidth;
        int deltaY = newHeight - oldHeight;
        return anchor switch
        {
            MapResizeAnchor.TopLeft => (0, 0),
            MapResizeAnchor.TopRight => (deltaX, 0),
            MapResizeAnchor.BottomLeft => (0, deltaY),
            MapResizeAnchor.BottomRight => (deltaX, deltaY),
            MapResizeAnchor.Center => (deltaX / 2, deltaY / 2),
            MapResizeAnchor.Top => (deltaX / 2, 0),
            MapResizeAnchor.Left => (0, deltaY / 2),
            MapResizeAnchor.Right => (deltaX, deltaY / 2),
            MapResizeAnchor.Bottom => (deltaX / 2, deltaY),
            _ => (0, 0),
        };
    }

    /// <summary>
    /// Copies 16-bit tile cells into a new buffer of newStride*newLayoutHeight cells. Each
    /// destination cell (x,y) takes source cell (x-offsetX, y-offsetY) when that cell lies inside
    /// the old size. All other cells, padding rows and padding columns stay zero.
    /// </summary>
    private static bool TryResizeTileBufferU16(
        byte[] src,
        int oldWidth,
        int oldHeight,
        int oldStride,
        int layoutHeight,
        int newWidth,
        int newHeight,
        int newLayoutHeight,
        int newStride,
        int offsetX,
        int offsetY,
        out byte[] dst,
        out string? error)
    {
        dst = Array.Empty<byte>();
        error = null;
        // An empty source yields an all-zero buffer of the new layout size, not an error.
        if (src == null || src.Length == 0)
        {
            dst = new byte[checked(newStride * newLayoutHeight * 2)];
            return true;
        }
        // An odd byte count cannot hold whole 16-bit cells.
        if (src.Length % 2 != 0)
        {
            error = "BG buffer size is invalid.";
            return false;
        }

        dst = new byte[checked(newStride * newLayoutHeight * 2)];
        for (int y = 0; y < newHeight; y++)
        {
            int srcY = y - offsetY;
            // The unsigned cast rejects negative and too-large source rows in one test; the same
            // test is used for columns below.
            if ((uint)srcY >= (uint)oldHeight)
                continue;
            int srcRow = srcY * oldStride;
            int dstRow = y * newStride;
            for (int x = 0; x < newWidth; x++)
            {
                int srcX = x - offsetX;
                if ((uint)srcX >= (uint)oldWidth)
                    continue;
                int srcIdx = (srcRow + srcX) * 2;
                int dstIdx = (dstRow + x) * 2;
                // Out-of-range indexes from a short or odd-shaped source are skipped instead of
                // throwing, and the cell stays zero.
                if ((uint)(srcIdx + 1) < (uint)src.Length && (uint)(dstIdx + 1) < (uint)dst.Length)
                {
                    dst[dstIdx] = src[srcIdx];
                    dst[dstIdx + 1] = src[srcIdx + 1];
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Same copy as the 16-bit version for one-byte cells. Here any source length is accepted, and
    /// an empty source gives an all-zero buffer.
    /// </summary>
    private static bool TryResizeTileBufferByte(
        byte[] src,
        int oldWidth,
        int oldHeight,
        int oldStride,
        int layoutHeight,
        int newWidth,
        int newHeight,
        int newLayoutHeight,
        int newStride,
        int offsetX,
        int offsetY,
        out byte[] dst,
        out string? error)
    {
        dst = Array.Empty<byte>();
        error = null;
        if (src == null || src.Length == 0)
        {
            dst = new byte[checked(newStride * newLayoutHeight)];
            return true;
        }
        dst = new byte[checked(newStride * newLayoutHeight)];
        for (int y = 0; y < newHeight; y++)
        {
            int srcY = y - offsetY;
            if ((uint)srcY >= (uint)oldHeight)
                continue;
            int srcRow = srcY * oldStride;
            int dstRow = y * newStride;
            for (int x = 0; x < newWidth; x++)
            {
                int srcX = x - offsetX;
                if ((uint)srcX >= (uint)oldWidth)
                    continue;
                int srcIdx = srcRow + srcX;
                int dstIdx = dstRow + x;
                if ((uint)srcIdx < (uint)src.Length && (uint)dstIdx < (uint)dst.Length)
                    dst[dstIdx] = src[srcIdx];
            }
        }
        return true;
    }

    /// <summary>
    /// Guesses the row stride of a tile buffer. An exact width*height match wins. Next comes a
    /// 176-row layout, whose width must come out 1..512 (45056 tiles gives 256). Then divisibility
    /// by height is tried, then by width.
    /// </summary>
    private static bool TryGetTileStride(int totalTiles, int width, int height, out int stride)
    {
        stride = 0;
        if (totalTiles <= 0) return false;
        if (width > 0 && height > 0 && totalTiles == width * height)
        {
            stride = width;
            return stride > 0;
        }

        // Integer division: any count of 176 or more in this path gives a width of at least 1.
        int inferredWidth = totalTiles / 176;
        if (inferredWidth >= 1 && inferredWidth <= 512)
        {
            stride = inferredWidth;
            return true;
        }

        if (height > 0 && totalTiles % height == 0)
        {
            stride = totalTiles / height;
            return stride > 0;
        }

        if (width > 0 && totalTiles % width == 0)
        {
            stride = width;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the stride and row count of a tile buffer and whether it uses the fixed 176-row
    /// layout. Checks run in this order: fixed rows at the given width, exact width*height, any
    /// multiple of 176, a multiple of height, a multiple of width.
    /// </summary>
    private static bool TryGetTileLayout(
        int totalTiles,
        int oldWidth,
        int oldHeight,
        out int oldStride,
        out int layoutHeight,
        out bool fixedHeight,
        out string? error)
    {
        oldStride = 0;
        layoutHeight = 0;
        fixedHeight = false;
        error = null;
        if (totalTiles <= 0)
        {
            error = "Tile buffer is empty.";
            return false;
        }
        const int fixedStrideHeight = 176;
        // The fixed layout is tested before an exact match, so a map 100 by 60 with 17600 tiles is
        // read as stride 100 by 176 rows; with 6000 tiles it is read as exact.
        if (oldWidth > 0 && totalTiles == oldWidth * fixedStrideHeight)
        {
            oldStride = oldWidth;
            layoutHeight = fixedStrideHeight;
            fixedHeight = true;
            return true;
        }
        if (oldWidth > 0 && oldHeight > 0 && totalTiles == oldWidth * oldHeight)
        {
            oldStride = oldWidth;
            layoutHeight = oldHeight;
            fixedHeight = false;
            return true;
        }
        if (totalTiles % fixedStrideHeight == 0)
        {
            oldStride = totalTiles / fixedStrideHeight;
            layoutHeight = fixedStrideHeight;
            fixedHeight = true;
            return true;
        }
        if (oldHeight > 0 && totalTiles % oldHeight == 0)
        {
            oldStride = totalTiles / oldHeight;
            layoutHeight = oldHeight;
            fixedHeight = false;
            return true;
        }
        if (oldWidth > 0 && totalTiles % oldWidth == 0)
        {
            oldStride = oldWidth;
            layoutHeight = totalTiles / oldWidth;
            fixedHeight = false;
            return true;
        }
        error = "Unable to determine tile layout for resize.";
        return false;
    }

    /// <summary>
    /// Rewrites the GI header in place: the tile size fields, the pixel size fields when they
    /// matched the old size, and a pixel coordinate pair that is shifted and clamped. Each group is
    /// touched only when the buffer is long enough.
    /// </summary>
    private static void UpdateGiForResize(byte[] gi, int newWidth, int newHeight, int offsetX, int offsetY)
    {
        if (gi == null || gi.Length == 0)
            return;

        int oldWidthTiles = 0;
        int oldHeightTiles = 0;
        // The old tile counts are read as 16-bit values and rewritten as 32-bit, which needs bytes
        // 74..81. A shorter buffer leaves both old counts 0, so the size fields below stay as they
        // are.
        if (gi.Length >= 82)
        {
            oldWidthTiles = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(74, 2));
            oldHeightTiles = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(78, 2));
            BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(74, 4), (uint)newWidth);
            BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(78, 4), (uint)newHeight);
        }

        if (gi.Length >= 44)
        {
            ushort widthPixels = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(38, 2));
            ushort heightPixels = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(42, 2));
            if (oldWidthTiles > 0)
            {
                // A field equal to the old width times 32 gets the new width times 32, capped at
                // 65535. A field equal to the old tile width gets the new tile width. Any other
                // value is kept. Height is handled alike.
                if (widthPixels == (ushort)(oldWidthTiles * 32))
                    widthPixels = (ushort)Math.Min(65535, newWidth * 32);
                else if (widthPixels == (ushort)oldWidthTiles)
                    widthPixels = (ushort)newWidth;
            }
            if (oldHeightTiles > 0)
            {
                if (heightPixels == (ushort)(oldHeightTiles * 32))
                    heightPixels = (ushort)Math.Min(65535, newHeight * 32);
                else if (heightPixels == (ushort)oldHeightTiles)
                    heightPixels = (ushort)newHeight;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(38, 2), widthPixels);
            BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(42, 2), heightPixels);
        }

        // The pair at offsets 58 and 62 moves by the tile offset times 32 and is clamped into the
        // new pixel area. With a new width of 64, x is clamped to 0..2047.
        if (gi.Length >= 64)
        {
            int targetX = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(58, 2));
            int targetY = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(62, 2));
            targetX += offsetX * 32;
            targetY += offsetY * 32;
            int maxX = Math.Max(0, newWidth * 32 - 1);
            int maxY = Math.Max(0, newHeight * 32 - 1);
            targetX = Math.Clamp(targetX, 0, maxX);
            targetY = Math.Clamp(targetY, 0, maxY);
            BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(58, 2), (ushort)Math.Clamp(targetX, 0, 65535));
            BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(62, 2), (ushort)Math.Clamp(targetY, 0, 65535));
        }
    }

    /// <summary>
    /// Shifts four byte fields of the OB record at offset, only for type bytes 14..23. Fields 81
    /// and 83 move by dx and 82 and 84 by dy, each clamped to 0..size-1 and never above 255.
    /// </summary>
    private static void ShiftWildlifeBounds(byte[] ob, int offset, int dx, int dy, int width, int height)
    {
        byte type = ob[offset];
        if (type < 14 || type > 23) return;
        foreach (int field in new[] { 81, 83 })
            ob[offset + field] = (byte)Math.Clamp(ob[offset + field] + dx, 0, Math.Min(255, Math.Max(0, width - 1)));
        foreach (int field in new[] { 82, 84 })
            ob[offset + field] = (byte)Math.Clamp(ob[offset + field] + dy, 0, Math.Min(255, Math.Max(0, height - 1)));
    }
}
