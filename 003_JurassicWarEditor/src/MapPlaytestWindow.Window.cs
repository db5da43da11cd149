/*
 * Builds the whole playtest window in its constructor. It stores the game folder, the snapshot
 * callback and the QA flag, then creates the player, difficulty and view choices and the command
 * buttons. It embeds a Windows Forms game surface through a WindowsFormsHost and adds a status
 * footer. The parts are laid out in a DockPanel, and the event handlers are attached before the
 * monitor timer is started.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>The playtest window's layout: the choices, the commands, the embedded game surface and the status.</summary>
public sealed partial class MapPlaytestWindow
{
    /// <summary>
    /// snapshot writes the mission to play into the given snapshot folder for the chosen player and
    /// difficulty; tribes are the map's playable tribes.
    /// </summary>
    public MapPlaytestWindow(string game, Func<string, int, int, CancellationToken, Task<CustomCampaignFile.Mission>> snapshot,
        int[] tribes, int player = 0, int difficulty = 1, bool qaAutomation = false)
    {
        _game = game;
        _snapshot = snapshot;
        _qaAutomation = qaAutomation;
        // Both tasks start out already completed, so code that waits on the previous launch or
        // stop gets a finished task rather than null before any run has happened.
        _stopTask = _launchTask = Task.CompletedTask;
        _sessionPacks = new();
        // The window title, and so the studio name shown, depends on MapFix166.Texts.
        Title = MapFix166.Texts ? "World Studio · Playtest" : "Map Studio · Playtest";
        Width = 1180; Height = 800; MinWidth = 720; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "StudioBackground");
        SetResourceReference(ForegroundProperty, "StudioText");

        // The surface receives TryAcceptNativeRestartMessage as a callback, and its Resize event
        // goes to Surface_Resize.
        _surface = new PlaytestSurface(TryAcceptNativeRestartMessage) { BackColor = System.Drawing.Color.Black };
        _surface.Resize += Surface_Resize;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Choose the player and difficulty, then Play." };
        _tribe = new ComboBox { MinWidth = 140, Margin = new Thickness(0, 0, 12, 0) };
        // The six items are Level 0 to 5, so the index equals the level. The clamp keeps a bad
        // argument in range: 7 selects "Level 5" and -1 selects "Level 0".
        _difficulty = new ComboBox
        {
            ItemsSource = new[] { "Level 0", "Level 1", "Level 2", "Level 3", "Level 4", "Level 5" },
            SelectedIndex = Math.Clamp(difficulty, 0, 5), MinWidth = 90, Margin = new Thickness(0, 0, 12, 0)
        };
        // The HD view draws from the game's HD art pack; a game without one offers the Classic view only.
        _viewAvailable = File.Exists(Path.Combine(game, "HD", "roster.jwhd"));
        // Without the HD pack the view is fixed at index 0 and disabled. With the pack it reuses
        // _lastView when that has a value, and otherwise falls back to 0.
        _view = new ComboBox
        {
            ItemsSource = new[] { "Classic view", "HD view" }, MinWidth = 110, Margin = new Thickness(0, 0, 12, 0),
            IsEnabled = _viewAvailable, SelectedIndex = _viewAvailable ? _lastView ?? 0 : 0
        };
        _includeFilms = new CheckBox
        {
            Content = "Include films", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            ToolTip = "Keeps the mission film in the test, named at its own path, when it cannot be linked from its drive."
        };
        _run = new Button { Content = "▶ Play", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0) };
        var latest = new Button { Content = "Run latest edits", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Takes a fresh snapshot of your current edits and restarts the test." };
        _stop = new Button { Content = "Stop", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0), IsEnabled = false };
        _reloadArt = new Button { Content = "Reload art", Padding = new Thickness(12, 5, 12, 5), IsEnabled = false,
            ToolTip = "Sends the map's changed asset packs to the running test (game 1.12.135 or newer)." };
        _traceEvents = new ComboBox { MinWidth = 220, Margin = new Thickness(0, 0, 6, 0) };
        _traceNote = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // Runs only after every control above exists.
        SetPlayableTribes(tribes, player);

        var bar = new WrapPanel { Margin = new Thickness(12, 10, 12, 8) };
        // Each pair adds its label and then its control, so the bar reads Player, Difficulty,
        // View, followed by the check box and buttons.
        foreach (var (label, control) in new (string, FrameworkElement)[] { ("Player", _tribe), ("Difficulty", _difficulty), ("View", _view) })
        {
            bar.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            bar.Children.Add(control);
        }
        bar.Children.Add(_includeFilms);
        bar.Children.Add(_run); bar.Children.Add(latest); bar.Children.Add(_stop); bar.Children.Add(_reloadArt);
        var footer = new StackPanel { Margin = new Thickness(12, 8, 12, 10) };
        footer.Children.Add(_status);
        // Runs after the status text is in the footer, so anything it appends to the StackPanel
        // appears below the status.
        InitializeEventTrace166(footer);
        var root = new DockPanel();
        // The top and bottom docks must be added before the host. A DockPanel's last child fills
        // the space left over, so the game surface takes everything between the bar and the
        // footer.
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        root.Children.Add(new WindowsFormsHost { Child = _surface });
        Content = root;

        _run.Click += RunButton_Click;
        latest.Click += RunLatestEdits_Click;
        _stop.Click += Stop_Click;
        _reloadArt.Click += ReloadArt_Click;
        _view.SelectionChanged += View_SelectionChanged;
        _monitor.Tick += Monitor_Tick;
        Closing += Playtest_Closing;
        Closed += Playtest_Closed;
        // The timer is started last, after its Tick handler and the other handlers are attached,
        // so the first tick is already handled.
        _monitor.Start();
    }
}
