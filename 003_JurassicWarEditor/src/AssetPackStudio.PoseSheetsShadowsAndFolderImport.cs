/*
 * Exports the selected pose as a PNG sheet or an animated GIF, and re-imports a sliced sheet or a
 * folder of pose-named images into pose clips. It also casts shadows onto one frame or a whole
 * pose, and stores edited terrain transition tiles in the pack. Most entry points read Selected
 * and SelectedSlot and commit the pending artwork draft first. They then rebuild the pose or call
 * Changed, and report on _status. Image imports hand RunImageImportAsync two delegates: one
 * decodes the files, the other writes the result into the asset. Shadow casting runs ShadowGround,
 * then ShadowedFrame, then GrowHd, with one ground row shared by every targeted frame.
 */
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using JurassicWar.Editor.Localization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

/// <summary>Cell-mapped sheet, whole multi-frame pose, or folder import through the shared model.</summary>
public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Returns a fresh list of the selected pose's frames. If the asset has a clip for
    /// SelectedSlot, these are the clip's frames; otherwise the list holds only frame 0 from
    /// FrameForSlot. Throws InvalidDataException when no asset or pose is selected.
    /// </summary>
    private List<CustomAssetPack.Frame> PoseFrames082()
    {
        var asset = Selected;
        if (asset == null || SelectedSlot < 0) throw new InvalidDataException("Select an asset and a pose first.");
        // ToList gives callers their own list, so they can index and search it without touching
        // the clip's collection.
        var clip = asset.Clips.FirstOrDefault(c => c.Slot == SelectedSlot)?.Frames.ToList();
        return clip ?? [FrameForSlot(asset, SelectedSlot, 0)];
    }

    /// <summary>
    /// A path passed in by the caller skips the dialog. Otherwise every invalid file-name character
    /// in the suggested name becomes '_', so "Raptor Walk/Run sheet.png" is offered as "Raptor
    /// Walk_Run sheet.png". Returns null on cancel.
    /// </summary>
    private string? ChooseExport082(string? chosen, string filter, string name)
    {
        if (chosen != null) return chosen;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = filter,
            FileName = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Returns the written path, or null when no asset is selected or the save dialog is cancelled.
    /// </summary>
    internal string? ExportPoseSheet(bool hd, string? chosen = null)
    {
        var asset = Selected;
        if (asset == null) return null;
        CommitExportArtworkDraft(); // edits not yet committed still export what the studio shows
        var frames = PoseFrames082();
        // The built sheet is discarded; WriteSheet builds it again for the chosen path.
        AnimationExport.BuildSheet(frames, _palette.Colors, hd); // preflight before asking where to save
        var name = $"{asset.Name} {PoseLabel(asset.Template, SelectedSlot)}{(hd ? " HD" : "")} sheet.png";
        var path = ChooseExport082(chosen, "PNG sprite sheet|*.png", name);
        if (path == null) return null;
        var sheet = AnimationExport.WriteSheet(path, frames, _palette.Colors, hd);
        // The cell boxes are also the input of ImportSheetAsPoseAnimation, so after an export they
        // match the file just written and it can be sliced back.
        _cellWidth.Text = sheet.CellWidth.ToString();
        _cellHeight.Text = sheet.CellHeight.ToString();
        _status.Text = AnimationExport.SheetStatus(sheet);
        return path;
    }

    /// <summary>
    /// Same flow as the sheet export, without the preflight build; WriteGif returns the cell size
    /// that the status line reports.
    /// </summary>
    internal string? ExportPoseGif(bool hd, string? chosen = null)
    {
        var asset = Selected;
        if (asset == null) return null;
        CommitExportArtworkDraft();
        var frames = PoseFrames082();
        var name = $"{asset.Name} {PoseLabel(asset.Template, SelectedSlot)}{(hd ? " HD" : "")}.gif";
        var path = ChooseExport082(chosen, "Animated GIF|*.gif", name);
        if (path == null) return null;
        var cell = AnimationExport.WriteGif(path, frames, _palette.Colors, hd);
        _status.Text = AnimationExport.GifStatus(frames.Count, cell, hd);
        return path;
    }

    /// <summary>
    /// Every input is checked before the file dialog opens. The values read into columns and rows
    /// are cell sizes in pixels, passed on as width and height.
    /// </summary>
    private async void ImportSheetAsPoseAnimation()
    {
        if (Selected == null || SelectedSlot < 0)
        {
            return;
        }

        int columns;
        int rows;
        // Each size must parse and lie in 1-8192, so "0", "9000" or "abc" stops here with a status
        // message.
        if (!int.TryParse(_cellWidth.Text, out columns)
            || !int.TryParse(_cellHeight.Text, out rows)
            || columns is < 1 or > 8192
            || rows is < 1 or > 8192)
        {
            _status.Text = "Source sheet cells must be 1-8192 pixels; oversized cells are fitted to 512 pixels after slicing.";
            return;
        }
        int ticks;
        if (!int.TryParse(_animationTicks.Text, out ticks) || ticks is < 1 or > 120)
        {
            _status.Text = "Loop frames must last 1-120 simulation ticks (55 ms each).";
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp"
        };
        if (!dialog.ShowDialog(this).GetValueOrDefault())
        {
            return;
        }

        // Only the reference frame's size is used: IsHd compares the requested cell size with it
        // to decide whether the sheet is HD.
        var reference = FrameForSlot(Selected, SelectedSlot, 0);
        await ImportSheetAsPoseAnimationAsync(dialog.FileName, columns, rows, ticks,
            FolderPoseImport.IsHd(columns, rows, reference.Width, reference.Height));
    }

    /// <summary>Re-slices a sheet path into the selected pose's clip with explicit options.</summary>
    internal Task<bool> ImportSheetAsPoseAnimationAsync(string path, int width, int height, int ticks, bool hd)
    {
        if (Selected == null)
        {
            return Task.FromResult(false);
        }

        // Asset and slot are captured now, so the result lands in the pose that was selected when
        // the import began.
        var asset = Selected;
        var slot = SelectedSlot;
        // The first delegate slices the file into frames. The second stores them as a generated
        // clip, labelled with the template key and slot.
        return RunImageImportAsync((converter, token) =>
        {
            var source = new AnimationExport.Source(converter, path);
            return AnimationExport.ImportSheet(source, width, height, ticks, asset.Template, hd);
        }, frames =>
        {
            SetGeneratedPoseClip(asset, slot, frames, $"{AnimationExport.Key(asset.Template)} {slot} sheet animation");
        }, true);
    }

    private void OpenShadowMaker()
    {
        var asset = Selected;
        if (asset is null || SelectedSlot < 0) return;
        // The draft is committed before the frame is read, since the commit replaces the pose's
        // frames with copies and the dialog would otherwise open on the first frame.
        CommitArtworkDraft();
        if (Frame() is not { } baseFrame) return;
        _play.IsChecked = false;
        var frames = PoseFrames082();
        // A frame missing from the list gives IndexOf -1, which Math.Max turns into 0.
        var startIndex = Math.Max(0, frames.IndexOf(baseFrame));
        var shadowDialog = new ShadowMakerWindow(
            _palette,
            frames,
            startIndex,
            PoseLabel(asset.Template, SelectedSlot)) { Owner = this };
        if (shadowDialog.ShowDialog() is not true || shadowDialog.Options is not { } options) return;
        ApplyShadow(options, shadowDialog.AllFrames);
    }

    /// <summary>Lowest sprite row that holds any opaque pixel across the frames, in absolute
    /// clip coordinates, so castable cycles can share one ground and never hop.</summary>
    internal static int ShadowGround(IEnumerable<CustomAssetPack.Frame> frames)
    {
        // int.MinValue marks "no opaque pixel in any frame"; ShadowedFrame returns frames
        // unchanged when it gets this value.
        const int None = int.MinValue;
        var ground = None;
        foreach (var frame in frames)
        {
            var row = ShadowMaker.LowestOpaqueRow(frame.Pixels, frame.Width, frame.Height);
            // frame.Y + row turns a frame-local row into clip coordinates. A frame at Y=-20 whose
            // lowest opaque row is 31 gives 11, and the maximum over all frames is the lowest
            // point of the pose.
            if (row >= 0) ground = Math.Max(ground, frame.Y + row);
        }
        return ground;
    }

    /// <summary>Returns the frame wrapped in its shadow, grown to cover grown pixels, with any
    /// HD layer carried along the same grown rectangle.</summary>
    internal CustomAssetPack.Frame ShadowedFrame(CustomAssetPack.Frame f, ShadowOptions options, int groundAnchor)
    {
        // Frames whose pixel count does not match Width times Height, and the no-ground marker,
        // are passed through untouched.
        if (f.Width <= 0 || f.Height <= 0 || f.Pixels.Length != f.Width * f.Height
            || groundAnchor == int.MinValue)
        {
            return f; // invalid frames never reach the caster (empty indexes, bad dimensions)
        }
        // The caster takes the ground relative to the frame: an anchor of 11 on a frame at Y=-20
        // becomes row 31.
        var shadow = ShadowMaker.Cast(f.Pixels, f.Width, f.Height, groundAnchor - f.Y, options);
        // A grown canvas needs a new frame. X and Y move left and up by the growth, so the
        // original art keeps its position.
        if (shadow.Width != f.Width || shadow.Height != f.Height)
        {
            var grown = new CustomAssetPack.Frame
            {
                Slot = f.Slot,
                Ticks = f.Ticks,
                Width = shadow.Width,
                Height = shadow.Height,
                X = f.X - shadow.GrowLeft,
                Y = f.Y - shadow.GrowTop,
                FlippedX = Fix166Assets.MirrorRule && !Fix166Assets.IsLegacyLink(f)
                    ? f.FlippedX - shadow.GrowRight
                    : (f.LinkMirrorX == true ? f.X - shadow.GrowLeft : f.FlippedX - shadow.GrowRight),
                FlippedY = f.FlippedY - shadow.GrowTop,
                LinkMirrorX = f.LinkMirrorX,
                LinkMirrorY = f.LinkMirrorY,
                Pixels = shadow.Pixels
            };
            if (f.Hd is { } oldHd)
            {
                // If the old HD layer equals what automatic generation gives for the old frame, it
                // is regenerated from the grown frame. Other HD art is moved by GrowHd, which
                // yields null when the layer cannot be grown.
                grown.Hd = AutoHdArt.IsAutomatic(oldHd.Data, AutoHdArt.ForFrame(f, _palette.Colors).Data)
                    ? AutoHdArt.ForFrame(grown, _palette.Colors)
                    : GrowHd(oldHd, shadow.GrowLeft, shadow.GrowTop, shadow.Width, shadow.Height);
            }
            return grown;
        }
        // A canvas of the same size with new pixels is repainted. An unchanged frame is returned
        // as the same instance, and ApplyShadow counts changes by reference.
        if (!shadow.Pixels.AsSpan().SequenceEqual(f.Pixels)) return Repainted(f, shadow.Pixels);
        return f;
    }

    /// <summary>Re-homes an HD layer onto a frame's grown quarter-grid rectangle;
    /// new margin is fully transparent. Null for an invalid or overflowing layer.</summary>
    internal static CustomAssetPack.HdArt? GrowHd(CustomAssetPack.HdArt hd, int growLeft, int growTop, int width, int height)
    {
        // The HD layer uses four HD pixels per sprite pixel, so growLeft 3 moves the old art 12 HD
        // pixels right on the new grid.
        var left = hd.Left + growLeft * 4;
        var top = hd.Top + growTop * 4;
        // A layer that still starts left of or above the frame keeps its negative origin, and the
        // grid extends to include it. For example, hd.Left -8 plus 12 gives 4, so minLeft is 0.
        var minLeft = Math.Min(0, left);
        var minTop = Math.Min(0, top);
        // The grid covers both the moved layer and the new frame. With left 4, hd.Width 80 and
        // width 24, this is max(84, 96) - 0 = 96.
        var gridWidth = Math.Max(left + hd.Width, width * 4) - minLeft;
        var gridHeight = Math.Max(top + hd.Height, height * 4) - minTop;
        // Data holds two planes: first 4 bytes per pixel, then 2 bytes per pixel, which is why
        // every length is area times 6.
        var gridArea = gridWidth * gridHeight;
        var oldArea = hd.Width * hd.Height;
        var grown = new CustomAssetPack.HdArt
        {
            Width = gridWidth,
            Height = gridHeight,
            Left = minLeft,
            Top = minTop,
            Length = gridArea * 6
        };
        // The new layout is checked against the sprite size, and the source must hold both planes
        // in full; otherwise the result is null.
        if (grown.Problem(width, height, gridArea * 6) != null
            || hd.Data.Length < oldArea * 6) return null; // invalid or overflowing source
        // The new array starts zeroed, and only the old rows are copied in, so every byte of the
        // new margin stays zero.
        var data = new byte[gridArea * 6];
        for (var y = 0; y < hd.Height; y++)
        {
            var target = top - minTop + y;
            var offset = left - minLeft;
            // Each row goes to its shifted position in the first plane. The 2-byte plane starts
            // after oldArea*4 bytes in the source and after gridArea*4 in the new buffer.
            Buffer.BlockCopy(hd.Data, y * hd.Width * 4, data, (target * gridWidth + offset) * 4, hd.Width * 4);
            Buffer.BlockCopy(hd.Data, oldArea * 4 + y * hd.Width * 2, data, gridArea * 4
                + (target * gridWidth + offset) * 2, hd.Width * 2);
        }
        grown.Data = data;
        return grown;
    }

    /// <summary>Applies a shadow to the selected frame, or to every frame of its pose when
    /// allFrames is set (the entry a castable enemy needs so its ground never jumps). Returns
    /// the number of frames that actually changed.</summary>
    internal int ApplyShadow(ShadowOptions options, bool allFrames)
    {
        var asset = Selected;
        // Returns 0 without changes when no asset, pose or frame is selected.
        if (asset is null || SelectedSlot < 0 || Frame() is not { } baseFrame) return 0;
        CommitArtworkDraft();
        _play.IsChecked = false;
        var slot = SelectedSlot;
        var clip = asset.Clips.FirstOrDefault(c => c.Slot == slot);
        // A pose without a clip is treated as a single frame, the base frame.
        var frames = clip?.Frames.ToList() ?? [baseFrame];
        var selectedIndex = Math.Max(0, frames.IndexOf(baseFrame));
        // Targets are frame indices: every index when allFrames is set, otherwise only the
        // selected one.
        var targets = allFrames ? [.. Enumerable.Range(0, frames.Count)] : new HashSet<int> { selectedIndex };
        // The ground comes only from the targeted frames. A single frame uses its own lowest row,
        // and a whole pose shares the lowest row of all its frames.
        var ground = ShadowGround(frames.Where((_, i) => targets.Contains(i)));
        var result = frames.Select((f, i) => targets.Contains(i) ? ShadowedFrame(f, options, ground) : f).ToList();
        // ShadowedFrame returns untouched frames as the same instance, so a reference check counts
        // exactly the changed frames.
        var changed = result.Where((f, i) => !ReferenceEquals(f, frames[i])).Count();
        if (changed == 0)
        {
            _status.Text = "No shadow pixels changed: the shadow falls behind the art or outside the frame.";
            return 0;
        }
        if (clip != null)
        {
            // Clip slots of 128 and above need an independent asset; this check runs before
            // anything is written.
            if (clip.Slot >= 128 && !asset.Independent) throw new InvalidDataException("Custom death art requires an independent asset.");
            ValidatePreparedArtwork(result, asLoop: true);
            // The clip is replaced by a new object with the same Slot, Phase and Once, holding the
            // shadowed frames.
            asset.Clips[asset.Clips.IndexOf(clip)] = new()
            {
                Slot = clip.Slot,
                Phase = clip.Phase,
                Once = clip.Once,
                Frames = result
            };
            // Loose frames stored for the slot are removed, so the clip alone defines the pose.
            asset.Frames.RemoveAll(f => f.Slot == clip.Slot);
            Changed();
        }
        else
        {
            ValidatePreparedArtwork(result);
            // With no clip there is exactly one result frame, and it is stored through PutFrame.
            PutFrame(result[0]);
        }
        RefreshFrames(slot);
        _status.Text = $"Shadow made for {changed} frame(s) from their silhouettes (palette index 1, never over opaque pixels).";
        return changed;
    }

    private async void ImportFolder()
    {
        // Without the guard flag, exceptions leave this async void handler unhandled. With it, the
        // listed exception types end up as status text.
        if (!Fix173EdMap.ArtImportGuard) { await ImportFolderCore(); return; }
        try { await ImportFolderCore(); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException or System.Security.SecurityException) { _status.Text = ex.Message; }
    }
    private async Task ImportFolderCore()
    {
        if (Selected == null)
        {
            return;
        }

        // Pending draft and property edits are committed first, so the plan is built from the
        // asset as it stands.
        CommitArtworkDraft();
        ApplyProperties();
        using var picker = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = EditorLocalization.Translate("Choose a folder of images named after poses (pose name or number)"),
            UseDescriptionForTitle = true
        };
        if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var plan = FolderImportPlan(picker.SelectedPath, out var unmatched);
        // A failed parse leaves 0, so the preview then falls back to 3 ticks; the import uses the
        // ticks confirmed in the window.
        int.TryParse(_animationTicks.Text, out var previewTicks);
        var confirm = new FolderImportWindow(picker.SelectedPath, plan, unmatched,
            previewTicks is >= 1 and <= 120 ? previewTicks : 3) { Owner = this };
        if (confirm.ShowDialog() != true)
        {
            return;
        }

        // Only poses without a problem are passed on.
        await ImportFolderPlanAsync(plan.Where(p => p.Problem == null).ToArray(), confirm.Ticks);
    }

    internal IReadOnlyList<FolderPoseImport.Pose> FolderImportPlan(string folder) => FolderImportPlan(folder, out _);

    /// <summary>The folder assignment plan the confirmation window shows, and the files it leaves out with why.</summary>
    internal IReadOnlyList<FolderPoseImport.Pose> FolderImportPlan(string folder, out List<FolderPoseImport.Unmatched> unmatched)
    {
        var asset = Selected;
        unmatched = [];
        if (asset == null)
        {
            return Array.Empty<FolderPoseImport.Pose>();
        }

        // Plan gets the editable slots, a pose-label lookup and each slot's first-frame size. From
        // these it matches file names to poses and reports files left out.
        return FolderPoseImport.Plan(
            folder,
            asset.Template,
            EditableSlots(asset).ToArray(),
            slot => PoseLabel(asset.Template, slot),
            (slot) =>
            {
                var f = FrameForSlot(asset, slot, 0);
                return (f.Width, f.Height);
            }, out unmatched);
    }

    /// <summary>Imports a precomputed plan; poses with a problem are skipped.</summary>
    internal Task<bool> ImportFolderPlanAsync(IReadOnlyList<FolderPoseImport.Pose> poses, int ticks)
    {
        var asset = Selected;
        if (asset == null)
        {
            return Task.FromResult(false);
        }

        // Filtering again lets a direct caller pass a raw plan.
        var work = poses.Where(p => p.Problem == null).ToArray();
        var spell = SpellAnimationCatalog.IsTemplate(asset.Template);
        return RunImageImportAsync((converter, token) =>
        {
            // Each worker writes only its own index, so the results keep plan order without
            // locking.
            var groups = new (int Slot, CustomAssetPack.Frame[] Frames)[work.Length];
            // Parallel.For wraps what a pose throws; the first error is rethrown as itself, so a bad
            // file reaches the status line as in the other image imports.
            try { Parallel.For(0, work.Length, _parallelism, i =>
            {
                var source = new AnimationExport.Source(converter, work[i].Files.Select(f => f.Path).ToArray(), work[i].Hd);
                var imported = AnimationExport.ImportFile(source, asset.Template, work[i].Slot, spell, ticks);
                // Files written by Export as PNG folder… take back their offsets and ticks. Offsets
                // only when the pose's files share one size: SharedCanvas pads the smaller ones,
                // which then keep its common anchor with the rest of the pose.
                bool oneSize = work[i].Files.All(e => e.Width == work[i].Files[0].Width && e.Height == work[i].Files[0].Height);
                // Offsets and ticks are restored per file, pairing imported frames with files by
                // position up to the shorter of the two.
                for (int f = 0; f < imported.Length && f < work[i].Files.Length; f++) ApplyExportedOffsets(imported[f], work[i].Files[f].Path, oneSize);
                var hd = imported.Length > 0 ? imported[0].Hd : null;
                // The first imported frame's HD art is passed to Normalized for the whole pose.
                groups[i] = (work[i].Slot, AnimationExport.Normalized(imported, hd));
            }); }
            catch (AggregateException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerExceptions[0]); }
            return groups;
        }, groups =>
        {
            // Each imported frame carries its own HD art (or none), so no separate HD layer is cleared.
            foreach (var (slot, frames) in groups)
            {
                SetGeneratedPoseClip(asset, slot, frames, $"{AnimationExport.Key(asset.Template)} {slot} folder animation");
            }
        }, true);
    }

    private void OpenTransitionTiles()
    {
        if (TileBankProvider == null)
        {
            _status.Text = "Load the original game first to edit terrain tiles.";
            return;
        }

        var set = TileSetIndex;
        var dialog = new TransitionTilesWindow(set, _palette.Colors, tile => OriginalTile(set, tile),
            tile => CustomTile(set, tile)?.Pixels ?? OriginalTile(set, tile),
            tile => (CustomTile(set, tile)?.Pixels ?? OriginalTile(set, tile)) is { } pixels ? TileHdRgba(set, tile, pixels) : null,
            tiles => CommitTransitionTiles(set, tiles)) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>Stores the changed imaged-connector painting. The control-layer tiles
    /// (0-14) and any byte-identical 8-bit payload stay outside the custom tileset bank.</summary>
    internal int CommitTransitionTiles(int set, IReadOnlyList<(int Tile, byte[] Pixels, CustomAssetPack.InterfaceHd? Hd)> tiles)
    {
        var count = 0;
        FlushAssetHistory(); // tile edits undo/redo independently
        foreach (var entry in tiles)
        {
            var tile = entry.Tile;
            var pixels = entry.Pixels;
            var art = entry.Hd;
            // Tiles outside 15-590, or with a payload other than 1024 bytes, are skipped and not
            // counted.
            if (tile is < 15 or > 590 || pixels.Length != 1024) continue;
            var original = OriginalTile(set, tile);
            var existing = CustomTile(set, tile);
            // Painting a tile back to its original, without HD, removes any custom entry; the tile
            // is not counted.
            if (original is not null && pixels.AsSpan().SequenceEqual(original) && art is null)
            {
                // An unchanged payload without an HD companion is redundant.
                if (existing is not null) _pack.Tiles!.Remove(existing);
                continue;
            }
            if (existing is null)
            {
                (_pack.Tiles ??= []).Add(new CustomAssetPack.TerrainTile
                {
                    Set = set,
                    Tile = tile,
                    Pixels = pixels.ToArray(),
                    Hd = art
                });
            }
            else
            {
                existing.Pixels = pixels.ToArray();
                existing.Hd = art;
            }
            count++;
        }
        // Stored tiles raise the pack version to at least 8, and HD tiles to at least 10; Math.Max
        // never lowers an existing version.
        if (_pack.Tiles?.Count > 0) _pack.Version = Math.Max(_pack.Version, 8);
        if (_pack.Tiles?.Any(t => t.Hd is not null) == true) _pack.Version = Math.Max(_pack.Version, 10);
        Changed();
        FlushAssetHistory(); // each connector-tile commit undo-atomic
        // The tile list is rebound only when the edited set is the one currently shown.
        if (TileSetIndex == set) BindTiles();
        _status.Text = $"Transition tiles stored in this pack: {count} tile(s) of terrain {set + 1}.";
        return count;
    }

    /// <summary>
    /// Builds a 32x32 tile with two dark 16x16 squares on one diagonal; the other two quadrants
    /// stay transparent, so the background shows through. Freezing makes the brush immutable and
    /// shareable.
    /// </summary>
    private static System.Windows.Media.DrawingBrush CreateArtworkTransparencyBrush()
    {
        // A dedicated two-tone check.

        var drawing = new System.Windows.Media.DrawingGroup();
        using (var context = drawing.Open())
        {
            var check = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 49, 40));
            context.DrawRectangle(check, null, new Rect(0, 0, 16, 16));
            context.DrawRectangle(check, null, new Rect(16, 16, 16, 16));
        }

        var brush = new System.Windows.Media.DrawingBrush(drawing)
        {
            TileMode = System.Windows.Media.TileMode.Tile,
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 32, 32),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 32, 32),
            Stretch = System.Windows.Media.Stretch.None
        };
        brush.Freeze();
        return brush;
    }
}
