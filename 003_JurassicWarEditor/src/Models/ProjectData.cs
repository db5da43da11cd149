/*
 * Holds a map project's metadata and round-trips it through JSON: Load reads a file and checks it,
 * and Save checks the data and writes it. Validate is the gate both of them run. The collection
 * setters turn null into an empty collection and copy what they receive, so the getters are never
 * null.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor.Models;

public class ProjectData
{
    /// <summary>
    /// Keys compare case-insensitively, so copying in keys that differ only in case throws, and
    /// Load reports that as unreadable metadata.
    /// </summary>
    private Dictionary<string, MultiplayerMaskConfig> _multiplayerConfigs =
        new Dictionary<string, MultiplayerMaskConfig>(StringComparer.OrdinalIgnoreCase);

    private Dictionary<int, PlacementStatOverride> _placementStatOverrides = new();
    private List<MapStampDefinition> _mapStamps = new();

    public string? ProjectName { get; set; }
    public MapGenerationOptions? Generation { get; set; }

    /// <summary>
    /// Unknown JSON properties are kept here and written back on Save, so fields this class does
    /// not model survive a round trip.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalMetadata { get; set; }

    public Dictionary<string, MultiplayerMaskConfig>? MultiplayerConfigs
    {
        get => _multiplayerConfigs;
        set => _multiplayerConfigs = value == null
            ? new Dictionary<string, MultiplayerMaskConfig>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, MultiplayerMaskConfig>(value, StringComparer.OrdinalIgnoreCase);
    }

    public Dictionary<int, PlacementStatOverride> PlacementStatOverrides
    {
        get => _placementStatOverrides;
        set => _placementStatOverrides = value == null ? new() : new(value);
    }

    public List<MapStampDefinition> MapStamps
    {
        get => _mapStamps;
        set => _mapStamps = value ?? new();
    }

    public static ProjectData Load(string path)
    {
        try
        {
            // A missing file gives a new, empty project named after the file, e.g.
            // "maps/Island.json" gives "Island".
            if (!File.Exists(path)) return new ProjectData { ProjectName = Path.GetFileNameWithoutExtension(path) };
            string json = File.ReadAllText(path);
            JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
            // A literal JSON null gives an empty project instead of failing.
            var data = JsonSerializer.Deserialize<ProjectData>(json, options) ?? new ProjectData();
            data.Validate();
            data.ProjectName ??= Path.GetFileNameWithoutExtension(path);
            return data;
        }
        catch (Exception ex)
        {
            // Every failure, including Validate's own InvalidDataException, is wrapped again with
            // the path. Load only reads, so the file stays as it was.
            throw new InvalidDataException($"Cannot read project metadata '{path}'. The original file has been preserved.", ex);
        }
    }

    public void Save(string path)
    {
        Validate();
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);
        JsonSerializerOptions options = new() { WriteIndented = true };
        string json = JsonSerializer.Serialize(this, options);
        Core.Formats.AtomicFile.WriteAllBytes(path, Encoding.UTF8.GetBytes(json));
    }

    public void Validate()
    {
        // JSON nulls inside the dictionaries come through deserialization as null values, so they
        // are rejected here.
        if (PlacementStatOverrides.Values.Any(v => v == null) || MultiplayerConfigs.Values.Any(v => v == null))
            throw new InvalidDataException("Project metadata contains a missing stat preset or multiplayer configuration.");
        foreach (MapStampDefinition stamp in MapStamps)
        {
            // A stamp must have a name, a width of 1–256, a height of 1–176 and items of a known
            // kind inside it; a 4×3 stamp rejects RelX 4. Unit, Critter and Building items also
            // need Tribe 0–8.
            bool unsafeStamp = stamp == null || string.IsNullOrWhiteSpace(stamp.Name) || stamp.Width is < 1 or > 256 || stamp.Height is < 1 or > 176 || stamp.Items == null || stamp.Items.Any(i =>
                i == null || i.Kind == null || !new[] { "Unit", "Critter", "Building", "Tree", "Item", "Tile" }.Contains(i.Kind, StringComparer.OrdinalIgnoreCase) ||
                i.RelX < 0 || i.RelY < 0 || i.RelX >= stamp.Width || i.RelY >= stamp.Height ||
                (new[] { "Unit", "Critter", "Building" }.Contains(i.Kind, StringComparer.OrdinalIgnoreCase) && i.Tribe is < 0 or > 8));
            if (unsafeStamp) throw new InvalidDataException("Project metadata contains an invalid map stamp. Restore its original metadata or remove the damaged stamp.");
        }
    }
}
