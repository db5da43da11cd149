using System;

namespace JurassicWar.Editor;

/// <summary>
/// Read-only summary of one editor-history snapshot.
/// </summary>
internal sealed record HistoryCheckpointInfo(
    string   Name,
    DateTime Created,
    int      EntityChanges,
    int      ItemChanges,
    int      TileChanges)
{
    /// <summary>Formatted one-liner for list / status use.</summary>
    public string Display =>
        $"{Name}  ({Created:HH:mm:ss}) — OB {EntityChanges}, OI {ItemChanges}, tiles {TileChanges}";
}
