using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>The workspace's layout, and the document identity, evaluation and guide members the other parts use.</summary>
internal sealed partial class CustomCampaignWindow : UserControl
{
    // Stored Mission.Fog values, in the order of FogLabels.
    private static readonly string[] FogValues = ["Player", "Classic", "Modern"];
    private static readonly string[] DifficultyLabels = ["Level 0", "Level 1", "Level 2", "Level 3", "Level 4", "Level 5"];
    private static readonly string[] ConstructionGoalLabels = ["Construction goal 1", "Construction goal 2", "Construction goal 3",
        "Construction goal 4", "Construction goal 5", "Construction goal 6", "Construction goal 7", "Construction goal 8"];

    /// <summary>Opens the campaign guide; the host sets it.</summary>
    public Action? GuideRequested { get; set; }
    /// <summary>Opens a mission's working map (path) at a guide tool ("terrain", "starts", "events", "spells", "diplomacy").</summary>
    public Action<string, string>? GuideMapRequested { get; set; }
    /// <summary>Starts a new map for a mission the author has not made yet.</summary>
    public Action? GuideNewMapRequested { get; set; }

    public CustomCampaignWindow()
    {
        static TextBlock Note() => new() { Opacity = .82, TextWrapping = TextWrapping.Wrap };
        static TextBox Box() => new() { MinWidth = 80 };
        var tribes = Enumerable.Range(0, 8).Select(GameNames.GetTribeLabel).ToArray();
        _nextOnWin = new() { ToolTip = BranchTip };
        _nextOnDefeat = new() { ToolTip = BranchTip };
        _carryFood = new() { Content = CarryFoodCaption, ToolTip = CarryFoodTip, Margin = new(0, 10, 0, 0) };
        _pictureLabel = new() { Text = NoBriefingPicture, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
        _missions = new() { MinHeight = 220 };
        _name = Box(); _author = Box();
        _description = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxLength = 2000 };
        _title = new() { MaxLength = 120 };
        _briefing = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180, MaxLength = 2000,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _seconds = Box(); _foodTarget = Box();
        _map = Note();
        _tribe = new() { ItemsSource = tribes };
        _difficulty = new() { ItemsSource = DifficultyLabels };
        _objective = new();
        _details = new();
        _fileToolbar = new() { Margin = new(12, 10, 12, 0) };
        _embeddedCommands = new();
        _overview = new() { Header = "Campaign details", IsExpanded = true, Margin = new(0, 0, 0, 8) };
        _fog = new() { ItemsSource = FogLabels, ToolTip = FogTip };
        _fogNote = Note();
        _targetTribe = new() { ItemsSource = tribes };
        _constructionGoal = new() { ItemsSource = ConstructionGoalLabels };
        _requiredItem = new() { SelectedValuePath = nameof(Choice.Id) };
        _captureTarget = new() { SelectedValuePath = nameof(Choice.Id) };
        _captureSecond = new() { SelectedValuePath = nameof(Choice.Id) };
        _objectiveHint = Note();
        _overrideFood = new() { Content = "Set this mission's starting food", Margin = new(0, 0, 0, 6), VerticalAlignment = VerticalAlignment.Center };
        _showInactiveFood = new() { Content = "Show tribes without a start", Margin = new(0, 4, 0, 6) };
        _foodCardList = new();
        _foodCards = Enumerable.Range(0, 8).Select(_ => new StackPanel { Width = 150, Margin = new(0, 0, 8, 8) }).ToArray();
        _foodBalances = Enumerable.Range(0, 8).Select(_ => new TextBox { Padding = new(6), Margin = new(0, 4, 0, 0) }).ToArray();
        _foodLabels = Enumerable.Range(0, 8).Select(_ => new TextBlock { TextWrapping = TextWrapping.Wrap }).ToArray();
        _resourceHint = Note(); _soundPackInfo = Note();
        _soundAttachmentRequests = new();
        _missionVideoInfo = Note(); _endVideoInfo = Note();
        _videoHdOnly = new() { Content = "HD edition only (no Classic edition)", Margin = new(0, 6, 0, 0) };
        _cancelVideo = new() { Content = "Cancel conversion", Padding = new(12, 7, 12, 7), Margin = new(0, 0, 6, 6), Visibility = Visibility.Collapsed };
        _videoProgress = new() { Height = 6, Maximum = 1, Margin = new(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        _weatherDetails = new(); _weatherActions = new() { Margin = new(14, 6, 14, 8) };
        _weatherFieldRows = new();
        _authoredWeather = Note(); _weatherTimeline = Note(); _weatherHelp = Note();
        _weatherList = new() { DisplayMemberPath = nameof(CustomCampaignFile.WeatherEvent.Name), MinHeight = 70, MaxHeight = 160 };
        _weatherName = new() { MaxLength = 64 }; _weatherSeconds = Box(); _weatherRegion = Box(); _weatherCount = Box();
        _weatherMessage = new() { MaxLength = 80 };
        _weatherActivation = new() { ItemsSource = new[] { "Timer", "Discovery", "BuildingCount" }, SelectedIndex = 0 };
        // Indexed by WeatherEvent.Weather, like the four choice buttons.
        _weatherChoice = new() { ItemsSource = new[] { "World weather cycle", "Sunlight", "Rain", "Storm" }, SelectedIndex = 0 };
        _weatherBuilding = new();
        _briefingDetails = new(); _resourceDetails = new();
        _campaignStatus = Note();
        _emptyCampaign = new() { Text = "No missions yet. Add maps… or drop .jwmap files here to start.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
        _briefingPreview = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
        _missionThumbs = new(StringComparer.OrdinalIgnoreCase);
        _campaignIssues = new() { Visibility = Visibility.Collapsed, MaxHeight = 220, Margin = new(0, 10, 0, 0) };
        Title = "Campaign Studio";

        // File commands; the host window has its own when the workspace is embedded.
        Button(_fileToolbar, "New", New);
        Button(_fileToolbar, "Open…", Open);
        Button(_fileToolbar, "Save", Save);
        Button(_fileToolbar, "Save as…", SaveCopy);
        Button(_fileToolbar, "Undo", Undo);
        Button(_fileToolbar, "Redo", Redo);

        // Mission list.
        var list = new DockPanel { Margin = new(12, 10, 6, 12) };
        var listHeader = new TextBlock { Text = "Missions", FontSize = 19, Margin = new(0, 0, 0, 6) };
        DockPanel.SetDock(listHeader, Dock.Top); list.Children.Add(listHeader);
        var missionActions = new WrapPanel { Margin = new(0, 8, 0, 0) };
        DockPanel.SetDock(missionActions, Dock.Bottom); list.Children.Add(missionActions);
        Button(missionActions, "Add maps…", Add);
        Button(missionActions, "Duplicate", DuplicateMission);
        Button(missionActions, "Remove", Remove);
        Button(missionActions, "↑", Up, "Moves the selected mission earlier (Alt+Up).");
        Button(missionActions, "↓", Down, "Moves the selected mission later (Alt+Down).");
        DockPanel.SetDock(_emptyCampaign, Dock.Top); list.Children.Add(_emptyCampaign);
        list.Children.Add(_missions);
        InitializeMissionCards();
        _missions.SelectionChanged += Select;

        // Campaign details.
        var overview = new StackPanel();
        Field(overview, "Campaign name", _name);
        Field(overview, "Author", _author);
        Field(overview, "Description (shown above every briefing)", _description);
        _overview.Content = overview;

        // The selected mission's map.
        var mapCard = new DockPanel { Margin = new(0, 0, 0, 8) };
        _thumbnail.Margin = new(0, 0, 12, 0);
        DockPanel.SetDock(_thumbnail, Dock.Left); mapCard.Children.Add(_thumbnail);
        var mapText = new StackPanel();
        mapCard.Children.Add(mapText);
        _missionScope.FontSize = 16;
        mapText.Children.Add(_missionScope); mapText.Children.Add(_persistentObjective); mapText.Children.Add(_dependencyChip);
        mapText.Children.Add(_map); mapText.Children.Add(_dependency);
        var mapActions = new WrapPanel { Margin = new(0, 6, 0, 0) };
        mapText.Children.Add(mapActions);
        Button(mapActions, "Edit mission map", EditWorkingCopy);
        Button(mapActions, "Replace / repair map…", Replace);
        _repairMapButton = (Button)mapActions.Children[^1];
        Button(mapActions, "Mission diplomacy…", EditMissionDiplomacy, "Opens the mission map's diplomacy in the map editor.");

        // Mission settings: title, player, difficulty, fog, objective and branching.
        Field(_details, "Mission title", _title);
        Field(_details, "Player tribe", _tribe);
        Field(_details, "Difficulty", _difficulty);
        if (Fix164.Formats164)
        {
            Field(_details, FogCaption, _fog);
            _details.Children.Add(_fogNote);
            _fog.SelectionChanged += (_, _) => { Dirty(); RefreshFogNote(); };
        }
        InitializeObjectiveFields();
        InitializeBranching166(_details);

        // Briefing.
        Field(_briefingDetails, "Briefing", _briefing);
        var briefingActions = new WrapPanel { Margin = new(0, 8, 0, 0) };
        _briefingDetails.Children.Add(briefingActions);
        Button(briefingActions, "Add objective to briefing", InsertObjectiveSummary, "Appends a line naming this mission's objective to the briefing.");
        _briefingDetails.Children.Add(new TextBlock { Text = "Preview", FontWeight = FontWeights.SemiBold, Margin = new(0, 12, 0, 0) });
        _briefingDetails.Children.Add(_briefingPreview);

        InitializeMissionResources();
        InitializeWeatherEvents();

        _campaignTabs = new TabControl();
        _campaignTabs.Items.Add(Page("Mission", _details));
        _campaignTabs.Items.Add(Page("Briefing", _briefingDetails));
        _campaignTabs.Items.Add(Page("Food & sound", _resourceDetails));
        _campaignTabs.Items.Add(WeatherTab());

        // Check, test and deliver.
        var footer = new StackPanel { Margin = new(0, 8, 0, 0) };
        footer.Children.Add(_campaignStatus);
        var commands = new WrapPanel { Margin = new(0, 8, 0, 0) };
        footer.Children.Add(commands);
        Button(commands, "Check campaign", Check, "Checks every mission's map, player start, objective and settings.");
        commands.Children.Add(_cancelCampaignWork);
        _cancelCampaignWork.Padding = new(12, 7, 12, 7); _cancelCampaignWork.Margin = new(0, 0, 6, 6);
        _cancelCampaignWork.Click += (_, _) => CancelCampaignWork();
        _testMissionButton = new Button { Content = "Test mission", Padding = new(12, 7, 12, 7), Margin = new(0, 0, 6, 6),
            ToolTip = "Plays the selected mission inside the editor." };
        _testMissionButton.Click += Test;
        commands.Children.Add(_testMissionButton);
        commands.Children.Add(_embeddedCommands);
        Button(_embeddedCommands, "Save & install", InstallRequest);
        Button(_embeddedCommands, "Export package…", ExportRequest);
        Button(_embeddedCommands, "Campaign guide", Guide, "Walks through making a campaign, step by step.");

        var editor = new DockPanel { Margin = new(6, 10, 12, 12) };
        DockPanel.SetDock(_overview, Dock.Top); editor.Children.Add(_overview);
        DockPanel.SetDock(mapCard, Dock.Top); editor.Children.Add(mapCard);
        DockPanel.SetDock(footer, Dock.Bottom); editor.Children.Add(footer);
        editor.Children.Add(_campaignTabs);

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.Children.Add(list);
        Grid.SetColumn(editor, 1); columns.Children.Add(editor);
        var root = new DockPanel();
        DockPanel.SetDock(_fileToolbar, Dock.Top); root.Children.Add(_fileToolbar);
        root.Children.Add(columns);
        Content = root;

        // Typing is an edit; Dirty ignores changes made while binding.
        foreach (var box in new[] { _name, _author, _description, _title, _briefing, _seconds }) box.TextChanged += Dirty;
        _tribe.SelectionChanged += (_, _) => { Dirty(); if (!_binding) { UpdateFoodControls(); RefreshDependency(); } };
        _difficulty.SelectionChanged += (_, _) => Dirty();
        _objective.SelectionChanged += ObjectiveTypeChanged;
        base.PreviewKeyDown += PreviewKeyDown;
        Unloaded += OnUnloaded;
        Bind();
    }

    private static CustomCampaignFile Untitled() => new() { Name = "Untitled campaign" };

    /// <summary>
    /// Everything an edit can change: the document with its sources and drafts, the selection and the
    /// path. Work that started under one key is dropped when the key has changed since.
    /// </summary>
    private string EvaluationKey() => EvaluationKey(Capture());

    private string EvaluationKey(State state) => JsonSerializer.Serialize(new { Path = _path, State = state });

    /// <summary>A detached copy of the campaign and its drafts that background checks read while the author edits.</summary>
    private CampaignEvaluation CaptureEvaluation()
    {
        var state = Capture();
        var campaign = JsonSerializer.Deserialize<CustomCampaignFile>(state.Json)!;
        // The sources are not part of the JSON; they are copied by position as Restore does.
        for (var i = 0; i < campaign.Missions.Count; i++)
        {
            campaign.Missions[i].SourcePath = state.Sources[i];
            if (campaign.Missions[i].SoundPack is { } pack) pack.SourcePath = state.SoundSources[i];
        }
        var forms = _campaign.Missions.Where(_objectiveDrafts.ContainsKey)
            .ToDictionary(m => m.Id, m => WorldRules.Copy(_objectiveDrafts[m]));
        var problems = _campaign.Missions.Select(m => (m.Id, Problem: ObjectiveDraftProblem(m)))
            .Where(p => p.Problem.Length > 0).ToDictionary(p => p.Id, p => p.Problem);
        return new(campaign, forms, problems, MissionSettingsError, state.Selected, HasChanges, _path, EvaluationKey(state));
    }

    /// <summary>Judges the current campaign on the calling thread.</summary>
    internal CampaignGuideSnapshot GuideSnapshot()
    {
        FollowMovedDocumentFolder();
        CommitFields();
        return EvaluateGuide(CaptureEvaluation(), CancellationToken.None);
    }

    /// <summary>Judges the current campaign off the UI thread; edits made meanwhile are judged next time.</summary>
    internal async Task<CampaignGuideSnapshot> GuideSnapshotAsync(CancellationToken cancellationToken)
    {
        FollowMovedDocumentFolder();
        CommitFields();
        var input = CaptureEvaluation();
        return await Task.Run(() => EvaluateGuide(input, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Records that the campaign at revision was installed or exported to path. A campaign that changed
    /// since the delivery began is not the one delivered, so nothing is recorded. The record goes into
    /// the undo history too, so undoing an edit does not forget the delivery.
    /// </summary>
    private void ApplyGuideDelivery(string path, string kind, string revision, CampaignGuideSnapshot state)
    {
        if (revision.Length == 0 || revision != state.Revision) return;
        var output = (revision, path, kind);
        RecordPreview(_campaign, ref output);
        for (var i = 0; i < _undo.Count; i++) _undo[i] = RecordPreview(_undo[i], ref output);
        for (var i = 0; i < _redo.Count; i++) _redo[i] = RecordPreview(_redo[i], ref output);
        MarkDirty();
    }

    /// <summary>
    /// A mission whose working map already has the planned name: in the campaign's folder, or anywhere
    /// while the campaign has no folder yet.
    /// </summary>
    private static bool IsPlannedWorkingMapName(CustomCampaignFile.Mission mission, string folder, string stem, int suffix)
    {
        var name = stem + (suffix == 1 ? ".jwmap" : " " + suffix + ".jwmap");
        return folder.Length == 0
            ? Path.GetFileName(mission.SourcePath ?? "").Equals(name, StringComparison.OrdinalIgnoreCase)
            : SameFile(mission.SourcePath, Path.Combine(folder, name));
    }

    /// <summary>Remembers the folder of the campaign file, so a rename or move of it while open can be followed.</summary>
    private void RememberDocumentFolder()
    {
        _documentFolder?.Dispose();
        _documentFolder = _path is null ? null : FolderIdentity.Open(Path.GetDirectoryName(Path.GetFullPath(_path))!);
    }

    /// <summary>
    /// When the campaign's folder was renamed or moved while open, the campaign file and every source
    /// inside that folder (working maps, packaged maps, sound packs, films), in the document and in its
    /// history, follow it to the new place.
    /// </summary>
    private void FollowMovedDocumentFolder()
    {
        if (_path is null || _documentFolder is null) return;
        var was = _documentFolder.Path;
        if (_documentFolder.Follow() is not { } now || SameFile(was, now)) return;
        string Follow(string? path)
        {
            if (string.IsNullOrEmpty(path)) return path ?? "";
            var relative = Path.GetRelativePath(was, path);
            return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? path : Path.Combine(now, relative);
        }
        _path = Follow(_path);
        foreach (var mission in _campaign.Missions)
        {
            mission.SourcePath = Follow(mission.SourcePath);
            if (mission.SoundPack is { } pack) pack.SourcePath = Follow(pack.SourcePath);
            if (mission.Video is { } video) { video.SourcePath = Follow(video.SourcePath); video.ClassicSourcePath = Follow(video.ClassicSourcePath); }
        }
        if (_campaign.EndVideo is { } end) { end.SourcePath = Follow(end.SourcePath); end.ClassicSourcePath = Follow(end.ClassicSourcePath); }
        State Moved(State state) => state with
        {
            Sources = state.Sources.Select(Follow).ToArray(),
            SoundSources = state.SoundSources.Select(s => s.Length == 0 ? s : Follow(s)).ToArray()
        };
        for (var i = 0; i < _undo.Count; i++) _undo[i] = Moved(_undo[i]);
        for (var i = 0; i < _redo.Count; i++) _redo[i] = Moved(_redo[i]);
        _map.Text = _selected?.SourcePath ?? _map.Text;
        Title = "Campaign Studio · " + Path.GetFileName(_path) + (_dirty ? " *" : "");
    }

    /// <summary>Weather edits are kept (checked against the prepared map) before the test mission is captured.</summary>
    private Task<bool> CommitAfterWeatherEvaluationAsync() => CommitWeatherFormAsync();

    /// <summary>
    /// One capture list: each target building with its location and controller. A stored target the
    /// loaded map does not have (or not with the same identity) is listed first, so binding keeps it
    /// rather than clearing the mission's target.
    /// </summary>
    private static Choice[] RefreshCaptureList(ComboBox combo, Choice[] buildings, int entity, Guid? identity)
    {
        var items = buildings.Select(b => b with { Name = $"{b.DisplayName} · {b.Location} · {GameNames.GetTribeLabel(b.Controller)}" }).ToList();
        if (entity != 0 && !items.Any(c => c.Id == entity && (identity is null || c.Identity == identity)))
            items.Insert(0, new Choice(entity, $"Target {entity} · not on the loaded map", identity));
        combo.IsEnabled = items.Count > 0;
        return [.. items];
    }

    private void CommitFog164()
    {
        if (!Fix164.Formats164 || _selected is null || _fog.SelectedIndex < 0) return;
        _selected.Fog = FogValues[_fog.SelectedIndex];
    }

    private void BindFog164()
    {
        if (!Fix164.Formats164) return;
        _fog.SelectedIndex = Math.Max(0, Array.IndexOf(FogValues, _selected?.Fog ?? FogValues[0]));
        RefreshFogNote();
    }

    /// <summary>A timed fog reveal in the mission map only ends under Modern fog; the note says so for the other choices.</summary>
    private void RefreshFogNote()
    {
        var timedReveal = _visibleDependency?.Map.Info.Triggers?.Any(t => t.Events.Any(e => e.Kind == "RevealFog" && e.RevealSeconds > 0)) == true;
        _fogNote.Text = !timedReveal ? "" : _fog.SelectedIndex switch { 1 => ClassicRevealHint, 2 => "", _ => PlayerChoiceRevealHint };
        _fogNote.Visibility = _fogNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A history draft after a save renewed the mission identities. Drafts name no mission (a weather
    /// draft names its event, which keeps its identity), so the draft stays as it was; the copy keeps
    /// the renewed history entry from sharing it.
    /// </summary>
    private static T Local167<T>(T draft, Func<Guid, Guid> local) => WorldRules.Copy(draft);
}
