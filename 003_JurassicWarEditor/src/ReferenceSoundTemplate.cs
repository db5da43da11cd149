using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>A sounds-only pack that starts from one retail sound, to be edited into an override.</summary>
internal static class ReferenceSoundTemplate
{
    internal static CustomAssetPack Create(int resource, string name, int rate, byte[] samples) => new()
    {
        // Sounds-only packs are version 3, as the studio makes them.
        Version = 3,
        Name = name,
        Sounds = [new CustomAssetPack.Sound { Resource = resource, Name = name, Rate = rate, Samples = samples }],
    };
}
