using System.IO;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    // The game's HD view draws from a separate artwork pack, `HD\roster.jwhd`. The studio offers
    // the same view: with the toggle on, the map's ground tiles draw from the pack over the
    // original artwork.

    // The placed ground items of a map: their sprite where the roster has one, else a small
    // marker square. With `appendDiagnostics` the counts are added to the properties text.
    private void DrawGroundItems(SKCanvas canvas, PwarMap map, bool appendDiagnostics = false) {
        int total = 0, sprites = 0, markers = 0;
        SKRect? layer = _layerWindow166;
        foreach (var item in ExtractItems(map)) {
            // Items whose cell corner lies outside the layer window are neither drawn nor counted.
            if (layer is { } bounds && !bounds.Contains(item.X * 32, item.Y * 32)) continue;
            total++;
            bool drawn = false;
            if (_unitTrs is not null) {
                int sprite = ItemBaseIndex + item.Id + 1;
                // When an HD sprite is drawn, the roster sprite and the marker are both skipped.
                if (TryDrawHdSprite(canvas, sprite, 255, Guid.Empty, false, item.X * 32, item.Y * 32)) {
                    sprites++;
                    continue;
                }
                var image = GetSpriteImage(sprite, default(Guid));
                if (image is not null) {
                    var frame = _unitTrs.Sprites[sprite];
                    float left = item.X * 32 + frame.Ox, top = item.Y * 32 + frame.Oy;
                    canvas.DrawImage(image, new SKRect(left, top, left + frame.Width, top + frame.Height), null);
                    sprites++;
                    drawn = true;
                }
            }
            if (!drawn) {
                // This is a 12x12 square centred in the item's cell. An item at (3, 2) covers x
                // 106..118 and y 74..86.
                float cx = item.X * 32 + 16, cy = item.Y * 32 + 16;
                var rect = new SKRect(cx - 6, cy - 6, cx + 6, cy + 6);
                using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(0, 200, 255, 90) };
                using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = new SKColor(0, 200, 255, 180) };
                canvas.DrawRect(rect, fill);
                canvas.DrawRect(rect, stroke);
                markers++;
            }
        }
        if (appendDiagnostics) {
            // A failure to update the text is ignored, so drawing still completes.
            try { PropText.Text += $"\nGround items: total={total}, sprites={sprites}, markers={markers}"; }
            catch { }
        }
    }

    // Smooth scaling for the HD artwork, shared by every draw.
    private static SKPaint HdPaint => _hdPaint ??= new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = false };

    private bool HdPreviewActive => _hdPreviewWanted && EnsureHdPack() is not null;

    // `HD/roster.jwhd` of the open game folder, or null when it carries no usable art pack
    // (no pack at all on a plain install, which is not a problem and draws the original
    // artwork silently). `_hdPackProblem` says why when there is a pack that did not load.
    // The pack is opened once per folder and kept for the session; the only thing that
    // changes it is the game itself rewriting the file, which `IsCurrent` notices and
    // answers by reopening. The file is looked at no more than once every two seconds.
    private JurassicWar.Render.HdArtPack? EnsureHdPack() {
        string? folder = _gameDataDirectory;
        if (folder is null) { DropHdPack(); _hdPackProblem = "No game folder is selected."; return null; }
        bool sameFolder = string.Equals(folder, _hdPackFolder, StringComparison.OrdinalIgnoreCase);
        long now = Environment.TickCount64;
        // Within two seconds on the same folder, the last answer stands, null included.
        if (sameFolder && now - _hdPackChecked < 2000) return _hdPack;
        _hdPackChecked = now;
        if (sameFolder && _hdPack is not null) {
            if (_hdPack.IsCurrent()) return _hdPack;
            DropHdPack();                       // the game rebuilt it for new artwork
        } else if (sameFolder && File.Exists(JurassicWar.Render.HdArtPack.PackPath(folder)) == _hdPackExisted) {
            return null;                        // known, and nothing changed on disk
        }
        _hdPackFolder = folder;
        // Recorded so the check above can tell when the file's presence has changed.
        _hdPackExisted = File.Exists(JurassicWar.Render.HdArtPack.PackPath(folder));
        _hdPack?.Dispose();
        _hdPack = JurassicWar.Render.HdArtPack.TryOpen(folder, out _hdPackProblem);
        return _hdPack;
    }

    private void DropHdPack() {
        _hdPack?.Dispose();
        _hdPack = null;
        // With the folder forgotten, the next check opens the pack afresh instead of returning the
        // throttled answer.
        _hdPackFolder = null;
        ClearHdCache();
    }

    private void ClearHdCache() {
        if (_hdCache is not null) {
            foreach (var item in _hdCache.Values) {
                item.Image?.Dispose();
                item.Shadow?.Dispose();
            }
            _hdCache.Clear();
        }
        _hdCacheBytes = 0;
        // The base grass comes from the pack, so it is dropped along with the cache.
        _hdBaseGrass = null;
    }

    // Tiles and generated item sprites alike, one byte budget and one least-recently-used
    // order, so the cache cannot grow without bound while a map is studied.
    private void CacheHd((int Kind, int Pack, uint A, uint B) key, HdImage item) {
        // Estimated at 4 bytes a pixel, so a 128x128 image costs 65,536. A null image still costs
        // 64, so tiles without usable art stay cached and are counted.
        item.Bytes = item.Image is null ? 64L
                   : (long)item.Image.Width * item.Image.Height * 4
                     + (item.Shadow is null ? 0L : (long)item.Shadow.Width * item.Shadow.Height * 4);
        item.Use = ++_hdCacheClock;
        _hdCache[key] = item;
        _hdCacheBytes += item.Bytes;
        // Trimming starts only past the budget and goes down to three quarters of it, so a full
        // cache is not trimmed on every insert.
        if (_hdCacheBytes <= HdPreviewCacheBudgetBytes) return;
        // Oldest use first. ToArray takes a snapshot, so entries can be removed inside the loop.
        foreach (var old in _hdCache.OrderBy(p => p.Value.Use).ToArray()) {
            if (_hdCacheBytes <= HdPreviewCacheBudgetBytes * 3 / 4) break;
            // The entry just added is never evicted, even when it alone exceeds the budget.
            if (!ReferenceEquals(old.Value, item)) {
                _hdCache.Remove(old.Key);
                _hdCacheBytes -= old.Value.Bytes;
                old.Value.Image?.Dispose();
                old.Value.Shadow?.Dispose();
            }
        }
    }

    // One preference for every map the studio opens, in the studio's own settings file.
    private void ReadHdPreviewSetting() {
        // Read once per session. Later calls keep the in-memory value.
        if (_hdPreviewSettingRead) return;
        _hdPreviewSettingRead = true;
        if (Fix166Robust.SettingsStore) {
            // Anything other than "off", a missing key included, means on.
            _hdPreviewWanted = StudioSettingsFile.GetString(SettingsPath, "hdPreview") != "off";
            return;
        }
        try {
            if (File.Exists(SettingsPath)) {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(SettingsPath));
                // A value that is not a JSON string leaves the preference unchanged, as does an
                // unreadable or malformed file.
                if (parsed is not null && parsed.TryGetValue("hdPreview", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
                    _hdPreviewWanted = value.GetString() != "off";
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
    }

    // Writes only the one key. A failure to save is not raised (a read-only settings folder
    // is a fact about the machine).
    private void SaveHdPreviewSetting() {
        if (Fix166Robust.SettingsStore) {
            try { StudioSettingsFile.Set(SettingsPath, "hdPreview", _hdPreviewWanted ? "on" : "off"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                        or ArgumentException or NotSupportedException) {
                StudioLog.Note("The HD preview setting could not be saved", ex);
            }
            return;
        }
        // Only the one key is rewritten, so everything else in the file survives the toggle.
        try {
            // A file holding JSON null is treated as empty. A malformed file throws and is left as
            // it is, not replaced.
            var doc = File.Exists(SettingsPath)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(SettingsPath))
                  ?? new Dictionary<string, System.Text.Json.JsonElement>()
                : new Dictionary<string, System.Text.Json.JsonElement>();
            doc["hdPreview"] = System.Text.Json.JsonSerializer.SerializeToElement(_hdPreviewWanted ? "on" : "off");
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The text goes to a temporary file that is then moved over the old one, so an
            // interrupted write leaves the previous file whole.
            string temp = SettingsPath + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(doc, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, SettingsPath, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
    }

    private void SyncHdPreviewToggle() {
        ReadHdPreviewSetting();
        if (HdArtToggle is null) return;
        EnsureHdDensityMenu();
        // Setting IsChecked raises HdArtToggle_Changed, which this flag turns away, so syncing
        // never saves. Restoring the old value keeps an outer call's guard.
        bool guard = _loadingHdToggle;
        _loadingHdToggle = true;
        try {
            var pack = EnsureHdPack();
            HdArtToggle.IsEnabled = pack is not null;
            // With no pack the box shows unchecked, but the stored preference is kept.
            HdArtToggle.IsChecked = pack is not null && _hdPreviewWanted;
            HdArtToggle.ToolTip = pack is not null
                ? HdArtTip169
                : "The selected game folder has no usable HD art pack (HD\\roster.jwhd), so the map shows the original artwork.";
        } finally {
            _loadingHdToggle = guard;
        }
    }

    private void HdArtToggle_Changed(object sender, System.Windows.RoutedEventArgs e) {
        if (_loadingHdToggle) return;
        // Until the stored setting has been read, the first change reads it rather than
        // taking the control's untouched state.
        if (Fix169Editor.HdSetting && !_hdPreviewSettingRead) { ReadHdPreviewSetting(); return; }
        // An indeterminate state counts as off.
        _hdPreviewWanted = HdArtToggle.IsChecked == true;
        SaveHdPreviewSetting();
        if (_currentMap is not null) RenderViewport();
    }

    // The viewport's draw scale: never above 1:1 without the HD preview; with it, up to 4x,
    // capped so the rendered region stays within the pixel budget.
    private double ViewportScale(double zoom, double regionWidth, double regionHeight) {
        if (zoom <= 1 || !HdPreviewActive) return Math.Min(1, zoom);
        // This is the largest scale whose square times the region's area fits the pixel budget. A
        // 1000x1000 region under a 4,000,000-pixel budget allows 2.
        double budget = Math.Sqrt(HdPreviewPixelBudget / Math.Max(1, regionWidth * regionHeight));
        // Never below 1 once zoomed in, so a region larger than the budget still draws at 1:1.
        return Math.Max(1, Math.Min(Math.Min(zoom, HdPreviewMaxScale), budget));
    }

    // Draws the map's ground for `region`. With the HD preview on and the view zoomed in, the
    // original artwork is first rendered into a bitmap of its own and scaled with the HD
    // filter; the pack's ground tiles then draw over it cell by cell.
    private void DrawTerrain(SKCanvas canvas, JurassicWar.Core.Maps.PwarMap map, SKRect region) {
        var renderer = GetCachedRenderer(_pal!, _tiles);
        bool hd = HdPreviewActive;
        // The native artwork is drawn unscaled into its own bitmap, then scaled as one image with
        // HdPaint's filter.
        if (hd && _renderScale > 1) {
            int left = (int)region.Left, top = (int)region.Top;
            // Rounded up so a fractional region edge is still covered. Black fills whatever the
            // renderer leaves.
            int width = (int)Math.Ceiling(region.Width);
            int height = (int)Math.Ceiling(region.Height);
            using var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var pixels = new SKCanvas(bitmap)) {
                pixels.Clear(SKColors.Black);
                // Moves the region's top-left corner to the bitmap origin.
                pixels.Translate(-left, -top);
                renderer.DrawRegion(pixels, map, region);
            }
            canvas.DrawBitmap(bitmap, new SKRect(left, top, left + width, top + height), HdPaint);
        } else {
            renderer.DrawRegion(canvas, map, region);
        }
        // HD tiles are drawn only for tilesets 0 to 6.
        if (!hd || _tilesSet is < 0 or >= 7) return;

        // The ground art for each visible cell from the current tileset, drawn over the native
        // pixels in the cell's own 32x32 square. Null leaves the native pixels.
        for (int my = Math.Max(0, (int)region.Top / 32); my < Math.Min(map.Height, (int)Math.Ceiling(region.Bottom / 32f)); my++)
            for (int mx = Math.Max(0, (int)region.Left / 32); mx < Math.Min(map.Width, (int)Math.Ceiling(region.Right / 32f)); mx++) {
                // Only the low 11 bits select the tile, 0 to 2047.
                var art = HdTile(map.GetBg(mx, my) & BaseTileIdMask);
                if (art is not null) {
                    canvas.DrawImage(art, new SKRect(mx * 32, my * 32, mx * 32 + 32, my * 32 + 32), HdPaint);
                    _hdTileDraws++;
                }
            }
    }

    // The HD rendition of a native ground tile for the current tileset, or null to draw the
    // native pixels. The pack's art is used only when the pack admits it for the tile's exact
    // native pixels; decoded results are cached.
    private SKImage? HdTile(int tile) {
        var pack = _hdPack;
        byte[]? native = _tiles;
        var pal = _pal;
        // Native tiles are 1024 bytes each (32x32 palette indices). A tile past the end of
        // `_tiles` has no native pixels to check against.
        if (pack is null || native is null || pal is null || tile is < 0 or >= ConservativeGameSafeTilesetLimit
            || (tile + 1) * TileByteSize > native.Length) return null;
        // Each tileset has a block of 591 pack entries starting at
        // 2855. Tileset 2, tile 5 is 2855 + 2 * 591 + 5.
        int index = HdArtPack.TerrainBase + _tilesSet * HdArtPack.TerrainTiles + tile;
        var nativeTile = native.AsSpan(tile * TileByteSize, TileByteSize);
        // At density 4 a tile the studio holds its own 128-pixel art for draws from that art,
        // as long as the map's native pixels are still the ones the art was made for.
        if (pack.Density == 4 && _packTileHd.TryGetValue((_tilesSet, tile), out var verified) && native.AsSpan(tile * TileByteSize, TileByteSize).SequenceEqual(verified.Native)) {
            // Kind 3 keys carry the CRC of the held art, so different art never reuses an older
            // image.
            var key = (3, index, HdArtPack.Crc32(verified.Art128), 0u);
            if (_hdCache.TryGetValue(key, out var pack128)) { pack128.Use = ++_hdCacheClock; return pack128.Image; }
            // Only the first 128*128*4 = 65,536 bytes form the image.
            pack128 = new HdImage { Image = HdArtPack.ToImage(verified.Art128.AsSpan(0, 128 * 128 * 4).ToArray(), 128, 128) };
            CacheHd(key, pack128);
            return pack128.Image;
        }
        // Nothing is cached here, so a tile the pack has no entry for costs only this lookup.
        if (!pack.Has(index)) return null;
        uint fingerprint = HdTileCrc166(tile, nativeTile);     // part of the key and verified on a miss
        var cacheKey = (1, index, fingerprint, 0u);
        // A hit moves the entry to the newest end of the eviction order.
        if (_hdCache.TryGetValue(cacheKey, out var item)) { item.Use = ++_hdCacheClock; return item.Image; }
        // The entry is cached even when no image results, so a rejected or placeholder tile is not
        // read and checked again on every draw.
        item = new HdImage();
        if (pack.Admits(index, 32, 32, 0, 0, nativeTile)) {
            var art = pack.Read(index, true);
            // Art must be square at the pack density, for example 64x64 at density 2. Otherwise
            // the native pixels show.
            if (art is not null && art.Width == 32 * pack.Density && art.Height == art.Width
                && !IsPlaceholderTile(art, pack.Density)) {
                GroundTone(art, nativeTile, pal, pack.Density);
                // A matching overlay entry is laid over the art; without one, the cliff seams are
                // evened out and translucent pixels over native grass are filled with the
                // tileset's plain grass.
                byte[] pixels = art.Rgba;
                // Overlay entries use the same per-tileset block layout, starting at 6992.
                var overlay = pack.Read(6992 + _tilesSet * HdArtPack.TerrainTiles + tile, true);
                if (overlay is not null && overlay.Width == art.Width && overlay.Height == art.Height) {
                    pixels = Over(art.Rgba, overlay.Rgba);
                } else {
                    var grass = HdBaseGrass(pack, pal);
                    if (grass is not null && grass.Length == pixels.Length) {
                        int scale = pack.Density, cell = 32 * scale;
                        // The seam and grass passes work on a copy of the art's buffer.
                        pixels = (byte[])pixels.Clone();
                        CliffSeams(pixels, nativeTile, pal, scale, grass);
                        for (int y = 0; y < cell; y++)
                            for (int x = 0; x < cell; x++) {
                                int i = (y * cell + x) * 4;
                                if (pixels[i + 3] != 255) {
                                    // Each art pixel maps back to its native pixel. At scale 4,
                                    // art pixel (70, 9) reads native (17, 2), which is index 81.
                                    var colour = pal.Colors[nativeTile[(y / scale) * 32 + x / scale]];
                                    if (colour.G > colour.R + 8 && colour.G > colour.B + 8) {
                                        int a = pixels[i + 3];
                                        // This is a rounded blend onto grass. Colour 200 at alpha
                                        // 128 over grass 100 gives (25600 + 12700 + 127) / 255 =
                                        // 150.
                                        for (int c = 0; c < 3; c++) pixels[i + c] = (byte)((pixels[i + c] * a + grass[i + c] * (255 - a) + 127) / 255);
                                        pixels[i + 3] = 255;
                                    }
                                }
                            }
                    }
                }
                item.Image = HdArtPack.ToImage(pixels, art.Width, art.Height);
            }
        }
        CacheHd(cacheKey, item);
        return item.Image;
    }

    // The current tileset's plain grass tile at the pack's density, or null when the pack has
    // no fully opaque art admitted for it. Kept until the tileset changes.
    private byte[]? HdBaseGrass(HdArtPack pack, PwarPalette palette) {
        // A null result is cached too, so a tileset without usable grass is not looked up again
        // until the tileset changes.
        if (_hdBaseGrass is { } cached && cached.Tileset == _tilesSet) return cached.Grass;
        byte[]? grass = null;
        int basePack = _tilesSet == 0 ? 129 : 391, baseIndex = HdArtPack.TerrainBase + _tilesSet * HdArtPack.TerrainTiles + basePack;
        if (_tiles is not null && (basePack + 1) * TileByteSize <= _tiles.Length
            && pack.Admits(baseIndex, 32, 32, 0, 0, _tiles.AsSpan(basePack * TileByteSize, TileByteSize))
            && pack.Read(baseIndex, true) is { } baseArt && baseArt.Width == 32 * pack.Density && baseArt.Height == baseArt.Width) {
            bool flat = true;
            // Every alpha byte must be 255.
            for (int i = 3; i < baseArt.Rgba.Length && flat; i += 4) flat = baseArt.Rgba[i] == 255;
            if (flat) {
                GroundTone(baseArt, _tiles.AsSpan(basePack * TileByteSize, TileByteSize), palette, pack.Density);
                grass = baseArt.Rgba;
            }
        }
        _hdBaseGrass = (_tilesSet, grass);
        return grass;
    }

    // Evens out the translucent band along the sides of a tile's art. Where a side lies next
    // to native pixels that are not grass, the pixels before the first nearly opaque one take
    // its alpha, and its colour too where they are faint or differ much in brightness from it.
    // With `grass` given, translucent pixels of non-grass cells with at least six grass cells
    // around them are then blended onto the grass.
    internal static void CliffSeams(byte[] rgba, ReadOnlySpan<byte> native, PwarPalette palette, int scale, byte[]? grass) {
        // Weights 2:5:1 plus 8, so a luma is never below 8.
        int Luma(byte[] bg, int bi) => bg[bi] * 2 + bg[bi + 1] * 5 + bg[bi + 2] + 8;
        int size = 32 * scale, run = 2 * scale;
        // Whether each native pixel is grass-green
        var drawn = new bool[1024];
        for (int i = 0; i < 1024; i++) {
            var col = palette.Colors[native[i]];
            drawn[i] = col.G > col.R + 8 && col.G > col.B + 8;
        }
        for (int edge = 0; edge < 4; edge++)
            for (int a = 0; a < size; a++) {
                // The art pixel at depth `by` from this edge, at position `a` along it
                int At(int by) => ((edge < 2 ? edge == 1 ? size - 1 - by : by : a) * size + (edge < 2 ? a : edge == 3 ? size - 1 - by : by)) * 4;
                bool visible = false;
                // Only the native cells within one step of this position along the side, and
                // within two of the side itself, decide whether this line is worked on. If all of
                // them are grass, the band stays as drawn.
                for (int c = a / scale - 1; c <= a / scale + 1 && !visible; c++)
                    for (int b = 0; b < 2 && !visible; b++) {
                        int n = edge < 2 ? c : edge == 3 ? 31 - b : b, o = edge < 2 ? (edge == 1 ? 31 - b : b) : c;
                        if (n >= 0 && n < 32 && o >= 0 && o < 32 && !drawn[o * 32 + n])
                            visible = true;
                    }
                if (!visible) continue;
                int z = 0;
                while (z < run && rgba[At(z) + 3] < 240) z++;
                if (z == 0 || z == run) continue;
                int lite = At(z), dark = Luma(rgba, lite);
                for (int i = 0; i < z; i++) {
                    int from = At(i), s = Luma(rgba, from);
                    // With a reference luma of 400, pixels below 300 or above 533 take its colour.
                    // Alpha is copied whatever the luma.
                    if (rgba[from + 3] < 16 || s * 4 < dark * 3 || s * 3 > dark * 4) { rgba[from] = rgba[lite]; rgba[from + 1] = rgba[lite + 1]; rgba[from + 2] = rgba[lite + 2]; }
                    rgba[from + 3] = rgba[lite + 3];
                }
            }
        if (grass is null || grass.Length != rgba.Length) return;
        for (int cy = 0; cy < 32; cy++)
            for (int cx = 0; cx < 32; cx++) {
                if (drawn[cy * 32 + cx]) continue;
                int neighbours = 0;
                // The 5x5 window includes the cell itself, but that cell is not grass, so at most
                // 24 neighbours count.
                for (int n = -2; n <= 2; n++)
                    for (int o = -2; o <= 2; o++) {
                        int x = cx + o, y = cy + n;
                        if (x >= 0 && x < 32 && y >= 0 && y < 32 && drawn[y * 32 + x]) neighbours++;
                    }
                if (neighbours < 6) continue;
                // Each native cell covers scale x scale art pixels. At scale 4, cell (3, 1) is art
                // columns 12..15 and rows 4..7.
                for (int by = cy * scale; by < cy * scale + scale; by++)
                    for (int bx = cx * scale; bx < cx * scale + scale; bx++) {
                        int i = (by * size + bx) * 4, a = rgba[i + 3];
                        if (a == 255) continue;
                        for (int c = 0; c < 3; c++) rgba[i + c] = (byte)((rgba[i + c] * a + grass[i + c] * (255 - a) + 127) / 255);
                        rgba[i + 3] = 255;
                    }
            }
    }
}
