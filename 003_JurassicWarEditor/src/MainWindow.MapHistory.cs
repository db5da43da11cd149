using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private bool MapFeaturesMouseUp166(MouseButtonEventArgs e)
    {
        // A press consumed by a map feature also consumes its release.
        var result = _pressConsumed167;
        // The flag is cleared before any return, so it never carries into the next gesture.
        _pressConsumed167 = false;
        // A scatter stroke always ends on release, even when the press was consumed.
        if (Fix166MapFeatures.ScatterBrush && _scatterStroke166 != null)
        {
            EndScatterStroke166();
            return true;
        }

        if (result)
        {
            return true;
        }

        if (!MapReady166)
        {
            return false;
        }

        // A stamp or object paste click on a locked Objects layer is
        // refused here and does not fall through to the handler.
        if (Fix166MapFeatures.LayerLock &&
            (_workflowStampPlacement != null ||
             (_clipboardPastePending && !_editTiles)) &&
            IsLayerLocked166(MapLayer166.Objects))
        {
            return LockRefused166(MapLayer166.Objects);
        }
        // A terrain paste click with Terrain locked is refused too.
        return Fix166MapFeatures.LayerLock && _clipboardPastePending &&
            _editTiles &&
               IsLayerLocked166(MapLayer166.Terrain) &&
               LockRefused166(MapLayer166.Terrain);
    }

    private bool MapFeaturesRightUp166(MouseButtonEventArgs e)
    {
        if (!MapReady166)
        {
            return false;
        }

        // Right-click cancels a pick mode the same way Esc does, and it consumes the release.
        if (_prefabPlacement166 != null || _playtestPick166 || _notePick166)
        {
            CancelMapFeatureModes166();
            return true;
        }

        // With lock edits on, the right-click erase handles locks itself.
        if (Fix167Map.LockEdits)
        {
            return false;
        }

        return Fix166MapFeatures.LayerLock && _editMode &&
               IsLayerLocked166(MapLayer166.Objects) &&
               LockRefused166(MapLayer166.Objects);
    }

    private void MapFeaturesMouseMove166(MouseEventArgs e)
    {
        // Only a loaded map is needed here, not MapReady166, so these updates also run while a
        // campaign is active or the workspace is hidden.
        if (!_mapFeatures166Ready || _currentMap == null)
        {
            return;
        }

        var position = e.GetPosition(MapImage);
        var inside = TryGetMapTileAtPoint(
            position.X,
            position.Y,
            out var x,
            out var y);
        if (Fix166MapFeatures.MapReadout)
        {
            // A null tile hides the readout, ghost and scatter cursor while the pointer is off the
            // map.
            UpdatePointerReadout166(inside ? (x, y) : null);
        }

        if (Fix166MapFeatures.ScatterBrush && _scatterEnabled166)
        {
            ScatterMouseMove166(e, inside ? (x, y) : null);
        }

        if (Fix166MapFeatures.Prefabs && _prefabPlacement166 != null)
        {
            ShowPrefabGhost166(inside ? (x, y) : null);
        }

        if (Fix166MapFeatures.FloodFill && _floodFillEnabled166 &&
            _editTiles && inside)
        {
            FloodFillHover166(x, y);
        }
    }

    private void MapFeaturesMouseLeave166()
    {
        if (Fix166MapFeatures.MapReadout)
        {
            UpdatePointerReadout166(null);
        }

        if (Fix166MapFeatures.ScatterBrush)
        {
            HideScatterCursor166();
        }

        if (Fix166MapFeatures.Prefabs)
        {
            ShowPrefabGhost166(null);
        }
    }

    /// <summary>The help index: the general topics followed by the
    /// map feature topics.</summary>
    private static IEnumerable<HelpTopic> AllHelpTopics =>
        HelpTopics.Concat(MapFeatureHelpTopics166);

    /// <summary>Show a message in the property text and, when enabled,
    /// on the status bar for six seconds.</summary>
    private void MapNote(string message)
    {
        try
        {
            if (PropText != null)
            {
                PropText.Text = message;
            }
        }
        catch
        {
        }
        if (MapFix166.OnePaste && StudioStatus != null)
        {
            StudioStatus.Text = message;
            // TickCount64 counts milliseconds, so 6000 holds the note for six seconds. The 64-bit
            // counter does not wrap in practice.
            _statusNoteUntil = Environment.TickCount64 + 6000;
        }
    }

    private static string T166(string text) =>
        JurassicWar.Editor.Localization.EditorLocalization.Translate(text);

    /// <summary>True while a shared-pass note is on the status bar;
    /// the selection readout yields exactly while this holds.</summary>
    private bool StatusNoteShowing =>
        MapFix166.OnePaste &&
        Environment.TickCount64 < _statusNoteUntil;
}
