/*
 * Turns event triggers into one-line summaries, tips, search text and ready-made presets for the
 * event editor. A trigger is a TriggerBox with an Activation code and a list of TriggerEvent
 * actions. Parallel string arrays map each activation or action code to its label and tip by
 * shared index, and the condition and action summaries are each built by a switch on that code.
 * Each public summary entry point picks a SummaryText: English keeps the literal formats, while
 * the translated one passes formats through EditorLocalization and falls back to English on a bad
 * translation. Names of tribes, map entities, custom units and counters come from delegate fields
 * the host sets; when a delegate is missing or returns nothing, game labels, slot numbers or
 * generic words appear instead. Template and TemplateEvents build new boxes preset from an index
 * into TemplateLabels.
 */
namespace JurassicWar.Editor {
// Plain-language event summaries, search and one-click event templates for World Studio.

using System.Globalization;
using System.Text;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;

/// <summary>
/// Holds no instance state; the tables are filled at type initialization, and the only assignable
/// fields are the four name delegates.
/// </summary>
internal static class EventWorkflowModel
{
    /// <summary>
    /// Activation codes as stored in TriggerBox.Activation. ConditionLabels and ConditionTips are
    /// read at the same index, so a new code must be added at the same position in all three. The
    /// last five codes exist only when Formats166 is set at type initialization, because F166 then
    /// returns them and otherwise the spread adds nothing.
    /// </summary>
    internal static readonly string[] Conditions =
    [
        "Area", "BuildingCount", "Discovery", "Timer", "GameStart", "BuildingDestroyed",
        "UnitKilled", "UnitCount", "TribeEliminated", "BuildingCaptured", "UnitLevel",
        "EventFired", "CustomUnitsDestroyed", "ItemPickedUp", "PlayerDefeated",
                .. F166("Counter", "Food", "UnitInRegion", "BuildingsInRegion", "FewerUnits")
    ];
    /// <summary>
    /// Editor labels, one per entry of Conditions; SearchText also indexes this array with a
    /// position found in Conditions, so the two must stay the same length when Formats166 is set.
    /// </summary>
    internal static readonly string[] ConditionLabels =
    [
        "Units enter or occupy a region",
        "A tribe owns enough buildings",
        "A tribe discovers a region",
        "Elapsed game time",
        "The match starts",
        "A chosen building is destroyed",
        "A chosen unit or creature dies",
        "A tribe has enough units of one type",
        "A tribe is eliminated",
        "A tribe captures a chosen building",
        "A tribe's unit reaches a stat level",
        "Another event has fired",
        "All custom units of one kind are destroyed",
        "An item is picked up",
        "A tribe is defeated",
                .. F166("A counter reaches a value", "A tribe's food reaches a value",
                    "A chosen unit enters the region", "A tribe has buildings in the region",
                    "A tribe has fewer units than")
    ];
    /// <summary>
    /// Unlike Conditions, this array always holds the tips of the five later conditions, so with
    /// Formats166 off it is longer than Conditions and its tail is never reached through
    /// ConditionTip.
    /// </summary>
    internal static readonly string[] ConditionTips =
    [
        "Fires when the activating tribe has the required units and buildings inside the region. " +
        "Tip: use it for checkpoints and ambushes.",
        "Fires when the activating tribe owns enough buildings of one type anywhere on the map. " +
        "Tip: reward a growing base.",
        "Fires the first time a unit of the activating tribe enters the region. " +
        "Tip: combine it with a message about the place.",
        "Fires after the chosen number of game seconds; pausing the game pauses this clock. " +
        "Tip: use it for waves and reinforcements.",
        "Fires on the first tick of the match. Tip: start a cinematic opening or reveal an area here.",
        "Fires when the chosen building is destroyed or is no longer that building. " +
        "Tip: pick the building on the map.",
        "Fires when the chosen unit or creature dies; a promoted Warrior is still the same unit. " +
        "Tip: use it for a boss, or for a hero or named unit that must not be lost " +
        "(add Make a tribe lose (defeat) for its tribe).",
        "Fires when the activating tribe owns at least this many living units of one type anywhere. " +
        "Tip: count Warriors (class 3) to detect a promotion.",
        "Fires when the activating tribe has no living unit or building left. " +
        "Tip: show a message or reward the winner.",
        "Fires while the chosen building belongs to the activating tribe. " +
        "Tip: choose a building another tribe owns at the start.",
        "Fires when one of the tribe's matching units has this stat at or above the value. " +
        "Tip: use Experience for veteran rewards.",
        "Fires when another event has fired and the delay has passed since its last firing. " +
        "Tip: chain events into a sequence.",
        "Fires when the chosen tribe has no living unit of the chosen custom unit left, after at " +
        "least one of them lived. Tip: untick Fire only once to send a new wave each time " +
        "(map format 12).",
        "Fires when the activating tribe's living units carry more items of the chosen type than " +
        "before: picked up from the ground, taken from a dead unit's drop or handed over by another " +
        "tribe. Items carried at the start never count. Tip: untick Fire only once to fire for " +
        "every relic of a set (map format 13).",
        "Fires when the activating tribe is out of the game: a Make a tribe lose (defeat) action " +
        "named it, or it has no living unit or building left. Tip: add Declare victory in an event " +
        "of the player's tribe (map format 13).",
        "Fires when the chosen counter compares true with the value (at least, at most, equal ...); " +
        "untick Fire only once to fire each time it becomes true again. Counters are set by Change a " +
        "counter actions; a comparison already true at the start fires in the first tick (map format " +
        "15, game 1.12.166).",
        "Fires when the activating tribe's food store compares true with the value (at least, at most " +
        "...). Untick Fire only once to fire each time it becomes true again (map format 15, game " +
        "1.12.166).",
        "Fires while the chosen unit or creature is alive and stands inside this event's region. " +
        "Tip: \"the hero reaches the temple\" (map format 15, game 1.12.166).",
        "Fires when the activating tribe has at least this many finished buildings of one type inside " +
        "the region (map format 15, game 1.12.166).",
        "Fires when the activating tribe has fewer living units of one type (or of any type) than the " +
        "number, anywhere; true at the start if it starts with fewer. Tip: send help when the army is " +
        "small (map format 15, game 1.12.166)."
    ];
    /// <summary>
    /// Action codes as stored in TriggerEvent.Kind, read at the same index as ActionLabels and
    /// ActionTips; the last seven depend on Formats166 in the same way as the later conditions.
    /// </summary>
    internal static readonly string[] Actions =
    [
        "Message", "RevealFog", "Win", "Weather", "Camera", "Sound", "Spawn", "Food",
        "RemoveUnits", "Order", "Roster", "Diplomacy", "EventSwitch", "Ownership", "LockControl",
        "UnlockControl", "ConvertUnits", "Defeat",
                .. F166("Counter", "GiveItem", "SetHealth", "KillUnit", "Music", "Countdown",
                    "Objective")
    ];
    /// <summary>
    /// Labels per action code; the seven after the spread are added only together with their codes
    /// in Actions, so indices stay aligned either way.
    /// </summary>
    internal static readonly string[] ActionLabels =
    [
        "Show a message",
        "Reveal this region",
        "Declare victory",
        "Change weather",
        "Move the camera",
        "Play a sound",
        "Spawn a unit (original or custom)",
        "Give or take food",
        "Remove units",
        "Order units to move or attack",
        "Allow or forbid training",
        "Change diplomacy",
        "Switch an event on or off",
        "Change owner in this region",
        "Lock player control (cinematic)",
        "Give control back",
        "Turn units in this region into a custom unit",
        "Make a tribe lose (defeat)",
                .. F166("Change a counter", "Give an item to a unit", "Set a unit's health",
                    "Kill a chosen unit", "Next music track", "Show a countdown",
                    "Set the objective line")
    ];
    /// <summary>
    /// Always includes the tips of the seven later actions, so when Formats166 is off the array is
    /// longer than Actions; ActionTipsShown returns it unchanged in that case.
    /// </summary>
    internal static readonly string[] ActionTips =
    [
        "Shows a line of text to the players. Tip: keep it short; up to 80 English characters.",
        "Makes this event's region visible to the activating tribe, enemy units included. " +
        "Tip: 0 seconds keeps it visible for the whole match.",
        "Ends the match with victory for the activating tribe. Tip: put a message before it.",
        "Changes the weather until another event changes it. " +
        "Tip: World weather cycle restores the normal weather.",
        "Pans the camera to a tile, holds it, then returns. Tip: tick Keep the camera there for cinematic shots.",
        "Plays one of the game's sounds, or its replacement from an attached pack. " +
        "Tip: use a short sound with a message.",
        "Copies a unit placed on the map into a free slot at the target tile; with a custom unit " +
        "chosen, the copy becomes that custom unit (map format 12). Tip: place one example of the " +
        "unit first.",
        "Adds food to a tribe's food bank or takes it away (never below 0). Tip: reward a captured building.",
        "Removes matching living units with a normal death (nobody gets experience). Buildings stay. " +
        "Tip: tick Only inside the region to clear one area.",
        "Gives matching living units the game's move or attack order. " +
        "Tip: the AI may later give its own units other orders.",
        "Allows or forbids training one unit type for a tribe from now on; units already in " +
        "training finish. Tip: unlock a unit as a reward.",
        "Makes two tribes allies or enemies (both ways). Tip: set the starting alliances in the Diplomacy panel.",
        "Switches another event (or this one) on or off. " +
        "Tip: untick Starts switched on for events that wait to be switched on.",
        "Gives the units (and, if ticked, the buildings) of one tribe inside this region to another " +
        "tribe, like a capture: they keep their look. Wildlife never changes owner.",
        "Takes command and scrolling away from the human players while the AI and scripted orders " +
        "keep running. Tip: always add an event that gives control back.",
        "Gives command back to the players and releases a held camera. Tip: use it at the end of a cinematic.",
        "Turns the chosen tribe's original units of one type inside this region into a custom unit " +
        "of an attached pack (its look, stats and sounds); units that already are custom stay. " +
        "Tip: use it for a transformation or an upgrade (map format 12).",
        "Makes the chosen tribe lose the match. For the player's tribe the match ends with the " +
        "defeat screen (a Declare victory at the same moment wins first); another tribe no longer " +
        "counts as a living side, so the player wins when every hostile side is eliminated or " +
        "defeated. Its units stay: add Remove units to clear them. Tip: the opposite of Declare " +
        "victory (map format 13).",
        "Adds a value to one of the map's counters (a negative value subtracts) or sets it. Use {1}, " +
        "{2} ... in a message to show counter 1, 2 ... Tip: count relics, waves or captured villages " +
        "(map format 15, game 1.12.166).",
        "Puts an item into the chosen unit's first free inventory slot (nothing when the unit is " +
        "dead, changed class or has no free slot). Tip: a reward for a quest (map format 15, game " +
        "1.12.166).",
        "Sets the chosen unit's health to a percentage of its maximum (100 heals it fully; at least " +
        "1 HP) (map format 15, game 1.12.166).",
        "The chosen unit or creature dies, as Remove units does (no killer, no experience) (map " +
        "format 15, game 1.12.166).",
        "Skips to the next music track (each player's own music) (map format 15, game 1.12.166).",
        "Shows \"label m:ss\" counting down in the game's events box (0 seconds hides it). It only " +
        "displays: make the outcome happen with Another event has fired on this event after the same " +
        "seconds (map format 15, game 1.12.166).",
        "Sets or clears the objective line at the top of the game's events box (texts per language and " +
        "{1}, {2} ... counters as for messages) (map format 15, game 1.12.166).",
    ];
    /// <summary>
    /// Labels for OrderModes at the same index.
    /// </summary>
    internal static readonly string[] OrderLabels = ["Move to a tile", "Attack a target"];
    /// <summary>
    /// Values stored in TriggerEvent.Order; ActionSummaryText treats every value except Attack as a
    /// move to a tile.
    /// </summary>
    internal static readonly string[] OrderModes = ["Move", "Attack"];
    /// <summary>
    /// Labels for Relations at the same index.
    /// </summary>
    internal static readonly string[] RelationLabels = ["Allies", "Enemies"];
    /// <summary>
    /// Values stored in TriggerEvent.Relation; a Diplomacy summary says enemies only for Enemy and
    /// allies for any other value.
    /// </summary>
    internal static readonly string[] Relations = ["Ally", "Enemy"];
    /// <summary>
    /// Stat labels for the UnitLevel condition; its summary shows TriggerBox.Stat itself as
    /// translated text rather than looking it up here.
    /// </summary>
    internal static readonly string[] StatLabels = ["Experience", "Health", "Attack", "Defence", "Vision", "Magic"];
    // Summary templates, indexed by the counter comparison codes.
    internal static readonly string[] FoodSummaryFormats =
    [
        "{0} has at least {1} food", "{0} has at most {1} food", "{0} has exactly {1} food",
        "{0} does not have {1} food", "{0} has more than {1} food", "{0} has less than {1} food"
    ];
    /// <summary>
    /// Labels in the order of Fix166Events.CounterCompares, the same order FoodSummaryFormats
    /// follows; CompareLabel returns the raw code for anything outside that list.
    /// </summary>
    internal static readonly string[] CompareLabels =
        ["at least", "at most", "equal to", "not equal to", "above", "below"];
    /// <summary>
    /// Audience choices for messages; AudienceSuffix reads the stored TriggerEvent.To codes Owner,
    /// Allies and Tribe, and adds nothing for any other code.
    /// </summary>
    internal static readonly string[] AudienceLabels =
    [
        "Every player", "The activating tribe's players",
        "The activating tribe and its allies", "One tribe's players"
    ];
    /// <summary>
    /// Button labels; indices 0 to 3 build one event through Template and 4 to 7 go through the
    /// other branches of TemplateEvents, so the order must match those switch cases.
    /// </summary>
    internal static readonly string[] TemplateLabels =
    [
        "Discovery message", "Timed reinforcements", "Building milestone", "Custom event",
        "Cinematic opening", "Reveal an area at the start", "Alliance betrayal",
        "Boss killed → victory"
    ];
    /// <summary>
    /// Tips for TemplateLabels at the same index; the times they quote match the 120, 6 and 600
    /// seconds set in the template code below.
    /// </summary>
    internal static readonly string[] TemplateTips =
    [
        "A message the first time the tribe enters the selected area.",
        "Spawns an original unit after two minutes and announces it. Place one example of the unit first.",
        "A message when the tribe owns its first barracks.",
        "An empty area event to build yourself.",
        "Locks control with cinema bars, holds the camera on the selected area, reveals it, then gives control back after 6 seconds (two linked events).",
        "Reveals the selected area to the tribe when the match starts.",
        "Two tribes start allied; after 10 minutes the ally turns against you.",
        "The tribe wins when the strongest enemy unit on the map dies."
    ];

    /// <summary>
    /// Constant copies of the counter condition's label and tip, held regardless of whether
    /// Formats166 added the Counter code to Conditions.
    /// </summary>
    internal const string CounterConditionLabel = "A counter reaches a value";
    internal const string CounterConditionTip =
        "Fires when the chosen counter compares true with the value (at least, at most, equal ...); " +
        "untick Fire only once to fire each time it becomes true again. Counters are set by Change a " +
        "counter actions; a comparison already true at the start fires in the first tick (map format " +
        "15, game 1.12.166).";
    /// <summary>
    /// Constant copies of the counter action's label and tip, with the same text ActionLabels and
    /// ActionTips hold for Counter.
    /// </summary>
    internal const string CounterActionLabel = "Change a counter";
    internal const string CounterActionTip =
        "Adds a value to one of the map's counters (a negative value subtracts) or sets it. Use " +
        "{1}, {2} ... in a message to show counter 1, 2 ... Tip: count relics, waves or captured " +
        "villages (map format 15, game 1.12.166).";
    /// <summary>
    /// Replaces the Defeat entry of ActionTips when EventTips is set; it adds a sentence on how
    /// campaign missions and the map playtest count a defeated tribe.
    /// </summary>
    internal const string DefeatTip166 =
        "Makes the chosen tribe lose the match. For the player's tribe the match ends with the " +
        "defeat screen (a Declare victory at the same moment wins first). Another tribe no longer " +
        "counts as a living side, so the player wins when every hostile side is eliminated or " +
        "defeated; its units stay (add Remove units to clear them). Campaign missions and World " +
        "Studio's map playtest count a defeated tribe as eliminated from game 1.12.166; older games count " +
        "only living units and buildings there. Tip: the opposite of Declare victory (map format 13).";
    /// <summary>
    /// Chosen by ActionTip under EventTips in place of the first ActionTips entry; it describes the
    /// one-at-a-time message queue and when the event's later actions run.
    /// </summary>
    internal const string MessageTip166 =
        "Shows a line of text to the players. Only one message is shown at a time; a waiting message " +
        "is shown when its turn comes. On maps of format 14 or newer played with game 1.12.166 or " +
        "newer, the event's later actions run at once; on older maps and games they wait with the " +
        "message (about 4 seconds per waiting message, longer with on-screen times). Tip: keep it " +
        "short (up to 80 English characters).";
    /// <summary>
    /// Diplomacy tip under EventTips, adding that 8-player versus ignores the change.
    /// </summary>
    internal const string DiplomacyTip166 =
        "Makes two tribes allies or enemies (both ways). Ignored in 8-player versus, like the " +
        "starting alliances. Tip: set the starting alliances in the Diplomacy panel.";
    /// <summary>
    /// Camera tip under EventTips, stating that only the activating tribe's own player's camera
    /// moves.
    /// </summary>
    internal const string CameraTip166 =
        "Pans the camera of the activating tribe's own player to a tile, holds it, then returns " +
        "(other players' cameras do not move). Tip: tick Keep the camera there for cinematic shots.";
    /// <summary>
    /// Lock control tip under EventTips, stating that every human player is locked, both in co-op.
    /// </summary>
    internal const string LockTip166 =
        "Takes command and scrolling away from every human player (in co-op both players), while the " +
        "AI and scripted orders keep running. Tip: always add an event that gives control back.";

    // The map's own texts for the event editor's combo boxes and trigger summaries.
    internal static Func<int, string>? CustomTribeName;
    /// <summary>
    /// Maps a target slot to the name of a placed unit, creature or building. Target uses it only
    /// when EventTargets is set, and turns a null result into a note with the slot number.
    /// </summary>
    internal static Func<int, string>? EntityName;
    /// <summary>
    /// Name of a custom unit by its variant id; a null delegate or an empty result falls back to
    /// the generic words a custom unit.
    /// </summary>
    internal static Func<Guid, string>? CustomUnitName;
    /// <summary>
    /// Suffix for a message with an on-screen time, filled through FI with the invariant culture; 5
    /// gives 5 s on screen.
    /// </summary>
    internal const string OnScreenSeconds = "{0} s on screen";
    /// <summary>
    /// Name of a counter by its zero-based index; CounterLabel falls back to the one-based number
    /// when the delegate is null or returns an empty name.
    /// </summary>
    internal static Func<int, string>? CounterName;

    /// <summary>
    /// Returns its arguments only when Formats166 is set and an empty array otherwise, so each
    /// spread above adds either all of the later entries or none. Static initializers run once, so
    /// the tables keep whatever the flag said when the type was initialized.
    /// </summary>
    private static string[] F166(params string[] values) => Fix166Events.Formats166 ? values : [];

    /// <summary>
    /// Chooses between English and translated output; this small readonly struct is passed to every
    /// summary helper so that one summary is produced in a single language throughout.
    /// </summary>
    private readonly struct SummaryText
    {
        internal static readonly SummaryText English = new SummaryText(false);
        internal static readonly SummaryText Translated = new SummaryText(true);
        internal readonly bool Shown;

        private SummaryText(bool shown) => Shown = shown;

        /// <summary>
        /// Formats with the current culture, so numbers in summaries follow the user's locale.
        /// </summary>
        internal string F(string format, params object[] args) =>
            Format(CultureInfo.CurrentCulture, format, args);

        /// <summary>
        /// Same as F but with the invariant culture; the food formats and the on-screen seconds
        /// suffix go through it.
        /// </summary>
        internal string FI(string format, params object[] args) =>
            Format(CultureInfo.InvariantCulture, format, args);

        /// <summary>
        /// Translates the format itself, not the finished text, so placeholders are filled after
        /// translation. If a translated format has a placeholder the arguments cannot fill,
        /// string.Format throws FormatException and the English format is used instead.
        /// </summary>
        private string Format(IFormatProvider culture, string format, object[] args)
        {
            if (!Shown) return string.Format(culture, format, args);
            try { return string.Format(culture, EditorLocalization.Translate(format), args); }
            catch (FormatException) { return string.Format(culture, format, args); }
        }

        /// <summary>
        /// Translates a finished fragment only in translated mode; English mode returns it as it
        /// is.
        /// </summary>
        internal string N(string text) => Shown ? EditorLocalization.Translate(text) : text;
        /// <summary>
        /// Prefixes a translated fragment with the middle-dot separator placed between summary
        /// parts.
        /// </summary>
        internal string Part(string text) => " · " + N(text);
    }

    /// <summary>
    /// Looks the activation code up in Conditions and reads the tip at the same index; an unknown
    /// code, or a later code absent because Formats166 was off, gives an empty string.
    /// </summary>
    internal static string ConditionTip(string activation)
    {
        var index = Array.IndexOf(Conditions, activation);
        return index < 0 ? "" : ConditionTips[index];
    }

    /// <summary>
    /// Under EventTips the switch picks one of five replacement tips; any other kind hits the
    /// discard arm, whose null makes ?? fall back to the ActionTips entry at the kind's index in
    /// Actions. Without EventTips only that lookup runs, and a kind not found in Actions returns an
    /// empty string either way.
    /// </summary>
    internal static string ActionTip(string kind) => Fix166Events.EventTips
        ? kind switch
        {
            "Defeat" => DefeatTip166,
            "Message" => MessageTip166,
            "Diplomacy" => DiplomacyTip166,
            "Camera" => CameraTip166,
            "LockControl" => LockTip166,
            _ => null!
        } ?? (Array.IndexOf(Actions, kind) < 0 ? "" : ActionTips[Array.IndexOf(Actions, kind)])
        : Array.IndexOf(Actions, kind) < 0 ? "" : ActionTips[Array.IndexOf(Actions, kind)];

    /// <summary>
    /// Under EventTips builds a new array of ActionTip results on each read, exactly one per entry
    /// of Actions; otherwise returns the ActionTips array itself.
    /// </summary>
    internal static string[] ActionTipsShown =>
        Fix166Events.EventTips ? [.. Actions.Select(ActionTip)] : ActionTips;

    /// <summary>
    /// Formats in the editor's chosen language: the EventText flag selects the translated mode,
    /// otherwise English, with numbers in the current culture.
    /// </summary>
    internal static string ShownFormat(string format, params object[] args) =>
        (Fix172EditorText.EventText ? SummaryText.Translated : SummaryText.English).F(format, args);

    /// <summary>
    /// As ShownFormat, but numbers are formatted with the invariant culture.
    /// </summary>
    internal static string ShownFormatInvariant(string format, params object[] args) =>
        (Fix172EditorText.EventText ? SummaryText.Translated : SummaryText.English).FI(format, args);

    /// <summary>
    /// Translates a fixed text under EventText and returns it unchanged otherwise.
    /// </summary>
    internal static string ShownText(string text) =>
        (Fix172EditorText.EventText ? SummaryText.Translated : SummaryText.English).N(text);

    /// <summary>
    /// With EventTargets set and EntityName available, a slot above 0 is named by EntityName, a
    /// null answer becomes a note with the slot number, and slot 0 or below reads as a deleted
    /// target. Without the flag or the delegate it returns old, which every caller in this class
    /// passes as an empty string.
    /// </summary>
    private static string Target(int slot, string old, SummaryText x) =>
        Fix166Events.EventTargets && EntityName is not null
            ? slot > 0 ? EntityName(slot) ?? x.F("[Missing target, slot {0}: pick it again]", slot)
                       : x.N("[Target was deleted: pick it again]")
            : old;

    /// <summary>
    /// With TribeNames set, defers to TribeName so that tribe 8 reads Wildlife and a custom name
    /// wins; otherwise shows the game's tribe label, translated.
    /// </summary>
    private static string Tribe(int tribe, SummaryText x) => Fix166Events.TribeNames
        ? TribeName(tribe, x) : x.N(GameNames.GetTribeLabel(tribe));

    /// <summary>
    /// Splits one id space: 13 and below are unit classes, 14 to 25 creatures, and anything higher
    /// a building. Zero and negative ids fall into the unit branch.
    /// </summary>
    internal static string AssetName(int id) => id <= 13 ? GameNames.GetUnitLabel(id)
        : id <= 25 ? GameNames.GetCritterLabel(id) : GameNames.GetBuildingLabelHex(id);

    /// <summary>
    /// English-only entry point for callers outside the summary code.
    /// </summary>
    internal static string UnitTypeName(int type, bool anyUnit = false) =>
        UnitTypeName(type, anyUnit, SummaryText.English);

    /// <summary>
    /// Type 0 means no type filter: it reads as any unit when anyUnit is true, as in UnitLevel, and
    /// as all units otherwise, as in Remove units, Order and Ownership.
    /// </summary>
    private static string UnitTypeName(int type, bool anyUnit, SummaryText x) =>
        x.N(type == 0 ? anyUnit ? "any unit" : "all units" : AssetName(type));

    /// <summary>
    /// English-only tribe name for callers outside the summary code.
    /// </summary>
    internal static string TribeName(int tribe) => TribeName(tribe, SummaryText.English);

    /// <summary>
    /// Tribe 8 is Wildlife before any custom name is consulted. With TribeNames set, a non-empty
    /// name from CustomTribeName is used untranslated; a null delegate or a null or empty name
    /// falls back to the game label.
    /// </summary>
    private static string TribeName(int tribe, SummaryText x) => tribe == 8 ? x.N("Wildlife")
            : Fix166Events.TribeNames && CustomTribeName?.Invoke(tribe) is { Length: > 0 } custom
                ? custom
                : x.N(GameNames.GetTribeLabel(tribe));

    /// <summary>
    /// Finds the box with this id in all, skipping null entries; a null list, no match or a null
    /// name yields the choose-an-event prompt.
    /// </summary>
    private static string EventName(IEnumerable<CustomMapFile.TriggerBox>? all, Guid id, SummaryText x) =>
        all?.FirstOrDefault(t => t is not null && t.Id == id)?.Name ?? x.N("(choose an event)");

    /// <summary>
    /// Without the list of all boxes, an EventFired condition always reads as the choose-an-event
    /// prompt.
    /// </summary>
    internal static string ConditionSummary(CustomMapFile.TriggerBox t) => ConditionSummaryIn(t, null);

    /// <summary>
    /// English-only custom unit name.
    /// </summary>
    internal static string CustomName(Guid variant) => CustomName(variant, SummaryText.English);

    /// <summary>
    /// A non-empty name from CustomUnitName is used as returned; a null delegate or an empty name
    /// gives the generic phrase.
    /// </summary>
    private static string CustomName(Guid variant, SummaryText x) =>
        CustomUnitName?.Invoke(variant) is { Length: > 0 } name ? name : x.N("a custom unit");

    /// <summary>
    /// Suffix for a condition or Remove units action limited to one custom unit; empty when that
    /// flag is off.
    /// </summary>
    private static string OnlyCustom(bool uses, Guid variant, SummaryText x) =>
        uses ? " · " + x.F("only custom unit {0}", CustomName(variant, x)) : "";

    /// <summary>
    /// English summary, the one search and DisplayedText rely on; passing all lets EventFired name
    /// its source event.
    /// </summary>
    internal static string ConditionSummaryIn(CustomMapFile.TriggerBox t, IEnumerable<CustomMapFile.TriggerBox>? all) =>
        ConditionSummaryText(t, all, SummaryText.English);

    /// <summary>
    /// Summary in the language chosen by EventText, for display.
    /// </summary>
    internal static string ConditionSummaryShown(CustomMapFile.TriggerBox t, IEnumerable<CustomMapFile.TriggerBox>? all) =>
        ConditionSummaryText(t, all, Fix172EditorText.EventText ? SummaryText.Translated : SummaryText.English);

    /// <summary>
    /// Appends the custom-unit restriction to every activation except CustomUnitsDestroyed, whose
    /// core text already names the custom unit.
    /// </summary>
    private static string ConditionSummaryText(CustomMapFile.TriggerBox t, IEnumerable<CustomMapFile.TriggerBox>? all, SummaryText x) =>
        ConditionSummaryCore(t, all, x) + (t.Activation == "CustomUnitsDestroyed"
            ? "" : OnlyCustom(t.UsesCustomUnit, t.AssetVariant, x));

    /// <summary>
    /// One branch per activation code builds the sentence from the box's fields; codes not listed,
    /// an empty one included, read like the Area condition.
    /// </summary>
    private static string ConditionSummaryCore(CustomMapFile.TriggerBox t, IEnumerable<CustomMapFile.TriggerBox>? all, SummaryText x)
    {
        string result;
        switch (t.Activation)
        {
            case "Area": result = x.F("{0} brings {1} units and {2} buildings into this region", Tribe(t.Owner, x), t.RequiredUnits, t.RequiredBuildings); break;
            case "BuildingCount": result = x.F("{0} owns {1} × {2}", Tribe(t.Owner, x), t.RequiredCount, x.N(AssetName(t.BuildingType))); break;
            case "Discovery": result = x.F("{0} discovers this region", Tribe(t.Owner, x)); break;
            // Splits seconds into two-digit minutes and seconds: 125 gives 02 and 05, so After
            // 02:05 game time; 3600 gives 60:00, since minutes are not carried into hours.
            case "Timer": result = x.F("After {0}:{1} game time", (t.AfterSeconds / 60).ToString("00", CultureInfo.CurrentCulture), (t.AfterSeconds % 60).ToString("00", CultureInfo.CurrentCulture)); break;
            case "GameStart": result = x.N("The match starts"); break;
            // Names the building only when target names can be resolved; otherwise states the raw
            // slot number.
            case "BuildingDestroyed": result = Fix166Events.EventTargets && EntityName is not null
                    ? x.F("{0} is destroyed", Target(t.TargetEntity, "", x))
                    : x.F("The building in slot {0} is destroyed", t.TargetEntity); break;
            case "UnitKilled": result = Fix166Events.EventTargets && EntityName is not null
                    ? x.F("{0} dies", Target(t.TargetEntity, "", x))
                    : x.F("The unit in slot {0} dies", t.TargetEntity); break;
            // Clamps the stored type into the unit range 1 to 13, so a 0 or creature id still
            // shows a unit label.
            case "UnitCount": result = x.F("{0} has {1} × {2}", Tribe(t.Owner, x), t.RequiredCount, x.N(AssetName(Math.Clamp(t.UnitType, 1, 13)))); break;
            case "TribeEliminated": result = x.F("{0} is eliminated", Tribe(t.Owner, x)); break;
            case "BuildingCaptured": result = Fix166Events.EventTargets && EntityName is not null
                    ? x.F("{0} holds {1}", Tribe(t.Owner, x), Target(t.TargetEntity, "", x))
                    : x.F("{0} holds the building in slot {1}", Tribe(t.Owner, x), t.TargetEntity); break;
            // UnitType 0 reads as any unit here; the stat is translated as text and the required
            // value printed after it.
            case "UnitLevel": result = x.F("{0}: {1} reaches {2} {3}", Tribe(t.Owner, x), UnitTypeName(t.UnitType, true, x), x.N(t.Stat), t.RequiredValue); break;
            // Puts the delay first: a delay of 6 and a source box named Intro give 6 seconds after
            // “Intro”.
            case "EventFired": result = x.F("{0} seconds after “{1}”", t.AfterSeconds, EventName(all, t.SourceEvent, x)); break;
            // Uses t.Tribe rather than Owner, and TribeName directly, so tribe 8 reads Wildlife
            // even when TribeNames is off.
            case "CustomUnitsDestroyed": result = x.F("Every {0} of {1} is destroyed", CustomName(t.AssetVariant, x), TribeName(t.Tribe, x)); break;
            // ItemType 0 means any item; the region restriction is appended to either wording.
            case "ItemPickedUp": result = (t.ItemType == 0 ? x.F("{0} picks up any item", Tribe(t.Owner, x))
                    : x.F("{0} picks up {1}", Tribe(t.Owner, x), x.N(GameNames.GetItemLabel(t.ItemType)))) + (t.InRegion ? x.Part("only in this region") : ""); break;
            case "PlayerDefeated": result = x.F("{0} is defeated", Tribe(t.Owner, x)); break;
            // Picks the sentence by comparison code; an unknown or empty code reads as at least,
            // and CounterLabel names the counter.
            case "Counter": result = x.F(t.Compare switch
                {
                    "AtMost" => "Counter “{0}” is at most {1}",
                    "Equal" => "Counter “{0}” is equal to {1}",
                    "NotEqual" => "Counter “{0}” is not equal to {1}",
                    "Above" => "Counter “{0}” is above {1}",
                    "Below" => "Counter “{0}” is below {1}",
                    _ => "Counter “{0}” is at least {1}"
                }, CounterLabel(t.CounterIndex, x), t.CounterValue); break;
            // Indexes FoodSummaryFormats with the code's position in CounterCompares; an unknown
            // code gives -1, which Math.Max raises to 0, the at-least sentence.
            case "Food": result = x.FI(FoodSummaryFormats[Math.Max(
                0, Array.IndexOf(Fix166Events.CounterCompares, t.Compare))], Tribe(t.Owner, x), t.CounterValue); break;
            case "UnitInRegion": result = x.F("{0} stands in this region", Target(t.TargetEntity, "", x)); break;
            case "BuildingsInRegion": result = x.F("{0} has {1} × {2} in this region",
                Tribe(t.Owner, x), t.RequiredCount, x.N(AssetName(t.BuildingType))); break;
            // UnitType 0 counts every unit type; any other type is clamped to the unit range 1 to
            // 13.
            case "FewerUnits": result = t.UnitType == 0
                    ? x.F("{0} has fewer than {1} units", Tribe(t.Owner, x), t.RequiredCount)
                    : x.F("{0} has fewer than {1} × {2}", Tribe(t.Owner, x), t.RequiredCount,
                        x.N(AssetName(Math.Clamp(t.UnitType, 1, 13)))); break;
            default: result = x.F("{0} brings {1} units and {2} buildings into this region", Tribe(t.Owner, x), t.RequiredUnits, t.RequiredBuildings); break;
        }
        return result;
    }

    /// <summary>
    /// English summary without the box list, so an EventSwitch target reads as the choose-an-event
    /// prompt.
    /// </summary>
    internal static string ActionSummary(CustomMapFile.TriggerEvent e) => ActionSummaryIn(e, null);

    internal static string ActionSummaryIn(CustomMapFile.TriggerEvent e, IEnumerable<CustomMapFile.TriggerBox>? all) =>
        ActionSummaryText(e, all, SummaryText.English);

    /// <summary>
    /// Summary in the language chosen by EventText, for display.
    /// </summary>
    internal static string ActionSummaryShown(CustomMapFile.TriggerEvent e, IEnumerable<CustomMapFile.TriggerBox>? all) =>
        ActionSummaryText(e, all, Fix172EditorText.EventText ? SummaryText.Translated : SummaryText.English);

    /// <summary>
    /// One branch per action kind; an unknown kind is shown as its raw code.
    /// </summary>
    private static string ActionSummaryText(
        CustomMapFile.TriggerEvent e, IEnumerable<CustomMapFile.TriggerBox>? all, SummaryText x)
    {
        string result;
        switch (e.Kind)
        {
            // The message text is quoted as stored, never translated; an on-screen time, then the
            // audience, translation count, speaker and portrait follow as suffixes.
            case "Message": result = x.F("Show “{0}”", e.Text) +
                (e.Seconds is int seconds ? " · " + x.FI(OnScreenSeconds, seconds) : "") + AudienceSuffix(e, x); break;
            // RevealSeconds 0 reads as permanent; any other value, negative included, is shown as
            // a duration.
            case "RevealFog": result = e.RevealSeconds != 0 ? x.F("Reveal region for {0} seconds", e.RevealSeconds) : x.N("Reveal region permanently"); break;
            case "Win": result = x.N("Declare victory for the activating tribe"); break;
            case "Defeat": result = x.F("{0} loses the match (defeat)", TribeName(e.Tribe, x)); break;
            // Weather codes 0 to 3 index the inline names; values outside are clamped, so 7 shows
            // Storm and -1 the world cycle.
            case "Weather": result = x.N(new[] { "Restore world weather cycle", "Clear sunlight", "Rain", "Storm" }[Math.Clamp(e.Weather, 0, 3)]); break;
            // Duration is in game ticks. An audience part appears only for All and Allies, Return
            // false adds that the camera stays, and a FollowEntity above 0 adds the followed
            // target by name or slot.
            case "Camera": result = x.F("Camera to tile {0}, {1} · {2} game ticks", e.X, e.Y, e.Duration) +
                (e.To == "All" ? x.Part("every player") : e.To == "Allies" ? x.Part("the activating tribe and allies") : "") +
                (e.Return ? "" : x.Part("stays on the target")) +
                (e.FollowEntity > 0 ? Fix166Events.EventTargets && EntityName is not null
                    ? " · " + x.F("follows {0}", Target(e.FollowEntity, "", x))
                    : " · " + x.F("follows slot {0}", e.FollowEntity) : ""); break;
            // Shows the catalog label and the slot padded to three digits, so sound 7 reads slot
            // 007.
            case "Sound": result = x.F("Play {0}", x.N(RetailSoundCatalog.Label(e.Sound))) + " · " + x.F("slot {0}", e.Sound.ToString("000", CultureInfo.CurrentCulture)); break;
            // Owner 8 is written out as Wildlife so it does not depend on the TribeNames path; a
            // custom unit choice adds the variant's name.
            case "Spawn": result = x.F("Spawn {0} for {1} at {2}, {3}", x.N(AssetName(e.SpawnClass)), e.SpawnOwner == 8 ? x.N("Wildlife") : Tribe(e.SpawnOwner, x), e.X, e.Y) +
                (e.UsesCustomUnit ? " · " + x.F("as custom unit {0}", CustomName(e.AssetVariant, x)) : ""); break;
            // Clamps the source type to 1 to 25, the unit and creature range of AssetName.
            case "ConvertUnits": result = x.F("Turn {0} of {1} in this region into {2}",
                x.N(AssetName(Math.Clamp(e.UnitType, 1, 25))), TribeName(e.Tribe, x), CustomName(e.AssetVariant, x)); break;
            // Remove chooses take over give; Amount is shown as stored.
            case "Food": result = e.Remove ? x.F("Take {0} food from {1}", e.Amount, TribeName(e.Tribe, x))
                    : x.F("Give {0} food to {1}", e.Amount, TribeName(e.Tribe, x)); break;
            // Says everywhere unless limited to the region, then appends the custom-unit
            // restriction when set.
            case "RemoveUnits": result = x.F("Remove {0} of {1}", UnitTypeName(e.UnitType, false, x), TribeName(e.Tribe, x)) +
                (e.InRegion ? x.Part("only in this region") : x.Part("everywhere")) + OnlyCustom(e.UsesCustomUnit, e.AssetVariant, x); break;
            // Only Attack uses a target; every other order reads as a move to X, Y. The region
            // restriction is added to both.
            case "Order": result = (e.Order == "Attack" ? Fix166Events.EventTargets && EntityName is not null
                    ? x.F("Order {0} of {1} to attack {2}", UnitTypeName(e.UnitType, false, x), TribeName(e.Tribe, x), Target(e.TargetEntity, "", x))
                    : x.F("Order {0} of {1} to attack slot {2}", UnitTypeName(e.UnitType, false, x), TribeName(e.Tribe, x), e.TargetEntity)
                    : x.F("Order {0} of {1} to move to {2}, {3}", UnitTypeName(e.UnitType, false, x), TribeName(e.Tribe, x), e.X, e.Y)) +
                    (e.InRegion ? x.Part("only in this region") : ""); break;
            // Enabled chooses allow or forbid; the unit type is clamped to the unit range 1 to 13.
            case "Roster": result = x.F(e.Enabled ? "Allow {0} to train {1}" : "Forbid {0} to train {1}", TribeName(e.Tribe, x), x.N(AssetName(Math.Clamp(e.UnitType, 1, 13)))); break;
            // Only Enemy reads as enemies; any other relation reads as allies.
            case "Diplomacy": result = x.F(e.Relation == "Enemy" ? "{0} and {1} become enemies" : "{0} and {1} become allies", TribeName(e.Tribe, x), TribeName(e.OtherTribe, x)); break;
            // Names the switched box through the list of all boxes, as EventFired does.
            case "EventSwitch": result = x.F(e.Enabled ? "Switch on “{0}”" : "Switch off “{0}”", EventName(all, e.TargetEvent, x)); break;
            // FromTribe gives up the matching units and Tribe receives them; buildings are
            // mentioned only when included.
            case "Ownership": result = x.F("Give {0} of {1} in this region to {2}",
                UnitTypeName(e.UnitType, false, x), TribeName(e.FromTribe, x), TribeName(e.Tribe, x)) +
                (e.IncludeBuildings ? x.Part("buildings too") : ""); break;
            // Tribes set to Owner or Allies narrows the lock in the text; any other value adds
            // nothing.
            case "LockControl": result = (e.Letterbox ? x.N("Lock player control") + x.Part("cinema bars") : x.N("Lock player control")) +
                    (e.Tribes == "Owner" ? x.Part("only the activating tribe") : e.Tribes == "Allies" ? x.Part("the activating tribe and allies") : ""); break;
            case "UnlockControl": result = x.N("Give control back to the players"); break;
            // Item types are clamped to 1 to 29 before the label lookup.
            case "GiveItem": result = x.F("Give {0} to {1}", x.N(GameNames.GetItemLabel(Math.Clamp(e.ItemType, 1, 29))), Target(e.TargetEntity, "", x)); break;
            case "SetHealth": result = x.F("Set the health of {0} to {1}%", Target(e.TargetEntity, "", x), e.Percent); break;
            case "KillUnit": result = x.F("{0} dies", Target(e.TargetEntity, "", x)); break;
            case "Music": result = x.N("Play the next music track"); break;
            // A null or zero Seconds means the countdown is hidden; otherwise Clock formats the
            // time and a non-empty label follows untranslated.
            case "Countdown": result = e.Seconds.GetValueOrDefault() != 0 ? x.F("Countdown {0}", Fix166Events
                        .Clock(e.Seconds!.Value)) + (e.Text.Length > 0 ? " · " + e.Text : "")
                    : x.N("Hide the countdown"); break;
            case "Objective": result = e.Clear ? x.N("Clear the objective line") : x.F("Objective: {0}", e.Text); break;
            // Set shows the value as stored; for an add, a negative value is written as
            // subtracting its absolute value, so -3 reads Subtract 3 from counter.
            case "Counter": result = e.CounterOp == "Set"
                    ? x.F("Set counter “{0}” to {1}", CounterLabel(e.CounterIndex, x), e.CounterValue)
                    : e.CounterValue < 0
                        ? x.F("Subtract {0} from counter “{1}”", -e.CounterValue, CounterLabel(e.CounterIndex, x))
                        : x.F("Add {0} to counter “{1}”", e.CounterValue, CounterLabel(e.CounterIndex, x)); break;
            default: result = e.Kind; break;
        }
        return result;
    }

    /// <summary>
    /// English-only counter name.
    /// </summary>
    internal static string CounterLabel(int index) => CounterLabel(index, SummaryText.English);

    /// <summary>
    /// A non-empty name from CounterName wins. Otherwise a negative index is marked missing and a
    /// valid one is shown one-based, so index 0 reads 1, the number a message writes as {1}.
    /// </summary>
    private static string CounterLabel(int index, SummaryText x)
    {
        var name = CounterName?.Invoke(index);
        return name is { Length: > 0 } ? name
            : index < 0 ? x.N("[Missing counter]")
                : (index + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps a comparison code to its label through its position in CounterCompares; an unknown code
    /// is returned unchanged.
    /// </summary>
    internal static string CompareLabel(string compare)
    {
        var index = Array.IndexOf(Fix166Events.CounterCompares, compare);
        return index < 0 ? compare : CompareLabels[index];
    }

    /// <summary>
    /// Builds the message suffix: audience from To, with ToTribe named only for Tribe, then the
    /// number of extra language texts, the speaker when not empty, and a marker when a portrait is
    /// set.
    /// </summary>
    private static string AudienceSuffix(CustomMapFile.TriggerEvent e, SummaryText x)
    {
        var audience = e.To switch
        {
            "Owner" => x.Part("only the activating tribe"),
            "Allies" => x.Part("the activating tribe and allies"),
            "Tribe" => " · " + x.F("only {0}", TribeName(e.ToTribe, x)),
            _ => ""
        };
        var translations = e.Texts is { Count: > 0 } texts ? " · " + x.F("{0} translations", texts.Count) : "";
        var speaker = e.Speaker is { Length: > 0 } ? " · " + x.F("speaker {0}", e.Speaker) : "";
        return audience + translations + speaker + (e.Portrait is null ? "" : x.Part("portrait"));
    }

    /// <summary>True when the trigger's name, built-in type, activation, actions, generated English
    /// summary or visible interface text matches the search text (case-insensitive).</summary>
    internal static bool MatchesSearch(CustomMapFile.TriggerBox trigger, string query) =>
        MatchesSearchIn(trigger, query, null);

    /// <summary>
    /// Case-insensitive ordinal containment over the whole search text; an empty query is contained
    /// in any string, so it matches every trigger.
    /// </summary>
    internal static bool MatchesSearchIn(CustomMapFile.TriggerBox trigger, string query,
        IEnumerable<CustomMapFile.TriggerBox>? all) =>
        SearchText(trigger, all).Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Concatenates, space-separated, the name, raw activation, condition label and English summary
    /// each followed by its translation, a switched-off marker, and per action its kind, text,
    /// label and summary. Words in English or in the translated language therefore find the
    /// trigger.
    /// </summary>
    internal static string SearchText(CustomMapFile.TriggerBox trigger,
        IEnumerable<CustomMapFile.TriggerBox>? all)
    {
        var text = new StringBuilder(trigger.Name).Append(' ').Append(trigger.Activation);
        // Adds a value and its translation side by side, so a search in either language hits.
        void Add(string value) => text.Append(' ').Append(value).Append(' ')
            .Append(EditorLocalization.Translate(value));

        var condition = Array.IndexOf(Conditions, trigger.Activation);
        if (condition >= 0) Add(ConditionLabels[condition]);
        Add(ConditionSummaryIn(trigger, all));
        if (!trigger.Enabled) Add("Starts switched off");
        foreach (var action in trigger.Events)
        {
            // Kind and text go in untranslated, as stored.
            text.Append(' ').Append(action.Kind).Append(' ').Append(action.Text);
            var index = Array.IndexOf(Actions, action.Kind);
            if (index >= 0) Add(ActionLabels[index]);
            Add(ActionSummaryIn(action, all));
        }
        return text.ToString();
    }

    /// <summary>
    /// The event's own words as the list and search show them (name, condition, switch state,
    /// each action's kind, text and summary), in English: any rename or edit changes it.
    /// </summary>
    internal static string DisplayedText(CustomMapFile.TriggerBox trigger) =>
        string.Join("\n", [trigger.Name, trigger.Activation, ConditionSummary(trigger), trigger.Enabled ? "" : "Starts switched off",
            .. trigger.Events.Select(e => e.Kind + " " + e.Text + " " + ActionSummary(e))]);

    /// <summary>Preset for the "add a typical event" button. <paramref name="template" /> indexes
    /// <see cref="TemplateLabels" />; <paramref name="spawnClass" /> is the unit on the map, if any.</summary>
    internal static CustomMapFile.TriggerBox Template(int template, int owner, int x, int y, int width, int height, int spawnClass)
    {
        // Every preset starts as a one-shot box on the given area, with the owner clamped to
        // tribes 0 to 7.
        var trigger = new CustomMapFile.TriggerBox { Owner = Math.Clamp(owner, 0, 7), X = x, Y = y, Width = width, Height = height, Once = true };
        switch (template)
        {
            // Indices 0 to 2 pick a preset; any other value, negative included, falls to the
            // custom area event.
            case 0:
                trigger.Name = "Discovery message";
                trigger.Activation = "Discovery";
                trigger.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "A hidden place has been discovered." });
                break;
            case 1:
                trigger.Name = "Timed reinforcements";
                trigger.Activation = "Timer";
                trigger.AfterSeconds = 120;
                trigger.RequiredUnits = 0;
                // Ids 14 and above are creatures or buildings in AssetName's ranges, so such a
                // spawn is given to Wildlife (tribe 8) instead of the owner. The spawn tile is the
                // x, y passed in, not the area's centre.
                trigger.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Spawn", SpawnClass = spawnClass, SpawnOwner = spawnClass >= 14 ? 8 : trigger.Owner, X = x, Y = y });
                trigger.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Reinforcements have arrived." });
                break;
            case 2:
                trigger.Name = "Building milestone";
                trigger.Activation = "BuildingCount";
                trigger.BuildingType = 0x1B;
                // A count of 1 makes the message fire as soon as the owner has one building of
                // this type.
                trigger.RequiredCount = 1;
                trigger.RequiredUnits = 0;
                trigger.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Your barracks is ready." });
                break;
            default:
                trigger.Name = "Custom event";
                trigger.Activation = "Area";
                trigger.RequiredUnits = 1;
                trigger.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Enter the area." });
                break;
        }
        return trigger;
    }

    /// <summary>Templates below 4 return the single event of <see cref="Template" />; templates 4-7
    /// return events on the selected area, the cinematic opening as two linked events.</summary>
    internal static List<CustomMapFile.TriggerBox> TemplateEvents(int template, int owner, int x, int y,
        int width, int height, int spawnClass, int other, int target)
    {
        // Indices below 4, negatives included, return the single box of Template wrapped in a
        // list.
        if (template < 4)
            return [Template(template, owner, x, y, width, height, spawnClass)];
        // Clamped here as well because the boxes below are built directly, not through Template.
        owner = Math.Clamp(owner, 0, 7);
        // Shared start for templates 4 to 7: a one-shot GameStart box on the area with no unit
        // requirement; cases 6 and 7 replace the activation.
        var first = new CustomMapFile.TriggerBox { Owner = owner, X = x, Y = y, Width = width, Height = height, Once = true, RequiredUnits = 0,
            Activation = "GameStart" };
        // The area's centre by integer division: x 10 and width 7 give 13.
        var middle = x + width / 2;
        var middleY = y + height / 2;
        switch (template)
        {
            case 4:
                first.Name = "Cinematic opening";
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "LockControl", Letterbox = true });
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "RevealFog", RevealSeconds = 30 });
                // Return false keeps the camera on the centre after its 120 game ticks;
                // UnlockControl in the second box releases the held camera.
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Camera", X = middle, Y = middleY, Duration = 120, Return = false });
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "A new land lies ahead." });
                // Linked to the first box by its Id with AfterSeconds 6, so it fires six seconds
                // after the opening; both boxes must be added to the map for the link to resolve.
                var second = new CustomMapFile.TriggerBox { Name = "End of the opening", Owner = owner, X = x, Y = y, Width = width, Height = height, Once = true, RequiredUnits = 0,
                    Activation = "EventFired", SourceEvent = first.Id, AfterSeconds = 6 };
                second.Events.Add(new CustomMapFile.TriggerEvent { Kind = "UnlockControl" });
                second.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "The journey begins." });
                return [first, second];
            case 5:
                first.Name = "Reveal an area at the start";
                // RevealSeconds 0 keeps the area revealed for the whole match.
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "RevealFog", RevealSeconds = 0 });
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Scouts have mapped this area." });
                return [first];
            case 6:
                first.Name = "Alliance betrayal";
                first.Activation = "Timer";
                // 600 seconds is ten minutes of game time.
                first.AfterSeconds = 600;
                // The owner turns against the other tribe, clamped to 0 to 7; the Diplomacy action
                // changes the relation both ways.
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Diplomacy", Tribe = owner, OtherTribe = Math.Clamp(other, 0, 7), Relation = "Enemy" });
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "Your ally has betrayed you!" });
                return [first];
            // Index 7 and anything above: the target slot chooses the unit whose death declares
            // victory for the activating tribe.
            default:
                first.Name = "Boss killed";
                first.Activation = "UnitKilled";
                first.TargetEntity = target;
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Message", Text = "The tyrant has fallen!" });
                first.Events.Add(new CustomMapFile.TriggerEvent { Kind = "Win" });
                return [first];
        }
    }
}
}
