/*
 * Builds a window that lists the workspace's guide steps with a progress bar on the left and shows
 * the selected step's summary, status, tips and buttons on the right. All state comes from the
 * workspace's guide snapshot, which RefreshAsync fetches when the window is activated, when
 * another mission is picked, and after each button click. A counter drops any snapshot that a
 * newer request has overtaken. Step actions hide the window and hand control to the workspace, and
 * the window shows itself again only if the action throws. The style and icon helpers are static,
 * so other windows can use them without an instance.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

/// <summary>
/// The campaign guide: the workspace's ten GuideSteps with their state from its guide snapshot, and
/// each step's action and review on that workspace. Its shared look (step rows, progress bar, guide
/// buttons and illustration icons) is also used by the creation guides.
/// </summary>
internal sealed class CampaignGuideWindow : Window
{
    /// <summary>
    /// FindResource throws when the key is missing, so every brush key used in this class must
    /// exist in the application's resources.
    /// </summary>
    static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    readonly CustomCampaignWindow _workspace;
    readonly ListBox _steps = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
    readonly ComboBox _mission = new() { MinWidth = 260 };
    /// <summary>
    /// The maximum is the number of steps, so setting Value to the count of done steps fills the
    /// bar in proportion, for example 4 of 10 steps fills 40%.
    /// </summary>
    readonly ProgressBar _progress = new() { Maximum = CustomCampaignWindow.GuideSteps.Length, Height = 7 };
    readonly TextBlock _progressText = new() { Margin = new Thickness(0, 0, 0, 9) }, _subtitle = new() { Margin = new Thickness(0, 0, 0, 12) };
    readonly TextBlock _heading = Text(26, "StudioAccent"), _goal = Text(14, "StudioMuted"), _status = Text(12, "StudioText"), _tips = Text(13, "StudioText");
    readonly TextBlock _feedback = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Orange };
    /// <summary>
    /// There is one status label per step row, indexed like GuideSteps and like the snapshot's Done
    /// array.
    /// </summary>
    readonly TextBlock[] _states = new TextBlock[CustomCampaignWindow.GuideSteps.Length];
    readonly WrapPanel _actions = new() { Margin = new Thickness(0, 14, 0, 0) };
    /// <summary>
    /// This stays null until the first refresh succeeds, and ShowStep shows a placeholder status
    /// until then.
    /// </summary>
    CampaignGuideSnapshot? _state;
    /// <summary>
    /// This holds the number of the most recent refresh request.
    /// </summary>
    int _refresh;
    /// <summary>
    /// This is true while RefreshAsync fills the mission box, so the SelectionChanged events that
    /// raises are not taken as the author picking a mission.
    /// </summary>
    bool _binding;

    internal CampaignGuideWindow(CustomCampaignWindow workspace)
    {
        _workspace = workspace;
        Title = "Campaign guide · Jurassic War";
        Width = 1060; Height = 760; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The dictionary must be merged before the Resources["Guide…"] lookups below, because
        // those index this window's own resources.
        Resources.MergedDictionaries.Add(CreationGuideResources());
        Background = Brush("StudioSurface");
        Foreground = Brush("StudioText");
        // The campaign and mission names are author data.
        EditorLocalization.SetPreserveText(_subtitle, true);
        EditorLocalization.SetPreserveText(_mission, true);
        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        var header = StudioArtwork.Header("Campaign guide", "From an idea to a campaign you can play and share, step by step.");
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var mission = new WrapPanel { Margin = new Thickness(0, 10, 0, 4) };
        mission.Children.Add(new TextBlock { Text = "WORKING ON MISSION", FontSize = 10, Foreground = Brush("StudioMuted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
        mission.Children.Add(_mission);
        DockPanel.SetDock(mission, Dock.Top);
        root.Children.Add(mission);
        DockPanel.SetDock(_subtitle, Dock.Top);
        root.Children.Add(_subtitle);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(grid);
        var side = new DockPanel();
        grid.Children.Add(side);
        var progress = new StackPanel { Margin = new Thickness(10, 4, 10, 12) };
        progress.Children.Add(_progressText);
        _progress.Style = (Style)Resources["GuideProgress"];
        progress.Children.Add(_progress);
        DockPanel.SetDock(progress, Dock.Top);
        side.Children.Add(progress);
        side.Children.Add(_steps);
        for (var i = 0; i < _states.Length; i++)
        {
            var row = new StackPanel();
            // Step numbers are 1-based and padded to two digits, so the third step reads "03  "
            // followed by its title.
            row.Children.Add(new TextBlock { Text = $"{i + 1:00}  {CustomCampaignWindow.GuideSteps[i].Title}", FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            _states[i] = new TextBlock { Text = "To do", FontSize = 10, Foreground = Brush("StudioMuted"), Margin = new Thickness(0, 3, 0, 0) };
            row.Children.Add(_states[i]);
            _steps.Items.Add(new ListBoxItem { Style = (Style)Resources["GuideStep"], Content = row });
        }

        var detail = new StackPanel();
        detail.Children.Add(_heading);
        _goal.Margin = new Thickness(0, 7, 0, 16);
        detail.Children.Add(_goal);
        detail.Children.Add(new Border { Background = Brush("StudioPanel"), BorderBrush = Brush("StudioBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 16), Child = _status });
        detail.Children.Add(new TextBlock { Text = "HOW TO COMPLETE THIS STEP", FontSize = 10, Foreground = Brush("StudioMuted"), Margin = new Thickness(0, 0, 0, 10) });
        detail.Children.Add(_tips);
        detail.Children.Add(_actions);
        detail.Children.Add(_feedback);
        var card = new Border { BorderBrush = Brush("StudioBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(22),
            Child = new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        Grid.SetColumn(card, 2);
        grid.Children.Add(card);

        // Changing the step only redraws the detail pane from the current snapshot; it does not
        // judge the campaign again.
        _steps.SelectionChanged += (_, _) => ShowStep();
        _mission.SelectionChanged += (_, _) =>
        {
            if (_binding) return;
            // The workspace switches to the chosen mission first, so the refresh that follows
            // judges that mission.
            _workspace.GuideSelectMission(_mission.SelectedIndex);
            _ = RefreshAsync();
        };
        // Edits made in the workspace meanwhile show when the author comes back to the guide.
        Activated += (_, _) => _ = RefreshAsync();
        // Selecting the first step raises SelectionChanged and runs ShowStep, so the detail pane
        // is filled before any snapshot arrives.
        _steps.SelectedIndex = 0;
    }

    static TextBlock Text(int size, string brush) => new() { FontSize = size, Foreground = Brush(brush), TextWrapping = TextWrapping.Wrap };

    /// <summary>Judges the campaign again; a snapshot overtaken by a newer request is dropped.</summary>
    async Task RefreshAsync()
    {
        // Each call takes the next number. After the await, a result is used only if no later call
        // has started. For example, if calls 1 and 2 are both waiting and call 1 finishes last,
        // its snapshot is dropped.
        var refresh = ++_refresh;
        try
        {
            var state = await _workspace.GuideSnapshotAsync(default);
            if (refresh != _refresh) return;
            _state = state;
            // The flag is cleared in a finally block, so a failure while binding cannot leave the
            // mission box ignoring later picks by the author.
            _binding = true;
            try
            {
                // Mission labels are 1-based, so the second mission shows as "2 · " followed by
                // its name.
                _mission.ItemsSource = state.Missions.Select((m, i) => $"{i + 1} · {m.Mission.Name}").ToArray();
                _mission.SelectedIndex = state.Selected;
            }
            finally { _binding = false; }
            _subtitle.Text = state.Name + (state.Dirty ? " · Unsaved" : "");
            var complete = state.Done.Count(done => done);
            _progress.Value = complete;
            _progressText.Text = $"{complete} of {state.Done.Length} steps complete";
            // This relies on Done having an entry for every step row.
            for (var i = 0; i < _states.Length; i++) _states[i].Text = state.Done[i] ? "Done" : "To do";
            ShowStep();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        { _feedback.Text = ex.Message; }
    }

    /// <summary>The selected step: its goal, its state, its tips and its buttons.</summary>
    void ShowStep()
    {
        // SelectedIndex is -1 when no row is selected, so that case falls back to the first step.
        var index = Math.Max(0, _steps.SelectedIndex);
        var step = CustomCampaignWindow.GuideSteps[index];
        // Comparing with true treats a missing snapshot as not done.
        var done = _state?.Done[index] == true;
        _heading.Text = step.Title;
        _goal.Text = step.Summary;
        _status.Text = _state?.Status[index] ?? "Checking the campaign…";
        _tips.Text = string.Join("\n\n", step.Tips.Select((tip, i) => $"{i + 1}. {tip}"));
        _actions.Children.Clear();
        // The step's own action is styled as the primary button only while the step is not done.
        Button(step.ActionLabel, () => Open(step.Action), !done);
        // Only steps that carry a ReviewKind offer a review button, and it records that kind of
        // review.
        if (step.ReviewKind is { } kind) Button("Record my review", () => _workspace.GuideReviewAsync(kind));
        // The step whose action is "test" also offers a playtest review for the current mission.
        if (step.Action == "test") Button("Record playtest review of this mission", _workspace.GuideRecordTestAsync);
    }

    /// <summary>
    /// The guide steps aside while the workspace does the step, and comes back if the step is refused;
    /// Campaign guide in the campaign studio shows it again.
    /// </summary>
    Task Open(string action)
    {
        // The window is hidden first so the workspace can take over. If GuideAction throws, the
        // window shows again and the exception is rethrown, so the button handler can show its
        // message.
        Hide();
        try { _workspace.GuideAction(action); }
        catch { Show(); throw; }
        // GuideAction runs synchronously, so a completed task is enough to fit the Func<Task> that
        // Button expects.
        return Task.CompletedTask;
    }

    void Button(string label, Func<Task> click, bool primary = false)
    {
        var button = new Button { Content = label, Style = (Style)Resources[primary ? "GuidePrimaryButton" : "GuideButton"], Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 4, 8, 4) };
        // A refused step says why; either way the guide then shows the campaign as it now stands.
        button.Click += async (_, _) =>
        {
            // Clearing the feedback first means a message on screen always belongs to the latest
            // click.
            _feedback.Text = "";
            try { await click(); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            { _feedback.Text = ex.Message; }
            // This refresh also runs after a caught failure, so the step states reflect any
            // partial change.
            await RefreshAsync();
        };
        _actions.Children.Add(button);
    }

    /// <summary>The GuideStep, GuideProgress, GuideButton and GuidePrimaryButton styles.</summary>
    internal static ResourceDictionary CreationGuideResources()
    {
        // A new dictionary is built on every call, and the brushes are resolved now, which needs
        // the application resources to be loaded already.
        var resources = new ResourceDictionary();
        var step = new Style(typeof(ListBoxItem));
        step.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 9, 8, 9)));
        step.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
        step.Setters.Add(new Setter(Control.ForegroundProperty, Brush("StudioText")));
        step.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        step.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        // When a row is selected, the trigger swaps the transparent border for the accent brush
        // and adds a panel background.
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("StudioAccent")));
        selected.Setters.Add(new Setter(Control.BackgroundProperty, Brush("StudioPanel")));
        step.Triggers.Add(selected);
        resources["GuideStep"] = step;

        var progress = new Style(typeof(ProgressBar));
        progress.Setters.Add(new Setter(Control.ForegroundProperty, Brush("StudioAccent")));
        progress.Setters.Add(new Setter(Control.BackgroundProperty, Brush("StudioBackground")));
        progress.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        resources["GuideProgress"] = progress;

        var button = new Style(typeof(Button));
        button.Setters.Add(new Setter(Control.ForegroundProperty, Brush("StudioText")));
        button.Setters.Add(new Setter(Control.BackgroundProperty, Brush("StudioPanel")));
        button.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("StudioBorder")));
        resources["GuideButton"] = button;

        // Basing this style on the plain button style keeps its border brush, while the foreground
        // and background are overridden and the font is made semibold.
        var primary = new Style(typeof(Button), button);
        primary.Setters.Add(new Setter(Control.ForegroundProperty, Brush("StudioBackground")));
        primary.Setters.Add(new Setter(Control.BackgroundProperty, Brush("StudioAccent")));
        primary.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        resources["GuidePrimaryButton"] = primary;
        return resources;
    }

    /// <summary>A scalable icon for a guide illustration: its name picks a Segoe MDL2 glyph.</summary>
    internal static FrameworkElement IllustrationIcon(string name) => new Viewbox
    {
        Width = 44,
        Height = 44,
        Child = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Foreground = Brush("StudioAccent"),
            Text = name switch
            {
                "map" => "\uE707",
                "spark" => "\uE945",
                "flag" => "\uE7C1",
                "share" => "\uE72D",
                _ => "\uE7C3"
            }
        }
    };
}
