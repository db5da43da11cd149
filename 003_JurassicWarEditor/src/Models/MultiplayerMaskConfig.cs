using System.Text.Json;
using System.Text.Json.Serialization;

namespace JurassicWar.Editor.Models;

/// <summary>
/// A map's multiplayer settings as the project metadata stores them. The studio reads none of its
/// values itself, so every field is kept as written and saved back unchanged.
/// </summary>
public sealed class MultiplayerMaskConfig
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Values { get; set; }

    public static MultiplayerMaskConfig CreateDefault() => new();
}
