/*
 * Builds the prefab tool window over the open map and keeps the recent-documents history, which is
 * shown both as a menu and as preview cards. The prefab window loads the stored prefabs, saves the
 * current map selection under a name, deletes entries, and hands a chosen prefab to placement
 * before closing itself. Recent history is read from a size-capped JSON file and written back
 * either directly or under a settings lock that re-reads the file and applies the same change to
 * it. RefreshRecentDocuments rebuilds the menu and cards, starts preview loading and queues
 * background existence checks whose cached results later patch or rebuild that UI on the
 * dispatcher. Storage exceptions of the kinds WorkspaceStorageError accepts become a visible
 * warning instead of propagating.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using Microsoft.Win32;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace JurassicWar.Editor;

public partial class MainWindow
{
/// <summary>
/// Only one prefab window exists at a time; _prefabWindow166 holds it until its Closed handler
/// clears the field. The window is refused while no map is open or a campaign is active.
/// </summary>
private void OpenPrefabs166()
{
    if (_currentMap is null || CampaignActive) { FeatureStatus166("Open a map first."); return; }
    if (_prefabWindow166 is not null) { _prefabWindow166.Activate(); return; }

    List<MapPrefab166> prefabs;
    // An InvalidOperationException from loading is shown in a message box and no window opens;
    // other exception types propagate to the caller.
    try { prefabs = LoadPrefabs166(); }
    catch (InvalidOperationException exception)
    {
        MessageBox.Show(this, exception.Message, "Prefabs", MessageBoxButton.OK);
        return;
    }

    var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12) };
    var bottom = new System.Windows.Controls.StackPanel();
    // Despite its variable name, this panel, which holds the note and the save row, docks at the
    // top.
    System.Windows.Controls.DockPanel.SetDock(bottom, System.Windows.Controls.Dock.Top);
    root.Children.Add(bottom);

    bottom.Children.Add(StudioUi.Note("Select a region on the map (terrain area, object area or a group), name it and save it. Prefabs are kept for every map."));
    var save = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
    var saveButton = new System.Windows.Controls.Button { Content = "Save selection as prefab", Margin = new System.Windows.Thickness(6, 0, 0, 0) };
    System.Windows.Controls.DockPanel.SetDock(saveButton, System.Windows.Controls.Dock.Right);
    // The text box is added after the right-docked button, so as the save row's last child it
    // fills the remaining width.
    var name = new System.Windows.Controls.TextBox
    {
        Text = "Prefab",
        ToolTip = "The prefab's name."
    };
    save.Children.Add(saveButton);
    save.Children.Add(name);
    bottom.Children.Add(save);

    // Fixed docking order keeps the list above the Place and Delete row.
    var message = StudioUi.Note("", 6);
    System.Windows.Controls.DockPanel.SetDock(message, System.Windows.Controls.Dock.Bottom);
    root.Children.Add(message);
    var placeRow = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
    System.Windows.Controls.DockPanel.SetDock(placeRow, System.Windows.Controls.Dock.Bottom);
    root.Children.Add(placeRow);
    var placeButton = new System.Windows.Controls.Button
    {
        Content = "Place on map",
        ToolTip = "Click the map where its top-left tile should go. Escape cancels."
    };
    var deleteButton = new System.Windows.Controls.Button
    {
        Content = "Delete",
        Margin = new System.Windows.Thickness(6, 0, 0, 0)
    };
    placeRow.Children.Add(placeButton);
    placeRow.Children.Add(deleteButton);

    // Added last, the list fills the space left between the top panel and the two bottom-docked
    // rows.
    var list = new System.Windows.Controls.ListBox { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
    root.Children.Add(list);
    var resultMessage = message;

    // Reassigns the captured prefabs local, so the place and delete handlers index the same
    // freshly loaded list whose order matches list.Items.
    System.Action refresh = () =>
    {
        prefabs = LoadPrefabs166();
        list.Items.Clear();
        foreach (var prefab in prefabs) list.Items.Add($"{prefab.Name}   {prefab.Width} × {prefab.Height}");
    };

    saveButton.Click += (_, _) =>
    {
        try
        {
            // A missing selection throws here and is reported in the message line by the catch
            // below. The prefab is captured with a placeholder name and renamed next.
            var prefab = CapturePrefab166("Prefab", SelectionBounds166() ?? throw new InvalidOperationException("Select a region on the map first."));
            // A blank name falls back to "Prefab"; otherwise it is trimmed, so "  Bridge " is
            // stored as "Bridge".
            prefab.Name = string.IsNullOrWhiteSpace(name.Text) ? "Prefab" : name.Text.Trim();
            // Counts case-insensitive matches in the list as last loaded. For example, an existing
            // "bridge" and a new "Bridge" give replaced = 1, and the replacement message is shown.
            int replaced = prefabs.Count(existing => string.Equals(existing.Name, prefab.Name, StringComparison.OrdinalIgnoreCase));
            // Saved under the library's lock, so prefabs another window saved meanwhile are kept;
            // refresh re-reads what was stored.
            SavePrefabToLibrary167(prefabs, prefab);
            refresh();
            resultMessage.Text = replaced == 0 ? "Saved." : $"Replaced {replaced} prefab with the same name.";
        }
        catch (Exception exception) { resultMessage.Text = exception.Message; }
    };

    // Shared by the Place button and a double-click on the list.
    System.Action placeSelection = () =>
    {
        if (list.SelectedIndex < 0)
        {
            resultMessage.Text = "Choose a prefab first.";
            return;
        }
        // Any exception, whether from indexing or from starting placement, reports the same
        // message and leaves the window open.
        try { BeginPrefabPlacement166(prefabs[list.SelectedIndex]); }
        catch
        {
            resultMessage.Text = "Choose a prefab first.";
            return;
        }
        // The close is queued on the dispatcher so it runs after the current click or double-click
        // handler returns. The null-conditional covers a window that has already closed.
        Dispatcher.BeginInvoke(new Action(() => _prefabWindow166?.Close()));
    };
    placeButton.Click += (_, _) => placeSelection();
    list.MouseDoubleClick += (_, _) => placeSelection();

    deleteButton.Click += (_, _) =>
    {
        if (list.SelectedIndex < 0) return;
        // refresh runs even after a failed delete, so the list shows what is actually stored.
        try { DeletePrefabFromLibrary167(prefabs, prefabs[list.SelectedIndex]); }
        catch (Exception exception) { resultMessage.Text = exception.Message; }
        refresh();
    };

    // Fills the list before the window is shown.
    refresh();
    _prefabWindow166 = new StudioToolWindow
    {
        Title = "Prefabs",
        Owner = this,
        Content = root,
        Width = 460,
        Height = 480,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };
    // Clearing the field lets the next OpenPrefabs166 call build a fresh window.
    _prefabWindow166.Closed += (_, _) => _prefabWindow166 = null;
    _prefabWindow166.Show();
}

/// <summary>
/// Used as a catch filter: these exception types count as storage problems, and any other type
/// passes through uncaught.
/// </summary>
private static bool WorkspaceStorageError(Exception ex) =>
    ex is IOException or InvalidDataException or UnauthorizedAccessException
        or System.Text.Json.JsonException or ArgumentException or NotSupportedException;

/// <summary>
/// Only the latest warning is kept, so each call overwrites the previous text. The status and badge
/// controls are null-checked because they may not exist yet, and logging happens only when
/// DiagnosticLogs is set.
/// </summary>
private void WorkspaceStorageWarning(string text, Exception ex)
{
    _workspaceServiceWarning = text + ": " + ex.Message;
    if (WorkspaceServiceStatus is not null)
    {
        WorkspaceServiceStatus.Text = _workspaceServiceWarning;
        WorkspaceServiceStatus.Visibility = Visibility.Visible;
    }
    if (WorkspaceServiceBadge is not null)
    {
        WorkspaceServiceBadge.ToolTip = _workspaceServiceWarning;
        WorkspaceServiceBadge.Visibility = Visibility.Visible;
    }
    if (Fix166Robust.DiagnosticLogs) StudioLog.Note("Storage warning: " + text, ex);
}

/// <summary>
/// Rebuilds the history from disk. A missing file leaves it empty. A file over 65536 bytes throws,
/// which the outer catch turns into a warning, again leaving the list empty.
/// </summary>
private void ReadRecentDocuments()
{
    _recentDocuments.Clear();
    try
    {
        if (!File.Exists(RecentPath)) return;
        var info = new FileInfo(RecentPath);
        if (info.Length > 65536) throw new InvalidDataException("Recent-world history is too large.");
        // A JSON null deserializes to null, and the empty collection expression covers that case.
        foreach (string path in System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RecentPath)) ?? [])
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            try
            {
                // Each entry is normalized to a full path and kept only if its extension, compared
                // in lower case, is .jwmap or .jwcampaign. An entry that GetFullPath rejects is
                // skipped by the inner catch, and the remaining entries are still read.
                string full = Path.GetFullPath(path);
                string extension = Path.GetExtension(full).ToLowerInvariant();
                if (extension is not ".jwmap" and not ".jwcampaign") continue;
                if (!_recentDocuments.Contains(full, StringComparer.OrdinalIgnoreCase)) _recentDocuments.Add(full);
                // Stops at 12 distinct entries; a file listing 20 valid paths keeps the first 12.
                if (_recentDocuments.Count == 12) break;
            }
            catch (Exception exception) when (WorkspaceStorageError(exception)) { }
        }
    }
    catch (Exception exception) when (WorkspaceStorageError(exception))
    {
        WorkspaceStorageWarning("Recent worlds could not be read", exception);
    }
}

/// <summary>
/// Has two modes. With no change, or with SettingsStore off, the in-memory list is written as is.
/// Otherwise the change runs against a fresh read of the file inside the lock, so entries written
/// by another instance are kept.
/// </summary>
private void SaveRecentDocuments(Action<List<string>>? change = null)
{
    try
    {
        if (!Fix166Robust.SettingsStore || change == null)
        {
            AtomicFile.WriteAllBytes(RecentPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(_recentDocuments));
            return;
        }
        // The change is applied to the history re-read inside the settings lock.
        StudioSettingsFile.WithLock(RecentPath, () =>
        {
            // Unlike ReadRecentDocuments, this re-read does not normalize paths or filter
            // extensions. Only blank entries and case-insensitive duplicates are dropped, and a
            // file over 65536 bytes contributes nothing.
            var merged = new List<string>();
            try
            {
                if (File.Exists(RecentPath))
                {
                    var info = new FileInfo(RecentPath);
                    if (info.Length <= 65536)
                        foreach (string path in System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RecentPath)) ?? [])
                            if (!string.IsNullOrWhiteSpace(path) && !merged.Contains(path, StringComparer.OrdinalIgnoreCase)) merged.Add(path);
                }
            }
            catch (Exception exception) when (WorkspaceStorageError(exception)) { merged = new List<string>(_recentDocuments); }
            // If the re-read threw a storage error, merged starts as a copy of the in-memory list,
            // and the change is applied to that copy instead.
            change!(merged);
            // Trims to 12 entries: with 15, the three from index 12 onward are removed.
            if (merged.Count > 12) merged.RemoveRange(12, merged.Count - 12);
            AtomicFile.WriteAllBytes(RecentPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(merged));
            // The in-memory list is replaced by exactly what was written, so later refreshes show
            // the merged result.
            _recentDocuments.Clear();
            _recentDocuments.AddRange(merged);
        }, 3000);
    }
    catch (Exception exception) when (WorkspaceStorageError(exception))
    {
        WorkspaceStorageWarning("Recent history could not be updated", exception);
    }
}

/// <summary>
/// A path with no cached result counts as available until a check records otherwise.
/// </summary>
private bool RecentAvailable(string path) =>
    !_recentAvailability.TryGetValue(path, out var state) || state.Available;

/// <summary>
/// Iterates a copy of the history. Paths already being checked are skipped. Without recheck, any
/// cached path is skipped. With recheck, only entries checked at least RecentRecheckAge ago are
/// retried. Paths never checked are always queued.
/// </summary>
private void CheckRecentAvailability(bool recheck = false)
{
    var now = DateTime.UtcNow;
    foreach (string path in _recentDocuments.ToArray())
    {
        if (_recentChecking.Contains(path)) continue;
        // Cached results are reused; a recheck only refreshes entries older
        // than RecentRecheckAge.
        if (_recentAvailability.TryGetValue(path, out var state)
            && (!recheck || now - state.Checked < RecentRecheckAge)) continue;
        _recentChecking.Add(path);
        // File.Exists runs on a pool thread. The continuation marshals back through
        // Dispatcher.InvokeAsync, so the set, the cache and the UI are only touched on the
        // dispatcher thread.
        Task.Run(() => File.Exists(path)).ContinueWith(check => Dispatcher.InvokeAsync(() =>
        {
            // The in-flight marker is removed before the cancellation test, so a cancelled check
            // does not block a later one.
            _recentChecking.Remove(path);
            if (_recentPreviewCancellation.IsCancellationRequested) return;
            // A faulted or cancelled check counts as unavailable.
            bool available = check.Status == TaskStatus.RanToCompletion && check.Result;
            // Compares against the state before storing. An unchecked path found missing counts as
            // changed (it was presumed available), while an unchecked path found present does not
            // trigger a redraw.
            bool changed = RecentAvailable(path) != available;
            _recentAvailability[path] = (available, DateTime.UtcNow);
            if (changed && _recentDocuments.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                // A file becoming available rebuilds the whole UI, while one going missing is
                // patched in place. The rebuild's own check skips cached paths, so it does not
                // loop.
                if (available) RefreshRecentDocuments();
                else MarkRecentDocumentUnavailable(path);
            }
        }), TaskScheduler.Default);
    }
}

/// <summary>
/// Finds menu items by their ToolTip path and cards by the view stored in their Tag, comparing
/// case-insensitively, and greys them out without a full rebuild.
/// </summary>
private void MarkRecentDocumentUnavailable(string path)
{
    if (RecentDocumentsMenu is null || RecentDocumentsPanel is null) return;
    foreach (System.Windows.Controls.MenuItem item in RecentDocumentsMenu.Items.OfType<System.Windows.Controls.MenuItem>())
        if (string.Equals(item.ToolTip as string, path, StringComparison.OrdinalIgnoreCase))
        {
            item.IsEnabled = false;
            item.Header = Path.GetFileName(path) + " · unavailable";
        }
    foreach (System.Windows.Controls.Button child in RecentDocumentsPanel.Children.OfType<System.Windows.Controls.Button>())
        if (child.Tag is RecentWorldCardView view && string.Equals(view.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            view.Image.Source = null;
            view.Detail.Text = "Saved document";
            view.Status.Text = "File unavailable · right-click to remove";
            view.Status.ToolTip = view.Status.Text;
            view.Placeholder.Text = "Preview unavailable";
            view.Placeholder.Visibility = Visibility.Visible;
            // Open and Show in folder are disabled, but Remove stays enabled so the shortcut can
            // still be dropped.
            view.Open.IsEnabled = view.Folder.IsEnabled = false;
            // The automation name is updated to include the new status, so assistive tools read
            // the unavailable state.
            AutomationProperties.SetName(child, "Continue " + Path.GetFileNameWithoutExtension(path) + ", " + view.Status.Text);
        }
}

private void RecentSearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The guard covers text changes raised while the panel does not exist yet.
        if (RecentDocumentsPanel is null) return;
        RefreshRecentDocuments();
    }

private void RefreshRecentWorlds_Click(object sender, System.Windows.RoutedEventArgs e)
{
    // Drop the preview library and the cached availability so both are
    // rebuilt on the next refresh.
    _recentPreviewLibrary = null; _recentAvailability.Clear();
    RefreshRecentDocuments(); UpdateCompatibilityStatus();
}

/// <summary>
/// Removing from the in-memory list first means the direct-write mode of SaveRecentDocuments also
/// saves the list without this path.
/// </summary>
private void RemoveRecentDocument(string path)
{
    _recentDocuments.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
    // The same change is applied to the history re-read inside the settings
    // lock, so entries written by another instance are kept.
    SaveRecentDocuments(list => list.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)));
    RefreshRecentDocuments();
}

private void ClearRecentWorlds_Click(object sender, System.Windows.RoutedEventArgs e)
{
    // Clearing in memory first covers the direct-write mode, and the lambda clears the re-read
    // copy in the locked mode.
    _recentDocuments.Clear();
    SaveRecentDocuments(list => list.Clear());
    RefreshRecentDocuments();
    }

private void RefreshRecentDocuments()
{
    if (RecentDocumentsMenu is null || RecentDocumentsPanel is null) return;

    // Cancels the previous refresh's token. The new source is linked to
    // _recentPreviewCancellation, so cancelling that source also cancels this one.
    _recentRefreshCancellation?.Cancel();
    _recentRefreshCancellation?.Dispose();
    _recentRefreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(_recentPreviewCancellation.Token);
    // Each refresh gets a higher generation number, which is passed to LoadRecentPreviewsAsync
    // together with its cards.
    int generation = ++_recentPreviewGeneration;
    RecentDocumentsMenu.Items.Clear();
    RecentDocumentsPanel.Children.Clear();
    // The menu lists every history entry, while the cards below show at most six that match the
    // search.
    foreach (string path in _recentDocuments)
    {
        bool available = RecentAvailable(path);
        var item = new System.Windows.Controls.MenuItem
        {
            Header = Path.GetFileName(path) + (available ? "" : " · unavailable"),
            Tag = "Open recently used document: " + path,
            ToolTip = path,
            IsEnabled = available
        };
        item.Click += (_, _) => OpenRecent(path);
        RecentDocumentsMenu.Items.Add(item);
    }
    // The separator and Clear item appear only when there is history.
    if (_recentDocuments.Count > 0)
    {
        RecentDocumentsMenu.Items.Add(new System.Windows.Controls.Separator());
        var clear = new System.Windows.Controls.MenuItem { Header = "Clear recent history", Tag = "Remove these shortcuts; your saved documents are kept." };
        clear.Click += ClearRecentWorlds_Click;
        RecentDocumentsMenu.Items.Add(clear);
    }

    // The search matches anywhere in the full path, ignoring case. For example, "desert" matches
    // C:\Maps\Desert\a.jwmap through its folder name.
    string search = RecentWorldSearch?.Text.Trim() ?? "";
    string[] shown = _recentDocuments.Where(p =>
        search.Length == 0 || p.Contains(search, StringComparison.OrdinalIgnoreCase)).Take(6).ToArray();
    // Distinguishes an empty history from a search with no matches. When any card is shown, the
    // text is empty and collapsed.
    RecentWorldEmpty.Text = _recentDocuments.Count == 0
        ? "Your saved maps and campaigns will appear here with a minimap."
        : shown.Length == 0 ? "No recent worlds match this search." : "";
    RecentWorldEmpty.Visibility = shown.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    var cards = new List<(string Path, System.Windows.Controls.Image Image, System.Windows.Controls.TextBlock Name,
        System.Windows.Controls.TextBlock Detail, System.Windows.Controls.TextBlock Status, System.Windows.Controls.TextBlock Placeholder)>();
    foreach (string path in shown)
    {
        bool available = RecentAvailable(path);
        var image = new System.Windows.Controls.Image
        {
            Height = 112,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        // Nearest-neighbour scaling keeps the small minimap's pixels sharp when it is enlarged.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        var name = new System.Windows.Controls.TextBlock
        {
            Text = Path.GetFileNameWithoutExtension(path),
            FontSize = 16,
            Foreground = (System.Windows.Media.Brush)FindResource("StudioAccent"),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new System.Windows.Thickness(10, 7, 10, 0)
        };
        EditorLocalization.SetPreserveText(name, true);
        var detail = new System.Windows.Controls.TextBlock
        {
            Text = Path.GetExtension(path).Equals(".jwcampaign", StringComparison.OrdinalIgnoreCase) ? "Campaign" : "Map",
            Foreground = (System.Windows.Media.Brush)FindResource("StudioText"),
            FontSize = 11,
            Margin = new System.Windows.Thickness(10, 3, 10, 0),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        };
        var status = new System.Windows.Controls.TextBlock
        {
            Text = available ? "Loading minimap…" : "File unavailable · right-click to remove",
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("StudioMuted"),
            Margin = new System.Windows.Thickness(10, 3, 10, 8),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        };
        var placeholder = new System.Windows.Controls.TextBlock
        {
            Text = "Loading world…",
            Foreground = (System.Windows.Media.Brush)FindResource("StudioMuted"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The placeholder overlays the image in the same grid cell and is not hit-testable, so
        // clicks still reach the card.
        var previewGrid = new System.Windows.Controls.Grid();
        previewGrid.Children.Add(image);
        previewGrid.Children.Add(placeholder);
        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(new System.Windows.Controls.Border { Background = (System.Windows.Media.Brush)FindResource("StudioBackground"), Child = previewGrid });
        content.Children.Add(name); content.Children.Add(detail); content.Children.Add(status);

        var card = new System.Windows.Controls.Button
        {
            Style = (System.Windows.Style)FindResource("RecentWorldCard"),
            Height = 192, Width = 300, Content = content,
            ToolTip = path
        };
        System.Windows.Automation.AutomationProperties.SetName(card, "Continue " + name.Text);
        // Availability is rechecked at click time, so a card built as available but since found
        // missing shows a message instead of opening.
        card.Click += (_, _) =>
        {
            if (RecentAvailable(path)) OpenRecent(path);
            else { status.Text = "File unavailable · restore it or remove this shortcut"; }
        };
        var cardCommands = new System.Windows.Controls.ContextMenu();
        var open = new System.Windows.Controls.MenuItem { Header = "Open world", IsEnabled = available };
        open.Click += (_, _) => OpenRecent(path);
        cardCommands.Items.Add(open);
        var showInFolder = new System.Windows.Controls.MenuItem { Header = "Show in folder", IsEnabled = available };
        showInFolder.Click += (_, _) =>
        {
            // Passes "/select," and the path as a single argument, so Explorer opens the folder
            // with the file highlighted. Any failure is reported as a storage warning.
            try { Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { "/select," + path } }); }
            catch (Exception exception) { WorkspaceStorageWarning("Folder could not be opened", exception); }
        };
        cardCommands.Items.Add(showInFolder);
        var remove = new System.Windows.Controls.MenuItem { Header = "Remove from recent worlds", ToolTip = "The saved document is kept." };
        remove.Click += (_, _) => RemoveRecentDocument(path);
        cardCommands.Items.Add(remove);
        card.ContextMenu = cardCommands;
        // This view is what MarkRecentDocumentUnavailable later finds to patch the card.
        card.Tag = new RecentWorldCardView(path, image, detail, status, placeholder, open, showInFolder);
        RecentDocumentsPanel.Children.Add(card);
        cards.Add((path, image, name, detail, status, placeholder));
    }
    _recentPreviewTask = LoadRecentPreviewsAsync(generation, cards);
    // Queues checks only for paths with no cached result, since recheck is false.
    CheckRecentAvailability();
}

/// <summary>
/// Returns the configured folder if it has the required assets. Otherwise it walks up from the
/// application directory to the root, trying each directory, its GAME subfolder and
/// JurassicWar\GAME in that order, and returns the first match or null.
/// </summary>
private static string? FindPreviewGameFolder(string? configured)
{
    if (HasRequiredGameAssets(configured))
        return configured;
    for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        foreach (string candidate in new[] { directory.FullName, Path.Combine(directory.FullName, "GAME"), Path.Combine(directory.FullName, "JurassicWar", "GAME") })
            if (HasRequiredGameAssets(candidate)) return candidate;
    return null;
}

    /// <summary>
    /// Matches the wording MarkRecentDocumentUnavailable puts on cards.
    /// </summary>
    private static RecentWorldPreview UnavailablePreview(string path) => new(Path.GetFileNameWithoutExtension(path), "Saved document", null, "File unavailable · right-click to remove");

    /// <summary>
    /// Storage exceptions and InvalidOperationException become a preview carrying the exception
    /// message; other exceptions propagate.
    /// </summary>
    private static RecentWorldPreview ReadRecentPreview(string path, PreviewLibrary? library)
    {
        try
        {
            if (!File.Exists(path))
                return UnavailablePreview(path);
            var campaign = Path.GetExtension(path).Equals(".jwcampaign", StringComparison.OrdinalIgnoreCase)
                ? CustomCampaignFile.Load(path, true) : null;
            // A campaign is previewed through its first mission's map, while a map file is loaded
            // directly.
            var file = CustomMapFile.Load(campaign is null ? path : campaign.Missions[0].SourcePath);
            var map = file.ToMap();
            // For example, a 64 by 48 map with three living tribes in a five-mission campaign
            // gives "64 × 48 · 3 tribes · 5 missions".
            string detail = $"{map.Width} × {map.Height} · {MapPlayability.LivingTribes(map).Count} tribes" + (campaign is null ? "" : $" · {campaign.Missions.Count} missions");
            // Without a preview library, no image is drawn and the guidance asks for the game
            // folder.
            string missionGuidance = library is null ? "Choose the game folder for original-art previews" : campaign is null ? "Terrain & tribe positions" : "Opening mission · " + campaign.Missions[0].Name;
            // A dependency error on the opening mission replaces any other guidance.
            if (campaign is not null && campaign.Missions[0].DependencyError.Length > 0) missionGuidance = "Opening mission needs repair: " + campaign.Missions[0].DependencyError;
            return new RecentWorldPreview(campaign?.Name ?? file.Info.Name, detail, library?.Draw(map, file.Info.TribeRules), missionGuidance);
        }
        catch (Exception exception) when (WorkspaceStorageError(exception) || exception is InvalidOperationException)
        {
            return new RecentWorldPreview(Path.GetFileNameWithoutExtension(path), "Preview unavailable", null, exception.Message);
        }
    }
}
