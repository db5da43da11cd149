/*
 * Keeps context menus and popups from staying open once the element they are anchored to can no
 * longer show them. CanAnchor decides whether a target is usable: visible, loaded, attached to a
 * live presentation source, and in a window that is shown and not minimized. Open checks the
 * target before opening. Opened and the handler that Track attaches check again after opening,
 * then call Hook, which closes the surface when the target hides or unloads, or when its window
 * deactivates, minimizes or closes. Hook returns a stop delegate, and WhenClosed runs it once
 * IsOpen turns false. When MenuClose is false, Open just opens the menu, and Opened and Track do
 * nothing.
 */
using JurassicWar.Core.Maps;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JurassicWar.Editor;

internal static class StudioMenuGuard
{
    /// <summary>
    /// An element with no owning Window counts as anchorable once it is visible, loaded and has a
    /// live PresentationSource; only a found window can reject it, by being hidden or minimized.
    /// </summary>
    internal static bool CanAnchor(DependencyObject? target)
    {
        if (target is not UIElement element || !element.IsVisible)
        {
            return false;
        }
        if (element is FrameworkElement framework && !framework.IsLoaded)
        {
            return false;
        }
        var source = PresentationSource.FromVisual(element);
        if (source is null || source.IsDisposed)
        {
            return false;
        }
        var window = Window.GetWindow(element);
        return window is null || (window.IsVisible && window.WindowState != WindowState.Minimized);
    }

    internal static bool Open(ContextMenu menu, UIElement target, bool detachOnClose = false)
    {
        menu.PlacementTarget = target;
        // With MenuClose false the menu opens unchecked and the method reports true without
        // reading IsOpen back.
        if (!Fix169Menu.MenuClose)
        {
            menu.IsOpen = true;
            return true;
        }
        if (!CanAnchor(target))
        {
            // The target's ContextMenu is cleared only while it still refers to this menu, so a
            // different menu assigned in the meantime is kept.
            if (detachOnClose && target is FrameworkElement element && ReferenceEquals(element.ContextMenu, menu))
            {
                element.ContextMenu = null;
            }
            return false;
        }
        if (detachOnClose)
        {
            // Registered before IsOpen is set, so the detach runs on this menu's first close.
            WhenClosed(menu, ContextMenu.IsOpenProperty, () =>
            {
                if (target is FrameworkElement element && ReferenceEquals(element.ContextMenu, menu))
                {
                    element.ContextMenu = null;
                }
            });
        }
        menu.IsOpen = true;
        // Reports the value read back after the set, not the request.
        return menu.IsOpen;
    }

    internal static void Opened(ContextMenu menu)
    {
        if (!Fix169Menu.MenuClose)
        {
            return;
        }
        // Without a PlacementTarget, the first UIElement up the logical tree stands in as the
        // anchor.
        var target = menu.PlacementTarget ?? LogicalOwner(menu);
        if (target is null)
        {
            return;
        }
        if (!CanAnchor(target))
        {
            Close(menu);
            return;
        }
        // menuLike is true here, so window deactivation and Escape also close the menu.
        var stop = Hook(menu, target, () => menu.IsOpen, () => Close(menu), true);
        WhenClosed(menu, ContextMenu.IsOpenProperty, stop);
    }

    internal static void Track(Popup popup) => popup.Opened += (_, _) =>
    {
        if (!Fix169Menu.MenuClose || popup.PlacementTarget is not { } target)
        {
            return;
        }
        if (!CanAnchor(target))
        {
            popup.SetCurrentValue(Popup.IsOpenProperty, false);
            return;
        }
        if (popup.Child is not FrameworkElement element)
        {
            return;
        }
        // menuLike follows !StaysOpen, so a StaysOpen popup ignores deactivation and Escape and
        // only closes on hide, unload, minimize or window close; the watch is keyed on the popup's
        // child.
        var stop = Hook(element, target, () => popup.IsOpen, () => popup.SetCurrentValue(Popup.IsOpenProperty, false), !popup.StaysOpen);
        WhenClosed(popup, Popup.IsOpenProperty, stop);
    };

    internal static void WhenClosed(DependencyObject surface, DependencyProperty isOpen, Action action)
    {
        // The handler removes itself before running action, so each call fires once, on the first
        // change to false; a surface that is already closed waits for a later close.
        var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(isOpen, surface.GetType());
        EventHandler? changed = null;
        changed = (_, _) =>
        {
            if (surface.GetValue(isOpen) is bool value && !value)
            {
                descriptor.RemoveValueChanged(surface, changed);
                action();
            }
        };
        descriptor.AddValueChanged(surface, changed);
    }

    private static UIElement? LogicalOwner(ContextMenu menu)
    {
        var parent = LogicalTreeHelper.GetParent(menu);
        while (parent is not null)
        {
            if (parent is UIElement element)
            {
                return element;
            }
            parent = LogicalTreeHelper.GetParent(parent);
        }
        return null;
    }

    private static void Close(ContextMenu menu)
    {
        // After closing, a Send-priority recheck closes the menu again if it is open by then and
        // its target still fails CanAnchor.
        menu.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        menu.Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
        {
            if (menu.IsOpen && !CanAnchor(menu.PlacementTarget))
            {
                menu.SetCurrentValue(ContextMenu.IsOpenProperty, false);
            }
        });
    }

    /// <summary>
    /// One stop delegate per key; the weak table does not keep the keyed element alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Action> Watches = [];

    private static Action Hook(FrameworkElement key, UIElement target, Func<bool> isOpen, Action close, bool menuLike)
    {
        // Stopping the earlier watch first keeps handlers from piling up when the same surface is
        // hooked again.
        if (Watches.TryGetValue(key, out var previous))
        {
            previous();
        }

        // The owner window is captured once; a later move to another window is not followed.
        var owner = Window.GetWindow(target);
        var done = false;
        void cancel()
        {
            if (isOpen())
            {
                close();
            }
        }
        void visible(object? _, DependencyPropertyChangedEventArgs value)
        {
            if (value.NewValue is bool open && !open)
            {
                cancel();
            }
        }
        void unloaded(object? _, RoutedEventArgs value) => cancel();
        void deactivated(object? _, EventArgs value)
        {
            if (menuLike)
            {
                cancel();
            }
        }
        void state(object? _, EventArgs value)
        {
            if (owner?.WindowState == WindowState.Minimized)
            {
                cancel();
            }
        }
        void closedWindow(object? _, EventArgs value) => cancel();
        void escape(object? _, KeyEventArgs value)
        {
            if (value.Key == Key.Escape && isOpen())
            {
                close();
                value.Handled = true;
            }
        }
        // The done flag lets stop run any number of times. Removing Escape handlers that were
        // never added, when menuLike is false, does nothing.
        void stop()
        {
            if (done)
            {
                return;
            }
            done = true;
            target.IsVisibleChanged -= visible;
            if (target is FrameworkElement element)
            {
                element.Unloaded -= unloaded;
            }
            if (owner is not null)
            {
                owner.Deactivated -= deactivated;
                owner.StateChanged -= state;
                owner.Closed -= closedWindow;
                owner.PreviewKeyDown -= escape;
            }
            key.PreviewKeyDown -= escape;
            // When stop is run from the check at the top of Hook, this removal is followed by
            // AddOrUpdate storing the new stop.
            Watches.Remove(key);
        }
        target.IsVisibleChanged += visible;
        if (target is FrameworkElement frameworkTarget)
        {
            frameworkTarget.Unloaded += unloaded;
        }
        if (owner is not null)
        {
            owner.Deactivated += deactivated;
            owner.StateChanged += state;
            owner.Closed += closedWindow;
            if (menuLike)
            {
                owner.PreviewKeyDown += escape;
            }
        }
        if (menuLike)
        {
            key.PreviewKeyDown += escape;
        }
        Watches.AddOrUpdate(key, stop);
        return stop;
    }
}
