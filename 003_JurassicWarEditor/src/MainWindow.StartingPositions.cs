/*
 * Runs the map editor's start-position tool and moves a project's map stamps into the shared stamp
 * library. Clicking the start tool clears the inspector through InspectTool_Click, builds the side
 * panel once, then refreshes it and redraws; EndStartTool drops the drag state and hides the panel
 * again. The panel's combo boxes, cards and buttons send their events to a StartPanelScope.
 * SelectedStartAnchor turns the chosen tribe and scope into the tile where a marker, base or
 * camera sits. Stamp migration keeps a sorted record of moved stamp identities on disk, so a
 * recorded stamp is not moved again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using JurassicWar.Editor.Localization;
using System.Windows.Media;
using System.Text.Json;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;

namespace JurassicWar.Editor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Moves each project stamp whose identity is not yet recorded into StampLibrary, then
        /// empties project.MapStamps. If the library save fails, the entries added here are taken
        /// back out, so the in-memory library matches the file and the project keeps its stamps for
        /// a later try.
        /// </summary>
        void MigrateStampsToLibraryLocked(ProjectData project)
        {
            var migrated = ReadStampMigrations();
            var moving = project.MapStamps.Where(stamp => !migrated.Contains(StampIdentity(stamp))).ToList();
            // With nothing new to move, every remaining stamp is already recorded, so the project
            // list is just emptied.
            if (moving.Count == 0) { project.MapStamps = []; return; }
            var library = StampLibrary;
            var added = new List<MapStampDefinition>();
            foreach (var stamp in moving)
            {
                var data = StampJson(stamp);
                // Stamps are compared by serialized JSON, not by reference, so a stamp equal to a
                // library entry is not added twice; it is still recorded as moved below.
                if (library.Any(s => StampJson(s) == data)) continue;
                library.Add(stamp); added.Add(stamp);
            }
            try
            {
                // The project list is cleared only after this save succeeds, so a failed save
                // loses no stamps.
                SaveStampLibraryOrThrow();
                project.MapStamps = [];
                // Every moving stamp is recorded, including skipped duplicates; the ordinal sort
                // makes the same set always write the same bytes.
                foreach (var stamp in moving) migrated.Add(StampIdentity(stamp));
                try { AtomicFile.WriteAllBytes(StampMigrationsPath,
                    JsonSerializer.SerializeToUtf8Bytes(migrated.OrderBy(h => h, StringComparer.Ordinal).ToArray())); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A failed record write only logs, because the library already holds the
                    // stamps. Without the record, a stamp still in a project counts as new next
                    // time and comes back if it was deleted from the library meanwhile.
                    CrashSafety.WriteLog("Moved map stamps could not be recorded; a deleted one may come back", e);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only stamps this call added are removed; library entries that matched by JSON
                // were already there and stay.
                foreach (var stamp in added) library.Remove(stamp);
                CrashSafety.WriteLog("Map stamps could not be moved to the studio Stamp library", e);
            }
        }

        /// <summary>
        /// Identities compare case-insensitively. A missing file, a null JSON value, or an
        /// unreadable or malformed file all give an empty set, so every stamp counts as not yet
        /// moved. The caller's JSON comparison still keeps exact duplicates out of the library.
        /// </summary>
        static HashSet<string> ReadStampMigrations()
        {
            try
            {
                return File.Exists(StampMigrationsPath)
                    ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(ReadSharedWithRetry(StampMigrationsPath)) ?? [], StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                CrashSafety.WriteLog("The record of moved map stamps could not be read", e);
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The tribe is a zero-based slot; a custom tribe rule with that slot supplies the name,
        /// otherwise the built-in label is used.
        /// </summary>
        string StartTribeName(int tribe) =>
            _customMapInfo?.TribeRules?.FirstOrDefault(t => t.Slot == tribe)?.Name ?? GameNames.GetTribeLabel(tribe);

        /// <summary>
        /// For slot 2 the caption reads "3 · ", then the tribe name, then the suffix. The name run
        /// is marked preserved only when a custom tribe rule supplies it, and the suffix run is
        /// always marked not preserved.
        /// </summary>
        TextBlock StartTribeCaption(int tribe, string suffix)
        {
            var caption = new TextBlock { TextWrapping = TextWrapping.Wrap };
            EditorLocalization.SetPreserveText(caption, true);
            caption.Inlines.Add(new Run($"{tribe + 1} · "));
            var displayedName = new Run(StartTribeName(tribe));
            EditorLocalization.SetPreserveText(displayedName, _customMapInfo?.TribeRules?.Any(t => t.Slot == tribe) == true);
            var extension = new Run(suffix);
            EditorLocalization.SetPreserveText(extension, false);
            caption.Inlines.Add(displayedName);
            caption.Inlines.Add(extension);
            return caption;
        }

        void StartTool_Click(object sender, RoutedEventArgs e)
        {
            if (_currentMap == null) { StartToolToggle.IsChecked = false; return; }
            // A click from anything other than a ToggleButton always turns the tool on; the toggle
            // itself turns it on only when it is now checked.
            bool enable = sender is not ToggleButton || StartToolToggle.IsChecked == true;
            // If the inspector's pending edit cannot be committed, the tool stays off and the
            // button is unchecked again, so the button never shows a state the editor is not in.
            if (enable && !CommitInspectorDraft()) { StartToolToggle.IsChecked = false; return; }
            // Must run before _startTool is assigned, since ending a running start tool clears
            // that flag.
            InspectTool_Click(sender, e);
            _startTool = enable;
            StartToolToggle.IsChecked = enable;
            // Turning the tool off has already laid out the dock and redrawn the overlay in
            // InspectTool_Click, which ends a running start tool.
            if (enable)
            {
                _focusMap = false;
                // BuildStartPanel returns early after its first call, so the refresh that follows
                // fills in the current map's values.
                BuildStartPanel();
                RefreshStartPanel();
                UpdateMapDockLayout();
                RenderAdvancedDiagnosticsOverlay();
            }
        }

        void EndStartTool()
        {
            // Clears all drag state, so a drag cut short by leaving the tool does not resume on
            // the next click.
            _startTool = false; _startDragOrigin = null; _startGhost = null; _startDragging = false;
            if (StartToolToggle != null) StartToolToggle.IsChecked = false;
            // Releases the capture held during a marker drag, so the map gets normal mouse input
            // again.
            if (MapImage?.IsMouseCaptured == true) MapImage.ReleaseMouseCapture();
            if (StartToolsPanel != null) StartToolsPanel.Visibility = Visibility.Collapsed;
        }

        void BuildStartPanel()
        {
            // _startTribe is created below, so a non-null value means the panel and its handlers
            // already exist and are reused.
            if (_startTribe != null) return;
            var panel = new StackPanel { Margin = new Thickness(8, 8, 16, 8) };
            StartToolsPanel.Content = panel;
            var scope = new StartPanelScope { panel = panel, owner = this };
            panel.Children.Add(new TextBlock { Text = "PLAYER / AI STARTS", Foreground = Brushes.DarkSeaGreen, FontSize = 12 });
            panel.Children.Add(new TextBlock { Text = "Place your tribes", FontSize = 22, Margin = new Thickness(0, 6, 0, 8) });
            panel.Children.Add(new TextBlock { Text = "Choose a tribe, then its player marker, AI base or camera. Click clear ground or drag that marker. Moving an army is an explicit option below.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 12) });
            // Items are numbered from 1, while SelectedIndex stays the zero-based tribe slot used
            // everywhere else.
            _startTribe = new ComboBox { ItemsSource = _startTribeNames.Select((n, i) => $"{i + 1} · {n}").ToArray(), SelectedIndex = 0 };
            // Scope indexes are 0 whole army, 1 player start, 2 AI base and 3 camera; the card
            // handler and SelectedStartAnchor rely on this order.
            _startScope = new ComboBox { ItemsSource = new[] { "Whole tribe's army", "Player start only", "AI base only", "Starting camera" }, SelectedIndex = 1 };
            var grid = new UniformGrid { Columns = 2 };
            for (int n = 0; n < 8; n++)
            {
                int selected = n;
                var card = new Button { Margin = new Thickness(0, 0, 5, 5), Padding = new Thickness(7), HorizontalContentAlignment = HorizontalAlignment.Left };
                // The captured copy of n gives each card its own slot. Unless the camera scope is
                // chosen, the scope is clamped to at most 1: AI base (2) becomes player start (1),
                // and whole army (0) stays.
                card.Click += (_, _) => { _startTribe.SelectedIndex = selected; if (_startScope.SelectedIndex != 3) _startScope.SelectedIndex = Math.Min(_startScope.SelectedIndex, 1); };
                _startCards[n] = card; grid.Children.Add(card);
            }
            panel.Children.Add(grid);
            _startTarget = new ComboBox { ItemsSource = new[] { "Player start marker", "AI base / sanctuary", "Per-tribe camera center" }, SelectedIndex = 0 };
            scope.AddField("Move this target", _startTarget);
            _startMoveArmy = new CheckBox { Content = "Move entire army with start", Margin = new Thickness(0, 9, 0, 0) };
            panel.Children.Add(_startMoveArmy);
            // The target and the army box choose the scope (UpdateScope); the refresh sets them back
            // from the scope, so a plain refresh here undid every choice. Any target but the player
            // marker unticks the army option.
            _startTarget.SelectionChanged += scope.OnTargetChanged;
            _startMoveArmy.Checked += scope.OnMoveArmyChecked;
            _startMoveArmy.Unchecked += scope.OnMoveArmyUnchecked;
            // Handlers are attached only after each combo box has its starting SelectedIndex, so
            // building the panel fires none of them.
            _startTribe.SelectionChanged += scope.OnStartTribeChanged;
            _startScope.SelectionChanged += scope.OnStartScopeChanged;
            _startSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
            panel.Children.Add(_startSummary);
            var coords = new Grid();
            coords.ColumnDefinitions.Add(new ColumnDefinition()); coords.ColumnDefinitions.Add(new ColumnDefinition());
            // Tiles are zero-based, unlike the tribe numbers shown to the user.
            _startX = new TextBox { ToolTip = "Tile X (from zero)", Margin = new Thickness(0, 0, 5, 0) };
            _startY = new TextBox { ToolTip = "Tile Y (from zero)" }; Grid.SetColumn(_startY, 1);
            coords.Children.Add(_startX); coords.Children.Add(_startY);
            panel.Children.Add(new TextBlock { Text = "Tile coordinates · X / Y", Margin = new Thickness(0, 8, 0, 5) });
            panel.Children.Add(coords);
            var move = new Button { Content = "Apply position", Margin = new Thickness(0, 6, 0, 0) };
            move.Click += scope.OnApplyCoordinates;
            panel.Children.Add(move);
            var find = new Button { Content = "Find selected position", Margin = new Thickness(0, 6, 0, 0) };
            find.Click += scope.OnFocusStart;
            panel.Children.Add(find);
            var camera = new Button { Content = "Center camera on this tribe", Margin = new Thickness(0, 6, 0, 0) };
            camera.Click += scope.OnUsePlayerStart;
            panel.Children.Add(camera);
            var defaultCamera = new Button { Content = "Use default camera for this tribe", Margin = new Thickness(0, 6, 0, 0) };
            defaultCamera.Click += scope.OnRemoveCameraOverride;
            panel.Children.Add(defaultCamera);
            var reach = new Button { Content = "Check routes between starts", Margin = new Thickness(0, 6, 0, 0) };
            reach.Click += scope.OnAnalyze;
            panel.Children.Add(reach);
            var clear = new Button { Content = "Remove this tribe's army…", Margin = new Thickness(0, 6, 0, 0) };
            clear.Click += scope.OnRemoveArmy;
            panel.Children.Add(clear);
            _startFeedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSeaGreen, Margin = new Thickness(0, 14, 0, 8) };
            panel.Children.Add(_startFeedback);
            panel.Children.Add(new TextBlock { Text = "Circles = player starts. Squares = AI sanctuaries. The lobby assigns players to these tribes.\n\nA new tribe receives a sanctuary and 3 commoners. Moving an existing player marker moves its one underlying entity. Enable Move entire army only when the whole tribe should follow.\n\nCamera overrides store a center tile for one tribe and take precedence over the default upper-left camera in World setup. Ctrl+Z restores each move.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray, Margin = new Thickness(0, 10, 0, 10) });
            var done = new Button { Content = "Done · return to Inspect", Margin = new Thickness(0, 10, 0, 0) };
            // Done goes through InspectTool_Click, the same path that ends the start tool when the
            // toggle is turned off.
            done.Click += InspectTool_Click;
            panel.Children.Add(done);
        }

        /// <summary>
        /// Returns the tile that the chosen tribe and scope point at. It returns null when there is
        /// no map, no panel yet, or nothing to point at.
        /// </summary>
        MapPoint? SelectedStartAnchor()
        {
            if (_currentMap == null || _startTribe == null) return null;
            if (_startScope?.SelectedIndex == 3)
            {
                // A per-tribe camera override, stored as a center tile, takes precedence over the
                // default camera.
                var camera = _customMapInfo?.CameraStarts?.SingleOrDefault(c => c.Tribe == _startTribe.SelectedIndex);
                if (camera != null) return new MapPoint(camera.X, camera.Y);
                if (TryGetCameraOriginTiles(out int x, out int y))
                {
                    // The clamped origin is moved by half the view and capped at the last column
                    // and row. For example, origin (10,4) with a 20-tile view gives (20,14); on a
                    // map 12 tiles tall, y is capped at 11.
                    var origin = ClampCameraOriginTiles(x, y);
                    return new MapPoint(Math.Min(_currentMap.Width - 1, origin.X + GetCameraViewTiles() / 2),
                        Math.Min(_currentMap.Height - 1, origin.Y + GetCameraViewTiles() / 2));
                }
                return null;
            }
            var start = MapStartLocations.Read(_currentMap).SingleOrDefault(s => s.Tribe == _startTribe.SelectedIndex);
            // A zero BaseOffset means the AI-base scope has nothing to point at; the other scopes
            // fall through.
            if (start == null || (_startScope?.SelectedIndex == 2 && start.BaseOffset == 0)) return null;
            // Only the player-start scope uses the player marker; the whole-army and AI-base
            // scopes both anchor on the base.
            return _startScope?.SelectedIndex == 1 ? start.Player : start.Base;
        }
    }
}
