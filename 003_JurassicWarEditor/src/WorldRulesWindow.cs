/*
 * Runs a WPF editor for the spell and tribe rules of one map, or of a standalone preset library
 * file, and keeps every edit in an in-memory `Draft` until it is applied or saved. The spell tab
 * pairs a filterable effect list with a form, and the tribe tab pairs eight player slots with four
 * section tabs. Form values reach `Draft` only through `KeepSpell` and `KeepTribe`, which validate
 * them and replace the entry with the same `Bit` or `Slot`. Two dirty flags and a JSON snapshot of
 * the last applied or saved draft decide whether there are unapplied changes. `_binding` silences
 * change handlers while code fills controls. In map mode `Apply` passes a copy of the draft to the
 * host callback. In library mode the file is saved only while its bytes still match the snapshot
 * taken at open or at the last save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using JurassicWar.Editor.Localization;
using Application = System.Windows.Application;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using MediaImage = System.Windows.Controls.Image;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace JurassicWar.Editor;

/// <summary>
/// Holds the spell form, the tribe form and the animation preview, and routes the commit, apply,
/// save and close decisions through the shared dirty flags, `_invalidFields` and the status line.
/// </summary>
internal sealed class WorldRulesWindow : Window
{
    /// <summary>
    /// A roster combo entry: `Id` null means the original unit, and a Guid names an attached asset.
    /// `ToString` returns `Name`, so the combo box shows only the label.
    /// </summary>
    private sealed record Choice(Guid? Id, string Name)
    { public override string ToString() => Name; }
    /// <summary>
    /// Labels a tribe slot and reads `Draft` through the delegate on every conversion, so the label
    /// stays current after `ConfigureLibraryDocument` assigns a new `Draft` and after
    /// `Items.Refresh` re-runs the binding.
    /// </summary>
    private sealed class TribeLabelConverter(Func<WorldRules.Library> draft) : IValueConverter, IAuthoredPresentationConverter
    {
        /// <summary>
        /// True only when the value is an int slot that has an authored tribe entry in the draft.
        /// Any other value gives false.
        /// </summary>
        public bool IsAuthored(object? source) => source is int slot && draft().Tribes.Any(tribe => tribe.Slot == slot);
        public object Convert(object? value, Type t, object? p, CultureInfo c)
        {
            // The bound item is the int slot itself, because the template binding has no path. Any
            // other value shows as empty text.
            if (value is not int slot) return "";
            var tribe = draft().Tribes.FirstOrDefault(item => item.Slot == slot);
            // The shown number is 1-based. For example, slot 2 with an authored tribe named "Reds"
            // shows "3 · Reds". An unauthored slot falls back to the game's label for that slot.
            return $"{slot + 1} · {tribe?.Name ?? GameNames.GetTribeLabel(slot)}";
        }
        /// <summary>
        /// The label is display only, so converting back is refused.
        /// </summary>
        public object ConvertBack(object? value, Type t, object? p, CultureInfo c)
            => throw new NotSupportedException();
    }
    /// <summary>
    /// Source of unit names and of the "tribes" heritage rows. `First` lookups against `Units`
    /// throw when a template id is absent.
    /// </summary>
    private readonly CombatCatalog _catalog;
    /// <summary>
    /// Attached roster asset definitions. `UpdateAssets` replaces them, which is why the field is
    /// not readonly. Choices are matched on both `Id` and `Template`.
    /// </summary>
    private CustomAssetPack.Definition[] _assets;
    /// <summary>
    /// Artwork lookup taking a unit template, a tribe slot and an asset id, where `Guid.Empty`
    /// means the original artwork. It may return null, which leaves an image empty.
    /// </summary>
    private readonly Func<int, int, Guid, System.Windows.Media.ImageSource?> _image;
    /// <summary>
    /// Host callback that receives a copy of `Draft` when `Apply` finds unapplied changes.
    /// </summary>
    private readonly Action<WorldRules.Library> _apply;
    private readonly System.Windows.Controls.ListBox _spells = new(), _tribes = new();
    private readonly System.Windows.Controls.TextBox _search = new() { Width = 210 }, _spellName = new() { MaxLength = 80 },
        _spellDescription = new() { MaxLength = 2000, AcceptsReturn = true, Height = 70, TextWrapping = System.Windows.TextWrapping.Wrap },
        _unlock = new(), _cost = new(), _power = new();
    private readonly System.Windows.Controls.TextBox _tribeName = new() { MaxLength = 80 },
        _tribeDescription = new() { MaxLength = 2000, AcceptsReturn = true, Height = 70, TextWrapping = System.Windows.TextWrapping.Wrap },
        _food = new(), _color = new() { MaxLength = 6, Text = "000000" };
    private readonly System.Windows.Controls.CheckBox _foodOverride = new() { Content = "Custom starting food" },
        _spellOverride = new() { Content = "Custom spell availability for this tribe" },
        _colorOverride = new() { Content = "Custom tribe colour" },
        _trainingOverride = new() { Content = "Choose this tribe's unit training buildings" };
    private readonly System.Windows.Controls.Border _colorSwatch = new()
    {
        Width = 70,
        Height = 28,
        Margin = new(8),
        BorderBrush = System.Windows.Media.Brushes.Gray,
        BorderThickness = new(1),
    };
    /// <summary>
    /// Training checkboxes keyed by unit template, filled for templates 5 to 13 in `BuildTribes`.
    /// </summary>
    private readonly Dictionary<int, System.Windows.Controls.CheckBox> _trainingChecks = new();
    /// <summary>
    /// Production checkboxes keyed by id: buildings 26 to 30, barracks recruits 1 to 3, and armory
    /// items 1 to 14.
    /// </summary>
    private readonly Dictionary<int, System.Windows.Controls.CheckBox> _buildingChecks = new(), _barracksChecks = new(), _itemChecks = new();
    private readonly System.Windows.Controls.CheckBox _buildingOverride = new() { Content = "Choose core construction buildings" },
        _barracksOverride = new() { Content = "Choose barracks recruits" },
        _itemOverride = new() { Content = "Choose items available in both armories" };
    private readonly System.Windows.Controls.TextBlock _spellHint = new() { TextWrapping = System.Windows.TextWrapping.Wrap };
    private readonly System.Windows.Controls.TextBlock _balance = new() { TextWrapping = System.Windows.TextWrapping.Wrap }, _tribeHint = new() { TextWrapping = System.Windows.TextWrapping.Wrap };
    private readonly System.Windows.Controls.TextBlock _status = new() { TextWrapping = System.Windows.TextWrapping.Wrap };
    /// <summary>
    /// Preview-only MP value, snapped to steps of 5 between 0 and 255. It is never stored in the
    /// draft.
    /// </summary>
    private readonly System.Windows.Controls.Slider _mana = new() { Minimum = 0, Maximum = 255, Value = 100, TickFrequency = 5, IsSnapToTickEnabled = true };
    private readonly System.Windows.Controls.StackPanel _roster = new(), _availability = new();
    /// <summary>
    /// One combo per roster template, rebuilt on each `BindTribe`. `ReadTribeForm` builds `Units`
    /// from the combos whose choice has a non-null `Id`.
    /// </summary>
    private readonly Dictionary<int, System.Windows.Controls.ComboBox> _rosterChoices = new();
    /// <summary>
    /// Spell availability checkboxes keyed by caster template (5 to 8) and effect bit, rebuilt by
    /// `BindMagicCards`.
    /// </summary>
    private readonly Dictionary<(int Unit, int Effect), System.Windows.Controls.CheckBox> _spellChecks = new();
    private readonly MediaImage _spellImage = new() { Width = 96, Height = 100, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly MediaImage _effectImage = new() { Height = 180, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly System.Windows.Controls.CheckBox _effectPlaying = new()
    {
        Content = "Play animation",
        IsChecked = true,
    };
    /// <summary>
    /// `RefreshAnimation` sets the maximum to the frame count minus one, so the slider value is a
    /// frame index.
    /// </summary>
    private readonly System.Windows.Controls.Slider _effectScrub = new() { Minimum = 0, Maximum = 0, TickFrequency = 1, IsSnapToTickEnabled = true };
    private readonly System.Windows.Controls.TextBlock _effectCaption = new()
    {
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Margin = new System.Windows.Thickness(0, 5, 0, 5),
    };
    /// <summary>
    /// Each tick advances `_effectTick` by one, so a frame's `Ticks` value counts timer intervals
    /// of the shared tick length.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _effectTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(Fix166Events.TickMilliseconds),
    };
    /// <summary>
    /// Palette, retail sprite sheet, custom definition lookup and attach callback stay null until
    /// `ConfigureAnimation` runs. Until then the preview is empty and the create button throws.
    /// </summary>
    private PwarPalette? _effectPalette;
    private TrsSheet? _effectRetail;
    private Func<int, CustomAssetPack.Definition?>? _effectCustom;
    private Action<string>? _effectAttach;
    /// <summary>
    /// Frames currently previewed, with the running tick count that `DrawEffect` maps onto them.
    /// </summary>
    private CustomAssetPack.Frame[] _effectFrames = [];
    private int _effectTick;
    /// <summary>
    /// `_binding` is set while code writes form controls, so the change handlers neither mark the
    /// forms dirty nor commit them. The dirty flags mean a form holds values not yet kept in
    /// `Draft`. `_effectBinding` stops code-driven slider moves from pausing playback.
    /// </summary>
    private bool _binding, _spellFormDirty, _tribeFormDirty, _effectBinding;
    /// <summary>
    /// JSON of `Draft` taken when it was last applied, saved or loaded. `HasUnappliedChanges`
    /// compares against it.
    /// </summary>
    private string _appliedRules = "";
    /// <summary>
    /// A non-null path switches the window into standalone library mode: Apply is refused and
    /// saving targets this file.
    /// </summary>
    private string? _libraryPath;
    /// <summary>
    /// The exact file bytes last read or written. `SaveLibraryDocument` refuses to overwrite the
    /// file if its content no longer matches them.
    /// </summary>
    private byte[]? _libraryFileBytes;
    /// <summary>
    /// The effect whose values are in the spell form. It stays set when a failed commit reverts the
    /// list selection.
    /// </summary>
    private GameAbilities.Entry? _editingSpell;
    /// <summary>
    /// Slot currently in the tribe form, or -1 before any `BindTribe`. Several methods treat -1 as
    /// "nothing to commit".
    /// </summary>
    private int _editingTribe = -1;
    /// <summary>
    /// Last search text that was applied successfully. `RefreshSpells` restores it when committing
    /// the spell form fails.
    /// </summary>
    private string _spellFilter = "";
    /// <summary>
    /// `BindTribe` appends this note to the tribe hint when the tribe name event flag is set.
    /// </summary>
    internal const string RetailNameNote =
        "Name: the game shows this name in every language. If you changed only food, colour or training, the English name is kept; Korean and other players then see it instead of their own tribe name. Type the name you want them to see.";
    private readonly System.Windows.Controls.TabControl _mainTabs = new(), _tribeSections = new();
    private readonly System.Windows.Controls.StackPanel _buildingRoster = new();
    private readonly System.Windows.Controls.TextBlock _draftScope = new() { TextWrapping = System.Windows.TextWrapping.Wrap },
        _tribeSummary = new() { TextWrapping = System.Windows.TextWrapping.Wrap },
        _spellCasters = new() { TextWrapping = System.Windows.TextWrapping.Wrap },
        _identityBadge = new(), _armyBadge = new(), _productionBadge = new(), _magicBadge = new();
    private readonly System.Windows.Controls.ComboBox _copyTribe = new() { MinWidth = 150 };
    private readonly Dictionary<int, System.Windows.Controls.TextBlock> _casterAbilities = new();
    private readonly Dictionary<int, System.Windows.Controls.Border> _casterCards = new();
    /// <summary>
    /// Boxes currently showing the orange error border, mapped to their normal brush and tooltip,
    /// so `ClearFieldError` can put them back. `ShowDraftError` focuses the first key.
    /// </summary>
    private readonly Dictionary<System.Windows.Controls.TextBox, (System.Windows.Media.Brush Brush, object? Tip)> _invalidFields = new();
    /// <summary>
    /// Bottom action row. `ConfigureLibraryDocument` swaps its buttons for library ones.
    /// </summary>
    private System.Windows.Controls.Panel? _mapActions;
    private System.Windows.Controls.TextBlock? _rulesIntro;
    /// <summary>
    /// Index of the last tab whose change committed cleanly, used to switch back when a commit
    /// fails. `_changingTabs` silences the handler during that switch back.
    /// </summary>
    private int _mainTabIndex, _tribeSectionIndex;
    private bool _changingTabs;
    internal WorldRules.Library Draft { get; private set; }
    internal Func<MessageBoxResult>? UnsavedDecision { get; set; }
    internal Action<string, CustomAssetPack, int>? SaveAnimation { get; set; }
    internal Action<string>? ValidateAnimationDestination { get; set; }

    /// <summary>
    /// Builds the preview block: the caster image sits in a 110-wide column to the left of the
    /// effect image on a dark backing, with the caption, the frame slider, the play toggle and the
    /// create button below.
    /// </summary>
    private System.Windows.UIElement BuildSpellAnimationPreview()
    {
        var panel = new System.Windows.Controls.StackPanel();
        var row = new System.Windows.Controls.Grid();
        row.ColumnDefinitions.Add(new() { Width = new(110) });
        row.ColumnDefinitions.Add(new());
        row.Children.Add(_spellImage);
        System.Windows.Controls.Grid.SetColumn(_effectImage, 1);
        row.Children.Add(_effectImage);
        panel.Children.Add(new System.Windows.Controls.Border
        {
            Child = row,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(12, 22, 17)),
            Padding = new System.Windows.Thickness(10),
        });
        panel.Children.Add(_effectCaption);
        panel.Children.Add(_effectScrub);
        var buttons = new System.Windows.Controls.WrapPanel();
        panel.Children.Add(buttons);
        buttons.Children.Add(_effectPlaying);
        Button(buttons, "Create / edit animation…", () =>
        {
            // Both guards throw `InvalidDataException`, which the `Button` wrapper catches and
            // shows in the status line instead of opening the editor.
            var spell = _editingSpell ?? throw new InvalidDataException(
                "Load the original game artwork to create spell animations.");
            if (_effectPalette is null || _effectRetail is null)
                throw new InvalidDataException(
                    "Load the original game artwork to create spell animations.");
            // Passes the current custom definition for the effect bit, or null when there is none.
            // The dialog is modal, so the refresh below runs only after it closes.
            new SpellAnimationWindow(spell.Bit, spell.Name, _effectPalette, _effectRetail, _effectCustom?.Invoke(spell.Bit), _effectAttach)
            {
                Owner = this,
                SaveAndAttach = SaveAnimation,
                ValidateSaveDestination = ValidateAnimationDestination,
            }.ShowDialog();
            // Reloads the frames from whatever `_effectCustom` returns now, so the preview
            // reflects the result of the dialog.
            RefreshAnimation();
        });
        return panel;
    }

    /// <summary>
    /// Wires the timer and the frame slider and starts playback. The constructor calls this once.
    /// </summary>
    private void InitializeAnimationPreview()
    {
        _effectTimer.Tick += (_, _) =>
        {
            // Frames advance only while playback is on and both the window and the effect image
            // are visible, so a hidden tab is not redrawn.
            if (_effectPlaying.IsChecked == true && IsVisible &&
                _effectImage.IsVisible)
            {
                _effectTick++;
                DrawEffect();
            }
        };
        _effectScrub.ValueChanged += (_, _) =>
        {
            // Ignores slider moves made by code (`_effectBinding`) and moves made while there are
            // no frames.
            if (_effectBinding || _effectFrames.Length == 0) return;
            _effectPlaying.IsChecked = false;
            // Dragging pauses playback and sets the tick to the sum of the earlier frames'
            // lengths. For example, frames of 3, 2 and 4 ticks at index 2 give tick 5, which
            // `DrawEffect` maps back to frame 2.
            _effectTick = _effectFrames.Take((int)_effectScrub.Value)
                .Sum(frame => frame.Ticks);
            DrawEffect();
        };
        // Stops the timer when the window closes so its handler no longer runs against the closed
        // window.
        Closed += (_, _) => _effectTimer.Stop();
        _effectTimer.Start();
    }

    /// <summary>
    /// Receives the artwork sources from the host and redraws for the current spell.
    /// </summary>
    internal void ConfigureAnimation(PwarPalette palette, TrsSheet retail,
        Func<int, CustomAssetPack.Definition?> custom, Action<string> attach)
    {
        _effectPalette = palette;
        _effectRetail = retail;
        _effectCustom = custom;
        _effectAttach = attach;
        RefreshAnimation();
    }

    /// <summary>
    /// Chooses the preview frames for the editing spell and resets playback to the first tick.
    /// Without a spell or retail sheet it clears the frames and leaves the caption as it was.
    /// </summary>
    private void RefreshAnimation()
    {
        _effectTick = 0;
        if (_editingSpell is not { } spell || _effectRetail is null)
        {
            _effectFrames = [];
            return;
        }
        var custom = _effectCustom?.Invoke(spell.Bit);
        // Frame source priority: the first clip of the custom definition, then the definition's
        // own frame list, then the original sprites for the bit converted through `RetailFrame`.
        _effectFrames = custom?.Clips.FirstOrDefault()?.Frames.ToArray()
            ?? custom?.Frames.ToArray()
            ?? [.. SpellAnimationCatalog.OriginalSprites(spell.Bit).Select(
                i => SpellAnimationWindow.RetailFrame(_effectRetail, i))];
        // An empty frame list with no custom definition means the original effect has no sprites,
        // so the caption points to creating an animation.
        _effectCaption.Text = custom is null
            ? _effectFrames.Length == 0
                ? "Original effect uses terrain / camera motion; create an animation to add artwork."
                : "Original effect sprites · animation preview"
            : $"Custom effect animation · {custom.Name}";
        // Setting `Maximum` and `Value` raises `ValueChanged`, so `_effectBinding` stops the scrub
        // handler from pausing playback during this reset.
        _effectBinding = true;
        // `Math.Max` keeps the maximum at 0 for an empty frame list instead of -1.
        _effectScrub.Maximum = Math.Max(0, _effectFrames.Length - 1);
        _effectScrub.Value = 0;
        _effectBinding = false;
        DrawEffect();
    }

    /// <summary>
    /// Draws the frame at `_effectTick` and moves the slider to it. With no palette or no frames it
    /// clears the image.
    /// </summary>
    private void DrawEffect()
    {
        if (_effectPalette is null || _effectFrames.Length == 0)
        {
            _effectImage.Source = null;
            return;
        }
        // Playback loops: the tick wraps at the total length of all frames.
        var tick = _effectTick % _effectFrames.Sum(
            frame => frame.Ticks);
        var index = 0;
        // Walks the frames, subtracting each frame's length until the remainder fits. For frames
        // of 3, 2 and 4 ticks (9 total), tick 12 wraps to 3; 3 is not below 3, so subtract to 0 at
        // index 1; 0 is below 2, so frame 1 is drawn.
        while (tick >= _effectFrames[index].Ticks)
            tick -= _effectFrames[index++].Ticks;
        _effectImage.Source = SpellAnimationWindow.AnchoredImage(
            _effectPalette, _effectFrames[index]);
        // Moves the slider to the drawn frame under `_effectBinding`, so the scrub handler does
        // not treat it as a user drag and pause.
        _effectBinding = true;
        _effectScrub.Value = index;
        _effectBinding = false;
    }

    /// <summary>
    /// True when either form holds uncommitted edits, or when the serialized draft differs from the
    /// snapshot. The comparison is on text, so a change in entry order also counts.
    /// </summary>
    internal bool HasUnappliedChanges => _spellFormDirty || _tribeFormDirty ||
        JsonSerializer.Serialize(Draft) != _appliedRules;
    /// <summary>
    /// Set by `RecoveryDraft` when a form could not be included or the result failed validation.
    /// </summary>
    internal bool RecoveryDraftIncomplete { get; private set; }
    private void RememberAppliedRules() => _appliedRules = JsonSerializer.Serialize(Draft);

    /// <summary>
    /// Builds a draft that includes valid uncommitted form values without changing the window. It
    /// saves the draft, the dirty flags, the status and the field error marks, commits the forms,
    /// copies and validates the result, and then restores everything in `finally`. It returns null
    /// when nothing is unapplied or when the result is invalid.
    /// </summary>
    internal WorldRules.Library? RecoveryDraft()
    {
        RecoveryDraftIncomplete = false;
        if (!HasUnappliedChanges) return null;
        // `current` is put back as `Draft` in `finally`, so the commits below do not remain in the
        // window's draft.
        var current = WorldRules.Copy(Draft);
        var spell = _spellFormDirty;
        var tribe = _tribeFormDirty;
        var status = _status.Text;
        var statusBrush = _status.Foreground;
        var invalid = new Dictionary<System.Windows.Controls.TextBox,
            (System.Windows.Media.Brush Brush, object? Tip)>(_invalidFields);
        // `KeepSpell` and `KeepTribe` mark or clear these boxes as they validate, so their border
        // and tooltip are captured here and restored afterwards.
        var fields = new[] { _spellName, _unlock, _cost, _power, _tribeName, _food, _color }
            .ToDictionary(box => box, box => (box.BorderBrush, box.ToolTip));
        try
        {
            // A form that fails its own validation is left out and the result is flagged
            // incomplete. The other form and the committed draft are still returned.
            if (_spellFormDirty)
            {
                try { KeepSpell(); }
                catch (InvalidDataException) { RecoveryDraftIncomplete = true; }
            }
            if (_tribeFormDirty)
            {
                try { KeepTribe(); }
                catch (InvalidDataException) { RecoveryDraftIncomplete = true; }
            }
            // The combined draft is validated as a whole. Failure falls to the catch, which
            // returns null and marks the result incomplete.
            var result = WorldRules.Copy(Draft);
            WorldRules.Validate(result.Spells, result.Tribes);
            return result;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or JsonException)
        {
            RecoveryDraftIncomplete = true;
            return null;
        }
        finally
        {
            // Restores on success too, so the user still sees the same forms, dirty flags,
            // messages and unapplied state afterwards.
            Draft = current;
            _spellFormDirty = spell;
            _tribeFormDirty = tribe;
            _invalidFields.Clear();
            foreach (var pair in invalid) _invalidFields.Add(pair.Key, pair.Value);
            foreach (var box in fields)
            {
                box.Key.BorderBrush = box.Value.BorderBrush;
                box.Key.ToolTip = box.Value.ToolTip;
            }
            UpdateDraftSummary();
            _status.Text = status;
            _status.Foreground = statusBrush;
        }
    }

    /// <summary>
    /// Acts on a close decision. `No` discards and allows closing. Any answer other than `Yes`
    /// keeps the window open. `Yes` applies to the map, or saves the library in library mode.
    /// </summary>
    internal bool TryCloseDraft(MessageBoxResult result)
    {
        if (!HasUnappliedChanges || result == MessageBoxResult.No) return true;
        if (result != MessageBoxResult.Yes) return false;
        try
        {
            // A failed apply or save puts its message in orange in the status line and returns
            // false, so the close is cancelled and the draft stays open.
            if (_libraryPath is null) Apply(); else SaveLibraryDocument();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException or JsonException)
        {
            _status.Text = ex.Message;
            _status.Foreground = System.Windows.Media.Brushes.Orange;
            return false;
        }
    }

    /// <summary>
    /// Starts from the manifest's rule lists, treating null lists as empty, and builds both tabs
    /// before wiring their handlers. `tribes` chooses which tab opens first.
    /// </summary>
    public WorldRulesWindow(CustomMapFile.Manifest info, CombatCatalog catalog,
        CustomAssetPack.Definition[] assets,
        Func<int, int, Guid, System.Windows.Media.ImageSource?> image, Action<WorldRules.Library> apply,
        bool tribes = false)
    {
        // The draft holds copies of the manifest lists. The map is changed only through `_apply`.
        Draft = new()
        {
            Spells = WorldRules.Copy(info.SpellRules ?? new List<WorldRules.Spell>()),
            Tribes = WorldRules.Copy(info.TribeRules ?? new List<WorldRules.Tribe>()),
        };
        _catalog = catalog;
        _assets = assets;
        _image = image;
        _apply = apply;
        Title = "Spell & Tribe Studio";
        Width = 1120;
        Height = 820;
        MinWidth = 860;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Brushes and styles come from application resources named "Studio…", which must exist for
        // the window to build.
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("StudioSurface");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");
        var root = new System.Windows.Controls.DockPanel { Margin = new(18) };
        Content = root;
        var header = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Spell & Tribe Studio",
            Style = (Style)Application.Current.FindResource("StudioHeading")
        });
        _rulesIntro = Hint("Shape magic and tribal identity. Preview and edit this map's rules, then apply once. Preset libraries are separate reusable files.");
        header.Children.Add(_rulesIntro);
        header.Children.Add(_draftScope);
        var importRow = new System.Windows.Controls.WrapPanel { Margin = new(0, 10, 0, 8) };
        header.Children.Add(importRow);
        Button(importRow, "Import preset library…", Import);
        Button(importRow, "Export preset library…", Export);
        // Without a host handler this throws `InvalidOperationException`, which the `Button`
        // wrapper shows in the status line.
        Button(importRow, "Diplomacy & alliances…", () =>
        {
            if (DiplomacyRequested is null) throw new InvalidOperationException("Open this studio from a map to edit its alliances.");
            DiplomacyRequested();
        });
        // `Button` appends its button last, so `[^1]` is the diplomacy button just added.
        if (importRow.Children[^1] is System.Windows.Controls.Button diplomacyButton)
            diplomacyButton.ToolTip = "Choose which tribes start this map allied (shared vision, no friendly fire, one side for victory). Saved with the map, not in preset libraries.";
        ApplyFieldTips();
        var columnActions = new System.Windows.Controls.WrapPanel
        {
            Margin = new(0, 10, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        System.Windows.Controls.DockPanel.SetDock(columnActions,
            System.Windows.Controls.Dock.Bottom);
        root.Children.Add(columnActions);
        Button(columnActions, "Apply to map", Apply);
        Button(columnActions, "Apply & save map", ApplyAndSaveMap);
        Button(columnActions, "Close", Close);
        _mapActions = columnActions;
        System.Windows.Controls.DockPanel.SetDock(_status, System.Windows.Controls.Dock.Bottom);
        _status.Margin = new(0, 10, 0, 0);
        root.Children.Add(_status);
        root.Children.Add(_mainTabs);
        _mainTabs.Items.Add(new System.Windows.Controls.TabItem
        { Header = "✦ Spell editor", Content = BuildSpells() });
        _mainTabs.Items.Add(new System.Windows.Controls.TabItem
        { Header = "⚑ Tribe editor", Content = BuildTribes() });
        // Selecting the tab here runs before `InitializeDraftWorkflow` wires the tab handler, so
        // the initial tab choice does not commit anything.
        _mainTabs.SelectedIndex = tribes ? 1 : 0;
        // Unlock, cost and the MP slider refresh the balance text. `PreviewBalance` itself skips
        // while `_binding` is set.
        foreach (var box in new[]
        {
            _unlock, _cost, _power,
        })
            box.TextChanged += (_, _) => PreviewBalance();
        _mana.ValueChanged += (_, _) => PreviewBalance();
        // Refilters on each keystroke unless code is restoring the search text after a failed
        // commit.
        _search.TextChanged += (_, _) =>
        {
            if (!_binding) RefreshSpells();
        };
        // Before switching spells, a dirty form is committed. If its values are invalid, the
        // selection goes back to the spell being edited under `_binding`, so the user's unfinished
        // values stay in the form.
        _spells.SelectionChanged += (_, _) =>
        {
            if (_binding) return;
            try
            {
                if (_spellFormDirty) KeepSpell();
                BindSpell();
            }
            catch (InvalidDataException error)
            {
                _binding = true;
                _spells.SelectedItem = _editingSpell;
                _binding = false;
                ShowDraftError(error);
            }
        };
        // Same commit-or-revert rule for tribes. The item is the boxed int slot, so setting
        // `SelectedItem` to `_editingTribe` reselects it.
        _tribes.SelectionChanged += (_, _) =>
        {
            if (_binding) return;
            try
            {
                if (_tribeFormDirty) KeepTribe();
                BindTribe();
            }
            catch (InvalidDataException error)
            {
                _binding = true;
                _tribes.SelectedItem = _editingTribe;
                _binding = false;
                ShowDraftError(error);
            }
        };
        // Only user typing marks the form dirty. Text set by `BindSpell` or `BindTribe` runs under
        // `_binding`.
        foreach (var box in new[] { _spellName, _spellDescription, _unlock, _cost, _power })
            box.TextChanged += (_, _) => { if (!_binding) _spellFormDirty = true; };
        foreach (var box in new[] { _tribeName, _tribeDescription, _food, _color })
            box.TextChanged += (_, _) => { if (!_binding) _tribeFormDirty = true; };
        // The swatch follows valid six-digit hex text only. For example, "FF8000" parses to
        // 0xFF8000, giving R 255, G 128, B 0 from the shifts and byte casts. Incomplete text
        // leaves the last colour shown.
        _color.TextChanged += (_, _) =>
        {
            if (uint.TryParse(_color.Text, NumberStyles.HexNumber, null, out var c) &&
                _color.Text.Length == 6)
                _colorSwatch.Background = new System.Windows.Media.SolidColorBrush(
                    MediaColor.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));
        };
        // Toggling any override section changes what `ReadTribeForm` stores, so it marks the tribe
        // form dirty.
        foreach (var check in new[]
        { _foodOverride, _spellOverride, _colorOverride, _trainingOverride,
          _buildingOverride, _barracksOverride, _itemOverride })
        {
            check.Checked += (_, _) => { if (!_binding) _tribeFormDirty = true; };
            check.Unchecked += (_, _) => { if (!_binding) _tribeFormDirty = true; };
        }
        // The food box is editable only while the food override is ticked. `BindTribe` sets the
        // same state directly.
        _foodOverride.Checked += (_, _) => _food.IsEnabled = true;
        _foodOverride.Unchecked += (_, _) => _food.IsEnabled = false;
        // Either state of the spell override re-evaluates whether the availability checkboxes can
        // be edited.
        _spellOverride.Checked += (_, _) => SetMagicEditingEnabled();
        _spellOverride.Unchecked += (_, _) => SetMagicEditingEnabled();
        // Binds both forms before `RememberAppliedRules`, so filling the initial values is not
        // counted as an unapplied change.
        RefreshSpells();
        RefreshTribes();
        _status.Text = "Changes stay in this draft until Apply to map. Map Undo restores the previous rules. Libraries store roster identities; attach their .jwassets packs separately.";
        // Starts the animation timer. Frames appear once `ConfigureAnimation` supplies artwork.
        InitializeAnimationPreview();
        RememberAppliedRules();
        // Wired after the snapshot so that the summary computed here already reports "matches the
        // last applied rules".
        InitializeDraftWorkflow();
        // Asks only while the window is visible and has unapplied changes. A host-supplied
        // `UnsavedDecision` takes the place of the dialog, and the prompt wording depends on map
        // or library mode. A failed apply or save cancels the close.
        Closing += (_, e) =>
        {
            if (IsVisible && HasUnappliedChanges)
            using (CloseQuestion.Begin(this))
                e.Cancel = !TryCloseDraft(UnsavedDecision?.Invoke()
                    ?? DraftChangesDialog.Ask(this,
                        _libraryPath is null
                            ? "Apply your spell and tribe draft to this map before closing? Discard keeps the last applied map rules. Save the map afterward to write them to disk."
                            : "Save your spell and tribe changes to this preset library before closing? Discard keeps the file's last saved rules.",
                        _libraryPath is null ? "Unapplied map rules" : "Unsaved rule library",
                        _libraryPath is null ? "Apply to map" : "Save library"));
        };
    }

    /// <summary>
    /// Muted, wrapping explanatory text used throughout both tabs.
    /// </summary>
    private static System.Windows.Controls.TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioMuted"),
        Margin = new(0, 6, 0, 8)
    };
    /// <summary>
    /// Adds a label line above a control in the given panel.
    /// </summary>
    private static void Field(System.Windows.Controls.Panel p, string label, System.Windows.UIElement control)
    {
        p.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Margin = new(0, 8, 0, 4) });
        p.Children.Add(control);
    }
    /// <summary>
    /// Adds a button whose action errors of the listed kinds go to `ShowDraftError` in the status
    /// line. Other exception types are not caught here.
    /// </summary>
    private void Button(System.Windows.Controls.Panel p, string label, Action action)
    {
        var button = new System.Windows.Controls.Button
        { Content = label, Padding = new(12, 7, 12, 7), Margin = new(0, 0, 6, 6) };
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                InvalidDataException or ArgumentException or JsonException or InvalidOperationException)
            { ShowDraftError(ex); }
        };
        p.Children.Add(button);
    }

    /// <summary>
    /// Two-column layout: a fixed 255-wide list column and a content column. A `DockPanel` on the
    /// right gets only a padded border, because the tribe editor places its own scroll viewers
    /// inside its section tabs. Other content is wrapped in a vertical scroll viewer.
    /// </summary>
    private static System.Windows.Controls.Grid Split(System.Windows.UIElement left, System.Windows.UIElement right)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(255) });
        grid.ColumnDefinitions.Add(new());
        grid.Children.Add(new System.Windows.Controls.Border { Child = left, Margin = new(10), Padding = new(8) });
        System.Windows.UIElement content = right is System.Windows.Controls.DockPanel
            ? new System.Windows.Controls.Border { Child = right, Padding = new(14) }
            : new System.Windows.Controls.ScrollViewer
            {
                Content = right,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Padding = new(14),
            };
        System.Windows.Controls.Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Builds the spell tab: the search box and effect list on the left; on the right the preview,
    /// caster summary, name, description, unlock and cost fields, the advanced power field, the
    /// actions, and the balance preview.
    /// </summary>
    private System.Windows.UIElement BuildSpells()
    {
        var list = new System.Windows.Controls.DockPanel();
        var search = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.DockPanel.SetDock(search, System.Windows.Controls.Dock.Top);
        list.Children.Add(search);
        Field(search, "Find effect or caster", _search);
        list.Children.Add(_spells);
        var form = new System.Windows.Controls.StackPanel { Margin = new(2, 0, 2, 0) };
        form.Children.Add(BuildSpellAnimationPreview());
        form.Children.Add(new System.Windows.Controls.Border
        {
            Child = _spellCasters,
            Padding = new(12),
            Margin = new(0, 8, 0, 8),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("StudioBorder"),
            BorderThickness = new(1),
        });
        Field(form, "Spell variant name (preset label)", _spellName);
        Field(form, "Description", _spellDescription);
        form.Children.Add(_spellHint);
        var costs = new System.Windows.Controls.Grid();
        for (int column = 0; column < 2; column++)
            costs.ColumnDefinitions.Add(new());
        var boxes = new[] { _unlock, _cost };
        var labels = new[] { "Unlock at maximum MP", "Mana per cast" };
        for (int column = 0; column < 2; column++)
        {
            var cell = new System.Windows.Controls.StackPanel { Margin = new(0, 8, 12, 8) };
            Field(cell, labels[column], boxes[column]);
            System.Windows.Controls.Grid.SetColumn(cell, column);
            costs.Children.Add(cell);
        }
        form.Children.Add(costs);
        var power = new System.Windows.Controls.StackPanel();
        Field(power, "Effect power · supported original field only", _power);
        power.Children.Add(Hint("Only effects with an original power field allow changing this value. Radius, duration, target rules and sound retain the original behaviour."));
        form.Children.Add(new System.Windows.Controls.Expander
        {
            Header = "Advanced effect power",
            Content = power,
            Margin = new(0, 8, 0, 0),
        });
        var actions = new System.Windows.Controls.WrapPanel { Margin = new(0, 12, 0, 6) };
        form.Children.Add(actions);
        // Deletes the draft entry for the selected effect, so `BindSpell` falls back to
        // `WorldRules.Original`. `BindSpell` also clears the dirty flag, which discards
        // uncommitted edits to that spell.
        Button(actions, "Restore original effect", () =>
        {
            if (_spells.SelectedItem is not GameAbilities.Entry effect) return;
            Draft.Spells.RemoveAll(s => s.Bit == effect.Bit);
            BindSpell();
            UpdateDraftSummary();
        });
        // Opens the magic section for the current effect's caster template, or template 5 when no
        // spell has been bound.
        Button(actions, "Edit selected tribe's magic", () => OpenTribeMagic(_editingSpell?.UnitId ?? 5));
        Field(form, "Balance preview · choose maximum / starting MP", _mana);
        form.Children.Add(new System.Windows.Controls.Border
        {
            Child = _balance,
            Padding = new(14),
            Margin = new(0, 8, 0, 8),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("StudioBorder"),
            BorderThickness = new(1),
        });
        form.Children.Add(Hint("Unlock uses maximum MP; casting spends current MP. Changes apply to every caster using this effect in this map, including enemies. Preview the effect above or create a reusable animation pack. Custom artwork follows the original targeting and lifetime; radius, duration and sound retain the original behaviour. Customize caster artwork and audio in Unit & World Creation Studio."));
        return Split(list, form);
    }

    /// <summary>
    /// Refilters the effect list and rebinds the spell form. A dirty form is committed first. If
    /// that fails, the search box is put back to the last accepted filter and the list is left
    /// unfiltered, so no edits are lost.
    /// </summary>
    private void RefreshSpells()
    {
        if (_spellFormDirty)
        {
            try { KeepSpell(); }
            catch (InvalidDataException error)
            {
                _binding = true;
                _search.Text = _spellFilter;
                _binding = false;
                ShowDraftError(error);
                return;
            }
        }
        // Keeps the same effect selected across refilters: the listed selection first, then the
        // editing spell, then bit 8.
        var bit = (_spells.SelectedItem as GameAbilities.Entry?)?.Bit ?? _editingSpell?.Bit ?? 8;
        _binding = true;
        var query = _search.Text.Trim();
        // A row matches when the query appears in the effect name, caster name and draft variant
        // name joined by spaces, or in the translated effect and caster names. Matching ignores
        // case, and an empty query matches every row.
        _spells.ItemsSource = GameAbilities.All.Where(e =>
        {
            // `First` requires every effect's `UnitId` to exist in the catalog, otherwise
            // filtering throws.
            var caster = _catalog.Units.First(u => u.Id == e.UnitId).Name;
            var variant = Draft.Spells.FirstOrDefault(s => s.Bit == e.Bit)?.Name ?? "";
            return (e.Name + " " + caster + " " + variant).Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (EditorLocalization.Translate(e.Name) + " " + EditorLocalization.Translate(caster))
                    .Contains(query, StringComparison.OrdinalIgnoreCase);
        }).ToArray();
        // Items are shown by their `Name` member.
        _spells.DisplayMemberPath = "Name";
        _spells.SelectedItem = _spells.Items.Cast<GameAbilities.Entry>().FirstOrDefault(e => e.Bit == bit);
        // When the remembered effect is filtered out, the first match is selected. An empty result
        // leaves no selection, and `BindSpell` then returns without changing the form.
        if (_spells.SelectedIndex < 0 && _spells.Items.Count > 0) _spells.SelectedIndex = 0;
        _spellFilter = _search.Text;
        _binding = false;
        // Binds explicitly, because the selection handler above was silenced by `_binding` and may
        // not fire when the selection is unchanged.
        BindSpell();
    }

    /// <summary>
    /// Loads the selected effect into the form, from its draft entry or from the original values.
    /// It clears error marks and the dirty flag, then refreshes the balance text, the summaries and
    /// the animation preview.
    /// </summary>
    private void BindSpell()
    {
        if (_spells.SelectedItem is not GameAbilities.Entry effect) return;
        _editingSpell = effect;
        _binding = true;
        var spell = Draft.Spells.FirstOrDefault(s => s.Bit == effect.Bit) ?? WorldRules.Original(effect);
        _spellName.Text = spell.Name;
        _spellDescription.Text = spell.Description;
        _unlock.Text = spell.UnlockMp.ToString();
        _cost.Text = spell.Cost.ToString();
        _power.Text = spell.Power.ToString();
        // Power is editable only for effects whose original power field is above zero. For other
        // effects the box shows the value without accepting edits.
        _power.IsEnabled = WorldRules.OriginalPower(effect.Bit) > 0;
        // The caster portrait uses slot 0 and the original artwork.
        _spellImage.Source = _image(effect.UnitId, 0, Guid.Empty);
        // The hint shows the original unlock and cost from the game table, so edited values can be
        // compared with them.
        _spellHint.Text = $"{_catalog.Units.First(u => u.Id == effect.UnitId).Name} · {effect.Name} · original unlock {effect.UnlockMp}, cost {effect.Cost} MP\n"
            + EffectHelp(effect.Bit);
        foreach (var box in new[] { _spellName, _unlock, _cost, _power })
            ClearFieldError(box);
        _binding = false;
        _spellFormDirty = false;
        PreviewBalance();
        UpdateDraftSummary();
        RefreshAnimation();
    }

    /// <summary>
    /// Short explanation shown under the spell hint. Bits not listed in the switch fall back to a
    /// generic line.
    /// </summary>
    internal static string EffectHelp(int bit) => bit switch
    {
        8 => "Restores one friendly target's HP. Power is the original healing field.",
        9 => "Heals nearby friendly units using the original group-healing rules.",
        10 => "Protects a friendly unit with the original defensive barrier.",
        11 => "Temporarily protects a friendly unit from damage.",
        12 => "Revives a valid fallen friendly unit using the original resurrection rules.",
        14 => "Flaming projectile; power is the original effect field.",
        15 => "Offensive sound effect; power is the original effect field.",
        16 => "Lightning attack with original target and damage rules.",
        17 => "Ice attack and original slowing/freezing rules.",
        19 => "Poison area effect; power is the original effect field.",
        20 => "Fire area effect; power is the original effect field.",
        21 => "Earthquake area effect; power is the original effect field.",
        22 => "Sacrifices the caster using the original blast rules.",
        24 => "Reveals a small moving area using the original mapping effect.",
        25 => "Reveals a larger moving area using the original mapping effect.",
        26 => "Moves a valid target using the original space-shift rules.",
        _ => "Original effect.",
    };

    /// <summary>
    /// Shows whether the spell unlocks at the slider's MP and how many casts that MP pays for. For
    /// example, unlock 120, cost 30 and MP 100 give "locked · 3 casts before recovery", using
    /// integer division. Values outside 0 to 255 or non-numbers show a prompt instead.
    /// </summary>
    private void PreviewBalance()
    {
        if (_binding) return;
        if (!int.TryParse(_unlock.Text, out var unlock) || !int.TryParse(_cost.Text, out var cost) ||
            unlock is < 0 or > 255 || cost is < 0 or > 255)
        {
            _balance.Text = "Enter valid MP values to preview this spell.";
            return;
        }
        var mana = (int)_mana.Value;
        _balance.Text = $"At {mana} maximum / current MP: " + (mana < unlock ? "locked" : "unlocked") + " · "
            + (cost == 0 ? "free casting" : $"{mana / cost} casts before recovery")
            + "\nOriginal effect behaviour is preserved.";
    }

    /// <summary>
    /// Validates the spell form and replaces the draft entry for its bit. Checks stop at the first
    /// failure (name, then unlock, cost and power), which marks that box and throws
    /// `InvalidDataException`. Nothing happens when no spell is bound.
    /// </summary>
    internal void KeepSpell()
    {
        if (_editingSpell is not { } effect) return;
        ValidateName(_spellName, "Spell variant needs a name.");
        // The name is trimmed but the description is stored exactly as typed.
        var spell = new WorldRules.Spell
        {
            Bit = effect.Bit,
            Name = _spellName.Text.Trim(),
            Description = _spellDescription.Text,
            UnlockMp = ReadNumber(_unlock, "Unlock MP"),
            Cost = ReadNumber(_cost, "Mana per cast"),
            Power = ReadNumber(_power, "Effect power"),
        };
        // The spell is validated on its own before the draft is touched, so a rejected spell
        // leaves `Draft` unchanged.
        WorldRules.Validate([spell], null);
        // One entry per bit: any earlier entry is removed and the new one is appended.
        Draft.Spells.RemoveAll(s => s.Bit == effect.Bit);
        Draft.Spells.Add(spell);
        _spellFormDirty = false;
        // The status wording depends on mode: apply to map, or save library.
        _status.Text = spell.Name + " is in the draft. " + DraftNextStep;
        UpdateDraftSummary();
    }

    private System.Windows.UIElement BuildTribes()
    {
        var list = new System.Windows.Controls.DockPanel();
        var listActions = new System.Windows.Controls.WrapPanel();
        System.Windows.Controls.DockPanel.SetDock(listActions, System.Windows.Controls.Dock.Bottom);
        list.Children.Add(listActions);
        Button(listActions, "Restore original tribe", () =>
        {
            if (_tribes.SelectedItem is not int slot) return;
            Draft.Tribes.RemoveAll(t => t.Slot == slot);
            BindTribe();
            UpdateDraftSummary();
        });
        list.Children.Add(_tribes);
        var identity = new System.Windows.Controls.StackPanel();
        identity.Children.Add(_identityBadge);
        Field(identity, "Tribe name", _tribeName);
        Field(identity, "Tribe description · story text only", _tribeDescription);
        identity.Children.Add(_tribeHint);
        identity.Children.Add(_colorOverride);
        Field(identity, "Colour · six hexadecimal digits (000000 is black)", _color);
        var colorRow = new System.Windows.Controls.WrapPanel();
        colorRow.Children.Add(_colorSwatch);
        Button(colorRow, "Choose colour…", () =>
        {
            using var dialog = new System.Windows.Forms.ColorDialog();
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            _color.Text = $"{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            _colorOverride.IsChecked = true;
        });
        Button(colorRow, "Black", () =>
        {
            _color.Text = "000000";
            _colorOverride.IsChecked = true;
        });
        identity.Children.Add(colorRow);
        identity.Children.Add(_foodOverride);
        Field(identity, "Starting food (0–65535)", _food);
        identity.Children.Add(Hint("Campaign mission food overrides take priority. Custom colours keep four shades on tribe clothing and building accents."));
        var army = new System.Windows.Controls.StackPanel();
        army.Children.Add(_armyBadge);
        army.Children.Add(_trainingOverride);
        army.Children.Add(Hint("Choose specialist families this tribe can train. Constructors can build their training buildings. Original level requirements remain; custom building and produced-unit costs take priority."));
        // The training options stay disabled until the training override is ticked, mirroring how
        // `AddProductionChecks` groups work.
        var trainingOptions = new System.Windows.Controls.WrapPanel { IsEnabled = false };
        army.Children.Add(trainingOptions);
        _trainingOverride.Checked += (_, _) => trainingOptions.IsEnabled = true;
        _trainingOverride.Unchecked += (_, _) => trainingOptions.IsEnabled = false;
        // Only templates 5 to 13 are offered as trainable families. Their checkboxes are keyed by
        // template id in `_trainingChecks`.
        foreach (var unit in _catalog.Units.Where(u => u.Id is >= 5 and <= 13))
        {
            var check = new System.Windows.Controls.CheckBox { Content = unit.Name, Margin = new(8, 3, 12, 3) };
            check.Checked += (_, _) => { if (!_binding) { _tribeFormDirty = true; UpdateDraftSummary(); } };
            check.Unchecked += (_, _) => { if (!_binding) { _tribeFormDirty = true; UpdateDraftSummary(); } };
            _trainingChecks[unit.Id] = check;
            trainingOptions.Children.Add(check);
        }
        army.Children.Add(Hint("Army roster artwork · custom variants replace ordinary starting units and recruits. Individually placed variants and custom production outputs take priority."));
        army.Children.Add(_roster);
        var production = new System.Windows.Controls.StackPanel();
        production.Children.Add(_productionBadge);
        // Core buildings use ids 26 to 30 and barracks recruits use ids 1 to 3, each group
        // labelled from the `GameNames` tables.
        AddProductionChecks(production, _buildingOverride, _buildingChecks,
            Enumerable.Range(26, 5).Select(id => (id, GameNames.Building[id])));
        AddProductionChecks(production, _barracksOverride, _barracksChecks,
            Enumerable.Range(1, 3).Select(id => (id, GameNames.Unit[id])));
        // Named by GameNames like the groups above: the shipped tables hold no item rows.
        AddProductionChecks(production, _itemOverride, _itemChecks,
            Enumerable.Range(1, 14).Select(id => (id, GameNames.Item[id])));
        // Stored production lists are exact allow-lists. An override with no ticks stores an empty
        // array, which the hint describes as disabling every recipe in that group.
        production.Children.Add(Hint("An unchecked recipe is unavailable. Empty custom groups disable all their recipes. Disabling construction leaves placed buildings intact. Item choices apply to both armories."));
        production.Children.Add(_buildingRoster);
        var magic = new System.Windows.Controls.StackPanel();
        magic.Children.Add(_magicBadge);
        magic.Children.Add(_spellOverride);
        magic.Children.Add(Hint("Availability follows the caster's original family, including custom roster variants. Every enabled effect still needs its listed maximum MP. Rangers can also learn Resuscitation. Shared spell costs/power affect all friendly and enemy users of the effect."));
        magic.Children.Add(_availability);
        var editor = new System.Windows.Controls.DockPanel();
        var top = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
        editor.Children.Add(top);
        top.Children.Add(_tribeSummary);
        top.Children.Add(BuildCopyControls());
        var packActions = new System.Windows.Controls.WrapPanel();
        top.Children.Add(packActions);
        Button(packActions, "Manage roster packs…", RequestPacks);
        editor.Children.Add(_tribeSections);
        // Section tab order sets the indexes used by `CopyTribeSection` and `ResetTribeSection`: 0
        // identity, 1 army, 2 production, 3 magic.
        foreach (var (title, section) in new[] { ("Identity", identity), ("Army", army), ("Buildings & production", production), ("Magic", magic) })
            _tribeSections.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = title,
                Content = new System.Windows.Controls.ScrollViewer
                {
                    Content = section,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                    Padding = new(10),
                },
            });
        return Split(list, editor);
    }

    /// <summary>
    /// Lists the eight slots 0 to 7 and keeps the current slot selected, or slot 0 at first. The
    /// template is rebuilt each call, so labels re-read the draft.
    /// </summary>
    private void RefreshTribes()
    {
        var selected = _tribes.SelectedItem is int slot ? slot : 0;
        _tribes.ItemsSource = Enumerable.Range(0, 8).ToArray();
        _tribes.ItemTemplate = TribeTemplate();
        _tribes.SelectedItem = selected;
    }

    private void AddProductionChecks(System.Windows.Controls.Panel panel, System.Windows.Controls.CheckBox toggle,
        Dictionary<int, System.Windows.Controls.CheckBox> checks, IEnumerable<(int Id, string Name)> choices)
    {
        panel.Children.Add(toggle);
        // Each group is disabled until its toggle is ticked. `BindProductionChecks` sets the
        // toggle, which enables or disables the group through these handlers.
        var group = new System.Windows.Controls.WrapPanel { IsEnabled = false };
        panel.Children.Add(group);
        toggle.Checked += (_, _) => group.IsEnabled = true;
        toggle.Unchecked += (_, _) => group.IsEnabled = false;
        // The checkboxes mark the tribe form dirty only for user clicks. Binding runs under
        // `_binding`.
        foreach (var (id, name) in choices)
        {
            var check = new System.Windows.Controls.CheckBox { Content = name, Margin = new(8, 4, 12, 4) };
            check.Checked += (_, _) => { if (!_binding) { _tribeFormDirty = true; UpdateDraftSummary(); } };
            check.Unchecked += (_, _) => { if (!_binding) { _tribeFormDirty = true; UpdateDraftSummary(); } };
            checks[id] = check;
            group.Children.Add(check);
        }
    }

    /// <summary>
    /// A null list means no override: the toggle is off and every box is ticked, showing that
    /// everything is available. For example, a list of [26, 28] turns the toggle on and ticks only
    /// those two buildings.
    /// </summary>
    private static void BindProductionChecks(System.Windows.Controls.CheckBox toggle,
        Dictionary<int, System.Windows.Controls.CheckBox> checks, int[]? values)
    {
        toggle.IsChecked = values is not null;
        foreach (var pair in checks)
            pair.Value.IsChecked = values is null || values.Contains(pair.Key);
    }

    private DataTemplate TribeTemplate()
    {
        // Builds the row template in code. The binding has no path, so the converter receives the
        // int slot itself.
        var text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        text.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding { Converter = new TribeLabelConverter(() => Draft) });
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(8));
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>
    /// Loads the selected slot into every tribe section, from its draft entry or from
    /// `OriginalTribe`. It rebuilds the roster cards and magic cards, clears error marks and the
    /// dirty flag, and refreshes the summaries.
    /// </summary>
    private void BindTribe()
    {
        if (_tribes.SelectedItem is not int slot) return;
        _editingTribe = slot;
        _binding = true;
        // With no authored entry, `OriginalTribe` supplies the slot label as name and leaves every
        // override null, so every section shows as inherited.
        var tribe = Draft.Tribes.FirstOrDefault(t => t.Slot == slot) ?? OriginalTribe(slot);
        _tribeName.Text = tribe.Name;
        _tribeDescription.Text = tribe.Description;
        _colorOverride.IsChecked = tribe.ColorRgb.HasValue;
        // Without a colour override the box and swatch show 000000 (black), while the colour
        // override checkbox stays unticked.
        _color.Text = tribe.ColorRgb.GetValueOrDefault().ToString("X6");
        var color = tribe.ColorRgb.GetValueOrDefault();
        _colorSwatch.Background = new System.Windows.Media.SolidColorBrush(
            MediaColor.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color));
        // Unticked training still shows the slot's original training families as ticked.
        _trainingOverride.IsChecked = tribe.TrainingUnits is not null;
        foreach (var pair in _trainingChecks)
            pair.Value.IsChecked = (tribe.TrainingUnits ?? WorldRules.OriginalTrainingUnits(slot)).Contains(pair.Key);
        _foodOverride.IsChecked = tribe.StartingFood.HasValue;
        // Uninherited food is shown as 3000 in a disabled box until the override is ticked.
        _food.Text = tribe.StartingFood.GetValueOrDefault(3000u).ToString();
        _food.IsEnabled = tribe.StartingFood.HasValue;
        // A slot without a heritage row (the shipped tables hold none) shows its hint without
        // those lines.
        var heritage = _catalog.Rows("tribes").FirstOrDefault(r => CombatCatalog.Number(r, "id") == slot);
        // The heritage lines are added only when a "tribes" row for the slot exists. A missing row
        // leaves the default `JsonElement`, whose kind is `Undefined`.
        _tribeHint.Text = $"Heritage: {GameNames.GetTribeLabel(slot)} · slot {slot + 1}"
            + (heritage.ValueKind == JsonValueKind.Undefined ? "" : "\n" + heritage.GetProperty("specialty").GetString()
            + "\nTrainers: " + heritage.GetProperty("special_training_buildings").GetString());
        if (Fix166Events.TribeNames)
            _tribeHint.Text += "\n" + RetailNameNote;
        // Each production toggle reflects whether the tribe stores a list for that group.
        BindProductionChecks(_buildingOverride, _buildingChecks, tribe.CoreBuildings);
        BindProductionChecks(_barracksOverride, _barracksChecks, tribe.BarracksUnits);
        BindProductionChecks(_itemOverride, _itemChecks, tribe.ArmoryItems);
        // Clears the previous tribe's roster cards and combo lookup before `BuildRosterCard` adds
        // new ones, so `ReadTribeForm` sees only this tribe's choices.
        _roster.Children.Clear();
        _buildingRoster.Children.Clear();
        _rosterChoices.Clear();
        // Roster cards are built for templates up to 13 (the army column) and from 26 upward (the
        // buildings column). Templates 14 to 25 get no card.
        foreach (var unit in _catalog.Units.Where(u => u.Id <= 13 || u.Id >= 26))
            BuildRosterCard(unit.Id, unit.Name, slot, tribe);
        // Builds the magic cards, which also set the spell override state and whether its boxes
        // are enabled.
        BindMagicCards(slot, tribe);
        foreach (var box in new[] { _tribeName, _food, _color })
            ClearFieldError(box);
        _binding = false;
        _tribeFormDirty = false;
        UpdateDraftSummary();
    }

    internal void KeepTribe()
    {
        // Validates and stores the whole tribe form. It does nothing before the first tribe is
        // bound, and invalid values throw `InvalidDataException`.
        if (_editingTribe >= 0) StoreTribeForm(ReadTribeForm(true));
    }

    /// <summary>
    /// Builds a tribe entry from the form. With `identity` false, the name, description, food and
    /// colour come from the stored or original entry, and the other sections are still read from
    /// the form. `CommitFormsBeforeSectionReplacement` uses that mode when the identity section is
    /// about to be replaced.
    /// </summary>
    private WorldRules.Tribe ReadTribeForm(bool identity)
    {
        var slot = _editingTribe;
        var stored = Draft.Tribes.FirstOrDefault(t => t.Slot == slot) ?? OriginalTribe(slot);
        if (identity) ValidateName(_tribeName, "Tribe needs a name.");
        // Inherited overrides stay null. Food is read only when its override is ticked, with a
        // limit of 65535. `Units` holds only the combos set to an attached or missing asset, never
        // the original choice.
        var tribe = new WorldRules.Tribe
        {
            Slot = slot,
            Name = identity ? _tribeName.Text.Trim() : stored.Name,
            Description = identity ? _tribeDescription.Text : stored.Description,
            StartingFood = !identity ? stored.StartingFood
                : _foodOverride.IsChecked == true ? (uint?)ReadNumber(_food, "Starting food", 65535) : null,
            ColorRgb = identity ? null : stored.ColorRgb,
            Units = _rosterChoices.Where(p => (p.Value.SelectedItem as Choice)?.Id is not null)
                .Select(p => new WorldRules.UnitVariant(p.Key, ((Choice)p.Value.SelectedItem).Id!.Value)).ToList(),
        };
        // Builds four masks, one per caster template 5 to 8, with one bit per ticked effect. For
        // example, ticked bits 8 and 10 give 1<<8 | 1<<10 = 0x500. Without the override,
        // `SpellMasks` stays unset and inherits.
        if (_spellOverride.IsChecked == true)
            tribe.SpellMasks = Enumerable.Range(5, 4).Select(unit => WorldRules.AvailableSpells(unit)
                .Where(e => _spellChecks[(unit, e.Bit)].IsChecked == true)
                .Aggregate(0u, (mask, e) => mask | 1u << e.Bit)).ToArray();
        // In identity mode the colour is null unless its override is ticked. When ticked, the text
        // must be exactly six hex digits, otherwise the box is marked and `InvalidDataException`
        // is thrown.
        if (identity && _colorOverride.IsChecked == true)
        {
            if (_color.Text.Length != 6 || !uint.TryParse(_color.Text, NumberStyles.HexNumber, null, out var color))
            {
                MarkInvalid(_color, "Enter a colour as six hexadecimal digits.");
                throw new InvalidDataException("Tribe colour: enter six hexadecimal digits.");
            }
            ClearFieldError(_color);
            tribe.ColorRgb = color;
        }
        // Returns the keys of the ticked boxes in dictionary order. It is used only for groups
        // whose override is ticked, so an unticked group stays null.
        static int[] Selected(Dictionary<int, System.Windows.Controls.CheckBox> checks) =>
            checks.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray();
        if (_trainingOverride.IsChecked == true) tribe.TrainingUnits = Selected(_trainingChecks);
        if (_buildingOverride.IsChecked == true) tribe.CoreBuildings = Selected(_buildingChecks);
        if (_barracksOverride.IsChecked == true) tribe.BarracksUnits = Selected(_barracksChecks);
        if (_itemOverride.IsChecked == true) tribe.ArmoryItems = Selected(_itemChecks);
        // Validates the single tribe before returning. `StoreTribeForm` then replaces the draft
        // entry.
        WorldRules.Validate(null, [tribe]);
        return tribe;
    }

    private void StoreTribeForm(WorldRules.Tribe tribe)
    {
        // One entry per slot, replaced in place. Both slot lists are refreshed, because the
        // tribe's name appears in their labels.
        Draft.Tribes.RemoveAll(t => t.Slot == tribe.Slot);
        Draft.Tribes.Add(tribe);
        _tribeFormDirty = false;
        _tribes.Items.Refresh();
        _copyTribe.Items.Refresh();
        _status.Text = tribe.Name + " is in the draft. " + DraftNextStep;
        UpdateDraftSummary();
    }

    /// <summary>
    /// Commits the spell form, then the tribe form. An invalid spell form throws before the tribe
    /// form is attempted. The status colour is reset only when both succeed.
    /// </summary>
    private void CommitForms()
    {
        if (_spellFormDirty) KeepSpell();
        if (_tribeFormDirty) KeepTribe();
        _status.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");
    }

    /// <summary>
    /// Commits the open forms, then merges a chosen `.jwrules` library: each library spell or tribe
    /// replaces the draft entry with the same bit or slot, and entries the library lacks are kept.
    /// Errors from loading reach the status line through `Button`.
    /// </summary>
    private void Import()
    {
        CommitForms();
        var dialog = new OpenFileDialog { Filter = "World rule libraries|*.jwrules" };
        if (dialog.ShowDialog(this) != true) return;
        var library = WorldRules.Library.Load(dialog.FileName);
        foreach (var spell in library.Spells)
        {
            Draft.Spells.RemoveAll(s => s.Bit == spell.Bit);
            Draft.Spells.Add(spell);
        }
        foreach (var tribe in library.Tribes)
        {
            Draft.Tribes.RemoveAll(t => t.Slot == tribe.Slot);
            Draft.Tribes.Add(tribe);
        }
        // Refreshing the spell list rebinds the spell form from the merged draft.
        RefreshSpells();
        // Selecting the slot already selected raises no selection change, so the form is bound to
        // the imported tribe here, as ConfigureLibraryDocument does.
        RefreshTribes(); BindTribe();
        // The map itself is unchanged until Apply. Asset packs for imported roster identities must
        // be attached separately.
        _status.Text = "Imported matching spell and tribe slots. Review missing roster packs before applying.";
    }

    private void Export()
    {
        CommitForms();
        var dialog = new SaveFileDialog
        {
            Filter = "World rule library|*.jwrules",
            DefaultExt = ".jwrules",
            FileName = "My world rules.jwrules",
        };
        if (dialog.ShowDialog(this) != true) return;
        // Writes the whole draft, including committed form values. The map and the applied
        // snapshot are unchanged.
        Draft.Save(dialog.FileName);
        _status.Text = "Preset library exported. Its roster identities need their matching .jwassets packs. The map has not been changed by exporting.";
    }

    /// <summary>
    /// Validates the whole draft and hands a copy to the host. In library mode it refuses with
    /// `InvalidOperationException`. The host is called only when something differs, and the
    /// snapshot is retaken in either case.
    /// </summary>
    internal void Apply()
    {
        if (_libraryPath is not null)
            throw new InvalidOperationException("This is a standalone preset library. Save the library, then import it into a map to apply its rules.");
        // Form commit errors propagate out of `Apply`, so neither the callback nor the snapshot
        // runs with invalid form values.
        CommitForms();
        WorldRules.Validate(Draft.Spells, Draft.Tribes);
        if (HasUnappliedChanges) _apply(WorldRules.Copy(Draft));
        RememberAppliedRules();
        UpdateDraftSummary();
        _status.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");
        _status.Text = "Rules applied to the map. Save the map to write them to disk; playtest to try them in game.";
    }

    private void ApplyFieldTips()
    {
        _search.ToolTip = "Filters the spell list by effect or caster name. Tip: type a caster, for example Wizard.";
        _spellName.ToolTip = "The name of this spell variant in preset libraries. Tip: players see the original spell name in the game.";
        _spellDescription.ToolTip = "Your notes about this variant; story text only, the game does not show it.";
        _unlock.ToolTip = "The maximum MP a caster needs before the spell unlocks (0-255). Tip: lower it to make the spell available earlier.";
        _cost.ToolTip = "The MP each cast spends (0-255). Tip: 0 makes the spell free.";
        _power.ToolTip = "The original effect's power field, where the spell has one. Tip: change it in small steps and playtest.";
        _mana.ToolTip = "Preview only: try a caster's maximum and current MP to see if the spell unlocks and how often it can be cast.";
        _tribeName.ToolTip = "The tribe's name in this map. Tip: keep it short so it fits the game's panels.";
        _tribeDescription.ToolTip = "Story text about the tribe; the game does not use it in play.";
        _food.ToolTip = "Food the tribe starts with (0-65535). Tip: campaign missions can override it.";
        _foodOverride.ToolTip = "Tick to give this tribe its own starting food; untick to keep the map's food.";
        _color.ToolTip = "The tribe colour as six hexadecimal digits (RRGGBB). Tip: use Choose colour… instead of typing.";
        _colorOverride.ToolTip = "Tick to recolour the tribe's clothing and building accents in this map.";
        _spellOverride.ToolTip = "Tick to choose which spells this tribe's casters can learn; untick to keep the original lists.";
        _trainingOverride.ToolTip = "Tick to choose which specialist units this tribe can train; untick to keep the original roster.";
        _buildingOverride.ToolTip = "Tick to choose which core buildings this tribe's Constructors can build. Placed buildings stay.";
        _barracksOverride.ToolTip = "Tick to choose which units the Barracks trains for this tribe (Commoner, Muscle-man, Warrior).";
        _itemOverride.ToolTip = "Tick to choose which items both armories make for this tribe.";
    }

    /// <summary>
    /// Next-step hint appended to commit messages, chosen by mode.
    /// </summary>
    private string DraftNextStep => _libraryPath is null
        ? "Apply to map to use these rules."
        : "Save library to write these rules to its file.";
    /// <summary>
    /// Host hooks. Each is null-checked before use, and a missing hook produces a status message or
    /// an exception shown in the status line.
    /// </summary>
    internal Action? DiplomacyRequested { get; set; }
    internal Func<Task<bool>>? SaveMapRequested { get; set; }
    internal Action? ManagePacksRequested { get; set; }

    /// <summary>
    /// Makes tab changes commit the forms, clears a field's error mark as soon as it is edited, and
    /// keeps the badges and summaries current on edits and override toggles.
    /// </summary>
    private void InitializeDraftWorkflow()
    {
        _mainTabIndex = _mainTabs.SelectedIndex;
        _mainTabs.SelectionChanged += (_, e) =>
        {
            // `SelectionChanged` is a routed event that also bubbles up from list boxes and combo
            // boxes inside the tabs, so only events raised by this tab control itself are handled.
            if (!ReferenceEquals(e.Source, _mainTabs) || _binding || _changingTabs) return;
            ChangeDraftTab(_mainTabs, ref _mainTabIndex);
        };
        _tribeSectionIndex = _tribeSections.SelectedIndex;
        _tribeSections.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, _tribeSections) || _binding || _changingTabs)
                return;
            ChangeDraftTab(_tribeSections, ref _tribeSectionIndex);
        };
        // These handlers run in addition to the constructor's dirty-flag handlers. Editing a box
        // removes its orange mark before the value is validated again.
        foreach (var box in new[] { _spellName, _spellDescription, _unlock, _cost, _power,
            _tribeName, _tribeDescription, _food, _color })
            box.TextChanged += (_, _) =>
            {
                if (!_binding)
                {
                    ClearFieldError(box);
                    UpdateDraftSummary();
                }
            };
        foreach (var check in new[] { _foodOverride, _spellOverride, _colorOverride,
            _trainingOverride, _buildingOverride, _barracksOverride, _itemOverride })
        {
            check.Checked += (_, _) => { if (!_binding) UpdateDraftSummary(); };
            check.Unchecked += (_, _) => { if (!_binding) UpdateDraftSummary(); };
        }
        UpdateDraftSummary();
    }

    /// <summary>
    /// Commits the forms and records the new tab as the last good one. If a form is invalid, the
    /// previous tab is reselected under `_changingTabs` and the error is shown, so the user stays
    /// next to the bad field.
    /// </summary>
    private void ChangeDraftTab(System.Windows.Controls.TabControl tabs, ref int previous)
    {
        try
        {
            CommitForms();
            previous = tabs.SelectedIndex;
            UpdateDraftSummary();
        }
        catch (InvalidDataException error)
        {
            _changingTabs = true;
            tabs.SelectedIndex = previous;
            _changingTabs = false;
            ShowDraftError(error);
        }
    }

    /// <summary>
    /// Shows the error in orange with a hint that depends on its type, then scrolls to and focuses
    /// the first box still marked invalid, if any.
    /// </summary>
    private void ShowDraftError(Exception error)
    {
        _status.Text = error is UnauthorizedAccessException
            ? "Access denied. Choose a writable file or folder. " + error.Message
            : error.Message + (error is InvalidDataException
                ? " Your unfinished values remain in this form."
                : " Your rules draft is preserved.");
        _status.Foreground = System.Windows.Media.Brushes.Orange;
        var box = _invalidFields.Keys.FirstOrDefault();
        box?.BringIntoView();
        box?.Focus();
    }

    /// <summary>
    /// The normal brush and tooltip are saved only on the first mark, so marking a box twice never
    /// records orange as its normal look.
    /// </summary>
    private void MarkInvalid(System.Windows.Controls.TextBox box, string message)
    {
        if (!_invalidFields.ContainsKey(box))
            _invalidFields[box] = (box.BorderBrush, box.ToolTip);
        box.BorderBrush = System.Windows.Media.Brushes.Orange;
        box.ToolTip = message;
    }

    /// <summary>
    /// Restores the saved look only for boxes that were marked. Unmarked boxes are left as they
    /// are.
    /// </summary>
    private void ClearFieldError(System.Windows.Controls.TextBox box)
    {
        if (!_invalidFields.Remove(box, out var normal)) return;
        box.BorderBrush = normal.Brush;
        box.ToolTip = normal.Tip;
    }

    /// <summary>
    /// Whitespace-only text counts as empty: the box is marked and `InvalidDataException` is thrown
    /// with the given message.
    /// </summary>
    private void ValidateName(System.Windows.Controls.TextBox box, string message)
    {
        if (!string.IsNullOrWhiteSpace(box.Text)) { ClearFieldError(box); return; }
        MarkInvalid(box, message);
        throw new InvalidDataException(message);
    }

    /// <summary>
    /// Accepts a whole number from 0 to `maximum` (255 unless given, 65535 for food). Text such as
    /// "12a", "-1" or "256" marks the box and throws with the range in the message.
    /// </summary>
    private int ReadNumber(System.Windows.Controls.TextBox box, string label, int maximum = 255)
    {
        if (int.TryParse(box.Text, out var value) && value is >= 0 and var max &&
            max <= maximum)
        {
            ClearFieldError(box); return value;
        }
        var message = $"{label}: enter a whole number from 0 to {maximum}.";
        MarkInvalid(box, message);
        throw new InvalidDataException(message);
    }

    /// <summary>
    /// Refreshes the mode and state line, the four section badges, the tribe summary and both
    /// caster texts from the forms and the draft. It runs after almost every edit, so it reads
    /// controls directly rather than committing them.
    /// </summary>
    private void UpdateDraftSummary()
    {
        _draftScope.Text = _libraryPath is not null
            ? "Preset library · " + _libraryPath + (HasUnappliedChanges
                ? " · Unsaved edits. Save library writes this file; it does not apply rules to a map."
                : " · Saved. Import this library into a map to use its rules.")
            : HasUnappliedChanges
                ? "Map rules draft · changes are not applied. Valid edits stay in the draft when you change sections. Apply to map once, then save."
                : "Map rules · matches the last applied rules. Saving a preset library does not change the map.";
        // Identity counts as inherited when neither colour nor food is overridden, the name equals
        // the slot's label and the description is empty. Before any tribe is bound, only the
        // overrides are checked.
        _identityBadge.Text = _colorOverride.IsChecked != true && _foodOverride.IsChecked != true &&
            (_editingTribe < 0 || (_tribeName.Text == GameNames.GetTribeLabel(_editingTribe) && _tribeDescription.Text.Length == 0))
            ? "Inherited identity" : "Customized identity";
        // Army roster variants are combos for templates up to 13. Production variants are combos
        // for templates 26 and above.
        _armyBadge.Text = _trainingOverride.IsChecked != true && !_rosterChoices.Any(p => p.Key <= 13 && ((Choice?)p.Value.SelectedItem)?.Id is { })
            ? "Inherited army" : "Customized army";
        _productionBadge.Text = _buildingOverride.IsChecked != true && _barracksOverride.IsChecked != true &&
            _itemOverride.IsChecked != true && !_rosterChoices.Any(p => p.Key >= 26 && ((Choice?)p.Value.SelectedItem)?.Id is { })
            ? "Inherited production" : "Customized production";
        _magicBadge.Text = _spellOverride.IsChecked == true ? "Customized magic" : "Inherited magic";
        if (_editingTribe >= 0)
        {
            // Counts ticked training families, or the length of the slot's original training list
            // when not overridden.
            var trainers = _trainingOverride.IsChecked == true
                ? _trainingChecks.Count(p => p.Value.IsChecked == true)
                : WorldRules.OriginalTrainingUnits(_editingTribe).Length;
            // Counts enabled caster effects: ticked boxes under the override, otherwise the
            // effects set in each original mask for casters 5 to 8.
            var unitMasks = _spellOverride.IsChecked == true
                ? _spellChecks.Count(p => p.Value.IsChecked == true)
                : Enumerable.Range(5, 4)
                    .Sum(unit => WorldRules.AvailableSpells(unit)
                        .Count(e => (WorldRules.OriginalSpellMask(unit, _editingTribe) & (1u << e.Bit)) != 0));
            var food = _foodOverride.IsChecked == true ? _food.Text + " authored starting food" : "starting food inherited from map";
            // Counts roster combos set to any asset, attached or missing.
            var variants = _rosterChoices.Count(p => ((Choice?)p.Value.SelectedItem)?.Id is { });
            _tribeSummary.Text = $"{trainers} specialist families trainable · {variants} roster variants · {unitMasks} enabled caster effects\n{food}. Campaign mission food can override this. Tribe description changes story text only.";
        }
        UpdateAffectedCasters();
        UpdateCasterRequirements();
    }

    /// <summary>
    /// Lists the casters whose available effects include the editing spell, and counts enabled
    /// tribe and caster pairs across all eight slots using the draft's effective spells. For
    /// example, an effect offered to two caster families and enabled for every slot counts 16.
    /// </summary>
    private void UpdateAffectedCasters()
    {
        if (_editingSpell is not { } spell) return;
        var casters = Enumerable.Range(5, 4).Where(unit =>
            WorldRules.AvailableSpells(unit).Any(e => e.Bit == spell.Bit)).ToArray();
        var names = string.Join(", ", casters.Select(unit =>
            _catalog.Units.First(u => u.Id == unit).Name));
        var enabled = Enumerable.Range(0, 8).Sum(slot => casters.Count(unit =>
            (WorldRules.EffectiveSpells(unit, slot, Draft.Spells, Draft.Tribes)
                .Any(s => s.Bit == spell.Bit))));
        // The sentence changes with mode, because library edits reach a map only after import.
        _spellCasters.Text = "Affected casters: " + names + "\n" + (_libraryPath is null
            ? $"Shared map effect · {enabled} enabled tribe/family assignments in this draft. Cost, unlock and supported power changes affect friendly and enemy casters using this effect. This is availability, not a count of placed units."
            : $"Shared preset effect · {enabled} enabled tribe/family assignments in this draft. Cost, unlock and supported power changes affect friendly and enemy casters using this effect after import into a map. This is availability, not a count of placed units.");
    }

    /// <summary>
    /// Builds the copy and reset row. Both buttons act on whichever tribe section tab is currently
    /// selected.
    /// </summary>
    private System.Windows.UIElement BuildCopyControls()
    {
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(Hint("Copy a section from another tribe, then customize it. The destination keeps its own slot, name and description unless Identity is copied."));
        var row = new System.Windows.Controls.WrapPanel();
        panel.Children.Add(row);
        _copyTribe.ItemsSource = Enumerable.Range(0, 8).ToArray();
        _copyTribe.ItemTemplate = TribeTemplate();
        // The source list starts on slot 1, the second player, so a first copy from slot 0 is not
        // a no-op.
        _copyTribe.SelectedIndex = 1;
        row.Children.Add(_copyTribe);
        // The source is the int slot shown in the combo, and the section is the selected tribe
        // section tab index.
        Button(row, "Copy this section", () =>
            CopyTribeSection((int)_copyTribe.SelectedItem, _tribeSections.SelectedIndex));
        Button(row, "Reset this section", () =>
            ResetTribeSection(_tribeSections.SelectedIndex));
        return panel;
    }

    /// <summary>
    /// Replaces one section of the editing tribe with a copy of the source slot's section, then
    /// stores and rebinds. It does nothing without a bound tribe, with a source outside 0 to 7, or
    /// with the same slot. The destination keeps its slot.
    /// </summary>
    internal void CopyTribeSection(int sourceSlot, int section)
    {
        if (_editingTribe < 0 || sourceSlot is < 0 or > 7 || sourceSlot == _editingTribe) return;
        // Commits the current forms first, so edits in sections other than the copied one are
        // kept.
        CommitFormsBeforeSectionReplacement(section);
        var destination = WorldRules.Copy(Draft.Tribes.FirstOrDefault(t => t.Slot == _editingTribe) ?? OriginalTribe(_editingTribe));
        var source = WorldRules.Copy(Draft.Tribes.FirstOrDefault(t => t.Slot == sourceSlot) ?? OriginalTribe(sourceSlot));
        switch (section)
        {
            case 0:
                destination.Name = source.Name;
                destination.Description = source.Description;
                destination.ColorRgb = source.ColorRgb;
                destination.StartingFood = source.StartingFood;
                break;
            case 1:
                // An inherited source training list becomes an explicit copy of its original list,
                // so the destination gets the source's families and not its own.
                destination.TrainingUnits = source.TrainingUnits ?? WorldRules.OriginalTrainingUnits(sourceSlot);
                // Roster variants are split by template range: the army section owns templates up
                // to 13 and production owns 26 and above. Only that part is replaced.
                destination.Units.RemoveAll(u => u.Template <= 13);
                destination.Units.AddRange(source.Units.Where(u => u.Template <= 13));
                break;
            case 2:
                destination.CoreBuildings = source.CoreBuildings;
                destination.BarracksUnits = source.BarracksUnits;
                destination.ArmoryItems = source.ArmoryItems;
                destination.Units.RemoveAll(u => u.Template >= 26);
                destination.Units.AddRange(source.Units.Where(u => u.Template >= 26));
                break;
            // An inherited source mask set becomes the source slot's four original masks for
            // templates 5 to 8.
            case 3:
                destination.SpellMasks = source.SpellMasks ?? Enumerable.Range(5, 4)
                    .Select(u => WorldRules.OriginalSpellMask(u, sourceSlot)).ToArray();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(section));
        }
        // Validates and stores, then rebinds so the form shows the copied values with a clean
        // dirty flag.
        StoreTribe(destination);
        BindTribe();
        _status.Text = "Copied this section into the rules draft. Other sections and the destination player slot are preserved.";
    }

    /// <summary>
    /// Clears one section of the editing tribe back to inherited settings (null overrides, slot
    /// label, empty description, no roster variants in that range), then stores and rebinds.
    /// </summary>
    internal void ResetTribeSection(int section)
    {
        // Commits before checking for a bound tribe, so the forms are committed even when there is
        // nothing to reset.
        CommitFormsBeforeSectionReplacement(section);
        if (_editingTribe < 0) return;
        var destination = WorldRules.Copy(Draft.Tribes.FirstOrDefault(t => t.Slot == _editingTribe) ?? OriginalTribe(_editingTribe));
        switch (section)
        {
            case 0:
                destination.Name = GameNames.GetTribeLabel(destination.Slot);
                destination.Description = "";
                destination.ColorRgb = null;
                destination.StartingFood = null;
                break;
            case 1:
                destination.TrainingUnits = null;
                destination.Units.RemoveAll(u => u.Template <= 13);
                break;
            case 2:
                destination.CoreBuildings = null;
                destination.BarracksUnits = null;
                destination.ArmoryItems = null;
                destination.Units.RemoveAll(u => u.Template >= 26);
                break;
            case 3:
                destination.SpellMasks = null;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(section));
        }
        StoreTribe(destination);
        BindTribe();
        _status.Text = "This section uses its original tribe settings again. Other sections are preserved. " + DraftNextStep;
    }

    /// <summary>
    /// Commits before a section is replaced. For the identity section with a dirty tribe form, the
    /// tribe is stored without reading its identity fields, so an invalid name, colour or food that
    /// is about to be replaced does not block the copy or reset. All other cases use `CommitForms`.
    /// </summary>
    private void CommitFormsBeforeSectionReplacement(int section)
    {
        if (section != 0 || !_tribeFormDirty || _editingTribe < 0)
        {
            CommitForms();
            return;
        }
        if (_spellFormDirty) KeepSpell();
        StoreTribeForm(ReadTribeForm(false));
        _status.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioText");
    }

    /// <summary>
    /// Unauthored slot: its label as name, every other field at its default.
    /// </summary>
    private static WorldRules.Tribe OriginalTribe(int slot) => new()
    { Slot = slot, Name = GameNames.GetTribeLabel(slot) };

    /// <summary>
    /// Validates before touching the draft, then replaces the slot's entry and refreshes both slot
    /// lists. It leaves the dirty flag to the `BindTribe` call that follows.
    /// </summary>
    private void StoreTribe(WorldRules.Tribe tribe)
    {
        WorldRules.Validate(null, [tribe]);
        Draft.Tribes.RemoveAll(t => t.Slot == tribe.Slot);
        Draft.Tribes.Add(tribe);
        _tribes.Items.Refresh();
        _copyTribe.Items.Refresh();
        UpdateDraftSummary();
    }

    /// <summary>
    /// Uses slot 0 when no tribe has been bound yet.
    /// </summary>
    private void OpenTribeMagic(int unit) => ShowCasterMagic(Math.Max(0, _editingTribe), unit);

    /// <summary>Shows the selected independent caster family inside the
    /// requested tribe, optionally revealing one creator-selected variant.</summary>
    internal void ShowCasterMagic(int tribeSlot, int casterTemplate, Guid assetId = default)
    {
        // Rejects slots outside 0 to 7 and caster templates outside 5 to 8 before committing
        // anything.
        if (tribeSlot is < 0 or > 7)
            throw new ArgumentOutOfRangeException(nameof(tribeSlot), "Choose a player tribe from 0 to 7.");
        if (casterTemplate is < 5 or > 8)
            throw new ArgumentOutOfRangeException(nameof(casterTemplate), "Choose an Elf, Wizard, Warlock or Ranger behaviour family.");
        // Selecting the slot runs the tribe selection handler, which rebuilds `_casterCards`
        // through `BindTribe`. The highlight loop below therefore runs over the new cards. Both
        // tab changes commit through `ChangeDraftTab`.
        CommitForms();
        _tribes.SelectedItem = tribeSlot;
        _mainTabs.SelectedIndex = 1; _tribeSections.SelectedIndex = 3;
        foreach (var pair in _casterCards)
        {
            pair.Value.BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource(
                pair.Key == casterTemplate ? "StudioAccent" : "StudioBorder");
            pair.Value.BorderThickness = new(pair.Key == casterTemplate ? 2 : 1);
        }
        // `detail` names the creator asset only when it is attached for that caster template.
        // Otherwise it explains that only the family rules are shown.
        var caster = _catalog.Units.First(u => u.Id == casterTemplate).Name;
        var variant = assetId == Guid.Empty ? null
            : _assets.FirstOrDefault(a => a.Id == assetId && a.Template == casterTemplate);
        var detail = variant is not null
            ? " Creator asset: " + variant.Name + "."
            : assetId == Guid.Empty ? "" : " Creator asset is not an attached roster asset of this map; its family rules are shown without assigning its artwork.";
        _status.Text = $"Editing {_tribeName.Text}'s {caster} magic. Maximum MP unlocks an enabled effect; shared spell rules set its cost and supported power.{detail}";
        // Once loaded, scrolling waits for the dispatcher, so layout of the newly shown section
        // can run first. It scrolls only if the same tribe is still selected. Before loading, the
        // whole call re-runs once on `Loaded`, and the handler removes itself.
        if (IsLoaded) Dispatcher.BeginInvoke(() =>
        {
            if (_editingTribe == tribeSlot && _casterCards.TryGetValue(casterTemplate, out var card))
                card.BringIntoView();
        });
        else { RoutedEventHandler? reveal = null; reveal = (_, _) => { Loaded -= reveal; ShowCasterMagic(tribeSlot, casterTemplate, assetId); }; Loaded += reveal; }
    }

    /// <summary>
    /// Adds one roster card with artwork, a status badge and a combo listing the original unit plus
    /// attached assets for that template. A stored asset that is not attached keeps its identity
    /// through a placeholder choice.
    /// </summary>
    private void BuildRosterCard(int id, string name, int slot, WorldRules.Tribe tribe)
    {
        var panel = new System.Windows.Controls.StackPanel();
        var top = new System.Windows.Controls.Grid();
        top.ColumnDefinitions.Add(new() { Width = new(62) });
        top.ColumnDefinitions.Add(new());
        var image = new MediaImage
        {
            Height = 50,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Margin = new(0, 0, 10, 0)
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        top.Children.Add(image);
        var text = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.Grid.SetColumn(text, 1);
        top.Children.Add(text);
        text.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = name,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        var badge = new System.Windows.Controls.TextBlock
        {
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioAccent"), Margin = new(0, 3, 0, 0)
        };
        text.Children.Add(badge);
        panel.Children.Add(top);
        var choice = new System.Windows.Controls.ComboBox
        {
            Margin = new(0, 7, 0, 0),
            MinWidth = 120,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            ItemsSource = new[] { new Choice(null, "Original " + name) }
                .Concat(_assets.Where(a => a.Template == id).Select(a => new Choice(a.Id, a.Name))).ToArray()
        };
        var asset = tribe.Units.FirstOrDefault(u => u.Template == id)?.Asset;
        // The card opens on the stored asset, on the original entry (`Id` null matches a null
        // asset), or on a placeholder.
        choice.SelectedItem = choice.Items.Cast<Choice>().FirstOrDefault(c => c.Id == asset);
        if (choice.SelectedIndex < 0 && asset is not null)
        {
            // The placeholder carries the stored Guid, labelled with its first eight characters,
            // so `ReadTribeForm` writes the same identity back instead of dropping it.
            choice.ItemsSource = choice.Items.Cast<Choice>().Append(new(
                asset, "Missing roster pack · " + asset.ToString()![..8])).ToArray();
            choice.SelectedItem = choice.Items.Cast<Choice>().Last();
        }
        else if (choice.SelectedIndex < 0) choice.SelectedIndex = 0;
        panel.Children.Add(choice);
        var missing = new System.Windows.Controls.WrapPanel();
        panel.Children.Add(missing);
        missing.Children.Add(Hint("The exact independent asset pack is required."));
        Button(missing, "Attach missing pack…", RequestPacks);
        // A selection counts as missing when its Guid is not attached for this template. The image
        // is then blank, the badge says so, and the attach button row is shown.
        void UpdateImage()
        {
            Guid selected = ((Choice?)choice.SelectedItem)?.Id ?? Guid.Empty;
            var missingAsset = selected != Guid.Empty && !_assets.Any(a => a.Id == selected && a.Template == id);
            image.Source = missingAsset ? null : _image(id, slot, selected);
            badge.Text = missingAsset ? "Missing pack · identity preserved" : selected == Guid.Empty ? "Inherited artwork" : "Customized artwork";
            missing.Visibility = missingAsset ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // Every selection change redraws the card. Only user changes mark the form dirty and
        // refresh the badges.
        choice.SelectionChanged += (_, _) =>
        {
            UpdateImage();
            if (!_binding) { _tribeFormDirty = true; UpdateDraftSummary(); }
        };
        // Draws the initial state before the card is registered in `_rosterChoices`.
        UpdateImage();
        _rosterChoices[id] = choice;
        // Caster templates 5 to 8 also get an abilities line, filled by
        // `UpdateCasterRequirements`, and a shortcut to their magic card.
        if (id is >= 5 and <= 8)
        {
            var ability = new System.Windows.Controls.TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new(0, 7, 0, 4),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("StudioMuted"),
            };
            _casterAbilities[id] = ability;
            panel.Children.Add(ability);
            var casterActions = new System.Windows.Controls.WrapPanel();
            panel.Children.Add(casterActions);
            Button(casterActions, "Edit this tribe's magic", () => OpenTribeMagic(id));
        }
        // Templates 26 and above go to the production section's column, all others to the army
        // roster.
        var column = id >= 26 ? _buildingRoster : _roster;
        column.Children.Add(new System.Windows.Controls.Border
        {
            Child = panel,
            Padding = new(10),
            Margin = new(0, 5, 0, 5),
            BorderThickness = new(1),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("StudioBorder")
        });
    }

    /// <summary>
    /// Rebuilds the four caster cards with one checkbox per available effect, ticked from the
    /// tribe's mask for that caster or from the original mask. It then sets the override toggle and
    /// whether the boxes can be edited.
    /// </summary>
    private void BindMagicCards(int slot, WorldRules.Tribe tribe)
    {
        _availability.Children.Clear(); _spellChecks.Clear(); _casterCards.Clear();
        for (int c = 5; c <= 8; c++)
        {
            // `unit` is the index into `SpellMasks`: template 5 uses element 0 and template 8 uses
            // element 3.
            int id = c; var unit = c - 5;
            var stack = new System.Windows.Controls.StackPanel();
            var header = new System.Windows.Controls.DockPanel();
            stack.Children.Add(header);
            // The card portrait follows the tribe's roster variant for this caster, and stays
            // blank when that asset is not attached.
            var rosterAsset = tribe.Units.FirstOrDefault(u => u.Template == id)?.Asset ?? Guid.Empty;
            bool missingAsset = rosterAsset != Guid.Empty && !_assets.Any(a => a.Id == rosterAsset && a.Template == id);
            var image = new MediaImage
            {
                Source = missingAsset ? null : _image(id, slot, rosterAsset), Height = 46, Width = 52,
                Stretch = System.Windows.Media.Stretch.Uniform, Margin = new(0, 0, 10, 0),
            };
            System.Windows.Controls.DockPanel.SetDock(image, System.Windows.Controls.Dock.Left);
            header.Children.Add(image);
            header.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = _catalog.Units.First(u => u.Id == id).Name,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            foreach (var effect in WorldRules.AvailableSpells(id))
            {
                // The initial tick is set before the handlers are attached, so building the card
                // does not mark the form dirty.
                var enabled = new System.Windows.Controls.CheckBox
                {
                    IsChecked = ((tribe.SpellMasks?[unit] ?? WorldRules.OriginalSpellMask(id, slot)) & (1u << effect.Bit)) != 0,
                    Margin = new(6, 4, 0, 4),
                };
                enabled.Checked += (_, _) => { if (!_binding) { _tribeFormDirty = true; UpdateDraftSummary(); } };
                enabled.Unchecked += (_, _) => { if (!_binding) { _tribeFormDirty = true; UpdateDraftSummary(); } };
                _spellChecks[(id, effect.Bit)] = enabled; stack.Children.Add(enabled);
                var action = new System.Windows.Controls.WrapPanel();
                // Each effect has a shortcut to its shared spell rules on the spell tab.
                Button(action, "Edit " + effect.Name + " rules", () => SelectSharedSpell(effect.Bit));
                stack.Children.Add(action);
            }
            var card = new System.Windows.Controls.Border
            {
                Child = stack, Padding = new(10), Margin = new(0, 5, 0, 5), BorderThickness = new(1),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("StudioBorder")
            };
            _casterCards[id] = card;
            _availability.Children.Add(card);
        }
        // The toggle is set after the cards exist, and `SetMagicEditingEnabled` then enables the
        // boxes only under the override.
        _spellOverride.IsChecked = tribe.SpellMasks is not null; SetMagicEditingEnabled();
    }

    /// <summary>
    /// Keeps the cards readable while the availability boxes stay editable only when the spell
    /// override is ticked.
    /// </summary>
    private void SetMagicEditingEnabled()
    {
        _availability.IsEnabled = true;
        foreach (var box in _spellChecks.Values)
            box.IsEnabled = _spellOverride.IsChecked == true;
    }

    /// <summary>
    /// Commits the forms, clears the search so every effect is listed, selects the requested bit
    /// and switches to the spell tab. `First` throws if the bit is absent from `GameAbilities.All`.
    /// </summary>
    private void SelectSharedSpell(int bit)
    {
        CommitForms();
        _search.Clear();
        _spells.SelectedItem = _spells.Items.Cast<GameAbilities.Entry>().First(e => e.Bit == bit);
        _mainTabs.SelectedIndex = 0;
    }
    /// <summary>
    /// Relabels each availability checkbox with the draft's or the original name, unlock MP and
    /// cost, and rewrites each caster card's abilities line from the effects currently enabled.
    /// </summary>
    private void UpdateCasterRequirements()
    {
        foreach (var pair in _spellChecks)
        {
            var spell = Draft.Spells.FirstOrDefault(s => s.Bit == pair.Key.Effect) ?? WorldRules.Original(
                GameAbilities.All.First(e => e.Bit == pair.Key.Effect));
            pair.Value.Content = $"{spell.Name} · {spell.UnlockMp} maximum MP · {spell.Cost} MP / cast";
        }
        foreach (var pair in _casterAbilities)
        {
            var unit = pair.Key;
            // Under the override, a caster's abilities come from its ticked boxes. Otherwise they
            // come from the original mask for the editing slot, or slot 0 before binding.
            var spells = WorldRules.AvailableSpells(unit).Where(e => _spellOverride.IsChecked == true
                ? _spellChecks.TryGetValue((unit, e.Bit), out var check) && check.IsChecked == true
                : (WorldRules.OriginalSpellMask(unit, Math.Max(0, _editingTribe)) & (1u << e.Bit)) != 0)
                .Select(e => Draft.Spells.FirstOrDefault(s => s.Bit == e.Bit) ?? WorldRules.Original(e)).ToArray();
            pair.Value.Text = "Abilities: " + (spells.Length == 0
                ? "no effects enabled for this tribe"
                : string.Join(" · ", spells.Select(s => $"{s.Name} ({s.UnlockMp} max MP)")));
        }
    }

    /// <summary>
    /// Switches the window into library mode for the file at `path`: it loads the rules, swaps the
    /// action buttons, rebinds every form and records the loaded rules as saved.
    /// </summary>
    internal void ConfigureLibraryDocument(string path)
    {
        // The bytes are read before and compared after `Load`, so a file that changes during
        // loading is rejected instead of edited.
        var snapshot = ReadLibrarySnapshot(path);
        var loaded = WorldRules.Library.Load(path);
        if (!FileContentComparison.Matches(path, snapshot))
            throw new IOException("The preset library changed while opening. Open it again to edit the current file.");
        // The new draft replaces the manifest-based one, and both dirty flags are cleared so no
        // map edits carry over.
        Draft = WorldRules.Copy(loaded);
        _spellFormDirty = _tribeFormDirty = false;
        // The full path is kept for saving and shown in the mode line.
        _libraryPath = Path.GetFullPath(path);
        _libraryFileBytes = snapshot;
        Title = Path.GetFileName(path) + " · Spell & Tribe preset library";
        if (_rulesIntro is not null)
            _rulesIntro.Text = "Edit and save a reusable spell and tribe preset library. Import its rules into a map when ready; roster artwork requires the matching asset packs.";
        // Apply buttons are replaced by Save library, Export a copy and Close.
        if (_mapActions is not null)
        {
            _mapActions.Children.Clear();
            Button(_mapActions, "Save library", SaveLibraryDocument);
            Button(_mapActions, "Export a copy…", Export);
            Button(_mapActions, "Close", Close);
        }
        // `BindTribe` is called directly, because reselecting the same slot raises no selection
        // change.
        RefreshSpells(); RefreshTribes(); BindTribe();
        // The snapshot is taken after binding, so the freshly loaded file reports no unsaved
        // edits.
        RememberAppliedRules(); UpdateDraftSummary();
        _status.Text = "Standalone preset library. Rules and roster identities are preserved; no map is changed. Missing artwork packs are shown without replacing their identities.";
    }

    /// <summary>
    /// Commits the forms and writes the draft to the library file only if the file still exists and
    /// still matches the bytes last read or written. It then takes a new snapshot and records the
    /// draft as saved.
    /// </summary>
    internal void SaveLibraryDocument()
    {
        if (_libraryPath is null) throw new InvalidOperationException("No standalone library is open.");
        CommitForms();
        // A file that is missing, or whose content changed since the last read, aborts with
        // `IOException`, so another version is not overwritten.
        if (_libraryFileBytes is null || !File.Exists(_libraryPath) ||
            !FileContentComparison.Matches(_libraryPath, _libraryFileBytes))
            throw new IOException("The preset library changed outside this editor. Export a copy to preserve both versions, or reopen the file before saving.");
        Draft.Save(_libraryPath);
        // The bytes are re-read after writing, so the next save compares against what is now on
        // disk.
        _libraryFileBytes = ReadLibrarySnapshot(_libraryPath);
        RememberAppliedRules(); UpdateDraftSummary();
        _status.Text = "Preset library saved. Import it into a map to use these rules.";
    }

    /// <summary>
    /// Reads the whole file while allowing other readers. Files over 131072 bytes are rejected
    /// before any bytes are read.
    /// </summary>
    private static byte[] ReadLibrarySnapshot(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        if (file.Length > 131072) throw new InvalidDataException("Rule library exceeds 128 KiB.");
        // `checked` turns an unexpected length overflow into an exception. `ReadExactly` fails if
        // the file ends early.
        var bytes = new byte[checked((int)file.Length)];
        file.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Commits the forms, then asks the host to manage asset packs. Without a host hook it explains
    /// where to attach packs for the current mode.
    /// </summary>
    private void RequestPacks()
    {
        CommitForms();
        if (ManagePacksRequested is null)
        {
            _status.Text = _libraryPath is null
                ? "Attach the exact missing .jwassets pack through Map → Map asset packs… Your rules draft stays open."
                : "This preset library stores exact artwork identities. Attach the matching .jwassets packs in the destination map when importing it. Missing identities are preserved here.";
            return;
        }
        ManagePacksRequested();
    }

    /// <summary>
    /// Commits the forms before replacing `_assets`, so the rebinding that follows shows the
    /// committed choices against the new pack list. Identities that are still missing keep their
    /// placeholders.
    /// </summary>
    internal void UpdateAssets(CustomAssetPack.Definition[] assets)
    {
        CommitForms(); _assets = assets; BindTribe();
        _status.Text = "Attached pack choices refreshed. Missing identities remain visible until their exact pack is available.";
    }

    /// <summary>
    /// Applies the draft, then asks the host to save the map and reports whether saving finished.
    /// Errors of the listed types from either step go to the status line.
    /// </summary>
    private async void ApplyAndSaveMap()
    {
        try
        {
            // `Apply` throws in library mode and on invalid forms, and either case skips the save
            // request.
            Apply();
            if (SaveMapRequested is null)
            {
                _status.Text = "Rules applied to the map. Save the map in the main editor to write them to disk.";
                return;
            }
            // A false result means the rules are applied but the map file is not written.
            var saved = await SaveMapRequested();
            _status.Text = saved
                ? "Rules applied and map saved. Playtest to verify them in game."
                : "Rules are applied to the map; saving was cancelled or did not complete. Save the map when ready.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException or InvalidOperationException)
        { ShowDraftError(ex); }
    }
}
