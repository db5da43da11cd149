/*
 * Loads combat tables from a JSON resource embedded in the assembly and can byte-check each listed
 * value against a copy of PWAR.EXE whose SHA-256 must match. The parameterless constructor builds
 * Data and Units. The path constructor runs it first, then hashes the file and compares bytes,
 * counting each match in VerifiedValues. Calculate reads the matrix tables through Matrix. Duel
 * calls Calculate once per Step, alternating sides, then applies structure loss and supply
 * restores to the target Fighter's mutable HP and MP.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace JurassicWar.Editor.Combat;

/// <summary>Verifies retail combat values against PWAR.EXE and exposes the original side tables as a lookup-only studio.</summary>
public sealed class CombatCatalog
{
    public const string ExeSha256 = "863F21F72D22BB63351A21DF2B158A7C71C4502C3A2BDF18335129DEBDD26342";
    public JsonElement Data { get; }
    public IReadOnlyList<Unit> Units { get; }
    public int VerifiedValues { get; private set; }
    // A table the file lacks (the shipped file has no "tribes") reads as no rows.
    public IEnumerable<JsonElement> Rows(string table) => Data.TryGetProperty(table, out var rows) ? rows.EnumerateArray() : [];
    public static int Number(JsonElement row, string key) => row.GetProperty(key).GetInt32();
    /// <summary>
    /// Reads values stored as hexadecimal strings: "1A" parses to 26, which is then used as a byte
    /// offset into the executable.
    /// </summary>
    private static int Hex(JsonElement row, string key) => Convert.ToInt32(row.GetProperty(key).GetString()!, 16);

    public CombatCatalog(string exePath) : this()
    {
        var exe = File.ReadAllBytes(exePath);
        // The hash is compared as uppercase hex, the form Convert.ToHexString returns, so the
        // constant must stay uppercase.
        if (Convert.ToHexString(SHA256.HashData(exe)) != ExeSha256)
            throw new InvalidDataException("Combat studio requires the verified original PWAR.EXE supplied with this game's asset library.");
        // Base fields: mismatched tables abort.
        foreach (var e in Rows("entities"))
        {
            var ds = Hex(e, "definition_file");
            // Six consecutive bytes from the row's definition offset hold these stats in this
            // order, so a row with definition_file "10" checks bytes 0x10 to 0x15.
            foreach (var (field, off) in new[] {("hp", 0), ("mp_initial", 1), ("mp_max", 2),
                                                      ("op", 3), ("dp", 4), ("vp", 5)})
                Check(ds + off, Number(e, field));
        }
        foreach (var i in Rows("items"))
        {
            var ds = Hex(i, "definition_file");
            foreach (var (field, off) in new[] {("record_hp", 0), ("record_mp_max", 1),
                ("record_mp_restore", 2), ("record_op", 3), ("record_dp", 4), ("record_vp", 5)})
                Check(ds + off, Number(i, field));
        }
        // Each matrix value sits at a fixed base plus the row's hex offset plus the target or
        // shield id. Shield columns of the weapon table start 40 bytes further in.
        foreach (var row in Rows("weapon_target_matrix"))
            Check(237056 + Hex(row, "record_ds") + Number(row, "target_id"), Number(row, "bonus_damage"));
        foreach (var row in Rows("weapon_shield_matrix"))
            Check(237056 + Hex(row, "record_ds") + 40 + Number(row, "shield_id"), Number(row, "damage_reduction"));
        foreach (var row in Rows("innate_target_matrix"))
            Check(237056 + Hex(row, "attack_ds") + Number(row, "target_id"), Number(row, "bonus_damage"));
        foreach (var row in Rows("innate_shield_matrix"))
            Check(237056 + Hex(row, "shield_ds") + Number(row, "shield_id"), Number(row, "damage_reduction"));
        // The first differing byte aborts construction with InvalidDataException. An address
        // beyond the file's length throws IndexOutOfRangeException instead.
        void Check(int address, int expected)
        {
            if (exe[address] != expected) throw new InvalidDataException($"Combat data differs at PWAR.EXE + 0x{address:X}.");
            VerifiedValues++;
        }
    }

    /// <summary>The embedded tables and their units, before PWAR.EXE is checked.</summary>
    internal CombatCatalog()
    {
        using var stream = typeof(CombatCatalog).Assembly.GetManifestResourceStream("JurassicWar.Editor.Combat.Data.retail-tables.json")!;
        using var document = JsonDocument.Parse(stream);
        // Clone detaches the root from the document, which is disposed when this constructor
        // returns, so Data stays usable afterwards.
        Data = document.RootElement.Clone();
        // Id 0 is byte-checked but is never offered as a unit.
        var rows = Rows("entities").Where(e => Number(e, "id") != 0).Select(e => new Unit(Number(e, "id"), e.GetProperty("name").GetString()!, e.GetProperty("class").GetString()!,
            Number(e, "hp"), Number(e, "mp_max"), Number(e, "op"), Number(e, "dp"), Number(e, "vp"))).ToArray();
        // An id the tables hold no row for (the shipped tables hold none) takes its name from
        // GameNames and its stats from BaseStats, so every reader of Units lists ids 1 to 39.
        Units = [.. rows.Concat(BaseStats.ById.Where(b => rows.All(u => u.Id != b.Key)).Select(b => new Unit(b.Key, EventWorkflowModel.AssetName(b.Key),
            b.Key <= 13 ? "Unit" : b.Key <= 25 ? "Critter" : "Building", b.Value.HP, b.Value.MP, b.Value.OP, b.Value.DP, b.Value.VP))).OrderBy(u => u.Id)];
    }

    /// <summary>
    /// Single throws if the id is absent from Units or appears twice. The first variant row
    /// matching both id and level replaces all five stats and sets Level. With no match, the base
    /// unit comes back at Level 1, whatever level was asked for.
    /// </summary>
    public Unit AtLevel(int id, int level)
    {
        var u = Units.Single(u => u.Id == id);
        foreach (var r in Rows("level_variants"))
            if (Number(r, "entity_id") == id && Number(r, "level") == level)
                return u with { HP = Number(r, "hp"), MP = Number(r, "mp"), OP = Number(r, "op"), DP = Number(r, "dp"), VP = Number(r, "vp"), Level = level };
        return u;
    }

    /// <summary>
    /// Hidden or glitched variants are left out, and an id with no visible rows yields [1]. Every
    /// variant row must carry hidden_or_glitched, since GetProperty throws on a missing key.
    /// </summary>
    public int[] Levels(int id) => Rows("level_variants").Where(r => Number(r, "entity_id") == id && !r.GetProperty("hidden_or_glitched").GetBoolean()).Select(r => Number(r, "level")).DefaultIfEmpty(1).ToArray();
    /// <summary>
    /// SingleOrDefault throws if two rows share the same pair.
    /// </summary>
    private int Matrix(string table, string first, int a, string second, int b, string value) =>
        // A pair the tables hold no row for (the shipped tables hold none) reads 0.
        Rows(table).Where(r => Number(r, first) == a && Number(r, second) == b).Select(r => Number(r, value)).SingleOrDefault();

    /// <summary>Exact damage sequence, including selected equipment and explicitly modeled utility paths.</summary>
    public Hit Calculate(Fighter attacker, Fighter target)
    {
        var aid = attacker.Stats.Id;
        // Ids 24 and 25 deal a flat 1, and ids 26 and above deal nothing, before any stat is read.
        if (aid is 24 or 25) return new Hit(1, 0, 0, 0, 1, "Plant contact (target within footprint)");
        if (aid >= 26) return new Hit(0, 0, 0, 0, 0, "No outgoing attack");
        // Integer division throughout. OP 64 against DP 40 gives 1 + 64/32 + 24/16 = 1 + 2 + 1 =
        // 4.
        int generic = 1 + attacker.Stats.OP / 32 + Math.Max(attacker.Stats.OP - target.Stats.DP, 0) / 16;
        // Id 13 without wave contact stops at the generic part, skipping bonus, block and falloff.
        if (aid == 13 && !attacker.WaveContact) return new Hit(generic, 0, 0, 0, generic, "Dilophosaurus terminal direct hit");
        // Ids 5 to 8 and 13 look up matrices by their own id. Every other attacker looks up by its
        // equipped weapon number.
        var innate = aid is >= 5 and <= 8 or 13;
        int bonus = Matrix(innate ? "innate_target_matrix" : "weapon_target_matrix", innate ? "attacker_id" : "weapon_id",
            innate ? aid : attacker.Weapon, "target_id", target.Stats.Id, "bonus_damage");
        // A target with shield 0 skips the lookup and blocks nothing.
        int block = target.Shield == 0 ? 0 : Matrix(innate ? "innate_shield_matrix" : "weapon_shield_matrix",
            innate ? "attacker_id" : "weapon_id", innate ? aid : attacker.Weapon, "shield_id", target.Shield, "damage_reduction");
        int falloff = aid == 13 ? attacker.WaveFalloff : 0;
        // The total is floored at 1: generic 4 + bonus 2 − block 5 − falloff 3 gives −2, reported
        // as 1.
        return new Hit(generic, bonus, block, falloff, Math.Max(1, generic + bonus - block - falloff),
            innate ? (aid == 13 ? "Dilophosaurus bystander contact" : "Innate projectile") : "Physical attack");
    }

    public record Unit(int Id, string Name, string Kind, int HP, int MP, int OP, int DP, int VP, int Level = 1)
    {
        public override string ToString() => Name;
    }
    public record Hit(int Base, int Bonus, int Block, int Falloff, int Damage, string Path);

    /// <summary>A fighter's running state for a shared-script exchange.</summary>
    public sealed class Fighter
    {
        public Unit Stats { get; }
        public int HP { get; set; }
        public int MP { get; set; }
        public int Weapon { get; }
        public int Shield { get; }
        public int Consumable { get; }
        public int Supplies { get; set; }
        public bool WaveContact { get; }
        public int WaveFalloff { get; }

        public Fighter(Unit stats, int hp, int mp, int weapon, int shield, int consumable = 0, int supplies = 0, bool waveContact = false, int waveFalloff = 0)
        {
            // Stats must fit in a byte. Starting hp must lie between 1 and the unit's maximum HP,
            // and mp between 0 and its maximum.
            if (stats.HP is < 1 or > 0xFF || stats.MP is < 0 or > 0xFF || stats.OP is < 0 or > 0xFF ||
                stats.DP is < 0 or > 0xFF || stats.VP is < 0 or > 0xFF || hp is < 1 || hp > stats.HP || mp < 0 || mp > stats.MP)
                throw new ArgumentException("Stats must be within 0–255; starting HP must be 1–maximum HP and MP cannot exceed its maximum.");
            if (!new[] { 0, 1, 2, 3, 4, 5, 6, 7, 15, 16, 18, 22, 23 }.Contains(weapon) || !new[] { 0, 8, 9, 10, 21, 24 }.Contains(shield))
                throw new ArgumentException("Unsupported equipment.");
            // Ids above 8 may carry no weapon, shield or consumable.
            if (stats.Id > 8 && (weapon != 0 || shield != 0 || consumable != 0)) throw new ArgumentException("Only humanoids have inventory slots.");
            if (weapon is 5 or 6 or 7 && shield != 0) throw new ArgumentException("Arrow weapons require both hands; remove the shield.");
            // A consumable of 0 means none, and otherwise it must be 11 to 14. Supplies and wave
            // falloff both range from 0 to 3.
            if (consumable != 0 && consumable is < 11 or > 14 || supplies is < 0 or > 3 || waveFalloff is < 0 or > 3) throw new ArgumentException("Invalid supply or wave selection.");
            Stats = stats; HP = hp; MP = mp; Weapon = weapon; Shield = shield; Consumable = consumable; Supplies = supplies; WaveContact = waveContact; WaveFalloff = waveFalloff;
        }
    }

    /// <summary>One shared-script exchange. Structures lose up to two further HP when first falling below half HP.</summary>
    public sealed class Duel(CombatCatalog catalog, Fighter a, Fighter b)
    {
        private readonly CombatCatalog _catalog = catalog;
        public Fighter A { get; } = a; public Fighter B { get; } = b; public int Turn { get; private set; }
        /// <summary>
        /// The exchange ends on a knockout, after 4,096 turns, or when both sides are ids 26 or
        /// above, to which Calculate gives no attack.
        /// </summary>
        public bool Finished => A.HP <= 0 || B.HP <= 0 || Turn >= 0x1000 || (A.Stats.Id >= 26 && B.Stats.Id >= 26);
        public string Outcome => A.HP <= 0 ? "Side B wins" : B.HP <= 0 ? "Side A wins" : Turn >= 0x1000 ? "Stopped at 4,096 exchanges" : A.Stats.Id >= 26 && B.Stats.Id >= 26 ? "Neither side has a simulated attack" : "In progress";
        public string Step()
        {
            if (Finished) return Outcome;
            // Even turns have A attacking B, and odd turns have B attacking A.
            var attacker = Turn % 2 == 0 ? A : B; var target = Turn % 2 == 0 ? B : A; var side = Turn % 2 == 0 ? "A" : "B";
            // Turn is raised before logging, so the first exchange prints as 001.
            Turn++;
            var hit = _catalog.Calculate(attacker, target);
            // A zero-damage hit only logs its path and spends the turn.
            if (hit.Damage == 0) return $"{Turn:000} · {side}: {hit.Path}";
            int before = target.HP; target.HP = Math.Max(0, target.HP - hit.Damage);
            int structureTransition = 0;
            // Half uses integer division. With maximum 100, a target going from 60 to 49 crosses
            // 50 and loses min(2, 49) = 2 more, ending at 47. A target already below half never
            // loses these points again.
            if (target.Stats.Id >= 26 && before >= target.Stats.HP / 2 && target.HP < target.Stats.HP / 2 && target.HP > 0)
            { structureTransition = Math.Min(2, target.HP); target.HP -= structureTransition; }
            string supply = "";
            // This runs after the structure loss, so that loss can take a target under half and
            // trigger a restore in the same turn.
            if (target.HP > 0 && target.HP < target.Stats.HP / 2 && target.Supplies > 0 && target.Consumable != 0)
            {
                // An item the tables hold no row for (the shipped tables hold none) restores 0, as a
                // matrix pair without a row reads 0.
                int Restores(string key) => _catalog.Rows("items").Where(i => Number(i, "id") == target.Consumable).Select(i => Number(i, key)).SingleOrDefault();
                // Restores are capped at the unit's maxima, and the log reports the HP actually
                // gained, which can be less than the item's value.
                int oldHp = target.HP; target.HP = Math.Min(target.Stats.HP, target.HP + Restores("record_hp"));
                target.MP = Math.Min(target.Stats.MP, target.MP + Restores("record_mp_restore")); target.Supplies--;
                supply = $" · supply restores {target.HP - oldHp} HP";
            }
            // The line shows each part of the hit, then any structure loss and supply restore,
            // then the target's remaining HP.
            return $"{Turn:000} · {side} {hit.Path}: {hit.Base} base + {hit.Bonus} bonus − {hit.Block} block − {hit.Falloff} falloff = {hit.Damage} damage" +
                   (structureTransition > 0 ? $" · structure transition −{structureTransition}" : "") + supply + $" · target {target.HP} HP";
        }
    }
}
