/*
 * Turns palette-indexed sprite and tile bytes into cached SkiaSharp images, decodes unit records
 * from the map's object pool, and drives the selection and camera overlays drawn over the map
 * image. Sprite and tile images are stored in one cache keyed by asset Guid plus an integer whose
 * high flag bits tell plain, recoloured, explicit-original and tile entries apart. Unit entries
 * come from a linked list in the OB block whose head pointer sits in GI, and they feed a per-kind
 * jump index that cycles through matching entries. The camera origin lives as two little-endian
 * 16-bit pixel values in GI; edits are written both into a per-map override copy and back into the
 * map's own GI array, then the overlays are refreshed.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Schema;
using JurassicWar.Core;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the asset's sprite as an image, or null when sheet or palette is missing, the index
    /// is out of range, the sprite is empty, or anything throws.
    /// </summary>
    private SKImage? GetAssetSpriteImage(int spriteIndexZeroBased, Guid asset, bool explicitOriginal)
    {
        try
        {
            if (_unitTrs is null || _pal is null) return null;
            var sheet = _unitTrs;
            if (spriteIndexZeroBased < 0 || spriteIndexZeroBased >= sheet.Sprites.Count) return null;

            // The 0x01000000 bit keeps explicit-original images apart from normal ones for the
            // same index; without it the two would share a cache slot.
            var spriteKey = spriteIndexZeroBased | (explicitOriginal ? 0x01000000 : 0);
            if (TryGetCachedSprite((asset, spriteKey), out var cached)) return cached;

            var s = AssetSprite(spriteIndexZeroBased, asset, explicitOriginal);
            if (s.Width == 0 || s.Height == 0) return null;

            byte[] pixels = AssetPixels(spriteIndexZeroBased, asset, explicitOriginal);
            var rgba = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                var pi = pixels[i];
                int o = i * 4;
                // Index 0 is fully transparent and index 1 is drawn as black at alpha 90; every
                // other index takes its palette colour at full alpha.
                if (pi == 0) { rgba[o] = rgba[o + 1] = rgba[o + 2] = rgba[o + 3] = 0; continue; }
                if (pi == 1) { rgba[o] = rgba[o + 1] = rgba[o + 2] = 0; rgba[o + 3] = 90; continue; }
                var c = _pal.Colors[pi];
                // Written in B, G, R, A order to match the Bgra8888 layout declared below.
                rgba[o] = c.B; rgba[o + 1] = c.G; rgba[o + 2] = c.R; rgba[o + 3] = 255;
            }

            var info = new SKImageInfo(s.Width, s.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var data = SKData.CreateCopy(rgba);
            var img = SKImage.FromPixels(info, data);
            CacheSprite((asset, spriteKey), img);
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tile images are cached against one tile byte array; when _tiles has been replaced by another
    /// array (reference comparison), every cached tile image is removed and disposed so stale
    /// graphics are not reused.
    /// </summary>
    private void DropStaleTileImages()
    {
        if (_tileImageBank == _tiles) return;
        _tileImageBank = _tiles;
        // Tile entries are those with an empty Guid and the 0x04000000 bit; ToArray snapshots the
        // keys so the dictionary can be changed inside the loop.
        foreach (var held in _spriteCache.Keys.Where(k => k.Item1 == Guid.Empty && (k.Item2 & 0x04000000) != 0).ToArray())
        {
            var stale = _spriteCache[held];
            _spriteCache.Remove(held);
            _spriteCacheUse?.Remove(held);
            // The last-used key is cleared too, so no later lookup shortcut can return a disposed
            // image.
            if (_lastSpriteCacheKey is { } last && last == held) _lastSpriteCacheKey = null;
            if (stale is { } s)
            {
                _assetImages.Remove(s);
                s.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds a 32x32 image for one tile, returning null when tiles or palette are missing, the id
    /// is out of range or anything throws.
    /// </summary>
    private SKImage? GetTileImage(int tileId)
    {
        try
        {
            if (_tiles is null || _pal is null) return null;
            // Must run before the cache lookup so a lookup after a tile-bank swap cannot hit an
            // image built from the old bytes.
            DropStaleTileImages();

            // Integer division ignores a trailing partial tile; the offset check below guards the
            // last tile as well.
            var count = _tiles.Length / TileByteSize;
            if (tileId < 0 || tileId >= count) return null;

            var key = (Guid.Empty, tileId | 0x04000000);
            if (TryGetCachedSprite(key, out var cached)) return cached;

            var offset = tileId * TileByteSize;
            if (offset + TileByteSize > _tiles.Length) return null;

            // The buffer always holds a full 32x32 tile, and only TileByteSize bytes are copied
            // into its start.
            var raw = new byte[32 * 32];
            Array.Copy(_tiles, offset, raw, 0, TileByteSize);

            var rgba = new byte[32 * 32 * 4];
            _pal.ToBgra(raw.AsSpan(), rgba);

            var info = new SKImageInfo(32, 32, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var data = SKData.CreateCopy(rgba);
            var img = SKImage.FromPixels(info, data);
            CacheSprite(key, img);
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts a colour only when all five tests pass: saturation at least 0.35, value at least
    /// 0.12, hue between 80 and 160, and green above both red and blue by at least 10. For example
    /// (90, 95, 40) fails the red test because 95 is below 90 + 10.
    /// </summary>
    private static bool IsUnitTeamGreen(byte r, byte g, byte b)
    {
        RgbToHsv(r, g, b, out double hue, out double sat, out double val);
        if (sat < 0.35) return false;
        if (val < 0.12) return false;
        if (hue < 80 || hue > 160) return false;
        if (g < r + 10) return false;
        if (g < b + 10) return false;
        return true;
    }

    /// <summary>
    /// Convenience overload that never asks for the explicit-original sprite.
    /// </summary>
    private SKImage? GetUnitSpriteImage(int spriteIndexZeroBased, byte tribe, Guid asset = default)
    {
        return GetAssetUnitSpriteImage(spriteIndexZeroBased, tribe, asset, false);
    }

    /// <summary>
    /// Like GetAssetSpriteImage, but can replace the team-colour palette indices with the tribe's
    /// own colours before building the image.
    /// </summary>
    private SKImage? GetAssetUnitSpriteImage(int spriteIndexZeroBased, byte tribe, Guid asset, bool explicitOriginal)
    {
        try
        {
            if (_unitTrs is null || _pal is null) return null;
            var sheet = _unitTrs;
            if (spriteIndexZeroBased < 0 || spriteIndexZeroBased >= sheet.Sprites.Count) return null;

            var manifest = _customMapInfo;
            // A colour from the custom map's tribe rules takes priority over the built-in tribe
            // palette rows.
            var tribeRgb = manifest?.TribeRules?.FirstOrDefault(x => x.Slot == tribe)?.ColorRgb;
            // Recolouring happens when the map defines a colour for this tribe, or for a built-in
            // tribe from 1 up to _tribeColors.Length - 1 other than 8.
            bool recolor = tribeRgb.HasValue || (tribe > 0 && tribe != 8 && tribe < _tribeColors.Length);
            // Recoloured keys pack the tribe into bits 16 and up plus the 0x02000000 flag; sprite
            // 5 for tribe 3 gives 0x02030005. Unrecoloured keys are the bare index, the same key
            // GetAssetSpriteImage uses, so either method may return an image the other cached.
            int key = recolor ? (spriteIndexZeroBased | (tribe << 16) | 0x02000000) : spriteIndexZeroBased;
            if (explicitOriginal) key |= 0x01000000;
            if (TryGetCachedSprite((asset, key), out var cached)) return cached;

            var s = AssetSprite(spriteIndexZeroBased, asset, explicitOriginal);
            if (s.Width == 0 || s.Height == 0) return null;

            byte[] pixels = AssetPixels(spriteIndexZeroBased, asset, explicitOriginal);
            var rgba = new byte[pixels.Length * 4];

            // Only palette indices 0xC0 to 0xC3 that actually occur in this sprite are marked for
            // replacement.
            var recolorIndex = new bool[256];
            if (recolor)
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    var pi = pixels[i];
                    if (pi > 1 && pi < _pal.Colors.Length && pi >= 0xC0 && pi <= 0xC3)
                        recolorIndex[pi] = true;
                }
            }

            // Lazily prepares the tribe colours from the palette the first time a recolour is
            // needed.
            if (recolor && !_tribePaletteReady)
                UpdateTribeColorsFromPalette();

            var recolorTable = new (byte B, byte G, byte R)[256];
            var recolorHas = new bool[256];
            // Each marked index is read from a row shifted by four entries per tribe; for tribe 2,
            // index 0xC1 reads palette entry 0xC9.
            if (recolor && tribe < 8)
            {
                int levels = Math.Min(256, _pal.Colors.Length);
                for (int pi = 0; pi < levels; pi++)
                {
                    if (!recolorIndex[pi]) continue;

                    PaletteColorToRgb(_pal.Colors[pi + tribe * 4], out var b, out var g, out var r);
                    if (tribeRgb is { } colour)
                    {
                        // With a map-defined colour, Shade gets the step pi - 192 (0 to 3 for the
                        // marked indices) and its result is split into bytes from bits 16, 8 and
                        // 0.
                        var shaded = WorldRules.Shade(colour, pi - 192);
                        b = (byte)(shaded >> 16); g = (byte)(shaded >> 8); r = (byte)shaded;
                    }
                    recolorTable[pi] = (b, g, r);
                    recolorHas[pi] = true;
                }
            }

            for (int i = 0; i < pixels.Length; i++)
            {
                var pi = pixels[i];
                var o = i * 4;

                if (pi == 0) { rgba[o] = rgba[o + 1] = rgba[o + 2] = rgba[o + 3] = 0; continue; }
                if (pi == 1) { rgba[o] = rgba[o + 1] = rgba[o + 2] = 0; rgba[o + 3] = 90; continue; }

                // Magenta is the fallback for an index outside the palette.
                byte rr = 255, gg = 0, bb = 255;
                if (pi < recolorHas.Length && recolorHas[pi])
                {
                    (rr, gg, bb) = recolorTable[pi];
                }
                else if (pi < _pal.Colors.Length)
                {
                    PaletteColorToRgb(_pal.Colors[pi], out var ar, out var ag, out var ab);
                    rr = ar; gg = ag; bb = ab;
                }

                rgba[o] = bb;
                rgba[o + 1] = gg;
                rgba[o + 2] = rr;
                rgba[o + 3] = 255;
            }

            var info = new SKImageInfo(s.Width, s.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var data = SKData.CreateCopy(rgba);
            var img = SKImage.FromPixels(info, data);
            CacheSprite((asset, key), img);
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each overlay toggle stores its checked state and redraws only the tile overlay, not the
    /// whole map.
    /// </summary>
    private void TreesToggle_Changed(object sender, RoutedEventArgs e)
    {
        _showTrees = TreesToggle?.IsChecked == true;
        RenderTileOverlayOnly();
    }

    private void ItemsToggle_Changed(object sender, RoutedEventArgs e)
    {
        _showItems = ItemsToggle?.IsChecked == true;
        RenderTileOverlayOnly();
    }

    /// <summary>Walk the OB pool linked list from GI[64+126] and decode the unit records.</summary>
    private List<UnitEntry> ExtractUnitEntries(PwarMap? map)
    {
        var results = new List<UnitEntry>();
        try
        {
            // GI must reach at least offset 194 so the list head at 190 can be read; OB must hold
            // at least one 96-byte node.
            if (map?.GI is null || map.GI.Length < 64 + 130) return results;
            if (map.OB is null || map.OB.Length < 96) return results;

            foreach (var offset in EnumerateObPoolOffsets(map.GI, map.OB, 64 + 126))
            {
                // Each unit record is the first 88 bytes of its node.
                var payload = new byte[88];
                System.Buffer.BlockCopy(map.OB, offset, payload, 0, payload.Length);
                if (payload.Length < 47) continue;
                var tribe = payload[0];
                var id = payload[1];
                var state = payload[2];
                // Pixel position is two little-endian 16-bit values at payload offsets 43 and 45.
                var xpx = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(43));
                var ypx = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(45));
                // Records positioned outside the map's pixel area (width or height times 32) are
                // skipped.
                if (xpx >= map.Width * 32 || ypx >= map.Height * 32) continue;
                var inventory = TryDecodeInventory(payload);
                // A little-endian 32-bit value at payload offset 19 is passed to the entry as
                // funds, and bytes 15 and 16 form another 16-bit field.
                var funds = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(19, 4));
                var stats = EffectiveUnitStats(payload, offset);
                // Entries keep their OB offset so later edits and asset lookups can find the
                // record again.
                results.Add(new UnitEntry(payload, tribe, id, state, xpx, ypx, stats[8], stats[10], stats[11], stats[12], stats[9], stats[13], stats[14], funds, (ushort)(payload[15] | payload[16] << 8), inventory.Item1, inventory.Item2, inventory.Item3, inventory.Item4) { Offset = offset, AssetId = InstanceAsset(offset) });
            }
        }
        catch
        {
            // best-effort
        }

        // Any exception ends the walk, and the entries decoded so far are still returned.
        return results;
    }

    /// <summary>
    /// Lazily walks a singly linked list of 96-byte OB nodes: the head offset is read from GI and
    /// each node's next offset is the 32-bit value at node + 92; zero ends the list.
    /// </summary>
    private static IEnumerable<int> EnumerateObPoolOffsets(byte[] gi, byte[] ob, int giHeadOffset)
    {
        if (gi is null || ob is null || giHeadOffset < 0 || giHeadOffset + 4 > gi.Length) yield break;
        uint current = BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(giHeadOffset, 4));
        HashSet<uint> seen = [];
        int maxNodes = ob.Length / 96;
        // The seen set stops on a repeated offset, and the count limit stops after one node per 96
        // bytes of OB, so a cyclic or corrupt chain always terminates.
        while (current != 0 && seen.Add(current) && seen.Count <= maxNodes)
        {
            // The offset is checked before it is yielded and before its next pointer at + 92 is
            // read.
            if (!IsValidObPoolOffset(ob, current)) yield break;
            yield return (int)current;
            current = BinaryPrimitives.ReadUInt32LittleEndian(ob.AsSpan((int)current + 92, 4));
        }
    }


    /// <summary>
    /// An entry counts as spawnable only when its payload has byte 87 and that byte equals 2.
    /// </summary>
    private static bool IsSpawnable(UnitEntry u) => u.Payload is { Length: > 87 } && u.Payload[87] == 2;

    /// <summary>
    /// Rebuilds, from the current spawnable entries, the lists JumpToNextAsset cycles through, and
    /// resets every cycle position.
    /// </summary>
    private void RebuildAssetJumpIndex()
    {
        _assetJumpIndex.Clear();
        _assetJumpCursor.Clear();
        if (_currentUnitEntries is null || _currentUnitEntries.Count == 0) return;
        foreach (var u in _currentUnitEntries)
        {
            if (!IsSpawnable(u)) continue;
            AssetKind kind;
            // Ids 1-13 are units, 14-25 critters and 26-39 buildings; any other id is left out of
            // the index.
            if (u.Id >= 1 && u.Id <= 13) kind = AssetKind.Unit;
            else if (u.Id >= 14 && u.Id <= 25) kind = AssetKind.Critter;
            else if (u.Id >= 26 && u.Id <= 39) kind = AssetKind.Building;
            else continue;
            // Id 4 with payload byte 85 equal to 14 gets sub-kind 14, so it is indexed apart from
            // other id-4 units.
            int dudeSub = kind == AssetKind.Unit && u.Id == 4 && u.Payload![85] == 14 ? 14 : 0;

            // Critters are always keyed without a tribe (-1).
            var key = new AssetKey(kind, u.Id, kind is AssetKind.Unit or AssetKind.Building ? u.Tribe : -1, u.AssetId, dudeSub);
            // Units and buildings are also listed under a tribe-less key.
            var sid = kind is AssetKind.Unit or AssetKind.Building ? new AssetKey(kind, u.Id, -1, u.AssetId, dudeSub) : key;
            // The list is created on first use of a key.
            if (!_assetJumpIndex.TryGetValue(key, out var arr)) _assetJumpIndex[key] = arr = [];
            arr.Add(u);
            if (sid != key)
            {
                if (!_assetJumpIndex.TryGetValue(sid, out var sarr)) _assetJumpIndex[sid] = sarr = [];
                sarr.Add(u);
            }
        }
    }

    /// <summary>
    /// Focuses the next entry for a key, wrapping round: with three entries and a stored position
    /// of 2, the next pick is index 0. The first jump for a key picks index 0.
    /// </summary>
    private void JumpToNextAsset(AssetKey key)
    {
        if (_currentUnitEntries is null || _currentUnitEntries.Count == 0) return;
        if (!_assetJumpIndex.TryGetValue(key, out var list) || list.Count == 0)
        {
            // A tribe-specific key with no entries falls back to the tribe-less key with sub-kind
            // 0; the cycle position is then stored under that fallback key.
            if (key.Tribe >= 0)
            {
                var fallback = new AssetKey(key.Kind, key.Id, -1, key.AssetId, 0);
                if (!_assetJumpIndex.TryGetValue(fallback, out list) || list.Count == 0)
                    return;
                key = fallback;
            }
            else return;
        }
        int nextIdx = 0;
        if (_assetJumpCursor.TryGetValue(key, out var last))
            nextIdx = (last + 1) % list.Count;
        _assetJumpCursor[key] = nextIdx;
        var u = list[nextIdx];
        FocusOnUnitEntry(u);
    }

    /// <summary>
    /// Draws the selection rectangle around the selected entry in SelectionCanvas coordinates, or
    /// hands over to the ground selection overlay when nothing is selected.
    /// </summary>
    private void UpdateSelectedOverlay()
    {
        UpdateWorkflowSelectionOverlay();
        try
        {
            if (SelectedEntityRect is null || SelectionCanvas is null || MapImage is null) return;
            if (_selectedEntry is null)
            {
                if (UpdateGroundSelectionOverlay()) return;
                SelectedEntityRect.Visibility = Visibility.Collapsed;
                return;
            }

            var entry = _selectedEntry;
            double localX = entry.Xpx;
            double localY = entry.Ypx;
            // Without a usable sprite the rectangle is a 32x32 box at the entry's position.
            double spriteW = 32.0;
            double spriteH = 32.0;

            if (_unitTrs is not null && entry.Id > 0 && entry.Id - 1 < UnitSpriteIndex.Length)
            {
                int spriteZero = RepresentativeSpriteIndex(entry.Id, entry.AssetId, IsExplicitOriginal(entry.Offset));
                if (spriteZero >= 0 && spriteZero < _unitTrs!.Sprites.Count)
                {
                    var s = AssetSprite(spriteZero, entry.AssetId, IsExplicitOriginal(entry.Offset));
                    // The sprite's Ox/Oy offsets move the box from the entry's anchor point to the
                    // sprite's drawn top-left.
                    localX = entry.Xpx + s.Ox;
                    localY = entry.Ypx + s.Oy;
                    spriteW = s.Width;
                    spriteH = s.Height;
                }
            }

            // Both corners are translated, and min/abs below keep the rectangle valid even if the
            // translation flips an axis; size never drops under 1.
            var p1 = MapImage.TranslatePoint(new Point(localX, localY), SelectionCanvas);
            var p2 = MapImage.TranslatePoint(new Point(localX + spriteW, localY + spriteH), SelectionCanvas);
            double left = Math.Min(p1.X, p2.X);
            double top = Math.Min(p1.Y, p2.Y);
            double w = Math.Max(1, Math.Abs(p2.X - p1.X));
            double h = Math.Max(1, Math.Abs(p2.Y - p1.Y));
            SelectedEntityRect.Width = w;
            SelectedEntityRect.Height = h;
            Canvas.SetLeft(SelectedEntityRect, left);
            Canvas.SetTop(SelectedEntityRect, top);
            SelectedEntityRect.Visibility = Visibility.Visible;
        }
        catch
        {
            // best-effort overlay
        }
    }

    /// <summary>
    /// A per-map override, when present, takes priority over the loaded map's GI block.
    /// </summary>
    private byte[]? GetActiveGiBytes()
    {
        if (_currentMap is null) return null;
        if (!string.IsNullOrEmpty(_currentMapKey) && _giOverrides.TryGetValue(_currentMapKey, out var edited) && edited is not null)
            return edited;
        return _currentMap.GI;
    }

    /// <summary>Read the active camera origin in world pixels from GI (offsets 58 and 62).</summary>
    private bool TryGetCameraOriginPx(out int originXpx, out int originYpx)
    {
        // Outputs are zeroed first so callers see 0,0 on failure.
        originXpx = originYpx = 0;
        var gi = GetActiveGiBytes();
        if (gi is null || gi.Length < 64) return false;

        originXpx = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(58, 2));
        originYpx = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(62, 2));
        return true;
    }

    /// <summary>Tile-granularity view of <see cref="TryGetCameraOriginPx"/> (floor).</summary>
    private bool TryGetCameraOriginTiles(out int originTileX, out int originTileY)
    {
        originTileX = originTileY = 0;
        if (!TryGetCameraOriginPx(out int px, out int py)) return false;
        // Positive pixel values are floored to whole 32-pixel tiles; 70 gives tile 2.
        originTileX = px > 0 ? px / 32 : 0;
        originTileY = py > 0 ? py / 32 : 0;
        return true;
    }

    /// <summary>
    /// The camera view is treated as a square of ScreenTilesHigh166 tiles on both axes.
    /// </summary>
    private int GetCameraViewTiles() => ScreenTilesHigh166;

    /// <summary>
    /// Keeps the whole view on the map: the origin is clamped to 0 through map size minus view
    /// size, and to 0 when the map is smaller than the view. A request of -3 becomes 0.
    /// </summary>
    private (int X, int Y) ClampCameraOriginTiles(int tileX, int tileY)
    {
        int viewTiles = GetCameraViewTiles();
        int maxX = Math.Max(0, _currentMapWidth - viewTiles);
        int maxY = Math.Max(0, _currentMapHeight - viewTiles);
        tileX = Math.Clamp(tileX, 0, maxX);
        tileY = Math.Clamp(tileY, 0, maxY);
        return (tileX, tileY);
    }

    /// <summary>
    /// The rectangle uses the tile-snapped, clamped origin rather than the raw GI value, so an
    /// origin of 70 pixels is shown at 64.
    /// </summary>
    private bool TryGetCameraViewRectPx(out Rect rectPx)
    {
        rectPx = Rect.Empty;
        if (_currentMap is null) return false;
        if (!TryGetCameraOriginPx(out int originXpx, out int originYpx)) return false;
        int viewTiles = GetCameraViewTiles();
        if (viewTiles <= 0) return false;

        var clamped = ClampCameraOriginTiles(originXpx / 32, originYpx / 32);
        originXpx = clamped.X * 32;
        originYpx = clamped.Y * 32;

        rectPx = new Rect(originXpx, originYpx, viewTiles * 32, viewTiles * 32);
        return true;
    }

    /// <summary>
    /// Clamps the requested tile and converts it to pixels, so stored origins set through here are
    /// always multiples of 32.
    /// </summary>
    private bool SetCameraOriginTile(int originTileX, int originTileY, bool recordUndo)
    {
        if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey)) return false;
        var clamped = ClampCameraOriginTiles(originTileX, originTileY);
        int originXpx = clamped.X * 32;
        int originYpx = clamped.Y * 32;
        return SetCameraOriginPx(originXpx, originYpx, recordUndo);
    }

    /// <summary>Set the camera origin (pixels) in the map's GI block.</summary>
    private bool SetCameraOriginPx(int originXpx, int originYpx, bool recordUndo)
    {
        var map = _currentMap;
        if (map is null || string.IsNullOrEmpty(_currentMapKey)) return false;
        var gi = GetActiveGiBytes();
        if (gi is null || gi.Length < 64) return false;

        // An unchanged origin returns false at once, so no undo snapshot is taken and nothing is
        // redrawn.
        ushort currentX = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(58, 2));
        int currentY = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(62, 2));
        if (currentX == originXpx && currentY == originYpx) return false;

        if (recordUndo) RecordUndoSnapshot(_currentMapKey!);

        // A copy is edited so the override array and the map's array stay separate objects.
        var updated = CloneBytes(gi) ?? [];
        if (updated.Length < 64) return false;
        BinaryPrimitives.WriteUInt16LittleEndian(updated.AsSpan(58, 2), (ushort)Math.Clamp(originXpx, 0, 65535));
        BinaryPrimitives.WriteUInt16LittleEndian(updated.AsSpan(62, 2), (ushort)Math.Clamp(originYpx, 0, 65535));
        _giOverrides[_currentMapKey!] = updated;
        // The edited bytes are also copied into the map's own GI so code reading map.GI directly
        // sees the new origin.
        updated.CopyTo(map.GI, 0);

        // The revision counter is bumped here only for edits without their own snapshot, as during
        // a drag, whose one snapshot was taken when it began.
        if (!recordUndo) _mapEditRevision++;
        UpdateCameraOverlay();
        RenderAdvancedDiagnosticsOverlay();
        UpdateDocumentStatus();
        return true;
    }

    /// <summary>
    /// Starts a drag only when the camera view is visible and the press falls inside the view
    /// rectangle; one undo snapshot covers the whole drag.
    /// </summary>
    private bool TryBeginCameraDrag(MouseButtonEventArgs e)
    {
        if (!_cameraViewVisible) return false;
        if (MapImage?.Source is null) return false;
        if (!TryGetCameraViewRectPx(out var viewRect)) return false;

        var pos = e.GetPosition(MapImage);
        if (!viewRect.Contains(pos)) return false;

        _cameraDragActive = true;
        _cameraDragStartPx = pos;
        // The starting origin is taken from the clamped, tile-snapped rectangle.
        _cameraDragStartOriginPxX = (int)viewRect.X;
        _cameraDragStartOriginPxY = (int)viewRect.Y;
        if (!string.IsNullOrEmpty(_currentMapKey)) RecordUndoSnapshot(_currentMapKey!);
        // Capturing the mouse keeps move events coming while the pointer leaves the image.
        MapImage.CaptureMouse();
        return true;
    }

    /// <summary>
    /// Computes the new origin from the drag start each time rather than adding small steps, so
    /// rounding does not build up.
    /// </summary>
    private void UpdateCameraDrag(MouseEventArgs e)
    {
        if (!_cameraDragActive || _cameraDragStartPx is null || MapImage is null) return;
        // Releasing the button outside the normal handler still ends the drag here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndCameraDrag();
            return;
        }

        var pos = e.GetPosition(MapImage);
        double deltaPxX = pos.X - _cameraDragStartPx.Value.X;
        double deltaPxY = pos.Y - _cameraDragStartPx.Value.Y;
        // Movement is rounded to whole tiles: 50 pixels right gives 2 tiles, 47 gives 1.
        int deltaTilesX = (int)Math.Round(deltaPxX / 32.0);
        int deltaTilesY = (int)Math.Round(deltaPxY / 32.0);
        int originTileX = _cameraDragStartOriginPxX / 32;
        int originTileY = _cameraDragStartOriginPxY / 32;
        SetCameraOriginTile(originTileX + deltaTilesX, originTileY + deltaTilesY, false);
    }

    /// <summary>
    /// Clears drag state and releases the mouse capture taken when the drag began.
    /// </summary>
    private void EndCameraDrag()
    {
        _cameraDragActive = false;
        _cameraDragStartPx = null;
        if (MapImage is not null && MapImage.IsMouseCaptured) MapImage.ReleaseMouseCapture();
    }

    /// <summary>
    /// Positions the camera from a click, recording undo. A click at (100, 70) is tile (3, 2), and
    /// the origin becomes that tile minus CameraCenterOffsetTiles on each axis, then clamped.
    /// </summary>
    private bool TrySetCameraFromClick(MouseButtonEventArgs e)
    {
        if (_currentMap is null || MapImage?.Source is null) return false;
        var pos = e.GetPosition(MapImage);
        int clickTileX = (int)(pos.X / 32.0);
        int clickTileY = (int)(pos.Y / 32.0);
        // Clicks outside the map's tile area are ignored.
        if (clickTileX < 0 || clickTileY < 0 || clickTileX >= _currentMapWidth || clickTileY >= _currentMapHeight) return false;
        return SetCameraOriginTile(clickTileX - CameraCenterOffsetTiles, clickTileY - CameraCenterOffsetTiles, true);
    }

    /// <summary>
    /// Positions the camera view and centre marker rectangles on CameraCanvas, or hides both when
    /// the view is off, no map or image is loaded, or the view rectangle cannot be computed.
    /// </summary>
    private void UpdateCameraOverlay()
    {
        if (CameraViewRect is null || CameraCenterRect is null || CameraCanvas is null || MapImage is null) return;
        if (!_cameraViewVisible || _currentMap is null || MapImage.Source is null)
        {
            CameraViewRect.Visibility = Visibility.Collapsed;
            CameraCenterRect.Visibility = Visibility.Collapsed;
            return;
        }

        if (!TryGetCameraViewRectPx(out var viewRect))
        {
            CameraViewRect.Visibility = Visibility.Collapsed;
            CameraCenterRect.Visibility = Visibility.Collapsed;
            return;
        }

        var p1 = MapImage.TranslatePoint(new Point(viewRect.X, viewRect.Y), CameraCanvas);
        var p2 = MapImage.TranslatePoint(new Point(viewRect.X + viewRect.Width, viewRect.Y + viewRect.Height), CameraCanvas);
        double left = Math.Min(p1.X, p2.X);
        double top = Math.Min(p1.Y, p2.Y);
        double w = Math.Max(1, Math.Abs(p2.X - p1.X));
        double h = Math.Max(1, Math.Abs(p2.Y - p1.Y));

        CameraViewRect.Width = w;
        CameraViewRect.Height = h;
        Canvas.SetLeft(CameraViewRect, left);
        Canvas.SetTop(CameraViewRect, top);
        CameraViewRect.Visibility = Visibility.Visible;

        // Centre tile marker, 7 tiles in from the view origin.
        int centreX = (int)(viewRect.X + 224.0);
        // The marker is one tile (32 pixels) square, translated the same way as the view
        // rectangle.
        int centreY = (int)(viewRect.Y + 224.0);
        var cp1 = MapImage.TranslatePoint(new Point(centreX, centreY), CameraCanvas);
        var cp2 = MapImage.TranslatePoint(new Point(centreX + 32, centreY + 32), CameraCanvas);
        double cLeft = Math.Min(cp1.X, cp2.X);
        double cTop = Math.Min(cp1.Y, cp2.Y);
        double cw = Math.Max(1, Math.Abs(cp2.X - cp1.X));
        double ch = Math.Max(1, Math.Abs(cp2.Y - cp1.Y));

        CameraCenterRect.Width = cw;
        CameraCenterRect.Height = ch;
        Canvas.SetLeft(CameraCenterRect, cLeft);
        Canvas.SetTop(CameraCenterRect, cTop);
        CameraCenterRect.Visibility = Visibility.Visible;
    }
}
