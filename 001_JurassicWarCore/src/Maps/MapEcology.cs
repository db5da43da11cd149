namespace JurassicWar.Core.Maps;

/// <summary>
/// A wildlife ground the generator placed: its top-left cell, whether it holds rabbits, and its
/// animals. Tribe is the start that alone can walk to it.
/// </summary>
public sealed record HuntingGround(int X, int Y, bool Rabbits, MapPoint[] Animals)
{
    public int Tribe { get; init; }
}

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
    public string Summary => $"Habitats: {Trees} trees, {Palms} palms, {Cacti} cacti; {HuntingGrounds.Sum(h => h.Animals.Length)} animals in {HuntingGrounds.Count} habitats. Comparable food and access for every start.";
}
