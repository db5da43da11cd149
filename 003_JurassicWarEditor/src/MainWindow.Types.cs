using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JurassicWar.Editor;

// What a library or map entry is. The library's category list and search chips follow this order
// by number (MainWindow.Library.cs), so it stays: Items are the map objects of the OI pool.
internal enum AssetKind { Unit, Critter, Building, Tree, Item, Tile }

// The map layers a lock can hold; Tiles is the raw tile layer of the terrain painter.
internal enum MapLayer166 { Objects, Terrain, Events, Tiles }

// The values are saved by number in the shared clipboard, so the order stays.
internal enum AssetSelectionFilter { All, Units, Trees, Items, Critters, Buildings }

internal enum BrushStrokeKind { Asset, Terrain, Eraser, Tile }

internal enum ReplaceWhat166 { Tile, Entity, Tree, Item, Owner }

// A pinned note, kept as JSON in the map's project metadata; the game never reads it.
internal sealed record MapNote166(int X, int Y, string Text);

// A map layer laid out at full map size that holds only the rendered part of it: the source
// bitmap covers WorldRegion, so the viewport can redraw just what is on screen at any zoom.
internal class RegionImage : Image
{
    public Rect WorldRegion { get; set; } = Rect.Empty;

    protected override void OnRender(DrawingContext dc)
    {
        if (Source is null) return;
        dc.DrawImage(Source, WorldRegion.IsEmpty ? new Rect(RenderSize) : WorldRegion);
    }
}

// The tile grid drawn above the map; the window knows the zoom and spacing, so it draws.
internal sealed class MapGridLayer166(MainWindow owner) : FrameworkElement
{
    protected override void OnRender(DrawingContext dc) => owner.DrawGrid166(dc, this);
}
