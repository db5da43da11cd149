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
    /// Clicking this toggle flips IsChecked first, which raises EditModeToggle_Changed, and then
    /// raises PlaceSelectedLibraryAsset_Click. Setting IsChecked from code raises only the changed
    /// handler.
    /// </summary>
    internal ToggleButton EditModeToggle = new();
    internal ToggleButton EditTilesToggle = new();
    internal ToggleButton StartToolToggle = new();
    internal ToggleButton HandToolToggle = new();
    internal TextBlock ZoomPercent = new();
    internal Slider ZoomSlider = new();
    internal ToggleButton FocusMapToggle = new();
    internal TextBlock SourceLabel = new();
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
    internal ColumnDefinition AssetColumn = new();
    internal ColumnDefinition InspectorColumn = new();
    internal ScrollViewer StartToolsPanel = new();
    internal DockPanel AssetSidebar = new();
    internal WrapPanel AssetToolContext = new();
    internal ToggleButton AssetBrushToggle = new();
    internal ToggleButton EraserToggle = new();
    internal ToggleButton AssetSelectionToolToggle = new();
    internal ComboBox AssetSelectionFilterSelect = new();
    internal WrapPanel TileToolContext = new();
    /// <summary>
    /// A click runs TileBrushToggle_Changed before TerrainPaintMaterial_Click. Setting IsChecked
    /// from code skips the click handler. TileSelectionToolToggle follows the same pattern.
    /// </summary>
    internal ToggleButton TileBrushToggle = new();
    internal ToggleButton TileSelectionToolToggle = new();
    internal ToggleButton TerrainShapeToggle = new();
    internal ComboBox RawBrushSizeSelect = new();
    internal ComboBox TerrainPasteModeSelect = new();
    internal TextBox AssetSearch = new();
    internal ComboBox AssetCategoryFilter = new();
    internal ComboBox AssetTribeFilter = new();
    internal TextBlock AssetResultCount = new();
    internal ComboBox AssetScopeFilter = new();
    internal ComboBox TerrainFamilyFilter = new();
    internal System.Windows.Controls.Image ActiveAssetImage = new();
    internal TextBlock ActiveAssetName = new();
    internal TextBlock ActiveAssetDetail = new();
    internal WrapPanel AssetPreviewActions = new();
    internal Button FavoriteAssetButton = new();
    internal Button FindAssetButton = new();
    internal ListBox AssetGallery = new();
    internal TextBlock AssetEmptyText = new();
    internal Border MapViewportBorder = new();
    internal ScrollViewer MapScroll = new();
    /// <summary>
    /// This is the bottom layer of the zoomed grid. Each image and canvas added after it in
    /// InitializeComponent draws on top, so the add order sets the stacking: camera rectangles end
    /// up topmost.
    /// </summary>
    internal RegionImage MapImage = new();
    /// <summary>
    /// This is applied as a LayoutTransform on the layer grid, not a RenderTransform. All layers
    /// therefore scale together, and MapScroll's scroll extent grows with zoom. For example, a
    /// scale of 2 doubles the scrollable width.
    /// </summary>
    internal ScaleTransform MapScale = new();
    internal RegionImage MapOverlayImage = new();
    internal RegionImage MapUnitsImage = new();
    /// <summary>
    /// Sits above the map and unit images but below the diagnostics image and the interaction
    /// canvases, so the tint never covers overlays or selection marks.
    /// </summary>
    internal System.Windows.Shapes.Rectangle TimePreviewTint = new();
    internal RegionImage MapDiagnosticsImage = new();
    internal Canvas TriggerBoxCanvas = new();
    internal Canvas TileSelectionCanvas = new();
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
    internal ComboBox BuilderJobChoice = new();
    internal TextBox SelHPa = new();
    internal TextBox SelHP = new();
    internal TextBox SelOP = new();
    internal TextBox SelDP = new();
    /// <summary>
    /// Two equal columns. SelMPa stays in column 0 by default and SelMP is placed in column 1.
    /// </summary>
    internal Grid MagicStatsRow = new();
    internal TextBox SelMPa = new();
    internal TextBox SelMP = new();
    internal TextBox SelFood = new();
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
    /// <summary>
    /// TextChanged fires on every keystroke, so SelTileX_TextChanged can receive partial or
    /// non-numeric text.
    /// </summary>
    internal TextBox SelTileX = new();
    internal TextBox SelTileY = new();
    internal TextBox SelIdBox = new();
    internal TextBox SelTribeOBox = new();
    internal TextBox SelTribeBox = new();
    internal TextBox SelXBox = new();
    internal TextBox SelYBox = new();
    internal TextBox SelBi = new();
    internal TextBlock SelMo = new();
    internal TextBox SelVP = new();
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
    internal Popup ViewerOptionsPopup = new();
    internal TextBlock MapOverviewText = new();
    internal CheckBox HdArtToggle = new();
    internal CheckBox UnitSpritesToggle = new();
    internal CheckBox UnitsToggle = new();
    internal CheckBox TreesToggle = new();
    internal CheckBox ItemsToggle = new();
    /// <summary>
    /// This toggle, FootprintOverlayToggle and ReachabilityOverlayToggle all share
    /// AdvancedOverlayToggle_Changed.
    /// </summary>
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
    internal GridSplitter AssetSplitter = new();
    internal GridSplitter InspectorSplitter = new();
    /// <summary>
    /// MapWorkspace, WelcomePanel and CampaignWorkspace share one grid cell in add order.
    /// CampaignWorkspace is added last, so it draws over the other two.
    /// </summary>
    internal Border WelcomePanel = new();
    internal TextBox RecentWorldSearch = new();
    internal TextBlock RecentWorldEmpty = new();
    internal WrapPanel RecentDocumentsPanel = new();
    internal TextBlock WorkspaceServiceStatus = new();
    internal TextBlock GameCompatibilityStatus = new();
    internal ContentControl CampaignWorkspace = new();

    /// <summary>
    /// Builds the whole window tree in code and wires every handler. Child order is significant: a
    /// Grid stacks later children on top, and a DockPanel gives the last child the space left over.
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
        foreach (var item in new[]
        {
            MenuCommand(OpenContentFile_Click),
            MenuCommand(NewCustomMap_Click),
            MenuCommand(OpenCustomMap_Click),
            MenuCommand(OpenCampaign_Click),
            RecentDocumentsMenu,
            MenuCommand(RecoverDocument_Click),
            MenuCommand(ImportGameMap_Click),
            MenuCommand(OpenSavegameMap_Click),
            MenuCommand(SaveWorkspace_Click),
            SaveAsMenuItem,
            MenuCommand(InstallDocument_Click),
            MenuCommand(ExportDocument_Click),
            MenuCommand(TestDocument_Click),
            MenuCommand(PlaytestDocument_Click),
            MenuCommand(GameFolder_Click),
            MenuCommand(Preferences_Click),
            MenuCommand(FileAssociations_Click),
            MenuCommand(Exit_Click),
            MenuCommand(UndoWorkspace_Click),
            MenuCommand(RedoWorkspace_Click),
            MenuCommand(CopyMap_Click),
            MenuCommand(CutMap_Click),
            MenuCommand(PasteMap_Click),
            MenuCommand(DuplicateMap_Click),
            MenuCommand(OpenMapSearch_Click),
            MenuCommand(OpenBulkTools_Click),
            MenuCommand(OpenStampLibrary_Click),
            MenuCommand(OpenHistoryCompare_Click),
            MenuCommand(WorldSetup_Click),
            MenuCommand(MapWorkspace_Click),
            MenuCommand(MapDetails_Click),
            MenuCommand(ResizeMap_Click),
            MenuCommand(OpenAssetPackStudio_Click),
            MenuCommand(MapAssetPacks_Click),
            MenuCommand(OpenSpellStudio_Click),
            MenuCommand(OpenTribeStudio_Click),
            MenuCommand(OpenUnitCreator_Click),
            MenuCommand(StartTool_Click),
            MenuCommand(TriggerBoxes_Click),
            MenuCommand(Diplomacy_Click),
            MenuCommand(PlayableStarts_Click),
            MenuCommand(ValidateCurrentMap_Click),
            MenuCommand(CampaignGuide_Click),
            MenuCommand(NewCampaign_Click),
            MenuCommand(OpenCampaign_Click),
            MenuCommand(CampaignStudio_Click),
            MenuCommand(SaveCampaign_Click),
            MenuCommand(InstallCampaign_Click),
            MenuCommand(ViewDrawer_Click),
            MenuCommand(FitButton_Click),
            MenuCommand(FocusSelection_Click),
            MenuCommand(ActualSize_Click),
            FocusMapMenu,
            AssetsMenu,
            InspectorMenu,
            MenuCommand(MinimapPreview_Click),
            MenuCommand(TimePreview_Click),
            ShowPassabilityMenu,
            MenuCommand(WalkableRockList_Click),
            ShowEventZonesMenu,
            MenuCommand(DiagnosticsHub_Click),
            MenuCommand(OpenHexViewer_Click),
            MenuCommand(OpenGiSummary_Click),
            MenuCommand(OpenObInspector_Click),
            MenuCommand(OpenEventDiagnostics_Click),
            MenuCommand(DumpGi_Click),
            MenuCommand(DumpArmories_Click),
            MenuCommand(ClearActiveEffects_Click),
            MenuCommand(ReferenceHub_Click),
            MenuCommand(OpenCombatSimulator_Click),
            MenuCommand(OpenMainMenu_Click),
            MenuCommand(OpenSounds_Click),
            MenuCommand(HelpHub_Click),
            MenuCommand(HistoryRecovery_Click),
            MenuCommand(CreationGuides_Click),
            MenuCommand(StudioGuide_Click),
            MenuCommand(GuidedTour_Click),
            MenuCommand(OpenGuides_Click),
            MenuCommand(OpenAbout_Click),
        })
        {
            MainMenu.Items.Add(item);
        }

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
            CommandButton(ZoomOut_Click), CommandButton(FitButton_Click), CommandButton(ActualSize_Click), ZoomPercent,
            CommandButton(ZoomIn_Click), ZoomSlider, FocusMapToggle, CommandButton(ViewDrawer_Click));
        DocumentHeader.Child = WithChildren(new StackPanel(),
            WithChildren(new WrapPanel(),
                CommandButton(MapWorkspace_Click), CommandButton(CampaignStudio_Click), CommandButton(CreateContent_Click),
                HeaderWorldSetupButton, CommandButton(HelpHub_Click), HeaderNewMapButton, HeaderOpenButton),
            DocumentTitle,
            DocumentSubtitle,
            MapEditingToolbar,
            WithChildren(new WrapPanel(),
                SourceLabel, MapSourceSelect, SourceMapLabel, MapSelect, HeaderCheckButton, HeaderPlaytestButton, SaveMapButton));

        SelectionPasteButton.Click += SelectionPaste_Click;
        SelectionArrangeButton.Click += SelectionArrange_Click;
        SelectionTribeButton.Click += SelectionTribe_Click;
        SelectionPresetButton.Click += SelectionPreset_Click;
        WithChildren(CompactDockTabs, CommandButton(CompactLibrary_Click), CommandButton(CompactSelection_Click));
        WithChildren(SelectionActionsPanel,
            SelectionContextText, CommandButton(SelectionCopy_Click), SelectionPasteButton, CommandButton(SelectionDuplicate_Click),
            CommandButton(SelectionDelete_Click), CommandButton(SelectionStamp_Click), SelectionArrangeButton, SelectionTribeButton, SelectionPresetButton);
        ClipboardPlacementNotice.Child = CommandButton(CancelClipboardPaste_Click);
        SelectionWorkflowStrip.Child = WithChildren(new StackPanel(),
            CompactDockTabs, ToolContextHint, SelectionActionsPanel, ClipboardPlacementNotice);

        var statusBar = WithChildren(new StackPanel { Orientation = Orientation.Horizontal },
            StudioStatus, WorkspaceServiceBadge, CapacityStatusText);

        HookToggle(AssetBrushToggle, AssetBrushToggle_Changed);
        HookToggle(EraserToggle, EraserToggle_Changed);
        HookToggle(AssetSelectionToolToggle, AssetSelectionToolToggle_Changed);
        AssetSelectionFilterSelect.SelectionChanged += AssetSelectionFilterSelect_SelectionChanged;
        WithChildren(AssetToolContext,
            AssetBrushToggle, EraserToggle, AssetSelectionToolToggle, AssetSelectionFilterSelect, CommandButton(OpenUnitCreator_Click));
        TileBrushToggle.Click += TerrainPaintMaterial_Click;
        HookToggle(TileBrushToggle, TileBrushToggle_Changed);
        TileSelectionToolToggle.Click += TerrainSelectArea_Click;
        HookToggle(TileSelectionToolToggle, TileSelectionToolToggle_Changed);
        TerrainShapeToggle.Click += TerrainShapeArea_Click;
        RawBrushSizeSelect.SelectionChanged += RawBrushSize_SelectionChanged;
        TerrainPasteModeSelect.SelectionChanged += TerrainPasteMode_SelectionChanged;
        WithChildren(TileToolContext,
            TileBrushToggle, TileSelectionToolToggle, TerrainShapeToggle, RawBrushSizeSelect, TerrainPasteModeSelect,
            CommandButton(PaintTileSelection_Click), CommandButton(GenerateSelectedTerrain_Click), CommandButton(PickTerrain_Click));
        AssetSearch.TextChanged += AssetFilter_Changed;
        AssetCategoryFilter.SelectionChanged += AssetFilter_Changed;
        AssetTribeFilter.SelectionChanged += AssetFilter_Changed;
        AssetScopeFilter.SelectionChanged += AssetFilter_Changed;
        TerrainFamilyFilter.SelectionChanged += AssetFilter_Changed;
        FavoriteAssetButton.Click += FavoriteAsset_Click;
        FindAssetButton.Click += FindAsset_Click;
        WithChildren(AssetPreviewActions, CommandButton(PlaceSelectedLibraryAsset_Click), FavoriteAssetButton, FindAssetButton);
        AssetGallery.SelectionChanged += AssetGallery_SelectionChanged;
        AssetGallery.ContextMenuOpening += AssetGallery_ContextMenuOpening;
        var assetHeader = WithChildren(new StackPanel(),
            AssetToolContext, TileToolContext, AssetSearch, CommandButton(ClearAssetSearch_Click), AssetCategoryFilter, AssetTribeFilter,
            AssetResultCount, AssetScopeFilter, TerrainFamilyFilter, ActiveAssetImage, ActiveAssetName, ActiveAssetDetail, AssetPreviewActions);
        DockPanel.SetDock(assetHeader, Dock.Top);
        WithChildren(AssetSidebar, assetHeader, WithChildren(new Grid(), AssetGallery, AssetEmptyText));

        MapScroll.PreviewMouseMove += MapScroll_PreviewMouseMove;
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
        OpenObInspectorButton.Click += OpenObInspector_Click;
        ClearBiButton.Click += ClearBiAtUnit_Click;
        ClearMoButton.Click += ClearMoAtUnit_Click;
        MagicStatsRow.ColumnDefinitions.Add(new ColumnDefinition());
        MagicStatsRow.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(SelMP, 1);
        WithChildren(MagicStatsRow, SelMPa, SelMP);
        WithChildren(BuilderJobPanel, BuilderJobChoice);
        WithChildren(EquipmentSummaryPanel,
            EquippedWeaponButton, EquippedShieldButton, InventoryHeading, InventoryIcons, EmptyInventoryText);
        LoadoutExpander.Content = WithChildren(SelCarryingEditorPanel,
            SelEquippedWeapon, SelEquippedShield,
            SelWeaponSlot1, SelWeaponSlot2, SelWeaponSlot3,
            SelShieldSlot1, SelShieldSlot2, SelShieldSlot3,
            SelConsumableSlot1, SelConsumableSlot2, SelConsumableSlot3,
            SelItemSlot1, SelItemSlot2, SelItemSlot3);
        WithChildren(SelAbilitiesPanel, SelAbilityMask, CommandButton(RecomputeAbilityMask_Click), SelAbilitySummary);
        WithChildren(SelObKnownPanel, OpenObInspectorButton, ClearBiButton, ClearMoButton);
        WithChildren(SelCarryingSummaryPanel, SelWeapons, SelShields, SelConsumables, SelItems);
        WithChildren(SelectedEntityContent,
            SelIcon, SelName, SelLocation, CommandButton(ApplyAssetChoice_Click), SelectedAssetChoice, BuilderJobPanel,
            SelHPa, SelHP, SelOP, SelDP, MagicStatsRow, SelFood, EquipmentSummaryPanel, LoadoutExpander,
            SelTileX, SelTileY, SelIdBox, SelTribeOBox, SelTribeBox, SelXBox, SelYBox, SelBi, SelMo, SelVP,
            SelAbilitiesPanel, SelInventoryRuleSummary, SelObKnownPanel, SelCarryingSummaryPanel);
        InspectorSidebar.Child = WithChildren(new StackPanel(),
            CommandButton(InspectorPanel_Click), InspectorEmptyState, InspectorError, InspectorDraftState,
            DiscardSelectedButton, ApplySelectedButton, SelectedEntityContent);

        HookToggle(HdArtToggle, HdArtToggle_Changed);
        HookToggle(UnitSpritesToggle, UnitSpritesToggle_Changed);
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
            CommandButton(AssetsPanel_Click), CommandButton(InspectorPanel_Click), CommandButton(MinimapPreview_Click),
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
        WithChildren(MapWorkspace,
            StartToolsPanel, AssetSidebar, MapViewportBorder, InspectorSidebar, ViewerOptionsPopup, AssetSplitter, InspectorSplitter);

        RecentWorldSearch.TextChanged += RecentSearch_Changed;
        WelcomePanel.Child = WithChildren(new StackPanel(),
            RecentWorldSearch,
            CommandButton(RefreshRecentWorlds_Click),
            RecentWorldEmpty,
            RecentDocumentsPanel,
            CommandButton(NewCustomMap_Click),
            CommandButton(CreateContent_Click),
            CommandButton(OpenContentFile_Click),
            CommandButton(CampaignStudio_Click),
            CommandButton(HelpHub_Click),
            CommandButton(ImportGameMap_Click),
            CommandButton(CreationGuides_Click),
            CommandButton(CampaignGuide_Click),
            CommandButton(GameFolder_Click),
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

    private static MenuItem MenuCommand(RoutedEventHandler click)
    {
        var item = new MenuItem();
        item.Click += click;
        return item;
    }

    private static Button CommandButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The same handler runs for both Checked and Unchecked, so it must read IsChecked to tell them
    /// apart. The Indeterminate state is not hooked.
    /// </summary>
    private static void HookToggle(ToggleButton toggle, RoutedEventHandler changed)
    {
        toggle.Checked += changed;
        toggle.Unchecked += changed;
    }

    /// <summary>
    /// A UIElement can have only one parent, so adding a child that is already in another panel
    /// throws. Each named field is therefore added exactly once. Returning the panel lets calls
    /// nest.
    /// </summary>
    private static T WithChildren<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }
}
