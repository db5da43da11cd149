/*
 * Holds map-editing switches, each read once at class initialization and on unless its environment
 * variable is exactly "0". It also holds the key gestures the editor already claims and a test for
 * whether a trigger points at a single entity.
 */
namespace JurassicWar.Core.Maps;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// ReservedKeys ignores case, so "ctrl+a" counts as taken. NamesOneEntity counts a reference only
/// when it is neither null nor 0, on the trigger itself or on any event's target or follow field,
/// and it never matches a null event.
/// </summary>
public static class Fix167Map
{
    /// <summary>
    /// The setters are private, so only code inside this class can change a switch after start-up.
    /// </summary>
    public static bool ClipboardMask { get; private set; } = Read("JW_EDITOR_CLIPBOARD_MASK");
    public static bool ClickOnce  { get; private set; } = Read("JW_EDITOR_CLICK_ONCE");
    public static bool LockEdits  { get; private set; } = Read("JW_EDITOR_LOCK_EDITS");
    public static bool OneGroundRule { get; private set; } = Read("JW_EDITOR_ONE_GROUND_RULE");
    public static bool MirrorEvents  { get; private set; } = Read("JW_EDITOR_MIRROR_EVENTS");
    public static bool NotesResize { get; private set; } = Read("JW_EDITOR_NOTES_RESIZE");
    public static bool PortableTools { get; private set; } = Read("JW_EDITOR_PORTABLE_TOOLS");
    public static bool HotkeyFix     { get; private set; } = Read("JW_EDITOR_HOTKEY_FIX");
    public static bool MirrorRoam    { get; private set; } = Read("JW_EDITOR_MIRROR_ROAM");
    public static bool SaveViewChoices { get; private set; } = Read("JW_EDITOR_SAVE_VIEW_CHOICES");
    public static bool PrefabMerge     { get; private set; } = Read("JW_EDITOR_PREFAB_MERGE");
    public static bool SelectedCells   { get; private set; } = Read("JW_EDITOR_SELECTED_CELLS");
    public static bool ClipboardPublish { get; private set; } = Read("JW_EDITOR_CLIPBOARD_PUBLISH");
    public static bool HistoryJumpSafe  { get; private set; } = Read("JW_EDITOR_HISTORY_JUMP_SAFE");
    public static bool MinimapMargin    { get; private set; } = Read("JW_EDITOR_MINIMAP_MARGIN");

    /// <summary>Key gestures the editor already uses.</summary>
    public static readonly HashSet<string> ReservedKeys =
        new(System.StringComparer.OrdinalIgnoreCase)
        { "F5", "Ctrl+A", "Ctrl+F", "Ctrl+Shift+Z" };

    /// <summary>Whether the trigger or one of its events names a single entity.</summary>
    public static bool NamesOneEntity(CustomMapFile.TriggerBox trigger) =>
        trigger.TargetEntityJson is not null and not 0
        || trigger.Events.Any(e => e is { TargetEntityJson: not null and not 0 } or { FollowEntityJson: not null and not 0 });

    /// <summary>
    /// The property initializers above call this during class initialization; an unset variable
    /// gives null, which is not "0", so the switch is on.
    /// </summary>
    private static bool Read(string name) =>
        Environment.GetEnvironmentVariable(name) != "0";
}
