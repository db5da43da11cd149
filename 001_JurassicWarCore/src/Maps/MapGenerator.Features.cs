/*
 * Adds the features laid on top of shaped terrain: soil and stone patches with pebbles on grass,
 * hunting grounds of animals for each tribe, plant cover, and volcanic lava. Hunting grounds are
 * placed using the breadth-first walking distances from GroundDistances. They return a reserved
 * mask that AddVegetation uses to keep plants off the grounds and off the paths from each animal
 * and its escape points back to its start. AddVegetation then walks again from each start and
 * throws if plants cut any of those paths. Lava placement draws a feature, asks a caller-supplied
 * connectivity check, and restores a background snapshot when the check fails. Each random choice
 * draws from a GeneratorRandom seeded from the options seed combined with a constant for that
 * feature.
 */
namespace JurassicWar.Core.Maps;

public static partial class MapGenerator
{
    /// <summary>
    /// Set 2 is matched against one list of bridge tile numbers, and every other set against a
    /// second list.
    /// </summary>
    private static bool IsBridge(ushort tile, int set) => set == 2 ? tile is (36 or 37 or 38 or 94 or 95 or 96 or 106 or 107 or 108 or 123 or 124 or 125 or 140 or 141 or 142 or 156 or 157 or 158)
        : tile is (153 or 154 or 155 or 198 or 199 or 200 or 210 or 211 or 212 or 225 or 226 or 227 or 239 or 240 or 241 or 254 or 255 or 256);
    /// <summary>
    /// A tile counts when it is a bridge, full water, or in its set's coast lists, with one
    /// excluded tile per list; set 2 uses only the volcanic coast list, other sets both the plain
    /// and sand lists.
    /// </summary>
    private static bool IsWaterOrBridge(ushort tile, int set) => IsBridge(tile, set) || FullWater(tile, set) || (set == 2 ? tile != 0x0187 && VolcanicCoast.Contains(tile) : (tile != 0x0081 && Coast.Contains(tile)) || (tile != 0x021D && SandCoast.Contains(tile)));

    /// <summary>
    /// Turns patches of pure grass into soil, then stone, and scatters pebbles, returning how many
    /// tiles changed. A noise field clears corners on the corner grid, and the Mask of a tile's
    /// four corners picks either a full tile or a transition tile.
    /// </summary>
    private static int AddGroundTextures(PwarMap map, MapGenerationOptions o, TerrainCatalog terrain, System.Threading.CancellationToken cancellation)
    {
        // With detail off, the map is untouched and zero changes are reported.
        if (o.Detail == 0) return 0;
        // stride is w + 1 because the masks index corners, and there is one more corner than tiles
        // in each direction.
        int w = map.Width, h = map.Height, stride = w + 1, variations = 0;
        var random = new GeneratorRandom(o.Seed ^ 0x20A981);
        var grass = TerrainCatalog.GrassVariants(o.Tileset).ToHashSet();
        var eligible = new bool[stride * (h + 1)];
        // A corner is eligible only when the 4 by 4 tiles from two left and above to one right and
        // below are all grass; the two-cell margin keeps those reads inside the map.
        for (int y = 2; y < h - 2; y++) for (int x = 2; x < w - 2; x++)
        {
            bool only = true;
            for (int dy = -2; dy <= 1 && only; dy++) for (int dx = -2; dx <= 1; dx++) if (!grass.Contains(map.GetBg(x + dx, y + dy))) { only = false; break; }
            eligible[y * stride + x] = only;
        }
        for (int pass = 0; pass < 2; pass++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each pass starts from a grid with every corner present, so only that pass's own
            // noise shapes its patches.
            var present = Enumerable.Repeat(true, eligible.Length).ToArray();
            // Example: detail 100 on a non-volcanic map gives 0.67 - 0.13 = 0.54 for soil and 0.63
            // for stone, so stone needs higher noise; volcanic maps use 0.30 in both passes.
            double threshold = o.Landscape == Landscape.VolcanicMountains ? 0.30 : 0.67 - o.Detail * 0.0013 + (pass == 1 ? 0.09 : 0);
            // A corner is cleared when it is eligible, its four tiles are still grass, and noise
            // at this pass's scale and seed is above the threshold; in the stone pass, soil tiles
            // are no longer grass and keep their corners.
            for (int y = 2; y < h - 2; y++) for (int x = 2; x < w - 2; x++)
                if (eligible[y * stride + x] && grass.Contains(map.GetBg(x - 1, y - 1)) && grass.Contains(map.GetBg(x, y - 1)) && grass.Contains(map.GetBg(x - 1, y)) && grass.Contains(map.GetBg(x, y)) && NaturalHeight(x, y, pass == 0 ? 10 : 7, o.Seed ^ (pass == 0 ? 0x185B : 0x2063)) > threshold)
                    present[y * stride + x] = false;
            // Four smoothing rounds restore all four corners of any tile whose mask is 6 or 9, so
            // those patterns are filled back with grass instead of being drawn.
            for (int smooth = 0; smooth < 4; smooth++)
                for (int y = 1; y < h - 1; y++) for (int x = 1; x < w - 1; x++)
                {
                    int mask = Mask(present, w, x, y);
                    if (mask is 6 or 9) present[y * stride + x] = present[y * stride + x + 1] = present[(y + 1) * stride + x] = present[(y + 1) * stride + x + 1] = true;
                }
            // Pass 0 draws soil over grass and pass 1 draws stone, each from the corner table for
            // set 0 or set 2.
            ushort[] corners = pass == 0 ? o.Tileset == 0 ? SoilGrass0 : SoilGrass2 : o.Tileset == 0 ? StoneGrass0 : StoneGrass2;
            ushort[] full = pass == 0 ? o.Tileset == 0 ? [0x00E4, 0x00F2, 0x00F3, 0x0101] : [0x0080, 0x008F, 0x0090, 0x009F] : terrain.Variants(o.Tileset, GroundFill.Stone);
            for (int y = 1; y < h - 1; y++) for (int x = 1; x < w - 1; x++)
            {
                int mask = Mask(present, w, x, y);
                // Mask 15 means every corner is present, so the tile stays grass; tiles that are
                // no longer grass are skipped.
                if (mask == 15 || !grass.Contains(map.GetBg(x, y))) continue;
                // Mask 0 gets a random full tile; any other mask gets its entry in the corner
                // table.
                ushort tile = mask == 0 ? full[random.Next(full.Length)] : corners[mask];
                // Every texture tile must carry movement flag 1; any other value throws instead of
                // being written.
                if (terrain.Flags(o.Tileset, tile) != 1) throw new InvalidDataException("Ground texture has incompatible native movement flags.");
                map.SetBg(x, y, tile);
                variations++;
            }
        }
        // Pebbles are tried only on eligible corners whose tile is still grass, away from a
        // three-cell border.
        ushort[] pebbles = o.Tileset == 0 ? [0x01E3, 0x01E4, 0x01E5] : [0x0101, 0x0102, 0x0103];
        // The draw passes when it is below Detail / 2 (integer division) out of 10000, so detail
        // 100 gives 50; mountain landscapes skip the noise test, and others need stone-scale noise
        // above 0.54.
        for (int y = 3; y < h - 3; y++) for (int x = 3; x < w - 3; x++)
            if (eligible[y * stride + x] && grass.Contains(map.GetBg(x, y)) && random.Next(10000) < o.Detail / 2
                && (o.Landscape is Landscape.Mountains or Landscape.VolcanicMountains || NaturalHeight(x, y, 7, o.Seed ^ 0x2063) > 0.54))
            {
                ushort tile = pebbles[random.Next(pebbles.Length)];
                // Unlike a texture tile, a pebble with the wrong flag is simply not placed.
                if (terrain.Flags(o.Tileset, tile) == 1) { map.SetBg(x, y, tile); variations++; }
            }
        return variations;
    }

    /// <summary>
    /// Places hunting grounds for each tribe and returns them with a reserved mask of cells that
    /// vegetation must leave free. Each kind is placed for all tribes together, and walking
    /// distances from every start decide which cells belong to which tribe.
    /// </summary>
    private static (List<HuntingGround> Grounds, bool[] Reserved) AddHuntingGrounds(PwarMap map, MapGenerationOptions o, TerrainCatalog terrain, List<MapPoint> starts, StartTemplates templates, CancellationToken cancellation)
    {
        int w = map.Width, h = map.Height;
        var grounds = new List<HuntingGround>();
        var reserved = new bool[w * h];
        // Without wildlife templates nothing is placed, and an empty mask is returned.
        if (templates.Wildlife == null) return (grounds, reserved);
        // Cells under huts and players cannot hold animals; this set also grows as animals are
        // added.
        var occupied = starts.SelectMany(s => MapStartLocations.Footprint(MapStartLocations.Hut + MapStartLocations.Player, s)).ToHashSet();
        var open = new bool[w * h];
        // Animals stand only on clear, non-bridge cells outside every start's 26 footprint.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) open[y * w + x] = terrain.Clear(map, x, y) && !IsBridgeTile(map.GetBg(x, y), o.Tileset);
        foreach (var start in starts) foreach (var point in MapStartLocations.Footprint(26, start)) open[point.Y * w + point.X] = false;
        // There is one distance array per start, aligned with starts, so tribe i reads
        // distances[i].
        var distances = starts.Select(s => GroundDistances(map, terrain, starts, s)).ToArray();
        var rng = new GeneratorRandom(o.Seed ^ 0x1BA819);
        int verySmall = 1 + rng.Next(3);
        // verySmall plus (4 - verySmall) always gives each tribe four animals of kinds 23 and 22 together.
        foreach (var (kind, count, radius) in new[] { (23, verySmall, 11), (22, 4 - verySmall, 15), (20, 1 + rng.Next(2), 19) })
        {
            if (!templates.WildlifeKinds.TryGetValue(kind, out var animal)) throw new InvalidDataException("Missing original wildlife definition.");
            // Example for radius 11: bands start at 11, 15, 7, 7, 23, 27, 31, 35 steps and each is
            // four steps wide; the repeated 7 is tried again with a fresh shuffle, because rng has
            // advanced.
            var offsets = new[] { radius, radius + 4, Math.Max(7, radius - 4), 7, 23, 27, 31, 35 };
            // Offsets are tried in order until one places this kind's ground for every tribe. If all
            // fail, generation stops rather than leaving a tribe without hunting.
            if (!offsets.Any(offset => AddUnreachableHuntingGround(kind >= 22, animal, offset, offset + 4, count)))
                throw new InvalidDataException("This crowded landscape has no fair hunting space for every tribe. Try a larger map or another seed.");
        }
        // The extra field kind depends on the landscape; it is optional, so a failure to place it
        // is ignored.
        int smallField = o.Landscape switch { Landscape.Grasslands => 16, Landscape.Islands or Landscape.Lakes or Landscape.River => 17, _ => 19 };
        if (o.Detail > 0 && templates.WildlifeKinds.TryGetValue(smallField, out var ground)) AddUnreachableHuntingGround(false, ground, 26, 32, 1 + rng.Next(3));
        // Kind 21 is added only with detail above 30 and at least 1800 cells per start; for
        // example, 128 by 64 with four starts gives 2048.
        if (o.Detail > 30 && (long)w * h / starts.Count >= 1800 && templates.WildlifeKinds.TryGetValue(21, out var gatherers)) AddUnreachableHuntingGround(false, gatherers, 23, 29, 1 + rng.Next(2));
        return (grounds, reserved);

        // Gives every tribe one ground of count animals on cells its start walks minimum to maximum
        // steps to and no other start reaches as soon, or none when one tribe's does not fit.
        bool AddUnreachableHuntingGround(bool rabbits, byte[] animal, int minimum, int maximum, int count)
        {
            // Grounds are collected here and committed only after every tribe has one, so a failed
            // call leaves grounds, reserved and occupied unchanged.
            var placed = new List<HuntingGround>();
            for (int tribe = 0; tribe < starts.Count; tribe++)
            {
                cancellation.ThrowIfCancellationRequested();
                var distance = distances[tribe];
                // A cell fits an animal when it is open and free, in the band, nearer this start than
                // any other, and the tribe reaches the escape points that AddVegetation checks.
                bool Fits(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && open[y * w + x] && !occupied.Contains(new(x, y))
                    && minimum <= distance[y * w + x] && distance[y * w + x] <= maximum && distances.Where((_, i) => i != tribe).All(other => other[y * w + x] < 0 || other[y * w + x] > distance[y * w + x])
                    && Escapes(new(x, y)).All(e => e >= 0 && e < w * h && distance[e] > 0);
                int before = placed.Count;
                // Up to 32 centres are tried in seeded order; the ground is the box around one.
                foreach (int centre in Enumerable.Range(0, w * h).Where(i => Fits(i % w, i / w)).OrderBy(_ => rng.Next(int.MaxValue)).Take(32).ToList())
                {
                    // The box is centred on the chosen cell and may reach past the map; Fits
                    // rejects any cell outside it.
                    int px = centre % w - WildlifeGround.Width / 2, py = centre / w - WildlifeGround.Height / 2;
                    var herd = new List<MapPoint>();
                    // Cells are scanned row by row and taken while they fit and stay at least 3
                    // apart (squared distance 9) from animals already chosen.
                    for (int j = 0; j < WildlifeGround.Width * WildlifeGround.Height && herd.Count < count; j++)
                    {
                        var p = new MapPoint(px + j % WildlifeGround.Width, py + j / WildlifeGround.Width);
                        if (Fits(p.X, p.Y) && herd.All(a => (a.X - p.X) * (a.X - p.X) + (a.Y - p.Y) * (a.Y - p.Y) >= 9)) herd.Add(p);
                    }
                    // A centre counts only when the whole herd fits; otherwise the next centre is
                    // tried.
                    if (herd.Count == count) { placed.Add(new(px, py, rabbits, [.. herd]) { Tribe = tribe }); break; }
                }
                // If one tribe has no ground, the whole kind fails, so the caller can move on to
                // the next band.
                if (placed.Count == before) return false;
            }
            foreach (var ground in placed)
            {
                grounds.Add(ground);
                // Reserving the box keeps plants off the ground; later grounds may share it but
                // not an animal's cell.
                for (int j = 0; j < WildlifeGround.Width * WildlifeGround.Height; j++)
                {
                    int x = ground.X + j % WildlifeGround.Width, y = ground.Y + j / WildlifeGround.Width;
                    if (x >= 0 && y >= 0 && x < w && y < h) reserved[y * w + x] = true;
                }
                // Adding the animals to occupied keeps later grounds from reusing their cells.
                foreach (var point in ground.Animals) { MapStartLocations.AddWildlife(map, terrain, point, animal); occupied.Add(point); }
                foreach (int cell in ground.Animals.SelectMany(a => Escapes(a).Append(a.Y * w + a.X)))
                {
                    // The way back to the start, one step nearer each time, is reserved so plants
                    // leave it free.
                    for (int at = cell, x = at % w, y = at / w; distances[ground.Tribe][at] > 0; x = at % w, y = at / w)
                    {
                        reserved[at] = true;
                        // Breadth-first distances give every reached cell a neighbour exactly one
                        // step nearer, so First finds one; the walk stops at the start's distance
                        // 0, which is not reserved.
                        at = new[] { x > 0 ? at - 1 : -1, x < w - 1 ? at + 1 : -1, y > 0 ? at - w : -1, y < h - 1 ? at + w : -1 }.First(n => n >= 0 && distances[ground.Tribe][n] == distances[ground.Tribe][at] - 1);
                    }
                }
            }
            return true;
        }

        // The cells four rows below an animal that AddVegetation keeps reachable from its start,
        // indexed as it indexes them.
        IEnumerable<int> Escapes(MapPoint a) => new[] { -16, -10, -4, 4, 10 }.Select(dx => (a.Y + 4) * w + a.X + dx);
    }

    /// <summary>
    /// Counts breadth-first steps from origin across four-neighbour clear cells, with every start's
    /// 26 footprint closed; unreached cells stay -1. The origin is set to 0 even when closed, so
    /// its open neighbours still get 1, and each cell is set only on its first visit, which gives
    /// the shortest count.
    /// </summary>
    private static int[] GroundDistances(PwarMap map, TerrainCatalog terrain, List<MapPoint> starts, MapPoint origin)
    {
        int width = map.Width, height = map.Height;
        var open = new bool[width * height];
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) open[y * width + x] = terrain.Clear(map, x, y);
        foreach (var start in starts) foreach (var point in MapStartLocations.Footprint(26, start)) open[point.Y * width + point.X] = false;
        var result = Enumerable.Repeat(-1, width * height).ToArray();
        var queue = new Queue<int>();
        int first = origin.Y * width + origin.X;
        result[first] = 0;
        queue.Enqueue(first);
        while (queue.TryDequeue(out int i))
        {
            int x = i % width, y = i / width;
            void Visit(int next) { if (open[next] && result[next] < 0) { result[next] = result[i] + 1; queue.Enqueue(next); } }
            if (x > 0) Visit(i - 1);
            if (x < width - 1) Visit(i + 1);
            if (y > 0) Visit(i - width);
            if (y < height - 1) Visit(i + width);
        }
        return result;
    }

    /// <summary>
    /// Plants vegetation on shuffled cells and undoes all of it if planting opened a start route
    /// that was closed before. It then checks that every animal and its escape points are still
    /// reachable from its tribe's start. The counts for each plant group go into the report, and
    /// surfaces is passed through.
    /// </summary>
    private static MapEcologyReport AddVegetation(PwarMap map, MapGenerationOptions o, TerrainCatalog terrain, List<MapPoint> starts, bool[] routes, bool[] hunting, List<HuntingGround> grounds, int surfaces, CancellationToken cancellation)
    {
        // With detail off, no plants are placed and the grounds are still reported.
        if (o.Detail == 0) return new MapEcologyReport(0, 0, 0, surfaces) { HuntingGrounds = grounds };
        int w = map.Width, h = map.Height;
        var random = new GeneratorRandom(o.Seed ^ 0x91AB3);
        var grass = TerrainCatalog.GrassVariants(o.Tileset).ToHashSet();
        var sand = terrain.Variants(o.Tileset, GroundFill.Sand).ToHashSet();
        var shoreDistance = Enumerable.Repeat(int.MaxValue, w * h).ToArray();
        var queue = new Queue<int>();
        // Shore distance spreads breadth-first from all non-bridge water cells at once, and only
        // on set 0; on other sets every cell stays at int.MaxValue, so nearWater is never true
        // there.
        if (o.Tileset == 0) for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (IsWaterOrBridge(map.GetBg(x, y), 0) && !IsBridge(map.GetBg(x, y), 0)) { int i = y * w + x; shoreDistance[i] = 0; queue.Enqueue(i); }
        while (queue.TryDequeue(out int value))
        {
            // Cells at distance 7 are not expanded, so stored distances stop at 7 and farther
            // cells keep int.MaxValue.
            if (shoreDistance[value] >= 7) continue;
            int x = value % w, y = value / w;
            void Visit(int next) { int distance = shoreDistance[value] + 1; if (distance < shoreDistance[next]) { shoreDistance[next] = distance; queue.Enqueue(next); } }
            if (x > 0) Visit(value - 1);
            if (x < w - 1) Visit(value + 1);
            if (y > 0) Visit(value - w);
            if (y < h - 1) Visit(value + w);
        }
        // Routes before planting, compared afterwards to detect a plant that changed them.
        var baseline = NearestStartRoutes(map, terrain, starts);
        var candidates = new List<MapPoint>();
        int small = 0, standing = 0, lava = 0;
        var order = Enumerable.Range(0, w * h).ToArray();
        // A Fisher–Yates shuffle driven by the seeded generator, so planting does not run in row
        // order.
        for (int i = order.Length - 1; i > 0; i--) { int j = random.Next(i + 1); (order[i], order[j]) = (order[j], order[i]); }
        foreach (int value in order)
        {
            cancellation.ThrowIfCancellationRequested();
            int x = value % w, y = value / w;
            // Skips the three-cell border, reserved hunting cells, route cells (indexed on the w +
            // 1 corner grid), and cells within 3 of the point one right of any start.
            if (x < 3 || y < 3 || x >= w - 3 || y >= h - 3 || hunting[value] || routes[y * (w + 1) + x] || starts.Any(s => Math.Abs(s.X + 1 - x) <= 3 && Math.Abs(s.Y - y) <= 3)) continue;
            ushort tile = map.GetBg(x, y);
            // Textured means soil from the first texture pass, either a soil corner or one of the
            // soil fills; stone tiles do not count.
            bool textured = !grass.Contains(tile) && ((o.Tileset == 0 ? SoilGrass0 : SoilGrass2).Contains(tile) || (o.Tileset == 0 ? tile is 0x00E4 or 0x00F2 or 0x00F3 or 0x0101 : tile is 0x0080 or 0x008F or 0x0090 or 0x009F));
            if (!sand.Contains(tile) && !grass.Contains(tile) && !textured) continue;
            double height = NaturalHeight(x, y, 13, o.Seed ^ 0x1721);
            bool nearWater = shoreDistance[value] <= 7;
            // Density rises inside a ground's box (up to 11 rows below its top), inside two
            // circles of radius 15 and 16 at fixed offsets from it, and around a fifth animal.
            // Otherwise shores get 0.18 and height sets the rest; for example, height 0.6 gives
            // (0.6 - 0.36) × 1.15 = 0.276.
            double density = grounds.Any(g => ((g.X <= x && x <= g.X + WildlifeGround.Width && g.Y <= y && y <= g.Y + 11) ||
                ((long)(x - g.X - 14) * (x - g.X - 14) + (long)(y - g.Y - 4) * (y - g.Y - 4) <= 225) ||
                (g.Animals.Length == 5 && Math.Abs(x - g.Animals[4].X) <= 11 && Math.Abs(y - g.Animals[4].Y) <= 6) ||
                ((long)(x - g.X - 12) * (x - g.X - 12) + (long)(y - g.Y - 24) * (y - g.Y - 24) <= 256))) ? 0.25 + height * 0.5 : nearWater ? 0.18 : Math.Clamp((height - 0.36) * 1.15, 0.015, 0.35);
            // Example: density 0.276 at detail 100 keeps draws below 2760 out of 10000.
            if (random.Next(10000) >= density * o.Detail * 100) continue;
            bool clear = true;
            // The whole 5 by 5 block must be walkable and bridge-free; the 2047 mask drops any
            // plant variant, so only the base tile is tested.
            for (int ny = -2; ny <= 2 && clear; ny++) for (int nx = -2; nx <= 2; nx++)
                if (!terrain.Walkable(o.Tileset, (ushort)(map.GetBg(x + nx, y + ny) & 2047)) || IsBridgeTile(map.GetBg(x + nx, y + ny), o.Tileset)) { clear = false; break; }
            // Noise-shifted lines every 7 columns and every 9 rows stay bare, leaving winding gaps
            // through the cover.
            if (!clear || (x + (int)(Noise(y / 9.0, 1, o.Seed) * 3)) % 7 == 0 || (y + (int)(Noise(x / 9.0, 2, o.Seed) * 3)) % 9 == 0) continue;
            int variant;
            // Near water on set 0 gives small plants, textured volcanic ground gives lava plants,
            // and all else gives standing plants; on mountain maps variant 1 comes only when
            // random.Next(4) is 0.
            if (nearWater && o.Tileset == 0) { variant = 4 + random.Next(3); small++; }
            else if (textured && o.Landscape == Landscape.VolcanicMountains) { variant = 8 + random.Next(2); lava++; }
            else
            {
                variant = o.Landscape is Landscape.Mountains or Landscape.VolcanicMountains
                    ? random.Next(4) == 0 ? 1 : 2 + random.Next(2)
                    : 1 + random.Next(3);
                standing++;
            }
            // The variant is packed above the low 11 bits of the background value, which is why
            // 0x7FF strips it again.
            map.SetBg(x, y, (ushort)(tile | variant << 11));
            candidates.Add(new MapPoint(x, y));
        }
        // If any route that was negative before planting is non-negative now, every planted cell
        // goes back to its base tile and all counts drop to zero.
        if (NearestStartRoutes(map, terrain, starts).Where((route, index) => baseline[index] < 0 && route >= 0).Any())
        {
            foreach (var point in candidates) map.SetBg(point.X, point.Y, (ushort)(map.GetBg(point.X, point.Y) & 0x7FF));
            small = standing = lava = 0;
        }
        foreach (var tribe in grounds.GroupBy(g => g.Tribe))
        {
            var start = starts[tribe.Key];
            // The walk starts four rows below the start; each animal and the five cells four rows
            // below it at the Escapes offsets must be reached, or generation throws.
            var reachable = GroundDistances(map, terrain, starts, new MapPoint(start.X, start.Y + 4));
            if (tribe.SelectMany(g => g.Animals).Any(a =>
            {
                return reachable[a.Y * w + a.X] < 0 || Enumerable.Range(0, 5).Any(index =>
                {
                    int x = a.X + (index == 0 ? -16 : index == 1 ? -10 : index == 2 ? -4 : index == 3 ? 4 : 10), y = a.Y + 4;
                    return !(x == a.X && y == a.Y) && reachable[y * w + x] < 0;
                });
            })) throw new InvalidDataException("Vegetation blocked a wildlife escape route.");
        }
        return new MapEcologyReport(standing, small, lava, surfaces) { HuntingGrounds = grounds };
    }

    /// <summary>
    /// Tries one lava channel and, on maps of at least 12000 cells, one lava lake with a shifted
    /// seed; for example, 100 by 100 is 10000 cells, so there is no lake. The channel's count is
    /// taken from the first slot and the lake's from the second, matching what AddLavaFeature
    /// returns for each.
    /// </summary>
    private static (int Lakes, int Volcanoes) AddLavaFeatures(PwarMap map, MapGenerationOptions options, TerrainCatalog terrain, List<MapPoint> starts, Func<bool> connected, CancellationToken cancellation)
    {
        var volcano = AddLavaFeature(map, options, terrain, starts, connected, cancellation, true);
        var lake = map.Width * map.Height < 12000 ? (0, 0) : AddLavaFeature(map, options with { Seed = options.Seed ^ 0x3CB }, terrain, starts, connected, cancellation, false);
        return (volcano.Item1, lake.Item2);
    }

    /// <summary>
    /// Places one lava feature at up to 600 random spots and keeps the first placement that passes
    /// the connected callback.
    /// </summary>
    private static (int Lakes, int Volcanoes) AddLavaFeature(PwarMap map, MapGenerationOptions o, TerrainCatalog terrain, List<MapPoint> starts, Func<bool> connected, CancellationToken cancellation, bool channel)
    {
        // Lava is only placed on volcanic maps with detail on and both sides at least 64. This
        // keeps the random ranges in the placement loop positive. Its tiles and dry earth are set
        // 2's numbering, which set 0 does not share.
        if (o.Landscape != Landscape.VolcanicMountains || o.Detail == 0 || map.TilesetId == 0 || Math.Min(map.Width, map.Height) < 64) return (0, 0);
        var random = new GeneratorRandom(o.Seed ^ 0x77A471);
        // The channel length is 12 plus a draw bounded by a fifth of the shorter side, with a
        // bound of at least 1; if no image is built, there is no channel.
        var volcanoImage = channel ? BuildLavaRiver(terrain, o.Seed, 12 + random.Next(Math.Max(1, Math.Min(map.Width, map.Height) / 5)), cancellation) : null;
        if (channel && volcanoImage == null) return (0, 0);
        // Channel images are indexed [row, column]; the lake reads the flat LavaLake table row by
        // row, 21 wide and 22 high.
        int localWidth = volcanoImage?.GetLength(1) ?? 21, localHeight = volcanoImage?.GetLength(0) ?? 22;
        var background = terrain.Variants(2, GroundFill.DryEarth);
        for (int attempt = 0; attempt < 600; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            // left and top keep the feature at least 4 cells from each edge, which leaves room for
            // the 2-cell fringe.
            int left = 4 + random.Next(map.Width - localWidth - 8), top = 4 + random.Next(map.Height - localHeight - 8);
            bool clear = true;
            // Each cell within 2 of a lava cell is checked: it may not lie within 9 of a start's
            // offset point, be water or bridge under set 2, or fall in the 480 to 559 tile range.
            for (int y = top - 2; y < top + localHeight + 2 && clear; y++) for (int x = left - 2; x < left + localWidth + 2; x++)
            {
                bool existing = false;
                for (int dy = -2; dy <= 2 && !existing; dy++) for (int dx = -2; dx <= 2; dx++)
                {
                    int lx = x - left + dx, ly = y - top + dy;
                    if (lx >= 0 && ly >= 0 && lx < localWidth && ly < localHeight && (volcanoImage == null ? LavaLake[ly * localWidth + lx] : volcanoImage[ly, lx]) != 0) { existing = true; break; }
                }
                if (existing && (starts.Any(s => Math.Abs(s.X + 1 - x) <= 9 && Math.Abs(s.Y + 2 - y) <= 9) ||
                    IsWaterOrBridge(map.GetBg(x, y), 2) || map.GetBg(x, y) is >= 480 and < 560)) clear = false;
            }
            if (!clear) continue;
            // A snapshot of the background, restored when this placement breaks connectivity.
            var originalMap = map.BG.ToArray();
            var present = Enumerable.Repeat(true, (map.Width + 1) * (map.Height + 1)).ToArray();
            var features = new List<(int X, int Y, ushort Background)>();
            for (int localY = 0; localY < localHeight; localY++) for (int localX = 0; localX < localWidth; localX++)
            {
                ushort lake = volcanoImage == null ? LavaLake[localY * localWidth + localX] : volcanoImage[localY, localX];
                if (lake == 0) continue;
                features.Add((left + localX, top + localY, lake));
                // Each lava cell clears the 4 by 4 corners around it, so earth rings the lava by
                // one tile before ResolveCorners settles the grid.
                for (int y = -1; y <= 2; y++) for (int x = -1; x <= 2; x++) present[(top + localY + y) * (map.Width + 1) + left + localX + x] = false;
            }
            ResolveCorners(present, map.Width, map.Height, cancellation);
            for (int y = top - 2; y < top + localHeight + 2; y++) for (int x = left - 2; x < left + localWidth + 2; x++)
            {
                int mask = Mask(present, map.Width, x, y);
                // Fringe tiles with every corner cleared get dry earth, partly cleared tiles get
                // an EarthGrass transition, and tiles with every corner present are left alone.
                if (mask != 15) map.SetBg(x, y, mask == 0 ? background[random.Next(background.Length)] : EarthGrass[mask]);
            }
            // Lava tiles are written last so they replace the earth drawn under them.
            foreach (var feature in features) map.SetBg(feature.X, feature.Y, feature.Background);
            // The caller's connected check runs only after the feature is fully drawn; on failure
            // the snapshot is restored and the next spot is tried.
            if (connected()) return channel ? (1, 0) : (0, 1);
            originalMap.CopyTo(map.BG, 0);
        }
        return (0, 0);
    }
}
