/*
 * Measures a custom asset pack against fixed budgets and formats the result as a plain-text
 * report. Measure takes a snapshot of the pack, serializes it to UTF-8 JSON, and builds one
 * AssetLine per asset. It then sums sound bytes and the bytes of the other art groups, and works
 * out the pack size and the resident memory charge. Text turns a Report into lines that give each
 * figure as a share of its limit, with assets listed largest first.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using static System.FormattableString;

namespace JurassicWar.Core.Maps;

public static class AssetPackBudget
{
    /// <summary>
    /// 65,536 tokens, as counted by CountTokens.
    /// </summary>
    public const int JsonTokenLimit = 64 * 1024;
    /// The HD frame cap per pack and per map.
    public const int HdFrameLimit = 2048;
    /// <summary>
    /// 128 MiB, checked against Report.ResidentCharge.
    /// </summary>
    public const long ResidentLimit = 128L * 1024 * 1024;
    public const long LobbyLimit = 256_000_000;    // about; selected-map download budget
    public const long LazyCache = 384L * 1024 * 1024;      // the game's HD cache
    public const long LazyCacheLow = 96L * 1024 * 1024;   // without high memory
    public const long LargeHdFrame = 2L * 1024 * 1024;

    /// <summary>
    /// Counts value-bearing tokens only, skipping end markers and comments; {"a":1} counts
    /// StartObject, PropertyName and Number, giving 3.
    /// </summary>
    public static int CountTokens(ReadOnlySpan<byte> json)
    {
        var reader = new Utf8JsonReader(json);
        int n = 0;
        while (reader.Read())
            if (reader.TokenType is not (JsonTokenType.EndObject or JsonTokenType.EndArray or JsonTokenType.Comment))
                n++;
        return n;
    }

    public static Report Measure(CustomAssetPack pack)
    {
        var snap = AssetPackDraft.Snapshot(pack);
        byte[] json;
        // If encoding validation throws InvalidDataException, the snapshot is serialized anyway,
        // so a report is still produced.
        try { snap.ValidateEncoding(); json = JsonSerializer.SerializeToUtf8Bytes(snap); }
        catch (InvalidDataException) { json = JsonSerializer.SerializeToUtf8Bytes(snap); }
        var assets = new List<AssetLine>();
        foreach (var asset in snap.Assets)
        {
            // Materialized once because the frames are enumerated six times below.
            var frames = asset.DataImages.ToArray();
            long classic = frames.Sum(f => (long)f.Pixels.Length);
            long hd = frames.Sum(f => (long)(f.Hd?.Data.Length ?? 0));
            assets.Add(new AssetLine(asset.Name, asset.Template, frames.Length,
                frames.Count(f => f.Hd != null), classic, hd,
                CountTokens(JsonSerializer.SerializeToUtf8Bytes(asset)),
                frames.Count(f => (f.Hd?.Data.Length ?? 0) > LargeHdFrame),
                frames.Max(f => (long?)(f.Hd?.Data.Length ?? 0)) ?? 0));
        }
        long sounds = snap.Sounds.Sum(s => (long)s.Samples.Length);
        // Each art group may be null and then counts as 0 bytes.
        long other = (snap.Tiles?.Sum(t => (long)t.Pixels.Length + (t.Hd?.Data.Length ?? 0)) ?? 0)
            + (snap.Interface?.Sum(f => (long)f.Pixels.Length + (f.Hd?.Data.Length ?? 0)) ?? 0)
            + (snap.Icons?.Sum(i => (long)i.Pixels.Length + (i.Hd?.Data.Length ?? 0)) ?? 0)
            + (snap.Cursors?.Sum(c => (long)c.Record.Length + (c.Hd?.Data.Length ?? 0)) ?? 0)
            + (snap.Menus?.Sum(m => (long)m.Pixels.Length + (m.Hd?.Data.Length ?? 0)) ?? 0);
        long hdFrames = snap.HdPayloadBytes();
        // For large packs the HD media bytes are not charged to the resident budget.
        long packBytes = 64 + json.Length + assets.Sum(l => l.ClassicBytes + l.HdBytes) + sounds + other;
        // The HD payload is subtracted, clamped at zero, when the pack exceeds 64 MiB or the
        // Pack166 flag is set for version 12 or later; for example, 100 MiB with 70 MiB of HD
        // gives 30 MiB.
        long resident = packBytes > 64L * 1024 * 1024 || (Fix166Assets.Pack166 && snap.Version >= 12) ? Math.Max(0, packBytes - hdFrames) : packBytes;
        return new Report(assets, packBytes, CountTokens(json), assets.Sum(l => l.HdFrames), hdFrames, resident,
            snap.Sounds.Count, sounds, other);
    }

    /// <summary>
    /// 1023 prints as "1023 B", 1536 as "1.5 KiB", and 3,145,728 as "3.0 MiB".
    /// </summary>
    static string Size(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KiB",
        _ => (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB",
    };

    public static string Text(Report r, long packLimit)
    {
        // A limit of zero or less yields an empty percentage instead of dividing by zero; 96 MiB
        // of 128 MiB gives "75%".
        string Pct(long v, long limit) => limit > 0 ? (100.0 * v / limit).ToString("0", CultureInfo.InvariantCulture) + "%" : "";
        var b = new StringBuilder();
        b.AppendLine(Invariant($"Pack size: {Size(r.PackBytes)} of {Size(packLimit)} ({Pct(r.PackBytes, packLimit)})"));
        b.AppendLine(Invariant($"JSON tokens: {r.Tokens:N0} of {JsonTokenLimit:N0} ({Pct(r.Tokens, JsonTokenLimit)})"));
        b.AppendLine(Invariant($"HD frames: {r.HdFrames:N0} of {HdFrameLimit:N0} per pack and per map"));
        b.AppendLine(Invariant($"Map memory charge: {Size(r.ResidentCharge)} of 128 MiB ({Pct(r.ResidentCharge, ResidentLimit)})"));
        b.AppendLine(Invariant($"Lobby download: {Size(r.PackBytes)} of about 256 MB"));
        int large = r.Assets.Sum(a => a.LargeHd);
        // The cache note is only added when at least one frame exceeds LargeHdFrame.
        if (large > 0)
            b.AppendLine(Invariant($"{large} frames have more than 2 MiB of HD art each: the game's lazy HD cache holds 384 MiB (96 MiB without high memory); with many large frames on screen some are drawn in Classic."));
        b.AppendLine(Invariant($"Sounds: {r.SoundCount} ({Size(r.SoundBytes)}); tiles, sidebar, icons, cursors and menus: {Size(r.OtherBytes)}"));
        b.AppendLine();
        // Sorted by combined Classic and HD bytes, largest first.
        foreach (var l in r.Assets.OrderByDescending(a => a.ClassicBytes + a.HdBytes))
            b.AppendLine(Invariant($"{l.Name}: {l.Frames} frames ({l.HdFrames} with HD) · Classic {Size(l.ClassicBytes)} · HD {Size(l.HdBytes)} · {l.Tokens:N0} tokens") + (l.LargeHd > 0 ? Invariant($" · {l.LargeHd} large HD frames (largest {Size(l.LargestHd)})") : ""));
        return b.ToString();
    }

    public sealed record AssetLine(string Name, int Template, int Frames, int HdFrames,
        long ClassicBytes, long HdBytes, int Tokens, int LargeHd, long LargestHd);

    public sealed record Report(IReadOnlyList<AssetLine> Assets, long PackBytes, int Tokens,
        int HdFrames, long HdBytes, long ResidentCharge, int SoundCount, long SoundBytes, long OtherBytes);
}
