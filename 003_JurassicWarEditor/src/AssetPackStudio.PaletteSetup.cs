/*
 * Recovers a saved asset draft: the file is loaded on a worker task, then applied only if the
 * studio's sound mode matches and nothing changed meanwhile, after which undo history is reset.
 */
namespace JurassicWar.Editor;

using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

public sealed partial class AssetPackStudio : Window
{
    private async Task<bool> RecoverAssetDraftAsync(string path, long recoverRevision, CustomAssetPack recoverPack, CancellationToken token)
    {
        AssetPackDraft draft = await Task.Run(() => AssetPackDraft.Load(path), token);
        token.ThrowIfCancellationRequested();
        if (draft.SoundsOnly != _soundsOnly) throw new InvalidDataException("Open this recovery in its original unit or campaign sound studio.");
        // If the studio was closed, the content changed or the pack was replaced since the request
        // started, the loaded draft is discarded rather than overwriting newer edits.
        if (_assetClosed || recoverRevision != _guideContentChange || !ReferenceEquals(recoverPack, _pack))
        {
            _status.Text = "The draft changed while recovering. Your edits were kept.";
            return false;
        }
        RestoreAssetDraft(draft);
        InitializeAssetHistory();
        _assetRecoveryRevision = -1;
        _status.Text = "Recovered asset draft. Save as… keeps a permanent pack; the original recovery remains available.";
        return true;
    }
}
