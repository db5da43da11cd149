/*
 * Maps raw numeric IDs to display names for units, critters, buildings, items, spells and tribes.
 * Each Get…Label method falls back to a numbered placeholder when the ID is not in its table.
 * Unit, critter and building IDs share one sequence (1–13, 14–25, 26–39), while item and spell IDs
 * are separate numberings.
 */
using System.Collections.Generic;

namespace JurassicWar.Editor;

// Human-readable labels for raw GTF1 byte IDs.
internal static class GameNames
{
    /// <summary>
    /// These properties return the same dictionaries as the public fields, typed as read-only
    /// views.
    /// </summary>
    public static IReadOnlyDictionary<int, string> UnitTypes => Unit;
    public static IReadOnlyDictionary<int, string> CritterTypes => Critter;
    public static IReadOnlyDictionary<int, string> BuildingTypes => Building;

    public static readonly Dictionary<int, string> Unit = new()
    {
        {1,"Commoner"},{2,"Muscle-man"},{3,"Warrior"},{4,"Constructor"},
        {5,"Elf"},{6,"Wizard"},{7,"Warlock"},{8,"Ranger"},
        {9,"Velociraptor"},{10,"Carnotaurus"},{11,"Rhamphorhynchus"},{12,"Triceratops"},{13,"Dilophosaurus"},
    };
    public static readonly Dictionary<int, string> Critter = new()
    {
        {14,"Tyrannosaurus"},{15,"Brachiosaurus"},{16,"Centrosaurus"},{17,"Stauricosaurus"},
        {18,"Daemon"},{19,"Mammoth"},{20,"Musso"},{21,"Tiger"},{22,"Leopard"},{23,"Cur"},
        {24,"Noxious Weed"},{25,"Poisonous Mushroom"},
    };
    public static readonly Dictionary<int, string> Building = new()
    {
        {26,"Sanctuary"},{27,"Barracks"},{28,"Armory A"},{29,"Armory B"},{30,"Food-storage"},
        {31,"Elf training"},{32,"Wizard training"},{33,"Warlock training"},{34,"Ranger training"},
        {35,"Velociraptor training"},{36,"Carnotaurus training"},{37,"Rhamphorhynchus training"},{38,"Triceratops training"},
        {39,"Dilophosaurus training"},
    };
    /// <summary>
    /// Entries are grouped by kind rather than sorted by ID. Every item ID from 1 to 30 appears,
    /// matching the keys of GameItems' table.
    /// </summary>
    public static readonly Dictionary<int, string> Item = new()
    {
        {1,"Sword"},{2,"Spear"},{3,"Stone-Ax"},{4,"Boomerang"},{5,"Poison-Arrow"},{6,"Fire-Arrow"},{7,"Arrow"},
        {15,"Celestial Sword"},{16,"Moonlight Sword"},{18,"Ax of Darkness"},{22,"Hammer of Darkness"},{23,"Volcano Spear"},
        {8,"Wood-Shield"},{9,"Iron-Shield"},{10,"Water-Shield"},{21,"Moon Shield"},{24,"Sun Shield"},
        {11,"Water pail"},{12,"Apple"},{13,"Herb"},{14,"Ginseng"},{30,"Food"},{17,"Mystical Liquor"},
        {19,"Rock crystal"},{20,"Dragon's Eye"},{25,"Leather Shoes"},{26,"Bone Necklace"},{27,"Bone-Bracelet"},
        {28,"Gloves"},{29,"Skull Stick"}
    };
    /// <summary>
    /// Spell IDs are not contiguous: IDs below 8 and IDs 13, 18 and 23 have no entry.
    /// </summary>
    public static readonly Dictionary<int, string> Spell = new()
    {
        {8,"Healing"},{9,"Group Healing"},{10,"Barrier"},{11,"Invulnerability"},{12,"Resuscitation"},
        {14,"Flaming Ball"},{15,"Roaring Sound"},{16,"Lightning"},{17,"Ice Magic"},{19,"Poison Gas"},
        {20,"Fire Dance"},{21,"Earthquake"},{22,"Self-destruction"},{24,"Small Mapping Magic"},{25,"Grand Mapping Magic"},
        {26,"Space Shift"}
    };

    /// <summary>
    /// An ID missing from the table gives a two-digit, zero-padded label, so 0 becomes "Unit 00".
    /// The same pattern applies to the critter and item labels.
    /// </summary>
    public static string GetUnitLabel(int id) => Unit.TryGetValue(id, out var n) ? n ?? "" : $"Unit {id:00}";
    public static string GetCritterLabel(int id) => Critter.TryGetValue(id, out var n) ? n ?? "" : $"Critter {id:00}";
    /// <summary>
    /// Unlike the other labels, this fallback is two-digit hexadecimal, so an unknown ID 40 reads
    /// "Building 28".
    /// </summary>
    public static string GetBuildingLabelHex(int id) => Building.TryGetValue(id, out var n) ? n ?? "" : $"Building {id:X2}"; // buildings ids: 26..39, many panels use hex
    public static string GetItemLabel(int id) => Item.TryGetValue(id, out var n) ? n ?? "" : $"Item {id:00}";
    /// <summary>
    /// Numbers 0–7 name the tribes and 8 stands for critters; any other number gives "Tribe n",
    /// such as "Tribe 9".
    /// </summary>
    public static string GetTribeLabel(int id) => id switch
    {
        0 => "Tyrano", 1 => "Kanoose", 2 => "Romack", 3 => "Masai",
        4 => "Moospell", 5 => "Koomba", 6 => "Radumba", 7 => "Koaka", 8 => "Critter",
        _ => $"Tribe {id}",
    };
}
