/*
 * Builds the floating View window and handles navigation of the main map view: panning, zooming
 * around a point, the live minimap and the layout of the side panels. The minimap draws 2 pixels
 * per tile, and the map view draws 32 pixels per tile times `_zoom`. Every conversion between the
 * two therefore divides or multiplies by 16 × `_zoom`. Minimap clicks scroll `MapScroll`, and
 * scrolling `MapScroll` moves the minimap's white frame back through `UpdateMinimapViewport`.
 * Mouse handlers share `_panButton`, `_panOrigin` and `_panOffset`, so at most one pan runs at a
 * time, and zooming is refused while a pan is active. Panel toggles only change flags, and
 * `UpdateMapDockLayout` turns those flags into column widths and visibility.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Shapes;
using SkiaSharp;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using Path = System.IO.Path;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Opens the View window on the given tab (0 Layers, 1 Minimap, 2 Lighting preview, in the
    /// order they are added below). If the window is already open, it only switches the tab and
    /// brings the window forward.
    /// </summary>
    void ShowViewDrawer(int selectedTab)
    {
        ViewerOptionsPopup.IsOpen = false;
        // The window's controls are stored in fields, so a second window is never built while one
        // exists.
        if (_minimapWindow is { } existing)
        {
            _viewTabs.SelectedIndex = selectedTab;
            existing.Activate();
            return;
        }

        var root = new DockPanel
        {
            Margin = new Thickness(14),
        };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = "View the world",
            FontSize = 23,
            FontFamily = new FontFamily("Georgia"),
            Foreground = new SolidColorBrush(Color.FromRgb(213, 182, 108)),
        });
        header.Children.Add(new TextBlock
        {
            Text = "Layers & navigation · temporary lighting · camera editing is marked below",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkSeaGreen,
            Margin = new Thickness(0, 6, 0, 10),
        });
        var minimapPin = new CheckBox
        {
            Content = "Pin minimap above all view controls",
            IsChecked = _minimapPinned,
            Margin = new Thickness(0, 0, 0, 10),
        };
        header.Children.Add(minimapPin);

        _minimapCaption = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 7),
        };
        _minimapImage = new Image
        {
            Stretch = Stretch.Fill,
        };
        // Nearest-neighbour scaling keeps each tile's 2×2 block as a sharp square when the Viewbox
        // enlarges the small bitmap.
        RenderOptions.SetBitmapScalingMode(_minimapImage, BitmapScalingMode.NearestNeighbor);
        // The frame is positioned by its top-left margin in minimap pixels, which is why it is
        // aligned Left/Top. It ignores hit tests so clicks reach the surface underneath.
        _minimapViewport = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = 1,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _minimapSurface = new Grid
        {
            Background = Brushes.Black,
            ClipToBounds = true,
        };
        _minimapSurface.Children.Add(_minimapImage);
        _minimapSurface.Children.Add(_minimapViewport);
        // A click point is taken relative to the surface, whose Width/Height are set in minimap
        // pixels, so the point stays in minimap pixels however the Viewbox scales it.
        _minimapSurface.MouseLeftButtonDown += (_, e) =>
        {
            if (_minimapSurface is null) return;
            NavigateMinimap(e.GetPosition(_minimapSurface));
            e.Handled = true;
        };

        var minimapPanel = new DockPanel();
        DockPanel.SetDock(_minimapCaption, Dock.Top);
        minimapPanel.Children.Add(_minimapCaption);
        // The Viewbox scales the surface uniformly so the whole map fits between 90 and 230 units
        // high while keeping the tile aspect ratio.
        minimapPanel.Children.Add(new Viewbox
        {
            Child = _minimapSurface,
            Stretch = Stretch.Uniform,
            MaxHeight = 230,
            MinHeight = 90,
        });
        _viewMinimapPanel = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(78, 90, 62)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 12),
            Child = minimapPanel,
        };
        DockPanel.SetDock(_viewMinimapPanel, Dock.Top);
        root.Children.Add(_viewMinimapPanel);

        _viewTabs = new TabControl();
        root.Children.Add(_viewTabs);

        var layers = new StackPanel { Margin = new Thickness(10) };
        layers.Children.Add(new TextBlock
        {
            Text = "Artwork & map layers",
            FontSize = 17,
            Foreground = new SolidColorBrush(Color.FromRgb(213, 182, 108)),
            Margin = new Thickness(0, 0, 0, 10),
        });
        AddMinimapLayerToggle(layers, "Unit & building artwork", UnitSpritesToggle);
        AddMinimapLayerToggle(layers, "Unit markers & information", UnitsToggle);
        // The label/toggle callback lets the helper add its rows with the same layout as the
        // toggles above.
        AddDrawerHdSwitch169(layers, (label, toggle) => AddMinimapLayerToggle(layers, label, toggle));
        AddMinimapLayerToggle(layers, "Trees & scenery", TreesToggle);
        AddMinimapLayerToggle(layers, "Ground items", ItemsToggle);
        AddMinimapLayerToggle(layers, "Validation highlights", IntegrityOverlayToggle);
        AddMinimapLayerToggle(layers, "Unit & building footprints", FootprintOverlayToggle);
        AddMinimapLayerToggle(layers, "Default map camera · editing this rectangle changes the map",
            CameraViewToggle);
        layers.Children.Add(new TextBlock
        {
            Text = "Camera is an editing overlay: its rectangle moves the saved "
                + "default upper-left camera. Per-tribe camera centers are under Starts.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkSeaGreen,
            Margin = new Thickness(0, 4, 0, 10),
        });
        AddDrawerDiagnostics169(layers, (label, toggle) => AddMinimapLayerToggle(layers, label, toggle));
        var diagnostics = new Button
        {
            Content = "Advanced diagnostics…",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The button sits on the Layers tab already; it opens the diagnostics hub its label names.
        diagnostics.Click += (_, _) => DiagnosticsHub_Click(this, new RoutedEventArgs());
        layers.Children.Add(diagnostics);
        _viewTabs.Items.Add(new TabItem
        {
            Header = "Layers",
            Content = new ScrollViewer
            {
                Content = layers,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        });
        _viewTabs.Items.Add(new TabItem
        {
            Header = "Minimap",
            Content = new TextBlock
            {
                Text =
                    "Click the overview above to navigate. Tribe colours mark units and buildings; the white frame shows your visible area.\n\n"
                    + "The overview follows unsaved map edits. Pin it to keep it "
                    + "visible while adjusting layers or preview lighting.\n\n"
                    + "Wheel: zoom at pointer\nMiddle / Space-drag: pan with any tool\nHome: fit map · 1: actual size",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12),
                Foreground = Brushes.LightGray,
            },
        });
        _viewTabs.Items.Add(new TabItem
        {
            Header = "Lighting preview",
            Content = CreateLightingPreviewPanel(),
        });

        // Pinning and tab changes both recompute whether the minimap panel shows and redraw the
        // diagnostics overlay, because both depend on the pin state and the selected tab.
        minimapPin.Checked += (_, _) =>
        {
            _minimapPinned = true;
            UpdateMinimapPanelVisibility();
            RenderAdvancedDiagnosticsOverlay();
        };
        minimapPin.Unchecked += (_, _) =>
        {
            _minimapPinned = false;
            UpdateMinimapPanelVisibility();
            RenderAdvancedDiagnosticsOverlay();
        };
        _viewTabs.SelectionChanged += (_, _) =>
        {
            UpdateMinimapPanelVisibility();
            RenderAdvancedDiagnosticsOverlay();
        };
        // The tab is selected only after the handlers are attached, so the SelectionChanged
        // handler runs for the initial tab as well.
        _viewTabs.SelectedIndex = selectedTab;
        UpdateDiagnosticsNote();
        _minimapWindow = new Window
        {
            Owner = this,
            Title = "View · Layers, minimap & lighting",
            Content = root,
            Width = 450,
            Height = 780,
            MinWidth = 360,
            MinHeight = 520,
            Background = new SolidColorBrush(Color.FromRgb(23, 35, 30)),
            Foreground = Brushes.WhiteSmoke,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        _minimapWindow.Closed += (_, _) =>
        {
            // Clearing these makes every minimap update return early until the window is rebuilt,
            // and lets the next call create a fresh window. A lighting preview ends with it.
            _stopLightingPreview?.Invoke();
            _stopLightingPreview = null;
            _minimapWindow = null;
            _minimapImage = null;
            _minimapSurface = null;
            _minimapViewport = null;
            _minimapCaption = null;
            _viewTabs = null;
            _viewMinimapPanel = null;
        };
        // `MapScroll` outlives this window, so the flag keeps reopening the window from stacking
        // extra ScrollChanged handlers. After a close, the handler stays attached and simply
        // returns early because `_minimapViewport` is null.
        if (!_minimapScrollHooked)
        {
            MapScroll.ScrollChanged += (_, _) => UpdateMinimapViewport();
            _minimapScrollHooked = true;
        }
        // The bitmap and frame are filled before `Show` so the window does not first appear empty.
        UpdateMinimapPreview();
        _minimapWindow.Show();
    }

    /// <summary>
    /// Redraws the minimap bitmap and caption for the current map. It does nothing while the View
    /// window is closed, and it shows a placeholder when no level, tiles or palette are loaded.
    /// </summary>
    void UpdateMinimapPreview()
    {
        if (_minimapWindow is null || _minimapImage is null || _minimapSurface is null
            || _minimapCaption is null)
        {
            return;
        }

        if (_currentMap is not { } map || _tiles is null || _pal is null)
        {
            _minimapImage.Source = null;
            EditorLocalization.SetPreserveText(_minimapCaption, false);
            _minimapCaption.Text = "Open a level to preview its minimap.";
            if (_minimapViewport is not null)
            {
                _minimapViewport.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // Each tile becomes 2×2 minimap pixels. For example, a 100 × 80 tile map gives a 200 × 160
        // surface.
        double pixelWidth = map.Width * 2;
        double pixelHeight = map.Height * 2;
        // Terrain colours depend only on the palette and tile set. They are rebuilt when the
        // palette is a different object or the tile set compares unequal, and reused otherwise,
        // while the map itself is redrawn on every call.
        if (_minimapColours is null
            || !ReferenceEquals(_minimapPalette, _pal)
            || _minimapTiles != _tiles)
        {
            _minimapColours = WorldMinimap.TerrainColours(_pal, _tiles);
            _minimapPalette = _pal;
            _minimapTiles = _tiles;
        }

        var overview = WorldMinimap.Create(
            map,
            _minimapColours,
            _pal,
            _customMapInfo?.TribeRules
        );
        _minimapImage.Source = overview;

        _minimapSurface.Width = pixelWidth;
        _minimapSurface.Height = pixelHeight;
        // The caption's text is composed here from runs, so the level name is kept as typed only
        // for custom maps, and the fixed wording can still be localized.
        EditorLocalization.SetPreserveText(_minimapCaption, true);
        _minimapCaption.Inlines.Clear();
        var levelName = new Run(_customMapInfo?.Name
            ?? $"Level {_currentMapNum}");
        EditorLocalization.SetPreserveText(levelName,
            _customMapInfo is not null);
        var details = new Run($" · {map.Width} × {map.Height} tiles" +
            "\nLive view · includes unsaved edits");
        EditorLocalization.SetPreserveText(details, false);
        _minimapCaption.Inlines.Add(
            levelName);
        _minimapCaption.Inlines.Add(details);
        // The frame is recomputed because the surface size may have just changed with a new map.
        UpdateMinimapViewport();
    }

    /// <summary>
    /// Converts the map view's scroll position and viewport from view pixels to minimap pixels and
    /// sizes the white frame to match. The frame is clipped so it never extends past the map's
    /// right or bottom edge.
    /// </summary>
    void UpdateMinimapViewport()
    {
        if (_minimapViewport is null || _currentMap is null || _zoom <= 0) return;
        // A tile is 32 × `_zoom` view pixels but 2 minimap pixels, hence the factor 1/(16 ×
        // `_zoom`). Example: at zoom 2, a horizontal offset of 640 gives 640/32 = 20 minimap
        // pixels, which is tile 10.
        double scale = 1d / (16 * _zoom);
        double mapPixelWidth = _currentMap.Width * 2;
        double mapPixelHeight = _currentMap.Height * 2;
        double x = Math.Clamp(MapScroll.HorizontalOffset * scale, 0, mapPixelWidth);
        double y = Math.Clamp(MapScroll.VerticalOffset * scale, 0, mapPixelHeight);
        _minimapViewport.Visibility = Visibility.Visible;
        _minimapViewport.Margin = new Thickness(x, y, 0, 0);
        _minimapViewport.Width = Math.Clamp(
            MapScroll.ViewportWidth * scale,
            0,
            mapPixelWidth - x
        );
        _minimapViewport.Height = Math.Clamp(
            MapScroll.ViewportHeight * scale,
            0,
            mapPixelHeight - y
        );
    }

    /// <summary>
    /// Centres the map view on a clicked minimap point by running the scale of
    /// `UpdateMinimapViewport` in reverse. Example: at zoom 1, point X 20 maps to view pixel 320,
    /// minus half the viewport width.
    /// </summary>
    void NavigateMinimap(Point point)
    {
        if (_currentMap is null || _minimapImage?.Source is null) return;
        MapScroll.ScrollToHorizontalOffset(point.X * 16 * _zoom - MapScroll.ViewportWidth / 2);
        MapScroll.ScrollToVerticalOffset(point.Y * 16 * _zoom - MapScroll.ViewportHeight / 2);
        // Layout is forced so the scroll offsets are already applied when the render is queued and
        // the frame is repositioned from them.
        MapScroll.UpdateLayout();
        QueueViewportRender();
        UpdateMinimapViewport();
    }
    /// <summary>
    /// Uses Preview (tunnelling) events so wheel and pan presses are seen before any map tool
    /// inside the scroll viewer can consume them.
    /// </summary>
    void InitializeNavigation()
    {
        MapScroll.PreviewMouseWheel += MapScroll_MouseWheel;
        MapScroll.PreviewMouseDown += MapScroll_MouseDown;
        MapScroll.PreviewMouseUp += MapScroll_MouseUp;
        // When capture is lost, the pan only resets its state. Capture is already gone, so there
        // is nothing to release.
        MapScroll.LostMouseCapture += (_, _) => EndMapPan(release: false);
        PreviewKeyUp += (_, e) =>
        {
            if (e.Key == Key.Space && _spacePan)
            {
                _spacePan = false;
                EndMapPan();
                e.Handled = true;
            }
        };
        // Losing focus cancels a Space-pan, because the key-up that would normally end it goes to
        // another window.
        Deactivated += (_, _) =>
        {
            _spacePan = false;
            EndMapPan();
        };
        MapScroll.SizeChanged += (_, _) =>
        {
            // While the view is in fit mode, a resize refits the map using its full size in view
            // pixels at zoom 1 (32 per tile).
            if (_fitToWindow && _currentMap is not null)
            {
                UpdateAutoZoomToFit(_currentMap.Width * 32, _currentMap.Height * 32);
            }
        };
        UpdateMapDockLayout();
    }

    /// <summary>
    /// Zooms so the world point under `anchor` (in viewport coordinates) stays under it. It is
    /// ignored while a pan or a start-point drag is in progress, so the pan offsets it recorded
    /// stay valid.
    /// </summary>
    void ZoomMapAt(double zoom, Point anchor)
    {
        if (_currentMap is null || _panButton is not null || _startDragging) return;
        MapScroll.UpdateLayout();
        // An anchor outside the viewport, such as a pointer over a scrollbar, is pulled to the
        // nearest edge.
        anchor.X = Math.Clamp(anchor.X, 0, MapScroll.ViewportWidth);
        anchor.Y = Math.Clamp(anchor.Y, 0, MapScroll.ViewportHeight);
        // Example: zoom 1, offset 100 and anchor X 200 give world X 300. After zooming to 2, the
        // new offset is 300 × 2 − 200 = 400, so the same point is back under the pointer.
        Point worldPixel = new((MapScroll.HorizontalOffset + anchor.X) / _zoom,
            (MapScroll.VerticalOffset + anchor.Y) / _zoom);
        // An explicit zoom leaves fit mode, so later resizes no longer change the zoom.
        _fitToWindow = false;
        SetZoom(zoom, false, false);
        // The scroll extent must grow or shrink to the new zoom first. Otherwise the new offset
        // would be clamped to the old extent.
        MapScroll.UpdateLayout();
        MapScroll.ScrollToHorizontalOffset(worldPixel.X * _zoom - anchor.X);
        MapScroll.ScrollToVerticalOffset(worldPixel.Y * _zoom - anchor.Y);
        MapScroll.UpdateLayout();
        QueueViewportRender();
    }

    Point ViewCenter => new(MapScroll.ViewportWidth / 2,
        MapScroll.ViewportHeight / 2);

    void MapScroll_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_currentMap is null) return;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            MapScroll.ScrollToHorizontalOffset(MapScroll.HorizontalOffset - e.Delta);
        }
        else
        {
            // Each 120-unit wheel notch multiplies the zoom by 1.2, and a reverse notch divides by
            // 1.2. Finer deltas give fractional powers. With Shift held, the wheel scrolls
            // sideways by the raw delta instead.
            ZoomMapAt(_zoom * Math.Pow(1.2, e.Delta / 120d), e.GetPosition(MapScroll));
        }

        // The event is always marked handled, so the scroll viewer's own vertical wheel scrolling
        // never runs on top of the zoom.
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the event source. It returns true when any ancestor is a
    /// ScrollBar, so dragging a scrollbar is not taken as a pan.
    /// </summary>
    static bool IsScrollbarSource(object source)
    {
        for (DependencyObject? value = source as DependencyObject; value is not null;
            value = VisualTreeHelper.GetParent(value))
        {
            if (value is System.Windows.Controls.Primitives.ScrollBar)
            {
                return true;
            }
        }

        return false;
    }

    void MapScroll_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_currentMap is null || IsScrollbarSource(e.OriginalSource)) return;
        // The middle button always pans. The left button pans only in Space or hand mode and
        // otherwise just focuses the view, leaving the event unhandled so the active tool still
        // receives it.
        if (e.ChangedButton == MouseButton.Middle
            || (e.ChangedButton == MouseButton.Left && (_spacePan || _handTool)))
        {
            MapScroll.Focus();
            BeginMapPan(e.GetPosition(MapScroll), e.ChangedButton);
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            MapScroll.Focus();
        }
    }

    /// <summary>
    /// Turns a pending press into a pan once the pointer has moved past the system drag threshold
    /// on either axis. It returns true only when this call started the pan. Releasing the button,
    /// or having nothing pending, clears the state and returns false.
    /// </summary>
    bool ContinueInspectPan(Point point, bool pressed, bool capture = true)
    {
        if (_pendingInspectPan is not { } origin)
        {
            return false;
        }

        if (!pressed)
        {
            _pendingInspectPan = null;
            return false;
        }

        // Both axes must stay under the threshold for the press to remain a click. Movement beyond
        // it on either axis starts the pan.
        if (Math.Abs(point.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(point.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return false;
        }

        _pendingInspectPan = null;
        // The pan starts from the original press point, so the map immediately catches up with the
        // full distance already dragged.
        BeginMapPan(origin, MouseButton.Left, capture);
        PanMapTo(point);
        return true;
    }

    /// <summary>
    /// Records the pointer and the scroll offsets at the start. `PanMapTo` measures every move from
    /// this snapshot rather than step by step, so rounding errors do not build up.
    /// </summary>
    void BeginMapPan(Point point, MouseButton button, bool capture = true)
    {
        _fitToWindow = false;
        _panButton = button;
        _panOrigin = point;
        _panOffset = new Point(MapScroll.HorizontalOffset, MapScroll.VerticalOffset);
        if (capture) MapScroll.CaptureMouse();
        UpdateMapCursor();
    }

    /// <summary>
    /// Scrolls opposite to the pointer's movement so the content follows the hand. Example: start
    /// offset 100, origin X 50, pointer X 30 gives offset 120.
    /// </summary>
    void PanMapTo(Point point)
    {
        if (_panButton is null) return;
        MapScroll.ScrollToHorizontalOffset(_panOffset.X + _panOrigin.X - point.X);
        MapScroll.ScrollToVerticalOffset(_panOffset.Y + _panOrigin.Y - point.Y);
    }

    void MapScroll_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _pendingInspectPan = null;
        // Only releasing the button that started the pan ends it. Releasing a different button
        // leaves the pan running.
        if (_panButton == e.ChangedButton)
        {
            EndMapPan();
            e.Handled = true;
        }
    }

    void EndMapPan(bool release = true)
    {
        _pendingInspectPan = null;
        _panButton = null;
        if (release && MapScroll.IsMouseCaptured) MapScroll.ReleaseMouseCapture();
        UpdateMapCursor();
    }

    /// <summary>
    /// ScrollAll is shown during a pan, Hand while a left-drag would start one, and Arrow
    /// otherwise.
    /// </summary>
    void UpdateMapCursor()
    {
        MapScroll.Cursor = _panButton is null
            ? _spacePan || _handTool ? Cursors.Hand : Cursors.Arrow
            : Cursors.ScrollAll;
    }

    void HandTool_Changed(object sender, RoutedEventArgs e)
    {
        _handTool = HandToolToggle.IsChecked == true;
        // Toggling the hand tool cancels any pan that is in progress, so the pan state never
        // outlives the mode that started it.
        EndMapPan();
    }

    /// <summary>
    /// The toolbar zoom commands anchor on the viewport centre, so the middle of the view stays
    /// put.
    /// </summary>
    void ActualSize_Click(object sender, RoutedEventArgs e) => ZoomMapAt(1, ViewCenter);

    void ZoomIn_Click(object sender, RoutedEventArgs e)
        => ZoomMapAt(_zoom * 1.2, ViewCenter);

    void ZoomOut_Click(object sender, RoutedEventArgs e)
        => ZoomMapAt(_zoom / 1.2, ViewCenter);

    /// <summary>
    /// The selection-focus hook is tried first. Without a selected entry the map is fitted instead.
    /// Otherwise the view is zoomed to at least 1 and centred on the entry's pixel position at zoom
    /// 1.
    /// </summary>
    void FocusSelection_Click(object sender, RoutedEventArgs e)
    {
        if (FocusSelection166())
        {
            return;
        }

        if (_selectedEntry is null)
        {
            FitButton_Click(sender, e);
            return;
        }

        _fitToWindow = false;
        SetZoom(Math.Max(1, _zoom), false, false);
        // Layout is forced so the scroll extent reflects the new zoom before centring on the
        // entry.
        MapScroll.UpdateLayout();
        MapScroll.ScrollToHorizontalOffset(_selectedEntry.Xpx * _zoom - MapScroll.ViewportWidth / 2);
        MapScroll.ScrollToVerticalOffset(_selectedEntry.Ypx * _zoom - MapScroll.ViewportHeight / 2);
    }
    void FocusMap_Click(object sender, RoutedEventArgs e)
    {
        _focusMap = !_focusMap;
        UpdateMapDockLayout();
    }

    void AssetsPanel_Click(object sender, RoutedEventArgs e)
    {
        _assetsWanted = !_assetsWanted;
        _focusMap = false;
        UpdateMapDockLayout();
    }

    void InspectorPanel_Click(object? sender, RoutedEventArgs e)
    {
        SetInspectorVisible(InspectorSidebar.Visibility != Visibility.Visible);
    }

    /// <summary>
    /// Opening the inspector switches compact mode to the selection side and ends the start tool,
    /// because the dock layout hides the inspector while that tool is active.
    /// </summary>
    void SetInspectorVisible(bool visible)
    {
        if (visible) _compactDockSelection = true;
        _inspectorWanted = _inspectorRequested = visible;
        _focusMap = false;
        if (visible && _startTool)
        {
            EndStartTool();
            RenderAdvancedDiagnosticsOverlay();
        }
        UpdateMapDockLayout();
    }

    /// <summary>
    /// Picks which side a compact dock favours. `true` requests the inspector and `false` requests
    /// the asset panel, and both leave focus mode.
    /// </summary>
    void SetWorkflowDock(bool selection)
    {
        _compactDockSelection = selection;
        _focusMap = false;
        if (selection) {
            _inspectorWanted = _inspectorRequested = true;
        } else {
            _assetsWanted = true;
        }
        UpdateMapDockLayout();
    }

    /// <summary>
    /// Derives panel visibility and widths from the state flags. The inspector needs a map and
    /// either a selection or an explicit request. A compact interface shows at most one side.
    /// </summary>
    void UpdateMapDockLayout()
    {
        if (AssetSidebar is null || InspectorSidebar is null || AssetsMenu is null) return;
        bool showInspector = !_focusMap && !_startTool && _inspectorWanted
            && _currentMap is not null
            && (_selectedEntry is not null || _inspectorRequested);
        if (_compactInterface && _compactDockSelection is false) showInspector = false;
        bool showAssets = !_focusMap && (_assetsWanted || _startTool)
            && !(_compactInterface && showInspector);
        // Widths are remembered only while they are non-zero, so collapsing an already hidden
        // panel does not overwrite the saved width with 0.
        if (!showAssets && AssetColumn.Width.Value > 0) {
            _assetPanelWidth = AssetColumn.Width.Value;
        }
        if (!showInspector && InspectorColumn.Width.IsAbsolute
            && InspectorColumn.Width.Value >= 240) {
            _inspectorPanelWidth = InspectorColumn.Width.Value;
        }
        // An asset column that is already open keeps its user-dragged width. It is restored to the
        // saved width only when it was collapsed.
        if (!showAssets || AssetColumn.Width.Value == 0) AssetColumn.Width = new GridLength(showAssets ? _assetPanelWidth : 0);
        InspectorColumn.MinWidth = showInspector ? 240 : 0;
        // The upper limit keeps 560 units for the rest of the window, within 240–480. Example: at
        // a window width of 900 it is 340, and at 700 it stays at 240.
        InspectorColumn.MaxWidth = showInspector
            ? Math.Clamp(ActualWidth - 560, 240, 480)
            : double.PositiveInfinity;
        if (showInspector) {
            // A width below 240 is treated as collapsed, so the remembered width is used instead
            // and then clamped into the allowed range.
            double requested = InspectorColumn.Width.IsAbsolute && InspectorColumn.Width.Value >= 240
                ? InspectorColumn.Width.Value : _inspectorPanelWidth;
            InspectorColumn.Width = new GridLength(Math.Clamp(requested,
                240, InspectorColumn.MaxWidth));
        } else {
            InspectorColumn.Width = new GridLength(0);
        }
        AssetSidebar.Visibility = AssetSplitter.Visibility
            = showAssets ? Visibility.Visible : Visibility.Collapsed;
        // While the start tool is active, the asset column holds the start tools panel instead of
        // the asset sidebar.
        if (_startTool) AssetSidebar.Visibility = Visibility.Collapsed;
        StartToolsPanel!.Visibility = showAssets && _startTool
            ? Visibility.Visible : Visibility.Collapsed;
        InspectorSidebar.Visibility = InspectorSplitter.Visibility
            = showInspector ? Visibility.Visible : Visibility.Collapsed;
        InspectorEmptyState.Visibility = _selectedEntry is null
            ? Visibility.Visible
            : Visibility.Collapsed;
        AssetsMenu.IsChecked = _assetsWanted;
        InspectorMenu.IsChecked = showInspector;
        FocusMapMenu.IsChecked = _focusMap;
        FocusMapToggle.IsChecked = _focusMap;
        FocusMapToggle.Content = _focusMap ? "Restore panels" : "Focus map";
        // A column change resizes the map viewport, so the map is queued for a redraw.
        QueueViewportRender();
    }
}
