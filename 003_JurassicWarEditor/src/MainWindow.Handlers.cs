using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using Microsoft.Win32;

namespace JurassicWar.Editor;

// Handlers the code-built UI wires (WelvitraMainWindow.xaml.cs) whose bodies went with an older
// version; each reaches the job its name and neighbours give it.
public partial class MainWindow
{
    private bool _nightPreview;

    // Select is the tool with nothing else on: leaving placement and terrain editing resets their
    // brushes through the toggles' own handlers.
    private void InspectTool_Click(object sender, RoutedEventArgs e)
    {
        SetClipboardPastePending(false);
        // Escape comes here too, and a pending stamp says Escape cancels it.
        CancelWorkflowStampPlacement();
        // The start tool ends as its own code ends it: the dock layout takes its panel away and
        // the diagnostics overlay its markers.
        if (_startTool)
        {
            EndStartTool();
            UpdateMapDockLayout();
            RenderAdvancedDiagnosticsOverlay();
        }
        StartToolToggle.IsChecked = false;
        EditModeToggle.IsChecked = false;
        EditTilesToggle.IsChecked = false;
        HandToolToggle.IsChecked = false;
        RefreshWorkflowContext();
    }

    // The terrain counterpart of EditModeToggle_Changed: the two modes exclude each other.
    private void EditTilesToggle_Changed(object sender, RoutedEventArgs e)
    {
        _editTiles = EditTilesToggle.IsChecked == true;
        if (_editTiles && EditModeToggle.IsChecked == true) EditModeToggle.IsChecked = false;
        TileBrushToggle.IsEnabled = _editTiles;
        TileSelectionToolToggle.IsEnabled = _editTiles;
        EraserToggle.IsEnabled = AssetBrushToggle.IsEnabled = AssetSelectionToolToggle.IsEnabled = _editMode && !_editTiles;
        if (!_editTiles)
        {
            _tileBrushEnabled = false;
            TileBrushToggle.IsChecked = false;
            EndTileBrush();
            _tileSelectionToolEnabled = false;
            TileSelectionToolToggle.IsChecked = false;
        }
        UpdateToolContext();
        if (_currentMap != null) BuildAssetsPanel(_currentMap);
    }

    private void AssetBrushToggle_Changed(object sender, RoutedEventArgs e)
    {
        _assetBrushEnabled = AssetBrushToggle.IsChecked == true;
        // One object tool at a time.
        if (_assetBrushEnabled)
        {
            EraserToggle.IsChecked = false;
            AssetSelectionToolToggle.IsChecked = false;
        }
        else ResetAssetBrushDragState();
    }

    private void EraserToggle_Changed(object sender, RoutedEventArgs e)
    {
        _eraseToolEnabled = EraserToggle.IsChecked == true;
        if (_eraseToolEnabled)
        {
            AssetBrushToggle.IsChecked = false;
            AssetSelectionToolToggle.IsChecked = false;
        }
        else ResetEraserDragState();
    }

    private void AssetSelectionToolToggle_Changed(object sender, RoutedEventArgs e)
    {
        _assetSelectionToolEnabled = AssetSelectionToolToggle.IsChecked == true;
        AssetSelectionFilterSelect.IsEnabled = _editMode && !_editTiles && _assetSelectionToolEnabled;
        if (_assetSelectionToolEnabled)
        {
            AssetBrushToggle.IsChecked = false;
            EraserToggle.IsChecked = false;
        }
        else
        {
            ResetAssetSelectionDragState();
            ClearAssetSelection();
        }
    }

    private void AssetSelectionFilterSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => _assetSelectionFilter = (AssetSelectionFilter)Math.Max(0, AssetSelectionFilterSelect.SelectedIndex);

    // The filter a selection or copy was made with decides which kinds it takes.
    private bool MatchesAssetSelectionFilter(AssetKind kind, AssetSelectionFilter? filter = null) => (filter ?? _assetSelectionFilter) switch
    {
        AssetSelectionFilter.Units => kind == AssetKind.Unit,
        AssetSelectionFilter.Trees => kind == AssetKind.Tree,
        AssetSelectionFilter.Items => kind == AssetKind.Item,
        AssetSelectionFilter.Critters => kind == AssetKind.Critter,
        AssetSelectionFilter.Buildings => kind == AssetKind.Building,
        _ => true,
    };

    private void TileBrushToggle_Changed(object sender, RoutedEventArgs e)
    {
        _tileBrushEnabled = TileBrushToggle.IsChecked == true;
        if (_tileBrushEnabled) TileSelectionToolToggle.IsChecked = false;
        else EndTileBrush();
    }

    private void TileSelectionToolToggle_Changed(object sender, RoutedEventArgs e)
    {
        _tileSelectionToolEnabled = TileSelectionToolToggle.IsChecked == true;
        if (_tileSelectionToolEnabled) TileBrushToggle.IsChecked = false;
    }

    // Clicking the paint tool outside terrain mode enters terrain mode first.
    private void TerrainPaintMaterial_Click(object sender, RoutedEventArgs e)
    {
        if (TileBrushToggle.IsChecked == true && EditTilesToggle.IsChecked != true) EditTilesToggle.IsChecked = true;
    }

    private void CameraViewToggle_Changed(object sender, RoutedEventArgs e)
    {
        _cameraViewVisible = CameraViewToggle.IsChecked == true;
        UpdateCameraOverlay();
    }

    private void ShowPassability_Click(object sender, RoutedEventArgs e)
    {
        _showPassability = !_showPassability;
        ShowPassabilityMenu.IsChecked = _showPassability;
        RenderAdvancedDiagnosticsOverlay();
    }

    // A dark tint over the map previews how it reads at night; it never changes the map.
    private void TimePreview_Click(object sender, RoutedEventArgs e)
    {
        _nightPreview = !_nightPreview;
        TimePreviewTint.Fill = new SolidColorBrush(Color.FromArgb(110, 8, 16, 48));
        TimePreviewTint.IsHitTestVisible = false;
        TimePreviewTint.Visibility = _nightPreview ? Visibility.Visible : Visibility.Collapsed;
    }

    // Lists the walkable tiles that look like rock, so an author can check the player sees them as open.
    private void WalkableRockList_Click(object sender, RoutedEventArgs e)
    {
        if (_currentMap is null || _tiles is null || _pal is null) { StudioStatus.Text = "Open a map first."; return; }
        var rules = new TerrainPassability(TerrainRules(), _currentMap.TilesetId, _tiles, _pal);
        var cells = rules.OpenRockCells(_currentMap).ToList();
        MessageBox.Show(this, cells.Count == 0 ? "No walkable rock on this map."
            : string.Join("\n", cells.Take(200).Select(c => $"{c.X},{c.Y} · tile {c.Tile}")) + (cells.Count > 200 ? $"\n… and {cells.Count - 200} more" : ""),
            $"Walkable rock · {cells.Count} tiles");
    }

    private void CancelClipboardPaste_Click(object sender, RoutedEventArgs e)
    {
        SetClipboardPastePending(false);
        ClipboardStatus("Paste cancelled.");
    }

    private void MapSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_bindingMapDocument || MapSelect.SelectedIndex < 0) return;
        UpdateInfoAndMaybeRender();
    }

    private void PalSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_mainPalBytes is null || PalSelect.SelectedIndex < 0) return;
        ApplyPaletteBank();
        if (_bindingMapDocument || _currentMap is null) return;
        RenderMap();
    }

    private void ResizeMap_Click(object sender, RoutedEventArgs e)
    {
        if (_currentMap is null) { StudioStatus.Text = "Open a map first."; return; }
        var dialog = new MapResizeWindow(_currentMap.Width, _currentMap.Height) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The author sees what the resize would do to events, cameras and notes, and may cancel.
        _confirmResizeMetadataChanges ??= changes => MessageBox.Show(this, string.Join("\n", changes) + "\n\nResize anyway?",
            "Resize map", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        var problem = ResizeCurrentMap(new MapResizeRequest(dialog.NewWidth, dialog.NewHeight, dialog.Anchor));
        if (problem is not null && problem != ResizeCancelled) MessageBox.Show(this, problem, "Resize map", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ImportGameMap_Click(object sender, RoutedEventArgs e) => ImportRetailMap();

    // A saved game keeps its map as the nine sections of a map archive; the map is copied into a
    // new document and the saved game is left as it is.
    private async void OpenSavegameMap_Click(object sender, RoutedEventArgs e)
    {
        if (_studioBusy || !await ConfirmDocumentReplacementAsync()) return;
        var dialog = new OpenFileDialog { Title = "Import savegame map", Filter = "Saved games|*.*", InitialDirectory = _gameDataDirectory ?? "" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (!await EnsureGameAssets(false)) return;
            var archive = new TrcArchive(File.ReadAllBytes(dialog.FileName));
            var maps = MapIndexFinder.FindMaps(archive);
            if (maps.Count == 0) throw new InvalidDataException("This saved game holds no map.");
            var document = new CustomMapFile { Sections = archive.Entries.Skip(maps[0].StartIndex).Take(9).Select(archive.ReadEntryBytes).ToArray() };
            document.Info.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
            await LoadCustomDocumentAsync(document, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            MessageBox.Show(this, ex.Message, "Cannot import savegame map", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PlaytestDocument_Click(object sender, RoutedEventArgs e) => StartPlaytest();

    private void FileAssociations_Click(object sender, RoutedEventArgs e)
        => new FileOpeningSetupWindow(this, offeredAfterInstall: false).ShowDialog();

    // World setup is the rules of the map's world: tribes and their spells.
    private void WorldSetup_Click(object sender, RoutedEventArgs e) => OpenWorldRulesStudio(true);

    private void CampaignGuide_Click(object sender, RoutedEventArgs e)
    {
        if (_campaignGuide is { IsLoaded: true }) { ShowCampaignWorkspace(); _campaignGuide.Show(); _campaignGuide.Activate(); return; }
        _campaignGuide = new CampaignGuideWindow(ShowCampaignWorkspace()) { Owner = this };
        _campaignGuide.Show();
    }

    // Any studio document: File ▸ Open opens it in the editor (maps in the map workspace,
    // campaigns in the campaign workspace); a double-click first offers open or install.
    private void OpenContentFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open Jurassic War content",
            Filter = "World Studio documents|" + string.Join(";", DocumentShell.Types.Select(t => "*" + t.Extension)),
        };
        if (dialog.ShowDialog(this) == true) OpenStudioDocument(new StudioFileRequest(dialog.FileName, true));
    }

    // The document named on the command line (a double-click in Explorer) opens once the window is up.
    private void InitializeFileActivation()
    {
        StudioFileRequest? request;
        try { request = DocumentShell.ParseArguments(Environment.GetCommandLineArgs().Skip(1)); }
        catch (InvalidDataException ex) { Loaded += (_, _) => MessageBox.Show(this, ex.Message, "Open document"); return; }
        if (request is not null) Loaded += (_, _) => OpenStudioDocument(request);
    }

    private async void OpenStudioDocument(StudioFileRequest request)
    {
        try
        {
            var type = DocumentShell.TypeOf(request.Path);
            // --open-editor goes straight to the editor; otherwise the author chooses to install or edit.
            bool openEditor = request.OpenEditor;
            if (!openEditor)
            {
                var choice = new FileOpenChoiceWindow(this, request.Path, DocumentShell.Inspect(request.Path), _gameDataDirectory,
                    async (folder, token) =>
                    {
                        // Content goes only into the pinned retail game, as File ▸ Install's folder (EnsureGameAssets).
                        await Task.Run(() => VerifyCanonicalAssets(folder), token);
                        return await InstallActivatedDocumentAsync(request.Path, folder, token);
                    });
                choice.ShowDialog();
                openEditor = choice.OpenEditor;
            }
            if (openEditor)
                switch (type.Kind)
                {
                    case StudioDocumentKind.Map:
                        OpenWorkingMap(request.Path);
                        return;
                    case StudioDocumentKind.Campaign:
                        OpenRecent(request.Path);
                        return;
                }
            if (openEditor && type.Kind == StudioDocumentKind.CampaignRecovery) RestoreSupportRecovery(request.Path);
            // A pack or rules library opens in its studio, which needs the game's assets.
            if (!openEditor || type.Kind is not (StudioDocumentKind.AssetPack or StudioDocumentKind.Rules)
                || !await EnsureGameAssets(false) || _pal is null || _unitTrs is null) return;
            if (type.Kind == StudioDocumentKind.AssetPack)
            {
                var studio = GetCreationAssetStudio();
                studio.Show();
                studio.Activate();
                // The studio's own pack is saved or dropped before the named one replaces it.
                if (await studio.ConfirmAsync()) await studio.OpenPathAsync(request.Path);
                return;
            }
            // A rules library is edited on its own, with no map: saving writes back to the library.
            var (catalog, _) = await Task.Run(() => LoadWorldRulesCatalog(Path.Combine(_gameDataDirectory!, "PWAR.EXE"), null));
            var rules = new WorldRulesWindow(new CustomMapFile.Manifest(), catalog, [], WorldRulesAssetImage, ApplyWorldRules) { Owner = this };
            rules.ConfigureLibraryDocument(request.Path);
            rules.ShowDialog();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Open document", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // The press that starts whatever MapImage_MouseLeftButtonUp ends, tool by tool in the same order.
    private void MapImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_currentMap is null || _clipboardPastePending) return;
        // Pick terrain takes the tile at the release (PickTerrainFromMap); its press paints nothing.
        if (_pickingTerrain) { e.Handled = true; return; }
        if (StartMouseDown(e)) { e.Handled = true; return; }
        if (TryBeginCameraDrag(e)) { MapImage.CaptureMouse(); e.Handled = true; return; }
        if (_cameraViewVisible) return;
        var point = e.GetPosition(MapImage);
        if (_editTiles)
        {
            if (AutoTileMouseDown(e)) { e.Handled = true; return; }
            if (_tileBrushEnabled) { BeginTileBrush(e); e.Handled = true; return; }
            if (_tileSelectionToolEnabled)
            {
                // A selection becomes a drag only past the threshold (CameraOutliner.cs); Ctrl adds to it.
                _tileSelectPending = true;
                _tileSelectStartPx = point;
                _tileSelectCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                MapImage.CaptureMouse();
                e.Handled = true;
            }
            return;
        }
        if (!_editMode) return;
        if (_eraseToolEnabled) { BeginEraser(e); e.Handled = true; return; }
        if (_assetBrushEnabled) { BeginAssetBrush(e); e.Handled = true; return; }
        if (_assetSelectionToolEnabled)
        {
            _assetSelectPending = true;
            _assetSelectStartPx = point;
            MapImage.CaptureMouse();
            e.Handled = true;
        }
    }

    // A pending paste waits for a click on the map; the notice offers the way out.
    private void SetClipboardPastePending(bool pending)
    {
        // A paste that ends takes its ghost and its "click a destination" hint with it.
        if (_clipboardPastePending && !pending)
        {
            HidePasteGhost166();
            ToolContextHint.Text = "";
        }
        _clipboardPastePending = pending;
        ClipboardPlacementNotice.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        UpdateMapCursor();
    }

    // The object tools show while placing, the terrain tools while editing terrain.
    private void UpdateToolContext()
    {
        AssetToolContext.Visibility = _editMode && !_editTiles ? Visibility.Visible : Visibility.Collapsed;
        TileToolContext.Visibility = _editTiles ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ResetAssetSelectionDragState()
    {
        _assetSelectPending = false;
        _assetSelectDragActive = false;
        _assetSelectStartPx = null;
        AssetDragRect.Visibility = Visibility.Collapsed;
        if (MapImage.IsMouseCaptured) MapImage.ReleaseMouseCapture();
    }

    private void ResetTileSelectionDragState()
    {
        _tileSelectPending = false;
        _tileSelectDragActive = false;
        _tileSelectStartPx = null;
        TileDragRect.Visibility = Visibility.Collapsed;
        if (MapImage.IsMouseCaptured) MapImage.ReleaseMouseCapture();
    }

    private void ClearAssetSelection()
    {
        _assetSelectionActive = false;
        _selectedAssetTiles.Clear();
        foreach (var rect in _selectedAssetRects) AssetSelectionCanvas.Children.Remove(rect);
        _selectedAssetRects.Clear();
    }
}
