using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using JurassicWar.Core.Maps;
using Wpf = System.Windows;
using Controls = System.Windows.Controls;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    // The event editor's own handlers: members of its one class, reaching the window through host.
    private sealed partial class EventEditor
    {
        private void AddEvent_Click(object sender, Wpf.RoutedEventArgs e)
        {
            // At the event cap the click does nothing and shows no message.
            if ((host._customMapInfo?.Triggers?.Count ?? 0) >= MaxEvents())
                return;
            // Unsaved edits in the inspector must be confirmed away before the selection moves to the
            // new event. Declining changes nothing.
            if (dirty && !ApplyDraft(false))
                return;

            // A 60 second timer with a 1x1 area at the origin. The area passes CommitDraft's bounds
            // check on any map at least one tile wide and high. Owner becomes 0 when no tribe is
            // alive.
            CustomMapFile.TriggerBox trigger = new()
            {
                Name = "Timed event",
                Activation = "Timer",
                AfterSeconds = 60,
                X = 0, Y = 0, Width = 1, Height = 1,
                // A living tribe, not just the first signed one.
                Owner = MapPlayability.LivingTribes(host._currentMap).FirstOrDefault(),
                RequiredUnits = 0,
                Events = [new() { Kind = "Message", Text = "A new chapter begins." }]
            };
            // The snapshot comes before the list is created, so undo also returns a map that had no
            // event list yet.
            host.RecordUndoSnapshot(host._currentMapKey);
            (host._customMapInfo ??= new()).Triggers ??= [];
            host._customMapInfo.Triggers.Add(trigger);
            search.Clear(); // Never hide what was just made.
            RefreshEvents(trigger.Id, true);
            host.RenderTriggerBoxes();
            host.UpdateDocumentStatus();
        }

        /// <summary>Use the selected footprint as the area of the open event.</summary>
        private void UseSelectedArea_Click(object sender, Wpf.RoutedEventArgs e)
        {
            if (draft is null)
            {
                feedback.Text = "Create or select an event first.";
                return;
            }
            if (host.TryGetSelectedTileBounds(out int left, out int top, out int right, out int bottom))
            {
                // Bounds are inclusive, so left 3 and right 7 give a width of 5. The text uses the
                // same "x, y, width, height" form that CommitDraft splits on commas.
                coords.Text = $"{left}, {top}, {right - left + 1}, {bottom - top + 1}";
                return;
            }
            feedback.Text = "No selected area. Use Draw region on map.";
        }

        /// <summary>Draw the event's area on the map.</summary>
        private void PickRegion_Click(object sender, Wpf.RoutedEventArgs e)
        {
            if (draft is null)
            {
                feedback.Text = "Create or select an event first.";
                return;
            }
            // The pick writes its rectangle in the same comma form as a typed area.
            host.BeginEventMapPick(dialog, true, (x, y, w, h) => coords.Text = $"{x}, {y}, {w}, {h}");
        }

        /// <summary>Click the map to place the camera position.</summary>
        private void PickCamera_Click(object sender, Wpf.RoutedEventArgs e)
        {
            if (draft is null)
            {
                feedback.Text = "Create or select an event first.";
                return;
            }
            // A camera spot is a point, so the width and height of the pick are ignored.
            host.BeginEventMapPick(dialog, false, (x, y, w, h) =>
            {
                cameraX.Text = x.ToString();
                cameraY.Text = y.ToString();
            });
        }

        /// <summary>Click the map near a unit or building and select it in <paramref name="box"/>,
        /// adding it to the list first when it is not there yet.</summary>
        private void PickEntity(Controls.ComboBox box, CustomMapFile.EntityTarget target, string? none)
        {
            if (draft is null)
            {
                feedback.Text = "Create or select an event first.";
                return;
            }
            host.BeginEventMapPick(dialog, false, (x, y, w, h) =>
            {
                int slot = host.NearestEventEntity(x, y, target);
                // Slot 0 means nothing was found near the click. The box keeps its current selection.
                if (slot == 0)
                {
                    feedback.Text = "No suitable living unit or building within 3 tiles of that spot. Click closer to it.";
                    return;
                }
                // The slot is added only when it is missing, so a unit that is not listed yet can
                // still be chosen without duplicating entries.
                if (box.ItemsSource is not IEnumerable<EventEntityChoice> choices || choices.All(c => c.Slot != slot))
                    EventEntityChooser(box, target, slot, none);
                // This relies on the slot now being in Items. First throws when no item matches.
                box.SelectedItem = box.Items.Cast<EventEntityChoice>().First(c => c.Slot == slot);
            });
        }

        private void PickConditionTarget_Click(object sender, Wpf.RoutedEventArgs e)
        {
            string condition = SelectedCondition();
            // Only these two conditions watch a unit. Every other kind picks a building.
            bool watchesUnit = condition == "UnitKilled" || condition == "UnitInRegion";
            PickEntity(conditionTarget, watchesUnit ? CustomMapFile.EntityTarget.Unit : CustomMapFile.EntityTarget.Building, null);
        }

        private void PickCameraFollow_Click(object sender, Wpf.RoutedEventArgs e) =>
            PickEntity(cameraFollow, CustomMapFile.EntityTarget.Unit, "Do not follow");

        private void PickAttackTarget_Click(object sender, Wpf.RoutedEventArgs e) =>
            PickEntity(attackTarget, CustomMapFile.EntityTarget.Any, null);

        private void PickActionUnit_Click(object sender, Wpf.RoutedEventArgs e) =>
            PickEntity(actionUnit, CustomMapFile.EntityTarget.Unit, null);

        /// <summary>Create an activation area around the selected footprint.</summary>
        private void AddBoxFromSelection_Click(object sender, Wpf.RoutedEventArgs e)
        {
            if (dirty && !ApplyDraft(false))
                return;
            // A missing selection gets a message box, but the event cap is checked after it and fails
            // silently.
            if (!host.TryGetSelectedTileBounds(out int left, out int top, out int right, out int bottom))
            {
                Wpf.MessageBox.Show(dialog, "Choose Terrain > Select area and drag a rectangle on the map first.", "Select an area",
                    Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.None, Wpf.MessageBoxResult.None, Wpf.MessageBoxOptions.None);
                return;
            }
            if ((host._customMapInfo?.Triggers?.Count ?? 0) >= MaxEvents())
                return;
            // Start an unassigned event by default; use the map's tribe only when it has exactly one start.
            IReadOnlyList<TribeStart> belongsTo = MapStartLocations.Read(host._currentMap);
            // One start gives that start's tribe. Zero starts, or two or more, give 0 (unassigned).
            int starting = belongsTo.Count == 1 ? belongsTo[0].Tribe : 0;
            // The number is the count plus one, so after a removal a new name can repeat an existing
            // one.
            CustomMapFile.TriggerBox trigger = new()
            {
                Name = $"Trigger {(host._customMapInfo?.Triggers?.Count ?? 0) + 1}",
                X = left, Y = top, Width = (right - left + 1), Height = (bottom - top + 1),
                Owner = starting,
                Events = [new() { Kind = "Message", Text = "Enter the area." }]
            };
            host.RecordUndoSnapshot(host._currentMapKey);
            (host._customMapInfo ??= new()).Triggers ??= [];
            host._customMapInfo.Triggers.Add(trigger);
            // The version is only ever raised. Rules are set only when the result is exactly 4, so a
            // map already on a newer format keeps its own rules.
            host._customMapInfo.Version = Math.Max(host._customMapInfo.Version, 4);
            if (host._customMapInfo.Version == 4)
                host._customMapInfo.Rules = "native-1.13A";
            RefreshEvents(trigger.Id, true);
            host.RenderTriggerBoxes();
            host.UpdateDocumentStatus();
        }
        private void RemoveBox_Click(object sender, Wpf.RoutedEventArgs e)
        {
            // Nothing happens unless the selected item carries an event.
            if (boxes.SelectedItem is not Controls.ListBoxItem item || item.Tag is not CustomMapFile.TriggerBox target)
            {
                return;
            }
            // Confirm first: when something else watches it, the survivors lose their reference
            // in the same step, which must not be a silent surprise.
            if (!host.ConfirmEventRemoval(dialog, target, out List<string> stranded))
            {
                return;
            }

            // Compute the follow point BEFORE removal: once the target is gone, its deleted ID
            // cannot be located, so the first remaining event would always be chosen.
            int selectedIndex = boxes.SelectedIndex;
            // The next event is chosen from the list without the removed one. Example: with A, B, C
            // and C selected (index 2), the index is capped at 3 - 2 = 1, so B is chosen. With only
            // one event the list is empty and following is null.
            CustomMapFile.TriggerBox? next = boxes.Items.Cast<Controls.ListBoxItem>()
                .Where(item => ((CustomMapFile.TriggerBox)item.Tag).Id != target.Id)
                .ElementAtOrDefault(Math.Max(0, Math.Min(selectedIndex, boxes.Items.Count - 2)))?.Tag as CustomMapFile.TriggerBox;
            Guid? following = next?.Id;

            // One snapshot covers both the removal and the cleared references, so a single undo
            // restores both.
            host.RecordUndoSnapshot(host._currentMapKey);
            host._customMapInfo.Triggers.RemoveAll(t => t.Id == target.Id);
            // The open draft belonged to the removed event and is dropped without another prompt,
            // because removal was already confirmed.
            dirty = false;
            draft = null;
            actionDirty = false;
            // Remove the reference in the same step, or the file is left pointing at an event that is gone.
            if (stranded.Count > 0)
            {
                CustomMapFile.ClearTriggerReferences(host._customMapInfo, target.Id);
            }
            // With nothing left, following is null and no event is selected.
            RefreshEvents(following, true);
            host.RenderTriggerBoxes();
            host.UpdateDocumentStatus();
            // Say so when other events are left waiting, and name them.
            if (stranded.Count > 0)
            {
                feedback.Text = "Removed. These events lost their reference and need another event before Save: " +
                    string.Join(", ", stranded.Select(n => $"\"{n}\"")) + ".";
            }
        }
        /// <summary>Copies the selected event to the system clipboard, together with the id of
        /// the map it came from. JSON text as well; pasting from that text is not offered,
        /// because nothing remembers which map the indices in it belonged to.</summary>
        private void CopyEvent_Click(object sender, Wpf.RoutedEventArgs e)
        {
            if (draft is null)
            {
                feedback.Text = "Create or select an event first.";
                return;
            }
            // The clipboard gets the stored event, not the unsaved form, so pending edits are
            // confirmed away first.
            if (dirty && !ApplyDraft(false))
                return;
            CustomMapFile.TriggerBox? selected = host._customMapInfo?.Triggers?.FirstOrDefault(t => t.Id == draft.Id);
            if (selected is null)
                return;

            // The entry can hold more than the selected event; the feedback counts entry.Events.
            LibraryEntry entry = LibraryEntryFrom(selected, host._customMapInfo!.Triggers!, selected.Name);
            try
            {
                Wpf.DataObject data = new();
                data.SetData(EventClipboardFormat, JsonSerializer.Serialize(entry.Events));
                // The map id is what paste compares against to decide whether the events come from
                // another map.
                data.SetData(EventClipboardMapFormat, host._customMapInfo.Id.ToString("D"));
                data.SetText(JsonSerializer.Serialize(entry.Events));
                // Passing true keeps the data on the clipboard after the editor exits.
                Wpf.Clipboard.SetDataObject(data, true);
            }
            catch (Exception ex) when (ex is COMException or ExternalException)
            {
                feedback.Text = ex.Message;
                return;
            }
            feedback.Text = entry.Events.Count == 1
                ? CopiedOne
                : string.Format(CultureInfo.InvariantCulture, CopiedMany, entry.Events.Count);
        }
    }
}
