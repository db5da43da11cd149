/*
 * A search window over a list of map entries, filtered by text, kind and tribe, with each action
 * handed to a callback the caller supplies. The constructor chain lets refresh and selectOnMap be
 * omitted. The full constructor copies the entries into _all, fills both tribe boxes with one
 * extra leading item followed by tribes 0 to 8, and loads presets before the first filter.
 * ApplyFilter rebuilds the grid from _all on every change. The jump, select-on-map and batch
 * handlers catch callback exceptions and show them in StatusText. After a batch edit, refresh
 * replaces _all and the edited rows are selected again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

/// <summary>
/// Interaction logic for MapSearchWindow.xaml
/// </summary>
public partial class MapSearchWindow : Window
{
    /// <summary>
    /// The window's own list of entries, replaced in full after a batch edit when refresh is set.
    /// </summary>
    private readonly List<MapSearchEntry> _all;
    private readonly Action<MapSearchEntry> _jump;
    private readonly Action<IReadOnlyList<MapSearchEntry>, BatchEditRequest> _batch;
    private readonly Func<IEnumerable<MapSearchEntry>>? _refresh;
    private readonly Action<IReadOnlyList<MapSearchEntry>>? _selectOnMap;

    internal MapSearchWindow(
        IEnumerable<MapSearchEntry> entries,
        Action<MapSearchEntry> jump,
        Action<IReadOnlyList<MapSearchEntry>, BatchEditRequest> batch)
        : this(entries, jump, batch, null)
    {
    }

    internal MapSearchWindow(
        IEnumerable<MapSearchEntry> entries,
        Action<MapSearchEntry> jump,
        Action<IReadOnlyList<MapSearchEntry>, BatchEditRequest> batch,
        Func<IEnumerable<MapSearchEntry>>? refresh)
        : this(entries, jump, batch, refresh, null)
    {
    }

    internal MapSearchWindow(
        IEnumerable<MapSearchEntry> entries,
        Action<MapSearchEntry> jump,
        Action<IReadOnlyList<MapSearchEntry>, BatchEditRequest> batch,
        Func<IEnumerable<MapSearchEntry>>? refresh,
        Action<IReadOnlyList<MapSearchEntry>>? selectOnMap)
    {
        InitializeComponent();
        _all = entries.ToList();
        _jump = jump;
        _batch = batch;
        _refresh = refresh;
        _selectOnMap = selectOnMap;
        // Index 0 is the extra item, so index i stands for tribe i-1 in ApplyFilter and
        // Batch_Click.
        TribeFilterBox.Items.Add("All tribes");
        BatchTribeBox.Items.Add("Keep current tribes");
        for (int tribe = 0; tribe <= 8; tribe++)
        {
            string label = $"{tribe}: {GameNames.GetTribeLabel(tribe)}";
            TribeFilterBox.Items.Add(label);
            BatchTribeBox.Items.Add(label);
        }
        TribeFilterBox.SelectedIndex = 0;
        BatchTribeBox.SelectedIndex = 0;
        foreach (string preset in MainWindow.EntityPresets) PresetBox.Items.Add(preset);
        ApplyFilter();
    }

    private static string SelectedText(ComboBox box)
    {
        // Reads a ComboBoxItem's Content, or the item itself for plain strings such as tribe
        // labels and presets, and returns an empty string when nothing is selected.
        return ((box.SelectedItem as ComboBoxItem)?.Content ?? box.SelectedItem)?.ToString() ?? string.Empty;
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    private void Filter_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // Change events can fire during InitializeComponent before every named control is
        // assigned, so filtering waits until they all exist.
        if (ResultsGrid == null || SearchBox == null || KindBox == null || TribeFilterBox == null)
        {
            return;
        }

        string query = SearchBox.Text?.Trim() ?? string.Empty;
        string kind = SelectedText(KindBox);
        // "All tribes" (index 0) gives -1, which turns the tribe test off; index 3 gives tribe 2.
        int tribe = TribeFilterBox.SelectedIndex - 1;
        var visible = _all.Where(r =>
            // "Entity" takes the unit, animal and building rows, whose kinds name them one by one.
            (kind == "All" || kind == "Entity" && r.IsEntity || string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase)) &&
            (tribe < 0 || r.Tribe == tribe) &&
            (query.Length == 0 ||
             MatchesSearchText(r.Name, query) ||
             MatchesSearchText(r.Details, query) ||
             r.IdHex.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        ResultsGrid.ItemsSource = visible;
        CountText.Text = $"{visible.Count} result(s)";
    }

    /// <summary>
    /// Matches against both the stored value and its EditorLocalization.Translate result.
    /// </summary>
    private static bool MatchesSearchText(string value, string query) =>
        value.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        EditorLocalization.Translate(value).Contains(query, StringComparison.OrdinalIgnoreCase);

    private void Jump_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsGrid.SelectedItem is MapSearchEntry entry)
        {
            // A failing jump is reported in the status line and the window stays open.
            try { _jump(entry); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }
    }

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Jump_Click(sender, e);

    private void SelectOnMap_Click(object sender, RoutedEventArgs e)
    {
        var selected = ResultsGrid.SelectedItems.Cast<MapSearchEntry>().ToArray();
        if (selected.Length == 0)
        {
            StatusText.Text = "Select one or more results first.";
            return;
        }

        try
        {
            // Every selected row is passed, including non-entity rows, unlike Batch_Click.
            _selectOnMap?.Invoke(selected);
            StatusText.Text = $"{selected.Length} objects selected on the map. Copy, arrange or save them as a stamp.";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private void Batch_Click(object sender, RoutedEventArgs e)
    {
        // Non-entity rows in the selection are dropped without notice.
        var selected = ResultsGrid.SelectedItems.Cast<MapSearchEntry>().Where(r => r.IsEntity).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Select one or more entities.";
            return;
        }

        // "Keep current tribes" becomes null, meaning no tribe change; index n becomes tribe n-1.
        int? tribe = BatchTribeBox.SelectedIndex <= 0 ? null : BatchTribeBox.SelectedIndex - 1;
        string preset = SelectedText(PresetBox);
        try
        {
            _batch(selected, new BatchEditRequest(tribe, preset));
            if (_refresh != null)
            {
                var updated = _refresh().ToList();
                // Matching on RecordOffset instead of the row objects lets the selection be
                // restored after refresh replaces the entries.
                var selectedIds = selected.Select(r => r.RecordOffset).ToHashSet();
                _all.Clear();
                _all.AddRange(updated);
                // ApplyFilter assigns a new ItemsSource, which drops the grid selection, so the
                // edited rows are added back afterwards.
                ApplyFilter();
                foreach (MapSearchEntry row in ResultsGrid.Items.OfType<MapSearchEntry>())
                {
                    if (row.IsEntity && selectedIds.Contains(row.RecordOffset))
                    {
                        ResultsGrid.SelectedItems.Add(row);
                    }
                }
            }
            // Reports the number of selected entities, whether or not a refresh callback is set.
            StatusText.Text = $"Applied to {selected.Count} entity record(s).";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }
}
