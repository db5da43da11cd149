/*
 * Generates and edits map terrain. The river builder cuts bank rows out of two fixed tile tables
 * and finds a low-cost chain of bank rows for each side with a layered shortest-path search. It
 * then splices that chain into a copy of the crater table, returning null whenever a constraint
 * fails. The crossing stamper writes three-row bridge tiles across a planned river after checking
 * the ground beside each end. The selection painter marks cell corners as raised or lowered from
 * existing tiles and the selection, lets ResolveCorners settle them, then turns each cell's corner
 * mask into a tile on a cloned map and reports every cell that differs from the source.
 */
namespace JurassicWar.Core.Maps;

public static partial class MapGenerator
{
    // AddLavaFeature stands once, in MapGenerator.Features.cs next to its caller AddLavaFeatures.

    private static ushort[,]? BuildLavaRiver(TerrainCatalog terrain, int seed, int extra, CancellationToken cancellation)
    {
        // Index 0 holds left-bank rows and index 1 right-bank rows; the search below numbers its
        // states by position in these lists.
        var banks = new[] { new List<LavaBank>(), new List<LavaBank>() };
        // Each distinct bank row is kept once per side.
        void Add(int side, ushort[] tiles)
        {
            if (!banks[side].Any(b => b.Tiles.SequenceEqual(tiles))) banks[side].Add(new LavaBank(tiles));
        }
        // Splits a flat table into rows of period tiles. A row contributes only when its 502 tiles
        // form one contiguous run; the non-zero tiles before that run become a left bank and those
        // after it a right bank. Example: the row 0,503,504,502,502,500,501,0 yields left
        // [503,504] and right [500,501].
        void Cap(ushort[] tiles, int period)
        {
            for (var offset = 0; offset < tiles.Length / period; offset++)
            {
                var tile = tiles.Skip(offset * period).Take(period).ToArray();
                var joint = Array.IndexOf(tile, (ushort)502);
                var join = Array.LastIndexOf(tile, (ushort)502);
                // Skips rows with no 502 at all, and rows where anything other than 502 lies
                // between the first and last 502.
                if (joint < 0 || tile.Skip(joint).Take(join - joint + 1).Any(t => t != 502))
                    continue;

                var left = Array.FindIndex(tile, t => t != 0);
                var right = Array.FindLastIndex(tile, t => t != 0);
                Add(0, tile[left..joint]);
                Add(1, tile[(join + 1)..(right + 1)]);
            }
        }
        // The clones leave the shared tables unchanged; period 15 matches the y * 15 + x indexing
        // of VolcanoCrater used further down.
        Cap((ushort[])VolcanoCrater.Clone(), 15);
        Cap((ushort[])LavaLake.Clone(), 21);

        // Counts the offsets y from -72 to 71 at which Bank returns different values for the two
        // rows, with the second row shifted by shift; a lower count means a closer fit.
        int Join(LavaBank to, LavaBank b, int shift, int side)
        {
            var count = 0;
            for (var y = -72; y < 72; y++)
            {
                var left = Bank(to, false, y, 0);
                var right = Bank(b, true, y, shift);
                if (left != right)
                    count++;
            }
            return count;
        }
        var paths = new (int X, int Y)[2][];
        // Amplitude and phase depend only on seed, so both sides follow the same centre curve and
        // differ only by the mirrored offset term.
        var amplitude = 4d + Noise(2.4, 7.1, seed) * 3;
        var phase = Noise(8.2, 3.7, seed) * Math.PI * 2;
        for (var side = 0; side < 2; side++)
        {
            var state = banks[side];
            var rows = state.Count;
            var segments = extra + 2;
            // The search must start on one specific bank row and end on another. If either row was
            // not harvested from the tables, the river cannot be built and null is returned.
            var first = state.FindIndex(b => b.Tiles.SequenceEqual(side == 0 ? [503, 504] : [500, 501]));
            var last = state.FindIndex(b => b.Tiles.SequenceEqual(side == 0 ? [509, 510] : [507, 508]));
            if (first < 0 || last < 0)
                return null;
            // Links cover every ordered pair of rows, including a row paired with itself, and
            // every shift in -1..1 whose Join count is at most 3. That count is kept as a penalty.
            var links = new List<(int From, int To, int Shift, int Cost)>();
            for (var from = 0; from < rows; from++)
            for (var to = 0; to < rows; to++)
            for (var shift = -1; shift <= 1; shift++)
            {
                var cost = Join(state[from], state[to], shift, side);
                if (cost <= 3)
                    links.Add((from, to, shift, cost));
            }
            // A state is an offset y in -10..10 plus a bank row, flattened as (y + 10) * rows +
            // row. This gives distance 21 * rows entries, with the start at offset 0 on the first
            // row.
            const int middle = 10;
            var distance = Enumerable.Repeat(double.PositiveInfinity, rows * 21).ToArray();
            distance[middle * rows + first] = 0;
            // previous[segment, state] records the state at segment - 1 that gave the best cost;
            // row 0 is never written and its value is not used.
            var previous = new int[segments, distance.Length];
            for (var segment = 1; segment < segments; segment++)
            {
                cancellation.ThrowIfCancellationRequested();
                var next = Enumerable.Repeat(double.PositiveInfinity, distance.Length).ToArray();
                // Both sine factors vanish at fraction 0 and 1, so the expected curve starts and
                // ends at offset 0, matching the fixed start and end states. Example: 6 segments
                // and segment 3 give fraction 0.6, so centre = amplitude * sin(1.2π) * sin(0.6π) ≈
                // amplitude * -0.559, about -2.8 for amplitude 5.
                var fraction = (double)segment / (segments - 1);
                var centre = amplitude * Math.Sin(fraction * Math.PI * 2) * Math.Sin(fraction * Math.PI);
                var offset = 1.4 * Math.Sin(fraction * Math.PI) * Math.Sin(fraction * Math.PI * 3 + phase);
                var expected = centre + (side == 0 ? -offset : offset);
                foreach (var link in links)
                for (var y = -middle; y <= middle; y++)
                {
                    var from = (y + middle) * rows + link.From;
                    var shifted = y + link.Shift;
                    if (shifted < -middle || shifted > middle || !double.IsFinite(distance[from]))
                        continue;
                    var to = (shifted + middle) * rows + link.To;
                    // The cost adds the squared distance from the expected offset, 0.22 per Join
                    // mismatch and a small seeded noise term. The noise makes ties between similar
                    // paths break differently by seed and side.
                    var cost = distance[from] + Math.Pow(shifted - expected, 2) + link.Cost * 0.22 + Noise(segment, link.To, seed + side) * 0.12;
                    if (cost < next[to])
                    {
                        next[to] = cost;
                        previous[segment, to] = from;
                    }
                }
                // Each layer replaces the previous one, so after the loop distance holds costs for
                // the final segment only.
                distance = next;
            }
            // The path must end at offset 0 on the last row; if that state is unreachable, null is
            // returned.
            var end = (middle * rows) + last;
            if (!double.IsFinite(distance[end]))
                return null;
            paths[side] = new (int X, int Y)[segments];
            // Walks back from the end state. Each state decodes to X = bank row index and Y =
            // offset, which the grid build uses as the row choice and the horizontal shift.
            for (var segment = segments - 1; segment >= 0; segment--)
            {
                paths[side][segment] = (end % rows, end / rows - middle);
                end = previous[segment, end];
            }
        }

        // The crater's 15 columns go to grid columns 10 to 24. Its rows 0 to 6 stay in place and
        // rows 7 to 14 move down by extra, opening room for the river rows.
        var grid = new ushort[15 + extra, 35];
        for (var y = 0; y < 15; y++)
        for (var x = 0; x < 15; x++)
            grid[y <= 6 ? y : y + extra, x + 10] = VolcanoCrater[y * 15 + x];
        // River row r is written at grid row r + 6, so the first replaces crater row 6 and the
        // last lands on the moved crater row 7; every column of those rows is cleared first.
        for (var row = 0; row < extra + 2; row++)
        {
            var (leftRow, leftCut) = paths[0][row];
            var (rightRow, rightCut) = paths[1][row];
            var left = banks[0][leftRow].Tiles;
            var right = banks[1][rightRow].Tiles;
            // The left bank starts at column 10 plus its offset, and the right bank ends at column
            // 24 plus its offset. Example: offsets 0 with two-tile banks give lead 10 and start
            // 23, filling columns 12 to 22 with 502. A run shorter than 3 rejects the whole river.
            var lead = 10 + leftCut;
            var start = 24 + rightCut - right.Length + 1;
            if (start - lead - left.Length < 3)
                return null;
            for (var x = 0; x < 35; x++)
                grid[row + 6, x] = 0;
            for (var i = 0; i < left.Length; i++)
                grid[row + 6, lead + i] = left[i];
            for (var x = lead + left.Length; x < start; x++)
                grid[row + 6, x] = 502;
            for (var i = 0; i < right.Length; i++)
                grid[row + 6, start + i] = right[i];
        }
        // Only the left path's offsets are checked; if they span less than 5, the river is
        // rejected.
        var depths = paths[0].Select(p => p.Y).ToArray();
        return depths.Max() - depths.Min() < 5 ? null : grid;
    }

    /// <summary>
    /// Returns false as soon as a check fails; crossings already stamped and approach work already
    /// done stay on the map.
    /// </summary>
    private static bool StampRiverCrossings(PwarMap map, RiverPlan river, TerrainCatalog terrain)
    {
        // Each table is 3 by 3: the row follows the lane, and column 0 is used at the first
        // lateral cell, column 2 at the last, and column 1 in between. Horizontal rivers use the
        // second pair of tables.
        var deck = map.TilesetId == 0
            ? new ushort[,] { { 198, 199, 200 }, { 210, 211, 212 }, { 225, 226, 227 } }
            : new ushort[,] { { 94, 95, 96 }, { 106, 107, 108 }, { 123, 124, 125 } };
        var pillar = map.TilesetId == 0
            ? new ushort[,] { { 239, 254, 153 }, { 240, 255, 154 }, { 241, 256, 155 } }
            : new ushort[,] { { 140, 156, 36 }, { 141, 157, 37 }, { 142, 158, 38 } };
        var crossing = river.Horizontal ? pillar : deck;

        foreach (var crossingStart in river.Crossings)
        {
            // This is the lateral span across the river at this crossing. Example: centre 20 and
            // radius 3 give start 16 and end 23, and the checks below then look at laterals 14,
            // 15, 24 and 25 on each of the three lanes.
            var start = river.Centre[crossingStart] - river.Radius[crossingStart] - 1;
            var end = river.Centre[crossingStart] + river.Radius[crossingStart];

            for (var lane = 0; lane < 3; lane++)
            {
                foreach (var lateral in new[] { start - 2, start - 1, end + 1, end + 2 })
                {
                    var point = river.At(lateral, crossingStart + lane);
                    if (!terrain.Clear(map, point.X, point.Y) || IsBridgeTile(map.GetBg(point.X, point.Y), map.TilesetId))
                        return false;
                }
            }

            // BridgeApproach runs before the deck is written; the cells just outside each end are
            // then checked again, row by row.
            BridgeApproach(map, river, crossingStart, start, end, terrain);
            for (var row = 0; row < 3; row++)
            {
                for (var lateral = start; lateral <= end; lateral++)
                {
                    var point = river.At(lateral, crossingStart + row);
                    map.SetBg(point.X, point.Y, crossing[row, lateral == start ? 0 : lateral == end ? 2 : 1]);
                }
                var before = river.At(start - 1, crossingStart + row);
                var after = river.At(end + 1, crossingStart + row);
                if (!terrain.Clear(map, before.X, before.Y) || !terrain.Clear(map, after.X, after.Y))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Paints a feature over the selected cells on a copy of source and returns the new background
    /// plus every changed cell. An undefined feature or side, or a selection with no in-bounds
    /// cell, throws InvalidDataException.
    /// </summary>
    public static TerrainGenerationResult GenerateSelection(PwarMap source, TerrainCatalog terrain, IEnumerable<MapPoint> selection, TerrainFeature feature, int seed, CliffSide side = CliffSide.Ridge, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(feature) || !Enum.IsDefined(side))
            throw new InvalidDataException("Choose a terrain feature and cliff orientation.");
        // Out-of-bounds points are dropped silently, and duplicates are removed before the empty
        // check.
        var selected = selection.Distinct().Where(p => p.X >= 0 && p.Y >= 0 && p.X < source.Width && p.Y < source.Height).ToHashSet();
        if (selected.Count == 0)
            throw new InvalidDataException("Drag-select an area first.");
        // Grass has no edge table of its own (shape below): it is plain grass, as H_Ground paints it.
        if (feature == TerrainFeature.Grass)
            feature = TerrainFeature.H_Ground;
        // Relies on enum order: the landscape features (Grassland on, VolcanoCrater included)
        // go to the landscape generator; H_Ground, appended after them, is painted here.
        if (feature >= TerrainFeature.Grassland && feature != TerrainFeature.H_Ground)
        {
            return GenerateSelectedLandscape(source, terrain, selected, feature, seed, cancellationToken);
        }
        // All painting below goes to the copy; source is read only for existing tiles, passability
        // bits and the final comparison.
        var map = CloneTerrainBackground(source);
        var width = map.Width;
        var height = map.Height;
        // Corners sit on a (width + 1) by (height + 1) grid indexed y * surface + x. Bit dy * 2 +
        // dx of a shape index marks corner (x + dx, y + dy) of cell (x, y).
        var surface = width + 1;
        var tileset = map.TilesetId;
        var left = selected.Min(p => p.X); var right = selected.Max(p => p.X);
        var top = selected.Min(p => p.Y); var bottom = selected.Max(p => p.Y);
        var grass = terrain.Variants(tileset, GroundFill.Grass); var random = new GeneratorRandom(seed);
        // Cliffs start with every corner unset and raise some of them; the other features start
        // with every corner set and clear the ones that belong to the feature.
        var corners = Enumerable.Repeat(feature != TerrainFeature.Cliffs, surface * (height + 1)).ToArray();
        // Each shape table is indexed by the four-bit corner mask. H_Ground has no table, so the
        // shape! uses below sit only on the other branches.
        var shape = feature switch
        {
            TerrainFeature.Sand => tileset == 0 ? GrassSand : GrassSand2,
            TerrainFeature.Soil => tileset == 0 ? SoilGrass0 : SoilGrass2,
            TerrainFeature.Stone => tileset == 0 ? StoneGrass0 : StoneGrass2,
            TerrainFeature.Water => tileset == 0 ? Coast : VolcanicCoast,
            TerrainFeature.Cliffs => tileset == 0 ? Cliff : VolcanicCliff,
            _ => null
        };
        var ground = feature switch
        {
            TerrainFeature.Sand => terrain.Variants(tileset, GroundFill.Sand),
            TerrainFeature.Soil => tileset == 0 ? new ushort[] { 228, 242, 243, 257 } : new ushort[] { 128, 143, 144, 159 },
            TerrainFeature.Stone => terrain.Variants(tileset, GroundFill.Stone),
            _ => grass
        };
        // Roughens Soil and Stone outlines with seeded noise. Cells missing a cardinal neighbour
        // drop out below 0.55, interior cells within two steps of the edge drop out below 0.36,
        // and outside cells with at least two selected cardinal neighbours join above 0.61. Every
        // test reads the original set, so iteration order does not matter.
        if (feature is TerrainFeature.Soil or TerrainFeature.Stone)
        {
            var original = selected;
            var shaped = new HashSet<MapPoint>(original);
            var seedOffset = seed ^ (feature == TerrainFeature.Stone ? 0x3951 : 0x7163);
            foreach (var p in original)
            {
                var edges = (original.Contains(new(p.X - 1, p.Y)) ? 1 : 0) + (original.Contains(new(p.X + 1, p.Y)) ? 1 : 0) +
                    (original.Contains(new(p.X, p.Y - 1)) ? 1 : 0) + (original.Contains(new(p.X, p.Y + 1)) ? 1 : 0);
                var noise = NaturalHeight(p.X, p.Y, 3.5, seedOffset);
                if (edges < 4 && noise < 0.55)
                    shaped.Remove(p);
                else if (edges == 4 && noise < 0.36 && (!original.Contains(new(p.X - 2, p.Y)) || !original.Contains(new(p.X + 2, p.Y)) || !original.Contains(new(p.X, p.Y - 2)) || !original.Contains(new(p.X, p.Y + 2))))
                    shaped.Remove(p);
            }
            foreach (var p in original)
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var candidate = new MapPoint(p.X + dx, p.Y + dy);
                        if (candidate.X < 0 || candidate.Y < 0 || candidate.X >= width || candidate.Y >= height ||
                            original.Contains(candidate))
                            continue;
                        var cardinalOdd = (original.Contains(new(candidate.X - 1, candidate.Y)) ? 1 : 0) +
                            (original.Contains(new(candidate.X + 1, candidate.Y)) ? 1 : 0) +
                            (original.Contains(new(candidate.X, candidate.Y - 1)) ? 1 : 0) +
                            (original.Contains(new(candidate.X, candidate.Y + 1)) ? 1 : 0);
                        if (cardinalOdd >= 2 && NaturalHeight(candidate.X, candidate.Y, 3.5, seedOffset) > 0.61)
                            shaped.Add(candidate);
                    }
            // If roughening removes every cell, the original selection is kept.
            if (shaped.Count > 0)
                selected = shaped;
        }
        if (feature == TerrainFeature.Cliffs)
        {
            for (var y = Math.Max(0, top - 3); y <= Math.Min(height - 1, bottom + 3); y++)
                for (var x = Math.Max(0, left - 3); x <= Math.Min(width - 1, right + 3); x++)
                {
                    // Existing cliff tiles within a 3-cell margin raise the corners their shape
                    // index marks, so new cliffs join old ones; tiles that are also grass are
                    // skipped. The low 11 bits hold the tile id.
                    var tile = (ushort)(source.GetBg(x, y) & 0x7ff);
                    var existing = Array.IndexOf(shape!, tile);
                    if (existing < 0 || grass.Contains(tile))
                        continue;
                    for (var dy = 0; dy <= 1; dy++)
                        for (var dx = 0; dx <= 1; dx++)
                            if ((existing & (1 << (dy * 2 + dx))) != 0)
                                corners[(y + dy) * surface + x + dx] = true;
                }
            // A selection spanning fewer than 3 cells in either direction, or filling under a
            // third of its bounding box, is treated as a line. Each point is pushed along the
            // normal by (noise - 0.5) * 10 cells, then grown to a 3 by 3 block kept off the map
            // border. The sign of the summed (x - cx)(y - cy) picks the diagonal the normal
            // follows.
            if (right - left < 2 || bottom - top < 2 || selected.Count * 3 < (right - left + 1) * (bottom - top + 1))
            {
                var span = Math.Max(1, Math.Max(right - left, bottom - top));
                var direction = selected.Sum(p => (p.X - (left + right) * .5) * (p.Y - (top + bottom) * .5));
                var normalX = ((direction >= 0 ? 1 : -1) * (bottom - top)) / (double)span;
                var normalY = -(right - left) / (double)span;
                selected = selected.Select(p => { var offset = (NaturalHeight(p.X, p.Y, 7, seed ^ 0x5a17) - .5) * 10; return new MapPoint(p.X + (int)Math.Round(normalX * offset), p.Y + (int)Math.Round(normalY * offset)); })
                    .SelectMany(p => from py in Enumerable.Range(-1, 3) from dx in Enumerable.Range(-1, 3) select new MapPoint(p.X + dx, p.Y + py))
                    .Where(p => p.X >= 1 && p.Y >= 1 && p.X < width - 1 && p.Y < height - 1).ToHashSet();
            }
            foreach (var p in selected)
            {
                // Only the chosen half of the bounding box is raised, split at the integer
                // midpoint. Example: top 4 and bottom 9 give 6, so North raises cells with y ≤ 6
                // and South raises cells with y ≥ 6; Ridge raises all cells.
                bool raised = side switch
                {
                    CliffSide.North => p.Y <= (top + bottom) / 2,
                    CliffSide.South => p.Y >= (top + bottom) / 2,
                    CliffSide.West => p.X <= (left + right) / 2,
                    CliffSide.East => p.X >= (left + right) / 2,
                    _ => true
                };
                if (raised) corners[p.Y * surface + p.X] = corners[p.Y * surface + p.X + 1] = corners[(p.Y + 1) * surface + p.X] = corners[(p.Y + 1) * surface + p.X + 1] = true;
            }
        }
        else if (feature != TerrainFeature.H_Ground)
        {
            for (var y = Math.Max(0, top - 3); y <= Math.Min(height - 1, bottom + 3); y++)
            for (var x = Math.Max(0, left - 3); x <= Math.Min(width - 1, right + 3); x++)
            {
                // Existing transition tiles clear the corners their shape index leaves unset. Full
                // water (for Water) or any ground variant (otherwise) counts as index 0 and clears
                // all four corners, so old feature areas merge with the new one.
                var tile = (ushort)(map.GetBg(x, y) & 0x7ff);
                var existing = Array.IndexOf(shape!, tile);
                if (feature == TerrainFeature.Water && FullWater(tile, tileset))
                    existing = 0;
                else if (feature != TerrainFeature.Water && ground.Contains(tile))
                    existing = 0;
                if (existing < 0)
                    continue;
                for (var dy = 0; dy <= 1; dy++)
                    for (var dx = 0; dx <= 1; dx++)
                        if ((existing & (1 << (dy * 2 + dx))) == 0)
                            corners[(y + dy) * surface + x + dx] = false;
            }
            foreach (var p in selected)
            {
                // Every selected cell gets all four corners cleared, making it solid feature.
                corners[p.Y * surface + p.X] = corners[p.Y * surface + p.X + 1] = corners[(p.Y + 1) * surface + p.X] = corners[(p.Y + 1) * surface + p.X + 1] = false;
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        ResolveCorners(corners, width, height);
        // The neighbours of each selected cell are repainted as well, because they share corners
        // with it.
        var affected = new HashSet<MapPoint>();
        foreach (var p in selected)
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var x = p.X + dx; var y = p.Y + dy;
                    if (x >= 0 && y >= 0 && x < width && y < height)
                        affected.Add(new MapPoint(x, y));
                }
        // Collects the footprints of active start locations that pass these OB tests; painting an
        // unwalkable tile on any of them aborts the whole call.
        var protectedSpawns = MapStartLocations.Active(map)
            .Where(p => map.OB[p] != 11 && map.OB[p + 10] != 0 && (map.OB[p + 87] & 1) == 0 && (map.OB[p + 39] & 0xf0) != 0x60)
            .SelectMany(p => MapStartLocations.Footprint(map.OB[p], MapStartLocations.Position(map, p)))
            .ToHashSet();
        // The fixed row-major order keeps the random draws, and so the output, repeatable for the
        // same seed regardless of HashSet order.
        foreach (var p in affected.OrderBy(p => p.Y).ThenBy(p => p.X))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mask = Mask(corners, width, p.X, p.Y);
            ushort tile;
            if (feature == TerrainFeature.H_Ground)
            {
                // H_Ground paints only selected cells, each with a random grass variant;
                // neighbours keep their tiles.
                if (!selected.Contains(p)) continue;
                tile = grass[random.Next(grass.Length)];
            }
            else if (feature == TerrainFeature.Cliffs)
            {
                // A flat cliff cell (mask 0 or 15) keeps its current tile when Clear allows it and
                // it is not already a cliff tile; otherwise it becomes random grass. Any other
                // mask takes the matching cliff tile.
                tile = mask is 0 or 15
                    ? terrain.Clear(map, p.X, p.Y) && !shape!.Contains(map.GetBg(p.X, p.Y)) ? map.GetBg(p.X, p.Y) : grass[random.Next(grass.Length)]
                    : shape![mask];
            }
            else
            {
                // Mask 15 lies wholly outside the feature and is skipped. Mask 0 is solid feature:
                // ShallowWater for water, or a random variant for ground.
                if (mask == 15) continue;
                tile = mask == 0 ? feature == TerrainFeature.Water ? ShallowWater(tileset) : ground[random.Next(ground.Length)] : shape![mask];
            }
            if (protectedSpawns.Contains(p) && !terrain.Walkable(tileset, tile))
                throw new InvalidDataException("The generated feature would block an existing unit or building. Adjust the selection.");
            // The source cell's high five bits are kept only on walkable tiles; unwalkable tiles
            // get them cleared.
            var passability = source.GetBg(p.X, p.Y) & 0xf800;
            map.SetBg(p.X, p.Y, (ushort)(tile | (terrain.Walkable(tileset, tile) ? passability : 0)));
        }
        if (feature == TerrainFeature.Water)
            BlendSelectedWater(map, source, affected);
        // Compares every cell of the map, so the list also covers anything BlendSelectedWater
        // changed.
        var changed = new List<MapPoint>();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (map.GetBg(x, y) != source.GetBg(x, y))
                    changed.Add(new MapPoint(x, y));
        return new TerrainGenerationResult(map.BG, changed);
    }

    /// <summary>
    /// Only BG is spread into a new collection; the other parts are handed to the new map as given.
    /// </summary>
    private static PwarMap CloneTerrainBackground(PwarMap source) => new(source.SI, source.GI, source.OB, source.OI, source.OM, source.BI, source.EV, [.. source.BG], source.MO);
}
