using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Editor.Graphics;
using Microsoft.Win32;

namespace JurassicWar.Editor;

/// <summary>
/// Browses the original menus, dialogs, story screens and briefings of RetailMenuCatalog by group,
/// shows each as the game draws it, and saves a picture as PNG for reference.
/// </summary>
internal sealed class RetailMenuArtWindow : Window
{
    private const string AllGroups = "All groups";
    private readonly RetailMenuCatalog _catalog;
    private readonly ComboBox _group = new() { MinWidth = 180, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _search = new() { MinWidth = 200, Padding = new Thickness(4), ToolTip = "Filter the list by name." };
    private readonly ListBox _list = new() { Width = 300, Margin = new Thickness(0, 0, 14, 0) };
    private readonly Image _image = new() { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBox _text = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), Visibility = Visibility.Collapsed };
    private readonly TextBlock _source = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly Button _save = new() { Content = "Save PNG…", Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
    private BitmapSource? _shown;

    internal RetailMenuArtWindow(RetailMenuCatalog catalog)
    {
        _catalog = catalog;
        Title = "Retail menu art";
        Width = 1100; Height = 760; MinWidth = 760; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(16, 28, 22));
        Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 227));

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(_group);
        top.Children.Add(_search);
        DockPanel.SetDock(_list, Dock.Left);
        root.Children.Add(_list);
        var detail = new DockPanel();
        root.Children.Add(detail);
        var header = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        detail.Children.Add(header);
        DockPanel.SetDock(_save, Dock.Right);
        header.Children.Add(_save);
        header.Children.Add(_source);
        var view = new Grid();
        view.Children.Add(new ScrollViewer
        {
            Content = _image, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.Black,
        });
        view.Children.Add(_text);
        detail.Children.Add(view);

        _group.Items.Add(AllGroups);
        foreach (string group in catalog.Entries.Select(e => e.Group).Distinct()) _group.Items.Add(group);
        _group.SelectionChanged += (_, _) => Filter();
        _search.TextChanged += (_, _) => Filter();
        _list.SelectionChanged += (_, _) => Show();
        _save.Click += (_, _) => Save();
        _group.SelectedIndex = 0;
    }

    private void Filter()
    {
        string group = _group.SelectedItem as string ?? AllGroups;
        string query = _search.Text.Trim();
        _list.Items.Clear();
        foreach (var entry in _catalog.Entries.Where(e => (group == AllGroups || e.Group == group)
            && (query.Length == 0 || e.Name.Contains(query, StringComparison.OrdinalIgnoreCase))))
            _list.Items.Add(entry);
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void Show()
    {
        _shown = null;
        _image.Source = null;
        _save.IsEnabled = false;
        if (_list.SelectedItem is not RetailMenuCatalog.Entry entry) return;
        _source.Text = $"{entry.Group} · {entry.Source}";
        // Briefings carry text and no picture.
        bool text = entry.Text.Length > 0;
        _text.Text = entry.Text;
        _text.Visibility = text ? Visibility.Visible : Visibility.Collapsed;
        if (text) return;
        try
        {
            // The picture is drawn only now, when the entry is chosen.
            _shown = entry.Image();
            _image.Source = _shown;
            _save.IsEnabled = _shown is not null;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or OverflowException or IndexOutOfRangeException)
        {
            _source.Text = $"{entry.Group} · {entry.Source}\nThis picture cannot be drawn: {ex.Message}";
        }
    }

    private void Save()
    {
        if (_shown is null || _list.SelectedItem is not RetailMenuCatalog.Entry entry) return;
        string name = string.Concat(entry.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var dialog = new SaveFileDialog { Filter = "PNG image|*.png", DefaultExt = ".png", FileName = name + ".png", Title = "Save menu art" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(_shown));
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Cannot save menu art", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
