/*
 * Keeps the asset studio's undo and redo history within a byte budget, restores a history or
 * recovery snapshot into every form control, and autosaves the current draft to a recovery file.
 * Undo and redo move snapshots between the two stacks and then call RestoreAssetDraft, which
 * rebinds the UI from the snapshot's pack and string fields. Background recovery saves, emergency
 * saves and file retirement share _assetRecoveryGeneration: each write checks it under
 * _assetRecoveryWriteGate, so a bumped generation cancels or deletes a stale write. Image and
 * sprite-sheet imports convert files off the UI thread and write the frames into editable slots
 * only after validation passes.
 */
using JurassicWar.Core.Maps;
using SkiaSharp;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MediaPoint = System.Windows.Point;
using MediaBrushes = System.Windows.Media.Brushes;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio:Window
{
    void TrimAssetHistory()
    {
        // The current snapshot's size beyond 64 MiB is added to the cap. For example, a current
        // state of 80 MiB raises the cap by 16 MiB, so one large live state does not by itself
        // force out all older entries.
        var historyCap=HistoryPayloadLimit+Math.Max(0L,CurrentHistoryBytes()-64L*1024*1024);
        // With AssetCaches set, the counted variant does all trimming and the paths below are
        // skipped.
        if(Fix166Assets.AssetCaches){TrimAssetHistoryCounted(historyCap);return;}
        if(Fix166Robust.UndoShare)
        {
            // Arrays are compared by reference, so two snapshots holding the same byte array share
            // one entry in counts.
            var budget=new PayloadAggregate{counts=new Dictionary<byte[],int>(ReferenceEqualityComparer.Instance)};
            // Every undo, redo and current snapshot is added once with weight 1; a null current
            // snapshot is filtered out.
            foreach(var state in _assetUndo.Concat(_assetRedo).Append(_assetHistoryCurrent!).Where(s=>s!=null))AccumulatePayloads(state,1,ref budget);
            while(_assetUndo.Count>HistoryLimit||(_assetUndo.Count>0&&budget.total>historyCap))
            {
                // The oldest entry at index 0 is subtracted with weight -1 before it is removed,
                // so budget.total stays current without a recount. Undo is trimmed before redo, so
                // undo entries are dropped first.
                AccumulatePayloads(_assetUndo[0],-1,ref budget);_assetUndo.RemoveAt(0);
            }
            while(_assetRedo.Count>HistoryLimit||(_assetRedo.Count>0&&budget.total>historyCap))
            {
                AccumulatePayloads(_assetRedo[0],-1,ref budget);_assetRedo.RemoveAt(0);
            }
            return;
        }
        while(_assetUndo.Count>HistoryLimit||(_assetUndo.Count>0&&AssetHistoryBytes()>historyCap))_assetUndo.RemoveAt(0);
        while(_assetRedo.Count>HistoryLimit||(_assetRedo.Count>0&&AssetHistoryBytes()>historyCap))_assetRedo.RemoveAt(0);
    }
    long CurrentHistoryBytes()
    {
        if(_assetHistoryCurrent==null)return 0;
        var seen=new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
        // seen.Add returns false for an array it has already met, so an array repeated within the
        // snapshot counts once.
        return _assetHistoryCurrent.Payloads().Where(seen.Add).Sum(p=>(long)p.Length);
    }
    internal TimeSpan AssetRecoveryInterval()
        =>TimeSpan.FromSeconds(CurrentHistoryBytes()>64L*1024*1024?120:30);
    void UndoAssetDraft(bool redo=false)
    {
        // Undo is ignored while a storage operation runs, because it would replace _pack under
        // that operation.
        if(_assetStorageBusy)return;
        // Pending edits are committed to history first, so the state being left is not lost.
        FlushAssetHistory();
        var source=redo?_assetRedo:_assetUndo;var destination=redo?_assetUndo:_assetRedo;
        if(source.Count==0){_status.Text=redo?"No asset change to redo.":"No asset change to undo.";return;}
        // The state being left goes onto the opposite stack before the newest entry is taken, so
        // undo and redo can alternate without loss.
        destination.Add(CaptureAssetDraft());
        var state=source[^1];source.RemoveAt(source.Count-1);
        var path=_path;var protectedSource=_protectedSource;var sourceHash=_assetSourceHash;
        RestoreAssetDraft(state);
        // RestoreAssetDraft sets these fields from the snapshot. Putting the saved values back
        // keeps the save target and source hash of the pack that is open now.
        _path=path;_protectedSource=protectedSource;_assetSourceHash=sourceHash;//keep current destination identity
        // The restored state becomes the new baseline that later edits are compared against.
        _assetHistoryCurrent=CaptureAssetDraft();
        TrimAssetHistory();
        _status.Text=redo?"Asset change redone. Save the pack to keep it.":"Asset change undone. Save the pack to keep it.";
    }
    void RestoreAssetDraft(AssetPackDraft state)
    {
        // The finally block clears _historyRestoring and every binding flag even if a step throws,
        // so controls never stay suppressed.
        _historyRestoring=true;
        try
        {
            ClearAmbienceDraft();ClearArtworkDraft();
            _pack=AssetPackDraft.Snapshot(state.Pack);
            if(state.Fields.GetValueOrDefault("leanCharge")is{}lean&&bool.TryParse(lean,out var leanValue))_pack.LeanHdCharge=leanValue;
            _path=state.SourcePath;_protectedSource=state.ProtectedSource;
            _assetSourceHash=state.Fields.GetValueOrDefault("sourceHash");
            Bind();
            // Selection falls back to the first listed asset when no asset matches both the saved
            // kind and legacy id.
            _binding=true;_assets.SelectedItem=_pack.Assets.FirstOrDefault(a=>a.Kind==state.SelectedKind&&a.LegacyId==state.SelectedLegacyId)??_assets.Items.Cast<CustomAssetPack.Definition>().FirstOrDefault();
            _binding=false;BindSelected();
            _binding=true;
            // The saved index is clamped to the list. A saved 5 with three items selects 2, and an
            // empty list gives 0.
            if(int.TryParse(state.Fields.GetValueOrDefault("poseGroup"),out var poseGroup))_poseGroup.SelectedIndex=Math.Clamp(poseGroup,0,Math.Max(0,_poseGroup.Items.Count-1));
            _lastPoseGroup=_poseGroup.SelectedIndex;
            // A missing, unparsable or negative value becomes 0.
            _previewTicks=int.TryParse(state.Fields.GetValueOrDefault("previewTicks"),out var preview)?Math.Max(0,preview):0;
            BindPoses(state.SelectedPose);_binding=false;
            ShowFrame(true);_binding=true;
            _audioBinding=true;
            _replace.IsChecked=state.Flag("replace");_passive.IsChecked=state.Flag("passive");
            _soundSearch.Text=state.Fields.GetValueOrDefault("soundSearch","");_allSoundSlots.IsChecked=state.Flag("allSoundSlots");
            _audioBinding=false;
            BindSounds();_audioBinding=true;
            // For a draft with a soundResource but no allSoundSlots field, outside scenery audio,
            // whose resource is not in the filtered list, all slots are turned on and the list is
            // rebound so the saved row can be selected below.
            if(int.TryParse(state.Fields.GetValueOrDefault("soundResource"),out var legacyResource)&&!state.Fields.ContainsKey("allSoundSlots")&&!SceneryAudio&&!_sounds.Items.Cast<SoundActionRow>().Any(s=>s.Resource==legacyResource)){_allSoundSlots.IsChecked=true;_audioBinding=false;BindSounds();_audioBinding=true;}
            // The value is applied only while the checkbox is enabled and counts as checked only
            // for the exact text "True".
            if(state.Fields.TryGetValue("soundForAsset",out var sVal)&&_soundForAsset.IsEnabled)_soundForAsset.IsChecked=sVal=="True";
            if(int.TryParse(state.Fields.GetValueOrDefault("soundResource"),out var restoredSound))
            {
                var soundAction=state.Fields.GetValueOrDefault("soundAction");//one resource may play for several actions
                // A row matching both resource and action is preferred, then any row with the
                // resource. If neither exists, nothing is selected.
                _sounds.SelectedItem=_sounds.Items.Cast<SoundActionRow>().FirstOrDefault(s=>s.Resource==restoredSound&&s.Action==soundAction)??_sounds.Items.Cast<SoundActionRow>().FirstOrDefault(s=>s.Resource==restoredSound);
            }
            _binding=false;_audioBinding=false;ShowSoundAssignment();_binding=true;
            _artworkFieldsBinding=true;_audioBinding=true;
            var texts=DraftTextFields();for(var i=0;i<texts.Length;i++)if(state.Fields.TryGetValue("text"+i,out var text))texts[i].Text=text;
            // These flags are applied a second time after the sound rebinding and
            // ShowSoundAssignment above.
            _replace.IsChecked=state.Flag("replace");_passive.IsChecked=state.Flag("passive");_alignLoop.IsChecked=state.Flag("alignLoop");
            var output=Guid.TryParse(state.Fields.GetValueOrDefault("produces"),out var output0)?(Guid?)output0:null;
            _produces.SelectedItem=_produces.Items.Cast<ProductChoice>().FirstOrDefault(p=>p.Id==output);
            // A row keeps its current values when the draft has no dealt or received key for its
            // Id.
            foreach(var row in _matchupRows!)
            {
                row.Dealt=state.Fields.GetValueOrDefault("dealt"+row.Id,row.Dealt);
                row.Received=state.Fields.GetValueOrDefault("received"+row.Id,row.Received);
            }
            _matchups.Items.Refresh();
            _artworkDraftAsset=Selected;_artworkDraftFrame=Selected==null?null:Frame();
            // Flag yields a nullable bool, so only an explicit true marks offsets or timing as
            // dirty.
            _artworkOffsetsDirty=state.Flag("offsets")==true;_artworkTimingDirty=state.Flag("timing")==true;
            if(int.TryParse(state.Fields.GetValueOrDefault("ambientResource"),out var resource)){
                // An unparsable owner becomes null, which matches sounds that have no owning
                // asset.
                Guid? owner=Guid.TryParse(state.Fields.GetValueOrDefault("ambientAsset"),out var a)?a:null;
                _ambienceDraftSound=_pack.Sounds.FirstOrDefault(s=>s.Resource==resource&&s.Asset==owner);
                // Pending is kept only when the saved sound still exists in the pack.
                _ambienceDraftPending=state.Flag("ambientPending")==true&&_ambienceDraftSound!=null;}
            if(double.TryParse(state.Fields.GetValueOrDefault("ambientVolume"),NumberStyles.Float,CultureInfo.InvariantCulture,out var vol))_ambientVolume.Value=vol;
            _binding=false;_artworkFieldsBinding=false;_audioBinding=false;
            // Bumping _guideContentChange makes it differ from _assetRecoveryRevision, so the next
            // autosave writes the restored state.
            _dirty=true;_guideContentChange++;_play.IsChecked=false;RefreshAssetEligibility();UpdateMatchupExample();ShowFrame();UpdateAssetStudioTitle();
        }finally{_historyRestoring=false;_binding=false;_artworkFieldsBinding=false;_audioBinding=false;}
        UpdateWorkflowSummaries();
    }
    void InitializeAssetRecovery()
    {
        InitializeAssetHistory();
        // The timer ticks more often than saves happen; each tick compares the elapsed time with
        // AssetRecoveryInterval.
        _assetRecoveryTimer.Tick+=async(_,_)=>{if(DateTime.UtcNow-_lastAssetRecovery>=AssetRecoveryInterval())await SaveAssetRecoveryAsync();};
        // On load, any existing .jwdraft file prompts a status hint. Storage errors are shown in
        // the status bar instead of being thrown.
        _assetRecoveryTimer.Start();Loaded+=(_,_)=>{try{if(Directory.Exists(AssetRecoveryDirectory)&&Directory.EnumerateFiles(AssetRecoveryDirectory,"*.jwdraft").Any())_status.Text="Recovered asset drafts are available. Choose Pack → Recover local draft… to reopen unfinished work.";}catch(Exception ex)when(AssetStorageError(ex)){_status.Text="Asset recovery unavailable: "+ex.Message;}};
        Closed+=(_,_)=>
        {
            // On close, the flag stops further saves, the timer and any storage work are
            // cancelled, the image cache is emptied and this window's recovery file is retired.
            _assetClosed=true;_assetRecoveryTimer.Stop();_assetStorageCancellation?.Cancel();_guideVerificationGeneration++;
            _assetImages.Clear();_assetImageOrder.Clear();_assetImageBytes=0;
            RetireOwnAssetRecovery();
        };
    }
    async Task SaveAssetRecoveryAsync()
    {
        // A clean draft needs no recovery file, so its file is removed.
        if(_assetClosed)return;if(!_dirty){RetireOwnAssetRecovery();return;}
        // The save is skipped while storage is busy, while a previous save is still running, or
        // when the content has not changed since the last save.
        if(_assetStorageBusy||_assetRecoveryTask is{IsCompleted:false}||_assetRecoveryRevision==_guideContentChange)return;
        FlushAssetHistory();
        // The snapshot and the generation are read on the UI thread before the background write
        // starts.
        var draft=CaptureAssetDraft();//immutable copy on the caller's UI thread
        var revision=_guideContentChange;
        var generation=Volatile.Read(ref _assetRecoveryGeneration);
        try
        {
            _assetRecoveryTask=Task.Run(()=>
            {
                lock(_assetRecoveryWriteGate)
                {//the publish check is atomic with replacement/deletion
                    // A generation that changed while waiting for the lock means the draft was
                    // retired or saved by EmergencyRecoverySave, so nothing is written.
                    if(generation!=Volatile.Read(ref _assetRecoveryGeneration))return;
                    draft.Save(_assetRecoveryPath);
                    // RetireOwnAssetRecovery bumps the generation without taking the lock. If that
                    // happened during Save, the file just written is deleted.
                    if(generation!=Volatile.Read(ref _assetRecoveryGeneration))DeleteOwnAssetRecovery();
                }
            });
            await _assetRecoveryTask;
            // The revision and time are recorded only if no retirement or emergency save happened
            // meanwhile.
            if(!_assetClosed&&generation==Volatile.Read(ref _assetRecoveryGeneration)){_assetRecoveryRevision=revision;_lastAssetRecovery=DateTime.UtcNow;}
        }catch(Exception ex)when(AssetStorageError(ex)){if(!_assetClosed&&generation==Volatile.Read(ref _assetRecoveryGeneration))_status.Text="Asset recovery unavailable: "+ex.Message;}
        finally{_assetRecoveryTask=null;}
    }
    internal string?EmergencyRecoverySave()
    {
        if(_assetClosed||!_dirty)return null;
        // The generation is bumped inside the lock, so a queued background save finds it stale and
        // skips its write. Returns the written path, or null after logging a failure.
        try{FlushAssetHistory();var draft=CaptureAssetDraft();var revision=_guideContentChange;lock(_assetRecoveryWriteGate){Interlocked.Increment(ref _assetRecoveryGeneration);draft.Save(_assetRecoveryPath);}_assetRecoveryRevision=revision;_lastAssetRecovery=DateTime.UtcNow;return _assetRecoveryPath;}catch(Exception ex)when(AssetStorageError(ex)||ex is NotSupportedException){CrashSafety.WriteLog("Emergency asset draft recovery failed",ex);return null;}
    }
    /// <summary>
    /// The generation bump cancels in-flight saves, and resetting the revision forces the next
    /// dirty autosave to write again.
    /// </summary>
    void RetireOwnAssetRecovery(){Interlocked.Increment(ref _assetRecoveryGeneration);_assetRecoveryRevision=-1;DeleteOwnAssetRecovery();}
    void DeleteOwnAssetRecovery()
    {
        // Each path is tried separately and IO or permission errors are ignored, so a locked main
        // file does not stop removal of the backup.
        foreach(var path in new[]{_assetRecoveryPath,_assetRecoveryPath+".bak"})try{if(File.Exists(path))File.Delete(path);}catch(Exception ex)when (ex is IOException or UnauthorizedAccessException){}
    }
    async Task RecoverAssetDraftAsync()
    {
        // Returns without recovering when ConfirmAsync is declined.
        if(!await ConfirmAsync())return;
        var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Asset draft recovery|*.jwdraft",InitialDirectory=AssetRecoveryDirectory};if(!dialog.ShowDialog(this).GetValueOrDefault())return;
        await RecoverAssetDraftPathAsync(dialog.FileName);
    }
    internal async Task<bool> RecoverAssetDraftPathAsync(string path)
    {
        // The revision and pack are captured on the UI thread so the worker can detect edits made
        // while the file is read.
        var revision=_guideContentChange;
        var current=_pack;
        return await AssetStorageAsync(ct=>Task.Run(()=>
        {
            // When AssetStorageMatches fails, the result is false unless cancellation was
            // requested, which throws instead.
            var draft=AssetPackDraft.Open(path);if(!AssetStorageMatches(revision,path)){ct.ThrowIfCancellationRequested();return false;}
            // With a pack open, the draft is rebuilt through RestorePack against it; otherwise the
            // draft's own pack is used.
            var pack=current==null?draft.Pack:draft.RestorePack(current);
            ct.ThrowIfCancellationRequested();
            var fields=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(var field in draft.Fields)fields[field.Key]=field.Value;
            // RestoreAssetDraft touches controls, so it is marshalled to the UI thread with a copy
            // of the fields in an ordinal dictionary.
            Dispatcher.Invoke(()=>RestoreAssetDraft(new AssetPackDraft{Pack=pack,SourcePath=draft.SourcePath,ProtectedSource=draft.ProtectedSource,HadProtectedSource=draft.HadProtectedSource,Fields=fields,SelectedKind=draft.SelectedKind,SelectedLegacyId=draft.SelectedLegacyId,SelectedPose=draft.SelectedPose}));
            return true;
        }));
    }
    UIElement BuildImageImportWorkspace()
    {
        var panel=new DockPanel();
        DockPanel.SetDock(_imageImportCancel,Dock.Top);
        panel.Children.Add(_imageImportCancel);panel.Children.Add(BuildArtworkWorkspace());
        _imageImportCancel.Click+=(_,_)=>_imageImportCancellation?.Cancel();
        _assets.SelectionChanged+=(_,_)=>_imageImportCancellation?.Cancel();
        // Changing the frame selection cancels an import only while _imageImportGuardsPose is set.
        _frames.SelectionChanged+=(_,_)=>{if(_imageImportGuardsPose)_imageImportCancellation?.Cancel();};
        Closed+=(_,_)=>{_imageWindowClosed=true;_imageImportCancellation?.Cancel();};
        return panel;
    }
    /// <summary>
    /// Files are reordered by FileOrder before they are mapped to slots.
    /// </summary>
    Task<bool>ImportFrameFilesAsync(string[] paths)=>ImportOrderedFrameFilesAsync(Fix166Assets.FileOrder(paths).ToArray());
    Task<bool>ImportOrderedFrameFilesAsync(string[] paths)=>ImportOrderedFrameFilesArtAsync(paths,false);
    Task<bool>ImportOrderedFrameFilesArtAsync(string[] paths,bool hd)
    {
        if(Selected==null)return Task.FromResult(false);
        // A negative SelectedSlot (no selection) starts the import at slot 0.
        var start=Math.Max(0,SelectedSlot);
        var slots=EditableSlots(Selected).Where(s=>s>=start).ToArray();
        var files=paths.ToArray();var spell=SpellAnimationCatalog.IsTemplate(Selected!.Template);
        return RunImageImportAsync(
            (converter,token)=>
            {
                // Files map one to one onto the editable slots from start on. With editable slots
                // 3, 4 and 6, two files fill 3 and 4, and four files are rejected.
                if(files.Length==0||files.Length>slots.Length)throw new InvalidDataException("Choose at least one image and no more than the remaining animation slots.");
                // HD imports allow larger sources. Counting here only drives the status message.
                int maxEdge=hd?2048:512;
                var fitted=0;var animated=0;
                var images=files.Select(path=>
                {
                    var read=AssetImageImporter.ReadDetailed(path,token);
                    if(read.Image.PixelWidth>maxEdge||read.Image.PixelHeight>maxEdge)fitted++;
                    if(read.SourceFrameCount>1)animated++;
                    return read.Image;
                }).ToArray();
                // All images are placed on one shared canvas so the frames stay aligned with each
                // other.
                var aligned=IndexedSpriteConverter.SharedCanvas(images,spell,hd);
                var frames=aligned.Select((image,i)=>hd?converter.ConvertHd(image,slots[i],token):converter.Convert(image,slots[i],false,512,token)).ToArray();
                return new PreparedImages(frames,fitted,animated);
            },
            prepared=>
            {
                // Validation runs before any frame is written into the asset. The form's edits are
                // applied first, as Import artwork… does, since RefreshFrames rebinds the form.
                ValidateArtworkProperties(prepared.Frames);ValidatePreparedArtwork(prepared.Frames,false);foreach(var frame in prepared.Frames)PutFrame(frame);
                // Frames are written only after both validations pass, so a rejected import leaves
                // the asset unchanged.
                RefreshFrames(start);
                if(hd)_status.Text=$"Imported {prepared.Frames.Length} HD images: kept them as HD artwork (4x) and made the Classic frames from them in the game palette.";
                else _status.Text=$"Imported {prepared.Frames.Length} frames and converted them to the game palette.{AutoHdNote(prepared.Frames)}"
                    +(prepared.Fitted>0?$" Fitted {prepared.Fitted} oversized images to 512 pixels without stretching.":"")
                    +(prepared.Animated>0?$" Used the first frame of {prepared.Animated} animated images; use Import pose animation for the animation.":"");
            },true);
    }

    Task<bool>ImportSheetFileAsync(string path,int width,int height)=>ImportSheetFileArtAsync(path,width,height,false);
    Task<bool>ImportSheetFileArtAsync(string path,int width,int height,bool hd)
    {
        if(Selected==null)return Task.FromResult(false);
        var start=Math.Max(0,SelectedSlot);
        var slots=EditableSlots(Selected).Where(s=>s>=start).ToArray();
        return RunImageImportAsync(
            (converter,token)=>PrepareSheetFrames(AssetImageImporter.Read(path,token),width,height,slots,converter,token,hd),
            frames=>
            {
                // Sheet frames go through the same validation-before-write order as separate image
                // files.
                ValidateArtworkProperties(frames);ValidatePreparedArtwork(frames,false);foreach(var frame in frames)PutFrame(frame);
                RefreshFrames(start);
                // The tip depends on the cell size: cells wider or taller than 512 get the fitting
                // note first, then cells of exactly 128×128.
                if(hd)_status.Text=$"Imported {frames.Length} HD images: kept them as HD artwork (4x) and made the Classic frames from them in the game palette.";
                else _status.Text=$"Imported {frames.Length} frames and converted them to the game palette.{AutoHdNote(frames)}"
                    +(width>512||height>512?" Oversized cells were fitted after slicing.":width==128&&height==128?" All four alignment offsets default to −48.":" Adjust offsets to align the feet or foundation.");
            },true);
    }
}
