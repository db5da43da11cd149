/*
 * Edits per-class placement stats on a draft project. The list holds classes 1 to 39, and
 * ShowClass fills the six boxes from the draft's preset for the chosen class, or otherwise from
 * BaseStats. Save and Reset change only the draft's PlacementStatOverrides, then Commit calls the
 * apply callback. Commit always redraws the class afterwards, so the heading shows whether a
 * preset now exists, and the status shows either the success text or the message of a caught
 * exception.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;

namespace JurassicWar.Editor;

/// <summary>
/// Sets the stats a unit, creature or building of each class gets when it is placed on this map:
/// the project's placement presets, edited on a draft and handed back through the apply callback.
/// A class without a preset is placed with the retail base stats.
/// </summary>
internal sealed class UnitCreatorWindow : Window
{
    /// <summary>
    /// Kept only for SpriteImage, which draws the selected class's preview.
    /// </summary>
    private readonly PwarPalette _palette;
    private readonly TrsSheet _sprites;
    /// <summary>
    /// Edited in place: Save and Reset write PlacementStatOverrides here before the apply callback
    /// runs.
    /// </summary>
    private readonly ProjectData _draft;
    private readonly Action _apply;
    private readonly ListBox _classes = new() { Width = 230, Margin = new Thickness(0, 0, 14, 0) };
    private readonly Image _preview = new() { Height = 96, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _heading = new() { FontSize = 18, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// The six stat boxes, all built by Field with the same width and padding.
    /// </summary>
    private readonly TextBox _hp = Field(), _mp = Field(), _op = Field(), _dp = Field(), _vp = Field(), _food = Field();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    internal UnitCreatorWindow(PwarPalette palette, TrsSheet sprites, int? unitClass, ProjectData draft, Action apply)
    {
        _palette = palette;
        _sprites = sprites;
        _draft = draft;
        _apply = apply;
        Title = "Unit creator";
        Width = 640; Height = 540; MinWidth = 540; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(16, 28, 22));
        Foreground = new SolidColorBrush(Color.FromRgb(230, 238, 227));

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        DockPanel.SetDock(_classes, Dock.Left);
        root.Children.Add(_classes);
        var form = new StackPanel();
        root.Children.Add(form);
        form.Children.Add(_preview);
        form.Children.Add(_heading);
        form.Children.Add(Row("Hit points", _hp));
        form.Children.Add(Row("Magic points", _mp));
        form.Children.Add(Row("Attack (OP)", _op));
        form.Children.Add(Row("Defence (DP)", _dp));
        form.Children.Add(Row("Sight (VP)", _vp));
        form.Children.Add(Row("Food", _food));
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        form.Children.Add(buttons);
        AddButton("Apply to map", Save, buttons);
        AddButton("Use retail stats", Reset, buttons);
        AddButton("Close", Close, buttons);
        form.Children.Add(_status);

        // Classes 1–39: units, creatures and plants, then buildings.
        foreach (int id in Enumerable.Range(1, 39))
            _classes.Items.Add(new ListBoxItem { Content = ClassLabel(id), Tag = id });
        _classes.SelectionChanged += (_, _) => ShowClass();
        // Item i holds class i + 1, so class 7 selects index 6; a null or out-of-range class
        // selects the first item. Setting the index after subscribing runs ShowClass at once.
        _classes.SelectedIndex = unitClass is >= 1 and <= 39 ? unitClass.Value - 1 : 0;
    }

    private static TextBox Field() => new() { Width = 80, Padding = new Thickness(4) };

    private static StackPanel Row(string caption, TextBox box) => StudioUi.Row(caption, 120, box);

    private static void AddButton(string label, Action run, Panel panel)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
        button.Click += (_, _) => run();
        panel.Children.Add(button);
    }

    /// <summary>
    /// Ranges are tried in order: 1–13 take unit labels, 14–25 critter labels, and everything from
    /// 26 a building label. For example, 20 gets a critter label and 30 a building label.
    /// </summary>
    internal static string ClassLabel(int id) => id switch
    {
        <= 13 => GameNames.GetUnitLabel(id),
        <= 25 => GameNames.GetCritterLabel(id),
        _ => GameNames.GetBuildingLabelHex(id),
    };

    /// <summary>
    /// The first pose of a class that has pixels, in the palette's colours: index 0 is clear and
    /// index 1 the translucent shadow, as the studio draws them. Null when the class has none.
    /// </summary>
    internal static BitmapSource? SpriteImage(TrsSheet sheet, PwarPalette palette, int template)
    {
        // Walks the class's frame slots in order, maps each slot to a sheet index, and keeps the
        // first index that is above 0, inside the sheet and has a non-zero size. -1 marks that no
        // slot qualified.
        int index = Enumerable.Range(0, CustomAssetPack.FrameCount(template))
            .Select(slot => CustomAssetPack.SpriteIndex(template, slot))
            .FirstOrDefault(i => i > 0 && i < sheet.Sprites.Count && sheet.Sprites[i].Width > 0 && sheet.Sprites[i].Height > 0, -1);
        if (index < 0) return null;
        var sprite = sheet.Sprites[index];
        var pixels = sheet.GetIndexedPixels(index);
        // Four BGRA bytes per indexed pixel, so a 10×8 sprite gives 80 pixels and 320 bytes.
        var bgra = new byte[pixels.Length * 4];
        palette.ToBgra(pixels, bgra);
        for (int i = 0; i < pixels.Length; i++)
            if (pixels[i] <= 1)
            {
                // After the palette lookup, indices 0 and 1 are overwritten with black: index 0
                // becomes fully clear and index 1 becomes alpha 96 of 255.
                bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = 0;
                bgra[i * 4 + 3] = pixels[i] == 0 ? (byte)0 : (byte)96;
            }
        // At 96 dpi the image shows at its pixel size. The stride is one row of 4-byte pixels.
        var image = BitmapSource.Create(sprite.Width, sprite.Height, 96, 96, PixelFormats.Bgra32, null, bgra, sprite.Width * 4);
        // Freezing makes the bitmap read-only, so it can be shared and cannot change under the
        // Image that shows it.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// 0 stands for no selection; class ids start at 1, so 0 never clashes with a real class.
    /// </summary>
    private int Selected => _classes.SelectedItem is ListBoxItem { Tag: int id } ? id : 0;

    private void ShowClass()
    {
        int id = Selected;
        if (id == 0) return;
        _status.Text = "";
        _preview.Source = SpriteImage(_sprites, _palette, id);
        // A preset in the draft wins over the retail table; each box shows one source or the
        // other, never a mix of the two.
        bool preset = _draft.PlacementStatOverrides.TryGetValue(id, out var stats);
        BaseStats.TryGet(id, out var retail);
        _heading.Text = ClassLabel(id) + (preset ? " · map preset" : " · retail stats");
        _hp.Text = Text(preset ? stats!.HP : retail.HP);
        _mp.Text = Text(preset ? stats!.MP : retail.MP);
        _op.Text = Text(preset ? stats!.OP : retail.OP);
        _dp.Text = Text(preset ? stats!.DP : retail.DP);
        _vp.Text = Text(preset ? stats!.VP : retail.VP);
        _food.Text = Text(preset ? stats!.Food : retail.Food);
    }

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Stats are bytes and food a 16-bit count, the limits PlacementStatOverride holds; a value
    /// outside them is refused rather than cut.
    /// </summary>
    private static bool Read(TextBox box, int max, out int value) =>
        int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= max;

    private void Save()
    {
        int id = Selected;
        if (id == 0) return;
        // Checks stop at the first bad box, and hit points must also be at least 1. A hit-point
        // value of 0, or food of 70000, leaves the draft unchanged and shows the ranges.
        if (!Read(_hp, 255, out int hp) || hp == 0 || !Read(_mp, 255, out int mp) || !Read(_op, 255, out int op)
            || !Read(_dp, 255, out int dp) || !Read(_vp, 255, out int vp) || !Read(_food, 65535, out int food))
        {
            _status.Text = "Hit points run from 1 to 255, the other stats from 0 to 255 and food from 0 to 65535.";
            return;
        }
        // The range checks above make these casts exact. Any earlier preset for this class is
        // replaced.
        _draft.PlacementStatOverrides[id] = new PlacementStatOverride((byte)hp, (byte)mp, (byte)op, (byte)dp, (byte)vp, (ushort)food);
        Commit($"{ClassLabel(id)} is now placed with these stats.");
    }

    private void Reset()
    {
        int id = Selected;
        // Remove returns false when the class had no preset; then there is nothing to apply and
        // nothing is shown.
        if (id == 0 || !_draft.PlacementStatOverrides.Remove(id)) return;
        Commit($"{ClassLabel(id)} is placed with the retail stats again.");
    }

    private void Commit(string done)
    {
        string message = done;
        // The draft keeps the change even when apply throws, and ShowClass then still shows the
        // class as a map preset.
        try { _apply(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException or InvalidOperationException)
        {
            message = ex.Message;
        }
        // ShowClass clears the status, so the message is written after it.
        ShowClass();
        _status.Text = message;
    }
}
