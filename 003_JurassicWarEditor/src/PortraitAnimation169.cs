/*
 * The class builds its own controls. It puts the two buttons on the given row, and the settings
 * with the preview on that row or on a panel below. The chosen picture's hash is kept in _sha, and
 * Show uses it to drive visibility and the PortraitPlayer169 preview. Choosing an entry, from the
 * library or by importing, writes the settings through Set and then passes the hash to the host's
 * chosen callback. A user's edit goes through Edited, which replays the preview and calls the
 * host's changed callback. Load and Store move the three settings between the card and a
 * TriggerEvent.
 */
namespace JurassicWar.Editor;

// Wires an event's animated-portrait settings into an edit card: the Library and Animated buttons,
// the frames / frame-ms / loop settings, and the small animating preview.
using System;
using System.Globalization;
using System.IO;
using JurassicWar.Core.Maps;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

sealed partial class PortraitAnimation169
{
    readonly MainWindow _studio;
    readonly Window _owner;
    readonly Action<string> _chosen;
    readonly Action _changed;
    readonly TextBox _frames;
    readonly TextBox _frameMs;
    readonly CheckBox _loop;
    readonly Image _preview;
    readonly StackPanel _settings;
    readonly StackPanel _timing;
    /// <summary>
    /// Plays frame sequences into the preview image.
    /// </summary>
    internal readonly PortraitPlayer169 Player;
    /// <summary>
    /// True while Set writes the boxes, so their change handlers do not report the writes as user
    /// edits.
    /// </summary>
    bool _binding;
    /// <summary>
    /// Hash of the picture currently shown; null means no picture is chosen.
    /// </summary>
    string _sha;
    internal Button LibraryButton { get; }
    internal Button ImportButton { get; }

    /// <summary>
    /// The row receives the two buttons. Chosen receives the picked picture's hash, changed runs
    /// after each user edit, and below, when given, takes the settings line.
    /// </summary>
    internal PortraitAnimation169(MainWindow studio, Window owner, Panel row,
        Action<string> chosen, Action changed, Panel below = null)
    {
        _studio = studio; _owner = owner; _chosen = chosen; _changed = changed;
        _frames = new TextBox { Width = 46, Text = "1", ToolTip = "How many equal frames the portrait picture holds side by side (1 = a still picture)." };
        _frameMs = new TextBox { Width = 56, Text = "120", ToolTip = "How long each frame is shown, 40-2000 milliseconds." };
        _loop = new CheckBox { Content = "Loop", IsChecked = true, ToolTip = "Ticked: the animation repeats while the message is shown. Unticked: it plays once and holds the last frame.", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _preview = new Image { Width = 64, Height = 64, Stretch = Stretch.Uniform, ToolTip = "Preview as the game plays it. Click to play it again.", Margin = new Thickness(0, 0, 10, 0) };
        Player = new PortraitPlayer169(_preview);
        RenderOptions.SetBitmapScalingMode(_preview, BitmapScalingMode.HighQuality);
        // With the settings on a separate line below, the buttons are centred and spaced on their right.
        foreach (var b in new[] { LibraryButton = new Button { Content = "Portrait library…", ToolTip = "Pick a still or animated portrait already kept in the Pictures folder beside the map. Each message chooses its own, so one character can have several animations.", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0) },
            ImportButton = new Button { Content = "Animated portrait…", ToolTip = "Import an animated GIF, a sprite strip (frames side by side) or several images (used in file name order). The frames become one strip picture kept as Pictures\\<code>.bmp beside the map. Makes the map format 16 (game 1.12.170).", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0) } })
            if (below != null) { b.VerticalAlignment = VerticalAlignment.Center; b.Margin = new Thickness(0, 0, 6, 4); }
        row.Children.Add(LibraryButton);
        row.Children.Add(ImportButton);
        _settings = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0),
            Children = { new Border { Child = _preview, Background = new SolidColorBrush(Color.FromRgb(8, 12, 10)), BorderBrush = new SolidColorBrush(Color.FromRgb(70, 82, 60)), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0) },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = "Frames", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), ToolTip = "How many equal frames the portrait picture holds side by side (1 = a still picture)." },
                        _frames,
                        (_timing = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Children =
                            {
                                new TextBlock { Text = "Frame time (ms)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0), ToolTip = "How long each frame is shown, 40-2000 milliseconds." },
                                _frameMs,
                                _loop
                            }
                        })
                    }
                } } };
        // The settings go on their own line when a panel below is given, else on the button row.
        (below ?? row).Children.Add(new StackPanel { Orientation = Orientation.Vertical, MinWidth = 520, Children = { _settings } });
        // The settings panel carries this object in Tag, so code holding only the panel can reach
        // it.
        _settings.Tag = this;
        _frames.TextChanged += (_, _) => Edited();
        _frameMs.TextChanged += (_, _) => Edited();
        _loop.Checked += (_, _) => Edited();
        _loop.Unchecked += (_, _) => Edited();
        // Clicking the preview runs Show again with the same hash, which restarts playback.
        _preview.MouseLeftButtonDown += (_, _) => Show(_sha);
        // The library dialog is given the current document folder; a null entry, for example after
        // cancelling, changes nothing.
        LibraryButton.Click += (_, _) => { var entry = _studio.ShowPortraitLibrary169(_owner, _studio.CurrentDocumentFolder166()); if (entry != null) Choose(entry); };
        ImportButton.Click += (_, _) => Import();
        // The card starts with no picture, so the settings are collapsed and the player is
        // stopped.
        Show(null);
    }

    /// <summary>
    /// Only plain digits parse, because NumberStyles.None rejects signs. "3" gives 3 and an empty
    /// box gives 1, while "-2", "abc" or an overflowing number gives 0, which counts as a still
    /// everywhere Frames is compared with 2.
    /// </summary>
    internal int Frames => int.TryParse(_frames.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : _frames.Text.Trim().Length == 0 ? 1 : 0;
    /// <summary>
    /// Unreadable text gives 0; the 40–2000 ms range in the tooltip is not enforced here.
    /// </summary>
    internal int FrameMs => int.TryParse(_frameMs.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
    internal bool Loop => _loop.IsChecked == true;

    void Edited()
    {
        // Writes made by Set neither replay the preview nor mark the card as changed.
        if (_binding) return;
        Show(_sha);
        _changed();
    }

    void Set(int frames, int frameMs, bool loop)
    {
        // The finally block clears _binding even if a setter throws, so later user edits are still
        // reported.
        _binding = true;
        try { _frames.Text = frames.ToString(CultureInfo.InvariantCulture); _frameMs.Text = frameMs.ToString(CultureInfo.InvariantCulture); _loop.IsChecked = loop; }
        finally { _binding = false; }
    }

    // A Message event loads its saved animation settings; any other event starts as a still.
    internal void Load(CustomMapFile.TriggerEvent ev) =>
        Set(ev.Kind == "Message" ? Math.Max(1, ev.PortraitFrames) : 1, ev.Kind == "Message" ? ev.PortraitFrameMs : 120, ev.Kind != "Message" || ev.PortraitLoop);

    // A still (frames 1) keeps the fixed 120 ms frame time and a ticked Loop, so unused fields stay
    // equal to those defaults.
    internal void Store(CustomMapFile.TriggerEvent ev)
    {
        // With a portrait set, boxes reading 4, 90 and unticked store 4/90/false, while a frame
        // count of 1 stores 1/120/true; with no portrait, the event is stored as a still whatever
        // the boxes say.
        var frames = string.IsNullOrEmpty(ev.Portrait) ? 1 : Frames;
        ev.PortraitFrames = frames;
        ev.PortraitFrameMs = frames >= 2 ? FrameMs : 120;
        ev.PortraitLoop = frames >= 2 ? Loop : true;
    }

    internal void SetStill() => Set(1, 120, true);

    // Frames come from an animated GIF, a sprite strip or several pictures taken in file name order;
    // MainWindow builds the strip into the map's Pictures folder, which needs a saved map.
    void Import()
    {
        var folder = _studio.CurrentDocumentFolder166();
        if (folder == null)
        {
            MessageBox.Show(_owner, MainWindow.PictureSaveFirst, "Animated portrait", MessageBoxButton.OK);
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Animated portrait",
            Filter = "Pictures (*.gif;*.png;*.bmp;*.jpg;*.jpeg)|*.gif;*.png;*.bmp;*.jpg;*.jpeg",
            Multiselect = true
        };
        if (dialog.ShowDialog(_owner) != true) return;
        // Names are sorted ordinally without regard to case, so "a.png" comes before "B.png".
        var paths = dialog.FileNames.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
        // Only the listed exception types become a warning box; any other exception propagates to
        // the caller.
        try { Choose(MainWindow.ImportPortraitAnimation169(paths, folder)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or ArgumentException
            or System.Runtime.InteropServices.COMException)
        {
            MessageBox.Show(_owner, ex.Message, "Animated portrait", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    internal void Choose(AnimatedPortraits.LibraryEntry row)
    {
        // A library entry that reports 0 frames still loads as at least one frame.
        Set(Math.Max(1, row.Frames), row.FrameMs, row.Loop);
        // Set runs first, so anything the callback reads from Frames, FrameMs or Loop already
        // holds the entry's values.
        _chosen(row.Sha);
    }

    // The card's shortcut label for an animated choice; null for a still or unset choice, which
    // keeps the plain label.
    internal string Label(string sha)
    {
        // An unreadable frame count, which reads as 0, also gives the plain label.
        if (sha == null || Frames < 2) return null;
        // The label shows the first eight characters of the hash and the current frame count.
        return string.Format(CultureInfo.InvariantCulture, "Animated portrait {0}, {1} frames…", sha[..8], Frames);
    }

    internal void Show(string sha)
    {
        _sha = sha;
        // The settings appear only once a picture is chosen.
        _settings.Visibility = sha == null ? Visibility.Collapsed : Visibility.Visible;
        // The timing controls are hidden for a still, including when the frame count cannot be
        // read.
        _timing.Visibility = Frames >= 2 ? Visibility.Visible : Visibility.Collapsed;
        // The picture is looked up by its hash in the current document's folder only.
        var path = sha == null ? null : Fix166Events.FindPicture(sha, new[] { _studio.CurrentDocumentFolder166() });
        // When the picture is missing, the preview stops instead of continuing to show an earlier
        // animation.
        if (path == null) { Player.Stop(); return; }
        // Frames are built from the picture with the current frame count and played at FrameMs
        // with Loop; any of the listed failures stops the preview without a message.
        try { Player.Play(MainWindow.PortraitFrames169(path, Frames), FrameMs, Loop); }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
            or System.Runtime.InteropServices.COMException or FileFormatException) { Player.Stop(); }
    }

}
