/*
 * Runs the event editor's template, duplication, counter and action-undo commands on the map's
 * custom manifest. Each command that changes events first commits a pending draft through
 * ApplyDraft, checks the event limit, takes an undo snapshot and then edits Triggers, Alliances,
 * Counters, Version and Rules on host._customMapInfo. It then refreshes the event list, the map
 * overlay and the document status, and writes a message to feedback. The template picker lists
 * built-in templates, then the extra 166 templates, then saved library entries, and
 * LibraryTemplateIndex turns the picker index back into a library position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private sealed partial class EventEditor
    {
        internal void DuplicateEvent(object a, RoutedEventArgs b)
        {
            // Does nothing without a selected draft, or when the map already holds MaxEvents()
            // events.
            if (draft is null || (host._customMapInfo?.Triggers?.Count ?? 0) >= MainWindow.MaxEvents())
            {
                return;
            }
            // An uncommitted edit must be resolved first. If ApplyDraft(false) returns false, nothing is
            // duplicated.
            if (dirty && !ApplyDraft(false))
            {
                return;
            }
            CustomMapFile.TriggerBox copy = CustomMapFile.DuplicateTrigger(draft);
            // Keeps at most 57 characters of the source name before adding " copy", so the result
            // is at most 62 characters; a 60-character name keeps its first 57.
            copy.Name = (copy.Name.Length > 57 ? copy.Name.Substring(0, 57) : copy.Name) + " copy";
            // The snapshot is taken before Add, so undo brings back the list without the copy.
            host.RecordUndoSnapshot(host._currentMapKey);
            host._customMapInfo!.Triggers!.Add(copy);
            RefreshEvents(copy.Id, true);
            host.RenderTriggerBoxes();
            host.UpdateDocumentStatus();
            // The note text is shown only when NewerGameLimitNote returns a non-empty string for
            // the new count.
            string note = MainWindow.NewerGameLimitNote(host._customMapInfo!.Triggers!.Count, 32, "events");
            if (!string.IsNullOrEmpty(note))
            {
                feedback.Text = note;
            }
        }


        internal void RefreshTemplates(int select = 0)
        {
            if (!Fix166Events.EventTools)
            {
                return;
            }
            // Labels are built-in templates, then the 166 templates, then one prefixed entry per
            // library item; optionTips is built in the same order so each tip matches its label by
            // index.
            string[] options = EventWorkflowModel.TemplateLabels.Concat(MainWindow.TemplateLabels166)
                .Concat(library.Select((l) => LibraryLabelPrefix + l.Name)).ToArray();
            string[] optionTips = EventWorkflowModel.TemplateTips.Concat(MainWindow.TemplateTips166)
                .Concat(library.Select((_) => LibraryTemplateTip))
                .ToArray();
            templatePicker.ItemsSource = options;
            MainWindow.ItemTips(templatePicker, options, optionTips);
            // Clamped so a stale or too-large index selects the last option instead of failing.
            templatePicker.SelectedIndex = Math.Clamp(select, 0, options.Length - 1);
        }
        

        internal int LibraryTemplateIndex()
        {
            // Subtracts both fixed label lists, so the result is negative for any non-library
            // template; if the two lists held 8 and 4 labels, picker index 13 would give library
            // entry 1.
            return templatePicker.SelectedIndex - EventWorkflowModel.TemplateLabels.Length - MainWindow.TemplateLabels166.Length;
        }



        internal void CreateFromTemplate(object a, RoutedEventArgs b)
        {
            if (dirty && !ApplyDraft(false))
            {
                return;
            }
            int t = templatePicker.SelectedIndex;
            // Works out how many events the template adds so the limit check runs before anything
            // is created: 2 for template 4, the entry's event count for a library item, 3 for the
            // fourth 166 template, otherwise 1.
            int added = t == 4 ? 2 : 1;
            if (t >= EventWorkflowModel.TemplateLabels.Length)
            {
                added = LibraryTemplateIndex() >= 0 ? library[LibraryTemplateIndex()].Events.Count : t - EventWorkflowModel.TemplateLabels.Length == 3 ? 3 : 1;
            }
            // The check is on the total after adding, so a map one event short of the limit still
            // rejects a two-event template.
            if ((host._customMapInfo?.Triggers?.Count ?? 0) + added > MainWindow.MaxEvents())
            {
                feedback.Text = "This map already has 64 events. Remove an event before adding another.";
                return;
            }
            // With no selected area, the template is placed at tile 0,0 with a 1×1 size.
            int fx = 0, fy = 0, fw = 1, fh = 1;
            bool outside = false;
            if (host.TryGetSelectedTileBounds(out int fx1, out int fy1, out int fx2, out int fy2))
            {
                // Only the far corner is clamped to the last column and row; on a 64-wide map, a
                // selection from x 60 to 70 becomes x 60 to 63, width 4.
                fx2 = Math.Min(fx2, host._currentMap.Width - 1);
                fy2 = Math.Min(fy2, host._currentMap.Height - 1);
                if (fx1 <= fx2 && fy1 <= fy2)
                {
                    fx = fx1;
                    fy = fy1;
                    fw = fx2 - fx1 + 1;
                    fh = fy2 - fy1 + 1;
                }
                else
                {
                    // The start corner lies past the map edge, so the default 0,0 area is kept and
                    // a warning is added to the message later.
                    outside = true;
                }
            }
            int rewardX = fx, rewardY = fy;
            // Finds the first kind from 1 to 25 for which HasTriggerSpawnPrototype returns true;
            // FirstOrDefault yields 0 when none does.
            int prototype = Enumerable.Range(1, 25).FirstOrDefault(host.HasTriggerSpawnPrototype);
            if (t == 1 && prototype == 0)
            {
                feedback.Text = "Timed reinforcements need one original unit placed on this map first. Place an original unit, then create this template; custom assets cannot be spawned by this native action.";
                return;
            }
            // For the reinforcements template, unless the prototype is 11, the spawn tile must
            // pass TerrainRules().Clear; if the area's corner fails, another tile is searched for.
            if (t == 1 && prototype != 11 && !host.TerrainRules().Clear(host._currentMap, fx, fy))
            {
                // Scans rows top to bottom and each row left to right, stopping at the first clear
                // tile.
                MapPoint[] clear = Enumerable.Range(0, host._currentMap.Height)
                    .SelectMany((int yy) => Enumerable.Range(0, host._currentMap.Width)
                        .Select((int xx) => new MapPoint(xx, yy)))
                    .Where((MapPoint p) => host.TerrainRules().Clear(host._currentMap, p.X, p.Y))
                    .Take(1)
                    .ToArray();
                if (clear.Length == 0)
                {
                    feedback.Text = "This original unit needs walkable ground. Add a clearing or place a flying-unit example before creating reinforcements.";
                    return;
                }
                rewardX = clear[0].X;
                rewardY = clear[0].Y;
            }
            // The first start tribe acts on the template; other is the first start with a
            // different tribe, or 0 if the first is 1 and 1 otherwise. Starts 3,3,5 give 3 and 5;
            // a single start of 1 gives 1 and 0; no starts gives 0 and 1.
            int[] starts = MapStartLocations.Read(host._currentMap).Select((TribeStart s) => s.Tribe).ToArray();
            var c = new
            {
                tribe = starts.FirstOrDefault(),
                other = starts.Where((int t) => t != starts.FirstOrDefault()).Cast<int?>().FirstOrDefault() ?? (starts.FirstOrDefault() == 1 ? 0 : 1),
            };
            // 166 templates and library entries are built by the host, and the built-in ones below
            // by EventWorkflowModel.
            if (t >= EventWorkflowModel.TemplateLabels.Length)
            {
                string fail = "";
                // Reset before the events are built; ForeignClearedText reads it back for the
                // final message.
                host.LastForeignCleared167 = (0, 0);
                List<CustomMapFile.TriggerBox>? created = LibraryTemplateIndex() >= 0
                    ? host.InstantiateEvents(library[LibraryTemplateIndex()].Events, true)
                    : host.Template166(t - EventWorkflowModel.TemplateLabels.Length, c.tribe, c.other, fx, fy, fw, fh, out fail);
                // A null list means creation failed; for a library entry fail is still empty, so
                // the message is cleared.
                if (created is null)
                {
                    feedback.Text = fail;
                    return;
                }
                // The snapshot comes only after creation worked, so a failed template leaves no
                // undo step.
                host.RecordUndoSnapshot(host._currentMapKey);
                host._customMapInfo ??= new CustomMapFile.Manifest();
                host._customMapInfo.Triggers ??= [];
                host._customMapInfo.Triggers.AddRange(created);
                // The fourth 166 template also adds an alliance between the two tribes, stored
                // with the smaller tribe as A, unless that pair is already listed.
                if (LibraryTemplateIndex() < 0 && t - EventWorkflowModel.TemplateLabels.Length == 3)
                {
                    if (host._customMapInfo.Alliances is null || !host._customMapInfo.Alliances.Any((CustomMapFile.Alliance w) => w.A == Math.Min(c.tribe, c.other) && w.B == Math.Max(c.tribe, c.other)))
                    {
                        (host._customMapInfo.Alliances ??= []).Add(new CustomMapFile.Alliance(Math.Min(c.tribe, c.other), Math.Max(c.tribe, c.other)));
                    }
                }
                // Picks the highest format the manifest now needs, checking 16 down to 11, or 5 if
                // none; Math.Max never lowers a version, and Rules is rebuilt to match.
                int floor = CustomMapFile.UsesFormat16(host._customMapInfo) ? 16 : CustomMapFile.UsesFormat15(host._customMapInfo) ? 15 : CustomMapFile.UsesFormat14(host._customMapInfo) ? 14 : CustomMapFile.UsesFormat13(host._customMapInfo) ? 13 : CustomMapFile.UsesFormat12(host._customMapInfo) ? 12 : CustomMapFile.UsesFormat11(host._customMapInfo) ? 11 : 5;
                host._customMapInfo.Version = Math.Max(host._customMapInfo.Version, floor);
                host._customMapInfo.Rules = CustomMapFile.RulesFor(host._customMapInfo.Version);
                // The search text is cleared before RefreshEvents so the new event can be selected
                // by its Id.
                search.Clear();
                RefreshEvents(created[0].Id, true);
                host.RenderTriggerBoxes();
                host.UpdateDocumentStatus();
                feedback.Text = (created.Count == 1 ? TemplateCreatedOne : string.Format(CultureInfo.InvariantCulture, TemplateCreatedMany, created.Count))
                    + (outside ? "\nThe selected area lies outside this map, so the template starts at tile 0,0. " : "") + host.ForeignClearedText();
                return;
            }
            // The boss template needs a target from StrongestEnemyUnit; 0 means none was found and
            // nothing is created.
            int killTargetTribe = t == 7 ? host.StrongestEnemyUnit(c.tribe) : 0;
            if (t == 7 && killTargetTribe == 0)
            {
                feedback.Text = "Boss killed → victory needs a living enemy unit or creature on the map. Place the boss first, then create this template.";
                return;
            }
            List<CustomMapFile.TriggerBox> made = EventWorkflowModel.TemplateEvents(t,
                c.tribe, fx, fy, fw, fh, prototype, c.other, killTargetTribe);
            // Moves the reinforcements template's first action to the clear tile found above, or
            // leaves it at the area's corner.
            if (t == 1)
            {
                made[0].Events[0].X = rewardX;
                made[0].Events[0].Y = rewardY;
            }
            host.RecordUndoSnapshot(host._currentMapKey);
            host._customMapInfo ??= new CustomMapFile.Manifest();
            host._customMapInfo.Triggers ??= [];
            host._customMapInfo.Triggers.AddRange(made);
            // Set only when the betrayal template adds a new alliance, so the message can say the
            // tribes now start allied.
            bool startsAllied = false;
            if (t == 6 && (host._customMapInfo.Alliances is null
                || !host._customMapInfo.Alliances.Any((CustomMapFile.Alliance w) => w.A == Math.Min(c.tribe, c.other) && w.B == Math.Max(c.tribe, c.other))))
            {
                (host._customMapInfo.Alliances ??= []).Add(
                    new CustomMapFile.Alliance(Math.Min(c.tribe, c.other), Math.Max(c.tribe, c.other)));
                startsAllied = true;
            }
            int floor2 = CustomMapFile.UsesFormat16(host._customMapInfo) ? 16 : CustomMapFile.UsesFormat15(host._customMapInfo) ? 15 : CustomMapFile.UsesFormat14(host._customMapInfo) ? 14 : CustomMapFile.UsesFormat13(host._customMapInfo) ? 13 : CustomMapFile.UsesFormat12(host._customMapInfo) ? 12 : CustomMapFile.UsesFormat11(host._customMapInfo) ? 11 : 5;
            host._customMapInfo.Version = Math.Max(host._customMapInfo.Version, floor2);
            host._customMapInfo.Rules = CustomMapFile.RulesFor(host._customMapInfo.Version);
            CustomMapFile.TriggerBox first = made[0];
            search.Clear();
            RefreshEvents(first.Id, true);
            host.RenderTriggerBoxes();
            host.UpdateDocumentStatus();
            // The message depends on the first event's activation first, and only then on the
            // template index.
            if (first.Activation is "Area" or "Discovery")
            {
                feedback.Text = "Template created. Draw its region on the map, choose the activating tribe and edit the message.";
            }
            else if (first.Activation == "Timer" && t == 1)
            {
                feedback.Text = "Reinforcements template created for 02:00. Pick a free, walkable destination and choose the original unit. Native spawn copies a placed original exemplar.";
            }
            else if (t == 4)
            {
                feedback.Text = "Cinematic opening created: two linked events (the second gives control back after 6 seconds). Select an area before creating it to aim the camera; the map needs game 1.12.140 or newer.";
            }
            else if (t == 5)
            {
                feedback.Text = "Reveal template created: the region is revealed when the match starts. Draw its region on the map.";
            }
            else if (t == 6)
            {
                feedback.Text = startsAllied ? "Betrayal created: the two tribes now start allied (see Diplomacy) and become enemies after 10:00." : "Betrayal created: the allies become enemies after 10:00.";
            }
            else if (t == 7)
            {
                feedback.Text = "Boss template created for the strongest enemy unit. Pick another target if you like; Win needs the activating tribe to be the player's.";
            }
            if (outside)
            {
                // The outside warning goes before whichever message was picked above.
                feedback.Text = "The selected area lies outside this map, so the template starts at tile 0,0. " + feedback.Text;
            }
        }
        

        internal IEnumerable<MapPoint> RowPoints(int yy)
        {
            // Yields every tile of row yy, from x 0 to the last column.
            return Enumerable.Range(0, host._currentMap.Width).Select((int xx) => new MapPoint(xx, yy));
        }


        internal bool IsClearTile(MapPoint p)
        {
            return host.TerrainRules().Clear(host._currentMap, p.X, p.Y);
        }
        

        internal Button AddToolButton(string label, string tip)
        {
            // The button is added to the tools panel and returned so the caller can attach its
            // Click handler.
            Button b = new()
            {
                Content = label,
                ToolTip = tip,
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 0, 6, 6),
            };
            tools.Children.Add(b);
            return b;
        }


        internal void ShowNative166Notice()
        {
            feedback.Text = Fix166Events.Native166Notice;
        }
        

        internal void EditCounters(object a, RoutedEventArgs b)
        {
            if (dirty && !ApplyDraft(false))
            {
                return;
            }
            // Opens a modal dialog owned by the event dialog; counters change only if Apply
            // succeeds.
            Window editor = new()
            {
                Title = CountersTitle,
                Owner = dialog,
                Width = 460,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = dialog.Background,
                Foreground = Brushes.WhiteSmoke,
            };
            DockPanel root = new()
            {
                Margin = new Thickness(12),
            };
            editor.Content = root;
            var help = new TextBlock
            {
                Text = "One counter per line: a name, then = and its start value, for example \"Relics = 0\". Up to 16 counters; the line number is the counter's number ({1} is the first). Removing or moving a line renumbers the events that use it; an event that used a removed counter must choose another before Save.\nAdd \"show\" after the value (\"Relics = 0 show\") to show the counter in the game's events box at the top right of the battlefield (game 1.12.166).",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            };
            DockPanel.SetDock(help, Dock.Top);
            root.Children.Add(help);
            var buttons = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0),
            };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            var ok = new Button
            {
                Content = "Apply",
                Padding = new Thickness(12, 5, 12, 5),
                IsDefault = false,
            };
            var cancel = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(8, 0, 0, 0),
                IsCancel = true,
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            // Each counter becomes one "Name = start" line, with " show" added when Show is set;
            // the start is written with the invariant culture.
            var box = new TextBox
            {
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                Text = string.Join("\n", (host._customMapInfo?.Counters ?? []).Select((CustomMapFile.Counter c) => c.Name + " = " + c.Start.ToString(CultureInfo.InvariantCulture) + (c.Show ? " show" : ""))),
            };
            EditorLocalization.SetPreserveText(box, true);
            root.Children.Add(box);
            ok.Click += (_, _) =>
            {
                List<CustomMapFile.Counter>? counters = MainWindow.ParseCounters(box.Text);
                // A parse failure or any repeated name shows CountersProblem and keeps the dialog
                // open for correction.
                if (counters is null || counters.GroupBy((CustomMapFile.Counter c) => c.Name).Any((IGrouping<string, CustomMapFile.Counter> g) => g.Count() > 1))
                {
                    MessageBox.Show(editor, CountersProblem, CountersTitle);
                    return;
                }
                host.RecordUndoSnapshot(host._currentMapKey);
                host._customMapInfo ??= new CustomMapFile.Manifest();
                MainWindow.ApplyCounters(host._customMapInfo, counters);
                // The version rises to 16 or 15 only when those formats are now in use; otherwise
                // it is unchanged.
                host._customMapInfo.Version = Math.Max(host._customMapInfo.Version, CustomMapFile.UsesFormat16(host._customMapInfo) ? 16 : CustomMapFile.UsesFormat15(host._customMapInfo) ? 15 : host._customMapInfo.Version);
                host._customMapInfo.Rules = CustomMapFile.RulesFor(host._customMapInfo.Version);
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                editor.DialogResult = true;
            };
            // Cancel or closing the window leaves the list and the draft as they were.
            if (editor.ShowDialog() != true)
            {
                return;
            }
            Guid? keep = draft?.Id;
            RefreshEvents(keep, true);
            // The event is looked up again by Id after RefreshEvents, so Load gets the instance now stored in
            // Triggers, whose actions may have been renumbered.
            if (keep is Guid id && (host._customMapInfo?.Triggers?.FirstOrDefault(
                (CustomMapFile.TriggerBox t) => t.Id == id) is CustomMapFile.TriggerBox again))
            {
                Load(again);
            }
            host.UpdateDocumentStatus();
            feedback.Text = CountersApplied;
        }
        

        internal void RememberActions()
        {
            if (!Fix166Events.EventTools || draft is null)
            {
                return;
            }
            // A JSON copy of the actions is pushed, so later edits to draft.Events do not change
            // the stored snapshot.
            actionUndo.Push(JsonSerializer.Serialize(draft.Events));
            if (actionUndo.Count > MainWindow.MaxUndoEdits)
            {
                // When the stack grows past MaxUndoEdits, only the newest snapshots are kept. Take
                // reads from the top, and Reverse pushes the oldest first so the newest ends on
                // top; with a limit of 3 and e,d,c,b from the top, e,d,c is kept with e on top.
                string[] keep = actionUndo.Take(MainWindow.MaxUndoEdits).Reverse().ToArray();
                actionUndo.Clear();
                foreach (string s in keep)
                {
                    actionUndo.Push(s);
                }
            }
            undoAction.IsEnabled = true;
        }
        
        internal void UndoActionEdit(object a, RoutedEventArgs b)
        {
            if (draft is null || actionUndo.Count == 0)
            {
                return;
            }
            // Pops the newest snapshot into the draft and clears actionDirty, since the restored
            // list is a saved state.
            draft.Events = JsonSerializer.Deserialize<List<CustomMapFile.TriggerEvent>>(actionUndo.Pop())!;
            undoAction.IsEnabled = actionUndo.Count > 0;
            actionDirty = false;
            BindActions();
            DraftChanged();
            if (events.Items.Count > 0)
            {
                // After rebinding, the first action is selected whenever the list has any.
                events.SelectedIndex = 0;
            }
            feedback.Text = ActionUndoneText;
        }
        
        internal void ClearActionUndo(object a, System.Windows.Controls.SelectionChangedEventArgs b)
        {
            // Any selection change drops every snapshot and disables the undo button.
            actionUndo.Clear();
            undoAction.IsEnabled = false;
        }
        

        internal void ShowOverview(object a, RoutedEventArgs b)
        {
            if (dirty && !ApplyDraft(false))
            {
                return;
            }
            // The overview opens only once at least one event exists.
            if (host._customMapInfo?.Triggers is not { Count: > 0 })
            {
                feedback.Text = "Create an event first.";
                return;
            }
            host.ShowEventOverview(dialog);
        }
        

        internal void SaveToLibrary(object a, RoutedEventArgs b)
        {
            if (draft is null)
            {
                feedback.Text = "Create or select an event first.";
                return;
            }
            if (dirty && !ApplyDraft(false))
            {
                return;
            }
            // Reads the stored copy of the draft's event after ApplyDraft, so the library gets the
            // committed version; if it is not in Triggers, nothing is saved.
            CustomMapFile.TriggerBox? from = host._customMapInfo?.Triggers?.FirstOrDefault((CustomMapFile.TriggerBox t) => t.Id == draft.Id);
            if (from is null)
            {
                return;
            }
            // The full Triggers list is passed as well; the entry can hold more than one event, as
            // the count message below shows.
            LibraryEntry entry = MainWindow.LibraryEntryFrom(from, host._customMapInfo!.Triggers!, from.Name);
            try
            {
                // UpdateEventLibrary gets the change and the current list and returns the new
                // library; on an I/O or access error, the error is shown and library is left as it
                // was.
                library = MainWindow.UpdateEventLibrary((List<LibraryEntry> l) => l.Add(entry), library);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                feedback.Text = ex.Message;
                return;
            }
            // Library entries come last in the picker, so this index selects the entry just added.
            RefreshTemplates(EventWorkflowModel.TemplateLabels.Length + MainWindow.TemplateLabels166.Length + library.Count - 1);
            feedback.Text = entry.Events.Count == 1
                ? SavedToLibraryOne
                : string.Format(CultureInfo.InvariantCulture, SavedToLibraryMany, entry.Events.Count);
        }

        internal bool IsDraftEvent(CustomMapFile.TriggerBox t)
        {
            // Compares by Id with the current draft, which must not be null.
            return t.Id == draft.Id;
        }
    }
}
