/*
 * Keeps editor windows and their pop-up surfaces inside the usable screen area. Initialize
 * registers class-wide handlers, and the window handler gives each loaded window one Layout. A
 * Layout caps the window's maximum size to the monitor work area and clamps its position. If the
 * window gets smaller than its remembered minimum, the Layout moves the content into a scrolling
 * host. Combo box drop-downs, submenus, context menus, tool tips and tracked popups reach
 * BoundSurface, which gives each surface a SurfaceLayout that follows its owner window and caps
 * the surface the same way; data grid text columns get wrapping styles along the way.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using Wf = System.Windows.Forms;

namespace JurassicWar.Editor;

internal static class StudioWindowLayout
{
    /// <summary>
    /// One Layout per window; GetValue in the Loaded handler creates it only on the first load, and
    /// the weak table lets the entry go with the window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Layout> Windows = new();
    /// <summary>
    /// Marks combo boxes whose DropDownOpened handler is attached, so a repeated Loaded does not
    /// add a second handler.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, object> Combos = new();
    /// <summary>
    /// One SurfaceLayout per surface element, reused each time that surface opens, even under
    /// another owner.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, SurfaceLayout> Surfaces = new();
    /// <summary>
    /// Text columns already restyled; without this check each pass would stack another style on top
    /// of the last.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridTextColumn, object> TextColumns = new();
    private static readonly ConditionalWeakTable<DataGrid, object> Grids = new();

    /// <summary>
    /// When set, this rectangle replaces the monitor work area for both windows and surfaces.
    /// Native pixel clamping is then skipped, and window positions are clamped against this
    /// rectangle in device-independent units instead.
    /// </summary>
    internal static Rect? AuditWorkArea { get; set; }

    /// <summary>
    /// Only windows already seen by the Loaded handler are fitted; any other window is left alone.
    /// </summary>
    internal static void Refresh(Window window)
    {
        if (Windows.TryGetValue(window, out var layout))
        {
            layout.Fit();
        }
    }

    /// <summary>
    /// The window handler reacts only to Loaded, so windows that load before this runs get no
    /// Layout until Refresh cannot help either, because Refresh skips unknown windows.
    /// </summary>
    internal static void Initialize()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window window)
                {
                    var layout = Windows.GetValue(window, static w => new Layout(w));
                    layout.Fit();
                }
            }));
        EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is ComboBox selector)
                {
                    Combos.GetValue(selector, static control =>
                    {
                        // BoundPopup runs on every opening, so the drop-down is rebound to
                        // whichever window holds the combo box at that moment.
                        control.DropDownOpened += (_, _) => BoundPopup(control);
                        return new object();
                    });
                }
            }));
        EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.SubmenuOpenedEvent,
            new RoutedEventHandler((_, args) =>
            {
                // SubmenuOpened bubbles, so the item whose submenu opened is the original source,
                // not necessarily the sender.
                if (args.OriginalSource is MenuItem item)
                {
                    BoundPopup(item);
                }
            }));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is ContextMenu menu)
                {
                    // StudioMenuGuard.Opened runs before binding, and a menu that is no longer
                    // open afterwards is not bound.
                    StudioMenuGuard.Opened(menu);
                    if (menu.IsOpen)
                    {
                        BoundSurface(menu, menu.PlacementTarget);
                    }
                }
            }));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is ToolTip tip)
                {
                    BoundSurface(tip, tip.PlacementTarget);
                }
            }));
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is DataGrid grid)
                {
                    WrapColumns(grid);
                }
            }));
        EventManager.RegisterClassHandler(typeof(TabControl), Selector.SelectionChangedEvent,
            new SelectionChangedEventHandler((sender, args) =>
            {
                // Selection changes from nested selectors also bubble up to the tab control;
                // comparing Source keeps only its own tab switches. The wrap is deferred to Loaded
                // priority so the new tab's content is in the visual tree first.
                if (sender is TabControl tab && ReferenceEquals(args.Source, tab))
                {
                    tab.Dispatcher.BeginInvoke(() => WrapTree(tab), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }));
    }

    /// <summary>
    /// Depth-first walk of the visual tree that restyles every data grid it meets, including grids
    /// nested inside other grids.
    /// </summary>
    private static void WrapTree(DependencyObject? root)
    {
        if (root is DataGrid grid)
        {
            WrapColumns(grid);
        }
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            WrapTree(VisualTreeHelper.GetChild(root, index));
        }
    }

    private static void WrapColumns(DataGrid grid)
    {
        // Items.Refresh is not allowed during an edit or add transaction, so such a grid is
        // skipped and picked up by a later tab switch or window fit.
        if (((IEditableCollectionView)grid.Items) is { IsEditingItem: true } or { IsAddingNew: true })
        {
            return;
        }
        Grids.GetValue(grid, static g =>
        {
            g.AutoGeneratedColumns += (_, _) => WrapColumns(g);
            return new object();
        });
        bool changed = false;
        foreach (var column in grid.Columns)
        {
            if (column is not DataGridTextColumn text ||
                TextColumns.TryGetValue(text, out _))
            {
                continue;
            }
            // The new style is based on the column's current ElementStyle, so the existing setters
            // stay in place. Three setters are layered on top: wrapping, one unit of side padding,
            // and a tool tip bound to the block's own Text.
            var style = new Style(typeof(TextBlock), text.ElementStyle);
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(1, 0, 1, 0)));
            style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("Text") { RelativeSource = RelativeSource.Self }));
            text.ElementStyle = style;
            TextColumns.Add(text, new object());
            changed = true;
        }
        if (changed)
        {
            // Cells already built keep their old style until the rows are regenerated. Refresh
            // rebuilds them, and it runs only when at least one column was changed.
            grid.Items.Refresh();
        }
    }

    /// <summary>
    /// Covers popups that the class handlers do not see. The handler binds the popup on every later
    /// opening. If the popup is already open when tracked, it is bound at once, because that
    /// opening was missed.
    /// </summary>
    internal static void TrackPopup(Popup popup)
    {
        StudioMenuGuard.Track(popup);
        popup.Opened += (_, _) =>
        {
            if (popup.IsOpen && popup.Child is FrameworkElement child)
            {
                BoundSurface(child, popup.PlacementTarget, popup);
            }
        };
        if (popup.IsOpen && popup.Child is FrameworkElement open)
        {
            BoundSurface(open, popup.PlacementTarget, popup);
        }
    }

    private static void BoundPopup(Control control)
    {
        // Uses the template part named PART_Popup; a control without that part, or a popup whose
        // child is not a FrameworkElement, is left unbounded.
        if (control.Template?.FindName("PART_Popup", control) is Popup popup && popup.Child is FrameworkElement child)
        {
            BoundSurface(child, control, popup);
        }
    }

    private static void BoundSurface(
        FrameworkElement surface,
        DependencyObject? target,
        Popup? popup = null)
    {
        // The owner is the window that contains the anchor, else the main window. It can still be
        // null, in which case SurfaceLayout falls back to the system work area.
        var owner = target is null ? null : Window.GetWindow(target);
        owner ??= Application.Current?.MainWindow;
        Surfaces.GetValue(surface, static item => new SurfaceLayout(item)).Bind(owner, popup, target);
    }

    /// <summary>
    /// The origin is fixed at 0,0, so only the size is meaningful unless AuditWorkArea is set. The
    /// working area in pixels is divided by the window's DPI scale; for example, 2560×1400 at a
    /// scale of 1.5 gives 1706.67×933.33.
    /// </summary>
    internal static Rect WorkArea(Window window)
    {
        if (AuditWorkArea is { } area)
        {
            return area;
        }
        var screen = Wf.Screen.FromHandle(new WindowInteropHelper(window).Handle);
        var dpi = VisualTreeHelper.GetDpi(window);
        return new Rect(
            0,
            0,
            screen.WorkingArea.Width / dpi.DpiScaleX,
            screen.WorkingArea.Height / dpi.DpiScaleY);
    }

    private static void ClampPhysicalPosition(Window window)
    {
        ClampPhysicalHandle(new WindowInteropHelper(window).Handle);
    }

    /// <summary>
    /// Works in native pixels from the window rectangle, so DPI scaling plays no part. Each axis
    /// keeps the window's start inside the area and, if the window fits, its end too. Example: area
    /// 0..1920, width 500, left 1600 clamps to 1420. When the window is wider than the area, Max
    /// pins the bound to the left edge.
    /// </summary>
    private static void ClampPhysicalHandle(nint hwnd)
    {
        if (hwnd == nint.Zero ||
            !GetWindowRect(hwnd, out var rect))
        {
            return;
        }
        var area = Wf.Screen.FromHandle(hwnd).WorkingArea;
        int x = Math.Clamp(rect.Left, area.Left,
            Math.Max(area.Left, area.Right - (rect.Right - rect.Left)));
        int y = Math.Clamp(rect.Top, area.Top,
            Math.Max(area.Top, area.Bottom - (rect.Bottom - rect.Top)));
        // Moves the window only when a coordinate actually changed, passing zero size.
        if (x != rect.Left || y != rect.Top)
        {
            SetWindowPos(hwnd, nint.Zero, x, y, 0, 0, 0x0015);
        }
    }

    /// <summary>
    /// Caps one popup surface to the owner's work area and keeps the cap current as the owner
    /// moves, resizes or changes DPI; while hidden it holds no owner events.
    /// </summary>
    private sealed class SurfaceLayout
    {
        private readonly FrameworkElement _surface;
        /// <summary>
        /// The surface's own maximum size, which the cap never exceeds.
        /// </summary>
        private double _maximumWidth;
        private double _maximumHeight;
        /// <summary>
        /// The cap last set by Update; it starts as NaN, which differs from any value, so the first
        /// Update reads the surface's own maximum.
        /// </summary>
        private double _appliedMaximumWidth = double.NaN;
        private double _appliedMaximumHeight = double.NaN;
        private Window? _owner;
        /// <summary>
        /// Weak reference to the last owner, so a surface shown again can rebind after Detach
        /// without keeping the window alive.
        /// </summary>
        private WeakReference<Window>? _ownerReference;
        private Popup? _popup;
        private DependencyObject? _target;
        /// <summary>
        /// Set while an Update is queued, so bursts of owner events run only one.
        /// </summary>
        private bool _queued;
        /// <summary>
        /// Set by a DPI change and consumed by the next Update, which reopens the open popup once.
        /// </summary>
        private bool _recreate;
        internal SurfaceLayout(FrameworkElement surface)
        {
            _surface = surface;
            _maximumWidth = surface.MaxWidth;
            _maximumHeight = surface.MaxHeight;
            // Hiding drops the owner's handlers. Showing again rebinds only if the remembered
            // owner is still alive and visible, reusing the last popup and target.
            surface.IsVisibleChanged += (_, _) =>
            {
                if (!surface.IsVisible) Detach();
                else if (_owner is null && _ownerReference is not null && _ownerReference.TryGetTarget(out var owner) && owner.IsVisible)
                    Bind(owner, _popup, _target);
            };
            surface.SizeChanged += (_, _) => { if (surface.IsVisible) Queue(); };
        }

        private void Detach()
        {
            if (_owner is null)
            {
                return;
            }
            _owner.LocationChanged -= OwnerChanged;
            _owner.SizeChanged -= OwnerSizeChanged;
            _owner.DpiChanged -= OwnerDpiChanged;
            _owner = null;
        }

        internal void Bind(Window? owner, Popup? popup, DependencyObject? target)
        {
            // Detaching first means a surface moved to another window never leaves handlers on the
            // old one. The weak reference is replaced only for a non-null owner, so a null bind
            // keeps the earlier owner for a later re-show.
            Detach();
            _owner = owner;
            _popup = popup;
            _target = target;
            if (owner is not null) _ownerReference = new WeakReference<Window>(owner);
            if (owner is not null)
            {
                owner.LocationChanged += OwnerChanged;
                owner.SizeChanged += OwnerSizeChanged;
                owner.DpiChanged += OwnerDpiChanged;
            }
            Update();
        }

        private void OwnerChanged(object? sender, EventArgs args) => Queue();
        private void OwnerSizeChanged(object sender, SizeChangedEventArgs args) => Queue();
        private void OwnerDpiChanged(object sender, DpiChangedEventArgs args)
        {
            _recreate = true;
            Queue();
        }

        private void Queue()
        {
            if (_queued)
            {
                return;
            }
            _queued = true;
            // The flag is cleared before Update, so changes made during Update can queue another
            // pass.
            _surface.Dispatcher.BeginInvoke(() =>
            {
                _queued = false;
                if (_surface.IsVisible) Update();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void Update()
        {
            // With the MenuClose switch on, an open surface whose anchor fails
            // StudioMenuGuard.CanAnchor is closed and nothing else is done. It is closed through
            // the property that opened it (context menu, combo box, menu item, else the popup), so
            // the control's own state stays in step. A pending DPI reopen is dropped.
            if (global::JurassicWar.Core.Maps.Fix169Menu.MenuClose)
            {
                // The anchor is looked up in order: the popup's own placement target, then the
                // context menu's, then the target passed to Bind.
                var placementTarget = _popup?.PlacementTarget ??
                    (_surface as ContextMenu)?.PlacementTarget ?? _target;
                if (placementTarget is UIElement anchor && !StudioMenuGuard.CanAnchor(anchor) &&
                    ((_surface is ContextMenu open && open.IsOpen) || (_popup?.IsOpen == true)))
                {
                    _recreate = false;
                    if (_surface is ContextMenu menu) menu.SetCurrentValue(ContextMenu.IsOpenProperty, false);
                    else if (_target is ComboBox combo) combo.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
                    else if (_target is MenuItem item) item.SetCurrentValue(MenuItem.IsSubmenuOpenProperty, false);
                    else _popup!.SetCurrentValue(Popup.IsOpenProperty, false);
                    return;
                }
            }
            // After a DPI change, an open popup is closed and reopened through its controlling
            // property. Animation is turned off for the toggle and then restored.
            if (_recreate)
            {
                _recreate = false;
                var popup = _popup ?? _surface.Parent as Popup ?? LogicalTreeHelper.GetParent(_surface) as Popup;
                if (popup?.IsOpen == true)
                {
                    var animation = popup.PopupAnimation;
                    popup.SetCurrentValue(Popup.PopupAnimationProperty, PopupAnimation.None);
                    if (_surface is ToolTip tip) { tip.SetCurrentValue(ToolTip.IsOpenProperty, false); tip.SetCurrentValue(ToolTip.IsOpenProperty, true); }
                    else if (_surface is ContextMenu menu) { menu.SetCurrentValue(ContextMenu.IsOpenProperty, false); menu.SetCurrentValue(ContextMenu.IsOpenProperty, true); }
                    else if (_target is ComboBox combo) { combo.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false); combo.SetCurrentValue(ComboBox.IsDropDownOpenProperty, true); }
                    else if (_target is MenuItem item) { item.SetCurrentValue(MenuItem.IsSubmenuOpenProperty, false); item.SetCurrentValue(MenuItem.IsSubmenuOpenProperty, true); }
                    else { popup.SetCurrentValue(Popup.IsOpenProperty, false); popup.SetCurrentValue(Popup.IsOpenProperty, true); }
                    popup.SetCurrentValue(Popup.PopupAnimationProperty, animation);
                }
            }
            // Audit area first, else the system work area when there is no owner, else the owner's
            // monitor.
            var area = StudioWindowLayout.AuditWorkArea ?? (_owner is null ? SystemParameters.WorkArea : StudioWindowLayout.WorkArea(_owner));
            // Re-reads the surface's own maximum when MaxWidth no longer equals the last cap, or
            // when its value no longer comes from SetCurrentValue because a style, binding or
            // local value took over. Otherwise a past cap would be mistaken for the surface's own
            // limit and could never grow back.
            if (_surface.MaxWidth != _appliedMaximumWidth ||
                !DependencyPropertyHelper.GetValueSource(_surface, FrameworkElement.MaxWidthProperty).IsCurrent)
                _maximumWidth = _surface.MaxWidth;
            if (_surface.MaxHeight != _appliedMaximumHeight ||
                !DependencyPropertyHelper.GetValueSource(_surface, FrameworkElement.MaxHeightProperty).IsCurrent)
                _maximumHeight = _surface.MaxHeight;
            // The cap is the surface maximum limited to the work area less 16, but never below 120
            // wide or 100 high. Example: a 1280-wide area and an unlimited surface give 1264; a
            // 100-wide area still gives 120.
            _appliedMaximumWidth = Math.Min(_maximumWidth, Math.Max(120, area.Width - 16));
            _appliedMaximumHeight = Math.Min(_maximumHeight, Math.Max(100, area.Height - 16));
            // SetCurrentValue changes the effective value without replacing the surface's bindings
            // or styles.
            _surface.SetCurrentValue(FrameworkElement.MaxWidthProperty, _appliedMaximumWidth);
            _surface.SetCurrentValue(FrameworkElement.MaxHeightProperty, _appliedMaximumHeight);
            // Moving the horizontal offset a hundredth and back makes the open popup, tool tip or
            // context menu work out its placement again with the new size; only the first open one
            // found is nudged.
            if (_popup?.IsOpen == true)
            {
                double offset = _popup.HorizontalOffset;
                _popup.SetCurrentValue(Popup.HorizontalOffsetProperty, offset + .01);
                _popup.SetCurrentValue(Popup.HorizontalOffsetProperty, offset);
            }
            else if (_surface is ToolTip tip && tip.IsOpen)
            {
                double offset = tip.HorizontalOffset;
                tip.SetCurrentValue(ToolTip.HorizontalOffsetProperty, offset + .01);
                tip.SetCurrentValue(ToolTip.HorizontalOffsetProperty, offset);
            }
            else if (_surface is ContextMenu menu && menu.IsOpen)
            {
                double offset = menu.HorizontalOffset;
                menu.SetCurrentValue(ContextMenu.HorizontalOffsetProperty, offset + .01);
                menu.SetCurrentValue(ContextMenu.HorizontalOffsetProperty, offset);
            }
            // Native clamping waits until the new placement is laid out, and runs only when no
            // audit area is set, the surface is visible and it has a native window source.
            _surface.Dispatcher.BeginInvoke(() =>
            {
                if (StudioWindowLayout.AuditWorkArea is null && _surface.IsVisible &&
                    PresentationSource.FromVisual(_surface) is HwndSource source)
                {
                    StudioWindowLayout.ClampPhysicalHandle(source.Handle);
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Fits one window to its monitor's work area and, if the window gets too small, gives its
    /// content a scrolling host.
    /// </summary>
    private sealed class Layout
    {
        private readonly Window _window;
        private readonly double _minimumWidth;
        private readonly double _minimumHeight;
        private readonly double _maximumWidth;
        private readonly double _maximumHeight;
        private ScrollViewer? _scroll;
        private Grid? _host;
        /// <summary>
        /// Setting Left, Top or the size limits can raise LocationChanged, whose handler calls Fit;
        /// this flag makes such nested calls return at once.
        /// </summary>
        private bool _fitting;
        /// <summary>
        /// True between the two native messages watched in WndProc; while it is set, DPI and state
        /// fits do not clamp the position.
        /// </summary>
        private bool _nativeMoveActive;
        private bool _stateFitQueued;

        internal Layout(Window window)
        {
            _window = window;
            // Remembered minimums: an explicit MinWidth, else the initial Width capped at 640,
            // else 0. Example: Width 800 gives 640, Width 500 gives 500, and an automatic Width
            // gives 0, so that window never gets a scroll host. Heights cap at 480.
            _minimumWidth = window.MinWidth > 0
                ? window.MinWidth
                : (double.IsNaN(window.Width) ? 0 : Math.Min(window.Width, 640));
            _minimumHeight = window.MinHeight > 0
                ? window.MinHeight
                : (double.IsNaN(window.Height) ? 0 : Math.Min(window.Height, 480));
            _maximumWidth = window.MaxWidth;
            _maximumHeight = window.MaxHeight;
            // DPI and state changes fit at Loaded priority so the new size settles first.
            // LocationChanged fits without clamping, so a drag is never pulled back mid-move.
            window.SizeChanged += (_, _) => UpdateViewport();
            window.DpiChanged += (_, _) =>
                window.Dispatcher.BeginInvoke(() => Fit(!_nativeMoveActive),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            window.LocationChanged += (_, _) => Fit(clampPosition: false);
            window.StateChanged += (_, _) =>
                window.Dispatcher.BeginInvoke(() => Fit(!_nativeMoveActive),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            // If the window has no source yet, no hook is added and _nativeMoveActive stays false.
            if (PresentationSource.FromVisual(window) is HwndSource source)
                source.AddHook(WndProc);
        }

        /// <summary>
        /// Only watches messages: nothing is marked handled and zero is returned.
        /// </summary>
        private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            if (message == 0x0231)
            {
                _nativeMoveActive = true;
            }
            // When the closing message arrives, the flag clears and one clamping fit is queued.
            if (message == 0x0232)
            {
                _nativeMoveActive = false;
                _window.Dispatcher.BeginInvoke(() => Fit(true),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            return nint.Zero;
        }

        internal void Fit(bool clampPosition = true)
        {
            if (_fitting)
            {
                return;
            }
            _fitting = true;
            try
            {
                var hwnd = new WindowInteropHelper(_window).Handle;
                // A zero handle means the window has no native window yet, so there is nothing to
                // measure.
                if (hwnd == nint.Zero)
                {
                    return;
                }
                // A mismatch between WindowState and the native maximized or minimized state means
                // a change is still underway. One retry is queued, the flag prevents duplicates,
                // and this pass ends.
                if (_window.WindowState == WindowState.Maximized != IsZoomed(hwnd) ||
                    _window.WindowState == WindowState.Minimized != IsIconic(hwnd))
                {
                    if (!_stateFitQueued)
                    {
                        _stateFitQueued = true;
                        _window.Dispatcher.BeginInvoke(() =>
                        {
                            _stateFitQueued = false;
                            Fit(!_nativeMoveActive);
                        }, System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                    return;
                }
                var area = WorkArea(_window);
                // The maximum becomes the smaller of the original maximum and the work area, and
                // the minimum is lowered beneath it, so Min never exceeds Max. Example: a 640×480
                // minimum on a 1024×400 area gives min 640×400 and max 1024×400.
                double width = Math.Min(_maximumWidth, area.Width);
                double height = Math.Min(_maximumHeight, area.Height);
                _window.MinWidth = Math.Min(_minimumWidth, width);
                _window.MinHeight = Math.Min(_minimumHeight, height);
                _window.MaxWidth = width;
                _window.MaxHeight = height;
                // Position is clamped only in the normal state on both the WPF and native sides.
                if (_window.WindowState == WindowState.Normal && !IsZoomed(hwnd) && !IsIconic(hwnd))
                {
                    if (clampPosition)
                    {
                        if (AuditWorkArea is not null)
                        {
                            if (!double.IsNaN(_window.Left))
                            {
                                _window.Left = Math.Clamp(
                                    _window.Left,
                                    area.Left,
                                    Math.Max(area.Left, area.Right - _window.ActualWidth));
                            }
                            if (!double.IsNaN(_window.Top))
                            {
                                _window.Top = Math.Clamp(
                                    _window.Top,
                                    area.Top,
                                    Math.Max(area.Top, area.Bottom - _window.ActualHeight));
                            }
                        }
                        else
                        {
                            StudioWindowLayout.ClampPhysicalPosition(_window);
                        }
                    }
                }
                UpdateViewport();
                WrapTree(_window);
            }
            finally
            {
                _fitting = false;
            }
        }

        private void UpdateViewport()
        {
            // The first time the window is more than one unit smaller than a remembered minimum,
            // the content is moved into a Grid inside a ScrollViewer. This happens once and is not
            // undone.
            if (_scroll is null &&
                (_window.ActualWidth + 1 < _minimumWidth ||
                    _window.ActualHeight + 1 < _minimumHeight) &&
                _window.Content is FrameworkElement root)
            {
                // Content is cleared first, since the root can have only one logical parent.
                _window.Content = null;
                _host = new Grid();
                _host.Children.Add(root);
                _scroll = new ScrollViewer
                {
                    Content = _host,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    CanContentScroll = false,
                    Focusable = false
                };
                _scroll.SizeChanged += (_, _) => UpdateViewport();
                _window.Content = _scroll;
            }
            if (_scroll is null || _host is null)
            {
                return;
            }
            // The host never drops below the minimum size less 16 wide and 40 high; a 640×480
            // minimum gives 624×440.
            double contentWidth = Math.Max(0, _minimumWidth - 16);
            double contentHeight = Math.Max(0, _minimumHeight - 40);
            double viewportWidth = Math.Max(0, _scroll.ActualWidth);
            double viewportHeight = Math.Max(0, _scroll.ActualHeight);
            bool vertical = viewportHeight < contentHeight;
            bool horizontal = viewportWidth < contentWidth;
            // Each bar uses up room that can force the other, so two passes settle which bars
            // show.
            for (int pass = 0; pass < 2; pass++)
            {
                horizontal = viewportWidth -
                    (vertical ? SystemParameters.VerticalScrollBarWidth : 0) < contentWidth;
                vertical = viewportHeight -
                    (horizontal ? SystemParameters.HorizontalScrollBarHeight : 0) < contentHeight;
            }
            if (vertical) viewportWidth = Math.Max(0, viewportWidth - SystemParameters.VerticalScrollBarWidth);
            if (horizontal) viewportHeight = Math.Max(0, viewportHeight - SystemParameters.HorizontalScrollBarHeight);
            // The host fills the viewport left after the bars when that is larger, else keeps the
            // minimum content size so the bars can scroll it.
            _host.Width = Math.Max(contentWidth, viewportWidth);
            _host.Height = Math.Max(contentHeight, viewportHeight);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hwnd,
        nint after,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    /// <summary>
    /// Field order matches the native rectangle: left, top, right, bottom, in pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
