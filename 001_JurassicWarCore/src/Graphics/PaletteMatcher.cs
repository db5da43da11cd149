namespace JurassicWar.Core.Graphics;

/// <summary>
/// Maps arbitrary RGB values to entries of a 256-colour palette.
///
/// <para>In <see cref="TeamColourMode.KeyColour"/> mode an exact match is tried first, and the
/// key team colours are matched directly to the team indices.  Otherwise the search returns
/// the nearest palette entry, skipping the team indices unless
/// <see cref="TeamColourMode.PaletteMatch"/> is used.</para>
/// <para>The distance is red-mean weighted by default:</para>
/// <code>
///   c = (r1 + r2) / 2
///   d = (512 + c) * dr^2 + 1024 * dg^2 + (767 - c) * db^2
/// </code>
/// <para>With <c>legacyDistance</c> the plain squared Euclidean distance is used instead.</para>
/// </summary>
public sealed class PaletteMatcher
{
    /// <summary>First index reserved for the four team-colour columns.</summary>
    public const int FirstTeam = 192;
    /// <summary>Last index reserved for the team-colour columns.</summary>
    public const int LastTeam = 195;

    private readonly Rgba32[] _colours;
    private readonly TeamColourMode _team;
    private readonly bool _legacy;
    // Memoised matches: up to 65536 entries in the dictionary, then a 16 MB lookup table
    // indexed by the packed RGB value. Concurrent, as one converter matches the poses of a folder
    // import on several threads.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, byte> _cache = new();
    private int _cached;
    private byte[]? _lut;

    public PaletteMatcher(Rgba32[] colours, TeamColourMode team = TeamColourMode.KeyColour,
                          bool legacyDistance = false)
    {
        if (colours is null || colours.Length != 256)
            throw new ArgumentException("A 256-colour palette is required.", nameof(colours));
        // Copied, so later edits to the caller's array cannot disagree with matches already
        // memoised.
        _colours = (Rgba32[])colours.Clone();
        _team = team;
        _legacy = legacyDistance;
    }

    public TeamColourMode Team => _team;

    /// <summary>The indexed colour for <paramref name="index"/>.</summary>
    public Rgba32 Colour(byte index) => _colours[index];

    /// <summary>The classic engine key colours: the team index, or -1 if (r,g,b) is not one.</summary>
    public static int KeyTeamIndex(byte r, byte g, byte b)
    {
        int hi = Math.Max(r, b), lo = Math.Min(r, b);
        // A key colour needs the larger of red and blue to be at least 64, the two to lie within a
        // sixth of the larger, and green to be at most a third of the smaller. For example, (150,
        // 10, 140) passes because 10 ≤ 25 and 30 ≤ 140.
        if (hi < 64 || hi - lo > hi / 6 || g * 3 > lo) return -1;
        // The larger of red and blue picks the column: 64..144 gives 192, 145..173 gives 193,
        // 174..205 gives 194, and 206 and up gives 195. The example above gives 193.
        if (hi < 145) return FirstTeam;
        if (hi < 174) return 193;
        return hi < 206 ? 194 : LastTeam;
    }

    /// <summary>Matches a colour, with memoisation.</summary>
    public byte Match(byte r, byte g, byte b)
    {
        // Packs into 0..0xFFFFFF, e.g. (0x12, 0x34, 0x56) gives 0x123456, which indexes the
        // 2^24-byte table directly.
        int key = (r << 16) | (g << 8) | b;
        if (_cache.TryGetValue(key, out byte cached)) return cached;
        // Search never returns 0 or 1, so a 0 in the table means the colour has not been stored
        // yet.
        if (_lut is { } lut && lut[key] != 0) return lut[key];
        byte result = Search(r, g, b);
        // Past 65536 entries, a result is kept only when asset caches are on; otherwise it is
        // searched again on every call.
        if (Volatile.Read(ref _cached) < 65536)
        {
            if (_cache.TryAdd(key, result)) Interlocked.Increment(ref _cached);
        }
        // The LUT is 16 MB; it is only allocated when asset caches are enabled.
        else if (Maps.Fix166Assets.AssetCaches)
            LazyInitializer.EnsureInitialized(ref _lut, static () => new byte[1 << 24])[key] = result;
        return result;
    }

    private byte Search(byte r, byte g, byte b)
    {
        bool usePaletteTeams = _team == TeamColourMode.PaletteMatch;
        if (_team == TeamColourMode.KeyColour)
        {
            // Exact match first.
            for (int i = 2; i < 256; i++)
            {
                Rgba32 c = _colours[i];
                if (c.R == r && c.G == g && c.B == b) return (byte)i;
            }
            int key = KeyTeamIndex(r, g, b);
            if (key >= 0) return (byte)key;
        }

        long best = long.MaxValue;
        // If every candidate were skipped this default would stand, so 0 and 1 still never come
        // back.
        byte bestIndex = 2;                       // colours 0 and 1 are never matched
        for (int i = 2; i < 256; i++)
        {
            if (!usePaletteTeams && i >= FirstTeam && i <= LastTeam) continue;
            Rgba32 c = _colours[i];
            long d = Distance(c.R, c.G, c.B, r, g, b);
            if (d < best) { best = d; bestIndex = (byte)i; }
        }
        return bestIndex;
    }

    private long Distance(int r1, int g1, int b1, int r2, int g2, int b2)
    {
        int dr = r1 - r2, dg = g1 - g2, db = b1 - b2;
        if (_legacy)
            return (long)dr * dr + (long)dg * dg + (long)db * db;
        // Example: r1 = 100 and r2 = 50 give c = 75, so red, green and blue are weighted 587, 1024
        // and 692.
        int c = (r1 + r2) / 2;
        return (long)(512 + c) * dr * dr + 1024L * dg * dg + (long)(767 - c) * db * db;
    }
}
