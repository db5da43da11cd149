/*
 * Shows a modal window that asks whether to apply or discard pending changes, and returns Yes, No
 * or Cancel. The buttons sit docked at the bottom, and a wrapped, vertically scrolling message
 * fills the remaining space. Each button's click handler stores its answer in a captured local and
 * closes the window. Localization runs once every control exists, just before the blocking
 * ShowDialog call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

// Three-choice dialog (Apply / Discard / Cancel), built in code with the
// studio theme brushes and localized through EditorLocalization.
internal static class DraftChangesDialog
{
    internal static MessageBoxResult Ask(Window owner, string message, string title, string applyLabel)
    {
        // The StudioSurface and StudioText keys must exist in application resources, because
        // FindResource throws when a key is not found.
        var dialog = new Window
        {
            Owner = owner,
            Title = title,
            Width = 560,
            Height = 260,
            MinWidth = 320,
            MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = (Brush)Application.Current.FindResource("StudioSurface"),
            Foreground = (Brush)Application.Current.FindResource("StudioText")
        };
        var root = new DockPanel { Margin = new Thickness(20) };
        dialog.Content = root;

        var buttons = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The buttons must be added before the ScrollViewer, since a DockPanel stretches its last
        // child over whatever space is left.
        DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(buttons);

        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(2, 0, 2, 0)
            }
        });

        // This value stays Cancel when the window is closed without clicking a button, for example
        // from the title bar.
        var result = MessageBoxResult.Cancel;
        // Cancel is both the default (Enter) and the cancel (Esc) button.
        var choices = new[]
        {
            (Label: applyLabel, Result: MessageBoxResult.Yes),
            (Label: "Discard", Result: MessageBoxResult.No),
            (Label: "Cancel", Result: MessageBoxResult.Cancel)
        };
        foreach (var choice in choices)
        {
            var answer = choice.Result;
            var button = new Button
            {
                Content = choice.Label,
                MinWidth = 90,
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(7, 0, 0, 0),
                IsCancel = answer == MessageBoxResult.Cancel,
                IsDefault = answer == MessageBoxResult.Cancel
            };
            button.Click += (_, _) =>
            {
                // The value is written inside the handler and read only after ShowDialog returns.
                result = answer;
                dialog.Close();
            };
            buttons.Children.Add(button);
        }

        // This must run before ShowDialog, because ShowDialog blocks until the window closes.
        JurassicWar.Editor.Localization.EditorLocalization.Apply(dialog);
        dialog.ShowDialog();
        return result;
    }
}
