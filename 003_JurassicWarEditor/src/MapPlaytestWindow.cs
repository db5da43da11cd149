/*
 * Runs the native game as a child window inside this window so that a snapshot of the edited map
 * can be played, and lets the editor push changed pack art into that running game. StartAsync
 * captures the mission, writes a one-mission campaign into a fresh temp folder, checks its content
 * against the game executable's version, launches the process and polls until the child window
 * answers with state 3. StopAsync chains onto the previous stop, closes or kills the process and
 * retires the snapshot folder. Art reloads write content-addressed .jwassets files and a request
 * file, then post a window message and update each pack's set of possible shas from the reply or
 * report file. A copy-data message from the game can ask for a language restart, which the monitor
 * timer performs once the old process has exited.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using WinForms = System.Windows.Forms;

namespace JurassicWar.Editor;

public sealed partial class MapPlaytestWindow : Window
{
    /// <summary>
    /// Game install folder: the executable path, its working directory and the profile cleanup all
    /// derive from it.
    /// </summary>
    private readonly string _game;
    /// <summary>
    /// Produces the mission for a snapshot folder, player tribe and difficulty; the synchronous
    /// constructor adapts its delegate to this form.
    /// </summary>
    private readonly Func<string, int, int, CancellationToken, Task<CustomCampaignFile.Mission>> _snapshot;
    /// <summary>
    /// WinForms panel whose handle is passed as --editor-parent; the game window is searched for
    /// among its children and resized to its client area.
    /// </summary>
    private readonly PlaytestSurface _surface;
    private readonly TextBlock _status;
    private readonly ComboBox _tribe, _difficulty, _view; private readonly Button _run, _stop;
    /// <summary>
    /// When false, the view combo is neither written by ChosenView nor remembered, and a session
    /// never starts in HD.
    /// </summary>
    private bool _viewAvailable;
    /// <summary>
    /// Whether the current session was launched with --hd-view; a language restart reuses it so the
    /// restarted game keeps the same view.
    /// </summary>
    private bool _sessionHd;
    /// <summary>
    /// Static, so the last view picked in any playtest window is shared by all of them.
    /// </summary>
    private static int? _lastView;
    internal static readonly Version HdViewNativeVersion = NativeFeatureGates.HdView;
    internal static readonly Version HotReloadNativeVersion = NativeFeatureGates.HotReload;
    internal bool IncludeFilms
    {
        get => _includeFilms.IsChecked == true;
        set => _includeFilms.IsChecked = value;
    }
    /// <summary>
    /// -1 when no tribe is selected, for example before the first capture or when the map has no
    /// living tribe.
    /// </summary>
    internal int ChosenPlayer => (_tribe.SelectedItem as PlayerChoice)?.Id ?? -1;
    internal int ChosenDifficulty => _difficulty.SelectedIndex;
    internal int ChosenView
    {
        get => _view.SelectedIndex;
        // The uint cast turns negative values into large ones, so only 0 and 1 pass, and only
        // while a view choice is offered.
        set { if (_viewAvailable && (uint)value <= 1u) _view.SelectedIndex = value; }
    }
    private readonly CheckBox _includeFilms;
    public string SnapshotDirectory { get; private set; }
    public nint NativeWindow => _gameWindow;
    public string StatusText => EditorLocalization.DisplayedText(_status);
    /// <summary>
    /// True only while a process object is held and has not exited; a process that ended but is not
    /// yet released counts as not running.
    /// </summary>
    public bool Running => _process is { HasExited: false };
    /// <summary>
    /// 0 when there is no game window, and also when QueryState gets no answer in time.
    /// </summary>
    public int NativeState => _gameWindow != nint.Zero ? QueryState(_gameWindow) : 0;
    /// <summary>
    /// _starting and _closing guard starts, stops, reloads and restart messages against overlapping
    /// each other.
    /// </summary>
    private Process _process; private nint _gameWindow; private bool _starting, _closing;
    private readonly bool _qaAutomation;
    /// <summary>
    /// Set only while a start or language restart runs; StopAsync and close approval cancel it to
    /// abort that launch.
    /// </summary>
    private CancellationTokenSource _launchCancellation;
    /// <summary>
    /// _stopTask is the tail of the stop chain; _launchTask is the task of the current start or
    /// language restart.
    /// </summary>
    private Task _stopTask, _launchTask;
    /// <summary>
    /// Pending close approval, shared by every close attempt made while it runs.
    /// </summary>
    private Task<bool> _closeApprovalTask;
    private bool _closeApproved, _closed;
    /// <summary>
    /// When set, a capture of a different mission than _capturedMissionId takes that mission's
    /// player and difficulty.
    /// </summary>
    private bool _followCampaignMissionDefaults;
    private Guid? _capturedMissionId;
    /// <summary>
    /// Snapshot folders whose removal has not succeeded yet; they are retried on each later
    /// cleanup. Compared case-insensitively like Windows paths.
    /// </summary>
    private readonly HashSet<string> _retiredSnapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Standard error of the game, appended from the process's reader thread under a lock and shown
    /// when the game exits during startup.
    /// </summary>
    private readonly StringBuilder _errors = new();
    /// <summary>
    /// Polling timer: MonitorSession and, when the event trace is enabled, PollEventTrace run on
    /// its ticks.
    /// </summary>
    private readonly DispatcherTimer _monitor = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Request and report files live in the snapshot folder; the request lists "old-sha new-sha
    /// path" lines.
    /// </summary>
    internal const string HotReloadRequestName = "hot-reload.txt", HotReloadResultName = "hot-reload.result.txt";
    /// <summary>
    /// The count reply that means the game could not reload now; uint.MaxValue is used separately
    /// for no reply at all.
    /// </summary>
    internal const uint HotReloadBusy = 0xFFFFFFFE;
    private readonly Button _reloadArt;
    /// <summary>
    /// For each pack the game was given, the shas it may now hold: one entry means known, several
    /// mean a partial reload left it uncertain.
    /// </summary>
    private List<(Guid id, HashSet<string> shas)> _sessionPacks;
    private Version _sessionNative;
    /// <summary>
    /// True while a reload or live send is in flight; a second ReloadArtAsync returns 0 and a live
    /// send waits for it.
    /// </summary>
    private bool _reloading;
    /// <summary>
    /// Files written by live sends; once the game answers, all but the newest are deleted.
    /// </summary>
    private readonly List<string> _liveFiles = new();
    internal int LiveSends { get; private set; }
    /// <summary>
    /// Weak references, so a window that was never closed cleanly does not stay alive through this
    /// list.
    /// </summary>
    private static readonly List<WeakReference<MapPlaytestWindow>> s_liveSessions = new();
    private void RegisterLiveSession()
    {
        // Dropping collected and closed windows and this window itself before adding keeps at most
        // one entry per window, though registration happens on every start.
        s_liveSessions.RemoveAll(w => !w.TryGetTarget(out var s) || s._closed || ReferenceEquals(s, this));
        s_liveSessions.Add(new WeakReference<MapPlaytestWindow>(this));
    }
    internal static IReadOnlyList<MapPlaytestWindow> RunningPlaytests()
    {
        // A session counts as running only when it is neither starting nor closing, its process
        // lives, its game window is known and its snapshot folder exists.
        s_liveSessions.RemoveAll(w => !w.TryGetTarget(out var s) || s._closed);
        return s_liveSessions.Select(w => w.TryGetTarget(out var s) ? s : null)
            .Where(s => s != null && !s._closing && !s._starting
                && s.Running && s._gameWindow != nint.Zero && s.SnapshotDirectory != null)
            .Cast<MapPlaytestWindow>().ToList();
    }
    internal bool SessionUsesPack(Guid packId) => _sessionPacks.Any(p => p.id == packId);
    /// <summary>
    /// Returns either the sessions that can receive art for the pack with a null note, or an empty
    /// list with the message for the first failing check: none running, game too old, no pack id,
    /// pack not used.
    /// </summary>
    internal static (IReadOnlyList<MapPlaytestWindow> targets, string note) LiveTargets(Guid? packId)
    {
        MapPlaytestWindow[] none = Array.Empty<MapPlaytestWindow>();
        var running = RunningPlaytests();
        if (running.Count == 0)
            return (none, s_liveSessions.Any(w => w.TryGetTarget(out var s) && !s._closed && s._starting)
                ? "The test is still starting. Try again in a moment."
                : "No playtest is running. Start one with Play inside editor.");
        var hot = running.Where(t => t._sessionNative >= HotReloadNativeVersion).ToList();
        if (hot.Count == 0)
            return (none, "Showing art in a running test needs game 1.12.135.0 or newer. Run latest edits instead.");
        // Guid.Empty is handled as if no pack id were given.
        if (packId is not { } id || id == Guid.Empty)
            return (none, "Open this painter from the Creation Studio to show its art in a running test.");
        var sessions = hot.Where(t => t.SessionUsesPack(id)).ToList();
        return sessions.Count == 0
            ? (none, "The running test does not use this pack. Attach the pack to the map, then Run latest edits.")
            : (sessions, null);
    }
    internal static string LiveShownStatus(string pack) =>
        string.Format(CultureInfo.InvariantCulture,
            "Showing unsaved art of {0} in the running test (not saved yet).", pack);
    internal Task<LiveArtOutcome> SendLiveArtAsync(Guid packId, string name, byte[] bytes) =>
        SendLiveArtCoreAsync(packId, name, bytes, null);
    internal Task<LiveArtOutcome> SendLiveArtStreamedAsync(Guid packId, string name, Action<Stream> write) =>
        SendLiveArtCoreAsync(packId, name, null, write);
    /// <summary>
    /// Exactly one of bytes and write is given. It waits for any reload already in flight, polling
    /// every 100 ms up to HotReloadResultTimeout, and reports Busy if that reload still runs.
    /// </summary>
    private async Task<LiveArtOutcome> SendLiveArtCoreAsync(Guid packId, string name, byte[] bytes, Action<Stream> write)
    {
        var until = DateTime.UtcNow + HotReloadResultTimeout;
        while (_reloading)
        {
            if (DateTime.UtcNow >= until) return new(false, false, true, null, null);
            await Task.Delay(100);
        }
        // Eligibility is checked again after the wait, since the session may have stopped; the
        // fallback message covers the case where other sessions use the pack but this one does
        // not.
        if (!RunningPlaytests().Contains(this) || _sessionNative < HotReloadNativeVersion || !SessionUsesPack(packId))
            return new(false, false, false, null, LiveTargets(packId).note
                ?? "The running test does not use this pack. Attach the pack to the map, then Run latest edits.");
        string sha;
        // Hashing runs off the UI thread; with a writer, WriteLiveFile writes and hashes the file
        // in one pass, so bytes stays null and SendPackChangesAsync writes nothing again.
        if (bytes != null) sha = await Task.Run(() => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        else sha = await Task.Run(() => WriteLiveFile(write));
        int index = _sessionPacks.FindIndex(p => p.id == packId);
        var shas = _sessionPacks[index].shas;
        // Nothing is sent when the game is known to hold exactly this sha. When the set holds
        // several shas the art is sent even if one of them matches.
        if (shas.Count == 1 && shas.Contains(sha)) return new(false, true, false, null, null);
        _reloading = true;
        bool wasEnabled = _reloadArt.IsEnabled;
        _reloadArt.IsEnabled = false;
        try
        {
            // Same path that WriteLiveFile and SendPackChangesAsync produce for this sha.
            var file = Path.Combine(SnapshotDirectory, "HotReload", sha + ".jwassets");
            var outcome = await SendPackChangesAsync(
                new List<(Guid, string, byte[], string, string[])> { (packId, sha, bytes, name, shas.Where(c => c != sha).ToArray()) }, true);
            // After any answer only the newest file is kept and older ones are deleted on a
            // worker, with delete errors ignored; when busy or unanswered the file is kept
            // alongside the others.
            if (!outcome.Busy && !outcome.NoAnswer)
            {
                var old = _liveFiles.Where(f => !f.Equals(file, StringComparison.OrdinalIgnoreCase)).ToArray();
                _liveFiles.Clear();
                _liveFiles.Add(file);
                await Task.Run(() =>
                {
                    foreach (var f in old)
                        try { File.Delete(f); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                });
            }
            else if (!_liveFiles.Contains(file, StringComparer.OrdinalIgnoreCase)) _liveFiles.Add(file);
            if (outcome.Replaced > 0)
            {
                LiveSends++;
                return new(true, false, false, null, null);
            }
            // No replacement maps to Busy, to a timeout error, or to the game's first refusal
            // reason, with "no report" when it gave none.
            return outcome.Busy ? new(false, false, true, null, null)
                : outcome.NoAnswer ? new(false, false, false, null, "The game did not answer within 60 seconds.")
                : new(false, false, false, outcome.Refused.FirstOrDefault().reason ?? "no report", null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _status.Text = "Cannot show the art: " + e.Message;
            return new(false, false, false, null, e.Message);
        }
        finally
        {
            // The button comes back only if it was enabled before and the session still runs.
            _reloading = false;
            _reloadArt.IsEnabled = wasEnabled && Running;
        }
    }
    /// <summary>
    /// Runs on a worker thread. The writer fills a uniquely named temp file, which is rewound and
    /// hashed, then renamed to "&lt;sha&gt;.jwassets"; if that name exists already the temp file is
    /// dropped. The finally removes the temp file when the writer or hash throws.
    /// </summary>
    private string WriteLiveFile(Action<Stream> write)
    {
        var directory = Path.Combine(SnapshotDirectory, "HotReload");
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "live-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            string sha;
            // CreateNew with read access lets the same stream be rewound and hashed; the buffer is
            // 1 MiB.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20))
            {
                write(file);
                file.Flush();
                file.Position = 0;
                sha = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
            }
            var final = Path.Combine(directory, sha + ".jwassets");
            // A file with that name is content-addressed, so it is kept and the new copy is
            // discarded.
            if (File.Exists(final)) File.Delete(temporary);
            else File.Move(temporary, final);
            return sha;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    /// <summary>
    /// Refused carries the game's refusal reason and Error a message for the user; Unchanged means
    /// nothing was sent.
    /// </summary>
    internal sealed record LiveArtOutcome(bool Shown, bool Unchanged, bool Busy, string Refused, string Error);
    private delegate bool EnumWindow(nint window, nint data);
    /// <summary>
    /// Win32 user32 imports used to find, size, close, query and reload the embedded game window.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumWindow callback, nint data);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool MoveWindow(nint window, int x, int y, int width, int height, bool repaint);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool PostMessage(nint window, uint message, nint w, nint l);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessageTimeout(nint window, uint message, nint w, nint l, uint flags, uint timeout, out nint result);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetParent(nint window);
    /// <summary>
    /// TryAcceptNativeRestartMessage accepts only packets whose Kind equals this value.
    /// </summary>
    private const long RestartPacketKind = 0x4A57524C; // JWRL
    /// <summary>
    /// Incremented by InvalidateLanguageRestart; a restart request captured under an older
    /// generation no longer counts as current.
    /// </summary>
    private long _sessionGeneration;
    private string _sessionId;
    private string _sessionCampaign;
    private string _sessionName;
    private LanguageRestartRequest _languageRestart;

    /// <summary>
    /// Sequential layout matching the Win32 COPYDATASTRUCT fields: a pointer-sized kind, a byte
    /// count and a data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RestartCopyData
    {
        public nint Kind;
        public int Bytes;
        public nint Data;
    }

    /// <summary>
    /// Captures the session identity when the game asks for a restart, so the later restart can
    /// confirm nothing replaced that session meanwhile.
    /// </summary>
    private sealed record LanguageRestartRequest(
        long Generation, int ProcessId, nint Window, string Language, string Id, string Campaign, string Name);

    private sealed record PlayerChoice(int Id, string Name)
    {
        /// <summary>
        /// The tribe combo displays this text.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed class PlaytestSurface : WinForms.Panel
    {
        private readonly Func<nint, nint, bool> _request;
        public PlaytestSurface(Func<nint, nint, bool> request) => _request = request;
        protected override void WndProc(ref WinForms.Message message)
        {
            // 0x4A is WM_COPYDATA; it is answered by the delegate, with 1 meaning accepted, and
            // never reaches the base handler. Other messages go through unchanged.
            if (message.Msg == 0x4A)
            {
                message.Result = _request(message.WParam, message.LParam) ? new nint(1) : nint.Zero;
                return;
            }
            base.WndProc(ref message);
        }
    }

    /// <summary>
    /// Returns each pack reference, its pack and its bytes; ReloadArtCoreAsync calls it on a worker
    /// thread.
    /// </summary>
    public Func<IReadOnlyList<(AssetPackReference id, CustomAssetPack pack, byte[] bytes)>> CurrentPacks { get; set; }
    /// <summary>
    /// When set, it is invoked on the UI thread to obtain the reading function, which then runs on
    /// the worker in place of CurrentPacks.
    /// </summary>
    public Func<Func<IReadOnlyList<(AssetPackReference id, CustomAssetPack pack, byte[] bytes)>>> CurrentPacksReader { get; set; }

    /// <summary>
    /// Adapts a synchronous snapshot function; the cancellation token is not passed on to it.
    /// </summary>
    public MapPlaytestWindow(string game, Func<string, int, int, CustomCampaignFile.Mission> snapshot,
        int[] tribes, int player = 0, int difficulty = 1, bool qaAutomation = false)
        : this(game, (folder, playerId, level, token) => Task.FromResult(
            snapshot(folder, playerId, level)), tribes, player, difficulty, qaAutomation)
    {}

    /// <summary>
    /// Passing the id of the mission already shown keeps this window's choices for it; null makes
    /// the first capture take the mission's own defaults.
    /// </summary>
    internal void FollowCampaignMissionDefaults(Guid? initialMissionId = null) =>
        (_followCampaignMissionDefaults, _capturedMissionId) = (true, initialMissionId);
    /// <summary>
    /// Indexed by tribe id, so ids 0 to 7 are displayable.
    /// </summary>
    private static readonly string[] PlayerNames = { "Tyrano", "Kanoose", "Romack", "Masai", "Moospell", "Koomba", "Radumba", "Koaka" };
    /// <summary>
    /// Fills the tribe combo and selects the preferred tribe if it is playable, else the first;
    /// returns the selected id, or -1 when no tribe is listed.
    /// </summary>
    private int SetPlayableTribes(int[] tribes, int preferred)
    {
        // Tribe id 0 shows as "1 · Tyrano".
        _tribe.ItemsSource = tribes.Select(t => new PlayerChoice(t, $"{t + 1} · {PlayerNames[t]}")).ToArray();
        _tribe.SelectedItem = _tribe.Items.Cast<PlayerChoice>().FirstOrDefault(p => p.Id == preferred)
            ?? _tribe.Items.Cast<PlayerChoice>().FirstOrDefault();
        return (_tribe.SelectedItem as PlayerChoice)?.Id ?? -1;
    }
    /// <summary>
    /// Only a real selection while the view choice is offered is remembered.
    /// </summary>
    private void View_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_viewAvailable && _view.SelectedIndex >= 0) _lastView = _view.SelectedIndex; }
    /// <summary>
    /// Produces the mission the snapshot will run: asks for the snapshot, copies it, prepares and
    /// saves its map into the folder as "Playable map.jwmap", and fixes the player tribe and
    /// difficulty to values that map supports.
    /// </summary>
    private async Task<CustomCampaignFile.Mission> CapturePlayableMissionAsync(
        string folder, int preferred, int difficulty, CancellationToken token)
    {
        var snapshot = await _snapshot(folder, preferred, difficulty, token);
        token.ThrowIfCancellationRequested();
        // A different mission brings its own player and difficulty; the same mission keeps the
        // choices made in this window.
        if (_followCampaignMissionDefaults && snapshot.Id != _capturedMissionId)
            (preferred, difficulty) = (snapshot.PlayerTribe, snapshot.Difficulty);
        // The editor window may be closed while the snapshot is serialised and written off the UI thread.
        var mission = JsonSerializer.Deserialize<CustomCampaignFile.Mission>(
            JsonSerializer.Serialize(snapshot))!;
        mission.SourcePath = snapshot.SourcePath;
        if (mission.SoundPack != null) mission.SoundPack.SourcePath = snapshot.SoundPack.SourcePath;
        // Applies the difficulty, which may have been replaced by the mission's own default above.
        mission.Difficulty = difficulty;
        // The test campaign holds this mission alone, so a branch to another mission would be refused by Validate.
        mission.NextOnWin = mission.NextOnDefeat = null;
        // Map preparation runs on a worker inside a pack read scope tied to the token, so a cancel
        // ends it with the launch.
        var prepared = await Task.Run(() =>
        {
            using var materials = AssetPackDependencies.BeginReadScope(token);
            return CustomCampaignFile.PrepareMissionMap(mission);
        }, token);
        token.ThrowIfCancellationRequested();
        // The preferred tribe is kept only if it still has a living unit on the prepared map;
        // otherwise the first living tribe is chosen.
        int tribe = SetPlayableTribes(MapPlayability.LivingTribes(prepared.ToMap()).ToArray(), preferred);
        if (tribe < 0) throw new InvalidDataException("Place a living starting unit before testing the map.");
        mission.PlayerTribe = tribe;
        var path = Path.Combine(folder, "Playable map.jwmap");
        await Task.Run(() =>
        {
            using var materials = AssetPackDependencies.BeginReadScope(token);
            prepared.Save(path, false);
        }, token);
        token.ThrowIfCancellationRequested();
        // From here on the mission points at the saved playable map, which StartCoreAsync prepares
        // again and RememberSessionPacks loads.
        mission.SourcePath = path;
        // The snapshot executes a reloaded copy of the map. MapSha256 names the source mission map for
        // distribution, so retaining it here would describe a different local file.
        mission.MapSha256 = "";
        // Shows the difficulty actually used, which differs from the combo when mission defaults
        // were followed.
        _difficulty.SelectedIndex = difficulty;
        // Remembering the id means the next capture of the same mission keeps whatever the user
        // picks in this window.
        if (_followCampaignMissionDefaults) _capturedMissionId = snapshot.Id;
        return mission;
    }
    internal static Func<string, Version> GameVersion166 = NativeFeatureGates.GameVersion;
    /// <summary>
    /// Checks pack and production features against the game version; the highest pack version is 0
    /// when the map lists no packs.
    /// </summary>
    internal static void ValidateProductionCompatibility(CustomMapFile map, Version nativeVersion)
    {
        var read = AssetPackDependencies.ReadPacks(map.Info.AssetPacks);
        NativeFeatureGates.RequirePacks(read.Select(p => p.Item2.Version).DefaultIfEmpty(0).Max(), nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.PackWavSounds,
            Fix164.Gates164 && read.Any(p => NativeFeatureGates.HasWavSounds(p.Item2)), nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.ProductionChoices,
            map.Info.TribeRules?.Any(WorldRules.ProductionExtended) == true, nativeVersion);
    }
    /// <summary>
    /// Passes each feature check the game version and whether the prepared map or mission uses that
    /// feature; when Fix166Events.PlaytestGates is on, the other routine does all checking instead.
    /// </summary>
    internal static void ValidatePlaytestContent(
        CustomMapFile prepared, CustomCampaignFile.Mission mission, Version nativeVersion)
    {
        if (Fix166Events.PlaytestGates)
        {
            ValidatePlaytestContent166(prepared, mission, nativeVersion);
            return;
        }
        int maxPackVersion = AssetPackDependencies.ReadPacks(prepared.Info.AssetPacks)
            .Select(p => p.Item2.Version).DefaultIfEmpty(0).Max();
        // A feature counts as used when the map declares the format version or CustomMapFile
        // reports that its content needs it.
        NativeFeatureGates.Require(NativeFeatureGates.MessageTimes,
            Fix164.Formats164
            && (prepared.Info.Version >= 14
                || CustomMapFile.UsesFormat14(prepared.Info)), nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.CampaignFog,
            Fix164.Formats164 && mission.Fog is not (null or "Player"), nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.DefeatItemEvents,
            prepared.Info.Version >= 13
            || CustomMapFile.UsesFormat13(prepared.Info), nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.CustomUnitEvents,
            prepared.Info.Version >= 12 || CustomMapFile.UsesFormat12(prepared.Info),
            nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.ScriptedEvents,
            prepared.Info.Version >= 11 || CustomMapFile.UsesFormat11(prepared.Info),
            nativeVersion);
        if (Fix164.Gates164)
            foreach (var gate in NativeFeatureGates.MapVersions.Where(g =>
                g.PackVersion is 4 or 5))
                NativeFeatureGates.Require(new(gate.Minimum, gate.Message),
                    prepared.Info.Version >= gate.PackVersion, nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.TribeExtensions,
            prepared.Info.TribeRules?.Any(WorldRules.Extended) == true, nativeVersion);
        foreach (var gate in NativeFeatureGates.OlderAssetPacks.Where(g =>
            g.PackVersion == 5))
            NativeFeatureGates.Require(new(gate.Minimum, gate.Message), maxPackVersion >= gate.PackVersion,
                nativeVersion);
        // Custom rules are used by spell or tribe rules, mission weather events, timer triggers,
        // or weather events with weather 0.
        NativeFeatureGates.Require(NativeFeatureGates.CustomRules,
            prepared.Info.SpellRules?.Count > 0 || prepared.Info.TribeRules?.Count > 0
            || mission.WeatherEvents?.Count > 0 || prepared.Info.Triggers?.Any(t =>
            t.Activation == "Timer" || t.Events.Any(e => e.Kind == "Weather" && e.Weather == 0)) == true,
            nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.TribeExceptions,
            prepared.Info.Version >= 9, nativeVersion);
        ValidateProductionCompatibility(prepared, nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.TimedFogReveal,
            prepared.Info.Triggers?.Any(t => t.Events.Any(
                e => e.Kind == "RevealFog" && e.RevealSeconds > 0)) == true,
            nativeVersion);
        foreach (var gate in NativeFeatureGates.OlderAssetPacks.Where(g =>
            g.PackVersion == 4))
            NativeFeatureGates.Require(new(gate.Minimum, gate.Message), maxPackVersion >= gate.PackVersion, nativeVersion);
    }

    /// <summary>
    /// A call during a start returns that start's task; during close nothing starts. Errors are
    /// shown in the status text and do not fault the task, apart from ones thrown by the stop or
    /// cleanup inside the error handlers.
    /// </summary>
    public Task StartAsync()
    {
        if (_starting) return _launchTask;
        if (_closing) return Task.CompletedTask;
        InvalidateLanguageRestart();
        // Continuations run asynchronously, so callers awaiting the task do not run inside
        // TrySetResult.
        var launch = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _launchTask = launch.Task;
        _ = TrackLaunchAsync(launch);
        return _launchTask;
    }
    private async Task TrackLaunchAsync(TaskCompletionSource<bool> completion)
    {
        try { await StartCoreAsync(); completion.TrySetResult(true); }
        catch (Exception error) { completion.TrySetException(error); }
    }
    /// <summary>
    /// Ends any earlier session, clears leftovers from earlier snapshots, reads the game version,
    /// captures and validates the mission, writes the campaign, launches the game and reports
    /// notes. Any failure or cancel stops the session and retires the new snapshot folder.
    /// </summary>
    private async Task StartCoreAsync()
    {
        if (_starting || _closing) return;
        // Read before the controls are disabled; 0 when no tribe is selected yet.
        int preferred = (_tribe.SelectedItem as PlayerChoice)?.Id ?? 0;
        _starting = true;
        _run.IsEnabled = false; _tribe.IsEnabled = false; _difficulty.IsEnabled = false; _view.IsEnabled = false;
        // The source is disposed when the method ends, after the finally has already cleared
        // _launchCancellation, so Cancel is never called on a disposed source.
        using var cancellation = new CancellationTokenSource();
        try
        {
            _launchCancellation = cancellation;
            var token = cancellation.Token;
            // cancelLaunch is false so that ending the previous session does not cancel this
            // launch.
            try { await StopAsync(cancelLaunch: false); token.ThrowIfCancellationRequested(); _errors.Clear();
            // A previous game that could not be stopped blocks the new start.
            if (_process != null) throw new IOException("The previous playtest is still running. Stop it before starting another snapshot.");
            await PlaytestSnapshotCleanup.RetryDeferredAsync();
            token.ThrowIfCancellationRequested();
            await PlaytestSnapshotCleanup.RetryRetiredProfilesAsync(_game);
            token.ThrowIfCancellationRequested();
            // The version uses the executable's major, minor and build parts; the revision is left
            // out.
            var nativeVersion = new Version(FileVersionInfo.GetVersionInfo(
                Path.Combine(_game, "JurassicWarWin11.exe")).FileMajorPart,
                FileVersionInfo.GetVersionInfo(Path.Combine(_game, "JurassicWarWin11.exe")).FileMinorPart,
                FileVersionInfo.GetVersionInfo(Path.Combine(_game, "JurassicWarWin11.exe")).FileBuildPart);
            // The scope ends when the method returns, after the launch or its failure.
            using var nativeVersionWrittenByNative = NativeFeatureGates.BeginWriteTarget(nativeVersion);
            ValidateSessionCompatibility(nativeVersion);
            bool hdView = _viewAvailable && _view.SelectedIndex == 1;
            // Chosen HD against an older game starts Classic, with a note saying so.
            bool includeFilms = IncludeFilms;
            string filmNotice = null;
            // HD chosen against a game below HdViewNativeVersion gives _sessionHd false and a
            // viewNotice.
            _sessionHd = hdView && nativeVersion >= HdViewNativeVersion;
            string viewNotice = hdView && !_sessionHd
                ? "This game version starts playtests in the Classic view. Use the game's HD | Classic stone below the Esc wheel to switch to HD."
                : null;
            var id = Guid.NewGuid().ToString("N");
            // A unique folder per session; the same id names the game profile "editor-<id>", so
            // each playtest keeps its own saves.
            SnapshotDirectory = Path.Combine(Path.GetTempPath(), "JWStudioPlaytests", id);
            Directory.CreateDirectory(SnapshotDirectory);
            _status.Text = "Preparing your map, artwork and audio…";
            // Stop is enabled before the slow capture, so the user can abort it.
            _stop.IsEnabled = true;
            var mission = await CapturePlayableMissionAsync(SnapshotDirectory, preferred,
                _difficulty.SelectedIndex, token);
            token.ThrowIfCancellationRequested();
            var path = Path.Combine(SnapshotDirectory, "Test.jwcampaign");
            // The playable map is prepared again and checked on a worker; the campaign is saved
            // inside the same read scope.
            await Task.Run(() =>
            {
                using var materials = AssetPackDependencies.BeginReadScope(token);
                var prepared = CustomCampaignFile.PrepareMissionMap(mission);
                token.ThrowIfCancellationRequested();
                ValidatePlaytestContent(prepared, mission, nativeVersion);
                // A film that cannot be linked into the snapshot is skipped with a note unless films are included;
                // an included film is not copied: the test names it at its own path.
                var video = mission.Video;
                if (video != null && !includeFilms && !CustomCampaignFile.TryLinkVideo(video, SnapshotDirectory))
                {
                    mission.Video = null;
                    filmNotice = "The mission film is on another drive, so this test skips it (tick Include films to keep it).";
                }
                // The test campaign holds only this mission.
                new CustomCampaignFile { Name = "Editor playtest", Missions = [mission] }.Save(path, token, keepFilms: false);
            }, token);
            token.ThrowIfCancellationRequested();
            // ??= keeps the drive note; otherwise the version note about films, if any, is used.
            filmNotice ??= NativeFeatureGates.FilmNotice(mission.Video != null, nativeVersion);
            // The panel handle becomes the game's parent, which is where FindChild then looks for
            // its window.
            var start = CreateViewSessionStartInfo(_game, id, path, _surface.Handle.ToInt64(), _qaAutomation,
                EditorLocalization.GameLaunchLanguage(_game, out string languageNotice), _sessionHd);
            AddPlaytestCamera166(start);
            AddEventTrace166(start, nativeVersion, SnapshotDirectory, mission.SourcePath);
            // Session identity is set before launch, since restart requests and their checks
            // compare against it.
            _sessionId = id; _sessionCampaign = path; _sessionName = mission.Name;
            RememberSessionPacks(mission, nativeVersion);
            await StartNativeProcessAsync(start, token);
            Title = (MapFix166.Texts ? "World Studio · Playtest · " : "Map Studio · Playtest · ") + mission.Name;
            EditorLocalization.SetAuthoredSpans(_status, ("Playing snapshot · ", false), (mission.Name, true),
                (" · your source map is preserved.", false),
                (languageNotice == null ? "" : "\n" + languageNotice, false),
                (viewNotice == null ? "" : "\n" + viewNotice, false),
                (filmNotice == null ? "" : "\n" + filmNotice, false));
            return;
            } catch (OperationCanceledException) { await StopAsync(cancelLaunch: false); await RemoveFailedSnapshotAsync(); return; }
            catch (Exception ex) { await StopAsync(cancelLaunch: false); await RemoveFailedSnapshotAsync(); _status.Text = "Cannot start playtest: " + ex.Message; return; }
        } finally
        {
            // Runs after either outcome; controls stay disabled when the window is closing.
            _launchCancellation = null;
            _starting = false;
            // Controls are only restored while the window stays open.
            _run.IsEnabled = !_closing; _tribe.IsEnabled = !_closing; _difficulty.IsEnabled = !_closing;
            _view.IsEnabled = !_closing && _viewAvailable;
        }
    }
    /// <summary>
    /// Once approved it stays approved; concurrent callers share one pending attempt, and a
    /// finished attempt that refused is replaced by a new one.
    /// </summary>
    internal Task<bool> TryApproveCloseAsync()
    {
        if (_closeApproved) return Task.FromResult(true);
        var approval = _closeApprovalTask;
        if (approval is { IsCompleted: false }) return _closeApprovalTask;
        return _closeApprovalTask = ApproveCloseCoreAsync();
    }
    /// <summary>
    /// Marks closing, cancels any launch and waits for it to finish with its errors ignored, then
    /// stops the session; closing is approved only when no process remains afterwards.
    /// </summary>
    private async Task<bool> ApproveCloseCoreAsync()
    {
        _closing = true;
        _run.IsEnabled = false;
        InvalidateLanguageRestart();
        _launchCancellation?.Cancel();
        try
        {
            try { await _launchTask; }
            catch (Exception) { }
            await StopAsync(cancelLaunch: false);
            if (_process != null) return false;
            _closeApproved = true;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception)
        {
            _status.Text = "Cannot close playtest yet: " + error.Message;
            return false;
        }
        finally
        {
            // A refused close gives the window back its controls and lets sessions start again.
            if (!_closeApproved)
            {
                _closing = false;
                _run.IsEnabled = true; _tribe.IsEnabled = true; _difficulty.IsEnabled = true;
                _view.IsEnabled = _viewAvailable;
            }
        }
    }
    /// <summary>
    /// The first close is always cancelled; after approval the close is queued on the dispatcher,
    /// where _closeApproved lets it pass and _closed skips it if the window already closed.
    /// </summary>
    private async void Playtest_Closing(object sender, CancelEventArgs e)
    {
        if (_closeApproved) return;
        e.Cancel = true;
        if (await TryApproveCloseAsync())
            Dispatcher.BeginInvoke(() => { if (!_closed) Close(); });
    }
    /// <summary>
    /// Start info without the view flag; the language comes from the editor setting for this game.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string game, string id, string campaign,
        long parent, bool qaAutomation) => CreateSessionStartInfo(game, id, campaign, parent, qaAutomation,
            EditorLocalization.GameLaunchLanguage(game, out _));
    private static ProcessStartInfo CreateViewSessionStartInfo(string game, string id, string campaign,
        long parent, bool qaAutomation, string language, bool hdView)
    {
        var start = CreateSessionStartInfo(game, id, campaign, parent, qaAutomation, language);
        if (hdView) start.ArgumentList.Add("--hd-view");
        return start;
    }
    /// <summary>
    /// Launches without the shell or a console window; both output streams are redirected and read
    /// by StartNativeProcessAsync. ArgumentList quotes each argument separately.
    /// </summary>
    private static ProcessStartInfo CreateSessionStartInfo(string game, string id, string campaign,
        long parent, bool qaAutomation, string language)
    {
        var start = new ProcessStartInfo(Path.Combine(game, "JurassicWarWin11.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = game, RedirectStandardError = true, RedirectStandardOutput = true
        };
        // The profile name ties the game's saves to this session id; cleanup later removes the
        // profile by the same id.
        foreach (var argument in new[] { "--language", language,
            "--profile", "editor-" + id, "--no-autosave", "--editor-campaign", campaign,
            "--editor-parent", parent.ToString(CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(argument);
        if (qaAutomation) start.ArgumentList.Add("--qa-ui-automation");
        return start;
    }

    /// <summary>
    /// Does nothing while a process is still held. Clears the session identity, queues the folder
    /// for retirement, retries every queued folder and removes the session's profile.
    /// </summary>
    private async Task RemoveFailedSnapshotAsync()
    {
        if (_process != null) return;
        var folder = SnapshotDirectory;
        var session = _sessionId;
        SnapshotDirectory = null;
        _sessionId = null; _sessionCampaign = null; _sessionName = null;
        if (folder != null) _retiredSnapshots.Add(folder);
        await RemoveRetiredSnapshotsAsync();
        if (session != null) await PlaytestSnapshotCleanup.RemoveProfileAsync(_game, session);
    }

    private async Task RemoveRetiredSnapshotsAsync()
    {
        // A folder stays queued when RetireAsync returns false, so the next cleanup tries again.
        foreach (var folder in _retiredSnapshots.ToArray())
            if (await PlaytestSnapshotCleanup.RetireAsync(folder)) _retiredSnapshots.Remove(folder);
    }
    /// <summary>
    /// Each call chains onto the previous stop, so two quick Stop clicks run one after the other
    /// against whatever process is current when each begins.
    /// </summary>
    public Task StopAsync(bool cancelLaunch = true)
    {
        if (cancelLaunch)
        {
            InvalidateLanguageRestart();
            _launchCancellation?.Cancel();
        }
        return _stopTask = StopSessionAfterAsync(_stopTask);
    }
    /// <summary>
    /// Waits for the earlier stop with its errors ignored, closes the game, waits up to 4 seconds,
    /// kills it if needed, then releases the process and snapshot.
    /// </summary>
    private async Task StopSessionAfterAsync(Task previous)
    {
        try { await previous; } catch (Exception) { }
        var process = _process; var window = _gameWindow;
        // During a start that has no process yet the snapshot is left alone, because the start is
        // still writing it and cleans it up itself on failure.
        bool releaseSnapshot = process != null || !_starting;
        if (process != null)
        {
            try
            {
                if (!process.HasExited)
                {
                    // Ask the embedded game window to close, then kill the game after a bounded grace period.
                    if (window != nint.Zero) PostMessage(window, 0x10, nint.Zero, nint.Zero);
                    else process.CloseMainWindow();
                    try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4)); }
                    catch (TimeoutException) { if (!process.HasExited) process.Kill(Fix166Robust.UiFreezes); await process.WaitForExitAsync(); }
                }
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception or IOException)
            {
                // A failure is ignored when the game has exited anyway; otherwise _process is
                // kept, which makes close approval refuse.
                bool exited = false;
                try { exited = process.HasExited; } catch (Exception hasExitedError) when (hasExitedError is InvalidOperationException or Win32Exception or IOException) { }
                if (!exited)
                {
                    _status.Text = "Cannot stop playtest: " + error.Message;
                    return;
                }
            }
            _process = null; _gameWindow = nint.Zero; process.Dispose();
        }
        if (releaseSnapshot) await RemoveFailedSnapshotAsync();
        _stop.IsEnabled = false;
        if (!_closing) _status.Text = "Stopped. Your map remains ready for editing.";
    }

    private void ResizeGame()
    {
        // Fills the panel's client area with the game window; nothing happens before the window is
        // found.
        if (_gameWindow != nint.Zero) MoveWindow(_gameWindow, 0, 0, _surface.ClientSize.Width, _surface.ClientSize.Height, true);
    }
    /// <summary>
    /// Returns the first descendant window of parent owned by the process, or zero; returning false
    /// from the callback ends the enumeration.
    /// </summary>
    private static nint FindChild(nint parent, int pid)
    {
        nint result = nint.Zero;
        EnumChildWindows(parent, (window, _) =>
        {
            GetWindowThreadProcessId(window, out uint childPid);
            if (childPid == pid) { result = window; return false; }
            return true;
        }, nint.Zero);
        return result;
    }
    private static int QueryState(nint window)
    {
        // 0x0002 is SMTO_ABORTIFHUNG; with a 150 ms timeout a hung or absent window yields 0
        // instead of blocking the UI.
        if (SendMessageTimeout(window, 0x805A, nint.Zero, nint.Zero, 0x0002, 150, out var result) == nint.Zero)
            return 0;
        return (int)result.ToInt64();
    }
    internal static int HotReloadWritesSkipped { get; private set; }
    // A content-addressed file that already holds these bytes is not written again.
    internal static bool WriteContentAddressed(string path, byte[] bytes, string sha256)
    {
        try
        {
            if (File.Exists(path))
            {
                using var existing = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                if (existing.Length == bytes.Length && Convert.ToHexString(SHA256.HashData(existing))
                    .Equals(sha256, StringComparison.OrdinalIgnoreCase))
                {
                    HotReloadWritesSkipped++;
                    return false;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (Fix166Robust.SettingsStore)
            {
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { file.Write(bytes); file.Flush(true); }
            }
            else File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return true;
    }
    /// <summary>
    /// How long a report or a pending reload is waited for; 60 seconds by default.
    /// </summary>
    internal TimeSpan HotReloadResultTimeout { get; set; } = TimeSpan.FromSeconds(60);
    internal IReadOnlyList<(string name, string reason)> LastRefusedPacks { get; private set; }
    /// <summary>
    /// Records the game version and, from the saved playable map, each pack id with its lowercased
    /// sha as the one known content. An unreadable map leaves no packs, which keeps Reload art
    /// disabled. Also registers the window for live sends.
    /// </summary>
    private void RememberSessionPacks(CustomCampaignFile.Mission mission, Version native)
    {
        _sessionNative = native;
        try
        {
            // The installed map is the one the game was given, so its packs are what can go hot.
            _sessionPacks = CustomMapFile.Load(mission.SourcePath).Info.AssetPacks
                ?.Select(r => (r.Id, new HashSet<string>(StringComparer.Ordinal) { r.Sha256.ToLowerInvariant() }))
                .ToList() ?? new();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { _sessionPacks = new(); }
        _reloadArt.IsEnabled = (CurrentPacks != null || CurrentPacksReader != null)
            && native >= HotReloadNativeVersion && _sessionPacks.Count > 0;
        RegisterLiveSession();
    }
    internal sealed record HotReloadOutcome(int Replaced, bool Busy, bool NoAnswer,
        IReadOnlyList<(string name, string reason)> Refused);
    internal sealed record HotReloadLine(string Old, string New, bool Ok, string Reason);
    // Parses the game's answer to the last reload request. BUSY means "try again"; null means the
    // answer does not yet cover every requested line.
    internal static (bool busy, List<HotReloadLine> lines)? ParseHotReloadResult(string text, int requested)
    {
        if (text.Length > 0 && text[0] == 0xFEFF) text = text[1..];
        var lines = new List<HotReloadLine>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line == "BUSY") return (true, lines);
            // At most four parts, so a refusal reason keeps its spaces.
            var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 && parts[0].Length == 64 && parts[1].Length == 64
                && parts[0].All(Uri.IsHexDigit) && parts[1].All(Uri.IsHexDigit))
            {
                if (parts[2] == "OK") lines.Add(new(parts[0].ToLowerInvariant(), parts[1].ToLowerInvariant(), true, ""));
                else if (parts[2] == "REFUSED")
                    lines.Add(new(parts[0].ToLowerInvariant(), parts[1].ToLowerInvariant(), false,
                        parts.Length > 3 ? parts[3].Trim() : ""));
            }
        }
        // A request count of 0 still needs one line.
        return lines.Count >= Math.Max(1, requested) ? (false, lines) : null;
    }
    /// <summary>
    /// Polls the report every 100 ms and returns the first full answer or a busy answer; on timeout
    /// it returns the last partial answer, or null if none. Read errors while the game writes are
    /// ignored.
    /// </summary>
    internal static async Task<(bool busy, List<HotReloadLine> lines)?> WaitHotReloadResultAsync(
        string path, int requested, TimeSpan timeout, CancellationToken token = default)
    {
        var until = DateTime.UtcNow + timeout;
        // A partial answer is kept as a fallback while waiting for the full one.
        (bool busy, List<HotReloadLine> lines)? last = null;
        while (true)
        {
            try
            {
                if (File.Exists(path))
                {
                    string text; await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false))) text = await reader.ReadToEndAsync(token);
                    if (ParseHotReloadResult(text, requested) is { } answer) return answer;
                    // A busy answer has already returned above, so only a partial non-busy answer
                    // is kept here.
                    if (ParseHotReloadResult(text, 1) is ({ busy: false } processed))
                        last = processed;
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (DateTime.UtcNow >= until) return last;
            await Task.Delay(100, token);
        }
    }
    /// <summary>
    /// Returns the number of packs the game confirmed, 0 when refused or failed; the button stays
    /// disabled while it runs.
    /// </summary>
    public async Task<int> ReloadArtAsync()
    {
        if (_reloading) return 0;
        if (!Running || SnapshotDirectory == null || _gameWindow == nint.Zero
            || (CurrentPacks == null && CurrentPacksReader == null))
        { _status.Text = "Start a playtest first."; return 0; }
        if (_sessionNative == null || _sessionNative < HotReloadNativeVersion)
        {
            _status.Text = "Reloading art needs game 1.12.135.0 or newer. Run latest edits instead."; return 0;
        }
        _reloading = true;
        bool wasEnabled = _reloadArt.IsEnabled;
        _reloadArt.IsEnabled = false;
        try { return await ReloadArtCoreAsync(); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or JsonException)
        { _status.Text = "Cannot reload the art: " + e.Message; return 0; }
        finally
        {
            _reloading = false;
            _reloadArt.IsEnabled = wasEnabled && Running;
        }
    }
    private async Task<int> ReloadArtCoreAsync()
    {
        // The packs are read on a worker thread.
        var read = CurrentPacksReader?.Invoke() ?? CurrentPacks;
        // The sha sets are copied on the UI thread so the worker never touches _sessionPacks.
        var sessionPacks = _sessionPacks.Select(p => (p.id, shas: p.shas.ToArray())).ToArray();
        var changes = await Task.Run(() =>
        {
            var now = read();
            var found = new List<(Guid id, string sha, byte[] bytes, string name, string[] oldShas)>();
            foreach (var (id, oldShas) in sessionPacks)
            {
                var current = now.FirstOrDefault(p => p.pack.Id == id);
                // A session pack that the editor no longer lists is skipped.
                if (current.pack == null) continue;
                string nowSha = current.id.Sha256.ToLowerInvariant();
                // Skipped only when the single known sha matches; uncertain packs are always
                // resent.
                if (oldShas.Length == 1 && oldShas[0] == nowSha) continue;
                found.Add((id, nowSha, current.bytes, current.id.Name,
                    oldShas.Where(c => c != nowSha).ToArray()));
            }
            return found;
        });
        if (changes.Count == 0)
        {
            // Uncertain packs are never skipped above, so this case with one means that pack was
            // missing from the editor's current packs.
            bool impossible = _sessionPacks.Any(p => p.shas.Count > 1);
            _status.Text = impossible
                ? "The game did not confirm every pack of the last reload. Reload art again after saving, or Run latest edits."
                : "The packs of this test are unchanged. Save your pack changes first.";
            return 0;
        }
        return (await SendPackChangesAsync(changes, false)).Replaced;
    }
    /// <summary>
    /// Writes each changed pack and a request with one line per possible old sha, posts the reload
    /// message with a 30 second timeout, then reads the report or, for older games, the replied
    /// count. Confirmed packs collapse to their new sha; unconfirmed ones grow their set.
    /// </summary>
    private async Task<HotReloadOutcome> SendPackChangesAsync(
        List<(Guid id, string sha, byte[] bytes, string name, string[] oldShas)> changes, bool live)
    {
        var folder = Path.Combine(SnapshotDirectory, "HotReload");
        var request = Path.Combine(SnapshotDirectory, HotReloadRequestName);
        var result = Path.Combine(SnapshotDirectory, HotReloadResultName);
        // Only a game that writes the reload report can be waited for.
        bool report = _sessionNative >= NativeFeatureGates.HotReloadReport;
        var none = Array.Empty<(string, string)>();
        int lines = await Task.Run(() =>
        {
            var builder = new StringBuilder();
            int count = 0;
            Directory.CreateDirectory(folder);
            foreach (var (_, sha, bytes, _, oldShas) in changes)
            {
                var file = Path.Combine(folder, sha + ".jwassets");
                // Streamed live art has null bytes because WriteLiveFile already wrote it.
                if (bytes != null) WriteContentAddressed(file, bytes, sha);
                // A pack with no possible old sha adds no line, so the game is told nothing about
                // it.
                foreach (var old in oldShas) { builder.Append(old).Append(' ').Append(sha).Append(' ').Append(file).Append('\n'); count++; }
            }
            // The result is removed first so its arrival is a new answer.
            if (report && File.Exists(result)) File.Delete(result);
            // Written without a BOM and replacing any earlier request.
            File.WriteAllText(request, builder.ToString(), new UTF8Encoding(false));
            return count;
        });
        var window = _gameWindow;
        // A failed or timed-out send gives uint.MaxValue, the marker for no reply.
        uint answer = await Task.Run(() =>
            SendMessageTimeout(window, 0x805A, 2990, nint.Zero, 0x0002, 30000, out var native) != nint.Zero
                ? (uint)native.ToInt64() : uint.MaxValue);
        LastRefusedPacks = Array.Empty<(string, string)>();
        // A game that writes a report is trusted on its report; the others only on the count they reply.
        if (report)
        {
            var answered = await WaitHotReloadResultAsync(result, lines, HotReloadResultTimeout);
            if (answer == HotReloadBusy || answered is { busy: true })
            { _status.Text = "The game is busy and could not reload the art right now (for example while it loads or saves). Try Reload art again in a moment."; return new(0, true, false, none); }
            if (answered is not { } received)
            { _status.Text = "The game did not report the reload within 60 seconds. The packs stay marked as not reloaded; try again or Run latest edits.";
                return new(0, false, true, none); }
            int replaced = 0; var refused = new List<(string name, string reason)>(); string firstName = null;
            foreach (var change in changes)
            {
                // A pack is confirmed only by an OK line for its new sha coming from one of the
                // shas it may have held.
                var line = received.lines.FirstOrDefault(l => l.Ok && l.New == change.sha && change.oldShas.Contains(l.Old));
                // Marked reloaded only when the game confirmed it.
                var session = _sessionPacks.FindIndex(p => p.id == change.id);
                if (line != null)
                {
                    replaced++; firstName = change.name;
                    if (session >= 0) _sessionPacks[session] = (change.id, new HashSet<string>(StringComparer.Ordinal) { change.sha });
                }
                else
                {
                    // A more specific reason is preferred over "not in this map".
                    var reason = received.lines.Where(l => !l.Ok && l.New == change.sha && change.oldShas.Contains(l.Old))
                        .Select(l => l.Reason).OrderBy(r => r == "not in this map" ? 1 : 0)
                        .FirstOrDefault(r => r.Length > 0);
                    refused.Add((change.name, reason ?? "no report"));
                }
            }
            LastRefusedPacks = refused;
            // A live send that replaced exactly one pack gets the unsaved-art message; every other
            // case reports by count.
            string shown = !live || replaced != 1
                ? replaced switch { 1 => "Reloaded " + firstName + ": the running test shows your latest art.",
                    0 => "The game did not reload the packs.",
                    _ => $"Reloaded {replaced} packs: the running test shows your latest art." }
                : LiveShownStatus(firstName);
            var text = new StringBuilder(shown);
            foreach (var (name, reason) in refused)
                text.Append('\n').Append(string.Format(CultureInfo.InvariantCulture, "Not reloaded: {0} ({1}).", name, reason));
            _status.Text = text.ToString();
            return new(replaced, false, false, refused);
        }
        // Older games reply with a count; the no-reply and busy markers become -1.
        int count = answer == uint.MaxValue || answer == HotReloadBusy ? -1 : (int)answer;
        // A count covering every change confirms all sent shas.
        if (count >= changes.Count)
        {
            // The game confirmed the whole request: these shas are proven.
            foreach (var change in changes)
            {
                int index = _sessionPacks.FindIndex(p => p.id == change.id);
                if (index >= 0) _sessionPacks[index] = (change.id, new() { change.sha });
            }
            // Games below HotReloadArtOnly get an extra line about world rules being applied
            // again.
            _status.Text = (live && count == 1 ? LiveShownStatus(changes[0].name)
                : count == 1 ? "Reloaded " + changes[0].name + ": the running test shows your latest art."
                : $"Reloaded {count} packs: the running test shows your latest art.")
                + (_sessionNative < NativeFeatureGates.HotReloadArtOnly
                    ? "\nThis game also re-applied the map's world rules (game 1.12.138.0 keeps them)." : "");
            return new(count, false, false, none);
        }
        // A partial count does not say which packs were reloaded, so every sent sha stays possible.
        foreach (var change in changes)
        {
            int index = _sessionPacks.FindIndex(p => p.id == change.id);
            if (index >= 0) _sessionPacks[index].shas.Add(change.sha);
        }
        _status.Text = count > 0
            ? string.Format(CultureInfo.InvariantCulture,
                "The game reloaded {0} of {1} packs; this game does not say which. Reload art again to resend the others, or Run latest edits.", count, changes.Count)
            : "The game could not reload the packs (they may change templates or be invalid). Run latest edits instead.";
        // -1 becomes 0 replaced; the busy and no-reply markers set Busy and NoAnswer.
        return new(Math.Max(0, count), answer == HotReloadBusy, answer == uint.MaxValue, none);
    }
    /// <summary>
    /// Starts the game and waits up to 30 seconds, in 100 ms steps, for its child window to answer
    /// QueryState with 3. An early exit throws with the collected standard error; closing ends the
    /// wait and leads to the timeout error.
    /// </summary>
    private async Task StartNativeProcessAsync(ProcessStartInfo start, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        _process = Process.Start(start) ?? throw new IOException("Cannot start the game.");
        // Standard error is capped at about 16000 characters; standard output is read and
        // discarded so its pipe keeps draining.
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_errors) if (_errors.Length < 16000) _errors.AppendLine(e.Data); };
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginErrorReadLine(); _process.BeginOutputReadLine();
        _status.Text = "Starting the native game from your map snapshot…";
        _stop.IsEnabled = true;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        bool loaded = false;
        while (DateTime.UtcNow < deadline && !_closing)
        {
            token.ThrowIfCancellationRequested();
            var childWindowProcess = _process;
            if (childWindowProcess == null || childWindowProcess.HasExited)
                throw new IOException("The game could not start. " + _errors);
            _gameWindow = FindChild(_surface.Handle, _process.Id);
            if (_gameWindow != nint.Zero && QueryState(_gameWindow) == 3) { loaded = true; break; }
            await Task.Delay(100, token);
        }
        token.ThrowIfCancellationRequested();
        if (_gameWindow == nint.Zero || !loaded)
            throw new IOException("The game did not finish loading the map within 30 seconds.");
        // Sized once here; later panel resizes call ResizeGame through Surface_Resize.
        ResizeGame();
    }

    internal (int x, int y)? StartCamera166 { get; set; }
    private void AddPlaytestCamera166(ProcessStartInfo start) => AddPlaytestCamera166(start, _game, StartCamera166);
    /// <summary>
    /// Adds the start camera only when the feature is enabled, a position is set and the installed
    /// game is new enough. Coordinates are clamped: (300, -5) becomes "255,0". Returns whether the
    /// argument was added.
    /// </summary>
    internal static bool AddPlaytestCamera166(ProcessStartInfo start, string game, (int x, int y)? camera)
    {
        if (!Fix166MapFeatures.PlaytestHere || camera is not { } position) return false;
        var version = GameVersion166(game);
        if (version == null || version < Fix166MapFeatures.PlaytestCameraNative) return false;
        start.ArgumentList.Add("--playtest-camera");
        start.ArgumentList.Add(string.Create(CultureInfo.InvariantCulture,
            $"{Math.Clamp(position.x, 0, 255)},{Math.Clamp(position.y, 0, 175)}"));
        return true;
    }

    /// <summary>
    /// Bumping the generation makes any stored or in-flight language restart fail IsRestartCurrent;
    /// Run is re-enabled when a pending restart had disabled it and nothing else holds it.
    /// </summary>
    private void InvalidateLanguageRestart()
    {
        bool restarting = _languageRestart != null;
        _sessionGeneration++;
        _languageRestart = null;
        // Retire stale events from the old native window before a new child can reuse its HWND.
        if (restarting && !_starting && !_closing) _run.IsEnabled = true;
    }
    internal static bool IsKnownRestartLanguage(string language) =>
        EditorLocalization.SupportedLanguages.Contains(language, StringComparer.Ordinal);

    internal static void ValidateSessionCompatibility(Version nativeVersion)
    {
        // Every playtest start checks the basic editor playtest feature against the game version.
        NativeFeatureGates.Require(NativeFeatureGates.EditorPlaytest, true, nativeVersion);
    }

    /// <summary>
    /// Accepts a restart request only while a session runs idle, from the current game window owned
    /// by its process and parented to the panel. The payload is a UTF-16 string of 4 to 128 even
    /// bytes ending in one NUL: a two-letter name plus terminator is 6 bytes.
    /// </summary>
    private bool TryAcceptNativeRestartMessage(nint sender, nint data)
    {
        var process = _process;
        if (_closed || _closing || _starting || _languageRestart != null || !_stopTask.IsCompleted
            || process == null || process.HasExited || sender == nint.Zero || sender != _gameWindow
            || _sessionId == null || _sessionCampaign == null || data == nint.Zero
        ) return false;
        GetWindowThreadProcessId(sender, out uint senderProcess);
        if ((int)senderProcess != process.Id || GetParent(sender) != _surface.Handle) return false;
        var packet = Marshal.PtrToStructure<RestartCopyData>(data);
        if (packet.Kind.ToInt64() != RestartPacketKind || packet.Bytes is < 4 or > 128
            || packet.Bytes % 2 != 0 || packet.Data == nint.Zero) return false;
        // The byte count is halved into characters, the terminator included.
        var value = Marshal.PtrToStringUni(packet.Data, packet.Bytes / 2);
        if (value is not { Length: > 0 } || value[^1] != '\0' || value[..^1].Contains('\0')) return false;
        var language = value[..^1];
        // Only languages the editor supports are accepted.
        if (!IsKnownRestartLanguage(language)) return false;
        // The request only records the language; the restart happens when MonitorSession sees the
        // game process exit.
        _languageRestart = new(_sessionGeneration, process.Id, sender,
            language, _sessionId, _sessionCampaign, _sessionName ?? "");
        _run.IsEnabled = false;
        _status.Text = "Restarting the playtest language… Saved progress remains available from Load.";
        return true;
    }

    private bool IsRestartCurrent(LanguageRestartRequest request) =>
        !_closed && !_closing && request.Generation == _sessionGeneration
        && request.Id == _sessionId && request.Campaign == _sessionCampaign;

    /// <summary>
    /// Acts only once the held process has exited and no start or close runs: a current restart
    /// request starts the restart, otherwise the session is reported as ended.
    /// </summary>
    private void MonitorSession()
    {
        if (_starting || _closing || _process is not { HasExited: true })
            return;
        var request = _languageRestart;
        if (request != null && IsRestartCurrent(request) && _process.Id == request.ProcessId)
        {
            _languageRestart = null;
            // The restart becomes the launch task, so a close waits for it like for a normal
            // start.
            var restart = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _launchTask = restart.Task;
            _ = TrackLanguageRestartAsync(request, restart);
            return;
        }
        _status.Text = "Session ended. Run latest edits to test again.";
        _stop.IsEnabled = false; _gameWindow = nint.Zero;
    }
    private async Task TrackLanguageRestartAsync(
        LanguageRestartRequest request, TaskCompletionSource<bool> completion)
    {
        try { await RestartLanguageSessionAsync(request); completion.TrySetResult(true); }
        catch (Exception error) { completion.TrySetException(error); }
    }
    /// <summary>
    /// Waits for the old process, releases it, then launches again with the same id and campaign,
    /// so the same profile and saves stay available, in the requested language and the same view. A
    /// stale request or a replaced process ends it without action.
    /// </summary>
    private async Task RestartLanguageSessionAsync(LanguageRestartRequest request)
    {
        if (!IsRestartCurrent(request) || _starting || _process is not { HasExited: true } previous || previous.Id != request.ProcessId)
            return;
        _starting = true;
        _run.IsEnabled = false; _tribe.IsEnabled = false; _difficulty.IsEnabled = false; _view.IsEnabled = false;
        using var cancellation = new CancellationTokenSource();
        try
        {
            _launchCancellation = cancellation;
            var token = cancellation.Token;
            try
            {
                await previous.WaitForExitAsync(CancellationToken.None);
                token.ThrowIfCancellationRequested();
                // ReferenceEquals makes sure no stop or start replaced the process during the
                // wait.
                if (!IsRestartCurrent(request) || !ReferenceEquals(_process, previous)) return;
            _process = null; _gameWindow = nint.Zero; previous.Dispose();
                // The snapshot may already be retired, for example by a stop in between.
                if (!File.Exists(request.Campaign))
                    throw new IOException("The playtest snapshot is unavailable.");
                var start = CreateViewSessionStartInfo(_game, request.Id, request.Campaign,
                    _surface.Handle.ToInt64(), _qaAutomation, request.Language, _sessionHd);
                AddPlaytestCamera166(start);
                AddEventTraceForRestart166(start);
                token.ThrowIfCancellationRequested();
                // Checked again right before launch, since a stop could have run meanwhile.
                if (!IsRestartCurrent(request)) return;
                _errors.Clear();
                await StartNativeProcessAsync(start, token);
                EditorLocalization.SetAuthoredSpans(_status,
                    ("Playing snapshot · ", false), (request.Name, true), (" · saved progress is available from Load.", false));
            }
            catch (OperationCanceledException) { await StopAsync(cancelLaunch: false); await RemoveFailedSnapshotAsync(); return; }
            catch (Exception ex) { await StopAsync(cancelLaunch: false); await RemoveFailedSnapshotAsync(); _status.Text = "Cannot start playtest: " + ex.Message; return; }
        }
        finally
        {
            _launchCancellation = null;
            _starting = false;
            _run.IsEnabled = !_closing; _tribe.IsEnabled = !_closing; _difficulty.IsEnabled = !_closing;
            _view.IsEnabled = !_closing && _viewAvailable;
        }
    }

    internal const string TraceHeader = "Event trace (game 1.12.166 or newer)";
    internal const string TraceTip = "What the map's scripted events did in this test, as the game reports it.";
    internal const string FireNowButton = "Fire now";
    internal const string FireNowTip = "Starts the chosen event's actions at the next game tick, as if its condition had just become true (also when it is switched off or already fired). It counts as a firing.";
    internal const string TraceUnavailable = "This game is older than 1.12.166, so it writes no event trace.";
    internal const string FireSent = "Sent to the game: fire event {0}.";
    /// <summary>
    /// _traceOffset counts bytes already read; _tracePending holds the text after the last newline
    /// until its line is complete.
    /// </summary>
    private readonly ObservableCollection<string> _traceLines = new();
    private readonly ComboBox _traceEvents;
    private readonly TextBlock _traceNote;
    private string _tracePath;
    private long _traceOffset;
    private string _tracePending;
    private List<string> _traceNames;
    private Version _traceNative;
    internal IReadOnlyList<string> TraceLines => _traceLines;
    internal string TracePath => _tracePath;

    /// <summary>
    /// Adds an expander with the event list, a Fire now button and a note at the top of the footer,
    /// and polls the trace on each monitor tick. _traceEvents and _traceNote must exist before this
    /// runs.
    /// </summary>
    private void InitializeEventTrace166(Panel footer)
    {
        if (!Fix166Events.EventTrace || !Fix166Events.Formats166) return;
        var content = new DockPanel();
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(bar, Dock.Top);
        content.Children.Add(bar);
        var fire = new Button { Content = FireNowButton, ToolTip = FireNowTip, Padding = new Thickness(8, 2, 8, 2) };
        bar.Children.Add(_traceEvents);
        bar.Children.Add(fire);
        bar.Children.Add(_traceNote);
        var list = new ListBox { ItemsSource = _traceLines, Height = 120 };
        content.Children.Add(list);
        footer.Children.Insert(0, new Expander
        {
            Header = TraceHeader, ToolTip = TraceTip, Content = content, Margin = new Thickness(0, 0, 0, 8)
        });
        fire.Click += (_, _) =>
        {
            // Trigger numbers shown and fired are 1-based: list index 0 fires event 1.
            if (_traceEvents.SelectedIndex >= 0) FireEventNow(_traceEvents.SelectedIndex + 1);
        };
        _monitor.Tick += (_, _) => PollEventTrace();
    }
    /// <summary>
    /// Resets the trace for a new session. An older game gets a note and no trace path; otherwise
    /// the game is told where to write, and the event list is filled with the playable map's
    /// trigger names, empty when that map cannot be read.
    /// </summary>
    private void AddEventTrace166(ProcessStartInfo start, Version native, string snapshotFolder, string playableMap)
    {
        if (!Fix166Events.EventTrace || !Fix166Events.Formats166 || snapshotFolder == null) return;
        _traceNative = native;
        _traceLines.Clear();
        _traceOffset = 0;
        _tracePending = "";
        if (native < Fix166Events.Native166)
        {
            _tracePath = null;
            _traceNote.Text = TraceUnavailable;
            return;
        }
        _tracePath = Path.Combine(snapshotFolder, "event-trace.txt");
        _traceNote.Text = "";
        start.ArgumentList.Add("--event-trace");
        start.ArgumentList.Add(_tracePath);
        try
        {
            _traceNames = playableMap != null && File.Exists(playableMap)
                ? (CustomMapFile.Load(playableMap).Info.Triggers ?? new()).Select(t => t?.Name ?? "").ToList()
                : new List<string>();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        { _traceNames = new List<string>(); }
        _traceEvents.ItemsSource = _traceNames.Select((n, i) => $"{i + 1} · {n}").ToArray();
        _traceEvents.SelectedIndex = _traceNames.Count > 0 ? 0 : -1;
        EditorLocalization.SetPreserveText(_traceEvents, true);
    }
    /// <summary>
    /// A restart keeps the trace path and clears what was shown, reading the file again from its
    /// start.
    /// </summary>
    private void AddEventTraceForRestart166(ProcessStartInfo start)
    {
        if (_tracePath != null && Fix166Events.EventTrace && Fix166Events.Formats166)
        {
            start.ArgumentList.Add("--event-trace");
            start.ArgumentList.Add(_tracePath);
            _traceOffset = 0;
            _tracePending = "";
            _traceLines.Clear();
        }
    }
    /// <summary>
    /// Reads at most 1 MiB of new trace bytes per tick and shows complete lines only: pending "ab"
    /// plus new "c\nde" shows "abc" and keeps "de". A shorter file restarts from zero; the list
    /// keeps its last 2000 lines.
    /// </summary>
    internal void PollEventTrace()
    {
        if (_tracePath == null || !File.Exists(_tracePath)) return;
        try
        {
            using var stream = new FileStream(_tracePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length < _traceOffset)
            {
                _traceOffset = 0;
                _tracePending = "";
                _traceLines.Clear();
            }
            if (stream.Length == _traceOffset) return;
            stream.Position = _traceOffset;
            var buffer = new byte[Math.Min(stream.Length - _traceOffset, 1 << 20)];
            int read = stream.Read(buffer, 0, buffer.Length);
            _traceOffset += read;
            var text = _tracePending + Encoding.UTF8.GetString(buffer, 0, read);
            int end = text.LastIndexOf('\n');
            _tracePending = end >= 0 ? text[(end + 1)..] : text;
            if (end < 0) return;
            foreach (var line in text[..end].Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
            {
                // Lines that DescribeTrace returns null for are not shown.
                var described = Fix166Events.DescribeTrace(line, _traceNames);
                if (described != null) _traceLines.Add(described);
            }
            while (_traceLines.Count > 2000) _traceLines.RemoveAt(0);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Format is the declared version, or the saved format when it is higher and the map has nine
    /// sections. Each map-version or pack-version gate the content reaches throws with that gate's
    /// message when the game is below its minimum.
    /// </summary>
    internal static void ValidatePlaytestContent166(
        CustomMapFile prepared, CustomCampaignFile.Mission mission, Version nativeVersion)
    {
        int maxPackVersion = AssetPackDependencies.ReadPacks(prepared.Info.AssetPacks)
            .Select(p => p.Item2.Version).DefaultIfEmpty(0).Max();
        int format = Math.Max(prepared.Info.Version,
            prepared.Sections.Length == 9 ? prepared.SavedFormat() : prepared.Info.Version);
        // A map playtest's mission names no fog (null), which like "Player" leaves it to the player.
        NativeFeatureGates.Require(NativeFeatureGates.CampaignFog,
            Fix164.Formats164 && mission.Fog is not (null or "Player"), nativeVersion);
        NativeFeatureGates.Require(NativeFeatureGates.CampaignEventsDecide,
            Fix166Events.Formats166 && mission.Objective == "EventsDecide", nativeVersion);
        foreach (var gate in NativeFeatureGates.MapVersions)
            if (format >= gate.PackVersion && nativeVersion < gate.Minimum)
                throw new InvalidDataException(gate.Message);
        ValidateProductionCompatibility(prepared, nativeVersion);
        foreach (var gate in NativeFeatureGates.OlderAssetPacks)
            if (maxPackVersion >= gate.PackVersion && nativeVersion < gate.Minimum)
                throw new InvalidDataException(gate.Message);
    }
    /// <summary>
    /// Appends a fire command to "&lt;trace&gt;.cmd" by writing existing plus new text to a temp
    /// file and moving it over, so the game reads either the old or the new file in full.
    /// </summary>
    internal static void WriteFireCommand(string tracePath, int eventNumber)
    {
        var command = tracePath + ".cmd";
        var temporary = command + ".tmp";
        var existing = File.Exists(command) ? File.ReadAllText(command) : "";
        File.WriteAllText(temporary, existing + Fix166Events.FireCommandLine(eventNumber), new UTF8Encoding(false));
        File.Move(temporary, command, true);
    }
    /// <summary>
    /// Returns false without a trace path or for event numbers below 1; write errors are shown as
    /// the status text.
    /// </summary>
    internal bool FireEventNow(int eventNumber)
    {
        if (_tracePath == null || eventNumber < 1) return false;
        try
        {
            WriteFireCommand(_tracePath, eventNumber);
            _status.Text = string.Format(CultureInfo.InvariantCulture, FireSent, eventNumber);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _status.Text = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Async void handlers; StartAsync and the others report failures through the status text.
    /// </summary>
    private async void RunButton_Click(object sender, RoutedEventArgs e) => await StartAsync();
    private async void ReloadArt_Click(object sender, RoutedEventArgs e) => await ReloadArtAsync();
    private async void Stop_Click(object sender, RoutedEventArgs e) => await StopAsync(true);
    private void Surface_Resize(object sender, EventArgs e) => ResizeGame();
    private async void RunLatestEdits_Click(object sender, RoutedEventArgs e) => await StartAsync();
    private void Monitor_Tick(object sender, EventArgs e) => MonitorSession();
    /// <summary>
    /// Marks the window closed, so it leaves the live list and a queued re-close is skipped, then
    /// stops the timer and disposes the panel.
    /// </summary>
    private void Playtest_Closed(object sender, EventArgs e)
    {
        _closed = true;
        _closing = true;
        _monitor.Stop();
        _surface.Dispose();
    }
}
