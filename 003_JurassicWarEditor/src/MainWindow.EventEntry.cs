using System.Globalization;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using static JurassicWar.Core.Maps.CustomMapFile;
using static JurassicWar.Core.Maps.WorldRules;
using Wpf = System.Windows;
using System.Windows;
using Controls = System.Windows.Controls;

namespace JurassicWar.Editor;

/// <summary>The walk from what the author chose in the inspector to the event it becomes.
/// Every field is validated first and assigned only afterwards, so a refused form never
/// leaves the event half updated.</summary>
public partial class MainWindow
{
    // The event editor's own handlers: members of its one class, reaching the window through host.
    private sealed partial class EventEditor
    {
        // ====================================================================================
        //                                       &ENTRY
        // ====================================================================================

        /// <summary>Apply the editor's condition/action draft without writing to disk.</summary>
        private bool CommitDraft(CustomMapFile.TriggerBox target)
        {
            string condition = SelectedCondition();
            // The selected mode is the source of truth. An inactive area is stored as defaults so
            // a Timer trigger never carries the area's counts.
            string units = condition == "Area" ? this.units.Text : "0";
            string buildings = condition == "Area" ? this.buildings.Text : "0";
            // Only Timer and EventFired read a delay field. Every other kind stores 60, which passes
            // the check below.
            string afterSeconds = condition == "Timer" ? this.afterSeconds.Text
                : condition == "EventFired" ? delaySeconds.Text : "60";
            // 27 lies inside the accepted 26 to 39 range, so conditions that do not use a building
            // type never fail on it.
            string buildingType = !(condition == "BuildingCount" || condition == "BuildingsInRegion") ? "27" : this.buildingType.Text;
            string requiredCount = condition == "BuildingCount" || condition == "BuildingsInRegion" ? this.requiredCount.Text
                : (condition == "UnitCount" || condition == "FewerUnits") ? unitCount.Text : "1";

            // Parse while validating, then assign only after every rule passes. This avoids
            // half-updating the selected box during live form refreshes.
            int[] bounds = EventNeedsRegion(condition, target.Events.Select(e => e.UsesRegion)) || UsesItemRegion(condition)
                ? coords.Text.Split(',').Select(p => int.TryParse(p.Trim(), out var n) ? n : -1).ToArray()
                : [0, 0, 1, 1];
            // A part that is not a number becomes -1 and is refused. The edge checks are written as
            // subtractions, so x plus width cannot overflow. Example: on a 10 wide map "8, 2, 3, 1" is
            // refused, because 8 > 10 - 3. The delay may be 0 only for EventFired, and never more than
            // 86400 seconds (24 hours).
            if (bounds.Length != 4 || bounds[0] < 0 || bounds[1] < 0 || bounds[2] < 1 || bounds[3] < 1 ||
                bounds[2] > host._currentMap.Width || bounds[3] > host._currentMap.Height ||
                bounds[0] > host._currentMap.Width - bounds[2] || bounds[1] > host._currentMap.Height - bounds[3] ||
                !int.TryParse(units, out int requiredUnits) || requiredUnits < 0 || requiredUnits > 20 ||
                !int.TryParse(buildings, out int requiredBuildings) || requiredBuildings < 0 || requiredBuildings > 20 ||
                condition == "Area" && requiredUnits + requiredBuildings == 0 ||
                owner.SelectedIndex < 0 || !int.TryParse(buildingType, out int building) || building is < 26 or > 39 ||
                !int.TryParse(afterSeconds, out int delay) || delay is < 0 or > 86400 ||
                condition != "EventFired" && delay < 1 ||
                !int.TryParse(requiredCount, out int countNeeded) || countNeeded < 1 || countNeeded > 200)
                return false;
            // The length is checked on the untrimmed text, but the name is stored trimmed.
            if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Length > 64 ||
                target.Events.Count < 1 || target.Events.Count > MaxEventActions())
                return false;
            // Destruction, capture and entry conditions all name the building that is watched;
            // zero would silently watch nothing.
            if ((condition == "BuildingDestroyed" || condition == "UnitKilled" ||
                    condition == "BuildingCaptured" || condition == "UnitInRegion") &&
                SelectedEntitySlot(conditionTarget) <= 0)
                return false;
            // Count and level conditions name the unit class that is watched. Zero would
            // silently watch nothing at all.
            if ((condition == "UnitCount" || condition == "UnitLevel" ||
                    condition == "FewerUnits") && conditionUnitType.SelectedItem is null)
                return false;
            // The comparison and a non-negative threshold inside the counter's range.
            if (condition == "Food" &&
                (compare.SelectedIndex < 0 || !int.TryParse(conditionCounterValue.Text.Trim(), out int foodThreshold) ||
                    foodThreshold is < 0 or > 1000000))
                return false;
            // Level keeps 1 for other kinds. Its ceiling comes from the chosen stat, and no selection
            // counts as the first stat.
            int level = 1;
            if (condition == "UnitLevel" &&
                (!int.TryParse(requiredValue.Text, out level) || level < 1 || level > CustomMapFile.LevelStats[Math.Max(0, stat.SelectedIndex)].Item2))
                return false;
            // Firing another event waits on a slot that is actually filled.
            if (condition == "EventFired" && SelectedReferenceId(sourceEvent) == Guid.Empty)
                return false;
            // The asset drives the meaning of the unit level below, so it must remain saved with this event.
            CustomUnitChoice? condAsset = SelectedCustomUnit(conditionAsset);
            // Destroying custom units needs both the asset and the tribe that is watched.
            if (condition == "CustomUnitsDestroyed" && (condAsset is null || conditionTribe.SelectedIndex < 0))
                return false;
            // An item pickup needs to know which item is meant.
            if (condition == "ItemPickedUp" && itemType.SelectedItem is not EventEntityChoice)
                return false;
            // Counters accept signed values from -1,000,000 to 1,000,000. Food only accepts values
            // from 0 up. The counter must be one of the map's, as for a counter action: the
            // "[Missing counter]" entry a map without counters shows is slot 0.
            int counterValue = 1;
            if (condition == CounterCaption &&
                (conditionCounter.SelectedItem is not EventEntityChoice slot || slot.Slot < 0 || slot.Slot >= (host._customMapInfo?.Counters?.Count ?? 0) || compare.SelectedIndex < 0 ||
                    !int.TryParse(conditionCounterValue.Text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out counterValue) ||
                    counterValue is < -Fix166Events.CounterLimit or > Fix166Events.CounterLimit))
                return false;

            // Commit only after every field validates, so a failed Save cannot apply
            // half of the form: the draft stays a copy and the selected box is never
            // rewritten by a partial update.
            target.AfterSeconds = delay;
            target.Name = name.Text.Trim();
            target.X = bounds[0]; target.Y = bounds[1]; target.Width = bounds[2]; target.Height = bounds[3];
            target.Owner = owner.SelectedIndex;
            target.RequiredUnits = requiredUnits;
            target.RequiredBuildings = requiredBuildings;
            // When the condition requires it, the event fires once even if the checkbox is clear.
            target.Once = once.IsChecked == true || CustomMapFile.ActivationRequiresOnce(condition, true);
            target.Activation = condition;
            target.BuildingType = building;
            target.RequiredCount = countNeeded;
            // Kinds that do not name a target store 0, so a slot from an earlier kind cannot linger.
            target.TargetEntity = condition == "BuildingDestroyed" || condition == "UnitKilled" ||
                    condition == "BuildingCaptured" || condition == "UnitInRegion"
                ? SelectedEntitySlot(conditionTarget) : 0;
            target.UnitType = condition == "UnitCount" || condition == "UnitLevel" ||
                    condition == "FewerUnits"
                ? SelectedEntitySlot(conditionUnitType) : 0;
            target.Stat = condition == "UnitLevel"
                ? EventWorkflowModel.StatLabels[Math.Max(0, stat.SelectedIndex)] : "Experience";
            target.RequiredValue = condition == "UnitLevel" ? level : 1;
            target.SourceEvent = condition == "EventFired" ? SelectedReferenceId(sourceEvent) : Guid.Empty;
            target.Enabled = enabledAtStart.IsChecked == true;
            // The asset the count and level conditions are measured against.
            bool countsAsset = condition == "UnitKilled" || condition == "UnitCount" || condition == "UnitLevel" || condition == "CustomUnitsDestroyed";
            // The asset is kept only for the four counting kinds. Every other kind stores empty GUIDs.
            target.AssetPack = countsAsset && condAsset is not null ? condAsset.Pack : Guid.Empty;
            target.AssetVariant = countsAsset && condAsset is not null ? condAsset.Variant : Guid.Empty;
            target.Tribe = condition == "CustomUnitsDestroyed" ? Math.Clamp(conditionTribe.SelectedIndex, 0, 8) : 0;
            // A level counts types: remember which type the chosen shape was cut for.
            if (countsAsset && condAsset is not null && condAsset.Template > 0 &&
                (condition == "UnitCount" || (condition == "UnitLevel" && target.UnitType != 0)))
            {
                // The asset's template overrides the type picked in the combo. For UnitLevel this
                // happens only when a type was picked.
                target.UnitType = condAsset.Template;
            }
            target.ItemType = condition == "ItemPickedUp" ? SelectedEntitySlot(itemType) : 0;
            target.InRegion = condition == "ItemPickedUp" && itemInRegion.IsChecked == true;
            target.CounterIndex = condition == CounterCaption ? SelectedEntitySlot(conditionCounter) : 0;
            // The compare index was checked to be non-negative above for both Counter and Food, so the
            // lookup stays in range.
            target.Compare = condition == CounterCaption || condition == "Food" ? Fix166Events.CounterCompares[compare.SelectedIndex] : "AtLeast";
            target.CounterValue = condition == CounterCaption ? counterValue : condition == "Food" && int.TryParse(conditionCounterValue.Text.Trim(), out int foodValue) ? foodValue : 1;
            return true;
        }

        /// <summary>Whether the inspector holds a draft with unsaved changes.</summary>
        private bool HasUnsavedDraft() => dirty && draft is not null;

        /// <summary>A validated copy of the unsaved draft, including an open action, or null when
        /// there is nothing unsaved or the form does not validate. The draft itself is untouched.</summary>
        private CustomMapFile.TriggerBox? CommittedDraftCopy()
        {
            if (!dirty || draft is null)
                return null;
            // Validation runs on a copy, so a refusal leaves the draft exactly as it was.
            CustomMapFile.TriggerBox copy = WorldRules.Copy(draft);
            if (actionDirty && editingAction >= 0 && editingAction < copy.Events.Count)
            {
                // An open action that does not validate refuses the whole copy.
                if (BuildAction(true) is not { } edited)
                    return null;
                copy.Events[editingAction] = edited;
            }
            if (!CommitDraft(copy))
                return null;
            return copy;
        }

        /// <summary>The event dialog closed: forget the recovery draft and end any map pick.</summary>
        private void EventDialog_Closed(object? sender, EventArgs e)
        {
            host._pendingTriggerRecoveryDraft = null;
            host._hasPendingTriggerRecoveryDraft = null;
            // The callback of a pick still in progress writes into this dialog's fields, so the pick
            // ends here.
            host.CancelEventMapPick(false);
        }
    }
}
