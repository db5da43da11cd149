using System.IO;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>Pack-file jobs of the studio's workflow menu that work on saved files.</summary>
internal static class AssetPackAuthoring
{
    /// <summary>
    /// Writes a separate copy of a saved pack: the same content under a new pack id, so the game
    /// and the library tell the copy from the original.
    /// </summary>
    internal static void ExportCopy(string source, string destination)
    {
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose another file for the copy; this is the pack itself.");
        var pack = CustomAssetPack.Load(source);
        pack.Id = Guid.NewGuid();
        pack.Save(destination);
    }
}
