/*
 * Repaints a chosen set of cells with generated terrain, and builds whole-map water and land
 * corner fields from a shared noise height. GenerateSelectedLandscape copies the source background
 * and measures how deep each selected cell lies inside the selection. It then paints layers whose
 * tile masks come from that depth and from noise, and returns the new background along with the
 * cells that now differ from the source. BuildNaturalLandscape samples NaturalHeight on a corner
 * grid, lifts ground around starts and along TerrainPath routes between them, then thresholds the
 * heights into an ocean field.
 */
using System.Numerics;

namespace JurassicWar.Core.Maps;

public static partial class MapGenerator
{
    private static TerrainGenerationResult GenerateSelectedLandscape(
        PwarMap source,
        TerrainCatalog terrain,
        HashSet<MapPoint> cells,
        TerrainFeature feature,
        int seed,
        CancellationToken cancellationToken)
    {
        // Start from the selected map's own terrain rather than a flat default fill.
        var map = CloneTerrainBackground(source);
        // This is the selection's bounding box. An empty selection makes Min throw, so at least
        // one cell must be passed.
        var left = cells.Min(p => p.X);
        var top = cells.Min(p => p.Y);
        var right = cells.Max(p => p.X);
        var bottom = cells.Max(p => p.Y);
        int width = right - left + 1, height = bottom - top + 1;
        // The noise scale follows the smaller side of the box, floored at 3. For a 20×14 box it is
        // 14/3.5 = 4; a 7-wide box gives 2, which is raised to 3.
        double scale = Math.Max(3, Math.Min(width, height) / 3.5);

        // A cell is interior when all four of its orthogonal neighbours are selected.
        bool IsInterior(MapPoint p) => cells.Contains(new MapPoint(p.X - 1, p.Y)) && cells.Contains(new MapPoint(p.X + 1, p.Y)) &&
                                cells.Contains(new MapPoint(p.X, p.Y - 1)) && cells.Contains(new MapPoint(p.X, p.Y + 1));
        var interior = cells.Where(IsInterior).ToArray();
        var distance = new Dictionary<MapPoint, int>();
        var queue = new Queue<MapPoint>();
        // Every border cell starts at distance 0, so the breadth-first search gives each reachable
        // cell its step count to the nearest border. A cell without an entry reads 0 through
        // GetValueOrDefault.
        foreach (var p in cells)
            if (!cells.Contains(new MapPoint(p.X - 1, p.Y)) || !cells.Contains(new MapPoint(p.X + 1, p.Y)) ||
                !cells.Contains(new MapPoint(p.X, p.Y - 1)) || !cells.Contains(new MapPoint(p.X, p.Y + 1)))
            { distance[p] = 0; queue.Enqueue(p); }
        while (queue.TryDequeue(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var d in SelectionCardinalNeighbours)
            {
                var n = new MapPoint(current.X + d.X, current.Y + d.Y);
                // A cell keeps the first distance it is given; breadth-first order makes that the
                // smallest one.
                if (!cells.Contains(n) || distance.ContainsKey(n)) continue;
                distance[n] = distance[current] + 1;
                queue.Enqueue(n);
            }
        }

        // Picks one material level for the feature. The assignment terrain is tried first; failing
        // that, the feature's primary material index; failing that, the rocky plateau ground. The
        // 16 tiles are then indexed by a 4-bit corner mask.
        void ApplyLayer(TerrainFeature f, IEnumerable<MapPoint> ps, int salt)
        {
            MaterialLevel? level = null;
            int material = 0;
            var assigned = terrain.AssignmentTerrain;
            if (assigned != null && terrain.TryGetMaterial(assigned, f, out level)) material = level.MaterialIndex;
            else if (!terrain.TryGetPrimaryMaterial(f, out material)) terrain.TryGetMaterial(TerrainCatalog.RockyPlateauGround, f, out level);
            // A material has one level per tile set: the map's own set, not set 0's tile numbers.
            MaterialLevel selected = level ?? terrain.Materials[material].Levels[map.TilesetId];
            ushort[] tiles = Enumerable.Range(0, 16).Select(i => terrain.GetTile(selected, i)).ToArray();
            foreach (MapPoint p in ps)
            {
                int mask = 0;
                // Grass, and any cell at least 3 steps deep, gets the full tile (mask 15).
                // Shallower cells build a partial mask from deep neighbours and then let noise
                // override it.
                if (f == TerrainFeature.Grass || distance.GetValueOrDefault(p) >= 3) mask = 15;
                else
                {
                    double n = Noise(p.X / 3.2, p.Y / 3.2, seed ^ salt);
                    // Bits 1, 2 and 4 stand for the right, lower and lower-right neighbours lying
                    // 3 or more steps deep.
                    if (cells.Contains(new MapPoint(p.X + 1, p.Y)) && distance.GetValueOrDefault(new MapPoint(p.X + 1, p.Y)) >= 3) mask |= 1;
                    if (cells.Contains(new MapPoint(p.X, p.Y + 1)) && distance.GetValueOrDefault(new MapPoint(p.X, p.Y + 1)) >= 3) mask |= 2;
                    if (cells.Contains(new MapPoint(p.X + 1, p.Y + 1)) && distance.GetValueOrDefault(new MapPoint(p.X + 1, p.Y + 1)) >= 3) mask |= 4;
                    // Noise above 0.72 forces the full tile and below 0.46 forces the empty tile.
                    // For example, n = 0.6 with only the right neighbour deep keeps mask 1.
                    if (n > 0.72) mask = 15;
                    else if (n < 0.46) mask = 0;
                    else if (mask == 15) mask = 0;
                }
                map.SetBg(p.X, p.Y, tiles[mask]);
                // Foreground is written only when a specific level was found; the material-index
                // fallback sets background alone.
                if (level is not null) map.SetFg(p.X, p.Y, terrain.GetFg(level, mask));
            }
        }
        // Each later layer overwrites the one before it on the cells it covers. Grass covers every
        // cell, since the default depth of 0 passes ≥ 0, soil covers interior cells 3 or more
        // deep, and stone covers those 5 or more deep. The salts give each layer its own noise.
        ApplyLayer(TerrainFeature.Grass, cells.Where(p => distance.GetValueOrDefault(p) >= 0), 0);
        ApplyLayer(TerrainFeature.Soil, interior.Where(p => distance.GetValueOrDefault(p) >= 3), 3);
        ApplyLayer(TerrainFeature.Stone, interior.Where(p => distance.GetValueOrDefault(p) >= 5), 5);
        if (feature == TerrainFeature.Mountains)
        {
            // Corner-grid flags of size (Width+1)×(Height+1), indexed by y·(Width+1)+x.
            var raised = new bool[(map.Width + 1) * (map.Height + 1)];
            foreach (var p in interior)
            {
                // dx and dy map the bounding box onto -1..1, and the penalty 0.28·r⁴ pulls the
                // ground down towards the box edges. At the box centre the penalty is about 0. At
                // a box corner r² ≈ 2, so the penalty is 1.12, which no height can overcome.
                double dx = (p.X - left + .5) * 2 / width - 1, dy = (p.Y - top + .5) * 2 / height - 1;
                double edge = .28 * Math.Pow(dx * dx + dy * dy, 2);
                if (NaturalHeight(p.X, p.Y, scale, seed ^ 7321) - edge > .47) raised[p.Y * (map.Width + 1) + p.X] = true;
            }
            // Every corner outside the interior is flagged, and the flags go to SmoothCliffField
            // together with the raised field.
            var anchors = new bool[raised.Length];
            Array.Fill(anchors, true);
            foreach (var p in interior) anchors[p.Y * (map.Width + 1) + p.X] = false;
            SmoothCliffField(raised, anchors, map.Width, map.Height);
            ApplyLayer(TerrainFeature.Cliffs, interior.Where(p => raised[p.Y * (map.Width + 1) + p.X]), 7);
        }
        else if (feature != TerrainFeature.Grassland)
        {
            // A cell counts as wet when its right or lower neighbour is also selected.
            bool IsWet(MapPoint p) => cells.Contains(new MapPoint(p.X + 1, p.Y)) || cells.Contains(new MapPoint(p.X, p.Y + 1));
            var wet = cells.Where(IsWet).ToHashSet();
            if (feature != TerrainFeature.Sea)
            {
                // Sand goes on interior cells that have a wet cell within two steps in a 5×5
                // window. Water is painted afterwards, so sand is left only along the shore. Sea
                // skips the sand entirely.
                ApplyLayer(TerrainFeature.Sand,
                    interior.Where(p => Enumerable.Range(-2, 5).Any(dy => Enumerable.Range(-2, 5).Any(dx => wet.Contains(new MapPoint(p.X + dx, p.Y + dy))))), 11);
            }
            ApplyLayer(TerrainFeature.Water, wet, 13);
            // Blend the water depth across the whole map, then restore every cell
            // outside the selection to its background from before the blend.
            var coastOptions = new MapGenerationOptions(
                map.Width, map.Height, map.TilesetId, GroundFill.Grass, Landscape.Grasslands,
                4, seed, 50, 65, true, true, true, true, LandscapeLayout.Mixed);
            // The layers above only touched selected cells, so this snapshot still holds the
            // source background everywhere else.
            var terrainBeforeCoast = CloneTerrainBackground(map);
            BlendWaterDepth(map, coastOptions, cancellationToken);
            // Shoals are added before the restore loop, while the blended depths are in place.
            if (feature == TerrainFeature.Sea) AddSelectedShoals(map, cells, seed);
            for (var y = 0; y < map.Height; y++)
                for (var x = 0; x < map.Width; x++)
                    if (!cells.Contains(new MapPoint(x, y)))
                        map.SetBg(x, y, terrainBeforeCoast.GetBg(x, y));
        }
        // The result is found by comparing against the source, so a cell repainted with its
        // original tile is not reported as changed.
        var actual = new List<MapPoint>();
        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
                if (map.GetBg(x, y) != source.GetBg(x, y)) actual.Add(new MapPoint(x, y));
        return new TerrainGenerationResult(map.BG, actual);
    }

    static void AddSelectedShoals(PwarMap map, HashSet<MapPoint> cells, int seed)
    {
        // A shoal needs the whole 4×4 window, offsets -2..1 on each axis, to be selected and full
        // water.
        bool OpenShoal(MapPoint p)
        {
            for (int dy = -2; dy < 2; dy++) for (int dx = -2; dx < 2; dx++)
                    if (!cells.Contains(new MapPoint(p.X + dx, p.Y + dy)) || !FullWater(map.GetBg(p.X + dx, p.Y + dy), map.TilesetId)) return false;
            return true;
        }
        int w = map.Width, h = map.Height, cw = w + 1;
        // The position of a tile in the depth table is its corner mask; tiles not in the table
        // count as all water (15).
        ushort[] depths = map.TilesetId == 0 ? WaterDepth0 : WaterDepth2;
        var ocean = new bool[cw * (h + 1)];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int m = Array.IndexOf(depths, map.GetBg(x, y)); if (m < 0) m = 15;
                // Bit yy·2+xx of the mask marks corner (x+xx, y+yy) as ocean.
                for (int yy = 0; yy <= 1; yy++) for (int xx = 0; xx <= 1; xx++) if ((m & (1 << (yy * 2 + xx))) != 0) ocean[(y + yy) * cw + x + xx] = true;
            }
        foreach (var p in cells)
            if (p.X >= 2 && p.Y >= 2 && p.X < w - 2 && p.Y < h - 2 && NaturalHeight(p.X, p.Y, 14, seed ^ 1753) > .59 && OpenShoal(p)) ocean[p.Y * cw + p.X] = false;
        ResolveCorners(ocean, w, h, default);
        // Only cells that are currently full water are retiled from the edited corner field.
        foreach (var p in cells) if (FullWater(map.GetBg(p.X, p.Y), map.TilesetId)) map.SetBg(p.X, p.Y, depths[Mask(ocean, w, p.X, p.Y)]);
    }

    static double NaturalHeight(double x, double y, double scale, int seed)
    {
        // Rotate the coordinate system and warp its sampling field to avoid
        // axis-aligned features.
        double warp = scale * .85;
        // The sample point is warped by (Noise − 0.5)·0.85·scale on each axis. Separate seed salts
        // keep the x and y offsets independent.
        double xw = x + (Noise(x / scale + 31, y / scale - 13, seed ^ 11291) - .5) * warp;
        double yw = y + (Noise(x / scale - 19, y / scale + 47, seed ^ 39827) - .5) * warp;
        const double Cos = 0.83, Sin = 0.56;
        // The rotation uses cos 0.83 and sin 0.56, whose squares sum to about 1, so the rotation
        // barely scales the field.
        double u = (xw * Cos + yw * Sin) / scale, v = (yw * Cos - xw * Sin) / scale;
        // Three octaves at frequencies 1, 2.13 and 4.71, weighted 0.62, 0.27 and 0.11, which sum
        // to 1.
        return Noise(u, v, seed) * .62 + Noise(u * 2.13 + 13, v * 2.13 - 7, seed ^ 7181) * .27 + Noise(u * 4.71 - 23, v * 4.71 + 17, seed ^ 7919) * .11;
    }

    static (bool[] Ocean, bool[] Cliff) BuildNaturalLandscape(MapGenerationOptions o, List<MapPoint> starts, CancellationToken cancellation)
    {
        // Heights live on corners, with (w+1)×(h+1) entries and a stride of w+1.
        int w = o.Width, h = o.Height, stride = w + 1;
        var height = new double[stride * (h + 1)]; var edgeVariation = new double[height.Length]; var reserved = new bool[height.Length];
        // For a 100×80 map the scale is 80/3.8 ≈ 21.05, and the default layout factor of 1.1
        // brings it to about 23.2.
        double scale = Math.Max(12, Math.Min(w, h) / 3.8);
        // Auto turns the seed, read as unsigned so negative seeds work, into layout value 1, 2 or
        // 3. For example, seed 5 gives 1 + 5 % 3 = 3.
        LandscapeLayout layout = o.Layout == LandscapeLayout.Auto ? (LandscapeLayout)(1 + (int)((uint)o.Seed % 3)) : o.Layout;
        scale *= layout switch { LandscapeLayout.BrokenCountry => .68, LandscapeLayout.BroadRegions => 1.55, _ => 1.1 };
        double skew = Noise(7, 19, o.Seed ^ 0x17FF) * Math.PI; double cos = Math.Cos(skew), sin = Math.Sin(skew);
        double threshold = o.Landscape switch { Landscape.River => .12, Landscape.Grasslands => .30, Landscape.Islands => .49, Landscape.Lakes => .47, _ => .50 };
        // Ruggedness moves the water line by 0.0015 per point away from 50. Islands at ruggedness
        // 70 get 0.49 + 0.03 = 0.52.
        threshold += (o.Ruggedness - 50) * .0015;
        for (int y = 0; y <= h; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int x = 0; x <= w; x++)
            {
                double sx = x * cos + y * sin, sy = y * cos - x * sin;
                // Long ridges compress one rotated axis and stretch the other, which elongates
                // features.
                if (layout == LandscapeLayout.LongRidges) { sx *= .48; sy *= 1.6; }
                double value = NaturalHeight(sx, sy, scale, o.Seed);
                value = layout switch
                {
                    LandscapeLayout.BrokenCountry => value * .78 + NaturalHeight(sx, sy, scale * .46, o.Seed ^ 8261) * .22,
                    LandscapeLayout.BroadRegions => value * .82 + NaturalHeight(sx, sy, scale * 2.7, o.Seed ^ 2147) * .18,
                    _ => value
                };
                if (o.Landscape == Landscape.Islands)
                { double edge = Math.Max(Math.Abs(x - w / 2.0) / (w / 2), Math.Abs(y - h / 2.0) / (h / 2)); value -= .16 * Math.Pow(edge, 4); }
                height[At(x, y)] = value;
                edgeVariation[At(x, y)] = (NaturalHeight(x + 123, y - 71, 11, o.Seed ^ 3413) - .5) * 9;
            }
        }
        // Each start's corner, offset by (1, 2), gets lifted ground: inner radius 10, outer radius
        // 13 + min(w, h)/45, which is 15 for a 90-cell side.
        foreach (var p in starts) ReserveOcean(p.X + 1, p.Y + 2, 10, 13 + Math.Min(w, h) / 45.0);
        for (int i = 0; i < starts.Count; i++)
        {
            // Starts are joined in a ring. With only two starts the second leg would repeat the
            // first in reverse, so it is skipped.
            if (starts.Count == 2 && i == 1) break;
            var a = starts[i]; var b = starts[(i + 1) % starts.Count];
            ReserveTerrainPath(new MapPoint(a.X + 1, a.Y + 2), new MapPoint(b.X + 1, b.Y + 2), i * 7919);
        }
        for (int i = 0; i < starts.Count / 3; i++)
        {
            // Cross links join start i to the start halfway round the ring. Six starts add 0→3 and
            // 1→4.
            var a = starts[i]; var b = starts[(i + starts.Count / 2) % starts.Count];
            ReserveTerrainPath(new MapPoint(a.X + 1, a.Y + 2), new MapPoint(b.X + 1, b.Y + 2), 19937 + i);
        }
        var ocean = height.Select(v => v < threshold).ToArray();
        if (o.Landscape is Landscape.Mountains or Landscape.VolcanicMountains)
            SmoothCliffField(ocean, reserved, w, h);
        bool rerun;
        do
        {
            cancellation.ThrowIfCancellationRequested();
            rerun = false;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    int m = Mask(ocean, w, x, y);
                    // Masks 6 and 9 are two diagonal corners without the other two. All four
                    // corners are filled as ocean, and the scan repeats because a fill can create
                    // new diagonal pairs.
                    if (m is 6 or 9)
                    {
                        int i = At(x, y);
                        ocean[i] = ocean[i + 1] = ocean[i + stride] = ocean[i + stride + 1] = true;
                        rerun = true;
                    }
                }
        } while (rerun);
        return (ocean, reserved);

        int At(int x, int y) => y * stride + x;

        // Lifts the ground around a start above the water line: fully within the inner radius
        // (and reserved), fading out to the outer one.
        void ReserveOcean(int cx, int cy, int inner, double outer)
        {
            // Inside the inner radius the ground rises to at least threshold + 0.1. Between the
            // radii the lift fades linearly to nothing at the outer radius, and ground already
            // higher stays unchanged. For example, halfway between radii with height 0.3 and
            // lifted 0.6, the height becomes 0.45.
            double lifted = threshold + .1;
            for (int y = Math.Max(0, cy - (int)outer); y <= Math.Min(h, cy + (int)outer); y++)
                for (int x = Math.Max(0, cx - (int)outer); x <= Math.Min(w, cx + (int)outer); x++)
                {
                    double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (d > outer) continue;
                    int i = At(x, y);
                    if (d <= inner) { height[i] = Math.Max(height[i], lifted); reserved[i] = true; }
                    else height[i] = Math.Max(height[i], height[i] + (lifted - height[i]) * (outer - d) / (outer - inner));
                }
        }

        // Keeps a walkable land route between two starts: every corner within one step of the
        // cheapest path is lifted above the water line and reserved.
        void ReserveTerrainPath(MapPoint a, MapPoint b, int seed)
        {
            // Each path corner and its 3×3 neighbourhood, clipped to the grid, is raised to at
            // least threshold + 0.06 and reserved.
            foreach (var p in TerrainPath(a, b, height, threshold, w, h, o.Seed ^ seed, cancellation))
                for (int y = Math.Max(0, p.Y - 1); y <= Math.Min(h, p.Y + 1); y++)
                    for (int x = Math.Max(0, p.X - 1); x <= Math.Min(w, p.X + 1); x++)
                    { int i = At(x, y); height[i] = Math.Max(height[i], threshold + .06); reserved[i] = true; }
        }
    }

    static List<MapPoint> TerrainPath(MapPoint a, MapPoint b, double[] height, double threshold, int w, int h, int seed, CancellationToken cancellation)
    {
        // Paths keep three cells off every edge, so an end nearer it could never be joined and
        // the backtrack below would find no chain.
        if (new[] { a, b }.Any(p => p.X < 3 || p.Y < 3 || p.X > w - 3 || p.Y > h - 3))
            throw new InvalidDataException("The starts do not fit: they lie too near the map's edge. Try a larger map.");
        // A* search over corners with eight neighbours; prev records each corner's best
        // predecessor for the backtrack.
        int stride = w + 1, start = a.Y * stride + a.X, goal = b.Y * stride + b.X;
        double[] cost = Enumerable.Repeat(double.PositiveInfinity, height.Length).ToArray(); int[] prev = new int[height.Length];
        var frontier = new PriorityQueue<int, double>();
        cost[start] = 0; frontier.Enqueue(start, 0); var closed = new bool[height.Length];
        // The search stops once the goal is dequeued. Stale queue entries for closed corners are
        // skipped at the next line.
        while (frontier.TryDequeue(out int i, out _) && i != goal)
        {
            if (closed[i]) continue; closed[i] = true; int x = i % stride, y = i / stride;
            // Cancellation is checked only on indices that are multiples of 256, which keeps the
            // check cheap.
            if ((i & 255) == 0) cancellation.ThrowIfCancellationRequested();
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    int nx = x + dx, ny = y + dy;
                    // Paths stay three cells clear of every map edge.
                    if (nx < 3 || ny < 3 || nx > w - 3 || ny > h - 3) continue;
                    // A step costs 1, or √2 on a diagonal, times (1 + 13·deficit + 1.4·noise),
                    // where deficit is how far the corner lies below threshold + 0.06. A corner at
                    // 0.40 with threshold 0.50 adds 0.16·13 = 2.08.
                    int j = ny * stride + nx; if (closed[j]) continue; double dist = (dx != 0 && dy != 0 ? 1.41421356237 : 1) * (1 + Math.Max(0, threshold + .06 - height[j]) * 13 + Noise(nx / 15.0, ny / 15.0, seed ^ 4441) * 1.4);
                    // The queue priority adds the straight-line distance to b to the path cost.
                    double next = cost[i] + dist; if (next >= cost[j]) continue; cost[j] = next; prev[j] = i; frontier.Enqueue(j, next + Math.Sqrt((nx - b.X) * (nx - b.X) + (ny - b.Y) * (ny - b.Y)));
                }
        }
        var path = new List<MapPoint>(); int at = goal;
        // Follows prev back from the goal, then adds a and reverses to give the order a → b.
        while (at != start) { path.Add(new MapPoint(at % stride, at / stride)); at = prev[at]; }
        path.Add(a); path.Reverse(); return path;
    }
}
