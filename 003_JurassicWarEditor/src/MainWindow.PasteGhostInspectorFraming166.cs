/*
 * Drives several map-editor interactions on the main window. As the cursor moves while a paste is
 * pending, it draws a ghost rectangle over the map and marks in red every target cell the paste
 * cannot use. Right-click builds a context menu whose entries depend on whether the editor is
 * selecting, editing objects or editing tiles. It also picks terrain from the map into the catalog
 * and switches the terrain area tool. It validates the numeric inspector boxes and supports
 * arrow-key stepping in them. Finally it frames a selection by zoom and scroll, undoes empty undo
 * steps left by removals that found nothing, clears an item bit on a tile, and trims the details
 * text. Most paths first check a static feature flag and return early or fall back when it is off.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor
{
    public partial class MainWindow
    {
        #region Item 166 · catalog polish

        /// <summary>
        /// Clears the cached anchor as well as hiding both shapes, so the next ShowPasteGhost166
        /// call redraws even on the same tile.
        /// </summary>
        private void HidePasteGhost166()
        {
            _pasteGhost166.Visibility = Visibility.Collapsed;
            _pasteGhostCells166.Visibility = Visibility.Collapsed;
            _pasteGhostAt166 = null;
        }

        private void ShowPasteGhost166(int tileX, int tileY)
        {
            // The ghost is hidden whenever its flag is off, no paste is pending, or there is no
            // map or overlay canvas to draw on.
            if (!MapFix166.OnePaste || !_clipboardPastePending || _currentMap is null || AssetSelectionCanvas is null)
            {
                HidePasteGhost166();
                return;
            }

            // Mouse moves inside one tile call this repeatedly; if the anchor is unchanged and the
            // ghost is already shown, nothing is recomputed.
            if (_pasteGhostAt166 is { } last && last.Item1 == tileX && last.Item2 == tileY && _pasteGhost166.Visibility == Visibility.Visible) return;
            _pasteGhostAt166 = (tileX, tileY);
            // Both shapes are added to the canvas only once. The blocked-cell path is added first,
            // so the outline, added later, is drawn above it.
            if (!AssetSelectionCanvas.Children.Contains(_pasteGhost166))
            {
                AssetSelectionCanvas.Children.Add(_pasteGhostCells166);
                AssetSelectionCanvas.Children.Add(_pasteGhost166);
            }
            var cells = PasteGhostCells166(tileX, tileY, out var width, out var height);
            // Tile corners in map pixels (32 per tile) are translated into canvas space so the
            // ghost follows zoom and scroll. Example: anchor (3,4) with a 2×2 paste gives map
            // points (96,128) and (160,192); at zoom 2 the ghost is 128 units wide and each cell
            // is 64.
            var topLeft = MapImage.TranslatePoint(new Point(tileX * 32, tileY * 32), AssetSelectionCanvas);
            var bottomRight = MapImage.TranslatePoint(new Point((tileX + width) * 32, (tileY + height) * 32), AssetSelectionCanvas);
            // Cell size is taken from the horizontal span and used for both axes. The divisor is
            // kept at least 1.
            var cell = (bottomRight.X - topLeft.X) / Math.Max(1, width);
            Canvas.SetLeft(_pasteGhost166, topLeft.X);
            Canvas.SetTop(_pasteGhost166, topLeft.Y);
            _pasteGhost166.Width = Math.Max(1, bottomRight.X - topLeft.X);
            _pasteGhost166.Height = Math.Max(1, bottomRight.Y - topLeft.Y);
            // All() is true for an empty list, so a paste with no target cells still shows as
            // legal (gold).
            bool legal = cells.All(c => c.Ok);
            _pasteGhost166.Stroke = legal ? Brushes.Goldenrod : Brushes.IndianRed;
            _pasteGhost166.Fill = new SolidColorBrush(legal ? Color.FromArgb(40, 205, 180, 90) : Color.FromArgb(30, 220, 60, 40));
            _pasteGhost166.Visibility = Visibility.Visible;
            var blockers = new GeometryGroup();
            // Each blocked cell gets a square offset from the ghost's top-left by its tile
            // distance from the anchor.
            foreach (var blocked in cells.Where(c => !c.Ok))
            {
                blockers.Children.Add(new RectangleGeometry(new Rect(
                    topLeft.X + (blocked.X - tileX) * cell,
                    topLeft.Y + (blocked.Y - tileY) * cell,
                    cell,
                    cell)));
            }
            // Freezing makes the geometry read-only before it is handed to the path.
            blockers.Freeze();
            _pasteGhostCells166.Data = blockers;
            _pasteGhostCells166.Visibility = blockers.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Lists every cell a pending paste would touch, each with a flag saying whether it may be
        /// used. The paste's bounding size in tiles is returned through width and height. Tile
        /// pastes and object pastes take separate branches.
        /// </summary>
        private List<(int X, int Y, bool Ok)> PasteGhostCells166(int tileX, int tileY, out int width, out int height)
        {
            bool Inside(int z, int y) => z >= 0 && y >= 0 && z < _currentMapWidth && y < _currentMapHeight;
            var result = new List<(int X, int Y, bool Ok)>();
            width = height = 1;
            // The caller has already returned when no map is loaded.
            var map = _currentMap!;
            // Tile paste: the whole copied block is laid out from the anchor.
            if (_editTiles && _tileCopyBuffer is not null)
            {
                width = _tileCopyWidth; height = _tileCopyHeight;
                var mask = TileCopyMask167;
                for (int gy = 0; gy < height; gy++)
                for (int gx = 0; gx < width; gx++)
                {
                    // The mask is row-major with the copy width. For width 3, cell (gx 1, gy 2) is
                    // mask[7]. Masked-out cells are not pasted, so they are left out of the list.
                    if (mask is not null && !mask[gy * width + gx]) continue;
                    // A cell is usable only if it is inside the map and the whole block fits. On a
                    // 20-wide map, a 4-wide block at x 18 reaches 22, so every cell turns red,
                    // even those inside.
                    result.Add((tileX + gx, tileY + gy, Inside(tileX + gx, tileY + gy) && tileX + width <= _currentMapWidth && tileY + height <= _currentMapHeight));
                }
                return result;
            }
            // A single copied object takes precedence over the multi-object buffer.
            var items = _singleObjectCopy is null ? _assetCopyBuffer : new List<AssetSelectionItem> { _singleObjectCopy };
            // A buffer paste uses its stored size, at least 1×1. A single building uses its
            // footprint extent. Any other single object stays 1×1.
            if (_singleObjectCopy is null) { width = Math.Max(1, _assetCopyWidth); height = Math.Max(1, _assetCopyHeight); }
            else if (_singleObjectCopy.Kind == AssetKind.Building)
            {
                // The footprint is computed at origin, so the largest offsets plus one give the
                // size. Offsets reaching (2,1) give 3×2.
                var offsets = MapStartLocations.Footprint(_singleObjectCopy.Id, new MapPoint(0, 0)).ToArray();
                width = offsets.Max(p => p.X) + 1;
                height = offsets.Max(p => p.Y) + 1;
            }
            // True for a buffer paste unless the clear-filter array exists and is empty; null also
            // counts as true. When true, the ground, occupancy and existing-object tests below are
            // skipped.
            var clear = _singleObjectCopy is null && _assetCopyClearFilters is not { Length: 0 };
            // Without the ground check or a loaded tile archive, an empty dictionary stands in, so
            // no cell counts as occupied.
            var occupied = MapFix166.GroundCheck && _tilesArc is not null ? MapFix166.OccupiedCells(map) : new Dictionary<MapPoint, int>();
            var rules = _tilesArc is not null ? TerrainRules() : null;
            foreach (var raw in items)
            {
                int cx = tileX + raw.RelX, cy = tileY + raw.RelY;
                // Buildings and units are judged cell by cell over their footprint at the target
                // position.
                if (raw.Kind is AssetKind.Building or AssetKind.Unit)
                {
                    foreach (var fp in MapStartLocations.Footprint(raw.Id, new MapPoint(cx, cy)))
                    {
                        bool ok = Inside(fp.X, fp.Y);
                        // Id 11 and clear pastes skip the walkability and occupancy test. Without
                        // rules, only the map bounds apply.
                        if (ok && MapFix166.GroundCheck && rules is not null && raw.Id != 11 && !clear)
                            ok = MapFix166.WalkableCell(map, rules, fp.X, fp.Y) && !occupied.ContainsKey(fp);
                        result.Add((fp.X, fp.Y, ok));
                    }
                }
                else
                {
                    // An item needs a tile with no item already on it. Any other kind needs bits
                    // 11–15 of the background value to be zero; for example, 0x0800 yields 1 and
                    // blocks the cell.
                    var ok = Inside(cx, cy) && (clear || (raw.Kind == AssetKind.Item ? !TileHasItemInOi(map.OI, cx, cy, _currentMapWidth, _currentMapHeight) : ((map.GetBg(cx, cy) >> 11) & 0x1F) == 0));
                    result.Add((cx, cy, ok));
                }
            }
            // An overhanging buffer paste is rejected whole. A single object is judged only by its
            // own cells.
            if (_singleObjectCopy is null && (tileX + width > _currentMapWidth || tileY + height > _currentMapHeight))
                for (int i = 0; i < result.Count; i++) result[i] = (result[i].X, result[i].Y, false);
            return result;
        }

        /// <summary>
        /// Returns false to leave the right-click to other handling, and true once the click is
        /// consumed, whether or not a menu opens. With Shift held it returns false; the menu's last
        /// entry names Shift+right-click for raw details.
        /// </summary>
        private bool ShowMapContextMenu166(MouseButtonEventArgs e)
        {
            if (!MapFix166.RightClick || _currentMap is null || CampaignActive || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return false;
            if (_clipboardPastePending || _startTool || _cameraViewVisible) return false;
            // If the inspector draft cannot be committed, the click is consumed and no menu
            // appears.
            if (!CommitInspectorDraft()) return true;
            var point = PointerOnMap167(e);
            // Floor, not truncation, so a point at -0.5 becomes tile -1 and is rejected below
            // instead of becoming tile 0.
            int x = (int)Math.Floor(point.X / 32), y = (int)Math.Floor(point.Y / 32);
            if (x < 0 || y < 0 || x >= _currentMapWidth || y >= _currentMapHeight) return true;
            var screen = MapImage.PointToScreen(point);
            var menu = new ContextMenu();
            bool selectMode = !_editMode && !_editTiles;
            bool hasTarget = false;
            // Layer locks matter only when LockEdits is on.
            bool objectsUnlocked = !Fix167Map.LockEdits || !IsLayerLocked166(MapLayer166.Objects);
            bool terrainUnlocked = !Fix167Map.LockEdits || !IsLayerLocked166(MapLayer166.Terrain);
            // Each entry's action runs inside a handler that turns any exception into a warning
            // sound and a message box.
            void add(string label, string shortcut, bool enabled, Action action)
            {
                var item = new MenuItem { Header = shortcut.Length == 0 ? label : label + "    " + shortcut, IsEnabled = enabled };
                item.Click += (_, _) => { try { action(); } catch (Exception ex) { System.Media.SystemSounds.Hand.Play(); MessageBox.Show(this, "Could not finish that action: " + ex.Message, "Map", MessageBoxButton.OK, MessageBoxImage.Warning); } };
                menu.Items.Add(item);
            }
            if (selectMode)
            {
                // The returned flag gates Copy, Cut, Duplicate and Delete. Cut, Duplicate, Paste
                // and Delete also need the Objects layer unlocked.
                bool hasSelection = PrepareMapClipboardContextSelection(point.X, point.Y);
                hasTarget = hasSelection;
                add("Copy", "Ctrl+C", hasSelection, () => CopyMapSelection(false));
                add("Cut", "Ctrl+X", hasSelection && objectsUnlocked, () => CopyMapSelection(true));
                add("Duplicate…", "Ctrl+D", hasSelection && objectsUnlocked, () => SelectionDuplicate_Click(this, new RoutedEventArgs()));
                add("Paste here", "", (_singleObjectCopy is not null || _assetCopyBuffer.Count > 0) && objectsUnlocked, () => PasteMapClipboardAt(x, y));
                menu.Items.Add(new Separator());
                add("Delete", "Delete", hasSelection && objectsUnlocked, () => SelectionDelete_Click(this, new RoutedEventArgs()));
                // Called while the menu is being built, not when an entry is clicked.
                if (!objectsUnlocked) LockRefused166(MapLayer166.Objects);
            }
            else if (_editMode)
            {
                // A target exists if a unit entry is under the pointer, the tile holds an item, or
                // background bits 11–15 are set.
                hasTarget = FindBestUnitEntryAtPoint(point.X, point.Y, x, y) != null || TryGetItemAtTile(x, y, out _) || ((_currentMap.GetBg(x, y) >> 11) & 31) != 0;
                add("Delete", "", hasTarget && objectsUnlocked, () => DeleteObjectAtTile(x, y, point));
                add("Paste here", "", (_singleObjectCopy is not null || _assetCopyBuffer.Count > 0) && objectsUnlocked, () => PasteMapClipboardAt(x, y));
                if (!objectsUnlocked) LockRefused166(MapLayer166.Objects);
            }
            else if (_editTiles)
            {
                // Tile paste needs a copied tile block and an unlocked Terrain layer.
                add("Paste here", "", _tileCopyBuffer is not null && terrainUnlocked, () => PasteMapClipboardAt(x, y));
                // Shift binds tighter than |, so the key is (y << 16) | x. It must match
                // how keys are put into _selectedTiles.
                add("Delete (plain ground)", "Delete", _selectedTiles.Contains(y << 16 | x) && terrainUnlocked, () => DeleteSelectedTiles166());
                if (!terrainUnlocked) LockRefused166(MapLayer166.Terrain);
            }
            // Offered in every mode, whatever the layer locks.
            add("Pick this terrain", "", true, () => PickTerrainTile166(x, y));
            // In select mode, Properties is enabled by the selection found above. In object-edit
            // mode it needs a unit entry under the pointer.
            if (selectMode || _editMode)
                add("Properties", "", selectMode ? hasTarget : FindBestUnitEntryAtPoint(point.X, point.Y, x, y) != null, () => { if (selectMode) FocusProperties161(); else FocusMapUnit166(x, y, point); });
            add("Raw tile details…", "Shift+right-click", true, () => ShowRawTileDetails(x, y, point));
            // The menu is kept in a field. When test suppression is on it only gets a placement
            // target and is never opened.
            _lastContextMenu167 = menu;
            if (SuppressContextMenuForTests167)
            {
                menu.PlacementTarget = MapImage;
            }
            else
            {
                StudioMenuGuard.Open(menu, MapImage);
            }
            return true;
        }

        /// <summary>
        /// Reads the tile's base id and resets the catalog filters so the matching terrain can be
        /// found and shown. If the editor was painting tiles, it switches from the selection tool
        /// to the brush.
        /// </summary>
        private void PickTerrainTile166(int x, int y)
        {
            if (_currentMap is null || x < 0 || y < 0 || x >= _currentMap.Width || y >= _currentMap.Height) return;
            int tile = _currentMap.GetBg(x, y) & BaseTileIdMask;
            bool wasPainting = _editTiles;
            // The filters are reset before the lookup and stay reset even when no match is found.
            AssetCategoryFilter.SelectedIndex = 5;
            AssetScopeFilter.SelectedIndex = 0;
            TerrainFamilyFilter.SelectedItem = "All terrain";
            AssetSearch.Clear();
            // Matches on kind Tile and the masked base id. Flag bits above the mask do not affect
            // the lookup.
            var match = _catalog.FirstOrDefault(a => a.Key.Kind == AssetKind.Tile && a.Key.Id == tile);
            if (match is null)
            {
                MapNote($"Tile {tile} is not in the terrain library of this map.");
                return;
            }
            SelectCatalogAsset(match);
            SyncActiveAssetTileHighlight();
            AssetGallery.ScrollIntoView(match);
            if (wasPainting && TileBrushToggle is not null)
            {
                TileSelectionToolToggle.IsChecked = false;
                TileBrushToggle.IsChecked = true;
            }
            UpdateToolContext();
            MapNote($"Picked terrain tile {tile} · click or drag to paint it.");
        }

        #endregion
        #region Item 166 · terrain selection tool

        /// <summary>
        /// The hooks are installed once, guarded by a field. Unchecking either the selection tool
        /// or tile editing disarms the shape tool. With the shape-area feature off, the shape
        /// toggle is hidden and the selection toggle takes over its label and tooltip.
        /// </summary>
        private void InitializeShapeArea166()
        {
            if (_shapeAreaHooks166 || TerrainShapeToggle is null) return;
            _shapeAreaHooks166 = true;
            TileSelectionToolToggle.Unchecked += (_, _) => { _terrainShapeArmed = false; TerrainShapeToggle.IsChecked = false; };
            EditTilesToggle.Unchecked += (_, _) => { _terrainShapeArmed = false; TerrainShapeToggle.IsChecked = false; };
            if (!MapFix166.ShapeArea)
            {
                TerrainShapeToggle.Visibility = Visibility.Collapsed;
                TileSelectionToolToggle.Content = "Shape area";
                TileSelectionToolToggle.ToolTip = "Drag a rectangle of terrain to shape, copy or generate it.";
            }
        }

        private void TerrainSelectArea_Click(object sender, RoutedEventArgs e)
        {
            // With the feature off, this click acts as the shape-area click.
            if (!MapFix166.ShapeArea) { TerrainShapeArea_Click(sender, e); return; }
            if (_currentMap is null || !CommitInspectorDraft()) return;
            _terrainShapePending = false;
            _terrainShapeArmed = false;
            _terrainShapeRequest++;
            TerrainShapeToggle.IsChecked = false;
            // If this click unchecked the selection tool, only the tool context is refreshed.
            // Otherwise tile editing and the tool are both turned on.
            if (!TileSelectionToolToggle.IsChecked.GetValueOrDefault()) { UpdateToolContext(); return; }
            EditTilesToggle.IsChecked = true;
            TileSelectionToolToggle.IsChecked = true;
            ToolContextHint.Text = "Select area · drag a region; Ctrl+click adds or removes tiles. Copy, cut, paint, generate or use it as an event area.";
            MapNote("Drag a region on the map. Ctrl+click adds or removes single tiles.");
        }

        #endregion
        #region Item 166 · inspector

        /// <summary>
        /// Runs once, and only when the inspector check is on and the boxes exist. Each numeric box
        /// gets its original border recorded, Up/Down stepping, live range marking and a range
        /// tooltip.
        /// </summary>
        private void InitializeInspectorFields166()
        {
            if (_inspectorHooks166 || !MapFix166.InspectorCheck || SelHP is null) return;
            _inspectorHooks166 = true;
            foreach (var (box, max) in InspectorNumberFields166())
            {
                _inspectorBorders166[box] = box.BorderBrush;
                box.PreviewKeyDown += (_, e) =>
                {
                    // Text that is not an integer leaves the arrow keys with their default
                    // behaviour.
                    if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return;
                    var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
                    int next = value;
                    // Shift steps by 10. The result is clamped to 0..max, so 250 plus Shift+Up
                    // gives 255 with max 255, and 3 plus Shift+Down gives 0. The lower bound is 0
                    // even for the id box.
                    if (e.Key == Key.Up) next = Math.Min((int)max, value + step);
                    else if (e.Key == Key.Down) next = Math.Max(0, value - step);
                    else return;
                    box.Text = next.ToString(CultureInfo.InvariantCulture);
                    // The caret is moved to the end, and handling the key stops the arrow from
                    // doing anything else.
                    box.CaretIndex = box.Text.Length;
                    e.Handled = true;
                };
                box.TextChanged += (_, _) =>
                {
                    bool number = int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed);
                    int value = number ? parsed : 0;
                    // Ids 1-25 are units and wildlife, 26-39 buildings; only the class box names
                    // one, so the stat, position and tribe boxes are marked by their range alone.
                    bool confirms = !ReferenceEquals(box, SelIdBox) || value is >= 1 and <= 39;
                    // Marked red when the text is not an integer, is outside 0..max, or is an id
                    // outside 1–39. Example: "300" in an HP box.
                    MarkInspectorField166(box, !(number && value >= 0 && value <= max) || !confirms);
                };
                // The id box shows a range starting at 1; all the other boxes start at 0.
                string range = $"{(box == SelIdBox ? 1 : 0)}–{max}";
                // A string tooltip gets the range appended unless it already contains it. A
                // missing tooltip gets only the range. A non-string tooltip is left alone.
                if (box.ToolTip is string tip && !tip.Contains(range)) box.ToolTip = T166(tip) + " " + T166($"Range {range}; Up/Down steps it (Shift: 10).");
                else if (box.ToolTip is null) box.ToolTip = T166($"Range {range}; Up/Down steps it (Shift: 10).");
            }
        }

        /// <summary>
        /// Pairs each numeric box with its maximum: 39 for ids, 8 for tribes, 255 for byte stats
        /// and Bi, 65535 for food and position. Boxes that are null are dropped.
        /// </summary>
        private IEnumerable<(TextBox Box, uint Max)> InspectorNumberFields166() => new (TextBox Box, uint Max)[]
        {
            (SelIdBox, 39), (SelTribeOBox, 8), (SelTribeBox, 8), (SelHP, 255), (SelHPa, 255),
            (SelOP, 255), (SelDP, 255), (SelMPa, 255), (SelMP, 255), (SelVP, 255),
            (SelFood, 65535), (SelXBox, 65535), (SelYBox, 65535), (SelBi, 255)
        }.Where(f => f.Item1 is not null).Select(f => (f.Item1!, f.Item2));

        /// <summary>
        /// Invalid boxes get a 2px red border, and their original brush is saved if it is not
        /// already. Valid boxes get the saved brush back, and their local thickness is cleared so
        /// the styled thickness applies again. When the flag is off, nothing changes.
        /// </summary>
        private void MarkInspectorField166(TextBox box, bool invalid)
        {
            if (!MapFix166.InspectorCheck) return;
            if (invalid)
            {
                if (!_inspectorBorders166.ContainsKey(box)) _inspectorBorders166[box] = box.BorderBrush;
                box.BorderBrush = Brushes.IndianRed;
                box.BorderThickness = new Thickness(2);
            }
            else if (_inspectorBorders166.TryGetValue(box, out var original))
            {
                box.BorderBrush = original;
                box.ClearValue(BorderThicknessProperty);
            }
        }

        private void ClearInspectorMarks166()
        {
            // Resets every box whose border has been recorded.
            foreach (var box in _inspectorBorders166.Keys.ToArray()) MarkInspectorField166(box, false);
        }

        #endregion
        #region Item 166 · selection framing

        // Frames the selected objects (or the single current target) in the view,
        // including the full footprint of buildings.
        private bool FocusSelection166()
        {
            if (!MapFix166.FocusGroup || _currentMap is null || MapScroll is null) return false;
            // Uses the selection if there is one; otherwise it falls back to the single current
            // target.
            var targets = WorkflowTargets();
            if (targets.Count == 0)
            {
                if (CurrentSingleWorkflowTarget() is { } current) targets.Add(current);
            }
            if (targets.Count == 0) return false;
            // Builds the inclusive tile bounds over all cells, including every footprint cell of a
            // building.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var target in targets)
            {
                IEnumerable<MapPoint> cells = target.Kind == AssetKind.Building
                    ? MapStartLocations.Footprint(target.Id, new MapPoint(target.X, target.Y))
                    : new[] { new MapPoint(target.X, target.Y) };
                foreach (var cell in cells)
                {
                    minX = Math.Min(minX, cell.X); minY = Math.Min(minY, cell.Y);
                    maxX = Math.Max(maxX, cell.X); maxY = Math.Max(maxY, cell.Y);
                }
            }
            FrameTiles166(minX, minY, maxX, maxY);
            return true;
        }

        // `keepZoom` false: keep the current zoom if the region already fits,
        // otherwise zoom to fit it (at most 1.5x). `keepZoom` true leaves the
        // zoom alone. In both cases the region is then centred in the view.
        private void FrameTiles166(int x0, int y0, int x1, int y1, bool keepZoom = false)
        {
            if (MapScroll is null || _currentMap is null) return;
            // Region size in DIPs, with a 64 margin (one tile of padding each side). Tiles 0..3
            // give 4×32+64 = 192.
            double widthDip = (x1 - x0 + 1) * 32 + 64, heightDip = (y1 - y0 + 1) * 32 + 64;
            if (!keepZoom)
            {
              // A viewport not yet measured (size 0) counts as ratio 1.5.
              double fitAll = Math.Min(MapScroll.ViewportWidth > 0 ? MapScroll.ViewportWidth / widthDip : 1.5,
                  MapScroll.ViewportHeight > 0 ? MapScroll.ViewportHeight / heightDip : 1.5);
            double target = Math.Min(1.5, fitAll);
                _fitToWindow = false;
                // The current zoom is kept if it lies between the capped target and the fit ratio.
                // Example: viewport 960×640 and region 192×192 give a fit of 3.33 and a target of
                // 1.5. Zoom 2 is kept; zoom 1 becomes 1.5.
                SetZoom(Math.Clamp(_zoom >= target && _zoom <= fitAll ? _zoom : target, 0.05, 16.0), false, false);
            }
            // Centre in map pixels. For tiles 2..5 that is 8×16 = 128, midway between 64 and 192.
            double cx = (x0 + x1 + 1) * 16.0, cy = (y0 + y1 + 1) * 16.0;
            // Auto-centring stays off until the deferred scroll has run. The finally block turns
            // it back on even if scrolling throws.
            _suppressAutoCenter = true;
            // Deferred to idle priority, and layout is forced first, so the offsets use the
            // extents at the new zoom. Offsets below 0 are clamped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    MapScroll.UpdateLayout();
                    MapScroll.ScrollToHorizontalOffset(Math.Max(0, cx * _zoom - MapScroll.ViewportWidth / 2));
                    MapScroll.ScrollToVerticalOffset(Math.Max(0, cy * _zoom - MapScroll.ViewportHeight / 2));
                }
                finally { _suppressAutoCenter = false; }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        #endregion
        #region Item 166 · zoom-proof drag and safe removal

        // Converts a drag threshold in screen pixels to map units at the current zoom.
        private double DragThreshold166(double screenPixels) => !MapFix166.ScreenDrag ? screenPixels : screenPixels / Math.Max(0.05, _zoom);

        // Capture the undo/redo stacks and edit revision. A removal that reports
        // "nothing here" restores both stacks if their sizes changed.
        private bool RemovalWithoutEmptyStep166(Func<bool> removal)
        {
            // With the flag off or no map key, the removal simply runs.
            if (!MapFix166.RemovalFix || string.IsNullOrEmpty(_currentMapKey)) return removal();
            var record = GetUndoRedoState(_currentMapKey);
            // The stacks are copied into arrays, so the snapshots do not change when the lists do.
            var oldUndo = record.Undo.ToArray();
            var oldRedo = record.Redo.ToArray();
            long oldRevision = _mapEditRevision;
            bool removed = removal();
            // Restores only when the removal reports failure and a stack size changed.
            if (!removed && (record.Undo.Count != oldUndo.Length || record.Redo.Count != oldRedo.Length))
            {
                record.Undo.Clear(); record.Undo.AddRange(oldUndo);
                record.Redo.Clear(); record.Redo.AddRange(oldRedo);
                // The revision is never set below its value before the removal.
                _mapEditRevision = Math.Max(_mapEditRevision, oldRevision);
                UpdateUndoRedoUi();
            }
            return removed;
        }

        /// <summary>
        /// Clears bit 0x02 of the tile's Bi byte (0x03 becomes 0x01) and stores a cloned copy of
        /// the array as the map's override. If the selected entry is on this tile and its Bi box
        /// still shows the old value, the box is updated.
        /// </summary>
        private void ClearItemTileFlag166(int x, int y)
        {
            if (!MapFix166.RemovalFix || _currentMap?.BI is null || string.IsNullOrEmpty(_currentMapKey)) return;
            // Row-major index using the background stride, not necessarily the map width.
            int index = y * GetBgStrideForCurrentMap() + x;
            // Out-of-range indexes and tiles without the bit set change nothing and save no
            // override.
            if (index < 0 || index >= _currentMap.BI.Length || (_currentMap.BI[index] & 0x02) == 0) return;
            byte oldBi = _currentMap.BI[index];
            _currentMap.BI[index] &= 0xFD;
            _biOverrides[_currentMapKey] = (byte[])_currentMap.BI.Clone();
            // Entry pixel positions divided by 32 give its tile.
            if (_selectedEntry is { } entry && entry.Xpx / 32 == x && entry.Ypx / 32 == y && SelBi?.Text.Trim() == oldBi.ToString())
            {
                bool was = _updatingInspector;
                // The guard field is set around the write and restored afterwards, so change
                // handlers that check it can tell this write apart from a user edit.
                _updatingInspector = true;
                try { SelBi.Text = _currentMap.BI[index].ToString(); }
                finally { _updatingInspector = was; }
            }
        }

        #endregion
        #region Item 166 · diagnostics bloat guard

        private void TrimDetails166()
        {
            try
            {
                // With diagnostics logging on, the details text is cut to its first 4000
                // characters. Any exception is swallowed.
                if (MapFix166.DiagLog && PropText != null && PropText.Text.Length > 4000)
                    PropText.Text = PropText.Text[..4000];
            }
            catch { }
        }

        #endregion
    }
}
