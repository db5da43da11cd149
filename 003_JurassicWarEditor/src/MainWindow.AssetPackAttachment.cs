/*
 * Attaches a custom asset pack to the open map and rebuilds the editor's pack lookups from the
 * resulting set of packs. AttachAssetPackReplacing first checks that every placed asset and tribe
 * roster unit still resolves to an asset with the same template. It then caches a hash-named copy
 * of the pack and builds a candidate manifest. After that it commits: undo snapshot, manifest
 * update, resource application, and stat rebasing on a cloned byte array that becomes the map's
 * override. ApplyPreparedPackResources rebuilds the definition, independent-asset, tile, HD-frame
 * and sprite tables. RebaseGlobalPackChanges adjusts start locations whose template definition
 * changed, comparing against dictionaries snapshotted before the packs were applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private void ApplyPreparedPackResources(CustomAssetPack[] packs, TrsSheet? preparedSprites)
    {
        // An explicit sheet wins; otherwise packs are applied to the retail sheet kept in
        // _retailPackSprites, so repeated calls start from that baseline instead of stacking on a
        // previously patched sheet.
        var sprites = preparedSprites ?? (_unitTrs is null
            ? null
            : AssetPackSprites.Apply(_retailPackSprites ?? _unitTrs, packs));
        _packDefinitions.Clear();
        // Later packs overwrite earlier ones for the same template, so the last pack defining a
        // template wins.
        foreach (var asset in packs.SelectMany(p => p.Assets).Where(a => !a.Independent))
            _packDefinitions[asset.Template] = asset;
        RememberPackOutputs(packs);
        // With Fix165.SharedIds the independent set comes from Fix165.UniqueIndependent; otherwise
        // every independent asset is taken in pack order.
        var globals = Fix165.SharedIds ?
            Fix165.UniqueIndependent(packs).Values : packs.SelectMany(p => p.Assets).Where(a => a.Independent);
        _independentAssets.Clear();
        _independentFrames.Clear();
        foreach (var asset in globals)
        {
            // Add throws if two assets in the set share an Id.
            _independentAssets.Add(asset.Id, asset);
            foreach (var frame in asset.PreviewFrames.Concat(asset.RepresentativeFrames))
                _independentFrames[(asset.Id, CustomAssetPack.SpriteIndex(asset.Template, frame.Slot))] = frame;
        }
        _packTiles = [];
        _packTileHd = [];
        // TryAdd makes the first pack win for a tile, unlike definitions. HD data is recorded only
        // for the winning tile, so a later duplicate's HD never replaces it.
        foreach (var tile in packs.SelectMany(p => p.Tiles ?? []))
            if (_packTiles.TryAdd((tile.Set, tile.Tile), tile.Pixels) && tile.Hd is not null)
                _packTileHd[(tile.Set, tile.Tile)] = (tile.Pixels, tile.Hd.Data);
        _packTileBanks.Clear();
        _mapWideHdFrames.Clear();
        foreach (var asset in packs.SelectMany(p => p.Assets).Where(a => !a.Independent))
            foreach (var frame in asset.Frames)
            {
                var sprite = CustomAssetPack.SpriteIndex(asset.Template, frame.Slot);
                // A later frame without HD removes an earlier HD entry, so each sprite index
                // reflects only its last definition.
                if (frame.Hd is not null) _mapWideHdFrames[sprite] = frame;
                else _mapWideHdFrames.Remove(sprite);
            }
        // Without a loaded unit sheet, only the lookup tables above are refreshed; sprite and
        // catalog caches stay untouched.
        if (_unitTrs is null) return;
        // Records the unpatched sheet only on the first application.
        _retailPackSprites ??= _unitTrs;
        _unitTrs = sprites;
        ClearSpriteCache();
        _catalog.Clear();
        _assetImages.Clear();
        _representativeSprites = [];
        // The return values are discarded; the calls are made for their effect after
        // _representativeSprites was reset.
        foreach (var asset in _packDefinitions.Values)
            RepresentativeSpriteIndex(asset.Template, default, false);
        foreach (var asset in _independentAssets.Values)
            RepresentativeSpriteIndex(asset.Template, asset.Id, false);
    }
    private string PackAssetName(int id, string fallback) => _packDefinitions.TryGetValue(id, out var asset) ? asset.Name : fallback;
    private void AttachAssetPack(string path) => AttachAssetPackReplacing(path, null);

    /// <summary>
    /// I/O, malformed data and access errors yield an empty list; any other exception propagates.
    /// </summary>
    internal List<string> MapPackWarnings()
    {
        try
        {
            var warnings = CustomAssetPack.MapPackWarnings(
                AssetPackDependencies.ReadPacks(_customMapInfo?.AssetPacks).Select(p => p.Pack).ToList());
            var notice = AssetPackDependencies.LobbyDownloadNotice(_customMapInfo?.AssetPacks);
            if (notice != null) warnings.Add(notice);
            return warnings;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return []; }
    }

    private void AttachAssetPackReplacing(string path, IReadOnlySet<Guid>? replacePacks)
    {
        if (_currentMap is null || _currentMapKey is null)
            throw new InvalidOperationException("Open a map before attaching an asset pack.");
        var source = AssetPackReference.FromFile(path);
        // Drops any existing reference with the source's Id or listed in replacePacks, then
        // appends the source. For example, [A, B, C] with source B' and replace {C} becomes [A,
        // B'].
        var packs = (_customMapInfo?.AssetPacks ?? []).Where(p => p.Id != source.Id && replacePacks?.Contains(p.Id) != true).Append(source).ToList();
        var loaded = AssetPackDependencies.ReadPacks(packs);
        // Runs before any state is modified, so a refusal leaves the map untouched.
        AssetPackDependencies.RequireWritable(NativeFeatureGates.WriteTarget, packs);
        // Result is discarded; Single throws unless exactly one loaded pack carries the source's
        // Id.
        loaded.Single(p => p.Reference.Id == source.Id);
        var independent = Fix165.SharedIds ? Fix165.UniqueIndependent(loaded.Select(p => p.Pack)) :
            loaded.SelectMany(p => p.Pack.Assets).Where(a => a.Independent).ToDictionary(a => a.Id);
        // Stays empty unless SharedIds is set, which disables the two refusal loops below.
        var sharedIndependent = Fix165.SharedIds ? Fix165.SharedIndependent(loaded.Select(p => p.Pack)) : [];
        foreach (var instance in _customMapInfo?.AssetInstances ?? Enumerable.Empty<CustomMapFile.AssetInstance>())
            if (instance.Asset != Guid.Empty && sharedIndependent.TryGetValue(instance.Asset, out var owners))
                throw Fix165.SharedIdentityRefusal(instance.Asset, owners, false);
        foreach (var unit in (_customMapInfo?.TribeRules ?? []).SelectMany(t => t.Units))
            if (sharedIndependent.TryGetValue(unit.Asset, out var owners))
                throw Fix165.SharedIdentityRefusal(unit.Asset, owners, true);
        // Each placed asset must still exist with a template equal to the map byte at its offset;
        // a removed or re-templated asset aborts before anything changes.
        foreach (var instance in _customMapInfo?.AssetInstances ?? Enumerable.Empty<CustomMapFile.AssetInstance>())
        {
            if (instance.Asset == Guid.Empty) continue;
            if (!independent.TryGetValue(instance.Asset, out var updated) || updated.Template != _currentMap.OB[instance.Offset])
                throw new InvalidDataException("The updated pack removes or changes a placed asset. Restore its identity and behaviour family before reattaching.");
        }
        foreach (var unit in (_customMapInfo?.TribeRules ?? []).SelectMany(t => t.Units))
            if (!independent.TryGetValue(unit.Asset, out var updated) || updated.Template != unit.Template)
                throw new InvalidDataException("The updated pack removes or changes a tribe roster asset. Choose a compatible replacement in the tribe editor first.");
        // Keep a private, verified copy of the selected pack so the map keeps
        // resolving when the original file moves or is edited.
        var cacheDir = Path.Combine(Path.GetDirectoryName(SettingsPath)!, "AssetPacks");
        // Naming by lowercase SHA-256 lets packs with identical content share one cache file.
        var cached = Path.Combine(cacheDir, source.Sha256.ToLowerInvariant() + ".jwassets");
        // Refuses to write through a reparse point at the cache path.
        if (File.Exists(cached) && (File.GetAttributes(cached) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Cannot repair a redirected editor cache file: " + cached);
        // Copies only when the existing file is absent or its hash differs.
        if (!AssetPackDependencies.FileMatches(cached, source.Sha256))
            AssetPackDependencies.CopyVerified(source.SourcePath, cached, source.Sha256, source.Name);
        source.SourcePath = cached;
        var candidateFile = new CustomMapFile
        {
            SourceDirectory = _documentResourceDirectory,
            // Deep copy of the current manifest through a JSON round-trip.
            Info = _customMapInfo is null ? new() : JsonSerializer.Deserialize<CustomMapFile.Manifest>(
                JsonSerializer.Serialize(_customMapInfo))!,
        };
        // The editor data and pack records are written to the candidate copy, not the live
        // manifest.
        candidateFile.Info.Editor = JsonSerializer.SerializeToElement(_projectData);
        RestorePackSources(candidateFile.Info);
        CustomCampaignFile.RecordAuthoredAssetPack(candidateFile, source);
        // Packs that a merge or new identities replace are recorded as removed, as Remove from map does.
        if (replacePacks is not null) CustomCampaignFile.RecordCompatibilityPackReplacement(candidateFile, source.Id, replacePacks);
        // Reads the project back from the candidate, since the record calls may have altered it; a
        // missing value becomes a new ProjectData.
        var project = candidateFile.Info.Editor is { } editor ? JsonSerializer.Deserialize<ProjectData>(editor) : null;
        project ??= new();
        // Copies taken before ApplyPackResources replaces these dictionaries, so old and new
        // definitions can be compared.
        var oldIndependent = _independentAssets.ToDictionary(p => p.Key, p => p.Value);
        var oldGlobalOutputs = _packDefinitions.ToDictionary(p => p.Key, p => p.Value);
        // Captures each active start's construction output under the old assets, for comparison
        // after the packs change.
        var initialStarts = MapStartLocations.Active(_currentMap).ToDictionary(o => o, o =>
            ConstructorOutput(InstanceAsset(o), oldIndependent));
        var refreshInspector = CaptureInspectorRefresh();

        // Snapshot is taken before the manifest and map bytes are changed.
        RecordUndoSnapshot(_currentMapKey);
        RememberPackSources(packs);
        _customMapInfo ??= new();
        _customMapInfo.AssetPacks = packs;
        // Raises the version to at least 2 and derives the rules from the resulting version.
        _customMapInfo.Version = Math.Max(_customMapInfo.Version, 2);
        _customMapInfo.Rules = CustomMapFile.RulesFor(_customMapInfo.Version);
        _customMapInfo.Editor = candidateFile.Info.Editor;
        _projectData = project;
        // Edits go to a clone, which is stored in _obOverrides only after every instance passes
        // the recheck below.
        var ob = (byte[])_currentMap.OB.Clone();
        ApplyPackResources(loaded.Select(p => p.Pack).ToArray());
        RebaseGlobalPackChanges(ob, oldGlobalOutputs);
        // Placed independent assets must still resolve; their stats are rebased
        // from the old definition to the new one.
        foreach (var instance in (_customMapInfo.AssetInstances ?? []).ToArray())
        {
            if (instance.Asset == Guid.Empty) continue;
            // Repeats the earlier check against the assets now actually applied.
            if (!_independentAssets.TryGetValue(instance.Asset, out var repl) || repl.Template != ob[instance.Offset])
                throw new InvalidDataException("The updated pack removes or changes a placed asset. Restore its identity and behaviour family before reattaching.");
            // Missing stats fall back to the template's original stats on either side, so an asset
            // that gained or lost custom stats is rebased against the defaults.
            RebaseAssetStats(ob, instance.Offset,
                oldIndependent.GetValueOrDefault(instance.Asset)?.Stats ?? OriginalAssetStats(repl.Template),
                repl.Stats ?? OriginalAssetStats(repl.Template));
        }
        // The pack may change a start's construction output without changing
        // its identity; reapply the output where it differs.
        foreach (var offset in MapStartLocations.Active(_currentMap))
        {
            var oldOutput = initialStarts[offset];
            var newOutput = ConstructorOutput(InstanceAsset(offset), _independentAssets);
            // Only starts whose output changed are rewritten, which leaves other starts' bytes
            // untouched.
            if (oldOutput != newOutput) ApplyConstructorOutput(ob, offset, InstanceAsset(offset));
        }
        _obOverrides[_currentMapKey] = ob;
        RenderMap();
        refreshInspector();
        UpdateDocumentStatus();
    }

    /// Rebases the stats of start locations without a placed asset whose
    /// template's pack definition changed.
    private void RebaseGlobalPackChanges(byte[] ob, IReadOnlyDictionary<int, CustomAssetPack.Definition> previous,
        IReadOnlySet<int>? excluded = null)
    {
        // Skips excluded starts, starts with an instance record or asset id, and templates that no
        // pack defined before or after.
        foreach (var s in MapStartLocations.Active(_currentMap!))
        {
            var template = ob[s];
            if (excluded?.Contains(s) == true || _customMapInfo?.AssetInstances?.Any(i => i.Offset == s) == true ||
                InstanceAsset(s) != Guid.Empty || (!previous.ContainsKey(template) && !_packDefinitions.ContainsKey(template)))
                continue;
            // For example, if template 12 had stats S1 in a pack and is now undefined, newStats
            // falls back to the original stats and the start is rebased from S1 to those.
            var oldStats = previous.GetValueOrDefault(template)?.Stats ?? OriginalAssetStats(template);
            var newStats = _packDefinitions.GetValueOrDefault(template)?.Stats ?? OriginalAssetStats(template);
            // Identical stat sequences need no rewrite.
            if (!oldStats.SequenceEqual(newStats)) RebaseAssetStats(ob, s, oldStats, newStats);
        }
    }
}
