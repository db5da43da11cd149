/*
 * Builds the small WPF pieces used by the studio windows. StudioToolWindow picks up the
 * application's Window style. StudioUi supplies icon-font glyph strings and path-markup icon
 * shapes, and builders for buttons, toggles, drop-down menu buttons, menu items, dividers, grouped
 * strips, form rows, notes, captions and help sections. Styles and brushes are looked up by key in
 * the application resources; a style is applied only when found, and brushes fall back to fixed
 * colours. MenuButton opens its drop-down through StudioMenuGuard.Open, so the guard's anchoring
 * checks apply to it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

internal class StudioToolWindow : Window
{
    internal StudioToolWindow()
    {
        // An implicit style keyed by typeof(Window) is not applied to a subclass on its own, so it
        // is bound by resource reference and follows any later replacement of that resource.
        SetResourceReference(StyleProperty, typeof(Window));
    }
}

internal static class StudioUi
{
    /// <summary>
    /// WPF tries the families in list order and uses the first one that can render each glyph.
    /// </summary>
    internal const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>
    /// Each G constant is a single character from the icon font, shown through Glyph.
    /// </summary>
    internal const string GPencil = "\uE70F";
    internal const string GEraser = "\uE75C";
    internal const string GUndo = "\uE7A7";
    internal const string GRedo = "\uE7A6";
    internal const string GZoomIn = "\uE8A3";
    internal const string GZoomOut = "\uE71F";
    internal const string GRotate = "\uE7AD";
    internal const string GCopy = "\uE8C8";
    internal const string GPaste = "\uE77F";
    internal const string GDelete = "\uE74D";
    internal const string GPlay = "\uE768";
    internal const string GPrevious = "\uE76B";
    internal const string GNext = "\uE76C";
    internal const string GSelect = "\uE8B3";
    internal const string GPicker = "\uEF3C";
    internal const string GGrid = "\uE80A";
    internal const string GSwap = "\uE8AB";
    internal const string GImport = "\uE8B5";
    internal const string GExport = "\uEDE1";
    internal const string GAdd = "\uE710";
    internal const string GChevronDown = "\uE70D";
    internal const string GFolder = "\uE838";
    internal const string GRestore = "\uE72C";

    /// <summary>
    /// Each P constant is WPF path markup laid out for the 16×16 box that Vector creates. Plain
    /// constants are drawn as strokes, and the matching Fill constants are passed as Vector's fill
    /// argument.
    /// </summary>
    internal const string PLine = "M3,13 L13,3";
    internal const string PRectangle = "M2.5,3.5 H13.5 V12.5 H2.5 Z";
    internal const string PFilledRectangle = "M2,3 H14 V13 H2 Z";
    internal const string PBucket = "M2.5,7.5 L7.5,2.5 L12.5,7.5 L7.5,12.5 Z M2.5,7.5 H12.5 M5,5 L3,3";
    internal const string PBucketDrop = "M14,9 Q15.6,11.6 14,13.2 Q12.4,11.6 14,9 Z";
    internal const string PReplace = "M1.5,1.5 H7.5 V7.5 H1.5 Z M9.5,4.5 H12.5 V7 M11,5.6 L12.5,7.2 L14,5.6";
    internal const string PReplaceFill = "M8.5,8.5 H14.5 V14.5 H8.5 Z";
    internal const string PFlipH = "M8,1 V15 M9.5,4 L14.5,12 H9.5 Z";
    internal const string PFlipHFill = "M6.5,4 L1.5,12 H6.5 Z";
    internal const string PFlipV = "M1,8 H15 M4,9.5 L12,14.5 V9.5 Z";
    internal const string PFlipVFill = "M4,6.5 L12,1.5 V6.5 Z";
    internal const string PShift = "M8,1.5 V14.5 M1.5,8 H14.5 M8,1.5 L6,3.5 M8,1.5 L10,3.5 M8,14.5 L6,12.5 M8,14.5 L10,12.5 M1.5,8 L3.5,6 M1.5,8 L3.5,10 M14.5,8 L12.5,6 M14.5,8 L12.5,10";
    internal const string POnion = "M5.5,1.5 H14.5 V10.5 M3.5,3.5 H12.5 V12.5 M1.5,5.5 H10.5 V14.5 H1.5 Z";
    internal const string PMirror = "M8,1 V15 M6,4.5 L2,8 L6,11.5 M10,4.5 L14,8 L10,11.5";
    internal const string PHotspot = "M8,1 V5.5 M8,10.5 V15 M1,8 H5.5 M10.5,8 H15 M6.5,8 A1.5,1.5 0 1 0 9.5,8 A1.5,1.5 0 1 0 6.5,8";
    internal const string PFlag = "M3.5,15 V1.5";
    internal const string PFlagFill = "M3.5,1.5 H13 L10.5,5 L13,8.5 H3.5 Z";
    internal const string PFlagOff = "M3.5,15 V1.5 M3.5,1.5 H13 L10.5,5 L13,8.5 H3.5 M1.5,13.5 L14.5,1.5";
    internal const string PBrush = "M14.5,1.5 L7.5,8.5";
    internal const string PBrushFill = "M7.8,8.2 C5.6,7.6 4.2,9.2 4.2,11.2 C4.2,12.6 3.2,13.6 1.6,14 C5.4,15.4 9.4,13.6 8.8,9.6 Z";
    internal const string PAllFrames = "M1.5,4.5 H6.5 V11.5 H1.5 Z M9.5,4.5 H14.5 V11.5 H9.5 Z M6.5,8 H9.5";

    /// <summary>
    /// Returns null when there is no Application, the key is missing or the resource is not a
    /// Style; the callers then leave the control's default style in place.
    /// </summary>
    private static Style? Find(string key)
    {
        return Application.Current?.TryFindResource(key) as Style;
    }

    internal static FrameworkElement Glyph(string glyph, double size = 16.0)
    {
        var text = new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily(IconFont),
            FontSize = size,
            TextWrapping = TextWrapping.NoWrap,
            Padding = new Thickness(0.0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        EditorLocalization.SetPreserveText(text, true);
        return text;
    }

    /// <summary>
    /// Binds to the Foreground of the nearest Control ancestor, so icon shapes repaint when a style
    /// trigger changes the host button's foreground.
    /// </summary>
    private static System.Windows.Data.Binding ForegroundOfControl() => new("Foreground")
    {
        RelativeSource = new System.Windows.Data.RelativeSource(
            System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1),
    };

    /// <summary>
    /// The fill path is added before the stroke path, so the outline draws on top. An empty stroke
    /// gives a fill-only icon, and a null fill gives an outline only. Geometry.Parse throws on
    /// malformed markup.
    /// </summary>
    internal static FrameworkElement Vector(string stroke, string? fill = null)
    {
        var canvas = new Grid { Width = 16, Height = 16, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, SnapsToDevicePixels = true };
        if (fill != null)
        {
            var fillPath = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(fill) };
            fillPath.SetBinding(System.Windows.Shapes.Shape.FillProperty, ForegroundOfControl());
            canvas.Children.Add(fillPath);
        }
        if (stroke.Length > 0)
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(stroke),
                StrokeThickness = 1.4,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            };
            path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, ForegroundOfControl());
            canvas.Children.Add(path);
        }
        return canvas;
    }

    /// <summary>One row of a studio form: a caption of the given width beside its controls.</summary>
    internal static StackPanel Row(string caption, double captionWidth, params UIElement[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock { Text = caption, Width = captionWidth, VerticalAlignment = VerticalAlignment.Center });
        // Controls follow the caption in argument order; with none, the row holds only the
        // caption.
        foreach (var control in controls) row.Children.Add(control);
        return row;
    }

    internal static FrameworkElement Badge(string text)
    {
        var badge = new TextBlock
        {
            Text = text,
            FontSize = 11.0,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.NoWrap,
            Padding = new Thickness(0.0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        EditorLocalization.SetPreserveText(badge, true);
        return badge;
    }

    /// <summary>
    /// Generic so the caller gets back the same instance typed as its own ToggleButton subclass,
    /// for example a RadioButton, ready for further setup.
    /// </summary>
    internal static T ToolButton<T>(T toggle, FrameworkElement icon, string tip, string name)
        where T : ToggleButton
    {
        if (Find("StudioToolToggle") is { } style)
        {
            toggle.Style = style;
        }
        toggle.Content = icon;
        toggle.ToolTip = tip;
        toggle.Margin = new Thickness(1.0);
        toggle.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        AutomationProperties.SetName(toggle, name);
        return toggle;
    }

    /// <summary>
    /// Unlike ToolButton, this leaves Content and the automation name to the caller.
    /// </summary>
    internal static T TextToggleButton<T>(T toggle, string tip)
        where T : ToggleButton
    {
        if (Find("StudioTextToggle") is { } style)
        {
            toggle.Style = style;
        }
        toggle.ToolTip = tip;
        toggle.Margin = new Thickness(1.0);
        toggle.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        return toggle;
    }

    /// <summary>
    /// The click action is wrapped in a handler that ignores the event arguments.
    /// </summary>
    internal static System.Windows.Controls.Button IconButton(FrameworkElement icon, string tip, string name, Action click)
    {
        var button = new System.Windows.Controls.Button { Content = icon, ToolTip = tip, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        if (Find("StudioIconButton") is { } style)
        {
            button.Style = style;
        }
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Content is laid out as optional icon, optional text, then a small caret. The accessible name
    /// uses the text, or the tooltip when the text is empty.
    /// </summary>
    internal static System.Windows.Controls.Button MenuButton(string text, FrameworkElement? icon, string tip, params System.Windows.Controls.MenuItem[] items)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (icon is not null)
        {
            icon.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
            content.Children.Add(icon);
        }
        if (text.Length > 0)
        {
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap });
        }
        // Same code point as GChevronDown, drawn at size 10.
        var caret = Glyph("\uE70D", 10.0);
        caret.Margin = new Thickness(6.0, 1.0, 0.0, 0.0);
        content.Children.Add(caret);
        var button = new System.Windows.Controls.Button { Content = content, ToolTip = tip, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        if (Find("StudioMenuButton") is { } style)
        {
            button.Style = style;
        }
        AutomationProperties.SetName(button, text.Length > 0 ? text : tip);
        // The menu is also set as the button's ContextMenu, so a right-click opens it too. A left
        // click first resets Placement to Bottom, then opens through StudioMenuGuard.Open; its
        // boolean result is ignored.
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        foreach (var item in items)
        {
            menu.Items.Add(item);
        }
        button.ContextMenu = menu;
        button.Click += (_, _) => { menu.Placement = PlacementMode.Bottom; StudioMenuGuard.Open(menu, button); };
        return button;
    }

    internal static System.Windows.Controls.MenuItem Item(string header, Action click, string? tip = null)
    {
        // A null tip leaves the item without a tooltip.
        var item = new System.Windows.Controls.MenuItem { Header = header, ToolTip = tip };
        item.Click += (_, _) => click();
        return item;
    }

    internal static FrameworkElement Divider()
    {
        // A 1×24 vertical bar, coloured with StudioStripBorder or DimGray when that brush is
        // missing.
        var divider = new Border
        {
            Width = 1.0,
            Height = 24.0,
            Margin = new Thickness(5.0, 0.0, 5.0, 0.0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = Application.Current?.TryFindResource("StudioStripBorder") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.DimGray,
        };
        return divider;
    }

    internal static Border Group(params UIElement[] items)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        foreach (var item in items)
        {
            // A WPF element can have only one parent, so an item already in a Panel is removed
            // from it before being added here; other kinds of parent are left untouched.
            if (item is FrameworkElement framework && framework.Parent is Panel parent)
            {
                parent.Children.Remove(framework);
            }
            panel.Children.Add(item);
        }
        return Group(panel);
    }

    internal static Border Group(StackPanel panel)
    {
        // Only the right edge has a border, so adjacent groups in a strip are split by a thin
        // line, with 5 units of padding before it.
        var border = new Border
        {
            Child = panel,
            BorderThickness = new Thickness(0.0, 0.0, 1.0, 0.0),
            BorderBrush = Application.Current?.TryFindResource("StudioStripBorder") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.DimGray,
            Padding = new Thickness(0.0, 0.0, 5.0, 0.0),
            Margin = new Thickness(0.0, 1.0, 5.0, 1.0),
        };
        return border;
    }

    internal static Border Strip(Panel content)
    {
        // Uses the StudioToolStrip style when it exists; otherwise the Border keeps default
        // styling.
        var border = new Border { Child = content };
        if (Application.Current?.TryFindResource("StudioToolStrip") is Style style)
        {
            border.Style = style;
        }
        return border;
    }

    internal static TextBlock Note(string text, double top = 6.0)
    {
        // Wraps text and uses StudioMuted, falling back to Gray; top sets only the gap above.
        return new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, top, 0.0, 0.0),
            Foreground = Application.Current?.TryFindResource("StudioMuted") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.Gray,
        };
    }

    internal static Expander HelpSection(params string[] texts)
    {
        // Each text becomes a Note with a top gap of 4, indented 20 units under the header.
        var body = new StackPanel { Margin = new Thickness(20.0, 0.0, 0.0, 4.0) };
        foreach (var text in texts)
        {
            body.Children.Add(Note(text, 4.0));
        }
        // Starts collapsed, with a fixed English header.
        return new Expander
        {
            Header = "Help & shortcuts",
            Content = body,
            IsExpanded = false,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
        };
    }

    internal static TextBlock Caption(string text, double top = 10.0)
    {
        // Semi-bold in StudioAccent, falling back to Goldenrod, with a default top gap of 10 and a
        // fixed 4 below.
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0.0, top, 0.0, 4.0),
            Foreground = Application.Current?.TryFindResource("StudioAccent") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.Goldenrod,
        };
    }
}
