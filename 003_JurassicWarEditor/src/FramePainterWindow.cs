/*
 * Keeps an editable copy of one pose's frames and a parallel list of their palette-index pixels,
 * lets the shared PixelPainter paint the frame at _index, and records every change as an undo
 * step. Pixel-only edits (strokes, colour replacement, shifts) push batches of (frame, old array)
 * pairs. Frame-list edits (insert, duplicate, delete, move, timing, flips and turns, HD results)
 * go through ChangeLayout, which pushes a whole Layout snapshot. After each change Render redraws
 * the canvas, info line, onion skin and HD preview, and the live sender is told. Apply calls
 * BuildResult before closing. Closing asks before dropping unapplied changes, and BoundedHistory
 * caps both undo and redo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using CustomAssetPack = JurassicWar.Core.Maps.CustomAssetPack;
using JurassicWar.Render;

namespace JurassicWar.Editor;

// Paints the frames of one pose: a timed sequence of frames, with onion skin, mirror preview, playback and HD artwork.
internal sealed class FramePainterWindow : StudioToolWindow
{
    // Set on Apply so Closing does not ask to discard the painting.
    private bool _applied;
    /// <summary>
    /// Builds the painter's palette and is passed to Repainted and AutoHdArt whenever frames or HD
    /// art are rebuilt from pixels.
    /// </summary>
    private readonly PwarPalette _palette;
    /// <summary>
    /// Working frame list. Edits replace entries with clones instead of changing them, so reference
    /// comparisons in ChangeLayout and HasChanges can detect a change.
    /// </summary>
    private readonly List<CustomAssetPack.Frame> _frames;
    /// <summary>
    /// Parallel to _frames, with the same count and order; entry i holds the edited pixels of frame
    /// i. Render and HasChanges compare it with _frames[i].Pixels to tell which frames were
    /// painted.
    /// </summary>
    private readonly List<byte[]> _pixels;
    /// <summary>
    /// The frames as passed in, kept only for HasChanges to compare against by reference.
    /// </summary>
    private readonly CustomAssetPack.Frame[] _originals;
    /// <summary>
    /// At least 1 and never above the starting count. For example, 3 frames with minFrames 5 gives
    /// 3, so the pose is never below its size on entry.
    /// </summary>
    private readonly int _minFrames;
    /// <summary>
    /// Never below the starting count, so a pose that already has more frames than maxFrames can
    /// still be opened.
    /// </summary>
    private readonly int _maxFrames;
    /// <summary>
    /// Undo and redo stacks share one step type; each undo or redo pushes its inverse onto the
    /// other stack.
    /// </summary>
    private readonly BoundedHistory _undo = new();
    private readonly BoundedHistory _redo = new();
    private readonly PixelPainter _painter;
    private readonly System.Windows.Controls.Image _view;
    /// <summary>
    /// Onion images ignore hit tests so clicks go through to the canvas. The previous frame is
    /// drawn more opaque than the next one.
    /// </summary>
    private readonly System.Windows.Controls.Image _onionBack = new() { Stretch = Stretch.Fill, Opacity = 0.28, IsHitTestVisible = false };
    private readonly System.Windows.Controls.Image _onionNext = new() { Stretch = Stretch.Fill, Opacity = 0.16, IsHitTestVisible = false };
    private readonly Grid _surface;
    private readonly TextBlock _info = new() { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Controls.CheckBox _mirror = new();
    private readonly System.Windows.Controls.CheckBox _onion = new() { IsChecked = true };
    private readonly System.Windows.Controls.CheckBox _allFrames = new() { Content = "All frames" };
    private readonly TextBox _ticksBox;
    // The painter's bitmap as last rendered.
    private WriteableBitmap? _canvas;
    private readonly ToggleButton _play;
    /// <summary>
    /// Fires once per game tick; the Tick handler below decides how many ticks have really passed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(Fix166Events.TickMilliseconds) };
    /// <summary>
    /// With game timing on, the stopwatch and _playClockTicks count whole elapsed ticks, so timer
    /// ticks that arrive late are made up.
    /// </summary>
    private readonly Stopwatch _playClock = new();
    private long _playClockTicks;
    private readonly System.Windows.Controls.Image _hdPreview;
    private readonly TextBlock _hdLabel;
    /// <summary>
    /// Index of the shown frame, kept within 0 to _frames.Count − 1 by every method that changes
    /// the list.
    /// </summary>
    private int _index;
    /// <summary>
    /// Ticks already spent on the current frame during playback; reset when playback starts and on
    /// each frame change.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// Frame index and starting art of the open HD painter. ApplyHd reads this and clears it, and
    /// PaintHd clears it on cancel.
    /// </summary>
    private (int Frame, CustomAssetPack.HdArt Art)? _hdOpen;
    // Sends the edited frames for live testing.
    private readonly LiveArtSender _live;

    /// <summary>
    /// Uses the default bounds of 1 to 32 frames.
    /// </summary>
    internal FramePainterWindow(PwarPalette palette, IReadOnlyList<CustomAssetPack.Frame> frames, int index, string title)
        : this(palette, frames, index, title, 1, 32)
    {
    }

    internal FramePainterWindow(PwarPalette palette, IReadOnlyList<CustomAssetPack.Frame> frames, int index, string title, int minFrames, int maxFrames)
    {
        _palette = palette;
        // The list must not be empty. With no frames, the clamp below would get a maximum of −1,
        // which is below its minimum, and Math.Clamp throws.
        _originals = [.. frames];
        _frames = [.. frames];
        // Copies each pixel array, so painting never writes into the caller's frames.
        _pixels = [.. frames.Select(f => f.Pixels.ToArray())];
        _index = Math.Clamp(index, 0, _frames.Count - 1);
        _minFrames = Math.Max(1, Math.Min(minFrames, _frames.Count));
        _maxFrames = Math.Max(_frames.Count, maxFrames);
        _play = new ToggleButton();
        _ticksBox = new TextBox { Width = 46, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), ToolTip = "Frame time in game ticks (1–120; one tick is 55 ms)" };
        // _view is assigned inside the argument list, so the painter and this window share one
        // Image.
        _painter = new PixelPainter(palette, "PaintTool", _view = new System.Windows.Controls.Image())
        {
            ShadowIndex = true,
            Transparency = true,
            PaletteTip = i => i switch { 1 => "Colour 1 · shadow", 0 => "Colour 0 · transparent", >= 192 and <= 195 => $"Colour {i} · team colour", _ => $"Colour {i}" },
            ColourName = i => i switch { 1 => "Colour 1 (shadow)", 0 => "Colour 0 (transparent)", >= 192 and <= 195 => $"Colour {i} (team colour)", _ => $"Colour {i}" },
            ReplaceTip = "Click a pixel: that colour becomes the current colour in every frame of this pose",
        };
        _painter.BuildPalette();
        _painter.Primary = 2;
        // Returns null when the index is outside the list, which tells the painter it has no
        // pixels to show.
        _painter.Source = () => _index < _pixels.Count ? _pixels[_index] : null;
        // The painter hands finished strokes, undo, redo, colour replacement and transforms back
        // to this window, so every history step is kept here rather than in the painter.
        _painter.Commit = Commit;
        _painter.Undo = Undo;
        _painter.Redo = Redo;
        _painter.ReplaceColour = (from, to) => ReplaceColour(from, to);
        _painter.TransformOverride = TransformFrames;
        // Starting a stroke stops playback, so the frame being painted stays on screen.
        _painter.Started = () => _play.IsChecked = false;
        // Render rewrites _info.Text, so appended painter notes last only until the next render.
        _painter.Report = t => _info.Text += $" · {t}";
        // After each canvas render, the onion images are placed using the painter's current zoom
        // scale.
        _painter.Rendered = PlaceOnion;
        _surface = _painter.Surface;
        foreach (var onion in new[] { _onionBack, _onionNext })
            RenderOptions.SetBitmapScalingMode(onion, BitmapScalingMode.NearestNeighbor);
        // Added to the Underlay so the onion frames sit beneath the painted canvas.
        _painter.Underlay.Children.Add(_onionBack);
        _painter.Underlay.Children.Add(_onionNext);
        _hdPreview = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, MaxWidth = 272, MaxHeight = 200 };
        _hdLabel = new TextBlock { Margin = new Thickness(0, 10, 0, 0), Foreground = Application.Current?.TryFindResource("StudioMuted") as Brush ?? Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        Title = $"Paint frames · {title}";
        Width = 1180; Height = 800; MinWidth = 820; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var page = new DockPanel();
        Content = page;
        var tools = new StackPanel { Margin = new Thickness(10, 10, 10, 0) };
        DockPanel.SetDock(tools, Dock.Top);
        page.Children.Add(tools);
        _painter.AddToStrip(
            StudioUi.ToolButton(_onion, StudioUi.Vector("M5.5,1.5 H14.5 V10.5 M3.5,3.5 H12.5 V12.5 M1.5,5.5 H10.5 V14.5 H1.5 Z"), "Onion skin\nShows the previous and next frame under this one, placed by their anchor (frames of other sizes too)", "Onion skin"),
            StudioUi.ToolButton(_mirror, StudioUi.Vector("M8,1 V15 M6,4.5 L2,8 L6,11.5 M10,4.5 L14,8 L10,11.5"), "Mirror preview\nShows the frame as the game draws the opposite facing; painting still works", "Mirror preview"),
            StudioUi.TextToggleButton(_allFrames, "Flip, rotate and shift change every frame of the pose"));
        // The sender asks the owner for the pack id and builds the live pack from CurrentFrames.
        // Its status callback renders first and then appends the text, so Render does not wipe the
        // text.
        _live = new LiveArtSender(this, () => LivePackId?.Invoke(), () => LiveFrames?.Invoke(CurrentFrames()), text =>
        {
            Render();
            _info.Text += $" · {text}";
        });
        _painter.AddToStrip(_live.Button, _live.Auto);
        tools.Children.Add(_painter.Strip);
        var navigator = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        tools.Children.Add(StudioUi.Strip(navigator));
        navigator.Children.Add(StudioUi.IconButton(StudioUi.Glyph("\uE76B", 16), "Previous frame", "Previous frame", () => Go(-1)));
        navigator.Children.Add(StudioUi.ToolButton(_play, StudioUi.Glyph("\uE768", 16), "Play\nPlays the pose with its frame times", "Play"));
        navigator.Children.Add(StudioUi.IconButton(StudioUi.Glyph("\uE76C", 16), "Next frame", "Next frame", () => Go(1)));
        navigator.Children.Add(StudioUi.Divider());
        navigator.Children.Add(StudioUi.MenuButton("Frame", null, "Add, remove and reorder the frames of this pose",
            StudioUi.Item("Insert blank frame", InsertBlank, "Adds an empty frame after this one (same size and placement)"),
            StudioUi.Item("Duplicate frame", DuplicateFrame, "Adds a copy of this frame after it"),
            StudioUi.Item("Delete frame", DeleteFrame),
            StudioUi.Item("Move frame ◀", () => MoveFrame(-1)),
            StudioUi.Item("Move frame ▶", () => MoveFrame(1)),
            StudioUi.Item("Copy previous frame", CopyPrevious)));
        navigator.Children.Add(StudioUi.Divider());
        navigator.Children.Add(new TextBlock { Text = "Frame time (ticks of 55 ms)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0), TextWrapping = TextWrapping.NoWrap });
        _ticksBox.MinHeight = 28;
        _ticksBox.Padding = new Thickness(5, 2, 5, 2);
        navigator.Children.Add(_ticksBox);
        // Both buttons read the same tick box; the second applies the value to every frame as one
        // undo step.
        Button("Set", navigator, () => SetTiming(false));
        Button("Set for all frames", navigator, () => SetTiming(true));
        navigator.Children.Add(StudioUi.Divider());
        var hd = new Button { Content = new StackPanel { Orientation = Orientation.Horizontal }, ToolTip = "Paints this frame's 4x HD artwork and its team colour; the Classic pixels change only with 'Make the Classic pixels from this HD art'", Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center };
        ((StackPanel)hd.Content).Children.Add(StudioUi.Badge("HD"));
        ((StackPanel)hd.Content).Children.Add(new TextBlock { Text = "Paint HD…", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        hd.Click += (_, _) => PaintHd();
        navigator.Children.Add(hd);
        var status = new DockPanel();
        var statusBar = new Border { Child = status };
        if (Application.Current?.TryFindResource("StudioStatusBar") is Style statusStyle) statusBar.Style = statusStyle;
        DockPanel.SetDock(statusBar, Dock.Bottom);
        page.Children.Add(statusBar);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        status.Children.Add(actions);
        // BuildResult runs before DialogResult is set, because setting DialogResult closes the
        // window. _applied is set first so the Closing handler does not ask to discard.
        Button("Apply", actions, () =>
        {
            BuildResult();
            _applied = true;
            DialogResult = true;
        });
        // Close raises Closing, which may ask whether to discard unapplied changes.
        Button("Cancel", actions, Close);
        _info.Margin = new Thickness(0, 0, 12, 0);
        _info.VerticalAlignment = VerticalAlignment.Center;
        status.Children.Add(_info);
        var dock = new StackPanel { Width = 280, Margin = new Thickness(10, 0, 4, 0) };
        var dockScroll = new ScrollViewer { Content = dock, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 6, 8) };
        DockPanel.SetDock(dockScroll, Dock.Right);
        page.Children.Add(dockScroll);
        dock.Children.Add(_painter.ColourBar);
        _painter.PaletteGrid.Width = _painter.PaletteGrid.Height = 272;
        dock.Children.Add(_painter.PaletteGrid);
        dock.Children.Add(_hdLabel);
        dock.Children.Add(new Border { Child = _hdPreview, Background = PixelPainter.Checker(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) });
        RenderOptions.SetBitmapScalingMode(_hdPreview, BitmapScalingMode.HighQuality);
        dock.Children.Add(StudioUi.HelpSection(
            "Left button paints · right button picks a colour. White frames: transparent (0) and shadow (1). Gold frames: team colours (192–195), drawn in the owner's colour in the game.",
            "Shortcuts: B pencil, L line, R rectangle, Shift+R filled rectangle, F fill, E eraser, M select, I or Alt+click picker, X swaps the two colours, + and − zoom, Ctrl+C and Ctrl+V copy and paste the selection, Delete clears it.",
            "Automatic HD artwork (made from the pixels) follows your painting when you apply. HD artwork from an image is kept as it is; replace or remove it in the HD artwork panel if the Classic frame changes a lot."));
        // Mirroring is only a layout transform of the surface; the stored pixels stay as they are.
        _mirror.Checked += (_, _) => _surface.LayoutTransform = new ScaleTransform(-1, 1);
        _mirror.Unchecked += (_, _) => _surface.LayoutTransform = Transform.Identity;
        page.Children.Add(new Border { Child = _painter.View, Margin = new Thickness(10, 0, 0, 8), BorderThickness = new Thickness(1), BorderBrush = Application.Current?.TryFindResource("StudioStripBorder") as Brush ?? Brushes.DimGray });
        _onion.Checked += (_, _) => Render();
        _onion.Unchecked += (_, _) => Render();
        // Playback restarts both counters so the first frame keeps its full time and the catch-up
        // sum starts at zero.
        _play.Checked += (_, _) =>
        {
            _ticks = 0;
            _playClock.Restart();
            _playClockTicks = 0;
            _timer.Start();
        };
        // Stopping calls Render again so onion skin and HD preview, which are hidden during
        // playback, come back.
        _play.Unchecked += (_, _) =>
        {
            _timer.Stop();
            Render();
        };
        // Without game timing, each timer tick counts as one game tick. With it, advance is the
        // number of whole ticks since the last handler run, capped at 32. For example, with 55 ms
        // ticks, 180 ms elapsed and 1 tick already counted, current is 3 and advance is 2.
        _timer.Tick += (_, _) =>
        {
            var advance = 1;
            if (Fix166Assets.GameTiming)
            {
                var current = _playClock.ElapsedMilliseconds / Fix166Events.TickMilliseconds;
                advance = (int)Math.Min(32, current - _playClockTicks);
                _playClockTicks = current;
            }
            var moved = false;
            for (var step = 0; step < advance; step++)
            {
                // A frame with Ticks at zero or below still stays for one tick. With Ticks 3, the
                // counter reaches 1 and 2 and continues, and at 3 the frame advances.
                if (++_ticks < Math.Max(1, _frames[_index].Ticks)) continue;
                _ticks = 0;
                // Wraps from the last frame back to the first, so playback loops.
                _index = (_index + 1) % _frames.Count;
                moved = true;
            }
            // Renders once per handler run even when several frames were passed.
            if (moved) Render();
        };
        // Enter in the tick box applies the time to the current frame only.
        _ticksBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            SetTiming(false);
            e.Handled = true;
        };
        Closed += (_, _) => _timer.Stop();
        // No prompt after Apply or when nothing changed. Otherwise the owner's ConfirmDiscard
        // decides if set, else a Yes/No box; anything but yes cancels the close.
        Closing += (_, e) =>
        {
            if (_applied || !HasChanges) return;
            if (!(ConfirmDiscard?.Invoke() ?? MessageBox.Show(this, "Discard your painting? The frames keep their previous pixels.", "Paint frames", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
                e.Cancel = true;
        };
        // F5 sends the live test, or reports why the sender is disabled. Other keys go to the
        // painter's shortcuts unless focus is in a text input, so typing in the tick box is not
        // taken as a tool key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (_live.Button.IsEnabled) _ = _live.SendAsync();
                else _info.Text += $" · {_live.Reason}";
                e.Handled = true;
            }
            else if (!PixelPainter.InTextInput(e.OriginalSource as System.Windows.DependencyObject) && _painter.HandleKey(e))
                e.Handled = true;
        };
        // Renders once more after loading, after the first Render in the constructor.
        Loaded += (_, _) => Render();
        Render();
    }

    // A button that runs a command.
    private void Button(string label, Panel panel, Action action, string? tip = null)
    {
        var button = new Button { Content = label, Margin = new Thickness(2, 1, 4, 1), Padding = new Thickness(10, 3, 10, 3), ToolTip = tip, VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    // The displayed frame and the painter.
    internal int FrameIndex => _index;
    internal PixelPainter Painter => _painter;
    // Live test: the owner supplies the pack id and builds the pack from the edited frames.
    internal LiveArtSender Live => _live;
    internal Func<Guid?>? LivePackId { get; set; }
    internal Func<IReadOnlyList<CustomAssetPack.Frame>, CustomAssetPack?>? LiveFrames { get; set; }

    // Edited pose frames: current pixels, including the stroke in progress.
    internal IReadOnlyList<CustomAssetPack.Frame> CurrentFrames()
    {
        var pixels = _pixels.Select(p => p.ToArray()).ToList();
        var stroke = _painter.Stroke;
        if (stroke != null && _index < pixels.Count && stroke.Length == pixels[_index].Length) pixels[_index] = stroke.ToArray();
        return _frames.Select((f, i) => f.Pixels.Length == f.Width * f.Height ? AssetPackStudio.Repainted(_palette, f, pixels[i]) : AssetPackStudio.WithPixels(f, pixels[i])).ToList();
    }

    private CustomAssetPack.Frame Current => _frames[_index];

    private void ClearSelection() => _painter.ClearSelection();

    // Current frame surface and info labels.
    private void Render()
    {
        var frame = Current;
        _painter.SetImage(frame.Width, frame.Height);
        _painter.Refresh();
        var painted = !_pixels[_index].AsSpan().SequenceEqual(frame.Pixels);
        _info.Text = $"Frame {_index + 1} of {_frames.Count} · {frame.Width} × {frame.Height} px · {frame.Ticks * 55} ms"
            + (painted ? " · painted" : "") + (frame.Hd != null ? " · has HD artwork" : "");
        // Left alone while the box has focus, so a value being typed is not overwritten.
        if (!_ticksBox.IsKeyboardFocused) _ticksBox.Text = frame.Ticks.ToString();
        ShowHdPreview();
    }

    // Onion skin: neighbours drawn under the canvas translucent, placed by their anchor relative to this frame.
    private void PlaceOnion(double scale)
    {
        // Keeps the painter's latest bitmap for the window.
        _canvas = _painter.Bitmap;
        var frames = _frames.Count;
        var show = (_onion.IsChecked ?? false) && frames > 1 && !(_play.IsChecked ?? false);
        Place(_onionBack, show ? (_index + frames - 1) % frames : -1);
        Place(_onionNext, show && frames > 2 ? (_index + 1) % frames : -1);
        void Place(System.Windows.Controls.Image image, int i)
        {
            // A neighbour whose pixels do not fill its frame is not drawn, as the canvas skips one.
            if (i < 0 || _pixels[i].Length < _frames[i].Width * _frames[i].Height) { image.Source = null; return; }
            var neighbour = _frames[i];
            var current = Current;
            image.Source = _painter.ToBitmap(_pixels[i], neighbour.Width, neighbour.Height);
            image.Width = neighbour.Width * scale;
            image.Height = neighbour.Height * scale;
            // Offsets come from the anchor difference in frame pixels times the zoom. A neighbour
            // at X 10 over a frame at X 8, at scale 4, sits 8 screen units to the right.
            Canvas.SetLeft(image, (neighbour.X - current.X) * scale);
            Canvas.SetTop(image, (neighbour.Y - current.Y) * scale);
        }
    }

    // Shows the current frame's HD artwork as painted, and whether it is automatic or from an image.
    private void ShowHdPreview()
    {
        var frame = Current;
        var art = frame.Hd;
        if (art == null || art.Data.Length < art.Width * art.Height * 4 || frame.Width <= 0 || frame.Height <= 0 || (_play.IsChecked ?? false)
            || frame.Pixels.Length != frame.Width * frame.Height)
        {
            _hdPreview.Source = null;
            _hdLabel.Text = frame.Hd == null
                ? "HD view: this frame has no HD artwork, so the game shows its Classic pixels."
                : "";
            return;
        }
        // The art is taken from the frame repainted with its edited pixels. Repainted HD that
        // differs from the stored art, or stored art equal to a fresh automatic rendering, is
        // labelled automatic.
        var painted = AssetPackStudio.Repainted(_palette, frame, _pixels[_index]);
        var current = painted.Hd ?? art;
        var automatic = !ReferenceEquals(current, art) && !current.Data.AsSpan().SequenceEqual(art.Data)
                        || AutoHdArt.IsAutomatic(art.Data, AutoHdArt.ForFrame(frame, _palette.Colors).Data);
        var pixels = new byte[current.Width * current.Height * 4];
        // Swaps bytes 0 and 2 of every pixel so the art's RGBA order matches the Bgra32 bitmap.
        for (var i = 0; i < current.Width * current.Height; i++)
        {
            pixels[i * 4] = current.Data[i * 4 + 2];
            pixels[i * 4 + 1] = current.Data[i * 4 + 1];
            pixels[i * 4 + 2] = current.Data[i * 4];
            pixels[i * 4 + 3] = current.Data[i * 4 + 3];
        }
        var bitmap = BitmapSource.Create(current.Width, current.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, current.Width * 4);
        // Frozen so the finished bitmap cannot be changed later.
        bitmap.Freeze();
        _hdPreview.Source = bitmap;
        _hdLabel.Text = automatic
            ? "HD view (automatic HD, follows the painting):"
            : "HD view (HD artwork from an image, kept as it is):";
    }

    // Steps to the previous or next frame, keeping the pixels.
    private void Go(int direction)
    {
        if (_painter.Busy) return;
        _play.IsChecked = false;
        _index = (_index + direction + _frames.Count) % _frames.Count;
        Render();
    }

    // Shows the given frame and stops playback.
    internal void ShowFrame(int i)
    {
        if (_painter.Busy) return;
        _play.IsChecked = false;
        _index = Math.Clamp(i, 0, _frames.Count - 1);
        Render();
    }

    // Replaces one colour with another in every frame of the pose, as one undo step.
    internal void ReplaceColour(byte from, byte to)
    {
        if (from == to) return;
        var batch = new List<(int Frame, byte[] Pixels)>();
        for (var f = 0; f < _pixels.Count; f++)
        {
            if (Array.IndexOf(_pixels[f], from) < 0) continue;
            batch.Add((f, _pixels[f]));
            var p = _pixels[f].ToArray();
            for (var i = 0; i < p.Length; i++) if (p[i] == from) p[i] = to;
            _pixels[f] = p;
        }
        if (batch.Count == 0) return;
        _undo.Push(batch.ToArray());
        _redo.Clear();
        Render();
        _live.Committed();
        _info.Text += $" · colour {from} → {to} in {batch.Count} frame(s)";
    }

    // The stroke's pixels as the frame's next version, with an undo step.
    internal void Commit(byte[] pixels)
    {
        if (pixels.Length != _pixels[_index].Length || pixels.AsSpan().SequenceEqual(_pixels[_index]))
        {
            Render();
            return;
        }
        _undo.Push([(_index, _pixels[_index])]);
        _redo.Clear();
        _pixels[_index] = pixels;
        Render();
        _live.Committed();
    }

    // Ctrl+Z and Ctrl+Y history; one batch can restore other frames during a replace.
    private void Undo()
    {
        if (_undo.Count == 0 || _painter.Busy) return;
        _redo.PushStep(Apply(_undo.PopStep()));
        Render();
        _live.Committed();
    }

    private void Redo()
    {
        if (_redo.Count == 0 || _painter.Busy) return;
        _undo.PushStep(Apply(_redo.PopStep()));
        Render();
        _live.Committed();
    }

    /// <summary>
    /// A layout step snapshots the present frames and restores the saved ones, returning the
    /// snapshot as the inverse. A pixel step swaps arrays and returns the ones it replaced.
    /// </summary>
    private BoundedHistory.Step Apply(BoundedHistory.Step step)
    {
        if (step.Layout is { } layout)
        {
            var current = Snapshot();
            Restore(layout);
            return new(null, current);
        }
        return new(Swap(step.Pixels!), null);
    }

    /// <summary>
    /// Only non-empty batches are pushed, so batch[0] exists. If the current frame is not in the
    /// batch, the view jumps to its first frame so the undone change is visible, and the selection
    /// is cleared.
    /// </summary>
    private (int Frame, byte[] Pixels)[] Swap((int Frame, byte[] Pixels)[] batch)
    {
        var swapped = batch.Select(b => (b.Frame, _pixels[b.Frame])).ToArray();
        foreach (var (f, pixels) in batch) _pixels[f] = pixels;
        if (!batch.Any(b => b.Frame == _index))
        {
            _index = batch[0].Frame;
            ClearSelection();
        }
        return swapped;
    }

    /// <summary>
    /// The new arrays share the same Frame objects and pixel arrays; only the lists are copied.
    /// </summary>
    private Layout Snapshot() => new([.. _frames], [.. _pixels], _index);

    // Restores a saved frame layout and its selected frame.
    private void Restore(Layout layout)
    {
        _frames.Clear();
        _frames.AddRange(layout.Frames);
        _pixels.Clear();
        _pixels.AddRange(layout.Pixels);
        // Clamped because the stored index may refer to a frame list of a different length.
        _index = Math.Clamp(layout.Index, 0, _frames.Count - 1);
        ClearSelection();
    }

    // Frame or layout edit atomic with its own undo step; undoing it can bring back a removed frame.
    private void ChangeLayout(Action change)
    {
        var layout = Snapshot();
        change();
        if (layout.Frames.Length == _frames.Count && layout.Frames.Zip(_frames).All(z => ReferenceEquals(z.First, z.Second))
            && layout.Pixels.Zip(_pixels).All(z => z.First == z.Second))
        {
            Render();
            return;
        }
        _undo.PushStep(new(null, layout));
        _redo.Clear();
        ClearSelection();
        Render();
        _live.Committed();
    }

    /// <summary>
    /// Copies every field, but Pixels and Hd are shared references, not copied.
    /// </summary>
    private static CustomAssetPack.Frame Clone(CustomAssetPack.Frame f) => new()
    {
        Slot = f.Slot,
        Ticks = f.Ticks,
        Width = f.Width,
        Height = f.Height,
        X = f.X,
        Y = f.Y,
        FlippedX = f.FlippedX,
        FlippedY = f.FlippedY,
        LinkMirrorX = f.LinkMirrorX,
        LinkMirrorY = f.LinkMirrorY,
        Offset = f.Offset,
        Length = f.Length,
        Pixels = f.Pixels,
        Hd = f.Hd,
    };

    internal int FrameCount => _frames.Count;

    /// <summary>
    /// The new frame keeps the current frame's size, anchor and time, with all pixels 0
    /// (transparent), no HD art, and Offset and Length of 0. It is inserted after the current frame
    /// and then selected.
    /// </summary>
    internal void InsertBlank()
    {
        if (_painter.Busy) return;
        if (_frames.Count >= _maxFrames) { _info.Text += $" · This pose can have at most {_maxFrames} frames."; return; }
        var current = Current;
        var blank = Clone(current);
        blank.Pixels = new byte[current.Width * current.Height];
        blank.Hd = null;
        blank.Offset = blank.Length = 0;
        ChangeLayout(() =>
        {
            _frames.Insert(_index + 1, blank);
            _pixels.Insert(_index + 1, new byte[current.Width * current.Height]);
            _index++;
        });
    }

    /// <summary>
    /// The copy starts from the current frame's edited pixels. Clone shares the stored Pixels and
    /// Hd of the source frame.
    /// </summary>
    internal void DuplicateFrame()
    {
        if (_painter.Busy) return;
        if (_frames.Count >= _maxFrames) { _info.Text += $" · This pose can have at most {_maxFrames} frames."; return; }
        var copy = Clone(Current);
        var pixels = _pixels[_index].ToArray();
        ChangeLayout(() =>
        {
            _frames.Insert(_index + 1, copy);
            _pixels.Insert(_index + 1, pixels);
            _index++;
        });
    }

    /// <summary>
    /// Removes the current frame; the index stays put unless it was the last frame, in which case
    /// it moves to the new last.
    /// </summary>
    internal void DeleteFrame()
    {
        if (_painter.Busy) return;
        if (_frames.Count <= _minFrames) { _info.Text += $" · This pose needs at least {_minFrames} frame(s)."; return; }
        ChangeLayout(() =>
        {
            _frames.RemoveAt(_index);
            _pixels.RemoveAt(_index);
            _index = Math.Min(_index, _frames.Count - 1);
        });
    }

    /// <summary>
    /// Swaps with the neighbour on that side and follows it. There is no wrap, so moving past
    /// either end does nothing.
    /// </summary>
    internal void MoveFrame(int direction)
    {
        var to = _index + direction;
        if (_painter.Busy || to < 0 || to >= _frames.Count) return;
        ChangeLayout(() =>
        {
            (_frames[_index], _frames[to]) = (_frames[to], _frames[_index]);
            (_pixels[_index], _pixels[to]) = (_pixels[to], _pixels[_index]);
            _index = to;
        });
    }

    // Sets the frame time of the current frame or of all frames.
    internal void SetTiming(bool all)
    {
        if (!int.TryParse(_ticksBox.Text.Trim(), out var ticks) || ticks is < 1 or > 120) { _info.Text += " · Enter a frame time from 1 to 120 ticks (55 ms each)."; return; }
        ChangeLayout(() =>
        {
            for (var i = 0; i < _frames.Count; i++)
                if ((all || i == _index) && _frames[i].Ticks != ticks)
                {
                    var f = Clone(_frames[i]);
                    f.Ticks = ticks;
                    _frames[i] = f;
                }
        });
    }

    // The frame-time text and the all-frames option.
    internal string TicksText { get => _ticksBox.Text; set => _ticksBox.Text = value; }
    internal bool AllFrames { get => _allFrames.IsChecked ?? false; set => _allFrames.IsChecked = value; }

    // Flip, rotate, or shift the current frame, or every frame of the pose as one undo step (Image menu and shortcuts).
    private bool TransformFrames(PaintTransform t)
    {
        if (_painter.Busy) return true;
        var targets = (_allFrames.IsChecked ?? false) ? Enumerable.Range(0, _frames.Count).ToArray() : [_index];
        if (PixelPainter.IsShift(t))
        {
            var batch = new List<(int Frame, byte[] Pixels)>();
            foreach (var f in targets)
            {
                // Frames whose pixel array does not fill Width × Height, or that have no area, are
                // skipped.
                if (_pixels[f].Length != _frames[f].Width * _frames[f].Height || _frames[f].Width == 0 || _frames[f].Height == 0) continue;
                var moved = PixelPainter.Remap(_pixels[f], _frames[f].Width, _frames[f].Height, 1, t, 1, out _, out _);
                if (moved.SequenceEqual(_pixels[f])) continue;
                batch.Add((f, _pixels[f]));
                _pixels[f] = moved;
            }
            if (batch.Count > 0)
            {
                _undo.Push(batch.ToArray());
                _redo.Clear();
            }
            Render();
            if (batch.Count > 0) _live.Committed();
            return true;
        }
        ChangeLayout(() =>
        {
            foreach (var f in targets)
            {
                var (moved, pixels) = Transformed(f, t);
                _frames[f] = moved;
                _pixels[f] = pixels;
            }
        });
        return true;
    }

    // One frame transformed: painted and stored pixels, the anchor on a quarter turn, and the HD artwork.
    private (CustomAssetPack.Frame Frame, byte[] Pixels) Transformed(int i, PaintTransform t)
    {
        var frame = _frames[i];
        var pixels = PixelPainter.Remap(_pixels[i], frame.Width, frame.Height, 1, t, 1, out var w, out var h);
        var moved = Clone(frame);
        moved.Width = w;
        moved.Height = h;
        moved.Pixels = frame.Pixels.Length == frame.Width * frame.Height
            ? PixelPainter.Remap(frame.Pixels, frame.Width, frame.Height, 1, t, 1, out _, out _)
            : [.. pixels];
        if (t is PaintTransform.Rotate90)
        {
            var dx = (frame.Width - w) / 2;
            var dy = (frame.Height - h) / 2;
            moved.X = Math.Clamp(frame.X + dx, -512, 512);
            moved.Y = Math.Clamp(frame.Y + dy, -512, 512);
            moved.FlippedX = Math.Clamp(frame.FlippedX + dx, -512, 512);
            moved.FlippedY = Math.Clamp(frame.FlippedY + dy, -512, 512);
        }
        if (frame.Hd is { } art)
        {
            // Automatic art is made again from the moved frame; art from an image is moved with
            // RemapHd instead.
            var automatic = frame.Pixels.Length == frame.Width * frame.Height && AutoHdArt.IsAutomatic(art.Data, AutoHdArt.ForFrame(frame, _palette.Colors).Data);
            moved.Hd = automatic ? AutoHdArt.ForFrame(moved, _palette.Colors) : RemapHd(art, frame.Width, frame.Height, w, h, t);
        }
        return (moved, pixels);
    }

    // One frame's 4x HD artwork moved with the transform; when the moved content area does not fit the new size,
    // it is written into a full canvas of the new size instead.
    internal static CustomAssetPack.HdArt? RemapHd(CustomAssetPack.HdArt hd, int w, int h, int nw, int nh, PaintTransform t)
    {
        var aw = hd.Width;
        var ah = hd.Height;
        var ax = hd.Left;
        var ay = hd.Top;
        var lw = w * 4;
        var lh = h * 4;
        var n = aw * ah;
        var (nx, ny, mw, mh) = t switch
        {
            PaintTransform.FlipHorizontal => (lw - ax - aw, ay, aw, ah),
            PaintTransform.FlipVertical => (ax, lh - ay - ah, aw, ah),
            PaintTransform.Rotate180 => (lw - ax - aw, lh - ay - ah, aw, ah),
            PaintTransform.Rotate90 => (lh - ay - ah, ax, ah, aw),
            _ => (ax, ay, aw, ah),
        };
        // Allocated as 6 bytes per pixel: 4 for the colour plane and 2 for the second plane.
        var data = new byte[n * 6];
        for (var v = 0; v < ah; v++)
            for (var u = 0; u < aw; u++)
            {
                var (x, y) = PixelPainter.Map(t, ax + u, ay + v, lw, lh, 1);
                var s = v * aw + u;
                // The destination index is relative to the moved rectangle, so the pixel that Map
                // sends to (nx, ny) lands at index 0.
                var d = (y - ny) * mw + (x - nx);
                Buffer.BlockCopy(hd.Data, s * 4, data, d * 4, 4);
                Buffer.BlockCopy(hd.Data, n * 4 + s * 2, data, n * 4 + d * 2, 2);
            }
        var moved = new CustomAssetPack.HdArt { Width = mw, Height = mh, Left = nx, Top = ny, Data = data, Length = data.Length };
        // The moved rectangle is kept when Problem finds no issue with it for the new frame size.
        if (moved.Problem(nw, nh, data.Length) is null) return moved;
        // Pixels outside the moved content area stay transparent.
        var lw2 = nw * 4;
        var lh2 = nh * 4;
        var n2 = lw2 * lh2;
        var canvas = new byte[n2 * 6];
        for (var v = 0; v < lh2; v++)
            for (var u = 0; u < lw2; u++)
            {
                // Destination pixels outside the moved rectangle stay zero. Source offsets still
                // use n, since the rectangle holds mw × mh = n pixels.
                if (u < nx || v < ny || u - nx >= mw || v - ny >= mh) continue;
                var s = (v - ny) * mw + (u - nx);
                var d = v * lw2 + u;
                Buffer.BlockCopy(data, s * 4, canvas, d * 4, 4);
                Buffer.BlockCopy(data, n * 4 + s * 2, canvas, n2 * 4 + d * 2, 2);
            }
        // Returned without Left or Top, since the canvas covers the whole new frame.
        return new CustomAssetPack.HdArt { Width = lw2, Height = lh2, Data = canvas, Length = canvas.Length };
    }

    // Copies the previous frame's pixels into this one, aligned by the anchor when size or placement differ.
    private void CopyPrevious()
    {
        var from = (_index + _frames.Count - 1) % _frames.Count;
        if (from == _index) { _info.Text += " · this pose has only one frame"; return; }
        var prev = _frames[from];
        var cur = Current;
        if (prev.Width == cur.Width && prev.Height == cur.Height && prev.X == cur.X && prev.Y == cur.Y)
        {
            Commit(_pixels[from].ToArray());
            return;
        }
        // Different size or placement: align the colours by their anchors and say what was clipped.
        var source = _pixels[from];
        var destination = new byte[cur.Width * cur.Height];
        var clipped = 0;
        for (var y = 0; y < prev.Height; y++)
            for (var x = 0; x < prev.Width; x++)
            {
                // Reads past the end of a short array count as transparent. Transparent pixels are
                // never copied and never counted as clipped.
                var value = y * prev.Width + x < source.Length ? source[y * prev.Width + x] : (byte)0;
                if (value == 0) continue;
                // Positions are moved by the anchor difference: with the previous X at 2 and the
                // current X at 0, source column 5 lands in column 7.
                var gameX = x + prev.X - cur.X;
                var gameY = y + prev.Y - cur.Y;
                if (gameX < 0 || gameY < 0 || gameX >= cur.Width || gameY >= cur.Height) { clipped++; continue; }
                destination[gameY * cur.Width + gameX] = value;
            }
        // Goes through Commit, so an identical result adds no undo step.
        Commit(destination);
        _info.Text += clipped > 0
            ? $" · the previous frame ({prev.Width} × {prev.Height}) has another size or placement, so it was copied aligned by the anchor; {clipped} pixel(s) fall outside this frame"
            : $" · the previous frame ({prev.Width} × {prev.Height}) has another size or placement, so it was copied aligned by the anchor";
    }

    // Opens the 4x HD painter for the current frame, starting from its HD artwork or an automatic one.
    internal HdPainterWindow OpenHdPainter()
    {
        var frame = Current;
        var classic = _pixels[_index];
        var basis = frame.Pixels.Length == frame.Width * frame.Height ? AssetPackStudio.Repainted(_palette, frame, classic).Hd : frame.Hd?.Copy();
        var art = basis ?? AutoHdArt.ForFrame(AssetPackStudio.WithPixels(frame, classic), _palette.Colors);
        _hdOpen = (_index, art);
        var window = new HdPainterWindow(_palette, $"Frame {_index + 1} of {_frames.Count}", HdPainterWindow.ArtKind.Frame, art.Data, art.Width, art.Height, classic, frame.Width, frame.Height, -art.Left, -art.Top)
        {
            Owner = IsVisible ? this : null,
        };
        // The live callback is wired only when the owner can build live packs.
        if (LiveFrames is not null)
        {
            // The open frame: its HD foreground streams with the team mask, so a team-colour edit repaints live.
            var at = _index;
            window.LivePackId = () => LivePackId?.Invoke();
            window.LiveArt = (data, classic) =>
            {
                var frames = CurrentFrames().ToList();
                if (at >= frames.Count) return default;
                // Uses the HD painter's Classic pixels when it gives them, else this window's
                // pixels for that frame.
                var painted = AssetPackStudio.WithPixels(frames[at], (classic ?? _pixels[at]).ToArray());
                painted.Hd = new CustomAssetPack.HdArt
                {
                    Width = art.Width,
                    Height = art.Height,
                    Left = art.Left,
                    Top = art.Top,
                    Data = data,
                    Length = data.Length,
                };
                frames[at] = painted;
                return LiveFrames(frames);
            };
        }
        return window;
    }

    // Applies the HD painter's result to the frame it was opened for, with new Classic pixels when it made them.
    internal bool ApplyHd(HdPainterWindow window)
    {
        if (window.ResultData is not { } data || _hdOpen is not (var i, var basis) || i >= _frames.Count) return false;
        var frame = _frames[i];
        var hd = Clone(frame);
        hd.Hd = new CustomAssetPack.HdArt
        {
            Width = basis.Width,
            Height = basis.Height,
            Left = basis.Left,
            Top = basis.Top,
            Data = data,
            Length = data.Length,
        };
        var pixels = (window.ResultClassic ?? _pixels[i]).ToArray();
        hd.Pixels = pixels.ToArray();
        _hdOpen = null;
        // Returns to the frame the painter was opened for before the layout change is recorded.
        _index = i;
        ChangeLayout(() =>
        {
            _frames[i] = hd;
            _pixels[i] = pixels;
        });
        _info.Text += window.ResultClassic != null
            ? " · HD artwork painted; the Classic pixels were made from it"
            : " · HD artwork painted";
        return true;
    }

    /// <summary>
    /// Stops playback first. An ArgumentException from building the painter is reported in the info
    /// line. The result is applied only when the dialog returns true and reports changes; otherwise
    /// the open record is dropped.
    /// </summary>
    private void PaintHd()
    {
        if (_painter.Busy) return;
        _play.IsChecked = false;
        HdPainterWindow window;
        try { window = OpenHdPainter(); }
        catch (ArgumentException error) { _info.Text += " · " + error.Message; return; }
        if (window.ShowDialog() == true && window.HasChanges) ApplyHd(window);
        else _hdOpen = null;
    }

    // Keeps the final pixels in Result and the final frames in ResultFrames.
    internal void BuildResult()
    {
        var pixels = _pixels.Select(p => p.ToArray()).ToList();
        Result = pixels;
        ResultFrames = _frames.Select((f, i) => f.Pixels.Length == f.Width * f.Height ? AssetPackStudio.Repainted(_palette, f, pixels[i]) : AssetPackStudio.WithPixels(f, pixels[i])).ToList();
    }

    internal IReadOnlyList<byte[]>? Result { get; private set; }
    internal IReadOnlyList<CustomAssetPack.Frame>? ResultFrames { get; private set; }
    internal Func<bool>? ConfirmDiscard { get; set; }

    // True when any frame's pixels or layout changed.
    internal bool HasChanges => _frames.Count != _originals.Length
                                || _frames.Where((f, i) => !ReferenceEquals(f, _originals[i])).Any()
                                || _pixels.Where((p, i) => !p.AsSpan().SequenceEqual(_frames[i].Pixels)).Any();

    // Edit history is bounded by number of steps and bytes so long sessions cannot grow without limit.
    internal sealed class BoundedHistory
    {
        public const int MaximumSteps = 200;
        public const long MaximumBytes = 64L * 1024 * 1024;
        private readonly LinkedList<Step> _items = new();
        private long _bytes;

        public int Count => _items.Count;
        public long Bytes => _bytes;
        public void Push((int Frame, byte[] Pixels)[] step) => PushStep(new(step, null));
        internal void PushStep(Step step)
        {
            _items.AddLast(step);
            _bytes += step.Bytes;
            // For example, pushing step 201 removes the first step, keeping the count at 200.
            while (_items.Count > 1 && (_items.Count > MaximumSteps || _bytes > MaximumBytes))
            {
                _bytes -= _items.First!.Value.Bytes;
                _items.RemoveFirst();
            }
        }

        /// <summary>
        /// Gives an empty array for a layout step, which has no pixel batch.
        /// </summary>
        public (int Frame, byte[] Pixels)[] Pop() => PopStep().Pixels ?? [];
        internal Step PopStep()
        {
            // Callers check Count first; popping an empty history would fail here.
            var step = _items.Last!.Value;
            _items.RemoveLast();
            _bytes -= step.Bytes;
            return step;
        }

        public void Clear()
        {
            _items.Clear();
            _bytes = 0;
        }

        /// <summary>
        /// Each step built in this window sets exactly one of the two: a pixel batch or a whole
        /// Layout.
        /// </summary>
        internal sealed record Step((int Frame, byte[] Pixels)[]? Pixels, Layout? Layout)
        {
            /// <summary>
            /// A pixel step counts the saved arrays; a layout step uses the Layout's own total.
            /// </summary>
            internal long Bytes => Layout?.Bytes ?? Pixels!.Sum(s => (long)s.Pixels.Length);
        }
    }

    internal sealed record Layout(CustomAssetPack.Frame[] Frames, byte[][] Pixels, int Index)
    {
        /// <summary>
        /// Counts the edited arrays plus each frame's stored pixels and HD data, even when arrays
        /// are shared with other steps.
        /// </summary>
        internal long Bytes => Pixels.Sum(p => (long)p.Length) + Frames.Sum(f => (long)f.Pixels.Length + (f.Hd?.Data.Length ?? 0));
    }
}
