namespace JurassicWar.Core.Graphics;

public enum DitherMode
{
    /// <summary>
    /// First member is zero, so an unset value reads as Default; keep it first.
    /// </summary>
    Default,
    None,
    Ordered,
    FloydSteinberg
}

public enum ShadowMode
{
    Auto,
    None,
    KeyColour,
    Legacy
}

public enum TeamColourMode
{
    KeyColour,
    None,
    PaletteMatch
}

public enum RecolourMode
{
    HueShift,
    Ramp
}
