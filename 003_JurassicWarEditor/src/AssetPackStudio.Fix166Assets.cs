/*
 * Adds the asset pack studio's export, preview and editing tools: saving a tile as a PNG,
 * recolouring HD art for preview, a pack budget report, an asset list filter, sound edits,
 * exporting an asset's frames to a folder with an offsets.json that import reads back, and a
 * sprite sheet slicer. Most of them work on the shared _pack and _palette and on control fields of
 * the class. Callers that measure or write the pack first run CommitArtworkDraft and
 * ApplyProperties, so that edits still only on screen are part of the result. The HD view options
 * change only copies of the pixels, and the on-screen view and the folder export both go through
 * them.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Graphics;
using JurassicWar.Editor.Localization;
using Microsoft.Win32;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SkiaSharp;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio
{
    private void ExportTileImage()
    {
        // A missing tile returns before any dialog opens. The suggested name numbers the set from
        // one and the tile by its own index.
        var pixels = CurrentTilePixels();
        if (pixels == null) return;
        var save = new Microsoft.Win32.SaveFileDialog { Filter = "PNG image|*.png",
            FileName = $"terrain{TileSetIndex + 1}-tile{_tileSelected}.png" };
        if (save.ShowDialog(this) != true) return;
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(TileBitmap(pixels)));
        using var stream = File.Create(save.FileName);
        encoder.Save(stream);
        _status.Text = "Tile exported as PNG.";
    }

    /// <summary>
    /// Every tribe, mirror, density or ground change redraws the current frame through
    /// ShowFrame(false).
    /// </summary>
    private UIElement BuildHdViewOptions()
    {
        var panel = new WrapPanel { ToolTip = HdViewTip };
        panel.Children.Add(_hdTribe);
        panel.Children.Add(_hdMirrored);
        panel.Children.Add(_hdDensity2);
        panel.Children.Add(_hdGround);
        _hdTribe.SelectionChanged += (_, _) => ShowFrame(false);
        foreach (var box in new[] { _hdMirrored, _hdDensity2, _hdGround })
        {
            box.Checked += (_, _) => ShowFrame(false);
            box.Unchecked += (_, _) => ShowFrame(false);
        }
        return panel;
    }

    /// <summary>
    /// Works on a clone of the BGRA buffer and never changes the HD art. Steps run in a fixed
    /// order: tribe recolour, half density, mirror, then the ground backdrop. So the ground is
    /// composited last, onto pixels that are already recoloured and mirrored.
    /// </summary>
    private byte[] HdViewOptions(CustomAssetPack.HdArt hd, byte[] bgra)
    {
        var width = hd.Width;
        var height = hd.Height;
        var count = width * height;
        var output = (byte[])bgra.Clone();
        // Index 0 means no tribe. The recolour needs two bytes per pixel after the first count*4
        // bytes of the data, so a shorter buffer skips it.
        if (_hdTribe.SelectedIndex > 0 && hd.Data.Length >= count * 6)
        {
            var ramp = HdRamps[_hdTribe.SelectedIndex];
            for (var i = 0; i < count; i++)
            {
                var coverage = hd.Data[count * 4 + i * 2];
                // Pixels with no coverage or fully transparent pixels keep their colour.
                if (coverage == 0 || output[i * 4 + 3] == 0) continue;
                // The map byte, times three, picks one of four ramp colours and a fraction between
                // two of them. Value 100 gives map 300, band 1 and frac 45, so the colour is
                // ramp[1]*210/255 plus ramp[2]*45/255. Value 255 gives band 3 and frac 0, and both
                // ends are ramp[3].
                var map = hd.Data[count * 4 + i * 2 + 1] * 3;
                var band = map / 255;
                var frac = map % 255;
                var low = ramp[Math.Min(band, 3)];
                var high = ramp[band < 3 ? band + 1 : 3];
                // Grey level from red, green and blue. The weights sum to 256 and the +128 rounds
                // the division, so the result stays within 0..255.
                var luma = (54 * output[i * 4 + 2] + 183 * output[i * 4 + 1] + 19 * output[i * 4] + 128) / 256;
                for (int channel = 0; channel < 3; channel++)
                {
                    // Channel 0 reads bits 16..23 of the ramp entry and writes BGRA offset 2, red.
                    // Channel 2 reads the low byte and writes blue.
                    var shift = (2 - channel) * 8;
                    var a = (int)((ulong)((low >> shift) & 0xFF) * (uint)(255 - frac) + (ulong)((high >> shift) & 0xFF) * (uint)frac + 127) / 255;
                    // Coverage blends the grey level toward the ramp colour. At 255 the pixel
                    // takes the ramp colour fully, and at 128 it is roughly half of each.
                    output[i * 4 + (2 - channel)] = (byte)((luma * (255 - coverage) + a * coverage + 127) / 255);
                }
            }
        }
        if (_hdDensity2.IsChecked == true) Fix166Assets.HalfDensity(output, width, height);
        if (_hdMirrored.IsChecked == true)
        {
            // Swaps all four bytes of each pixel with its mirror in the same row. With an odd
            // width the middle column stays in place.
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width / 2; x++)
                    for (var channel = 0; channel < 4; channel++)
                        (output[(y * width + x) * 4 + channel], output[(y * width + width - 1 - x) * 4 + channel]) =
                            (output[(y * width + width - 1 - x) * 4 + channel], output[(y * width + x) * 4 + channel]);
        }
        if (_hdGround.IsChecked == true)
        {
            var ground = GroundTileBgra();
            if (ground != null)
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        var i = (y * width + x) * 4;
                        // Each ground texel covers 4×4 output pixels, and the 32×32 tile repeats
                        // every 128 pixels. For x=130 and y=5, column 130/4%32 is 0 and row 5/4 is
                        // 1, so gi is (1*32+0)*4=128.
                        var gi = ((y / 4 % 32) * 32 + x / 4 % 32) * 4;
                        var alpha = output[i + 3];
                        for (int channel = 0; channel < 3; channel++)
                            output[i + channel] = (byte)((output[i + channel] * alpha + ground[gi + channel] * (255 - alpha)) / 255);
                        // Once composited, the pixel is opaque.
                        output[i + 3] = 255;
                    }
        }
        return output;
    }

    private byte[]? GroundTileBgra()
    {
        // Takes tile 16 of set 0 from the pack's own tiles first, as palette indices.
        var source = (_pack.Tiles ?? []).FirstOrDefault(t => t.Set == 0 && t.Tile == 16)?.Pixels;
        if (source == null)
        {
            var bank = TileBankProvider?.Invoke(0);
            // Otherwise it uses the tile bank for set 0, with tiles of 1024 bytes (32×32). Tile 16
            // starts at 16*1024 = 16384, and 17408 bytes is the smallest bank that holds all of
            // it.
            if (bank is { Length: >= 17408 }) source = bank.AsSpan(16384, 1024).ToArray();
        }
        if (source == null) return null;
        var output = new byte[32 * 32 * 4];
        for (var i = 0; i < 32 * 32; i++)
        {
            // Each palette index becomes an opaque BGRA pixel.
            var color = _palette.Colors[source[i]];
            output[i * 4] = color.B;
            output[i * 4 + 1] = color.G;
            output[i * 4 + 2] = color.R;
            output[i * 4 + 3] = 255;
        }
        return output;
    }

    internal void ShowPackBudget()
    {
        // ui-fix-171: measure the values as they are on screen, unsaved
        // imports and edits included.
        CommitArtworkDraft();
        ApplyProperties();
        var report = AssetPackBudget.Measure(_pack);
        // The report is translated one line at a time. TrimEnd('\r') lets lines split from CRLF
        // text still match their translations.
        var text = string.Join('\n', AssetPackBudget.Text(report, CustomAssetPack.MaximumWriteBytes)
            .Split('\n').Select(l => Localization.EditorLocalization.Translate(l.TrimEnd('\r'))));
        var box = new System.Windows.Controls.TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Margin = new Thickness(12),
        };
        var window = new Window { Owner = this, Title = BudgetTitle, Width = 760,
            Height = 520, Content = box, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background, Foreground = Foreground };
        // Stored before the modal dialog opens, so the text can be read while the window is up.
        LastBudgetText = text;
        window.ShowDialog();
    }

    internal string? LastBudgetText { get; private set; }

    private void BuildAssetSearch(DockPanel left)
    {
        // With the asset tools turned off, the search box is never added or wired.
        if (!Fix166Assets.AssetTools) return;
        DockPanel.SetDock(_assetSearch, Dock.Top);
        // Places the search box just above the asset list. If the list is not among the children,
        // IndexOf gives -1 and Math.Max turns that into 0.
        left.Children.Insert(Math.Max(0, left.Children.IndexOf(_assets)), _assetSearch);
        _assetSearch.TextChanged += (_, _) =>
        {
            var filter = _assetSearch.Text.Trim();
            // An empty or blank filter removes filtering. Otherwise an asset matches
            // case-insensitively on its name, its family name or the translated family name.
            _assets.Items.Filter = filter.Length == 0 ? null : item => item is CustomAssetPack.Definition asset
                && (asset.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || WorkflowFamilyName(asset.Template).Contains(filter, StringComparison.OrdinalIgnoreCase)
                    // ui-fix-176 (171 sweep): a translated search must match
                    // the translated family name the column shows.
                    || EditorLocalization.Translate(WorkflowFamilyName(asset.Template)).Contains(
                        filter, StringComparison.OrdinalIgnoreCase));
        };
    }

    private UIElement BuildSoundTools166()
    {
        var body = new StackPanel();
        var actions = new WrapPanel();
        body.Children.Add(actions);
        // Each button goes through EditSound, which swaps the edited clip into the slot.
        AddButton(actions, "Normalise", () => EditSound("Normalised",
            (s, rate) => AssetSoundTools.Normalise(s, 98)));
        AddButton(actions, "Trim silence", () => EditSound("Silence trimmed",
            (s, rate) => AssetSoundTools.TrimSilence(s, 2)));
        AddButton(actions, "Fade in / out", () => EditSound("Faded",
            (s, rate) => AssetSoundTools.Fade(s, rate,
                int.TryParse(_fadeIn.Text, out var i) ? i : 0, int.TryParse(_fadeOut.Text, out var o) ? o : 0)));
        var fades = new WrapPanel();
        body.Children.Add(fades);
        fades.Children.Add(Field("Fade in · ms", _fadeIn));
        fades.Children.Add(Field("Fade out · ms", _fadeOut));
        AddAsyncButton(body, "Import sounds by slot number…", () => ImportSoundsBySlotAsync(null));
        body.Children.Add(_trimLong);
        body.Children.Add(_dither);
        var wave = new WrapPanel { Margin = new Thickness(0, 6, 0, 0),
            ToolTip = WaveZoomTip };
        body.Children.Add(wave);
        wave.Children.Add(Field("Waveform zoom", _waveZoom));
        wave.Children.Add(Field("Position", _waveStart));
        _waveZoom.ValueChanged += (_, _) => DrawSoundWave();
        _waveStart.ValueChanged += (_, _) => DrawSoundWave();
        // The checkboxes are set from the importer settings before their handlers are attached, so
        // that first assignment writes nothing back.
        _trimLong.IsChecked = AssetAudioImporter.TrimToLimit;
        _dither.IsChecked = AssetAudioImporter.DitherWav16;
        _trimLong.Checked += (_, _) => AssetAudioImporter.TrimToLimit = true;
        _trimLong.Unchecked += (_, _) => AssetAudioImporter.TrimToLimit = false;
        _dither.Checked += (_, _) => AssetAudioImporter.DitherWav16 = true;
        _dither.Unchecked += (_, _) => AssetAudioImporter.DitherWav16 = false;
        return new Expander { Header = SoundToolsHeader, Content = body, Margin = new Thickness(0, 8, 0, 0) };
    }

    /// <summary>
    /// Returns the slice of samples the waveform shows.
    /// </summary>
    private byte[] WaveWindow(byte[] samples)
    {
        // Zoom 1 shows the whole clip; more zoom shows a narrower window, the
        // position slider moves it along.
        var zoom = Math.Max(1.0, _waveZoom.Value);
        // The window holds samples.Length / zoom samples, at least one.
        var length = Math.Max(1, (int)(samples.Length / zoom));
        // The position slider runs from 0 to 1 across the room left after the window. For 1000
        // samples at zoom 4 and position 0.5, the length is 250 and the start is 375, so samples
        // 375..624 are shown.
        var start = (int)((samples.Length - length) * Math.Clamp(_waveStart.Value, 0, 1));
        // At zoom 1 the same array comes back, not a copy.
        return zoom <= 1 ? samples : samples[start..(start + length)];
    }

    // The edited clip keeps the slot's interval and volume.
    internal void EditSound(string what, Func<byte[], int, byte[]> edit)
    {
        // Does nothing unless a sound row is selected.
        if (SoundAction is not { } row) return;
        ApplyProperties();
        // The slot must match both the row's resource and the asset that owns the sound edit.
        var slot = _pack.Sounds.FirstOrDefault(s => s.Resource == row.Resource
            && s.Asset == SoundEditOwner());
        // The edit works on the playback samples and rate. A slot with no playable clip only
        // reports that no tool applied.
        if (slot == null || AssetWave.Playback(slot) is not (var original, var rate))
        {
            _soundPlaybackStatus.Text = SoundToolNone;
            return;
        }
        FlushAssetHistory();
        // A new Sound is built, not the old one changed. Its rate is the playback rate, so the
        // duration shown below matches the edited samples.
        var edited = new CustomAssetPack.Sound
        {
            Asset = slot.Asset, Resource = slot.Resource, Name = slot.Name, Rate = rate,
            IntervalSeconds = slot.IntervalSeconds, VolumePercent = slot.VolumePercent,
            Samples = edit(original, rate),
        };
        ValidatePreparedSound(edited);
        // Replaces the slot at its own index, so the order of the sound list stays the same.
        _pack.Sounds[_pack.Sounds.IndexOf(slot)] = edited;
        Changed();
        FlushAssetHistory();
        BindSounds();
        _soundPlaybackStatus.Text = string.Format(
            CultureInfo.InvariantCulture, SoundToolDone, EditorLocalization.Translate(what),
            (edited.Samples.Length / (double)edited.Rate).ToString("0.00", CultureInfo.InvariantCulture),
            edited.Rate);
    }

    internal int ExportAssetFolder(string? folder = null)
    {
        // ui-fix-171: frames the artist has drawn but not yet committed are
        // not in Selected.Frames, so the export shipped the old pixels.
        if (Selected is not { } asset) return 0;
        CommitArtworkDraft();
        ApplyProperties();
        if (folder == null)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = EditorLocalization.Translate("Choose an empty folder for the exported frames"),
                UseDescriptionForTitle = true,
            })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return 0;
                folder = dialog.SelectedPath;
            }
        }

        // Classic frames go into Classic and HD art into HD, with offsets.json written to the
        // chosen folder above both.
        var classic = Path.Combine(folder, "Classic");
        var hdFolder = Path.Combine(folder, "HD");
        Directory.CreateDirectory(classic);
        // ui-fix-166 review: the map keeps (w,h,x,y,fx,fy,ticks);
        // ApplyExportedOffsets only reads the first seven.
        var offsets = new SortedDictionary<string, int[]>(StringComparer.Ordinal);
        var count = 0;
        void Export(CustomAssetPack.Frame frame, string label, int tick)
        {
            // The frame's indexed pixels through the palette, and its own HD art, as the sheet and
            // GIF exports draw them.
            var bgra = BgraOf(AnimationExport.Picture(frame, _palette.Colors, false).Rgba);
            if (frame.Hd is { } hd)
            {
                var hdName = Normalised($"{label}.png");
                var hdf = HdViewOptions(hd, BgraOf(Fix166Assets.HdExportRgba(hd)));
                // HD entries are keyed under an HDView/ prefix, so they sit apart from the classic
                // entry of the same file name.
                offsets[$"HDView/{hdName}"] = [hd.Width, hd.Height,
                    frame.X, frame.Y, frame.FlippedX, frame.FlippedY, tick];
                // The HD PNG gets its offsets scaled from the classic frame size to the HD size.
                ToolPng(hdFolder, hdName, hdf, hd.Width, hd.Height,
                    Fix166Assets.ScaleOffsets(frame.X, frame.Y, hd.Width, hd.Height,
                        frame.Width, frame.Height));
            }
            var demoName = Normalised(label + "_Demo.png");
            // The team-coloured demo copy gets a Demo folder and no offsets entry: beside the frame,
            // Import folder… would read "pose 01 demo" as another frame of pose 01.
            var demoBgra = Fix166Assets.PlayerDemoColoured(bgra, _playerPreviewTeam);
            ToolPng(Path.Combine(folder, "Demo"), demoName, demoBgra,
                frame.Width, frame.Height, (-frame.X, -frame.Y));
            var name = Normalised($"{label}.png");
            // The PNG is written with the negated frame offset.
            ToolPng(classic, name, bgra, frame.Width, frame.Height, (-frame.X, -frame.Y));
            offsets[name] = [frame.Width, frame.Height, frame.X, frame.Y,
                frame.FlippedX, frame.FlippedY, tick];
            // count counts frames, not files. Each frame writes two classic PNGs, plus one HD PNG
            // when the frame has HD art.
            ++count;
        }
        String Normalised(string file) => Fix166Assets.NormalisedArtName(file);
        // Still frames whose pixel count doesn't match width*height are skipped. Their tick is
        // 0, while clip frames keep their own ticks, which Import folder… reads back.
        foreach (var frame in asset.Frames.Where(frame => frame.Pixels.Length == frame.Width * frame.Height))
            Export(frame, PoseLabel(asset.Template, frame.Slot), 0);
        foreach (var clip in asset.Clips)
            for (var f = 0; f < clip.Frames.Count; ++f)
                Export(clip.Frames[f], PoseLabel(asset.Template, clip.Slot) + " - " + (f + 1).ToString("00", CultureInfo.InvariantCulture), clip.Frames[f].Ticks);
        // The map is written once, after every frame, so a failure partway through leaves no
        // offsets.json from this export.
        File.WriteAllText(Path.Combine(folder, "offsets.json"), JsonSerializer.Serialize(offsets, new JsonSerializerOptions { WriteIndented = true }));
        _status.Text = string.Format(CultureInfo.InvariantCulture, ExportFolderDone, count, asset.Name, folder);
        return count;
    }

    // Reads an offsets.json beside the file or one folder up (the export writes it above Classic
    // and HD) and applies the entry of this file, keyed by its name, to the frame made from it;
    // the offsets only with offsets set and the frame at the size the entry was exported at.
    private static void ApplyExportedOffsets(CustomAssetPack.Frame frame, string anyFile, bool offsets)
    {
        if (!Fix166Assets.AssetTools) return;
        // Looks first in the file's own folder, then in its parent. For a file at a drive root,
        // the parent lookup gives an empty string and is skipped.
        foreach (var candidate in new[] { Path.GetDirectoryName(anyFile),
                 Path.GetDirectoryName(Path.GetDirectoryName(anyFile) ?? "") })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            var path = Path.Combine(candidate, "offsets.json");
            if (!File.Exists(path)) continue;
            try
            {
                var map = JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(path));
                // The key is the bare file name, and entries with fewer than seven values are
                // ignored.
                if (map != null && map.TryGetValue(Path.GetFileName(anyFile), out var o) && o.Length >= 7)
                { if (offsets && o[0] == frame.Width && o[1] == frame.Height)
                  { frame.X = o[2]; frame.Y = o[3]; frame.FlippedX = o[4]; frame.FlippedY = o[5]; }
                  // A still stores 0 and keeps its ticks. A clip frame takes its stored tick
                  // count, clamped to 1..120.
                  if (o[6] > 0) frame.Ticks = Math.Clamp(o[6], 1, 120); }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* unreadable */ }
            // The first offsets.json found ends the search, even when it cannot be read or has no
            // entry for this file.
            return;
        }
    }

    private UIElement BuildSheetSlicer()
    {
        var body = new StackPanel { ToolTip = SheetMarginTip };
        AddButton(body, "Choose sheet…", () => ChooseSheet(null));
        body.Children.Add(_sheetPreview);
        body.Children.Add(_sheetInfo);
        var margins = new WrapPanel();
        body.Children.Add(margins);
        margins.Children.Add(Field("Margin", _sheetMargin));
        margins.Children.Add(Field("Spacing", _sheetSpacing));
        body.Children.Add(_sheetSkipEmpty);
        _sheetRows.ToolTip = SheetRowsTip;
        body.Children.Add(_sheetRows);
        foreach (var box in new[] { _cellWidth, _cellHeight, _sheetMargin, _sheetSpacing })
            box.TextChanged += (_, _) => DrawSheetGrid();
        // Imports from the last chosen sheet path.
        AddAsyncButton(body, "Import sheet with margins…", () => ImportSlicedSheetAsync(_sheetPath));
        return body;
    }

    internal void ChooseSheet(string? path)
    {
        if (path == null)
        {
            var open = new Microsoft.Win32.OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
            if (open.ShowDialog(this) != true) return;
            path = open.FileName;
        }
        // The sheet is read before any state changes, so if the read fails the previous sheet
        // stays selected.
        var image = AssetImageImporter.Read(path, default);
        _sheetPath = path;
        _sheetImage = image;
        var bgra = new byte[image.PixelWidth * image.PixelHeight * 4];
        // Converts to packed Bgra32 with a stride of width*4, the layout DetectCells reads.
        new System.Windows.Media.Imaging.FormatConvertedBitmap(
                image, System.Windows.Media.PixelFormats.Bgra32, null, 0)
            .CopyPixels(bgra, image.PixelWidth * 4, 0);
        // When a cell size is detected, margin and spacing reset to 0.
        if (Fix166Assets.DetectCells(bgra, image.PixelWidth, image.PixelHeight) is var detected
            && detected != null)
        {
            _cellWidth.Text = detected.Value.Item1.ToString(CultureInfo.InvariantCulture);
            _cellHeight.Text = detected.Value.Item2.ToString(CultureInfo.InvariantCulture);
            _sheetMargin.Text = "0";
            _sheetSpacing.Text = "0";
            // The info line shows the columns and rows the detected size gives. A 256×128 sheet
            // with 32×32 cells reads 8 by 4.
            _sheetInfo.Text = string.Format(CultureInfo.InvariantCulture, SheetDetected,
                image.PixelWidth, image.PixelHeight, detected.Value.Item1, detected.Value.Item2,
                image.PixelWidth / detected.Value.Item1, image.PixelHeight / detected.Value.Item2);
        }
        else _sheetInfo.Text = string.Format(CultureInfo.InvariantCulture,
            SheetNotDetected, image.PixelWidth, image.PixelHeight);
        DrawSheetGrid();
    }

    private void DrawSheetGrid()
    {
        if (_sheetImage is not { } image) { _sheetPreview.Source = null; return; }
        // Text that does not parse leaves the value at 0.
        _ = int.TryParse(_cellWidth.Text, out var cw);
        _ = int.TryParse(_cellHeight.Text, out var ch);
        _ = int.TryParse(_sheetMargin.Text, out var margin);
        _ = int.TryParse(_sheetSpacing.Text, out var spacing);
        var group = new System.Windows.Media.DrawingGroup();
        using (var context = group.Open())
        {
            context.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            // Grid lines thicken with the image, at least 1 px wide. A 1200 px wide sheet gets 4
            // px lines.
            var pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gold,
                Math.Max(1, image.PixelWidth / 300.0));
            pen.Freeze();
            // Negative margin or spacing counts as 0.
            var positions = Fix166Assets.SheetCells(image.PixelWidth, image.PixelHeight,
                cw, ch, Math.Max(0, margin), Math.Max(0, spacing));
            // When SheetCells gives no cells, a translucent red wash covers the whole sheet in
            // place of a grid.
            if (positions == null)
                context.DrawRectangle(new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(70, 200, 40, 40)), null,
                    new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            else
                foreach (var (_, _, x, y) in positions)
                    context.DrawRectangle(null, pen, new Rect(x, y, cw, ch));
        }
        // The drawing and its image are frozen, so they can no longer be changed once they are the
        // preview's source.
        group.Freeze();
        var drawing = new System.Windows.Media.DrawingImage(group);
        drawing.Freeze();
        _sheetPreview.Source = drawing;
    }
}
