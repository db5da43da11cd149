/*
 * Builds a recoloured copy of a chosen source, either by hue, saturation and brightness sliders or
 * by mapping one run of palette indices onto another, and previews it frame by frame. Picking a
 * source loads its poses through the poses delegate, caches them, and suggests a name. Each
 * slider, ramp field or mode change runs Remap, which builds a TribeRecolour from Options and then
 * redraws the palette grid, the four preview images and the info text. The _binding flag mutes
 * Remap and the pose-change handler while code sets several controls in a row, so only one Remap
 * runs at the end. A DispatcherTimer plays the selected pose, and Commit passes the settings to
 * the commit delegate and stores its answer in Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using DockPanel = System.Windows.Controls.DockPanel;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Slider = System.Windows.Controls.Slider;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;

namespace JurassicWar.Editor;

using static AssetPackStudio;

/// <summary>Makes a recoloured copy of a custom unit or of an original unit/effect, either by a hue,
/// saturation and brightness shift or by mapping one run of palette indices onto another, and previews
/// the result on every frame of the selected pose, which can also be played.</summary>
internal sealed class RecolourWindow : StudioToolWindow
{
    /// <summary>
    /// Built once and frozen, so the one static brush can sit behind all four preview images of
    /// every window.
    /// </summary>
    private static readonly System.Windows.Media.DrawingBrush Checker = CreateChecker();
    /// <summary>
    /// Team-colour ramp handed to HdArtPack.ApplyTeam, so the HD previews show a red owner's
    /// colours.
    /// </summary>
    private static readonly uint[] RedRamp = [0x50_10_10, 0x8C_20_20, 0xC8_34_34, 0xF4_60_60];

    private readonly PwarPalette _palette;
    private readonly IReadOnlyList<RecolourSource> _sources;
    /// <summary>
    /// Loads the poses of a source. Results go into _loaded, so each source is read at most once
    /// unless its load throws.
    /// </summary>
    private readonly Func<RecolourSource, List<RecolourPose>> _poses;
    private readonly Func<RecolourSource, string> _defaultName;
    /// <summary>
    /// Gets the source, options, asset name and HD choice, and returns the string kept in Result.
    /// Commit catches the IO, data, access, argument and overflow exceptions it may throw.
    /// </summary>
    private readonly Func<RecolourSource, RecolourOptions, string, bool, string> _commit;
    /// <summary>
    /// Only successful loads are stored here, so a source whose load failed is tried again when it
    /// is selected again.
    /// </summary>
    private readonly Dictionary<RecolourSource, List<RecolourPose>> _loaded = new();

    /// <summary>
    /// Poses of the selected source. The list is empty when no source is chosen or its load failed,
    /// and every preview and info method checks the pose index against it.
    /// </summary>
    private List<RecolourPose> _current = [];
    /// <summary>
    /// Null while the ramp fields describe no valid mapping. Render then shows the frame unchanged
    /// in the "after" cells, and UpdateInfo shows the problem.
    /// </summary>
    private TribeRecolour? _map;
    /// <summary>
    /// Index into the current pose's frames. It is clamped again in Render, because it can be left
    /// over from another pose.
    /// </summary>
    private int _frame;
    /// <summary>
    /// Timer ticks counted since the last frame change, compared with the frame's Ticks.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// True while code sets controls in bulk. Remap and the pose SelectionChanged handler do
    /// nothing while it is set.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// The last name suggested. The name box is replaced only while it still holds this text or is
    /// empty, so a name the user typed survives a source change.
    /// </summary>
    private string _lastDefault = "";
    private readonly ComboBox _source;
    private readonly TextBox _name;
    private readonly ComboBox _mode;
    private readonly Slider _hue;
    private readonly Slider _saturation;
    private readonly Slider _brightness;
    private readonly TextBox _sourceFrom;
    private readonly TextBox _sourceTo;
    private readonly TextBox _targetFrom;
    private readonly TextBox _targetTo;
    /// <summary>
    /// The ramp box that the next palette click writes into. It follows keyboard focus and moves on
    /// after each click.
    /// </summary>
    private TextBox _pickInto;
    private readonly Image _paletteImage;
    private readonly CheckBox _includeHd;
    private readonly StackPanel _huePanel;
    private readonly StackPanel _rampPanel;
    private readonly ComboBox _pose;
    private readonly System.Windows.Controls.Primitives.ToggleButton _play;
    private readonly TextBlock _frameInfo;
    private readonly Image _classicBefore, _classicAfter, _hdBefore, _hdAfter;
    private readonly TextBlock _hdNote;
    private readonly TextBlock _info;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Stays null until Commit succeeds.
    /// </summary>
    internal string? Result { get; private set; }

    internal RecolourWindow(PwarPalette palette, IReadOnlyList<RecolourSource> sources, Func<RecolourSource, List<RecolourPose>> poses,
        Func<RecolourSource, string> defaultName, Func<RecolourSource, RecolourOptions, string, bool, string> commit)
    {
        _palette = palette;
        _sources = sources;
        _poses = poses;
        _defaultName = defaultName;
        _commit = commit;
        _source = new ComboBox { MinWidth = 260, Margin = new Thickness(0, 0, 0, 6) };
        _name = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        _mode = new ComboBox { ItemsSource = new[] { "Hue shift", "Ramp mapping" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 6) };
        _hue = new Slider { Minimum = -180, Maximum = 180, Value = 0, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 250 };
        _saturation = new Slider { Minimum = -100, Maximum = 100, Value = 0, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 250 };
        _brightness = new Slider { Minimum = -100, Maximum = 100, Value = 0, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 250 };
        _sourceFrom = new TextBox { Width = 48, Text = "64" };
        _sourceTo = new TextBox { Width = 48, Text = "71" };
        _targetFrom = new TextBox { Width = 48, Text = "96" };
        _targetTo = new TextBox { Width = 48, Text = "103" };
        // With no ramp field focused yet, the first palette click fills the source start.
        _pickInto = _sourceFrom;
        _paletteImage = new Image
        {
            Width = 256,
            Height = 256,
            Stretch = Stretch.Fill,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        _includeHd = new CheckBox
        {
            Content = "Include HD artwork",
            IsChecked = true,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Recolours the HD art of every frame that has it (pack HD or the game's own HD of original frames). " +
                      "Without it the copy is Classic only.",
        };
        _huePanel = new StackPanel();
        _rampPanel = new StackPanel { Visibility = Visibility.Collapsed };

        _pose = new ComboBox { MinWidth = 200, Margin = new Thickness(0, 0, 8, 0) };
        _play = new System.Windows.Controls.Primitives.ToggleButton();
        _frameInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        _classicBefore = new Image(); _classicAfter = new Image();
        _hdBefore = new Image(); _hdAfter = new Image();
        _hdNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        // Each tick adds one to _ticks, so a frame's Ticks value counts in this interval.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Fix166Events.TickMilliseconds) };

        // Adds a caption with a live value readout above a slider. Any value change updates the
        // readout and calls Remap. The readout is filled once here because ValueChanged has not
        // fired yet.
        void Labelled(Panel panel, string text, Slider slider, string unit, string tip)
        {
            StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
            TextBlock value = new() { Margin = new Thickness(6, 0, 0, 0), FontWeight = FontWeights.SemiBold };
            row.Children.Add(new TextBlock { Text = text });
            row.Children.Add(value);
            panel.Children.Add(row);
            panel.Children.Add(slider);
            slider.ToolTip = tip;
            slider.ValueChanged += (_, _) =>
            {
                // The sliders snap to whole steps, so the cast drops nothing. For example, -35
                // shows as "-35°".
                value.Text = $"{(int)slider.Value}{unit}";
                Remap();
            };
            value.Text = $"{(int)slider.Value}{unit}";
        }

        Title = "Tribe recolour";
        Width = 1120;
        Height = 760;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("StudioSurface");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");

        DockPanel dockPanel = new() { Margin = new Thickness(14) };
        Content = dockPanel;

        // Controls on the right --------------------------------------------------------
        StackPanel controls = new() { Width = 300, Margin = new Thickness(12, 0, 0, 0) };
        ScrollViewer scroll = new()
        {
            Content = controls,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        DockPanel.SetDock(scroll, System.Windows.Controls.Dock.Right);

        controls.Children.Add(StudioUi.Caption("Source", 0));
        controls.Children.Add(_source);

        controls.Children.Add(StudioUi.Caption("New asset name", 10));
        controls.Children.Add(_name);

        controls.Children.Add(StudioUi.Caption("Mapping", 10));
        controls.Children.Add(_mode);

        Labelled(_huePanel, "Hue shift", _hue, "°", "Turns every colour of the art around the colour wheel (team colour, shadow and transparent pixels stay).");
        Labelled(_huePanel, "Saturation", _saturation, "%", "Makes the colours stronger (above 0) or greyer (below 0).");
        Labelled(_huePanel, "Brightness", _brightness, "%", "Makes the colours lighter (above 0) or darker (below 0).");
        Button reset = new() { Content = "Reset", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        reset.Click += (_, _) =>
        {
            // All three ValueChanged handlers still update their readouts but skip Remap under
            // _binding, so the mapping is rebuilt once instead of three times.
            _binding = true;
            _hue.Value = 0;
            _saturation.Value = 0;
            _brightness.Value = 0;
            _binding = false;
            Remap();
        };
        _huePanel.Children.Add(reset);
        controls.Children.Add(_huePanel);

        // Lays out one ramp row: caption, start box, dash and end box, in four columns.
        Grid Ramp(string label, TextBox from, TextBox to)
        {
            Grid grid = new() { Margin = new Thickness(0, 4, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock caption = new() { Text = label, VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(caption);
            Grid.SetColumn(from, 1);
            grid.Children.Add(from);
            TextBlock dash = new() { Text = "–", Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(dash, 2);
            grid.Children.Add(dash);
            Grid.SetColumn(to, 3);
            grid.Children.Add(to);
            return grid;
        }

        foreach (TextBox box in new[] { _sourceFrom, _sourceTo, _targetFrom, _targetTo })
        {
            // Focusing a ramp box by hand picks it as the target of the next palette click.
            box.GotKeyboardFocus += (_, _) => _pickInto = box;
            // Runs on every keystroke. Partial or non-numeric text reads as -1, which gives a null
            // map and an error in the info text until the value is valid again.
            box.TextChanged += (_, _) => Remap();
        }
        _sourceFrom.ToolTip = _sourceTo.ToolTip = "The first and last palette index of the colours to replace (for example a skin-tone ramp).";
        _targetFrom.ToolTip = _targetTo.ToolTip = "The first and last palette index of the new colours.";
        _rampPanel.Children.Add(Ramp("Source ramp", _sourceFrom, _sourceTo));
        _rampPanel.Children.Add(Ramp("Target ramp", _targetFrom, _targetTo));
        _rampPanel.Children.Add(StudioUi.Note("Click a ramp field, then click a palette colour. Index i of the source becomes index i of the target (stretched when the lengths differ).", 6));
        RenderOptions.SetBitmapScalingMode(_paletteImage, BitmapScalingMode.NearestNeighbor);
        _rampPanel.Children.Add(new Border { Child = _paletteImage, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("StudioBorder"), BorderThickness = new Thickness(1) });
        _paletteImage.MouseLeftButtonDown += (_, e) =>
        {
            Point p = e.GetPosition(_paletteImage);
            // The palette image is a 16 × 16 grid of swatches, so the click position divided by
            // one cell's size gives the column and row. For example, at 256 px wide, x 100 gives
            // column 6 and y 40 gives row 2, so index 38. The clamp keeps a click on the far edge
            // inside the grid.
            int col = Math.Clamp((int)(p.X / (_paletteImage.ActualWidth / 16)), 0, 15);
            int row = Math.Clamp((int)(p.Y / (_paletteImage.ActualHeight / 16)), 0, 15);
            _pickInto.Text = (row * 16 + col).ToString();
            // Cycles source start, source end, target start, target end, then back to source
            // start. Four clicks fill both ramps.
            _pickInto = ReferenceEquals(_pickInto, _sourceFrom) ? _sourceTo : ReferenceEquals(_pickInto, _sourceTo) ? _targetFrom : ReferenceEquals(_pickInto, _targetFrom) ? _targetTo : _sourceFrom;
            _pickInto.Focus();
        };
        _rampPanel.Children.Add(StudioUi.Note("Gold: source ramp · white: target ramp · crossed: never changed (0, 1, 192-195).", 6));
        controls.Children.Add(_rampPanel);

        controls.Children.Add(_includeHd);
        controls.Children.Add(StudioUi.Note("Index 0 (transparent), 1 (shadow) and the team colour 192-195 are never changed, so the copy keeps its team colour. HD art keeps its alpha and team colour exactly.", 6));
        controls.Children.Add(_info);

        _mode.SelectionChanged += (_, _) =>
        {
            // Index 0 is the hue-shift mode and index 1 the ramp mode. The panels update even
            // under _binding, because only Remap checks the flag.
            _huePanel.Visibility = _mode.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            _rampPanel.Visibility = _mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            Remap();
        };
        // The HD choice leaves the mapping as it is, so only the info text and the preview are
        // redrawn, without a Remap.
        _includeHd.Checked += (_, _) => { UpdateInfo(); Render(); };
        _includeHd.Unchecked += (_, _) => { UpdateInfo(); Render(); };

        // Button bar -------------------------------------------------------------------
        StackPanel poseBar = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(poseBar, System.Windows.Controls.Dock.Bottom);
        // The DockPanel fills its last child, so the bottom bar and the right-docked controls are
        // added before the preview panel, which is added last and takes the rest.
        dockPanel.Children.Add(poseBar);
        dockPanel.Children.Add(scroll);

        // IsDefault makes Enter trigger creation, and IsCancel lets Escape close the dialog
        // without a Result.
        Button save = new() { Content = "Create recoloured copy", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
        Button cancel = new() { Content = "Cancel", Padding = new Thickness(14, 5, 14, 5), IsCancel = true };
        save.Click += (_, _) => Commit();
        poseBar.Children.Add(save);
        poseBar.Children.Add(cancel);

        // Preview ----------------------------------------------------------------------
        DockPanel right = new();
        StackPanel poseStrip = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(poseStrip, System.Windows.Controls.Dock.Top);
        right.Children.Add(poseStrip);
        poseStrip.Children.Add(new TextBlock { Text = "Pose", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        poseStrip.Children.Add(_pose);
        poseStrip.Children.Add(StudioUi.IconButton(StudioUi.Glyph("\uE76B", 16), "Previous frame", "Previous frame", () => Step(-1)));
        StudioUi.ToolButton(_play, StudioUi.Glyph("\uE768", 16), "Play", "Play");
        poseStrip.Children.Add(_play);
        poseStrip.Children.Add(StudioUi.IconButton(StudioUi.Glyph("\uE76C", 16), "Next frame", "Next frame", () => Step(1)));
        poseStrip.Children.Add(_frameInfo);
        // Playback starts counting from zero so the current frame gets its full hold time.
        _play.Checked += (_, _) => { _ticks = 0; _timer.Start(); };
        _play.Unchecked += (_, _) => _timer.Stop();
        _timer.Tick += (_, _) => Tick();
        // The timer is stopped on close so Tick stops firing for a closed window.
        Closed += (_, _) => _timer.Stop();

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        // Adds one captioned preview cell over the checker. Classic art is scaled with nearest
        // neighbour to keep its pixels sharp, and HD art uses Fant.
        void Cell(Image image, string caption, int row, int column, bool hd)
        {
            DockPanel cell = new() { Margin = new Thickness(4) };
            TextBlock label = new() { Text = caption, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioAccent") };
            DockPanel.SetDock(label, System.Windows.Controls.Dock.Top);
            cell.Children.Add(label);
            RenderOptions.SetBitmapScalingMode(image, hd ? BitmapScalingMode.Fant : BitmapScalingMode.NearestNeighbor);
            image.Stretch = Stretch.Uniform;
            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            image.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            cell.Children.Add(new Border { Background = Checker, Child = image, BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("StudioBorder"), BorderThickness = new Thickness(1), Padding = new Thickness(6) });
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
        Cell(_classicBefore, "Classic · before", 0, 0, false);
        Cell(_classicAfter, "Classic · after", 0, 1, false);
        Cell(_hdBefore, "HD · before", 1, 0, true);
        Cell(_hdAfter, "HD · after", 1, 1, true);
        StackPanel hdRow = new();
        DockPanel.SetDock(hdRow, System.Windows.Controls.Dock.Bottom);
        right.Children.Add(hdRow);
        hdRow.Children.Add(_hdNote);
        right.Children.Add(grid);
        dockPanel.Children.Add(right);

        // Events -----------------------------------------------------------------------
        _source.ItemsSource = sources;
        _source.SelectionChanged += (_, _) => SourceChanged();
        // Only a user's pose choice resets to frame 0 here. SourceChanged, SelectPose and Tick
        // change the index under _binding and set _frame themselves.
        _pose.SelectionChanged += (_, _) =>
        {
            if (!_binding)
            {
                _frame = 0;
                _ticks = 0;
                Render();
            }
        };

        // Selecting the first source fires SourceChanged, which loads, names and renders. With no
        // sources nothing is loaded and the preview stays empty.
        _source.SelectedIndex = sources.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// A 32-px tile of two tones with the lighter 16-px squares on one diagonal. Absolute viewport
    /// units keep the squares at a fixed pixel size whatever the size of the border they fill.
    /// </summary>
    private static DrawingBrush CreateChecker()
    {
        DrawingGroup group = new();
        using (DrawingContext dc = group.Open())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(30, 36, 30)), null, new Rect(0, 0, 32, 32));
            SolidColorBrush light = new(Color.FromRgb(43, 49, 40));
            dc.DrawRectangle(light, null, new Rect(0, 0, 16, 16));
            dc.DrawRectangle(light, null, new Rect(16, 16, 16, 16));
        }
        DrawingBrush brush = new(group);
        brush.TileMode = TileMode.Tile;
        brush.ViewportUnits = BrushMappingMode.Absolute;
        brush.Viewport = new Rect(0, 0, 32, 32);
        brush.ViewboxUnits = BrushMappingMode.Absolute;
        brush.Viewbox = new Rect(0, 0, 32, 32);
        brush.Stretch = Stretch.None;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Null while nothing is selected in the source list.
    /// </summary>
    internal RecolourSource? Source => _source.SelectedItem as RecolourSource;
    internal bool IncludeHd => _includeHd.IsChecked == true;
    internal string AssetName => _name.Text;
    /// <summary>
    /// The live list of the selected source, not a copy.
    /// </summary>
    internal IReadOnlyList<RecolourPose> Poses => _current;

    /// <summary>
    /// In hue mode the ramp boxes are ignored and fixed ramp values are passed. In ramp mode each
    /// box is read, with -1 for bad text, and the options are returned only when Problem reports
    /// nothing.
    /// </summary>
    internal RecolourOptions? Options()
    {
        // Same rule as Parse: text is trimmed, and empty or non-numeric input gives -1.
        int Read(TextBox box) => int.TryParse(box.Text.Trim(), out int value) ? value : -1;
        if (_mode.SelectedIndex == 0)
        {
            return new RecolourOptions(RecolourMode.HueShift, (int)_hue.Value, (int)_saturation.Value, (int)_brightness.Value, 2, 2, 2, 2);
        }
        RecolourOptions ramp = new(RecolourMode.Ramp, 0, 0, 0, Read(_sourceFrom), Read(_sourceTo), Read(_targetFrom), Read(_targetTo));
        return ramp.Problem() == null ? ramp : null;
    }

    /// <summary>
    /// Sets every control under _binding, so none of the value or text handlers remaps halfway.
    /// Then one Remap applies the full set.
    /// </summary>
    internal void SetOptions(RecolourOptions options)
    {
        _binding = true;
        _mode.SelectedIndex = options.Mode == RecolourMode.Ramp ? 1 : 0;
        _hue.Value = options.Hue;
        _saturation.Value = options.Saturation;
        _brightness.Value = options.Brightness;
        _sourceFrom.Text = options.SourceFrom.ToString();
        _sourceTo.Text = options.SourceTo.ToString();
        _targetFrom.Text = options.TargetFrom.ToString();
        _targetTo.Text = options.TargetTo.ToString();
        _binding = false;
        Remap();
    }

    /// <summary>
    /// Finds the pose by its slot, not by list position, and ignores a slot that the source lacks.
    /// The frame is clamped, so asking for frame 9 of a 4-frame pose shows frame 3.
    /// </summary>
    internal void SelectPose(int slot, int frame = 0)
    {
        int index = _current.FindIndex(p => p.Slot == slot);
        if (index < 0)
        {
            return;
        }
        _binding = true;
        _pose.SelectedIndex = index;
        _binding = false;
        _frame = Math.Clamp(frame, 0, _current[index].Frames.Count - 1);
        Render();
    }

    /// <summary>
    /// Loads or reuses the poses of the new source, updates the suggested name, and fills the pose
    /// list, starting on the template's representative slot.
    /// </summary>
    private void SourceChanged()
    {
        if (Source is not { } source)
        {
            return;
        }
        try
        {
            if (!_loaded.TryGetValue(source, out List<RecolourPose>? poses))
            {
                _loaded[source] = poses = _poses(source);
            }
            _current = poses;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _current = [];
            _info.Text = ex.Message;
        }
        // For example, after a source switch a name still equal to the old suggestion is replaced,
        // but "Raptor2" typed by the user is kept.
        string suggestion = _defaultName(source);
        if (_name.Text.Length == 0 || _name.Text == _lastDefault)
        {
            _name.Text = suggestion;
        }
        _lastDefault = suggestion;
        _binding = true;
        // A looping pose of 8 frames is listed as "<label> · loop of 8 frames", and other poses by
        // their label alone.
        _pose.ItemsSource = _current.Select(pose => pose.Loop ? $"{pose.Label} · loop of {pose.Frames.Count} frames" : pose.Label).ToArray();
        int representative = _current.FindIndex(p => p.Slot == CustomAssetPack.RepresentativeSlot(source.Template));
        // FindIndex gives -1 when the representative slot is missing, so Math.Max falls back to
        // the first pose.
        _pose.SelectedIndex = _current.Count == 0 ? -1 : Math.Max(0, representative);
        _binding = false;
        // Frame reset and render happen here, because setting the pose index under _binding did
        // not trigger the handler.
        _frame = 0;
        Remap();
    }

    /// <summary>
    /// Rebuilds the mapping from the current controls, then redraws in this order: palette,
    /// preview, info.
    /// </summary>
    private void Remap()
    {
        // Also skips calls that arrive before the preview images exist.
        if (_binding || _classicBefore == null)
        {
            return;
        }
        RecolourOptions? options = Options();
        _map = options == null ? null : new TribeRecolour(_palette.Colors, options);
        RenderPalette();
        Render();
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        if (_info == null)
        {
            return;
        }
        if (_map == null)
        {
            // When the map is null, the options are built again from the boxes so Problem can
            // explain what is wrong. Hue mode never yields a null map, so it shows nothing.
            _info.Text = _mode.SelectedIndex == 1
                ? new RecolourOptions(RecolourMode.Ramp, 0, 0, 0, Parse(_sourceFrom), Parse(_sourceTo), Parse(_targetFrom), Parse(_targetTo)).Problem() ?? ""
                : "";
            return;
        }
        (long delta, long heap, int frames) = AssetPackStudio.RecolourSize(_current, IncludeHd);
        int hdFrames = IncludeHd ? _current.SelectMany(p => p.Frames).Count(f => f.Hd != null) : 0;
        // Maps the Classic pixels of every frame of every pose and counts the frames whose bytes
        // differ, so this runs on each Remap.
        int changed = _current.SelectMany(p => p.Frames).Count(f => !((ReadOnlySpan<byte>)_map.Classic(f.Pixels)).SequenceEqual(f.Pixels));
        _info.Text = $"{_current.Count} poses · {frames} frames ({hdFrames} with HD)\n" +
                     $"Adds about {(delta + heap) / 1_048_576.0:0.0} MB to the pack (64 MB at most).\n" +
                     $"{changed} of {frames} Classic frames change.";
    }

    /// <summary>
    /// Returns -1 for empty or non-numeric text. Callers treat negative values as an unset ramp
    /// end.
    /// </summary>
    private static int Parse(TextBox box) => int.TryParse(box.Text.Trim(), out int value) ? value : -1;

    /// <summary>
    /// Stepping stops playback first, so the timer does not move the frame away again.
    /// </summary>
    private void Step(int direction)
    {
        if (_pose.SelectedIndex < 0 || _pose.SelectedIndex >= _current.Count)
        {
            return;
        }
        _play.IsChecked = false;
        RecolourPose pose = _current[_pose.SelectedIndex];
        // Adding the frame count before the modulo keeps a backward step positive. For example,
        // with 4 frames, stepping back from frame 0 gives (0 - 1 + 4) % 4 = 3.
        _frame = (_frame + direction + pose.Frames.Count) % pose.Frames.Count;
        Render();
    }

    private void Tick()
    {
        if (_pose.SelectedIndex < 0 || _pose.SelectedIndex >= _current.Count)
        {
            return;
        }
        RecolourPose pose = _current[_pose.SelectedIndex];
        if (pose.Frames.Count > 1)
        {
            // A frame's Ticks value is how many timer ticks it stays on screen. Math.Max makes
            // zero or negative values still advance on every tick, and Ticks 3 advances on every
            // third tick.
            if (++_ticks >= Math.Max(1, pose.Frames[_frame].Ticks))
            {
                _ticks = 0;
                _frame = (_frame + 1) % pose.Frames.Count;
                Render();
            }
        }
        // A one-frame pose moves on to the next pose.
        else if (++_ticks >= 6)
        {
            _ticks = 0;
            // The index change runs under _binding so the handler does not also reset and render.
            // Frame 0 and the render follow here.
            _binding = true;
            _pose.SelectedIndex = (_pose.SelectedIndex + 1) % _current.Count;
            _binding = false;
            _frame = 0;
            Render();
        }
    }

    /// <summary>
    /// Draws the selected frame before and after the mapping, for Classic and HD, and sizes every
    /// image from one shared scale.
    /// </summary>
    private void Render()
    {
        if (_classicBefore == null)
        {
            return;
        }
        if (_pose.SelectedIndex < 0 || _pose.SelectedIndex >= _current.Count)
        {
            // With no valid pose, all four images and the frame text are cleared.
            _classicBefore.Source = _classicAfter.Source = _hdBefore.Source = _hdAfter.Source = null;
            _frameInfo.Text = "";
            return;
        }
        RecolourPose pose = _current[_pose.SelectedIndex];
        // The clamp guards a _frame left over from a longer pose.
        _frame = Math.Clamp(_frame, 0, pose.Frames.Count - 1);
        CustomAssetPack.Frame frame = pose.Frames[_frame];
        _frameInfo.Text = $"Frame {_frame + 1}/{pose.Frames.Count} · {frame.Width} × {frame.Height} px" + (pose.Original ? " · original artwork" : "");
        // Without a mapping the "after" side repeats the original.
        CustomAssetPack.Frame after = _map == null ? frame : AssetPackStudio.RecolourFrame(_map, frame, IncludeHd);

        _classicBefore.Source = Classic(frame.Pixels, frame.Width, frame.Height);
        _classicAfter.Source = Classic(after.Pixels, after.Width, after.Height);
        // A whole-number zoom that brings the longer side near 300 px, between 1 and 8. A 40 × 60
        // frame gets floor(300 / 60) = 5 and shows at 200 × 300, while a 20 × 10 frame gets 15,
        // clamped to 8.
        double scale = Math.Clamp(Math.Floor(300.0 / Math.Max(frame.Width, frame.Height)), 1, 8);
        foreach (Image image in new[] { _classicBefore, _classicAfter })
        {
            image.Width = frame.Width * scale;
            image.Height = frame.Height * scale;
        }
        if (frame.Hd is { } hd)
        {
            _hdBefore.Source = HdImage(hd);
            // The recoloured frame may carry no HD art, and then the "after" HD cell stays empty.
            _hdAfter.Source = after.Hd is { } recoloured ? HdImage(recoloured) : null;
            foreach (Image image in new[] { _hdBefore, _hdAfter })
            {
                // HD images use the Classic scale divided by four. For example, HD art of 160 ×
                // 240 at scale 5 shows at 200 × 300.
                image.Width = hd.Width * scale / 4;
                image.Height = hd.Height * scale / 4;
            }
            _hdNote.Text = "HD shown with a red owner's team colour, as in the game." + (IncludeHd ? "" : "\nHD artwork is not included: the copy is Classic only.");
        }
        else
        {
            _hdBefore.Source = _hdAfter.Source = null;
            _hdNote.Text = "This frame has no HD artwork: the game's HD view shows its Classic pixels.";
        }
    }

    /// <summary>
    /// Turns palette indices into a BGRA bitmap. Index 0 stays fully transparent because the array
    /// starts zeroed, index 1 becomes black at alpha 110 as a shadow, and any other index takes its
    /// opaque palette colour.
    /// </summary>
    private BitmapSource Classic(byte[] pixels, int w, int h)
    {
        byte[] rgba = new byte[w * h * 4];
        // Bounded by both the pixel array and w × h, so a short array leaves the rest transparent
        // and a long one is cut off.
        for (int i = 0; i < pixels.Length && i < w * h; i++)
        {
            byte index = pixels[i];
            if (index == 0)
            {
                continue;
            }
            if (index == 1)
            {
                rgba[i * 4 + 3] = 110;
                continue;
            }
            Rgba32 color = _palette.Colors[index];
            // Written blue first because the bitmap format is Bgra32.
            rgba[i * 4] = color.B;
            rgba[i * 4 + 1] = color.G;
            rgba[i * 4 + 2] = color.R;
            rgba[i * 4 + 3] = 255;
        }
        int stride = Math.Max(1, w) * 4;
        BitmapSource bitmap = BitmapSource.Create(Math.Max(1, w), Math.Max(1, h), 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, rgba, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The HD data holds w × h RGBA values (4 bytes each) followed by w × h material values (2
    /// bytes each). For a 10 × 10 image, colour is bytes 0–399 and material bytes 400–599.
    /// </summary>
    private static BitmapSource HdImage(CustomAssetPack.HdArt hd)
    {
        int count = hd.Width * hd.Height;
        HdArtPack.Art art = new()
        {
            Left = hd.Left, Top = hd.Top, Width = hd.Width, Height = hd.Height,
            Rgba = ((ReadOnlySpan<byte>)hd.Data).Slice(0, count * 4).ToArray(),
            Material = ((ReadOnlySpan<byte>)hd.Data).Slice(count * 4, count * 2).ToArray(),
        };
        // The slices were copied with ToArray, so applying the red team colour works on this
        // preview's own arrays rather than on the frame's data.
        HdArtPack.ApplyTeam(art, RedRamp);
        byte[] bgra = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            // Swaps red and blue from RGBA into the Bgra32 order that WPF expects.
            bgra[i * 4] = art.Rgba[i * 4 + 2];
            bgra[i * 4 + 1] = art.Rgba[i * 4 + 1];
            bgra[i * 4 + 2] = art.Rgba[i * 4];
            bgra[i * 4 + 3] = art.Rgba[i * 4 + 3];
        }
        BitmapSource bitmap = BitmapSource.Create(hd.Width, hd.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bgra, hd.Width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Sixteen by sixteen swatches in the palette's own order; crossed out what the current
    /// mapping protects, outlined what the source and target ramps name.</summary>
    private void RenderPalette()
    {
        // A 256 × 256 BGRA image in which each palette index fills a 16 × 16 square.
        byte[] rgba = new byte[256 * 16 * 16 * 4];
        HashSet<int> source = new();
        HashSet<int> target = new();
        int sourceFrom = Parse(_sourceFrom), sourceTo = Parse(_sourceTo), targetFrom = Parse(_targetFrom), targetTo = Parse(_targetTo);
        // A ramp is outlined only when both of its ends parse. Run lists the indices between them.
        if (sourceFrom >= 0 && sourceTo >= 0)
        {
            foreach (int index in TribeRecolour.Run(sourceFrom, sourceTo))
            {
                source.Add(index);
            }
        }
        if (targetFrom >= 0 && targetTo >= 0)
        {
            foreach (int index in TribeRecolour.Run(targetFrom, targetTo))
            {
                target.Add(index);
            }
        }
        for (int i = 0; i < 256; i++)
        {
            Rgba32 color = _palette.Colors[i];
            // Index i sits at column i % 16 and row i / 16. For example, 197 starts at pixel (80,
            // 192).
            int startCol = i % 16 * 16, startRow = i / 16 * 16;
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    int p = ((startRow + y) * 256 + startCol + x) * 4;
                    // The outer ring and the one inside it together form a two-pixel outline.
                    bool edge = x == 0 || y == 0 || x == 15 || y == 15;
                    bool inner = x == 1 || y == 1 || x == 14 || y == 14;
                    byte r = color.R, g = color.G, b = color.B;
                    // The source outline wins over the target outline, which wins over the
                    // protected cross. An index in both ramps shows gold.
                    if (source.Contains(i) && (edge || inner))
                    {
                        r = 255; g = 196; b = 40;
                    }
                    else if (target.Contains(i) && (edge || inner))
                    {
                        r = g = b = 255;
                    }
                    else if (TribeRecolour.Protected(i) && (x == y || x == 15 - y))
                    {
                        // The cross is black on light swatches and near-white on dark ones, by the
                        // mean of the channels. For example, (200, 200, 100) averages 166, so its
                        // cross is black.
                        byte cross = (byte)((color.R + color.G + color.B) / 3 > 128 ? 0 : 230);
                        r = g = b = cross;
                    }
                    rgba[p] = b;
                    rgba[p + 1] = g;
                    rgba[p + 2] = r;
                    rgba[p + 3] = 255;
                }
            }
        }
        BitmapSource bitmap = BitmapSource.Create(256, 256, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, rgba, 256 * 4);
        bitmap.Freeze();
        _paletteImage.Source = bitmap;
    }

    /// <summary>
    /// Returns false and keeps the window open when no source is chosen, the options are invalid or
    /// the commit delegate throws a handled exception.
    /// </summary>
    internal bool Commit()
    {
        if (Source is not { } source)
        {
            _info.Text = "Choose a source.";
            return false;
        }
        RecolourOptions? options = Options();
        if (options == null)
        {
            // Shows the Problem text of the invalid ramp.
            UpdateInfo();
            return false;
        }
        try
        {
            Result = _commit(source, options, _name.Text, IncludeHd);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            _info.Text = ex.Message;
            return false;
        }
        try
        {
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog, and in that case it is closed directly.
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
        return true;
    }
}
