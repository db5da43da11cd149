/*
 * Adds the map editor's extra tools to the main window and runs their edits. A one-time
 * initializer hooks keys and mouse input on the map image, starts each enabled feature, then
 * inserts each feature's items into the existing top-level menus, registering them by key in
 * MapFeatureMenu166. RunMapEdit166 wraps an edit as a transaction: it snapshots every layer,
 * writes the working arrays into the per-map override tables, runs the edit with overlay drawing
 * deferred, and then keeps one labelled undo step or puts back the snapshot and the earlier undo
 * and redo lists. Overlay deferral is one shared counter, raised both by WithDeferredOverlays166
 * and by the transaction. Safe166 turns expected exceptions from mouse handlers into a status-bar
 * message.
 */
using System;
using System.Buffers;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using System.Security.AccessControl;

namespace JurassicWar.Editor
{
    public partial class MainWindow : Window
    {
        // Hashes the manifest's authored fields only; size, sections, rules and editor stamps are left out.
        private static void AppendAuthoredMapMetadata(IncrementalHash hash, CustomMapFile.Manifest info)
        {
            // Serializing to a JsonElement first lets the manifest's own property names be
            // filtered without knowing its shape; kept properties are written back in the
            // serializer's order.
            var json = JsonSerializer.SerializeToElement(info);
            using var stream = new MemoryStream();
            // The writer is disposed at the end of this block so its output is flushed into the
            // stream before the buffer is read below.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var property in json.EnumerateObject())
                {
                    // A property whose name matches one of these is skipped; any other property,
                    // including ones added to the manifest later, is hashed.
                    if (property.Name is "Editor" or "Height" or "ModifiedUtc" or "Sections" or "Version" or "Rules" or "Width") continue;
                    property.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
            // GetBuffer returns the whole backing array, which can be longer than the written
            // data, so it is sliced to Length; the checked cast throws rather than wraps if the
            // stream passes int.MaxValue bytes.
            hash.AppendData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)));
        }

        /// <summary>
        /// Runs only once per window.
        /// </summary>
        private void InitializeMapFeatures166()
        {
            if (_mapFeatures166Ready) return;
            // The flag is set before any setup, so a setup that throws part way is not retried on
            // a later call.
            _mapFeatures166Ready = true;
            try
            {
                if (!_mapFeatures166ClassKeys)
                {
                    _mapFeatures166ClassKeys = true;
                    // A class handler fires for every MainWindow, so the lambda routes the key to
                    // whichever window raised it.
                    EventManager.RegisterClassHandler(typeof(MainWindow), Keyboard.PreviewKeyDownEvent,
                        new KeyEventHandler((sender, e) => (sender as MainWindow)?.MapFeaturesPreviewKey166(e)));
                }
                // Without a Grid around the map image, every step below is skipped, menus
                // included.
                if (MapImage.Parent is not Grid grid) return;
                grid.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    // Only clicks that land on the map image itself count; clicks on elements
                    // stacked over it are left to their own handlers.
                    if (!ReferenceEquals(e.OriginalSource, MapImage)) return;
                    // Safe166 also returns true after catching an exception, so a failing handler
                    // still marks the click handled.
                    if (Safe166(() => MapFeaturesMouseDown166(e))) e.Handled = true;
                };
                grid.PreviewMouseLeftButtonUp += (_, e) =>
                {
                    if (!ReferenceEquals(e.OriginalSource, MapImage)) return;
                    if (Safe166(() => MapFeaturesMouseUp166(e))) e.Handled = true;
                };
                grid.PreviewMouseRightButtonUp += (_, e) =>
                {
                    if (!ReferenceEquals(e.OriginalSource, MapImage)) return;
                    if (Safe166(() => MapFeaturesRightUp166(e))) e.Handled = true;
                };
                // Registered with handledEventsToo set to true, so pointer moves arrive even after
                // another handler has marked them handled; the false result means moves are never
                // marked handled here.
                MapImage.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler((_, e) =>
                    Safe166(() => { MapFeaturesMouseMove166(e); return false; })), true);
                MapImage.MouseLeave += (_, _) => MapFeaturesMouseLeave166();
                // Capture can be yanked away mid-stroke (alt-tab, a window popping over): commit what was
                // painted then, never wait for a mouse-up that will not arrive.
                MapImage.LostMouseCapture += (_, e) => { if (ReferenceEquals(e.OriginalSource, MapImage)) EndScatterStroke166(); };
                // Switching away from the window ends a scatter stroke in the same way as lost
                // capture.
                Deactivated += (_, _) => EndScatterStroke166();
                if (Fix166MapFeatures.LayerLock) InitializeLayerLock166();
                if (Fix166MapFeatures.FloodFill) InitializeFloodFill166();
                if (Fix166MapFeatures.ScatterBrush) InitializeScatter166();
                // Tool settings load after the layer lock, fill and scatter setup and before the
                // overlays, readout and minimap start.
                LoadMapToolSettings166();
                InitializeMapOverlayHost166();
                if (Fix166MapFeatures.MapReadout) InitializeMapReadout166();
                if (Fix166MapFeatures.DockedMinimap) InitializeDockedMinimap166();
                if (Fix166MapFeatures.MapNotes) InitializeMapNotes166();
                if (Fix166MapFeatures.SharedClipboard) InitializeSharedClipboard166();
                if (Fix166MapFeatures.PlaytestHere) InitializePlaytestHere166();
                // Menus are built after the features start, so the check marks read the visibility
                // flags that the settings and initializers have already set.
                BuildMapFeatureMenus166();
                // Hotkeys start last, after the menu registry they annotate is filled.
                if (Fix166MapFeatures.ToolHotkeys) InitializeToolHotkeys166();
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Matches the header text exactly, access-key underscore included; returns null when there
        /// is no main menu, no match, or the header is not a string.
        /// </summary>
        private MenuItem? TopMenu166(string header)
        {
            return MainMenu?.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header as string == header);
        }

        /// <summary>
        /// The tip goes into Tag, not ToolTip. The gesture text is only shown beside the header; it
        /// binds no key.
        /// </summary>
        private static MenuItem MenuCommand166(string header, string tip, Action run, string? gesture = null, bool checkable = false)
        {
            var item = new MenuItem { Header = header, Tag = tip, IsCheckable = checkable };
            if (gesture != null) item.InputGestureText = gesture;
            item.Click += (_, _) => run();
            return item;
        }

        private static void InsertMenuItems166(MenuItem? menu, string? afterHeader, params Control[] items)
        {
            if (menu == null) return;
            // When afterHeader is null or not found, IndexOf yields -1.
            var at = afterHeader == null ? -1 : menu.Items.IndexOf(menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header as string == afterHeader));
            // Example: "Resize map…" at index 4 puts the first new item at 5; a -1 result appends
            // at the end.
            at = at < 0 ? menu.Items.Count : at + 1;
            // Items go in one after another, so they keep the order they were passed in.
            foreach (var item in items) menu.Items.Insert(at++, item);
        }

        private void BuildMapFeatureMenus166()
        {
            // Adds an item to its menu's list and registers it under its feature key, where the
            // check marks and hotkey hints find it.
            MenuItem Add(List<Control> items, string key, MenuItem item) { items.Add(item); MapFeatureMenu166[key] = item; return item; }
            // Any of these can be null. InsertMenuItems166 then adds nothing, but Add has already
            // registered the items by key.
            var edit = TopMenu166("_Edit");
            var map = TopMenu166("_Map");
            var view = TopMenu166("_View");
            var file = TopMenu166("_File");
            // The list starts with a separator and a disabled heading, so a count above 2 means at
            // least one feature added an item.
            var editItems = new List<Control> { new Separator(), new MenuItem { Header = "MAP TOOLS", IsEnabled = false } };
            if (Fix166MapFeatures.FindReplace) Add(editItems, "FindReplace", MenuCommand166("Find and replace…", "Replace a terrain tile, a unit, building or animal type, a tree kind, an item or an owner, in the selection or the whole map. One undo step.", OpenFindReplace166, Hotkeys166.Default("FindReplace")));
            if (Fix166MapFeatures.Prefabs) Add(editItems, "Prefabs", MenuCommand166("Prefabs (terrain and objects)…", "Save a map region with its terrain and objects, and stamp it into any map.", OpenPrefabs166));
            if (Fix166MapFeatures.UndoHistory) Add(editItems, "UndoHistory", MenuCommand166("Undo history…", "List the map's undo steps by name and jump to any of them.", OpenUndoHistory166, Hotkeys166.Default("UndoHistory")));
            if (Fix166MapFeatures.ToolHotkeys) Add(editItems, "Hotkeys", MenuCommand166("Tool hotkeys…", "Choose the keys that switch map tools. The tooltips show them.", OpenToolHotkeys166));
            // A null afterHeader appends the group at the end of the Edit menu.
            if (editItems.Count > 2) InsertMenuItems166(edit, null, editItems.ToArray());
            var mapItems = new List<Control>();
            if (Fix166MapFeatures.Symmetry) Add(mapItems, "Symmetry", MenuCommand166("Symmetry and mirroring…", "Mirror or turn one part of the map onto the others (2 or 4 ways): terrain, objects, starts and event areas, for fair multiplayer maps. One undo step.", OpenSymmetry166));
            if (Fix166MapFeatures.Fairness) Add(mapItems, "Fairness", MenuCommand166("Fairness report…", "Compare the starts: walkable area, wildlife, trees and items each start reaches first, and the walking steps to food and to the other starts.", OpenFairness166));
            if (Fix166MapFeatures.MapNotes) Add(mapItems, "Notes", MenuCommand166("Notes and pins…", "Pin notes to map tiles for yourself and your team. The game ignores them; they are saved in the map.", OpenMapNotes166));
            if (mapItems.Count > 0) InsertMenuItems166(map, "Resize map…", mapItems.ToArray());
            var viewItems = new List<Control>();
            if (Fix166MapFeatures.MapReadout)
            {
                // The item is checkable, so WPF flips its check mark on click while the lambda
                // flips the grid flag; the initial state is set further down.
                var grid = Add(viewItems, "Grid", MenuCommand166("Grid overlay", "Draw tile grid lines over the map. Thick lines every 8 tiles and gold centre lines help to place things fairly.", () => SetGridVisible166(!_gridVisible166), Hotkeys166.Default("Grid"), true));
                var spacing = new MenuItem
                {
                    Header = "Grid spacing",
                    Tag = "Draw a grid line every 1, 2, 4, 8 or 16 tiles.",
                };
                // The spacing choices act as one radio group; the submenu itself is not registered
                // under a feature key.
                foreach (var steps in new[] { 1, 2, 4, 8, 16 })
                {
                    var every = steps;
                    // If the saved spacing is none of these five values, no item starts checked.
                    var item = new MenuItem { Header = $"Every {steps} tiles", IsCheckable = true, IsChecked = steps == _gridSpacing166, Tag = "Draw a grid line every 1, 2, 4, 8 or 16 tiles." };
                    if (steps == 1) item.Header = "Every tile";
                    item.Click += (_, _) =>
                    {
                        SetGridSpacing166(every);
                        // A click on a checkable item toggles it, so this loop re-checks the
                        // clicked item and unchecks the rest. Clicking the current choice again
                        // leaves it checked.
                        foreach (MenuItem sibling in spacing.Items) sibling.IsChecked = ReferenceEquals(sibling, item);
                    };
                    spacing.Items.Add(item);
                }
                viewItems.Add(spacing);
                // Add returns the item, so its check state is set in the same statement.
                Add(viewItems, "Readout", MenuCommand166("Pointer readout", "Show the tile under the pointer in the status bar: position, terrain, movement, the object there, and the distance and walking steps from the last clicked tile.", () => SetReadoutVisible166(!_readoutVisible166), null, true)).IsChecked = _readoutVisible166;
                grid.IsChecked = _gridVisible166;
            }
            // Which tooltip is used depends on Fix167Map.MinimapMargin.
            if (Fix166MapFeatures.DockedMinimap) Add(viewItems, "Minimap", MenuCommand166("Docked minimap", Fix167Map.MinimapMargin ? "Show a minimap in the corner of the map while the map is larger than the view. Click or drag on it to move the view." : "Show a minimap in the corner of the map. Click or drag on it to move the view.", () => SetDockedMinimapVisible166(!_dockedMinimapVisible166, true), Hotkeys166.Default("Minimap"), true)).IsChecked = _dockedMinimapVisible166;
            if (Fix166MapFeatures.Fairness) Add(viewItems, "FairnessOverlay", MenuCommand166("Fairness overlay", "Tint each start's territory (the tiles it reaches first) in its tribe colour.", () => SetFairnessVisible166(!_fairnessVisible166), null, true));
            if (Fix166MapFeatures.MapNotes) Add(viewItems, "ShowNotes", MenuCommand166("Show notes and pins", "Show the map's notes on the map.", () => SetNotesVisible166(!_notesVisible166), null, true)).IsChecked = _notesVisible166;
            // The three lock items each toggle one layer through SetLayerLock166, reading its
            // current state first.
            if (Fix166MapFeatures.LayerLock)
            {
                viewItems.Add(new Separator());
                viewItems.Add(new MenuItem { Header = "LAYER LOCKS", IsEnabled = false });
                Add(viewItems, "LockTerrain", MenuCommand166("Lock terrain", "Terrain tools ignore map clicks: painting, fills, terrain paste and cut, mirroring and prefabs leave the terrain as it is.", () => SetLayerLock166(MapLayer166.Terrain, !IsLayerLocked166(MapLayer166.Terrain)), null, true));
                Add(viewItems, "LockObjects", MenuCommand166("Lock objects", "Placing, erasing, scatter, paste, delete and moving starts ignore map clicks and keys: units, buildings, animals, trees and items stay as they are.", () => SetLayerLock166(MapLayer166.Objects, !IsLayerLocked166(MapLayer166.Objects)), null, true));
                Add(viewItems, "LockEvents", MenuCommand166("Lock event zones", "Picking event areas on the map is refused, and mirroring leaves the events as they are.", () => SetLayerLock166(MapLayer166.Events, !IsLayerLocked166(MapLayer166.Events)), null, true));
            }
            // A separator and a disabled heading go in front of the group, which is appended at
            // the end of the View menu.
            if (viewItems.Count > 0) InsertMenuItems166(view, null, new Control[] { new Separator(), new MenuItem { Header = "GRID, READOUT AND LOCKS", IsEnabled = false } }.Concat(viewItems).ToArray());
            // Inserted after "New map…", or at the end of File if that item is missing.
            if (Fix166MapFeatures.MapTemplates) InsertMenuItems166(file, "New map…", Add(new List<Control>(), "Templates", MenuCommand166("New map from template…", "A blank map with 2, 4 or 8 fair starting armies in a symmetric layout.", OpenMapTemplates166)));
            if (Fix166MapFeatures.MapWindows && MainMenu != null)
            {
                var windows = new MenuItem { Header = "_Window", Tag = "Open maps side by side in World Studio windows and switch between them." };
                windows.Items.Add(Add(new List<Control>(), "NewWindowMap", MenuCommand166("Open map in a new window…", "Open another map next to this one. Copy and paste work between the windows.", OpenMapInNewWindow166)));
                windows.Items.Add(Add(new List<Control>(), "NewWindow", MenuCommand166("New empty window", "Start another World Studio window.", () => StartNewWindow166(null))));
                windows.Items.Add(new Separator());
                windows.Items.Add(new MenuItem { Header = "OPEN WINDOWS", IsEnabled = false });
                // SubmenuOpened bubbles up from nested submenus, so the list of open windows is
                // rebuilt only when the Window menu itself opens.
                windows.SubmenuOpened += (_, e) => { if (ReferenceEquals(e.OriginalSource, windows)) FillWindowMenu166(windows); };
                var help = TopMenu166("_Help");
                var at = MainMenu.Items.IndexOf(help);
                // Placed just before Help, or last when there is no Help menu.
                MainMenu.Items.Insert(at < 0 ? MainMenu.Items.Count : at, windows);
                MapFeatureMenu166["Window"] = windows;
            }
            // Placed after "Playtest inside editor…", or at the end of File.
            if (Fix166MapFeatures.PlaytestHere) InsertMenuItems166(file, "Playtest inside editor…", Add(new List<Control>(), "PlaytestHere", MenuCommand166("Playtest from here…", "Click a map tile: the playtest starts with the camera on that tile (game 1.12.166 or newer). Shift+F5 starts at the tile under the pointer.", BeginPlaytestHerePick166, Hotkeys166.Default("PlaytestHere"))));
        }

        // Records one full undo snapshot per successful fix166 map edit unless every layer is
        // byte-identical when the edit returns. Failed, cancelled and no-op runs remove that snapshot;
        // exceptions restore every captured layer before the app refreshes the current map view.
        private bool RunMapEdit166(string label, Func<bool> edit)
        {
            _lastMapEditError166 = null;
            // A pending inspector draft is committed first; if that fails, nothing is recorded or
            // changed.
            if (_currentMap == null || string.IsNullOrEmpty(_currentMapKey) || !CommitInspectorDraft()) return false;
            // Brush gestures still in progress are finished here, so their strokes land in history
            // before the snapshot is taken.
            CompleteBrushGestures();
            var before = CaptureEffectiveMapSnapshot();
            if (before == null) return false;
            var key = _currentMapKey;
            var history = GetUndoRedoState(key);
            // Copies of both stacks let the history be put back exactly when the edit leaves no
            // step.
            var undo = history.Undo.ToArray();
            var redo = history.Redo.ToArray();
            // The error count before the edit is the baseline; the edit is kept only if the count
            // does not rise.
            var errorsBefore = MapErrors166(_currentMap);
            // The working arrays are written to the override tables first, so the undo snapshot
            // recorded next holds the current state.
            PersistCurrentMap166();
            RecordUndoSnapshot(key);
            // The entry just pushed is kept so that it can be labelled if the edit is kept.
            var edited = history.Undo.Count > 0 ? history.Undo[^1] : null;
            _compoundEditDepth++;
            // While this count is above zero, OverlayRenderDeferred166 only marks overlays as
            // pending; the finally block redraws everything once.
            _overlayRenderSuspended166++;
            var changed = false;
            var refused = false;
            try
            {
                if (edit())
                {
                    PersistCurrentMap166();
                    // Example: no errors before and two after means the change is rolled back with
                    // this message, and changed stays false.
                    if (MapErrors166(_currentMap) > errorsBefore)
                        _lastMapEditError166 = "The change would add map errors (Map > Check map… lists them), so it was undone.";
                    else changed = true;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or IndexOutOfRangeException)
            {
                _lastMapEditError166 = ex.Message;
            }
            finally
            {
                _compoundEditDepth--;
                _overlayRenderSuspended166--;
                // Despite its name, refused is true when the map after the edit differs from the
                // snapshot taken before it.
                if (changed) refused = !SameMap166(before, CaptureEffectiveMapSnapshot());
                // An edit that returned false, added errors or threw gets its snapshot applied
                // back; an edit that reported success but changed no bytes keeps the map as it is.
                // In both cases the undo and redo stacks go back to their copies, so no step is
                // left.
                if (!changed || !refused)
                {
                    if (!changed) ApplyFullSnapshot(key, before);
                    history.Undo.Clear();
                    history.Undo.AddRange(undo);
                    history.Redo.Clear();
                    history.Redo.AddRange(redo);
                }
                else if (edited != null)
                {
                    // Only a kept edit that really changed bytes gets the label shown in the undo
                    // history.
                    _undoLabels166.AddOrUpdate(edited, label);
                }
                // Pending overlay flags are cleared because the full redraw below covers both
                // overlays.
                _tileOverlayPending166 = _unitOverlayPending166 = false;
                // The selected entry is dropped, since the edit may have moved or removed it.
                _selectedEntry = null;
                RenderMap();
                UpdateSelectedOverlay();
                UpdateSelectedPanel();
                UpdateUndoRedoUi();
                UpdateDocumentStatus();
            }
            // True only when the edit succeeded, added no errors and changed at least one byte.
            return changed && refused;
        }

        /// <summary>
        /// A map the validator cannot process counts as int.MaxValue / 2 errors. If that happens
        /// after the edit but not before, the result reads as a rise in errors and the edit is
        /// undone.
        /// </summary>
        private static int MapErrors166(PwarMap map)
        {
            try { return MapIntegrityValidator.Validate(map).ErrorCount; }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException) { return int.MaxValue / 2; }
        }

        /// <summary>
        /// A null second snapshot counts as different. The layer arrays are compared byte by byte,
        /// and Metadata and Project with ==.
        /// </summary>
        private static bool SameMap166(FullMapSnapshot a, FullMapSnapshot? b)
            => b != null && a.SI.AsSpan().SequenceEqual(b.SI) && a.GI.AsSpan().SequenceEqual(b.GI)
            && a.OB.AsSpan().SequenceEqual(b.OB) && a.OI.AsSpan().SequenceEqual(b.OI) && a.OM.AsSpan().SequenceEqual(b.OM)
            && a.BI.AsSpan().SequenceEqual(b.BI) && a.EV.AsSpan().SequenceEqual(b.EV) && a.BG.AsSpan().SequenceEqual(b.BG) && a.MO.AsSpan().SequenceEqual(b.MO)
            && a.Metadata == b.Metadata && a.Project == b.Project;

        /// <summary>
        /// Stores the current map's layer arrays in the per-map override tables under the current
        /// key, and refreshes the cached OB and OI arrays. Does nothing when no map is open.
        /// </summary>
        private void PersistCurrentMap166()
        {
            if (_currentMap == null || string.IsNullOrEmpty(_currentMapKey)) return;
            var key = _currentMapKey;
            _giOverrides[key] = _currentMap.GI;
            _obOverrides[key] = _currentMap.OB;
            _oiOverrides[key] = _currentMap.OI;
            _omOverrides[key] = _currentMap.OM;
            _biOverrides[key] = _currentMap.BI;
            _bgOverrides[key] = _currentMap.BG;
            _moOverrides[key] = _currentMap.MO;
            _currentMapOb = _currentMap.OB;
            _currentMapOi = _currentMap.OI;
        }

        // Returns true when the overlay should be left alone; the transaction's finally block paints
        // the caught-up result once.
        private bool OverlayRenderDeferred166(bool tiles)
        {
            // Outside any deferral scope the caller draws right away.
            if (_overlayRenderSuspended166 <= 0) return false;
            // Records which overlay still needs drawing; tiles selects the tile overlay, otherwise
            // the unit overlay.
            if (tiles) _tileOverlayPending166 = true;
            else _unitOverlayPending166 = true;
            return true;
        }

        /// <summary>
        /// Scopes nest. Example: an outer call raises the count from 0 to 1 and an inner one to 2
        /// and back to 1 without drawing; only when the outer call drops it to 0 are the pending
        /// overlays drawn. Inside RunMapEdit166 the count never reaches 0 here, so the
        /// transaction's redraw does the work.
        /// </summary>
        private void WithDeferredOverlays166(Action work)
        {
            _overlayRenderSuspended166++;
            try { work(); }
            finally
            {
                _overlayRenderSuspended166--;
                if (_overlayRenderSuspended166 == 0)
                {
                    var tiles = _tileOverlayPending166;
                    var units = _unitOverlayPending166;
                    // The flags are cleared before drawing, so a render that marks work as pending
                    // again starts from a clean state.
                    _tileOverlayPending166 = _unitOverlayPending166 = false;
                    if (tiles) RenderTileOverlayOnly();
                    if (units) RenderUnitsOverlayOnly();
                }
            }
        }

        private bool Safe166(Func<bool> run)
        {
            // Exceptions of any other type propagate to the caller.
            try { return run(); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException or InvalidDataException or NullReferenceException or ArithmeticException)
            {
                // The exception message goes to the status bar, and true tells the mouse handlers
                // to mark the event handled.
                FeatureStatus166(ex.Message);
                return true;
            }
        }

        private void FeatureStatus166(string message)
        {
            // Does nothing when the status text block is missing.
            if (StudioStatus != null) StudioStatus.Text = message;
        }

        private (int X1, int Y1, int X2, int Y2)? SelectionBounds166()
        {
            // Tile selection wins over asset selection, which wins over workflow targets. With
            // nothing selected the result is null. Example: targets at (3,5) and (7,2) give
            // (3,2,7,5). A building target takes in its whole 3 by 2 footprint, so one at (7,2)
            // reaches (9,3).
            if (_selectedTiles.Count > 0 && TryGetSelectedTileBounds(out var x1, out var y1, out var x2, out var y2)) return (x1, y1, x2, y2);
            // The stored asset-selection minimum and maximum are returned as they are, as
            // inclusive tile bounds.
            if (_assetSelectionActive) return (_assetSelectionMinX, _assetSelectionMinY, _assetSelectionMaxX, _assetSelectionMaxY);
            var targets = WorkflowTargets();
            // Min and Max over an empty list would throw, so the count is checked first.
            return targets.Count == 0 ? null : (targets.Min(t => t.X), targets.Min(t => t.Y),
                targets.Max(t => t.X + (t.Kind == AssetKind.Building ? 2 : 0)), targets.Max(t => t.Y + (t.Kind == AssetKind.Building ? 1 : 0)));
        }
    }
}
