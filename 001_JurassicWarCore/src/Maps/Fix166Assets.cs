namespace JurassicWar.Core.Maps;

/// <summary>
/// Asset-pack switches of the 1.12.166 pass, read once when the class is first used.
/// </summary>
public static class Fix166Assets
{
    /// <summary>Only exactly "0" turns a switch off; an unset variable leaves it on.</summary>
    private static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";

    public static readonly bool AssetCaches = Read("JW_EDITOR_ASSET_CACHES");
}
