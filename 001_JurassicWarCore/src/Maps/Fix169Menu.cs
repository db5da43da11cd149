/*
 * Holds one menu switch, read once and on unless its variable is exactly "0".
 */
using System;

namespace JurassicWar.Core.Maps;

/// <summary>Menu interaction.</summary>
public static class Fix169Menu
{
    private static bool Read(string name) =>
        Environment.GetEnvironmentVariable(name) != "0";

    public static bool MenuClose { get; private set; } = Read("JW_EDITOR_MENU_CLOSE");
}
