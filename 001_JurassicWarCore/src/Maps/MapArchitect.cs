namespace JurassicWar.Core.Maps;

/// <summary>
/// Explicit byte values fix each kind's number; renumbering changes the kind any existing byte maps
/// to.
/// </summary>
public enum PassabilityKind : byte
{
    Open = 0,
    Blocked = 1,
    Water = 2,
    Decoration = 3,
    OpenRock = 4
}

public enum AutoTileGround
{
    Grass,
    Sand,
    Soil,
    Stone,
    DryEarth,
    Water,
    // The editor skips it when it picks a ground; it has no fill, so rules never offer it.
    Boundary
}

public enum SymmetryMode166
{
    LeftToRight,
    TopToBottom,
    AllQuadrants,
    LeftToRightTurned,
    TopToBottomTurned,
    AllQuadrantsTurned
}

public enum SymmetryTurn166
{
    H,
    V,
    R180,
    R90,
    R270
}

public enum InstallConflict
{
    Refuse,
    Overwrite,
    KeepBoth
}
