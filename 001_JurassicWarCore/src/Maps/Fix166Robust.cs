/*
 * Holds editor on/off switches read from environment variables once, when the class is first
 * initialized, so changing a variable later does not affect the running process. A switch is off
 * only when its variable is exactly "0"; unset, empty or any other text, "false" included, leaves
 * it on.
 */
using System;

namespace JurassicWar.Core.Maps;

/// <summary>Switches for the second pass.</summary>
public static class Fix166Robust
{
    /// <summary>
    /// These four constants are variable names only; nothing in this class reads their values.
    /// </summary>
    public const string ReplaceFallbackSwitch = "JW_EDITOR_REPLACE_FALLBACK";
    public const string LocalizationLayoutSwitch = "JW_EDITOR_LOC_LAYOUT";
    public const string MessageIconSwitch = "JW_EDITOR_MSGBOX_ICON";
    public const string PortableSwitch = "JW_EDITOR_PORTABLE";
    /// <summary>A switch is on unless its variable is set to 0.</summary>
    private static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";

    public static readonly bool PackHashCache = Read("JW_EDITOR_PACK_HASH_CACHE");

    public static readonly bool PackKeep = Read("JW_EDITOR_PACK_KEEP");

    public static readonly bool RecoveryHousekeeping = Read("JW_EDITOR_RECOVERY_HOUSEKEEPING");

    public static readonly bool SettingsStore = Read("JW_EDITOR_SETTINGS_STORE");

    public static readonly bool Utf8Json = Read("JW_EDITOR_UTF8_JSON");

    public static readonly bool UiFreezes = Read("JW_EDITOR_UI_FREEZES");

    public static readonly bool SafeSounds = Read("JW_EDITOR_SAFE_SOUNDS");

    public static readonly bool FileHistory = Read("JW_EDITOR_FILE_HISTORY");

    public static readonly bool UndoShare = Read("JW_EDITOR_UNDO_SHARE");

    public static readonly bool DiagnosticLogs = Read("JW_EDITOR_DIAG_LOGS");

    public static readonly bool Accessibility = Read("JW_EDITOR_ACCESSIBILITY");
}
