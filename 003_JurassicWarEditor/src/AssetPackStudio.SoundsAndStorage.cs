/*
 * Implements the sound-slot actions, the lifecycle of the asset pack file (new, open, save,
 * save-as, close) and a palette-rendered image cache. Sound edits change _pack.Sounds and raise
 * _pack.Version, then call Changed and BindSounds. Open and save run through AssetStorageAsync. It
 * lets only one storage job run at a time, disables the window while it runs, cancels image and
 * audio imports, and turns the expected exception types into status text. _guideContentChange is a
 * revision counter: async loads and close approval read it first and give up if it moved. Images
 * are cached in a size-bounded least-recently-used list, keyed by a SHA-256 of the pixel array.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;


using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using Microsoft.Win32;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Does nothing unless a sound row is selected and no audio import is running, which is when
    /// _audioImportCancellation is non-null.
    /// </summary>
    private async void ImportSound()
    {
        if (SoundAction is not { } row || _audioImportCancellation is not null) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Audio files|*.wav;*.mp3;*.ogg;*.oga;*.opus;*.flac;*.m4a;*.aac;*.aif;*.aiff;*.aifc;*.wma;*.webm;*.mp4;*.amr|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        await ImportSoundFileAsync(dialog.FileName, row.Resource);
    }

    /// <summary>
    /// Pending property edits are applied first so SoundEditOwner sees the current selection. Any
    /// existing sound with the same resource and owner is replaced, so each pair has at most one
    /// entry.
    /// </summary>
    private void AttachSound(CustomAssetPack.Sound sound)
    {
        ApplyProperties();
        // A private sound needs an independent asset as its owner. Scenery audio is exempt.
        if (_soundForAsset.IsChecked == true && !SceneryAudio && Selected is not { Independent: true })
            throw new InvalidDataException("Choose an independent asset for private sounds.");
        sound.Asset = SoundEditOwner();
        if (SceneryAudio)
        {
            // Ambient sounds carry their own repeat interval and volume, and they need pack
            // version 4 or later.
            ReadAmbientSettings(out var interval, out var volume);
            sound.IntervalSeconds = interval; sound.VolumePercent = volume;
            _pack.Version = Math.Max(_pack.Version, 4);
        }
        else _pack.Version = Math.Max(_pack.Version, _pack.Assets.Count == 0 ? 3 : sound.Asset is null ? 1 : 2);
        // Validation runs before the old entry is removed, so a rejected sound leaves the pack
        // unchanged.
        ValidatePreparedSound(sound);
        _pack.Sounds.RemoveAll(s => s.Resource == sound.Resource && s.Asset == sound.Asset);
        _pack.Sounds.Add(sound);
        Changed();
        BindSounds();
    }

    /// <summary>
    /// Moves the map-wide replacement for the selected slot onto the selected independent asset.
    /// Other assets then fall back to the original game sound.
    /// </summary>
    private void MakeSoundPrivate()
    {
        ApplyProperties();
        if (Selected is not { Independent: true } asset || SceneryAudio)
            throw new InvalidDataException("Choose an independent unit or building to give it a private sound.");
        if (SoundAction is not { } row) return;
        var source = _pack.Sounds.FirstOrDefault(s => s.Asset is null && s.Resource == row.Resource);
        if (source is null)
        {
            _soundPlaybackStatus.Text = "This slot has no map-wide replacement to move.";
            return;
        }
        // If the asset already has its own sound for this resource, the map-wide entry is dropped.
        // Reassigning it would leave two entries for the same pair.
        if (_pack.Sounds.FirstOrDefault(s => s.Asset == asset.Id && s.Resource == row.Resource) is null)
            source.Asset = asset.Id;
        else _pack.Sounds.Remove(source);
        _pack.Version = Math.Max(_pack.Version, 2);
        _soundForAsset.IsChecked = true;
        Changed(); BindSounds();
        _soundPlaybackStatus.Text =
            "This asset keeps its custom sound. Other units inherit the original game sound.";
    }
    /// <summary>
    /// Removes overrides only in the scope chosen by Applies to, so the map-wide and per-asset
    /// entries are handled separately.
    /// </summary>
    private void RemoveSoundAssignment()
    {
        if (SoundAction is not { } row) return;
        var owner = SoundEditOwner();
        var targets = _pack.Sounds.Where(s => s.Resource == row.Resource && s.Asset == owner).ToArray();
        if (targets.Length == 0)
        {
            _soundPlaybackStatus.Text = "No override in this scope. Change Applies to to edit a different scope.";
            return;
        }
        FlushAssetHistory();
        // If the ambience draft is among the deleted sounds it is discarded. Otherwise it is
        // committed first so pending ambient edits are not lost when the list is rebuilt.
        if (_ambienceDraftSound is not null && targets.Contains(_ambienceDraftSound)) ClearAmbienceDraft();
        else CommitAmbienceDraft();
        _pack.Sounds.RemoveAll(s => s.Resource == row.Resource && s.Asset == owner);
        Changed(); BindSounds();
    }
    private void ExportSoundAssignment()
    {
        // A null result from SoundBytes means there is nothing to export. Without a sound name,
        // resource 7 gives the default file name sound-007.wav.
        var bytes = SoundBytes(false); if (bytes is null) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Wave audio|*.wav",
            FileName = (EffectiveSound(SoundAction.Resource)?.Name ?? $"sound-{SoundAction.Resource:000}") + ".wav"
        };
        if (dialog.ShowDialog(this) == true) File.WriteAllBytes(dialog.FileName, bytes);
    }

    /// <summary>
    /// The interval must parse and fall within 2 to 300 seconds, so "1" or "abc" throws. The volume
    /// is the slider value rounded to a whole number, with no range check here.
    /// </summary>
    private void ReadAmbientSettings(out int interval, out int volume)
    {
        if (!int.TryParse(_ambientInterval.Text, out interval) || interval is < 2 or > 300)
            throw new InvalidDataException("Repeat interval must be 2–300 seconds.");
        volume = (int)Math.Round(_ambientVolume.Value);
    }
    private void ApplyAmbientSettings()
    {
        // Needs scenery audio with an effective sound in slot 0 before the draft is committed.
        if (!(SceneryAudio && EffectiveSound(0) is not null))
            throw new InvalidDataException("Attach an ambience sound first.");
        CommitAmbienceDraft();
        BindSounds();
    }

    /// <summary>
    /// Lists the exception types treated as expected, user-facing failures. Any other exception
    /// propagates to the caller.
    /// </summary>
    private static bool AssetStorageError(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException
            or OverflowException or InvalidOperationException or JsonException;

    /// <summary>
    /// Runs one storage operation at a time. It returns false without running anything if another
    /// operation is running or the studio is closed. The token passed to the operation is cancelled
    /// by ConfirmAsync.
    /// </summary>
    private async Task<bool> AssetStorageAsync(Func<CancellationToken, Task<bool>> operation)
    {
        if (_assetStorageBusy || _assetClosed) return false;
        using var cancellation = new CancellationTokenSource();
        _assetStorageCancellation = cancellation;
        _assetStorageBusy = true;
        var content = Content as UIElement;
        // The window content is disabled for the duration so no edit can change the pack
        // mid-operation.
        if (content is not null) content.IsEnabled = false;
        // Pending image and audio imports are cancelled so they cannot write into the pack while
        // it is loaded or saved.
        _imageImportCancellation?.Cancel();
        _audioImportCancellation?.Cancel();
        try
        {
            return await operation(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // After the studio closes, the status text is left alone.
            if (!_assetClosed) _status.Text = "Asset operation cancelled. Your draft is unchanged.";
            return false;
        }
        catch (Exception exception) when (AssetStorageError(exception))
        {
            if (!_assetClosed) _status.Text = "Cannot complete asset operation: " + exception.Message;
            return false;
        }
        finally
        {
            // The finally block always clears the busy state. Content is re-enabled only while the
            // window is still open.
            _assetStorageCancellation = null;
            _assetStorageBusy = false;
            if (content is not null && !_assetClosed) content.IsEnabled = true;
        }
    }

    /// <summary>
    /// Blocks on a task without freezing the UI. A nested dispatcher frame keeps pumping messages
    /// until a thread-pool continuation posts a request to end the frame. GetResult then returns
    /// the value or rethrows the task's own exception rather than an AggregateException.
    /// </summary>
    private static T AwaitResponsive<T>(Task<T> task)
    {
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            var dispatcher = Dispatcher.CurrentDispatcher;
            task.ContinueWith(_ => dispatcher.BeginInvoke(new Action(() => frame.Continue = false)),
                TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Errors of the expected kinds become a message box owned by the main window. If there is no
    /// main window, the message is not shown.
    /// </summary>
    private static void AddAsyncButton(Panel panel, string text, Func<Task> action)
    {
        AddButton(panel, text, async () =>
        {
            try
            {
                await action();
            }
            catch (Exception exception) when (AssetStorageError(exception))
            {
                if (Application.Current?.MainWindow is { } owner)
                    MessageBox.Show(owner, exception.Message, "Custom asset pack");
            }
        });
    }

    /// <summary>
    /// Sound-only packs start at version 3, other packs at 1. Raising the revision makes any load
    /// still in flight discard its result.
    /// </summary>
    private async Task NewPackAsync()
    {
        if (!await ConfirmAsync()) return;
        ClearAmbienceDraft(); ClearArtworkDraft();
        _pack = new() { Version = _soundsOnly ? 3 : 1 }; _path = null; _assetSourceHash = null; _protectedSource = null; _dirty = false; _guideContentChange++; Bind();
        InitializeAssetHistory(); UpdateAssetStudioTitle();
    }

    private async Task OpenAsync()
    {
        if (!await ConfirmAsync()) return;
        var dialog = new OpenFileDialog { Filter = "Custom asset packs|*.jwassets" };
        if (dialog.ShowDialog(this) == true) await OpenPathAsync(dialog.FileName);
    }

    /// <summary>
    /// The revision and pack are captured before loading. If either changed by the time the file is
    /// read on the thread pool, the load is rejected rather than overwriting newer edits.
    /// </summary>
    public async Task<bool> OpenPathAsync(string path)
    {
        var revision = _guideContentChange;
        var current = _pack;
        return await AssetStorageAsync(async _ =>
        {
            var (pack, hash) = await Task.Run(() => CustomAssetPack.LoadWithHash(path));
            if (revision != _guideContentChange || !ReferenceEquals(current, _pack))
                throw new InvalidOperationException("This asset form already changed.");
            // The drafts belong to the pack being replaced, as New pack drops them.
            ClearAmbienceDraft(); ClearArtworkDraft();
            _pack = pack;
            _path = Path.GetFullPath(path);
            // The file hash serves as the expected source edition for later saves.
            // _protectedSource marks the pack as loaded from a file: if it later has no path,
            // saving gives it fresh identities.
            _assetSourceHash = hash;
            _protectedSource = hash;
            _dirty = false;
            _guideContentChange++;
            Bind();
            InitializeAssetHistory();
            UpdateAssetStudioTitle();
            return true;
        });
    }

    internal Task<bool> SavePathAsync(string path) => SavePathCoreAsync(path, false);
    internal Task<bool> SaveAsPathAsync(string path) => SavePathCoreAsync(path, true);
    private static (CustomAssetPack Pack, string Hash) ReadAssetSourceSnapshot(string path) =>
        CustomAssetPack.LoadWithHash(path);

    /// <summary>
    /// Passes only when the expected value is 64 characters, the path is not a reparse point, the
    /// file is at most 1,073,741,824 bytes and its SHA-256 hex matches ignoring case. Every other
    /// case, including read or access errors, ends in the exception below.
    /// </summary>
    private static void ValidateAssetSourceEdition(string path, string expected, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            if (expected?.Length == 64 &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
                if (source.Length <= 1_073_741_824 &&
                    Convert.ToHexString(SHA256.HashData(source)).Equals(expected,
                        StringComparison.OrdinalIgnoreCase))
                    return;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        throw new InvalidDataException(
            "The asset pack changed outside this editor, or its original edition is " +
            "unavailable. Save as a separate pack to preserve both versions, or reopen " +
            "the intended file before saving.");
    }

    /// <summary>
    /// Validation and snapshotting run synchronously before the storage job starts. The artwork
    /// draft and property edits are committed first so the snapshot contains them.
    /// </summary>
    private async Task<bool> SavePathCoreAsync(string path, bool newIdentity)
    {
        if (_assetStorageBusy || _assetClosed) return false;
        try
        {
            ValidateSaveDestination(path);
            CommitArtworkDraft();
            ApplyProperties();
            if (_soundsOnly && (_pack.Assets.Count > 0 || _pack.Sounds.Exists(s => s.Asset is not null)))
                throw new InvalidDataException("Choose a sound-only pack for campaign audio.");
            FlushAssetHistory();
            var snapshot = TypedSnapshot();
            // Paths are compared as full paths ignoring case, so a save to the same file under a
            // different spelling still counts as replacing the source.
            var replacesSource = _path is not null &&
                string.Equals(Path.GetFullPath(_path), Path.GetFullPath(path),
                    StringComparison.OrdinalIgnoreCase);
            var expectedSource = _assetSourceHash;
            var expectedStamp = _assetSourceStamp;
            // Identities are renewed for a pack that was opened but has no path, or for save-as to
            // a different file. Save-as to the same file keeps them.
            var renew = _path is null && _protectedSource is not null ||
                (newIdentity && _path is not null && !string.Equals(Path.GetFullPath(_path), Path.GetFullPath(path),
                    StringComparison.OrdinalIgnoreCase));
            // Renewal works on the snapshot, so the live pack keeps its ids unless the save
            // applies the mapping.
            Dictionary<Guid, Guid> renewed = renew ? RenewIdentity(snapshot) : null;
            var revision = _guideContentChange;
            var current = _pack;
            return await AssetStorageAsync(token => SaveAssetDocumentAsync(path, snapshot, replacesSource,
                expectedSource, expectedStamp, renewed, renewed?.Count ?? 0, revision, current, token));
        }
        catch (Exception exception) when (AssetStorageError(exception))
        {
            _status.Text = "Cannot save asset pack: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// By default each distinct asset id is mapped to a new GUID and the pack gets a new id.
    /// Produces links and sound owners are rewritten through the same mapping so references stay
    /// consistent. Ids not in the mapping are left as they are.
    /// </summary>
    private static Dictionary<Guid, Guid> RenewIdentity(CustomAssetPack pack,
        Dictionary<Guid, Guid> mapping = null, Guid? packId = null)
    {
        mapping ??= pack.Assets.Select(a => a.Id).Distinct().ToDictionary(id => id, _ => Guid.NewGuid());
        pack.Id = packId ?? Guid.NewGuid();
        foreach (var asset in pack.Assets)
        {
            if (mapping.TryGetValue(asset.Id, out var ownerId)) asset.Id = ownerId;
            if (asset.Produces is { } producedId && mapping.TryGetValue(producedId, out var newProducedId))
                asset.Produces = newProducedId;
        }
        foreach (var sound in pack.Sounds)
            if (sound.Asset is { } ownerId && mapping.TryGetValue(ownerId, out var newOwner))
                sound.Asset = newOwner;
        return mapping;
    }

    private async Task<bool> SaveAsync(bool saveAs = false)
    {
        if (_assetStorageBusy || _assetClosed) return false;
        // A map's own copy (Assets or AssetPacks folder) is never written over, so it is saved
        // under another name as a new pack, as the refusal asks.
        var mapCopy = _path is not null && CustomAssetPack.IsDependencyCopy(_path);
        // Saving a map's copy is always turned into save-as, which also makes SavePathCoreAsync
        // renew identities when the path differs.
        saveAs |= mapCopy;
        var path = saveAs ? null : _path;
        if (path is null)
        {
            // The pack name is trimmed and invalid file-name characters become underscores, so "
            // My: pack " suggests "My_ pack.jwassets".
            var protectedName = _protectedSource is not null &&
                !string.IsNullOrWhiteSpace(_pack.Name)
                    ? new string(_pack.Name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".jwassets"
                    : "My assets.jwassets";
            var dialog = new SaveFileDialog
            {
                Filter = "Custom asset pack|*.jwassets", DefaultExt = ".jwassets",
                // A map's copy offers the pack's name, not the copy's own file name the save refuses.
                FileName = _path is null || mapCopy ? protectedName : Path.GetFileName(_path)
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        return await SavePathCoreAsync(path, saveAs);
    }

    internal bool HasUnsavedChanges => _dirty;

    /// <summary>
    /// While a storage job runs, it asks that job to cancel and refuses. With no unsaved changes it
    /// proceeds. Yes proceeds only if the save succeeds, No proceeds without saving, and Cancel
    /// refuses.
    /// </summary>
    internal async Task<bool> ConfirmAsync()
    {
        if (_assetStorageBusy)
        {
            _assetStorageCancellation?.Cancel();
            _status.Text = "Cancelling the current asset operation. Try again when it finishes.";
            return false;
        }
        if (!_dirty) return true;
        var answer = MessageBox.Show(this, "Save this asset pack before continuing?",
            "Unsaved asset pack", MessageBoxButton.YesNoCancel);
        return answer == MessageBoxResult.No || (answer == MessageBoxResult.Yes && await SaveAsync(false));
    }

    /// <summary>
    /// Approval is cleared first, so a failed attempt never leaves a stale approval behind.
    /// </summary>
    internal async Task<bool> TryApproveCloseAsync()
    {
        _assetCloseApproved = false;
        if (!await ConfirmAsync()) return false;
        var revision = _guideContentChange;
        var recovery = _assetRecoveryTask;
        if (recovery is not null)
        {
            // Recovery errors of the expected kinds do not block the close.
            try { await recovery; }
            catch (Exception exception) when (AssetStorageError(exception)) { }
        }
        // If the revision moved while awaiting, the user edited during the close, so approval is
        // withheld.
        if (revision != _guideContentChange)
        {
            _status.Text = "The asset draft changed during close. Review and close it again.";
            return false;
        }
        _assetCloseApproved = true;
        return true;
    }

    internal void ResetCloseApproval() => _assetCloseApproved = false;

    /// <summary>
    /// Closing is always cancelled at first because the confirmation is async. The flag stops a
    /// second prompt while one is open. Once approved, Close is posted again and passes through the
    /// early return.
    /// </summary>
    private async void AssetStudioClosing(object sender, CancelEventArgs e)
    {
        if (_assetCloseApproved) return;
        e.Cancel = true;
        if (_assetConfirmingClose) return;
        _assetConfirmingClose = true;
        using var guard = CloseQuestion.Begin(this);
        try
        {
            if (await TryApproveCloseAsync())
                // Do not re-enter Close synchronously while the dialog's guard is still disposing.
                Dispatcher.BeginInvoke(() => { Close(); if (!_assetClosed) ResetCloseApproval(); });
        }
        finally { _assetConfirmingClose = false; }
    }
    /// <summary>
    /// The image is scaled down only when maximumDimension is set. For example, 200×100 with a
    /// maximum of 64 gives a scale of 0.32 and a 64×32 image. Keys that are not byte arrays get an
    /// all-zero digest, so the key object and sizes alone tell them apart.
    /// </summary>
    private BitmapSource CachedAssetImage(object key, int width, int height, Func<byte[]> pixels,
        int maximumDimension = 0)
    {
        var scale = maximumDimension > 0
            ? Math.Min(1, (double)maximumDimension / Math.Max(width, height))
            : 1;
        var target = Math.Max(1, (int)Math.Round(width * scale));
        var targetHeight = Math.Max(1, (int)Math.Round(height * scale));
        _assetImages ??= new();
        _assetImageOrder ??= new();
        var bytes = key as byte[];
        Span<byte> digest = stackalloc byte[32];
        digest.Clear();
        if (bytes is not null)
        {
            // Depending on a static switch, the digest comes from the per-array remembered cache
            // or from a direct SHA-256 of the bytes.
            if (Fix166Assets.AssetCaches) CachedDigest(bytes, digest);
            else SHA256.HashData(bytes, digest);
        }
        var cacheKey = new AssetImageKey(key, width, height, target, targetHeight,
            BinaryPrimitives.ReadUInt64LittleEndian(digest),
            BinaryPrimitives.ReadUInt64LittleEndian(digest[8..]),
            BinaryPrimitives.ReadUInt64LittleEndian(digest[16..]),
            BinaryPrimitives.ReadUInt64LittleEndian(digest[24..]));
        if (_assetImages.TryGetValue(cacheKey, out var cached))
        {
            // A hit moves the entry to the end of the order list, making the first node the least
            // recently used.
            _assetImageOrder.Remove(cached); _assetImageOrder.AddLast(cached);
            return cached.Value.Image;
        }
        bytes ??= pixels();
        // The checked multiply throws OverflowException instead of allocating a wrapped size.
        var rgba = new byte[checked(target * targetHeight * 4)];
        for (int y = 0; y < targetHeight; y++)
        {
            for (int x = 0; x < target; x++)
            {
                // Nearest-neighbour sampling. In a 200×100 source scaled to 64×32, target pixel
                // (10, 5) reads source row 15, column 31.
                var palette = bytes[(y * height / targetHeight) * width + x * width / target];
                var color = _palette.Colors[palette];
                var offset = (y * target + x) * 4;
                // Palette index 0 is fully transparent, index 1 is black at alpha 96, and all
                // other indices are opaque palette colours stored in BGRA order.
                rgba[offset] = palette <= 1 ? (byte)0 : color.B;
                rgba[offset + 1] = palette <= 1 ? (byte)0 : color.G;
                rgba[offset + 2] = palette <= 1 ? (byte)0 : color.R;
                rgba[offset + 3] = palette is 0 ? (byte)0 : palette == 1 ? (byte)96 : (byte)255;
            }
        }
        var image = BitmapSource.Create(target, targetHeight, 96, 96, PixelFormats.Bgra32,
            null, rgba, target * 4);
        image.Freeze();
        var entry = new AssetImageEntry(cacheKey, image, rgba.LongLength);
        _assetImages.Add(cacheKey, _assetImageOrder.AddLast(entry));
        _assetImageBytes += entry.Bytes;
        // The oldest entries are evicted until both the byte limit and the entry limit hold again.
        while (_assetImageBytes > AssetImageByteLimit || _assetImages.Count > AssetImageEntryLimit)
        {
            var oldest = _assetImageOrder.First;
            _assetImageBytes -= oldest!.Value.Bytes;
            _assetImages.Remove(oldest.Value.Key);
            _assetImageOrder.RemoveFirst();
        }
        return image;
    }

    /// <summary>
    /// A cheap 64-bit mix used only to detect whether a remembered SHA-256 is stale. Whole 8-byte
    /// words are mixed first, then the leftover bytes one at a time. A 13-byte array mixes one word
    /// and 5 tail bytes.
    /// </summary>
    private static ulong FastFingerprint(byte[] data)
    {
        var hash = 11_400_714_819_323_198_485UL ^ (ulong)data.Length;
        var words = MemoryMarshal.Cast<byte, ulong>(data.AsSpan());
        foreach (var word in words)
        {
            hash ^= word;
            hash *= 18_397_679_294_719_823_053UL;
            hash ^= hash >> 29;
        }
        for (var index = words.Length * 8; index < data.Length; index++)
        {
            hash ^= data[index]; hash *= 1_099_511_628_211UL;
        }
        return hash;
    }

    /// <summary>
    /// Each array instance has a remembered entry. The SHA-256 is recomputed only when there is
    /// none yet or the fingerprint no longer matches, meaning the array was edited in place. The
    /// lock makes concurrent callers agree on one entry.
    /// </summary>
    private static void CachedDigest(byte[] data, Span<byte> digest)
    {
        var fast = FastFingerprint(data);
        var remembered = s_pixelDigests.GetValue(data, _ => new());
        lock (remembered)
        {
            if (remembered.Sha.Length != 32 || remembered.Fast != fast)
            {
                remembered.Sha = SHA256.HashData(data);
                remembered.Fast = fast;
            }
            remembered.Sha.CopyTo(digest);
        }
    }

    internal static byte[] CachedDigestArray(byte[] data)
    {
        var sha = new byte[32];
        CachedDigest(data, sha);
        return sha;
    }

    private BitmapSource Image(CustomAssetPack.Frame frame) =>
        CachedAssetImage(frame.Pixels, frame.Width, frame.Height, () => frame.Pixels);
    private BitmapSource ThumbnailImage(CustomAssetPack.Frame frame) =>
        CachedAssetImage(frame.Pixels, frame.Width, frame.Height, () => frame.Pixels, 64);

    private BitmapSource RetailThumbnail(int index)
    {
        var sprite = _retail.Sprites[index];
        // A zero-size sprite becomes a 1×1 image of palette index 0, which renders fully
        // transparent.
        return sprite.Width == 0 || sprite.Height == 0 ? CachedAssetImage(index, 1, 1, () => new byte[1])
            // The index itself is part of the key so two unpacked sprites with the same local bytes
            // stay independent, while pages that return to an image remain cheap.
            : CachedAssetImage(index, sprite.Width, sprite.Height, () => _retail.GetIndexedPixels(index), 64);
    }

    private void InitializeAssetClipboard()
    {
        PreviewKeyDown += (_, e) =>
        {
            // Command 1 copies and 2 pastes; any other non-zero command duplicates. Duplicate
            // still runs inside the tile and interface tabs.
            var command = AssetClipboardShortcut(e.Key, Keyboard.Modifiers, e.OriginalSource as DependencyObject);
            // Command 0 means the key is not a clipboard shortcut. The key is marked handled only
            // when a command actually runs. In the tile and interface tabs Ctrl+C and Ctrl+V stay with
            // the pixel painter, which copies and pastes its selection there.
            if (command is 0 || _soundsOnly || _assetStorageBusy || _assetClosed
                || command is not 3 && (_tilesTab?.IsKeyboardFocusWithin == true || _uiTab?.IsKeyboardFocusWithin == true)) return;
            e.Handled = true;
            try
            {
                if (command is 1) CopySelectedAsset();
                else if (command is 2) PasteSelectedAsset();
                else DuplicateAsset();
            }
            catch (Exception exception) when (AssetStorageError(exception) || exception is ExternalException)
            {
                _status.Text = exception.Message;
            }
        };
    }
}
