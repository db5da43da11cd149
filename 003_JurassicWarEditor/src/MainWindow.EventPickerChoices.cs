using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>Living entities named for the event pickers, numbered exactly as the game numbers them.</summary>
    internal EventEntityChoice[] EventEntityChoices(CustomMapFile.EntityTarget kind)
    {
        var map = _currentMap;
        if (map == null) return [];
        var choices = new List<EventEntityChoice>();
        // The live set is built once for the scan instead of once per slot.
        var live =
            Fix166Events.PickerScan
            ? CustomMapFile.LiveEntitySlots(map.GI, map.OB)
            : null;
        // Slot 0 is never offered. Each slot is 96 bytes of OB: the asset at +0 and the tribe at
        // +2.
        for (var slot = 1; slot < 600; slot++)
        {
            if (Fix166Events.PickerScan
                    ? !CustomMapFile.IsLivingTarget(live, map.OB, slot, kind)
                    : !CustomMapFile.IsLivingTarget(map.GI, map.OB, slot, kind)) continue;
            var offset = slot * 96;
            var position = MapStartLocations.Position(map, offset);
            choices.Add(new EventEntityChoice(slot,
                $"{EventWorkflowModel.AssetName(map.OB[offset])} · {EventWorkflowModel.TribeName(Math.Min((int)map.OB[offset + 2], 8))} · {position.X}, {position.Y} · slot {slot}"));
        }
        return [.. choices];
    }

    /// <summary>The living entity nearest the clicked tile (in tiles), or 0 when none is within a few tiles.</summary>
    internal int NearestEventEntity(int x, int y, CustomMapFile.EntityTarget kind)
    {
        var map = _currentMap;
        if (map == null) return 0;
        var best = 0;
        var bestDistance = double.MaxValue;
        var live =
            Fix166Events.PickerScan
            ? CustomMapFile.LiveEntitySlots(map.GI, map.OB)
            : null;
        for (var slot = 1; slot < 600; slot++)
        {
            if (Fix166Events.PickerScan
                    ? !CustomMapFile.IsLivingTarget(live, map.OB, slot, kind)
                    : !CustomMapFile.IsLivingTarget(map.GI, map.OB, slot, kind)) continue;
            var position = MapStartLocations.Position(map, slot * 96);
            var distance = Math.Sqrt((position.X - x) * (position.X - x) + (position.Y - y) * (position.Y - y));
            // Strict less-than keeps the lowest slot on a tie.
            if (distance < bestDistance) { bestDistance = distance; best = slot; }
        }
        // Distance is in tiles. An entity 2 right and 2 down (2.83) is picked; 3 right and 1 down
        // (3.16) is not.
        return bestDistance <= 3 ? best : 0;
    }

    /// <summary>The strongest living unit of any tribe but <paramref name="tribe"/>, for reinforcements sent at the enemy.</summary>
    internal int StrongestEnemyUnit(int tribe)
    {
        var map = _currentMap;
        if (map == null) return 0;
        var live = Fix166Events.PickerScan ? CustomMapFile.LiveEntitySlots(map.GI, map.OB) : null;
        // Ordered by the byte at +8, highest first, then by the lowest slot. With no match
        // FirstOrDefault gives 0, which is never a listed slot.
        return Enumerable.Range(1, 599)
            .Where(slot => (Fix166Events.PickerScan ? CustomMapFile.IsLivingTarget(live, map.OB, slot, CustomMapFile.EntityTarget.Unit) : CustomMapFile.IsLivingTarget(map.GI, map.OB, slot, CustomMapFile.EntityTarget.Unit)) && map.OB[slot * 96 + 2] != tribe)
            .OrderByDescending(slot => map.OB[slot * 96 + 8])
            .ThenBy(slot => slot)
            .FirstOrDefault();
    }

    /// <summary>Events other than <paramref name="current"/>, for the reference picker. <paramref name="includeCurrent"/> offers the event itself too, for snapshots.</summary>
    internal static EventReferenceChoice[] EventReferenceChoices(
        IEnumerable<CustomMapFile.TriggerBox>? triggers, Guid current, bool includeCurrent) =>
        (triggers ?? [])
            .Where(t => t != null && (includeCurrent || t.Id != current))
            .Select(t => new EventReferenceChoice(t.Id,
                t.Id == current ? t.Name + " · this event" : t.Name))
            .ToArray();

    /// <summary>Asks before <paramref name="target"/> disappears while other events reference it; says what will be cleared first. Returns whether the event may be removed.</summary>
    internal bool ConfirmEventRemoval(Window owner, CustomMapFile.TriggerBox target, out List<string> cleared)
    {
        cleared = [];
        if (_customMapInfo == null) return true;
        // The other events are listed only after the user confirms.
        var users = CustomMapFile.TriggerReferences(_customMapInfo, target.Id, false);
        if (users.Count == 0) return true;
        // Only the first five names are quoted, to keep the message short.
        var names = string.Join(", ", users.Take(5).Select(u => "\"" + u.Name + "\""));
        if (MessageBox.Show(owner,
                $"Other events use \"{target.Name}\": {names}. Remove it anyway? Their reference is cleared, and Save names them until you choose another event.",
                "Event in use", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return false;
        cleared = users.Select(u => u.Name).ToList();
        return true;
    }

    /// <summary>Shows a combo box's item description as a tooltip on each row; the dropdown itself offers none.</summary>
    private static void ItemTips(ComboBox box, string[] labels, string[] tips)
    {
        // Based on the theme's ComboBoxItem style so rows keep their look. A label without a tip
        // gets an empty tooltip.
        var container = new Style(typeof(ComboBoxItem), Application.Current?.TryFindResource(typeof(ComboBoxItem)) as Style);
        container.Setters.Add(new Setter(ToolTipProperty,
            new Binding { Converter = new LabelTipConverter(label =>
            {
                var index = Array.IndexOf(labels, label);
                return index >= 0 && index < tips.Length ? tips[index] : "";
            }) }));
        box.ItemContainerStyle = container;
    }

    /// <summary>The map's assigned unit packs as custom unit choices, read through the pack's files.</summary>
    internal CustomUnitChoice[] CustomUnitChoices()
    {
        var references = _customMapInfo?.AssetPacks;
        if (references == null || references.Count == 0) return [];
        try
        {
            // Pack sources are restored before the packs are read. A pack that can't be read
            // empties the whole list rather than failing the picker.
            RestorePackSources(_customMapInfo!);
            return AssetPackDependencies.ReadPacks(references)
                .SelectMany(p => p.Item2.Assets
                    .Where(a => a.Independent && a.Template >= 1 && a.Template <= 25)
                    .Select(a => new CustomUnitChoice(p.Item1.Id, a.Id, a.Template,
                        $"{a.Name} · {EventWorkflowModel.AssetName(a.Template)} · {p.Item1.Name}")))
                .ToArray();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The picker's items for a custom unit type: optionally the original units, then the map's custom units, including a row for a variant the map no longer knows.</summary>
    internal static CustomUnitChoice[] CustomUnitPickerItems(
        IEnumerable<CustomUnitChoice> all, bool optional, Guid pack, Guid variant,
        Func<CustomUnitChoice, bool>? suits = null)
    {
        var items = new List<CustomUnitChoice>();
        if (optional) items.Add(new CustomUnitChoice(Guid.Empty, Guid.Empty, 0, "Original units (no custom unit)"));
        // The current pack and variant are kept even when the suits filter rejects them, so the
        // box still shows the stored choice.
        items.AddRange(all.Where(c => suits == null || suits(c) || (c.Pack == pack && c.Variant == variant)));
        // A variant missing from every row gets a placeholder, so the picker does not silently
        // switch to another unit.
        if (variant != Guid.Empty && items.All(c => c.Variant != variant)) items.Add(new CustomUnitChoice(pack, variant, 0, "[Missing custom unit: choose another]"));
        return [.. items];
    }

    /// <summary>Whether the open map has a unit of this class that can serve as prototype for the trigger spawn's custom variant.</summary>
    // A placed unit's custom variant is its instance asset (UnitEntry.AssetId); Id is its template.
    private bool HasTriggerVariantPrototype(int classId, Guid variant) => variant != Guid.Empty &&
        _currentUnitEntries.Any(u => u.Id == classId && u.AssetId == variant);

    internal static string Format12Notice => "This map uses custom units in scripted events (map format 12): it needs game "
        + NativeFeatureGates.CustomUnitEventsNative + " or newer.";

    /// <summary>The pickup trigger's item choices: any item, then the game's items by name (item zero is the thrown club, never picked up).</summary>
    internal static EventEntityChoice[] PickupItemChoices() =>
        [new EventEntityChoice(0, AnyItemLabel),
         .. Enumerable.Range(1, 29).Select(id => new EventEntityChoice(id,
             $"{GameNames.GetItemLabel(id)} · {id:00}"
             + (GameItems.Get(id).Category == GameItems.Category.Relic ? " · relic" : "")))];

    internal static string Format13Notice => "This map uses defeat or item pick-up events (map format 13): it needs game "
        + NativeFeatureGates.DefeatItemEventsNative + " or newer.";

    /// <summary>The map's event warnings, each led by a line break; empty when no map is open or the events can't be read.</summary>
    private string EventWarningText()
    {
        try
        {
            if (_currentMap == null || _customMapInfo == null) return "";
            var check = new CustomMapFile();
            check.Info = _customMapInfo;
            // Sections are listed in the order the file model expects.
            check.Sections = [_currentMap.SI, _currentMap.GI, _currentMap.OB, _currentMap.OI, _currentMap.OM,
                              _currentMap.BI, _currentMap.EV, _currentMap.BG, _currentMap.MO];
            return string.Concat(check.EventWarnings().Select(w => "\n" + w));
        }
        catch (Exception exception) when (exception is InvalidDataException or IndexOutOfRangeException or ArgumentException) { return ""; }
    }

    internal static string Format14Notice => "This map uses message on-screen times (map format 14): it needs game "
        + Fix164.Native164 + " or newer.";

    /// <summary>Wraps a text box in a grid with a placeholder that shows only while the box is empty.</summary>
    internal static Grid WithPlaceholder(Panel panel, TextBox box, string placeholder)
    {
        // The index is taken before removal so the grid goes back where the box was.
        var position = panel.Children.IndexOf(box);
        panel.Children.Remove(box);
        // The Tag is copied so code that finds the field by Tag finds the grid.
        var grid = new Grid { Tag = box.Tag };
        // Not hit-testable, so clicks on the hint reach the box.
        var hint = new TextBlock { Text = placeholder, Foreground = Brushes.Gray, Margin = new Thickness(9, 5, 0, 0), IsHitTestVisible = false };
        grid.Children.Add(box);
        grid.Children.Add(hint);
        void Refresh() => hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Refresh();
        // Runs once so text already in the box hides the hint.
        Refresh();
        panel.Children.Insert(position, grid);
        return grid;
    }

    /// <summary>Map counters in "name=value" lines, optionally marked to show on screen with a trailing "show" word; empty lines are skipped. Null when there are more than 16 counters, a name is empty, longer than 32 characters or holds control characters, or a value is not a whole number within ±1,000,000.</summary>
    internal static List<CustomMapFile.Counter>? ParseCounters(string text)
    {
        var lines = text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // The cap on counters is 16.
        if (lines.Count > Fix166Events.MaximumCounters) return null;
        var counters = new List<CustomMapFile.Counter>();
        foreach (var line in lines)
        {
            // The last '=' splits, so a name may contain '='. A line without one starts at 0.
            var equals = line.LastIndexOf('=');
            var name = (equals < 0 ? line : line[..equals]).Trim();
            var value = (equals < 0 ? "0" : line[(equals + 1)..]).Trim();
            // "show" must stand alone or follow a space. "gold=-5 show" gives -5 and shown,
            // "gold=show" gives 0 and shown, and "gold=5show" fails.
            var show = value.EndsWith(" show", StringComparison.OrdinalIgnoreCase) || value.Equals("show", StringComparison.OrdinalIgnoreCase);
            if (show) value = value.Length > 4 ? value[..^4].Trim() : "0";
            // Invariant culture with only a leading sign allowed, so "1,000" and "+ 5" are
            // rejected.
            if (name.Length < 1 || name.Length > Fix166Events.MaximumCounterName || name.Any(char.IsControl)
                || !int.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var start)
                || start < -Fix166Events.CounterLimit || start > Fix166Events.CounterLimit)
                return null;
            counters.Add(new CustomMapFile.Counter { Name = name, Start = start, Show = show });
        }
        return counters;
    }

    /// <summary>Stores the counters and repoints every reference the editing may have moved: by name when names survived, else to the counter now in that slot, else to none.</summary>
    internal static void ApplyCounters(CustomMapFile.Manifest info, List<CustomMapFile.Counter> counters)
    {
        // Old counters are matched to the new list in two passes. In the first, -2 marks an old
        // counter whose name found no free match; after the second, -1 means its references point
        // to no counter.
        var old = info.Counters ?? [];
        var map = new int[old.Count];
        var taken = new bool[counters.Count];
        for (var i = 0; i < old.Count; i++)
        {
            // FindIndex returns the first match, so with a duplicate old name only the first takes
            // that counter and the rest fall to the positional pass.
            var n = counters.FindIndex(n => n.Name == old[i].Name);
            if (n >= 0 && !taken[n]) { map[i] = n; taken[n] = true; }
            else map[i] = -2;
        }
        for (var i = 0; i < old.Count; i++)
        {
            if (map[i] != -2) continue;
            // A counter keeps its slot only when the new counter there is a rename: its slot is
            // not claimed by name, and its name is new. Old [a, b] and new [a, c] map b to 1; old
            // [a, b] and new [b] map a to -1.
            if (i < counters.Count && !taken[i] && old.All(o => o.Name != counters[i].Name))
            { map[i] = i; taken[i] = true; }
            else map[i] = -1;
        }
        // Counters still holds the old list here; it is replaced only after renumbering. An empty
        // list is stored as null.
        Fix166Events.RenumberCounters(info, map);
        info.Counters = counters.Count > 0 ? counters : null;
    }

    /// <summary>Name, tribe and square of a living entity for an event blurb, numbered exactly as the game numbers entities; null for a missing or frozen slot.</summary>
    internal string? EventEntityName(int slot)
    {
        var map = _currentMap;
        if (map == null || slot < 1 || slot > 599) return null;
        // Always scans live slots, whichever picker scan the switch selects.
        if (!CustomMapFile.IsLivingTarget(CustomMapFile.LiveEntitySlots(map.GI, map.OB),
                map.OB, slot, CustomMapFile.EntityTarget.Event)) return null;
        var offset = slot * 96;
        var position = MapStartLocations.Position(map, offset);
        return $"{EditorLocalization.Translate(EventWorkflowModel.AssetName(map.OB[offset]))} ({EditorLocalization.Translate(EventWorkflowModel.TribeName(Math.Min((int)map.OB[offset + 2], 8)))}, {position.X}, {position.Y})";
    }

    /// <summary>The name this map itself gives a tribe slot (eight tribes plus the wildlife), or null when the built-in names stand; the editor language does not change a map's own tribe names.</summary>
    internal string? MapTribeName(int slot) =>
        _customMapInfo?.TribeRules?.FirstOrDefault(r => r?.Slot == slot)?.Name is { Length: > 0 } name
        && name != GameNames.GetTribeLabel(slot) ? name : null;

    /// <summary>The editor learns a setting's optional decoration through the extension switches; the shared event model reaches it through these function seams (targets by index).</summary>
    private void BindEventNames()
    {
        EventWorkflowModel.CustomTribeName = Fix166Events.TribeNames ? MapTribeName : null;
        EventWorkflowModel.EntityName = Fix166Events.EventTargets ? EventEntityName : null;
        // Reads the manifest on each call, so later counter edits show without rebinding.
        EventWorkflowModel.CounterName = i => _customMapInfo?.Counters is { } c && i >= 0 && i < c.Count ? c[i].Name : null;
        // A custom unit is named by its attached pack's definition.
        EventWorkflowModel.CustomUnitName = id => _independentAssets.TryGetValue(id, out var definition) ? definition.Name : null;
    }

    /// <summary>The tribe names an event's tribe box offers: the eight tribes, and the wildlife too when asked.</summary>
    internal string[] EventTribeChoices(bool wildlife) =>
        Enumerable.Range(0, wildlife ? 9 : 8).Select(EventWorkflowModel.TribeName).ToArray();

    /// <summary>Before a map entity is deleted, clears it from the events that target it and says which events need a new target.</summary>
    private void ForgetEventTargets(int offset)
    {
        // Offsets below 96 are slot 0, which no event targets.
        if (!Fix166Events.EventTargets || _customMapInfo?.Triggers == null || offset < 96) return;
        var slot = offset / 96;
        if (Fix166Events.TargetReferences(_customMapInfo, slot).Count == 0) return;
        var unit = _currentUnitEntries.FirstOrDefault(u => u.Offset == offset);
        // Pixels to tiles, 32 to a tile. -1 when no unit entry has this offset.
        var x = unit == null ? -1 : unit.Xpx / 32;
        var y = unit == null ? -1 : unit.Ypx / 32;
        // Clamped to the map's last row and column. A -1 stays -1.
        if (_currentMap != null) { x = Math.Min(x, _currentMap.Width - 1); y = Math.Min(y, _currentMap.Height - 1); }
        var cleared = Fix166Events.ClearTargetReferences(_customMapInfo, slot, x, y);
        if (cleared.Count > 0)
            StudioStatus.Text = "The deleted entity was the target of these scripted events, which now need a new target before Save: "
                + string.Join(", ", cleared.Take(5).Select(n => "\"" + n + "\"")) + ".";
    }

    /// <summary>The open map and its manifest as a trace model, or null when one is missing.</summary>
    private CustomMapFile? EventCheckFile()
    {
        if (_currentMap == null || _customMapInfo == null) return null;
        var file = new CustomMapFile();
        file.Info = _customMapInfo;
        file.Sections = [_currentMap.SI, _currentMap.GI, _currentMap.OB, _currentMap.OI, _currentMap.OM,
                         _currentMap.BI, _currentMap.EV, _currentMap.BG, _currentMap.MO];
        return file;
    }

    /// <summary>Custom unit choices keyed by pack and variant, the way the trace model looks them up.</summary>
    internal static Dictionary<(Guid Pack, Guid Variant), CustomAssetPack.Definition>? EventVariants(IEnumerable<CustomUnitChoice>? units)
    {
        if (units == null) return null;
        // A repeated pack and variant pair throws ArgumentException, which EventSaveProblems
        // reports as its single problem.
        return units.ToDictionary(u => (u.Pack, u.Variant),
            u => new CustomAssetPack.Definition { Id = u.Variant, Template = u.Template, Independent = true });
    }

    /// <summary>Checks the open map's events before every save; a problem reading them comes back as a single entry without a track.</summary>
    internal List<(int Track, string Message)> EventSaveProblems(IEnumerable<CustomUnitChoice>? units = null)
    {
        if (!Fix166Events.EventChecks) return [];
        var file = EventCheckFile();
        if (file == null) return [];
        // Variants are passed only for format 12 maps. A read failure comes back with track -1.
        try { return file.EventSaveProblems(CustomMapFile.UsesFormat12(file.Info) ? EventVariants(units) : null); }
        catch (Exception exception) when (exception is InvalidDataException or IndexOutOfRangeException or ArgumentException or System.Text.Json.JsonException) { return [(-1, exception.Message)]; }
    }
}
