/*
 * Keeps the editor's chosen language as a small JSON object in a file. Read returns the saved
 * language or null, and TryWrite reports failures through a message instead of throwing.
 */
using System.IO;
using System.Text.Json;
using JurassicWar.Core.Formats;

namespace JurassicWar.Editor.Localization;

internal static class EditorLanguagePreference
{
    internal sealed record Preference(string? Language);

    /// <summary>
    /// A missing, unreadable or malformed file means no saved choice, so the editor falls back to
    /// its automatic language.
    /// </summary>
    internal static string? Read(string path)
    {
        try
        {
            // A JSON null document and a null Language property both give null, the same as having
            // no file.
            return File.Exists(path) ? JsonSerializer.Deserialize<Preference>(File.ReadAllBytes(path))?.Language : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false with the exception message for the listed I/O, security and argument failures;
    /// any other exception still reaches the caller.
    /// </summary>
    internal static bool TryWrite(string path, string? language, out string? error)
    {
        try
        {
            AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new Preference(language)));
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            error = ex.Message;
            return false;
        }
    }
}
