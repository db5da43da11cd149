/*
 * Shows a map integrity report as a filterable issue list next to the full text report. Every
 * constructor runs through the string constructor, which builds the controls and hooks up the
 * Enter key and resizing. The result-based and callback-based constructors then call LoadSnapshot,
 * which rebuilds the summary texts and the sorted _issues array. RefreshFilter narrows _issues by
 * severity and search text into the list, and list selection drives UpdateRepairActions. With
 * callbacks supplied, Recheck reloads a fresh snapshot without touching the filter controls, and
 * the repair buttons hand the selected row's target to the navigate callback.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Formats;
using JurassicWar.Editor.Localization;
using Clipboard = System.Windows.Clipboard;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Window = System.Windows.Window;

namespace JurassicWar.Editor;

public partial class MapValidationWindow : Window
{
    /// <summary>
    /// Unfiltered rows that RefreshFilter draws from; stays empty for the plain report constructor
    /// because LoadSnapshot never runs there.
    /// </summary>
    private CheckRow[] _issues = Array.Empty<CheckRow>();
    /// <summary>
    /// Null unless the callback constructor was used, in which case Recheck_Click returns without
    /// doing anything.
    /// </summary>
    private Func<MapValidationSnapshot>? _recheck;
    /// <summary>
    /// Null leaves both repair buttons disabled and makes Navigate a no-op.
    /// </summary>
    private Action<ValidationNavigationTarget, bool>? _navigate;
    /// <summary>
    /// Last applied compact state, so the expander is forced open or shut only when the height
    /// crosses the threshold and user toggles survive other resizes.
    /// </summary>
    private bool _compactValidationLayout;

    public MapValidationWindow(string report)
    {
        InitializeComponent();
        ReportText.Text = report ?? "";
        MapLabel.Text = "Map diagnostics";
        Summary.Text = "Review the full report for details.";
        // Marking Enter handled keeps it from also reaching the focused control before the window
        // closes.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Close(); } };
        SizeChanged += (_, _) => UpdateCompactValidationLayout();
        RefreshFilter();
    }

    public MapValidationWindow(MapIntegrityValidator.Result result, string label, string readiness)
        : this(result.Format(label) + "\n\n" + readiness)
    {
        // The snapshot's last value is the width passed to ValidationNavigationTarget.ForIssue for
        // every row.
        LoadSnapshot(new(result, label, readiness, 256));
    }

    public MapValidationWindow(Func<MapValidationSnapshot> recheck, Action<ValidationNavigationTarget, bool> navigate)
        : this("")
    {
        _recheck = recheck; _navigate = navigate;
        Recheck.IsEnabled = true;
        RepairActionPanel.Visibility = Visibility.Visible;
        // Runs once at construction so the window opens with current results; an exception here
        // escapes the constructor, unlike the guarded call in Recheck_Click.
        LoadSnapshot(recheck());
    }

    private void LoadSnapshot(MapValidationSnapshot snapshot)
    {
        var (result, label, readiness, width) = snapshot;
        ReportText.Text = result.Format(label) + "\n\n" + readiness;
        MapLabel.Text = label;
        Readiness.Text = readiness;
        Summary.Text = result.ErrorCount == 0
            ? $"No structural errors · {result.WarningCount} warnings"
            : $"{result.ErrorCount} structural errors · {result.WarningCount} warnings";
        Capacity.Text = $"Entities: {result.ActiveEntities} placed / {result.FreeEntities} free slots" +
                        $"     Ground items: {result.ActiveItems} placed / {result.FreeItems} free slots";
        // Rows with the highest Severity value come first, then rows are grouped by area.
        _issues = result.Issues.OrderByDescending(i => i.Severity).ThenBy(i => i.Area)
            .Select(i => new CheckRow(i.Severity.ToString(), i.Area, i.Message,
                ValidationNavigationTarget.ForIssue(i.Area, i.Message, width))).ToArray();
        // Adds a synthetic warning only when there are no structural errors and the readiness text
        // begins with this exact prefix, compared ordinally.
        if (result.ErrorCount == 0 && readiness.StartsWith("No living player starts.", StringComparison.Ordinal))
        {
            _issues = _issues.Append(new CheckRow("Warning", "Playable starts",
                "No living player starts. Place a normally owned living unit for the player tribe before testing.",
                new ValidationNavigationTarget("Starts"))).ToArray();
        }
        RefreshFilter();
        UpdateRepairActions();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => RefreshFilter();
    // Below 570px, hide the advisory copy and close its card while preserving
    // every functional control.
    private void UpdateCompactValidationLayout()
    {
        // Skips calls made before layout, while ActualHeight is still zero.
        if (ActualHeight <= 0) return;
        var compact = ActualHeight < 570;
        ReadinessScroll.MaxHeight = compact ? 60 : 140;
        RepairHint.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        // Example: resizing from 600 to 500 collapses the expander once; later resizes that stay
        // below 570 leave it as the user set it.
        if (_compactValidationLayout != compact) ReadinessExpander.IsExpanded = !compact;
        _compactValidationLayout = compact;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void RefreshFilter()
    {
        // XAML selection raises SelectionChanged while the window is being built,
        // before the other controls are connected; skip until they all exist.
        if (IssueList is null || IssueSearch is null || SeverityFilter is null || EmptyIssues is null) return;
        string search = IssueSearch.Text.Trim();
        int severity = SeverityFilter.SelectedIndex;
        // Severity index 0 keeps everything, 1 keeps errors and any other index keeps warnings. An
        // empty search matches all rows; otherwise the text may match the raw or the translated
        // area and message, ignoring case.
        var rows = _issues.Where(i => (severity == 0 ||
            i.Severity == (severity == 1 ? "Error" : "Warning")) &&
                (search.Length == 0 ||
                 (i.Area + " " + i.Message).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 (EditorLocalization.Translate(i.Area) + " " + EditorLocalization.Translate(i.Message))
                 .Contains(search, StringComparison.OrdinalIgnoreCase))).ToArray();
        IssueList.ItemsSource = rows;
        IssueCount.Text = $"{rows.Length} / {_issues.Length} issues";
        // Tells an empty issue set apart from a filter that hides every row.
        EmptyIssues.Text = _issues.Length == 0
            ? "No structural issues. Review playable starts below, then test your map."
            : "No issues match this filter.";
        EmptyIssues.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void IssueList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateRepairActions();
    private void UpdateRepairActions()
    {
        // Same guard as RefreshFilter, for selection events raised while the window is still being
        // built.
        if (ShowOnMap is null || OpenSetting is null || RepairHint is null) return;
        var selected = IssueList.SelectedItem as CheckRow;
        // Show on map needs a target that can locate; Open setting needs only a selection.
        ShowOnMap.IsEnabled = _navigate != null && selected?.Target.CanLocate == true;
        OpenSetting.IsEnabled = _navigate != null && selected != null;
        OpenSetting.Content = selected == null ? "Open setting" : "Open " + selected.Target.Setting;
        RepairHint.Text = selected == null
            ? "Select an issue to see its repair destination. Recheck keeps your search and severity filter."
            : selected.Target.CanLocate
                ? "Show on map focuses the affected record or tile. Open setting takes you to its repair controls."
                : "This issue affects " + selected.Target.Setting + ". Raw pool/section errors remain available in the full report and Advanced diagnostics.";
    }
    private void ShowOnMap_Click(object sender, RoutedEventArgs e) => Navigate(false);
    private void OpenSetting_Click(object sender, RoutedEventArgs e) => Navigate(true);
    private void Navigate(bool setting)
    {
        var issue = IssueList.SelectedItem as CheckRow;
        if (issue is null || _navigate is null) return;
        // Failures from the navigate callback go to the status line instead of propagating.
        try { _navigate(issue.Target, setting); ActionStatus.Text = "Opened " + issue.Target.Setting + ". Keep this report open and Recheck after repairing."; }
        catch (Exception ex) { ActionStatus.Text = "Cannot open repair destination: " + ex.Message; }
    }
    private void Recheck_Click(object sender, RoutedEventArgs e)
    {
        if (_recheck is null) return;
        // The filter controls keep their values, so LoadSnapshot reapplies the same search and
        // severity to the new rows.
        try { LoadSnapshot(_recheck()); ActionStatus.Text = "World checked again · current search and severity retained."; }
        catch (Exception ex) { ActionStatus.Text = $"Cannot recheck: {ex.Message}"; }
    }

    private void CopyReport_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(ReportText.Text); ActionStatus.Text = "Report copied."; }
        catch (Exception ex) { ActionStatus.Text = $"Cannot copy: {ex.Message}"; }
    }

    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Text report|*.txt", DefaultExt = ".txt", FileName = "World check.txt" };
        // ShowDialog returns a nullable bool, so cancel and close both fall through to return.
        if (dialog.ShowDialog(this) != true) return;
        // The report is written as UTF-8 bytes; any write failure is shown in the status line.
        try { AtomicFile.WriteAllBytes(dialog.FileName, System.Text.Encoding.UTF8.GetBytes(ReportText.Text)); ActionStatus.Text = "Report exported."; }
        catch (Exception ex) { ActionStatus.Text = $"Cannot export: {ex.Message}"; }
    }

    /// <summary>
    /// Severity holds the enum's name as text, which is why RefreshFilter compares it with "Error"
    /// and "Warning".
    /// </summary>
    private sealed record CheckRow(string Severity, string Area, string Message, ValidationNavigationTarget Target);
}
