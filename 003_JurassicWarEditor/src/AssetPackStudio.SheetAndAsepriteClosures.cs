/*
 * Nested helper classes of the asset pack studio window that hold the state for image imports,
 * pose export and menu or field actions, each class bundling its inputs as fields. Tile import
 * reads one image, scales it to 32 × 32, maps it to palette indices and keeps the original tile
 * where the new pixel is index 0 or 1. Sheet and Aseprite imports split work in two steps: a
 * Convert method builds (slot, frames) pairs without touching the studio, then a Commit method
 * hands them to CommitPoses and sets the status text. A failed conversion therefore changes
 * nothing live. Pose export writes classic and HD PNGs and collects per-frame offsets in a shared
 * dictionary.
 */
using System.Linq;
using JurassicWar.Core.Graphics;
using Maps = JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : System.Windows.Window
{
    /// <summary>
    /// Holds what ConvertTile reads: whether non-square images are refused, the palette, the tile's
    /// current index bytes and the chosen file.
    /// </summary>
    private sealed class TileImport
    {
        public bool tileAspect;

        public PwarPalette palette;

        /// <summary>
        /// ConvertTile reads indices 0 to 1023 of this array, so it must hold at least 32 × 32
        /// bytes.
        /// </summary>
        public byte[] original;

        public ChosenTile chosen;

        // Fully decode, scale and convert before touching the live frame.
        internal byte[] ConvertTile()
        {
            var source = AssetImageImporter.Read(chosen.path);
            // Only when tileAspect is set is a non-square image refused; otherwise it is stretched
            // with separate x and y scale factors.
            if (tileAspect && ArtworkScaling.AspectDiffers(source.PixelWidth, source.PixelHeight, 32, 32))
                throw new System.IO.InvalidDataException($"The image is {source.PixelWidth} × {source.PixelHeight} px. Ground must fill the whole tile, so the tile needs a square image; crop it first. Nothing was changed.");
            // A 32 × 32 image is used as is, with no resampling; a 64 × 48 image gets scale
            // factors 0.5 and about 0.667.
            var scaled = source.PixelWidth == 32 && source.PixelHeight == 32 ? source : new System.Windows.Media.Imaging.TransformedBitmap(source,
                new System.Windows.Media.ScaleTransform(32.0 / source.PixelWidth, 32.0 / source.PixelHeight));
            var frame = new IndexedSpriteConverter(palette).Convert(scaled, 0, false);
            // The loop below touches exactly 1024 pixels, so any other frame size is refused
            // before it runs.
            if (frame.Width != 32 || frame.Height != 32) throw new System.IO.InvalidDataException("The image could not be resized to a 32 × 32 tile.");
            // Transparent and water pixels keep the original art.
            for (int i = 0; i < 32 * 32; i++) if (frame.Pixels[i] <= 1) frame.Pixels[i] = original[i];
            return frame.Pixels;
        }
    }

    /// <summary>
    /// ExportFrame runs once per frame; offsets and count build up across calls on the same
    /// instance.
    /// </summary>
    private sealed class PoseFileExport
    {
        public AssetPackStudio studio;

        public string classic;

        public string hdFolder;

        /// <summary>
        /// Keys have the form "slot:index" and sort as strings, not as numbers, so "10:0" comes
        /// before "2:0".
        /// </summary>
        public System.Collections.Generic.SortedDictionary<string, int[]> offsets;

        public int count;

        public Maps.CustomAssetPack.Definition asset;

        public System.Func<Maps.CustomAssetPack.Frame, bool> hasNoClip;

        internal void ExportFrame(Maps.CustomAssetPack.Frame f, string name, int index)
        {
            // The new array is zero-filled, so index 0 pixels stay fully transparent black.
            var bytes= new byte[f.Width*f.Height*4];
            for (int i=0;i<f.Pixels.Length;i++) {
                byte v = f.Pixels[i];
                if (v == 0) continue;
                // Index 1 becomes black at alpha 96. Every other index takes its colour from the
                // studio's palette at full opacity.
                if (v == 1) { bytes[i*4+3]=96; continue; }
                var rgba = studio._palette.Colors[v];
                bytes[i*4]=rgba.R; bytes[i*4+1]=rgba.G; bytes[i*4+2]=rgba.B; bytes[i*4+3]=255;
            }
            SaveRgbaPng(System.IO.Path.Combine(classic, name + ".png"), bytes, f.Width, f.Height);
            var hd = f.Hd;
            // The HD folder is created only when a frame has HD art, so packs without HD art get
            // no empty folder.
            if (hd != null) {
                System.IO.Directory.CreateDirectory(hdFolder);
                SaveRgbaPng(System.IO.Path.Combine(hdFolder, name + ".png"), Maps.Fix166Assets.HdExportRgba(hd), hd.Width, hd.Height);
            }
            // The value order is width, height, X, Y, FlippedX, FlippedY, ticks. A repeated key
            // overwrites the earlier entry, but count still goes up.
            offsets[f.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)] = new[] { f.Width, f.Height, f.X, f.Y, f.FlippedX, f.FlippedY, f.Ticks };
            count++;
        }

        internal bool HasNoClip(Maps.CustomAssetPack.Frame f)
        {
            // True when no clip of the asset uses the frame's slot.
            return !asset.Clips.Any(c => c.Slot == f.Slot);
        }
    }

    private sealed class SheetCellsImport
    {
        public int start;

        public string path;

        public int w;

        public int h;

        public int margin;

        public int spacing;

        public bool skip;

        public bool rows;

        /// <summary>
        /// Target pose slots in order: visible cell i, or row i in row mode, goes to slots[i].
        /// </summary>
        public int[] slots;

        public int ticks;

        public AssetPackStudio studio;

        public Maps.CustomAssetPack.Definition asset;

        internal bool FromStart(int s)
        {
            return s >= start;
        }

        // Decoding, grid checking and conversion happen on one sheet copy. Nothing is assigned to the
        // live animations until every selected frame/row has converted successfully.
        internal (int, Maps.CustomAssetPack.Frame[])[] ConvertSheet(IndexedSpriteConverter converter, System.Threading.CancellationToken token)
        {
            // The shared state lets the per-cell callbacks below read the same decoded sheet and
            // pixel buffer.
            var state = new SheetPixels { import = this, converter = converter, token = token };
            state.sheet = AssetImageImporter.Read(path, state.token);
            // A null result means the grid does not fit the sheet exactly. Each cell is an (x, y)
            // pixel origin, which IsEmptyCell and CropCell use.
            var cells = Maps.Fix166Assets.SheetCells(state.sheet.PixelWidth, state.sheet.PixelHeight, w, h, margin, spacing);
            if (cells == null) throw new System.IO.InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "The sheet is {0} × {1} px: {2} × {3} px cells with a {4} px margin and {5} px spacing do not fit it exactly.", state.sheet.PixelWidth, state.sheet.PixelHeight, w, h, margin, spacing));
            var pixels = new System.Windows.Media.Imaging.FormatConvertedBitmap(state.sheet, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Bgra32 uses 4 bytes per pixel with no row padding. For a 1024 × 1024 sheet, stride
            // is 4096 and the buffer is 4,194,304 bytes; checked throws rather than wrapping on
            // overflow.
            state.stride = state.sheet.PixelWidth*4;
            state.all = new byte[checked(state.stride*state.sheet.PixelHeight)];
            pixels.CopyPixels(state.all, state.stride, 0);
            // When skip is false, every cell is kept, blank ones included.
            var visible = cells.Where(state.KeepsCell).ToArray();
            if (visible.Length == 0) throw new System.IO.InvalidDataException("Every cell of the sheet is empty.");
            if (!rows)
            {
                // One frame goes to each slot, and the count is checked before any conversion. For
                // example, 5 visible cells with 4 slots throws.
                if (visible.Length > slots.Length) throw new System.IO.InvalidDataException("The sheet has more visible frames than the remaining animation slots. Choose an earlier starting pose or split the sheet; no frames were imported.");
                // The indexed Select overload passes each cell's position, which CellPose uses to
                // pick its slot.
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(visible, state.CellPose));
            }
            // Cells are grouped by their y origin into rows, rows run top to bottom, and cells
            // within a row run left to right.
            var rowsOfSheet=visible.GroupBy(c=>c.Item2).OrderBy(g=>g.Key)
                .Select(g=>g.OrderBy(c=>c.Item1).ToArray()).ToArray();
            if (rowsOfSheet.Length > slots.Length) throw new System.IO.InvalidDataException("The sheet has more rows than the remaining poses. Choose an earlier starting pose or split the sheet; no frames were imported.");
            if (rowsOfSheet.Any(r=>r.Length>32)) throw new System.IO.InvalidDataException("A pose animation has at most 32 frames. Split the sheet; no frames were imported.");
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(rowsOfSheet, state.RowPose));
        }

        /// <summary>
        /// Expects the result of ConvertSheet. The status counts frames across all poses, not
        /// poses.
        /// </summary>
        internal void CommitSheet((int, Maps.CustomAssetPack.Frame[])[] poses)
        {
            studio.CommitPoses(asset, poses);
            studio._status.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Imported {0} sheet cells and converted them to the game palette.", poses.Sum(p => p.Item2.Length));
        }
    }

    private sealed class SheetPixels
    {
        public byte[] all;

        public int stride;

        public System.Windows.Media.Imaging.BitmapSource sheet;

        public IndexedSpriteConverter converter;

        public System.Threading.CancellationToken token;

        public SheetCellsImport import;

        // A cell counts as empty when none of its pixels reaches the alpha threshold.
        internal bool IsEmptyCell((int, int) c)
        {
            // Byte 3 of each BGRA pixel is alpha. A cell whose most opaque pixel has alpha 31
            // counts as empty.
            for (int y = c.Item2; y < c.Item2 + import.h; y++)
                for (int x = c.Item1; x < c.Item1 + import.w; x++)
                    if (all[y * stride + x * 4 + 3] >= 32) return false;
            return true;
        }

        internal bool KeepsCell((int, int) c)
        {
            return !import.skip || !IsEmptyCell(c);
        }

        internal System.Windows.Media.Imaging.BitmapSource CropCell((int, int) c)
        {
            return new System.Windows.Media.Imaging.CroppedBitmap(sheet, new System.Windows.Int32Rect(c.Item1, c.Item2, import.w, import.h));
        }

        internal (int, Maps.CustomAssetPack.Frame[]) CellPose((int, int) c, int i)
        {
            // In cell mode each pose gets a single frame, and its Ticks are left as the converter
            // set them.
            return (import.slots[i], new[] { converter.Convert(CropCell(c), import.slots[i], false, 512, token) });
        }

        internal (int, Maps.CustomAssetPack.Frame[]) RowPose((int, int)[] r, int i)
        {
            // SheetRow carries the row's index, so every cell of the row converts into the same
            // slot.
            var row = new SheetRow { sheet = this, i = i };
            return (import.slots[row.i], System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(r, row.ConvertCell)));
        }
    }

    private sealed class SheetRow
    {
        public int i;

        public SheetPixels sheet;
        internal Maps.CustomAssetPack.Frame ConvertCell((int, int) c)
        {
            var frame = sheet.converter.Convert(sheet.CropCell(c), sheet.import.slots[i], false, 512, sheet.token);
            // Every frame of a row gets the same tick count from the import settings.
            frame.Ticks = sheet.import.ticks;
            return frame;
        }
    }

    private sealed class AsepriteImport
    {
        public int start;

        public int template;

        public AssetPackStudio studio;

        public Maps.CustomAssetPack.Definition asset;

        public string path;

        public int[] all;

        /// <summary>
        /// LabelFor indexes this directly, so a slot without a label throws KeyNotFoundException.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, string> labels;

        /// <summary>
        /// Incremented by ConvertAseprite and never reset there, so a second run adds to the first
        /// count.
        /// </summary>
        public int unmatched;

        public int[] slots;

        /// <summary>
        /// ConvertPose looks up each pose's slot here; a missing slot throws.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, (int, int)> sizes;

        public bool spell;
        internal bool FromStart(int s)
        {
            return s >= start;
        }

        internal string PoseLabelFor(int s)
        {
            return PoseLabel(template, s);
        }

        internal (int, int) SizeOf(int s)
        {
            // The size is taken from frame 0 of the slot.
            var frame = studio.FrameForSlot(asset, s, 0);
            return (frame.Width, frame.Height);
        }

        // Named tags that do not match a pose are counted and skipped rather than thrown: one unrecognised tag must not discard every valid one. The failure is still surfaced as the result when nothing matches at all.
        internal (int, Maps.CustomAssetPack.Frame[])[] ConvertAseprite(IndexedSpriteConverter converter, System.Threading.CancellationToken token)
        {
            var state=new AsepriteConversion{import=this,token=token,converter=converter};
            state.doc=AsepriteFile.Read(path,state.ReadRgba);
            var dict=new System.Collections.Generic.List<(int,AsepriteFile.Frame[])>();
            // Each tag's name plus ".png" is parsed as a pose. A second tag for a pose already
            // taken counts as unmatched, so the first wins. From and To are inclusive: From 2, To
            // 5 gives 4 frames.
            if(state.doc.Tags.Count>0)foreach(var t in state.doc.Tags){
                var p=FolderPoseImport.Parse(t.Name+".png",template,all,LabelFor); if(p==null || dict.Any(x=>x.Item1==p.Value.Item1)){unmatched++;continue;}
                dict.Add((p.Value.Item1,state.doc.Frames.Skip(t.From).Take(t.To-t.From+1).ToArray()));
            } else {
                // Without tags, each frame becomes a one-frame pose, filling slots in order.
                if(state.doc.Frames.Count>slots.Length)throw new System.IO.InvalidDataException("The file has more frames than the remaining poses. Choose an earlier starting pose, or tag the frames with pose names in Aseprite.");
                for(int i=0;i<state.doc.Frames.Count;i++)dict.Add((slots[i],new[]{state.doc.Frames[i]}));
            }
            // Also reached by an untagged file that has no frames.
            if(dict.Count==0)throw new System.IO.InvalidDataException("No Aseprite tag names a pose of this family. Name the tags after the poses (\"Pose 05\", \"pose5\" or the pose number).");
            if(dict.Any(x=>x.Item2.Length>32))throw new System.IO.InvalidDataException("A pose animation has at most 32 frames. Split the tag; no frames were imported.");
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(dict, state.ConvertPose));
        }

        internal string LabelFor(int s)
        {
            return labels[s];
        }

        internal void CommitAseprite((int, Maps.CustomAssetPack.Frame[])[] prepared)
        {
            studio.CommitPoses(asset, prepared);
            // The format arguments are, in order: total frames, poses, poses with more than one
            // frame, and unmatched tags.
            studio._status.Text=string.Format(System.Globalization.CultureInfo.InvariantCulture,
                AsepriteDone, prepared.Sum(p=>p.Item2.Length), prepared.Length, prepared.Count(p=>p.Item2.Length>1), unmatched);
        }
    }
    private sealed class AsepriteConversion
    {
        public System.Threading.CancellationToken token;

        public AsepriteFile.Document doc;

        public IndexedSpriteConverter converter;

        public AsepriteImport import;

        internal (byte[] pixels, int width, int height) ReadRgba(string image)
        {
            // Passed to AsepriteFile.Read as the callback that turns a named image into RGBA bytes
            // with its size.
            var b=AssetImageImporter.Read(image,token);
            var px=new byte[b.PixelWidth*b.PixelHeight*4];
            new System.Windows.Media.Imaging.FormatConvertedBitmap(b,System.Windows.Media.PixelFormats.Bgra32,null,0).CopyPixels(px,b.PixelWidth*4,0);
            for(int i=0;i<px.Length;i+=4){(px[i],px[i+2])=(px[i+2],px[i]);} // BGRA -> RGBA
            return (px,b.PixelWidth,b.PixelHeight);
        }

        internal (int, Maps.CustomAssetPack.Frame[]) ConvertPose((int, AsepriteFile.Frame[]) p)
        {
            // Whether the pose converts as HD depends on comparing the document size with the
            // slot's stored size through IsHd.
            var (w,h)=import.sizes[p.Item1]; var hd=FolderPoseImport.IsHd(doc.Width,doc.Height,w,h);
            var imgs=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(p.Item2,BitmapOf));
            // Animated poses are placed on a shared canvas first; a single frame is converted as
            // it is.
            var centred = imgs.Length > 1 ? IndexedSpriteConverter.SharedCanvas(imgs, import.spell, hd) : imgs;
            return (p.Item1, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(centred, (image, i) => {
                var frame=hd? converter.ConvertHd(image,p.Item1,token):converter.Convert(image,p.Item1,false,512,token);
                // Each frame's ticks come from the Aseprite frame at the same position.
                frame.Ticks=FrameTicks(p.Item2[i]); return frame;
            })));
        }
    }

    private sealed class TagPoseMatch
    {
        public (int, int) p;

        /// <summary>
        /// True when the entry's slot equals the first item of p.
        /// </summary>
        internal bool SamePose((int, AsepriteFile.Frame[]) x)
        {
            return x.Item1 == p.Item1;
        }
    }

    private sealed class AssetFamily
    {
        public System.Func<int, string> family;

        internal string FamilyOf(Maps.CustomAssetPack.Definition a)
        {
            // Maps the asset's template number to a family name through the supplied delegate.
            return family.Invoke(a.Template);
        }
    }

    private sealed class PackMenu
    {
        public AssetPackStudio studio;

        public System.Windows.Controls.MenuItem pack;
        internal void AddItem(string label, System.Func<System.Threading.Tasks.Task> action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = label };
            // Only exceptions for which AssetStorageError returns true are shown in the status
            // bar; all others are not caught here.
            item.Click+=async(_,_)=>{try{await action();}catch(System.Exception ex) when (AssetStorageError(ex)){studio._status.Text=ex.Message;}};
            pack.Items.Add(item);
        }

        internal System.Threading.Tasks.Task SaveWorkflow()
        {
            return studio.SaveWorkflowAsync(false);
        }

        internal async System.Threading.Tasks.Task SaveAs()
        {
            // Does nothing when KeepWorkflowDraft returns false.
            if (!studio.KeepWorkflowDraft()) return;
            await studio.SaveAsync(true);
        }

        internal System.Threading.Tasks.Task SaveAndPlace()
        {
            // Passes true when either _use or UseAsync is set.
            return studio.SaveWorkflowAsync(studio._use != null || studio.UseAsync != null);
        }

        internal void Undo()
        {
            // Undo and Redo share one method; the flag picks the direction.
            studio.UndoAssetDraft(false);
        }

        internal void Redo()
        {
            studio.UndoAssetDraft(true);
        }
    }

    private sealed class AssetScopeChange
    {
        public bool replace;

        public AssetPackStudio studio;

        internal void Apply()
        {
            // This check runs before any change, so a refusal leaves the draft and the checkbox as
            // they were.
            if (replace && studio._produces.SelectedItem is ProductChoice{Id:{}})throw new System.IO.InvalidDataException("This asset has a custom production output. Choose Original output first, or keep it independent; the production link was preserved.");
            // The artwork draft is committed before the checkbox flips and the properties are
            // applied.
            studio.CommitArtworkDraft();
            studio._replace.IsChecked = replace;
            studio.ApplyProperties();
            studio.Changed();
            studio.BindSelected();
        }
    }

    private sealed class FieldActions
    {
        public System.Windows.Controls.TextBox input;

        public System.Windows.Controls.WrapPanel actions;

        public System.Func<int?> original;
        internal void AddAction(string name, System.Action action)
        {
            var button = new System.Windows.Controls.Button { Content=name, Margin=new System.Windows.Thickness(0,3,6,0) };
            // The button is enabled or disabled together with the text box.
            button.SetBinding(System.Windows.UIElement.IsEnabledProperty, new System.Windows.Data.Binding(nameof(input.IsEnabled)) { Source = input });
            button.Click+=(_,_)=>action();
            actions.Children.Add(button);
        }

        internal void ClearInput()
        {
            input.Clear();
        }

        internal void FillOriginal()
        {
            // Only a blank field is filled, and a null original value gives 1. Selecting all then
            // lets the next keystroke replace the value.
            if (string.IsNullOrWhiteSpace(input.Text)) input.Text=(original()??1).ToString();
            input.Focus(); input.SelectAll();
        }
    }
}
