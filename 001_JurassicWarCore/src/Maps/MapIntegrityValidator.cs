using System.Text;

namespace JurassicWar.Core.Maps;

/// <summary>Checks a map's entity list and item chain for what the game cannot load.</summary>
public static class MapIntegrityValidator
{
    private const int SlotBytes = 96, Slots = 600, ItemBytes = 16;

    public enum Severity { Warning, Error }

    public sealed record Issue(Severity Severity, string Area, string Message)
    {
        /// <summary>
        /// The editor's form for issues it finds itself (message first, the file they come from and who
        /// found them); no caller shows what a null severity means, so it is the milder one, a warning.
        /// </summary>
        public Issue(string message, Severity? severity, string? file, string area, IssueSource source) : this(severity ?? Severity.Warning, area, message)
        {
            File = file;
            Source = source;
        }

        public string? File { get; init; }
        public IssueSource Source { get; init; }
    }

    public sealed record Result(IReadOnlyList<Issue> Issues, int ActiveEntities, int FreeEntities, int ActiveItems, int FreeItems, int OwnershipErrorCount)
    {
        public int ErrorCount => Issues.Count(i => i.Severity == Severity.Error);
        public int WarningCount => Issues.Count(i => i.Severity == Severity.Warning);

        public string Format(string title)
        {
            StringBuilder text = new(title);
            text.AppendLine().Append($"{ErrorCount} error(s), {WarningCount} warning(s). Entities {ActiveEntities} placed / {FreeEntities} free; items {ActiveItems} placed / {FreeItems} free.");
            foreach (Issue issue in Issues) text.AppendLine().Append($"{issue.Severity}: {issue.Area}: {issue.Message}");
            return text.ToString();
        }
    }

    /// <summary>
    /// Why an entity's owner (byte 1) and tribe (byte 2) do not fit its class (byte 0), or null:
    /// creatures (14-25) belong to wildlife (8), everything else to a tribe 0-7.
    /// </summary>
    public static string? OwnershipProblem(byte id, byte owner, byte tribe) =>
        tribe > 8 ? "The tribe must be 1 to 8 or wildlife."
        : id is >= 14 and <= 25 ? owner != 8 ? "Creatures belong to wildlife." : null
        : owner >= 8 ? "Only creatures belong to wildlife; choose a tribe." : null;

    public static Result Validate(PwarMap map)
    {
        List<Issue> issues = [];
        int ownership = 0;
        HashSet<int> live = CustomMapFile.LiveEntitySlots(map.GI, map.OB);
        Dictionary<MapPoint, int> ground = [];
        HashSet<(int, int)> overlaps = [];
        foreach (int slot in live.Order())
        {
            int o = slot * SlotBytes;
            string area = $"OB slot {slot}";
            byte id = map.OB[o];
            if (id is < 1 or > 39)
            {
                issues.Add(new(Severity.Error, area, $"Entity class {id} does not exist."));
                continue;
            }
            int x = BitConverter.ToUInt16(map.OB, o + 43) / 32, y = BitConverter.ToUInt16(map.OB, o + 45) / 32;
            if (x >= map.Width || y >= map.Height)
                issues.Add(new(Severity.Error, area, $"Entity stands at tile {x},{y}, outside the {map.Width}×{map.Height} map."));
            if (OwnershipProblem(id, map.OB[o + 1], map.OB[o + 2]) is { } problem)
            {
                issues.Add(new(Severity.Error, area, problem));
                ownership++;
            }
            // Ground entities may not share a cell.
            if (!MapFix166.OnGround(map, o)) continue;
            foreach (MapPoint cell in MapStartLocations.Footprint(id, MapStartLocations.Position(map, o)))
                if (!ground.TryAdd(cell, slot) && overlaps.Add((ground[cell], slot)))
                    issues.Add(new(Severity.Warning, "OB", $"Ground entities in slots {ground[cell]} and {slot} overlap at tile {cell.X},{cell.Y}."));
        }
        // The item chain as MapGround166.ItemOffsets walks it from the head at GI 206: an unknown
        // item (byte 0, 1-30) or one off the map (bytes 1-2) is a warning, as the map draws it.
        HashSet<int> chain = [];
        int from = 0;
        foreach (int at in MapGround166.ItemOffsets(map))
        {
            chain.Add(at);
            string area = $"OI slot {at / ItemBytes}";
            if (map.OI[at] is < 1 or > 30)
                issues.Add(new(Severity.Warning, area, $"Item class {map.OI[at]} does not exist."));
            if (map.OI[at + 1] >= map.Width || map.OI[at + 2] >= map.Height)
                issues.Add(new(Severity.Warning, area, $"Item lies at tile {map.OI[at + 1]},{map.OI[at + 2]}, outside the {map.Width}×{map.Height} map."));
            from = at;
        }
        // The walk ends early at a link that returns to the chain or leaves OI; either loses the
        // items after it.
        int next = map.GI.Length < 214 ? 0 : from == 0 ? BitConverter.ToInt32(map.GI, 206) : BitConverter.ToInt32(map.OI, from + 12);
        string link = from == 0 ? "GI" : $"OI slot {from / ItemBytes}";
        if (next != 0 && chain.Contains(next))
            issues.Add(new(Severity.Error, link, $"The item chain loops back to OI slot {next / ItemBytes}."));
        else if (next != 0 && (next < ItemBytes || next % ItemBytes != 0 || next > map.OI.Length - ItemBytes))
            issues.Add(new(Severity.Error, link, $"The item chain links to {next}, outside OI."));
        int items = chain.Count;
        int itemSlots = Math.Max(0, map.OI.Length / ItemBytes - 1);
        // Slot 0 is never used, so 599 entity slots can be filled.
        return new([.. issues.OrderByDescending(i => i.Severity).ThenBy(i => i.Area, StringComparer.Ordinal)],
            live.Count, Math.Max(0, Slots - 1 - live.Count), items, Math.Max(0, itemSlots - items), ownership);
    }
}

/// <summary>Who found an integrity issue: this validator (the map) or the editor's own checks.</summary>
public enum IssueSource { Map, Editor }
