using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

/// <summary>
/// The list of all creation guides with each one's progress; choosing one starts it. The campaign
/// guide is offered under its own id, "campaign".
/// </summary>
internal sealed class CreationGuideHubWindow : Window
{
    readonly CreationGuideJournal _journal;
    readonly Func<CreationDefinition, CreationState> _read;
    readonly Action<Action, bool> _batch;
    readonly Dictionary<string, TextBlock> _progress = [];

    static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    internal CreationGuideHubWindow(CreationGuideJournal journal, Func<CreationDefinition, CreationState> read, Action<string> start, Action<Action, bool> batch)
    {
        _journal = journal; _read = read; _batch = batch;
        Title = "Creation guides · Jurassic War";
        Width = 860; Height = 640; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("StudioSurface");
        Foreground = Brush("StudioText");
        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        var header = StudioArtwork.Header("Creation guides", "Step-by-step help from an idea to a creation you can play. Progress is kept for each creation.");
        header.Margin = new Thickness(0, 0, 0, 14);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var cards = new WrapPanel();
        root.Children.Add(new ScrollViewer { Content = cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        foreach (var guide in CreationCatalog.All)
            cards.Children.Add(Card(guide.Id, guide.Title, guide.Description, guide.Icon, start));
        cards.Children.Add(Card("campaign", "Campaign creation", "Order missions, their goals and resources into a playable campaign.", "flag", start));
        Activated += (_, _) => RefreshProgress();
    }

    Button Card(string id, string title, string description, string icon, Action<string> start)
    {
        var panel = new StackPanel();
        var glyph = CampaignGuideWindow.IllustrationIcon(icon);
        glyph.Width = glyph.Height = 32;
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brush("StudioAccent"), Margin = new Thickness(0, 8, 0, 4) });
        panel.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Foreground = Brush("StudioMuted") });
        var progress = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(progress);
        _progress[id] = progress;
        var card = new Button
        {
            Content = panel, Width = 250, Height = 190, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(14),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top,
            Background = Brush("StudioPanel"), BorderBrush = Brush("StudioBorder"), Foreground = Brush("StudioText")
        };
        card.Click += (_, _) => start(id);
        return card;
    }

    /// <summary>Recounts each guide's finished steps for the creation it currently works on.</summary>
    internal void RefreshProgress() => RefreshProgressBatch(polling: false);

    /// <summary>The timer's recount: the batch callback is told it came from polling.</summary>
    internal void RefreshPolledProgress() => RefreshProgressBatch(polling: true);

    void RefreshProgressBatch(bool polling) => _batch(() =>
    {
        foreach (var guide in CreationCatalog.All)
        {
            var state = _read(guide);
            // A state still being read counts nothing yet.
            int done = state is null ? 0 : guide.Steps.Count(step => _journal.Done(guide, state, step));
            _progress[guide.Id].Text = $"{done} of {guide.Steps.Length} steps complete";
        }
        _progress["campaign"].Text = "Opens the campaign studio's guide";
    }, polling);
}
