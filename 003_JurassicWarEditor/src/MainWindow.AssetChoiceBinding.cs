/*
 * Binds map entities to custom asset-pack definitions by writing their raw object bytes and
 * keeping per-entity asset instance records in the custom map manifest. Binding writes stats,
 * wildlife food and constructor output into the object buffer at an entity's offset, and raises
 * the manifest version so its rules match. The inspector path builds a copied manifest and a
 * cloned object section, validates the whole proposed map, and only then records an undo snapshot
 * and commits both. Pack source paths are kept by SHA-256 so they can be put back onto manifest
 * pack references before pack resources are reloaded.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Cmf = JurassicWar.Core.Maps.CustomMapFile;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only entities whose first byte is 4 change. Byte 85 gets the produced asset's template minus
    /// 26 (a produced template of 30 gives 4), or 0 when the asset is not attached or produces
    /// nothing.
    /// </summary>
    void ApplyConstructorOutput(byte[] ob, int offset, Guid asset)
    {
        if (ob[offset] != 4) return;
        ob[offset + 85] = _independentAssets.TryGetValue(asset, out var a) &&
            ProducedAsset(a, _independentAssets) is { } produced
            ? (byte)(produced.Template - 26) : (byte)0;
    }
    // Whether a pack asset is an attached independent asset of this template (no asset needs none).
    bool IndependentAssetAttached(Guid asset, int template) =>
        asset == Guid.Empty || _independentAssets.TryGetValue(asset, out var definition) && definition.Template == template;
    /// <summary>
    /// Throws before changing anything when the asset is not attached for the entity's template
    /// (byte 0). Any earlier record at this offset is removed first, so the offset ends with at
    /// most one record from this method.
    /// </summary>
    void BindIndependentAsset(byte[] ob, int offset, Guid asset)
    {
        if (!IndependentAssetAttached(asset, ob[offset]))
            throw new InvalidOperationException("Attach the matching asset pack before placing this asset or stamp.");
        var previous = InstanceAsset(offset);
        _customMapInfo?.AssetInstances?.RemoveAll(i => i.Offset == offset);
        // For the original asset, food is reset only when a pack asset was bound before. An
        // explicit original record is kept only when a tribe rule for the entity's slot (byte 1)
        // lists this template.
        if (asset == Guid.Empty)
        {
            ApplyConstructorOutput(ob, offset, asset);
            if (previous != Guid.Empty) InitializeWildlifeFood(ob, offset, asset);
            if (_customMapInfo?.TribeRules?.Any(
                t => t.Slot == ob[offset + 1] && t.Units.Any(u => u.Template == ob[offset])) == true)
            {
                _customMapInfo.AssetInstances ??= new();
                _customMapInfo.AssetInstances.Add(new(offset));
                _customMapInfo.Version = Math.Max(_customMapInfo.Version, 9);
                _customMapInfo.Rules = Cmf.RulesFor(_customMapInfo.Version);
            }
            return;
        }
        // A pack asset needs manifest version 3 or later; the version is never lowered.
        _customMapInfo ??= new();
        _customMapInfo.AssetInstances ??= new();
        _customMapInfo.AssetInstances.Add(new(offset, asset));
        _customMapInfo.Version = Math.Max(_customMapInfo.Version, 3);
        _customMapInfo.Rules = Cmf.RulesFor(_customMapInfo.Version);
        ApplyConstructorOutput(ob, offset, asset);
        // Food is reset only when the asset changes, so binding the same asset again keeps edited
        // food.
        if (previous != asset) InitializeWildlifeFood(ob, offset, asset);
        var definition = _independentAssets[asset];
        // Pack stats go to fixed bytes: s[0] to 8 and 10, s[1] to 13, s[2] to 9, s[3] to 11, s[4]
        // to 12, s[5] to 14, each cut to a byte.
        if (definition.Stats is { } s)
        {
            ob[offset + 8] = ob[offset + 10] = (byte)s[0];
            ob[offset + 13] = (byte)s[1];
            ob[offset + 9] = (byte)s[2];
            ob[offset + 11] = (byte)s[3];
            ob[offset + 12] = (byte)s[4];
            ob[offset + 14] = (byte)s[5];
        }
    }
    /// <summary>
    /// Forces an original-asset record even without a matching tribe rule. The Any check stops a
    /// second record when the call above already added one.
    /// </summary>
    void BindExplicitOriginalAsset(byte[] ob, int offset)
    {
        BindIndependentAsset(ob, offset, Guid.Empty);
        _customMapInfo ??= new();
        _customMapInfo.AssetInstances ??= new();
        if (!_customMapInfo.AssetInstances.Any(i => i.Offset == offset))
            _customMapInfo.AssetInstances.Add(new(offset));
        _customMapInfo.Version = Math.Max(_customMapInfo.Version, 9);
        _customMapInfo.Rules = Cmf.RulesFor(_customMapInfo.Version);
    }
    /// <summary>
    /// Only templates 14 to 23 change. Food comes from the asset's CarriedFood, else from base
    /// stats for the template, else 0. It is written little-endian at bytes 15 and 16.
    /// </summary>
    void InitializeWildlifeFood(byte[] ob, int offset, Guid asset)
    {
        var template = ob[offset];
        if (template is < 14 or > 23) return;
        var food = _independentAssets.TryGetValue(asset, out var definition) && definition.CarriedFood is { } f
            ? f : BaseStats.TryGet(ob[offset], out var s) ? s.Food : 0;
        BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(offset + 15, 2), (ushort)food);
        // Every 30 in bytes 29 to 31 is cleared, then byte 29 is set to 30 only when food is above
        // zero.
        for (int i = 29; i <= 31; i++) if (ob[offset + i] == 30) ob[offset + i] = 0;
        if (food > 0) ob[offset + 29] = 30;
    }
    /// <summary>
    /// Drops records whose offset is not among the map's active start locations.
    /// </summary>
    void PruneAssetInstances(PwarMap map)
    {
        if (_customMapInfo?.AssetInstances is not { } instances) return;
        var active = MapStartLocations.Active(map).ToHashSet();
        instances.RemoveAll(i => !active.Contains(i.Offset));
    }
    /// <summary>
    /// When a tribe rule covers the entity, or it already has an original record, a null "roster /
    /// default" choice leads and the original entry is plainly labelled. Otherwise the original
    /// entry uses the pack name and is flagged when the template has a pack definition.
    /// </summary>
    void UpdateAssetChoice(UnitEntry u)
    {
        var existing = _customMapInfo?.AssetInstances?.FirstOrDefault(i => i.Offset == u.Offset);
        var exposeOriginal = _customMapInfo?.TribeRules?.Any(t =>
            t.Slot == u.TribeO && t.Units.Any(v => v.Template == u.Id)) == true ||
            existing?.Asset == Guid.Empty;
        AssetChoice[] head = exposeOriginal
            ? new[] { new AssetChoice(null, "Use tribe roster / default") }
            : Array.Empty<AssetChoice>();
        var choices = head.Concat(new[] {
                    new AssetChoice(Guid.Empty,
                        exposeOriginal
                            ? "Original " + (u.Id >= 26 ? GameNames.GetBuildingLabelHex(u.Id)
                                : u.Id >= 14 ? GameNames.GetCritterLabel(u.Id)
                                : GameNames.GetUnitLabel(u.Id))
                            : PackAssetName(u.Id,
                                "Original " + (u.Id >= 26 ? GameNames.GetBuildingLabelHex(u.Id)
                                    : u.Id >= 14 ? GameNames.GetCritterLabel(u.Id)
                                    : GameNames.GetUnitLabel(u.Id))),
                        !exposeOriginal && _packDefinitions.ContainsKey(u.Id)) }
                .Concat(_independentAssets.Values.Where(a => a.Template == u.Id)
                    .Select(a => new AssetChoice(a.Id, a.Name))))
            .ToList();
        // With no record, the current choice is null (roster) when exposed, else the original
        // asset.
        Guid? current = existing?.Asset ?? (exposeOriginal ? null : Guid.Empty);
        // Keeps the selection shown when the bound asset's pack is not attached.
        if (!choices.Any(c => c.Id == current))
            choices.Add(new AssetChoice(current, "Unavailable asset (attach its pack)"));
        SelectedAssetChoice.ItemsSource = choices.ToArray();
        SelectedAssetChoice.SelectedValuePath = "Id";
        SelectedAssetChoice.SelectedItem = SelectedAssetChoice.Items.Cast<AssetChoice>().First(c => c.Id == current);
    }
    void ApplyAssetChoice_Click(object sender, RoutedEventArgs e) => ApplyAssetChoiceDraft();
    bool ApplyAssetChoiceDraft()
    {
        if (_selectedEntry is not { } u || _currentMap is null || _currentMapKey is null ||
            SelectedAssetChoice.SelectedItem is not AssetChoice choice) return false;
        try
        {
            bool exposed = _customMapInfo?.TribeRules?.Any(t =>
                t.Slot == u.TribeO && t.Units.Any(v => v.Template == u.Id)) == true;
            // An unchanged choice only applies other pending inspector edits.
            if (choice.Id == CurrentAssetChoice(u))
                return !HasPendingInspectorDraft || ApplySelectedEntityEdits(false);
            // A negative offset means the entry no longer matches the map, so nothing is applied.
            if (FindObOffsetForEntry(u) < 0) {
                InspectorError.Text = "Select the entity again; the map changed since it was selected.";
                return false;
            }
            if (choice.Id is { } id && id != Guid.Empty &&
                (!_independentAssets.TryGetValue(id, out var a) || !a.Independent || a.Template != u.Id))
                throw new InvalidOperationException("Attach the matching asset pack before placing this asset or stamp.");
            // Works on a copy so that any failure below leaves the live manifest untouched.
            var info = WorldRules.Copy(_customMapInfo ?? new());
            info.AssetInstances?.RemoveAll(i => i.Offset == u.Offset);
            // The original asset is recorded only when tribe rules cover the entity (version 9). A
            // null choice records nothing and falls back to the roster. A pack asset needs version
            // 3.
            bool exposeNormalOriginal = choice.Id == Guid.Empty && exposed;
            if (choice.Id is { } selected &&
                (selected != Guid.Empty || exposeNormalOriginal))
            {
                info.AssetInstances ??= new();
                info.AssetInstances.Add(new(u.Offset, selected));
                info.Version = Math.Max(info.Version, exposeNormalOriginal ? 9 : 3);
                info.Rules = Cmf.RulesFor(info.Version);
            }
            // Effective asset: the instance record, else the tribe roster entry for this slot and
            // template, else the original.
            var asset = info.AssetInstances?.FirstOrDefault(i => i.Offset == u.Offset)?.Asset ??
                info.TribeRules?.FirstOrDefault(t => t.Slot == u.TribeO)?.Units.FirstOrDefault(
                    v => v.Template == u.Id)?.Asset ?? Guid.Empty;
            // Edits a clone so a failed validation leaves the live object section as it was.
            var ob = (byte[])_currentMap.OB.Clone();
            ResetAssetChoiceStats(ob, u.Offset, u.Id, info);
            InitializeWildlifeFood(ob, u.Offset, asset);
            ApplyConstructorOutput(ob, u.Offset, asset);
            RestorePackSources(info);
            AssetPackDependencies.ValidateUnchanged(info.AssetPacks, _customMapInfo?.AssetPacks);
            var proposed = new Cmf { Info = info, Sections = new[] { _currentMap.SI, _currentMap.GI, ob,
                _currentMap.OI, _currentMap.OM, _currentMap.BI, _currentMap.EV, _currentMap.BG, _currentMap.MO } };
            // Any integrity error in the full proposed map aborts with the formatted message.
            var integrity = MapIntegrityValidator.Validate(proposed.ToMap());
            if (integrity.ErrorCount != 0) throw new InvalidOperationException(
                integrity.Format("Cannot apply entity changes"));
            CustomAssetInstances.Validate(proposed);
            WorldRules.ValidateAssets(proposed);
            // The refresh is captured and the undo snapshot taken before state is replaced.
            var refreshInspector = CaptureInspectorRefresh();
            RecordUndoSnapshot(_currentMapKey);
            _customMapInfo = info;
            _obOverrides[_currentMapKey] = ob; RenderMap();
            // The depth count is raised while follow-up edits run; finally lowers it again even on
            // a throw.
            _compoundEditDepth++;
            try
            {
                refreshInspector();
                // Returns false when other pending inspector edits fail, though the asset change
                // is already committed.
                bool selectedApplied = _selectedEntry is null || !HasPendingInspectorDraft ||
                    ApplySelectedEntityEdits(false);
                UpdateDocumentStatus();
                if (!selectedApplied && string.IsNullOrWhiteSpace(InspectorError.Text))
                    InspectorError.Text = "The asset was applied. Correct the other Inspector changes, or choose Discard.";
                return selectedApplied;
            }
            finally { _compoundEditDepth--; }
        }
        catch (Exception ex) { InspectorError.Text = ex.Message; return false; }
    }
    /// <summary>
    /// Runs only once game assets, palette and unit data are loaded; errors go to a message box.
    /// </summary>
    private async void OpenAssetPackStudio_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await EnsureGameAssets(false) || _pal is null || _unitTrs is null) return;
            var studio = GetCreationAssetStudio();
            studio.Show();
            studio.Activate();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot open custom asset studio"); }
    }
    /// <summary>
    /// Maps each pack hash to its source path, skipping empty paths; a later reference with the
    /// same hash overwrites an earlier one.
    /// </summary>
    void RememberPackSources(IEnumerable<AssetPackReference>? refs)
    {
        var source = (refs ?? Array.Empty<AssetPackReference>()).ToArray();
        RetainRecoverySources(source.Select(r => r.SourcePath));
        foreach (var r in source) if (!string.IsNullOrEmpty(r.SourcePath)) _assetPackSources[r.Sha256] = r.SourcePath!;
    }
    /// <summary>
    /// Sets the remembered path onto matching references in place.
    /// </summary>
    void RestorePackSources(Cmf.Manifest? info)
    {
        foreach (var r in info?.AssetPacks ?? Enumerable.Empty<AssetPackReference>())
            if (_assetPackSources.TryGetValue(r.Sha256, out var p)) r.SourcePath = p;
    }
    void RefreshPackResources()
    {
        // Puts back remembered paths so references carry them when the packs are read.
        RestorePackSources(_customMapInfo);
        var packs = AssetPackDependencies.ReadPacks(_customMapInfo?.AssetPacks).Select(p => p.Item2).ToArray();
        ApplyPackResources(packs);
    }
    void ApplyPackResources(CustomAssetPack[] packs) => ApplyPreparedPackResources(packs, null);
}
