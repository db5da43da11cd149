/*
 * A WPF dialog that shows how the chosen artwork files will map to destination poses or spell
 * animation frames, and lets the user adjust that mapping before importing. The constructor orders
 * the files, builds the controls and wires every input to UpdatePreview. When the window loads,
 * InspectAsync reads the files on a background thread and fills in the image, frame counts and
 * timings, then clears _loading so previews and reordering can run. Each change rebuilds a trial
 * plan with BuildPreviewPlan and shows the rows from PreviewMapping. The Import button runs
 * BuildPlan, stores the scaling choices in ArtworkScaling and closes the dialog with Plan set.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Graphics;

namespace JurassicWar.Editor;

internal sealed class ArtworkImportWorkflow : Window
{
    /// <summary>
    /// Source paths in their current order. Move and Reorder change this list in place, and its
    /// order decides which pose or frame each file fills.
    /// </summary>
    private readonly List<string> _files;
    /// <summary>
    /// Pose names matched to files or sheet cells by index. A loop from several files or one
    /// animated file uses only the first entry, and spell imports show frame numbers instead.
    /// </summary>
    private readonly string[] _destinations;
    private readonly bool _spell;
    /// <summary>
    /// Cancelled when the window closes, so that background inspection stops and any late result is
    /// thrown away.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly ComboBox _mode = new() { MinWidth = 180 };
    private readonly TextBox _width = new() { Text = "128", Width = 70 };
    private readonly TextBox _height = new() { Text = "128", Width = 70 };
    private readonly TextBox _ticks = new() { Text = "3", Width = 70 };
    private readonly ListBox _sources = new() { MinHeight = 90, MaxHeight = 150 };
    private readonly ListBox _mapping = new() { MinHeight = 100, MaxHeight = 210 };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _problem = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Image _picture = new()
    {
        Height = 110,
        Stretch = System.Windows.Media.Stretch.Uniform,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
    };
    /// <summary>
    /// Starts disabled. Only UpdatePreview enables it, once a trial plan passes its checks and any
    /// needed first-frame confirmation is ticked.
    /// </summary>
    private readonly Button _import = new() { Content = "Import artwork", IsEnabled = false, Padding = new Thickness(12, 6, 12, 6) };
    /// <summary>
    /// Its value goes into the plan as the HD flag. InspectAsync ticks it on its own when the first
    /// image is over 512 pixels in a non-sheet mode.
    /// </summary>
    private readonly CheckBox _hd = new()
    {
        Content = new TextBlock { Text = "These images are HD artwork (4x): keep them for the game's HD view and make the Classic frames from them", TextWrapping = TextWrapping.Wrap },
        Margin = new Thickness(0, 10, 0, 0),
        ToolTip = "Each image becomes the frame's HD artwork; the Classic frame is the same image at a quarter of its size in the game palette. Team colour follows the Classic frame's team colours. Needs game 1.12.133.0 or newer for the HD view.",
    };
    /// <summary>
    /// Starts from the editor-wide setting and is written back only by StoreChoices after a
    /// successful import.
    /// </summary>
    private readonly CheckBox _autoHd = new()
    {
        Content = new TextBlock { Text = "Make HD artwork automatically from Classic-size art (4x pixel-art upscale)", TextWrapping = TextWrapping.Wrap },
        Margin = new Thickness(0, 6, 0, 0),
        ToolTip = "On: Classic imports also get 4x HD artwork for the game's HD view, HD made this way follows later painting of the Classic pixels, and an image exactly 4x the target is used as HD artwork with the Classic pixels made from it. Classic pixels are never changed by the upscale. The setting applies to the whole editor.",
        IsChecked = ArtworkScaling.AutoHd,
    };
    private readonly TextBlock _hdHint = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
    /// <summary>
    /// Shown only when RequiresFirstFrameChoice holds. BuildPlan refuses to import until this box
    /// is ticked.
    /// </summary>
    private readonly CheckBox _firstFramesAccepted = new()
    {
        Content = new TextBlock { Text = "Use only the first frame of each animated source file", TextWrapping = TextWrapping.Wrap },
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 8, 0, 0),
    };
    /// <summary>
    /// Frame count for each source path, with keys that ignore case. It stays empty until
    /// inspection finishes, which is why RefreshSources looks entries up with TryGetValue.
    /// </summary>
    private Dictionary<string, int> _sourceFrameCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Detailed read of the first file, used for the preview image and the sheet size checks. It is
    /// null until inspection succeeds.
    /// </summary>
    private AssetImageImporter.ImportResult? _first;
    /// <summary>
    /// Embedded frame durations in milliseconds. Filled only when there is a single source with
    /// 2–32 frames, and empty otherwise.
    /// </summary>
    private int[] _sourceDurations = [];
    /// <summary>
    /// Frame count of the one source file when only one was chosen, and 1 when there are several.
    /// </summary>
    private int _animatedCount;
    /// <summary>
    /// Stays true until inspection succeeds, and blocks previews, reordering and plan building
    /// until then. After a failed inspection it remains true, so Import stays disabled.
    /// </summary>
    private bool _loading = true;
    private readonly ComboBox _shadow = new();
    private readonly ComboBox _team = new();
    private readonly ComboBox _dither = new();
    /// <summary>
    /// Set only by a successful Import click, together with DialogResult = true.
    /// </summary>
    internal ArtworkImportPlan? Plan { get; private set; }

    internal ArtworkImportWorkflow(string[] files, string[] destinations, bool spell = false, int width = 128, int height = 128, int ticks = 3)
    {
        // Files start in the order given by FileOrder. The "Sort by number" button applies the
        // same ordering again.
        _files = Fix166Assets.FileOrder(files).ToList();
        _destinations = destinations;
        _spell = spell;
        Title = "Import artwork — preview destination & order";
        Width = 700; Height = 720; MinWidth = 480; MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("StudioSurface");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");
        _width.Text = width.ToString();
        _height.Text = height.ToString();
        _ticks.Text = ticks.ToString();
        // The list order matters: Kind casts the non-spell index straight to ArtworkImportKind,
        // while spell mode maps index 1 to Sheet and everything else to Loop.
        _mode.ItemsSource = spell
            ? new[] { "Animation frames", "Sprite sheet → animation" }
            : new[] { "Images → separate poses", "Animation → selected pose", "Sprite sheet → separate poses" };
        _mode.SelectedIndex = 0;

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var actions = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        actions.Children.Add(_problem);
        actions.Children.Add(_firstFramesAccepted);
        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        actions.Children.Add(buttons);
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_import);
        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new TextBlock { Text = "Import artwork", Style = (System.Windows.Style)Application.Current.FindResource("StudioHeading") });
        panel.Children.Add(_summary);
        panel.Children.Add(_picture);
        panel.Children.Add(Label("Import as", _mode));
        panel.Children.Add(_hd);
        panel.Children.Add(_autoHd);
        panel.Children.Add(_hdHint);
        var artPanel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(artPanel);
        _shadow.ItemsSource = ArtworkScaling.ShadowLabels;
        _shadow.ToolTip = "Automatic: a dark see-through area of at least 4 pixels that mostly does not touch the art becomes the game's sprite shadow; soft dark outline edges stay part of the art. None: no shadow. Cyan key colour: only pure cyan (00FFFF) pixels become shadow.";
        // The label arrays must follow the enum order, because the selection comes from an enum
        // cast here and StoreChoices casts the index back.
        _shadow.SelectedIndex = (int)ArtworkScaling.Shadow;
        _team.ItemsSource = ArtworkScaling.TeamLabels;
        _team.ToolTip = "Magenta key colour: shades of magenta (such as FF00FF) become the owner's team colour by brightness, and pixels that already are a team colour stay team colour; other greens never turn into team colour. None: no team colour. Nearest palette match: the 0.80 behaviour, where green art can become team colour.";
        _team.SelectedIndex = (int)ArtworkScaling.Team;
        _dither.ItemsSource = ArtworkScaling.DitherLabels;
        _dither.ToolTip = "Used when HD artwork is reduced to Classic pixels in the game palette. Automatic dithers ground tiles and the sidebar (ordered) and keeps sprites, icons and cursors undithered.";
        _dither.SelectedIndex = (int)ArtworkScaling.Dither;
        foreach (var choice in new[] { _shadow, _team, _dither })
        {
            choice.MinWidth = 150;
            choice.Margin = new Thickness(0, 2, 6, 2);
            artPanel.Children.Add(choice);
        }
        // Keeps the two HD options exclusive in the UI: ticking explicit HD greys out automatic
        // HD, and unticking it enables auto HD again.
        _hd.Checked += (_, _) => _autoHd.IsEnabled = false;
        _hd.Unchecked += (_, _) => _autoHd.IsEnabled = true;
        var spin = new WrapPanel();
        spin.Children.Add(Label("Cell width · px", _width));
        spin.Children.Add(Label("Cell height · px", _height));
        spin.Children.Add(Label("Frame duration · 55 ms ticks", _ticks));
        panel.Children.Add(spin);
        panel.Children.Add(new TextBlock { Text = "Source order", Margin = new Thickness(0, 8, 0, 4) });
        panel.Children.Add(_sources);
        var order = new WrapPanel();
        panel.Children.Add(order);
        Add(order, "Move earlier", () => Move(-1));
        Add(order, "Move later", () => Move(1));
        // Reverse and numeric sort are offered only when natural ordering is switched on.
        if (Fix166Assets.NaturalOrder)
        {
            Add(order, "Reverse", () => Reorder(_files.AsEnumerable().Reverse().ToList()));
            Add(order, "Sort by number", () => Reorder(Fix166Assets.FileOrder(_files).ToList()));
        }
        panel.Children.Add(new TextBlock { Text = "Destination preview", Margin = new Thickness(0, 12, 0, 4) });
        panel.Children.Add(_mapping);
        panel.Children.Add(new TextBlock
        {
            Text = spell
                ? "Replaces this spell's animation. Art uses the original effect target and lifetime."
                : "Unchanged poses inherit original artwork. Import converts to the original game palette; individual frames fit within 512 pixels.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        });

        // Every input edit reruns the preview. UpdatePreview returns at once while inspection is
        // still running.
        _mode.SelectionChanged += (_, _) => UpdatePreview();
        foreach (var box in new[] { _width, _height, _ticks })
        {
            box.TextChanged += (_, _) => UpdatePreview();
        }
        _firstFramesAccepted.Checked += (_, _) => UpdatePreview();
        _firstFramesAccepted.Unchecked += (_, _) => UpdatePreview();
        // BuildPlan errors are shown and the dialog stays open. StoreChoices runs only after a
        // plan succeeds, so cancelling or a failed import leaves the editor-wide settings
        // unchanged.
        _import.Click += (_, _) =>
        {
            try
            {
                Plan = BuildPlan();
                StoreChoices();
                DialogResult = true;
            }
            catch (InvalidDataException ex)
            {
                _problem.Text = ex.Message;
            }
        };
        // Inspection starts after the window is shown. Until then, RefreshSources below lists bare
        // file names without frame counts.
        Loaded += async (_, _) => await InspectAsync();
        Closed += (_, _) => _cancellation.Cancel();
        RefreshSources();
    }

    /// <summary>
    /// Copies the dialog's choices into the editor-wide ArtworkScaling settings, writing a value
    /// only when it differs. An unset checkbox (null) or a combo with nothing selected (-1) is
    /// skipped.
    /// </summary>
    internal void StoreChoices()
    {
        if (_autoHd.IsChecked is bool hd && hd != ArtworkScaling.AutoHd)
        {
            ArtworkScaling.AutoHd = hd;
        }
        if (_shadow.SelectedIndex >= 0 && _shadow.SelectedIndex != (int)ArtworkScaling.Shadow)
        {
            ArtworkScaling.Shadow = (ShadowMode)_shadow.SelectedIndex;
        }
        if (_team.SelectedIndex >= 0 && _team.SelectedIndex != (int)ArtworkScaling.Team)
        {
            ArtworkScaling.Team = (TeamColourMode)_team.SelectedIndex;
        }
        if (_dither.SelectedIndex >= 0 && _dither.SelectedIndex != (int)ArtworkScaling.Dither)
        {
            ArtworkScaling.Dither = (DitherMode)_dither.SelectedIndex;
        }
    }

    /// <summary>
    /// Caps the longest side at 2048 pixels, then takes a quarter of each side, rounding up.
    /// Example: 3000×1500 gives a scale of 2048/3000, so the HD size is 2048×1024 and the Classic
    /// size is 512×256. For 600×400 the scale is 1, so the result is 150×100 because (603/4, 403/4)
    /// truncates to that. The Max(1, …) keeps each side at least 1.
    /// </summary>
    internal static (int Width, int Height) ClassicSizeFromHd(int width, int height)
    {
        double capScale = Math.Min(1, 2048d / Math.Max(width, height));
        int hdWidth = Math.Max(1, (int)Math.Round(width * capScale));
        int hdHeight = Math.Max(1, (int)Math.Round(height * capScale));
        return ((hdWidth + 3) / 4, (hdHeight + 3) / 4);
    }

    /// <summary>
    /// Puts a caption above an input control, in its own margin box.
    /// </summary>
    private static StackPanel Label(string label, FrameworkElement input)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 12, 0) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>
    /// Adds a button that runs the given action when clicked.
    /// </summary>
    private static void Add(Panel panel, string text, Action action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 6, 8, 0), Padding = new Thickness(10, 5, 10, 5) };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    /// <summary>
    /// Reads on a thread pool thread, then updates the controls back on the UI thread after the
    /// await.
    /// </summary>
    private async Task InspectAsync()
    {
        try
        {
            _summary.Text = "Inspecting artwork…";
            var (first, durations, counts) = await Task.Run(() =>
            {
                // One unsupported file, or an empty list, rejects the whole selection.
                if (_files.Count == 0 || _files.Any(p => !AssetImageImporter.IsSupported(p)))
                {
                    throw new InvalidDataException("Choose PNG, JPEG, BMP, GIF, TIFF or WebP artwork.");
                }
                // Only the first file is fully decoded, since its image drives the preview and the
                // sheet checks.
                var result = AssetImageImporter.ReadDetailed(_files[0], _cancellation.Token);
                int[] timings = [];
                var sourceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { [_files[0]] = result.SourceFrameCount };
                foreach (string path in _files.Skip(1))
                {
                    _cancellation.Token.ThrowIfCancellationRequested();
                    // A path that is already counted is not read again. Because the keys ignore
                    // case, paths differing only in letter case count once.
                    if (!sourceCounts.ContainsKey(path))
                    {
                        // With AssetBackground on, only the file header is read to get the frame
                        // count.
                        sourceCounts[path] = Fix166Assets.AssetBackground
                            ? FolderPoseImport.Header(path).Frames
                            : AssetImageImporter.ReadDetailed(path, _cancellation.Token).SourceFrameCount;
                    }
                }
                // Per-frame timings are read only for one file with 2–32 frames. In every other
                // case they stay empty, so UsesSourceTiming is false.
                if (_files.Count == 1 && result.SourceFrameCount is > 1 and <= 32)
                {
                    timings = AssetImageImporter.ReadFrames(_files[0], _cancellation.Token)
                        .Select(f => f.DurationMilliseconds)
                        .ToArray();
                }
                return (result, timings, sourceCounts);
            }, _cancellation.Token);
            // The window closed while reading, so the results are dropped without touching the
            // controls.
            if (_cancellation.IsCancellationRequested)
            {
                return;
            }
            _first = first;
            _sourceFrameCounts = counts;
            _animatedCount = _files.Count == 1 ? _first.SourceFrameCount : 1;
            _sourceDurations = durations;
            _picture.Source = _first.Image;
            UpdateSourceSummary();
            RefreshSources();
            // Outside spell mode, the likely mode is picked here. A single animated file selects
            // "Animation". Otherwise a single image whose sides divide evenly by the cell size and
            // exceed one cell selects "Sprite sheet": for example 512×128 with 128-pixel cells
            // gives four cells.
            if (!_spell)
            {
                if (_animatedCount > 1)
                {
                    _mode.SelectedIndex = 1;
                }
                else if (_files.Count == 1 && int.TryParse(_width.Text, out int cw) && int.TryParse(_height.Text, out int ch)
                    && cw > 0 && ch > 0 && _first.Image.PixelWidth % cw == 0 && _first.Image.PixelHeight % ch == 0
                    && (_first.Image.PixelWidth > cw || _first.Image.PixelHeight > ch))
                {
                    _mode.SelectedIndex = 2;
                }
            }
            // Runs after the mode choice above, so a detected sheet is never forced to HD. An
            // oversize image defaults to HD, and the hint shows the Classic size from
            // ClassicSizeFromHd.
            if (Kind != ArtworkImportKind.Sheet && (_first.Image.PixelWidth > 512 || _first.Image.PixelHeight > 512))
            {
                _hd.IsChecked = true;
                var (smallWidth, smallHeight) = ClassicSizeFromHd(_first.Image.PixelWidth, _first.Image.PixelHeight);
                _hdHint.Text = $"This image is larger than Classic frames can be ({_first.Image.PixelWidth} × {_first.Image.PixelHeight} px), so it is taken as HD artwork: the Classic frame becomes {smallWidth} × {smallHeight} px. Untick the box to fit it to 512 pixels instead.";
                _hdHint.Visibility = Visibility.Visible;
            }
            // Cleared only on success. The first full preview runs right after.
            _loading = false;
            UpdatePreview();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            if (!_cancellation.IsCancellationRequested)
            {
                _problem.Text = ex.Message;
                _summary.Text = "Artwork was not imported.";
            }
        }
    }

    /// <summary>
    /// In spell mode only Sheet or Loop is possible, and an unset index (-1) counts as Loop.
    /// </summary>
    private ArtworkImportKind Kind => _spell
        ? _mode.SelectedIndex == 1 ? ArtworkImportKind.Sheet : ArtworkImportKind.Loop
        : (ArtworkImportKind)_mode.SelectedIndex;

    /// <summary>
    /// True only when a loop comes from one file with embedded durations that are all positive. A
    /// single zero duration makes the typed tick value apply instead.
    /// </summary>
    private bool UsesSourceTiming => Kind == ArtworkImportKind.Loop && _files.Count == 1 && _sourceDurations.Length != 0 && _sourceDurations.All(duration => duration > 0);

    /// <summary>
    /// Builds the summary line: file count, animated count, and for a single file its format, size
    /// and total playing time in game.
    /// </summary>
    private void UpdateSourceSummary()
    {
        if (_first is null)
        {
            return;
        }
        // If the typed ticks are invalid, the estimate uses 3 and does not show an error;
        // validation happens in BuildPreviewPlan.
        int sourceTicks = int.TryParse(_ticks.Text, out int value) && value is >= 1 and <= 120 ? value : 3;
        // Each embedded duration is rounded to 55 ms ticks and clamped to 1–120 before it is
        // scaled by the tick length; a non-positive duration uses the typed ticks. Example: 100 ms
        // becomes round(1.82) = 2 ticks.
        int embeddedGameMilliseconds = _sourceDurations.Sum(ms => ms > 0
            ? Math.Clamp((int)Math.Round(ms / 55.0), 1, 120) * Fix166Events.TickMilliseconds
            : sourceTicks * Fix166Events.TickMilliseconds);
        // Indexes the map directly; after inspection every listed path has an entry.
        int animatedSources = _files.Count(path => _sourceFrameCounts[path] > 1);
        _summary.Text = $"{_files.Count} inspected source file(s) · {animatedSources} animated source(s)"
            + (_files.Count == 1 ? $" · {_first.Format} · {_first.Image.PixelWidth} × {_first.Image.PixelHeight} px" : "")
            + (_animatedCount > 1 ? $" · {_animatedCount} animation frames · {embeddedGameMilliseconds} ms in game" : "");
    }

    /// <summary>
    /// Only a loop from a single file uses all of its frames. Any other mode takes just the first
    /// frame of each animated source, so the user must confirm.
    /// </summary>
    private bool RequiresFirstFrameChoice => _sourceFrameCounts.Values.Any(count => count > 1)
        && (Kind != ArtworkImportKind.Loop || _files.Count != 1);

    /// <summary>
    /// Builds preview text rows without checking anything. For a one-file loop there is one row per
    /// embedded frame. For a several-file loop and for image mode there is one row per file,
    /// matched to a frame or pose by index. For sheets, a general note is returned, which
    /// UpdatePreview replaces with one row per cell.
    /// </summary>
    internal static string[] PreviewMapping(ArtworkImportPlan plan, string[] destinations, bool spell, int animatedFrames = 1)
    {
        if (plan.Kind == ArtworkImportKind.Loop)
        {
            int frames = plan.Files.Length == 1 ? animatedFrames : plan.Files.Length;
            return Enumerable.Range(0, frames).Select(i =>
                $"{i + 1:00} · {(plan.Files.Length == 1 ? Path.GetFileName(plan.Files[0]) + " / frame " + (i + 1) : Path.GetFileName(plan.Files[i]))} → {(spell ? "Animation frame " + (i + 1) : destinations.FirstOrDefault() ?? "No pose selected")}").ToArray();
        }
        if (plan.Kind == ArtworkImportKind.Image)
        {
            return plan.Files.Select((path, i) => $"{i + 1:00} · {Path.GetFileName(path)} → {(i < destinations.Length ? destinations[i] : "No remaining pose")}").ToArray();
        }
        return ["Sheet cells are read left to right, then top to bottom."];
    }

    /// <summary>
    /// Adds the first-frame confirmation on top of the preview checks. The preview itself goes
    /// without it so that the rows can still be shown.
    /// </summary>
    private ArtworkImportPlan BuildPlan()
    {
        var plan = BuildPreviewPlan();
        if (RequiresFirstFrameChoice && _firstFramesAccepted.IsChecked != true)
        {
            throw new InvalidDataException("Confirm first-frame-only import, or cancel and import each animated file separately as an animation.");
        }
        return plan;
    }

    /// <summary>
    /// Checks the current inputs and throws InvalidDataException with a message for the user when
    /// they cannot be imported. UpdatePreview and BuildPlan both rely on these checks.
    /// </summary>
    private ArtworkImportPlan BuildPreviewPlan()
    {
        if (_first is null || _loading)
        {
            throw new InvalidDataException("Wait for the artwork preview.");
        }
        // Stays 3 outside loop mode and when source timing is kept. A failed parse inside loop
        // mode leaves 0, but the exception is thrown first.
        int ticks = 3;
        if (Kind == ArtworkImportKind.Loop && !UsesSourceTiming && (!int.TryParse(_ticks.Text, out ticks) || ticks is < 1 or > 120))
        {
            throw new InvalidDataException("Frame duration must be 1–120 ticks.");
        }
        // The cell size boxes count only for sheets. Other modes pass 128×128 whatever the boxes
        // hold.
        int width = 128;
        int height = 128;
        if (Kind == ArtworkImportKind.Sheet)
        {
            if (_files.Count != 1)
            {
                throw new InvalidDataException("A sprite sheet import uses one source image.");
            }
            // Each cell side must be 1–8192 pixels and divide the image exactly, so that no
            // partial cells are left.
            if (!int.TryParse(_width.Text, out width) || !int.TryParse(_height.Text, out height) || width is < 1 or > 8192 || height is < 1 or > 8192 || _first.Image.PixelWidth % width != 0 || _first.Image.PixelHeight % height != 0)
            {
                throw new InvalidDataException(Fix166Assets.SheetProblem(_first.Image.PixelWidth, _first.Image.PixelHeight, width, height));
            }
            // Example: a 1024×256 sheet with 64×64 cells has 16 × 4 = 64 cells, which is more than
            // the 32 allowed.
            if (_spell && _first.Image.PixelWidth / width * (_first.Image.PixelHeight / height) > 32)
            {
                throw new InvalidDataException("A spell animation supports up to 32 sheet cells.");
            }
        }
        // A pose loop needs at least 2 frames and a spell animation at least 1, with at most 32 in
        // either case. A single file counts its embedded frames.
        if (Kind == ArtworkImportKind.Loop)
        {
            int frames = _files.Count == 1 ? _animatedCount : _files.Count;
            if (frames < (_spell ? 1 : 2) || frames > 32)
            {
                throw new InvalidDataException(_spell ? "A spell animation uses 1–32 frames." : "A pose animation needs 2–32 images or one animated GIF/WebP.");
            }
        }
        // Image mode needs one remaining pose for each file. Sheets are not checked here; the
        // preview shows only as many cells as there are poses.
        if (!_spell && Kind == ArtworkImportKind.Image && _files.Count > _destinations.Length)
        {
            throw new InvalidDataException("There are not enough remaining poses for these images.");
        }
        // The spread creates a new array, so later reordering does not change a plan that has
        // already been built.
        return new ArtworkImportPlan(Kind, [.. _files], width, height, ticks, _hd.IsChecked == true);
    }

    /// <summary>
    /// Refreshes the control states, the summary, the mapping rows and the status text. An invalid
    /// plan clears the rows and disables Import.
    /// </summary>
    private void UpdatePreview()
    {
        if (_loading)
        {
            return;
        }
        UpdateSourceSummary();
        // Cell size can be typed only for sheets. Ticks can be typed only for loops that do not
        // take their timing from the source.
        _width.IsEnabled = _height.IsEnabled = Kind == ArtworkImportKind.Sheet;
        _ticks.IsEnabled = Kind == ArtworkImportKind.Loop && !UsesSourceTiming;
        _ticks.ToolTip = UsesSourceTiming
            ? "The animated source supplies individual frame durations, rounded to 55 ms ticks. Change timing after import."
            : "Duration for source frames without embedded timing. Embedded frame durations are preserved.";
        _firstFramesAccepted.Visibility = RequiresFirstFrameChoice ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            var plan = BuildPreviewPlan();
            var rows = PreviewMapping(plan, _destinations, _spell, _animatedCount);
            if (plan.Kind == ArtworkImportKind.Sheet)
            {
                // _first is not null here, because BuildPreviewPlan would have thrown. Example: a
                // 512×256 image with 128×128 cells gives 4 × 2 = 8 cells.
                int cells = _first!.Image.PixelWidth / plan.CellWidth * (_first.Image.PixelHeight / plan.CellHeight);
                // The list stops at 32 cells for spells and at the number of poses otherwise. A
                // note is added when a pose sheet has more cells than there are poses.
                rows = Enumerable.Range(0, Math.Min(cells, _spell ? 32 : _destinations.Length)).Select(i => $"Cell {i + 1:00} → {(_spell ? "Animation frame " + (i + 1) : _destinations[i])}")
                    .Concat(!_spell && cells > _destinations.Length ? ["Extra cells must be transparent padding; visible overflow is rejected before import."] : [])
                    .ToArray();
            }
            // Marks rows that come from animated sources. The index is clamped to the last file,
            // and sheet rows always refer to the single sheet file.
            if (RequiresFirstFrameChoice)
            {
                rows = rows.Select((row, i) =>
                {
                    int sourceFrames = _sourceFrameCounts[plan.Files[plan.Kind == ArtworkImportKind.Sheet ? 0 : Math.Min(i, plan.Files.Length - 1)]];
                    return sourceFrames <= 1 ? row : $"{row} · first frame only ({sourceFrames} source frames)";
                }).ToArray();
            }
            _mapping.ItemsSource = rows;
            // Shows the first-frame warning first, then the timing note, then a note on ordering
            // for the current mode.
            _problem.Text = RequiresFirstFrameChoice
                ? "Animated sources will contribute only their first frame in this mode. Confirm that choice below, or cancel and import each animated file separately as an animation."
                : UsesSourceTiming
                    ? "Source animation timing is kept and rounded to the game's 55 ms ticks. Change timing after import."
                    : Kind == ArtworkImportKind.Image ? "Each source file supplies one pose, in the reviewed order." : Kind == ArtworkImportKind.Loop && _files.Count > 1 ? "Each source file supplies one loop frame, in the reviewed order." : "";
            // This needs both the plan checks above and the confirmation checkbox whenever the
            // mode takes only first frames.
            _import.IsEnabled = !RequiresFirstFrameChoice || _firstFramesAccepted.IsChecked == true;
        }
        catch (InvalidDataException ex)
        {
            // A failed check empties the mapping, shows why, and disables Import.
            _mapping.ItemsSource = Array.Empty<string>();
            _problem.Text = ex.Message;
            _import.IsEnabled = false;
        }
    }

    /// <summary>
    /// Rebuilds the source list labels and keeps the selection at the same position. With no files,
    /// Min(selected, -1) clears the selection.
    /// </summary>
    private void RefreshSources()
    {
        int selected = Math.Max(0, _sources.SelectedIndex);
        _sources.ItemsSource = _files.Select(path => Path.GetFileName(path) + (_sourceFrameCounts.TryGetValue(path, out int count) && count > 1 ? $" · animated · {count} frames" : "")).ToArray();
        _sources.SelectedIndex = Math.Min(selected, _files.Count - 1);
    }

    /// <summary>
    /// Replaces the contents of the same list in place, because _files is readonly. Nothing happens
    /// until inspection is done.
    /// </summary>
    private void Reorder(List<string> files)
    {
        if (_loading)
        {
            return;
        }
        _files.Clear();
        _files.AddRange(files);
        RefreshSources();
        UpdatePreview();
    }

    /// <summary>
    /// Swaps the selected file with its neighbour in the given direction. Nothing happens with no
    /// selection or at the edge of the list.
    /// </summary>
    private void Move(int delta)
    {
        if (_loading)
        {
            return;
        }
        int from = _sources.SelectedIndex;
        int to = from + delta;
        if (from < 0 || to < 0 || to >= _files.Count)
        {
            return;
        }
        (_files[from], _files[to]) = (_files[to], _files[from]);
        RefreshSources();
        // RefreshSources restores the old position, so the moved file is selected again here.
        _sources.SelectedIndex = to;
        UpdatePreview();
    }
}
