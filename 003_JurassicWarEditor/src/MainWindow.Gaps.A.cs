using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

// Members the MainWindow.cs and MainWindow.2-9 files call that no other part declared (group A).
public partial class MainWindow
{
    // Being written (group A): ActionUnitReference AudioFeedback AutoTileRulesForMap BuildingDefinitions CenterMapOnTile
    // ClearMirroredItemFlag166 ClearTargetFilters CommitRuleControlsQuietly CopySelectedMapObjects DeleteObjectAtTile
    // DeleteSelectedMapObjects DuplicateSelectedMapObjects FindEntryCovering FindReplaceChoice166 Fix167Inspector
    // FocusMapUnit166 FocusProperties161 GetAssetSelectionFilterLabel GridRange HasRecoveryCycle IMapFeatureHost
    // InitializeDockedMinimap166 InitializeFairness166 InitializeToolHotkeys166 IsGameDataFolder LayoutViewOverlay166
    // NeedsPackAttachment OkDialog OpenUndoHistory166 PaintSelection PasteAssetClipboardAt166 PasteMapClipboard167
    // PasteTileClipboard167 PopulateSelectedAssetTiles ReadRecords ReplaceChoice166 ReplaceChoices166
    // SetDockedMinimapVisible166 ShowMapTileRawPopup StudioDialogOwner SwitchToolClearFill166 TryDeserialize
    // UnitDefinitions MapScriptLimits GeneratedMapPreview
    // (done below: DrawPassability IsOwnershipMarker _mapWideHdFrames IsPlaceholderTile GroundTone Over)

    // Tiles the game treats as blocked (a nonzero BI byte) get a red wash.
    private static void DrawPassability(SKCanvas canvas, PwarMap map)
    {
        using var paint = new SKPaint { Color = new(220, 38, 38, 90), Style = SKPaintStyle.Fill };
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
                if (map.GetBi(x, y) != 0) canvas.DrawRect(x * 32, y * 32, 32, 32, paint);
    }

    // Whether the OB record carries an owner a batch may change: units and buildings do,
    // wildlife (14-25) always belongs to tribe 8.
    private bool IsOwnershipMarker(int offset) =>
        _currentMapOb is { } ob && offset >= 0 && offset + 2 < ob.Length && ob[offset] is >= 1 and <= 39 and not (>= 14 and <= 25);

    // The HD art of pack template frames, by sprite index; a later pack's frame replaces an
    // earlier one (ApplyPreparedPackResources).
    private readonly Dictionary<int, CustomAssetPack.Frame> _mapWideHdFrames = [];

    // Art that is one flat colour, or wholly transparent, is a stand-in the pack holds for a tile
    // it has no painting for; the native pixels read better.
    private static bool IsPlaceholderTile(HdArtPack.Art art, int density)
    {
        var rgba = art.Rgba;
        if (rgba.Length < 4 || art.Width != 32 * density) return true;
        bool clear = true, flat = true;
        for (int i = 0; i < rgba.Length && (clear || flat); i += 4)
        {
            if (rgba[i + 3] != 0) clear = false;
            if (rgba[i] != rgba[0] || rgba[i + 1] != rgba[1] || rgba[i + 2] != rgba[2] || rgba[i + 3] != rgba[3]) flat = false;
        }
        return clear || flat;
    }

    // Brings the ground art's brightness to the native tile's palette colours, so HD tiles sit
    // among native ones without a seam of tone.
    private static void GroundTone(HdArtPack.Art art, ReadOnlySpan<byte> native, PwarPalette palette, int density) =>
        HdArtPack.ToneMatch(art.Rgba, art.Material.Length >= art.Width * art.Height * 2 ? art.Material : null,
            Math.Min(art.Width * art.Height, (32 * density) * (32 * density)), native, palette, false);

    // Straight RGBA `top` laid over `bottom` (same size) by its alpha.
    private static byte[] Over(byte[] bottom, byte[] top)
    {
        var result = (byte[])bottom.Clone();
        for (int i = 0; i + 3 < result.Length && i + 3 < top.Length; i += 4)
        {
            int a = top[i + 3];
            if (a == 0) continue;
            int under = result[i + 3], outA = a + under * (255 - a) / 255;
            for (int c = 0; c < 3; c++)
                result[i + c] = (byte)(outA == 0 ? 0 : (top[i + c] * a + result[i + c] * under * (255 - a) / 255) / outA);
            result[i + 3] = (byte)outA;
        }
        return result;
    }

    // The auto-tile rules of the open map's terrain set, with the fills its tile packs bring;
    // rebuilt only when the set, the terrain catalog, the tiles or the pack tiles change. Null
    // without a map or mounted terrain.
    private AutoTileRules? AutoTileRulesForMap()
    {
        if (_currentMap is null || _tilesArc is null || _currentMap.TilesetId is < 0 or > 6) return null;
        var terrain = TerrainRules();
        int set = _currentMap.TilesetId;
        byte[]? tiles = _tiles;
        var packTiles = _packTiles;
        (int, object, object, object) key = (set, terrain, (object?)tiles ?? DBNull.Value, (object?)packTiles ?? DBNull.Value);
        if (_autoTileRules is not null && _autoTileRulesKey.Equals(key)) return _autoTileRules;
        var packed = packTiles?.Keys.Where(k => k.Item1 == set).Select(k => k.Item2).ToArray() ?? [];
        _autoTileRules = AutoTileRules.Create(set, terrain,
            id => tiles is not null && id >= 0 && (id + 1) * TileBytes <= tiles.Length ? tiles.AsSpan(id * TileBytes, TileBytes).ToArray() : null,
            packed);
        _autoTileRulesKey = key;
        return _autoTileRules;
    }
}
