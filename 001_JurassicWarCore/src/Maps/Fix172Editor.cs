/*
 * Holds three editor-check switches, each read once at class initialization; a switch turns off
 * only when its environment variable is exactly "0".
 */
using System;

namespace JurassicWar.Core.Maps;

/// <summary>Extra editor checks.</summary>
public static class Fix172Editor
{
    private static bool Read(string name) =>
        Environment.GetEnvironmentVariable(name) != "0";

    public static bool CoopLimits { get; private set; } = Read("JW_EDITOR_COOP_LIMITS");

    public static bool PictureRules { get; private set; } = Read("JW_EDITOR_PICTURE_RULES");
    public static bool PortraitImport { get; private set; } = Read("JW_EDITOR_PORTRAIT_IMPORT");
}
