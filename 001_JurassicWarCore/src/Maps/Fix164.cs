/*
 * Holds process-wide switches for editor-side fixes, each read once from an environment variable
 * when the class is first initialized, so changing a variable later in the process has no effect.
 * It also holds the version that 1.12.164 features need and the notice text for them.
 */
using System;

namespace JurassicWar.Core.Maps;
public static class Fix164
{
    public const string Native164Notice = "Uses a 1.12.164 feature: players need Jurassic War 1.12.164 or newer.";
    /// <summary>
    /// An unset variable returns null, which is not "0", so a missing variable reads as true; only
    /// the exact string "0" gives false, while "false" or " 0" still give true.
    /// </summary>
    private static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";
    // Editor-side fixes: each one is on unless its JW_EDITOR_* env var is set to "0".
    public static readonly bool PackWav=Read("JW_EDITOR_PACK_WAV");
    public static readonly bool StartAllies=Read("JW_EDITOR_START_ALLIES");
    public static readonly bool RestoreBudget=Read("JW_EDITOR_RESTORE_BUDGET");
    public static readonly bool EntityRules=Read("JW_EDITOR_ENTITY_RULES");
    public static readonly bool OldEventIds=Read("JW_EDITOR_OLD_EVENT_IDS");
    public static readonly bool LiteralForms=Read("JW_EDITOR_LITERAL_FORMS");
    public static readonly bool Gates164=Read("JW_EDITOR_GATES164");
    public static readonly bool HdRegister=Read("JW_EDITOR_HD_REGISTER");
    public static readonly bool PackRules=Read("JW_EDITOR_PACK_RULES");
    public static readonly bool SaveImport=Read("JW_EDITOR_SAVE_IMPORT164");
    public static readonly bool SparseEvents=Read("JW_EDITOR_SPARSE_EVENTS");
    public static readonly bool LanguageCatalog=Read("JW_EDITOR_LANG_CATALOG");
    public static readonly bool PackCache=Read("JW_EDITOR_PACK_CACHE");
    public static readonly bool SaveOnce=Read("JW_EDITOR_SAVE_ONCE");
    public static readonly bool Formats164=Read("JW_EDITOR_FORMATS164");
    /// <summary>
    /// Version(1,12,164) sets Major 1, Minor 12 and Build 164, leaving Revision at -1.
    /// </summary>
    public static readonly Version Native164=new(1,12,164);
}
