/*
 * Gathers studio diagnostics: class-wide click handlers feed a bounded, lock-guarded queue of
 * timestamped action lines, and Context folds that queue together with language, game build, open
 * document and memory figures. WriteRing writes one text log per error and deletes all but the
 * newest logs with the same prefix, while Note hands handled errors to CrashSafety.WriteLog. Mask
 * and both MaskJson overloads replace the profile folder and user name with placeholders.
 * WriteBundle runs every entry through Mask as it zips the report, settings files, recent logs and
 * a listing of the Recovery folder. Several paths branch on the Fix166Robust and Fix167Data
 * switches.
 */
using System.IO;
using System.Runtime;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// Diagnostics the studio keeps beside the crash logs: a ring of recent menu and
/// button actions, a context snapshot (open document, language, game build, memory),
/// and ready-dated log notes written from *handled* recoverable errors and bundled,
/// masked, for support. Everything here is local text the creator can read, mail or
/// delete; nothing is sent anywhere.
/// </summary>
internal static class StudioLog
{
    /// <summary>
    /// Upper bound on the action queue; with 20, the 21st Action call dequeues the oldest line.
    /// </summary>
    private const int ActionCount = 20;
    /// <summary>
    /// Number of newest "&lt;prefix&gt;-*.log" files WriteRing keeps per folder; with 50, writing
    /// the 51st deletes the oldest by last-write time.
    /// </summary>
    private const int NoteRing = 50;

    /// <summary>
    /// Serializes every read and write of Actions, because Queue&lt;T&gt; itself is not
    /// thread-safe.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<string> Actions = new();
    /// <summary>
    /// Set on the first successful install so that repeated calls do not register duplicate class
    /// handlers, which would record each click twice.
    /// </summary>
    private static bool _recorder;

    /// <summary>The document the creator is working on, for the diagnostics context.</summary>
    internal static Func<string>? DocumentContext { get; set; }

    /// <summary>Hooks every menu item and named button click once.</summary>
    internal static void InstallActionRecorder()
    {
        // While diagnostic logs are off, _recorder stays false, so a later call made after they
        // are switched on can still install the handlers.
        if (_recorder || !Fix166Robust.DiagnosticLogs) return;
        _recorder = true;
        // Class handlers registered with handledEventsToo fire for every MenuItem, even when a
        // command handler has already marked the Click as handled.
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.MenuItem),
            System.Windows.Controls.MenuItem.ClickEvent,
            new System.Windows.RoutedEventHandler((s, _) =>
            {
                // Only string headers are recorded; a header that is a control or a bound object
                // leaves no entry.
                if (s is System.Windows.Controls.MenuItem { Header: string header }) Action("Menu: " + header);
            }), handledEventsToo: true);
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Button),
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
            new System.Windows.RoutedEventHandler((s, _) =>
            {
                // Text content is preferred; otherwise the automation name is used, so icon-only
                // buttons are recorded when they carry one and unnamed ones are skipped.
                if (s is System.Windows.Controls.Button { Content: string label }) Action("Button: " + label);
                else if (s is System.Windows.Controls.Button { } button
                         && System.Windows.Automation.AutomationProperties.GetName(button) is { Length: > 0 } named)
                    Action("Button: " + named);
            }), handledEventsToo: true);
    }

    internal static void Action(string text)
    {
        if (!Fix166Robust.DiagnosticLogs) return;
        // A 150-character header keeps its first 100 characters and gains a trailing "…".
        if (text.Length > 100) text = text[..100] + "…";
        lock (Gate)
        {
            // Newline characters become spaces, so each entry stays on one line in the Context
            // output.
            Actions.Enqueue(DateTime.Now.ToString("HH:mm:ss") + " " + text.Replace('\n', ' '));
            while (Actions.Count > ActionCount) Actions.Dequeue();
        }
    }

    internal static string[] RecentActions()
    {
        // Returns a snapshot copy, so callers can enumerate it without holding the lock.
        lock (Gate) return Actions.ToArray();
    }

    /// <summary>The studio's own state at a glance: language, game build, open document, memory.</summary>
    internal static string Context()
    {
        System.Text.StringBuilder text = new();
        text.AppendLine("Studio language: " + Localization.EditorLocalization.CurrentLanguage
            + " · Windows culture: " + System.Globalization.CultureInfo.InstalledUICulture.Name);
        string? game = Localization.EditorLocalization.GameDirectory;
        string build = "unknown";
        try
        {
            // The build is read from the version resource of the game executable; it stays
            // "unknown" when there is no game directory, the file is missing, or it has no
            // version.
            string exe = game == null ? "" : Path.Combine(game, "JurassicWarWin11.exe");
            if (exe.Length > 0 && File.Exists(exe))
                build = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "unknown";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        text.AppendLine("Game build: " + build + (StudioFolders.Portable ? " · portable studio" : ""));
        // DocumentContext is supplied by the caller; any exception it throws becomes "Open:
        // unknown", so Context itself does not fail on it.
        try { text.AppendLine("Open: " + (DocumentContext?.Invoke() ?? "nothing")); }
        catch (Exception) { text.AppendLine("Open: unknown"); }
        // Integer division truncates to whole MiB, so 157,286,400 bytes reads as 150 MiB;
        // GetTotalMemory(false) does not force a collection first.
        using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
            text.AppendLine($"Memory: {GC.GetTotalMemory(false) / (1024 * 1024)} MiB managed · {process.WorkingSet64 / (1024 * 1024)} MiB working set");
        string[] recent = RecentActions();
        text.AppendLine("Last actions" + (recent.Length == 0 ? ": none recorded" : ":"));
        foreach (string action in recent) text.AppendLine("  " + action);
        return text.ToString();
    }

    /// <summary>
    /// Writes a ready-dated note beside the crash logs for a *handled* error (a save or
    /// load the studio recovered from, a bundle step that failed). The path is returned
    /// so the studio can point the creator at it.
    /// </summary>
    internal static string Note(string source, Exception ex) => CrashSafety.WriteLog(source, ex);

    /// <summary>One ring-bounded, fully-specified text log.</summary>
    internal static string WriteRing(string folder, string prefix, string source, Exception? ex, bool context)
    {
        Directory.CreateDirectory(folder);
        // The millisecond stamp plus the process id keep names from colliding when two studio
        // processes log in the same millisecond.
        string destination = Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.log");
        System.Text.StringBuilder text = new();
        text.AppendLine("Jurassic War World Studio " + typeof(CrashSafety).Assembly.GetName().Version);
        text.AppendLine("Time: " + DateTime.Now.ToString("O"));
        text.AppendLine("Source: " + source);
        text.AppendLine("OS: " + Environment.OSVersion + " · .NET " + Environment.Version);
        if (context) text.Append(Context());
        text.AppendLine();
        text.AppendLine(ex?.ToString() ?? "(no exception object)");
        // Suffixes -1 through -99 are tried; if all of them are taken, the loop stops and
        // WriteAllText replaces the file with the last name tried.
        for (int n = 1; File.Exists(destination) && n < 100; n++)
            destination = Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}-{n}.log");
        File.WriteAllText(destination, text.ToString(), System.Text.Encoding.UTF8);
        // Trimming runs after the write, so the new log counts among the kept ones; files that
        // cannot be deleted are left in place.
        foreach (FileInfo old in new DirectoryInfo(folder)
                     .GetFiles(prefix + "-*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(NoteRing))
        {
            try { old.Delete(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return destination!;
    }

    /// <summary>The profile folder the mask uses, or null to infer it from the process.</summary>
    internal static string? ProfileForTests;

    /// <summary>The windows user name the mask uses, or null to take it from the process.</summary>
    internal static string? UserNameForTests;

    /// <summary>Replaces the profile folder and windows user name in diagnostics with readable placeholders.</summary>
    internal static string Mask(string text)
    {
        // The test overrides, when set, take precedence over the process values.
        string profile = ProfileForTests ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string user = UserNameForTests ?? Environment.UserName;
        if (!Fix167Data.DiagnosticsMask)
        {
            // The profile is replaced only when it is longer than 3 characters, so a bare drive
            // root such as C:\ is never masked across all paths.
            if (profile.Length > 3) text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            // The name is replaced only between path separators: "D:\Data\builder\map" becomes
            // "D:\Data\%USERNAME%\map", while "builders" in prose is left alone; names shorter
            // than 3 characters are skipped.
            if (user.Length >= 3) text = System.Text.RegularExpressions.Regex.Replace(text,
                "(?<=[\\\\/])" + System.Text.RegularExpressions.Regex.Escape(user) + "(?=[\\\\/])",
                "%USERNAME%", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return text;
        }
        // Three spellings are covered: the path as is, with JSON-escaped doubled backslashes, and
        // with forward slashes; Distinct drops repeats when the path has no backslash.
        if (profile.Length > 3)
            foreach (string form in new[] { profile, profile.Replace("\\", "\\\\"), profile.Replace('\\', '/') }.Distinct())
                text = text.Replace(form, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        // The last folder of the profile is masked as well, since it can differ from the user
        // name; with profile "C:\Users\builder2" and user "builder", both names are replaced.
        string profileUser = profile.Length > 3 ? Path.GetFileName(profile.TrimEnd('\\', '/')) : "";
        foreach (string name in new[] { user, profileUser }.Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            text = System.Text.RegularExpressions.Regex.Replace(text,
                "(?<=[\\\\/])" + System.Text.RegularExpressions.Regex.Escape(name) + "(?=[\\\\/])",
                "%USERNAME%", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return text;
    }

    /// <summary>Keeps JSON valid while making exactly the same local path substitutions.</summary>
    internal static string MaskJson(string text)
    {
        // With the switch off, JSON is masked as plain text.
        if (!Fix167Data.DiagnosticsMask) return Mask(text);
        try
        {
            // A leading byte-order mark is dropped before parsing; trailing commas are accepted
            // and comments are discarded.
            System.Text.Json.Nodes.JsonNode? value = System.Text.Json.Nodes.JsonNode.Parse(text.TrimStart('\uFEFF'),
                documentOptions: new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true,
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip });
            return MaskJson(value)?.ToJsonString(new() { WriteIndented = true, Encoder =
                System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "null";
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
        { return Mask(text); }
    }

    /// <summary>
    /// The one-file help bundle: the report, the open document's masked context, the
    /// newest notes of each kind (crashes + notes), Creator's Studio settings, and the
    /// Recovery listing (names, sizes, dates — never the private map bytes).
    /// Returns the number of entries written.
    /// </summary>
    internal static int WriteBundle(string destination, string report)
    {
        int count = 0;
        // The zip is built under a unique temp name beside the destination and moved into place
        // only after the archive is disposed, so the destination is either the previous file or a
        // complete bundle.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.Open(temp, System.IO.Compression.ZipArchiveMode.Create))
            {
                // Every entry passes through Mask and increments count, which is the value
                // WriteBundle returns.
                void Add(string name, string text)
                {
                    using StreamWriter entry = new(zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open(),
                        new System.Text.UTF8Encoding(false));
                    entry.Write(Mask(text));
                    count++;
                }
                Add("report.txt", report + "\n\n" + Context());
                foreach (string settings in new[] { "settings.json", "recent.json", "editor-language.json", "recovery-offer.json", "artwork-scaling.json" })
                {
                    string source = Path.Combine(StudioFolders.SettingsFolder, settings);
                    try
                    {
                        // Missing files and files over 1 MiB are skipped, and a read error skips
                        // only that one file.
                        if (File.Exists(source) && new FileInfo(source).Length <= 1024 * 1024)
                            Add("settings/" + settings, MaskJson(File.ReadAllText(source)));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                // At most the 10 newest logs from each of the crash and notes folders are
                // included.
                foreach ((string folder, string prefix) in new[] { (StudioFolders.CrashFolder, "crash"), (StudioFolders.DiagnosticsFolder, "notes") })
                {
                    if (!Directory.Exists(folder)) continue;
                    foreach (FileInfo log in new DirectoryInfo(folder)
                                 .GetFiles(prefix + "-*.log").OrderByDescending(f => f.LastWriteTimeUtc).Take(10))
                    {
                        try { Add(prefix + "/" + log.Name, File.ReadAllText(log.FullName)); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                }
                System.Text.StringBuilder listing = new();
                string recovery = StudioFolders.RecoveryFolder;
                // Each line holds only the relative path, size and UTC time, separated by tabs;
                // reparse points are skipped and inaccessible folders are ignored.
                if (Directory.Exists(recovery))
                    foreach (FileInfo file in new DirectoryInfo(recovery)
                                 .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                        listing.AppendLine($"{Path.GetRelativePath(recovery, file.FullName)}\t{file.Length}\t{file.LastWriteTimeUtc:O}");
                Add("recovery-listing.txt", listing.Length == 0 ? "(empty)" : listing.ToString());
            }
            File.Move(temp, destination, overwrite: true);
            return count;
        }
        finally
        {
            // After a successful move the temp name no longer exists, so this removes only the
            // leftovers of a failed or interrupted write.
            if (File.Exists(temp)) File.Delete(temp); // failed or cancelled: the destination is never half
        }
    }

    /// <summary>
    /// Builds a new tree instead of editing the input. Keys are masked too, and when two keys mask
    /// to the same text the later one wins through the indexer; non-string values are deep-cloned
    /// because a node can belong to only one parent.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonNode? MaskJson(System.Text.Json.Nodes.JsonNode? node)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                System.Text.Json.Nodes.JsonObject maskedObject = new();
                foreach (KeyValuePair<string, System.Text.Json.Nodes.JsonNode?> p in obj)
                    maskedObject[Mask(p.Key)] = MaskJson(p.Value);
                return maskedObject;
            case System.Text.Json.Nodes.JsonArray arr:
                System.Text.Json.Nodes.JsonArray maskedArray = new();
                foreach (System.Text.Json.Nodes.JsonNode? item in arr)
                    maskedArray.Add(MaskJson(item));
                return maskedArray;
            // Only string values are masked; numbers and booleans take the default branch
            // unchanged.
            case System.Text.Json.Nodes.JsonValue value when value.TryGetValue<string>(out string? text):
                return System.Text.Json.Nodes.JsonValue.Create(Mask(text));
            default:
                return node?.DeepClone();
        }
    }
}
