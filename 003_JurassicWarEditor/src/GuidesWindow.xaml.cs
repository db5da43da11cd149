/*
 * Shows reference guides as tabs whose contents are built only when a tab is selected. The view
 * model fills a fixed list of sections, each pairing a title with a factory for a FlowDocument.
 * The window listens for the view model's SelectedSection change notification. On each change it
 * writes the section's title and a freshly built document into GuideTitle and GuideBody. The
 * constructor makes the first selection: either the requested title or the first tab.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;

namespace JurassicWar.Editor;

/// <summary>
/// Player-facing reference (stats, items, OB) as normal windows + tabs — distinct from the editor status bar.
/// </summary>
public partial class GuidesWindow : Window
{
    private readonly GuidesViewModel _vm = new();

    /// <summary>
    /// Opens with the first tab selected.
    /// </summary>
    public GuidesWindow()
        : this(null)
    {
    }

    /// <param name="openSectionTitle">Optional tab to select on open.</param>
    public GuidesWindow(string? openSectionTitle)
    {
        InitializeComponent();
        DataContext = _vm;
        // Subscribe before choosing the initial section, so the constructor's own selection below
        // triggers the first render.
        _vm.PropertyChanged += VmOnPropertyChanged;
        // Titles are matched case-insensitively and the first matching section wins. A match
        // returns early and skips the first-tab default. A null, blank or unmatched title falls
        // through to that default.
        if (!string.IsNullOrWhiteSpace(openSectionTitle))
        {
            foreach (var s in _vm.Sections)
            {
                if (string.Equals(s.Title, openSectionTitle, StringComparison.OrdinalIgnoreCase))
                {
                    _vm.SelectedSection = s;
                    return;
                }
            }
        }

        if (_vm.Sections.Count > 0)
            _vm.SelectedSection = _vm.Sections[0];
    }

    private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(GuidesViewModel.SelectedSection))
            return;
        RenderSelectedSection();
    }

    private void RenderSelectedSection()
    {
        var section = _vm.SelectedSection;
        if (section == null)
            return;
        GuideTitle.Text = section.Title;
        // The section's factory runs every time, so returning to a tab builds a new document
        // instead of reusing the previous one.
        GuideBody.Document = section.BuildDocument();
    }
}

/// <summary>One guide tab with content built on demand (factory returns a populated document).</summary>
internal sealed class GuideSection
{
    private readonly Func<FlowDocument> _build;

    public GuideSection(string title, Func<FlowDocument> build)
    {
        Title = title;
        _build = build;
    }

    public string Title { get; }

    public FlowDocument BuildDocument() => _build();
}

internal sealed class GuidesViewModel : INotifyPropertyChanged
{
    private GuideSection? _selectedSection;

    public ObservableCollection<GuideSection> Sections { get; } = new();

    public GuideSection? SelectedSection
    {
        get => _selectedSection;
        set
        {
            // Assigning the section that is already selected raises no notification, so nothing is
            // rebuilt.
            if (ReferenceEquals(_selectedSection, value))
                return;
            _selectedSection = value;
            OnPropertyChanged(nameof(SelectedSection));
        }
    }

    public GuidesViewModel()
    {
        BuildSections();
    }

    private void BuildSections()
    {
        Sections.Add(new GuideSection("Stats", GuideDocs.StatsGuide));
        Sections.Add(new GuideSection("Reach (wave-based attacks)", GuideDocs.BuildReachGuide));
        Sections.Add(new GuideSection("Items & stacking", GuideDocs.BuildItemsGuide));
        Sections.Add(new GuideSection("Units & buildings (OB block)", GuideDocs.BuildObGuide));
        Sections.Add(new GuideSection("TRC maps & blocks", GuideDocs.BuildTrcGuide));
        Sections.Add(new GuideSection("Savegames", GuideDocs.SavegamesGuide));
        Sections.Add(new GuideSection("Editor tips", GuideDocs.BuildEditorTipsGuide));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
