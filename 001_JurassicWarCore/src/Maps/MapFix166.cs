/*
 * Decides where units and buildings may stand on a map, and reads editor switches from the
 * environment. OnGround picks which active slots claim ground. OccupiedCells and GroundWarnings
 * both walk MapStartLocations.Active and expand each slot's Footprint at its Position into cells.
 * A caller can pass the map from OccupiedCells into PlacementProblem to test a proposed spot.
 * GroundWarnings reports entities that already stand on unwalkable ground or units that stand
 * inside a building's cells.
 */
namespace JurassicWar.Core.Maps;

public static class MapFix166
{
    public const string GroundEdge = "Place the whole footprint inside the map.";
    public const string GroundBlocked = "Units and buildings need clear ground: not water, cliffs, rock or trees.";
    public const string GroundTaken = "Another unit or building already stands there.";

    /// <summary>
    /// An unset variable yields null, which is not "0", so every switch defaults to on; any other
    /// text, even "false", also counts as on.
    /// </summary>
    static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";

    /// <summary>
    /// Bounds are tested first so GetBg is only reached for in-map coordinates, and an off-map cell
    /// is simply not walkable.
    /// </summary>
    public static bool WalkableCell(PwarMap map,TerrainCatalog terrain,int x,int y) =>
        x>=0 && y>=0 && x<map.Width && y<map.Height && terrain.Walkable(map.TilesetId,map.GetBg(x,y));

    /// <summary>
    /// Slots listed in except add no cells, so a slot can be checked against everything but itself.
    /// On the first conflict the earlier slot in Active order keeps the cell.
    /// </summary>
    // Whether the entity at b takes its cells on the ground: not the flyer (11), alive, bit 0 of +87
    // clear and not in mode 0x60. Occupancy, the ground warnings and the map check share it.
    public static bool OnGround(PwarMap map,int b)=>map.OB[b]!=11 && map.OB[b+10]!=0 && (map.OB[b+87]&1)==0 && (map.OB[b+39]&0xF0)!=0x60;

    public static Dictionary<MapPoint,int> OccupiedCells(PwarMap map,ISet<int>? except=null)
    {
        var result=new Dictionary<MapPoint,int>();
        IReadOnlyList<int> ids;
        // Diagnostics and automation may inspect malformed maps. Return the
        // cells found so far rather than turning a drawn warning into a fatal
        // exception.
        try{ids=MapStartLocations.Active(map);}
        catch(InvalidDataException){return result;}
        foreach(var b in ids)
        {
            if(except!=null && except.Contains(b))continue;
            if(!OnGround(map,b))continue;
            // Position supplies the slot's tile and Footprint expands it by entity type, so a
            // multi-cell building adds one key per covered cell, each mapping back to offset b.
            foreach(var cell in MapStartLocations.Footprint(map.OB[b],MapStartLocations.Position(map,b)))result.TryAdd(cell,b);
        }
        return result;
    }

    public static string? PlacementProblem(PwarMap map,TerrainCatalog terrain,int id,int x,int y,IReadOnlyDictionary<MapPoint,int> occupied)
    {
        foreach(var cell in MapStartLocations.Footprint(id,new MapPoint(x,y)))
        {
            // The edge test runs before the id 11 exemptions, so even the meteor must keep its
            // whole footprint inside the map.
            if(cell.X<0 || cell.Y<0 || cell.X>=map.Width || cell.Y>=map.Height)return GroundEdge;
            // A building on water or rock would look plausible yet units could
            // not reach it. The meteor is the one deliberate exception - it
            // belongs above the ground.
            if(id!=11 && !WalkableCell(map,terrain,cell.X,cell.Y))return GroundBlocked;
            if(id!=11 && occupied.ContainsKey(cell))return GroundTaken;
        }
        // Null means every cell passed; otherwise only the first failing cell's message is
        // returned, in footprint order.
        return null;
    }

    public static IEnumerable<MapIntegrityValidator.Issue> GroundWarnings(PwarMap map,TerrainCatalog terrain)
    {
        IReadOnlyList<int> ids;
        try{ids=MapStartLocations.Active(map);}
        catch(InvalidDataException){yield break;}
        // Buildings are gathered in a full first pass so the second pass can find a unit under any
        // building, whatever their order in Active.
        var buildings=new Dictionary<MapPoint,int>();
        foreach(var b in ids)
        {
            byte t=map.OB[b];
            // Only types 26 to 39 count as buildings here; they must also pass OnGround.
            if(t<26 || t>39 || !OnGround(map,b))continue;
            foreach(var c in MapStartLocations.Footprint(map.OB[b],MapStartLocations.Position(map,b)))buildings.TryAdd(c,b);
        }
        foreach(var b in ids)
        {
            int id=map.OB[b];
            // Ids outside 1 to 39, including 0, produce no warnings at all.
            if(id<1 || id>39 || !OnGround(map,b))continue;
            var at=MapStartLocations.Position(map,b);
            // Only the right and bottom edges are trimmed; cells with negative coordinates stay
            // and fail WalkableCell, so a footprint past the top or left edge still warns.
            var cells=MapStartLocations.Footprint(id,at).Where(c=>c.X<map.Width && c.Y<map.Height).ToArray();
            if(cells.Any(c=>!WalkableCell(map,terrain,c.X,c.Y)))
                yield return new MapIntegrityValidator.Issue(
                    id>=26
                        ? $"Building at tile {at.X},{at.Y} stands on blocked ground (water, cliff, rock or a tree). Walking units cannot move there; move it to clear ground."
                        : $"Unit at tile {at.X},{at.Y} stands on blocked ground (water, cliff, rock or a tree). Walking units cannot move there; move it to clear ground.",
                    MapIntegrityValidator.Severity.Warning,null,$"OB slot {b/96}",IssueSource.Editor);
            int builtUnder=0;
            // Only units are tested against buildings, and the loop stops at the first hit, so
            // each unit gets at most one overlap warning.
            if(id<26)
                foreach(var c in cells)
                    if(buildings.TryGetValue(c,out int other) && other!=b){builtUnder=other;break;}
            if(builtUnder!=0)
                yield return new MapIntegrityValidator.Issue($"Unit at tile {at.X},{at.Y} stands under the building in slot {builtUnder/96}. Move one of them.",
                    MapIntegrityValidator.Severity.Warning,null,$"OB slot {b/96}",IssueSource.Editor);
        }
    }

    /// <summary>
    /// Each switch is read once in the static initializer; changing the variable later has no
    /// effect until the process restarts.
    /// </summary>
    public static bool TerrainClipboard{get;}=Read("JW_EDITOR_TERRAIN_CLIPBOARD");
    public static bool EditCheck{get;}=Read("JW_EDITOR_EDIT_CHECK");
    public static bool GroundCheck{get;}=Read("JW_EDITOR_GROUND_CHECK");
    public static bool OnePaste{get;}=Read("JW_EDITOR_ONE_PASTE");
    public static bool RightClick{get;}=Read("JW_EDITOR_RIGHT_CLICK");
    public static bool ShapeArea{get;}=Read("JW_EDITOR_SHAPE_AREA");
    public static bool InspectorCheck{get;}=Read("JW_EDITOR_INSPECTOR_CHECK");
    public static bool FocusGroup{get;}=Read("JW_EDITOR_FOCUS_GROUP");
    public static bool ScreenDrag{get;}=Read("JW_EDITOR_SCREEN_DRAG");
    public static bool RemovalFix{get;}=Read("JW_EDITOR_REMOVAL_FIX");
    public static bool TreeDrop{get;}=Read("JW_EDITOR_TREE_DROP");
    public static bool DiagLog{get;}=Read("JW_EDITOR_DIAG_LOG");
    public static bool DirtyRedraw{get;}=Read("JW_EDITOR_DIRTY_REDRAW");
    public static bool Texts{get;}=Read("JW_EDITOR_TEXTS166");
    public static bool IdleScan{get;}=Read("JW_EDITOR_IDLE_SCAN");
    public static bool VisibleLayers{get;}=Read("JW_EDITOR_VISIBLE_LAYERS");
    public static bool TargetedRefresh{get;}=Read("JW_EDITOR_TARGETED_REFRESH");
    public static bool HdCrcCache{get;}=Read("JW_EDITOR_HD_CRC_CACHE");
    public static bool AutoTileFast{get;}=Read("JW_EDITOR_AUTOTILE_FAST");
    public static bool SelectionLayer{get;}=Read("JW_EDITOR_SELECTION_LAYER");
    public static bool MaterialBrush{get;}=Read("JW_EDITOR_MATERIAL_BRUSH");
    public static bool Keys{get;}=Read("JW_EDITOR_KEYS166");
    public static bool UndoFocus{get;}=Read("JW_EDITOR_UNDO_FOCUS");
    public static bool PlaytestLoop{get;}=Read("JW_EDITOR_PLAYTEST_LOOP");
    public static bool TinyMapWarn{get;}=Read("JW_EDITOR_TINY_MAP_WARN");
    public static bool DragMove{get;}=Read("JW_EDITOR_DRAG_MOVE");
}
