using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JurassicWar.Core.Graphics;

namespace JurassicWar.Editor;

// The constructor: the tool strip, zoom and grid controls, the layered drawing surface and the
// colour bar that the rest of PixelPainter reads through its readonly fields.
sealed partial class PixelPainter
{
    /// <param name="group">The radio group of the tool buttons; each painter of a window needs its own.</param>
    /// <param name="image">The image the artwork is drawn into and that takes the mouse.</param>
    internal PixelPainter(PwarPalette palette, string group, Image image)
    {
        _palette = palette;
        _image = image;
        RadioButton Tool(string path, string tip, string name) =>
            StudioUi.ToolButton(new RadioButton { GroupName = group }, StudioUi.Vector(path), tip, name);
        _pencil = Tool("M2,14 L3,10 L11,2 L14,5 L6,13 Z", "Pencil (B)", "Pencil");
        _line = Tool("M2,14 L14,2", "Line (L)", "Line");
        _rect = Tool("M2.5,3.5 H13.5 V12.5 H2.5 Z", "Rectangle (R)", "Rectangle");
        _box = Tool("M2,3 H14 V13 H2 Z", "Filled rectangle (Shift+R)", "Filled rectangle");
        _fill = Tool("M3,8 L8,3 L13,8 L8,13 Z M13,10 V14", "Fill (F)", "Fill");
        _eraser = Tool("M2,11 L7,6 L12,11 L9,14 H5 Z", "Eraser (E): paints transparent colour 0", "Eraser");
        _select = Tool("M2.5,2.5 H5 M7,2.5 H9 M11,2.5 H13.5 V5 M13.5,7 V9 M13.5,11 V13.5 H11 M9,13.5 H7 M5,13.5 H2.5 V11 M2.5,9 V7 M2.5,5 V2.5", "Select (M): drag to select, drag inside to move", "Select");
        _replace = Tool("M3,5 H11 L9,3 M13,11 H5 L7,13", "Replace colour", "Replace colour");
        _picker = Tool("M10,2 L14,6 L6,14 H2 V10 Z", "Colour picker (I, or Alt+click)", "Colour picker");
        _pencil.IsChecked = true;
        _toolGroup = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var tool in new[] { _pencil, _line, _rect, _box, _fill, _eraser, _select, _replace, _picker })
            _toolGroup.Children.Add(tool);
        _brush = new ComboBox { ItemsSource = new[] { "1 px", "2 px", "3 px", "4 px" }, SelectedIndex = 0, ToolTip = "Brush size", VerticalAlignment = VerticalAlignment.Center };
        _zoom = new ComboBox { ItemsSource = ZoomLevels.Select(z => z == 0 ? "Fit" : $"{z}x").ToArray(), SelectedIndex = 0, ToolTip = "Zoom (+ and −)", VerticalAlignment = VerticalAlignment.Center };
        _showGrid = StudioUi.TextToggleButton(new CheckBox { Content = "Grid", IsChecked = true }, "Pixel grid from 6x zoom");
        _zoom.SelectionChanged += (_, _) => Refresh();
        _showGrid.Checked += (_, _) => Refresh();
        _showGrid.Unchecked += (_, _) => Refresh();

        ShiftMenu = new ContextMenu();
        foreach (var (header, transform) in new[]
        {
            ("Flip horizontally", PaintTransform.FlipHorizontal), ("Flip vertically", PaintTransform.FlipVertical),
            ("Rotate 90°", PaintTransform.Rotate90), ("Rotate 180°", PaintTransform.Rotate180),
            ("Shift left", PaintTransform.ShiftLeft), ("Shift right", PaintTransform.ShiftRight),
            ("Shift up", PaintTransform.ShiftUp), ("Shift down", PaintTransform.ShiftDown),
        })
            ShiftMenu.Items.Add(StudioUi.Item(header, () => ApplyTransform(transform)));
        Actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        Actions.Children.Add(StudioUi.IconButton(StudioUi.Vector("M4,6 A5,5 0 1 1 4,11 M4,2 V6 H8"), "Undo (Ctrl+Z)", "Undo", () => Undo?.Invoke()));
        Actions.Children.Add(StudioUi.IconButton(StudioUi.Vector("M12,6 A5,5 0 1 0 12,11 M12,2 V6 H8"), "Redo (Ctrl+Y)", "Redo", () => Redo?.Invoke()));
        var transformButton = StudioUi.IconButton(StudioUi.Vector("M8,1 V15 M1,8 H15"), "Flip, rotate and shift", "Transform", () => { });
        transformButton.Click += (_, _) => { ShiftMenu.PlacementTarget = transformButton; ShiftMenu.IsOpen = true; };
        Actions.Children.Add(transformButton);
        Tools = new WrapPanel();
        Tools.Children.Add(StudioUi.Group(_toolGroup));
        Tools.Children.Add(StudioUi.Group(_brush, _zoom, _showGrid));
        Tools.Children.Add(StudioUi.Group(Actions));
        Strip = StudioUi.Strip(Tools);

        // Layers from the bottom: underlay (onion skins), the artwork, the grid, the selection
        // frame and an overlay for marks; only the artwork takes the mouse.
        Underlay = new Canvas { IsHitTestVisible = false };
        Overlay = new Canvas { IsHitTestVisible = false };
        _gridLines = new Canvas { IsHitTestVisible = false };
        _selectionLayer = new Canvas { IsHitTestVisible = false };
        _selectionBox = new Rectangle { Stroke = Brushes.White, StrokeThickness = 1, StrokeDashArray = [3, 2], Visibility = Visibility.Collapsed };
        _selectionLayer.Children.Add(_selectionBox);
        _image.Stretch = Stretch.Fill;
        Surface = new Grid { Background = Checker(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (UIElement layer in new UIElement[] { Underlay, _image, _gridLines, _selectionLayer, Overlay })
            Surface.Children.Add(layer);
        View = new ScrollViewer { Content = Surface, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Fit zoom follows the view's size.
        View.SizeChanged += (_, _) => { if (_zoom.SelectedIndex <= 0) Refresh(); };
        View.PreviewMouseWheel += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            ZoomStep(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        };
        _image.MouseDown += ViewDown;
        _image.MouseMove += ViewMove;
        _image.MouseLeftButtonUp += (_, _) => EndStroke();

        _primarySwatch = new Rectangle { Width = 28, Height = 28, Stroke = Brushes.Black, ToolTip = "Left button colour" };
        _secondarySwatch = new Rectangle { Width = 20, Height = 20, Stroke = Brushes.Black, Margin = new Thickness(4, 8, 0, 0), ToolTip = "Right button colour (X swaps)" };
        _secondarySwatch.MouseLeftButtonDown += (_, _) => SwapColours();
        _colourLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        ColourBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        ColourBar.Children.Add(_primarySwatch);
        ColourBar.Children.Add(_secondarySwatch);
        ColourBar.Children.Add(_colourLabel);
        PaletteGrid = new UniformGrid { Columns = 16, Rows = 16 };
        ShowColour();
    }
}
