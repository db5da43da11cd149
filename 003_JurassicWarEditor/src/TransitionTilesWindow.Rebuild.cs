using System.IO;
using System.Windows.Controls;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

// Rebuild: makes the family's tiles again from the controls, then refreshes the list, the
// selected tile's views and the seam check.
internal sealed partial class TransitionTilesWindow
{
    private void Rebuild()
    {
        if (_binding || Family is not { } family) return;
        int keep = Math.Max(0, _list.SelectedIndex);
        int fi = _family.SelectedIndex;
        try
        {
            if (!int.TryParse(_a.Text, out int tileA) || !int.TryParse(_b.Text, out int tileB)
                || tileA is < 0 or >= 591 || tileB is < 0 or >= 591)
                throw new InvalidDataException("Enter ground tiles from 0 to 590.");
            // The window's choices are keyed by family and mask; Build takes this family's, by mask.
            var sources = _sources.Where(p => p.Key.Family == fi).ToDictionary(p => p.Key.Mask, p => p.Value);
            var examples = _examples.Where(p => p.Key.Family == fi).ToDictionary(p => p.Key.Mask, p => p.Value);
            _generated = Build(family, _original, _current, _currentHd, _colours, tileA, tileB,
                _detail.IsChecked == true, _snap.IsChecked == true, (HdMode)Math.Max(0, _hd.SelectedIndex),
                sources, examples, out var masks, out bool hdFallback);
            _stale173 = null;
            _binding = true;
            _list.ItemsSource = _generated.Select(g => new Item(g.Mask, TileBitmap(g.Pixels, 2),
                $"Tile {g.Tile} · {CornerName(g.Mask)}\n{g.SourceText}{(g.Reliable ? "" : " ⚠")}")).ToList();
            _list.SelectedIndex = Math.Min(keep, _generated.Count - 1);
            _binding = false;
            ShowSelected();
            _layoutView.Source = Layout(masks, family);
            int seams = TransitionTiles.SeamErrors(masks);
            _seamInfo.Text = seams == 0 ? "No seams." : $"{seams} pixel(s) change ground across a tile side.";
            int unreliable = _generated.Count(g => !g.Reliable);
            _status.Text = $"{_generated.Count} tiles made."
                + (unreliable > 0 ? $" {unreliable} use a shape that is not reliable (⚠): check them or pick another mask." : "")
                + (hdFallback ? " A ground tile has no HD artwork, so automatic HD was used." : "");
        }
        catch (Exception error) when (error is InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            _binding = false;
            // The tiles shown are from the last good build; storing them now would not match the grounds entered.
            _stale173 = error.Message;
            _status.Text = error.Message;
        }
    }
}
