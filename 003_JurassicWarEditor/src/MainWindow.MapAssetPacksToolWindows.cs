/*
 * Manages the asset packs attached to the current map from the editor's main window. A dialog
 * lists the packs of the draft in memory, and its buttons add, remove, re-identify, merge or
 * create packs, refreshing the list after each change. Removing a pack first rejects removal while
 * a tribe roster uses its assets. It then takes an undo snapshot, loads the remaining packs'
 * resources and rewrites a clone of the map's OB bytes so that objects which used the pack fall
 * back to original stats. Giving new identities saves a copy of a pack whose shared Guids are
 * replaced, attaches it in place of the original and repoints trigger boxes and events to it. The
 * rest toggles HD density, opens the other tool windows and looks up original stats from the
 * game's combat catalog, with a per-template cache.
 */
using JurassicWar.Core;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using JurassicWar.Editor.Graphics;
using JurassicWar.Editor.Models;
using JurassicWar.Render;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using SearchOption = System.IO.SearchOption;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private void RemoveAssetPack(AssetPackReference reference)
    {
        // Does nothing without an open map or when the reference is not among the attached packs,
        // so a stale list entry cannot remove anything.
        if (_currentMap is null || _currentMapKey is null
            || _customMapInfo?.AssetPacks?.Contains(reference) != true) return;
        // Reading a single reference yields exactly one pack; its asset Ids are the identities
        // that disappear with it.
        var removing = AssetPackDependencies.ReadPacks([reference])
            .Single().Pack.Assets.Select(asset => asset.Id).ToHashSet();
        // A roster unit pointing at one of these identities would lose its asset, so the removal
        // is refused before any state is touched.
        if ((_customMapInfo.TribeRules ?? []).SelectMany(tribe => tribe.Units)
            .Any(unit => removing.Contains(unit.Asset)))
        {
            throw new InvalidDataException("This pack supplies a tribe roster. Choose original or another variant in the tribe editor before removing it.");
        }
        var remaining = AssetPackDependencies.ReadPacks(
            [.. _customMapInfo.AssetPacks!.Where(p => p != reference)])
            .Select(p => p.Pack).ToArray();
        // The removal record is applied to a throwaway file wrapping a serialized copy of the
        // project data, so the live _projectData is only replaced later, together with the other
        // state. A missing editor element or a null deserialization yields an empty ProjectData.
        var trial = new CustomMapFile
        {
            Info = new() { Editor = JsonSerializer.SerializeToElement(_projectData) }
        };
        CustomCampaignFile.RecordRemovedAssetPack(trial, reference.Id);
        var projectData = trial.Info.Editor is { } saved
            ? JsonSerializer.Deserialize<ProjectData>(saved) ?? new()
            : new ProjectData();
        // Copies of the definitions and independent assets are taken before ApplyPackResources
        // replaces them, because the stat rebase below needs the values they had while the pack
        // was attached.
        var originalByDefinition = _packDefinitions.ToDictionary(p => p.Key, p => p.Value);
        var originalIndependentAssets = _independentAssets.ToDictionary(
            p => p.Key, p => p.Value);
        // Maps each active object index to its asset, for objects whose asset came from the
        // removed pack. This is captured before AssetInstances is pruned, while InstanceAsset
        // still reports the pack asset.
        var previouslyAttachedAssets = MapStartLocations.Active(_currentMap)
            .Where(o => removing.Contains(InstanceAsset(o)))
            .ToDictionary(o => o, InstanceAsset);
        var restoreInspector = CaptureInspectorRefresh();
        // The clone is the working copy: each object's old template byte is read from it before
        // that object is rewritten, and it becomes the map's OB override at the end.
        var previousOb = (byte[])_currentMap.OB.Clone();
        // The snapshot is taken before any mutation so that undo restores the map with the pack
        // still attached.
        RecordUndoSnapshot(_currentMapKey);
        _customMapInfo.AssetPacks!.Remove(reference);
        ApplyPackResources(remaining);
        _customMapInfo.Editor = trial.Info.Editor;
        _projectData = projectData;
        // Removing a pack instantiates every use of its assets as an original,
        // never a missing or purple object.
        _customMapInfo.AssetInstances?.RemoveAll(i =>
            i.Asset != Guid.Empty && !_independentAssets.ContainsKey(i.Asset));
        RebaseGlobalPackChanges(previousOb, originalByDefinition,
            previouslyAttachedAssets.Keys.ToHashSet());
        foreach (var item in previouslyAttachedAssets)
        {
            var oldTemplate = previousOb[item.Key];
            // Prefers the stats stored on the original independent asset, then the catalog stats
            // of the old template. For example, an object at index 40 with template byte 7 and no
            // stored stats uses OriginalAssetStats(7).
            var baseStats = previouslyAttachedAssets.TryGetValue(item.Key, out var asset)
                && originalIndependentAssets.TryGetValue(asset, out var original)
                ? original.Stats ?? OriginalAssetStats(oldTemplate)
                : OriginalAssetStats(oldTemplate);
            // The stored base comes from the old template byte and the byte after it, both read
            // before this object is rewritten.
            var storedBase = StoredAssetBase(
                oldTemplate, previousOb[item.Key + 1], item.Key);
            RebaseAssetStats(previousOb, item.Key, baseStats, storedBase);
            // The instance is gone by now, so these calls run with whatever InstanceAsset now
            // reports for the index.
            ApplyConstructorOutput(previousOb, item.Key, InstanceAsset(item.Key));
            InitializeWildlifeFood(previousOb, item.Key, InstanceAsset(item.Key));
        }
        // The override replaces the map's bytes only after every object has been rebased, and the
        // render and inspector refresh run only after that.
        _obOverrides[_currentMapKey] = previousOb;
        RenderMap();
        restoreInspector();
        UpdateDocumentStatus();
    }
    private void MapAssetPacks_Click(object sender, RoutedEventArgs e)
    {
        if (_currentMap is null) return;
        var dialog = new Window { Owner = this, Title = "Map asset packs",
            Background = new SolidColorBrush(Color.FromRgb(16, 25, 22)),
            Foreground = Brushes.WhiteSmoke, Width = 760, Height = 440,
            MinWidth = 560, MinHeight = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new Thickness(16) }; dialog.Content = panel;
        // The note starts with the pack limits for the current write target, and Refresh appends
        // the current pack warnings to it.
        var note = new TextBlock { Text = Fix166Assets.MapPackLimitsNote(NativeFeatureGates.WriteTarget),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(note, Dock.Top); panel.Children.Add(note);
        var buttons = new WrapPanel();
        DockPanel.SetDock(buttons, Dock.Bottom); panel.Children.Add(buttons);
        var list = new ListBox { DisplayMemberPath = nameof(AssetPackReference.Name) }; panel.Children.Add(list);
        // Holds the note without the pack warnings, so each Refresh rebuilds the text instead
        // of appending them again.
        var baseNote = note.Text;
        // Every button made by this helper shows any exception from its action as a warning box
        // owned by the dialog, so a failing add or remove leaves the dialog open.
        Button Add(string text, Action action) { var b = new Button { Content = text,
            Margin = new Thickness(0, 8, 8, 0) }; b.Click += (_, _) => { try { action(); } catch (Exception exception) {
                MessageBox.Show(dialog, exception.Message, "Asset packs", MessageBoxButton.OK, MessageBoxImage.Warning); } };
            buttons.Children.Add(b); return b; }
        void Refresh()
        {
            // The list describes the draft in memory, not the last saved file.
            // The items are rebuilt on every refresh, so the selection is carried over by Id.
            var selected = (list.SelectedItem as AssetPackReference)?.Id;
            list.Items.Clear();
            var entries = _customMapInfo?.AssetPacks ?? [];
            foreach (var entry in entries)
            {
                // Copies are listed instead of the map's own references, so the list never holds
                // the live objects. Buttons therefore look the live reference up again by Id.
                var item = new AssetPackReference { Id = entry.Id, Name = entry.Name, Sha256 = entry.Sha256,
                    SourcePath = entry.SourcePath, SaveVersion = entry.SaveVersion };
                list.Items.Add(item);
                if (item.Id == selected) list.SelectedItem = item;
            }
            // One line per warning is appended to the stored base text, so repeated refreshes
            // never stack warnings.
            note.Text = baseNote + string.Concat(MapPackWarnings().Select(w => "\n" + w));
        }
        Add("Add pack…", () => { if (new OpenFileDialog { Filter = "Custom asset pack|*.jwassets", Title = "Add an attached asset pack" }
            is { } d && d.ShowDialog(dialog) == true) { AttachAssetPack(d.FileName); Refresh(); } });
        // Single throws if the Id is no longer attached, and the Add wrapper shows that as a
        // warning.
        Add("Remove from map", () => { if (list.SelectedItem is AssetPackReference entry)
            { RemoveAssetPack(
                _customMapInfo!.AssetPacks!.Single(p => p.Id == entry.Id)); Refresh(); } });
        if (Fix166Assets.MergeShared)
        {
            Add("Give new identities…", () =>
            {
                if (list.SelectedItem is not AssetPackReference entry) return;
                // A null result means the save dialog was dismissed and nothing changed. Any text
                // means a copy was attached, so the list is refreshed before the message is shown.
                switch (GiveNewIdentities(_customMapInfo!.AssetPacks!.Single(p => p.Id == entry.Id), dialog))
                {
                    case null: return;                          // dismissed
                    case { } message:
                        Refresh();
                        MessageBox.Show(dialog, message, "Asset pack");
                        return;
                }
            });
        }
        // Built by hand instead of through Add, because the merge has its own error message and
        // cancellation. The merge is Core's (AssetPackMerger.Merge over the attached packs, saved
        // as a new file that replaces them); closing the dialog cancels a merge in progress.
        var merge = new Button { Content = "Merge attached packs…", Margin = new Thickness(0, 8, 8, 0) };
        // The scope holds what the merge needs: the owner, note, dialog, button panel and refresh
        // callback. The Closed handler cancels through the scope's cancellation source when one
        // exists.
        var mergeScope = new AssetPacksDialogScope { owner = this, note = note, dialog = dialog, panel = buttons, refresh = Refresh };
        dialog.Closed += (_, _) => mergeScope.mergeCancellation?.Cancel();
        merge.Click += (_, _) => mergeScope.MergeAttachedPacks();
        buttons.Children.Add(merge);
        Add("Create assets…", () => {
            // usedSlots counts the assets of the attached packs; when a pack cannot be read the
            // asset editor gets null.
            int? usedSlots = null;
            if (_customMapInfo?.AssetPacks is { Count: > 0 } attachedPacks)
                try { usedSlots = AssetPackDependencies.ReadPacks(attachedPacks).Sum(p => p.Pack.Assets.Count); }
                catch (Exception ex) when (ex is IOException or InvalidDataException) { }
            new AssetEditorWindow(_unitTrs!, _pal, _gameDataDirectory, null, null, null, _projectData,
                null, null, usedSlots) { Owner = dialog, AssetPacks = true }.ShowDialog();
        });
        Refresh();
        dialog.ShowDialog();
    }
    /// <summary>
    /// At most 12 conflicts are listed; for example, 15 conflicts give 12 bullet lines followed by
    /// a line holding only "…".
    /// </summary>
    private static string SharedMergeQuestion(
        AssetPackMerger.SharedIdentityConflict conflict) =>
        "These attached packs carry the same asset identity with different content:\n" +
        string.Join("\n", conflict.Conflicts.Take(12).Select(c =>
            string.Format(CultureInfo.InvariantCulture,
                "• \"{0}\": \"{1}\" / \"{2}\"", c.Item2, c.Item3, c.Item4))) +
        (conflict.Conflicts.Count > 12 ? "\n…" : "") +
        "\n\nYes keeps the copy of the first pack, No keeps the copy of the second pack, Cancel merges nothing. Placed units and rosters cannot use a shared identity, so only scripted events and the look of that asset change.";
    /// <summary>
    /// Stamps out a copy of an attached pack whose identities shared with
    /// another attached pack are replaced by new ones, saves it and attaches
    /// it in place of the original. Trigger boxes and their events that used
    /// the original follow the copy to its new identities.
    /// </summary>
    /// <returns>The user-facing result text, or <see langword="null"/> when
    /// the dialog was dismissed.</returns>
    internal string? GiveNewIdentities(AssetPackReference reference,
        Window owner, string? destination = null)
    {
        // Returns null, like a dismissed dialog, when the map has no pack list.
        if (_customMapInfo?.AssetPacks is null) return null;
        var packs = AssetPackDependencies.ReadPacks(_customMapInfo.AssetPacks).ToArray();
        var pack = packs.Single(p => p.Reference.Id == reference.Id).Pack;
        // Identities shared with another ATTACHED pack; a file may repeat an
        // identifier it still defines once.
        var others = packs.Where(p => p.Reference.Id != reference.Id)
            .SelectMany(p => p.Pack.Assets)
            .Select(a => a.Id).ToHashSet();
        // Distinct keeps one entry per identity. For example, a pack listing A, B, A beside
        // another pack holding A gives a single change, A.
        var changed = pack.Assets.Select(a => a.Id)
            .Where(others.Contains).Distinct().ToList();
        // A pack sharing nothing with the other attached packs is refused with an error instead of
        // producing an identical copy.
        if (changed.Count == 0)
            throw new InvalidDataException(string.Format(
                CultureInfo.InvariantCulture, GiveNewIdentitiesNone, pack.Name));
        if (destination is null)
        {
            // The suggested file name is the trimmed pack name with invalid file-name characters
            // replaced by '_', or "Pack" when the name is blank.
            var safe = string.Concat((pack.Name.Trim().Length == 0 ? "Pack" : pack.Name.Trim())
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var dialog = new SaveFileDialog
            {
                Filter = "Custom asset pack|*.jwassets",
                DefaultExt = ".jwassets",
                FileName = safe + " (new identities).jwassets",
                Title = "Save the copy with new identities"
            };
            if (dialog.ShowDialog(owner) != true) return null;
            destination = dialog.FileName;
        }
        // An existing file is never overwritten, whether it was chosen in the dialog or passed in
        // as the destination.
        if (File.Exists(destination))
            throw new InvalidDataException(GiveNewIdentitiesExists);
        // The snapshot is edited, not the pack that was read, so the original file and its data
        // stay as they were.
        var copy = AssetPackDraft.Snapshot(pack);
        // Each shared identity gets a fresh one; the copy's own references to
        // it, an asset's product and a sound's asset, follow.
        var replaced = changed.ToDictionary(old => old, _ => Guid.NewGuid());
        foreach (var asset in copy.Assets)
        {
            if (replaced.TryGetValue(asset.Id, out var id)) asset.Id = id;
            if (asset.Produces is { } produced
                && replaced.TryGetValue(produced, out var newProduced))
                asset.Produces = newProduced;
        }
        foreach (var sound in copy.Sounds)
            if (sound.Asset is { } attached
                && replaced.TryGetValue(attached, out var newAttached))
                sound.Asset = newAttached;
        // The file is written before it is attached, because the attach works from the saved path.
        copy.SaveStreamed(destination);
        // Replaces the original in the map's own list.
        AttachAssetPackReplacing(destination, new HashSet<Guid> { reference.Id });
        // Triggers that pointed at the original pack now point at the copy's Id, and their
        // variants take the new identities.
        RepointEventAssets(new HashSet<Guid> { reference.Id }, copy.Id, replaced);
        return string.Format(CultureInfo.InvariantCulture, GiveNewIdentitiesDone,
            changed.Count, pack.Name, Path.GetFileName(destination));
    }
    internal bool HdCustomDensity2
    {
        get => _hdCustomDensity2;
        set
        {
            // Setting the same value is a no-op; a real change drops cached HD art and redraws the
            // viewport when a map is open.
            if (_hdCustomDensity2 == value) return;
            _hdCustomDensity2 = value;
            ClearHdCache();
            if (_currentMap is not null) RenderViewport();
        }
    }
    private void EnsureHdDensityMenu()
    {
        // Builds the menu at most once, and only when asset tools are enabled: an existing context
        // menu on the toggle stops a second build.
        if (!Fix166Assets.AssetTools || HdArtToggle is null
            || HdArtToggle.ContextMenu is not null) return;
        var item = new MenuItem
        {
            Header = HdDensity2Label, IsCheckable = true,
            ToolTip = HdDensity2Tip
        };
        item.Click += (_, _) => HdCustomDensity2 = item.IsChecked;
        HdArtToggle.ContextMenu = new() { Items = { item } };
    }
    // Points trigger boxes and their events that used one of the given packs
    // to the new pack, and renames their asset variants where a new identity
    // is given. Returns how many references changed.
    private int RepointEventAssets(IReadOnlySet<Guid> fromPacks, Guid toPack,
        IReadOnlyDictionary<Guid, Guid>? renamed)
    {
        static bool NonEmpty(Guid pack) => pack != Guid.Empty;
        int changed = 0;
        // Repoints one pack and variant pair through its accessors. An empty pack or one outside
        // fromPacks is left alone; otherwise the pack always changes, while the variant changes
        // only when renamed maps it.
        void Fix(Func<Guid> pack, Action<Guid> setPack,
            Func<Guid> variant, Action<Guid> setVariant)
        {
            if (!NonEmpty(pack()) || !fromPacks.Contains(pack())) return;
            setPack(toPack);
            if (renamed is not null && renamed.TryGetValue(variant(),
                    out var renamed_variant))
                setVariant(renamed_variant);
            // Counts repointed references, not renamed variants. For example, a box on a matching
            // pack with two matching events returns 3.
            changed++;
        }
        foreach (var box in _customMapInfo?.Triggers ?? [])
        {
            Fix(() => box.AssetPack, value => box.AssetPack = value,
                () => box.AssetVariant, value => box.AssetVariant = value);
            foreach (var ev in box.Events)
                Fix(() => ev.AssetPack, value => ev.AssetPack = value,
                    () => ev.AssetVariant, value => ev.AssetVariant = value);
        }
        return changed;
    }
    private void OpenUnitCreator_Click(object sender, RoutedEventArgs e)
    {
        if (_unitTrs is null || _pal is null)
        {
            MessageBox.Show(this, "Create or open a map to load the original game asset library.",
                "Jurassic War Editor", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        // The JSON round trip gives the window a deep copy, so edits reach _projectData only
        // through the save callback.
        var draft = JsonSerializer.Deserialize<ProjectData>(
            JsonSerializer.Serialize(_projectData))!;
        var window = new UnitCreatorWindow(_pal, _unitTrs, null, draft, () =>
        {
            // The undo snapshot precedes the replacement, and the draft is copied again so that
            // later edits in the still-open window do not leak into the saved data.
            if (_currentMapKey is not null) RecordUndoSnapshot(_currentMapKey);
            _projectData = JsonSerializer.Deserialize<ProjectData>(
                JsonSerializer.Serialize(draft))!;
            SaveProjectData();
            UpdateDocumentStatus();
        }) { Owner = this };
        SuppressAssetReplacementControls(window);
        window.ShowDialog();
    }
    private async void OpenSounds_Click(object sender, RoutedEventArgs e)
    {
        // The catch shows load failures in a message box instead of letting them escape this async
        // void handler.
        try
        {
            // When EnsureGameAssets returns true, the game data directory is treated as set, hence
            // the null-forgiving operator.
            if (!await EnsureGameAssets()) return;
            var window = new SoundsWindow(_gameDataDirectory!) { Owner = this };
            ConfigureReferenceAudio(window);
            SuppressAssetReplacementControls(window);
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cannot open audio library");
        }
    }
    private async void OpenMainMenu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await EnsureGameAssets()) return;
            new RetailMenuArtWindow(new(_gameDataDirectory!)) { Owner = this }.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cannot open retail menu art");
        }
    }
    private void OpenGuides_Click(object sender, RoutedEventArgs e)
        => new GuidesWindow { Owner = this }.Show();
    private void OpenAbout_Click(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.Show();
    private int[] OriginalAssetStats(int template)
    {
        // Only catalog rows are cached; the BaseStats fallback is computed again on every call.
        if (_originalAssetStats.TryGetValue(template, out var cached)) return cached;
        if (!string.IsNullOrEmpty(_gameDataDirectory))
        {
            var combat = new CombatCatalog(Path.Combine(_gameDataDirectory, "PWAR.EXE"));
            // A template without its verified row (the shipped tables hold none) falls back below.
            var row = combat.Rows("entities").FirstOrDefault(r => CombatCatalog.Number(r, "id") == template);
            if (row.ValueKind == JsonValueKind.Object)
                return _originalAssetStats[template] = new[] { "hp", "mp_initial", "mp_max", "op", "dp", "vp" }
                    .Select(key => CombatCatalog.Number(row, key)).ToArray();
        }
        return BaseStats.Ordered(template);
    }
}
