/*
 * Builds a searchable help window in which a category box and a search box filter a fixed set of
 * topics into a list, and selecting a topic fills a detail pane with its text, action buttons and
 * an optional preview loaded asynchronously. The `_selection` counter is shared by selection and
 * closing as a generation number, so a preview that completes after a newer selection, or after
 * the window closed, is dropped. A static helper turns a palette-indexed frame or a byte sample
 * buffer into frozen bitmaps for such previews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

sealed record SupportAction(string Label, Action Run);

sealed record SupportTopic(string Category, string Title, string Summary, string Detail,
    IReadOnlyList<SupportAction> Actions)
{
    /// <summary>
    /// The list's item template binds to the whole record, so this text (title, newline, summary)
    /// is what each list row shows.
    /// </summary>
    public override string ToString() => Title + "\n" + Summary;
    /// <summary>
    /// Optional; when null, selecting the topic shows only its static detail and no preview is
    /// awaited.
    /// </summary>
    public Func<System.Threading.Tasks.Task<SupportPreview>>? Preview { get; init; }
}
sealed record SupportPreview(string Text, ImageSource? Image = null);

sealed class SupportHubWindow : Window
{
    private readonly SupportTopic[] _topics;
    private readonly TextBox _search = new()
    {
        MinHeight = 32,
        Padding = new Thickness(8),
        ToolTip = "Search names, commands, sections and explanations. Ctrl+F focuses search; Esc clears it or closes this window."
    };
    private readonly ComboBox _category = new() { MinWidth = 170, MinHeight = 32 };
    private readonly ListBox _list = new() { HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
    private readonly TextBlock _title = new() { FontFamily = new FontFamily("Georgia"), FontSize = 22, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(215, 189, 112)) };
    private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22 };
    private readonly Image _preview = new() { MaxHeight = 160, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) };
    private readonly WrapPanel _actions = new() { Margin = new Thickness(0, 14, 0, 0) };
    /// <summary>
    /// Generation counter: each selection takes the next value, and a preview result is applied
    /// only if the value is still current when the await completes.
    /// </summary>
    private long _selection;

    internal SupportHubWindow(string title, string scope, IEnumerable<SupportTopic> topics, string? query = null)
    {
        Title = title; Width = 1020; Height = 700; MinWidth = 640; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(16, 28, 22));
        Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 227));
        // Copied once into an array so every filter pass enumerates the same topics, in their
        // given order.
        _topics = topics.ToArray();

        DockPanel rootDock = new() { Margin = new Thickness(22) }; Content = rootDock;
        StackPanel top = new() { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(top, Dock.Top); rootDock.Children.Add(top);
        Border header = StudioArtwork.Header(title, scope); header.Margin = new Thickness(0, 0, 0, 12); top.Children.Add(header);
        DockPanel search = new(); top.Children.Add(search);
        DockPanel.SetDock(_category, Dock.Right); search.Children.Add(_category);
        _search.Margin = new Thickness(0, 0, 10, 0); search.Children.Add(_search);
        // This label must match the literal that `Filter` compares against to mean "no category
        // restriction".
        _category.Items.Add("All sections");
        // Distinct keeps first-seen order, so categories appear in the order topics were supplied.
        foreach (string category in _topics.Select(topic => topic.Category).Distinct()) _category.Items.Add(category);
        _category.SelectedIndex = 0;

        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.38, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.62, GridUnitType.Star) });
        rootDock.Children.Add(main);
        _list.Margin = new Thickness(0, 0, 20, 0); _list.Background = new SolidColorBrush(Color.FromRgb(25, 43, 33)); _list.Foreground = Foreground;
        main.Children.Add(_list);
        // The binding has no path, so the `TextBlock` receives the `SupportTopic` itself and
        // displays it through `ToString`.
        var item = new FrameworkElementFactory(typeof(TextBlock)); item.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding()); item.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap); item.SetValue(TextBlock.PaddingProperty, new Thickness(8));
        _list.ItemTemplate = new DataTemplate { VisualTree = item };
        var detailPanel = new StackPanel(); detailPanel.Children.Add(_title); detailPanel.Children.Add(_preview); detailPanel.Children.Add(_detail); detailPanel.Children.Add(_actions);
        var detailScroll = new ScrollViewer { Content = detailPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(detailScroll, 1); main.Children.Add(detailScroll);

        _search.TextChanged += (_, _) => Filter();
        _category.SelectionChanged += (_, _) => Filter();
        _list.SelectionChanged += async (_, _) => await ShowSelectionAsync();
        // The explicit `Filter` call is needed because a null or empty query leaves the text
        // unchanged, and then `TextChanged` would not fire to populate the list.
        _search.Text = query ?? ""; Filter();
        Loaded += (_, _) => _search.Focus();
        // Bumping the generation on close makes any in-flight preview see a stale number and skip
        // updating the closed window.
        Closed += (_, _) => _selection++;
        // PreviewKeyDown tunnels, so Ctrl+F and Esc are seen here before the focused text box or
        // list can consume them.
        PreviewKeyDown += HandleSearchKey;
    }

    private void HandleSearchKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F &&
            (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
        {
            _search.Focus();
            _search.SelectAll();
            e.Handled = true;
            return;
        }

        // Esc works in two steps: the first press clears a non-empty search, and only a press with
        // an empty box closes the window.
        if (e.Key != System.Windows.Input.Key.Escape) return;
        if (_search.Text.Length > 0)
        {
            _search.Clear();
            _search.Focus();
        }
        else Close();
        e.Handled = true;
    }

    /// <summary>
    /// Matches against both the raw and the translated text of every field and action label,
    /// case-insensitively; an empty query matches every topic because `Contains("")` is true.
    /// </summary>
    private static bool Matches(SupportTopic topic, string query) =>
        string.Join(" ", topic.Category, topic.Title, topic.Summary, topic.Detail,
            string.Join(" ", topic.Actions.Select(a => a.Label))).Contains(query, StringComparison.OrdinalIgnoreCase) ||
        string.Join(" ",
            EditorLocalization.Translate(topic.Category),
            EditorLocalization.Translate(topic.Title),
            EditorLocalization.Translate(topic.Summary),
            EditorLocalization.Translate(topic.Detail),
            string.Join(" ", topic.Actions.Select(a => EditorLocalization.Translate(a.Label))))
            .Contains(query, StringComparison.OrdinalIgnoreCase);
    private void Filter()
    {
        string query = _search.Text.Trim();
        string category = _category.SelectedItem?.ToString() ?? "All sections";
        _list.ItemsSource = _topics.Where(t => (category == "All sections" || t.Category == category) && Matches(t, query)).ToArray();
        // Setting index 0 fires `SelectionChanged`, which shows the first match; with no items the
        // selection stays empty, `ShowSelectionAsync` only clears actions and preview, and the
        // placeholder text below is written afterwards.
        _list.SelectedIndex = 0;
        if (_list.Items.Count == 0)
        {
            _title.Text = "No matching result";
            _detail.Text = "Try a shorter search or choose All sections.";
            _actions.Children.Clear();
            _preview.Source = null;
        }
    }

    private async System.Threading.Tasks.Task ShowSelectionAsync()
    {
        // Taken before any await, so later selections or a close will move `_selection` past this
        // value.
        long selection = ++_selection;
        _actions.Children.Clear();
        _preview.Source = null;
        var selected = _list.SelectedItem;
        // A null selection, for example after filtering to nothing, leaves title and detail for
        // `Filter` to set.
        if (selected is not SupportTopic topic) return;
        _title.Text = topic.Title; _detail.Text = topic.Detail;
        foreach (SupportAction action in topic.Actions)
        {
            Button button = new() { Content = action.Label, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 8) };
            button.Click += (_, _) =>
            {
                // Action failures are reported in a message box rather than escaping the click
                // handler.
                try { action.Run(); }
                catch (Exception exception) { _ = MessageBox.Show(this, exception.Message, "Cannot complete action"); }
            };
            _actions.Children.Add(button);
        }
        // Everything up to here runs synchronously inside the selection event; only the preview
        // fetch is awaited.
        if (topic.Preview == null) return;
        try
        {
            SupportPreview preview = await topic.Preview();
            // A newer selection or a close happened during the await, so this result belongs to a
            // topic no longer shown.
            if (selection != _selection) return;
            _detail.Text = topic.Detail + "\n\n" + preview.Text; _preview.Source = preview.Image;
        }
        catch (Exception exception)
        {
            // Errors are shown only for the current generation, so a late failure cannot overwrite
            // another topic's text.
            if (selection == _selection) _detail.Text = topic.Detail + "\n\nPreview unavailable: " + exception.Message;
        }
    }
}

/// <summary>No-runtime data previews for recovery without opening the game surface.</summary>
static class SupportRecoveryArtwork
{
    /// <summary>
    /// Returns null unless the frame is non-null, 1 to 512 pixels on each side, and has exactly
    /// Width×Height pixel indices. For example, a 2×2 frame yields a 16-byte BGRA buffer with a
    /// stride of 8.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapSource? Frame(
        JurassicWar.Core.Graphics.PwarPalette palette,
        JurassicWar.Core.Maps.CustomAssetPack.Frame? frame)
    {
        if (frame == null || frame.Width is < 1 or > 512 || frame.Height is < 1 or > 512 ||
            frame.Pixels.Length != frame.Width * frame.Height) return null;
        byte[] bgra = new byte[frame.Width * frame.Height * 4];
        for (int i = 0; i < frame.Pixels.Length; i++)
        {
            int index = frame.Pixels[i];
            var color = palette.Colors[index];
            bgra[i * 4] = color.B; bgra[i * 4 + 1] = color.G; bgra[i * 4 + 2] = color.R;
            // Index 0 is fully transparent, index 1 gets alpha 96 (partly see-through), and every
            // other index is opaque; Bgra32 is unpremultiplied, so the colour bytes are stored
            // unscaled.
            bgra[i * 4 + 3] = index == 0 ? (byte)0 : index == 1 ? (byte)96 : (byte)255;
        }
        var image = System.Windows.Media.Imaging.BitmapSource.Create(
            frame.Width, frame.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, bgra, frame.Width * 4);
        // Freezing lets the bitmap be created on one thread and displayed by the UI thread, as a
        // `Preview` task may do.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Draws each of the 320 columns as a vertical line spanning the minimum and maximum of its
    /// slice of samples. With 640 samples, column 0 covers samples 0–1; with 100 samples, columns 0
    /// and 1 both compute first = 0 and last = 1, so short buffers repeat samples.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapSource? Waveform(
        byte[]? samples)
    {
        if (samples == null || samples.Length == 0) return null;
        const int width = 320, height = 90;
        var visual = new System.Windows.Media.DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(16, 28, 22)), null,
                new Rect(0, 0, width, height));
            var pen = new System.Windows.Media.Pen(
                new SolidColorBrush(Color.FromRgb(215, 189, 112)), 1);
            for (int x = 0; x < width; x++)
            {
                int first = (int)((long)x * samples.Length / width);
                // Forcing `last` above `first` guarantees that each column reads at least one
                // sample.
                int last = Math.Max(first + 1, (int)((long)(x + 1) * samples.Length / width));
                int min = 255, max = 0;
                for (int i = first; i < last && i < samples.Length; i++)
                {
                    min = Math.Min(min, samples[i]); max = Math.Max(max, samples[i]);
                }
                // Byte 128 sits on the centre line at y = 44, and each step from 128 moves 0.3
                // pixels: a sample of 255 plots at about 5.9 and a sample of 0 at about 82.4.
                drawing.DrawLine(
                    pen, new Point(x, (height - 2) / 2.0 - (max - 128) * .30),
                    new Point(x, (height - 2) / 2.0 - (min - 128) * .30));
            }
        }
        // `RenderTargetBitmap` renders into premultiplied Pbgra32; it is frozen so it can be
        // shared like the frame bitmaps.
        var image = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        image.Render(visual); image.Freeze();
        return image;
    }
}
