/*
 * Backs several editor features: the asset-library filter helpers, map-property changes that may
 * convert terrain, guarded window closing, template map creation, the minimap panel and playtest
 * mission capture. A terrain change snapshots the map and converts its background off the UI
 * thread. It then rechecks the map key and edit revision before and after asking the user, so
 * edits made meanwhile are never overwritten. Closing re-validates the state recorded at approval
 * before raising _closingApproved. The minimap fields are created elsewhere and cleared together
 * when the minimap window closes.
 */
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private int RecentAssetRank(CatalogAsset asset)
    {
        // Returns -1 when the asset's identity is not in the recent list.
        return _recentAssets.IndexOf(asset.Identity);
    }

    private bool IsAssetInUse(CatalogAsset asset)
    {
        return AssetUseCount(asset.Key) > 0;
    }

    private void AddLibrarySearchChip(string label, AssetKind? kind, int count)
    {
        // The label gets the count appended, and a chip whose count is zero is disabled.
        Button chip = new()
        {
            Content = label + " " + count,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 11,
            IsEnabled = count > 0
        };
        // The chip matching the current filter is bolded; a null kind matches when no category is
        // selected.
        if (_assetSearchCategory == kind)
        {
            chip.FontWeight = FontWeights.Bold;
        }
        chip.Click += (_, _) =>
        {
            _assetSearchCategory = kind;
            FilterAssets();
        };
        _librarySearchChips.Children.Add(chip);
    }

    private static bool IsAssetInCategory(CatalogAsset asset, int effectiveCategory)
    {
        // Compares the enum's numeric value, so effectiveCategory must use the AssetKind
        // numbering.
        return (int)asset.Key.Kind == effectiveCategory;
    }

    private bool IsFocusedLibraryAsset(CatalogAsset asset)
    {
        // A previewed asset takes precedence over the one being placed.
        AssetKey? focused = _previewLibraryAsset ?? _activePlacementAsset;
        return focused.HasValue && asset.Key == focused.Value;
    }

    private async Task ApplyMapPropertiesAsync(MapDetailsData data)
    {
        if (_currentMap == null || _currentMapKey == null)
        {
            return;
        }
        // The token source doubles as a busy marker, so only one conversion can run at a time.
        if (_terrainPropertyWork != null)
        {
            throw new InvalidDataException(TerrainConversionBusy);
        }
        // When the tileset is unchanged, no background conversion is needed and the properties
        // apply synchronously.
        if (data.Terrain == _currentMap.TilesetId)
        {
            ApplyMapProperties(data);
            return;
        }

        // The background task reads the object produced by this round trip rather than
        // _currentMap, which the UI thread may keep editing.
        PwarMap snapshot = CustomMapFile.FromMap(_currentMap, "Terrain conversion").ToMap();
        string mapKey = _currentMapKey;
        // The key and revision are captured so that later checks can detect another map or any
        // edit made while awaiting.
        long revision = _mapEditRevision;
        TerrainTilesetConversion converter = TerrainConversion();
        using CancellationTokenSource cancellation = new();
        // Closing the window cancels the conversion; the handler is removed in the finally block.
        EventHandler cancelOnClose = (_, _) => cancellation.Cancel();
        _terrainPropertyWork = cancellation;
        Closed += cancelOnClose;
        try
        {
            StudioStatus.Text = "Preparing terrain conversion…";
            (byte[] background, TerrainTilesetConversion.Impact impact) = await Task.Run(() =>
            {
                byte[] converted = converter.ConvertBackground(snapshot, data.Terrain, cancellation.Token);
                return (converted, converter.Inspect(snapshot, converted, data.Terrain));
            }, cancellation.Token);
            // Cancellation can arrive after the task finished, so the result is discarded here
            // too.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }
            if (_currentMapKey != mapKey || _mapEditRevision != revision)
            {
                throw new InvalidDataException("The map changed while terrain was prepared. Open map properties again; nothing was applied.");
            }
            RequireUnblockedOccupants(impact);
            // Prompts only when some cells changed. For example, 0 blocked and 0 opened applies
            // without asking, while 3 blocked and 0 opened asks; any answer but Yes applies
            // nothing.
            if (impact.BlockedCells + impact.OpenedCells > 0
                && MessageBox.Show(
                    this,
                    $"This terrain changes movement through {impact.BlockedCells} newly blocked and {impact.OpenedCells} newly open cells. Existing occupied ground is safe, but routes may change. Apply this conversion?",
                    "Terrain movement changes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // Checked again because edits could have happened while the dialog was showing.
            if (_currentMapKey != mapKey || _mapEditRevision != revision)
            {
                throw new InvalidDataException("The map changed while terrain was reviewed. Nothing was applied.");
            }
            ApplyMapPropertiesPrepared(data, background);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Always unhooks the close handler and clears the busy marker; status is refreshed
            // only when not cancelled, since a cancel usually means the window closed.
            Closed -= cancelOnClose;
            _terrainPropertyWork = null;
            if (!cancellation.IsCancellationRequested)
            {
                UpdateDocumentStatus();
            }
        }
    }

    private bool IsCloseStillApproved(
        long approvedGeneration,
        string approvedMap,
        CustomCampaignWindow? approvedWorkspace,
        string approvedCampaign)
    {
        // Approval holds only if nothing is busy, the document and campaign are unchanged, no
        // drafts are pending and no owned window other than the minimap is open.
        return !_studioBusy
            && approvedGeneration == _mapDocumentGeneration
            && approvedMap == DocumentFingerprint()
            && !HasPendingInspectorDraft
            && !HasPendingTriggerDraft
            && ReferenceEquals(approvedWorkspace, _campaignWorkspace)
            && approvedCampaign == (_campaignWorkspace?.BackgroundRevision ?? "")
            && !OwnedWindows.Cast<Window>().Any(child => !ReferenceEquals(child, _minimapWindow));
    }

    private void FinishApprovedClose(
        long approvedGeneration,
        string approvedMap,
        CustomCampaignWindow? approvedWorkspace,
        string approvedCampaign)
    {
        // The arguments were recorded when the user approved; any difference now means unreviewed
        // edits, so the close is abandoned.
        if (!IsCloseStillApproved(approvedGeneration, approvedMap, approvedWorkspace, approvedCampaign))
        {
            StudioStatus.Text = "A document changed while closing. Close again to review the new edits.";
            return;
        }
        _campaignWorkspace?.CancelCampaignWork();
        // If Close() is cancelled and the window stays visible, the flag is reset so that a later
        // close is reviewed again.
        _closingApproved = true;
        try
        {
            Close();
        }
        finally
        {
            if (IsVisible)
            {
                _closingApproved = false;
            }
        }
    }

    private static bool GroupUsesTileset(TrcArchive arc, MapGroup group, int tileset)
    {
        // Reads a UInt32 at a fixed offset in the entry after the group's start entry; this needs
        // the group to have at least two entries.
        return BitConverter.ToUInt32(arc.ReadEntryBytes(arc.Entries[group.StartIndex + 1]), 7068) == tileset;
    }

    private static ComboBox AddTemplateChoice166(StackPanel root, string caption)
    {
        root.Children.Add(StudioUi.Caption(caption, 10));
        ComboBox combo = new();
        root.Children.Add(combo);
        return combo;
    }

    private async void CreateTemplateMapFromDialog166(
        StudioToolWindow window,
        ComboBox players,
        ComboBox size,
        ComboBox set,
        TextBox name,
        TextBlock message)
    {
        try
        {
            // Each Tag must hold the expected type; a missing or mismatched selection returns
            // silently.
            if (players.SelectedItem is not ComboBoxItem { Tag: int playerCount }
                || size.SelectedItem is not ComboBoxItem { Tag: ValueTuple<int, int> dimensions }
                || set.SelectedItem is not ComboBoxItem { Tag: int tileset })
            {
                return;
            }
            // && binds tighter than ||. For example, 8 players on 96 × 48 fails because the
            // smaller side is 48, 4 players on 128 × 48 fails because the height is below 64, and
            // 2 players passes on any size.
            if (playerCount == 8 && Math.Min(dimensions.Item1, dimensions.Item2) < 64
                || playerCount >= 4 && dimensions.Item2 < 64)
            {
                message.Text = "Choose a bigger map for that many players.";
                return;
            }
            // A blank or whitespace name becomes "New fair map"; other names are trimmed.
            CustomMapFile map = CreateTemplateMap166(
                playerCount,
                dimensions.Item1,
                dimensions.Item2,
                tileset,
                string.IsNullOrWhiteSpace(name.Text) ? "New fair map" : name.Text.Trim());
            // The map is built before the replacement prompt, so creation errors show in the
            // dialog without prompting; declining leaves the dialog open.
            if (!await ConfirmDocumentReplacementAsync())
            {
                return;
            }
            window.Close();
            await LoadCustomDocumentAsync(map, null);
            FeatureStatus166($"New {playerCount}-player map: {dimensions.Item1} × {dimensions.Item2} tiles. Save it as a .jwmap file.");
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is InvalidDataException)
        {
            // Only these three exception types are shown in the dialog; others propagate from the
            // async void method.
            message.Text = ex.Message;
        }
    }

    private static bool IsInstanceAt(CustomMapFile.AssetInstance instance, int offset)
    {
        return instance.Offset == offset;
    }

    private static bool IsUnassignedInstanceAt(CustomMapFile.AssetInstance instance, int offset)
    {
        // Guid.Empty marks an instance without an assigned asset.
        return instance.Offset == offset && instance.Asset == Guid.Empty;
    }

    private static bool IsObjectTribe(WorldRules.Tribe tribe, byte[] objects, int offset)
    {
        // The object record holds the tribe slot one byte after the offset.
        return tribe.Slot == objects[offset + 1];
    }

    private static bool IsObjectUnit(WorldRules.UnitVariant unit, byte[] objects, int offset)
    {
        // The unit template byte sits at the offset itself.
        return unit.Template == objects[offset];
    }

    private static bool TribeHasObjectUnit(WorldRules.Tribe tribe, byte[] objects, int offset)
    {
        return IsObjectTribe(tribe, objects, offset)
            && tribe.Units.Any(unit => IsObjectUnit(unit, objects, offset));
    }

    private void MinimapSurface_MouseDown(object sender, MouseButtonEventArgs args)
    {
        NavigateMinimap(args.GetPosition(_minimapSurface));
        // Marked handled so that the press is not processed further up the tree.
        args.Handled = true;
    }

    private static CheckBox AddMinimapLayerToggle(StackPanel layers, string label, ToggleButton original)
    {
        CheckBox toggle = new()
        {
            Content = label,
            Margin = new Thickness(0, 0, 0, 8),
            ToolTip = original.ToolTip
        };
        // The two-way binding keeps this check box and the original toggle in sync in both
        // directions.
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked")
        {
            Source = original,
            Mode = BindingMode.TwoWay
        });
        layers.Children.Add(toggle);
        return toggle;
    }

    private void MinimapDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        DiagnosticsHub_Click(this, new RoutedEventArgs());
    }

    private void UpdateMinimapPanelVisibility()
    {
        if (_viewMinimapPanel != null)
        {
            // The panel shows when pinned or when the second view tab is selected.
            _viewMinimapPanel.Visibility = _minimapPinned || _viewTabs.SelectedIndex == 1
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void MinimapPin_Checked(object sender, RoutedEventArgs e)
    {
        _minimapPinned = true;
        UpdateMinimapPanelVisibility();
    }

    private void MinimapPin_Unchecked(object sender, RoutedEventArgs e)
    {
        _minimapPinned = false;
        UpdateMinimapPanelVisibility();
    }

    private void ViewTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMinimapPanelVisibility();
    }

    private void MinimapWindow_Closed(object? sender, EventArgs e)
    {
        // Stops any lighting preview first, then drops every minimap reference so that later calls
        // see null and skip minimap work.
        _stopLightingPreview?.Invoke();
        _stopLightingPreview = null;
        _minimapWindow = null;
        _minimapImage = null;
        _minimapSurface = null;
        _minimapViewport = null;
        _minimapCaption = null;
        _viewTabs = null;
        _viewMinimapPanel = null;
    }

    private void MinimapScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateMinimapViewport();
    }

    private static Func<CustomMapFile> MissionMapLoader166(CustomCampaignFile.Mission mission)
    {
        // The file is read each time the returned function is called, not when the loader is
        // created.
        return () => CustomMapFile.Load(mission.SourcePath);
    }

    private void PlaytestWindowClosed166(MapPlaytestWindow view, string? choiceKey)
    {
        // The choice is saved only if its key still matches the current one.
        if (choiceKey != null && choiceKey == PlaytestChoiceKey166())
        {
            SavePlaytestChoice166(view);
        }
        // Cleared only if this is still the tracked window, so that an older window closing does
        // not drop a newer one.
        if (_playtestWindow == view)
        {
            _playtestWindow = null;
        }
    }

    private async Task<CustomCampaignFile.Mission> CaptureTestMission166Async(
        string folder,
        CancellationToken token,
        int player,
        int difficulty,
        bool campaign)
    {
        token.ThrowIfCancellationRequested();
        if (campaign)
        {
            // The campaign path relies on _campaignWorkspace being set whenever campaign is true.
            CustomCampaignFile.Mission mission = await _campaignWorkspace.CaptureTestMissionAsync();
            token.ThrowIfCancellationRequested();
            CopyPlaytestPictures166(mission, folder, _campaignWorkspace.CampaignFolder166);
            return mission;
        }

        // Pending Inspector edits must commit first so that the captured document includes them.
        if (!CommitInspectorDraft())
        {
            throw new InvalidDataException("Correct or apply the Inspector changes first. " + InspectorError.Text);
        }
        CustomMapFile map = CaptureCustomDocument();
        string? pictureFolder = CurrentDocumentFolder166();
        return await Task.Run(() =>
        {
            // Pictures are copied only when Fix166Events.Formats166 is set.
            if (Fix166Events.Formats166)
            {
                Fix166Events.CopyPictures(
                    Fix166Events.MapPictures(map.Info),
                    new[] { pictureFolder },
                    folder);
            }
            using (AssetPackDependencies.BeginReadScope(token))
            {
                // The same file name is used on each capture, so the file is replaced within the
                // folder.
                string path = Path.Combine(folder, "Working map.jwmap");
                map.Save(path, false);
                token.ThrowIfCancellationRequested();
                // The objective is Survive when exactly one tribe is alive and EliminateEnemies
                // otherwise; 86400 seconds is 24 hours.
                return new CustomCampaignFile.Mission
                {
                    Name = map.Info.Name,
                    SourcePath = path,
                    PlayerTribe = player,
                    Difficulty = difficulty,
                    Objective = MapPlayability.LivingTribes(map.ToMap()).Count() == 1 ? "Survive" : "EliminateEnemies",
                    SurvivalSeconds = 86400
                };
            }
        }, token);
    }

    private static bool DiffersInSize(System.Drawing.Bitmap sheet, int baseWidth, int baseHeight)
    {
        // True if either dimension differs, e.g. 64 × 32 against 64 × 64.
        return sheet.Width != baseWidth || sheet.Height != baseHeight;
    }
}
