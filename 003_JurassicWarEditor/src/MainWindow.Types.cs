using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JurassicWar.Editor;

// What a library or map entry is. The later names are the ones other parts of the studio gave the
// same kinds (OB ids 0-13 are action units, 14-25 critters, the rest buildings), so they share a value.
internal enum AssetKind
{
    Unit,
    Critter,
    Building,
    Boat,
    Item,
    Upgrade,
    Tree,
    Object,
    Scenery,
    Resource,
    Tile,
    ActionUnit = Unit,
    Mobile = Unit,
    StaticUnit = Critter,
    Structure = Building,
    MapObject = Object,
}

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

// Plays the frames of an animated portrait on an image, once or in a loop.
internal sealed class PortraitPlayer169
{
    private readonly Image _target;
    private readonly DispatcherTimer _timer = new();
    private IReadOnlyList<BitmapSource> _frames = [];
    private int _frame;
    private bool _loop;

    public PortraitPlayer169(Image target)
    {
        _target = target;
        _timer.Tick += (_, _) => Next();
        // A portrait off screen has nothing to animate.
        _target.Unloaded += (_, _) => _timer.Stop();
    }

    public void Play(IReadOnlyList<BitmapSource> frames, int frameMs, bool loop)
    {
        _timer.Stop();
        _frames = frames;
        _loop = loop;
        _frame = 0;
        _target.Source = frames.Count > 0 ? frames[0] : null;
        if (frames.Count < 2) return;
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, frameMs));
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        _frames = [];
        _target.Source = null;
    }

    private void Next()
    {
        if (_frame + 1 >= _frames.Count)
        {
            // Played once, it holds the last frame.
            if (!_loop) { _timer.Stop(); return; }
            _frame = -1;
        }
        _target.Source = _frames[++_frame];
    }
}
