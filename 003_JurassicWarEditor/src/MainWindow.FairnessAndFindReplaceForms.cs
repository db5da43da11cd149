/*
 * Helper classes nested in the main window keep the state and event handlers of the fairness
 * report and find-and-replace windows, plus small wrappers for document activation, library
 * installs and deployment steps, and a reader for archived maps. The fairness report rebuilds its
 * grid from owner.ComputeFairness166 and marks the extreme values of uneven measures in red. The
 * find-and-replace form fills its from and to lists through the owner's find methods, calls
 * Replace166, and refills the lists after a change. ReplaceRun rewrites ground tiles, tree bits,
 * items or start groups on the current map and counts what it did, skipped and failed. Wherever
 * ReplaceRun places an asset, it forces owner._editMode on for the call and restores it in a
 * finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    // The fairness report window (OpenFairness166): its table, summary and owner.
    private sealed partial class FairnessReport
    {
        /// <summary>
        /// Supplies the report data, and its fairness window field is cleared when the window
        /// closes.
        /// </summary>
        public MainWindow owner;
        public Grid grid;
        public TextBlock summary;

        internal void Refresh()
        {
            // Cells, rows and columns are all cleared first, so each refresh rebuilds the grid
            // instead of adding to the old one.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            var report = owner.ComputeFairness166();
            // A null or empty report leaves the grid empty and only sets the summary.
            if (report == null || report.Rows.Count == 0)
            {
                summary.Text = "This map has no living starts.";
                return;
            }
            string[] headers = { "Tribe", "Walkable area", "Wildlife", "Trees", "Items", "Nearest animal", "Nearest enemy start" };
            // the column keys that the report already calls uneven
            string[] keys = { "", "Area", "Wildlife", "Trees", "Items", "NearestFood", "NearestEnemy" };
            for (int c = 0; c < headers.Length; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            // Uses <= because row 0 holds the headers: a report with 4 tribes gets 5 row
            // definitions.
            for (int r = 0; r <= report.Rows.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int c = 0; c < headers.Length; c++)
            {
                Cell160(0, c, headers[c], false);
            }
            for (int r = 0; r < report.Rows.Count; r++)
            {
                var row = report.Rows[r];
                // Index 0 is a placeholder so that values lines up with headers and keys; column 0
                // shows the tribe label instead.
                int[] values = { 0, row.Area, row.Wildlife, row.Trees, row.Items, row.NearestFood, row.NearestEnemy };
                Cell160(r + 1, 0, $"Tribe {row.Tribe + 1}", false);
                for (int column = 1; column < values.Length; column++)
                {
                    bool uneven = report.Uneven.Contains(keys[column]);
                    // the best and the worst of the column, -1 (absent) being neither
                    var defined = report.Rows.Select(x => new[] { 0, x.Area, x.Wildlife, x.Trees, x.Items, x.NearestFood, x.NearestEnemy }[column]).Where(v => v >= 0).ToList();
                    // The best and worst are recomputed for every cell. With column values 3, 7
                    // and -1, defined is {3, 7}, so in an uneven column the rows with 3 and 7 turn
                    // red, and a tie marks every row that shares the value.
                    bool extreme = uneven && defined.Count > 0 && (values[column] == defined.Min() || values[column] == defined.Max());
                    // Negative values print as a dash, and only data cells pass authored as true.
                    Cell160(r + 1, column, values[column] < 0 ? "–" : values[column].ToString(), true, extreme ? Brushes.IndianRed : null);
                }
            }
            // The 6 is the number of measure columns after the tribe column.
            summary.Text = report.Uneven.Count == 0 ? "The starts look even." : $"Uneven: {report.Uneven.Count} of 6 measures (marked red).";
        }

        /// <summary>
        /// Builds one text cell at the given grid position: row 0 is semibold, the brush (if any)
        /// sets the text colour, and authored cells are flagged through
        /// EditorLocalization.SetPreserveText.
        /// </summary>
        internal void Cell160(int row, int column, string text, bool authored, Brush? brush = null)
        {
            var cell = new TextBlock { Text = text, Margin = new Thickness(0, 2, 14, 2), FontWeight = row == 0 ? FontWeights.SemiBold : FontWeights.Normal };
            if (brush != null)
            {
                cell.Foreground = brush;
            }
            if (authored)
            {
                EditorLocalization.SetPreserveText(cell, true);
            }
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        internal void OnRefresh(object a, RoutedEventArgs b)
        {
            Refresh();
        }

        internal void OnToggle(object a, RoutedEventArgs b)
        {
            // Flips the owner's visibility flag through SetFairnessVisible166 rather than writing
            // the field directly.
            owner.SetFairnessVisible166(!owner._fairnessVisible166);
        }

        internal void OnClosed(object a, EventArgs b)
        {
            // Nulls the owner's reference when the window closes, so that field only points at a
            // window that is still open.
            owner._fairnessWindow166 = null;
        }
    }

    /// <summary>
    /// Ties one document path to the owner for inspecting it, installing it into a folder and
    /// loading it as an asset pack.
    /// </summary>
    private sealed class DocumentActivation
    {
        public string path;
        public MainWindow owner;

        internal string Inspect()
        {
            return DocumentShell.Inspect(path);
        }

        internal Task<string> Install(string folder, CancellationToken token)
        {
            return owner.InstallActivatedDocumentAsync(path, folder, token);
        }

        internal JurassicWar.Core.Maps.CustomAssetPack LoadPack()
        {
            return CustomAssetPack.Load(path);
        }

        internal bool IsReferenced(JurassicWar.Core.Maps.CustomAssetPack value, string? file, string hash)
        {
            // True only when file is not null and the current custom map info lists a pack with
            // the same Id and a hash equal to the given one, ignoring case; missing map info or
            // pack list gives false.
            return file != null && owner._customMapInfo?.AssetPacks?.Any(p => p.Id == value.Id && p.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase)) == true;
        }
    }

    /// <summary>
    /// Carries the source path, target folder, cancellation token and cache folder of one library
    /// install.
    /// </summary>
    private sealed class LibraryInstall
    {
        public string path;
        public string folder;
        public CancellationToken token;
        public string cache;

        internal string InstallLibrary()
        {
            return DocumentShell.InstallLibrary(path, folder, token);
        }

        internal string Snapshot()
        {
            // Writes the deployment snapshot of path into the cache folder, observing the same
            // token.
            return CreateDeploymentSnapshot(path, cache, token);
        }

        internal void DeleteCache()
        {
            // The recursive delete removes the cache folder together with everything in it.
            Directory.Delete(cache, true);
        }
    }

    /// <summary>
    /// Works on one snapshot and borrows the target folder and token from its LibraryInstall.
    /// </summary>
    private sealed class DeploymentStep
    {
        public string snapshot;
        public JurassicWar.Core.Maps.InstallConflict conflict;
        public LibraryInstall install;

        internal DeploymentInfo Inspect()
        {
            return InspectDeployment(snapshot, install.folder, true, install.token);
        }

        internal string? FindConflict()
        {
            return CustomContentDeployment.FindInstallConflict(snapshot, install.folder);
        }

        internal string Install()
        {
            // Hands the stored conflict value to the install together with the folder and token.
            return CustomContentDeployment.Install(snapshot, install.folder, install.token, conflict);
        }
    }

    private sealed class ReplaceRun
    {
        public MainWindow owner;
        public ReplaceWhat166 what;
        public int to;
        public int from;
        /// <summary>
        /// Null when the form's scope box is not set to the selection.
        /// </summary>
        public (int X0, int Y0, int X1, int Y1)? scope;
        /// <summary>
        /// skipped, done and failed only count up during Run; done alone decides its result.
        /// </summary>
        public int skipped;
        public int done;
        public int failed;

        internal bool Run()
        {
            var map = owner._currentMap;
            var terrain = owner.TerrainRules();
            switch (what)
            {
                case ReplaceWhat166.Tile:
                {
                    // a walkable ground keeps the upper bits of the old cell;
                    // any other ground leaves the occupied cells alone
                    bool compatible = terrain.Walkable(map.TilesetId, (ushort)to);
                    // Occupied cells are keyed as y * 256 + x.
                    var blockedSpots = MapGround166.Occupied(map, false, true);
                    for (int y = 0; y < map.Height; y++)
                    {
                        for (int x = 0; x < map.Width; x++)
                        {
                            ushort bg = map.GetBg(x, y);
                            // Only the base tile id is compared, so cells with the same base but
                            // different upper bits all match.
                            if ((bg & BaseTileIdMask) != from || !owner.InScope166(scope, x, y))
                            {
                                continue;
                            }
                            // With an unwalkable target, a matching cell such as (5, 3), key 773,
                            // is skipped when something stands on it.
                            if (!compatible && blockedSpots.Contains(y * 256 + x))
                            {
                                skipped++;
                                continue;
                            }
                            // With a walkable target, the old cell's bits under UpperNonFlipMask
                            // are ORed onto the new id; otherwise the cell becomes just the new
                            // id.
                            map.SetBg(x, y, (ushort)(to | (compatible ? bg & UpperNonFlipMask : 0)));
                            done++;
                        }
                    }
                    break;
                }

                case ReplaceWhat166.Tree:
                    for (int y = 0; y < map.Height; y++)
                    {
                        for (int x = 0; x < map.Width; x++)
                        {
                            ushort bg = map.GetBg(x, y);
                            // The tree value sits in bits 11 to 15: for bg 0x1805, (bg >> 11) & 31
                            // is 3 and the base part is 5.
                            if ((bg >> 11 & 31) != from || !owner.InScope166(scope, x, y))
                            {
                                continue;
                            }
                            // Keeps the base tile bits and writes the new tree value into bits 11
                            // and up.
                            map.SetBg(x, y, (ushort)((bg & BaseTileIdMask) | (to << 11)));
                            done++;
                        }
                    }
                    break;

                case ReplaceWhat166.Item:
                    // The matching positions are collected into a list before the loop, since the
                    // loop removes and places items in map.OI.
                    var matching = MapGround166.ItemOffsets(map).Where(o => map.OI[o] == from && owner.InScope166(scope, map.OI[o + 1], map.OI[o + 2])).Select(o => (X: (int)map.OI[o + 1], Y: (int)map.OI[o + 2])).ToList();
                    foreach ((int x, int y) in matching)
                    {
                        // An item that can't be removed is counted as skipped and left in place.
                        if (!owner.TryRemoveItemAtTile(x, y))
                        {
                            skipped++;
                            continue;
                        }
                        // Edit mode is forced on for the placement and restored in the finally
                        // block, even when the placement throws.
                        bool edit = owner._editMode;
                        owner._editMode = true;
                        try
                        {
                            if (!owner.PlaceAssetAtTile(new AssetSelectionItem(AssetKind.Item, to, -1, 0, 0), x, y))
                            {
                                // A failed placement throws and ends the run, after the old item
                                // has already been removed.
                                throw new InvalidOperationException("The item could not be placed.");
                            }
                        }
                        finally
                        {
                            owner._editMode = edit;
                        }
                        done++;
                    }
                    break;

                default:
                {
                    // Both values must map to the same non-null kind, otherwise the whole run is
                    // refused before anything changes.
                    var kind = KindOf166(from);
                    if (kind == null || kind != KindOf166(to))
                    {
                        throw new InvalidOperationException("Replace a unit by a unit, a building by a building and an animal by an animal.");
                    }
                    // Active start groups are walked in reverse, keeping those whose type is from,
                    // whose byte at offset 87 is 2 and whose position is in scope; the list is
                    // built before any group is freed or placed.
                    foreach (int p in Enumerable.Reverse(MapStartLocations.Active(map)).Where(s => map.OB[s] == from && map.OB[s + 87] == 2 && owner.InScope166(scope, MapStartLocations.Position(map, s).X, MapStartLocations.Position(map, s).Y)).ToList())
                    {
                        var position = MapStartLocations.Position(map, p);
                        // The old group's owner byte is carried over to the new group.
                        int groupOwner = map.OB[p + 2];
                        if (MainWindow.OneGroundRule167)
                        {
                            // one rule for every caller: no neighbour in the way either
                            var own = MapStartLocations.Footprint(from, position).ToHashSet();
                            var taken = MapFix166.OccupiedCells(map, new HashSet<int> { p });
                            var itemCells = kind == AssetKind.Building ? MapGround166.ItemOffsets(map).Select(o => new MapPoint(map.OI[o + 1], map.OI[o + 2])).ToHashSet() : null;
                            // A cell fits when it lies on the map and is either part of the old
                            // footprint, or the new type is 11, or it is walkable, not taken by
                            // another group and, for buildings only, holds no item.
                            bool placeable(MapPoint c) => c.X >= 0 && c.Y >= 0 && c.X < map.Width && c.Y < map.Height && (own.Contains(c) || to == 11 || MapFix166.WalkableCell(map, terrain, c.X, c.Y) && !taken.ContainsKey(c) && itemCells?.Contains(c) != true);
                            if (!MapStartLocations.Footprint(to, position).All(placeable))
                            {
                                skipped++;
                                continue;
                            }
                            // Copies of OB, GI and the asset instance list allow a full rollback
                            // if the new group can't be placed.
                            var savedObj = (byte[])map.OB.Clone();
                            var savedGi = (byte[])map.GI.Clone();
                            var savedAsi = owner._customMapInfo?.AssetInstances?.ToList();
                            // the old list owns the header and the place;
                            // only when the group could not stand do both
                            // come back
                            if (!owner.TryReturnObNodeToFreePool(map.OB, p))
                            {
                                skipped++;
                                continue;
                            }
                            // Unit entries are re-read after the node is freed, so the placement
                            // sees the current groups.
                            owner._currentUnitEntries = owner.ExtractUnitEntries(map);
                            bool editMode = owner._editMode;
                            // The ground-rule flag is saved here and restored with edit mode in
                            // the finally block.
                            bool ruleDecided = owner._groundRuleDecided167;
                            bool laid;
                            try
                            {
                                owner._editMode = true;
                                // the group stays where it is, whatever the
                                // other kind of group would have refused
                                owner._groundRuleDecided167 = true;
                                laid = owner.PlaceAssetAtTile(new AssetSelectionItem(kind.Value, to, groupOwner, 0, 0), position.X, position.Y);
                            }
                            finally
                            {
                                owner._editMode = editMode;
                                owner._groundRuleDecided167 = ruleDecided;
                            }
                            // A refused placement copies the saved bytes back, restores the asset
                            // instances, re-reads the unit entries and counts a failure instead of
                            // throwing.
                            if (!laid)
                            {
                                Buffer.BlockCopy(savedObj, 0, map.OB, 0, savedObj.Length);
                                Buffer.BlockCopy(savedGi, 0, map.GI, 0, savedGi.Length);
                                if (savedAsi != null && owner._customMapInfo?.AssetInstances is { } placedBack)
                                {
                                    placedBack.Clear();
                                    placedBack.AddRange(savedAsi);
                                }
                                owner._currentUnitEntries = owner.ExtractUnitEntries(map);
                                failed++;
                            }
                            else
                            {
                                done++;
                            }
                        }
                        else
                        {
                            // its old footprint frees before the new one is asked for
                            var others = MapGround166.Occupied(map, true, kind == AssetKind.Building);
                            foreach (var cell in MapStartLocations.Footprint(from, position))
                            {
                                // Removing the old footprint's keys lets the new footprint reuse
                                // the cells the group already stands on.
                                others.Remove(cell.Y * 256 + cell.X);
                            }
                            // the new footprint must lie on the map, free and on land
                            if (!MapStartLocations.Footprint(to, position).All(c => c.X < map.Width && c.Y < map.Height && !others.Contains(c.Y * 256 + c.X) && (to == 11 || MapGround166.WalkableBase(terrain, map, c.X, c.Y))))
                            {
                                skipped++;
                                continue;
                            }
                            if (!owner.TryReturnObNodeToFreePool(map.OB, p))
                            {
                                skipped++;
                                continue;
                            }
                            owner._currentUnitEntries = owner.ExtractUnitEntries(map);
                            bool editMode2 = owner._editMode;
                            try
                            {
                                owner._editMode = true;
                                // In this branch a refused placement throws, after the old node
                                // has already been returned to the free pool.
                                if (!owner.PlaceAssetAtTile(new AssetSelectionItem(kind.Value, to, groupOwner, 0, 0), position.X, position.Y))
                                {
                                    throw new InvalidOperationException("The new type could not be placed (no template or no free slot).");
                                }
                            }
                            finally
                            {
                                owner._editMode = editMode2;
                            }
                            done++;
                        }
                    }
                    break;
                }
            }
            // Returns true when at least one change was made, whatever was skipped or failed along
            // the way.
            return done > 0;
        }
    }

    private sealed class FindReplaceForm
    {
        public StackPanel root;
        public ComboBox scopeBox;
        public MainWindow owner;
        public ComboBox what;
        public TextBlock result;
        public ComboBox fromBox;
        public ComboBox toBox;

        /// <summary>
        /// Appends a caption and then an empty combo box to the panel, so the controls appear in
        /// the order they are added.
        /// </summary>
        internal ComboBox AddCombo(string caption)
        {
            root.Children.Add(StudioUi.Caption(caption));
            var box = new ComboBox();
            root.Children.Add(box);
            return box;
        }

        internal (int X0, int Y0, int X1, int Y1)? Scope()
        {
            // Only a scope item tagged true gives the selection bounds; any other item gives null.
            return scopeBox.SelectedItem is ComboBoxItem { Tag: true } ? owner.SelectionBounds166() : null;
        }

        internal ReplaceWhat166 What()
        {
            // Falls back to Tile when nothing is chosen or the tag is not a ReplaceWhat166.
            return what.SelectedItem is ComboBoxItem i && i.Tag is ReplaceWhat166 w ? w : ReplaceWhat166.Tile;
        }

        internal void FillFrom()
        {
            if (owner._currentMap == null)
            {
                return;
            }
            // This only sets the message; the list is still filled with the null scope that
            // Scope() returns in this case.
            if (scopeBox.SelectedItem is ComboBoxItem { Tag: true } && owner.SelectionBounds166() == null)
            {
                result.Text = "Nothing is selected: select an area on the map first.";
            }
            var w = What();
            var scope = Scope();
            var values = owner.FindValues166(w, scope);
            // Each choice is tagged with its value and labelled with its name and how often it
            // occurs on the map.
            FillChoices(fromBox, values.Select(p => (p.Key, $"{owner.ReplaceValueName166(w, p.Key)} · {p.Value} on the map")));
        }

        internal void FillTo()
        {
            var w = What();
            // Uses 0 when no from value is chosen.
            int from = fromBox.SelectedItem is ComboBoxItem { Tag: int tag } ? tag : 0;
            // The from value itself is never offered as a target.
            FillChoices(toBox, owner.ReplaceTargets166(w, from).Where(v => v != from).Select(v => (v, owner.ReplaceValueName166(w, v))));
        }

        internal void OnScopeChanged(object? a, SelectionChangedEventArgs b)
        {
            // The to list is refilled after the from list, since its choices depend on the chosen
            // from value.
            FillFrom();
            FillTo();
        }

        internal void OnWhatChanged(object? a, SelectionChangedEventArgs b)
        {
            FillFrom();
            FillTo();
        }

        internal void OnFromChanged(object? a, SelectionChangedEventArgs b)
        {
            FillTo();
        }

        internal void OnReplace(object? a, RoutedEventArgs b)
        {
            // Both boxes need a chosen item with an int tag before anything is replaced.
            if (fromBox.SelectedItem is not ComboBoxItem { Tag: int from } || toBox.SelectedItem is not ComboBoxItem { Tag: int to })
            {
                result.Text = "Choose what to find and what to put instead.";
                return;
            }
            if (scopeBox.SelectedItem is ComboBoxItem { Tag: true } && owner.SelectionBounds166() == null)
            {
                result.Text = "Nothing is selected: select an area on the map first.";
                return;
            }
            int changed = owner.Replace166(What(), from, to, Scope());
            // Shows whatever status text the owner holds after Replace166.
            result.Text = owner.StudioStatus.Text;
            if (changed > 0)
            {
                // The counts in the from list change after a replace, so both lists are rebuilt.
                FillFrom();
                FillTo();
            }
        }

        internal void OnClosed(object? a, EventArgs b)
        {
            owner._findReplaceWindow166 = null;
        }
    }

    private sealed partial class ArchiveMapReader
    {
        public TrcArchive arc;
        public PwarMap[] originals;

        internal PwarMap ReadMap(int i)
        {
            // Each map takes nine consecutive entries as its sections: map 2 reads entries 18 to
            // 26, which CustomMapFile turns into a map.
            return new CustomMapFile { Sections = arc.Entries.Skip(i * 9).Take(9).Select(arc.ReadEntryBytes).ToArray() }.ToMap();
        }
    }
}
