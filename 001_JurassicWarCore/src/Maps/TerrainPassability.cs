/*
 * Builds a per-tile passability table for one tile set from palette colours, tile pixels and the
 * walkable flags of the terrain catalog. First, each of the 256 palette entries is classified once
 * as neutral or blue. Next, the pixels of each tile are counted against those classes. Kind then
 * answers lookups by background word, and OpenRockCells uses Kind to scan a whole map.
 */
using JurassicWar.Core.Graphics;

namespace JurassicWar.Core.Maps;

/// <summary>
///     Palette-derived passability for terrain tiles. Tiles without the walkable
///     flag are water when enough of their pixels are bright blue (B>=G), else
///     blocked. Walkable cliff tiles with enough neutral dark pixels are
///     <c>OpenRock</c>; other walkable tiles are open.
/// </summary>
public sealed class TerrainPassability
{
    /// <summary>
    /// 40% of 1024 pixels means a tile needs at least 410 neutral pixels; 50% means at least 512
    /// blue pixels.
    /// </summary>
    public const int RockSharePercent = 40;
    public const int WaterSharePercent = 50;
    public int Set { get; }
    /// <summary>
    /// The 2048 entries match the 11-bit tile index that Kind masks out with 0x7FF.
    /// </summary>
    private readonly PassabilityKind[] _tiles = new PassabilityKind[2048];
    public TerrainPassability(TerrainCatalog terrain, int set, ReadOnlySpan<byte> shownTiles, PwarPalette palette)
    {
        if (set is < 0 or > 6) throw new ArgumentOutOfRangeException(nameof(set));
        Set = set;
        var neutral = new bool[256];
        var blue = new bool[256];
        for (int c = 0; c < 256; c++)
        {
            var rgb = palette.Colors[c];
            int hi = Math.Max(rgb.R, Math.Max(rgb.G, rgb.B));
            int lo = Math.Min(rgb.R, Math.Min(rgb.G, rgb.B));
            // A neutral colour has a channel spread of at most 14 and a mean below 170; for
            // example, (100,105,110) has a spread of 10 and a mean of 105.
            neutral[c] = hi - lo <= 14 && (rgb.R + rgb.G + rgb.B) / 3 < 170;
            blue[c] = rgb.B > rgb.R + 24 && rgb.B >= rgb.G;
        }
        for (int t = 0; t < _tiles.Length; t++)
        {
            // Tiles from 591 upward are marked blocked without looking at their pixels or flags.
            if (t >= 591) { _tiles[t] = PassabilityKind.Blocked; continue; }
            int neutrals = 0, blues = 0;
            // When the pixel buffer does not cover the whole tile, both counts stay zero. A
            // non-walkable tile then becomes Blocked, and a walkable tile becomes Open.
            if ((t + 1) * 1024 <= shownTiles.Length)
            {
                var pixels = shownTiles.Slice(t * 1024, 1024);
                for (int i = 0; i < pixels.Length; i++) { byte c = pixels[i]; if (neutral[c]) neutrals++; if (blue[c]) blues++; }
            }
            bool flagWalkable = (terrain.Flags(set, t) & 1) != 0;
            if (!flagWalkable)
            {
                _tiles[t] = blues * 100 >= 1024 * WaterSharePercent
                    ? PassabilityKind.Water : PassabilityKind.Blocked;
                continue;
            }
            _tiles[t] = IsCliffFamily(set, t) && neutrals * 100 >= 1024 * RockSharePercent
                ? PassabilityKind.OpenRock : PassabilityKind.Open;
        }
    }

    public static bool IsCliffFamily(int set, int tile) => MapGenerator.TerrainAssetGroup(set, tile).StartsWith("Cliffs", StringComparison.Ordinal);
    public static bool Walkable(TerrainCatalog terrain, int set, ushort background) => terrain.Walkable(set, background);
    /// <summary>
    /// Any of the top five bits marks a decoration, whatever tile index sits in the low 11 bits.
    /// </summary>
    public PassabilityKind Kind(ushort background) => (background & 0xF800) != 0 ? PassabilityKind.Decoration : _tiles[background & 0x7FF];
    /// <summary>
    /// Scans row by row and yields each cell's tile index with the decoration bits removed.
    /// </summary>
    public IEnumerable<(int X, int Y, int Tile)> OpenRockCells(PwarMap map)
    {
        for (int y = 0; y < map.Height; y++) for (int x = 0; x < map.Width; x++)
        { ushort background = map.GetBg(x, y); if (Kind(background) == PassabilityKind.OpenRock) yield return (x, y, background & 0x7FF); }
    }
}
