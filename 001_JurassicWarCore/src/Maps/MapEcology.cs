namespace JurassicWar.Core.Maps;

/// <summary>Food allocated to nearby nests in the generator at that time. Not a runtime counter.</summary>
public sealed record HuntingGround(int Tribe, int Species, MapPoint Center, IReadOnlyList<MapPoint> Animals, int Food, int WalkingDistance, bool Nearby);

/// <summary>Startup snapshot of habitats and pre-generated prey. Authoritative info is resolved at runtime.</summary>
public sealed record MapEcologyReport(int Trees = 0, int Palms = 0, int Cacti = 0, int SurfaceTiles = 0)
{
    /// <summary>
    /// Empty by default, so the Summary sums give zero animals in zero habitats.
    /// </summary>
    public IReadOnlyList<HuntingGround> HuntingGrounds { get; init; } = [];
    /// <summary>
    /// The animal total sums each habitat's Animals list, e.g. habitats holding 3 and 5 animals
    /// give "8 animals in 2 habitats".
    /// </summary>
    public string Summary => $"Habitats: {Trees} trees, {Palms} palms, {Cacti} cacti; {HuntingGrounds.Sum(h => h.Animals.Count)} animals in {HuntingGrounds.Count} habitats. Comparable food and access for every start.";
}
