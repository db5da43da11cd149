/*
 * Handles mouse input on the map image and shows raw tile data. A right-click goes, in order of
 * priority, to a context menu, a clipboard menu, removing an asset in edit mode, or a popup with
 * every data layer at the tile; the popup is built by ShowRawTileDetails from the Describe*
 * helpers. A mouse move goes to the camera drag, brushes, the eraser, the selection rectangles and
 * then the hover highlight. The fields _hoverTileX and _hoverTileY are shared between move, leave
 * and right-click, and hold -1 when no tile is hovered. ApplyItemTileFlags edits the BI layer and
 * keeps a copy of the whole layer per map key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JurassicWar.Editor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Sets bit 0x02 on one tile's BI byte. If biValue is given, that value replaces the old
        /// byte first. For example, old 0x41 with a null biValue becomes 0x43, and biValue 0x10
        /// gives 0x12. Does nothing if no map or map key is loaded, or if the flat index falls
        /// outside BI.
        /// </summary>
        private void ApplyItemTileFlags(int tileX, int tileY, byte? biValue)
        {
            if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey))
                return;

            int stride = GetBgStrideForCurrentMap();
            // The flat index uses the BG stride, not _currentMapWidth. With a stride of 64, tile
            // (3,2) has index 2*64+3 = 131.
            int tileIdx = tileY * stride + tileX;
            if (_currentMap.BI is null || tileIdx < 0 || tileIdx >= _currentMap.BI.Length)
                return;

            byte old = _currentMap.BI[tileIdx];
            byte next = biValue ?? old;
            next = (byte)(next | 0x02);
            _currentMap.BI[tileIdx] = next;

            // The inspector field is rewritten only when the selected entry sits on this tile (its
            // pixel position divided by 32) and the field still shows the old value in decimal. A
            // value the user has typed in is therefore left alone.
            var selected = _selectedEntry;
            if (selected is not null &&
                selected.Xpx / 32 == tileX &&
                selected.Ypx / 32 == tileY &&
                SelBi is not null &&
                SelBi.Text.Trim() == old.ToString())
            {
                bool was = _updatingInspector;
                // The flag marks the text change as programmatic for anything that reads
                // _updatingInspector. The finally block restores the previous value, so an outer
                // update still in progress keeps its flag.
                _updatingInspector = true;
                try
                {
                    SelBi.Text = next.ToString();
                }
                finally
                {
                    _updatingInspector = was;
                }
            }

            // Stores a copy, not a reference, so later writes to _currentMap.BI do not change the
            // snapshot. Each call replaces any earlier snapshot for the same map key.
            byte[] persisted = new byte[_currentMap.BI.Length];
            Buffer.BlockCopy(_currentMap.BI, 0, persisted, 0, persisted.Length);
            _biOverrides[_currentMapKey!] = persisted;
        }

        /// <summary>
        /// Formats one tile's value from a layer whose element width is not fixed. The width is
        /// chosen by comparing the buffer length with the tile count, stride times height, each at
        /// least 1. With stride 64 and height 40 there are 2560 tiles: a 5120-byte buffer is read
        /// as a little-endian u16 at bytes 2*idx and 2*idx+1, and a 2560-byte buffer as a u8.
        /// </summary>
        private string DescribeTileBuffer(string label, byte[]? buffer, int tileIdx, int stride)
        {
            if (buffer is null || buffer.Length == 0)
                return $"{label}: (none)";

            int maxTiles = Math.Max(1, stride * Math.Max(1, _currentMapHeight));
            bool isWordArray = buffer.Length == maxTiles * 2;
            bool isByteArray = buffer.Length == maxTiles;

            if (isWordArray && tileIdx * 2 + 1 < buffer.Length)
            {
                ushort value = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(tileIdx * 2, 2));
                return $"{label}[{tileIdx}] (u16) = 0x{value:X4}";
            }

            if (isByteArray && tileIdx < buffer.Length)
            {
                return $"{label}[{tileIdx}] (u8) = 0x{buffer[tileIdx]:X2}";
            }

            // Fallback: infer from length.
            if (tileIdx * 2 + 1 < buffer.Length)
            {
                ushort value = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(tileIdx * 2, 2));
                return $"{label}[{tileIdx}] (u16) = 0x{value:X4} (len={buffer.Length})";
            }

            if (tileIdx < buffer.Length)
            {
                return $"{label}[{tileIdx}] (u8) = 0x{buffer[tileIdx]:X2} (len={buffer.Length})";
            }

            return $"{label}: idx {tileIdx} outside len {buffer.Length}";
        }

        /// <summary>
        /// Treats the OB buffer as 96-byte records. A record with id byte 0 is skipped as empty.
        /// Pixel x and y are little-endian u16 values at offsets 43–44 and 45–46, divided by 32 to
        /// get tiles; for example, bytes 0x50 0x01 give 336 px, which is tile 10.
        /// </summary>
        private IEnumerable<string> DescribeObAtTile(int tileX, int tileY)
        {
            var matches = new List<string>();
            try
            {
                // A buffer shorter than 48 bytes returns no matches. One shorter than 96 yields a
                // record count of zero anyway.
                if (_currentMapOb is null || _currentMapOb.Length < 48)
                    return matches;

                int count = _currentMapOb.Length / 96;
                for (int i = 0; i < count; i++)
                {
                    int off = i * 96;
                    if (off + 88 > _currentMapOb.Length) break;

                    byte id = _currentMapOb[off + 0];
                    if (id == 0) continue;

                    byte tribe = _currentMapOb[off + 2];
                    byte spawn = _currentMapOb[off + 87];
                    ushort px = (ushort)(_currentMapOb[off + 43] | (_currentMapOb[off + 44] << 8));
                    ushort py = (ushort)(_currentMapOb[off + 45] | (_currentMapOb[off + 46] << 8));
                    int tx = px / 32, ty = py / 32;
                    if (tx == tileX && ty == tileY)
                    {
                        matches.Add($"OB[{i}] id=0x{id:X2} tribe=0x{tribe:X2} spawn=0x{spawn:X2} pos=({tx},{ty})");
                    }
                }
            }
            catch
            {
            }
            // Any exception is swallowed, so the caller gets whatever matches were gathered before
            // it.
            return matches;
        }

        /// <summary>
        /// Reads OI records of OiEntrySize bytes, whose bytes 1 and 2 are already tile coordinates,
        /// unlike OB's pixel values. Uses the map's OI and falls back to _currentMapOi when the map
        /// or its OI is null. Records with id 0 are skipped.
        /// </summary>
        private IEnumerable<string> DescribeOiAtTile(int tileX, int tileY)
        {
            var matches = new List<string>();
            try
            {
                byte[]? oi = _currentMap?.OI ?? _currentMapOi;
                if (oi is null || oi.Length < 3)
                    return matches;

                int count = oi.Length / OiEntrySize;
                for (int i = 0; i < count; i++)
                {
                    int off = i * OiEntrySize;
                    if (off + OiEntrySize > oi.Length) break;

                    byte id = oi[off + 0];
                    byte x = oi[off + 1];
                    byte y = oi[off + 2];
                    if (id == 0) continue;
                    if (x == tileX && y == tileY)
                    {
                        // BitConverter.ToString writes the record as dash-separated hex pairs,
                        // such as "05-0A-03-…".
                        string raw = BitConverter.ToString(oi, off, Math.Min(OiEntrySize, oi.Length - off));
                        matches.Add($"OI[{i}] id=0x{id:X2} raw={raw}");
                    }
                }
            }
            catch
            {
            }
            return matches;
        }

        /// <summary>
        /// Builds a multi-line text of every layer at the tile and shows it in the popup near the
        /// pointer. Off-map tiles and any exception leave the popup unchanged.
        /// </summary>
        private void ShowRawTileDetails(int tileX, int tileY, Point screen)
        {
            try
            {
                if (_currentMap is null ||
                    tileX < 0 || tileY < 0 ||
                    tileX >= _currentMapWidth || tileY >= _currentMapHeight)
                    return;

                int stride = GetBgStrideForCurrentMap();
                int tileIdx = tileY * stride + tileX;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Tile {tileX},{tileY} (idx {tileIdx})");

                // BG
                ushort bg = _currentMap.GetBg(tileX, tileY);
                // The tile id is the bits kept by BaseTileIdMask. The extra field is the 5 bits
                // from bit 11 upward: for example, 0x5823 shifted right by 11 is 0x0B, and masked
                // with 0x1F stays 0x0B.
                int tileId = bg & BaseTileIdMask;
                int extra = (bg >> 11) & 0x1F;
                sb.AppendLine($"BG[{tileIdx}]: 0x{bg:X4} (tile 0x{tileId:X3}, extra 0x{extra:X2})");

                // BI / MO
                byte bi = _currentMap.GetBi(tileX, tileY);
                sb.AppendLine($"BI[{tileIdx}]: 0x{bi:X2}");

                byte mo = _currentMap.GetMo(tileX, tileY);
                sb.AppendLine($"MO[{tileIdx}]: 0x{mo:X2}");

                // OM is a pool of "effect"/special-object records, not a 1:1 tile layer.
                sb.AppendLine($"OM: effect pool ({_currentMap.OM.Length / 36} records); not a tile layer.");

                // EV: BG-sized tile layer (u16 per tile when sized for stride)
                sb.AppendLine(DescribeTileBuffer("EV", _currentMap.EV, tileIdx, stride));

                // Entities
                var oiHits = DescribeOiAtTile(tileX, tileY).ToList();
                if (oiHits.Count == 0) sb.AppendLine("OI: none");
                else
                {
                    // One hit prints "entry" and any other count prints "entries". The OB block
                    // below follows the same rule.
                    sb.AppendLine($"OI: {oiHits.Count} entr{(oiHits.Count == 1 ? "y" : "ies")}");
                    foreach (var line in oiHits) sb.AppendLine($"  {line}");
                }

                var obHits = DescribeObAtTile(tileX, tileY).ToList();
                if (obHits.Count == 0) sb.AppendLine("OB: none");
                else
                {
                    sb.AppendLine($"OB: {obHits.Count} entr{(obHits.Count == 1 ? "y" : "ies")}");
                    foreach (var line in obHits) sb.AppendLine($"  {line}");
                }

                // Config blobs (not per-tile).
                int siLen = _currentMap.SI?.Length ?? 0;
                int giLen = _currentMap.GI?.Length ?? 0;
                sb.AppendLine($"SI: not tile-indexed (len={siLen} bytes)");
                sb.AppendLine($"GI: not tile-indexed (len={giLen} bytes)");

                _tileHexPopupText.Text = sb.ToString();
                // The popup is offset 8 px so it does not sit under the cursor; Placement Mouse adds
                // the offsets to the pointer's position.
                _tileHexPopup.HorizontalOffset = 8;
                _tileHexPopup.VerticalOffset = 8;
                // Closing and reopening makes the popup work out its place again at the current
                // pointer, so it moves to each new right-click.
                _tileHexPopup.IsOpen = false;
                _tileHexPopup.IsOpen = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Right-click dispatch. Each handler that claims the click marks it handled and stops. In
        /// edit mode, holding Shift skips asset removal and falls through to tile inspection.
        /// </summary>
        private void MapImage_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_currentMap is null || MapImage?.Source is null)
                    return;

                if (ShowMapContextMenu166(e))
                {
                    e.Handled = true;
                    return;
                }

                if (ShowMapClipboardMenu(e))
                {
                    e.Handled = true;
                    return;
                }

                if (_editMode && (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == 0)
                {
                    var press = e.GetPosition(MapImage);
                    TryRemoveAssetAtClick(press.X, press.Y);
                    // Hides any open tile popup so it does not show data from before the removal.
                    try { _tileHexPopup.IsOpen = false; } catch { }
                    e.Handled = true;
                    return;
                }

                // Prefers the tile already found by MouseMove. A value of -1 means no hover, so
                // the tile is worked out from the click position instead.
                int tileX = _hoverTileX;
                int tileY = _hoverTileY;
                if (tileX < 0 || tileY < 0)
                {
                    var p = e.GetPosition(MapImage);
                    // A click at (100.5, 70) gives tile (3, 2), because the image uses 32-pixel
                    // tiles in its own coordinates.
                    tileX = (int)(p.X / 32.0);
                    tileY = (int)(p.Y / 32.0);
                }

                if (tileX < 0 || tileY < 0 || tileX >= _currentMapWidth || tileY >= _currentMapHeight)
                    return;

                ShowRawTileDetails(tileX, tileY, MapImage.PointToScreen(e.GetPosition(MapImage)));
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The order of steps matters. StartMouseMove can consume the event first, and an active
        /// camera drag excludes everything else. The tile brush, eraser and asset brush keep
        /// working while the left button is held, and each ends on the first move seen with the
        /// button released, which covers a release that was missed elsewhere.
        /// </summary>
        private void MapImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (StartMouseMove(e))
            {
                e.Handled = true;
                return;
            }

            try
            {
                if (_currentMap is null || MapImage?.Source is null)
                    return;

                if (HoverTileRect is null || HoverCanvas is null)
                    return;

                if (_cameraViewVisible && _cameraDragActive)
                {
                    UpdateCameraDrag(e);
                    e.Handled = true;
                    return;
                }

                AutoTileMouseMove(e);

                if (_tileBrushDragActive)
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        BrushPaintAt(e.GetPosition(MapImage));
                    }
                    else
                    {
                        EndTileBrush();
                    }
                }

                if (_eraseDragActive)
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        EraseAt(e.GetPosition(MapImage));
                    }
                    else
                    {
                        EndEraser();
                    }
                }

                if (_assetBrushDragActive)
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        BrushPlaceAt(e.GetPosition(MapImage));
                    }
                    else
                    {
                        EndAssetBrush();
                    }
                }

                // A tile selection drag starts once the movement reaches the scaled threshold on
                // either axis, or at once if Ctrl was recorded. The mouse is captured so that
                // moves outside the image still arrive.
                if (!_tileBrushDragActive && !_assetBrushDragActive && _editTiles && _tileSelectPending && _tileSelectStartPx.HasValue && TileSelectionCanvas is not null)
                {
                    Point start = _tileSelectStartPx.Value;
                    Point cur = e.GetPosition(MapImage);
                    double dx = cur.X - start.X;
                    double dy = cur.Y - start.Y;
                    double absDx = Math.Abs(dx);
                    double absDy = Math.Abs(dy);

                    if (!_tileSelectDragActive)
                    {
                        if (_tileSelectCtrl || absDx >= DragThreshold166(TileSelectDragThresholdPx) || absDy >= DragThreshold166(TileSelectDragThresholdPx))
                        {
                            _tileSelectDragActive = true;
                            try { MapImage.CaptureMouse(); } catch { }
                        }
                    }

                    if (_tileSelectDragActive && TileDragRect is not null)
                    {
                        // Both corners are translated from image pixels into the overlay canvas,
                        // so the rectangle lines up even when the image is transformed. Min and
                        // Abs handle a drag in any direction, and the size is at least 1 so the
                        // rectangle stays visible.
                        Point aCanvas = MapImage.TranslatePoint(start, TileSelectionCanvas);
                        Point bCanvas = MapImage.TranslatePoint(cur, TileSelectionCanvas);

                        double leftC = Math.Min(aCanvas.X, bCanvas.X);
                        double topC = Math.Min(aCanvas.Y, bCanvas.Y);
                        double wC = Math.Abs(bCanvas.X - aCanvas.X);
                        double hC = Math.Abs(bCanvas.Y - aCanvas.Y);

                        TileDragRect.Width = Math.Max(1, wC);
                        TileDragRect.Height = Math.Max(1, hC);
                        Canvas.SetLeft(TileDragRect, leftC);
                        Canvas.SetTop(TileDragRect, topC);
                        TileDragRect.Visibility = Visibility.Visible;
                    }
                }

                // Asset selection applies only in edit mode when tiles are not being edited, and
                // uses a fixed base threshold of 6 passed through DragThreshold166.
                if (!_assetBrushDragActive && _editMode && !_editTiles && _assetSelectionToolEnabled && _assetSelectPending && _assetSelectStartPx.HasValue && AssetSelectionCanvas is not null)
                {
                    Point start = _assetSelectStartPx.Value;
                    Point cur = e.GetPosition(MapImage);
                    double dx = cur.X - start.X;
                    double dy = cur.Y - start.Y;
                    double absDx = Math.Abs(dx);
                    double absDy = Math.Abs(dy);

                    if (!_assetSelectDragActive)
                    {
                        if (absDx >= DragThreshold166(6.0) || absDy >= DragThreshold166(6.0))
                        {
                            _assetSelectDragActive = true;
                            try { MapImage.CaptureMouse(); } catch { }
                        }
                    }

                    if (_assetSelectDragActive && AssetDragRect is not null)
                    {
                        Point aCanvas = MapImage.TranslatePoint(start, AssetSelectionCanvas);
                        Point bCanvas = MapImage.TranslatePoint(cur, AssetSelectionCanvas);

                        double leftC = Math.Min(aCanvas.X, bCanvas.X);
                        double topC = Math.Min(aCanvas.Y, bCanvas.Y);
                        double wC = Math.Abs(bCanvas.X - aCanvas.X);
                        double hC = Math.Abs(bCanvas.Y - aCanvas.Y);

                        AssetDragRect.Width = Math.Max(1, wC);
                        AssetDragRect.Height = Math.Max(1, hC);
                        Canvas.SetLeft(AssetDragRect, leftC);
                        Canvas.SetTop(AssetDragRect, topC);
                        AssetDragRect.Visibility = Visibility.Visible;
                    }
                }

                Point pos = e.GetPosition(MapImage);
                int tileX = (int)(pos.X / 32.0);
                int tileY = (int)(pos.Y / 32.0);

                // Off the map, the highlight is hidden and the hover is reset to -1, which a later
                // right-click treats as no hovered tile.
                if (tileX < 0 || tileY < 0 || tileX >= _currentMapWidth || tileY >= _currentMapHeight)
                {
                    HoverTileRect.Visibility = Visibility.Collapsed;
                    _hoverTileX = _hoverTileY = -1;
                    return;
                }

                // The paste ghost is updated before the same-tile early return, so it keeps
                // following the pointer even within one tile.
                if (_clipboardPastePending)
                    ShowPasteGhost166(tileX, tileY);

                // When the tile is unchanged and already highlighted, the rectangle does not need
                // to be placed again.
                if (tileX == _hoverTileX && tileY == _hoverTileY && HoverTileRect.Visibility == Visibility.Visible)
                    return;

                _hoverTileX = tileX;
                _hoverTileY = tileY;

                // The tile's corners are translated in image pixels; for example, tile (2,1) spans
                // x 64–96 and y 32–64 before being mapped onto HoverCanvas.
                Point mp0 = MapImage.TranslatePoint(new Point(tileX * 32.0, tileY * 32.0), HoverCanvas);
                Point mp1 = MapImage.TranslatePoint(new Point((tileX + 1) * 32.0, (tileY + 1) * 32.0), HoverCanvas);

                double left = Math.Min(mp0.X, mp1.X);
                double top = Math.Min(mp0.Y, mp1.Y);
                double width = Math.Abs(mp1.X - mp0.X);
                double height = Math.Abs(mp1.Y - mp0.Y);

                HoverTileRect.Width = width;
                HoverTileRect.Height = height;
                Canvas.SetLeft(HoverTileRect, left);
                Canvas.SetTop(HoverTileRect, top);
                HoverTileRect.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the hover state when the pointer leaves the image, so a later right-click works
        /// out its tile from the click position.
        /// </summary>
        private void MapImage_MouseLeave(object sender, MouseEventArgs e)
        {
            AutoTileMouseLeave();
            _hoverTileX = _hoverTileY = -1;
            if (HoverTileRect is not null)
                HoverTileRect.Visibility = Visibility.Collapsed;
        }
    }
}
