namespace JurassicWar.Render;

/// <summary>
/// The roster's measured registration table: per record (id, native crc and the stored frame) the shift that
/// lines the HD art up with its native sprite. HdArtPack.Register indexes it by id, first row wins.
/// </summary>
public static class HdArtRegister
{
    /// <param name="Left">The stored frame in pack pixels, as the record holds it; Dx and Dy are the shift in pack pixels.</param>
    public readonly record struct Row(int Id, uint Crc, int Left, int Top, int Width, int Height, int Dx, int Dy);

    // The measured rows are not in the project's files; with none, no record is shifted.
    public static IReadOnlyList<Row> Rows { get; } = [];
}
