/*
 * Imports pictures into the selected interface artwork as Classic palette-indexed pixels, with
 * optional HD RGBA artwork at 4x. It also exports either form as PNG and builds pack snapshots for
 * live sending, with any unsaved stroke applied. Image decoding and palette conversion run on a
 * worker through Task.Run. Each async import captures the selection before the await and drops its
 * result if the selection changed in the meantime. The frame helpers store painted frames for a
 * slot either as a single frame or as a multi-frame clip, raising the pack version as needed. They
 * also pick the preview frame of a clip from an elapsed tick count and bind the pivot and timing
 * fields without overwriting an edit in progress.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using SkiaSharp;
using System.Windows.Threading;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Setting hd forces 4x HD artwork, and chosen skips the file dialog. The method returns
    /// silently when nothing is selected, no size is known or the dialog is cancelled. A successful
    /// import always yields Classic pixels, while HD art comes from the picture itself or from the
    /// automatic HD pass.
    /// </summary>
    private async void ImportInterfaceImage(bool hd, string chosen = null)
    {
        if (_uiSelected < 0) return;
        var size = InterfaceSize(-2);
        if (size is null) return;
        (int w, int h) = size.Value;
        // An HD request is refused for artwork where InterfaceTakesHd is false, and the status
        // text explains why.
        if (hd && !InterfaceTakesHd(_uiSelected))
        {
            _status.Text = "This artwork uses its pixels in the HD view."; return;
        }
        string path;
        if (chosen is not null) path = chosen;
        else
        {
            OpenFileDialog d = new() { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
            if (d.ShowDialog(this) != true) return;
            path = d.FileName;
        }
        // The selection, the target and the view flags are read on the UI thread before the await,
        // so the worker lambda reads no controls and the result can be checked against key and
        // target afterwards.
        int key = _uiSelected, target = _uiTarget.SelectedIndex;
        // teamFromClassic follows UiSprites and decides both the team-colour mode and whether the
        // Classic pixels are handed to the HD art; cursor covers both the cursor and menu views
        // for the automatic HD pass.
        bool icons = UiIcons, teamFromClassic = UiSprites, cursor = UiCursors || UiMenus;
        bool autoHd = ArtworkScaling.AutoHd && InterfaceTakesHd(key);
        try
        {
            _status.Text = "Converting the image…";
            var palette = _palette;
            // When no original pixels exist, a zero-filled w × h buffer is used, so the
            // see-through restoration below writes index 0.
            var original = OriginalInterface(key) ?? new byte[w * h];
            var (classic, hdArt, wroteHd, fitted) = await Task.Run(() =>
            {
                var source = AssetImageImporter.Read(path);
                // HD is written when it was requested, or when automatic HD applies and
                // ArtworkScaling.Scale reports the picture at 4x; factor then makes the target 4w
                // × 4h, e.g. 128 × 96 for a 32 × 24 artwork.
                bool writeHd = hd || (autoHd && ArtworkScaling.Scale(source, w, h) == 4);
                int factor = writeHd ? 4 : 1;
                // A picture whose aspect differs from the artwork is fitted inside with padding
                // rather than stretched; otherwise it is resized straight to the target size.
                bool boxShape = ArtworkScaling.AspectDiffers(source.PixelWidth, source.PixelHeight, w, h);
                var pixels = boxShape
                    ? ArtworkScaling.FitPadded(source, w * factor, h * factor)
                    : StraightRgba(ReadSized(source, w * factor, h * factor));
                // The converter's own AutoHd is switched off because automatic HD is produced
                // separately below, from the final Classic pixels.
                var converter = new IndexedSpriteConverter(palette, ArtworkScaling.Shadow,
                    teamFromClassic ? ArtworkScaling.Team : TeamColourMode.Frame,
                    ArtworkScaling.DitherFor(false)) { AutoHd = false };
                byte[] pal;
                CustomAssetPack.InterfaceHd art = null;
                if (writeHd)
                {
                    // Not converted as an opaque texture, so see-through parts come out as index 0.
                    pal = converter.ClassicFromHd(pixels, w, h, false, out bool[] teamPixels);
                    // Pixels in the HD shadow mask become fully transparent in the HD RGBA, with
                    // all four bytes at p * 4 set to zero.
                    if (teamPixels is not null)
                        for (int p = 0; p < teamPixels.Length; p++)
                            if (teamPixels[p])
                                pixels[p * 4] = pixels[p * 4 + 1] = pixels[p * 4 + 2] = pixels[p * 4 + 3] = 0;
                    // FromRgba receives the Classic dimensions w and h while pixels holds the 4w ×
                    // 4h image, with shadow-mask pixels already cleared.
                    art = CustomAssetPack.InterfaceHd.FromRgba(pixels, w, h, teamFromClassic ? pal : null);
                }
                else pal = converter.ClassicPixels(BgraOf(pixels), w, h);
                // Where the imported image is see-through, keep the original pixel
                // instead of clearing it.
                if (!icons)
                    for (int p = 0; p < pal.Length; p++)
                        if (pal[p] <= 1)
                            pal[p] = original[p];
                // Automatic HD is made after the originals were restored into see-through pixels,
                // so it matches what Classic will show; it can come back null.
                if (!writeHd && autoHd)
                    art = AutoHdArt.ForInterface(pal, w, h, palette.Colors, teamFromClassic, cursor);
                return (pal, art, writeHd, boxShape);
            });
            // The UI stayed responsive during conversion, so another artwork or target may now be
            // selected; committing then would write into the wrong frame, so the result is
            // dropped.
            if (_uiSelected != key || _uiTarget.SelectedIndex != target)
            {
                _status.Text = "The selection changed during conversion. Import again for the intended frame.";
                return;
            }
            string fit = fitted
                ? "\nThe image has another shape than the artwork, so it was fitted inside without stretching and the rest was left transparent."
                : "";
            // HD kept from the picture is reported with its 4x size; e.g. a 32 × 24 artwork
            // reports 128 × 96.
            if (wroteHd)
            {
                CommitInterface(classic, hdArt, true,
                    $"HD image imported: kept as HD artwork ({w * 4} × {h * 4}) and made the Classic pixels from it." + fit);
                return;
            }
            // In this branch hdArt can only come from the automatic HD pass.
            if (hdArt is not null)
                CommitInterface(classic, hdArt, true,
                    "Image imported and converted to the game palette. HD artwork was made from it automatically (4x upscale)." + fit);
            else
                CommitInterface(classic, null, false, "Image imported and converted to the game palette." + fit);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException or InvalidOperationException)
        {
            // Only the listed file, format and conversion exceptions are shown in the status bar;
            // any other exception propagates out of this async void handler.
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Swaps bytes 0 and 2 of each 4-byte pixel in a cloned array, turning RGBA into BGRA, so the
    /// caller's array is left unchanged; e.g. red (255, 0, 0, 255) becomes (0, 0, 255, 255).
    /// </summary>
    private static byte[] BgraOf(byte[] rgba)
    {
        byte[] bgra = (byte[])rgba.Clone();
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        return bgra;
    }

    /// <summary>
    /// True only when the pack's custom pixels for key exactly equal the original. It is false for
    /// a negative key, in the cursor view, or when either array is missing. AddInterfaceHd uses it
    /// to warn that the game keeps its own HD art.
    /// </summary>
    private bool InterfaceIdentical(int key)
    {
        if (key < 0 || UiCursors) return false;
        byte[] current = CustomInterfacePixels(key);
        if (current is null) return false;
        byte[] original = OriginalInterface(key);
        return original is not null && original.AsSpan().SequenceEqual(current);
    }

    /// <summary>Writes the current artwork as an RGBA PNG at the HD size (4x):
    /// this pack's HD artwork where there is some, otherwise automatic HD made
    /// from the pixels.</summary>
    internal string ExportInterfaceHd(string chosen = null)
    {
        // Returns the written path, or null when there is nothing to export or the dialog is
        // cancelled.
        byte[] current = CurrentInterfacePixels();
        var size = InterfaceSize(-2);
        if (current is null || size is null) return null;
        (int w, int h) = size.Value;
        // bytes is the RGBA length of the 4x image: w·h pixels times 16 (4 × 4 scale) times 4
        // bytes. For example, 32 × 24 gives 49,152.
        int bytes = w * h * 16 * 4;
        byte[] art = CustomInterfaceHd(_uiSelected);
        byte[] rgba;
        string source;
        // Stored HD art is used only if it is at least that long; any bytes past the image are cut
        // off by the span copy.
        if (art is not null && art.Length >= bytes)
        {
            rgba = art.AsSpan(0, bytes).ToArray();
            source = "this pack's HD artwork";
        }
        else
        {
            // Without usable stored art, the 4x image is generated from the current Classic pixels
            // by AutoInterfaceHd.
            rgba = AutoInterfaceHd(current, w, h).Data.AsSpan(0, bytes).ToArray();
            source = "automatic HD made from the pixels";
        }
        string path = chosen;
        if (path is null)
        {
            // The suggested name follows the view, and the zero-based indexes are shown one-based;
            // e.g. the first sidebar artwork of the first tribe becomes tribe1-sidebar1-hd.png.
            string kind = UiCursors ? $"cursor{_uiSelected + 1}" : UiMenus ? $"menu{_uiSelected + 1}" : UiIcons ? $"icon{_uiSelected + 1}" : $"tribe{UiTribe + 1}-sidebar{_uiSelected + 1}";
            SaveFileDialog d = new() { Filter = "PNG image|*.png", FileName = kind + "-hd.png" };
            if (d.ShowDialog(this) != true) return null;
            path = d.FileName;
        }
        SaveRgbaPng(path, rgba, w * 4, h * 4);
        _status.Text = $"HD artwork exported as PNG ({w * 4} × {h * 4}, {source}).";
        return path;
    }
    /// <summary>Imports a picture as HD artwork for the selected interface artwork;
    /// the Classic pixels stay as they are.</summary>
    private async void AddInterfaceHd()
    {
        // Only the HD artwork changes here; the Classic pixels are committed as they are.
        if (_uiSelected < 0) return;
        var size = InterfaceSize(-2);
        if (size is null) return;
        (int w, int h) = size.Value;
        byte[] current = CurrentInterfacePixels();
        if (current is null) return;
        if (!InterfaceTakesHd(_uiSelected))
        {
            _status.Text = "This artwork uses its pixels in the HD view."; return;
        }
        OpenFileDialog d = new() { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
        if (d.ShowDialog(this) != true) return;
        string path = d.FileName;
        int key = _uiSelected, target = _uiTarget.SelectedIndex;
        // icons here holds UiSprites, not UiIcons, and decides whether the Classic pixels go into
        // the HD art.
        bool icons = UiSprites;
        // This copy of the Classic pixels is taken before the await, so painting during the
        // conversion does not alter what is committed.
        byte[] classic = current.ToArray();
        try
        {
            // Cursors and menu pictures are drawn over the game and keep their see-through parts, as icons do.
            bool texture = !UiIcons && !UiCursors && !UiMenus;
            (CustomAssetPack.InterfaceHd art, bool fitted) = await Task.Run(() =>
            {
                // A picture at Classic size is turned into HD from its own pixels, with texture
                // deciding whether see-through parts are kept; any other size is scaled to 4x.
                var source = AssetImageImporter.Read(path);
                byte[] pixels;
                bool boxShape = false;
                // A Classic-sized picture is turned into HD directly from its pixels.
                if (ArtworkScaling.Scale(source, w, h) == 1)
                    pixels = AutoHdArt.RgbaFromClassicSize(ArtworkScaling.Rgba(source), w, h, texture);
                else
                {
                    // As in ImportInterfaceImage, a different aspect is fitted with transparent
                    // padding instead of being stretched.
                    boxShape = ArtworkScaling.AspectDiffers(source.PixelWidth, source.PixelHeight, w, h);
                    pixels = boxShape
                        ? ArtworkScaling.FitPadded(source, w * 4, h * 4)
                        : StraightRgba(ReadSized(source, w * 4, h * 4));
                }
                return (CustomAssetPack.InterfaceHd.FromRgba(pixels, w, h,
                    icons ? classic : null), boxShape);
            });
            // Dropping the result when the selection moved keeps the HD art from landing on
            // another artwork.
            if (_uiSelected != key || _uiTarget.SelectedIndex != target)
            {
                _status.Text = "The selection changed during conversion. Add the HD artwork again.";
                return;
            }
            // The status text names the game version from InterfaceHdNeeds149. In the sprite view
            // it adds a warning when InterfaceIdentical finds the pixels equal to the original.
            // The message is built before CommitInterface runs.
            CommitInterface(classic, art, true,
                $"HD artwork added: {w * 4} × {h * 4} px (4x). The game's HD view ({(InterfaceHdNeeds149(key) ? "1.12.149.0"
                        : "1.12.134.0")} or newer) shows it; Classic keeps these pixels."
                + (fitted ? "\nThe image has another shape than the artwork, so it was fitted inside without stretching and the rest was left transparent." : "")
                + (UiSprites && InterfaceIdentical(key) ? "\nSame pixels as the original icon: the game keeps its own HD art for it, so this pack's HD artwork is not used. Change the pixels to use your HD art." : ""));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException or InvalidOperationException)
        {
            _status.Text = ex.Message;
        }
    }
    /// <summary>
    /// Exports the Classic pixels at their own size through InterfaceBitmap; the file stream is
    /// disposed when the method ends.
    /// </summary>
    private void ExportInterfaceImage()
    {
        byte[] current = CurrentInterfacePixels();
        var size = InterfaceSize(-2);
        if (current is null || size is null) return;
        (int w, int h) = size.Value;
        SaveFileDialog d = new() { Filter = "PNG image|*.png", FileName = UiCursors ? $"cursor{_uiSelected + 1}.png" : UiMenus ? $"menu{_uiSelected + 1}.png" : UiIcons ? $"icon{_uiSelected + 1}.png" : $"tribe{UiTribe + 1}-sidebar{_uiSelected + 1}.png" };
        if (d.ShowDialog(this) != true) return;
        PngBitmapEncoder e = new();
        e.Frames.Add(BitmapFrame.Create(InterfaceBitmap(current, w, h)));
        using FileStream output = File.Create(d.FileName);
        e.Save(output);
        _status.Text = "Artwork exported as PNG.";
    }

    internal LiveArtSender TileLive => _tileLive;

    internal LiveArtSender InterfaceLive => _uiLive;

    /// <summary>
    /// The pack id is read on each access rather than stored, so it follows the pack that is
    /// currently loaded.
    /// </summary>
    internal Guid LivePackId => _pack.Id;

    /// <summary>
    /// Runs apply on the object returned by TypedSnapshot and returns it. With a null apply, the
    /// snapshot is returned as it is.
    /// </summary>
    internal CustomAssetPack LiveCandidate(Action<CustomAssetPack> apply = null)
    {
        CustomAssetPack candidate = TypedSnapshot();
        apply?.Invoke(candidate);
        return candidate;
    }

    /// <summary>
    /// Two or more painted frames become a clip for the slot, replacing any clip there and removing
    /// that slot's single frames; one frame replaces both. Slots 128 and above hold death art and
    /// require an independent asset. An empty list throws at frames[0].
    /// </summary>
    private static void StoreFramesInto(CustomAssetPack pack, CustomAssetPack.Definition asset, int slot, IReadOnlyList<CustomAssetPack.Frame> painted)
    {
        if (slot >= 128 && !asset.Independent)
            throw new InvalidDataException("Custom death art requires an independent asset.");
        // Each frame is rebuilt through WithPixels and given the target slot, whatever slot it
        // carried before.
        List<CustomAssetPack.Frame> frames = painted.Select(f =>
        {
            CustomAssetPack.Frame copy = WithPixels(f, f.Pixels);
            copy.Slot = slot;
            return copy;
        }).ToList();
        // HD art (painted with Paint HD…) needs version 8, which the live test's Encode checks.
        if (frames.Any(f => f.Hd is not null)) pack.Version = Math.Max(pack.Version, 8);
        if (frames.Count >= 2)
        {
            // The new clip passes through Fix166Assets.KeepClipSettings with the asset before it
            // replaces the slot's clip or is appended.
            CustomAssetPack.Clip clip = Fix166Assets.KeepClipSettings(asset, new CustomAssetPack.Clip { Slot = slot, Frames = frames });
            int index = asset.Clips.FindIndex(c => c.Slot == slot);
            if (index >= 0) asset.Clips[index] = clip;
            else asset.Clips.Add(clip);
            // Single frames of the slot are removed so it is not held both as a clip and as a
            // frame.
            asset.Frames.RemoveAll(f => f.Slot == slot);
            // Math.Max only ever raises the pack version, never lowers it. Death art and scenery
            // need 3, other clips 2.
            pack.Version = Math.Max(pack.Version, slot >= 128 || CustomAssetPack.IsScenery(asset.Template) ? 3 : 2);
            return;
        }
        asset.Clips.RemoveAll(c => c.Slot == slot);
        asset.Frames.RemoveAll(f => f.Slot == slot);
        asset.Frames.Add(frames[0]);
        // For example, one frame for slot 130 lifts a version-2 pack to 3, while a version-8 pack
        // stays at 8.
        if (slot >= 128 || CustomAssetPack.IsScenery(asset.Template)) pack.Version = Math.Max(pack.Version, 3);
    }

    /// <summary>
    /// The delegates read _pack.Id when they are invoked, so the painter follows the pack that is
    /// current at that moment.
    /// </summary>
    private void LinkFramePainter(FramePainterWindow painter, CustomAssetPack.Definition asset, int slot)
    {
        painter.LivePackId = () => _pack.Id;
        painter.LiveFrames = LiveFramesLink(asset.Id, slot);
    }

    private CustomAssetPack LiveTileCandidate()
    {
        // Returns null when no tile is selected or it has no pixels. The stroke is copied now, so
        // painting after this call does not change the candidate.
        if (_tileSelected < 0 || CurrentTilePixels() is null) return null;
        int set = TileSetIndex, tile = _tileSelected;
        byte[] stroke = _tileStroke?.ToArray();
        return LiveCandidate(c =>
        {
            if (stroke is not null) ApplyTileArt(c, set, tile, stroke, false, null);
        });
    }

    private CustomAssetPack LiveInterfaceCandidate()
    {
        if (_uiSelected < 0 || CurrentInterfacePixels() is null) return null;
        int key = _uiSelected;
        byte[] stroke = _uiStroke?.ToArray();
        return LiveCandidate(c =>
        {
            if (stroke is not null) ApplyInterfaceArt(c, key, stroke, null, false);
        });
    }

    /// <summary>
    /// On each call the live callback uses the Classic pixels from the painter if it gives them,
    /// otherwise the pixels passed at link time. It copies them and wraps the HD data with its full
    /// length.
    /// </summary>
    private void LinkTileHdPainter(HdPainterWindow window, int set, int tile, byte[] pixels)
    {
        window.LivePackId = () => _pack.Id;
        window.LiveArt = (data, classic) => LiveCandidate(c =>
            ApplyTileArt(c, set, tile, (classic ?? pixels).ToArray(), false,
                new CustomAssetPack.InterfaceHd { Data = data, Length = data.Length }));
    }

    private void LinkInterfaceHdPainter(HdPainterWindow window, int key, byte[] pixels)
    {
        window.LivePackId = () => _pack.Id;
        window.LiveArt = (data, classic) => LiveCandidate(c =>
            ApplyInterfaceArt(c, key, (classic ?? pixels).ToArray(),
                new CustomAssetPack.InterfaceHd { Data = data, Length = data.Length }, true));
    }

    /// <summary>
    /// Returns true only for the tile or interface painter. It starts a send without awaiting it
    /// when the button is enabled, and otherwise shows the sender's reason.
    /// </summary>
    private bool LiveShortcut(PixelPainter painter)
    {
        LiveArtSender sender = ReferenceEquals(painter, _tilePainter) ? _tileLive
            : ReferenceEquals(painter, _uiPainter) ? _uiLive : null;
        if (sender is null) return false;
        if (sender.Button.IsEnabled) sender.SendAsync();
        else _status.Text = sender.Reason ?? "";
        return true;
    }

    private UIElement BuildAnimationTab()
    {
        return BuildImageImportWorkspace();
    }

    /// <summary>
    /// Returns null when no asset or slot is selected. The elapsed preview ticks choose the frame
    /// within a clip.
    /// </summary>
    private CustomAssetPack.Frame Frame()
    {
        CustomAssetPack.Definition asset = Selected;
        if (asset is null || SelectedSlot < 0) return null;
        return FrameForSlot(asset, SelectedSlot, _previewTicks);
    }
    /// <summary>
    /// A clip for the slot takes precedence, then a stored frame, then the retail sprite. For
    /// example, with clip ticks 3, 2, 5 (total 10) and previewTicks 14, the remainder 4 skips the
    /// first frame, leaves 1, and returns the second frame.
    /// </summary>
    private CustomAssetPack.Frame FrameForSlot(CustomAssetPack.Definition asset, int slot, int previewTicks = 0)
    {
        CustomAssetPack.Clip clip = asset.Clips.FirstOrDefault(c => c.Slot == slot);
        if (clip is not null)
        {
            int remainder = previewTicks % clip.Frames.Sum(f => f.Ticks);
            foreach (CustomAssetPack.Frame frame in clip.Frames)
            {
                if (remainder < frame.Ticks) return frame;
                remainder -= frame.Ticks;
            }
        }
        CustomAssetPack.Frame stored = asset.Frames.FirstOrDefault(f => f.Slot == slot);
        if (stored is not null) return stored;
        int index = CustomAssetPack.SpriteIndex(asset.Template, slot);
        TrsSheet.Sprite sprite = _retail.Sprites[index];
        // A retail sprite with zero width or height is returned as a 1 × 1 frame holding index 0.
        if (sprite.Width == 0 || sprite.Height == 0)
            return new CustomAssetPack.Frame { Slot = slot, Width = 1, Height = 1, Pixels = [0] };
        return new CustomAssetPack.Frame
        {
            Slot = slot,
            Width = sprite.Width,
            Height = sprite.Height,
            X = sprite.Ox,
            Y = sprite.Oy,
            FlippedX = sprite.Oxf,
            FlippedY = sprite.Oyf,
            Pixels = _retail.GetIndexedPixels(index)
        };
    }

    /// <summary>
    /// The draft asset and frame are captured only while no offset or timing edit is pending, so an
    /// unfinished edit keeps the frame it started from.
    /// </summary>
    private void ShowFrame(bool updateFields = true)
    {
        var f = Frame();
        if (f is null) { _preview.Source = null; return; }
        RenderAnchoredPreview(f);
        if (updateFields)
        {
            if (!_artworkOffsetsDirty && !_artworkTimingDirty)
            {
                _artworkDraftAsset = Selected;
                _artworkDraftFrame = f;
            }
            // The binding flag is raised while the fields are written, and the finally block
            // clears it even if a write throws.
            _artworkFieldsBinding = true;
            try
            {
                if (!_artworkOffsetsDirty)
                {
                    SetField(_pivotX, f.X);
                    SetField(_pivotY, f.Y);
                    SetField(_flipX, f.FlippedX);
                    SetField(_flipY, f.FlippedY);
                }
                if (!_artworkTimingDirty && !_animationTicks.IsKeyboardFocusWithin)
                {
                    // The distinct tick values of the slot's clip fill the box only when they are
                    // all the same. For example, ticks 4, 4 and 6 give {4, 6}, so the box is left
                    // empty with the mixed-timing tooltip.
                    int[] durations = Selected.Clips.FirstOrDefault(c => c.Slot == f.Slot)?.Frames
                        .Select(frame => frame.Ticks).Distinct().ToArray() ?? [f.Ticks];
                    _animationTicks.Text = durations.Length == 1 ? durations[0].ToString() : "";
                    _animationTicks.ToolTip = durations.Length == 1
                        ? "Simulation ticks per frame"
                        : "Mixed frame timings. Enter a value to apply it to every frame in this loop.";
                }
            }
            finally { _artworkFieldsBinding = false; }
        }
        UpdateArtworkInfo(f);

        // A box that has keyboard focus is skipped, so a value the user is typing is not
        // overwritten.
        static void SetField(TextBox box, int value)
        {
            if (!box.IsKeyboardFocusWithin) box.Text = value.ToString();
        }
    }
    /// <summary>
    /// One frame replaces any clip and frame of its slot. Death or scenery art raises the version
    /// to at least 3, and HD art to at least 8.
    /// </summary>
    private void PutFrame(CustomAssetPack.Frame f)
    {
        CustomAssetPack.Definition a = Selected;
        if (f.Slot >= 128 && !a.Independent)
            throw new InvalidDataException("Custom death art requires an independent asset.");
        a.Clips.RemoveAll(c => c.Slot == f.Slot);
        a.Frames.RemoveAll(other => other.Slot == f.Slot);
        a.Frames.Add(f);
        if (f.Slot >= 128 || CustomAssetPack.IsScenery(a.Template)) _pack.Version = Math.Max(_pack.Version, 3);
        if (f.Hd is not null) _pack.Version = Math.Max(_pack.Version, 8);
        Changed();
    }
    /// <summary>
    /// The selection and pose lists are bound before ShowFrame, which reads the selected asset and
    /// slot.
    /// </summary>
    private void RefreshFrames(int selected)
    {
        BindSelected();
        BindPoses(selected);
        ShowFrame();
    }
    /// <summary>
    /// Death artwork is rejected while _replace is checked. Otherwise the pending draft is
    /// committed before the properties are applied.
    /// </summary>
    private void ValidateArtworkProperties(IEnumerable<CustomAssetPack.Frame> frames)
    {
        if (frames.Any(f => f.Slot >= 128) && _replace.IsChecked == true)
            throw new InvalidDataException("Custom death artwork requires an independent asset.");
        CommitArtworkDraft();
        ApplyProperties();
    }
    /// <summary>
    /// The draft is captured if none is pending, then marked dirty for offsets and committed, and
    /// the view is rebound to the same slot.
    /// </summary>
    private void ApplyPivot()
    {
        var f = Frame();
        if (f is null) return;
        if (!_artworkOffsetsDirty && !_artworkTimingDirty)
        {
            _artworkDraftAsset = Selected;
            _artworkDraftFrame = f;
        }
        _artworkOffsetsDirty = true;
        CommitArtworkDraft();
        RefreshFrames(f.Slot);
    }

    /// <summary>
    /// Unlike the interface import, this converter uses the global automatic HD setting.
    /// </summary>
    private CustomAssetPack.Frame ConvertFrame(BitmapSource source, int slot)
    {
        IndexedSpriteConverter converter = new(_palette) { AutoHd = ArtworkScaling.AutoHd };
        return converter.Convert(source, slot);
    }
    private static BitmapSource ReadPng(string path)
    {
        return AssetImageImporter.Read(path);
    }
    /// <summary>
    /// Several files can be chosen at once, and all of them are passed to ImportFrameFilesAsync
    /// together.
    /// </summary>
    private async void ImportFrames()
    {
        if (Selected is null) return;
        OpenFileDialog d = new() { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp", Multiselect = true };
        if (d.ShowDialog(this) != true) return;
        await ImportFrameFilesAsync(d.FileNames);
    }
}
