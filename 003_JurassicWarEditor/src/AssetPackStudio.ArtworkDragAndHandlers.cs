/*
 * Lets a user drag a frame's artwork in the preview to move its pivot and flipped offsets, snap it
 * to a ground or tile anchor, batch-import selection voices into sound slots, and scrub through a
 * looping clip, while the remaining handlers push edits into the pack. Mouse down records the four
 * offsets as a baseline, move rewrites the pivot text boxes from that baseline, and mouse up
 * commits the draft and flushes undo history. Voice import chooses and orders the files and shows
 * them for review, then converts them on the thread pool and attaches them to a validation copy of
 * the pack before the live pack is changed. State shared across these calls includes the drag
 * fields, _artworkOffsetsDirty, _audioImportCancellation and the guard flags _binding,
 * _soundScopeSync and _artworkFieldsBinding. Those guards stop handlers from reacting to values
 * the code writes itself.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// A single static brush is built once and shared by every studio window.
    /// </summary>
    private static readonly DrawingBrush ArtworkTransparencyBrush = CreateArtworkTransparencyBrush();
    /// <summary>
    /// ConditionalWeakTable matches keys by reference, not by content, and drops an entry once its
    /// byte array is collected, so cached entries never keep pixel data alive.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], DigestEntry> s_pixelDigests = new();
    /// <summary>
    /// The UTF-8 literal has no implicit terminator, so the explicit \0 makes this an eight-byte
    /// marker.
    /// </summary>
    private static readonly byte[] AssetClipboardMagic = "JWACLP1\0"u8.ToArray();
    /// <summary>
    /// Labels for the loop phase choice; only their text is defined here.
    /// </summary>
    private static readonly string[] LoopPhaseItems =
    [
        "Shared (all units in step)",
        "Unit (own offset per unit)",
        "Pose (restarts with the pose)",
    ];
    /// <summary>
    /// HdTribeLabels and HdRamps both have five entries in matching order, so the empty first ramp
    /// sits at the same index as "Art colours".
    /// </summary>
    private static readonly string[] HdTribeLabels =
        ["Art colours", "Red owner", "Blue owner", "Yellow owner", "Purple owner"];
    /// <summary>
    /// Each non-empty ramp holds four 0xRRGGBB values that get lighter from left to right, for
    /// example red running from 0x501010 up to 0xF46060.
    /// </summary>
    private static readonly uint[][] HdRamps =
    [
        [],
        [0x501010, 0x8C2020, 0xC83434, 0xF46060],
        [0x102050, 0x20408C, 0x3464C8, 0x6090F4],
        [0x504010, 0x8C7020, 0xC8A834, 0xF4D860],
        [0x401050, 0x70208C, 0xA034C8, 0xC860F4],
    ];
    /// <summary>
    /// The numeric ranges run from 1 to 48 with no gaps or overlaps; "Buildings" starts at 26, the
    /// same template number that SnapArtworkToGround uses to choose a foundation anchor.
    /// </summary>
    private static readonly FamilyChoice[] WorkflowFamilies =
    [
        new("Human fighters", 1, 3),
        new("Support", 4, 4),
        new("Casters & ranger", 5, 8),
        new("Dinosaurs", 9, 13),
        new("Wildlife & plants", 14, 25),
        new("Buildings", 26, 39),
        new("Trees & scenery", 40, 48),
    ];

    /// <summary>
    /// A drag starts only when the press lands inside the artwork's on-screen rectangle, so clicks
    /// on empty preview space are ignored.
    /// </summary>
    private void ArtworkDragBegin(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var frame = Frame();
            // A zero zoom would make the hit rectangle empty and would also be the divisor in
            // ArtworkDragMove.
            if (frame is null || _artworkZoom <= 0) return;
            Point p = e.GetPosition(_preview);
            bool mirrored = _mirror.IsChecked == true;
            int pivotX = mirrored ? frame.FlippedX : frame.X;
            int pivotY = mirrored ? frame.FlippedY : frame.Y;
            if (_artworkOffsetsDirty)
            {
                // After an earlier drag the text boxes can be ahead of the frame; int.TryParse
                // writes 0 when the text does not parse, so bad text is treated as a zero offset.
                int.TryParse((mirrored ? _flipX : _pivotX).Text, out pivotX);
                int.TryParse((mirrored ? _flipY : _pivotY).Text, out pivotY);
            }
            // For example, origin (100, 80), pivot (-16, -32), zoom 2 and a 32×40 frame give a hit
            // rectangle at (68, 16) that is 64×80 pixels.
            Rect artwork = new(_artworkOrigin.X + pivotX * _artworkZoom,
                _artworkOrigin.Y + pivotY * _artworkZoom,
                frame.Width * _artworkZoom, frame.Height * _artworkZoom);
            if (!artwork.Contains(p)) return;
            _play.IsChecked = false;
            CommitArtworkDraft();
            ApplyProperties();
            FlushAssetHistory();
            // The frame is read again because committing the draft and applying properties can
            // replace the frame object.
            frame = Frame();
            _artworkDraftAsset = Selected;
            _artworkDraftFrame = frame;
            // The starting offsets are saved once, and every move applies the total delta from
            // here, so rounding never adds up across moves.
            _artworkDragOffsets = [frame.X, frame.Y, frame.FlippedX, frame.FlippedY];
            _artworkDragStart = p;
            // If capture fails the drag flag stays false and ArtworkDragMove ignores the mouse.
            _artworkDragging = _preview.CaptureMouse();
            e.Handled = true;
        }
        catch (InvalidDataException ex) { _status.Text = ex.Message; }
    }

    private void ArtworkDragMove(object sender, MouseEventArgs e)
    {
        // A released button ends the drag's effect even if capture was lost before the mouse-up
        // arrived.
        if (!_artworkDragging || _artworkDragOffsets is null || e.LeftButton != MouseButtonState.Pressed)
            return;
        Point p = e.GetPosition(_preview);
        // Screen pixels are turned into art pixels: 5 px at zoom 2 gives 2.5, which Math.Round's
        // default banker's rounding sends to 2, while 7 px gives 3.5, which rounds to 4.
        int dx = (int)Math.Round((p.X - _artworkDragStart.X) / _artworkZoom);
        int dy = (int)Math.Round((p.Y - _artworkDragStart.Y) / _artworkZoom);
        var (x, y, fx, fy) = TranslateArtwork(_artworkDragOffsets[0], _artworkDragOffsets[1],
            _artworkDragOffsets[2], _artworkDragOffsets[3], dx, dy,
            _mirror.IsChecked == true, _linkMirrorAlignment.IsChecked == true);
        // The flag is raised while the four boxes are written and is cleared in finally even if a
        // write throws, so code that reads it can tell these writes apart from typing.
        _artworkFieldsBinding = true;
        try { _pivotX.Text = x.ToString(); _pivotY.Text = y.ToString(); _flipX.Text = fx.ToString(); _flipY.Text = fy.ToString(); }
        finally { _artworkFieldsBinding = false; }
        // Marking the offsets dirty makes the next ArtworkDragBegin read the text boxes and makes
        // ArtworkDragEnd commit.
        _artworkOffsetsDirty = true;
        ShowFrame(false);
        e.Handled = true;
    }

    private void ArtworkDragEnd(object sender, MouseButtonEventArgs e)
    {
        // The flag is cleared before capture is released, so no further moves are processed; a
        // click with no movement leaves nothing dirty and commits nothing.
        if (!_artworkDragging) return;
        _artworkDragging = false;
        _preview.ReleaseMouseCapture();
        try
        {
            if (_artworkOffsetsDirty)
            {
                CommitArtworkDraft();
                // The slot is read before RefreshFrames rebuilds the list, so the same slot can be
                // selected again.
                int selectedSlot = SelectedSlot;
                RefreshFrames(selectedSlot);
                FlushAssetHistory();
                _status.Text = "Artwork aligned to the gold anchor. Collision still follows the original family.";
            }
        }
        catch (InvalidDataException ex)
        {
            Changed();
            _status.Text = ex.Message;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Without MirrorRule the anchor is x = -width/2, with integer division rounding toward zero
    /// (width 33 gives -16), and foot Y is -height for templates 26 and up or 16 - height below
    /// that (height 40 gives -24).
    /// </summary>
    private void SnapArtworkToGround()
    {
        CustomAssetPack.Frame? frame = Frame();
        if (frame is null) return;
        int footY = Selected?.Template >= 26 ? -frame.Height : 16 - frame.Height;
        int x = -frame.Width / 2;
        // When MirrorRule is on, StudioAnchor replaces both default values.
        if (Fix166Assets.MirrorRule)
        {
            (x, footY) = StudioAnchor(frame);
        }
        bool mirrored = _mirror.IsChecked == true;
        bool linked = _linkMirrorAlignment.IsChecked == true;
        // Unlinked editing writes only the side being shown, and linked editing writes both sides.
        if (!mirrored || linked)
        {
            _pivotX.Text = x.ToString();
            _pivotY.Text = footY.ToString();
        }
        // Under MirrorRule the side not shown gets LinkedFlippedX of the anchor, so when mirrored
        // and linked it is the unflipped pivot X that is derived.
        if (mirrored || linked)
        {
            _flipX.Text = (Fix166Assets.MirrorRule && !mirrored
                ? Fix166Assets.LinkedFlippedX(frame.Width, x) : x).ToString();
            _flipY.Text = footY.ToString();
            if (Fix166Assets.MirrorRule && mirrored && linked)
                _pivotX.Text = Fix166Assets.LinkedFlippedX(frame.Width, x).ToString();
        }
        ApplyPivot();
        _status.Text = Selected?.Template >= 26
            ? "Foundation aligned to the tile anchor; native collision is unchanged."
            : "Feet aligned to the ground; native collision is unchanged.";
    }

    /// <summary>
    /// Item 0 stands for private and item 1 for map-wide, which is the index mapping to
    /// _soundForAsset used here and in UpdateSoundScopeControls.
    /// </summary>
    private void BuildSoundScopeControls(Panel header)
    {
        _soundScope.Items.Add("This asset · private");
        _soundScope.Items.Add("Map-wide · every action using the sound slot");
        header.Children.Add(Field("Applies to", _soundScope));
        header.Children.Add(_soundScopeSummary);
        // The guards stop this handler from running again when UpdateSoundScopeControls or audio
        // binding sets SelectedIndex.
        _soundScope.SelectionChanged += (_, _) =>
        {
            if (_soundScopeSync || _audioBinding) return;
            _soundForAsset.IsChecked = _soundScope.SelectedIndex == 0;
            UpdateSoundScopeControls();
        };
    }

    /// <summary>
    /// Scenery and an empty selection have no voice slots, so both return an empty array.
    /// </summary>
    private RetailSoundCatalog.ActionSound[] SelectionVoiceSlots()
    {
        var selected = Selected;
        if (selected is null || SceneryAudio) return [];
        // The match on "Selection" is ordinal and so case-sensitive; DistinctBy keeps the first
        // action for each resource, so actions that share one resource give a single slot, in
        // catalog order.
        return RetailSoundCatalog.ForTemplate(selected.Template, selected.Passive)
            .Where(a => a.Action.StartsWith("Selection", StringComparison.Ordinal))
            .DistinctBy(static a => a.Resource)
            .ToArray();
    }

    private void UpdateSoundScopeControls()
    {
        // Raised so that changing SelectedIndex below does not trigger the scope SelectionChanged
        // handler.
        _soundScopeSync = true;
        try
        {
            _soundScope.Items[0] = SceneryAudio ? "This scenery slot · private" : "This asset · private";
            _soundScope.SelectedIndex = _soundForAsset.IsChecked == true ? 0 : 1;
            _soundScope.IsEnabled = _soundForAsset.IsEnabled && !SceneryAudio;
            _soundScopeSummary.Text = SceneryAudio
                ? "Replaces ambience for this scenery slot. Original scenery is silent. Preview volume below affects auditioning only."
                : _soundForAsset.IsChecked == true
                ? "New assignments apply to " + (Selected?.Name ?? "this asset") + ". The Source badge shows what currently plays, including inherited sounds."
                : "New assignments affect every action using that original slot across the map. Private asset sounds still take priority.";
            _audioImportButton.IsEnabled = _audioImportCancellation is null;
            // Batch import needs no running import and at least one selection slot.
            _audioBatchImportButton.IsEnabled = _audioImportCancellation is null && SelectionVoiceSlots().Length > 0;
            _audioBatchImportButton.Visibility = Selected is not null && !SceneryAudio ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _soundScopeSync = false; }
    }

    private void UpdateAmbientSummary()
    {
        // Only whole numbers from 2 to 300 inclusive are accepted; "1" or "abc" shows the prompt
        // instead.
        string repeat = int.TryParse(_ambientInterval.Text, out int seconds) && seconds is >= 2 and <= 300
            ? $"Every {seconds} seconds" : "Enter a repeat interval from 2 to 300 seconds";
        // The volume is rounded with banker's rounding, so 47.5 is shown as 48% and 46.5 as 46%.
        _ambientSummary.Text = $"{repeat} · {Math.Round(_ambientVolume.Value):0}% in game" +
            (SceneryAudio && EffectiveSound(0) is null ? " · Attach audio to activate." : " · Preview volume is separate.");
    }

    /// <summary>
    /// Runs as async void from the UI, so all failures must be handled inside
    /// ImportSelectionVoiceFilesAsync.
    /// </summary>
    private async void ImportSelectionVoices()
    {
        // Only one import may run at a time, and the cancellation source marks that one is
        // running.
        if (_audioImportCancellation is not null) return;
        var slots = SelectionVoiceSlots();
        if (slots.Length == 0) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Audio files|*.wav;*.mp3;*.ogg;*.oga;*.opus;*.flac;*.m4a;*.aac;*.aif;*.aiff;*.aifc;*.wma;*.webm;*.mp4;*.amr|All files|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // Otherwise files are sorted by name without regard to case, and ties are broken by the
        // full path compared ordinally.
        IEnumerable<string> ordered = Fix166Assets.NaturalOrder
            ? Fix166Assets.FileOrder(dialog.FileNames)
            : dialog.FileNames.OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p, StringComparer.Ordinal);
        var paths = ordered.ToList();
        // More files than slots rejects the whole choice, while fewer files fill the first slots
        // in order and leave the rest as they are.
        if (paths.Count > slots.Length)
        {
            _soundPlaybackStatus.Text = $"This family has {slots.Length} selection voice slots. Choose up to {slots.Length} files; no audio was attached.";
            return;
        }
        // The review may reorder paths in place, which is why the array is built only after it
        // returns true.
        if (paths.Count == 0 || !ReviewSelectionVoiceOrder(paths, slots)) return;
        await ImportSelectionVoiceFilesAsync(paths.ToArray());
    }

    /// <summary>
    /// Row i pairs slots[i] with paths[i], and moving a row edits the caller's list directly.
    /// </summary>
    private bool ReviewSelectionVoiceOrder(List<string> paths, RetailSoundCatalog.ActionSound[] slots)
    {
        var dialog = new Window
        {
            Owner = this,
            Title = "Review selection voices",
            Width = 660,
            Height = 450,
            MinWidth = 520,
            MinHeight = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background,
            Foreground = Foreground,
        };
        var grid = new DockPanel { Margin = new Thickness(16) };
        dialog.Content = grid;
        var summary = new TextBlock
        {
            Text = $"Applies to: {(_soundForAsset.IsChecked == true ? Selected?.Name + " · private" : "Map-wide · all users of these slots")}\n" +
                "Files start in filename order. Move files to change which variation they replace. Existing assignments in these targets will be replaced; unlisted variations keep their current sounds.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(summary, Dock.Top);
        grid.Children.Add(summary);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        grid.Children.Add(actions);
        var list = new ListBox { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        grid.Children.Add(list);
        AddButton(actions, "Move up", () => MoveVoice(-1));
        AddButton(actions, "Move down", () => MoveVoice(1));
        var apply = new Button { Content = $"Attach {paths.Count} voices", IsDefault = true, Padding = new(12, 5, 12, 5), Margin = new(8, 0, 6, 6) };
        // Setting DialogResult closes the modal dialog, and with an empty list it closes as a
        // cancel.
        apply.Click += (_, _) => dialog.DialogResult = paths.Count > 0;
        actions.Children.Add(apply);
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new(12, 5, 12, 5), Margin = new(0, 0, 0, 6) };
        actions.Children.Add(cancel);
        // The first row starts selected, so Move up and Move down work without a click first.
        RefreshVoiceOrder(0);
        return dialog.ShowDialog() == true;

        // With no selection, or when the move would go past either end, nothing happens; for
        // example, row 2 (index 1) moved up becomes index 0.
        void MoveVoice(int direction)
        {
            int source = list.SelectedIndex;
            if (source < 0)
                return;
            int target = source + direction;
            if (target < 0 || target >= paths.Count)
                return;
            string path = paths[source];
            paths.RemoveAt(source);
            paths.Insert(target, path);
            RefreshVoiceOrder(target);
        }

        void RefreshVoiceOrder(int selected)
        {
            list.Items.Clear();
            for (int i = 0; i < paths.Count; i++)
                list.Items.Add($"{i + 1}. {slots[i].Action} — {Path.GetFileName(paths[i])}");
            list.SelectedIndex = selected;
        }
    }

    private async Task ImportSelectionVoiceFilesAsync(string[] paths)
    {
        _audioImportCancellation = new CancellationTokenSource();
        // The local copy ties the cancel filter and this run's work to its own token source.
        var cancellation = _audioImportCancellation;
        // Slots are read again here, and file i goes to slots[i] in the same order the review
        // showed.
        var slots = SelectionVoiceSlots();
        _audioImportButton.IsEnabled = false;
        UpdateSoundScopeControls();
        _soundPlaybackStatus.Text = $"Preparing {paths.Length} selection voices for {(_soundForAsset.IsChecked == true ? Selected?.Name ?? "this asset" : "this family")}…";
        try
        {
            // Encoding runs on the thread pool. The token also reaches each conversion, so Cancel
            // import stops the batch and nothing is attached.
            var prepared = await Task.Run(() => paths.Select((p, i) =>
            {
                var slot = slots[i];
                // Nothing in the repo describes the game's LeeMcp container, so no encoder for it is
                // written: the voices go through Core's converter (mono 22,050 Hz WAV or 8-bit PCM).
                return AssetAudioImporter.ImportAsync(p, slot.Resource, cancellation.Token).GetAwaiter().GetResult();
            }).ToArray(), cancellation.Token);
            // The continuation after await runs back on the dispatcher thread, where the pack and
            // the controls can be touched.
            AttachSelectionSounds(prepared);
            _soundPlaybackStatus.Text = $"Attached {prepared.Length} selection voices to {(_soundForAsset.IsChecked == true ? Selected?.Name ?? "this asset" : "this family")}. Preview each in Sounds below.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            _soundPlaybackStatus.Text = "Selection voice import cancelled. No selections were changed.";
        }
        // The same failures as a single import: a missing converter or unreadable file included.
        catch (Exception ex) when (AssetStorageError(ex) || ex is FormatException)
        {
            _soundPlaybackStatus.Text = $"Batch import failed cleanly: {ex.Message}";
        }
        finally
        {
            // Clearing the field allows a new import and re-enables both buttons whatever the
            // result was.
            _audioImportCancellation = null;
            _audioImportButton.IsEnabled = true;
            _audioBatchImportButton.IsEnabled = true;
            UpdateSoundScopeControls();
        }
    }

    private void AttachSelectionSounds(CustomAssetPack.Sound[] prepared)
    {
        var slots = SelectionVoiceSlots().Select(s => s.Resource).ToHashSet();
        // The check runs before any change: each voice needs a different resource, and each
        // resource must be a slot of the current selection.
        if (prepared.Length == 0 || prepared.Select(s => s.Resource).Distinct().Count() != prepared.Length ||
            prepared.Any(s => !slots.Contains(s.Resource)))
            throw new InvalidDataException("Each voice must target a different selection variation in this family.");
        FlushAssetHistory();
        ApplyProperties();
        // A null owner means map-wide sounds; a non-null owner means private sounds, which need an
        // independent asset.
        Guid? owner = SoundEditOwner();
        if (owner is not null && Selected?.Independent != true) throw new InvalidDataException("Choose an independent asset for private sounds.");
        // Edits go to a validation copy first, so if ValidateEncoding throws, _pack is left
        // untouched.
        var pack = ValidationCandidate();
        // Math.Max never lowers the version: map-wide sounds need at least 1 and private ones at
        // least 2, so a pack already at 3 stays at 3.
        pack.Version = Math.Max(pack.Version, owner is null ? 1 : 2);
        foreach (var sound in prepared)
        {
            sound.Asset = owner;
            // Only a sound with the same owner and resource is replaced, so a private import
            // leaves map-wide sounds for that slot in place.
            pack.Sounds.RemoveAll(s => s.Asset == owner && s.Resource == sound.Resource);
            pack.Sounds.Add(sound);
        }
        pack.ValidateEncoding();
        // The same sound objects, with Asset already set in the loop above, are copied into the
        // live pack.
        _pack.Version = pack.Version;
        foreach (var sound in prepared)
        {
            _pack.Sounds.RemoveAll(s => s.Asset == owner && s.Resource == sound.Resource);
            _pack.Sounds.Add(sound);
        }
        // History is flushed before and after the change, so the attach is recorded as one step.
        Changed();
        BindSounds();
        FlushAssetHistory();
    }

    private bool MatchesSelectedSlot(CustomAssetPack.Clip c)
    {
        return c.Slot == SelectedSlot;
    }

    private void LoopScrubChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The first clip in the selected slot is used, and nothing happens during programmatic
        // scrub updates.
        if (_scrubBinding || Selected?.Clips.FirstOrDefault(MatchesSelectedSlot) is not { } clip)
            return;
        try
        {
            CommitArtworkDraft();
            _play.IsChecked = false;
            // The preview time is the sum of the ticks of the frames before the slider position:
            // frames of 3, 5 and 4 ticks at value 2 give 8 ticks. Casting to int drops the
            // fraction, so 2.7 is read as 2.
            _previewTicks = clip.Frames.Take((int)_loopScrub.Value).Sum(f => f.Ticks);
            ShowFrame(true);
        }
        catch (InvalidDataException ex)
        {
            _status.Text = ex.Message;
            ShowFrame(false);
        }
    }

    /// <summary>
    /// The primary and secondary choices differ only in the flag passed to ChooseWorkflowAsset.
    /// </summary>
    private void ChooseWorkflowAssetPrimary()
    {
        ChooseWorkflowAsset(false);
    }

    private void ChooseWorkflowAssetSecondary()
    {
        ChooseWorkflowAsset(true);
    }

    /// <summary>
    /// Deleting an asset also removes its private sounds and clears every Produces link to it, so
    /// no asset points at a removed Id.
    /// </summary>
    private void DeleteSelectedAsset()
    {
        var item = Selected;
        if (item is null) return;
        ClearAmbienceDraft();
        _pack.Assets.Remove(item);
        _pack.Sounds.RemoveAll(s => s.Asset == item.Id);
        foreach (var asset in _pack.Assets.Where(a => a.Produces == item.Id))
            asset.Produces = null;
        Changed();
        BindAssets();
    }

    /// <summary>
    /// With no selection, template 0 is looked up.
    /// </summary>
    private int? SelectedOriginalWorkflowCost() => OriginalWorkflowCost(Selected?.Template ?? 0);

    private void ClearSelectedIcon()
    {
        var selected = Selected;
        if (selected is null) return;
        selected.Icon = null;
        Changed();
        BindIcon();
    }

    private void KeepWorkflowDraftRequested()
    {
        KeepWorkflowDraft();
    }

    private void RequestCreationGuides()
    {
        CreationGuidesRequested?.Invoke();
    }

    /// <summary>
    /// While bound values are being loaded nothing is marked changed; otherwise eligibility, the
    /// matchup example and sounds are refreshed after each rule toggle.
    /// </summary>
    private void AssetRulesChanged()
    {
        if (_binding) return;
        Changed();
        RefreshAssetEligibility();
        UpdateMatchupExample();
        BindSounds();
    }

    private void AssetRuleChecked(object sender, RoutedEventArgs e)
    {
        AssetRulesChanged();
    }

    private void AssetRuleUnchecked(object sender, RoutedEventArgs e)
    {
        AssetRulesChanged();
    }

    /// <summary>
    /// The outgoing asset's draft and properties are applied before the new selection is bound.
    /// </summary>
    private void AssetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_binding) return;
        try
        {
            CommitArtworkDraft();
            ApplyProperties();
            BindSelected();
        }
        catch (InvalidDataException ex)
        {
            // On invalid input the list goes back to the asset being edited, with _binding raised
            // so this handler does not run again.
            _binding = true;
            _assets.SelectedItem = _editing;
            _binding = false;
            _status.Text = ex.Message;
        }
    }

    private void ArtworkPoseSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ArtworkPoseChanged();
    }

    private void PropertyTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_binding) Changed();
    }

    private void PropertySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_binding) Changed();
    }

    private void SoundOptionChecked(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        Changed();
        BindSounds();
    }

    private void SoundOptionUnchecked(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        Changed();
        BindSounds();
    }

    private void TemplateSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_binding) return;
        try
        {
            ApplyBehaviourTemplate();
        }
        catch (InvalidDataException ex)
        {
            _status.Text = ex.Message;
            _binding = true;
            // The combo goes back to the unit matching the selected template, or to no item if
            // none matches.
            _template.SelectedItem = _template.Items.Cast<CombatCatalog.Unit>()
                .FirstOrDefault(u => u.Id == Selected?.Template);
            _binding = false;
        }
    }

    /// <summary>
    /// Each timer tick moves the preview animation forward.
    /// </summary>
    private void PreviewTick(object? sender, EventArgs e)
    {
        AdvancePreview();
    }

    /// <summary>
    /// Stopping the timer keeps preview ticks from running after the window closes.
    /// </summary>
    private void StudioClosed(object? sender, EventArgs e)
    {
        _timer.Stop();
    }
}
