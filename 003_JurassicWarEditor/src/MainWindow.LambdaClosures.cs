/*
 * Supplies small named helpers that the editor window uses in place of inline lambdas, and applies
 * a map prefab to the current map. The Lambdas helpers are stateless: they project, filter,
 * compare and format values for LINQ queries and UI lists. PrefabStamp carries a placement
 * position and options into Apply, which edits the owner's map in three steps: it clears objects
 * under the prefab, merges terrain cell by cell, then places the prefab's stamps, counting changed
 * tiles, skipped stamps and placed objects. The three helper classes after it hold per-cell checks
 * that read a PrefabStamp's position and prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Maps.WorldRules;
using System.Buffers.Binary;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private sealed partial class Lambdas
    {
        /// <summary>
        /// One shared instance serves every caller, because no method reads or writes instance
        /// state.
        /// </summary>
        public static readonly Lambdas Instance = new();

        /// <summary>
        /// Returns false for a kind name that does not parse (case-insensitive) and for kinds
        /// without a tribe. Units, critters and buildings are flagged when their tribe lies outside
        /// 0 to 8.
        /// </summary>
        internal bool HasOutOfRangeTribe(MapStampItem i)
        {
            return Enum.TryParse<AssetKind>(i.Kind, true, out var kind)
                && kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building
                && i.Tribe is < 0 or > 8;
        }

        /// <summary>
        /// Enum.Parse throws on a kind name that is not an AssetKind, so callers should pass only
        /// stamps whose kind is known to parse. ExplicitOriginal is copied separately because the
        /// constructor does not take it.
        /// </summary>
        internal AssetSelectionItem ToSelectionItem(MapStampItem item) => new(Enum.Parse<AssetKind>(item.Kind, true), item.Id,
            item.Tribe, item.RelX, item.RelY, item.Payload, item.AssetId)
        { ExplicitOriginal = item.ExplicitOriginal };

        internal bool IsTribeAsset(AssetSelectionItem i)
            => i.Kind is AssetKind.Unit or AssetKind.Critter or AssetKind.Building;

        internal bool IsItem(AssetSelectionItem i)
        {
            return i.Kind is AssetKind.Item;
        }

        /// <summary>
        /// Any caption not listed here, including an unknown or misspelled one, falls through to
        /// the Items filter.
        /// </summary>
        internal AssetSelectionFilter FilterForKind(string k)
        {
            return k switch
            {
                ActionUnitCaption => AssetSelectionFilter.Units,
                "Critter" => AssetSelectionFilter.Critters,
                "Building" => AssetSelectionFilter.Buildings,
                "Tree" => AssetSelectionFilter.Trees,
                _ => AssetSelectionFilter.Items,
            };
        }

        internal int PointX(MapPoint p) => p.X;

        internal int PointY(MapPoint p) => p.Y;

        internal AssetChoice ToAssetChoice(CustomAssetPack.Definition a) => new(a.Id, a.Name, false);

        internal Guid DefinitionId(CustomAssetPack.Definition a) => a.Id;

        internal IEnumerable<UnitVariant> TribeUnits(Tribe t) => t.Units;

        internal CustomAssetPack PackOf((AssetPackReference Reference, CustomAssetPack Pack) p) => p.Pack;

        internal int IndexKey(KeyValuePair<int, CustomAssetPack.Definition> p) => p.Key;

        internal CustomAssetPack.Definition IndexValue(KeyValuePair<int, CustomAssetPack.Definition> p) => p.Value;

        internal Guid GuidKey(KeyValuePair<Guid, CustomAssetPack.Definition> p) => p.Key;

        internal CustomAssetPack.Definition GuidValue(KeyValuePair<Guid, CustomAssetPack.Definition> p) => p.Value;

        internal int Identity(int o) => o;

        internal ListBoxItem ToPackListItem(AssetPackReference p) => new() { Content = new TextBlock { Text = $"{p.Name}\n{p.Sha256}", TextWrapping = TextWrapping.Wrap }, Tag = p, HorizontalContentAlignment = HorizontalAlignment.Stretch };

        internal string PrefixNewLine(string w) => "\n" + w;

        internal Guid ReferenceId(AssetPackReference r) => r.Id;

        internal Guid ReferenceKey(AssetPackReference r) => r.Id;


        /// <summary>
        /// Treats the zero value of AutoTileGround as "no ground chosen".
        /// </summary>
        internal bool IsGroundSet(AutoTileGround g) => g != 0;

        internal int RowOf((int Column, int Row) k) => k.Row;

        internal int SameTile(int t) => t;

        /// <summary>
        /// Reports whether any event of the trigger has the kind "Diplomacy"; a trigger with no
        /// events gives false.
        /// </summary>
        internal bool HasDiplomacyEvent(CustomMapFile.TriggerBox t) => t.Events.Any(e => e.Kind == "Diplomacy");

        internal bool IsNonNegative(int v) => v >= 0;

        internal bool IsVisibleFileChoice(System.Windows.Window w) => w is FileOpenChoiceWindow && w.IsVisible;

        internal void NoOp()
        {
        }

        /// <summary>
        /// Text that does not parse as an integer counts as changed, so an invalid entry is still
        /// passed on to be saved or checked.
        /// </summary>
        internal bool TextFieldChanged((TextBox Box, int Value) f) => !int.TryParse(f.Box.Text, out var v) || v != f.Value;

        internal (TextBox Box, string Text) TextFieldValue((TextBox Box, int Value) f) => (f.Box, f.Box.Text);

        /// <summary>
        /// A selection that is not an int, or no selection at all, counts as unchanged, unlike the
        /// text-field check above.
        /// </summary>
        internal bool ComboFieldChanged((ComboBox Box, int Value) f)
        {
            return f.Box.SelectedValue is int v && v != f.Value;
        }

        internal (ComboBox Box, object SelectedValue) ComboFieldValue((ComboBox Box, int Value) f) => (f.Box, f.Box.SelectedValue);

        internal string NodeKey<T>(KeyValuePair<string, JsonNode?> e) where T : class => e.Key;

        internal (MapNote166 Note, int Index) WithIndex(MapNote166 n, int i) => (n, i);

        internal string FileNameOf(string p) => Path.GetFileName(p);

        internal int BitmapWidth(System.Drawing.Bitmap s) => s.Width;

        internal int BitmapHeight(System.Drawing.Bitmap s) => s.Height;

        internal string CardSha256((string Sha256, Image Thumbnail, TextBlock SpriteSize, TextBlock DecodedSize, TextBlock Type, TextBlock References) card) => card.Sha256;

        /// <summary>
        /// A null array counts as zero bytes.
        /// </summary>
        internal long ByteCount(byte[]? b) => b?.Length ?? 0;

        /// <summary>
        /// Sums the sizes of both the undo and redo stacks, because the snapshots held in memory
        /// come from both.
        /// </summary>
        internal long HistorySize(UndoRedoState s) => s.Undo.Sum(SnapshotSize) + s.Redo.Sum(SnapshotSize);

        internal IEnumerable<MapEditSnapshot> HistorySnapshots(UndoRedoState h) => h.Undo.Concat(h.Redo);
        internal long SnapshotByteCount(byte[]? b) => b?.Length ?? 0;


        internal int CompareCameraTribe(CustomMapFile.CameraStart a, CustomMapFile.CameraStart b) => a.Tribe.CompareTo(b.Tribe);

        internal bool IsSpellTemplate(CustomAssetPack.Definition a) => SpellAnimationCatalog.IsTemplate(a.Template);

        /// <summary>
        /// Packs the source cell into one key as row * 256 + column, so source (4, 2) gives 516.
        /// </summary>
        internal int SourceKey((MapPoint Source, MapPoint Destination, SymmetryTurn166 Turn) t) => t.Source.Y * 256 + t.Source.X;

        internal int CellX(MapPoint c) => c.X;

        internal int CellY(MapPoint c) => c.Y;

        internal int CompareStartTribe(CustomMapFile.CameraStart a, CustomMapFile.CameraStart b) => a.Tribe.CompareTo(b.Tribe);

        /// <summary>
        /// Maps each current value to the int Tag of the item chosen in its combo box, or back to
        /// itself when nothing tagged is selected. ToDictionary throws if two rows share the same
        /// current value.
        /// </summary>
        internal IReadOnlyDictionary<int, int> ToRemap(List<(int Current, ComboBox Box)> row)
        {
            return row.ToDictionary(r => r.Current, r =>
                r.Box.SelectedItem is ComboBoxItem item && item.Tag is int t ? t : r.Current);
        }

        /// <summary>
        /// X comes from the low 16 bits. Y is masked to 16 bits after shifting by 16.
        /// </summary>
        internal MapPoint UnpackPoint(int p) => new(p & 65535, p >> 16 & 65535);

        internal (int Id, string Name) AssetOption(int id) => (id, EventWorkflowModel.AssetName(id));

        internal (int Id, string Name) SoundOption(int id) => (id, RetailSoundCatalog.Label(id));

        /// <summary>
        /// Tribe 8 always gets the fixed wildlife label. Other ids use the event-model names when
        /// Fix166Events.TribeNames is set, and the general tribe label otherwise.
        /// </summary>
        internal (int Id, string Name) TribeOption(int id) => (id,
            id == 8 ? "Wildlife (original wild example required)"
            : Fix166Events.TribeNames ? EventWorkflowModel.TribeName(id)
            : GameNames.GetTribeLabel(id));

        /// <summary>
        /// A null trigger, or null Id and Name, give empty text, so those keys all compare equal.
        /// </summary>
        internal string TriggerKey(CustomMapFile.TriggerBox? o) => $"{o?.Id}{o?.Name}";

        /// <summary>
        /// Flags any character outside the printable ASCII range 32 to 126.
        /// </summary>
        internal bool IsOutsideAscii(char c) => c < (char)32 || c > (char)126;

        internal bool IsOutsidePrintable(char c) => c < (char)32 || c > (char)126;

        internal bool IsOutsideTickerRange(char c) => c < (char)32 || c > (char)126;

        internal bool HasText(KeyValuePair<string, TextBox> p) => p.Value.Text.Length > 0;

        internal string FieldKey(KeyValuePair<string, TextBox> p) => p.Key;

        internal string FieldText(KeyValuePair<string, TextBox> p) => p.Value.Text;

        /// <summary>
        /// A ticker value is rejected when it is longer than 80 characters or contains any control
        /// character.
        /// </summary>
        internal bool IsInvalidTicker(string v) => v.Length > 80 || v.Any(char.IsControl);

        internal int StartTribe(TribeStart s) => s.Tribe;

        internal int? AsNullable(int t) => t;

        /// <summary>
        /// Example: counter "score" with Start 5 and Show set gives "score = 5 show". The invariant
        /// culture keeps the number free of locale formatting.
        /// </summary>
        internal string CounterLine(CustomMapFile.Counter c) => $"{c.Name} = {c.Start.ToString(CultureInfo.InvariantCulture)}{(c.Show ? " show" : "")}";

        internal string CounterName(CustomMapFile.Counter c) => c.Name;

        internal bool IsDuplicateGroup(IGrouping<string, CustomMapFile.Counter> g) => g.Count() > 1;

        /// <summary>
        /// True both for a null trigger and for a trigger whose Events list is null.
        /// </summary>
        internal bool HasNoEvents(CustomMapFile.TriggerBox? t)
        {
            return t?.Events is null;
        }

        internal string Quote(string n) => "\"" + n + "\"";

        /// <summary>
        /// Only fog reveals with a positive duration count as timed.
        /// </summary>
        internal bool IsTimedReveal(CustomMapFile.TriggerEvent e) => e.Kind == "RevealFog" && e.RevealSeconds > 0;

        internal string OptionName((int Id, string Name) p) => p.Name;

        internal ListBoxItem ToCellListItem((int Column, int Row, int Index) c) => new() { Content = $"Cell {c.Column}, {c.Row} · tile {c.Index}", Tag = c };

        /// <summary>
        /// Copies the four fields into a new reference, so later edits to the copy do not change
        /// the original object.
        /// </summary>
        internal AssetPackReference CloneReference(AssetPackReference r) => new() { Id = r.Id, Name = r.Name, Sha256 = r.Sha256, SourcePath = r.SourcePath };

        internal bool HasSpellTemplate((AssetPackReference Reference, CustomAssetPack Pack) p) => p.Pack.Assets.Any(a => SpellAnimationCatalog.IsTemplate(a.Template));

        internal string FormatInt(int i) => i.ToString();


        internal bool IsZero(byte value) => value == 0;
    }
    /// <summary>
    /// Holds the inputs for one prefab placement: the owner window, the top-left map cell (x, y),
    /// the prefab, and whether terrain and objects are applied. Apply adds to the tiles, skipped
    /// and objects counters as it works.
    /// </summary>
    private sealed class PrefabStamp
    {
        public MainWindow owner;
        public int x;
        public MapPrefab166 prefab;
        public int y;
        public bool objectsOn;
        public bool terrainOn;
        public int tiles;
        public int skipped;
        public int objects;

        /// <summary>
        /// A stamp without an asset id (Guid.Empty) is never reported as unknown; only ids missing
        /// from the owner's independent assets are.
        /// </summary>
        internal bool HasUnknownAsset(MapStampItem i)
        {
            return i.AssetId != Guid.Empty && !owner._independentAssets.ContainsKey(i.AssetId);
        }

        /// <summary>
        /// Returns true on every path that returns; a removal failure while clearing the area
        /// throws instead. Changes made before a throw are not undone here.
        /// </summary>
        internal bool Apply()
        {
            var map = owner._currentMap;
            var terrain = owner.TerrainRules();
            // The right and bottom edges are inclusive: a 3-wide prefab at x 10 covers columns 10
            // to 12.
            var right = x + prefab.Width - 1;
            var bottom = y + prefab.Height - 1;

            if (objectsOn)
            {
                // Each active slot is copied to a list first because removing nodes while
                // enumerating could change the active set.
                foreach (var slot in MapStartLocations.Active(map).ToList())
                {
                    var p = MapStartLocations.Position(map, slot);
                    // Only slots whose marker byte equals 2 and whose position lies inside the
                    // prefab rectangle are returned to the free pool.
                    if (map.OB[slot + 87] == 2 && p.X >= x && p.X <= right && p.Y >= y && p.Y <= bottom && !owner.TryReturnObNodeToFreePool(map.OB, slot))
                        throw new InvalidOperationException("An object under the prefab could not be removed.");
                }

                // Items are cleared by their stored column and row; the offset list is copied
                // first because removal edits OI.
                foreach (var offset in MapGround166.ItemOffsets(map).ToList())
                    if (map.OI[offset + 1] >= x && map.OI[offset + 1] <= right
                        && map.OI[offset + 2] >= y && map.OI[offset + 2] <= bottom
                        && !owner.TryRemoveItemAtTileSlot(map.OI[offset + 1], map.OI[offset + 2], offset))
                        throw new InvalidOperationException("An item under the prefab could not be removed.");
                // The unit entry list is rebuilt at once so later steps see the map after the
                // clearing.
                owner._currentUnitEntries = owner.ExtractUnitEntries(map);
            }
            // Occupancy is taken after the clearing, so only objects outside the prefab, or not
            // removed, can block terrain changes below.
            var occupied = MapGround166.Occupied(map, false, true);

            if (terrainOn || objectsOn)
            {
                // The conversion is needed only when the prefab's tileset differs from the map's;
                // with matching tilesets the tiles are copied unchanged.
                var conversion = prefab.Tileset == map.TilesetId ? null : owner.TerrainConversion();
                for (int localRow = 0; localRow < prefab.Height; localRow++)
                {
                    for (int localColumn = 0; localColumn < prefab.Width; localColumn++)
                    {
                        var column = x + localColumn;
                        var row = y + localRow;
                        var oldTile = map.GetBg(column, row);
                        // Prefab terrain is stored row by row: local cell (2, 1) of a 5-wide
                        // prefab is index 1 * 5 + 2 = 7.
                        var sourceTile = prefab.Terrain[(localRow * prefab.Width) + localColumn];
                        if (conversion is not null)
                            sourceTile = conversion.ConvertTile(sourceTile, prefab.Tileset, map.TilesetId);
                        // The base tile id comes from the prefab only when terrain is on;
                        // otherwise the map's current base tile is kept.
                        var tileId = terrainOn ? sourceTile & BaseTileIdMask : oldTile & BaseTileIdMask;
                        var walkable = terrain.Walkable(map.TilesetId, (ushort)tileId);
                        // A cell that would become unwalkable is left alone when something already
                        // stands on it, keyed as row * 256 + column.
                        if (!walkable && occupied.Contains((row * 256) + column))
                            continue;
                        // The bits above the base id follow the objects option the same way the
                        // base id follows the terrain option.
                        var objectFluff = objectsOn ? sourceTile & UpperNonFlipMask : oldTile & UpperNonFlipMask;
                        // Those upper bits are dropped on unwalkable tiles, so only walkable cells
                        // keep them.
                        var merged = (ushort)(tileId | (walkable ? objectFluff : 0));
                        if (merged != oldTile)
                        {
                            // The tiles counter rises only when the base id changes; a change in
                            // the upper bits alone is written but not counted.
                            if ((merged & BaseTileIdMask) != (oldTile & BaseTileIdMask))
                                tiles++;
                            map.SetBg(column, row, merged);
                        }
                    }
                }
            }

            if (objectsOn)
            {
                // Cells taken by objects already on the map; new footprints are added as stamps
                // are placed.
                var placed = MapGround166.Occupied(map, true, false);
                // Under the one-ground rule, fix maps occupied cells to a claim value and switches
                // placement to the MapFix166 checks below.
                var fix = MainWindow.OneGroundRule167
                    ? MapFix166.OccupiedCells(map, null)
                    : null;
                // Counts, per prefab-relative cell, how many non-item stamps with ids 1 to 39
                // other than 11 cover it; a count above 1 marks a shared cell.
                var shared = new Dictionary<(int Column, int Row), int>();
                if (fix is not null)
                    foreach (var stamp in prefab.Items)
                    {
                        if (!string.Equals(stamp.Kind, "Item", StringComparison.OrdinalIgnoreCase)
                            && stamp.Id >= 1 && stamp.Id <= 39 && stamp.Id != 11)
                            foreach (var cell in MapStartLocations.Footprint(stamp.Id,
                                new MapPoint(stamp.RelX, stamp.RelY)))
                                shared[(cell.X, cell.Y)] = shared.GetValueOrDefault((cell.X, cell.Y)) + 1;
                    }
                foreach (var stamp in prefab.Items)
                {
                    // Stamps whose kind does not parse are counted as skipped rather than stopping
                    // the whole prefab.
                    if (!Enum.TryParse<AssetKind>(stamp.Kind, true, out var kind))
                    {
                        skipped++;
                        continue;
                    }

                    var column = x + stamp.RelX;
                    var row = y + stamp.RelY;
                    // Edit mode is forced on for each placement and restored in the finally block,
                    // which also runs on every continue inside the try.
                    var wasEditMode = owner._editMode;
                    try
                    {
                    owner._editMode = true;
                    if (kind == AssetKind.Item)
                    {
                        // An item is skipped when its tile already holds one; item stamps are
                        // placed with tribe -1 and no asset id.
                        if (owner.TileHasItemInOi(map.OI, column, row, map.Width, map.Height)
                            || !owner.PlaceAssetAtTile(new(kind, stamp.Id, -1, 0, 0, stamp.Payload, default), column, row))
                        {
                            skipped++;
                            continue;
                        }
                    }
                    else
                    {
                        var footprint = MapStartLocations.Footprint(stamp.Id, new MapPoint(column, row)).ToArray();
                        if (fix is not null)
                        {
                            // With the rule on, any footprint cell outside the map skips the
                            // stamp, including negative coordinates.
                            if (footprint.Any(c => c.X < 0 || c.Y < 0 || c.X >= map.Width || c.Y >= map.Height))
                            {
                                skipped++;
                                continue;
                            }

                            var ownedStructure = false;
                            // When placement reports a problem, the stamp may still be placed if
                            // its footprint was unwalkable or shared in the prefab, and either the
                            // prefab footprint is not entirely walkable or every footprint cell on
                            // the map has walkable base ground.
                            if (MapFix166.PlacementProblem(map, terrain, stamp.Id, column, row, fix) is not null)
                            {
                                var unwalkableSource = footprint.Any(c => !terrain.Walkable(prefab.Tileset, PrefabTileAt(c)));
                                // Footprint cells are in map coordinates, so x and y are
                                // subtracted to look up the prefab-relative counts.
                                var sharedCell = footprint.Any(c => shared.GetValueOrDefault((c.X - x, c.Y - y)) > 1);
                                var walkableSource = footprint.All(c => terrain.Walkable(prefab.Tileset, (ushort)(PrefabTileAt(c) & BaseTileIdMask)));
                                ownedStructure = stamp.Id != 11 && (unwalkableSource || sharedCell)
                                    && (!walkableSource || footprint.All(c => MapGround166.WalkableBase(terrain, map, c.X, c.Y)));
                                if (!ownedStructure)
                                {
                                    skipped++;
                                    continue;
                                }
                            }

                            // Reads the 32-bit little-endian value at offset 194 of GI before
                            // placing, to record it against the new footprint cells.
                            var claim = (int)BinaryPrimitives.ReadUInt32LittleEndian(map.GI.AsSpan(194));
                            var decided = owner._groundRuleDecided167;
                            bool stampPlaced;
                            try
                            {
                                // The ground-rule flag is set only for the duration of this
                                // placement and restored in finally, even if placement throws.
                                owner._groundRuleDecided167 = decided || ownedStructure;
                                stampPlaced = owner.PlaceAssetAtTile(new(kind, stamp.Id, stamp.Tribe, 0, 0, stamp.Payload, stamp.AssetId) { ExplicitOriginal = stamp.ExplicitOriginal }, column, row);
                            }
                            finally
                            {
                                owner._groundRuleDecided167 = decided;
                            }
                            if (!stampPlaced)
                            {
                                skipped++;
                                continue;
                            }
                            // Footprint cells are claimed for every placed stamp except id 11, and
                            // TryAdd keeps any claim that already exists.
                            if (stamp.Id != 11)
                                foreach (var cell in footprint)
                                    fix.TryAdd(cell, claim);
                        }
                        else if (footprint.Any(c => c.X >= map.Width || c.Y >= map.Height || placed.Contains((c.Y * 256) + c.X) || (stamp.Id != 11 && !MapGround166.WalkableBase(terrain, map, c.X, c.Y)))
                            || !owner.PlaceAssetAtTile(new(kind, stamp.Id, stamp.Tribe, 0, 0, stamp.Payload, stamp.AssetId) { ExplicitOriginal = stamp.ExplicitOriginal }, column, row))
                        {
                            skipped++;
                            continue;
                        }
                        foreach (var cell in footprint)
                            placed.Add((cell.Y * 256) + cell.X);
                    }

                    }
                    finally
                    {
                        owner._editMode = wasEditMode;
                    }
                    // Reached only when the stamp was placed, so objects counts placements and
                    // skipped counts the rest.
                    objects++;
                }

                // Unit entries and the jump index are rebuilt once after all stamps rather than
                // after each placement.
                owner._currentUnitEntries = owner.ExtractUnitEntries(map);
                owner.RebuildAssetJumpIndex();
            }
            return true;
        }

        /// <summary>
        /// Cells outside the prefab return tile 0, so footprints that stick out of the prefab are
        /// checked against that tile.
        /// </summary>
        internal ushort PrefabTileAt(MapPoint c)
        {
            var localColumn = c.X - x;
            var localRow = c.Y - y;
            return localColumn < 0 || localRow < 0 || localColumn >= prefab.Width || localRow >= prefab.Height
                ? (ushort)0
                : prefab.Terrain[(localRow * prefab.Width) + localColumn];
        }
    }
    /// <summary>
    /// Holds the map, terrain catalog and owning stamp that its checks read, plus delegate fields
    /// for those checks.
    /// </summary>
    private sealed class PrefabStampCells
    {
        public PwarMap map;
        public TerrainCatalog terrain;
        public MainWindow.PrefabStamp outer;
        public Func<MapPoint, bool> outsideMapCheck;
        public Func<MapPoint, bool> unwalkableSourceCheck;
        public Func<MapPoint, bool> walkableSourceCheck;
        public Func<MapPoint, bool> walkableBaseCheck;

        internal bool IsOutsideMap(MapPoint c)
        {
            // Same bounds test as the footprint check in Apply: negative coordinates and cells at
            // or past the width or height are outside.
            return c.X < 0 || c.Y < 0 || c.X >= map.Width || !(c.Y < map.Height);
        }

        internal bool IsSourceUnwalkable(MapPoint c)
        {
            // Checks the raw prefab tile, upper bits included, whereas the walkable check below
            // masks them to the base id first.
            return !terrain.Walkable(outer.prefab.Tileset, outer.PrefabTileAt(c));
        }

        internal bool IsSourceWalkable(MapPoint c)
        {
            return terrain.Walkable(outer.prefab.Tileset, (ushort)(outer.PrefabTileAt(c) & BaseTileIdMask));
        }

        internal bool IsWalkableBase(MapPoint c)
        {
            return MapGround166.WalkableBase(terrain, map, c.X, c.Y);
        }
    }
    /// <summary>
    /// Keeps the shared-cell counts and the taken cell keys that its check and PrefabStampEntry
    /// read.
    /// </summary>
    private sealed class PrefabStampShared
    {
        public Dictionary<(int Column, int Row), int> shared;
        public HashSet<int> taken;
        public MainWindow.PrefabStampCells outer;
        public Func<MapPoint, bool> sharedCellCheck;

        internal bool IsSharedCell(MapPoint c)
        {
            // Converts map coordinates back to prefab-relative ones through the stamp's origin
            // before looking up the count.
            return shared.GetValueOrDefault((c.X - outer.outer.x, c.Y - outer.outer.y)) > 1;
        }
    }
    private sealed class PrefabStampEntry
    {
        public MapStampItem stamp;
        public MainWindow.PrefabStampShared outer;

        /// <summary>
        /// Mirrors the non-rule check in Apply: past the right or bottom edge, a taken key (row *
        /// 256 + column), or, for ids other than 11, no walkable base ground.
        /// </summary>
        internal bool IsBlocked(MapPoint c)
        {
            return c.X >= outer.outer.map.Width || c.Y >= outer.outer.map.Height || outer.taken.Contains((c.Y * 256) + c.X) || (stamp.Id != 11 && !MapGround166.WalkableBase(outer.outer.terrain, outer.outer.map, c.X, c.Y));
        }
    }
}
