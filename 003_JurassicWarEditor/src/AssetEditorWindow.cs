/*
 * Lets the user build custom assets from the 39 classes, edit each one's name and six stats, and
 * optionally save them as an asset pack. All state lives in `_assets`: `Refresh` rebuilds the list
 * box from it, and a change of list selection runs `ShowAsset`, which fills the form. `AddAsset`
 * seeds a new entry, `ApplyAsset` validates the form and writes it back into the selected entry,
 * and `RemoveAsset` drops the selected entry. `SavePack` copies the list into a pack object and
 * writes it to a file the user picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using Microsoft.Win32;

namespace JurassicWar.Editor;

/// <summary>
/// Makes new assets from the original classes: each keeps its class's artwork and gets its own
/// name and stats. The assets are kept in the project's unit documents; with AssetPacks set they
/// are also saved as a new .jwassets pack, which the map then attaches like any other pack.
/// </summary>
internal sealed class AssetEditorWindow : Window
{
    private readonly TrsSheet _sprites;
    /// <summary>
    /// `_palette` is the fallback for previews when the class-specific units or vehicles palette is
    /// null.
    /// </summary>
    private readonly PwarPalette? _palette, _unitsPalette, _vehiclesPalette;
    private readonly ProjectData _project;
    private readonly CustomAssetPack? _pack;
    /// <summary>
    /// The constructor makes no copy of this list, so add, remove and apply change the list chosen
    /// there in place.
    /// </summary>
    private readonly IList<CustomAssetPack.Definition> _assets;
    private readonly ListBox _list = new() { Width = 240, Margin = new Thickness(0, 0, 14, 0) };
    private readonly ComboBox _template = new() { MinWidth = 200 };
    private readonly Image _preview = new() { Height = 96, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _name = new() { Padding = new Thickness(4) };
    /// <summary>
    /// The six boxes share their index with `StatNames` and with a definition's `Stats` array.
    /// </summary>
    private readonly TextBox[] _stats = Enumerable.Range(0, 6).Select(_ => new TextBox { Width = 70, Padding = new Thickness(4) }).ToArray();
    private readonly TextBox _packName = new() { Padding = new Thickness(4) };
    private readonly TextBox _author = new() { Padding = new Thickness(4) };
    private readonly StackPanel _packPanel = new() { Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// The order matches the stats arrays built in `AddAsset`: HP, starting MP, maximum MP, OP, DP,
    /// VP.
    /// </summary>
    private static readonly string[] StatNames = ["Hit points", "Starting MP", "Maximum MP", "Attack (OP)", "Defence (DP)", "Sight (tiles)"];

    internal AssetEditorWindow(TrsSheet sprites, PwarPalette? palette, string? gameDirectory, CustomAssetPack? pack,
        PwarPalette? unitsPalette, IList<CustomAssetPack.Definition>? unitDocuments, ProjectData project,
        PwarPalette? vehiclesPalette, DateTime? archiveDate, int? usedSlots)
    {
        _sprites = sprites;
        _palette = palette;
        _unitsPalette = unitsPalette;
        _vehiclesPalette = vehiclesPalette;
        _project = project;
        _pack = pack;
        // Edits go straight into the project's documents when it has them; otherwise into the
        // pack being edited, or a fresh list.
        _assets = unitDocuments ?? pack?.Assets ?? new List<CustomAssetPack.Definition>();
        Title = "Create assets";
        Width = 760; Height = 640; MinWidth = 640; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(16, 28, 22));
        Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 227));

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var source = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        // Each optional part is left out when its argument is null, so with all three null the
        // text is just "Artwork from the original library."
        source.Text = "Artwork from the original library" + (gameDirectory is null ? "" : " in " + gameDirectory)
            + (archiveDate is { } date ? $", dated {date.ToString("d", CultureInfo.CurrentCulture)}" : "") + "."
            + (usedSlots is { } used ? $" The map's attached packs already use {used} asset slots." : "");
        DockPanel.SetDock(source, Dock.Top);
        root.Children.Add(source);
        var left = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        var add = new StackPanel { Margin = new Thickness(0, 8, 14, 0) };
        DockPanel.SetDock(add, Dock.Bottom);
        left.Children.Add(add);
        add.Children.Add(_template);
        AddButton("Add asset from this class", AddAsset, add);
        AddButton("Remove asset", RemoveAsset, add);
        left.Children.Add(_list);

        var form = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        form.Children.Add(_preview);
        form.Children.Add(Row("Name", _name, 260));
        for (int i = 0; i < _stats.Length; i++) form.Children.Add(Row(StatNames[i], _stats[i], 70));
        var apply = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        AddButton("Apply changes", ApplyAsset, apply);
        form.Children.Add(apply);
        form.Children.Add(_packPanel);
        _packPanel.Children.Add(Row("Pack name", _packName, 260));
        _packPanel.Children.Add(Row("Author", _author, 260));
        var save = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        AddButton("Save as asset pack…", SavePack, save);
        _packPanel.Children.Add(save);
        form.Children.Add(_status);

        // Class ids 1 to 39 go into the `Tag` of each item, and `AddAsset` reads the id back from
        // there.
        foreach (int id in Enumerable.Range(1, 39))
            _template.Items.Add(new ComboBoxItem { Content = UnitCreatorWindow.ClassLabel(id), Tag = id });
        // Preselecting the first class lets "Add asset" work before the user picks one.
        _template.SelectedIndex = 0;
        _packName.Text = pack?.Name ?? "New asset pack";
        _author.Text = pack?.Author ?? "";
        // The handler is attached before `Refresh`, so the initial selection already fills the
        // form.
        _list.SelectionChanged += (_, _) => ShowAsset();
        Refresh();
    }

    /// <summary>Offers saving the assets as a new .jwassets pack.</summary>
    internal bool AssetPacks
    {
        get => _packPanel.Visibility == Visibility.Visible;
        // The property has no backing field: the panel's visibility is the state, and it can only
        // be set at construction.
        init => _packPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private static StackPanel Row(string caption, TextBox box, double width)
    {
        // The box gets its width here, before `StudioUi.Row` places it after a 120-wide caption.
        box.Width = width;
        return StudioUi.Row(caption, 120, box);
    }

    private static void AddButton(string label, Action run, Panel panel)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 6, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
        button.Click += (_, _) => run();
        panel.Children.Add(button);
    }

    private CustomAssetPack.Definition? Selected => _list.SelectedItem as CustomAssetPack.Definition;

    private void Refresh(CustomAssetPack.Definition? select = null)
    {
        _list.Items.Clear();
        foreach (var asset in _assets) _list.Items.Add(asset);
        // Setting `SelectedItem` raises `SelectionChanged`, which runs `ShowAsset` for the chosen
        // entry.
        _list.SelectedItem = select ?? _assets.FirstOrDefault();
        // With no assets the selection may stay null and raise no event, so the form is cleared
        // directly.
        if (_assets.Count == 0) ShowAsset();
    }

    private void ShowAsset()
    {
        var asset = Selected;
        _preview.Source = null;
        _name.Text = asset?.Name ?? "";
        for (int i = 0; i < _stats.Length; i++)
            _stats[i].Text = asset?.Stats is { Length: 6 } stats ? stats[i].ToString(CultureInfo.InvariantCulture) : "";
        if (asset is null) return;
        // Structures are drawn with the vehicles palette and creatures with the units palette,
        // where the library has them.
        var palette = (asset.Template >= 26 ? _vehiclesPalette : _unitsPalette) ?? _palette;
        // With no palette at all, the preview stays empty.
        if (palette is not null) _preview.Source = UnitCreatorWindow.SpriteImage(_sprites, palette, asset.Template);
    }

    /// <summary>
    /// A new asset starts from the stats this map places its class with: the project's preset,
    /// else the retail base stats, each kept within the pack's limits.
    /// </summary>
    private void AddAsset()
    {
        if (_template.SelectedItem is not ComboBoxItem { Tag: int template }) return;
        // New assets are refused at 128 entries.
        if (_assets.Count >= 128)
        {
            _status.Text = "A pack holds at most 128 assets.";
            return;
        }
        int[] stats;
        // A project preset takes precedence over the retail stats. Its single MP value seeds both
        // starting and maximum MP.
        if (_project.PlacementStatOverrides.TryGetValue(template, out var preset))
            stats = [preset.HP, preset.MP, preset.MP, preset.OP, preset.DP, preset.VP];
        else
        {
            BaseStats.TryGet(template, out var retail);
            stats = [retail.HP, retail.MP, retail.MP, retail.OP, retail.DP, retail.VP];
        }
        // `limits` is indexed like the stats. Only upper bounds are applied: an HP of 150 against
        // a limit of 100 becomes 100, and low values pass unchanged.
        var limits = CustomAssetPack.StatLimits(template);
        var asset = new CustomAssetPack.Definition
        {
            Name = UnitCreatorWindow.ClassLabel(template),
            Template = template,
            Stats = stats.Select((value, i) => Math.Min(value, limits[i])).ToArray(),
        };
        _assets.Add(asset);
        // Passing the new asset makes `Refresh` select it, so the form shows it at once.
        Refresh(asset);
        _status.Text = $"Added {asset.Name}.";
    }

    private void RemoveAsset()
    {
        if (Selected is not { } asset) return;
        _assets.Remove(asset);
        // Without an argument, `Refresh` selects the first remaining asset, or clears the form
        // when none is left.
        Refresh();
        _status.Text = $"Removed {asset.Name}.";
    }

    private void ApplyAsset()
    {
        if (Selected is not { } asset) return;
        var stats = new int[_stats.Length];
        // Every box must parse before anything changes. For example, "12a" in the fourth box stops
        // here with "Attack (OP) must be a whole number."
        for (int i = 0; i < stats.Length; i++)
            if (!int.TryParse(_stats[i].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out stats[i]))
            {
                _status.Text = $"{StatNames[i]} must be a whole number.";
                return;
            }
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            _status.Text = "An asset needs a name.";
            return;
        }
        // `ValidateStats` reports bad values by throwing `InvalidDataException`. Its message goes
        // to the status line and the asset is left as it was.
        try { CustomAssetPack.ValidateStats(asset.Template, stats); }
        catch (InvalidDataException ex)
        {
            _status.Text = ex.Message;
            return;
        }
        // Name and stats are written only after every check has passed. The stats array is
        // replaced rather than filled in.
        asset.Name = _name.Text.Trim();
        asset.Stats = stats;
        // Rebuilding the list makes the entry show its new name, and the edited asset stays
        // selected.
        Refresh(asset);
        _status.Text = $"{asset.Name} updated.";
    }

    private void SavePack()
    {
        // An empty pack is never written.
        if (_assets.Count == 0)
        {
            _status.Text = "Add at least one asset first.";
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "Custom asset pack|*.jwassets", DefaultExt = ".jwassets",
            FileName = _packName.Text.Trim() + ".jwassets", Title = "Save the new asset pack",
        };
        // `ShowDialog` returns a nullable bool; both cancel and null leave without saving.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // `ValidateSaveDestination` may throw; its exception types are caught below and shown
            // as status text.
            CustomAssetPack.ValidateSaveDestination(dialog.FileName);
            // A pack opened for editing keeps its identity and sounds; otherwise a new pack is made.
            var pack = _pack ?? new CustomAssetPack();
            pack.Name = _packName.Text.Trim();
            pack.Author = _author.Text.Trim();
            // The pack gets its own copy of the list, so later edits in this window do not reach
            // it until the next save.
            pack.Assets = [.. _assets];
            pack.Save(dialog.FileName);
            _status.Text = $"Saved {Path.GetFileName(dialog.FileName)}. Attach it to the map with Add pack….";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            _status.Text = ex.Message;
        }
    }
}
