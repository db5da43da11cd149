/*
 * Lays out its owner's items in a grid of 116×112 cells, with as many columns as fit the width,
 * and scrolls vertically on its own through IScrollInfo. Each measure pass recomputes the columns,
 * the extent and the clamped offset. It keeps containers only for visible rows plus one row on
 * each side and generates missing ones in item order. Arrange places each child from its item
 * index and the offset. Scroll commands only change the offset and request a remeasure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace JurassicWar.Editor;

/// <summary>Virtualised terrain-palette panel: only the rows in (or adjacent to) the viewport are
/// measured / arranged / realized. Rows outside that window are removed from InternalChildren and
/// their containers handed back to the generator on every Measure pass.</summary>
public sealed class VirtualizingTilePanel : VirtualizingPanel, IScrollInfo
{
    private const double CellWidth = 116;
    private const double CellHeight = 112;
    private int _columns = 1;
    private double _offset;
    private Size _extent;
    private Size _viewport;

    protected override Size MeasureOverride(Size available)
    {
        // Unbounded sizes fall back to 260 wide and 400 tall so the column count and the visible
        // band stay finite.
        var width = double.IsInfinity(available.Width) ? 260 : Math.Max(1, available.Width);
        var height = double.IsInfinity(available.Height) ? 400 : Math.Max(1, available.Height);
        var count = ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;
        _columns = Math.Max(1, (int)(width / CellWidth));
        _viewport = new Size(width, height);
        // Ten items in 3 columns make 4 rows, an extent 448 high; with a viewport of 400 the
        // offset is clamped to at most 48.
        _extent = new Size(width, Math.Ceiling(count / (double)_columns) * CellHeight);
        _offset = Math.Clamp(_offset, 0, Math.Max(0, _extent.Height - height));
        ScrollOwner?.InvalidateScrollInfo();

        // Realise only the cells that intersect the viewport (plus one row of slack on each
        // side). Everything above/below the visible band is removed and its container
        // is handed back to the generator.
        var firstIndex = Math.Max(0, ((int)(_offset / CellHeight) - 1) * _columns);
        // Offset 224 is row 2, so the band starts one row earlier, at index 3. Offset 0 with
        // height 400 ends at row 4 + 1, which is index 14 for 3 columns, capped at count - 1.
        var lastIndex = Math.Min(count - 1, ((int)Math.Ceiling((_offset + height) / CellHeight) + 1) * _columns - 1);
        var generator = ItemContainerGenerator;
        // Walk the children backwards so a removal does not shift the indices still to be visited.
        // The generator and InternalChildren are trimmed together so they stay aligned.
        for (var child = InternalChildren.Count - 1; child >= 0; child--)
        {
            var pos = new GeneratorPosition(child, 0);
            var itemIndex = generator.IndexFromGeneratorPosition(pos);
            if (itemIndex < firstIndex || itemIndex > lastIndex)
            {
                generator.Remove(pos, 1);
                RemoveInternalChildRange(child, 1);
            }
        }

        if (lastIndex >= firstIndex)
        {
            var startPos = generator.GeneratorPositionFromIndex(firstIndex);
            // An Offset of 0 means the first item is already realized at that child index.
            // Otherwise the position lies after child Index, so insertion starts at Index + 1.
            var childIndex = startPos.Offset == 0 ? startPos.Index : startPos.Index + 1;
            using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
            {
                for (var itemIndex = firstIndex; itemIndex <= lastIndex; itemIndex++, childIndex++)
                {
                    var child = (UIElement)generator.GenerateNext(out var isNew);
                    if (isNew)
                    {
                        if (childIndex >= InternalChildren.Count) AddInternalChild(child);
                        else InsertInternalChild(childIndex, child);
                        generator.PrepareItemContainer(child);
                    }
                    child.Measure(new Size(width / _columns, CellHeight));
                }
            }
        }
        // Returns the viewport size, not the extent: scrolling shifts the children instead of
        // growing the panel.
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            // Item 7 in 3 columns of a 348-wide panel lands at x 116 and y 224 minus the offset.
            var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
            InternalChildren[i].Arrange(new Rect(
                itemIndex % _columns * finalSize.Width / _columns,
                itemIndex / _columns * CellHeight - _offset,
                finalSize.Width / _columns, CellHeight));
        }
        return finalSize;
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        // Removed, replaced or moved items drop their realized children at the reported position.
        // Every change triggers a remeasure.
        if (args.Action is System.Collections.Specialized.NotifyCollectionChangedAction.Remove or
            System.Collections.Specialized.NotifyCollectionChangedAction.Replace or
            System.Collections.Specialized.NotifyCollectionChangedAction.Move)
            RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        InvalidateMeasure();
    }

    protected override void BringIndexIntoView(int index)
    {
        // Scrolls by the least amount. Index 9 in 3 columns has its top at 336, so with offset 0
        // and a viewport of 400 the offset becomes 48 to reveal its bottom edge.
        var top = index / _columns * CellHeight;
        if (top < _offset) SetVerticalOffset(top);
        else if (top + CellHeight > _offset + ViewportHeight) SetVerticalOffset(top + CellHeight - ViewportHeight);
    }

    public Rect MakeVisible(System.Windows.Media.Visual visual, Rect rectangle)
    {
        if (visual is DependencyObject dependencyObject)
        {
            var owner = ItemsControl.GetItemsOwner(this);
            var container = ItemsControl.ContainerFromElement(owner, dependencyObject);
            if (container is not null)
            {
                var index = owner!.ItemContainerGenerator.IndexFromContainer(container);
                if (index >= 0) BringIndexIntoView(index);
            }
        }
        return rectangle;
    }

    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    /// <summary>
    /// The horizontal offset stays 0, and the horizontal commands below do nothing.
    /// </summary>
    public double HorizontalOffset => 0;
    public double VerticalOffset => _offset;
    public ScrollViewer? ScrollOwner { get; set; }

    public void SetHorizontalOffset(double offset) { }

    public void SetVerticalOffset(double offset)
    {
        // NaN is ignored. Other values are clamped, then a remeasure rebuilds the realized band
        // and the scroll owner is told to refresh.
        if (double.IsNaN(offset)) return;
        _offset = Math.Clamp(offset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }

    /// <summary>
    /// A line moves one row, a wheel notch two rows and a page one viewport height.
    /// </summary>
    public void LineUp() => SetVerticalOffset(_offset - CellHeight);
    public void LineDown() => SetVerticalOffset(_offset + CellHeight);
    public void MouseWheelUp() => SetVerticalOffset(_offset - CellHeight * 2);
    public void MouseWheelDown() => SetVerticalOffset(_offset + CellHeight * 2);
    public void PageUp() => SetVerticalOffset(_offset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(_offset + ViewportHeight);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
}
