/*
 * Editor switches for HD, studio tiles, window theme and animated portraits, each read once at
 * class initialization and on unless its environment variable is exactly "0".
 */
using System;

namespace JurassicWar.Core.Maps;

/// <summary>Editor switches.</summary>
public static class Fix169Editor
{
    private static bool Read(string name) =>
        Environment.GetEnvironmentVariable(name) != "0";

    public static bool HdSwitch { get; private set; } = Read("JW_EDITOR_HD_SWITCH");

    public static bool HdSetting { get; private set; } = Read("JW_EDITOR_HD_SETTING");

    public static bool StudioTiles { get; private set; } = Read("JW_EDITOR_STUDIO_TILES");

    public static bool WindowTheme { get; private set; } = Read("JW_EDITOR_WINDOW_THEME");
    public static bool AnimatedPortraits { get; private set; } = Read("JW_EDITOR_ANIMATED_PORTRAITS");
}
