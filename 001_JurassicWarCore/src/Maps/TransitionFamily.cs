namespace JurassicWar.Core.Maps;

/// <summary>
/// A decoded transition family: two base ground types and a complete 16-tile
/// corner-mask autotile table between them. Bit values: TL=1, TR=2, BL=4, BR=8,
/// so index 0 is ground A, index 15 is ground B, and the diagonal masks 6 and 9
/// have no tile.
/// </summary>
public sealed record TransitionFamily(
    string Name,
    string GroundA,
    string GroundB,
    ushort[] Table,
    int[] SamplesA,
    int[] SamplesB)
{
    public int A => Table[0];
    public int B => Table[15];

    public int TileFor(int mask)
    {
        // Masks 0 and 15 are plain grounds rather than blends, so they return -1 like diagonals 6
        // and 9.
        if (mask is < 1 or > 14 or 6 or 9) return -1;
        return Table[mask];
    }

    public override string ToString() => Name;
}
