/*
 * Shows a map's session checkpoints and lets the user create, restore and compare them, doing all
 * the work through delegates supplied by the caller. The constructor stores those delegates, fills
 * the list, and re-checks the document each time the window is activated. Each button handler
 * first calls EnsureCurrentDocument and stops if the active map has changed. Results and errors go
 * to ComparisonText.
 */
using System.Windows;
using System.Collections.Generic;

namespace JurassicWar.Editor;

/// <summary>
/// Outcome of a restore; the window shows Message only when Success is false.
/// </summary>
internal sealed record CheckpointRestoreResult(bool Success, string Message);

public partial class HistoryCompareWindow : Window
{
    readonly Func<string, HistoryCheckpointInfo> _create;
    readonly Func<IReadOnlyList<HistoryCheckpointInfo>> _list;
    readonly Func<string, CheckpointRestoreResult> _restore;
    readonly Func<string> _compareOriginal;
    readonly Func<string, string> _compareCheckpoint;
    readonly Func<bool> _isCurrentDocument;

    /// <summary>
    /// Uses a document check that always passes, so the window never reports a changed map.
    /// </summary>
    internal HistoryCompareWindow(Func<string, HistoryCheckpointInfo> create, Func<IReadOnlyList<HistoryCheckpointInfo>> list,
        Func<string, CheckpointRestoreResult> restore, Func<string> compareOriginal, Func<string, string> compareCheckpoint)
        : this(create, list, restore, compareOriginal, compareCheckpoint, static () => true)
    {
    }

    internal HistoryCompareWindow(Func<string, HistoryCheckpointInfo> create, Func<IReadOnlyList<HistoryCheckpointInfo>> list,
        Func<string, CheckpointRestoreResult> restore, Func<string> compareOriginal, Func<string, string> compareCheckpoint,
        Func<bool> isCurrentDocument)
    {
        InitializeComponent(); _create = create; _list = list; _restore = restore; _compareOriginal = compareOriginal; _compareCheckpoint = compareCheckpoint; _isCurrentDocument = isCurrentDocument; RefreshList();
        Activated += (_, _) => EnsureCurrentDocument();
    }

    bool EnsureCurrentDocument()
    {
        if (_isCurrentDocument()) return true;
        ComparisonText.Text = "The active map changed. Reopen Session checkpoints for the current map."; return false;
    }
    void RefreshList(HistoryCheckpointInfo? select = null)
    {
        // Setting ItemsSource to null first makes the list rebind even if the delegate returns the
        // same collection instance.
        CheckpointList.ItemsSource = null; CheckpointList.ItemsSource = _list(); if (select != null) CheckpointList.SelectedItem = select;
    }
    /// <summary>
    /// A blank name falls back to "Checkpoint". A null result means no map is loaded. An
    /// InvalidOperationException is shown as text instead of being thrown.
    /// </summary>
    private void Create_Click(object sender, RoutedEventArgs e) { if (!EnsureCurrentDocument()) return; try { var c = _create(string.IsNullOrWhiteSpace(NameBox.Text) ? "Checkpoint" : NameBox.Text.Trim()); if (c == null) ComparisonText.Text = "No map is loaded."; else { RefreshList(c); ComparisonText.Text = "Created " + c.Display; } } catch (InvalidOperationException ex) { ComparisonText.Text = ex.Message; } }
    /// <summary>
    /// Does nothing without a selection; on failure it shows the delegate's own message.
    /// </summary>
    private void Restore_Click(object sender, RoutedEventArgs e) { if (!EnsureCurrentDocument()) return; if (CheckpointList.SelectedItem is HistoryCheckpointInfo c) { var r = _restore(c.Name); ComparisonText.Text = r.Success ? "Restored " + c.Name + "." : r.Message; } }
    private void CompareOriginal_Click(object sender, RoutedEventArgs e) { if (EnsureCurrentDocument()) ComparisonText.Text = _compareOriginal(); }
    private void CompareSelected_Click(object sender, RoutedEventArgs e) { if (!EnsureCurrentDocument()) return; if (CheckpointList.SelectedItem is HistoryCheckpointInfo c) ComparisonText.Text = _compareCheckpoint(c.Name); }
}
