using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JurassicWar.Editor;

/// <summary>
/// One captured asset: what it is, its offset from the anchor corner, its payload bytes
/// and the original AssetId.
/// </summary>
public sealed record MapStampItem(string Kind, int Id, int Tribe, int RelX, int RelY, byte[]? Payload = null, Guid AssetId = default)
{
    public bool ExplicitOriginal { get; init; }
}

/// <summary>
/// A saved map stamp: its name, size and the captured asset list in relative coordinates.
/// </summary>
public sealed class MapStampDefinition
{
    public string Name { get; set; } = "Stamp";
    public int Width { get; set; }
    public int Height { get; set; }
    public List<MapStampItem> Items { get; set; } = [];

    /// <summary>
    /// Left out of JSON when false, so a stamp without the field reads back as non-additive.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Additive { get; set; }

    /// <summary>
    /// Left out when null; a null filter falls back to the kinds found among the items.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CaptureFilter { get; set; }

    private static readonly string[] AssetKinds = ["Unit", "Critter", "Building", "Tree", "Item"];

    /// <summary>
    /// The asset kinds this stamp replaces: none when additive, otherwise the kinds named by the
    /// capture filter, or else the kinds that occur among the items.
    /// </summary>
    public string[] ReplacedKinds()
    {
        // Additive takes precedence, so the capture filter is never consulted.
        if (Additive)
            return Array.Empty<string>();

        // Filter names match exactly and case-sensitively; any other value, null included, derives
        // kinds from the items, ignoring case, in AssetKinds order.
        return CaptureFilter switch
        {
            "All" => AssetKinds,
            "Units" => new[] { "Unit" },
            "Buildings" => new[] { "Building" },
            "Critters" => new[] { "Critter" },
            "Trees" => new[] { "Tree" },
            "Items" => new[] { "Item" },
            _ => AssetKinds
                .Where(k => Items != null && Items.Any(i => i != null && string.Equals(i.Kind, k, StringComparison.OrdinalIgnoreCase)))
                .ToArray(),
        };
    }

    /// <summary>
    /// Null Items counts as zero, e.g. "Stamp — 0 assets, 4×3".
    /// </summary>
    public string Summary => $"{Name} — {Items?.Count ?? 0} assets, {Width}×{Height}";
}
