/*
 * Mirrors part of the open map onto the other parts of a symmetry plan when the symmetry preview
 * is confirmed, using the options held in _symmetryOptions166. The local ApplySymmetry works in
 * fixed stages: it captures source units and items, clears the target part, checks free slots,
 * rewrites target terrain, then places the copies turn by turn before optionally mirroring events.
 * The click handler wraps that work with a payload snapshot so the whole reflection becomes one
 * undo step. It then refreshes the layer toggles, the map, the units and the canvas, and reports
 * the result in the status bar.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Audio;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Scripting;
using JurassicWar.Render;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private void BeginSymmetryPreview166_Click(object sender,RoutedEventArgs e)
    {
        // Nothing happens without a plan; the _editMode value read here is put back by the outer
        // finally, however the method exits.
        var o=_symmetryOptions166; if(o.Plan is null)return; var plan=o.Plan; bool objectsOn=o.Objects,terrainOn=o.Terrain,eventsOn=o.Events; bool old=_editMode;
        TerrainMirror166? mirror=null; int tiles=0,keptTiles=0,skipped=0,objects=0,events=0,eventsSkipped=0;
        bool IsSource(MapPoint c)=>plan.InSource(c.X,c.Y);
        bool ApplySymmetry()
        {
            var map=_currentMap!; var terrain=TerrainRules();
            var targets=plan.Targets().ToList();
            // Target tiles are keyed as Y*256+X, so tile (3,2) becomes 515; the same key form is
            // used for every occupied set below.
            var targetKeys=targets.Select(t=>t.Item1.Y*256+t.Item1.X).ToHashSet();
            var copies=new List<(int Id,AssetSelectionItem Item,MapPoint Anchor,int W,int H)>();
            var itemCopies=new List<(byte[] Record,int Index,MapPoint Source)>();
            if(objectsOn)
            {
                // Capture the source objects first, then clear the target part
                // and check that every copy will find a free slot.
                foreach(var index in MapStartLocations.Active(map).AsEnumerable().Reverse())
                {
                    var user=_currentUnitEntries.FirstOrDefault(e=>e.MapIndex==index);
                    if(user is null||!IsSpawnable(user)||!TryGetAssetKindForUnit(user,out var kind))continue;
                    var pos=MapStartLocations.Position(map,index);var foot=MapStartLocations.Footprint((int)user.Id,pos).ToArray();
                    if(!foot.All(IsSource))continue;
                    // Width and height are measured from the anchor to the footprint's far corner:
                    // anchor (10,4) with the farthest cell at (11,5) gives w=2 and h=2.
                    int w=foot.Max(p=>p.X)-pos.X+1,h=foot.Max(p=>p.Y)-pos.Y+1;
                    copies.Add((index,new AssetSelectionItem(kind,(int)user.Id,(int)user.Tribe,payload:CopyUnitPayload(user),assetId:user.AssetId){ExplicitOriginal=IsExplicitOriginal(index)},pos,w,h));
                }
                // Each item is an 8-byte record in OI at offset i, with its X and Y in the second
                // and third bytes; the record is copied now because clearing the target part
                // changes OI.
                foreach(int i in MapGround166.ItemOffsets(map).ToList())if(plan.InSource(map.OI[i+1],map.OI[i+2]))itemCopies.Add((map.OI.AsSpan(i,8).ToArray(),map.OI[i],new MapPoint(map.OI[i+1],map.OI[i+2])));
                foreach(int index in MapStartLocations.Active(map).ToList())
                {
                    var p=MapStartLocations.Position(map,index);
                    // Only entries whose byte at offset 87 is 2 and whose position lies outside
                    // the source part are returned to the free pool; if a return fails, the whole
                    // operation stops.
                    if(map.OB[index+87]==2&&!plan.InSource(p.X,p.Y)&&!TryReturnObNodeToFreePool(map.OB,index))throw new InvalidOperationException("An object in the target part could not be removed.");
                }
                foreach(int i in MapGround166.ItemOffsets(map).ToList()) if(targetKeys.Contains(map.OI[i+2]*256+map.OI[i+1]))
                    if(!TryRemoveItemAtTileSlot(map.OI[i+1],map.OI[i+2],i))throw new InvalidOperationException("An item in the target part could not be removed.");
                // Removing nodes changes OB, so the unit list is rebuilt before anything else
                // reads it.
                _currentUnitEntries=ExtractUnitEntries(map);
                // Free slots are counted after the clearing, so freed slots count toward the
                // total. Each captured unit and item needs one slot per turn: 3 units over 2 turns
                // need 6 entity slots.
                int freeU=EnumerateObPoolOffsets(map.GI,map.OB,194).Count(),freeI=EnumerateOiPool(map.GI,map.OI,210).Count(),needU=copies.Count*plan.Copies.Count,needI=itemCopies.Count*plan.Copies.Count;
                if(needU>freeU||needI>freeI)throw new InvalidOperationException($"Not enough free slots: the copies need {needU} entity and {needI} item slots; {freeU} and {freeI} are free.");
            }
            if(terrainOn|objectsOn)
            {
                // The mirror is built only when terrain is on; without it, each target keeps its
                // own base tile and only its upper bits can change.
                if(terrainOn)mirror=new TerrainMirror166(AutoTileRulesForMap(),terrain,map.TilesetId,WithPackTiles(GetCachedTerrain(map.TilesetId),map.TilesetId),_pal);
                var occupied=MapGround166.Occupied(map,false,true);
                foreach(var (from,to,turn) in targets)
                {
                    // Here `to` is the tile that is read and `from` is the tile that is written.
                    // The base id is rotated by the turn, and walkability is judged on the
                    // resulting tile.
                    var source=map.GetBg(to.X,to.Y); var old=map.GetBg(from.X,from.Y); int tile=terrainOn?mirror!.Turn(source&BaseTileIdMask,turn):old&BaseTileIdMask; bool walk=terrain.Walkable(map.TilesetId,(ushort)tile);
                    // Never put an unwalkable tile under a prop that still stands there.
                    if(!walk&&occupied.Contains(from.Y*256+from.X)){keptTiles++;continue;}
                    // Upper bits come from the source only when objects are copied, and they are
                    // dropped entirely on an unwalkable tile.
                    var upper=objectsOn?source&UpperNonFlipMask:old&UpperNonFlipMask; ushort value=(ushort)(tile|(walk?upper:0));
                    // The map is written only on a real change, and tiles counts only base-id
                    // changes, so an upper-bit-only change is written without being counted.
                    if(value!=old){ if((value&BaseTileIdMask)!=(old&BaseTileIdMask))tiles++; map.SetBg(from.X,from.Y,value); }
                }
            }
            if(objectsOn)
            {
                // Placed copies become occupied so a later turn never stacks onto
                // an earlier copy.
                var occupied=MapGround166.Occupied(map,true,false);
                // Assets whose source footprint is not grounded, or that overlap
                // another asset, may settle their copy under the one-ground rule.
                var oneRuleAssets=new HashSet<int>();
                var occupiedCells=OneGroundRule167?MapFix166.OccupiedCells(map,null):new Dictionary<MapPoint,int>();
                // Assets with id 11 are left out of the one-ground marking. When another index
                // already holds a cell, both assets are marked, so either may settle.
                if (OneGroundRule167) foreach (var(ownIndex,asset,anchor,_,_)in copies) if (asset.Id!=11)foreach(var cell in MapStartLocations.Footprint(asset.Id,anchor)){
                    if(!MapFix166.WalkableCell(map,terrain,cell.X,cell.Y))oneRuleAssets.Add(ownIndex);
                    if(occupiedCells.TryGetValue(cell,out int otherIndex)&&otherIndex!=ownIndex){oneRuleAssets.Add(ownIndex);oneRuleAssets.Add(otherIndex);}
                }
                for(int turnIndex=0;turnIndex<plan.Copies.Count;turnIndex++)
                {
                    var turn=plan.Copies[turnIndex];
                    // A turn with no owner table keeps every tribe as it is.
                    var owners=turnIndex<o.Owners.Count?o.Owners[turnIndex]:new Dictionary<int,int>();
                    foreach(var(index,asset,anchor,w,h) in copies)
                    {
                        var image=plan.ImageAnchor(anchor.X,anchor.Y,w,h,turn);
                        var cells=MapStartLocations.Footprint(asset.Id,image).ToArray();
                        bool settle=false;
                        if(OneGroundRule167)
                        {
                            if(cells.Any(c=>c.X<0||c.Y<0||c.X>=map.Width||c.Y>=map.Height)){skipped++;continue;}
                            // A blocked placement may still settle, but only for a marked asset.
                            // If the source footprint was grounded, every image cell must also be
                            // walkable.
                            if(MapFix166.PlacementProblem(map,terrain,asset.Id,image.X,image.Y,occupiedCells)!=null)
                            {
                                bool ownGrounded=MapStartLocations.Footprint(asset.Id,anchor).All(c=>MapFix166.WalkableCell(map,terrain,c.X,c.Y));
                                settle=oneRuleAssets.Contains(index)&&(!ownGrounded||cells.All(c=>MapFix166.WalkableCell(map,terrain,c.X,c.Y)));
                                if(!settle){skipped++;continue;}
                            }
                        }
                        else if(cells.Any(c=>occupied.Contains(c.Y*256+c.X))||asset.Id!=11&&cells.Any(c=>!MapFix166.WalkableCell(map,terrain,c.X,c.Y))){skipped++;continue;}
                        // Tribes 0 to 7 are remapped through the turn's table, so tribe 2 with
                        // {2:5} becomes 5; any other tribe is kept.
                        int owner=asset.Tribe>=0&&asset.Tribe<8&&owners.TryGetValue(asset.Tribe,out var target)?target:asset.Tribe;
                        // The payload is cloned so that setting the owner bytes for one turn does
                        // not alter the captured record used by later turns.
                        var payload=asset.Payload is {} original?(byte[])original.Clone():null;
                        if(payload is {Length:>2}&&owner>=0&&owner<8){payload[1]=payload[2]=(byte)owner;}
                        // The value at GI offset 194 is read before placing; it marks the new
                        // copy's cells and is handed to MirrorRoamingArea167.
                        int idBefore=(int)BinaryPrimitives.ReadUInt32LittleEndian(map.GI.AsSpan(194));
                        bool old=_editMode,groundedBefore=_groundRuleDecided167;
                        // The finally block restores both flags even when a failed placement
                        // leaves through continue, so a settle decision never outlives this one
                        // copy.
                        try{_editMode=true;_groundRuleDecided167=groundedBefore||settle;if(!PlaceAssetAtTile(asset with{Tribe=owner,Payload=payload},image.X,image.Y)){skipped++;continue;}} finally{_editMode=old;_groundRuleDecided167=groundedBefore;}
                        foreach(var c in cells){occupied.Add(c.Y*256+c.X);if(asset.Id!=11)occupiedCells.TryAdd(c,idBefore);}
                        MirrorRoamingArea167(map,plan,turn,asset,idBefore);
                        objects++;
                    }
                    foreach(var (record,index,source) in itemCopies)
                    {
                        var image=plan.Image(source.X,source.Y,turn);
                        // Never place over an item that already lies on the image tile.
                        if(TileHasItemInOi(map.OI,image.X,image.Y,map.Width,map.Height)){skipped++;continue;}
                        bool old=_editMode;try{_editMode=true;if(!PlaceAssetAtTile(new AssetSelectionItem(AssetKind.Item,index,-1,payload:record),image.X,image.Y)){skipped++;continue;}} finally{_editMode=old;}
                        objects++;
                    }
                    // A per-tribe start follows its tribe to the owner it is mapped
                    // to in this turn.
                    foreach(var (from,to) in owners)
                    {
                        // Pairs that map a tribe to itself, or that fall outside 0 to 7, are
                        // ignored.
                        if(from==to||from<0||from>7||to<0||to>7)continue;
                        // The per-tribe start value is a 4-byte integer at GI offset 378+tribe*4,
                        // so mapping tribe 1 to 3 copies offset 382 into 390.
                        BinaryPrimitives.WriteInt32LittleEndian(map.GI.AsSpan(378+to*4),BinaryPrimitives.ReadInt32LittleEndian(map.GI.AsSpan(378+from*4)));
                        // Only a camera start inside the source part is copied.
                        var cam=_customMapInfo?.CameraStarts?.FirstOrDefault(c=>c.Tribe==from);
                        if(cam is not null&&plan.InSource(cam.X,cam.Y))
                        {
                            var camAt=plan.Image(cam.X,cam.Y,turn);
                            // Any existing camera start for the receiving tribe is replaced, and
                            // the list is kept sorted by tribe.
                            _customMapInfo!.CameraStarts!.RemoveAll(c=>c.Tribe==to);
                            _customMapInfo.CameraStarts!.Add(new CustomMapFile.CameraStart(to,camAt.X,camAt.Y));
                            _customMapInfo.CameraStarts.Sort((a,b)=>a.Tribe.CompareTo(b.Tribe));
                        }
                    }
                }
                _currentUnitEntries=ExtractUnitEntries(map);RebuildAssetJumpIndex();
            }
            if(eventsOn){(events,eventsSkipped)=MirrorEvents166(plan,o.Owners);}
            // With objects on, the method reports a change even if nothing was counted, because
            // the clearing step may already have altered the map.
            return (tiles>0||objects>0||events>0)|objectsOn;
        }
        try
        {
            var before=CustomMapFile.ClonePayload(_currentMap!);
            bool changed;
            try{changed=ApplySymmetry();}
            catch{_currentUnitEntries=ExtractUnitEntries(_currentMap!);PushUndo(before);UpdateLayersToggleState();RefreshMapAndUnits();MainCanvas.SetTerrainDirty();MainCanvas.RefreshFast();throw;}
            // An unchanged map pushes no undo step; the finally block still restores _editMode.
            if(!changed)return;
            UpdateLayersToggleState();RefreshMapAndUnits();PushUndo(before);
            // The status text reports kept tiles first, then skipped copies, and only otherwise
            // reports a plain success.
            MainCanvas.SetTerrainDirty();MainCanvas.RefreshFast();StudioStatus.Text=keptTiles>0?$"Terrain stayed partial over standing props; {objects} item copies were added.":skipped>0?$"Added {objects} item copies; {skipped} were already occupied.":"Reflection complete. Undo returns the map in one step.";
        }
        catch(Exception ex){MessageBox.Show(this,ex.Message,"Symmetry");} finally{_editMode=old;}
    }
}
