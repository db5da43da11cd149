namespace JurassicWar.Core.Maps;

/// <summary>
/// Members take their integer values from their order; reordering changes any value stored as a
/// number.
/// </summary>
public enum TerrainFeature
{
    Grass, Sand, Soil, Stone,
    Water, Cliffs, Grassland, Mountains,
    Rivers, Lakes, Sea, Island, Beach,
}

public enum Landscape
{
    Empty, Grasslands, Mountains, Islands, Lakes, VolcanicMountains, River,
}
public enum LandscapeLayout
{
    Mixed,
    BroadRegions,
    BrokenCountry,
    LongRidges,
}
public enum GroundFill
{
    Grass, Sand, DryEarth, Stone,
}
public enum StartMoveScope
{
    StartingArmy, Player, AiBase,
}
public enum CliffSide
{
    Ridge, North, East, South, West,
}
