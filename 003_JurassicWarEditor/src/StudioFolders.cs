using System.IO;

namespace JurassicWar.Core.Formats;

/// <summary>
/// Where the studio keeps its own files: settings, backups, diagnostics, crash logs and recovery
/// drafts, all under one settings folder.
/// </summary>
internal static class StudioFolders
{
    /// <summary>A portable.txt beside the studio keeps its files in the UserData folder there.</summary>
    internal static bool Portable => File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.txt"));

    // The environment override comes first, as the studio's older per-file paths already honour it.
    internal static string SettingsFolder =>
        Environment.GetEnvironmentVariable("JURASSIC_WAR_STUDIO_SETTINGS")
        ?? (Portable
            ? Path.Combine(AppContext.BaseDirectory, "UserData")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JurassicWarEditor"));

    internal static string SettingsFile => Path.Combine(SettingsFolder, "settings.json");
    internal static string BackupsFolder => Path.Combine(SettingsFolder, "Backups");
    internal static string DiagnosticsFolder => Path.Combine(SettingsFolder, "Diagnostics");
    internal static string CrashFolder => Path.Combine(SettingsFolder, "CrashLogs");
    internal static string RecoveryFolder => Path.Combine(SettingsFolder, "Recovery");
}
