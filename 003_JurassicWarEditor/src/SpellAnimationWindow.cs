/*
 * Edits one spell's animation as a list of up to 32 palette-indexed frames. It previews the
 * animation on a timer, imports art from images or sprite sheets on a background task, and saves
 * the result into an asset pack, either as a standalone file or through a world callback. The
 * frames live in _data, and Refresh and Bind copy them into the list box, the text fields and the
 * preview. StoreFields writes text-field edits back to a frame, and it must run before any step
 * that reorders, copies, exports or saves frames. Dirty tracking compares a ContentState
 * fingerprint with the one taken after the last load or save, and ConfirmUnsaved uses it before
 * closing, loading or replacing frames.
 */
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using CustomAssets = JurassicWar.Core.Maps.CustomAssetPack;
using GameAbilities = JurassicWar.Core.Maps.GameAbilities;

namespace JurassicWar.Editor;

internal sealed class SpellAnimationWindow : Window
{
    /// <summary>
    /// When set, this replaces the Yes/No/Cancel message box in ConfirmUnsaved, and its result is
    /// handled the same way.
    /// </summary>
    internal Func<MessageBoxResult>? UnsavedDecision { get; set; }
    /// <summary>
    /// When set, Save calls this instead of showing a file dialog. A null return cancels the save.
    /// </summary>
    internal Func<string>? SaveDestination { get; set; }
    /// <summary>
    /// Called with the chosen path before the pack's own destination check. A throw aborts the save
    /// before anything is written.
    /// </summary>
    internal Action<string>? ValidateSaveDestination { get; set; }

    /// <summary>
    /// Setting this refreshes the Save &amp; use button. When set, Save(true) hands it the path,
    /// the merged pack and the template id, and does not write the file itself.
    /// </summary>
    internal Action<string, CustomAssets, int>? SaveAndAttach
    {
        get => _saveAndAttach;
        set
        {
            _saveAndAttach = value;
            UpdateSaveAndUseAction();
        }
    }
    // ─── action helper ────────────────────────────────────────────
    private void UpdateSaveAndUseAction()
    {
        // The button is created in the constructor, so calls made before that point do nothing.
        if (_saveAndUseButton is null) return;

        // Enabled when a world callback is available.
        _saveAndUseButton.IsEnabled = _attach is not null || _saveAndAttach is not null;
        _saveAndUseButton.ToolTip =
            _saveAndUseButton.IsEnabled
            ? "Save this animation pack and attach it to the current world."
            : "Open this workshop from a world to save and attach an animation. Save pack keeps a reusable file.";
    }
    /// <summary>
    /// True whenever the current fingerprint differs from _savedState. OpenRecoveryPath clears
    /// _savedState, so a recovered pack always counts as changed.
    /// </summary>
    internal bool HasChanges => _savedState != ContentState();

    /// <summary>
    /// Builds a JSON fingerprint of the name and every frame. Pixel and HD buffers are reduced to
    /// SHA-256 hex, so the string stays short but any byte change alters it. The draft part holds
    /// ticks/X/Y text that has not yet been stored into the selected frame. Typing in those fields
    /// therefore marks the window dirty, while simply selecting a frame does not, because draft is
    /// null when the fields match.
    /// </summary>
    private string ContentState()
    {
        var current = Selected;
        object? draft = current is not null
            && (_ticks.Text != current.Ticks.ToString()
                || _x.Text != current.X.ToString()
                || _y.Text != current.Y.ToString())
            ? new
            {
                ticks = _ticks.Text,
                x = _x.Text,
                y = _y.Text
            }
            : null;
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            name = _name.Text,
            frames = _data.Select(frame => new
            {
                frame.Ticks,
                frame.Width,
                frame.Height,
                frame.X,
                frame.Y,
                frame.FlippedX,
                frame.FlippedY,
                pixels = Convert.ToHexString(SHA256.HashData(frame.Pixels)),
                hd = frame.Hd is null ? null : Convert.ToHexString(SHA256.HashData(frame.Hd.Data))
            }),
            draft
        });
    }
    /// <summary>
    /// Returns true when the caller may go on: there are no changes, the answer is No, or
    /// Save(false) succeeds. Cancel, a closed dialog, a cancelled file dialog or a failed save
    /// return false.
    /// </summary>
    private bool ConfirmUnsaved()
    {
        if (!HasChanges) return true;
        var decision = UnsavedDecision?.Invoke() ?? MessageBox.Show(
            this,
            "Save this spell animation before continuing?",
            "Unsaved spell animation",
            MessageBoxButton.YesNoCancel);
        if (decision == MessageBoxResult.No) return true;
        if (decision != MessageBoxResult.Yes) return false;
        // Save errors are shown in the status line instead of propagating, so the Closing handler
        // can simply cancel the close.
        try { return Save(false); }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            _status.Text = exception.Message;
            return false;
        }
    }
    /// <summary>
    /// Ability bit, used to look up the catalog template id and the original retail sprites.
    /// </summary>
    private readonly int _bit;
    private readonly string _spell;
    private readonly JurassicWar.Core.Graphics.PwarPalette _palette;
    private readonly Action<string>? _attach;
    /// <summary>
    /// The frames being edited, in playback order. Each entry gets one list box line. Blank,
    /// Duplicate and the savers enforce the limit of 32.
    /// </summary>
    private readonly List<CustomAssets.Frame> _data = [];
    private readonly ListBox _frames = new();
    private readonly Image _preview = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBox _name = new();
    private readonly TextBox _ticks = new() { Text = "3", Width = 70 };
    private readonly TextBox _x = new() { Text = "-32", Width = 70 };
    private readonly TextBox _y = new() { Text = "-32", Width = 70 };
    private readonly TextBox _cellWidth = new() { Text = "64", Width = 70 };
    private readonly TextBox _cellHeight = new() { Text = "64", Width = 70 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _play = new() { Content = "Play", IsChecked = true };
    private readonly CheckBox _hdView = new()
    {
        Content = "HD view",
        Margin = new Thickness(0, 4, 0, 0),
        ToolTip = "Shows each frame's HD artwork (4x) where it has some; frames without HD artwork show their Classic pixels."
    };
    /// <summary>
    /// One timer tick equals one game tick. Each Tick advances _tick by one while Play is checked.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(JurassicWar.Core.Maps.Fix166Events.TickMilliseconds) };
    /// <summary>
    /// Playback position in game ticks. Refresh and a selection change reset it to 0.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Set while Refresh changes the list selection, so the SelectionChanged handler neither stores
    /// fields nor stops playback.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// The frame whose values are in the text fields. On a selection change those values are stored
    /// into this frame, not into the newly selected one.
    /// </summary>
    private CustomAssets.Frame? _editingFrame;

    /// <summary>
    /// Fingerprint taken at construction and after each load or save. HasChanges compares against
    /// it.
    /// </summary>
    private string _savedState = string.Empty;

    /// <summary>
    /// The pack last loaded or saved. It is the merge base when the save destination has no file.
    /// </summary>
    private CustomAssets? _openedPack;
    /// <summary>
    /// Full path of that pack, compared case-insensitively with the save path.
    /// </summary>
    private string? _openedPath;
    /// <summary>
    /// File bytes as read or written. Before overwriting the same path, they are compared with the
    /// disk to detect outside edits.
    /// </summary>
    private byte[]? _openedFileBytes;

    private Button? _saveAndUseButton;
    private Action<string, CustomAssets, int>? _saveAndAttach;

    /// <summary>
    /// Set by the first EmergencyRecoverySave and reused by later ones. It is deleted when the
    /// window closes.
    /// </summary>
    private string? _recoveryPath;

    private readonly CheckBox _exportHd082 = new()
    {
        Content = "HD export (4x)",
        Margin = new Thickness(0, 8, 0, 0),
        ToolTip = "Exports each frame's HD artwork (4x); frames without HD artwork use automatic HD made from their pixels."
    };
    /// <summary>
    /// Non-null only while an image import runs, so it also acts as the busy flag that blocks a
    /// second import.
    /// </summary>
    private CancellationTokenSource? _imageCancellation;
    /// <summary>
    /// Set when the window closes. An import that finishes later then leaves the frames and
    /// controls alone.
    /// </summary>
    private bool _imageClosed;
    private readonly Button _cancelImageImport = new() { Content = "Cancel image import", Visibility = Visibility.Collapsed };

    /// <summary>
    /// The starting frames come from the first clip of current, else its frame list, else the
    /// retail sprites listed for this ability. Each one is cloned, so edits never change the
    /// passed-in definition.
    /// </summary>
    internal SpellAnimationWindow(int bit, string spell, JurassicWar.Core.Graphics.PwarPalette palette,
        JurassicWar.Core.Formats.TrsSheet retail, CustomAssets.Definition? current, Action<string>? attach)
    {
        _bit = bit; _spell = spell; _palette = palette; _attach = attach;
        // The title uses the catalog name for this bit, or the spell id when that name is null.
        Title = (GameAbilities.All.FirstOrDefault(e => e.Bit == bit)!.Name ?? spell) + " · animation workshop";
        Width = 1050; Height = 760; MinWidth = 820; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("StudioSurface");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");
        _name.Text = current?.Name ?? spell + " animation";
        var original = JurassicWar.Core.Maps.SpellAnimationCatalog.OriginalSprites(bit);
        var existing = current?.Clips.FirstOrDefault()?.Frames ?? current?.Frames
            ?? original.Select(i => RetailFrame(retail, i)).ToList();
        foreach (var f in existing) _data.Add(Clone(f));
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Create a spell animation", FontSize = 24 });
        header.Children.Add(_name);
        header.Children.Add(new TextBlock
        {
            Text = "Import images, an animated GIF/WebP or a sprite sheet, or draw on a blank frame. Transparent pixels use palette index 0. Custom art follows the spell's original target and lifetime.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12)
        });
        var actions = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var primaryActions = new WrapPanel();
        DockPanel.SetDock(primaryActions, Dock.Right);
        actions.Children.Add(primaryActions);
        Button(primaryActions, "Open animation…", Load);
        Button(primaryActions, "Save pack…", () => Save(false));
        // The button reference is kept so UpdateSaveAndUseAction can enable it once a callback
        // exists.
        _saveAndUseButton = Button(primaryActions, "Save & use in world", () => Save(true));
        UpdateSaveAndUseAction();
        actions.Children.Add(_status);
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200, GridUnitType.Pixel) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240, GridUnitType.Pixel) });
        root.Children.Add(grid);

        // Left panel with reorder buttons + frame list
        var listColumn = new DockPanel();
        var reorderButtons = new WrapPanel();
        DockPanel.SetDock(reorderButtons, Dock.Bottom);
        listColumn.Children.Add(reorderButtons);
        Button(reorderButtons, "Blank", () =>
        {
            // The exception is turned into status text by the Button wrapper.
            if (_data.Count >= 32) throw new InvalidDataException("Use at most 32 frames.");
            // Pending field edits are stored first, because Refresh rebinds the fields to the new
            // frame.
            var current = Selected; if (current is not null) StoreFields(current);
            // A 64×64 frame with every pixel at index 0 is fully transparent. Offsets of -32 place
            // the target at its centre, both unflipped and flipped.
            _data.Add(new CustomAssets.Frame { Width = 64, Height = 64, X = -32, Y = -32, FlippedX = -32, FlippedY = -32, Pixels = new byte[64 * 64] });
            Refresh(_data.Count - 1);
        });
        Button(reorderButtons, "Duplicate", () =>
        {
            var current = Selected;
            // Inserts the copy right after the selection and selects it. Nothing happens once 32
            // frames exist.
            if (current is not null && _data.Count < 32) { StoreFields(current); _data.Insert(_frames.SelectedIndex + 1, Clone(current)); Refresh(_frames.SelectedIndex + 1); }
        });
        // Selects the frame now at the same index, or the last one. For example, removing index 4
        // of 5 selects index 3. When the list becomes empty, Refresh clears the selection.
        Button(reorderButtons, "Remove", () => { if (_frames.SelectedIndex >= 0) { int i = _frames.SelectedIndex; _data.RemoveAt(i); Refresh(Math.Min(i, _data.Count - 1)); } });
        Button(reorderButtons, "↑", () => Move(-1));
        Button(reorderButtons, "↓", () => Move(1));
        listColumn.Children.Add(_frames);
        grid.Children.Add(listColumn);

        var previewHost2 = new Border
        {
            Child = _preview,
            Margin = new Thickness(12, 0, 12, 0),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 20, 15)),
            BorderBrush = System.Windows.Media.Brushes.DarkOliveGreen,
            BorderThickness = new Thickness(1)
        };
        System.Windows.Controls.Grid.SetColumn(previewHost2, 1);
        grid.Children.Add(previewHost2);

        // Right panel with editor fields + all tools in one scrollable area
        var editorColumn = new StackPanel { Margin = new Thickness(2, 0, 2, 0) };
        var editorScroll = new ScrollViewer { Content = editorColumn, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        System.Windows.Controls.Grid.SetColumn(editorScroll, 2);
        grid.Children.Add(editorScroll);

        // Editor fields
        editorColumn.Children.Add(_play);
        editorColumn.Children.Add(_hdView);
        // Toggling HD view redraws the selected frame straight away.
        RoutedEventHandler showView = (_, _) => { if (Selected is { } f) _preview.Source = Shown(f); };
        _hdView.Checked += showView;
        _hdView.Unchecked += showView;
        Field(editorColumn, "Frame duration · 55 ms ticks", _ticks);
        Field(editorColumn, "Left offset from target", _x);
        Field(editorColumn, "Top offset from target", _y);
        Button(editorColumn, "Apply timing & alignment", ApplyFields);
        editorColumn.Children.Add(_cancelImageImport);
        // This only signals the token. The running conversion stops at its next cancellation
        // check.
        _cancelImageImport.Click += (_, _) => _imageCancellation?.Cancel();
        Closed += (_, _) => { _imageClosed = true; _imageCancellation?.Cancel(); };
        // A selection change cancels an import, since the import would reject a changed selection
        // anyway.
        _frames.SelectionChanged += (_, _) => _imageCancellation?.Cancel();

        // Tools in the same panel (scrollable together)
        Button(editorColumn, "Import artwork…", ImportArtwork);
        Button(editorColumn, "Paint frames…", PaintFrames);
        var importOptions = new StackPanel();
        editorColumn.Children.Add(new System.Windows.Controls.Expander { Header = "Detailed import options", Content = importOptions });
        Button(importOptions, "Import images / animation…", ImportFrames);
        Field(importOptions, "Sheet cell width", _cellWidth);
        Field(importOptions, "Sheet cell height", _cellHeight);
        Button(importOptions, "Import sprite sheet…", ImportSheet);
        Button(editorColumn, "Export current PNG…", ExportFrame);
        Button(editorColumn, "Export HD PNG…", () => ExportFrameHd());
        BuildExport082(editorColumn);
        editorColumn.Children.Add(new TextBlock { Text = "The preview shows the animation. Use Paint frames… to paint the frames. Select a frame to edit its timing and alignment; arrows change playback order.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        // Stores the fields into the frame that was being edited, if it is still in the list, then
        // stops playback and binds the new selection. If the stored values are invalid, the
        // selection returns to the edited frame under _binding so this handler does not run again,
        // and the error is shown.
        _frames.SelectionChanged += (_, _) => { if (!_binding) { try { if (_editingFrame is not null && _data.Contains(_editingFrame)) StoreFields(_editingFrame); _play.IsChecked = false; _tick = 0; Bind(); } catch (InvalidDataException exception) { _status.Text = exception.Message; _binding = true; _frames.SelectedIndex = _data.IndexOf(_editingFrame!); _binding = false; } } };
        // The frame-count check keeps DrawPlaying from running over an empty list.
        _timer.Tick += (_, _) => { if (_play.IsChecked == true && _data.Count > 0) { _tick++; DrawPlaying(); } };
        Closed += (_, _) => _timer.Stop();
        _timer.Start();
        // A cancelled or failed save keeps the window open. The question runs inside a
        // CloseQuestion scope that is disposed when the handler ends.
        Closing += (_, e) =>
        {
            using var active = CloseQuestion.Begin(this);
            if (!ConfirmUnsaved()) e.Cancel = true;
        };
        // The recovery copy is removed only after the window has actually closed.
        Closed += (_, _) => DeleteRecoveryCopy();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_preview, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        // Refresh selects the first frame. Play is then checked again, and the fingerprint is
        // taken last, so the window opens with no changes.
        Refresh(0);
        _play.IsChecked = true;
        _savedState = ContentState();
    }

    /// <summary>
    /// Null when nothing is selected, or when the index is past the end of _data.
    /// </summary>
    private CustomAssets.Frame? Selected => _frames.SelectedIndex >= 0 && _frames.SelectedIndex < _data.Count ? _data[_frames.SelectedIndex] : null;
    /// <summary>
    /// Deep-copies the pixel array and the HD art, keeps the mirror-link flags, and resets Slot to
    /// 0.
    /// </summary>
    private static CustomAssets.Frame Clone(CustomAssets.Frame f) => new() { Slot = 0, Ticks = f.Ticks, Width = f.Width, Height = f.Height, X = f.X, Y = f.Y, FlippedX = f.FlippedX, FlippedY = f.FlippedY, LinkMirrorX = f.LinkMirrorX, LinkMirrorY = f.LinkMirrorY, Pixels = f.Pixels.ToArray(), Hd = f.Hd?.Copy() };
    /// <summary>
    /// Sheet sprite indexes are the native index plus one. Offsets and flipped offsets come from
    /// the sprite, with a default of 3 ticks.
    /// </summary>
    internal static CustomAssets.Frame RetailFrame(JurassicWar.Core.Formats.TrsSheet sheet, int nativeIndex)
    {
        var i = nativeIndex + 1; var s = sheet.Sprites[i];
        return new CustomAssets.Frame { Ticks = 3, Width = s.Width, Height = s.Height, X = s.Ox, Y = s.Oy, FlippedX = s.Oxf, FlippedY = s.Oyf, Pixels = sheet.GetIndexedPixels(i) };
    }
    /// <summary>
    /// Converts palette indexes to BGRA. Index 0 is fully transparent, index 1 is black at alpha
    /// 96, and every other index is its opaque palette colour. The buffer is sized from
    /// Width×Height, while the loop follows the length of Pixels.
    /// </summary>
    internal static BitmapSource FrameImage(JurassicWar.Core.Graphics.PwarPalette palette, CustomAssets.Frame f)
    {
        var data = new byte[f.Width * f.Height * 4];
        for (var p = 0; p < f.Pixels.Length; p++) { var v = f.Pixels[p]; var c = palette.Colors[v]; data[p * 4] = v <= 1 ? (byte)0 : c.B; data[p * 4 + 1] = v <= 1 ? (byte)0 : c.G; data[p * 4 + 2] = v <= 1 ? (byte)0 : c.R; data[p * 4 + 3] = v == 1 ? (byte)96 : v == 0 ? (byte)0 : (byte)255; }
        var bitmap = BitmapSource.Create(f.Width, f.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, data, f.Width * 4); bitmap.Freeze(); return bitmap;
    }
    /// <summary>
    /// Draws the frame on a canvas that always contains the target point, with 12 px around the
    /// frame, at least -24..24 horizontally and -32..24 vertically, plus a gold cross at the
    /// target. Example: a 64×64 frame at X=-32, Y=-32 gives left=top=-44 and right=bottom=44, so an
    /// 88×88 bitmap with the frame at (12,12) and the cross at (44,44).
    /// </summary>
    internal static ImageSource AnchoredImage(JurassicWar.Core.Graphics.PwarPalette palette, CustomAssets.Frame f)
    {
        var left = Math.Min(-24, f.X - 12);
        var top = Math.Min(-32, f.Y - 12);
        var right = Math.Max(24, f.X + f.Width + 12);
        var bottom = Math.Max(24, f.Y + f.Height + 12);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(FrameImage(palette, f), new Rect(f.X - left, f.Y - top, f.Width, f.Height));
            var pen = new Pen(System.Windows.Media.Brushes.DarkGoldenrod, 1d);
            context.DrawLine(pen, new Point(-left - 4, -top), new Point(-left + 4, -top));
            context.DrawLine(pen, new Point(-left, -top - 4), new Point(-left, -top + 4));
        }
        var result = new RenderTargetBitmap(right - left, bottom - top, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        result.Render(visual);
        result.Freeze();
        return result;
    }
    /// <summary>
    /// Adds a label above the control.
    /// </summary>
    private static void Field(System.Windows.Controls.Panel p, string label, UIElement control) { p.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 4) }); p.Children.Add(control); }
    /// <summary>
    /// The listed exception types become status text. Any other exception still propagates out of
    /// the click handler.
    /// </summary>
    private Button Button(System.Windows.Controls.Panel p, string label, Action action) { var b = new Button { Content = label, Margin = new Thickness(0, 4, 5, 4), Padding = new Thickness(8, 5, 8, 5) }; b.Click += (_, _) => { try { action(); } catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { _status.Text = e.Message; } }; p.Children.Add(b); return b; }
    /// <summary>
    /// Rebuilds the list labels, selects the clamped index under _binding, resets playback, rebinds
    /// and shows the frame count. Duration is ticks×55 ms, so frame 3 with 4 ticks reads "03 ·
    /// 64×64 · 220 ms".
    /// </summary>
    private void Refresh(int i)
    {
        _binding = true;
        _frames.ItemsSource = _data.Select((f, n) => $"{n + 1:00} · {f.Width}×{f.Height} · {f.Ticks * 55} ms").ToArray();
        _frames.SelectedIndex = _data.Count == 0 ? -1 : Math.Clamp(i, 0, _data.Count - 1);
        _binding = false;
        _tick = 0;
        Bind();
        _status.Text = $"{_data.Count}/32 frames";
    }
    /// <summary>
    /// With no selection, the preview is cleared and the fields keep their old text.
    /// </summary>
    private void Bind()
    {
        _editingFrame = Selected;
        var f = Selected;
        if (f is null) { _preview.Source = null; return; }
        _ticks.Text = f.Ticks.ToString(); _x.Text = f.X.ToString(); _y.Text = f.Y.ToString(); _preview.Source = Shown(f);
    }
    private BitmapSource Shown(CustomAssets.Frame f)
    {
        // Show a frame's HD artwork where it has some (with the HD view switch on);
        // frames without HD artwork are always shown as their Classic pixels.
        var hd = _hdView.IsChecked == true ? f.Hd : null;
        // HD art is used only when its data holds at least Width×Height×4 bytes; otherwise the
        // Classic pixels are shown. HD art is scaled smoothly, and Classic pixel art keeps
        // nearest-neighbour scaling.
        var hdBitmap = hd is not null && hd.Data.Length >= hd.Width * hd.Height * 4;
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_preview,
            hdBitmap ? System.Windows.Media.BitmapScalingMode.HighQuality : System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        if (!hdBitmap) return FrameImage(_palette, f);
        var art = hd!;
        var bgra = new byte[art.Width * art.Height * 4];
        // Swaps bytes 0 and 2 of each pixel, turning the stored RGBA order into the BGRA that WPF
        // expects.
        for (var p = 0; p < art.Width * art.Height; p++)
        {
            bgra[p * 4] = art.Data[p * 4 + 2];
            bgra[p * 4 + 1] = art.Data[p * 4 + 1];
            bgra[p * 4 + 2] = art.Data[p * 4];
            bgra[p * 4 + 3] = art.Data[p * 4 + 3];
        }
        var bitmap = BitmapSource.Create(art.Width, art.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bgra, art.Width * 4);
        bitmap.Freeze(); return bitmap;
    }
    /// <summary>
    /// Swaps the selected frame with its neighbour and keeps it selected. Pending fields are stored
    /// into the moving frame first. Nothing happens at either end of the list.
    /// </summary>
    private void Move(int delta) { var i = _frames.SelectedIndex; var j = i + delta; if (i < 0 || j < 0 || j >= _data.Count) return; StoreFields(_data[i]); (_data[i], _data[j]) = (_data[j], _data[i]); Refresh(j); }
    /// <summary>
    /// Throws a user-facing InvalidDataException for non-numeric or out-of-range text.
    /// </summary>
    private static int Number(TextBox b, int min, int max) { if (!int.TryParse(b.Text, out var n) || n < min || n > max) throw new InvalidDataException($"Enter a whole number from {min} to {max}."); return n; }
    /// <summary>
    /// All three values are validated before anything changes, so a bad entry leaves the frame
    /// untouched. On first use, the flipped offsets become linked when they equal the normal ones,
    /// and linked offsets then follow edits. Example: X=-32 and FlippedX=-32 link, so setting X to
    /// -40 also sets FlippedX to -40. With FlippedX=-20 it stays at -20.
    /// </summary>
    private void StoreFields(CustomAssets.Frame f)
    {
        var ticks = Number(_ticks, 1, 120);
        var x = Number(_x, -512, 512);
        var y = Number(_y, -512, 512);
        f.LinkMirrorX ??= f.FlippedX == f.X;
        f.LinkMirrorY ??= f.FlippedY == f.Y;
        f.Ticks = ticks;
        if (f.LinkMirrorX == true) f.FlippedX = x;
        if (f.LinkMirrorY == true) f.FlippedY = y;
        f.X = x; f.Y = y;
    }
    /// <summary>
    /// Stores the fields, then refreshes so the list label shows the new duration.
    /// </summary>
    private void ApplyFields() { var f = Selected; if (f is null) return; StoreFields(f); Refresh(_frames.SelectedIndex); }
    /// <summary>
    /// Wraps _tick into the loop length, then walks the frames subtracting durations. Example: with
    /// ticks 3, 2, 4 (total 9) and _tick=13, the remainder is 4; 4≥3 leaves 1 at the second frame,
    /// and 1&lt;2 selects that second frame.
    /// </summary>
    private void DrawPlaying()
    {
        var frame = _tick % _data.Sum(f => f.Ticks);
        var selected = 0; while (frame >= _data[selected].Ticks) frame -= _data[selected++].Ticks;
        _preview.Source = Shown(_data[selected]);
    }
    /// <summary>
    /// Pending fields are stored before the painter copies the frames. Only a confirmed dialog that
    /// reports changes replaces the frames.
    /// </summary>
    private void PaintFrames()
    {
        if (_data.Count == 0) return;
        var current = Selected;
        if (current is not null) StoreFields(current);
        var paintWindow = new FramePainterWindow(_palette, _data, Math.Max(0, _frames.SelectedIndex), _spell.ToString(), 1, 32) { Owner = this };
        if (paintWindow.ShowDialog() != true || paintWindow.ResultFrames is null || !paintWindow.HasChanges) return;
        StorePaintedFrames(paintWindow.ResultFrames);
        Refresh(Math.Min(paintWindow.FrameIndex, _data.Count - 1));
        _status.Text = "Painted frames stored.";
    }
    /// <summary>
    /// Rebuilds _data from the painter's output. A painted frame identical to an original not yet
    /// reused keeps that original object, so its mirror-link flags, which are not compared,
    /// survive. Any other painted frame is taken as-is. The Contains check stops two identical
    /// painted frames from mapping to the same original.
    /// </summary>
    internal void StorePaintedFrames(IReadOnlyList<CustomAssets.Frame> painted)
    {
        var originals = _data.ToList();
        _data.Clear();
        for (var i = 0; i < painted.Count; i++)
        {
            var candidate = painted[i];
            var source = originals.FirstOrDefault(o =>
                o.Width == candidate.Width && o.Height == candidate.Height
                && o.Ticks == candidate.Ticks && o.X == candidate.X && o.Y == candidate.Y
                && o.FlippedX == candidate.FlippedX && o.FlippedY == candidate.FlippedY
                && o.Pixels.AsSpan().SequenceEqual(candidate.Pixels)
                && (o.Hd is null) == (candidate.Hd is null)
                && (o.Hd is null || o.Hd.Data.AsSpan().SequenceEqual(candidate.Hd!.Data))
                && !_data.Contains(o));
            _data.Add(source ?? candidate);
        }
    }
    /// <summary>
    /// File order comes from FileOrder, and still images get 3 ticks each.
    /// </summary>
    private async void ImportFrames()
    {
        var d = new OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp", Multiselect = true };
        if (d.ShowDialog(this) != true) return;
        await ImportImageFilesAsync(d.FileNames);
    }

    /// <summary>
    /// Does nothing while an import is running. Cell sizes of 128 and 3 ticks are used when the
    /// fields do not hold positive numbers.
    /// </summary>
    private async void ImportArtwork()
    {
        try
        {
            if (_imageCancellation is not null) return;
            var d = new OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp", Multiselect = true };
            if (d.ShowDialog(this) != true) return;
            // Fingerprint taken before the wizard, so any edit made while it is open stops the
            // import.
            var already = ContentState();
            _ = int.TryParse(_cellWidth.Text, out var width);
            _ = int.TryParse(_cellHeight.Text, out var height);
            _ = int.TryParse(_ticks.Text, out var ticks);
            var wizard = new ArtworkImportWorkflow(d.FileNames, [], true,
                width is > 0 ? width : 128, height is > 0 ? height : 128,
                ticks is > 0 ? ticks : 3) { Owner = this };
            if (wizard.ShowDialog() != true || wizard.Plan is not { } plan) return;
            if (_imageClosed || already != ContentState())
            {
                _status.Text = "The spell animation changed while previewing. Import again; no frames were replaced.";
                return;
            }
            // A sheet plan uses only its first file.
            if (plan.Kind == ArtworkImportKind.Sheet)
                await ImportSheetFileArtAsync(plan.Files[0], plan.CellWidth, plan.CellHeight, plan.Hd);
            else
                await ImportOrderedImageFilesArtAsync(plan.Files, plan.Ticks, plan.Hd);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException
            or UnauthorizedAccessException or OverflowException)
        {
            _status.Text = exception.Message;
        }
    }
    private async void ImportSheet()
    {
        // Cell sizes are checked before the file dialog opens.
        if (!int.TryParse(_cellWidth.Text, out var width) || !int.TryParse(_cellHeight.Text, out var height)
            || width is < 1 or > 8192 || height is < 1 or > 8192)
        { _status.Text = "Source sheet cells must be 1–8192 pixels."; return; }
        var d = new OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
        if (d.ShowDialog(this) != true) return;
        await ImportSheetFileAsync(d.FileName, width, height);
    }
    /// <summary>
    /// Writes the selected frame's Classic pixels as a PNG, with index 0 transparent.
    /// </summary>
    private void ExportFrame()
    {
        var f = Selected; if (f is null) return;
        var d = new SaveFileDialog { Filter = "PNG image|*.png", FileName = _spell + " frame.png" };
        if (d.ShowDialog(this) != true) return;
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(FrameImage(_palette, f)));
        using var output = File.Create(d.FileName); encoder.Save(output);
    }
    /// <summary>
    /// Returns null when there is no usable frame, meaning no selection, an empty size, or a pixel
    /// count that does not match the size. Without HD art, AutoHdArt builds it from the pixels. A
    /// given path skips the dialog. Only the first Width×Height×4 bytes are written.
    /// </summary>
    internal string? ExportFrameHd(string? chosen = null)
    {
        var f = Selected;
        if (f is null || f.Width <= 0 || f.Height <= 0 || f.Pixels.Length != f.Width * f.Height) return null;
        var art = f.Hd ?? JurassicWar.Core.Maps.AutoHdArt.ForFrame(f, _palette.Colors);
        var source = f.Hd is null ? "automatic HD made from the pixels" : "its HD artwork";
        string? path = chosen;
        if (path is null)
        {
            var d = new SaveFileDialog { Filter = "PNG image|*.png", FileName = _spell + " frame-hd.png" };
            if (d.ShowDialog(this) != true) return null;
            path = d.FileName;
        }
        AssetPackStudio.SaveRgbaPng(path, art.Data.AsSpan(0, art.Width * art.Height * 4).ToArray(), art.Width, art.Height);
        _status.Text = $"HD frame exported as PNG ({art.Width} × {art.Height}, {source}).";
        return path;
    }
    // Emergency state recovery
    internal bool EmergencyRecoveryIncomplete { get; private set; }

    /// <summary>Writes the unsaved animation as a pack in the recovery folder, with no dialog and no
    /// destination checks; returns its path, or null when there are no frames to keep.</summary>
    internal string? EmergencyRecoverySave(string folder)
    {
        EmergencyRecoveryIncomplete = false;
        // A field that fails to apply is left out; the frames already made are still kept.
        try { ApplyFields(); } catch (InvalidDataException) { EmergencyRecoveryIncomplete = true; }
        // No file is written with 0 or more than 32 frames.
        if (_data.Count is < 1 or > 32) return null;
        string name = _name.Text.Trim();
        var asset = new CustomAssets.Definition
        {
            Template = JurassicWar.Core.Maps.SpellAnimationCatalog.Template(_bit),
            Name = name.Length is >= 1 and <= 80 ? name : _spell
        };
        // One frame goes into Frames; several go into a single clip in slot 0. This matches how
        // the constructor and LoadPack read a clip first and then frames.
        if (_data.Count == 1) asset.Frames.Add(Clone(_data[0]));
        else asset.Clips.Add(new CustomAssets.Clip { Slot = 0, Frames = _data.Select(Clone).ToList() });
        // HD artwork needs version 8, as the save checks.
        var pack = new CustomAssets { Version = asset.DataImages.Any(f => f.Hd is not null) ? 8 : 5, Name = asset.Name };
        pack.Assets.Add(asset);
        Directory.CreateDirectory(folder);
        // One recovery file per window; closing the window deletes it.
        _recoveryPath ??= Path.Combine(folder, string.Concat(_spell.Where(c => !Path.GetInvalidFileNameChars().Contains(c)))
            + $" recovery {DateTime.Now:yyyyMMdd-HHmmss}.jwassets");
        pack.Save(_recoveryPath);
        return _recoveryPath;
    }

    private void DeleteRecoveryCopy()
    {
        if (_recoveryPath is null) return;
        // A ".bak" file beside the recovery file is removed as well. Failures are ignored, so
        // closing never fails here.
        string[] candidates = [_recoveryPath, _recoveryPath + ".bak"];
        foreach (var candidate in candidates)
        {
            try { if (File.Exists(candidate)) File.Delete(candidate); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
    private void Load()
    {
        var d = new OpenFileDialog { Filter = "Spell animation pack|*.jwassets;*.jwasset" };
        if (d.ShowDialog(this) != true) return;
        LoadPack(d.FileName);
    }

    /// <summary>
    /// Exceptions from LoadPack reach the caller.
    /// </summary>
    internal void OpenDocumentPath(string path) => LoadPack(path);
    /// <summary>
    /// Clearing _savedState makes the recovered content count as unsaved, so closing will prompt.
    /// </summary>
    internal bool OpenRecoveryPath(string path)
    {
        if (!LoadPack(path)) return false;
        _savedState = string.Empty;
        _status.Text = "Recovered as an unsaved copy. Save pack keeps a permanent copy; the original recovery file is retained.";
        return true;
    }

    /// <summary>
    /// Reads the whole file while allowing other readers. Files under 64 bytes or over 1 GiB are
    /// rejected, and the length cast is checked.
    /// </summary>
    private static byte[] ReadPackSnapshot(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length is < 64 or > 1024L * 1024L * 1024L) throw new InvalidDataException("Asset pack is empty or exceeds 1 GiB.");
        var result = new byte[checked((int)input.Length)];
        input.ReadExactly(result);
        return result;
    }

    /// <summary>
    /// The pack is decoded and the ability's asset found before the unsaved question, so a wrong
    /// pack never prompts. SingleOrDefault throws if two assets share the template. Because the
    /// prompt may save or wait, the file is compared again afterwards and reread if it changed, so
    /// the frames and the snapshot bytes match the disk.
    /// </summary>
    private bool LoadPack(string path)
    {
        var fileBytes = ReadPackSnapshot(path);
        var pack = CustomAssets.Decode(fileBytes);
        var id = JurassicWar.Core.Maps.SpellAnimationCatalog.Template(_bit);
        var d = pack.Assets.SingleOrDefault(a => a.Template == id)
            ?? throw new InvalidDataException("This pack contains no animation for " + _spell + ".");
        if (!ConfirmUnsaved()) return false;
        if (!JurassicWar.Core.Formats.FileContentComparison.Matches(path, fileBytes))
        {
            fileBytes = ReadPackSnapshot(path);
            pack = CustomAssets.Decode(fileBytes);
            d = pack.Assets.SingleOrDefault(a => a.Template == id)
                ?? throw new InvalidDataException("This pack contains no animation for " + _spell + ".");
        }
        var source = (d.Clips.FirstOrDefault()?.Frames ?? d.Frames).Select(Clone).ToArray();
        _data.Clear(); _data.AddRange(source);
        _name.Text = d.Name;
        _openedPack = pack;
        // Stored as a full path so Save can compare it with the destination.
        _openedPath = Path.GetFullPath(path);
        _openedFileBytes = fileBytes;
        Refresh(0);
        _savedState = ContentState();
        // Otherwise the frame count from Refresh stays in the status line.
        if (CustomAssets.IsDependencyCopy(path))
            _status.Text = "Editing a copy of a map's pinned animation pack. Save it under a new filename; the pinned file stays unchanged.";
        return true;
    }

    private bool Save(bool use)
    {
        // Pending fields are stored first, and an invalid value throws before any dialog appears.
        ApplyFields();
        if (_data.Count is < 1 or > 32) throw new InvalidDataException("Create 1–32 frames before saving.");
        if (string.IsNullOrWhiteSpace(_name.Text) || _name.Text.Trim().Length > 80) throw new InvalidDataException("Enter an animation name up to 80 characters.");
        // Save & use requires a world callback.
        if (use && _attach is null && SaveAndAttach is null)
            throw new InvalidDataException("Open a world first to attach animations.");
        // OS file dialogs only appear if nothing else owns the destination.
        string? path = SaveDestination is not null ? SaveDestination() : new SaveFileDialog { Filter = "Spell animation pack|*.jwassets", FileName = _spell + " animation.jwassets" } is { } d && d.ShowDialog(this) == true ? d.FileName : null;
        if (path is null) return false;
        // Saving over the opened file is refused if it was deleted or its bytes differ from the
        // snapshot.
        if (_openedPath is not null && string.Equals(Path.GetFullPath(path), _openedPath, StringComparison.OrdinalIgnoreCase))
        {
            if (_openedFileBytes is null || !File.Exists(path) || !JurassicWar.Core.Formats.FileContentComparison.Matches(path, _openedFileBytes))
                throw new IOException("The animation pack changed outside this editor. Save under a new filename to preserve both versions, or reopen the file before saving.");
        }
        ValidateSaveDestination?.Invoke(path);
        CustomAssets.ValidateSaveDestination(path);
        var asset = new CustomAssets.Definition
        {
            Template = JurassicWar.Core.Maps.SpellAnimationCatalog.Template(_bit),
            Name = _name.Text.Trim()
        };
        if (_data.Count == 1) asset.Frames.Add(Clone(_data[0]));
        else asset.Clips.Add(new CustomAssets.Clip { Slot = 0, Frames = _data.Select(Clone).ToList() });
        // The merge base is the destination file if it exists, else the opened pack, else a new
        // version 5 pack. Encoding and decoding again gives a separate copy, so _openedPack is
        // never changed.
        var existing = File.Exists(path) ? CustomAssets.Load(path) : _openedPack;
        var output = existing is not null ? CustomAssets.Decode(existing.Encode()) : new CustomAssets { Version = 5, Name = asset.Name };
        var old = output.Assets.SingleOrDefault(a => a.Template == asset.Template);
        // The replaced asset's Id is carried over to the new definition.
        if (old is not null) { asset.Id = old.Id; output.Assets.Remove(old); }
        // The pack version is never lowered, and it is at least 5, or 8 when a frame has HD art.
        output.Assets.Add(asset); output.Version = Math.Max(output.Version, asset.DataImages.Any(f => f.Hd is not null) ? 8 : 5);
        // Commit through the open world's asset pack
        if (use && SaveAndAttach is { } importAndAttach) { importAndAttach(path, output, asset.Template); }
        else
        {
            // If writing or attaching fails, the previous bytes are restored with an atomic write,
            // or the new file is deleted, and the error is rethrown.
            var oldBytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try { output.Save(path); if (use) _attach!(path); }
            catch { if (oldBytes is not null) JurassicWar.Core.Formats.AtomicFile.WriteAllBytes(path, oldBytes); else if (File.Exists(path)) File.Delete(path); throw; }
        }
        // The written file is read back as the new snapshot, so later saves compare against what
        // is actually on disk.
        _openedFileBytes = ReadPackSnapshot(path);
        _openedPack = CustomAssets.Decode(_openedFileBytes);
        _openedPath = Path.GetFullPath(path);
        _savedState = ContentState();
        _status.Text = use ? "Saved and attached to this world. Save the map to include its animation pack." : "Saved reusable animation pack.";
        return true;
    }

    private void BuildExport082(System.Windows.Controls.Panel tools)
    {
        tools.Children.Add(_exportHd082);
        // Both exports read the HD checkbox at click time.
        Button(tools, "Export sheet…", () => ExportSheet082(_exportHd082.IsChecked == true));
        Button(tools, "Export GIF…", () => ExportGif082(_exportHd082.IsChecked == true));
    }

    private string? ChooseExport082(string? chosen, string filter, string name)
    {
        if (chosen is not null) return chosen;
        // Characters that are invalid in file names become underscores in the suggested name.
        var d = new SaveFileDialog { Filter = filter, FileName = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    // chosen skips the dialog when a destination is already known.
    internal string? ExportSheet082(bool hd, string? chosen = null)
    {
        if (_data.Count == 0) return null;
        if (Selected is { } f) StoreFields(f);
        // Building the sheet before asking for a path lets an exception from it stop the export
        // before any dialog appears.
        AnimationExport.BuildSheet(_data, _palette.Colors, hd);
        var path = ChooseExport082(chosen, "PNG sprite sheet|*.png", _spell + (hd ? " HD" : "") + " sheet.png");
        if (path is null) return null;
        var sheet = AnimationExport.WriteSheet(path, _data, _palette.Colors, hd);
        // The cell fields take the exported cell size, so importing that sheet again splits it the
        // same way.
        _cellWidth.Text = sheet.CellWidth.ToString(); _cellHeight.Text = sheet.CellHeight.ToString();
        _status.Text = AnimationExport.SheetStatus(sheet);
        return path;
    }

    internal string? ExportGif082(bool hd, string? chosen = null)
    {
        if (_data.Count == 0) return null;
        if (Selected is { } f) StoreFields(f);
        var path = ChooseExport082(chosen, "Animated GIF|*.gif", _spell + (hd ? " HD" : "") + ".gif");
        if (path is null) return null;
        var cells = AnimationExport.WriteGif(path, _data, _palette.Colors, hd);
        _status.Text = AnimationExport.GifStatus(_data.Count, cells, hd);
        return path;
    }

    /// <summary>
    /// Allows one import at a time. The selected frame and the fingerprint are captured, then
    /// prepare runs on the thread pool. Afterwards the result is dropped if the window closed, the
    /// selection changed or the content changed. ConfirmUnsaved still runs, because the import
    /// replaces every frame.
    /// </summary>
    private async Task<bool> RunImageImportAsync(Func<IndexedSpriteConverter, CancellationToken, CustomAssets.Frame[]> prepare)
    {
        if (_imageCancellation is not null)
        {
            _status.Text = "An image import is running. Cancel it before starting another.";
            return false;
        }
        using var cancellation = new CancellationTokenSource();
        try
        {
            if (_imageClosed) return false;
            var sourceState = ContentState();
            var selectedFrame = Selected;
            _play.IsChecked = false;
            _imageCancellation = cancellation;
            _cancelImageImport.Visibility = Visibility.Visible;
            _status.Text = "Preparing image artwork… You can cancel the import.";
            // Read on the UI thread and passed into the converter that runs on the thread pool.
            var autoHd = ArtworkScaling.AutoHd;
            var frames = await Task.Run(() => prepare(new IndexedSpriteConverter(_palette) { AutoHd = autoHd }, cancellation.Token), cancellation.Token);
            // A cancel that arrives after prepare has finished still abandons the result.
            cancellation.Token.ThrowIfCancellationRequested();
            if (_imageClosed) return false;
            if (!ReferenceEquals(Selected, selectedFrame) || ContentState() != sourceState)
            {
                _status.Text = "The animation changed during conversion. Import again; no frames were replaced.";
                return false;
            }
            if (!ConfirmUnsaved()) return false;
            _data.Clear(); _data.AddRange(frames); Refresh(0);
            _status.Text = frames.Any(frame => frame.Hd is not null)
                ? $"Imported {frames.Length} frames: Classic frames in the game palette, with HD artwork (4x) for the game's HD view."
                : $"Imported {frames.Length} frames, fitted to 512 pixels and converted to the game palette.";
            return true;
        }
        catch (OperationCanceledException)
        {
            if (!_imageClosed) _status.Text = "Image import cancelled; no frames were replaced.";
            return false;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or OverflowException or InvalidOperationException)
        {
            if (!_imageClosed) _status.Text = exception.Message;
            return false;
        }
        finally
        {
            // Cleared before the using block disposes the token source, which frees the busy flag
            // for the next import.
            _imageCancellation = null;
            if (!_imageClosed) _cancelImageImport.Visibility = Visibility.Collapsed;
        }
    }
    private Task<bool> ImportImageFilesAsync(string[] paths)
        => ImportOrderedImageFilesAsync(JurassicWar.Core.Maps.Fix166Assets.FileOrder(paths).ToArray(), 3);

    private Task<bool> ImportOrderedImageFilesAsync(string[] paths, int ticks)
        => ImportOrderedImageFilesArtAsync(paths, ticks, false);

    private Task<bool> ImportOrderedImageFilesArtAsync(string[] paths, int ticks, bool hd)
    {
        var files = paths.ToArray();
        return RunImageImportAsync((converter, token) =>
        {
            // Accepts 1–32 files. A single file is read as an animation, so an animated GIF/WebP
            // yields all its frames.
            if (files.Length is < 1 or > 32) throw new InvalidDataException("Use 1–32 images or one animated GIF/WebP.");
            // Source animation delays are preserved when importing from a single animated file; ticks applies to still images only
            var sources = files.Length == 1
                ? AssetImageImporter.ReadFrames(files[0], token).Select(image => (
                    image: image.Image,
                    Ticks: image.DurationMilliseconds > 0 ? Math.Clamp((int)Math.Round(image.DurationMilliseconds / 55d), 1, 120) : ticks)).ToArray()
                : files.Select(path => (image: AssetImageImporter.Read(path, token), Ticks: ticks)).ToArray();
            // All source images pass through SharedCanvas together before conversion. Classic
            // conversion is limited to 512 pixels, and HD uses ConvertHd.
            return IndexedSpriteConverter.SharedCanvas(sources.Select(s => s.image).ToArray(), true, hd)
                .Select((image, i) =>
                {
                    var frame = hd ? converter.ConvertHd(image, 0, true, token)
                        : converter.Convert(image, 0, true, 512, token);
                    frame.Ticks = sources[i].Ticks; return frame;
                }).ToArray();
        });
    }

    private Task<bool> ImportSheetFileAsync(string path, int width, int height)
        => ImportSheetFileArtAsync(path, width, height, false);

    /// <summary>
    /// Cells are read row by row and each must fit exactly. Example: a 256×128 sheet with 64×64
    /// cells has 4 columns and 2 rows, giving 8 frames, and index 5 is cropped at (64,64).
    /// </summary>
    private Task<bool> ImportSheetFileArtAsync(string path, int width, int height, bool hd)
        => RunImageImportAsync((converter, token) =>
        {
            var source = AssetImageImporter.Read(path, token);
            var columns = source.PixelWidth / width;
            var rows = source.PixelHeight / height;
            if (columns * rows is < 1 or > 32 || source.PixelWidth % width != 0 || source.PixelHeight % height != 0)
                throw new InvalidDataException("Use 1–32 complete cells; sheet dimensions must divide by the cell size.");
            var result = new CustomAssets.Frame[columns * rows];
            for (var index = 0; index < result.Length; index++)
            {
                var crop = new System.Windows.Media.Imaging.CroppedBitmap(source,
                    new Int32Rect(index % columns * width, index / columns * height, width, height));
                result[index] = hd ? converter.ConvertHd(crop, 0, true, token)
                    : converter.Convert(crop, 0, true, 512, token);
            }
            return result;
        });
}
