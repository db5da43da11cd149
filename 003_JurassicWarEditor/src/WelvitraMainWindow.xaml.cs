/*
 * Builds the main editor window in code: the named controls are fields created inline, and
 * InitializeComponent gives them captions and combo items, hooks them to their handlers, registers
 * a few names and nests them into the final layout. Four static helpers keep this construction to
 * expressions. MenuCommand and CommandButton make a captioned control that already has its click
 * handler. HookToggle sends both check states to one handler. WithChildren fills a panel and
 * returns it, so containers can be built inside their parent's argument list.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core;
using System.ComponentModel;
using Microsoft.Win32;
using System.Drawing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SkiaSharp;
using JurassicWar.Render;
using WinForms = System.Windows.Forms;
namespace JurassicWar.Editor;
public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Holds seven top menus, each added with an underscore header, so WPF gives it an Alt access
    /// key: "_File" opens with Alt+F.
    /// </summary>
    internal Menu MainMenu = new();
    internal MenuItem RecentDocumentsMenu = new();
    internal MenuItem SaveAsMenuItem = new();
    internal MenuItem FocusMapMenu = new();
    internal MenuItem AssetsMenu = new();
    internal MenuItem InspectorMenu = new();
    internal MenuItem ShowPassabilityMenu = new();
    internal MenuItem ShowEventZonesMenu = new();
    internal Border DocumentHeader = new();
    internal Button HeaderWorldSetupButton = new();
    internal Button HeaderNewMapButton = new();
    internal Button HeaderOpenButton = new();
    internal TextBlock DocumentTitle = new();
    internal TextBlock DocumentSubtitle = new();
    internal WrapPanel MapEditingToolbar = new();
    internal Button UndoButton = new();
    internal Button RedoButton = new();
    internal Button InspectToolButton = new();
    /// <summary>
    /// Gets two handlers. A click runs PlaceSelectedLibraryAsset_Click, and the check change that
    /// follows runs EditModeToggle_Changed.
    /// </summary>
    internal ToggleButton EditModeToggle = new();
    internal ToggleButton EditTilesToggle = new();
    internal ToggleButton StartToolToggle = new();
    internal ToggleButton HandToolToggle = new();
    internal TextBlock ZoomPercent = new();
    // The old toolbar's slider: a horizontal WrapPanel gives a Slider no width of its own.
    internal Slider ZoomSlider = new() { Width = 84, Minimum = 0.25, Maximum = 4, Value = 1 };
    internal ToggleButton FocusMapToggle = new();
    internal TextBlock SourceLabel = new();
    /// <summary>
    /// Unlike the other combos, it holds ComboBoxItem objects, so SelectedItem is a ComboBoxItem
    /// whose Content is "Campaign", "Demo" or "Multiplayer", not a string.
    /// </summary>
    internal ComboBox MapSourceSelect = new();
    internal TextBlock SourceMapLabel = new();
    internal ComboBox MapSelect = new();
    internal Button HeaderCheckButton = new();
    internal Button HeaderPlaytestButton = new();
    internal Button SaveMapButton = new();
    internal Border SelectionWorkflowStrip = new();
    internal WrapPanel CompactDockTabs = new();
    internal TextBlock ToolContextHint = new();
    internal WrapPanel SelectionActionsPanel = new();
    internal TextBlock SelectionContextText = new();
    internal Button SelectionPasteButton = new();
    internal Button SelectionArrangeButton = new();
    internal Button SelectionTribeButton = new();
    internal Button SelectionPresetButton = new();
    internal Border ClipboardPlacementNotice = new();
    internal TextBlock StudioStatus = new();
    internal TextBlock WorkspaceServiceBadge = new();
    internal TextBlock CapacityStatusText = new();
    internal Grid MapWorkspace = new();
    /// <summary>
    /// This is column 0 of MapWorkspace. StartToolsPanel and AssetSidebar both stay in it because
    /// neither sets a column, and AssetSidebar is added later, so it draws above StartToolsPanel.
    /// The splitters sit in auto columns 1 and 3, and the viewport fills star column 2.
    /// </summary>
    // A star column reads Value 1, which UpdateMapDockLayout would keep as a 1-pixel panel.
    internal ColumnDefinition AssetColumn = new() { Width = new GridLength(300) };
    internal ColumnDefinition InspectorColumn = new();
    internal ScrollViewer StartToolsPanel = new();
    internal DockPanel AssetSidebar = new();
    internal WrapPanel AssetToolContext = new();
    internal ToggleButton AssetBrushToggle = new();
    internal ToggleButton EraserToggle = new();
    internal ToggleButton AssetSelectionToolToggle = new();
    internal ComboBox AssetSelectionFilterSelect = new();
    internal WrapPanel TileToolContext = new();
    internal ToggleButton TileBrushToggle = new();
    internal ToggleButton TileSelectionToolToggle = new();
    internal ToggleButton TerrainShapeToggle = new();
    /// <summary>
    /// Holds boxed ints 1 to 5, so SelectedItem is an int; index 0 starts the brush at size 1.
    /// </summary>
    internal ComboBox RawBrushSizeSelect = new();
    internal ComboBox TerrainPasteModeSelect = new();
    internal TextBox AssetSearch = new();
    internal ComboBox AssetCategoryFilter = new();
    internal ComboBox AssetTribeFilter = new();
    internal TextBlock AssetResultCount = new();
    internal ComboBox AssetScopeFilter = new();
    internal ComboBox TerrainFamilyFilter = new();
    /// <summary>
    /// System.Drawing is imported too, and it also defines Image, so the WPF control type must be
    /// spelled out in full.
    /// </summary>
    internal System.Windows.Controls.Image ActiveAssetImage = new();
    internal TextBlock ActiveAssetName = new();
    internal TextBlock ActiveAssetDetail = new();
    internal WrapPanel AssetPreviewActions = new();
    internal Button FavoriteAssetButton = new();
    internal Button FindAssetButton = new();
    /// <summary>
    /// Each entry is drawn by a DataTemplate parsed from a XAML string in InitializeComponent.
    /// Items must expose Tooltip, Image and Name properties, or those bindings show nothing.
    /// </summary>
    internal ListBox AssetGallery = new();
    internal TextBlock AssetEmptyText = new();
    internal Border MapViewportBorder = new();
    internal ScrollViewer MapScroll = new();
    /// <summary>
    /// The one map layer left hit-testable, so every press, move and release over the map reaches
    /// it, whichever layer is drawn on top.
    /// </summary>
    internal RegionImage MapImage = new();
    /// <summary>
    /// Used as the LayoutTransform of the grid that stacks every map layer. The layers therefore
    /// scale together, and the scroll extent follows the zoom: at scale 2 a 1000-pixel map needs
    /// 2000 pixels of scrolling.
    /// </summary>
    internal ScaleTransform MapScale = new();
    internal RegionImage MapOverlayImage = new();
    internal RegionImage MapUnitsImage = new();
    internal System.Windows.Shapes.Rectangle TimePreviewTint = new();
    internal RegionImage MapDiagnosticsImage = new();
    internal Canvas TriggerBoxCanvas = new();
    internal Canvas TileSelectionCanvas = new();
    /// <summary>
    /// Like the other five outline marks, it has a 2-pixel stroke and starts Collapsed; it shows
    /// only once code makes it visible.
    /// </summary>
    internal System.Windows.Shapes.Rectangle TileDragRect = new();
    internal Canvas AssetSelectionCanvas = new();
    internal System.Windows.Shapes.Rectangle AssetDragRect = new();
    internal Canvas HoverCanvas = new();
    internal System.Windows.Shapes.Rectangle HoverTileRect = new();
    internal Canvas SelectionCanvas = new();
    internal System.Windows.Shapes.Rectangle SelectedEntityRect = new();
    internal Canvas CameraCanvas = new();
    internal System.Windows.Shapes.Rectangle CameraViewRect = new();
    internal System.Windows.Shapes.Rectangle CameraCenterRect = new();
    internal Border InspectorSidebar = new();
    internal TextBlock InspectorEmptyState = new();
    internal TextBlock InspectorError = new();
    internal TextBlock InspectorDraftState = new();
    internal Button DiscardSelectedButton = new();
    internal Button ApplySelectedButton = new();
    internal StackPanel SelectedEntityContent = new();
    internal System.Windows.Controls.Image SelIcon = new();
    internal TextBlock SelName = new();
    internal TextBlock SelLocation = new();
    internal ComboBox SelectedAssetChoice = new();
    internal StackPanel BuilderJobPanel = new();
    /// <summary>
    /// Shares BuilderJobPanel with _builderJobHint, which stays readable while this combo is
    /// disabled.
    /// </summary>
    internal ComboBox BuilderJobChoice = new();
    // Each inspector box is named by its tooltip (the names ValidateInspectorDraft reports);
    // InitializeInspectorFields166 adds its range.
    internal TextBox SelHPa = new() { ToolTip = "Current health" };
    internal TextBox SelHP = new() { ToolTip = "Maximum health" };
    internal TextBox SelOP = new() { ToolTip = "Attack" };
    internal TextBox SelDP = new() { ToolTip = "Defense" };
    /// <summary>
    /// Two equal star columns: SelMPa stays in column 0 and SelMP is moved to column 1, so the two
    /// magic boxes share one row.
    /// </summary>
    internal Grid MagicStatsRow = new();
    internal TextBox SelMPa = new() { ToolTip = "Magic" };
    internal TextBox SelMP = new() { ToolTip = "Maximum magic" };
    internal TextBox SelFood = new() { ToolTip = "Food" };
    internal StackPanel EquipmentSummaryPanel = new();
    internal Button EquippedWeaponButton = new();
    internal System.Windows.Controls.Image EquippedWeaponImage = new();
    internal TextBlock EquippedWeaponText = new();
    internal Button EquippedShieldButton = new();
    internal System.Windows.Controls.Image EquippedShieldImage = new();
    internal TextBlock EquippedShieldText = new();
    internal TextBlock InventoryHeading = new();
    internal ItemsControl InventoryIcons = new();
    internal TextBlock EmptyInventoryText = new();
    /// <summary>
    /// Its content is SelCarryingEditorPanel with fourteen combos: equipped weapon and shield, then
    /// three slots each for weapons, shields, consumables and items.
    /// </summary>
    internal Expander LoadoutExpander = new();
    internal StackPanel SelCarryingEditorPanel = new();
    internal ComboBox SelEquippedWeapon = new();
    internal ComboBox SelEquippedShield = new();
    internal ComboBox SelWeaponSlot1 = new();
    internal ComboBox SelWeaponSlot2 = new();
    internal ComboBox SelWeaponSlot3 = new();
    internal ComboBox SelShieldSlot1 = new();
    internal ComboBox SelShieldSlot2 = new();
    internal ComboBox SelShieldSlot3 = new();
    internal ComboBox SelConsumableSlot1 = new();
    internal ComboBox SelConsumableSlot2 = new();
    internal ComboBox SelConsumableSlot3 = new();
    internal ComboBox SelItemSlot1 = new();
    internal ComboBox SelItemSlot2 = new();
    internal ComboBox SelItemSlot3 = new();
    internal TextBox SelTileX = new();
    internal TextBox SelTileY = new();
    internal TextBox SelIdBox = new() { ToolTip = "Entity class" };
    internal TextBox SelTribeOBox = new() { ToolTip = "Tribe" };
    internal TextBox SelTribeBox = new() { ToolTip = "Controller" };
    internal TextBox SelXBox = new() { ToolTip = "X position" };
    internal TextBox SelYBox = new() { ToolTip = "Y position" };
    internal TextBox SelBi = new() { ToolTip = "Blocking value" };
    internal TextBlock SelMo = new();
    internal TextBox SelVP = new() { ToolTip = "Vision" };
    internal StackPanel SelAbilitiesPanel = new();
    internal TextBox SelAbilityMask = new();
    internal TextBlock SelAbilitySummary = new();
    internal TextBlock SelInventoryRuleSummary = new();
    internal StackPanel SelObKnownPanel = new();
    internal Button OpenObInspectorButton = new();
    internal Button ClearBiButton = new();
    internal Button ClearMoButton = new();
    internal StackPanel SelCarryingSummaryPanel = new();
    internal TextBlock SelWeapons = new();
    internal TextBlock SelShields = new();
    internal TextBlock SelConsumables = new();
    internal TextBlock SelItems = new();
    /// <summary>
    /// Sits in MapWorkspace column 2 with the viewport. Its panel holds the layer toggles, palette
    /// and tileset pickers, the render button and PropText.
    /// </summary>
    internal Popup ViewerOptionsPopup = new();
    internal TextBlock MapOverviewText = new();
    internal CheckBox HdArtToggle = new();
    internal CheckBox UnitSpritesToggle = new();
    /// <summary>
    /// Set to true before HookToggle runs, so UnitsToggle_Changed and its two siblings do not fire
    /// while the window is built.
    /// </summary>
    internal CheckBox UnitsToggle = new();
    internal CheckBox TreesToggle = new();
    internal CheckBox ItemsToggle = new();
    internal ToggleButton IntegrityOverlayToggle = new();
    internal ToggleButton FootprintOverlayToggle = new();
    internal ToggleButton CameraViewToggle = new();
    internal CheckBox BiDebugToggle = new();
    internal CheckBox MoDebugToggle = new();
    internal ToggleButton ReachabilityOverlayToggle = new();
    internal ComboBox PalSelect = new();
    internal ComboBox TilesetSelect = new();
    internal Button RenderButton = new();
    internal TextBox PropText = new();
    /// <summary>
    /// Both splitters get a width of 5 because their auto columns give them no size of their own.
    /// </summary>
    internal GridSplitter AssetSplitter = new();
    internal GridSplitter InspectorSplitter = new();
    internal Border WelcomePanel = new();
    internal TextBox RecentWorldSearch = new();
    internal TextBlock RecentWorldEmpty = new();
    internal WrapPanel RecentDocumentsPanel = new();
    internal TextBlock WorkspaceServiceStatus = new();
    internal TextBlock GameCompatibilityStatus = new();
    /// <summary>
    /// Last child of the root content grid, after MapWorkspace and WelcomePanel, so when visible it
    /// draws above both.
    /// </summary>
    internal ContentControl CampaignWorkspace = new();

    /// <summary>
    /// Wires handlers first, then assembles panels from the inside out, so each container is
    /// complete before it joins its parent. The window gets its own NameScope, so FindName on these
    /// names resolves only after this runs. The root DockPanel docks the menu, document header and
    /// workflow strip at the top and the status bar at the bottom. Its last child fills the rest: a
    /// grid where later children draw over earlier ones.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        SaveAsMenuItem.Click += SaveWorkspaceAs_Click;
        FocusMapMenu.Click += FocusMap_Click;
        AssetsMenu.Click += ToggleAssets_Click;
        InspectorMenu.Click += ToggleInspector_Click;
        ShowPassabilityMenu.Click += ShowPassability_Click;
        ShowEventZonesMenu.Click += ShowEventZones_Click;
        RecentDocumentsMenu.Header = "Recent documents";
        SaveAsMenuItem.Header = "Save as…";
        FocusMapMenu.Header = "Focus on map";
        AssetsMenu.Header = "Assets panel";
        InspectorMenu.Header = "Inspector panel";
        // Their handlers read the state the click has just toggled.
        AssetsMenu.IsCheckable = true;
        InspectorMenu.IsCheckable = true;
        ShowPassabilityMenu.Header = "Show passability";
        ShowPassabilityMenu.IsCheckable = true;
        ShowEventZonesMenu.Header = "Show event zones";
        ShowEventZonesMenu.IsCheckable = true;
        // Each job sits under the top menu it belongs to; the map features (MainWindow.MapFeatureMenus166.cs) and the
        // localisation find these menus by their headers.
        foreach (var (header, items) in new (string, Control[])[]
        {
            ("_File", new Control[]
            {
                MenuCommand("Open…", OpenContentFile_Click),
                MenuCommand("New map…", NewCustomMap_Click),
                MenuCommand("Open map…", OpenCustomMap_Click),
                MenuCommand("Open campaign…", OpenCampaign_Click),
                RecentDocumentsMenu,
                MenuCommand("Recover document…", RecoverDocument_Click),
                new Separator(),
                MenuCommand("Import game map…", ImportGameMap_Click),
                MenuCommand("Import savegame map…", OpenSavegameMap_Click),
                new Separator(),
                MenuCommand("Save", SaveWorkspace_Click),
                SaveAsMenuItem,
                MenuCommand("Install in game", InstallDocument_Click),
                MenuCommand("Export shareable ZIP…", ExportDocument_Click),
                MenuCommand("Test in game", TestDocument_Click),
                MenuCommand("Playtest inside editor…", PlaytestDocument_Click),
                new Separator(),
                MenuCommand("Game asset folder…", GameFolder_Click),
                MenuCommand("Preferences…", Preferences_Click),
                MenuCommand("File associations…", FileAssociations_Click),
                new Separator(),
                MenuCommand("Exit", Exit_Click),
            }),
            ("_Edit", new Control[]
            {
                MenuCommand("Undo", UndoWorkspace_Click),
                MenuCommand("Redo", RedoWorkspace_Click),
                new Separator(),
                MenuCommand("Copy", CopyMap_Click),
                MenuCommand("Cut", CutMap_Click),
                MenuCommand("Paste", PasteMap_Click),
                MenuCommand("Duplicate", DuplicateMap_Click),
                new Separator(),
                MenuCommand("Search the map…", OpenMapSearch_Click),
                MenuCommand("Bulk tools…", OpenBulkTools_Click),
                MenuCommand("Stamp library…", OpenStampLibrary_Click),
                MenuCommand("Compare history…", OpenHistoryCompare_Click),
            }),
            ("_Map", new Control[]
            {
                MenuCommand("World setup…", WorldSetup_Click),
                MenuCommand("Map workspace", MapWorkspace_Click),
                MenuCommand("Map details…", MapDetails_Click),
                MenuCommand("Resize map…", ResizeMap_Click),
                new Separator(),
                MenuCommand("Asset Pack Studio…", OpenAssetPackStudio_Click),
                MenuCommand("Map asset packs…", MapAssetPacks_Click),
                MenuCommand("Spell Studio…", OpenSpellStudio_Click),
                MenuCommand("Tribe Studio…", OpenTribeStudio_Click),
                MenuCommand("Unit creator…", OpenUnitCreator_Click),
                new Separator(),
                MenuCommand("Starting positions", StartTool_Click),
                MenuCommand("Trigger boxes and events…", TriggerBoxes_Click),
                MenuCommand("Diplomacy…", Diplomacy_Click),
                MenuCommand("Playable starts…", PlayableStarts_Click),
                MenuCommand("Check map…", ValidateCurrentMap_Click),
            }),
            ("_Campaign", new Control[]
            {
                MenuCommand("Campaign guide…", CampaignGuide_Click),
                MenuCommand("New campaign…", NewCampaign_Click),
                MenuCommand("Open campaign…", OpenCampaign_Click),
                MenuCommand("Campaign Studio", CampaignStudio_Click),
                MenuCommand("Save campaign", SaveCampaign_Click),
                MenuCommand("Install campaign in game", InstallCampaign_Click),
            }),
            ("_View", new Control[]
            {
                MenuCommand("View options…", ViewDrawer_Click),
                MenuCommand("Fit map to window", FitButton_Click),
                MenuCommand("Focus on selection", FocusSelection_Click),
                MenuCommand("Actual size", ActualSize_Click),
                FocusMapMenu,
                AssetsMenu,
                InspectorMenu,
                MenuCommand("Minimap", MinimapPreview_Click),
                MenuCommand("Night preview", TimePreview_Click),
                ShowPassabilityMenu,
                MenuCommand("Walkable rock list…", WalkableRockList_Click),
                ShowEventZonesMenu,
            }),
            ("_Tools", new Control[]
            {
                MenuCommand("Diagnostics…", DiagnosticsHub_Click),
                MenuCommand("Hex viewer…", OpenHexViewer_Click),
                MenuCommand("GI summary…", OpenGiSummary_Click),
                MenuCommand("Object inspector…", OpenObInspector_Click),
                MenuCommand("Event diagnostics…", OpenEventDiagnostics_Click),
                MenuCommand("Dump GI…", DumpGi_Click),
                MenuCommand("Dump armories…", DumpArmories_Click),
                MenuCommand("Clear active effects", ClearActiveEffects_Click),
                new Separator(),
                MenuCommand("Reference library…", ReferenceHub_Click),
                MenuCommand("Combat Studio…", OpenCombatSimulator_Click),
                MenuCommand("Original menu art…", OpenMainMenu_Click),
                MenuCommand("Sounds…", OpenSounds_Click),
            }),
            ("_Help", new Control[]
            {
                MenuCommand("Help…", HelpHub_Click),
                MenuCommand("History and recovery…", HistoryRecovery_Click),
                MenuCommand("Creation guides…", CreationGuides_Click),
                MenuCommand("Studio guide…", StudioGuide_Click),
                MenuCommand("Guided tour", GuidedTour_Click),
                MenuCommand("Guides…", OpenGuides_Click),
                new Separator(),
                MenuCommand("About…", OpenAbout_Click),
            }),
        })
        {
            var top = new MenuItem { Header = header };
            foreach (var item in items) top.Items.Add(item);
            MainMenu.Items.Add(top);
        }

        foreach (var (control, caption) in new (ContentControl, string)[]
        {
            (HeaderWorldSetupButton, "World setup"), (HeaderNewMapButton, "New map"), (HeaderOpenButton, "Open"),
            (UndoButton, "Undo"), (RedoButton, "Redo"), (InspectToolButton, "Select"), (EditModeToggle, "Place"),
            (EditTilesToggle, "Terrain"), (StartToolToggle, "Starts"), (HandToolToggle, "Hand"), (FocusMapToggle, "Focus"),
            (HeaderCheckButton, "Check"), (HeaderPlaytestButton, "Playtest"), (SaveMapButton, "Save"),
            (SelectionPasteButton, "Paste"), (SelectionArrangeButton, "Arrange"), (SelectionTribeButton, "Tribe"), (SelectionPresetButton, "Preset"),
            (AssetBrushToggle, "Brush"), (EraserToggle, "Eraser"), (AssetSelectionToolToggle, "Select area"),
            (TileBrushToggle, "Paint"), (TileSelectionToolToggle, "Select area"), (TerrainShapeToggle, "Shape"),
            (FavoriteAssetButton, "Favourite"), (FindAssetButton, "Find on map"),
            (DiscardSelectedButton, "Discard"), (ApplySelectedButton, "Apply"),
            (OpenObInspectorButton, "Object record…"), (ClearBiButton, "Clear BI"), (ClearMoButton, "Clear MO"),
            (HdArtToggle, "HD art"), (UnitSpritesToggle, "Unit sprites"), (UnitsToggle, "Units"), (TreesToggle, "Trees"), (ItemsToggle, "Items"),
            (IntegrityOverlayToggle, "Integrity"), (FootprintOverlayToggle, "Footprints"), (CameraViewToggle, "Camera view"),
            (BiDebugToggle, "BI layer"), (MoDebugToggle, "MO layer"), (ReachabilityOverlayToggle, "Reachability"), (RenderButton, "Render"),
        })
        {
            control.Content = caption;
        }
        SourceLabel.Text = "Source";
        SourceMapLabel.Text = "Map";
        foreach (var source in new[] { "Campaign", "Demo", "Multiplayer" }) MapSourceSelect.Items.Add(new ComboBoxItem { Content = source });
        // The filter is read by its number and the library category by (int)AssetKind.
        foreach (var filter in Enum.GetValues<AssetSelectionFilter>()) AssetSelectionFilterSelect.Items.Add(filter.ToString());
        AssetSelectionFilterSelect.SelectedIndex = 0;
        foreach (var category in new[] { "Units", "Wildlife", "Buildings", "Scenery", "Items", "Terrain" }) AssetCategoryFilter.Items.Add(category);
        AssetCategoryFilter.SelectedIndex = 0;
        AssetTribeFilter.Items.Add("All tribes");
        // The library holds tribes 0-7, shown as Tribe 1-8 (FilterAssets: index n is tribe n - 1).
        for (var tribe = 1; tribe <= 8; tribe++) AssetTribeFilter.Items.Add($"Tribe {tribe}");
        AssetTribeFilter.SelectedIndex = 0;
        foreach (var scope in new[] { "All assets", "Custom", "Favourites", "Recent" }) AssetScopeFilter.Items.Add(scope);
        AssetScopeFilter.SelectedIndex = 0;
        foreach (var size in new[] { 1, 2, 3, 4, 5 }) RawBrushSizeSelect.Items.Add(size);
        RawBrushSizeSelect.SelectedIndex = 0;
        // Mode 0 clears the trees under pasted or cut terrain, mode 1 keeps what is there.
        foreach (var mode in new[] { "Replace trees", "Keep trees" }) TerrainPasteModeSelect.Items.Add(mode);
        TerrainPasteModeSelect.SelectedIndex = 0;
        // The localisation and the studio find these by name.
        NameScope.SetNameScope(this, new NameScope());
        RegisterName(nameof(MainMenu), MainMenu);
        RegisterName(nameof(InspectorDraftState), InspectorDraftState);
        RegisterName(nameof(SelectionContextText), SelectionContextText);
        // The guided tour's steps name the controls they highlight.
        foreach (var (name, target) in new (string, FrameworkElement)[] { (nameof(DocumentHeader), DocumentHeader), (nameof(MapEditingToolbar), MapEditingToolbar),
            (nameof(AssetSidebar), AssetSidebar), (nameof(MapViewportBorder), MapViewportBorder), (nameof(InspectorSidebar), InspectorSidebar), (nameof(StudioStatus), StudioStatus) })
            RegisterName(name, target);

        HeaderWorldSetupButton.Click += WorldSetup_Click;
        HeaderNewMapButton.Click += NewCustomMap_Click;
        HeaderOpenButton.Click += OpenCustomMap_Click;
        UndoButton.Click += Undo_Click;
        RedoButton.Click += Redo_Click;
        InspectToolButton.Click += InspectTool_Click;
        EditModeToggle.Click += PlaceSelectedLibraryAsset_Click;
        HookToggle(EditModeToggle, EditModeToggle_Changed);
        HookToggle(EditTilesToggle, EditTilesToggle_Changed);
        StartToolToggle.Click += StartTool_Click;
        HookToggle(HandToolToggle, HandTool_Changed);
        ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;
        FocusMapToggle.Click += FocusMap_Click;
        MapSourceSelect.SelectionChanged += MapSourceSelect_SelectionChanged;
        MapSelect.SelectionChanged += MapSelect_SelectionChanged;
        HeaderCheckButton.Click += CheckWorkspace_Click;
        HeaderPlaytestButton.Click += PlaytestMenu_Click;
        SaveMapButton.Click += SaveWorkspace_Click;
        WithChildren(MapEditingToolbar,
            UndoButton, RedoButton, InspectToolButton, EditModeToggle, EditTilesToggle, StartToolToggle, HandToolToggle,
            CommandButton("−", ZoomOut_Click), CommandButton("Fit", FitButton_Click), CommandButton("100%", ActualSize_Click), ZoomPercent,
            CommandButton("+", ZoomIn_Click), ZoomSlider, FocusMapToggle, CommandButton("View options", ViewerOptions_Click));
        DocumentHeader.Child = WithChildren(new StackPanel(),
            WithChildren(new WrapPanel(),
                CommandButton("Map workspace", MapWorkspace_Click), CommandButton("Campaign Studio", CampaignStudio_Click), CommandButton("Create content", CreateContent_Click),
                HeaderWorldSetupButton, CommandButton("Help", HelpHub_Click), HeaderNewMapButton, HeaderOpenButton),
            DocumentTitle,
            DocumentSubtitle,
            MapEditingToolbar,
            WithChildren(new WrapPanel(),
                SourceLabel, MapSourceSelect, SourceMapLabel, MapSelect, HeaderCheckButton, HeaderPlaytestButton, SaveMapButton));

        SelectionPasteButton.Click += SelectionPaste_Click;
        SelectionArrangeButton.Click += SelectionArrange_Click;
        SelectionTribeButton.Click += SelectionTribe_Click;
        SelectionPresetButton.Click += SelectionPreset_Click;
        WithChildren(CompactDockTabs, CommandButton("Library", CompactLibrary_Click), CommandButton("Selection", CompactSelection_Click));
        WithChildren(SelectionActionsPanel,
            SelectionContextText, CommandButton("Copy", SelectionCopy_Click), SelectionPasteButton, CommandButton("Duplicate", SelectionDuplicate_Click),
            CommandButton("Delete", SelectionDelete_Click), CommandButton("Save as stamp", SelectionStamp_Click), SelectionArrangeButton, SelectionTribeButton, SelectionPresetButton);
        ClipboardPlacementNotice.Child = CommandButton("Cancel paste", CancelClipboardPaste_Click);
        SelectionWorkflowStrip.Child = WithChildren(new StackPanel(),
            CompactDockTabs, ToolContextHint, SelectionActionsPanel, ClipboardPlacementNotice);

        // A DockPanel, so the pointer readout (InitializeMapReadout166) can dock into it.
        var statusBar = WithChildren(new DockPanel(),
            StudioStatus, WorkspaceServiceBadge, CapacityStatusText);

        HookToggle(AssetBrushToggle, AssetBrushToggle_Changed);
        HookToggle(EraserToggle, EraserToggle_Changed);
        HookToggle(AssetSelectionToolToggle, AssetSelectionToolToggle_Changed);
        AssetSelectionFilterSelect.SelectionChanged += AssetSelectionFilterSelect_SelectionChanged;
        WithChildren(AssetToolContext,
            AssetBrushToggle, EraserToggle, AssetSelectionToolToggle, AssetSelectionFilterSelect, CommandButton("Unit creator…", OpenUnitCreator_Click));
        TileBrushToggle.Click += TerrainPaintMaterial_Click;
        HookToggle(TileBrushToggle, TileBrushToggle_Changed);
        TileSelectionToolToggle.Click += TerrainSelectArea_Click;
        HookToggle(TileSelectionToolToggle, TileSelectionToolToggle_Changed);
        TerrainShapeToggle.Click += TerrainShapeArea_Click;
        RawBrushSizeSelect.SelectionChanged += RawBrushSize_SelectionChanged;
        TerrainPasteModeSelect.SelectionChanged += TerrainPasteMode_SelectionChanged;
        WithChildren(TileToolContext,
            TileBrushToggle, TileSelectionToolToggle, TerrainShapeToggle, RawBrushSizeSelect, TerrainPasteModeSelect,
            CommandButton("Paint selection", PaintTileSelection_Click), CommandButton("Generate terrain", GenerateSelectedTerrain_Click), CommandButton("Pick terrain", PickTerrain_Click));
        AssetSearch.TextChanged += AssetFilter_Changed;
        AssetCategoryFilter.SelectionChanged += AssetFilter_Changed;
        AssetTribeFilter.SelectionChanged += AssetFilter_Changed;
        AssetScopeFilter.SelectionChanged += AssetFilter_Changed;
        TerrainFamilyFilter.SelectionChanged += AssetFilter_Changed;
        FavoriteAssetButton.Click += FavoriteAsset_Click;
        FindAssetButton.Click += FindAsset_Click;
        WithChildren(AssetPreviewActions, CommandButton("Place", PlaceSelectedLibraryAsset_Click), FavoriteAssetButton, FindAssetButton);
        // Each library entry shows its picture and name; its tooltip says how to place it.
        AssetGallery.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal' ToolTip='{Binding Tooltip}'>"
            + "<Image Source='{Binding Image}' Width='32' Height='32' RenderOptions.BitmapScalingMode='NearestNeighbor'/>"
            + "<TextBlock Text='{Binding Name}' Margin='6,0,0,0' VerticalAlignment='Center'/></StackPanel></DataTemplate>");
        AssetGallery.SelectionChanged += AssetGallery_SelectionChanged;
        AssetGallery.ContextMenuOpening += AssetGallery_ContextMenuOpening;
        var assetHeader = WithChildren(new StackPanel(),
            AssetToolContext, TileToolContext, AssetSearch, CommandButton("Clear", ClearAssetSearch_Click), AssetCategoryFilter, AssetTribeFilter,
            AssetResultCount, AssetScopeFilter, TerrainFamilyFilter, ActiveAssetImage, ActiveAssetName, ActiveAssetDetail, AssetPreviewActions);
        DockPanel.SetDock(assetHeader, Dock.Top);
        WithChildren(AssetSidebar, assetHeader, WithChildren(new Grid(), AssetGallery, AssetEmptyText));

        MapScroll.PreviewMouseMove += MapScroll_PreviewMouseMove;
        // The layers above MapImage only draw, as the old XAML's map overlay did: every press,
        // move and release goes through them to MapImage, where the tools listen.
        foreach (var layer in new UIElement[] { MapOverlayImage, MapUnitsImage, TimePreviewTint, MapDiagnosticsImage,
            TriggerBoxCanvas, TileSelectionCanvas, AssetSelectionCanvas, HoverCanvas, SelectionCanvas, CameraCanvas })
            layer.IsHitTestVisible = false;
        // The drag, hover, selection and camera marks are outlines, hidden until the code places them.
        foreach (var (mark, stroke) in new (System.Windows.Shapes.Rectangle, System.Windows.Media.Brush)[]
        {
            (TileDragRect, System.Windows.Media.Brushes.DeepSkyBlue), (AssetDragRect, System.Windows.Media.Brushes.MediumSeaGreen),
            (HoverTileRect, System.Windows.Media.Brushes.White), (SelectedEntityRect, System.Windows.Media.Brushes.Gold),
            (CameraViewRect, System.Windows.Media.Brushes.White), (CameraCenterRect, System.Windows.Media.Brushes.Orange),
        })
        {
            mark.Stroke = stroke;
            mark.StrokeThickness = 2;
            mark.Visibility = Visibility.Collapsed;
        }
        MapScroll.Content = WithChildren(new Grid { LayoutTransform = MapScale },
            MapImage,
            MapOverlayImage,
            MapUnitsImage,
            TimePreviewTint,
            MapDiagnosticsImage,
            TriggerBoxCanvas,
            WithChildren(TileSelectionCanvas, TileDragRect),
            WithChildren(AssetSelectionCanvas, AssetDragRect),
            WithChildren(HoverCanvas, HoverTileRect),
            WithChildren(SelectionCanvas, SelectedEntityRect),
            WithChildren(CameraCanvas, CameraViewRect, CameraCenterRect));
        MapViewportBorder.Child = MapScroll;

        DiscardSelectedButton.Click += DiscardInspectorDraft_Click;
        ApplySelectedButton.Click += ApplySelectedEntity_Click;
        EquippedWeaponButton.Click += EquippedWeapon_Click;
        EquippedWeaponButton.Content = WithChildren(new StackPanel { Orientation = Orientation.Horizontal }, EquippedWeaponImage, EquippedWeaponText);
        EquippedShieldButton.Click += EquippedShield_Click;
        EquippedShieldButton.Content = WithChildren(new StackPanel { Orientation = Orientation.Horizontal }, EquippedShieldImage, EquippedShieldText);
        SelTileX.TextChanged += SelTileX_TextChanged;
        SelTileY.TextChanged += SelTileY_TextChanged;
        // The inspector's button opens the selected object's record; Tools > Object inspector lists them all.
        OpenObInspectorButton.Click += (_, _) => OpenSelectedSupportRecord();
        ClearBiButton.Click += ClearBiAtUnit_Click;
        ClearMoButton.Click += ClearMoAtUnit_Click;
        MagicStatsRow.ColumnDefinitions.Add(new ColumnDefinition());
        MagicStatsRow.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(SelMP, 1);
        WithChildren(MagicStatsRow, SelMPa, SelMP);
        // The hint says why the combo is locked; a disabled combo shows no tooltip.
        WithChildren(BuilderJobPanel, BuilderJobChoice, _builderJobHint);
        WithChildren(EquipmentSummaryPanel,
            EquippedWeaponButton, EquippedShieldButton, InventoryHeading, InventoryIcons, EmptyInventoryText);
        LoadoutExpander.Content = WithChildren(SelCarryingEditorPanel,
            SelEquippedWeapon, SelEquippedShield,
            SelWeaponSlot1, SelWeaponSlot2, SelWeaponSlot3,
            SelShieldSlot1, SelShieldSlot2, SelShieldSlot3,
            SelConsumableSlot1, SelConsumableSlot2, SelConsumableSlot3,
            SelItemSlot1, SelItemSlot2, SelItemSlot3);
        WithChildren(SelAbilitiesPanel, SelAbilityMask, CommandButton("Recompute", RecomputeAbilityMask_Click), SelAbilitySummary);
        WithChildren(SelCarryingSummaryPanel, SelWeapons, SelShields, SelConsumables, SelItems);
        WithChildren(SelectedEntityContent,
            SelIcon, SelName, SelLocation, CommandButton("Use this asset", ApplyAssetChoice_Click), SelectedAssetChoice, BuilderJobPanel,
            SelHPa, SelHP, SelOP, SelDP, MagicStatsRow, SelFood, EquipmentSummaryPanel, LoadoutExpander,
            SelTileX, SelTileY, SelIdBox, SelTribeOBox, SelTribeBox, SelXBox, SelYBox, SelBi, SelMo, SelVP,
            // RebuildObKnownRows empties SelObKnownPanel for each selection, so the record and clear
            // buttons sit in their own row above it.
            SelAbilitiesPanel, SelInventoryRuleSummary, WithChildren(new WrapPanel(), OpenObInspectorButton, ClearBiButton, ClearMoButton),
            SelObKnownPanel, SelCarryingSummaryPanel);
        InspectorSidebar.Child = WithChildren(new StackPanel(),
            CommandButton("Inspector", InspectorPanel_Click), InspectorEmptyState, InspectorError, InspectorDraftState,
            DiscardSelectedButton, ApplySelectedButton, SelectedEntityContent);

        HookToggle(HdArtToggle, HdArtToggle_Changed);
        HookToggle(UnitSpritesToggle, UnitSpritesToggle_Changed);
        // Units, trees and items are drawn from the start, so their boxes start checked.
        UnitsToggle.IsChecked = TreesToggle.IsChecked = ItemsToggle.IsChecked = true;
        HookToggle(UnitsToggle, UnitsToggle_Changed);
        HookToggle(TreesToggle, TreesToggle_Changed);
        HookToggle(ItemsToggle, ItemsToggle_Changed);
        HookToggle(IntegrityOverlayToggle, AdvancedOverlayToggle_Changed);
        HookToggle(FootprintOverlayToggle, AdvancedOverlayToggle_Changed);
        HookToggle(CameraViewToggle, CameraViewToggle_Changed);
        HookToggle(BiDebugToggle, BiDebugToggle_Changed);
        HookToggle(MoDebugToggle, MoDebugToggle_Changed);
        HookToggle(ReachabilityOverlayToggle, AdvancedOverlayToggle_Changed);
        PalSelect.SelectionChanged += PalSelect_SelectionChanged;
        TilesetSelect.SelectionChanged += TilesetSelect_SelectionChanged;
        RenderButton.Click += Render_Click;
        ViewerOptionsPopup.Child = WithChildren(new StackPanel(),
            CommandButton("Assets panel", AssetsPanel_Click), CommandButton("Inspector", InspectorPanel_Click), CommandButton("Minimap", MinimapPreview_Click),
            MapOverviewText, HdArtToggle, UnitSpritesToggle, UnitsToggle, TreesToggle, ItemsToggle,
            IntegrityOverlayToggle, FootprintOverlayToggle, CameraViewToggle, BiDebugToggle, MoDebugToggle, ReachabilityOverlayToggle,
            PalSelect, TilesetSelect, RenderButton, PropText);

        MapWorkspace.ColumnDefinitions.Add(AssetColumn);
        MapWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MapWorkspace.ColumnDefinitions.Add(new ColumnDefinition());
        MapWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MapWorkspace.ColumnDefinitions.Add(InspectorColumn);
        Grid.SetColumn(MapViewportBorder, 2);
        Grid.SetColumn(InspectorSidebar, 4);
        Grid.SetColumn(ViewerOptionsPopup, 2);
        Grid.SetColumn(AssetSplitter, 1);
        Grid.SetColumn(InspectorSplitter, 3);
        // In their auto columns the splitters would measure 0 wide and could not be dragged.
        AssetSplitter.Width = InspectorSplitter.Width = 5;
        WithChildren(MapWorkspace,
            StartToolsPanel, AssetSidebar, MapViewportBorder, InspectorSidebar, ViewerOptionsPopup, AssetSplitter, InspectorSplitter);

        RecentWorldSearch.TextChanged += RecentSearch_Changed;
        WelcomePanel.Child = WithChildren(new StackPanel(),
            RecentWorldSearch,
            CommandButton("Refresh", RefreshRecentWorlds_Click),
            RecentWorldEmpty,
            RecentDocumentsPanel,
            CommandButton("New map…", NewCustomMap_Click),
            CommandButton("Create content", CreateContent_Click),
            CommandButton("Open…", OpenContentFile_Click),
            CommandButton("Campaign Studio", CampaignStudio_Click),
            CommandButton("Help", HelpHub_Click),
            CommandButton("Import game map…", ImportGameMap_Click),
            CommandButton("Creation guides", CreationGuides_Click),
            CommandButton("Campaign guide", CampaignGuide_Click),
            CommandButton("Game folder…", GameFolder_Click),
            WorkspaceServiceStatus,
            GameCompatibilityStatus);

        DockPanel.SetDock(MainMenu, Dock.Top);
        DockPanel.SetDock(DocumentHeader, Dock.Top);
        DockPanel.SetDock(SelectionWorkflowStrip, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        Content = WithChildren(new DockPanel(),
            MainMenu, DocumentHeader, SelectionWorkflowStrip, statusBar,
            WithChildren(new Grid(), MapWorkspace, WelcomePanel, CampaignWorkspace));
    }

    /// <summary>
    /// Returns a menu item already wired to its click handler; callers add it to a top menu.
    /// </summary>
    private static MenuItem MenuCommand(string header, RoutedEventHandler click)
    {
        var item = new MenuItem { Header = header };
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Creates a new button for each call. A caption used in two places, such as "Help", gives two
    /// separate buttons with the same handler.
    /// </summary>
    private static Button CommandButton(string content, RoutedEventHandler click)
    {
        var button = new Button { Content = content };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Both Checked and Unchecked go to the same handler, so it must read IsChecked to learn which
    /// way the toggle moved.
    /// </summary>
    private static void HookToggle(ToggleButton toggle, RoutedEventHandler changed)
    {
        toggle.Checked += changed;
        toggle.Unchecked += changed;
    }

    /// <summary>
    /// Returns the panel it was given, typed as T, so calls can nest. Children are added in
    /// argument order, which in a Grid sets the drawing order. WPF throws if a child already has a
    /// parent, so each control can go through here only once.
    /// </summary>
    private static T WithChildren<T>(T panel, params UIElement[] children) where T : Panel
    {
        // Order matters: in MapScroll's grid, MapImage is added first, so every later layer draws
        // above it.
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }
}
