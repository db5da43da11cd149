/*
 * Maps a validation issue to a place in the editor to jump to. ForIssue checks, in order, OB and
 * OI slot areas, an overlap message and an invalid-tile message. It turns the number found into an
 * offset or tile coordinates. If none of these match, it picks a settings area from the area name
 * and ends with Advanced diagnostics.
 */
using System.Text.RegularExpressions;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// Where a validation message should move the user: a settings area and,
/// optionally, a ground entity, item or terrain tile to locate.
/// </summary>
public sealed record ValidationNavigationTarget(
    string Setting,
    int? EntityOffset = null,
    int? ItemOffset = null,
    int? TileX = null,
    int? TileY = null)
{
    /// <summary>
    /// Only TileX is checked for tiles because ForIssue always sets TileX and TileY together.
    /// </summary>
    public bool CanLocate => EntityOffset.HasValue || ItemOffset.HasValue || TileX.HasValue;

    public static ValidationNavigationTarget ForIssue(string area, string message, int mapWidth)
    {
        var slot = Regex.Match(area, @"^OB slot (\d+)$");
        // Slots 1 to 599 are accepted, and the offset is slot × 96, so "OB slot 3" gives 288.
        // Out-of-range or unparsable slots fall through to the later checks.
        if (slot.Success && int.TryParse(slot.Groups[1].Value, out var entity) && entity > 0 && entity < 600)
            return new("Selection", entity * 96);

        var item = Regex.Match(area, @"^OI slot (\d+)$");
        // OI slots 1 to 499 give an item offset of slot × 16, so slot 5 gives 80.
        if (item.Success && int.TryParse(item.Groups[1].Value, out var value) && value > 0 && value < 500)
            return new("Advanced diagnostics", ItemOffset: value * 16);

        var overlap = Regex.Match(message, @"Ground entities in slots (\d+) and (\d+) overlap");
        if (overlap.Success && int.TryParse(overlap.Groups[1].Value, out entity) && entity > 0 && entity < 600)
            return new("Selection", entity * 96);

        var tile = Regex.Match(message, @"Invalid tile at cell (\d+)");
        // Cells 0 to 45055 are split at 256 per row, so cell 300 gives TileX 44 and TileY 1.
        if (tile.Success && int.TryParse(tile.Groups[1].Value, out var cell) && cell >= 0 && cell < 45056)
            return new("Terrain", TileX: cell % 256, TileY: cell / 256);

        if (area == "Scripted events") return new("Scripted events");
        if (area.Contains("start", StringComparison.OrdinalIgnoreCase)) return new("Starts");
        if (area is "Dimensions" or "Map" or "SI" or "GI") return new("World setup");
        if (area is "Terrain" or "BG" or "BI" or "MO") return new("Terrain");
        return new("Advanced diagnostics");
    }
}

public sealed record MapValidationSnapshot(
    MapIntegrityValidator.Result Result,
    string Label,
    string Readiness,
    int MapWidth);
