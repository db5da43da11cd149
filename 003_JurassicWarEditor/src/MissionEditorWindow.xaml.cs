/*
 * Opens a modal sound studio for a mission path: game assets are ensured, palette and unit data
 * checked, then the studio is built and shown, with any failure reported in a message box.
 */
using JurassicWar.Render;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private sealed record OiListSummary(
        int HeadOffset,
        int TailOffset,
        int NodeCount,
        int ZeroCount,
        int NonZeroCount,
        int ValidItemCount);

    private async void OpenMissionEventEditorAsync(string path, System.Action<string> attach)
    {
        try
        {
            if (!await EnsureGameAssets(false)) return;
            if (_pal is null || _unitTrs is null) return;
            // A null result skips showing a dialog.
            var studio = await CreateMissionSoundStudioAsync(path, attach);
            studio?.ShowDialog();
        }
        catch (System.Exception ex)
        {
            // Being async void, the method must catch here, or exceptions would escape to the
            // dispatcher.
            MessageBox.Show(this, ex.Message, "Campaign sounds",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }
}
