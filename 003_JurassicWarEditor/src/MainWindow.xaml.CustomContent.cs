/*
 * Connects the main editor window to the game folder and to the outside world for custom content.
 * It verifies the chosen game folder, keeps timed crash-recovery copies of the open map and
 * campaign, and installs, tests or exports the current document. Install, test and export all go
 * through PrepareDeployment; when a campaign is active, install and export then record the
 * delivery with the campaign workspace. Recovery state lives in fingerprint, key and generation
 * fields: SaveRecovery compares fresh fingerprints with the stored ones, and the Clear methods
 * reset them and increment the generation counters. Slow file work runs on background tasks, and
 * results return to the UI thread through the dispatcher or awaited continuations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using Microsoft.Win32;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Writes the game folder's compatibility into the status text. The hash and asset check runs
    /// on a thread-pool task so the window stays responsive, and the text shown meanwhile names the
    /// folder being checked.
    /// </summary>
    private void UpdateCompatibilityStatus()
    {
        if (GameCompatibilityStatus is null) return;
        // Each call takes a new generation number, and a check that finishes after a later call
        // has started finds a different value and leaves the text alone. For example, two quick
        // folder changes give generations 4 and 5, and only the check stamped 5 may write its
        // result.
        int generation = ++_compatibilityGeneration;
        string? game = _gameDataDirectory;
        if (game is null)
        {
            GameCompatibilityStatus.Text = "Choose your original game folder to load its asset library.";
            return;
        }
        GameCompatibilityStatus.Text = "Checking the game folder…\n" + game;
        _ = Task.Run(() =>
        {
            try
            {
                VerifyCanonicalAssets(game);
                // The native build number is shown for information only.
                string exe = Path.Combine(game, "JurassicWarWin11.exe");
                // A missing launcher executable is not an error here, because the content check
                // has already passed. The text just reports that the native build is absent.
                bool installed = File.Exists(exe);
                return "Original content verified · " +
                    (installed
                        ? "Native game build " +
                          System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion
                        : "Native game not installed") +
                    "\n" + game;
            }
            catch (Exception error) when (WorkspaceStorageError(error))
            {
                // Only errors that WorkspaceStorageError accepts become a message. Any other
                // exception faults the task, and the continuation below then writes nothing.
                return "Game folder needs attention: " + error.Message;
            }
        }).ContinueWith(check => Dispatcher.InvokeAsync(() =>
        {
            // ContinueWith runs on the default scheduler, so the text update is sent back to the
            // UI thread through the dispatcher before it touches the control.
            if (generation == _compatibilityGeneration &&
                check.Status == TaskStatus.RanToCompletion)
                GameCompatibilityStatus.Text = check.Result;
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Returns normally only when PWAR.EXE exists and its whole-file SHA-256, as uppercase hex,
    /// equals the pinned value, and each listed asset file exists. Otherwise it throws
    /// InvalidDataException with a message for the author.
    /// </summary>
    private static void VerifyCanonicalAssets(string folder)
    {
        // Pinned to the shipping EN binary's SHA-256.
        string exe = Path.Combine(folder, "PWAR.EXE");
        const string pinned = "863F21F72D22BB63351A21DF2B158A7C71C4502C3A2BDF18335129DEBDD26342";
        if (!File.Exists(exe) ||
            Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(exe))) != pinned)
            throw new InvalidDataException("Select the original EN retail game folder. PWAR.EXE does " +
                "not match the native game's supported content. Restore the original " +
                "executable rather than patching it.");
        // Only the existence of these asset files is checked, not their contents. The first
        // missing one is named in the exception.
        foreach (string file in new[] { "_PWAR01.TRC", "_PWAR04.TRS", "_PWAR08.TRC", "_PWAR09.TRC", "_PWAR13.TRC" })
            if (!File.Exists(Path.Combine(folder, file)))
                throw new InvalidDataException("Missing game asset: " + file);
    }

    /// <summary>Unsaved map and campaign content survives a crash.</summary>
    private void SaveRecovery()
    {
        // Runs at most once per 30 seconds, and not while the studio is busy or a document is
        // loading. The timestamp is set before the work, so a failed attempt also waits the full
        // interval.
        if (_studioBusy || _loadingDocument
            || (DateTime.UtcNow - _lastRecovery).TotalSeconds < 30)
        {
            return;
        }

        _lastRecovery = DateTime.UtcNow;
        try
        {
            // applied is true when any unapplied draft exists: a pending inspector draft, a
            // pending trigger draft, or an open WorldRulesWindow with changes not yet applied.
            bool applied = HasPendingInspectorDraft || HasPendingTriggerDraft
                || OwnedWindows.OfType<WorldRulesWindow>().Any(w => w.HasUnappliedChanges);

            // A map copy is kept only while a map is open and either the document or a draft
            // differs from what is saved. Otherwise the map recovery state is cleared.
            if (_currentMap != null && (HasDocumentChanges || applied))
            {
                // The draft key is built only when the UiFreezes flag is on and a draft is
                // pending. An empty key never matches, so a snapshot is then always considered.
                string key = Fix166Robust.UiFreezes && applied ? TimedDraftKey() : "";

                // An unchanged field must not copy the whole map or start another disk
                // write before its previous recovery has finished.
                if ((key.Length == 0 || key != _lastTimedDraftKey
                    || !File.Exists(_recoveryPath)) && !_mapRecoveryRunning)
                {
                    // The document fingerprint is taken just before capture, so it describes the
                    // same state. It is empty when the UiFreezes flag is off.
                    string documentFingerprint = Fix166Robust.UiFreezes
                        ? DocumentFingerprint() : "";

                    var snapshot = CaptureTimedRecoverySnapshot(out bool incompleteDraft,
                        out bool stateChanged);
                    // When capture reports that state changed, the stored key is blanked, so the
                    // next tick cannot skip on an outdated match. The pending document fingerprint
                    // is also blanked when the snapshot left drafts out.
                    _lastTimedDraftKey = stateChanged ? "" : key;
                    _pendingRecoveryDocFingerprint = incompleteDraft || stateChanged
                        ? "" : documentFingerprint;

                    // An invalid focus change emits no new snapshot event while the draft
                    // remains unsaved. Advancing the committed copy would then hide the
                    // field the author was correcting.
                    if (stateChanged && _recoveryHoldsDrafts && File.Exists(_recoveryPath))
                    {
                        StudioStatus.Text = "Recovery retains the last valid copy. " +
                            "Correct the unapplied fields to refresh it.";
                    }
                    else
                    {
                        // The snapshot fingerprint avoids rewriting identical content. A missing
                        // recovery file forces a write even when the fingerprint matches.
                        string fingerprint = RecoverySnapshotFingerprint(snapshot);
                        if (fingerprint != _recoveryFingerprint || !File.Exists(_recoveryPath))
                        {
                            // Recorded before the write starts, so the next tick knows whether the
                            // stored copy contains unapplied drafts.
                            _recoveryHoldsDrafts = incompleteDraft;
                            BeginMapRecovery(snapshot, fingerprint);
                        }
                        if (stateChanged)
                        {
                            StudioStatus.Text = "Recovery contains applied changes. " +
                                "Invalid unapplied fields could not be copied.";
                        }
                    }
                }
            }
            else ClearRecovery();
        }
        catch (Exception error) when (WorkspaceStorageError(error))
        {
            // A storage failure here is only reported. The campaign recovery below still runs in
            // its own try block.
            WorkspaceStorageWarning("Recovery unavailable", error);
        }

        try
        {
            // The comparison with true also covers a null workspace, which is cleared just like
            // one without changes.
            if (_campaignWorkspace?.HasChanges == true)
            {
                string fingerprint =
                    _campaignWorkspace.RecoveryFingerprint();
                // A campaign copy is started only when its fingerprint differs from the one last
                // recorded for it.
                if (fingerprint != _campaignRecoveryFingerprint)
                {
                    BeginCampaignRecovery(
                        _campaignWorkspace.CaptureRecoverySnapshot(), fingerprint);
                }
            }
            else ClearCampaignRecovery();
        }
        catch (Exception error) when (WorkspaceStorageError(error))
        {
            WorkspaceStorageWarning("Campaign recovery unavailable", error);
        }
    }

    /// <summary>Deliberate authoring and restore choices stop stale drafts from returning.</summary>
    private void ClearCampaignRecovery()
    {
        // The generation is incremented even when a write is still running. In that case the file
        // is not deleted here, and the blank fingerprint makes the next changed state write again.
        _campaignRecoveryGeneration++;
        if (!_campaignRecoveryRunning) DeleteRecoveryCopy(CampaignRecoveryPath);
        _campaignRecoveryFingerprint = "";
    }

    /// <summary>
    /// Resets every map recovery marker, so the next SaveRecovery with changes writes a fresh copy
    /// whatever the earlier fingerprints or draft keys were. Deletion is skipped while a write is
    /// in flight, but the generation is incremented in every case.
    /// </summary>
    private void ClearRecovery()
    {
        _recoveryHoldsDrafts = false;
        _mapRecoveryGeneration++;
        if (!_mapRecoveryRunning) DeleteRecoveryCopy(_recoveryPath);
        _recoveryFingerprint = "";
        _recoveryDocFingerprint = "";
        _lastTimedDraftKey = "";
    }

    /// <summary>
    /// Identifies an unapplied inspector draft by the document generation, edit revision,
    /// selection and the values of its pending fields. Empty when no stable key exists.
    /// </summary>
    private string TimedDraftKey()
    {
        // Trigger drafts and world-rules windows have no field values captured here, so their
        // presence yields an empty key and turns off the skip.
        if (HasPendingTriggerDraft ||
            OwnedWindows.OfType<WorldRulesWindow>().Any(w => w.HasUnappliedChanges))
            return "";
        // Example: generation 3, revision 17 and a selection at offset 512, with a pending Name
        // field holding Rex, give 3|17|512|Name=Rex. With nothing selected, the offset part is -1.
        var key = new System.Text.StringBuilder()
            .Append(_mapDocumentGeneration).Append('|')
            .Append(_mapEditRevision).Append('|')
            .Append(_selectedEntry?.Offset ?? -1);
        foreach (string name in PendingInspectorFields())
        {
            // Each pending field is looked up by name in the window. A text box contributes its
            // text, an asset combo box its asset id or "roster", and any other combo box its
            // selected value.
            string? value = FindName(name) switch
            {
                TextBox text => text.Text,
                // An asset choice without an identity is the roster default.
                ComboBox { SelectedItem: AssetChoice c } => c.Id?.ToString() ?? "roster",
                ComboBox choice => choice.SelectedValue?.ToString(),
                _ => null
            };
            // A field that cannot be read, or a combo box with nothing selected, empties the whole
            // key instead of leaving out that field.
            if (value is null) return "";
            key.Append('|').Append(name).Append('=').Append(value);
        }

        return key.ToString();
    }

    /// <summary>
    /// Campaign recovery files go to the campaign workspace without touching the open map. Map
    /// recovery files first need confirmation to replace the current document and need the game
    /// assets loaded.
    /// </summary>
    private async void RecoverDocument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string directory = Path.GetDirectoryName(_recoveryPath)!;
            // Creating the folder first gives the dialog a valid starting directory, even before
            // any recovery copy has been written.
            Directory.CreateDirectory(directory);
            OpenFileDialog dialog = new()
            {
                InitialDirectory = directory,
                Filter = "Recovered documents|*.jwmap;*.jwcampaign-recovery|" +
                         "Recovered maps|*.jwmap|Recovered campaigns|*.jwcampaign-recovery"
            };
            if (dialog.ShowDialog(this) != true) return;
            if (dialog.FileName.EndsWith(".jwcampaign-recovery",
                StringComparison.OrdinalIgnoreCase))
            {
                ShowCampaignWorkspace().RecoverPath(dialog.FileName);
                return;
            }
            if (!await ConfirmDocumentReplacementAsync()) return;
            if (await EnsureGameAssets(false) &&
                await OpenCustomDocumentAsync(dialog.FileName, null, true))
            {
                // The map workspace is shown only after the recovered map has opened successfully.
                MapWorkspace_Click(this, new RoutedEventArgs());
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Recovery", MessageBoxButton.OK,
                MessageBoxImage.None);
        }
    }

    private async void InstallDocument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // For a campaign, the guide revision is read before saving and deploying. The delivery
            // is then recorded against the revision that existed when the install began.
            bool campaign = CampaignActive;
            CustomCampaignWindow? studio = _campaignWorkspace;
            string revision = campaign
                ? (await studio!.GuideSnapshotAsync(CancellationToken.None).ConfigureAwait(true)).Revision
                : "";
            string? path = await PrepareDeployment(save: true);
            // A null path means preparation produced no installed file, and nothing else happens.
            if (path == null) return;
            if (campaign)
            {
                await studio!.GuideRecordDeliveryAsync(path, "install", revision).ConfigureAwait(true);
            }
            // The install checks the document and the game's version; the game itself does not run.
            MessageBox.Show(this,
                "Installed in the game:\n" + path,
                "Install complete", MessageBoxButton.OK, MessageBoxImage.None);
            // Installation is an ordinary working session; warn here too.
            await ReportMissingPictures167Async(path);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Cannot install",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    private async void TestDocument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? installed = await PrepareDeployment(save: true);
            if (installed == null) return;
            string message;
            if (Fix166Robust.UiFreezes)
            {
                // Names every other installed map on a background thread, under a
                // deadline, instead of the per-file work below on the event thread.
                // The game is launched whatever the enumeration found.
                StudioStatus.Text = "Checking the installed maps and campaigns…";
                // The token source is disposed when the method leaves. If cancellation comes after
                // ten seconds, the scan reports no namesakes instead of waiting longer.
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                message = await Task.Run(() => TestInGameMessageScan(installed, cancel.Token));
            }
            else message = TestInGameMessage(installed);
            MessageBox.Show(this,
                message, "Test in game", MessageBoxButton.OK, MessageBoxImage.None);
            // The null-forgiving operator relies on _gameDataDirectory being set by this point.
            // The language notice is read after launch and used only for the status line.
            System.Diagnostics.Process.Start(CreateGameStartInfo(_gameDataDirectory!));
            EditorLocalization.GameLaunchLanguage(_gameDataDirectory!, out string? languageNotice);
            if (languageNotice != null)
                StudioStatus.Text = languageNotice;
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Cannot test",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    /// <summary>The dialog shown before the game opens. It names the item the author must
    /// select, and warns about every other installed item that shares that displayed name,
    /// so that an identically named file from another pack cannot quietly be chosen.</summary>
    internal static string TestInGameMessage(string installed) =>
        TestInGameMessageScan(installed, null);

    /// <summary>
    /// Passing a token selects scan mode. Names then come from InstalledDisplayName, which reads
    /// only the manifest, and cancellation is checked between files. Without a token, every file is
    /// loaded in full.
    /// </summary>
    internal static string TestInGameMessageScan(string installed,
        CancellationToken? cancel)
    {
        bool campaign = installed.EndsWith(".jwcampaign", StringComparison.OrdinalIgnoreCase);
        string menu = campaign ? "Custom Campaigns" : "Skirmish → Custom";
        bool scan = cancel.HasValue;
        // If the manifest gives no name, the installed file is loaded in full to get one, so name
        // is never null.
        string name = (scan ? InstalledDisplayName(installed, campaign) : null)
            ?? (campaign ? CustomCampaignFile.Load(installed, allowNewer: false).Name
                         : CustomMapFile.Load(installed).Info.Name);
        int others = 0;
        try
        {
            // Each campaign is installed in a folder of its own under Campaigns, so its namesakes
            // are in the sibling folders; maps share one folder.
            foreach (string file in campaign
                ? Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetDirectoryName(installed))!, "*.jwcampaign", new EnumerationOptions { RecurseSubdirectories = true })
                : Directory.EnumerateFiles(Path.GetDirectoryName(installed)!, "*.jwmap"))
            {
                cancel?.ThrowIfCancellationRequested();
                // The installed file itself is skipped by comparing full paths without regard to
                // case.
                if (Path.GetFullPath(file).Equals(Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    string? other = scan ? InstalledDisplayName(file, campaign)
                        : campaign ? CustomCampaignFile.Load(file, allowNewer: true).Name
                                   : CustomMapFile.Load(file).Info.Name;
                    // Only exact, case-sensitive name matches count. In scan mode, a file whose
                    // name could not be read gives null and is never counted.
                    if (other == name) others++;
                }
                catch (Exception error) when (WorkspaceStorageError(error))
                {
                    // One damaged file must not hide the checks for the rest of the pack.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On timeout or cancellation the partial count is discarded, so the message leaves out
            // the namesake warning.
            others = 0;
        }
        string filename = Path.GetFileName(installed);
        // Four wordings cover campaign or map, with one or several namesakes. For example, a map
        // with three namesakes gets the plural map sentence with 3.
        string duplicates = others == 0 ? "" : campaign && others == 1
            ? $"\n\n1 other installed campaign is also called \"{name}\". This test uses the file \"{filename}\"."
            : campaign
            ? $"\n\n{others} other installed campaigns are also called \"{name}\". This test uses the file \"{filename}\"."
            : others == 1
            ? $"\n\n1 other installed map is also called \"{name}\". This test uses the file \"{filename}\"."
            : $"\n\n{others} other installed maps are also called \"{name}\". This test uses the file \"{filename}\".";
        return $"The game will open. Select {menu}, then {name}.\n\n" +
               $"Your saved version has been installed as \"{Path.GetFileName(installed)}\" in {Path.GetDirectoryName(installed)}.{duplicates}";
    }

    /// <summary>The name that the game's custom-content menu displays for a pack.</summary>
    internal static string? InstalledDisplayName(string path, bool campaign)
    {
        // Returns null instead of throwing for any of the listed read or parse errors, so callers
        // can fall back to a full load.
        try
        {
            var file = new FileInfo(path);
            // Size caps limit the read: a campaign file over 1 MiB, or a map archive over 8 MiB,
            // is not inspected.
            if (!file.Exists || file.Length > (campaign
                ? 1024 * 1024
                : 8 * 1024 * 1024)) return null;
            byte[] manifest;
            // A campaign file is JSON itself. A map is a zip archive whose manifest.json entry
            // holds the metadata, and that entry is capped at 1 MiB uncompressed.
            if (campaign) manifest = File.ReadAllBytes(path);
            else
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(path);
                var entry = archive.GetEntry("manifest.json");
                if (entry is null || entry.Length > 1024 * 1024)
                    return null;
                using var manifestStream = entry.Open();
                using var copy = new MemoryStream();
                manifestStream.CopyTo(copy);
                manifest = copy.ToArray();
            }
            using var json = System.Text.Json.JsonDocument.Parse(manifest);
            // Only a top-level object with a string Name property gives a name. Any other shape
            // returns null.
            return json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   json.RootElement.TryGetProperty("Name", out var value) &&
                   value.ValueKind == System.Text.Json.JsonValueKind.String
                   ? value.GetString() : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or
            UnauthorizedAccessException or System.Text.Json.JsonException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts JurassicWarWin11.exe through the shell, with the game folder as working directory and
    /// the launch language passed after --language. ArgumentList handles quoting of the value.
    /// </summary>
    internal static System.Diagnostics.ProcessStartInfo CreateGameStartInfo(string game) =>
        new(Path.Combine(game, "JurassicWarWin11.exe"))
        {
            WorkingDirectory = game,
            UseShellExecute = true,
            ArgumentList =
            {
                "--language",
                EditorLocalization.GameLaunchLanguage(game, out _)
            }
        };

    /// <summary>Answers the film prompt instead of a message box when set.</summary>
    internal Func<long, MessageBoxResult>? ExportFilmsDecision { get; set; }

    private async void ExportDocument_Click(object sender, RoutedEventArgs e)
    {
        // Both locals are filled inside the PrepareDeployment callback and read after it returns.
        // exported stays null when the author cancels the save dialog or the film prompt.
        List<string> coopNotes = [];
        string? exported = null;

        try
        {
            bool campaign = CampaignActive;
            CustomCampaignWindow? studio = _campaignWorkspace;
            string revision = campaign
                ? (await studio!.GuideSnapshotAsync(CancellationToken.None).ConfigureAwait(true)).Revision
                : "";
            string? prepared = await PrepareDeployment(save: false, async source =>
            {
                SaveFileDialog dialog = new()
                {
                    Filter = "Custom content package|*.zip",
                    DefaultExt = ".zip",
                    FileName = Path.GetFileNameWithoutExtension(source) + ".zip"
                };
                if (dialog.ShowDialog(this) != true) return;

                // The destination is validated before any film sizing or export work starts.
                CustomContentDeployment.ValidateExportDestination(source, dialog.FileName);
                long filmBytes = await Task.Run(() =>
                    CustomContentDeployment.FilmBytes(source));
                // The co-op notices are decided once and kept for the status line.
                coopNotes = Fix172Editor.CoopLimits
                    ? await Task.Run(() => CoopLimits172.CampaignFileNotes(source))
                    : [];
                LastExportCoopNotes172 = coopNotes;
                bool includeFilms = true;
                // The prompt appears only when there is film data, and ExportFilmsDecision answers
                // instead of a message box when it is set. For example, 3,145,728 bytes shows as
                // 3.0 MiB.
                if (filmBytes > 0)
                {
                    // Films are included unless the author declines them.
                    var decision = ExportFilmsDecision?.Invoke(filmBytes)
                        ?? MessageBox.Show(this,
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "This campaign has films ({0:F1} MiB). Include them in the package?",
                                filmBytes / 1048576.0) +
                        "\n\nYes: export with films (the Videos folder)." +
                        "\nNo: export without films (players then see no films)." +
                        "\nCancel: do not export." +
                        string.Concat(coopNotes.Select(n => "\n\n" + n)), "Export custom content",
                            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (decision == MessageBoxResult.Cancel) return;
                    includeFilms = decision == MessageBoxResult.Yes;
                }

                // Both the progress window's Cancel button and closing that window cancel the
                // export token.
                using var cancellation = new CancellationTokenSource();
                TextBlock status = new()
                {
                    Text = "Preparing artwork and audio…",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12)
                };
                ProgressBar progress = new()
                {
                    Height = 18,
                    IsIndeterminate = true,
                    Margin = new Thickness(0, 0, 0, 12)
                };
                Button cancel = new() { Content = "Cancel", Width = 90,
                    HorizontalAlignment = HorizontalAlignment.Right };
                StackPanel panel = new() { Margin = new Thickness(20) };
                panel.Children.Add(status);
                panel.Children.Add(progress);
                panel.Children.Add(cancel);
                Window progressWindow = new()
                {
                    Owner = this,
                    Title = "Export custom content",
                    Width = 460, Height = 210,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = panel
                };
                cancel.Click += (_, _) =>
                {
                    cancellation.Cancel();
                    cancel.IsEnabled = false;
                    status.Text = "Canceling export…";
                };
                progressWindow.Closing += (_, _) => cancellation.Cancel();
                var updates = new Progress<ContentExportProgress>(report =>
                {
                    // Reports that arrive after the progress window has closed are ignored.
                    if (!progressWindow.IsVisible) return;
                    progress.IsIndeterminate = false;
                    // Example: 52,428,800 of 104,857,600 bytes gives 50 and shows 50.0 / 100.0
                    // MiB. A zero total shows 0 instead of dividing by zero.
                    progress.Value = report.TotalBytes == 0
                        ? 0 : 100.0 * report.CompletedBytes / report.TotalBytes;
                    status.Text = $"{report.CompletedBytes / 1048576.0:F1} / " +
                                  $"{report.TotalBytes / 1048576.0:F1} MiB\n{report.FileName}";
                });
                progressWindow.Show();
                // The main window is disabled during the export. The finally block re-enables it
                // and closes the progress window whether the export completes, fails or is
                // cancelled.
                IsEnabled = false;
                try
                {
                    await Task.Run(() => CustomContentDeployment.Export(
                        source, dialog.FileName, cancellation.Token, updates,
                        includeFilms));
                }
                finally
                {
                    IsEnabled = true;
                    progressWindow.Close();
                }
                exported = dialog.FileName;
            });
            // A cancelled export ends in the empty OperationCanceledException handler below. A
            // null here means the author stopped earlier, so nothing is recorded.
            if (prepared == null || exported == null) return;
            if (campaign)
            {
                await studio!.GuideRecordDeliveryAsync(exported, "export", revision)
                    .ConfigureAwait(true);
            }
            StudioStatus.Text = "Exported " + Path.GetFileName(exported) +
                string.Concat(coopNotes.Select(n => " · " + n));
            // The exported package is checked for missing pictures too.
            await ReportMissingPictures167Async(prepared);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Cannot export",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    private void StudioGuide_Click(object sender, RoutedEventArgs e)
    {
        OpenEditorHelp(null);
    }

    private void CheckWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // Checks the campaign when one is active; otherwise validates the current map.
        if (CampaignActive)
        {
            _campaignWorkspace!.Check();
            return;
        }
        ValidateCurrentMap_Click(sender, e);
    }

    /// <summary>
    /// Spell and ability lookups use the open custom map's spell and tribe rules, passing null when
    /// no custom map info is loaded.
    /// </summary>
    private IEnumerable<WorldRules.Spell> EffectiveSpells(int unit, int originalTribe) =>
        WorldRules.EffectiveSpells(unit, originalTribe,
            _customMapInfo?.SpellRules, _customMapInfo?.TribeRules);

    private uint ComputeAbilityMask(int unit, int originalTribe, int maximumMp) =>
        WorldRules.ComputeAbilityMask(unit, originalTribe, maximumMp,
            _customMapInfo?.SpellRules, _customMapInfo?.TribeRules);

    /// <summary>
    /// The bool chooses the studio view: false for spells, true for tribes.
    /// </summary>
    private void OpenSpellStudio_Click(object sender, RoutedEventArgs e)
    {
        OpenWorldRulesStudio(false);
    }

    private void OpenTribeStudio_Click(object sender, RoutedEventArgs e)
    {
        OpenWorldRulesStudio(true);
    }

    /// <summary>
    /// Reads the referenced packs and keeps the pack object, the second item of each pair.
    /// </summary>
    private static CustomAssetPack.Definition[] RosterChoices(
        IReadOnlyList<AssetPackReference> references)
        => RosterChoices(AssetPackDependencies.ReadPacks(references)
            .Select(p => p.Item2).ToArray());

    // The independent assets of these packs, without identities that two packs share.
    private static CustomAssetPack.Definition[] RosterChoices(CustomAssetPack[] packs)
    {
        // Without the SharedIds flag, every independent asset is listed, repeats included. With
        // it, the list comes from UniqueIndependent.
        if (!Fix165.SharedIds)
        {
            return packs.SelectMany(p => p.Assets).Where(a => a.Independent).ToArray();
        }
        return Fix165.UniqueIndependent(packs).Values.ToArray();
    }

    private System.Windows.Media.ImageSource? WorldRulesAssetImage(int template, int tribe, Guid asset)
    {
        // Picks a representative sprite for the template and asset, then converts the Skia image
        // into a WPF image source. When no sprite is found, it returns null.
        SKImage? image = GetUnitSpriteImage(
            RepresentativeSpriteIndex(template, asset, false), (byte)tribe, asset);
        if (image != null)
        {
            return ImageSourceFromSkImage(image);
        }
        return null;
    }
}
