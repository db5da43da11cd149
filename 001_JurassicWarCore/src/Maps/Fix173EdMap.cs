/*
 * Holds five map switches, each read once when the class initializes; any value of its environment
 * variable except exactly "0", including leaving it unset, turns a switch on.
 */
using System;

namespace JurassicWar.Core.Maps;

/// <summary>Map behaviour.</summary>
public static class Fix173EdMap
{
    private static bool Read(string name) =>
        Environment.GetEnvironmentVariable(name) != "0";

    public static bool TransitionStore { get; private set; } = Read("JW_EDITOR_TRANSITION_STORE");

    public static bool MinimapAspect { get; private set; } = Read("JW_EDITOR_MINIMAP_ASPECT");

    public static bool TileAspect { get; private set; } = Read("JW_EDITOR_TILE_ASPECT");
    public static bool ArtImportGuard { get; private set; } = Read("JW_EDITOR_ART_IMPORT_GUARD");

    public static bool ExportBound { get; private set; } = Read("JW_EDITOR_EXPORT_BOUND");
}
