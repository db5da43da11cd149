using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor.Windows;

/// <summary>
/// Sets up a new map: its name, size and terrain set, a generated landscape with its rivers,
/// detail, wildlife and vegetation, and fair starts for 2, 4 or 8 players copied from the original
/// start templates. The map can be previewed before it is created; Result holds it and
/// AcceptedOptions its settings.
/// </summary>
internal sealed class NewMapWindow : Window
{
    private readonly Func<MapGenerationOptions, string, CustomMapFile> _createBlank;
    private readonly TerrainCatalog _terrain;
    private readonly StartTemplates _templates;
    private readonly Func<PwarMap, ImageSource?> _preview;
    private readonly TextBox _name = new() { Text = "New map", Padding = new Thickness(4) };
    private readonly TextBox _width = new() { Text = "128", Width = 70, Padding = new Thickness(4) };
    private readonly TextBox _height = new() { Text = "96", Width = 70, Padding = new Thickness(4) };
    private readonly ComboBox _tileset = new();
    private readonly ComboBox _landscape = new();
    private readonly ComboBox _players = new();
    private readonly TextBox _seed = new() { Width = 110, Padding = new Thickness(4) };
    private readonly ComboBox _layout = new();
    private readonly TextBox _detail = new() { Text = "50", Width = 70, Padding = new Thickness(4) };
    private readonly TextBox _ruggedness = new() { Text = "50", Width = 70, Padding = new Thickness(4) };
    private readonly CheckBox _rivers = new() { Content = "Rivers (always on the River landscape)", Margin = new Thickness(0, 10, 0, 0) };
    private readonly CheckBox _bridges = new() { Content = "Bridges over rivers", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _wildlife = new() { Content = "Wildlife hunting grounds", Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _vegetation = new() { Content = "Trees and scenery", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _previewButton = new() { Content = "Preview", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _create = new() { Content = "Create map", IsDefault = true, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };

    internal NewMapWindow(Func<MapGenerationOptions, string, CustomMapFile> createBlank, TerrainCatalog terrain,
        StartTemplates templates, Func<PwarMap, ImageSource?> preview)
    {
        _createBlank = createBlank;
        _terrain = terrain;
        _templates = templates;
        _preview = preview;
        Title = "New map";
        Width = 900; Height = 600; MinWidth = 720; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(16, 28, 22));
        Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 227));

        var root = new Grid { Margin = new Thickness(16) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Content = root;
        var form = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        // The options run taller than the window's least height, so the form scrolls.
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var view = new Border { BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1), Background = Brushes.Black, Child = _image };
        Grid.SetColumn(view, 1);
        root.Children.Add(view);

        form.Children.Add(Caption("Name"));
        form.Children.Add(_name);
        form.Children.Add(Caption("Size in tiles (up to 256 × 176)"));
        var size = new StackPanel { Orientation = Orientation.Horizontal };
        size.Children.Add(_width);
        size.Children.Add(new TextBlock { Text = "  ×  ", VerticalAlignment = VerticalAlignment.Center });
        size.Children.Add(_height);
        form.Children.Add(size);
        form.Children.Add(Caption("Terrain set"));
        form.Children.Add(_tileset);
        form.Children.Add(Caption("Landscape"));
        form.Children.Add(_landscape);
        form.Children.Add(Caption("Layout"));
        form.Children.Add(_layout);
        form.Children.Add(Caption("Players"));
        form.Children.Add(_players);
        form.Children.Add(Caption("Seed"));
        var seedRow = new StackPanel { Orientation = Orientation.Horizontal };
        seedRow.Children.Add(_seed);
        var reseed = new Button { Content = "New seed", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        seedRow.Children.Add(reseed);
        form.Children.Add(seedRow);
        form.Children.Add(Caption("Detail and ruggedness (0–100)"));
        var detail = new StackPanel { Orientation = Orientation.Horizontal };
        detail.Children.Add(_detail);
        detail.Children.Add(new TextBlock { Text = "  ", VerticalAlignment = VerticalAlignment.Center });
        detail.Children.Add(_ruggedness);
        form.Children.Add(detail);
        form.Children.Add(_rivers);
        form.Children.Add(_bridges);
        form.Children.Add(_wildlife);
        form.Children.Add(_vegetation);
        var buttons = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(_previewButton);
        buttons.Children.Add(_create);
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 5, 14, 5) });
        form.Children.Add(buttons);
        form.Children.Add(_status);

        for (int i = 0; i < 7; i++) _tileset.Items.Add($"Terrain {i + 1} · {TerrainCatalog.FillNames(i)[0]}");
        foreach (var landscape in Enum.GetValues<Landscape>()) _landscape.Items.Add(landscape);
        foreach (var players in new[] { "No starts", "2 players", "4 players", "8 players" }) _players.Items.Add(players);
        // Item i is LandscapeLayout i; Auto picks one of the other three from the seed.
        foreach (var layout in new[] { "Auto (from the seed)", "Broad regions", "Broken country", "Long ridges" }) _layout.Items.Add(layout);
        _layout.SelectedIndex = 0;
        _tileset.SelectedIndex = 0;
        _landscape.SelectedItem = Landscape.Empty;
        _players.SelectedIndex = 0;
        _seed.Text = Random.Shared.Next().ToString(CultureInfo.InvariantCulture);
        reseed.Click += (_, _) => _seed.Text = Random.Shared.Next().ToString(CultureInfo.InvariantCulture);
        _previewButton.Click += async (_, _) => await BuildAsync(false);
        _create.Click += async (_, _) => await BuildAsync(true);
    }

    /// <summary>The created map, once the dialog is accepted.</summary>
    internal CustomMapFile? Result { get; private set; }

    /// <summary>The settings the created map was built with, kept in its project data.</summary>
    internal MapGenerationOptions? AcceptedOptions { get; private set; }

    private static TextBlock Caption(string text) => new() { Text = text, Margin = new Thickness(0, 10, 0, 2) };

    private MapGenerationOptions? ReadOptions()
    {
        if (!int.TryParse(_width.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int width)
            || !int.TryParse(_height.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int height)
            || !int.TryParse(_seed.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed)
            || !int.TryParse(_detail.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int detail)
            || !int.TryParse(_ruggedness.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ruggedness))
        {
            _status.Text = "Width, height, seed, detail and ruggedness must be whole numbers.";
            return null;
        }
        var landscape = _landscape.SelectedItem is Landscape chosen ? chosen : Landscape.Empty;
        int players = _players.SelectedIndex switch { 1 => 2, 2 => 4, 3 => 8, _ => 0 };
        // Detail and ruggedness are percentages; the River landscape always has its river.
        return new MapGenerationOptions(width, height, Math.Max(0, _tileset.SelectedIndex), GroundFill.Grass, landscape,
            players, seed, Math.Clamp(detail, 0, 100), Math.Clamp(ruggedness, 0, 100), landscape == Landscape.River || _rivers.IsChecked == true,
            _bridges.IsChecked == true, _wildlife.IsChecked == true, _vegetation.IsChecked == true, (LandscapeLayout)Math.Max(0, _layout.SelectedIndex));
    }

    /// <summary>
    /// The blank map of the chosen size and set, generated whole with its starts at the fair
    /// template points. A start that lands on blocked ground throws.
    /// </summary>
    private (CustomMapFile Map, MapGenerationReport Report) Build(MapGenerationOptions options, string name)
    {
        var custom = _createBlank(options, name);
        // The map shares the document's arrays, so the generator writes into its sections.
        var (_, report) = MapGenerator.Generate(custom.ToMap(), _terrain, options, _templates);
        return (custom, report);
    }

    private async Task BuildAsync(bool accept)
    {
        if (ReadOptions() is not { } options) return;
        string name = string.IsNullOrWhiteSpace(_name.Text) ? "New map" : _name.Text.Trim();
        _previewButton.IsEnabled = _create.IsEnabled = false;
        _status.Text = "Building the map…";
        try
        {
            var (custom, report) = await Task.Run(() => Build(options, name));
            _image.Source = _preview(custom.ToMap());
            _status.Text = $"{options.Width} × {options.Height} tiles, {options.Landscape}, {(options.Players == 0 ? "no starts" : options.Players + " starts")}, seed {options.Seed}. "
                + $"{report.Summary} {report.Details.Summary} {report.Ecology.Summary}";
            if (!accept) return;
            Result = custom;
            AcceptedOptions = options;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.InvalidDataException or InvalidOperationException)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            _previewButton.IsEnabled = _create.IsEnabled = true;
        }
    }
}
