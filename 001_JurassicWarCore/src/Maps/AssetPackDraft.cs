using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The studio's working state: a copy of the pack, however unfinished, and the fields and
/// selections it restores. Saved as a .jwdraft: a ZIP of draft.json, pack.json and payload.bin.
/// </summary>
public sealed class AssetPackDraft
{
    public CustomAssetPack Pack { get; init; } = new();
    public Dictionary<string, string> Fields { get; init; } = new();
    public string SourcePath { get; init; }
    public string ProtectedSource { get; init; }
    public bool HadProtectedSource { get; init; }
    public int SelectedPose { get; init; }
    public Guid? SelectedAsset { get; init; }
    public bool SoundsOnly { get; init; }

    // The studio finds the selected asset again by these keys; a draft that names none takes
    // them from its selected asset.
    public int? SelectedKind { get => _selectedKind ?? SelectedDefinition?.Kind; init => _selectedKind = value; }
    public Guid? SelectedLegacyId { get => _selectedLegacyId ?? SelectedDefinition?.LegacyId; init => _selectedLegacyId = value; }
    private readonly int? _selectedKind;
    private readonly Guid? _selectedLegacyId;
    private CustomAssetPack.Definition SelectedDefinition => Pack?.Assets.FirstOrDefault(a => a.Id == SelectedAsset);

    /// <summary>Every payload array the draft's pack holds; shared arrays appear once per use.</summary>
    public IEnumerable<byte[]> Payloads() => Pack.Payloads();

    /// <summary>
    /// The draft's pack, with each payload whose bytes the open pack already holds pointing at the
    /// open pack's array, so a restored draft does not hold a second copy of unchanged art.
    /// </summary>
    public CustomAssetPack RestorePack(CustomAssetPack current)
    {
        var restored = Snapshot(Pack);
        var held = new Dictionary<byte[], byte[]>(new ContentComparer());
        foreach (var data in current?.Payloads() ?? []) held.TryAdd(data, data);
        restored.SharePayloads(data => held.GetValueOrDefault(data, data));
        return restored;
    }

    private sealed class ContentComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y) => x.AsSpan().SequenceEqual(y);
        public int GetHashCode(byte[] data)
        {
            var hash = new HashCode();
            hash.AddBytes(data);
            return hash.ToHashCode();
        }
    }

    /// <summary>A stored "True" or "False"; null when the field is absent or holds something else.</summary>
    public bool? Flag(string name) => Fields.TryGetValue(name, out var value) && bool.TryParse(value, out bool flag) ? flag : null;

    /// <summary>A deep copy: no list, array or record is shared with the source.</summary>
    public static CustomAssetPack Snapshot(CustomAssetPack pack) => (CustomAssetPack)Copy(pack);

    // Copies each settable public property; the JSON aliases (marked EditorBrowsable Never) are
    // skipped, since they would apply the lean-format rules to the copy.
    private static object Copy(object value)
    {
        switch (value)
        {
            case null: return null;
            case string or Guid or ValueType: return value;
            case Array array:
                var items = (Array)array.Clone();
                // Arrays of records are copied item by item; arrays of values are copied whole.
                if (array.GetType().GetElementType()!.IsClass && array is not string[])
                    for (int i = 0; i < array.Length; i++) items.SetValue(Copy(array.GetValue(i)), i);
                return items;
            case System.Collections.IList list:
                var copy = (System.Collections.IList)Activator.CreateInstance(list.GetType())!;
                foreach (var item in list) copy.Add(Copy(item));
                return copy;
            case System.Collections.IDictionary map:
                var dictionary = (System.Collections.IDictionary)Activator.CreateInstance(map.GetType())!;
                foreach (System.Collections.DictionaryEntry entry in map) dictionary.Add(entry.Key, Copy(entry.Value));
                return dictionary;
        }
        var result = Activator.CreateInstance(value.GetType())!;
        foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0 ||
                property.GetCustomAttribute<System.ComponentModel.EditorBrowsableAttribute>()?.State == System.ComponentModel.EditorBrowsableState.Never)
                continue;
            property.SetValue(result, Copy(property.GetValue(value)));
        }
        return result;
    }

    private sealed record Header(int Version, string SourcePath, string ProtectedSource, bool HadProtectedSource,
        int SelectedPose, Guid? SelectedAsset, bool SoundsOnly, Dictionary<string, string> Fields);

    public void Save(string path)
    {
        var (manifest, payload) = Snapshot(Pack).EncodeParts();
        byte[] header = JsonSerializer.SerializeToUtf8Bytes(new Header(1, SourcePath, ProtectedSource,
            HadProtectedSource || ProtectedSource != null, SelectedPose, SelectedAsset, SoundsOnly, Fields));
        AtomicFile.Write(path, output =>
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            foreach (var (name, bytes) in new[] { ("draft.json", header), ("pack.json", manifest), ("payload.bin", payload) })
            {
                using var entry = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
                entry.Write(bytes);
            }
        });
    }

    public static AssetPackDraft Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        byte[] Read(string name)
        {
            var entry = zip.GetEntry(name) ?? throw new InvalidDataException("The draft is missing " + name + ".");
            // A draft holds one pack, so its payload stays within the largest pack.
            if (entry.Length > 1024L * 1024 * 1024) throw new InvalidDataException("The draft is too large.");
            using var stream = entry.Open();
            var bytes = new byte[entry.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        var header = JsonSerializer.Deserialize<Header>(Read("draft.json")) ?? throw new InvalidDataException("The draft has no state.");
        if (header.Version != 1) throw new InvalidDataException("This draft was made by a newer editor.");
        return new AssetPackDraft
        {
            Pack = CustomAssetPack.DecodeParts(Read("pack.json"), Read("payload.bin")),
            SourcePath = header.SourcePath,
            ProtectedSource = header.ProtectedSource,
            HadProtectedSource = header.HadProtectedSource,
            SelectedPose = header.SelectedPose,
            SelectedAsset = header.SelectedAsset,
            SoundsOnly = header.SoundsOnly,
            Fields = header.Fields ?? new(),
        };
    }

    /// <summary>A draft the user chose: a .jwdraft file, loaded like a recovery draft.</summary>
    public static AssetPackDraft Open(string path)
    {
        if (!path.EndsWith(".jwdraft", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose a .jwdraft file.");
        return Load(path);
    }
}
