using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

/// <summary>
/// What a creation can and cannot change in the original game, shown folded in every guide so
/// authors meet the limits before they plan around them.
/// </summary>
internal static class CreationLimitsHelp
{
    static readonly string[] Limits =
    [
        "A creation starts from an original behaviour family: artwork alone cannot turn a dinosaur into a caster.",
        "A custom spell variant tunes an existing effect slot; it cannot add a new spell.",
        "Terrain patterns use the original tile library; newly painted terrain tile artwork cannot be imported.",
        "A producer has at most one explicit custom output; tribe roster variants cover its other families.",
        "A scripted event holds up to eight actions; more than four need game 1.12.140.",
        "Packs are used in play only once saved and attached to a map or campaign."
    ];

    internal static UIElement Create()
    {
        var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var limit in Limits)
            list.Children.Add(new TextBlock
            {
                Text = "•  " + limit,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = Application.Current?.TryFindResource("StudioMuted") as Brush ?? Brushes.Gray
            });
        return new Expander { Header = "What creations can and cannot change", Content = list, Margin = new Thickness(0, 0, 0, 14) };
    }
}
