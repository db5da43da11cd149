/*
 * Lets the user audition a mission's sounds and check the whole campaign. A 108-slot sound list is
 * built off the UI thread. Map asset packs fill it first and the mission's sound pack overrides
 * them, and each chosen slot plays from a temporary WAV file. The generation and request counters
 * let a later reset, stop or click discard any older async result. The campaign check commits,
 * then evaluates a captured copy off the UI thread under its own cancellation source. It applies
 * the result only if the evaluation key has not changed in the meantime, and records the checked
 * revision when nothing is wrong.
 */
using System.Windows;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;
using Microsoft.Win32;

namespace JurassicWar.Editor;

internal sealed partial class CustomCampaignWindow : UserControl
{
    /// <summary>
    /// One row per sound slot, shown by its Text; filled by LoadMissionSoundPreview and read by
    /// AuditionMissionSound.
    /// </summary>
    private readonly ListBox _missionSounds = new()
    {
        DisplayMemberPath = nameof(MissionSoundRow.Text),
        MinHeight = 160,
        MaxHeight = 200
    };
    private readonly TextBlock _missionSoundStatus = new() { Opacity = .8, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Plays the temporary WAV that AuditionMissionSound writes; _missionSoundFile keeps that path
    /// so StopMissionSound can close the player and delete the file.
    /// </summary>
    private readonly MediaPlayer _missionSoundPlayer = new();
    private string? _missionSoundFile;
    /// <summary>
    /// Raised by each reset, load and unload; async sound work captures it and drops its result
    /// when the value has moved on.
    /// </summary>
    private long _missionSoundGeneration;
    /// <summary>
    /// Raised by each audition and each stop, so a stop or a newer click voids an audition still
    /// preparing its WAV.
    /// </summary>
    private long _missionAuditionRequest;
    /// <summary>
    /// Cancellation source of the running campaign check; StartCampaignWork cancels the previous
    /// one before replacing it.
    /// </summary>
    private CancellationTokenSource? _campaignWork;
    private bool _campaignSaveActive;
    /// <summary>
    /// Visible while a campaign check or weather work is in progress; EndCampaignWork collapses it
    /// only when neither remains.
    /// </summary>
    private readonly Button _cancelCampaignWork = new()
    {
        Content = "Cancel check",
        Visibility = Visibility.Collapsed
    };

    // A victory continues with the next mission in the list by default and a defeat retries the mission;
    // either may continue elsewhere or end the campaign.
    internal const string NextOnWinCaption = "After a victory";
    internal const string NextOnDefeatCaption = "After a defeat";
    internal const string NextInList = "The next mission in the list (default)";
    internal const string CampaignEnd = "The campaign is complete";
    internal const string RetryMission = "Retry this mission (default)";
    internal const string BranchTip =
        "Where the campaign continues. Another choice than the default makes the campaign format 5 (game 1.12.166).";
    internal const string CarryFoodCaption = "Carry the player's food into the next mission";
    internal const string CarryFoodTip =
        "The player's food store at the end of this mission becomes the starting food of the next mission (after a win or a defeat that continues elsewhere). Makes the campaign format 5 (game 1.12.166).";
    internal const string BriefingPictureCaption = "Briefing picture";
    internal const string BriefingPictureTip =
        "Shown beside the briefing in the campaign chooser (at most 176x132 menu pixels). Kept as Pictures\\<code>.bmp beside the campaign. Makes the campaign format 5 (game 1.12.166).";
    internal const string NoBriefingPicture = "No picture";
    internal const string ChoosePictureButton = "Choose picture…";
    internal const string BriefingPictureChosen = "Picture {0}…";

    private readonly ComboBox _nextOnWin;
    private readonly ComboBox _nextOnDefeat;
    // Campaign format 5 (game 1.12.166): food carry-over and the mission picture beside the briefing.
    private readonly CheckBox _carryFood;
    private readonly TextBlock _pictureLabel;
    private string? _pictureHash;
    private readonly ConcurrentDictionary<string, (string Fingerprint, CustomMapFile Map)> _guideSourceMaps = new(StringComparer.OrdinalIgnoreCase);
    internal int GuideMapDecodes;

    internal const string EventsDecideNoWin =
        "This Events decide mission has no Declare victory event for the player's tribe or an ally, so it can only be lost. Add a victory event in the mission map.";
    internal const string BriefingPageFormat = "— page {0} of {1} —";
    internal const string BriefingCountFormat = "Briefing {0} / 2000 characters · description {1} / 2000";
    internal const string BriefingApproximate =
        "This text has characters the retail font cannot draw, so the game uses a Windows font and its pages may differ.";
    internal const string DescriptionChooserTip =
        "Shown in the campaign chooser above every mission's briefing (game 1.12.164 or newer), paged with the briefing.";
    private CustomCampaignFile _campaign = Untitled();
    private CustomCampaignFile.Mission? _selected;
    private string? _path;
    private bool _dirty;
    private bool _binding;
    private readonly ListBox _missions;
    private readonly TextBox _name;
    private readonly TextBox _author;
    private readonly TextBox _description;
    private readonly TextBox _title;
    private readonly TextBox _briefing;
    private readonly TextBox _seconds;
    private readonly TextBlock _map;
    private readonly ComboBox _tribe;
    private readonly ComboBox _difficulty;
    private readonly ComboBox _objective;
    private readonly StackPanel _details;
    private readonly Dictionary<string, Dependency> _dependencyMaps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Two holders may enter at once, so at most two dependency reads run together through this
    /// gate.
    /// </summary>
    private readonly SemaphoreSlim _dependencyRead = new(2);
    /// <summary>
    /// A count of one lets thumbnail renders run only one at a time.
    /// </summary>
    private readonly SemaphoreSlim _thumbnailRender = new(1);
    private readonly Dictionary<string, CustomCampaignFile> _cardRequests = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _cardChecks = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _dependencyWork;
    private long _dependencyRevision;
    private Dependency? _visibleDependency;
    private int _dependencyLoads;
    private readonly WrapPanel _fileToolbar;
    private readonly WrapPanel _embeddedCommands;
    private readonly Expander _overview;
    private readonly TextBlock _missionScope = new() { Opacity = .82, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _persistentObjective = new() { Opacity = .9, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _dependencyChip = new() { Opacity = .82, TextWrapping = TextWrapping.Wrap };
    private bool _embedded;
    private Button? _repairMapButton;
    private readonly Image _thumbnail = new()
    {
        Height = 78,
        Width = 132,
        Stretch = Stretch.UniformToFill,
        Visibility = Visibility.Collapsed,
        SnapsToDevicePixels = true,
        UseLayoutRounding = true
    };
    private readonly TextBlock _dependency = new() { Opacity = .82, TextWrapping = TextWrapping.Wrap };
    private readonly List<State> _undo = new(), _redo = new();
    private bool _renewIdentities;
    private string? _identityOwner;
    private string _savedState = "";
    private byte[] _campaignFileBytes = [];
    // Shown when missions continued with a mission that was removed.
    internal const string BranchResetOne =
        "Mission \"{0}\" continued with the removed mission; it now uses the default again (see After a victory / After a defeat).";
    internal const string BranchResetMany =
        "{0} missions continued with the removed mission; they now use the default again (see After a victory / After a defeat).";
    private int _lastSaveMissingPictures167;
    // Campaign format 4 (game 1.12.164): the fog of war a mission starts with; the player's choice is the game's default.
    internal const string FogCaption = "Fog of war";
    internal const string FogTip = "Player's choice uses each player's own fog setting. Classic shows explored ground and everything on it; Modern hides enemy units outside your units' sight. Classic or Modern fixes the fog for this mission (needs game 1.12.164 or newer).";
    internal const string ClassicRevealHint = "Classic fog keeps revealed areas visible; the reveal time applies only with Modern fog.";
    internal const string PlayerChoiceRevealHint = "Players who choose Classic fog keep revealed areas visible; the reveal time applies only with Modern fog.";
    private readonly ComboBox _fog;
    private readonly TextBlock _fogNote;
    private FolderIdentity? _documentFolder;
    // The map tool opened from a problem card.
    private string? _guideMapTool;
    // Guide decoding may run on a background thread. Each cache hit is one immutable value containing the
    // map's source snapshot (modified time, size, selected-folder fingerprint) and the decoded result.
    private readonly ConcurrentDictionary<string, (long Modified, long Length, string DependencyFingerprint, CampaignGuideMission Mission)> _guideMapCache = new(StringComparer.OrdinalIgnoreCase);
    private long _campaignIssueNavigation;
    private readonly Dictionary<CustomCampaignFile.Mission, CampaignRecoveryFile.ObjectiveForm> _objectiveDrafts = [];
    private readonly TextBox _foodTarget;
    private readonly ComboBox _targetTribe;
    private readonly ComboBox _constructionGoal;
    private readonly ComboBox _requiredItem;
    private readonly ComboBox _captureTarget;
    private readonly ComboBox _captureSecond;
    private readonly TextBlock _objectiveHint;
    private StackPanel _surviveFields = null!;
    private StackPanel _foodFields = null!;
    private StackPanel _tribeFields = null!;
    private StackPanel _constructionFields = null!;
    private StackPanel _itemFields = null!;
    private StackPanel _captureFields = null!;
    private StackPanel _secondFields = null!;
    private readonly Dictionary<string, IDisposable> _recoverySourcePins = new(StringComparer.OrdinalIgnoreCase);
    private readonly CheckBox _overrideFood;
    private readonly CheckBox _showInactiveFood;
    private readonly WrapPanel _foodCardList;
    private readonly StackPanel[] _foodCards;
    private readonly TextBox[] _foodBalances;
    private readonly TextBlock _resourceHint;
    private readonly TextBlock _soundPackInfo;
    private readonly TextBlock[] _foodLabels;
    private int[]? _resourceTribes;
    private string? _resourceError;
    private CampaignRecoveryFile.FoodForm? _foodDraft;
    private bool _foodLoading;
    private readonly ConditionalWeakTable<CustomCampaignFile.Mission, SoundAttachmentRequest> _soundAttachmentRequests;
    private readonly TextBlock _missionVideoInfo;
    private readonly TextBlock _endVideoInfo;
    private bool _videoBusy;
    private readonly CheckBox _videoHdOnly;
    private CancellationTokenSource? _videoCancel;
    private readonly Button _cancelVideo;
    private readonly ProgressBar _videoProgress;
    private readonly StackPanel _weatherDetails;
    private readonly WrapPanel _weatherActions;
    private readonly Dictionary<FrameworkElement, FrameworkElement> _weatherFieldRows;
    private readonly TextBlock _authoredWeather;
    private readonly ListBox _weatherList;
    private readonly TextBox _weatherName;
    private readonly TextBox _weatherSeconds;
    private readonly TextBox _weatherRegion;
    private readonly TextBox _weatherCount;
    private readonly TextBox _weatherMessage;
    private readonly ComboBox _weatherActivation;
    private readonly ComboBox _weatherChoice;
    private readonly ComboBox _weatherBuilding;
    private readonly TextBlock _weatherHelp;
    private readonly TextBlock _weatherTimeline;
    private CustomCampaignFile.WeatherEvent? _editingWeather;
    private Guid? _weatherBoundMission;
    private bool _weatherFormDirty;
    private string? _weatherError;
    private CancellationTokenSource? _weatherWork;
    private long _weatherSelectionRevision;
    private bool _weatherDecisionActive;
    private Button? _testMissionButton;
    private TabControl? _campaignTabs;
    private readonly StackPanel _briefingDetails;
    private readonly StackPanel _resourceDetails;
    private readonly TextBlock _campaignStatus;
    private readonly TextBlock _emptyCampaign;
    private readonly TextBlock _briefingPreview;
    private readonly Dictionary<string, (string Identity, ImageSource Image)> _missionThumbs;
    private readonly ListBox _campaignIssues;
    /// <summary>
    /// Adds the list, the two buttons and the status line to the parent in that order, and wires
    /// playback. A double-click auditions the selected slot. A media failure stops the preview and
    /// shows the error. A finished sound stops too, which closes the player and deletes its
    /// temporary file.
    /// </summary>
    private void InitializeMissionSoundPreview(Panel parent)
    {
        parent.Children.Add(_missionSounds);
        var buttons = new WrapPanel();
        parent.Children.Add(buttons);
        Button(buttons, "▶ Audition selected", AuditionMissionSound);
        Button(buttons, "Stop preview", StopMissionSound);
        parent.Children.Add(_missionSoundStatus);
        _missionSounds.MouseDoubleClick += (_, _) => AuditionMissionSound();
        _missionSoundPlayer.MediaFailed += (_, e) =>
        {
            StopMissionSound();
            _missionSoundStatus.Text = "Audio preview unavailable: " + e.ErrorException.Message;
        };
        _missionSoundPlayer.MediaEnded += (_, _) => StopMissionSound();
        Unloaded += (_, _) =>
        {
            // Raised before stopping, so a load or audition still running when the control unloads
            // finds a changed generation and does nothing.
            _missionSoundGeneration++;
            StopMissionSound();
        };
    }
    private void ResetMissionSoundPreview()
    {
        // Raising the generation makes any load still in flight throw its rows away, so they
        // cannot refill the list that is cleared below.
        _missionSoundGeneration++;
        StopMissionSound();
        _missionSounds.ItemsSource = null;
        _missionSoundStatus.Text = _selected == null ? "Select a mission to audition its sounds." : "Loading exact map and mission sound versions…";
    }
    /// <summary>
    /// Captures the generation, campaign, selected mission and both pack references before
    /// awaiting. The result is then checked against the state current at completion. Nothing
    /// happens without a selected mission.
    /// </summary>
    private async void LoadMissionSoundPreview(CustomMapFile map)
    {
        long generation = ++_missionSoundGeneration;
        var campaign = _campaign;
        var mission = _selected;
        if (mission == null) return;
        var missionReference = mission.SoundPack;
        var mapReferences = map.Info.AssetPacks;
        try
        {
            var rows = await Task.Run(() =>
            {
                // Map packs are read first and the mission pack second. Both write into the same
                // dictionary keyed by resource slot, so for a slot both define, the mission entry
                // replaces the map entry. Only sounds without an Asset value count as overrides.
                using var _ = AssetPackDependencies.BeginReadScope();
                var overrides = new Dictionary<int, MissionSoundRow>();
                foreach (var (_, pack) in AssetPackDependencies.ReadPacks(mapReferences))
                    foreach (var sound in pack.Sounds.Where(s => !s.Asset.HasValue))
                        overrides[sound.Resource] = new(sound.Resource, sound.Name, "Map override", sound);
                if (missionReference != null)
                    foreach (var (_, pack) in AssetPackDependencies.ReadPacks([missionReference]))
                        foreach (var sound in pack.Sounds.Where(s => !s.Asset.HasValue))
                            overrides[sound.Resource] = new(sound.Resource, sound.Name, "Mission override", sound);
                // Yields exactly 108 rows, slots 0 to 107; a slot with no override gets an
                // Inherited row with no sound. Sorting on Sound == null puts false first, so
                // overridden rows come first. For example, overrides on slots 5 and 2 give rows 2,
                // 5, 0, 1, 3, 4, 6 and so on.
                return Enumerable.Range(0, 108).Select(i => overrides.GetValueOrDefault(i)
                    ?? new MissionSoundRow(i, "Original game sound", "Inherited", null))
                    .OrderBy(r => r.Sound == null).ThenBy(r => r.Resource).ToArray();
            });
            // Discards the rows if a newer load or reset ran, the campaign or selection was
            // replaced, or the mission's sound pack reference changed during the read.
            if (generation != _missionSoundGeneration || campaign != _campaign || mission != _selected ||
                mission.SoundPack != missionReference) return;
            _missionSounds.ItemsSource = rows;
            // The first row is an overridden slot whenever any override exists.
            _missionSounds.SelectedIndex = 0;
            _missionSoundStatus.Text = "Mission overrides take priority over map sounds; untouched slots inherit the original game. Double-click to audition.";
        }
        catch (Exception ex) when (IsDependencyReadError(ex))
        {
            // A read error is shown only while this load is still the current generation, so it
            // never overwrites the status of a newer load.
            if (generation == _missionSoundGeneration)
                _missionSoundStatus.Text = "Cannot preview exact sound versions: " + ex.Message;
        }
    }
    /// <summary>
    /// Raising the request number makes any earlier audition still encoding give up when it
    /// finishes. The generation and mission are captured to detect a reset or a new selection.
    /// </summary>
    private async void AuditionMissionSound()
    {
        if (_missionSounds.SelectedItem is not MissionSoundRow row) return;
        long generation = _missionSoundGeneration;
        long request = ++_missionAuditionRequest;
        var mission = _selected;
        try
        {
            // The game directory is read here on the UI thread, before the work moves to the
            // background task.
            string? originalDirectory = Localization.EditorLocalization.GameDirectory;
            var wav = await Task.Run(() =>
            {
                // An overridden slot is encoded from its own sound. An inherited slot is read as
                // PCM from the game installation's sound bank and wrapped as WAV. A missing
                // installation or a slot index past the bank's entries ends in an
                // InvalidDataException.
                if (row.Sound != null) return AssetWave.Encode(row.Sound);
                if (string.IsNullOrEmpty(originalDirectory))
                    throw new InvalidDataException("Choose the game installation to preview inherited sounds.");
                var bank = new TrwBank(File.ReadAllBytes(Path.Combine(originalDirectory, "_PWAR06.TRW")));
                if (row.Resource >= bank.Entries.Count)
                    throw new InvalidDataException("This sound slot is unavailable in the selected game installation.");
                var entry = bank.Entries[row.Resource];
                return TrwBank.WrapPcmToWav(bank.GetPcm(row.Resource), entry.Channels, entry.Rate, entry.Bits);
            });
            // Plays only if no newer audition or stop happened, the generation and mission are
            // unchanged, and the same row object is still selected.
            if (request != _missionAuditionRequest || generation != _missionSoundGeneration ||
                mission != _selected || !ReferenceEquals(row, _missionSounds.SelectedItem)) return;
            // Stopping first releases and deletes the previous temporary file. It also raises the
            // request number, which is harmless here because the check above has already passed.
            StopMissionSound();
            // A fresh GUID name per audition means a file still held by a closing player is never
            // overwritten.
            _missionSoundFile = Path.Combine(Path.GetTempPath(), "jw-campaign-audio-" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(_missionSoundFile, wav);
            _missionSoundPlayer.Open(new(_missionSoundFile));
            _missionSoundPlayer.Play();
            _missionSoundStatus.Text = "Auditioning " + row.Name + " · " + row.Scope;
        }
        catch (Exception ex) when (IsDependencyReadError(ex))
        {
            _missionSoundStatus.Text = "Audio preview unavailable: " + ex.Message;
        }
    }
    /// <summary>
    /// Stops and closes the player before deleting its file, so the player no longer holds it open.
    /// A delete that fails with an IO or access error is ignored, and the path is cleared either
    /// way.
    /// </summary>
    private void StopMissionSound()
    {
        _missionAuditionRequest++;
        _missionSoundPlayer.Stop();
        _missionSoundPlayer.Close();
        if (_missionSoundFile != null)
        {
            try { File.Delete(_missionSoundFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _missionSoundFile = null;
        }
    }
    /// <summary>
    /// Exposes the same key that CheckCampaignAsync compares to detect edits made during a check.
    /// </summary>
    internal string BackgroundRevision => EvaluationKey();
    /// <summary>
    /// The new source is linked to the caller's token, so either the caller or a later check can
    /// cancel it. The caller must hand it to EndCampaignWork, which disposes it.
    /// </summary>
    private CancellationTokenSource StartCampaignWork(CancellationToken cancellationToken)
    {
        _campaignWork?.Cancel();
        var work = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _campaignWork = work;
        _cancelCampaignWork.Visibility = Visibility.Visible;
        return work;
    }
    /// <summary>
    /// Clears the current source only if it is still this one, so a superseded check cannot hide
    /// the cancel button of a newer check. The button stays visible while weather work is pending.
    /// The given source is disposed in every case.
    /// </summary>
    private void EndCampaignWork(CancellationTokenSource work)
    {
        if (ReferenceEquals(_campaignWork, work))
        {
            _campaignWork = null;
            _cancelCampaignWork.Visibility = _weatherWork == null ? Visibility.Collapsed : Visibility.Visible;
        }
        work.Dispose();
    }
    /// <summary>
    /// Returns true only when the commit succeeds, the check is neither canceled nor stale, and no
    /// issue is found. Otherwise it returns false, including when the input changed during
    /// evaluation.
    /// </summary>
    internal async Task<bool> CheckCampaignAsync(CancellationToken cancellationToken = default)
    {
        // A failed commit ends the check before any work starts or any status text changes.
        if (!await CommitAsync(cancellationToken)) return false;
        // Check a detached revision while keeping evaluation progress cancelable independently of autosave.
        var input = CaptureEvaluation();
        var work = StartCampaignWork(cancellationToken);
        _campaignStatus.Text = "Checking campaign…";
        try
        {
            // The evaluation runs off the UI thread on the captured input.
            var state = await Task.Run(() => EvaluateGuide(input, work.Token), work.Token);
            // Cancellation is checked again after each await, because the background task may
            // finish just as the token is cancelled.
            work.Token.ThrowIfCancellationRequested();
            // Shared-choice campaign notes, gathered off the UI thread only when co-op limits apply.
            string coopFolder = CampaignFolder166;
            var coopNotes = Fix172Editor.CoopLimits
                ? await Task.Run(() => CoopNotes172(input.Campaign, coopFolder), work.Token)
                : new List<string>();
            work.Token.ThrowIfCancellationRequested();
            // If the campaign was edited while the check ran, the key no longer matches, so the
            // result is dropped and false is returned with the status still saying the check is
            // running.
            if (input.Key != EvaluationKey()) return false;
            // Each evaluated mission with an issue is matched back to the live mission by Id, so
            // issue rows select the real list entries.
            var issues = state.Missions
                .Where(m => m.Issue.Length > 0)
                .Select(m => new CampaignIssue(_campaign.Missions.First(x => x.Id == m.Mission.Id), m.Issue))
                .ToList();
            // Settings that the file's own format cannot store are surfaced before the save.
            if (input.SettingsError.Length > 0) issues.Insert(0, new(_selected, input.SettingsError));
            // Campaign-level error (for example a continuation cycle) never touches a mission, so it has
            // no list row to select; it is anchored to none.
            try { input.Campaign.Validate(); }
            catch (InvalidDataException ex) { issues.Insert(0, new(null, ex.Message)); }
            // Each mission keeps its first issue for the mission list.
            foreach (var mission in _campaign.Missions)
            {
                // Missions without an issue get an empty error, which clears anything left from an
                // earlier check.
                mission.DependencyError = issues.FirstOrDefault(i => i.Mission == mission)?.Message ?? "";
            }
            // The checked revision is recorded only for a clean result with a non-empty revision not
            // recorded already, so checking an unchanged campaign again is no edit.
            // Remember runs before the change so it can be undone. The change also marks the
            // document dirty.
            if (issues.Count == 0 && state.Revision.Length > 0 && _campaign.CreationGuide?.CheckedRevision != state.Revision)
            {
                Remember();
                var file = _campaign;
                (file.CreationGuide ??= new()).CheckedRevision = state.Revision;
                MarkDirty();
            }
            // The issue list collapses when nothing is wrong, so an empty list takes no space.
            _campaignIssues.ItemsSource = issues;
            _campaignIssues.Visibility = issues.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            _campaignStatus.Text = issues.Count == 0
                ? $"All {_campaign.Missions.Count} missions pass authoring checks. Ready to test."
                : $"{issues.Count} issue(s) to repair. Select an issue to open its mission.";
            // Advisory only: the game's Restart question shows the first 39 characters of a mission name.
            // A note, never an issue.
            int longNames = _campaign.Missions.Count(m => m.Name.Length > 39);
            if (longNames > 0)
                _campaignStatus.Text += "\n" + (longNames == 1
                    ? "Note: one mission name is longer than 39 characters; the game's Restart question shows only its first 39."
                    : $"Note: {longNames} mission names are longer than 39 characters; the game's Restart question shows only their first 39.");
            // Mission notes are advice shown in the result, never errors.
            foreach (string note in state.Missions.Where(m => m.Notes.Length > 0)
                .SelectMany(m => m.Notes.Split('\n').Select(n => $"Mission '{m.Mission.Name}': {n}")).Take(12))
                _campaignStatus.Text += "\n" + note;
            // The shared-choice notes ride the same result label and are remembered.
            foreach (string note in coopNotes) _campaignStatus.Text += "\n" + note;
            // Stored even when empty, so the last check's co-op notes replace those of any earlier
            // check.
            LastCoopNotes172 = coopNotes;
            _campaignStatus.Foreground = issues.Count == 0 ? Brushes.LightGreen : Brushes.Orange;
            // _binding is held true during the list refresh and then set back to its earlier value
            // rather than cleared, which keeps an outer binding pass intact.
            bool binding = _binding;
            _binding = true;
            _missions.Items.Refresh();
            _binding = binding;
            return issues.Count == 0;
        }
        catch (OperationCanceledException)
        {
            // A check cancelled because a newer one started no longer owns _campaignWork, so it
            // leaves the newer check's status alone. Only a cancel of the current check shows the
            // message.
            if (ReferenceEquals(_campaignWork, work)) _campaignStatus.Text = "Campaign check canceled.";
            return false;
        }
        finally { EndCampaignWork(work); }
    }
}
