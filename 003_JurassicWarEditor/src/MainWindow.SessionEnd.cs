/*
 * Holds off Windows sign-out or shutdown while the editor has unsaved work. A message hook answers
 * the end-session query through QuerySessionEnd. It checks the open map, the campaign workspace
 * and the owned tool windows for changes, writes an emergency recovery save and registers a
 * shutdown block reason. The block is released when nothing is unsaved, when Windows cancels the
 * session end, or when the window closes. _sessionEndQueried and _sessionEndAllowed cache the last
 * answer for a short time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    void InitializeSessionEnd()
    {
        // The hook needs the HwndSource, which exists only once SourceInitialized has fired.
        SourceInitialized += (_, _) =>
            ((HwndSource)PresentationSource.FromVisual(this)!).AddHook(SessionEndHook);
        Closed += (_, _) => ReleaseShutdownBlock();
    }

    IntPtr SessionEndHook(IntPtr window, int message, IntPtr wParam,
        IntPtr lParam, ref bool handled)
    {
        if (message == WmQueryEndSession)
        {
            // Marking the message handled makes this method's return value the answer: zero asks
            // Windows not to end the session, and one allows it.
            handled = true;
            if (!QuerySessionEnd())
                return IntPtr.Zero;
            return new IntPtr(1);
        }
        // WM_ENDSESSION with a zero wParam means the session end was cancelled. The block is
        // dropped and the timestamp is reset so the next query is evaluated fresh.
        if (message == WmEndSession && wParam == IntPtr.Zero)
        {
            ReleaseShutdownBlock();
            _sessionEndQueried = DateTime.MinValue;
        }
        return IntPtr.Zero;
    }

    internal bool QuerySessionEnd()
    {
        // Queries within 3 seconds reuse the last answer without another recovery save. For
        // example, a query at 0 s blocks, one at 2 s returns false at once, and one at 4 s runs
        // the full check again.
        if (DateTime.UtcNow - _sessionEndQueried < TimeSpan.FromSeconds(3))
            return _sessionEndAllowed;
        _sessionEndQueried = DateTime.UtcNow;
        try
        {
            if (!HasUnsavedSessionWork())
            {
                ReleaseShutdownBlock();
                return _sessionEndAllowed = true;
            }
            // The recovery save runs before the block reason is chosen. An incomplete save selects
            // the other reason text.
            EmergencyRecoverySave();
            var reason = _emergencyRecoveryIncomplete
                ? ShutdownBlockReasonNotCopied : ShutdownBlockReason;
            var hwnd = new WindowInteropHelper(this).Handle;
            // _shutdownBlocked is set only when the Win32 call succeeds, so ReleaseShutdownBlock
            // destroys only a reason that was created.
            if (hwnd != IntPtr.Zero &&
                ShutdownBlockReasonCreate(hwnd, EditorLocalization.Translate(reason)))
            {
                _shutdownBlocked = true;
            }
            return _sessionEndAllowed = false;
        }
        catch (Exception ex)
        {
            // Errors are logged and still answered with false, which keeps the session open.
            CrashSafety.WriteLog("Sign-out check failed; Windows was asked to wait", ex);
            return _sessionEndAllowed = false;
        }
    }

    void ReleaseShutdownBlock()
    {
        // The early return lets this run safely from the hook, from QuerySessionEnd and from
        // Closed.
        if (!_shutdownBlocked) return;
        _shutdownBlocked = false;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
            ShutdownBlockReasonDestroy(hwnd);
    }

    bool HasUnsavedSessionWork()
    {
        // Pending drafts count only when a map is open and not being loaded.
        bool pending = HasPendingInspectorDraft || HasPendingTriggerDraft ||
            OwnedWindows.OfType<WorldRulesWindow>().Any(w => w.HasUnappliedChanges);
        if (!_loadingDocument && _currentMap != null && (HasDocumentChanges || pending))
            return true;
        if (_campaignWorkspace?.HasChanges ?? false)
            return true;
        // Animation and asset-pack windows are found at any depth of ownership.
        return OwnedDescendants(this).Any(w =>
            (w is SpellAnimationWindow animations && animations.HasChanges) ||
            (w is AssetPackStudio studio && studio.HasUnsavedChanges));
    }

    static IEnumerable<Window> OwnedDescendants(Window owner)
    {
        // ToArray takes a snapshot of OwnedWindows before recursing. Descendants are yielded
        // before their owner.
        foreach (var child in owner.OwnedWindows.Cast<Window>().ToArray())
        {
            foreach (var descendant in OwnedDescendants(child))
                yield return descendant;
            yield return child;
        }
    }
}
