using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// The sending side of a running playtest's live-art link (MapPlaytestWindow.SendLiveArtAsync):
/// a painter's button that shows its unsaved art in the test, and an Auto toggle that sends again
/// after every committed edit.
/// </summary>
internal sealed class LiveArtSender
{
    private readonly Func<Guid?> _packId;
    private readonly Func<CustomAssetPack?> _candidate;
    private readonly Action<string> _report;
    private bool _sending;

    internal Button Button { get; }
    internal ToggleButton Auto { get; }
    /// <summary>Why sending is not possible now; null when it is.</summary>
    internal string? Reason { get; private set; }

    internal LiveArtSender(Window owner, Func<Guid?> packId, Func<CustomAssetPack?> candidate, Action<string> report)
    {
        _packId = packId;
        _candidate = candidate;
        _report = report;
        Button = StudioUi.IconButton(StudioUi.Vector("M2,3 H14 V11 H2 Z M6,14 H10 M8,11 V14"), "Show in running test\nShows this unsaved art in the running playtest (Ctrl+Enter)", "Show in running test", () => _ = SendAsync());
        Auto = StudioUi.TextToggleButton(new ToggleButton { Content = "Auto" }, "Shows every committed edit in the running test");
        // The button follows the running tests; refreshing when the window gets focus keeps it current.
        owner.Activated += (_, _) => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        Reason = MapPlaytestWindow.LiveTargets(_packId()).note;
        Button.IsEnabled = Reason is null && !_sending;
    }

    /// <summary>Sends the art again when Auto is on; called after each committed edit.</summary>
    internal void Committed()
    {
        if (Auto.IsChecked == true) _ = SendAsync();
    }

    internal async Task SendAsync()
    {
        Refresh();
        if (_sending) return;
        var (targets, note) = MapPlaytestWindow.LiveTargets(_packId());
        if (targets.Count == 0 || _packId() is not { } id) { _report(note ?? "No playtest uses this pack."); return; }
        if (_candidate() is not { } pack) { _report("There is no art to show yet."); return; }
        _sending = true;
        Button.IsEnabled = false;
        try
        {
            var bytes = await Task.Run(pack.Encode);
            foreach (var target in targets)
            {
                var outcome = await target.SendLiveArtAsync(id, pack.Name, bytes);
                _report(outcome.Error ?? outcome.Refused
                    ?? (outcome.Busy ? "The running test is busy reloading. Try again in a moment."
                    : outcome.Unchanged ? "The running test already shows this art."
                    : MapPlaytestWindow.LiveShownStatus(pack.Name)));
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _report(exception.Message);
        }
        finally
        {
            _sending = false;
            Refresh();
        }
    }
}
