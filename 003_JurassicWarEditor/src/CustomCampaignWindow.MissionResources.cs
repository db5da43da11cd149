/*
 * Manages the mission-resource parts of the campaign window: the per-mission sound pack, per-tribe
 * starting food, the mission and ending videos, and the weather tab layout. Sound-pack requests
 * capture the open document, the mission and its current pack, then apply the new pack only if all
 * of these are unchanged and the request's revision still matches. Food balances come from the
 * mission's override or the map's authored values, fill eight text boxes, and are parsed back on
 * commit. A food or weather error, read through MissionSettingsError, stops sound-pack changes.
 * Video conversion runs asynchronously behind a busy flag and a cancellation source, and its
 * result is dropped if the campaign was replaced meanwhile.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using JurassicWar.Render;

namespace JurassicWar.Editor;

/// <summary>Authors reloadable campaign files listing custom maps and their staged prompts/objectives.</summary>
internal sealed partial class CustomCampaignWindow : UserControl
{
    /// <summary>
    /// A request is stale if the mission has no entry or if the stored Revision differs from the
    /// value the request got from BeginSoundAttachment.
    /// </summary>
    private bool IsSoundAttachmentCurrent(CustomCampaignFile.Mission mission, long request)
        => _soundAttachmentRequests.TryGetValue(mission, out var current) && current.Revision == request;

    private void UseMissionMapSounds()
    {
        if (_selected is null) return;
        // The returned request is discarded. The call comes before the change so that pending
        // attachments for this mission are checked against whatever revision it records.
        BeginSoundAttachment(_selected);
        Commit();
        // If committing left a food or weather error, nothing changes, so an invalid settings
        // draft is never saved along with a sound change.
        if (MissionSettingsError.Length > 0) return;
        Remember();
        // Null means the map's own sounds, as the "Using this map's sounds." text in
        // BindMissionResources shows.
        _selected.SoundPack = null;
        MarkDirty();
        BindMission();
    }

    private void AttachMissionSoundPack(string path)
    {
        if (_selected is not null)
            AttachMissionSoundPack(path, _selected);
    }
    private void AttachMissionSoundPack(string path, CustomCampaignFile.Mission mission)
    {
        // The document and the previous pack are captured so that Current can later tell whether
        // the campaign was replaced or the pack was changed by another request.
        var document = _campaign;
        var previous = mission.SoundPack;
        if (!document.Missions.Contains(mission)) return;
        var request = BeginSoundAttachment(mission);
        bool Current()
            => ReferenceEquals(document, _campaign) && document.Missions.Contains(mission)
               && IsSoundAttachmentCurrent(mission, request)
               && ReferenceEquals(mission.SoundPack, previous);
        try
        {
            var reference = AssetPackReference.FromFile(path);
            var pack = CustomAssetPack.Load(path);
            // A pack is accepted only if it has no assets, at least one sound, and no sound that
            // carries an Asset. For example, three sounds of which one has an Asset is rejected,
            // and so is an empty pack.
            if (pack.Assets.Count > 0 || pack.Sounds.Count == 0 || pack.Sounds.Any(static sound => sound.Asset is not null))
                throw new InvalidDataException("Choose a sound-only pack containing map-wide WAV overrides.");
            // Commit runs only after validation succeeds, and Current is checked again afterwards,
            // because the request may have been superseded in the meantime.
            Commit();
            if (!Current() || MissionSettingsError.Length > 0) return;
            Remember();
            mission.SoundPack = reference;
            MarkDirty();
            BindMission();
        }
        catch (Exception exception) when (IsDependencyReadError(exception))
        {
            // A stale request reports nothing, so the user never sees an error from an attachment
            // they have already replaced.
            if (Current())
                MessageBox.Show(Host, exception.Message, "Mission sounds", MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    internal Task<bool> SoundAttachmentTask { get; private set; }

    /// <summary>
    /// Asynchronous version of the attachment. It returns true only when the pack was actually
    /// stored on the mission.
    /// </summary>
    internal async Task<bool> AttachMissionSoundPackAsync(string path, CustomCampaignFile.Mission mission)
    {
        var document = _campaign;
        var previous = mission.SoundPack;
        if (!document.Missions.Contains(mission)) return false;
        var request = BeginSoundAttachment(mission);
        bool Current() => ReferenceEquals(document, _campaign) && document.Missions.Contains(mission)
                          && IsSoundAttachmentCurrent(mission, request)
                          && ReferenceEquals(mission.SoundPack, previous);
        try
        {
            // The optional gate is awaited before any file access. Because the await lets other UI
            // actions run, Current is checked again right after it.
            var gate = SoundAttachmentValidationGate;
            if (gate is not null) await gate(path);
            if (!Current()) return false;
            // Read and validate the pack off the UI thread.
            var reference = await Task.Run(() =>
            {
                var reference = AssetPackReference.FromFile(path);
                var pack = CustomAssetPack.Load(path);
                if (pack.Assets.Count > 0 || pack.Sounds.Count == 0 || pack.Sounds.Any(static sound => sound.Asset is not null))
                    throw new InvalidDataException("Choose a sound-only pack containing map-wide WAV overrides.");
                return reference;
            });
            // Reading the pack happened off the UI thread, so the document, mission or pack may
            // have changed before this point.
            if (!Current()) return false;
            // If CommitAsync reports false, the attachment is abandoned without touching the
            // mission.
            if (!await CommitAsync()) return false;
            if (!Current() || MissionSettingsError.Length > 0) return false;
            Remember();
            mission.SoundPack = reference;
            MarkDirty();
            BindMission();
            return true;
        }
        catch (Exception exception) when (IsDependencyReadError(exception))
        {
            if (Current())
                MessageBox.Show(Host, exception.Message, "Mission sounds", MessageBoxButton.OK, MessageBoxImage.None);
            // False is returned whether or not a message was shown.
            return false;
        }
    }

    private void BindMissionResources()
    {
        // Tribe activity is unknown until the map arrives, so it starts empty and every tribe
        // except the player's is labelled "no start".
        _resourceTribes = [];
        // Loading stays true while a mission is selected, until BindMissionResourcesFromMap clears
        // it.
        _foodLoading = _selected is not null;
        _resourceError = "";
        _overrideFood.IsChecked = _selected?.StartingFood is not null;
        // Without an override, eight zeros are shown until the map's authored values replace them.
        var food = _selected?.StartingFood ?? new uint[8];
        for (var i = 0; i < 8; i++)
            _foodBalances[i].Text = food[i].ToString();
        // The draft is captured only after the text boxes are filled, so it matches what is
        // displayed.
        _foodDraft = CaptureFoodDraft();
        _soundPackInfo.Text = _selected?.SoundPack is { } reference
            ? $"{reference.Name}\n{reference.SourcePath}" : "Using this map's sounds.";
        UpdateFoodControls();
        UpdateVideoInfo();
        ResetMissionSoundPreview();
    }
    private void BindMissionResourcesFromMap(CustomMapFile map)
    {
        _foodLoading = false;
        // A null map leaves no active tribes, so every non-player tribe shows as "no start".
        _resourceTribes = map is null ? [] : MapPlayability.LivingTribes(map.ToMap()).ToArray();
        // Authored values overwrite the boxes only when the override is off, so custom balances
        // the user entered are kept.
        if (map is not null && _selected is not null && _overrideFood.IsChecked != true)
        {
            var authored = CustomCampaignFile.AuthoredStartingFood(map);
            // The earlier _binding value is saved and restored in finally rather than set to
            // false, so a caller that was already binding stays in binding mode, even if filling
            // the boxes throws.
            var loading = _binding;
            _binding = true;
            try
            {
                for (var i = 0; i < 8; i++)
                    _foodBalances[i].Text = authored[i].ToString();
                _foodDraft = CaptureFoodDraft();
            }
            finally { _binding = loading; }
        }

        UpdateFoodControls();
        if (map is not null) LoadMissionSoundPreview(map);
    }
    private void UpdateFoodControls()
    {
        // While the map is loading, the override box is disabled unless it is already checked, so
        // an existing override can still be turned off.
        _overrideFood.IsEnabled = _selected is not null && (!_foodLoading || _overrideFood.IsChecked == true);
        for (var tribe = 0; tribe < 8; tribe++)
        {
            _foodBalances[tribe].IsEnabled = _selected is not null && _overrideFood.IsChecked == true;
            // Each label gets one suffix: the player's tribe "player", a tribe the map starts with
            // "active", otherwise "no start". Player takes priority even if that tribe is also
            // active.
            _foodLabels[tribe].Text = GameNames.GetTribeLabel(tribe)
                + (tribe == _tribe.SelectedIndex ? " · player" : _resourceTribes.Contains(tribe) ? " · active" : " · no start");
            _foodLabels[tribe].Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
                tribe == _tribe.SelectedIndex ? "StudioAccent" : "StudioMuted");
        }

        // Cards are re-added in order: player first, then active tribes, then the rest, each group
        // by index. For example, with player 5 and active tribes {1, 3}, the order is 5, 1, 3,
        // then 0, 2, 4, 6, 7 if inactive tribes are shown.
        _foodCardList.Children.Clear();
        var showInactive = _showInactiveFood.IsChecked == true;
        foreach (var tribe in Enumerable.Range(0, 8)
                                        .OrderBy(tribe => tribe == _tribe.SelectedIndex ? 0
                                                               : _resourceTribes.Contains(tribe) ? 1 : 2)
                                        .ThenBy(static tribe => tribe))
            // The player's tribe and active tribes always show; other tribes only
            // when "Show inactive tribes" is checked.
            if (tribe == _tribe.SelectedIndex || _resourceTribes.Contains(tribe) || showInactive)
                _foodCardList.Children.Add(_foodCards[tribe]);
        // An error message takes precedence over every hint, and it is also the only case drawn in
        // orange.
        _resourceHint.Text = _resourceError.Length > 0 ? _resourceError
            : _overrideFood.IsChecked == true ? "0–65,535 food per tribe. These balances apply on mission start and retry."
            : _foodLoading ? "Loading the map's authored food balances…" : "Using the map's authored food balances.";
        _resourceHint.Foreground = _resourceError.Length > 0 ? System.Windows.Media.Brushes.Orange
                                                             : System.Windows.Media.Brushes.LightGray;
    }

    private void UseMapFoodBalances()
    {
        if (_selected is null) return;
        // Unchecking is skipped when the box is already unchecked, so the box is only written when
        // its state changes.
        if (_overrideFood.IsChecked == true) _overrideFood.IsChecked = false;
        // The authored balances are reloaded only when a map dependency is visible; otherwise the
        // boxes keep their current text.
        if (_visibleDependency is not null)
            BindMissionResourcesFromMap(_visibleDependency.Map);
    }

    private void CommitMissionResources()
    {
        if (_selected is null) return;
        _resourceError = "";
        _foodDraft = CaptureFoodDraft();
        // An unchecked override clears StartingFood, so the mission falls back to the map's
        // authored food.
        if (_overrideFood.IsChecked != true) _selected.StartingFood = null;
        else
        {
            var balances = new uint[8];
            for (var tribe = 0; tribe < 8; tribe++)
            {
                // TryParse rejects blanks, signs and values beyond uint, and the extra check caps
                // each balance at 65535. For example, "70000" parses but fails the cap.
                if (!uint.TryParse(_foodBalances[tribe].Text, out balances[tribe]) || balances[tribe] > 65535)
                {
                    _resourceError = "Enter eight food balances from 0 to 65,535 before saving.";
                    // The loop stops at the first invalid tribe, and StartingFood keeps its
                    // previous value because it is assigned only when no error was recorded.
                    break;
                }
            }
            if (_resourceError.Length == 0) _selected.StartingFood = balances;
        }
        UpdateFoodControls();
    }

    /// <summary>
    /// Returns the tooltip for a button label, or null for any label not listed.
    /// </summary>
    internal static string? DefaultButtonTip(string label) => label switch
    {
        "New" => "Starts a new, empty campaign. Tip: you are asked first if the open one has unsaved changes.",
        "Open…" => "Opens a saved .jwcampaign file.",
        "Save" => "Saves the campaign with exact copies of its mission maps.",
        "Save as…" => "Saves the campaign under a new file name.",
        "Save & install" => "Saves the campaign and installs it into the game, ready to play from the campaign menu.",
        "Export package…" => "Makes a ZIP with the campaign and everything it needs, for sharing.",
        "Undo" => "Undoes the last campaign change.",
        "Redo" => "Redoes the change you undid.",
        "Add maps…" => "Adds saved maps as new missions at the end of the list.",
        "Duplicate" => "Adds a copy of the selected mission (it gets its own working map when you edit it).",
        "Remove" => "Removes the selected mission from the campaign; its map file stays on disk.",
        "Edit mission map" => "Opens the selected mission's map in the map editor. Tip: save the map, then return here.",
        "Replace / repair map…" => "Chooses another map file for this mission, for example after the old one was moved.",
        "Pick target A on map" => "Click the map to choose the first building to capture.",
        "Pick target B on map" => "Click the map to choose the second building to capture.",
        "Create / edit sounds…" => "Opens the sound studio to make this mission's own sound pack.",
        "Use map balances" => "Uses the starting food of the mission's map instead of custom amounts.",
        "Use map sounds" => "Removes the mission's sound pack, so the map's own sounds play.",
        "Choose video…" => "Adds a film that plays before this mission's briefing (game 1.12.137 or newer).",
        "Choose ending video…" => "Adds a film that plays after the final victory.",
        "Preview" => "Plays the chosen film here in the editor.",
        "Keep event" => "Stores this weather change in the mission. Tip: events run in the order of their time.",
        "▶ Audition selected" => "Plays the selected sound.",
        "Stop preview" => "Stops the sound that is playing.",
        _ => null,
    };

    // A .jwcampaign stores one optional film per mission (played before its briefing)
    // and one ending film.
    /// <summary>Task of an in-flight conversion.</summary>
    internal Task<bool> VideoTask { get; private set; }
    internal bool VideoProgressIndeterminate => _videoProgress.IsIndeterminate;

    /// <summary>
    /// Builds the mission-video and ending-video sections, each with its info text and buttons, and
    /// wires cancellation of a running conversion.
    /// </summary>
    private void InitializeMissionVideo(Panel panel)
    {
        panel.Children.Add(new TextBlock { Text = "Mission video",
            FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 14, 0, 5) });
        panel.Children.Add(_missionVideoInfo);
        var r = new WrapPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        panel.Children.Add(r);
        Button(r, "Choose video…", () => ChooseVideo(false));
        Button(r, "Preview", () => PreviewVideo(_selected?.Video));
        Button(r, "Remove video", () =>
        {
            if (_selected?.Video is null) return;
            Remember();
            _selected.Video = null;
            MarkDirty();
            UpdateVideoInfo();
        });
        r.Children.Add(_cancelVideo);
        // The null check lets the cancel button do nothing when no conversion is running.
        _cancelVideo.Click += (_, _) => _videoCancel?.Cancel();
        panel.Children.Add(_videoProgress);
        panel.Children.Add(_videoHdOnly);
        // Unloading the control cancels a running conversion, so it does not keep running after
        // the window closes.
        Unloaded += (_, _) => _videoCancel?.Cancel();
        // The importer's temporary folder is cleaned each time this section is built. The second
        // argument is null unless RecoveryFilms is set.
        CampaignVideoImporter.CleanTemporary(CampaignVideoImporter.TemporaryFolder,
            Fix173EdData.RecoveryFilms ? CampaignVideoImporter.RecoveryFilms(JurassicWar.Core.Formats.StudioFolders.RecoveryFolder) : null);
        panel.Children.Add(new TextBlock
        {
            Text = "Plays before this mission's briefing, so the video between two missions belongs to the next one; " +
                   "on the first mission it opens the campaign. MapStudio makes an HD and a Classic edition; the game plays the one of " +
                   "its current view (game 1.12.137.0 or newer). Players can skip it with Esc, Space or a click.",
            Foreground = System.Windows.Media.Brushes.LightGray, TextWrapping = System.Windows.TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock { Text = "Ending video",
            FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 14, 0, 5) });
        panel.Children.Add(_endVideoInfo);
        var r2 = new WrapPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        panel.Children.Add(r2);
        Button(r2, "Choose ending video…", () => ChooseVideo(true));
        Button(r2, "Preview", () => PreviewVideo(_campaign.EndVideo));
        Button(r2, "Remove ending video", () =>
        {
            if (_campaign.EndVideo is null) return;
            Remember();
            _campaign.EndVideo = null;
            MarkDirty();
            UpdateVideoInfo();
        });
    }

    /// <summary>
    /// For example, an existing file with no ClassicSha256 and Seconds 75.5 gives "HD edition ready
    /// (no Classic edition) · length · first twelve hash characters…". Sha256 must have at least
    /// twelve characters for the range to succeed.
    /// </summary>
    private static string VideoText(CustomCampaignFile.CampaignVideo? video, string none)
    {
        if (video is null) return none;
        var ready = File.Exists(video.SourcePath);
        var detail = (ready ? video.ClassicSha256 is not null ? "HD and Classic editions ready"
                                                              : "HD edition ready (no Classic edition)"
                            : $"Video file missing: {video.SourcePath}")
                   + (video.Seconds > 0 ? $" · {CampaignVideoImporter.Length(video.Seconds)}" : "")
                   + $" · {video.Sha256[..12]}…";
        return detail;
    }

    private void UpdateVideoInfo()
    {
        _missionVideoInfo.Text = _selected is { } mission
            ? VideoText(mission.Video, "No video before this mission.")
            : "Select a mission.";
        _endVideoInfo.Text = VideoText(_campaign.EndVideo, "No ending video.");
        // Runs after both info texts are set, every time the video info is refreshed.
        AddCoopFilmLines172();
    }

    private void ChooseVideo(bool ending)
    {
        // A second pick while a conversion runs would mutate a mission the task is
        // about to update; it is ignored instead.
        if (_videoBusy || !ending && _selected is null) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Video|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.wmv;*.m4v;*.mpg;*.mpeg;*.flv|All files|*.*"
        };
        if (dialog.ShowDialog(Host) != true) return;
        // An ending video passes a null mission. The task is kept in VideoTask so that callers can
        // await the result.
        VideoTask = AttachVideoAsync(dialog.FileName, ending ? null : _selected, ending);
    }

    internal async Task<bool> AttachVideoAsync(string path, CustomCampaignFile.Mission? mission, bool ending)
    {
        var document = _campaign;
        // The busy flag blocks a second conversion even when this method is called directly rather
        // than through ChooseVideo.
        if (_videoBusy) return false;
        _videoBusy = true;
        var info = ending ? _endVideoInfo : _missionVideoInfo;
        // The outer try exists only so the token source is disposed after the inner finally has
        // cleared _videoCancel. Otherwise the cancel button could still reach a disposed source.
        var cancel = new CancellationTokenSource();
        try
        {
            _videoCancel = cancel;
            _cancelVideo.Visibility = Visibility.Visible;
            try
            {
                info.Text = "Converting the video (HD and Classic editions)… This can take a while for long videos.";
                // Progress instances created here post their callbacks back to the UI thread, so
                // they may update controls directly.
                var progress = new Progress<string>(s => info.Text = s);
                var progressBar = new Progress<double>(f =>
                {
                    _videoProgress.Visibility = Visibility.Visible;
                    // A negative fraction switches the bar to indeterminate and leaves its last
                    // value untouched.
                    _videoProgress.IsIndeterminate = f < 0;
                    if (f >= 0) _videoProgress.Value = f;
                });
                    // The third argument is false only when "HD only" is checked, in which case no
                    // Classic edition is produced.
                    var result = await CampaignVideoImporter.ConvertAsync(path, CampaignVideoImporter.TemporaryFolder,
                        !(_videoHdOnly.IsChecked == true),
                        progress, cancel.Token, progressBar);

                    // The campaign may have been replaced while the window was busy; a
                    // stale task must not resurrect the replaced mission's video.
                    if (!ReferenceEquals(document, _campaign)
                        || (!ending && (mission is null || !document.Missions.Contains(mission))))
                    {
                        info.Text = "The campaign changed during conversion. Choose the video again.";
                        return false;
                    }
                    var reference = new CustomCampaignFile.CampaignVideo
                    {
                        Sha256 = result.HdSha256, ClassicSha256 = result.ClassicSha256,
                        Seconds = Math.Round(result.Seconds, 1),
                        SourcePath = result.HdPath, ClassicSourcePath = result.ClassicPath ?? "",
                    };
                    Remember();
                    // This writes through the captured document, which the earlier check has shown
                    // is still the open campaign.
                    if (ending) document.EndVideo = reference;
                    else mission!.Video = reference;
                    MarkDirty();
                    UpdateVideoInfo();
                    return true;
                }
            catch (OperationCanceledException)
            {
                info.Text = "Conversion cancelled; the video was not changed.";
                return false;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or UnauthorizedAccessException or InvalidOperationException
                or System.ComponentModel.Win32Exception)
            {
                info.Text = exception.Message;
                return false;
            }
            finally
            {
                _videoBusy = false;
                _videoCancel = null;
                _cancelVideo.Visibility = Visibility.Collapsed;
                _videoProgress.Visibility = Visibility.Collapsed;
                _videoProgress.IsIndeterminate = false;
                // This finally runs on every path: success, a stale campaign, cancellation, or a
                // caught error.
                UpdateVideoInfoSoon(info);
            }
        }
        finally
        {
            cancel.Dispose();
        }
    }

    /// <summary>
    /// The summary is restored only if the text still shows the opening "Converting" message, so
    /// cancellation, error and stale-campaign messages stay visible.
    /// </summary>
    private void UpdateVideoInfoSoon(TextBlock info)
    {
        if (info.Text.StartsWith("Converting", StringComparison.Ordinal)) UpdateVideoInfo();
    }

    private void PreviewVideo(CustomCampaignFile.CampaignVideo? video)
    {
        // Nothing opens if there is no video or its HD file is missing.
        if (video is null || !File.Exists(video.SourcePath)) return;
        var preview = new System.Windows.Window
        {
            Title = "Video preview", Width = 960, Height = 620, Owner = Host,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Background = System.Windows.Media.Brushes.Black
        };
        var root = new DockPanel();
        preview.Content = root;
        var hdClassic = new WrapPanel { Margin = new System.Windows.Thickness(8) };
        DockPanel.SetDock(hdClassic, Dock.Bottom);
        root.Children.Add(hdClassic);
        var player = new MediaElement
        {
            LoadedBehavior = System.Windows.Controls.MediaState.Manual,
            UnloadedBehavior = System.Windows.Controls.MediaState.Close,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        root.Children.Add(player);
        void Play(string path) { player.Source = new Uri(path); player.Play(); }
        var hd = new Button { Content = "HD edition", Margin = new System.Windows.Thickness(0, 0, 6, 0),
            Padding = new System.Windows.Thickness(10, 4, 10, 4) };
        hd.Click += (_, _) => Play(video.SourcePath);
        hdClassic.Children.Add(hd);
        // An empty ClassicSourcePath fails File.Exists, so the Classic button appears only when
        // that edition exists on disk.
        if (File.Exists(video.ClassicSourcePath))
        {
            var classic = new Button { Content = "Classic edition",
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                Padding = new System.Windows.Thickness(10, 4, 10, 4) };
            classic.Click += (_, _) => Play(video.ClassicSourcePath);
            hdClassic.Children.Add(classic);
        }
        // Closing the preview window closes the media element along with it.
        preview.Closed += (_, _) => player.Close();
        preview.Show();
        // The HD edition starts playing as soon as the window opens.
        Play(video.SourcePath);
    }

    private TabItem WeatherTab()
    {
        var panel = new DockPanel();
        // The actions bar is docked to the bottom and added first, so the scroll viewer added last
        // fills the remaining space.
        DockPanel.SetDock(_weatherActions, Dock.Bottom);
        panel.Children.Add(_weatherActions);
        panel.Children.Add(new ScrollViewer
        {
            Content = _weatherDetails, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new System.Windows.Thickness(14, 8, 14, 8)
        });
        return new TabItem { Header = "Atmosphere events", Content = panel };
    }

    private void WeatherField(string label, System.Windows.FrameworkElement control)
    {
        var row = new StackPanel();
        row.Children.Add(new TextBlock { Text = label, Margin = new System.Windows.Thickness(0, 10, 0, 5) });
        row.Children.Add(control);
        // Each control is mapped to its row, and a later field using the same control replaces the
        // earlier entry.
        _weatherFieldRows[control] = row;
        _weatherDetails.Children.Add(row);
    }

    /// <summary>
    /// A food error takes precedence over a weather error. An empty result means neither part has
    /// an error.
    /// </summary>
    private string MissionSettingsError => _resourceError.Length > 0 ? _resourceError : _weatherError;
}
