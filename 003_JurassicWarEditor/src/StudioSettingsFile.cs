using System.IO;
using System.Text.Json;

namespace JurassicWar.Core.Formats;

/// <summary>
/// A settings file is one JSON object of named values. Writes re-read the file inside a lock, so
/// two studio windows changing different values keep both.
/// </summary>
internal static class StudioSettingsFile
{
    /// <summary>A missing file is empty; unreadable JSON throws for the caller to handle.</summary>
    internal static Dictionary<string, JsonElement> Read(string path)
    {
        if (!File.Exists(path)) return new(StringComparer.Ordinal);
        using var json = JsonDocument.Parse(File.ReadAllBytes(path));
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (json.RootElement.ValueKind == JsonValueKind.Object)
            foreach (var property in json.RootElement.EnumerateObject())
                values[property.Name] = property.Value.Clone();
        return values;
    }

    /// <summary>Null for a missing file, a missing value, a value that is not a string, or a file that cannot be read.</summary>
    internal static string? GetString(string path, string key)
    {
        try
        {
            return Read(path).TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal static void Set(string path, string key, string? value) => Set(path, key, JsonSerializer.SerializeToElement(value));

    internal static void Set(string path, string key, JsonElement value) => WithLock(path, () =>
    {
        Dictionary<string, JsonElement> values;
        // An unreadable file is replaced rather than blocking every later setting.
        try { values = Read(path); }
        catch (JsonException) { values = new(StringComparer.Ordinal); }
        values[key] = value;
        AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(values, new JsonSerializerOptions { WriteIndented = true }));
    }, 3000);

    /// <summary>
    /// Runs <paramref name="action"/> while holding the file's lock (a .lock file beside it, opened
    /// without sharing), waiting up to <paramref name="timeoutMilliseconds"/> for another holder.
    /// </summary>
    internal static void WithLock(string path, Action action, int timeoutMilliseconds)
    {
        string lockPath = Path.GetFullPath(path) + ".lock";
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            FileStream held;
            try
            {
                held = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (waited.ElapsedMilliseconds < timeoutMilliseconds)
            {
                Thread.Sleep(25);
                continue;
            }
            using (held) action();
            return;
        }
    }
}
