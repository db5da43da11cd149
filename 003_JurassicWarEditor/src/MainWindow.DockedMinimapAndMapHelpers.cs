using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

// Members MainWindow.cs and the other MainWindow parts call that no other part declared.
public partial class MainWindow
{
    // Closing goes ahead only once no timed recovery write is in flight: one the timer started
    // during the close's awaits would still be writing after the editor has gone.
    private bool HasRecoveryCycle => !_mapRecoveryRunning && !_campaignRecoveryRunning;

    // Tiles the game treats as blocked (a nonzero BI byte) get a red wash.
    private static void DrawPassability(SKCanvas canvas, PwarMap map)
    {
        using var paint = new SKPaint { Color = new(220, 38, 38, 90), Style = SKPaintStyle.Fill };
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
                if (map.GetBi(x, y) != 0) canvas.DrawRect(x * 32, y * 32, 32, 32, paint);
    }

    // Whether the OB record carries an owner a batch may change: units and buildings do,
    // wildlife (14-25) always belongs to tribe 8.
    private bool IsOwnershipMarker(int offset) =>
        _currentMapOb is { } ob && offset >= 0 && offset + 2 < ob.Length && ob[offset] is >= 1 and <= 39 and not (>= 14 and <= 25);

    // The HD art of pack template frames, by sprite index; a later pack's frame replaces an
    // earlier one (ApplyPreparedPackResources).
    private readonly Dictionary<int, CustomAssetPack.Frame> _mapWideHdFrames = [];

    // Art that is one flat colour, or wholly transparent, is a stand-in the pack holds for a tile
    // it has no painting for; the native pixels read better.
    private static bool IsPlaceholderTile(HdArtPack.Art art, int density)
    {
        var rgba = art.Rgba;
        if (rgba.Length < 4 || art.Width != 32 * density) return true;
        bool clear = true, flat = true;
        for (int i = 0; i < rgba.Length && (clear || flat); i += 4)
        {
            if (rgba[i + 3] != 0) clear = false;
            if (rgba[i] != rgba[0] || rgba[i + 1] != rgba[1] || rgba[i + 2] != rgba[2] || rgba[i + 3] != rgba[3]) flat = false;
        }
        return clear || flat;
    }

    // Brings the ground art's brightness to the native tile's palette colours, so HD tiles sit
    // among native ones without a seam of tone.
    private static void GroundTone(HdArtPack.Art art, ReadOnlySpan<byte> native, PwarPalette palette, int density) =>
        HdArtPack.ToneMatch(art.Rgba, art.Material.Length >= art.Width * art.Height * 2 ? art.Material : null,
            Math.Min(art.Width * art.Height, (32 * density) * (32 * density)), native, palette, false);

    // Straight RGBA `top` laid over `bottom` (same size) by its alpha.
    private static byte[] Over(byte[] bottom, byte[] top)
    {
        var result = (byte[])bottom.Clone();
        for (int i = 0; i + 3 < result.Length && i + 3 < top.Length; i += 4)
        {
            int a = top[i + 3];
            if (a == 0) continue;
            int under = result[i + 3], outA = a + under * (255 - a) / 255;
            for (int c = 0; c < 3; c++)
                result[i + c] = (byte)(outA == 0 ? 0 : (top[i + c] * a + result[i + c] * under * (255 - a) / 255) / outA);
            result[i + 3] = (byte)outA;
        }
        return result;
    }

    // The auto-tile rules of the open map's terrain set, with the fills its tile packs bring;
    // rebuilt only when the set, the terrain catalog, the tiles or the pack tiles change. Null
    // without a map or mounted terrain.
    private AutoTileRules? AutoTileRulesForMap()
    {
        if (_currentMap is null || _tilesArc is null || _currentMap.TilesetId is < 0 or > 6) return null;
        var terrain = TerrainRules();
        int set = _currentMap.TilesetId;
        byte[]? tiles = _tiles;
        var packTiles = _packTiles;
        (int, object, object, object) key = (set, terrain, (object?)tiles ?? DBNull.Value, (object?)packTiles ?? DBNull.Value);
        if (_autoTileRules is not null && _autoTileRulesKey.Equals(key)) return _autoTileRules;
        var packed = packTiles?.Keys.Where(k => k.Item1 == set).Select(k => k.Item2).ToArray() ?? [];
        _autoTileRules = AutoTileRules.Create(set, terrain,
            id => tiles is not null && id >= 0 && (id + 1) * TileBytes <= tiles.Length ? tiles.AsSpan(id * TileBytes, TileBytes).ToArray() : null,
            packed);
        _autoTileRulesKey = key;
        return _autoTileRules;
    }

    // The object under the pointer (unit, building, item or tree) removed as one undo step.
    private void DeleteObjectAtTile(int x, int y, Point point) =>
        EditClipboardObjectCore(() => TryRemoveObAtPoint(point.X, point.Y, x, y) || TryRemoveItemAtTile(x, y) || TryRemoveTreeAtTile(x, y), true);

    // The context menu's Properties: the Inspector shows the current selection.
    private void FocusProperties161() => SetInspectorVisible(true);

    // The unit under the pointer becomes the selection, shown in the Inspector.
    private void FocusMapUnit166(int x, int y, Point point)
    {
        if (FindBestUnitEntryAtPoint(point.X, point.Y, x, y) is not { } entry) return;
        _selectedEntry = entry;
        UpdateSelectedPanel();
        UpdateSelectedOverlay();
        SetInspectorVisible(true);
    }

    // Centres the view on a map pixel at the current zoom.
    private void CenterMapOnTile(int px, int py) => FrameTiles166(px / 32, py / 32, px / 32, py / 32, keepZoom: true);

    // The tool buttons and commands the hotkeys reach (HotkeyActions166); grid, scatter and fill
    // register themselves where their controls are built. Tool tips then show the keys.
    private void InitializeToolHotkeys166()
    {
        RegisterHotkeyTool166("Select", EditModeToggle, AssetSelectionToolToggle);
        RegisterHotkeyTool166("Place", EditModeToggle, AssetBrushToggle);
        RegisterHotkeyTool166("Erase", EditModeToggle, EraserToggle);
        // Select and Erase only turn object editing on: the Place button's click arms the library's
        // asset, and a terrain tile there switched to Terrain, where both tools are disabled.
        foreach (var (id, tool) in new[] { ("Select", AssetSelectionToolToggle), ("Erase", EraserToggle) })
            _hotkeyCommands166[id] = () => { EditModeToggle.IsChecked = true; if (tool.IsChecked != true) ClickTool166(tool); };
        RegisterHotkeyTool166("Terrain", EditTilesToggle, TileBrushToggle);
        if (_autoTileToggle is not null) RegisterHotkeyTool166("PaintMaterial", EditTilesToggle, _autoTileToggle);
        RegisterHotkeyTool166("ShapeArea", EditTilesToggle, TerrainShapeToggle);
        RegisterHotkeyTool166("AreaSelect", EditTilesToggle, TileSelectionToolToggle);
        RegisterHotkeyTarget166("Starts", StartToolToggle);
        RegisterHotkeyTarget166("Pan", HandToolToggle);
        if (Fix166MapFeatures.DockedMinimap) RegisterHotkeyCommand166("Minimap", () => SetDockedMinimapVisible166(!_dockedMinimapVisible166, true));
        if (Fix166MapFeatures.FindReplace) RegisterHotkeyCommand166("FindReplace", OpenFindReplace166);
        if (Fix166MapFeatures.UndoHistory) RegisterHotkeyCommand166("UndoHistory", OpenUndoHistory166);
        // The key starts at the tile under the pointer, as File › Playtest from here… says; the menu item asks for a tile.
        if (Fix166MapFeatures.PlaytestHere) RegisterHotkeyCommand166("PlaytestHere", PlaytestHereAtPointer166);
        if (Fix166MapFeatures.Prefabs) RegisterHotkeyCommand166("Prefabs", OpenPrefabs166);
        if (Fix166MapFeatures.Symmetry) RegisterHotkeyCommand166("Symmetry", OpenSymmetry166);
        ApplyHotkeyHints166();
    }

    // The map's undo steps by name, newest first; a row undoes back to before that step.
    private void OpenUndoHistory166()
    {
        if (_currentMap is null || _currentMapKey is null) { FeatureStatus166("Open a map first."); return; }
        if (_undoHistoryWindow166 is not null) { _undoHistoryWindow166.Activate(); return; }
        var panel = new DockPanel { Margin = new Thickness(14) };
        var undo = new Button { Content = "Undo to before this step", Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel.SetDock(undo, Dock.Bottom);
        panel.Children.Add(undo);
        var list = new ListBox();
        panel.Children.Add(list);
        void Refresh()
        {
            list.Items.Clear();
            if (_currentMapKey is null || !_undoRedoByMapKey.TryGetValue(_currentMapKey, out var state)) return;
            for (int i = state.Undo.Count - 1; i >= 0; i--)
                list.Items.Add(_undoLabels166.TryGetValue(state.Undo[i], out var label) ? label : $"Edit {i + 1}");
        }
        undo.Click += (_, _) =>
        {
            // Row 0 is the newest step, so row n takes n + 1 undos.
            for (int steps = list.SelectedIndex + 1; steps > 0; steps--) Undo_Click(this, new RoutedEventArgs());
            Refresh();
        };
        list.MouseDoubleClick += (_, _) => undo.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Refresh();
        _undoHistoryWindow166 = new StudioToolWindow
        {
            Title = "Undo history", Owner = this, Content = panel, Width = 380, Height = 460, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Edits made in the map meanwhile change the steps, so the rows are read again whenever
        // the window comes back to the front, before a row is clicked.
        _undoHistoryWindow166.Activated += (_, _) => Refresh();
        _undoHistoryWindow166.Closed += (_, _) => _undoHistoryWindow166 = null;
        _undoHistoryWindow166.Show();
    }

    // The docked minimap: the map at two pixels a tile in the map's lower right corner, with the
    // view's frame; a click or drag moves the view there. It follows the map on a timer and
    // redraws only when the map, its edits or the palette change.
    private void InitializeDockedMinimap166()
    {
        if (_dockedMinimap166 is not null || _overlayHost166 is null) return;
        _dockedMinimapImage166 = new Image { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_dockedMinimapImage166, BitmapScalingMode.NearestNeighbor);
        _dockedMinimapFrame166 = new System.Windows.Shapes.Rectangle { Stroke = Brushes.White, StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        _dockedMinimapSurface166 = new Grid { Background = Brushes.Black, Cursor = System.Windows.Input.Cursors.Hand };
        _dockedMinimapSurface166.Children.Add(_dockedMinimapImage166);
        _dockedMinimapSurface166.Children.Add(_dockedMinimapFrame166);
        _dockedMinimap166 = new Border
        {
            Child = _dockedMinimapSurface166, BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 22, 22), Visibility = Visibility.Collapsed,
        };
        _dockedMinimapSurface166.MouseLeftButtonDown += (_, e) => { _dockedMinimapDragging166 = true; _dockedMinimapSurface166.CaptureMouse(); NavigateDockedMinimap166(e.GetPosition(_dockedMinimapSurface166)); e.Handled = true; };
        _dockedMinimapSurface166.MouseMove += (_, e) => { if (_dockedMinimapDragging166) NavigateDockedMinimap166(e.GetPosition(_dockedMinimapSurface166)); };
        _dockedMinimapSurface166.MouseLeftButtonUp += (_, e) => { _dockedMinimapDragging166 = false; _dockedMinimapSurface166.ReleaseMouseCapture(); e.Handled = true; };
        _dockedMinimapSurface166.LostMouseCapture += (_, _) => _dockedMinimapDragging166 = false;
        _overlayHost166.Children.Add(_dockedMinimap166);
        _dockedMinimapTimer166 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _dockedMinimapTimer166.Tick += (_, _) => UpdateDockedMinimap166();
        SetDockedMinimapVisible166(_dockedMinimapVisible166, false);
    }

    internal void SetDockedMinimapVisible166(bool visible, bool save)
    {
        _dockedMinimapVisible166 = visible;
        if (MapFeatureMenu166.TryGetValue("Minimap", out var item)) item.IsChecked = visible;
        if (visible) _dockedMinimapTimer166?.Start(); else _dockedMinimapTimer166?.Stop();
        _dockedMinimapKey166 = null;
        UpdateDockedMinimap166();
        if (save) SaveMapToolSettings166();
    }

    private void UpdateDockedMinimap166()
    {
        if (_dockedMinimap166 is null || _dockedMinimapImage166 is null || _dockedMinimapFrame166 is null || _dockedMinimapSurface166 is null) return;
        bool show = _dockedMinimapVisible166 && _currentMap is not null && _tiles is not null && _pal is not null && !CampaignActive;
        // With the margin fix the minimap only shows while the map is larger than the view.
        if (show && Fix167Map.MinimapMargin && MapScroll is not null && _currentMap!.Width * 32 * _zoom <= MapScroll.ViewportWidth
            && _currentMap.Height * 32 * _zoom <= MapScroll.ViewportHeight) show = false;
        _dockedMinimap166.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        var map = _currentMap!;
        if (_dockedMinimapColours166 is null || !ReferenceEquals(_dockedMinimapPalette166, _pal) || !ReferenceEquals(_dockedMinimapTiles166, _tiles))
        {
            _dockedMinimapColours166 = WorldMinimap.TerrainColours(_pal!, _tiles!);
            _dockedMinimapPalette166 = _pal;
            _dockedMinimapTiles166 = _tiles;
            _dockedMinimapKey166 = null;
        }
        var key = (_mapEditRevision, (long)_dockedMinimapSize166, (object)map, _dockedMinimapDots166);
        if (_dockedMinimapKey166 != key)
        {
            _dockedMinimapKey166 = key;
            _dockedMinimapImage166.Source = WorldMinimap.Create(map, _dockedMinimapColours166, _pal!, _dockedMinimapDots166 ? _customMapInfo?.TribeRules : null);
            // The longest side takes the chosen size; the other follows the map's shape.
            double scale = Math.Max(40, _dockedMinimapSize166) / (double)Math.Max(map.Width, map.Height);
            _dockedMinimapSurface166.Width = map.Width * scale;
            _dockedMinimapSurface166.Height = map.Height * scale;
        }
        if (MapScroll is null || _zoom <= 0) return;
        // One surface unit is a tile times the scale; the view covers offset / (32 × zoom) tiles.
        double perTile = _dockedMinimapSurface166.Width / map.Width, tiles = 32 * _zoom;
        double x = Math.Clamp(MapScroll.HorizontalOffset / tiles * perTile, 0, _dockedMinimapSurface166.Width);
        double y = Math.Clamp(MapScroll.VerticalOffset / tiles * perTile, 0, _dockedMinimapSurface166.Height);
        _dockedMinimapFrame166.Margin = new Thickness(x, y, 0, 0);
        _dockedMinimapFrame166.Width = Math.Clamp(MapScroll.ViewportWidth / tiles * perTile, 0, _dockedMinimapSurface166.Width - x);
        _dockedMinimapFrame166.Height = Math.Clamp(MapScroll.ViewportHeight / tiles * perTile, 0, _dockedMinimapSurface166.Height - y);
    }

    // Centres the view on the minimap point.
    private void NavigateDockedMinimap166(Point point)
    {
        if (_currentMap is null || MapScroll is null || _dockedMinimapSurface166 is null || _dockedMinimapSurface166.Width <= 0) return;
        double tiles = _currentMap.Width / _dockedMinimapSurface166.Width;
        MapScroll.ScrollToHorizontalOffset(point.X * tiles * 32 * _zoom - MapScroll.ViewportWidth / 2);
        MapScroll.ScrollToVerticalOffset(point.Y * tiles * 32 * _zoom - MapScroll.ViewportHeight / 2);
        MapScroll.UpdateLayout();
        QueueViewportRender();
        UpdateDockedMinimap166();
    }

    // The fairness overlay: each start's territory (the tiles it reaches first) in its tribe's
    // colour. The report is computed again only after an edit.
    private Fairness166? _fairnessResult166;
    private void DrawFairness166(SKCanvas canvas, PwarMap map)
    {
        var key = (_mapEditRevision, (long)RuntimeHelpers.GetHashCode(map));
        if (_fairnessKey166 != key) { _fairnessKey166 = key; _fairnessResult166 = ComputeFairness166(); }
        if (_fairnessResult166 is not { } fairness) return;
        using var paint = new SKPaint { Style = SKPaintStyle.Fill };
        for (int y = 0; y < fairness.Height; y++)
            for (int x = 0; x < fairness.Width; x++)
            {
                int owner = fairness.Owner[y * fairness.Width + x];
                if (owner < 0 || owner >= fairness.Rows.Count) continue;
                int tribe = fairness.Rows[owner].Tribe;
                var colour = _tribeColors is { } colours && tribe >= 0 && tribe < colours.Length ? colours[tribe] : DefaultTribeColors[Math.Abs(tribe) % DefaultTribeColors.Length];
                paint.Color = colour.WithAlpha(80);
                canvas.DrawRect(x * 32, y * 32, 32, 32, paint);
            }
    }

    // A stamp item names a custom asset that no attached pack provides.
    private bool NeedsPackAttachment(string kind, int id, Guid asset) =>
        asset != Guid.Empty && !_independentAssets.ContainsKey(asset) && !_packDefinitions.Values.Any(d => d.Id == asset);

    // The live entry of this kind standing on the tile; a building stands on its whole footprint.
    private UnitEntry? FindEntryCovering(AssetKind kind, int x, int y) =>
        _currentUnitEntries.FirstOrDefault(e => TryGetAssetKindForUnit(e, out var k) && k == kind
            && (kind == AssetKind.Building
                ? MapStartLocations.Footprint(e.Id, new MapPoint(e.Xpx / 32, e.Ypx / 32)).Contains(new MapPoint(x, y))
                : e.Xpx / 32 == x && e.Ypx / 32 == y));

    // The selection filters whose replacement clears an entry of this kind: its own and All.
    private static AssetSelectionFilter[] ClearTargetFilters(AssetKind kind) =>
    [
        AssetSelectionFilter.All,
        kind switch { AssetKind.Unit => AssetSelectionFilter.Units, AssetKind.Critter => AssetSelectionFilter.Critters,
            AssetKind.Building => AssetSelectionFilter.Buildings, AssetKind.Tree => AssetSelectionFilter.Trees, _ => AssetSelectionFilter.Items },
    ];

    // One entry of the find-and-replace lists: a value of the chosen kind and its name, with how
    // often the map holds it.
    private sealed record ReplaceChoice166(int Id, string Label)
    {
        public override string ToString() => Label;
    }

    // Every value the chosen kind can take (entity types 1-39 for entities), the map's own
    // counts beside those it holds.
    private List<ReplaceChoice166> ReplaceChoices166(ReplaceWhat166 kind)
    {
        var found = FindValues166(kind, null).ToDictionary(p => p.Key, p => p.Value);
        var values = kind == ReplaceWhat166.Entity ? Enumerable.Range(1, 39) : ReplaceTargets166(kind, 0);
        return [.. values.Select(v => new ReplaceChoice166(v, found.TryGetValue(v, out int count)
            ? $"{ReplaceValueName166(kind, v)} · {count} on the map" : ReplaceValueName166(kind, v)))];
    }

    // The Find list starts at the value the map holds most; -1 when it holds none.
    private int FindReplaceChoice166(PwarMap map, ReplaceWhat166 kind)
    {
        var most = FindValues166(kind, null).OrderByDescending(p => p.Value).Select(p => (int?)p.Key).FirstOrDefault();
        return most is { } value ? ReplaceChoices166(kind).FindIndex(c => c.Id == value) : -1;
    }

    // Another tool taking over ends the fill tool.
    private void SwitchToolClearFill166(object sender, RoutedEventArgs e)
    {
        if (_floodToggle166?.IsChecked == true) _floodToggle166.IsChecked = false;
    }

    // The new-map window's preview of a generated map: its minimap in the map's own terrain set.
    private ImageSource? GeneratedMapPreview(PwarMap map)
    {
        if (_pal is null) return null;
        return WorldMinimap.Create(map, WorldMinimap.TerrainColours(_pal, LoadTileset(map.TilesetId)), _pal);
    }

    // The tiles of the rectangle that hold something the selection filter takes: units,
    // wildlife and buildings at their position, ground items and trees.
    private void PopulateSelectedAssetTiles(int minX, int minY, int maxX, int maxY)
    {
        bool Inside(int x, int y) => x >= minX && x <= maxX && y >= minY && y <= maxY;
        foreach (var entry in _currentUnitEntries)
            if (TryGetAssetKindForUnit(entry, out var kind) && MatchesAssetSelectionFilter(kind) && Inside(entry.Xpx / 32, entry.Ypx / 32))
                _selectedAssetTiles.Add(entry.Ypx / 32 << 16 | entry.Xpx / 32);
        if (_currentMap is not { } map) return;
        if (MatchesAssetSelectionFilter(AssetKind.Item))
            foreach (var item in ExtractItems(map))
                if (Inside(item.X, item.Y)) _selectedAssetTiles.Add(item.Y << 16 | item.X);
        if (!MatchesAssetSelectionFilter(AssetKind.Tree)) return;
        for (int y = Math.Max(0, minY); y <= Math.Min(maxY, map.Height - 1); y++)
            for (int x = Math.Max(0, minX); x <= Math.Min(maxX, map.Width - 1); x++)
                if ((map.GetBg(x, y) >> 11 & 31) != 0) _selectedAssetTiles.Add(y << 16 | x);
    }

    // What the selection filter takes, for the status line.
    private string GetAssetSelectionFilterLabel() => _assetSelectionFilter switch
    {
        AssetSelectionFilter.Units => "units",
        AssetSelectionFilter.Trees => "trees",
        AssetSelectionFilter.Items => "items",
        AssetSelectionFilter.Critters => "wildlife",
        AssetSelectionFilter.Buildings => "buildings",
        _ => "all objects",
    };

    // The main window as the owner of a WinForms dialog, by its handle.
    private sealed class StudioDialogOwner(IntPtr handle) : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; } = handle;
    }
}
