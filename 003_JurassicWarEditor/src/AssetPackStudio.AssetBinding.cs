/*
 * Binds a custom asset pack's definitions to the studio's controls and writes control edits back
 * into the pack. Bind fills the pack's name, author and description, then rebuilds the asset list.
 * BindAssets and BindSelected load the chosen definition into the editors with _binding raised.
 * ApplyProperties validates those editors before changing the definition, and raises the pack's
 * Version to the lowest format that can hold each feature used. Changed records every edit as
 * dirty, and RunGuarded turns the listed validation failures from menu actions into a status
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
namespace JurassicWar.Editor;
public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// History is flushed before and after the action, but only when source sits inside an
    /// AssetPackStudio. Only the listed exception types are caught and any other type propagates.
    /// The message goes to the studio's status bar when there is one, otherwise to a message box.
    /// </summary>
    private static void RunGuarded(FrameworkElement source, Action action)
    {
        try
        {
            AssetPackStudio? studio = Window.GetWindow(source) as AssetPackStudio;
            studio?.FlushAssetHistory();
            action();
            studio?.FlushAssetHistory();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            if (Window.GetWindow(source) is AssetPackStudio owner)
                owner._status.Text = exception.Message;
            else MessageBox.Show(Window.GetWindow(source), exception.Message, "Custom asset pack");
        }
    }
    /// <summary>
    /// The item lambdas capture owner while it is still null. They read it only when a menu item
    /// runs, which is after StudioUi.MenuButton has returned and owner is assigned, so owner! is
    /// non-null by then.
    /// </summary>
    private static Button StudioMenuButton(string text, FrameworkElement icon, string tip, params (string Header, Action Run)[] items)
    {
        Button? owner = null;
        MenuItem[] menu = items.Select(i => StudioUi.Item(i.Header, () => RunGuarded(owner!, i.Run), StudioButtonTip(i.Header))).ToArray();
        owner = StudioUi.MenuButton(text, icon, tip, menu);
        owner.Margin = new(0, 0, 6, 6);
        owner.Height = 32;
        return owner;
    }
    /// <summary>
    /// The reference map destination takes precedence over the sounds-only mode. For example, a
    /// sounds-only studio with pack name "Pack A" and unsaved edits shows "Campaign Sound Studio —
    /// Pack A *".
    /// </summary>
    private void UpdateAssetStudioTitle() => Title = $"{(_referenceMapDestination != null ? "Map audio creation · " + _referenceMapDestination : (_soundsOnly ? "Campaign Sound Studio" : "Unit & World Creation Studio"))} — {_packName.Text.Trim()}{(_dirty ? " *" : "")}";
    /// <summary>
    /// Each edit bumps the guide counter, marks the pack dirty and clears any earlier close
    /// approval, so a prior approval does not cover newer changes.
    /// </summary>
    private void Changed()
    {
        _guideContentChange++;
        _dirty = true;
        _assetCloseApproved = false;
        InvalidateSavedVerification();
        QueueAssetHistory();
        UpdateAssetStudioTitle();
        UpdateWorkflowSummaries();
    }
    private void Bind()
    {
        // _binding is raised only while the metadata boxes are filled. The status text depends on
        // whether any asset uses a spell-animation template.
        _binding = true; _packName.Text = _pack.Name; _author.Text = _pack.Author; _description.Text = _pack.Description; _binding = false; BindAssets(); BindSounds();
        if (TileBankProvider != null) BindTiles();
        if (_studioExePath != null) BindInterface();
        _status.Text = _pack.Assets.Any(a => SpellAnimationCatalog.IsTemplate(a.Template))
            ? "Spell animations are preserved in this pack. Edit them through Map → Spell editor; other assets are available here."
            : "Separate .jwassets file · original behaviour templates · indexed original game palette";
    }
    private void BindAssets()
    {
        CustomAssetPack.Definition? active = Selected;
        // Spell-animation assets are hidden from the list but stay in _pack.Assets.
        var assets = _pack.Assets.Where(a => !SpellAnimationCatalog.IsTemplate(a.Template)).ToArray();
        _binding = true;
        _assets.ItemsSource = null;
        _assets.ItemsSource = assets;
        // The previous selection is kept if it is still listed, otherwise the first asset is
        // selected, or nothing when the list is empty.
        _assets.SelectedItem = active != null && assets.Contains(active) ? active : assets.FirstOrDefault();
        _binding = false; BindSelected();
    }
    private void Add(int minimum, int maximum)
    {
        // A minimum of 14 starts the new asset at template 16, and any other minimum is used as
        // the template id. A zero id means the category has no free template.
        int id = minimum == 14 ? 16 : minimum;
        if (_pack.Assets.Count >= 128) throw new InvalidDataException("A pack can contain up to 128 assets.");
        if (id == 0) throw new InvalidDataException("Every template in this category already has an asset.");
        // Pending edits to the current asset are committed first. If ApplyProperties throws, the
        // add stops before anything is created.
        if (Selected != null) { CommitArtworkDraft(); ApplyProperties(); }
        CustomAssetPack.Definition asset = new()
        {
            Independent = true,
            Template = id,
            Name = "Custom " + WorkflowFamilyName(id)
        };
        // Independent assets need at least pack format 2, the same floor ApplyProperties applies.
        _pack.Version = Math.Max(_pack.Version, 2);
        _pack.Assets.Add(asset); Changed();
        BindAssets(); _assets.SelectedItem = asset;
    }
    private void BindSelected()
    {
        ClearArtworkDraft(); _previewTicks = 0; _binding = true;
        var a = _editing = Selected; _name.Text = a?.Name ?? "";
        _replace.IsChecked = a is { Independent: false };
        _cost.Text = a?.Cost?.ToString() ?? ""; _producedCost.Text = a?.ProducedUnitCost?.ToString() ?? "";
        _carriedFood.Text = a?.CarriedFood?.ToString() ?? "";
        // Carried food is shown for templates 14–23 but editable only when the asset is
        // independent.
        _carriedFood.IsEnabled = a is { Independent: true, Template: >= 14 and <= 23 };
        _carriedFoodPanel.Visibility = a is { Template: >= 14 and <= 23 } ? Visibility.Visible : Visibility.Collapsed;
        // The production cost is editable for templates 1–3, 5–13 and 26–39, so template 4 and
        // templates 14–25 have no editable cost.
        _cost.IsEnabled = a is { Template: >= 1 and <= 3 } or { Template: >= 5 and <= 13 } or { Template: >= 26 and <= 39 };
        _producedCost.IsEnabled = a is { Template: 27 } or { Template: >= 31 and <= 39 };
        BindIcon(); BindTierCosts(a); BindProductionChoices(a?.Produces);
        // Scenery choices use ids 40–48 and take their labels from TreeLabels 1–9.
        _template.ItemsSource = _catalog.Units.Concat(Enumerable.Range(40, 9).Select(id => new CombatCatalog.Unit(id, TreeLabels.Get(id - 39), "Scenery", 0, 0, 0, 0, 0, 1))).ToArray();
        _template.SelectedItem = _template.Items.Cast<CombatCatalog.Unit>().FirstOrDefault(u => u.Id == a?.Template);
        // Stored stats win. Without them, scenery shows zeros and other assets show the template's
        // original stats, with template 1 used when nothing is selected.
        var stats = a?.Stats ?? (CustomAssetPack.IsScenery(a?.Template ?? 0) ? new int[6] : OriginalStats(a?.Template ?? 1));
        for (int i = 0; i < 6; i++) _stats[i].Text = stats[i].ToString();
        _templateInfo.Text = a == null ? "Add an asset to begin."
            : a.Template >= 26 ? "Building: original footprint and stages. Custom output chooses a compatible asset from this same pack. Sanctuary → Constructor → building; Barracks → Commoner / Muscle-man / Warrior; specialist trainers → matching unit family."
            : a.Template >= 14 ? "Custom critter: original roaming, hunting and aggression. Independent critters coexist with originals; Passive behavior and carried-food overrides are available for animal families 14–23."
            : a.Template is >= 5 and <= 8 ? "Spellcaster: Elf / Wizard / Warlock / Ranger. Assign effects in Tribe Studio → Magic; original and custom casters share that tribe's family list. Maximum MP unlocks spells and current MP pays their cost."
            : a.Template >= 9 ? "Playable dinosaur: original movement, attacks and training family. To create a caster choose an Elf, Wizard, Warlock or Ranger template before authoring its artwork."
            : a.Template == 4 ? "Constructor: builds original building families. Custom output chooses an independent building in this pack; a Sanctuary can produce this custom Constructor."
            : "Human fighter: original equipment, attacks and level progression. Choose a caster template for magic, or a dinosaur template for dinosaur behaviour, before authoring artwork.";
        // Scenery (template 40 and up) gets no stat-limit note.
        _statLimitsNote.Text = a == null || a.Template >= 40 ? "" : $"Maximum base stats (HP, initial MP, max MP, attack, defence, vision): {string.Join(", ", CustomAssetPack.StatLimits(a.Template))}.";
        BindCreator(); BindPoses(0); _binding = false;
        ShowFrame(true); BindSounds();
    }
    private void BindProductionChoices(Guid? output)
    {
        // The first entry has a null Id and means the original output. Only independent assets
        // that the selected template can produce are offered.
        _produces.ItemsSource = new AssetPackStudio.ProductChoice[] { new(null, "Original output") }
            .Concat(_pack.Assets.Where(p => p.Independent && CustomAssetPack.CanProduce(Selected?.Template ?? 0, p.Template)).Select(p => new AssetPackStudio.ProductChoice(p.Id, p.Name))).ToArray();
        // An output that is no longer offered falls back to "Original output".
        _produces.SelectedItem = _produces.Items.Cast<AssetPackStudio.ProductChoice>().FirstOrDefault(p => p.Id == output) ?? _produces.Items[0];
    }
    private int[] OriginalStats(int id)
    {
        // A template without its verified row (the shipped tables hold none) takes BaseStats, as
        // the main window's OriginalAssetStats does.
        var row = _catalog.Rows("entities").FirstOrDefault(a => CombatCatalog.Number(a, "id") == id);
        // FirstOrDefault returns a default JsonElement, whose kind is Undefined, when no row
        // matches.
        if (row.ValueKind == System.Text.Json.JsonValueKind.Undefined) return BaseStats.Ordered(id);
        // The key order matches the six stat boxes: HP, initial MP, max MP, attack, defence and
        // vision.
        return new[] { "hp", "mp_initial", "mp_max", "op", "dp", "vp" }.Select(k => CombatCatalog.Number(row, k)).ToArray();
    }
    private void ApplyProperties()
    {
        CommitAmbienceDraft(); CustomAssetPack.Definition? a = _editing; if (a == null) return;
        if (string.IsNullOrWhiteSpace(_name.Text) || _name.Text.Length > 80) throw new InvalidDataException("Use an asset name of 1-80 characters.");
        bool scenery = CustomAssetPack.IsScenery(a.Template);
        var matchups = ReadMatchups();
        // Scenery stats are fixed, and every other box must parse to 0–255. For example, HP 0
        // fails the next check, and so does initial MP 5 with max MP 3.
        int[] stats = scenery ? new[] { 1, 0, 0, 0, 0, 0 } : _stats.Select(s => int.TryParse(s.Text, out int value) && value is >= 0 and <= 255 ? value : throw new InvalidDataException("Stats must be 0-255.")).ToArray();
        if (stats[0] == 0 || stats[1] > stats[2]) throw new InvalidDataException("HP must be positive and initial MP cannot exceed maximum MP.");
        CustomAssetPack.ValidateStats(a.Template, stats);
        // Scenery is never independent.
        bool independent = !scenery && !((_replace.IsChecked) ?? false);
        // Disabled fields read as null, so their stored values are cleared.
        int? productionCost = _cost.IsEnabled ? ReadFoodCost(_cost.Text) : null;
        int? outputCost = _producedCost.IsEnabled ? ReadFoodCost(_producedCost.Text) : null;
        int? carriedFood = _carriedFood.IsEnabled ? ReadCarriedFood(_carriedFood.Text) : null;
        (int?[]? tierCosts, int?[]? outputTierCosts) = ReadTierCosts(a.Template);
        // A map-wide replacement cannot carry custom costs, icons, private sounds, death art or
        // matchups, cannot be produced by another asset, and allows one asset per template.
        if (!independent)
        {
            if (productionCost.HasValue || outputCost.HasValue || carriedFood.HasValue || a.Icon != null || tierCosts != null || outputTierCosts != null)
                throw new InvalidDataException("Custom costs, carried food and icons require an independent asset. Clear them before using map-wide replacement.");
            if (_pack.Assets.Any(other => !ReferenceEquals(other, a) && !other.Independent && other.Template == a.Template))
                throw new InvalidDataException("That behaviour already has a map-wide replacement. Use an independent asset instead.");
            if (!scenery && _pack.Sounds.Any(s => s.Asset == a.Id))
                throw new InvalidDataException("Remove this asset's private sounds before changing it to a map-wide replacement.");
            if (a.DataFrames.Any(f => f.Slot >= 128) || matchups.Dealt != null || matchups.Received != null || _passive.IsChecked == true)
                throw new InvalidDataException("Death art and combat matchups require an independent asset.");
            if (_pack.Assets.Any(other => !ReferenceEquals(other, a) && other.Produces == a.Id))
                throw new InvalidDataException("Change the producers’ output before making this asset a map-wide replacement.");
        }
        // Version is only ever raised through Math.Max. For example, a version-2 pack that gains
        // carried food becomes version 7.
        bool independenceChanged = a.Independent != independent; a.Independent = independent; a.Produces = !independent ? null : (_produces.SelectedItem as AssetPackStudio.ProductChoice)?.Id; if (independent) _pack.Version = Math.Max(_pack.Version, 2);
        a.Cost = productionCost;
        a.ProducedUnitCost = outputCost;
        if (productionCost != null || outputCost != null || a.Icon != null) _pack.Version = Math.Max(_pack.Version, 6);
        a.CarriedFood = carriedFood;
        if (carriedFood != null) _pack.Version = Math.Max(_pack.Version, 7);
        // Tier costs are written only when Fix164.Formats164 is set, and using them needs format
        // 11.
        if (Fix164.Formats164)
        {
            a.TierCosts = tierCosts;
            a.ProducedTierCosts = outputTierCosts;
            if (a.HasTierCosts) _pack.Version = Math.Max(_pack.Version, 11);
        }
        a.Passive = independent && a.Template is >= 14 and <= 23 && _passive.IsChecked == true;
        a.DamageDealt = independent ? matchups.Dealt : null; a.DamageReceived = independent ? matchups.Received : null;
        // Scenery, the passive flag, matchups and death-art frames (slot 128 and up) need format
        // 3.
        if (scenery || a.Passive || a.DamageDealt != null || a.DamageReceived != null || a.DataFrames.Any(f => f.Slot >= 128)) _pack.Version = Math.Max(_pack.Version, 3);
        a.Name = _name.Text.Trim();
        // Stats equal to the template's originals are stored as null. An asset that keeps original
        // values therefore follows the template.
        a.Stats = scenery || stats.SequenceEqual(OriginalStats(a.Template)) ? null : stats;
        _assets.Items.Refresh();
        if (ReferenceEquals(a, Selected))
        {
            RefreshAssetEligibility();
            // Changing independence rebinds the poses at the current slot with _binding raised,
            // and the caller's _binding value is restored even if BindPoses throws.
            if (independenceChanged)
            {
                int slot = SelectedSlot;
                bool binding = _binding;
                try { _binding = true; BindPoses(slot); }
                finally { _binding = binding; }
            }
        }
    }
    /// <summary>
    /// The original values are written into the boxes, then applied. On any failure the previous
    /// box text comes back and the exception is rethrown.
    /// </summary>
    private void ResetOriginalStats()
    {
        CustomAssetPack.Definition? a = Selected;
        if (a == null) return;
        var stats = CustomAssetPack.IsScenery(a.Template) ? new[] { 1, 0, 0, 0, 0, 0 } : OriginalStats(a.Template);
        var old = _stats.Select(s => s.Text).ToArray(); bool bind = _binding; _binding = true;
        for (int i = 0; i < 6; i++) _stats[i].Text = stats[i].ToString();
        _binding = bind;
        try { CommitArtworkDraft(); ApplyProperties(); a.Stats = null; Changed(); BindSelected(); }
        catch { _binding = true; for (int i = 0; i < 6; i++) _stats[i].Text = old[i]; _binding = bind; throw; }
    }
    private void ApplyBehaviourTemplate()
    {
        // Nothing happens when no asset or unit is chosen or the template is unchanged.
        if (Selected is not { } a || _template.SelectedItem is not CombatCatalog.Unit unit || a.Template == unit.Id) return;
        bool independent = !CustomAssetPack.IsScenery(unit.Id) && !((_replace.IsChecked) ?? false);
        // A duplicate replacement throws. The later blockers instead set a status message and call
        // BindSelected, which puts the controls back to the unchanged asset.
        if (!independent && _pack.Assets.Any(other => !ReferenceEquals(other, a) && !other.Independent && other.Template == unit.Id))
            throw new InvalidDataException("That template already has an asset in this pack.");
        CommitArtworkDraft(); ApplyProperties();
        // Custom frames or clips belong to the current template, so they must be restored to the
        // originals first.
        if (a.Frames.Count > 0 || a.Clips.Count > 0)
        {
            _status.Text = "Restore this asset's original frames before changing its behaviour template.";
            BindSelected(); return;
        }
        if (_pack.Assets.Any(other => other.Produces == a.Id && !CustomAssetPack.CanProduce(other.Template, unit.Id)))
        {
            _status.Text = "Change the producers' output before choosing an incompatible behaviour template.";
            BindSelected(); return;
        }
        if (_pack.Sounds.Any(s => s.Asset == a.Id))
        {
            _status.Text = "Remove this asset's private sound assignments before changing its behaviour template.";
            BindSelected(); return;
        }
        // Everything tied to the old template is cleared, so the new template starts from its
        // originals.
        a.Template = unit.Id; a.Stats = null; a.Produces = null; a.Cost = null; a.ProducedUnitCost = null; a.CarriedFood = null; a.Icon = null;
        a.Passive = false;
        a.DamageDealt = null; a.DamageReceived = null;
        if (Fix166Assets.TierCopy)
        {
            a.TierCosts = null;
            a.ProducedTierCosts = null;
        }
        // Scenery is always a map-wide replacement and needs format 3.
        if (CustomAssetPack.IsScenery(unit.Id))
        {
            a.Independent = false;
            _pack.Version = Math.Max(_pack.Version, 3);
        }
        Changed(); BindSelected();
    }
    private void Open() => AwaitResponsive(OpenAsyncCompatibility());
}
