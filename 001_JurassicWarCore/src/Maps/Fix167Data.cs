/*
 * Holds data switches and two picture helpers: one lists the folders to search for a map's
 * pictures, and the other words the note shown when some pictures cannot be found. Each switch is
 * read once at class initialization and stays on unless its environment variable is exactly "0".
 */
namespace JurassicWar.Core.Maps;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Data and circulation behaviour.</summary>
public static class Fix167Data
{
    /// <summary>
    /// A variable name only; this class does not read its value.
    /// </summary>
    public const string SettingsBomSwitch = "JW_EDITOR_SETTINGS_BOM";

    private static bool Read(string name) =>
        Environment.GetEnvironmentVariable(name) != "0";

    public static readonly bool CampaignRecovery45 = Read("JW_EDITOR_CAMPAIGN_RECOVERY45");
    public static readonly bool RecoveryOfferedOnly = Read("JW_EDITOR_RECOVERY_OFFERED_ONLY");
    public static readonly bool BranchRenumber = Read("JW_EDITOR_BRANCH_RENUMBER");
    public static readonly bool CampaignPictures = Read("JW_EDITOR_CAMPAIGN_PICTURES");
    public static readonly bool LeanRead = Read("JW_EDITOR_LEAN_READ");
    public static readonly bool RecoveryCapExact = Read("JW_EDITOR_RECOVERY_CAP_EXACT");
    public static readonly bool AsciiPlaceholders = Read("JW_EDITOR_ASCII_PLACEHOLDERS");
    public static readonly bool PasteForeign = Read("JW_EDITOR_PASTE_FOREIGN");
    public static readonly bool LibraryStore = Read("JW_EDITOR_LIBRARY_STORE");
    public static readonly bool SoundSlotImport = Read("JW_EDITOR_SOUND_SLOT_IMPORT");

    public static readonly bool DiagnosticsMask = Read("JW_EDITOR_DIAG_MASK");
    public static readonly bool DefaultMembers = Read("JW_EDITOR_DEFAULT_MEMBERS");
    public static readonly bool LiteralBraces = Read("JW_EDITOR_LITERAL_BRACES");
    public static readonly bool CampaignEventLimit = Read("JW_EDITOR_CAMPAIGN_EVENT_LIMIT");
    public static readonly bool HistoryOrder = Read("JW_EDITOR_HISTORY_ORDER");
    public static readonly bool Guards = Read("JW_EDITOR_DATA_GUARDS");

    /// <summary>The folders a picture is looked up in: the map folder itself and,
    /// when that folder is named <c>Maps</c>, its parent as well.</summary>
    public static IEnumerable<string> PictureFolders(string mapFolder)
    {
        // The method is an iterator, so nothing here runs until the caller enumerates it; a null
        // or empty folder yields no folders at all.
        if (string.IsNullOrEmpty(mapFolder)) yield break;
        // The folder is yielded exactly as given, before any normalising, so it is still returned
        // when the full-path step below fails.
        yield return mapFolder;
        string full;
        // Trimming the trailing separator matters: for a path ending in "Maps" plus a separator,
        // GetFileName would return an empty name and the parent would never be added.
        try { full = Path.GetFullPath(mapFolder).TrimEnd(Path.DirectorySeparatorChar); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { yield break; }
        // Equality, not EndsWith: "MyMaps" and a drive root both fail this.
        if (Path.GetFileName(full).Equals("Maps", StringComparison.OrdinalIgnoreCase))
            yield return Path.GetDirectoryName(full)!;
    }

    /// <summary>The note attached when some pictures could not be resolved.</summary>
    public static string MissingPicturesNote(int count) =>
        $"Pictures missing: {count}. The game shows those messages and briefings without a picture. " +
        "Choose them again in World Studio, then save.";
}
