/*
 * Builds the campaign editor's form and moves data between the campaign model and its controls.
 * Bind, Refresh and BindMission push the campaign and the selected mission into the controls while
 * the _binding flag is set, so change handlers ignore those writes. Dirty, Commit and CommitFields
 * pull control values back into the model. Mission list edits (Move, AddMaps, ReplaceMap) commit
 * first, stop on a settings error, call Remember before changing anything and MarkDirty
 * afterwards. Save, the co-op size notes and the background map reads share the model, with map
 * manifests cached by full path and file identity.
 */
using JurassicWar.Core;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using Microsoft.Win32;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace JurassicWar.Editor;

internal sealed partial class CustomCampaignWindow : UserControl
{
    /// <summary>
    /// Given a map file, returns a function that produces its thumbnail image, or null when there
    /// is none.
    /// </summary>
    public Func<CustomMapFile, Func<ImageSource?>?>? BackgroundThumbnailFactory { get; set; }

    /// <summary>
    /// Adds a caption TextBlock and then the control, so each caption sits directly above its
    /// input.
    /// </summary>
    private static void Field(Panel panel, string label, Control control)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 10, 0, 5) });
        control.Padding = new Thickness(7);
        panel.Children.Add(control);
    }
    /// <summary>
    /// Creates a toolbar button and appends it to the panel. The tooltip is the supplied help text,
    /// or DefaultButtonTip(label) when none is given.
    /// </summary>
    private void Button(Panel panel, string label, Action action, string? help = null)
    {
        var b = new Button
        {
            Content = label, Padding = new(12, 7, 12, 7), Margin = new(0, 0, 6, 6),
            ToolTip = help ?? DefaultButtonTip(label)
        };
        b.Click += async (_, _) =>
        {
            try
            {
                // Buttons whose label text is in this list first commit the form, and do nothing
                // if CommitAsync returns false; all other buttons run at once. The match is on the
                // exact label, so renaming a button changes whether it commits. The `is` pattern
                // binds tighter than &&, so only listed labels await the commit.
                if (label is "Duplicate" or "Remove" or "Replace map…" or "Replace / repair map…" or "Create / edit sounds…"
                    or "Edit mission map" or "Edit working map…" or "Use map sounds" or "Save & install"
                    or "Copy player food to all" or "Export package…" or "↑" or "↓"
                    && !await CommitAsync()) return;
                // Only dependency read errors are caught and shown in a message box; any other
                // exception escapes the async handler.
                action();
            }
            catch (Exception ex) when (IsDependencyReadError(ex)) { MessageBox.Show(Window.GetWindow(b), ex.Message, "Campaign Studio"); }
        };
        panel.Children.Add(b);
    }
    /// <summary>
    /// Ignored while _binding is set, so programmatic control updates never mark the document
    /// dirty. _binding is raised around Items.Refresh so the list's own change events do not
    /// re-enter this method.
    /// </summary>
    private void Dirty() { if (!_binding) { Remember(); CommitFields(); _binding = true; _missions.Items.Refresh(); _binding = false; MarkDirty(); RefreshCampaignPresentation(); } }
    private void Commit() { CommitWeatherForm(); CommitFields(); }
    /// <summary>
    /// Campaign fields are always written; mission fields only when a mission is selected.
    /// </summary>
    private void CommitFields()
    {
        _campaign.Name = _name.Text.Trim();
        _campaign.Author = _author.Text.Trim();
        _campaign.Description = _description.Text;
        if (_selected is null) return;
        _selected.Name = _title.Text.Trim();
        _selected.Briefing = _briefing.Text;
        _selected.PlayerTribe = _tribe.SelectedIndex;
        _selected.Difficulty = _difficulty.SelectedIndex;
        CommitObjective();
        CommitMissionResources();
        CommitFog164();
        CommitBranching166();
    }
    private void ApplyCampaignTribeNames(CustomMapFile map)
    {
        // With the feature off, both combo boxes keep whatever items they already had.
        if (!Fix166Events.TribeNames) return;
        // Numbered 1 to 8, as the checks' messages and the thumbnail's start markers number them.
        var master = Enumerable.Range(0, 8).Select(i => $"Tribe {i + 1}: {map.Info.TribeName(i)}").ToArray();
        // The target list names each slot like the player list: no file maps a target slot to
        // another tribe's greeting roster.
        var greeting = Enumerable.Range(0, 8).Select(t => $"Tribe {t + 1}: {map.Info.TribeName(t)}").ToArray();
        // The caller's _binding value is saved and restored in finally, so a nested call during
        // binding keeps the flag set. The flag is raised here so that replacing ItemsSource does
        // not count as a user edit.
        var selected = _binding;
        _binding = true;
        try
        {
            // Items are replaced only when a label changed, for example after tribe 3 is renamed.
            // Replacing ItemsSource resets the selection, so the index is saved and restored.
            if (_tribe.ItemsSource is not string[] current || !current.SequenceEqual(master))
            {
                var i = _tribe.SelectedIndex;
                _tribe.ItemsSource = master;
                _tribe.SelectedIndex = i;
            }
            if (_targetTribe.ItemsSource is not string[] now || !now.SequenceEqual(greeting))
            {
                var i = _targetTribe.SelectedIndex;
                _targetTribe.ItemsSource = greeting;
                _targetTribe.SelectedIndex = i;
            }
        }
        finally { _binding = selected; }
    }
    /// <summary>The briefing/description summary with its chooser-paging finding in game order.</summary>
    private string BriefingPreview166()
    {
        _description.ToolTip = DescriptionChooserTip;
        // Splits the combined description and briefing chooser text into pages. A false exact flag
        // adds the approximate-paging note below the counts line.
        var (pages, exact) = Fix166Events.BriefingPages(Fix166Events.ChooserText(_description.Text, _briefing.Text), 556, 193);
        var sb = new StringBuilder()
            .Append(_title.Text).Append('\n').Append(EditorLocalization.Translate(string.Format(
                CultureInfo.InvariantCulture, BriefingCountFormat,
                _briefing.Text.Length, _description.Text.Length))).Append('\n');
        if (!exact) sb.Append(EditorLocalization.Translate(BriefingApproximate)).Append('\n');
        // Each page gets its own header showing its number and the total. Three pages produce
        // headers numbered 1 to 3, each with a total of 3.
        for (var i = 0; i < pages.Count; i++)
            sb.Append('\n').Append(EditorLocalization.Translate(string.Format(
                CultureInfo.InvariantCulture, BriefingPageFormat, i + 1, pages.Count))).Append('\n').Append(string.Join("\n", pages[i]));
        return sb.ToString();
    }

    /// <summary>The one problem list: campaign validation problems on top, then the selected mission's
    /// settings problem, then per-mission findings in game order.</summary>
    private CampaignIssue[] CheckCampaign166()
    {
        var evaluation = CaptureEvaluation();
        // Keeps only missions whose guide finding is non-empty and maps each back to the campaign
        // mission with the same Id. First throws if the Id is not found.
        var issues = EvaluateGuide(evaluation, CancellationToken.None).Missions.Where(m => m.Issue.Length > 0).Select(m =>
            new CampaignIssue(_campaign.Missions.First(x => x.Id == m.Mission.Id), m.Issue)).ToList();
        if (evaluation.SettingsError.Length > 0) issues.Insert(0, new(_selected!, evaluation.SettingsError));
        // Each error is inserted at index 0. The validation error is inserted last, so the final
        // order is validation, then settings, then per-mission findings.
        try { evaluation.Campaign.Validate(); } catch (InvalidDataException ex) { issues.Insert(0, new(null, ex.Message)); }
        // Each mission's DependencyError becomes its first listed message, or is cleared to "".
        // The validation entry has no mission, so it is never stored on one.
        foreach (var mission in _campaign.Missions)
            mission.DependencyError = issues.FirstOrDefault(i => i.Mission == mission)?.Message ?? "";
        return issues.ToArray();
    }

    #region Co-op end confirmation (game 1.12.172)

    /// <summary>The campaign's co-op size findings: the film notes first, then the picture note,
    /// then the bundle line.</summary>
    internal List<string> CoopNotes172(CustomCampaignFile campaign, string campaignFolder)
    {
        // With co-op limits off, the result is an empty list.
        if (!Fix172Editor.CoopLimits) return [];
        // A budget of -1 is passed on when bundle accounting is off; pictures, films and the
        // bundle line all receive it.
        var budget = Fix173EdData.CoopBundle
            ? CoopLimits172.CampaignBundleBase(campaign, MissionMapInfo172) : -1L;
        var pictures = CoopLimits172.Pictures(campaign, MissionMapInfo172, mission =>
        {
            // Pictures are searched in the campaign folder first, then in folders derived from the
            // mission map's directory. A bad source path is ignored and leaves only the campaign
            // folder.
            var folders = new List<string> { campaignFolder };
            try
            {
                if (!string.IsNullOrEmpty(mission.SourcePath))
                    folders.AddRange(Fix167Data.PictureFolders(
                        Path.GetDirectoryName(Path.GetFullPath(mission.SourcePath))!));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
            return folders;
        }, budget);
        // Films get the budget left after pictures, so pictures are charged first.
        var films = CoopLimits172.Films(campaign, CoopLimits172.BundleAfterPictures(budget, pictures));
        var notes = CoopLimits172.FilmNotes(films);
        var pictureNote = CoopLimits172.PictureNote(pictures);
        if (pictureNote.Length > 0) notes.Add(pictureNote);
        var bundleNote = CoopLimits172.BundleLine(budget, films, pictures);
        if (bundleNote is { Length: > 0 }) notes.Add(bundleNote);
        return notes;
    }
    /// <summary>One mission's map manifest by source path: the guide's loaded map when present,
    /// read from disk otherwise.</summary>
    private CustomMapFile.Manifest? MissionMapInfo172(CustomCampaignFile.Mission mission)
    {
        if (string.IsNullOrEmpty(mission.SourcePath)) return null;
        var path = Path.GetFullPath(mission.SourcePath);
        // A map the guide has already loaded, keyed by full path, is preferred over reading the
        // file. A missing file gives null, and any load exception propagates to the caller.
        if (_guideSourceMaps.TryGetValue(path, out var source)) return source.Map.Info;
        return !File.Exists(path) ? null : CustomMapFile.Load(path).Info;
    }
    /// <summary>Adds each player film's co-op size line beneath its video panel report.</summary>
    private void AddCoopFilmLines172()
    {
        // Returns early when the feature is off or neither the mission nor the campaign has a
        // film.
        if (!Fix172Editor.CoopLimits || (_selected?.Video is null && _campaign.EndVideo is null)) return;
        var films = CoopLimits172.Films(_campaign);
        if (_selected is not null)
        {
            var line = CoopLimits172.FilmPanelLine(films, _selected.Video);
            // Appends to the panel's current text, so the panel report must already be written.
            if (line is { Length: > 0 })
                _missionVideoInfo.Text += "\n" + line;
        }
        var endLine = CoopLimits172.FilmPanelLine(films, _campaign.EndVideo);
        if (endLine is { Length: > 0 })
            _endVideoInfo.Text += "\n" + endLine;
    }
    /// <summary>The co-op notes the last campaign panel rendering carried.</summary>
    internal List<string> LastCoopNotes172 { get; private set; } = [];

    /// <summary>The two player-film panel reports as shown, mission then campaign.</summary>
    internal (string Mission, string EndVideo) VideoInfoText172 => (_missionVideoInfo.Text, _endVideoInfo.Text);

    #endregion
    /// <summary>
    /// Resets the editor for a newly loaded campaign and clears _dirty along with the per-mission
    /// caches. Because _selected is cleared first, Refresh selects the first mission.
    /// </summary>
    private void Bind()
    {
        _weatherBoundMission = null;
        _binding = true; _name.Text = _campaign.Name; _author.Text = _campaign.Author; _description.Text = _campaign.Description;
        _selected = null; _binding = false; _dirty = false;
        _campaignIssues.ItemsSource = null; _campaignIssues.Visibility = Visibility.Collapsed;
        _missionThumbs.Clear(); _cardRequests.Clear(); _cardChecks.Clear(); Refresh();
        Title = "Campaign Studio" + (_path == null ? "" : " · " + Path.GetFileName(_path));
    }
    private void Refresh()
    {
        // Drops objective drafts belonging to missions that are no longer in the campaign.
        foreach (var draft in _objectiveDrafts.Keys.Where(m => !_campaign.Missions.Contains(m)).ToArray())
            _objectiveDrafts.Remove(draft);
        _binding = true;
        // Assigning null first forces the list to rebind even though the collection instance is
        // the same.
        _missions.ItemsSource = null; _missions.ItemsSource = _campaign.Missions;
        // Keeps the current selection, or falls back to the first mission; an empty campaign
        // leaves nothing selected.
        _missions.SelectedItem = _selected ?? _campaign.Missions.FirstOrDefault();
        _selected = _missions.SelectedItem as CustomCampaignFile.Mission;
        _binding = false; BindMission();
    }
    /// <summary>
    /// The exception types reported to the user as read failures. Callers show these in a message
    /// box and let any other type propagate.
    /// </summary>
    private static bool IsDependencyReadError(Exception ex) => ex is IOException or InvalidDataException or JsonException
        or ArgumentException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException or OverflowException;
    private void BindMission()
    {
        var selected = _binding; _binding = true;
        try
        {
            _details.IsEnabled = _selected != null;
            _title.Text = _selected?.Name ?? "";
            _briefing.Text = _selected?.Briefing ?? "";
            // With no mission selected, the map field shows a prompt instead of a path.
            _map.Text = _selected?.SourcePath ?? "Add a map to start your first mission.";
            _tribe.SelectedIndex = _selected?.PlayerTribe ?? 0;
            _difficulty.SelectedIndex = _selected?.Difficulty ?? 1;
            BindObjective();
            BindMissionResources();
            BindWeatherEvents();
            BindFog164();
            BindBranching166();
        }
        finally { _binding = selected; }
        // These run after _binding is restored, outside the binding guard.
        RefreshDependency();
        RefreshCampaignPresentation();
    }
    private void Move(int direction)
    {
        // A move is refused while any mission setting is invalid.
        Commit(); if (MissionSettingsError.Length > 0) return;
        var index = _selected == null ? -1 : _campaign.Missions.IndexOf(_selected);
        // Out-of-range moves are ignored. For example, with 3 missions, moving index 2 by +1 gives
        // 3, which is not below Count 3.
        if (index < 0 || index + direction < 0 || index + direction >= _campaign.Missions.Count) return;
        Remember();
        // The order is captured before the move so RebaseBranches can remap branch references to
        // the new positions.
        var previousOrder = MissionOrder167();
        _campaign.Missions.RemoveAt(index); _campaign.Missions.Insert(index + direction, _selected!);
        _campaign.RebaseBranches(previousOrder);
        Refresh(); MarkDirty();
    }

    private string? PickMap()
    {
        var dialog = new OpenFileDialog { Filter = "Jurassic War map|*.jwmap" };
        return dialog.ShowDialog(Host) == true ? dialog.FileName : null;
    }
    private async void Add()
    {
        var dialog = new OpenFileDialog { Filter = "Jurassic War maps|*.jwmap", Multiselect = true };
        if (dialog.ShowDialog(Host) != true) return;
        try { await AddMapsAsync(dialog.FileNames); }
        catch (Exception ex) when (IsDependencyReadError(ex))
        { MessageBox.Show(Host, ex.Message, "Cannot add maps"); }
    }
    internal void AddMaps(string[] paths)
    {
        if (paths.Length == 0) return;
        // Checked before any map is read. For example, 30 existing missions plus 3 new paths gives
        // 33 and throws.
        if (_campaign.Missions.Count + paths.Length > 32) throw new InvalidDataException("A campaign supports up to 32 missions.");
        ValidateIncomingMapBatch(paths);
        // All maps are loaded before the campaign changes, so a failed load leaves the campaign
        // untouched. The player tribe is the first living tribe, or the default value when no
        // tribe is living.
        var added = paths.Select(path =>
        {
            var map = CustomMapFile.Load(path);
            var living = MapPlayability.LivingTribes(map.ToMap());
            return new CustomCampaignFile.Mission
            {
                Name = map.Info.Name, SourcePath = Path.GetFullPath(path),
                PlayerTribe = living.FirstOrDefault(), TargetTribe = DefaultTargetTribe(living)
            };
        }).ToArray();
        Commit();
        if (MissionSettingsError.Length > 0) throw new InvalidDataException(MissionSettingsError);
        // The first added mission becomes the selection.
        Remember(); _campaign.Missions.AddRange(added); _selected = added[0]; Refresh(); MarkDirty();
    }
    private async void Replace()
    {
        if (_selected == null) return;
        var path = PickMap();
        if (path == null) return;
        try { await ReplaceMapAsync(path); }
        catch (Exception ex) when (IsDependencyReadError(ex))
        { MessageBox.Show(Host, ex.Message, "Cannot replace map"); }
    }
    internal void ReplaceMap(string path)
    {
        if (_selected == null) return;
        ValidateNotAnotherWorkingMap(_selected, path);
        // The map is loaded only to prove it can be read; the result is discarded. The stored hash
        // and dependency error are cleared so the new map is checked again.
        CustomMapFile.Load(path); Commit();
        if (MissionSettingsError.Length > 0) throw new InvalidDataException(MissionSettingsError);
        Remember();
        _selected.SourcePath = Path.GetFullPath(path); _selected.MapSha256 = "";
        _selected.DependencyError = ""; BindMission(); MarkDirty();
    }
    public void Open()
    {
        var dialog = new OpenFileDialog { Filter = "Jurassic War campaign|*.jwcampaign" };
        if (dialog.ShowDialog(Host) == true) OpenPath(dialog.FileName);
    }
    public async void New() => await NewAsync();

    public async void OpenPath(string path)
    {
        try { await OpenPathAsync(path); }
        catch (Exception ex) when (IsDependencyReadError(ex))
        { MessageBox.Show(Host, ex.Message, "Cannot open campaign"); }
    }

    /// <summary>
    /// Returns false on a draft error, a cancelled dialog or a failed write, and true only after a
    /// successful save.
    /// </summary>
    public bool Save(bool saveAs)
    {
        Commit();
        if (CampaignDraftError.Length > 0)
        {
            MessageBox.Show(Host, CampaignDraftError, "Mission settings"); return false;
        }
        Commit(); FollowMovedDocumentFolder();
        var path = _path;
        if (saveAs || path == null)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Jurassic War campaign|*.jwcampaign", DefaultExt = ".jwcampaign",
                FileName = _path == null ? "My campaign.jwcampaign" : Path.GetFileName(_path)
            };
            if (dialog.ShowDialog(Host) != true) return false;
            path = dialog.FileName;
        }
        // When RenewsIdentities returns true, each old mission Id maps to a fresh Guid. The new
        // Ids are applied before writing, so the saved file carries them.
        var renewed = RenewsIdentities(saveAs, path)
            ? _campaign.Missions.ToDictionary(m => m.Id, _ => Guid.NewGuid()) : null;
        if (renewed != null) foreach (var mission in _campaign.Missions) mission.Id = renewed[mission.Id];
        try
        {
            _campaign.SourceDirectory = CampaignFolder166;
            var written = _campaign.Save(path, CancellationToken.None, ExpectedCampaignManifest(path));
            _lastSaveMissingPictures167 = _campaign.MissingPictures;
            // History Ids are renewed only after the write succeeds.
            if (renewed != null) RenewHistoryIdentities(renewed);
            RememberWrittenCampaign(written);
            DocumentSaved?.Invoke(path);
            // Path, dirty flag and identity state change only after a successful write.
            _path = path; RememberDocumentFolder(); _dirty = false; _renewIdentities = false; _identityOwner = null;
            Refresh(); Title = "Campaign Studio · " + Path.GetFileName(path);
            RememberSavedState(); ReportMissingPictures167();
            return true;
        }
        catch (Exception ex)
        {
            // Restores the original Ids by finding the old key whose new value matches. It then
            // selects the first mission with a dependency error so the user sees the cause.
            if (renewed != null)
                foreach (var mission in _campaign.Missions) mission.Id = renewed.First(p => p.Value == mission.Id).Key;
            var broken = _campaign.Missions.FirstOrDefault(m => m.DependencyError.Length > 0);
            if (broken != null) _missions.SelectedItem = broken;
            RefreshDependency();
            MessageBox.Show(Host, ex.Message, "Campaign not saved"); return false;
        }
    }

    /// <summary>
    /// Runs on the thread pool and waits on _dependencyRead before touching the cache. The cache is
    /// reused only when the file identity still matches, and a file is re-read whenever it changed.
    /// The identity is checked before and after loading, so a file replaced mid-read is rejected
    /// instead of cached.
    /// </summary>
    private async Task<Dependency?> ReadDependencyAsync(string source, CancellationToken token)
        => await Task.Run(async () =>
        {
            await _dependencyRead.WaitAsync(token);
            try
            {
                var path = Path.GetFullPath(source);
                token.ThrowIfCancellationRequested();
                if (!File.Exists(path))
                    throw new FileNotFoundException("Map is missing. Replace or repair it.", path);
                var identity = ContentFileIdentity.Read(path);
                if (_dependencyMaps.TryGetValue(path, out var cached) && cached.Identity == identity)
                    return cached;
                var loaded = CustomMapFile.Load(path);
                // Do not promote a manifest from a different identity after concurrent replacement.
                if (identity != ContentFileIdentity.Read(path))
                    throw new IOException("Map changed while it was being read. Refresh or select the mission again.");
                token.ThrowIfCancellationRequested();
                var value = new Dependency(path, identity, loaded);
                // The whole cache is cleared once it holds 64 entries, instead of evicting single
                // entries.
                if (_dependencyMaps.Count >= 64) _dependencyMaps.Clear();
                _dependencyMaps[path] = value;
                // _dependencyLoads counts actual disk loads; cache hits are not counted.
                Interlocked.Increment(ref _dependencyLoads);
                return value;
            }
            finally { _dependencyRead.Release(); }
        }, token);

    /// <summary>
    /// Starts as a completed task, so awaiting it before any refresh returns immediately.
    /// </summary>
    internal Task DependencyRefreshTask { get; private set; } = Task.CompletedTask;
}
