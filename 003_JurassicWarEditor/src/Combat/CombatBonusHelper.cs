/*
 * Turns combat bonus tables into short "strong against" and "weak against" text lines for the
 * editor. It resolves a unit class's attack mode through CombatMath and asks for the bonus against
 * every known class id. The id lists are built once from the GameNames unit, critter and building
 * tables, and the attacker list is the subset CombatMath reports as attack-capable. Before any
 * bonus is computed, the tables are loaded lazily from a PWAR.EXE found by probing several
 * folders. s_itemVsClassLoaded records whether the item-versus-class table arrived, and it gates
 * both weapon bonuses and the wording of the empty-list messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JurassicWar.Editor.Combat
{
    internal static class CombatBonusHelper
    {
        private static readonly byte[] s_classIds = BuildClassIds();
        /// <summary>
        /// Static initializers run in declaration order, so this line must stay below s_classIds,
        /// which BuildAttackerClassIds filters.
        /// </summary>
        private static readonly byte[] s_attackerClassIds = BuildAttackerClassIds();
        private static readonly IReadOnlyList<WeaponChoice> s_weaponChoices = BuildWeaponChoices();
        /// <summary>
        /// Set only after a successful item-versus-class load and never cleared, so once it is true
        /// EnsureTablesLoaded returns at once; while false, every call searches for the executable
        /// again.
        /// </summary>
        private static bool s_itemVsClassLoaded;

        public static IReadOnlyList<WeaponChoice> GetWeaponChoices()
        {
            return s_weaponChoices;
        }

        public static IReadOnlyList<string> BuildStrongAgainst(byte attackerClassId, string exePathHint)
        {
            return BuildStrongAgainst(attackerClassId, 0, exePathHint);
        }

        /// <summary>
        /// Only positive bonuses become lines, in ascending target class order, for example a bonus
        /// of 3 against a class labelled Raptor gives "vs Raptor +3". Classes that cannot equip
        /// weapons have the weapon forced to 0, so a Standard-mode one of them lists nothing.
        /// </summary>
        public static IReadOnlyList<string> BuildStrongAgainst(byte attackerClassId, byte weaponItemId, string exePathHint)
        {
            if (!CombatMath.IsAttackCapable(attackerClassId))
                return Array.Empty<string>();

            if (!CombatMath.CanEquipWeapon(attackerClassId))
                weaponItemId = 0;

            EnsureTablesLoaded(exePathHint);

            AttackType mode = CombatMath.ResolveAttackModeByClass(attackerClassId, out _);
            var lines = new List<string>();
            foreach (byte targetClass in s_classIds)
            {
                int bonus = GetBonusForAttacker(mode, targetClass, weaponItemId);
                if (bonus <= 0)
                    continue;

                lines.Add($"vs {GetClassLabel(targetClass)} +{bonus}");
            }

            return lines;
        }

        /// <summary>
        /// Standard-mode attackers are skipped because with no weapon (item 0) GetBonusForAttacker
        /// gives them 0, so only the class-based attack modes can appear here.
        /// </summary>
        public static IReadOnlyList<string> BuildWeakAgainst(byte targetClassId, string exePathHint)
        {
            EnsureTablesLoaded(exePathHint);

            var lines = new List<string>();
            foreach (byte attackerClass in s_attackerClassIds)
            {
                AttackType attackMode = CombatMath.ResolveAttackModeByClass(attackerClass, out _);
                if (attackMode == AttackType.Standard)
                    continue;

                int bonus = GetBonusForAttacker(attackMode, targetClassId, 0);
                if (bonus <= 0)
                    continue;

                lines.Add($"{GetClassLabel(attackerClass)} +{bonus}");
            }

            return lines;
        }

        /// <summary>
        /// Chooses the text to show when BuildStrongAgainst returned nothing, testing the cases in
        /// order. It does not load tables itself, so the "requires PWAR.EXE" case reflects whatever
        /// an earlier EnsureTablesLoaded call achieved.
        /// </summary>
        public static string GetDefaultEmptyMessage(byte attackerClassId, byte weaponItemId)
        {
            if (!CombatMath.IsAttackCapable(attackerClassId))
                return "None";

            AttackType mode = CombatMath.ResolveAttackModeByClass(attackerClassId, out _);
            if (mode == AttackType.Standard && !CombatMath.CanEquipWeapon(attackerClassId))
                return "No weapon bonuses for this unit.";
            if (mode == AttackType.Standard && weaponItemId == 0)
                return "Weapon-dependent (select a weapon).";
            if (mode == AttackType.Standard && !s_itemVsClassLoaded)
                return "Weapon-dependent (requires PWAR.EXE).";

            return "None";
        }

        public static string GetWeakEmptyMessage()
        {
            if (!s_itemVsClassLoaded)
                return "Requires PWAR.EXE for weapon bonuses.";

            return "None";
        }

        /// <summary>
        /// Standard mode depends on the chosen weapon and on the loaded item table, and yields 0 if
        /// either is missing; every other named mode looks up a per-target-class bonus in
        /// CombatMath, and unlisted modes give 0.
        /// </summary>
        private static int GetBonusForAttacker(AttackType attackType, byte targetClassId, byte weaponItemId)
        {
            return attackType switch
            {
                AttackType.Standard => weaponItemId == 0
                    ? 0
                    : s_itemVsClassLoaded
                        ? CombatMath.GetItemVsClassBonusForItemId(weaponItemId, targetClassId)
                        : 0,
                AttackType.Mode18 => CombatMath.GetMode18TargetClassBonus(targetClassId),
                AttackType.Mode20 => CombatMath.GetMode20TargetClassBonus(targetClassId),
                AttackType.Mode28 => CombatMath.GetMode28TargetClassBonus(targetClassId),
                AttackType.Mode30 => CombatMath.GetMode30TargetClassBonus(targetClassId),
                AttackType.Wave => CombatMath.GetDamageBonusVsTargetClass(targetClassId),
                _ => 0
            };
        }

        /// <summary>
        /// If no executable is found, nothing changes and the next call repeats the search.
        /// </summary>
        private static void EnsureTablesLoaded(string exePathHint)
        {
            if (s_itemVsClassLoaded)
                return;

            string? exePath = ResolvePwarExePath(exePathHint);
            if (string.IsNullOrWhiteSpace(exePath))
                return;

            if (CombatMath.TryLoadItemVsClassFromExe(exePath, out _))
                s_itemVsClassLoaded = true;

            // Damage tables are attempted whether or not the item table loaded, and their result
            // is ignored.
            CombatMath.TryLoadDamageTablesFromExe(exePath, out _);
        }

        /// <summary>
        /// Candidates are tried in order: the hint's folder, the application base folder, the
        /// current directory, then a bare relative name. The first file that exists wins. Each
        /// empty catch makes a failing path lookup skip only that candidate.
        /// </summary>
        private static string? ResolvePwarExePath(string zipPathHint)
        {
            var candidates = new List<string>();

            if (!string.IsNullOrEmpty(zipPathHint))
            {
                string? dir = Path.GetDirectoryName(zipPathHint);
                if (!string.IsNullOrEmpty(dir))
                    candidates.Add(Path.Combine(dir, "PWAR.EXE"));
            }

            try
            {
                string? baseDir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                    candidates.Add(Path.Combine(baseDir, "PWAR.EXE"));
            }
            catch
            {
            }

            try
            {
                candidates.Add(Path.Combine(Environment.CurrentDirectory, "PWAR.EXE"));
            }
            catch
            {
            }

            candidates.Add("PWAR.EXE");

            foreach (string candidate in candidates)
            {
                try
                {
                    if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                        return candidate;
                }
                catch
                {
                }
            }

            return null;
        }

        private static byte[] BuildClassIds()
        {
            // SortedSet merges ids that appear in more than one table and gives ascending order.
            var set = new SortedSet<byte>();
            foreach (int id in GameNames.Unit.Keys)
                set.Add((byte)id);
            foreach (int id in GameNames.Critter.Keys)
                set.Add((byte)id);
            foreach (int id in GameNames.Building.Keys)
                set.Add((byte)id);
            return set.ToArray();
        }

        private static byte[] BuildAttackerClassIds()
        {
            return s_classIds.Where(CombatMath.IsAttackCapable).ToArray();
        }

        private static IReadOnlyList<WeaponChoice> BuildWeaponChoices()
        {
            // Item 0 stands for no weapon and is labelled "(None)" below instead of being looked
            // up.
            byte[] itemIds = { 0, 1, 2, 3, 4, 5, 6, 7, 15, 16, 18, 22, 23 };
            var result = new List<WeaponChoice>(itemIds.Length);
            foreach (byte itemId in itemIds)
            {
                string label = itemId == 0 ? "(None)" : GameNames.GetItemLabel(itemId);
                result.Add(new WeaponChoice(itemId, label));
            }

            return result;
        }

        /// <summary>
        /// Lookup order is unit, critter, then building; an unknown id such as 42 falls back to
        /// "Class 0x2A".
        /// </summary>
        private static string GetClassLabel(byte classId)
        {
            if (GameNames.Unit.TryGetValue(classId, out string? unitLabel))
                return unitLabel;
            if (GameNames.Critter.TryGetValue(classId, out string? critterLabel))
                return critterLabel;
            if (GameNames.Building.TryGetValue(classId, out string? buildingLabel))
                return buildingLabel;
            return $"Class 0x{classId:X2}";
        }

    }
}
