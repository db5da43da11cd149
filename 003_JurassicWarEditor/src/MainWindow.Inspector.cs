/*
 * Keeps the inspector panel for the selected map unit in step with the unit's data and tracks
 * values the user has changed but not yet applied. UpdateSelectedPanel rebuilds the controls from
 * the live entry. CaptureInspectorRefresh snapshots unapplied text, combo and asset values so they
 * can be put back after a later rebuild. PendingInspectorFields compares each control with the
 * entry to list changed fields, and CommitInspectorDraft uses that list to apply either the asset
 * choice or the entity edits. The _updatingInspector flag is raised while code writes to the
 * controls, and PendingInspectorFields reports nothing while it is set.
 */
using JurassicWar.Core.Maps;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private void UpdateSelectedPanel()
    {
        // The entry is looked up again through LiveSelectedEntry before any control is filled, so
        // the panel does not show a stale reference.
        if (_selectedEntry is not null)
            _selectedEntry = LiveSelectedEntry();
        CloseEquipmentMenu169();
        // While the controls are rewritten, the flag makes pending-draft checks report nothing.
        // The finally block clears it even if filling a control throws.
        _updatingInspector = true;
        try
        {
            UpdateSelectedPanelFields();
            InspectorError.Text = "";
            ApplySelectedButton.IsEnabled = _selectedEntry is not null;
            SelectedEntityContent.Visibility = _selectedEntry is null ? Visibility.Collapsed : Visibility.Visible;
            SelCarryingSummaryPanel.Visibility = Visibility.Collapsed;
            // The builder job picker applies only to entity class 4.
            BuilderJobPanel.Visibility = _selectedEntry?.Id == 4 ? Visibility.Visible : Visibility.Collapsed;
            if (_selectedEntry is { } selected)
            {
                UpdateAssetChoice(selected);
                if (selected.Id == 4)
                {
                    // Job ids 0 to 13 map to building templates 26 to 39, so job 3 is labelled and
                    // drawn as template 29. Id 14 is added afterwards as Capturer.
                    var jobOptions = Enumerable.Range(0, 14).Select(i => new ItemOption
                    {
                        Id = i,
                        Name = PackAssetName(i + 26, GameNames.GetBuildingLabelHex(i + 26)),
                        IsAuthoredName = _packDefinitions.ContainsKey(i + 26),
                        LoadImage = () => GetUnitSpriteImage(RepresentativeSpriteIndex(i + 26, default, false), selected.TribeO, default) is { } image ? ImageSourceFromSkImage(image) : null
                    }).ToList();
                    jobOptions.Add(new ItemOption { Id = 14, Name = "Capturer" });
                    var product = InheritedConstructorProduct(selected.Offset, selected.Id, selected.TribeO);
                    // An inherited product fixes the job as its template minus 26. Otherwise the
                    // job is read from payload byte 85.
                    var job = product is null ? selected.Payload[85] : product.Template - 26;
                    if (product is not null)
                    {
                        // The list is narrowed to one option named after the product, reusing the
                        // icon of the matching generic job.
                        var icon = jobOptions.Single(option => option.Id == job);
                        jobOptions = [new ItemOption { Id = job, Name = product.Name, IsAuthoredName = true, LoadImage = icon.LoadImage }];
                    }
                    // A stored job above 14 gets its own option so that SelectedValue can still
                    // match it.
                    if (job > 14)
                        jobOptions.Add(new ItemOption { Id = job, Name = $"Imported special assignment ({job})" });
                    ConfigureCombo(BuilderJobChoice, jobOptions);
                    BuilderJobChoice.SelectedValue = job;
                    // When the product is inherited, the picker is locked and the tooltip and hint
                    // explain why.
                    BuilderJobChoice.IsEnabled = product is null;
                    BuilderJobChoice.ToolTip = product is null ? "The building this constructor is assigned to create." : RosterConstructorAssignmentMessage;
                    _builderJobHint.Visibility = product is null ? Visibility.Collapsed : Visibility.Visible;
                }
                // Positions are stored in pixels with 32-pixel tiles, so Xpx 100 shows as tile 3.
                SelLocation.Text = $"Tile {selected.Xpx / 32}, {selected.Ypx / 32}";
                // Magic stats appear for classes up to 13. Loadout and inventory appear only for
                // classes 1 to 8.
                MagicStatsRow.Visibility = selected.Id <= 13 ? Visibility.Visible : Visibility.Collapsed;
                LoadoutExpander.Visibility = EquipmentSummaryPanel.Visibility = selected.Id is >= 1 and <= 8 ? Visibility.Visible : Visibility.Collapsed;
                InventoryHeading.Visibility = InventoryIcons.Visibility = selected.Id is >= 1 and <= 8 ? Visibility.Visible : Visibility.Collapsed;
                foreach (var box in InventorySlots) box.Items.Refresh();
                RefreshEquippedChoices();
                UpdateEquipmentPreview();
            }
        }
        finally { _updatingInspector = false; }
        // Layout runs after the finally block, once the flag is cleared.
        UpdateMapDockLayout();
    }

    /// <summary>
    /// Returns an action that re-selects the same unit after a refresh and restores whatever the
    /// user had typed or picked but not applied. A class with no selection gets an action that does
    /// nothing.
    /// </summary>
    private Action CaptureInspectorRefresh()
    {
        var entry = _selectedEntry;
        if (entry is null) return () => { };
        var fields = new (TextBox Box, int Value)[]
        {
            (SelIdBox, entry.Id), (SelTribeOBox, entry.TribeO), (SelTribeBox, entry.Tribe), (SelXBox, entry.Xpx), (SelYBox, entry.Ypx),
            (SelHP, entry.HP), (SelHPa, entry.HPa), (SelOP, entry.OP), (SelDP, entry.DP), (SelMP, entry.MP), (SelMPa, entry.MPa), (SelVP, entry.VP), (SelFood, entry.Food), (SelBi, _currentMap?.GetBi(entry.Xpx / 32, entry.Ypx / 32) ?? 0)
        };
        // A text field counts as a draft when its text does not parse or differs from the entry.
        // Unparseable text such as "12a" is kept as typed.
        var textDrafts = fields.Where(field => !int.TryParse(field.Box.Text, out var parsed) || parsed != field.Value).Select(f => (f.Box, f.Box.Text)).ToArray();
        string? abilityDraft = TryParseAbilityMask(SelAbilityMask.Text, out var ability) && ability == entry.AbilityMask ? null : SelAbilityMask.Text;
        // Inventory slot i corresponds to payload byte 23+i. The weapon, shield and builder job
        // combos correspond to bytes 17, 18 and 85.
        var comboFields = InventorySlots.Select((box, i) => (box, (int)entry.Payload[23 + i]))
            .Concat([(SelEquippedWeapon, entry.Payload[17]), (SelEquippedShield, entry.Payload[18]), (BuilderJobChoice, entry.Payload[85])]);
        var comboDrafts = comboFields.Where(f => f.Item1.SelectedValue is int id && id != f.Item2).Select(f => (box: f.Item1, f.Item1.SelectedValue)).ToArray();
        var asset = CurrentAssetChoice(entry);
        var assetDraft = SelectedAssetChoice.SelectedItem is AssetChoice choice && choice.Id != asset ? choice : null;
        return () =>
        {
            // The unit is found again by offset and class in the current list. If it no longer
            // exists, the panel is refreshed empty and the drafts are dropped.
            _selectedEntry = _currentUnitEntries.FirstOrDefault(e => e.Offset == entry.Offset && e.Id == entry.Id);
            UpdateSelectedPanel();
            UpdateSelectedOverlay();
            if (_selectedEntry is not { } selected) return;
            _updatingInspector = true;
            try
            {
                foreach (var (box, value) in textDrafts) box.Text = value;
                if (abilityDraft is not null) SelAbilityMask.Text = abilityDraft;
                // A job draft is restored only if the unit has no inherited product, because the
                // picker is locked otherwise.
                foreach (var (box, value) in comboDrafts)
                    if (!ReferenceEquals(box, BuilderJobChoice) || InheritedConstructorProduct(selected.Offset, selected.Id, selected.TribeO) is null)
                        box.SelectedValue = value;
                if (assetDraft is not null)
                    SelectedAssetChoice.SelectedItem = SelectedAssetChoice.Items.Cast<AssetChoice>().FirstOrDefault(c => c.Id == assetDraft.Id);
                RefreshEquippedChoices();
                UpdateEquipmentPreview();
            }
            finally { _updatingInspector = false; }
        };
    }
    /// <summary>
    /// The weapon and shield combos list inventory slot indices rather than item ids. Weapon offers
    /// slots 0 to 2, shield offers slots 3 to 5, and 255 means none. Each label numbers the slot
    /// within its group, so shield slot 4 reads "2 · …".
    /// </summary>
    private void RefreshEquippedChoices()
    {
        if (_selectedEntry is not { Id: >= 1 and <= 8 } entry) return;
        // The previous flag value is restored rather than cleared, because UpdateSelectedPanel
        // calls this while the flag is already set.
        var oldUpdating = _updatingInspector;
        _updatingInspector = true;
        try
        {
            var slots = InventorySlots;
            foreach (var (box, baseSlot, payload) in new[] { (SelEquippedWeapon, 0, 17), (SelEquippedShield, 3, 18) })
            {
                // The current selection is read before ConfigureCombo replaces the items, and it
                // is selected again afterwards.
                var current = GetComboItemId(box, entry.Payload[payload]);
                var options = new List<ItemOption> { new() { Id = 255, Name = "None" } };
                for (var inventory = baseSlot; inventory < baseSlot + 3; inventory++)
                {
                    // Labels use the item currently chosen in that inventory combo, so unapplied
                    // inventory edits show up here.
                    var item = GetComboItemId(slots[inventory], entry.Payload[23 + inventory]);
                    options.Add(new ItemOption { Id = inventory, Name = $"{inventory - baseSlot + 1} · {(item == 0 ? "Empty" : GameNames.GetItemLabel(item))}", LoadImage = () => ItemIcon(item) });
                }
                ConfigureCombo(box, options);
                box.SelectedValue = current;
            }
        }
        finally { _updatingInspector = oldUpdating; }
    }
    private void UpdateEquipmentPreview()
    {
        if (_selectedEntry is not { } entry) return;
        var slots = InventorySlots;
        var editable = entry.Id is >= 1 and <= 8;
        // For classes 1 to 8 the preview reads all 12 slots from the combos. Other classes use the
        // raw payload bytes.
        var inventory = Enumerable.Range(0, 12).Select(i => editable ? GetComboItemId(slots[i], entry.Payload[23 + i]) : entry.Payload[23 + i]).ToArray();
        var weaponItem = GetComboItemId(SelEquippedWeapon, entry.Payload[17]);
        var shieldItem = GetComboItemId(SelEquippedShield, entry.Payload[18]);
        // The equipped selections are slot indices. A shield selection of 4 shows inventory[4],
        // while 255 or any out-of-range value shows nothing.
        var weapon = weaponItem is >= 0 and < 3 ? inventory[weaponItem] : 0;
        var shield = shieldItem is >= 3 and < 6 ? inventory[shieldItem] : 0;
        EquippedWeaponImage.Source = ItemIcon(weapon);
        EquippedShieldImage.Source = ItemIcon(shield);
        EquippedWeaponText.Text = weapon == 0 ? "No weapon" : GameNames.GetItemLabel(weapon);
        EquippedShieldText.Text = shield == 0 ? "No shield" : GameNames.GetItemLabel(shield);
        var groups = new[] { "Weapon", "Shield", "Supply", "Item" };
        // Slots are grouped in threes, so index 7 is labelled "Supply slot 2". Only item ids 1 to
        // 30 are listed as owned.
        var owned = inventory.Select((id, i) => new ItemOption { Id = id, Name = $"{GameNames.GetItemLabel(id)} · {groups[i / 3]} slot {i % 3 + 1}", LoadImage = () => ItemIcon(id) })
            .Where(a => a.Id is >= 1 and <= 30).ToArray();
        InventoryIcons.ItemsSource = owned;
        InventoryHeading.Text = $"INVENTORY · {owned.Length}";
        EmptyInventoryText.Visibility = editable && owned.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private bool HasPendingInspectorDraft => PendingInspectorFields().Any();

    internal IEnumerable<string> PendingInspectorFields()
    {
        // Nothing is reported while controls are being filled or a document is loading, when no
        // map is open, or when the panel is hidden.
        if (_updatingInspector || _loadingDocument || _currentMap is null || _currentMapOb is null || _selectedEntry is not { } entry || SelectedEntityContent is null || SelectedEntityContent.Visibility != Visibility.Visible) yield break;
        var fields = new (TextBox? Box, int Value)[]
        {
            (SelIdBox, entry.Id), (SelTribeOBox, entry.TribeO), (SelTribeBox, entry.Tribe), (SelXBox, entry.Xpx), (SelYBox, entry.Ypx),
            (SelHP, entry.HP), (SelHPa, entry.HPa), (SelOP, entry.OP), (SelDP, entry.DP), (SelMP, entry.MP), (SelMPa, entry.MPa),
            (SelVP, entry.VP), (SelFood, entry.Food), (SelBi, _currentMap.GetBi(entry.Xpx / 32, entry.Ypx / 32))
        };
        foreach (var (box, value) in fields)
            if (box is not null && (!int.TryParse(box.Text, out var parsed) || parsed != value)) yield return box.Name;
        // Ability mask and loadout combos are compared only for classes 1 to 8, the only classes
        // that show them.
        if (entry.Id is >= 1 and <= 8 && SelAbilityMask is not null && (!TryParseAbilityMask(SelAbilityMask.Text, out var ability) || ability != entry.AbilityMask)) yield return SelAbilityMask.Name;
        if (entry.Id is >= 1 and <= 8)
            foreach (var (box, value) in InventorySlots.Select((box, i) => (box, (int)entry.Payload[23 + i]))
                .Concat([(SelEquippedWeapon, entry.Payload[17]), (SelEquippedShield, entry.Payload[18])]))
                if (box?.SelectedValue is int selected && selected != value) yield return box.Name;
        // The job counts as changed only for class 4 units without an inherited product.
        if (entry.Id == 4 && InheritedConstructorProduct(entry.Offset, entry.Id, entry.TribeO) is null && BuilderJobChoice?.SelectedValue is int job && job != entry.Payload[85]) yield return BuilderJobChoice.Name;
        if (AssetChoicePending(entry)) yield return SelectedAssetChoice.Name;
    }
    /// <summary>
    /// There are three results: the asset of a per-instance entry for this offset; null when the
    /// tribe rules define a variant for this class in this tribe; otherwise Guid.Empty.
    /// </summary>
    private Guid? CurrentAssetChoice(UnitEntry entry)
    {
        var instance = _customMapInfo?.AssetInstances?.FirstOrDefault(i => i.Offset == entry.Offset);
        var definesUnit = _customMapInfo?.TribeRules?.Any(tribe => tribe.Slot == entry.TribeO && tribe.Units.Any(variant => variant.Template == entry.Id)) == true;
        if (instance is not null) return instance.Asset;
        return definesUnit ? null : Guid.Empty;
    }

    /// <summary>
    /// With no asset choice selected, nothing is pending.
    /// </summary>
    private bool AssetChoicePending(UnitEntry entry)
    {
        if (SelectedAssetChoice?.SelectedItem is not AssetChoice choice) return false;
        var current = CurrentAssetChoice(entry);
        return choice.Id != current;
    }
    /// <summary>
    /// Returns true when nothing is pending or the edits were applied. An asset change takes
    /// priority, so only one kind of edit is applied per call. If drafts still remain afterwards,
    /// the panel is rebuilt from the entry, which replaces them.
    /// </summary>
    private bool CommitInspectorDraft()
    {
        if (!HasPendingInspectorDraft) return true;
        if (_selectedEntry is { } pendingRelationship && AssetChoicePending(pendingRelationship)
            ? ApplyAssetChoiceDraft() : ApplySelectedEntityEdits(false))
        {
            if (HasPendingInspectorDraft) UpdateSelectedPanel();
            RenderMap();
            StudioStatus.Text = "Applied the pending Inspector changes.";
            return true;
        }
        // A generic message is used when the apply step left no specific error.
        if (string.IsNullOrWhiteSpace(InspectorError.Text)) InspectorError.Text = "Correct or apply the Inspector changes first.";
        StudioStatus.Text = $"Inspector changes need attention: {InspectorError.Text} Correct the value, or choose Discard in the Inspector.";
        return false;
    }
    /// <summary>
    /// Discards by rebuilding every control from the entry's stored values.
    /// </summary>
    private void DiscardInspectorDraft_Click(object sender, RoutedEventArgs e)
    {
        var hadDraft = HasPendingInspectorDraft;
        UpdateSelectedPanel();
        UpdateDocumentStatus();
        if (hadDraft) StudioStatus.Text = "Inspector changes discarded.";
    }

    /// <summary>
    /// Checks the fields in array order and stops at the first invalid one, marking and focusing
    /// it. Parsing as uint rejects negative values. Entity class must be 1 to 39, tribe and
    /// controller 0 to 8, food and position 0 to 65535, and the other fields 0 to 255.
    /// </summary>
    private bool ValidateInspectorDraft()
    {
        var fields = new[] { (SelIdBox, "Entity class", 39u), (SelTribeOBox, "Tribe", 8u), (SelTribeBox, "Controller", 8u), (SelHP, "Maximum health", 255u), (SelHPa, "Current health", 255u), (SelOP, "Attack", 255u), (SelDP, "Defense", 255u), (SelMPa, "Magic", 255u), (SelMP, "Maximum magic", 255u), (SelVP, "Vision", 255u), (SelFood, "Food", 65535u), (SelXBox, "X position", 65535u), (SelYBox, "Y position", 65535u), (SelBi, "Blocking value", 255u) };
        foreach (var (box, name, max) in fields)
        {
            if (!uint.TryParse(box.Text, out var value) || value > max || (ReferenceEquals(box, SelIdBox) && value == 0))
            {
                InspectorError.Text = $"{name}: enter a whole number from {(ReferenceEquals(box, SelIdBox) ? 1 : 0)} to {max}.";
                MarkInspectorField166(box, true);
                box.Focus();
                return false;
            }
        }
        ClearInspectorMarks166();
        InspectorError.Text = "";
        return true;
    }
}
