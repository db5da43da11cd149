/*
 * Turns the entity inspector's boxes and combos into one 88-byte OB record, checks it, and writes
 * it into the current map's OB buffer and per-map override tables. ApplySelectedEntityEdits starts
 * from the selected UnitEntry and overlays the parsed values. It enforces the health and magic
 * caps, ownership, building footprint, equipment-slot and inherited-asset rules, then validates a
 * cloned map. Only after that does it record an undo snapshot and mutate anything. The BI and MO
 * clear handlers first commit the inspector draft, then clear the unit's tile, copy the layer into
 * an override dictionary and redraw.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Parses, validates, and applies the inspector's OB draft (and the BI value under
    /// the unit) to the edit buffer. Returns true when the draft is in the edit buffer,
    /// including when there was nothing to change.
    /// </summary>
    private bool ApplySelectedEntityEdits(bool showErrors)
    {
        // Any exception from parsing, lookups or map calls is caught below and becomes a false
        // result, with a dialog only when showErrors is set.
        try
        {
            // Without a selected unit and a loaded OB buffer there is nothing to apply, and false
            // tells callers the draft did not land.
            if (_selectedEntry is null || _currentMapOb is null) return false;
            if (!ValidateInspectorDraft()) return false;
            UnitEntry selected = _selectedEntry;

            // Every field starts from the selected entry, so a box that is missing or fails to
            // parse leaves that field as it was instead of rejecting the edit.
            byte id = selected.Id, tribeO = selected.TribeO, tribe = selected.Tribe;
            ushort xpx = selected.Xpx, ypx = selected.Ypx;
            byte hp = selected.HP, hpa = selected.HPa, op = selected.OP, dp = selected.DP, mp = selected.MP, mpa = selected.MPa, vp = selected.VP;
            ushort food = selected.Food;
            uint abilityMask = selected.AbilityMask;

            if (SelIdBox != null && byte.TryParse(SelIdBox.Text, out byte tid)) id = tid;
            if (SelTribeOBox != null && byte.TryParse(SelTribeOBox.Text, out byte tob)) tribeO = tob;
            if (SelTribeBox != null && byte.TryParse(SelTribeBox.Text, out byte tribeV)) tribe = tribeV;
            if (SelXBox != null && ushort.TryParse(SelXBox.Text, out ushort sx)) xpx = sx;
            if (SelYBox != null && ushort.TryParse(SelYBox.Text, out ushort sy)) ypx = sy;
            if (SelHP != null && byte.TryParse(SelHP.Text, out byte v)) hp = v;
            if (SelHPa != null && byte.TryParse(SelHPa.Text, out byte v2)) hpa = v2;
            // This is checked right after both health boxes are read, so it compares parsed or
            // original values. For example, HP 20 with HPa 25 stops here and moves focus to the
            // current-health box.
            if (hpa > hp)
            {
                InspectorError.Text = "Current health cannot exceed maximum health.";
                SelHPa?.Focus();
                return false;
            }
            if (SelOP != null && byte.TryParse(SelOP.Text, out byte v3)) op = v3;
            if (SelDP != null && byte.TryParse(SelDP.Text, out byte v4)) dp = v4;
            if (SelMP != null && byte.TryParse(SelMP.Text, out byte v5)) mp = v5;
            if (SelMPa != null && byte.TryParse(SelMPa.Text, out byte v6)) mpa = v6;
            if (mpa > mp)
            {
                InspectorError.Text = "Current magic cannot exceed maximum magic.";
                SelMPa?.Focus();
                return false;
            }
            if (SelVP != null && byte.TryParse(SelVP.Text, out byte v7)) vp = v7;
            if (SelFood != null && ushort.TryParse(SelFood.Text, out ushort f)) food = f;

            // The ability editor counts as hidden when the unit's original class is outside 1–8 or
            // the abilities panel is not visible.
            bool abilityEditorHidden = selected.Id is < 1 or > 8 ||
                SelAbilitiesPanel?.Visibility != Visibility.Visible;
            // For classes 1–8, a hidden editor with a blank mask box recomputes the mask from
            // class, owner tribe and magic. Otherwise a mask box that is present must parse, or
            // the edit aborts. Other classes keep the entry's mask.
            if (id >= 1 && id <= 8 && abilityEditorHidden && string.IsNullOrWhiteSpace(SelAbilityMask?.Text))
                abilityMask = ComputeAbilityMask(id, tribeO, mp);
            else if (id >= 1 && id <= 8 && SelAbilityMask != null &&
                     !TryParseAbilityMask(SelAbilityMask.Text, out abilityMask))
            {
                if (showErrors)
                    MessageBox.Show(this, "Ability mask must be a 32-bit decimal value or hexadecimal value beginning with 0x.",
                        "Apply entity edits", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Pixel coordinates are clamped to the last pixel of the map at 32 pixels per tile, so
            // a 40-tile-wide map gives maxX 1279. The clamp is skipped when the dimensions are
            // zero.
            if (_currentMapWidth > 0 && _currentMapHeight > 0)
            {
                int maxX = _currentMapWidth * 32 - 1;
                int maxY = _currentMapHeight * 32 - 1;
                if (xpx > maxX) xpx = (ushort)maxX;
                if (ypx > maxY) ypx = (ushort)maxY;
            }

            byte[] ob = _currentMapOb;
            // The OB offset is looked up from the entry each time, so a stale selection fails here
            // instead of writing over another record.
            int entryOffset = FindObOffsetForEntry(selected);
            if (entryOffset < 0)
            {
                if (showErrors)
                    MessageBox.Show(this,
                        "Could not locate the OB entry backing the selected entity.\n" +
                        "The in-memory OB may have changed; try re-selecting the unit.",
                        "Apply entity edits", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // An asset instance recorded at this offset binds the record to an asset. The class
            // may then change only when that asset is an independent one whose template equals the
            // new class.
            Guid? inherited = _customMapInfo?.AssetInstances?
                .FirstOrDefault(i => i.Offset == entryOffset)?.Asset;
            if (inherited is { } existingAsset && existingAsset != Guid.Empty &&
                (!_independentAssets.TryGetValue(existingAsset, out var activeAsset) ||
                    activeAsset.Template != id))
            {
                InspectorError.Text =
                    "This asset uses a different entity class. Choose Original in Asset identity before changing its class.";
                return false;
            }

            // oldMask keeps the record's current 88 bytes for the change check and for restoring
            // stat fields. draft starts as a copy so that unedited bytes survive.
            byte[] oldMask = new byte[88];
            Buffer.BlockCopy(ob, entryOffset, oldMask, 0, 88);

            var draft = new byte[88];
            Buffer.BlockCopy(oldMask, 0, draft, 0, 88);
            draft[0] = id;
            draft[1] = tribeO;
            // When owner and current tribe were equal and only the owner box changed, the current
            // tribe follows it. A 2/2 unit whose owner goes to 3 is written as 3/3.
            if (selected.TribeO == selected.Tribe && tribe == selected.Tribe && tribeO != selected.TribeO)
                tribe = tribeO;
            draft[2] = tribe;
            var ownershipProblem =
                MapIntegrityValidator.OwnershipProblem(id, tribeO, tribe);
            if (ownershipProblem != null)
            {
                InspectorError.Text = ownershipProblem;
                // Focus goes to the box the problem most likely comes from. Classes 14–25 with an
                // owner other than 8, or other classes with owner 8, point at the owner box;
                // anything else points at the tribe box.
                if (id is >= 14 and <= 25 ? tribeO != 8 : tribeO == 8)
                    SelTribeOBox?.Focus();
                else
                    SelTribeBox?.Focus();
                return false;
            }
            // Byte 85 depends on class. A unit staying a constructor takes the builder combo's
            // choice, a new constructor starts at 0, and classes 26 and above store id − 26, so 30
            // becomes 4.
            if (id == 4 && selected.Id == 4)
                draft[85] = GetComboItemId(BuilderJobChoice, selected.Payload[85]);
            else if (id == 4)
                draft[85] = 0;
            else if (id >= 26)
                draft[85] = (byte)(id - 26);
            // The target tile is pixel / 32, so xpx 100 gives tile 3. The pixel position is
            // written little-endian into bytes 43–46.
            int targetTileX = xpx / 32;
            int targetTileY = ypx / 32;
            draft[43] = (byte)(xpx & 0xFF);
            draft[44] = (byte)(xpx >> 8);
            draft[45] = (byte)(ypx & 0xFF);
            draft[46] = (byte)(ypx >> 8);
            // A building (class 26 and above) is refused when its footprint at the target tile
            // would leave the map.
            if (id >= 26 && !BuildingFitsMap(id, targetTileX, targetTileY))
            {
                InspectorError.Text =
                    "The building footprint must fit inside the map. Choose a position away from the edge.";
                return false;
            }
            InspectorGroundNote166(selected, targetTileX, targetTileY);
            // Target coordinates held in the draft move by the pixel delta from the original
            // position, bounded by the map size.
            ShiftEntityTargets(draft, 0, xpx - selected.Xpx, ypx - selected.Ypx,
                _currentMapWidth, _currentMapHeight);
            // Stats go into offsets 8–16. Magic sits at 9, between maximum health at 8 and current
            // health at 10, and food is a little-endian 16-bit value at 15–16.
            draft[8] = hp;
            draft[10] = hpa;
            draft[11] = op;
            draft[12] = dp;
            draft[9] = mp;
            draft[13] = mpa;
            draft[14] = vp;
            draft[15] = (byte)(food & 0xFF);
            draft[16] = (byte)(food >> 8);
            // The ability mask is stored little-endian in bytes 19–22.
            BinaryPrimitives.WriteUInt32LittleEndian(draft.AsSpan(19, 4), abilityMask);
            // A unit that becomes class 1–8 from another class gets the retail food loadout
            // written into the draft.
            if (id >= 1 && id <= 8 && (selected.Id is < 1 or > 8))
                ApplyRetailFoodLoadout(draft, 0);

            // Inventory combos are read only when the unit was and stays class 1–8. Each combo
            // falls back to the draft's current byte.
            if (selected.Id >= 1 && selected.Id <= 8 && id >= 1 && id <= 8)
            {
                draft[23] = GetComboItemId(SelWeaponSlot1, draft[23]);
                draft[24] = GetComboItemId(SelWeaponSlot2, draft[24]);
                draft[25] = GetComboItemId(SelWeaponSlot3, draft[25]);
                draft[26] = GetComboItemId(SelShieldSlot1, draft[26]);
                draft[27] = GetComboItemId(SelShieldSlot2, draft[27]);
                draft[28] = GetComboItemId(SelShieldSlot3, draft[28]);
                draft[29] = GetComboItemId(SelConsumableSlot1, draft[29]);
                draft[30] = GetComboItemId(SelConsumableSlot2, draft[30]);
                draft[31] = GetComboItemId(SelConsumableSlot3, draft[31]);
                draft[32] = GetComboItemId(SelItemSlot1, draft[32]);
                draft[33] = GetComboItemId(SelItemSlot2, draft[33]);
                draft[34] = GetComboItemId(SelItemSlot3, draft[34]);
                // Equipped weapon is a slot index (0-2) or no equipped item (0xFF).
                draft[17] = GetComboItemId(SelEquippedWeapon, draft[17]);
                draft[18] = GetComboItemId(SelEquippedShield, draft[18]);
                // Item 30 in supply slots 29–31 tracks Food. Zero food removes every 30, while
                // nonzero food needs exactly one 30, placed in the first empty supply slot; the
                // edit is refused when all three slots are full.
                if (food == 0)
                {
                    for (int supply = 29; supply <= 31; supply++)
                        if (draft[supply] == 30) draft[supply] = 0;
                }
                else if (!draft.AsSpan(29, 3).Contains((byte)30))
                {
                    // Array.FindIndex returns an index into the whole draft, so free can be used
                    // directly as an offset.
                    int free = Array.FindIndex(draft, 29, 3, value => value == 0);
                    if (free < 0)
                    {
                        InspectorError.Text =
                            "Food needs a free supply slot. Clear one supply slot or set Food to 0.";
                        return false;
                    }
                    draft[free] = 30;
                }

                byte equipped = draft[17];
                byte shieldIndex = draft[18];
                // A weapon index 0–2 or shield index 3–5 refers to slot byte 23+index, and 0xFF
                // means nothing is equipped. A weapon holding item 5–7 cannot be combined with any
                // equipped shield.
                bool weaponValid = equipped == 0xFF ||
                    (equipped < 3 && draft[23 + equipped] != 0);
                bool shieldValid = shieldIndex == 0xFF ||
                    (shieldIndex is >= 3 and < 6 &&
                     draft[23 + shieldIndex] != 0);
                bool twoHanded = equipped != 0xFF && shieldIndex != 0xFF &&
                    draft[23 + equipped] is >= 5 and <= 7;
                if (!weaponValid || !shieldValid || twoHanded)
                {
                    InspectorError.Text = twoHanded
                        ? "Poison-Arrow, Fire-Arrow, and Arrow are two-handed and cannot be equipped with a shield."
                        : "An equipped slot must refer to a non-empty weapon or shield slot.";
                    return false;
                }
            }

            // The tile stored before this edit is read from bytes 79–80 to measure how far a
            // wildlife entity moved.
            int oldTileX = 0;
            int oldTileY = 0;
            oldTileX = draft[79]; oldTileY = draft[80];
            // Tile coordinates are clamped to 0..width−1 and 0..height−1 when the dimensions are
            // known.
            int tx = xpx / 32;
            int ty = ypx / 32;
            if (tx < 0) tx = 0;
            if (ty < 0) ty = 0;
            if (_currentMapWidth > 0 && tx >= _currentMapWidth) tx = _currentMapWidth - 1;
            if (_currentMapHeight > 0 && ty >= _currentMapHeight) ty = _currentMapHeight - 1;

            byte newBi = 0;
            bool biEntered = false;
            // BI is read only when its box exists and a map is loaded. A non-number or a value
            // above 255 aborts the apply.
            if (SelBi != null && _currentMap != null)
            {
                if (!byte.TryParse(SelBi.Text?.Trim() ?? string.Empty, out newBi))
                {
                    if (showErrors)
                        MessageBox.Show(this, "BI must be a number from 0 to 255.",
                            "Apply entity edits", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                biEntered = true;
            }

            // The tile position is stored in bytes 79–80 and 64–65. Classes other than
            // constructors and buildings also store it in 85–86.
            draft[79] = (byte)(tx & 0xFF);
            draft[80] = (byte)(ty & 0xFF);
            draft[64] = (byte)tx;
            draft[65] = (byte)ty;
            if (id != 4 && id < 26)
            {
                draft[85] = (byte)tx;
                draft[86] = (byte)ty;
            }
            // Wildlife classes 14–23 have their bounds shifted by the tile delta when they move.
            if (id is >= 14 and <= 23 && (tx != oldTileX || ty != oldTileY))
                ShiftWildlifeBounds(draft, 0, tx - oldTileX, ty - oldTileY,
                    _currentMapWidth, _currentMapHeight);

            // Advanced editors overwrite draft bytes with hex values, ignoring blank or unparsable
            // text and offsets outside 0–87. The inherited-product and asset-stat steps below can
            // still replace what they set.
            if (_selObAdvancedEditors is not null && _selObAdvancedEditors.Count > 0)
            {
                foreach (var (offset, tb) in _selObAdvancedEditors)
                {
                    if (tb is null) continue;
                    var text = tb.Text?.Trim();
                    if (string.IsNullOrEmpty(text)) continue;
                    if (!byte.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte bv))
                        continue;
                    if (offset >= 0 && offset < 88)
                    {
                        draft[offset] = bv;
                    }
                }
            }

            // An inherited constructor forces byte 85 to its product. If class and owner are
            // unchanged, the builder combo and the drafted byte must already agree with it.
            // Only a constructor (class 4) takes a product into byte 85, as ApplyConstructorOutput;
            // another class's roster product (the item a hut dispenses) leaves byte 85 as set above.
            var inheritedProduct = id == 4 ? InheritedConstructorProduct(entryOffset, id, tribeO) : null;
            if (inheritedProduct != null)
            {
                // The product is the template minus 26, so template 31 gives product 5.
                int product = inheritedProduct.Template - 26;
                if (id == selected.Id && tribeO == selected.TribeO)
                {
                    if (BuilderJobChoice.SelectedValue is not int choice || choice != product ||
                        draft[85] != product)
                    {
                        InspectorError.Text = RosterConstructorAssignmentMessage;
                        return false;
                    }
                }
                draft[85] = (byte)product;
            }

            // statsDirty means the record inherits an asset, its class is unchanged and at least
            // one of the seven stats differs; that edit becomes a new asset instance below.
            // Otherwise an inherited record gets its asset stat fields and byte 10 restored from
            // the old bytes.
            bool statsDirty = InheritsAsset(entryOffset) && id == selected.Id &&
                (hp != selected.HP || hpa != selected.HPa || op != selected.OP || dp != selected.DP ||
                 mp != selected.MP || mpa != selected.MPa || vp != selected.VP);
            if (InheritsAsset(entryOffset) && !statsDirty)
            {
                foreach (int field in AssetStatFields.Append(10))
                    draft[field] = oldMask[field];
            }
            // When the class is unchanged and no inherited stats were edited, RebaseAssetOwner
            // runs on the draft with the original owner tribe and this record's offset.
            if (!statsDirty && id == selected.Id)
                RebaseAssetOwner(draft, 0, selected.TribeO, entryOffset);

            bool obChanged = false;
            // Any differing byte among the 88 marks the OB as changed.
            for (int ai = 0; ai < 88; ai++)
            {
                if (draft[ai] != oldMask[ai])
                {
                    obChanged = true;
                    break;
                }
            }

            // The box shows the BI of the tile the entity stood on, so only a value typed there is
            // written; a move alone does not carry that tile's BI onto the tile moved to.
            bool biChanged = biEntered && _currentMap != null && _currentMap.GetBi(tx, ty) != newBi &&
                newBi != _currentMap.GetBi(selected.Xpx / 32, selected.Ypx / 32);
            // With nothing to write, the method returns true without an undo snapshot or a redraw.
            if (!obChanged && !biChanged)
                return true;

            // Validation runs on a throwaway PwarMap built over a cloned OB. Only ownership errors
            // are tolerated, so any other error blocks the edit before undo or mutation.
            var preflight = _currentMap;
            if (preflight is not null)
            {
                // Probe a copy of the OB without mutating the displayed map or
                // committing an override.
                byte[] probe = (byte[])_currentMapOb.Clone();
                Buffer.BlockCopy(draft, 0, probe, entryOffset, 88);
                var g = new PwarMap(preflight.SI, preflight.GI, probe, preflight.OI,
                    preflight.OM, preflight.BI, preflight.EV, preflight.BG, preflight.MO);
                var preflightResult = MapIntegrityValidator.Validate(g);
                if (preflightResult.ErrorCount != preflightResult.OwnershipErrorCount)
                {
                    InspectorError.Text =
                        preflightResult.Format("Cannot apply entity changes");
                    return false;
                }
            }

            // Snapshot the undo state before any mutation.
            if (!string.IsNullOrEmpty(_currentMapKey))
                RecordUndoSnapshot(_currentMapKey);

            // The new asset instance records this offset with the selected entry's asset id, and
            // the list is created on first use.
            if (statsDirty)
            {
                _customMapInfo!.AssetInstances ??= [];
                _customMapInfo.AssetInstances.Add(new CustomMapFile.AssetInstance(entryOffset, selected.AssetId));
            }
            // The draft is copied into the live OB array, and that same array is then registered
            // as this map's OB override.
            if (obChanged)
                Buffer.BlockCopy(draft, 0, ob, entryOffset, 88);

            if (obChanged && !string.IsNullOrEmpty(_currentMapKey))
                _obOverrides[_currentMapKey] = ob;

            // Keep the edit buffer pointed at the now-drafted OB.
            _currentMapOb = ob;

            if (biChanged && _currentMap is { } m)
            {
                // The BI value goes to the new tile. A fresh copy of the whole layer is stored as
                // the override, so later changes to the map's array do not reach it.
                m.SetBi(tx, ty, newBi);
                if (!string.IsNullOrEmpty(_currentMapKey))
                {
                    var copy = new byte[m.BI.Length];
                    Buffer.BlockCopy(m.BI, 0, copy, 0, copy.Length);
                    _biOverrides[_currentMapKey] = copy;
                }
            }

            // Entries are re-extracted and the selection is found again by offset, because the old
            // UnitEntry still holds pre-edit values.
            _currentUnitEntries = ExtractUnitEntries(_currentMap);
            _selectedEntry = _currentUnitEntries.FirstOrDefault(entry => entry.Offset == entryOffset);
            RebuildAssetJumpIndex();
            RenderUnitsOverlayOnly();
            UpdateSelectedPanel();
            return true;
        }
        catch (Exception ex)
        {
            if (showErrors)
                MessageBox.Show(this, ex.Message, "Apply entity edits", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            return false;
        }
    }

    private void OpenObInspector_Click(object sender, RoutedEventArgs e)
    {
        // Opens a non-modal window listing the decoded OB entries, or only shows a note when there
        // are none.
        var entries = ExtractObDebug();
        if (entries.Count == 0)
        {
            MessageBox.Show(this, "No OB entries found for the current map.", "OB inspector",
                MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }

        var wnd = new ObInspectorWindow(entries) { Owner = this };
        wnd.Show();
    }

    private void ClearBiAtUnit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_selectedEntry is null)
            {
                MessageBox.Show(this, "No unit selected.", "Clear BI", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey))
            {
                MessageBox.Show(this, "No map is currently active.", "Clear BI", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // The pending inspector draft is committed first, so the tile used below comes from
            // the committed position. A failed commit abandons the clear.
            if (!CommitInspectorDraft())
                return;

            var u = _selectedEntry;
            int tx = u.Xpx / 32;
            int ty = u.Ypx / 32;

            // An undo snapshot is taken only when the tile holds a nonzero BI, so clearing an
            // empty tile adds no undo step.
            if (_currentMap.GetBi(tx, ty) != 0)
                RecordUndoSnapshot(_currentMapKey);

            _currentMap.ClearBi(tx, ty);

            // The cleared layer is copied into the BI override for this map key.
            var biCopy = new byte[_currentMap.BI.Length];
            Buffer.BlockCopy(_currentMap.BI, 0, biCopy, 0, biCopy.Length);
            _biOverrides[_currentMapKey] = biCopy;

            RenderMap();
            UpdateSelectedPanel();
        }
        catch
        {
        }
    }

    private void ClearMoAtUnit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_selectedEntry is null)
            {
                MessageBox.Show(this, "No unit selected.", "Clear MO", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (_currentMap is null || string.IsNullOrEmpty(_currentMapKey))
            {
                MessageBox.Show(this, "No map is currently active.", "Clear MO", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (!CommitInspectorDraft())
                return;

            var u = _selectedEntry;
            int tx = u.Xpx / 32;
            int ty = u.Ypx / 32;

            // As with BI, an undo snapshot is taken only when the tile actually holds an MO value.
            if (_currentMap.GetMo(tx, ty) != 0)
                RecordUndoSnapshot(_currentMapKey);

            _currentMap.ClearMo(tx, ty);

            // The MO layer may be absent, and then no override is stored.
            if (_currentMap.MO is { } moBytes)
            {
                var moCopy = new byte[moBytes.Length];
                Buffer.BlockCopy(moBytes, 0, moCopy, 0, moCopy.Length);
                _moOverrides[_currentMapKey] = moCopy;
            }

            RenderMap();
            UpdateSelectedPanel();
        }
        catch
        {
        }
    }

    private void ApplySelectedEntity_Click(object sender, RoutedEventArgs e)
    {
        // The whole map is redrawn only after a successful apply, since the apply itself refreshes
        // just the unit overlay.
        if (!ApplySelectedEntityEdits(showErrors: true))
            return;
        RenderMap();
    }
}
