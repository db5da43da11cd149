using System.IO;

namespace JurassicWar.Editor.Combat;

/// <summary>A weapon the combat panels offer; item 0 is "no weapon".</summary>
internal sealed record WeaponChoice(byte ItemId, string Label);

/// <summary>
/// Attack modes and damage bonuses by target class. The bonus tables are the PWAR.EXE tables that
/// <see cref="CombatCatalog"/> verifies byte for byte, so they load only from the verified
/// executable; until then every bonus reads 0.
/// </summary>
internal static class CombatMath
{
    // The four casters fire their own projectile kinds, in class order; Dilophosaurus spits a wave.
    private const byte Elf = 5, Wizard = 6, Warlock = 7, Ranger = 8, Dilophosaurus = 13;
    private static Dictionary<(int Item, int Target), int> s_itemVsClass = [];
    private static Dictionary<(int Attacker, int Target), int> s_innate = [];

    /// <summary>Units and creatures attack, plants by contact; buildings (26 and up) never do.</summary>
    public static bool IsAttackCapable(byte classId) => classId is >= 1 and <= 25;

    /// <summary>Only the humanoids (1–8) have inventory slots, as CombatCatalog.Fighter enforces.</summary>
    public static bool CanEquipWeapon(byte classId) => classId is >= 1 and <= 8;

    /// <summary><paramref name="modeCode"/> is the number in the mode's name, 0 for the others.</summary>
    public static AttackType ResolveAttackModeByClass(byte classId, out int modeCode)
    {
        (AttackType mode, modeCode) = classId switch
        {
            Elf => (AttackType.Mode18, 18),
            Wizard => (AttackType.Mode20, 20),
            Warlock => (AttackType.Mode28, 28),
            Ranger => (AttackType.Mode30, 30),
            Dilophosaurus => (AttackType.Wave, 0),
            _ => (AttackType.Standard, 0)
        };
        return mode;
    }

    public static int GetItemVsClassBonusForItemId(byte itemId, byte targetClassId) =>
        s_itemVsClass.GetValueOrDefault((itemId, targetClassId));

    public static int GetMode18TargetClassBonus(byte targetClassId) => Innate(Elf, targetClassId);
    public static int GetMode20TargetClassBonus(byte targetClassId) => Innate(Wizard, targetClassId);
    public static int GetMode28TargetClassBonus(byte targetClassId) => Innate(Warlock, targetClassId);
    public static int GetMode30TargetClassBonus(byte targetClassId) => Innate(Ranger, targetClassId);
    public static int GetDamageBonusVsTargetClass(byte targetClassId) => Innate(Dilophosaurus, targetClassId);

    private static int Innate(byte attacker, byte target) => s_innate.GetValueOrDefault((attacker, target));

    /// <summary>The weapon-vs-class table; false with the reason when the executable is not the verified one.</summary>
    public static bool TryLoadItemVsClassFromExe(string exePath, out string? error)
    {
        if (!TryCatalog(exePath, out var catalog, out error)) return false;
        s_itemVsClass = catalog!.Rows("weapon_target_matrix").ToDictionary(
            r => (CombatCatalog.Number(r, "weapon_id"), CombatCatalog.Number(r, "target_id")),
            r => CombatCatalog.Number(r, "bonus_damage"));
        return true;
    }

    /// <summary>The casters' and the wave's bonus tables.</summary>
    public static bool TryLoadDamageTablesFromExe(string exePath, out string? error)
    {
        if (!TryCatalog(exePath, out var catalog, out error)) return false;
        s_innate = catalog!.Rows("innate_target_matrix").ToDictionary(
            r => (CombatCatalog.Number(r, "attacker_id"), CombatCatalog.Number(r, "target_id")),
            r => CombatCatalog.Number(r, "bonus_damage"));
        return true;
    }

    private static bool TryCatalog(string exePath, out CombatCatalog? catalog, out string? error)
    {
        try
        {
            catalog = new CombatCatalog(exePath);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            catalog = null;
            error = ex.Message;
            return false;
        }
    }
}
