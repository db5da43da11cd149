/*
 * Saves and restores a campaign editing session: the campaign document plus form fields still held
 * as typed text, so unparsed input survives a restart. Save serializes the whole object to JSON
 * and writes it through AtomicFile. Load checks the size first, parses the JSON and rejects
 * duplicate properties. It then deserializes and requires a campaign with a mission list.
 * Malformed JSON becomes an InvalidDataException.
 */
using System.Text.Json;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// A campaign's autosave (.jwcampaign-recovery): the document with its unsaved drafts, the
/// path it belongs to and the source files it needs.
/// </summary>
public sealed class CampaignRecoveryFile
{
    /// <summary>Recovery copies larger than this are neither written nor read.</summary>
    public const long MaximumRecoveryBytes = 16L * 1024 * 1024;

    public CustomCampaignFile Document { get; init; } = new();
    public string OriginalPath { get; init; } = "";
    public string[] Sources { get; init; } = [];
    public string[] SoundSources { get; init; } = [];
    public int Selected { get; init; }
    public Guid? SelectedWeather { get; init; }
    public WeatherForm? WeatherDraft { get; init; }
    public FoodForm? FoodDraft { get; init; }
    public ObjectiveForm? ObjectiveDraft { get; init; }
    public Dictionary<int, ObjectiveForm>? ObjectiveDrafts { get; init; }

    /// <summary>The objective fields as typed, before they parse.</summary>
    public sealed class ObjectiveForm
    {
        public string Seconds { get; init; } = "";
        public string Food { get; init; } = "";
    }

    /// <summary>The starting-food fields as typed: whether the mission overrides the map, and the eight balances.</summary>
    public sealed class FoodForm
    {
        public bool? Override { get; init; }
        /// <summary>
        /// Starts as eight null entries, one per balance, but a loaded file can give any length.
        /// </summary>
        public string[] Balances { get; init; } = new string[8];
    }

    public sealed class WeatherForm
    {
        public Guid? Editing { get; init; }
        public string Name { get; init; } = "";
        public string Seconds { get; init; } = "";
        public string Region { get; init; } = "";
        public string Count { get; init; } = "";
        public string Message { get; init; } = "";
        public string Activation { get; init; } = "Timer";
        public int Weather { get; init; }
        public int Building { get; init; }
    }

    public void Save(string path)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        // The limit is checked on the serialized bytes, so an oversized copy leaves whatever file
        // is at the path untouched.
        if (bytes.Length > MaximumRecoveryBytes)
            throw new InvalidDataException("The campaign recovery copy is too large.");
        AtomicFile.WriteAllBytes(path, bytes);
    }

    public static CampaignRecoveryFile Load(string path)
    {
        // The size comes from file metadata, so an oversized file is refused before any of it is
        // read into memory.
        if (new FileInfo(path).Length > MaximumRecoveryBytes)
            throw new InvalidDataException("The campaign recovery copy is too large.");
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
            // This runs on the parsed tree before deserializing, because the serializer would
            // otherwise quietly keep one of the duplicate values.
            CustomCampaignFile.RejectDuplicateProperties(document.RootElement);
            CampaignRecoveryFile recovery = document.RootElement.Deserialize<CampaignRecoveryFile>()
                ?? throw new InvalidDataException("The campaign recovery copy is empty.");
            // The null-conditional also catches a JSON "Document": null, which the property's
            // default does not prevent.
            if (recovery.Document?.Missions is null) throw new InvalidDataException("The campaign recovery copy has no campaign.");
            return recovery;
        }
        catch (Exception exception) when (CustomCampaignFile.IsMalformedJson(exception))
        {
            // Exceptions that IsMalformedJson does not accept pass through unchanged.
            throw new InvalidDataException("The campaign recovery copy is damaged. " + exception.Message, exception);
        }
    }
}
