/*
 * Fills the selected-entity inspector from the selected entry's fields, its payload bytes and the
 * current map's tile layers, and routes the window's keyboard shortcuts. UpdateSelectedPanelFields
 * does most of the work. It either resets every inspector control or fills the name, position,
 * icon, stats, carried items, abilities and the known-field rows. RebuildObKnownRows builds those
 * rows with the two field formatters. The ability helpers turn a class, tribe and magic value into
 * a bit mask and a readable spell list. The tile text handlers keep the pixel boxes in step with
 * typed tile indices.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow
    {
		/// <summary>
		/// Returns at once if SelName has not been created yet. Every other control is null-checked
		/// on its own, so a partly built panel is still filled as far as it exists.
		/// </summary>
		private void UpdateSelectedPanelFields() {
			if (SelName == null) return;
			// With nothing selected, every field goes back to an empty or dash placeholder, the
			// abilities panel is hidden, the known-field rows are cleared and the icon is removed.
			if (_selectedEntry == null) {
				SelName.Text = "—";
				if (SelIdBox != null) SelIdBox.Text = string.Empty;
				if (SelTribeOBox != null) SelTribeOBox.Text = string.Empty;
				if (SelTribeBox != null) SelTribeBox.Text = string.Empty;
				if (SelXBox != null) SelXBox.Text = string.Empty;
				if (SelYBox != null) SelYBox.Text = string.Empty;
				if (SelTileX != null) SelTileX.Text = string.Empty;
				if (SelTileY != null) SelTileY.Text = string.Empty;
				if (SelBi != null) SelBi.Text = "—";
				if (SelMo != null) SelMo.Text = "—";
				if (SelHP != null) SelHP.Text = "—";
				if (SelHPa != null) SelHPa.Text = "-";
				if (SelOP != null) SelOP.Text = "—";
				if (SelDP != null) SelDP.Text = "—";
				if (SelMP != null) SelMP.Text = "—";
				if (SelMPa != null) SelMPa.Text = "—";
				if (SelVP != null) SelVP.Text = "—";
				if (SelFood != null) SelFood.Text = "—";
				if (SelWeapons != null) SelWeapons.Text = "—";
				if (SelShields != null) SelShields.Text = "—";
				if (SelConsumables != null) SelConsumables.Text = "—";
				if (SelItems != null) SelItems.Text = "—";
				if (SelAbilityMask != null) SelAbilityMask.Text = string.Empty;
				if (SelAbilitySummary != null) SelAbilitySummary.Text = "—";
				if (SelInventoryRuleSummary != null) SelInventoryRuleSummary.Text = "—";
				if (SelAbilitiesPanel != null) SelAbilitiesPanel.Visibility = Visibility.Collapsed;
				RebuildObKnownRows(null);
				if (SelIcon != null) SelIcon.Source = null;
				return;
			}
		var entry = _selectedEntry;
		string title = "";
		// The title is chosen by id range: 0–13 are units, 14–25 critters and 26–39 buildings, and
		// any other id leaves the title empty. Id 4 whose payload byte 85 equals 14 is titled
		// "Capturer" instead of its unit label.
		if (entry.Id <= 13) title = entry.Id == 0x04 && entry.Payload[85] == 14 ? "Capturer" : GameNames.GetUnitLabel(entry.Id);
		if (entry.Id >= 14 && entry.Id <= 25) title = GameNames.GetCritterLabel(entry.Id);
		if (entry.Id >= 26 && entry.Id <= 39) title = GameNames.GetBuildingLabelHex(entry.Id);
		// Because && binds tighter than ||, the name keeps its text when the asset id is an
		// independent asset, or when the offset is not explicitly original and the id has a pack
		// definition.
		EditorLocalization.SetPreserveText(SelName, _independentAssets.ContainsKey(entry.AssetId) || !IsExplicitOriginal(entry.Offset) && _packDefinitions.ContainsKey(entry.Id));
		SelName.Text = InstanceAssetName(entry, title);
		var payload = entry.Payload;
		RebuildObKnownRows(payload);
		if (SelIdBox != null) SelIdBox.Text = entry.Id.ToString("00");
		if (SelTribeOBox != null) SelTribeOBox.Text = entry.TribeO.ToString();
		if (SelTribeBox != null) SelTribeBox.Text = entry.Tribe.ToString();
		if (SelXBox != null) SelXBox.Text = entry.Xpx.ToString();
		// Tile coordinates are pixel positions divided by 32 with integer division, so Xpx 100
		// gives tile 3.
		if (SelTileX != null) SelTileX.Text = (entry.Xpx / 32).ToString();
		if (SelBi != null) {
			int bidisp_tx = entry.Xpx / 32; int bidisp_ty = entry.Ypx / 32;
			// Reads the Bi layer value at the entry's tile. It shows 0 when no map is loaded, and
			// also when GetBi throws for any reason.
			byte bidisp = 0; if (_currentMap != null) try { bidisp = _currentMap.GetBi(bidisp_tx, bidisp_ty); } catch { bidisp = 0; }
			SelBi.Text = bidisp.ToString();
		}
		if (SelMo != null) {
			int modisp_tx = entry.Xpx / 32; int modisp_ty = entry.Ypx / 32;
			byte modisp = 0; if (_currentMap != null) try { modisp = _currentMap.GetMo(modisp_tx, modisp_ty); } catch { modisp = 0; }
			SelMo.Text = modisp.ToString();
		}
		if (SelYBox != null) SelYBox.Text = entry.Ypx.ToString();
		if (SelTileY != null) SelTileY.Text = (entry.Ypx / 32).ToString();
		try {
			// An icon is drawn only when unit sprite data is loaded and the id lies in
			// 1..UnitSpriteIndex.Length. Critters use the plain asset sprite, while the other ids
			// use the unit sprite variant that also takes Tribe. Any exception while building the
			// image clears the icon.
			if (_unitTrs != null && entry.Id > 0 && entry.Id - 1 < UnitSpriteIndex.Length) {
				var spriteIndex = RepresentativeSpriteIndex(entry.Id, entry.AssetId, IsExplicitOriginal(entry.Offset));
				bool isCritterForIcon = entry.Id >= 14 && entry.Id <= 25;
				var image = isCritterForIcon ? GetAssetSpriteImage(spriteIndex, entry.AssetId, IsExplicitOriginal(entry.Offset)) : GetAssetUnitSpriteImage(spriteIndex, entry.Tribe, entry.AssetId, IsExplicitOriginal(entry.Offset));
				SelIcon.Source = image is null ? null : ImageSourceFromSkImage(image);
			} else {
				SelIcon.Source = null;
			}
		} catch { SelIcon.Source = null; }
		if (SelHP != null) SelHP.Text = entry.HP.ToString();
		if (SelHPa != null) SelHPa.Text = entry.HPa.ToString();
		if (SelOP != null) SelOP.Text = entry.OP.ToString();
		if (SelDP != null) SelDP.Text = entry.DP.ToString();
		if (SelMP != null) SelMP.Text = entry.MP.ToString();
		if (SelMPa != null) SelMPa.Text = entry.MPa.ToString();
		if (SelVP != null) SelVP.Text = entry.VP.ToString();
		if (SelFood != null) SelFood.Text = entry.Food.ToString();
		// The slot editor needs ids 1–8 and at least 35 payload bytes, because the slots read up
		// to byte 34. Otherwise the read-only summary panel is shown and filled from the entry's
		// item lists.
		bool carryingAvailable = entry.Id >= 1 && entry.Id <= 8 && entry.Payload != null && entry.Payload.Length >= 35;
		if (SelCarryingEditorPanel != null) SelCarryingEditorPanel.Visibility = carryingAvailable ? Visibility.Visible : Visibility.Collapsed;
		if (SelCarryingSummaryPanel != null) SelCarryingSummaryPanel.Visibility = carryingAvailable ? Visibility.Collapsed : Visibility.Visible;
		if (carryingAvailable) {
				// Payload layout used here: bytes 23–25 hold the weapon slots, 26–28 the shields,
				// 29–31 the consumables and 32–34 the items. The equipped weapon and shield sit at
				// bytes 17 and 18, and each combo box is selected by the byte widened to int.
				var weapon1 = entry.Payload[23]; var weapon2 = entry.Payload[24]; var weapon3 = entry.Payload[25];
				var shield1 = entry.Payload[26]; var shield2 = entry.Payload[27]; var shield3 = entry.Payload[28];
				var consumable1 = entry.Payload[29]; var consumable2 = entry.Payload[30]; var consumable3 = entry.Payload[31];
				var item1 = entry.Payload[32]; var item2 = entry.Payload[33]; var item3 = entry.Payload[34];
				if (SelEquippedWeapon != null) SelEquippedWeapon.SelectedValue = (int)entry.Payload[17];
				if (SelEquippedShield != null) SelEquippedShield.SelectedValue = (int)entry.Payload[18];
				if (SelWeaponSlot1 != null) SelWeaponSlot1.SelectedValue = (int)weapon1;
				if (SelWeaponSlot2 != null) SelWeaponSlot2.SelectedValue = (int)weapon2;
				if (SelWeaponSlot3 != null) SelWeaponSlot3.SelectedValue = (int)weapon3;
				if (SelShieldSlot1 != null) SelShieldSlot1.SelectedValue = (int)shield1;
				if (SelShieldSlot2 != null) SelShieldSlot2.SelectedValue = (int)shield2;
				if (SelShieldSlot3 != null) SelShieldSlot3.SelectedValue = (int)shield3;
				if (SelConsumableSlot1 != null) SelConsumableSlot1.SelectedValue = (int)consumable1;
				if (SelConsumableSlot2 != null) SelConsumableSlot2.SelectedValue = (int)consumable2;
				if (SelConsumableSlot3 != null) SelConsumableSlot3.SelectedValue = (int)consumable3;
				if (SelItemSlot1 != null) SelItemSlot1.SelectedValue = (int)item1;
				if (SelItemSlot2 != null) SelItemSlot2.SelectedValue = (int)item2;
				if (SelItemSlot3 != null) SelItemSlot3.SelectedValue = (int)item3;
				// Summaries list labels for non-zero slots only, since zero means an empty slot.
				// Weapon bytes 5, 0, 7 give the labels of 5 and 7 joined by ", ". When every slot
				// is zero, the text becomes a dash below.
				if (SelWeapons != null) SelWeapons.Text = string.Join(", ", new byte[] { weapon1, weapon2, weapon3 }.Where(v => v != 0).Select(v => GameNames.GetItemLabel(v)));
				if (SelShields != null) SelShields.Text = string.Join(", ", new byte[] { shield1, shield2, shield3 }.Where(v => v != 0).Select(v => GameNames.GetItemLabel(v)));
				if (SelConsumables != null) SelConsumables.Text = string.Join(", ", new byte[] { consumable1, consumable2, consumable3 }.Where(v => v != 0).Select(v => GameNames.GetItemLabel(v)));
				if (SelItems != null) SelItems.Text = string.Join(", ", new byte[] { item1, item2, item3 }.Where(v => v != 0).Select(v => GameNames.GetItemLabel(v)));
				if (SelWeapons != null && string.IsNullOrWhiteSpace(SelWeapons.Text)) SelWeapons.Text = "—";
				if (SelShields != null && string.IsNullOrWhiteSpace(SelShields.Text)) SelShields.Text = "—";
				if (SelConsumables != null && string.IsNullOrWhiteSpace(SelConsumables.Text)) SelConsumables.Text = "—";
				if (SelItems != null && string.IsNullOrWhiteSpace(SelItems.Text)) SelItems.Text = "—";
		}
		else {
			// Without usable payload slots, the summaries come from the entry's own lists, and a
			// null or empty list shows a dash.
			if (entry.Weapons != null && entry.Weapons.Count > 0) SelWeapons.Text = string.Join(", ", entry.Weapons.Select(v => GameNames.GetItemLabel(v)));
			else SelWeapons.Text = "—";
			if (entry.Shields != null && entry.Shields.Count > 0) SelShields.Text = string.Join(", ", entry.Shields.Select(v => GameNames.GetItemLabel(v)));
			else SelShields.Text = "—";
			if (entry.Consumables != null && entry.Consumables.Count > 0) SelConsumables.Text = string.Join(", ", entry.Consumables.Select(v => GameNames.GetItemLabel(v)));
			else SelConsumables.Text = "—";
			if (entry.Items != null && entry.Items.Count > 0) SelItems.Text = string.Join(", ", entry.Items.Select(v => GameNames.GetItemLabel(v)));
			else SelItems.Text = "—";
		}
		// Abilities need only 23 payload bytes, fewer than the carrying editor needs. A payload of
		// 23 to 34 bytes therefore shows the abilities panel but not the slot editor. The mask is
		// printed as eight hex digits, so 5 shows as 0x00000005.
		bool abilitiesAvailable = entry.Id >= 1 && entry.Id <= 8 && entry.Payload != null && entry.Payload.Length >= 23;
		if (SelAbilitiesPanel != null) SelAbilitiesPanel.Visibility = abilitiesAvailable ? Visibility.Visible : Visibility.Collapsed;
		if (SelAbilityMask != null) SelAbilityMask.Text = abilitiesAvailable ? string.Format("0x{0:X8}", entry.AbilityMask) : string.Empty;
		if (SelAbilitySummary != null) SelAbilitySummary.Text = abilitiesAvailable ? FormatAbilitySummary(entry.Id, entry.TribeO, entry.AbilityMask) : "—";
		// The loadout rule text is set in every selected case from the id and payload, even when
		// abilities are unavailable.
		if (SelInventoryRuleSummary != null) SelInventoryRuleSummary.Text = GameItems.DescribeLoadout(entry.Id, entry.Payload);
    }

    /// <summary>
    /// Writes one line per spell that applies to this class and original tribe. A line gets a check
    /// mark when the spell's bit is set in the mask: spell.Bit 2 with mask 0x4 is checked, while
    /// mask 0x3 gives a dash.
    /// </summary>
    private string FormatAbilitySummary(int unitId, int originalTribe, uint mask) {
        var spells = EffectiveSpells(unitId, originalTribe).ToList();
        if (spells.Count == 0) return "No MP abilities are assigned for this class and tribe.";
        return string.Join(Environment.NewLine, spells.Select(spell =>
            $"{((mask & (1u << spell.Bit)) != 0 ? "✓" : "–")} {spell.Name} — unlock {spell.UnlockMp} MP, cost {spell.Cost}"));
    }

    /// <summary>
    /// Null, empty or whitespace text fails with value 0. A "0x" or "0X" prefix selects hex, so "
    /// 0x1F " yields 31. Anything else is parsed as a plain decimal, so "1F" without the prefix
    /// fails.
    /// </summary>
    private static bool TryParseAbilityMask(string? text, out uint value) {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) { value = 0u; return false; }
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        return uint.TryParse(text, out value);
    }

    /// <summary>
    /// Works from the current text box contents, not the stored entry. The id must be 1–39 and the
    /// tribe 0–8, and the maximum magic must parse as a byte (0–255). On bad input only the error
    /// text changes. On success the mask and summary boxes are rewritten, but nothing is stored
    /// back on the entry here.
    /// </summary>
    private void RecomputeAbilityMask_Click(object sender, RoutedEventArgs e) {
        if (_selectedEntry == null || SelAbilityMask == null) return;
        if (!byte.TryParse(SelIdBox.Text, out var id) || id is < 1 or > 39
            || !byte.TryParse(SelTribeOBox.Text, out var tribe) || tribe > 8
            || !byte.TryParse(SelMP.Text, out var magic)) {
            InspectorError.Text = "Enter a valid entity class, tribe and maximum magic before calculating abilities.";
            return;
        }
        var mask = ComputeAbilityMask(id, tribe, magic);
        SelAbilityMask.Text = $"0x{mask:X8}";
        if (SelAbilitySummary != null) SelAbilitySummary.Text = FormatAbilitySummary(id, tribe, mask);
    }

    private static string FormatObFieldLabel(ObFieldDef def)
    {
        // With offset 0x10 and size 2, the label reads "Name (0x10-0x11, u16)". A 3-byte field
        // shows its width as "3b".
        int end = def.Offset + def.Size - 1;
        string range = def.Size == 1 ? $"0x{def.Offset:X2}" : $"0x{def.Offset:X2}-0x{end:X2}";
        string width = def.Size switch { 1 => "u8", 2 => "u16", 4 => "u32", _ => $"{def.Size}b" };
        return $"{def.Name} ({range}, {width})";
    }

    private static string FormatObFieldValue(byte[]? payload, ObFieldDef def)
    {
        // Returns a dash when the payload is missing or too short to hold the field's whole range,
        // and for any size other than 1, 2 or 4. Bytes 34 12 at a 2-byte field read little-endian
        // as "1234".
        if (payload == null || payload.Length < def.Offset + def.Size) return "—";
        return def.Size switch
        {
            1 => payload[def.Offset].ToString("X2"),
            2 => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(def.Offset, 2)).ToString("X4"),
            4 => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(def.Offset, 4)).ToString("X8"),
            _ => "—",
        };
    }

    /// <summary>
    /// Populates the Unit inspector with one row per known OB.DAT field:
    /// the offset/size label, the packed-hex value (little-endian for 2- and
    /// 4-byte fields) and a tooltip carrying the field notes.
    /// </summary>
    private void RebuildObKnownRows(byte[]? payload)
    {
        // Panel may not be initialized yet when the first selection happens
        // during startup (XAML InitializeComponent ordering); guard the call.
        if (SelObKnownPanel == null) return;
        // The rows are rebuilt from scratch on every call, so passing null simply leaves the panel
        // empty.
        SelObKnownPanel.Children.Clear();
        if (payload == null) return;
    foreach (var field in ObKnownFields)
    {
	        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
	        var label = new TextBlock
	        {
	            Text = FormatObFieldLabel(field),
	            Width = 220,
	            Foreground = new SolidColorBrush(Color.FromRgb(174, 184, 197)),
	            TextTrimming = TextTrimming.CharacterEllipsis,
	        };
	        // The tooltip repeats the full label, because the visible one is cut to 220 pixels
	        // with an ellipsis. Field notes follow on a new line when present.
	        label.ToolTip = FormatObFieldLabel(field) + (string.IsNullOrWhiteSpace(field.Notes) ? "" : "\n" + field.Notes);
	        var value = new TextBlock
	        {
	            Text = FormatObFieldValue(payload, field),
	            Margin = new Thickness(4, 0, 0, 0),
	            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
	        };
	        row.Children.Add(label);
	        row.Children.Add(value);
	        SelObKnownPanel.Children.Add(row);
	    }
    }
    /// <summary>
    /// Checks run in priority order, and the first match returns. An open event-pick window takes
    /// every key, then F1 opens help, then a key inside a menu is left alone. Escape first closes
    /// the tour popup before it can switch tools. Navigation and HandleKeys166 come before any of
    /// the editing shortcuts.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
	    if (_eventPickWindow != null) { EventPickKey(sender, e); return; }
	    if (e.Key == System.Windows.Input.Key.F1) { OpenEditorHelp(null); e.Handled = true; return; }
	    // Returns without setting Handled, so the key continues through normal WPF routing to the
	    // menu.
	    if (KeyInMenu167(e)) return;
        // Escape exits the hint popup
        if (e.Key == System.Windows.Input.Key.Escape && _tourPopup != null) { EndEditorTour(); e.Handled = true; return; }
        if (HandleNavigationKey(e)) { e.Handled = true; return; }
	    if (HandleKeys166(e)) { e.Handled = true; return; }
	    // F5 without modifiers saves and starts a playtest only when the PlaytestLoop flag is on,
	    // no campaign is active and a map is loaded.
	    if (JurassicWar.Core.Maps.MapFix166.PlaytestLoop && e.Key == System.Windows.Input.Key.F5 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None && !CampaignActive && _currentMap != null) { SaveAndPlaytest166(); e.Handled = true; return; }
	    if (!CampaignActive && !IsTextInputFocused() && e.Key == System.Windows.Input.Key.Escape) { InspectTool_Click(sender, e); e.Handled = true; return; }
	    // Delete without modifiers removes the selection only in select mode, outside a campaign
	    // and text input, and when there is at least one target.
	    if (!CampaignActive && !IsTextInputFocused() && e.Key == System.Windows.Input.Key.Delete && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None && WorkflowSelectMode && (WorkflowTargets().Count > 0 || CurrentSingleWorkflowTarget() != null)) {
	        SelectionDelete_Click(sender, e);
	        e.Handled = true;
	        return;
	    }
	    // In a campaign, Ctrl+Z and Ctrl+Y go to the campaign workspace's undo and redo before the
	    // general Ctrl shortcuts below.
	    if (CampaignActive && !IsTextInputFocused() && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0) {
	        if (e.Key == System.Windows.Input.Key.Z) { _campaignWorkspace.Undo(); e.Handled = true; return; }
	        if (e.Key == System.Windows.Input.Key.Y) { _campaignWorkspace.Redo(); e.Handled = true; return; }
	    }
        // Everything from here needs Ctrl. Any exception thrown by a shortcut is swallowed, and
        // the key stays unhandled if it was not yet marked.
        try
        {
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
            if (e.Key == System.Windows.Input.Key.S)
            {
                // Holding Shift as well turns save into save-as. The campaign save task is started
                // and not awaited.
                if (CampaignActive) _ = _campaignWorkspace.SaveAsync(saveAs: (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0);
                else SaveCustomMapAsync(saveAs: (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0);
                e.Handled = true; return;
            }
            if (e.Key == System.Windows.Input.Key.O)
            {
                if (CampaignActive) OpenCampaign_Click(sender, e);
                else OpenCustomMap_Click(sender, e);
                e.Handled = true; return;
            }
            if (e.Key == System.Windows.Input.Key.N)
            {
                if (CampaignActive) NewCampaign_Click(sender, e);
                else NewCustomMap_Click(sender, e);
                e.Handled = true; return;
            }
	            // Ctrl+S, Ctrl+O and Ctrl+N work even while typing. The shortcuts below are
	            // skipped in a campaign or when a text input has focus, so the key stays unhandled
	            // and reaches that input.
	            if (CampaignActive || IsTextInputFocused()) return;
	            if (HandleClipboardKey(e)) { e.Handled = true; return; }
	            if (e.Key == System.Windows.Input.Key.Y) { Redo_Click(sender, e); e.Handled = true; return; }
	            // Ctrl+Z counts as handled only when TryUndoFromHotkey reports success.
	            if (e.Key == System.Windows.Input.Key.Z) { if (TryUndoFromHotkey()) e.Handled = true; return; }
            // Tile editing takes precedence over asset selection, so Ctrl+C, Ctrl+X and Ctrl+V act
            // on tiles whenever _editTiles is set.
            if (_editTiles)
            {
	                if (e.Key == System.Windows.Input.Key.C) { if (TryCopySelectedTiles()) e.Handled = true; return; }
	                if (e.Key == System.Windows.Input.Key.X) { if (TryCutSelectedTiles()) e.Handled = true; return; }
	                if (e.Key == System.Windows.Input.Key.V) {
	                    // Pastes at the last paste tile when both of its coordinates are
	                    // non-negative, otherwise at the hovered tile. If neither position is
	                    // valid, nothing is pasted and the key stays unhandled.
	                    int px = _lastPasteTileX; int py = _lastPasteTileY;
	                    if (px < 0 || py < 0) { if (_hoverTileX >= 0 && _hoverTileY >= 0) { px = _hoverTileX; py = _hoverTileY; } }
	                    if (px >= 0 && py >= 0 && TryPasteTileBufferAt(px, py)) e.Handled = true;
	                    return;
	                }
            }
            else if (_editMode && _assetSelectionToolEnabled)
            {
	                if (e.Key == System.Windows.Input.Key.C) { if (TryCopySelectedAssets()) e.Handled = true; return; }
	                if (e.Key == System.Windows.Input.Key.X) { if (TryCutSelectedAssets()) e.Handled = true; return; }
	                if (e.Key == System.Windows.Input.Key.V) {
	                    int px = _lastPasteTileX; int py = _lastPasteTileY;
	                    if (px < 0 || py < 0) { if (_hoverTileX >= 0 && _hoverTileY >= 0) { px = _hoverTileX; py = _hoverTileY; } }
	                    if (px >= 0 && py >= 0 && TryPasteSelectedAssetsAt(px, py)) e.Handled = true;
	                    return;
	                }
            }
        }
        catch { }
    }

		/// <summary>
		/// A typed tile index is clamped to 0, and to width-1 only when the map width is known,
		/// then written as tile*32 pixels. With width 40, typing 55 gives tile 39 and pixel 1248.
		/// The write is skipped when the pixel box already lies inside that tile, so an unaligned
		/// value such as 70 for tile 2 is kept.
		/// </summary>
		private void SelTileX_TextChanged(object sender, TextChangedEventArgs e) {
			if (SelTileX == null || SelXBox == null) return;
			string txt = SelTileX.Text?.Trim() ?? string.Empty;
			if (string.IsNullOrEmpty(txt)) return;
			if (!int.TryParse(txt, out int tx)) return;
			if (tx < 0) tx = 0;
			if (_currentMapWidth > 0 && tx >= _currentMapWidth) tx = _currentMapWidth - 1;
			if (int.TryParse(SelXBox.Text, out int existingPx) && existingPx >= 0 && existingPx / 32 == tx) return;
			SelXBox.Text = (tx * 32).ToString();
		}

		/// <summary>
		/// Mirrors the X handler for the vertical axis, clamping against the map height and writing
		/// tile*32 into the Y pixel box.
		/// </summary>
		private void SelTileY_TextChanged(object sender, TextChangedEventArgs e) {
			if (SelTileY == null || SelYBox == null) return;
			string txt = SelTileY.Text?.Trim() ?? string.Empty;
			if (string.IsNullOrEmpty(txt)) return;
			if (!int.TryParse(txt, out int ty)) return;
			if (ty < 0) ty = 0;
			if (_currentMapHeight > 0 && ty >= _currentMapHeight) ty = _currentMapHeight - 1;
			if (int.TryParse(SelYBox.Text, out int existingPx) && existingPx >= 0 && existingPx / 32 == ty) return;
			SelYBox.Text = (ty * 32).ToString();
		}

    }
