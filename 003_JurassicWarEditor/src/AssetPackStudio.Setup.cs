/*
 * Builds the asset studio window and sets it up for either full pack editing or, when attached to
 * a mission, sound editing only. The constructor stores its arguments, creates every control into
 * fields, and only then calls BuildStudioLayout, whose builders place those same field controls
 * into the toolbar, asset list and tabs. After the layout exists it attaches the change handlers,
 * starts the preview timer and runs the initialisation calls in a fixed order. The sounds-only
 * flag decides the pack version, the window title, whether the asset list shows, which tabs are
 * visible and which tab opens first.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using MediaBrush = System.Windows.Media.Brush;
using Image = System.Windows.Controls.Image;

namespace JurassicWar.Editor;

// The constructor: it creates the controls the other parts keep in readonly fields, lays out the
// tabs their builders fill, and wires the handlers of AssetPackStudio.ArtworkDragAndHandlers.cs.
public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// The six stat names, in order; BuildPropertiesTab passes each label's index to
    /// WorkflowStatField, and _stats and _statSources are built from this array, so position i
    /// names box i and its source note.
    /// </summary>
    private static readonly string[] StatLabels = ["HP", "Initial MP", "Max MP", "Attack", "Defence", "Vision"];

    public AssetPackStudio(PwarPalette palette, TrsSheet retail, string exePath, Action<string>? use, bool attachedToMission)
    {
        _palette = palette;
        _retail = retail;
        _use = use;
        // A mission-attached studio runs sounds-only; this one flag later sets the pack version,
        // the title, the hidden asset list and the visible tabs.
        _soundsOnly = attachedToMission;
        _studioExePath = exePath;
        _retailSoundBankPath = GameFile("_PWAR06.TRW");
        // The combat tables are read from the verified PWAR.EXE; an unverified one throws here.
        _catalog = new CombatCatalog(exePath);
        // The starting pack version depends only on the mode: 3 when sounds-only, 1 otherwise.
        _pack = new() { Version = _soundsOnly ? 3 : 1 };

        // Caches, history and timers.
        _assetImages = new();
        _assetImageOrder = new();
        _guideSnapshots = new();
        _payloadHashes = new();
        _sidebarCache = new();
        _assetUndo = new();
        _assetRedo = new();
        _assetRecoveryWriteGate = new();
        _workflowSelectionActions = new();
        // CreateDirectory does nothing if the folder already exists, and it must run before a
        // draft path inside it is used.
        Directory.CreateDirectory(AssetRecoveryDirectory);
        // The "N" format writes the GUID as 32 hex digits with no hyphens, so each studio window
        // gets its own draft file rather than sharing one.
        _assetRecoveryPath = Path.Combine(AssetRecoveryDirectory, $"{Guid.NewGuid():N}.jwdraft");
        // The recovery timer is only configured here with a five-second interval; it is not
        // started in this constructor.
        _assetRecoveryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _assetAudio = new MediaPlayer();
        // The audio timer is likewise only configured here, with a 200 ms interval, and is not
        // started.
        _audioTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // One preview tick is one game tick of 55 ms.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Fix166Events.TickMilliseconds) };
        // StartNew starts the preview clock at once, so elapsed preview time counts from window
        // creation.
        _previewClock = Stopwatch.StartNew();
        _artworkZoom = 1;

        // Pack and asset properties.
        _packName = new TextBox();
        _author = new TextBox();
        _description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48 };
        _name = new TextBox();
        // nameof yields just the last identifier, "Name", so the list shows each item's Name
        // property.
        _assets = new ListBox { DisplayMemberPath = nameof(CustomAssetPack.Definition.Name), MinWidth = 200 };
        _template = new ComboBox { DisplayMemberPath = nameof(CombatCatalog.Unit.Name) };
        _produces = new ComboBox { DisplayMemberPath = nameof(ProductChoice.Name) };
        _cost = new TextBox { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        _producedCost = new TextBox { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        _carriedFood = new TextBox { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        // The labelled Field panel around the carried-food box is kept in its own field, and
        // BuildPropertiesTab adds that panel, not the bare box, to the production section.
        _carriedFoodPanel = Field("Carried food (blank inherits)", _carriedFood);
        _statLimitsNote = Note();
        _iconPreview = new Image { Width = 64, Height = 64, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        // Nearest-neighbour scaling keeps pixel artwork hard-edged when Uniform stretch enlarges
        // it into the 64×64 preview.
        RenderOptions.SetBitmapScalingMode(_iconPreview, BitmapScalingMode.NearestNeighbor);
        _replace = new CheckBox { Content = "Replace the original family" };
        _passive = new CheckBox { Content = "Passive (never attacks)" };
        // Select creates one box per stat label; each call makes a separate box because an element
        // can have only one parent.
        _stats = StatLabels.Select(_ => new TextBox { Width = 70, HorizontalAlignment = HorizontalAlignment.Left }).ToArray();
        _statSources = StatLabels.Select(_ => Note()).ToArray();
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 4, 10, 6) };
        _templateInfo = Note();
        _readiness = Note();
        // The scope choices are listed as plain strings, so code reading this box goes by the
        // selected index or text.
        _assetScope = new ComboBox { ItemsSource = new[] { "New independent asset", "Replace original family" } };
        _scopeImpact = Note();
        _workflowState = Note();
        _workflowProblem = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _workflowTemplate = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _costSource = Note();
        _producedCostSource = Note();
        _recipeSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _combatSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _recipeIcon = new Image { Width = 40, Height = 40, Margin = new Thickness(0, 0, 8, 0) };
        _workflowProduction = new Expander { Header = "Production & food", IsExpanded = true };
        _casterSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _casterMagicAction = new Button { Content = "Edit tribe magic…", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 5, 10, 5), HorizontalAlignment = HorizontalAlignment.Left };
        // Trained families have three levels (CustomAssetPack.TrainingLevels).
        _tierCosts = Enumerable.Range(0, 3).Select(_ => new TextBox { Width = 90 }).ToArray();
        _producedTierCosts = Enumerable.Range(0, 3).Select(_ => new TextBox { Width = 90 }).ToArray();
        _tierHints = Enumerable.Range(0, 3).Select(_ => new TextBlock()).ToArray();
        _producedTierHints = Enumerable.Range(0, 3).Select(_ => new TextBlock()).ToArray();
        _tierPanel = new StackPanel();
        _producedTierPanel = new StackPanel();
        _tierNote = Note();
        _assetSearch = new TextBox { ToolTip = "Search assets by name or family", Margin = new Thickness(0, 0, 0, 6) };

        // Artwork.
        _exportHd082 = new CheckBox { Content = "HD export (4x)" };
        _previewMode = new ComboBox { ItemsSource = new[] { "Pose loop", "All poses" }, SelectedIndex = 0, Margin = new Thickness(6, 0, 6, 6) };
        _onion = new CheckBox { Content = "Onion skin" };
        _alignLoop = new CheckBox { Content = "Apply offsets to the whole loop" };
        _previewBackground = new ComboBox { ItemsSource = new[] { "Tile grid", "Transparency", "Plain" }, SelectedIndex = 0 };
        _artworkInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The scrubber starts with a range of 0 to 0 and disabled; snapping with a tick frequency
        // of 1 keeps its value on whole frame positions once the range grows.
        _loopScrub = new Slider { Minimum = 0, Maximum = 0, IsSnapToTickEnabled = true, TickFrequency = 1, IsEnabled = false };
        _artworkViewport = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _collision = new CheckBox { Content = "Show collision" };
        _mirror = new CheckBox { Content = "Mirrored" };
        // The zoom choices run Fit, 1x, 2x, 4x at indexes 0 to 3, with Fit selected at start.
        _previewZoom = new ComboBox { ItemsSource = new[] { "Fit", "1x", "2x", "4x" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 6, 6) };
        _poseGroup = new ComboBox { Margin = new Thickness(0, 0, 6, 6) };
        _footprintInfo = Note();
        _frames = new ListBox { Height = 104 };
        _preview = new Image { Stretch = Stretch.None };
        _pivotX = new TextBox { Width = 50 };
        _pivotY = new TextBox { Width = 50 };
        _flipX = new TextBox { Width = 50 };
        _flipY = new TextBox { Width = 50 };
        _play = new CheckBox { Margin = new Thickness(0, 4, 6, 6) };
        _gamePhase = new CheckBox { Content = GamePhaseLabel, Margin = new Thickness(0, 4, 6, 6) };
        _showMirrorAxis = new CheckBox { Content = MirrorAxisLabel, ToolTip = MirrorRuleTip };
        _linkMirrorAlignment = new CheckBox { Content = "Move the mirrored offsets with the normal ones", IsChecked = true };
        _poseInheritance = Note();
        _hdInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _removeHd = new Button { Content = "Remove HD", Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5) };
        _hdSideClassic = new Image { MaxWidth = 100, MaxHeight = 100 };
        _hdSideHd = new Image { MaxWidth = 100, MaxHeight = 100 };
        // Only the classic side gets nearest-neighbour scaling; the HD image keeps WPF's default
        // smooth scaling.
        RenderOptions.SetBitmapScalingMode(_hdSideClassic, BitmapScalingMode.NearestNeighbor);
        // The horizontal panel shows the classic image on the left and the HD image on the right,
        // in the order they are added.
        _hdSide = new StackPanel { Orientation = Orientation.Horizontal };
        _hdSide.Children.Add(_hdSideClassic);
        _hdSide.Children.Add(_hdSideHd);
        // The cancel button starts collapsed, so it takes no layout space until made visible.
        _imageImportCancel = new Button { Content = "Cancel image import", Visibility = Visibility.Collapsed, Margin = new Thickness(12, 6, 12, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // The sheet-import cell size starts at 32 by 32, held as text in the boxes.
        _cellWidth = new TextBox { Width = 50, Text = "32" };
        _cellHeight = new TextBox { Width = 50, Text = "32" };
        _animationTicks = new TextBox { Width = 50 };
        _loopPhase = new ComboBox { ItemsSource = LoopPhaseItems, SelectedIndex = 0 };
        _loopOnce = new CheckBox { Content = LoopOnceLabel, ToolTip = LoopOnceTip };
        _hdShadow = new CheckBox { Content = HdShadowLabel, ToolTip = HdShadowTip };
        _leanCharge = new CheckBox { Content = LeanChargeLabel, ToolTip = LeanChargeTip };
        _recolourRegister = new CheckBox { Content = RecolourRegisterLabel };
        _hdTribe = new ComboBox { ItemsSource = HdTribeLabels, SelectedIndex = 0, Margin = new Thickness(0, 0, 6, 6) };
        _hdMirrored = new CheckBox { Content = "Mirrored", Margin = new Thickness(0, 4, 6, 6) };
        _hdDensity2 = new CheckBox { Content = "HD density 2", Margin = new Thickness(0, 4, 6, 6) };
        _hdGround = new CheckBox { Content = "On ground", Margin = new Thickness(0, 4, 6, 6) };
        // Margin and spacing both start at "0" and share one tooltip.
        _sheetMargin = new TextBox { Width = 50, Text = "0", ToolTip = SheetMarginTip };
        _sheetSpacing = new TextBox { Width = 50, Text = "0", ToolTip = SheetMarginTip };
        // Skipping empty cells is on by default.
        _sheetSkipEmpty = new CheckBox { Content = "Skip empty cells", IsChecked = true };
        _sheetRows = new CheckBox { Content = "One row per pose", ToolTip = SheetRowsTip };
        _sheetPreview = new Image { MaxHeight = 200, Stretch = Stretch.Uniform };
        _sheetInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // Matchups.
        _matchups = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        _matchupContext = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        _matchupHelp = Note();
        _matchupExample = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        _matchupSearch = new TextBox();
        // The filter has five choices, with "All families" at index 0 selected at start.
        _matchupFilter = new ComboBox { ItemsSource = new[] { "All families", "Units", "Wildlife", "Buildings", "Changed" }, SelectedIndex = 0, MinWidth = 120 };

        // Sounds.
        _sounds = new ListBox();
        _soundSearch = new TextBox();
        _allSoundSlots = new CheckBox { Content = "All sound slots", Margin = new Thickness(10, 22, 0, 0) };
        _soundContext = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        _soundExplanation = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _soundAssignment = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _soundPlaybackStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // ClipToBounds keeps anything drawn on the 90-pixel waveform canvas from painting outside
        // it.
        _soundWave = new Canvas { Height = 90, Background = new SolidColorBrush(Color.FromRgb(21, 28, 21)), ClipToBounds = true };
        // The seek bar starts disabled over a 0 to 1 range.
        _soundSeek = new Slider { Minimum = 0, Maximum = 1, IsEnabled = false };
        // The playback volume uses a 0 to 1 scale, the range MediaPlayer.Volume takes, starting at
        // 0.7.
        _soundVolume = new Slider { Minimum = 0, Maximum = 1, Value = 0.7, Width = 160 };
        _ambientInterval = new TextBox { Width = 70, HorizontalAlignment = HorizontalAlignment.Left };
        // The ambient volume uses a 0 to 100 scale instead, starting at 60, so it is not
        // interchangeable with the playback volume slider.
        _ambientVolume = new Slider { Minimum = 0, Maximum = 100, Value = 60, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        _ambientControls = new StackPanel();
        _ambientSummary = Note();
        _audioImportButton = new Button { Content = "Import sound…", Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5) };
        _audioImportCancel = new Button { Content = "Cancel import", Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5) };
        _audioBatchImportButton = new Button { Content = "Import selection voices…", Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5) };
        _soundSlot = new ComboBox();
        // New sounds default to being private to the selected asset.
        _soundForAsset = new CheckBox { Content = "Private to this asset", IsChecked = true };
        _soundScope = new ComboBox();
        _soundScopeSummary = Note();
        _fadeIn = new TextBox { Width = 60, Text = "0" };
        _fadeOut = new TextBox { Width = 60, Text = "0" };
        _trimLong = new CheckBox { Content = "Trim sounds longer than the game plays" };
        _dither = new CheckBox { Content = "Dither 16-bit WAV to 8-bit" };
        // The waveform zoom runs from 1 to 64; both wave sliders share one tooltip.
        _waveZoom = new Slider { Minimum = 1, Maximum = 64, Value = 1, Width = 160, ToolTip = WaveZoomTip };
        _waveStart = new Slider { Minimum = 0, Maximum = 1, Value = 0, Width = 160, ToolTip = WaveZoomTip };

        // Terrain tiles.
        _tileSet = new ComboBox { ItemsSource = Enumerable.Range(1, 7).Select(i => $"Terrain set {i}").ToArray(), SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 6) };
        _tileCustomOnly = new CheckBox { Content = "Changed tiles only", Margin = new Thickness(0, 0, 0, 6) };
        _tileList = new ListBox();
        _tileView = new Image();
        _tileInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _tileCount = Note();
        _tilePreview3 = new Image { Width = 192, Height = 192, HorizontalAlignment = HorizontalAlignment.Left };
        _tilePreviewMap = new Image { Width = 192, Height = 192, HorizontalAlignment = HorizontalAlignment.Left };
        _tilePreviewMapInfo = Note();
        _tilePaletteGrid = new UniformGrid();
        _tileHdView = new CheckBox { Content = "HD view", Margin = new Thickness(0, 0, 0, 6) };

        // Interface skin.
        _uiTarget = new ComboBox
        {
            ItemsSource = Enumerable.Range(1, CustomAssetPack.InterfaceFrame.Tribes).Select(t => $"Sidebar · tribe {t}")
                .Concat(new[] { "Production icons", "Cursors", "Menu pictures" }).ToArray(),
            SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 6)
        };
        _uiCustomOnly = new CheckBox { Content = "Changed only", Margin = new Thickness(0, 0, 0, 6) };
        _uiList = new ListBox();
        _uiView = new Image();
        _uiInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _uiCount = Note();
        // The hotspot marker ignores hit testing, so mouse input passes through it to the image
        // below.
        _uiHotspotMark = new Canvas { IsHitTestVisible = false };
        _uiPaletteGrid = new UniformGrid();
        _uiHdView = new CheckBox { Content = "HD view", Margin = new Thickness(0, 0, 0, 6) };
        _uiSidebar = new Image { Stretch = Stretch.None };
        _uiSidebarHd = new CheckBox { Content = "HD (4x)" };
        _uiSidebarTitle = new TextBlock { Text = "Sidebar preview", FontWeight = FontWeights.SemiBold };
        _uiSidebarResources = new CheckBox { Content = "Resources panel" };
        _uiSidebarExtras = new Image { Stretch = Stretch.None };

        // The tab control must exist before BuildStudioLayout runs, because AddTab adds each tab
        // to it.
        _guideTabs = new TabControl();
        Title = _soundsOnly ? "Campaign Sound Studio" : "Unit & World Creation Studio";
        // The default size is 1320×860 and the window cannot shrink below 980×640.
        Width = 1320; Height = 860; MinWidth = 980; MinHeight = 640;
        // CenterOwner centres the window over its Owner when one is set.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The layout is built only after all controls above exist, because its builders place
        // those field controls into panels.
        Content = BuildStudioLayout();

        // The handlers of AssetPackStudio.ArtworkDragAndHandlers.cs.
        _assets.SelectionChanged += AssetSelectionChanged;
        _frames.SelectionChanged += ArtworkPoseSelectionChanged;
        _template.SelectionChanged += TemplateSelectionChanged;
        _produces.SelectionChanged += PropertySelectionChanged;
        // One handler serves thirteen boxes: the seven pack and asset text boxes and the six stat
        // boxes.
        foreach (var box in new[] { _packName, _author, _description, _name, _cost, _producedCost, _carriedFood }.Concat(_stats))
            box.TextChanged += PropertyTextChanged;
        // Replace changes which family sounds and matchups apply; passive changes the selection voices.
        _replace.Checked += AssetRuleChecked;
        _replace.Unchecked += AssetRuleUnchecked;
        // Passive toggles go to the sound handlers, not the rule handlers used by Replace.
        _passive.Checked += SoundOptionChecked;
        _passive.Unchecked += SoundOptionUnchecked;
        _timer.Tick += PreviewTick;
        // Closing is raised first and can cancel the close; Closed is raised only after the window
        // has closed.
        Closed += StudioClosed;
        Closing += AssetStudioClosing;
        // The preview timer starts here, so PreviewTick runs from the moment the window is built.
        _timer.Start();

        // These calls run after the layout and the handlers are in place, so any control change
        // they make raises the handlers wired above.
        TrackAmbienceDrafts();
        TrackArtworkDrafts();
        InitializeAssetClipboard();
        Bind();
        InitializeWorkflow();
        InitializeAssetRecovery();
        UpdateSoundScopeControls();
        UpdateAssetStudioTitle();
    }

    /// <summary>
    /// Each call returns a new muted-style text block; TryFindResource returns null when the
    /// resource is missing, and "as" gives null when it is not a brush, so both cases, like a
    /// missing Application, fall back to gray.
    /// </summary>
    private static TextBlock Note() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Application.Current?.TryFindResource("StudioMuted") as MediaBrush ?? Brushes.Gray,
        Margin = new Thickness(0, 2, 0, 4)
    };

    /// <summary>Toolbar, asset list, the tabs and the status line.</summary>
    private UIElement BuildStudioLayout()
    {
        // DockPanel docks children in the order they are added, and its last child fills the
        // remaining space; adding the tab control last makes it fill what the toolbar, footer and
        // asset list leave.
        var root = new DockPanel();
        var bar = new WrapPanel { Margin = new Thickness(10, 8, 10, 4) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        BuildWorkflowToolbar(bar);
        AddButton(bar, "Keep draft", KeepWorkflowDraftRequested);
        // The creation-guide button and the BuildFix166Tools toolbar items are added only in full
        // mode.
        if (!_soundsOnly)
        {
            AddButton(bar, "Creation guides…", RequestCreationGuides);
            BuildFix166Tools(bar);
        }
        // The footer stacks the workflow problem text above the general status line.
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Children.Add(_workflowProblem);
        footer.Children.Add(_status);
        root.Children.Add(footer);

        // The asset list; sounds-only studios edit map-wide sounds and have none.
        var left = new DockPanel { Margin = new Thickness(10, 0, 8, 0), Width = 230 };
        // The action buttons are docked to the bottom and added before the list, so they keep
        // their place under it.
        var leftActions = new WrapPanel();
        DockPanel.SetDock(leftActions, Dock.Bottom);
        left.Children.Add(leftActions);
        AddButton(leftActions, "New asset…", ChooseWorkflowAssetPrimary);
        AddButton(leftActions, "Add scenery", AddScenery);
        AddButton(leftActions, "Duplicate", DuplicateAsset);
        AddButton(leftActions, "Copy", CopySelectedAsset);
        AddButton(leftActions, "Paste", PasteSelectedAsset);
        AddWorkflowSelectionAction(leftActions, "Delete", DeleteSelectedAsset);
        left.Children.Add(_assets);
        BuildAssetSearch(left);
        DockPanel.SetDock(left, Dock.Left);
        // The asset list is still built and added when sounds-only; it is only collapsed, so the
        // code that uses _assets keeps working.
        if (_soundsOnly) left.Visibility = Visibility.Collapsed;
        root.Children.Add(left);

        // Tab order is fixed: the guide and the sound override select tabs 0-3 by index.
        AddTab("Properties", BuildPropertiesTab(), !_soundsOnly);
        var artwork = new DockPanel();
        var hdView = BuildHdViewOptions();
        DockPanel.SetDock(hdView, Dock.Top);
        // BuildHdViewOptions returns a UIElement, and Margin exists only on FrameworkElement, so
        // the margin is set only when the pattern match succeeds.
        if (hdView is FrameworkElement hdViewElement) hdViewElement.Margin = new Thickness(12, 8, 12, 0);
        artwork.Children.Add(hdView);
        artwork.Children.Add(BuildAnimationTab());
        AddTab("Artwork", artwork, !_soundsOnly);
        AddTab("Strengths", BuildMatchupTab(), !_soundsOnly);
        AddTab("Sounds", BuildSoundTab(), true);
        // The tab content is stored in _tilesTab as it is passed to AddTab, and _uiTab is stored
        // the same way.
        AddTab("Terrain tiles", _tilesTab = BuildTilesTab(), !_soundsOnly);
        AddTab("Interface", _uiTab = BuildInterfaceTab(), !_soundsOnly);
        // Index 3 is Sounds, the fourth tab added; in sounds-only mode the other tabs are
        // collapsed, so this selects the one visible tab.
        if (_soundsOnly) _guideTabs.SelectedIndex = 3;
        root.Children.Add(_guideTabs);
        return root;
    }

    /// <summary>
    /// Hidden tabs are collapsed, not left out, so every tab keeps its index whatever the mode.
    /// </summary>
    private void AddTab(string header, UIElement content, bool visible) =>
        _guideTabs.Items.Add(new TabItem { Header = header, Content = content, Visibility = visible ? Visibility.Visible : Visibility.Collapsed });

    /// <summary>The pack details and the selected asset's family, stats, prices, icon and rules.</summary>
    private UIElement BuildPropertiesTab()
    {
        var page = new StackPanel { Margin = new Thickness(14) };
        var details = new StackPanel();
        details.Children.Add(Field("Pack name", _packName));
        details.Children.Add(Field("Author", _author));
        details.Children.Add(Field("Description", _description));
        // The pack-details expander is kept in a field, with name, author and description inside
        // it.
        _guidePackDetails = new Expander { Header = "Pack details", Content = details, Margin = new Thickness(0, 0, 0, 10) };
        page.Children.Add(_guidePackDetails);
        var empty = BuildWorkflowEmptyPrompt();
        // The empty prompt is cast directly, so BuildWorkflowEmptyPrompt must return a
        // FrameworkElement; any other element throws InvalidCastException here.
        _workflowEmptyPrompt = (FrameworkElement)empty;
        page.Children.Add(empty);

        // Both the empty prompt and the asset form go on the page, and each is kept in a field.
        var form = new StackPanel();
        _workflowAssetForm = form;
        page.Children.Add(form);
        form.Children.Add(Field("Asset name", _name));
        form.Children.Add(BuildWorkflowScope());
        form.Children.Add(BuildWorkflowTemplate());
        form.Children.Add(_templateInfo);
        var actions = new WrapPanel();
        _workflowAssetActions = actions;
        form.Children.Add(actions);
        AddButton(actions, "Import icon…", ImportIcon);
        AddButton(actions, "Clear icon", ClearSelectedIcon);
        AddButton(actions, "Tribe recolour…", OpenRecolour);
        form.Children.Add(_iconPreview);

        var stats = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        _workflowStatsPanel = stats;
        stats.Children.Add(new TextBlock { Text = "Base stats", FontWeight = FontWeights.Bold });
        var statRow = new WrapPanel();
        // The loop index is passed along with the label, so field i corresponds to StatLabels[i].
        for (int i = 0; i < StatLabels.Length; i++) statRow.Children.Add(WorkflowStatField(StatLabels[i], i));
        stats.Children.Add(statRow);
        stats.Children.Add(_statLimitsNote);
        AddButton(stats, "Original stats", ResetOriginalStats);
        form.Children.Add(stats);

        var production = new StackPanel();
        production.Children.Add(WorkflowCostField("Build / recruit food", _cost, _costSource, SelectedOriginalWorkflowCost));
        // The trainer's recruit cost passes a provider that returns null, so this field has no
        // original cost, unlike the build cost, which uses SelectedOriginalWorkflowCost.
        production.Children.Add(WorkflowCostField("Trainer's recruit food", _producedCost, _producedCostSource, () => null));
        production.Children.Add(Field("Custom output", _produces));
        production.Children.Add(BuildWorkflowRecipe());
        // BuildTierCosts takes the production panel and adds its rows itself, so they appear after
        // the recipe and before carried food.
        BuildTierCosts(production);
        production.Children.Add(_carriedFoodPanel);
        // The production section goes into the expander created earlier in the constructor, which
        // starts expanded.
        _workflowProduction.Content = production;
        form.Children.Add(_workflowProduction);
        form.Children.Add(_passive);
        form.Children.Add(BuildWorkflowCombat());
        form.Children.Add(BuildWorkflowCasterAbilities());
        form.Children.Add(_readiness);
        // The page is wrapped in a vertical scroller that shows its bar only when the form is
        // taller than the tab.
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
