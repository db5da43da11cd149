namespace JurassicWar.Core.Maps;

/// <summary>
/// The settings of one generated map. Players and the four switches are not named at any call
/// site; their names here are the plainest reading of their place.
/// </summary>
public sealed record MapGenerationOptions(
    int Width, int Height, int Tileset, GroundFill Fill, Landscape Landscape,
    int Players, int Seed, int Detail, int Ruggedness,
    bool Rivers, bool Bridges, bool Wildlife, bool Vegetation,
    LandscapeLayout Layout);

/// <summary>A generated background (BG bytes) and the cells whose word changed.</summary>
public sealed record TerrainGenerationResult(byte[] Background, IReadOnlyList<MapPoint> Changed);

/// <summary>
/// A river laid along one axis: per step along it the centre column and half width, the steps
/// where fords cross it, and the corner mask it leaves (false = water).
/// </summary>
public sealed record RiverPlan(bool Horizontal, int[] Centre, int[] Radius, int[] Crossings, bool[] Mask)
{
    public MapPoint At(int lateral, int along) => MapGenerator.At(Horizontal, lateral, along);
}

/// <summary>
/// A small deterministic generator (xorshift32 over a splitmix-style seed), so a seed always gives
/// the same map on every runtime.
/// </summary>
public sealed class GeneratorRandom
{
    private uint _state;

    public GeneratorRandom(int seed)
    {
        uint z = unchecked((uint)seed + 0x9E3779B9u);
        z = unchecked((z ^ (z >> 16)) * 0x85EBCA6Bu);
        z = unchecked((z ^ (z >> 13)) * 0xC2B2AE35u);
        z ^= z >> 16;
        // xorshift never leaves state 0, so 0 is replaced.
        _state = z == 0 ? 0x6D2B79F5u : z;
    }

    /// <summary>A value in 0..maxExclusive-1; 0 when maxExclusive is 1 or less.</summary>
    public int Next(int maxExclusive)
    {
        _state ^= _state << 13;
        _state ^= _state >> 17;
        _state ^= _state << 5;
        return maxExclusive <= 1 ? 0 : (int)(_state % (uint)maxExclusive);
    }
}

/// <summary>
/// Original maps a new start copies from: the army of tribe 0 in Start, the sanctuary hut of
/// tribe 0 in Base, and (optionally) wildlife records keyed by their template byte.
/// </summary>
public sealed record StartTemplates(PwarMap Start, PwarMap Base, PwarMap? Wildlife)
{
    public Dictionary<int, byte[]> WildlifeKinds { get; init; } = [];
}

/// <summary>How the starts sit against each other; the report only ever holds the empty default.</summary>
public sealed record StrategicLayout;

/// <summary>The size of one wildlife ground: its pattern rows are 8 cells wide and it is 12 rows high.</summary>
public static class WildlifeGround
{
    public const int Width = 8;
    public const int Height = 12;
}

/// <summary>One row of lava bank tiles on one side of a lava channel.</summary>
internal sealed record LavaBank(ushort[] Tiles);
