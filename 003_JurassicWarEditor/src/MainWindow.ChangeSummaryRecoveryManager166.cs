/*
 * Builds the editor's save-time change summary and several maintenance panes: crash-recovery
 * storage, earlier saved versions, storage folders, file-opening registration and diagnostics.
 * DescribeChanges compares a saved and a current map section by section, then compares scripted
 * events, asset packs and the remaining map info as JSON. ConfirmWhatChanged166 shows a summary
 * from WhatChangedSinceSave before Save, but only when the setting is on. The topic builders are
 * lazy iterators that produce nothing while their Fix166Robust flag is off. Their commands refresh
 * the History pane through HistoryRecovery_Click after they change recovery state. The storage
 * section's checkbox writes the same confirmChangesBeforeSave setting that is read at save time.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;
using WinForms = System.Windows.Forms;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>Plain-language changed areas for Save's confirmation.</summary>
    internal static string DescribeChanges(
        CustomMapFile saved, CustomMapFile current)
    {
        var changes = new List<string>();
        // Labels are matched to CustomMapFile.SectionNames by index, so they must stay in the same
        // order. Each label is translated before display.
        string[] sectionLabels =
        {
            "Scenario", "Game state", "Units, wildlife and buildings", "Items",
            "Object map", "Terrain", "Original events", "Background", "Movement map"
        };
        // Only indexes present in the name list and in both section arrays are compared, so a
        // section that exists on one side only is not reported.
        for (var i = 0;
            i < CustomMapFile.SectionNames.Length
            && i < saved.Sections.Length && i < current.Sections.Length;
            i++)
        {
            var before = saved.Sections[i];
            var after = current.Sections[i];
            // Identical sections are skipped, which keeps unchanged areas out of the summary.
            if (before.AsSpan().SequenceEqual(after))
            {
                continue;
            }
            // The OB section is compared as 96-byte records rather than bytes. Only whole records
            // within the shorter length count. With 200 bytes before and 192 after, the records at
            // 0 and 96 are compared and the trailing 8 bytes are not, so a change in length alone
            // reports 0 records.
            if (CustomMapFile.SectionNames[i] == "OB")
            {
                var records = 0;
                for (var b = 0; b + 96 <= Math.Min(before.Length, after.Length); b += 96)
                {
                    if (!before.AsSpan(b, 96).SequenceEqual(after.AsSpan(b, 96)))
                    {
                        records++;
                    }
                }
                changes.Add(EditorLocalization.Translate(sectionLabels[i])
                    + $" (OB): {records} records changed");
            }
            else
            {
                // Other sections count differing bytes over the shared prefix only. A section that
                // just grew reports the differences within the common length, not the added bytes.
                var bytes = 0;
                for (var b = 0; b < Math.Min(before.Length, after.Length); b++)
                {
                    if (before[b] != after[b])
                    {
                        bytes++;
                    }
                }
                changes.Add(EditorLocalization.Translate(sectionLabels[i])
                    + $" ({CustomMapFile.SectionNames[i]}): {bytes} bytes changed");
            }
        }
        // Events are keyed by Id and compared by their JSON text, so any field change in a trigger
        // with the same Id counts as changed. ToDictionary throws if one list holds the same Id
        // twice.
        var oldTriggers = (saved.Info.Triggers ?? new List<CustomMapFile.TriggerBox>())
            .ToDictionary(t => t.Id, t => JsonSerializer.Serialize(t));
        var newTriggers = (current.Info.Triggers ?? new List<CustomMapFile.TriggerBox>())
            .ToDictionary(t => t.Id, t => JsonSerializer.Serialize(t));
        // For example, old Ids {1,2} and new Ids {2,3}, with trigger 2 edited, give 1 added, 1
        // removed and 1 changed.
        var eventsAdded = newTriggers.Keys.Count(k => !oldTriggers.ContainsKey(k));
        var eventsRemoved = oldTriggers.Keys.Count(k => !newTriggers.ContainsKey(k));
        var eventsChanged = newTriggers.Count(p =>
            oldTriggers.TryGetValue(p.Key, out var before) && before != p.Value);
        if (eventsAdded + eventsRemoved + eventsChanged > 0)
        {
            changes.Add($"Scripted events: {eventsAdded} added, {eventsRemoved} removed, "
                + $"{eventsChanged} changed");
        }
        // A pack is identified by its name plus the first eight characters of its hash. A pack
        // whose hash changed under the same name therefore shows as one detached and one attached
        // entry. A hash shorter than eight characters throws.
        var oldPacks = (saved.Info.AssetPacks ?? new List<AssetPackReference>())
            .Select(p => p.Name + " " + p.Sha256[..8]).ToHashSet();
        var newPacks = (current.Info.AssetPacks ?? new List<AssetPackReference>())
            .Select(p => p.Name + " " + p.Sha256[..8]).ToHashSet();
        foreach (var added in newPacks.Except(oldPacks))
        {
            changes.Add("Asset pack attached: " + added);
        }
        foreach (var removed in oldPacks.Except(newPacks))
        {
            changes.Add("Asset pack detached: " + removed);
        }
        // The remaining map info is compared as top-level JSON properties. Sections, triggers,
        // packs and editor data are excluded because they are reported elsewhere in this method,
        // while ModifiedUtc, Version and Rules are not reported at all.
        var oldJson = JsonSerializer.SerializeToNode(saved.Info)!.AsObject();
        var newJson = JsonSerializer.SerializeToNode(current.Info)!.AsObject();
        var ignored = new HashSet<string>(StringComparer.Ordinal)
        {
            "Sections", "ModifiedUtc", "Triggers", "AssetPacks", "Editor", "Version", "Rules"
        };
        // Keys from both sides are united, so a property present on only one side compares against
        // null and is reported. Only property names are listed, never their values.
        var changedPropertyNames = oldJson.Select(p => p.Key)
            .Union(newJson.Select(p => p.Key))
            .Where(k => !ignored.Contains(k)
                && !JsonNode.DeepEquals(oldJson[k], newJson[k]))
            .ToArray();
        if (changedPropertyNames.Length > 0)
        {
            changes.Add("Map details and rules: " + string.Join(", ", changedPropertyNames));
        }
        // The Editor node holds the studio project data: stamps, guides, layers.
        if (!JsonNode.DeepEquals(oldJson["Editor"], newJson["Editor"]))
        {
            changes.Add("Studio project data (stamps, guides, layers)");
        }
        // Lines are joined with newlines for the message box. An empty list yields the fixed
        // no-changes text instead.
        return changes.Count == 0
            ? "No changes since the saved file."
            : string.Join("\n", changes);
    }

    /// <summary>Save-time confirmation: what changed since the file
    /// on disk, so a wrongly moved tile never disappears into the file
    /// unseen.</summary>
    private bool ConfirmWhatChanged166()
    {
        // Returning true lets Save go ahead without asking. That happens when the settings store
        // feature is off, or when the setting holds anything other than the exact string on,
        // including when it is missing.
        if (!Fix166Robust.SettingsStore
            || JurassicWar.Core.Formats.StudioSettingsFile.GetString(
                SettingsPath, "confirmChangesBeforeSave") != "on")
        {
            return true;
        }
        string? summary;
        try
        {
            summary = WhatChangedSinceSave();
        }
        catch (Exception error) when (WorkspaceStorageError(error))
        {
            // A missing, locked or damaged saved file should not block saving;
            // say the comparison is unavailable and write normally.
            summary = "The saved file could not be read for a comparison: " + error.Message;
        }
        // A null summary is taken as nothing to show, and Save proceeds without a dialog.
        if (summary == null)
        {
            return true;
        }
        // Only Yes returns true; choosing No or closing the box cancels this Save.
        return MessageBox.Show(this, "Save these changes?\n\n" + summary,
            "What changed", MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;
    }

    /// <summary>Crash-recovery maintenance: storage size, cleanup
    /// and per-copy actions.</summary>
    private IEnumerable<SupportTopic> RecoveryManagerTopics166(
        string recoveryFolder, IReadOnlyList<FileInfo> recoveries)
    {
        // Because this is an iterator, nothing here runs, including the folder measurement, until
        // the caller enumerates the topics.
        if (!Fix166Robust.RecoveryHousekeeping)
        {
            yield break;
        }
        // Size is shown in MiB by dividing by 1,048,576, so 3,145,728 bytes displays as 3.0 MiB.
        var folderBytes = RecoveryAssetStore.FolderBytes(recoveryFolder);
        var kept = RecoveryAssetStore.ReadKept(recoveryFolder);
        // Copies of closed sessions — every one can only be stale.
        var stale = recoveries
            .Where(f =>
            {
                // A file whose session id cannot be read is left out. So are the current session's
                // own copy and any session still running in another window, which leaves only
                // copies from ended sessions.
                var id = RecoverySessionId(f.FullName);
                return id != null
                    && id != RecoverySessionId(_recoveryPath)
                    && !RecoverySessionRunning(id);
            })
            .ToArray();
        // CrashedCopyLifetime is printed with F0, which rounds to whole days, so 13.6 days would
        // read as 14.
        yield return new SupportTopic("Crash recovery",
            "Recovery storage",
            $"{folderBytes / 1_048_576.0:F1} MiB · {stale.Length} copies from closed sessions",
            // Housekeeping (ExpireAndPrune) goes by each copy's last write, whether or not it was offered.
            ($"Recovery copies of sessions that closed without saving are kept for "
                + $"{RecoveryAssetStore.CrashedCopyLifetime.TotalDays:F0} days, then removed (unless kept). ")
            + "Pack copies that no recovery file uses any more are removed too. "
            + $"Kept: {kept.Count}.\nStorage: {recoveryFolder}",
            [
                Command("Clean up recovery now", () => CleanUpRecovery166(recoveryFolder)),
                Command("Open recovery folder", () => OpenFolder166(recoveryFolder))
            ]);
    }

    /// <summary>Per-copy actions for the recovery History pane.</summary>
    private SupportAction[] RecoveryFileCommands166(string path)
    {
        // With housekeeping off, the pane shows no per-copy buttons.
        if (!Fix166Robust.RecoveryHousekeeping)
        {
            return Array.Empty<SupportAction>();
        }
        // The keep list is read from the folder of this session's recovery file, not from the
        // folder of path, so both are expected to be the same recovery folder.
        var folder = Path.GetDirectoryName(_recoveryPath)!;
        var name = Path.GetFileName(path);
        // kept is read once, when the commands are built. The toggle writes the opposite of that
        // snapshot and then rebuilds the pane, so the button label and state are read afresh.
        var kept = RecoveryAssetStore.ReadKept(folder).Contains(name);
        return new[]
        {
            Command(kept ? "Don't keep (allow expiry)" : "Keep (never expire)", () =>
            {
                try
                {
                    RecoveryAssetStore.SetKept(folder, name, !kept);
                    HistoryRecovery_Click(this, new RoutedEventArgs());
                }
                catch (Exception error) when (WorkspaceStorageError(error))
                {
                    MessageBox.Show(this, error.Message, "Recovery");
                }
            }),
            Command("Delete this recovery copy", () =>
            {
                // Deletion cannot be undone, so nothing is touched unless the user answers Yes.
                if (MessageBox.Show(this, "Delete this recovery copy? "
                        + "It cannot be restored afterwards.\n\n" + path,
                        "Delete recovery copy", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                try
                {
                    // The pool of referenced packs is captured before the pair is removed.
                    RecoveryAssetStore.DeleteRecoveryFile(path,
                        _assetPackSources.Values.Concat(
                            (_customMapInfo?.AssetPacks
                                ?? new List<AssetPackReference>())
                            .Select(r => r.SourcePath))
                        .ToArray());
                    // After a successful delete, the History pane is rebuilt so the removed copy
                    // disappears from the list.
                    StudioStatus.Text = "Recovery copy deleted.";
                    HistoryRecovery_Click(this, new RoutedEventArgs());
                }
                catch (Exception error) when (WorkspaceStorageError(error))
                {
                    MessageBox.Show(this, error.Message, "Recovery");
                }
            })
        };
    }

    /// <summary>Housekeeping that reports what it freed.
    /// The referenced pool is captured before the pairs are touched.</summary>
    private void CleanUpRecovery166(string folder)
    {
        // Size is measured before and after cleanup so the status can report the difference,
        // computed in bytes and shown in MiB.
        var before = RecoveryAssetStore.FolderBytes(folder);
        // ExpireAndPrune returns false when it could not finish. The status then blames another
        // studio window writing copies and shows no freed figure.
        var complete = RecoveryAssetStore.ExpireAndPrune(folder,
            _assetPackSources.Values.Concat(
                (_customMapInfo?.AssetPacks
                    ?? new List<AssetPackReference>())
                .Select(r => r.SourcePath)).ToArray());
        var freed = before - RecoveryAssetStore.FolderBytes(folder);
        StudioStatus.Text = complete
            ? $"Recovery cleaned up: {freed / 1_048_576.0:F1} MiB freed."
            : "Another World Studio window is writing recovery copies. "
                + "Try again in a moment.";
    }

    /// <summary>Earlier-version restore: one row per kept copy with
    /// what World Studio remembers changing since the file on disk. Restore
    /// does not overwrite the current file; it writes a copy and opens it.</summary>
    private IEnumerable<SupportTopic> FileHistoryTopics166()
    {
        // With the file history feature off, no rows are produced.
        if (!Fix166Robust.FileHistory)
        {
            yield break;
        }
        // With no file open, the list is capped at 20 entries; with a file open,
        // at five.
        var history = _customMapPath == null
            ? StudioFileHistory.List(null).Take(20).ToArray()
            : StudioFileHistory.List(_customMapPath).Take(5).ToArray();
        if (_customMapPath == null)
        {
            history = StudioFileHistory.List(null).Take(20).ToArray();
        }
        foreach (var version in history)
        {
            var captured = version;
            // The row title is the original file's name, or the kept copy's own name when no
            // source was recorded. Size is shown in KiB, so 51,200 bytes reads as 50 KiB.
            yield return new SupportTopic("Earlier saved versions",
                Path.GetFileName(version.Source.Length > 0
                    ? version.Source : version.File.Name),
                $"Saved {version.File.LastWriteTime:g} · {version.File.Length / 1024d:F0} KiB",
                $"An earlier saved version kept by World Studio.\nOriginal file: {version.Source}\nKept copy: {version.File.FullName}\nRestore places it beside the original under a new name and opens it; your current file is not changed.",
                [Command("Restore beside the original and open",
                    () => RestoreEarlierVersion166(captured))]);
        }
        // The summary row comes after the version rows and only when a file is open. A storage
        // error replaces the summary with its message rather than hiding the row, while a null
        // summary adds no row.
        if (_customMapPath != null)
        {
            string? summary;
            try
            {
                summary = WhatChangedSinceSave();
            }
            catch (Exception error) when (WorkspaceStorageError(error))
            {
                summary = error.Message;
            }
            if (summary != null)
            {
                yield return new SupportTopic("Earlier saved versions",
                    "What changed since the saved file", SupportDocumentName,
                    summary,
                    [Command("Refresh", () => HistoryRecovery_Click(
                        this, new RoutedEventArgs()))]);
            }
        }
    }

    /// <summary>
    /// RestoreBeside writes the kept copy beside its original under a new name and returns that
    /// path, which is then opened through OpenRecent. A storage error stops before anything is
    /// opened and is shown in a message box.
    /// </summary>
    private void RestoreEarlierVersion166(StudioFileHistory.Version version)
    {
        try
        {
            var restored = StudioFileHistory.RestoreBeside(version);
            StudioStatus.Text = "Earlier version restored as " + Path.GetFileName(restored);
            OpenRecent(restored);
        }
        catch (Exception error) when (WorkspaceStorageError(error))
        {
            MessageBox.Show(this, error.Message, "Restore earlier version");
        }
    }

    private static void OpenFolder166(string folder)
    {
        try
        {
            // The folder is created first, so Explorer opens an empty folder rather than failing
            // on one that has not been written yet. The path is quoted so that spaces survive as a
            // single argument.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException or Win32Exception)
        {
            // Failures are only logged, so on error the button simply does nothing visible.
            StudioLog.Note("A folder could not be opened", error);
        }
    }

    /// <summary>Every place World Studio writes, with its current size.
    /// The settings folder root is measured separately; the rest walk
    /// their files.</summary>
    internal static IReadOnlyList<(string Title, string Path, long Bytes)>
        StorageFolders166()
    {
        // Each entry pairs a title with a path. The Path == root test is an ordinal string
        // comparison, so only the entry that uses root itself is sized with SettingsRootBytes, and
        // every other entry uses RecoveryAssetStore.FolderBytes.
        var root = JurassicWar.Core.Formats.StudioFolders.SettingsFolder;
        return new (string Title, string Path)[]
        {
            ("Settings and recent worlds", root),
            ("Recovery (crash copies and their packs)",
                JurassicWar.Core.Formats.StudioFolders.RecoveryFolder),
            ("Asset and audio drafts",
                Path.Combine(JurassicWar.Core.Formats.StudioFolders.RecoveryFolder, "AssetDrafts")),
            ("Spell animation drafts",
                Path.Combine(JurassicWar.Core.Formats.StudioFolders.RecoveryFolder,
                    "SpellAnimations")),
            ("Earlier saved versions", JurassicWar.Core.Formats.StudioFolders.BackupsFolder),
            ("Crash logs", JurassicWar.Core.Formats.StudioFolders.CrashFolder),
            ("Diagnostic notes", JurassicWar.Core.Formats.StudioFolders.DiagnosticsFolder),
            ("Creation guide progress", Path.Combine(root, "CreationGuides")),
            ("Downloaded pack cache", Path.Combine(root, "AssetPacks"))
        }
        .Select(f => (f.Title, f.Path,
            f.Path == root ? SettingsRootBytes(root) : RecoveryAssetStore.FolderBytes(f.Path)))
        .ToArray();
    }

    /// <summary>
    /// Fills panel with storage rows, the recovery cleanup button, the save-confirmation checkbox,
    /// and the diagnostics and file-opening controls. The caller supplies text and button to add
    /// lines and buttons to the same pane.
    /// </summary>
    private void AddStorageSection166(
        StackPanel panel, Window window,
        Action<string, bool> text, Action<string, Action> button)
    {
        // Without the settings store feature, the whole section stays empty.
        if (!Fix166Robust.SettingsStore)
        {
            return;
        }
        foreach (var folder in StorageFolders166())
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var open = new Button
            {
                Content = "Open folder",
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(8, 0, 0, 0)
            };
            // Each row keeps its own path for its click handler.
            var captured = folder.Path;
            open.Click += (_, _) => OpenFolder166(captured);
            // The button is docked right and added before the text block, so the text, as the
            // DockPanel's last child, fills the remaining width.
            DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(open);
            row.Children.Add(new TextBlock
            {
                Text = EditorLocalization.Translate(folder.Title)
                    + $": {folder.Bytes / 1_048_576.0:F1} MiB",
                TextWrapping = TextWrapping.Wrap,
                ToolTip = folder.Path,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(row);
        }
        if (JurassicWar.Core.Formats.StudioFolders.Portable)
        {
            text(
                "Portable mode: portable.txt beside the studio keeps all of these " +
                "in its UserData folder.", false);
        }
        button("Clean up recovery now", () => CleanUpRecovery166(
            JurassicWar.Core.Formats.StudioFolders.RecoveryFolder));
        // The checkbox starts from, and writes on each click, the confirmChangesBeforeSave key
        // that ConfirmWhatChanged166 checks at save time. Only a checked box stores on.
        var confirm = new CheckBox
        {
            Content = "Show what changed before Save",
            IsChecked = JurassicWar.Core.Formats.StudioSettingsFile.GetString(
                SettingsPath, "confirmChangesBeforeSave") == "on",
            Margin = new Thickness(0, 8, 0, 4)
        };
        confirm.Click += (_, _) =>
        {
            try
            {
                JurassicWar.Core.Formats.StudioSettingsFile.Set(
                    SettingsPath, "confirmChangesBeforeSave",
                    confirm.IsChecked == true ? "on" : "off");
            }
            catch (Exception error) when (WorkspaceStorageError(error))
            {
                MessageBox.Show(window, error.Message, "Editor preferences");
            }
        };
        panel.Children.Add(confirm);
        text("Diagnostics (stay on this computer)", true);
        text(
            "A diagnostics bundle is a zip with the studio version, Windows, language, " +
            "game build, recent crash logs and notes, settings and the recovery folder " +
            "listing. Personal folder names are masked. Nothing is sent anywhere.", false);
        button("Save diagnostics bundle…", () => SaveDiagnosticsBundle166(window));
        button("Open crash logs", () => OpenFolder166(
            JurassicWar.Core.Formats.StudioFolders.CrashFolder));
        text("Updates (no internet)", true);
        text(
            "World Studio never connects to the internet. To check a downloaded package, " +
            "choose its zip or the JurassicWar.Editor.dll in its folder: the studio compares its " +
            "version with this one.", false);
        button("Check a downloaded package…", () => CheckPackageVersion166(window));
        var exe = Path.Combine(AppContext.BaseDirectory, "JurassicWar.Editor.exe");
        string? registered = null;
        // registered stays null both when nothing is registered and when reading fails. In both
        // cases no file-opening text or buttons are added.
        try
        {
            registered = FileAssociationService.RegisteredCommand();
        }
        catch (Exception error) when (error is SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // Without access to the registration there is nothing to report.
        }
        if (registered != null)
        {
            // IsStale compares the registered command with this folder's exe path. A stale
            // registration also gets the repair button, while removal is offered whenever any
            // registration exists.
            text(FileAssociationService.IsStale(exe, registered)
                ? "Double-click file opening is registered to another World Studio folder: "
                    + registered
                : "Double-click file opening is registered to this World Studio.", false);
            if (FileAssociationService.IsStale(exe, registered))
            {
                button("Repair file opening (use this folder)", () =>
                {
                    try
                    {
                        FileAssociationService.Register(exe);
                        MessageBox.Show(window, "File opening now uses this World Studio.",
                            "File opening");
                    }
                    catch (Exception error) when (error is IOException
                        or UnauthorizedAccessException or SecurityException)
                    {
                        MessageBox.Show(window, error.Message, "File opening");
                    }
                });
            }
            button("Remove file opening registration", () =>
            {
                // Unregistering asks first, and only Yes proceeds.
                if (MessageBox.Show(window,
                        "Remove World Studio's double-click file opening for this Windows user? "
                        + "Your documents are not changed; choose Set up double-click file "
                        + "opening to register again.",
                        "File opening", MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                try
                {
                    FileAssociationService.Unregister();
                    MessageBox.Show(window,
                        "World Studio's file opening registration was removed.",
                        "File opening");
                }
                catch (Exception error) when (error is IOException
                    or UnauthorizedAccessException or SecurityException)
                {
                    MessageBox.Show(window, error.Message, "File opening");
                }
            });
        }
    }

    // Diagnostics bundle: one zip with the studio's notes and logs.
    // Nothing is sent anywhere — saving it is the user's act.
    private void SaveDiagnosticsBundle166(Window owner)
    {
        // The suggested file name is stamped with the local date and time, down to the minute.
        var dialog = new SaveFileDialog
        {
            Filter = "Diagnostics bundle|*.zip",
            DefaultExt = ".zip",
            FileName = $"WorldStudio-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.zip"
        };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }
        try
        {
            // WriteBundle receives the text from BuildSupportDiagnostics and returns a file count,
            // which the status line reports along with the chosen path.
            var count = StudioLog.WriteBundle(dialog.FileName, BuildSupportDiagnostics());
            StudioStatus.Text = $"Diagnostics bundle saved ({count} files): "
                + dialog.FileName;
        }
        catch (Exception error) when (WorkspaceStorageError(error))
        {
            MessageBox.Show(owner, error.Message, "Diagnostics bundle");
        }
    }
}
