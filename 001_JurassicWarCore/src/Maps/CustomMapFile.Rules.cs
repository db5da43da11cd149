using System.Buffers.Binary;

namespace JurassicWar.Core.Maps;

// Format versions, the limits they lift, and the entity and trigger queries the event editor uses.
public sealed partial class CustomMapFile
{
    /// <summary>The newest map format this editor writes (16: animated message portraits).</summary>
    public const int MaximumVersion = 16;
    private const int SlotBytes = 96, Slots = 600;

    /// <summary>
    /// The fixed length of each section in <see cref="SectionNames"/> order, 0 where it has none:
    /// GI is 7072 bytes (the editor refuses any other) and OB holds 600 records of 96. No code fixes
    /// SI, OI, OM or EV, and BI, BG and MO follow the map's row stride (PwarMap).
    /// </summary>
    public static readonly IReadOnlyList<int> SectionSizes = [0, 7072, Slots * SlotBytes, 0, 0, 0, 0, 0, 0];
    // OB is an intrusive list: its head is the uint32 at GI 190, each record links on at +92.
    private const int ObListHead = 190, ObNext = 92;

    /// <summary>
    /// The rules name the game applies to a map of this format. Format 4, the first with scripted
    /// events, is "native-1.13A" (as the event editor writes it); older formats keep the classic
    /// rules and newer ones name their format.
    /// </summary>
    public static string RulesFor(int version) =>
        version < 4 ? "classic" : version == 4 ? "native-1.13A" : $"native-1.13A-format{version}";

    /// <summary>The format the document is saved in: its version, raised to the newest format it uses.</summary>
    public int SavedFormat() => Math.Max(Info.Version, NeededFormat(Info));

    // Any scripted event needs format 4, the first that has them (RulesFor).
    private static int NeededFormat(Manifest info) =>
        UsesFormat16(info) ? 16 : UsesFormat15(info) ? 15 : UsesFormat14(info) ? 14 : UsesFormat13(info) ? 13
        : UsesFormat12(info) ? 12 : UsesFormat11(info) ? 11 : Rows(info).Any() ? 4 : 1;

    // Format 11 (1.12.140) brought alliances, more events and actions, cinematics and the
    // conditions and actions listed after the original ones.
    private static readonly string[] Format11Conditions = ["TribeEliminated", "BuildingCaptured", "UnitLevel", "EventFired"];
    private static readonly string[] Format11Actions =
        ["Food", "RemoveUnits", "Order", "Roster", "Diplomacy", "EventSwitch", "Ownership", "LockControl", "UnlockControl", "ConvertUnits"];
    // Format 15 (1.12.166): counters, repeating timers, message audiences and translations, and
    // the conditions and actions of that release.
    private static readonly string[] Format15Conditions = ["Counter", "Food", "UnitInRegion", "BuildingsInRegion", "FewerUnits"];
    private static readonly string[] Format15Actions = ["Counter", "GiveItem", "SetHealth", "KillUnit", "Music", "Countdown", "Objective"];

    private static IEnumerable<TriggerBox> Rows(Manifest info) => (info.Triggers ?? []).Where(t => t is not null);
    private static IEnumerable<TriggerEvent> Actions(Manifest info) => Rows(info).SelectMany(t => t.Events ?? []).Where(e => e is not null);

    public static bool UsesFormat11(Manifest info) =>
        info.Alliances?.Count > 0 || (info.Triggers?.Count ?? 0) > TriggerLimit(1)
        || Rows(info).Any(t => (t.Events?.Count ?? 0) > ActionLimit(1) || Format11Conditions.Contains(t.Activation))
        || Actions(info).Any(e => Format11Actions.Contains(e.Kind) || e.Letterbox);

    /// <summary>Custom units in scripted events.</summary>
    public static bool UsesFormat12(Manifest info) =>
        Rows(info).Any(t => t.UsesCustomUnit) || Actions(info).Any(e => e.UsesCustomUnit);

    /// <summary>Defeat and item pick-up events.</summary>
    public static bool UsesFormat13(Manifest info) =>
        Rows(info).Any(t => t.Activation is "ItemPickedUp" or "PlayerDefeated") || Actions(info).Any(e => e.Kind == "Defeat");

    /// <summary>Message on-screen times.</summary>
    public static bool UsesFormat14(Manifest info) => Actions(info).Any(e => e.Kind == "Message" && e.Seconds is not null);

    public static bool UsesFormat15(Manifest info) =>
        info.Counters?.Count > 0
        || Rows(info).Any(t => Format15Conditions.Contains(t.Activation) || t.Activation == "Timer" && !t.Once)
        || Actions(info).Any(e => Format15Actions.Contains(e.Kind)
            || e.Kind == "Message" && (e.Texts?.Count > 0 || e.To is { Length: > 0 } to && to != "All"
                || e.Speaker is { Length: > 0 } || e.Portrait is { Length: > 0 })
            || e.Kind == "Camera" && e.To is { Length: > 0 } camera && camera != "Owner"
            || e.Kind == "LockControl" && e.Tribes is { Length: > 0 } locked && locked != "All");

    /// <summary>Animated message portraits.</summary>
    public static bool UsesFormat16(Manifest info) => Actions(info).Any(AnimatedPortraits.IsAnimated);

    /// <summary>
    /// The stats a UnitLevel event can watch, in the event editor's order, with the highest value it
    /// accepts (the editor's rule: Experience 1–10000000, the others 1–255).
    /// </summary>
    public static readonly IReadOnlyList<(string Stat, int Maximum)> LevelStats =
        [("Experience", 10_000_000), ("Health", 255), ("Attack", 255), ("Defence", 255), ("Vision", 255), ("Magic", 255)];

    /// <summary>Actions per scripted event: four in the classic formats, eight from format 11.</summary>
    public static int ActionLimit(int version) => version >= 11 ? 8 : 4;
    /// <summary>Scripted events per map: 32 in the classic formats, 64 from format 11.</summary>
    public static int TriggerLimit(int version) => version >= 11 ? 64 : 32;

    /// <summary>
    /// Conditions that stay true once met, so a repeating event would fire on every check; they
    /// must fire once. <paramref name="refires"/> says the game re-arms repeating events.
    /// </summary>
    public static bool ActivationRequiresOnce(string activation, bool refires) =>
        refires && activation is "GameStart" or "UnitKilled" or "BuildingDestroyed" or "TribeEliminated" or "PlayerDefeated" or "CustomUnitsDestroyed";

    /// <summary>The OB slots on the map's entity list (walked from GI 190; damaged links end the walk).</summary>
    public static HashSet<int> LiveEntitySlots(byte[] gi, byte[] ob)
    {
        HashSet<int> slots = [];
        if (gi.Length < ObListHead + 4) return slots;
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(ObListHead));
        while (offset != 0 && offset % SlotBytes == 0 && offset + SlotBytes <= ob.Length && slots.Count < Slots
            && slots.Add((int)(offset / SlotBytes)))
            offset = BinaryPrimitives.ReadUInt32LittleEndian(ob.AsSpan((int)offset + ObNext));
        return slots;
    }

    public static bool IsLivingTarget(byte[] gi, byte[] ob, int slot, EntityTarget kind) =>
        IsLivingTarget(LiveEntitySlots(gi, ob), ob, slot, kind);

    /// <summary>
    /// Whether the slot holds a listed entity with health left (byte 10) whose template (byte 0)
    /// fits <paramref name="kind"/>: units and creatures 1-25, buildings 26-39.
    /// </summary>
    public static bool IsLivingTarget(HashSet<int> live, byte[] ob, int slot, EntityTarget kind)
    {
        if (slot is < 1 or >= Slots || !live.Contains(slot) || (slot + 1) * SlotBytes > ob.Length) return false;
        int template = ob[slot * SlotBytes];
        bool unit = template is >= 1 and <= 25, building = template is >= 26 and <= 39;
        return ob[slot * SlotBytes + 10] != 0 && kind switch
        {
            EntityTarget.Unit or EntityTarget.UnitTarget => unit,
            EntityTarget.Building or EntityTarget.BuildingTarget => building,
            _ => unit || building
        };
    }

    /// <summary>The other events that wait for or switch the event <paramref name="id"/>.</summary>
    public static List<TriggerBox> TriggerReferences(Manifest info, Guid id, bool includeSelf) =>
        [.. Rows(info).Where(t => (includeSelf || t.Id != id) && (t.Activation == "EventFired" && t.SourceEvent == id
            || t.Events?.Any(e => e?.Kind == "EventSwitch" && e.TargetEvent == id) == true))];

    /// <summary>Clears every reference to the removed event <paramref name="id"/>.</summary>
    public static void ClearTriggerReferences(Manifest info, Guid id)
    {
        foreach (TriggerBox t in Rows(info))
        {
            if (t.SourceEvent == id) t.SourceEvent = Guid.Empty;
            foreach (TriggerEvent e in (t.Events ?? []).Where(e => e?.TargetEvent == id)) e.TargetEvent = Guid.Empty;
        }
    }

    /// <summary>A deep copy under a new identity.</summary>
    public static TriggerBox DuplicateTrigger(TriggerBox trigger)
    {
        TriggerBox copy = WorldRules.Copy(trigger);
        copy.Id = Guid.NewGuid();
        return copy;
    }
}
