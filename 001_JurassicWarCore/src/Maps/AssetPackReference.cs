using System.Text.Json.Serialization;

namespace JurassicWar.Core.Maps;

/// <summary>
/// A map manifest's entry for one attached asset pack (the editor's older name for it is
/// ManifestAssetPack): the pack's identity, its name, the SHA-256 of the exact pack bytes and where
/// the editor found the file.
/// </summary>
public sealed partial class AssetPackReference
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string SourcePath { get; set; } = "";
    // Only the pack dialog sets this; leaving it out of the JSON keeps older manifests byte-equal.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int SaveVersion { get; set; }
}
