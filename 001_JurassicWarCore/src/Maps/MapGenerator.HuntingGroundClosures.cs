/*
 * Places one hunting ground per tribe at a band of path distances from that tribe's start, using
 * one distance field per tribe indexed as y * w + x. Grounds are gathered into a pending list and
 * committed only when every tribe got one. Committing adds the wildlife, marks the animals
 * occupied and reserves each cell on the downhill path from every animal and the center back to
 * distance zero. ObjectClearance pairs the map and terrain catalog with a blocked set to answer
 * per-cell and per-object checks.
 */
using System.Buffers.Binary;

namespace JurassicWar.Core.Maps;

public static partial class MapGenerator
{
    private sealed partial class HuntingGroundPlacer
    {
        internal bool PlaceGrounds(bool near, byte[] animal, int min, int max, int count = 2)
        {
            var placed = new List<HuntingGround>();
            // A copy, so cells claimed while trying this call leave occupied untouched if it
            // returns false.
            var taken = new HashSet<MapPoint>(occupied);
            for (var tribe = 0; tribe < starts.Count; tribe++)
            {
                cancellation.ThrowIfCancellationRequested();
                var candidates = new List<(MapPoint Point, double Score)>();
                // Keeps a three-cell margin from every map edge.
                for (var y = 3; y < h - 3; y++)
                {
                    for (var x = 3; x < w - 3; x++)
                    {
                        var d = distances[tribe][y * w + x];
                        // A negative distance means unreachable. With near, a cell is dropped if
                        // any other tribe is strictly closer; otherwise only if another tribe is
                        // more than four closer, e.g. d = 20 and other = 17 is dropped when near
                        // but kept when not.
                        if (d >= min && d <= max && isFree(x, y, taken)
                            && !starts.Any(s => (x - s.X - 1) * (x - s.X - 1) + (y - s.Y - 2) * (y - s.Y - 2) < 81)
                            && !distances.Where((_, i) => i != tribe).Any(other => other[y * w + x] >= 0 && other[y * w + x] < d + (near ? 0 : -4)))
                        {
                            // Example with min 10 and max 20: the midpoint is 15, so d = 18 costs
                            // 0.36 against up to 3 from height and under 1 from chance.
                            var score = NaturalHeight(x, y, 13d, o.Seed ^ 5921) * 3d + rng.Next(1000) / 1000d - Math.Abs(d - (min + max) / 2d) * 0.12;
                            candidates.Add((new MapPoint(x, y), score));
                        }
                    }
                }

                var found = false;
                // Only the 32 best-scoring centers are tried, best first.
                foreach (var (center, _) in candidates.OrderByDescending(c => c.Score).Take(32))
                {
                    // Gives ellipse radii of 4 to 8 across and 3 to 7 down.
                    var rx = 4 + rng.Next(5);
                    var ry = 3 + rng.Next(5);
                    var depth = distances[tribe][center.Y * w + center.X];
                    var area = new List<MapPoint>();
                    for (var dy = -ry; dy <= ry; dy++)
                    {
                        for (var dx = -rx; dx <= rx; dx++)
                        {
                            var x = center.X + dx;
                            var y = center.Y + dy;
                            if ((double)(dx * dx) / (rx * rx) + (double)(dy * dy) / (ry * ry) > 1d || !isFree(x, y, taken)) continue;
                            var d = distances[tribe][y * w + x];
                            // Area cells must lie within 6 steps of the center's depth and pass
                            // the same start and rival checks.
                            if (d >= 0 && Math.Abs(d - depth) <= 6
                                && !starts.Any(s => (x - s.X - 1) * (x - s.X - 1) + (y - s.Y - 2) * (y - s.Y - 2) < 81)
                                && !distances.Where((_, i) => i != tribe).Any(other => other[y * w + x] >= 0 && other[y * w + x] < d + (near ? 0 : -4)))
                                area.Add(new MapPoint(x, y));
                        }
                    }

                    var herd = new List<MapPoint>();
                    // Example: a 96 by 80 map with 4 tribes has 1920 cells per tribe, so the base
                    // is 5.
                    var spacing = (w * h / starts.Count >= 1800 ? 5 : 3) + rng.Next(animal[0] is 20 or 21 ? 5 : 4);
                    for (var k = 0; k < count; k++)
                    {
                        MapPoint? best = null;
                        var bestScore = double.MinValue;
                        foreach (var p in area)
                        {
                            // Squared distance to the nearest placed animal; the first animal gets
                            // spacing squared, so it has no spacing penalty.
                            var gap = herd.Count == 0 ? spacing * spacing : herd.Min(a => (p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
                            if (gap < 9) continue;
                            var height = NaturalHeight(p.X, p.Y, 6d, o.Seed ^ tribe * 7291 ^ 18391);
                            var score = rng.Next(10000) / 10000d + height * 0.9 - Math.Abs(Math.Sqrt(gap) - spacing) * 0.18;
                            if (score > bestScore)
                            {
                                bestScore = score;
                                best = p;
                            }
                        }

                        // An area too small for count animals fails this center and the loop tries
                        // the next one.
                        if (best is null) break;
                        herd.Add(best.Value);
                    }

                    if (herd.Count == count)
                    {
                        // The value is the little-endian 16-bit number at offset 15 of the animal
                        // record times count, so the record needs at least 17 bytes.
                        placed.Add(new HuntingGround(tribe, animal[0], center, herd,
                            BinaryPrimitives.ReadUInt16LittleEndian(animal.AsSpan(15)) * count,
                            distances[tribe][center.Y * w + center.X], near));
                        // Later tribes avoid these animal cells; the center itself stays free.
                        foreach (var p in herd) taken.Add(p);
                        found = true;
                        break;
                    }
                }

                if (!found) return false;
            }

            // Reached only after all tribes succeeded.
            foreach (var ground in placed) AddGround(ground, animal);
            return true;
        }

        /// <summary>
        /// Clamps the square to the map; radius 0 marks one cell.
        /// </summary>
        internal void Reserve(int x, int y, int radius)
        {
            for (var row = Math.Max(0, y - radius); row <= Math.Min(h - 1, y + radius); row++)
            {
                for (var column = Math.Max(0, x - radius); column <= Math.Min(w - 1, x + radius); column++)
                {
                    reserved[row * w + column] = true;
                }
            }
        }

        internal void AddGround(HuntingGround ground, byte[] animal)
        {
            grounds.Add(ground);
            foreach (var point in ground.Animals)
            {
                MapStartLocations.AddWildlife(map, terrain, point, animal);
                occupied.Add(point);
            }

            foreach (var point in ground.Animals.Append(ground.Center))
            {
                var at = point.Y * w + point.X;
                var distance = distances[ground.Tribe];
                Reserve(point.X, point.Y, 0);
                // Each step moves to a four-way neighbour one lower until distance 0; First throws
                // if no such neighbour exists.
                while (distance[at] > 0)
                {
                    var x = at % w;
                    var y = at / w;
                    Reserve(x, y, 0);
                    // -1 stands in for off-map neighbours, and left, right, up, down order breaks
                    // ties.
                    at = new[] { x > 0 ? at - 1 : -1, x < w - 1 ? at + 1 : -1, y > 0 ? at - w : -1, y < h - 1 ? at + w : -1 }
                        .First(n => n >= 0 && distance[n] == distance[at] - 1);
                }
            }
        }
    }

    private sealed partial class ObjectClearance
    {
        public PwarMap map;
        public TerrainCatalog terrain;
        public HashSet<MapPoint> blocked;

        /// <summary>
        /// p is an offset into OB; the bytes at p + 10, p + 39 and p + 87 must exist.
        /// </summary>
        internal bool IsPlacedObject(int p) =>
            map.OB[p] >= 26 && map.OB[p + 10] != 0 && (map.OB[p + 87] & 1) == 0 && (map.OB[p + 39] & 240) != 96;

        internal IEnumerable<MapPoint> ObjectFootprint(int p) =>
            MapStartLocations.Footprint(map.OB[p], MapStartLocations.Position(map, p));

        /// <summary>
        /// A cell counts as free only if the terrain catalog clears it and it is not blocked.
        /// </summary>
        internal bool IsFree(int x, int y) =>
            terrain.Clear(map, x, y) && !blocked.Contains(new MapPoint(x, y));
    }
}
