/*
 * Builds and drives the sound tab: a searchable list of action sound slots, an inspector that
 * shows where each slot's sound comes from, a waveform and preview playback. BindSounds chooses
 * which catalog actions to list and labels each with its effective source, then
 * ShowSoundAssignment fills the inspector for the selected row. Both share the _audioBinding flag,
 * so the selection changes they make in code don't run them again. A preview writes WAV bytes to a
 * temporary file and plays it, and StopAssetAudio stops playback, resets the seek bar and deletes
 * that file. SoundEditOwner turns the scope checkbox into the owner of an edit: the selected
 * asset, or null for map-wide.
 */
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace JurassicWar.Editor;
public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Lays out the header, toolbar, action list and inspector from existing fields, then attaches
    /// the handlers. The slot combo's initial index is set before its SelectionChanged handler is
    /// attached, so that first assignment doesn't jump the list.
    /// </summary>
    private UIElement BuildSoundTab()
    {
        var root = new DockPanel { Margin = new Thickness(14) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(_soundContext);
        top.Children.Add(new TextBlock { Text = "Choose an action and where its replacement applies. Import WAV, MP3, OGG, FLAC, M4A, AAC, AIFF, Opus or WMA; clips convert automatically to game-ready audio, up to 30 seconds each.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) });
        BuildSoundScopeControls(top);
        var filter = new DockPanel();
        top.Children.Add(filter);
        // Docked before the search field is added, so the field, as the DockPanel's last child,
        // fills the remaining width.
        DockPanel.SetDock(_allSoundSlots, Dock.Right);
        filter.Children.Add(_allSoundSlots);
        filter.Children.Add(Field("Search actions, filenames or sound IDs", _soundSearch));
        var toolbar = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
        top.Children.Add(toolbar);
        _soundForAsset.Visibility = Visibility.Collapsed;
        toolbar.Children.Add(_soundForAsset);
        toolbar.Children.Add(_audioImportButton);
        toolbar.Children.Add(_audioBatchImportButton);
        toolbar.Children.Add(_audioImportCancel);
        _audioImportButton.Click += (_, _) => ImportSound();
        _audioBatchImportButton.Click += (_, _) => ImportSelectionVoices();
        // Cancel only signals the token of an import in progress; with no import running, the
        // null-conditional makes it do nothing.
        _audioImportCancel.Click += (_, _) => _audioImportCancellation?.Cancel();
        AddButton(toolbar, "Restore inheritance", RemoveSoundAssignment);
        AddButton(toolbar, "Make this sound private", MakeSoundPrivate);
        AddButton(toolbar, "Export assigned…", ExportSoundAssignment);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(grid);
        _sounds.Margin = new Thickness(0, 10, 14, 0);
        _sounds.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The row template is parsed from XAML at run time and binds Action, Name, Source and
        // Resource, with the resource padded to three digits: resource 7 shows as "Slot 007".
        _sounds.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel Margin=\"4,6\"><TextBlock Text=\"{Binding Action}\" FontWeight=\"SemiBold\" TextWrapping=\"Wrap\"/><TextBlock Text=\"{Binding Name}\" ToolTip=\"{Binding Name}\" Foreground=\"#D5B66C\" TextTrimming=\"CharacterEllipsis\" Margin=\"0,3,0,0\"/><StackPanel Orientation=\"Horizontal\"><TextBlock Text=\"{Binding Resource,StringFormat=Slot {0:000}}\" Foreground=\"#B8B89C\"/><Border Background=\"#29321E\" BorderBrush=\"#706039\" BorderThickness=\"1\" CornerRadius=\"3\" Margin=\"12,0,0,0\" Padding=\"5,1\"><TextBlock Text=\"{Binding Source}\" Foreground=\"#D5B66C\"/></Border></StackPanel></StackPanel></DataTemplate>");
        var frame = new DockPanel();
        grid.Children.Add(frame);
        // The ambience controls dock at the bottom of the left column, and the list fills the
        // height left above them.
        DockPanel.SetDock(_ambientControls, Dock.Bottom);
        frame.Children.Add(_ambientControls);
        frame.Children.Add(_sounds);
        var rightPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var soundInspector = new ScrollViewer
        {
            Content = rightPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetColumn(soundInspector, 1);
        grid.Children.Add(soundInspector);
        rightPanel.Children.Add(_soundAssignment);
        rightPanel.Children.Add(new Expander { Header = "Action & inheritance details", Content = _soundExplanation, Margin = new Thickness(0, 6, 0, 8) });
        rightPanel.Children.Add(_soundWave);
        var soundTransport = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        rightPanel.Children.Add(soundTransport);
        AddButton(soundTransport, "▶ Preview assigned", PlaySound);
        AddButton(soundTransport, "▶ Original", PlayOriginalSound);
        // Does nothing until a preview file is open; the player is toggled by _audioPaused, which
        // PreviewSound and StopAssetAudio reset to false.
        AddButton(soundTransport, "Pause / resume", () => { if (_assetAudioFile == null) return; if (_audioPaused) _assetAudio.Play(); else _assetAudio.Pause(); _audioPaused = !_audioPaused; });
        AddButton(soundTransport, "Stop", StopAssetAudio);
        rightPanel.Children.Add(_soundSeek);
        var volumeRow = new WrapPanel();
        volumeRow.Children.Add(new TextBlock { Text = "Preview volume", Margin = new Thickness(0, 4, 8, 0) });
        volumeRow.Children.Add(_soundVolume);
        rightPanel.Children.Add(volumeRow);
        rightPanel.Children.Add(_soundPlaybackStatus);
        if (Fix166Assets.AssetTools) rightPanel.Children.Add(BuildSoundTools166());
        _ambientControls.Children.Add(new TextBlock { Text = "Scenery ambience", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        _ambientControls.Children.Add(_ambientSummary);
        _ambientControls.Children.Add(Field("Repeat interval · seconds (2–300)", _ambientInterval));
        _ambientControls.Children.Add(Field("In-game volume · percent", _ambientVolume));
        var ambientButtons = new WrapPanel();
        _ambientControls.Children.Add(ambientButtons);
        AddButton(ambientButtons, "Apply ambience settings", ApplyAmbientSettings);
        if (Fix166Assets.AmbiencePreview) AddButton(ambientButtons, "▶ Play as ambience", PlayAsAmbience);
        var details = new Expander { Header = "Jump to an original slot", Margin = new Thickness(0, 12, 0, 0), Content = _soundSlot };
        rightPanel.Children.Add(details);
        // One entry per catalog sound, in catalog order, shown as "007 · action name".
        _soundSlot.ItemsSource = RetailSoundCatalog.All().Select(s => $"{s.Resource:000} · {s.Action}").ToArray();
        _soundSlot.SelectedIndex = 0;
        // The combo index is used directly as a resource number, as it is when the slot is set
        // from the action below. The order of RetailSoundCatalog.All() must therefore match
        // resource numbers. Changes made while binding are ignored so that programmatic slot
        // updates don't reselect rows. The slot is read first: checking All sound slots rebinds,
        // which sets the combo back to the row still selected.
        _soundSlot.SelectionChanged += (_, _) => { if (_audioBinding || SceneryAudio) return; int slot = _soundSlot.SelectedIndex; _allSoundSlots.IsChecked = true; _sounds.SelectedItem = _sounds.Items.Cast<SoundActionRow>().FirstOrDefault(r => r.Resource == slot); };
        // Typing in the search box and toggling All sound slots both rebuild the whole list
        // through BindSounds.
        _soundSearch.TextChanged += (_, _) => BindSounds();
        _allSoundSlots.Checked += (_, _) => BindSounds();
        _allSoundSlots.Unchecked += (_, _) => BindSounds();
        _sounds.SelectionChanged += (_, _) => ShowSoundAssignment();
        _sounds.MouseDoubleClick += (_, _) => PlaySound();
        _soundForAsset.Checked += (_, _) => { UpdateSoundScopeControls(); ShowSoundAssignment(); };
        _soundForAsset.Unchecked += (_, _) => { UpdateSoundScopeControls(); ShowSoundAssignment(); };
        _soundVolume.ValueChanged += (_, _) => _assetAudio.Volume = _soundVolume.Value;
        _assetAudio.Volume = 0.70;
        // Only user moves of the slider seek: the timer raises _audioSeekUpdating while it writes
        // the position, and the slider stays disabled while no media is open.
        _soundSeek.ValueChanged += (_, _) => { if (!_audioSeekUpdating && _soundSeek.IsEnabled) _assetAudio.Position = TimeSpan.FromSeconds(_soundSeek.Value); };
        // The slider range is the clip length in seconds, falling back to 1 when the player
        // reports no duration.
        _assetAudio.MediaOpened += (_, _) => { _soundSeek.Maximum = _assetAudio.NaturalDuration.HasTimeSpan ? _assetAudio.NaturalDuration.TimeSpan.TotalSeconds : 1; _soundSeek.IsEnabled = true; };
        // Stopping at the end rewinds the player before AmbienceEnded decides what follows.
        _assetAudio.MediaEnded += (_, _) => { _assetAudio.Stop(); _soundPlaybackStatus.Text = "Preview finished."; AmbienceEnded(); };
        // A failure goes to the status line and disables seeking; the temp file stays until the
        // next StopAssetAudio.
        _assetAudio.MediaFailed += (_, e) => { _soundPlaybackStatus.Text = "Audio preview unavailable: " + e.ErrorException.Message; _soundSeek.IsEnabled = false; };
        _audioTimer.Tick += (_, _) => { if (_assetAudioFile == null || !_soundSeek.IsEnabled) return; _audioSeekUpdating = true; _soundSeek.Value = _assetAudio.Position.TotalSeconds; _audioSeekUpdating = false; };
        _audioTimer.Start();
        _soundWave.SizeChanged += (_, _) => DrawSoundWave();
        // On close, the window is marked closed, any import is cancelled and the timer stopped,
        // and StopAssetAudio deletes the last preview file.
        Closed += (_, _) => { _audioWindowClosed = true; _audioImportCancellation?.Cancel(); _audioTimer.Stop(); StopAssetAudio(); };
        return root;
    }
    /// <summary>
    /// Rebuilds the action list for the current asset, scope and search. It returns early while a
    /// bind is in progress or when TryCommitAmbienceDraft refuses, which leaves the old list in
    /// place.
    /// </summary>
    private void BindSounds()
    {
        if (_audioBinding || !TryCommitAmbienceDraft()) return;
        // The current selection is read before ItemsSource is replaced so it can be restored
        // below; -1 and "" match no row.
        var resource = SoundAction?.Resource ?? -1;
        var action = SoundAction?.Action ?? "";
        _audioBinding = true;
        _soundContext.Text = _soundsOnly ? _referenceMapDestination != null ? "Map audio library" : "Mission sound library" : Selected == null ? "Choose an asset" : Selected.Name + " · action sounds";
        _allSoundSlots.Visibility = SceneryAudio ? Visibility.Collapsed : Visibility.Visible;
        // The private scope is offered only for scenery, or for a selected asset while _replace is
        // not checked.
        var scopeEligible = SceneryAudio || (Selected != null && _replace.IsChecked != true);
        // The scope goes back to private when the selected asset changes or the scope becomes
        // eligible again; otherwise the user's choice survives rebinds. Moving from asset A to B
        // checks it even if it was unchecked for A.
        if (scopeEligible && (_soundScopeAsset != Selected?.Id || !_soundScopeEligible)) _soundForAsset.IsChecked = true;
        _soundScopeAsset = Selected?.Id;
        _soundScopeEligible = scopeEligible;
        _soundForAsset.Content = SceneryAudio ? "Only this scenery slot" : "Only this asset · private sound";
        _soundForAsset.IsEnabled = scopeEligible;
        // Scenery is always private scope and an ineligible selection is always map-wide, whatever
        // the earlier default set.
        if (SceneryAudio) _soundForAsset.IsChecked = true;
        else if (!scopeEligible) _soundForAsset.IsChecked = false;
        _ambientControls.Visibility = SceneryAudio ? Visibility.Visible : Visibility.Collapsed;
        // Scenery lists its template's slots; sound-only mode or All sound slots lists every slot;
        // with no asset the list is empty; otherwise the template's slots are listed, taking the
        // passive draft flag into account.
        var actions = SceneryAudio
            ? RetailSoundCatalog.ForTemplate(Selected!.Template, false)
            : _soundsOnly || _allSoundSlots.IsChecked == true
                ? RetailSoundCatalog.All()
                : Selected == null
                    ? Array.Empty<RetailSoundCatalog.ActionSound>()
                    : RetailSoundCatalog.ForTemplate(Selected.Template, PassiveAssetDraft);
        var search = _soundSearch.Text.Trim();
        _sounds.ItemsSource = actions
            .Select(a =>
            {
                var sound = EffectiveSound(a.Resource);
                // With no effective sound, a slot is "Silent" for scenery and "Original game"
                // otherwise. A sound tied to an asset is "Scenery ambience" or "Private asset",
                // and one without an asset is "Map-wide override".
                var source = sound == null ? SceneryAudio ? "Silent" : "Original game" : sound.Asset.HasValue ? SceneryAudio ? "Scenery ambience" : "Private asset" : "Map-wide override";
                // Without an assigned name the original bank entry is shown: resource 7 reads
                // "_PWAR06.TRW / 007.wav".
                return new SoundActionRow(a.Resource, a.Action, source, sound?.Name ?? (SceneryAudio ? "No ambience attached" : $"_PWAR06.TRW / {a.Resource:000}.wav"), a.Explanation);
            })
            .Where(r => search.Length == 0 || r.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)
                || EditorLocalization.Translate(r.Action).Contains(search, StringComparison.OrdinalIgnoreCase)
                || EditorLocalization.Translate(r.Source).Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Reselection tries the same resource and action, then the same resource, then the first
        // row; it is null only when the list is empty.
        _sounds.SelectedItem = _sounds.Items.Cast<SoundActionRow>().FirstOrDefault(r => r.Resource == resource && r.Action == action)
            ?? _sounds.Items.Cast<SoundActionRow>().FirstOrDefault(r => r.Resource == resource)
            ?? _sounds.Items.Cast<SoundActionRow>().FirstOrDefault();
        // The flag is cleared first, because ShowSoundAssignment returns at once while it is set.
        _audioBinding = false;
        UpdateSoundScopeControls();
        ShowSoundAssignment();
    }

    /// <summary>
    /// Fills the inspector for the selected row and loads its ambience settings. It shares
    /// BindSounds' guards and stops any preview, so playback never belongs to a row other than the
    /// one shown.
    /// </summary>
    private void ShowSoundAssignment()
    {
        if (_audioBinding || !TryCommitAmbienceDraft()) return;
        UpdateSoundScopeControls();
        StopAssetAudio();
        var action = SoundAction;
        if (action == null)
        {
            _soundAssignment.Text = "No matching actions.";
            _soundExplanation.Text = "Choose an asset or clear the search. Use All sound slots for special ability and item effects.";
            _soundWave.Children.Clear();
            return;
        }
        var sound = EffectiveSound(action.Resource);
        _audioBinding = true;
        // Set under _audioBinding so the combo's own handler ignores it; the combo index doubles
        // as the resource number.
        _soundSlot.SelectedIndex = action.Resource;
        _soundAssignment.Text = $"{action.Action}\n{action.Name} · {action.Source}";
        _soundExplanation.Text = action.Explanation + (SceneryAudio
            ? " Nearby visible scenery plays at most one voice per slot, respects fog and master sound volume. Retries reset ambience timing."
            : "\nPrivate asset overrides take priority over map-wide sounds; untouched slots inherit the original game. Use Import selection voices… to review several variation assignments together. The engine has no general damage-received sound event.");
        // Outside scenery, a map-wide edit of a slot whose effective sound is a private asset
        // sound gets a note that the private WAV still wins.
        if (!SceneryAudio && sound is { Asset: not null } && _soundForAsset.IsChecked != true)
            _soundExplanation.Text += "\nEditing the map-wide fallback. This asset's private WAV still takes priority.";
        ClearAmbienceDraft();
        // Only scenery slots keep the effective sound as the ambience draft; other slots leave it
        // null.
        _ambienceDraftSound = SceneryAudio ? sound : null;
        // A slot with no sound shows defaults of 12 seconds and 60 percent.
        _ambientInterval.Text = (sound?.IntervalSeconds ?? 12).ToString();
        _ambientVolume.Value = sound?.VolumePercent ?? 60;
        _audioBinding = false;
        UpdateAmbientSummary();
        DrawSoundWave();
    }

    /// <summary>
    /// Returns WAV bytes for a preview. The assigned sound is encoded when it exists and original
    /// is false. Scenery has no original audio, so it returns null, as it does with no row
    /// selected. Otherwise the original bank's PCM for the slot is wrapped with that entry's
    /// channels, rate and bits.
    /// </summary>
    private byte[]? SoundBytes(bool original)
    {
        var action = SoundAction;
        if (action == null) return null;
        var sound = EffectiveSound(action.Resource);
        if (!original && sound != null) return AssetWave.Encode(sound);
        if (SceneryAudio) return null;
        var bank = OriginalAudioBank();
        // Bank entries are indexed by resource number.
        var entry = bank.Entries[action.Resource];
        return TrwBank.WrapPcmToWav(bank.GetPcm(action.Resource), entry.Channels, entry.Rate, entry.Bits);
    }
    /// <summary>
    /// Draws a peak outline of the effective sound, or of the original when none is assigned. The
    /// scale treats each byte as an unsigned 8-bit sample centred on 128.
    /// </summary>
    private void DrawSoundWave()
    {
        _soundWave.Children.Clear();
        var action = SoundAction;
        if (action == null) return;
        var sound = EffectiveSound(action.Resource);
        // When Playback yields nothing, an assigned sound gets an empty array rather than null, so
        // nothing is drawn and the original is not used instead.
        var data = sound != null ? AssetWave.Playback(sound)?.Pcm ?? Array.Empty<byte>() : null;
        if (data == null && !SceneryAudio)
        {
            try
            {
                var bank = OriginalAudioBank();
                // Only 8-bit original entries are loaded; any other width leaves data null and no
                // waveform is drawn.
                if (bank.Entries[action.Resource].Bits == 8) data = bank.GetPcm(action.Resource);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                _soundPlaybackStatus.Text = "Waveform unavailable: " + ex.Message;
                return;
            }
        }
        if (data == null || data.Length == 0) return;
        if (Fix166Assets.AssetTools) data = WaveWindow(data);
        var width = Math.Max(100, _soundWave.ActualWidth);
        var plot = new System.Windows.Shapes.Polyline { Stroke = (Brush)Application.Current.FindResource("StudioAccent"), StrokeThickness = 1 };
        // Up to 300 buckets split the bytes evenly. With 600 bytes, bucket i covers bytes 2i to
        // 2i+1; with 100 bytes there are 100 one-byte buckets.
        for (int i = 0; i < Math.Min(300, data.Length); i++)
        {
            int from = i * data.Length / Math.Min(300, data.Length), to = (i + 1) * data.Length / Math.Min(300, data.Length);
            int amp = 0;
            // A bucket's amplitude is its largest distance from 128: byte 0 or 255 gives 128 or
            // 127.
            for (int j = from; j < to; j++) amp = Math.Max(amp, Math.Abs(data[j] - 128));
            // Each bucket adds a top and a bottom point at the same x, drawing a vertical stroke
            // up to 27 pixels either side of y = 30.
            plot.Points.Add(new Point(i * width / Math.Min(300, data.Length), 30 - amp * 27d / 128));
            plot.Points.Add(new Point(i * width / Math.Min(300, data.Length), 30 + amp * 27d / 128));
        }
        _soundWave.Children.Add(plot);
    }

    /// <summary>
    /// Plays the assigned or original sound of the selected row. IO, format and argument errors
    /// only set the status line.
    /// </summary>
    private void PreviewSound(bool original)
    {
        try
        {
            var audio = SoundBytes(original);
            if (audio == null) { _soundPlaybackStatus.Text = "This scenery is silent. Attach an ambience WAV first."; return; }
            // Stopping first deletes the previous preview file before its path is replaced.
            StopAssetAudio();
            // Each preview gets a new file name in the temp folder.
            _assetAudioFile = Path.Combine(Path.GetTempPath(), "jw-studio-audio-" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(_assetAudioFile, audio);
            _assetAudio.Open(new Uri(_assetAudioFile));
            // ApplyAmbienceVolume runs after Open and before Play, so the volume it sets is in
            // place when the new clip starts.
            ApplyAmbienceVolume(original);
            _assetAudio.Play(); _audioPaused = false;
            _soundPlaybackStatus.Text = (original ? "Original" : "Assigned") + " preview · " + SoundAction!.Action;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            _soundPlaybackStatus.Text = ex.Message;
        }
    }
    private void PlaySound() => PreviewSound(false);
    private void PlayOriginalSound() => PreviewSound(true);
    /// <summary>
    /// Stops playback and resets all preview state to idle; it is safe to call when nothing is
    /// playing.
    /// </summary>
    private void StopAssetAudio()
    {
        StopAmbienceLoop();
        // The seek bar is zeroed under _audioSeekUpdating so its handler doesn't seek the closed
        // player.
        _assetAudio.Stop(); _assetAudio.Close(); _soundSeek.IsEnabled = false; _audioSeekUpdating = true; _soundSeek.Value = 0; _audioSeekUpdating = false; _audioPaused = false; _soundPlaybackStatus.Text = "Ready to preview.";
        if (_assetAudioFile != null)
        {
            // Delete failures are ignored, and the path is cleared either way, so a file that is
            // still locked stays in the temp folder.
            try { File.Delete(_assetAudioFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _assetAudioFile = null;
        }
    }
    /// <summary>
    /// Edits belong to the selected asset in scenery or private scope, and to the whole map (null)
    /// otherwise.
    /// </summary>
    private Guid? SoundEditOwner() => (SceneryAudio || _soundForAsset.IsChecked == true) ? Selected?.Id : null;
}
