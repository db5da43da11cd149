namespace JurassicWar.Core.Maps;

public static partial class MapGenerator
{
    /// <summary>
    /// Builds a whole map on a blank one of the chosen size and set, in place: the natural
    /// landscape, rivers and their bridges, water depth, the starts copied from the templates,
    /// lava, ground detail, hunting grounds and vegetation, each as the options ask. The same
    /// options give the same map. Returns the map with its report.
    /// </summary>
    public static (PwarMap Map, MapGenerationReport Report) Generate(PwarMap map, TerrainCatalog terrain, MapGenerationOptions o, StartTemplates templates, CancellationToken cancellation = default)
    {
        int w = map.Width, h = map.Height;
        List<MapPoint> starts = o.Players > 0 ? [.. MapTemplates166.StartPoints(o.Players, w, h)] : [];
        var (ocean, routes) = BuildNaturalLandscape(o, starts, cancellation);
        // The tables' set corners are the surrounding ground, so the masks are painted from the
        // land side; an empty landscape keeps its ground and only gets the reserved routes.
        var land = ocean.Select(water => !water || o.Landscape == Landscape.Empty).ToArray();
        var coast = map.TilesetId == 0 ? Coast : VolcanicCoast;
        // On mountains the field below the threshold is the low ground under the cliffs.
        Paint(land, o.Landscape is Landscape.Mountains or Landscape.VolcanicMountains ? map.TilesetId == 0 ? Cliff : VolcanicCliff : coast);
        int Linked() => NearestStartRoutes(map, terrain, starts).Count(r => r >= 0);
        int linked = Linked(), rivers = 0, bridges = 0;
        if (o.Rivers)
            foreach (var river in DivideRivers(map, o, terrain, starts, land, cancellation))
            {
                var before = map.BG.ToArray();
                ResolveCorners(river.Mask, w, h, cancellation);
                Paint(river.Mask, coast);
                if ((!o.Bridges || StampRiverCrossings(map, river, terrain)) && Linked() == linked) { rivers = 1; bridges = o.Bridges ? river.Crossings.Length : 0; break; }
                // A river whose bridges do not fit, or that cuts a start off from the others, is
                // undone and the next plan tried.
                before.CopyTo(map.BG, 0);
            }
        BlendWaterDepth(map, o, cancellation);
        foreach (var (start, tribe) in starts.Select((p, i) => (p, i)))
            MapStartLocations.Add(map, terrain, tribe, start, templates);
        // Lava too is kept only where every start that could walk to another still can.
        var (channels, lakes) = AddLavaFeatures(map, o, terrain, starts, () => Linked() == linked, cancellation);
        int surfaces = AddGroundTextures(map, o, terrain, cancellation);
        // Grounds are shared fairly between the starts, so they need two.
        var (grounds, hunting) = o.Wildlife && starts.Count > 1 ? AddHuntingGrounds(map, o, terrain, starts, templates, cancellation) : ([], new bool[w * h]);
        var ecology = o.Vegetation ? AddVegetation(map, o, terrain, starts, routes, hunting, grounds, surfaces, cancellation)
            : new MapEcologyReport(0, 0, 0, surfaces) { HuntingGrounds = grounds };
        var report = Analyze(map, terrain) with
        {
            Seed = o.Seed,
            Details = new LandscapeDetailReport(rivers, bridges) { LavaChannels = channels, LavaLakes = lakes },
            Ecology = ecology,
        };
        return (map, report);

        // Mask 15 keeps the blank map's ground, and so does a cliff's low ground (mask 0); open
        // water starts shallow and BlendWaterDepth deepens it.
        void Paint(bool[] ground, ushort[] table)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int mask = Mask(ground, w, x, y);
                    if (mask == 15 || mask == 0 && table != coast) continue;
                    map.SetBg(x, y, mask == 0 ? ShallowWater(map.TilesetId) : table[mask]);
                }
        }
    }
}
