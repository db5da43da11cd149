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
    // Appended so stored values keep their meaning; Cliff is the editor's name for Cliffs.
    VolcanoCrater, H_Ground,
    Cliff = Cliffs,
}

public enum Landscape
{
    Empty, Grasslands, Mountains, Islands, Lakes, VolcanicMountains, River,
}
public enum LandscapeLayout
{
    // Auto is the default (0): the generator then picks one of the other three from the seed.
    Mixed,
    Auto = Mixed,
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
    // The editor's names for the same scopes.
    PlayerStart = Player, TribeBase = AiBase,
}
public enum CliffSide
{
    Ridge, North, East, South, West,
}
