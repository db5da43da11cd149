namespace JurassicWar.Core.Maps;

/// <summary>Which tribes can play a map: a tribe plays when it has a living unit of its own.</summary>
public static class MapPlayability
{
    private const int SlotBytes = 96;

    /// <summary>Tribes 0-7 that own (byte 1) a living (byte 10) tribe unit (classes 1-13).</summary>
    public static IReadOnlySet<int> LivingTribes(PwarMap map) =>
        CustomMapFile.LiveEntitySlots(map.GI, map.OB).Select(s => s * SlotBytes)
            .Where(o => map.OB[o] is >= 1 and <= 13 && map.OB[o + 10] != 0 && map.OB[o + 1] < 8)
            .Select(o => (int)map.OB[o + 1]).ToHashSet();

    public static string Describe(PwarMap map)
    {
        IReadOnlySet<int> tribes = LivingTribes(map);
        return tribes.Count switch
        {
            0 => "No tribe has a living unit, so nobody can play this map. Place a unit for the player's tribe.",
            1 => $"Only tribe {tribes.First() + 1} has living units: the map plays as a survival mission.",
            _ => $"Playable tribes: {string.Join(", ", tribes.Order().Select(t => t + 1))}."
        };
    }
}
