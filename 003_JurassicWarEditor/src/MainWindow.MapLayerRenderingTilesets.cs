/*
 * Loads, draws and refreshes the selected map in the editor, and deletes the recovery copy of a
 * saved world. RenderMap reads the nine sections of the chosen map and swaps in any stored per-map
 * overrides. It builds a PwarMap from them, picks the tile data and then refreshes the viewport
 * and the side panels. Drawing is split over three image layers: a base picture, a tile overlay
 * (trees, ground items, BI and MO debug boxes) and a units overlay. Each layer is drawn with
 * SkiaSharp and copied into a WriteableBitmap that is kept and reused while its size stays the
 * same. The tileset and palette helpers fill _tiles and _pal, and TryBuildTilePixels and the
 * overlays read them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using AppContextBase = global::System.Windows.Application;
using SysClipboard = System.Windows.Clipboard;
using SysOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SysSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private void DeleteRecoveryCopy(string path)
    {
        try
        {
            // Checked before anything is deleted, so it records whether a recovery copy or its
            // .bak existed at all.
            bool crashCopy = File.Exists(path) || File.Exists(path + ".bak");
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
            // The folders to keep during pruning are the loaded asset pack sources plus the
            // current custom map's pack paths, or none of the latter when there is no custom map.
            string[] roots = _assetPackSources.Values.Concat(_customMapInfo?.AssetPacks.Select(r => r.SourcePath)
                ?? new List<string>()).ToArray();
            // With the housekeeping flag off, pruning always runs at once. With it on, it runs in
            // the background and only when a copy was actually found.
            if (!Fix166Robust.RecoveryHousekeeping)
            {
                RecoveryAssetStore.TryPrune(Path.GetDirectoryName(Path.GetFullPath(path)), roots);
            }
            else if (crashCopy)
            {
                RecoveryAssetStore.PruneInBackground(
                    Path.GetDirectoryName(Path.GetFullPath(path)), roots, false);
            }
        }
        catch (Exception exc) when (WorkspaceStorageError(exc))
        {
            // The world is already saved; failing to remove the recovery copy only warrants a warning.
            WorkspaceStorageWarning("Saved world; old recovery copy could not be removed", exc);
        }
    }

    private void RenderMap()
    {
        // Returns while a document is being bound, so a half-loaded state is never drawn.
        if (_bindingMapDocument) return;
        if ((_mapsArc is null && _documentSections is null) || _pal is null) return;
        if (MapSelect is null || MapSelect.SelectedIndex < 0 || _mapCount <= 0) return;
        // The dropdown is zero-based and map numbers start at 1, so index 0 is map 1.
        int mapNum = MapSelect.SelectedIndex + 1;
        if (mapNum <= 0 || mapNum > _mapCount) return;

        // Without a group table, each map is assumed to take nine consecutive sections. For
        // example, map 3 starts at section 18 and uses sections 18 to 26.
        int baseSection = (_mapGroups is not null && mapNum - 1 < _mapGroups.Count)
            ? _mapGroups[mapNum - 1].StartIndex
            : (mapNum - 1) * 9;
        // Every one of the nine offsets must exist: with 27 sections, map 3 (18 + 8 = 26) passes
        // and map 4 (27 + 8) returns.
        if (baseSection < 0 || baseSection + 8 >= (_documentSections?.Length ?? _mapsArc!.Entries.Count)) return;

        // The section order is fixed. Offsets 0 to 8 are base, gi, ob, oi, om, bi, ev, bg and mo.
        var baseData = ReadDocumentSection(baseSection, 0);
        var rawGi = ReadDocumentSection(baseSection, 1);
        var rawOb = ReadDocumentSection(baseSection, 2);
        var rawOi = ReadDocumentSection(baseSection, 3);
        var rawOm = ReadDocumentSection(baseSection, 4);
        var rawBi = ReadDocumentSection(baseSection, 5);
        var rawEv = ReadDocumentSection(baseSection, 6);
        var rawBg = ReadDocumentSection(baseSection, 7);
        var rawMo = ReadDocumentSection(baseSection, 8);
        // The key joins the source label and the map number, so the same map number from another
        // source keeps its own overrides and resize state.
        string key = $"{_mapSourceLabel}|{mapNum}";
        _currentMapKey = key;
        _currentMapNum = mapNum;
        bool isResized = _resizedMapKeys.Contains(key);
        // An override whose length no longer matches its section is skipped unless the map was resized.
        var giData = rawGi;
        if (_giOverrides?.TryGetValue(key, out var giOv) == true && giOv is not null && rawGi is not null &&
            (isResized || giOv.Length == rawGi.Length))
            giData = giOv;
        var oiData = rawOi;
        if (_oiOverrides?.TryGetValue(key, out var oiOv) == true && oiOv is not null &&
            (isResized || oiOv.Length == rawOi.Length))
            oiData = oiOv;
        var omData = rawOm;
        if (_omOverrides?.TryGetValue(key, out var omOv) == true && omOv is not null &&
            (isResized || omOv.Length == rawOm.Length))
            omData = omOv;
        var obData = rawOb;
        if (_obOverrides?.TryGetValue(key, out var obOv) == true && obOv is not null &&
            (isResized || obOv.Length == rawOb.Length))
            obData = obOv;
        var effectiveBi = rawBi;
        if (_biOverrides?.TryGetValue(key, out var biOv) == true && biOv is not null &&
            (isResized || biOv.Length == rawBi.Length))
            effectiveBi = biOv;
        var bgData = rawBg;
        if (_bgOverrides?.TryGetValue(key, out var bgOv) == true && bgOv is not null &&
            (isResized || bgOv.Length == rawBg.Length))
            bgData = bgOv;
        var effectiveMo = rawMo;
        if (_moOverrides?.TryGetValue(key, out var moOv) == true && moOv is not null &&
            (isResized || moOv.Length == rawMo.Length))
            effectiveMo = moOv;
        // The effective OB and OI bytes, overrides included, are kept for later edits of this map.
        _currentMapOb = obData;
        _currentMapOi = oiData;
        // Missing sections become empty arrays, so PwarMap never receives null. BI is section 5
        // (with its override) and EV section 6, as every other reader takes them.
        var map = new PwarMap(baseData ?? [], giData ?? [], obData ?? [], oiData ?? [], omData ?? [], effectiveBi ?? [], rawEv ?? [], bgData ?? [], effectiveMo ?? []);
        _currentMap = map;
        // Runs right after _currentMap is replaced, so instance data is pruned against the new map
        // before any panel reads it.
        PruneAssetInstances(map);
        _currentMapWidth = map.Width;
        _currentMapHeight = map.Height;
        RebindGroundSelection();
        LogItemDiagnostics(map, oiData ?? []);
        // A manual tileset choice (0 or more) wins over the tileset id stored in the map.
        int tilesetReference = _tilesetOverride >= 0 ? _tilesetOverride : map.TilesetId;
        _tiles = WithPackTiles(GetCachedTerrain(tilesetReference), tilesetReference);
        _tilesSet = tilesetReference;
        SyncHdPreviewToggle();
        _currentUnitEntries = ExtractUnitEntries(map);
        RebuildAssetJumpIndex();
        // The viewport is drawn before the minimap, the asset panel and the overview, so those
        // panels see the new _tiles and unit entries.
        RenderViewport();
        UpdateMinimapPreview();
        BuildAssetsPanel(map);
        SyncActiveAssetTileHighlight();
        UpdateMapOverview();
        UpdateToolContext();
        RefreshStartPanel();
        // Records which edit revision and document generation the summary panels now show.
        _mapSummaryRevision = _mapEditRevision; _mapSummaryGeneration = _mapDocumentGeneration;
        UpdateTileSelectionVisuals();
        UpdateAssetSelectionVisuals();
        UpdateCameraOverlay();
        // The original is captured from the raw sections, not the overrides, so it reflects the
        // data as read.
        CaptureOriginalMapIfNeeded(key, baseData, rawGi, rawOb, rawOi, rawOm, rawBi, rawEv, rawBg, rawMo);
        UpdateLiveCapacityStatus();
        RevalidateSelectedEntry();
        UpdateUndoRedoUi();
    }
    private void SetMapBaseImage(SKBitmap baseBmp)
    {
        try
        {
            if (MapImage is null) return;
            int w = baseBmp.Width;
            int h = baseBmp.Height;

            // The WriteableBitmap is reused while the size matches, which avoids allocating a new
            // one on every render. The base layer uses straight Bgra32, while both overlays use
            // premultiplied Pbgra32.
            WriteableBitmap bmp = _mapBaseBitmap is not null &&
                                 _mapBaseBitmap.PixelWidth == w &&
                                 _mapBaseBitmap.PixelHeight == h
                ? _mapBaseBitmap
                : new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);

            int stride = baseBmp.RowBytes;
            int size = stride * h;
            // Copies the whole SKBitmap straight from its pixel pointer. The buffer size is
            // RowBytes × height, so any row padding is copied too.
            bmp.WritePixels(new Int32Rect(0, 0, w, h), baseBmp.GetPixels(), size, stride);
            _mapBaseBitmap = bmp;
            MapImage.Source = _mapBaseBitmap;
        }
        catch
        {
            // Dropping the cached bitmap makes the next call allocate a fresh one. The slower
            // BitmapFromSkBitmap conversion is then tried once, and its failure is ignored.
            _mapBaseBitmap = null;
            try { if (MapImage is not null) MapImage.Source = BitmapFromSkBitmap(baseBmp); }
            catch { }
        }
    }

    private void SetMapTileOverlayImage(SKBitmap overlayBmp)
    {
        try
        {
            if (MapOverlayImage is null) return;
            // A null overlay clears the layer, which callers use when every tile overlay is
            // switched off.
            if (overlayBmp is null)
            {
                _mapOverlayTilesBitmap = null;
                MapOverlayImage.Source = null;
                return;
            }

            int w = overlayBmp.Width;
            int h = overlayBmp.Height;
            WriteableBitmap bmp = _mapOverlayTilesBitmap is not null &&
                                 _mapOverlayTilesBitmap.PixelWidth == w &&
                                 _mapOverlayTilesBitmap.PixelHeight == h
                ? _mapOverlayTilesBitmap
                : new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);

            int stride = overlayBmp.RowBytes;
            int size = stride * h;
            bmp.WritePixels(new Int32Rect(0, 0, w, h), overlayBmp.GetPixels(), size, stride);
            _mapOverlayTilesBitmap = bmp;
            MapOverlayImage.Source = _mapOverlayTilesBitmap;
        }
        catch
        {
            _mapOverlayTilesBitmap = null;
            try { if (MapOverlayImage is not null) MapOverlayImage.Source = overlayBmp is null ? null : BitmapFromSkBitmap(overlayBmp); }
            catch { }
        }
    }

    private void SetMapUnitsOverlayImage(SKBitmap overlayBmp)
    {
        try
        {
            if (MapUnitsImage is null) return;
            // Null clears the units layer, the same rule as the tile overlay.
            if (overlayBmp is null)
            {
                _mapUnitsOverlayBitmap = null;
                MapUnitsImage.Source = null;
                return;
            }

            int w = overlayBmp.Width;
            int h = overlayBmp.Height;
            WriteableBitmap bmp = _mapUnitsOverlayBitmap is not null &&
                                 _mapUnitsOverlayBitmap.PixelWidth == w &&
                                 _mapUnitsOverlayBitmap.PixelHeight == h
                ? _mapUnitsOverlayBitmap
                : new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);

            int stride = overlayBmp.RowBytes;
            int size = stride * h;
            bmp.WritePixels(new Int32Rect(0, 0, w, h), overlayBmp.GetPixels(), size, stride);
            _mapUnitsOverlayBitmap = bmp;
            MapUnitsImage.Source = _mapUnitsOverlayBitmap;
        }
        catch
        {
            _mapUnitsOverlayBitmap = null;
            try { if (MapUnitsImage is not null) MapUnitsImage.Source = overlayBmp is null ? null : BitmapFromSkBitmap(overlayBmp); }
            catch { }
        }
    }

    /// <summary>
    /// Fills dest with the tile's 32×32 BGRA pixels (4096 bytes) using the current palette. It
    /// returns false when the palette or tiles are missing, a buffer is too small, or tileId falls
    /// outside _tiles. tmp is only used when a flip is asked for.
    /// </summary>
    private bool TryBuildTilePixels(int tileId, bool flipH, bool flipV, byte[] dest, byte[] tmp)
    {
        if (_pal is null || _tiles is null) return false;
        if (dest.Length < 32 * 32 * 4 || tmp.Length < 32 * 32 * 4) return false;

        int tileCount = _tiles.Length / TileBytes;
        if (tileId < 0 || tileId >= tileCount) return false;

        int tileOffset = tileId * TileBytes;
        if (tileOffset + TileBytes > _tiles.Length) return false;

        _pal.ToBgra(_tiles.AsSpan(tileOffset, TileBytes), dest);
        if (!flipH && !flipV) return true;

        // Flipping reads from a copy because reading and writing the same buffer would overwrite
        // pixels that are still needed. With flipH, x = 0 takes source column 31; with flipV, row
        // 0 takes row 31.
        Buffer.BlockCopy(dest, 0, tmp, 0, dest.Length);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                int sx = flipH ? (31 - x) : x;
                int sy = flipV ? (31 - y) : y;
                int srcIdx = (sy * 32 + sx) * 4;
                int dstIdx = (y * 32 + x) * 4;
                dest[dstIdx] = tmp[srcIdx];
                dest[dstIdx + 1] = tmp[srcIdx + 1];
                dest[dstIdx + 2] = tmp[srcIdx + 2];
                dest[dstIdx + 3] = tmp[srcIdx + 3];
            }
        }

        return true;
    }

    private void DrawTileOverlays(SKCanvas canvas, PwarMap map, bool appendDiagnostics)
    {
        if (canvas is null || map is null) return;

        if (_showTrees)
        {
            int treeCount = 0;
            int treeDrawn = 0;
            int treeFallback = 0;
            // The per-value sprite cache has 32 slots because the tree value is five bits (0 to
            // 31). It is rebuilt on every call, so each sprite is fetched at most once per draw.
            var treeSpriteCache = new SKImage[32];
            var treeSpriteReady = new bool[32];

            // LayerTiles166 supplies the tile range to walk, as [start, end) in x and y.
            var layer = LayerTiles166(map);
            int tx0 = layer.Item1, ty0 = layer.Item2, tx1 = layer.Item3, ty1 = layer.Item4;
            for (int gy = ty0; gy < ty1; gy++)
            {
                for (int gx = tx0; gx < tx1; gx++)
                {
                    // Bits 11 to 15 of the BG word hold the tree value. For example, 0x5800 gives
                    // 11, and 0 means there is no tree.
                    int treeVal = (map.GetBg(gx, gy) >> 11) & 0x1F;
                    if (treeVal <= 0) continue;

                    treeCount++;
                    bool drawnSprite = false;
                    if (_unitTrs is not null)
                    {
                        // Values 1 to 9 map through CustomAssetPack.SpriteIndex, and higher values
                        // use 2808 + value, so value 11 gives sprite 2819.
                        int treeSprite = treeVal <= 9
                            ? CustomAssetPack.SpriteIndex(treeVal + 39, 0)
                            : 2808 + treeVal;
                        // An HD sprite takes priority. When one is drawn, the TRS sprite and the
                        // marker are both skipped.
                        if (TryDrawHdSprite(canvas, treeSprite, 255, Guid.Empty, false,
                            gx * 32, gy * 32))
                        {
                            treeDrawn++;
                            continue;
                        }
                        if (!treeSpriteReady[treeVal])
                        {
                            treeSpriteCache[treeVal] = GetSpriteImage(treeSprite);
                            treeSpriteReady[treeVal] = true;
                        }
                        var trsImg = treeSpriteCache[treeVal];
                        if (trsImg is not null)
                        {
                            // The sprite's Ox and Oy offsets move it relative to the tile's
                            // top-left corner, and it keeps its own width and height.
                            var sp = _unitTrs.Sprites[treeSprite];
                            float dx = gx * 32 + sp.Ox;
                            float dy = gy * 32 + sp.Oy;
                            var destRect = new SKRect(dx, dy, dx + sp.Width, dy + sp.Height);
                            canvas.DrawImage(trsImg, destRect);
                            treeDrawn++;
                            drawnSprite = true;
                        }
                    }

                    // With no sprite data, an 18×18 orange square centred in the tile marks the
                    // tree. With the SelectionLayer switch on, shared paints from OverlayPaints166
                    // are used; otherwise a fill paint and a stroke paint are created and disposed
                    // for each tree.
                    if (!drawnSprite)
                    {
                        float centerX = gx * 32 + 16;
                        float centerY = gy * 32 + 16;
                        var markerRect = new SKRect(centerX - 9f, centerY - 9f, centerX + 9f, centerY + 9f);
                        if (MapFix166.SelectionLayer)
                        {
                            canvas.DrawRect(markerRect, OverlayPaints166.Value[0]);
                            canvas.DrawRect(markerRect, OverlayPaints166.Value[1]);
                        }
                        else using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(255, 160, 0, 90) })
                        using (var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = new SKColor(255, 160, 0, 180) })
                        {
                            canvas.DrawRect(markerRect, fill);
                            canvas.DrawRect(markerRect, stroke);
                        }
                        treeFallback++;
                    }
                }
            }
            // The tree counts are added to the property text only when the caller asks and
            // MapFix166.DiagLog is off. The overlay-only render passes false here.
            if (appendDiagnostics && !MapFix166.DiagLog)
            {
                try
                {
                    PropText.Text += $"\nTree extras: total={treeCount}, sprites={treeDrawn}, markers={treeFallback}";
                }
                catch { }
            }
        }

        if (_showItems)
        {
            DrawGroundItems(canvas, map, appendDiagnostics);
        }

        int x0, y0, x1, y1;
        ValueTuple<int, int, int, int> tileLayer = LayerTiles166(map);
        x0 = tileLayer.Item1;
        y0 = tileLayer.Item2;
        x1 = tileLayer.Item3;
        y1 = tileLayer.Item4;

        if (_showBiDebug)
        {
            for (int gy = y0; gy < y1; gy++)
            {
                for (int gx = x0; gx < x1; gx++)
                {
                    // Any non-zero BI value gets a red 32-pixel tile outline.
                    if (map.GetBi(gx, gy) == 0) continue;
                    float px = gx * 32;
                    float py = gy * 32;
                    var rect = new SKRect(px, py, px + 32, py + 32);
                    if (MapFix166.SelectionLayer)
                        canvas.DrawRect(rect, OverlayPaints166.Value[2]);
                    else using (var paint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(255, 0, 0, 160) })
                        canvas.DrawRect(rect, paint);
                }
            }
        }

        if (_showMoDebug)
        {
            for (int gy = y0; gy < y1; gy++)
            {
                for (int gx = x0; gx < x1; gx++)
                {
                    if (map.GetMo(gx, gy) == 0) continue;
                    float px = gx * 32;
                    float py = gy * 32;
                    // MO boxes are inset 4 pixels, so they still show inside a BI outline on the
                    // same tile.
                    var rect = new SKRect(px + 4, py + 4, px + 32 - 4, py + 32 - 4);
                    if (MapFix166.SelectionLayer)
                        canvas.DrawRect(rect, OverlayPaints166.Value[3]);
                    else using (var paint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(255, 255, 0, 160) })
                        canvas.DrawRect(rect, paint);
                }
            }
        }
    }

    private void DrawUnitsOverlay(SKCanvas canvas, PwarMap map)
    {
        if (!_showUnits || canvas is null || map is null) return;
        var units = ExtractUnits(map);
        // The visible window is set by the overlay render while it draws. When it is null, every
        // unit is drawn.
        SKRect? window = _layerWindow166;
        foreach (var u in units)
        {
            if (window.HasValue &&
                !window.Value.Contains(u.Xpx, u.Ypx)) continue;
            if (_useUnitSprites && _unitTrs is not null)
            {
                int sidx = u.Id;
                // Unit ids start at 1, so id n uses slot n − 1 of UnitSpriteIndex. Id 0 and ids
                // past the table fall through to the circle marker.
                if (sidx > 0 && sidx - 1 < UnitSpriteIndex.Length)
                {
                    int si = RepresentativeSpriteIndex(sidx, u.AssetId, u.ExplicitOriginal);
                    // The order is an HD sprite, then the asset or original sprite at its Ox and
                    // Oy offset, then a circle.
                    if (TryDrawHdSprite(canvas, si, u.Tribe, u.AssetId, u.ExplicitOriginal,
                        u.Xpx, u.Ypx)) continue;
                    var img = GetAssetUnitSpriteImage(si, u.Tribe, u.AssetId, u.ExplicitOriginal);
                    if (img is not null)
                    {
                        var sp = AssetSprite(si, u.AssetId, u.ExplicitOriginal);
                        float dx = u.Xpx + sp.Ox;
                        float dy = u.Ypx + sp.Oy;
                        var destRect = new SKRect(dx, dy, dx + sp.Width, dy + sp.Height);
                        canvas.DrawImage(img, destRect);
                        continue;
                    }
                }
            }
            // A tribe number past the colour table gets translucent white.
            var color = u.Tribe < _tribeColors.Length ? _tribeColors[u.Tribe] : new SKColor(255, 255, 255, 160);
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color };
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = SKColors.Black };
            float r = 8;
            // The 8-pixel circle is placed with its bounding box starting at the unit's pixel
            // position, so the centre is 8 pixels right of and below it.
            float cx = u.Xpx + r;
            float cy = u.Ypx + r;
            canvas.DrawCircle(cx, cy, r, paint);
            canvas.DrawCircle(cx, cy, r, stroke);
        }
    }

    private void RenderTileOverlayOnly()
    {
        try
        {
            if (_currentMap is null) return;
            if (OverlayRenderDeferred166(tiles: true)) return;

            // With all four tile overlays off, the layer is cleared instead of drawing an empty
            // bitmap.
            if (!_showTrees && !_showItems && !_showBiDebug && !_showMoDebug)
            {
                SetMapTileOverlayImage(null);
                return;
            }

            // Overlay size is the render region scaled and rounded up. For example, a width of
            // 100.5 at scale 2 gives 201 pixels.
            int scaledWidth = (int)Math.Ceiling(_renderRegion.Width * _renderScale);
            int scaledHeight = (int)Math.Ceiling(_renderRegion.Height * _renderScale);
            if (scaledWidth <= 0 || scaledHeight <= 0) return;

            var overlayBmp = LayerBitmap166(ref _tileLayerBitmap166, scaledWidth, scaledHeight);
            try
            {
                using var canvas = new SKCanvas(overlayBmp);
                canvas.Clear(SKColors.Transparent);
                TransformViewport(canvas);
                // The window is set only while drawing and is cleared in finally, so later draw
                // calls made elsewhere are not clipped by a stale window.
                _layerWindow166 = LayerWindow166();
                try { DrawTileOverlays(canvas, _currentMap, false); }
                finally { _layerWindow166 = null; }
                canvas.Flush();
                SetMapTileOverlayImage(overlayBmp);
            }
            finally { if (!MapFix166.VisibleLayers) overlayBmp.Dispose(); }
        }
        catch { }
    }

    private void RenderUnitsOverlayOnly()
    {
        try
        {
            if (_currentMap is null) return;
            if (OverlayRenderDeferred166(tiles: false)) return;

            if (!_showUnits)
            {
                SetMapUnitsOverlayImage(null);
                return;
            }

            int scaledWidth = (int)Math.Ceiling(_renderRegion.Width * _renderScale);
            int scaledHeight = (int)Math.Ceiling(_renderRegion.Height * _renderScale);
            if (scaledWidth <= 0 || scaledHeight <= 0) return;

            // Uses the same size rule and bitmap reuse as the tile overlay, but keeps its own
            // stored bitmap.
            var overlayBmp = LayerBitmap166(ref _unitLayerBitmap166, scaledWidth, scaledHeight);
            try
            {
                using var canvas = new SKCanvas(overlayBmp);
                canvas.Clear(SKColors.Transparent);
                TransformViewport(canvas);
                _layerWindow166 = LayerWindow166();
                try { DrawUnitsOverlay(canvas, _currentMap); }
                finally { _layerWindow166 = null; }
                canvas.Flush();
                SetMapUnitsOverlayImage(overlayBmp);
            }
            finally { if (!MapFix166.VisibleLayers) overlayBmp.Dispose(); }
        }
        catch { }
    }

    /// <summary>
    /// Redraws one edited tile in the base bitmap without a full render when that is possible.
    /// </summary>
    private void UpdateBaseTileVisual(int tileX, int tileY, ushort bgRaw)
    {
        try
        {
            if (_mapBaseBitmap is null) return;
            // When QueueDirtyTile166 takes the tile, it is handled by that queue and nothing is
            // written here.
            if (QueueDirtyTile166(tileX, tileY)) return;

            // Away from 1:1 zoom the tile is not patched in place; the viewport is re-rendered instead.
            if (_renderScale != 1d)
            {
                QueueViewportRender();
                return;
            }

            // Tile coordinates become bitmap coordinates relative to the render region. For
            // example, tile 10 with region X 256 gives 320 − 256 = 64.
            int dx = tileX * 32 - (int)_renderRegion.X;
            int dy = tileY * 32 - (int)_renderRegion.Y;
            // A tile that lies partly outside the bitmap is skipped rather than clipped.
            if (dx < 0 || dy < 0) return;
            if (dx + 32 > _mapBaseBitmap.PixelWidth) return;
            if (dy + 32 > _mapBaseBitmap.PixelHeight) return;

            // Only the tile-id bits of the BG word are used. Both flips stay false, so any flip
            // bits in bgRaw are not applied by this patch.
            int tileIndex = bgRaw & BaseTileIdMask;
            bool flipH = false;
            bool flipV = false;
            if (!TryBuildTilePixels(tileIndex, flipH, flipV, _tilePreviewBuffer, _tilePreviewTemp)) return;

            var rect = new Int32Rect(dx, dy, 32, 32);
            // The stride is 32 × 4 bytes and the buffer offset is 0, matching the 32×32 BGRA
            // layout that TryBuildTilePixels fills.
            _mapBaseBitmap.WritePixels(rect, _tilePreviewBuffer, 32 * 4, 0);
        }
        catch { }
    }

    /// <summary>
    /// Returns tile bytes for a tileset id, or the checker pattern when the archive is missing, the
    /// section index is out of range, or the data is not a whole number of tiles.
    /// </summary>
    private byte[] LoadTileset(int tilesetId)
    {
        if (_tilesArc is null) return MakeCheckerTiles();
        int[] tileMap = TileIndexMap;
        int sectionIndex = 0;
        // An id outside TileIndexMap falls back to section 0 instead of failing.
        if (tilesetId >= 0 && tilesetId < tileMap.Length) sectionIndex = tileMap[tilesetId];
        if (sectionIndex < 0 || sectionIndex >= _tilesArc.Entries.Count) return MakeCheckerTiles();
        var entry = _tilesArc.Entries[sectionIndex];
        var decoded = _tilesArc.ReadEntryBytes(entry);
        if (decoded.Length % TileBytes == 0) return decoded;
        return MakeCheckerTiles();
    }

    /// <summary>
    /// Builds 2048 fallback tiles in which bytes 48 and 8 alternate as a checkerboard. Adding i to
    /// x + y shifts the phase for every other tile, so neighbouring tiles do not line up.
    /// </summary>
    private static byte[] MakeCheckerTiles()
    {
        byte[] tiles = new byte[TileBytes * 2048];
        for (int i = 0; i < 2048; i++)
        {
            for (int p = 0; p < TileBytes; p++)
            {
                int x = p % 32;
                int y = p / 32;
                tiles[i * TileBytes + p] = (byte)((((x + y + i) & 1) == 0) ? 48 : 8);
            }
        }
        return tiles;
    }

    private void PopulateTilesetDropdown()
    {
        if (TilesetSelect is null) return;
        var items = new List<string> { "Auto (from map)" };
        if (_tilesArc is not null)
        {
            // Lists at most the first seven TileIndexMap entries whose section exists in the
            // archive. Item 0 is always "Auto (from map)".
            foreach (int myIdx in TileIndexMap.Take(7))
            {
                if (myIdx >= _tilesArc.Entries.Count) continue;
                // The label uses the first position of that section value in TileIndexMap, so
                // repeated values would share a label.
                items.Add($"Terrain {Array.IndexOf(TileIndexMap, myIdx) + 1}");
            }
        }
        TilesetSelect.ItemsSource = items.ToArray();
        if (TilesetSelect.SelectedIndex < 0) TilesetSelect.SelectedIndex = 0;
    }

    private async void TilesetSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingDocument || _currentMap is null || string.IsNullOrEmpty(_currentMapKey)) return;
        // Item 0 means Auto, and item n selects tileset n − 1.
        if (TilesetSelect.SelectedIndex > 0)
        {
            int tilesetId = TilesetSelect.SelectedIndex - 1;
            // A real change is stored in the map's properties through ApplyMapPropertiesAsync
            // rather than as a display override.
            if (_currentMap.TilesetId != tilesetId)
            {
                // While a terrain conversion is running, the request is refused and the dropdown
                // is reset to the map's tileset.
                if (_terrainPropertyWork is not null)
                {
                    StudioStatus.Text = TerrainConversionBusy;
                    SyncTilesetSelection();
                    return;
                }
                try
                {
                    await ApplyMapPropertiesAsync(
                        BuildMapDetailsData() with { Terrain = tilesetId });
                }
                catch (Exception exception) when (
                    exception is InvalidDataException or ArgumentException)
                {
                    MessageBox.Show(this, exception.Message,
                        "Cannot change tileset", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                finally
                {
                    // Always resets the dropdown to the map's stored tileset, whether the change
                    // succeeded, failed or threw, so the control never shows a tileset the map
                    // lacks.
                    SyncTilesetSelection();
                }
                return;
            }
        }
        // Auto, or picking the map's current tileset, clears the manual override and redraws with
        // map.TilesetId.
        _tilesetOverride = -1;
        RenderMap();
        UpdateDocumentStatus();
    }

    private void SyncTilesetSelection()
    {
        if (TilesetSelect is null || _currentMap is null) return;
        // Setting _loadingDocument makes the SelectionChanged handler return at its first check,
        // so setting the index here does not start another change. The previous value is restored,
        // so nesting keeps an outer load flag.
        bool previous = _loadingDocument;
        try { _loadingDocument = true; TilesetSelect.SelectedIndex = _currentMap.TilesetId + 1; }
        finally { _loadingDocument = previous; }
    }

    private void LoadPaletteFromTrc()
    {
        // The main palette comes from entry 4 of the palette archive, so archives with five or
        // fewer entries leave the palette unchanged.
        if (_palArc is null || _palArc.Entries.Count <= 4) return;
        var palEntry = _palArc.Entries[4];
        var raw = _palArc.ReadEntryBytes(palEntry);
        _mainPalBytes = raw;
        // Data made of whole 768-byte blocks is split into that many banks (1536 bytes gives 2).
        // Any other length is offered as a single bank.
        _palBankCount = raw.Length % 768 == 0 ? raw.Length / 768 : 1;

        string[] banks = Enumerable.Range(0, _palBankCount).Select(i => $"Bank {i}").ToArray();
        PalSelect.ItemsSource = banks;
        if (PalSelect.SelectedIndex < 0) PalSelect.SelectedIndex = 0;

        ApplyPaletteBank();
    }

    // The chosen bank becomes the palette; tribe colours and cached sprites are refreshed after it.
    private void ApplyPaletteBank()
    {
        // _mainPalBytes is only set by LoadPaletteFromTrc, so this must run after it has
        // succeeded.
        _pal = PwarPalette.FromMainPalBank(_mainPalBytes!, PalSelect.SelectedIndex);
        UpdateTribeColorsFromPalette();
        // Sprites were cached with the old colours, so the cache is cleared after the tribe
        // colours change.
        ClearSpriteCache();
    }
}
