/*
 * Draws the map's diagnostic overlays and builds and filters the asset library catalogue. The
 * overlay pass renders into an off-screen Skia bitmap in map pixel space, at 32 pixels per tile.
 * It then draws passability, fairness, reachability, entity footprints, stacking conflicts, item
 * markers and the origin, and hands the pixels to a WPF image. The catalogue is rebuilt only when
 * the palette, terrain or sprite arrays change by reference; usage counts from the current map are
 * refreshed on every panel build. Filter handlers remember tribe, scope and terrain choices per
 * library category and restore them when that category is picked again.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using SkiaSharp;

namespace JurassicWar.Editor
{
    public partial class MainWindow
    {
        private void RenderAdvancedDiagnosticsOverlay()
        {
            if (MapDiagnosticsImage is null) return;
            // The three advanced toggles are read before ReadViewOverlayFlags, and the early exit
            // also considers the start tool, passability and fairness flags. If none of them is
            // active, the previous overlay bitmap and image source are cleared so no stale overlay
            // stays on screen.
            var map = _currentMap; bool advanced = IntegrityOverlayToggle?.IsChecked == true || FootprintOverlayToggle?.IsChecked == true || ReachabilityOverlayToggle?.IsChecked == true;
            ReadViewOverlayFlags();
            if (map is null || (!advanced && !_startTool && !_showPassability && !_fairnessVisible166)) { _advancedDiagnosticsBitmap = null; MapDiagnosticsImage.Source = null; return; }
            // The bitmap matches the scaled render region, with each side at least one pixel. The
            // clip limits drawing to the map's own pixel area after the viewport transform, so
            // tiles outside the map stay transparent.
            int viewportWidth = Math.Max(1, (int)Math.Ceiling(_renderRegion.Width * _renderScale)); int viewportHeight = Math.Max(1, (int)Math.Ceiling(_renderRegion.Height * _renderScale));
            using var bitmap = new SKBitmap(viewportWidth, viewportHeight, SKColorType.Bgra8888, SKAlphaType.Premul); using var canvas = new SKCanvas(bitmap); canvas.Clear(SKColors.Transparent); TransformViewport(canvas); canvas.ClipRect(new SKRect(0, 0, map.Width * 32, map.Height * 32), SKClipOperation.Intersect, false);
            if (_showPassability) DrawPassability(canvas, map);
            if (_fairnessVisible166) DrawFairness166(canvas, map);
            if (ReachabilityOverlayToggle?.IsChecked == true) DrawReachability(canvas, map);
            // Collects, for every in-bounds tile, the entity records whose footprint covers it.
            // Any tile that ends up with more than one record is drawn as a stacking conflict
            // further down.
            var stacked = new Dictionary<(int X, int Y), List<(int Offset, byte Template)>>();
            foreach (var offset in EnumerateObPoolOffsets(map.GI, map.OB, 190))
            {
                byte template = map.OB[offset]; byte subtype = map.OB[offset + 2];
                // Positions are stored as little-endian pixel coordinates at bytes 43 and 45 of
                // the record and are turned into tiles by integer division. For example, a pixel X
                // of 100 gives tile 3.
                int tileX = BinaryPrimitives.ReadUInt16LittleEndian(map.OB.AsSpan(offset + 43, 2)) / 32, tileY = BinaryPrimitives.ReadUInt16LittleEndian(map.OB.AsSpan(offset + 45, 2)) / 32;
                var foot = MapStartLocations.Footprint(template, new MapPoint(tileX, tileY)).ToArray();
                // Only records that pass every byte test here count towards stacking: template 1
                // to 39 other than 11, a non-zero byte 10, a clear low bit at byte 87, and a high
                // nibble at byte 39 other than 6. Footprint tiles outside the map are dropped.
                if (template is >= 1 and <= 39 and not 11 && map.OB[offset + 10] != 0 && (map.OB[offset + 87] & 1) == 0 && (map.OB[offset + 39] & 240) != 96) foreach (var tile in foot.Where(p => p.X >= 0 && p.Y >= 0 && p.X < map.Width && p.Y < map.Height)) { if (!stacked.TryGetValue((tile.X, tile.Y), out var list)) stacked[(tile.X, tile.Y)] = list = []; list.Add((offset, template)); }
                if (FootprintOverlayToggle?.IsChecked == true && tileX >= 0 && tileY >= 0 && tileX < _currentMapWidth && tileY < _currentMapHeight)
                {
                    using var fill = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = template >= 26 ? 3 : 1, Color = template >= 26 ? new(251, 146, 60, 220) : new(34, 211, 238, 180) };
                    // The outline runs from the anchor tile to the footprint's largest X and Y,
                    // inset by one pixel. For example, anchor (3,5) with largest X 4 and largest Y
                    // 5 gives a rectangle 62 by 30 pixels. Templates 26 and above get a thicker
                    // orange outline, and the label is the record offset divided by 96.
                    canvas.DrawRect(tileX * 32 + 1, tileY * 32 + 1, (foot.Max(p => p.X) - tileX + 1) * 32 - 2, (foot.Max(p => p.Y) - tileY + 1) * 32 - 2, fill);
                    using var text = new SKPaint { Color = SKColors.White, TextSize = 9, IsAntialias = true }; canvas.DrawText((offset / 96).ToString(), tileX * 32 + 2, tileY * 32 + 10, text);
                }
                // A template outside 1 to 39 or a subtype above 8 is marked with a pink cross over
                // its anchor tile, but only when that tile lies inside the map.
                if (IntegrityOverlayToggle?.IsChecked == true && (template is < 1 or > 39 || subtype > 8) && tileX >= 0 && tileY >= 0 && tileX < _currentMapWidth && tileY < _currentMapHeight) { using var cmd = new SKPaint { Color = new(236, 72, 153, 245), StrokeWidth = 4 }; canvas.DrawLine(tileX * 32 + 4, tileY * 32 + 4, tileX * 32 + 28, tileY * 32 + 28, cmd); canvas.DrawLine(tileX * 32 + 28, tileY * 32 + 4, tileX * 32 + 4, tileY * 32 + 28, cmd); }
            }
            if (IntegrityOverlayToggle?.IsChecked == true)
            {
                using var fill = new SKPaint { Color = new(239, 68, 68, 105), Style = SKPaintStyle.Fill }; using var border = new SKPaint { Color = new(255, 0, 0, 235), Style = SKPaintStyle.Stroke, StrokeWidth = 3 };
                // Conflicts are shaded only for tiles holding two or more qualifying records.
                foreach (var pair in stacked.Where(p => p.Value.Count > 1 && p.Key.X >= 0 && p.Key.Y >= 0 && p.Key.X < _currentMapWidth && p.Key.Y < _currentMapHeight)) { canvas.DrawRect(pair.Key.X * 32, pair.Key.Y * 32, 32, 32, fill); canvas.DrawRect(pair.Key.X * 32 + 1, pair.Key.Y * 32 + 1, 30, 30, border); }
                using var marker = new SKPaint { Color = new(168, 85, 247, 220), Style = SKPaintStyle.Fill, IsAntialias = true };
                // Item coordinates are single bytes, so they cannot be negative and only the upper
                // bounds are tested. Every item gets a purple dot; a code outside 1 to 30 also
                // gets a pink ring.
                foreach (var offset in EnumerateOiPool(map.GI, map.OI, 206)) { int code = map.OI[offset], x = map.OI[offset + 1], y = map.OI[offset + 2]; if (x < _currentMapWidth && y < _currentMapHeight) canvas.DrawCircle(x * 32 + 16, y * 32 + 16, 5, marker); if (code is < 1 or > 30 && x < _currentMapWidth && y < _currentMapHeight) using (var warning = new SKPaint { Color = new(236, 72, 153, 245), Style = SKPaintStyle.Stroke, StrokeWidth = 3 }) canvas.DrawCircle(x * 32 + 16, y * 32 + 16, 10, warning); }
                // The origin crosshair is clamped to the map, so an out-of-range origin is drawn
                // on the nearest edge tile.
                using var origin = new SKPaint { Color = new(250, 204, 21, 245), StrokeWidth = 3 }; int ox = Math.Clamp(map.OriginTileX, 0, Math.Max(0, _currentMapWidth - 1)) * 32 + 16, oy = Math.Clamp(map.OriginTileY, 0, Math.Max(0, _currentMapHeight - 1)) * 32 + 16; canvas.DrawLine(ox - 10, oy, ox + 10, oy, origin); canvas.DrawLine(ox, oy - 10, ox, oy + 10, origin);
            }
            // Start markers get the render scale capped at 1, so zooming in does not enlarge them
            // past that size.
            if (_startTool) DrawStartMarkers(canvas, map, Math.Min(1.0, _renderScale));
            // The pixels are copied out before the using declarations dispose the bitmap at the
            // end of this method.
            canvas.Flush(); SetDiagnosticsBitmap(bitmap);
        }
        private void DrawReachability(SKCanvas canvas, PwarMap map)
        {
            // Breadth-first flood fill over tiles whose Bi value is zero, starting at the origin
            // clamped into the map.
            int width = map.Width, height = map.Height; if (width <= 0 || height <= 0) return;
            int startX = Math.Clamp(map.OriginTileX, 0, width - 1), startY = Math.Clamp(map.OriginTileY, 0, height - 1);
            var visited = new bool[width * height]; var queue = new Queue<(int X, int Y)>();
            // If the origin tile itself has a non-zero Bi value, nothing is queued and nothing is
            // marked visited. Every zero-Bi tile is then shaded as unreachable.
            if (map.GetBi(startX, startY) == 0) { visited[startY * width + startX] = true; queue.Enqueue((startX, startY)); }
            int[] dx = [1, -1, 0, 0], dy = [0, 0, 1, -1];
            // Moves only between the four edge neighbours. Each tile is marked visited when it is
            // queued, so no tile is queued twice.
            while (queue.Count > 0) { var node = queue.Dequeue(); for (int i = 0; i < 4; i++) { int x = node.X + dx[i], y = node.Y + dy[i]; if (x >= 0 && y >= 0 && x < width && y < height && !visited[y * width + x] && map.GetBi(x, y) == 0) { visited[y * width + x] = true; queue.Enqueue((x, y)); } } }
            using var paint = new SKPaint { Color = new(15, 23, 42, 105), Style = SKPaintStyle.Fill };
            // Shades zero-Bi tiles that the fill never reached; non-zero tiles are left untouched.
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) if (map.GetBi(x, y) == 0 && !visited[y * width + x]) canvas.DrawRect(x * 32, y * 32, 32, 32, paint);
        }

        private void SetDiagnosticsBitmap(SKBitmap bitmap)
        {
            int stride = bitmap.RowBytes, count = stride * bitmap.Height;
            // Copies the full stride times height bytes into a managed array, which WritePixels
            // then uploads. The premultiplied Bgra8888 layout matches WPF's Pbgra32.
            var pixels = new byte[count]; Marshal.Copy(bitmap.GetPixels(), pixels, 0, count);
            var wb = new WriteableBitmap(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Pbgra32, null); wb.WritePixels(new(0, 0, bitmap.Width, bitmap.Height), pixels, stride, 0); _advancedDiagnosticsBitmap = wb; MapDiagnosticsImage.Source = wb;
        }
        private void UpdateLiveCapacityStatus()
        {
            if (CapacityStatusText is null) return;
            if (_currentMap is null) { CapacityStatusText.Text = "No map loaded"; return; }
            // Pool 190 is counted as used entities and 194 as free ones; for items, 206 is used
            // and 210 is free.
            int globalUsed = EnumerateObPoolOffsets(_currentMap.GI, _currentMap.OB, 190).Count(), globalFree = EnumerateObPoolOffsets(_currentMap.GI, _currentMap.OB, 194).Count();
            int itemsUsed = EnumerateOiPool(_currentMap.GI, _currentMap.OI, 206).Count(), itemsFree = EnumerateOiPool(_currentMap.GI, _currentMap.OI, 210).Count();
            var validation = MapIntegrityValidator.Validate(_currentMap);
            CapacityStatusText.Text = $"Map {_currentMapNum}: {_currentMapWidth}×{_currentMapHeight}   " +
                $"Entities {globalUsed}/599 active · {globalFree} free   Items {itemsUsed}/499 active · {itemsFree} free   " +
                $"Validation {validation.ErrorCount} error(s), {validation.WarningCount} warning(s)   Undo limit 50";
            // Any validation error turns the text orange-red. Otherwise warnings, or fewer than 8
            // free slots in either pool, turn it gold; green remains only when neither applies.
            CapacityStatusText.Foreground = validation.ErrorCount > 0 ? System.Windows.Media.Brushes.OrangeRed : (validation.WarningCount > 0 || globalFree < 8 || itemsFree < 8 ? System.Windows.Media.Brushes.Gold : System.Windows.Media.Brushes.LightGreen);
        }
        /// <summary>
        /// Drops stored map snapshots and named checkpoints, and blanks the diagnostics image.
        /// </summary>
        private void ClearAdvancedHistory() { _originalMapSnapshots.Clear(); _namedCheckpoints.Clear(); if (MapDiagnosticsImage is not null) MapDiagnosticsImage.Source = null; }

        /// <summary>
        /// The asset preferences file sits in the same directory as the settings file.
        /// </summary>
        private static string AssetPreferencesPath => Path.Combine(Path.GetDirectoryName(SettingsPath)!,"assets.json");
        private void InitializeLibrarySearchChips()
        {
            // The search chip panel is added to the terrain filter's parent only once, and only
            // when that parent is a Panel.
            if (TerrainFamilyFilter.Parent is Panel panel && !panel.Children.Contains(_librarySearchChips)) panel.Children.Add(_librarySearchChips);
            AssetSearch.ToolTip = "Search all categories by name or tile number; use result chips to narrow the search.";
            AssetTribeFilter.ToolTip = "Placement tribe";
            _lastLibraryCategory = AssetCategoryFilter.SelectedIndex;
        }
        /// <summary>Converts decoded game pixels to a WPF image with nearest-neighbour scaling.</summary>
        private System.Windows.Media.ImageSource ImageSourceFromSkImage(SKImage image)
        {
            // The cache is keyed by the SKImage instance, so each decoded image is converted only
            // once until the cache is trimmed or cleared.
            if (_assetImages.TryGetValue(image, out var cached)) return cached;
            // Shrinks the image so its longer side is at most 128 pixels and never enlarges it.
            // For example, 256×64 becomes 128×32, while 40×20 stays 40×20.
            double scale = Math.Min(1d, 128d / Math.Max(image.Width, image.Height));
            int width = Math.Max(1, (int)Math.Round(image.Width * scale)), height = Math.Max(1, (int)Math.Round(image.Height * scale));
            using var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul); using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent); using var paint = new SKPaint { FilterQuality = SKFilterQuality.None }; canvas.DrawImage(image, new SKRect(0, 0, width, height), paint);
            // Freezing the BitmapSource makes it read-only, so it can be shared across WPF
            // threads.
            var source = System.Windows.Media.Imaging.BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, bitmap.GetPixels(), bitmap.RowBytes * bitmap.Height, bitmap.RowBytes); source.Freeze();
            _assetImages[image] = source; TrimPreviewCache(); return source;
        }
        private void BuildAssetsPanel(JurassicWar.Core.Maps.PwarMap map)
        {
            // A tile slot counts as blank when at least 920 of its bytes are zero.
            bool Blank(int slot) { var span = _tiles.AsSpan(slot * TileByteSize, TileByteSize); int z = 0; foreach (var b in span) if (b == 0) z++; return z >= 920; }
            // Adds one catalogue entry whose preview is drawn from the game image on first use.
            void AddAsset(AssetKind kind, int id, int tribe, string name, string category, Func<SKImage?> load) => _catalog.Add(new CatalogAsset { Key = new AssetKey(kind, id, tribe), Name = name, Category = category, LoadImage = () => { var image = load(); return image == null ? null : ImageSourceFromSkImage(image); } });
            if (AssetGallery == null || _pal == null) return;
            // Current usage is derived from the map, so refresh it on every
            // panel build rather than only when the catalogue is rebuilt.
            RefreshAssetUsage(map);
            // When the catalogue already exists for the same palette, terrain and sprite arrays,
            // only the preview is updated. The list is refiltered only when scope index 3 is
            // selected.
            if (_catalog.Count > 0 && ReferenceEquals(_catalogPalette, _pal) && ReferenceEquals(_catalogTerrain, _tiles) && ReferenceEquals(_catalogSprites, _unitTrs)) { UpdateAssetPreview(); if (AssetScopeFilter.SelectedIndex == 3) FilterAssets(); return; }
            // Cached previews are cleared as well, because they were drawn with the previous
            // arrays.
            _catalog.Clear(); _assetImages.Clear(); _catalogPalette = _pal; _catalogTerrain = _tiles; _catalogSprites = _unitTrs;
            // The flag is set before reading, so a missing or unreadable preferences file is tried
            // only once. I/O, JSON and access errors leave the current favourites and recents
            // unchanged.
            if (!_assetPreferencesLoaded) { _assetPreferencesLoaded = true; try { var prefs = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(AssetPreferencesPath)); _favoriteAssets = new(prefs?.GetValueOrDefault("favorites") ?? []); _recentAssets = prefs?.GetValueOrDefault("recent") ?? []; } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { } }
            for (int tribe = 0; tribe < 8; tribe++) { int t = tribe; for (int i = 1; i <= 39; i++) {
                // Templates 14 to 25 are skipped here because they are added once, without a
                // tribe, as wildlife below.
                if (i is >= 14 and <= 25) continue;
                int id = i; bool building = i >= 26; AddAsset(building ? AssetKind.Building : AssetKind.Unit, id, t, PackAssetName(id, building ? GameNames.GetBuildingLabelHex(id) : GameNames.GetUnitLabel(id)), building ? "Buildings" : "Units", () => GetUnitSpriteImage(RepresentativeSpriteIndex(id), (byte)t));
            } _catalog.Add(new CatalogAsset { Key = new AssetKey(AssetKind.Unit, 4, t, default, 14), Name = "Capturer", Category = "Units", LoadImage = () => { var image = GetUnitSpriteImage(RepresentativeSpriteIndex(4), (byte)t); return image == null ? null : ImageSourceFromSkImage(image); } }); }
            for (int index = 14; index <= 25; index++) { int id = index; AddAsset(AssetKind.Critter, id, -1, PackAssetName(id, GameNames.GetCritterLabel(id)), "Wildlife", () => GetSpriteImage(RepresentativeSpriteIndex(id))); }
            foreach (var source in _independentAssets.Values)
            {
                var definition = source; var kind = definition.Template is >=14 and <=25 ? AssetKind.Critter : definition.Template >= 26 ? AssetKind.Building : AssetKind.Unit;
                // Custom critters get a single entry with tribe -1, which loads with palette 8;
                // other custom templates get one entry per tribe 0 to 7.
                var tribes = definition.Template is >= 14 and <= 25 ? new[] { -1 } : Enumerable.Range(0, 8);
                foreach (int tribe in tribes)
                {
                    int palette = tribe; _catalog.Add(new CatalogAsset { Key = new AssetKey(kind, definition.Template, palette, definition.Id), Name = definition.Name, IsAuthoredName = true, Category = "Custom assets", LoadImage = () => { var image = GetUnitSpriteImage(RepresentativeSpriteIndex(definition.Template, definition.Id), (byte)(palette < 0 ? 8 : palette), definition.Id); return image == null ? null : ImageSourceFromSkImage(image); } });
                }
            }
            // Tree entries are named and drawn by their id plus 39.
            for (int i = 1; i <= 9; i++) { int id = i; AddAsset(AssetKind.Tree, id, -1, PackAssetName(id + 39, TreeLabels.Get(id)), "Trees & scenery", () => GetSpriteImage(CustomAssetPack.SpriteIndex(id + 39, 0))); }
            for (int i = 1; i <= 30; i++) { int id = i; AddAsset(AssetKind.Item, id, -1, GameNames.GetItemLabel(id), "Items", () => GetSpriteImage(2527 + id)); }
            // The slot count is capped by both the editor limit and the number of whole 1024-byte
            // tiles loaded. Only slots at or above 15 can be grouped as blank.
            for (int slot = 0; slot < Math.Min(ConservativeGameSafeTilesetLimit, (_tiles?.Length ?? 0) / TileByteSize); slot++) { int id = slot; string group = id >= 15 && Blank(id) ? "Reserved / blank" : MapGenerator.TerrainAssetGroup(map.TilesetId, id); AddAsset(AssetKind.Tile, id, -1, $"{group.Split('·')[0].Trim()} {id}", group, () => GetTileImage(id)); }
            FilterAssets();
        }
        private void RefreshAssetUsage(JurassicWar.Core.Maps.PwarMap map)
        {
            void Count(AssetKey key) => _assetUsage[key] = _assetUsage.GetValueOrDefault(key) + 1;
            _assetUsage.Clear();
            // Critters are counted with tribe -1 so their keys match the catalogue's tribe-less
            // wildlife entries.
            foreach (var unit in _currentUnitEntries.Where(IsSpawnable)) if (TryGetAssetKindForUnit(unit, out var kind)) Count(new AssetKey(kind, unit.Id, kind != AssetKind.Critter ? unit.Tribe : -1, unit.AssetId, kind == AssetKind.Unit && unit.Id == 4 && unit.Payload[85] == 14 ? 14 : 0));
            var city = ExtractItems(map); foreach (var item in city) Count(new AssetKey(AssetKind.Item, item.Id, -1));
            // The low bits of each background word, masked by BaseTileIdMask, count as the tile.
            // Bits 11 and up give the tree id, which is counted only when non-zero. For example,
            // word 6149 counts tree 3, since 6149 >> 11 = 3.
            for (int y = 0; y < map.Height; y++) for (int x = 0; x < map.Width; x++) { int word = map.GetBg(x, y); Count(new AssetKey(AssetKind.Tile, word & BaseTileIdMask)); if ((word >> 11) != 0) Count(new AssetKey(AssetKind.Tree, (word >> 11) & 31)); }
        }
        private int AssetUseCount(AssetKey key) => _assetUsage.GetValueOrDefault(key);
        private void AssetFilter_Changed(object sender, RoutedEventArgs e)
        {
            // Setting the filter controls while restoring preferences raises this handler again;
            // the flag stops that nested call.
            if (_libraryFilterBinding) return;
            // Typing in the search box removes the category restriction on search results.
            if (ReferenceEquals(sender, AssetSearch)) _assetSearchCategory = null;
            if (ReferenceEquals(sender, AssetCategoryFilter) && AssetTribeFilter is not null && AssetScopeFilter is not null && TerrainFamilyFilter is not null) {
                // Before switching, stores the tribe, scope and terrain chosen for the category
                // being left.
                if (_lastLibraryCategory >= 0) _libraryCategoryPreferences[_lastLibraryCategory] = new(AssetTribeFilter.SelectedIndex, AssetScopeFilter.SelectedIndex, TerrainFamilyFilter.SelectedItem as string);
                // The category's selected index is cast directly to AssetKind.
                _lastLibraryCategory = AssetCategoryFilter.SelectedIndex; _assetSearchCategory = (AssetKind)_lastLibraryCategory;
                // Restores what was last chosen for the new category, if anything was stored. The
                // finally block resets the flag even if a setter throws.
                if (_libraryCategoryPreferences.TryGetValue(_lastLibraryCategory, out var preferences)) { _libraryFilterBinding = true; try { AssetTribeFilter.SelectedIndex = preferences.Tribe; AssetScopeFilter.SelectedIndex = preferences.Scope; if (preferences.Terrain is not null) TerrainFamilyFilter.SelectedItem = preferences.Terrain; } finally { _libraryFilterBinding = false; } }
            }
            FilterAssets();
        }
        private void ClearAssetSearch_Click(object sender, RoutedEventArgs e) => AssetSearch.Clear();
    }
}
