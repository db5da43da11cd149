using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using PwarMapDocument = JurassicWar.Core.Maps.PwarMap;
using SDraw = System.Drawing;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
/// <summary>
/// Returns the package's major.minor.build, or null when no editor assembly is found or the file
/// cannot be read. Exceptions outside the filtered list still propagate.
/// </summary>
internal static Version? PackageVersion(string path)
{
    string? assemblyOnDisk = null;
    string? tempAssembly = null;
    try
    {
        // For a folder, the first JurassicWar.Editor.dll found in any subfolder is used.
        // Enumeration order is not defined, so keep one copy per package.
        if (Directory.Exists(path))
            assemblyOnDisk = Directory.EnumerateFiles(path, "JurassicWar.Editor.dll",
                SearchOption.AllDirectories).FirstOrDefault();
        else if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) assemblyOnDisk = path;
        else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // FileVersionInfo reads only from a file on disk, so the zip entry is extracted to a
            // unique temp file. The finally block deletes it on every path.
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            // Entries of 256 MiB or more (uncompressed length) are ignored rather than extracted.
            var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("JurassicWar.Editor.dll",
                StringComparison.OrdinalIgnoreCase) && e.Length < 256L * 1024 * 1024);
            if (entry is null) return null;
            tempAssembly = Path.Combine(Path.GetTempPath(), "jw-version-" + Guid.NewGuid().ToString("N") + ".dll");
            System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, tempAssembly);
            assemblyOnDisk = tempAssembly;
        }
        if (assemblyOnDisk is null) return null;
        var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyOnDisk);
        // Trimmed to three parts to match the running version, so builds that differ only in
        // revision compare equal.
        return v is null ? null : new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart);
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                  or ArgumentException or NotSupportedException)
    {
        return null;
    }
    finally
    {
        // A failed delete is ignored so it cannot mask the result. Other exception types from
        // File.Delete are not caught.
        if (tempAssembly is not null) try { File.Delete(tempAssembly); } catch (IOException) { }
    }
}

/// <summary>
/// Ask for a downloaded package (or the editor assembly of a portable folder) and tell whether it is newer
/// than the running editor, so nobody installs on top of a package that is behind.
/// </summary>
private void CheckPackageVersion166(Window owner)
{
    var dialog = new OpenFileDialog
    {
        Filter = "World Studio package|*.zip;JurassicWar.Editor.dll|All files|*.*"
    };
    if (dialog.ShowDialog(owner) != true) return;
    var packageVersion = PackageVersion(dialog.FileName);
    // Without an assembly version the editor counts as 0.0.0, so any readable package reports as
    // newer.
    var running = typeof(MainWindow).Assembly.GetName().Version is { } v
        ? new Version(v.Major, v.Minor, v.Build) : new Version(0, 0, 0);
    var message = packageVersion is null
        ? "This file is not a World Studio package, or its version cannot be read."
        : packageVersion > running
            ? $"This package is World Studio {packageVersion}, newer than this one ({running}). Install it with its own instructions (README)."
            : packageVersion == running
                ? $"This package is World Studio {packageVersion}, the same version as this one."
                : $"This package is World Studio {packageVersion}, older than this one ({running}).";
    MessageBox.Show(owner, message, "Check a downloaded package",
        MessageBoxButton.OK, MessageBoxImage.None);
}

// --- 1.66: scatter brush (round brush, density, spacing, animal/object mix) ----------------------------

/// <summary>Sets up the round scatter brush: its tool button and options button in the asset tool panel,
/// and the hookups that switch it off when another mouse tool is armed.</summary>
private void InitializeScatter166()
{
    // With no asset tool panel, scatter gets no button, no hotkey and no exclusivity hookups.
    if (AssetToolContext is null) return;
    _scatterToggle166 = StudioUi.ToolButton(new ToggleButton(),
        StudioUi.Vector("M14.5,1.5 L7.5,8.5",
            "M7.8,8.2 C5.6,7.6 4.2,9.2 4.2,11.2 C4.2,12.6 3.2,13.6 1.6,14 C5.4,15.4 9.4,13.6 8.8,9.6 Z"),
        "Scatter · Drag to scatter the trees, animals and items of the scatter mix with the " +
        "chosen density and spacing. One stroke is one undo step.", "Scatter");
    _scatterToggle166.Checked += (_, _) => SetScatterEnabled166(true);
    _scatterToggle166.Unchecked += (_, _) => SetScatterEnabled166(false);
    var options = new Button
    {
        Content = "Scatter options…",
        Margin = new Thickness(4, 0, 0, 4),
        ToolTip = "Choose the scatter mix, brush size, density, spacing and ground."
    };
    options.Click += (_, _) => OpenScatterOptions166();
    var panel = new WrapPanel();
    panel.Children.Add(StudioUi.Group(_scatterToggle166));
    panel.Children.Add(options);
    AssetToolContext.Children.Add(panel);
    // shared one-click tools are mutually exclusive — see DeactivateOtherMouseTools166
    foreach (var other in new[] { AssetBrushToggle, EraserToggle, AssetSelectionToolToggle, EditTilesToggle,
        CameraViewToggle, HandToolToggle })
        if (other is not null) other.Checked += (_, _) => DeactivateOtherMouseTools166();
    // Leaving edit mode also switches the mouse tools off.
    if (EditModeToggle is not null)
        EditModeToggle.Unchecked += (_, _) => DeactivateOtherMouseTools166();
    RegisterHotkeyTarget166("Scatter", _scatterToggle166);
}

/// <summary>Only animals, trees and map objects can be scattered.</summary>
private static bool ScatterKind166(AssetKind kind)
    => kind is AssetKind.Critter or AssetKind.Tree or AssetKind.Item;

private void SetScatterEnabled166(bool on)
{
    // Guard against re-entry. Setting IsChecked on the toggle raises Checked or Unchecked, which
    // calls back here. Because the flag is already equal by then, the call returns.
    if (on == _scatterEnabled166) return;
    if (on)
    {
        if (_currentMap is null)
        {
            // Unchecking calls back with false, which returns at the guard because the flag is
            // still false.
            if (_scatterToggle166 is not null) _scatterToggle166.IsChecked = false;
            return;
        }
        PrepareMapEditControls();
        if (AssetBrushToggle?.IsChecked == true) AssetBrushToggle.IsChecked = false;
        if (EraserToggle?.IsChecked == true) EraserToggle.IsChecked = false;
        if (AssetSelectionToolToggle?.IsChecked == true) AssetSelectionToolToggle.IsChecked = false;
        // A fresh mix starts from the library selection; 'Add the library asset' grows it.
        if (_scatterMix166.Count == 0 && (_previewLibraryAsset ?? _activePlacementAsset) is { } seed
            && ScatterKind166(seed.Kind))
            _scatterMix166.Add(seed);
        FeatureStatus166(_scatterMix166.Count == 0
            ? "Scatter · add trees, animals or items in Scatter options…, then drag over the map."
            : $"Scatter · {_scatterMix166.Count} assets in the mix · drag over the map.");
    }
    else
    {
        // The stroke ends before the flag drops, so its undo label and index rebuild still happen.
        EndScatterStroke166();
        HideScatterCursor166();
    }
    // Keep this before the IsChecked sync below; the re-entry guard depends on it.
    _scatterEnabled166 = on;
    if (_scatterToggle166 is not null && _scatterToggle166.IsChecked != on) _scatterToggle166.IsChecked = on;
}

/// <summary>Test seam: sets the whole scatter mix at once.</summary>
internal void SetScatterMixForTests166(params (string Kind, int Id)[] mix)
    => SetScatterMix166(mix.Select(m => (Enum.Parse<AssetKind>(m.Kind), m.Id)));

/// <summary>Test seam: how many assets the scatter mix holds.</summary>
internal int ScatterMixCount166 => _scatterMix166.Count;

/// <summary>Replace the scatter mix; kinds the scatter cannot place are left out.</summary>
private void SetScatterMix166(IEnumerable<(AssetKind Kind, int Id)> mix)
{
    _scatterMix166.Clear();
    // Duplicates are kept here. Each list entry is one slot in the random pick, so a duplicate
    // doubles that asset's share.
    _scatterMix166.AddRange(mix.Where(m => ScatterKind166(m.Kind))
        .Select(m => new AssetKey(m.Kind, m.Id, m.Kind == AssetKind.Critter ? 8 : -1)));
}

/// <summary>Mouse-down in scatter mode: capture the stroke and paint the origin dab.</summary>
internal void BeginScatterStroke166(int x, int y)
{
    // Closes any stroke left open (for example, a missed mouse-up) so that stroke gets its own
    // undo label.
    EndScatterStroke166();
    if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey)) return;
    if (IsLayerLocked166(MapLayer166.Objects)) { LockRefused166(MapLayer166.Objects); return; }
    if (_scatterMix166.Count == 0 && (_previewLibraryAsset ?? _activePlacementAsset) is { } seed
        && ScatterKind166(seed.Kind))
        _scatterMix166.Add(seed);
    if (_scatterMix166.Count == 0) { FeatureStatus166("Add trees, animals or items to the scatter mix first (Scatter options…)."); return; }
    // An inspector draft that cannot be committed aborts the stroke before anything is placed.
    if (!CommitInspectorDraft()) return;
    CompleteBrushGestures();
    // A fixed ScatterSeed166 makes strokes repeatable. Occupied is a snapshot taken once per
    // stroke, and the stroke's own placements are added to it later.
    _scatterStroke166 = new ScatterStroke166
    {
        Mutation = new BrushStroke { Kind = BrushStrokeKind.Asset, MapKey = _currentMapKey,
            DocumentGeneration = _mapDocumentGeneration },
        Random = new Random(ScatterSeed166 ?? Environment.TickCount),
        Occupied = MapGround166.Occupied(_currentMap, includeFlying: false, items: true)
    };
    // Capture keeps the drag alive outside the image. A refused capture only loses that.
    try { MapImage?.CaptureMouse(); } catch (InvalidOperationException) { }
    ScatterDab166(x, y);
}

/// <summary>MouseMove in scatter mode: show the round cursor and keep scattering while the button is down.</summary>
private void ScatterMouseMove166(MouseEventArgs e, (int X, int Y)? tile)
{
    if (_scatterStroke166 is not null)
    {
        // The button was released where no mouse-up reached us, so finish the stroke now.
        if (e.LeftButton != MouseButtonState.Pressed) { EndScatterStroke166(); return; }
        if (tile is { } point) ScatterDab166(point.X, point.Y);
        else _scatterStroke166.Last = null;
    }
    if (tile is { } active) ShowScatterCursor166(active.X, active.Y);
    else HideScatterCursor166();
}

/// <summary>One round dab: every brushed cell the dice accepts gets one asset, dabs joined by the same
/// line as the one-tile brush so a fast drag leaves no gap. Each placement runs the normal placement;
/// when the stroke is not limited to walkable ground the ground rule counts as decided.</summary>
internal void ScatterDab166(int x, int y)
{
    var stroke = _scatterStroke166;
    var map = _currentMap;
    if (stroke is null || map is null) return;
    // A new map wins over an old stroke (mid-drag load): never splice dabs of map B into map A's history.
    if (stroke.Mutation.MapKey != _currentMapKey || stroke.Mutation.DocumentGeneration != _mapDocumentGeneration)
    {
        EndScatterStroke166();
        return;
    }
    // The first dab lines from the point to itself. Clearing Last when the pointer leaves the map
    // stops the next dab from drawing a line across the gap.
    var from = stroke.Last ?? (x, y);
    stroke.Last = (x, y);
    var cells = new List<int>();
    // The test below keeps cells with xx²+yy² ≤ r²+r. For r=1 the limit is 2, giving the full 3×3.
    // For r=2 the limit is 6, giving 21 cells because the corners (8) drop out. For r=0 it is a
    // single cell.
    var r = Math.Clamp(ScatterRadius166, 0, 8);
    foreach (var (lx, ly) in BrushLine(from.X, from.Y, x, y))
        for (var yy = -r; yy <= r; yy++)
            for (var xx = -r; xx <= r; xx++)
                if (xx * xx + yy * yy <= r * r + r) // round, like the editor's other radius tools
                {
                    var cx = lx + xx;
                    var cy = ly + yy;
                    if (cx < 0 || cy < 0 || cx >= map.Width || cy >= map.Height) continue;
                    // Cells are packed as y*256+x and unpacked the same way below; the packing
                    // holds only while x < 256.
                    var cell = cy * 256 + cx;
                    // Visited gives each cell one roll per stroke, so going over the same area
                    // again does not raise the density.
                    if (stroke.Visited.Add(cell)) cells.Add(cell);
                }
    if (cells.Count == 0) return;
    var terrain = TerrainRules();
    // Each cell is kept with probability density/100; 25 keeps about a quarter. The shuffle stops
    // top-left cells from always winning the spacing check. Both steps draw from the stroke's
    // Random, so reordering them changes what a fixed seed produces.
    var candidates = cells
        .Where(_ => stroke.Random.Next(100) < Math.Clamp(ScatterDensity166, 1, 100))
        .OrderBy(_ => stroke.Random.Next())
        .ToList();
    // Run the scatter UNDER the stroke's own mutation so every placement merges into the single
    // end-of-stroke undo step.
    var saved = _brushMutation;
    // Placements record into the stroke's mutation, making the whole stroke one undo step. The
    // finally block restores the previous mutation even if placement throws.
    _brushMutation = stroke.Mutation;
    try
    {
        WithDeferredOverlays166(() =>
        {
        foreach (var cell in candidates)
        {
            var tx = cell % 256;
            var ty = cell / 256;
            var key = _scatterMix166[stroke.Random.Next(_scatterMix166.Count)];
            if (!ScatterCellFits166(map, terrain, stroke.Occupied, tx, ty, key)) continue;
            var item = new AssetSelectionItem(key.Kind, key.Id, key.Kind == AssetKind.Critter ? 8 : -1,
                0, 0, null, key.AssetId);
            var editMode = _editMode;
            var rule = _groundRuleDecided167;
            try
            {
                _editMode = true;
                // Precedence is rule || (OneGroundRule && !ScatterWalkableOnly166). The previous
                // value is restored after each cell, including after continue.
                _groundRuleDecided167 = rule || Fix167Map.OneGroundRule && !(ScatterWalkableOnly166);
                // PlaceAssetAtTile records no undo of its own: the stroke's first placement
                // records its one step here, under the stroke's mutation.
                RecordUndoSnapshot(stroke.Mutation.MapKey);
                // A refused placement leaves the cell unoccupied, so a later candidate can still
                // use the space around it.
                if (!PlaceAssetAtTile(item, tx, ty)) continue;
            }
            finally
            {
                _editMode = editMode;
                _groundRuleDecided167 = rule;
            }
            // Marking the cell lets later candidates in this stroke honour the spacing.
            stroke.Occupied.Add(cell);
            stroke.Placed++;
        }
        });
    }
    finally { _brushMutation = saved; }
}

/// <summary>Where a scattered object may land: no occupied cell and no upper-layer decoration
/// (bits 11-15) within the spacing, cells off the map not counted. Trees need walkable ground; other
/// objects need it only when "Only on walkable ground" is checked.</summary>
private bool ScatterCellFits166(PwarMapDocument map, TerrainCatalog terrain, HashSet<int> occupied,
    int x, int y, AssetKey key)
{
    // Spacing 1 becomes 0, so only the cell itself is checked. Spacing 3 checks a 5×5 square, a
    // square rather than a circle. Off-map cells are skipped, so map edges never block.
    var spacing = Math.Clamp(ScatterSpacing166, 1, 8) - 1;
    for (var dy = -spacing; dy <= spacing; dy++)
        for (var dx = -spacing; dx <= spacing; dx++)
        {
            var cx = x + dx;
            var cy = y + dy;
            if (cx < 0 || cy < 0 || cx >= map.Width || cy >= map.Height) continue;
            if (occupied.Contains(cy * 256 + cx) || (map.GetBg(cx, cy) & UpperNonFlipMask) != 0) return false;
        }
    var walkable = MapGround166.WalkableBase(terrain, map, x, y);
    // Trees need walkable ground whatever the checkbox says.
    if (key.Kind == AssetKind.Tree) return walkable;
    return walkable || !ScatterWalkableOnly166;
}

/// <summary>Finish the scatter stroke: release capture, label the ONE undo step
/// ("Scatter: N objects"), rebuild the indexes.</summary>
internal int EndScatterStroke166()
{
    var stroke = _scatterStroke166;
    if (stroke is null) return 0;
    // Cleared first, so repeated or nested calls return 0 without labelling twice.
    _scatterStroke166 = null;
    try { if (MapImage is not null && MapImage.IsMouseCaptured) MapImage.ReleaseMouseCapture(); }
    catch (InvalidOperationException) { }
    if (stroke.Placed > 0 && !string.IsNullOrEmpty(_currentMapKey)
        && _undoRedoByMapKey.TryGetValue(_currentMapKey, out var historyState) && historyState.Undo.Count > 0)
    {
        // The label goes to the newest undo entry, and only when something was placed.
        _undoLabels166.AddOrUpdate(historyState.Undo[^1], $"Scatter: {stroke.Placed} objects");
    }
    // Indexes and status are refreshed even when nothing was placed.
    _currentUnitEntries = _currentMap is not null ? ExtractUnitEntries(_currentMap) : _currentUnitEntries;
    RebuildAssetJumpIndex();
    UpdateDocumentStatus();
    UpdateLiveCapacityStatus();
    FeatureStatus166(stroke.Placed > 0
        ? $"Scattered {stroke.Placed} objects. Ctrl+Z undoes the stroke."
        : "Nothing scattered: no free ground under the brush (or the map is full).");
    return stroke.Placed;
}

/// <summary>The round scatter cursor: a dashed ring over the cells the brush covers.</summary>
private void ShowScatterCursor166(int x, int y)
{
    if (_overlayCanvas166 is null || MapImage is null) return;
    _scatterCursor166 ??= new System.Windows.Shapes.Ellipse
    {
        Stroke = new SolidColorBrush(Color.FromArgb(220, 213, 182, 108)),
        StrokeThickness = 1.5,
        StrokeDashArray = new DoubleCollection { 3, 2 },
        IsHitTestVisible = false
    };
    // Re-added in case the overlay canvas was cleared since the last show.
    if (!_overlayCanvas166.Children.Contains(_scatterCursor166)) _overlayCanvas166.Children.Add(_scatterCursor166);
    var radius = Math.Clamp(ScatterRadius166, 0, 8);
    // Map pixels are 32 per tile. With r=2 at x=10, the ring runs from 8*32=256 to 13*32=416,
    // which is 160 px or 5 tiles.
    var topLeft = MapImage.TranslatePoint(new Point((x - radius) * 32, (y - radius) * 32), _overlayCanvas166);
    var bottomRight = MapImage.TranslatePoint(
        new Point((x + radius + 1) * 32, (y + radius + 1) * 32), _overlayCanvas166);
    Canvas.SetLeft(_scatterCursor166, topLeft.X);
    Canvas.SetTop(_scatterCursor166, topLeft.Y);
    _scatterCursor166.Width = Math.Max(2, bottomRight.X - topLeft.X);
    _scatterCursor166.Height = Math.Max(2, bottomRight.Y - topLeft.Y);
    _scatterCursor166.Visibility = Visibility.Visible;
}

private void HideScatterCursor166()
{
    if (_scatterCursor166 is not null) _scatterCursor166.Visibility = Visibility.Collapsed;
}

/// <summary>Display name of a mix entry: the catalog name when the asset is in the catalog, otherwise its
/// kind and id.</summary>
private string ScatterAssetName166(AssetKey key)
    => _catalog.FirstOrDefault(a => a.Key.Kind == key.Kind && a.Key.Id == key.Id
        && a.Key.AssetId == key.AssetId)?.Name
       ?? key.Kind + " " + key.Id;

/// <summary>The scatter options: which trees, animals and objects the round brush drops, its size,
/// density, spacing and ground. Non-modal, re-openable.</summary>
private void OpenScatterOptions166()
{
    // Only one options window exists; Closed resets the field so the next open builds a fresh one.
    if (_scatterOptions166 is not null) { _scatterOptions166.Activate(); return; }
    var root = new StackPanel { Margin = new Thickness(14) };
    root.Children.Add(StudioUi.Caption("Scatter mix"));
    var list = new ListBox { Height = 140, Margin = new Thickness(0, 0, 0, 6) };
    root.Children.Add(list);
    void RefreshList()
    {
        // Art is looked up by display name, so entries sharing a name show the same image.
        list.ItemsSource = _scatterMix166.Select(key => new SelectionListItem(ScatterAssetName166(key),
                _catalog.FirstOrDefault(a => a.Name == ScatterAssetName166(key))?.Image, key))
            .ToList();
    }
    var add = new Button { Content = "Add the library asset",
        ToolTip = "Adds the tree, animal or item selected in the asset library." };
    add.Click += (_, _) =>
    {
        if ((_previewLibraryAsset ?? _activePlacementAsset) is { } seed && ScatterKind166(seed.Kind)
            && !_scatterMix166.Contains(seed)) _scatterMix166.Add(seed);
        RefreshList();
    };
    var remove = new Button { Content = "Remove", Margin = new Thickness(6, 0, 0, 0) };
    remove.Click += (_, _) =>
    {
        if (list.SelectedItem is SelectionListItem item && item.Key is AssetKey key) _scatterMix166.Remove(key);
        RefreshList();
    };
    var clear = new Button { Content = "Clear", Margin = new Thickness(6, 0, 0, 0) };
    clear.Click += (_, _) => { _scatterMix166.Clear(); RefreshList(); };
    var listPanel = new WrapPanel();
    listPanel.Children.Add(add);
    listPanel.Children.Add(remove);
    listPanel.Children.Add(clear);
    root.Children.Add(listPanel);
    void AddPicker(string caption, string tip, int[] values, int current, Func<int, string> label,
        Action<int> apply)
    {
        var combo = new ComboBox { Width = 190 };
        Array.ForEach(values, v => combo.Items.Add(label(v)));
        // A current value that is not offered shows the first choice but does not change the
        // setting. The handler is attached after this, so nothing is applied until the user picks.
        combo.SelectedIndex = Array.IndexOf(values, current);
        if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
        combo.ToolTip = tip;
        // SelectedIndex is -1 while the list is emptied; Max keeps it a valid index.
        combo.SelectionChanged += (_, _) => apply(values[Math.Max(0, combo.SelectedIndex)]);
        root.Children.Add(StudioUi.Caption(caption, 10));
        root.Children.Add(combo);
    }
    AddPicker("Brush size", "The radius of the round brush in tiles.", new[] { 0, 1, 2, 3, 4, 6, 8 },
        ScatterRadius166, radius => radius == 0 ? "One tile" : $"Radius {radius} tiles",
        radius => ScatterRadius166 = radius);
    AddPicker("Density", "The share of the brushed cells that get an object.",
        new[] { 5, 10, 25, 50, 75, 100 }, ScatterDensity166, d => $"{d} %", d => ScatterDensity166 = d);
    AddPicker("Spacing", "Objects keep at least this many tiles from other objects.",
        new[] { 1, 2, 3, 4, 6 }, ScatterSpacing166,
        spacing => spacing == 1 ? "Next to each other" : $"{spacing} tiles apart",
        spacing => ScatterSpacing166 = spacing);
    var walkable = new CheckBox { Content = "Only on walkable ground", IsChecked = ScatterWalkableOnly166,
        Margin = new Thickness(0, 10, 0, 0),
        ToolTip = "Skip water and cliffs. Trees always need walkable ground." };
    walkable.Checked += (_, _) => ScatterWalkableOnly166 = true;
    walkable.Unchecked += (_, _) => ScatterWalkableOnly166 = false;
    root.Children.Add(walkable);
    root.Children.Add(StudioUi.Note("Objects never land on units, buildings, items or scenery. " +
                                    "One stroke is one undo step.", 6));
    RefreshList();
    _scatterOptions166 = new StudioToolWindow { Title = "Scatter options", Owner = this,
        Width = 360, Height = 560, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
    _scatterOptions166.Closed += (_, _) => _scatterOptions166 = null;
    _scatterOptions166.Show();
}

}
