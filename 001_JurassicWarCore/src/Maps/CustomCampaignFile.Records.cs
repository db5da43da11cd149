using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JurassicWar.Core.Maps;

// What the map's author set, recorded in the manifest's editor block (ProjectData keeps unknown
// keys), so a campaign can tell the author's choices from the rules' defaults and can still restore
// the resources of packs the author detached.
public sealed partial class CustomCampaignFile
{
    public const string AuthoredFoodKey = "AuthoredStartingFoodV1";
    public const string AuthoredPacksKey = "AuthoredAssetPacksV1";
    public const string RestorePacksKey = "ResourceRestorePacksV1";

    /// <summary>Records that the author set tribe <paramref name="slot"/>'s starting food to <paramref name="food"/>.</summary>
    public static void RecordAuthoredStartingFood(CustomMapFile.Manifest info, int slot, uint food)
    {
        if (slot is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(slot));
        JsonObject editor = EditorOf(info);
        if (editor[AuthoredFoodKey] is not JsonObject foods) editor[AuthoredFoodKey] = foods = [];
        foods[slot.ToString(CultureInfo.InvariantCulture)] = food;
        info.Editor = JsonSerializer.SerializeToElement(editor);
    }

    /// <summary>The eight starting balances as the map's author left them: a recorded value, else what the rules and GI give.</summary>
    public static uint[] AuthoredStartingFood(CustomMapFile map)
    {
        PwarMap pwar = map.ToMap();
        JsonObject? foods = EditorOf(map.Info)[AuthoredFoodKey] as JsonObject;
        return [.. Enumerable.Range(0, 8).Select(slot =>
            foods?[slot.ToString(CultureInfo.InvariantCulture)] is JsonValue value && value.TryGetValue(out uint food)
                ? food : WorldRules.StartingFood(pwar, slot, map.Info.TribeRules))];
    }

    /// <summary>Records that the author attached <paramref name="pack"/>; attaching it again ends any restore entry for it.</summary>
    public static void RecordAuthoredAssetPack(CustomMapFile file, AssetPackReference pack)
    {
        JsonObject editor = EditorOf(file.Info);
        List<AssetPackReference> authored = Packs(editor, AuthoredPacksKey), restore = Packs(editor, RestorePacksKey);
        authored.RemoveAll(p => p.Id == pack.Id);
        authored.Add(Copy(pack));
        restore.RemoveAll(p => p.Id == pack.Id);
        SetPacks(file.Info, editor, authored, restore);
    }

    /// <summary>Records that the pack <paramref name="id"/> was detached: an authored pack stays listed for restoring its resources.</summary>
    public static void RecordRemovedAssetPack(CustomMapFile file, Guid id) => RecordRemoved(file, [id]);

    /// <summary>Records that <paramref name="replacement"/> took the place of the <paramref name="removed"/> packs.</summary>
    public static void RecordCompatibilityPackReplacement(CustomMapFile file, Guid replacement, IEnumerable<Guid> removed) =>
        RecordRemoved(file, [.. removed.Where(id => id != replacement)]);

    private static void RecordRemoved(CustomMapFile file, IReadOnlyCollection<Guid> ids)
    {
        JsonObject editor = EditorOf(file.Info);
        List<AssetPackReference> authored = Packs(editor, AuthoredPacksKey), restore = Packs(editor, RestorePacksKey);
        foreach (AssetPackReference pack in authored.Where(p => ids.Contains(p.Id)))
        {
            restore.RemoveAll(p => p.Id == pack.Id);
            restore.Add(pack);
        }
        authored.RemoveAll(p => ids.Contains(p.Id));
        SetPacks(file.Info, editor, authored, restore);
    }

    /// <summary>The detached authored packs whose resources a restore may still need (not the attached ones).</summary>
    public static List<AssetPackReference> ResourceRestorePacks(CustomMapFile file) => Packs(EditorOf(file.Info), RestorePacksKey);

    private static JsonObject EditorOf(CustomMapFile.Manifest info) =>
        info.Editor is { ValueKind: JsonValueKind.Object } editor ? JsonNode.Parse(editor.GetRawText())!.AsObject() : [];

    private static List<AssetPackReference> Packs(JsonObject editor, string key)
    {
        if (editor[key] is null) return [];
        return editor[key].Deserialize<List<AssetPackReference>>() is { } packs && packs.All(p => p is not null)
            ? packs : throw new InvalidDataException("The map's record of its asset packs is damaged.");
    }

    private static void SetPacks(CustomMapFile.Manifest info, JsonObject editor, List<AssetPackReference> authored, List<AssetPackReference> restore)
    {
        editor[AuthoredPacksKey] = JsonSerializer.SerializeToNode(authored);
        editor[RestorePacksKey] = JsonSerializer.SerializeToNode(restore);
        info.Editor = JsonSerializer.SerializeToElement(editor);
    }

    private static AssetPackReference Copy(AssetPackReference pack) =>
        new() { Id = pack.Id, Name = pack.Name, Sha256 = pack.Sha256, SourcePath = pack.SourcePath, SaveVersion = pack.SaveVersion };
}
