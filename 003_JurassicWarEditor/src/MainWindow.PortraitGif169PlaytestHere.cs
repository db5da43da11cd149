/*
 * Decodes animated GIFs into fully composited frames, guesses and cuts the frames of horizontal
 * portrait strips, and shows a portrait library dialog whose tiles play each animation. It also
 * handles the map navigation keys and the playtest workflow. For playtest-from-here, a tile comes
 * from a map pick or the pointer, and PlaytestHereAt166 does one of two things. If a map playtest
 * window is open, it gives the tile to that window. Otherwise it stores a pending camera, stamped
 * with the document generation and a two-minute expiry, and starts a playtest;
 * CreateWorkspacePlaytest later takes that camera through TakePendingPlaytestCamera166, which
 * clears it on every read. PreparePlaytestWorkspaceAsync reuses an open window of the same kind,
 * or asks one of the other kind to close.
 */
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Takes the pending playtest start camera once. It is ignored once the document generation changes
    /// or after it has expired.
    /// </summary>
    private (int X, int Y)? TakePendingPlaytestCamera166()
    {
        // The field is cleared before the checks, so a stale camera is thrown away rather than
        // kept. For example, if another map was opened after the pick, the generations differ, the
        // result is null and the pending value is gone as well.
        var camera = _pendingPlaytestCamera166;
        _pendingPlaytestCamera166 = null;
        return _pendingPlaytestScope166.Generation == _mapDocumentGeneration
            && DateTime.UtcNow <= _pendingPlaytestScope166.Expires
                ? camera
                : null;
    }

    /// <summary>
    /// Returns one new System.Drawing bitmap per GIF frame, each the size of the whole canvas, plus
    /// a parallel delay list and a loop flag. When subsample is set, all the work goes to
    /// DecodeGif172 instead.
    /// </summary>
    internal static (List<System.Drawing.Bitmap> Frames, List<int> Delays, bool Looping) DecodeGif169(byte[] bytes, bool subsample = false)
    {
        if (subsample) return DecodeGif172(bytes);

        // Per-frame composition: each frame is composited over the previously composited canvas in
        // frame order (only pixels with alpha above 127 are copied), the delay is the frame's own
        // "/grctlext/Delay" in hundredths of a second, and a missing metadata field is 0.
        var gif = new GifBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // The canvas starts at the logical screen size and grows to fit any frame that extends
        // past it. For example, a 100×80 screen with a frame at left 90 and 20 px wide becomes 110
        // px wide.
        int width = MetadataInt169(gif.Metadata, "/logscrdesc/Width", 0), height = MetadataInt169(gif.Metadata, "/logscrdesc/Height", 0);
        foreach (var raw in gif.Frames)
        {
            var m = raw.Metadata as BitmapMetadata;
            width = Math.Max(width, MetadataInt169(m, "/imgdesc/Left", 0) + raw.PixelWidth);
            height = Math.Max(height, MetadataInt169(m, "/imgdesc/Top", 0) + raw.PixelHeight);
        }
        // Looping: a NETSCAPE2.0 application extension loops unless its loop count is exactly 1.
        bool netscapeLoop = false;
        // The metadata queries throw when the application extension is absent; any of the caught
        // exceptions leaves netscapeLoop false, so the result is reported as non-looping.
        try
        {
            if (gif.Metadata?.GetQuery("/appext/Application") is byte[] app && Encoding.ASCII.GetString(app) == "NETSCAPE2.0")
            {
                var loopData = gif.Metadata.GetQuery("/appext/Data") as byte[];
                // The loop count is read from bytes 2–3 of the extension data, little-endian. A
                // count of 0 (loop forever) gives true, a count of 1 gives false, and data shorter
                // than 4 bytes counts as looping.
                netscapeLoop = loopData is not { Length: >= 4 } || BinaryPrimitives.ReadUInt16LittleEndian(loopData.AsSpan(2)) != 1;
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException) { /* no extension: single */ }

        // The canvas starts as all zero bytes, meaning transparent black, so any area no frame has
        // painted keeps alpha 0 in the output.
        var composite = new byte[width * height * 4];
        var frames = new List<System.Drawing.Bitmap>();
        var delays = new List<int>();
        foreach (var frame in gif.Frames)
        {
            var fm = frame.Metadata as BitmapMetadata;
            int left = MetadataInt169(fm, "/imgdesc/Left", 0), top = MetadataInt169(fm, "/imgdesc/Top", 0);
            int disposal = MetadataInt169(fm, "/grctlext/Disposal", 0);
            delays.Add(MetadataInt169(fm, "/grctlext/Delay", 0));
            var src = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            var fpx = new byte[frame.PixelWidth * frame.PixelHeight * 4];
            src.CopyPixels(fpx, frame.PixelWidth * 4, 0);
            // A disposal-3 frame restores the previously composited image, so keep the canvas before
            // this frame's compose.
            var previous = (byte[])composite.Clone();
            // The row and column loops stop at the canvas bottom and right edges, so frame pixels
            // beyond the canvas are dropped instead of overrunning the buffer.
            for (int r = 0; r < frame.PixelHeight && top + r < height; r++)
                for (int c = 0; c < frame.PixelWidth && left + c < width; c++)
                {
                    // s indexes the frame buffer and d indexes the canvas, both at 4 bytes per
                    // BGRA pixel. Example: a frame at left 10, top 5 on a 100-px-wide canvas,
                    // pixel r=2, c=3, gives d=((5+2)*100+10+3)*4=2852.
                    int s = (r * frame.PixelWidth + c) * 4, d = ((top + r) * width + left + c) * 4;
                    // Copied pixels become fully opaque, so partial transparency in the source is
                    // not kept in the composite.
                    if (fpx[s + 3] >= 128) { composite[d] = fpx[s]; composite[d + 1] = fpx[s + 1]; composite[d + 2] = fpx[s + 2]; composite[d + 3] = 255; }
                }
            // Each frame is exposed as the full composited canvas.
            var output = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Rows are copied one at a time using od.Stride, so the copy does not depend on the
            // bitmap's stride equalling width*4.
            var od = output.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int row = 0; row < height; row++) System.Runtime.InteropServices.Marshal.Copy(composite, row * width * 4, od.Scan0 + row * od.Stride, width * 4);
            output.UnlockBits(od);
            frames.Add(output);
            // Disposal runs after this frame's output has been captured, so it affects only the
            // frames that follow. Mode 2 clears the frame's rectangle to transparent zeros, not to
            // a palette background colour.
            if (disposal == 2) // restored to background inside its frame
                for (int r = 0; r < frame.PixelHeight && top + r < height; r++)
                    Array.Clear(composite, ((top + r) * width + left) * 4, Math.Min(frame.PixelWidth, width - left) * 4);
            else if (disposal == 3) composite = previous; // restore "to the previous state" after this frame
        }
        // Delays are returned as read, in hundredths of a second, and frames, delays and flag keep
        // the same order.
        return (frames, delays, netscapeLoop);
    }

    /// <summary>
    /// Guesses how many frames a horizontal portrait strip holds: the divisor (2–64, at least 8 px per
    /// frame) whose frames come closest to square, or 1 when none is within a factor of two.
    /// </summary>
    internal static int StripFrames169(int width, int height)
    {
        // With PortraitImport on, a picture less than 1.5 times as wide as it is tall counts as
        // one frame; long arithmetic keeps large sizes from overflowing. Example: 90×100 gives 180
        // < 300, so the result is 1.
        if (Fix172Editor.PortraitImport && width * 2L < height * 3L) return 1;
        int native = 1; double nativeD = double.MaxValue;
        for (int count = 2; count <= 64; count++)
        {
            if (width % count != 0 || width / count < 8) continue;
            // Closeness to square is |log(frameWidth/height)|, so frames twice too wide and twice
            // too tall score the same. Math.Max guards against a zero height.
            double per = Math.Abs(Math.Log((double)(width / count) / Math.Max(1, height)));
            // Only a strictly better score replaces the current best, so on a tie the smaller
            // frame count stays.
            if (per < nativeD - 1e-9) { native = count; nativeD = per; }
        }
        // Example: 512×64 at count 8 gives 64/64, a score of 0, so the result is 8. A 101×100
        // picture has no divisor from 2 to 64, keeps the MaxValue score, and returns 1.
        return nativeD <= Math.Log(2) ? native : 1;
    }

    /// <summary>
    /// Draws the picture onto a black width×height canvas (into target when given) and returns its rows
    /// as 24-bit BGR bytes.
    /// </summary>
    private static byte[] FrameBgr169(System.Drawing.Bitmap source, int width, int height, System.Drawing.Rectangle? target = null)
    {
        // The black clear fills whatever the target rectangle leaves uncovered when a target
        // smaller than the canvas is given.
        using var framed = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(framed))
        {
            g.Clear(System.Drawing.Color.Black);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            using var wrapMode = new System.Drawing.Imaging.ImageAttributes();
            // The TileFlipXY wrap mode stops bicubic filtering from sampling past the source
            // edges, which would otherwise leave dark fringes along the borders.
            wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            g.DrawImage(source, target ?? new System.Drawing.Rectangle(0, 0, width, height), 0, 0,
                source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, wrapMode);
        }
        var data = framed.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            // The result is packed tightly at width*3 bytes per row, dropping the stride padding
            // of 24-bit rows. For example, a width of 5 gives 15 bytes per row, while the locked
            // stride is 16.
            var bytes = new byte[width * height * 3];
            for (int row = 0; row < height; row++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, bytes, row * width * 3, width * 3);
            return bytes;
        }
        finally { framed.UnlockBits(data); }
    }

    /// <summary>
    /// Loads the frames, lays them out as a horizontal strip and stores it under folder. The entry
    /// records the strip's full width as frame width times frame count, with the frame height.
    /// </summary>
    internal static AnimatedPortraits.LibraryEntry ImportPortraitAnimation169(IReadOnlyList<string> paths, string folder)
    {
        var loaded = LoadPortraitAnimation169(paths);
        return new AnimatedPortraits.LibraryEntry(AnimatedPortraits.StoreStrip(AnimatedPortraits.BuildStrip(
            loaded.Frames, loaded.FrameWidth, loaded.FrameHeight), loaded.Frames.Count, folder, loaded.Name, loaded.FrameMs, loaded.Loop),
            loaded.Name, loaded.Frames.Count, loaded.FrameMs, loaded.Loop, loaded.FrameWidth * loaded.Frames.Count, loaded.FrameHeight);
    }

    /// <summary>
    /// Splits a portrait strip into the given number of equal frames; a picture that cannot be split
    /// evenly stays a single frame.
    /// </summary>
    internal static List<BitmapSource> PortraitFrames169(string path, int frames)
    {
        // The file is read into memory and decoded with OnLoad, so no file handle stays open after
        // the method returns.
        var source = BitmapDecoder.Create(new MemoryStream(File.ReadAllBytes(path)),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Example: a 250-px-wide picture asked for 3 frames fails 250 % 3, so it comes back whole
        // as one frame. Each returned bitmap is frozen, so the player can use it freely.
        if (frames < 2 || source.PixelWidth % frames != 0)
        {
            source.Freeze();
            return [source];
        }
        int width = source.PixelWidth / frames;
        var result = new List<BitmapSource>();
        for (int i = 0; i < frames; i++)
        {
            var cut = new CroppedBitmap(source, new Int32Rect(i * width, 0, width, source.PixelHeight));
            cut.Freeze();
            result.Add(cut);
        }
        return result;
    }

    /// <summary>
    /// The whole portrait library beside the map: one tile per picture with its animation played inside
    /// the tile. Returns null when cancelled.
    /// </summary>
    internal AnimatedPortraits.LibraryEntry ShowPortraitLibrary169(Window owner, string folder)
    {
        // A null folder means there is nowhere to look pictures up, so the user is told to save
        // first and the dialog does not open.
        if (folder == null)
        {
            MessageBox.Show(owner, PictureSaveFirst, PortraitLibraryTitle, MessageBoxButton.OK);
            return null;
        }
        AnimatedPortraits.LibraryEntry chosen = null;
        var window = new StudioToolWindow
        {
            Title = PortraitLibraryTitle, Owner = owner, Width = 620, Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        var root = new DockPanel { Margin = new Thickness(14) };
        window.Content = root;
        var intro = new TextBlock
        {
            Text = PortraitLibraryIntro,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);
        var tiles = new WrapPanel();
        // The scroller is added last, so the DockPanel gives it all the space below the intro
        // text.
        root.Children.Add(new ScrollViewer { Content = tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var entries = AnimatedPortraits.Library(folder, _customMapInfo);
        if (entries.Count == 0)
            tiles.Children.Add(new TextBlock { Text = PortraitLibraryEmpty, TextWrapping = TextWrapping.Wrap, Width = 520 });
        foreach (var item in entries)
        {
            var thumb = new Image { Width = 72, Height = 72, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);
            // Pictures are found by Sha in the folder. When none is found, the tile has no
            // thumbnail but can still be picked.
            var file = Fix166Events.FindPicture(item.Sha, [folder]);
            // Thumbnails are played looping whatever the entry's own loop setting.
            if (file != null) new PortraitPlayer169(thumb).Play(PortraitFrames169(file, item.Frames), item.FrameMs, true);
            var label = new StackPanel { Width = 104 };
            label.Children.Add(thumb);
            var name = new TextBlock { Text = item.Name, TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            EditorLocalization.SetPreserveText(name, true);
            label.Children.Add(name);
            label.Children.Add(new TextBlock { Text = item.Animated ? string.Format(CultureInfo.InvariantCulture, PortraitFramesFormat, item.Frames) : PortraitStillText,
                FontSize = 11, Opacity = 0.8, TextAlignment = TextAlignment.Center });
            var tile = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6),
                Tag = item, ToolTip = item.Sha };
            // Setting DialogResult closes the modal window; chosen is captured by this closure and
            // read after ShowDialog returns.
            tile.Click += (_, _) => { chosen = item; window.DialogResult = true; };
            AutomationProperties.SetName(tile, item.Name);
            tiles.Children.Add(tile);
        }
        _lastPortraitLibrary169 = window;
        // Any other way of closing the window leaves DialogResult not true, so the method returns
        // null.
        return window.ShowDialog() == true ? chosen : null;
    }

    /// <summary>
    /// Returns true when the key was used, so the caller can stop it from going further.
    /// </summary>
    private bool HandleNavigationKey(KeyEventArgs e)
    {
        if (CampaignActive || IsTextInputFocused() || _currentMap is null)
            return false;
        // Space is checked before the modifier test, so it arms panning even with modifiers held,
        // but only when the map has focus or the pointer is over it.
        if (e.Key == Key.Space && (MapScroll.IsKeyboardFocusWithin || MapScroll.IsMouseOver))
        {
            _spacePan = true;
            UpdateMapCursor();
            return true;
        }
        // The shortcuts below fire only on unmodified keys, so Ctrl or Shift combinations are left
        // to other handlers.
        if (Keyboard.Modifiers != ModifierKeys.None)
            return false;
        switch (e.Key)
        {
            case Key.F11: FocusMap_Click(this, e); return true;
            case Key.Home: FitButton_Click(this, e); return true;
            case Key.F: FocusSelection_Click(this, e); return true;
            case Key.D1 or Key.NumPad1: ActualSize_Click(this, e); return true;
            case Key.OemPlus or Key.Add: ZoomIn_Click(this, e); return true;
            case Key.OemMinus or Key.Subtract: ZoomOut_Click(this, e); return true;
            default:
                // The arrow keys scroll 64 px per press, and only while the map scroller has
                // keyboard focus, so arrows keep their normal role in other controls.
                if (!MapScroll.IsKeyboardFocusWithin)
                    return false;
                switch (e.Key)
                {
                    case Key.Left: MapScroll.ScrollToHorizontalOffset(MapScroll.HorizontalOffset - 64); return true;
                    case Key.Right: MapScroll.ScrollToHorizontalOffset(MapScroll.HorizontalOffset + 64); return true;
                    case Key.Up: MapScroll.ScrollToVerticalOffset(MapScroll.VerticalOffset - 64); return true;
                    case Key.Down: MapScroll.ScrollToVerticalOffset(MapScroll.VerticalOffset + 64); return true;
                    default: return false;
                }
        }
    }

    /// <summary>
    /// Returns true only when the caller should go on to create a new playtest window.
    /// </summary>
    private async Task<bool> PreparePlaytestWorkspaceAsync(bool campaign)
    {
        var previous = _playtestWindow;
        if (previous is null)
            return true;
        // A window of the same kind is brought forward instead of being replaced.
        if (_playtestCampaign == campaign)
        {
            previous.Activate();
            return false;
        }
        // A window of the other kind must first approve its own closing; if it refuses, nothing
        // changes and false is returned.
        if (!await previous.TryApproveCloseAsync())
            return false;
        previous.Close();
        // The field is cleared only if it still holds the closed window, so a window stored while
        // awaiting is not lost.
        if (ReferenceEquals(_playtestWindow, previous))
            _playtestWindow = null;
        return true;
    }

    private MapPlaytestWindow CreateWorkspacePlaytest(bool campaign, int[] tribes, int player, int difficulty)
    {
        var window = new MapPlaytestWindow(_gameDataDirectory,
            (folder, chosenPlayer, level, token) => CreatePlaytestMissionForWorkspaceAsync(campaign, folder, chosenPlayer, level, token),
            tribes, player, difficulty, false)
        {
            CurrentPacksReader = campaign
                ? () =>
                {
                    // The outer delegate captures the test mission path when it is called; the
                    // reader it returns loads packs from that file later, or yields none if the
                    // file is gone.
                    var path = _campaignWorkspace?.CaptureTestMission()?.SourcePath;
                    return () => path is not null && File.Exists(path)
                        ? AssetPackDependencies.Read(CustomMapFile.Load(path).Info.AssetPacks)
                        : Array.Empty<(AssetPackReference, CustomAssetPack, byte[])>();
                }
                : () => {
                    // Map playtests copy the pack references when the outer delegate runs, so
                    // edits made afterwards do not change what the returned reader reads.
                    var refs = CaptureCustomDocument().Info.AssetPacks?.ToList();
                    return () => AssetPackDependencies.Read(refs);
                }
        };
        if (campaign)
        {
            window.FollowCampaignMissionDefaults(null);
        }
        else
        {
            // Only map playtests take the pending camera, and taking it clears it.
            window.StartCamera166 = TakePendingPlaytestCamera166();
        }
        return window;
    }

    private CustomCampaignFile.Mission CreatePlaytestMission(string folder, int player, int difficulty)
        => CreatePlaytestMissionForWorkspace(CampaignActive, folder, player, difficulty);

    /// <summary>
    /// Runs the async mission creation through AwaitMapCompatibility and returns what it stored, or
    /// null if the delegate never assigned result.
    /// </summary>
    private CustomCampaignFile.Mission CreatePlaytestMissionForWorkspace(bool campaign, string folder, int player, int difficulty)
    {
        CustomCampaignFile.Mission result = null;
        AwaitMapCompatibility(async () => {
            result = await CreatePlaytestMissionForWorkspaceAsync(campaign, folder, player, difficulty, CancellationToken.None);
            return true;
        });
        return result;
    }

    private void InitializePlaytestHere166()
    {
    }

    /// <summary>
    /// Arms the start-camera pick: the next map click sets the tile where the playtest camera starts.
    /// </summary>
    private void BeginPlaytestHerePick166()
    {
        if (!MapReady166) { FeatureStatus166("Open a map in the map workspace first."); return; }
        // Any pending paste is ended before the pick is armed, so the next map click is read as
        // the camera pick.
        EndPendingPasteForPick167();
        _playtestPick166 = true;
        MapScroll.Cursor = Cursors.Cross;
        FeatureStatus166("Playtest from here · click the tile where the playtest camera should start. Escape cancels.");
    }

    /// <summary>
    /// Sets the playtest start at the tile under the pointer, or at the tile in the centre of the view
    /// when the pointer is not over the map.
    /// </summary>
    private void PlaytestHereAtPointer166()
    {
        if (!MapReady166)
            return;
        // The pointer is read in map image coordinates; the fallback translates the centre of the
        // scroll viewport into the same space.
        var pointer = Mouse.GetPosition(MapImage);
        if (TryGetMapTileAtPoint(pointer.X, pointer.Y, out var x, out var y))
            PlaytestHereAt166(x, y);
        else if (TryGetMapTileAtPoint(
            MapScroll.TranslatePoint(new Point(MapScroll.ViewportWidth / 2, MapScroll.ViewportHeight / 2), MapImage).X,
            MapScroll.TranslatePoint(new Point(MapScroll.ViewportWidth / 2, MapScroll.ViewportHeight / 2), MapImage).Y,
            out x, out y))
            PlaytestHereAt166(x, y);
        // Otherwise it is a no-op.
    }

    internal void PlaytestHereAt166(int x, int y)
    {
        // Pick mode is left and the cursor reset before the null-map check, so the pick ends even
        // when no map is loaded.
        _playtestPick166 = false;
        UpdateMapCursor();
        if (_currentMap is null)
            return;
        // A game older than 1.12.166 starts the playtest at the map's own start view.
        var mapGameVersion = MapPlaytestWindow.GameVersion166(_gameDataDirectory);
        // The note is added only when the game version is known and lower; an unknown version adds
        // nothing.
        var versionNote = mapGameVersion is not null && mapGameVersion < Fix166MapFeatures.PlaytestCameraNative
            ? " This game is older than 1.12.166: the playtest starts at the map's start view."
            : "";
        // An already-open map playtest window takes the camera for its next run.
        if (_playtestWindow is not null && !_playtestCampaign)
        {
            // An open map playtest window gets the camera directly and no pending state is stored;
            // an open campaign window is skipped.
            _playtestWindow.StartCamera166 = (x, y);
            _playtestWindow.Activate();
            FeatureStatus166($"The playtest window is open: choose Run latest edits to start with the camera on {x},{y}.{versionNote}");
            return;
        }
        _pendingPlaytestCamera166 = (x, y);
        // The pending camera is tied to this document generation and expires after two minutes, so
        // a later or unrelated playtest ignores it.
        _pendingPlaytestScope166 = (_mapDocumentGeneration, DateTime.UtcNow.AddMinutes(2));
        FeatureStatus166($"Playtest from {x},{y}.{versionNote}");
        PlaytestDocument_Click(this, new RoutedEventArgs());
    }

    internal List<string> LastExportCoopNotes172 { get; private set; }
}
