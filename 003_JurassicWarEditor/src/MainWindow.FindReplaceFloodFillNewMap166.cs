using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using SelectionMode = System.Windows.Controls.SelectionMode;
using DashStyle = System.Windows.Media.DashStyle;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using ImageSource = System.Windows.Media.ImageSource;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Panel = System.Windows.Controls.Panel;

using GridRange = (int X1, int Y1, int X2, int Y2);

namespace JurassicWar.Editor;

public partial class MainWindow : System.Windows.Window
{
    private void OpenFindReplace166()
    {
        // Replacing is refused while a campaign is active, just as when no map is loaded.
        if (_currentMap is null || CampaignActive)
        {
            FeatureStatus166("Open a map first.");
            return;
        }
        // Only one dialog exists at a time, and a second request brings the open one forward.
        if (_findReplaceWindow166 is not null)
        {
            _findReplaceWindow166.Activate();
            return;
        }
        var root = new StackPanel { Margin = new Thickness(14) };
        // A caption beside its control, one row of the form.
        UIElement FormLine(string caption, Control control)
        {
            var line = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var label = new TextBlock { Text = caption, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left);
            line.Children.Add(label);
            line.Children.Add(control);
            return line;
        }
        // Combo first: its SelectionChanged fills the rows below.
        var what = new ComboBox();
        foreach (var (label, kind) in new[] {
            ("Terrain tile", ReplaceWhat166.Tile),
            ("Unit, building or animal type", ReplaceWhat166.Entity),
            ("Tree or scenery kind", ReplaceWhat166.Tree),
            ("Ground item", ReplaceWhat166.Item),
            ("Owner (tribe)", ReplaceWhat166.Owner),
        })
            what.Items.Add(new ComboBoxItem { Content = label, Tag = kind });
        var scopeBox = new ComboBox();
        scopeBox.Items.Add(new ComboBoxItem { Content = "The whole map", Tag = false });
        scopeBox.Items.Add(new ComboBoxItem { Content = "The selected area", Tag = true });
        var fromBox = new ComboBox();
        var toBox = new ComboBox();
        var result = StudioUi.Note("", 6);
        what.SelectionChanged += (_, _) =>
        {
            ComboBoxItem? item = what.SelectedItem as ComboBoxItem;
            // Choices depend on the tile archive, so without it both lists stay as they were.
            if (item?.Tag is not ReplaceWhat166 kind || _currentMap is null || _tilesArc is null) return;
            fromBox.Items.Clear();
            toBox.Items.Clear();
            foreach (ReplaceChoice166 choice in ReplaceChoices166(kind))
            {
                fromBox.Items.Add(choice);
                toBox.Items.Add(choice);
            }
            fromBox.SelectedIndex = FindReplaceChoice166(_currentMap, kind);
            // The replacement defaults to the first choice, or to no selection when the list is
            // empty.
            toBox.SelectedIndex = toBox.Items.Count > 0 ? 0 : -1;
        };
        scopeBox.DropDownOpened += (_, _) =>
        {
            // "the selected area" is only a choice when there is one; the dialog stays open while
            // the map selection changes, so this is asked each time the list opens.
            GridRange? bounds = SelectionBounds166();
            ((ComboBoxItem)scopeBox.Items[1]).IsEnabled = bounds.HasValue;
        };
        fromBox.SelectionChanged += (_, _) =>
        {
            // A tile choice shows what it replaces.
            if (fromBox.SelectedItem is ComboBoxItem { Tag: ReplaceWhat166 } && fromBox.SelectedItem == fromBox.Items.GetItemAt(0))
                toBox.SelectedItem = toBox.Items.GetItemAt(0);
        };
        var replace = new Button
        {
            Content = "Replace",
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Replace in one undo step.",
        };
        replace.Click += (_, _) =>
        {
            ComboBoxItem? item = what.SelectedItem as ComboBoxItem;
            if (item?.Tag is not ReplaceWhat166 kind || _currentMap is null) return;
            if (fromBox.SelectedItem is not ReplaceChoice166 from || toBox.SelectedItem is not ReplaceChoice166 to)
            {
                FeatureStatus166("Choose what to replace and the replacement.");
                return;
            }
            // A null area covers the whole map. The selection is read again at click time, and a
            // selected-area run with no selection left is refused rather than widened to the map.
            bool inSelection = (scopeBox.SelectedItem as ComboBoxItem)?.Tag is true;
            GridRange? area = inSelection ? SelectionBounds166() : null;
            if (inSelection && area is null)
            {
                result.Text = "Nothing is selected: select an area on the map first.";
                return;
            }
            result.Text = RunReplace166(kind, from.Id, to.Id, area);
        };
        root.Children.Add(FormLine("Replace", what));
        root.Children.Add(FormLine("Where", scopeBox));
        root.Children.Add(FormLine("Find", fromBox));
        root.Children.Add(FormLine("Replace with", toBox));
        root.Children.Add(replace);
        root.Children.Add(result);
        root.Children.Add(StudioUi.Note("Replaced units and buildings get the new type's standard stats; owner and position stay. Ctrl+Z undoes a replacement.", 6));
        // The handlers are attached before this line, so selecting here fills the Find and Replace
        // lists.
        what.SelectedIndex = 0;
        // Scope defaults to the selection when one exists.
        scopeBox.SelectedIndex = SelectionBounds166().HasValue ? 1 : 0;
        _findReplaceWindow166 = new StudioToolWindow
        {
            Title = "Find and replace",
            Owner = this,
            Width = 420,
            Height = 520,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // Clearing the field lets the next request build a fresh dialog.
        _findReplaceWindow166.Closed += (_, _) => _findReplaceWindow166 = null;
        _findReplaceWindow166.Show();
    }

    private async Task ReportMissingPictures167Async(string document)
    {
        if (string.IsNullOrEmpty(document)) return;
        // Counting runs off the UI thread. After the await, the message box shows on the calling
        // thread, and only when pictures are missing.
        int missing = await Task.Run(() => CustomContentDeployment.MissingPictures(document));
        if (missing > 0)
            MessageBox.Show(this, Fix167Data.MissingPicturesNote(missing), PicturesMissingTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // The shared Fill tool: a toolbar toggle with its "Contiguous" and
    // "Auto-tile ground" options, added to the tile tool strip.
    private void InitializeFloodFill166()
    {
        // Without the tile tool container, no fill tool is created.
        if (TileToolContext is null) return;
        _floodToggle166 = StudioUi.ToolButton<ToggleButton>(new ToggleButton(),
            StudioUi.Vector("M2.5,7.5 L7.5,2.5 L12.5,7.5 L7.5,12.5 Z M2.5,7.5 H12.5 M5,5 L3,3",
                "M14,9 Q15.6,11.6 14,13.2 Q12.4,11.6 14,9 Z"),
            "Fill · Click a cell: the connected cells with the same tile take the chosen terrain. One undo step.", "Fill");
        _floodToggle166.Checked += (_, _) => SetFloodFillEnabled166(true);
        _floodToggle166.Unchecked += (_, _) => SetFloodFillEnabled166(false);
        CheckBox contiguous = new() { Content = "Contiguous", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
            ToolTip = "Ticked: only the connected cells. Unticked: every cell of the map with that tile." };
        // Clearing the hover key makes the next hover recount with the new option.
        contiguous.Checked += (_, _) => { _floodContiguous166 = true; _floodHover166 = null; };
        contiguous.Unchecked += (_, _) => { _floodContiguous166 = false; _floodHover166 = null; };
        CheckBox ground = new()
        {
            Content = "Auto-tile ground",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Fill with the ground chosen for the auto-tile brush and join the edges, instead of one library tile.",
        };
        ground.Checked += (_, _) => { _floodGround166 = true; _floodHover166 = null; };
        ground.Unchecked += (_, _) => { _floodGround166 = false; _floodHover166 = null; };
        WrapPanel options = new() { Margin = new Thickness(0, 2, 0, 4) };
        options.Children.Add(StudioUi.Group(_floodToggle166));
        options.Children.Add(contiguous);
        options.Children.Add(ground);
        Border strip = StudioUi.Strip(options);
        strip.Margin = new Thickness(0, 0, 6, 4);
        TileToolContext.Children.Add(strip);
        foreach (ToggleButton? peer in new ToggleButton?[] { TileBrushToggle, TileSelectionToolToggle,
                                                EditModeToggle, CameraViewToggle, HandToolToggle,
                                                _autoTileToggle })
        {
            if (peer is not null) peer.Checked += SwitchToolClearFill166;
        }
        // Leaving tile editing runs the same handler as switching to a peer tool.
        if (EditTilesToggle is not null) EditTilesToggle.Unchecked += SwitchToolClearFill166;
        RegisterHotkeyTarget166("Fill", _floodToggle166);
    }

    private void SetFloodFillEnabled166(bool on)
    {
        // Setting IsChecked below raises Checked or Unchecked, which calls back in here. Because
        // the field is already updated, that nested call stops at this guard.
        if (on == _floodFillEnabled166) return;
        if (on)
        {
            // With no map, untick the toggle and stay off. The resulting Unchecked call finds the
            // state already off and does nothing.
            if (_currentMap is null) { if (_floodToggle166 != null) _floodToggle166.IsChecked = false; return; }
            // Fill works inside tile editing, so editing is switched on and the other tile tools
            // are unticked. Only one tile tool stays active.
            if (EditTilesToggle is { IsChecked: not true }) EditTilesToggle.IsChecked = true;
            if (TileBrushToggle?.IsChecked == true) TileBrushToggle.IsChecked = false;
            if (TileSelectionToolToggle?.IsChecked == true) TileSelectionToolToggle.IsChecked = false;
            if (_autoTileToggle?.IsChecked == true) _autoTileToggle.IsChecked = false;
            _tileBrushEnabled = false;
            _tileSelectionToolEnabled = false;
            FeatureStatus166("Fill · choose a terrain thumbnail, then click the map. Escape returns to Select.");
        }
        // Store the state before syncing the toggle, so the re-raised event matches and returns
        // early.
        _floodFillEnabled166 = on;
        _floodHover166 = null;
        if (_floodToggle166 != null && _floodToggle166.IsChecked != on) _floodToggle166.IsChecked = on;
        UpdateMapCursor();
    }

    // Identical changes still refresh the preview.
    internal void SetFloodOptions166(bool contiguous, bool ground)
    {
        _floodContiguous166 = contiguous;
        _floodGround166 = ground;
        _floodHover166 = null;
    }

    // The tile the fill recolours toward: the library's selected thumbnail.
    private int? FloodTile166()
    {
        // An override wins over the library selection.
        if (FloodTileOverride166 is { } forced)
            return forced;
        AssetKey? key = _previewLibraryAsset ?? _activePlacementAsset;
        // The preview asset comes before the placement asset. Only tile assets count, reduced to
        // their base id, and anything else gives null.
        return key is { Kind: AssetKind.Tile } tile ? tile.Id & BaseTileIdMask : null;
    }

    // The cells the fill would recolour plus its status line (null = pick
    // something to fill). The contiguity rule belongs to the shared engine.
    private (List<MapPoint> Cells, string? Why) FloodCells166(int x, int y)
    {
        PwarMap map = _currentMap!;
        var seed = map.GetBg(x, y);
        if (_floodGround166)
        {
            // The region must show one ground already: the whole region is then
            // joined to the ground picked for the auto-tile brush.
            AutoTileRules? rules = AutoTileRulesForMap();
            if (rules is null) return (new(), "This terrain set has no auto-tile grounds.");
            AutoTileGround? from = FloodFill166.PureGround(rules, seed);
            if (from is null) return (new(), "Click a cell that shows one ground (not an edge, cliff or road).");
            // Filling a ground with itself would change nothing, so it is refused before any
            // region is built.
            if (from == _autoTileGround) return (new(), "That ground already shows the chosen ground.");
            return (FloodFill166.Region(map, x, y, _floodContiguous166,
                v => FloodFill166.PureGround(rules, v) == from), null);
        }
        if (FloodTile166() is not { } tile) return (new(), "Choose a terrain thumbnail in the library first.");
        // The content test compares the base tile id only.
        int seedTile = seed & BaseTileIdMask;
        // Only base ids are compared, so cells that differ just in their upper bits count as the
        // same tile.
        if (seedTile == tile) return (new(), "That cell already shows the chosen tile.");
        return (FloodFill166.Region(map, x, y, _floodContiguous166,
            v => (v & BaseTileIdMask) == seedTile), null);
    }

    // Same predicate as the edit, so the number is what a click would change;
    // recomputed only when the cell, the map revision or the options move.
    private void FloodFillHover166(int x, int y)
    {
        if (_currentMap is null) return;
        var key = (x, y, _mapEditRevision, _floodGround166, _floodContiguous166);
        // The key includes the edit revision and both options, so any edit or option change forces
        // a recount. An unchanged key skips the flood walk on every mouse move.
        if (EqualityComparer<(int, int, long, bool, bool)?>.Default.Equals(_floodHover166, key)) return;
        _floodHover166 = key;
        (List<MapPoint> cells, string? why) = FloodCells166(x, y);
        FeatureStatus166(why ?? $"Fill · {cells.Count} tiles will change. Click to fill.");
    }

    internal int FloodFillAt166(int x, int y)
    {
        // Clicks outside the map return 0 silently, without a status line.
        if (_currentMap is null || x < 0 || y < 0 || x >= _currentMap.Width || y >= _currentMap.Height) return 0;
        if (IsLayerLocked166(MapLayer166.Terrain)) { LockRefused166(MapLayer166.Terrain); return 0; }
        (List<MapPoint> cells, string? why) = FloodCells166(x, y);
        if (why != null) { FeatureStatus166(why); return 0; }
        int changed = 0, kept = 0, trees = 0;
        // Ground mode runs the auto-tile solver over the region; otherwise the
        // picked tile is placed on each cell.
        if (!RunMapEdit166($"Fill: {cells.Count} tiles", () =>
        {
            PwarMap map = _currentMap!;
            TerrainCatalog rules = TerrainRules();
            // Cells under units, buildings and items: the solver gets them as
            // blocked cells, the tile fill keeps them unless the tile is walkable.
            HashSet<int> occupied = MapGround166.Occupied(map, includeFlying: false, items: true);
            if (_floodGround166)
            {
                AutoTileRules auto = AutoTileRulesForMap()!;
                // Occupied cells come packed as y * 256 + x and are unpacked with a row width of
                // 256, so index 515 becomes cell (3, 2). This matches the packing used at the
                // tile-fill check below.
                var roads = occupied.Select(i => new MapPoint(i % 256, i / 256)).ToHashSet();
                AutoTileResult result = JurassicWar.Core.Maps.AutoTileBrush.Solve(map, auto, rules, cells,
                    _autoTileGround, roads);
                foreach (AutoTileChange change in result.Changes)
                {
                    // Changes clearing a tree or scenery are counted for the
                    // status line (computed while applying: cells can overlap).
                    if ((change.Old & UpperNonFlipMask) != 0 && (change.New & UpperNonFlipMask) == 0) trees++;
                    map.SetBg(change.X, change.Y, change.New);
                }
                changed = result.Changes.Count;
                // Cells the solver refused as blocked are reported as kept under units, buildings
                // or items.
                kept = result.Blocked.Count;
                return changed > 0;
            }
            int tile = FloodTile166()!.Value;
            bool passable = rules.Walkable(map.TilesetId, (ushort)tile);
            foreach (MapPoint cell in cells)
            {
                ushort old = map.GetBg(cell.X, cell.Y);
                // A blocking tile never overwrites an occupied cell, so nothing is left standing
                // on impassable ground. Each skipped cell counts as kept.
                if (!passable && occupied.Contains(cell.Y * 256 + cell.X)) { kept++; continue; }
                // A walkable tile keeps the old upper-part bits, such as trees or scenery. A
                // blocking tile clears them.
                ushort value = (ushort)(tile | (passable ? old & UpperNonFlipMask : 0));
                // Trees and scenery live in the cell's upper part: a tile
                // change that clears that part removes them too.
                if ((old & UpperNonFlipMask) != 0 && (value & UpperNonFlipMask) == 0) trees++;
                // Only cells whose value really changes are written and counted, so changed can be
                // lower than the previewed region size.
                if (value != old) { map.SetBg(cell.X, cell.Y, value); changed++; }
            }
            return changed > 0;
        })) { FeatureStatus166(_lastMapEditError166 ?? (kept > 0 ? $"Nothing filled: {kept} tiles are under units, buildings or items." : "Nothing to fill there.")); return 0; }
        FeatureStatus166($"Filled {changed} tiles." + (kept > 0 ? " " + $"{kept} kept under units, buildings or items." : "")
            + (trees > 0 ? " " + $"{trees} trees removed (the new tile blocks movement)." : "")
            + " Ctrl+Z undoes the fill.");
        // Clear the cached key so hovering the same cell recounts against the filled map.
        _floodHover166 = null;
        return changed;
    }

    // The terrain rule catalog of the mounted tileset, read through the engine
    // archive; conversions built alongside.
    private TerrainCatalog TerrainRules()
    {
        // Without mounted tile assets there are no rules, so this throws instead of returning an
        // empty catalog.
        TrcArchive arc = _tilesArc ?? throw new InvalidOperationException("Load game assets first.");
        // The cache is keyed on the archive's reference, not its content. Loading a different
        // archive rebuilds the rules and the conversion together, so the two never come from
        // different tilesets.
        if (!ReferenceEquals(arc, _terrainRulesSource))
        {
            _terrainRulesCache = new TerrainCatalog(arc);
            _terrainRulesSource = arc;
            _terrainConversionCache = new TerrainTilesetConversion(_terrainRulesCache);
        }
        return _terrainRulesCache!;
    }

    /// <summary>
    /// TerrainRules is called only to make sure the conversion cache matches the current archive.
    /// </summary>
    private TerrainTilesetConversion TerrainConversion() { TerrainRules(); return _terrainConversionCache!; }

    // Start templates and wildlife taken from the original multiplayer library.
    private StartTemplates BuildStartTemplates()
    {
        TrcArchive arc = _libraryMultiplayer ?? _mapsArc13 ?? throw new InvalidOperationException("The original multiplayer library is required.");
        // Every ninth archive entry is taken as one map, and ids 0 to count−1 are parsed. For
        // example, 270 entries give 30 maps, ids 0–29. A partial trailing group is dropped.
        PwarMap[] originals = Enumerable.Range(0, arc.Entries.Count / 9).Select(id => TrcSerializer.ParsePwar(arc.ReadFile(id))).ToArray();
        // Indices 1, 26 and 20 need at least 27 parsed maps, or this throws
        // IndexOutOfRangeException.
        // Each wildlife kind is an animal record of that class (GameNames.Critter) as the wildlife
        // template holds it; the generator copies it onto the map.
        var wildlife = originals[20];
        return new(originals[1], originals[26], wildlife)
        {
            WildlifeKinds = MapStartLocations.Active(wildlife).GroupBy(o => (int)wildlife.OB[o])
                .Where(kind => kind.Key is 16 or 17 or 19 or 20 or 21 or 22 or 23)
                .ToDictionary(kind => kind.Key, kind => wildlife.OB.AsSpan(kind.First(), 96).ToArray()),
        };
    }

    /// <summary>
    /// The rules and templates are built when the window is built, so missing assets throw here
    /// before it opens.
    /// </summary>
    private Windows.NewMapWindow BuildNewMapWindow() => new(
        (o, name) => CreateBlankCustomMap(_libraryMultiplayer, o.Width, o.Height, o.Tileset, name),
        TerrainRules(), BuildStartTemplates(), GeneratedMapPreview);
}
