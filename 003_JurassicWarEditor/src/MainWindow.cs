/*
 * Handles several editor commands on the map's raw entity and ground-item bytes: presets that
 * rewrite fields of one entity record, stamps captured from and pasted through the shared asset
 * clipboard, and named history checkpoints kept per map key. Stamp placement checks bounds,
 * tribes, walkable ground and pool capacity before it borrows the clipboard fields, and it puts
 * them back if the paste fails. Checkpoints store whole-map snapshots that restore pushes into the
 * per-key override tables, after recording an undo step. Comparisons count changed records and
 * bytes between two snapshots, reading a missing tail as zero bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using Wf = System.Windows.Forms;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    // The presets ApplyEntityPreset knows, as the bulk tools and the map search offer them.
    internal static readonly string[] EntityPresets = ["Fresh retail entity", "Retail base stats", "Retail food loadout",
        "Fully healed", "Veteran / full abilities", "Clear inventory", "Abilities from MP"];
    /// <summary>
    /// Picks a preset by exact string match and edits the record at offset in place. An unknown
    /// preset changes nothing. Ability, food and inventory edits apply only to ids 1 to 8. The
    /// return value comes from SetEffectiveMagic, so only "Fully healed" and "Veteran / full
    /// abilities" can return non-null.
    /// </summary>
    Nullable<Guid> ApplyEntityPreset(byte[] ob, int offset, byte id, string preset)
    {
        Nullable<Guid> target = null;
        if (preset == "Fresh retail entity")
        {
            if (id >= 1 && id <= 8) ApplyRetailFoodLoadout(ob, offset);
            ResetStoredAssetStats(ob, offset, id);
            // After the stats reset, the loadout is written again. The ability mask at offset+19
            // is then rebuilt from the effective value at index 9, and the four bytes at offset+35
            // are zeroed.
            if (id >= 1 && id <= 8)
            {
                ApplyRetailFoodLoadout(ob, offset);
                BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset + 19, 4), ComputeAbilityMask(id, ob[offset + 1], EffectiveUnitStats(ob.AsSpan(offset, 88).ToArray(), offset)[9]));
                BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset + 35, 4), 0);
            }
        }
        else if (preset == "Retail base stats") ResetAssetChoiceStats(ob, offset, id, _customMapInfo ?? new CustomMapFile.Manifest());
        else if (preset == "Retail food loadout" && id >= 1 && id <= 8) ApplyRetailFoodLoadout(ob, offset);
        else if (preset == "Fully healed") { var stats=EffectiveUnitStats(ob.AsSpan(offset,88).ToArray(),offset); target=SetEffectiveMagic(ob,offset,stats[9],stats[9]); ob[offset+10]=ob[offset+8]; }
        else if (preset == "Veteran / full abilities")
        {
            if (id >= 1 && id <= 8)
            {
                // Raises MP to the highest UnlockMp among the entity's spells, but never lowers
                // it. With current MP 12 and unlock values 5 and 20 the result is 20. With no
                // spells, DefaultIfEmpty(0) leaves it at 12.
                var stats=EffectiveUnitStats(ob.AsSpan(offset,88).ToArray(),offset); byte mp=(byte)Math.Max(stats[9],EffectiveSpells(id,ob[offset+1]).Select(a=>a.UnlockMp).DefaultIfEmpty(0).Max());
                target=SetEffectiveMagic(ob,offset,mp,mp); BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset+19,4),ComputeAbilityMask(id,ob[offset+1],mp));
            }
            // Copies byte 8 into byte 10 for every id, just as "Fully healed" does. The ability
            // part above only runs for ids 1 to 8.
            ob[offset+10]=ob[offset+8];
        }
        else if (preset == "Clear inventory")
        {
            // Zeros the 16-bit value at 15, sets bytes 17 and 18 to 0xFF and clears the twelve
            // bytes 23 through 34. Records with other ids are left alone.
            if (id >= 1 && id <= 8) { BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(offset+15,2),0); ob[offset+17]=0xFF; ob[offset+18]=0xFF; Array.Clear(ob,offset+23,12); }
        }
        else if (preset == "Abilities from MP" && id >= 1 && id <= 8)
            BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset+19,4),ComputeAbilityMask(id,ob[offset+1],EffectiveUnitStats(ob.AsSpan(offset,88).ToArray(),offset)[9]));
        return target;
    }
    /// <summary>
    /// Unlike "Clear inventory", this keeps the 16-bit value at offset+15 and reads it to decide
    /// what goes back in.
    /// </summary>
    static void ApplyRetailFoodLoadout(byte[] ob, int offset)
    {
        ob[offset + 17] = 0xFF; ob[offset + 18] = 0xFF; Array.Clear(ob, offset + 23, 12);
        // Byte 29 lies inside the range just cleared, so it ends up 30 only when that value is
        // nonzero and stays 0 otherwise.
        if (BinaryPrimitives.ReadUInt16LittleEndian(ob.AsSpan(offset + 15, 2)) > 0) ob[offset + 29] = 30;
    }
    void OpenStampLibrary_Click(object sender, RoutedEventArgs e)
    {
        // The library opens at the top-left corner of the active asset selection, or at 0,0 when
        // there is none.
        int cursorX=_assetSelectionActive?_assetSelectionMinX:0, cursorY=_assetSelectionActive?_assetSelectionMinY:0;
        // Only StampLibraryUnavailableException is turned into a warning that stops the window
        // from opening; any other error propagates.
        try{ReloadStampLibrary();}catch(StampLibraryUnavailableException ex){MessageBox.Show(this,ex.Message,"Stamp Library",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        // Opened modally, so the callbacks passed in act on this window's map while the dialog is
        // up.
        new StampLibraryWindow(StampLibrary,cursorX,cursorY,CaptureCurrentStamp,
            PlaceWorkflowStamp,SaveStampLibraryOrThrow,WorkflowStampThumbnail,BeginWorkflowStampPlacement){Owner=this}.ShowDialog();
    }
    MapStampDefinition? CaptureCurrentStamp(string name)
    {
        // && binds tighter than ||. The asset-copy path runs in asset-selection edit mode, or when
        // there are no workflow targets and either a selection is active or no clipboard object
        // exists.
        if(_editMode&&_assetSelectionToolEnabled&&_assetSelectionActive||WorkflowTargets().Count==0&&(_assetSelectionActive||SelectedClipboardObject()==null))
            return TryCopySelectedAssets()?new MapStampDefinition{Name=name,Width=_assetCopyWidth,Height=_assetCopyHeight,CaptureFilter=_assetCopyFilter.ToString(),Items=_assetCopyBuffer.Select(i=>new MapStampItem(i.Kind.ToString(),i.Id,i.Tribe,i.RelX,i.RelY,i.Payload,i.AssetId){ExplicitOriginal=i.ExplicitOriginal}).ToList()}:null;
        // The fallback builds an additive stamp with no CaptureFilter. A single copied object
        // becomes a 1x1 stamp.
        if(!CopyMapSelection(false)) return null;
        var items=_singleObjectCopy is null?_assetCopyBuffer.ToArray():new[]{_singleObjectCopy};
        return new MapStampDefinition{Name=name,Width=_singleObjectCopy!=null?1:_assetCopyWidth,Height=_singleObjectCopy!=null?1:_assetCopyHeight,Additive=true,Items=items.Select(i=>new MapStampItem(i.Kind.ToString(),i.Id,i.Tribe,i.RelX,i.RelY,i.Payload,i.AssetId){ExplicitOriginal=i.ExplicitOriginal}).ToList()};
    }
    /// <summary>
    /// Validates in a fixed order and returns false on the first failed check. The one exception is
    /// the pack check, which throws so the caller can show its message.
    /// </summary>
    bool PlaceStamp(MapStampDefinition stamp, int x, int y)
    {
        if (stamp?.Items == null || stamp.Items.Count == 0 || _currentMap == null) return false;
        // The whole footprint must fit inside the map. On a 64-wide map a 4-wide stamp accepts x
        // from 0 to 60.
        if (stamp.Width < 1 || stamp.Height < 1 || stamp.Width > _currentMapWidth || stamp.Height > _currentMapHeight
            || x < 0 || y < 0 || x > _currentMapWidth - stamp.Width || y > _currentMapHeight - stamp.Height) return false;
        // Every item must sit inside the stamp's own width and height.
        if (stamp.Width < 1 || stamp.Height < 1 || stamp.Items.Any(i=>i.RelX<0||i.RelY<0||i.RelX>=stamp.Width||i.RelY>=stamp.Height)) return false;
        if (stamp.Items.Any(i=>NeedsPackAttachment(i.Kind,i.Id,i.AssetId))) throw new InvalidOperationException("Attach the stamp's custom asset pack before placing it in this map.");
        // Units and critters need a tribe from 0 to 8.
        if (stamp.Items.Any(i=>Enum.TryParse<AssetKind>(i.Kind, true, out var k) && k is AssetKind.Unit or AssetKind.Critter && (i.Tribe<0||i.Tribe>8))) return false;
        // Items go only on ground the game lets units walk.
        if (stamp.Items.Any(i=>Enum.TryParse<AssetKind>(i.Kind,true,out var k) && k is AssetKind.Item
            && !MapGround166.WalkableBase(TerrainRules(),_currentMap,x+i.RelX,y+i.RelY))) return false;
        // Converts the stamp's string kinds into clipboard items. This uses the same RelX/RelY
        // layout that TryPasteSelectedAssetsAt reads.
        var assets=stamp.Items.Select(item=>new AssetSelectionItem(Enum.Parse<AssetKind>(item.Kind,true),item.Id,item.Tribe,item.RelX,item.RelY,item.Payload,item.AssetId){ExplicitOriginal=item.ExplicitOriginal}).ToArray();
        // Merge only against the same effective asset type it would replace, not
        // just its primary tribe. Mixed-footprint variants may safely share space.
        if (stamp.Additive && assets.Any(a=>FindEntryCovering(a.Kind,x+a.RelX,y+a.RelY) is not null))
            return false;
        // Units and critters share one cap, and items use a second one.
        int units=assets.Count(i=>i.Kind is AssetKind.Unit or AssetKind.Critter), items=assets.Count(i=>i.Kind==AssetKind.Item);
        int unitCap=EnumerateObPoolOffsets(_currentMap.GI,_currentMap.OB,194).Count();
        int itemCap=EnumerateOiPool(_currentMap.GI,_currentMap.OI,210).Count();
        // Each replaced kind name maps to a clear filter. Any name not listed falls through to
        // Items.
        var clearFilters=stamp.ReplacedKinds().Select(k=>k==ActionUnitCaption?AssetSelectionFilter.Units:k=="Critter"?AssetSelectionFilter.Critters:k=="Building"?AssetSelectionFilter.Buildings:k=="Tree"?AssetSelectionFilter.Trees:AssetSelectionFilter.Items).Distinct().ToArray();
        // When all five kinds are replaced, the list becomes a single default-valued filter.
        if (clearFilters.Length==5) clearFilters=new AssetSelectionFilter[1];
        // Both maxima are inclusive. A 3x2 stamp at 10,5 covers x 10 to 12 and y 5 to 6.
        int maxX=x+stamp.Width-1, maxY=y+stamp.Height-1;
        // Units inside the footprint that will be cleared free their slots, so they add to the
        // cap.
        unitCap+=(_currentUnitEntries??new()).Count(e=>TryGetAssetKindForUnit(e,out var kind)&&clearFilters.Intersect(ClearTargetFilters(kind)).Any()&&e.Xpx/32>=x&&e.Xpx/32<=maxX&&e.Ypx/32>=y&&e.Ypx/32<=maxY);
        // The pool yields each OI record's byte offset, with the item's tile x and y at offset + 1
        // and + 2. This extra room is counted only when the stamp carries items.
        if (assets.Any(a=>a.Kind==AssetKind.Item)) itemCap+=EnumerateOiPool(_currentMap.GI,_currentMap.OI,206).Count(o=>{int px=_currentMap.OI[o+1],py=_currentMap.OI[o+2];return px>=x&&px<=maxX&&py>=y&&py<=maxY;});
        // Fails before the clipboard is touched, so a rejected stamp leaves the clipboard
        // unchanged.
        if (units>unitCap||items>itemCap)return false;
        // Paste goes through edit mode, so placement cannot go ahead without that toggle.
        if (EditModeToggle is null) return false;
        // Saves the clipboard contents and their size and filter fields so they can be restored
        // later.
        var previousClipboard = _assetCopyBuffer.ToArray();
        var old = (_assetCopyWidth, _assetCopyHeight, _assetCopyFilter, _assetCopyClearFilters);
        bool pasted=false;
        try
        {
            _assetCopyBuffer.Clear(); _assetCopyBuffer.AddRange(assets); _assetCopyWidth=stamp.Width;
            // A single clear filter becomes the copy filter. With several, the copy filter is left
            // at its default value.
            _assetCopyHeight=stamp.Height; _assetCopyFilter=clearFilters.Length==1?clearFilters[0]:default; _assetCopyClearFilters=clearFilters;
            // Tile editing is switched off and asset edit mode switched on before the paste.
            if (EditTilesToggle?.IsChecked==true) EditTilesToggle.IsChecked=false;
            if (EditModeToggle.IsChecked!=true) EditModeToggle.IsChecked=true;
            // On success the stamp stays in the clipboard and any single-object copy is dropped.
            pasted=TryPasteSelectedAssetsAt(x,y); if(pasted)_singleObjectCopy=null; UpdateLiveCapacityStatus(); return pasted;
        }
        finally { if(!pasted){_assetCopyBuffer.Clear();_assetCopyBuffer.AddRange(previousClipboard);(_assetCopyWidth,_assetCopyHeight,_assetCopyFilter,_assetCopyClearFilters)=old;} }
    }
    void OpenHistoryCompare_Click(object sender,RoutedEventArgs e)
    {
        // Opened modeless, so the editor stays usable while the history window is open.
        var window=CreateHistoryCompareWindow(); window.Owner=this; window.Show();
    }
    /// <summary>
    /// Create a free-standing History window for the loaded map. It owns only
    /// the current map's checkpoints and can outlive the active editor selection.
    /// </summary>
    HistoryCompareWindow CreateHistoryCompareWindow()
    {
        // Capture the session context, not just a map file name: mutable
        // checkpoints are runtime-only, so stale callbacks must not cross them.
        var captureKey=_currentMapKey; var captureGeneration=_mapDocumentGeneration;
        // The last argument is the staleness test. It turns false once a different map key or a
        // new document generation is loaded.
        return new(CreateNamedCheckpoint,ListNamedCheckpoints,RestoreNamedCheckpoint,CompareCurrentWithOriginal,
            CompareCurrentWithCheckpoint,()=>captureKey==_currentMapKey&&captureGeneration==_mapDocumentGeneration);
    }
    /// <summary>
    /// Returns null when no map is loaded or no snapshot can be taken. It throws when the Inspector
    /// draft cannot be committed.
    /// </summary>
    HistoryCheckpointInfo? CreateNamedCheckpoint(string requestedName)
    {
        if (string.IsNullOrEmpty(_currentMapKey)) return null;
        // Committing first makes the checkpoint include pending Inspector edits.
        if (!CommitInspectorDraft())
            throw new InvalidOperationException("Checkpoint was not created. Correct or discard the Inspector changes first. "+InspectorError.Text);
        var snapshot=CaptureEffectiveMapSnapshot(); if (snapshot==null) return null;
        // Each map key gets its own checkpoint list, created on first use.
        if (!_namedCheckpoints.TryGetValue(_currentMapKey,out var checkpoints)) _namedCheckpoints[_currentMapKey]=checkpoints=new();
        // Names are made unique ignoring case. Saving "Start" twice gives "Start" and "Start 2",
        // and then "Start 3".
        string name=requestedName; int suffix=2;
        while(checkpoints.Any(c=>string.Equals(c.Name,name,StringComparison.OrdinalIgnoreCase))) name=$"{requestedName} {suffix++}";
        var stored=new NamedCheckpoint(name,DateTime.Now,snapshot);
        // At most 32 checkpoints are kept per map, and the oldest is dropped first.
        checkpoints.Add(stored); if(checkpoints.Count>32) checkpoints.RemoveAt(0);
        // Counts are measured against the map's original snapshot. With no original they are all
        // zero.
        var counts=GetChangeCounts(_originalMapSnapshots.GetValueOrDefault(_currentMapKey),snapshot);
        return new(name,stored.Created,counts.Records,counts.Items,counts.Tiles);
    }
    IReadOnlyList<HistoryCheckpointInfo> ListNamedCheckpoints()
    {
        if(string.IsNullOrEmpty(_currentMapKey)||!_namedCheckpoints.TryGetValue(_currentMapKey,out var checkpoints))
            return Array.Empty<HistoryCheckpointInfo>();
        // Change counts are recomputed against the original each time the list is requested.
        return checkpoints.Select(p=>{var c=GetChangeCounts(_originalMapSnapshots.GetValueOrDefault(_currentMapKey),p.Snapshot);return new HistoryCheckpointInfo(p.Name,p.Created,c.Records,c.Items,c.Tiles);}).ToList();
    }
    CheckpointRestoreResult RestoreNamedCheckpoint(string name)
    {
        if (string.IsNullOrEmpty(_currentMapKey)||!_namedCheckpoints.TryGetValue(_currentMapKey,out var checkpoints))
            return new(false,"Checkpoint is unavailable.");
        // Names are unique when created, and LastOrDefault picks the newest if they ever match.
        var checkpoint=checkpoints.LastOrDefault(p=>string.Equals(p.Name,name,StringComparison.OrdinalIgnoreCase));
        if (checkpoint is null) return new(false,"Checkpoint is unavailable.");
        if (!CommitInspectorDraft()) return new(false,"Correct or apply the Inspector changes first. "+InspectorError.Text);
        // The pre-restore state and the old size are captured first, for the undo entry and the
        // selection check.
        var before=CaptureSnapshot(_currentMapKey); int oldWidth=_currentMap?.Width??0,oldHeight=_currentMap?.Height??0;
        // A failed restore reports the error through the status text and adds no undo entry.
        try {ApplyFullSnapshot(_currentMapKey,checkpoint.Snapshot);}
        catch(Exception ex){StudioStatus.Text="Cannot restore checkpoint: "+ex.Message;return new(false,StudioStatus.Text);}
        // The undo entry is added only after the restore succeeded.
        AppendUndoSnapshot(before);
        _selectedEntry=null; RenderMap();
        ClearMapSelectionIfSizeChanged(oldWidth,oldHeight);RebindWorkflowSelectionAfterHistory();return new(true,"");
    }
    void ApplyFullSnapshot(string key, FullMapSnapshot s)
    {
        // Retain the selected document identity while replacing all section
        // bytes. This is intentionally transactional: no file has been touched.
        var info = System.Text.Json.JsonSerializer.Deserialize<CustomMapFile.Manifest>(s.Metadata);
        // A custom map keeps its current Id, so restoring does not change which document this is.
        if (info!=null && _customMapInfo!=null && _mapSourceLabel=="Custom") info.Id=_customMapInfo.Id;
        var project = JsonSerializer.Deserialize<ProjectData>(s.Project) ?? new();
        // Map stamps always come from the current project, so a restore never rolls back the stamp
        // library.
        project.MapStamps = _projectData.MapStamps;
        // Pack sources and resources are set up from the snapshot's manifest before the section
        // bytes are replaced.
        RestorePackSources(info);
        ApplyPackResources(AssetPackDependencies.ReadPacks(info?.AssetPacks).Select(p=>p.Item2).ToArray());
        _mapEditRevision++;
        // SI/EV are manifest-owned document sections. Restore the exact selected
        // snapshot values instead of carrying over runtime-only edits.
        if (_documentSections!=null) { _documentSections[0]=Copy(s.SI); _documentSections[6]=Copy(s.EV); }
        _customMapInfo=info; _projectData=project;
        // Every section is written through Copy, under the same key used to take the snapshot.
        _giOverrides[key]=Copy(s.GI); _obOverrides[key]=Copy(s.OB); _oiOverrides[key]=Copy(s.OI);
        _omOverrides[key]=Copy(s.OM); _biOverrides[key]=Copy(s.BI); _bgOverrides[key]=Copy(s.BG);
        _moOverrides[key]=Copy(s.MO);
    }
    string CompareCurrentWithOriginal()
    {
        // Compares only against an original captured for the current map key.
        if(string.IsNullOrEmpty(_currentMapKey)||!_originalMapSnapshots.TryGetValue(_currentMapKey,out var original)) return "Original snapshot is unavailable.";
        return FormatComparison("Original map",original,CaptureEffectiveMapSnapshot());
    }
    string CompareCurrentWithCheckpoint(string name)
    {
        if(string.IsNullOrEmpty(_currentMapKey)||!_namedCheckpoints.TryGetValue(_currentMapKey,out var checkpoints)) return "Checkpoint is unavailable.";
        var selected=checkpoints.LastOrDefault(p=>string.Equals(p.Name,name,StringComparison.OrdinalIgnoreCase));
        return selected is null?"Checkpoint is unavailable.":FormatComparison(name,selected.Snapshot,CaptureEffectiveMapSnapshot());
    }
    /// <summary>
    /// Returns zeros if either snapshot is missing. Tiles add up byte changes in BI and MO and
    /// two-byte record changes in BG.
    /// </summary>
    static (int Records,int Items,int Tiles) GetChangeCounts(FullMapSnapshot? a, FullMapSnapshot? b)
    {
        if(a==null||b==null)return(0,0,0);
        return(CountChangedRecords(a.OB,b.OB,96),CountChangedRecords(a.OI,b.OI,OiEntrySize),
            CountByteDifferences(a.BI,b.BI)+CountChangedRecords(a.BG,b.BG,2)+
            CountByteDifferences(a.MO,b.MO));
    }
    /// <summary>
    /// The first three totals are worked out the way GetChangeCounts does them. GI, OM and EV
    /// appear only as raw byte counts.
    /// </summary>
    static string FormatComparison(string baselineName,FullMapSnapshot? baseline,FullMapSnapshot? current)
    {
        if(baseline==null||current==null)return "Comparison data is unavailable.";
        var records=CountChangedRecords(baseline.OB,current.OB,96);
        var items=CountChangedRecords(baseline.OI,current.OI,OiEntrySize);
        int tiles=CountByteDifferences(baseline.BI,current.BI)+CountChangedRecords(baseline.BG,current.BG,2)+
            CountByteDifferences(baseline.MO,current.MO);
        return "Baseline: "+baselineName+"\n\n"
            +$"Changed entity records: {records}\nChanged ground-item records: {items}\nChanged tile values: {tiles}\n\n"
            +$"GI bytes changed: {CountByteDifferences(baseline.GI,current.GI)}\n"
            +$"OB bytes changed: {CountByteDifferences(baseline.OB,current.OB)}\n"
            +$"OI bytes changed: {CountByteDifferences(baseline.OI,current.OI)}\n"
            +$"OM bytes changed: {CountByteDifferences(baseline.OM,current.OM)}\n"
            +$"BI bytes changed: {CountByteDifferences(baseline.BI,current.BI)}\n"
            +$"BG bytes changed: {CountByteDifferences(baseline.BG,current.BG)}\n"
            +$"MO bytes changed: {CountByteDifferences(baseline.MO,current.MO)}\n"
            +$"EV bytes changed: {CountByteDifferences(baseline.EV,current.EV)}";
    }

    static int CountChangedRecords(byte[] a,byte[] b,int size)
    {
        // The record count is the ceiling of the longer length, and the shorter array reads as
        // zeros. For a=100 bytes, b=192 and size 96, count is 2. Bytes 100 to 191 of a read as 0.
        int count=Math.Max((a.Length+size-1)/size,(b.Length+size-1)/size),changed=0;
        for(int i=0;i<count;i++)
        {
            bool differs=false;
            for(int j=0;j<size;j++)
            {
                int offset=i*size+j;
                byte av=offset<a.Length?a[offset]:(byte)0,bv=offset<b.Length?b[offset]:(byte)0;
                // Checking stops at the first differing byte, so each record counts at most once.
                if(av==bv)continue;
                differs=true;break;
            }
            if(differs)changed++;
        }
        return changed;
    }
    static int CountByteDifferences(byte[] a,byte[] b)
    {
        // Extra trailing bytes count only where they are nonzero. For {1,2} against {1,2,0,5} the
        // result is 1.
        int count=Math.Max(a.Length,b.Length),diff=0;
        for(int i=0;i<count;i++) if((i<a.Length?a[i]:(byte)0)!=(i<b.Length?b[i]:(byte)0))diff++;
        return diff;
    }
    void AdvancedOverlayToggle_Changed(object sender,RoutedEventArgs e)
    {
        // Both checking and unchecking redraw the diagnostics overlay.
        RenderAdvancedDiagnosticsOverlay();
    }
}
