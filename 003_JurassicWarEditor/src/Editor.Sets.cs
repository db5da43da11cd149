using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using static JurassicWar.Core.Maps.CustomAssetPack;

namespace JurassicWar.Editor;

/// <summary>
/// The artwork editor for terrain tiles: pick one tile of the set and edit its
/// pixels and its HD artwork.
/// </summary>
public sealed partial class AssetPackStudio
{
    /// <summary>
    /// Moves every pixel of the selected tile to where <paramref name="map"/>
    /// sends it (given x, y and the side of the square).
    /// </summary>
    /// <remarks>
    /// HD artwork of the tile's own (128x128, not automatic) is moved the same
    /// way, so the two stay together. Automatic HD is made again from the
    /// transformed pixels.
    /// </remarks>
    private void TransformTile(System.Func<int, int, int, (int X, int Y)> map)
    {
        var p = CurrentTilePixels();
        if (p == null) return;
        var npx = new byte[1024];

        var set = TileSetIndex;

        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                var m = map(x, y, 32);
                // The map must send every cell to a different cell inside the square. If two cells
                // share a target, one pixel is overwritten and another target keeps zero.
                npx[m.Y * 32 + m.X] = p[y * 32 + x];
            }

        InterfaceHd newHd = null;
        var old = CustomTile(set, _tileSelected);
        // 98304 bytes is 128x128 RGBA (65536) followed by a 2-byte-per-pixel plane (32768). Only
        // HD of exactly that size that is not automatic gets moved. Automatic HD is left out here,
        // and ApplyTileArt makes it again because the old pixels now differ.
        if (old?.Hd?.Data.Length == 98304 &&
            !AutoHdArt.IsAutomaticTile(old.Hd.Data, old.Pixels, _palette.Colors))
        {
            var src = old.Hd.Data;
            var dst = new byte[src.Length];
            for (var y = 0; y < 128; y++)
                for (var x = 0; x < 128; x++)
                {
                    var m = map(x, y, 128);
                    var from = y * 128 + x;
                    var to = m.Y * 128 + m.X;
                    System.Buffer.BlockCopy(src, from * 4, dst, to * 4, 4);
                    // The 2-byte plane is moved with the same map as the RGBA plane so the two
                    // stay aligned. For example, the pixel at (1, 0) takes RGBA bytes 4..7 and
                    // plane bytes 65538..65539.
                    System.Buffer.BlockCopy(src, 65536 + from * 2, dst, 65536 + to * 2, 2);
                }
            newHd = new InterfaceHd { Data = dst, Length = dst.Length };
        }

        CommitTileArt(npx, newHd != null
            ? "The tile and its HD artwork were transformed together."
            : null, false, newHd);
    }

    /// <summary>
    /// Opens the selected tile in the HD painter: its own HD artwork when it has
    /// some, else the HD art shown for it, else automatic HD made from its pixels.
    /// Null when no tile is selected.
    /// </summary>
    internal HdPainterWindow OpenTileHdPainter()
    {
        if (_tileSelected < 0 || CurrentTilePixels() is not { } pixels) return null;
        var set = TileSetIndex;
        var tile = _tileSelected;
        var array = CustomTile(set, tile)?.Hd;
        byte[] hd;
        if (array?.Data.Length == 98304)
            hd = [.. array.Data];
        else if (TileHdRgba(set, tile, pixels) is { Length: >= 65536 } found)
        {
            // Found art holds only the 65536-byte RGBA plane, so it is padded to 98304 with a
            // zeroed second plane.
            hd = new byte[98304];
            System.Buffer.BlockCopy(found, 0, hd, 0, 65536);
        }
        else
            hd = [.. AutoHdArt.ForTile(pixels, _palette.Colors).Data];
        // This records the tile the painter was opened on. ApplyTileHd refuses a result once the
        // selection differs.
        _tileHdOpen = (set, tile);
        var window = new HdPainterWindow(_palette, $"Terrain {set + 1} · tile {tile}", HdPainterWindow.ArtKind.Tile, hd, 128, 128,
            pixels, 32, 32, 0, 0);
        if (IsVisible) window.Owner = this;
        LinkTileHdPainter(window, set, tile, [.. pixels]);
        return window;
    }

    /// <summary>
    /// The HD painter's result, committed as one step while the tile it was
    /// opened on is still the selected one. When the painter made a Classic
    /// tile as well, the tile's pixels come from it.
    /// </summary>
    internal bool ApplyTileHd(HdPainterWindow window)
    {
        var result = window.ResultData;
        if (result == null || _tileHdOpen is not { } open ||
            open.Item1 != TileSetIndex || open.Item2 != _tileSelected ||
            CurrentTilePixels() is not { } current) return false;
        // It is cleared before committing, so a second apply of the same window returns false.
        _tileHdOpen = null;
        CommitTileArt([.. window.ResultClassic ?? current], window.ResultClassic != null
            ? "HD artwork painted, and the Classic tile was made from it."
            : "HD artwork painted. The game's HD view shows it; Classic keeps the tile's pixels.", false,
            new InterfaceHd { Data = result, Length = result.Length });
        return true;
    }

    /// <summary>Opens the HD painter as a dialog and applies what was painted.</summary>
    private void PaintTileHd()
    {
        // Nothing opens while the tile painter is busy or no tile is selected.
        if (_tilePainter.Busy || OpenTileHdPainter() is not { } window) return;
        if (window.ShowDialog() == true && window.HasChanges)
        {
            ApplyTileHd(window);
            return;
        }
        // It is cleared on cancel or when nothing changed, so a stale ApplyTileHd cannot apply.
        _tileHdOpen = null;
    }

    /// <summary>
    /// Shows the selected tile in the open map with its eight neighbours, drawn
    /// with <paramref name="pixels"/>. Returns the cell it was found at, or null.
    /// </summary>
    internal System.ValueTuple<int, int>? ShowTileInMap(byte[] pixels)
    {
        _tilePreviewMap.Source = null;
        if (pixels == null || _tileSelected < 0 || MapTilesProvider?.Invoke() is not { } map ||
            map.Item1 != TileSetIndex || TileBankProvider?.Invoke(map.Item1) is not { } bank)
        {
            _tilePreviewMapInfo.Text = "In the open map: open a map with this terrain set to see the tile with its neighbours.";
            return null;
        }
        var (set, width, height, index) = map;

        // The last search is reused while it still holds, so a drag does not
        // scan the map on every stroke.
        (int X, int Y)? found = null;
        var key = (set, width, height, _tileSelected);
        var known = false;
        if (_tileMapCell is { } last && last.Item1 == key)
        {
            // A remembered cell is reused only while it is inside the map and still holds the
            // tile. A remembered miss is reused only during a stroke.
            known = last.Item2 is { } seen
                ? seen.Item1 < width && seen.Item2 < height && index(seen.Item1, seen.Item2) == _tileSelected
                : _tileStroke != null;
            if (known) found = last.Item2;
        }

        if (!known)
        {
            _tileMapScans++;
            // The first pass leaves out the map's outer ring, so a cell with
            // neighbours on every side is preferred.
            for (var pass = 0; pass < 2 && found == null; pass++)
            {
                // Pass 0 scans 1..width-2 and 1..height-2. On a map one or two cells wide it finds
                // nothing, and pass 1 scans every cell.
                var edge = pass == 0 ? 1 : 0;
                for (var y = edge; y < (pass == 0 ? height - 1 : height) && found == null; y++)
                    for (var x = edge; x < (pass == 0 ? width - 1 : width); x++)
                        if (index(x, y) == _tileSelected)
                        {
                            found = (x, y);
                            // This break leaves only the x loop; the y loop stops through its
                            // found == null test.
                            break;
                        }
            }
            _tileMapCell = (key, found);
        }

        if (found is not { } cell)
        {
            _tilePreviewMapInfo.Text = $"In the open map: tile {_tileSelected} is not used.";
            return null;
        }

        // During a stroke the classic 96x96 sheet is drawn even in HD view.
        if (_tileHdView.IsChecked == true && _tileStroke == null)
        {
            var full = new byte[384 * 384 * 4];
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    // At the map's edge the clamped neighbour repeats the edge cell. For example,
                    // at x = 0 the left column shows cell 0 again.
                    var px = System.Math.Clamp(cell.X + dx, 0, width - 1);
                    var py = System.Math.Clamp(cell.Y + dy, 0, height - 1);
                    var idx = index(px, py);
                    // Pixels come from the pixels being edited, then the pack's tile, then the
                    // bank's 1024-byte slice. If the slice would run past the bank's end, the
                    // result is null and that ninth is left zero.
                    var tp = idx == _tileSelected ? pixels
                        : CustomTile(set, idx)?.Pixels
                        ?? ((idx + 1) * 1024 <= bank.Length ? bank.AsSpan(idx * 1024, 1024).ToArray() : null);
                    if (tp == null) continue;
                    // A tile without matching HD is shown as its pixels scaled 4x.
                    var hdxr = TileHdRgba(set, idx, tp) ?? TileRgba4(tp);
                    for (var row = 0; row < 128; row++)
                        System.Buffer.BlockCopy(hdxr, row * 512, full, (((dy + 1) * 128 + row) * 384 + (dx + 1) * 128) * 4, 512);
                }
            _tilePreviewMap.Source = RgbaBitmap(full, 384, 384);
            _tilePreviewMapInfo.Text = $"In the open map at {cell.X}, {cell.Y}, with its neighbours:";
        }
        else
        {
            var sheet = new byte[96 * 96 * 4];
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var px = System.Math.Clamp(cell.X + dx, 0, width - 1);
                    var py = System.Math.Clamp(cell.Y + dy, 0, height - 1);
                    var idx = index(px, py);
                    var tp = idx == _tileSelected ? pixels
                        : CustomTile(set, idx)?.Pixels
                        ?? ((idx + 1) * 1024 <= bank.Length ? bank.AsSpan(idx * 1024, 1024).ToArray() : null);
                    if (tp == null) continue;
                    for (var y = 0; y < 32; y++)
                        for (var x = 0; x < 32; x++)
                        {
                            var c = _palette.Colors[tp[y * 32 + x]];
                            // The sheet is filled directly in BGRA order, so no swap through
                            // RgbaBitmap is needed.
                            var op = (((dy + 1) * 32 + y) * 96 + (dx + 1) * 32 + x) * 4;
                            sheet[op] = c.B; sheet[op + 1] = c.G; sheet[op + 2] = c.R; sheet[op + 3] = 255;
                        }
                }

            var bitmap = BitmapSource.Create(96, 96, 96, 96, PixelFormats.Bgra32,
                null, sheet, 96 * 4);
            bitmap.Freeze();
            _tilePreviewMap.Source = bitmap;
            _tilePreviewMapInfo.Text = $"In the open map at {cell.X}, {cell.Y}, with its neighbours:";
        }
        return cell;
    }

    /// <summary>
    /// The tile's 128x128 HD artwork as RGBA: the pack's own when it was made
    /// for these <paramref name="pixels"/>, else the game's own HD art when the
    /// pixels are the original tile's, else null.
    /// </summary>
    internal byte[] TileHdRgba(int set, int tile, byte[] pixels)
    {
        if (tile < 0) return null;
        var custom = CustomTile(set, tile);
        // The pack's HD is used only when it was stored with these same pixels. Only the RGBA
        // plane, the first 65536 bytes, is returned.
        if (custom is { Hd: { } ch } &&
            custom.Pixels.AsSpan().SequenceEqual(pixels) && ch.Data.Length >= 65536)
            return ch.Data.AsSpan(0, 65536).ToArray();
        var original = OriginalTile(set, tile);
        // The game's HD art applies only when the pixels equal the original tile's. A null
        // provider gives null.
        if (original != null && original.AsSpan().SequenceEqual(pixels))
            return HdTileProvider?.Invoke(set, tile);
        return null;
    }

    /// <summary>Builds a WPF bitmap out of RGBA pixels (components swapped
    /// to BGRA, frozen).</summary>
    private static BitmapSource RgbaBitmap(byte[] rgba, int w, int h)
    {
        var bgra = new byte[w * h * 4];
        for (var i = 0; i < w * h; i++)
        {
            // R and B are swapped for Bgra32; G and alpha keep their places.
            bgra[i * 4] = rgba[i * 4 + 2];
            bgra[i * 4 + 1] = rgba[i * 4 + 1];
            bgra[i * 4 + 2] = rgba[i * 4];
            bgra[i * 4 + 3] = rgba[i * 4 + 3];
        }
        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bgra, w * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The tile's pixels as 128x128 RGBA, each pixel filled to 4x4.
    /// </summary>
    private byte[] TileRgba4(byte[] pixels)
    {
        var rgba = new byte[65536];
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                // Each source pixel fills a 4x4 block. For example, HD pixel (5, 9) takes tile
                // pixel (1, 2).
                var c = _palette.Colors[pixels[(y / 4) * 32 + x / 4]];
                var op = (y * 128 + x) * 4;
                rgba[op] = c.R; rgba[op + 1] = c.G; rgba[op + 2] = c.B; rgba[op + 3] = 255;
            }
        return rgba;
    }

    /// <summary>
    /// A 128x128 HD tile repeated three by three (384x384).
    /// </summary>
    private static BitmapSource Tiled3Hd(byte[] hd)
    {
        var rgb = new byte[384 * 384 * 4];
        for (var y = 0; y < 384; y++)
            System.Buffer.BlockCopy(hd, (y % 128) * 512, rgb, y * 384 * 4, 512);
        for (var y = 0; y < 384; y++)
        {
            // Then the first 512 bytes of each 1536-byte row are copied to offsets 512 and 1024.
            System.Buffer.BlockCopy(rgb, y * 1536, rgb, y * 1536 + 512, 512);
            System.Buffer.BlockCopy(rgb, y * 1536, rgb, y * 1536 + 1024, 512);
        }
        return RgbaBitmap(rgb, 384, 384);
    }

    /// <summary>
    /// A 32x32 tile repeated three by three (96x96) in the palette's colours.
    /// </summary>
    private BitmapSource Tiled3(byte[] pixels)
    {
        var bgra = new byte[96 * 96 * 4];
        for (var y = 0; y < 96; y++)
            for (var x = 0; x < 96; x++)
            {
                var c = _palette.Colors[pixels[(y % 32) * 32 + x % 32]];
                var op = (y * 96 + x) * 4;
                bgra[op] = c.B; bgra[op + 1] = c.G; bgra[op + 2] = c.R; bgra[op + 3] = 255;
            }
        var bitmap = BitmapSource.Create(96, 96, 96, 96, PixelFormats.Bgra32, null, bgra, 96 * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Keeps the selected tile's new pixels, without new HD artwork.</summary>
    private void CommitTile(byte[] pixels, string status)
        => CommitTileArt(pixels, status, false, null);

    /// <summary>
    /// Keeps a tile's new art: written into the pack, the pack marked changed
    /// and the tile's choice redrawn.
    /// </summary>
    private void CommitTileArt(byte[] pixels, string status, bool makeHd, InterfaceHd withHd = null)
    {
        // Pixel arrays other than 32x32 (1024 bytes) are ignored.
        if (_tileSelected < 0 || pixels.Length != 1024) return;
        var tile = _tileSelected;
        ApplyTileArt(_pack, TileSetIndex, tile, pixels, makeHd, withHd);
        Changed();
        RefreshTileChoice(tile);
        if (status != null) _status.Text = status;
        // With Auto on, every committed tile is shown in the running test.
        _tileLive?.Committed();
    }

    /// <summary>
    /// Stores <paramref name="pixels"/> in the tile <paramref name="tile"/> of
    /// <paramref name="pack"/>, raising the pack to version 8 when it has tiles
    /// and to version 10 when any of them has HD artwork.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>
    /// <paramref name="withHd"/> becomes the tile's HD artwork;
    /// <paramref name="makeHd"/> gives it automatic HD made from the pixels.
    /// </item>
    /// <item>
    /// Automatic HD artwork made from other pixels is made again from the new
    /// ones; artwork of the tile's own is kept.
    /// </item>
    /// <item>
    /// Pixels equal to the original tile's drop the tile from the pack, unless
    /// it carries HD artwork, which it keeps.
    /// </item>
    /// </list>
    /// </remarks>
    private void ApplyTileArt(CustomAssetPack pack, int set, int tile, byte[] pixels, bool makeHd, InterfaceHd withHd)
    {
        if (pixels.Length != 1024) return;
        var original = OriginalTile(set, tile);
        var i = pack.Tiles?.FirstOrDefault(t => t.Set == set && t.Tile == tile);
        // HD counts as automatic only when it was made from the stored pixels and those differ
        // from the new ones. Then it is made again from the new pixels. The tile's own HD is never
        // replaced here.
        var isDefault = withHd == null && i?.Hd != null && !i.Pixels.AsSpan().SequenceEqual(pixels) &&
            AutoHdArt.IsAutomaticTile(i.Hd.Data, i.Pixels, _palette.Colors);
        if (makeHd || isDefault || withHd != null)
        {
            if (i == null) (pack.Tiles ??= []).Add(i = new TerrainTile { Set = set, Tile = tile, Pixels = pixels });
            i.Pixels = pixels;
            i.Hd = withHd ?? AutoHdArt.ForTile(pixels, _palette.Colors);
        }
        // When the pixels equal the original, the entry is dropped. It is added back only if it
        // carries HD, which may move it to the end of the list. With no entry and original pixels,
        // nothing is added.
        if (original != null && original.AsSpan().SequenceEqual(pixels))
        {
            if (i != null) pack.Tiles.Remove(i);
            if (i?.Hd != null)
            {
                i.Pixels = pixels;
                if (!pack.Tiles.Contains(i)) pack.Tiles.Add(i);
            }
        }
        else if (i != null) i.Pixels = pixels;
        else (pack.Tiles ??= []).Add(new TerrainTile { Set = set, Tile = tile, Pixels = pixels });
        // The version is only raised, never lowered, even when tiles or HD are removed.
        if (pack.Tiles?.Count > 0)
            pack.Version = System.Math.Max(pack.Version, 8);
        if (pack.Tiles?.Any(t => t.Hd != null) == true)
            pack.Version = System.Math.Max(pack.Version, 10);
    }

    /// <summary>
    /// Loads an image file as the open tile's HD artwork (128x128). With
    /// <paramref name="withClassic"/> the Classic tile is made from it as well;
    /// otherwise the tile keeps its pixels. The conversion runs off the UI thread.
    /// </summary>
    private async void ImportTileHd(bool withClassic, string chosen = null)
    {
        if (_tileSelected < 0 || CurrentTilePixels() is not { } current) return;
        var path = chosen;
        if (path == null)
        {
            var dialog = new OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
            if (dialog.ShowDialog(this) != true) return;
            path = dialog.FileName;
        }
        // Selection, palette and a copy of the pixels are taken before the await. The background
        // work and the later check then use the values from the start.
        var set = TileSetIndex;
        var tile = _tileSelected;
        var palette = _palette;
        var keep = current.ToArray();
        try
        {
            _status.Text = "Converting the tile image…";
            var (pixels, hd) = await Task.Run(() =>
            {
                var source = AssetImageImporter.Read(path, default);
                // Without Classic, and when Scale gives 1 for 32x32, the image is read at classic
                // size and upscaled. The square check is skipped in that case.
                var scaled = !withClassic && ArtworkScaling.Scale(source, 32, 32) == 1;
                if (!scaled && ArtworkScaling.AspectDiffers(source.PixelWidth, source.PixelHeight, 128, 128))
                    throw new System.IO.InvalidDataException(
                        $"The image is {source.PixelWidth} × {source.PixelHeight} px. Ground must fill the whole tile, so the HD tile needs a square image (128 × 128 or larger); crop it first. Nothing was changed.");
                var rgba = scaled
                    ? AutoHdArt.RgbaFromClassicSize(ArtworkScaling.Rgba(source), 32, 32, true)
                    : StraightRgba(ReadSized(source, 128, 128));
                // 16384 = 128 x 128 pixels. Every alpha is set to 255, so the HD ground is opaque.
                for (var i = 0; i < 16384; i++) rgba[i * 4 + 3] = 255;
                var saved = keep;
                if (withClassic)
                {
                    saved = new IndexedSpriteConverter(palette).ClassicFromHd(rgba, 32, 32, true, out _);
                    // Converter values 0 and 1 are not kept: the tile's earlier pixel stays there.
                    for (var i = 0; i < 1024; i++)
                        if (saved[i] <= 1) saved[i] = keep[i];
                }
                return (saved, InterfaceHd.FromRgba(rgba, 32, 32, null));
            });
            // The selection may have changed during the await; the result is dropped rather than
            // written to another tile.
            if (TileSetIndex != set || _tileSelected != tile)
            {
                _status.Text = "The tile changed during conversion. Import again for the intended tile.";
                return;
            }
            var t = CustomTile(set, tile);
            // This is stored directly, not through ApplyTileArt. The tile keeps its HD even when
            // the pixels equal the original.
            if (t == null) (_pack.Tiles ??= []).Add(t = new TerrainTile { Set = set, Tile = tile, Pixels = pixels });
            t.Pixels = pixels;
            t.Hd = hd;
            _pack.Version = System.Math.Max(_pack.Version, 10);
            Changed();
            RefreshTileChoice(tile);
            _status.Text = withClassic
                ? "HD tile imported: kept as HD artwork (128 × 128) and made the Classic tile from it."
                : "HD artwork added to the tile. The game's HD view (1.12.135.0 or newer) shows it; Classic keeps the tile's pixels.";
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.IO.InvalidDataException
            or System.UnauthorizedAccessException or System.ArgumentException or System.OverflowException or InvalidOperationException)
        {
            _status.Text = exception.Message;
        }
    }

    /// <summary>
    /// Removes the open tile's own HD artwork: the HD view then shows the tile's
    /// pixels.
    /// </summary>
    internal void RemoveTileHd()
    {
        if (_tileSelected < 0 || CustomTile(TileSetIndex, _tileSelected) is not { Hd: not null } i) return;
        // HD is cleared first, so ApplyTileArt sees a tile without HD and drops it when its pixels
        // equal the original.
        i.Hd = null;
        CommitTile([.. i.Pixels], null);
        // Asked after the commit, which is what drops the tile.
        _status.Text = CustomTile(TileSetIndex, i.Tile) == null
            ? "HD artwork removed. The tile was the same as the original, so it uses the original artwork again."
            : "HD artwork removed: the HD view shows this tile's pixels.";
    }

    /// <summary>Saves the open tile's HD artwork as a 128x128 PNG image: the
    /// pack's own, else the game's own HD art, else automatic HD made from the
    /// pixels. Returns the path written, or null.</summary>
    internal string ExportTileHd(string chosen = null)
    {
        if (CurrentTilePixels() is not { } pixels) return null;
        string from;
        var rgba = TileHdRgba(TileSetIndex, _tileSelected, pixels);
        if (rgba != null)
            from = CustomTile(TileSetIndex, _tileSelected)?.Hd != null ? "this pack's HD artwork" : "the game's own HD art";
        else
        {
            // Only the RGBA plane, the first 65536 bytes, is written.
            rgba = AutoHdArt.ForTile(pixels, _palette.Colors).Data.AsSpan(0, 65536).ToArray();
            from = "automatic HD made from the pixels";
        }
        var path = chosen;
        if (path == null)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "PNG image|*.png",
                FileName = $"terrain{TileSetIndex + 1}-tile{_tileSelected}-hd.png"
            };
            if (dialog.ShowDialog(this) != true) return null;
            path = dialog.FileName;
        }
        SaveRgbaPng(path, rgba, 128, 128);
        _status.Text = "HD tile exported as PNG (128 × 128, " + from + ").";
        return path;
    }

    /// <summary>Writes RGBA pixels to a PNG file.</summary>
    internal static void SaveRgbaPng(string path, byte[] rgba, int w, int h)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(RgbaBitmap(rgba, w, h)));
        // File.Create overwrites an existing file.
        using var stream = System.IO.File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// The tile's pixels as HD art (4x upscale), raising the pack to version 10.
    /// </summary>
    internal void MakeTileHdFromPixels()
    {
        if (_tileSelected < 0 || CurrentTilePixels() is not { } pixels) return;
        var group = TileSetIndex;
        var tile = _tileSelected;
        var custom = CustomTile(group, tile);
        if (custom == null) (_pack.Tiles ??= []).Add(custom = new TerrainTile { Set = group, Tile = tile, Pixels = [.. pixels] });
        // HD is made from the stored pixels; a new entry copies the current ones.
        custom.Hd = AutoHdArt.ForTile(custom.Pixels, _palette.Colors);
        _pack.Version = System.Math.Max(_pack.Version, 10);
        Changed();
        RefreshTileChoice(tile);
        _status.Text = "HD artwork made from the tile's pixels (128 × 128, 4x upscale). The game's HD view (1.12.135.0 or newer) shows it; Classic keeps the pixels."
                     + (OriginalTile(group, tile)?.SequenceEqual(custom.Pixels) == true
                         ? "\nSame pixels as the original tile: Classic is unchanged. The game's HD view draws this pack's HD artwork for it when it has one, else the game's own HD art." : "");
    }

    /// <summary>Removes the custom tile, putting the original artwork back.</summary>
    private void RestoreTile()
    {
        if (_tileSelected < 0 || CustomTile(TileSetIndex, _tileSelected) is not { } custom) return;
        _pack.Tiles.Remove(custom);
        Changed();
        RefreshTileChoice(custom.Tile);
        _status.Text = "The tile uses its original artwork again.";
    }
}
