/*
 * The event editor's draft is checked here, written into the map manifest's trigger list and
 * reported on, and the editor's dialog close is guarded. ApplyDraft first folds a pending action
 * edit into the draft and resets fields that the chosen condition does not use. It then lets
 * CommitDraft validate the draft, records an undo snapshot and replaces the manifest entry that
 * has the same Id. Finally it raises the map format version and updates the feedback text, list
 * and map. The small classes below hold the values that their predicate and handler methods
 * compare against or update.
 */
#pragma warning disable OPQ001, OPQ008
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WinMessageBox = System.Windows.MessageBox;
using System.Windows.Threading;
using JurassicWar.Core.Maps;
using Microsoft.Win32;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private sealed partial class EventEditor
    {
        /// <summary>
        /// Returns true when nothing is pending or the draft was applied. It returns false when the
        /// pending action cannot be built, when CommitDraft rejects the draft, or when the trigger
        /// is no longer in the manifest. In every false case dirty stays set. With refresh false,
        /// the list is patched in place instead of rebuilt, which the closing handler uses.
        /// </summary>
        internal bool ApplyDraft(bool refresh = true)
        {
            // Having no draft, or no unsaved change, counts as success, so the close handler can
            // go on.
            if (draft == null || !dirty)
            {
                return true;
            }
            // A pending action edit is written into the draft before the draft is checked. If BuildAction
            // gives null, nothing is applied and the draft stays dirty.
            if (actionDirty && editingAction >= 0 && editingAction < draft.Events.Count)
            {
                CustomMapFile.TriggerEvent action = BuildAction(false);
                if (action == null)
                {
                    return false;
                }
                ReplaceActionItem(editingAction, action);
                actionDirty = false;
            }
            // Fields for conditions other than the chosen one are reset to their defaults before
            // CommitDraft checks the draft.
            string condition = SelectedCondition();
            // Example: with condition Timer, units and buildings become "0", buildingType "27" and
            // requiredCount "1", while afterSeconds keeps what the user typed.
            if (condition != "Area")
            {
                units.Text = "0";
                buildings.Text = "0";
            }
            if (condition != "Timer")
            {
                afterSeconds.Text = "60";
            }
            if (condition != "BuildingCount" && condition != "BuildingsInRegion")
            {
                buildingType.Text = "27";
                requiredCount.Text = "1";
            }
            if (!CommitDraft(draft))
            {
                // The first matching case sets the message. A target condition with no map target
                // (slot 0 or below) comes first, then EventFired with an empty source Guid, then a
                // missing custom unit. After those comes DraftProblem's specific text when
                // EventChecks is on, and otherwise the general hint.
                feedback.Text = (condition == "BuildingDestroyed" || condition == "UnitKilled" || condition == "BuildingCaptured" || condition == "UnitInRegion") && SelectedEntitySlot(conditionTarget) <= 0 ? "Choose the target on the map before applying." : condition == "EventFired" && SelectedReferenceId(sourceEvent) == System.Guid.Empty ? "Choose the event to wait for before applying." : condition == "CustomUnitsDestroyed" && SelectedCustomUnit(conditionAsset) == null ? "Choose the custom unit before applying." : JurassicWar.Core.Maps.Fix166Events.EventChecks ? DraftProblem() : "Check the rectangle, condition values, tribe, name, and 1–8 actions before applying.";
                return false;
            }
            // The trigger is found by Id, not by position, because the manifest list can change
            // while the dialog is open. If the Id is gone, nothing is written.
            int index = host._customMapInfo.Triggers.FindIndex((CustomMapFile.TriggerBox t) => t.Id == draft.Id);
            if (index < 0)
            {
                return false;
            }
            // The manifest receives the result of WorldRules.Copy rather than the draft object.
            // The undo snapshot is taken before the assignment, so Undo restores the previous
            // trigger.
            CustomMapFile.TriggerBox applied = WorldRules.Copy(draft);
            host.RecordUndoSnapshot(host._currentMapKey);
            host._customMapInfo.Triggers[index] = applied;
            // The version only rises, because Math.Max keeps the current value when it is higher.
            // Formats are tested from 16 down to 11. If none applies, it becomes 8 when this draft
            // has a RevealFog action with RevealSeconds above 0, and 5 otherwise. Example: Version
            // 9 and a map using format 12 gives 12, while Version 14 with a draft needing only 5
            // stays 14.
            host._customMapInfo.Version = Math.Max(host._customMapInfo.Version, CustomMapFile.UsesFormat16(host._customMapInfo) ? 16 : CustomMapFile.UsesFormat15(host._customMapInfo) ? 15 : CustomMapFile.UsesFormat14(host._customMapInfo) ? 14 : CustomMapFile.UsesFormat13(host._customMapInfo) ? 13 : CustomMapFile.UsesFormat12(host._customMapInfo) ? 12 : CustomMapFile.UsesFormat11(host._customMapInfo) ? 11 : draft.Events.Any((CustomMapFile.TriggerEvent e) => e.Kind == "RevealFog" && e.RevealSeconds > 0) ? 8 : 5);
            // Rules are rebuilt from the version just settled on, so they follow any raise.
            host._customMapInfo.Rules = CustomMapFile.RulesFor(host._customMapInfo.Version);
            // Only the notice for the highest format in use is added, tested in the same order as
            // the version above.
            string message = "Event applied · map Undo restores the previous event." + (CustomMapFile.UsesFormat16(host._customMapInfo) ? "\n" + AnimatedPortraits.Native170Notice : CustomMapFile.UsesFormat15(host._customMapInfo) ? "\n" + Fix166Events.Native166Notice : CustomMapFile.UsesFormat14(host._customMapInfo) ? "\n" + Format14Notice : CustomMapFile.UsesFormat13(host._customMapInfo) ? "\n" + Format13Notice : CustomMapFile.UsesFormat12(host._customMapInfo) ? "\n" + Format12Notice : CustomMapFile.UsesFormat11(host._customMapInfo) ? "\nThis map uses scripted-event features of map format 11: it needs game 1.12.140 or newer." : "");
            if (JurassicWar.Core.Maps.Fix166Events.EventChecks)
            {
                // Each problem pairs a trigger index with its text, and a negative index is
                // map-wide. needsRepair gathers the Ids of triggers with in-range indexes, and the
                // list colours them orange. The problems shown here are this trigger's and the
                // map-wide ones.
                List<(int, string)> problems = host.EventSaveProblems(customUnits);
                needsRepair = problems.Where(((int, string) p) => p.Item1 >= 0 && p.Item1 < host._customMapInfo.Triggers.Count).Select(((int, string) p) => host._customMapInfo.Triggers[p.Item1].Id).ToHashSet();
                List<string> ownProblems = problems.Where(((int, string) p) => p.Item1 == index || p.Item1 < 0).Select(((int, string) p) => p.Item2).ToList();
                if (ownProblems.Count > 0)
                {
                    message = message + "\nApplied, but Save refuses this event until it is repaired:\n" + string.Join("\n", ownProblems);
                }
            }
            if (JurassicWar.Core.Maps.Fix166Events.EventLint)
            {
                // Only warning lines that start with this event's prefix or with "Scripted events
                // " are kept, so warnings about other events do not appear.
                List<string> warnings = host.EventWarningLines(-1).Where((string w) => w.StartsWith(JurassicWar.Core.Maps.Fix166Events.EventLinePrefix(index), StringComparison.Ordinal) || w.StartsWith("Scripted events ", StringComparison.Ordinal)).ToList();
                if (warnings.Count > 0)
                {
                    message = message + "\nWarnings (the map saves, but the game may play this differently than you expect):\n" + string.Join("\n", warnings);
                }
            }
            else
            {
                // Without lint filtering, the host's whole warning text is appended.
                message += host.EventWarningText();
            }
            // dirty is cleared only after the manifest, version and rules are all updated, so an
            // early return above leaves the close prompt active.
            dirty = false;
            feedback.Text = message;
            if (refresh)
            {
                RefreshEvents(new Guid?(draft.Id), false);
            }
            else
            {
                // Only the list item holding this trigger's Id gets the applied copy, new text and
                // the repair colour TriggerCard gives it.
                foreach (ListBoxItem item in boxes.Items.OfType<ListBoxItem>())
                {
                    if (item.Tag is CustomMapFile.TriggerBox shown && shown.Id == applied.Id)
                    {
                        item.Tag = applied;
                        item.Content = ShownBlock172(new TextBlock
                        {
                            Text = CardText(applied),
                            TextWrapping = TextWrapping.Wrap
                        }, true);
                        item.Foreground = needsRepair.Contains(applied.Id) ? System.Windows.Media.Brushes.Orange : boxes.Foreground;
                    }
                }
            }
            // The map drawing and document status are refreshed in both branches, because the
            // manifest changed either way.
            host.RenderTriggerBoxes();
            host.UpdateDocumentStatus();
            return true;
        }
        internal bool MatchesDraft (CustomMapFile.TriggerBox t) => t.Id == draft.Id;
        internal bool IsKnownTrigger (ValueTuple<int, string> p) => p.Item1 >= 0 && p.Item1 < host._customMapInfo.Triggers.Count;
        /// <summary>
        /// Valid only for a pair that IsKnownTrigger accepted. Other indexes fall outside the
        /// Triggers list.
        /// </summary>
        internal System.Guid TriggerIdAt (ValueTuple<int, string> p) => host._customMapInfo.Triggers[p.Item1].Id;

        /// <summary>
        /// Gives the first failing check's message in a fixed order: name, action count, region,
        /// area occupants, tribe, timer, delay, counts, then three conditions that return their own
        /// text outright. It is read only after CommitDraft has failed, so it reports the likely
        /// cause rather than validating on its own.
        /// </summary>
        internal string DraftProblem()
        {
            string condition = SelectedCondition();
            // The name must have a non-blank character and be at most 64 characters long.
            if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Length > 64) {
                return DraftNameProblem;
            }
            // An event needs at least one action and no more than MaxEventActions() actions.
            if (draft == null || draft.Events.Count < 1 || draft.Events.Count > MaxEventActions ()) {
                return DraftActionsProblem;
            }
            if (EventNeedsRegion (condition, draft.Events.Select ((CustomMapFile.TriggerEvent ev) => ev.UsesRegion)) || UsesItemRegion (condition)) {
                // The rectangle text is "x,y,width,height", and a part that does not parse becomes
                // -1 so it fails the checks below.
                int[] rect = coords.Text.Split (',').Select ((string p) => int.TryParse (p.Trim (), out int value) ? value : -1).ToArray ();
                // The right and bottom edges are tested by subtraction. Example: on a map 64 wide,
                // "60,0,5,5" fails because 60 > 64 − 5 = 59, while "59,0,5,5" passes.
                if (rect.Length != 4 || rect [0] < 0 || rect [1] < 0 || rect [2] < 1 || rect [3] < 1 || rect [2] > host._currentMap.Width || rect [3] > host._currentMap.Height || rect [0] > host._currentMap.Width - rect [2] || rect [1] > host._currentMap.Height - rect [3]) {
                    return DraftRegionProblem;
                }
            }
            if (condition == "Area") {
                int unitsInside = 0;
                int buildingsInside = 0;
                // Each count must parse and lie from 0 to 20, and at least one of
                // the two must be above zero.
                if (!int.TryParse (units.Text, out unitsInside) || !int.TryParse (buildings.Text, out buildingsInside)
                    || unitsInside < 0 || unitsInside > 20
                    || buildingsInside < 0 || buildingsInside > 20
                    || unitsInside + buildingsInside == 0) {
                    return DraftOccupantsProblem;
                }
            }
            if (owner.SelectedIndex < 0) {
                return DraftTribeProblem;
            }
            // The Timer must be from 1 to 86400 seconds, while the EventFired delay below may be
            // 0.
            if (condition == "Timer" && (!int.TryParse (afterSeconds.Text, out int seconds) || seconds < 1 || seconds > 86400)) {
                return DraftTimerProblem;
            }
            if (condition == "EventFired" && (!int.TryParse (delaySeconds.Text, out int delay) || delay < 0 || delay > 86400)) {
                return DraftDelayProblem;
            }
            // BuildingCount reads requiredCount and UnitCount reads unitCount, but both allow 1 to
            // 200 and share one message.
            if (condition == "BuildingCount" && (!int.TryParse (requiredCount.Text, out int required) || required < 1 || required > 200)) {
                return DraftCountProblem;
            }
            if (condition == "UnitCount" && (!int.TryParse (unitCount.Text, out int count) || count < 1 || count > 200)) {
                return DraftCountProblem;
            }
            // For these three conditions no field is tested here, so reaching them returns their
            // message directly.
            if (condition == "UnitLevel") {
                return DraftLevelProblem;
            }
            if (condition == CounterCaption) {
                return CounterConditionProblem;
            }
            if (condition == "ItemPickedUp") {
                return DraftItemProblem;
            }
            return "Check the rectangle, condition values, tribe, name, and 1–8 actions before applying.";
        }
        internal void OnApplyClick (object a, RoutedEventArgs b) => ApplyDraft (true);
        /// <summary>
        /// Closing with unapplied changes asks first. Cancel keeps the dialog open. Yes applies
        /// without rebuilding the list and keeps the dialog open if applying fails. Any other
        /// answer closes it and keeps the last applied version.
        /// </summary>
        internal void OnDialogClosing (object a, System.ComponentModel.CancelEventArgs e) {
            if (! dirty) {
                return;
            }
            using (CloseQuestion.Begin (dialog)) {
                MessageBoxResult answer = DraftChangesDialog.Ask (dialog, "Apply the pending event changes before closing? Discard keeps the last applied version of this event.", ScriptedEventsArea, "Apply event changes");
                e.Cancel = answer == MessageBoxResult.Cancel || answer == MessageBoxResult.Yes && ! ApplyDraft (false);
            }
        }
    }

    private sealed class HudBytesCounter
    {
        public string language;
        public TextBlock bytes;
        public TextBox box;

        /// <summary>
        /// An empty box clears the label. Otherwise the format gets the HudBytes result for the
        /// text and language as its first argument and 95 as its second.
        /// </summary>
        internal void UpdateByteCount (object a, TextChangedEventArgs b) => bytes.Text = box.Text.Length == 0 ? "" : string.Format (CultureInfo.InvariantCulture, HudBytesFormat, JurassicWar.Core.Maps.Fix166Events.HudBytes (box.Text, language), 95);
    }

    private sealed class TriggerSelection
    {
        public List<CustomMapFile.TriggerBox> all;
        public System.Guid? selected;

        /// <summary>
        /// Accepts a problem pair only when its index points at a non-null entry of all, which IdAt
        /// relies on.
        /// </summary>
        internal bool IsValidIndex (ValueTuple<int, string> p) => p.Item1 >= 0 && p.Item1 < all.Count && all [p.Item1] != null;
        internal System.Guid IdAt (ValueTuple<int, string> p) => all [p.Item1].Id;
        /// <summary>
        /// Assumes the item's Tag is a TriggerBox. With no selection, nothing counts as selected.
        /// </summary>
        internal bool IsSelected (ListBoxItem item) {
            System.Guid id = ((CustomMapFile.TriggerBox)item.Tag).Id;
            System.Guid? current = selected;
            if (! current.HasValue) {
                return false;
            }
            return id == current.GetValueOrDefault ();
        }
    }

    private sealed class SourceTriggerMatch
    {
        public CustomMapFile.TriggerBox source;

        internal bool Matches (CustomMapFile.TriggerBox t) => t.Id == source.Id;
    }

    private sealed class EventReadContext
    {
        public bool quiet;
        public System.Guid switched;
        public MainWindow.EventEditor editorState;

        /// <summary>
        /// Shows the message unless quiet is set, and returns null so a read can return the call as
        /// its failed result.
        /// </summary>
        internal CustomMapFile.TriggerEvent Fail (string message, string title) {
            if (! quiet) {
                WinMessageBox.Show (editorState.dialog, message, title);
            }
            return null;
        }
        internal bool IsSwitched (CustomMapFile.TriggerBox t) => t.Id == switched;
    }

    /// <summary>
    /// Alliances are matched with A as the smaller tribe and B as the larger one, so the order does
    /// not matter. Example: tribe 3 and other 1 match A = 1, B = 3.
    /// </summary>
    private sealed class AlliancePair
    {
        public int tribe;
        public int other;

        internal bool IsOther (int t) => ! (t == tribe);

        internal bool IsPair (CustomMapFile.Alliance p) {
            return p.A == Math.Min (tribe, other) && p.B == Math.Max (tribe, other);
        }
        internal bool IsSamePair (CustomMapFile.Alliance p) {
            return p.A == Math.Min (tribe, other) && p.B == Math.Max (tribe, other);
        }
    }

    private sealed class CounterEditor
    {
        public TextBox box;
        public Window editor;
        public System.Guid id;
        public MainWindow.EventEditor editorState;

        /// <summary>
        /// A null parse or any repeated counter name shows a message and leaves the dialog open,
        /// with no undo snapshot taken. On success, the snapshot is taken before the manifest is
        /// created or changed.
        /// </summary>
        internal void OnApplyClick (object a, RoutedEventArgs b) {
            List<CustomMapFile.Counter> counters = MainWindow.ParseCounters (box.Text);
            if (counters == null || counters.GroupBy ((CustomMapFile.Counter c) => c.Name).Any ((IGrouping<string, CustomMapFile.Counter> g) => g.Count () > 1)) {
                WinMessageBox.Show (editor, CountersProblem, CountersTitle);
                return;
            }
            editorState.host.RecordUndoSnapshot (editorState.host._currentMapKey);
            if (editorState.host._customMapInfo == null) {
                editorState.host._customMapInfo = new CustomMapFile.Manifest ();
            }
            MainWindow.ApplyCounters (editorState.host._customMapInfo, counters);
            // The version is raised only to 16 or 15 when those formats are in use, and otherwise
            // stays as it was.
            editorState.host._customMapInfo.Version = Math.Max (editorState.host._customMapInfo.Version, CustomMapFile.UsesFormat16 (editorState.host._customMapInfo) ? 16 : CustomMapFile.UsesFormat15 (editorState.host._customMapInfo) ? 15 : editorState.host._customMapInfo.Version);
            editorState.host._customMapInfo.Rules = CustomMapFile.RulesFor (editorState.host._customMapInfo.Version);
            // Setting DialogResult closes a WPF window shown with ShowDialog and reports success
            // to the caller.
            editor.DialogResult = true;
        }
        internal bool Matches (CustomMapFile.TriggerBox t) => t.Id == id;
    }

    private sealed class LibraryReplace
    {
        public MainWindow.LibraryEntry entry;
        public Predicate<MainWindow.LibraryEntry> sameName;

        /// <summary>
        /// Every entry with the same Name is removed before entry is added at the end, so the list
        /// holds exactly one entry of that name afterwards. The predicate is created once and kept
        /// in sameName.
        /// </summary>
        internal void Replace (List<MainWindow.LibraryEntry> l) {
            l.RemoveAll (sameName ??= new Predicate<MainWindow.LibraryEntry> (HasSameName));
            l.Add (entry);
        }
        internal bool HasSameName (MainWindow.LibraryEntry o) => o.Name == entry.Name;
    }

    private sealed class MapTargetPicker
    {
        public CustomMapFile.EntityTarget target;
        public ComboBox box;
        public string none;
        public MainWindow.EventEditor editorState;

        /// <summary>
        /// Only the picked rectangle's corner x and y are used to find the nearest entity, and a
        /// result of 0 means none was found.
        /// </summary>
        internal void OnMapRegionPicked (int x, int y, int w, int h) {
            int slot = editorState.host.NearestEventEntity(x, y, target);
            if (slot == 0) {
                editorState.feedback.Text = "No suitable living unit or building within 3 tiles of that spot. Click closer to it.";
                return;
            }
            // If the picked slot is not among the current choices, the list is rebuilt through EventEntityChooser
            // before it is selected.
            if (!(box.ItemsSource is IEnumerable<EventEntityChoice> choices) || choices.All ((EventEntityChoice c) => ! (c.Slot == slot))) {
                editorState.EventEntityChooser(box, target, slot, none);
            }
            // First assumes the list now holds the slot, which the EventEntityChooser rebuild
            // above is relied on to add.
            box.SelectedItem = box.Items.Cast<MainWindow.EventEntityChoice> ().First ((EventEntityChoice c) => c.Slot == slot);
        }
    }

    private sealed class SlotMatch
    {
        public int slot;

        internal bool IsOtherSlot (MainWindow.EventEntityChoice c) => ! (c.Slot == slot);
        internal bool IsSlot (MainWindow.EventEntityChoice c) => c.Slot == slot;
    }

    private sealed class TriggerRemoval
    {
        public CustomMapFile.TriggerBox target;

        /// <summary>
        /// Assumes each item's Tag is a TriggerBox. Items whose Id differs from the removed
        /// trigger's Id are kept.
        /// </summary>
        internal bool IsOtherItem (ListBoxItem item) => ((CustomMapFile.TriggerBox)item.Tag).Id != target.Id;
        internal bool Matches (CustomMapFile.TriggerBox t) => t.Id == target.Id;
    }

    private sealed class EventLineFilter
    {
        public int index;

        /// <summary>
        /// These are the same two filters ApplyDraft uses: this event's problems plus map-wide
        /// ones, and this event's warning lines plus general ones.
        /// </summary>
        internal bool AffectsEvent (ValueTuple<int, string> p) => p.Item1 == index || p.Item1 < 0;
        internal bool IsEventWarning (string w) => w.StartsWith(JurassicWar.Core.Maps.Fix166Events.EventLinePrefix(index), StringComparison.Ordinal) || w.StartsWith("Scripted events ", StringComparison.Ordinal);
    }

    private sealed class EntitySlotMatch
    {
        public int slot;

        internal bool IsOtherSlot (MainWindow.EventEntityChoice c) => ! (c.Slot == slot);
        internal bool IsSlot (MainWindow.EventEntityChoice c) => c.Slot == slot;
    }

    private sealed class VariantUnitFilter
    {
        public int classId;
        public MainWindow window;
        public System.Guid variant;

        /// <summary>
        /// A unit matches only when its class Id equals classId, it is spawnable and has no
        /// ownership problem, and the manifest has an asset instance at the unit's offset for this
        /// variant. A null manifest or a null instance list gives false.
        /// </summary>
        internal bool Matches (MainWindow.UnitEntry u) {
            if (u.Id == this.classId && MainWindow.IsSpawnable (u) && MapIntegrityValidator.OwnershipProblem (u.Id, u.TribeO, u.Tribe) == null) {
                var manifest = window._customMapInfo;
                return manifest != null && manifest.AssetInstances?.Any ((CustomMapFile.AssetInstance i) => i.Offset == u.Offset && i.Asset == this.variant) == true;
            }
            return false;
        }
    }

    private sealed class AssetMatch
    {
        public MainWindow.UnitEntry u;
        public MainWindow.VariantUnitFilter filter;

        /// <summary>
        /// Same offset-and-variant test as inside VariantUnitFilter, with the variant read from the
        /// filter.
        /// </summary>
        internal bool Matches (CustomMapFile.AssetInstance i) => i.Offset == u.Offset && i.Asset == filter.variant;
    }

    private sealed class PlaceholderHint
    {
        public TextBlock hint;
        public TextBox box;

        /// <summary>
        /// The hint shows only while the box is empty.
        /// </summary>
        internal void Update () => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        internal void OnTextChanged (object a, TextChangedEventArgs b) => Update ();
    }

    private sealed class OffsetMatch
    {
        public int offset;

        internal bool Matches (CustomMapFile.AssetInstance i) => i.Offset == offset;
    }

    private sealed class TribeUnitMatch
    {
        public int owner;
        public int template;

        internal bool IsOwner (WorldRules.Tribe t) => t.Slot == owner;
        internal bool IsTemplate (WorldRules.UnitVariant u) => u.Template == template;
    }

    private sealed class BoundUnitMatch
    {
        public int bindingOffset;
        public int owner;
        public int template;
        public Func<WorldRules.UnitVariant, bool> templateMatch;

        internal bool IsBinding (CustomMapFile.AssetInstance i) => i.Offset == bindingOffset;

        /// <summary>
        /// A tribe matches when its slot is owner and it has any unit variant of template. The
        /// template predicate is created once and kept.
        /// </summary>
        internal bool HasTemplate (WorldRules.Tribe t) => t.Slot == owner && t.Units.Any (templateMatch ??= new Func<WorldRules.UnitVariant, bool> (IsTemplate));
        internal bool IsTemplate (WorldRules.UnitVariant u) => u.Template == template;
    }

    private sealed class TribeSlotMatch
    {
        public int slot;

        /// <summary>
        /// Null tribes are skipped rather than dereferenced.
        /// </summary>
        internal bool Matches (WorldRules.Tribe r) => r != null && r.Slot == slot;
    }

    private sealed class BindingMatch
    {
        public int bindingOffset;

        internal bool Matches (CustomMapFile.AssetInstance i) => i.Offset == bindingOffset;
    }

    private sealed partial class ack
    {
        public bool foreign;
        public int clearedTargets;
        public MainWindow window;
        public HashSet<int> live;
        public int clearedCounters;
        public List<CustomMapFile.TriggerBox> copies;
        public Dictionary<System.Guid, System.Guid> ids;

        /// <summary>
        /// When foreign is set, every target is rejected, and each non-zero slot is counted in
        /// clearedTargets. Otherwise a current map is required, and the slot must pass
        /// IsLivingTarget against live and the map's OB.
        /// </summary>
        internal bool IsLiveTarget (int slot, CustomMapFile.EntityTarget kind) {
            if (foreign) {
                if (slot != 0) {
                    clearedTargets++;
                }
                return false;
            }
            return window._currentMap != null && CustomMapFile.IsLivingTarget (live, window._currentMap.OB, slot, kind);
        }
        /// <summary>
        /// Null text becomes empty, and every PlaceholderPattern match is replaced with "{0}".
        /// clearedCounters counts only matches other than "{0}" and "{00}". Example: a text with
        /// two matches, "{0}" and one other, gives two "{0}" and raises the count by one.
        /// </summary>
        internal string ClearPlaceholders (string text) => Regex.Replace (text ?? "", Fix166Events.PlaceholderPattern, (Match m) => {
            if (m.Value != "{0}" && m.Value != "{00}") {
                clearedCounters++;
            }
            return "{0}";
        });
    }
}
#pragma warning restore OPQ001, OPQ008
