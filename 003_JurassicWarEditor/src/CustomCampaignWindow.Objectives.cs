/*
 * Drives the objective, resource and sound parts of the campaign mission editor, and jumps from a
 * reported campaign issue to the control that repairs it. Raw survival-seconds and food text is
 * kept per mission as a draft, so text that won't parse or is out of range survives mission
 * switches and is reported later by CampaignDraftError. The _binding flag is raised while code
 * fills controls, and the selection and checkbox handlers skip marking the mission dirty while it
 * is set. Navigation and sound attachment capture the current campaign and mission first and drop
 * or reject their work if either has changed by the time it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using Point = System.Windows.Point;
using JurassicWar.Core.Maps;
using Drawing = System.Drawing;

namespace JurassicWar.Editor;

internal sealed partial class CustomCampaignWindow : UserControl
{
    private async Task NavigateCampaignIssueAsync(CampaignIssue issue)
    {
        // Each call takes a new request number, so when a later navigation starts, an earlier one
        // still waiting on CommitAsync or the dispatcher sees the mismatch and stops.
        long request = ++_campaignIssueNavigation;
        var document = _campaign;
        var target = issue.Mission; if(target is not null && target!=_selected) {
            if(!await CommitAsync()) { _campaignStatus.Text="Repair or discard the current mission draft before opening another mission's issue."; return; }
            // When the current mission's settings are invalid, the navigation is sent back to the
            // current mission with that error, so focus lands on the broken field instead of
            // leaving the draft behind.
            if(MissionSettingsError.Length>0) { string p=MissionSettingsError; await NavigateCampaignIssueAsync(new(_selected,p)); _campaignStatus.Text="Repair the current mission draft before opening another mission's issue. "+p; return; }
            // The staleness check is repeated after the awaits, and the mission must still be in
            // the campaign; _binding is raised around the selection change and restored to its
            // earlier value, not just cleared, so nested binding stays suppressed.
            if(request!=_campaignIssueNavigation||document!=_campaign||!document.Missions.Contains(target)) return; bool load=_binding; _binding=true; try { _missions.SelectedItem=target; _selected=target; } finally{_binding=load;} BindMission(); }
        // A negative repair tab means the issue lives in the overview expander, not in a tab.
        if(request!=_campaignIssueNavigation||document!=_campaign) return; var r=CampaignRepair(issue); if(r.Tab<0)_overview.IsExpanded=true; else _campaignTabs.SelectedIndex=r.Tab;
        // For balances, the first food box whose text isn't a whole number from 0 to 65535 is
        // chosen; "x" or "70000" is picked before the player's box, and the player index is
        // clamped to 0 when no tribe is selected. For map, the repair button is used when it
        // exists, otherwise the dependency chip.
        FrameworkElement field=r.Field switch{"overview"=>_name,"briefing"=>_briefing,"title"=>_title,"capture"=>_captureTarget,"player"=>_tribe,"sound"=>_missionSounds,"food"=>_foodTarget,"seconds"=>_seconds,"enemy"=>_targetTribe,"item"=>_requiredItem,"construction"=>_constructionGoal,"difficulty"=>_difficulty,"balances"=>_foodBalances.FirstOrDefault(b=>!uint.TryParse(b.Text,out uint v)||v>65535)??_foodBalances[Math.Max(0,_tribe.SelectedIndex)],"weatherRegion"=>_weatherRegion,"weatherSeconds"=>_weatherSeconds,"weather"=>_weatherName,"map"=>(FrameworkElement?)_repairMapButton??_dependencyChip,_=>_objective};
        // A balance box whose card is not in the visible list can't take focus, so the inactive
        // cards are shown first.
        if(r.Field=="balances"&&field is TextBox balance) { int i=Array.IndexOf(_foodBalances,balance); if(i>=0&&!_foodCardList.Children.Contains(_foodCards[i])) _showInactiveFood.IsChecked=true; }
        // A weather field in a collapsed row can't be focused either, so focus goes to the
        // activation control that reveals it.
        if(r.Tab==3&&field is Control weatherControl&&_weatherFieldRows.TryGetValue(weatherControl,out var weatherRow)&&weatherRow.Visibility!=Visibility.Visible) field=_weatherActivation;
        // Focus is deferred to Loaded priority so the newly selected tab has laid out its
        // controls; the same staleness check runs again inside the callback.
        _campaignStatus.Text="Open: "+r.Label+" · "+issue.Message; await Dispatcher.InvokeAsync(()=>{ if(request!=_campaignIssueNavigation||document!=_campaign) return; field.BringIntoView(); field.Focus(); },System.Windows.Threading.DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Stores the text exactly as typed, not the parsed value, so an invalid entry is still there
    /// after switching missions.
    /// </summary>
    private void RememberObjectiveDraft() { if(_selected!=null) _objectiveDrafts[_selected]=new CampaignRecoveryFile.ObjectiveForm{Seconds=_seconds.Text,Food=_foodTarget.Text}; }
    private string ObjectiveDraftProblem(CustomCampaignFile.Mission mission)
    {
        // A mission with no stored draft is reported as having no problem.
        if(!_objectiveDrafts.TryGetValue(mission,out var draft)) return "";
        // The range is inclusive: "0", "86401" and empty text fail, while "1" and "86400" pass.
        if(mission.Objective=="Survive"&&(!int.TryParse(draft.Seconds,out int seconds)||seconds<1||seconds>86400)) return "Enter survival seconds from 1 to 86,400.";
        if(CampaignObjectives.HasFood(mission.Objective)&&(!int.TryParse(draft.Food,out int food)||food<1||food>65535)) return "Enter a food target from 1 to 65,535.";
        return "";
    }
    /// <summary>
    /// A settings error on the open mission comes first; after it, only the first mission with a
    /// bad draft is reported, formatted as its name, a colon and the problem.
    /// </summary>
    private string CampaignDraftError => MissionSettingsError.Length>0 ? MissionSettingsError
        : _campaign.Missions.Select(m=>(m,ObjectiveDraftProblem(m))).Where(p=>p.Item2.Length>0).Select(p=>$"{p.m.Name}: {p.Item2}").FirstOrDefault() ?? "";

    private void InitializeObjectiveFields()
    {
        // Each group holds one labelled input and is returned, so RefreshObjectiveHint can show or
        // collapse the whole group later.
        StackPanel group(string label, Control input) { var g=new StackPanel(); Field(g,label,input); _details.Children.Add(g); return g; }
        _objective.ItemsSource=CampaignObjectives.All; _objective.DisplayMemberPath="Name"; _objective.SelectedValuePath="Id"; Field(_details,"Victory condition",_objective);
        _details.Children.Add(_objectiveHint); _surviveFields=group("Survival time · seconds (1–86400)",_seconds);
        _foodFields=group("Food to accumulate (1–65535)",_foodTarget); _tribeFields=group("Tribe to defeat",_targetTribe);
        _constructionFields=group("Original campaign construction goal",_constructionGoal); _itemFields=group("Required item",_requiredItem);
        var useOriginalItem=new Button{Content="Use original item for player tribe",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,6,0,0)};
        // The table has one item per tribe index 0 to 7; nothing changes when no tribe is
        // selected.
        useOriginalItem.Click+=(_, _)=>{int[] ids={15,17,20,22,19,21,23,16}; if(_tribe.SelectedIndex>=0)_requiredItem.SelectedValue=ids[_tribe.SelectedIndex];};
        _itemFields.Children.Add(useOriginalItem); _captureFields=group("Target building · location and controller",_captureTarget); _secondFields=group("Second target building",_captureSecond);
        Button(_captureFields,"Pick target A on map",()=>PickCaptureTarget(false)); Button(_secondFields,"Pick target B on map",()=>PickCaptureTarget(true));
        _foodTarget.TextChanged+=(_, _)=>Dirty();
        // Programmatic selection during binding is skipped, so filling a mission doesn't mark it
        // dirty or refresh the dependency state.
        foreach(var c in new[]{_targetTribe,_constructionGoal,_requiredItem,_captureTarget,_captureSecond})
            c.SelectionChanged+=(_, _)=>{if(!_binding){Dirty();RefreshObjectiveHint(); RefreshDependency();}};
    }
    private void CommitObjective()
    {
        if(_selected==null) return;
        // The draft is taken before parsing, so text that fails to parse below is still kept as
        // typed.
        RememberObjectiveDraft();
        // With nothing selected in the objective list, the default EliminateEnemies is stored.
        _selected.Objective=_objective.SelectedValue as string??"EliminateEnemies";
        // Text that won't parse leaves the earlier value in place. The range isn't checked here;
        // ObjectiveDraftProblem reports it.
        if(int.TryParse(_seconds.Text,out int s)) _selected.SurvivalSeconds=s;
        if(int.TryParse(_foodTarget.Text,out int f)) _selected.FoodTarget=f;
        // SelectedIndex is -1 when nothing is selected, and that value is stored as it is.
        _selected.TargetTribe=_targetTribe.SelectedIndex;
        _selected.ConstructionGoal=_constructionGoal.SelectedIndex;
        _selected.RequiredItem=_requiredItem.SelectedValue as int? ?? 0;
        _selected.TargetEntity=_captureTarget.SelectedValue as int? ?? 0; _selected.SecondTargetEntity=_captureSecond.SelectedValue as int? ?? 0;
        // The building identity is stored next to the id, so a target can be matched again when
        // map ids change.
        _selected.TargetIdentity=(_captureTarget.SelectedItem as Choice)?.Identity; _selected.SecondTargetIdentity=(_captureSecond.SelectedItem as Choice)?.Identity;
        RefreshObjectiveHint();
    }
    private void BindObjective()
    {
        _objective.SelectedValue=_selected?.Objective??"EliminateEnemies";
        // Missions default to 300 seconds and 3000 food when none is selected.
        _seconds.Text=(_selected?.SurvivalSeconds??300).ToString();
        _foodTarget.Text=(_selected?.FoodTarget??3000).ToString();
        if(_selected!=null&&_objectiveDrafts.TryGetValue(_selected,out var draft))
        {
            // A draft that parses but differs from the stored value gives way to the stored value.
            // Draft "500" with stored 300 shows "300", while draft "abc" stays "abc" so the error
            // remains visible.
            _seconds.Text=int.TryParse(draft.Seconds,out int seconds)&&seconds!=_selected.SurvivalSeconds?_selected.SurvivalSeconds.ToString():draft.Seconds;
            _foodTarget.Text=int.TryParse(draft.Food,out int food)&&food!=_selected.FoodTarget?_selected.FoodTarget.ToString():draft.Food;
        }
        // Resyncs the draft to the text now shown.
        RememberObjectiveDraft();
        var items=_selected?.RequiredItem==30?RequiredItemsWithFood:RequiredItems;
        // The source is only replaced when it differs, so rebinding doesn't reset the list and its
        // selection.
        if(_requiredItem.ItemsSource!=items) _requiredItem.ItemsSource=items;
        _targetTribe.SelectedIndex=_selected?.TargetTribe??1;
        _constructionGoal.SelectedIndex=_selected?.ConstructionGoal??0;
        _requiredItem.SelectedValue=_selected?.RequiredItem??15;
        // With no map, both capture lists are filled from an empty building set.
        BindCaptureChoicesFromMap(null);
        RefreshObjectiveHint();
    }
    /// <summary>
    /// The first living tribe counts as the player, and the first other living tribe is returned.
    /// Living {3,5} gives 5; {1} gives 0; an empty set gives player 0 and so 1.
    /// </summary>
    internal static int DefaultTargetTribe(IEnumerable<int> living) { int player=living.FirstOrDefault(); return living.Where(t=>t!=player).Cast<int?>().FirstOrDefault()??(player==1?0:1); }
    private void BindCaptureChoices() => RefreshDependency();
    private void BindCaptureChoicesFromMap(CustomMapFile? map)
    {
        bool load=_binding; _binding=true; var buildings=Array.Empty<Choice>();
        // Capture identities are ensured on the mission before the building list is built from the
        // map.
        try { if(_selected!=null&&map!=null) CampaignObjectives.EnsureCaptureIdentities(_selected,map); buildings=_selected==null||map==null?[]:
            [.. CampaignObjectives.Buildings(map.ToMap()).Select(b=>new Choice{Id=b.Id,Identity=b.Identity,DisplayName=b.Name,Location=b.Location,Type=b.Type,Controller=b.Controller,IsGenerator=b.IsGenerator})]; }
        catch(Exception ex) when (IsDependencyReadError(ex)) { if(_selected!=null) _selected.DependencyError=ex.Message; _dependency.Text="Dependency needs repair: "+ex.Message; _dependency.Foreground=System.Windows.Media.Brushes.Orange; return; }
        finally
        {
            // The inner finally puts _binding back even if filling the lists throws.
            try
            {
                var firstItems=RefreshCaptureList(_captureTarget,buildings,_selected?.TargetEntity??0,_selected?.TargetIdentity);
                var secondItems=RefreshCaptureList(_captureSecond,buildings,_selected?.SecondTargetEntity??0,_selected?.SecondTargetIdentity);
                _captureTarget.ItemsSource=firstItems;_captureSecond.ItemsSource=secondItems;
                // The selection is matched by entity id; when no item has that id, nothing is
                // selected.
                _captureTarget.SelectedItem=firstItems.FirstOrDefault(o=>o.Id==(_selected?.TargetEntity??0));
                _captureSecond.SelectedItem=secondItems.FirstOrDefault(o=>o.Id==(_selected?.SecondTargetEntity??0));
            }
            finally { _binding=load; }
        }
    }
    private void RefreshObjectiveHint()
    {
        void Show(UIElement group,bool visible)=>group.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
        string id=_objective.SelectedValue as string??"EliminateEnemies";
        // Each objective shows only the input groups it uses; the others are collapsed.
        Show(_surviveFields,id=="Survive"); Show(_foodFields,CampaignObjectives.HasFood(id));
        Show(_tribeFields,CampaignObjectives.HasTribe(id)); Show(_constructionFields,id=="ConstructBuildings");
        Show(_itemFields,id=="CollectItem"); Show(_captureFields,CampaignObjectives.HasCapture(id)); Show(_secondFields,id=="CaptureTwoBuildings");
        _objectiveHint.Text=CampaignObjectives.All.FirstOrDefault(d=>d.Id==id)?.Description??"";
        if(CampaignObjectives.HasCapture(id)) _objectiveHint.Text+=" Map markers: A = first target, B = second target.";
        // Extended objectives add the native game version they need, and EventsDecide names its
        // own version.
        if(CampaignObjectives.IsExtended(id)) _objectiveHint.Text+=id=="EventsDecide"?$" Native game {Fix166Events.Native166} or later is required.":" Native game 1.11E or later is required.";
        // A bad draft for the selected mission is appended on its own line, so the hint shows why
        // the mission can't be saved.
        if(_selected!=null&&ObjectiveDraftProblem(_selected) is {Length:>0} draftProblem) _objectiveHint.Text+="\n"+draftProblem;
        _persistentObjective.Text=ObjectiveSummary();
    }

    private static IEnumerable<string> RecoverySources(CustomCampaignFile document)=>
        document.Missions.SelectMany(m=>new[]{m.SourcePath,m.SoundPack?.SourcePath??""});

    private void RetainCampaignRecoverySources()
    {
        // Paths are deduplicated ignoring case, and a path that is already pinned is not pinned
        // again.
        foreach(var path in RecoverySources(_campaign).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            if(!_recoverySourcePins.ContainsKey(path)) _recoverySourcePins.Add(path,RecoveryAssetStore.PinSources([path]));
    }
    internal void ReleaseCampaignRecoverySources()
    {
        // Every pin is disposed and the map cleared, so a later Retain call pins everything again.
        foreach(var pin in _recoverySourcePins.Values)pin.Dispose();
        _recoverySourcePins.Clear();
    }

    public Action<string,Action<string>> OpenSoundStudio { get; set; }
    public Action<string,Func<string,Task<bool>>> OpenSoundStudioAsync { get; set; }

    void InitializeMissionResources()
    {
        var resources=new StackPanel{Margin=new Thickness(0,12,0,12)}; _resourceDetails.Children.Add(resources);
        resources.Children.Add(new TextBlock{Text="Mission resources",FontSize=19,Foreground=(Brush)Application.Current.FindResource("StudioAccent")});
        var balances=new WrapPanel(); resources.Children.Add(balances);
        Button(balances,"Use map balances",UseMapFoodBalances); balances.Children.Add(_overrideFood);
        resources.Children.Add(_showInactiveFood); _showInactiveFood.Checked+=(_, _)=>UpdateFoodControls();_showInactiveFood.Unchecked+=(_, _)=>UpdateFoodControls();
        resources.Children.Add(_foodCardList);
        string[] names={"Tyrano","Kanoose","Romack","Masai","Moospell","Koomba","Radumba","Koaka"};
        for(int i=0;i<8;i++){ var c=_foodCards[i]; _foodLabels[i].Text=names[i]; c.Children.Add(_foodLabels[i]); c.Children.Add(_foodBalances[i]);
            _foodCardList.Children.Add(c); _foodBalances[i].TextChanged+=(_, _)=>Dirty(); }
        resources.Children.Add(_resourceHint);
        var actions=new WrapPanel{Margin=new Thickness(0,8,0,0)}; resources.Children.Add(actions);
        // _binding is raised so the override checkbox handler doesn't run for each change; the
        // player's value is copied to all eight boxes, then the mission is committed and marked
        // dirty once.
        Button(actions,"Copy player food to all",()=>{ if(_selected==null||_foodLoading)return; Remember(); _binding=true; _overrideFood.IsChecked=true; string value=_foodBalances[Math.Max(0,_tribe.SelectedIndex)].Text; foreach(var b in _foodBalances)b.Text=value; _binding=false;CommitMissionResources();MarkDirty(); UpdateFoodControls(); });
        _overrideFood.Checked+=(_, _)=> { if(!_binding){Dirty();UpdateFoodControls();} }; _overrideFood.Unchecked+=(_, _)=> { if(!_binding){Dirty();UpdateFoodControls();} };
        resources.Children.Add(new TextBlock{Text="Mission sounds",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,14,0,5)});
        resources.Children.Add(_soundPackInfo);
        InitializeMissionSoundPreview(resources);
        var soundActions=new WrapPanel{Margin=new Thickness(0,8,0,0)}; resources.Children.Add(soundActions);
        Button(soundActions,"Create / edit sounds…",OpenMissionSoundStudio);
        // The attachment starts only when the dialog is confirmed and a mission is still selected,
        // and its task is kept in SoundAttachmentTask.
        Button(soundActions,"Attach sound pack…",()=>{var d=new OpenFileDialog{Filter="Sound-only asset pack|*.jwassets"};if(d.ShowDialog(Host).GetValueOrDefault() && _selected != null)SoundAttachmentTask=AttachMissionSoundPackAsync(d.FileName, _selected);});
        Button(soundActions,"Use map sounds",UseMissionMapSounds);
        resources.Children.Add(new TextBlock{Text="A mission sound pack overrides chosen game sound slots for this mission. WAV files and exact pack versions travel with the campaign. All untouched sounds come from the map and original game.",Foreground=System.Windows.Media.Brushes.LightGray,TextWrapping=TextWrapping.Wrap});
        InitializeMissionVideo(resources);
    }
    void OpenMissionSoundStudio()
    {
        if(_selected == null)return;
        // The campaign and mission are captured now, so a pack saved later is attached to the
        // mission that opened the studio, not to whichever mission is selected then.
        var document=_campaign; var mission=_selected;
        // The async host is used when set; otherwise the callback version, when present.
        if(OpenSoundStudioAsync!=null) OpenSoundStudioAsync(mission.SoundPack?.SourcePath,CreateMissionSoundAttachmentAsync());
        else OpenSoundStudio?.Invoke(mission.SoundPack?.SourcePath,path=>{
            // Throws rather than attaching when the campaign was replaced or the mission removed
            // while the studio was open.
            if(document!=_campaign||!_campaign.Missions.Contains(mission))throw new InvalidDataException("The mission that opened this sound editor is no longer in this campaign.");
            SoundAttachmentTask=AttachMissionSoundPackAsync(path,mission);
        });
    }
    public Func<string,Task<bool>> CreateMissionSoundAttachmentAsync()
    {
        var document=_campaign; var mission=_selected;
        return async path=>{
            if(mission==null||document!=_campaign||!_campaign.Missions.Contains(mission))throw new InvalidDataException("The mission that opened this sound editor is no longer in this campaign.");
            // The running attachment is stored before it is awaited, so other code can wait on the
            // same task.
            SoundAttachmentTask=AttachMissionSoundPackAsync(path,mission);
            return await SoundAttachmentTask;
        };
    }
    internal Action<string> CreateMissionSoundAttachment()
    {
        var document=_campaign; var mission=_selected;
        return path=>{
            if(mission==null||document!=_campaign||!_campaign.Missions.Contains(mission))throw new InvalidDataException("The mission that opened this sound editor is no longer in this campaign.");
            // Synchronous variant: runs the same checks on captured state, then attaches directly
            // instead of through a task.
            AttachMissionSoundPack(path,mission);
        };
    }
    internal Func<string,Task>? SoundAttachmentValidationGate { get; set; }
    /// <summary>
    /// Raises the mission's revision counter and returns the new value, creating the counter on
    /// first use; a later attachment for the same mission gets a larger number, so a caller can
    /// tell whether its own attachment is still the newest.
    /// </summary>
    private long BeginSoundAttachment(CustomCampaignFile.Mission mission)
        =>++_soundAttachmentRequests.GetValue(mission,_=>new()).Revision;
}
