/*
 * Builds the artwork tab of the asset pack studio in code. The tab has a toolbar, a preview
 * viewport that accepts dropped image files, a scrolling side panel of artwork, HD, animation,
 * alignment and sprite sheet tools, and a horizontal pose thumbnail strip. Fix166Assets flags
 * decide whether some controls are added at all. Most display toggles only call ShowFrame, while a
 * pose-group change first commits the pending artwork draft and then rebinds the poses.
 * AdvancePreview moves playback forward by ticks, while ApplyLoopTiming and AlignArtworkFeet write
 * into the shared draft state and offset fields before handing off to CommitArtworkDraft or
 * ApplyPivot.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Forms = System.Windows.Forms;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window {
    /// <summary>
    /// Lays out a three-row, two-column grid: the toolbar spans the top, the viewport and a
    /// 230-pixel side panel share the middle, and a 112-pixel thumbnail strip spans the bottom. The
    /// root grid is returned for the caller to host.
    /// </summary>
    UIElement BuildArtworkWorkspace() {
        var layout = new Grid { Margin = new Thickness(12) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(112) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 9) };
        Grid.SetColumnSpan(actions, 2);
        layout.Children.Add(actions);
        _play.Content = "Play";
        actions.Children.Add(_play);
        actions.Children.Add(_previewMode);
        // The game-phase toggle is only added when GameTiming is on, and AdvancePreview checks the
        // same flag before reading it.
        if (Fix166Assets.GameTiming) {
            _gamePhase.ToolTip = GamePhaseTip;
            actions.Children.Add(_gamePhase);
        }
        // Stopping playback redraws with ShowFrame(true), the same argument used after a
        // pose-group change, while the plain display toggles below pass false.
        _play.Unchecked += (_, _) => ShowFrame(true);
        // Both step buttons wrap around the ends of the strip; see StepArtwork.
        AddButton(actions, "◀", () => StepArtwork(-1));
        AddButton(actions, "▶", () => StepArtwork(1));
        actions.Children.Add(_poseGroup);
        actions.Children.Add(_previewZoom);

        _artworkViewport.Content = _preview;
        var viewportHost = new Border {
            Background = new SolidColorBrush(Color.FromRgb(21, 28, 21)),
            BorderBrush = (Brush)FindResource("StudioBorder"), BorderThickness = new Thickness(1),
            Child = _artworkViewport, Margin = new Thickness(0, 0, 10, 8), AllowDrop = true
        };
        Grid.SetRow(viewportHost, 1);
        layout.Children.Add(viewportHost);
        // A copy effect is offered only for file drops, so any other dragged data is refused.
        viewportHost.DragOver += (_, e) => {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        // Every dropped path is checked before the import starts, so one unsupported file rejects
        // the whole drop. The listed I/O, format, argument, access and overflow errors go to the
        // status bar. Other exception types are not caught here.
        viewportHost.Drop += async (_, e) => {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) try {
                if (paths.Any(p => !AssetImageImporter.IsSupported(p))) throw new InvalidDataException("Drop PNG, JPEG, BMP, GIF, TIFF or WebP frames here.");
                await ImportArtworkFilesAsync(paths);
            } catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or OverflowException) { _status.Text = error.Message; }
        };

        var side = new StackPanel();
        var scroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        Grid.SetColumn(scroll, 1);
        layout.Children.Add(scroll);
        side.Children.Add(new TextBlock { Text = "ARTWORK", Foreground = (Brush)FindResource("StudioAccent"), FontWeight = FontWeights.SemiBold });
        side.Children.Add(_artworkInfo);
        side.Children.Add(_poseInheritance);
        side.Children.Add(_collision);
        side.Children.Add(_mirror);
        side.Children.Add(_onion);
        side.Children.Add(_previewBackground);
        side.Children.Add(_footprintInfo);
        var importButtons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        side.Children.Add(importButtons);
        AddButton(importButtons, "Import artwork…", ImportArtwork);
        AddButton(importButtons, "Paint frames…", PaintFrames);
        AddButton(importButtons, "Export frame…", ExportFrame);
        if (Fix166Assets.AssetTools) {
            AddButton(importButtons, "Export as PNG folder…", () => ExportAssetFolder());
            AddAsyncButton(importButtons, "Import Aseprite…", () => ImportAsepriteAsync());
        }
        AddButton(importButtons, "Restore pose", RestoreFrame);

        var hd = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        side.Children.Add(new Expander { Header = "HD artwork (game HD view)", IsExpanded = true, Content = hd });
        hd.Children.Add(_hdInfo);
        hd.Children.Add(_hdSide);
        if (Fix166Assets.Pack166) hd.Children.Add(BuildHdV12());
        var hdButtons = new WrapPanel();
        hd.Children.Add(hdButtons);
        AddButton(hdButtons, "Add HD artwork…", AddHdArtwork);
        AddButton(hdButtons, "Make HD from pixels", MakeHdFromPixels);
        hdButtons.Children.Add(_removeHd);
        AddButton(hdButtons, "Export HD PNG…", () => ExportFrameHd());
        if (Fix166Assets.AssetTools) AddAsyncButton(hdButtons, "Attach HD folder…", () => AttachHdFolderAsync());
        hd.Children.Add(new TextBlock { Text = AddHdManyHint, TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 4), ToolTip = StudioButtonTip("Add HD artwork…") });
        hd.Children.Add(BuildAutoHdControls());
        // Guarded like AddButton's buttons: committing the offsets or the form can refuse with a message.
        _removeHd.Click += (_, _) => RunGuarded(_removeHd, RemoveHdArtwork);
        hd.Children.Add(new TextBlock { Text = "HD artwork is 4x the frame. Import folder… and Import sheet as pose animation… can also take HD images and make the Classic frames from them. Make HD from pixels upscales the Classic frame (4x pixel-art upscale).", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("StudioMuted"), Margin = new Thickness(0, 4, 0, 0) });

        var wizard = new WrapPanel();
        side.Children.Add(new Expander { Header = "Detailed import options", Content = wizard });
        AddButton(wizard, "Import images…", ImportFrames);
        AddButton(wizard, "Import pose animation…", ImportLoop);
        var animation = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        side.Children.Add(new Expander { Header = "Animation loop", IsExpanded = true, Content = animation });
        animation.Children.Add(Field("Ticks per frame · 55 ms", _animationTicks));
        AddButton(animation, "Import pose animation…", ImportLoop);
        AddButton(animation, "Apply timing", ApplyLoopTiming);
        animation.Children.Add(_loopScrub);
        if (Fix166Assets.Pack166) {
            animation.Children.Add(BuildLoopPhase());
        }
        var alignment = new StackPanel();
        side.Children.Add(new Expander { Header = "Alignment · drag artwork around gold anchor", Content = alignment });
        alignment.Children.Add(_linkMirrorAlignment);
        AddButton(alignment, "Feet / foundation to ground", SnapArtworkToGround);
        if (Fix166Assets.MirrorRule) {
            AddButton(alignment, "Update mirror links", () => UpdateLegacyMirrorLinks());
            alignment.Children.Add(_showMirrorAxis);
            _showMirrorAxis.Checked += (_, _) => ShowFrame(false);
            _showMirrorAxis.Unchecked += (_, _) => ShowFrame(false);
        }
        var nudges = new WrapPanel(); alignment.Children.Add(nudges);
        nudges.Children.Add(Field("Left", _pivotX)); nudges.Children.Add(Field("Top", _pivotY));
        nudges.Children.Add(Field("Flipped left", _flipX)); nudges.Children.Add(Field("Flipped top", _flipY));
        alignment.Children.Add(_alignLoop);
        AddButton(alignment, "Apply offsets", ApplyPivot); AddButton(alignment, "Center / feet", AlignArtworkFeet);
        var sheet = new StackPanel();
        side.Children.Add(new Expander { Header = "Sprite sheets", Content = sheet });
        var sheetFields = new WrapPanel(); sheet.Children.Add(sheetFields);
        sheetFields.Children.Add(Field("Cell width", _cellWidth)); sheetFields.Children.Add(Field("Height", _cellHeight));
        AddButton(sheet, "Import sheet…", ImportSheet); AddButton(sheet, "Export template…", ExportSheet);
        if (Fix166Assets.AssetTools) sheet.Children.Add(BuildSheetSlicer());
        side.Children.Add(BuildArtTools082());
        side.Children.Add(BuildRecolour084());
        if (Fix166Assets.Pack166) { _recolourRegister.ToolTip = RecolourRegisterTip; side.Children.Add(_recolourRegister); }
        side.Children.Add(new TextBlock {
            Text = "Drop images to import them as poses from the selected one on. Drag the sprite around the gold anchor to align it. " +
                   "Green marks native collision. Death & corpse contains falling and destruction artwork; " +
                   "unedited poses inherit original art.",
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("StudioMuted"), Margin = new Thickness(0, 14, 0, 0)
        });

        // Items are laid out left to right in a virtualizing panel. The vertical scroll bar is
        // disabled below, so the strip only scrolls sideways.
        var strip = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
        strip.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
        _frames.ItemsPanel = new ItemsPanelTemplate(strip);
        // Each thumbnail binds to the item's Label and Thumbnail. Nearest-neighbour scaling keeps
        // small pixel art sharp at 52 pixels high.
        _frames.ItemTemplate = (DataTemplate)XamlReader.Parse("""
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Width='82' ToolTip='{Binding Label}'>
<Image Source='{Binding Thumbnail}' Height='52' Stretch='Uniform' RenderOptions.BitmapScalingMode='NearestNeighbor'/>
<TextBlock Text='{Binding Label}' FontSize='10' TextWrapping='Wrap' MaxHeight='29' TextTrimming='CharacterEllipsis'/></StackPanel></DataTemplate>
""");
        _frames.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        _frames.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        Grid.SetRow(_frames, 2); Grid.SetColumnSpan(_frames, 2); layout.Children.Add(_frames);
        _previewZoom.SelectionChanged += (_, _) => ShowFrame(false);
        _collision.Checked += (_, _) => ShowFrame(false); _collision.Unchecked += (_, _) => ShowFrame(false);
        _previewBackground.SelectionChanged += (_, _) => ShowFrame(false);
        _mirror.Checked += (_, _) => ShowFrame(false); _mirror.Unchecked += (_, _) => ShowFrame(false);
        _onion.Checked += (_, _) => ShowFrame(false); _onion.Unchecked += (_, _) => ShowFrame(false);
        // The current draft is committed before switching. If that commit throws
        // InvalidDataException, the selection is put back to _lastPoseGroup while _binding is set,
        // so this handler skips the revert. _lastPoseGroup is only updated after a successful
        // commit.
        _poseGroup.SelectionChanged += (_, _) => {
            if (!_binding) try {
                CommitArtworkDraft();
                _lastPoseGroup = _poseGroup.SelectedIndex;
                _previewTicks = 0;
                BindPoses(0);
                ShowFrame(true);
            } catch (InvalidDataException error) {
                _status.Text = error.Message;
                _binding = true;
                _poseGroup.SelectedIndex = _lastPoseGroup;
                _binding = false;
            }
        };
        _artworkViewport.SizeChanged += (_, _) => ShowFrame(false);
        _loopScrub.ValueChanged += LoopScrubChanged;
        // Focusing any offset field stops playback, so the frame being edited stays on screen.
        foreach (var field in new[] { _pivotX, _pivotY, _flipX, _flipY }) field.PreviewGotKeyboardFocus += (_, _) => _play.IsChecked = false;
        BindArtworkWorkflow();
        RenderOptions.SetBitmapScalingMode(_preview, BitmapScalingMode.NearestNeighbor);
        return layout;
    }

    /// <summary>
    /// Chooses a slot's thumbnail in this order: the first frame of that slot's clip, then the
    /// first loose frame with that slot, then the retail sprite found through the pack's template.
    /// A clip with no frames also falls through to the loose frames.
    /// </summary>
    BitmapSource? PoseThumbnail(CustomAssetPack.Definition a, int slot) {
        var clip = a.Clips.FirstOrDefault(c => c.Slot == slot);
        var candidate = clip?.Frames.FirstOrDefault() ?? a.Frames.FirstOrDefault(f => f.Slot == slot);
        return candidate is null ? RetailThumbnail(CustomAssetPack.SpriteIndex(a.Template, slot)) : ThumbnailImage(candidate);
    }

    /// <summary>
    /// Stops playback and resets the tick count before moving, so the stepped-to frame is shown
    /// from its start.
    /// </summary>
    void StepArtwork(int direction) {
        if (_frames.Items.Count == 0) return;
        _play.IsChecked = false; _previewTicks = 0;
        // Count is added before the modulo to keep the index non-negative. With 5 items, stepping
        // back from 0 gives (0 - 1 + 5) % 5 = 4. Stepping forward with nothing selected (-1) gives
        // (-1 + 1 + 5) % 5 = 0.
        _frames.SelectedIndex = (_frames.SelectedIndex + direction + _frames.Items.Count) % _frames.Items.Count;
        _frames.ScrollIntoView(_frames.SelectedItem);
    }

    void AdvancePreview() {
        if (!_play.IsChecked.GetValueOrDefault() || _frames.Items.Count == 0 || !_frames.IsVisible) return;

        // PreviewSteps gives how many ticks to advance on this call. Zero means there is nothing
        // to do.
        int steps = PreviewSteps();
        if (steps == 0) return;
        // In pose mode with game phase on, the tick count is derived from the wall clock (elapsed
        // milliseconds divided by the tick length) together with the ticks counted on this slot.
        // Switching slot restarts the per-slot count at 0.
        if (Fix166Assets.GameTiming && _gamePhase.IsChecked.GetValueOrDefault() && _previewMode.SelectedIndex == 0) {
            if (_posePreviewSlot != SelectedSlot) { _posePreviewSlot = SelectedSlot; _posePreviewTicks = 0; }
            else _posePreviewTicks += steps;
            _previewTicks = PhasedPreviewTicks((int)(_previewClock.ElapsedMilliseconds / Fix166Events.TickMilliseconds), _posePreviewTicks);
            ShowFrame(false);
            return;
        }
        // Otherwise each step adds one tick. In pose mode (index 0), only the last step redraws,
        // so several catch-up ticks cost a single redraw.
        for (int s = 0; s < steps; s++) {
            _previewTicks++;
            if (_previewMode.SelectedIndex == 0) {
                if (s == steps - 1) {
                    // A play-once clip is held on its final tick. For example, frames of 4 and 6
                    // ticks sum to 10, so _previewTicks stops at 9. Max(1, …) keeps a clip with no
                    // ticks at 0.
                    if (Fix166Assets.Pack166 && SelectedClip is { Once: true } clip)
                        _previewTicks = Math.Min(_previewTicks, Math.Max(1, clip.Frames.Sum(f => f.Ticks)) - 1);
                    ShowFrame(false);
                }
            } else if (_previewTicks % 3 == 0) {
                _frames.SelectedIndex = (_frames.SelectedIndex + 1) % _frames.Items.Count;
                _frames.ScrollIntoView(_frames.SelectedItem);
            }
        }
    }

    /// <summary>
    /// Both checks run before any state changes, so a rejected value leaves the draft untouched.
    /// The accepted range is 1–120 ticks, and the selected slot must already have a clip.
    /// </summary>
    void ApplyLoopTiming() {
        if (!int.TryParse(_animationTicks.Text, out int ticks) || ticks is < 1 or > 120)
            throw new InvalidDataException("Frame ticks must be 1–120.");
        if (Selected?.Clips.FirstOrDefault(c => c.Slot == SelectedSlot) is null)
            throw new InvalidDataException("Import a pose animation first.");
        // When no offset or timing edit is pending, the selected asset and frame become the draft
        // target. This makes the commit apply to what is on screen now rather than to an earlier
        // target.
        if (!_artworkOffsetsDirty && !_artworkTimingDirty) {
            _artworkDraftAsset = Selected;
            _artworkDraftFrame = Frame();
        }
        _artworkTimingDirty = true;
        CommitArtworkDraft();
        ShowFrame(false);
    }

    /// <summary>
    /// Fills all four offset fields and applies them. With MirrorRule, left and top come from
    /// StudioAnchor, and the flipped left is derived from the frame width. Otherwise a 32 by 40
    /// frame gets -16 for both left fields and 16 - 40 = -24 for both top fields.
    /// </summary>
    void AlignArtworkFeet() {
        if (Frame() is not { } frame) return;
        var fields = new[] { _pivotX, _pivotY, _flipX, _flipY };
        // The old field texts and dirty flag are captured so a refused ApplyPivot can be undone.
        var previousFields = fields.Select(box => box.Text).ToArray();
        var previousDirty = _artworkOffsetsDirty;
        if (Fix166Assets.MirrorRule) {
            var anchor = StudioAnchor(frame);
            _pivotX.Text = anchor.X.ToString();
            _flipX.Text = Fix166Assets.LinkedFlippedX(frame.Width, anchor.X).ToString();
            _pivotY.Text = _flipY.Text = anchor.Y.ToString();
        } else {
            _pivotX.Text = _flipX.Text = (-frame.Width / 2).ToString();
            _pivotY.Text = _flipY.Text = (16 - frame.Height).ToString();
        }
        // If ApplyPivot throws, the earlier texts are written back while _artworkFieldsBinding is
        // set, and the dirty flag is restored. The exception is then rethrown so the caller still
        // reports it.
        try { ApplyPivot(); }
        catch {
            _artworkFieldsBinding = true;
            for (int i = 0; i < fields.Length; i++) fields[i].Text = previousFields[i];
            _artworkFieldsBinding = false;
            _artworkOffsetsDirty = previousDirty;
            throw;
        }
    }
}
