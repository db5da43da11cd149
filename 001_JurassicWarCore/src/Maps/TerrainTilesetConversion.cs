namespace JurassicWar.Core.Maps;

/// <summary>
/// Moves terrain from one tile set to another by role: a tile becomes the tile with the same
/// place (fill variant, transition mask, water depth, bridge part, pebble) in the other set.
/// Sets 1-6 share one numbering, so only set 0 and the others differ.
/// </summary>
public sealed class TerrainTilesetConversion
{
    private readonly TerrainCatalog _terrain;
    private static readonly Dictionary<ushort, (string Role, int Index)>[] Roles = [RolesOf(0), RolesOf(2)];
    private static readonly Dictionary<(string Role, int Index), ushort>[] Tiles = [.. Roles.Select(r => r.GroupBy(e => e.Value).ToDictionary(g => g.Key, g => g.First().Key))];

    public TerrainTilesetConversion(TerrainCatalog terrain) => _terrain = terrain;

    /// <summary>A conversion's effect on movement: newly blocked and opened cells, and occupied cells it would block.</summary>
    public sealed record Impact(IReadOnlyList<MapPoint> BlockedOccupants, int BlockedCells, int OpenedCells);

    private static Dictionary<ushort, (string, int)> RolesOf(int set)
    {
        var roles = new Dictionary<ushort, (string, int)>();
        void Add(string role, IEnumerable<ushort> tiles) { int i = 0; foreach (var t in tiles) roles.TryAdd(t, (role, i++)); }
        foreach (var fill in Enum.GetValues<GroundFill>()) Add($"fill {fill}", MapGenerator.GroundFills(set, fill));
        Add("soil", set == 0 ? [228, 242, 243, 257] : [128, 143, 144, 159]);
        Add("pebbles", set == 0 ? [0x1E3, 0x1E4, 0x1E5] : [0x101, 0x102, 0x103]);
        foreach (var (feature, table) in MapGenerator.MaterialTables(set)) Add($"table {feature}", table);
        Add("depth", MapGenerator.AutoTileFullWater(set));
        // The bridge tiles of both numberings correspond in ascending order.
        Add("bridge", Enumerable.Range(0, 2048).Select(t => (ushort)t).Where(t => MapGenerator.IsBridgeTile(t, set)));
        return roles;
    }

    /// <summary>The tile in toSet with the same role; upper bits are kept. A tile with no counterpart throws.</summary>
    public ushort ConvertTile(ushort tile, int fromSet, int toSet)
    {
        int from = fromSet == 0 ? 0 : 1, to = toSet == 0 ? 0 : 1;
        if (from == to) return tile;
        ushort low = (ushort)(tile & 0x7FF);
        if (!Roles[from].TryGetValue(low, out var role) || !Tiles[to].TryGetValue(role, out var converted))
            throw new InvalidDataException($"Tile {low} of set {fromSet} has no counterpart in set {toSet}.");
        return (ushort)(converted | tile & 0xF800);
    }

    /// <summary>The map's background moved to toSet; a tile with no counterpart keeps its number.</summary>
    public byte[] ConvertBackground(PwarMap map, int toSet, CancellationToken cancellation = default)
    {
        var copy = new PwarMap(map.SI, map.GI, map.OB, map.OI, map.OM, map.BI, map.EV, [.. map.BG], map.MO);
        for (int y = 0; y < map.Height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int x = 0; x < map.Width; x++)
            {
                ushort tile = map.GetBg(x, y);
                try { copy.SetBg(x, y, ConvertTile(tile, map.TilesetId, toSet)); }
                catch (InvalidDataException) { }
            }
        }
        return copy.BG;
    }

    /// <summary>Compares walkability before (map, its set) and after (background, set).</summary>
    public Impact Inspect(PwarMap map, byte[] background, int set)
    {
        var after = new PwarMap(map.SI, map.GI, map.OB, map.OI, map.OM, map.BI, map.EV, background, map.MO);
        var occupied = AutoTileBrush.Occupied(map);
        var blockedOccupants = new List<MapPoint>();
        int blocked = 0, opened = 0;
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                bool was = _terrain.Walkable(map.TilesetId, map.GetBg(x, y)), now = _terrain.Walkable(set, after.GetBg(x, y));
                if (was && !now) { blocked++; if (occupied.Contains(new MapPoint(x, y))) blockedOccupants.Add(new MapPoint(x, y)); }
                else if (!was && now) opened++;
            }
        return new Impact(blockedOccupants, blocked, opened);
    }
}
