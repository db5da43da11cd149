using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

/// <summary>The studio's shared presentation pieces: the title band of its windows and their backdrop.</summary>
internal static class StudioArtwork
{
    /// <summary>A deep jungle-green gradient, the same for every window that asks for it.</summary>
    internal static Brush Backdrop() => new LinearGradientBrush(Color.FromRgb(30, 52, 38), Color.FromRgb(12, 22, 17), 90);

    /// <summary>A heading band with the window's title and one line of what it is for.</summary>
    internal static Border Header(string title, string subtitle)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = title,
            TextWrapping = TextWrapping.Wrap,
            Style = Application.Current?.TryFindResource("StudioHeading") as Style
        });
        text.Children.Add(new TextBlock
        {
            Text = subtitle,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Resource("StudioMuted", Color.FromRgb(170, 186, 166))
        });
        return new Border
        {
            Background = Backdrop(),
            BorderBrush = Resource("StudioBorder", Color.FromRgb(62, 92, 70)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 14, 18, 14),
            Child = text
        };
    }

    // Outside a running App (a host that loads the assembly) the theme keys are absent.
    private static Brush Resource(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}
