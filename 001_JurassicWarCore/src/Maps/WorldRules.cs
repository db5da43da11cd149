/*
 * Describes and checks custom spells and tribe profiles that override a PWAR map's original
 * per-slot values, and derives the values used from them. Validate enforces the ranges the rest
 * relies on, such as one spell per ability bit and one tribe per slot 0–7. StartingFood,
 * EffectiveSpells and ComputeAbilityMask look up a slot's tribe and fall back to map or
 * GameAbilities data when it has no override. ValidateAssets checks rosters against attached
 * packs, and Library saves and loads validated rules as size-limited .jwrules JSON.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

public static class WorldRules
{
    public sealed class Spell
    {
        /// <summary>
        /// Defaults describe Healing on bit 8, whose OriginalPower is 15.
        /// </summary>
        public int Bit { get; set; } = 8;
        public string Name { get; set; } = "Healing";
        public string Description { get; set; } = "";
        public int UnlockMp { get; set; } = 30;
        public int Cost { get; set; } = 15;
        public int Power { get; set; } = 15;
        public override string ToString() => Name;
    }

    /// <summary>
    /// Template is a unit or building template number and Asset an independent asset identity;
    /// ValidateAssets requires a matching pair in the attached packs.
    /// </summary>
    public sealed record UnitVariant(int Template, Guid Asset);

    public sealed class Tribe
    {
        /// <summary>
        /// Slot is 0–7 and is shown one-based by ToString, so slot 0 displays as "1 · Name".
        /// </summary>
        public int Slot { get; set; }
        public string Name { get; set; } = "Custom tribe";
        public string Description { get; set; } = "";
        // If StartingFood is null, the unchanged map's original per-slot food is used.
        public List<UnitVariant> Units { get; set; } = [];
        /// <summary>
        /// Null optional fields are omitted when serialised; for StartingFood and SpellMasks a null
        /// makes the lookups fall back to original data.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public uint? StartingFood { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public uint[]? SpellMasks { get; set; }

        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public uint? ColorRgb { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int[]? TrainingUnits { get; set; } // template numbers 5..13
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int[]? CoreBuildings { get; set; } // template numbers 26..30
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int[]? BarracksUnits { get; set; } // template numbers 1..3
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public int[]? ArmoryItems { get; set; } // template numbers 1..14

        public override string ToString() => $"{Slot + 1} · {Name}";
    }

    /// <summary>
    /// A nonzero result marks the six spells with an original power field; Validate requires Power
    /// 0 for every other bit.
    /// </summary>
    public static int OriginalPower(int bit) => bit switch
    {
        8 => 15, 14 => 20, 15 => 30, // Healing, Explosion, Earthquake
        19 => 15, 20 => 30, 21 => 50, // Storm, Thunderbolt, Hurricane
        _ => 0
    };

    public static Spell Original(GameAbilities.Entry e) => new()
    {
        Bit = e.Bit, Name = e.Name, UnlockMp = e.UnlockMp, Cost = e.Cost,
        Power = OriginalPower(e.Bit)
    };

    /// <summary>
    /// Deep copy by JSON round trip: the result shares no lists or arrays with the input, and only
    /// serialisable public properties carry over.
    /// </summary>
    public static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    public static uint StartingFood(PwarMap map, int slot, IEnumerable<Tribe>? tribes = null)
    {
        if (slot is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(slot));
        uint? custom = tribes?.FirstOrDefault(t => t.Slot == slot)?.StartingFood;
        // Without an override the value is a little-endian uint32 from the map's GI block at 378 +
        // slot*4, so slot 3 reads bytes 390–393.
        return custom ?? BinaryPrimitives.ReadUInt32LittleEndian(map.GI.AsSpan(378 + slot * 4));
    }

    public static void Validate(IReadOnlyList<Spell>? spells, IReadOnlyList<Tribe>? tribes)
    {
        // The null test precedes Select, so later lambdas never dereference a null spell;
        // duplicates show up as a distinct count below the list count.
        if (spells != null && (spells.Count > 16 || spells.Any(s => s is null) ||
            spells.Select(s => s.Bit).Distinct().Count() != spells.Count))
            throw new InvalidDataException("Choose at most one variant per original spell slot (16 total).");
        if (tribes != null && (tribes.Count > 8 || tribes.Any(t => t is null) ||
            tribes.Select(t => t.Slot).Distinct().Count() != tribes.Count))
            throw new InvalidDataException("Choose at most one tribe profile per player slot (8 total).");
        foreach (var s in spells ?? [])
            if (!GameAbilities.All.Any(e => e.Bit == s.Bit) || string.IsNullOrWhiteSpace(s.Name) ||
                s.Name.Length > 80 || s.Description == null || s.Description.Length > 2000 ||
                s.UnlockMp is < 0 or > 255 || s.Cost is < 0 or > 255 || s.Power is < 0 or > 255 ||
                OriginalPower(s.Bit) == 0 && s.Power != 0)
                throw new InvalidDataException("Spell needs a name, supported effect, and MP values from 0 to 255. Only the six effects with an original power field allow changing power.");
        foreach (var t in tribes ?? [])
        {
            // StartingFood is capped at 65535 although it is a uint. Excluding templates 14–25
            // leaves 27 allowed numbers in 1–39, matching the cap of 27 unique variants.
            if (t.StartingFood is > 65535 || t.Slot is < 0 or > 7 || string.IsNullOrWhiteSpace(t.Name) ||
                t.Name.Length > 80 || t.Description == null || t.Description.Length > 2000 || t.Units == null ||
                t.Units.Count > 27 || t.Units.Any(u => u is null || u.Asset == Guid.Empty ||
                    u.Template is < 1 or > 39) || t.Units.Any(u => u.Template is >= 14 and <= 25) ||
                t.Units.Select(u => u.Template).Distinct().Count() != t.Units.Count)
                throw new InvalidDataException("Tribe needs a name, original player slot, and unique unit/building variants.");
            if (t.ColorRgb is > 0xFFFFFF || t.TrainingUnits != null &&
                (t.TrainingUnits.Length > 9 || t.TrainingUnits.Any(u => u is < 5 or > 13) ||
                    t.TrainingUnits.Distinct().Count() != t.TrainingUnits.Length))
                throw new InvalidDataException("Choose an RGB colour and unique training units from Elf through Dilophosaurus.");
            if (!ValidChoices(t.CoreBuildings, 26, 30) || !ValidChoices(t.BarracksUnits, 1, 3) ||
                !ValidChoices(t.ArmoryItems, 1, 14))
                throw new InvalidDataException("Choose unique core buildings (26–30), barracks units (1–3), and armory items (1–14). Empty lists disable every recipe in that group.");
            // SpellMasks passes only as four masks for caster units 5–8, where mask i may hold
            // only bits of spells available to unit i+5; any other length or a stray bit reaches
            // the throw.
            if (t.SpellMasks is { Length: 4 } masks && !masks.Where((_, i) => (masks[i] & ~AvailableSpells(i + 5).Aggregate(0u, (v, e) => v | 1u << e.Bit)) != 0).Any())
                continue;
            if (t.SpellMasks != null)
                throw new InvalidDataException("Tribe spell availability must match the supported caster effects.");
        }
    }

    /// <summary>
    /// Null and empty arrays both pass. The length cap equals the range size, so 26–30 allows at
    /// most 5 entries.
    /// </summary>
    private static bool ValidChoices(int[]? values, int first, int last)
        => values == null || (values.Length <= last - first + 1 && values.All(v => v >= first && v <= last) &&
            values.Distinct().Count() == values.Length);

    /// <summary>
    /// True when any production list is set, even an empty one.
    /// </summary>
    public static bool ProductionExtended(Tribe t) =>
        t.CoreBuildings != null || t.BarracksUnits != null || t.ArmoryItems != null;

    public static IEnumerable<GameAbilities.Entry> AvailableSpells(int unit)
        => GameAbilities.All.Where(e => e.UnitId == unit || unit == 8 && e.Bit == 12);

    public static uint OriginalSpellMask(int unit, int originalTribe)
        => originalTribe is < 0 or > 8 ? 0 : GameAbilities.ForUnit(unit).Aggregate(0u, (mask, e) => mask | 1u << e.Bit);

    public static IEnumerable<Spell> EffectiveSpells(int unit, int originalTribe, IEnumerable<Spell>? spells, IEnumerable<Tribe>? tribes)
    {
        uint[]? masks = tribes?.FirstOrDefault(t => t.Slot == originalTribe)?.SpellMasks;
        // A four-entry custom mask overrides the original only for units 5–8, indexed unit − 5;
        // other units or tribes without masks use OriginalSpellMask.
        uint assigned = unit is >= 5 and <= 8 && masks is { Length: 4 } ? masks[unit - 5] : OriginalSpellMask(unit, originalTribe);
        // Each enabled spell becomes the custom Spell with the same bit when one exists, otherwise
        // one built from its GameAbilities entry.
        return AvailableSpells(unit).Where(e => (assigned & 1 << e.Bit) != 0).Select(e => spells?.FirstOrDefault(s => s.Bit == e.Bit) ?? Original(e));
    }

    public static uint ComputeAbilityMask(int unit, int originalTribe, int maximumMp, IEnumerable<Spell>? spells, IEnumerable<Tribe>? tribes)
        => EffectiveSpells(unit, originalTribe, spells, tribes).Where(s => maximumMp >= s.UnlockMp).Aggregate(0b11_1111u, (mask, s) => mask | 1u << s.Bit);

    public static bool Extended(Tribe t) => t.ColorRgb != null || t.TrainingUnits != null ||
        t.SpellMasks is { Length: 4 } m && (m[3] & 1 << 12) != 0;
    /// <summary>
    /// Keeps the template numbers 5–13 whose bits are set in the slot's mask; a slot outside 0–7
    /// throws IndexOutOfRangeException, and the is var pattern always matches.
    /// </summary>
    public static int[] OriginalTrainingUnits(int slot) => new[] { 0x7213, 0x4033, 0x4113, 0x4017, 0x40D3, 0x401B, 0x4017, 0x4C13 }[slot] is var m ? Enumerable.Range(5, 9).Where(u => (m & 1 << u) != 0).ToArray() : [];

    public static uint Shade(uint rgb, int level)
    {
        // level must be 0–3; percent darkens each channel and (255 − c)·level/32 lightens it
        // slightly. For c = 200, level 0 gives 90 and level 3 gives 200 + 165/32 = 205.
        int percent = new[] { 45, 65, 85, 100 }[level];
        uint result = 0;
        // Shifts 0, 8 and 16 handle blue, green and red of a 0xRRGGBB value; bits above 24 are
        // dropped.
        for (int shift = 0; shift <= 16; shift += 8)
        {
            uint c = rgb >> shift & 0xFF;
            result |= (uint)(c * percent / 100 + (255 - c) * level / 32) << shift;
        }
        return result;
    }

    public static void ValidateAssets(CustomMapFile file)
    {
        Validate(file.Info.SpellRules, file.Info.TribeRules);
        // Pack checks run only when some tribe lists unit variants; a null TribeRules also returns
        // here because null is not true.
        if (file.Info.TribeRules?.Any(t => t.Units.Count > 0) != true) return;
        var all = AssetPackDependencies.Read(file.Info.AssetPacks).SelectMany(p => p.Item2.Assets);
        // Only independent assets can back a roster, and their Ids must be unique across packs so
        // each variant resolves to one asset.
        var independent = all.Where(a => a.Independent).ToArray();
        if (independent.Select(a => a.Id).Distinct().Count() != independent.Length)
            throw new InvalidDataException("Tribe assets require unique identities across the attached packs.");
        foreach (var u in file.Info.TribeRules.SelectMany(t => t.Units))
            if (!independent.Any(a => a.Id == u.Asset && a.Template == u.Template))
                throw new InvalidDataException("Attach the exact independent unit/building pack used by this tribe roster.");
    }

    /// <summary>Shareable rules and rosters, independently of one PWAR map.</summary>
    public sealed class Library
    {
        /// <summary>
        /// Load accepts only this exact Format with Version 1.
        /// </summary>
        public string Format { get; set; } = "jurassic-war-world-rules";
        public int Version { get; set; } = 1;
        public List<Spell> Spells { get; set; } = [];
        public List<Tribe> Tribes { get; set; } = [];

        public void Save(string path)
        {
            if (!path.EndsWith(".jwrules", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Save rule libraries as .jwrules files.");
            if (Spells == null || Tribes == null)
                throw new InvalidDataException("Missing rules library lists.");
            Validate(Spells, Tribes);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(this, new JsonSerializerOptions { WriteIndented = true });
            // 128 KiB is 131072 bytes, measured on the indented UTF-8 output.
            if (data.Length > 128 * 1024)
                throw new InvalidDataException("Rule library exceeds 128 KiB. Shorten the descriptions or export fewer profiles.");
            // Goes through AtomicFile, so a failed save leaves the previous library in place, and
            // an overwritten one is kept as path.bak.
            AtomicFile.WriteAllBytes(path, data);
        }

        public static Library Load(string path)
        {
            // Checking the size first means an oversized file is never read into memory.
            if (new FileInfo(path).Length > 128 * 1024)
                throw new InvalidDataException("Rule library exceeds 128 KiB.");
            Library value;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                using var document = JsonDocument.Parse(bytes);
                CustomCampaignFile.RejectDuplicateProperties(document.RootElement);
                value = JsonSerializer.Deserialize<Library>(document.RootElement) ?? throw new InvalidDataException("Missing rule library.");
            }
            catch (Exception exception) when (CustomCampaignFile.IsMalformedJson(exception))
            {
                throw new InvalidDataException("Invalid rule library. Check its JSON syntax, text encoding and field types. " + exception.Message, exception);
            }
            // Explicit JSON nulls for the lists survive deserialisation, so they are rejected here
            // before Validate runs.
            if (value.Spells == null || value.Tribes == null)
                throw new InvalidDataException("Missing rules library lists.");
            if (value.Format != "jurassic-war-world-rules" || value.Version != 1)
                throw new InvalidDataException("Unsupported rule library.");
            Validate(value.Spells, value.Tribes);
            return value;
        }
    }

}
