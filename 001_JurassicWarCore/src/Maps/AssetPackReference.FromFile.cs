namespace JurassicWar.Core.Maps;

public sealed partial class AssetPackReference
{
    /// <summary>The reference to the pack file at <paramref name="path"/>, read and checked in full.</summary>
    public static AssetPackReference FromFile(string path)
    {
        string full = Path.GetFullPath(path);
        var (pack, hash) = CustomAssetPack.LoadWithHash(full);
        return new AssetPackReference { Id = pack.Id, Name = pack.Name, Sha256 = hash, SourcePath = full };
    }
}
