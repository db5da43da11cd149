using System.Text.Json;
using System.Text.Json.Serialization;

namespace JurassicWar.Editor;

/// <summary>
/// The original game's sound slots (_PWAR06.TRW, one per resource number) with the action each
/// plays and the templates that play it. The table ships as embedded data
/// (Data/retail-sounds.json) so it can be completed without touching code.
/// </summary>
internal static class RetailSoundCatalog
{
    internal sealed record ActionSound(int Resource, string Action, string Explanation);

    private sealed record Slot(
        [property: JsonPropertyName("resource")] int Resource,
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("explanation")] string? Explanation,
        [property: JsonPropertyName("templates")] int[]? Templates,
        // Combat sounds (attack, hit) are not played by passive wildlife.
        [property: JsonPropertyName("combat")] bool Combat);

    private static readonly Lazy<Slot[]> s_slots = new(Load);

    private static Slot[] Load()
    {
        using var stream = typeof(RetailSoundCatalog).Assembly.GetManifestResourceStream("JurassicWar.Editor.Data.retail-sounds.json")!;
        // Ordered by resource so that an index into All() is the resource number.
        return (JsonSerializer.Deserialize<Slot[]>(stream) ?? []).OrderBy(s => s.Resource).ToArray();
    }

    internal static ActionSound[] All() => s_slots.Value.Select(Sound).ToArray();

    internal static ActionSound[] ForTemplate(int template, bool passive) => s_slots.Value
        .Where(s => s.Templates?.Contains(template) == true && !(passive && s.Combat))
        .Select(Sound).ToArray();

    /// <summary>The slot's action, or its number for a slot the table does not name.</summary>
    internal static string Label(int resource) =>
        s_slots.Value.FirstOrDefault(s => s.Resource == resource)?.Action ?? $"Sound {resource:000}";

    /// <summary>The units, creatures and buildings that play the slot, by name.</summary>
    internal static string Usage(int resource)
    {
        var templates = s_slots.Value.FirstOrDefault(s => s.Resource == resource)?.Templates ?? [];
        return templates.Length == 0 ? "no listed unit or building" : string.Join(", ", templates.Select(TemplateName));
    }

    private static string TemplateName(int id) =>
        GameNames.Unit.GetValueOrDefault(id) ?? GameNames.Critter.GetValueOrDefault(id) ?? GameNames.Building.GetValueOrDefault(id) ?? $"Template {id}";

    private static ActionSound Sound(Slot s) => new(s.Resource, s.Action, s.Explanation ?? "");
}
