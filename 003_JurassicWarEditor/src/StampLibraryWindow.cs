/*
 * Builds a dialog over a stamp list that it shares with its caller. The list box mirrors that
 * list, and selecting an item fills the name box and the preview. Capture, rename and delete each
 * change the list, call the save callback, and undo the change if the save throws. Every button
 * handler goes through Run, so the expected exception types become status text. Placement either
 * passes typed tile coordinates to the place callback, or gives the stamp to the begin-placement
 * callback and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

/// <summary>
/// The studio's stamp library: captures the map selection as a named stamp, places a stamp at a
/// tile or hands it to the map for click placement, and renames or deletes stamps. Every change to
/// the list is written through the save callback, which merges with other editor instances.
/// </summary>
internal sealed class StampLibraryWindow : Window
{
    /// <summary>
    /// Held by reference, not copied, so adds, renames and removals here change the caller's list.
    /// The save callback takes no argument and works from state it shares with the caller.
    /// </summary>
    private readonly List<MapStampDefinition> _library;
    /// <summary>
    /// Takes the stamp name and returns the new stamp, or null when there is nothing to capture. On
    /// null, Capture reports that and leaves the list alone.
    /// </summary>
    private readonly Func<string, MapStampDefinition?> _capture;
    /// <summary>
    /// Takes the stamp and tile X and Y, and returns false when the stamp does not fit. PlaceAt
    /// turns that false into its explanatory status text.
    /// </summary>
    private readonly Func<MapStampDefinition, int, int, bool> _place;
    private readonly Action _save;
    private readonly Func<MapStampDefinition, ImageSource?> _thumbnail;
    /// <summary>
    /// Used only by BeginPlacement, after which this dialog closes and the map handles the click.
    /// </summary>
    private readonly Action<MapStampDefinition> _beginPlacement;
    /// <summary>
    /// Each item is a ListBoxItem whose Tag is the stamp itself; Selected reads the stamp back from
    /// that tag.
    /// </summary>
    private readonly ListBox _list = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _name = new() { Text = "Stamp", Padding = new Thickness(6) };
    private readonly TextBox _x = new() { Width = 60, Padding = new Thickness(4) };
    private readonly TextBox _y = new() { Width = 60, Padding = new Thickness(4) };
    private readonly Image _preview = new() { Width = 192, Height = 128, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    internal StampLibraryWindow(List<MapStampDefinition> library, int cursorX, int cursorY,
        Func<string, MapStampDefinition?> capture, Func<MapStampDefinition, int, int, bool> place, Action save,
        Func<MapStampDefinition, ImageSource?> thumbnail, Action<MapStampDefinition> beginPlacement)
    {
        _library = library;
        _capture = capture;
        _place = place;
        _save = save;
        _thumbnail = thumbnail;
        _beginPlacement = beginPlacement;
        Title = "Stamp library";
        Width = 720; Height = 520; MinWidth = 520; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(16, 28, 22));
        Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 227));
        // Written with the invariant culture so that PlaceAt, which also parses with the invariant
        // culture, reads the same digits back.
        _x.Text = cursorX.ToString(CultureInfo.InvariantCulture);
        _y.Text = cursorY.ToString(CultureInfo.InvariantCulture);

        var root = new Grid { Margin = new Thickness(16) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        Content = root;
        _list.Margin = new Thickness(0, 0, 14, 0);
        root.Children.Add(_list);
        var side = new StackPanel();
        Grid.SetColumn(side, 1);
        root.Children.Add(side);
        side.Children.Add(_preview);
        side.Children.Add(new TextBlock { Text = "Name", Margin = new Thickness(0, 10, 0, 2) });
        side.Children.Add(_name);
        AddButton("Capture selection as stamp", Capture, side);
        AddButton("Rename", Rename, side);
        AddButton("Delete", Delete, side);
        var at = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        at.Children.Add(new TextBlock { Text = "Tile X ", VerticalAlignment = VerticalAlignment.Center });
        at.Children.Add(_x);
        at.Children.Add(new TextBlock { Text = "  Y ", VerticalAlignment = VerticalAlignment.Center });
        at.Children.Add(_y);
        side.Children.Add(at);
        AddButton("Place at this tile", PlaceAt, side);
        AddButton("Place by clicking the map", BeginPlacement, side);
        side.Children.Add(_status);

        // Subscribed before Refresh and before the first selection is set, so selecting index 0
        // also fills the name box and the preview.
        _list.SelectionChanged += (_, _) => ShowSelection();
        Refresh();
        if (_library.Count > 0) _list.SelectedIndex = 0;
    }

    private static void AddButton(string label, Action run, Panel panel)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 5, 10, 5) };
        button.Click += (_, _) => run();
        panel.Children.Add(button);
    }

    /// <summary>
    /// Null when nothing is selected or the selected item carries no stamp. Every action that needs
    /// a stamp then does nothing.
    /// </summary>
    private MapStampDefinition? Selected => _list.SelectedItem is ListBoxItem { Tag: MapStampDefinition stamp } ? stamp : null;

    /// <summary>
    /// Rebuilds every item from _library. The stamp to select is matched by reference, so a renamed
    /// stamp stays selected. When select is null or not in the list, nothing ends up selected.
    /// </summary>
    private void Refresh(MapStampDefinition? select = null)
    {
        _list.Items.Clear();
        foreach (var stamp in _library)
        {
            var item = new ListBoxItem { Content = stamp.Summary, Tag = stamp, Padding = new Thickness(6) };
            _list.Items.Add(item);
            if (ReferenceEquals(stamp, select)) _list.SelectedItem = item;
        }
        // Set only for an empty list; otherwise callers write their own status after calling
        // Refresh.
        if (_library.Count == 0) _status.Text = "The library is empty. Select assets on the map, then capture them as a stamp.";
    }

    private void ShowSelection()
    {
        var stamp = Selected;
        // Cleared first, so a deselection or a failed thumbnail never leaves the previous stamp's
        // picture showing.
        _preview.Source = null;
        if (stamp is null) return;
        _name.Text = stamp.Name;
        // A thumbnail that cannot be drawn leaves the preview empty rather than closing the window.
        Run(() => _preview.Source = _thumbnail(stamp));
    }

    /// <summary>
    /// Errors from the callbacks (a missing pack, a library that cannot be written) become status
    /// text, so the window stays open.
    /// </summary>
    private void Run(Action action)
    {
        // Only the listed exception types are caught; any other type still propagates out of the
        // click handler.
        try { action(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException
            or System.IO.InvalidDataException or StampLibraryUnavailableException or ArgumentException)
        {
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// A blank or whitespace-only name becomes "Stamp", and other names are trimmed: "  Hut "
    /// becomes "Hut".
    /// </summary>
    private string StampName() => string.IsNullOrWhiteSpace(_name.Text) ? "Stamp" : _name.Text.Trim();

    private void Capture() => Run(() =>
    {
        var stamp = _capture(StampName());
        if (stamp is null)
        {
            _status.Text = "Nothing to capture: select assets or a map area first.";
            return;
        }
        // Added before saving because the save callback takes no arguments and must find the new
        // stamp in the shared list.
        _library.Add(stamp);
        // A failed save takes the new stamp back out, so the list shows what is on disk.
        try { _save(); }
        catch { _library.Remove(stamp); throw; }
        // Selecting the new stamp raises SelectionChanged, which shows its name and thumbnail.
        Refresh(stamp);
        _status.Text = $"Captured {stamp.Summary}.";
    });

    private void Rename() => Run(() =>
    {
        if (Selected is not { } stamp) return;
        string old = stamp.Name;
        // The new name is set before saving so the save writes it; on failure the old name is
        // restored and the exception rethrown for Run to show.
        stamp.Name = StampName();
        try { _save(); }
        catch { stamp.Name = old; throw; }
        Refresh(stamp);
    });

    private void Delete() => Run(() =>
    {
        if (Selected is not { } stamp) return;
        // The position is kept so that a failed save puts the stamp back at the same place in the
        // list order.
        int index = _library.IndexOf(stamp);
        _library.RemoveAt(index);
        try { _save(); }
        catch { _library.Insert(index, stamp); throw; }
        Refresh();
        _status.Text = $"Deleted {stamp.Name}.";
    });

    private void PlaceAt() => Run(() =>
    {
        if (Selected is not { } stamp) return;
        // NumberStyles.Integer accepts a sign and surrounding spaces, so " -2 " parses. Whether
        // the tile lies inside the map is left to the place callback.
        if (!int.TryParse(_x.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
            || !int.TryParse(_y.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
        {
            _status.Text = "Enter whole tile numbers for X and Y.";
            return;
        }
        _status.Text = _place(stamp, x, y)
            ? $"Placed {stamp.Name} at {x}, {y}."
            : "The stamp does not fit there: it must lie inside the map, on free ground, within the unit and item limits.";
    });

    private void BeginPlacement() => Run(() =>
    {
        if (Selected is not { } stamp) return;
        // Setting DialogResult closes a window opened with ShowDialog, after the map has been
        // given the stamp.
        _beginPlacement(stamp);
        // The map takes the click, so the dialog gets out of the way.
        DialogResult = true;
    });
}
