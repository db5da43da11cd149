using System.IO;
using System.Text.Json;
using System.Collections.Generic;

using JurassicWar.Core.Formats;

namespace JurassicWar.Editor;

/// <summary>
/// Remembers on this machine which master source an autosaved install replaced, so the editor
/// can restore that identity after it restarts. Paths compare case-insensitively; entries whose
/// install file is gone are dropped when recording. The saved file is never modified.
/// </summary>
internal static class InstallOrigins
{
    /// <summary>Where the install→source record is stored.</summary>
    internal static string StorePath => Path.Combine(CrashSafety.SettingsFolder, "install-origins.json");

    /// <summary>Whether two paths name the same file by full path, case-insensitively; false for blank or invalid paths.</summary>
    internal static bool SameFile(string? left, string? right)
    {
        // Blank paths never match, even each other.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        try
        {
            return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    static Dictionary<string, string> Read()
    {
        // Keys that differ only in case collapse into one entry, and the last one read wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(StorePath)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(StorePath)) is { } entries)
                foreach (var (installed, source) in entries)
                    if (!string.IsNullOrWhiteSpace(installed) && !string.IsNullOrWhiteSpace(source)) result[installed] = source;
        }
        // A missing or damaged record is only lost provenance, never user data to delete here.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        return result;
    }

    /// <summary>The recorded master source for this install, or <c>null</c> when there is no record.</summary>
    internal static string? Source(string installed)
    {
        // Stored keys are full paths, so the lookup normalises its argument the same way.
        lock (Gate) return Read().GetValueOrDefault(Path.GetFullPath(installed));
    }

    /// <summary>Records the install→source pair (keeping one entry per install) and retires entries whose install is gone.</summary>
    internal static void Record(string installed, string source)
    {
        lock (Gate)
        {
            try
            {
                var entries = Read();
                // The stale keys are snapshotted before removal, because a dictionary cannot be
                // changed while it is being enumerated.
                foreach (var gone in entries.Keys.Where(key => !File.Exists(key)).ToArray())
                    entries.Remove(gone);
                // Both paths are stored in full form, so relative and absolute spellings of one
                // file share a single entry.
                entries[Path.GetFullPath(installed)] = Path.GetFullPath(source);
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                AtomicFile.WriteAllBytes(StorePath, JsonSerializer.SerializeToUtf8Bytes(entries, new JsonSerializerOptions { WriteIndented = true }));
            }
            // Best-effort: a failed record never fails the save.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }

    /// <summary>
    /// The lock serialises the read-modify-write within this process only. It does not coordinate
    /// with other editor instances.
    /// </summary>
    static readonly object Gate = new();
}
