using System.IO;
using System.Security.Cryptography;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>The saved form of an asset pack as the creation guide checks it: its bytes, their identity,
/// the decoded pack, whether it is intact and the hash of its canonical encoding.</summary>
internal static class AssetPackSource
{
    /// <summary>A folder counts as its one .jwassets file; none or several give no bytes, which decode to nothing.</summary>
    internal static byte[] CompleteFiles(string folder)
    {
        var files = Directory.GetFiles(folder, "*.jwassets");
        return files.Length == 1 ? File.ReadAllBytes(files[0]) : [];
    }

    /// <summary>The same identity ContentFileIdentity gives the file: SHA-256 in hex.</summary>
    internal static string Identity(byte[] source) => Convert.ToHexString(SHA256.HashData(source));

    /// <summary>The pack, or null when the bytes are not a readable pack.</summary>
    internal static CustomAssetPack? Decode(byte[] source)
    {
        try { return CustomAssetPack.Decode(source); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>Null when the decoded pack is intact (or nothing was decoded), else what is wrong.</summary>
    internal static string? Validate(CustomAssetPack? pack)
    {
        if (pack is null) return null;
        try { pack.Validate(); return null; }
        catch (InvalidDataException problem) { return problem.Message; }
    }

    /// <summary>The hash of the pack as this editor would encode it, so two files with the same content agree.</summary>
    internal static string CanonicalHash(CustomAssetPack pack) => pack.EncodedSha256();
}
