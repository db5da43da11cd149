/*
 * Connects search results and stamps to the map selection. Search rows become workflow targets. A
 * stamp first passes checks and enters placement mode with a ghost thumbnail. Placing it records
 * the existing records so only the new ones get selected. WorkflowStampThumbnail renders the
 * stamp's items into a small frozen bitmap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    void SelectWorkflowSearchRows(IReadOnlyList<MapSearchEntry> rows)
    {
        // Each row's revision is checked before the selection changes.
        if (!CommitInspectorDraft())
            throw new System.InvalidOperationException("Correct or apply the Inspector draft before changing the map selection.");
        foreach (var row in rows)
            RequireSearchRevision(row.Revision);
        // Entity rows parse Kind as an AssetKind name. Other rows become Tree when Kind is "Tree"
        // and Item otherwise.
        var targets = rows.Select(r => new WorkflowTarget(
            r.IsEntity ? System.Enum.Parse<AssetKind>(r.Kind) : r.Kind == "Tree" ? AssetKind.Tree : AssetKind.Item,
            r.Id, r.RecordOffset, r.X, r.Y)).ToArray();
        SetWorkflowTargets(targets);
        UpdateSelectedPanel();
        UpdateSelectedOverlay();
        // The view centres on the first target only.
        if (targets.Length > 0)
            FocusOnTile(targets[0].X, targets[0].Y);
    }

    void BeginWorkflowStampPlacement(MapStampDefinition stamp)
    {
        // The checks run in order: the draft commits, the stamp has items, no item is null, and
        // every non-empty AssetId is already in _independentAssets.
        if (!CommitInspectorDraft())
            throw new System.InvalidOperationException("Correct or discard the Inspector draft before placing a stamp. " + InspectorError.Text);
        if (stamp?.Items == null || stamp.Items.Count == 0)
            throw new System.InvalidOperationException("Choose a stamp containing map objects first.");
        if (stamp.Items.Any(i => i == null))
            throw new System.InvalidOperationException("This stamp contains invalid items. Restore its metadata or choose another stamp.");
        if (stamp.Items.Any(i => i.AssetId != System.Guid.Empty && !_independentAssets.ContainsKey(i.AssetId)))
            throw new System.InvalidOperationException("Attach the stamp's custom asset pack before placing it in this map.");
        // The inspect tool is activated before the placement state is stored.
        InspectTool_Click(this, new RoutedEventArgs());
        _workflowStampPlacement = stamp;
        _workflowStampGhost.Source = WorkflowStampThumbnail(stamp);
        RefreshWorkflowContext();
        ClipboardStatus("Place stamp · Click a destination on the map. Escape cancels.");
    }

    bool PlaceWorkflowStamp(MapStampDefinition stamp, int x, int y)
    {
        if (_currentMap == null) return false;
        // Unit and item offsets are captured before PlaceStamp, so SelectPastedWorkflowTargets can
        // tell new records from old ones.
        var oldUnits = _currentUnitEntries.Select(u => u.Offset).ToHashSet();
        var oldItems = EnumerateOiPool(_currentMap.GI, _currentMap.OI, 206).ToHashSet();
        if (!PlaceStamp(stamp, x, y))
            return false;
        InspectTool_Click(this, new RoutedEventArgs());
        // Kind names are parsed case-insensitively.
        var items = stamp.Items.Select(i => new AssetSelectionItem(
            System.Enum.Parse<AssetKind>(i.Kind, true), i.Id, i.Tribe, i.RelX, i.RelY, i.Payload, i.AssetId)).ToArray();
        SelectPastedWorkflowTargets(oldUnits, oldItems, items, x, y);
        return true;
    }

    System.Windows.Media.ImageSource WorkflowStampThumbnail(MapStampDefinition stamp)
    {
        // Returns null for a stamp with no area or no items.
        if (stamp.Width < 1 || stamp.Height < 1 || stamp.Items == null) return null;
        // The scale fits the stamp into 184×120 inside a 4-pixel margin of the 192×128 image. For
        // example, a 10×5 stamp gives min(18.4, 24) = 18.4 pixels per tile.
        double scale = System.Math.Min(184d / stamp.Width, 120d / stamp.Height);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(27, 36, 24)), null,
                new Rect(0, 0, 192, 128));
            foreach (var item in stamp.Items.Where(i => i != null))
            {
                if (!System.Enum.TryParse<AssetKind>(item.Kind, true, out var kind)) continue;
                // A catalog entry matches on kind, id and asset id. Its tribe must equal the
                // item's, unless the catalog tribe is negative.
                var thumbnail = _catalog.FirstOrDefault(a => a.Key.Kind == kind && a.Key.Id == item.Id &&
                    a.Key.AssetId == item.AssetId && (a.Key.Tribe < 0 || a.Key.Tribe == item.Tribe));
                // Each cell is at least 2 pixels wide, so items in large stamps stay visible.
                var rect = new Rect(4 + item.RelX * scale, 4 + item.RelY * scale,
                    System.Math.Max(2d, scale), System.Math.Max(2d, scale));
                // Items without a catalog image are drawn as rectangles coloured by kind.
                if (thumbnail?.Image is { } image)
                    dc.DrawImage(image, rect);
                else
                    dc.DrawRectangle(new SolidColorBrush(kind == AssetKind.Tree ? Colors.OliveDrab :
                        kind == AssetKind.Item ? Colors.Goldenrod : Colors.SandyBrown), new Pen(Brushes.DarkOliveGreen, 0.5), rect);
            }
        }
        // At 96 DPI one pixel equals one device-independent unit. Freeze makes the bitmap
        // immutable so it can be shared.
        var bmp = new RenderTargetBitmap(192, 128, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }
}
