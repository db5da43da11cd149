/*
 * Imports and exports sprite artwork for the selected asset in the pack editor, and edits a few
 * per-clip and per-pack display options. Single images, sliced sheets and multi-frame loops all go
 * through ConvertFrame, then ValidateArtworkProperties and ValidatePreparedArtwork, before
 * anything is written into the asset. Sheet export draws every editable pose into equal cells that
 * re-import can slice. Merging runs on a worker task and then replaces the open pack, path, hash
 * and history. Writes to clip phase, HD shadow and lean charge raise _pack.Version and are ignored
 * while _v12Binding is set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using Orientation = System.Windows.Controls.Orientation;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Files are sorted case-insensitively and paired one-to-one with editable slots from the
    /// selected slot onward. More files than remaining slots is rejected before anything is read.
    /// </summary>
    private void ImportFrameFiles(string[] paths)
    {
        if (Selected is null) return;
        var start = Math.Max(0, SelectedSlot);
        var files = paths.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        var slots = EditableSlots(Selected).Where(slot => slot >= start).ToArray();
        if (files.Length == 0 || files.Length > slots.Length)
            throw new InvalidDataException("Choose at least one image and no more than the remaining animation slots.");
        // These counters are incremented inside the Select lambda, so they only hold their totals
        // after ToArray has run.
        var fitted = 0;
        var animated = 0;
        var frames = files.Select((path, i) =>
        {
            var imported = AssetImageImporter.ReadDetailed(path);
            if (imported.Image.PixelWidth > 512 || imported.Image.PixelHeight > 512) fitted++;
            if (imported.SourceFrameCount > 1) animated++;
            return ConvertFrame(imported.Image, slots[i]);
        }).ToArray();
        // Both validations run before any PutFrame, so a rejected batch leaves the asset's frames
        // unchanged.
        ValidateArtworkProperties(frames);
        ValidatePreparedArtwork(frames, false);
        foreach (var frame in frames) PutFrame(frame);
        RefreshFrames(start);
        _status.Text = $"Imported {frames.Length} frames and converted them to the game palette." +
            (fitted > 0 ? $" Fitted {fitted} oversized images to 512 pixels without stretching." : "") +
            (animated > 0 ? $" Used the first frame of {animated} animated images; use Import pose animation to import the animation." : "");
    }

    private async void ImportSheet()
    {
        if (Selected is null) return;
        // Cell sizes are limited to 1–8192 here. Anything above 512 is only fitted after slicing,
        // in ConvertFrame.
        if (!int.TryParse(_cellWidth.Text, out var w) || !int.TryParse(_cellHeight.Text, out var h) ||
            w is < 1 or > 8192 || h is < 1 or > 8192)
        { _status.Text = "Source sheet cells must be 1-8192 pixels; oversized cells are fitted to 512 pixels after slicing."; return; }
        var dialog = new OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
        if (dialog.ShowDialog(this) != true) return;
        await ImportSheetFileAsync(dialog.FileName, w, h);
    }

    private void ImportSheetImage(BitmapSource sheet, int w, int h)
    {
        // Cells must tile the sheet exactly. A 300-pixel-wide sheet with 64-pixel cells is
        // rejected. A static flag chooses between a detailed message and the generic one.
        if (sheet.PixelWidth % w != 0 || sheet.PixelHeight % h != 0)
            throw new InvalidDataException(Fix166Assets.AssetMessages ? Fix166Assets.SheetProblem(sheet.PixelWidth, sheet.PixelHeight, w, h) : "Sheet dimensions must be exact multiples of the cell size.");
        if (Selected is null) return;
        var columns = sheet.PixelWidth / w;
        var start = Math.Max(0, SelectedSlot);
        var slots = EditableSlots(Selected).Where(slot => slot >= start).ToArray();
        // Cells are numbered row by row, so cell i sits at column i % columns and row i / columns.
        var available = columns * (sheet.PixelHeight / h);
        var count = Math.Min(available, slots.Length);
        // When the sheet holds more cells than free slots, the cells that would be dropped must be
        // fully transparent. Otherwise the import is refused instead of silently losing frames.
        if (available > count)
        {
            // With 4 columns, 64-pixel cells and count 10, the first dropped cell starts at row 10
            // / 4 = 2 (y = 128) and column 10 % 4 = 2 (x = 128).
            var firstUnimported = count / columns * h;
            var firstColumn = count % columns * w;
            var remainingHeight = sheet.PixelHeight - firstUnimported;
            // checked makes an oversized sheet throw on overflow rather than allocate a wrapped,
            // too-small buffer.
            var stride = checked(sheet.PixelWidth * 4);
            var bgra = new FormatConvertedBitmap(sheet, PixelFormats.Bgra32, null, 0);
            var trailing = new byte[checked(stride * remainingHeight)];
            bgra.CopyPixels(new Int32Rect(0, firstUnimported, sheet.PixelWidth, remainingHeight), trailing, stride, 0);
            // Within the first dropped row of cells the scan starts at firstColumn, so imported
            // cells on that row are skipped. Later rows are scanned from x = 0. Any pixel with
            // alpha of 32 or more counts as visible.
            for (var y = 0; y < remainingHeight; y++)
                for (var x = y < h ? firstColumn : 0; x < sheet.PixelWidth; x++)
                    if (trailing[y * stride + x * 4 + 3] >= 32)
                        throw new InvalidDataException("The sheet has more visible frames than the remaining animation slots. Choose an earlier starting pose or split the sheet; no frames were imported.");
        }
        if (count == 0) throw new InvalidDataException("There are no remaining animation slots.");
        var frames = Enumerable.Range(0, count).Select(i =>
            ConvertFrame(new CroppedBitmap(sheet, new Int32Rect(i % columns * w, i / columns * h, w, h)), slots[i])).ToArray();
        ValidateArtworkProperties(frames);
        ValidatePreparedArtwork(frames, false);
        foreach (var frame in frames) PutFrame(frame);
        RefreshFrames(start);
        // The status hint depends on the cell size: oversized cells were fitted, 128 × 128 cells
        // get default offsets, and any other size asks the user to align by hand.
        _status.Text = $"Imported {count} frames and converted them to the game palette." +
            (w > 512 || h > 512 ? " Oversized cells were fitted after slicing." :
                w == 128 && h == 128 ? " All four alignment offsets default to −48." : " Adjust offsets to align the feet or building foundation.");
    }

    private async void ImportLoop()
    {
        if (Selected is null || _frames.SelectedIndex < 0) return;
        // Ticks are 55 ms simulation steps, capped at 120 per frame.
        if (!int.TryParse(_animationTicks.Text, out var ticks) || ticks is < 1 or > 120)
        { _status.Text = "Loop frames must last 1-120 simulation ticks (55 ms each)."; return; }
        var dialog = new OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        await ImportLoopFilesAsync(dialog.FileNames, ticks);
    }

    private void ImportLoopFiles(string[] paths, int ticks)
    {
        var asset = Selected;
        if (asset is null) return;
        // A single path is allowed because one animated GIF or WebP can supply all frames. The
        // real 2–32 frame count is checked after decoding.
        if (paths.Length < 1 || paths.Length > 32 || ticks is < 1 or > 120)
            throw new InvalidDataException("Choose 2–32 images, or one animated GIF/WebP; frame timing must be 1–120 ticks.");
        // Slots 128 and above hold death animations, which only independent assets may carry.
        var slot = SelectedSlot; if (slot >= 128 && !asset.Independent) throw new InvalidDataException("Custom death animations require an independent asset.");
        var frames = paths.Length == 1
            ? AssetImageImporter.ReadFrames(paths[0]).Select(image =>
            {
                var frame = ConvertFrame(image.Image, slot);
                // Source timing is converted to ticks: 100 ms gives 100 / 55 ≈ 1.82, which rounds
                // to 2. A zero or missing duration falls back to the entered tick value.
                frame.Ticks = image.DurationMilliseconds > 0
                    ? Math.Clamp((int)Math.Round(image.DurationMilliseconds / 55.0), 1, 120)
                    : ticks;
                return frame;
            }).ToList()
            : paths.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(path =>
            {
                // With several files, each is read as a single image, in name order, and every
                // frame gets the same tick value.
                var frame = ConvertFrame(ReadPng(path), slot); frame.Ticks = ticks; return frame;
            }).ToList();
        if (frames.Count < 2 || frames.Count > 32)
            throw new InvalidDataException("A pose animation needs 2–32 frames. Use multiple images or an animated GIF/WebP.");
        ValidateArtworkProperties(frames);
        ValidatePreparedArtwork(frames, true);
        // Any existing clip for this slot is replaced, so each slot holds at most one clip.
        asset.Clips.RemoveAll(c => c.Slot == slot);
        asset.Clips.Add(new() { Slot = slot, Frames = frames });
        // Math.Max only ever raises the pack version. Death slots or scenery need at least 3,
        // other clips 2, and any HD frame 8.
        _pack.Version = Math.Max(_pack.Version, slot >= 128 || CustomAssetPack.IsScenery(asset.Template) ? 3 : 2);
        if (frames.Any(f => f.Hd is not null)) _pack.Version = Math.Max(_pack.Version, 8);
        // The preview mode is reset to index 0 after import.
        Changed(); RefreshFrames(slot); _previewMode.SelectedIndex = 0;
        _status.Text = $"Imported {frames.Count} animation frames and converted them to the game palette." +
            (paths.Length == 1 ? " Image timing was fitted to the game's 55 ms ticks." : "");
    }

    private void RestoreFrame()
    {
        var asset = Selected; if (asset is null) return;
        var slot = SelectedSlot;
        // A slot counts as overridden if it has either a frame or a clip. Restoring removes both,
        // so the pose falls back to its inherited artwork.
        if (!asset.Frames.Any(f => f.Slot == slot) && !asset.Clips.Any(c => c.Slot == slot))
        { _status.Text = "This pose already inherits its original artwork."; return; }
        ApplyProperties();
        asset.Frames.RemoveAll(f => f.Slot == slot);
        asset.Clips.RemoveAll(c => c.Slot == slot);
        Changed(); RefreshFrames(slot);
    }

    private void ExportFrame()
    {
        var frame = Frame(); if (frame is null) return;
        // The suggested name is one-based and two digits, so slot 0 becomes frame-01.png.
        var dialog = new SaveFileDialog { Filter = "PNG image|*.png", FileName = $"frame-{frame.Slot + 1:00}.png" };
        if (dialog.ShowDialog(this) == true) WritePng(dialog.FileName, Image(frame));
    }

    private static void WritePng(string path, BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        // File.Create overwrites an existing file at the chosen path.
        using var stream = File.Create(path); encoder.Save(stream);
    }

    private SheetExport BuildExportSheet()
    {
        var asset = Selected ?? throw new InvalidDataException("Select an asset to export.");
        // The pending artwork draft is committed first, so the export reflects the current edits.
        CommitExportArtworkDraft();
        var frames = EditableSlots(asset).Select(slot => FrameForSlot(asset, slot)).ToArray();
        // The cell is the union of all frame bounds. Frames at X = −48 with width 128 and X = −40
        // with width 100 give left −48 and width max(80, 60) + 48 = 128.
        var left = frames.Min(f => f.X); var top = frames.Min(f => f.Y);
        var width = frames.Max(f => f.X + f.Width) - left; var height = frames.Max(f => f.Y + f.Height) - top;

        if (width > 512 || height > 512)
            throw new InvalidDataException($"These poses span {width} × {height} pixels. A sheet cell supports at most 512 × 512. Adjust their alignment or export the affected poses as individual PNGs; their offsets stay in the asset pack.");
        // At most eight columns are used. Ten poses make 8 columns and (10 + 7) / 8 = 2 rows.
        var columns = Math.Min(8, frames.Length); var rows = (frames.Length + columns - 1) / columns;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        for (var i = 0; i < frames.Length; i++)
        {
            var frame = frames[i];
            // Each frame is drawn at its own offset relative to the shared left and top, so poses
            // keep their alignment against each other inside the cells.
            context.DrawImage(Image(frame), new Rect(i % columns * width + frame.X - left,
                i / columns * height + frame.Y - top, frame.Width, frame.Height));
        }
        // At 96 DPI one drawing unit equals one pixel, so cell sizes in the file match width and
        // height exactly.
        var bitmap = new RenderTargetBitmap(columns * width, rows * height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual); bitmap.Freeze();
        return new SheetExport(bitmap, width, height, left, top, frames.Length);
    }

    private void ExportSheet()
    {
        if (Selected is null) return;
        var sheet = BuildExportSheet(); var dialog = new SaveFileDialog { Filter = "PNG sprite sheet|*.png", FileName = "template-sheet.png" };
        if (dialog.ShowDialog(this) != true) return;
        WritePng(dialog.FileName, sheet.Bitmap);
        // The cell size is copied into the import fields, so re-importing this sheet slices it
        // with matching cells.
        _cellWidth.Text = sheet.CellWidth.ToString(); _cellHeight.Text = sheet.CellHeight.ToString();
        _status.Text = $"Exported the first frame of {sheet.Count} poses in {sheet.CellWidth} × {sheet.CellHeight} cells, up to eight columns. After importing, use left offset {sheet.LeftOffset} and top offset {sheet.TopOffset} to preserve normal alignment. Mirrored offsets remain in the asset pack.";
    }

    private async Task MergePacksAsync()
    {
        // The method does nothing while another storage operation is running or after the studio
        // has closed.
        if (_assetStorageBusy || _assetClosed) return;
        var input = new OpenFileDialog
        {
            Filter = "Custom asset packs|*.jwassets",
            Multiselect = true,
            Title = "Merge custom asset packs — select two or more files"
        };
        if (input.ShowDialog(this) != true) return;
        if (input.FileNames.Length < 2)
        {
            _status.Text = "Choose at least two different asset pack files to merge.";
            return;
        }
        var output = new SaveFileDialog
        {
            Filter = "Custom asset pack|*.jwassets",
            DefaultExt = ".jwassets",
            FileName = "Merged assets.jwassets",
            Title = "Save merged library as a new file"
        };
        if (output.ShowDialog(this) != true) return;
        // Merging never overwrites. An existing target name is refused, and the user must choose a
        // new file.
        if (File.Exists(output.FileName))
        {
            _status.Text = "Choose a new filename for the merged library. Existing files are kept unchanged.";
            return;
        }
        if (!await ConfirmAsync()) return;
        await AssetStorageAsync(async token =>
        {
            _status.Text = "Merging asset libraries…";
            // Merging and saving run on the thread pool. The cancellation check sits between merge
            // and save, so a cancel at that point writes no file.
            var (merged, hash) = await Task.Run(() =>
            {
                var result = AssetPackMerger.MergeFiles(input.FileNames, Path.GetFileNameWithoutExtension(output.FileName));
                // The recorded hash depends on a static flag. With it set, the hash returned by
                // SaveNew is used. Otherwise the merged pack's encoded hash is taken before
                // saving.
                var sourceHash = Fix166Assets.MergeBudget ? "" : result.Pack.EncodedSha256();
                token.ThrowIfCancellationRequested();
                var savedHash = AssetPackMerger.SaveNew(result, output.FileName);
                return (result, Fix166Assets.MergeBudget ? savedHash : sourceHash);
            }, token);
            // Once the window has closed after the await, the merged result is not bound.
            if (_assetClosed) return true;
            // From here the merged library replaces the open pack. Drafts are cleared, the new
            // file becomes the saved path, and history and verification state are rebuilt from it.
            ClearAmbienceDraft();
            ClearArtworkDraft();
            _pack = merged.Pack;
            _path = output.FileName;
            _assetSourceHash = hash;
            _protectedSource = null;
            _dirty = false;
            _guideContentChange++;
            Bind();
            InitializeAssetHistory();
            InvalidateSavedVerification();
            UpdateAssetStudioTitle();
            _status.Text = merged.Summary + " Map asset packs → Add pack… attaches the new library. In a map already using the originals, use Map asset packs → Merge attached packs instead.";
            return true;
        });
    }

    private UIElement BuildLoopPhase()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        stack.Children.Add(new TextBlock { Text = LoopPhaseLabel, ToolTip = LoopPhaseTip });
        stack.Children.Add(_loopPhase);
        stack.Children.Add(_loopOnce);
        _loopPhase.ToolTip = LoopPhaseTip;
        _loopOnce.ToolTip = LoopOnceTip;
        // All three control events route to ApplyLoopPhase, which ignores them while controls are
        // being bound.
        _loopPhase.SelectionChanged += (_, _) => ApplyLoopPhase();
        _loopOnce.Checked += (_, _) => ApplyLoopPhase();
        _loopOnce.Unchecked += (_, _) => ApplyLoopPhase();
        return stack;
    }

    private UIElement BuildHdV12()
    {
        var panel = new StackPanel();
        _hdShadow.ToolTip = HdShadowTip;
        _leanCharge.ToolTip = LeanChargeTip;
        panel.Children.Add(_hdShadow);
        panel.Children.Add(_leanCharge);
        _hdShadow.Checked += (_, _) => ApplyHdShadow();
        _hdShadow.Unchecked += (_, _) => ApplyHdShadow();
        _leanCharge.Click += (_, _) =>
        {
            // Clicks raised while BindV12Controls is setting the checkbox are ignored.
            if (_v12Binding) return;
            FlushAssetHistory();
            // Unchecked is stored as null rather than false, matching the other optional v12
            // flags.
            _pack.LeanHdCharge = _leanCharge.IsChecked == true ? true : null;
            // The lean charge needs version 12, as the loop phase and HD shadow raise it; without
            // it the pack could not be saved.
            if (_pack.LeanHdCharge == true) _pack.Version = Math.Max(_pack.Version, 12);
            Changed();
            FlushAssetHistory();
            _status.Text = _pack.LeanHdCharge == true ? "Uses a 1.12.166 feature: players need Jurassic War 1.12.166 or newer." : _status.Text;
        };
        return panel;
    }

    private CustomAssetPack.Clip? SelectedClip
    {
        get
        {
            var asset = Selected;
            return asset?.Clips.FirstOrDefault(c => c.Slot == SelectedSlot);
        }
    }

    private void BindV12Controls()
    {
        // _v12Binding makes the Apply handlers ignore events raised while this method writes to
        // the controls. The finally block clears it even if binding throws.
        _v12Binding = true;
        try
        {
            var clip = SelectedClip;
            // Only templates 1 to 39 can use loop phase and HD shadow.
            var movable = Selected?.Template is >= 1 and <= 39;
            _loopPhase.IsEnabled = clip is not null && movable;
            // A null phase shows as "Shared". An unknown phase makes IndexOf return −1, which
            // Math.Max turns into index 0.
            _loopPhase.SelectedIndex = Math.Max(0, Array.IndexOf(Fix166Assets.LoopPhases, clip?.Phase ?? "Shared"));
            // "Play once" is only enabled for a clip whose phase is "Pose".
            _loopOnce.IsEnabled = clip is not null && movable && clip.Phase == "Pose";
            _loopOnce.IsChecked = clip?.Once == true;
            _hdShadow.IsEnabled = movable && Selected is not null && Selected.Independent;
            _hdShadow.IsChecked = Selected?.HdShadow == true;
            _leanCharge.IsChecked = _pack.LeanHdCharge == true;
        }
        finally { _v12Binding = false; }
    }

    private void ApplyLoopPhase()
    {
        if (_v12Binding || _binding || SelectedClip is not { } clip ||
            Selected?.Template is not (>= 1 and <= 39)) return;
        var index = _loopPhase.SelectedIndex;
        // Only indexes 1 and 2 store a phase name. Index 0, or no selection, stores null, which is
        // the shared default.
        var value = index is > 0 and < 3 ? Fix166Assets.LoopPhases[_loopPhase.SelectedIndex] : null;
        // Once is kept only for the "Pose" phase and stored as null otherwise, so switching phase
        // drops a stale flag.
        bool? once = value == "Pose" && _loopOnce.IsChecked == true ? true : null;
        // When nothing changed, the controls are rebound so their state matches the clip again,
        // and no history entry or version bump is made.
        if (clip.Phase == value && clip.Once == once) { BindV12Controls(); return; }
        FlushAssetHistory(); clip.Phase = value; clip.Once = once;
        if (value is not null) _pack.Version = Math.Max(_pack.Version, 12);
        Changed();
        // _previewTicks is reset so the preview restarts under the new phase.
        FlushAssetHistory(); BindV12Controls(); _previewTicks = 0;
        _status.Text = value is null ? _status.Text : "Uses a 1.12.166 feature: players need Jurassic War 1.12.166 or newer.";
    }

    private void ApplyHdShadow()
    {
        if (_v12Binding || _binding || Selected is not { } asset ||
            asset.Template is not (>= 1 and <= 39)) return;
        // Unchecked is stored as null, and only a true value raises the pack version to 12.
        bool? value = _hdShadow.IsChecked == true ? true : null;
        if (asset.HdShadow == value) return;
        FlushAssetHistory(); asset.HdShadow = value;
        if (value == true) _pack.Version = Math.Max(_pack.Version, 12);
        Changed();
        FlushAssetHistory();
        if (value == true)
            _status.Text = "Uses a 1.12.166 feature: players need Jurassic War 1.12.166 or newer.";
    }
}
