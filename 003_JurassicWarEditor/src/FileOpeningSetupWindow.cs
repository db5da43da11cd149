/*
 * A WPF dialog that registers the running editor executable for document file types, opens the
 * Windows default-apps settings, and reports which types Windows says already default to the
 * editor. The convenience constructor supplies the real registration, inspection, settings,
 * dismissal-recording and clipboard delegates, while the full constructor takes them as
 * parameters. Every button action goes through Run, so a thrown exception becomes status text and
 * never reaches the caller. RefreshStatus rebuilds the per-extension rows and the
 * confirmed-default count that SetUp reads afterwards. As the initial prompt, dismissing or
 * closing first tries to record the offer; if that fails, the first close is cancelled with an
 * explanation and the next one proceeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

internal sealed class FileOpeningSetupWindow : Window
{
    private readonly string _executable;
    private readonly bool _initialPrompt;
    private readonly Action<string> _register;
    private readonly Func<IReadOnlyList<FileAssociationService.AssociationState>> _inspect;
    private readonly Action _openSettings;
    /// <summary>
    /// Records that the offer was seen and returns whether that worked, plus a message to show when
    /// it did not.
    /// </summary>
    private readonly Func<(bool Remembered, string Message)> _remember;
    private readonly Action<string> _copy;
    private readonly StackPanel _associations = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _setup = new()
    {
        Content = "Set up file opening",
        IsDefault = true,
        Padding = new Thickness(14, 8, 14, 8),
        Margin = new Thickness(0, 0, 10, 0),
    };
    private readonly Button _dismiss = new() { Padding = new Thickness(14, 8, 14, 8) };
    /// <summary>
    /// Set once recording succeeds, and never cleared, so later dismissals skip the remember
    /// attempt.
    /// </summary>
    private bool _remembered;
    /// <summary>
    /// Set after one failed remember attempt, which lets the next Dismiss or close go through
    /// without retrying.
    /// </summary>
    private bool _unrememberedAcknowledged;
    /// <summary>
    /// Holds the message from the last failed inspection, or null after a successful one; SetUp
    /// appends it to its own status text.
    /// </summary>
    private string? _inspectionError;
    /// <summary>
    /// Number of document types whose Windows user choice points at the editor, or 0 when
    /// inspection failed; set by RefreshStatus.
    /// </summary>
    private int _confirmedDefaults;

    /// <summary>
    /// The remember delegate packs RecordDismissed's bool result and its out message into the tuple
    /// that RememberOffer expects.
    /// </summary>
    internal FileOpeningSetupWindow(Window owner, bool offeredAfterInstall)
        : this(
            owner,
            offeredAfterInstall,
            System.IO.Path.Combine(AppContext.BaseDirectory, "JurassicWar.Editor.exe"),
            path => FileAssociationService.Register(path),
            FileAssociationService.Inspect,
            () => System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(
                    FileAssociationService.DefaultAppsUri.AbsoluteUri) { UseShellExecute = true }),
            () => (FileOpeningSetup.RecordDismissed(out var message), message),
            Clipboard.SetText)
    {
    }

    internal FileOpeningSetupWindow(
        Window owner, bool initialPrompt, string executable, Action<string> register,
        Func<IReadOnlyList<FileAssociationService.AssociationState>> inspect,
        Action openSettings, Func<(bool Remembered, string Message)> remember, Action<string> copy)
    {
        Owner = owner;
        _initialPrompt = initialPrompt;
        // Converting to a full path keeps the registered, copied and displayed path absolute even
        // if a relative path was passed in.
        _executable = System.IO.Path.GetFullPath(executable);
        _register = register;
        _inspect = inspect;
        _openSettings = openSettings;
        _remember = remember;
        _copy = copy;
        Title = "Set up World Studio file opening";
        Width = 790;
        Height = 780;
        MinWidth = 560;
        MinHeight = 470;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brush("StudioSurface", Color.FromRgb(16, 28, 22));
        Foreground = Brush("StudioText", Color.FromRgb(238, 229, 202));
        var panel = new DockPanel { Margin = new Thickness(22) };
        Content = panel;
        var header = StudioArtwork.Header("Open your Jurassic War files", "Set up double-click opening. Your documents stay where they are.");
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        var actions = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        actions.Children.Add(_status);
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(_setup);
        // On the initial prompt the button records the offer through Dismiss; otherwise it simply
        // closes.
        _dismiss.Content = initialPrompt ? "Not now" : "Close";
        row.Children.Add(_dismiss);
        actions.Children.Add(row);
        var body = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Body("World Studio can open maps, campaigns, assets and rules. Set up file opening registers this editor and opens Windows settings, where you choose the default app. Windows may still ask you to select World Studio and Always.", body);
        Body("Double-click a saved file to choose Open in editor or Install to game. Maps and campaigns install playable copies. Asset and rules packs install to an authoring library for applying to a map; recovery files open as unsaved drafts.", body);
        body.Children.Add(_associations);
        var tools = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(tools);
        Tool(tools, "Refresh status", RefreshStatus);
        Tool(tools, "Open Windows settings", OpenSettings);
        // The copied path is the same normalized path that SetUp registers, so browsing to it in
        // Open with selects this editor.
        Tool(tools, "Copy editor app path", () =>
        {
            _copy(_executable);
            _status.Text = "Editor app path copied. In Windows Open with, choose an app on your PC and browse to this file.";
        });
        Body("If World Studio is missing from the Windows list: right-click your document → Open with → Choose another app → choose an app on your PC. Browse to the editor below, then choose Always. You can reopen this setup from Preferences.", body);
        var path = new TextBox
        {
            Text = _executable,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(8),
            ToolTip = "The editor currently running. This file is registered when you choose Set up file opening.",
        };
        Localization.EditorLocalization.SetPreserveText(path, true);
        body.Children.Add(path);
        _setup.Click += (_, _) => SetUp();
        _dismiss.Click += (_, _) => Dismiss();
        Closing += OnClosing;
        // Runs last, after _associations and _status exist, so the rows and status are filled in
        // before the window is shown.
        RefreshStatus();
    }

    /// <summary>
    /// Falls back to the given colour when there is no current application or the named resource is
    /// missing or is not a Brush.
    /// </summary>
    private static Brush Brush(string name, Color fallback) =>
        Application.Current?.TryFindResource(name) as Brush ?? new SolidColorBrush(fallback);

    /// <summary>
    /// Only the status text reports a failure, so an exception partway through an action leaves any
    /// earlier steps in effect.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception exception) { _status.Text = "Could not complete setup: " + exception.Message + " You can retry or continue editing."; }
    }

    /// <summary>
    /// Refreshes between registering and opening settings so the message below uses a
    /// _confirmedDefaults value taken after registration.
    /// </summary>
    private void SetUp()
    {
        Run(() =>
        {
            _register(_executable);
            RefreshStatus();
            _openSettings();
            _status.Text = _confirmedDefaults == DocumentShell.Types.Count
                ? "World Studio is registered and Windows confirms all six file types already use it. Windows settings is open if you want to review your choices."
                : "World Studio is registered. In Windows settings, choose Jurassic War World Studio and set the file types you want. Return here and Refresh status to check your Windows choices.";
            if (_inspectionError is not null) _status.Text += "\n" + _inspectionError;
            // Recording the offer here means that after a successful setup the initial prompt
            // closes without trying again.
            RememberOffer();
            _setup.Content = "Set up again";
        });
    }

    private void OpenSettings()
    {
        Run(() =>
        {
            _openSettings();
            _status.Text = "Windows settings is open. Nothing was registered: choose Set up file opening first if World Studio is missing from the Windows list, then Refresh status to check your choices.";
        });
    }

    /// <summary>
    /// Returns at once once recording has succeeded; after a failure it appends the reason to the
    /// status, relabels the dismiss button and marks the failure as acknowledged.
    /// </summary>
    private bool RememberOffer()
    {
        if (_remembered) return true;
        var result = _remember();
        _remembered = result.Remembered;
        if (!_remembered)
        {
            _status.Text += "\nCould not remember this offer: " + result.Message +
                " It may appear next time. Choose Continue without remembering to keep editing.";
            _dismiss.Content = "Continue without remembering";
            _unrememberedAcknowledged = true;
        }
        return _remembered;
    }

    /// <summary>
    /// On the initial prompt, the first Dismiss tries to record the offer and closes only if that
    /// worked; after a failure the window stays open and the next Dismiss closes it.
    /// </summary>
    private void Dismiss()
    {
        if (!_initialPrompt || _remembered || _unrememberedAcknowledged)
        {
            Close();
            return;
        }
        if (RememberOffer()) Close();
        else _unrememberedAcknowledged = true;
    }

    /// <summary>
    /// Covers closing by other routes, such as the title-bar button: the first close after a failed
    /// remember attempt is cancelled so the user sees why, and a later close goes through.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_initialPrompt || _remembered || _unrememberedAcknowledged) return;
        if (!RememberOffer())
        {
            e.Cancel = true;
            _unrememberedAcknowledged = true;
        }
    }

    /// <summary>
    /// Checks in a fixed order: an explicit user choice, then a registration by the studio, then
    /// any other default program. A null state, for example when no inspected entry matches the
    /// extension, falls through to "Not registered". For instance, UserChoice
    /// "Applications\JurassicWar.Editor.exe" gives "Windows default: World Studio".
    /// </summary>
    internal static string DescribeAssociation(FileAssociationService.AssociationState state)
    {
        if (!string.IsNullOrWhiteSpace(state?.UserChoice))
            return IsStudioChoice(state) ? "Windows default: World Studio" : "Another app is selected in Windows";
        if (state?.OfferedByStudio == true || state?.DefaultProgram?.StartsWith("JurassicWar.WorldStudio.", StringComparison.OrdinalIgnoreCase) == true)
            return "Registered; choose World Studio in Windows to confirm the default";
        if (!string.IsNullOrWhiteSpace(state?.DefaultProgram)) return "Another default is registered; choose your app in Windows";
        return "Not registered for World Studio";
    }

    private static bool IsStudioChoice(FileAssociationService.AssociationState? state)
    {
        var choice = state?.UserChoice;
        // Accepts either a studio ProgID prefix or the per-application entry for the editor
        // executable, ignoring case either way.
        return choice is not null && (choice.StartsWith("JurassicWar.WorldStudio.", StringComparison.OrdinalIgnoreCase) || choice.Equals(@"Applications\JurassicWar.Editor.exe", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When inspection throws, the states list is empty, every row shows "unavailable", the
    /// confirmed count is 0 and the status shows only the error.
    /// </summary>
    private void RefreshStatus()
    {
        IReadOnlyList<FileAssociationService.AssociationState> states;
        try
        {
            states = _inspect();
            _inspectionError = null;
        }
        catch (Exception exception)
        {
            states = Array.Empty<FileAssociationService.AssociationState>();
            _inspectionError = "Windows file-opening status could not be read: " + exception.Message +
                " Refresh to try again; your current choices are unchanged.";
        }
        // Rows are rebuilt from scratch each time, so repeated refreshes do not pile up entries.
        _associations.Children.Clear();
        foreach (var type in DocumentShell.Types)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var extension = new TextBlock { Text = type.Extension, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0), ToolTip = type.Name };
            Localization.EditorLocalization.SetPreserveText(extension, true);
            row.Children.Add(extension);
            // The first inspected entry whose extension matches, ignoring case, is used; when none
            // matches, null is passed and the row reads "Not registered".
            var value = new TextBlock { Text = _inspectionError is null ? DescribeAssociation(states.FirstOrDefault(s => s.Extension.Equals(type.Extension, StringComparison.OrdinalIgnoreCase))) : "Windows choice unavailable", TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            _associations.Children.Add(row);
        }
        _confirmedDefaults = _inspectionError is null ? DocumentShell.Types.Count(type => IsStudioChoice(states.FirstOrDefault(s => s.Extension.Equals(type.Extension, StringComparison.OrdinalIgnoreCase)))) : 0;
        // With 2 of 6 types confirmed, for example, the middle message shows "2 of 6"; with 0 the
        // user is pointed to setup.
        _status.Text = _inspectionError ?? (_confirmedDefaults == DocumentShell.Types.Count
            ? "Windows confirms all six file types use World Studio."
            : _confirmedDefaults > 0
                ? $"Windows confirms {_confirmedDefaults} of {DocumentShell.Types.Count} file types use World Studio. Choose any remaining defaults in Windows settings."
                : "No World Studio defaults are confirmed in Windows yet. Set up file opening, then choose the app in Windows settings.");
    }

    private static void Body(string text, StackPanel body) => body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), LineHeight = 20 });

    /// <summary>
    /// Each tool button goes through Run, so a failing delegate such as the clipboard copy only
    /// changes the status text.
    /// </summary>
    private void Tool(WrapPanel tools, string label, Action action)
    {
        var button = new Button { Content = label, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 8) };
        button.Click += (_, _) => Run(action);
        tools.Children.Add(button);
    }
}
