/*
 * Brings artwork into the selected custom asset in three ways: from a sprite sheet cut into cells,
 * from an Aseprite file, or from a folder of HD images matched to poses by file name. It also
 * shows a pack library browser. Each import passes two delegates to RunImageImportAsync: the first
 * builds frames from the source file, and the second stores them. The sheet and Aseprite imports
 * both store through CommitPoses, which checks every prepared frame before it stores any.
 * ScanLibrary and MapsUsingPack walk a folder tree with a cap on file count, and ShowPackLibrary
 * builds a searchable dialog on top of them.
 */
using System.IO;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Graphics;
using JurassicWar.Editor.Combat;
using WindowsPoint = System.Windows.Point;
using WindowsSize = System.Windows.Size;
using MediaPixelFormats = System.Windows.Media.PixelFormats;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using RadioButton = System.Windows.Controls.RadioButton;

using WindowsMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WindowsMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WindowsMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using JurassicWar.Editor.Localization;
using WindowsApplication = System.Windows.Application;
using WindowsBrushes = System.Windows.Media.Brushes;
using WindowsButton = System.Windows.Controls.Button;
using WindowsCheckBox = System.Windows.Controls.CheckBox;
using WindowsColor = System.Windows.Media.Color;
using WindowsComboBox = System.Windows.Controls.ComboBox;
using WindowsContextMenu = System.Windows.Controls.ContextMenu;
using WindowsDialogResult = System.Windows.Forms.DialogResult;
using WindowsDockPanel = System.Windows.Controls.DockPanel;
using WindowsGrid = System.Windows.Controls.Grid;
using WindowsImage = System.Windows.Controls.Image;
using WindowsItemsControl = System.Windows.Controls.ItemsControl;
using WindowsMenu = System.Windows.Controls.Menu;
using WindowsMenuItem = System.Windows.Controls.MenuItem;
using WindowsMessageBox = System.Windows.MessageBox;
using WindowsMessageBoxButton = System.Windows.MessageBoxButton;
using WindowsMessageBoxImage = System.Windows.MessageBoxImage;
using WindowsMessageBoxResult = System.Windows.MessageBoxResult;
using WindowsTextBlock = System.Windows.Controls.TextBlock;
using WindowsTextBox = System.Windows.Controls.TextBox;
using WindowsWindow = System.Windows.Window;
using WindowsSlider = System.Windows.Controls.Slider;
using WindowsPanel = System.Windows.Controls.Panel;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio
{
    // "Import sliced sheet…": one already-cut picture is lifted in one move.
    internal async Task<bool> ImportSlicedSheetAsync(string? path)
    {
        // With no asset selected, the method returns false before it parses fields or opens a
        // dialog.
        var asset = Selected;
        if (asset is null)
            return false;
        // All four layout fields are checked before the file dialog opens. A bad value throws
        // rather than returning false, so a cell width of "0" or a margin of "5000" surfaces as an
        // error.
        if (!int.TryParse(_cellWidth.Text, out int cellWidth)
            || !int.TryParse(_cellHeight.Text, out int cellHeight)
            || !int.TryParse(_sheetMargin.Text, out int margin)
            || !int.TryParse(_sheetSpacing.Text, out int spacing)
            || cellWidth is < 1 or > 8192 || cellHeight is < 1 or > 8192
            || margin is < 0 or > 4096 || spacing is < 0 or > 4096)
            throw new InvalidDataException("Cell size must be 1–8192 pixels; margin and spacing 0–4096.");

        if (path is null)
        {
            // A null path prompts for a file, and cancelling returns false without importing.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }

        // A negative selection counts as slot 0. With editable slots 0, 2, 5 and 7 and slot 3
        // selected, slots becomes [5, 7], and a third cell group gets -1.
        int start = Math.Max(0, SelectedSlot);
        int[] slots = EditableSlots(asset).Where(s => s >= start).ToArray();
        bool skip = _sheetSkipEmpty.IsChecked == true;
        bool rows = _sheetRows.IsChecked == true;
        // Ticks fall back to 3 when the text does not parse or lies outside 1–120, so "0" and
        // "200" both give 3.
        int ticks = int.TryParse(_animationTicks.Text, out int parsedTicks)
            ? parsedTicks : 3;
        ticks = ticks is >= 1 and <= 120 ? ticks : 3;

        // Each cell, or with "One row per pose" each row, takes the next slot; groups past the last
        // editable slot at or after the selection are paired with -1. A row of several cells
        // becomes the pose's loop, each frame lasting the animation ticks.
        return await RunImageImportAsync((converter, token) =>
        {
            var sheet = AssetImageImporter.Read(path!);
            // Each element Cells yields is one group of cell rectangles, and the group's position
            // picks its slot from the slots array.
            return SpriteSheetSlice.Cells(ArtworkScaling.Rgba(sheet), sheet.PixelWidth, sheet.PixelHeight, cellWidth, cellHeight, rows,
                    margin, spacing, skip)
                .Select((cells, i) =>
                {
                    int slot = i < slots.Length ? slots[i] : -1;
                    return (slot, cells.Select(c =>
                    {
                        // Every crop uses the requested cell size at the cell's left and top.
                        // Freezing makes the bitmap read-only, which lets the converter use it
                        // away from the thread that created it.
                        var cell = new System.Windows.Media.Imaging.CroppedBitmap(sheet, new Int32Rect(c.Left, c.Top, cellWidth, cellHeight));
                        cell.Freeze();
                        // The slot passed in may be -1 for groups beyond the available slots.
                        var frame = converter.Convert(cell, slot);
                        frame.Ticks = ticks;
                        return frame;
                    }).ToArray());
                })
                .ToArray();
        }, prepared =>
        {
            CommitPoses(asset, prepared);
            // The count covers every frame in every group, so groups of 4, 4 and 1 frames report
            // 9.
            _status.Text = string.Format(CultureInfo.InvariantCulture,
                EditorLocalization.Translate("Sliced {0} frames into this asset."), prepared.Sum(p => p.Item2.Length));
        }, reloadTemplates: true);
    }

    // Single frames go in as frames; a run of several frames becomes a clip of its own.
    private void CommitPoses(CustomAssetPack.Definition asset, (int, CustomAssetPack.Frame[])[] prepared)
    {
        // An empty import returns before Changed or RefreshFrames runs, leaving the asset and its
        // view untouched.
        if (prepared.Length == 0)
            return;
        // The form's edits are applied first, since RefreshFrames rebinds the form. The frames are
        // validated before any is stored, so a throw leaves the artwork as it was. Singles are
        // checked as one batch; each run is checked on its own as a clip.
        ValidateArtworkProperties(prepared.SelectMany(p => p.Item2));
        // Only groups of exactly one frame are singles. Groups with no frames are neither singles
        // nor runs, so nothing of theirs is validated or stored.
        var singles = prepared.Where(p => p.Item2.Length == 1).Select(p => p.Item2[0]).ToArray();
        if (singles.Length != 0)
            ValidatePreparedArtwork(singles, false, null);
        // Each run goes through validation separately with the clip flag set, so a fault in one
        // run stops the commit before anything is stored.
        foreach (var run in prepared.Where(p => p.Item2.Length > 1))
            ValidatePreparedArtwork(run.Item2, true, null);
        foreach (var frame in singles)
            PutFrame(frame);
        foreach (var run in prepared.Where(p => p.Item2.Length > 1))
        {
            // KeepClipSettings receives the new clip while the old clip for the slot is still in
            // asset.Clips, so that call can still see the old clip.
            var clip = Fix166Assets.KeepClipSettings(asset, new CustomAssetPack.Clip
            {
                Slot = run.Item1,
                Frames = run.Item2.ToList(),
            });
            // Both an old clip and an old single frame at this slot are removed, so the slot ends
            // up holding only the new clip.
            asset.Clips.RemoveAll(c => c.Slot == run.Item1);
            asset.Frames.RemoveAll(f => f.Slot == run.Item1);
            asset.Clips.Add(clip);
            // Math.Max only ever raises the version. A clip in slot 130, or any clip in a scenery
            // template, needs at least 3; other clips need 2, so a pack already at 5 stays at 5.
            _pack.Version = Math.Max(_pack.Version,
                run.Item1 >= 128 || CustomAssetPack.IsScenery(asset.Template) ? 3 : 2);
        }
        // Any frame carrying HD data lifts the pack to version 8 or higher.
        if (prepared.Any(p => p.Item2.Any(f => f.Hd != null)))
            _pack.Version = Math.Max(_pack.Version, 8);
        Changed();
        // The lowest slot prepared is shown, and it can be -1 when a sheet had more groups than
        // slots.
        RefreshFrames(prepared.Min(p => p.Item1));
    }

    internal async Task<bool> ImportAsepriteAsync(string? path = null)
    {
        // Same guard as the sheet import: without a selected asset nothing opens and false is
        // returned.
        var asset = Selected;
        if (asset is null)
            return false;
        if (path is null)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Aseprite|*.aseprite;*.ase;*.json" };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }

        int start = Math.Max(0, SelectedSlot);
        // Every editable slot feeds the label and size lookups, so named tags can match any slot.
        // Untagged loops are placed only from the selected slot onward.
        var all = EditableSlots(asset).ToArray();
        int[] slots = all.Where(s => s >= start).ToArray();
        var template = asset.Template;
        bool spell = SpellAnimationCatalog.IsTemplate(template);
        var labels = all.ToDictionary(s => s,
            s => PoseLabel(template, s));
        var sizes = all.ToDictionary(s => s, FrameSize.Dimensions);
        // Set inside the prepare delegate and read later by the commit delegate to build the
        // status message.
        int unmatched = 0;
        return await RunImageImportAsync((converter, token) =>
        {
            var sheet = AsepriteReader.Read(path!);
            var (named, anonymous) = AsepriteReader.Assign(sheet, template, labels, sizes, converter);
            // A named entry with no frames is a tag that matched no slot; it is counted here and
            // dropped below.
            unmatched = named.Count(u => u.Item2 is []);
            // The counter runs across all loops and advances once per frame, not once per loop.
            // With slots [4, 6, 9], loops of two frames and one frame take slots 4 and 6, then 9,
            // and land at poses 4 and 9; slot 6 is used only inside the first loop.
            int next = 0;
            var loops = Stargazer.VerifySequence(sheet, anonymous, StargazerForm.Of(template, spell))
                .Select(loop => loop.Select(i =>
                {
                    int index = next++;
                    // Frames past the last available slot get int.MaxValue as a marker, and the
                    // filter below drops any loop whose first frame carries it.
                    return IndexedSpriteConverter.MakeFrame(
                        converter.ClassicPixels(AsepriteReader.Bgra(sheet.Frames[i].Rgba), sheet.Frames[i].Width, sheet.Frames[i].Height),
                        sheet.Frames[i].Width, sheet.Frames[i].Height, index < slots.Length ? slots[index] : int.MaxValue, spell);
                }).ToArray())
                .Where(frames => frames.Length > 0 && frames[0].Slot != int.MaxValue)
                .Select(frames => (frames[0].Slot, frames));
            // Named poses come before anonymous loops, and each pose's slot is taken from its
            // first frame.
            return named.Where(u => u.Item2.Length > 0)
                .Select(u => (u.Item2[0].Slot, u.Item2))
                .Concat(loops)
                .ToArray();
        }, prepared =>
        {
            CommitPoses(asset, prepared);
            // The count is of poses, not frames, and a skipped-tag note is appended only when some
            // tags matched nothing.
            _status.Text = string.Format(CultureInfo.InvariantCulture,
                    EditorLocalization.Translate("Imported {0} poses into this asset."), prepared.Length)
                + (unmatched == 0 ? ""
                    : string.Format(CultureInfo.InvariantCulture,
                        EditorLocalization.Translate(" {0} tags matched no slot of this asset and were skipped."), unmatched));
        }, reloadTemplates: true);
    }

    // The artist names the folder their poses live in; each image names its own
    // pose. Prepared off the UI thread (one HD decode per image); committing it
    // is the checked part.
    internal async Task<int> AttachHdFolderAsync(string? folder = null)
    {
        var asset = Selected;
        if (asset is null)
            return 0;
        // Pending form edits are written to the asset before any target frame is chosen, so the HD
        // data attaches to the current frames.
        CommitArtworkDraft();
        ApplyProperties();
        if (folder is null)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = EditorLocalization.Translate("Choose a folder of HD images named after poses"),
                UseDescriptionForTitle = true,
            };
            // Cancelling the folder dialog returns 0 without changing anything.
            if (dialog.ShowDialog() != WindowsDialogResult.OK)
                return 0;
            folder = dialog.SelectedPath;
        }

        // Files whose name names no pose (or that cannot be read) are left out of the plan and
        // count as unmatched.
        var poses = FolderImportPlan(folder, out var skipped);
        var work = new List<(CustomAssetPack.Frame, string)>();
        int unmatched = skipped.Count;
        foreach (var pose in poses)
        {
            // A clip takes its frames by position; a single frame answers otherwise.
            var clip = asset.Clips.FirstOrDefault(c => c.Slot == pose.Slot);
            var frame = asset.Frames.FirstOrDefault(f => f.Slot == pose.Slot);
            foreach (var file in pose.Files)
            {
                // A lone file without a frame number takes the first frame;
                // numbered files count from 1.
                int index = pose.Files.Length == 1 && pose.Files[0].Frame == 0
                    ? 0 : Math.Max(0, file.Frame - 1);
                // A clip at the slot takes priority over a single frame there. An index past the
                // clip's frame count, or a slot with neither a clip nor a frame, yields no target.
                var target = clip is not null ? index < clip.Frames.Count ? clip.Frames[index] : null : frame;
                if (target is null)
                {
                    unmatched++;
                    continue;
                }
                work.Add((target, file.Path));
            }
        }
        // When no file found a target, the status reports zero made and the import is not run at
        // all.
        if (work.Count == 0)
        {
            _status.Text = string.Format(CultureInfo.InvariantCulture, HdOnlyDone, 0, unmatched);
            return 0;
        }

        int made = 0;
        // Each HD image is decoded and fitted to its target frame in the prepare delegate, with
        // the cancellation token passed through.
        await RunImageImportAsync((converter, token) => work.Select(w => IndexedSpriteConverter.HdForFrame(
                AssetImageImporter.Read(w.Item2, token), w.Item1,
                token)).ToArray(), hds =>
        {
            // Validate all of them first.
            for (int i = 0; i < hds.Length; i++)
            {
                // Every HD image is checked against its frame's width and height before any is
                // attached, so one failure throws and leaves all frames without new HD data.
                var problem = hds[i].Problem(work[i].Item1.Width, work[i].Item1.Height, hds[i].Data.Length);
                if (problem is not null)
                    throw new InvalidDataException(problem);
            }
            for (int i = 0; i < hds.Length; i++)
                work[i].Item1.Hd = hds[i];
            // made is set only inside the commit delegate, so it stays 0 when that delegate does
            // not run.
            made = hds.Length;
            _pack.Version = Math.Max(_pack.Version, 8);
            Changed();
            ShowFrame();
            _status.Text = string.Format(CultureInfo.InvariantCulture, HdOnlyDone, made, unmatched);
        }, reloadTemplates: false);
        return made;
    }

    internal static List<LibraryEntry> ScanLibrary(string folder, Func<int, string> family, int limit = 500, Rgba32[]? palette = null)
    {
        var entries = new List<LibraryEntry>();
        try
        {
            // The cap applies to files enumerated. An IO or access error partway through the walk
            // ends the scan, but entries already collected are still returned.
            foreach (var path in Directory.EnumerateFiles(folder, "*.jwassets", SearchOption.AllDirectories).Take(limit))
            {
                // Files that PeekPack cannot describe come back as null and are skipped.
                var entry = PeekPack(path, family, palette);
                if (entry is not null)
                    entries.Add(entry);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        // Entries are sorted by name with the natural comparer.
        return entries.OrderBy(e => e.Name, Fix166Assets.NaturalComparer.Instance).ToList();
    }

    // Maps that list this pack.
    internal static List<string> MapsUsingPack(string folder, string packId, int limit = 200)
    {
        var maps = new List<string>();
        try
        {
            // Map files are capped at 200 by default. An error that stops the whole walk still
            // returns the maps found so far.
            foreach (var path in Directory.EnumerateFiles(folder, "*.jwmap", SearchOption.AllDirectories).Take(limit))
            {
                try
                {
                    var load = CustomMapFile.Load(path);
                    // The pack is matched by comparing each listed Id's string form with packId. A
                    // map with no pack list fails the test through the is-true check.
                    if (load.Info.AssetPacks?.Any(p => p.Id.ToString() == packId) is true)
                        maps.Add(Path.GetFileName(path));
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException
                    or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    // One unreadable map never hides the rest.
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        // Only file names are returned, so same-named maps in different subfolders show up with
        // identical names.
        return maps;
    }

    private string SafeFamily(int template)
    {
        try
        {
            // Templates below 40 are unit ids, named from the catalog or shown as the number.
            // Higher templates shift down by 39 for TreeLabels, so template 40 asks for label 1.
            return template < 40
                ? _catalog.Units.FirstOrDefault(u => u.Id == template)?.Name ?? template.ToString(CultureInfo.InvariantCulture)
                : TreeLabels.Get(template - 39);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // If either lookup throws one of these exceptions, the raw template number is shown
            // instead.
            return template.ToString(CultureInfo.InvariantCulture);
        }
    }

    internal void ShowPackLibrary()
    {
        using var folderBrowser = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = EditorLocalization.Translate("Choose a folder with asset packs"),
            UseDescriptionForTitle = true,
        };
        if (folderBrowser.ShowDialog() != WindowsDialogResult.OK)
            return;
        string folder = folderBrowser.SelectedPath;
        // The scan runs before the window is built and can take up to 500 pack files. The palette
        // is passed so entries can be built with the editor's colors.
        var entries = ScanLibrary(folder, SafeFamily, 500, _palette.Colors);

        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock
        {
            Text = LibraryHint,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
        var search = new WindowsTextBox
        {
            Margin = new Thickness(0, 0, 0, 6),
            ToolTip = "Search assets by name or family",
        };
        top.Children.Add(search);

        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var usage = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        footer.Children.Add(usage);
        var buttons = new WrapPanel();
        footer.Children.Add(buttons);

        var list = new ListBox
        {
            ItemsSource = entries,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        // Each row binds an entry's Thumbnail and Text. Nearest-neighbour scaling keeps small
        // sprites sharp at 48 pixels.
        list.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"
            + "<StackPanel Orientation='Horizontal' Margin='2'>"
            + "<Image Source='{Binding Thumbnail}' Width='48' Height='48' Stretch='Uniform' RenderOptions.BitmapScalingMode='NearestNeighbor' Margin='0,0,8,0'/>"
            + "<TextBlock Text='{Binding Text}' TextWrapping='Wrap' VerticalAlignment='Center'/></StackPanel></DataTemplate>");
        root.Children.Add(list);

        search.TextChanged += (_, _) =>
        {
            string q = search.Text.Trim();
            // An empty query clears the filter and shows everything. Otherwise the match is
            // case-insensitive on name, author, asset names, or a family in either its raw or
            // translated form.
            list.Items.Filter = q.Length == 0 ? null : o => o is LibraryEntry e
                && (e.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || e.Author.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || e.Assets.Any(d => d.Contains(q, StringComparison.OrdinalIgnoreCase))
                    || e.Families.Any(f => f.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || EditorLocalization.Translate(f).Contains(q, StringComparison.OrdinalIgnoreCase)));
        };
        var window = new Window
        {
            Owner = this,
            Title = LibraryTitle,
            Width = 760,
            Height = 600,
            Content = root,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Background = Background,
            Foreground = Foreground,
        };

        var open = new WindowsButton { Content = "Open", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 8, 0) };
        buttons.Children.Add(open);
        var maps = new WindowsButton { Content = "Maps that use it", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(maps);
        // The library closes before ConfirmAsync runs, and the pack opens only when that call
        // returns true.
        open.Click += async (_, _) =>
        {
            if (list.SelectedItem is LibraryEntry entry)
            {
                window.Close();
                if (await ConfirmAsync())
                    await OpenPathAsync(entry.Path);
            }
        };
        // Every click rescans the same folder chosen for the library and writes the result into
        // the footer text.
        maps.Click += (_, _) =>
        {
            if (list.SelectedItem is not LibraryEntry entry)
                return;
            var used = MapsUsingPack(folder, entry.Id);
            usage.Text = used.Count == 0
                ? string.Format(CultureInfo.InvariantCulture, LibraryMapsNone, entry.Name)
                : string.Format(CultureInfo.InvariantCulture, LibraryMapsFound, entry.Name, string.Join(", ", used));
        };
        window.ShowDialog();
    }

    private void BuildFix166Tools(System.Windows.Controls.Panel bar)
    {
        // While the AssetTools flag is off, neither the budget button nor the library button is
        // added.
        if (!Fix166Assets.AssetTools)
            return;
        AddButton(bar, "Pack budget…", ShowPackBudget);
        AddButton(bar, "Pack library…", ShowPackLibrary);
    }

}
