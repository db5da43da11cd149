/*
 * Generates the edge and inner-corner tiles between two ground tiles of one terrain set, and lets
 * the user preview, adjust and store them. The constructor builds the controls and wires their
 * events. Picking a family fills the ground fields through BindFamily, and later edits call
 * Rebuild. The static Build turns a family, the two ground tiles and the per-mask source choices
 * into Generated tiles, shaping each one from a retail tile or from a corner shape. ShowSelected
 * and Layout draw previews from _generated, and Store passes every generated tile to the commit
 * delegate. While the code itself sets control values it raises _binding, so guarded handlers
 * don't record those values as user choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using static JurassicWar.Core.Maps.CustomAssetPack;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataTemplate = System.Windows.DataTemplate;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace JurassicWar.Editor;

/// <summary>
/// Creates the ground transition tiles — the edge and inner-corner tiles between
/// two terrain families — from what the set already has: the original retail tiles
/// supply the shapes and the two ground tiles supply the textures.
/// </summary>
internal sealed partial class TransitionTilesWindow : StudioToolWindow
{
    internal const string StaleStore173 =
        "Nothing was stored: correct the ground tiles first.";

    /// <summary>
    /// Index of the terrain set. The title shows it one-based, so set 0 appears as "Terrain 1".
    /// </summary>
    private readonly int _set;
    /// <summary>
    /// Palette: each tile pixel is one byte that indexes this array to get its colour.
    /// </summary>
    private readonly Rgba32[] _colours;
    /// <summary>
    /// Returns a retail tile's pixels by tile number, or null when there are none. It supplies the
    /// shapes and the "Original tile" preview.
    /// </summary>
    private readonly Func<int, byte[]?> _original;
    /// <summary>
    /// Returns a tile's current pixels in this set; the ground A and ground B tiles are read
    /// through it.
    /// </summary>
    private readonly Func<int, byte[]> _current;
    /// <summary>
    /// Returns a tile's current HD artwork or null. It is only consulted when the HD mode is
    /// FromBases.
    /// </summary>
    private readonly Func<int, byte[]?> _currentHd;
    /// <summary>
    /// Receives the whole list of generated tiles and returns the number of tiles it changed, which
    /// Store reports.
    /// </summary>
    private readonly Func<IReadOnlyList<(int Tile, byte[] Pixels, InterfaceHd? Hd)>, int> _commit;
    /// <summary>
    /// Transition families of this set, in the same order as the family combo box's items, so its
    /// SelectedIndex indexes this list.
    /// </summary>
    private readonly IReadOnlyList<TransitionFamily> _families;
    private readonly ComboBox _family;
    private readonly TextBox _a, _b, _example;
    private readonly CheckBox _detail, _snap, _seams;
    private readonly ComboBox _hd, _source;
    private readonly ListBox _list;
    private readonly Image _originalView, _maskView, _resultView, _layoutView;
    private readonly TextBlock _status, _seamInfo;
    /// <summary>
    /// Per-mask shape choices keyed by family index and mask, so a choice survives switching to
    /// another family and back. A missing entry counts as Source.Auto.
    /// </summary>
    private readonly Dictionary<(int Family, int Mask), Source> _sources = new();
    /// <summary>
    /// Example tile numbers typed for a mask, under the same key; they matter only while that
    /// mask's source is Example.
    /// </summary>
    private readonly Dictionary<(int Family, int Mask), int> _examples = new();
    /// <summary>
    /// Result of the last build. ShowSelected reads it by the list's selected index, so its order
    /// must match the list items.
    /// </summary>
    private List<Generated> _generated = new();
    private string? _stale173;
    /// <summary>
    /// Set while code assigns control values, so the handlers that test it skip those assignments
    /// instead of treating them as user edits.
    /// </summary>
    private bool _binding;

    internal TransitionTilesWindow(int set, Rgba32[] colours,
                                   Func<int, byte[]?> original,
                                   Func<int, byte[]> current,
                                   Func<int, byte[]?> currentHd,
                                   Func<IReadOnlyList<(int Tile, byte[] Pixels, InterfaceHd? Hd)>, int> commit)
    {
        _set = set;
        _colours = colours;
        _original = original;
        _current = current;
        _currentHd = currentHd;
        _commit = commit;
        _families = MapGenerator.TransitionFamilies(set);

        Title = $"Transition tiles · Terrain {set + 1}";
        Width = 1120; Height = 780; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws when the key is missing, so these brushes must exist in the
        // application's resources.
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("StudioSurface");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");

        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;

        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        // The items are the family names in _families order, which keeps the combo index and the
        // list index aligned.
        _family = new ComboBox { MinWidth = 200, ItemsSource = _families.Select(f => f.Name).ToArray() };
        Labelled(top, "Transition family", _family);
        Labelled(top, "Ground A tile", _a = new TextBox { Width = 60 });
        Labelled(top, "Ground B tile", _b = new TextBox { Width = 60 });
        var options = new StackPanel();
        top.Children.Add(options);
        _detail = new CheckBox { Content = "Keep the original's edge detail (outlines, foam)", Margin = new Thickness(0, 4, 0, 0) };
        options.Children.Add(_detail);
        _snap = new CheckBox { Content = "Join the tile sides (no seams)", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
        options.Children.Add(_snap);
        _seams = new CheckBox { Content = "Seam check overlay", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
        options.Children.Add(_seams);
        // The three entries follow the order of HdMode's members (None, Automatic, FromBases).
        _hd = new ComboBox { MinWidth = 220, Margin = new Thickness(0, 6, 0, 0),
                             ItemsSource = new[] { "No HD artwork", "Automatic HD (4x upscale)", "HD from the two ground tiles' HD art" },
                             SelectedIndex = 1 };
        top.Children.Add(_hd);
        // The entries follow the order of Source's members. The SelectionChanged handler casts the
        // index straight to Source, so reordering either one breaks the mapping.
        _source = new ComboBox { MinWidth = 220,
                             ItemsSource = new[] { "Automatic (original when reliable)", "The original tile's shape",
                                                   "Another original tile's shape", "Corner shape" },
                             SelectedIndex = 0 };

        var help = new TextBlock
        {
            Text = "Each new tile takes the shape of the original transition tile at its place: " +
                   "pixels that show ground A in the original take the ground A tile, the others the ground B tile. " +
                   "Pick any tile of this set as a ground (for example a repainted one).",
            TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioMuted"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(help, Dock.Top);
        root.Children.Add(help);

        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        var store = new Button { Content = "Store tiles in the pack", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 6, 0) };
        var close = new Button { Content = "Close", Padding = new Thickness(14, 5, 14, 5), IsCancel = true };
        buttons.Children.Add(store);
        buttons.Children.Add(close);
        bottom.Children.Add(_status = new TextBlock { TextWrapping = TextWrapping.Wrap });
        store.Click += (_, _) => Store();
        close.Click += (_, _) => Close();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(grid);
        _list = new ListBox();
        // Each row binds to Item's Thumbnail and Label properties, with a 48-pixel thumbnail
        // scaled without smoothing.
        _list.ItemTemplate = (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<StackPanel Orientation='Horizontal' Margin='2'>" +
            "<Image Source='{Binding Thumbnail}' Width='48' Height='48' RenderOptions.BitmapScalingMode='NearestNeighbor'/>" +
            "<TextBlock Text='{Binding Label}' Margin='8,0,0,0' VerticalAlignment='Center' TextWrapping='Wrap' Width='250'/>" +
            "</StackPanel></DataTemplate>");
        grid.Children.Add(_list);

        var details = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(details, 1);
        grid.Children.Add(new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0) });
        // The ScrollViewer just added is the grid's last child. Putting it in column 1 places the
        // details to the right of the 330-pixel list.
        Grid.SetColumn(grid.Children[grid.Children.Count - 1], 1);

        var views = new WrapPanel();
        foreach ((string label, Image view) in new[] {
            ("Original tile", _originalView = new Image { Width = 128, Height = 128 }),
            ("Shape mask (white = ground B)", _maskView = new Image { Width = 128, Height = 128 }),
            ("New tile", _resultView = new Image { Width = 128, Height = 128 })})
        {
            var box = new StackPanel { Margin = new Thickness(0, 0, 12, 6), Width = 140 };
            box.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            box.Children.Add(view);
            // Nearest-neighbour scaling keeps each tile pixel a sharp square when the previews are
            // enlarged.
            RenderOptions.SetBitmapScalingMode(view, BitmapScalingMode.NearestNeighbor);
            views.Children.Add(box);
        }
        details.Children.Add(views);

        var old = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        details.Children.Add(old);
        Labelled(old, "Mask of this tile", _source);
        Labelled(old, "Example tile", _example = new TextBox { Width = 60 });

        details.Children.Add(new TextBlock
        {
            Text = "Seam check: the new tiles laid out as an island of ground B. " +
                   "Red marks border pixels whose ground changes across a tile side.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioMuted")
        });
        _layoutView = new Image { Width = 384, Height = 384 };
        RenderOptions.SetBitmapScalingMode(_layoutView, BitmapScalingMode.NearestNeighbor);
        details.Children.Add(new Border { Child = _layoutView, HorizontalAlignment = HorizontalAlignment.Left,
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("StudioBorder"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 0) });
        _seamInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        details.Children.Add(_seamInfo);

        // Only a user change of family rebinds. The constructor's own assignment of index 0 is
        // skipped here and followed by one explicit BindFamily call.
        _family.SelectionChanged += (_, _) => { if (!_binding) BindFamily(); };
        foreach (TextBox box in new[] { _a, _b })
            box.LostFocus += (_, _) => Rebuild();
        _example.LostFocus += (_, _) =>
        {
            // A typed number is recorded only when it differs from the stored example or, if none
            // is stored, from the family's own tile. For example, if the mask's tile is 120,
            // leaving "120" changes nothing, while typing 130 stores 130.
            if (!_binding && SelectedMask() is { } mask && int.TryParse(_example.Text, out int typed)
                && typed != (_examples.TryGetValue((_family.SelectedIndex, mask), out int current) ? current : Family?.TileFor(mask)))
            {
                _examples[(_family.SelectedIndex, mask)] = typed;
                // Entering a different example also switches that mask's source to Example, so the
                // number is used without a second step.
                _sources[(_family.SelectedIndex, mask)] = Source.Example;
                Rebuild();
            }
        };
        _source.SelectionChanged += (_, _) =>
        {
            if (!_binding && SelectedMask() is { } mask)
            {
                // The combo index is cast to Source and stored under the current family and the
                // selected mask.
                _sources[(_family.SelectedIndex, mask)] = (Source)_source.SelectedIndex;
                Rebuild();
            }
        };
        foreach (CheckBox box in new[] { _detail, _snap, _seams })
        {
            box.Checked += (_, _) => Rebuild();
            box.Unchecked += (_, _) => Rebuild();
        }
        _hd.SelectionChanged += (_, _) => { if (!_binding) Rebuild(); };
        _list.SelectionChanged += (_, _) => { if (!_binding) ShowSelected(); };

        // With no families, the window shows only this message. Nothing is bound or generated, so
        // Store reports that there is nothing to store.
        if (_families.Count == 0)
        {
            _status.Text = "This terrain set has no ground transition families.";
            return;
        }
        // Selecting index 0 with the flag raised keeps the SelectionChanged handler from running,
        // so BindFamily runs exactly once here.
        _binding = true;
        _family.SelectedIndex = 0;
        _binding = false;
        BindFamily();
    }

    /// <summary>
    /// Stacks a caption above the control and adds the pair to the panel with a 12-pixel gap on the
    /// right.
    /// </summary>
    private static void Labelled(Panel panel, string text, FrameworkElement control)
    {
        var box = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        box.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 3) });
        box.Children.Add(control);
        panel.Children.Add(box);
    }

    /// <summary>
    /// Null when nothing is selected (index -1) or the index lies outside _families.
    /// </summary>
    private TransitionFamily? Family => _family.SelectedIndex is >= 0 && _family.SelectedIndex < _families.Count
        ? _families[_family.SelectedIndex] : null;

    /// <summary>
    /// Null when the list has no selection.
    /// </summary>
    private int? SelectedMask() => (_list.SelectedItem as Item)?.Mask;

    /// <summary>
    /// Copies the family's ground tile numbers into the A and B boxes and turns edge detail on only
    /// when ground A is "Water", then rebuilds. The flag stops the guarded handlers from reacting
    /// to these assignments.
    /// </summary>
    private void BindFamily()
    {
        TransitionFamily? f = Family;
        if (f is null) return;
        _binding = true;
        _a.Text = f.A.ToString();
        _b.Text = f.B.ToString();
        _detail.IsChecked = f.GroundA == "Water";
        _binding = false;
        Rebuild();
    }

    /// <summary>
    /// One built tile. Tile is the family's tile number that the pixels replace, Shape is the final
    /// mask, SourceText explains where the shape came from, and Reliable carries the confidence
    /// verdict.
    /// </summary>
    internal sealed record Generated(int Mask, int Tile, byte[] Pixels, InterfaceHd? Hd, TransitionTiles.Mask Shape, string SourceText, bool Reliable);

    /// <summary>
    /// Where a mask's shape comes from. Automatic uses the original's shape when it
    /// is reliable, otherwise the corner shape; Original forces the original's shape;
    /// Example takes the shape of the entered original tile; Geometric always uses
    /// the corner shape.
    /// </summary>
    internal enum Source { Auto, Original, Example, Geometric }

    /// <summary>How the HD artwork of the new tiles is made.</summary>
    internal enum HdMode { None, Automatic, FromBases }

    /// <summary>
    /// List row for one generated tile; the list template binds to Thumbnail and Label.
    /// </summary>
    private sealed record Item(int Mask, System.Windows.Media.ImageSource Thumbnail, string Label);

    /// <summary>
    /// Builds the family's edge tiles. <paramref name="sources"/> and
    /// <paramref name="examples"/> are keyed by mask; hdMode and HD bases match the
    /// window's controls.
    /// </summary>
    internal static List<Generated> Build(TransitionFamily family, Func<int, byte[]?> original,
                                          Func<int, byte[]> current, Func<int, byte[]?> currentHd,
                                          Rgba32[] colours, int tileA, int tileB,
                                          bool keepDetail, bool snap, HdMode hdMode,
                                          IReadOnlyDictionary<int, Source> sources,
                                          IReadOnlyDictionary<int, int> examples,
                                          out Dictionary<int, TransitionTiles.Mask> masks, out bool hdFallback)
    {
        // Both grounds must be readable and exactly TransitionTiles.Pixels long; otherwise Build
        // throws before any work is done.
        byte[] a = current(tileA) ?? throw new InvalidDataException("The ground A tile could not be read.");
        byte[] b = current(tileB) ?? throw new InvalidDataException("The ground B tile could not be read.");
        if (a.Length != TransitionTiles.Pixels || b.Length != TransitionTiles.Pixels)
            throw new InvalidDataException("The ground tiles must be 32 x 32.");

        // Original-derived masks for every edge mask. Their Reliable and Confidence values drive
        // the Auto choice below.
        Dictionary<int, TransitionTiles.Mask> automatic = TransitionTiles.FamilyMasks(family, original, colours);
        var chosen = new Dictionary<int, TransitionTiles.MaskSource>();
        var tiles = new Dictionary<int, int>();
        var notes = new Dictionary<int, string>();
        var reliable = new Dictionary<int, bool>();
        foreach (int mask in TransitionTiles.EdgeMasks)
        {
            // A mask with no entry gets default(Source), which is Auto.
            sources.TryGetValue(mask, out Source wanted);
            // An example is honoured only for a tile from 0 to 590 that has retail pixels.
            // Otherwise an Example request falls through both tests to the last branch and uses
            // the mask's own original shape.
            if (wanted == Source.Example && examples.TryGetValue(mask, out int tile)
                && tile >= 0 && tile < 591 && original(tile) is not null)
            {
                chosen[mask] = TransitionTiles.MaskSource.Example;
                tiles[mask] = tile;
                notes[mask] = $"shape of original tile {tile}";
                reliable[mask] = true;
            }
            else if (wanted == Source.Geometric || (wanted == Source.Auto && !automatic[mask].Reliable))
            {
                chosen[mask] = TransitionTiles.MaskSource.Geometric;
                notes[mask] = wanted == Source.Auto
                    ? "corner shape (the original's mask is not reliable)" : "corner shape";
                // A corner shape the user asked for counts as reliable. One that Auto picked
                // because the original failed is flagged as not reliable.
                reliable[mask] = wanted != Source.Auto;
            }
            else
            {
                chosen[mask] = TransitionTiles.MaskSource.Original;
                reliable[mask] = automatic[mask].Reliable;
                // The confidence is shown as a rounded percentage; for example, 0.874 becomes "87%
                // clear".
                notes[mask] = reliable[mask]
                    ? $"original's shape, {Math.Round(automatic[mask].Confidence * 100)}% clear"
                    : $"original's shape, {Math.Round(automatic[mask].Confidence * 100)}% clear (not reliable)";
            }
        }
        // A second pass builds the final masks from the per-mask choices and example tiles, with
        // snap controlling whether tile sides are joined.
        masks = TransitionTiles.FamilyMasks(family, original, colours, chosen, tiles, snap);

        byte[]? hdA = null, hdB = null;
        hdFallback = false;
        // If either ground lacks HD artwork, hdFallback is set and every tile falls back to
        // automatic HD in the switch below.
        if (hdMode == HdMode.FromBases)
        {
            hdA = currentHd(tileA);
            hdB = currentHd(tileB);
            if (hdA is null || hdB is null) hdFallback = true;
        }
        var result = new List<Generated>();
        foreach (int mask in TransitionTiles.EdgeMasks)
        {
            // The destination is always the family's tile for this mask; an example only changes
            // where the shape comes from.
            int tile = family.TileFor(mask);
            TransitionTiles.Mask shape = masks[mask];
            // The retail tile that supplies detail: the example tile, the mask's own original
            // tile, or none for a corner shape.
            byte[]? mapTile = chosen[mask] == TransitionTiles.MaskSource.Example ? original(tiles[mask])
                : chosen[mask] == TransitionTiles.MaskSource.Original ? original(tile) : null;
            // Detail can only be kept when there is a retail tile to take it from.
            bool detail = keepDetail && mapTile is not null;
            // A corner shape passes an empty array as the retail tile, together with detail
            // switched off.
            byte[] pixels = TransitionTiles.Compose(shape, a, b, mapTile ?? Array.Empty<byte>(), detail);
            // FromBases composes HD from the two grounds' HD art with the same shape and detail.
            // Without both bases it uses the same automatic upscale as Automatic, and None yields
            // no HD.
            InterfaceHd? hd = hdMode switch
            {
                HdMode.Automatic => AutoHdArt.ForTile(pixels, colours),
                HdMode.FromBases when hdA is not null && hdB is not null =>
                    InterfaceHd.FromRgba(
                        TransitionTiles.ComposeHd(shape, hdA, hdB, mapTile ?? Array.Empty<byte>(), detail,
                            colours),
                        TransitionTiles.Size, TransitionTiles.Size),
                HdMode.FromBases => AutoHdArt.ForTile(pixels, colours),
                _ => null
            };
            result.Add(new Generated(mask, tile, pixels, hd, shape, notes[mask], reliable[mask]));
        }
        return result;
    }

    /// <summary>
    /// Bits mark the corners that are ground B: 1 top-left, 2 top-right, 4 bottom-left, 8
    /// bottom-right. For example, 3 = 1+2 is the top edge, and 14 = 2+4+8 (every corner but
    /// top-left) is the top-left inner corner. Any other value gives an empty name.
    /// </summary>
    internal static string CornerName(int mask) => mask switch
    {
        1 => "corner top-left", 2 => "corner top-right", 4 => "corner bottom-left",
        8 => "corner bottom-right", 3 => "edge top", 12 => "edge bottom",
        5 => "edge left", 10 => "edge right", 14 => "inner corner top-left",
        13 => "inner corner top-right", 11 => "inner corner bottom-left",
        7 => "inner corner bottom-right", _ => ""
    };

    private void ShowSelected()
    {
        // Returns quietly when there is no selection or the selection lies beyond the built tiles.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _generated.Count) return;
        Generated tile = _generated[_list.SelectedIndex];
        // The preview shows the family's own retail tile at this place, even when the shape comes
        // from an example tile.
        _originalView.Source = _original(tile.Tile) is { } original ? TileBitmap(original, 4) : null;
        // An opaque grey buffer; R, G and B are equal, so the channel swap in Bgra has no visible
        // effect.
        var mask = new byte[TransitionTiles.Size * TransitionTiles.Size * 4];
        for (int i = 0; i < TransitionTiles.Pixels; i++)
        {
            byte value = tile.Shape.B[i] ? (byte)235 : (byte)30;   // white = the other ground
            mask[i * 4] = mask[i * 4 + 1] = mask[i * 4 + 2] = value;
            mask[i * 4 + 3] = 255;
        }
        _maskView.Source = Bgra(mask, TransitionTiles.Size, TransitionTiles.Size, 4);
        _resultView.Source = TileBitmap(tile.Pixels, 4);
        int fi = _family.SelectedIndex;
        _binding = true;
        // Control values are set with the flag raised, so the source and example handlers don't
        // record them as new user choices.
        _source.SelectedIndex = _sources.TryGetValue((fi, tile.Mask), out Source wanted) ? (int)wanted : (int)Source.Auto;
        // With no stored example, the box shows the family's own tile, which the LostFocus handler
        // treats as unchanged.
        _example.Text = _examples.TryGetValue((fi, tile.Mask), out int chosen)
            ? chosen.ToString() : tile.Tile.ToString();
        _binding = false;
    }

    /// <summary>
    /// Lays out the generated tiles as an island of ground B surrounded by ground A, and marks
    /// seams along the tile sides.
    /// </summary>
    private BitmapSource Layout(Dictionary<int, TransitionTiles.Mask> masks, TransitionFamily f)
    {
        // n tiles per side, each TransitionTiles.Size pixels wide, so the layout is size pixels
        // square before scaling.
        int n = TransitionTiles.SeamLayout.Length - 1;
        int size = n * TransitionTiles.Size;
        const int scale = 2;
        // int.Parse throws when a ground box does not hold a number.
        byte[] a = _current(int.Parse(_a.Text));
        byte[] b = _current(int.Parse(_b.Text));
        var index = new byte[size * size];
        var ground = new bool[size * size];
        for (int ty = 0; ty < n; ty++)
            for (int tx = 0; tx < n; tx++)
            {
                // A corner mask of 0 means all ground A and 15 all ground B; every other value
                // must match a generated tile.
                int corners = TransitionTiles.LayoutCorners(tx, ty, false);
                byte[] tile = corners == 0 ? a : corners == 15 ? b
                    : _generated.First(g => g.Mask == corners).Pixels;
                for (int y = 0; y < TransitionTiles.Size; y++)
                    for (int x = 0; x < TransitionTiles.Size; x++)
                    {
                        int at = (ty * TransitionTiles.Size + y) * size + tx * TransitionTiles.Size + x;
                        index[at] = tile[y * TransitionTiles.Size + x];
                        // True where the layout pixel counts as ground B: everywhere in a full-B
                        // tile, and wherever the mask says B in a transition tile.
                        ground[at] = corners == 15 || corners != 0 && masks[corners].B[y * TransitionTiles.Size + x];
                    }
            }
        // The colours are written directly in B, G, R, A order, which is why the final call passes
        // bgraInput.
        var data = new byte[size * size * 4];
        for (int i = 0; i < index.Length; i++)
        {
            Rgba32 c = _colours[index[i]];
            data[i * 4] = c.B; data[i * 4 + 1] = c.G; data[i * 4 + 2] = c.R; data[i * 4 + 3] = 255;
        }
        // Red marks border pixels where the ground changes across a tile side.
        if (_seams.IsChecked == true)
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // A pixel on a tile side is a seam when its ground differs from the pixel just
                    // across that side. For example, x = 31 is compared with x = 32, and x = 32
                    // with x = 31, so both sides of a break turn red.
                    bool seam = x % TransitionTiles.Size == 31 && x + 1 < size && ground[i] != ground[i + 1]
                        || x % TransitionTiles.Size == 0 && x > 0 && ground[i] != ground[i - 1]
                        || y % TransitionTiles.Size == 31 && y + 1 < size && ground[i] != ground[i + size]
                        || y % TransitionTiles.Size == 0 && y > 0 && ground[i] != ground[i - size];
                    if (seam)
                    {
                        // Pure red in BGRA order; alpha stays 255.
                        data[i * 4] = 0; data[i * 4 + 1] = 0; data[i * 4 + 2] = 255;
                    }
                    else if (x % TransitionTiles.Size == 0 || y % TransitionTiles.Size == 0)
                    {
                        // Other tile-side pixels are darkened to three quarters to show the grid,
                        // so a channel of 200 becomes 150.
                        data[i * 4] = (byte)(data[i * 4] * 3 / 4);
                        data[i * 4 + 1] = (byte)(data[i * 4 + 1] * 3 / 4);
                        data[i * 4 + 2] = (byte)(data[i * 4 + 2] * 3 / 4);
                    }
                }
        // The layout is enlarged by 2 without smoothing.
        return Bgra(data, size, size, scale, bgraInput: true);
    }

    /// <summary>
    /// Converts palette-indexed pixels to R, G, B, A bytes; Bgra then swaps them into BGRA while
    /// enlarging by scale.
    /// </summary>
    private BitmapSource TileBitmap(byte[] pixels, int scale)
    {
        var data = new byte[TransitionTiles.Size * TransitionTiles.Size * 4];
        for (int i = 0; i < TransitionTiles.Pixels; i++)
        {
            Rgba32 c = _colours[pixels[i]];
            data[i * 4] = c.R; data[i * 4 + 1] = c.G; data[i * 4 + 2] = c.B; data[i * 4 + 3] = 255;
        }
        return Bgra(data, TransitionTiles.Size, TransitionTiles.Size, scale);
    }

    /// <summary>
    /// Enlarges a 4-byte-per-pixel image by an integer factor, copying each source pixel into a
    /// scale-by-scale block and forcing alpha to 255. Unless bgraInput is set, it swaps the first
    /// and third bytes to turn RGBA into BGRA.
    /// </summary>
    private static BitmapSource Bgra(byte[] data, int w, int h, int scale, bool bgraInput = false)
    {
        int w2 = w * scale, h2 = h * scale;
        var big = new byte[w2 * h2 * 4];
        for (int y = 0; y < h2; y++)
            for (int x = 0; x < w2; x++)
            {
                // Nearest-neighbour lookup: with scale 4, output pixel (5, 9) reads source pixel
                // (1, 2).
                int s = ((y / scale) * w + x / scale) * 4;
                int d = (y * w2 + x) * 4;
                if (bgraInput) { big[d] = data[s]; big[d + 1] = data[s + 1]; big[d + 2] = data[s + 2]; }
                else
                {
                    big[d] = data[s + 2]; big[d + 1] = data[s + 1]; big[d + 2] = data[s];
                }
                big[d + 3] = 255;
            }
        // 96 dpi keeps one bitmap pixel per device-independent unit; the stride is four bytes per
        // output pixel.
        var bitmap = BitmapSource.Create(w2, h2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, big, w2 * 4);
        // Freezing makes the bitmap read-only, so WPF can share it without change tracking.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Hands every generated tile to the commit delegate and reports how many tiles it changed.
    /// </summary>
    private void Store()
    {
        // Nothing has been built yet, for example when the set has no families or the ground tiles
        // could not be read.
        if (_generated.Count == 0) { _status.Text = "Nothing to store yet."; return; }
        if (Fix173EdMap.TransitionStore && _stale173 is not null)
        {
            _status.Text = _stale173 + "\nNothing was stored: correct the ground tiles first.";
            return;
        }
        // The whole list goes to the commit delegate in one call. Tiles that already match may not
        // count, so the reported number can be lower than the list length.
        int changed = _commit(_generated.Select(g => (g.Tile, g.Pixels, g.Hd)).ToList());
        _status.Text = $"Stored {changed} transition tile(s) in the pack (one undo step).";
    }
}
