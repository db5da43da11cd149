namespace JurassicWar.Core.Maps;

/// <summary>What an autotile solve would change, and the occupied cells it refused to block.</summary>
public sealed record AutoTileResult(IReadOnlyList<AutoTileChange> Changes, IReadOnlyList<MapPoint> Blocked)
{
    public static AutoTileResult Empty { get; } = new([], []);
}

/// <summary>
/// Paints a ground with the autotile rules: the painted cells take the ground's fill, and each
/// neighbour takes the transition tile for its corners with the shared ones now on that ground.
/// </summary>
public static class AutoTileBrush
{
    /// <summary>The cells under the map's living entities.</summary>
    public static HashSet<MapPoint> Occupied(PwarMap map) =>
        MapStartLocations.Active(map).Where(o => map.OB[o + 10] != 0)
            .SelectMany(o => MapStartLocations.Footprint(map.OB[o], MapStartLocations.Position(map, o))).ToHashSet();

    /// <summary>A size×size brush centred on (x, y), clipped to the map.</summary>
    public static IEnumerable<MapPoint> Footprint(int x, int y, int size, int width, int height)
    {
        int left = x - (size - 1) / 2, top = y - (size - 1) / 2;
        for (int yy = Math.Max(0, top); yy < Math.Min(height, top + size); yy++)
            for (int xx = Math.Max(0, left); xx < Math.Min(width, left + size); xx++)
                yield return new MapPoint(xx, yy);
    }

    /// <summary>A stable, non-negative per-cell number for picking fill variants.</summary>
    public static int Variant(int x, int y)
    {
        uint h = unchecked((uint)x * 73856093u ^ (uint)y * 19349663u);
        h = unchecked((h ^ (h >> 15)) * 2246822519u);
        return (int)((h ^ (h >> 13)) & 0x7FFFFFFF);
    }

    public static AutoTileResult Solve(PwarMap map, AutoTileRules rules, TerrainCatalog terrain, IEnumerable<MapPoint> cells, AutoTileGround ground, HashSet<MapPoint>? occupied = null)
    {
        int w = map.Width, h = map.Height;
        var painted = cells.Where(p => p.X >= 0 && p.Y >= 0 && p.X < w && p.Y < h).ToHashSet();
        if (painted.Count == 0 || !rules.Joins(ground, ground)) return AutoTileResult.Empty;
        // Corner i of a cell is lattice point (x + (i & 1), y + (i >> 1)); painting sets them all.
        var corners = painted.SelectMany(p => Enumerable.Range(0, 4).Select(i => new MapPoint(p.X + (i & 1), p.Y + (i >> 1)))).ToHashSet();
        var ring = painted.SelectMany(p => from dy in Enumerable.Range(-1, 3) from dx in Enumerable.Range(-1, 3) select new MapPoint(p.X + dx, p.Y + dy))
            .Where(p => p.X >= 0 && p.Y >= 0 && p.X < w && p.Y < h).ToHashSet();
        var changes = new List<AutoTileChange>();
        var blocked = new List<MapPoint>();
        foreach (var p in ring.OrderBy(p => p.Y).ThenBy(p => p.X))
        {
            ushort old = map.GetBg(p.X, p.Y);
            int tile;
            if (painted.Contains(p)) tile = rules.TileFor([(int)ground, (int)ground, (int)ground, (int)ground], Variant(p.X, p.Y));
            else
            {
                // A neighbour keeps its own grounds except at the corners it shares with painted cells.
                if (rules.Corners(old) is not { } tags) continue;
                var mixed = new int[4];
                for (int i = 0; i < 4; i++)
                    mixed[i] = corners.Contains(new MapPoint(p.X + (i & 1), p.Y + (i >> 1))) ? (int)ground : Lowest(tags[i]);
                if (mixed.Any(g => g < 0)) continue;
                tile = rules.TileFor(mixed, Variant(p.X, p.Y));
            }
            // No tile for that combination: the cell stays as it is.
            if (tile < 0) continue;
            bool walkable = terrain.Walkable(map.TilesetId, (ushort)tile);
            if (!walkable && occupied?.Contains(p) == true) { blocked.Add(p); continue; }
            // Trees and scenery in the upper bits stay only on walkable ground.
            ushort value = (ushort)(tile | (walkable ? old & 0xF800 : 0));
            if (value != old) changes.Add(new AutoTileChange(p.X, p.Y, old, value));
        }
        return new AutoTileResult(changes, blocked);

        static int Lowest(byte tag) => tag == 0 ? -1 : System.Numerics.BitOperations.TrailingZeroCount(tag);
    }
}
