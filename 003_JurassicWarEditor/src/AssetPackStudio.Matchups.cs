/*
 * Builds and runs the combat-matchup tab of the asset studio, and the binding code that refreshes
 * the creator panel, pose list and control eligibility when the selected asset changes.
 * BindCreator rebuilds _matchupRows from the catalog and from the asset's
 * DamageDealt/DamageReceived arrays, indexed by family Id minus one. FilterMatchups then passes
 * those rows through the search text and category filter into the grid. Edits reach Changed and
 * the preview through row PropertyChanged events and deferred cell commits. ReadMatchups validates
 * 0–400, turns all-100 arrays into null, and the Keep valid draft button stores the result on
 * _editing.
 */
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Editor.Combat;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace JurassicWar.Editor
{
    public sealed partial class AssetPackStudio : Window
    {
        /// <summary>
        /// Stacks the heading controls at the top of a DockPanel, lets the grid fill the rest, and
        /// wraps everything in a vertically scrolling viewer.
        /// </summary>
        UIElement BuildMatchupTab()
        {
            var panel = new DockPanel { Margin = new Thickness(14) };
            var heading = new StackPanel();
            DockPanel.SetDock(heading, Dock.Top);
            panel.Children.Add(heading);
            heading.Children.Add(_matchupContext);
            heading.Children.Add(_matchupHelp);
            heading.Children.Add(new TextBlock {
                Text = "100% = original · 200% = double · 50% = half · 0% = immune. Range: 0–400%. Modifiers multiply after the engine calculates attack, armour and shields; they cannot create an attack the family does not have. Spell effects follow the original ability rules.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });
            var search = new Grid();
            search.ColumnDefinitions.Add(new ColumnDefinition());
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.Children.Add(new TextBlock { Text = "Search opponent family", Margin = new Thickness(0, 0, 0, 4) });
            heading.Children.Add(search);
            _matchupSearch.Margin = new Thickness(0, 0, 10, 8);
            // The search box takes the star-sized column and the filter combo the auto-sized one
            // beside it.
            search.Children.Add(_matchupSearch); Grid.SetColumn(_matchupFilter, 1);
            search.Children.Add(_matchupFilter);
            _matchupSearch.ToolTip = "Search opponent families";
            _matchupSearch.TextChanged += (_, _) => FilterMatchups();
            _matchupFilter.SelectionChanged += (_, _) => FilterMatchups();
            var actions = new WrapPanel();
            heading.Children.Add(actions);
            // Two nulls mean both directions are all 100 or the asset keeps native matchups, so
            // any stored modifiers are cleared. The pack version only rises to the matchup schema and is never
            // lowered.
            AddButton(actions, "Keep valid draft", () => { var values = ReadMatchups(); if (values.Dealt != null || values.Received != null) { _editing.DamageDealt = values.Dealt; _editing.DamageReceived = values.Received; _pack.Version = Math.Max(_pack.Version, CustomAssetPack.MatchupSchemaVersion); Changed(); BindCreator(); StatusText = "Family matchup draft kept."; } else { if (_editing is { } e && (e.DamageDealt != null || e.DamageReceived != null)) { e.DamageDealt = null; e.DamageReceived = null; Changed(); BindCreator(); } StatusText = "The selected asset uses native family matchups."; } });
            // Resets only change the row text to "100"; the asset's stored arrays are written by
            // Keep valid draft. Rows hidden by the current filter cannot be selected, so they are
            // left untouched.
            AddButton(actions, "Reset selected", () => { foreach (var row in _matchupRows.Where(r => _matchups.SelectedItems.Contains(r))) { row.Dealt = "100"; row.Received = "100"; } Changed(); UpdateMatchupExample(); StatusText = "Selected family matchups reset."; });
            AddButton(actions, "Reset all", () => { foreach (var row in _matchupRows) { row.Dealt = "100"; row.Received = "100"; } Changed(); UpdateMatchupExample(); StatusText = "All family matchups reset."; });
            heading.Children.Add(_matchupExample);
            // The family cell is a horizontal StackPanel holding a 36×36 thumbnail bound to
            // Thumbnail and a text block bound to Family.
            var cell = new FrameworkElementFactory(typeof(StackPanel));
            cell.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            var img = new FrameworkElementFactory(typeof(System.Windows.Controls.Image)); img.SetValue(WidthProperty, 36d); img.SetValue(HeightProperty, 36d);
            img.SetValue(MarginProperty, new Thickness(0, 2, 10, 2)); img.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding(nameof(MatchupRow.Thumbnail)));
            cell.AppendChild(img);
            var text = new FrameworkElementFactory(typeof(TextBlock)); text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(MatchupRow.Family)));
            cell.AppendChild(text);
            _matchups.Columns.Add(new DataGridTemplateColumn { Header = "Opponent family", IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 190,
                CellTemplate = new DataTemplate { VisualTree = cell } });
            // PropertyChanged as the update trigger pushes each keystroke into the row instead of
            // waiting for focus to leave the cell.
            foreach (var (header, path, width) in new[] {
                ("Deal damage %", nameof(MatchupRow.Dealt), 135.0),
                ("Receive damage %", nameof(MatchupRow.Received), 150.0)})
                _matchups.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                    Width = width });
            // Extended full-row selection is what lets Ctrl or Shift pick several rows for Reset
            // selected.
            _matchups.SelectionMode = DataGridSelectionMode.Extended; _matchups.SelectionUnit = DataGridSelectionUnit.FullRow;
            // Work is deferred at Background priority so the committed value has reached the row
            // before Changed and the preview read it.
            _matchups.CellEditEnding += (_, e) => { if (e.EditAction == DataGridEditAction.Commit) Dispatcher.BeginInvoke(() => { Changed(); UpdateMatchupExample(); }, System.Windows.Threading.DispatcherPriority.Background); };
            _matchups.SelectionChanged += (_, _) => UpdateMatchupExample(); panel.Children.Add(_matchups);
            _matchups.MinHeight = 220;
            var viewport = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // With horizontal scrolling disabled, the panel width follows the viewport less 36,
            // with a floor of 420: an 800-wide viewport gives 764 and a 300-wide one gives 420.
            viewport.SizeChanged += (_, e) => panel.MaxWidth = Math.Max(420, e.NewSize.Width - 36);
            // When the heading is shorter than 42 units the help text is collapsed.
            heading.SizeChanged += (_, e) => _matchupHelp.Visibility = e.NewSize.Height < 42
                ? Visibility.Collapsed : Visibility.Visible;
            return viewport;
        }

        // DataGrid may retain the last typed value until its editing unit is committed.
        void CommitMatchupCell()
        {
            // The cell is committed before the row so a half-typed value is written into the row
            // object.
            _matchups.CommitEdit(DataGridEditingUnit.Cell, true);
            _matchups.CommitEdit(DataGridEditingUnit.Row, true);
        }
        void FilterMatchups()
        {
            CommitMatchupCell();
            // An empty query matches every row, because Contains of an empty string is true.
            var query = _matchupSearch.Text.Trim();
            // A row matches on its raw family name or its translated name. Filter index 1 keeps
            // Ids up to 13, 2 keeps 14–25, 3 keeps 26 and above, 4 keeps rows with either text not
            // "100", and any other index keeps all.
            _matchups.ItemsSource = _matchupRows.Where(r => (r.Family.Contains(query, System.StringComparison.OrdinalIgnoreCase) || Localization.EditorLocalization.Translate(r.Family).Contains(query, System.StringComparison.OrdinalIgnoreCase)) &&
                _matchupFilter.SelectedIndex switch { 1 => r.Id <= 13, 2 => r.Id is >= 14 and <= 25, 3 => r.Id >= 26, 4 => r.Dealt != "100" || r.Received != "100", _ => true }).ToArray();
            UpdateMatchupExample();
        }
        void UpdateMatchupExample()
        {
            // With several rows selected, SelectedItem is a single row, so only that row's numbers
            // are previewed.
            if (_matchups.SelectedItem is not MatchupRow row) { _matchupExample.Text = "Select a family to preview its modifiers. Ctrl or Shift selects several rows for reset."; return; }
            // Text that does not parse leaves 0, so the preview shows such a row as immune.
            _ = int.TryParse(row.Dealt, out var deal); _ = int.TryParse(row.Received, out var receive);
            // The dealt line uses the same test as the Deal column's visibility: a template below
            // 26 that is not a passive draft.
            var sourceFamily = Selected is { Template: < 26 } && !PassiveAssetDraft;
            // The hit is 20×p/100 rounded half up, at least 1 unless p is 0, and capped at 255.
            // For example 150 gives (3000+50)/100 = 30, 1 gives 0 which is raised to 1, and 400
            // gives 80.
            _matchupExample.Text = (sourceFamily ? $"Against {row.Family}: a native 20-damage hit becomes {Math.Min(255, Math.Max(deal == 0 ? 0 : 1, (20 * deal + 50) / 100))}. " : "") +
                                   $"A 20-damage hit from that family becomes {Math.Min(255, Math.Max(receive == 0 ? 0 : 1, (20 * receive + 50) / 100))}. The other actor's modifier also multiplies this result.";
        }

        /// <summary>
        /// Re-reads every creator control from Selected. A missing asset counts as template 0 for
        /// the scenery test.
        /// </summary>
        void BindCreator()
        {
            var a = Selected; var scenery = CustomAssetPack.IsScenery(a?.Template ?? 0);
            _passive.IsChecked = a?.Passive == true; _replace.IsEnabled = !scenery;
            _name.IsEnabled = _template.IsEnabled = a is not null;
            foreach (var box in _stats) box.IsEnabled = a is not null && !scenery;
            RefreshAssetEligibility();
            // When an asset has no stored array, every row shows 100. The rows follow catalog
            // order, which ReadMatchups relies on when building the saved arrays.
            _matchupRows = _catalog.Units.Select(u =>
                new MatchupRow { Id = u.Id, Family = u.Name,
                    Dealt = (a?.DamageDealt?[u.Id - 1] ?? 100).ToString(), Received = (a?.DamageReceived?[u.Id - 1] ?? 100).ToString() }).ToArray();
            // Handlers are attached after the rows are built, so the initial values raise no
            // change. While _binding is set they do nothing.
            foreach (var row in _matchupRows) row.PropertyChanged += (_, _) => { if (!_binding) { Changed(); UpdateMatchupExample(); } };
            // Each thumbnail is drawn from a temporary definition that carries only the family Id
            // as its template, at that family's representative slot.
            foreach (var row in _matchupRows) row.Thumbnail = PoseThumbnail(new() { Template = row.Id }, CustomAssetPack.RepresentativeSlot(row.Id));
            _matchupContext.Text = a is null ? "Strengths & weaknesses" : a.Name + " · combat matchups";
            // Assigns the new rows to the grid, which also refreshes the preview.
            FilterMatchups();
            // Scenery, or no selection, measures template 1's footprint. The largest X and Y plus
            // one give the tile size shown.
            var cells = MapStartLocations.Footprint(scenery || a is null ? 1 : a.Template, new(0, 0)).ToArray();
            _footprintInfo.Text = a is null ? "Add an asset to begin."
                : $"Collision: {cells.Max(p => p.X) + 1} × {cells.Max(p => p.Y) + 1} tiles · 32 pixels per tile. " +
                  (scenery
                      ? "Scenery occupies its original tree slot throughout the map."
                      : "Footprint and movement rules follow the selected native family.");
            _readiness.Text = a is null ? "New asset asks for a family and compatible template before creating anything."
                    : $"{a.Name}\n{a.Frames.Count} custom poses · " +
                      $"{a.Clips.Count} timed animations · " +
                      $"{_pack.Sounds.Count(s => s.Asset == a.Id)} private sounds" + "\nUnedited content inherits its original family. Save validates properties, artwork and audio together.";
            UpdateWorkflowSummaries();
        }
        void RefreshAssetEligibility()
        {
            var a = Selected; var scenery = CustomAssetPack.IsScenery(a?.Template ?? 0);
            // Each control is enabled only for independent assets whose template falls in the
            // listed ranges.
            _cost.IsEnabled = a is { Independent: true, Template: >= 1 and <= 3 or >= 5 and <= 13 or >= 26 and <= 39 };
            _producedCost.IsEnabled = a is { Independent: true, Template: 27 or >= 31 and <= 39 };
            // Production is offered when the template can produce at least one of Ids 1–39.
            _produces.IsEnabled = a is { Independent: true } && Enumerable.Range(1, 39)
                .Any(id => CustomAssetPack.CanProduce(a.Template, id));
            _passive.IsEnabled = _carriedFood.IsEnabled = a is { Independent: true, Template: >= 14 and <= 23 };
            // Column 1 is Deal damage %. It is hidden for buildings (26 and above) and passive
            // drafts, where only received damage applies.
            _matchups.IsEnabled = a is { Independent: true } && !scenery; _matchups.Columns[1].Visibility = a is { Template: < 26 } && !PassiveAssetDraft ? Visibility.Visible : Visibility.Collapsed;
            // Help text is chosen in this order: no asset, scenery, map-wide replacement,
            // building, passive wildlife, then the general explanation.
            _matchupHelp.Text = a is null ? "Select an asset." : scenery ? "Trees and scenery have no HP, attacks or damage events. Use Artwork and Sounds to customize them." : !a.Independent ? "This is a map-wide family replacement. Choose New independent asset as the Asset scope in Properties to enable individual combat modifiers." : a.Template >= 26 ? "This building does not attack. Configure damage received from each attacker family; construction and training still use its native rules." : PassiveAssetDraft ? "Passive wildlife roams without attacking. Configure damage received from predators and enemy units." : "Each row describes one opponent family. Deal damage makes this asset stronger or weaker against it; Receive damage controls this asset's vulnerability. Custom opponents belong to their native family.";
        }
        (int[]? Dealt, int[]? Received) ReadMatchups()
        {
            // The first value that is not an integer between 0 and 400 throws, and the whole read
            // is abandoned.
            int[] Parse(System.Func<MatchupRow, string> field) => _matchupRows.Select(r =>
                int.TryParse(field(r), out var v) && v is >= 0 and <= 400 ? v : throw new InvalidDataException(
                    "Damage percentages must be 0–400.")).ToArray();
            // (null, null) here means native matchups, so Keep valid draft clears any stored
            // modifiers.
            if (_editing?.Independent != true || CustomAssetPack.IsScenery(_editing.Template))
                return (null, null);
            // With no families listed (the shipped tables hold no rows) the asset keeps its own.
            if (_matchupRows is not { Length: > 0 }) return (_editing.DamageDealt, _editing.DamageReceived);
            // Same commit as CommitMatchupCell, done before the rows are parsed.
            _matchups.CommitEdit(DataGridEditingUnit.Cell, true);
            _matchups.CommitEdit(DataGridEditingUnit.Row, true);
            // Received is parsed first, so an invalid received value is reported even when dealt
            // is also invalid.
            var received = Parse(r => r.Received);
            // Buildings and passive assets never deal damage, so dealt is null for them.
            var dealt = _editing.Template < 26 && _passive.IsChecked != true ? Parse(r => r.Dealt) : null;
            // An array is kept only if it has at least one value other than 100. A single row at
            // 150 keeps the full array; all rows at 100 give null.
            return (dealt is null || dealt.All(v => v == 100) ? null : dealt,
                    received.All(v => v == 100) ? null : received);
        }
        void BindPoses(int select = 0)
        {
            // Pose group 1 lists slots below 128 and group 2 those from 128 up. Group 3 lists only
            // slots with custom frames or clips, and any other index lists all.
            var a = Selected;
            _frames.ItemsSource = a is null ? Array.Empty<PoseChoice>() : EditableSlots(a)
                .Where(slot => _poseGroup.SelectedIndex < 1 || _poseGroup.SelectedIndex > 2 ||
                               (_poseGroup.SelectedIndex == 2) == slot >= 128)
                .Where(slot => _poseGroup.SelectedIndex != 3 || a.Frames.Any(f => f.Slot == slot) ||
                               a.Clips.Any(c => c.Slot == slot))
                .Select(slot => new PoseChoice(slot, PoseLabel(a.Template, slot) + " · " +
                    (a.Clips.Any(c => c.Slot == slot) ? "Animation" : a.Frames.Any(f => f.Slot == slot) ? "Custom" : "Original"),
                    PoseThumbnail(a, slot))).ToArray();
            // When slot 0 has no custom art and its retail sprite has zero width, the default
            // selection moves to slot 1.
            if (select == 0 && a is not null && !a.Frames.Any(f => f.Slot == 0) &&
                !a.Clips.Any(c => c.Slot == 0) && _retail.Sprites[CustomAssetPack.SpriteIndex(a.Template, 0)].Width == 0)
                select = 1;
            // Falls back to the first listed pose, or to null when the list is empty.
            _frames.SelectedItem = _frames.Items.Cast<PoseChoice>().FirstOrDefault(p => p.Slot == select) ?? _frames.Items.Cast<PoseChoice>().FirstOrDefault();
        }
        /// <summary>
        /// Slots 128 and above are editable only on independent assets.
        /// </summary>
        static IEnumerable<int> EditableSlots(CustomAssetPack.Definition a) =>
            CustomAssetPack.Slots(a.Template).Where(slot => slot < 128 || a.Independent);
        static string PoseLabel(int template, int slot)
        {
            // For units, 128–131 are falls (129 is "Fall right 2") and later slots are corpses
            // (137 is "Corpse left 2"). Buildings get "Destruction" numbered from 128 as 01.
            if (slot >= 128) return template < 26
                ? slot < 132 ? $"Fall {(slot < 130 ? "right" : "left")} {slot % 2 + 1}"
                    : $"Corpse {(slot < 136 ? "right" : "left")} {(slot - 132) % 4 + 1}"
                : $"Destruction {slot - 127:00}";
            // Slots are shown 1-based, so slot 0 is "Pose 01".
            return $"Pose {slot + 1:00}";
        }
        void AddScenery()
        {
            // Pending artwork and property edits are committed before the asset list changes.
            CommitArtworkDraft(); ApplyProperties();
            if (_pack.Assets.Count >= 128) throw new InvalidDataException("A pack supports 128 assets.");
            // Scenery uses templates 40–48. FirstOrDefault returns 0 when every one of them is
            // already taken.
            var treeType = Enumerable.Range(40, 9).FirstOrDefault(id => !_pack.Assets.Any(a => a.Template == id));
            if (treeType == 0) throw new InvalidDataException("All nine scenery slots are in this pack. Edit an existing tree or use a separate map pack.");
            // The label index treeType − 39 runs from 1 to 9. Scenery is added as a map-wide
            // asset, not an independent one.
            var d = new CustomAssetPack.Definition { Name = "Custom " + TreeLabels.Get(treeType - 39), Template = treeType, Independent = false };
            // The pack version is raised to at least 3 and never lowered.
            _pack.Assets.Add(d); _pack.Version = Math.Max(_pack.Version, 3);
            Changed(); BindAssets(); _assets.SelectedItem = d;
        }
        void DuplicateAsset()
        {
            // Nothing happens without a selection, or while storage is busy, the asset view is
            // closed, or sounds-only mode is active.
            if (Selected is null || _assetStorageBusy || _assetClosed || _soundsOnly) return;
            // Duplication goes through the clipboard payload path, so a copy is built the same way
            // as a paste.
            PasteAssetClipboardPayload(PrepareAssetClipboardPayload());
        }
        void RenderAnchoredPreview(CustomAssetPack.Frame frame) => DrawArtworkPreview(frame);

        /// <summary>
        /// Null when nothing is selected or the selected item is not a definition.
        /// </summary>
        CustomAssetPack.Definition? Selected => _assets.SelectedItem as CustomAssetPack.Definition;

        internal string StatusText
        {
            get => _status.Text;
            set => _status.Text = value;
        }

        /// <summary>
        /// Puts a caption above an input in a stack with fixed spacing.
        /// </summary>
        static StackPanel Field(string label, FrameworkElement input)
        {
            var field = new StackPanel { Margin = new Thickness(0, 0, 10, 9) };
            field.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
            field.Children.Add(input);
            return field;
        }

        static void AddButton(Panel panel, string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5),
                ToolTip = StudioButtonTip(text) };
            // The click handler runs the action through RunGuarded, passing the button along with
            // it.
            button.Click += (_, _) => RunGuarded(button, action);
            panel.Children.Add(button);
        }
    }
}
