/*
 * Loads a trigger box (an event) and its list of actions into the event editor form, and lets the
 * user reorder boxes in the map. When the box selection changes, pending edits are applied first,
 * or the old selection is put back if they fail. The chosen box is then deep-copied into a draft
 * and the condition controls are filled from it. BindActions rebuilds the action list, and
 * selecting an action runs ActionSelectionChanged, which writes the outgoing action's edits back
 * before LoadAction fills the form. The flags loading, actionBinding and restoringBox stop
 * handlers from reacting to changes the code makes itself.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using JurassicWar.Core;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using EntityTarget = JurassicWar.Core.Maps.CustomMapFile.EntityTarget;
namespace JurassicWar.Editor
{
    public partial class MainWindow : Window
    {
        #region Events
        private sealed partial class EventEditor
        {
            /// <summary>
            /// Swaps the draft's trigger with its neighbour at index + delta in the map's trigger
            /// list. For example, with 4 boxes and the draft at index 2, delta +1 gives target 3:
            /// the two swap and feedback reads "place 4 of 4". From index 3, target 4 is out of
            /// range and nothing happens.
            /// </summary>
            internal void MoveBox(int delta)
            {
                List<JurassicWar.Core.Maps.CustomMapFile.TriggerBox> boxes;
                // The assignment inside the condition captures the map's trigger list. The method
                // does nothing when the EventOrder flag is off, no box is loaded, or the map has
                // no trigger list.
                if (!(Fix166Events.EventOrder && draft != null && ((boxes = host._customMapInfo?.Triggers) != null)))
                {
                    return;
                }
                // Unapplied edits are applied first so the swap moves the box as edited. If
                // applying fails, the move is abandoned.
                if (dirty && !ApplyDraft(false)) { return; }
                int index = boxes.FindIndex(t => t.Id == draft.Id);
                int target = index + delta;
                // An index of -1 means the draft's id is no longer in the map.
                if (index < 0 || target < 0 || target >= boxes.Count) { return; }
                // The snapshot is taken before the swap, so Undo goes back to the old order.
                host.RecordUndoSnapshot(host._currentMapKey);
                (boxes[index], boxes[target]) = (boxes[target], boxes[index]);
                // The list is rebuilt around the moved box's id, then the map's boxes and the
                // document status are redrawn.
                RefreshEvents(draft.Id, true); host.RenderTriggerBoxes(); host.UpdateDocumentStatus();
                feedback.Text = $"Event moved to place {target + 1} of {boxes.Count}. Map Undo restores the old order.";
            }
            /// <summary>
            /// Numbers actions from 1, so index 0 shows as "1. …". The summary text comes from one
            /// of two summarizers, chosen by the EventText flag, and both get the map's whole
            /// trigger list.
            /// </summary>
            internal string ActionCaption(JurassicWar.Core.Maps.CustomMapFile.TriggerEvent ev, int index)
            {
                return $"{index + 1}. {(Fix172EditorText.EventText ? EventWorkflowModel.ActionSummaryShown(ev, host._customMapInfo?.Triggers) : EventWorkflowModel.ActionSummaryIn(ev, host._customMapInfo?.Triggers))}";
            }
            /// <summary>
            /// The index must be valid for both draft.Events and the list items. The draft is
            /// changed in place, and the map itself is not touched here.
            /// </summary>
            internal void ReplaceActionItem(int index, JurassicWar.Core.Maps.CustomMapFile.TriggerEvent ev)
            {
                draft.Events[index] = ev;
                // Update the list box item without a full rebuild.
                if (events.Items[index] is ListBoxItem li) { li.Tag = ev; li.Content = ShownBlock172(new System.Windows.Controls.TextBlock { Text = ActionCaption(ev, index), TextWrapping = TextWrapping.Wrap }, true); }
            }
            /// <summary>
            /// Up means delta -1, toward the start of the trigger list.
            /// </summary>
            internal void MoveUpClicked(object sender, RoutedEventArgs e)
            {
                MoveBox(-1);
            }
            internal void MoveDownClicked(object sender, RoutedEventArgs e)
            {
                MoveBox(1);
            }
            /// <summary>
            /// Only Alt alone counts as a modifier, so Alt+Shift+Up is ignored. Nothing happens
            /// unless the EventOrder flag is on.
            /// </summary>
            internal void BoxesKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
            {
                // With Alt held, the arrow arrives as SystemKey.
                if (!Fix166Events.EventOrder ||
                    System.Windows.Input.Keyboard.Modifiers != ModifierKeys.Alt) { return; }
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                // Marking the key handled keeps the arrow from also moving the list selection.
                if (key == Key.Up) { MoveBox(-1); e.Handled = true; }
                else if (key == Key.Down) { MoveBox(1); e.Handled = true; }
            }
            /// <summary>
            /// Copies one action into every action control. Controls that belong to other kinds get
            /// fixed defaults instead, so switching kinds in the form starts from usable values.
            /// Combo indexes are clamped: tribe 0–8, the from/other/audience tribes 0–7, weather
            /// 0–3.
            /// </summary>
            internal void LoadAction(JurassicWar.Core.Maps.CustomMapFile.TriggerEvent ev)
            {
                // A kind missing from EventWorkflowModel.Actions gives -1, which leaves the combo
                // with no selection.
                kind.SelectedIndex = Array.IndexOf(EventWorkflowModel.Actions, ev.Kind);
                text.Text = ev.Text;
                weather.SelectedIndex = Math.Clamp(ev.Weather, 0, 3);
                // Seconds show only for a Message with a value. A null value or any other kind
                // gives an empty box.
                messageSeconds.Text = ev.Kind == "Message" && ev.Seconds is int seconds ? seconds.ToString() : "";
                cameraX.Text = ev.X.ToString();
                cameraY.Text = ev.Y.ToString();
                cameraDuration.Text = ev.Duration.ToString();
                sound.Text = ev.Sound.ToString();
                revealSeconds.Text = ev.RevealSeconds.ToString();
                spawnClass.Text = ev.SpawnClass.ToString();
                spawnOwner.Text = ev.SpawnOwner.ToString();
                orderMode.SelectedIndex = ev.Order == "Attack" ? 1 : 0;
                cameraStay.IsChecked = !ev.Return;
                EventEntityChooser(cameraFollow, EntityTarget.UnitTarget, ev.Kind == "Camera" ? ev.FollowEntity : 0, "Do not follow");
                EventEntityChooser(attackTarget, EntityTarget.AttackTarget, ev.Kind == "Order" && ev.Order == "Attack" ? ev.TargetEntity : 0, null);
                actionTribe.SelectedIndex = Math.Clamp(ev.Tribe, 0, 8);
                fromTribe.SelectedIndex = Math.Clamp(ev.FromTribe, 0, 7);
                otherTribe.SelectedIndex = Math.Clamp(ev.OtherTribe, 0, 7);
                relation.SelectedIndex = ev.Relation == "Enemy" ? 1 : 0;
                amount.Text = ev.Kind == "Food" ? ev.Amount.ToString() : "500";
                removeFood.IsChecked = ev.Remove;
                // lastActionUnits is blank while the unit-type chooser is filled, then set to the
                // kind whose list was filled. Roster offers types 1–13, ConvertUnits 1–25,
                // Ownership 0–39, and every other kind 0–25, with an all-units caption for the 0
                // entry.
                lastActionUnits = "";
                if (ev.Kind == "Roster") FillUnitTypeChoices(actionUnitType, 1, 13, ev.UnitType, null, true, false);
                else if (ev.Kind == "ConvertUnits") FillUnitTypeChoices(actionUnitType, 1, 25, ev.UnitType, null, false, false);
                else FillUnitTypeChoices(actionUnitType, 0, ev.Kind == "Ownership" ? (byte)39 : (byte)25, ev.UnitType,
                    ev.Kind == "Ownership" ? (Fix166Events.EventTips ? OwnershipAllUnits166 : "All units and buildings") : "All units and creatures", false, Fix166Events.EventTips && ev.Kind == "Ownership");
                // Only these five kinds are recorded; any other kind leaves the value empty.
                lastActionUnits = ev.Kind is "RemoveUnits" or "Order" or "Roster" or "Ownership" or "ConvertUnits" ? ev.Kind : "";
                // The asset is passed only when the action uses a custom unit; otherwise
                // Guid.Empty is passed for both the pack and the variant.
                CustomUnitChooser(actionAsset, ev.Kind != "ConvertUnits", ev.UsesCustomUnit ? ev.AssetPack : Guid.Empty, ev.UsesCustomUnit ? ev.AssetVariant : Guid.Empty, null);
                lastCustomAction = ev.Kind is "Spawn" or "RemoveUnits" or "ConvertUnits" ? ev.Kind : "";
                inRegion.IsChecked = ev.InRegion;
                actionEnabled.IsChecked = ev.Enabled;
                includeBuildings.IsChecked = ev.IncludeBuildings;
                // The box is ticked for every kind except LockControl, which follows ev.Letterbox.
                letterbox.IsChecked = ev.Kind != "LockControl" || ev.Letterbox;
                EventReferenceChooser(targetEvent, ev.Kind == "EventSwitch" ? ev.TargetEvent : Guid.Empty, true);
                EventEntityChooser(actionCounter, ev.Kind == CounterCaption ? ev.CounterIndex : 0);
                counterOp.SelectedIndex = ev.Kind == CounterCaption && ev.CounterOp == "Set" ? 1 : 0;
                actionCounterValue.Text = ev.Kind == CounterCaption ? ev.CounterValue.ToString(CultureInfo.InvariantCulture) : "1";
                // An audience not found in the list gives -1, which Math.Max turns into the first
                // entry.
                audience.SelectedIndex = ev.Kind == "Message" ? Math.Max(0, Array.IndexOf(Fix166Events.MessageAudiences, ev.To)) : 0;
                audienceTribe.SelectedIndex = Math.Clamp(ev.ToTribe, 0, 7);
                // Every translation box is written. It is blank unless a Message or Objective has
                // text under that box's key.
                foreach (var th in translationBoxes) th.Value.Text = (ev.Kind is "Message" or "Objective") && ev.Texts != null && ev.Texts.TryGetValue(th.Key, out var s) ? s : "";
                speaker.Text = ev.Kind == "Message" ? ev.Speaker ?? "" : "";
                portraitHash = ev.Kind == "Message" ? ev.Portrait : null;
                portraitAnim?.Load(ev);
                UpdatePortraitLabel();
                cameraTo.SelectedIndex = ev.Kind == "Camera" ? Math.Max(0, Array.IndexOf(CameraToValues, ev.To)) : 0;
                lockTribes.SelectedIndex = ev.Kind == "LockControl" ? Math.Max(0, Array.IndexOf(LockTribesValues, ev.Tribes)) : 0;
                EventEntityChooser(actionUnit, EntityTarget.UnitTarget, ev.Kind is "GiveItem" or "SetHealth" or "KillUnit" ? ev.TargetEntity : 0, null);
                // ItemType counts from 1, while the combo counts from 0: item 1 maps to index 0,
                // item 0 clamps to 0, and 30 or more clamps to 28.
                giveItem.SelectedIndex = ev.Kind == "GiveItem" ? Math.Clamp(ev.ItemType - 1, 0, 28) : 0;
                percent.Text = ev.Kind == "SetHealth" ? ev.Percent.ToString(CultureInfo.InvariantCulture) : "100";
                // A null Seconds becomes 0, and kinds other than Countdown show 120.
                countdownSeconds.Text = ev.Kind == "Countdown" ? ev.Seconds.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : "120";
                countdownLabel.Text = ev.Kind == "Countdown" ? ev.Text : "";
                objectiveClear.IsChecked = ev.Kind == "Objective" && ev.Clear;
            }
            /// <summary>
            /// Rebuilds the action list from the draft. actionBinding stays set throughout, so the
            /// selection changes it causes are ignored, and editingAction = -1 means no pending
            /// action edits get written back.
            /// </summary>
            internal void BindActions()
            {
                actionBinding = true;
                editingAction = -1;
                actionDirty = false;
                // A null draft gives a null ItemsSource, so the list is empty.
                events.ItemsSource = draft?.Events.Select((JurassicWar.Core.Maps.CustomMapFile.TriggerEvent ev, int index)
                    => new ListBoxItem { Content = ShownBlock172(new System.Windows.Controls.TextBlock { Text = ActionCaption(ev, index), TextWrapping = TextWrapping.Wrap }, true), HorizontalContentAlignment = HorizontalAlignment.Stretch, Tag = ev }).ToArray();
                var hasEvent = events.Items.Count > 0;
                foreach (var control in actionFields) control.IsEnabled = hasEvent;
                replaceEvent.IsEnabled = removeEvent.IsEnabled = moveUp.IsEnabled = moveDown.IsEnabled = duplicateAction.IsEnabled = hasEvent;
                // With no actions, the fields are disabled and reset through a blank Message. kind
                // is set to 0 again afterwards because LoadAction sets it to wherever "Message"
                // sits in Actions.
                if (!hasEvent)
                {
                    kind.SelectedIndex = 0;
                    text.Clear();
                    revealSeconds.Text = "0";
                    weather.SelectedIndex = 0;
                    cameraX.Text = cameraY.Text = "0";
                    cameraDuration.Text = "120";
                    sound.Text = "0";
                    spawnClass.Text = "1";
                    spawnOwner.Text = "0";
                    LoadAction(new JurassicWar.Core.Maps.CustomMapFile.TriggerEvent { Kind = "Message" });
                    kind.SelectedIndex = 0;
                }
                actionBinding = false;
                // BindAvailable runs after the flag is cleared.
                BindAvailable();
            }
            /// <summary>
            /// restoringBox blocks the re-entry caused when this handler puts the old selection
            /// back.
            /// </summary>
            internal void BoxSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (restoringBox) return;
                // If the pending draft no longer applies, the selection goes back to the draft's
                // own item. That setter raises this handler again, and the restoringBox flag makes
                // it return at once.
                if (!loading && dirty && draft != null && !ApplyDraft(false))
                {
                    restoringBox = true;
                    boxes.SelectedItem = boxes.Items.Cast<ListBoxItem>().FirstOrDefault(item => ((JurassicWar.Core.Maps.CustomMapFile.TriggerBox)item.Tag).Id == draft.Id);
                    restoringBox = false;
                    return;
                }
                var source = (boxes.SelectedItem as ListBoxItem)?.Tag as JurassicWar.Core.Maps.CustomMapFile.TriggerBox;
                // With no selection the form is cleared, except during a load.
                if (source is null) { if (!loading) Clear(); return; }
                // The map's stored box is preferred to the item's Tag, which may not be the object
                // now in the trigger list. The Tag is used only when the id is no longer found.
                var current = host._customMapInfo?.Triggers?.FirstOrDefault((JurassicWar.Core.Maps.CustomMapFile.TriggerBox t) => t.Id == source.Id);
                if (current == null) current = source;
                Load(current);
            }
            internal void Clear()
            {
                // loading is held while BindActions runs, so the handlers that check it do not
                // treat the reset as a user change.
                loading = true; draft = null; dirty = false; actionDirty = false; name.Clear(); coords.Clear(); BindActions();
                loading = false; panel.IsEnabled = duplicateBox.IsEnabled = removeBox.IsEnabled = save.IsEnabled = discardDraft.IsEnabled = false;
                feedback.Text = "Choose or create an event to edit its condition and actions."; RefreshEventPosition();
            }
            internal void Load(JurassicWar.Core.Maps.CustomMapFile.TriggerBox source)
            {
                loading = true; panel.IsEnabled = duplicateBox.IsEnabled = removeBox.IsEnabled = save.IsEnabled = discardDraft.IsEnabled = true;
                // The JSON round trip makes a deep copy, so edits to the draft leave the map's box
                // alone until they are applied.
                draft = JsonSerializer.Deserialize<JurassicWar.Core.Maps.CustomMapFile.TriggerBox>(JsonSerializer.Serialize(source));
                name.Text = draft.Name; coords.Text = $"{draft.X}, {draft.Y}, {draft.Width}, {draft.Height}"; owner.SelectedIndex = draft.Owner;
                units.Text = draft.RequiredUnits.ToString(); buildings.Text = draft.RequiredBuildings.ToString(); once.IsChecked = draft.Once; afterSeconds.Text = draft.AfterSeconds.ToString();
                // An activation missing from Conditions gives -1, which leaves the combo with no
                // selection.
                activation.SelectedIndex = Array.IndexOf(EventWorkflowModel.Conditions, draft.Activation);
                buildingType.Text = draft.BuildingType.ToString(); requiredCount.Text = draft.RequiredCount.ToString();
                lastConditionTargets = "";
                EventEntityChooser(conditionTarget,
                    draft.Activation is "UnitKilled" or "UnitInRegion" ? EntityTarget.UnitTarget : EntityTarget.BuildingTarget,
                    draft.TargetEntity, null);
                // Records which kind of target list the chooser was filled with: "unit",
                // "building" or empty.
                lastConditionTargets = draft.Activation is "UnitKilled" or "UnitInRegion" ? "unit"
                        : (draft.Activation is "BuildingDestroyed" or "BuildingCaptured" ? "building" : "");
                // UnitLevel and FewerUnits start the unit-type range at 0, which adds the "Any
                // unit of the tribe" entry; other conditions start at 1.
                FillUnitTypeChoices(conditionUnitType, draft.Activation is "UnitLevel" or "FewerUnits" ? 0 : 1, 13, draft.UnitType, "Any unit of the tribe", false, false);
                lastUnitCondition = draft.Activation is "UnitCount" or "UnitLevel" or "FewerUnits" ? draft.Activation : "";
                // RequiredCount shows here only for count conditions, and the default is 5
                // otherwise.
                unitCount.Text = draft.Activation is "UnitCount" or "FewerUnits" ? draft.RequiredCount.ToString() : "5";
                if (draft.Activation == "BuildingsInRegion") { buildingType.Text = draft.BuildingType.ToString(); requiredCount.Text = draft.RequiredCount.ToString(); }
                stat.SelectedIndex = Math.Max(0, Array.IndexOf(EventWorkflowModel.StatLabels, draft.Stat));
                requiredValue.Text = draft.Activation == "UnitLevel" ? draft.RequiredValue.ToString() : "100";
                EventReferenceChooser(sourceEvent, draft.Activation == "EventFired" ? draft.SourceEvent : Guid.Empty, false);
                delaySeconds.Text = draft.Activation == "EventFired" ? draft.AfterSeconds.ToString() : "5";
                enabledAtStart.IsChecked = draft.Enabled;
                CustomUnitChooser(conditionAsset, draft.Activation != "CustomUnitsDestroyed", draft.UsesCustomUnit ? draft.AssetPack : Guid.Empty, draft.UsesCustomUnit ? draft.AssetVariant : Guid.Empty, CustomUnitFilter(draft.Activation));
                lastCustomCondition = draft.Activation is "UnitKilled" or "UnitCount" or "UnitLevel" or "CustomUnitsDestroyed" ? draft.Activation : "";
                conditionTribe.SelectedIndex = Math.Clamp(draft.Tribe, 0, 8);
                itemType.SelectedIndex = draft.Activation == "ItemPickedUp" ? Math.Clamp(draft.ItemType, 0, 29) : 0;
                itemInRegion.IsChecked = draft.Activation == "ItemPickedUp" && draft.InRegion;
                EventEntityChooser(conditionCounter, draft.Activation == CounterCaption ? draft.CounterIndex : 0);
                // The compare combo and value box are shared by the counter and Food conditions.
                // An unknown Compare falls back to index 0.
                compare.SelectedIndex = draft.Activation == CounterCaption || draft.Activation == "Food" ? Math.Max(0, Array.IndexOf(Fix166Events.CounterCompares, draft.Compare)) : 0;
                conditionCounterValue.Text = draft.Activation == CounterCaption || draft.Activation == "Food" ? draft.CounterValue.ToString(CultureInfo.InvariantCulture) : "1";
                BindActions();
                // actionBinding is already false and editingAction is -1 here, so selecting the
                // first action runs ActionSelectionChanged and loads that action into the form.
                if (events.Items.Count > 0) events.SelectedIndex = 0;
                // dirty is reset only after every control is filled, so the draft starts out
                // unedited.
                loading = false; dirty = false;
                feedback.Text = Fix172EditorText.EventText
                    ? EventWorkflowModel.ShownFormat("WHEN {0} → THEN {1} action(s). Save the map to keep events on disk.", new object[] { EventWorkflowModel.ConditionSummaryShown(draft, host._customMapInfo?.Triggers), draft.Events.Count })
                    : $"WHEN {EventWorkflowModel.ConditionSummaryIn(draft, host._customMapInfo?.Triggers)} → THEN {draft.Events.Count} action(s). Save the map to keep events on disk.";
                RefreshEventPosition(); UpdateMessageHelper();
            }
            /// <summary>
            /// Reloads the stored copy of the draft's box. If the box's id has left the map, the
            /// draft is kept.
            /// </summary>
            internal void DiscardClicked(object sender, RoutedEventArgs e)
            {
                if (draft == null) { return; }
                var current = host._customMapInfo?.Triggers?.FirstOrDefault((JurassicWar.Core.Maps.CustomMapFile.TriggerBox t) => t.Id == draft.Id);
                if (current == null) { return; }
                // The action history belongs to the discarded draft, as it does when another event is chosen.
                ClearActionUndo(sender, null);
                Load(current); feedback.Text = "Unapplied event changes discarded.";
            }
            internal void ActionSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Ignores the selection changes made by BindActions or by the revert below.
                if (actionBinding) return;
                // Apply pending form edits to the outgoing action before
                // switching; if they no longer validate, stay put instead.
                if (actionDirty && editingAction >= 0 && draft != null && editingAction < draft.Events.Count)
                {
                    // BuildAction(false) returns null when the form does not validate. The user
                    // then stays on the current action, and its edits remain in the form.
                    var pending = BuildAction(false);
                    if (pending == null)
                    {
                        // Keep the selection.
                        actionBinding = true;
                        // Putting the old index back raises this handler again, which returns at
                        // once because actionBinding is set.
                        events.SelectedIndex = editingAction;
                        actionBinding = false;
                        return;
                    }
                    ReplaceActionItem(editingAction, pending);
                }
                // No selection means no action is being edited, so the pending edits are dropped.
                if (!((events.SelectedItem as ListBoxItem)?.Tag is JurassicWar.Core.Maps.CustomMapFile.TriggerEvent ev)) { editingAction = -1; actionDirty = false; return; }
                // editingAction records which action the form now holds, so the next switch knows
                // where to write edits back.
                editingAction = events.SelectedIndex; actionBinding = true; LoadAction(ev); actionBinding = false; actionDirty = false; BindAvailable();
            }
        }
        #endregion
    }
}
