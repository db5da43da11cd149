using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace JurassicWar.Editor;

/// <summary>
/// The campaign guide. Its shared look (step rows, progress bar, guide buttons and illustration
/// icons) is also used by the creation guides.
/// </summary>
internal sealed class CampaignGuideWindow : Window
{
    static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>The GuideStep, GuideProgress, GuideButton and GuidePrimaryButton styles.</summary>
    internal static ResourceDictionary CreationGuideResources()
    {
        var resources = new ResourceDictionary();
        var step = new Style(typeof(ListBoxItem));
        step.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 9, 8, 9)));
        step.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
        step.Setters.Add(new Setter(Control.ForegroundProperty, Brush("StudioText")));
        step.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        step.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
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
