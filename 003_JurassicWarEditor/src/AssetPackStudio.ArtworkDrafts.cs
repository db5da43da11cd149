/*
 * Handles pose draft editing in the asset pack studio. Edits to the pivot, flip-offset and tick
 * boxes mark a draft dirty against a captured asset and frame. The draft is written into that
 * asset's clip or frame list when play is checked, when the pose selection changes, or before an
 * upscale or mirror-link repair reads the pixels. Synchronous wrappers block on the async open,
 * save and confirm paths through AwaitResponsive. The rest covers a DispatcherTimer ambience
 * replay loop, a background HD upscale whose results apply only if the pack is unchanged, undo and
 * redo trimming by shared payload bytes, and legacy mirror-link repair.
 */
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio
{
    /// <summary>
    /// Awaits OpenAsync and returns true unless it throws, so callers that need a bool-producing
    /// task can await it.
    /// </summary>
    private async Task<bool> OpenAsyncCompatibility()
    {
        await OpenAsync();
        return true;
    }

    /// <summary>Opens a pack file directly (double-click / associated extension).</summary>
    public void OpenPath(string path)
    {
        // A false result from OpenPathAsync becomes an InvalidDataException whose message is
        // whatever status text the open left behind.
        if (!AwaitResponsive(OpenPathAsync(path))) throw new InvalidDataException(_status.Text);
    }

    /// <summary>Converts a retained source into an unsaved copy before any protected edit.</summary>
    public void EditAsCopy()
    {
        // The current file becomes the protected source, or an earlier protected source is kept if
        // no path is set. Clearing _path means the next save must choose a name, which
        // ValidateSaveDestination then checks against the protected source.
        _protectedSource = _path ?? _protectedSource;
        _path = null;
        _assetCloseApproved = false;
        InvalidateSavedVerification();
        InitializeAssetHistory();
        _status.Text = "Editing a copy of the attached pack. Save under a new filename to preserve other missions and existing campaigns.";
    }

    /// <summary>Path-aware guard for the shared core contract: a protected source pack
    /// may not be overwritten by its edited copy.</summary>
    private void ValidateSaveDestination(string path)
    {
        // The core check runs first. The comparison uses full paths and ignores case, so
        // ".\A.pack" and "a.pack" in the working folder are treated as the same file.
        CustomAssetPack.ValidateSaveDestination(path);
        if (_protectedSource != null && Path.GetFullPath(path).Equals(Path.GetFullPath(_protectedSource), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(_soundsOnly
                ? "This sound pack belongs to an existing campaign. Choose a new filename for the edited copy."
                : "Existing maps use this exact pack. Choose a new filename for the edited copy.");
    }

    private bool Save(bool saveAs)
    {
        return AwaitResponsive(SaveAsync(saveAs));
    }

    private bool Confirm()
    {
        return AwaitResponsive(ConfirmAsync());
    }

    // A pose draft can contain several edits: offsets and tick timing are tracked separately.
    private void TrackArtworkDrafts()
    {
        // The first edit after a clean state captures the selected asset and frame, so a later
        // commit writes to the asset that was showing when typing began. Handlers ignore changes
        // made while fields are being bound or when no draft frame is set. Each edit unchecks play
        // so the static pose is shown.
        foreach (var box in new[] { _pivotX, _pivotY, _flipX, _flipY })
            box.TextChanged += (_, _) =>
            {
                if (_binding || _artworkFieldsBinding || _artworkDraftFrame == null) return;
                if (!_artworkOffsetsDirty && !_artworkTimingDirty)
                {
                    _artworkDraftAsset = Selected;
                    _artworkDraftFrame = Frame();
                }
                _artworkOffsetsDirty = true;
                Changed();
                _play.IsChecked = false;
            };
        // Uses the same capture rule as the offset boxes but sets the timing flag instead. The
        // separate flags let a commit change ticks without touching offsets, and the reverse.
        _animationTicks.TextChanged += (_, _) =>
        {
            if (_binding || _artworkFieldsBinding || _artworkDraftFrame == null) return;
            if (!_artworkOffsetsDirty && !_artworkTimingDirty)
            {
                _artworkDraftAsset = Selected;
                _artworkDraftFrame = Frame();
            }
            _artworkTimingDirty = true;
            Changed();
            _play.IsChecked = false;
        };
        // Checking play commits the draft first. On a validation error the message goes to the
        // status line and play is unchecked again, so the animation never runs on an invalid
        // draft.
        _play.Checked += (_, _) => { try { CommitArtworkDraft(); } catch (InvalidDataException ex) { _status.Text = ex.Message; _play.IsChecked = false; } };
        _play.Unchecked += (_, _) => { if (!_binding) ShowFrame(); };
    }
    private void ClearArtworkDraft()
    {
        _artworkOffsetsDirty = _artworkTimingDirty = false;
        _artworkDraftAsset = null;
        _artworkDraftFrame = null;
    }

    private void CommitArtworkDraft()
    {
        CommitArtworkDraftCore(applyProperties: true);
    }

    private void CommitExportArtworkDraft()
    {
        CommitArtworkDraftCore(applyProperties: false);
    }

    private void CommitArtworkDraftCore(bool applyProperties)
    {
        // Returns with nothing to do when neither flag is set or no target asset and frame were
        // captured.
        if (!_artworkOffsetsDirty && !_artworkTimingDirty) return;
        if (_artworkDraftAsset is not { } target || _artworkDraftFrame is not { } source) return;
        // Accepts integers from -512 to 512 inclusive; 513 or non-numeric text throws.
        static int Offset(TextBox box)
        {
            if (!int.TryParse(box.Text, out var value) || value is < -512 or > 512) throw new InvalidDataException("Offsets must be -512 to 512 pixels.");
            return value;
        }
        // Read every entered field before changing the edit draft. A double failure
        // (for example bad offsets and ticks) reports the complete problem once,
        // without first switching the selected asset as a partial success.
        int x = source.X, y = source.Y, flipX = source.FlippedX, flipY = source.FlippedY;
        // Boxes are parsed only when offsets are dirty; otherwise the source frame's own values
        // carry through unchanged.
        if (_artworkOffsetsDirty) { x = Offset(_pivotX); y = Offset(_pivotY); flipX = Offset(_flipX); flipY = Offset(_flipY); }
        int ticks = source.Ticks;
        // Short-circuiting keeps source.Ticks when timing is not dirty. Otherwise 0, 121 or
        // non-numeric text throws.
        if (_artworkTimingDirty && (!int.TryParse(_animationTicks.Text, out ticks) || ticks is < 1 or > 120))
            throw new InvalidDataException("Frame ticks must be 1–120.");
        // Slots numbered 128 or higher are rejected while replace is checked.
        if (source.Slot >= 128 && (_replace.IsChecked ?? false))
            throw new InvalidDataException("Custom death artwork requires an independent asset.");
        // Properties are applied only after every field check passes. The export variant skips
        // this step.
        if (applyProperties) ApplyProperties();
        var current = target.Clips.FirstOrDefault(c => c.Slot == source.Slot);
        int sourceIndex = current?.Frames.IndexOf(source) ?? 0;
        var frames = (current?.Frames.ToArray() ?? [source]).Select(CandidateFrame).ToArray();
        for (int i = 0; i < frames.Length; i++)
        {
            // Offsets go to every frame when there is no clip or align loop is checked; otherwise
            // only to the frame that is the same object as the source. For example, in a
            // four-frame clip with the source at index 2 and align off, only frames[2] moves.
            // Ticks go to every frame.
            if (_artworkOffsetsDirty && (current == null || (_alignLoop.IsChecked ?? false) || ReferenceEquals(current.Frames[i], source)))
            {
                frames[i].X = x; frames[i].Y = y;
                frames[i].FlippedX = flipX; frames[i].FlippedY = flipY;
            }
            if (_artworkTimingDirty) frames[i].Ticks = ticks;
        }
        var original = current?.Frames.ToArray() ?? [source];
        // When no field differs from the stored frames, the flags clear and nothing is written, so
        // retyping 5 over 5 leaves the pack and its version alone.
        if (!frames.Where((frame, i) => frame.X != original[i].X || frame.Y != original[i].Y ||
            frame.FlippedX != original[i].FlippedX || frame.FlippedY != original[i].FlippedY ||
            frame.Ticks != original[i].Ticks).Any())
        {
            _artworkTimingDirty = _artworkOffsetsDirty = false;
            return; // Untouched or no-effect controls should not add a retail-detaching version.
        }
        // Validation can still throw here, before anything is stored. The flags stay set, so the
        // draft survives for correction.
        ValidatePreparedArtwork(frames, current != null, target);
        // A clip gets its whole frame list replaced and the version raised to at least 2. A lone
        // frame replaces every loose frame with that slot. Math.Max never lowers a higher version.
        if (current != null) { current.Frames = frames.ToList(); _pack.Version = Math.Max(_pack.Version, 2); }
        else { target.Frames.RemoveAll(f => f.Slot == source.Slot); target.Frames.Add(frames[0]); }
        // High slots and scenery templates raise the version to at least 3.
        if (source.Slot >= 128 || CustomAssetPack.IsScenery(target.Template)) _pack.Version = Math.Max(_pack.Version, 3);
        sourceIndex = Math.Clamp(sourceIndex, 0, frames.Length - 1);
        // The draft now points at the stored frame, so later edits are compared against what was
        // written.
        _artworkDraftFrame = frames[sourceIndex];
        // After a timing change the preview restarts at the selected frame's first tick. For
        // example, with ticks of 6 and sourceIndex 2, _previewTicks becomes 12.
        if (_artworkTimingDirty)
            _previewTicks = frames.Take(sourceIndex).Sum(f => f.Ticks);
        _artworkTimingDirty = _artworkOffsetsDirty = false;
        Changed();
    }

    /// <summary>
    /// While binding this only redraws. Otherwise the old pose's draft is committed before
    /// switching, and the preview counter resets only if the slot actually changed.
    /// </summary>
    private void ArtworkPoseChanged()
    {
        if (_binding) { ShowFrame(); return; }
        // The old slot comes from the draft frame, or 0 when there is none.
        int old = _artworkDraftFrame?.Slot ?? 0;
        try { CommitArtworkDraft(); if (SelectedSlot != old) _previewTicks = 0; ShowFrame(); }
        catch (InvalidDataException ex)
        {
            _status.Text = ex.Message;
            // The list is put back on the old pose with _binding set, so the re-entrant selection
            // change only redraws.
            _binding = true;
            _frames.SelectedItem = _frames.Items.Cast<PoseChoice>().FirstOrDefault(p => p.Slot == old);
            _binding = false;
            ShowFrame(false);
        }
    }

    /// <summary>Tooltips keyed by label so both the menu copy and the buttons resolve to
    /// one text. Null for everything else.</summary>
    internal static string? Fix166Tip(string label) => label switch
    {
        "Update mirror links" => MirrorRuleTip,
        "Pack budget…" => "Shows what this pack costs against each game limit: size, JSON tokens, HD frames, the map's memory charge, the lobby download and large HD frames.",
        "Pack library…" => "Lists the asset packs in a folder, with search by name, author, asset or family, and opens one.",
        "Export as PNG folder…" => $"Saves this asset's frames as PNG files named after their poses (Classic and HD) with offsets.json; Import folder… reads them back in place.",
        "Import sheet with margins…" => SheetMarginTip,
        "Choose sheet…" => "Opens a sprite sheet for the slicer: its cell size is found when the cells sit on a regular grid, and the grid is drawn over it.",
        "Import Aseprite…" => AsepriteTip,
        "Attach HD folder…" => HdOnlyTip,
        "Normalise" => "Makes the loudest part of the sound as loud as the game plays (98% of full scale).",
        "Trim silence" => "Removes silence at the start and the end of the sound.",
        "Fade in / out" => "Fades the sound in and out over the milliseconds below.",
        "Import sounds by slot number…" => "Imports several files at once: a file whose name starts with a number goes to that sound slot (057_hit.wav → slot 57).",
        "▶ Play as ambience" => "Plays the ambience at its in-game volume and repeats it after the interval, as the game does near this scenery.",
        _ => null
    };
    private int PreviewSteps()
    {
        // With game timing off, each call advances one step.
        if (!Fix166Assets.GameTiming) return 1;
        long target = _previewClock.ElapsedMilliseconds / Fix166Events.TickMilliseconds;
        // Returns the whole ticks elapsed since the last call, capped at 32 so a long pause cannot
        // jump far ahead. For example, if the last recorded tick is 10 and the clock now reads 13,
        // this returns 3 and records 13.
        int steps = (int)Math.Clamp(target - _previewClockTicks, 0, 32);
        _previewClockTicks = target;
        return steps;
    }

    private static string LoopTimingText(CustomAssetPack.Clip clip, int index)
    {
        // The clip index is shown one-based. Seconds are the tick total times 0.055, so 20 ticks
        // display as "1.10".
        int ticks = clip.Frames.Sum(x => x.Ticks);
        return string.Format(CultureInfo.InvariantCulture, LoopTimingLine,
            index + 1, clip.Frames.Count, ticks,
            (ticks * 0.055).ToString("0.00", CultureInfo.InvariantCulture));
    }

    private void ApplyAmbienceVolume(bool original)
    {
        // The ambient percentage, clamped to 0–100, scales the volume only when the feature is on,
        // scenery audio is selected and original is false. For example, a sound volume of 0.8 at
        // 50 gives 0.4.
        _assetAudio.Volume = Fix166Assets.AmbiencePreview && SceneryAudio && !original
            ? _soundVolume.Value * Math.Clamp(_ambientVolume.Value, 0, 100) / 100
            : _soundVolume.Value;
    }

    private void PlayAsAmbience()
    {
        // The interval is validated before anything plays. If PlaySound leaves no file loaded, the
        // loop flag stays off.
        if (!int.TryParse(_ambientInterval.Text, out int seconds) || seconds is < 2 or > 300)
            throw new InvalidDataException("Repeat interval must be 2–300 seconds.");
        PlaySound();
        if (_assetAudioFile == null) return;
        _ambienceLooping = true;
        _soundPlaybackStatus.Text = string.Format(CultureInfo.InvariantCulture, AmbiencePlaying,
            (int)Math.Round(_ambientVolume.Value), seconds);
    }

    private void AmbienceEnded()
    {
        if (!_ambienceLooping || _assetAudioFile == null || !int.TryParse(_ambientInterval.Text, out int seconds)) return;
        // A single timer instance is reused. Removing the handler before adding it keeps exactly
        // one subscription however often playback ends. The interval is clamped again because the
        // box may have changed since validation.
        _ambienceTimer ??= new System.Windows.Threading.DispatcherTimer();
        _ambienceTimer.Stop();
        _ambienceTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 2, 300));
        _ambienceTimer.Tick -= AmbienceTick;
        _ambienceTimer.Tick += AmbienceTick;
        _ambienceTimer.Start();
    }

    private void AmbienceTick(object? sender, EventArgs e)
    {
        // Stopping on each tick makes the timer one-shot, so the next replay waits for this
        // playback to end and re-arm it.
        _ambienceTimer?.Stop();
        if (!_ambienceLooping || _assetAudioFile == null) return;
        ApplyAmbienceVolume(false);
        _assetAudio.Position = TimeSpan.Zero;
        _assetAudio.Play();
    }

    private void StopAmbienceLoop()
    {
        // Clearing the flag makes any pending end or tick handler return early.
        _ambienceLooping = false;
        _ambienceTimer?.Stop();
    }

    internal async Task<int> UpscaleAllInBackgroundAsync()
    {
        // Upscaling shares the cancellation slot with image imports, so only one of them runs at a
        // time.
        if (_imageImportCancellation != null)
        {
            _status.Text = "An image import is running. Cancel it before starting another.";
            return 0;
        }
        // The dialog may be opened with a pose draft in progress. Make it part of the pack
        // (and its undo history) before computing details that inspect those same pixels.
        CommitArtworkDraft();
        // Collects loose and clip frames that have no HD art, non-empty size and a pixel buffer
        // matching width times height, skipping identical retail frames.
        var colours = _palette.Colors; var todo = _pack.Assets.SelectMany(a => a.Frames.Concat(a.Clips.SelectMany(c => c.Frames))
            .Where(f => f.Hd == null && f.Width > 0 && f.Height > 0 && f.Pixels.Length == f.Width * f.Height && !IdenticalRetailFrame(a, f))
            .Select(f => (Asset: a, Frame: f)))
            .ToList();
        // With nothing to upscale, the classic-only pass still runs and its summary is reported.
        if (todo.Count == 0) { UpscaleAllClassicOnly(); _status.Text = UpscaleSummary(LastUpscale); return LastUpscale.Total; }
        // The pack reference and content revision are captured so results can be discarded if
        // either changes during the background work.
        var pack = _pack; long revision = _guideContentChange;
        using var cancellation = new CancellationTokenSource(); _imageImportCancellation = cancellation;
        _imageImportCancel.Visibility = Visibility.Visible;
        // Created on the calling thread, this Progress posts its status updates back there rather
        // than to the worker thread.
        var progress = new Progress<int>(n =>
        {
            if (!_imageWindowClosed) _status.Text = string.Format(CultureInfo.InvariantCulture, UpscaleProgress, n, todo.Count);
        });
        try
        {
            var result = await Task.Run(() =>
            {
                var detailed = new CustomAssetPack.HdArt[todo.Count];
                IProgress<int> report = progress;
                for (int i = 0; i < todo.Count; i++)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    detailed[i] = AutoHdArt.ForFrame(todo[i].Frame, colours);
                    // Progress is reported on every eighth frame, at 0, 8, 16 and so on.
                    if (i % 8 == 0) report.Report(i);
                }
                return detailed;
            }, cancellation.Token);
            if (_imageWindowClosed) return 0;
            // The results are dropped if the pack was replaced or its content changed while the
            // worker ran.
            if (!ReferenceEquals(pack, _pack) || revision != _guideContentChange) { _status.Text = UpscaleChanged; return 0; }
            FlushAssetHistory(); // Commit any timed text edit as the pre-command state.
            int changed = 0;
            // Hd is checked again per frame, and only frames actually filled are counted.
            for (int i = 0; i < todo.Count; i++) if (todo[i].Frame.Hd == null) { todo[i].Frame.Hd = result[i]; changed++; }
            UpscaleAllClassicOnly();
            LastUpscale = LastUpscale with { Frames = LastUpscale.Frames + changed };
            if (changed > 0)
            {
                _pack.Version = Math.Max(_pack.Version, 8);
                Changed(); ShowFrame();
            }
            // Records the state after the upscale, so the whole run undoes as one step.
            FlushAssetHistory();
            _status.Text = UpscaleSummary(LastUpscale);
            return LastUpscale.Total;
        }
        catch (OperationCanceledException)
        {
            if (!_imageWindowClosed) _status.Text = UpscaleCancelled;
            return 0;
        }
        finally
        {
            // The slot is cleared even on failure. The using declaration disposes the token source
            // afterwards.
            _imageImportCancellation = null;
            if (!_imageWindowClosed) _imageImportCancel.Visibility = Visibility.Collapsed;
        }
    }

    private void TrimAssetHistoryCounted(long allowance)
    {
        // Byte arrays are counted by reference, so a payload shared by several drafts adds its
        // length to bytes once. Distinct also counts an array once per draft even if one draft
        // repeats it.
        var counts = new Dictionary<byte[], int>(ReferenceEqualityComparer.Instance);
        long bytes = 0;
        void Add(AssetPackDraft d, int delta)
        {
            foreach (byte[] b in d.Payloads().Distinct(ReferenceEqualityComparer.Instance).Cast<byte[]>())
            {
                counts.TryGetValue(b, out int old); int now = old + delta; counts[b] = now;
                // Bytes grow only when an array gains its first reference and shrink only when it
                // loses its last. For example, two drafts sharing a 1000-byte array give a count
                // of 2 and 1000 bytes; dropping one leaves the bytes unchanged.
                if (old == 0 && now > 0) bytes += b.Length;
                else if (old > 0 && now == 0) bytes -= b.Length;
            }
        }
        foreach (var d in _assetUndo.Concat(_assetRedo).Append(_assetHistoryCurrent).Where(d => d != null)) Add(d!, 1);
        // Entries are dropped from the front of each list while it is over HistoryLimit or over
        // the byte allowance. The current draft is counted but never dropped, so bytes can stay
        // above the allowance once both lists are empty.
        while (_assetUndo.Count > HistoryLimit || _assetUndo.Count > 0 && bytes > allowance) { Add(_assetUndo[0], -1); _assetUndo.RemoveAt(0); }
        while (_assetRedo.Count > HistoryLimit || _assetRedo.Count > 0 && bytes > allowance) { Add(_assetRedo[0], -1); _assetRedo.RemoveAt(0); }
    }

    private static string LegacyMirrorNote(int count) =>
        string.Format(CultureInfo.InvariantCulture, LegacyMirrorNoteText, count);

    /// <summary>
    /// Spell animation templates are excluded here, matching the repair below.
    /// </summary>
    private int LegacyMirrorLinkCount() => _pack.Assets
        .Where(a => !SpellAnimationCatalog.IsTemplate(a.Template))
        .SelectMany(a => a.DataFrames)
        .Count(Fix166Assets.IsLegacyLink);

    internal int UpdateLegacyMirrorLinks()
    {
        // Returns 0 without touching anything when the mirror rule is off.
        if (!Fix166Assets.MirrorRule) return 0;
        CommitArtworkDraft();
        ApplyProperties();
        FlushAssetHistory(); // The relationship repair is also an undoable edit.
        int changed = 0;
        foreach (var asset in _pack.Assets.Where(a => !SpellAnimationCatalog.IsTemplate(a.Template)))
        {
            // Both loose frames and every clip's frames are repaired.
            Fix(asset.Frames); foreach (var clip in asset.Clips) Fix(clip.Frames);
        }
        void Fix(List<CustomAssetPack.Frame> list)
        {
            for (int i = 0; i < list.Count; i++)
                if (Fix166Assets.IsLegacyLink(list[i]))
                {
                    var f = CandidateFrame(list[i]);
                    // The replacement frame's FlippedX is recomputed from its width and X. The
                    // frame is swapped into the list in place, keeping its position.
                    f.FlippedX = Fix166Assets.LinkedFlippedX(f.Width, f.X);
                    list[i] = f; changed++;
                }
        }
        if (changed > 0)
        {
            Changed(); FlushAssetHistory();
            RefreshFrames(SelectedSlot);
            ShowFrame(false);
        }
        _status.Text = changed > 0 ? string.Format(CultureInfo.InvariantCulture, LegacyMirrorDone, changed) : LegacyMirrorNone;
        return changed;
    }

    private (int X, int Y) StudioAnchor(CustomAssetPack.Frame f)
    {
        // With no asset selected, template 1 is used. Templates 26 through 39 set the tree flag.
        int template = Selected?.Template ?? 1;
        bool tree = template is >= 26 and <= 39;
        // Scenery templates take the footprint of template 1. The footprint is built at the
        // origin, so the largest cell coordinate plus one gives its size. For example, cells at
        // (0,0), (1,0), (0,1) and (1,1) give 2 by 2, and an empty footprint gives 1 by 1.
        var cells = MapStartLocations.Footprint(CustomAssetPack.IsScenery(template) ? 1 : template, new MapPoint(0, 0)).ToArray();
        int sourceWidth = cells.Length == 0 ? 1 : cells.Max(c => c.X) + 1;
        int sourceHeight = cells.Length == 0 ? 1 : cells.Max(c => c.Y) + 1;
        return Fix166Assets.DefaultAnchor(f.Width, f.Height,
            SpellAnimationCatalog.IsTemplate(template), sourceWidth, sourceHeight, tree);
    }
}
