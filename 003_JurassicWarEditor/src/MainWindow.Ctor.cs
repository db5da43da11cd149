using System.Windows;
using System.Windows.Input;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // View › Show event zones takes its check mark from the saved choice before any map is drawn.
        ReadViewOverlayFlags();
        // The campaign workspace is built visible over the map and the welcome panel; the window
        // starts on the map workspace, so its commands, status and welcome panel are live at once.
        MapWorkspace_Click(this, new RoutedEventArgs());
        WireMapEvents();
        // The map tools hook the controls the UI built; the map features then add their overlays
        // and menu entries on top of those; the shell and the document services come last, since
        // they may open the document named on the command line.
        InitializeNavigation();
        InitializeSelectionWorkflow();
        InitializeAutoTile084();
        InitializeBrushStrokes();
        InitializeShapeArea166();
        InitializeInspectorFields166();
        InitSelectedInventoryCombos();
        InitializeMapFeatures166();
        InitializeShellWorkflow();
        InitializeMapStudio();
    }

    // The map image's own mouse handlers and the viewport events whose wiring went with the old XAML.
    private void WireMapEvents()
    {
        MapImage.MouseLeftButtonDown += MapImage_MouseLeftButtonDown;
        MapImage.MouseLeftButtonUp += MapImage_MouseLeftButtonUp;
        MapImage.MouseRightButtonUp += MapImage_MouseRightButtonUp;
        MapImage.MouseMove += MapImage_MouseMove;
        MapImage.MouseLeave += MapImage_MouseLeave;
        MapScroll.ScrollChanged += RenderViewport_ScrollChanged;
        MapScroll.SizeChanged += RenderViewport_SizeChanged;
        MapScroll.ScrollChanged += TileSelection_ScrollChanged;
        DpiChanged += TileSelection_DpiChanged;
        // Picking the object brush or the eraser ends the scatter brush.
        AssetBrushToggle.Checked += AssetBrushToggle_Checked;
        EraserToggle.Checked += EraserToggle_Checked;
        // The raw tile details popup (Shift+right-click, the map menu's Raw tile details…) shows this text.
        _tileHexPopup.Child = _tileHexPopupText;
    }
}
