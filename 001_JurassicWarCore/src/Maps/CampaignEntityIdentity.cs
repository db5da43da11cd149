/*
 * Gives each entity slot (1 to 599) of a custom map a Guid that is read from, or derived from,
 * JSON metadata in the map's editor element. A slot's identity is the generation Guid recorded for
 * it, if any. Otherwise it is a deterministic hash of a root Guid and the slot number, where the
 * root is the stored root value or else map.Id. PreserveRoot stores map.Id as that root, after
 * which InitialFor no longer reads map.Id. Invalidate gives one slot a new random identity.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Stable identity for custom campaign entities.  Hidden opaque identities
/// survive save, reload, and editor reorder.
/// </summary>
public static class CampaignEntityIdentity
{
  public const string MetadataKey = "EntityGenerationsV1";
  public const string RootKey = "EntityIdentityRootV1";

  /// <summary>
  /// A null or non-object editor passes unchecked. NumberStyles.None rejects signs and whitespace
  /// in slot names, so "-3" or " 3" fail.
  /// </summary>
  public static void Validate(JsonElement? editor)
  {
    if (editor is not { ValueKind: JsonValueKind.Object } object_) return;
    if (object_.TryGetProperty(RootKey, out var root) &&
      (root.ValueKind != JsonValueKind.String ||
       !root.TryGetGuid(out var guid) || guid == Guid.Empty))
      throw new InvalidDataException("Invalid map entity identity metadata.");
    if (!object_.TryGetProperty(MetadataKey, out var generations)) return;
    if (generations.ValueKind != JsonValueKind.Object ||
      generations.EnumerateObject().Count() > 599)
      throw new InvalidDataException("Invalid map entity identity metadata.");
    foreach (var property in generations.EnumerateObject())
    {
      if (!int.TryParse(property.Name, NumberStyles.None,
            CultureInfo.InvariantCulture, out var slot) ||
        slot is < 1 or > 599 ||
        property.Value.ValueKind != JsonValueKind.String ||
        !property.Value.TryGetGuid(out var generation) ||
        generation == Guid.Empty)
        throw new InvalidDataException("Invalid map entity identity metadata.");
    }
  }

  /// <summary>
  /// Only the entry for the requested slot is checked here. Other malformed entries in the
  /// generations object go unnoticed.
  /// </summary>
  public static Guid For(CustomMapFile.Manifest map, int slot)
  {
    if (slot is < 1 or > 599) throw new ArgumentOutOfRangeException(nameof(slot));
    if (map.Editor is { ValueKind: JsonValueKind.Object } editor &&
        editor.TryGetProperty(MetadataKey, out var generations))
    {
      if (generations.ValueKind != JsonValueKind.Object)
        throw new InvalidDataException("Invalid map entity identity metadata.");
      if (generations.TryGetProperty(slot.ToString(CultureInfo.InvariantCulture), out var generation))
      {
        if (generation.ValueKind != JsonValueKind.String ||
            !generation.TryGetGuid(out var guid) || guid == Guid.Empty)
          throw new InvalidDataException("Invalid map entity identity metadata.");
        return guid;
      }
    }
    return InitialFor(map, slot);
  }

  public static Guid InitialFor(CustomMapFile.Manifest map, int slot)
  {
    if (slot is < 1 or > 599) throw new ArgumentOutOfRangeException(nameof(slot));
    var root = map.Id;
    if (map.Editor is { ValueKind: JsonValueKind.Object } editor &&
        editor.TryGetProperty(RootKey, out var rootValue))
    {
      if (rootValue.ValueKind != JsonValueKind.String ||
          !rootValue.TryGetGuid(out root) || root == Guid.Empty)
        throw new InvalidDataException("Invalid map entity identity metadata.");
    }
    // Example: the root is formatted as 32 hex digits without hyphens, followed by ":7" for slot
    // 7. The first 16 bytes of the SHA-256 digest become the Guid, so the same root and slot
    // always give the same result.
    var input = Encoding.UTF8.GetBytes(root.ToString("N") + ":" +
      slot.ToString(CultureInfo.InvariantCulture));
    return new Guid(SHA256.HashData(input).AsSpan(0, 16));
  }

  public static void PreserveRoot(CustomMapFile.Manifest map)
  {
    Validate(map.Editor);
    var document = map.Editor is { ValueKind: JsonValueKind.Object } root
      ? JsonNode.Parse(root.GetRawText())!.AsObject()
      : new JsonObject();
    // An existing root is left as is, so repeated calls are harmless and map.Editor is replaced
    // only when the root is added.
    if (document[RootKey] is not null) return;
    document[RootKey] = map.Id.ToString("D");
    map.Editor = JsonSerializer.SerializeToElement(document);
  }

  public static JsonElement Invalidate(JsonElement? editor, int slot)
  {
    if (slot is < 1 or > 599) throw new ArgumentOutOfRangeException(nameof(slot));
    Validate(editor);
    var document = editor is { ValueKind: JsonValueKind.Object } root
      ? JsonNode.Parse(root.GetRawText())!.AsObject()
      : new JsonObject();
    if (document[MetadataKey] is not null && document[MetadataKey] is not JsonObject)
      throw new InvalidDataException("Invalid map entity identity metadata.");
    var generations = document[MetadataKey] as JsonObject ?? new JsonObject();
    // This overwrites any earlier generation for the slot. The caller must store the returned
    // element, because the input is only parsed and not changed.
    generations[slot.ToString(CultureInfo.InvariantCulture)] =
      Guid.NewGuid().ToString("D");
    // An existing generations object is already part of the document and was edited in place, so
    // only a newly created object has to be attached.
    if (document[MetadataKey] is null) document[MetadataKey] = generations;
    return JsonSerializer.SerializeToElement(document);
  }
}
