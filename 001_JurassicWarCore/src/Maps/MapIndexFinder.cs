using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>The first of a map's nine archive entries (SI first, in PwarMap order).</summary>
public sealed record MapGroup(int StartIndex);

/// <summary>Finds the maps of a map archive (_PWAR08/10/13.TRC), nine entries per map.</summary>
public static class MapIndexFinder
{
    public static List<MapGroup> FindMaps(TrcArchive archive) =>
        [.. Enumerable.Range(0, archive.Entries.Count / 9).Select(i => new MapGroup(i * 9))];
}

public static class TrcSerializer
{
    /// <summary>A map from its nine archive entries, in stored order.</summary>
    public static PwarMap ParsePwar(IReadOnlyList<byte[]> sections) =>
        sections.Count == 9
            ? new(sections[0], sections[1], sections[2], sections[3], sections[4], sections[5], sections[6], sections[7], sections[8])
            : throw new InvalidDataException($"A map has nine sections, not {sections.Count}.");
}
