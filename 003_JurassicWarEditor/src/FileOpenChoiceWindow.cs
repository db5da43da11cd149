/*
 * Builds a modal window that shows a content document's name and description and lets the user
 * either open it in the editor or, when the document type allows installing, pick a game folder
 * and run a caller-supplied install delegate. The install runs asynchronously. A busy flag and a
 * cancellation token source are shared by the install handler, the Open button and the Closing
 * handler, so closing during an install requests cancellation instead of closing. A separate
 * static helper decides whether a file-opening setup offer should appear by reading a small JSON
 * record of its dismissal, and it writes that record when the offer is dismissed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JurassicWar.Editor.Localization;
using WinForms = System.Windows.Forms;

namespace JurassicWar.Editor;

internal sealed class FileOpenChoiceWindow : Window
{
    private readonly TextBox _folder = new TextBox { MinWidth = 260 };
    private readonly TextBlock _status;
    private readonly Button _install = new Button { Content = "Install to this game", Padding = new Thickness(16, 8, 16, 8) };
    private readonly Button _open;
    private readonly Button _browse = new Button { Content = "Browse…", Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Exists only while an install runs: it is created just before the install delegate is awaited
    /// and disposed and cleared in the finally block, so Closing can cancel only during that span.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Re-entry guard set before the await and cleared in finally; the Open, Install and Closing
    /// handlers all check it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Read by the caller after the dialog ends; only the Open button sets it, so closing the
    /// window leaves it false.
    /// </summary>
    public bool OpenEditor { get; private set; }

    public FileOpenChoiceWindow(
        Window owner,
        string path,
        string description,
        string? gameFolder,
        Func<string, CancellationToken, Task<string>> install)
    {
        Owner = owner;
        Title = "Open Jurassic War content";
        Width = 720; Height = 530; MinWidth = 540; MinHeight = 430;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // FindResource throws if the application's resources lack these keys.
        Background = (Brush)Application.Current.FindResource("StudioSurface");
        Foreground = (Brush)Application.Current.FindResource("StudioText");

        var root = new DockPanel { Margin = new Thickness(24) };
        Content = root;

        var footer = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        // The footer is docked before the scroll view is added, so the scroll view, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        footer.Children.Add(_status);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(actions);
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 82, Padding = new Thickness(14, 8, 14, 8) };
        actions.Children.Add(close);
        _open = new Button { Content = "Open in editor", IsDefault = true, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(16, 8, 16, 8) };
        actions.Children.Add(_open);

        var body = new StackPanel();
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        var header = StudioArtwork.Header(Path.GetFileName(path), "Choose what to do with this Jurassic War document");
        EditorLocalization.SetPreserveText(header, true);
        body.Children.Add(header);
        var summary = new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 18) };
        EditorLocalization.SetPreserveText(summary, true);
        body.Children.Add(summary);

        var type = DocumentShell.TypeOf(path);
        // The folder box, Browse and Install controls are always constructed but are only placed
        // in the window for installable types.
        if (type.CanInstall)
        {
            body.Children.Add(new TextBlock
            {
                // Packs and rule libraries install as authoring libraries (DocumentShell.InstallLibrary), not playable copies.
                Text = type.Kind is StudioDocumentKind.AssetPack or StudioDocumentKind.Rules
                    ? "Add to your game's authoring library" : "Install a playable copy",
                FontWeight = FontWeights.Bold, FontSize = 17
            });
            body.Children.Add(new TextBlock
            {
                Text = "Choose the GAME folder. Your source document stays where it is.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 10)
            });
            var folderPanel = new DockPanel();
            DockPanel.SetDock(_browse, Dock.Right);
            folderPanel.Children.Add(_browse);
            folderPanel.Children.Add(_folder);
            body.Children.Add(folderPanel);
            // A null game folder leaves the box empty for the user to type or browse.
            _folder.Text = gameFolder ?? "";
            _install.Margin = new Thickness(0, 12, 0, 0);
            _install.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(_install);
        }

        _open.Click += (_, _) =>
        {
            // Blocks finishing the dialog mid-install; setting DialogResult also closes the
            // window.
            if (_busy) return;
            OpenEditor = true; DialogResult = true;
        };
        _browse.Click += (_, _) =>
        {
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = EditorLocalization.Translate("Choose your Jurassic War GAME folder"),
                UseDescriptionForTitle = true,
                SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : ""
            };
            if (dialog.ShowDialog() == WinForms.DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };
        _install.Click += async (_, _) =>
        {
            if (_busy) return;
            try
            {
                // Validation runs before the busy state is set, so a validation exception reaches
                // the general catch and shows its message without ever disabling the controls.
                DocumentShell.ValidateGameFolder(_folder.Text);
                _busy = true; _cancel = new CancellationTokenSource(); SetBusy(true);
                _status.Text = "Checking content and preparing installation…";
                // Passing the token lets Closing cancel the delegate; an
                // OperationCanceledException it throws shows the canceled message.
                var installedPath = await install(_folder.Text, _cancel.Token);
                _status.Text = "Installed and verified:\n" + installedPath +
                    (type.Kind is StudioDocumentKind.AssetPack or StudioDocumentKind.Rules
                        ? "\nThis is an authoring library. Open it in the editor and use it in a map to play with it."
                        : "");
                _install.Content = "Install again";
            }
            catch (OperationCanceledException) { _status.Text = "Installation canceled."; }
            catch (Exception exception) { _status.Text = "Installation could not be verified. " + exception.Message; }
            finally
            {
                _busy = false;
                _cancel?.Dispose();
                _cancel = null;
                // Skips re-enabling controls once the window is no longer shown.
                if (IsVisible) SetBusy(false);
            }
        };
        Closing += (_, e) =>
        {
            // Cancels the close rather than leaving a running install behind; the user must close
            // again after the finally block clears the busy flag.
            if (_busy) { e.Cancel = true; _cancel?.Cancel(); _status.Text = "Canceling; waiting for the current safe step to finish…"; }
        };
    }
    /// <summary>
    /// A single assignment chain: the folder box and Browse get !busy, and that same value then
    /// flows to Open and Install.
    /// </summary>
    private void SetBusy(bool busy) => _install.IsEnabled = _open.IsEnabled = (_folder.IsEnabled = _browse.IsEnabled = !busy);
}

internal static partial class FileOpeningSetup
{
    /// <summary>
    /// Raising this makes ShouldOfferAt offer again to anyone whose stored version is lower.
    /// </summary>
    internal const int OfferVersion = 1;
    internal static string StatePath => Path.Combine(CrashSafety.SettingsFolder, "file-opening-setup.json");

    internal static bool ShouldOffer() => ShouldOfferAt(StatePath);

    /// <summary>
    /// Offers until a dismissal of this offer version is recorded; an unreadable record offers
    /// again rather than hiding the setup for good.
    /// </summary>
    internal static bool ShouldOfferAt(string path)
    {
        try
        {
            // Offers when the file is missing, when the JSON deserializes to null, or when the
            // stored version is below OfferVersion; for example, a stored version of 1 with
            // OfferVersion 1 hides the offer.
            return !File.Exists(path)
                || System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllBytes(path)) is not { } state
                || state.Version < OfferVersion;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or
            System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            // These exceptions mean the record could not be read or parsed, so the offer shows
            // again.
            return true;
        }
    }

    internal static bool RecordDismissed(out string? error) => RecordDismissedAt(StatePath, out error);

    internal static bool RecordDismissedAt(string path, out string? error)
    {
        try
        {
            // The record stores the current OfferVersion and the UTC time of dismissal.
            JurassicWar.Core.Formats.AtomicFile.WriteAllBytes(path,
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    new State(OfferVersion, DateTime.UtcNow)));
            error = null;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            // Failure returns false with the message instead of throwing, and leaves reporting to
            // the caller.
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Serialized with default System.Text.Json naming, so the JSON properties are Version and
    /// DismissedUtc.
    /// </summary>
    private sealed record State(int Version, DateTime DismissedUtc);
}
