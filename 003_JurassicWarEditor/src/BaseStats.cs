/*
 * Holds a fixed table of stat entries keyed by id and offers two lookups over it. TryGet reads the
 * dictionary directly, and Ordered builds on TryGet to flatten one entry into a six-element int
 * array, leaving Food out.
 */
namespace JurassicWar.Editor;

internal static class BaseStats
{
    /// <summary>
    /// Returns false for an id not in ById, and entry is then the default Entry with every field
    /// zero.
    /// </summary>
    internal static bool TryGet(int id, out Entry entry) => ById.TryGetValue(id, out entry);

    /// <summary>
    /// An id's stats in the combat tables' order: hp, initial mp, max mp, op, dp, vp. The single MP
    /// value is both initial and max; an unknown id gives zeros.
    /// </summary>
    internal static int[] Ordered(int id)
    {
        // The bool result is ignored on purpose: a missing id leaves st as the default Entry,
        // which gives the all-zero array. For id 5 the result is [35, 30, 30, 25, 25, 30].
        TryGet(id, out var st);
        return [st.HP, st.MP, st.MP, st.OP, st.DP, st.VP];
    }

    /// <summary>
    /// The five stats fit in a byte, so 255 is their ceiling. Food is a ushort because values such
    /// as 1000 do not fit in a byte.
    /// </summary>
    internal readonly record struct Entry(byte HP, byte MP, byte OP, byte DP, byte VP, ushort Food);

    /// <summary>
    /// The keys run from 1 to 39 with no gaps. Entries 26 to 39 all have OP 0 and Food 0.
    /// </summary>
    internal static readonly IReadOnlyDictionary<int, Entry> ById = new Dictionary<int, Entry>
    {
        [1] = new(30, 0, 20, 30, 20, 30),
        [2] = new(70, 0, 35, 70, 30, 30),
        [3] = new(50, 0, 70, 35, 40, 30),
        [4] = new(20, 0, 10, 10, 10, 30),
        [5] = new(35, 30, 25, 25, 30, 30),
        [6] = new(45, 30, 25, 25, 30, 30),
        [7] = new(40, 30, 25, 25, 40, 30),
        [8] = new(40, 30, 25, 25, 70, 30),
        [9] = new(80, 0, 50, 80, 90, 30),
        [10] = new(45, 0, 40, 60, 60, 30),
        [11] = new(50, 0, 30, 40, 120, 30),
        [12] = new(130, 0, 70, 60, 50, 30),
        [13] = new(50, 0, 50, 40, 50, 30),
        [14] = new(200, 0, 150, 150, 200, 1000),
        [15] = new(250, 0, 100, 120, 120, 950),
        [16] = new(150, 0, 80, 100, 150, 900),
        [17] = new(120, 0, 70, 80, 140, 800),
        [18] = new(100, 0, 70, 70, 130, 750),
        [19] = new(80, 0, 55, 45, 120, 700),
        [20] = new(70, 0, 50, 45, 70, 400),
        [21] = new(50, 0, 50, 40, 120, 350),
        [22] = new(22, 0, 24, 24, 100, 200),
        [23] = new(18, 0, 20, 20, 80, 150),
        [24] = new(40, 0, 15, 10, 0, 30),
        [25] = new(25, 0, 10, 10, 0, 20),
        [26] = new(255, 0, 0, 255, 200, 0),
        [27] = new(200, 0, 0, 255, 150, 0),
        [28] = new(230, 0, 0, 255, 180, 0),
        [29] = new(230, 0, 0, 255, 180, 0),
        [30] = new(160, 0, 0, 255, 160, 0),
        [31] = new(180, 0, 0, 255, 170, 0),
        [32] = new(190, 0, 0, 255, 180, 0),
        [33] = new(190, 0, 0, 255, 180, 0),
        [34] = new(190, 0, 0, 255, 255, 0),
        [35] = new(220, 0, 0, 255, 180, 0),
        [36] = new(210, 0, 0, 255, 180, 0),
        [37] = new(200, 0, 0, 255, 240, 0),
        [38] = new(240, 0, 0, 255, 200, 0),
        [39] = new(190, 0, 0, 255, 200, 0)
    };
}
