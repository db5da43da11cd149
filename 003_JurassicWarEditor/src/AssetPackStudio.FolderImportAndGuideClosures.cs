/*
 * Helper classes for AssetPackStudio that import a folder of pose images, hold captured state for
 * LINQ predicates, and build change fingerprints for the creation guide. PoseFolderJob works in
 * two steps: ConvertPoses reads and converts every pose without touching the asset, and StorePoses
 * checks all of the results before writing any of them. GuideSnapshotScope builds anonymous-object
 * fingerprints of assets, frames and sounds. For the selected asset or the active draft, it uses
 * the live editor text instead of the stored values, so unsaved edits change the fingerprint.
 * SavedFileCheck compares the saved file's hash with the pack.
 */
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Rules;
using JurassicWar.Core.Simulation;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Schema;
using System.Xml.Serialization;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    private sealed partial class PoseFolderJob
    {
        /// <summary>
        /// Converts each pose into the game palette and returns its slot with its frames. Nothing
        /// is written to the asset here; StorePoses stores the result.
        /// </summary>
        internal ValueTuple<int, CustomAssetPack.Frame[]>[] ConvertPoses(IndexedSpriteConverter converter, CancellationToken token)
        {
            // Both checks run before any file is read, so a bad tick value or an empty match list
            // fails without doing any conversion work.
            if (work.Length == 0) throw new InvalidDataException("No image in the folder matches a pose of this asset.");
            if (ticks is < 1 or > 120) throw new InvalidDataException("Frame ticks must be 1–120.");
            return work.Select(pose =>
            {
                // A single file with several source frames is split into frames. Each frame's
                // duration in milliseconds is divided by 55, rounded and clamped to 1–120 (100 ms
                // gives 1.82, so 2 ticks). A duration of zero or less falls back to the shared
                // ticks. Otherwise each file is one frame with the shared ticks. The ??= stores
                // the lambda on first use and reuses it.
                ValueTuple<BitmapSource, int>[] sources = pose.Files.Length == 1 && pose.Files[0].SourceFrames > 1
                    ? AssetImageImporter.ReadFrames(pose.Files[0].Path, token).Select(frameSource ??= frame => new ValueTuple<BitmapSource, int>(frame.Image, frame.DurationMilliseconds > 0 ? Math.Clamp((int)Math.Round(frame.DurationMilliseconds / 55.0), 1, 120) : ticks)).ToArray()
                    : pose.Files.Select(f => new ValueTuple<BitmapSource, int>(AssetImageImporter.Read(f.Path, token), ticks)).ToArray();
                // Animations pass all of their images together to SharedCanvas. A single image is
                // converted as it is.
                CustomAssetPack.Frame[] frames = (sources.Length > 1
                        ? (IEnumerable<BitmapSource>)IndexedSpriteConverter.SharedCanvas(sources.Select(s => s.Item1).ToArray(), spell, pose.Hd)
                        : new[] { sources[0].Item1 })
                    .Select((image, i) =>
                    {
                        // HD poses go through ConvertHd. All other poses use Convert with a fixed
                        // 512 argument.
                        CustomAssetPack.Frame frame = pose.Hd ? converter.ConvertHd(image, pose.Slot, token) : converter.Convert(image, pose.Slot, false, 512, token);
                        // Index i maps the converted image back to its source, so the canvas step
                        // must keep the source count and order.
                        frame.Ticks = sources[i].Item2;
                        // Animation frames are numbered from 1, and a single-frame pose passes 0.
                        // Offsets are always looked up from the pose's first file.
                        ApplyExportedOffsets(frame, pose.Slot, sources.Length > 1 ? i + 1 : 0, pose.Files[0].Path);
                        return frame;
                    })
                    .ToArray();
                return new ValueTuple<int, CustomAssetPack.Frame[]>(pose.Slot, frames);
            }).ToArray();
        }
        /// <summary>
        /// Every pose is validated before anything is written, so a failure imports no frames.
        /// Static poses are validated together, and each animation is checked for the 32-frame
        /// limit and validated on its own. An animation replaces both the clip and the loose frames
        /// at its slot. It raises the pack version to at least 3 for slots of 128 and above or
        /// scenery, or to at least 2 otherwise, and HD frames raise it to at least 8; Math.Max
        /// never lowers it. Min needs at least one pose, which ConvertPoses guarantees. The HD
        /// count comes from work, not from prepared.
        /// </summary>
        internal void StorePoses(ValueTuple<int, CustomAssetPack.Frame[]>[] prepared) { var staticArt=prepared.Where(p=>p.Item2.Length==1).Select(p=>p.Item2[0]).ToArray(); if(staticArt.Length!=0) studio.ValidatePreparedArtwork(staticArt,false); foreach(var loop in prepared.Where(p=>p.Item2.Length>1)) { if(loop.Item2.Length>32) throw new InvalidDataException("A pose animation has at most 32 frames. Split the sheet; no frames were imported."); studio.ValidatePreparedArtwork(loop.Item2,true); } foreach(CustomAssetPack.Frame f in staticArt) studio.PutFrame(f); foreach(var loop in prepared.Where(p=>p.Item2.Length>1)) { var clip=Fix166Assets.KeepClipSettings(asset,new CustomAssetPack.Clip{Slot=loop.Item1,Frames=loop.Item2.ToList()}); asset.Clips.RemoveAll(c=>c.Slot==loop.Item1); asset.Frames.RemoveAll(f=>f.Slot==loop.Item1); asset.Clips.Add(clip); studio._pack.Version=Math.Max(studio._pack.Version,loop.Item1>=128||CustomAssetPack.IsScenery(asset.Template)?3:2); } if(prepared.Any(p=>p.Item2.Any(f=>f.Hd!=null))) studio._pack.Version=Math.Max(studio._pack.Version,8); studio.Changed(); studio.RefreshFrames(prepared.Min(p=>p.Item1)); int animated=prepared.Count(p=>p.Item2.Length>1), hd=work.Count(p=>p.Hd); studio._status.Text=$"Folder imported: {prepared.Length} pose(s), {animated} of them animations, {hd} from HD images. Converted to the game palette."; }
    }
    /// <summary>
    /// Captures one prepared pose, so the predicates below match clips and frames at its slot.
    /// </summary>
    private sealed class LoopSlot     { public ValueTuple<int, CustomAssetPack.Frame[]> loop;
        internal bool IsSlotClip(CustomAssetPack.Clip c){return c.Slot==this.loop.Item1;}
        internal bool IsSlotFrame(CustomAssetPack.Frame f){return f.Slot==this.loop.Item1;}
    }
    /// <summary>
    /// Captured state for building guide fingerprints; selected is only read by IncludesSound.
    /// </summary>
    private sealed class GuideSnapshotScope     {        public AssetPackStudio studio;
        public CreationDefinition guide;
        public bool packGuide;
        public CustomAssetPack.Definition selected;
        internal bool InGuideFamily(CustomAssetPack.Definition a){return this.studio.GuideFamily(this.guide,a);}
        internal string PayloadFingerprint(byte[] bytes){return this.studio.PayloadFingerprint(bytes);}
        internal object FrameFingerprint(CustomAssetPack.Definition asset, CustomAssetPack.Frame frame)
        {
            // adjust is true only for the draft asset's frame at the same slot as the draft frame.
            bool adjust=ReferenceEquals(asset,this.studio._artworkDraftAsset) && frame.Slot==this.studio._artworkDraftFrame?.Slot;
            // Live offsets apply when they are dirty, and either the align-loop toggle is on,
            // covering every frame in the slot, or the frame is the draft frame itself.
            bool offsets=adjust && this.studio._artworkOffsetsDirty && (((ToggleButton)this.studio._alignLoop).IsChecked==true || ReferenceEquals(frame,this.studio._artworkDraftFrame));
            // Unsaved text is normalised through ProducerFoodKey instead of using the stored
            // numbers, and pixel data is reduced to a payload fingerprint.
            return new
            {
                frame.Slot,
                Ticks=adjust && this.studio._artworkTimingDirty ? ProducerFoodKey(this.studio._animationTicks.Text):(object)frame.Ticks,
                frame.Width,
                frame.Height,
                X=offsets ? ProducerFoodKey(this.studio._pivotX.Text):(object)frame.X,
                Y=offsets ? ProducerFoodKey(this.studio._pivotY.Text):(object)frame.Y,
                FlippedX=offsets ? ProducerFoodKey(this.studio._flipX.Text):(object)frame.FlippedX,
                FlippedY=offsets ? ProducerFoodKey(this.studio._flipY.Text):(object)frame.FlippedY,
                Pixels=this.PayloadFingerprint(frame.Pixels)
            };
        }
        /// <summary>
        /// When TierCopy is set, the fingerprint wraps the asset fields together with the tier
        /// text. Otherwise it is the fields alone.
        /// </summary>
        internal object AssetFingerprint(CustomAssetPack.Definition asset){return Fix166Assets.TierCopy ? new { Asset=this.AssetFieldsFingerprint(asset), Tiers=this.TierFingerprint(asset) }:this.AssetFieldsFingerprint(asset);}
        /// <summary>
        /// The selected asset uses its tier boxes. Produced tiers count only for templates 31–39,
        /// using TrainingLevels of template minus 26 (33 gives 7); other templates get 0. Other
        /// assets use their stored tier costs.
        /// </summary>
        internal string TierFingerprint(CustomAssetPack.Definition asset){return ReferenceEquals(asset,this.studio.Selected)
            ? $"{TierText(this.studio._tierCosts,CustomAssetPack.TrainingLevels(asset.Template))}|{TierText(this.studio._producedTierCosts,asset.Template is >=31 and <=39 ? CustomAssetPack.TrainingLevels(asset.Template-26):0)}"
            : $"{ProducedTierText(asset.TierCosts)}|{ProducedTierText(asset.ProducedTierCosts)}";}
        /// <summary>
        /// Fields of the selected asset come from the editor controls, and other assets use their
        /// stored values. Stats are empty for scenery and spell templates, and missing stats fall
        /// back to OriginalStats. Missing damage tables count as 39 entries of 100. A pending draft
        /// frame is appended only when its offsets are dirty and no data frame has its slot yet.
        /// </summary>
        internal object AssetFieldsFingerprint(CustomAssetPack.Definition asset){var pending=(CustomAssetPack.Frame?)null;return new {
                Id=asset.Id,
                Name=ReferenceEquals(asset,this.studio.Selected) ? this.studio._name.Text.Trim():asset.Name,
                Template=asset.Template,
                Independent=ReferenceEquals(asset,this.studio.Selected)
                    ? !CustomAssetPack.IsScenery(asset.Template) && ((ToggleButton)this.studio._replace).IsChecked!=true
                    : asset.Independent,
                Stats=!CustomAssetPack.IsScenery(asset.Template) && !SpellAnimationCatalog.IsTemplate(asset.Template)
                    ? (ReferenceEquals(asset,this.studio.Selected) ? this.studio._stats.Select(s=>ProducerFoodKey(s.Text)).ToArray() : (asset.Stats ?? this.studio.OriginalStats(asset.Template)).Cast<object>().ToArray())
                    : Array.Empty<object>(),
                Produces=ReferenceEquals(asset,this.studio.Selected) ? (((Selector)this.studio._produces).SelectedItem as AssetPackStudio.ProductChoice)?.Id:asset.Produces,
                Passive=ReferenceEquals(asset,this.studio.Selected) ? ((ToggleButton)this.studio._passive).IsChecked==true:asset.Passive,
                Cost=ReferenceEquals(asset,this.studio.Selected) ? ProducerKeyFilter(this.studio._cost.Text):(object)asset.Cost,
                ProducedUnitCost=ReferenceEquals(asset,this.studio.Selected) ? ProducerKeyFilter(this.studio._producedCost.Text):(object)asset.ProducedUnitCost,
                CarriedFood=ReferenceEquals(asset,this.studio.Selected) ? ProducerKeyFilter(this.studio._carriedFood.Text):(object)asset.CarriedFood,
                Icon=asset.Icon==null ? null:new { asset.Icon.Width,
                asset.Icon.Height,
                Pixels=this.PayloadFingerprint(asset.Icon.Pixels) },
                DamageDealt=ReferenceEquals(asset,this.studio.Selected) ? this.studio._matchupRows.Select(r=>ProducerFoodKey(r.Dealt)).ToArray():(asset.DamageDealt ?? Enumerable.Repeat(100,39).ToArray()).Cast<object>().ToArray(),
                DamageReceived=ReferenceEquals(asset,this.studio.Selected) ? this.studio._matchupRows.Select(r=>ProducerFoodKey(r.Received)).ToArray():(asset.DamageReceived ?? Enumerable.Repeat(100,39).ToArray()).Cast<object>().ToArray(),
                Frames=asset.Frames.Concat(ReferenceEquals(asset,this.studio._artworkDraftAsset)
                    && this.studio._artworkOffsetsDirty
                    && (pending=this.studio._artworkDraftFrame)!=null
                    && !asset.DataFrames.Any(f=>f.Slot==pending.Slot) ? new []{pending}:Array.Empty<CustomAssetPack.Frame>())
                    .Select(f=>this.FrameFingerprint(asset,f)).ToArray(),
                Clips=asset.Clips.Select(c=>new { c.Slot, Frames=c.Frames.Select(f=>this.FrameFingerprint(asset,f)).ToArray() }).ToArray() };}
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a sound counts if this is a pack guide, or it
        /// belongs to the selected asset, or it is unowned, listed in the retail catalog for the
        /// template, and not overridden by the asset's own sound for that resource.
        /// </summary>
        internal bool IncludesSound(CustomAssetPack.Sound sound){return (packGuide || sound.Asset==this.selected.Id)
            || sound.Asset==null
                && RetailSoundCatalog.ForTemplate(this.selected.Template,this.selected.Passive).Any(a=>a.Resource==sound.Resource)
                && !this.studio._pack.Sounds.Any(s=>s.Asset==this.selected.Id && s.Resource==sound.Resource);}
        internal object SoundFingerprint(CustomAssetPack.Sound s){
            // While an ambience edit is pending, the interval text and the rounded slider volume
            // stand in for the stored values.
            return new { s.Asset, s.Resource, s.Name, s.Rate,
                IntervalSeconds=ReferenceEquals(s,this.studio._ambienceDraftSound) && this.studio._ambienceDraftPending ? ProducerFoodKey(this.studio._ambientInterval.Text):(object)s.IntervalSeconds,
                VolumePercent=ReferenceEquals(s,this.studio._ambienceDraftSound) && this.studio._ambienceDraftPending ? (int)Math.Round(this.studio._ambientVolume.Value):s.VolumePercent,
                Samples=this.PayloadFingerprint(s.Samples) };
        }
        /// <summary>
        /// The Ready map is copied, so the incoming state is left unchanged.
        /// </summary>
        internal CreationState WithLiveReadiness(CreationState state)
        {
            Dictionary<string, bool> ready = new Dictionary<string, bool>(state.Ready);
            // Save readiness is also withheld while guide polling is pending.
            ready["save"] = state.Ready.GetValueOrDefault("save") && !this.studio.GuidePollingPending;
            // Attach needs save readiness, and the GuideAttached callback must return true; a null
            // callback counts as false.
            ready["attach"] = ready["save"] && (this.studio.GuideAttached?.Invoke(this.studio._pack, this.studio._path, this.studio._guideSavedHash) ?? false);
            return state with
            {
                Ready = ready,
                Problem = this.studio.GuidePollingPending || this.studio._verificationPending ? "Checking the saved asset pack…"
                    : state.Problem
            };
        }
    }
    /// <summary>
    /// Captured state for fingerprinting an asset's frames and clips, including a pending draft
    /// frame.
    /// </summary>
    private sealed class DraftFramesScope     {        public CustomAssetPack.Frame pending;
        public CustomAssetPack.Definition asset;
        public GuideSnapshotScope snapshot;
        public Func<CustomAssetPack.Frame, object> clipFrameFingerprint;
        internal bool IsPendingSlot(CustomAssetPack.Frame f){return f.Slot==this.pending.Slot;}
        internal object FrameFingerprint(CustomAssetPack.Frame f){return this.snapshot.FrameFingerprint(this.asset,f);}
        /// <summary>
        /// The per-frame delegate is created on first use and reused for later clips.
        /// </summary>
        internal object ClipFingerprint(CustomAssetPack.Clip c){return new { c.Slot, Frames=c.Frames.Select(this.clipFrameFingerprint ??= this.ClipFrameFingerprint).ToArray() };}
        internal object ClipFrameFingerprint(CustomAssetPack.Frame f){return this.snapshot.FrameFingerprint(this.asset,f);}
    }
    /// <summary>
    /// Holds the saved path, the expected hash, and the pack used to compute that hash when none is
    /// known.
    /// </summary>
    private sealed class SavedFileCheck     {        public string path;
        public string expected;
        public CustomAssetPack pack;
        /// <summary>
        /// Any identity result not 64 characters long is treated as failure, with "missing"
        /// reported separately. An empty expected hash is computed from the pack and stored, so
        /// later calls reuse it. The comparison ignores case, and Expected is returned only on a
        /// match. Only errors that AssetStorageError accepts become "unavailable"; all other
        /// exceptions propagate.
        /// </summary>
        internal (bool Ready,string Expected,string Message,string Hash) Verify(){try{string actual=ContentFileIdentity.Read(this.path);if(actual.Length!=64)return(false,"",actual=="missing"?"Saved asset pack is missing.":"Saved asset pack is unavailable.",actual);if(this.expected.Length==0)this.expected=this.pack.EncodedSha256();bool ready=actual.Equals(this.expected,StringComparison.OrdinalIgnoreCase);return(ready,ready?actual:"",ready?"":"Saved file differs from the current pack. Save as a separate pack or reopen the intended edition.",actual);}catch(Exception ex) when(AssetStorageError(ex)){return(false,"",ex.Message,"unavailable");}}
    }
    /// <summary>
    /// Captures one slot number for clip and frame predicates.
    /// </summary>
    private sealed class SlotFilter     {        public int slot;
        internal bool IsSlotClip(CustomAssetPack.Clip c){return c.Slot==this.slot;}
        internal bool IsSlotFrame(CustomAssetPack.Frame f){return f.Slot==this.slot;}
    }
    private sealed class DraftRestore     {        public AssetPackDraft state;
        internal bool IsSelectedAsset(CustomAssetPack.Definition a){return a.Id==this.state.SelectedAsset;}
        /// <summary>
        /// Only the exact text "True" counts; a missing key gives false.
        /// </summary>
        internal bool Flag(string key){return this.state.Fields.GetValueOrDefault(key)=="True";}
    }
    private sealed partial class DraftRecovery     {        public string path;
        public AssetPackStudio studio;
        public long revision;
        public CustomAssetPack current;
        public Func<AssetPackDraft> loadDraft;
        /// <summary>
        /// Reads the draft stored at the captured path.
        /// </summary>
        internal AssetPackDraft LoadDraft() => AssetPackDraft.Load(this.path);
    }
}
