namespace JurassicWar.Core.Maps;

/// <summary>
/// The game's spell table: each effect bit of a unit's ability mask, the caster class that
/// learns it and its original unlock MP and cost. STAND-IN: the bits and names are the editor's
/// (GameNames.Spell); which caster learns each effect, and the MP values, are not in any file
/// here, so they are placeholders (the Healing defaults of WorldRules.Spell) until the game's
/// table is supplied.
/// </summary>
public static class GameAbilities
{
    public readonly record struct Entry(int Bit, string Name, int UnitId, int UnlockMp, int Cost);

    // Casters are units 5-8 (Elf, Wizard, Warlock, Ranger); WorldRules gives the Ranger bit 12 as well.
    public static readonly IReadOnlyList<Entry> All =
    [
        new(8, "Healing", 5, 30, 15), new(9, "Group Healing", 5, 30, 15), new(10, "Barrier", 5, 30, 15),
        new(11, "Invulnerability", 5, 30, 15), new(12, "Resuscitation", 5, 30, 15),
        new(14, "Flaming Ball", 6, 30, 15), new(15, "Roaring Sound", 6, 30, 15), new(16, "Lightning", 6, 30, 15),
        new(17, "Ice Magic", 6, 30, 15), new(19, "Poison Gas", 7, 30, 15), new(20, "Fire Dance", 7, 30, 15),
        new(21, "Earthquake", 7, 30, 15), new(22, "Self-destruction", 7, 30, 15),
        new(24, "Small Mapping Magic", 8, 30, 15), new(25, "Grand Mapping Magic", 8, 30, 15), new(26, "Space Shift", 8, 30, 15),
    ];

    public static IEnumerable<Entry> ForUnit(int unit) => All.Where(e => e.UnitId == unit);

    /// <summary>The ability mask of a unit with <paramref name="mp"/> maximum MP: bits 0-5 always, plus each spell it has unlocked.</summary>
    public static uint ComputeMask(int unit, int mp) =>
        ForUnit(unit).Where(e => mp >= e.UnlockMp).Aggregate(0b11_1111u, (mask, e) => mask | 1u << e.Bit);
}
