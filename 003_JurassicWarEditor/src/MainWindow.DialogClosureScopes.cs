/*
 * Holds small state objects that MainWindow's dialogs and panels pass to their event handlers.
 * Each keeps the owning MainWindow and the controls it needs, and its methods are wired up as
 * click or selection handlers. The asset packs scope merges the attached packs on a worker thread
 * and disables its button panel until the merge ends. The start-panel scopes turn control changes
 * into calls to the owner's refresh, commit and undo methods, and the tribe and camera filters are
 * predicates on a tribe slot. The message and preferences scopes build dialog content and record
 * what the user chose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using Microsoft.Win32;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    private sealed partial class AssetPacksDialogScope
    {
        // The asset packs dialog: its owner, note line, window and button panel; refresh redraws its list.
        public MainWindow owner;
        public TextBlock note;
        public Window dialog;
        public Panel panel;
        /// <summary>
        /// Set only while a merge runs and reset to null in the finally block, so other code can
        /// tell whether a merge is in progress and cancel it.
        /// </summary>
        public CancellationTokenSource? mergeCancellation;
        public Action refresh;

        /// <summary>
        /// Works on a copy of the attached pack references, so later changes to the map's list do
        /// not affect the merge. The checks that return early run before the panel is disabled, so
        /// nothing needs restoring for them.
        /// </summary>
        internal async void MergeAttachedPacks()
        {var originals=(owner._customMapInfo?.AssetPacks??new List<AssetPackReference>()).ToArray();
        if(originals.Length<2){note.Text="Attach at least two packs, or use Merge packs in the Creation Studio to combine files from disk.";return;}
        var output=new Microsoft.Win32.SaveFileDialog{Filter="Custom asset pack|*.jwassets",DefaultExt=".jwassets",FileName="Merged assets.jwassets",Title="Save merged library as a new file"};
        // The merge only writes to a new file, so an existing file name is refused instead of
        // being overwritten.
        if(output.ShowDialog(dialog)!=true)return;if(File.Exists(output.FileName)){note.Text="Choose a new filename for the merged library. Existing files are kept unchanged.";return;}
        using var cancellation=new CancellationTokenSource();
        // Each call reads the original packs again under a read scope tied to the token, so a
        // second attempt with another rule starts from the same inputs.
        AssetPackMerger.Result Merge(AssetPackMerger.SharedIdentity rule){using(AssetPackDependencies.BeginReadScope(cancellation.Token))return AssetPackMerger.Merge(AssetPackDependencies.ReadPacks(originals).Select(p=>p.Item2),Path.GetFileNameWithoutExtension(output.FileName),rule);}
        // The first attempt uses FileHash when Fix166Assets.MergeShared is set, and Reject
        // otherwise. With Reject, any shared identity raises SharedIdentityConflict, which sends
        // the user to the question below.
        mergeCancellation=cancellation;panel.IsEnabled=false;try{AssetPackMerger.Result result;try{result=await Task.Run(()=>Merge(Fix166Assets.MergeShared?AssetPackMerger.SharedIdentity.FileHash:AssetPackMerger.SharedIdentity.Reject));}
        catch(AssetPackMerger.SharedIdentityConflict conflict){var answer=System.Windows.MessageBox.Show(dialog,SharedMergeQuestion(conflict),"Merge attached packs",MessageBoxButton.YesNoCancel,MessageBoxImage.Question);
        // Cancel returns inside the try, so the finally block still re-enables the panel. Yes
        // retries with DuplicateUnity and No retries with SkipConflicts.
        if(answer==MessageBoxResult.Cancel)return;result=await Task.Run(()=>Merge(
        answer==MessageBoxResult.Yes?AssetPackMerger.SharedIdentity.DuplicateUnity:AssetPackMerger.SharedIdentity.SkipConflicts));}
        // A merge that remapped any identity or replaced anything independently is refused, even
        // if it succeeded. The named-replacement message is used only when MergeShared is set and
        // names were reported.
        cancellation.Token.ThrowIfCancellationRequested();if(result.RemappedIdentities!=0||result.IndependentReplacements!=0)throw new InvalidDataException(
        Fix166Assets.MergeShared&&result.ReplacementNames.Count>0?string.Format(CultureInfo.InvariantCulture,MergeReplacementConflict,string.Join(", ",result.ReplacementNames)):"Attached libraries have conflicting asset identities or replacements. Repair their references before merging this map.");
        // Runs after the merge but before anything is saved, so a map with a string SoundPack
        // campaign override writes no file.
        if(owner._customMapInfo?.Editor is JsonElement editor&&editor.ValueKind==JsonValueKind.Object&&editor.TryGetProperty("CampaignResourceOverridesV1",out var resources)&&
        resources.TryGetProperty("SoundPack",out var sounds)&&sounds.ValueKind==JsonValueKind.String)
        throw new InvalidDataException("Open the mission as an editable working map before merging attached libraries, so campaign sound overrides can be restored safely.");
                // The token is checked again after the save, so a cancellation during the write
                // skips attaching the new pack and repointing.
                await Task.Run(()=>AssetPackMerger.SaveNew(result,output.FileName));cancellation.Token.ThrowIfCancellationRequested();
                // The merged pack replaces every original id in a single call. With MergeShared
                // set, event assets that pointed at any original are repointed to the merged pack
                // id.
                owner.AttachAssetPackReplacing(output.FileName,originals.Select(r=>r.Id).ToHashSet());if(Fix166Assets.MergeShared)owner.RepointEventAssets(originals.Select(r=>r.Id).ToHashSet(),result.Pack.Id,null);refresh();
                note.Text=result.Summary+" Placed units and tribe rosters keep their asset identities. Save the map to keep its new library reference.";}
            catch(OperationCanceledException){}
            catch(Exception error){if(dialog.IsVisible)System.Windows.MessageBox.Show(dialog,error.Message,"Cannot merge asset packs",MessageBoxButton.OK,
        MessageBoxImage.None);}finally{mergeCancellation=null;panel.IsEnabled=true;}}
    }

    /// <summary>
    /// refresh runs only when the action doesn't throw. Errors are shown over the dialog.
    /// </summary>
    private sealed class AssetPackActionScope { public System.Action action;public AssetPacksDialogScope scope;internal void OnClick(object a,RoutedEventArgs b){
    // Thrown errors appear in a message box owned by the asset packs dialog, and that dialog stays
    // open.
    try{action();scope.refresh();}catch(Exception c){System.Windows.MessageBox.Show(scope.dialog,c.Message,"Asset packs",MessageBoxButton.OK,MessageBoxImage.None);}} }

    /// <summary>
    /// attach stays null unless a choice button is clicked, so the caller can tell a closed chooser
    /// apart from a real choice.
    /// </summary>
    private sealed class OpenChoiceScope{public System.Nullable<bool> attach;public Window chooser;public System.Windows.Controls.StackPanel body;public MainWindow owner;internal void AddChoice(string label,bool map){var b=new System.Windows.Controls.Button
    {Content=label,Margin=new System.Windows.Thickness(0,0,0,10),Padding=new System.Windows.Thickness(12),
    HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left,IsEnabled=!map||(owner._currentMap!=null&&!owner.CampaignActive)};
    // Setting DialogResult closes the modal chooser. A map choice is enabled only while a map is
    // open and no campaign is active.
    b.Click+=(_,_)=>{attach=map;chooser.DialogResult=true;};body.Children.Add(b);}}
    /// <summary>
    /// Matches a tribe whose Slot equals the stored tribe value. TribeSlotLookup below uses the
    /// same test.
    /// </summary>
    private sealed class TribeSlotFilter{public int tribe;internal bool Matches(WorldRules.Tribe t)=>t.Slot==tribe;}
    private sealed class TribeSlotLookup{public int tribe;internal bool Matches(WorldRules.Tribe t)=>t.Slot==tribe;}
    /// <summary>
    /// Builds the start-location panel and routes its control events to the owner's start-editing
    /// methods.
    /// </summary>
    private sealed class StartPanelScope{public System.Windows.Controls.StackPanel panel;public MainWindow owner;
    /// <summary>
    /// Each field is a label above its control, and the control gets uniform padding.
    /// </summary>
    internal void AddField(string label,
    System.Windows.Controls.Control control){panel.Children.Add(new System.Windows.Controls.TextBlock{Text=label,Margin=new System.Windows.Thickness(0,10,0,5)});control.Padding=new System.Windows.Thickness(6);panel.Children.Add(control);}
    /// <summary>
    /// Returns while the owner is refreshing starts, so setting the index here does not start a
    /// second refresh. Scope is 0 only when target 0 is chosen with move army checked. Otherwise it
    /// is the target index plus one, so target 0 unchecked gives 1 and target 2 gives 3.
    /// </summary>
    internal void UpdateScope(){if(owner._refreshingStarts)return;owner._startScope.SelectedIndex=owner._startTarget.SelectedIndex==0&&owner._startMoveArmy.IsChecked==true?0:owner._startTarget.SelectedIndex+1;
    owner.RefreshStartPanel();owner.RenderAdvancedDiagnosticsOverlay();}internal void OnTargetChanged(object a,System.Windows.Controls.SelectionChangedEventArgs b)=>UpdateScope();
    internal void OnMoveArmyChecked(object a,System.Windows.RoutedEventArgs b)=>UpdateScope();internal void OnMoveArmyUnchecked(object a,System.Windows.RoutedEventArgs b)=>UpdateScope();
    /// <summary>
    /// A tribe change redraws the diagnostics overlay, but a scope change only refreshes the panel.
    /// </summary>
    internal void OnStartTribeChanged(object a,System.Windows.Controls.SelectionChangedEventArgs b){owner.RefreshStartPanel();owner.RenderAdvancedDiagnosticsOverlay();}internal void OnStartScopeChanged(object a,System.Windows.Controls.SelectionChangedEventArgs b)=>owner.RefreshStartPanel();
    /// <summary>
    /// Commits only when both X and Y parse as integers. Otherwise it shows a hint and leaves the
    /// map unchanged.
    /// </summary>
    internal void OnApplyCoordinates(object a,System.Windows.RoutedEventArgs b){if(int.TryParse(owner._startX.Text,out var px)&&int.TryParse(owner._startY.Text,out var py))owner.CommitStartPosition(
    new MapPoint(px,py));else owner._startFeedback.Text="Enter whole-number tile coordinates.";}
    /// <summary>
    /// SingleOrDefault expects at most one start per tribe index. When one exists, the scope is set
    /// to index 3 before its player point is committed.
    /// </summary>
    internal void OnFocusStart(object a,System.Windows.RoutedEventArgs b)=>owner.FocusStart();internal void OnUsePlayerStart(object a,System.Windows.RoutedEventArgs b){var start=MapStartLocations.
    Read(owner._currentMap).SingleOrDefault(s=>s.Tribe==owner._startTribe.SelectedIndex);if(start!=null){owner._startScope.SelectedIndex=3;owner.CommitStartPosition(start.Player);}}
    /// <summary>
    /// Does nothing without a map key or without a camera override for the selected tribe. The undo
    /// snapshot is recorded before removal, which is what lets Ctrl+Z restore the override.
    /// </summary>
    internal void OnRemoveCameraOverride(object a,System.Windows.RoutedEventArgs b){if(owner._currentMapKey==null||owner._customMapInfo?.CameraStarts?.Any(c=>c.Tribe==owner._startTribe.SelectedIndex)!=
    true)return;owner.RecordUndoSnapshot(owner._currentMapKey);owner._customMapInfo.CameraStarts.RemoveAll(c=>c.Tribe==owner._startTribe.SelectedIndex);owner.RefreshStartPanel();
    owner.RenderAdvancedDiagnosticsOverlay();owner.UpdateDocumentStatus();owner._startFeedback.Text="Per-tribe override removed. The map's default camera applies. Ctrl+Z restores it.";}
    /// <summary>
    /// Analysis errors appear in the feedback line instead of propagating. Remove army asks for
    /// confirmation and acts only on OK.
    /// </summary>
    internal void OnAnalyze(object a,System.Windows.RoutedEventArgs b){try{owner._startFeedback.Text=MapGenerator.Analyze(owner._currentMap,owner.TerrainRules()).Summary;}catch(System.Exception x)
    {owner._startFeedback.Text=x.Message;}}internal void OnRemoveArmy(object a,System.Windows.RoutedEventArgs b){var start=MapStartLocations.Read(owner._currentMap).SingleOrDefault(s=>s.Tribe==
    owner._startTribe.SelectedIndex);if(start==null)return;if(System.Windows.MessageBox.Show(owner,$"Remove all {start.Entities} living, normally owned entities of {owner.StartTribeName(start.Tribe)}? "+
        "This removes its player and AI starts. Ctrl+Z restores the army.","Remove starting army",MessageBoxButton.OKCancel,MessageBoxImage.Question)==MessageBoxResult.OK)
        owner.RemoveStartArmy(start.Tribe);}}
    /// <summary>
    /// A tab click selects its tribe index and refreshes the panel directly, without going through
    /// UpdateScope.
    /// </summary>
    private sealed class StartTribeTabScope { public int selected;public StartPanelScope panelScope;internal void OnClick(object a,System.Windows.RoutedEventArgs b){panelScope.owner._startTribe.SelectedIndex=selected;panelScope.owner.RefreshStartPanel();} }
    /// <summary>
    /// Predicates that match start locations and camera overrides by tribe, for use with methods
    /// such as RemoveAll and Any.
    /// </summary>
    private sealed class TribeFilter{public int tribe;internal bool MatchesStart(TribeStart t)=>t.Tribe==tribe;internal bool MatchesCamera(CustomMapFile.CameraStart c)=>
    c.Tribe==tribe;}private sealed class CameraStartFilter{public int tribe;public MapPoint point;internal bool MatchesPoint(CustomMapFile.CameraStart c)=>c.Tribe==tribe&&c.X==point.X&&c.Y==point.Y;
    internal bool MatchesTribe(CustomMapFile.CameraStart c)=>c.Tribe==tribe;}

    /// <summary>
    /// open records whether the dialog was closed with the open button, so the caller can read it
    /// after the dialog closes.
    /// </summary>
    private sealed class MessageDialogScope { public System.Windows.Controls.TextBlock message;public bool open;public System.Windows.Window dialog;
    /// <summary>
    /// Each piece of text becomes its own Run, flagged through EditorLocalization.SetPreserveText
    /// when authored is true.
    /// </summary>
    internal void Append(string text,bool authored=false){var r=new System.Windows.Documents.Run(text);EditorLocalization.SetPreserveText(r,authored);message.Inlines.Add(r);}
    /// <summary>
    /// open is set before Close, so the value is already in place when the dialog finishes closing.
    /// </summary>
    internal void AppendLineBreak()=>message.Inlines.Add(new System.Windows.Documents.LineBreak());internal void OnOpen(object a,RoutedEventArgs b){open=true;dialog.Close();}
                internal void OnClose(object a,RoutedEventArgs b)=>dialog.Close(); }

    private sealed partial class PreferencesPageScope { public System.Windows.Controls.StackPanel panel;public System.Windows.Window window;public System.Windows.Controls.ComboBox languages;
    public System.Windows.Controls.TextBlock languageState;public MainWindow owner;public System.Windows.Controls.TextBlock folder;
    /// <summary>
    /// Headings get a larger top margin (16 against 7), size 19 against 14, Georgia and a dark
    /// khaki colour. Body text uses Segoe UI in the window's foreground.
    /// </summary>
    internal void AddText(string text,bool heading=false)=>panel.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,
    Margin=new Thickness(0,heading?16:7,0,4),FontSize=heading?19:14,FontFamily=new System.Windows.Media.FontFamily(heading?"Georgia":"Segoe UI"),
                Foreground=heading?System.Windows.Media.Brushes.DarkKhaki:window.Foreground});
                /// <summary>
                /// Buttons are left-aligned and run their action on click, with no error handling
                /// of their own.
                /// </summary>
                internal void AddButton(string label,Action action){var b=new System.Windows.Controls.Button{Content=label,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Padding=new Thickness(13,7,13,7),
    Margin=new Thickness(0,6,8,4)};                b.Click+=(_,_)=>action();panel.Children.Add(b);}internal void OnLanguageChanged(object a,SelectionChangedEventArgs b){if(languages.SelectedItem is string c){
    // The "Follow game language" entry is passed as null. The returned flag selects between the
    // saved message and the session-only message with the last preference error.
    bool p=EditorLocalization.SetPreferredLanguage(c=="Follow game language"?null:c);languageState.Text=p?"Editor preference saved. Current interface: "+EditorLocalization.CurrentLanguage
    :"Changed for this session; preference could not be saved: "+EditorLocalization.LastPreferenceError;}}
    /// <summary>
    /// Being async void, it catches its own exceptions and shows them over the preferences window.
    /// The map is redrawn only when a map is open and the folder check returns true.
    /// </summary>
    internal async void ChooseGameFolder(){try{if(await owner.EnsureGameAssets(true)){folder.Text=owner._gameDataDirectory;if(owner._currentMap!=null)owner.RenderMap();}}catch(Exception x){System.Windows.MessageBox.Show(window,x.Message,
    "Game folder",MessageBoxButton.OK,MessageBoxImage.None);}}
    /// <summary>
    /// Reuses the main window's click handlers, passing the owner as sender and new event args. The
    /// Item methods only forward to AddText and AddButton.
    /// </summary>
    internal void OpenHistoryRecovery()=>owner.HistoryRecovery_Click(owner,new());internal void OpenFileAssociations()=>owner.FileAssociations_Click(owner,new());internal void AddTextItem(string t,bool h)=>AddText(t,h);
    /// <summary>
    /// Replaces the clipboard text with the owner's support diagnostics and reports this in the
    /// studio status line.
    /// </summary>
    internal void AddButtonItem(string l,Action a)=>AddButton(l,a);internal void CopySupportReport(){System.Windows.Clipboard.SetText(owner.BuildSupportDiagnostics());owner.StudioStatus.Text="Support report copied. Review local paths before sharing.";}}
}
