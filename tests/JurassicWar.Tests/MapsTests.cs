/*
 * Tests the map code: terrain painting over a selection or a whole map, auto-tiling, tile
 * transitions, passability, adding and moving starts, tileset conversion, fairness reports,
 * symmetry plans and template start points. Catalog builds walkability flags for seven tile sets
 * and Map a blank PwarMap of one tile whose entity slots form a free chain, so entities can be
 * added; Entity fills the record those calls take. Generated backgrounds are read as ushort words
 * in rows 256 cells wide, whatever the map's own width.
 */
using System.Buffers.Binary;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

namespace JurassicWar.Tests;

/// <summary>
/// Tests build their own catalogs and maps, so none depends on another.
/// </summary>
public class MapsTests
{
    /// <summary>
    /// Tile 100 is cleared in every set's flags, a tile that blocks walking without being water or
    /// cliff.
    /// </summary>
    const ushort Blocked = 100;

    // Flags for sets 0-6: every tile walkable except open water, cliff edges and tile 100.
    static TerrainCatalog Catalog()
    {
        // One flag byte per tile number; water samples of the transition families, tile 100 and
        // cliff tiles below 591 become 0.
        var entries = Enumerable.Range(0, 7).Select(set =>
        {
            var flags = Enumerable.Repeat((byte)1, 2048).ToArray();
            foreach (var f in MapGenerator.TransitionFamilies(set).Where(f => f.GroundA == "Water")) foreach (var t in f.SamplesA) flags[t] = 0;
            flags[Blocked] = 0;
            foreach (var t in Enumerable.Range(0, 591).Where(t => TerrainPassability.IsCliffFamily(set, t))) flags[t] = 0;
            return new TrcArchiveWriter.TrcEntryData($"FLAGS{set}", flags, 0);
        }).ToList();
        // The entries are packed into an in-memory TRC archive that the catalog reads.
        return new TerrainCatalog(new TrcArchive(TrcArchiveWriter.BuildArchive(entries)));
    }

    // A w×h map of one tile; OB slots 1-100 form the free list.
    static PwarMap Map(int w, int h, int set = 0, ushort fill = 0)
    {
        // GI gets width at offset 74, height at 78 and the tile set at 7068; offset 194 holds 96,
        // the byte offset of OB slot 1.
        var gi = new byte[7072];
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(74), (ushort)w);
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(78), (ushort)h);
        BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(7068), (uint)set);
        BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(194), 96);
        var ob = new byte[101 * 96];
        // Each 96-byte slot from 1 to 99 stores at offset 92 the byte offset of the next, chaining
        // slots 1-100 in order; slot 100 keeps 0.
        for (int s = 1; s < 100; s++) BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(s * 96 + 92), (uint)(s + 1) * 96);
        // BI and MO get 256 × 176 bytes and BG twice that, one ushort per cell; only the top-left
        // w × h is filled.
        var map = new PwarMap([], gi, ob, [], [], new byte[256 * 176], [], new byte[256 * 176 * 2], new byte[256 * 176]);
        // Without a fill, every cell gets the set's first grass variant.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) map.SetBg(x, y, fill == 0 ? TerrainCatalog.GrassVariants(set)[0] : fill);
        return map;
    }

    /// <summary>
    /// Byte 0 is the template and byte 1 the tribe; byte 10 is set to 50.
    /// </summary>
    static byte[] Entity(byte template, byte tribe) { var r = new byte[96]; r[0] = template; r[1] = tribe; r[10] = 50; return r; }

    [Fact]
    public void GenerateSelectionIsDeterministicAndNeverBlocksAUnit()
    {
        var terrain = Catalog();
        var map = Map(40, 30);
        // The unit at 12, 12 lies inside the 15×15 selection from 5 to 19.
        MapStartLocations.AddWildlife(map, terrain, new MapPoint(12, 12), Entity(1, 0));
        var cells = Enumerable.Range(5, 15).SelectMany(y => Enumerable.Range(5, 15).Select(x => new MapPoint(x, y))).ToArray();
        // Seed 7 both times; the results must match tile for tile.
        var a = MapGenerator.GenerateSelection(map, terrain, cells, TerrainFeature.Stone, 7);
        var b = MapGenerator.GenerateSelection(map, terrain, cells, TerrainFeature.Stone, 7);
        Assert.NotEmpty(a.Changed);
        Assert.Equal(a.Background, b.Background);
        Assert.Equal(a.Changed, b.Changed);
        // Water over the unit would strand it, so the whole feature is refused.
        Assert.Throws<InvalidDataException>(() => MapGenerator.GenerateSelection(map, terrain, cells, TerrainFeature.Water, 7));
    }

    [Fact]
    public void GenerateSelectionPaintsGrassAndLandscapesWithTheMapsOwnSet()
    {
        var terrain = Catalog();
        // The map uses set 2 filled with its sand, so painted grass can only come from set 2.
        var map = Map(40, 30, set: 2, fill: terrain.Variants(2, GroundFill.Sand)[0]);
        var cells = Enumerable.Range(5, 15).SelectMany(y => Enumerable.Range(5, 15).Select(x => new MapPoint(x, y))).ToArray();
        // Copies the map with the generated background and every other layer shared.
        PwarMap Painted(TerrainFeature feature) => new(map.SI, map.GI, map.OB, map.OI, map.OM, map.BI, map.EV,
            MapGenerator.GenerateSelection(map, terrain, cells, feature, 7).Background, map.MO);
        var grass = Painted(TerrainFeature.Grass);
        Assert.All(cells, c => Assert.Contains(grass.GetBg(c.X, c.Y), TerrainCatalog.GrassVariants(2)));
        // The selection's rim is the landscape's grass layer: set 2's grass, not set 0's.
        var land = Painted(TerrainFeature.Grassland);
        Assert.Equal(TerrainCatalog.GrassVariants(2)[0], land.GetBg(5, 5));
        // Soil lies three steps in and stone five steps in, through to the centre (seven steps).
        Assert.NotEqual(land.GetBg(8, 12), land.GetBg(10, 12));
        Assert.Equal(land.GetBg(10, 12), land.GetBg(12, 12));
        // A sea over the whole map opens shoals of shallow water (set 2's tile 324) in its deep middle.
        var whole = Enumerable.Range(0, 30).SelectMany(y => Enumerable.Range(0, 40).Select(x => new MapPoint(x, y))).ToArray();
        // The background is read directly, each cell at byte (y × 256 + x) × 2.
        var sea = MapGenerator.GenerateSelection(map, terrain, whole, TerrainFeature.Sea, 1).Background;
        Assert.Contains(whole, c => BinaryPrimitives.ReadUInt16LittleEndian(sea.AsSpan((c.Y * 256 + c.X) * 2)) == 324);
    }

    [Fact]
    public void AutoTileBrushPicksEdgeTilesByCornerMaskAndKeepsOccupiedGroundOpen()
    {
        var terrain = Catalog();
        var map = Map(12, 12);
        var rules = AutoTileRules.Create(0, terrain);
        // One sand cell on grass changes it and its eight neighbours, the 3×3 block sharing its
        // corners.
        var result = AutoTileBrush.Solve(map, rules, terrain, [new MapPoint(5, 5)], AutoTileGround.Sand);
        var family = rules.Between(AutoTileGround.Sand, AutoTileGround.Grass)!;
        var changes = result.Changes.ToDictionary(c => new MapPoint(c.X, c.Y), c => (int)c.New);
        Assert.Equal(9, changes.Count);
        Assert.Contains(changes[new MapPoint(5, 5)], rules.Fill(AutoTileGround.Sand).Select(t => (int)t));
        // The right neighbour shares its west corners (0 and 2) with the sand, so grass
        // (family B) sits at corners 1 and 3: mask 2 + 8.
        Assert.Equal(family.Tile(family.B == AutoTileGround.Grass ? 10 : 5), changes[new MapPoint(6, 5)]);
        // TileFor, given the four corner grounds in corner order, must agree with the brush.
        Assert.Equal(rules.TileFor([(int)AutoTileGround.Sand, (int)AutoTileGround.Grass, (int)AutoTileGround.Sand, (int)AutoTileGround.Grass], 0), changes[new MapPoint(6, 5)]);
        // Water on a cell listed as occupied is not painted; the cell comes back in Blocked.
        var water = AutoTileBrush.Solve(map, rules, terrain, [new MapPoint(5, 5)], AutoTileGround.Water, [new MapPoint(5, 5)]);
        Assert.Equal([new MapPoint(5, 5)], water.Blocked);
    }

    [Fact]
    public void TransitionTilesComposeTakesGroundBWhereTheMaskCornerIsSet()
    {
        var a = Enumerable.Repeat((byte)1, 1024).ToArray();
        var b = Enumerable.Repeat((byte)2, 1024).ToArray();
        // 1024 bytes make a 32×32 tile; with mask 1 the first pixel takes ground B and the last
        // keeps ground A.
        var tile = TransitionTiles.Compose(TransitionTiles.Geometric(1), a, b, [], false);
        Assert.Equal(2, tile[0]);
        Assert.Equal(1, tile[1023]);
        // A 10-byte ground A is refused.
        Assert.Throws<ArgumentException>(() => TransitionTiles.Compose(TransitionTiles.Geometric(1), a[..10], b, [], false));
    }

    [Fact]
    public void TerrainPassabilitySortsTilesAndBlocksTilesPastTheSet()
    {
        var terrain = Catalog();
        // Palette index 1 is blue and every other index green.
        var colours = Enumerable.Range(0, 256).Select(i => i == 1 ? new Rgba32(0, 0, 200, 255) : new Rgba32(120, 200, 40, 255)).ToArray();
        var pixels = new byte[2048 * 1024];
        var water = (ushort)MapGenerator.TransitionFamilies(0).First(f => f.GroundA == "Water").SamplesA[0];
        // Only the water sample tile is drawn blue; the rest stay index 0, green.
        pixels.AsSpan(water * 1024, 1024).Fill(1);
        var kinds = new TerrainPassability(terrain, 0, pixels, new PwarPalette(colours));
        ushort grass = TerrainCatalog.GrassVariants(0)[0];
        Assert.Equal(PassabilityKind.Open, kinds.Kind(grass));
        Assert.Equal(PassabilityKind.Water, kinds.Kind(water));
        Assert.Equal(PassabilityKind.Blocked, kinds.Kind(Blocked));
        // Bit 0x0800 on a grass tile makes it decoration.
        Assert.Equal(PassabilityKind.Decoration, kinds.Kind((ushort)(grass | 0x0800)));
        // The flags say walkable, but 591 and up lie past the set's usable tiles.
        Assert.Equal(PassabilityKind.Blocked, kinds.Kind(600));
        // The catalog's Walkable applies the same 591 limit.
        Assert.False(terrain.Walkable(0, 600));
    }

    [Fact]
    public void StartsAreReadAddedAndMoved()
    {
        var terrain = Catalog();
        var template = Map(20, 20);
        // The template holds a hut at 4, 5 and unit 3 at 5, 9.
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(4, 5), Entity(MapStartLocations.Hut, 0));
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(5, 9), Entity(3, 0));
        var map = Map(40, 40);
        // Blocked cell 30, 30 serves the refusals below.
        map.SetBg(30, 30, Blocked);
        MapStartLocations.Add(map, terrain, 2, new MapPoint(20, 10), new StartTemplates(template, template, null));
        var start = Assert.Single(MapStartLocations.Read(map));
        // Placed at 20, 10, the hut becomes the base at 19, 10 and the unit the player at 20, 14:
        // both shifted by 15, 5.
        Assert.Equal((2, new MapPoint(20, 14), new MapPoint(19, 10), 2), (start.Tribe, start.Player, start.Base, start.Entities));
        // StartingArmy moves the whole start, keeping the player 1 right of and 4 below the base.
        MapStartLocations.Move(map, terrain, 2, new MapPoint(25, 20), StartMoveScope.StartingArmy);
        start = MapStartLocations.Read(map)[0];
        // The whole army lands with its AI base on the point, as the start tool anchors it.
        Assert.Equal((new MapPoint(26, 24), new MapPoint(25, 20)), (start.Player, start.Base));
        // Moving only the player onto the blocked cell is refused.
        Assert.Throws<InvalidDataException>(() => MapStartLocations.Move(map, terrain, 2, new MapPoint(30, 30), StartMoveScope.Player));
        // Tribe 3 at 30, 26 would put its player 4 rows lower, on blocked 30, 30.
        Assert.Throws<InvalidDataException>(() => MapStartLocations.Add(map, terrain, 3, new MapPoint(30, 26), new StartTemplates(template, template, null)));
    }

    [Fact]
    public void AddedStartKeepsTheTemplatesFirstUnitAsItsPlayer()
    {
        var terrain = Catalog();
        var template = Map(20, 20);
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(4, 5), Entity(MapStartLocations.Hut, 0));
        // Two units at 6, 9 and 5, 9, added in that order.
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(6, 9), Entity(3, 0));
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(5, 9), Entity(3, 0));
        var map = Map(40, 40);
        MapStartLocations.Add(map, terrain, 1, new MapPoint(20, 10), new StartTemplates(template, template, null));
        // The template's player start (its first unit) stands 4 rows below the point.
        Assert.Equal(new MapPoint(20, 14), Assert.Single(MapStartLocations.Read(map)).Player);
    }

    [Fact]
    public void TilesetConversionMovesTilesByRoleAndKeepsUpperBits()
    {
        var terrain = Catalog();
        var map = Map(4, 4);
        // Variant 1 carries bit 0x1000; tile 1500 is one ConvertTile refuses, as asserted below.
        map.SetBg(1, 1, (ushort)(TerrainCatalog.GrassVariants(0)[1] | 0x1000));
        map.SetBg(2, 2, 1500);
        // Converting to set 2 moves each tile to the same variant in the new set, keeps the upper
        // bit and leaves 1500 as it was.
        var bg = new PwarMap(map.SI, map.GI, map.OB, map.OI, map.OM, map.BI, map.EV, new TerrainTilesetConversion(terrain).ConvertBackground(map, 2), map.MO);
        Assert.Equal(TerrainCatalog.GrassVariants(2)[0], bg.GetBg(0, 0));
        Assert.Equal(TerrainCatalog.GrassVariants(2)[1] | 0x1000, bg.GetBg(1, 1));
        Assert.Equal(1500, bg.GetBg(2, 2));
        Assert.Throws<InvalidDataException>(() => new TerrainTilesetConversion(terrain).ConvertTile(1500, 0, 2));
    }

    [Fact]
    public void FairnessSplitsGroundByNearestStartAndFlagsAWalledOffPlayer()
    {
        var terrain = Catalog();
        var template = Map(20, 20);
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(4, 5), Entity(MapStartLocations.Hut, 0));
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(5, 9), Entity(3, 0));
        var map = Map(60, 30);
        // Two starts 38 columns apart on a 60×30 map.
        MapStartLocations.Add(map, terrain, 0, new MapPoint(10, 10), new StartTemplates(template, template, null));
        MapStartLocations.Add(map, terrain, 1, new MapPoint(48, 10), new StartTemplates(template, template, null));
        var open = Fairness166.Compute(map, terrain);
        Assert.Equal([0, 1], open.Rows.Select(r => r.Tribe));
        // Owner is indexed y × 60 + x: the far-left cell of row 15 belongs to tribe 0 and the
        // far-right to tribe 1.
        Assert.Equal((0, 1), (open.Owner[15 * 60 + 2], open.Owner[15 * 60 + 57]));
        Assert.Empty(open.Uneven);
        // A wall at x = 20 leaves the first player a third of the ground and no way to the enemy.
        for (int y = 0; y < 30; y++) map.SetBg(20, y, Blocked);
        var walled = Fairness166.Compute(map, terrain);
        Assert.Contains("Area", walled.Uneven);
        Assert.Equal(-1, walled.Rows[0].NearestEnemy);
    }

    [Fact]
    public void SymmetryCopiesTheSourceOntoEveryOtherCellOnceAndTurnsAFootprintByItsCentre()
    {
        foreach (var mode in Enum.GetValues<SymmetryMode166>())
            foreach (var (w, h) in mode == SymmetryMode166.AllQuadrantsTurned ? [(5, 5), (6, 6)] : new[] { (5, 4), (6, 5) })
            {
                var plan = new SymmetryPlan166(mode, w, h);
                var targets = plan.Targets().ToList();
                var others = Enumerable.Range(0, w * h).Where(i => !plan.InSource(i % w, i / w)).Select(i => new MapPoint(i % w, i / w));
                // The sorted lists must be equal, so each non-source cell is a target exactly
                // once.
                Assert.Equal(others.OrderBy(p => (p.Y, p.X)), targets.Select(t => t.To).OrderBy(p => (p.Y, p.X)));
                // Each target must come from a source cell and be that cell's image under its
                // turn.
                Assert.All(targets, t => Assert.True(plan.InSource(t.From.X, t.From.Y) && plan.Image(t.From.X, t.From.Y, t.Turn) == t.To, $"{mode} {w}x{h}"));
            }
        // A 3×2 hut at the left edge of a 10-wide map lands at the right edge, turned about its centre.
        var half = new SymmetryPlan166(SymmetryMode166.LeftToRightTurned, 10, 8);
        // A 3-wide, 2-high footprint at 0, 1 on a 10×8 map turned 180° anchors at 10 - 0 - 3 = 7
        // and 8 - 1 - 2 = 5.
        Assert.Equal(new MapPoint(7, 5), half.ImageAnchor(0, 1, 3, 2, SymmetryTurn166.R180));
        // A plain horizontal mirror changes only x, to 7, and keeps row 1.
        Assert.Equal(new MapPoint(7, 1), new SymmetryPlan166(SymmetryMode166.LeftToRight, 10, 8).ImageAnchor(0, 1, 3, 2, SymmetryTurn166.H));
    }

    [Fact]
    public void TemplateStartPointsMirrorTheFirstBase()
    {
        // On 128×96, two players start at columns 9 and 116 on row 45.
        Assert.Equal([new MapPoint(9, 45), new MapPoint(116, 45)], MapTemplates166.StartPoints(2, 128, 96));
        // Three players still get the four mirrored corners.
        Assert.Equal([new MapPoint(9, 9), new MapPoint(116, 9), new MapPoint(9, 85), new MapPoint(116, 85)], MapTemplates166.StartPoints(3, 128, 96));
        // Eight players get eight distinct points, among them 17, 16 and 63, 11.
        var eight = MapTemplates166.StartPoints(8, 128, 96);
        Assert.Equal(8, eight.Distinct().Count());
        Assert.Contains(new MapPoint(17, 16), eight);
        Assert.Contains(new MapPoint(63, 11), eight);
    }

    static StartTemplates Templates(TerrainCatalog terrain)
    {
        var template = Map(20, 20);
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(4, 5), Entity(MapStartLocations.Hut, 0));
        MapStartLocations.AddWildlife(template, terrain, new MapPoint(5, 9), Entity(3, 0));
        // One template serves all three roles; WildlifeKinds gives an entity record for each
        // listed kind.
        return new StartTemplates(template, template, template) { WildlifeKinds = new[] { 16, 17, 19, 20, 21, 22, 23 }.ToDictionary(k => k, k => Entity((byte)k, 0)) };
    }

    /// <summary>
    /// A 64×40 map on set 0 with grass fill, the given landscape and player count, seed 7 and Auto
    /// layout.
    /// </summary>
    static MapGenerationOptions Options(Landscape landscape, int players) =>
        new(64, 40, 0, GroundFill.Grass, landscape, players, 7, 50, 50, true, true, true, true, LandscapeLayout.Auto);

    [Fact]
    public void GenerateLinksTheStartsOfEveryLandscapeAndRepeatsItsSeed()
    {
        var terrain = Catalog();
        foreach (var landscape in Enum.GetValues<Landscape>())
            foreach (int players in new[] { 2, 4 })
            {
                // Each landscape with 2 and 4 players, checked through the fairness report.
                var (map, report) = MapGenerator.Generate(Map(64, 40), terrain, Options(landscape, players), Templates(terrain));
                var rows = Fairness166.Compute(map, terrain).Rows;
                Assert.Equal(players, rows.Count);
                // Every start also gets its own hunting ground.
                Assert.All(rows, r => Assert.True(r.NearestEnemy >= 0 && r.Wildlife > 0, $"{landscape}: {report.Summary}"));
                // More than half of the 2560 cells must be ground.
                Assert.True(report.Ground * 2 > 64 * 40, $"{landscape}: {report.Summary}");
                // River maps get exactly one river with two bridges.
                if (landscape == Landscape.River) Assert.Equal((1, 2), (report.Details.Rivers, report.Details.Bridges));
            }
        // Same options and seed on fresh maps: backgrounds and entity slots match byte for byte.
        var a = MapGenerator.Generate(Map(64, 40), terrain, Options(Landscape.River, 4), Templates(terrain)).Map;
        var b = MapGenerator.Generate(Map(64, 40), terrain, Options(Landscape.River, 4), Templates(terrain)).Map;
        Assert.Equal(a.BG, b.BG);
        Assert.Equal(a.OB, b.OB);
    }

    [Fact]
    public void GenerateWithVegetationOffPlantsNothingAndChangesNothingElse()
    {
        var terrain = Catalog();
        var on = MapGenerator.Generate(Map(64, 40), terrain, Options(Landscape.Lakes, 2), Templates(terrain));
        // Only Vegetation differs between the two runs.
        var off = MapGenerator.Generate(Map(64, 40), terrain, Options(Landscape.Lakes, 2) with { Vegetation = false }, Templates(terrain));
        // Reads each cell's background word of the 64×40 map row by row.
        var words = (PwarMap map) => Enumerable.Range(0, 64 * 40).Select(i => map.GetBg(i % 64, i / 64)).ToArray();
        Assert.True(on.Report.Ecology.Trees + on.Report.Ecology.Palms > 0);
        Assert.Equal((0, 0, 0), (off.Report.Ecology.Trees, off.Report.Ecology.Palms, off.Report.Ecology.Cacti));
        // Plants sit in the top five bits; without them both maps are the same.
        Assert.Equal(words(on.Map).Select(w => (ushort)(w & 0x7FF)), words(off.Map));
    }

    [Fact]
    public void GenerateOnSmallMapsLeavesTheRiverOutAndRefusesStartsAtTheEdge()
    {
        var terrain = Catalog();
        // A 12×12 map with no players leaves no room for the river.
        var small = MapGenerator.Generate(Map(12, 12), terrain, Options(Landscape.River, 0) with { Width = 12, Height = 12 }, Templates(terrain));
        Assert.Equal(0, small.Report.Details.Rivers);
        // The starts' routes keep three cells off the edges, which a 10×10 map does not leave.
        Assert.Throws<InvalidDataException>(() => MapGenerator.Generate(Map(10, 10), terrain, Options(Landscape.Grasslands, 2) with { Width = 10, Height = 10 }, Templates(terrain)));
    }

    [Fact]
    public void MapLargerThan256By176IsRefused()
    {
        // 80 bytes of GI reach the width at 74 and height at 78; 257 columns exceeds 256.
        var gi = new byte[80];
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(74), 257);
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(78), 100);
        Assert.Throws<InvalidDataException>(() => new PwarMap([], gi, [], [], [], [], [], [], []));
    }
}
