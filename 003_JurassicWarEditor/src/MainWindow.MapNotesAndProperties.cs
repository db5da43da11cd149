/*
 * Draws and edits map notes, which are pinned text labels kept as JSON in the project metadata
 * under NotesKey166, and applies the Map properties dialog to the open map. Note edits go through
 * SetMapNotes166. It validates them, writes them as one undoable map edit, then redraws the pins
 * and refreshes the notes window. A half-second background timer redraws the pins after edits,
 * document switches or undo, and scrolling redraws them directly. Map properties are checked
 * against a fresh snapshot, written into a cloned GI byte array and an edited manifest copy, then
 * swapped in as overrides after an undo snapshot.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Editor.Models;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    #region Fix 166 — Map notes: pins on the map plus a notes list; the game itself ignores them
    private void InitializeMapNotes166()
    {
        // The notes canvas goes inside the overlay host, so without a host the notes feature stays
        // off and DrawNotes166 returns early.
        if (_overlayHost166 is null) return;
        _notesCanvas166 = new Canvas { IsHitTestVisible = false, ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // Min keeps the insert valid when the host has fewer than one child; with the grid at
        // index 0 and the overlay canvas next, the notes land between them.
        _overlayHost166.Children.Insert(Math.Min(1, _overlayHost166.Children.Count), _notesCanvas166); // Above the grid, below the overlay canvas.
        MapScroll.ScrollChanged += (_, _) => Safe166(() => { DrawNotes166(); return false; });
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => Safe166(() =>
        {
            // The tuple changes after any map edit, any document switch or a change in note count,
            // so undo and redo that alter notes trigger a redraw without a direct hook.
            var key = (_mapEditRevision, _mapDocumentGeneration, MapNotesList166().Count);
            if (_notesKey166 != key) { _notesKey166 = key; DrawNotes166(); _notesWindowRefresh166?.Invoke(); }
            return false;
        });
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }
    /// <summary>
    /// Entries that deserialize to null or have null Text are dropped, so every returned note has
    /// Text set; a missing metadata dictionary or key yields an empty list.
    /// </summary>
    internal List<MapNote166> MapNotesList166() { try { return _projectData.AdditionalMetadata is { } m && m.TryGetValue(NotesKey166, out var e) ? (JsonSerializer.Deserialize<List<MapNote166>>(e.GetRawText()) ?? []).Where(n => n is not null && n.Text is not null).ToList() : []; } catch (JsonException) { return []; } } // Garbled notes degrade to "no notes" — never invalidate the whole project.
    internal bool SetMapNotes166(IReadOnlyList<MapNote166> notes, string label)
    {
        if (_currentMap is null) return false;
        // The count limit applies to the whole list, including notes already saved.
        if (notes.Count > MaxNotes166) { FeatureStatus166($"A map keeps at most {MaxNotes166} notes."); return false; }
        // Validate only notes that are new or changed; notes already saved pass unchecked.
        IEnumerable<MapNote166> pinned = notes;
        // Remove uses record value equality and removes one match per note, so a note that appears
        // twice passes unchecked only once and the second copy is validated.
        if (Fix167Map.NotesResize) { var kept = MapNotesList166(); pinned = notes.Where(n => !kept.Remove(n)).ToList(); }
        // Text is checked untrimmed: "  hi" passes, and a 201-character text or one containing a
        // newline is refused.
        if (pinned.Any(n => string.IsNullOrWhiteSpace(n.Text) || n.Text.Length > MaxNoteLength166 || n.Text.Any(char.IsControl))) { FeatureStatus166($"A note needs 1-{MaxNoteLength166} characters on one line."); return false; }
        if (pinned.Any(n => n.X < 0 || n.Y < 0 || n.X >= _currentMap.Width || n.Y >= _currentMap.Height)) { FeatureStatus166("A note must be inside the map."); return false; } // Never save a pin the terrain overlay cannot show.
        // The metadata key is removed when the list is empty and the dictionary is set to null
        // when nothing else remains, so a project without notes keeps no trace of them. Clearing
        // _notesKey166 makes the next timer tick redraw and refresh once more.
        var saved = RunMapEdit166(label, () => { _projectData.AdditionalMetadata ??= []; if (notes.Count == 0) _projectData.AdditionalMetadata.Remove(NotesKey166); else _projectData.AdditionalMetadata[NotesKey166] = JsonSerializer.SerializeToElement(notes.ToList()); if (_projectData.AdditionalMetadata.Count == 0) _projectData.AdditionalMetadata = null; return true; }); _notesKey166 = null; DrawNotes166(); _notesWindowRefresh166?.Invoke(); return saved;
    }
    /// <summary>Shifts every note with a map resize. A note that would fall outside the new map
    /// is clamped to the nearest edge and reported.</summary>
    private (List<string> Lost, int Moved) ResizeNotes167(int offsetX, int offsetY, int newWidth, int newHeight, bool apply)
    {
        // Lost holds one message per clamped note; Moved counts notes that shifted but stayed in
        // bounds.
        var lost = new List<string>(); var moved = 0;
        if (!Fix167Map.NotesResize || !Fix166MapFeatures.MapNotes) return (lost, 0);
        var notes = MapNotesList166(); if (notes.Count == 0) return (lost, 0); var changed = false;
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            // Example: a note at 10,4 with offsetX -12 on a new 20-wide map gives -2, clamped to
            // 0, so it is reported as lost and pinned at 0,4.
            var nx = Math.Clamp(note.X + offsetX, 0, newWidth - 1); var ny = Math.Clamp(note.Y + offsetY, 0, newHeight - 1); // east/south edges still hold the LAST row/column even on shrink
            // A note is either reported or counted as moved, never both; a clamped note that ends
            // on its old tile is still reported.
            if (nx != note.X + offsetX || ny != note.Y + offsetY) lost.Add($"Note \"{(note.Text.Length > 32 ? note.Text[..31] + "…" : note.Text)}\" at {note.X},{note.Y} is outside the new map; its pin moves to {nx},{ny}.");
            else if (nx != note.X || ny != note.Y) moved++;
            if (nx != note.X || ny != note.Y) { changed = true; notes[i] = note with { X = nx, Y = ny }; } // Clamp keeps every pin inside the new rectangle.
        }
        // With apply false this is a dry run that only returns the report; the write is outside
        // RunMapEdit166, so it adds no undo step of its own.
        if (apply && changed) { _projectData.AdditionalMetadata ??= []; _projectData.AdditionalMetadata[NotesKey166] = JsonSerializer.SerializeToElement(notes); _notesKey166 = null; } return (lost, moved);
    }
    /// <summary>
    /// Keeps the View menu check mark in step when visibility is set from elsewhere.
    /// </summary>
    internal void SetNotesVisible166(bool visible) { _notesVisible166 = visible; if (MapFeatureMenu166.TryGetValue("ShowNotes", out var item)) item.IsChecked = visible; DrawNotes166(); }
    private void DrawNotes166()
    {
        // The canvas is cleared before the visibility checks, so hiding notes, closing the map or
        // entering a campaign removes stale pins. Its size is copied from the overlay canvas,
        // which the overlay layout keeps matched to the viewport.
        if (_notesCanvas166 is null || MapImage is null) return; _notesCanvas166.Children.Clear(); if (!_notesVisible166 || _currentMap is null || CampaignActive || _overlayCanvas166 is null) return; _notesCanvas166.Width = _overlayCanvas166.Width; _notesCanvas166.Height = _overlayCanvas166.Height;
        var ink = new SolidColorBrush(Color.FromRgb(213, 182, 108)); var halo = new SolidColorBrush(Color.FromArgb(200, 25, 33, 22));
        foreach (var note in MapNotesList166())
        {
            // Tiles are 32 pixels, so the pin sits at the tile centre: tile 3,5 maps to 112,176 in
            // MapImage space before translation to the canvas.
            var p = MapImage.TranslatePoint(new Point(note.X * 32 + 16, note.Y * 32 + 16), _notesCanvas166);
            // The left and top margins are wider than the right and bottom ones so a label
            // trailing to the right of an off-screen pin can still show; a NaN width means no
            // layout yet and nothing is drawn.
            if (p.X < -200 || p.Y < -40 || double.IsNaN(_notesCanvas166.Width)
                || p.X > _notesCanvas166.Width + 20 || p.Y > _notesCanvas166.Height + 20) continue; // Skip pins well outside the visible overlay.
            var pin = new Polygon { Points = [new(0, -7), new(6, 0), new(0, 7), new(-6, 0)], Fill = ink, Stroke = Brushes.Black, StrokeThickness = 1 }; // A diamond marks the exact tile.
            Canvas.SetLeft(pin, p.X); Canvas.SetTop(pin, p.Y); _notesCanvas166.Children.Add(pin);
            // Labels are cut to 31 characters plus an ellipsis, so a 40-character note shows its
            // first 31.
            var label = new TextBlock { Text = note.Text.Length > 32 ? note.Text[..31] + "…" : note.Text, Foreground = ink, Background = halo, Padding = new(3, 0, 3, 0), FontSize = 11 };
            // Note text is user content, so it is marked to keep its text as written and not be
            // replaced by localization.
            EditorLocalization.SetPreserveText(label, true);
            Canvas.SetLeft(label, p.X + 9); Canvas.SetTop(label, p.Y - 8); _notesCanvas166.Children.Add(label);
        }
    }
    private void BeginNotePick166(string text)
    {
        if (!MapReady166) { FeatureStatus166("Open a map in the map workspace first."); return; }
        // The text is captured now; AddNoteAt166 trims it and SetMapNotes166 validates it when the
        // tile is clicked.
        EndPendingPasteForPick167(); _notePick166 = true; _notePickText166 = text; MapScroll.Cursor = Cursors.Cross; FeatureStatus166("Add a note · click the tile for the pin. Escape cancels.");
    }
    private void AddNoteAt166(int x, int y)
    {
        // Pick mode ends before the save, so the cursor returns to normal even if validation
        // rejects the note.
        _notePick166 = false; UpdateMapCursor();
        var notes = MapNotesList166(); notes.Add(new MapNote166(x, y, _notePickText166.Trim()));
        if (SetMapNotes166(notes, "Note added")) FeatureStatus166($"Note pinned at {x},{y}. Ctrl+Z removes it.");
    }
    private void OpenMapNotes166()
    {
        if (_currentMap is null || CampaignActive) { FeatureStatus166("Open a map first."); return; }
        // Only one notes window exists at a time; a second open brings the existing one forward.
        if (_notesWindow166 is not null) { _notesWindow166.Activate(); return; }
        var panel = new DockPanel { Margin = new(12) }; var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top); top.Children.Add(StudioUi.Note("Notes are for you and your team: the game ignores them. They are saved in the map file.", 0));
        var text = new TextBox { Margin = new(0, 8, 0, 0), MaxLength = MaxNoteLength166, ToolTip = "The note's text (up to 200 characters)." }; top.Children.Add(text);
        var buttons = new WrapPanel { Margin = new(0, 6, 0, 0) }; top.Children.Add(buttons);
        Button B(string content, string tip) { var b = new Button { Content = content, ToolTip = tip, Margin = new(0, 0, 6, 0) }; buttons.Children.Add(b); return b; }
        // Buttons appear in the order created because B appends each one to the wrap panel.
        var place = B("Pin on map", "Click the map tile for this note. Escape cancels."); var relabel = B("Change text", "Give the selected note the text above."); var delete = B("Delete", "Delete the selected note."); var go = B("Go to", "Show the selected note's tile.");
        var list = new ListBox { Margin = new(0, 6, 0, 0) }; panel.Children.Add(list);
        // List rows are built from the same MapNotesList166 order, so SelectedIndex is also the
        // note's index in every handler. The timer calls this too, so it leaves the key alone. The
        // old selection is kept, or moves to the last row if the list shrank.
        void Refresh() { var selected = list.SelectedIndex; list.ItemsSource = MapNotesList166().Select((n, i) => $"{i + 1}. [{n.X},{n.Y}] {n.Text}").ToList(); list.SelectedIndex = Math.Clamp(selected, -1, list.Items.Count - 1); }
        place.Click += (_, _) => BeginNotePick166(text.Text);
        // The untrimmed text is validated and the trimmed text stored; with keeps the pin's tile.
        relabel.Click += (_, _) => { var notes = MapNotesList166(); var i = list.SelectedIndex; if (i < 0 || string.IsNullOrWhiteSpace(text.Text) || text.Text.Length > MaxNoteLength166 || text.Text.Any(char.IsControl)) FeatureStatus166($"Select a note and write 1-{MaxNoteLength166} characters on one line."); else { notes[i] = notes[i] with { Text = text.Text.Trim() }; SetMapNotes166(notes, "Note edited"); } };
        // Nothing happens when no row is selected; the deletion is one undoable edit labelled
        // "Note deleted".
        delete.Click += (_, _) => { var notes = MapNotesList166(); var i = list.SelectedIndex; if (i >= 0) { notes.RemoveAt(i); SetMapNotes166(notes, "Note deleted"); } };
        // CenterMapOnTile is given the pixel centre of the tile, the same point where the pin is
        // drawn.
        go.Click += (_, _) => { var notes = MapNotesList166(); var i = list.SelectedIndex; if (i >= 0) CenterMapOnTile(notes[i].X * 32 + 16, notes[i].Y * 32 + 16); };
        // Selecting a row copies its text into the box, ready for Change text.
        list.SelectionChanged += (_, _) => { var notes = MapNotesList166(); var i = list.SelectedIndex; if (i >= 0) { text.Text = notes[i].Text; FeatureStatus166($"Note {i + 1} at {notes[i].X},{notes[i].Y}."); } };
        // Double-clicking a row acts like pressing Go to by raising that button's Click event.
        list.MouseDoubleClick += (_, _) => go.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Registering Refresh lets SetMapNotes166 and the timer update the list while the window
        // is open.
        _notesWindowRefresh166 = Refresh; Refresh();
        _notesWindow166 = new StudioToolWindow { Title = "Notes and pins", Owner = this, Content = panel, Width = 420, Height = 460, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Clearing both fields on close lets the next OpenMapNotes166 build a new window and stops
        // refreshes aimed at a closed list.
        _notesWindow166.Closed += (_, _) => { _notesWindow166 = null; _notesWindowRefresh166 = null; }; _notesWindow166.Show();
    }
    #endregion

    #region Fix 166 — Map properties
    private MapDetailsData BuildMapDetailsData()
    {
        if (_currentMap is null) return null;
        // The bool from TryGetCameraOriginTiles is ignored; whatever it writes to the out values
        // is clamped into the map.
        int cameraKX = 0, cameraKY = 0; TryGetCameraOriginTiles(out cameraKX, out cameraKY); var safeCamera = ClampCameraOriginTiles(cameraKX, cameraKY);
        // Eight food rows, one per tribe index 0 to 7.
        var food = Enumerable.Range(0, 8).Select(StartingFoodRow).ToArray();
        return new MapDetailsData(_customMapInfo?.Name ?? "Imported map", _customMapInfo?.Author ?? "", _customMapInfo?.Description ?? "", _currentMap.Width, _currentMap.Height, _currentMap.TilesetId, safeCamera.Item1, safeCamera.Item2, food);
    }
    /// <summary>
    /// Any other terrain work blocks the dialog. The details snapshot taken before it opens is
    /// compared with a new one after OK, so edits made meanwhile abort the apply instead of being
    /// overwritten.
    /// </summary>
    private async void MapDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_terrainPropertyWork is not null) { MessageBox.Show(this, TerrainConversionBusy, "Map properties", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var current = BuildMapDetailsData();
        if (current is null) return;
        var dialog = new MapDetailsWindow(current) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Result is not null)
            try { if (BuildMapDetailsData() is not { } changed || !SameMapDetails(changed, current)) throw new InvalidDataException("The map changed while Map properties was open. Open Map properties again; nothing was applied."); await ApplyMapPropertiesAsync(dialog.Result); }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { MessageBox.Show(this, ex.Message, "Cannot change map properties", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    /// <summary>
    /// Food rows are compared in order as (Tribe, Food) pairs, so the same values in a different
    /// order count as a change.
    /// </summary>
    private static bool SameMapDetails(MapDetailsData a, MapDetailsData b)
        => a.Name==b.Name && a.Author==b.Author && a.Description==b.Description && a.Width==b.Width && a.Height==b.Height
            && a.Terrain==b.Terrain && a.CameraX==b.CameraX && a.CameraY==b.CameraY
            && a.Food.Select(f=>(f.Tribe,f.Food)).SequenceEqual(b.Food.Select(f=>(f.Tribe,f.Food)));
    /// <summary>
    /// Only the first blocked cell is named; the count covers all of them.
    /// </summary>
    private static void RequireUnblockedOccupants(TerrainTilesetConversion.Impact impact)
    { if (impact.BlockedOccupants.Count!=0) { var first=impact.BlockedOccupants[0]; throw new InvalidDataException($"This terrain would block {impact.BlockedOccupants.Count} occupied cell(s), starting at {first.X}, {first.Y}. Move the affected units/buildings or change their ground before switching terrain."); } }
    /// <summary>
    /// Terrain conversion and the blocked-occupant check run only when the tileset changes, and
    /// they throw before any state is touched.
    /// </summary>
    private void ApplyMapProperties(MapDetailsData data)
    {
        if (_currentMap is null) return;
        byte[] background = null;
        if (data.Terrain != _currentMap.TilesetId) { var conversion = TerrainConversion(); background = conversion.ConvertBackground(_currentMap, data.Terrain); RequireUnblockedOccupants(conversion.Inspect(_currentMap,background,data.Terrain)); }
        ApplyMapPropertiesPrepared(data,background);
    }
    private void ApplyMapPropertiesPrepared(MapDetailsData data, byte[] background)
    {
        if (_currentMap is null || _currentMapKey is null) return;
        // Edits go to a clone of GI and a copy of the manifest, so a later throw leaves the open
        // map unchanged.
        var bytes = (byte[])_currentMap.GI.Clone(); var project = WorldRules.Copy(_customMapInfo ?? new JurassicWar.Core.Maps.CustomMapFile.Manifest());
        project.Editor = JsonSerializer.SerializeToElement(_projectData); bool foodAuthored = false;
        if (data.Food.Count!=8 || data.Terrain is < 0 or > 6 || string.IsNullOrWhiteSpace(data.Name) || data.Name.Length>120 || data.Author.Length>120 || data.Description.Length>2000) throw new ArgumentException("Invalid map properties.");
        var safeCamera=ClampCameraOriginTiles(data.CameraX,data.CameraY); if(safeCamera.Item1!=data.CameraX||safeCamera.Item2!=data.CameraY) throw new ArgumentException("Camera start is outside the map.");
        // Combined with the 0 to 7 range check below, eight distinct tribes means each tribe
        // appears exactly once.
        if (data.Food.Select(row=>row.Tribe).Distinct().Count()!=8) throw new ArgumentException("Choose one food balance for each tribe.");
        foreach (var row in data.Food)
        {
            if (row.Tribe is < 0 or > 7 || !uint.TryParse(row.Food,out var food)) throw new ArgumentException("Invalid starting food.");
            // Only values that differ from the rule-derived default are written, so the 65,535
            // limit applies only to changed values. Each tribe takes four bytes little-endian at
            // 378 plus four times its index, so tribe 2 writes at 386; the tribe rule's
            // StartingFood is set to null and the value is recorded on the manifest.
            if(food!=WorldRules.StartingFood(_currentMap,row.Tribe,project.TribeRules)) { if(food>65535) throw new ArgumentException("Starting food must be a whole number from 0 to 65,535."); foodAuthored=true; BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(378+row.Tribe*4),food); var rule=project.TribeRules?.FirstOrDefault(t=>t.Slot==row.Tribe); if(rule is not null) rule.StartingFood=null; JurassicWar.Core.Maps.CustomCampaignFile.RecordAuthoredStartingFood(project,row.Tribe,food); }
        }
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(7068), (uint)data.Terrain);
        // The camera is stored in pixels and written only when changed: tile 10 becomes 320 as a
        // 16-bit value.
        var current = BuildMapDetailsData(); if(data.CameraX!=current.CameraX) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(0x3A),(ushort)(data.CameraX*32)); if(data.CameraY!=current.CameraY) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(0x3E),(ushort)(data.CameraY*32));
        // When nothing changed the method returns before the undo snapshot, so OK without edits
        // adds no undo step.
        if (!foodAuthored && bytes.SequenceEqual(_currentMap.GI) && data.Name==current.Name && data.Author==current.Author && data.Description==current.Description) return;
        RecordUndoSnapshot(_currentMapKey);
        // When food was authored, _projectData is read back from project.Editor after
        // RecordAuthoredStartingFood has had the manifest.
        _customMapInfo = project; if(foodAuthored) _projectData=JsonSerializer.Deserialize<ProjectData>(project.Editor.Value)!; _customMapInfo.Name=data.Name;_customMapInfo.Author=data.Author;_customMapInfo.Description=data.Description;
        // The converted background is stored only when the terrain changed; the overrides make the
        // edited bytes the map's data for rendering and later saves.
        _giOverrides[_currentMapKey] = bytes; _tilesetOverride = -1; if (background is not null) _bgOverrides[_currentMapKey] = background; RenderMap(); SyncTilesetSelection(); UpdateDocumentStatus();
    }
    #endregion

    #region Fix 166 — Map overlay host
    private void InitializeMapOverlayHost166()
    {
        // Runs once; missing workspace parts leave the host null, which also disables notes.
        if (_overlayHost166 is not null || MapWorkspace is null || MapViewportBorder is null) return;
        // The overlay (pips, paste marquees, grid) is clipped to the viewport's column.
        _overlayHost166 = new Grid { Margin = new Thickness(1), ClipToBounds = true }; Grid.SetColumn(_overlayHost166, Grid.GetColumn(MapViewportBorder));
        _overlayCanvas166 = new Canvas { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
        // The grid starts as the saved view choice left it (LoadMapToolSettings166 runs first), as the View menu shows it.
        _gridLayer166 = new MapGridLayer166(this) { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Visibility = _gridVisible166 ? Visibility.Visible : Visibility.Collapsed };
        // Child order sets drawing order: grid first, then the overlay canvas above it.
        _overlayHost166.Children.Add(_gridLayer166); _overlayHost166.Children.Add(_overlayCanvas166);
        MapWorkspace.Children.Add(_overlayHost166); // Added last so it draws above the map.
        MapScroll.ScrollChanged += (_, _) => Safe166(() => { LayoutViewOverlay166(); return false; });
        MapScroll.SizeChanged += (_, _) => Safe166(() => { LayoutViewOverlay166(); return false; });
        // The host follows the viewport border's visibility so overlays never show while the map
        // view is hidden.
        MapViewportBorder.IsVisibleChanged += (_, _) => _overlayHost166.Visibility = MapViewportBorder.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }
    #endregion
}
