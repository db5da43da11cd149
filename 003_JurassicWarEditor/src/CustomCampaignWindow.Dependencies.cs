/*
 * Loads each mission's map dependency on the UI thread, checks it, and shows it in the campaign
 * editor: its thumbnail, status text, repair chip and the choices taken from the map. It also adds
 * or replaces mission maps, builds the objective summary, runs a modal picker for capture targets,
 * clones the selected mission for a test run and takes a snapshot of the editor state. Work runs
 * as async calls that share _campaign, _selected, _visibleDependency and _missionThumbs. After
 * every await the code checks again that the campaign, mission, source or revision it began with
 * is still current, and drops its result if not.
 */
using Microsoft.Win32; using System.Windows;
using System.Text; using System.ComponentModel; using System.Diagnostics; using System.Globalization; using System.Windows.Media.Animation; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text.Json; using SkiaSharp; using System.Threading; using System.Windows.Data; using System.Windows.Controls; using System.Windows.Documents; using Ink=System.Windows.Ink; using JurassicWar.Core.Maps; using JurassicWar.Render; using WinMedia=System.Windows.Media; using WinInput=System.Windows.Input; using JurassicWar.Core; using System.Windows.Threading;
using Cursors=System.Windows.Input.Cursors;
using Brushes=System.Windows.Media.Brushes;
using Brush=System.Windows.Media.Brush;
using ImageSource=System.Windows.Media.ImageSource;
using Button=System.Windows.Controls.Button;
using Image=System.Windows.Controls.Image;
using UserControl=System.Windows.Controls.UserControl;
using Color=System.Windows.Media.Color;
using DataFormats=System.Windows.DataFormats;
using DataObject=System.Windows.DataObject;
using DragAction=System.Windows.DragAction;
using DragEventArgs=System.Windows.DragEventArgs;
using DragDropEffects=System.Windows.DragDropEffects;
using Key=System.Windows.Input.Key;
using MessageBox=global::System.Windows.MessageBox;
using ModifierKeys=System.Windows.Input.ModifierKeys;
using Mouse=System.Windows.Input.Mouse;
using MouseButtonEventArgs=System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs=System.Windows.Input.MouseEventArgs;
using Thickness=System.Windows.Thickness;
using MouseButton=System.Windows.Input.MouseButton;
using MouseButtonState=System.Windows.Input.MouseButtonState;
using MessageBoxButton=global::System.Windows.MessageBoxButton;
using MessageBoxResult=global::System.Windows.MessageBoxResult;
using MessageBoxImage=global::System.Windows.MessageBoxImage;
using DataObjectPastingEventHandler=System.Windows.DataObjectPastingEventHandler;
using DependencyPropertyChangedEventHandler=System.Windows.DependencyPropertyChangedEventHandler;
using RoutedEventHandler=System.Windows.RoutedEventHandler;
using ExecutedRoutedEventHandler=System.Windows.Input.ExecutedRoutedEventHandler;
using CanExecuteRoutedEventHandler=System.Windows.Input.CanExecuteRoutedEventHandler;
using KeyEventHandler=System.Windows.Input.KeyEventHandler;
using DragEventHandler=System.Windows.DragEventHandler;
using MouseButtonEventHandler=System.Windows.Input.MouseButtonEventHandler;
using MouseEventHandler=System.Windows.Input.MouseEventHandler;
using MouseWheelEventHandler=System.Windows.Input.MouseWheelEventHandler;
using TextChangedEventHandler=System.Windows.Controls.TextChangedEventHandler;
using SelectionChangedEventHandler=System.Windows.Controls.SelectionChangedEventHandler;
using EventTrigger=System.Windows.EventTrigger;
using Cursor=System.Windows.Input.Cursor;
using CursorType=System.Windows.Input.CursorType;
using Clipboard=System.Windows.Clipboard;
using Application=System.Windows.Application;
using SaveFileDialog=Microsoft.Win32.SaveFileDialog;
using VerticalAlignment=System.Windows.VerticalAlignment;
using HorizontalAlignment=System.Windows.HorizontalAlignment;
using PixelFormat=System.Windows.Media.PixelFormat;
using PixelFormats=System.Windows.Media.PixelFormats;
using Point=System.Windows.Point;
using Rectangle=System.Windows.Shapes.Rectangle;
using Size=System.Windows.Size;
namespace JurassicWar.Editor;
sealed partial class CustomCampaignWindow:UserControl{
/// <summary>
/// Caches the thumbnail task on the dependency so repeat calls share one render. With a background
/// factory, the factory runs here on the UI thread, and only the delegate it returns runs on the
/// thread pool under the _thumbnailRender gate. The result is frozen so the UI thread can use it;
/// an image that cannot be frozen throws.
/// </summary>
async Task<ImageSource> DependencyPictureAsync(Dependency loaded){Dispatcher.VerifyAccess();if(loaded.Picture==null&&BackgroundThumbnailFactory is{} factory){var render=factory(loaded.Map);
loaded.Picture=Task.Run(async()=>{await _thumbnailRender.WaitAsync();try{var image=render();if(image!=null&&!image.IsFrozen){if(!image.CanFreeze)throw new InvalidOperationException("Campaign thumbnail renderer must return a shareable image.");image.Freeze();}return image;}finally{_thumbnailRender.Release();}});}
// The Thumbnail hook is only a fallback when no background render was started. A null image or a
// failure clears the cached task, but only if it is still the same task, so the next call tries
// again.
loaded.Picture??=Task.FromResult(Thumbnail?.Invoke(loaded.Map));var work=loaded.Picture;try{var image=await work;if(image==null&&ReferenceEquals(loaded.Picture,work))loaded.Picture=null;return image;}catch{if(ReferenceEquals(loaded.Picture,work))loaded.Picture=null;throw;}}
/// <summary>
/// Each await is followed by a cancellation and IsCurrentDependencyWork check, so a slow read for a
/// mission that has since been deselected or edited never overwrites newer UI.
/// </summary>
async Task RefreshDependencyAsync(CustomCampaignFile.Mission mission,long revision,CancellationToken token){var source=mission.SourcePath;try{var loaded=await ReadDependencyAsync(source,token);token.ThrowIfCancellationRequested();if(!IsCurrentDependencyWork(mission,source,revision,token))return;
// A map counts as packaged when its file name, without the extension, is the mission's hash. For
// example, "ABC123.map" with MapSha256 "abc123" matches, since case is ignored.
bool packaged=Path.GetFileNameWithoutExtension(source).Equals(mission.MapSha256,StringComparison.OrdinalIgnoreCase);
// A packaged file whose content identity no longer equals that hash has been altered on disk, so
// it is reported as a dependency error instead of being used.
if(packaged&&!loaded.Identity.Equals(mission.MapSha256,StringComparison.OrdinalIgnoreCase))
throw new InvalidDataException("The packaged map has changed. Replace it with the required version.");
var picture=await DependencyPictureAsync(loaded);if(!IsCurrentDependencyWork(mission,source,revision,token))return;
// _visibleDependency and the bound choices change only once the read and the thumbnail have both
// finished. The thumbnail is cached by path together with its identity, for the mission cards.
_visibleDependency=loaded;if(Fix166Events.CampaignCheck&&Fix164.Formats164) RefreshFogNote();ApplyCampaignTribeNames(loaded.Map);BindCaptureChoicesFromMap(loaded.Map);BindMissionResourcesFromMap(loaded.Map);_thumbnail.Source=MissionPreview(loaded.Map,picture);_thumbnail.Visibility=_thumbnail.Source is null?Visibility.Collapsed:Visibility.Visible;_missionThumbs[loaded.Path]=(loaded.Identity,picture);RefreshMissionCardBindings();
// living is true when the mission's player tribe is among the map's living tribes. start holds any
// objective that is already satisfied when the map loads, and is empty when there is none.
var map=loaded.Map.ToMap();CampaignObjectives.ValidateMap(mission,loaded.Map);var living=MapPlayability.LivingTribes(map).Contains(mission.PlayerTribe);var start=CampaignObjectives.StartProblem(mission,loaded.Map);
// The status has three wordings: a packaged version, another campaign's packaged copy, or a
// working map.
_dependency.Text=$"{(packaged?"Packaged map · immutable version":CustomMapFile.IsPackagedCopy(source)?"Another campaign's packaged map · Edit mission map makes your own copy":"Working map · packaged when the campaign is saved")}\n{loaded.Map.Info.Name} · {loaded.Map.Info.Width} × {loaded.Map.Info.Height}"+
(living?"\nPlayer start present":"\nChoose a tribe with a living start, or edit this map.")+(start.Length>0?"\nObjective already met at the start: "+start:"");
// Green only when the player tribe lives and no objective is met at the start; otherwise orange. A
// good read clears any earlier DependencyError.
_dependency.Foreground=living&&start.Length==0?Brushes.LightGreen:Brushes.Orange;mission.DependencyError="";RefreshDependencyChip();RefreshWeatherTimeline();}
catch(OperationCanceledException){}
catch(Exception ex) when(IsDependencyReadError(ex)){if(!IsCurrentDependencyWork(mission,source,revision,token))return;if(_visibleDependency==null){_thumbnail.Source=null;BindCaptureChoicesFromMap(null);BindMissionResourcesFromMap(null);}mission.DependencyError=ex.Message;_dependency.Text="Dependency needs repair: "+ex.Message;_dependency.Foreground=Brushes.Orange;RefreshDependencyChip();}}
/// <summary>
/// Sets _binding for the list refresh and then restores its previous value rather than false, so a
/// call nested inside another binding pass leaves the outer flag set.
/// </summary>
void RefreshMissionCardBindings(){var binding=_binding;_binding=true;try{_missions.Items.Refresh();}finally{_binding=binding;}}
/// <summary>
/// Fills in one mission card without a cancellation token. Instead it checks after each await that
/// the campaign is unchanged, that the mission still belongs to it and that its source path still
/// matches.
/// </summary>
async Task LoadMissionCardAsync(CustomCampaignFile.Mission mission,string source){var campaign=_campaign;try{var loaded=await ReadDependencyAsync(source,CancellationToken.None);if(!ReferenceEquals(campaign,_campaign)||!campaign.Missions.Contains(mission)||source!=mission.SourcePath)return;
var picture=await DependencyPictureAsync(loaded);if(!ReferenceEquals(campaign,_campaign)||!campaign.Missions.Contains(mission)||source!=mission.SourcePath)return;_missionThumbs[loaded.Path]=(loaded.Identity,picture);RefreshMissionCardBindings();return;}
catch(Exception ex) when(IsDependencyReadError(ex)){return;}
finally{if(_cardRequests.TryGetValue(source,out var owner)&&ReferenceEquals(owner,campaign)){_cardRequests.Remove(source);if(ReferenceEquals(campaign,_campaign))_cardChecks[source]=DateTime.UtcNow;}}}
/// <summary>
/// Increments the revision before cancelling, then disposes the token source and clears the field,
/// so a second call only increments.
/// </summary>
void CancelDependencyWork(){_dependencyRevision++;_dependencyWork?.Cancel();_dependencyWork?.Dispose();_dependencyWork=null;}
/// <summary>
/// An empty list succeeds at once. The 32-mission limit counts the whole batch up front: 30
/// existing missions plus 3 paths gives 33, which throws before anything is read.
/// </summary>
internal async Task<bool> AddMapsAsync(string[] paths,CancellationToken cancellationToken=default){if(paths.Length==0)return true;if(_campaign.Missions.Count+paths.Length>32)throw new InvalidDataException("A campaign supports up to 32 missions.");
// Pending edits are committed first, and a false commit aborts. Maps are read one at a time. Each
// new mission takes the map's first living tribe as player, or the default value when none lives,
// and its target comes from DefaultTargetTribe.
if(!await CommitAsync(cancellationToken))return false;if(MissionSettingsError.Length>0)throw new InvalidDataException(MissionSettingsError);ValidateIncomingMapBatch(paths);var revision=EvaluationKey();var work=StartCampaignWork(cancellationToken);_campaignStatus.Text="Adding mission maps…";try{var prepared=new List<CustomCampaignFile.Mission>();foreach(var path in paths){var loaded=await ReadDependencyAsync(path,work.Token);var living=MapPlayability.LivingTribes(loaded.Map.ToMap());prepared.Add(new(){Name=loaded.Map.Info.Name,SourcePath=loaded.Path,PlayerTribe=living.FirstOrDefault(),TargetTribe=DefaultTargetTribe(living)});}
// Missions are added in one step only after every read succeeded, and only if no newer campaign
// work started and EvaluationKey is unchanged. A failed read therefore leaves the list as it was.
// The first new mission becomes selected.
work.Token.ThrowIfCancellationRequested();if(work!=_campaignWork||revision!=EvaluationKey())return false;Remember();_campaign.Missions.AddRange(prepared);_selected=prepared[0];Refresh();MarkDirty();return true;}
catch(OperationCanceledException){if(work==_campaignWork)_campaignStatus.Text="Adding maps canceled.";return false;}finally{EndCampaignWork(work);}}
/// <summary>
/// The selected mission is captured before the await, and the change is applied only if that
/// mission is still selected when the read returns.
/// </summary>
internal async Task<bool> ReplaceMapAsync(string path,CancellationToken cancellationToken=default){if(_selected==null)return false;if(!await CommitAsync(cancellationToken))return false;if(MissionSettingsError.Length>0)throw new InvalidDataException(MissionSettingsError);var mission=_selected;var revision=EvaluationKey();ValidateNotAnotherWorkingMap(mission,path);var work=StartCampaignWork(cancellationToken);_campaignStatus.Text="Replacing mission map…";
// Clearing MapSha256 means the new path is not compared with the old map's hash. The map then
// counts as a working map unless it is a packaged copy.
try{var loaded=await ReadDependencyAsync(path,work.Token);work.Token.ThrowIfCancellationRequested();if(work!=_campaignWork||revision!=EvaluationKey()||_selected!=mission)return false;Remember();mission.SourcePath=loaded.Path;mission.MapSha256="";mission.DependencyError="";BindMission();MarkDirty();return true;}
catch(OperationCanceledException){if(work==_campaignWork)_campaignStatus.Text="Map replacement canceled.";return false;}finally{EndCampaignWork(work);}}
public bool Embedded{get=>_embedded;set{_embedded=value;_fileToolbar.Visibility=_embeddedCommands.Visibility=value?Visibility.Collapsed:Visibility.Visible;}}
/// <summary>
/// Four states: saved file with or without changes, and new file with or without changes.
/// </summary>
public string SaveStateText=>_path!=null?HasChanges?"Unsaved campaign":"Campaign saved":_dirty?"New campaign · Unsaved changes":"New campaign · Not saved";
/// <summary>
/// Reads the live form controls, falling back to the stored objective when the combo has no value.
/// The result looks like "Survive · 120 seconds".
/// </summary>
string ObjectiveSummary(){if(_selected==null)return"Add a mission to choose its objective.";var id=_objective.SelectedValue as string??_selected.Objective;var name=CampaignObjectives.All.FirstOrDefault(o=>o.Id==id)?.Name??"Choose an objective";
if(id=="Survive")name+=" · "+_seconds.Text+" seconds";if(CampaignObjectives.HasFood(id))name+=" · "+_foodTarget.Text+" food";
// Math.Max turns the "no selection" index of -1 into tribe 0.
if(CampaignObjectives.HasTribe(id))name+=" · "+GameNames.GetTribeLabel(Math.Max(0,_targetTribe.SelectedIndex));if(id=="ConstructBuildings")name+=" · "+(_constructionGoal.SelectedItem?.ToString()??"Choose buildings");if(id=="CollectItem")name+=" · "+(_requiredItem.SelectedItem?.ToString()??"Choose item");
if(CampaignObjectives.HasCapture(id))name+=" · A: "+(_captureTarget.SelectedItem?.ToString()??"Choose target");if(id=="CaptureTwoBuildings")name+=" · B: "+(_captureSecond.SelectedItem?.ToString()??"Choose target");return name;}
void RefreshMissionScope(){_missionScope.Text=_selected==null?"Selected mission · none":$"Mission {_campaign.Missions.IndexOf(_selected)+1:00} · {_title.Text}";_persistentObjective.Text=ObjectiveSummary();RefreshDependencyChip();}
/// <summary>
/// A null selection counts as no error. A map counts as included if it is a packaged copy or its
/// file name matches the mission hash.
/// </summary>
void RefreshDependencyChip(){bool error=_selected?.DependencyError.Length>0,packaged=_selected!=null&&(CustomMapFile.IsPackagedCopy(_selected.SourcePath)||Path.GetFileNameWithoutExtension(_selected.SourcePath).Equals(_selected.MapSha256,StringComparison.OrdinalIgnoreCase));
_dependencyChip.Text=_selected==null?"No map":error?"⚠ Needs repair":packaged?"Included · exact version":"Working map";_dependencyChip.Foreground=error?Brushes.Orange:(Brush)Application.Current.FindResource("StudioAccent");}
/// <summary>
/// Duplicates are found by an exact, ordinal match against each briefing line, with a trailing \r
/// removed, so text with CRLF line endings still matches.
/// </summary>
internal void InsertObjectiveSummary(){if(_selected==null)return;var line="Objective: "+ObjectiveSummary();if(_briefing.Text.Split('\n').Any(s=>s.TrimEnd('\r').Equals(line,StringComparison.Ordinal))){_campaignStatus.Text="This objective summary is already in the briefing.";return;}
// The summary goes after a blank line, or alone when the briefing is blank. The 2,000-character
// limit applies to the combined text, and the briefing is left unchanged if the limit would be
// passed.
var text=_briefing.Text+(string.IsNullOrWhiteSpace(_briefing.Text)?"":"\n\n")+line;if(text.Length>2000){_campaignStatus.Text="The objective would exceed the 2,000-character briefing limit. Shorten the story first.";return;}
_briefing.Text=text;_campaignStatus.Text="Objective appended. Your existing story was preserved.";}
void PickCaptureTarget(bool second){if(_selected==null||_visibleDependency==null){_campaignStatus.Text="Wait for the mission map, or repair its dependency first.";return;}
// Snapshots the campaign, mission and dependency so that marker clicks can detect a map that
// changed while the dialog was open.
var mission=_selected;var campaignAtOpen=_campaign;var dependencyAtOpen=_visibleDependency;var targets=CampaignObjectives.Buildings(dependencyAtOpen.Map.ToMap()).ToArray();
if(targets.Length==0){_campaignStatus.Text="This map has no living target buildings. Edit mission map to place one.";return;}
var dialog=new Window{Title=second?"Pick capture target B":"Pick capture target A",Owner=Host,Width=900,Height=640,MinWidth=600,MinHeight=420,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Background,Foreground=Foreground};
var panel=new DockPanel{Margin=new Thickness(16)};dialog.Content=panel;var instruction=new TextBlock{Text="Choose a gold building marker. Hover to see its name, tribe and tile position.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(instruction,Dock.Top);panel.Children.Add(instruction);
var close=new Button{Content="Cancel",IsCancel=true,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};close.Click+=delegate{dialog.Close();};DockPanel.SetDock(close,Dock.Bottom);panel.Children.Add(close);
var canvas=new Canvas{Width=560,Height=320,Background=(Brush)Application.Current.FindResource("StudioBackground")};canvas.Children.Add(new Image{Source=_thumbnail.Source,Width=560,Height=320,Stretch=WinMedia.Stretch.Uniform});
// Fits a map of Width×32 by Height×32 pixels into a 560×320 canvas. A 100×50-tile map is 3200×1600
// pixels, so scale = min(0.175, 0.2) = 0.175.
var scale=Math.Min(560d/(dependencyAtOpen.Map.Info.Width*32),320d/(dependencyAtOpen.Map.Info.Height*32));
// Centers the scaled map. In the example, left = (560−560)/2 = 0 and top = (320−280)/2 = 20.
var left=(560-dependencyAtOpen.Map.Info.Width*32*scale)/2;var top=(320-dependencyAtOpen.Map.Info.Height*32*scale)/2;
// Building X and Y are in pixels, so the tooltip divides by 32 to show tile coordinates.
foreach(var building in targets){var marker=new Button{Content="◆",Width=22,Height=22,Padding=new Thickness(0),Foreground=(Brush)Application.Current.FindResource("StudioAccent"),ToolTip=$"{GameNames.GetBuildingLabelHex(building.Type)} · {GameNames.GetTribeLabel(building.Owner)} · ({building.X/32}, {building.Y/32})"};
// Subtracting 11, half of the 22-pixel marker, centers it on the building.
Canvas.SetLeft(marker,left+building.X*scale-11);Canvas.SetTop(marker,top+building.Y*scale-11);canvas.Children.Add(marker);
marker.Click+=delegate{if(!ReferenceEquals(campaignAtOpen,_campaign)||!ReferenceEquals(mission,_selected)||!ReferenceEquals(dependencyAtOpen,_visibleDependency)){instruction.Text="The mission map changed. Close and reopen the picker.";return;}
// The choice must match both the slot and the entity identity, so a slot reused by a different
// building is rejected.
var combo=second?_captureSecond:_captureTarget;var identity=CampaignEntityIdentity.For(dependencyAtOpen.Map.Info,building.Slot);var choice=combo.Items.OfType<Choice>().FirstOrDefault(c=>c.Id==building.Slot&&c.Identity==identity);if(choice==null){instruction.Text="This target changed. Close and reload the map.";return;}combo.SelectedItem=choice;dialog.Close();};}
// The Viewbox scales the fixed-size canvas to the dialog, and ShowDialog blocks until a pick or
// Cancel.
panel.Children.Add(new Viewbox{Child=canvas,Stretch=WinMedia.Stretch.Uniform});dialog.ShowDialog();}
public Action<string>? OpenWorkingMap{get;set;}
internal Func<string,string,string>? FileDestination{get;set;}
/// <summary>
/// Synchronous thumbnail source, used only when no background factory applies.
/// </summary>
public Func<CustomMapFile,ImageSource?>? Thumbnail{get;set;}
public Action<string>? DocumentSaved{get;set;}
public string? DocumentPath=>_path;
/// <summary>
/// The unsaved weather form also counts as a change.
/// </summary>
public bool HasChanges=>_dirty||_weatherFormDirty;
public Action? InstallRequested{get;set;}
public Action<string,bool>? StatusChanged{get;set;}
/// <summary>
/// Awaits the weather commit first; CaptureTestMission then commits again before cloning.
/// </summary>
internal async Task<CustomCampaignFile.Mission> CaptureTestMissionAsync(){FollowMovedDocumentFolder();await CommitAfterWeatherEvaluationAsync();return CaptureTestMission();}
public CustomCampaignFile.Mission CaptureTestMission(){FollowMovedDocumentFolder();Commit();if(_selected==null)throw new InvalidDataException("Select a mission to test.");
if(CampaignDraftError.Length>0)throw new InvalidDataException(CampaignDraftError);
// A JSON round trip gives the test run its own copy. Source paths are copied directly rather than
// relying on serialization.
var selected=_selected;var clone=JsonSerializer.Deserialize<CustomCampaignFile.Mission>(JsonSerializer.Serialize(selected))!;clone.SourcePath=selected.SourcePath;if(clone.SoundPack!=null)clone.SoundPack.SourcePath=selected.SoundPack.SourcePath;return clone;}
public string Title{get;private set;}
/// <summary>
/// Falls back to the main window when this control is not hosted in a window.
/// </summary>
Window Host=>Window.GetWindow(this)??Application.Current.MainWindow;
/// <summary>
/// The per-mission arrays follow mission order by index. Objective drafts are keyed by index and
/// copied, and a selection of -1 means none.
/// </summary>
State Capture()=>new(JsonSerializer.Serialize(_campaign),
_campaign.Missions.Select(m=>m.SourcePath).ToArray(),_campaign.Missions.Select(m=>m.SoundPack?.SourcePath??"").ToArray(),_selected==null?-1:_campaign.Missions.IndexOf(_selected),CaptureWeatherDraft(),
_campaign.Missions.Select((m,i)=>(m,i)).Where(p=>_objectiveDrafts.ContainsKey(p.m)).ToDictionary(p=>p.i,p=>WorldRules.Copy(_objectiveDrafts[p.m])),
_foodDraft==null?null:WorldRules.Copy(_foodDraft),_campaign.Missions.Select(m=>m.Id).ToArray(),_campaign.Missions.Select(m=>m.MapSha256).ToArray(),_campaign.Missions.Select(m=>m.SoundPack?.Sha256).ToArray(),new string[_campaign.Missions.Count],_editingWeather?.Id);
}
