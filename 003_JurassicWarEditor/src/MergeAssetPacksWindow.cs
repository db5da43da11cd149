using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// Asks which of a map's attached packs to merge into one, and how shared content is treated. The
/// merge itself runs in the caller through AssetPackMerger; when it reports a conflict the caller
/// narrows the choice here (ExcludeLoser, Set…Choices) and merges again.
/// </summary>
internal sealed class MergeAssetPacksWindow : Window
{
    private readonly List<(AssetPackReference Pack, CheckBox Use, TextBox Name)> _rows = [];
    private readonly CheckBox _keepDistinctable = new()
    {
        Content = "Keep both copies of text boxes that shared packs both carry",
        Margin = new Thickness(0, 6, 0, 0),
    };
    private readonly CheckBox _mergeShared = new()
    {
        Content = "Merge assets that share an identity into one",
        IsChecked = true, Margin = new Thickness(0, 6, 0, 0),
    };
    private readonly CheckBox _keepVariantCells = new()
    {
        Content = "Keep each pack's tribe variant cells",
        IsChecked = true, Margin = new Thickness(0, 6, 0, 0),
    };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    // Packs chosen to win a conflict go first, since the merge keeps the first pack's copy.
    private readonly List<Guid> _preferred = [];

    internal MergeAssetPacksWindow(IReadOnlyList<AssetPackReference> packs)
    {
        Title = "Merge attached packs";
        Width = 560; Height = 520; MinWidth = 420; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(16, 28, 22));
        Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 227));

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var intro = new TextBlock
        {
            Text = "Choose the packs to combine into one new pack. The map then uses the merged pack in their place; the pack files themselves are not changed.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(_keepDistinctable);
        bottom.Children.Add(_mergeShared);
        bottom.Children.Add(_keepVariantCells);
        bottom.Children.Add(_status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var merge = new Button { Content = "Merge", IsDefault = true, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 5, 14, 5) };
        buttons.Children.Add(merge);
        buttons.Children.Add(cancel);
        bottom.Children.Add(buttons);

        var list = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        foreach (var pack in packs)
        {
            var use = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var name = new TextBox { Text = pack.Name, MinWidth = 260, Padding = new Thickness(4), ToolTip = "The name this pack's assets are listed under after the merge." };
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            DockPanel.SetDock(use, Dock.Left);
            row.Children.Add(use);
            row.Children.Add(name);
            list.Children.Add(row);
            _rows.Add((pack, use, name));
        }

        merge.Click += (_, _) =>
        {
            // The merge needs two packs; fewer leaves the dialog open with the reason.
            if (SelectedPacks.Count < 2)
            {
                _status.Text = "Choose at least two packs to merge.";
                return;
            }
            DialogResult = true;
        };
    }

    /// <summary>The ticked packs, those chosen to win a conflict first, then in the map's order.</summary>
    internal IReadOnlyList<Guid> SelectedPacks
    {
        get
        {
            var ticked = _rows.Where(r => r.Use.IsChecked == true).Select(r => r.Pack.Id).ToList();
            return [.. _preferred.Where(ticked.Contains), .. ticked.Where(id => !_preferred.Contains(id))];
        }
    }

    internal bool KeepDistinctable => _keepDistinctable.IsChecked == true;
    internal bool MergeSharedIdentities => _mergeShared.IsChecked == true;
    internal bool KeepVariantCells => _keepVariantCells.IsChecked == true;

    /// <summary>New names given to ticked packs; a name left as it was, or blank, is no rename.</summary>
    internal IReadOnlyDictionary<Guid, string> Renames => _rows
        .Where(r => r.Use.IsChecked == true && !string.IsNullOrWhiteSpace(r.Name.Text) && r.Name.Text.Trim() != r.Pack.Name)
        .ToDictionary(r => r.Pack.Id, r => r.Name.Text.Trim());

    /// <summary>Leaves the pack that lost a shared-identity conflict out of the next merge.</summary>
    internal void ExcludeLoser(Guid pack)
    {
        foreach (var row in _rows.Where(r => r.Pack.Id == pack)) row.Use.IsChecked = false;
        _status.Text = "A pack whose shared assets lost a conflict was left out of the merge.";
    }

    /// <summary>
    /// The packs whose copy of each shared text box is kept: they go first, and only one copy of
    /// each text is kept from now on.
    /// </summary>
    internal void SetDistinctableChoices(IEnumerable<Guid> packs)
    {
        Prefer(packs);
        _keepDistinctable.IsChecked = false;
    }

    /// <summary>
    /// The packs whose tribe variant cells drive the merged pack's scripted assets: they go first,
    /// and the other packs' cells are no longer kept.
    /// </summary>
    internal void SetVariantPackChoices(IEnumerable<Guid> packs)
    {
        Prefer(packs);
        _keepVariantCells.IsChecked = false;
    }

    private void Prefer(IEnumerable<Guid> packs)
    {
        var chosen = packs.ToList();
        _preferred.RemoveAll(chosen.Contains);
        _preferred.InsertRange(0, chosen);
    }
}
