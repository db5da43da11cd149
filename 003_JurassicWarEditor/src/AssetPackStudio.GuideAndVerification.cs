/*
 * Supports the asset pack studio's creation guide, which selects assets with GuidePrepare, runs
 * commands with GuideActionAsync and reads results with GuideSnapshotAsync. Before a snapshot is
 * returned, EnsurePayloadHashes fingerprints pixel and sound payloads on a background worker.
 * BeginSavedVerification then rereads the saved file on another worker to decode, validate and
 * hash it. _guideContentChange is the revision these paths share, and a worker's answer is
 * published only if the revision, pack, path and verification generation still match; publishing
 * clears the guide caches and raises GuideStateChanged. Also here are tier price hints that
 * resolve blank level prices, imported frame anchoring and an HD side-by-side preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
namespace JurassicWar.Editor
{
	/// <summary>A clean packaging dialog for one custom map asset pack.</summary>
	public sealed partial class AssetPackStudio : Window
	{
		static void AnchorImportedFrames(CustomAssetPack.Frame[] frames, int template)
		{
			// Only building templates 26 to 39 are re-anchored, and only while the mirror rule is
			// on.
			if(!Fix166Assets.MirrorRule || frames==null || template<26 || template>39)
				return;
			// The footprint at the origin gives the size in cells as the largest X and Y plus one,
			// so cells reaching X=2 and Y=1 give w=3, h=2; an empty footprint counts as 1 by 1.
			var footprint=MapStartLocations.Footprint(template,new MapPoint(0,0)).ToArray();
			int w=footprint.Length==0?1:footprint.Max(c=>c.X)+1;
			int h=footprint.Length==0?1:footprint.Max(c=>c.Y)+1;
			// Frames of exactly 128 by 128 keep their placement.
			foreach(var row in frames)
				if(row.Width!=128 || row.Height!=128)
				{
					// Only a mirror-linked frame whose FlippedX matches the value linked to its
					// width and X is moved; FlippedX is then recomputed from the new X so the link
					// still holds.
					if(row.LinkMirrorX==true && row.FlippedX==Fix166Assets.LinkedFlippedX(row.Width,row.X)){var place=Fix166Assets.DefaultAnchor(row.Width,row.Height,false,w,h,true);row.X=place.Item1;row.Y=place.Item2;row.FlippedX=Fix166Assets.LinkedFlippedX(row.Width,place.Item1);row.FlippedY=place.Item2;}
				}
		}
		/// <summary>
		/// Appends to the status text rather than replacing it, and adds nothing when the HD team
		/// key option is off or the count is zero.
		/// </summary>
		void WarnLeftoverMagenta(int count){if(Fix166Assets.HdTeamKey && count>0)_status.Text+="\n"+string.Format(CultureInfo.InvariantCulture,LeftoverMagentaNote,count);}
		/// <summary>
		/// Any other source, including null, shows as the original price.
		/// </summary>
		internal static string PriceSourceText(string source)=>source switch
		{
			"trainer level price"=>PriceSourceTrainerLevel,
			"trainer recruit food"=>PriceSourceTrainer,
			"unit level price"=>PriceSourceUnitLevel,
			"unit food"=>PriceSourceUnit,
			_=>PriceSourceOriginal
		};
		(int? Unit,int? Trainer,int?[] UnitLevels,int?[] TrainerLevels) CurrentPrices(CustomAssetPack.Definition a)
		{
			// Each tier box is trimmed before parsing, giving one entry per box.
			int?[] Boxes(TextBox[] boxes)=>boxes.Select(b=>ReadWorkflowPrice(b.Text.Trim())).ToArray();
			// For the selected asset the live text boxes win over the stored definition, so hints
			// follow unapplied typing; any other asset uses its saved costs.
			return a!=Selected?(a.Cost,a.ProducedUnitCost,a.TierCosts!,a.ProducedTierCosts!):(ReadWorkflowPrice(_cost.Text),ReadWorkflowPrice(_producedCost.Text),Boxes(_tierCosts),Boxes(_producedTierCosts));
		}
		CustomAssetPack.Definition PriceView(CustomAssetPack.Definition a,bool dropOwnLevel,int level)
		{
			var p=CurrentPrices(a);
			int?[]? Levels(int?[]? prices)
			{
				// Nothing is blanked when dropping is off, the array is missing or the level is
				// outside 1 to the array length.
				if(!dropOwnLevel || prices is null || level<1 || level>prices.Length)return prices;
				// Blanking works on a copy so the definition's array is untouched: level 2 of
				// [10,20,30] becomes [10,null,30], keeping a box's own value out of the price it
				// inherits.
				var copy=prices.ToArray();copy[level-1]=null;return copy;
			}
			return new(){Id=a.Id,Template=a.Template,Independent=a.Independent,Produces=a.Produces,Cost=p.Unit,ProducedUnitCost=p.Trainer,TierCosts=Levels(p.UnitLevels),ProducedTierCosts=Levels(p.TrainerLevels)};
		}
		/// <summary>The same product a live unit-producing building spawns: the selected product when this building is the draft being edited, otherwise the saved product, otherwise the first dependent unit of its class band.</summary>
		CustomAssetPack.Definition TrainedUnit(CustomAssetPack.Definition trainer)
		{
			// While the trainer is the draft being edited, the product combo box decides, even
			// before it is applied.
			Guid? unitId=trainer==Selected?(_produces.SelectedItem as ProductChoice)?.Id:trainer.Produces;
			var unit=unitId is Guid id?_pack.Assets.FirstOrDefault(x=>x.Id==id):null;
			// Falls back to the first dependent asset whose template is 26 below the trainer's, so
			// building template 31 maps to unit template 5.
			return unit??_pack.Assets.FirstOrDefault(x=>!x.Independent && x.Template==trainer.Template-26);
		}
		/// <summary>The price and source shown for a tier box left blank.</summary>
		(int? Value,string Source) InheritedLevelPrice(CustomAssetPack.Definition a,bool trainerPanel,int level)
		{
			// On the trainer panel the building's trainer prices, minus this level, are passed
			// first, then the trained unit's prices, then the retail cost of the unit template at
			// that level.
			if(trainerPanel)
			{
				var unit=TrainedUnit(a);
				return Fix166Assets.LevelPrice(PriceView(a,true,level),unit is null?null:PriceView(unit,false,level),level,RetailLevelCost(a.Template-26,level));
			}
			// A unit has no producer, so only its other prices and the retail cost of its own
			// template can fill the blank.
			return Fix166Assets.LevelPrice(null,PriceView(a,true,level),level,RetailLevelCost(a.Template,level));
		}
		void RefreshTierHints()
		{
			// Hints are shown only with the Formats164 flag and a selected asset.
			if(!Fix164.Formats164 || Selected is not {} a)return;
			void Refresh(TextBox[] boxes,TextBlock[] hints,bool trainer,int levels)
			{
				// Covers as many levels as both the template allows and hint blocks exist; index 0
				// is level 1.
				for(int level=0;level<Math.Min(levels,hints.Length);level++)
				{
					var pick=InheritedLevelPrice(a,trainer,level+1);
					hints[level].Text=pick.Value is {} value?string.Format(CultureInfo.InvariantCulture,TierInherit,value):TierInheritPlain;
					hints[level].ToolTip=PriceSourceText(pick.Source);
				}
			}
			Refresh(_tierCosts,_tierHints,false,JurassicWar.Core.Maps.CustomAssetPack.TrainingLevels(a.Template));
			// Only producing buildings 31 to 39 get the trainer row, sized by the levels of the
			// unit template 26 below.
			if(a.Template is>=31 and<=39)Refresh(_producedTierCosts,_producedTierHints,true,JurassicWar.Core.Maps.CustomAssetPack.TrainingLevels(a.Template-26));
		}
		string? LevelPriceSummary(CustomAssetPack.Definition producer,CustomAssetPack.Definition output)
		{
			// Summaries cover only producing buildings 31 to 39 paired with unit templates 5 to
			// 13.
			if(producer.Template is not(>=31 and<=39) || output.Template is not(>=5 and<=13) || !Fix164.Formats164)return null;
			int levels=JurassicWar.Core.Maps.CustomAssetPack.TrainingLevels(output.Template);
			// No summary when the unit has no levels, or when neither the building's trainer
			// levels nor the unit's own levels hold any price.
			if(levels==0 || (CurrentPrices(producer).TrainerLevels is not {} own || !own.Any(v=>v.HasValue)) && (CurrentPrices(output).UnitLevels is not {} inherited || !inherited.Any(v=>v.HasValue)))return null;
			// No level is blanked here, so every typed value counts; a level without a resolved
			// price gets the original-price line.
			var lines=Enumerable.Range(1,levels).Select(level=>{var pick=Fix166Assets.LevelPrice(PriceView(producer,false,level),PriceView(output,false,level),level,RetailLevelCost(output.Template,level));return pick.Value is {} value?string.Format(CultureInfo.InvariantCulture,LevelPriceLine,level,value,PriceSourceText(pick.Source)):string.Format(CultureInfo.InvariantCulture,LevelPriceOriginal,level);});
			return string.Join("\n",lines);
		}
		public Action? CreationGuidesRequested{get;set;}
		internal Func<CustomAssetPack,string,string,bool>? GuideAttached{get;set;}
		/// <summary>
		/// Template bands decide which assets fit a guide; wildlife takes 40 to 48 as well as 14 to
		/// 25, and any other guide takes every non-spell-animation template.
		/// </summary>
		bool GuideFamily(CreationDefinition guide,CustomAssetPack.Definition asset)=>guide.Id switch
		{
			"units"=>asset.Template is>=1 and<=13,
			"buildings"=>asset.Template is>=26 and<=39,
			"wildlife"=>asset.Template is>=40 and<=48 or>=14 and <=25,
			_=>!JurassicWar.Core.Maps.SpellAnimationCatalog.IsTemplate(asset.Template)
		};
		/// <summary>
		/// A key that is not a GUID or matches no asset leaves the selection unchanged.
		/// </summary>
		internal void GuideSelect(string key){if(Guid.TryParse(key,out var id)&&_pack.Assets.FirstOrDefault(a=>a.Id==id) is {} asset)_assets.SelectedItem=asset;}
		/// <summary>
		/// A fitting selection is kept; otherwise the first fitting asset is chosen, or none if the
		/// pack has none.
		/// </summary>
		internal void GuidePrepare(CreationDefinition guide){if(Selected is null || !GuideFamily(guide,Selected))_assets.SelectedItem=_pack.Assets.FirstOrDefault(a=>GuideFamily(guide,a));}
		internal void GuideCommit()
		{
			// Pending artwork and property edits reach the draft before TypedSnapshot reads it, so
			// validation sees what is on screen.
			CommitArtworkDraft();ApplyProperties();
			var check=TypedSnapshot();
			check.Validate();
			_pack.Name=check.Name;_pack.Author=check.Author;_pack.Description=check.Description;
			// Raising the revision makes hash and verification results recorded for the old
			// revision stale.
			_guideContentChange++;
		}
		internal async Task GuideActionAsync(CreationDefinition guide,string action)
		{
			switch(action)
			{
				case "details":_guidePackDetails.IsExpanded=true;_packName.Focus();break;
				case "family":
					var asset=Selected;
					// With no fitting selection, a new asset of the guide's band is added; guides
					// other than buildings and wildlife get units 1 to 13.
					if(asset is null || !GuideFamily(guide,asset))
					{
						if(guide.Id=="buildings")Add(26,39);
						else if(guide.Id=="wildlife")Add(14,25);else Add(1,13);
					}
					_guideTabs.SelectedIndex=0;break;
				case "scenery":AddScenery();_guideTabs.SelectedIndex=1;break;
				case "properties":_guideTabs.SelectedIndex=0;break;
				case "art":_guideTabs.SelectedIndex=1;break;
				case "audio":_guideTabs.SelectedIndex=3;break;
				// After opening, the selection moves to an asset that fits the guide.
				case "open":await OpenAsync();GuidePrepare(guide);break;
				// The draft is committed first, so the pack check covers unapplied edits.
				case "check":GuideCommit();_pack.Validate();_status.Text="Asset pack authoring check passed. Playtest for visual quality and balance.";break;
				case "save":await SaveAsync(false);break;
				case "attach":
					// Attaching needs a map target, either a current one or a UseAsync callback.
					if(_use is null && UseAsync is null)throw new InvalidDataException("Create or open a map to use this pack.");
					await SaveWorkflowAsync(true);break;
				default:throw new InvalidDataException("Unknown asset guide tool.");
			}
		}
		internal string GuideSourcePath=>_path;
		internal long GuideChangeRevision=>_guideContentChange;
		internal string? GuidePollingIdentity{get;set;}
		internal bool GuidePollingPending{get;set;}
		internal Action? GuideStateChanged{get;set;}
		void InvalidateSavedVerification()
		{
			// Clearing the verified pack and revision makes the next EnsurePayloadHashes rescan
			// every payload.
			_payloadHashVerifiedPack=null;_payloadHashVerifiedRevision=-1;
			// A new generation keeps an older verification from publishing its answer.
			_guideVerificationGeneration++;
			_verificationRequest="";_verificationPending=false;
			// The guide sees the pack as unsaved until a new verification publishes.
			_guideSaved=false;_guideSavedHash="";_guideSavedProblem="";_guideCacheStamp="";_guideSnapshots.Clear();
		}
		bool EnsurePayloadHashes()
		{
			// Fast path: every payload was already hashed for this pack instance at this revision.
			if(_payloadHashVerifiedRevision==_guideContentChange && ReferenceEquals(_payloadHashVerifiedPack,_pack))return true;
			// Hashes are cached per array instance; equal arrays are not deduplicated.
			var unique=new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
			// Gathers every data image's pixels and every sound's samples; unique.Add lets each
			// array through once, and arrays already hashed are dropped.
			var missing=_pack.Assets.SelectMany(a=>a.DataImages).Select(f=>f.Pixels)
				.Concat(_pack.Sounds.Select(s=>s.Samples)).Where(unique.Add)
				.Where(bytes=>!_payloadHashes.TryGetValue(bytes,out _)).ToArray();
			// Nothing to hash, so this revision and pack are recorded and the next call returns at
			// once.
			if(missing.Length==0)
			{
				_payloadHashVerifiedRevision=_guideContentChange;_payloadHashVerifiedPack=_pack;return true;
			}
			// One background worker hashes every missing payload; the result is
			// published once it completes.
			if(_payloadHashTask is null)
			{
				// While one worker runs, no second one starts; payloads added meanwhile are found
				// by a later call, since the revision is not yet marked verified.
				_payloadHashTask=Task.Run(()=>
				{
					// GetValue hashes a payload only if it has no entry yet; the SHA-256 digest is
					// kept as uppercase hex.
					foreach(var bytes in missing)_payloadHashes.GetValue(bytes,b=>new(Convert.ToHexString(SHA256.HashData(b))));
				});
				_=PublishHashesAsync(_payloadHashTask);
			}
			// False tells the caller the hashes are not ready yet.
			return false;
		}
		async Task PublishHashesAsync(Task task)
		{
			// The task field is cleared only if no newer worker replaced it; a failed worker
			// rethrows here and skips the refresh.
			try{await task;}finally{if(ReferenceEquals(_payloadHashTask,task))_payloadHashTask=null;}
			if(!_assetClosed)
			{
				_guideCacheStamp="";_guideSnapshots.Clear();GuideStateChanged?.Invoke();
			}
		}
		/// <summary>
		/// Computes a missing hash on the calling thread, sharing the cache the worker fills.
		/// </summary>
		string PayloadFingerprint(byte[] bytes)=>_payloadHashes.GetValue(bytes,b=>new(Convert.ToHexString(SHA256.HashData(b)))).Value;
		void BeginSavedVerification(bool force=false)
		{
			// A dirty or never saved draft cannot match a file, so the saved flag is cleared
			// without reading anything.
			if(_dirty || _path is null){_guideSaved=false;_guideSavedHash="";return;}
			if (GuidePollingPending) return;
			// The request key joins path, revision and file identity, such as path/7/identity.
			string request=_path+"/"+_guideContentChange+"/"+(GuidePollingIdentity??_verifiedFileIdentity);
			bool hadIdentity=GuidePollingIdentity is null;
			// Skips when a check is running, or when unforced with an unchanged key; a key without
			// a polling identity is retried after two seconds.
			if(_guideVerificationTask is not null || !force && request==_verificationRequest && (!hadIdentity || DateTime.UtcNow-_verificationStarted<TimeSpan.FromSeconds(2)))return;
			_verificationRequest=request;_verificationStarted=DateTime.UtcNow;_verificationPending=true;_guideSaved=false;
			// Captured values let the publisher tell whether its answer still belongs to the live
			// draft.
			var generation=_guideVerificationGeneration;long expectedRevision=_guideContentChange;string path=_path;
			string expected=_savedEncodedRevision==expectedRevision?_savedEncodedHash:"";
			CustomAssetPack? pack=expected.Length==0?AssetPackDraft.Snapshot(_pack):null;
			string polled=GuidePollingIdentity??_verifiedFileIdentity??"";
			var task=Task.Run(()=>
			{
				byte[] source;
				// A file gone or locked since the save is an answer too, so the running check is
				// cleared and a later save or file change checks again.
				try{source=File.GetAttributes(path).HasFlag(FileAttributes.Directory)
					? AssetPackSource.CompleteFiles(path)
					: File.ReadAllBytes(path);}
				catch(Exception e) when (e is IOException or UnauthorizedAccessException){return (false,"","The saved asset pack cannot be read: "+e.Message,polled);}
				// The identity comes from the raw bytes, so even a file that fails to decode gets
				// one.
				var identity=AssetPackSource.Identity(source);
				var decoded=AssetPackSource.Decode(source);
				var where=AssetPackSource.Validate(decoded);
				string? hash=decoded!=null?AssetPackSource.CanonicalHash(decoded):null;
				// Passes only with no validation message and a hash; a decode failure without a
				// message gets a generic problem text.
				return (where==null && hash!=null,hash??"",where??(decoded==null?"The exact selected savefile could not be verified.":""),identity);
			});
			// The publication task is kept so GuideSnapshotAsync can await it.
			_guideVerificationTask=task;_guideVerificationPublication=PublishSavedVerificationAsync(task,generation,expectedRevision,path);
		}
		async Task PublishSavedVerificationAsync(Task<(bool,string,string,string)> task,long generation,long revision,string path)
		{
			(bool,string,string,string) result;
			try{result=await task;}
			finally{if (ReferenceEquals(_guideVerificationTask, task)) { _guideVerificationTask = null; _verificationPending = false; }}
			// Re-check the live state so an older verification cannot become the
			// answer for the current save.
			if (_assetClosed || generation != _guideVerificationGeneration || revision != _guideContentChange || path != _path || _dirty)
				return;
			_guideVerificationTask = null;_verificationPending = false;
			_guideSaved=result.Item1;_guideSavedHash=result.Item2;_guideSavedProblem=result.Item3;_verifiedFileIdentity=result.Item4;
			// The key now holds the identity the file actually had, so an unforced repeat for the
			// same file is skipped.
			_verificationRequest=path+"/"+revision+"/"+result.Item4;
			// A passing result is remembered for this content revision only.
			if(result.Item1){_savedEncodedHash=result.Item2;_savedEncodedRevision=revision;}
			_guideCacheStamp="";_guideSnapshots.Clear();GuideStateChanged?.Invoke();
		}
		internal async Task<CreationState> GuideSnapshotAsync(CreationDefinition guide)
		{
			// Captured so a change during any await makes the snapshot fail rather than describe
			// another draft.
			var revisionBefore=_guideContentChange;var packBefore=_pack;var pathBefore=_path;
			if(!EnsurePayloadHashes())
				if(_payloadHashTask is {} hashingTask)await hashingTask;
			// An earlier publication finishes first, so it cannot land after the forced one.
			if(_guideVerificationPublication is {} verificationBefore)await verificationBefore;
			// Never publish an answer for a draft that changed while hashing ran.
			if(revisionBefore!=_guideContentChange || !ReferenceEquals(packBefore,_pack) || pathBefore!=_path)
				throw new InvalidDataException("The asset draft changed during verification. Review the current creation again.");
			// Revalidate the saved file for the current revision.
			BeginSavedVerification(true);
			// If BeginSavedVerification returned early, this is the previous publication, already
			// complete or still running.
			if(_guideVerificationPublication is {} verificationAfter)await verificationAfter;
			if(revisionBefore!=_guideContentChange || !ReferenceEquals(packBefore,_pack) || pathBefore!=_path)
				throw new InvalidDataException("The asset draft changed during verification. Review the current creation again.");
			return GuideSnapshot(guide);
		}
		// Runs a guide action synchronously through the same commands the async path uses.
		internal void GuideAction(CreationDefinition guide,string action)
			=> AwaitResponsive(GuideActionCompatibilityAsync(guide,action));
		/// <summary>
		/// Gives the guide action's plain task a bool result for AwaitResponsive.
		/// </summary>
		async Task<bool> GuideActionCompatibilityAsync(CreationDefinition guide,string action)
		{
			await GuideActionAsync(guide,action);
			return true;
		}
		internal void ShowHdSide(CustomAssetPack.Frame f)
		{
			// The two images are added once, on first use.
			if(_hdSide.Children.Count==0)
			{
				// Classic pixel art scales with nearest neighbour, the HD art with high quality.
				RenderOptions.SetBitmapScalingMode(_hdSideClassic,BitmapScalingMode.NearestNeighbor);
				RenderOptions.SetBitmapScalingMode(_hdSideHd,BitmapScalingMode.HighQuality);
				_hdSide.Children.Add(_hdSideClassic);_hdSide.Children.Add(_hdSideHd);
			}
			// The side view hides when there is no HD image, its data is shorter than width times
			// height times 4, or the classic pixels do not match the frame size.
			var hd=f.Hd;if(hd is null || hd.Data.Length<hd.Width*hd.Height*4 || f.Pixels.Length!=f.Width*f.Height)
			{
				_hdSide.Visibility=Visibility.Collapsed;_hdSideClassic.Source=_hdSideHd.Source=null;return;
			}
			// The array starts zeroed, so skipped pixels stay fully transparent.
			var classicBytes=new byte[f.Width*f.Height*4];
			for(int i=0;i<f.Pixels.Length;i++)
			{
				byte p=f.Pixels[i];
				if(p==0)continue; // index 0 is transparent
				if(p==1){classicBytes[i*4+3]=110; // index 1 is a translucent shadow
					continue;}
				// Other indexes take their palette colour, fully opaque, in BGRA order.
				var color=_palette.Colors[p];classicBytes[i*4]=color.B;classicBytes[i*4+1]=color.G;classicBytes[i*4+2]=color.R;classicBytes[i*4+3]=255;
			}
			var hdBytes=new byte[hd.Width*hd.Height*4];
			// HD data is read as RGBA, so bytes 0 and 2 are swapped for Bgra32.
			for(int i=0;i<hd.Width*hd.Height;i++){hdBytes[i*4]=hd.Data[i*4+2];hdBytes[i*4+1]=hd.Data[i*4+1];hdBytes[i*4+2]=hd.Data[i*4];hdBytes[i*4+3]=hd.Data[i*4+3];}
			var classic=BitmapSource.Create(f.Width,f.Height,96,96,PixelFormats.Bgra32,null,classicBytes,f.Width*4);
			if(Fix166Assets.AssetTools)hdBytes=HdViewOptions(hd,hdBytes);
			var logical=BitmapSource.Create(hd.Width,hd.Height,96,96,PixelFormats.Bgra32,null,hdBytes,hd.Width*4);
			classic.Freeze();logical.Freeze();
			// Classic art is shown at 4 times size, and both images share one scale that fits the
			// taller into 150 units without enlarging: classic 64 high (256) and HD 200 high give
			// s=150/256, about 0.59.
			double s=Math.Min(1,150d/Math.Max(hd.Height,f.Height*4));
			_hdSideClassic.Source=classic;_hdSideClassic.Width=f.Width*4*s;_hdSideClassic.Height=f.Height*4*s;
			_hdSideHd.Source=logical;_hdSideHd.Width=hd.Width*s;_hdSideHd.Height=hd.Height*s;
			_hdSide.Visibility=Visibility.Visible;
		}
		BitmapSource? RepresentativeThumbnail(CustomAssetPack.Definition asset)
		{
			int preferred=CustomAssetPack.RepresentativeSlot(asset.Template);
			var frames=asset.RepresentativeFrames.ToArray();
			// Prefers the template's representative slot, then the first representative frame,
			// then the preview frame with the lowest slot below 128.
			var frame=frames.FirstOrDefault(f=>f.Slot==preferred)
				??frames.FirstOrDefault()
				??asset.PreviewFrames.Where(f=>f.Slot<128).OrderBy(f=>f.Slot).FirstOrDefault();
			if(frame!=null)return Image(frame);
			// With no frame at all, a pose thumbnail for the preferred slot is drawn instead.
			return PoseThumbnail(asset,preferred);
		}
	}
}
