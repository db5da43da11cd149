/*
 * Keeps the stat bytes of placed unit entries in line with the asset definition that governs them,
 * and builds the auto-tile brush controls with their keyboard shortcuts.
 * StoredAssetBaseForManifest chooses a six-value stat base for an entry, and RebaseAssetStats
 * moves the entry's stats from one base to another while keeping any gains above the old base.
 * Owner changes, magic edits and payload copies all go through these two methods.
 * EffectiveUnitStats returns a rebased view of entries linked to a roster asset.
 * InitializeAutoTile084 builds the toggle, ground swatches and size buttons. SetAutoTileEnabled,
 * the swatch refresh and the key handler share _autoTileEnabled, _autoTileGround, _autoTileSize
 * and _autoTileHover.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Each of the six fields becomes newBase[i] + max(0, current - oldBase[i]), clamped to 0..255,
    /// so gains carry over and shortfalls are dropped: old base 10, new base 14, current 12 gives
    /// 16. The gap between bytes 8 and 10, the offset of byte 13 from oldBase[1], and whether byte
    /// 10 is zero are captured before the loop so they reflect pre-rebase values.
    /// </summary>
    static void RebaseAssetStats(byte[] ob, int offset, int[] oldBase, int[] newBase)
    {
        int previousDefence = Math.Max(0, ob[offset + 8] - ob[offset + 10]);
        int previousMovement = ob[offset + 13] - oldBase[1];
        bool xpFull = ob[offset + 10] == 0;
        for (int i = 0; i < 6; i++)
            ob[offset + AssetStatFields[i]] = (byte)Math.Clamp(newBase[i] + Math.Max(0, ob[offset + AssetStatFields[i]] - oldBase[i]), 0, 255);
        // A zero byte 10 stays zero; otherwise it is byte 8 minus the captured gap, kept within
        // 1..max(1, byte 8), so a nonzero value never drops to 0. If byte 8 goes from 20 to 24
        // with a gap of 5, the result is 19.
        ob[offset + 10] = xpFull ? (byte)0 : (byte)Math.Clamp(ob[offset + 8] - previousDefence, 1, Math.Max(1, (int)ob[offset + 8]));
        // Byte 13 keeps its offset from base index 1 but is capped by byte 9: with oldBase[1]=3,
        // byte 13=5 and newBase[1]=4, the result is 6 unless byte 9 is lower.
        ob[offset + 13] = (byte)Math.Clamp(newBase[1] + previousMovement, 0, ob[offset + 9]);
    }
    /// <summary>
    /// A null manifest or instance list counts as having no exact instance, because `!= true`
    /// treats null as false.
    /// </summary>
    bool InheritsAsset(int offset) => _customMapInfo?.AssetInstances?.Any(i => i.Offset == offset) != true && InstanceAsset(offset) != Guid.Empty;
    /// <summary>
    /// Any missing step, whether no rule for the owner slot or no unit with the template, yields
    /// Guid.Empty.
    /// </summary>
    Guid RosterAsset(int template, int owner) => _customMapInfo?.TribeRules?.FirstOrDefault(t => t.Slot == owner)?.Units.FirstOrDefault(u => u.Template == template)?.Asset ?? Guid.Empty;
    int[] StoredAssetBase(int template, int owner, int bindingOffset) => StoredAssetBaseForManifest(template, owner, bindingOffset, _customMapInfo);
    /// <summary>
    /// An exact instance with an empty or unknown asset id falls back to the original stats. A
    /// roster rule for this owner and template also returns the original stats, so pack definitions
    /// apply only when neither an instance nor a roster rule matches.
    /// </summary>
    int[] StoredAssetBaseForManifest(int template, int owner, int bindingOffset, JurassicWar.Core.Maps.CustomMapFile.Manifest? info)
    {
        var original = OriginalAssetStats(template);
        var instance = info?.AssetInstances?.FirstOrDefault(i => i.Offset == bindingOffset);
        if (instance is not null)
            return instance.Asset == Guid.Empty ? original : _independentAssets.GetValueOrDefault(instance.Asset)?.Stats ?? original;
        if (instance is null && info?.TribeRules?.Any(t => t.Slot == owner && t.Units.Any(u => u.Template == template)) == true)
            return original;
        return _packDefinitions.GetValueOrDefault(template)?.Stats ?? original;
    }
    /// <summary>
    /// Writes the base directly and keeps no earlier gains, then copies byte 8 into byte 10. The
    /// base is read from the given manifest, not _customMapInfo, with the owner taken from byte 1.
    /// </summary>
    void ResetAssetChoiceStats(byte[] ob, int offset, int template, JurassicWar.Core.Maps.CustomMapFile.Manifest? info)
    {
        var stats = StoredAssetBaseForManifest(template, ob[offset + 1], offset, info);
        for (int i = 0; i < 6; i++)
            ob[offset + AssetStatFields[i]] = (byte)stats[i];
        ob[offset + 10] = ob[offset + 8];
    }
    /// <summary>
    /// The stored base overwrites whatever ApplyBaseStatsToObEntry wrote to the six fields.
    /// Wildlife food is then set from the entry's instance asset.
    /// </summary>
    void ResetStoredAssetStats(byte[] ob, int offset, int template)
    {
        ApplyBaseStatsToObEntry(ob, offset, template);
        var stats = StoredAssetBase(template, ob[offset + 1], offset);
        for (int i = 0; i < 6; i++)
            ob[offset + AssetStatFields[i]] = (byte)stats[i];
        ob[offset + 10] = ob[offset + 8];
        InitializeWildlifeFood(ob, offset, InstanceAsset(offset));
    }
    /// <summary>
    /// Expects byte 1 to already hold the new owner. bindingOffset, not offset, is used for
    /// instance and base lookups.
    /// </summary>
    void RebaseAssetOwner(byte[] ob, int offset, int previousOwner, int bindingOffset)
    {
        int owner = ob[offset + 1], template = ob[offset];
        if (owner == previousOwner)
            return;
        var previous = StoredAssetBase(template, previousOwner, bindingOffset);
        var next = StoredAssetBase(template, owner, bindingOffset);
        // RebaseAssetStats is not a no-op with equal bases, because it lifts fields below the base
        // and reclamps bytes 10 and 13, so it is skipped when the bases match.
        if (!previous.SequenceEqual(next))
            RebaseAssetStats(ob, offset, previous, next);
        // Constructor output follows the roster only for entries with no exact instance. It is
        // reapplied only when the new owner's roster asset yields a different output.
        if (_customMapInfo?.AssetInstances?.Any(i => i.Offset == bindingOffset) != true)
        {
            var previousOutput = ConstructorOutput(RosterAsset(template, previousOwner), _independentAssets);
            var nextOutput = ConstructorOutput(RosterAsset(template, owner), _independentAssets);
            if (previousOutput != nextOutput)
                ApplyConstructorOutput(ob, offset, RosterAsset(template, owner));
        }
    }
    /// <summary>
    /// Returns payload itself, not a copy, when there is an exact instance, no roster definition,
    /// or a definition without stats. Otherwise it clones the payload and rebases it from the
    /// template's original stats to the definition's stats. Byte 0 is the template and byte 1 the
    /// owner.
    /// </summary>
    byte[] EffectiveUnitStats(byte[] payload, int offset)
    {
        var exact = _customMapInfo?.AssetInstances?.Any(i => i.Offset == offset) == true;
        if (exact || !_independentAssets.TryGetValue(RosterAsset(payload[0], payload[1]), out var definition) || definition.Stats is not { } stats)
            return payload;
        var result = (byte[])payload.Clone();
        var original = OriginalAssetStats(definition.Template);
        RebaseAssetStats(result, 0, original, stats);
        return result;
    }
    /// <summary>
    /// Takes maximum and current as shown in the effective view and translates them back onto the
    /// original base. With original[2]=10, stats[2]=14 and maximum 16, stored becomes 12. Returns
    /// null when the values were written in place, or the roster asset id when its stats had to be
    /// written into the entry.
    /// </summary>
    Guid? SetEffectiveMagic(byte[] ob, int offset, int maximum, int current)
    {
        // Reads an 88-byte entry at offset; AsSpan throws if ob is too short.
        var payload = ob.AsSpan(offset, 88).ToArray();
        var asset = RosterAsset(payload[0], payload[1]);
        var exact = _customMapInfo?.AssetInstances?.Any(i => i.Offset == offset) == true;
        if (!exact && _independentAssets.TryGetValue(asset, out var definition) && definition.Stats is { } stats)
        {
            var original = OriginalAssetStats(payload[0]);
            int stored = original[2] + Math.Max(0, maximum - stats[2]), spells = original[1] + current - stats[1];
            // When both translated values fit in a byte, the entry keeps following the roster
            // definition.
            if (stored is >= 0 and <= 255 && spells is >= 0 and <= 255)
            {
                ob[offset + 9] = (byte)stored;
                ob[offset + 13] = (byte)spells;
                return null;
            }
            // Otherwise the rebased stat fields and byte 10 are copied into ob, and the requested
            // values are then written raw.
            var unique = EffectiveUnitStats(payload, offset);
            foreach (var field in AssetStatFields.Append(10))
                ob[offset + field] = unique[field];
            ob[offset + 9] = (byte)maximum;
            ob[offset + 13] = (byte)current;
            return asset;
        }
        ob[offset + 9] = (byte)maximum;
        ob[offset + 13] = (byte)current;
        return null;
    }
    /// <summary>
    /// The clone is needed because EffectiveUnitStats may return unit.Payload itself.
    /// </summary>
    byte[] CopyUnitPayload(UnitEntry unit) => (byte[])EffectiveUnitStats(unit.Payload, unit.Offset).Clone();

    internal JurassicWar.Core.Maps.AutoTileResult? AutoTileLastPreview { get; private set; }
    /// <summary>
    /// Returns quietly when TileToolContext is missing or MapImage's parent is not a Grid.
    /// InvalidOperationException and ArgumentException are swallowed, leaving anything already
    /// added in place.
    /// </summary>
    void InitializeAutoTile084()
    {
        try
        {
            if (TileToolContext is null || MapImage?.Parent is not Grid mapGrid)
                return;
            _autoTileToggle = StudioUi.ToolButton(new ToggleButton(), StudioUi.Vector(PAutoTile, PAutoTileFill), "Auto-tile brush · A\nPaint a ground; the matching edge and corner tiles are placed around it.", "Auto-tile brush");
            _autoTileToggle.Checked += (_, _) => SetAutoTileEnabled(true);
            _autoTileToggle.Unchecked += (_, _) => SetAutoTileEnabled(false);
            _autoTileSwatches = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var sizes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (int size in new[] { 1, 2, 3 })
            {
                int dimension = size;
                string sizeTooltip = size switch { 1 => "Brush size 1 × 1 · [ / ]", 2 => "Brush size 2 × 2 · [ / ]", _ => "Brush size 3 × 3 · [ / ]" };
                var sizeButton = StudioUi.TextToggleButton(new RadioButton { GroupName = "AutoTileSize", Content = size.ToString(), IsChecked = size == _autoTileSize }, sizeTooltip);
                Localization.EditorLocalization.SetPreserveText(sizeButton, true);
                // The accessible name is the tooltip text before " · ", such as "Brush size 2 ×
                // 2".
                System.Windows.Automation.AutomationProperties.SetName(sizeButton, sizeTooltip.Split(" · ")[0]);
                sizeButton.Checked += (_, _) => { _autoTileSize = dimension; _autoTileHover = null; };
                _autoTileSizeButtons.Add(sizeButton);
                sizes.Children.Add(sizeButton);
            }
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
            row.Children.Add(StudioUi.Group(_autoTileToggle));
            row.Children.Add(_autoTileSwatches);
            row.Children.Add(StudioUi.Divider());
            row.Children.Add(sizes);
            var strip = StudioUi.Strip(row);
            strip.Margin = new Thickness(0, 0, 6, 4);
            TileToolContext.Children.Add(strip);
            _autoTileCanvas = new Canvas { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = false };
            // The map's layer grid already scales by MapScale, so the overlay tracks the zoom with it.
            // The overlay sits directly above the diagnostics image when one exists, otherwise on
            // top.
            int index = MapDiagnosticsImage is not null && mapGrid.Children.Contains(MapDiagnosticsImage) ? mapGrid.Children.IndexOf(MapDiagnosticsImage) + 1 : mapGrid.Children.Count;
            mapGrid.Children.Insert(index, _autoTileCanvas);
            // Checking any other map tool unchecks the auto-tile toggle, which runs
            // SetAutoTileEnabled(false).
            foreach (var tool in new ToggleButton?[] { TileBrushToggle, TileSelectionToolToggle, EditModeToggle, CameraViewToggle, HandToolToggle })
                if (tool is not null)
                    tool.Checked += delegate
                    {
                        if (_autoTileEnabled && _autoTileToggle is not null) _autoTileToggle.IsChecked = false;
                    };
            if (EditTilesToggle is not null)
                EditTilesToggle.Unchecked += delegate { if (_autoTileEnabled) _autoTileToggle!.IsChecked = false; };
            if (HdArtToggle is not null)
            {
                // Swatch images depend on the HD state, so the swatches are rebuilt by force.
                HdArtToggle.Checked += (_, _) => RefreshAutoTileSwatches(true);
                HdArtToggle.Unchecked += (_, _) => RefreshAutoTileSwatches(true);
            }
            // A non-forced refresh rebuilds only when the swatch key has changed.
            TileToolContext.IsVisibleChanged += (_, _) => { if (TileToolContext.IsVisible) RefreshAutoTileSwatches(false); };
            // An interrupted capture or window deactivation ends the current stroke. The
            // OriginalSource check ignores capture events from other elements.
            MapImage.LostMouseCapture += (_, e) => { if (ReferenceEquals(e.OriginalSource, MapImage)) EndAutoTileStrokeCore(); };
            Deactivated += (_, _) => EndAutoTileStrokeCore();
            PreviewKeyDown += AutoTileKeyDown;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
        }
    }
    void SetAutoTileEnabled(bool on)
    {
        // This early return stops re-entry. If enabling fails and the toggle is unchecked, the
        // resulting call with false returns here because the flag is still false.
        if (on == _autoTileEnabled) return;
        if (on)
        {
            if (_currentMap is null || !CommitInspectorDraft())
            {
                if (_autoTileToggle is not null) _autoTileToggle.IsChecked = false;
                return;
            }
            if (EditTilesToggle is not null && EditTilesToggle.IsChecked != true) EditTilesToggle.IsChecked = true;
            if (TileBrushToggle?.IsChecked == true) TileBrushToggle.IsChecked = false;
            if (TileSelectionToolToggle?.IsChecked == true) TileSelectionToolToggle.IsChecked = false;
            _tileBrushEnabled = false;
            _tileSelectionToolEnabled = false;
            ResetTileBrushDragState();
            _autoTileEnabled = true;
            RefreshAutoTileSwatches(false);
            var rules = AutoTileRulesForMap();
            // If the map's rules lack the current ground, the first ground other than Boundary is
            // chosen, or the enum default if there is none.
            if (rules is not null && !rules.Offers(_autoTileGround))
                _autoTileGround = rules.Grounds.FirstOrDefault(g => g != JurassicWar.Core.Maps.AutoTileGround.Boundary);
            SyncAutoTileSwatchSelection();
            if (StudioStatus is not null && rules is not null)
                StudioStatus.Text = $"{rules.Name(_autoTileGround)} · drag to paint · Ctrl+Z to undo · Esc to stop";
        }
        else
        {
            // The stroke is ended before the flag clears.
            EndAutoTileStrokeCore();
            _autoTileEnabled = false;
            ClearAutoTilePreview();
        }
        UpdateToolContext();
        UpdateMapCursor();
    }
    void RefreshAutoTileSwatches(bool force)
    {
        if (_autoTileSwatches is null) return;
        var rules = AutoTileRulesForMap();
        if (rules is null)
            { _autoTileSwatches.Children.Clear(); _autoTileSwatches.Tag = null; return; }
        // The key combines the rule set, each ground's value with its first fill tile, and the HD
        // state. It is stored in Tag, and a null Tag forces the next rebuild.
        string key = $"{rules.Set}:{string.Join(",", rules.Grounds.Select(g => $"{(int)g}={rules.Fill(g).FirstOrDefault()}"))}:{HdPreviewActiveSafe()}";
        if (!force && _autoTileSwatches.Tag?.Equals(key) == true) { SyncAutoTileSwatchSelection(); return; }
        _autoTileSwatches.Tag = key;
        _autoTileSwatches.Children.Clear();
        foreach (var ground in rules.Grounds)
        {
            var tile = new Image { Width = 22, Height = 22, Stretch = Stretch.Fill, Source = AutoTileImage(rules.Fill(ground).FirstOrDefault(), HdPreviewActiveSafe()) };
            RenderOptions.SetBitmapScalingMode(tile, HdPreviewActiveSafe() ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            var button = StudioUi.ToolButton<RadioButton>(new RadioButton { GroupName = "AutoTileGround", Tag = ground }, tile, rules.Name(ground), rules.Name(ground));
            // _autoTileSyncing stops programmatic checks from changing the ground. Picking a
            // swatch while the tool is off turns it on.
            button.Checked += (_, _) => { if (_autoTileSyncing) return; _autoTileGround = ground; _autoTileHover = null; if (!_autoTileEnabled && _autoTileToggle is not null) _autoTileToggle.IsChecked = true; };
            _autoTileSwatches.Children.Add(button);
        }
        SyncAutoTileSwatchSelection();
    }
    /// <summary>
    /// Any IOException or InvalidOperationException from HdPreviewActive is treated as HD being
    /// off.
    /// </summary>
    bool HdPreviewActiveSafe() { try { return HdPreviewActive; } catch (System.IO.IOException) { return false; } catch (InvalidOperationException) { return false; } }
    void SyncAutoTileSwatchSelection()
    {
        if (_autoTileSwatches is null) return;
        _autoTileSyncing = true;
        try
        {
            foreach (var button in _autoTileSwatches.Children.OfType<RadioButton>())
                button.IsChecked = Equals(button.Tag, _autoTileGround);
            foreach (var button in _autoTileSizeButtons)
                button.IsChecked = button.Content as string == _autoTileSize.ToString();
        }
        finally { _autoTileSyncing = false; }
    }
    internal void SetAutoTileGround(JurassicWar.Core.Maps.AutoTileGround ground)
        { _autoTileGround = ground; _autoTileHover = null; SyncAutoTileSwatchSelection(); }
    /// <summary>
    /// Out-of-range sizes are clamped, so 0 becomes 1 and 4 becomes 3.
    /// </summary>
    internal void SetAutoTileSize(int size)
        { _autoTileSize = Math.Clamp(size, 1, 3); _autoTileHover = null; SyncAutoTileSwatchSelection(); }
    void AutoTileKeyDown(object sender, KeyEventArgs e)
    {
        // Ignores keys with any modifier, while text input is focused, during a campaign, with no
        // map, or when the map workspace is hidden. A toggles the tool in either state, while the
        // bracket keys act only while it is on.
        if (e.Handled || CampaignActive || IsTextInputFocused() || _currentMap is null || Keyboard.Modifiers != ModifierKeys.None || MapWorkspace?.IsVisible != true) return;
        if (KeyInMenu167(e)) return;
        if (e.Key == Key.A && _autoTileToggle is not null)
            { _autoTileToggle.IsChecked = _autoTileToggle.IsChecked != true; e.Handled = true; return; }
        if (!_autoTileEnabled) return;
        if (e.Key == Key.OemOpenBrackets) { SetAutoTileSize(_autoTileSize - 1); e.Handled = true; }
        else if (e.Key == Key.OemCloseBrackets) { SetAutoTileSize(_autoTileSize + 1); e.Handled = true; }
    }
}
