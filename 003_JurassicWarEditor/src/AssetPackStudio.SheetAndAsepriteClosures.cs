using System.Linq;
using JurassicWar.Core.Graphics;
using Maps = JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : System.Windows.Window
{
    private sealed class ig
    {
        public bool tileAspect;

        public PwarPalette palette;

        public byte[] original;

        public ie eat;

        // Fully decode, scale and convert before touching the live frame.
        internal byte[] eau()
        {
            var source = AssetImageImporter.Read(eat.path);
            // Ground is stretched to fill 32 × 32, so a non-square image would be distorted rather
            // than padded.
            if (tileAspect && ArtworkScaling.AspectDiffers(source.PixelWidth, source.PixelHeight, 32, 32))
                throw new System.IO.InvalidDataException($"The image is {source.PixelWidth} × {source.PixelHeight} px. Ground must fill the whole tile, so the tile needs a square image; crop it first. Nothing was changed.");
            // X and Y scale separately, so a 64 × 64 source becomes 0.5 × 0.5. An image already 32
            // × 32 skips the transform.
            var scaled = source.PixelWidth == 32 && source.PixelHeight == 32 ? source : new System.Windows.Media.Imaging.TransformedBitmap(source,
                new System.Windows.Media.ScaleTransform(32.0 / source.PixelWidth, 32.0 / source.PixelHeight));
            var frame = new IndexedSpriteConverter(palette).Convert(scaled, 0, false);
            if (frame.Width != 32 || frame.Height != 32) throw new System.IO.InvalidDataException("The image could not be resized to a 32 × 32 tile.");
            // Transparent and water pixels keep the original art.
            for (int i = 0; i < 32 * 32; i++) if (frame.Pixels[i] <= 1) frame.Pixels[i] = original[i];
            return frame.Pixels;
        }
    }

    private sealed class il
    {
        public AssetPackStudio ebh;

        public string classic;

        public string hdFolder;

        public System.Collections.Generic.SortedDictionary<string, int[]> offsets;

        public int count;

        public Maps.CustomAssetPack.Definition asset;

        public System.Func<Maps.CustomAssetPack.Frame, bool> ebi;

        internal void ebj(Maps.CustomAssetPack.Frame f, string name, int index)
        {
            // The new array is all zero, so index 0 exports as fully transparent without being
            // written.
            var bytes= new byte[f.Width*f.Height*4];
            for (int i=0;i<f.Pixels.Length;i++) {
                byte v = f.Pixels[i];
                if (v == 0) continue;
                // Index 1 exports as black at alpha 96, so it stays visible but is marked apart
                // from opaque palette colours.
                if (v == 1) { bytes[i*4+3]=96; continue; }
                var rgba = ebh._palette.Colors[v];
                bytes[i*4]=rgba.R; bytes[i*4+1]=rgba.G; bytes[i*4+2]=rgba.B; bytes[i*4+3]=255;
            }
            SaveRgbaPng(System.IO.Path.Combine(classic, name + ".png"), bytes, f.Width, f.Height);
            var hd = f.Hd;
            if (hd != null) {
                // The HD folder is created only when at least one frame has HD art.
                System.IO.Directory.CreateDirectory(hdFolder);
                SaveRgbaPng(System.IO.Path.Combine(hdFolder, name + ".png"), Maps.Fix166Assets.HdExportRgba(hd), hd.Width, hd.Height);
            }
            // Keys are "slot:index" with invariant digits, e.g. "3:0". A repeated key overwrites
            // the earlier entry. The value order is width, height, X, Y, FlippedX, FlippedY,
            // Ticks.
            offsets[f.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)] = new[] { f.Width, f.Height, f.X, f.Y, f.FlippedX, f.FlippedY, f.Ticks };
            count++;
        }

        internal bool ebk(Maps.CustomAssetPack.Frame f)
        {
            // True when no clip of the asset refers to this frame's slot.
            return !asset.Clips.Any(c => c.Slot == f.Slot);
        }
    }

    private sealed class io
    {
        public int start;

        public string path;

        public int w;

        public int h;

        public int margin;

        public int spacing;

        public bool skip;

        public bool rows;

        public int[] slots;

        public int ticks;

        public AssetPackStudio ebm;

        public Maps.CustomAssetPack.Definition asset;

        internal bool ebn(int s)
        {
            return s >= start;
        }

        // Decoding, grid checking and conversion happen on one sheet copy. Nothing is assigned to the
        // live animations until every selected frame/row has converted successfully.
        internal (int, Maps.CustomAssetPack.Frame[])[] ebo(IndexedSpriteConverter converter, System.Threading.CancellationToken token)
        {
            var state = new ip { ebq = this, converter = converter, token = token };
            state.sheet = AssetImageImporter.Read(path, state.token);
            // Null means the cells, margin and spacing do not tile the sheet exactly.
            var cells = Maps.Fix166Assets.SheetCells(state.sheet.PixelWidth, state.sheet.PixelHeight, w, h, margin, spacing);
            if (cells == null) throw new System.IO.InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "The sheet is {0} × {1} px: {2} × {3} px cells with a {4} px margin and {5} px spacing do not fit it exactly.", state.sheet.PixelWidth, state.sheet.PixelHeight, w, h, margin, spacing));
            var pixels = new System.Windows.Media.Imaging.FormatConvertedBitmap(state.sheet, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            state.stride = state.sheet.PixelWidth*4;
            // checked turns an oversized sheet into an OverflowException instead of a wrapped
            // buffer length.
            state.all = new byte[checked(state.stride*state.sheet.PixelHeight)];
            pixels.CopyPixels(state.all, state.stride, 0);
            // With skipping off, every cell is kept, including empty ones.
            var visible = cells.Where(state.ebs).ToArray();
            if (visible.Length == 0) throw new System.IO.InvalidDataException("Every cell of the sheet is empty.");
            if (!rows)
            {
                // Each visible cell takes the next slot in order, so there must be no more cells
                // than slots.
                if (visible.Length > slots.Length) throw new System.IO.InvalidDataException("The sheet has more visible frames than the remaining animation slots. Choose an earlier starting pose or split the sheet; no frames were imported.");
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(visible, state.ebu));
            }
            // Cells are (x, y). Grouping on y makes each sheet row one pose: rows run top to
            // bottom, frames left to right.
            var rowsOfSheet=visible.GroupBy(c=>c.Item2).OrderBy(g=>g.Key)
                .Select(g=>g.OrderBy(c=>c.Item1).ToArray()).ToArray();
            if (rowsOfSheet.Length > slots.Length) throw new System.IO.InvalidDataException("The sheet has more rows than the remaining poses. Choose an earlier starting pose or split the sheet; no frames were imported.");
            if (rowsOfSheet.Any(r=>r.Length>32)) throw new System.IO.InvalidDataException("A pose animation has at most 32 frames. Split the sheet; no frames were imported.");
            // The count checks all run before any cell is converted, so an oversized sheet fails
            // without conversion work.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(rowsOfSheet, state.ebv));
        }

        internal void ebp((int, Maps.CustomAssetPack.Frame[])[] poses)
        {
            ebm.CommitPoses(asset, poses);
            ebm._status.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Imported {0} sheet cells and converted them to the game palette.", poses.Sum(p => p.Item2.Length));
        }
    }

    private sealed class ip
    {
        public byte[] all;

        public int stride;

        public System.Windows.Media.Imaging.BitmapSource sheet;

        public IndexedSpriteConverter converter;

        public System.Threading.CancellationToken token;

        public io ebq;

        // A cell counts as empty when none of its pixels reaches the alpha threshold.
        internal bool ebr((int, int) c)
        {
            for (int y = c.Item2; y < c.Item2 + ebq.h; y++)
                for (int x = c.Item1; x < c.Item1 + ebq.w; x++)
                    if (all[y * stride + x * 4 + 3] >= 32) return false;
            return true;
        }

        internal bool ebs((int, int) c)
        {
            return !ebq.skip || !ebr(c);
        }

        internal System.Windows.Media.Imaging.BitmapSource ebt((int, int) c)
        {
            return new System.Windows.Media.Imaging.CroppedBitmap(sheet, new System.Windows.Int32Rect(c.Item1, c.Item2, ebq.w, ebq.h));
        }

        internal (int, Maps.CustomAssetPack.Frame[]) ebu((int, int) c, int i)
        {
            // The i-th visible cell goes to slots[i].
            return (ebq.slots[i], new[] { converter.Convert(ebt(c), ebq.slots[i], false, 512, token) });
        }

        internal (int, Maps.CustomAssetPack.Frame[]) ebv((int, int)[] r, int i)
        {
            var row = new iq { ebw = this, i = i };
            // Row i becomes the pose in slots[i]. All of its frames get the ticks chosen for the
            // sheet.
            return (ebq.slots[row.i], System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(r, row.ebx)));
        }
    }

    private sealed class iq
    {
        public int i;

        public ip ebw;
        internal Maps.CustomAssetPack.Frame ebx((int, int) c)
        {
            var frame = ebw.converter.Convert(ebw.ebt(c), ebw.ebq.slots[i], false, 512, ebw.token);
            frame.Ticks = ebw.ebq.ticks;
            return frame;
        }
    }

    private sealed class iu
    {
        public int start;

        public int template;

        public AssetPackStudio eca;

        public Maps.CustomAssetPack.Definition asset;

        public string path;

        public int[] all;

        public System.Collections.Generic.Dictionary<int, string> labels;

        public int unmatched;

        public int[] slots;

        public System.Collections.Generic.Dictionary<int, (int, int)> sizes;

        public bool spell;
        internal bool ecc(int s)
        {
            return s >= start;
        }

        internal string ecd(int s)
        {
            return PoseLabel(template, s);
        }

        internal (int, int) ece(int s)
        {
            var frame = eca.FrameForSlot(asset, s, 0);
            return (frame.Width, frame.Height);
        }

        // Named tags that do not match a pose are counted and skipped rather than thrown: one unrecognised tag must not discard every valid one. The failure is still surfaced as the result when nothing matches at all.
        internal (int, Maps.CustomAssetPack.Frame[])[] ecf(IndexedSpriteConverter converter, System.Threading.CancellationToken token)
        {
            var state=new iv{eci=this,token=token,converter=converter};
            state.doc=AsepriteFile.Read(path,state.ecj);
            var dict=new System.Collections.Generic.List<(int,AsepriteFile.Frame[])>();
            if(state.doc.Tags.Count>0)foreach(var t in state.doc.Tags){
                // ".png" is appended so tag names go through the same parser as file names. When
                // two tags name one pose, the first wins and later ones count as unmatched.
                var p=FolderPoseImport.Parse(t.Name+".png",template,all,ecg); if(p==null || dict.Any(x=>x.Item1==p.Value.Item1)){unmatched++;continue;}
                // Aseprite tag ranges include both ends, so From 2 and To 4 take three frames.
                dict.Add((p.Value.Item1,state.doc.Frames.Skip(t.From).Take(t.To-t.From+1).ToArray()));
            } else {
                if(state.doc.Frames.Count>slots.Length)throw new System.IO.InvalidDataException("The file has more frames than the remaining poses. Choose an earlier starting pose, or tag the frames with pose names in Aseprite.");
                // Without tags, each frame becomes a single-frame pose in slot order.
                for(int i=0;i<state.doc.Frames.Count;i++)dict.Add((slots[i],new[]{state.doc.Frames[i]}));
            }
            if(dict.Count==0)throw new System.IO.InvalidDataException("No Aseprite tag names a pose of this family. Name the tags after the poses (\"Pose 05\", \"pose5\" or the pose number).");
            if(dict.Any(x=>x.Item2.Length>32))throw new System.IO.InvalidDataException("A pose animation has at most 32 frames. Split the tag; no frames were imported.");
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(dict, state.eck));
        }

        internal string ecg(int s)
        {
            return labels[s];
        }

        internal void ech((int, Maps.CustomAssetPack.Frame[])[] prepared)
        {
            eca.CommitPoses(asset, prepared);
            eca._status.Text=string.Format(System.Globalization.CultureInfo.InvariantCulture,
                AsepriteDone, prepared.Sum(p=>p.Item2.Length), prepared.Length, prepared.Count(p=>p.Item2.Length>1), unmatched);
        }
    }
    private sealed class iv
    {
        public System.Threading.CancellationToken token;

        public AsepriteFile.Document doc;

        public IndexedSpriteConverter converter;

        public iu eci;

        internal (byte[] pixels, int width, int height) ecj(string image)
        {
            var b=AssetImageImporter.Read(image,token);
            var px=new byte[b.PixelWidth*b.PixelHeight*4];
            new System.Windows.Media.Imaging.FormatConvertedBitmap(b,System.Windows.Media.PixelFormats.Bgra32,null,0).CopyPixels(px,b.PixelWidth*4,0);
            // Aseprite layers are expected in RGBA, while WPF copies out BGRA.
            for(int i=0;i<px.Length;i+=4){(px[i],px[i+2])=(px[i+2],px[i]);} // BGRA -> RGBA
            return (px,b.PixelWidth,b.PixelHeight);
        }

        internal (int, Maps.CustomAssetPack.Frame[]) eck((int, AsepriteFile.Frame[]) p)
        {
            // Whether the pose is HD depends on the document size compared with the pose's current
            // frame size.
            var (w,h)=eci.sizes[p.Item1]; var hd=FolderPoseImport.IsHd(doc.Width,doc.Height,w,h);
            var imgs=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(p.Item2,BitmapOf));
            // Frames of an animation share one canvas so they stay aligned to each other. A single
            // frame is used as it is.
            var centred = imgs.Length > 1 ? IndexedSpriteConverter.SharedCanvas(imgs, eci.spell, hd) : imgs;
            return (p.Item1, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(centred, (image, i) => {
                var frame=hd? converter.ConvertHd(image,p.Item1,token):converter.Convert(image,p.Item1,false,512,token);
                // Each frame keeps its own Aseprite duration as ticks.
                frame.Ticks=FrameTicks(p.Item2[i]); return frame;
            })));
        }
    }

    private sealed class iw
    {
        public (int, int) p;

        internal bool ecl((int, AsepriteFile.Frame[]) x)
        {
            return x.Item1 == p.Item1;
        }
    }

    private sealed class jb
    {
        public System.Func<int, string> family;

        internal string ecu(Maps.CustomAssetPack.Definition a)
        {
            return family.Invoke(a.Template);
        }
    }

    private sealed class jl
    {
        public AssetPackStudio edp;

        public System.Windows.Controls.MenuItem pack;
        internal void edq(string label, System.Func<System.Threading.Tasks.Task> action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = label };
            // Only storage errors recognised by AssetStorageError are shown in the status bar. Any
            // other exception is not caught here.
            item.Click+=async(_,_)=>{try{await action();}catch(System.Exception ex) when (AssetStorageError(ex)){edp._status.Text=ex.Message;}};
            pack.Items.Add(item);
        }

        internal System.Threading.Tasks.Task edr()
        {
            return edp.SaveWorkflowAsync(false);
        }

        internal async System.Threading.Tasks.Task eds()
        {
            // Saving goes ahead only when KeepWorkflowDraft returns true.
            if (!edp.KeepWorkflowDraft()) return;
            await edp.SaveAsync(true);
        }

        internal System.Threading.Tasks.Task edt()
        {
            return edp.SaveWorkflowAsync(edp._use != null || edp.UseAsync != null);
        }

        internal void edu()
        {
            edp.UndoAssetDraft(false);
        }

        internal void edv()
        {
            edp.UndoAssetDraft(true);
        }
    }

    private sealed class jn
    {
        public bool replace;

        public AssetPackStudio edy;

        internal void edz()
        {
            // Throws before anything is committed, so a custom production link is never lost by
            // replacing.
            if (replace && edy._produces.SelectedItem is ProductChoice{Id:{}})throw new System.IO.InvalidDataException("This asset has a custom production output. Choose Original output first, or keep it independent; the production link was preserved.");
            // The draft is committed before the checkbox and properties are applied, then the
            // change is flagged and the view rebound.
            edy.CommitArtworkDraft();
            edy._replace.IsChecked = replace;
            edy.ApplyProperties();
            edy.Changed();
            edy.BindSelected();
        }
    }

    private sealed class jo
    {
        public System.Windows.Controls.TextBox input;

        public System.Windows.Controls.WrapPanel actions;

        public System.Func<int?> original;
        internal void eea(string name, System.Action action)
        {
            var button = new System.Windows.Controls.Button { Content=name, Margin=new System.Windows.Thickness(0,3,6,0) };
            // The button follows the input's enabled state, so it cannot act on a disabled field.
            button.SetBinding(System.Windows.UIElement.IsEnabledProperty, new System.Windows.Data.Binding(nameof(input.IsEnabled)) { Source = input });
            button.Click+=(_,_)=>action();
            actions.Children.Add(button);
        }

        internal void eeb()
        {
            input.Clear();
        }

        internal void eec()
        {
            // An empty field is filled with the original value, or 1 when there is none. Selecting
            // it lets typing replace it.
            if (string.IsNullOrWhiteSpace(input.Text)) input.Text=(original()??1).ToString();
            input.Focus(); input.SelectAll();
        }
    }
}
