/*
 * Commits special weather events for the selected mission in a campaign editor control, and builds
 * mission list cards, capture-target previews, mission duplication and campaign checks. A weather
 * commit copies the mission, inserts or replaces the event, and prepares the map on a worker
 * thread. It writes back only if the campaign, the selection, the evaluation key and its own work
 * source are all unchanged. Navigation, removal and discard bump _weatherSelectionRevision so
 * older navigation requests become stale. A pending draft must be committed, confirmed or
 * discarded before a switch continues, and _binding is raised around list and form rebinding.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;

namespace JurassicWar.Editor;
internal sealed partial class CustomCampaignWindow : UserControl
{
    /// <summary>Validates and keeps a weather event for the selected mission.</summary>
    internal async Task<bool> SetWeatherEventAsync(CustomCampaignFile.WeatherEvent value, CancellationToken cancellationToken = default)
    {
        // Throws unless called on the dispatcher thread, since every field read below belongs to
        // the UI.
        Dispatcher.VerifyAccess();
        FollowMovedDocumentFolder();
        if (_selected is null) return false;
        // These snapshots are compared again after the await to tell whether the result still
        // describes what the user is editing.
        var campaign = _campaign;
        var mission = _selected;
        var revision = EvaluationKey();
        // Validation runs on the UI thread before any copy or background work is started.
        CustomCampaignFile.ValidateWeatherEvents([value]);
        // Changes go into a trial copy, so the real mission stays untouched if preparation fails
        // or is abandoned; both source paths are assigned from the original before the map is
        // prepared.
        var trial = WorldRules.Copy(mission);
        trial.SourcePath = mission.SourcePath;
        if (trial.SoundPack is not null)
            trial.SoundPack.SourcePath = mission.SoundPack!.SourcePath;
        trial.WeatherEvents ??= [];
        // An event whose Id already exists replaces the entry at its index; an event with a new Id
        // is appended at the end.
        var index = trial.WeatherEvents.FindIndex(w => w.Id == value.Id);
        if (index >= 0)
            trial.WeatherEvents[index] = WorldRules.Copy(value);
        else trial.WeatherEvents.Add(WorldRules.Copy(value));
        // Cancels any earlier commit still running, so only the newest request can write back; the
        // older one ends in cancellation or fails the staleness check.
        _weatherWork?.Cancel();
        // Linked to the caller's token, so either the caller or a newer commit can stop this work;
        // it is disposed when the method returns.
        using var work = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _weatherWork = work; _cancelCampaignWork.Visibility = Visibility.Visible;
        try
        {
            await Task.Run(() =>
            {
                // Map preparation runs inside a dependency read scope tied to the same token, with
                // cancellation checked on both sides of the call.
                using (AssetPackDependencies.BeginReadScope(work.Token))
                {
                    work.Token.ThrowIfCancellationRequested();
                    CustomCampaignFile.PrepareMissionMap(trial);
                    work.Token.ThrowIfCancellationRequested();
                }
            }, work.Token);
            // If anything changed during the await, the trial is dropped and the mission is not
            // modified.
            if (work.IsCancellationRequested || _weatherWork != work || _campaign != campaign
                || _selected != mission || revision != EvaluationKey()) return false;
            // Called before the mission's event list is replaced.
            RememberWeatherCommit();
            // The mission takes over the trial's list instance.
            mission.WeatherEvents = trial.WeatherEvents;
            _weatherFormDirty = false;
            // _binding is raised while the list is rebound and is restored in finally even if
            // rebinding throws.
            var old = _binding; _binding = true;
            try
            {
                // Clearing ItemsSource first makes the list read the new collection from scratch.
                _weatherList.ItemsSource = null;
                _weatherList.ItemsSource = mission.WeatherEvents;
                // The event just stored is found again by Id, so selection points at the instance
                // that now lives in the mission.
                _editingWeather = mission.WeatherEvents!.First(w => w.Id == value.Id);
                _weatherList.SelectedItem = _editingWeather;
            }
            finally { _binding = old; }
            BindWeatherForm(); RefreshWeatherTimeline(); MarkDirty();
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally{if(_weatherWork==work){_weatherWork=null;if(_campaignWork==null)_cancelCampaignWork.Visibility=Visibility.Collapsed;}}
    }
    /// <summary>
    /// Returns true at once when no mission is selected or the form is clean, unless force asks for
    /// a commit anyway.
    /// </summary>
    async Task<bool> CommitWeatherFormAsync(CancellationToken cancellationToken = default, bool force = false)
    {
        if (_selected is null || (!_weatherFormDirty && !force)) return true;
        var mission = _selected;
        // The form is captured before awaiting, so a later failure can tell whether the user
        // edited the form in the meantime.
        var form = CaptureWeatherDraft();
        try
        {
            var committed = await SetWeatherEventAsync(ReadWeatherForm(), cancellationToken);
            if (committed) _weatherError = "";
            return committed;
        }
        catch (Exception exception) when (IsDependencyReadError(exception))
        {
            // The error is shown only if the same mission is selected and the form serializes to
            // the same JSON as before; otherwise it would overwrite newer edits. Exceptions
            // outside IsDependencyReadError are not caught here.
            if (mission == _selected && JsonSerializer.Serialize(form) == JsonSerializer.Serialize(CaptureWeatherDraft()))
            { _weatherError = exception.Message; _campaignStatus.Text = exception.Message; }
            return false;
        }
    }

    /// <summary>
    /// Adds a button that runs an async action; dependency read errors go to the weather error and
    /// status text, while other exceptions are not caught.
    /// </summary>
    void ButtonAsync(Panel panel, string label, Func<Task> action)
    {
        var button=new Button{Content=label,Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,6,6)};
        button.Click+=async(_,_)=>{ try { await action(); } catch(Exception exception) when(IsDependencyReadError(exception)) { _weatherError=exception.Message;_campaignStatus.Text=exception.Message; } };panel.Children.Add(button);
    }
    /// <summary>
    /// Starts a forced commit without waiting for it and stores the task in WeatherCommitTask so
    /// other code can await the result.
    /// </summary>
    async void KeepWeatherEventBackground(){WeatherCommitTask=CommitWeatherFormAsync(force:true);await WeatherCommitTask;}
    /// <summary>
    /// Weather is committed first; CommitFields runs only when that commit succeeds or was not
    /// needed.
    /// </summary>
    private async Task<bool> CommitAsync(CancellationToken cancellationToken = default)
    {
        FollowMovedDocumentFolder();
        if (!await CommitWeatherFormAsync(cancellationToken)) return false;
        CommitFields();
        return true;
    }
    /// <summary>Lets small synchronous tests wait for a complete weather commit.</summary>
    private bool AwaitWeatherCompatibility(Func<Task<bool>> operation)
    {
        // Installs a dispatcher synchronization context only when none exists, so awaits inside
        // operation resume on this dispatcher.
        var previous = SynchronizationContext.Current;
        if (previous is null)
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher));
        try
        {
            var task = operation();
            if (!task.IsCompleted)
            {
                // A nested dispatcher frame keeps the UI message loop pumping until the task
                // finishes; the continuation runs on the default scheduler and posts the request
                // that ends the frame.
                var frame = new DispatcherFrame();
                task.ContinueWith(_ => Dispatcher.BeginInvoke(() => frame.Continue = false), TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            // Returns the result, or rethrows the operation's exception.
            return task.GetAwaiter().GetResult();
        }
        finally { if (previous is null) SynchronizationContext.SetSynchronizationContext(null); }
    }

    /// <summary>Answers the weather event warning instead of the dialog.</summary>
    internal Func<MessageBoxResult>? WeatherDraftDecision { get; set; }
    internal Task<bool>? WeatherNavigationTask { get; private set; }

    void DiscardWeatherDraft(bool invalidateNavigation = true)
    {
        // Bumping the revision makes any navigation still waiting on this draft stale; callers
        // that are themselves navigating pass false to keep their request current.
        if (invalidateNavigation) _weatherSelectionRevision++;
        _weatherWork?.Cancel();
        // Reselects the kept version of the event by Id, which is null for an unsaved new event or
        // one that no longer exists.
        _editingWeather = _selected?.WeatherEvents?.FirstOrDefault(e => e.Id == _editingWeather?.Id);
        _weatherError = ""; var old = _binding; _binding = true;
        try { _weatherList.SelectedItem = _editingWeather; BindWeatherForm(); }
        finally { _binding = old; }
        RefreshCampaignPresentation();
    }
    void RemoveWeatherEvent()
    {
        if (_selected is null || _editingWeather is null) return;
        // Removal invalidates pending navigation and cancels any running commit before the list
        // changes.
        _weatherSelectionRevision++;
        _weatherWork?.Cancel();
        RememberWeatherCommit();
        _selected.WeatherEvents?.RemoveAll(e => e.Id == _editingWeather.Id);
        _editingWeather = null; _weatherFormDirty = false; BindWeatherEvents(); MarkDirty();
    }
    /// <summary>
    /// A navigation request stays valid only while its campaign, mission and revision number all
    /// match the current state.
    /// </summary>
    bool IsWeatherNavigationCurrent(CustomCampaignFile campaign, CustomCampaignFile.Mission mission, long request)
        => campaign == _campaign && mission == _selected && request == _weatherSelectionRevision;
    /// <summary>
    /// Refuses while a prompt is already open or when the request is stale. A successful commit or
    /// a clean form lets navigation proceed; otherwise the user is asked. Yes commits again, No
    /// discards the draft and commits the other fields, and any other answer cancels the switch.
    /// </summary>
    async Task<bool> ResolveWeatherDraftForNavigationAsync(CustomCampaignFile campaign, CustomCampaignFile.Mission mission, long request)
    {
        if (_weatherDecisionActive || !IsWeatherNavigationCurrent(campaign, mission, request)) return false;
        var committed = await CommitAsync();
        if (!IsWeatherNavigationCurrent(campaign, mission, request)) return false;
        if (committed) return true;
        if (!_weatherFormDirty) return true;
        // Set for the duration of the dialog, so navigation triggered during it is refused instead
        // of opening a second prompt.
        _weatherDecisionActive = true;
        MessageBoxResult answer;
        try
        {
            // WeatherDraftDecision, when set, answers in place of the dialog.
            answer = WeatherDraftDecision?.Invoke() ?? DraftChangesDialog.Ask(Host,
            "Keep the pending weather event before switching? Discard restores the last kept version of this event.",
            "Special events", "Keep event");
        }
        finally { _weatherDecisionActive = false; }
        // The state is checked again because it may have changed while the dialog was open.
        if (!IsWeatherNavigationCurrent(campaign, mission, request)) return false;
        if (answer == MessageBoxResult.Yes)
            return await CommitAsync() && IsWeatherNavigationCurrent(campaign, mission, request);
        if (answer != MessageBoxResult.No) return false;
        // Discards without bumping the revision, so this request stays current.
        DiscardWeatherDraft(false); CommitFields(); return true;
    }
    async Task<bool> StartNewWeatherEventAsync()
    {
        // Claims a fresh revision, which makes every earlier navigation request stale.
        var request = ++_weatherSelectionRevision;
        var campaign = _campaign;
        var mission = _selected;
        if (!await ResolveWeatherDraftForNavigationAsync(campaign, mission, request)
            || !IsWeatherNavigationCurrent(campaign, mission, request)) return false;
        var old = _binding; _binding = true;
        try
        {
            // Clears the selection and the editing target so the form binds empty for a new event.
            _weatherList.SelectedItem = null; _editingWeather = null; BindWeatherForm();
        }
        finally { _binding = old; }
        return true;
    }
    public Action? TestRequested { get; set; }
    public Action? ExportRequested { get; set; }
    public void Check() => ValidateWorkspace();
    /// <summary>
    /// Returns whatever thumbnail is cached, or null before one has loaded. A load for a path
    /// starts only when no request is pending and the last attempt was more than 2 s ago: calls at
    /// 0 s and 1 s start one load, and a call at 2.5 s may start another once the first has
    /// finished.
    /// </summary>
    ImageSource? MissionCardImage(CustomCampaignFile.Mission mission)
    {
        if (Thumbnail is null && BackgroundThumbnailFactory is null) return null;
        _missionThumbs.TryGetValue(mission.SourcePath, out var cached);
        if (!_cardRequests.ContainsKey(mission.SourcePath))
        {
            if (!_cardChecks.TryGetValue(mission.SourcePath, out var checked_)
                || DateTime.UtcNow - checked_ > TimeSpan.FromSeconds(2))
            {
                _cardChecks[mission.SourcePath] = DateTime.UtcNow;
                // Records the campaign the request was made for, and marks the path as pending so
                // repeated template calls do not start more loads.
                _cardRequests[mission.SourcePath] = _campaign;
                LoadMissionCardAsync(mission, mission.SourcePath);
            }
        }
        // With no cache entry, the out value is the default tuple and null is returned.
        return cached.Item2;
    }
    void InitializeMissionCards()
    {
        _missions.ItemTemplate = CreateMissionTemplate();
        _missions.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _missions.AllowDrop = true;
        // Drag-over accepts only file drops and shows the copy cursor for them.
        _missions.PreviewDragOver += (_, e) =>
        { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        _missions.Drop += async (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            e.Handled = true;
            try
            {
                // The whole drop is rejected if any file lacks the .jwmap extension, compared
                // without regard to case.
                if (paths.Any(f => !f.EndsWith(".jwmap", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Drop .jwmap files to add missions.");
                await AddMapsAsync(paths);
            }
            catch (Exception exception) when (IsDependencyReadError(exception))
            { MessageBox.Show(Host, exception.Message, "Cannot add maps"); }
        };
        _campaignIssues.SelectionChanged += async (_, _) =>
        {
            if (_campaignIssues.SelectedItem is CampaignIssue issue) await NavigateCampaignIssueAsync(issue);
        };
        // Double-click navigates again even when selection did not change, for example to return
        // to the same issue.
        _campaignIssues.MouseDoubleClick += async (_, _) =>
        {
            if (_campaignIssues.SelectedItem is CampaignIssue issue) await NavigateCampaignIssueAsync(issue);
        };
        _details.Children.Add(_campaignIssues);
    }
    DataTemplate CreateMissionTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid));
        var image = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        // A 90 by 62 image sits at the left, and the text stack is offset by 100 so it appears
        // beside the image.
        image.SetValue(WidthProperty, 90d); image.SetValue(HeightProperty, 62d);
        image.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        image.SetValue(MarginProperty, new Thickness(0, 4, 8, 4));
        image.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding { Converter = new MissionCardConverter(this, "image") });
        root.AppendChild(image);
        var content = new FrameworkElementFactory(typeof(StackPanel));
        content.SetValue(MarginProperty, new Thickness(100, 4, 4, 4));
        TextRun(content, null, "number", (Brush)Application.Current.FindResource("StudioAccent"), true);
        TextRun(content, "Name", null, Foreground, true);
        TextRun(content, null, "objective", (Brush)Application.Current.FindResource("StudioAccent"), false);
        TextRun(content, null, "player", (Brush)Application.Current.FindResource("StudioMuted"), false);
        root.AppendChild(content);
        return new DataTemplate { VisualTree = root };
    }
    ImageSource? MissionPreview(CustomMapFile map, ImageSource? image)
    {
        // Markers are drawn only for capture objectives; otherwise the image is returned
        // unchanged.
        if (image is null || _selected is null || !CampaignObjectives.HasCapture(_selected.Objective)) return image;
        // Maps are measured as tiles times 32 and fitted into 560 by 320 while keeping their
        // aspect ratio, then centered. For a 40 by 20 map, 1280 by 640 gives scale min(0.4375,
        // 0.5) = 0.4375, so the map is drawn 560 by 280 with top = 20.
        var scale = Math.Min(560d / (map.Info.Width * 32), 320d / (map.Info.Height * 32));
        var left = (560 - map.Info.Width * 32 * scale) / 2;
        var top = (320 - map.Info.Height * 32 * scale) / 2;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(image, new Rect(0, 0, 560, 320));
            // Marks the primary target as A and, only for CaptureTwoBuildings, the second target
            // as B, using the same scale and offsets as the map.
            foreach (var building in CampaignObjectives.Buildings(map.ToMap())
                .Where(b => b.Slot == _selected.TargetEntity
                    || (_selected.Objective == "CaptureTwoBuildings" && b.Slot == _selected.SecondTargetEntity)))
            {
                var center = new Point(left + building.X * scale, top + building.Y * scale);
                context.DrawEllipse(Brushes.Black, new Pen((Brush)Application.Current.FindResource("StudioAccent"), 3), center, 12, 12);
                var label = new FormattedText(building.Slot == _selected.TargetEntity ? "A" : "B", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13, Brushes.White, 1);
                context.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));
            }
        }
        var bitmap = new RenderTargetBitmap(560, 320, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only so it can be shared across threads.
        bitmap.Freeze();
        return bitmap;
    }
    void RefreshCampaignPresentation()
    {
        _emptyCampaign.Visibility = _campaign.Missions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _briefingDetails.IsEnabled = _resourceDetails.IsEnabled = _selected is not null;
        _testMissionButton.IsEnabled = _selected is not null;
        EditorLocalization.SetPreserveText(_briefingPreview, _selected is not null);
        _briefingPreview.Text = _selected is null ? "Add a mission to write its briefing." :
            Fix166Events.EventTools ? BriefingPreview166() : _title.Text + "\n\n" + _briefing.Text;
        RefreshMissionScope();
        _campaignStatus.Foreground = (Brush)Application.Current.FindResource("StudioMuted");
        // The 32-mission limit shown here matches the limit DuplicateMission enforces.
        _campaignStatus.Text = $"{_campaign.Missions.Count} / 32 missions · {SaveStateText}\nCheck campaign before sharing.";
    }
    void DuplicateMission()
    {
        // Commits form fields first, so the copy includes edits not yet saved to the mission.
        Commit();
        if (_selected is null) return;
        if (MissionSettingsError.Length > 0)
        {
            MessageBox.Show(Host, MissionSettingsError, "Mission resources"); return;
        }
        if (_campaign.Missions.Count >= 32)
        {
            MessageBox.Show(Host, "A campaign supports up to 32 missions."); return;
        }
        // A JSON round trip makes an independent deep copy; the Id and source paths are then
        // assigned explicitly.
        var copy = JsonSerializer.Deserialize<CustomCampaignFile.Mission>(
            JsonSerializer.Serialize(_selected))!;
        copy.Id = Guid.NewGuid();
        copy.SourcePath = _selected.SourcePath;
        if (copy.SoundPack is not null) copy.SoundPack.SourcePath = _selected.SoundPack!.SourcePath;
        if (_objectiveDrafts.TryGetValue(_selected, out var objective))
            _objectiveDrafts[copy] = WorldRules.Copy(objective);
        // Names are cut to 114 characters before adding the five-character " copy", so the result
        // stays within the 120-character limit CheckCampaign enforces.
        copy.Name = (_selected.Name.Length > 114
            ? _selected.Name[..114] : _selected.Name) + " copy";
        Remember();
        // The order is captured before inserting, so RebaseBranches can relate branches to the
        // previous mission positions.
        var order = MissionOrder167();
        _campaign.Missions.Insert(_campaign.Missions.IndexOf(_selected) + 1, copy);
        _campaign.RebaseBranches(order);
        _selected = copy; Refresh(); MarkDirty(); RefreshCampaignPresentation();
    }
    /// <summary>Returns campaign problems with the mission to jump to.</summary>
    internal CampaignIssue[] CheckCampaign()
    {
        if (Fix166Events.CampaignCheck) return CheckCampaign166();
        Commit();
        var issues = new List<CampaignIssue>();
        // A form settings error is reported against the selected mission.
        if (MissionSettingsError.Length > 0)
            issues.Add(new CampaignIssue(_selected, MissionSettingsError));
        foreach (var mission in _campaign.Missions)
        {
            var objectiveProblem = ObjectiveDraftProblem(mission);
            if (objectiveProblem is not null && objectiveProblem.Length > 0)
                issues.Add(new CampaignIssue(mission, objectiveProblem));
        }
        // Whole-campaign validation failures are reported with no mission to jump to.
        try { _campaign.Validate(); }
        catch (InvalidDataException exception) { issues.Add(new CampaignIssue(null, exception.Message)); }
        foreach (var mission in _campaign.Missions)
        {
            try
            {
                // Title must be non-blank and at most 120 characters, briefing at most 2000,
                // player tribe 0 to 7, difficulty 0 to 5.
                if (string.IsNullOrWhiteSpace(mission.Name) || mission.Name.Length > 120
                    || mission.Briefing.Length > 2000 || mission.PlayerTribe is < 0 or > 7
                    || mission.Difficulty is < 0 or > 5)
                    throw new InvalidDataException("Check this mission's title, briefing, player and difficulty.");
                CampaignObjectives.Validate(mission);
                // Only maps whose file name equals the stored hash are rehashed with SHA-256 and
                // compared with that hash, case-insensitively.
                if (Path.GetFileNameWithoutExtension(mission.SourcePath)
                    .Equals(mission.MapSha256, StringComparison.OrdinalIgnoreCase)
                    && !System.Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(mission.SourcePath)))
                    .Equals(mission.MapSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Packaged map checksum has changed. Replace the damaged dependency.");
                // The prepared map must satisfy the objective and give the player tribe a living
                // start.
                var live = CustomCampaignFile.PrepareMissionMap(mission);
                CampaignObjectives.ValidateMap(mission, live);
                if (!MapPlayability.LivingTribes(live.ToMap()).Contains(mission.PlayerTribe))
                    throw new InvalidDataException("Choose a player tribe with a living start.");
                // DependencyError is cleared on success and set to the message on failure, so each
                // check replaces the previous result.
                mission.DependencyError = "";
            }
            catch (Exception exception) when (IsDependencyReadError(exception))
            {
                issues.Add(new CampaignIssue(mission, exception.Message));
                mission.DependencyError = exception.Message;
            }
        }
        return [.. issues];
    }
    /// <summary>
    /// Runs the check without being awaited; a dependency read error shows in the status text in
    /// orange.
    /// </summary>
    async void ValidateWorkspace()
    {
        try { await CheckCampaignAsync(); }
        catch (Exception exception) when (IsDependencyReadError(exception))
        {
            _campaignStatus.Text = exception.Message;
            _campaignStatus.Foreground = System.Windows.Media.Brushes.Orange;
        }
    }
}
