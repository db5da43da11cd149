using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using JurassicWar.Core.Formats;

namespace JurassicWar.Editor.Localization;

public static partial class EditorLocalization
{
    public static readonly string[] SupportedLanguages =
        ["English", "Korean", "Chinese", "Danish", "French", "German", "Polish", "Spanish"];

    public static string CurrentLanguage { get; private set; } = "English";

    private static bool _followGameLanguage = true;
    private static IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();

    private static readonly TranslationCache Cache = new(8192);
    private static Template[] _templates = [];
    internal static long Walks, WalkNodes, FastPresents, RegexTries; // editor-lab:allow-nonatomic

    /// <summary>
    /// Each switch is on unless its variable is exactly "0".
    /// </summary>
    internal static readonly bool LayoutFix166 = Environment.GetEnvironmentVariable("JW_EDITOR_LOC_LAYOUT") != "0";
    internal static readonly bool CultureFix166 = Environment.GetEnvironmentVariable("JW_EDITOR_ACCESSIBILITY") != "0";
    internal static bool PluralFix172 { get; private set; } = Environment.GetEnvironmentVariable("JW_EDITOR_PLURALS") != "0";
    private static readonly string[] PluralCategories = ["zero", "one", "two", "few", "many"];
    private static Dictionary<string, string> _plurals = new(StringComparer.Ordinal);

    private static KeyValuePair<string, string>[] _prefixes = [];
    /// <summary>
    /// Per-node state lives only as long as the node it belongs to.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Presentation>> Presentations = new();
    private static int _languageGeneration;
    private static bool _initialized;
    private static WeakReference<System.Windows.Controls.MenuItem>? _languageMenu;
    private static FrameworkElement? _layoutAnchor;
    private static bool _refreshing, _refreshQueued;

    /// <summary>
    /// The value inherits, so setting it on a block covers its Runs unless a Run carries its own
    /// value, as SetAuthoredSpans gives each span.
    /// </summary>
    public static readonly DependencyProperty PreserveTextProperty = DependencyProperty.RegisterAttached(
        "PreserveText",
        typeof(bool),
        typeof(EditorLocalization),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    private static readonly bool LanguageCatalog164 = Environment.GetEnvironmentVariable("JW_EDITOR_LANG_CATALOG") != "0";
    private static readonly Dictionary<(string Path, long Length, DateTime Modified), string> s_fileHashes = [];
    private static readonly object s_hashLock = new();
    private static (string Path, long Length, DateTime Modified, byte[] Image)? s_gameExe;

    private static string LanguagePreferencePath => Path.Combine(StudioFolders.SettingsFolder, "editor-language.json");
    public static string? PreferredLanguage => NormalizeLanguage(EditorLanguagePreference.Read(LanguagePreferencePath));
    public static string? LastPreferenceError { get; private set; }

    /// <summary>
    /// null means follow the game's language. A non-null name that does not normalize is rejected
    /// with nothing changed. The language is applied even when saving fails, and the return value
    /// reports only the save.
    /// </summary>
    public static bool SetPreferredLanguage(string? language)
    {
        var normalized = NormalizeLanguage(language);
        if (language is not null && normalized is null)
        {
            LastPreferenceError = "Choose a supported editor language.";
            return false;
        }
        var saved = EditorLanguagePreference.TryWrite(LanguagePreferencePath, normalized, out var reason);
        LastPreferenceError = reason;
        _followGameLanguage = normalized is null;
        SetLanguage(normalized ?? ResolveGameLanguage(GameDirectory));
        return saved;
    }

    public static string? GameDirectory { get; private set; }
    public static bool GameDirectoryExplicit { get; private set; }

    /// <summary>
    /// The language is re-read only while following the game; a saved or command-line choice stays.
    /// </summary>
    internal static void UseGameDirectory(string? directory)
    {
        GameDirectory = directory;
        if (_followGameLanguage)
        {
            SetLanguage(ResolveGameLanguage(directory));
        }
    }

    /// <summary>
    /// Counts use their absolute value. Math.Abs throws OverflowException for long.MinValue, but
    /// the caller in this file parses with NumberStyles.None and only passes non-negative values.
    /// Polish: 1 is "one"; numbers ending in 2–4, except 12–14, are "few"; everything else, 0
    /// included, is "many". So 22 is "few" while 12 and 25 are "many". French treats 0 and 1 as
    /// "one". "other" is not in PluralCategories, so no suffixed row exists for it and the
    /// unsuffixed translation is used.
    /// </summary>
    internal static string PluralCategory(string language, long count)
    {
        var n = Math.Abs(count);
        var m10 = n % 10;
        var m100 = n % 100;
        return language switch
        {
            "Korean" or "Chinese" => "other",
            "French" => n <= 1 ? "one" : "other",
            "Polish" => n == 1 ? "one"
                : m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? "few" : "many",
            _ => n == 1 ? "one" : "other"
        };
    }

    internal static string? PluralForm(string key, string category) =>
        _plurals.TryGetValue(key + "|" + category, out var value) ? value : null;

    /// <summary>
    /// Returns true when the node or any logical ancestor is an editable RichTextBox.
    /// </summary>
    private static bool IsEditableDocument(DependencyObject target)
    {
        for (DependencyObject? node = target; node is not null; node = LogicalTreeHelper.GetParent(node))
        {
            if (node is System.Windows.Controls.RichTextBox { IsReadOnly: false })
            {
                return true;
            }
        }
        return false;
    }

    // Marks a text node whose content is authored at runtime: present it
    // verbatim from now on.
    public static void SetPreserveText(DependencyObject node, bool value) => node.SetValue(PreserveTextProperty, value);

    public static bool GetPreserveText(DependencyObject node) => (bool)node.GetValue(PreserveTextProperty);

    // A block whose segments demand different treatment (catalog text beside
    // player input, for one) cannot hold a single plain Text. Styled children
    // stay out of bindings, and the authored structure remains available to
    // focused editors and diagnostics.
    internal static void SetAuthoredSpans(System.Windows.Controls.TextBlock block, params (string Text, bool Preserve)[] spans)
    {
        block.ClearValue(System.Windows.Controls.TextBlock.TextProperty);
        block.Inlines.Clear();
        SetPreserveText(block, true);
        Run? head = null;
        foreach (var (text, preserve) in spans)
        {
            var run = new Run(text);
            SetPreserveText(run, preserve);
            block.Inlines.Add(run);
            head ??= run;
        }

        // Authored content is a fresh baseline, but only while it is current:
        // once the catalog replaces the text, the next edit returns the block
        // to ordinary localization instead of freezing it forever.
        var descriptor = DependencyPropertyDescriptor.FromProperty(
            System.Windows.Controls.TextBlock.TextProperty, typeof(System.Windows.Controls.TextBlock))!;
        EventHandler? reset = null;
        reset = (_, _) =>
        {
            // Text notifications raised while the authored Runs are still in place are ignored.
            // The first other change removes this handler, so the reset happens once.
            if (ReferenceEquals(block.Inlines.FirstInline, head)) return;
            descriptor.RemoveValueChanged(block, reset!);
            SetPreserveText(block, false);
            // The first Text assignment happens before any handler observes
            // it, so replaying it then would merely restore the authored text.
            block.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => Apply(block));
        };
        descriptor.AddValueChanged(block, reset);
    }

    /// <summary>
    /// When Text is empty but inlines exist, only Run text is joined; other inline kinds add
    /// nothing.
    /// </summary>
    internal static string DisplayedText(System.Windows.Controls.TextBlock block)
        => block.Text.Length > 0 || block.Inlines.Count == 0
            ? block.Text
            : string.Concat(block.Inlines.OfType<Run>().Select(r => r.Text));

    internal static void Initialize()
    {
        // Repeat calls do nothing; SetLanguage calls this on every change.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // The handlers are registered with handledEventsToo, so Loaded and Unloaded reach them
        // even when a control marks the event handled.
        foreach (var type in new[]
        {
            typeof(FrameworkElement), typeof(System.Windows.Controls.TextBlock), typeof(AccessText),
            typeof(System.Windows.Controls.TextBox), typeof(Window), typeof(System.Windows.Controls.ToolTip),
            typeof(System.Windows.Controls.MenuItem), typeof(System.Windows.Controls.Button),
            typeof(System.Windows.Controls.CheckBox), typeof(System.Windows.Controls.ComboBox),
            typeof(System.Windows.Controls.TabItem), typeof(System.Windows.Controls.RichTextBox)
        })
        {
            EventManager.RegisterClassHandler(
                type,
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    ApplyOne((DependencyObject)sender);
                    if (sender is Window window)
                    {
                        AddLanguageMenu(window);
                    }
                }),
                true);

            EventManager.RegisterClassHandler(
                type,
                FrameworkElement.UnloadedEvent,
                new RoutedEventHandler(static (sender, _) => Detach((DependencyObject)sender)),
                true);
        }

        // A read-only RichTextBox (the diagnostics view) presents its document
        // whenever its text changes.
        EventManager.RegisterClassHandler(
            typeof(System.Windows.Controls.RichTextBox),
            System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler(static (sender, _) =>
            {
                if (sender is System.Windows.Controls.RichTextBox { IsReadOnly: true } read)
                {
                    Apply(read.Document);
                }
            }),
            true);
        // LayoutUpdated is raised on every element after any layout pass, so this anchor sees each
        // pass even though it is never placed in a tree.
        _layoutAnchor = new FrameworkElement();
        _layoutAnchor.LayoutUpdated += (_, _) =>
        {
            if (!LayoutFix166)
            {
                // With JW_EDITOR_LOC_LAYOUT at "0", every layout pass walks all sources
                // synchronously, English included.
                RefreshVisiblePresentations();
                return;
            }

            // Invalidation can fire while a measure is mid-flight; changing
            // strings there re-invalidates and can loop. Refresh once we are
            // idle, coalescing the updates a long layout pass produces.
            if (CurrentLanguage == "English" || _refreshQueued) return;
            // While a refresh is queued, later passes add nothing. The flag is cleared before the
            // walk, so a pass during the walk can queue the next refresh.
            _refreshQueued = true;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                _refreshQueued = false;
                RefreshVisiblePresentations();
            });
        };
    }

    internal static void Configure(string[] args)
    {
        // Both "--name value" and "--name=value" are accepted, case-insensitively, and the first
        // occurrence wins. A bare "--name" as the last argument yields nothing.
        static string? Value(string name, ref string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)
                    && i + 1 < args.Length)
                {
                    return args[i + 1];
                }

                if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                {
                    return args[i][(name.Length + 1)..];
                }
            }

            return null;
        }

        // --game and --game-dir are shorter names of --game-directory (DocumentShell skips all three).
        GameDirectory = Value("--game-directory", ref args) ?? Value("--game", ref args) ?? Value("--game-dir", ref args);
        GameDirectoryExplicit = !string.IsNullOrWhiteSpace(GameDirectory);
        // --language comes first, then the saved preference, then the game's ini. An unsupported
        // --language value still turns off following the game, and SetLanguage then uses English.
        var language = Value("--language", ref args) ?? PreferredLanguage;
        _followGameLanguage = language is null;
        language ??= ResolveGameLanguage(GameDirectory);
        SetLanguage(language);
    }

    public static string ResolveGameLanguage(string? gameDirectory = null)
    {
        // The candidates are the given directory, then the recorded game data directory. Then, for
        // the current and application directories and up to six ancestors of each, come the folder
        // itself, its GAME and its JurassicWar\GAME. Distinct keeps first appearances, so earlier
        // candidates win.
        var directories = new List<string>();
        var explicitDirectory = !string.IsNullOrWhiteSpace(gameDirectory);
        if (explicitDirectory)
        {
            directories.Add(gameDirectory!);
        }

        // The project ledger first: the game may live anywhere, and reading the
        // language from the data directory would silently leave a moved install
        // on whatever language it spoke before.
        try
        {
            var settings = StudioFolders.SettingsFile;
            if (Environment.GetEnvironmentVariable("JW_EDITOR_SETTINGS_STORE") != "0")
            {
                if (StudioSettingsFile.GetString(settings, "gameDataDirectory") is { } recorded)
                {
                    directories.Add(recorded);
                    // A recorded directory counts as explicit, so a discovered ini location does
                    // not replace GameDirectory.
                    explicitDirectory |= !string.IsNullOrWhiteSpace(recorded);
                }
            }
            else if (File.Exists(settings))
            {
                // The prior fallback parser ignored its array root; preserving
                // that explicitly keeps legacy mode a faithful rollback.
                using var json = JsonDocument.Parse(File.ReadAllText(settings));
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("gameDataDirectory", out var recorded)
                    && recorded.ValueKind == JsonValueKind.String
                    && recorded.GetString() is { } path)
                {
                    directories.Add(path);
                    explicitDirectory |= !string.IsNullOrWhiteSpace(path);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or InvalidOperationException
            or NotSupportedException or System.Security.SecurityException)
        {
        }

        foreach (var origin in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
        {
            DirectoryInfo? directory;
            try
            {
                directory = new DirectoryInfo(origin);
            }
            catch (ArgumentException)
            {
                continue;
            }

            for (var depth = 0; directory is not null && depth < 6; depth++, directory = directory.Parent)
            {
                directories.Add(directory.FullName);
                directories.Add(Path.Combine(directory.FullName, "GAME"));
                directories.Add(Path.Combine(directory.FullName, "JurassicWar", "GAME"));
            }
        }

        // Every recorded location is on the same machine — one bad disk or
        // share must not be re-probed for each of them. Unreachability is
        // remembered per drive, and a drive that fails to answer is
        // abandoned outright.
        var abandonedVolumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var ini = Path.Combine(directory, "JurassicWarWin11.ini");
                var volume = Path.GetPathRoot(Path.GetFullPath(ini)) ?? "";
                // A volume that timed out once is skipped for every later candidate on it. A plain
                // missing file skips only that candidate.
                if (abandonedVolumes.Contains(volume)) continue;

                var found = ExistsWithin(ini, TimeSpan.FromSeconds(1.5));
                if (found is null)
                {
                    abandonedVolumes.Add(volume);
                    continue;
                }
                if (found != true) continue;

                // Only Language inside [Localization] counts. Lines before any section, lines
                // starting with ';' or '#', and other keys are ignored. The first such line ends
                // the whole search; an unrecognized value gives English rather than trying further
                // candidates.
                var inSection = false;
                foreach (var raw in File.ReadLines(ini))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('['))
                    {
                        inSection = line.Equals("[Localization]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    if (!inSection || line.StartsWith(';') || line.StartsWith('#'))
                    {
                        continue;
                    }

                    var index = line.IndexOf('=');
                    if (index < 0 || !line[..index].Trim().Equals("Language", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // GameDirectory is set here as a side effect only when no directory was given
                    // or recorded.
                    if (!explicitDirectory)
                    {
                        GameDirectory = directory;
                    }

                    var nativeValue = line[(index + 1)..];
                    return NormalizeLanguage(nativeValue.Trim()) ?? "English";
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
            }
        }

        return "English";
    }

    public static string GameLaunchLanguage(string gameDirectory, out string? notice)
    {
        notice = null;
        var language = CurrentLanguage;
        // English needs no pack, and a blank directory skips the check. notice stays null unless
        // the launch falls back.
        if (language is "English" || string.IsNullOrWhiteSpace(gameDirectory)
            || LanguagePackIntact(gameDirectory, language))
        {
            return language;
        }

        notice = LanguagePackFallbackNotice;
        return "English";
    }

    /// <summary>
    /// The pack is the files of the game's Localization\&lt;Language&gt; folder; it is intact when it
    /// has files and the game's executable lists the SHA-256 of every one of them. A missing or
    /// unreadable pack is not intact.
    /// </summary>
    internal static bool LanguagePackIntact(string gameDirectory, string language)
    {
        try
        {
            var pack = new DirectoryInfo(Path.Combine(gameDirectory, "Localization", language));
            if (!pack.Exists)
            {
                return false;
            }

            var files = pack.GetFiles();
            return files.Length > 0 && GameCatalogHas(gameDirectory, files.Select(FileSha256).ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    internal const string LanguagePackFallbackNotice =
        "The game's language pack for the selected language failed its integrity check, so the game starts in English. "
        + "Reinstall the language-pack files to play in your language.";

    private static string FileSha256(FileInfo file)
    {
        // The key is the upper-cased path, the length and the last write time, so a rewrite that
        // changes size or timestamp is hashed again. With JW_EDITOR_LANG_CATALOG at "0" the lookup
        // is skipped, but results are still stored.
        var key = (file.FullName.ToUpperInvariant(), file.Length, file.LastWriteTimeUtc);
        if (LanguageCatalog164)
        {
            lock (s_hashLock)
            {
                if (s_fileHashes.TryGetValue(key, out var cached))
                {
                    return cached;
                }
            }
        }

        string hex;
        // Hashing runs outside the lock, so two callers may hash the same file; the later result
        // overwrites the earlier.
        using (var stream = file.OpenRead())
        {
            hex = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
        lock (s_hashLock)
        {
            // The table is cleared wholesale rather than trimmed, so it never holds more than 65
            // entries.
            if (s_fileHashes.Count > 64)
            {
                s_fileHashes.Clear();
            }

            s_fileHashes[key] = hex;
        }

        return hex;
    }

    internal static bool GameCatalogHas(string gameDirectory, IEnumerable<string> hashes)
    {
        var exe = new FileInfo(Path.Combine(gameDirectory, "JurassicWarWin11.exe"));
        // A missing executable, or one over 256 MiB (268,435,456 bytes), answers false.
        if (!exe.Exists || exe.Length > 256 * 1024 * 1024L)
        {
            return false;
        }

        byte[] image;
        lock (s_hashLock)
        {
            // The whole image is cached by path, length and write time, and is read inside the
            // lock.
            if (s_gameExe is { } cached && cached.Path.Equals(exe.FullName, StringComparison.OrdinalIgnoreCase)
                && cached.Length == exe.Length && cached.Modified == exe.LastWriteTimeUtc)
            {
                image = cached.Image;
            }
            else
            {
                image = File.ReadAllBytes(exe.FullName);
                s_gameExe = (exe.FullName, exe.Length, exe.LastWriteTimeUtc, image);
            }
        }

        // Every hash must occur in the image as lower-case ASCII text. One absent hash fails the
        // lot, and an empty list succeeds.
        foreach (var hash in hashes)
        {
            if (image.AsSpan().IndexOf(System.Text.Encoding.ASCII.GetBytes(hash.ToLowerInvariant())) < 0)
            {
                return false;
            }
        }

        return true;
    }

    // A hung or unreachable share must degrade to an unknown answer, not
    // wedge the editor on an interactive Window.Loaded path.
    internal static bool? ExistsWithin(string path, TimeSpan timeout)
    {
        bool network;
        try
        {
            var volume = Path.GetFullPath(path);
            network = volume.StartsWith(@"\\", StringComparison.Ordinal)
                || Path.GetPathRoot(volume) is { Length: > 0 } root
                    && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
            or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }

        // A local path is checked directly. For a UNC path or network drive the check runs on the
        // thread pool, and null means no answer within the timeout; that probe is not cancelled.
        // Path errors answer false.
        if (!network)
        {
            return File.Exists(path);
        }

        var probe = Task.Run(() => File.Exists(path));
        return probe.Wait(timeout) ? probe.Result : null;
    }

    /// <summary>
    /// The English name, the two-letter code or the listed region tag are accepted, in any case and
    /// with surrounding spaces. Null or anything else gives null.
    /// </summary>
    private static string? NormalizeLanguage(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "en" or "en-us" or "english" => "English",
        "ko" or "ko-kr" or "korean" => "Korean",
        "zh" or "zh-cn" or "chinese" => "Chinese",
        "da" or "da-dk" or "danish" => "Danish",
        "fr" or "fr-fr" or "french" => "French",
        "de" or "de-de" or "german" => "German",
        "pl" or "pl-pl" or "polish" => "Polish",
        "es" or "es-es" or "spanish" => "Spanish",
        _ => null
    };

    public static void SetLanguage(string language)
    {
        Initialize();
        CurrentLanguage = NormalizeLanguage(language) ?? "English";
        var assembly = typeof(EditorLocalization).Assembly;
        var resource = "JurassicWar.Editor.Localization." + CurrentLanguage + ".json";
        Dictionary<string, string> values;
        using (var stream = assembly.GetManifestResourceStream(resource))
        {
            // A missing resource leaves an empty table, so every string passes through
            // untranslated.
            values = stream is null
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        }

        // Plural rows carry a |category suffix over their source.
        var plurals = new Dictionary<string, string>(StringComparer.Ordinal);
        // A key "stem|category" whose category is in PluralCategories moves from the string table
        // into _plurals. A key starting with '|' (cut 0), or with any other suffix including
        // "other", stays an ordinary string. ToArray is needed because entries are removed during
        // the loop.
        foreach (var entry in values.ToArray())
        {
            var cut = entry.Key.LastIndexOf('|');
            if (cut <= 0 || !PluralCategories.Contains(entry.Key[(cut + 1)..]))
            {
                continue;
            }

            values.Remove(entry.Key);
            var stem = entry.Key[..cut];
            var category = entry.Key[(cut + 1)..];
            plurals[stem + "|" + category] = entry.Value;
            // TryAdd keeps any row whose key already is the trimmed stem form.
            plurals.TryAdd(stem.Trim() + "|" + category, entry.Value.Trim());
        }
        _plurals = plurals;

        // Every entry also becomes reachable by its trimmed key. TryAdd never overwrites an exact
        // row, and a whitespace-only key gets no alias.
        foreach (var entry in values.ToArray())
        {
            var trimmed = entry.Key.Trim();
            if (trimmed.Length > 0)
            {
                values.TryAdd(trimmed, entry.Value.Trim());
            }
        }

        _strings = values;
        Cache.Clear();
        // Bumping the generation makes every presentation's fast path stale, so the next walk
        // re-translates with the new table.
        _languageGeneration++;

        // A template needs a {n} placeholder and at least two letters outside placeholders, so a
        // key like "{0} · {1}" never becomes a catch-all. Longer literal text is tried first, so
        // the most specific template wins.
        _templates = [.. _strings
            .Where(p => Regex.IsMatch(p.Key, @"\{\d+\}")
                        && Regex.Replace(p.Key, @"\{\d+\}", "").Count(char.IsLetter) >= 2)
            .OrderByDescending(p => Regex.Replace(p.Key, @"\{\d+\}", "").Length)
            .Select(p =>
            {
                var template = BuildTemplate(p.Key, p.Value);
                template.Source = p.Key;
                // Rejecting a non-match is the expensive outcome — a compiled
                // backtrack per template per distinct string — so the literal
                // skeleton of the source is its set-up-time shadow.
                var slots = Regex.Matches(p.Key, @"\{\d+\}");
                // Head is the literal before the first slot, and Tail the literal after the last
                // one. A prefix template is the exception: its trailing literal is followed by the
                // free tail capture, so it moves into Parts. An empty gap between adjacent slots
                // adds no part. Example: "Own {0} × {1}" gives Head "Own ", Parts [" × "] and Tail
                // "".
                template.Head = p.Key[..slots[0].Index];
                template.Tail = template.Prefix ? "" : p.Key[(slots[^1].Index + slots[^1].Length)..];
                var parts = new List<string>();
                for (var i = 1; i < slots.Count; i++)
                {
                    var between = p.Key[(slots[i - 1].Index + slots[i - 1].Length)..slots[i].Index];
                    if (between.Length > 0)
                    {
                        parts.Add(between);
                    }
                }

                if (template.Prefix)
                {
                    var tail = p.Key[(slots[^1].Index + slots[^1].Length)..];
                    if (tail.Length > 0)
                    {
                        parts.Add(tail);
                    }
                }

                template.Parts = [.. parts];
                return template;
            })];

        // Prefix entries are keys of at least 4 characters ending in whitespace, or in a colon
        // before trailing spaces. They are tried longest first, so a longer prefix wins over a
        // shorter one it starts with.
        _prefixes = [.. _strings
            .Where(p => p.Key.Length >= 4 && (p.Key.TrimEnd().EndsWith(':') || char.IsWhiteSpace(p.Key[^1])))
            .OrderByDescending(p => p.Key.Length)];

        var culture = CurrentLanguage switch
        {
            "Korean" => "ko-KR",
            "Chinese" => "zh-CN",
            "Danish" => "da-DK",
            "French" => "fr-FR",
            "German" => "de-DE",
            "Polish" => "pl-PL",
            "Spanish" => "es-ES",
            _ => "en-US"
        };
        // The UI culture also becomes the default for threads that set none. The formatting
        // culture follows only when JW_EDITOR_ACCESSIBILITY is not "0".
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;
        // Declaring the display locale without the locale it names left date
        // and number formatting on the installation's culture.
        if (CultureFix166)
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(culture);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture;
        }
        // Open windows are re-presented now; later windows are handled by the Loaded class
        // handler.
        if (System.Windows.Application.Current is not null)
        {
            foreach (Window window in System.Windows.Application.Current.Windows)
            {
                ApplyDocumentLanguage(window);
                Apply(window);
            }
        }
        if (_languageMenu?.TryGetTarget(out var menu) == true)
        {
            menu.Header = LanguageLabel();
            menu.ToolTip = LanguageLabel();
            System.Windows.Automation.AutomationProperties.SetHelpText(menu, LanguageLabel());
            var preferred = PreferredLanguage;
            foreach (var item in menu.Items.OfType<System.Windows.Controls.MenuItem>())
            {
                // The checks follow the saved preference, not CurrentLanguage, so a session
                // started with --language still checks the saved choice or Follow.
                item.IsChecked = Equals(item.Tag, preferred ?? "FollowGameLanguage");
            }
        }
        LanguageChanged?.Invoke();
    }

    internal static event Action? LanguageChanged;

    // Setting the canonical language tag moves the culture's writing system
    // for everything the window lays out afterwards.
    internal static void ApplyDocumentLanguage(Window window)
    {
        if (!CultureFix166) return;
        try
        {
            window.Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
        }
        catch (InvalidOperationException)
        {
            // A culture name WPF cannot map simply keeps the writing direction.
        }
    }

    // The slots of every substitution are tracked individually, since a
    // format placeholder can repeat or appear out of order; everything else
    // in the template is matched literally. A source ending in whitespace is
    // a prefix entry: whatever follows it is captured and translated on its own.
    private static Template BuildTemplate(string source, string translation)
    {
        var slots = new List<int>();
        var last = 0;
        var pattern = new System.Text.StringBuilder(@"\A");
        foreach (Match match in Regex.Matches(source, @"\{(\d+)\}"))
        {
            pattern.Append(Regex.Escape(source[last..match.Index]));
            // A whole game message (battle transcript lines, saved-file notices)
            // may legitimately contain any text, including " · ", separators, and
            // arbitrary prose. Fields bounded to a single line (repeated script
            // tokens, action labels) still reject the newline a "." would match
            // in single-line mode, so only well-delimited fields carry to a following line.
            var whole = source is "Mission '{0}': {1}" or "Current campaign exported: {0}"
                or "Current campaign installed: {0}"
                or "The incoming library contains a different version of an asset already used by this map. Attach the intended library edition first, or save the animation without attaching; no asset was discarded. Asset: {0}"
                or "Playing snapshot · {0} · saved progress is available from Load."
                or "Map Studio · Playtest · {0}" or "World Studio · Playtest · {0}" or "Compare original · {0}";
            // Captures are lazy. Ordinary fields stop at CR, LF, middle dot and bullet, so one
            // field cannot run across a separator. The listed whole-message sources use ".*?",
            // which also spans lines under Singleline.
            pattern.Append(whole ? "(.*?)" : @"([^\r\n·•]*?)");
            // Slots records placeholder numbers in order of appearance, and capture group i+1
            // belongs to Slots[i]. .NET numbers unnamed groups before named ones, so the "tail"
            // group never shifts them.
            slots.Add(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
            last = match.Index + match.Length;
        }

        // source is non-empty here, since only keys containing a placeholder reach this method.
        var tailWhitespace = char.IsWhiteSpace(source[^1]);
        pattern.Append(Regex.Escape(source[last..]));
        if (tailWhitespace)
        {
            pattern.Append("(?<tail>.*)");
        }

        pattern.Append(@"\z");
        // DisplaySlots lists the placeholder numbers translated before insertion; every other slot
        // is inserted exactly as captured. Example: "WHEN own {0} × {1} → THEN {2}" translates {1}
        // and {2} and keeps {0}. A source not listed translates none.
        var displaySlots = source.StartsWith("Original {", StringComparison.Ordinal)
            || source.StartsWith("Ground item: {", StringComparison.Ordinal)
            || source.StartsWith("Tree/extra: {", StringComparison.Ordinal)
            || source == "{0} · {1}: {2} damage ({3} + {4} − {5} − {6})"
            || source == "{0} · {1} · original unlock {2}, cost {3} MP\n"
                ? slots.Distinct().ToArray()
            : source is "When {0} becomes true for tribe {1}, run {2} actions in order." ? [0]
            : source is "{0}\n{1} · tribe {2} · {3} actions" ? [1]
            : source is "Own {0} × {1}" ? [1]
            : source is "WHEN after {0} → THEN {1}" ? [1]
            : source is "WHEN discover ({0}, {1}) → THEN {2}" ? [2]
            : source is "WHEN own {0} × {1} → THEN {2}" ? [1, 2]
            : source is "{0}: enter a whole number from {1} to {2}." ? [0]
            : source is "Player {0}" ? [0]
            : source is "Fall {0} {1}" or "Corpse {0} {1}" ? [0]
            : source is "{0} · {1} × {2} px" ? [0]
            : source is "Mission '{0}': {1}" ? [1]
            : source is "{0} · animation workshop" ? [0]
            : source is "{0} is in \"{1}\" and \"{2}\": the game uses the first pack's version." ? [0]
            : source is "Not reloaded: {0} ({1})." ? []
            : source is "Failed to parse TRW bank '{0}': {1}" ? [1]
            : source is "Failed to play sound: {0}" or "Failed to scan TRW banks: {0}" or "Failed to export audio: {0}"
                or "LE header parse failed: {0}" or "Failed to import sprite: {0}"
                or "Failed to replace audio: {0}" or "Failed to save project file:\n{0}"
                or "Tileset expanded in memory but failed to write ZIP: {0}" ? [0]
            : [];
        return new Template(
            new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)),
            translation,
            [.. slots],
            tailWhitespace,
            displaySlots);
    }

    private sealed record Template(Regex Pattern, string Translation, int[] Slots, bool Prefix, int[] DisplaySlots)
    {
        // Every Pattern is anchored at both ends, so the source's constant
        // outer segments must match by themselves before the compiled
        // backtrack gets the chance to reject it. The game repeats the same
        // per-frame script strings forever, so the pattern cost sat on the
        // render path despite the cache in front of it.
        internal string Head = "", Tail = "", Source = "";
        internal string[] Parts = [];

        /// <summary>
        /// false means the pattern cannot match; true only hands the decision to the regex. Parts
        /// must occur in order after Head. Example: "Own 3 × Spearman" passes for Head "Own " and
        /// part " × ".
        /// </summary>
        internal bool MayMatch(string source)
        {
            if (!source.StartsWith(Head, StringComparison.Ordinal) || !source.EndsWith(Tail, StringComparison.Ordinal))
            {
                return false;
            }

            var at = Head.Length;
            foreach (var part in Parts)
            {
                var next = source.IndexOf(part, at, StringComparison.Ordinal);
                if (next < 0)
                {
                    return false;
                }

                at = next + part.Length;
            }

            return true;
        }
    }

    /// <summary>
    /// Null and empty give "". English returns the input untouched without using the cache.
    /// </summary>
    public static string Translate(string source)
    {
        if (string.IsNullOrEmpty(source) || CurrentLanguage == "English")
        {
            return source ?? "";
        }

        if (Cache.TryGetValue(source, out var cached))
        {
            return cached;
        }

        var value = TranslateCore(source);
        // Every distinct input is cached, including strings returned unchanged, so a miss is not
        // worked out twice. SetLanguage clears the cache.
        Cache.Set(source, value);
        return value;
    }

    /// <summary>Bounded LRU cache for Translate output. A long editor session
    /// presents millions of distinct strings, so the previous policy — dropping
    /// every translation once the count reached its 8192 ceiling — re-ran the
    /// whole lookup ladder for every displayed string forever after. LRU keeps
    /// the working set hot and evicts one entry at a time instead of going cold
    /// all at once. The JW_EDITOR_LOC_LAYOUT kill switch still selects the old
    /// policy.</summary>
    private sealed class TranslationCache(int capacity)
    {
        private readonly Dictionary<string, LinkedListNode<(string Key, string Value)>>
            _map = new(StringComparer.Ordinal);
        private readonly LinkedList<(string Key, string Value)> _order = new();

        internal int Count { get { lock (_map) return _map.Count; } }

        internal bool TryGetValue(string key, out string value)
        {
            lock (_map)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // Hits move to the front only when JW_EDITOR_LOC_LAYOUT is not "0".
                    if (LayoutFix166)
                    {
                        _order.Remove(node);
                        _order.AddFirst(node);
                    }

                    value = node.Value.Value;
                    return true;
                }

                value = "";
                return false;
            }
        }

        internal void Set(string key, string value)
        {
            lock (_map)
            {
                // With JW_EDITOR_LOC_LAYOUT at "0", a full cache empties completely; otherwise
                // only the least recently used entries go.
                if (!LayoutFix166 && _map.Count >= capacity)
                {
                    _map.Clear();
                    _order.Clear();
                }

                // Setting an existing key replaces its value and moves it to the front.
                if (_map.TryGetValue(key, out var existing))
                {
                    _order.Remove(existing);
                    _map.Remove(key);
                }

                var added = _order.AddFirst((key, value));
                _map[key] = added;
                while (_map.Count > capacity && _order.Last is { } oldest)
                {
                    _order.RemoveLast();
                    _map.Remove(oldest.Value.Key);
                }
            }
        }

        internal void Clear()
        {
            lock (_map)
            {
                _map.Clear();
                _order.Clear();
            }
        }
    }

    /// <summary>
    /// The first step that applies returns, so later steps see only strings every earlier step
    /// declined. Recursive calls go back through Translate and use its cache.
    /// </summary>
    private static string TranslateCore(string source)
    {
        if (_strings.TryGetValue(source, out var exact))
        {
            return exact;
        }

        if (source.Contains("\r\n", StringComparison.Ordinal))
        {
            // The result uses "\n" even where the source had "\r\n".
            return Translate(source.Replace("\r\n", "\n", StringComparison.Ordinal));
        }

        var trimmed = source.Trim();
        if (trimmed != source && _strings.TryGetValue(trimmed, out var trimmedHit))
        {
            // The leading margin is all whitespace and trimmed starts with a non-space, so IndexOf
            // lands right after that margin. Both margins are kept around the translation.
            var start = source.IndexOf(trimmed, StringComparison.Ordinal);
            return source[..start] + trimmedHit + source[(start + trimmed.Length)..];
        }

        // A couple of tools prefix catalog names with an underscore.
        if (source.StartsWith('_') && _strings.TryGetValue(source[1..], out var underscored))
        {
            return "_" + underscored;
        }

        // The campaign workshop's objective list numbers its rows by hand;
        // the "n / m" prefix is kept whatever it says.
        var rank = Regex.Match(source, @"\A(\d+\s*/\s*\d+\s+)(.+)\z");
        if (rank.Success)
        {
            // Example: "2 / 5 Capture the nest" keeps "2 / 5 " and translates "Capture the nest".
            return rank.Groups[1].Value + Translate(rank.Groups[2].Value);
        }

        // The action-script strings carry their index and their kind; a
        // Message keeps its text exactly as written.
        var step = Regex.Match(source, @"\A(\d+\.\s+)(Message|RevealFog|Win|Weather|Camera|Sound|Spawn)(:.*)?\z");
        if (step.Success)
        {
            // Example: "3. Weather: Rain" becomes "3. " + Translate("Weather") + Translate(":
            // Rain"). "3. Message: Hi there" keeps ": Hi there" as typed.
            return step.Groups[1].Value + Translate(step.Groups[2].Value)
                + (step.Groups[2].Value == "Message" ? step.Groups[3].Value : Translate(step.Groups[3].Value));
        }

        // A timed action's effect reads "<here> → <there> · <how long>"; the
        // two halves are translated where they are and the duration is kept.
        var effect = Regex.Match(source, @"\A([^\r\n]*?) → (World weather cycle|Clear sunlight|Rain|Storm) · ([^\r\n]*)\z");
        if (effect.Success)
        {
            return Translate(effect.Groups[1].Value) + " → "
                + Translate(effect.Groups[2].Value) + " · " + effect.Groups[3].Value;
        }

        // A label ending in a trailing arrow is translated without the arrow,
        // which is kept along with the spacing around it.
        if (source.TrimEnd().EndsWith('→'))
        {
            var heading = source.TrimEnd();
            var stem = heading[..^1].TrimEnd();
            // A bare arrow has no stem and falls through to the later steps.
            if (stem.Length > 0)
            {
                // source[stem.Length..] carries the spacing, the arrow and any trailing whitespace
                // unchanged.
                return Translate(stem) + source[stem.Length..];
            }
        }

        foreach (var template in _templates)
        {
            // A constant outer segment rejects the overwhelming majority of
            // templates without paying for a compiled backtrack.
            if (LayoutFix166 && !template.MayMatch(source))
            {
                continue;
            }
            RegexTries++;
            Match match;
            try
            {
                match = template.Pattern.Match(source);
            }
            catch (RegexMatchTimeoutException)
            {
                // A pathological string is rejected by this template; the
                // rest of the ladder still applies.
                continue;
            }
            if (!match.Success)
            {
                continue;
            }

            var values = new Dictionary<int, string>();
            for (var i = 0; i < template.Slots.Length; i++)
            {
                var raw = match.Groups[i + 1].Value;
                // Translatable fields carry their own catalog text, which also
                // reaches any placeholders embedded in that replacement.
                values[template.Slots[i]] = template.DisplaySlots.Contains(template.Slots[i]) ? Translate(raw) : raw;
            }

            var translation = template.Translation;
            // The last numeric slot is read before it is replaced (a
            // replacement containing a brace must not be mistaken for the
            // format's own): find the form whose category the language uses.
            // A language without a suffixed key for that category keeps the
            // unsuffixed translation rather than losing the string.
            if (PluralFix172 && _plurals.Count > 0)
            {
                // Slots are scanned from last to first, and the first raw capture that parses as
                // digits decides. NumberStyles.None rejects signs, separators and spaces, so "-3"
                // and "1,000" are skipped. The raw match is used, never the translated value.
                // Example: "{0} files" with the Polish count 22 gives "few" and looks up "{0}
                // files|few".
                for (var slot = template.Slots.Length - 1; slot >= 0; slot--)
                {
                    if (!long.TryParse(match.Groups[slot + 1].Value,
                        NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                    {
                        // A slot that does not take part in the count (a
                        // translated class name, for one) is skipped.
                        continue;
                    }

                    if (_plurals.TryGetValue(template.Source + "|" + PluralCategory(CurrentLanguage, n), out var form))
                    {
                        translation = form;
                    }
                    // The first numeric slot ends the search, whether or not a suffixed form
                    // exists.
                    break;
                }
            }

            // Placeholders are replaced in one pass, so braces inside substituted values are never
            // expanded again. A placeholder with no captured value stays as written.
            return Regex.Replace(translation, @"\{(\d+)\}",
                       m => values.GetValueOrDefault(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), m.Value))
                   + (template.Prefix ? Translate(match.Groups["tail"].Value) : "");
        }

        if (source.Contains('\n'))
        {
            // This is reached only when no template matched the whole text. Each line, empty ones
            // included, is then translated on its own.
            return string.Join("\n", source.Split('\n').Select(Translate));
        }

        // A label and its value on one line are separated by a middle dot, and
        // both halves were written in English. Only halves the catalog knows
        // are translated, so a human-written value is left exactly as typed.
        if (source.Contains(" · ", StringComparison.Ordinal))
        {
            return string.Join(" · ", source.Split(" · ").Select(Translate));
        }

        // Palette and tool tooltips pair a "Name: short description" line whose
        // name half was never given its own translation — the description half
        // is caught by the ones above — so split there, and carry the spacing
        // of a column-aligned tooltip through unchanged.
        var colon = source.IndexOf(": ", StringComparison.Ordinal);
        // Only names shorter than 50 characters that are catalog keys themselves split here. A
        // double space after the colon marks a second column. Example: "Rain: wets tiles    Hotkey
        // R" becomes Translate("Rain: wets tiles"), the spaces, then Translate("Hotkey R").
        if (colon > 0 && colon < 50 && _strings.TryGetValue(source[..colon], out var named))
        {
            var gap = source.IndexOf("  ", colon + 2, StringComparison.Ordinal);
            if (gap >= 0)
            {
                var space = gap;
                while (space < source.Length && char.IsWhiteSpace(source[space]))
                {
                    space++;
                }

                return Translate(source[..gap]) + source[gap..space] + Translate(source[space..]);
            }

            return named + ": " + Translate(source[(colon + 2)..]);
        }

        // The longest prefix is tried first, and the remainder after it is translated on its own.
        foreach (var prefix in _prefixes)
        {
            if (source.StartsWith(prefix.Key, StringComparison.Ordinal))
            {
                return prefix.Value + Translate(source[prefix.Key.Length..]);
            }
        }

        // Text that no step recognizes is shown unchanged.
        return source;
    }

    /// <summary>
    /// The walk is iterative over logical children, visual children and TextBlock inlines.
    /// </summary>
    public static void Apply(DependencyObject root)
    {
        // WPF can legitimately present the same visual subtree through more
        // than one logical parent. Visiting each object once prevents both
        // duplicate rendered text and exponential startup cost.
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.TryPop(out var node))
        {
            if (!visited.Add(node))
            {
                continue;
            }

            ApplyOne(node);
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                pending.Push(child);
            }

            if (node is Visual or System.Windows.Media.Media3D.Visual3D)
            {
                for (var child = 0; child < VisualTreeHelper.GetChildrenCount(node); child++)
                {
                    pending.Push(VisualTreeHelper.GetChild(node, child));
                }
            }

            if (node is System.Windows.Controls.TextBlock block)
            {
                foreach (var inline in block.Inlines)
                {
                    pending.Push(inline);
                }
            }
        }
    }

    /// <summary>
    /// Presented here are TextBlock and AccessText text, Runs outside editable documents, read-only
    /// TextBox text, ToolTip and HelpText, and Window titles. A ToolTip that is not a string is
    /// left alone.
    /// </summary>
    private static void ApplyOne(DependencyObject node)
    {
        if (node is System.Windows.Controls.TextBlock)
        {
            Present(node, System.Windows.Controls.TextBlock.TextProperty);
        }
        if (node is AccessText)
        {
            Present(node, AccessText.TextProperty);
        }

        // A Run inside a TextBlock, or any non-editable Run in a flow
        // document, is ordinary rendered text. Present it to keep mixed-format
        // inline content translated, without touching editable documents.
        if (node is Run && !IsEditableDocument(node))
        {
            Present(node, Run.TextProperty);
        }

        if (node is System.Windows.Controls.TextBox box && box.IsReadOnly)
        {
            Present(node, System.Windows.Controls.TextBox.TextProperty);
        }
        if (node is FrameworkElement)
        {
            Present(node, FrameworkElement.ToolTipProperty);
            Present(node, AutomationProperties.HelpTextProperty);
        }

        if (node is Window window)
        {
            Present(node, Window.TitleProperty);
            AddLanguageMenu(window);
            if (CultureFix166 && window.Language.IetfLanguageTag != CultureInfo.CurrentUICulture.IetfLanguageTag)
            {
                // A Window created after the language was chosen — a MessageBox
                // included — is brought up to the current writing system here.
                ApplyDocumentLanguage(window);
            }
        }
    }

    // Re-present every visible string after invalidation. Presentation is
    // display-only and becomes a no-op after settling, so coalescing repeated
    // frames in a large editor remains bounded.
    private static void RefreshVisiblePresentations()
    {
        // A refresh requested while a walk is running returns at once instead of nesting.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            Walks++;
            foreach (PresentationSource source in PresentationSource.CurrentSources)
            {
                if (source.RootVisual is DependencyObject root)
                {
                    Apply(root);
                }
            }
        }
        finally
        {
            _refreshing = false;
        }
    }
    internal static void RefreshNowForTests() => RefreshVisiblePresentations();

    private static void Present(DependencyObject node, DependencyProperty property)
    {
        if (GetPreserveText(node))
        {
            return;
        }

        if (node.GetValue(property) is not string prior)
        {
            return;
        }

        // LayoutUpdated runs after every rendering pass. Repeating a lookup for
        // every unchanged label turns ordinary scrolling into work proportional
        // to the full table. A bound property remains eligible: its source may
        // contain new raw text after an earlier presentation. (x1666)
        System.Collections.Generic.Dictionary<DependencyProperty, Presentation>? quickProperties;
        // The same language generation and an unchanged displayed value mean nothing has happened
        // since the last presentation. A fresh entry has Language -1, so it never takes this path.
        if (LayoutFix166 && Presentations.TryGetValue(node, out quickProperties)
            && quickProperties.TryGetValue(property, out var quickState)
            && quickState.Language == _languageGeneration && !quickState.Applying
            && prior == quickState.Display)
        {
            FastPresents++;
            return;
        }

        // Several wrappers expose an empty AutomationProperties.HelpText. They
        // declare affordances rather than display copy; retravelling every such
        // element at each layout pass can spend over a second by its own. A
        // later real binding still presents normally. (x1666)
        if (ReferenceEquals(property, AutomationProperties.HelpTextProperty)
            && prior.Length == 0 && !BindingOperations.IsDataBound(node, property))
        {
            return;
        }

        // WPF commonly exposes raw source text through a TextBlock's
        // tooltip binding rather than through the block itself. Translate
        // only that exact readable source, preserving any explicit author
        // tooltip and the path to the underlying text.
        var presentedNode = node;
        var presentedProperty = property;
        if (node is System.Windows.Controls.TextBlock
            && property == FrameworkElement.ToolTipProperty
            && BindingOperations.GetBinding(node, property) is { Path.Path: "Text", RelativeSource.Mode: RelativeSourceMode.Self })
        {
            presentedNode = (System.Windows.Controls.TextBlock)node;
            presentedProperty = System.Windows.Controls.TextBlock.TextProperty;
        }

        // WPF Runs often receive their text through an inherited binding on
        // the enclosing TextBlock. Presenting the child there would mutate the
        // model source instead of the execution-time DependencyProperty. A Run
        // with its own binding remains translated at its own boundary.
        if (node is Run && property == Run.TextProperty
            && BindingOperations.GetBinding(node, property) is null
            && LogicalTreeHelper.GetParent(node) is System.Windows.Controls.TextBlock textBlock)
        {
            presentedNode = textBlock;
            presentedProperty = System.Windows.Controls.TextBlock.TextProperty;
        }

        // LocalizationManager wraps immutable runtime resources. A WPF
        // converter cannot safely return a recipe containing subordinate
        // TextBlocks to an arbitrary frozen Text binding, so the block binding
        // presents the whole recipe on the live DependencyObject. Literal row
        // labels cannot leave that object.
        if (presentedNode is System.Windows.Controls.TextBlock
            && presentedProperty == System.Windows.Controls.TextBlock.TextProperty
            && BindingOperations.GetBinding(presentedNode, presentedProperty) is { Converter: IAuthoredPresentationConverter authoredConverter }
            && BindingOperations.GetBindingExpression(presentedNode, presentedProperty)?.DataItem is { } authoredResource)
        {
            if (authoredConverter.IsAuthored(authoredResource))
            {
                return;
            }
        }

        // CatalogText renders an immutable per-locale resource. Its Text value
        // neither contains nor safely participates in the UI catalog's complete
        // substring rules. The unique invariant wrapper is a sound CatalogText
        // route only for its unconverted Text binding; every other resource
        // keeps this guard permanently.
        var dataContext = BindingOperations.GetBindingExpression(presentedNode, presentedProperty)?.DataItem;
        if (dataContext is null)
        {
            dataContext = (presentedNode as FrameworkElement)?.DataContext
                ?? (presentedNode as FrameworkContentElement)?.DataContext;
        }
        // A DependencyObject data item skips the reflection checks below, and a resource type
        // lacking the probed properties passes through them.
        var resource = dataContext;
        if (resource is not null and not DependencyObject)
        {
            var resourceType = resource.GetType();
            var binding = BindingOperations.GetBinding(presentedNode, presentedProperty);
            if (binding is { Converter: null }
                && resourceType.GetProperty("IsAuthoredName")?.GetValue(resource) is bool authoredName
                && authoredName)
            {
                return;
            }

            if (binding is { Converter: null }
                && resourceType.GetProperty("Id")?.GetValue(resource) is Guid id && id != Guid.Empty)
            {
                return;
            }

            var catalogAsset = resourceType.Name is "AssetChoice" or "ProductChoice"
                || resourceType.DeclaringType?.FullName is "JurassicWar.Core.Maps.GameAbilities" or "JurassicWar.Core.Maps.CampaignObjectives" or "JurassicWar.Core.Maps.SpellAnimationCatalog"
                || (resourceType.Namespace == "JurassicWar.Core.Maps"
                    && binding?.Path?.Path is "Name" or "Title" or "Description" or "Text");
            if (catalogAsset)
            {
                if (resourceType.GetProperty("IsAuthoredName")?.GetValue(resource) is bool asset
                    && asset)
                {
                    return;
                }

                if (resourceType.GetProperty("Id")?.GetValue(resource) is Guid assetId && assetId != Guid.Empty)
                {
                    return;
                }
            }

            if (resourceType.Name == "CatalogAsset"
                && resourceType.GetProperty("IsAuthoredName")?.GetValue(resource) is bool catalogName
                && catalogName)
            {
                return;
            }

            if (resourceType.Name == "CatalogAsset"
                && resourceType.GetProperty("IsAuthoredName")?.GetValue(resource) is not bool
                && resourceType.GetProperty("Key")?.GetValue(resource) is { } key
                && key.GetType().GetProperty("AssetId")?.GetValue(key) is Guid sourceId && sourceId != Guid.Empty)
            {
                return;
            }
        }

        // Presenting into a two-way binding would write the translation
        // back into the underlying data. Display-only binding modes (for
        // example MultiBinding format strings) retain this path.
        if (BindingOperations.GetBinding(presentedNode, presentedProperty) is { Mode: BindingMode.TwoWay or BindingMode.OneWayToSource }
            || BindingOperations.GetBinding(presentedNode, presentedProperty) is { Mode: BindingMode.Default }
            && presentedProperty.GetMetadata(presentedNode) is FrameworkPropertyMetadata { BindsTwoWayByDefault: true })
        {
            return;
        }

        var byProperty = Presentations.GetOrCreateValue(node);
        if (!byProperty.TryGetValue(property, out var state))
        {
            state = byProperty[property] = new Presentation { Source = prior, Display = prior };
        }

        if (state.Applying)
        {
            return;
        }

        // Source stays the text first seen, so a language switch re-translates the English source
        // rather than the previous translation. Only a value that differs from the last Display
        // counts as new raw text. Example: with Source "Rain" and Display "Regen", switching to
        // French runs Translate("Rain"), not Translate("Regen").
        if (prior != state.Display)
        {
            state.Source = prior;
        }

        var presented = Translate(state.Source);
        // Applying stops the value-changed notification raised by SetCurrentValue from re-entering
        // Present for this property. SetCurrentValue changes the effective value and leaves any
        // binding on the property in place.
        state.Applying = true;
        try
        {
            state.Display = presented;
            if (prior != presented)
            {
                // The value is always written to the original node and property. presentedNode and
                // presentedProperty only choose which binding the guards above inspect.
                node.SetCurrentValue(property, presented);
            }
        }
        finally
        {
            state.Applying = false;
        }

        state.Language = _languageGeneration;
        // Elements can remain templated after leaving the live tree. Subscribe
        // only to loaded routed objects; Window.Loaded/Unloaded own that scope.
        if (!state.Attached && node is FrameworkElement { IsLoaded: true } lifetime)
        {
            var weak = new WeakReference<DependencyObject>(node);
            if (LayoutFix166)
            {
                // One binding-based watcher replaces the per-property
                // descriptor subscription.
                state.Notifier = ChangeNotifier.Watch(node, property, () =>
                {
                    if (weak.TryGetTarget(out var target))
                    {
                        Present(target, property);
                    }
                });
            }
            else
            {
                state.Descriptor = DependencyPropertyDescriptor.FromProperty(property, node.GetType());
                state.Changed = (_, _) =>
                {
                    if (weak.TryGetTarget(out var target))
                    {
                        Present(target, property);
                    }
                };
                state.Descriptor?.AddValueChanged(node, state.Changed);
            }

            state.Attached = true;
        }
    }

    private static void Detach(DependencyObject node)
    {
        if (!Presentations.TryGetValue(node, out var properties))
        {
            return;
        }

        // Source and Display are kept, so a reloaded element still translates from its original
        // text. Clearing Attached lets the next Present subscribe again.
        foreach (var state in properties.Values)
        {
            if (state.Attached && state.Changed is not null)
            {
                state.Descriptor?.RemoveValueChanged(node, state.Changed);
            }
            state.Notifier?.Stop();
            state.Notifier = null;

            state.Attached = false;
            state.Changed = null;
            state.Descriptor = null;
        }
    }

    internal static int SubscriptionsOf(DependencyObject node) =>
        Presentations.TryGetValue(node, out var properties)
            ? properties.Values.Count(state => state.Attached)
            : 0;

    private static string LanguageLabel() => CurrentLanguage switch
    {
        "Korean" => "언어",
        "Chinese" => "语言",
        "Danish" => "Sprog",
        "French" => "Langue",
        "German" => "Sprache",
        "Polish" => "Język",
        "Spanish" => "Idioma",
        _ => "Language"
    };

    private static void AddLanguageMenu(Window window)
    {
        // Only the main window with a "MainMenu" gets the menu, and the "WorldStudioLanguage" tag
        // means repeated Loaded events add it once.
        if (window.GetType().FullName != "JurassicWar.Editor.MainWindow"
            || window.FindName("MainMenu") is not System.Windows.Controls.Menu mainMenu)
        {
            return;
        }

        if (mainMenu.Items.OfType<System.Windows.Controls.MenuItem>().Any(item => Equals(item.Tag, "WorldStudioLanguage")))
        {
            return;
        }

        var languageMenu = new System.Windows.Controls.MenuItem
        {
            Header = LanguageLabel(),
            Tag = "WorldStudioLanguage",
            ToolTip = LanguageLabel()
        };
        AutomationProperties.SetHelpText(languageMenu, LanguageLabel());
        // These must stay in the same order and length as SupportedLanguages, since the index
        // pairs them.
        string[] nativeNames = ["English", "한국어", "中文", "Dansk", "Français", "Deutsch", "Polski", "Español"];
        for (var i = 0; i < SupportedLanguages.Length; i++)
        {
            var language = SupportedLanguages[i];
            var choice = new System.Windows.Controls.MenuItem
            {
                Header = nativeNames[i],
                Tag = language,
                IsCheckable = true,
                IsChecked = language == PreferredLanguage
            };
            choice.Click += (_, _) =>
            {
                // SetLanguage resets the checks from the saved preference, so after a failed save
                // the old choice stays checked although the session language changed.
                if (!SetPreferredLanguage(language))
                {
                    System.Windows.MessageBox.Show(window,
                        "Language changed for this session. The editor preference could not be saved:\n" + LastPreferenceError,
                        "Editor language");
                }
            };
            languageMenu.Items.Add(choice);
        }

        languageMenu.Items.Add(new System.Windows.Controls.Separator());
        var follow = new System.Windows.Controls.MenuItem
        {
            Header = "Follow game language",
            Tag = "FollowGameLanguage",
            IsCheckable = true,
            IsChecked = PreferredLanguage is null
        };
        follow.Click += (_, _) =>
        {
            if (!SetPreferredLanguage(null))
            {
                System.Windows.MessageBox.Show(window,
                    "Language changed for this session. The editor preference could not be saved:\n" + LastPreferenceError,
                    "Editor language");
            }
        };
        languageMenu.Items.Add(follow);
        mainMenu.Items.Add(languageMenu);
        _languageMenu = new WeakReference<System.Windows.Controls.MenuItem>(languageMenu);
    }

    /// <summary>
    /// None and OK share the default label. English gives the enum name, such as "Yes" or "Cancel".
    /// </summary>
    internal static string DialogButton(MessageBoxResult result) => CurrentLanguage switch
    {
        "Korean" => result switch
        {
            MessageBoxResult.Yes => "예",
            MessageBoxResult.No => "아니요",
            MessageBoxResult.Cancel => "취소",
            _ => "확인"
        },
        "Chinese" => result switch
        {
            MessageBoxResult.Yes => "是",
            MessageBoxResult.No => "否",
            MessageBoxResult.Cancel => "取消",
            _ => "确定"
        },
        "Danish" => result switch
        {
            MessageBoxResult.Yes => "Ja",
            MessageBoxResult.No => "Nej",
            MessageBoxResult.Cancel => "Annuller",
            _ => "OK"
        },
        "French" => result switch
        {
            MessageBoxResult.Yes => "Oui",
            MessageBoxResult.No => "Non",
            MessageBoxResult.Cancel => "Annuler",
            _ => "OK"
        },
        "German" => result switch
        {
            MessageBoxResult.Yes => "Ja",
            MessageBoxResult.No => "Nein",
            MessageBoxResult.Cancel => "Abbrechen",
            _ => "OK"
        },
        "Polish" => result switch
        {
            MessageBoxResult.Yes => "Tak",
            MessageBoxResult.No => "Nie",
            MessageBoxResult.Cancel => "Anuluj",
            _ => "OK"
        },
        "Spanish" => result switch
        {
            MessageBoxResult.Yes => "Sí",
            MessageBoxResult.No => "No",
            MessageBoxResult.Cancel => "Cancelar",
            _ => "Aceptar"
        },
        _ => result.ToString()
    };

    private sealed class Presentation
    {
        internal bool Applying, Attached;
        internal string Source = "", Display = "";
        internal int Language = -1;
        internal DependencyPropertyDescriptor? Descriptor;
        internal EventHandler? Changed;
        internal ChangeNotifier? Notifier;
    }

    // Observes a dependency property's value-changed notification through a
    // one-way binding instead of a DependencyPropertyDescriptor subscription.
    internal sealed class ChangeNotifier : DependencyObject
    {
        internal static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(ChangeNotifier),
            new PropertyMetadata(null, (d, _) => ((ChangeNotifier)d).Changed?.Invoke()));

        internal Action? Changed;

        internal static ChangeNotifier Watch(DependencyObject source, DependencyProperty property, Action changed)
        {
            var notifier = new ChangeNotifier();
            BindingOperations.SetBinding(notifier, ValueProperty, new System.Windows.Data.Binding
            {
                Source = source, Path = new PropertyPath("(0)", property), Mode = BindingMode.OneWay
            });
            notifier.Changed = changed;
            return notifier;
        }

        internal void Stop()
        {
            // Changed is cleared first because ClearBinding can reset Value and fire the callback,
            // which then does nothing.
            Changed = null;
            BindingOperations.ClearBinding(this, ValueProperty);
        }
    }

}
