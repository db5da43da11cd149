using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Editor.Models;
using JurassicWar.Render;
using SkiaSharp;
using Microsoft.Win32;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// True when no campaign is active, a map is loaded and the map
    /// workspace is visible.
    /// </summary>
    private bool MapReady166
    {
        // The campaign check comes first, so a loaded map behind an active campaign never counts
        // as ready. A null workspace counts as hidden.
        get
        {
            if (CampaignActive || _currentMap == null)
            {
                return false;
            }

            return MapWorkspace?.IsVisible ?? false;
        }
    }

    /// <summary>All map feature hotkeys, run before the tool key dispatch.</summary>
    private void MapFeaturesPreviewKey166(KeyEventArgs e)
    {
        try
        {
            // Nothing runs if the key is already handled, the event picker is open or a text box
            // has focus, so typing never triggers a map shortcut.
            if (e.Handled || !_mapFeatures166Ready || _eventPickWindow != null ||
                !MapReady166 || IsTextInputFocused())
            {
                return;
            }

            // While a menu is active or the focused element belongs to a
            // menu, no shortcut acts.
            if (KeyInMenu167(e))
            {
                return;
            }

            // A WPF alt-chord reports in e.SystemKey, not e.Key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Esc checks a pick mode first: it cancels that mode, and
            // only when none is active does Esc reach the tool keys.
            if (key == Key.Escape && CancelMapFeatureModes166())
            {
                e.Handled = true;
                return;
            }
            // This runs after the Esc check, so Esc still cancels a pick mode while the layer lock
            // swallows other keys.
            if (Fix166MapFeatures.LayerLock && LayerLockBlocksKey166(key))
            {
                e.Handled = true;
                return;
            }
            // Tool hotkeys run here when enabled; otherwise only the
            // fixed feature keys do.
            if (Fix166MapFeatures.ToolHotkeys &&
                RunHotkey166(key, Keyboard.Modifiers, e.IsRepeat))
            {
                e.Handled = true;
                return;
            }
            // If tool hotkeys are on but none matched, the fixed keys are skipped and the key
            // stays unhandled for later handlers.
            if (!Fix166MapFeatures.ToolHotkeys)
            {
                RunFixedFeatureKeys166(key, Keyboard.Modifiers, e);
            }
        }
        catch (Exception ex)
                when (ex is InvalidOperationException or ArgumentException)
        {
            // Only these two exception types are caught. The message goes to the status bar and
            // the key is marked handled so it goes no further.
            FeatureStatus166(ex.Message);
            e.Handled = true;
        }
    }

    /// <summary>True when a menu is active, or the key came from or
    /// the focus is on a menu element.</summary>
    internal static bool KeyInMenu167(KeyEventArgs e)
    {
        return Fix167Map.HotkeyFix && (e.OriginalSource is MenuItem or MenuBase ||
               Keyboard.FocusedElement is MenuItem or MenuBase ||
               InputManager.Current.IsInMenuMode);
    }

    /// <summary>The fixed feature shortcuts used when tool hotkeys
    /// are off.</summary>
    private void RunFixedFeatureKeys166(
        Key key,
        ModifierKeys modifiers,
        KeyEventArgs e)
    {
        // Modifiers are compared for equality, so Ctrl+Shift+H does not open find and replace.
        if (modifiers == ModifierKeys.Control &&
            key == Key.H &&
            Fix166MapFeatures.FindReplace)
        {
            OpenFindReplace166();
            e.Handled = true;
            return;
        }
        // Ctrl+G toggles the map grid.
        if (modifiers == ModifierKeys.Control &&
            key == Key.G &&
            Fix166MapFeatures.MapReadout)
        {
            SetGridVisible166(!_gridVisible166);
            e.Handled = true;
            return;
        }
        // Ctrl+Alt+Z opens the edit history.
        if (modifiers ==
                (ModifierKeys.Control | ModifierKeys.Alt) &&
            key == Key.Z &&
            Fix166MapFeatures.UndoHistory)
        {
            OpenUndoHistory166();
            e.Handled = true;
            return;
        }
        // Shift+F5 starts a playtest at the pointer.
        if (modifiers == ModifierKeys.Shift &&
            key == Key.F5 &&
            Fix166MapFeatures.PlaytestHere)
        {
            PlaytestHereAtPointer166();
            e.Handled = true;
        }
    }

    /// <summary>Cancel the active map-feature modes; report whether
    /// one was active, so Esc falls through to the tool keys when none
    /// was.</summary>
    private bool CancelMapFeatureModes166()
    {
        // Each mode is tested on its own rather than with else-if, so one Esc clears every active
        // mode at once.
        bool wasActive = false;
        if (_prefabPlacement166 != null)
        {
            CancelPrefabPlacement166(); // its own status, undo untouched
            wasActive = true;
        }
        if (_playtestPick166)
        {
            _playtestPick166 = false;
            UpdateMapCursor();
            FeatureStatus166("Playtest from here cancelled.");
            wasActive = true;
        }
        if (_notePick166)
        {
            _notePick166 = false;
            UpdateMapCursor();
            FeatureStatus166("Note cancelled.");
            wasActive = true;
        }

        return wasActive;
    }

    /// <summary>The pointer's map location: the stored override in
    /// <see cref="PointerOverride167"/> when set, otherwise the live
    /// mouse position over the map image.</summary>
    private Point PointerOnMap167(MouseEventArgs e)
    {
        return PointerOverride167 ?? e.GetPosition(MapImage);
    }

    /// <summary>Whether the layer lock refused this edit.</summary>
    private bool LockStopsEdit167(MapLayer166 layer)
    {
        return Fix167Map.LockEdits && IsLayerLocked166(layer) && LockRefused166(layer);
    }

    /// <summary>True when the one-ground rule and the ground check are
    /// both on.</summary>
    private static bool OneGroundRule167 =>
        Fix167Map.OneGroundRule && MapFix166.GroundCheck;

    /// <summary>A pick gesture ends a pending click-once paste.</summary>
    private void EndPendingPasteForPick167()
    {
        if (!Fix167Map.ClickOnce || !_clipboardPastePending)
        {
            return;
        }

        SetClipboardPastePending(false);
        UpdateToolContext();
    }

    /// <summary>Paste ends prefab/playtest/note modes at its trigger.</summary>
    private void EndPickModesForPaste167()
    {
        if (!Fix167Map.ClickOnce || !_mapFeatures166Ready)
        {
            return;
        }

        // The modes are cleared directly and without their status messages. The prefab ghost is
        // hidden so it does not stay on screen.
        if (_prefabPlacement166 != null)
        {
            _prefabPlacement166 = null;
            ShowPrefabGhost166(null);
        }

        _playtestPick166 = false;
        _notePick166 = false;
    }

    /// <summary>MouseDown wrapper; records whether the press ate the
    /// gesture.</summary>
    private bool MapFeaturesMouseDown166(MouseButtonEventArgs e)
    {
        // This is reset on every press, so a flag left from an earlier gesture cannot swallow this
        // release.
        _pressConsumed167 = false;
        var handled = MapFeaturesPress166(e);
        if (handled && Fix167Map.ClickOnce)
        {
            _pressConsumed167 = true;
        }

        return handled;
    }

    /// <summary>Runs the active map-feature mode at the pressed tile;
    /// true when the press is consumed.</summary>
    private bool MapFeaturesPress166(MouseButtonEventArgs e)
    {
        // Panning owns the press, so no feature mode acts while a pan button, space-pan or the
        // hand tool is active.
        if (!MapReady166 || _panButton.HasValue || _spacePan || _handTool)
        {
            return false;
        }

        var position = PointerOnMap167(e);
        var inside = TryGetMapTileAtPoint(
            position.X,
            position.Y,
            out var x,
            out var y);
        if (inside)
        {
            // This is recorded for any press inside the map, before the modes run, so the ruler
            // anchor moves even when the press falls through to the tools.
            _lastClickTile166 = (x, y);
            RulerAnchorChanged166();
        }

        // Pick modes consume the press even outside the map, so a missed click never reaches the
        // edit tool underneath. Playtest comes first, then note, then prefab.
        if (Fix166MapFeatures.PlaytestHere && _playtestPick166)
        {
            if (inside)
            {
                PlaytestHereAt166(x, y);
            }

            return true;
        }

        if (Fix166MapFeatures.MapNotes && _notePick166)
        {
            if (inside)
            {
                AddNoteAt166(x, y);
            }

            return true;
        }

        if (Fix166MapFeatures.Prefabs && _prefabPlacement166 != null)
        {
            if (inside)
            {
                PlacePrefabAtClick166(x, y);
            }

            return true;
        }

        // Pick terrain only reads a tile: its press goes on to MapImage, which leaves it to the
        // release, and neither a lock nor fill or scatter acts on it.
        if (_pickingTerrain)
        {
            return false;
        }

        // This is checked after the pick modes, so playtest, note and prefab picks are never
        // stopped by the layer lock here.
        if (Fix166MapFeatures.LayerLock && LayerLockBlocksClick166())
        {
            return true;
        }

        // A pending click-once paste leaves the press to the paste handler.
        if (Fix167Map.ClickOnce && _clipboardPastePending)
        {
            return false;
        }

        // Fill and scatter come last, so a pending paste or a lock refusal takes the press first.
        if (Fix166MapFeatures.FloodFill && _floodFillEnabled166 && _editTiles)
        {
            if (inside)
            {
                FloodFillAt166(x, y);
            }

            return true;
        }

        if (Fix166MapFeatures.ScatterBrush && _scatterEnabled166 && _editMode)
        {
            if (inside)
            {
                BeginScatterStroke166(x, y);
            }

            return true;
        }

        return false;
    }
}
