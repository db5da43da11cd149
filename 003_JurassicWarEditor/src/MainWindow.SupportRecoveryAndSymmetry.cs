/*
 * Recovers documents from recovery files and mirrors the open map's terrain, objects and event
 * areas across its symmetry parts. Recovery picks a route from the file extension: a
 * spell-animation pack, an asset-pack draft, a campaign recovery, or otherwise a map document. The
 * symmetry dialog gathers a mode, layer choices and per-copy tribe owners, then calls
 * ApplySymmetry166, which runs one undoable map edit. SymmetryOwners166 completes the owner maps,
 * and both the object copy and MirrorEvents166 use them to remap tribes for each copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// No caller awaits this method, so every failure from loading or opening is caught at the end
    /// and shown in a message box.
    /// </summary>
    private async void RestoreSupportRecovery(string path)
    {
        try
        {
            if (path.EndsWith(".jwassets", StringComparison.OrdinalIgnoreCase))
            {
                // The editors need the palette and unit sprites, so the method returns quietly
                // when the game assets cannot be made available.
                if (!await EnsureGameAssets(false) || _pal == null || _unitTrs == null) return;
                // The pack is read on a worker thread, and only entries whose template is a spell
                // animation template are kept.
                var packEntries = (await Task.Run(() => CustomAssetPack.Load(path)))
                    .Assets.Where(a => SpellAnimationCatalog.IsTemplate(a.Template)).ToArray();
                if (packEntries.Length == 0)
                    throw new InvalidDataException("This recovery pack contains no spell animation.");
                var entry = packEntries[0];
                // With several animations the user picks one, and cancelling ends the recovery;
                // with exactly one it is used without asking.
                if (packEntries.Length > 1 && !ChoosePackEditor(packEntries, out entry)) return;
                // A null entry after the choice opens the whole pack in the asset studio instead
                // of a single animation editor.
                if (entry == null)
                {
                    var opened = new AssetPackStudio(_pal, _retailPackSprites ?? _unitTrs,
                        System.IO.Path.Combine(_gameDataDirectory!, "PWAR.EXE"), null, false) { Owner = this };
                    if (Fix169Editor.StudioTiles) ConfigureAssetStudioTiles169(opened);
                    opened.CreationGuidesRequested = () => CreationGuides_Click(this, new RoutedEventArgs());
                    // When the path cannot be opened, the window is closed without ever being
                    // shown.
                    if (await opened.OpenPathAsync(path))
                    {
                        // The window is switched to edit-as-copy before it is shown, so the
                        // recovered pack starts out unsaved, as the status text tells the user.
                        opened.EditAsCopy();
                        opened.StatusText = "Recovered as an unsaved copy. The recovery file and the pack's other parts are retained.";
                        opened.Show();
                    }
                    else opened.Close();
                }
                else
                {
                    // Spell templates are assumed to begin at 49, so template 49 maps to Bits[0]
                    // and template 50 to Bits[1]. The ability name for that bit becomes the title,
                    // falling back to the entry's own name.
                    var bit = SpellAnimationCatalog.Bits[entry.Template - 49];
                    var editor = new SpellAnimationWindow(bit, GameAbilities.All.FirstOrDefault(e => e.Bit == bit).Name ?? entry.Name,
                        _pal, _retailPackSprites ?? _unitTrs, entry, null) { Owner = this };
                    editor.OpenRecoveryPath(path);
                    editor.Show();
                }
                return;
            }
            if (path.EndsWith(".jwdraft", StringComparison.OrdinalIgnoreCase))
            {
                if (!await EnsureGameAssets(false) || _pal == null || _unitTrs == null || _gameDataDirectory == null) return;
                // The draft is loaded off the UI thread. Its SoundsOnly flag decides the studio
                // mode and also turns off the tile configuration.
                var draft = await Task.Run(() => AssetPackDraft.Load(path));
                var studio = new AssetPackStudio(_pal, _retailPackSprites ?? _unitTrs,
                    Path.Combine(_gameDataDirectory, "PWAR.EXE"), null, draft.SoundsOnly) { Owner = this };
                if (Fix169Editor.StudioTiles && !draft.SoundsOnly) ConfigureAssetStudioTiles169(studio);
                studio.CreationGuidesRequested = () => CreationGuides_Click(this, new RoutedEventArgs());
                if (await studio.RecoverAssetDraftPathAsync(path))
                {
                    studio.EditAsCopy();
                    studio.StatusText = "Recovered as an unsaved copy. Save as keeps a permanent pack; the recovery file is retained.";
                    studio.Show(); studio.Activate();
                }
                else studio.Close();
                return;
            }
            if (path.EndsWith(".jwcampaign-recovery", StringComparison.OrdinalIgnoreCase))
            {
                // Campaign recoveries go straight to the campaign workspace, before any game-asset
                // check.
                ShowCampaignWorkspace().RecoverPath(path);
                return;
            }
            // The map route replaces the open document, so the user must confirm first.
            if (!await ConfirmDocumentReplacementAsync()) return;
            // Ask about the game only when recovering a map: opening the
            // campaign editor must never prompt for game files.
            if (!await EnsureGameAssets(false)) return;
            // Only a successful open switches the view to the map workspace.
            if (await OpenCustomDocumentAsync(path, null, recovery: true))
                MapWorkspace_Click(this, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            // The exception message is the only detail the user sees.
            MessageBox.Show(this, ex.Message, "Cannot recover document", MessageBoxButton.OK, MessageBoxImage.None);
        }
    }



    /// <summary>
    /// Unit pixel positions are turned into tiles by dividing by 32, so a unit at Xpx 70 lies in
    /// tile column 2. The result lists each tribe below 8 that has a spawnable unit in the source
    /// part, once each, in ascending order.
    /// </summary>
    internal List<int> SymmetrySourceTribes166(SymmetryPlan166 plan)
        => _currentUnitEntries.Where(u => IsSpawnable(u) && u.Tribe < 8 && plan.InSource(u.Xpx / 32, u.Ypx / 32))
                              .Select(u => (int)u.Tribe).Distinct().OrderBy(t => t).ToList();

    /// <summary>
    /// An empty choice list makes every copy receive fresh tribes.
    /// </summary>
    internal List<IReadOnlyDictionary<int, int>> DefaultSymmetryOwners166(SymmetryPlan166 plan) => SymmetryOwners166(plan, []);

    // Each copy's owners: the chosen ones, and for every source tribe a copy's row lacks (all of
    // them with no rows, or one placed after the dialog's rows were built), a tribe not used yet by
    // a source, a row or an earlier copy; when none is left, the tribe keeps itself.
    private List<IReadOnlyDictionary<int, int>> SymmetryOwners166(SymmetryPlan166 plan, IReadOnlyList<IReadOnlyDictionary<int, int>>? chosen)
    {
        chosen ??= [];
        var sources = SymmetrySourceTribes166(plan);
        // The taken set starts with every source tribe and every tribe already chosen in a row, so
        // the filled-in owners never collide with them.
        var taken = new HashSet<int>(sources.Concat(chosen.SelectMany(c => c.Values)));
        return plan.Copies.Select((_, i) =>
        {
            // The chosen row is copied, so the caller's dictionary is never changed.
            var map = i < chosen.Count ? new Dictionary<int, int>(chosen[i]) : new Dictionary<int, int>();
            foreach (var source in sources.Where(s => !map.ContainsKey(s)))
            {
                // This picks the lowest tribe from 0 to 7 that is not taken, or the source tribe
                // itself when all are taken. For sources {0, 1} and two copies with no rows, copy
                // 1 gets 0→2 and 1→3, and copy 2 gets 0→4 and 1→5.
                int free = Enumerable.Range(0, 8).FirstOrDefault(t => !taken.Contains(t), source);
                // Marking the pick as taken keeps later sources and later copies from reusing it.
                taken.Add(free);
                map[source] = free;
            }
            return (IReadOnlyDictionary<int, int>)map;
        }).ToList();
    }

    /// <summary>
    /// Returns the summary shown to the user, or null when nothing was applied; in every case the
    /// outcome is also reported through FeatureStatus166.
    /// </summary>
    internal string? ApplySymmetry166(SymmetryOptions166 o)
    {
        if (_currentMap == null) return null;
        SymmetryPlan166 plan;
        // The plan constructor rejects a mode the map size cannot support, and that message
        // becomes the status.
        try { plan = new SymmetryPlan166(o.Mode, _currentMap.Width, _currentMap.Height); }
        catch (ArgumentException ex) { FeatureStatus166(ex.Message); return null; }

        // Locked layers are skipped.
        bool terrainOn = o.Terrain && !IsLayerLocked166(MapLayer166.Terrain);
        bool objectsOn = o.Objects && !IsLayerLocked166(MapLayer166.Objects);
        bool eventsOn = o.Events && !IsLayerLocked166(MapLayer166.Events);
        // Enabled options whose layers are all locked also end up here.
        if (!terrainOn && !objectsOn && !eventsOn)
        {
            FeatureStatus166("Choose terrain, objects or event areas (locked layers are left unchanged)."); return null;
        }

        // These counters are assigned inside the edit closure below.
        int tiles = 0, objects = 0, skipped = 0, events = 0, eventsSkipped = 0, keptTiles = 0;
        MirrorStats? mirror = null;

        // RunMapEdit166 wraps the closure in one undo step labelled with the mode name; a false
        // result means either an error or no change.
        if (!RunMapEdit166("Mirror · " + SymmetryModeName166(o.Mode), () =>
        {
            // Trees ride in the terrain cells, so the cells are copied for objects too; with
            // objects on this runs once the target part is cleared, before the copies are placed.
            void MirrorCells()
            {
                // The generic and special counts are added together into a single tile figure for
                // the summary.
                var (generic, special) = MirrorTerrain166(_currentMap, plan, terrainOn, objectsOn, out mirror, out keptTiles);
                tiles = generic + special;
            }

            if (objectsOn)
            {
                // The dialog's owners, completed for tribes placed after its rows were built; with
                // none, the defaults from the units in the source part when this layer runs.
                var owners = SymmetryOwners166(plan, o.Owners);
                MirrorObjects166(_currentMap, plan, owners, MirrorCells, out objects, out skipped);
            }
            else if (terrainOn) MirrorCells();

            if (eventsOn)
            {
                var owners = SymmetryOwners166(plan, o.Owners);
                (events, eventsSkipped) = MirrorEvents166(plan, owners);
            }

            // The counters are set through the closure and read after the edit returns. With
            // objects on, the cleared target part or copied trees change the map uncounted;
            // RunMapEdit166 keeps no step when nothing changed.
            return tiles > 0 || objects > 0 || events > 0 || objectsOn;
        }))
        {
            // An edit error, when one was recorded, takes priority over the nothing-to-mirror
            // message.
            FeatureStatus166(_lastMapEditError166 ?? "Nothing to mirror: the other parts already match."); return null;
        }

        var summary = $"Mirrored: {tiles} terrain tiles, {objects} objects, {events} events.";
        if (skipped > 0) summary += " " + $"{skipped} objects skipped (they would cross the centre, leave the map, overlap or stand on blocked ground).";
        if (keptTiles > 0) summary += " " + $"{keptTiles} tiles kept under units or buildings.";
        if (eventsSkipped > 0) summary += " " + $"{eventsSkipped} events not copied (they name one unit or building, or the map has 64 events).";
        // Mirror stats exist only when the cell copy ran.
        if (mirror != null && mirror.Kept > 0) summary += " " + $"{mirror.Kept} tile kinds have no mirror picture and were copied unturned.";
        FeatureStatus166(summary + " Ctrl+Z undoes it.");
        return summary;
    }

    /// <summary>
    /// Rewrites the roaming rectangle of a placed item so that it matches the turned copy. It acts
    /// only when the Fix167Map flag is on, the id is from 14 to 23 and the payload is long enough.
    /// </summary>
    private static void MirrorRoamingArea167(PwarMap map, SymmetryPlan166 plan, SymmetryTurn166 turn,
                                             AssetSelectionItem item, int slot)
    {
        // A roaming area is two tile coordinates; an unturned copy would take
        // animals across the centre line.
        bool roam = Fix167Map.MirrorRoam && item.Id is >= 14 and <= 23;
        if (!roam || item.Payload is not { Length: > 84 } body) return;
        // The slot must leave a full 96-byte record inside OB and still hold the same item id;
        // otherwise the copy is left unchanged.
        if (slot < 96 || slot + 96 > map.OB.Length || map.OB[slot] != item.Id) return;
        // Corners are clamped to the map before turning, so a stored byte beyond the width maps to
        // the last column.
        var a = plan.Image(Math.Clamp(body[81], 0, plan.Width - 1),
                           Math.Clamp(body[82], 0, plan.Height - 1), turn);
        var b = plan.Image(Math.Clamp(body[83], 0, plan.Width - 1),
                           Math.Clamp(body[84], 0, plan.Height - 1), turn);
        // A turn can swap which corner comes first, so min and max put the top-left and
        // bottom-right back in order.
        map.OB[slot + 81] = (byte)Math.Min(a.X, b.X); map.OB[slot + 82] = (byte)Math.Min(a.Y, b.Y);
        map.OB[slot + 83] = (byte)Math.Max(a.X, b.X); map.OB[slot + 84] = (byte)Math.Max(a.Y, b.Y);
    }

    /// <summary>
    /// The same wording appears in the mode combo box and in the undo step label.
    /// </summary>
    private static string SymmetryModeName166(SymmetryMode166 mode) => mode switch
    {
        SymmetryMode166.LeftToRight => "left half onto the right",
        SymmetryMode166.TopToBottom => "top half onto the bottom",
        SymmetryMode166.AllQuadrants => "top-left quarter onto the other three",
        SymmetryMode166.LeftToRightTurned => "left half turned onto the right",
        SymmetryMode166.TopToBottomTurned => "top half turned onto the bottom",
        _ => "top-left quarter turned onto the other three"
    };

    private (int Copied, int Skipped) MirrorEvents166(SymmetryPlan166 plan,
        IReadOnlyList<IReadOnlyDictionary<int, int>> owners)
    {
        // A map with no custom info or no triggers copies nothing and skips nothing.
        var list = _customMapInfo?.Triggers;
        if (list == null || list.Count == 0) return (0, 0);

        // Events that depend on one unit or building cannot be copied usefully,
        // so they are left out and counted.
        int copied = 0, skipped = 0;
        // A source event must have a non-empty area with both corners in the source part, and must
        // use its region or hold a Camera, Spawn or Order action.
        var sources = list.Where(t => t != null && t.Width > 0 && t.Height > 0
                                      && plan.InSource(t.X, t.Y) && plan.InSource(t.X + t.Width - 1, t.Y + t.Height - 1)
                                      && (t.UsesRegion || t.Events.Any(e => e.UsesRegion
                                          || e.Kind is "Camera" or "Spawn" or "Order"))).ToList();
        for (int copyNo = 0; copyNo < plan.Copies.Count; copyNo++)
        {
            var turn = plan.Copies[copyNo];
            // A copy with no owner row keeps every tribe unchanged.
            var tribes = copyNo < owners.Count ? owners[copyNo] : new Dictionary<int, int>();
            // Only tribes 0 to 7 are remapped; any other value, such as a negative one, passes
            // through as it is.
            int Tribe(int t) => t >= 0 && t < 8 && tribes.TryGetValue(t, out var to) ? to : t;
            // Maps each source id to its clone's id within this copy, so links between copied
            // events can follow them.
            var remap = new Dictionary<Guid, Guid>();
            var clones = new List<CustomMapFile.TriggerBox>();
            // A copy whose name and bounds match a trigger outside the source
            // part was made by an earlier symmetry operation and is updated in
            // place, so applying the same turn again changes nothing. The
            // sources themselves are never matched.
            var replaced = new List<(int Index, CustomMapFile.TriggerBox Clone)>();
            foreach (var source in sources)
            {
                // Which events count as tied to one entity depends on the Fix167Map.MirrorEvents
                // flag.
                bool linked = Fix167Map.MirrorEvents
                    ? Fix167Map.NamesOneEntity(source) || source.Events.Any(e => e.Kind == "Order" && e.Order == "Attack")
                    : source.TargetEntity != 0
                      && source.Activation is "BuildingDestroyed" or "UnitKilled" or "BuildingCaptured"
                      || source.Events.Any(e => e.FollowEntity != 0 || (e.Kind == "Order" && e.Order == "Attack"));
                // Linked events are counted on the first copy only, so each one is reported once
                // however many copies there are.
                if (linked) { if (copyNo == 0) skipped++; continue; }
                // Without the flag, the limit of 64 counts the list, which already includes
                // earlier copies' clones, plus this copy's clones.
                if (!Fix167Map.MirrorEvents && list.Count + clones.Count >= 64) { skipped++; continue; }
                // Copy everything through the model, then edit the copy.
                var clone = JsonSerializer.Deserialize<CustomMapFile.TriggerBox>(JsonSerializer.Serialize(source))!;
                clone.Id = Guid.NewGuid();
                // The suffix matches the dialog's numbering: the first copy is named "... 2".
                clone.Name = source.Name + " " + (copyNo + 2);
                // For a source at X 2, Y 3 with width 4 and height 2, the corners are (2, 3) and
                // (5, 4). After turning, min picks the new top-left and abs + 1 restores the width
                // and height.
                var corner1 = plan.Image(source.X, source.Y, turn);
                var corner2 = plan.Image(source.X + source.Width - 1, source.Y + source.Height - 1, turn);
                clone.X = Math.Min(corner1.X, corner2.X);
                clone.Y = Math.Min(corner1.Y, corner2.Y);
                clone.Width = Math.Abs(corner1.X - corner2.X) + 1;
                clone.Height = Math.Abs(corner1.Y - corner2.Y) + 1;
                clone.Owner = Tribe(source.Owner);
                clone.Tribe = Tribe(source.Tribe);
                // Clone and source events share their order and count, so index i refers to the
                // same event in both.
                for (int i = 0; i < clone.Events.Count; i++)
                {
                    var e = clone.Events[i]; var s = source.Events[i];
                    e.Tribe = Tribe(s.Tribe); e.OtherTribe = Tribe(s.OtherTribe);
                    e.FromTribe = Tribe(s.FromTribe); e.SpawnOwner = Tribe(s.SpawnOwner);
                    // The tribe a message is addressed to is remapped as well.
                    if (Fix167Map.MirrorEvents && s.Kind == "Message" && s.To == "Tribe")
                        e.ToTribe = Tribe(s.ToTribe);
                    // Camera, Spawn and non-attack Order positions are clamped into the map and
                    // then turned; all other events keep their coordinates.
                    if (s.Kind is "Camera" or "Spawn" || s.Kind == "Order" && s.Order != "Attack")
                    { var p = plan.Image(Math.Clamp(s.X, 0, plan.Width - 1), Math.Clamp(s.Y, 0, plan.Height - 1), turn); e.X = p.X; e.Y = p.Y; }
                }
                // Only with the flag does the code look for an earlier copy with the same name and
                // bounds that is not itself a source.
                int earlier = Fix167Map.MirrorEvents ? list.FindIndex(t => t != null && !sources.Contains(t)
                    && t.Name == clone.Name && t.X == clone.X && t.Y == clone.Y
                    && t.Width == clone.Width && t.Height == clone.Height) : -1;
                // Each existing trigger is replaced at most once per copy; a second match is
                // treated as new.
                if (earlier >= 0 && replaced.Any(r => r.Index == earlier)) earlier = -1;
                // Reusing the old id keeps existing references to the replaced trigger valid.
                if (earlier >= 0) { clone.Id = list[earlier].Id; replaced.Add((earlier, clone)); }
                else
                {
                    // With the flag, the limit of 64 applies only to triggers that are added, not
                    // to replacements.
                    if (Fix167Map.MirrorEvents && list.Count + clones.Count >= 64) { skipped++; continue; }
                    clones.Add(clone);
                }
                remap[source.Id] = clone.Id;
            }
            // Conditions that point at another copied event follow it; the
            // rest are left alone.
            foreach (var clone in clones.Concat(replaced.Select(r => r.Clone)))
            {
                // Only references to events copied in this same copy are redirected; references to
                // anything else keep their original target.
                if (remap.TryGetValue(clone.SourceEvent, out var se)) clone.SourceEvent = se;
                foreach (var e in clone.Events)
                    if (remap.TryGetValue(e.TargetEvent, out var te)) e.TargetEvent = te;
            }
            // Replacements stay at their old position, while new clones are appended at the end.
            foreach (var (index, clone) in replaced) list[index] = clone;
            list.AddRange(clones);
            // The total covers all copies, counting both new and replaced triggers.
            copied += clones.Count + replaced.Count;
        }
        return (copied, skipped);
    }

    /// <summary>
    /// Builds the symmetry dialog as a modeless tool window; only one exists at a time.
    /// </summary>
    private void OpenSymmetry166()
    {
        if (_currentMap == null || CampaignActive)
        {
            FeatureStatus166("Open a map first."); return;
        }
        // A second request just brings the open window to the front.
        if (_symmetryWindow166 != null) { _symmetryWindow166.Activate(); return; }

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(StudioUi.Note("Design one part of the map, then copy it onto the other parts. The parts you copy onto are replaced.", 0));
        panel.Children.Add(StudioUi.Caption("Copy", 10));
        var mode = new ComboBox();
        // The turned four-quarter mode is listed but disabled unless the map is square.
        foreach (var m in Enum.GetValues<SymmetryMode166>())
            mode.Items.Add(new ComboBoxItem
            {
                Content = SymmetryModeName166(m),
                Tag = m,
                IsEnabled = m != SymmetryMode166.AllQuadrantsTurned || _currentMap.Width == _currentMap.Height
            });
        panel.Children.Add(mode);
        var terrain = new CheckBox { Content = "Terrain", IsChecked = true, Margin = new Thickness(0, 10, 0, 0) };
        var objects = new CheckBox
        {
            Content = "Objects and starts (units, buildings, animals, trees, items)",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var events = new CheckBox
        {
            Content = "Event areas",
            IsChecked = false,
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = "Copies the events whose area lies in the source part, with turned areas, positions and tribes."
        };
        panel.Children.Add(terrain);
        panel.Children.Add(objects);
        panel.Children.Add(events);
        panel.Children.Add(StudioUi.Caption("Owners of the copies", 10));
        var owners = new StackPanel();
        panel.Children.Add(owners);
        var boxes = new List<List<(int Source, ComboBox Box)>>();
        // Changing the mode rebuilds the owner rows from the defaults for the new plan, one row
        // per copy with one box per source tribe.
        mode.SelectionChanged += (_, _) =>
        {
            owners.Children.Clear();
            boxes.Clear();
            if (_currentMap == null || mode.SelectedItem is not ComboBoxItem { Tag: SymmetryMode166 selected }) return;
            SymmetryPlan166 plan;
            try { plan = new SymmetryPlan166(selected, _currentMap.Width, _currentMap.Height); }
            catch (ArgumentException) { return; }
            var defaults = DefaultSymmetryOwners166(plan);
            for (int copy = 0; copy < defaults.Count; copy++)
            {
                var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                row.Children.Add(new TextBlock { Text = $"Copy {copy + 2}:", Width = 60, VerticalAlignment = VerticalAlignment.Center });
                var rowBoxes = new List<(int Source, ComboBox Box)>();
                foreach (var pair in defaults[copy].OrderBy(p => p.Key))
                {
                    var box = new ComboBox { Margin = new Thickness(4, 0, 0, 0), ToolTip = $"Owner of tribe {pair.Key + 1}" };
                    for (int t = 0; t < 8; t++) box.Items.Add($"Tribe {t + 1}");
                    // The items run from Tribe 1 to Tribe 8 at indexes 0 to 7, so a tribe number
                    // is its selected index.
                    box.SelectedIndex = pair.Value;
                    row.Children.Add(box);
                    rowBoxes.Add((pair.Key, box));
                }
                boxes.Add(rowBoxes);
                owners.Children.Add(row);
            }
        };
        var apply = new Button
        {
            Content = "Apply symmetry",
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Replace the other parts in one undo step."
        };
        var result = StudioUi.Note("", 6);
        apply.Click += (_, _) =>
        {
            if (mode.SelectedItem is not ComboBoxItem { Tag: SymmetryMode166 selected }) return;
            // Each row becomes a map from source tribe to chosen tribe; when there are no rows,
            // null is passed so the defaults apply.
            var custom = boxes.Select(row => (IReadOnlyDictionary<int, int>)row.ToDictionary(b => b.Source, b => b.Box.SelectedIndex)).ToList();
            var summary = ApplySymmetry166(new SymmetryOptions166(selected, terrain.IsChecked == true,
                objects.IsChecked == true, events.IsChecked == true, custom.Count > 0 ? custom : null));
            result.Text = summary ?? "";
        };
        panel.Children.Add(apply);
        panel.Children.Add(result);
        panel.Children.Add(StudioUi.Note("Tip: View > Grid overlay shows the centre lines. Locked layers are left unchanged.", 6));
        // Setting the index after the handler is attached fires SelectionChanged, which builds the
        // first owner rows.
        mode.SelectedIndex = 0;
        _symmetryWindow166 = new StudioToolWindow
        {
            Title = "Symmetry and mirroring",
            Owner = this,
            Width = 460,
            Height = 620,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // Clearing the field on close lets the next request build a fresh window.
        _symmetryWindow166.Closed += (_, _) => _symmetryWindow166 = null;
        _symmetryWindow166.Show();
    }

}
