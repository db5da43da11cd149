namespace JurassicWar.Render;

/// <summary>
/// The per-record diffuse gains HdArtPack.ApplyDiffuse applies to the pack's unlit inline textures: id, the native
/// crc the gain was measured against, and a 256-base multiplier (below 256 darkens).
/// </summary>
public static class HdDiffuseGains
{
    // The measured gains are not in the project's files; with none, ApplyDiffuse leaves every record as it is.
    public static IReadOnlyList<(int Id, uint Crc, int Gain)> Table { get; } = [];
}
