using System;
using System.Collections.Generic;
using System.Linq;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JurassicWar.Editor
{
    /// <summary>
    /// Simple TRW Sound / Music browser:
    /// - Loads all .TRW banks from the open ZIP.
    /// - Lists entries with size/rate/channels.
    /// - Play/stop selected sound (PCM → temporary WAV → MediaPlayer).
    /// </summary>
    public partial class SoundsWindow : System.Windows.Window
    {
        /// <summary>
        /// Built in code rather than in XAML. ConfigureMapOverride inserts it next to ExportButton,
        /// so it only appears when the host supplies a callback.
        /// </summary>
        private readonly System.Windows.Controls.Button _referenceOverride = new System.Windows.Controls.Button
        {
            Content = "Create map audio override…",
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(9, 5, 9, 5)
        };
        /// <summary>
        /// Host callback that receives slot index, label, sample rate and raw PCM. While it is null
        /// the override button stays disabled.
        /// </summary>
        private System.Func<int,string,int,byte[],System.Threading.Tasks.Task>? _createReferenceOverride;
        /// <summary>
        /// Set for the whole duration of an override call. It keeps the button disabled and makes a
        /// second click return at once, even though the await lets UI events run.
        /// </summary>
        private bool _referenceBusy;

        /// <summary>
        /// Either a ZIP file path or a folder path. LoadBanks checks Directory.Exists first to
        /// choose between the two loading modes.
        /// </summary>
        private readonly string _zipPath;
        private readonly List<SoundItem> _allItems = new List<SoundItem>();
        private readonly List<MusicItem> _musicItems = new List<MusicItem>();
        /// <summary>
        /// Labels are kept only in memory for the lifetime of the window. LoadBanks never clears
        /// these dictionaries, so labels survive a reload after a replacement. Keys come from
        /// MakeSoundLabelKey and MakeMusicLabelKey and compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, string> _soundLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _musicLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private SoundItem? _selected;
        private MusicItem? _selectedMusic;
        private ListBoxItem? _selectedListItem;
        /// <summary>
        /// Set by the replace methods just before LoadBanks. RestorePendingSelection consumes and
        /// clears them once the tabs have been rebuilt.
        /// </summary>
        private (string BankName, int Index)? _pendingSoundSelection;
        private (string ContainerPath, int Index)? _pendingMusicSelection;
        /// <summary>
        /// One player is reused for every preview. The _nowPlaying fields record which item it was
        /// last started for.
        /// </summary>
        private readonly MediaPlayer _player = new MediaPlayer();
        private readonly DispatcherTimer _playbackTimer;
        private bool _playbarDragging;
        private bool _isPaused;
        private SoundItem? _nowPlayingSound;
        private MusicItem? _nowPlayingMusic;
        /// <summary>
        /// Temporary WAV currently loaded into the player. StopPlayback tries to delete it and
        /// clears the field.
        /// </summary>
        private string? _tempWavPath;

        /// <summary>
        /// May be called more than once. Because the Parent check is false after the first
        /// insertion, the button is added and the Click handler is subscribed only once, while
        /// later calls just swap the callback. If ExportButton does not sit directly in a
        /// WrapPanel, the button is never shown.
        /// </summary>
        internal void ConfigureMapOverride(Func<int,string,int,byte[],Task> create)
        {
            _createReferenceOverride = create;
            if (_referenceOverride.Parent is null && ExportButton.Parent is System.Windows.Controls.WrapPanel panel)
            {
                panel.Children.Add(_referenceOverride);
                _referenceOverride.Click += async (_,_) => await CreateReferenceOverrideAsync();
            }
            RefreshReferenceAction();
        }

        /// <summary>
        /// Only sounds from a bank whose file name is _PWAR06.TRW qualify. The bank name may carry
        /// a ZIP folder prefix, since only the file name part is compared.
        /// </summary>
        private bool ReferenceSelectionSupported
        {
            get
            {
                var sound = _selected;
                if (sound is null || !Path.GetFileName(sound.BankName).Equals("_PWAR06.TRW", StringComparison.OrdinalIgnoreCase))
                    return false;
                // The slot must be 0–107 and stored as mono 8-bit PCM at 8–48 kHz. For mono 8-bit
                // the byte count equals the sample count, so Size <= Rate * 30 caps it at 30
                // seconds; at 11025 Hz that is 330750 bytes.
                return sound.Index is >= 0 and <= 107 && sound.Entry.Channels == 1 && sound.Entry.Bits == 8 &&
                       sound.Entry.Rate is >= 8_000 and <= 48_000 && sound.Entry.Size > 0 &&
                       sound.Entry.Size <= sound.Entry.Rate * 30;
            }
        }

        /// <summary>
        /// Called after every selection change and around each override call, so the enabled state
        /// always reflects the busy flag, the callback and the current selection together.
        /// </summary>
        private void RefreshReferenceAction()
        {
            _referenceOverride.IsEnabled = !_referenceBusy && _createReferenceOverride is not null && ReferenceSelectionSupported;
            _referenceOverride.ToolTip = "Copy this exact original sound slot into a new separate map audio pack. Supports game sound slots 0–107, mono 8-bit PCM, up to 30 seconds. Music remains an original-audio reference.";
        }

        /// <summary>
        /// Awaited from the button's async Click handler. Any exception from reading PCM or from
        /// the callback is shown in the status bar instead of escaping the handler.
        /// </summary>
        private async Task CreateReferenceOverrideAsync()
        {
            // Rechecks every condition, because the selection may have changed since the button
            // was last enabled. The pattern match also captures _selected into a local, so a later
            // selection change cannot swap the sound mid-call.
            if (_referenceBusy || !ReferenceSelectionSupported || _selected is not { } sound || _createReferenceOverride is null) return;
            // Disabling the button before the first await blocks re-entry while the host callback
            // runs.
            _referenceBusy = true;
            RefreshReferenceAction();
            try
            {
                var pcm = sound.Bank.GetPcm(sound.Index);
                // When there is no label (no custom label and no catalog label), a generic name is
                // built from the slot index. The rate was already limited to 48000 by
                // ReferenceSelectionSupported, so the cast to int cannot overflow.
                await _createReferenceOverride(sound.Index, GetSoundLabel(sound) ?? $"Original sound {sound.Index}", (int)sound.Entry.Rate, pcm);
                StatusText.Text = "Copied the selected original resource into a separate audio pack. Save and attach it there; this archive is unchanged.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Cannot create audio override: " + ex.Message;
            }
            finally { _referenceBusy = false; RefreshReferenceAction(); }
        }

        /// <summary>
        /// The player handlers and the timer are wired before LoadBanks so that status updates
        /// during loading land on a fully built window. A null path throws before anything is
        /// subscribed.
        /// </summary>
        public SoundsWindow(string zipPath)
        {
            InitializeComponent();
            _zipPath = zipPath ?? throw new ArgumentNullException(nameof(zipPath));

            _player.MediaOpened += Player_MediaOpened;
            _player.MediaEnded += Player_MediaEnded;
            _player.Volume = 0.7;
            // On a playback failure the now-playing state is cleared, so the next Play click
            // starts fresh instead of toggling pause.
            _player.MediaFailed += (_, e) =>
            {
                StatusText.Text = "Preview unavailable: " + e.ErrorException.Message;
                _nowPlayingSound = null;
                _nowPlayingMusic = null;
                PlayButton.Content = "Play";
            };
            // Double-clicking anywhere in the tab control runs the same path as the Play button,
            // including the pause/resume toggle.
            BankTabs.MouseDoubleClick += (_, _) => PlayButton_Click(this, new RoutedEventArgs());
            // The timer keeps running for the window's whole lifetime. PlaybackTimer_Tick returns
            // early when nothing is playing, and OnClosed stops it.
            _playbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _playbackTimer.Tick += PlaybackTimer_Tick;
            _playbackTimer.Start();

            // Loading runs synchronously inside the constructor, so a large archive delays the
            // first display of the window.
            LoadBanks();
        }

        /// <summary>
        /// The slider's value is passed straight to MediaPlayer.Volume, whose range is 0 to 1.
        /// </summary>
        private void PreviewVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _player.Volume = e.NewValue;
        }

        /// <summary>
        /// Rebuilds every tab from scratch. In ZIP mode it reads all .TRW entries, parses each into
        /// a TrwBank, adds a tab of formatted items per bank, appends the music tab, and finally
        /// restores any pending selection. A bank that fails to parse is reported and skipped; any
        /// other failure aborts the scan with an error box.
        /// </summary>
        private void LoadBanks()
        {
            // A folder path takes the separate loose-file route. That route does not call
            // RestorePendingSelection.
            if (Directory.Exists(_zipPath))
            {
                LoadFolderBanks();
                return;
            }

            // The old selection objects belong to the banks being discarded. They are cleared
            // before rebuilding so that no handler acts on a stale SoundItem.
            BankTabs.Items.Clear();
            _allItems.Clear();
            _musicItems.Clear();
            _selected = null;
            _selectedMusic = null;
            _selectedListItem = null;
            if (CustomLabelBox != null) CustomLabelBox.Text = string.Empty;
            if (SelectedInfo != null) SelectedInfo.Text = string.Empty;
            RefreshSelectionUi();
            StatusText.Text = "Scanning TRW banks + PWAR07.TRC music...";

            try
            {
                if (!File.Exists(_zipPath))
                {
                    System.Windows.MessageBox.Show(this,
                        "ZIP file not found:\n" + _zipPath,
                        "Sounds / Music",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Close();
                    return;
                }

                // The archive is only open for this method. Each bank is copied into a byte array
                // before parsing, so the TrwBank objects kept in SoundItems never depend on the
                // closed stream.
                using var fs = new FileStream(_zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Read);

                // Matching is by the .TRW suffix of the full entry name, so banks in subfolders of
                // the ZIP are included too.
                var entries = new System.Collections.Generic.List<ZipArchiveEntry>();
                foreach (var e in zip.Entries)
                {
                    if (e.FullName.EndsWith(".TRW", StringComparison.OrdinalIgnoreCase))
                        entries.Add(e);
                }

                // Stable order by bank name.
                entries.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.FullName, b.FullName));

                // An empty bank list is not an error. The method goes on to look for music.
                if (entries.Count == 0)
                {
                    // Still try PWAR07 music even if no TRW banks were found.
                    StatusText.Text = "No TRW banks found. Scanning PWAR07.TRC music...";
                }

                foreach (var zipEntry in entries)
                {
                    byte[] bytes;
                    using (var s = zipEntry.Open())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        bytes = ms.ToArray();
                    }

                    TrwBank bank;
                    try
                    {
                        // Parsing is isolated per bank, so one damaged bank only costs its own
                        // tab.
                        bank = new TrwBank(bytes);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this,
                            "Failed to parse TRW bank '" + zipEntry.FullName + "': " + ex.Message,
                            "Sounds / Music",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        continue;
                    }

                    // Each SoundItem keeps the parsed bank plus its entry index. Playback, export
                    // and replacement all read the PCM later through Bank.GetPcm(Index).
                    var displayItems = new List<SoundItem>();
                    for (var i = 0; i < bank.Entries.Count; i++)
                    {
                        var e = bank.Entries[i];
                        displayItems.Add(new SoundItem
                        {
                            Bank = bank,
                            BankName = zipEntry.FullName,
                            Index = i,
                            Entry = e
                        });
                    }

                    var listBox = new ListBox
                    {
                        Margin = new Thickness(4),
                        Foreground = System.Windows.Media.Brushes.Gainsboro
                    };
                    // A failed colour conversion is ignored, and the list keeps its default
                    // background.
                    try
                    {
                        if (new BrushConverter().ConvertFromString("#1b1d20") is Brush editorBackground)
                            listBox.Background = editorBackground;
                    }
                    catch
                    {
                    }
                    // Every bank list and the music list share this handler, which tells sounds
                    // and music apart by the item's Tag.
                    listBox.SelectionChanged += SoundList_SelectionChanged;

                    // Items are listed in ascending entry index.
                    displayItems.Sort((x, y) => x.Index.CompareTo(y.Index));

                    foreach (var si in displayItems)
                    {
                        var label = GetSoundLabel(si);
                        var item = new ListBoxItem
                        {
                            Content = FormatSoundListItem(si, label),
                            Tag = si
                        };
                        listBox.Items.Add(item);
                        _allItems.Add(si);
                    }

                    // GetTrwTabHeader gives the two known banks friendly names and uses the full
                    // entry name for all others.
                    var tab = new TabItem
                    {
                        Header = GetTrwTabHeader(zipEntry.FullName),
                        Content = listBox
                    };
                    BankTabs.Items.Add(tab);
                }

                // Optionally scan PWAR07.TRC for MOD music
                TryLoadMusicFromPwar07(zip);

                // The first tab is chosen only if nothing is selected yet. Here that is always the
                // case, because Items was cleared at the start.
                if (BankTabs.Items.Count > 0 && BankTabs.SelectedItem == null)
                {
                    BankTabs.SelectedIndex = 0;
                }

                // Runs after all tabs exist, since TrySelectSound and TrySelectMusic search the
                // tab lists. The status is then reset to "Ready".
                RestorePendingSelection();
                StatusText.Text = "Ready";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Failed to scan TRW banks: " + ex.Message,
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusText.Text = "Error while scanning TRW banks.";
            }
        }

        /// <summary>
        /// Hides non-matching list items instead of removing them, so selection and Tag data stay
        /// intact. An empty or whitespace filter matches everything because Contains("") is true. A
        /// tab whose header matches shows all of its items; for example, "SFX" reveals the whole
        /// PWAR06 tab.
        /// </summary>
        private void FilterAudio_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (BankTabs == null || SearchAudioBox == null) return;
            var filter = SearchAudioBox.Text.Trim();
            foreach (var tabObj in BankTabs.Items)
            {
                if (tabObj is TabItem tab &&
                    tab.Content is System.Windows.Controls.ListBox list)
                {
                    // Also runs while XAML is still loading, which is why both controls are
                    // null-checked above.
                    var tabMatches = (tab.Header?.ToString() ?? "")
                        .Contains(filter, StringComparison.OrdinalIgnoreCase);

                    foreach (var itemObj in list.Items)
                    {
                        if (itemObj is System.Windows.Controls.ListBoxItem li)
                        {
                            // Matching is against the displayed text, so custom labels, sizes and
                            // rates are all searchable.
                            li.Visibility = tabMatches ||
                                (li.Content?.ToString() ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)
                                    ? System.Windows.Visibility.Visible
                                    : System.Windows.Visibility.Collapsed;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads loose .TRW files from the folder given as the path, then looks for PWAR07 music
        /// next to them. Damaged banks are listed in the status bar and in one warning box after
        /// loading.
        /// </summary>
        private void LoadFolderBanks()
        {
            BankTabs.Items.Clear();
            _allItems.Clear();
            _musicItems.Clear();

            // Reading and parsing are split into ReadFolderBanks so they can run without any UI.
            var (banks, skipped) = ReadFolderBanks(_zipPath);

            foreach (var (path, bank) in banks)
            {
                var listBox = new ListBox { Margin = new Thickness(4) };
                listBox.SelectionChanged += SoundList_SelectionChanged;

                for (var i = 0; i < bank.Entries.Count; i++)
                {
                    // BankName is only the file name here, whereas in ZIP mode it is the full
                    // entry name. Label keys and the _PWAR06.TRW checks both depend on this value.
                    var si = new SoundItem { Bank = bank, BankName = Path.GetFileName(path), Index = i, Entry = bank.Entries[i] };
                    listBox.Items.Add(new ListBoxItem { Content = FormatSoundListItem(si, GetSoundLabel(si)), Tag = si });
                    _allItems.Add(si);
                }

                BankTabs.Items.Add(new TabItem { Header = GetTrwTabHeader(path), Content = listBox });
            }

            // A null ZIP makes TryLoadMusicFromPwar07 skip the archive search and look for
            // PWAR07.TRC or _PWAR07.TRC inside the folder.
            TryLoadMusicFromPwar07(null);

            if (BankTabs.Items.Count > 0)
                BankTabs.SelectedIndex = 0;

            // For example, with 120 sounds, 8 tracks and one bad bank the status reads "Game asset
            // library · 120 sounds · 8 music tracks · 1 damaged bank(s) skipped".
            StatusText.Text = $"Game asset library · {_allItems.Count} sounds · {_musicItems.Count} music tracks" +
                              (skipped.Count > 0 ? $" · {skipped.Count} damaged bank(s) skipped" : "");
            if (skipped.Count > 0)
                MessageBox.Show(this, "These sound banks could not be read and were skipped:\n\n" +
                    string.Join("\n", skipped), "Sounds / Music", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns full paths paired with parsed banks, in the order Directory.EnumerateFiles
        /// yields them. Only the listed exception types mark a file as skipped; any other exception
        /// propagates to the caller.
        /// </summary>
        internal static (List<(string Path, TrwBank Bank)> Banks, List<string> Skipped) ReadFolderBanks(string folder)
        {
            List<(string Path, TrwBank Bank)> banks = [];
            List<string> skipped = [];
            foreach (var file in Directory.EnumerateFiles(folder, "*.TRW"))
            {
                // The whole file is read before parsing. A skipped entry records the file name and
                // the exception message.
                try { banks.Add((file, new TrwBank(File.ReadAllBytes(file)))); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or OverflowException or ArgumentException)
                {
                    skipped.Add(Path.GetFileName(file) + ": " + ex.Message);
                }
            }
            return (banks, skipped);
        }

        /// <summary>
        /// Estimates playing time from the byte size, using the same fallbacks as playback: 0
        /// channels becomes 1, a bit depth other than 8 or 16 becomes 8, and a rate of 0 becomes
        /// 11025. For example, 88200 bytes of stereo 16-bit at 22050 Hz give 2 × 22050 × 2 = 88200
        /// bytes per second, which is 1.0 s.
        /// </summary>
        private static double ComputeDurationSeconds(TrwBank.Entry e)
        {
            // The fallbacks keep bytesPerSecond above zero for any entry, so the <= 0 guard below
            // is only a last resort.
            var channels = e.Channels == 0 ? (ushort)1 : e.Channels;
            byte bits = e.Bits == 8 || e.Bits == 16 ? e.Bits : (byte)8;
            var rate = e.Rate == 0 ? 11025u : e.Rate;

            var bytesPerSample = bits / 8.0;
            var bytesPerSecond = channels * rate * (double)bytesPerSample;
            if (bytesPerSecond <= 0) return 0;

            return e.Size / bytesPerSecond;
        }

        /// <summary>
        /// Compares the upper-cased file name by suffix, so "_PWAR06.TRW" and "DATA/PWAR06.TRW"
        /// both become "SFX (PWAR06.TRW)". Null or blank input is returned unchanged.
        /// </summary>
        private static string GetTrwTabHeader(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return fullName;
            var file = Path.GetFileName(fullName).Trim().ToUpperInvariant();

            if (file.EndsWith("PWAR06.TRW", StringComparison.OrdinalIgnoreCase)) return "SFX (PWAR06.TRW)";
            if (file.EndsWith("PWAR12.TRW", StringComparison.OrdinalIgnoreCase)) return "VideoSFX (PWAR12.TRW)";
            return fullName;
        }

        /// <summary>
        /// Selecting in one tab does not clear the selection in other tabs. The most recent
        /// SelectionChanged decides, and exactly one of _selected and _selectedMusic is set
        /// afterwards. Deselection events (SelectedItem null) return early, so the previous
        /// selection stays in effect.
        /// </summary>
        private void SoundList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ListBox lb) return;
            if (lb.SelectedItem is not ListBoxItem item) return;

            _selectedListItem = item;

            // The Tag set when the list was built is the only link from the visible row back to
            // its data.
            if (item.Tag is SoundItem si)
            {
                _selected = si;
                _selectedMusic = null;
                StatusText.Text = $"Ready: {si.BankName} #{si.Index}";
            }
            else if (item.Tag is MusicItem mi)
            {
                _selected = null;
                _selectedMusic = mi;
                StatusText.Text = "Ready: " + mi.ContainerName + " / " + mi.Name;
            }

            // Order matters only for display. Each refresh reads the fields set above, and
            // RefreshSelectionUi also re-evaluates the override button.
            RefreshSelectedInfoText();
            UpdateCustomLabelBox();
            RefreshTransportUi();
            RefreshSelectionUi();
        }

        /// <summary>
        /// If the selection is the item already loaded in the player, the click toggles pause and
        /// resume. Otherwise it builds a fresh WAV for the selection and starts it. Any failure
        /// during conversion, rendering or opening is caught and reported.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null && _selectedMusic == null)
            {
                MessageBox.Show(this, "Select a sound or music entry first.",
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // Identity comparison, so after a reload, which creates new item objects, the same
                // slot counts as a new selection and restarts playback.
                if (IsSelectionNowPlaying())
                {
                    if (_isPaused)
                    {
                        _player.Play();
                        _isPaused = false;
                        StatusText.Text = "Playing";
                    }
                    else
                    {
                        _player.Pause();
                        _isPaused = true;
                        StatusText.Text = "Paused";
                    }

                    RefreshTransportUi();
                    return;
                }

                // The fallbacks match ComputeDurationSeconds, and channel counts above 2 are
                // reduced to 2 for the WAV header.
                if (_selected != null)
                {
                    var e2 = _selected.Entry;
                    var ch = e2.Channels == 0 ? (ushort)1 : e2.Channels;
                    if (ch > 2) ch = 2;
                    byte bits = e2.Bits == 8 || e2.Bits == 16 ? e2.Bits : (byte)8;
                    var rate = e2.Rate == 0 ? 11025u : e2.Rate;

                    // The PCM comes from the bank parsed at load time, not from a fresh read of
                    // the archive.
                    var pcm = _selected.Bank.GetPcm(_selected.Index);
                    var wav = TrwBank.WrapPcmToWav(pcm, ch, rate, bits);
                    // StartMediaFromWavBytes calls StopPlayback, which clears the now-playing
                    // fields. They must therefore be assigned after this call, or the pause toggle
                    // would never recognise the item.
                    StartMediaFromWavBytes(wav);
                    _nowPlayingSound = _selected;
                    _nowPlayingMusic = null;
                    _isPaused = false;
                    StatusText.Text = $"Playing: {_selected.BankName} #{_selected.Index}";
                }
                else if (_selectedMusic != null)
                {
                    // Rendering runs on the UI thread, so this status text normally only appears
                    // once the render has finished.
                    StatusText.Text = "Rendering MOD: " + _selectedMusic.Name + " ...";
                    // Rendering covers at most 360 seconds of 44.1 kHz stereo. The info it returns
                    // replaces the byte-count summary in SelectedInfo with the rendered duration.
                    var wav = ModRenderer.RenderModToWav(_selectedMusic.ModBytes, out var info);
                    StartMediaFromWavBytes(wav);
                    _nowPlayingSound = null;
                    _nowPlayingMusic = _selectedMusic;
                    _isPaused = false;
                    var lbl = GetMusicLabel(_selectedMusic);
                    SelectedInfo.Text =
                        $"{_selectedMusic.ContainerName}  -  {_selectedMusic.Name}  ({info.DurationSeconds:0.0}s, {info.SampleRate}Hz, {info.Channels}ch){FormatLabelSuffix(lbl)}";
                    StatusText.Text = "Playing: " + _selectedMusic.ContainerName + " / " + _selectedMusic.Name;
                }
                RefreshTransportUi();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Failed to play sound: " + ex.Message,
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusText.Text = "Error while playing sound.";
            }
        }

        /// <summary>
        /// Resets the transport and deletes the temporary WAV. The selection is left unchanged.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            StopPlayback();
            StatusText.Text = "Stopped.";
        }

        /// <summary>
        /// Stops playback first, so the temporary file and the player are released before the
        /// archive is touched. The specific replace method then runs, and any exception from it is
        /// shown in a message box.
        /// </summary>
        private void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null && _selectedMusic == null)
            {
                System.Windows.MessageBox.Show(this,
                    "Select a sound or music entry first.",
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                StopPlayback();
                if (_selected != null)
                {
                    ReplaceSelectedSound();
                }
                else if (_selectedMusic != null)
                {
                    ReplaceSelectedMusic();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "Failed to replace audio: " + ex.Message,
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Export writes the selection's data to a user-chosen file. Exceptions such as I/O
        /// failures are shown in a message box.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null && _selectedMusic == null)
            {
                System.Windows.MessageBox.Show(this,
                    "Select a sound or music entry first.",
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                if (_selected != null)
                {
                    ExportSelectedSound();
                }
                else if (_selectedMusic != null)
                {
                    ExportSelectedMusic();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "Failed to export audio: " + ex.Message,
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An empty or whitespace label removes the custom entry, which lets a catalog label for
        /// _PWAR06.TRW show again. Any other text is stored trimmed.
        /// </summary>
        private void ApplyLabelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null && _selectedMusic == null)
                return;

            // CustomLabelBox can be null while XAML loads, hence the null-conditional chain.
            var raw = CustomLabelBox?.Text?.Trim() ?? string.Empty;

            if (_selected != null)
            {
                // Key format is "bank|index", for example "_PWAR06.TRW|12". The same slot
                // therefore gets different keys in ZIP and folder mode when the ZIP entry has a
                // folder prefix.
                var key = MakeSoundLabelKey(_selected.BankName, _selected.Index);
                if (string.IsNullOrWhiteSpace(raw))
                    _soundLabels.Remove(key);
                else
                    _soundLabels[key] = raw;
            }
            else if (_selectedMusic != null)
            {
                var key = MakeMusicLabelKey(_selectedMusic.ContainerPath, _selectedMusic.Index);
                if (string.IsNullOrWhiteSpace(raw))
                    _musicLabels.Remove(key);
                else
                    _musicLabels[key] = raw;
            }

            // Only the currently selected row is re-rendered. Other rows sharing the key would
            // show the old text until the next reload.
            UpdateSelectedListItemContent();
            RefreshSelectedInfoText();
            RefreshSelectionUi();
            StatusText.Text = string.IsNullOrWhiteSpace(raw) ? "Label cleared." : "Label updated.";
        }

        /// <summary>
        /// Each preview gets a fresh jw_&lt;guid&gt;.wav in the temp folder, so a file still held
        /// by the player from a previous preview is never overwritten.
        /// </summary>
        private void StartMediaFromWavBytes(byte[] wav)
        {
            // Releases and deletes the previous temporary file before the new one is written.
            StopPlayback();

            // Write to a unique temporary file each time.
            var wavPath = Path.Combine(Path.GetTempPath(), $"jw_{Guid.NewGuid():N}.wav");
            // Writes synchronously. A full disk or denied access throws to PlayButton_Click's
            // catch.
            File.WriteAllBytes(wavPath, wav);
            _tempWavPath = wavPath;

            // Open loads asynchronously. Duration and playbar range are set later in
            // Player_MediaOpened.
            _player.Open(new Uri(wavPath, UriKind.Absolute));
            _player.Play();
        }

        /// <summary>
        /// Returns the player and all transport state to idle. It is called before every new
        /// preview, before replacement and on close.
        /// </summary>
        private void StopPlayback()
        {
            try
            {
                _player.Stop();
            }
            catch
            {
                // ignore
            }
            // Clearing the now-playing fields makes the next Play click start fresh rather than
            // resume.
            _isPaused = false;
            _nowPlayingSound = null;
            _nowPlayingMusic = null;

            Playbar.IsEnabled = false;
            Playbar.Minimum = 0;
            Playbar.Maximum = 1;
            Playbar.Value = 0;
            TimeCurrent.Text = "0:00";
            TimeTotal.Text = "0:00";

            // Deletion failures are ignored and the path is forgotten either way.
            if (_tempWavPath != null)
            {
                try
                {
                    File.Delete(_tempWavPath);
                }
                catch
                {
                    // ignore
                }
                _tempWavPath = null;
            }
            RefreshTransportUi();
        }

        /// <summary>
        /// Sets the playbar range in seconds, to match the slider values read back in
        /// Playbar_PreviewMouseUp.
        /// </summary>
        private void Player_MediaOpened(object? sender, EventArgs e)
        {
            // Dispatcher.Invoke runs the update on the window's UI thread.
            Dispatcher.Invoke(() =>
            {
                if (_player.NaturalDuration.HasTimeSpan)
                {
                    var total = _player.NaturalDuration.TimeSpan;
                    // Clips of 0.05 s or shorter keep the playbar disabled.
                    Playbar.IsEnabled = total.TotalSeconds > 0.05;
                    Playbar.Minimum = 0;
                    // A maximum of at least 0.01 keeps the slider range non-empty for very short
                    // media.
                    Playbar.Maximum = Math.Max(0.01, total.TotalSeconds);
                    TimeTotal.Text = FormatTime(total);
                }
                else
                {
                    Playbar.IsEnabled = false;
                    TimeTotal.Text = "0:00";
                }
                RefreshTransportUi();
            });
        }

        /// <summary>
        /// When a clip ends naturally, the now-playing state is cleared, so the next Play click
        /// replays from the start instead of toggling pause.
        /// </summary>
        private void Player_MediaEnded(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                _isPaused = false;
                _nowPlayingSound = null;
                _nowPlayingMusic = null;
                Playbar.Value = 0;
                TimeCurrent.Text = "0:00";
                StatusText.Text = "Finished";
                RefreshTransportUi();
            });
        }

        /// <summary>
        /// Runs every 200 ms and copies the player position onto the playbar. It skips while the
        /// user drags, when nothing is playing, or when the duration is unknown or 0.01 s or less.
        /// </summary>
        private void PlaybackTimer_Tick(object? sender, EventArgs e)
        {
            // Without this check the timer would pull the thumb back while the user is dragging.
            if (_playbarDragging) return;
            if (_nowPlayingSound == null && _nowPlayingMusic == null) return;
            if (!_player.NaturalDuration.HasTimeSpan) return;

            var pos = _player.Position;
            var total = _player.NaturalDuration.TimeSpan;
            // The position is clamped into 0..total so the slider never gets a value outside its
            // range.
            if (total.TotalSeconds <= 0.01) return;

            if (pos < TimeSpan.Zero) pos = TimeSpan.Zero;
            if (pos > total) pos = total;

            Playbar.Value = pos.TotalSeconds;
            TimeCurrent.Text = FormatTime(pos);
        }

        /// <summary>
        /// Marks the start of a drag or click, so the timer stops moving the thumb.
        /// </summary>
        private void Playbar_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _playbarDragging = true;
        }

        /// <summary>
        /// On release, seeks to the slider value in seconds. The flag is cleared in finally, so the
        /// timer resumes even if the seek throws.
        /// </summary>
        private void Playbar_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (_player.NaturalDuration.HasTimeSpan)
                {
                    var seconds = Playbar.Value;
                    // Because the playbar maximum equals the total seconds, the slider value is
                    // used directly as the seek position.
                    _player.Position = TimeSpan.FromSeconds(seconds);
                }
            }
            catch
            {
            }
            finally
            {
                _playbarDragging = false;
            }
        }

        /// <summary>
        /// A sound selection compares only with the playing sound, and a music selection only with
        /// the playing music. A sound selected while music plays returns false.
        /// </summary>
        private bool IsSelectionNowPlaying()
        {
            if (_selected != null && _nowPlayingSound != null)
                return ReferenceEquals(_selected, _nowPlayingSound);
            if (_selectedMusic != null && _nowPlayingMusic != null)
                return ReferenceEquals(_selectedMusic, _nowPlayingMusic);
            return false;
        }

        /// <summary>
        /// The button shows "Pause" only while the selected item is the one actually playing and
        /// not paused; everything else shows "Play".
        /// </summary>
        private void RefreshTransportUi()
        {
            if (IsSelectionNowPlaying() && (_nowPlayingSound != null || _nowPlayingMusic != null))
                PlayButton.Content = _isPaused ? "Play" : "Pause";
            else
                PlayButton.Content = "Play";
        }

        /// <summary>
        /// Enables the Replace, Export and label controls whenever a sound or track is selected,
        /// and words the buttons for the kind of item. Null checks allow calls while the XAML tree
        /// is still being built.
        /// </summary>
        private void RefreshSelectionUi()
        {
            var has = _selected != null || _selectedMusic != null;

            if (ReplaceButton != null)
            {
                ReplaceButton.IsEnabled = has;
                if (_selected != null)
                    ReplaceButton.Content = "Replace sound...";
                else if (_selectedMusic != null)
                    ReplaceButton.Content = "Replace music...";
                else
                    ReplaceButton.Content = "Replace...";
            }

            if (ExportButton != null)
            {
                ExportButton.IsEnabled = has;
                if (_selected != null)
                    ExportButton.Content = "Export sound...";
                else if (_selectedMusic != null)
                    ExportButton.Content = "Export music...";
                else
                    ExportButton.Content = "Export...";
            }

            if (ApplyLabelButton != null) ApplyLabelButton.IsEnabled = has;
            if (CustomLabelBox != null) CustomLabelBox.IsEnabled = has;
            // The override button depends on the selection too, so it is refreshed from here.
            RefreshReferenceAction();
        }

        /// <summary>
        /// Builds the detail line for the selection. Sounds from _PWAR06.TRW also get a "Used by"
        /// line taken from RetailSoundCatalog.Usage for their index.
        /// </summary>
        private void RefreshSelectedInfoText()
        {
            if (_selected != null)
            {
                var si = _selected;
                // The duration is estimated from byte size with playback's fallbacks, while the
                // raw header values are shown unmodified next to it.
                var seconds = ComputeDurationSeconds(si.Entry);
                var lbl = GetSoundLabel(si);
                SelectedInfo.Text =
                    $"{si.BankName}  -  index {si.Index}  ({seconds:0.0}s, {si.Entry.Size} bytes, {si.Entry.Channels}ch {si.Entry.Rate}Hz {si.Entry.Bits}-bit)"
                    + FormatLabelSuffix(lbl)
                    + (Path.GetFileName(si.BankName).Equals("_PWAR06.TRW", StringComparison.OrdinalIgnoreCase)
                        ? "\n\nUsed by: " + RetailSoundCatalog.Usage(si.Index) : "");
            }
            else if (_selectedMusic != null)
            {
                var mi = _selectedMusic;
                var lbl = GetMusicLabel(mi);
                SelectedInfo.Text =
                    $"{mi.ContainerName}  -  {mi.Name}  ({mi.ModBytes.Length} bytes)" + FormatLabelSuffix(lbl);
            }
            else
            {
                SelectedInfo.Text = string.Empty;
            }
        }

        /// <summary>
        /// Fills the label box with the effective label, so a catalog label for _PWAR06.TRW appears
        /// even when no custom label exists.
        /// </summary>
        private void UpdateCustomLabelBox()
        {
            if (CustomLabelBox == null) return;
            if (_selected != null)
            {
                CustomLabelBox.Text = GetSoundLabel(_selected) ?? string.Empty;
            }
            else if (_selectedMusic != null)
            {
                CustomLabelBox.Text = GetMusicLabel(_selectedMusic) ?? string.Empty;
            }
            else
            {
                CustomLabelBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Rewrites only the selected row's text after a label change, using the same formatters as
        /// loading.
        /// </summary>
        private void UpdateSelectedListItemContent()
        {
            if (_selectedListItem == null) return;
            if (_selected != null)
            {
                _selectedListItem.Content = FormatSoundListItem(_selected, GetSoundLabel(_selected));
            }
            else if (_selectedMusic != null)
            {
                _selectedListItem.Content = FormatMusicListItem(_selectedMusic, GetMusicLabel(_selectedMusic));
            }
        }

        /// <summary>
        /// At most one pending selection is applied; sound wins over music. Both are cleared
        /// afterwards, so a failed lookup is not retried on the next load.
        /// </summary>
        private void RestorePendingSelection()
        {
            // Selecting the item raises SoundList_SelectionChanged, which restores _selected, the
            // info text and the buttons.
            if (_pendingSoundSelection.HasValue)
            {
                var (bank, index) = _pendingSoundSelection.Value;
                TrySelectSound(bank, index);
            }
            else if (_pendingMusicSelection.HasValue)
            {
                var (path, index) = _pendingMusicSelection.Value;
                TrySelectMusic(path, index);
            }

            // Cleared whether or not the lookup found an item.
            _pendingSoundSelection = null;
            _pendingMusicSelection = null;
        }

        /// <summary>
        /// Searches every tab's list for the first SoundItem with a matching index and a
        /// case-insensitive match on bank name. Returns false when the bank or index no longer
        /// exists.
        /// </summary>
        private bool TrySelectSound(string bankName, int index)
        {
            foreach (var tabObj in BankTabs.Items)
            {
                if (tabObj is not TabItem tab) continue;
                if (tab.Content is not ListBox list) continue;

                foreach (var itemObj in list.Items)
                {
                    if (itemObj is not ListBoxItem li) continue;
                    if (li.Tag is not SoundItem si) continue;
                    if (si.Index == index &&
                        string.Equals(si.BankName, bankName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Assigning SelectedItem raises SelectionChanged, which updates the
                        // window's selection state.
                        list.SelectedItem = li;
                        list.ScrollIntoView(li);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same search as TrySelectSound but over MusicItems. It matches on container path and
        /// archive index, which stay the same across reloads, while list order follows names.
        /// </summary>
        private bool TrySelectMusic(string containerPath, int index)
        {
            foreach (var tabObj in BankTabs.Items)
            {
                if (tabObj is not TabItem tab) continue;
                if (tab.Content is not ListBox list) continue;

                foreach (var itemObj in list.Items)
                {
                    if (itemObj is not ListBoxItem li) continue;
                    if (li.Tag is not MusicItem mi) continue;
                    if (mi.Index == index &&
                        string.Equals(mi.ContainerPath, containerPath, StringComparison.OrdinalIgnoreCase))
                    {
                        list.SelectedItem = li;
                        list.ScrollIntoView(li);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// For example, bank "_PWAR06.TRW" with index 5 gives "_PWAR06.TRW|5".
        /// </summary>
        private static string MakeSoundLabelKey(string bankName, int index)
        {
            return $"{bankName}|{index}";
        }

        private static string MakeMusicLabelKey(string containerPath, int index)
        {
            return $"{containerPath}|{index}";
        }

        /// <summary>
        /// A custom label always wins. Without one, only _PWAR06.TRW sounds fall back to
        /// RetailSoundCatalog.Label; all other banks return null.
        /// </summary>
        private string? GetSoundLabel(SoundItem item)
        {
            var key = MakeSoundLabelKey(item.BankName, item.Index);
            if (_soundLabels.TryGetValue(key, out var label))
                return label;
            // The comparison uses only the file name, so a ZIP entry inside a folder still gets
            // catalog labels.
            return Path.GetFileName(item.BankName).Equals("_PWAR06.TRW", StringComparison.OrdinalIgnoreCase)
                ? RetailSoundCatalog.Label(item.Index) : null;
        }

        /// <summary>
        /// Music has no built-in catalog, so only custom labels exist.
        /// </summary>
        private string? GetMusicLabel(MusicItem item)
        {
            var key = MakeMusicLabelKey(item.ContainerPath, item.Index);
            if (_musicLabels.TryGetValue(key, out var label))
                return label;
            return null;
        }

        /// <summary>
        /// Returns an empty string for a missing or blank label, so callers can always append the
        /// result.
        /// </summary>
        private static string FormatLabelSuffix(string? label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return string.Empty;
            return "  -  label: " + label;
        }

        /// <summary>
        /// Index is padded to three digits. For example, index 7 labelled "Roar" with 22050 bytes
        /// of mono 8-bit at 11025 Hz gives "007  -  Roar  -  2.0s  -  22050 bytes  -  1ch 11025Hz
        /// 8-bit".
        /// </summary>
        private static string FormatSoundListItem(SoundItem it, string? label)
        {
            var seconds = ComputeDurationSeconds(it.Entry);
            var prefix = string.IsNullOrWhiteSpace(label) ? string.Empty : label + "  -  ";
            return
                $"{it.Index:D3}  -  {prefix}{seconds:0.0}s  -  {it.Entry.Size} bytes  -  {it.Entry.Channels}ch {it.Entry.Rate}Hz {it.Entry.Bits}-bit";
        }

        /// <summary>
        /// A label replaces the track name, rather than being added to it as it is for sounds.
        /// </summary>
        private static string FormatMusicListItem(MusicItem it, string? label)
        {
            var effective = string.IsNullOrWhiteSpace(label) ? it.Name : label;
            return $"{effective}  -  {it.ModBytes.Length} bytes";
        }

        /// <summary>
        /// Hours appear only from one hour up. For example, 65 s gives "1:05" and 3725 s gives
        /// "1:02:05".
        /// </summary>
        private static string FormatTime(TimeSpan t)
        {
            if (t.TotalHours >= 1)
                return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
            return $"{t.Minutes}:{t.Seconds:00}";
        }

        /// <summary>
        /// Stops playback first, which deletes the temporary WAV, then releases the player and
        /// halts the timer so no tick touches a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            StopPlayback();
            _player.Close();
            _playbackTimer.Stop();
        }

        /// <summary>
        /// Replaces one sound slot with a user-chosen PCM WAV. The bank is re-read from the ZIP
        /// rather than taken from memory, rebuilt with the new entry, then written either to a
        /// separate copy or back into the ZIP. Requires the path to be an existing file, so folder
        /// mode stops at the warning.
        /// </summary>
        private void ReplaceSelectedSound()
        {
            if (_selected == null) return;
            // A folder path fails File.Exists and lands here.
            if (string.IsNullOrEmpty(_zipPath) || !File.Exists(_zipPath))
            {
                System.Windows.MessageBox.Show(this,
                    "Game ZIP not opened or missing. Open GAME.ZIP first.",
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var dlg = new OpenFileDialog
            {
                Filter = "WAV audio (PCM)|*.wav;*.wave|All files|*.*",
                Title = "Replace TRW sound"
            };

            if (!dlg.ShowDialog(this).GetValueOrDefault())
                return;

            // TryReadPcmWav checks the format before any archive is opened, so a bad WAV leaves
            // everything untouched.
            if (!TryReadPcmWav(File.ReadAllBytes(dlg.FileName), out var wav, out var error))
            {
                System.Windows.MessageBox.Show(this,
                    "Unsupported WAV file: " + error,
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Load selected TRW bank from ZIP
            byte[] originalBytes;
            string zipEntryName;
            // Looks the entry up by its stored bank name. The real FullName is kept for the later
            // write.
            using (var zip = ZipFile.OpenRead(_zipPath))
            {
                var entry = FindZipEntry(zip, _selected.BankName);
                if (entry == null)
                {
                    System.Windows.MessageBox.Show(this,
                        "TRW entry not found in ZIP: " + _selected.BankName,
                        "Sounds / Music",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }
                zipEntryName = entry.FullName;
                originalBytes = ReadZipEntryBytes(entry);
            }

            // Re-parsing the current archive bytes makes the rebuild start from what is on disk
            // now, not from the copy parsed at load time.
            var bank = new TrwBank(originalBytes);
            // Guards against the archive having changed since loading, which could leave the
            // stored index past the end.
            if (_selected.Index < 0 || _selected.Index >= bank.Entries.Count)
            {
                System.Windows.MessageBox.Show(this,
                    "Selected sound entry is out of range for this TRW bank.",
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Only one index is replaced. Every other slot keeps its PCM and header values.
            var replacements = new System.Collections.Generic.Dictionary<int, PcmWav>
            {
                [_selected.Index] = wav
            };

            // Returns a complete new bank file. Offsets are recomputed, so a new length of any
            // size fits.
            var modifiedBytes = BuildTrwWithReplacement(bank, replacements);

            // In this mode the modified archive goes only to a separate user-chosen copy. The list
            // is not reloaded and the selection stays.
            if (Fix166Robust.SafeSounds)
            {
                var savedS = SaveModifiedZipCopy(_zipPath, zipEntryName, modifiedBytes);
                if (savedS != null)
                    StatusText.Text = "Saved a modified copy: " + savedS + ". The game's own files are unchanged.";
                return;
            }

            // Rewrites the source ZIP in place. Pending selection is recorded before LoadBanks,
            // because LoadBanks clears _selected.
            ReplaceFileInZip(_zipPath, zipEntryName, modifiedBytes);

            StatusText.Text = $"Replaced sound: {zipEntryName} #{_selected.Index}";
            // Uses the entry's real FullName, which matches BankName as stored in ZIP mode.
            _pendingSoundSelection = (zipEntryName, _selected.Index);
            LoadBanks();
        }

        /// <summary>
        /// Replaces one MOD track inside the PWAR07 container with a user-chosen file. Only
        /// emptiness is checked; the new bytes are not tested as MOD data. The container is read
        /// from the ZIP entry or the disk file, according to where it was found at load time.
        /// </summary>
        private void ReplaceSelectedMusic()
        {
            if (_selectedMusic == null) return;

            var dlg = new OpenFileDialog
            {
                Filter = "MOD music|*.mod;*.m01;*.m02|All files|*.*",
                Title = "Replace music (PWAR07.TRC)"
            };

            if (!dlg.ShowDialog(this).GetValueOrDefault())
                return;

            // The new file is stored exactly as given.
            var modBytes = File.ReadAllBytes(dlg.FileName);
            if (modBytes.Length == 0)
            {
                System.Windows.MessageBox.Show(this,
                    "Selected file is empty.",
                    "Sounds / Music",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Load the PWAR07-like TRC either from GAME.ZIP entry or a disk file
            byte[] originalTrc;

            // For ZipEntry items ContainerPath is the entry name inside the ZIP. For DiskFile
            // items it is a full disk path.
            if (_selectedMusic.Source == MusicSourceKind.ZipEntry)
            {
                if (string.IsNullOrEmpty(_zipPath) || !File.Exists(_zipPath))
                {
                    System.Windows.MessageBox.Show(this,
                        "Game ZIP not opened or missing. Open GAME.ZIP first.",
                        "Sounds / Music",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The archive is opened only to copy the container bytes and is closed before
                // rebuilding.
                using (var zip = ZipFile.OpenRead(_zipPath))
                {
                    var entry = FindZipEntry(zip, _selectedMusic.ContainerPath);
                    if (entry == null)
                    {
                        System.Windows.MessageBox.Show(this,
                            "PWAR07.TRC entry not found in ZIP: " + _selectedMusic.ContainerPath,
                            "Sounds / Music",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    originalTrc = ReadZipEntryBytes(entry);
                }
            }
            else
            {
                // For disk containers the ZIP path is not needed. This branch also works in folder
                // mode.
                if (!File.Exists(_selectedMusic.ContainerPath))
                {
                    System.Windows.MessageBox.Show(this,
                        "Music container not found: " + _selectedMusic.ContainerPath,
                        "Sounds / Music",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }
                originalTrc = File.ReadAllBytes(_selectedMusic.ContainerPath);
            }

            // The replacement is done by TrcArchiveWriter, which receives the parsed archive and
            // the new bytes keyed by name and index.
            var archive = new TrcArchive(originalTrc);
            var replacements = new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                // For PWAR07, match by "Name#Index" so we update only the selected entry
                [$"{_selectedMusic.Name}#{_selectedMusic.Index}"] = modBytes
            };

            // The result is the full container, whichever source it came from.
            var modifiedTrc = TrcArchiveWriter.ReplaceEntries(archive, replacements);

            // Safe mode saves a ZIP copy for ZIP-hosted containers, or a plain file copy for disk
            // containers, and returns without reloading.
            if (Fix166Robust.SafeSounds)
            {
                var savedM = _selectedMusic.Source == MusicSourceKind.ZipEntry
                    ? SaveModifiedZipCopy(_zipPath, _selectedMusic.ContainerPath, modifiedTrc)
                    : SaveModifiedCopy(_selectedMusic.ContainerPath, modifiedTrc, "Music archive|*.trc|All files|*.*");
                if (savedM != null)
                    StatusText.Text = "Saved a modified copy: " + savedM + ". The game's own files are unchanged.";
                return;
            }

            // Otherwise the container is written back where it came from.
            if (_selectedMusic.Source == MusicSourceKind.ZipEntry)
            {
                ReplaceFileInZip(_zipPath, _selectedMusic.ContainerPath, modifiedTrc);
            }
            else
            {
                File.WriteAllBytes(_selectedMusic.ContainerPath, modifiedTrc);
            }

            StatusText.Text = "Replaced music: " + _selectedMusic.Name;
            // Recorded before LoadBanks, which clears _selectedMusic. In folder mode
            // LoadFolderBanks does not consume it.
            _pendingMusicSelection = (_selectedMusic.ContainerPath, _selectedMusic.Index);
            LoadBanks();
        }

        /// <summary>
        /// Saves the selected sound as a PCM WAV with the same header fallbacks as duration and
        /// playback. Channel counts above 2 are passed through unchanged here.
        /// </summary>
        private void ExportSelectedSound()
        {
            if (_selected == null)
                return;

            var e = _selected.Entry;

            // Rate 0 becomes 11025, channels 0 becomes 1, and bit depths other than 8 or 16 become
            // 8.
            var channels = e.Channels == 0 ? (ushort)1 : e.Channels;
            byte bits = e.Bits == 8 || e.Bits == 16 ? e.Bits : (byte)8;
            var rate = e.Rate == 0 ? 11025u : e.Rate;

            var dlg = new SaveFileDialog
            {
                Filter = "WAV audio (PCM)|*.wav;*.wave|All files|*.*",
                FileName = BuildSoundExportFileName(_selected.BankName, _selected.Index),
                Title = "Export TRW sound"
            };

            if (!dlg.ShowDialog(this).GetValueOrDefault())
                return;

            // PCM is read only after the dialog succeeds, so cancelling costs nothing.
            var pcm = _selected.Bank.GetPcm(_selected.Index);
            var wav = TrwBank.WrapPcmToWav(pcm, channels, rate, bits);
            File.WriteAllBytes(dlg.FileName, wav);

            StatusText.Text = "Exported sound to " + Path.GetFileName(dlg.FileName);
        }

        /// <summary>
        /// Writes the stored MOD bytes unchanged. Nothing is rendered.
        /// </summary>
        private void ExportSelectedMusic()
        {
            if (_selectedMusic == null)
                return;

            var dlg = new SaveFileDialog
            {
                Filter = "MOD music|*.mod;*.m01;*.m02|All files|*.*",
                FileName = BuildMusicExportFileName(_selectedMusic.Name),
                Title = "Export music"
            };

            if (!dlg.ShowDialog(this).GetValueOrDefault())
                return;

            // ModBytes was read from the container at load time, so this export reflects the
            // archive as it was when loaded.
            File.WriteAllBytes(dlg.FileName, _selectedMusic.ModBytes);
            StatusText.Text = "Exported music to " + Path.GetFileName(dlg.FileName);
        }

        /// <summary>
        /// For example, bank "_PWAR06.TRW" and index 7 give "_PWAR06_007.wav". Blank or fully
        /// invalid names fall back to "sound".
        /// </summary>
        private static string BuildSoundExportFileName(string bankName, int index)
        {
            var baseName = string.IsNullOrWhiteSpace(bankName) ? "sound" : Path.GetFileNameWithoutExtension(bankName);
            baseName = SanitizeFileName(baseName);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "sound";
            // The index is padded to three digits, so exported files sort in slot order.
            return $"{baseName}_{index:D3}.wav";
        }

        /// <summary>
        /// Keeps .MOD, .M01 and .M02 names, in any case, and appends ".mod" to everything else. For
        /// example, "SONG1.M01" stays as it is, "TITLE" becomes "TITLE.mod" and "a.txt" becomes
        /// "a.txt.mod".
        /// </summary>
        private static string BuildMusicExportFileName(string name)
        {
            var safe = SanitizeFileName(name);
            if (string.IsNullOrWhiteSpace(safe))
                safe = "music";

            // If already has a MOD-like extension keep it, otherwise default to .mod
            var ext = Path.GetExtension(safe);
            if (string.IsNullOrWhiteSpace(ext) || !IsModExtension(ext))
                return safe + ".mod";

            return safe;
        }

        /// <summary>
        /// Accepts the extension with or without its dot, ignoring case.
        /// </summary>
        private static bool IsModExtension(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext)) return false;
            var e = ext.TrimStart('.').ToUpperInvariant();
            return e == "MOD" || e == "M01" || e == "M02";
        }

        /// <summary>
        /// Replaces each character that the platform forbids in file names with an underscore, so
        /// "a/b" becomes "a_b". Blank input returns an empty string, which callers then replace
        /// with a default.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
            {
                // Characters are replaced one for one, so the length never changes.
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }

            return sb.ToString();
        }

        // --- Sound replace helpers ---

        private static bool TryReadPcmWav(byte[] wav, out PcmWav data, out string error)
        {
            // Parses a RIFF/WAVE buffer into raw PCM and its format. It returns false with a
            // reason for anything the TRW writer cannot store: non-PCM, more than two channels,
            // bit depths other than 8 or 16, a rate outside 1–65535, or no data. The out values
            // are set before any return.
            data = default;
            error = string.Empty;

            // Twelve bytes are the minimum for the RIFF id, the size and the WAVE id.
            if (wav.Length < 12)
            {
                error = "File too small.";
                return false;
            }

            // The RIFF size field at offset 4 is not checked. The chunk walk below uses the real
            // buffer length instead.
            if (Encoding.ASCII.GetString(wav, 0, 4) != "RIFF"
                || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            {
                error = "Not a RIFF/WAVE file.";
                return false;
            }

            ushort audioFormat = 0;
            ushort channels = 0;
            uint sampleRate = 0;
            ushort bits = 0;
            byte[]? pcm = null;

            // Chunks start right after the 12-byte RIFF header. Unknown chunk types are skipped by
            // their declared size.
            var offset = 12;
            // The walk stops once fewer than 8 bytes remain, so a short trailing fragment is
            // ignored rather than rejected.
            while (offset + 8 <= wav.Length)
            {
                var id = Encoding.ASCII.GetString(wav, offset, 4);
                var size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(
                    wav.AsSpan(offset + 4, 4));
                offset += 8;

                // offset is an int and size a uint, so the sum is computed as a long and a huge
                // declared size cannot wrap.
                if (offset + size > wav.Length)
                {
                    error = "WAV chunk truncated.";
                    return false;
                }

                // A fmt chunk needs at least the 16 basic PCM bytes. Longer, extended fmt chunks
                // are accepted, and their extra bytes are skipped.
                if (id == "fmt ")
                {
                    if (size < 16)
                    {
                        error = "Invalid fmt chunk.";
                        return false;
                    }
                    audioFormat = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(
                        wav.AsSpan(offset, 2));
                    channels = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(
                        wav.AsSpan(offset + 2, 2));
                    sampleRate = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(
                        wav.AsSpan(offset + 4, 4));
                    // Bits per sample sits at offset 14 of the fmt body, after byte rate and block
                    // align, which are not read.
                    bits = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(
                        wav.AsSpan(offset + 14, 2));
                }
                else if (id == "data")
                {
                    // If several data chunks exist, the last one wins. The same holds for fmt.
                    pcm = wav.AsSpan(offset, (int)size).ToArray();
                }

                // The cast cannot overflow, since size was already checked against the buffer
                // length.
                offset += (int)size;
                // RIFF chunks are word-aligned, so an odd-sized chunk is followed by one padding
                // byte.
                if ((size & 1) == 1) offset++;
            }

            // Format tag 1 is plain integer PCM. Float and compressed formats are rejected.
            if (audioFormat != 1)
            {
                error = "Only PCM WAV is supported.";
                return false;
            }
            if (channels is < 1 or > 2)
            {
                error = "Only mono or stereo WAV is supported.";
                return false;
            }
            if (bits is not (8 or 16))
            {
                error = "Only 8- or 16-bit PCM WAV is supported.";
                return false;
            }
            // BuildTrwWithReplacement packs the rate into 16 bits, so higher rates could not be
            // stored.
            if (sampleRate == 0 || sampleRate > ushort.MaxValue)
            {
                error = "Sample rate must be between 1 and 65535 Hz.";
                return false;
            }
            if (pcm == null || pcm.Length == 0)
            {
                error = "WAV data chunk missing.";
                return false;
            }

            // Ensure the data block aligns to complete samples; a short tail is cut off.
            var blockAlign = channels * (bits / 8);
            // Trailing bytes that do not fill a whole frame are dropped. For example, 10 bytes of
            // stereo 16-bit (4-byte frames) keep 8.
            var usable = pcm.Length - pcm.Length % blockAlign;
            if (usable <= 0)
            {
                error = "WAV data is empty.";
                return false;
            }
            // The copy is shortened only when needed.
            if (usable != pcm.Length) Array.Resize(ref pcm, usable);

            // The rate is kept as uint, to match the bank's rate field.
            data = new PcmWav(pcm, channels, bits, sampleRate);
            return true;
        }

        // Builds a complete new TRW file where the selected sound can optionally have
        // different PCM and its own per-sound sample-rate header.
        private static byte[] BuildTrwWithReplacement(
            TrwBank bank,
            System.Collections.Generic.Dictionary<int, PcmWav>? replacements)
        {
            // Writes a new bank containing every entry of the source. Replaced indices take their
            // PCM, channels, bits and rate from the WAV, and all others are copied unchanged.
            int count = bank.Entries.Count;
            int offsetTableStart = 32;
            // For example, 3 entries give 32 + 3 × 16 = 80 header bytes before the PCM data.
            int headerSize = offsetTableStart + count * 16;

            // PCM and metadata are gathered first, because the offset table must be written before
            // any data.
            var pcms = new System.Collections.Generic.List<byte[]>(count);
            var meta = new System.Collections.Generic.List<(ushort Channels, byte Bits, uint Rate, ushort Flags)>(count);

            for (int i = 0; i < count; i++)
            {
                // A replacement entry keeps the source flags, since a WAV has nothing to put
                // there.
                if (replacements != null && replacements.TryGetValue(i, out var r))
                {
                    pcms.Add(r.Pcm);
                    // Keep the source flags.
                    meta.Add((r.Channels, (byte)r.Bits, r.SampleRate, bank.Entries[i].Flags));
                }
                else
                {
                    var e = bank.Entries[i];
                    // Unchanged entries are re-read from the parsed bank and written back in the
                    // same order.
                    pcms.Add(bank.GetPcm(i));
                    meta.Add((e.Channels, e.Bits, e.Rate, e.Flags));
                }
            }

            // leaveOpen keeps the MemoryStream usable after the writer is disposed, and ToArray is
            // read before both using scopes end.
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);

            // Game bank header layout:
            // "TRW\x1A" + StoredCount(u32) + SaveTotal(u32) +
            // HeaderSize(u32) @12, zero padding up to 32 bytes.
            // TrwHeader = 32 bytes, each TrwOffset entry = 16 bytes:
            // Offset, Size, Channel, Rate32, Flags.
            bw.Write((byte)'T');
            bw.Write((byte)'R');
            bw.Write((byte)'W');
            bw.Write((byte)0x1A);
            // The count is written twice, once per header field.
            bw.Write((uint)count); // Count / StoredCount
            bw.Write((uint)count); // SaveTotal
            bw.Write((uint)headerSize); // HeaderSize

            // Pads from byte 16 to byte 32 with zeros.
            while (ms.Position < offsetTableStart)
                bw.Write((byte)0); // zero padding

            // Offset table: [Offset:u32][BufferSize/RetainedSize:u32][Channel:u16][Rate/Bits:u32][Flags:u16]
            uint currentOffset = 0;
            for (int i = 0; i < count; i++)
            {
                var pcm = pcms[i];
                var m = meta[i];

                // Offsets are relative to the start of the PCM area: the first entry is at 0, and
                // each later one starts where the previous ended.
                bw.Write(currentOffset);
                bw.Write((uint)pcm.Length);
                bw.Write(m.Channels);
                // Bits go into the high 16 bits and the rate into the low 16. For example, 8-bit
                // at 22050 Hz (0x5622) becomes 0x00085622.
                var packed = ((uint)m.Bits << 16) | (m.Rate & 0xFFFF);
                bw.Write(packed);
                bw.Write(m.Flags);

                // This matches the data loop below, which writes entries back to back in the same
                // index order.
                currentOffset += (uint)pcm.Length;
            }

            // PCM data
            for (int i = 0; i < count; i++)
            {
                // Data follows the table directly, with no padding between entries.
                bw.Write(pcms[i]);
            }

            bw.Flush();
            return ms.ToArray();
        }

        // --- Small helpers ---

        private static ZipArchiveEntry? FindZipEntry(ZipArchive zip, string fullName)
        {
            // Exact full-name match, ignoring case. The first match wins.
            foreach (var e in zip.Entries)
            {
                if (string.Equals(e.FullName, fullName, StringComparison.OrdinalIgnoreCase))
                    return e;
            }
            return null;
        }

        /// <summary>
        /// Copies the whole decompressed entry into memory.
        /// </summary>
        private static byte[] ReadZipEntryBytes(ZipArchiveEntry entry)
        {
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Rewrites the archive in place by passing the same path as source and destination.
        /// </summary>
        private static void ReplaceFileInZip(string zipPath, string fileName, byte[] content)
        {
            // ZipDocumentWriter.Replace receives the source archive, the destination path, the
            // entry name and the new content.
            ZipDocumentWriter.Replace(zipPath, zipPath, fileName, content);
        }

        /// <summary>Test hook for the explicit Save As /modified copy path.</summary>
        internal static Func<string, string?>? CopyDestinationForTests { get; set; }

        /// <summary>
        /// Places modified package code only in an explicitly selected copy. This protects
        /// GAME.EXE, GAME.ZIP and the satellite archives from accidental replacement.
        /// </summary>
        private string? ChooseCopyDestination(string source, string filter)
        {
            // The proposed file name adds "-modified" before the extension, so "GAME.ZIP" is
            // offered as "GAME-modified.ZIP".
            var name = Path.GetFileNameWithoutExtension(source) + "-modified" + Path.GetExtension(source);
            var override_ = CopyDestinationForTests?.Invoke(name);
            string? destination;
            // When the test hook is set it decides the destination alone: no dialogs are shown,
            // and a null return cancels.
            if (CopyDestinationForTests != null) destination = override_;
            else
            {
                System.Windows.MessageBox.Show(this,
                    "World Studio does not change the game's own files. The modified archive is saved as a separate copy; choose where.", "Sounds / Music",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                var dlg = new SaveFileDialog { Filter = filter, FileName = name, Title = "Save a modified copy" };
                if (!dlg.ShowDialog(this).GetValueOrDefault()) return null;
                destination = dlg.FileName;
            }
            // null means the user cancelled. Callers then skip writing and leave the status
            // unchanged.
            if (destination is null) return null;

            // Both paths are made absolute, so relative input and different spellings compare
            // correctly.
            var full = Path.GetFullPath(destination);
            var given = Path.GetFullPath(source);
            // If the source is itself a folder, that folder is the one protected. Otherwise it is
            // the folder containing the source file.
            var folder = Directory.Exists(given) ? given : Path.GetDirectoryName(given)!;
            // Rejects the source itself and any file placed directly in the protected folder. Only
            // the destination's immediate parent folder is compared.
            if (full.Equals(given, StringComparison.OrdinalIgnoreCase)
                || Path.GetDirectoryName(full)!.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show(this,
                    "Choose a folder outside the game folder for the modified copy. The game's own files are never replaced.", "Sounds / Music",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            return full;
        }

        /// <summary>
        /// Saves a modified non-ZIP container at a user-approved path. Returns the full path
        /// written, or null if the user cancelled or chose a rejected location.
        /// </summary>
        internal string? SaveModifiedCopy(string source, byte[] bytes, string filter)
        {
            var destination = ChooseCopyDestination(source, filter);
            if (destination == null) return null;
            // Writes through AtomicFile.WriteAllBytes from the core format library.
            JurassicWar.Core.Formats.AtomicFile.WriteAllBytes(destination, bytes);
            return destination;
        }

        /// <summary>
        /// Produces a new ZIP at the chosen location, with one entry replaced and the others taken
        /// from the source. Returns null when no destination was approved.
        /// </summary>
        private string? SaveModifiedZipCopy(string zipPath, string entry, byte[] bytes)
        {
            var destination = ChooseCopyDestination(zipPath, "ZIP archive|*.zip|All files|*.*");
            if (destination == null) return null;
            // The source path and the destination differ here, unlike ReplaceFileInZip.
            ZipDocumentWriter.Replace(zipPath, destination, entry, bytes);
            return destination;
        }

        // --- Music (PWAR07.TRC) scanning ---

        private void TryLoadMusicFromPwar07(ZipArchive? gameZip)
        {
            // Looks for a PWAR07 TRC container, picks out its MOD entries and adds one music tab.
            // Any exception, including one while reading entries in the extension pass, skips the
            // whole tab and only sets the status text.
            try
            {
                byte[]? trcBytes = null;
                string containerName = "PWAR07.TRC";
                string containerPath = "PWAR07.TRC";
                // These defaults are overwritten in both branches that find data. If neither
                // branch finds data, the method returns before they are used.
                MusicSourceKind source = MusicSourceKind.ZipEntry;

                // First try to find PWAR07.TRC inside the game ZIP
                ZipArchiveEntry? pwar07Entry = null;

                // A null ZIP gives an empty sequence. The suffix match also finds "_PWAR07.TRC"
                // and entries inside folders.
                foreach (var e in gameZip?.Entries ?? Enumerable.Empty<ZipArchiveEntry>())
                {
                    if (e.FullName.EndsWith("PWAR07.TRC", StringComparison.OrdinalIgnoreCase))
                    {
                        pwar07Entry = e;
                        break;
                    }
                }

                // The ZIP wins when it holds a match. The disk is searched only if the ZIP has
                // none.
                if (pwar07Entry != null)
                {
                    using (var s = pwar07Entry.Open())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        trcBytes = ms.ToArray();
                        containerName = pwar07Entry.FullName;
                        containerPath = pwar07Entry.FullName;   // path INSIDE the ZIP
                        source = MusicSourceKind.ZipEntry;
                    }
                }
                else
                {
                    // Fallback: look for a standalone PWAR07.TRC next to the ZIP
                    var basePath = Directory.Exists(_zipPath) ? _zipPath : Path.GetDirectoryName(_zipPath) ?? "";
                    // PWAR07.TRC is tried first and then _PWAR07.TRC, in the ZIP's folder or in
                    // the given folder itself.
                    var candidate = Path.Combine(basePath, "PWAR07.TRC");
                    if (!File.Exists(candidate))
                        candidate = Path.Combine(basePath, "_PWAR07.TRC");

                    if (File.Exists(candidate))
                    {
                        trcBytes = File.ReadAllBytes(candidate);
                        containerName = candidate;
                        containerPath = candidate;      // real disk path
                        source = MusicSourceKind.DiskFile;
                    }
                }

                // A missing or empty container simply means no music tab.
                if (trcBytes == null || trcBytes.Length == 0)
                    return;

                // Music items keep the archive index i. The index stays stable when the list is
                // later sorted by name, and it is used in label keys and in the "Name#Index"
                // replacement key.
                var archive = new TrcArchive(trcBytes);
                var found = new List<MusicItem>();

                // The first pass trusts file extensions only. A read failure here propagates to
                // the outer catch.
                for (int i = 0; i < archive.Entries.Count; i++)
                {
                    var e = archive.Entries[i];
                    // First try strict MOD-by-extension
                    if (e.Name.EndsWith(".MOD", StringComparison.OrdinalIgnoreCase) ||
                        e.Name.EndsWith(".M01", StringComparison.OrdinalIgnoreCase) ||
                        e.Name.EndsWith(".M02", StringComparison.OrdinalIgnoreCase))
                    {
                        var name = e.Name;
                        // Each track's bytes are copied once here and stored in its MusicItem for
                        // playback and export.
                        var bytes = archive.ReadEntryBytes(e);
                        found.Add(new MusicItem
                        {
                            ContainerName = containerName,
                            ContainerPath = containerPath,
                            Name = name,
                            Index = i,
                            Source = source,
                            ModBytes = bytes
                        });
                    }
                }

                // If we found nothing with strict extensions, fall back to payload-based detection.
                // Here we iterate all entries and try ModRenderer.LooksLikeMod.
                if (found.Count == 0)
                {
                    // The content check runs only when no entry had a MOD extension.
                    for (int i = 0; i < archive.Entries.Count; i++)
                    {
                        var e = archive.Entries[i];
                        byte[] bytes;
                        try
                        {
                            bytes = archive.ReadEntryBytes(e);
                        }
                        catch
                        {
                            // In this pass an unreadable entry is skipped individually instead of
                            // aborting the scan.
                            continue;
                        }

                        // Accepts entries with a known MOD tag at offset 1080.
                        if (!ModRenderer.LooksLikeMod(bytes))
                            continue;

                        found.Add(new MusicItem
                        {
                            ContainerName = containerName,
                            ContainerPath = containerPath,
                            Name = e.Name,
                            Index = i,
                            Source = source,
                            ModBytes = bytes
                        });
                    }
                }

                // A container without any recognised track adds no tab.
                if (found.Count == 0)
                    return;

                // Stable order by name
                found.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));

                // Uses the same colours as the ZIP-mode bank lists. A conversion failure here is
                // caught by the outer handler and cancels the music tab.
                var listBox = new ListBox
                {
                    Margin = new Thickness(4),
                    Background = (Brush)new BrushConverter().ConvertFromString("#1b1d20")!,
                    Foreground = System.Windows.Media.Brushes.Gainsboro
                };
                listBox.SelectionChanged += SoundList_SelectionChanged;

                // Tracks are added in name order, and _musicItems follows the same order.
                foreach (var mi in found)
                {
                    var lbl = GetMusicLabel(mi);
                    var item = new ListBoxItem
                    {
                        Content = FormatMusicListItem(mi, lbl),
                        Tag = mi
                    };
                    listBox.Items.Add(item);
                    _musicItems.Add(mi);
                }

                var tab = new TabItem
                {
                    Header = "Music (PWAR07.TRC)",
                    Content = listBox
                };
                BankTabs.Items.Add(tab);
            }
            catch (Exception ex)
            {
                // Failures here never block the sound tabs that are already built.
                StatusText.Text = "Music load skipped: " + ex.Message;
            }
        }

        /// <summary>
        /// Ties one list row to its bank, its entry index and its header. BankName is the full ZIP
        /// entry name in ZIP mode and the bare file name in folder mode.
        /// </summary>
        private sealed class SoundItem
        {
            public required TrwBank Bank { get; init; }
            public required string BankName { get; init; }
            public required int Index { get; init; }
            public required TrwBank.Entry Entry { get; init; }
        }

        /// <summary>
        /// Ties one music row to its container and its MOD bytes. Index is the entry's position in
        /// the container, not its position in the list.
        /// </summary>
        private sealed class MusicItem
        {
            public required string ContainerName { get; init; }
            /// <summary>
            /// The path inside the ZIP for ZipEntry items, or an absolute disk path for DiskFile
            /// items.
            /// </summary>
            public required string ContainerPath { get; init; }
            public required string Name { get; init; }
            public required int Index { get; init; }
            public required MusicSourceKind Source { get; init; }
            public required byte[] ModBytes { get; init; }
        }

        /// <summary>
        /// Records where the container came from, so replacement reads and writes the same place.
        /// </summary>
        private enum MusicSourceKind
        {
            ZipEntry = 0,
            DiskFile = 1
        }

        /// <summary>
        /// Parsed simple PCM WAV data:
        /// PCM bytes plus channels/bits/sample rate.
        /// </summary>
        private readonly record struct PcmWav(byte[] Pcm, ushort Channels, ushort Bits, uint SampleRate);

        /// <summary>
        /// MOD / Protracker music renderer entirely in code:
        /// - Reads MOD header + samples + patterns
        /// - Simulates a Protracker timing/effect engine at 44100Hz stereo
        /// - Renders up to a time limit into 16-bit PCM WAV
        /// No external libs or assets required.
        /// </summary>
        private static class ModRenderer
        {
            /// <summary>
            /// A MOD needs a 1080-byte header (title, 31 sample headers, song length and order
            /// table) followed by a 4-byte tag. Only the tags listed below are recognised, so
            /// formats without a tag are rejected.
            /// </summary>
            public static bool LooksLikeMod(byte[] bytes)
            {
                // 1084 is 1080 bytes of header plus the 4-byte tag.
                if (bytes == null || bytes.Length < 1084)
                    return false;

                var tag = Encoding.ASCII.GetString(bytes, 1080, 4);
                return tag == "M.K." || tag == "M!K!" || tag == "4CHN" || tag == "6CHN" || tag == "8CHN";
            }

            /// <summary>
            /// Parses the module, renders at most 360 seconds of 44.1 kHz stereo 16-bit PCM and
            /// wraps it as WAV. It throws InvalidDataException when the input is under 1084 bytes
            /// or the pattern data is truncated.
            /// </summary>
            public static byte[] RenderModToWav(byte[] modBytes, out RenderInfo info)
            {
                if (modBytes == null || modBytes.Length < 1084)
                    throw new InvalidDataException("MOD file too small");

                var mod = new ModFile(modBytes);
                // The cap bounds memory use: 360 s × 44100 frames × 4 bytes comes to 63,504,000
                // bytes of PCM at most.
                var pcm16 = mod.RenderPcm16(44100, 2, maxSeconds: 360);

                // Each frame has two channels of 2 bytes, so the duration is bytes / 176400. For
                // example, 1,764,000 bytes give 10.0 s.
                info = new RenderInfo(pcm16.Length / (44100.0 * 2.0 * 2.0), 44100, 2);
                return WrapPcm16ToWav(pcm16, 2, 44100);
            }

            /// <summary>
            /// Writes the standard 44-byte PCM WAV header before the samples. The RIFF size is 36
            /// plus the data size, counting everything after the first 8 bytes.
            /// </summary>
            private static byte[] WrapPcm16ToWav(byte[] pcm16le, int channels, int sampleRate)
            {
                using var ms = new MemoryStream(44 + pcm16le.Length);
                using var bw = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);

                // For 44100 Hz stereo 16-bit, byteRate is 176400 and blockAlign is 4.
                int byteRate = sampleRate * channels * 2;
                short blockAlign = (short)(channels * 2);
                int dataSize = pcm16le.Length;

                bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The int overload writes 4 little-endian bytes, as RIFF requires.
                bw.Write(36 + dataSize);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));

                bw.Write(Encoding.ASCII.GetBytes("fmt "));
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)channels);
                bw.Write(sampleRate);
                bw.Write(byteRate);
                bw.Write(blockAlign);
                bw.Write((short)16);

                bw.Write(Encoding.ASCII.GetBytes("data"));
                bw.Write(dataSize);

                bw.Write(pcm16le);
                bw.Flush();

                return ms.ToArray();
            }

            /// <summary>
            /// Returned alongside the WAV so the caller can show the rendered length and format.
            /// </summary>
            public struct RenderInfo
            {
                public double DurationSeconds;
                public int SampleRate;
                public int Channels;

                public RenderInfo(double d, int r, int c)
                {
                    DurationSeconds = d;
                    SampleRate = r;
                    Channels = c;
                }
            }

            /// <summary>
            /// Lightweight Protracker-style MOD parser + simulator.
            /// Focuses on audibility and basic playback; not meant for exotic modules.
            /// </summary>
            private sealed class ModFile
            {
                /// <summary>
                /// Holds the whole module. The constructor reads headers, patterns and sample data
                /// from it, and ReadU16BE reads from it.
                /// </summary>
                private readonly byte[] _bytes;
                /// <summary>
                /// 4, 6 or 8, taken from the tag; any tag other than 6CHN or 8CHN counts as 4
                /// channels.
                /// </summary>
                private readonly int _channels;
                private readonly int _songLen;
                private readonly byte[] _orders;
                private readonly Pattern[] _patterns;
                private readonly Sample[] _samples;

                /// <summary>
                /// Inclusive clamp. For example, ClampInt(70, 0, 64) returns 64.
                /// </summary>
                private static int ClampInt(int v, int lo, int hi)
                {
                    if (v < lo) return lo;
                    if (v > hi) return hi;
                    return v;
                }

                private static double ClampDouble(double v, double lo, double hi)
                {
                    if (v < lo) return lo;
                    if (v > hi) return hi;
                    return v;
                }

                /// <summary>
                /// Reads the module in file order: 31 sample headers from offset 20, the song
                /// length at 950, the order table at 952, patterns from 1084, then the sample data
                /// packed directly after the last used pattern. It throws when the patterns do not
                /// fit in the buffer, and it shortens samples that run past the end.
                /// </summary>
                public ModFile(byte[] bytes)
                {
                    _bytes = bytes;

                    var tag = Encoding.ASCII.GetString(bytes, 1080, 4);
                    // "M.K.", "M!K!" and "4CHN" fall through to the default of 4 channels, as does
                    // any other tag.
                    _channels = tag switch
                    {
                        "6CHN" => 6,
                        "8CHN" => 8,
                        _ => 4
                    };

                    // Samples (31 * 30 bytes starting at offset 20)
                    _samples = new Sample[31];
                    // Offset 20 skips the 20-byte song title. Each sample header takes 30 bytes: a
                    // 22-byte name, length, finetune, volume, loop start and loop length.
                    var p = 20;
                    for (int i = 0; i < 31; i++)
                    {
                        // name[22] skipped
                        p += 22;
                        // Lengths are stored big-endian in 16-bit words. ReadU16BE reads them, and
                        // they are doubled below.
                        ushort len = ReadU16BE(p); p += 2;
                        byte fineTune = _bytes[p++];
                        byte vol = _bytes[p++];
                        ushort loopStart = ReadU16BE(p); p += 2;
                        ushort loopLen = ReadU16BE(p); p += 2;

                        // Word counts become byte counts. For example, a stored length of 0x0100
                        // means 512 bytes.
                        int lengthBytes = len * 2;
                        int loopStartBytes = loopStart * 2;
                        int loopLenBytes = loopLen * 2;

                        // Finetune uses only the low nibble as a signed value, so 0x07 becomes 7
                        // and 0x0F becomes -1. Volume is clamped to 64.
                        _samples[i] = new Sample
                        {
                            Length = lengthBytes,
                            FineTune = (sbyte)((fineTune & 0x0F) <= 7 ? fineTune & 0x0F : (fineTune & 0x0F) - 16),
                            Volume = (byte)ClampInt(vol, 0, 64),
                            LoopStart = loopStartBytes,
                            LoopLength = loopLenBytes
                        };
                    }

                    // Order list
                    _songLen = _bytes[950];
                    // The table always has 128 slots, but only the first _songLen of them are
                    // played.
                    _orders = new byte[128];
                    Buffer.BlockCopy(_bytes, 952, _orders, 0, 128);

                    // Patterns
                    int maxPattern = 0;
                    // The number of stored patterns is taken as the highest pattern referenced in
                    // the played part of the order list.
                    for (int i = 0; i < _songLen && i < 128; i++)
                    {
                        if (_orders[i] > maxPattern) maxPattern = _orders[i];
                    }

                    // For example, orders [0, 2, 1] give maxPattern 2, so 3 patterns are read.
                    int patternCount = maxPattern + 1;
                    int rowsPerPattern = 64;
                    int bytesPerRow = _channels * 4;
                    // Each cell is 4 bytes, so a 4-channel pattern takes 64 × 16 = 1024 bytes.
                    int bytesPerPattern = rowsPerPattern * bytesPerRow;

                    int patternsStart = 1084;
                    // Checked before the pattern loop, so reading cells below cannot run past the
                    // buffer.
                    if (patternsStart + patternCount * bytesPerPattern > _bytes.Length)
                        throw new InvalidDataException("MOD pattern data truncated");

                    // Patterns are stored back to back in index order.
                    _patterns = new Pattern[patternCount];
                    int offset = patternsStart;

                    for (int pi = 0; pi < patternCount; pi++)
                    {
                        var pattern = new Pattern(_channels);
                        for (int row = 0; row < rowsPerPattern; row++)
                        {
                            for (int ch = 0; ch < _channels; ch++)
                            {
                                byte a = _bytes[offset++];
                                byte b = _bytes[offset++];
                                byte c = _bytes[offset++];
                                byte d = _bytes[offset++];

                                // The period is 12 bits: the low nibble of byte a plus byte b. For
                                // example, a = 0x11 and b = 0xAC give 0x1AC = 428.
                                int period = ((a & 0x0F) << 8) | b;
                                // The sample number is split across the high nibbles of a and c.
                                // For example, a = 0x11 and c = 0x2C give 0x12 = 18; the effect is
                                // then 0xC, and d is its parameter.
                                byte sample = (byte)((a & 0xF0) | (c >> 4));
                                byte effect = (byte)(c & 0x0F);
                                byte param = d;

                                pattern.Notes[row, ch] = new Note
                                {
                                    Period = (ushort)period,
                                    Sample = sample,
                                    Effect = effect,
                                    Param = param
                                };
                            }
                        }
                        _patterns[pi] = pattern;
                    }

                    // Sample data after patterns
                    int sampleDataOffset = patternsStart + patternCount * bytesPerPattern;
                    // Sample data follows the patterns in sample order. Zero-length samples take
                    // no space.
                    for (int i = 0; i < 31; i++)
                    {
                        int len = _samples[i].Length;
                        if (len <= 0)
                        {
                            _samples[i].Data = Array.Empty<sbyte>();
                            continue;
                        }

                        // A sample that runs past the end keeps only the bytes present. It may end
                        // up empty, and the renderer then skips it.
                        if (sampleDataOffset + len > _bytes.Length)
                        {
                            int available = Math.Max(0, _bytes.Length - sampleDataOffset);
                            len = available;
                        }

                        var data = new sbyte[len];
                        if (len > 0)
                            Buffer.BlockCopy(_bytes, sampleDataOffset, data, 0, len);
                        _samples[i].Data = data;
                        // The offset advances by the declared length, even if the data was cut
                        // short.
                        sampleDataOffset += _samples[i].Length;
                    }
                }

                /// <summary>
                /// One decoded cell. A Sample of 0 means no sample change and a Period of 0 means
                /// no new note.
                /// </summary>
                private struct Note
                {
                    public ushort Period;
                    public byte Sample;
                    public byte Effect;
                    public byte Param;
                }

                /// <summary>
                /// Cells are indexed as [row, channel], with a fixed 64 rows.
                /// </summary>
                private sealed class Pattern
                {
                    public readonly Note[,] Notes;

                    public Pattern(int channels)
                    {
                        Notes = new Note[64, channels];
                    }
                }

                /// <summary>
                /// Lengths and loop points are in bytes. Data holds the signed 8-bit samples,
                /// shortened if the file ended early.
                /// </summary>
                private sealed class Sample
                {
                    public int Length;
                    public sbyte FineTune; // not used yet, but parsed
                    public byte Volume;
                    public int LoopStart;
                    public int LoopLength;
                    public sbyte[] Data = Array.Empty<sbyte>();
                }

                /// <summary>
                /// Per-channel playback state that persists across rows until a note or effect
                /// changes it.
                /// </summary>
                private sealed class ChannelState
                {
                    public int SampleIndex;      // 0..30
                    public ushort Period;        // current period
                    public double SamplePos;     // float index into sample data
                    public byte Volume;          // 0..64
                }

                // Very simplified Protracker timing & effect engine:
                // - Tick-based timing, with choosable ticks-per-row (speed) and BPM (tempo)
                // - Handles common note triggers, volume set, jump, pattern break, speed/tempo changes
                // - Mixes channels with a simple L,R,R,L pan approximation into 16-bit stereo
                public byte[] RenderPcm16(int sampleRate, int outChannels, int maxSeconds)
                {
                    // Classic Protracker timing constants:
                    // duration(ms) = TICKS_PER_ROW * (2500 / BPM)
                    // samplesPerTick = sampleRate * (2.5 / BPM)
                    var ticksPerRow = 6; // default speed
                    // Tempo 125 gives ticks of 2.5 / 125 = 0.02 s, which is 882 frames at 44100
                    // Hz. At speed 6 one row therefore lasts 0.12 s.
                    var bpm = 125;      // default tempo

                    // A local function, so a tempo change made on tick 0 already affects the
                    // length of that same tick.
                    double TickSeconds() => (2.5 / bpm); // seconds per tick

                    // Channels start with sample 0 and period 0, so they stay silent until a note
                    // with a period arrives.
                    var channels = new ChannelState[_channels];
                    for (int i = 0; i < _channels; i++)
                        channels[i] = new ChannelState();

                    // The initial capacity reserves one minute of output. The stream grows beyond
                    // that as needed.
                    using var ms = new MemoryStream(sampleRate * outChannels * 2 * 60);
                    using var bw = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);

                    // order indexes the order table, and row indexes the 64 rows of the current
                    // pattern.
                    var order = 0;
                    var row = 0;

                    // total counts output frames (one left and one right sample each), so the
                    // limit is in frames too.
                    int maxTotalSamples = sampleRate * maxSeconds;
                    // Advances once per stereo frame written.
                    int total = 0;

                    // Counts rows processed. It ends playback after 200,000 rows even if the time
                    // limit is never reached.
                    int safetyOrders = 0;

                    // Playback ends when the order passes the song length, when the time cap is
                    // hit, or when a row references a pattern that was never read.
                    while (order < _songLen && total < maxTotalSamples)
                    {
                        // Orders beyond the highest pattern read in the constructor cannot occur
                        // for the first _songLen entries. A B jump can still land on an order
                        // whose pattern was not stored, and the check below stops there.
                        int patternIndex = _orders[order];
                        if (patternIndex >= _patterns.Length)
                            break;

                        var pattern = _patterns[patternIndex];
                        // nextOrder stays -1 unless a B or D effect in this row asks for a jump.
                        int nextOrder = -1, nextRow = 0;

                        // ticksPerRow is read again on every pass, so a speed change on tick 0
                        // already sets how many ticks this row gets.
                        for (int tick = 0; tick < ticksPerRow; tick++)
                        {
                            if (total >= maxTotalSamples)
                                break;

                            // Notes and effects are applied only on the first tick of a row. The
                            // later ticks only continue mixing.
                            if (tick == 0)
                            {
                                // New row: apply notes / effects
                                for (int ch = 0; ch < _channels; ch++)
                                {
                                    var note = pattern.Notes[row, ch];

                                    // A sample number picks the instrument and resets the channel
                                    // volume to that sample's default, even without a new note.
                                    if (note.Sample > 0)
                                    {
                                        int si = note.Sample - 1;
                                        if (si >= 0 && si < _samples.Length)
                                        {
                                            channels[ch].SampleIndex = si;
                                            channels[ch].Volume = _samples[si].Volume;
                                        }
                                    }

                                    // A new period restarts the sample from position 0. A period
                                    // without a sample number keeps the current instrument.
                                    if (note.Period != 0)
                                    {
                                        channels[ch].Period = note.Period;
                                        channels[ch].SamplePos = 0;
                                    }

                                    // Extremely simplified effect support:
                                    // C = volume set
                                    // B = jump to order
                                    // D = pattern break
                                    // F = set speed / tempo
                                    switch (note.Effect)
                                    {
                                        // Applied after the note, so a C effect overrides the
                                        // default volume just set.
                                        case 0xC: // Cxx: set volume
                                        {
                                            channels[ch].Volume = (byte)ClampInt(note.Param, 0, 64);
                                            break;
                                        }
                                        case 0xF: // Fxx: set speed (Fx) or tempo (Fxx)
                                        {
                                            // Values up to 0x20 set the speed and larger values
                                            // set the BPM. F00 becomes speed 1 through Math.Max,
                                            // and the tempo range is effectively 33–255.
                                            if (note.Param <= 0x20)
                                            {
                                                ticksPerRow = Math.Max(1, (int)note.Param);
                                            }
                                            else
                                            {
                                                bpm = ClampInt(note.Param, 0x20, 0xFF);
                                            }
                                            break;
                                        }
                                        case 0xB: // Bxx: jump
                                        {
                                            // The jump target is an order index. A target at or
                                            // past _songLen ends the song when the while loop is
                                            // checked again. A later B or D in the same row can
                                            // change the target.
                                            nextOrder = note.Param;
                                            break;
                                        }
                                        case 0xD: // Dxx: pattern break
                                        {
                                            // A break advances to the next order unless an earlier
                                            // B in this row already chose one. A B on a later
                                            // channel replaces this target.
                                            if (nextOrder < 0) nextOrder = order + 1;
                                            // The parameter is read as two decimal digits: D32 is
                                            // row 32, and D70 (row 70) falls back to row 0.
                                            int brow = (note.Param & 0xF0) >> 4;
                                            brow = brow * 10 + (note.Param & 0x0F);
                                            if (brow > 63) brow = 0;
                                            nextRow = brow;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Render one tick
                            {
                                // At 125 BPM and 44100 Hz this gives 882 frames. Rounding happens
                                // per tick, so the total length can differ slightly from the exact
                                // tempo.
                                int samplesThisTick = (int)Math.Round(sampleRate * TickSeconds());
                                for (int i = 0; i < samplesThisTick && total < maxTotalSamples; i++, total++)
                                {
                                    double left = 0;
                                    double right = 0;

                                    for (int ch = 0; ch < _channels; ch++)
                                    {
                                        // Channels without a usable sample, or with period 0, add
                                        // nothing to this frame.
                                        int si = channels[ch].SampleIndex;
                                        if (si < 0 || si >= _samples.Length) continue;
                                        var samp = _samples[si];
                                        // A period of 0 also marks a channel that ran off the end
                                        // of a one-shot sample.
                                        if (samp.Data.Length == 0 || channels[ch].Period == 0) continue;

                                        // Protracker pitch formula:
                                        // PAL timing clock is ~7.0937892 MHz.
                                        // freq = PAL_CLOCK / (period * 2) / sampleRate
                                        double freqHz = 7093789.2 / (channels[ch].Period * 2.0) / sampleRate;

                                        // Playback steps through the sample using the integer part
                                        // of the position, with no interpolation. The step per
                                        // output frame is PAL clock / (period × 2) / output rate;
                                        // for period 428 at 44100 Hz that is about 8287 Hz, or a
                                        // step of about 0.188.
                                        var pos = (int)channels[ch].SamplePos;
                                        // Only reached when a position runs past the data. A
                                        // normal loop is wrapped after the advance below.
                                        if (pos >= samp.Data.Length)
                                        {
                                            // Handle one-shot samples terminated by length.
                                            if (samp.LoopLength > 2 && samp.LoopStart < samp.Data.Length)
                                            {
                                                // The loop end is clipped to the data actually
                                                // present, for samples that were shortened at load
                                                // time.
                                                int loopEnd = Math.Min(samp.Data.Length, samp.LoopStart + samp.LoopLength);
                                                if (loopEnd <= samp.LoopStart)
                                                {
                                                    channels[ch].Period = 0;
                                                    continue;
                                                }

                                                // Restarts the loop at its first byte, dropping any
                                                // fractional overshoot.
                                                pos = samp.LoopStart;
                                                channels[ch].SamplePos = pos;
                                            }
                                            else
                                            {
                                                channels[ch].Period = 0; // stop if past end
                                                continue;
                                            }
                                        }

                                        // Signed 8-bit sample values are used directly.
                                        var sVal = (double)samp.Data[pos];
                                        // Convert signed -128..127 into -1..1 and apply channel volume (0..64).
                                        var voiceSample = (sVal / 128.0) * (channels[ch].Volume / 64.0);

                                        // Very rough Protracker stereo panning:
                                        // hard left/right in the pattern L,R,R,L, repeated for 6/8 channels
                                        var leftChan = (ch % 4 == 0 || ch % 4 == 3);
                                        // Channels 0 and 3 of each group of four go left and
                                        // channels 1 and 2 go right. There is no per-channel
                                        // scaling, so loud passages clip at the clamp below.
                                        if (leftChan)
                                            left += voiceSample;
                                        else
                                            right += voiceSample;

                                        // Advance sample position
                                        channels[ch].SamplePos += freqHz;
                                        // Handle loop
                                        if (samp.LoopLength > 2 && samp.LoopStart >= 0)
                                        {
                                            // loopEnd is in bytes, since both values were doubled
                                            // at load time.
                                            int loopEnd = samp.LoopStart + samp.LoopLength;
                                            if (loopEnd > 0 && channels[ch].SamplePos >= loopEnd)
                                            {
                                                // Keeps the fractional overshoot when wrapping. For
                                                // example, with loop start 100, length 50 and
                                                // position 150.3, the position becomes 100.3.
                                                channels[ch].SamplePos = samp.LoopStart + (channels[ch].SamplePos - loopEnd);
                                            }
                                        }
                                    }

                                    // Clamp and store 16-bit stereo
                                    left = ClampDouble(left, -1.0, 1.0);
                                    right = ClampDouble(right, -1.0, 1.0);

                                    // A mix of 0.25 becomes Math.Round(8191.75), which is 8192.
                                    // For example, a sample value of 64 at volume 32 gives 0.5 ×
                                    // 0.5 = 0.25.
                                    short ls = (short)Math.Round(left * 32767.0);
                                    short rs = (short)Math.Round(right * 32767.0);

                                    // Frames are interleaved left then right, each as a
                                    // little-endian 16-bit value, as WrapPcm16ToWav expects.
                                    bw.Write(ls);
                                    bw.Write(rs);
                                }
                            }
                        }

                        // Move to next row & maybe next pattern
                        if (nextOrder >= 0)
                        {
                            // A jump or break skips the normal row increment, and the goto goes
                            // straight to the safety counter.
                            order = nextOrder;
                            row = nextRow;
                            goto ContinueOrderLoop;
                        }
                        // After row 63 playback moves to the next order at row 0.
                        row++;
                        if (row >= 64)
                        {
                            row = 0;
                            order++;
                        }

                        // Every row visited is counted here, including rows that end in B or D.
                        // This is a second bound beside the output-length limit on the loop.
                        ContinueOrderLoop:
                        if (++safetyOrders > 200000) // safety cap
                            break;
                    }

                    // ToArray is taken before the using scopes dispose the writer and the stream.
                    bw.Flush();
                    return ms.ToArray();
                }

                /// <summary>
                /// Big-endian, as in the MOD header. For example, bytes 0x01 0x00 read as 256.
                /// </summary>
                private ushort ReadU16BE(int offset)
                {
                    return (ushort)((_bytes[offset] << 8) | (_bytes[offset + 1]));
                }
            }
        }
    }
}
