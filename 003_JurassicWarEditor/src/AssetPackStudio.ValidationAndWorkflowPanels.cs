/*
 * Builds the workflow side of the asset pack studio window: the Pack menu and primary save button,
 * the scope, family, cost, stat, recipe, combat and caster panels, and dry-run checks for incoming
 * content. Each ValidatePrepared method takes a snapshot of the pack, puts the prepared artwork,
 * asset, sound or icon into it the way a commit would, raises the pack version where that content
 * needs it, and calls ValidateEncoding on the result. The panels share Selected and field controls
 * such as _stats, _produces and _assetScope with the rest of the class. The primary button's label
 * follows whether a use callback is set, and the caster panel follows the callbacks given to
 * ConfigureTribeMagic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using WpfMouse = System.Windows.Input.Mouse;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    public event Action<Guid>? PlaceAssetRequested;
    /// <summary>
    /// The setter relabels the primary toolbar button at once, so assigning or clearing the
    /// callback switches between "Save pack" and a Save &amp; place/use label; before the toolbar
    /// exists, RefreshWorkflowPrimary does nothing.
    /// </summary>
    public Func<string, Task<bool>>? UseAsync { get => _workflowUseAsync; set { _workflowUseAsync = value; RefreshWorkflowPrimary(); } }
    /// <summary>
    /// Both callbacks are required despite their nullable types; passing null throws
    /// ArgumentNullException. Once set, the caster panel lists the tribe's spells from
    /// spellsByTemplate instead of the family defaults, and the magic edit button calls
    /// editByTemplateAndAsset.
    /// </summary>
    public void ConfigureTribeMagic(string tribeName, Func<int, IEnumerable<WorldRules.Spell>>? spellsByTemplate, Action<int, Guid>? editByTemplateAndAsset)
    {
        _casterTribeName = tribeName;
        _casterSpells = spellsByTemplate ?? throw new ArgumentNullException(nameof(spellsByTemplate));
        _editCasterMagic = editByTemplateAndAsset ?? throw new ArgumentNullException(nameof(editByTemplateAndAsset));
        UpdateWorkflowSummaries();
    }
    /// <summary>
    /// Matches the exact button label text, including the single "…" ellipsis character, so a label
    /// typed with three dots or other wording misses every case and falls through to Fix166Tip.
    /// </summary>
    internal static string StudioButtonTip(string label) => label switch
    {
        "New asset…" => "Adds a unit, building, animal or scenery item to this pack. Tip: keep New independent asset to sit beside the originals.",
        "Create compatible family copy…" => "Makes a copy of this creation with another behaviour family; the original stays as it is.",
        "Creation guides…" => "Opens the step-by-step creation checklists.",
        "Import artwork…" => "Imports images as poses, one image each from the selected pose on. Tip: Import folder… and Import sheet as pose animation… take 4x HD images.",
        "Import images…" => "Imports several images at once, one per frame.",
        "Import image…" => "Replaces the selected frame with an image.",
        "Import sheet…" => "Imports a sprite sheet and splits it into frames.",
        "Import pose animation…" => "Imports a whole animation for the selected pose.",
        "Import icon…" => "Uses an image (up to 128 × 128) as the production icon.",
        "Use artwork as icon" => "Uses the creation's own artwork as its production icon.",
        "Paint frames…" => "Opens the frame painter for all frames of this pose.",
        "Add HD artwork…" => "Adds one 4x HD PNG to the selected frame; the Classic pixels stay. Tip: for many frames use Import folder… or Import sheet as pose animation… with HD images, or Make HD for all Classic-only art.",
        "Remove HD artwork" => "Removes the HD image of the selected frame; the Classic pixels stay.",
        "Apply offsets" => "Stores the frame's position offsets.",
        "Apply timing" => "Stores how long each frame is shown.",
        "Center / feet" => "Centres the frame on the unit's feet.",
        "Feet / foundation to ground" => "Moves the frame so the feet or foundation touch the ground point.",
        "Restore pose" => "Returns the selected pose to the original game artwork.",
        "Restore original" => "Returns the selected item to the original game version.",
        "Export frame…" => "Saves the selected frame as a PNG image.",
        "Export PNG…" => "Saves the artwork as a PNG image.",
        "Export template…" => "Saves the original artwork as a template to paint over.",
        "Inherit original stats" => "Uses the original unit's stats again.",
        "Restore inheritance" => "Clears your overrides so the values come from the original again.",
        "Edit strengths" => "Edits how much damage this creation deals to and takes from each class.",
        "Add missing producer" => "Creates or selects the building that can train or build this creation.",
        "Open custom output" => "Selects the creation this producer makes.",
        "Keep valid draft" => "Stores your family matchup changes in the pack (save the pack to keep them on disk).",
        "Make this sound private" => "Makes the sound belong to this creation only, not to the whole map.",
        "Apply ambience settings" => "Stores how often and how loud the ambient sound plays.",
        "▶ Original" => "Plays the original game sound.",
        "▶ Preview assigned" => "Plays the sound you assigned.",
        "Export assigned…" => "Saves the assigned sound as a WAV file.",
        "Compare original" => "Shows this creation's damage modifiers against each family next to the original 100%.",
        "Install game skin" => "Installs the cursors and menu pictures as the game's skin for every map (game 1.12.135 or newer).",
        "Remove game skin" => "Removes the installed game skin; the game uses its own cursors and pictures again.",
        "Undo" => "Undoes the last change in this pack.",
        "Redo" => "Redoes the change you undid.",
        _ => Fix166Tip(label)
    };
    /// <summary>
    /// Every ValidatePrepared method starts from this snapshot and edits only the candidate it
    /// returns before calling ValidateEncoding.
    /// </summary>
    private CustomAssetPack ValidationCandidate() => AssetPackDraft.Snapshot(_pack);
    /// <summary>
    /// Builds a new Frame from the listed fields, so the candidate's lists hold their own frame
    /// objects; any Frame field not named here keeps its default in the result.
    /// </summary>
    private static CustomAssetPack.Frame CandidateFrame(CustomAssetPack.Frame frame) => new()
    {
        Slot = frame.Slot, Ticks = frame.Ticks, Width = frame.Width, Height = frame.Height,
        X = frame.X, Y = frame.Y, FlippedX = frame.FlippedX, FlippedY = frame.FlippedY,
        LinkMirrorX = frame.LinkMirrorX, LinkMirrorY = frame.LinkMirrorY, Pixels = frame.Pixels, Hd = frame.Hd
    };
    /// <summary>
    /// Mirrors an artwork commit on a candidate. With asLoop the frames form one clip for their
    /// shared slot; otherwise each frame replaces the clip and frame of its own slot.
    /// </summary>
    private void ValidatePreparedArtwork(IReadOnlyList<CustomAssetPack.Frame> frames, bool asLoop = false, CustomAssetPack.Definition? owner = null)
    {
        // An explicit owner wins over the current selection; with neither, the import is refused
        // with a message instead of guessing a target.
        var asset = owner ?? Selected ?? throw new InvalidDataException("Choose an asset before importing artwork.");
        var candidate = ValidationCandidate();
        // Single throws unless exactly one candidate asset has this Id, so the owner must already
        // be in the pack.
        var target = candidate.Assets.Single(a => a.Id == asset.Id);
        // HD art (imported, or made by auto-HD) needs version 8 and death art version 3, which the
        // commit raises; the candidate takes them first.
        if (frames.Any(f => f.Hd is not null)) candidate.Version = Math.Max(candidate.Version, 8);
        if (frames.Any(f => f.Slot >= 128)) candidate.Version = Math.Max(candidate.Version, 3);
        if (asLoop)
        {
            int count = frames.Count;
            // The count check runs first, so an empty or one-frame list is rejected before
            // frames[0] is read. The upper bound is 32 and the message says 32, so the
            // two must stay equal.
            if (count < 2 || count > 32 || frames.Any(f => f.Slot != frames[0].Slot))
                throw new InvalidDataException("A pose loop needs 2–32 frames in one slot.");
            // Any existing clip for the slot is dropped first, so the pack never holds two clips
            // for one slot.
            target.Clips.RemoveAll(c => c.Slot == frames[0].Slot);
            target.Clips.Add(new CustomAssetPack.Clip { Slot = frames[0].Slot, Frames = frames.Select(CandidateFrame).ToList() });
        }
        else foreach (var frame in frames)
        {
            // Clip and still frame of the same slot are both cleared, so the new still frame is
            // the only art left for that slot. If two incoming frames share a slot, the later one
            // removes the earlier: frames for slots 4, 4, 7 leave one frame in slot 4 (the second)
            // and one in slot 7.
            target.Clips.RemoveAll(c => c.Slot == frame.Slot);
            target.Frames.RemoveAll(f => f.Slot == frame.Slot);
            target.Frames.Add(CandidateFrame(frame));
        }
        // Runs last, after the version raises and slot replacements, so the encoding check sees
        // the candidate exactly as a commit would leave it.
        candidate.ValidateEncoding();
    }
    /// <summary>
    /// Adds a whole prepared asset and its sounds to the candidate; the asset is appended rather
    /// than replacing one with the same Id.
    /// </summary>
    private void ValidatePreparedAsset(CustomAssetPack.Definition asset, IReadOnlyList<CustomAssetPack.Sound> sounds)
    {
        var candidate = ValidationCandidate();
        // The JSON round-trip yields a separate Definition object for the candidate instead of the
        // caller's instance.
        var prepared = JsonSerializer.Deserialize<CustomAssetPack.Definition>(JsonSerializer.Serialize(asset))!;
        // Pixel and HD data are put back from the source by hand, pairing images by index; Zip
        // stops at the shorter list, and HD data is copied only when both sides have an Hd entry.
        foreach (var pair in asset.DataImages.Zip(prepared.DataImages))
        {
            pair.Second.Pixels = pair.First.Pixels;
            if (pair.Second.Hd is not null && pair.First.Hd is not null) pair.Second.Hd.Data = pair.First.Hd.Data;
        }
        candidate.Assets.Add(prepared);
        foreach (var sound in sounds)
        {
            // Same round-trip as for the asset, with the sample data set again from the source
            // sound afterwards.
            var copy = JsonSerializer.Deserialize<CustomAssetPack.Sound>(JsonSerializer.Serialize(sound))!;
            copy.Samples = sound.Samples;
            candidate.Sounds.Add(copy);
        }
        candidate.ValidateEncoding();
    }
    /// <summary>
    /// Checks a single sound as a replacement: any candidate sound with the same Asset and Resource
    /// pair is removed before the copy is added, so exactly one entry for that pair remains.
    /// </summary>
    private void ValidatePreparedSound(CustomAssetPack.Sound sound)
    {
        var candidate = ValidationCandidate();
        var copy = JsonSerializer.Deserialize<CustomAssetPack.Sound>(JsonSerializer.Serialize(sound))!;
        copy.Samples = sound.Samples;
        candidate.Sounds.RemoveAll(s => s.Asset == sound.Asset && s.Resource == sound.Resource);
        candidate.Sounds.Add(copy);
        candidate.ValidateEncoding();
    }
    /// <summary>
    /// Icon check: the prepared frame becomes the owner's icon in the candidate; owner and Selected
    /// are resolved as for artwork.
    /// </summary>
    private void ValidatePreparedIcon(CustomAssetPack.Frame frame, CustomAssetPack.Definition? owner = null)
    {
        var asset = owner ?? Selected ?? throw new InvalidDataException("Choose an asset before importing an icon.");
        var candidate = ValidationCandidate();
        candidate.Assets.Single(a => a.Id == asset.Id).Icon = CandidateFrame(frame);
        // An icon needs version 6, which the commit raises; the candidate takes it first.
        candidate.Version = Math.Max(candidate.Version, 6);
        candidate.ValidateEncoding();
    }

    /// <summary>
    /// Fills the workflow toolbar in order: the Pack menu, the primary save button, Undo, Redo,
    /// then the workflow state text.
    /// </summary>
    private void BuildWorkflowToolbar(WrapPanel bar)
    {
        var menu = new Menu { Background = Brushes.Transparent };
        var pack = new MenuItem { Header = "Pack ▾" };
        menu.Items.Add(pack);
        bar.Children.Add(menu);
        pack.Items.Add(new MenuItem { Header = "New pack", Command = new AsyncCommand(NewPackAsync) });
        pack.Items.Add(new MenuItem { Header = "Open pack…", Command = new AsyncCommand(OpenAsync) });
        pack.Items.Add(new Separator());
        // A cancelled or refused save keeps its own status instead of claiming the pack was saved.
        pack.Items.Add(new MenuItem { Header = "Save only", Command = new AsyncCommand(async () => { if (await SaveAsync()) _status.Text = "Saved the pack only. No map placement was changed."; }) });
        // The file dialog comes first, so cancelling it returns before anything is saved or
        // locked.
        pack.Items.Add(new MenuItem { Header = "Save as separate pack…", Command = new AsyncCommand(async () =>
        {
            var before = Selected;
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Custom asset pack|*.jwassets", FileName = "asset-pack.jwassets" };
            if (dialog.ShowDialog(this) != true) return;
            // ExportCopy takes _path as its source, so the pack is saved first; a cancelled or failed
            // save stops here. It runs before LockWorkflow, whose busy flag would refuse it.
            if (!await SaveAsync()) return;
            LockWorkflow(); _workflowProblem.Text = "";
            // The export runs on a worker thread through Task.Run so the window stays responsive.
            try { await Task.Run(() => AssetPackAuthoring.ExportCopy(_path, dialog.FileName)); _status.Text = "Saved a separate copy of the current pack."; }
            catch (Exception error) when (AssetStorageError(error)) { _workflowProblem.Text = RecoveryInstructions($"Could not save the separate copy: {error.Message}"); _status.Text = "Could not save the separate copy."; if (Selected is { } currentAfterFailure) SelectAsset(currentAfterFailure); }
            finally { UnlockWorkflow(); if (before is not null) SelectAsset(before); }
        }) });
        // Sounds-only studios get no merge entry; every other Pack menu entry is added in both
        // modes.
        if (!_soundsOnly) pack.Items.Add(new MenuItem { Header = "Merge packs…", Command = new AsyncCommand(MergePacksAsync) });
        pack.Items.Add(new MenuItem { Header = "Recover local draft…", Command = new AsyncCommand(RecoverAssetDraftAsync) });
        // With a use callback the button is labelled Save & place/use, so it saves and places.
        AddAsyncButton(bar, "Save pack", async () => { if (_use is not null || UseAsync is not null) { await SaveWorkflowAsync(true); return; } if (await SaveAsync()) _status.Text = "Saved the pack. The map was not changed."; });
        // Takes the last button in the bar, which is the one AddAsyncButton just added; adding
        // another button before this line would make the wrong button the primary.
        _workflowPrimary = bar.Children.OfType<Button>().Last();
        RefreshWorkflowPrimary();
        AddButton(bar, "Undo", () => Undo());
        AddButton(bar, "Redo", () => ApplyHistory(false));
        _workflowState.Margin = new(6, 6, 6, 2);
        bar.Children.Add(_workflowState);
    }

    /// <summary>
    /// Label choice: without _use or UseAsync it reads "Save pack"; with one of them set, a
    /// sounds-only studio reads "Save &amp; use in mission" when _referenceMapDestination is null
    /// and "Save &amp; attach to map" otherwise, and any other studio reads "Save &amp; place in
    /// map".
    /// </summary>
    private void RefreshWorkflowPrimary()
    {
        if (_workflowPrimary is not null)
            _workflowPrimary.Content = _use is not null || UseAsync is not null
                ? (_soundsOnly ? (_referenceMapDestination is null ? "Save & use in mission" : "Save & attach to map") : "Save & place in map")
                : "Save pack";
    }

    /// <summary>
    /// The visible scope combo drives the hidden _replace check box; index 1 means replacing the
    /// original, any other index keeps the asset independent.
    /// </summary>
    private UIElement BuildWorkflowScope()
    {
        var panel = new StackPanel();
        panel.Children.Add(Field("Asset scope", _assetScope));
        panel.Children.Add(_scopeImpact);
        _replace.Visibility = Visibility.Collapsed;
        panel.Children.Add(_replace);
        _assetScope.SelectionChanged += (_, _) =>
        {
            // Changes made while the studio is not ready or while it is binding the selection are
            // ignored, so filling the controls from an asset never counts as a user edit.
            if (!_workflowReady || _workflowBinding || _binding || Selected is null) return;
            bool replace = _assetScope.SelectedIndex == 1;
            try
            {
                WorkflowChange(() =>
                {
                    // Refused before anything is committed, so a custom production link is never lost by replacing.
                    if (replace && _produces.SelectedItem is ProductChoice { Id: { } })
                        throw new InvalidDataException("This asset has a custom production output. Choose Original output first, or keep it independent; the production link was preserved.");
                    // The artwork draft is committed before the scope changes, and BindSelected
                    // runs last to redraw the controls from the updated asset.
                    CommitArtworkDraft(); _replace.IsChecked = replace; ApplyProperties(); Changed(); BindSelected();
                });
            }
            catch (Exception e) when (AssetStorageError(e)) { _workflowProblem.Text = e.Message; _status.Text = e.Message; UpdateWorkflowSummaries(); }
        };
        return panel;
    }
    /// <summary>
    /// The visible _workflowTemplate combo takes the place of the hidden _template control; the
    /// copy button opens the asset chooser in family-copy mode.
    /// </summary>
    private UIElement BuildWorkflowTemplate()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Behaviour family", FontWeight = FontWeights.Bold });
        panel.Children.Add(_workflowTemplate);
        _template.Visibility = Visibility.Collapsed;
        panel.Children.Add(_template);
        var actions = new WrapPanel(); panel.Children.Add(actions);
        AddButton(actions, "Create compatible family copy…", () => ChooseWorkflowAsset(true));
        return panel;
    }
    /// <summary>
    /// An empty input means the value is inherited, so the inherit action just clears the text.
    /// Override enables the box and fills it from original(): 150 gives "150", while null leaves
    /// the current text as it is.
    /// </summary>
    private UIElement WorkflowCostField(string label, TextBox input, TextBlock source, Func<int?> original)
    {
        var panel = Field(label, input);
        panel.Children.Add(source);
        var actions = new WrapPanel(); panel.Children.Add(actions);
        AddWorkflowSelectionAction(actions, TierInheritPlain, () => { input.Text = ""; UpdateEffective(); UpdateWorkflowSummaries(); });
        AddWorkflowSelectionAction(actions, "Override", () => { input.IsEnabled = true; input.Text = original()?.ToString() ?? input.Text; input.Focus(); UpdateEffective(); UpdateWorkflowSummaries(); });
        return panel;
    }
    /// <summary>
    /// The restore button's IsEnabled is bound to the stat box's, so it is disabled whenever the
    /// box is.
    /// </summary>
    private UIElement WorkflowStatField(string label, int index)
    {
        var panel = Field(label, _stats[index]);
        panel.MaxWidth = 170;
        panel.Children.Add(_statSources[index]);
        var restore = new Button { Content = TierInheritPlain, Margin = new(0, 3, 0, 0) };
        restore.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(IsEnabled)) { Source = _stats[index] });
        // Scenery has no original stats and no selection has no template, so in both cases the
        // click does nothing; otherwise the box gets the template's original stat at this index.
        restore.Click += (_, _) => { if (Selected is { } asset && !CustomAssetPack.IsScenery(asset.Template)) _stats[index].Text = OriginalStats(asset.Template)[index].ToString(); };
        panel.Children.Add(restore);
        return panel;
    }
    private UIElement BuildWorkflowRecipe()
    {
        var panel = new StackPanel { Margin = new(0, 10, 0, 10) };
        panel.Children.Add(new TextBlock { Text = "Production recipe", FontWeight = FontWeights.Bold });
        var row = new DockPanel(); DockPanel.SetDock(_recipeIcon, Dock.Left); row.Children.Add(_recipeIcon); row.Children.Add(_recipeSummary);
        panel.Children.Add(row);
        var actions = new WrapPanel(); panel.Children.Add(actions);
        // With a custom output chosen that still exists in the pack, the draft is committed and
        // properties applied before the list selection moves to that output, so the edits are not
        // lost when the selection changes.
        AddButton(actions, "Open custom output", () =>
        {
            if (_produces.SelectedItem is ProductChoice { Id: { } id } &&
                _pack.Assets.FirstOrDefault(a => a.Id == id) is { } output)
            {
                CommitArtworkDraft(); ApplyProperties(); _assets.SelectedItem = output; return;
            }
            // Without a usable custom output, the recipe combo is focused and opened so the user
            // can pick one.
            _produces.Focus(); _produces.IsDropDownOpen = true; _status.Text = "Choose a compatible custom output, or keep the original recipe.";
        });
        AddButton(actions, "Add missing producer", CreateWorkflowProducer);
        return panel;
    }
    private UIElement BuildWorkflowCombat()
    {
        var panel = new StackPanel { Margin = new(0, 8, 0, 8) };
        panel.Children.Add(_combatSummary);
        var actions = new WrapPanel(); panel.Children.Add(actions);
        // Index 2 of the guide tabs is the strengths editor this button opens.
        AddButton(actions, "Edit strengths", () => _guideTabs.SelectedIndex = 2);
        AddButton(actions, "Compare original", CompareWorkflowOriginal);
        return panel;
    }
    /// <summary>
    /// The panel starts collapsed; UpdateWorkflowCasterAbilities shows it only for caster templates
    /// 5 to 8.
    /// </summary>
    private UIElement BuildWorkflowCasterAbilities()
    {
        var panel = new StackPanel { Margin = new(0, 8, 0, 8), Visibility = Visibility.Collapsed };
        _casterAbilitiesPanel = panel;
        // The summary text is marked with SetPreserveText because it is built at run time from
        // tribe, family and spell names.
        EditorLocalization.SetPreserveText(_casterSummary, true);
        panel.Children.Add(new TextBlock { Text = "Caster abilities", FontWeight = FontWeights.Bold });
        panel.Children.Add(_casterSummary);
        panel.Children.Add(_casterMagicAction);
        _casterMagicAction.Click += (_, _) => EditWorkflowCasterMagic();
        return panel;
    }
    private void EditWorkflowCasterMagic()
    {
        // Runs only for caster templates 5 to 8, only when ConfigureTribeMagic supplied an edit
        // callback, and only once KeepWorkflowDraft returns true.
        if (_editCasterMagic is null || Selected is not { Template: >= 5 and <= 8 } || !KeepWorkflowDraft()) return;
        try { var asset = Selected; _editCasterMagic(asset.Template, asset.Id); UpdateWorkflowSummaries(); }
        catch (Exception error) when (AssetStorageError(error)) { _workflowProblem.Text = error.Message; _status.Text = error.Message; }
    }
    private void UpdateWorkflowCasterAbilities(CustomAssetPack.Definition? asset)
    {
        // A null asset falls outside the pattern, so with nothing selected the panel is hidden and
        // the summary cleared.
        bool caster = asset?.Template is >= 5 and <= 8;
        if (_casterAbilitiesPanel is not null) _casterAbilitiesPanel.Visibility = caster ? Visibility.Visible : Visibility.Collapsed;
        _casterMagicAction.IsEnabled = caster && _editCasterMagic is not null;
        if (!caster) { _casterSummary.Text = ""; return; }
        int template = asset!.Template;
        // Uses the tribe's spells from the configured callback; when there is no callback, or it
        // returns null, it falls back to the family's available spells in their original form.
        var assigned = (_casterSpells?.Invoke(template)) ??
            WorldRules.AvailableSpells(template).Select(WorldRules.Original);
        var spells = assigned.Select(s => new WorldRules.Spell
        {
            Bit = s.Bit, Name = s.Name, UnlockMp = s.UnlockMp, Cost = s.Cost,
            Power = s.Power, Description = s.Description
        }).ToArray();
        // Field 2 holds the asset's maximum MP; it counts as valid only when it parses as an
        // integer from 0 up to the template's stat limit.
        bool valid = int.TryParse(_stats[2].Text, out int mp) && mp >= 0 &&
            mp <= CustomAssetPack.StatLimits(template)[2];
        // With a valid max MP of 40, a spell unlocking at 30 reads "unlocked" and one at 50 reads
        // "locked at this asset's max MP"; an unparsable or out-of-range value drops that suffix
        // from every line.
        _casterSummary.Text = (_casterSpells is null
            ? "Family effects · map availability is chosen per tribe"
            : _casterTribeName + " · " + WorkflowFamilyName(template) + " abilities") + "\n" +
            (spells.Length == 0 ? "No effects enabled for this tribe." : string.Join("\n", spells.Select(s =>
                $"{s.Name} · {s.UnlockMp} max MP · {s.Cost} MP / cast" +
                (valid ? mp >= s.UnlockMp ? " · unlocked" : " · locked at this asset's max MP" : ""))))
            + "\nMaximum MP unlocks effects; casting spends current MP. Shared effect changes also affect enemy casters using that effect." +
            (_casterSpells is null ? "\nOpen this studio from a map to edit that tribe's magic." : "");
    }
    /// <summary>
    /// Shown when the pack has no assets yet; its only button opens the asset chooser for a new
    /// independent asset.
    /// </summary>
    private UIElement BuildWorkflowEmptyPrompt()
    {
        var panel = new StackPanel { Margin = new(24), MaxWidth = 540, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = "Create your first asset", Style = (Style)Application.Current.FindResource("StudioHeading"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Choose a family and template first. Units, buildings, wildlife and scenery each show the controls they use.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 16) });
        var actions = new WrapPanel(); panel.Children.Add(actions);
        AddButton(actions, "New asset…", () => ChooseWorkflowAsset(false));
        panel.Children.Add(new TextBlock { Text = "You can also open an existing library from Pack, or paste an asset copied from another Creation Studio.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });
        return panel;
    }
    /// <summary>
    /// Relies on AddButton appending the button to this panel, so Last finds the new button. Its
    /// enabled state comes from the selection at build time, and the button is kept in
    /// _workflowSelectionActions with the others added this way.
    /// </summary>
    private void AddWorkflowSelectionAction(Panel panel, string text, Action action)
    {
        AddButton(panel, text, action);
        var button = panel.Children.OfType<Button>().Last();
        button.IsEnabled = Selected is not null; _workflowSelectionActions.Add(button);
    }
}
