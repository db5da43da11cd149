/*
 * A modal WPF dialog that collects a new map width, height and anchor, and previews where the
 * existing map sits inside the new bounds. The constructor fills the size boxes with the current
 * size and builds one arrow button per AnchorSelect item. It wires text, selection and canvas-size
 * changes to UpdateSizePreview, which uses PreviewOffset to redraw two rectangles and a hint.
 * ResizeButton_Click validates the input again, and only on success does it set NewWidth,
 * NewHeight and Anchor and close with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JurassicWar.Editor;

public sealed record MapResizeRequest(int NewWidth, int NewHeight, MapResizeAnchor Anchor)
{
    /// <summary>
    /// Upper bounds enforced by both the preview and ResizeButton_Click; the lower bound in both
    /// places is 1 tile.
    /// </summary>
    public const int MaximumWidth = 256;
    public const int MaximumHeight = 176;
}

public partial class MapResizeWindow
{
    private readonly int _currentWidth;
    private readonly int _currentHeight;
    public int NewWidth { get; private set; }
    public int NewHeight { get; private set; }
    public MapResizeAnchor Anchor { get; private set; }

    /// <summary>
    /// When set, InvalidRequest passes messages here and shows no MessageBox.
    /// </summary>
    internal Action<string>? ValidationNotice { get; set; }

    private void InvalidRequest(string message)
    {
        if (ValidationNotice != null)
        {
            ValidationNotice(message);
            return;
        }

        MessageBox.Show(
            this,
            message,
            "Resize map",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    public MapResizeWindow(int currentWidth, int currentHeight)
    {
        InitializeComponent();
        _currentWidth = currentWidth;
        _currentHeight = currentHeight;
        CurrentSizeText.Text = $"Current size: {currentWidth} x {currentHeight}";
        WidthBox.Text = currentWidth.ToString();
        HeightBox.Text = currentHeight.ToString();
        AnchorSelect.SelectedIndex = 0;
        // Arrows are picked by AnchorSelect position, so the items must follow this grid order
        // (top-left to bottom-right), and more than nine items would overrun the array.
        string[] arrows = ["↖", "↑", "↗", "←", "•", "→", "↙", "↓", "↘"];
        for (int index = 0; index < AnchorSelect.Items.Count; index++)
        {
            // The for-loop variable is shared across iterations, so each lambda needs its own
            // copy; capturing index directly would make every button select the final count.
            int saved = index;
            var source = (ComboBoxItem)AnchorSelect.Items[index];
            var button = new Button
            {
                Content = arrows[index], ToolTip = source.Content,
                Margin = new Thickness(2), Height = 36, FontSize = 18
            };
            button.Click += (_, _) =>
            {
                AnchorSelect.SelectedIndex = saved;
                UpdateSizePreview();
            };
            AnchorGrid.Children.Add(button);
        }
        WidthBox.TextChanged += (_, _) => UpdateSizePreview();
        HeightBox.TextChanged += (_, _) => UpdateSizePreview();
        AnchorSelect.SelectionChanged += (_, _) => UpdateSizePreview();
        // The scale depends on the canvas ActualWidth, so the preview is redrawn once layout gives
        // the canvas a real size.
        SizePreview.SizeChanged += (_, _) => UpdateSizePreview();
        UpdateSizePreview();
    }

    /// <summary>
    /// Returns where the old map's top-left corner lands in new tile coordinates. Example: old
    /// width 100, new width 120, Top anchor gives horizontalSpare 20 and Left 10; shrinking to 80
    /// gives -10, so content moves left. Integer division truncates toward zero, so a spare of 5
    /// gives 2 and -5 gives -2. The default arm covers the centre anchor and any value not listed.
    /// </summary>
    internal static (int Left, int Top) PreviewOffset(
        int oldWidth, int oldHeight, int width, int height, MapResizeAnchor anchor)
    {
        int horizontalSpare = width - oldWidth;
        int verticalSpare = height - oldHeight;
        return anchor switch
        {
            MapResizeAnchor.TopLeft => (0, 0),
            MapResizeAnchor.Top => (horizontalSpare / 2, 0),
            MapResizeAnchor.TopRight => (horizontalSpare, 0),
            MapResizeAnchor.Left => (0, verticalSpare / 2),
            MapResizeAnchor.Right => (horizontalSpare, verticalSpare / 2),
            MapResizeAnchor.BottomLeft => (0, verticalSpare),
            MapResizeAnchor.Bottom => (horizontalSpare / 2, verticalSpare),
            MapResizeAnchor.BottomRight => (horizontalSpare, verticalSpare),
            _ => (horizontalSpare / 2, verticalSpare / 2)
        };
    }

    private void UpdateSizePreview()
    {
        // Skips drawing while the canvas is missing or no ComboBoxItem is selected.
        if (SizePreview == null || AnchorSelect.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }

        SizePreview.Children.Clear();
        // The button whose index equals the selected item's index gets a gold border; every other
        // button gets a fixed green one.
        for (int index = 0; index < AnchorGrid.Children.Count; index++)
        {
            ((Button)AnchorGrid.Children[index]).BorderBrush = index == AnchorSelect.SelectedIndex
                ? Brushes.Gold
                : new SolidColorBrush(Color.FromRgb(73, 92, 64));
        }

        // Invalid input leaves the canvas cleared and shows only the allowed range.
        if (!int.TryParse(WidthBox.Text, out int width) ||
            !int.TryParse(HeightBox.Text, out int height) ||
            width < 1 || height < 1 || width > MapResizeRequest.MaximumWidth ||
            height > MapResizeRequest.MaximumHeight)
        {
            ResizeHint.Text = $"Choose a size from 1 × 1 to {MapResizeRequest.MaximumWidth} × {MapResizeRequest.MaximumHeight} tiles.";
            return;
        }

        Enum.TryParse<MapResizeAnchor>(selectedItem.Tag.ToString(), out MapResizeAnchor anchor);
        var offset = PreviewOffset(_currentWidth, _currentHeight, width, height, anchor);
        // The bounding box covers both the new map (0,0 to width,height) and the shifted old map,
        // so neither rectangle is clipped. Example: old 100×80, new 120×60, centred, gives offset
        // (10,-10), x from 0 to 120 and y from -10 to 70.
        int minX = Math.Min(0, offset.Left);
        int minY = Math.Min(0, offset.Top);
        int maxX = Math.Max(width, _currentWidth + offset.Left);
        int maxY = Math.Max(height, _currentHeight + offset.Top);
        double availableWidth = Math.Max(100, SizePreview.ActualWidth);
        // Fits the box into the canvas width minus 12 px and 158 px of height, then centres it
        // within availableWidth by 170 px. Continuing the example with a 300 px canvas:
        // min(288/120, 158/80) = 1.975.
        double scale = Math.Min((availableWidth - 12) / (maxX - minX), 158.0 / (maxY - minY));
        double originX = (availableWidth - ((maxX - minX) * scale)) / 2;
        double originY = (170 - ((maxY - minY) * scale)) / 2;

        // Maps a tile rectangle to canvas pixels relative to minX/minY.
        void Outline(int left, int top, int w, int h, Brush fill, Brush stroke)
        {
            var rect = new Rectangle
            {
                Width = w * scale, Height = h * scale,
                Fill = fill, Stroke = stroke, StrokeThickness = 2
            };
            Canvas.SetLeft(rect, originX + ((left - minX) * scale));
            Canvas.SetTop(rect, originY + ((top - minY) * scale));
            SizePreview.Children.Add(rect);
        }

        // The old map is drawn first as a translucent olive fill, so the gold outline of the new
        // bounds stays on top.
        Outline(offset.Left, offset.Top, _currentWidth, _currentHeight,
            new SolidColorBrush(Color.FromArgb(150, 78, 100, 61)), Brushes.OliveDrab);
        Outline(0, 0, width, height, Brushes.Transparent, Brushes.Gold);
        ResizeHint.Text = $"{_currentWidth} × {_currentHeight} → {width} × {height} · " +
                          $"{selectedItem.Content} fixed · existing content shifts " +
                          $"{offset.Left:+0;-0;0}, {offset.Top:+0;-0;0} tiles. " +
                          (width < _currentWidth || height < _currentHeight
                              ? "Content beyond the gold outline will be cropped."
                              : "New space appears beyond the olive area.");
    }

    /// <summary>
    /// Checks width, height, maximum size and anchor in that order and reports only the first
    /// failure.
    /// </summary>
    private void ResizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WidthBox.Text?.Trim(), out int width) || width <= 0)
        {
            InvalidRequest("Enter a valid width.");
            return;
        }

        if (!int.TryParse(HeightBox.Text?.Trim(), out int height) || height <= 0)
        {
            InvalidRequest("Enter a valid height.");
            return;
        }

        if (width > MapResizeRequest.MaximumWidth || height > MapResizeRequest.MaximumHeight)
        {
            InvalidRequest($"Max size supported is {MapResizeRequest.MaximumWidth} x {MapResizeRequest.MaximumHeight}.");
            return;
        }

        // Unlike the preview, a missing or unparseable Tag rejects the request.
        if (AnchorSelect.SelectedItem is not ComboBoxItem selectedAnchor ||
            selectedAnchor.Tag == null ||
            !Enum.TryParse<MapResizeAnchor>(selectedAnchor.Tag.ToString(), out MapResizeAnchor parsedAnchor))
        {
            InvalidRequest("Select a valid anchor.");
            return;
        }

        NewWidth = width;
        NewHeight = height;
        Anchor = parsedAnchor;
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
