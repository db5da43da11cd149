/*
 * Loads a game asset library from a folder, builds new maps, opens further editor windows and
 * debounces the map summary panels. Library loading reads and checks the archives on a worker
 * thread, then publishes them into the window's fields only if the document has not changed
 * meanwhile, and finally saves the folder as a setting. New maps start as a copy of the first
 * matching map in the multiplayer archive (loaded here as `_PWAR13.TRC`) with its pools, zones and
 * objects emptied and its ground filled with grass; the template variant then adds player starts.
 * Summary refreshes share a generation and map key with the document, so a stale tick does
 * nothing.
 */
using System.Text.Json;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Win32;
using SkiaSharp;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Controls;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace JurassicWar.Editor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns false when the studio is busy or the document changed during the load; read or
        /// validation exceptions propagate to the caller. The busy flag is set only after the
        /// checks and snapshots above, and the finally block clears it on every exit path.
        /// </summary>
        private async Task<bool> LoadGameAssetLibraryAsync(string folder)
        {
            if (_studioBusy) return false;
            // Changing the active game library changes dependency identity for
            // imported maps. Re-check the currently selected references, never
            // the in-memory pack cache.
            var selectedPacks = CloneCustomDocument(new() { Info = _customMapInfo ?? new() }).Info.AssetPacks;
            RestorePackSources(new() { AssetPacks = selectedPacks });
            // Both values are compared again after the await; any difference means another
            // document was loaded or edited while the archives were being read.
            string gameToken = DocumentFingerprint();
            long generation = _mapDocumentGeneration;
            _studioBusy = true;
            UpdateDocumentStatus();
            try
            {
                string packFolder = folder;
                // The tuple's unnamed slots are used below by position: Item5 holds the pack
                // sprites applied to the TRS sheet, Item6 `_PWAR08`, Item7 `_PWAR13` and Item8 the
                // optional `_PWAR10` archive or null.
                var loaded = await Task.Run(() =>
                {
                    using var packScope = AssetPackDependencies.BeginReadScope();
                    var packs = AssetPackDependencies.ReadPacks(selectedPacks).Select(p => p.Item2).ToArray();
                    var trs = new TrsSheet(File.ReadAllBytes(Path.Combine(packFolder, "_PWAR04.TRS")));
                    var pal = ReadGameAssetArchive(packFolder, "_PWAR01.TRC");
                    var tiles = ReadGameAssetArchive(packFolder, "_PWAR09.TRC");
                    // The main palette is entry index 4, so the archive needs at least five
                    // entries.
                    if (pal.Entries.Count <= 4)
                        throw new InvalidDataException("The game library has no main palette.");
                    var palette = pal.ReadEntryBytes(pal.Entries[4]);
                    if (palette.Length == 0)
                        throw new InvalidDataException("The game library main palette is empty.");
                    PwarPalette.FromMainPal(palette);
                    // Terrain slots 0..6 are retail banks.
                    foreach (var terrainSlot in TileIndexMap.Take(7))
                    {
                        // A slot fails when it lies past the archive's entries, when its bytes are
                        // empty, or when its unpacked size is not a whole number of tiles (a
                        // multiple of `TileByteSize`).
                        if (terrainSlot >= tiles.Entries.Count ||
                            tiles.ReadEntryBytes(tiles.Entries[terrainSlot]).Length == 0 ||
                            tiles.Entries[terrainSlot].UnpackedSize % TileByteSize != 0)
                            throw new InvalidDataException("The game library has an invalid terrain bank.");
                    }
                    return (pal,
                        tiles,
                        trs,
                        packs,
                        AssetPackSprites.Apply(trs, packs),
                        ReadGameAssetArchive(packFolder, "_PWAR08.TRC"),
                        ReadGameAssetArchive(packFolder, "_PWAR13.TRC"),
                        // The demo maps are not among the verified assets, so a folder without them still loads.
                        File.Exists(Path.Combine(packFolder, "_PWAR10.TRC")) ? ReadGameAssetArchive(packFolder, "_PWAR10.TRC") : null);
                });
                // Nothing loaded is published in this case, so the window keeps its previous
                // library and the finally block still clears the busy flag.
                if (generation != _mapDocumentGeneration || gameToken != DocumentFingerprint())
                {
                    StudioStatus.Text = "The document changed while the library loaded. Choose the game folder again.";
                    return false;
                }
                _palArc = loaded.pal;
                _tilesArc = loaded.tiles;
                _unitTrs = loaded.trs;
                // The same TRS sheet instance serves as both the unit sheet and the retail sprite
                // source.
                _retailPackSprites = loaded.trs;
                ApplyPreparedPackResources(loaded.packs, loaded.Item5);
                _libraryCampaign = loaded.Item6;
                _libraryMultiplayer = loaded.Item7;
                _globalObTemplates.Clear();
                _globalItemTemplates.Clear();
                // The header's Source and Map combos browse these original maps.
                _mapsArc08 = _libraryCampaign;
                _mapsArc10 = loaded.Item8;
                _mapsArc13 = _libraryMultiplayer;
                _gameDataDirectory = folder;
                _pwarExePathOverride = Path.Combine(folder, "PWAR.EXE");
                EditorLocalization.UseGameDirectory(folder);
                LoadPaletteFromTrc();
                // A source chosen before the library loaded now lists its maps.
                if (_documentSections is null && MapSourceSelect.SelectedIndex >= 0) ApplyMapSource();
                UpdateCompatibilityStatus();
                // A failure to save the preference does not undo the load; only exceptions
                // accepted by `WorkspaceStorageError` are turned into a warning, and any other
                // exception propagates after the library has already been published.
                try
                {
                    if (Fix166Robust.SettingsStore)
                    {
                        StudioSettingsFile.Set(SettingsPath, "gameDataDirectory", folder);
                    }
                    else
                    {
                        AtomicFile.WriteAllBytes(SettingsPath,
                            JsonSerializer.SerializeToUtf8Bytes(StudioSettingsWith("gameDataDirectory", JsonSerializer.SerializeToElement(folder))));
                    }
                }
                catch (Exception ex) when (WorkspaceStorageError(ex))
                {
                    WorkspaceStorageWarning("Game assets loaded; folder preference could not be saved", ex);
                }
                RefreshRecentDocuments();
                return true;
            }
            finally
            {
                _studioBusy = false;
                UpdateDocumentStatus();
            }
        }

        /// <summary>
        /// Every entry is read once and its bytes discarded, so an entry that cannot be read fails
        /// here, inside the caller's background task, rather than on first use.
        /// </summary>
        private static TrcArchive ReadGameAssetArchive(string folder, string name)
        {
            var archive = new TrcArchive(File.ReadAllBytes(Path.Combine(folder, name)));
            foreach (var entry in archive.Entries)
                archive.ReadEntryBytes(entry);
            return archive;
        }

        /// <summary>
        /// As an async void handler it must not let exceptions escape, so every failure ends in the
        /// error box. The order matters: assets are ensured first, then the dialog, the small-map
        /// warning and the replacement prompt, and only then are the accepted generation options
        /// stored in `Info.Editor` before loading.
        /// </summary>
        private async void NewCustomMap_Click(object sender, RoutedEventArgs e)
        {
            if (_studioBusy) return;
            try
            {
            if (!await EnsureGameAssets()) return;
            var dialog = BuildNewMapWindow();
            dialog.Owner = this;
            if (dialog.ShowDialog() != true || dialog.Result == null)
                return;
            var map = dialog.Result.ToMap();
            var warning = TinyMapWarning166(map.Width, map.Height);
            if (warning != null &&
                MessageBox.Show(this, warning, "New map",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            if (!await ConfirmDocumentReplacementAsync()) return;
            dialog.Result.Info.Editor = JsonSerializer.SerializeToElement(new Models.ProjectData
            {
                Generation = dialog.AcceptedOptions
            });
            await LoadCustomDocumentAsync(dialog.Result, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Cannot create map", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static CustomMapFile CreateBlankCustomMap(TrcArchive arc, int width, int height, int tileset, string name)
        {
            // Width is limited to 1..256, height to 1..176 and the terrain set to 0..6.
            if (width is < 1 or > 256 || height is < 1 or > 176 || tileset is < 0 or > 6)
                throw new ArgumentOutOfRangeException(nameof(width), "Choose valid map dimensions and a supported terrain set.");
            // The template is the first map group whose GI section (entry `StartIndex + 1`) stores
            // the requested terrain set as a little-endian uint at offset 7068. When no group
            // matches, the archive start, index 0, is used.
            int template = MapIndexFinder.FindMaps(arc)
                .FirstOrDefault(g => BinaryPrimitives.ReadUInt32LittleEndian(arc.ReadEntryBytes(arc.Entries[g.StartIndex + 1])
                    .AsSpan(7068)) == tileset)?.StartIndex ?? 0;
            // A map occupies nine consecutive entries from its start index; the blank map is
            // edited in these section arrays.
            byte[][] sections = arc.Entries.Skip(template).Take(9).Select(arc.ReadEntryBytes).ToArray();
            var custom = new CustomMapFile { Sections = sections };
            custom.Info.Name = name;
            custom.ToMap(); // validate the template before editing a blank copy
            var grass = TerrainCatalog.GrassVariants(tileset);
            byte[] gi = sections[1];
            // Resizing runs on the template's GI before the terrain set is written, and both act
            // on `sections[1]`, so `custom` sees the changes.
            UpdateGiForResize(gi, width, height, 0, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(7068, sizeof(uint)), (uint)tileset);
            gi[187] = 1;
            gi[12] = 1;
            TryWriteScenarioNameToSi(sections[0], name);
            // Sections 2, 3 and 4 become empty pools with record strides of 96, 16 and 36 bytes;
            // each call names that pool's previous and next link offsets and its two head fields
            // in GI.
            InitializeEmptyPool(gi, sections[2], 96, 88, 92, 190, 194);
            InitializeEmptyPool(gi, sections[3], 16, 8, 12, 206, 210);
            InitializeEmptyPool(gi, sections[4], 36, 28, 32, 198, 202);
            // Section 7 is cleared here as well and then refilled with grass below, so only the
            // map area gets ground tiles.
            foreach (int emptyMapSection in new[] { 5, 6, 7, 8 })
                Array.Clear(sections[emptyMapSection]); // no copied zones/objects on a blank map
            // Rows are always 256 cells of 2 bytes, whatever the width, so cells outside width ×
            // height stay zero. The index mixes x and y so that variants do not line up: for x=1
            // and y=2 it is 37+34+6=77, which picks `grass[1]` when there are four variants.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    BinaryPrimitives.WriteUInt16LittleEndian(sections[7].AsSpan((y * 256 + x) * 2),
                        grass[(x * 37 + y * 17 + (x * y * 3)) % grass.Length]);
            // Clears eight consecutive uints at offsets 378 through 406.
            for (int i = 0; i < 8; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(378 + i * 4, sizeof(uint)), 0);
            return custom;
        }

        /// <summary>
        /// Builds a doubly linked free list of fixed-size records inside `pool`. Links are byte
        /// offsets, and 0 marks the end, which is why record 0 is never linked. Example with a
        /// 480-byte pool and stride 96: records 1..4 get prev/next pairs of 0/192, 96/288, 192/384
        /// and 288/0. The active head becomes 0, meaning empty, and the free head becomes 96.
        /// Trailing bytes that do not fill a whole record are ignored. With fewer than two records
        /// no links are written, but the free head is still set to `stride`.
        /// </summary>
        internal static void InitializeEmptyPool(byte[] gi, byte[] pool, int stride, int previous, int next,
            int activeHead, int freeHead)
        {
            Array.Clear(pool);
            for (int i = 1; i < pool.Length / stride; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(pool.AsSpan(i * stride + previous),
                    i == 1 ? 0u : (uint)((i - 1) * stride));
                BinaryPrimitives.WriteUInt32LittleEndian(pool.AsSpan(i * stride + next),
                    (i + 1) * stride >= pool.Length / stride * stride ? 0u : (uint)((i + 1) * stride));
            }
            BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(activeHead), 0u);
            BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(freeHead), (uint)stride);
        }

        /// <summary>
        /// The multiplayer archive is the template source, so the library must be loaded. Start
        /// locations are added to the parsed map, and only the sections `MapStartLocations.Add` can
        /// change (GI, OB, BI and MO) are copied back. The other sections keep the blank copy, and
        /// the editor data is reset to a default project.
        /// </summary>
        internal CustomMapFile CreateTemplateMap166(int players, int width, int height, int tileset, string name)
        {
            if (players is not (2 or 4 or 8)) throw new ArgumentException("Choose 2, 4 or 8 players.");
            if (_libraryMultiplayer == null) throw new InvalidOperationException("Load game assets first.");
            var custom = CreateBlankCustomMap(_libraryMultiplayer, width, height, tileset, name);
            var map = custom.ToMap();
            var terrain = TerrainRules();
            var templates = BuildStartTemplates();
            // Each start point is paired with its zero-based player index.
            foreach (var (start, index) in MapTemplates166.StartPoints(players, width, height).Select((p, i) => (p, i)))
                MapStartLocations.Add(map, terrain, index, start, templates);
            custom.Sections[1] = map.GI;
            custom.Sections[2] = map.OB;
            custom.Sections[5] = map.BI;
            custom.Sections[8] = map.MO;
            custom.Info.Editor = JsonSerializer.SerializeToElement(new Models.ProjectData());
            return custom;
        }

        private async void OpenMapTemplates166()
        {
            if (_studioBusy) return;
            try { if (!await EnsureGameAssets()) return; }
            catch (InvalidOperationException ex) { FeatureStatus166(ex.Message); return; }
            var root = new StackPanel { Margin = new Thickness(14) };
            // Adds a caption followed by its combo box to the panel, so captions and combos appear
            // in the order they are created.
            System.Windows.Controls.ComboBox Combo(string caption)
            {
                root.Children.Add(StudioUi.Caption(caption, 10));
                var box = new System.Windows.Controls.ComboBox();
                root.Children.Add(box);
                return box;
            }
            root.Children.Add(StudioUi.Note("A blank map with fair starting armies: change the terrain, then use Symmetry and mirroring to keep it fair.", 0));
            var players = Combo("Players");
            foreach (var n in new[] { 2, 4, 8 }) players.Items.Add(new ComboBoxItem { Content = $"{n} players", Tag = n });
            var size = Combo("Size");
            foreach (var (w, h) in TemplateSizes166) { var item = new ComboBoxItem { Content = $"{w} × {h} tiles", Tag = (w, h) }; EditorLocalization.SetPreserveText(item, true); size.Items.Add(item); }
            var set = Combo("Terrain set");
            for (int i = 0; i < 7; i++) set.Items.Add(new ComboBoxItem { Content = $"Terrain {i + 1} · {TerrainCatalog.FillNames(i)[0]}", Tag = i });
            root.Children.Add(StudioUi.Caption("Name", 10));
            var name = new System.Windows.Controls.TextBox { Text = "New fair map" };
            // Defaults to 2 players, the second template size and terrain set 1.
            root.Children.Add(name); players.SelectedIndex = 0; size.SelectedIndex = 1; set.SelectedIndex = 0;
            var create = new System.Windows.Controls.Button { Content = "Create this map", Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var message = StudioUi.Note("", 6);
            root.Children.Add(create); root.Children.Add(message);
            var window = new StudioToolWindow { Title = "New map from template", Owner = this, Content = root, Width = 400, Height = 470, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // The tool window is modeless, so this handler checks the busy flag itself. Any error
            // is shown in the window's note, and the window closes only after the new document has
            // loaded; if the replacement prompt is declined it stays open.
            create.Click += async (_, _) =>
            {
                if (_studioBusy) return;
                try
                {
                    // The tags cast here match the ones assigned when the items were created: an
                    // `(int, int)` tuple for size and ints for players and terrain set.
                    var (w, h) = ((int, int))((ComboBoxItem)size.SelectedItem).Tag;
                    var custom = CreateTemplateMap166((int)((ComboBoxItem)players.SelectedItem).Tag, w, h,
                        (int)((ComboBoxItem)set.SelectedItem).Tag, name.Text.Trim());
                    if (!await ConfirmDocumentReplacementAsync()) return;
                    await LoadCustomDocumentAsync(custom, null);
                    window.Close();
                }
                catch (Exception ex) { message.Text = ex.Message; }
            };
            window.Show();
        }

        /// <summary>
        /// The new process runs with the application directory as its working directory. The map
        /// path is therefore made absolute here, because a relative path would otherwise resolve
        /// against that directory. `ArgumentList` passes each path as a single argument even when
        /// it contains spaces.
        /// </summary>
        internal ProcessStartInfo NewWindowStart166(string? mapPath)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "JurassicWar.Editor.exe"))
            { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            if (mapPath != null) { start.ArgumentList.Add("--open-editor"); start.ArgumentList.Add(Path.GetFullPath(mapPath)); }
            if (_gameDataDirectory != null) { start.ArgumentList.Add("--game-directory"); start.ArgumentList.Add(_gameDataDirectory); }
            return start;
        }

        private void StartNewWindow166(string? mapPath)
        {
            // Only launch failures of these three exception types become a status message; any
            // other exception propagates.
            try { Process.Start(NewWindowStart166(mapPath)); FeatureStatus166(mapPath == null ? "A new World Studio window is opening." : "The map is opening in a new World Studio window."); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { FeatureStatus166("Cannot open a new window: " + ex.Message); }
        }

        private void OpenMapInNewWindow166()
        {
            var open = new OpenFileDialog { Filter = "Jurassic War maps (*.jwmap)|*.jwmap", Title = "Open map in a new window" };
            if (open.ShowDialog(this) == true) StartNewWindow166(open.FileName);
        }

        /// <summary>
        /// Lists other running editor processes that have a main window, excluding this process. A
        /// process that exits while being queried throws `InvalidOperationException` and is
        /// skipped, and every `Process` object is disposed either way.
        /// </summary>
        internal static List<(int ProcessId, string Title, nint Handle)> OtherStudioWindows166()
        {
            var result = new List<(int, string, nint)>();
            int current = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName("JurassicWar.Editor"))
            {
                try
                {
                    if (process.Id != current && process.MainWindowHandle != 0)
                        result.Add((process.Id, process.MainWindowTitle, process.MainWindowHandle));
                }
                catch (InvalidOperationException) { }
                finally { process.Dispose(); }
            }
            return result;
        }

        private void FillWindowMenu166(System.Windows.Controls.MenuItem menu)
        {
            // Items tagged with this Uid come from an earlier fill and are removed, so reopening
            // the menu does not duplicate them; other menu items are kept.
            foreach (var old in menu.Items.OfType<System.Windows.Controls.Control>().Where(i => i.Uid == "window166").ToArray()) menu.Items.Remove(old);
            var windows = OtherStudioWindows166();
            if (windows.Count == 0)
            {
                menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "No other World Studio window is open", IsEnabled = false, Uid = "window166" });
                return;
            }
            foreach (var (_, title, handle) in windows)
            {
                var item = new System.Windows.Controls.MenuItem { Header = string.IsNullOrWhiteSpace(title) ? "World Studio" : title, Uid = "window166", Tag = "Switch to this window." };
                EditorLocalization.SetPreserveText(item, true);
                // Each item captures its own window handle. A minimized window is restored before
                // being brought to the foreground.
                item.Click += (_, _) =>
                {
                    if (IsIconic(handle)) ShowWindow(handle, 9 /* SW_RESTORE */);
                    SetForegroundWindow(handle);
                };
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Debounces summary updates: each call restarts a 120 ms background-priority timer, so
        /// only the last call in a burst leads to a refresh. The timer is created once, and closing
        /// the window stops it and blocks further queuing.
        /// </summary>
        private void QueueMapSummaryRefresh()
        {
            if (_currentMap == null || _mapSummaryClosed)
                return;
            if (_mapSummaryTimer == null)
            {
                _mapSummaryTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                { Interval = TimeSpan.FromMilliseconds(120) };
                _mapSummaryTimer.Tick += (_, _) => FlushMapSummaryRefresh();
                Closed += (_, _) => { _mapSummaryClosed = true; _mapSummaryTimer.Stop(); };
            }
            // The generation and map key at queue time let the flush drop a refresh meant for a
            // document or map that is no longer current.
            _mapSummaryPendingGeneration = _mapDocumentGeneration;
            _mapSummaryPendingKey = _currentMapKey;
            _mapSummaryTimer.Stop();
            _mapSummaryTimer.Start();
        }
        private void FlushMapSummaryRefresh()
        {
            // A refresh queued for a different document or map is discarded and its timer stopped.
            if (_mapSummaryClosed || _mapSummaryPendingGeneration != _mapDocumentGeneration ||
                _mapSummaryPendingKey != _currentMapKey)
            {
                _mapSummaryTimer?.Stop();
                return;
            }
            // A brush stroke or an active compound move may temporarily separate
            // bytes from helpers. Never publish those inconsistent helper totals.
            if (_compoundEditDepth > 0 || _brushStroke != null || _brushMutation != null)
                return;
            _mapSummaryTimer?.Stop();
            // The update is skipped when nothing has been edited since the last published summary
            // for this document.
            if (_currentMap == null || _loadingDocument ||
                (_mapSummaryRevision == _mapEditRevision && _mapSummaryGeneration == _mapDocumentGeneration))
                return;
            UpdateMinimapPreview();
            BuildAssetsPanel(_currentMap);
            UpdateMapOverview();
            UpdateLiveCapacityStatus();
            // Recording the revision and generation makes later flushes skip until another edit
            // bumps the revision.
            _mapSummaryRevision = _mapEditRevision;
            _mapSummaryGeneration = _mapDocumentGeneration;
        }

        private void ViewDrawer_Click(object sender, RoutedEventArgs e)
        {
            // The view drawer opens on page 0 here, while the minimap button opens it on page 1.
            ShowViewDrawer(0);
        }

        private void MinimapPreview_Click(object sender, RoutedEventArgs e)
        {
            ShowViewDrawer(1);
        }
    }
}
