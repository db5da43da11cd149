using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private void FilterAssets()
    {
        if (AssetGallery is null || AssetTribeFilter is null || AssetScopeFilter is null || _catalog.Count == 0) return;
        var search = AssetSearch?.Text.Trim() ?? "";
        var tribe = AssetTribeFilter.SelectedIndex;
        var category = AssetCategoryFilter.SelectedIndex;
        // While searching, the category dropdown is ignored and the chip choice drives filtering;
        // -1 means no kind restriction. Otherwise the dropdown index is compared with
        // (int)AssetKind, so its items must follow the enum order.
        var effectiveCategory = search.Length > 0
            ? (_assetSearchCategory is { } p ? (int)p : -1)
            : category;
        // Do not show inactive tribe-specific choices while the catalogue does not contain them.
        AssetTribeFilter.IsEnabled = effectiveCategory is -1 or 0 or 2;
        AssetTribeFilter.Visibility = AssetTribeFilter.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        if (FindName("AssetTribeLabel") is FrameworkElement tribeLabel)
            tribeLabel.Visibility = AssetTribeFilter.Visibility;
        TerrainFamilyFilter.Visibility = category == 5 ? Visibility.Visible : Visibility.Collapsed;
        if (category == 5)
        {
            var families = new[] { "All terrain" }.Concat(_catalog
                .Where(a => a.Key.Kind == AssetKind.Tile)
                .Select(a => a.Category).Distinct()
                .OrderBy(s => s)).ToArray();
            // Reassigning ItemsSource drops the selection, so it only happens when the family list
            // changes. The previous family is kept if it still exists, otherwise it falls back to
            // "All terrain".
            if (TerrainFamilyFilter.ItemsSource is not string[] current
                || !current.SequenceEqual(families))
            {
                var selected = TerrainFamilyFilter.SelectedItem as string ?? "All terrain";
                TerrainFamilyFilter.ItemsSource = families;
                TerrainFamilyFilter.SelectedItem = families.Contains(selected)
                    ? selected : "All terrain";
            }
        }
        // Tribe index 0 means every tribe and index n matches tribe n - 1; assets without a tribe
        // and all tiles always pass.
        var q = _catalog.Where(a =>
            (tribe <= 0 || a.Key.Tribe < 0 || a.Key.Tribe == tribe - 1 || a.Key.Kind == AssetKind.Tile) &&
            (effectiveCategory < 0 || (int)a.Key.Kind == effectiveCategory) &&
            (effectiveCategory != 4 || a.Category == "Items") &&
            (search.Length == 0 || FuzzyContains(a.Identity + " " + a.Name + " " + a.Category + " " + a.Detail, search)));
        // The family applies only while its dropdown is shown (category Terrain); the Terrain
        // chip resets the category, so a hidden earlier family does not narrow its search.
        if (effectiveCategory == 5 && category == 5)
        {
            var family = TerrainFamilyFilter.SelectedItem as string;
            if (family is not null && family != "All terrain")
                q = q.Where(a => a.Category == family);
        }
        // false sorts before true, so reserved tiles come last. Favourites are skipped here
        // because that scope applies its own ordering below.
        if (category == 5 && AssetScopeFilter.SelectedIndex != 2)
        {
            // Reserved tiles are a family, not reusable public textures; organise them
            // after named materials while preserving the internal atlas order.
            q = q.OrderBy(a => a.Category == "Reserved / blank")
                .ThenBy(a => a.Category)
                .ThenBy(a => a.Key.Id);
        }
        var scope = AssetScopeFilter.SelectedIndex;
        if (scope == 1) q = q.Where(a => a.Identity.Contains(":Custom:", StringComparison.Ordinal) || (a.Key.Kind != AssetKind.Tile && a.Category == "Custom assets"));
        else if (scope == 2)
        {
            // OrderBy is stable, so favourites are grouped by kind but keep their earlier order
            // within each kind.
            q = q.Where(a => _favoriteAssets.Contains(a.Identity))
                .OrderBy(a => (int)a.Key.Kind);
        }
        else if (scope == 3) q = q.Where(a => _recentAssets.Contains(a.Identity));
        // Materialised once, because the results are enumerated again for every chip count and for
        // the gallery.
        var results = q.ToArray();
        _librarySearchChips.Children.Clear();
        _librarySearchChips.Visibility = search.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (search.Length > 0)
        {
            void AddChip(string label, AssetKind? kind, int count)
            {
                // A null kind matches a null search category, so "All" is highlighted when no chip
                // is chosen.
                var active = kind == _assetSearchCategory;
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 5, 5), Padding = new Thickness(9, 5, 9, 5),
                    Background = active
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 58, 108))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 247, 255)),
                    BorderBrush = System.Windows.Media.Brushes.LightSteelBlue,
                    Content = $"{label} · {count}", Tag = kind,
                    ToolTip = kind is null ? "Show every normal asset type matching this search."
                        : $"Only show matching {label.ToLowerInvariant()}.",
                };
                // Scope and category are reset so that only the chip's kind narrows the search.
                // The category goes first: its change restores that category's saved scope.
                button.Click += (_, _) =>
                {
                    // Leave AssetSearch.TextChanged hooked. Detaching and restoring it caused a
                    // destructive feedback loop whenever a chip was clicked.
                    AssetCategoryFilter.SelectedIndex = 0;
                    AssetScopeFilter.SelectedIndex = 0;
                    _assetSearchCategory = kind;
                    FilterAssets();
                };
                _librarySearchChips.Children.Add(button);
            }
            // The counts come from results, which are already narrowed by the active chip's kind.
            AddChip("All", null, results.Length);
            foreach (var kind in Enum.GetValues<AssetKind>())
            {
                var label = kind switch
                {
                    AssetKind.Critter => "Wildlife",
                    AssetKind.Tree => "Scenery",
                    AssetKind.Tile => "Terrain",
                    _ => kind + "s",
                };
                AddChip(label, kind, results.Count(a => a.Key.Kind == kind));
            }
        }
        var terrainSelectable = search.Length > 0
            ? effectiveCategory == (int)AssetKind.Tile
            : category == 5;
        // Tiles are hidden unless terrain is the chosen category or no kind restriction applies.
        var rendered = (effectiveCategory < 0 ? results : results.Where(a =>
            terrainSelectable || a.Key.Kind != AssetKind.Tile)).ToArray();
        // The flag makes the selection handler ignore this rebind, so the preview is not
        // overwritten. The previewed (else the active placement) asset is reselected only if it
        // is still listed, so Place acts on the asset the preview shows.
        _bindingAssetSelection = true;
        AssetGallery.ItemsSource = rendered;
        AssetGallery.SelectedItem = rendered.FirstOrDefault(p =>
            (_previewLibraryAsset ?? _activePlacementAsset) is { } k && p.Key == k);
        _bindingAssetSelection = false;
        AssetResultCount.Text = $"{rendered.Length} assets";
        AssetEmptyText.Visibility = rendered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAssetPreview();
    }

    private void AssetGallery_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_bindingAssetSelection) return;
        // A single click shows details only. Mode switching and placement remain deliberate.
        if (AssetGallery.SelectedItem is not CatalogAsset asset) return;
        _previewLibraryAsset = asset.Key;
        UpdateAssetPreview();
        StudioStatus.Text = $"Preview · {asset.Name}. Choose Place or double-click to place it.";
    }

    private void SelectCatalogAsset(CatalogAsset asset)
    {
        if (_currentMap is null) return;
        // If the inspector draft cannot be committed, the selection is abandoned with no other
        // change.
        if (!CommitInspectorDraft()) return;
        // Selecting a new asset cancels any pending stamp placement or paste.
        CancelWorkflowStampPlacement();
        SetClipboardPastePending(false);
        _pickingTerrain = false;  // selecting an asset leaves pick mode
        CameraViewToggle.IsChecked = false;
        HandToolToggle.IsChecked = false;
        var key = asset.Key;
        _previewLibraryAsset = key;
        _materialVariants166 = null;

        // Terrain is painted tile-by-tile; other assets are whole-instance placements.
        if (key.Kind == AssetKind.Tile)
        {
            EditTilesToggle.IsChecked = true;
            TileBrushToggle.IsChecked = false;
        }
        else
        {
            EditModeToggle.IsChecked = true;
            EraserToggle.IsChecked = false;
            AssetSelectionToolToggle.IsChecked = false;
        }
        _activePlacementAsset = key;
        // The asset moves to the front of the recent list. One insert per call means removing
        // index 30 is enough to keep at most 30 entries.
        _recentAssets.Remove(asset.Identity);
        _recentAssets.Insert(0, asset.Identity);
        if (_recentAssets.Count > 30) _recentAssets.RemoveAt(30);
        SaveAssetPreferences();
        UpdateAssetPreview();
        UpdateToolContext();
        StudioStatus.Text = $"{asset.Name} ready · click the map to place";
    }

    private void PlaceSelectedLibraryAsset_Click(object sender, RoutedEventArgs e)
    {
        // With MapFix166.ShapeArea, turning Edit off from its own button switches to Inspect.
        if (MapFix166.ShapeArea && sender == EditModeToggle
            && EditModeToggle.IsChecked != true) { InspectTool_Click(sender, e); return; }
        // A previewed asset takes precedence over the asset already armed for placement.
        var key = _previewLibraryAsset ?? _activePlacementAsset;
        if ((AssetGallery.SelectedItem as CatalogAsset
            ?? _catalog.FirstOrDefault(a => key is { } k && a.Key == k)) is { } selected)
        {
            SelectCatalogAsset(selected);
            return;
        }
        StudioStatus.Text = "Choose an asset in the library, then Place.";
    }

    private void UpdateAssetPreview()
    {
        if (ActiveAssetName is null) return;
        var active = _catalog.FirstOrDefault(a => (_previewLibraryAsset ?? _activePlacementAsset) is { } k && a.Key == k);
        // Object names inside the original and any real user pack are readable authored data;
        // only placeholder labels and object families are localizable UI chrome.
        Localization.EditorLocalization.SetPreserveText(ActiveAssetName, active?.IsAuthoredName == true);
        ActiveAssetName.Text = active?.Name ?? "Choose an asset";
        ActiveAssetImage.Source = active?.Image;
        ActiveAssetDetail.Text = active is null ? "Select a category and tribe, then a thumbnail."
            : $"{active.Detail} · {AssetUseCount(active.Key)} on map";
        FavoriteAssetButton.IsEnabled = active is not null;
        FavoriteAssetButton.Content = active is not null && _favoriteAssets.Contains(active.Identity)
            ? "★ Favorite" : "☆ Favorite";
        // Find is offered only for the entity kinds the jump index holds (units, wildlife and
        // buildings) that have at least one copy on the map.
        FindAssetButton.IsEnabled = active is not null && active.Key.Kind is
            AssetKind.Unit or AssetKind.Critter or AssetKind.Building && AssetUseCount(active.Key) > 0;
    }

    private void FavoriteAsset_Click(object sender, RoutedEventArgs e)
    {
        var asset = _catalog.FirstOrDefault(a =>
            (_previewLibraryAsset ?? _activePlacementAsset) is { } k && a.Key == k);
        if (asset is null) return;
        // Add returns false when the asset is already a favourite, so a second click removes it.
        if (!_favoriteAssets.Add(asset.Identity)) _favoriteAssets.Remove(asset.Identity);
        SaveAssetPreferences();
        // Refiltering also refreshes the favourites scope and, through the preview, the button
        // label.
        FilterAssets();
    }

    private void FindAsset_Click(object sender, RoutedEventArgs e)
    {
        if ((_previewLibraryAsset ?? _activePlacementAsset) is not { } key
            || !CommitInspectorDraft()) return;
        // Finding a placement is not selecting the asset to paint. Move directly into
        // click-to-inspect so Delete cannot act on the active asset brush, and select the
        // found instance.
        InspectTool_Click(sender, e);
        // The selection is cleared before the jump, so the only target left is the instance it
        // lands on, or none.
        ClearWorkflowSelection();
        JumpToNextAsset(key);
        var found = CurrentSingleWorkflowTarget();
        SetWorkflowTargets(found is null ? Array.Empty<WorkflowTarget>() : new[] { found });
    }

    private void AssetGallery_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // Right-clicks outside any thumbnail are swallowed and show no menu.
        var item = ItemsControl.ContainerFromElement(AssetGallery, source) as ListBoxItem;
        if (item?.DataContext is not CatalogAsset asset)
        {
            e.Handled = true;
            return;
        }
        // Selecting the item updates the preview key, which the favourite and find handlers read.
        item.IsSelected = true;
        var menu = new ContextMenu();
        var favorite = _favoriteAssets.Contains(asset.Identity);
        var select = new MenuItem { Header = "Place on map", ToolTip =
            "Use this asset for placement. Single-clicking the library only previews it." };
        select.Click += (_, _) => SelectCatalogAsset(asset);
        menu.Items.Add(select);
        var pin = new MenuItem
        {
            Header = favorite ? "Remove favorite" : "Add favorite",
            ToolTip = favorite
                ? "Remove this asset from the Favorites filter."
                : "Keep this asset in the Favorites filter for quick access.",
        };
        pin.Click += FavoriteAsset_Click;
        menu.Items.Add(pin);
        if (asset.Key.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building)
        {
            var find = new MenuItem
            {
                Header = "Find next on map",
                IsEnabled = AssetUseCount(asset.Key) > 0,
                ToolTip = "Center the map on the next placed copy of this asset.",
            };
            find.Click += FindAsset_Click;
            menu.Items.Add(find);
        }
        item.ContextMenu = menu;
        StudioMenuGuard.Open(menu, item, false);
        e.Handled = true;
    }

    private void SuppressAssetReplacementControls(Window window)
    {
        // Once a zip is open, only the unit creator window still has its replacement controls
        // removed.
        if (_openedZipPath is not null && window is not UnitCreatorWindow) return;
        // Controls are removed after Loaded, when the window's visual tree exists.
        window.Loaded += (_, _) => RemoveAssetReplacementControls(window);
        // Dynamic menus opened inside the window are guarded by this handler as well.
        window.AddHandler(ContextMenuService.ContextMenuOpeningEvent,
            new ContextMenuEventHandler((_, e) => { if (e.OriginalSource is DependencyObject source) RemoveAssetReplacementControls(source); }));
    }

    // Recents and favourites are per editor/computer library state, not map data.
    private void SaveAssetPreferences()
    {
        try
        {
            Core.Formats.AtomicFile.WriteAllBytes(AssetPreferencesPath,
                                                  System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                                                      new AssetPreferences(_favoriteAssets, _recentAssets)));
        }
        catch (Exception ex) when (WorkspaceStorageError(ex)) { WorkspaceStorageWarning("Asset preferences could not be saved", ex); }
    }

    /// <summary>
    /// The sparse per-offset asset entry wins. Otherwise the asset comes from the object bytes,
    /// where offset holds the template and offset + 1 the tribe slot, matched against the tribe
    /// rules. Guid.Empty means no custom asset was found, including offsets below 96 or within 96
    /// bytes of the end.
    /// </summary>
    private Guid InstanceAsset(int offset)
    {
        if (_customMapInfo?.AssetInstances?.FirstOrDefault(i => i.Offset == offset)?.Asset is { } explicitAsset)
            return explicitAsset;
        if (_currentMap is null || offset < 96 || offset + 96 > _currentMap.OB.Length) return Guid.Empty;
        // A stored override for the current map replaces its own OB bytes when looking up template
        // and slot.
        var ob = _obOverrides.TryGetValue(_currentMapKey ?? "", out var overridden) ? overridden : _currentMap.OB;
        return _customMapInfo?.TribeRules?.FirstOrDefault(t => t.Slot == ob[offset + 1])
            ?.Units.FirstOrDefault(u => u.Template == ob[offset])?.Asset ?? Guid.Empty;
    }

    private CustomAssetPack.Frame? InstanceFrame(int index, Guid asset) =>
        _independentFrames.GetValueOrDefault((asset, index));

    // Only an explicit original instance keeps its authored name. Here "explicit" means the
    // sparse instance field is present, not merely that the shared template id is positive.
    private bool IsExplicitOriginal(int offset) =>
        _customMapInfo?.AssetInstances?.Any(i => i.Offset == offset && i.Asset == Guid.Empty) == true;

    // Template ids are not a stable identity. Keep authored instance names tied to their sparse
    // offset/explicit assignment, while introduced or untouched instances use the catalogue name.
    private string InstanceAssetName(UnitEntry unit, string fallback) =>
        _independentAssets.TryGetValue(unit.AssetId, out var asset) ? asset.Name
        : IsExplicitOriginal(unit.Offset) ? fallback : PackAssetName(unit.Id, fallback);

    private Core.Formats.TrsSheet.Sprite AssetSprite(int index, Guid asset, bool explicitOriginal = false)
    {
        var frame = InstanceFrame(index, asset);
        if (frame is not null)
            return new Core.Formats.TrsSheet.Sprite(0, (ushort)frame.Width, (ushort)frame.Height,
                (short)frame.X, (short)frame.Y, (short)frame.FlippedX, (short)frame.FlippedY);
        // A per-instance frame always wins. Guid.Empty without an explicit original uses the base
        // unit sheet; anything else uses the retail pack sheet when one is loaded, falling back to
        // the base sheet.
        return (asset == Guid.Empty && !explicitOriginal ? _unitTrs : _retailPackSprites ?? _unitTrs).Sprites[index];
    }

    private byte[] AssetPixels(int index, Guid asset, bool explicitOriginal = false) =>
        InstanceFrame(index, asset)?.Pixels ?? (asset == Guid.Empty && !explicitOriginal ? _unitTrs : _retailPackSprites ?? _unitTrs).GetIndexedPixels(index);
    private ReadOnlySpan<byte> AssetPixelSpan(int index, Guid asset, bool explicitOriginal = false)
    {
        var frame = InstanceFrame(index, asset);
        if (frame is not null) return frame.Pixels.AsSpan();
        return (asset == Guid.Empty && !explicitOriginal ? _unitTrs : _retailPackSprites ?? _unitTrs).GetIndexedPixelSpan(index);
    }

    private static void RememberPackOutputs(IEnumerable<CustomAssetPack> packs)
    {
        // Each producer is remembered against the output in its own pack, so an id shared by
        // several packs still resolves to the matching pack's output.
        if (!Fix165.SharedIds) return;
        foreach (var p in packs)
            foreach (var a in p.Assets.Where(a => a.Independent && a.Produces is not null))
                if (p.Assets.FirstOrDefault(b => b.Independent && b.Id == a.Produces) is { } output)
                    PackOutputs.AddOrUpdate(a, output);
    }
    /// <summary>
    /// Without a remembered pack-local output, the produced id is looked up in the shared
    /// definitions; no Produces gives null.
    /// </summary>
    private static CustomAssetPack.Definition? ProducedAsset(
        CustomAssetPack.Definition producer,
        IReadOnlyDictionary<Guid, CustomAssetPack.Definition> definitions) =>
        producer.Produces is { } id
            ? Fix165.SharedIds && PackOutputs.TryGetValue(producer, out var exact)
                ? exact : definitions.GetValueOrDefault(id)
            : null;
    /// <summary>
    /// Template ids are offset by 26 here, so an output with template 30 yields 4.
    /// </summary>
    private static int? ConstructorOutput(Guid asset, IReadOnlyDictionary<Guid, CustomAssetPack.Definition> definitions) =>
        definitions.TryGetValue(asset, out var producer)
            && ProducedAsset(producer, definitions) is { } output ? output.Template - 26 : null;
}
