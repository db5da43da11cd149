/*
 * Adds a pointer readout and a tile grid to the map view, and writes recovery copies of unsaved
 * map, campaign and window draft work. Pointer moves reach PointerReadout166 through
 * UpdatePointerReadout166. The readout gives the distance and walking steps from the last clicked
 * tile, and WalkingSteps166 caches the walking-step grid for each anchor and document revision.
 * Timed recovery runs one background write per kind, guarded by a running flag and a generation
 * number. EmergencyRecoverySave writes in place and can reuse a copy whose fingerprint still
 * matches. Every capture step shares _emergencyRecoveryIncomplete, which any step can set on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private void InitializeMapReadout166()
    {
        // The readout is only created when the status text sits in a DockPanel. Otherwise
        // _readoutText166 stays null, UpdatePointerReadout166 returns at once, and the Grid hotkey
        // below is never registered.
        if (StudioStatus?.Parent is not System.Windows.Controls.DockPanel panel) return;
        _readoutText166 = new System.Windows.Controls.TextBlock
        {
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 184, 156)),
            Margin = new System.Windows.Thickness(16, 0, 0, 0),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            MaxWidth = 720,
            ToolTip = "The tile under the pointer, and the distance from the last clicked tile (View > Pointer readout)."
        };
        System.Windows.Controls.DockPanel.SetDock(_readoutText166, System.Windows.Controls.Dock.Right);
        // DockPanel lays out children in order, so the readout goes in as the second child, or the
        // first when the panel is empty, and is docked to the right.
        panel.Children.Insert(Math.Min(1, panel.Children.Count), _readoutText166);
        RegisterHotkeyCommand166("Grid", () => SetGridVisible166(!_gridVisible166));
    }

    internal void SetGridVisible166(bool visible)
    {
        _gridVisible166 = visible;
        if (_gridLayer166 is not null)
        {
            _gridLayer166.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            _gridLayer166.InvalidateVisual();
        }
        // The menu tick is kept in step with the state. A missing "Grid" entry is simply skipped.
        if (MapFeatureMenu166.TryGetValue("Grid", out var item)) item.IsChecked = visible;
        SaveViewChoice167();
    }

    private void SaveViewChoice167()
    {
        // View choices are written to the tool settings only while this switch is on.
        if (Fix167Map.SaveViewChoices) SaveMapToolSettings166();
    }

    internal void SetGridSpacing166(int every)
    {
        // The spacing is kept between 1 and 16.
        _gridSpacing166 = Math.Clamp(every, 1, 16);
        // DrawGrid166 reads the spacing each time it renders, so a redraw is enough to apply it.
        // For example, SetGridSpacing166(0) stores 1.
        _gridLayer166?.InvalidateVisual();
        SaveViewChoice167();
    }

    internal void SetReadoutVisible166(bool visible)
    {
        _readoutVisible166 = visible;
        if (_readoutText166 is not null)
        {
            _readoutText166.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        if (MapFeatureMenu166.TryGetValue("Readout", out var item)) item.IsChecked = visible;
        SaveViewChoice167();
    }

    // A different measuring point invalidates the readout and the cached walking routes.
    private void RulerAnchorChanged166()
    {
        // With the key null, the next WalkingSteps166 call rebuilds its grid. With the tile null,
        // the next UpdatePointerReadout166 call rebuilds the text even when the pointer is still
        // on the same tile.
        _stepsKey166 = null;
        _readoutTile166 = null;
    }

    // The pointer moves dozens of times a second, but the text is only rebuilt when the tile changes.
    private void UpdatePointerReadout166((int X, int Y)? tile)
    {
        if (_readoutText166 is null || !_readoutVisible166) return;
        // Nullable tuple equality also matches null with null, so leaving the map repeatedly does
        // not clear the text each time.
        if (tile == _readoutTile166) return;
        _readoutTile166 = tile;
        _readoutText166.Text = tile is { } t && _currentMap is not null ? PointerReadout166(t.X, t.Y) : "";
    }

    internal string PointerReadout166(int x, int y)
    {
        var m = _currentMap;
        // Coordinates outside the map, or no map at all, give an empty string.
        if (m is null || x < 0 || y < 0 || x >= m.Width || y >= m.Height) return "";

        var bg = m.GetBg(x, y);
        var tile = bg & BaseTileIdMask;
        var tilesetId = m.TilesetId;
        // The parts are later joined with " · ", so only the text before the first " · " of the
        // terrain group is kept.
        var parts = new List<string>
        {
            $"X {x}",
            $"Y {y}",
            MapGenerator.TerrainAssetGroup(tilesetId, tile).Split(" · ")[0],
            $"tile {tile}"
        };

        // Passability is asked of the game's own rules. A tileset the game rules do not cover says so
        // in words rather than guessing, so the readout stays trustworthy for verified tilesets.
        string move;
        // The checks run in order. Unwalkable terrain reads "blocked". Walkable terrain with any
        // UpperNonFlipMask bit set reads "scenery blocks walking". An InvalidOperationException
        // from the rules turns into "movement unknown" instead of breaking the readout.
        try { move = !TerrainRules().Walkable(tilesetId, (ushort)tile) ? "blocked"
                   : (bg & UpperNonFlipMask) != 0 ? "scenery blocks walking" : "walkable"; }
        catch (InvalidOperationException) { move = "movement unknown"; }
        parts.Add(move);

        // Bits 11 to 15 of the background value form a five-bit number from 0 to 31, and 0 adds no
        // label.
        var tree = (bg >> 11) & 31;
        if (tree != 0) parts.Add(TreeLabels.Get(tree));

        // Item records are read as id at o, x at o+1 and y at o+2. Only the first item on the tile
        // is named.
        foreach (var o in MapGround166.ItemOffsets(m))
        {
            if (m.OI[o + 1] == x && m.OI[o + 2] == y) { parts.Add(GameNames.GetItemLabel(m.OI[o])); break; }
        }

        // Unit pixel positions become tiles by dividing by 32 (Xpx 70 gives tile 2). The first
        // spawnable unit whose footprint covers the tile is named.
        var prisoner = _currentUnitEntries.FirstOrDefault(u => IsSpawnable(u)
            && MapStartLocations.Footprint(u.Id, new MapPoint(u.Xpx / 32, u.Ypx / 32))
                .Contains(new MapPoint(x, y)));
        // Ids 14 to 25 are shown without a tribe. Other units show their tribe counted from 1, so
        // Tribe 0 reads "tribe 1".
        if (prisoner is not null)
            parts.Add(prisoner.Id is >= 14 and <= 25 ? EntityName(prisoner.Id) : $"{EntityName(prisoner.Id)} (tribe {prisoner.Tribe + 1})");

        // Distance parts appear only after a click and only when the pointer is on a different
        // tile.
        if (_lastClickTile166 is { } a && (a.X != x || a.Y != y))
        {
            // The distance counts diagonal steps as one. From 2,3 to 5,9 it is max(3, 6) = 6
            // tiles.
            parts.Add($"{Math.Max(Math.Abs(a.X - x), Math.Abs(a.Y - y))} tiles from {a.X},{a.Y}");
            var steps = WalkingSteps166(a.X, a.Y, x, y);
            parts.Add(steps >= 0 ? $"walk {steps} steps" : "no walking route");
        }
        return string.Join(" · ", parts);
    }

    // Distance a walking character needs, shortest route. -1 when there is no walking route.
    internal int WalkingSteps166(int ax, int ay, int x, int y)
    {
        // Without a map there is no route, so the result is -1.
        if (_currentMap is not { } m) return -1;
        // The cached routes also depend on passability, which depends on terrain and scenery.
        var key = (ax, ay, _mapEditRevision, _mapDocumentGeneration);
        // The whole step grid from the anchor is computed once per key. The key holds the anchor,
        // the edit revision and the document generation, so an edit or a new document forces a
        // rebuild. If the computation throws, the key is not stored and the next call tries again.
        if (_stepsKey166 != key || _steps166 is null)
        {
            try { _steps166 = MapGround166.WalkingSteps(TerrainRules(), m, ax, ay); _stepsKey166 = key; }
            catch (InvalidOperationException) { return -1; }
        }
        // The grid is row-major. On a map 64 wide, tile 3,2 is index 131. An index outside the
        // array gives -1.
        var index = y * m.Width + x;
        return index >= 0 && index < _steps166.Length ? _steps166[index] : -1;
    }

    internal void DrawGrid166(DrawingContext dc, FrameworkElement layer)
    {
        var m = _currentMap;
        if (!_gridVisible166 || m is null || MapImage is null || !MapImage.IsVisible) return;
        Point origin, unit;
        try
        {
            // Tile size in layer pixels is the distance between map pixels 0,0 and 32,32 after
            // translation. TranslatePoint throws InvalidOperationException when the two elements
            // share no visual ancestor, and then nothing is drawn.
            origin = MapImage.TranslatePoint(new Point(0, 0), layer);
            unit = MapImage.TranslatePoint(new Point(32, 32), layer);
        }
        catch (InvalidOperationException) { return; }
        var tilePx = unit.X - origin.X;
        // Below half a layer pixel per tile, no grid is drawn.
        if (tilePx <= 0.5) return;

        // Lines stay at least 4 px apart, so the grid never fills the view at small zooms.
        var every = _gridSpacing166;
        if (tilePx * every < 4) every = (int)Math.Ceiling(4 / tilePx);

        var width = layer.ActualWidth;
        var height = layer.ActualHeight;
        // Only the columns and rows that fall inside the layer are visited. For example, origin.X
        // -100 at 10 px per tile starts at column 10. Both ranges are also clamped to the map
        // size.
        var firstColumn = Math.Max(0, (int)Math.Floor(-origin.X / tilePx));
        var lastColumn = Math.Min(m.Width, (int)Math.Ceiling((width - origin.X) / tilePx));
        var firstRow = Math.Max(0, (int)Math.Floor(-origin.Y / tilePx));
        var lastRow = Math.Min(m.Height, (int)Math.Ceiling((height - origin.Y) / tilePx));
        // Line ends are clipped to the overlap of the map and the layer, so lines never run past
        // the map edge.
        var top = Math.Max(0, origin.Y);
        var bottom = Math.Min(height, origin.Y + m.Height * tilePx);
        var left = Math.Max(0, origin.X);
        var right = Math.Min(width, origin.X + m.Width * tilePx);

        // The start is rounded down to a multiple of the spacing, so lines stay fixed to map tiles
        // while scrolling. For example, first column 10 with spacing 4 starts at column 8.
        for (var column = firstColumn - (firstColumn % every); column <= lastColumn; column += every)
        {
            if (column < 0) continue;
            // Rounding and adding 0.5 centres a one-pixel line on a device pixel, which keeps it
            // sharp instead of blurred over two pixels.
            var x = Math.Round(origin.X + column * tilePx) + 0.5;
            // A heavier line every 256 px stays visible on terrain at every zoom.
            dc.DrawLine(column % 8 == 0 ? GridMajorPen : GridMinorPen,
                new Point(x, top), new Point(x, bottom));
        }
        for (var row = firstRow - (firstRow % every); row <= lastRow; row += every)
        {
            if (row < 0) continue;
            var y = Math.Round(origin.Y + row * tilePx) + 0.5;
            // Rows follow the same rule as columns. The heavier pen falls on rows that are
            // multiples of 8.
            dc.DrawLine(row % 8 == 0 ? GridMajorPen : GridMinorPen,
                new Point(left, y), new Point(right, y));
        }

        // The map centre is marked.
        var centreX = origin.X + m.Width * tilePx / 2;
        var centreY = origin.Y + m.Height * tilePx / 2;
        // The centre lines use the same clipped extents as the grid, so they stay inside the
        // visible map.
        dc.DrawLine(GridCentrePen, new Point(centreX, top), new Point(centreX, bottom));
        dc.DrawLine(GridCentrePen, new Point(left, centreY), new Point(right, centreY));
    }

    /// <summary>
    /// A frozen WPF pen cannot be changed afterwards, so it can be shared by every draw call
    /// without change tracking.
    /// </summary>
    private static System.Windows.Media.Pen FrozenPen(System.Windows.Media.Color c, double t)
    { var p = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(c), t); p.Freeze(); return p; }

    private void RetainRecoverySources(IEnumerable<string> sources)
    {
        // Blank paths are skipped and duplicates are compared ignoring case. A path that already
        // holds a pin is left alone, so each source holds exactly one pin.
        foreach (var source in sources.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (_recoverySourcePins.ContainsKey(source)) continue;
            // Each source gets its own pin, so it can be kept and disposed by path.
            _recoverySourcePins.Add(source, RecoveryAssetStore.PinSources([source]));
        }
    }

    private void ReleaseRecoverySources()
    {
        // Every pin is disposed before the dictionary is cleared, and nothing stays pinned
        // afterwards.
        foreach (var pin in _recoverySourcePins.Values) pin.Dispose();
        _recoverySourcePins.Clear();
    }

    private void RecoveryWorkerFailed167(string text, Exception ex)
    {
        // Every failure is counted and warned about, but the log only gets an entry when the
        // exception type and message differ from the last logged failure. Repeated identical
        // failures write one entry.
        RecoveryWorkerFailures167++;
        WorkspaceStorageWarning(text, ex);
        var failure = ex.GetType().FullName + ": " + ex.Message;
        if (failure == _lastRecoveryWorkerFailure167) return;
        _lastRecoveryWorkerFailure167 = failure;
        CrashSafety.WriteLog("The timed recovery copy failed", ex);
    }

    private void BeginCampaignRecovery(CampaignRecoveryFile snapshot, string fingerprint)
    {
        // Only one campaign write runs at a time. A request made while one is running is dropped,
        // not queued. The generation is captured now so a reset during the write can be detected.
        if (_campaignRecoveryRunning) return;
        _campaignRecoveryRunning = true;
        _campaignRecoveryTask = WriteCampaignRecoveryAsync(snapshot, fingerprint, _campaignRecoveryGeneration);
    }

    private async System.Threading.Tasks.Task WriteCampaignRecoveryAsync(
        CampaignRecoveryFile snapshot, string fingerprint, long generation)
    {
        try
        {
            // Campaign sources, sound sources and every mission's sound pack are collected,
            // keeping only files that exist. They stay pinned for the whole write.
            var referencedAssets = snapshot.Sources
                .Concat(snapshot.SoundSources)
                .Concat(snapshot.Document.Missions.Where(m => m.SoundPack is not null)
                    .Select(m => m.SoundPack!.SourcePath))
                .Where(File.Exists);
            using (RecoveryAssetStore.PinSources(referencedAssets))
            {
                await System.Threading.Tasks.Task.Run(() => RecoveryAssetStore.WriteCampaign(snapshot, CampaignRecoveryPath));
                // The fingerprint is recorded only if no reset bumped the generation during the
                // write. Otherwise the copy no longer belongs to the current campaign.
                if (generation == _campaignRecoveryGeneration) _campaignRecoveryFingerprint = fingerprint;
            }
        }
        catch (Exception ex) when (WorkspaceStorageError(ex))
        {
            WorkspaceStorageWarning("Campaign recovery unavailable", ex);
        }
        catch (Exception ex) when (Fix167Data.AsciiPlaceholders && ex is not OperationCanceledException)
        {
            RecoveryWorkerFailed167("Campaign recovery unavailable", ex);
        }
        finally
        {
            // A copy written for an old generation is deleted. Clearing the running flag last lets
            // the next timed write start even after a failure.
            if (generation != _campaignRecoveryGeneration) DeleteRecoveryCopy(CampaignRecoveryPath);
            _campaignRecoveryRunning = false;
        }
    }

    internal bool EmergencyRecoveryIncomplete { get => _emergencyRecoveryIncomplete; }

    // The best available copies of work that is still unsaved.
    internal IReadOnlyList<string> EmergencyRecoverySave()
    {
        var saved = new List<string>();
        // The flag is reset so it reports only this call. Each later step that falls short sets it
        // again.
        _emergencyRecoveryIncomplete = false;
        try
        {
            // Unapplied window drafts (the scripted event, Inspector and Spell & Tribe Studio fields) are
            // what the user has typed and has not Applied. A copy without them would say nothing was lost.
            var hasDrafts = HasPendingInspectorDraft || HasPendingTriggerDraft
                || System.Linq.Enumerable.Any(OwnedWindows.OfType<WorldRulesWindow>(),
                    windowItem => windowItem.HasUnappliedChanges);
            // A map copy is made only when a map is loaded, no document is loading, and there are
            // document changes or unapplied drafts.
            if (!_loadingDocument && _currentMap is not null && (HasDocumentChanges || hasDrafts))
            {
                // A background write is in progress and is not waited for, so this call reports
                // the save as incomplete.
                if (_mapRecoveryRunning)
                {
                    _emergencyRecoveryIncomplete = true;
                }
                else if (Fix166Robust.UiFreezes && !hasDrafts && !_recoveryHoldsDrafts
                    && _recoveryDocFingerprint.Length > 0
                    && File.Exists(_recoveryPath) && _recoveryDocFingerprint == DocumentFingerprint())
                {
                    // The existing file is reused when it holds no drafts and matches the current
                    // document fingerprint. No draft is pending either, so it already has
                    // everything. The skip is counted.
                    saved.Add(_recoveryPath);
                    EmergencyCopiesSkipped++;
                }
                else
                {
                    var included = new List<string>();
                    var fingerprint = DocumentFingerprint();
                    var snapshot = CaptureEmergencySnapshot(included);
                    // If the capture fell short and the existing file already holds drafts, that
                    // file is kept rather than overwritten by a copy with less in it.
                    if (!_emergencyRecoveryIncomplete || !_recoveryHoldsDrafts || !File.Exists(_recoveryPath))
                    {
                    using (RecoveryAssetStore.PinSources(RecoveryAssetStore.Sources(snapshot)))
                    {
                        var recoveryFingerprint = RecoverySnapshotFingerprint(snapshot);
                        // Depending on the housekeeping switch, the write is passed either 3000 or
                        // -1 as its limit.
                        RecoveryAssetStore.WriteMapWithin(snapshot, _recoveryPath, Fix166Robust.RecoveryHousekeeping ? 3000 : -1);
                        _recoveryFingerprint = recoveryFingerprint;
                        _recoveryHoldsDrafts = included.Count > 0;
                        // The document fingerprint is stored only for a copy without drafts. A
                        // copy with drafts differs from the document, and an empty value stops the
                        // reuse check above from matching it.
                        _recoveryDocFingerprint = included.Count == 0 ? fingerprint : "";
                        saved.Add(_recoveryPath + (included.Count > 0 ? " (includes the unapplied " + string.Join(", ", included) + ")" : ""));
                    }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            CrashSafety.WriteLog("Emergency map recovery failed", ex);
            _emergencyRecoveryIncomplete = true;
        }
        try
        {
            if (_campaignWorkspace?.HasChanges == true)
            {
                // A campaign write still running in the background is not awaited, so the save is
                // marked incomplete.
                if (_campaignRecoveryRunning) _emergencyRecoveryIncomplete = true;
                else if (Fix166Robust.UiFreezes
                         && _campaignRecoveryFingerprint.Length > 0
                         && File.Exists(CampaignRecoveryPath)
                         && _campaignRecoveryFingerprint == _campaignWorkspace.RecoveryFingerprint())
                {
                    saved.Add(CampaignRecoveryPath);
                    EmergencyCopiesSkipped++;
                }
                else
                {
                    var snapshot = _campaignWorkspace.CaptureRecoverySnapshot();
                    var referencedAssets = snapshot.Sources.Concat(snapshot.SoundSources)
                        .Concat(snapshot.Document.Missions.Where(m => m.SoundPack is not null).Select(m => m.SoundPack!.SourcePath))
                        .Where(File.Exists);
                    using (RecoveryAssetStore.PinSources(referencedAssets))
                    {
                        RecoveryAssetStore.WriteCampaignWithin(snapshot, CampaignRecoveryPath, Fix166Robust.RecoveryHousekeeping ? 3000 : -1);
                        // The fingerprint is taken again after the write, so later emergency saves
                        // can reuse this copy while nothing changes.
                        _campaignRecoveryFingerprint = _campaignWorkspace.RecoveryFingerprint();
                        saved.Add(CampaignRecoveryPath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            CrashSafety.WriteLog("Emergency campaign recovery failed", ex);
            _emergencyRecoveryIncomplete = true;
        }
        // Each owned window is tried on its own, so one failing draft does not stop the rest. Each
        // saved path carries a hint of where to reopen it.
        foreach (var owned in OwnedDescendants(this))
        {
            try
            {
                if (owned is AssetPackStudio studio && studio.HasUnsavedChanges)
                {
                    var path = studio.EmergencyRecoverySave();
                    if (path is not null) saved.Add(path + " (Unit & World Creation Studio → Recover draft…)");
                    else _emergencyRecoveryIncomplete = true;
                }
                else if (owned is SpellAnimationWindow animation && animation.HasChanges)
                {
                    var path = animation.EmergencyRecoverySave(SpellAnimationRecoveryFolder);
                    if (path is not null) saved.Add(path + " (animation workshop → Open animation…)");
                    else _emergencyRecoveryIncomplete = true;
                    if (animation.EmergencyRecoveryIncomplete) _emergencyRecoveryIncomplete = true;
                }
            }
            catch (Exception ex)
            {
                CrashSafety.WriteLog("Emergency draft recovery failed", ex);
                _emergencyRecoveryIncomplete = true;
            }
        }
        // The list can be empty when nothing was unsaved. Callers read EmergencyRecoveryIncomplete
        // to learn whether anything was missed.
        return saved;
    }

    /// <summary>
    /// Animation drafts go into a folder beside the map recovery file.
    /// </summary>
    private string SpellAnimationRecoveryFolder
        => Path.Combine(Path.GetDirectoryName(_recoveryPath)!, "SpellAnimations");

    private static string RecoverySnapshotFingerprint(CustomMapFile snapshot)
    {
        // Sections are hashed in order, then the JSON form of Info. Any change to a section, their
        // order or the info gives a different hex string.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var data in snapshot.Sections) hash.AppendData(data);
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(snapshot.Info));
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private CustomMapFile CaptureTimedRecoverySnapshot(out bool includesDrafts, out bool incomplete)
    {
        // The shared flag is saved and restored, so a timed capture never changes what
        // EmergencyRecoveryIncomplete reports. Its own shortfall is returned through incomplete
        // instead.
        var previous = _emergencyRecoveryIncomplete;
        _emergencyRecoveryIncomplete = false;
        var included = new List<string>();
        try
        {
            var snapshot = CaptureEmergencySnapshot(included);
            includesDrafts = included.Count > 0;
            incomplete = _emergencyRecoveryIncomplete;
            return snapshot;
        }
        finally
        {
            _emergencyRecoveryIncomplete = previous;
        }
    }

    private CustomMapFile CaptureEmergencySnapshot(List<string> included)
    {
        CustomMapFile? custom = null;
        try
        {
            // If the Inspector draft cannot be applied, the copy falls back to the plain document
            // below and is marked incomplete.
            if (HasPendingInspectorDraft) { if (CaptureWithInspectorDraft() is { } inspector) { custom = inspector; included.Add("Inspector changes"); } else _emergencyRecoveryIncomplete = true; }
        }
        catch (Exception ex) { CrashSafety.WriteLog("Emergency recovery skipped the Inspector draft", ex); _emergencyRecoveryIncomplete = true; }
        custom ??= CaptureCustomDocument();
        try
        {
            if (HasPendingTriggerDraft)
            {
                // The draft replaces the trigger with the same Id. A missing draft or no matching
                // trigger leaves the triggers as they are and marks the copy incomplete.
                var trigger = _pendingTriggerRecoveryDraft?.Invoke();
                var triggers = custom.Info.Triggers;
                var index = trigger is null ? -1 : triggers?.FindIndex(item => item.Id == trigger.Id) ?? -1;
                if (trigger is null || index < 0)
                {
                    _emergencyRecoveryIncomplete = true;
                }
                else
                {
                    triggers![index] = trigger;
                    // The version becomes the lowest format that can hold the content. Formats 14
                    // to 11 are checked from the top, then 8 for a RevealFog event with positive
                    // seconds, else 5. Max keeps a higher version: info at 9 with a fog trigger
                    // stays 9.
                    custom.Info.Version = Math.Max(custom.Info.Version,
                        CustomMapFile.UsesFormat14(custom.Info) ? 14
                        : CustomMapFile.UsesFormat13(custom.Info) ? 13
                        : CustomMapFile.UsesFormat12(custom.Info) ? 12
                        : CustomMapFile.UsesFormat11(custom.Info) ? 11
                        : trigger.Events.Any(e => e.Kind == "RevealFog" && e.RevealSeconds > 0)
                            ? 8
                            : 5);
                    // The rules are derived from the final version, so they must be set after it.
                    custom.Info.Rules = CustomMapFile.RulesFor(custom.Info.Version);
                    included.Add("scripted event");
                }
            }
        }
        catch (Exception ex) { CrashSafety.WriteLog("Emergency recovery skipped the scripted-event draft", ex); _emergencyRecoveryIncomplete = true; }
        try
        {
            // Only the first rules window with unapplied changes is captured.
            var rulesWindow = OwnedWindows.OfType<WorldRulesWindow>().FirstOrDefault(w => w.HasUnappliedChanges);
            if (rulesWindow is not null)
            {
                var draft = rulesWindow.RecoveryDraft();
                if (rulesWindow.RecoveryDraftIncomplete) _emergencyRecoveryIncomplete = true;
                // Without a draft, the copy keeps any Inspector and scripted-event drafts already
                // added but lacks the rules.
                if (draft is null) { _emergencyRecoveryIncomplete = true; return custom; }
                var sections = custom.Sections;
                // Section 2 is replaced with the prepared world rules bytes. The spell, tribe and
                // editor info come from the same preparation.
                var bytes = PrepareWorldRules(draft, sections[2], out var rulesInfo);
                sections[2] = bytes;
                custom.Info.SpellRules = rulesInfo.SpellRules;
                custom.Info.TribeRules = rulesInfo.TribeRules;
                custom.Info.Editor = rulesInfo.Editor;
                custom.Info.Version = Math.Max(custom.Info.Version, rulesInfo.Version);
                custom.Info.Rules = CustomMapFile.RulesFor(custom.Info.Version);
                included.Add("Spell & Tribe Studio rules");
            }
        }
        catch (Exception ex) { CrashSafety.WriteLog("Emergency recovery skipped the Spell & Tribe Studio draft", ex); _emergencyRecoveryIncomplete = true; }
        return custom;
    }

    private CustomMapFile? CaptureWithInspectorDraft()
    {
        var key = _currentMapKey;
        // Without a map key, a selected entry or its object offset, null is returned and the
        // caller marks the copy incomplete.
        if (key is null || _selectedEntry is not { } entry || FindObOffsetForEntry(entry) < 0) return null;
        var original = CaptureSnapshot(key);
        var revision = _mapEditRevision;
        var restore = CaptureInspectorRefresh();
        var error = InspectorError.Text;
        var status = StudioStatus.Text;
        _compoundEditDepth++;
        try
        {
            // The draft is applied to the live document only long enough to capture it. A failed
            // apply returns null.
            return (AssetChoicePending(entry) ? ApplyAssetChoiceDraft() : ApplySelectedEntityEdits(false))
                ? CaptureCustomDocument()
                : null;
        }
        finally
        {
            _compoundEditDepth--;
            // The finally undoes the temporary apply. It restores the snapshot and restores the
            // edit revision, so the walking-step cache key and other revision checks see no edit.
            // It also redraws the map and puts back the Inspector and status texts.
            ApplySnapshot(original);
            _mapEditRevision = revision;
            RenderMap();
            restore();
            InspectorError.Text = error;
            StudioStatus.Text = status;
        }
    }

    private void BeginMapRecovery(CustomMapFile snapshot, string fingerprint)
    {
        // Map writes follow the same single-writer rule as campaign writes.
        if (_mapRecoveryRunning) return;
        _mapRecoveryRunning = true;
        var documentFingerprint = _pendingRecoveryDocFingerprint;
        // The pending document fingerprint is used by this write only, then cleared.
        _pendingRecoveryDocFingerprint = "";
        _mapRecoveryTask = WriteMapRecoveryAsync(snapshot, fingerprint, _mapRecoveryGeneration, documentFingerprint);
    }

    private async System.Threading.Tasks.Task WriteMapRecoveryAsync(
        CustomMapFile snapshot, string fingerprint, long generation, string documentFingerprint = "")
    {
        try
        {
            using (RecoveryAssetStore.PinSources(RecoveryAssetStore.Sources(snapshot)))
            {
                await System.Threading.Tasks.Task.Run(() => RecoveryAssetStore.WriteMap(snapshot, _recoveryPath));
                // Both fingerprints are recorded only when the generation is unchanged since the
                // write began.
                if (generation == _mapRecoveryGeneration) { _recoveryFingerprint = fingerprint; _recoveryDocFingerprint = documentFingerprint; }
            }
        }
        catch (Exception ex) when (WorkspaceStorageError(ex))
        {
            _lastTimedDraftKey = "";
            // Clearing the document fingerprint stops EmergencyRecoverySave from reusing a file
            // that failed to write.
            _recoveryDocFingerprint = "";
            WorkspaceStorageWarning("Recovery unavailable", ex);
        }
        catch (Exception ex) when (Fix167Data.AsciiPlaceholders && ex is not OperationCanceledException)
        {
            _lastTimedDraftKey = "";
            _recoveryDocFingerprint = "";
            RecoveryWorkerFailed167("Recovery unavailable", ex);
        }
        finally
        {
            // A copy that belongs to an older generation is removed, and the flag is cleared even
            // after failure.
            if (generation != _mapRecoveryGeneration) DeleteRecoveryCopy(_recoveryPath);
            _mapRecoveryRunning = false;
        }
    }

    private void ClearMapSourceIdentity()
    {
        _openedMapSourcePath = null;
        _openedMapSourceHash = null;
    }

    // Binds only a path whose current file really is the snapshot that was decoded.
    private void BindMapSourceIdentity(CustomMapFile file, string? path)
    {
        // The identity is cleared first, so a path that matches neither recorded path leaves none
        // bound.
        ClearMapSourceIdentity();
        if (path is null) return;
        var full = Path.GetFullPath(path);
        // The full path is compared, ignoring case, first with the last saved path and then with
        // the loaded source path. The hash recorded for the match is kept, and the path is bound
        // only when a hash was found.
        if (string.Equals(full, file.LastSavedPath, StringComparison.OrdinalIgnoreCase))
            _openedMapSourceHash = file.LastSavedSha256;
        else if (string.Equals(full, file.LoadedSourcePath, StringComparison.OrdinalIgnoreCase))
            _openedMapSourceHash = file.LoadedSourceSha256;
        if (_openedMapSourceHash is not null) _openedMapSourcePath = full;
    }

    private string MapSaveExpectedIdentity(string path)
    {
        // For the bound path, the recorded hash is returned without reading the file. Any other
        // path is hashed as it is now, and a missing file gives MissingMapSource.
        if (string.Equals(Path.GetFullPath(path), _openedMapSourcePath, StringComparison.OrdinalIgnoreCase)
            && _openedMapSourceHash is not null)
            return _openedMapSourceHash;
        if (!File.Exists(path)) return MissingMapSource;
        using var stream = OpenMapIdentityRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
