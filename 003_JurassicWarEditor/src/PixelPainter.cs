/*
 * Edits artwork held as one palette-index byte per pixel, row-major, and shows it as a zoomed BGRA
 * bitmap with an optional grid and selection box. Mouse presses, or direct calls to PressAt,
 * DragTo and EndStroke, work on copies: a press snapshots Source() into a base and a working
 * array, each drag redraws the working array, and the end of the stroke hands the result to Commit
 * unless nothing changed. Paste, delete, colour replace and whole-artwork transforms build a new
 * array and commit it at once. Busy is true during a drag and blocks these operations and the undo
 * shortcuts. The copy buffer is static, so it is shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media;
using JurassicWar.Core.Graphics;

namespace JurassicWar.Editor;

/// <summary>The editor's shared pixel surface: zoom, a grid that only appears for magnified
/// editing, a functional indexed palette, drawing and selection. It edits a copy and hands the
/// changed pixels back through <see cref="Commit"/>; it owns no file access or history.</summary>
sealed partial class PixelPainter
{
    /// <summary>
    /// Custom covers every button added through AddCustomTool; CurrentTool reports it ahead of any
    /// built-in tool.
    /// </summary>
    internal enum Tool { Pencil, Line, Rectangle, FilledRectangle, Fill, Eraser, Select, Replace, Picker, Custom }

    /// <summary>
    /// Entry 0 is not a scale: Refresh calls FitScale whenever the zoom box's index is 0 or less.
    /// The other entries are fixed scales chosen by index, and ZoomStep only moves among indices 1
    /// and up.
    /// </summary>
    static readonly double[] ZoomLevels = [0, 1, 2, 4, 8, 12, 16, 24];
    /// <summary>
    /// Holds the width, height and row-major indices of the last copied block. Because it is
    /// static, a block copied in one painter can be pasted in another.
    /// </summary>
    static (int W, int H, byte[] Pixels)? s_clipboard;

    internal const string ShortcutHelp = "Shortcuts: B pencil, L line, R rectangle, "
        + "Shift+R filled rectangle, F fill, E eraser, M select, I or Alt+click picker, "
        + "X swaps the two colours, + and − zoom, Ctrl+C and Ctrl+V copy and paste the "
        + "selection, Delete clears it.";

    /// <summary>
    /// Every colour lookup indexes Colors directly with a byte or a value masked to 0–255, so it
    /// must supply 256 entries.
    /// </summary>
    readonly PwarPalette _palette;
    readonly Image _image;
    readonly Canvas _gridLines, _selectionLayer;
    readonly Rectangle _selectionBox;
    readonly RadioButton _pencil, _line, _rect, _box, _fill, _eraser, _select, _replace, _picker;
    /// <summary>
    /// Custom tools in the order they were added, each paired with the callback that PressAt
    /// invokes with the clicked pixel.
    /// </summary>
    readonly List<(RadioButton Button, System.Action<int, int> Click)> _custom = [];
    readonly ComboBox _brush, _zoom;
    readonly CheckBox _showGrid;
    readonly Rectangle _primarySwatch, _secondarySwatch;
    readonly TextBlock _colourLabel;
    /// <summary>
    /// Paint reuses the bitmap and its BGRA buffer while the artwork size matches, and recreates
    /// both when the size changes.
    /// </summary>
    WriteableBitmap? _bitmap;
    byte[]? _buffer;
    /// <summary>
    /// Artwork size set by SetImage. Every pixel array must hold exactly _w × _h bytes, and each
    /// method that reads Source() stops when the length differs.
    /// </summary>
    int _w, _h;
    /// <summary>
    /// _strokeBase is the snapshot taken at the press, and _stroke is the working copy that is
    /// shown and later committed. Shape tools and moves copy the base back into _stroke on each
    /// drag step, so only the latest position shows.
    /// </summary>
    byte[]? _stroke, _strokeBase;
    (int X, int Y) _start;
    bool _selecting, _moving;
    /// <summary>
    /// Screen units per artwork pixel, as last set by Refresh.
    /// </summary>
    double _scale;
    (int, int, double, bool, int) _gridKey;
    readonly StackPanel _toolGroup;
    internal WrapPanel Tools { get; }
    internal Border Strip { get; }
    internal WrapPanel Actions { get; }
    internal ContextMenu ShiftMenu { get; }
    internal ScrollViewer View { get; }
    internal Grid Surface { get; }
    internal Canvas Underlay { get; }
    internal Canvas Overlay { get; }
    internal StackPanel ColourBar { get; }
    internal UniformGrid PaletteGrid { get; }

    /// <summary>Where the editing copy comes from, and where a finished edit goes.</summary>
    internal System.Func<byte[]?> Source { get; set; } = () => null;
    /// <summary>
    /// EndStroke passes the working array and then drops its own references. Paste, delete, replace
    /// and transforms pass a new array.
    /// </summary>
    internal System.Action<byte[]> Commit { get; set; } = _ => { };
    /// <summary>
    /// When Undo or Redo is null, the matching shortcut is reported as not handled.
    /// </summary>
    internal System.Action? Undo { get; set; }
    internal System.Action? Redo { get; set; }
    /// <summary>Lets the document apply a whole-artwork transform itself; returning true means it
    /// was handled there.</summary>
    internal System.Func<PaintTransform, bool>? TransformOverride { get; set; }
    /// <summary>When set, the replace tool calls this instead of making a whole-image swap.</summary>
    internal System.Action<byte, byte>? ReplaceColour { get; set; }
    /// <summary>
    /// Receives the working array after each drawing or move step, and null once the stroke ends.
    /// </summary>
    internal System.Action<byte[]?>? StrokeChanged { get; set; }
    /// <summary>
    /// Raised by ViewDown once a press lands on valid artwork and before any tool acts, so it also
    /// fires for colour picks.
    /// </summary>
    internal System.Action? Started { get; set; }
    internal System.Action<string>? Report { get; set; }
    /// <summary>
    /// Receives the scale after each Refresh.
    /// </summary>
    internal System.Action<double>? Rendered { get; set; }
    internal System.Action? ColourChanged { get; set; }
    /// <summary>Describes a palette index for its swatch tooltip and the status line; an editor can
    /// enrich it with the role the game gives that index.</summary>
    internal System.Func<int, string> PaletteTip { get; set; } = i => $"Colour {i}";
    /// <summary>
    /// Text for the colour label, asked for the primary index each time the swatches update.
    /// </summary>
    internal System.Func<int, string> ColourName { get; set; } = i => $"Colour {i}";
    /// <summary>When set, palette index 1 displays as a translucent drop shadow.</summary>
    internal bool ShadowIndex { get; set; }
    /// <summary>Every n-th grid line is drawn darker; 0 draws them all alike.</summary>
    internal int MajorGrid { get; set; }

    /// <summary>
    /// Wraps the given elements into one group and appends it to the tool panel.
    /// </summary>
    internal void AddToStrip(params UIElement[] items) => Tools.Children.Add(StudioUi.Group(items));

    /// <summary>
    /// A 16-unit tile of two darker squares on a dark ground. Absolute viewport units keep each
    /// tile at 16 units whatever size the painted element has.
    /// </summary>
    internal static System.Windows.Media.DrawingBrush Checker()
    {
        var group = new System.Windows.Media.DrawingGroup();
        using (var dc = group.Open())
        {
            var dark = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 49, 40));
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 36, 28)), null, new Rect(0, 0, 16, 16));
            dc.DrawRectangle(dark, null, new Rect(0, 0, 8, 8));
            dc.DrawRectangle(dark, null, new Rect(8, 8, 8, 8));
        }
        return new System.Windows.Media.DrawingBrush(group)
            { TileMode = System.Windows.Media.TileMode.Tile, ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 16, 16) };
    }

    internal int PixelWidth => _w;
    internal int PixelHeight => _h;
    internal double Scale => _scale;
    /// <summary>
    /// The bitmap Paint last wrote; it stays null until the first paint and is not updated while
    /// DisplayOverride is shown.
    /// </summary>
    internal WriteableBitmap? Bitmap => _bitmap;

    /// <summary>True while a drag is in progress; switching documents then would discard it.</summary>
    internal bool Busy => _stroke != null || _selecting || _moving;

    /// <summary>The in-progress pixels, or null outside a stroke.</summary>
    internal byte[]? Stroke => _stroke;

    (int Left, int Top, int Right, int Bottom)? _selection;
    /// <summary>
    /// Assigning through this property also redraws the box. Code inside the class writes the field
    /// directly where it redraws or hides the box separately.
    /// </summary>
    internal (int Left, int Top, int Right, int Bottom)? Selection
    {
        get => _selection;
        set { _selection = value; ShowSelection(); }
    }
    int _primary, _secondary;
    /// <summary>
    /// The mask keeps an index within the 256-entry palette: 257 becomes 1 and −1 becomes 255.
    /// </summary>
    internal int Primary { get => _primary; set { _primary = value & 0xFF; ShowColour(); } }
    internal int Secondary { get => _secondary; set { _secondary = value & 0xFF; ShowColour(); } }
    bool _transparency;

    /// <summary>Transparency artwork can punch holes with the eraser, which draws palette index 0.
    /// Opaque sets hide the tool and fill with the secondary colour instead.</summary>
    internal bool Transparency
    {
        get => _transparency;
        set
        {
            _transparency = value;
            _eraser.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the eraser while it is checked would leave the checked tool invisible, so the
            // pencil takes over.
            if (!value && _eraser.IsChecked == true) _pencil.IsChecked = true;
        }
    }

    /// <summary>When set, <see cref="Refresh"/> displays this instead of the edit copy. It is
    /// ignored while a stroke is being made.</summary>
    internal ImageSource? DisplayOverride { get => _displayOverride; set => _displayOverride = value; }
    ImageSource? _displayOverride;

    /// <summary>
    /// Write-only: the replace button's tooltip becomes a fixed heading followed by the given text.
    /// </summary>
    internal string ReplaceTip
    {
        set => _replace.ToolTip = "Replace colour\n" + value;
    }

    /// <summary>
    /// Worked out from the radio buttons on each read rather than stored. When no listed button is
    /// checked, the result is Pencil.
    /// </summary>
    internal Tool CurrentTool =>
        _custom.FirstOrDefault(c => c.Button.IsChecked == true).Button != null ? Tool.Custom
        : _line.IsChecked == true ? Tool.Line
        : _rect.IsChecked == true ? Tool.Rectangle
        : _box.IsChecked == true ? Tool.FilledRectangle
        : _fill.IsChecked == true ? Tool.Fill
        : _eraser.IsChecked == true ? Tool.Eraser
        : _select.IsChecked == true ? Tool.Select
        : _replace.IsChecked == true ? Tool.Replace
        : _picker.IsChecked == true ? Tool.Picker
        : Tool.Pencil;

    /// <summary>
    /// On opaque artwork an eraser request checks the pencil, because the eraser is hidden there.
    /// Pencil and Custom both fall to the pencil arm.
    /// </summary>
    internal void Choose(Tool tool) => (tool switch
    {
        Tool.Line => _line, Tool.Rectangle => _rect, Tool.FilledRectangle => _box, Tool.Fill => _fill,
        Tool.Eraser => _transparency ? _eraser : _pencil, Tool.Select => _select, Tool.Replace => _replace,
        Tool.Picker => _picker, _ => _pencil,
    }).IsChecked = true;

    /// <summary>Adds a tool after the built-ins; clicking the artwork with it calls
    /// <paramref name="click"/> with the pixel.</summary>
    internal RadioButton AddCustomTool(string label, string tip, System.Action<int, int> click)
    {
        // Shares the pencil's group name, so checking this button unchecks the built-in tools and
        // the other way round.
        var button = StudioUi.ToolButton(new RadioButton { GroupName = _pencil.GroupName },
            StudioUi.Vector("M8,1 V5.5 M8,10.5 V15 M1,8 H5.5 M10.5,8 H15 M6.5,8 A1.5,1.5 0 1 0 9.5,8 A1.5,1.5 0 1 0 6.5,8"),
            label + "\n" + tip, label);
        // Placed right after the replace tool.
        _toolGroup.Children.Insert(_toolGroup.Children.IndexOf(_replace) + 1, button);
        // PressAt calls the callback of the first checked entry in this list.
        _custom.Add((button, click));
        return button;
    }
    internal void SelectPencil() => _pencil.IsChecked = true;

    /// <summary>Declares the artwork's dimensions; a change clears the selection.</summary>
    internal void SetImage(int width, int height)
    {
        // Returning early for an unchanged size keeps the current selection. Negative sizes clamp
        // to 0, which Refresh treats as no artwork.
        if (width == _w && height == _h) return;
        _w = System.Math.Max(0, width);
        _h = System.Math.Max(0, height);
        ClearSelection();
    }

    internal void SwapColours()
    {
        (_primary, _secondary) = (_secondary, _primary);
        ShowColour();
        ColourChanged?.Invoke();
    }

    /// <summary>
    /// Rebuilds all 256 swatches. Each swatch's fill and tooltip are captured when it is built, so
    /// call this again after the palette colours or PaletteTip change. Indices 0–1 get a white
    /// outline and 192–195 a gold one, both 2 units wide.
    /// </summary>
    internal void BuildPalette()
    {
        PaletteGrid.Children.Clear();
        for (int i = 0; i < 256; i++)
        {
            var c = _palette.Colors[i];
            // A per-iteration copy, so each handler keeps its own index rather than sharing the
            // loop variable.
            int index = i;
            var swatch = new Rectangle
            {
                Fill = new System.Windows.Media.SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)),
                StrokeThickness = i is >= 192 and <= 195 or (<= 1) ? 2 : 0.5,
                Stroke = i is >= 192 and <= 195 ? System.Windows.Media.Brushes.Gold
                    : i <= 1 ? System.Windows.Media.Brushes.White
                    : new System.Windows.Media.SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                ToolTip = PaletteTip(i),
            };
            swatch.MouseLeftButtonDown += (_, _) =>
            {
                _primary = index;
                // Picking a colour while erasing or picking switches to the pencil, so the next
                // click paints with that colour.
                if (_eraser.IsChecked == true || _picker.IsChecked == true) _pencil.IsChecked = true;
                ShowColour();
                ColourChanged?.Invoke();
            };
            swatch.MouseRightButtonDown += (_, e) =>
            {
                _secondary = index;
                ShowColour();
                ColourChanged?.Invoke();
                // Marks the right press handled so handlers further up the element tree do not
                // also act on it.
                e.Handled = true;
            };
            PaletteGrid.Children.Add(swatch);
        }
    }

    void ShowColour()
    {
        var p = _palette.Colors[_primary];
        _primarySwatch.Fill = new System.Windows.Media.SolidColorBrush(Color.FromRgb(p.R, p.G, p.B));
        var s = _palette.Colors[_secondary];
        _secondarySwatch.Fill = new System.Windows.Media.SolidColorBrush(Color.FromRgb(s.R, s.G, s.B));
        _colourLabel.Text = ColourName(_primary);
    }

    /// <summary>
    /// Uses the viewer's laid-out size, falls back to its set size, and then to 320. It reserves 22
    /// units and never goes below 32. A fit of 1 or more is floored to a whole scale capped at 24,
    /// so every pixel gets the same screen size. Example: a 700×500 viewer and 64×48 art give
    /// min(678/64, 478/48) ≈ 9.96, which becomes 9. A smaller fit stays fractional, with a minimum
    /// of 0.1.
    /// </summary>
    double FitScale()
    {
        double w = View.ActualWidth > 0 ? View.ActualWidth : double.IsNaN(View.Width) ? 320 : View.Width;
        double h = View.ActualHeight > 0 ? View.ActualHeight : double.IsNaN(View.Height) ? 320 : View.Height;
        w = System.Math.Max(32, w - 22);
        h = System.Math.Max(32, h - 22);
        double fit = System.Math.Min(w / _w, h / _h);
        return fit >= 1 ? System.Math.Min(24, System.Math.Floor(fit)) : System.Math.Max(0.1, fit);
    }

    internal void Refresh()
    {
        // With no artwork there is nothing to scale, so the image and surface are emptied.
        if (_w <= 0 || _h <= 0) { _image.Source = null; Surface.Width = Surface.Height = 0; return; }
        _scale = _zoom.SelectedIndex <= 0 ? FitScale() : ZoomLevels[_zoom.SelectedIndex];
        double width = _w * _scale, height = _h * _scale;
        Surface.Width = width; Surface.Height = height;
        _selectionLayer.Width = Underlay.Width = Overlay.Width = width;
        _selectionLayer.Height = Underlay.Height = Overlay.Height = height;

        // The override is shown only when no drag is active, so a live stroke always shows the
        // indexed pixels. Fant gives smooth scaling for the override, and nearest-neighbour keeps
        // hard pixel edges.
        bool doubled = _displayOverride != null && !Busy;
        if (doubled)
        {
            _image.Source = _displayOverride;
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.Fant);
        }
        else
        {
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
            // During a stroke the working copy is shown; otherwise the pixels come fresh from
            // Source. An array of the wrong length blanks the image instead of being read out of
            // bounds.
            var pixels = _stroke ?? Source();
            if (pixels != null && pixels.Length == _w * _h) Paint(pixels);
            else _image.Source = null;
        }
        // The grid is shown only when it is ticked, the scale is at least 6 and the override is
        // not displayed.
        var gridKey = (_w, _h, _scale, _showGrid.IsChecked == true && _scale >= 6 && !doubled, MajorGrid);
        if (gridKey != _gridKey)
        {
            _gridKey = gridKey;
            _gridLines.Children.Clear();
            _gridLines.Width = width; _gridLines.Height = height;
            if (gridKey.Item4)
            {
                var minor = new System.Windows.Media.SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
                var major = new System.Windows.Media.SolidColorBrush(Color.FromArgb(110, 0, 0, 0));
                // Only interior lines are drawn, starting at 1 and stopping before the edge: 16
                // columns give 15 vertical lines. With MajorGrid 8, the lines at 8 and 16 use the
                // darker brush.
                for (int x = 1; x < _w; x++)
                    _gridLines.Children.Add(new Line
                    {
                        X1 = x * _scale, X2 = x * _scale, Y1 = 0, Y2 = height, StrokeThickness = 1,
                        Stroke = MajorGrid > 0 && x % MajorGrid == 0 ? major : minor,
                    });
                for (int y = 1; y < _h; y++)
                    _gridLines.Children.Add(new Line
                    {
                        Y1 = y * _scale, Y2 = y * _scale, X1 = 0, X2 = width, StrokeThickness = 1,
                        Stroke = MajorGrid > 0 && y % MajorGrid == 0 ? major : minor,
                    });
            }
        }
        // Called after the scale is set, so the selection box follows the new zoom.
        ShowSelection();
        Rendered?.Invoke(_scale);
    }

    /// <summary>
    /// Clearing first leaves every skipped pixel fully transparent. Index 0 is skipped on
    /// transparency artwork. Under ShadowIndex, index 1 keeps zero colour bytes and only gets alpha
    /// 110, which gives translucent black. Every other index becomes its palette colour at full
    /// alpha.
    /// </summary>
    internal void Fill(byte[] pixels, byte[] bgra, int count)
    {
        System.Array.Clear(bgra, 0, count * 4);
        for (int i = 0; i < count; i++)
        {
            byte p = pixels[i];
            if (p == 0 && _transparency) continue;
            if (p == 1 && ShadowIndex) { bgra[i * 4 + 3] = 110; continue; }
            var c = _palette.Colors[p];
            bgra[i * 4] = c.B; bgra[i * 4 + 1] = c.G; bgra[i * 4 + 2] = c.R; bgra[i * 4 + 3] = 255;
        }
    }

    /// <summary>
    /// Builds a frozen bitmap at 96 dpi, so one artwork pixel takes one unit before scaling.
    /// Freezing makes it read-only and usable off the UI thread.
    /// </summary>
    internal BitmapSource ToBitmap(byte[] pixels, int w, int h)
    {
        var bgra = new byte[w * h * 4];
        Fill(pixels, bgra, w * h);
        var source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bgra, w * 4);
        source.Freeze();
        return source;
    }

    void Paint(byte[] pixels)
    {
        if (_bitmap == null || _bitmap.PixelWidth != _w || _bitmap.PixelHeight != _h)
        {
            _bitmap = new WriteableBitmap(_w, _h, 96, 96, PixelFormats.Bgra32, null);
            _buffer = new byte[_w * _h * 4];
        }
        Fill(pixels, _buffer, _w * _h);
        _bitmap.WritePixels(new Int32Rect(0, 0, _w, _h), _buffer, _w * 4, 0);
        // WritePixels updates the existing bitmap in place, so the source is reassigned only when
        // a different bitmap was shown.
        if (!ReferenceEquals(_image.Source, _bitmap)) _image.Source = _bitmap;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
    }

    internal void ClearSelection()
    {
        // Also abandons any selection or move drag and the lifted block, but it leaves the working
        // stroke arrays alone.
        _selection = null; _selecting = _moving = false; _moveBlock = null;
        _selectionBox.Visibility = Visibility.Collapsed;
    }

    void ShowSelection()
    {
        // The box covers inclusive bounds. Example: columns 2 to 5 at scale 8 give left 16 and
        // width (5 − 2 + 1) × 8 = 32.
        if (_selection is not ({ } l, { } t, { } r, { } b) || _w <= 0) { _selectionBox.Visibility = Visibility.Collapsed; return; }
        double s = _scale;
        Canvas.SetLeft(_selectionBox, l * s); Canvas.SetTop(_selectionBox, t * s);
        _selectionBox.Width = (r - l + 1) * s; _selectionBox.Height = (b - t + 1) * s;
        _selectionBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Picks the first fixed level strictly above the current scale, or the last one strictly below
    /// it. The 1e-6 tolerance absorbs floating-point noise from fitted scales. Example: a fitted 3
    /// steps up to 4 and down to 2. If no level is higher, the top index is used; if none is lower,
    /// index 1 (scale 1) is used. Index 0 is never chosen.
    /// </summary>
    internal void ZoomStep(int direction)
    {
        double fit = _scale;
        int index = direction > 0 ? ZoomLevels.Length - 1 : 1;
        if (direction > 0)
        {
            for (int i = 1; i < ZoomLevels.Length; i++)
                if (ZoomLevels[i] > fit + 0.000001) { index = i; break; }
        }
        else
        {
            for (int i = ZoomLevels.Length - 1; i >= 1; i--)
                if (ZoomLevels[i] < fit - 0.000001) { index = i; break; }
        }
        _zoom.SelectedIndex = index;
    }

    (int X, int Y)? Point(MouseEventArgs e, bool clamp)
    {
        // Maps the pointer in proportion to the image's rendered size, so it works at any scale,
        // including fractional ones. Flooring turns small negative offsets into −1 rather than 0.
        if (_image.ActualWidth <= 0 || _image.ActualHeight <= 0 || _w <= 0 || _h <= 0) return null;
        var p = e.GetPosition(_image);
        int x = (int)System.Math.Floor(p.X * _w / _image.ActualWidth);
        int y = (int)System.Math.Floor(p.Y * _h / _image.ActualHeight);
        // Clamping pins a pointer that is past the edge to the nearest edge pixel; otherwise a
        // point outside gives null.
        if (clamp) return (System.Math.Clamp(x, 0, _w - 1), System.Math.Clamp(y, 0, _h - 1));
        return x < 0 || x >= _w || y < 0 || y >= _h ? null : (x, y);
    }

    void ViewDown(object sender, MouseButtonEventArgs e)
    {
        // A press during a drag or outside the artwork is ignored.
        if (Busy || Point(e, false) is not ({ } x, { } y)) return;
        var pixels = Source();
        if (pixels == null || pixels.Length != _w * _h) return;
        Started?.Invoke();
        bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // A right click always picks a colour, and a left click picks with Alt held or with the
        // picker tool.
        if (e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.Left && (alt || CurrentTool == Tool.Picker))
        {
            PickAt(x, y, pixels);
            e.Handled = true;
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;
        e.Handled = true;
        PressAt(x, y, pixels);
        // Capture is taken only when the press started a drag. Fill, replace, pick and custom
        // tools finish inside PressAt and leave Busy false.
        if (Busy) _image.CaptureMouse();
    }

    /// <summary>Selects a palette index from the artwork as the primary colour. Leaves the active
    /// tool alone, except that picking with the eraser or the picker selects the pencil.</summary>
    internal void PickAt(int x, int y, byte[]? pixels = null)
    {
        pixels ??= Source();
        if (pixels == null || x < 0 || y < 0 || x >= _w || y >= _h) return;
        // A stored pixel is already a byte, so no masking is needed.
        _primary = pixels[y * _w + x];
        if (_eraser.IsChecked == true || _picker.IsChecked == true) _pencil.IsChecked = true;
        ShowColour();
        ColourChanged?.Invoke();
    }

    /// <summary>The pixel side of mouse-down, split out so edits can be made (and tested)
    /// without a pointer device.</summary>
    internal void PressAt(int x, int y, byte[]? pixels = null)
    {
        pixels ??= Source();
        if (pixels == null || pixels.Length != _w * _h) return;
        var p = (x, y);
        switch (CurrentTool)
        {
            case Tool.Custom:
                // CurrentTool returned Custom only because one of these buttons is checked, so
                // First finds it.
                _custom.First(c => c.Button.IsChecked == true).Click(x, y);
                break;
            case Tool.Picker:
                PickAt(x, y, pixels);
                break;
            case Tool.Replace:
            {
                byte a = pixels[y * _w + x];
                byte b = (byte)_primary;
                // ReplaceColour receives the clicked index and the primary, even when they are
                // equal. The built-in path swaps every matching pixel in a copy and commits only
                // if they differ. Example: clicking a pixel of 7 with primary 12 turns every 7
                // into 12.
                if (ReplaceColour != null) ReplaceColour(a, b);
                else if (a != b)
                {
                    var result = pixels.ToArray();
                    for (int i = 0; i < result.Length; i++) if (result[i] == a) result[i] = b;
                    Commit(result);
                }
                break;
            }
            case Tool.Select:
            {
                // A press inside the current selection lifts its block into _moveBlock and fills
                // the vacated area of the base with ClearIndex, so the move leaves that area
                // cleared. A press elsewhere starts a new one-pixel selection.
                if (_selection is ({ } l, { } t, { } r, { } b) && x >= l && x <= r && y >= t && y <= b)
                {
                    _strokeBase = pixels.ToArray();
                    int w = r - l + 1;
                    _moveBlock = new byte[w * (b - t + 1)];
                    for (int row = t; row <= b; row++)
                        for (int col = l; col <= r; col++)
                        {
                            _moveBlock[(row - t) * w + col - l] = _strokeBase[row * _w + col];
                            _strokeBase[row * _w + col] = ClearIndex;
                        }
                    // The working copy starts as the cleared base. MoveTo then stamps the block
                    // back at offset zero, so the press itself shows no change.
                    _stroke = _strokeBase.ToArray();
                    _moving = true; _start = p; _moveOffset = (0, 0);
                    MoveTo(p);
                }
                else
                {
                    _selecting = true; _start = p;
                    _selection = (x, y, x, y);
                    ShowSelection();
                }
                break;
            }
            default:
                // Both copies are kept: the base for redrawing shapes and for comparison at the
                // end, and the working array for drawing.
                _strokeBase = pixels.ToArray();
                _stroke = pixels.ToArray();
                _start = p;
                if (CurrentTool == Tool.Fill)
                {
                    // A fill completes at the press: it floods the working copy and commits
                    // straight away.
                    Flood(_stroke, _w, _h, x, y, (byte)_primary);
                    EndStroke();
                }
                else Draw(p);
                break;
        }
    }

    /// <summary>
    /// Clamps its input so callers may pass out-of-range points. The Max(0, …) keeps the upper
    /// bound from dropping below 0 on empty artwork, where Math.Clamp would throw.
    /// </summary>
    internal void DragTo(int x, int y)
    {
        x = System.Math.Clamp(x, 0, System.Math.Max(0, _w - 1));
        y = System.Math.Clamp(y, 0, System.Math.Max(0, _h - 1));
        if (_selecting)
        {
            // Normalises the corners whatever the drag direction: a start of (10,4) dragged to
            // (3,9) gives (3,4,10,9).
            _selection = (System.Math.Min(_start.X, x), System.Math.Min(_start.Y, y),
                System.Math.Max(_start.X, x), System.Math.Max(_start.Y, y));
            ShowSelection();
        }
        else if (_moving) MoveTo((x, y));
        else if (_stroke != null) Draw((x, y));
    }

    void ViewMove(object sender, MouseEventArgs e)
    {
        // Pencil and eraser are not clamped, so points off the artwork give null and are skipped.
        // Other tools pin to the edge so shapes and moves can reach the border.
        bool clamp = _selecting || _moving || CurrentTool is not (Tool.Pencil or Tool.Eraser);
        if (e.LeftButton == MouseButtonState.Pressed && Busy && Point(e, clamp) is ({ } x, { } y))
            DragTo(x, y);
    }

    /// <summary>What a deleted selection or a "clear" shift fills with. Transparency artwork punches
    /// holes with index 0; opaque artwork fills with the secondary colour.</summary>
    byte ClearIndex => _transparency ? (byte)0 : (byte)_secondary;

    byte[]? _moveBlock;
    (int X, int Y) _moveOffset;

    /// <summary>
    /// Restores the base on every call, then stamps the lifted block at the drag offset. On
    /// transparency artwork, index 0 in the block lets the base show through. Parts that land off
    /// the artwork are dropped. The box follows the offset, but the selection bounds are updated
    /// only in EndStroke.
    /// </summary>
    void MoveTo((int X, int Y) p)
    {
        if (_stroke == null || _strokeBase == null || _moveBlock == null
            || _selection is not ({ } l, { } t, { } r, { } b)) return;
        _moveOffset = (p.X - _start.X, p.Y - _start.Y);
        System.Array.Copy(_strokeBase, _stroke, _stroke.Length);
        int w = r - l + 1;
        for (int y = t; y <= b; y++)
            for (int x = l; x <= r; x++)
            {
                byte value = _moveBlock[(y - t) * w + x - l];
                int nx = x + _moveOffset.X, ny = y + _moveOffset.Y;
                if (value == 0 && _transparency) continue;
                if (nx < 0 || nx >= _w || ny < 0 || ny >= _h) continue;
                _stroke[ny * _w + nx] = value;
            }
        Paint(_stroke); StrokeChanged?.Invoke(_stroke);
        double s = _scale;
        Canvas.SetLeft(_selectionBox, (l + _moveOffset.X) * s);
        Canvas.SetTop(_selectionBox, (t + _moveOffset.Y) * s);
    }

    void Draw((int X, int Y) p)
    {
        if (_stroke == null || _strokeBase == null) return;
        StrokeState shape;
        shape.w = _w;
        shape.h = _h;
        shape.stroke = _stroke;
        // The brush size is the selected index plus 1, with a minimum of 1. The eraser always
        // writes index 0.
        shape.colour = CurrentTool == Tool.Eraser ? (byte)0 : (byte)_primary;
        shape.brush = System.Math.Max(1, _brush.SelectedIndex + 1);
        var tool = CurrentTool;
        if (tool is Tool.Pencil or Tool.Eraser)
        {
            // Pencil strokes accumulate as segments from the previous point, so fast drags leave
            // no gaps.
            Continue(_start, p, ref shape);
            _start = p;
        }
        else
        {
            // Shape tools first restore the base, so each drag step shows only the current shape.
            System.Array.Copy(_strokeBase, shape.stroke, shape.stroke.Length);
            // Normalised corners let the loops run forward. The filled rectangle writes single
            // pixels and ignores the brush size.
            int l = System.Math.Min(_start.X, p.X), r = System.Math.Max(_start.X, p.X);
            int t = System.Math.Min(_start.Y, p.Y), b = System.Math.Max(_start.Y, p.Y);
            if (tool == Tool.Line) Continue(_start, p, ref shape);
            else if (tool == Tool.FilledRectangle)
                for (int y = t; y <= b; y++)
                    for (int x = l; x <= r; x++) shape.stroke[y * shape.w + x] = shape.colour;
            else
            {
                // The outline is drawn as four segments, so it takes the brush width. The corners
                // are plotted twice, which gives the same result.
                Continue((l, t), (r, t), ref shape);
                Continue((r, t), (r, b), ref shape);
                Continue((r, b), (l, b), ref shape);
                Continue((l, b), (l, t), ref shape);
            }
        }
        Paint(shape.stroke); StrokeChanged?.Invoke(shape.stroke);
    }

    internal void EndStroke()
    {
        // Finishing a selection drag commits nothing and only releases the mouse.
        if (_selecting)
        {
            _selecting = false;
            if (_image.IsMouseCaptured) _image.ReleaseMouseCapture();
            return;
        }
        if (_moving && _selection is ({ } l, { } t, { } r, { } b))
        {
            _moving = false;
            _moveBlock = null;
            // The moved bounds are clamped to the artwork. Example: (2,2,5,5) moved by (+10,0) on
            // 8-wide art becomes (7,2,7,5).
            _selection = (System.Math.Clamp(l + _moveOffset.X, 0, _w - 1), System.Math.Clamp(t + _moveOffset.Y, 0, _h - 1),
                System.Math.Clamp(r + _moveOffset.X, 0, _w - 1), System.Math.Clamp(b + _moveOffset.Y, 0, _h - 1));
        }
        if (_stroke == null) return;
        var result = _stroke;
        _stroke = null;
        _strokeBase = null;
        // Capture is released and the listeners are told the stroke ended before the result is
        // committed.
        if (_image.IsMouseCaptured) _image.ReleaseMouseCapture();
        StrokeChanged?.Invoke(null);
        var original = Source();
        // A result identical to the source is not committed; the view is only redrawn from Source.
        if (original != null && original.AsSpan().SequenceEqual(result)) { Refresh(); return; }
        Commit(result);
    }

    /// <summary>
    /// A 4-connected fill using an explicit stack, so large regions cannot overflow the call stack.
    /// Bounds and colour are checked when a point is popped. Returning early when the target
    /// already equals the colour is required, since otherwise recoloured pixels would keep matching
    /// and the loop would never end.
    /// </summary>
    static void Flood(byte[] pixels, int w, int h, int x, int y, byte colour)
    {
        byte target = pixels[y * w + x];
        if (target == colour) return;
        var stack = new Stack<(int, int)>();
        stack.Push((x, y));
        while (stack.Count > 0)
        {
            var (cx, cy) = stack.Pop();
            if (cx < 0 || cx >= w || cy < 0 || cy >= h || pixels[cy * w + cx] != target) continue;
            pixels[cy * w + cx] = colour;
            stack.Push((cx + 1, cy));
            stack.Push((cx - 1, cy));
            stack.Push((cx, cy + 1));
            stack.Push((cx, cy - 1));
        }
    }

    internal bool CopySelection()
    {
        // Copies the block row by row. Example: selection (2,1,4,3) on 10-wide art gives a 3×3
        // block whose first row starts at source offset 1 × 10 + 2 = 12.
        if (Selection is not (var l, var t, var r, var b) || Source() is not { } pixels || pixels.Length != _w * _h) return false;
        int w = r - l + 1, h = b - t + 1;
        var block = new byte[w * h];
        for (int y = 0; y < h; y++)
            System.Array.Copy(pixels, (t + y) * _w + l, block, y * w, w);
        s_clipboard = (w, h, block);
        Report?.Invoke($"Selection copied ({w} × {h} px).");
        return true;
    }

    internal static bool HasClipboard => s_clipboard != null;
    internal static void ClearClipboard() => s_clipboard = null;

    /// <summary>
    /// Places the block at the selection's top-left, or at (0,0). Parts past the right or bottom
    /// edge are clipped, and index 0 is skipped on transparency artwork. It then switches to the
    /// select tool and selects the pasted area, so a press inside drags it.
    /// </summary>
    internal bool Paste()
    {
        if (s_clipboard is not (var w, var h, var block) || Source() is not { } original || original.Length != _w * _h || Busy) return false;
        int x = Selection?.Left ?? 0, y = Selection?.Top ?? 0;
        var pixels = original.ToArray();
        for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++)
            {
                int tx = x + col, ty = y + row;
                byte value = block[row * w + col];
                if (tx >= _w || ty >= _h || value == 0 && _transparency) continue;
                pixels[ty * _w + tx] = value;
            }
        // The selection is clipped to the artwork: a 5×5 block at (8,8) on 10×10 art gives
        // (8,8,9,9).
        var selection = (x, y, System.Math.Min(_w - 1, x + w - 1), System.Math.Min(_h - 1, y + h - 1));
        _select.IsChecked = true;
        Commit(pixels);
        Selection = selection;
        Report?.Invoke("Selection pasted: drag it with Select & move.");
        return true;
    }

    internal bool DeleteSelection()
    {
        if (Selection is not (var l, var t, var r, var b) || Source() is not { } source || source.Length != _w * _h || Busy) return false;
        var pixels = source.ToArray();
        // Transparency artwork gets index 0, and opaque artwork gets the secondary colour.
        byte empty = ClearIndex;
        for (int y = t; y <= b; y++)
            for (int x = l; x <= r; x++) pixels[y * _w + x] = empty;
        Commit(pixels);
        return true;
    }

    /// <summary>
    /// Gives the destination of source pixel (x,y). Rotate90 is a clockwise quarter turn whose
    /// output is h wide: on 4×2 art, (0,0) goes to (1,0). Shifts wrap around, and the double modulo
    /// keeps results non-negative: ShiftLeft by 1 at x 0 on 8-wide art gives ((−1 % 8) + 8) % 8 =
    /// 7. The last arm handles ShiftDown and any other value.
    /// </summary>
    internal static (int X, int Y) Map(PaintTransform t, int x, int y, int w, int h, int step = 1) => t switch
    {
        PaintTransform.FlipHorizontal => (w - 1 - x, y),
        PaintTransform.FlipVertical => (x, h - 1 - y),
        PaintTransform.Rotate90 => (h - 1 - y, x),
        PaintTransform.Rotate180 => (w - 1 - x, h - 1 - y),
        PaintTransform.ShiftLeft => (((x - step) % w + w) % w, y),
        PaintTransform.ShiftRight => ((x + step) % w, y),
        PaintTransform.ShiftUp => (x, ((y - step) % h + h) % h),
        _ => (x, (y + step) % h),
    };

    internal static bool IsShift(PaintTransform t) => t is PaintTransform.ShiftLeft or PaintTransform.ShiftRight
        or PaintTransform.ShiftUp or PaintTransform.ShiftDown;

    /// <summary>
    /// Works for any bytes per pixel, for example 1 for indices or 4 for BGRA. Positions in the
    /// output use the new width, and the total size never changes because a quarter turn only swaps
    /// width and height.
    /// </summary>
    internal static byte[] Remap(byte[] source, int w, int h, int bytesPer, PaintTransform t, int step, out int width, out int height)
    {
        width = t == PaintTransform.Rotate90 ? h : w;
        height = t == PaintTransform.Rotate90 ? w : h;
        var result = new byte[w * h * bytesPer];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (nx, ny) = Map(t, x, y, w, h, step);
                int from = (y * w + x) * bytesPer, to = (ny * width + nx) * bytesPer;
                for (int i = 0; i < bytesPer; i++) result[to + i] = source[from + i];
            }
        return result;
    }

    /// <summary>Turns, flips or shifts the whole artwork as one committed edit. A quarter turn
    /// needs square artwork, since the artwork keeps its size in the game.</summary>
    internal void ApplyTransform(PaintTransform t)
    {
        // The override is consulted first, and the painter applies the transform itself only when
        // the override declines.
        if (Busy || TransformOverride?.Invoke(t) == true) return;
        var pixels = Source();
        if (pixels == null || pixels.Length != _w * _h) return;
        if (t == PaintTransform.Rotate90 && _w != _h)
        {
            Report?.Invoke("Rotate 90° needs square artwork here: this artwork keeps its size in the game.");
            return;
        }
        // A step of 1 moves shifts by one pixel. The output size is discarded because the allowed
        // transforms keep the artwork's size.
        Commit(Remap(pixels, _w, _h, 1, t, 1, out _, out _));
    }

    /// <summary>Whether keyboard focus is inside text input the plain-key shortcuts would otherwise
    /// steal.</summary>
    internal static bool InTextInput(DependencyObject? source)
    {
        // Walks up the visual tree, falling back to the logical parent for content elements
        // outside it. An editable ComboBox counts as text input; a non-editable one does not.
        for (DependencyObject? o = source; o != null;
             o = o is Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(o)
                : (o as FrameworkContentElement)?.Parent ?? System.Windows.LogicalTreeHelper.GetParent(o))
            if (o is TextBoxBase or PasswordBox or DataGrid
                || (o is ComboBox { IsEditable: true }))
                return true;
        return false;
    }

    /// <summary>
    /// Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
    /// </summary>
    internal bool HandleKey(KeyEventArgs e) => HandleKey(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);

    /// <summary>Resolves an editing shortcut; returns whether it was handled.</summary>
    internal bool HandleKey(Key key, ModifierKeys modifiers)
    {
        // Modifiers must match exactly, so Ctrl+Shift+C is not treated as copy.
        if (modifiers == ModifierKeys.Control)
            switch (key)
            {
                case Key.Z: if (Undo == null || Busy) return false; Undo(); return true;
                case Key.Y: if (Redo == null || Busy) return false; Redo(); return true;
                case Key.C: return CopySelection();
                case Key.V: return Paste();
            }
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.Z)
        {
            if (Redo == null || Busy) return false;
            Redo();
            return true;
        }
        if (modifiers == ModifierKeys.Shift && key == Key.R) { Choose(Tool.FilledRectangle); return true; }
        // Shift with the plus key also zooms in, since on many layouts typing + needs Shift.
        if (modifiers == ModifierKeys.Shift && key == Key.OemPlus) { ZoomStep(1); return true; }
        if (modifiers != ModifierKeys.None) return false;
        switch (key)
        {
            case Key.B: Choose(Tool.Pencil); return true;
            case Key.L: Choose(Tool.Line); return true;
            case Key.R: Choose(Tool.Rectangle); return true;
            case Key.F: Choose(Tool.Fill); return true;
            // On opaque artwork this returns false, leaving the key unhandled.
            case Key.E: if (!_transparency) return false; Choose(Tool.Eraser); return true;
            case Key.M: Choose(Tool.Select); return true;
            case Key.I: Choose(Tool.Picker); return true;
            case Key.X: SwapColours(); return true;
            case Key.OemPlus or Key.Add: ZoomStep(1); return true;
            case Key.OemMinus or Key.Subtract: ZoomStep(-1); return true;
            case Key.Delete: return DeleteSelection();
            // Escape is consumed only when there is a selection to clear and no drag is active.
            case Key.Escape when _selection != null && !Busy: ClearSelection(); return true;
        }
        return false;
    }

    /// <summary>
    /// Stamps a square brush centred on the point; for even sizes the extra pixel falls right and
    /// down (size 4 covers offsets −1 to 2). Parts of the brush off the artwork are dropped.
    /// </summary>
    static void Plot(int x, int y, ref StrokeState p)
    {
        for (int by = 0; by < p.brush; by++)
            for (int bx = 0; bx < p.brush; bx++)
            {
                int px = x + bx - (p.brush - 1) / 2, py = y + by - (p.brush - 1) / 2;
                if (px < 0 || px >= p.w || py < 0 || py >= p.h) continue;
                p.stroke[py * p.w + px] = p.colour;
            }
    }

    /// <summary>
    /// Integer Bresenham line for all directions, plotting both ends. Example (0,0) to (3,1): dx 3,
    /// dy −1, error starts at 2, giving the points (0,0), (1,0), (2,1) and (3,1).
    /// </summary>
    static void Continue((int X, int Y) a, (int X, int Y) b, ref StrokeState shape)
    {
        int dx = System.Math.Abs(b.X - a.X), dy = -System.Math.Abs(b.Y - a.Y);
        int sx = a.X < b.X ? 1 : -1, sy = a.Y < b.Y ? 1 : -1, error = dx + dy;
        int x = a.X, y = a.Y;
        while (true)
        {
            Plot(x, y, ref shape);
            if (x == b.X && y == b.Y) break;
            int doubled = error * 2;
            if (doubled >= dy) { error += dy; x += sx; }
            if (doubled <= dx) { error += dx; y += sy; }
        }
    }

    /// <summary>
    /// Gathers what the static helpers need and is passed by ref. Its stroke field refers to the
    /// same array as _stroke, so the helpers write straight into the working copy.
    /// </summary>
    struct StrokeState
    {
        internal int brush, w, h;
        internal byte[] stroke;
        internal byte colour;
    }
}
