/*
 * Saves, opens, recovers and resets campaigns in the campaign studio, and also binds the mission
 * branching and briefing-picture controls and builds each mission's guide preview. SaveAsync picks
 * a destination, commits edits and takes an evaluation snapshot. It writes that snapshot on a
 * worker thread, then copies the written identities and paths back into the live campaign only if
 * no edits arrived meanwhile. NewAsync, OpenPathAsync and RecoverPathAsync first ask about unsaved
 * changes through ConfirmAsync. Each background job is bracketed by StartCampaignWork and
 * EndCampaignWork, and its result is dropped once _campaignWork points at another token source or
 * the evaluation key has moved. EvaluateMission166 hashes and caches decoded maps and previews,
 * and it derives the metadata, geometry and edit-state identities.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ContextMenu = System.Windows.Controls.ContextMenu;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Editor;

internal sealed partial class CustomCampaignWindow : UserControl
{
    /// <summary>
    /// Returns true only when the file was written and the live campaign still matches what was
    /// written. Every early exit returns false and leaves the edits in memory.
    /// </summary>
    internal async Task<bool> SaveAsync(bool saveAs, CancellationToken cancellationToken = default)
    {
        if (_campaignSaveActive)
        {
            _campaignStatus.Text = "A campaign save is already finishing. Your current edits remain available; save again when it completes.";
            return false;
        }
        FollowMovedDocumentFolder();
        var path = _path;
        if (saveAs || path is null)
        {
            // An untitled campaign is offered a default name, and a saved one is offered its
            // current file name.
            var name = _path is null ? "My campaign.jwcampaign" : Path.GetFileName(_path);
            // When a FileDestination hook is set it replaces the dialog, and a null answer from it
            // counts as a cancel.
            var destination = FileDestination;
            if (destination is not null)
            {
                path = destination("campaign", name);
                if (path is null) return false;
            }
            else
            {
                var d = new SaveFileDialog
                {
                    Filter = "Jurassic War campaign|*.jwcampaign",
                    DefaultExt = ".jwcampaign",
                    FileName = name
                };
                if (d.ShowDialog(Host) != true) return false;
                path = d.FileName;
            }
        }
        try
        {
            // The destination is checked before anything is committed, so a rejected path starts
            // no work and only turns the status orange.
            CustomCampaignFile.ValidateSaveDestination(path);
        }
        catch (InvalidDataException ex)
        {
            _campaignStatus.Text = "Campaign not saved: " + ex.Message;
            _campaignStatus.Foreground = Brushes.Orange;
            return false;
        }
        if (!await CommitAsync(cancellationToken)) return false;
        // CommitAsync awaited, so another save may have started in the meantime; the flag is
        // checked again before taking it.
        if (_campaignSaveActive)
        {
            _campaignStatus.Text = "A campaign save is already finishing. Save again when it completes.";
            return false;
        }
        if (CampaignDraftError.Length > 0)
        {
            _ = MessageBox.Show(Host, CampaignDraftError, "Mission settings", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }
        // These values are taken before the write so that later comparisons can tell whether the
        // document, the opened file bytes or the edits changed while the save ran.
        var evaluated = CaptureEvaluation();
        var sourceBindings = evaluated.Campaign.Snapshot();
        var expected = ExpectedCampaignManifest(path);
        var openedEdition = _campaignFileBytes;
        var writtenState = SavedStateKey();
        _campaignSaveActive = true;
        CancellationTokenSource cancellation = StartCampaignWork(cancellationToken);
        _campaignStatus.Text = "Saving campaign…";
        // When identities are renewed, every mission gets a fresh Guid. The old-to-new map is
        // reused after the write to rename history entries.
        var renewed = RenewsIdentities(saveAs, path)
            ? evaluated.Campaign.Missions.ToDictionary(item => item.Id, _ => Guid.NewGuid())
            : null;
        if (renewed is not null)
            foreach (var mission in evaluated.Campaign.Missions)
                mission.Id = renewed[mission.Id];
        try
        {
            // Asset paths resolve from the folder of the file currently open, which is still the
            // old one during a Save As.
            evaluated.Campaign.SourceDirectory = CampaignFolder166;
            var written = await Task.Run(() => evaluated.Campaign.Save(path!, cancellation.Token, expected), cancellation.Token);
            _lastSaveMissingPictures167 = evaluated.Campaign.MissingPictures;
            // The written edition is recorded whenever the target is the open file and no other
            // open replaced its bytes, even if the checks below then return false. This keeps the
            // on-disk state tracked.
            if (SameFile(_path, path) && ReferenceEquals(_campaignFileBytes, openedEdition))
            {
                RememberWrittenCampaign(written);
                _savedState = writtenState;
                if (evaluated.Key != EvaluationKey()) RefreshSavedState();
            }
            // A newer job or a cancel owns the outcome now, so this save stops without touching
            // the live campaign.
            if (!ReferenceEquals(_campaignWork, cancellation) || cancellation.Token.IsCancellationRequested) return false;
            // Edits made during the write mean only the snapshot reached disk, so the document
            // stays dirty.
            if (evaluated.Key != EvaluationKey())
            {
                _campaignStatus.Text = "Saved the earlier snapshot; current edits are still unsaved.";
                return false;
            }
            RebaseSavedHistory(sourceBindings, evaluated.Campaign);
            if (renewed is not null) RenewHistoryIdentities(renewed);
            _campaign.Version = evaluated.Campaign.Version;
            // Pairs live and saved missions by index, so it relies on the snapshot holding the
            // same missions in the same order as _campaign.
            for (var i = 0; i < _campaign.Missions.Count; i++)
            {
                var current = _campaign.Missions[i];
                var saved = evaluated.Campaign.Missions[i];
                current.Id = saved.Id;
                current.Map = saved.Map;
                current.MapSha256 = saved.MapSha256;
                current.SourcePath = saved.SourcePath;
                current.TargetIdentity = saved.TargetIdentity;
                current.SecondTargetIdentity = saved.SecondTargetIdentity;
                // The saved copy's sound pack is dereferenced whenever the live mission has one.
                if (current.SoundPack is not null) current.SoundPack.SourcePath = saved.SoundPack!.SourcePath;
                KeepFilmSource(current.Video, saved.Video);
            }
            KeepFilmSource(_campaign.EndVideo, evaluated.Campaign.EndVideo);
            // From here the document counts as saved at the new path; the identity renewal request
            // and its owner are cleared.
            _path = path; RememberWrittenCampaign(written); RememberDocumentFolder(); _dirty = false;
            _renewIdentities = false; _identityOwner = null; DocumentSaved?.Invoke(path); Refresh();
            Title = "Campaign Studio · " + Path.GetFileName(path);
            RememberSavedState();
            ReportMissingPictures167();
            return true;
        }
        catch (OperationCanceledException)
        {
            // The status text is only written while this job is still current, so a newer job's
            // message is not overwritten.
            if (ReferenceEquals(_campaignWork, cancellation)) _campaignStatus.Text = "Campaign save canceled.";
            return false;
        }
        catch (Exception ex) when (IsDependencyReadError(ex))
        {
            if (ReferenceEquals(_campaignWork, cancellation))
            {
                _campaignStatus.Text = "Campaign not saved: " + ex.Message;
                _campaignStatus.Foreground = Brushes.Orange;
            }
            return false;
        }
        finally
        {
            // Runs on every exit, including exceptions this method does not catch, so a failed
            // write never leaves saving blocked.
            _campaignSaveActive = false;
            EndCampaignWork(cancellation);
        }
    }

    /// <summary>
    /// Stops the campaign, weather and dependency jobs, so a pending result finds its token
    /// cancelled or its work replaced.
    /// </summary>
    internal void CancelCampaignWork()
    {
        _campaignWork?.Cancel();
        _weatherWork?.Cancel();
        CancelDependencyWork();
    }

    /// <summary>
    /// Returns true when the caller may discard the current document. That holds with no changes,
    /// on No, or on Yes followed by a successful save. Cancel, a failed save or an already
    /// cancelled token return false.
    /// </summary>
    internal async Task<bool> ConfirmAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested) return false;
        if (!HasChanges) return true;
        var choice = MessageBox.Show(Host, "Save changes to this campaign?", "Campaign Studio",
            MessageBoxButton.YesNoCancel, MessageBoxImage.None);
        return choice == MessageBoxResult.No ||
               (choice == MessageBoxResult.Yes && await SaveAsync(false, cancellationToken));
    }

    internal async Task<bool> NewAsync(CancellationToken cancellationToken = default)
    {
        if (!await ConfirmAsync(cancellationToken)) return false;
        // Cancels pending jobs before the document is replaced, so none of them can apply results
        // to the new untitled campaign.
        CancelCampaignWork();
        ReleaseCampaignRecoverySources();
        _campaign = Untitled(); _objectiveDrafts.Clear(); _path = null; _campaignFileBytes = null;
        // Clearing _savedState and both history stacks makes the new campaign start with no undo
        // and no saved baseline.
        _undo.Clear(); _redo.Clear(); _renewIdentities = false; _identityOwner = null; _savedState = null; Bind();
        return true;
    }

    internal async Task<bool> OpenPathAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!await ConfirmAsync(cancellationToken)) return false;
        // Fields are committed before the key is taken, so typing during the load changes the key
        // and discards the opened file.
        CommitFields();
        var key = EvaluationKey();
        CancellationTokenSource cancellation = StartCampaignWork(cancellationToken);
        _campaignStatus.Text = "Opening campaign...";
        try
        {
            (CustomCampaignFile Campaign, byte[] File) loaded = await Task.Run(() =>
            {
                // The file is opened with read sharing only for reading its manifest bytes. The
                // campaign itself is then loaded from the path by CustomCampaignFile.Load.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var manifest = ReadCampaignManifest(stream);
                return (CustomCampaignFile.Load(path, true, cancellation.Token), manifest);
            }, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // A stale job or newer edits leave the current document untouched and report no open.
            if (!ReferenceEquals(_campaignWork, cancellation) || key != EvaluationKey()) return false;
            // Recovery sources of the outgoing campaign are released before the swap, and those of
            // the new one are retained after it.
            ReleaseCampaignRecoverySources();
            _campaign = loaded.Campaign;
            _campaignFileBytes = loaded.File;
            RetainCampaignRecoverySources();
            _objectiveDrafts.Clear();
            // The full path is stored, so later SameFile and folder checks do not depend on the
            // working directory.
            _path = Path.GetFullPath(path);
            RememberDocumentFolder();
            _undo.Clear(); _redo.Clear(); _renewIdentities = false; _identityOwner = null;
            Bind();
            DocumentSaved?.Invoke(_path);
            RememberSavedState();
            return true;
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_campaignWork, cancellation)) _campaignStatus.Text = "Opening campaign canceled.";
            return false;
        }
        finally { EndCampaignWork(cancellation); }
    }

    /// <summary>
    /// Loads a recovery document and pins only those of its source files that still exist on disk.
    /// The pin is disposed when this method returns, after ApplyRecovery or after a stale result is
    /// dropped.
    /// </summary>
    internal async Task<bool> RecoverPathAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!await ConfirmAsync(cancellationToken)) return false;
        CommitFields();
        var key = EvaluationKey();
        CancellationTokenSource cancellation = StartCampaignWork(cancellationToken);
        try
        {
            var result = await Task.Run(() =>
            {
                var recovery = CampaignRecoveryFile.Load(path);
                var pin = RecoveryAssetStore.PinSources(RecoverySources(recovery.Document).Where(File.Exists));
                return (recovery, pin);
            }, cancellation.Token);
            using var pin = result.pin;
            var recovery = result.recovery;
            cancellation.Token.ThrowIfCancellationRequested();
            // Same staleness rule as opening: a replaced job or changed edits discard the
            // recovery.
            if (!ReferenceEquals(_campaignWork, cancellation) || key != EvaluationKey()) return false;
            ApplyRecovery(recovery);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally { EndCampaignWork(cancellation); }
    }

    /// <summary>
    /// Null while the campaign is untitled or its path is empty; otherwise the folder holding the
    /// campaign file.
    /// </summary>
    internal string? CampaignFolder166 => _path is { Length: > 0 } path
        ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;

    /// <summary>
    /// Adds the win and defeat branch lists, the carry-food box and the picture chooser when
    /// Formats166 is on. Every change to them marks the document dirty.
    /// </summary>
    private void InitializeBranching166(Panel host)
    {
        if (!Fix166Events.Formats166) return;
        Field(host, NextOnWinCaption, _nextOnWin);
        Field(host, NextOnDefeatCaption, _nextOnDefeat);
        host.Children.Add(_carryFood);
        var picture = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), ToolTip = BriefingPictureTip };
        host.Children.Add(new TextBlock { Text = BriefingPictureCaption, Margin = new Thickness(0, 8, 0, 2) });
        host.Children.Add(picture);
        var choose = new Button { Content = ChoosePictureButton, Padding = new Thickness(8, 3, 8, 3) };
        var clear = new Button { Content = NoBriefingPicture, Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 0, 0) };
        picture.Children.Add(_pictureLabel); picture.Children.Add(choose); picture.Children.Add(clear);
        _nextOnWin.SelectionChanged += (_, _) => Dirty(); _nextOnDefeat.SelectionChanged += (_, _) => Dirty();
        _carryFood.Checked += (_, _) => Dirty(); _carryFood.Unchecked += (_, _) => Dirty();
        choose.Click += (_, _) =>
        {
            var window = Window.GetWindow(this);
            if (window is null) return;
            // ImportPicture166 yields a hash when a picture was imported; otherwise the current
            // picture is kept and nothing is marked dirty.
            if (MainWindow.ImportPicture166(window, CampaignFolder166) is { } sha) { _pictureHash = sha; ShowPicture(); Dirty(); }
        };
        clear.Click += (_, _) => { _pictureHash = null; ShowPicture(); Dirty(); };
    }

    /// <summary>
    /// Shows only the first eight characters of the hash, so a stored hash must be at least that
    /// long.
    /// </summary>
    private void ShowPicture() => _pictureLabel.Text = _pictureHash is null ? NoBriefingPicture
        : string.Format(CultureInfo.InvariantCulture, BriefingPictureChosen, _pictureHash[..8]);

    private void CommitBranching166()
    {
        // Nothing is written while no mission is selected or the win list has no selection, as
        // during rebinding.
        if (!Fix166Events.Formats166 || _selected is null || _nextOnWin.SelectedIndex < 0) return;
        // Win list index 0 means next in list (null), index 1 means campaign end (0), and index
        // k+1 means mission k. For example, index 4 stores 3, the third mission.
        _selected.NextOnWin = _nextOnWin.SelectedIndex == 0 ? null : _nextOnWin.SelectedIndex - 1;
        // Defeat list index 0 means retry (null), and index k stores mission k directly.
        _selected.NextOnDefeat = _nextOnDefeat.SelectedIndex > 0 ? _nextOnDefeat.SelectedIndex : null;
        _selected.CarryFood = _carryFood.IsChecked == true;
        _selected.Picture = _pictureHash;
    }

    private void BindBranching166()
    {
        if (!Fix166Events.Formats166) return;
        // Mission labels are 1-based, for example "1 · Forest", which matches the stored branch
        // numbers.
        var names = _campaign.Missions.Select((m, i) => $"{i + 1} · {m.Name}").ToArray();
        _nextOnWin.ItemsSource = new[] { NextInList, CampaignEnd }.Concat(names).ToArray();
        _nextOnDefeat.ItemsSource = new[] { RetryMission }.Concat(names).ToArray();
        EditorLocalization.SetPreserveText(_nextOnWin, false);
        // Inverts the commit mapping: NextOnWin 3 selects index 4. The clamp keeps a number left
        // over from a deleted mission inside the list.
        _nextOnWin.SelectedIndex = _selected?.NextOnWin is { } win ? Math.Clamp(win + 1, 0, names.Length + 1) : 0;
        // A missing or zero defeat target selects retry; larger values are clamped to the last
        // mission.
        _nextOnDefeat.SelectedIndex = _selected?.NextOnDefeat is { } defeat and > 0
            ? Math.Clamp(defeat, 0, names.Length) : 0;
        _carryFood.IsChecked = _selected?.CarryFood ?? false;
        _pictureHash = _selected?.Picture;
        ShowPicture();
    }

    // The mission's settings as its guide identity reads them. Map and MapSha256 are left out, and
    // so are the film's paths (its hashes stay), so re-packaging on save, which keeps the film
    // beside the campaign, does not change the identity.
    private static string MissionIdentityText(CustomCampaignFile.Mission mission)
    {
        // Property names match the serialized keys, which is why nameof can remove them from the
        // node.
        var metadata = JsonSerializer.SerializeToNode(mission)!.AsObject();
        metadata.Remove(nameof(CustomCampaignFile.Mission.Map));
        metadata.Remove(nameof(CustomCampaignFile.Mission.MapSha256));
        if (metadata[nameof(CustomCampaignFile.Mission.Video)] is JsonObject film) { film.Remove(nameof(CustomCampaignFile.CampaignVideo.SourcePath)); film.Remove(nameof(CustomCampaignFile.CampaignVideo.ClassicSourcePath)); }
        return metadata.ToJsonString();
    }

    private CampaignGuideMission EvaluateMission166(CustomCampaignFile.Mission mission, CampaignEvaluation input)
    {
        // Fails early with a repairable message when the map is gone, before any hashing or
        // decoding.
        var path = Path.GetFullPath(mission.SourcePath);
        var file = new FileInfo(path);
        if (!file.Exists) throw new InvalidDataException("Map is missing. Replace or repair it.");
        var missionMetadata = MissionIdentityText(mission);
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes and is checked before the whole file is
        // read for hashing.
        if (file.Length > 8L * 1024 * 1024)
            throw new InvalidDataException("Map archive exceeds the game's 8 MiB limit.");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        // A packaged map is named by its recorded hash; if its contents no longer hash to that
        // name, it counts as damaged.
        if (Path.GetFileNameWithoutExtension(path).Equals(mission.MapSha256, StringComparison.OrdinalIgnoreCase)
            && !sha.Equals(mission.MapSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Packaged map changed. Replace the damaged dependency.");
        CustomMapFile sourceMap;
        // Decoded maps are reused per full path only while the content hash matches. At 64 entries
        // the whole cache is cleared rather than trimmed.
        if (_guideSourceMaps.TryGetValue(path, out var cached) && cached.Item1 == sha)
            sourceMap = cached.Item2;
        else
        {
            sourceMap = CustomMapFile.Load(path);
            _ = Interlocked.Increment(ref GuideMapDecodes);
            // The decoder's own hash must equal the one just computed; otherwise the file changed
            // between the two reads.
            if (!string.Equals(sourceMap.LoadedSourceSha256, sha, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Map changed while it was being read. Check the campaign again.");
            if (_guideSourceMaps.Count >= 64) _guideSourceMaps.Clear();
            _guideSourceMaps[path] = (sha, sourceMap);
        }
        // Dependencies are the map's asset packs, its restore packs and the mission's sound pack,
        // in that order; all of them feed the fingerprint below.
        var resources = (sourceMap.Info.AssetPacks ?? []).Concat(CustomCampaignFile.ResourceRestorePacks(sourceMap))
            .Concat(mission.SoundPack is null ? Array.Empty<AssetPackReference>() : new[] { mission.SoundPack }).ToList();
        var picture = MissingPicturesNote167(mission, sourceMap, CampaignFolder166);
        var objectiveForm = input.ObjectiveForms.GetValueOrDefault(mission.Id);
        // The preview key joins every input the preview depends on, and the picture note only when
        // one exists. A hit returns the cached preview, rebound to the current mission object.
        var previewKey = "166\n" + path + "\n" + missionMetadata + "\n" + mission.MapSha256 + "\n" +
            AssetPackDependencies.StateFingerprint(resources) + "\n" + sha + "\n" +
            JsonSerializer.Serialize(objectiveForm) +
            (picture.Length > 0 ? "\n" + picture : "");
        if (_guideMapCache.TryGetValue(previewKey, out var cachedPreview)) return cachedPreview.Item4 with { Mission = mission };
        var restored = CustomCampaignFile.PrepareMissionMap(mission, sourceMap);
        var pwar = restored.ToMap();
        var valid = MapIntegrityValidator.Validate(pwar).ErrorCount == 0;
        var ready = MapPlayability.LivingTribes(pwar).Contains(mission.PlayerTribe);
        var playable = "";
        // Saving stays allowed unless an objective check or the detailed validation below fails.
        var save = true;
        try
        {
            // A problem already recorded for the objective form is rethrown, so it takes the same
            // path as the validators' errors.
            if (input.ObjectiveProblems.GetValueOrDefault(mission.Id) is { Length: > 0 } saved)
                throw new InvalidDataException(saved);
            CampaignObjectives.Validate(mission); CampaignObjectives.ValidateMap(mission, restored);
            CampaignObjectives.ValidateStart(mission, restored);
        }
        catch (InvalidDataException ex) { save = false; playable = ex.Message; }
        var detail = "";
        if (valid)
        {
            // The detailed validation runs only when the structural check passed, and its message
            // is kept for later.
            try { restored.Validate(); } catch (InvalidDataException ex) { detail = ex.Message; }
        }
        // The metadata identity hashes the mission settings, each restored section and the map
        // info.
        using var metadataHash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        metadataHash.AppendData(Encoding.UTF8.GetBytes(missionMetadata));
        foreach (var section in restored.Sections) metadataHash.AppendData(section);
        var metadataInfo = JsonSerializer.SerializeToNode(restored.Info)!.AsObject();
        // These info fields are dropped so that timestamps, the section list, version, rules and
        // editor data do not alter the identity.
        foreach (var observed in new[] { "ModifiedUtc", "CreatedUtc", "Sections", "Version", "Rules", "Editor" })
            metadataInfo.Remove(observed);
        metadataHash.AppendData(Encoding.UTF8.GetBytes(metadataInfo.ToJsonString()));
        var metadataIdentity = Convert.ToHexString(metadataHash.GetHashAndReset());
        using var geometryHash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Sections are hashed in this fixed order, so reordering them changes every geometry
        // identity. The layout is the map's ground: terrain, background and movement map.
        foreach (var geometry in new[] { pwar.BI, pwar.BG, pwar.MO })
            geometryHash.AppendData(geometry);
        var geometryIdentity = Convert.ToHexString(geometryHash.GetHashAndReset());
        using var laterSetupHash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The placed units, wildlife and buildings.
        laterSetupHash.AppendData(pwar.OB);
        // Starting food, sound, weather, difficulty and the map's rules, packs and triggers also
        // count as later setup.
        laterSetupHash.AppendData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            mission.StartingFood, mission.SoundPack, mission.WeatherEvents, mission.Difficulty,
            restored.Info.SpellRules, restored.Info.TribeRules, restored.Info.AssetPacks, restored.Info.Triggers
        })));
        var editStateIdentity = Convert.ToHexString(laterSetupHash.GetHashAndReset());
        // Only one message is shown. Structural errors win over a missing living start, which wins
        // over objective problems; the detailed validation message appears, and blocks saving,
        // only when nothing else was reported.
        if (!valid) playable = "Map has structural errors.";
        else if (!ready) playable = "Choose a player tribe with a living start.";
        else if (playable.Length == 0 && detail.Length > 0) { playable = detail; save = false; }
        var preview = new CampaignGuideMission(mission, metadataIdentity, valid, ready, save, playable,
            geometryIdentity, editStateIdentity, restored.Info.Id, false, string.Join('\n', new[] { MissionNotes(mission, restored), picture }.Where(item => item.Length > 0)));
        // More than 96 cached previews clears the whole cache.
        if (_guideMapCache.Count > 96) _guideMapCache.Clear();
        _guideMapCache[previewKey] = (file.LastWriteTimeUtc.Ticks, file.Length, missionMetadata, preview);
        return preview;
    }

    internal static string MissionNotes(CustomCampaignFile.Mission mission, CustomMapFile map)
    {
        var notes = new List<string>();
        try
        {
            // Tribe objectives pass their target tribe; others pass -2.
            var active = mission.Objective == "EliminateEnemies";
            var target = CampaignObjectives.HasTribe(mission.Objective) ? mission.TargetTribe : -2;
            notes.AddRange(Fix166Events.Lint(map, mission.PlayerTribe, target, active, true));
            // EventsDecide warns when no trigger holds a Win (Declare victory) action. With
            // Formats166 off it always warns.
            if (mission.Objective == "EventsDecide" &&
                (map.Info.Triggers is not { } boxes ||
                 !boxes.Any(box => Fix166Events.Formats166 && box?.Events?.Any(e => e?.Kind == "Win") == true)))
                notes.Add(EventsDecideNoWin);
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException) { }
        // Returns an empty string when there are no notes.
        return string.Join('\n', notes);
    }
}
