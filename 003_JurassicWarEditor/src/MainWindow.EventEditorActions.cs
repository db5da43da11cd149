/*
 * Turns the action form of the event editor into trigger actions and keeps the draft event's
 * action list in step with it. BuildAction reads the control that matches the selected action kind
 * and runs its checks in order. The first failed check returns through context.Fail, and callers
 * treat a null result as a rejected form; otherwise it builds a CustomMapFile.TriggerEvent. The
 * add, apply, remove, move and duplicate handlers edit draft.Events. Before changing the list,
 * add, move and duplicate first commit any pending edit through CommitPendingAction, and every
 * handler calls RememberActions. Each then calls BindActions and DraftChanged and selects the
 * affected row again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private sealed partial class EventEditor
    {
        /// <summary>
        /// A kind's fields are read only when the selected kind matches, so a bad value in a hidden
        /// control does not block another kind. The quiet flag is only passed on to the context.
        /// </summary>
        internal Core.Maps.CustomMapFile.TriggerEvent? BuildAction(bool quiet = false)
        {
            var context = new EventReadContext { editorState = this }; context.quiet = quiet;
            string kind = SelectedAction();
            // Accepts 0 or 1 to 86400. For example, "90" passes, while "-1" or "abc" fails.
            if (kind == "RevealFog" && (!int.TryParse(revealSeconds.Text, out var seconds) || seconds is < 0 or > 86400)) return context.Fail("Choose 0 for permanent visibility, or 1–86400 game seconds.", "Invalid reveal duration");
            // Message text must be 1 to 80 characters, each from 32 to 126, so whitespace-only
            // text, tabs and non-ASCII letters all fail.
            if (kind == "Message" && (string.IsNullOrWhiteSpace(text.Text) || text.Text.Length > 80 || text.Text.Any(c => c is < (char)32 or > (char)126))) return context.Fail("Messages need 1-80 printable English ASCII characters.", MessageSecondsProblemTitle);
            // wide stays null unless the 1.64 format is on and the seconds box is non-blank; it
            // later becomes ev.Seconds.
            int? wide=null;
            if (kind=="Message" && Fix164.Formats164 && messageSeconds.Text.Trim().Length>0)
            {
                if (!int.TryParse(messageSeconds.Text.Trim(),out int value) || value<1 || value>60) return context.Fail(MessageSecondsProblem,MessageSecondsProblemTitle); wide=value;
            }
            // Short-circuiting means the map bounds are read only after X and Y parse. A tile is
            // valid from 0 to Width-1 and from 0 to Height-1.
            if (kind == "Camera" && (!int.TryParse(cameraX.Text, out var mapX) || !int.TryParse(cameraY.Text, out var mapY) || !int.TryParse(cameraDuration.Text, out var duration) || mapX < 0 || mapY < 0 || mapX >= host._currentMap!.Width || mapY >= host._currentMap.Height || !IsTriggerCameraDuration(duration))) return context.Fail("Choose a camera tile inside this map and a duration of 30-1000 ticks.", "Invalid camera event");
            if (kind == "Sound" && (!int.TryParse(sound.Text, out var resource) || resource is < 0 or > 107)) return context.Fail("Choose a sound resource from 0 to 107.", "Invalid sound event");
            // The != between the two bools pairs classes 14 and up with owner 8 and classes 1 to
            // 13 with owners 0 to 7. For example, class 14 with owner 3 gives true != false and
            // fails. Class 11 skips the terrain Clear test. The spawn also needs either a class
            // prototype on the map or a chosen custom unit whose variant has one.
            if (kind == "Spawn" && (!int.TryParse(cameraX.Text, out var spawnX) || !int.TryParse(cameraY.Text, out var spawnY) || spawnX<0||spawnY<0||spawnX>=host._currentMap!.Width||spawnY>=host._currentMap.Height || !int.TryParse(spawnClass.Text, out var cls) || cls is < 1 or > 25 || !int.TryParse(spawnOwner.Text, out var owner) || owner is < 0 or > 8 || (cls >= 14 != (owner == 8)) || (cls != 11 && !this.host.TerrainRules().Clear(host._currentMap!, spawnX, spawnY)) || (!host.HasTriggerSpawnPrototype(cls) && (SelectedCustomUnit(actionAsset) is not { } chosen || !host.HasTriggerVariantPrototype(cls, chosen.Variant))))) return context.Fail(Fix166Events.EventChecks ? DescribeSpawnProblem() : "Choose a walkable target tile and valid class (flying units can cross impassable ground). Place one original unit of that class on this map before adding its spawn event; wildlife uses owner 8 and copies a wild creature (Tribe and Controller 8), never one given to a tribe.", "Invalid spawn event");
            int counterValue = 0;
            // The counter value is parsed with the invariant culture and an optional leading sign,
            // so "-5" and "+5" both parse. The slot must index an existing counter; with no
            // counters list the upper bound is 0 and every slot fails.
            if (kind == CounterCaption && (actionCounter.SelectedItem is not EventEntityChoice targetCounter || targetCounter.Slot < 0 || targetCounter.Slot >= (host._customMapInfo?.Counters?.Count ?? 0) || !int.TryParse(actionCounterValue.Text.Trim(),System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out counterValue) || counterValue is < -Fix166Events.CounterLimit or > Fix166Events.CounterLimit)) return context.Fail(CounterActionProblem, CounterProblemTitle);
            // countdownMinutes defaults to 100 so that SetHealth overwrites it. countdownTime
            // stays 0 except for Countdown.
            int actionUnitValue=SelectedEntitySlot(actionUnit),countdownMinutes=100,countdownTime=0;
            // The unit must be living in the current map. GiveItem also requires the OB value at
            // slot*96 to be from 1 to 8.
            if ((kind == "GiveItem" || kind=="SetHealth" || kind == "KillUnit") && (host._currentMap is null || !CustomMapFile.IsLivingTarget(host._currentMap.GI, host._currentMap.OB, actionUnitValue, CustomMapFile.EntityTarget.Unit) || (kind=="GiveItem" && host._currentMap.OB[actionUnitValue * 96] is < 1 or > 8))) return context.Fail(kind == "GiveItem" ? GiveItemProblem : ActionUnitProblem, ActionUnitProblemTitle);
            // For SetHealth, countdownMinutes holds the percent (1 to 100) and is stored
            // as ev.Percent below. For other kinds it keeps its 100 default unused.
            if (kind=="SetHealth" && (!int.TryParse(percent.Text.Trim(), out countdownMinutes) || countdownMinutes < 1 || countdownMinutes > 100)) return context.Fail(PercentProblem, ActionUnitProblemTitle);
            // The countdown label may be empty but is limited to 24 printable ASCII characters.
            if (kind == "Countdown" && (!int.TryParse(countdownSeconds.Text.Trim(), out countdownTime) || countdownTime is < 0 or > 86400 || countdownLabel.Text.Length>24 || countdownLabel.Text.Any(c => c is < (char)32 or > (char)126))) return context.Fail(CountdownProblem, CountdownProblemTitle);
            // Clearing an objective skips the text rule, because a cleared objective stores no
            // text.
            if (kind=="Objective" && objectiveClear.IsChecked is not true && (string.IsNullOrWhiteSpace(text.Text) || text.Text.Length>80 || text.Text.Any(c => c is < (char)32 or > (char)126))) return context.Fail(ObjectiveProblem,ObjectiveProblemTitle);
            // && binds tighter than ||, so each half requires Message and the 1.66 format. An
            // empty speaker passes; one longer than 24 characters or containing a control
            // character fails.
            if (kind == "Message" && Fix166Events.Formats166 && speaker.Text.Length > 24 || (kind == "Message" && Fix166Events.Formats166 && speaker.Text.Any(char.IsControl))) return context.Fail(SpeakerProblem, MessageSecondsProblemTitle);
            // Translations are collected only for a Message or a non-clearing Objective under the
            // 1.66 format. Boxes left empty are dropped.
            Dictionary<string, string> translations=(kind=="Message"||kind=="Objective")&&Fix166Events.Formats166&&(kind!="Objective"||objectiveClear.IsChecked is not true)
                ? translationBoxes.Where(p=>p.Value.Text.Length>0).ToDictionary(p=>p.Key,p=>p.Value.Text) : new Dictionary<string,string>();
            // Translations allow any non-control character, unlike the ASCII-only main text, but
            // keep the 80-character limit.
            if (translations.Values.Any(v=>v.Length>80||v.Any(char.IsControl))) return context.Fail(TranslationProblem,MessageSecondsProblemTitle);
            // An unselected tribe (index -1) becomes 0. Kinds that need a real tribe reject
            // indices above 7 below.
            int tribe = Math.Max(0, actionTribe.SelectedIndex), unitType = SelectedEntitySlot(actionUnitType);
            CustomUnitChoice? customChoice = kind == "Spawn" || kind == "RemoveUnits" || kind == "ConvertUnits" ? SelectedCustomUnit(actionAsset) : null;
            // Types below 14 need a tribe index below 8 and types 14 to 25 need 8 or above. For
            // example, type 15 with tribe 2 gives false != true and fails.
            if (kind == "ConvertUnits" && (customChoice is null || unitType is < 1 or > 25 || (unitType < 14) != (tribe < 8))) return context.Fail("Choose the custom unit, the unit type it turns into that custom unit, and its tribe (wildlife for creatures 14-25, a tribe for units 1-13).", "Invalid conversion");
            // A custom unit with a positive Template must match the spawn class or the action's
            // unit type. For Remove units, type 0 is also accepted.
            if (customChoice is not null && customChoice.Template > 0 && (kind=="Spawn"&&int.TryParse(spawnClass.Text,out int spawnUnitClass)&&spawnUnitClass!=customChoice.Template||kind=="ConvertUnits"&&unitType!=customChoice.Template||(kind=="RemoveUnits"&&unitType!=0&&unitType!=customChoice.Template))) return context.Fail("The custom unit must have the unit type of this action (for Remove units also All units).", "Invalid custom unit");
            int food = 0, targetX = 0, targetY = 0;
            if (kind == "Food" && (tribe > 7 || !int.TryParse(amount.Text, out food) || food is < 1 or > 1000000)) return context.Fail("Choose a tribe (not wildlife) and 1-1000000 food.", "Invalid food action");
            if (kind == "Defeat" && tribe > 7) return context.Fail(DefeatTribeProblem, DefeatTribeProblemTitle);
            // Only non-attack modes (any index other than 1) need a destination; targetX and
            // targetY stay 0 for an attack order.
            if (kind == "Order" && orderMode.SelectedIndex != 1 && (!int.TryParse(cameraX.Text, out targetX) || !int.TryParse(cameraY.Text, out targetY) || targetX < 0 || targetY < 0 || targetX >= host._currentMap!.Width || targetY >= host._currentMap.Height)) return context.Fail("Choose a destination tile inside this map.", "Invalid order");
            if (kind == "Order" && orderMode.SelectedIndex == 1 && !CustomMapFile.IsLivingTarget(host._currentMap!.GI, host._currentMap.OB, SelectedEntitySlot(attackTarget), CustomMapFile.EntityTarget.AttackTarget)) return context.Fail("Choose a living unit, creature or building of this map to attack.", "Invalid order");
            // Trainable types are 1 to 3 and 5 to 13, so 4 and the creature types fail.
            if (kind == "Roster" && (tribe > 7 || unitType is not ((>= 5 and <= 13) or (>= 1 and <= 3)))) return context.Fail("Choose a tribe (not wildlife) and a unit type it can train.", "Invalid training action");
            if (kind == "Diplomacy" && (tribe > 7 || otherTribe.SelectedIndex < 0 || tribe == otherTribe.SelectedIndex)) return context.Fail("Choose two different tribes (wildlife is never allied).", "Invalid diplomacy action");
            // The assignment stores the picked Guid in context before IsSwitched scans the triggers with
            // it. Guid.Empty or no matching trigger rejects the action.
            if (kind == "EventSwitch" && ((context.switched = SelectedReferenceId(targetEvent)) == Guid.Empty || (host._customMapInfo?.Triggers?.Any(context.IsSwitched)!=true))) return context.Fail("Choose the event to switch.", "Invalid switch action");
            if (kind == "Ownership" && (tribe > 7 || fromTribe.SelectedIndex < 0 || tribe == fromTribe.SelectedIndex)) return context.Fail("Choose the tribe that loses the units and a different new owner (wildlife never changes owner).", "Invalid owner change");
            // A follow slot of 0, or no choice at all, means no follow. Any positive slot must be
            // a living unit.
            if (kind == "Camera" && this.cameraFollow.SelectedItem is EventEntityChoice follow && follow.Slot > 0 && !CustomMapFile.IsLivingTarget(host._currentMap!.GI, host._currentMap.OB, follow.Slot, CustomMapFile.EntityTarget.Unit)) return context.Fail("The camera can follow only a living unit or creature of this map.", "Invalid camera event");
            // The int.Parse calls reread text that the checks above already parsed for that kind.
            // Duration defaults to 120 outside Camera.
            var ev = new CustomMapFile.TriggerEvent { Kind = kind, Text = kind=="Message" ? text.Text : "", Weather = kind == "Weather" ? weather.SelectedIndex : 0, X = kind == "Camera" || kind == "Spawn" ? int.Parse(cameraX.Text) : kind == "Order" && orderMode.SelectedIndex != 1 ? targetX : 0, Y = kind == "Camera" || kind == "Spawn" ? int.Parse(cameraY.Text) : kind == "Order" && orderMode.SelectedIndex != 1 ? targetY : 0, Duration = kind == "Camera" ? int.Parse(cameraDuration.Text) : 120, RevealSeconds = kind == "RevealFog" ? int.Parse(revealSeconds.Text) : 0, Sound = kind == "Sound" ? int.Parse(sound.Text) : 0, SpawnClass = kind == "Spawn" ? int.Parse(spawnClass.Text) : 0, SpawnOwner = kind == "Spawn" ? int.Parse(spawnOwner.Text) : 0, Seconds = wide };
            switch (kind)
            {
                // Return is true when "stay" is unchecked. The target index is clamped to 0 to 2,
                // so -1 maps to the first value.
                case "Camera": ev.Return = this.cameraStay.IsChecked != true; ev.FollowEntity = SelectedEntitySlot(cameraFollow); if (Fix166Events.Formats166) ev.To=CameraToValues[Math.Clamp(cameraTo.SelectedIndex,0,2)]; break;
                case "Food": ev.Tribe = tribe; ev.Amount = food; ev.Remove = removeFood.IsChecked == true; break;
                case "RemoveUnits": ev.Tribe = tribe; ev.UnitType = unitType; ev.InRegion = inRegion.IsChecked == true; break;
                // TargetEntity is kept only for an Attack order; a move order stores 0.
                case "Order": ev.Tribe = tribe; ev.UnitType = unitType; ev.InRegion = inRegion.IsChecked == true; ev.Order = EventWorkflowModel.OrderModes[Math.Clamp(orderMode.SelectedIndex, 0, 1)]; ev.TargetEntity = ev.Order == "Attack" ? SelectedEntitySlot(attackTarget) : 0; break;
                case "Roster": ev.Tribe = tribe; ev.UnitType = unitType; ev.Enabled = actionEnabled.IsChecked == true; break;
                case "Diplomacy": ev.Tribe = tribe; ev.OtherTribe = otherTribe.SelectedIndex; ev.Relation = EventWorkflowModel.Relations[Math.Clamp(relation.SelectedIndex, 0, 1)]; break;
                case "EventSwitch": ev.TargetEvent = SelectedReferenceId(targetEvent); ev.Enabled = actionEnabled.IsChecked == true; break;
                case "Ownership": ev.Tribe = tribe; ev.FromTribe = fromTribe.SelectedIndex; ev.UnitType = unitType; ev.IncludeBuildings = includeBuildings.IsChecked == true; break;
                case "LockControl": ev.Letterbox = letterbox.IsChecked==true; if (Fix166Events.Formats166) ev.Tribes=LockTribesValues[Math.Clamp(lockTribes.SelectedIndex,0,2)]; break;
                case "ConvertUnits": ev.Tribe = tribe; ev.UnitType = unitType; break;
                case "Defeat": ev.Tribe = tribe; break;
                case CounterCaption: ev.CounterIndex=SelectedEntitySlot(actionCounter); ev.CounterOp=Fix166Events.CounterOps[Math.Clamp(counterOp.SelectedIndex,0,1)]; ev.CounterValue=counterValue; break;
                // Audience is clamped to 0 to 3. ToTribe is set only for the "Tribe" audience and
                // clamped to 0 to 7. Empty translations and an empty speaker are stored as null.
                case "Message": if (Fix166Events.Formats166) { ev.To=Fix166Events.MessageAudiences[Math.Clamp(audience.SelectedIndex,0,3)]; ev.ToTribe=ev.To=="Tribe"?Math.Clamp(audienceTribe.SelectedIndex,0,7):0; ev.Texts=translations.Count>0?translations:null; ev.Speaker=speaker.Text.Length>0?speaker.Text:null;ev.Portrait=portraitHash;portraitAnim?.Store(ev); } break;
                case "GiveItem": ev.TargetEntity=actionUnitValue;ev.ItemType=SelectedEntitySlot(giveItem); break;
                // Percent comes from countdownMinutes, which was parsed and checked from the
                // percent box above.
                case "SetHealth": ev.TargetEntity=actionUnitValue;ev.Percent=countdownMinutes; break;
                case "KillUnit": ev.TargetEntity=actionUnitValue; break;
                case "Music": ev.Track="Next"; break;
                // Countdown replaces Seconds, which was null for this kind, with the checked
                // countdown time.
                case "Countdown": ev.Seconds=countdownTime;ev.Text=countdownLabel.Text; break;
                // A cleared objective stores empty text and null translations, even if boxes still
                // hold text.
                case "Objective": ev.Clear=objectiveClear.IsChecked==true; ev.Text=ev.Clear?"":text.Text; ev.Texts=!ev.Clear&&translations.Count>0?translations:null; break;
            }
            // Stamping the pack and variant applies only to Spawn, RemoveUnits and ConvertUnits,
            // the kinds that read customChoice.
            if (customChoice is not null) { ev.AssetPack = customChoice.Pack; ev.AssetVariant = customChoice.Variant; }
            return ev;
        }
        /// <summary>
        /// Repeats the spawn checks in BuildAction's order: tile, then class and owner pairing,
        /// then terrain (class 11 is exempt). If all of these pass, it returns SpawnNoExample,
        /// which covers the missing prototype case.
        /// </summary>
        internal string DescribeSpawnProblem()
        {
            return !int.TryParse(cameraX.Text, out var mapX) || !int.TryParse(cameraY.Text, out var mapY) || mapX < 0 || mapY < 0 || mapX >= host._currentMap!.Width || mapY >= host._currentMap.Height ? SpawnTileOutside : (!int.TryParse(spawnClass.Text, out var cls) || cls is < 1 or > 25 || !int.TryParse(spawnOwner.Text, out var owner) || owner is < 0 or > 8 || (cls < 14 && owner == 8) || (cls >= 14 && owner != 8)) ? SpawnOwnerProblem : cls != 11 && !this.host.TerrainRules().Clear(host._currentMap!, mapX, mapY) ? SpawnTileBlocked : SpawnNoExample;
        }
        /// <summary>
        /// When the list is empty, the first action is a default message rather than one built from
        /// the form. The new count and 4 go to NewerGameLimitNote, and any non-empty note replaces
        /// the feedback.
        /// </summary>
        internal void AddAction_Click(object sender, RoutedEventArgs e)
        {
            if (draft is null || draft.Events.Count >= MaxEventActions()) { feedback.Text = "Choose an event; each supports up to eight actions."; return; }
            if (!CommitPendingAction()) return;
            RememberActions();
            var created = draft.Events.Count==0 ? new CustomMapFile.TriggerEvent { Kind="Message", Text="Enter the area." } : BuildAction();
            if (created is null) return;
            draft.Events.Add(created);
            BindActions(); DraftChanged(); events.SelectedIndex = draft.Events.Count - 1;
            string? limit = NewerGameLimitNote(draft.Events.Count, 4, "actions");
            if (!string.IsNullOrEmpty(limit)) feedback.Text = limit;
        }
        internal void ApplyAction_Click(object sender, RoutedEventArgs e)
        {
            if (draft is null || events.SelectedIndex<0) return;
            // The index is captured because BindActions/DraftChanged refresh the list. The selection is restored
            // afterwards.
            int index=events.SelectedIndex;
            // Building before RememberActions means a rejected form records nothing and leaves the
            // list unchanged.
            var ev=BuildAction(); if(ev is null) return;
            RememberActions();
            draft.Events[index]=ev; BindActions(); DraftChanged(); events.SelectedIndex=index;
        }
        /// <summary>
        /// The selection stays at the same index, or falls back to the new last row. For example,
        /// removing index 2 of 3 selects index 1.
        /// </summary>
        internal void RemoveAction_Click(object sender, RoutedEventArgs e)
        {
            if (draft is null || events.SelectedIndex < 0) return;
            int index=events.SelectedIndex;
            RememberActions();
            draft.Events.RemoveAt(index);
            BindActions(); DraftChanged();
            if (events.Items.Count>0) events.SelectedIndex=Math.Min(index,events.Items.Count-1);
            else feedback.Text="No actions remain. Add action starts a new message to edit; an event needs at least one action before applying.";
        }
        /// <summary>
        /// Returns true when there is nothing to commit: not dirty, no draft, or editingAction out
        /// of range. An invalid form returns false so the caller stops, and actionDirty stays set
        /// until a build succeeds.
        /// </summary>
        internal bool CommitPendingAction()
        {
            if (!actionDirty || draft is null || editingAction<0 || editingAction>=draft.Events.Count) return true;
            var updated=BuildAction(); if(updated is null) return false;
            ReplaceActionItem(editingAction,updated); actionDirty=false; return true;
        }
        /// <summary>
        /// Swaps the selected action with its neighbour. For example, moving index 0 up gives
        /// target -1, so nothing happens.
        /// </summary>
        internal void MoveAction(int delta)
        {
            if (draft is null) return;
            int index=events.SelectedIndex,target=index+delta;
            if (index<0||target<0||target>=draft.Events.Count || !CommitPendingAction()) return;
            RememberActions();
            (draft.Events[index], draft.Events[target]) = (draft.Events[target], draft.Events[index]);
            BindActions(); DraftChanged(); events.SelectedIndex=target;
        }
        internal void MoveActionUp_Click(object sender, RoutedEventArgs e) => MoveAction(-1);
        internal void MoveActionDown_Click(object sender, RoutedEventArgs e) => MoveAction(1);
        /// <summary>
        /// The copy from WorldRules.Copy is appended at the end, not next to its source, and is
        /// then selected.
        /// </summary>
        internal void DuplicateAction_Click(object sender, RoutedEventArgs e)
        {
            if (draft is null || events.SelectedIndex<0 || draft.Events.Count >= MaxEventActions() || !CommitPendingAction()) return;
            RememberActions();
            draft.Events.Add(WorldRules.Copy(draft.Events[events.SelectedIndex]));
            BindActions(); DraftChanged(); events.SelectedIndex=draft.Events.Count-1;
        }
        internal void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A dirty draft must apply first. If ApplyDraft fails, the list is not refreshed.
            if (dirty && !ApplyDraft(false)) return;
            // The draft's id is passed along with the negation of the EventSearch flag.
            RefreshEvents(draft?.Id, !Fix166Events.EventSearch);
        }
    }
}
