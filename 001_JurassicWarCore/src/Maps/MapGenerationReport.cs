namespace JurassicWar.Core.Maps;

using System.Linq;

/// <summary>Quality metrics of a generated map — not just 'it starts'.</summary>
public sealed record MapGenerationReport(int Seed, int Starts, int ReachableGround, int Ground, int MinimumStartDistance, string Summary)
{
    /// <summary>
    /// Defaults to all-zero counts, so a report built without landscape data still yields a Summary
    /// string instead of failing on null.
    /// </summary>
    public LandscapeDetailReport Details { get; init; } = new(0, 0, 0, 0, 0);
    public MapEcologyReport Ecology { get; init; } = new(0, 0, 0, 0);
    public StrategicLayout Strategy { get; init; } = new();
    /// Route distance from each starting land to its nearest opposing land (if the map has an opposing land).
    public IReadOnlyList<int> NearestOpponentRoutes { get; init; } = [];
}

/// <summary>Counts of the landscape detail, for the report and tests.</summary>
public sealed record LandscapeDetailReport(int Rivers = 0, int Bridges = 0, int Ponds = 0, int Volcanoes = 0, int BeachTiles = 0)
{
    /// <summary>
    /// Set through init rather than the constructor, so existing positional callers stay valid;
    /// unset means zero.
    /// </summary>
    public int LavaChannels { get; init; }
    public int LavaLakes { get; init; }
    public int Islands { get; init; }
    /// <summary>
    /// The island sentence appears only when Islands is above zero; Volcanoes is shown as "craters"
    /// and Ponds as "pools".
    /// </summary>
    public string Summary =>
        $"Landscape details: rivers {Rivers}, bridges {Bridges}, pools {Ponds}, craters {Volcanoes}; lava channels {LavaChannels}, lava lakes {LavaLakes}; beach tiles {BeachTiles:N0}."
        + (Islands > 0 ? $" Islands: {Islands}." : "");
}
