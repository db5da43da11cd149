/*
 * Looks up item IDs in a fixed table of categories, effect texts and, for four relics, the unit ID
 * that must carry them. It builds a one-line loadout summary from a raw unit payload.
 * DescribeLoadout reads the carried item bytes, resolves each through Get, labels them through
 * GameNames, and adds a warning when an arrow weapon and a shield are equipped together. The only
 * state is the static table, and nothing here writes to the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JurassicWar.Editor;

/// <summary>Known item IDs. Relics depend on being carried by their matching unit.</summary>
internal static class GameItems
{
    /// <summary>
    /// Empty is given only to ID 0, and Unknown to any other ID missing from the table.
    /// </summary>
    internal enum Category { Empty, Weapon, Shield, Consumable, Relic, Food, Unknown }
    /// <summary>
    /// MatchingUnitId is set only on relics whose effect depends on the carrying unit; null means
    /// any unit gets the effect.
    /// </summary>
    internal readonly record struct Info(byte Id, Category Category, string Effect, byte? MatchingUnitId = null);

    /// <summary>
    /// Relics 17, 19, 20 and 29 are bound to unit IDs 5, 7, 8 and 6, while dormant relics 25–28
    /// have no bound unit.
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, Info> Data = new Dictionary<byte, Info>
    {
        [1] = new(1, Category.Weapon, "Ordinary melee weapon; damage uses the exact weapon/target and weapon/shield matrices."),
        [2] = new(2, Category.Weapon, "Ordinary melee weapon; damage uses the exact combat matrices."),
        [3] = new(3, Category.Weapon, "Ordinary melee weapon; damage uses the exact combat matrices."),
        [4] = new(4, Category.Weapon, "Ranged weapon; damage uses the exact combat matrices."),
        [5] = new(5, Category.Weapon, "Poison arrow. Arrow weapons cannot be combined with an equipped shield."),
        [6] = new(6, Category.Weapon, "Fire arrow. Arrow weapons cannot be combined with an equipped shield."),
        [7] = new(7, Category.Weapon, "Arrow. Arrow weapons cannot be combined with an equipped shield."),
        [8] = new(8, Category.Shield, "Wood shield; weapon-specific damage reduction."),
        [9] = new(9, Category.Shield, "Iron shield; weapon-specific damage reduction."),
        [10] = new(10, Category.Shield, "Water shield; weapon-specific damage reduction."),
        [11] = new(11, Category.Consumable, "Below-half-HP trigger: restores 10 HP and 5 MP, then is consumed."),
        [12] = new(12, Category.Consumable, "Below-half-HP trigger: restores 20 HP and 10 MP, then is consumed."),
        [13] = new(13, Category.Consumable, "Below-half-HP trigger: restores 30 HP and 15 MP, then is consumed."),
        [14] = new(14, Category.Consumable, "Below-half-HP trigger: restores 40 HP and 20 MP, then is consumed."),
        [15] = new(15, Category.Weapon, "Celestial Sword; legendary Tyrano weapon using the exact combat matrices."),
        [16] = new(16, Category.Weapon, "Moonlight Sword; legendary Koaka weapon using the exact combat matrices."),
        [17] = new(17, Category.Relic, "Elf relic: +1 current MP every fourth regeneration tick when carried in a relic slot.", 5),
        [18] = new(18, Category.Weapon, "Ax of Darkness; legendary weapon using the exact combat matrices."),
        [19] = new(19, Category.Relic, "Warlock relic: +1 current MP every fourth regeneration tick when carried in a relic slot.", 7),
        [20] = new(20, Category.Relic, "Ranger relic: +1 current MP every fourth regeneration tick when carried in a relic slot.", 8),
        [21] = new(21, Category.Shield, "Moon Shield; legendary Koomba shield with weapon-specific reduction."),
        [22] = new(22, Category.Weapon, "Hammer of Darkness; legendary Masai weapon using the exact combat matrices."),
        [23] = new(23, Category.Weapon, "Volcano Spear; legendary Radumba weapon using the exact combat matrices."),
        [24] = new(24, Category.Shield, "Sun Shield; legendary shield with weapon-specific reduction."),
        [25] = new(25, Category.Relic, "Dormant relic: Defence +5 · Vision +20 in a relic slot while the game's Advanced option \"Activate dormant relics (single player)\" is on; no effect otherwise."),
        [26] = new(26, Category.Relic, "Dormant relic: Defence +15 in a relic slot while the game's Advanced option \"Activate dormant relics (single player)\" is on; no effect otherwise."),
        [27] = new(27, Category.Relic, "Dormant relic: Defence +10 and 5 mana every 16 ticks in a relic slot while the game's Advanced option \"Activate dormant relics (single player)\" is on; no effect otherwise."),
        [28] = new(28, Category.Relic, "Dormant relic: Attack +5 · Defence +10 in a relic slot while the game's Advanced option \"Activate dormant relics (single player)\" is on; no effect otherwise."),
        [29] = new(29, Category.Relic, "Wizard relic: +1 current MP every fourth regeneration tick when carried in a relic slot.", 6),
        [30] = new(30, Category.Food, "Food stack; quantity is stored as a separate 16-bit value (0–65,535)."),
    };

    /// <summary>
    /// The byte cast truncates before the lookup, but the Empty test uses the original int, so
    /// Get(256) looks up key 0, misses, and returns Id 0 with Category Unknown.
    /// </summary>
    internal static Info Get(int id) => Data.TryGetValue((byte)id, out var info) ? info : new((byte)id, id == 0 ? Category.Empty : Category.Unknown, "Unknown or unsupported item ID.");
    internal static bool IsArrow(int id) => id is >= 5 and <= 7;

    /// <summary>Describes save-usable loadout effects without changing the campaign file's semantics.</summary>
    internal static string DescribeLoadout(byte unitId, byte[] payload)
    {
        // Payloads shorter than 0x23 (35) bytes cannot hold the inventory bytes at offsets 23–34,
        // so they get the same message as units outside 1–8.
        if (unitId is < 1 or > 8 || payload is null || payload.Length < 0x23) return "Inventory is only serialized for humanoid unit IDs 1–8.";
        // Empty slots hold 0 and are dropped, so a payload with all twelve slots at 0 ends with
        // "No carried items."
        var inventory = payload.AsSpan(23, 12).ToArray().Where(v => v != 0).ToArray();
        var items = new List<string>();
        // Distinct keeps first-seen order, so two slots holding ID 12 yield a single entry.
        foreach (var id in inventory.Distinct())
        {
            var info = Get(id);
            // The note appears only when a relic is bound to a different unit; for example, item
            // 17 (bound to unit 5) carried by unit 6 gets "[relic effect requires Elf]".
            var restriction = info.MatchingUnitId is null || info.MatchingUnitId == unitId ? "" : $" [relic effect requires {GameNames.GetUnitLabel(info.MatchingUnitId.Value)}]";
            items.Add($"{GameNames.GetItemLabel(id)}: {info.Effect}{restriction}");
        }
        // Bytes 17 and 18 hold the equipped weapon and shield slots. The weapon slot indexes the
        // first three inventory bytes, and a shield slot of 255 counts as no shield.
        var weaponSlot = payload[17];
        var shieldSlot = payload[18];
        // With weaponSlot 2 the weapon byte is payload[25]; if it is 7 and the shield slot is 0,
        // the warning is added. A weapon slot of 3 or more skips the check.
        if (weaponSlot < 3 && IsArrow(payload[23 + weaponSlot]) && shieldSlot != 255)
            items.Add("Warning: arrow weapons cannot use an equipped shield.");
        return items.Count == 0 ? "No carried items." : string.Join("  ", items);
    }
}
