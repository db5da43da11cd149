/*
 * Shows the selected asset's artwork and loop state in the editor and resolves which pack sound
 * applies to it. UpdateArtworkInfo syncs the loop scrubber to the running preview tick count and
 * writes the size, timing and HD notes. DrawArtworkPreview renders the frame, with any valid draft
 * offsets, onto a grid or transparency background and freezes the result into the preview image.
 * The origin, zoom and canvas size from the last non-drag render are cached so a drag can reuse
 * them. The audio helpers prefer a sound tied to the selected asset over a pack-wide one.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using WpfControls = System.Windows.Controls;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio
{
    private void UpdateArtworkInfo(CustomAssetPack.Frame f)
    {
        UpdatePoseInheritance();
        CustomAssetPack.Clip? loop = Selected?.Clips.FirstOrDefault(c => c.Slot == SelectedSlot);
        // Marks the slider writes below as coming from code; the flag is cleared straight after
        // the value is set.
        _scrubBinding = true;
        // With no loop the scrubber is disabled and its maximum is 0; otherwise it spans frame
        // indexes 0 to count minus 1.
        _loopScrub.IsEnabled = loop != null; _loopScrub.Maximum = Math.Max(0, (loop?.Frames.Count ?? 1) - 1); int frame = 0;
        if (loop != null)
        {
            // Wraps the tick counter into one loop, then steps through frames by their tick
            // lengths: ticks 3, 2, 4 with counter 16 gives 7, then 4 after frame 0, 2 after frame
            // 1, landing on frame 2.
            int ticks = _previewTicks % loop.Frames.Sum(x => x.Ticks);
            while (frame < loop.Frames.Count - 1 && ticks >= loop.Frames[frame].Ticks) ticks -= loop.Frames[frame++].Ticks;
        }
        _loopScrub.Value = frame;
        _scrubBinding = false;
        // Loop length is total ticks times 55 ms, so 9 ticks reads as 495 ms.
        _artworkInfo.Text = PoseLabel(Selected?.Template ?? 1, SelectedSlot) + " · " + f.Width + " × " + f.Height + " px" + (loop == null ? "" : Fix166Assets.GameTiming ? LoopTimingText(loop, frame) : "\nFrame " + (frame + 1) + "/" + loop.Frames.Count + " · " + loop.Frames.Sum(x => x.Ticks) * 55 + " ms loop");
        // The original-art note is added only when the frame belongs to the selected asset and
        // matches the original frame.
        _hdInfo.Text = (f.Hd == null ? "No HD artwork: the HD view shows the Classic frame." : "HD artwork: " + f.Hd.Width + " × " + f.Hd.Height + " px (4x)") + (Selected != null && (Selected.Frames.Contains(f) || Selected.Clips.Any(c => c.Frames.Contains(f))) && FrameIdenticalToOriginal(f) ? "\nSame pixels and placement as the original frame: the game keeps its own HD art for it, so HD artwork here is not used. Change the pixels to use your own HD art." : "");
        _removeHd.IsEnabled = f.Hd != null; ShowHdSide(f);
        if (Fix166Assets.Pack166) BindV12Controls();
    }
    private void DrawArtworkPreview(CustomAssetPack.Frame f)
    {
        // Kept so the onion skin finds the real frame's position in the loop even after f is
        // swapped for a draft copy.
        CustomAssetPack.Frame original = f;
        // Draft offsets are previewed only for the same asset and slot with all four fields in
        // range; otherwise the stored offsets are drawn and the draft text is left alone.
        if (_artworkOffsetsDirty && ReferenceEquals(_artworkDraftAsset, Selected) && _artworkDraftFrame?.Slot == f.Slot &&
            int.TryParse(_pivotX.Text, out int draftX) && draftX is >= -512 and <= 512 &&
            int.TryParse(_pivotY.Text, out int draftY) && draftY is >= -512 and <= 512 &&
            int.TryParse(_flipX.Text, out int draftFlipX) && draftFlipX is >= -512 and <= 512 &&
            int.TryParse(_flipY.Text, out int draftFlipY) && draftFlipY is >= -512 and <= 512)
        { f = CandidateFrame(f); f.X = draftX; f.Y = draftY; f.FlippedX = draftFlipX; f.FlippedY = draftFlipY; }
        else if (_artworkOffsetsDirty && ReferenceEquals(_artworkDraftAsset, Selected) && _artworkDraftFrame?.Slot == f.Slot)
            _status.Text = "Offsets must be -512 to 512 pixels. Preview shows the last valid alignment; your draft is kept.";
        // Scenery is measured with template 1's footprint.
        MapPoint[] footprint = MapStartLocations.Footprint(CustomAssetPack.IsScenery(Selected?.Template ?? 1) ? 1 : Selected?.Template ?? 1, new MapPoint(0, 0)).ToArray();
        // Bounds cover the origin, the sprite and the 32 px footprint cells: left -10, width 40
        // and one cell give minX -10 and maxX 32, a 42 px span.
        bool mirror = _mirror.IsChecked == true; int left = mirror ? f.FlippedX : f.X, top = mirror ? f.FlippedY : f.Y, minX = Math.Min(0, left), minY = Math.Min(0, top), maxX = Math.Max(left + f.Width, (footprint.Max(c => c.X) + 1) * 32), maxY = Math.Max(top + f.Height, (footprint.Max(c => c.Y) + 1) * 32);
        double viewportWidth = Math.Max(260, _artworkViewport.ViewportWidth), viewportHeight = Math.Max(180, _artworkViewport.ViewportHeight);
        // Any index other than 1 to 3 fits the bounds with a 24 px margin per side, capped at 4x.
        double zoom = _previewZoom.SelectedIndex switch { 1 => 1, 2 => 2, 3 => 4, _ => Math.Min(4, Math.Min((viewportWidth - 48) / (maxX - minX), (viewportHeight - 48) / (maxY - minY))) };
        int width = (int)Math.Max(viewportWidth, (maxX - minX) * zoom + 48), height = (int)Math.Max(viewportHeight, (maxY - minY) * zoom + 48);
        // Centres the content: a 260 px canvas, 42 px span at 4x gives 46, plus 40 for minX, so
        // the anchor sits at 86.
        double ax = (width - (maxX - minX) * zoom) / 2 - minX * zoom, ay = (height - (maxY - minY) * zoom) / 2 - minY * zoom;
        // During a drag the cached layout is reused so the canvas does not re-centre under the
        // pointer.
        if (_artworkDragging) { ax = _artworkOrigin.X; ay = _artworkOrigin.Y; zoom = _artworkZoom; width = (int)_artworkRenderSize.Width; height = (int)_artworkRenderSize.Height; }
        else { _artworkOrigin = new Point(ax, ay); _artworkZoom = zoom; _artworkRenderSize = new Size(width, height); }
        DrawingGroup group = new() { ClipGeometry = new RectangleGeometry(new Rect(0, 0, width, height)) };
        using (DrawingContext d = group.Open())
        {
            d.DrawRectangle(new SolidColorBrush(Color.FromRgb(24, 32, 24)), null, new Rect(0, 0, width, height));
            if (_previewBackground.SelectedIndex == 1) d.DrawRectangle(ArtworkTransparencyBrush, null, new Rect(0, 0, width, height));
            else if (_previewBackground.SelectedIndex == 0) { Pen gridPen = new(new SolidColorBrush(Color.FromRgb(47, 62, 43)), 1); for (double x = ax % (32 * zoom); x < width; x += 32 * zoom) d.DrawLine(gridPen, new Point(x, 0), new Point(x, height)); for (double y = ay % (32 * zoom); y < height; y += 32 * zoom) d.DrawLine(gridPen, new Point(0, y), new Point(width, y)); }
            // Draws the previous loop frame at 22% opacity, wrapping from the first frame to the
            // last.
            if (_onion.IsChecked == true) { CustomAssetPack.Clip? previewLoop = Selected?.Clips.FirstOrDefault(c => c.Slot == SelectedSlot); if (previewLoop != null) { int index = previewLoop.Frames.IndexOf(original); Draw(d, previewLoop.Frames[(index + previewLoop.Frames.Count - 1) % previewLoop.Frames.Count], 0.22, mirror, ax, ay, zoom); } }
            Draw(d, f, 1, mirror, ax, ay, zoom);
            if (_collision.IsChecked == true) foreach (var c in footprint) d.DrawRectangle(new SolidColorBrush(Color.FromArgb(28, 180, 240, 130)), new Pen(Brushes.LightGreen, 1), new Rect(ax + c.X * 32 * zoom, ay + c.Y * 32 * zoom, 32 * zoom, 32 * zoom));
            // Gold cross marks the anchor point at (ax, ay).
            Pen originPen = new(Brushes.Gold, 1); d.DrawLine(originPen, new Point(ax - 7, ay), new Point(ax + 7, ay)); d.DrawLine(originPen, new Point(ax, ay - 7), new Point(ax, ay + 7));
            // Dashed line half a cell right of the anchor, shown only for templates below 26.
            if (Fix166Assets.MirrorRule && _showMirrorAxis?.IsChecked == true && (Selected?.Template ?? 1) < 26)
                d.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 215, 0)), 1) { DashStyle = DashStyles.Dash }, new Point(ax + 16 * zoom, 0), new Point(ax + 16 * zoom, height));
        }
        group.Freeze(); ImageSource image = new DrawingImage(group); image.Freeze(); _preview.Source = image;
    }

    /// <summary>
    /// The retail bank is read from disk once and then cached.
    /// </summary>
    TrwBank OriginalAudioBank() => _retailAudioBank ??= new(File.ReadAllBytes(_retailSoundBankPath!));
    /// <summary>Scenery/effects keep their inherited sounds separate from player action sounds.</summary>
    bool SceneryAudio => Selected != null && CustomAssetPack.IsScenery(Selected.Template);
    SoundActionRow? SoundAction => _sounds.SelectedItem as SoundActionRow;
    /// <summary>
    /// A sound tied to the selected asset wins; pack-wide sounds with no asset are the fallback,
    /// except for scenery.
    /// </summary>
    CustomAssetPack.Sound? EffectiveSound(int resource) => _pack.Sounds.FirstOrDefault(s => s.Asset == Selected?.Id && s.Asset != null && s.Resource == resource) ?? (SceneryAudio ? null : _pack.Sounds.FirstOrDefault(s => s.Asset == null && s.Resource == resource));
}
