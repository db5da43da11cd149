/*
 * Shows a guide window that walks the user through the ordered steps of one creation definition,
 * building its whole layout in code. A sidebar list holds one row per step, and a detail pane
 * shows the selected step, a picture and the step's actions. Every refresh goes through
 * RefreshGuide or RefreshPolledGuide, which hand RefreshGuideContent to the optional
 * snapshot-batch delegate. The refreshes are triggered by list or target selection, window
 * activation, a two-second timer while visible, and completed reviews. Actions that open other
 * tools hide this window through Open; Button and ReportToolError show it again to report errors.
 */
using JurassicWar.Editor.Localization;
using JurassicWar.Render;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace JurassicWar.Editor;
internal sealed partial class CreationGuideWindow:Window
{
 /// <summary>
 /// _reviewBusy stops a second review from starting while one is awaited, and _reviewClosed is set
 /// once the window closes so late async results are dropped. _badges and _states hold one
 /// TextBlock per step, indexed like definition.Steps.
 /// </summary>
 readonly CreationDefinition _definition; readonly CreationGuideJournal _journal; readonly Func<CreationDefinition,CreationState> _read; readonly Action<CreationDefinition,string> _open; readonly Func<CreationDefinition,CreationStep,System.Threading.Tasks.Task<CreationState>> _prepare; bool _reviewBusy,_reviewClosed; readonly Action<string>_select; readonly ListBox _steps; readonly ComboBox _target; readonly TextBlock _subtitle,_heading,_goal,_status,_feedback,_progressText,_eyebrow; readonly ProgressBar _progress; readonly Border _picture; readonly StackPanel _instructions; readonly WrapPanel _actions; readonly TextBlock[] _badges,_states; readonly DispatcherTimer _timer; readonly ColumnDefinition _sidebar; string _signature=""; bool _binding; CreationState _state=CreationState.Empty("");
 /// <summary>
 /// When present, this wraps every refresh: it receives RefreshGuideContent plus a flag saying
 /// whether the refresh came from polling.
 /// </summary>
 readonly Action<Action,bool>? _snapshotBatch;
 /// <summary>
 /// Looks the key up in application resources; a missing key or a non-Brush resource throws.
 /// </summary>
 static Brush Brush(string key)=>(Brush)Application.Current.FindResource(key);
 /// <summary>
 /// Passes a null snapshot batch, so refreshes call RefreshGuideContent directly.
 /// </summary>
 internal CreationGuideWindow(CreationDefinition definition,CreationGuideJournal journal,Func<CreationDefinition,CreationState> read,Action<CreationDefinition,string> open,Action<CreationDefinition,CreationStep> prepare,Action<string>select,Action all):this(definition,journal,read,open,prepare,select,all,null){}
 /// <summary>
 /// Adapts a synchronous prepare into the Task form: it runs prepare, then reads the definition
 /// again and returns that state as an already-completed task.
 /// </summary>
 internal CreationGuideWindow(CreationDefinition definition,CreationGuideJournal journal,Func<CreationDefinition,CreationState> read,Action<CreationDefinition,string> open,Action<CreationDefinition,CreationStep> prepare,Action<string>select,Action all,Action<Action,bool>? snapshotBatch):this(definition,journal,read,open,(d,s)=>{prepare(d,s);return System.Threading.Tasks.Task.FromResult(read(d));},select,all,snapshotBatch){}
 internal CreationGuideWindow(CreationDefinition definition,CreationGuideJournal journal,Func<CreationDefinition,CreationState> read,Action<CreationDefinition,string> open,
  Func<CreationDefinition,CreationStep,System.Threading.Tasks.Task<CreationState>> prepare,Action<string>select,Action all,Action<Action,bool>? snapshotBatch)
 {
  // Badge and state arrays are sized to the step count so the loop below can fill one entry per
  // step.
  _steps=new ListBox{HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch};_target=new ComboBox{MinWidth=100};_subtitle=new TextBlock();_heading=new TextBlock();_goal=new TextBlock();_status=new TextBlock();_feedback=new TextBlock();_progressText=new TextBlock();_eyebrow=new TextBlock();_progress=new ProgressBar{Minimum=0,Height=7};_picture=new Border{Height=190,Margin=new Thickness(0,16,0,16),ClipToBounds=true};_instructions=new StackPanel();_actions=new WrapPanel();_badges=new TextBlock[definition.Steps.Length];_states=new TextBlock[definition.Steps.Length];_timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};_sidebar=new ColumnDefinition{Width=new GridLength(300)};
  _snapshotBatch=snapshotBatch;
  // Target labels and the subtitle tail are author data: settle the language
  // before construction so deferred translation cannot leak English.
  EditorLocalization.SetPreserveText(_target,true);EditorLocalization.SetPreserveText(_subtitle,true);_definition=definition;_journal=journal;_read=read;_open=open;_prepare=prepare;_select=select;
  // The guide resources are merged before any Resources["Guide…"] style lookup below, which would
  // otherwise find nothing.
  Title=$"{definition.Title} guide · Jurassic War";Width=1240;Height=900;MinWidth=860;MinHeight=620;WindowStartupLocation=WindowStartupLocation.CenterOwner;Resources.MergedDictionaries.Add(CampaignGuideWindow.CreationGuideResources());Background=Brush("StudioSurface");Foreground=Brush("StudioText");
  var root=new DockPanel{Background=Background};Content=root;
  var top=new DockPanel{Margin=new Thickness(24,18,16,16)};DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
  // The window hides before the all-guides callback runs, leaving that view in front.
  var topActions=new WrapPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center};DockPanel.SetDock(topActions,Dock.Right);top.Children.Add(topActions);Button(topActions,"All creation guides",()=>{Hide();all();});
  var heading=new StackPanel();top.Children.Add(heading);heading.Children.Add(Text("JURASSIC WAR  /  CREATION WORKSHOP",10,"StudioMuted"));heading.Children.Add(new TextBlock{Text=definition.Title,FontFamily=new FontFamily("Georgia"),FontSize=29,Foreground=Brush("StudioAccent"),Margin=new Thickness(0,5,0,0)});_subtitle.TextWrapping=TextWrapping.Wrap;_subtitle.FontSize=12;_subtitle.Foreground=Brush("StudioMuted");_subtitle.Margin=new Thickness(0,7,12,0);heading.Children.Add(_subtitle);
  var bar=new Border{BorderBrush=Brush("StudioBorder"),BorderThickness=new Thickness(0,1,0,0),Padding=new Thickness(24,10,16,10)};DockPanel.SetDock(bar,Dock.Bottom);root.Children.Add(bar);var barPanel=new DockPanel();bar.Child=barPanel;var barActions=new WrapPanel{};DockPanel.SetDock(barActions,Dock.Right);barPanel.Children.Add(barActions);Button(barActions,"Save working creation",()=>Open("save"));Button(barActions,"Next unfinished step →",Next,true);var footer=Text("Reviews are saved locally for this creation. Save the creation itself too.",11,"StudioMuted");footer.TextWrapping=TextWrapping.Wrap;footer.VerticalAlignment=System.Windows.VerticalAlignment.Center;footer.Margin=new Thickness(0,0,12,0);barPanel.Children.Add(footer);
  // The progress bar's maximum is the step count, so its value reads as a count of finished steps.
  var grid=new Grid{Margin=new Thickness(24,0,24,18)};grid.ColumnDefinitions.Add(_sidebar);grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});grid.ColumnDefinitions.Add(new ColumnDefinition());root.Children.Add(grid);var side=new DockPanel();grid.Children.Add(side);var progress=new StackPanel{Margin=new Thickness(10,4,10,12)};DockPanel.SetDock(progress,Dock.Top);side.Children.Add(progress);progress.Children.Add(Text("YOUR CREATION JOURNEY",11,"StudioMuted"));_progressText.Margin=new Thickness(0,9,0,9);progress.Children.Add(_progressText);_progress.Style=(Style)Resources["GuideProgress"];_progress.Maximum=definition.Steps.Length;progress.Children.Add(_progress);_steps.Background=System.Windows.Media.Brushes.Transparent;_steps.BorderThickness=new Thickness(0);side.Children.Add(_steps);
  for(int i=0;i<definition.Steps.Length;i++)
  {
   // index copies i because the click lambda below captures it; the shared for-loop variable would
   // hold Steps.Length by the time any button is clicked.
   int index=i;var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(36)});row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(28)});
   // "00" formatting pads the badge to two digits, so step 1 shows "01".
   _badges[i]=Text($"{i+1:00}",15,"StudioAccent");_badges[i].FontWeight=FontWeights.SemiBold;_badges[i].HorizontalAlignment=System.Windows.HorizontalAlignment.Center;_badges[i].VerticalAlignment=System.Windows.VerticalAlignment.Center;row.Children.Add(new Border{Width=28,Height=28,CornerRadius=new CornerRadius(14),Background=Brush("StudioBackground"),Child=_badges[i],HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Center});
   var column=new StackPanel{Margin=new Thickness(2,0,6,0),VerticalAlignment=System.Windows.VerticalAlignment.Center};Grid.SetColumn(column,1);row.Children.Add(column);var title=Text(_definition.Steps[i].Title,12,"StudioText");title.FontWeight=FontWeights.SemiBold;title.TextWrapping=TextWrapping.Wrap;column.Children.Add(title);_states[i]=Text("To do",10,"StudioMuted");_states[i].Margin=new Thickness(0,3,0,0);column.Children.Add(_states[i]);
   // Tag keeps the step's position on the list item.
   _steps.Items.Add(new ListBoxItem{Style=(Style)Resources["GuideStep"],Content=row,Tag=i});
   // The open button selects its own step before opening that step's action, so the detail pane
   // matches what the user clicked.
   var openButton=Button(row,"↗",()=>{_steps.SelectedIndex=index;Open(_definition.Steps[index].Action);});openButton.ToolTip=_definition.Steps[i].ActionLabel;openButton.Margin=new Thickness(0);openButton.Padding=new Thickness(4);openButton.VerticalAlignment=System.Windows.VerticalAlignment.Center;Grid.SetColumn(openButton,2);AutomationProperties.SetName(openButton,$"Open {_definition.Steps[i].Title}");
  }
  var detail=new Border{Background=Brush("StudioSurface"),BorderBrush=Brush("StudioBorder"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(22)};Grid.SetColumn(detail,2);grid.Children.Add(detail);var detailPanel=new DockPanel();detail.Child=detailPanel;var target=new DockPanel{Margin=new Thickness(0,0,0,16)};DockPanel.SetDock(target,Dock.Top);detailPanel.Children.Add(target);var workingOn=Text("WORKING ON",10,"StudioMuted");workingOn.VerticalAlignment=System.Windows.VerticalAlignment.Center;workingOn.Margin=new Thickness(0,0,12,0);target.Children.Add(workingOn);target.Children.Add(_target);var footerPanel=new StackPanel{Margin=new Thickness(0,14,0,0)};DockPanel.SetDock(footerPanel,Dock.Bottom);detailPanel.Children.Add(footerPanel);
  footerPanel.Children.Add(new Border{Height=1,Background=Brush("StudioBorder"),Margin=new Thickness(0,0,0,10)});footerPanel.Children.Add(_actions);
  _feedback.TextWrapping=TextWrapping.Wrap;_feedback.Foreground=System.Windows.Media.Brushes.Orange;footerPanel.Children.Add(_feedback);
  // Content is wrapped in a ScrollViewer with horizontal scrolling disabled, so the wrapping text
  // blocks wrap instead of growing sideways.
  var content=new StackPanel{Margin=new Thickness(0,0,10,0)};content.Children.Add(CreationLimitsHelp.Create());detailPanel.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  _eyebrow.FontSize=10;_eyebrow.Foreground=Brush("StudioAccent");_eyebrow.Margin=new Thickness(0,0,0,8);content.Children.Add(_eyebrow);_heading.FontSize=28;_heading.FontFamily=new FontFamily("Georgia");_heading.Foreground=Brush("StudioAccent");_heading.TextWrapping=TextWrapping.Wrap;content.Children.Add(_heading);_goal.FontSize=14;_goal.Foreground=Brush("StudioMuted");_goal.TextWrapping=TextWrapping.Wrap;_goal.Margin=new Thickness(0,7,0,0);content.Children.Add(_goal);content.Children.Add(_picture);_status.TextWrapping=TextWrapping.Wrap;_status.FontSize=12;content.Children.Add(new Border{Background=Brush("StudioPanel"),BorderBrush=Brush("StudioBorder"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(12),Margin=new Thickness(0,0,0,16),Child=_status});content.Children.Add(Text("HOW TO COMPLETE THIS STEP",10,"StudioMuted"));_instructions.Margin=new Thickness(0,10,0,0);content.Children.Add(_instructions);var note=Text("Use Creation guides in the editor or Creation Studio toolbar to return here.",11,"StudioMuted");note.TextWrapping=TextWrapping.Wrap;note.Margin=new Thickness(0,14,0,0);content.Children.Add(note);
  // Target changes made while _binding is true are ignored; any other selection passes the
  // target's key to _select, then refreshes.
  _steps.SelectionChanged+=(_,_)=>RefreshGuide();_target.SelectionChanged+=(_,_)=>{if(!_binding&&_target.SelectedItem is CreationTarget item){_select(item.Key);RefreshGuide();}};
  // Layout steps down below 1000 px wide (sidebar 250, padding 16) and below 720 px tall (picture
  // 110, heading 24). The scroll is deferred to Loaded priority so it runs after the new layout is
  // measured.
  SizeChanged+=(_,_)=>{_sidebar.Width=new GridLength(ActualWidth<1000?250:300);_picture.Height=ActualHeight<720?110:190;_heading.FontSize=ActualHeight<720?24:28;detail.Padding=new Thickness(ActualWidth<1000?16:22);Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,()=>{if(_steps.SelectedItem!=null)_steps.ScrollIntoView(_steps.SelectedItem);});};
  // The timer skips hidden windows, and closing both stops it and marks reviews closed.
  // FirstUnfinished judges steps against _state, so it runs after the first refresh, which itself
  // needs a selection at index 0.
  _timer.Tick+=(_,_)=>{if(IsVisible)RefreshPolledGuide();};Activated+=(_,_)=>RefreshGuide();Closed+=(_,_)=>{_reviewClosed=true;_timer.Stop();};_timer.Start();_steps.SelectedIndex=0;RefreshGuide();FirstUnfinished();
 }
 static TextBlock Text(string text,int size,string brush)=>new(){ Text=text,FontSize=size,Foreground=Brush(brush)};
 /// <summary>
 /// Messages arriving after close are ignored; otherwise a hidden window is shown so the error is
 /// seen.
 /// </summary>
 internal void ReportToolError(string message)
 {
  if(_reviewClosed)return;
  _feedback.Text=message;if(!IsVisible)Show();
 }
 /// <summary>
 /// Runs prepare for a step, records the resulting state in the journal and refreshes. Only one
 /// review runs at a time, and nothing is touched once the window has closed.
 /// </summary>
 async System.Threading.Tasks.Task RecordReviewAsync(CreationStep step)
 {
  if(_reviewBusy||_reviewClosed)return;
  _reviewBusy=true;
  try
  {
   _feedback.Text="Checking the current saved files…";
   // The window may close during the await, so the flag is checked again before recording.
   var state=await _prepare(_definition,step);if(_reviewClosed)return;
   _journal.Record(_definition,state,step);
   // After a successful review the finally block still runs, so a polled refresh follows this one.
   _signature="";RefreshGuide();return;
  }
  catch(Exception ex) when(ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) {if(!_reviewClosed)_feedback.Text=ex.Message;return;}
  finally{_reviewBusy=false;if(!_reviewClosed){_signature="";RefreshPolledGuide();}}
 }
 /// <summary>
 /// Creates a styled button on the panel. Listed IO, data, argument and state exceptions from the
 /// click go to _feedback and re-show the window, because Open may have hidden it; other exceptions
 /// propagate.
 /// </summary>
 Button Button(Panel panel,string label,Action click,bool primary=false)
 {
  var b=new Button{Content=label,Style=(Style)Resources[primary?"GuidePrimaryButton":"GuideButton"],Padding=new Thickness(12,9,12,9),Margin=new Thickness(0,4,8,4)};
  b.Click+=(_,_)=>{try{_feedback.Text="";click();}catch(Exception ex) when(ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException){_feedback.Text=ex.Message;if(!IsVisible)Show();}};
  panel.Children.Add(b);return b;
 }
 /// <summary>
 /// For example, "save" hides the window, calls _open, then shows, activates and refreshes it. An
 /// action outside save, check and attach leaves the window hidden until the user comes back and
 /// the Activated handler refreshes it.
 /// </summary>
 void Open(string action)
 {
  // The surface hides while the action opens and shows again if opening fails.
  Hide();
  // Any exception, caught or not by the caller, first brings the window back, then is rethrown
  // unchanged for Button to report.
  try{_open(_definition,action);}
  catch{Show();throw;}
  if(action is "save" or "check" or "attach"){Show();Activate();RefreshGuide();}
 }
 internal void RefreshGuide()=>RefreshGuideBatch(polling:false);
 internal void RefreshPolledGuide()=>RefreshGuideBatch(polling:true);
 /// <summary>
 /// Without a batch delegate the polling flag has no effect.
 /// </summary>
 void RefreshGuideBatch(bool polling)
 {
  if(_snapshotBatch==null){RefreshGuideContent();return;}
  _snapshotBatch(RefreshGuideContent,polling);
 }
 /// <summary>
 /// Fills the picture frame: with a state picture it shows the image and the state's name side by
 /// side, otherwise three illustrated tiles over background art.
 /// </summary>
 void DrawPicture(CreationState state)
 {
  // The clip is rebuilt on every resize so the rounded 8 px corners follow the grid's current
  // size.
  var grid=new Grid{Background=Brush("StudioBackground")};_picture.Child=grid;grid.SizeChanged+=(_,_)=>grid.Clip=new System.Windows.Media.RectangleGeometry(new Rect(grid.RenderSize),8,8);
  if(state.Picture!=null){
   grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});
   // Nearest-neighbour scaling keeps pixel edges sharp when the image is enlarged.
   var image=new Image{Source=state.Picture,Stretch=Stretch.Uniform,Margin=new Thickness(10)};RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);grid.Children.Add(image);
   // The caption is the creation's own name, so it is kept out of translation like the other
   // author data.
   var caption=Text(state.Name,16,"StudioAccent");EditorLocalization.SetPreserveText(caption,true);caption.FontFamily=new FontFamily("Georgia");caption.TextWrapping=TextWrapping.Wrap;caption.VerticalAlignment=System.Windows.VerticalAlignment.Center;caption.Margin=new Thickness(10);Grid.SetColumn(caption,1);grid.Children.Add(caption);return;
  }
  // The Viewbox is in relative units, so (.5,.5,.5,.5) crops the art to its bottom-right quarter
  // before filling the frame.
  grid.Background=new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/JurassicWar.Editor;component/Art/welcome-worlds-v1.png")))
  {Viewbox=new Rect(.5,.5,.5,.5),Stretch=Stretch.UniformToFill};
  var tiles=new System.Windows.Controls.Primitives.UniformGrid{Columns=3,Margin=new Thickness(12)};grid.Children.Add(tiles);
  for(int i=0;i<3;i++)
  {
   var panel=new StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center};
   // Tile 0 uses the definition's own icon, tile 1 "spark" and tile 2 "share". Each caption comes
   // from Visuals[i], so Visuals needs at least three entries.
   var icon=CampaignGuideWindow.IllustrationIcon(i==1?"spark":i==0?_definition.Icon:"share");panel.Children.Add(icon);
   var caption=Text(_definition.Visuals[i],13,"StudioText");caption.FontWeight=FontWeights.SemiBold;caption.TextAlignment=TextAlignment.Center;caption.TextWrapping=TextWrapping.Wrap;caption.Margin=new Thickness(4,8,4,0);panel.Children.Add(caption);
   tiles.Children.Add(new Border{Background=Brush("StudioSurface"),BorderBrush=Brush("StudioBorder"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Margin=new Thickness(4),Padding=new Thickness(6),Child=panel});
   // Icons shrink to 24 px when the grid is under 150 px tall, which matches the 110 px picture
   // height used in short windows; otherwise they are 44 px.
   grid.SizeChanged+=(_,e)=>{icon.Height=icon.Width=e.NewSize.Height<150?24:44;};
  }
 }
 /// <summary>
 /// Selects the first step the journal does not count as done for the current _state; if every step
 /// is done, the fallback selects the last step.
 /// </summary>
 void FirstUnfinished()
 {
  _steps.SelectedIndex=Enumerable.Range(0,_definition.Steps.Length).FirstOrDefault(i=>!_journal.Done(_definition,_state,_definition.Steps[i]),_definition.Steps.Length-1);
  _steps.ScrollIntoView(_steps.SelectedItem);
 }
 void Next()
 {
  // Checking starts after the current step and wraps, with the current step checked last. With 5
  // steps and step 3 selected, the order is 4, 0, 1, 2, 3. If every step is done, the selection
  // stays put.
  for(int offset=1;offset<=_definition.Steps.Length;offset++)
  {
   int index=(_steps.SelectedIndex+offset)%_definition.Steps.Length;
   if(!_journal.Done(_definition,_state,_definition.Steps[index])){_steps.SelectedIndex=index;_steps.ScrollIntoView(_steps.SelectedItem);return;}
  }
 }
}
