/*
 * Keeps process-wide state for the studio's windows and its failure handling. CloseQuestion tracks
 * at most one pending close question per window in a static dictionary: Begin registers a
 * completion source, Pending exposes its task, and disposing the returned scope removes the entry
 * and completes the task. CrashSafety hooks the dispatcher, AppDomain and task scheduler failure
 * channels once. For each dispatcher failure it logs, asks every main window for an emergency
 * recovery copy and counts failures in a ten-second window, then shows a warning; its result
 * decides whether WPF treats the exception as handled. Logs go to one file per failure with a
 * 50-file cap, or to a ring log when Fix166Robust.DiagnosticLogs is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>One window may ask only one native close question at a time.</summary>
internal static class CloseQuestion
{
    /// <summary>
    /// Static and unlocked, so it is shared across every window in the process; an entry exists
    /// only while its scope is undisposed.
    /// </summary>
    private static readonly Dictionary<Window, TaskCompletionSource> Open = new();

    /// <summary>Returns a scope that ends the question; a scope that does nothing when a question is already open.</summary>
    internal static IDisposable? Begin(Window window)
    {
        // A second Begin for the same window gets a scope with a null window, whose Dispose
        // returns at once, so it neither removes nor completes the first question.
        if (Open.ContainsKey(window))
            return new Scope(null, null);
        // RunContinuationsAsynchronously keeps code awaiting Pending from running inline inside
        // Dispose when the result is set.
        var answered = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Open[window] = answered;
        return new Scope(window, answered);
    }

    /// <summary>Returns the task of the open question, or null when none is open.</summary>
    internal static Task? Pending(Window window) =>
        Open.TryGetValue(window, out var answered) ? answered.Task : null;

    private sealed class Scope(Window? window, TaskCompletionSource? answered)
        : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed || window is null)
                return;
            _disposed = true;
            // The entry is removed only if it still holds this scope's source, so a stale scope
            // disposed late cannot clear a newer question; its own task is completed either way.
            if (CloseQuestion.Open.TryGetValue(window, out var pending)
                && ReferenceEquals(pending, answered))
            {
                CloseQuestion.Open.Remove(window);
            }
            // A non-null window only comes from Begin's second path, which always pairs it with a
            // source, so the null-forgiving access holds.
            answered!.TrySetResult();
        }
    }
}

/// <summary>
/// Last-resort protection for the studio. Unhandled failures are logged, open
/// work is copied to recovery and the user is warned.
/// </summary>
internal static class CrashSafety
{
    /// <summary>
    /// Guards only RecentFailures; _reporting and _suppressed are read and written without it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Timestamps of dispatcher failures, trimmed to the last ten seconds whenever a new failure
    /// arrives.
    /// </summary>
    private static readonly Queue<DateTime> RecentFailures = new();
    /// <summary>
    /// A storm needs more than five failures in the window, so the sixth within ten seconds makes
    /// the failure permanent.
    /// </summary>
    internal const int StormLimit = 5;
    private static bool _installed, _reporting;
    private static int _suppressed;

    /// <summary>Test seam that replaces the warning dialog.</summary>
    internal static Action<string>? ReportOverride
    {
        get; set;
    }

    internal static string SettingsFolder =>
        StudioFolders.SettingsFolder;

    internal static string CrashFolder =>
        Path.Combine(SettingsFolder, "CrashLogs");

    /// <summary>
    /// Repeat calls return early, so a second Application adds no handlers. A false result from
    /// HandleDispatcherException leaves the exception unhandled.
    /// </summary>
    internal static void Install(Application app)
    {
        if (_installed)
            return;
        _installed = true;
        app.DispatcherUnhandledException += (_, e) =>
            e.Handled = HandleDispatcherException(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            WriteLog("AppDomain.UnhandledException"
                + (e.IsTerminating ? " (terminating)" : ""),
                e.ExceptionObject as Exception);
            // Recovery is attempted only when the runtime is terminating; other AppDomain failures
            // are just logged.
            if (e.IsTerminating)
                _ = TryEmergencyRecovery(app.Dispatcher);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            WriteLog("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marking the exception observed keeps it from escalating, so task failures are only
            // logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Conditions after which WPF keeps running but the process is no longer
    /// trustworthy.
    /// </summary>
    internal static bool IsFatal(Exception ex)
    {
        // Unwraps reflection wrappers so a fatal exception thrown inside an invoked method still
        // counts as fatal.
        while (ex is System.Reflection.TargetInvocationException
               && ex.InnerException is { } inner)
        {
            ex = inner;
        }
        // An AggregateException is fatal when any inner exception is, checked recursively.
        return ex is OutOfMemoryException or StackOverflowException
            or AccessViolationException or InvalidProgramException
            or BadImageFormatException or System.Runtime.InteropServices.SEHException
            or TypeInitializationException
               || ex is AggregateException aggregate
                   && aggregate.InnerExceptions.Any(IsFatal);
    }

    internal static bool HandleDispatcherException(Exception ex)
    {
        // While the warning dialog is open, nested non-fatal failures are absorbed silently. Fatal
        // ones fall through and are still logged, recovered and counted.
        if (_reporting)
        {
            if (!IsFatal(ex))
            {
                // True only for the first nested failure, so one log entry stands for the burst
                // and the rest are only counted.
                if (_suppressed++ == 0)
                    WriteLog("Dispatcher.UnhandledException (repeated while "
                        + "the warning was open)", ex);
                return true;
            }
        }
        var report = WriteLog("Dispatcher.UnhandledException", ex);
        var recovery = TryEmergencyRecovery(
            Application.Current?.Dispatcher);
        int recent;
        // Example: failures at 0s, 3s and 12s; at 12s the 0s entry is over ten seconds old and
        // dropped, leaving recent = 2.
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            RecentFailures.Enqueue(now);
            while (RecentFailures.Count > 0
                   && now - RecentFailures.Peek() > TimeSpan.FromSeconds(10))
            {
                RecentFailures.Dequeue();
            }
            recent = RecentFailures.Count;
        }
        // Permanent means the process can no longer be trusted, or the studio is
        // now thrashing in a tight failure storm.
        var storm = recent > StormLimit;
        var permanent = IsFatal(ex) || storm;
        var cause = ex is System.Reflection.TargetInvocationException { InnerException: { } d }
            ? d : ex;
        // With StormLimit 5, recent 3 warns of 3 more times and recent 4 of 2. Recent 5 takes the
        // singular branch, and recent 6 is a storm that says the studio must close. Recent 1 or 2
        // gives the still-running text.
        var message = "World Studio hit an unexpected problem and stopped that action:\n\n"
            + cause.Message + "\n\n"
            + (recovery.Length > 0 ? recovery + "\n\n" : "")
            + (report != null ? "Details were written to " + report + "\n\n" : "")
            + (permanent
                ? "The studio must close. Reopen it and use File → Recover document… "
                  + "to restore your work."
                : recent > 2 && StormLimit + 1 - recent == 1
                    ? $"This problem has happened {recent} times in a few seconds. "
                      + "Save your work now (use Save As if you are unsure). "
                      + "If it happens 1 more time, the studio closes to protect your work."
                : recent > 2
                    ? $"This problem has happened {recent} times in a few seconds. "
                      + "Save your work now (use Save As if you are unsure). "
                      + $"If it happens {StormLimit + 1 - recent} more times, the studio "
                      + "closes to protect your work."
                    : "The studio is still running. Save your work "
                      + "(use Save As if you are unsure), then restart the studio "
                      + "if anything looks wrong.");
        // Only fatal failures get here while a warning is open, so this logs and recovers without
        // a second dialog and returns false.
        if (_reporting)
            return !permanent;
        _reporting = true;
        _suppressed = 0;
        try
        {
            // The test hook replaces the dialog entirely.
            if (ReportOverride is { } report_test)
            {
                report_test(message);
            }
            else
            {
                // Prefers the active visible window as owner, falling back to MainWindow. An
                // invisible owner is dropped and an ownerless box is shown instead.
                var owner = Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w.IsVisible)
                    ?? Application.Current?.MainWindow;
                if (owner is { IsVisible: true })
                    MessageBox.Show(owner, message, "Jurassic War World Studio",
                        MessageBoxButton.OK,
                        permanent ? MessageBoxImage.Error : MessageBoxImage.Warning);
                else
                    MessageBox.Show(message, "Jurassic War World Studio",
                        MessageBoxButton.OK,
                        permanent ? MessageBoxImage.Error : MessageBoxImage.Warning);
            }
        }
        catch (Exception reportEx)
        {
            WriteLog("Crash report display failed", reportEx);
        }
        finally
        {
            // Runs even if the dialog throws. _suppressed counts every nested failure and the
            // first was already logged, so 4 nested failures are summarised as 3 more.
            _reporting = false;
            if (_suppressed > 1)
                WriteLog($"{_suppressed - 1} more failures were suppressed while "
                    + "the warning was open", null);
            _suppressed = 0;
        }
        return !permanent;
    }

    /// <summary>
    /// Separates the true crash channels from caught service failures.
    /// </summary>
    internal static bool IsCrashSource(string source) =>
        source.StartsWith("Dispatcher.", StringComparison.Ordinal)
        || source.StartsWith("AppDomain.", StringComparison.Ordinal)
        || source.StartsWith("TaskScheduler.", StringComparison.Ordinal)
        || source == "Crash report display failed"
        || source == "Emergency recovery failed"
        || source.Contains("more failures were suppressed", StringComparison.Ordinal);

    /// <summary>
    /// Returns the written file path, or null after an IO, access, argument or unsupported-path
    /// error; other exceptions propagate to the caller.
    /// </summary>
    internal static string? WriteLog(string source, Exception? ex)
    {
        // Each call writes its own file named by millisecond time and process id, so two processes
        // writing in the same millisecond get different names.
        if (!Fix166Robust.DiagnosticLogs)
        {
            try
            {
                Directory.CreateDirectory(CrashFolder);
                var path = Path.Combine(CrashFolder,
                    $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.log");
                var sb = new StringBuilder();
                sb.AppendLine("Jurassic War World Studio "
                    + typeof(CrashSafety).Assembly.GetName().Version);
                sb.AppendLine("Time: " + DateTime.Now.ToString("O"));
                sb.AppendLine("Source: " + source);
                sb.AppendLine("OS: " + Environment.OSVersion
                    + " · .NET " + Environment.Version);
                sb.AppendLine();
                sb.AppendLine(ex?.ToString() ?? "(no exception object)");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                // Keeps the 50 newest crash logs by last write time; a file that cannot be deleted
                // is skipped.
                foreach (var stale in new DirectoryInfo(CrashFolder)
                             .GetFiles("crash-*.log")
                             .OrderByDescending(f => f.LastWriteTimeUtc)
                             .Skip(50))
                {
                    try
                    {
                        stale.Delete();
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                return path;
            }
            catch (Exception logEx) when (logEx is IOException
                or UnauthorizedAccessException or ArgumentException
                or NotSupportedException)
            {
                return null;
            }
        }
        try
        {
            // Crash channels go to CrashFolder under "crash"; any other source, such as a caught
            // service failure, goes to the diagnostics folder under "notes".
            var crash = IsCrashSource(source);
            return StudioLog.WriteRing(crash ? CrashFolder : StudioFolders.DiagnosticsFolder,
                crash ? "crash" : "notes", source, ex, true);
        }
        catch (Exception logEx) when (logEx is IOException
            or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns text for the warning: empty with no dispatcher or once shutdown has begun, otherwise
    /// the recovery summary, or a fallback notice when the save throws.
    /// </summary>
    internal static string TryEmergencyRecovery(
        System.Windows.Threading.Dispatcher? dispatcher)
    {
        if (dispatcher is null || dispatcher.HasShutdownStarted)
            return "";
        try
        {
            // The save touches windows, so it runs on the UI thread. It runs directly when already
            // there, otherwise at Send priority with a ten-second wait.
            return dispatcher.CheckAccess()
                ? EmergencyRecoverySave()
                : dispatcher.Invoke(EmergencyRecoverySave,
                    System.Windows.Threading.DispatcherPriority.Send,
                    System.Threading.CancellationToken.None,
                    TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            WriteLog("Emergency recovery failed", ex);
            return "The emergency recovery copy could not be written; "
                + "your last automatic recovery copy (up to 30 seconds old) is kept.";
        }
    }

    /// <summary>
    /// Merges the results of every open MainWindow. The window list is copied with ToArray before
    /// any window saves.
    /// </summary>
    internal static string EmergencyRecoverySave()
    {
        var saved = new List<string>();
        bool incompleteCopy = false;
        foreach (var window in (Application.Current?.Windows.OfType<MainWindow>()
                                ?? Enumerable.Empty<MainWindow>()).ToArray())
        {
            saved.AddRange(window.EmergencyRecoverySave());
            incompleteCopy |= window.EmergencyRecoveryIncomplete;
        }
        // With nothing saved and nothing incomplete the result is "", so the warning omits the
        // recovery paragraph.
        var copies = saved.Count == 0 ? ""
            : "Recovery copies were written (File → Recover document…):\n"
              + string.Join("\n", saved);
        return copies + (incompleteCopy
            ? (copies.Length > 0 ? "\n\n" : "")
              + "Some current edits or unapplied fields could not be copied to "
              + "recovery. Save your work now; an automatic copy may still be in progress."
            : "");
    }
}
