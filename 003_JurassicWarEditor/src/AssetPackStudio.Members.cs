using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using Image = System.Windows.Controls.Image;

namespace JurassicWar.Editor;

// Members the other parts of the studio call and no part declares: tile and interface state,
// image and sound imports, history entry points and the workflow lock.
public sealed partial class AssetPackStudio : Window
{
    /// <summary>The game's terrain bank of a tile set (1,024 bytes per tile), from the host. The host sets it
    /// after the constructor has bound the tiles without it, so setting it binds them again.</summary>
    internal Func<int, byte[]?>? TileBankProvider { get => _tileBankProvider; set { _tileBankProvider = value; BindTiles(); } }
    private Func<int, byte[]?>? _tileBankProvider;
    /// <summary>The game's own 128 x 128 RGBA HD art of a tile, from the host.</summary>
    internal Func<int, int, byte[]?>? HdTileProvider { get; set; }
    /// <summary>The open map: its tile set, size and base tile at a cell.</summary>
    internal Func<(int, int, int, Func<int, int, int>)?>? MapTilesProvider { get; set; }

    // Image imports read and convert files on all cores but one, so the window stays responsive.
    private readonly ParallelOptions _parallelism = new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };

    // --- Terrain tiles ----------------------------------------------------

    private int TileSetIndex => Math.Max(0, _tileSet.SelectedIndex);

    private CustomAssetPack.TerrainTile? CustomTile(int set, int tile) =>
        _pack.Tiles?.FirstOrDefault(t => t.Set == set && t.Tile == tile);

    /// <summary>The game's pixels of a tile, or null when the bank is unknown or too short.</summary>
    private byte[]? OriginalTile(int set, int tile) =>
        TileBankProvider?.Invoke(set) is { } bank && tile >= 0 && (tile + 1) * 1024 <= bank.Length
            ? bank.AsSpan(tile * 1024, 1024).ToArray() : null;

    /// <summary>A pending stroke wins over the pack's pixels, and the pack's over the game's.</summary>
    private byte[]? CurrentTilePixels() =>
        _tileSelected < 0 ? null : _tileStroke ?? CustomTile(TileSetIndex, _tileSelected)?.Pixels ?? OriginalTile(TileSetIndex, _tileSelected);

    private BitmapSource TileBitmap(byte[] pixels)
    {
        var bgra = new byte[1024 * 4];
        for (int i = 0; i < 1024; i++)
        {
            var c = _palette.Colors[pixels[i]];
            bgra[i * 4] = c.B; bgra[i * 4 + 1] = c.G; bgra[i * 4 + 2] = c.R; bgra[i * 4 + 3] = 255;
        }
        var bitmap = BitmapSource.Create(32, 32, 96, 96, PixelFormats.Bgra32, null, bgra, 32 * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private TileChoice? TileChoiceFor(int tile)
    {
        var custom = CustomTile(TileSetIndex, tile);
        if (_tileCustomOnly.IsChecked == true && custom is null) return null;
        if ((custom?.Pixels ?? OriginalTile(TileSetIndex, tile)) is not { Length: 1024 } pixels) return null;
        _tileThumbnailBuilds++;
        return new TileChoice(tile, TileBitmap(pixels), $"{tile}{(custom is null ? "" : " ✎")}{(custom?.Hd is null ? "" : " HD")}");
    }

    /// <summary>Fills the tile list of the chosen set; only tiles from FirstEditable on can be changed.</summary>
    private void BindTiles()
    {
        var choices = Enumerable.Range(CustomAssetPack.TerrainTile.FirstEditable, CustomAssetPack.TerrainTile.Count - CustomAssetPack.TerrainTile.FirstEditable)
            .Select(TileChoiceFor).OfType<TileChoice>().ToList();
        _tileBinding = true;
        try
        {
            _tileList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<TileChoice>(choices);
            _tileList.SelectedItem = choices.FirstOrDefault(c => c.Tile == _tileSelected) ?? choices.FirstOrDefault();
            _tileSelected = (_tileList.SelectedItem as TileChoice)?.Tile ?? -1;
        }
        finally { _tileBinding = false; }
        _tileCount.Text = $"This pack changes {_pack.Tiles?.Count ?? 0} terrain tile(s).";
        ShowTile();
    }

    /// <summary>Redraws one row of the tile list, kept selected when it was.</summary>
    private void RefreshTileChoice(int tile)
    {
        if (_tileList.ItemsSource is not System.Collections.ObjectModel.ObservableCollection<TileChoice> list) { BindTiles(); return; }
        var index = list.ToList().FindIndex(c => c.Tile == tile);
        var choice = TileChoiceFor(tile);
        _tileBinding = true;
        try
        {
            bool selected = index >= 0 && ReferenceEquals(_tileList.SelectedItem, list[index]);
            if (index >= 0 && choice is null) list.RemoveAt(index);
            else if (index >= 0) list[index] = choice!;
            else if (choice is not null) BindTiles();
            if (selected && choice is not null) _tileList.SelectedItem = choice;
        }
        finally { _tileBinding = false; }
        _tileCount.Text = $"This pack changes {_pack.Tiles?.Count ?? 0} terrain tile(s).";
        ShowTile();
    }

    private void ShowTile()
    {
        ConfigureTilePainter();
        var pixels = CurrentTilePixels();
        _tilePainter!.SetImage(pixels is null ? 0 : 32, pixels is null ? 0 : 32);
        _tilePainter.DisplayOverride = _tileHdView.IsChecked == true && _tileStroke is null && pixels is not null
            && TileHdRgba(TileSetIndex, _tileSelected, pixels) is { } hd ? RgbaBitmap(hd, 128, 128) : null;
        _tilePainter.Refresh();
        if (pixels is null)
        {
            _tilePreview3.Source = _tilePreviewMap.Source = null;
            _tileInfo.Text = TileBankProvider is null ? "Open this studio from a map to edit terrain tiles." : "Choose a tile.";
            return;
        }
        _tilePreview3.Source = _tileHdView.IsChecked == true && _tileStroke is null && TileHdRgba(TileSetIndex, _tileSelected, pixels) is { } rgba
            ? Tiled3Hd(rgba) : Tiled3(pixels);
        ShowTileInMap(pixels);
        var custom = CustomTile(TileSetIndex, _tileSelected);
        _tileInfo.Text = $"Terrain set {TileSetIndex + 1} · tile {_tileSelected} · {(custom is null ? "original artwork" : "changed in this pack")}"
            + (custom?.Hd is null ? "" : " · HD artwork (4x)")
            + (custom is not null && OriginalTile(TileSetIndex, _tileSelected)?.SequenceEqual(custom.Pixels) == true ? "\n" + TileIdenticalNote : "");
    }

    private void ConfigureTilePainter()
    {
        if (_tilePainter is not null) return;
        _tilePainter = new PixelPainter(_palette, "TileTool", _tileView)
        {
            Source = CurrentTilePixels,
            Commit = pixels => CommitTile(pixels, null),
            Undo = () => Undo(),
            Redo = () => ApplyHistory(false),
            StrokeChanged = stroke => _tileStroke = stroke,
            Report = text => _status.Text = text,
            TransformOverride = t => { TransformTile((x, y, n) => PixelPainter.Map(t, x, y, n, n, n / 32)); return true; },
            MajorGrid = 8,
        };
        _tilePainter.BuildPalette();
        foreach (UIElement swatch in _tilePainter.PaletteGrid.Children.Cast<UIElement>().ToArray())
        {
            _tilePainter.PaletteGrid.Children.Remove(swatch);
            _tilePaletteGrid.Children.Add(swatch);
        }
    }

    /// <summary>Terrain tiles of the chosen set: the pixel editor, its previews and the tile commands.</summary>
    private UIElement BuildTilesTab()
    {
        var root = new DockPanel { Margin = new Thickness(14) };
        var left = new DockPanel { Width = 170, Margin = new Thickness(0, 0, 10, 0) };
        var head = new StackPanel();
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(_tileSet);
        head.Children.Add(_tileCustomOnly);
        head.Children.Add(_tileHdView);
        left.Children.Add(head);
        _tileList.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel Orientation=\"Horizontal\"><Image Source=\"{Binding Thumbnail}\" Width=\"32\" Height=\"32\" RenderOptions.BitmapScalingMode=\"NearestNeighbor\"/><TextBlock Text=\"{Binding Label}\" Margin=\"6,0,0,0\" VerticalAlignment=\"Center\"/></StackPanel></DataTemplate>");
        left.Children.Add(_tileList);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        ConfigureTilePainter();
        var right = new StackPanel { Width = 300, Margin = new Thickness(10, 0, 0, 0) };
        var scroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Right);
        root.Children.Add(scroll);
        right.Children.Add(_tileInfo);
        right.Children.Add(_tileCount);
        right.Children.Add(new TextBlock { Text = "Tiled 3 × 3", Margin = new Thickness(0, 8, 0, 2) });
        right.Children.Add(_tilePreview3);
        right.Children.Add(_tilePreviewMapInfo);
        right.Children.Add(_tilePreviewMap);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        right.Children.Add(actions);
        AddButton(actions, "Restore tile", RestoreTile);
        AddButton(actions, "Export PNG…", ExportTileImage);
        AddButton(actions, "Paint HD…", PaintTileHd);
        AddButton(actions, "Import HD…", () => ImportTileHd(false));
        AddButton(actions, "Import HD + Classic…", () => ImportTileHd(true));
        AddButton(actions, "Make HD from pixels", MakeTileHdFromPixels);
        AddButton(actions, "Remove HD", RemoveTileHd);
        AddButton(actions, "Export HD PNG…", () => ExportTileHd());
        AddButton(actions, "Transition tiles…", OpenTransitionTiles);
        _tilePaletteGrid.Columns = 16;
        _tilePaletteGrid.Width = _tilePaletteGrid.Height = 272;
        _tilePaletteGrid.HorizontalAlignment = HorizontalAlignment.Left;
        right.Children.Add(_tilePaletteGrid);
        var centre = new DockPanel();
        DockPanel.SetDock(_tilePainter!.Strip, Dock.Top);
        centre.Children.Add(_tilePainter.Strip);
        DockPanel.SetDock(_tilePainter.ColourBar, Dock.Top);
        centre.Children.Add(_tilePainter.ColourBar);
        centre.Children.Add(_tilePainter.View);
        root.Children.Add(centre);
        _tileSet.SelectionChanged += (_, _) => { _tileStroke = null; BindTiles(); };
        _tileCustomOnly.Checked += (_, _) => BindTiles();
        _tileCustomOnly.Unchecked += (_, _) => BindTiles();
        _tileHdView.Checked += (_, _) => ShowTile();
        _tileHdView.Unchecked += (_, _) => ShowTile();
        _tileList.SelectionChanged += (_, _) =>
        {
            if (_tileBinding || _tileList.SelectedItem is not TileChoice choice) return;
            _tileSelected = choice.Tile;
            _tileStroke = null;
            ShowTile();
        };
        _tileLive = new LiveArtSender(this, () => _pack.Id, LiveTileCandidate, text => _status.Text = text);
        _tilePainter.AddToStrip(_tileLive.Button, _tileLive.Auto);
        root.PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Enter shows the art in the running test, as the live button's tip says.
            if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && LiveShortcut(_tilePainter)) e.Handled = true;
            else if (!PixelPainter.InTextInput(e.OriginalSource as DependencyObject) && _tilePainter.HandleKey(e)) e.Handled = true;
        };
        return root;
    }

    // --- Interface skin ---------------------------------------------------

    // The target list holds the tribes' sidebars, then icons, cursors and menu pictures.
    private int UiTribe => Math.Min(Math.Max(0, _uiTarget.SelectedIndex), CustomAssetPack.InterfaceFrame.Tribes - 1);
    private bool UiIcons => _uiTarget.SelectedIndex == CustomAssetPack.InterfaceFrame.Tribes;
    private bool UiCursors => _uiTarget.SelectedIndex == CustomAssetPack.InterfaceFrame.Tribes + 1;
    private bool UiMenus => _uiTarget.SelectedIndex == CustomAssetPack.InterfaceFrame.Tribes + 2;
    // Icons are sprites of the unit sheet, with key colour 0 and team colours like unit art.
    private bool UiSprites => UiIcons;

    /// <summary>A file of the game folder (next to PWAR.EXE), or null when the folder is unknown.</summary>
    private string? GameFile(string name) =>
        Path.GetDirectoryName(_studioExePath) is { Length: > 0 } folder ? Path.Combine(folder, name) : null;

    private TrsSheet? HudBank() => ReadBank("_PWAR05.TRS", ref _hudBank, ref _hudBankRead);
    private TrsSheet? MenuBank() => ReadBank("_PWAR02.TRS", ref _menuBank, ref _menuBankRead);

    // Read once; a missing or unreadable file reads as no bank and is not tried again.
    private TrsSheet? ReadBank(string name, ref TrsSheet? bank, ref bool read)
    {
        if (read) return bank;
        read = true;
        try { bank = GameFile(name) is { } path && File.Exists(path) ? new TrsSheet(File.ReadAllBytes(path)) : null; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { bank = null; }
        return bank;
    }

    private void ConfigureInterfacePainter()
    {
        if (_uiPainter is not null) return;
        _uiPainter = new PixelPainter(_palette, "InterfaceTool", _uiView)
        {
            Source = CurrentInterfacePixels,
            Commit = pixels => CommitInterface(pixels, null, false, null),
            Undo = () => Undo(),
            Redo = () => ApplyHistory(false),
            StrokeChanged = stroke => _uiStroke = stroke,
            Report = text => _status.Text = text,
        };
        _uiPainter.BuildPalette();
        foreach (UIElement swatch in _uiPainter.PaletteGrid.Children.Cast<UIElement>().ToArray())
        {
            _uiPainter.PaletteGrid.Children.Remove(swatch);
            _uiPaletteGrid.Children.Add(swatch);
        }
        _uiPainter.Overlay.Children.Add(_uiHotspotMark);
        _uiPainter.Rendered = _ => ShowHotspotMark();
        _uiHotspot = _uiPainter.AddCustomTool("Cursor hotspot", "Click the pixel the cursor points with", SetCursorHotspot);
    }

    /// <summary>Sidebar frames, icons, cursors and menu pictures: the pixel editor and its commands.</summary>
    private UIElement BuildInterfaceTab()
    {
        var root = new DockPanel { Margin = new Thickness(14) };
        var left = new DockPanel { Width = 190, Margin = new Thickness(0, 0, 10, 0) };
        var head = new StackPanel();
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(_uiTarget);
        head.Children.Add(_uiCustomOnly);
        head.Children.Add(_uiHdView);
        left.Children.Add(head);
        _uiList.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel Orientation=\"Horizontal\"><Image Source=\"{Binding Thumbnail}\" MaxWidth=\"80\" MaxHeight=\"80\" RenderOptions.BitmapScalingMode=\"NearestNeighbor\"/><TextBlock Text=\"{Binding Label}\" Margin=\"6,0,0,0\" VerticalAlignment=\"Center\"/></StackPanel></DataTemplate>");
        left.Children.Add(_uiList);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        ConfigureInterfacePainter();
        var right = new StackPanel { Width = 300, Margin = new Thickness(10, 0, 0, 0) };
        var scroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Right);
        root.Children.Add(scroll);
        right.Children.Add(_uiInfo);
        right.Children.Add(_uiCount);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        right.Children.Add(actions);
        AddButton(actions, "Import image…", () => ImportInterfaceImage(false));
        AddButton(actions, "Import HD image…", () => ImportInterfaceImage(true));
        AddButton(actions, "Add HD artwork…", AddInterfaceHd);
        AddButton(actions, "Export PNG…", ExportInterfaceImage);
        AddButton(actions, "Export HD PNG…", () => ExportInterfaceHd());
        AddButton(actions, "Paint HD…", PaintInterfaceHd);
        AddButton(actions, "Make HD from pixels", MakeInterfaceHdFromPixels);
        AddButton(actions, "Remove HD", RemoveInterfaceHd);
        AddButton(actions, "Restore original", RestoreInterface);
        var skin = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        right.Children.Add(new Expander { Header = "Game skin (cursors and menus)", Content = skin });
        AddButton(skin, "Install game skin", InstallGameSkin);
        AddButton(skin, "Remove game skin", RemoveGameSkin);
        _uiPaletteGrid.Columns = 16;
        _uiPaletteGrid.Width = _uiPaletteGrid.Height = 272;
        _uiPaletteGrid.HorizontalAlignment = HorizontalAlignment.Left;
        right.Children.Add(_uiPaletteGrid);
        right.Children.Add(BuildSidebarPreview());
        var centre = new DockPanel();
        DockPanel.SetDock(_uiPainter!.Strip, Dock.Top);
        centre.Children.Add(_uiPainter.Strip);
        DockPanel.SetDock(_uiPainter.ColourBar, Dock.Top);
        centre.Children.Add(_uiPainter.ColourBar);
        centre.Children.Add(_uiPainter.View);
        root.Children.Add(centre);
        _uiTarget.SelectionChanged += (_, _) => { _uiStroke = null; _uiSelected = -1; BindInterface(); };
        _uiCustomOnly.Checked += (_, _) => BindInterface();
        _uiCustomOnly.Unchecked += (_, _) => BindInterface();
        _uiHdView.Checked += (_, _) => ShowInterface();
        _uiHdView.Unchecked += (_, _) => ShowInterface();
        _uiList.SelectionChanged += (_, _) =>
        {
            if (_uiBinding || _uiList.SelectedItem is not InterfaceChoice choice) return;
            _uiSelected = choice.Key;
            _uiStroke = null;
            ShowInterface();
        };
        _uiLive = new LiveArtSender(this, () => _pack.Id, LiveInterfaceCandidate, text => _status.Text = text);
        _uiPainter.AddToStrip(_uiLive.Button, _uiLive.Auto);
        root.PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Enter shows the art in the running test, as the live button's tip says.
            if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && LiveShortcut(_uiPainter)) e.Handled = true;
            else if (!PixelPainter.InTextInput(e.OriginalSource as DependencyObject) && _uiPainter.HandleKey(e)) e.Handled = true;
        };
        return root;
    }

    // --- Imports ------------------------------------------------------------

    /// <summary>
    /// Reads and converts off the UI thread, then applies on it. Only one import runs at a time;
    /// Cancel image import, closing the window or changing the asset (or, with reloadTemplates, the
    /// pose) cancels it, and nothing is applied. Errors go to the status line.
    /// </summary>
    private async Task<bool> RunImageImportAsync<T>(Func<IndexedSpriteConverter, CancellationToken, T> prepare, Action<T> apply, bool reloadTemplates)
    {
        if (_imageImportCancellation is not null || _assetStorageBusy) return false;
        var cancellation = _imageImportCancellation = new CancellationTokenSource();
        _imageImportGuardsPose = reloadTemplates;
        _imageImportCancel.Visibility = Visibility.Visible;
        _status.Text = "Importing images…";
        try
        {
            // The auto-HD setting is read here, on the UI thread, as SpellAnimationWindow does.
            var converter = new IndexedSpriteConverter(_palette) { AutoHd = ArtworkScaling.AutoHd };
            var result = await Task.Run(() => prepare(converter, cancellation.Token), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (_imageWindowClosed) return false;
            FlushAssetHistory();
            apply(result);
            FlushAssetHistory();
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (!_imageWindowClosed) _status.Text = "Image import cancelled; nothing was changed.";
            return false;
        }
        catch (Exception exception) when (AssetStorageError(exception) || exception is NotSupportedException or FormatException)
        {
            if (!_imageWindowClosed) _status.Text = exception.Message;
            return false;
        }
        finally
        {
            _imageImportCancellation = null;
            _imageImportGuardsPose = false;
            _imageImportCancel.Visibility = Visibility.Collapsed;
            cancellation.Dispose();
        }
    }

    /// <summary>Cuts a sheet into cells of the given size, in reading order, one per slot.</summary>
    private static CustomAssetPack.Frame[] PrepareSheetFrames(BitmapSource sheet, int width, int height, int[] slots,
        IndexedSpriteConverter converter, CancellationToken token, bool hd)
    {
        if (width < 1 || height < 1 || width > sheet.PixelWidth || height > sheet.PixelHeight)
            throw new InvalidDataException("The cell size must fit inside the sheet.");
        int columns = sheet.PixelWidth / width;
        int count = Math.Min(slots.Length, columns * (sheet.PixelHeight / height));
        return Enumerable.Range(0, count).Select(i =>
        {
            token.ThrowIfCancellationRequested();
            var cell = new CroppedBitmap(sheet, new Int32Rect(i % columns * width, i / columns * height, width, height));
            cell.Freeze();
            return hd ? converter.ConvertHd(cell, slots[i], token) : converter.Convert(cell, slots[i], false, 512, token);
        }).ToArray();
    }

    /// <summary>A note for the status line when the imported frames got automatic HD artwork.</summary>
    private static string AutoHdNote(IEnumerable<CustomAssetPack.Frame> frames)
    {
        int made = frames.Count(f => f.Hd is not null);
        return made == 0 ? "" : $" Made HD artwork (4x) for {made} frames automatically.";
    }

    /// <summary>Puts frames in as the loop of one pose, replacing its frames and clip.</summary>
    private void SetGeneratedPoseClip(CustomAssetPack.Definition asset, int slot, CustomAssetPack.Frame[] frames, string name)
    {
        if (frames.Length == 0) throw new InvalidDataException("The import holds no frames.");
        foreach (var frame in frames) frame.Slot = slot;
        // The form's edits are applied first, since RefreshFrames rebinds the form from the asset.
        ValidateArtworkProperties(frames);
        if (frames.Length == 1)
        {
            ValidatePreparedArtwork(frames, false);
            asset.Clips.RemoveAll(c => c.Slot == slot);
            asset.Frames.RemoveAll(f => f.Slot == slot);
            asset.Frames.Add(frames[0]);
        }
        else
        {
            ValidatePreparedArtwork(frames, true);
            asset.Frames.RemoveAll(f => f.Slot == slot);
            asset.Clips.RemoveAll(c => c.Slot == slot);
            asset.Clips.Add(new CustomAssetPack.Clip { Slot = slot, Frames = frames.ToList() });
            // Animation loops need pack version 5.
            _pack.Version = Math.Max(_pack.Version, 5);
        }
        // HD art needs pack version 8, and death art 3.
        if (frames.Any(f => f.Hd is not null)) _pack.Version = Math.Max(_pack.Version, 8);
        if (slot >= 128) _pack.Version = Math.Max(_pack.Version, 3);
        Changed();
        if (ReferenceEquals(asset, Selected)) RefreshFrames(slot);
        _status.Text = $"{name}: {frames.Length} frame(s) imported.";
    }

    private async Task ImportLoopFilesAsync(string[] paths, int ticks)
    {
        await Task.Yield();
        try { FlushAssetHistory(); ImportLoopFiles(paths, ticks); FlushAssetHistory(); }
        catch (Exception exception) when (AssetStorageError(exception)) { _status.Text = exception.Message; }
    }

    private async Task ImportIconFileAsync(string path)
    {
        await Task.Yield();
        try { FlushAssetHistory(); ImportIconFile(path); FlushAssetHistory(); }
        catch (Exception exception) when (AssetStorageError(exception)) { _status.Text = exception.Message; }
    }

    /// <summary>
    /// Converts an audio file off the UI thread and attaches it to the slot. Nothing in the repo
    /// describes the game's LeeMcp container, so Core's converter (AssetAudioImporter) is used.
    /// </summary>
    private async Task<bool> ImportSoundFileAsync(string path, int resource)
    {
        if (_audioImportCancellation is not null) return false;
        var cancellation = _audioImportCancellation = new CancellationTokenSource();
        UpdateSoundScopeControls();
        _soundPlaybackStatus.Text = $"Converting {Path.GetFileName(path)}…";
        try
        {
            var sound = await AssetAudioImporter.ImportAsync(path, resource, cancellation.Token);
            if (_audioWindowClosed) return false;
            sound.Name = Path.GetFileNameWithoutExtension(path);
            FlushAssetHistory();
            AttachSound(sound);
            FlushAssetHistory();
            _soundPlaybackStatus.Text = $"Attached {Path.GetFileName(path)} to slot {resource:000}.";
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (!_audioWindowClosed) _soundPlaybackStatus.Text = "Sound import cancelled. Nothing was changed.";
            return false;
        }
        catch (Exception exception) when (AssetStorageError(exception) || exception is FormatException)
        {
            if (!_audioWindowClosed) _soundPlaybackStatus.Text = "Sound import failed: " + exception.Message;
            return false;
        }
        finally
        {
            _audioImportCancellation = null;
            if (!_audioWindowClosed) UpdateSoundScopeControls();
        }
    }

    private static readonly Regex SlotNumber = new(@"(?<!\d)(\d{1,3})(?!\d)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Imports audio files whose names hold a slot number 0-107 (the first number in the name) as
    /// map-wide sounds of those slots. Files without one are skipped; failed files are listed.
    /// </summary>
    private async Task ImportSoundsBySlotAsync(string[]? paths)
    {
        if (paths is null)
        {
            var dialog = new OpenFileDialog { Filter = "Audio files|*.wav;*.mp3;*.ogg;*.oga;*.opus;*.flac;*.m4a;*.aac;*.aif;*.aiff;*.aifc;*.wma;*.webm;*.mp4;*.amr|All files|*.*", Multiselect = true };
            if (dialog.ShowDialog(this) != true) return;
            paths = dialog.FileNames;
        }
        int imported = 0, skipped = 0;
        var failed = new List<string>();
        foreach (var path in paths)
        {
            var match = SlotNumber.Match(Path.GetFileNameWithoutExtension(path));
            int resource = match.Success ? int.Parse(match.Value, CultureInfo.InvariantCulture) : -1;
            if (resource is < 0 or > 107)
            {
                skipped++;
                continue;
            }
            if (await ImportSoundFileAsync(path, resource)) imported++;
            else failed.Add(Path.GetFileName(path));
        }
        LastSlotImportFailed = failed.ToArray();
        BindSounds();
        _status.Text = failed.Count == 0
            ? string.Format(CultureInfo.InvariantCulture, SlotImportDone, imported, skipped)
            : string.Format(CultureInfo.InvariantCulture, SlotImportDoneFailed, imported, skipped, failed.Count, string.Join(", ", failed));
    }

    // --- History ------------------------------------------------------------

    private List<AssetPackDraft> GetAssetUndo() => _assetUndo;

    /// <summary>Undo (true) or redo (false) one history step.</summary>
    private void ApplyHistory(bool undo) => UndoAssetDraft(!undo);

    private void Undo() => ApplyHistory(true);

    /// <summary>
    /// A committed replacement of the whole draft: the state before it goes onto the undo list,
    /// the new state becomes current and redo is cleared.
    /// </summary>
    private void HandleAssetCommit(AssetPackCommit commit)
    {
        if (commit.Operation == AssetHistoryOperation.Replace && _assetHistoryCurrent is { } before && !ReferenceEquals(before, commit.State))
            commit.Undo.Add(before);
        _assetHistoryCurrent = commit.State;
        _assetRedo.Clear();
        TrimAssetHistory();
    }

    /// <summary>
    /// Whether a storage result still belongs to the document it was started for. It is asked from
    /// inside AssetStorageAsync, whose own busy flag is set then, so that flag is not part of it.
    /// </summary>
    private bool AssetStorageMatches(long revision, string path) =>
        !_assetClosed && revision == _guideContentChange;

    // --- Workflow -----------------------------------------------------------

    private void LockWorkflow()
    {
        _assetStorageBusy = true;
        IsEnabled = false;
    }

    private void UnlockWorkflow()
    {
        _assetStorageBusy = false;
        IsEnabled = true;
    }

    private void SelectAsset(CustomAssetPack.Definition asset)
    {
        _assets.SelectedItem = _pack.Assets.FirstOrDefault(a => a.Id == asset.Id) ?? _assets.SelectedItem;
        _assets.ScrollIntoView(_assets.SelectedItem);
    }

    /// <summary>The message with where unsaved work can be found again.</summary>
    private static string RecoveryInstructions(string message) =>
        $"{message} Your edits are still open here, and a recovery draft is kept in {AssetRecoveryDirectory}; choose Pack → Recover local draft… to reopen it.";
}

public sealed partial class AssetPackStudio
{
    /// <summary>History payloads counted by reference: each array's bytes count once in total.</summary>
    private struct PayloadAggregate
    {
        internal Dictionary<byte[], int> counts;
        internal long total;
    }

    // The state DropOwn reads: whether the price view leaves out the asset's own level, and which (1-based).
    private struct StudioInteraction
    {
        internal bool dropOwnLevel;
        internal int level;
    }

    // The asset a tier grid is bound to (SetTierGrid).
    private struct InheritApplicationState
    {
        internal CustomAssetPack.Definition? asset;
    }

    // --- Live frames, tier costs, preview drawing ---------------------------

    /// <summary>Builds the pack a running playtest shows from a painter's frames for one asset's slot.</summary>
    private Func<IReadOnlyList<CustomAssetPack.Frame>, CustomAssetPack?> LiveFramesLink(Guid asset, int slot) =>
        frames => frames.Count == 0 ? null : LiveCandidate(c =>
        {
            if (c.Assets.FirstOrDefault(a => a.Id == asset) is { } target) StoreFramesInto(c, target, slot, frames);
        });

    /// <summary>A snapshot of the pack carrying the name, author and description as typed (the boxes
    /// reach the pack itself only at save or Keep draft).</summary>
    private CustomAssetPack TypedSnapshot()
    {
        var pack = AssetPackDraft.Snapshot(_pack);
        pack.Name = _packName.Text.Trim(); pack.Author = _author.Text.Trim(); pack.Description = _description.Text.Trim();
        return pack;
    }

    /// <summary>How many training levels a unit has a price for (CustomAssetPack.TrainingLevels; at most the three boxes).</summary>
    private int TierLevels(int unit) => Math.Min(_tierCosts.Length, CustomAssetPack.TrainingLevels(unit));

    // Unit costs go with the unit templates whose food can be set; a trainer's with the unit it trains (template - 26).
    private int UnitTierLevels(CustomAssetPack.Definition? a) => a is not null && _cost.IsEnabled && a.Template < 26 ? TierLevels(a.Template) : 0;
    private int TrainerTierLevels(CustomAssetPack.Definition? a) => a is not null && _producedCost.IsEnabled ? TierLevels(a.Template - 26) : 0;

    private void BindTierCosts(CustomAssetPack.Definition? a)
    {
        var state = new InheritApplicationState { asset = a };
        SetTierGrid(_tierPanel, _tierCosts, _tierHints, UnitTierLevels(a), a?.TierCosts, a?.Template ?? 0, a?.Cost, ref state);
        SetTierGrid(_producedTierPanel, _producedTierCosts, _producedTierHints, TrainerTierLevels(a), a?.ProducedTierCosts,
            (a?.Template ?? 26) - 26, a?.ProducedUnitCost, ref state);
        RefreshTierNote();
    }

    /// <summary>The level costs typed for the template; throws with TierProblem for a bad box.</summary>
    private (int?[]?, int?[]?) ReadTierCosts(int template)
    {
        var a = _editing;
        return (ProductionLevels(_tierCosts, UnitTierLevels(a)), ProductionLevels(_producedTierCosts, TrainerTierLevels(a)));
    }

    /// <summary>Shows the problem of a level box as it is typed, and refreshes the inherited prices beside the boxes.</summary>
    private void RefreshTierNote()
    {
        bool bad = _tierCosts.Concat(_producedTierCosts).Any(b => b.IsVisible && b.Text.Trim() is { Length: > 0 } text
            && !(int.TryParse(text, out var n) && n is >= 1 and <= 65535));
        _tierNote.Text = bad ? TierProblem : "";
        UpdateEffective();
    }

    /// <summary>With the price chain on, an empty level shows the price it inherits from the live boxes.</summary>
    private void UpdateEffective()
    {
        if (!Fix166Assets.PriceChain || Selected is not { } a) return;
        foreach (var (hints, trainer) in new[] { (_tierHints, false), (_producedTierHints, true) })
            for (int i = 0; i < hints.Length; i++)
            {
                var (value, source) = InheritedLevelPrice(a, trainer, i + 1);
                hints[i].Text = value is { } n ? string.Format(CultureInfo.InvariantCulture, TierInherit, n) : TierInheritPlain;
                hints[i].ToolTip = source is null ? null : PriceSourceText(source);
            }
    }

    /// <summary>Draws a frame at its offsets (the mirrored ones when mirrored) for the artwork preview.</summary>
    private void Draw(DrawingContext d, CustomAssetPack.Frame f, double opacity, bool mirror, double ax, double ay, double zoom)
    {
        if (f.Width <= 0 || f.Height <= 0) return;
        int left = mirror ? f.FlippedX : f.X, top = mirror ? f.FlippedY : f.Y;
        var rect = new Rect(ax + left * zoom, ay + top * zoom, f.Width * zoom, f.Height * zoom);
        d.PushOpacity(opacity);
        if (mirror) d.PushTransform(new ScaleTransform(-1, 1, rect.X + rect.Width / 2, 0));
        d.DrawImage(Image(f), rect);
        if (mirror) d.Pop();
        d.Pop();
    }

    // --- Tool folder export -------------------------------------------------------

    // The demo copies show the magenta team shades in a player's colour: the first player's blue.
    private readonly JurassicWar.Core.Graphics.Rgba32 _playerPreviewTeam = new(0, 96, 255, 255);

    /// <summary>
    /// Writes one exported picture as a PNG in the folder. The origin (where the frame's anchor
    /// lies in the picture) is carried by offsets.json, which the export writes beside; WPF's PNG
    /// encoder writes no offset chunk.
    /// </summary>
    private static void ToolPng(string folder, string name, byte[] bgra, int width, int height, (int X, int Y) origin)
    {
        Directory.CreateDirectory(folder);
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(folder, name));
        encoder.Save(stream);
    }
    /// <summary>Whether the sprite has an opaque pixel at a point given in sheet (native) coordinates.</summary>
    private static bool NativeOpaque(byte[] px, TrsSheet.Sprite sp, int nx, int ny)
    {
        int x = nx - (sp.Ox - sp.Oxf), y = ny - (sp.Oy - sp.Oyf);
        return x >= 0 && y >= 0 && x < sp.Width && y < sp.Height && y * sp.Width + x < px.Length && px[y * sp.Width + x] != 0;
    }

    /// <summary>Writes the snapshot and, when the same pack is still open, makes the written file its source.
    /// Returns false when edits made during the save remain unsaved.</summary>
    private async Task<bool> SaveAssetDocumentAsync(string path, CustomAssetPack snapshot, bool replacesSource, string expectedSource,
        SourceStamp? expectedStamp, Dictionary<Guid, Guid> renewed, int renewedCount, long revision, CustomAssetPack current, CancellationToken token)
    {
        _status.Text = "Saving asset pack…";
        string hash = await Task.Run(() => snapshot.SaveStreamed(path, () =>
        {
            token.ThrowIfCancellationRequested();
            // The source is read back only when this save replaces it and its stamp has moved.
            if (replacesSource && !SourceStamp.Unchanged(path, expectedSource, expectedStamp))
                ValidateAssetSourceEdition(path, expectedSource, token);
        }), token);
        // Taken after writing, so the next save compares against this file as written.
        SourceStamp? savedStamp = await Task.Run(() => SourceStamp.Of(path));
        if (_assetClosed) return true;
        if (renewed is not null && ReferenceEquals(current, _pack))
        {
            Guid? keep = (_produces.SelectedItem as ProductChoice)?.Id;
            if (keep is { } old && renewed.TryGetValue(old, out Guid replacement)) keep = replacement;
            RenewIdentity(_pack, renewed, snapshot.Id);
            bool wasBinding = _binding;
            try { _binding = true; BindProductionChoices(keep); }
            finally { _binding = wasBinding; }
            InitializeAssetHistory();
        }
        if (ReferenceEquals(current, _pack))
        {
            _path = path;
            _assetSourceHash = hash;
            _assetSourceStamp = savedStamp is { } ? savedStamp with { Hash = hash } : null;
            _protectedSource = null;
        }
        // Clean only when the same pack is open and nothing was edited since the snapshot.
        bool newerEdits = ReferenceEquals(current, _pack) && _guideContentChange == revision;
        if (newerEdits)
        {
            _pack.Name = snapshot.Name; _pack.Author = snapshot.Author; _pack.Description = snapshot.Description;
            _dirty = false;
            RetireOwnAssetRecovery();
            UpdateAssetStudioTitle();
        }
        InvalidateSavedVerification();
        _savedEncodedHash = hash;
        _savedEncodedRevision = newerEdits ? _guideContentChange : -1;
        _status.Text = (newerEdits
                ? $"Saved {_pack.Assets.Count} assets and {_pack.Sounds.Count} sounds to {path}"
                : "Saved the captured pack. Newer edits remain unsaved.")
            + (renewedCount > 0 ? $" {renewedCount} asset identities were renewed." : "")
            + string.Concat(snapshot.GameWarnings(_studioExePath is null ? null : Path.GetDirectoryName(_studioExePath)).Select(w => "\n" + w));
        UpdateWorkflowSummaries();
        return newerEdits;
    }

    /// <summary>Dropped images fill free slots from the selected one; returns the frames that are new.</summary>
    private int AddArtworkFiles(string[] paths)
    {
        var before = Selected?.Frames.Select(f => f.Slot).ToHashSet() ?? new HashSet<int>();
        ImportFrameFiles(paths);
        return Selected?.Frames.Count(f => !before.Contains(f.Slot)) ?? 0;
    }

    /// <summary>A library row for a pack file, or null when it cannot be read as a pack.</summary>
    private static LibraryEntry? PeekPack(string path, Func<int, string> family, Rgba32[]? palette)
    {
        try
        {
            var pack = CustomAssetPack.Load(path);
            var entry = new LibraryEntry(path, pack.Id.ToString(), pack.Name, pack.Author,
                pack.Assets.Select(a => a.Name).ToArray(), pack.Assets.Select(a => family(a.Template)).Distinct().ToArray(),
                pack.Sounds.Count, new FileInfo(path).Length, pack.Version);
            // The thumbnail is the first asset's first frame; index 0 is see-through.
            var frame = pack.Assets.SelectMany(a => a.Frames.Concat(a.Clips.SelectMany(c => c.Frames)))
                .FirstOrDefault(f => f.Width > 0 && f.Height > 0 && f.Pixels.Length == f.Width * f.Height);
            if (palette is null || frame is null) return entry;
            var bgra = new byte[frame.Pixels.Length * 4];
            for (int i = 0; i < frame.Pixels.Length; i++)
                if (frame.Pixels[i] != 0)
                {
                    var c = palette[frame.Pixels[i]];
                    bgra[i * 4] = c.B; bgra[i * 4 + 1] = c.G; bgra[i * 4 + 2] = c.R; bgra[i * 4 + 3] = 255;
                }
            var bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, bgra, frame.Width * 4);
            bitmap.Freeze();
            return entry with { Thumbnail = bitmap };
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The guide's view of this studio: the creation it follows, a revision of the content its
    /// steps judge, and whether the saved pack is current and attached.</summary>
    internal CreationState GuideSnapshot(CreationDefinition guide)
    {
        // In the guide's polled refresh, a saved, clean pack not yet checked against its file starts
        // the background check; its answer arrives through GuideStateChanged and the next refresh.
        if (GuidePollingIdentity is not null && _path is not null && !_dirty && !_guideSaved) BeginSavedVerification();
        string stamp = $"{_guideContentChange}/{Selected?.Id}/{_dirty}/{_path}/{_guideSaved}/{_guideSavedHash}";
        if (stamp != _guideCacheStamp) { _guideSnapshots.Clear(); _guideCacheStamp = stamp; }
        if (!_guideSnapshots.TryGetValue(guide.Id, out var state))
        {
            bool packGuide = guide.Id is not ("units" or "buildings" or "wildlife");
            var selected = Selected is { } s && GuideFamily(guide, s) ? s : _pack.Assets.FirstOrDefault(a => GuideFamily(guide, a));
            var targets = _pack.Assets.Where(a => GuideFamily(guide, a)).Select(a => new CreationTarget(a.Id.ToString(), a.Name)).ToArray();
            // The revision covers what the steps review: the pack details, the followed asset and its sounds.
            string revision = CreationCatalog.Hash(new
            {
                _pack.Name, _pack.Author, _pack.Description,
                Asset = selected is null ? null : new
                {
                    selected.Id, selected.Name, selected.Template, selected.Independent, selected.Stats, selected.Produces,
                    selected.Passive, selected.Cost, selected.ProducedUnitCost, selected.CarriedFood, selected.DamageDealt, selected.DamageReceived,
                    Frames = selected.Frames.Select(f => new { f.Slot, f.Ticks, f.Width, f.Height, f.X, f.Y, f.FlippedX, f.FlippedY, Pixels = PayloadFingerprint(f.Pixels) }).ToArray(),
                    Clips = selected.Clips.Select(c => new { c.Slot, Frames = c.Frames.Select(f => new { f.Ticks, f.X, f.Y, Pixels = PayloadFingerprint(f.Pixels) }).ToArray() }).ToArray(),
                },
                Sounds = _pack.Sounds.Where(sound => packGuide || sound.Asset == selected?.Id)
                    .Select(sound => new { sound.Asset, sound.Resource, sound.Name, sound.Rate, sound.IntervalSeconds, sound.VolumePercent, Samples = PayloadFingerprint(sound.Samples) }).ToArray(),
            });
            var ready = new Dictionary<string, bool> { ["save"] = _path is not null && !_dirty && _guideSaved };
            string status = _path is null ? "Not saved yet." : _dirty ? "Unsaved changes." : _guideSaved ? "Saved." : "Saved file not verified.";
            state = new CreationState(selected?.Id.ToString() ?? "", revision, selected?.Name ?? "No creation selected",
                status, ready, null, targets, Selected?.Id.ToString() ?? "", _path is not null && !_dirty && !_guideSaved ? _guideSavedProblem ?? "" : "");
            _guideSnapshots[guide.Id] = state;
        }
        // Save stays unready while polling runs; attach needs a ready save and the owner's confirmation.
        var flags = new Dictionary<string, bool>(state.Ready);
        flags["save"] = state.Ready.GetValueOrDefault("save") && !GuidePollingPending;
        flags["attach"] = flags["save"] && (GuideAttached?.Invoke(_pack, _path, _guideSavedHash) ?? false);
        return state with
        {
            Ready = flags,
            Problem = GuidePollingPending || _verificationPending ? "Checking the saved asset pack…" : state.Problem,
        };
    }
}
