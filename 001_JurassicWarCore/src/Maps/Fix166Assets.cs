using System.Globalization;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Asset-pack switches of the 1.12.166 pass, read once when the class is first used.
/// </summary>
public static class Fix166Assets
{
    public const string Native166Notice = "Uses a 1.12.166 feature: players need Jurassic War 1.12.166 or newer.";

    /// <summary>Only exactly "0" turns a switch off; an unset variable leaves it on.</summary>
    private static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";

    public static readonly bool AssetCaches = Read("JW_EDITOR_ASSET_CACHES");
    public static readonly bool Pack166 = Read("JW_EDITOR_PACK166");
    public static readonly bool MirrorRule = Read("JW_EDITOR_MIRROR_RULE");
    public static readonly bool AssetTools = Read("JW_EDITOR_ASSET_TOOLS");
    public static readonly bool MergeShared = Read("JW_EDITOR_MERGE_SHARED");
    public static readonly bool TierCopy = Read("JW_EDITOR_TIER_COPY");
    public static readonly bool GameTiming = Read("JW_EDITOR_GAME_TIMING");
    public static readonly bool LeanJson = Read("JW_EDITOR_LEAN_JSON");
    public static readonly bool AssetBackground = Read("JW_EDITOR_ASSET_BACKGROUND");
    public static readonly bool PriceChain = Read("JW_EDITOR_PRICE_CHAIN");
    public static readonly bool AssetMessages = Read("JW_EDITOR_ASSET_MESSAGES");
    public static readonly bool NaturalOrder = Read("JW_EDITOR_NATURAL_ORDER");
    public static readonly bool MergeBudget = Read("JW_EDITOR_MERGE_BUDGET");
    /// <summary>The loop phases in the studio's order; the first, Shared, is stored as null.</summary>
    public static readonly string[] LoopPhases = ["Shared", "Unit", "Pose"];
    public static readonly bool AmbiencePreview = Read("JW_EDITOR_AMBIENCE_PREVIEW");
    public static readonly bool HdTeamKey = Read("JW_EDITOR_HD_TEAM_KEY");

    /// <summary>Keep this in step with the version written in Native166Notice.</summary>
    public static readonly Version Native166 = new(1, 12, 166);

    /// <summary>The game mirrors a unit about the middle of its 32-pixel tile: mirrored left = 32 − width − left.</summary>
    public static int LinkedFlippedX(int width, int x) => 32 - width - x;

    /// <summary>The mirror X link the game infers for a frame: its flipped X follows the mirror rule.</summary>
    public static bool InferredLinkX(CustomAssetPack.Frame frame) =>
        MirrorRule ? frame.FlippedX == LinkedFlippedX(frame.Width, frame.X) : frame.FlippedX == frame.X;

    /// <summary>
    /// A link older studios made by copying X into flipped X, which the mirror rule moves; an X that
    /// already satisfies the rule is not legacy.
    /// </summary>
    public static bool IsLegacyLink(CustomAssetPack.Frame frame) =>
        MirrorRule && frame.LinkMirrorX == true && frame.FlippedX == frame.X && frame.FlippedX != LinkedFlippedX(frame.Width, frame.X);

    /// <summary>A new clip keeps the loop phase and play mode of the clip it replaces in the same slot.</summary>
    public static CustomAssetPack.Clip KeepClipSettings(CustomAssetPack.Definition asset, CustomAssetPack.Clip clip)
    {
        if (asset?.Clips.FirstOrDefault(c => c.Slot == clip.Slot) is { } old)
        {
            clip.Phase ??= old.Phase;
            clip.Once ??= old.Once;
        }
        return clip;
    }

    /// <summary>The text for a pack newer than this editor reads.</summary>
    public static string NewerPackText(int version, int maximum) => string.Format(CultureInfo.InvariantCulture,
        "This asset pack uses format version {0}; this editor reads versions up to {1}. Update the editor to open it.", version, maximum);

    /// <summary>
    /// The rule an HD frame breaks, named, or null to leave the general message. Version 12 places
    /// HD art freely within the padding, so only the density and coverage rules are named.
    /// </summary>
    public static string HdRuleProblem(CustomAssetPack.HdArt art, int frameWidth, int frameHeight)
    {
        if (!AssetMessages) return null;
        const int d = CustomAssetPack.HdArt.Density, pad = CustomAssetPack.HdArt.MaximumPadding;
        if (art.Width <= 0 || art.Height <= 0 || art.Width % d != 0 || art.Height % d != 0)
            return string.Format(CultureInfo.InvariantCulture, "HD artwork is {0} × {1} px: both sides must be multiples of {2}.", art.Width, art.Height, d);
        if (art.Left > 0 || art.Top > 0 || art.Left % d != 0 || art.Top % d != 0)
            return "HD artwork must start at or above and left of the frame, on whole Classic pixels.";
        if (-art.Left + frameWidth * d > art.Width || -art.Top + frameHeight * d > art.Height)
            return string.Format(CultureInfo.InvariantCulture, "HD artwork must cover the whole {0} × {1} px frame at {2}x.", frameWidth, frameHeight, d);
        if (art.Left < -pad * d || art.Top < -pad * d || art.Width > (frameWidth + pad * 2) * d || art.Height > (frameHeight + pad * 2) * d)
            return string.Format(CultureInfo.InvariantCulture, "HD artwork may add at most {0} Classic pixels of padding on each side.", pad);
        return null;
    }

    /// <summary>What is wrong with a sheet that the cell size does not divide.</summary>
    public static string SheetProblem(int width, int height, int cellWidth, int cellHeight) => string.Format(CultureInfo.InvariantCulture,
        "The sheet is {0} × {1} px, which {2} × {3} px cells do not divide exactly: {4} px are left across and {5} px down.",
        width, height, cellWidth, cellHeight, cellWidth > 0 ? width % cellWidth : width, cellHeight > 0 ? height % cellHeight : height);

    /// <summary>The cells of a sheet in reading order, or null when cells, margin and spacing do not tile it exactly.</summary>
    public static (int X, int Y, int Left, int Top)[] SheetCells(int width, int height, int cellWidth, int cellHeight, int margin, int spacing)
    {
        if (cellWidth < 1 || cellHeight < 1 || margin < 0 || spacing < 0) return null;
        int across = Fit(width, cellWidth), down = Fit(height, cellHeight);
        if (across < 1 || down < 1) return null;
        var cells = new List<(int, int, int, int)>();
        for (int y = 0; y < down; y++)
            for (int x = 0; x < across; x++)
                cells.Add((x, y, margin + x * (cellWidth + spacing), margin + y * (cellHeight + spacing)));
        return cells.ToArray();

        // n cells fit exactly when 2 × margin + n × cell + (n − 1) × spacing is the side.
        int Fit(int side, int cell) => (side - 2 * margin + spacing) % (cell + spacing) == 0 ? (side - 2 * margin + spacing) / (cell + spacing) : 0;
    }

    /// <summary>
    /// Where new art is anchored: a spell centred on its point, scenery and trees centred on their
    /// tile with the base on the ground, a unit or building standing on the bottom of its
    /// footprint of <paramref name="tilesWide"/> × <paramref name="tilesHigh"/> tiles.
    /// </summary>
    public static (int X, int Y) DefaultAnchor(int width, int height, bool spell, int tilesWide, int tilesHigh, bool tree)
    {
        if (spell) return (-width / 2, -height / 2);
        int footprintWidth = Math.Max(1, tilesWide) * 32, footprintHeight = Math.Max(1, tilesHigh) * 32;
        return ((footprintWidth - width) / 2, footprintHeight - height);
    }

    /// <summary>File names in natural order, so "frame 2" comes before "frame 10"; ordinal order when NaturalOrder is off.</summary>
    public static IEnumerable<string> FileOrder(IEnumerable<string> files) =>
        NaturalOrder ? files.OrderBy(Path.GetFileName, NaturalComparer.Instance) : files.OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);

    /// <summary>A file name without its folder, lower case, with runs of spaces, dashes, underscores and dots made one space; the extension the caller gives is kept, so Import folder… takes the file.</summary>
    public static string NormalisedArtName(string file)
    {
        var name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
        return string.Join(' ', name.Split([' ', '-', '_', '.'], StringSplitOptions.RemoveEmptyEntries)) + Path.GetExtension(file);
    }

    /// <summary>The HD art's RGBA without its team plane, for export as a picture.</summary>
    public static byte[] HdExportRgba(CustomAssetPack.HdArt art) => art.Data.AsSpan(0, art.Width * art.Height * 4).ToArray();

    /// <summary>Shows BGRA art as the game draws it at half HD density: each 2 × 2 block takes its average.</summary>
    public static void HalfDensity(byte[] bgra, int width, int height)
    {
        for (int y = 0; y + 1 < height; y += 2)
            for (int x = 0; x + 1 < width; x += 2)
                for (int c = 0; c < 4; c++)
                {
                    int a = (y * width + x) * 4 + c, b = a + 4, e = a + width * 4, f = e + 4;
                    byte mean = (byte)((bgra[a] + bgra[b] + bgra[e] + bgra[f] + 2) / 4);
                    bgra[a] = bgra[b] = bgra[e] = bgra[f] = mean;
                }
    }

    /// <summary>The limits that apply to a map's packs under the targeted game build.</summary>
    public static string MapPackLimitsNote(Version native) => NativeFeatureGates.BigPacks(native)
        ? "Each asset pack may hold 1 GiB and a map's packs 2 GiB in all; the art the game keeps loaded is limited to 128 MiB, counting packs over 64 MiB without their HD artwork."
        : $"Each asset pack may hold 64 MiB and a map's packs 128 MiB in all. Game {NativeFeatureGates.BigPacksNative} or newer takes packs up to 1 GiB.";

    /// <summary>
    /// The food a unit costs at a training level when its own box is blank, and where it comes
    /// from: the trainer's price for the level, the trainer's recruit food, the unit's price for
    /// the level, the unit's food, else the original price (null when that is unknown).
    /// </summary>
    public static (int? Value, string Source) LevelPrice(CustomAssetPack.Definition producer, CustomAssetPack.Definition unit, int level, int? original)
    {
        static int? At(int?[] prices, int level) => prices is not null && level >= 1 && level <= prices.Length ? prices[level - 1] : null;
        if (At(producer?.ProducedTierCosts, level) is { } trainerLevel) return (trainerLevel, "trainer level price");
        if (producer?.ProducedUnitCost is { } trainer) return (trainer, "trainer recruit food");
        if (At(unit?.TierCosts, level) is { } unitLevel) return (unitLevel, "unit level price");
        if (unit?.Cost is { } food) return (food, "unit food");
        return (original, "original");
    }

    /// <summary>
    /// HD art for a frame from imported RGBA at 4x. The team plane follows the classic frame's team
    /// pixels unless team colour is removed; <paramref name="leftover"/> counts visible samples
    /// that look magenta but touch no team area, so they keep their colour.
    /// </summary>
    public static CustomAssetPack.HdArt HdArtForImport(byte[] rgba, CustomAssetPack.Frame frame, bool removeTeam, out int leftover)
    {
        var art = CustomAssetPack.HdArt.FromRgba(rgba, frame, !removeTeam);
        int samples = art.Width * art.Height;
        leftover = 0;
        if (!removeTeam)
            for (int i = 0; i < samples; i++)
                if (art.Data[i * 4 + 3] != 0 && art.Data[samples * 4 + i * 2] == 0 && LooksMagenta(art.Data[i * 4], art.Data[i * 4 + 1], art.Data[i * 4 + 2]))
                    leftover++;
        return art;
    }

    // A shade of magenta: red and blue alike and well above green, as FF00FF or 800080.
    private static bool LooksMagenta(byte r, byte g, byte b) => r >= 64 && b >= 64 && Math.Abs(r - b) <= 48 && g * 2 < Math.Min(r, b);

    /// <summary>
    /// The reason version-12 HD art cannot be accepted, or null. Version 12 places the art freely
    /// within the padding, so it need only cover the frame at 4x, stay within the padding and
    /// hold six bytes a sample.
    /// </summary>
    public static string HdProblemV12(CustomAssetPack.HdArt art, int frameWidth, int frameHeight, int dataLength)
    {
        const int d = CustomAssetPack.HdArt.Density, pad = CustomAssetPack.HdArt.MaximumPadding;
        if (art.Width <= 0 || art.Height <= 0 || art.Left > 0 || art.Top > 0
            || -art.Left + frameWidth * d > art.Width || -art.Top + frameHeight * d > art.Height
            || art.Left < -pad * d || art.Top < -pad * d
            || art.Width + art.Left > (frameWidth + pad) * d || art.Height + art.Top > (frameHeight + pad) * d)
            return HdRuleProblem(art, frameWidth, frameHeight) ??
                $"HD artwork must cover the whole frame at {d}x and add at most {pad} pixels of padding.";
        return (long)art.Width * art.Height * 6 != dataLength ? "HD artwork data has the wrong length." : null;
    }

    /// <summary>A frame's classic offsets in HD pixels: the picture's origin moved by −X, −Y at the HD scale.</summary>
    public static (int X, int Y) ScaleOffsets(int x, int y, int hdWidth, int hdHeight, int width, int height) =>
        (width > 0 ? -x * hdWidth / width : 0, height > 0 ? -y * hdHeight / height : 0);

    /// <summary>A copy of BGRA art with its magenta key shades drawn in a player's colour, keeping their brightness.</summary>
    public static byte[] PlayerDemoColoured(byte[] bgra, JurassicWar.Core.Graphics.Rgba32 team)
    {
        var result = bgra.ToArray();
        for (int i = 0; i + 3 < result.Length; i += 4)
        {
            byte b = result[i], g = result[i + 1], r = result[i + 2];
            if (result[i + 3] == 0 || !LooksMagenta(r, g, b)) continue;
            int light = Math.Max(r, b);
            result[i] = (byte)(team.B * light / 255);
            result[i + 1] = (byte)(team.G * light / 255);
            result[i + 2] = (byte)(team.R * light / 255);
        }
        return result;
    }

    /// <summary>
    /// The cell size of a tightly packed sprite sheet, or null: along each side, the smallest
    /// cell of at least 8 pixels that divides it with art in every band and no art crossing an edge.
    /// </summary>
    public static (int, int)? DetectCells(byte[] bgra, int width, int height)
    {
        if (width < 8 || height < 8 || bgra.Length < width * height * 4) return null;
        bool Opaque(int x, int y) => bgra[(y * width + x) * 4 + 3] != 0;
        bool Column(int x) { for (int y = 0; y < height; y++) if (Opaque(x, y)) return true; return false; }
        bool Row(int y) { for (int x = 0; x < width; x++) if (Opaque(x, y)) return true; return false; }
        // An edge between cells is clear when no row (or column) has art on both of its sides.
        bool ClearColumn(int x) { for (int y = 0; y < height; y++) if (Opaque(x - 1, y) && Opaque(x, y)) return false; return true; }
        bool ClearRow(int y) { for (int x = 0; x < width; x++) if (Opaque(x, y - 1) && Opaque(x, y)) return false; return true; }
        static int Cell(int side, Func<int, bool> clear, Func<int, bool> art)
        {
            for (int cell = 8; cell < side; cell++)
                if (side % cell == 0 && Enumerable.Range(1, side / cell - 1).All(k => clear(k * cell))
                    && Enumerable.Range(0, side / cell).All(k => Enumerable.Range(k * cell, cell).Any(art)))
                    return cell;
            return side;
        }
        int cw = Cell(width, ClearColumn, Column), ch = Cell(height, ClearRow, Row);
        return cw == width && ch == height ? null : (cw, ch);
    }

    /// <summary>Compares strings with runs of digits taken as numbers, ignoring case elsewhere.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string x, string y)
        {
            if (x == null || y == null) return x == null ? y == null ? 0 : -1 : 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                    while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                    // Leading zeros do not count, so "007" equals "7" here; the ordinal pass below breaks the tie.
                    var a = x.AsSpan(si, i - si).TrimStart('0');
                    var b = y.AsSpan(sj, j - sj).TrimStart('0');
                    if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
                    int digits = a.SequenceCompareTo(b);
                    if (digits != 0) return digits;
                    continue;
                }
                int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0) return c;
                i++; j++;
            }
            int rest = (x.Length - i).CompareTo(y.Length - j);
            return rest != 0 ? rest : string.CompareOrdinal(x, y);
        }
    }
}
