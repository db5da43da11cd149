namespace JurassicWar.Core.Graphics;

public enum DitherMode
{
    /// <summary>
    /// First member is zero, so an unset value reads as Default; keep it first.
    /// </summary>
    Default,
    None,
    Ordered,
    FloydSteinberg,
    // The editor's names for the default: ordered for textures, none for sprites.
    Automatic = Default,
    Auto = Default
}

public enum ShadowMode
{
    Auto,
    None,
    KeyColour,
    Legacy,
    // Shadow drawn by the game's own model files; never a user choice, so mask finding treats it as Auto.
    Modelled,
    Automatic = Auto,
    // The 0.80 import marked no shadow: every dark translucent pixel is shadow, as in Legacy.
    Unmarked = Legacy
}

public enum TeamColourMode
{
    KeyColour,
    None,
    PaletteMatch,
    // The 0.80 import matched team colours like any other colour.
    TeamAware = PaletteMatch,
    // No team colour: the HD art takes no team mask either.
    Remove = None,
    // Interface frames (icons, cursors, menus) carry no team colour; nothing shows another rule.
    Frame = None
}

public enum RecolourMode
{
    HueShift,
    Ramp
}
