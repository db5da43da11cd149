using System.Buffers.Binary;
using System.IO.Compression;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The autotile rules of one terrain set: the fill tiles of each ground, the transition families between
/// pairs of grounds, and the corner tags of every tile they use.
/// </summary>
public sealed class AutoTileRules
{
    /// <param name="Source">The transition family the generator lists for this pair.</param>
    /// <param name="A">The ground at the corners whose mask bit is clear.</param>
    /// <param name="B">The ground at the corners whose mask bit is set.</param>
    /// <param name="Available">Which masks have a usable tile.</param>
    public sealed record Family(
        TransitionFamily Source,
        AutoTileGround A,
        AutoTileGround B,
        bool[] Available)
    {
        /// <summary>
        /// Masks 0 and 15 put one ground on all four corners, so only 1-14 are transitions. Bit i
        /// stands for corner i, so mask 5 (0b0101) puts B at corners 0 and 2.
        /// </summary>
        public int Tile(int mask) => mask is < 1 or > 14 || !Available[mask] ? -1 : Source.Table[mask];
    }

    readonly Dictionary<AutoTileGround, ushort[]> _fills;

    /// <summary>The terrain set the rules belong to, 0-6.</summary>
    public int Set { get; }

    /// <summary>The grounds the set can paint: grass, and every other ground with a fill and a usable transition.</summary>
    public IReadOnlyList<AutoTileGround> Grounds { get; }

    /// <summary>The transition families, in the order the generator lists them.</summary>
    public IReadOnlyList<Family> Families { get; }

    /// <summary>
    /// The grounds whose fill was taken from a tile pack, mapped to the tile chosen for them.
    /// </summary>
    public IReadOnlyDictionary<AutoTileGround, int> CustomGrounds { get; }

    /// <summary>Builds the rules of a terrain set; given a pack's tiles, also picks the pack's own fills.</summary>
    public static AutoTileRules Create(
        int set,
        TerrainCatalog terrain,
        Func<int, byte[]?>? currentTile = null,
        IReadOnlyCollection<int>? packTiles = null)
    {
        if (set is < 0 or > 6)
            throw new ArgumentOutOfRangeException(nameof(set));

        var fills = new Dictionary<AutoTileGround, ushort[]>();
        var recognised = new Dictionary<AutoTileGround, ushort[]>();

        void Fill(AutoTileGround g, Func<ushort[]> make)
        {
            try
            {
                var tiles = make();
                // An empty result leaves the ground out of both dictionaries, as though the set
                // lacked it.
                if (tiles.Length == 0) return;
                fills[g] = tiles;
                recognised[g] = tiles;
            }
            catch (InvalidDataException)
            {
                // A set whose fill or transition tiles are missing from its own catalogue offers nothing
                // rather than taking the whole editor down.
            }
        }

        Fill(AutoTileGround.Grass, () => terrain.Variants(set, GroundFill.Grass));
        Fill(AutoTileGround.Sand, () => terrain.Variants(set, GroundFill.Sand));
        Fill(AutoTileGround.Stone, () => terrain.Variants(set, GroundFill.Stone));
        if (set != 0)
            Fill(AutoTileGround.DryEarth, () => terrain.Variants(set, GroundFill.DryEarth));
        // Only candidates whose flags equal 1 become Soil fills. If none qualify, Fill adds no
        // entry and Soil is not offered.
        Fill(AutoTileGround.Soil, () => (set == 0 ? new ushort[] { 228, 242, 243, 257 } : new ushort[] { 128, 143, 144, 159 })
            .Where(t => terrain.Flags(set, t) == 1).ToArray());

        var water = MapGenerator.AutoTileShallowWater(set);
        fills[AutoTileGround.Water] = [water];
        // Painting uses only shallow water, but full-water tiles are still tagged as water at
        // every corner.
        recognised[AutoTileGround.Water] = [.. MapGenerator.AutoTileFullWater(set).Append(water).Distinct()];

        var families = new List<Family>();

        foreach (var f in MapGenerator.TransitionFamilies(set))
        {
            var a = Ground(f.GroundA);
            var b = Ground(f.GroundB);
            // A family naming a ground outside the six known ones is dropped.
            if (a is null || b is null) continue;
            var water2 = a == AutoTileGround.Water || b == AutoTileGround.Water;

            var avail = new bool[16];
            foreach (var m in TransitionTiles.EdgeMasks)
            {
                var tile = (int)f.Table[m];
                // Tiles outside 15-590 are never usable; the candidate search below uses the same
                // range.
                if (tile is < 15 or >= 591) continue;

                // Sets 0 and 2 take their own art; the others only where the tile's flags match set 2's.
                var own = set is 0 or 2 || terrain.Flags(set, tile) == terrain.Flags(2, tile);

                // Transitions that involve water skip the walkability test. Land pairs need a
                // walkable tile.
                avail[m] = own && (water2 || terrain.Walkable(set, (ushort)tile));
            }

            families.Add(new Family(f, a.Value, b.Value, avail));
        }

        var custom = new Dictionary<AutoTileGround, int>();

        if (currentTile != null && packTiles is { Count: > 0 })
            DetectCustomGrounds(set, terrain, families, fills, currentTile, packTiles, custom, recognised);

        return new AutoTileRules(set, families, fills, recognised, custom);

        static AutoTileGround? Ground(string name) => name switch
        {
            nameof(AutoTileGround.Grass) => AutoTileGround.Grass,
            nameof(AutoTileGround.Sand) => AutoTileGround.Sand,
            nameof(AutoTileGround.Soil) => AutoTileGround.Soil,
            nameof(AutoTileGround.Stone) => AutoTileGround.Stone,
            "Dry earth" => AutoTileGround.DryEarth,
            nameof(AutoTileGround.Water) => AutoTileGround.Water,
            _ => null
        };
    }

    /// <summary>
    /// For each ground of a family whose transition tiles the pack replaces, finds the pack tile whose pixels
    /// best match that ground's corners in the replaced transitions, and takes it as the ground's fill.
    /// </summary>
    static void DetectCustomGrounds(
        int set,
        TerrainCatalog terrain,
        List<Family> families,
        Dictionary<AutoTileGround, ushort[]> fills,
        Func<int, byte[]?> currentTile,
        IReadOnlyCollection<int> packTiles,
        Dictionary<AutoTileGround, int> custom,
        Dictionary<AutoTileGround, ushort[]> recognised)
    {
        var replaced = packTiles.ToHashSet();

        // The tiles the families use for their transitions; none of them is a candidate fill.
        var joins = families.SelectMany(f => TransitionTiles.EdgeMasks.Select(m => f.Source.Table[m])).ToHashSet();

        var bank = new Dictionary<int, byte[]?>();
        // The cache keeps misses too, so currentTile runs at most once per tile. Anything other
        // than 1024 bytes (32x32, one byte a pixel) counts as no pixels.
        byte[]? Pixels(int t) => bank.TryGetValue(t, out var cached) ? cached : bank[t] = currentTile(t) is { Length: 1024 } p ? p : null;

        foreach (var f in families)
        {
            var crossing = TransitionTiles.EdgeMasks.Where(m => replaced.Contains(f.Source.Table[m])).ToArray();
            if (crossing.Length == 0) continue;

            // Each ground is scored against the corners it occupies in the replaced transition tiles.
            foreach (var tileA in new[] { false, true })
            {
                var ground = tileA ? f.B : f.A;
                // The first family that settles a ground wins, and later families leave it alone.
                // A ground with no fill has nothing to replace.
                if (custom.ContainsKey(ground) || !fills.ContainsKey(ground)) continue;
                var known = recognised[ground];

                var best = -1;
                var bestScore = 0d;

                for (var t = 15; t < 591; t++)
                {
                    if (joins.Contains((ushort)t)) continue;
                    if (Pixels(t) is not { } plain) continue;

                    var agree = 0;
                    var compared = 0;

                    foreach (var b in crossing)
                    {
                        if (Pixels(f.Source.Table[b]) is not { } made) continue;
                        for (var cell = 0; cell < 4; cell++)
                            if ((b >> cell & 1) != 0 == tileA)
                            {
                                // Each corner is the 2x2 pixel block at that corner of a 32x32
                                // tile. Bit 0 of the cell picks the x offset and bit 1 the y
                                // offset, so cell 3 compares pixels 30-31 on both axes.
                                var ox = (cell & 1) == 0 ? 0 : 30;
                                var oy = (cell & 2) == 0 ? 0 : 30;
                                for (var j = oy; j < oy + 2; j++)
                                    for (var i = ox; i < ox + 2; i++)
                                    {
                                        compared++;
                                        if (made[j * 32 + i] == plain[j * 32 + i]) agree++;
                                    }
                            }
                    }

                    // This is the fraction of compared pixels that match. One crossing mask with
                    // two matching corners compares 8 pixels; 7 agreeing gives 0.875, which the
                    // 0.9 bar below rejects.
                    var score = compared == 0 ? 0 : (double)agree / compared;

                    // A tie goes to a tile already recognised as the ground, else to the first one found.
                    if (score > bestScore + 1e-9
                        || (Math.Abs(score - bestScore) < 1e-9 && best >= 0 && !known.Contains((ushort)best) && known.Contains((ushort)t)))
                    {
                        best = t;
                        bestScore = score;
                    }
                }

                // A candidate needs at least 90% pixel agreement. Below that the ground keeps its
                // catalogue fills.
                if (best < 0 || bestScore < 0.9) continue;

                // A land ground only takes a walkable tile.
                if (ground != AutoTileGround.Water && !terrain.Walkable(set, (ushort)best)) continue;

                if (known.Contains((ushort)best))
                {
                    // A tile the ground already had narrows its fills to the ones the pack replaces.
                    if (!replaced.Contains(best)) continue;
                    // If none of the ground's fills is in the pack, they stay as they are and the
                    // ground is not marked custom.
                    var kept = fills[ground].Where(x => replaced.Contains(x)).ToArray();
                    if (kept.Length == 0) continue;
                    fills[ground] = kept;
                }
                else
                {
                    fills[ground] = [(ushort)best];
                    // Adding the tile to the recognised set makes the constructor tag its corners
                    // with this ground.
                    recognised[ground] = [.. recognised[ground].Append((ushort)best).Distinct()];
                }

                custom[ground] = best;
            }
        }
    }

    /// <summary>The tile that stands for one corner assignment, or -1 for a combination the set has no tile for.</summary>
    public int TileFor(ReadOnlySpan<int> corners, int variant = 0)
    {
        // A tile shows one ground or two; three or more have no tile.
        var a = corners[0];
        // Exactly corners[0..3] are read, so a span shorter than four throws.
        var uniform = true;
        var b = -1;

        for (var i = 1; i < 4; i++)
        {
            if (corners[i] == a)
                continue;

            uniform = false;

            if (b < 0)
                b = corners[i];
            else if (corners[i] != b)
                return -1;
        }

        if (uniform)
        {
            var row = Fill((AutoTileGround)a);
            // The unsigned cast keeps a negative variant in range: -1 becomes 4294967295, which is
            // 3 modulo 4.
            return row.Count == 0 ? -1 : row[(int)((uint)variant % (uint)row.Count)];
        }

        var family = Between((AutoTileGround)a, (AutoTileGround)b);
        if (family is null)
            return -1;

        // Because Between matches either order, the mask is built against the family's own B.
        // Corners [A,B,B,A] give mask 6.
        var mask = 0;
        for (var i = 0; i < 4; i++)
            if (corners[i] == (int)family.B)
                mask |= 1 << i;

        return family.Tile(mask);
    }

    /// <summary>The display name of a ground in this set.</summary>
    public string Name(AutoTileGround g)
    {
        var names = TerrainCatalog.FillNames(Set);
        return g switch
        {
            AutoTileGround.Grass => names[0],
            AutoTileGround.Sand => names[1],
            AutoTileGround.DryEarth => names[2],
            AutoTileGround.Stone => "Stone",
            AutoTileGround.Soil => "Soil",
            _ => "Water"
        };
    }

    /// <summary>Whether a ground has a tile of its own.</summary>
    public bool Offers(AutoTileGround g) => Grounds.Contains(g);

    /// <summary>The fill tiles of a ground; empty for a ground the set has none for.</summary>
    public IReadOnlyList<ushort> Fill(AutoTileGround g) => _fills.TryGetValue(g, out var t) ? t : [];

    /// <summary>The corner tags of a tile: one byte per corner, bit g set when that corner lies on ground g. Null for a tile with no tags.</summary>
    public byte[]? Corners(int tile) => _corners.TryGetValue(tile & 0x7FF, out var c) ? c : null;

    readonly Dictionary<int, byte[]> _corners = [];

    /// <summary>The family that carries two grounds, or null for a pair the autotiler has no art for.</summary>
    public Family? Between(AutoTileGround a, AutoTileGround b) =>
        Families.FirstOrDefault(f => (f.A == a && f.B == b) || (f.A == b && f.B == a));

    /// <summary>
    /// Whether two grounds can meet: the same ground when it has a fill, two distinct ones when their family
    /// has any usable tile.
    /// </summary>
    public bool Joins(AutoTileGround a, AutoTileGround b)
    {
        if (a == b)
            return _fills.ContainsKey(a);

        var f = Between(a, b);
        return f is not null && f.Available.Any(x => x);
    }

    AutoTileRules(int set, List<Family> families, Dictionary<AutoTileGround, ushort[]> fills,
        Dictionary<AutoTileGround, ushort[]> recognised, Dictionary<AutoTileGround, int> custom)
    {
        Set = set;
        Families = families;
        _fills = fills;
        CustomGrounds = custom;

        // Each recognised ground's tiles carry that ground at every corner.
        foreach (var (g, tiles) in recognised)
            foreach (var t in tiles)
                for (var c = 0; c < 4; c++)
                    Corner(t, c, g);

        // A family's transition tiles carry ground B at each corner whose mask bit is set, ground A at the others.
        foreach (var f in families)
            foreach (var mask in TransitionTiles.EdgeMasks)
                for (var c = 0; c < 4; c++)
                    Corner(f.Source.Table[mask], c, (mask >> c & 1) != 0 ? f.B : f.A);

        // The grounds come in enum order. Grass is listed whenever it has a fill, even with no
        // usable transition.
        Grounds = Enum.GetValues<AutoTileGround>()
            .Where(g => fills.ContainsKey(g) && (g == AutoTileGround.Grass || families.Any(f => (f.A == g || f.B == g) && f.Available.Any(a => a))))
            .ToArray();
    }

    void Corner(int tile, int corner, AutoTileGround g)
    {
        if (!_corners.TryGetValue(tile, out var c))
            _corners[tile] = c = new byte[4];

        // A tile can serve several grounds or families, so their bits are combined rather than
        // overwritten.
        c[corner] |= (byte)(1 << (int)g);
    }
}

/// <summary>One cell the autotiler changes: where it sits, its old tile and its new one.</summary>
public readonly record struct AutoTileChange(int X, int Y, ushort Old, ushort New);
