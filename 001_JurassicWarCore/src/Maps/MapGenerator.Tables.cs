namespace JurassicWar.Core.Maps;

/// <summary>
/// The generator's tile tables and shared helpers. A 16-entry table is indexed by the 4-bit corner
/// mask (bit dy*2+dx: 1 top-left, 2 top-right, 4 bottom-left, 8 bottom-right; a set bit is a corner
/// of the surrounding ground), so entry 0 is the feature's own fill and entry 15 the surrounding
/// ground. The code fixes only a few numbers (bridges, soil fills, pebbles, the lava range 480-559,
/// 0x81/0x187/0x21D as the land tile of the coasts); the other tile numbers are plain consecutive
/// choices, not the game's. Set 0 has its own numbering; sets 1 and 3-6 follow set 2's.
/// </summary>
public static partial class MapGenerator
{
    private static ushort[] Table(int feature, int first, int surround)
    {
        var t = new ushort[16];
        t[0] = (ushort)feature;
        for (int m = 1; m < 15; m++) t[m] = (ushort)(first + m - 1);
        t[15] = (ushort)surround;
        return t;
    }

    private const ushort Grass0 = 0x81, Grass2 = 0x187, Sand0 = 0x21D, Sand2 = 300, Earth2 = 304, Stone0 = 300, Stone2 = 308;

    private static readonly ushort[] WaterDepth0 = Table(404, 104, 400), WaterDepth2 = Table(324, 330, 320);
    private static readonly ushort[] GrassSand = Table(Sand0, 20, Grass0), GrassSand2 = Table(Sand2, 160, Grass2);
    private static readonly ushort[] SoilGrass0 = Table(228, 34, Grass0), SoilGrass2 = Table(128, 174, Grass2);
    private static readonly ushort[] StoneGrass0 = Table(Stone0, 48, Grass0), StoneGrass2 = Table(Stone2, 188, Grass2);
    private static readonly ushort[] Coast = Table(404, 62, Grass0), VolcanicCoast = Table(324, 202, Grass2);
    private static readonly ushort[] SandCoast = Table(404, 90, Sand0);
    // Cliff entry 0 is the low ground, entry 15 the raised top.
    private static readonly ushort[] Cliff = Table(Grass0, 76, Grass0 + 1), VolcanicCliff = Table(Grass2, 216, Grass2 + 1);
    // Dry earth around lava (set 2 numbering).
    private static readonly ushort[] EarthGrass = Table(Earth2, 230, Grass2);

    // Lava stamps (0 = untouched): an oval of lava tile 502, 21×22 for the lake and 15×15 for the
    // crater. These carry no bank rows, so BuildLavaRiver finds no bank pair and lays no river.
    private static readonly ushort[] LavaLake = Oval(21, 22), VolcanoCrater = Oval(15, 15);

    private static ushort[] Oval(int width, int height)
    {
        var t = new ushort[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                double dx = (x + .5) / width * 2 - 1, dy = (y + .5) / height * 2 - 1;
                if (dx * dx + dy * dy <= .8) t[y * width + x] = 502;
            }
        return t;
    }

    private static readonly MapPoint[] SelectionCardinalNeighbours = [new(-1, 0), new(1, 0), new(0, -1), new(0, 1)];

    internal static ushort[] GrassFills(int set) => set == 0 ? [Grass0, 130, 131, 132] : [Grass2, 392, 393, 394];

    internal static ushort[] GroundFills(int set, GroundFill fill) => fill switch
    {
        GroundFill.Grass => GrassFills(set),
        GroundFill.Sand => set == 0 ? [Sand0, 542, 543, 544] : [Sand2, 301, 302, 303],
        // Set 0 has no dry earth.
        GroundFill.DryEarth => set == 0 ? [] : [Earth2, 305, 306, 307],
        _ => set == 0 ? [Stone0, 301, 302, 303] : [Stone2, 309, 310, 311],
    };

    /// <summary>The (feature, table) pairs the catalogue's materials are built from.</summary>
    internal static (TerrainFeature Feature, ushort[] Table)[] MaterialTables(int set) =>
    [
        (TerrainFeature.Sand, set == 0 ? GrassSand : GrassSand2),
        (TerrainFeature.Soil, set == 0 ? SoilGrass0 : SoilGrass2),
        (TerrainFeature.Stone, set == 0 ? StoneGrass0 : StoneGrass2),
        (TerrainFeature.Water, set == 0 ? Coast : VolcanicCoast),
        (TerrainFeature.Cliffs, set == 0 ? Cliff : VolcanicCliff),
    ];

    /// <summary>Value noise in [0, 1): a smoothstep blend of hashed lattice values.</summary>
    internal static double Noise(double x, double y, int seed)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        double top = Lerp(Lattice(x0, y0, seed), Lattice(x0 + 1, y0, seed), fx);
        double bottom = Lerp(Lattice(x0, y0 + 1, seed), Lattice(x0 + 1, y0 + 1, seed), fx);
        return Lerp(top, bottom, fy);

        static double Lerp(double a, double b, double t) => a + (b - a) * t;
        static double Lattice(int x, int y, int seed)
        {
            uint h = unchecked((uint)x * 374761393u + (uint)y * 668265263u + (uint)seed * 2246822519u);
            h = unchecked((h ^ (h >> 13)) * 1274126177u);
            h ^= h >> 16;
            return (h & 0xFFFFFF) / (double)0x1000000;
        }
    }

    /// <summary>The mask of cell (x, y) on a corner lattice of stride w + 1: a true corner sets its bit.</summary>
    internal static int Mask(bool[] corners, int w, int x, int y)
    {
        int stride = w + 1, i = y * stride + x;
        return (corners[i] ? 1 : 0) | (corners[i + 1] ? 2 : 0) | (corners[i + stride] ? 4 : 0) | (corners[i + stride + 1] ? 8 : 0);
    }

    /// <summary>
    /// Removes the diagonal masks 6 and 9, which have no tile, by setting all four corners of such
    /// a cell; repeats until none is left, since a fix can make a new one.
    /// </summary>
    internal static void ResolveCorners(bool[] corners, int w, int h, CancellationToken cancellation = default)
    {
        int stride = w + 1;
        bool again;
        do
        {
            cancellation.ThrowIfCancellationRequested();
            again = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (Mask(corners, w, x, y) is 6 or 9)
                    {
                        int i = y * stride + x;
                        corners[i] = corners[i + 1] = corners[i + stride] = corners[i + stride + 1] = true;
                        again = true;
                    }
        } while (again);
    }

    /// <summary>
    /// Two majority passes over the corner field: a free corner takes the value most of its
    /// eight neighbours hold; anchored corners never change.
    /// </summary>
    internal static void SmoothCliffField(bool[] field, bool[] anchors, int w, int h)
    {
        int stride = w + 1;
        for (int pass = 0; pass < 2; pass++)
        {
            var next = (bool[])field.Clone();
            for (int y = 1; y < h; y++)
                for (int x = 1; x < w; x++)
                {
                    int i = y * stride + x;
                    if (anchors[i]) continue;
                    int set = 0;
                    for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) if ((dx != 0 || dy != 0) && field[i + dy * stride + dx]) set++;
                    if (set >= 5) next[i] = true;
                    else if (set <= 3) next[i] = false;
                }
            Array.Copy(next, field, field.Length);
        }
    }

    /// <summary>Whether a tile is open water (any tile of the depth table, shallow to deep).</summary>
    internal static bool FullWater(ushort tile, int set) => Array.IndexOf(set == 0 ? WaterDepth0 : WaterDepth2, (ushort)(tile & 0x7FF)) >= 0;
    internal static ushort ShallowWater(int set) => (set == 0 ? WaterDepth0 : WaterDepth2)[0];
    internal static ushort AutoTileShallowWater(int set) => ShallowWater(set);
    internal static ushort[] AutoTileFullWater(int set) => [.. (set == 0 ? WaterDepth0 : WaterDepth2).Distinct()];

    internal static bool IsBridgeTile(ushort tile, int set) => IsBridge(tile, set == 0 ? 0 : 2);

    /// <summary>The cell at lateral u and step v of a run along x (horizontal) or y.</summary>
    internal static MapPoint At(bool horizontal, int u, int v) => horizontal ? new MapPoint(v, u) : new MapPoint(u, v);

    /// <summary>The column where a bank row ends: its outer edge for a right bank, inner for a left one.</summary>
    private static int Bank(LavaBank bank, bool right, int y, int shift) => (right ? 0 : bank.Tiles.Length) + shift;

    /// <summary>Gives the cells just outside a bridge's ends grass, so both ends land on open ground.</summary>
    private static void BridgeApproach(PwarMap map, RiverPlan river, int crossingStart, int start, int end, TerrainCatalog terrain)
    {
        var grass = GrassFills(map.TilesetId);
        for (int lane = 0; lane < 3; lane++)
            foreach (var lateral in new[] { start - 1, end + 1 })
            {
                var p = river.At(lateral, crossingStart + lane);
                if (!grass.Contains(map.GetBg(p.X, p.Y))) map.SetBg(p.X, p.Y, grass[0]);
            }
    }

    /// <summary>Re-tiles the depth of every open-water cell of the map.</summary>
    private static void BlendWaterDepth(PwarMap map, MapGenerationOptions options, CancellationToken cancellation)
    {
        var cells = new List<MapPoint>();
        for (int y = 0; y < map.Height; y++) { cancellation.ThrowIfCancellationRequested(); for (int x = 0; x < map.Width; x++) cells.Add(new MapPoint(x, y)); }
        BlendDepth(map, cells);
    }

    private static void BlendSelectedWater(PwarMap map, PwarMap source, HashSet<MapPoint> affected) => BlendDepth(map, affected);

    /// <summary>
    /// A corner is deep when all four cells around it are open water; each open-water cell among
    /// the given ones takes the depth tile of its deep-corner mask (0 shallow, 15 deep).
    /// </summary>
    private static void BlendDepth(PwarMap map, IEnumerable<MapPoint> cells)
    {
        int w = map.Width, h = map.Height, set = map.TilesetId, stride = w + 1;
        var depths = set == 0 ? WaterDepth0 : WaterDepth2;
        bool Water(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && FullWater(map.GetBg(x, y), set);
        var deep = new bool[stride * (h + 1)];
        for (int y = 0; y <= h; y++)
            for (int x = 0; x <= w; x++)
                deep[y * stride + x] = Water(x - 1, y - 1) && Water(x, y - 1) && Water(x - 1, y) && Water(x, y);
        ResolveCorners(deep, w, h);
        foreach (var p in cells)
            if (Water(p.X, p.Y)) map.SetBg(p.X, p.Y, depths[Mask(deep, w, p.X, p.Y)]);
    }

    /// <summary>Per start, the walking steps to the nearest other start over clear ground, or -1.</summary>
    private static int[] NearestStartRoutes(PwarMap map, TerrainCatalog terrain, IReadOnlyList<MapPoint> starts)
    {
        int w = map.Width, h = map.Height;
        var result = new int[starts.Count];
        for (int s = 0; s < starts.Count; s++)
        {
            var targets = starts.Where((_, i) => i != s).Select(p => new MapPoint(p.X, p.Y)).ToHashSet();
            var steps = Enumerable.Repeat(-1, w * h).ToArray();
            var queue = new Queue<MapPoint>();
            result[s] = -1;
            if (starts[s].X < 0 || starts[s].Y < 0 || starts[s].X >= w || starts[s].Y >= h) continue;
            steps[starts[s].Y * w + starts[s].X] = 0;
            queue.Enqueue(starts[s]);
            while (queue.TryDequeue(out var p))
            {
                if (targets.Contains(p)) { result[s] = steps[p.Y * w + p.X]; break; }
                foreach (var d in SelectionCardinalNeighbours)
                {
                    var n = new MapPoint(p.X + d.X, p.Y + d.Y);
                    if (n.X < 0 || n.Y < 0 || n.X >= w || n.Y >= h || steps[n.Y * w + n.X] >= 0) continue;
                    // A start's own cell counts as open even where a hut stands on it.
                    if (!terrain.Clear(map, n.X, n.Y) && !targets.Contains(n)) continue;
                    steps[n.Y * w + n.X] = steps[p.Y * w + p.X] + 1;
                    queue.Enqueue(n);
                }
            }
        }
        return result;
    }

    /// <summary>The palette group of a tile, "Group · detail"; tiles of no known table are "Other".</summary>
    public static string TerrainAssetGroup(int set, int tile)
    {
        ushort t = (ushort)(tile & 0x7FF);
        if (IsBridge(t, set == 0 ? 0 : 2)) return "Bridges · deck and pillars";
        if (FullWater(t, set)) return "Water · depth";
        if (set != 0 && t is >= 480 and < 560) return "Lava · channels and lakes";
        foreach (var (feature, table) in MaterialTables(set))
        {
            int m = Array.IndexOf(table, t);
            if (m is >= 1 and <= 14) return feature == TerrainFeature.Cliffs ? "Cliffs · edges" : $"{feature} · transitions";
        }
        if (set != 0 && Array.IndexOf(EarthGrass, t) is >= 1 and <= 14) return "Dry earth · transitions";
        if (set == 0 && Array.IndexOf(SandCoast, t) is >= 1 and <= 14) return "Water · sand coast";
        foreach (var fill in Enum.GetValues<GroundFill>())
            if (GroundFills(set, fill).Contains(t)) return $"{TerrainCatalog.FillNames(set)[(int)fill]} · fill";
        return "Other";
    }

    /// <summary>The autotile transition families of a set: each pair of grounds with its 16-tile table.</summary>
    public static IReadOnlyList<TransitionFamily> TransitionFamilies(int set)
    {
        var names = TerrainCatalog.FillNames(set);
        TransitionFamily Family(string a, string b, ushort[] table, ushort[] samplesA, ushort[] samplesB) =>
            new($"{a} · {b}", a, b, table, [.. samplesA.Select(t => (int)t)], [.. samplesB.Select(t => (int)t)]);
        var grass = GrassFills(set);
        var water = AutoTileFullWater(set);
        var list = new List<TransitionFamily>
        {
            Family("Sand", "Grass", set == 0 ? GrassSand : GrassSand2, GroundFills(set, GroundFill.Sand), grass),
            Family("Soil", "Grass", set == 0 ? SoilGrass0 : SoilGrass2, set == 0 ? [228, 242, 243, 257] : [128, 143, 144, 159], grass),
            Family("Stone", "Grass", set == 0 ? StoneGrass0 : StoneGrass2, GroundFills(set, GroundFill.Stone), grass),
            Family("Water", "Grass", set == 0 ? Coast : VolcanicCoast, water, grass),
        };
        list.Add(set == 0
            ? Family("Water", "Sand", SandCoast, water, GroundFills(set, GroundFill.Sand))
            : Family("Dry earth", "Grass", EarthGrass, GroundFills(set, GroundFill.DryEarth), grass));
        return list;
    }

    /// <summary>
    /// Reports how playable a map is: its starts, the clear ground, how much of it the starts can
    /// walk to, and the shortest route between two starts.
    /// </summary>
    public static MapGenerationReport Analyze(PwarMap map, TerrainCatalog terrain)
    {
        int w = map.Width, h = map.Height;
        var starts = MapStartLocations.Read(map).Select(s => s.Player).ToList();
        int ground = 0;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (terrain.Clear(map, x, y)) ground++;
        var reached = new bool[w * h];
        var queue = new Queue<MapPoint>();
        foreach (var s in starts.Where(s => s.X >= 0 && s.Y >= 0 && s.X < w && s.Y < h)) { reached[s.Y * w + s.X] = true; queue.Enqueue(s); }
        while (queue.TryDequeue(out var p))
            foreach (var d in SelectionCardinalNeighbours)
            {
                var n = new MapPoint(p.X + d.X, p.Y + d.Y);
                if (n.X < 0 || n.Y < 0 || n.X >= w || n.Y >= h || reached[n.Y * w + n.X] || !terrain.Clear(map, n.X, n.Y)) continue;
                reached[n.Y * w + n.X] = true;
                queue.Enqueue(n);
            }
        int reachable = Enumerable.Range(0, w * h).Count(i => reached[i] && terrain.Clear(map, i % w, i / w));
        var routes = NearestStartRoutes(map, terrain, starts);
        int minimum = routes.Where(r => r >= 0).DefaultIfEmpty(-1).Min();
        string summary = $"{starts.Count} starts; {reachable:N0} of {ground:N0} clear tiles reachable; "
            + (minimum >= 0 ? $"nearest starts {minimum} steps apart." : "no start can walk to another.");
        return new MapGenerationReport(0, starts.Count, reachable, ground, minimum, summary) { NearestOpponentRoutes = routes };
    }
}
