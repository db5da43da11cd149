using System.Diagnostics.CodeAnalysis;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>One tile set's version of a material: 16 tiles and overlays indexed by the corner mask (15 = fully covered).</summary>
public sealed record MaterialLevel(int MaterialIndex, int Tileset, ushort[] Tiles, byte[] Overlays);

/// <summary>A paintable material; Levels holds one level per tile set 0-6.</summary>
public sealed record Material(string Name, TerrainFeature Feature, IReadOnlyList<MaterialLevel> Levels);

/// <summary>
/// The terrain rules of tile sets 0-6: each tile's movement flags (bit 0 walkable) and the fills,
/// transitions and materials the generator and autotiler paint with.
/// </summary>
public sealed class TerrainCatalog
{
    private const int Sets = 7, TilesPerSet = 2048, FirstBlockedTile = 591;
    private readonly byte[][] _flags = new byte[Sets][];

    /// <summary>
    /// No code shows where the flags live in the terrain archive; the plainest reading is one byte
    /// a tile, so the archive's 2048-byte entries, in order, are the flag tables of sets 0-6. A set
    /// without a table has no walkable tile.
    /// </summary>
    public TerrainCatalog(TrcArchive archive)
    {
        var tables = archive.Entries.Where(e => e.UnpackedSize == TilesPerSet).Take(Sets).Select(archive.ReadEntryBytes).ToArray();
        for (int s = 0; s < Sets; s++) _flags[s] = s < tables.Length ? tables[s] : [];
        Materials = Enumerable.Range(0, MapGenerator.MaterialTables(0).Length + 1).Select(BuildMaterial).ToArray();
    }

    /// <summary>The tile set whose material levels the landscape painter uses first; none unless set.</summary>
    public int? AssignmentTerrain { get; init; }

    /// <summary>The fallback terrain for materials: set 2, the rocky volcanic set the others share numbers with.</summary>
    public static readonly int? RockyPlateauGround = 2;

    public IReadOnlyList<Material> Materials { get; }

    // Material 0 is grass (a fill on every mask); the others come from the generator's tables,
    // turned round so mask 15 is the fully covered tile.
    private static Material BuildMaterial(int index)
    {
        var levels = Enumerable.Range(0, Sets).Select(set =>
        {
            ushort[] tiles = index == 0
                ? Enumerable.Repeat(MapGenerator.GrassFills(set)[0], 16).ToArray()
                : Enumerable.Range(0, 16).Select(m => MapGenerator.MaterialTables(set)[index - 1].Table[15 - m]).ToArray();
            // No overlay data exists in the code; every level has none.
            return new MaterialLevel(index, set, tiles, new byte[16]);
        }).ToArray();
        var feature = index == 0 ? TerrainFeature.Grass : MapGenerator.MaterialTables(0)[index - 1].Feature;
        return new Material(feature.ToString(), feature, levels);
    }

    /// <summary>The tile's flags, 0 for a tile past the set's table or from 591 on (always blocked).</summary>
    public int Flags(int tileset, int tile) =>
        tileset is >= 0 and < Sets && tile >= 0 && tile < FirstBlockedTile && tile < _flags[tileset].Length ? _flags[tileset][tile] : 0;

    public bool Walkable(int tileset, ushort tile) => (Flags(tileset, tile & 0x7FF) & 1) != 0;

    /// <summary>Whether units can stand on a cell: on the map, walkable, and with no tree or scenery on it.</summary>
    public bool Clear(PwarMap map, int x, int y)
    {
        if (x < 0 || y < 0 || x >= map.Width || y >= map.Height) return false;
        ushort bg = map.GetBg(x, y);
        return (bg & 0xF800) == 0 && Walkable(map.TilesetId, bg);
    }

    /// <summary>The walkable fill tiles of a ground; a set whose catalogue lacks them throws.</summary>
    public ushort[] Variants(int tileset, GroundFill fill)
    {
        var tiles = MapGenerator.GroundFills(tileset, fill).Where(t => Walkable(tileset, t)).ToArray();
        if (tiles.Length == 0) throw new InvalidDataException($"Tile set {tileset} has no walkable {fill} tiles.");
        return tiles;
    }

    public static ushort[] GrassVariants(int tileset) => MapGenerator.GrassFills(tileset);

    /// <summary>The display names of grass, sand and dry earth (GroundFill order), then stone.</summary>
    public static string[] FillNames(int tileset) => ["Grass", "Sand", "Dry earth", "Stone"];

    public bool TryGetMaterial(int? terrain, TerrainFeature feature, [NotNullWhen(true)] out MaterialLevel? level)
    {
        level = null;
        if (terrain is not (>= 0 and < Sets) || !TryGetPrimaryMaterial(feature, out int index)) return false;
        level = Materials[index].Levels[terrain.Value];
        return true;
    }

    public bool TryGetPrimaryMaterial(TerrainFeature feature, out int index)
    {
        index = Materials.ToList().FindIndex(m => m.Feature == feature);
        return index >= 0;
    }

    public ushort GetTile(MaterialLevel level, int mask) => level.Tiles[mask & 15];
    public byte GetFg(MaterialLevel level, int mask) => level.Overlays[mask & 15];
}
