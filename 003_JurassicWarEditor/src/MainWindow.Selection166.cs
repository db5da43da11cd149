/*
 * Drives the selection toolbar: copy, paste, duplicate and delete act on the current map
 * selection, and the stamp, arrange, tribe and preset buttons open other dialogs. After a paste or
 * stamp placement, SelectPastedWorkflowTargets finds the objects just created and makes them the
 * new selection.
 */
using System.Collections.Generic;
using System.Linq;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// oldEntities and oldItems hold the record offsets that existed before the paste. x and y are
    /// the placement origin that each item's relative offset is added to.
    /// </summary>
    void SelectPastedWorkflowTargets(HashSet<int> oldEntities, HashSet<int> oldItems,
        IReadOnlyList<AssetSelectionItem> items, int x, int y)
    {
        var all = AllWorkflowTargets().ToArray();
        var pasted = new List<WorkflowTarget>();
        foreach (var item in items)
        {
            // A candidate must match kind, id and absolute tile, and must not be claimed yet, so
            // two identical items on one tile map to two different targets. OrderBy on a bool puts
            // false first, so a record whose offset was absent before the paste beats an older one
            // on the same tile. Trees always get the key false.
            var match = all.Where(t => t.Kind == item.Kind && t.Id == item.Id &&
                    t.X == x + item.RelX && t.Y == y + item.RelY && !pasted.Contains(t))
                .OrderBy(t => t.Kind == AssetKind.Item ? oldItems.Contains(t.Offset) : t.Kind != AssetKind.Tree && oldEntities.Contains(t.Offset))
                .FirstOrDefault();
            // Items with no matching target are skipped, so the selection can be smaller than
            // items.
            if (match != null)
                pasted.Add(match);
        }
        SetWorkflowTargets(pasted);
        UpdateSelectedPanel();
        UpdateSelectedOverlay();
    }

    void SelectionCopy_Click(object sender, System.Windows.RoutedEventArgs e) => CopyMapSelection(cut: false);

    void SelectionPaste_Click(object sender, System.Windows.RoutedEventArgs e) => BeginClipboardPaste();

    void SelectionDuplicate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Paste mode starts only when the copy reports success.
        if (CopyMapSelection(cut: false))
            BeginClipboardPaste();
    }

    void SelectionDelete_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // If the Inspector draft cannot be committed, nothing is deleted.
        if (!CommitInspectorDraft())
            return;
        var targets = WorkflowTargets();
        // With no multi-selection, the single object currently inspected becomes the only target.
        if (targets.Count == 0 && CurrentSingleWorkflowTarget() is { } current)
            targets.Add(current);
        // The selection, ground-map choice and overlays are reset only when
        // EditClipboardObjectCore reports that the removal succeeded.
        if (targets.Count > 0 && EditClipboardObjectCore(() => RemoveWorkflowTargets(targets), true))
        {
            ClearWorkflowSelection();
            _selectedGroundMap = null;
            UpdateWorkflowSelectionOverlay();
            RefreshWorkflowContext();
            ClipboardStatus("Deleted selected objects. Undo restores the whole selection.");
        }
    }

    void SelectionStamp_Click(object sender, System.Windows.RoutedEventArgs e) => OpenStampLibrary_Click(sender, e);

    void SelectionArrange_Click(object sender, System.Windows.RoutedEventArgs e) => OpenBulkTools_Click(sender, e);

    void SelectionTribe_Click(object sender, System.Windows.RoutedEventArgs e) => OpenBulkTools_Click(sender, e);

    void SelectionPreset_Click(object sender, System.Windows.RoutedEventArgs e) => OpenBulkTools_Click(sender, e);

}
