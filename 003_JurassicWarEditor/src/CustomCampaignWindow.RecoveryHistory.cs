/*
 * Keeps the editor's undo and redo history of captured State snapshots, crash-recovery snapshots,
 * the saved-state key used for dirty tracking, and per-mission working map copies. An edit calls
 * Remember or RememberWeatherCommit to push a capture onto _undo and clear _redo. Undo and Redo
 * swap the current capture with the top history entry, and Restore rebuilds _campaign from the
 * entry's JSON before RefreshSavedState decides between clean and dirty. After a save,
 * RebaseSavedHistory and RenewHistoryIdentities rewrite the stored entries so they point at the
 * saved paths and identities. ApplyRecovery replaces the document outright, clears both stacks and
 * flags identities for renewal on the next save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Render;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using SkiaSharp;
using Binding = System.Windows.Data.Binding;

namespace JurassicWar.Editor;

internal sealed partial class CustomCampaignWindow : UserControl
{
    /// <summary>
    /// Pairs missions by position through Zip, which stops at the shorter list, and keys each pair
    /// by the pre-save mission's Id, so duplicate Ids make ToDictionary throw. In each history
    /// entry, a mission is repointed only while its recorded source and hash still match the
    /// pre-save mission.
    /// </summary>
    private void RebaseSavedHistory(CustomCampaignFile before, CustomCampaignFile after)
    {
        Dictionary<Guid, (CustomCampaignFile.Mission From, CustomCampaignFile.Mission To)> saved =
            before.Missions.Zip(after.Missions, static (source, target) => (source, target)).ToDictionary(static p => p.source.Id);
        State Rebase(State state)
        {
            // The arrays are copied so the entry's own arrays are never written. The
            // with-expression below then builds a new State from the copies.
            string[] sources = state.Sources.ToArray();
            string[] soundSources = state.SoundSources.ToArray();
            string[] hashes = state.RebasedMapHashes.ToArray();
            for (int m = 0; m < state.Identities.Length; m++)
                if (saved.TryGetValue(state.Identities[m], out var kept))
                {
                    // A hash set by an earlier rebase takes precedence over the captured MapHashes
                    // entry. An entry rebased once therefore still matches when a second save
                    // moves the same map again.
                    if (string.Equals(sources[m], kept.From.SourcePath, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(hashes[m] ?? state.MapHashes[m], kept.From.MapSha256, StringComparison.OrdinalIgnoreCase))
                    { sources[m] = kept.To.SourcePath; hashes[m] = kept.To.MapSha256; }
                    // The sound source moves only when both the old and new mission have a sound
                    // pack and the entry's recorded hash and path both equal the old pack's
                    // values.
                    if (kept.From.SoundPack is { } was && kept.To.SoundPack is { } now
                        && string.Equals(state.SoundHashes[m], was.Sha256, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(soundSources[m], was.SourcePath, StringComparison.OrdinalIgnoreCase))
                        soundSources[m] = now.SourcePath;
                }
            return state with { Sources = sources, SoundSources = soundSources, RebasedMapHashes = hashes };
        }
        // Both stacks are rewritten so that either Undo or Redo lands on paths that exist after
        // the save.
        for (int i = 0; i < _undo.Count; i++) _undo[i] = Rebase(_undo[i]);
        for (int i = 0; i < _redo.Count; i++) _redo[i] = Rebase(_redo[i]);
    }

    /// <summary>
    /// Each identity that appears as a key in the map is replaced by its mapped value, and
    /// identities not found stay as they are. The same lookup is handed to Local167 for the
    /// weather, food and objective drafts, and objective keys are kept unchanged.
    /// </summary>
    private void RenewHistoryIdentities(Dictionary<Guid, Guid> renewed)
    {
        Guid Original(Guid id) => renewed.TryGetValue(id, out var original) ? original : id;
        State Local(State state) => state with
        {
            Identities = state.Identities.Select(Original).ToArray(),
            Weather = state.Weather is null ? null : Local167(state.Weather, Original),
            Food = state.Food is null ? null : Local167(state.Food, Original),
            Objectives = state.Objectives.ToDictionary(p => p.Key, p => Local167(p.Value, Original)),
        };
        for (int i = 0; i < _undo.Count; i++) _undo[i] = Local(_undo[i]);
        for (int i = 0; i < _redo.Count; i++) _redo[i] = Local(_redo[i]);
        // The weather-bound mission follows the same mapping so it keeps matching a mission
        // identity in the rewritten history.
        if (_weatherBoundMission is { } bound && renewed.TryGetValue(bound, out var rebound)) _weatherBoundMission = rebound;
    }

    /// <summary>
    /// FollowMovedDocumentFolder and CommitFields run first so pending field edits are part of the
    /// result. The committed draft and the current food and objective form texts are serialized
    /// together, so two calls return equal strings only when all three are equal.
    /// </summary>
    public string RecoveryFingerprint()
    {
        FollowMovedDocumentFolder();
        CommitFields();
        return System.Text.Json.JsonSerializer.Serialize(new { Draft = Capture(), Food = CaptureFoodDraft(), Objective = CaptureObjectiveDraft() });
    }

    public void SaveRecovery(string path) => CaptureRecoverySnapshot().Save(path);

    /// <summary>
    /// The Document is deserialized from the committed JSON, which gives the snapshot its own
    /// object graph apart from _campaign. OriginalPath is null for an untitled document.
    /// </summary>
    public CampaignRecoveryFile CaptureRecoverySnapshot()
    {
        FollowMovedDocumentFolder();
        CommitFields();
        State committed = Capture();
        CampaignRecoveryFile recovery = new()
        {
            Document = JsonSerializer.Deserialize<CustomCampaignFile>(committed.Json)!,
            Sources = committed.Sources,
            SoundSources = committed.SoundSources,
            Selected = committed.Selected,
            SelectedWeather = committed.SelectedWeather,
            OriginalPath = _path,
            WeatherDraft = committed.Weather,
            FoodDraft = CaptureFoodDraft(),
            ObjectiveDraft = CaptureObjectiveDraft(),
            ObjectiveDrafts = committed.Objectives,
        };
        return recovery;
    }

    /// <summary>
    /// Only exceptions accepted by IsDependencyReadError are reported here. Any other failure
    /// leaves this async void method unhandled.
    /// </summary>
    public async void RecoverPath(string path)
    {
        try { await RecoverPathAsync(path); }
        catch (Exception ex) when (IsDependencyReadError(ex)) { MessageBox.Show(Host, ex.Message, "Cannot recover campaign"); }
    }

    /// <summary>
    /// Releasing runs while _campaign still refers to the old document, and retaining runs after
    /// the swap. _path and _campaignFileBytes are cleared, so the recovered document is untitled
    /// and no earlier file bytes are expected on save.
    /// </summary>
    private void ApplyRecovery(CampaignRecoveryFile recovered)
    {
        ReleaseCampaignRecoverySources();
        _campaign = recovered.Document;
        _objectiveDrafts.Clear();
        _path = null;
        _campaignFileBytes = null;
        // History entries describe the previous document, so both stacks are dropped.
        _undo.Clear(); _redo.Clear();
        RetainCampaignRecoverySources();
        // Attach objective form state to each new deserialized Mission instance by index.
        foreach (KeyValuePair<int, CampaignRecoveryFile.ObjectiveForm> pair in recovered.ObjectiveDrafts)
            _objectiveDrafts[_campaign.Missions[pair.Key]] = pair.Value;
        Bind();
        // A Selected value of -1 leaves the selection that Bind chose.
        if (recovered.Selected >= 0) _missions.SelectedIndex = recovered.Selected;
        RestoreWeatherSelection(recovered.SelectedWeather);
        RestoreDrafts(recovered.WeatherDraft, recovered.FoodDraft, recovered.ObjectiveDraft);
        // Together with _identityOwner, this makes RenewsIdentities keep identities only when the
        // document is saved back to its original path. A null owner means every save renews them.
        _renewIdentities = true;
        _identityOwner = recovered.OriginalPath;
        // With no saved key, RefreshSavedState cannot report the document as clean until it is
        // saved again.
        _savedState = null;
        MarkDirty();
    }

    internal void RenewIdentitiesOnNextSave()
    {
        // Launch-only recovery may not know the on-disk owner (old snapshot,
        // or the record said the draft was Untitled): any save under another
        // name is then Save As and renews the copied identities.
        _renewIdentities = true; _identityOwner = null;
    }

    // Renew outright: an untitled first save, any Save As creating a new campaign file,
    // or recovery whose on-disk counterpart is unknown. Old exported/imported identities
    // must not be inherited through launch recovery or a rename, or a second campaign
    // could match the records and bindings of the first.
    private bool RenewsIdentities(bool saveAs, string path) =>
        (saveAs && _path is not null && !SameFile(_path, path)) ||
        (_renewIdentities && !SameFile(_identityOwner, path));


    /// <summary>
    /// Selection and the selected weather are cleared so that changing the selection alone never
    /// counts as an edit. A food draft is also dropped when it does not override, or when all eight
    /// texts parse to the stored StartingFood values.
    /// </summary>
    private string SavedStateKey()
    {
        State state = Capture() with { Selected = -1, SelectedWeather = null };
        if (state.Food is { Override: false }) state = state with { Food = null };
        else if (state.Food is { Override: true, Balances: { Length: 8 } } draft && _selected?.StartingFood is { Length: 8 } stored &&
                 draft.Balances.Select((text, i) => uint.TryParse(text, out uint value) && value == stored[i]).All(static same => same))
            state = state with { Food = null };
        return JsonSerializer.Serialize(state);
    }

    private void RememberSavedState() => _savedState = SavedStateKey();
    /// <summary>
    /// Both draft captures return null when no mission is selected, and RestoreDrafts likewise does
    /// nothing in that case.
    /// </summary>
    private CampaignRecoveryFile.FoodForm? CaptureFoodDraft() => _selected is null ? null : new() { Override = _overrideFood.IsChecked == true, Balances = _foodBalances.Select(b => b.Text).ToArray() };
    private CampaignRecoveryFile.ObjectiveForm? CaptureObjectiveDraft() => _selected is null ? null : new() { Seconds = _seconds.Text, Food = _foodTarget.Text };
    /// <summary>
    /// food.Balances must hold at least eight entries, because one entry is read for each of the
    /// eight balance fields.
    /// </summary>
    private void RestoreDrafts(CampaignRecoveryFile.WeatherForm? weather, CampaignRecoveryFile.FoodForm? food, CampaignRecoveryFile.ObjectiveForm? objective)
    {
        if (_selected is null) return;
        // _binding is raised while the fields are filled and set back to its prior value even if a
        // setter throws.
        bool was = _binding; _binding = true;
        try
        {
            if (food is not null)
            {
                _overrideFood.IsChecked = food.Override;
                for (int i = 0; i < 8; i++) _foodBalances[i].Text = food.Balances[i];
            }
            if (objective is not null) { _seconds.Text = objective.Seconds; _foodTarget.Text = objective.Food; }
        }
        finally { _binding = was; }
        // Resources are committed only after _binding is restored, and the weather draft is
        // applied last.
        CommitMissionResources();
        RestoreWeatherDraft(weather);
    }
    /// <summary>
    /// The history holds at most 100 entries. For example, the 101st push removes index 0, the
    /// oldest state. Any new edit invalidates the redo stack.
    /// </summary>
    private void Remember()
    {
        _undo.Add(Capture());
        if (_undo.Count > 100) _undo.RemoveAt(0);
        _redo.Clear();
    }

    /// <summary>
    /// The same 100-entry cap and redo clearing apply here as in Remember.
    /// </summary>
    private void RememberWeatherCommit()
    {
        // In-progress weather edits commit before this, and their text fields are part of the
        // ordinary state rather than an editor preset draft.
        _undo.Add(Capture() with { Weather = null });
        if (_undo.Count > 100) _undo.RemoveAt(0);
        _redo.Clear();
    }

    private void MarkDirty()
    {
        RetainCampaignRecoverySources();
        _dirty = true;
        // For example, an untitled document shows "Campaign Studio · Untitled *".
        Title = "Campaign Studio · " + (_path is null ? "Untitled" : Path.GetFileName(_path)) + " *";
        StatusChanged?.Invoke(_campaign.Name, true); RefreshCampaignPresentation();
    }

    private void Restore(State state)
    {
        // The mission objects are new, so objective drafts, which are keyed by mission instance,
        // must be reattached. Their keys are mission indexes and must be in range.
        _campaign = JsonSerializer.Deserialize<CustomCampaignFile>(state.Json)!;
        _objectiveDrafts.Clear();
        foreach (KeyValuePair<int, CampaignRecoveryFile.ObjectiveForm> pair in state.Objectives)
            _objectiveDrafts[_campaign.Missions[pair.Key]] = WorldRules.Copy(pair.Value);
        for (int i = 0; i < _campaign.Missions.Count; i++)
        {
            // Sources, Identities and RebasedMapHashes must have at least one entry per mission.
            // The identities are those a renewing save gave the history (RenewHistoryIdentities).
            // A rebased hash also repoints Map to "Maps/<hash>.jwmap".
            _campaign.Missions[i].SourcePath = state.Sources[i];
            _campaign.Missions[i].Id = state.Identities[i];
            if (state.RebasedMapHashes[i] is { } rebased)
            { _campaign.Missions[i].MapSha256 = rebased; _campaign.Missions[i].Map = "Maps/" + rebased + ".jwmap"; }
        }
        // This loop follows the length of SoundSources, and missions without a sound pack are
        // skipped.
        for (int i = 0; i < state.SoundSources.Length; i++)
            if (_campaign.Missions[i].SoundPack is { } pack) pack.SourcePath = state.SoundSources[i];
        Bind();
        // Unlike ApplyRecovery, the stored selection is bounds-checked before use.
        if (state.Selected >= 0 && state.Selected < _campaign.Missions.Count) _missions.SelectedIndex = state.Selected;
        RestoreWeatherSelection(state.SelectedWeather);
        // Only the weather and food drafts come from history. The objective form draft is not
        // restored from history.
        RestoreDrafts(state.Weather, state.Food, null);
        RefreshSavedState();
    }

    /// <summary>
    /// The document is clean only when a saved key exists, the document has a path, and the current
    /// key equals that saved key. For example, undoing back to the saved state clears the asterisk.
    /// </summary>
    private void RefreshSavedState()
    {
        if (_savedState is not null && _path is not null && SavedStateKey() == _savedState)
        {
            RetainCampaignRecoverySources();
            _dirty = false; Title = "Campaign Studio · " + Path.GetFileName(_path);
            StatusChanged?.Invoke(_campaign.Name, false); RefreshCampaignPresentation();
        }
        else MarkDirty();
    }

    /// <summary>
    /// The current state is pushed onto _redo before restoring, so Redo can return to it. These
    /// pushes are not capped at 100.
    /// </summary>
    public void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Add(Capture());
        State state = _undo[^1]; _undo.RemoveAt(_undo.Count - 1); Restore(state);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Add(Capture());
        State state = _redo[^1]; _redo.RemoveAt(_redo.Count - 1); Restore(state);
    }

    /// <summary>
    /// Previous dependency work is cancelled before new work starts. The revision is passed to the
    /// refresh so its result can be checked against later changes.
    /// </summary>
    public void RefreshDependency()
    {
        FollowMovedDocumentFolder();
        StatusChanged?.Invoke(_campaign.Name, _dirty);
        CancelDependencyWork();
        // Failed thumbnails, those with no image, are dropped so they are built again. The keys
        // are copied first because removing entries while enumerating the dictionary throws.
        foreach (string key in _missionThumbs.Where(static p => p.Value.Image is null).Select(static p => p.Key).ToArray()) { _missionThumbs.Remove(key); _cardChecks.Remove(key); }
        _thumbnail.Source = null; _thumbnail.Visibility = Visibility.Collapsed; _visibleDependency = null; BindCaptureChoicesFromMap(null);
        // DependencyRefreshTask is set to a completed task, so anything awaiting it still finishes
        // when no mission is selected.
        if (_selected is null) { _dependency.Text = "Add a map to begin."; DependencyRefreshTask = Task.CompletedTask; return; }
        _dependency.Text = "Loading mission map…"; _dependencyWork = new(); DependencyRefreshTask = RefreshDependencyAsync(_selected, _dependencyRevision, _dependencyWork.Token);
    }

    private async void EditWorkingCopy()
    {
        // A tool choice made for a different selection is stale: the prompt below is
        // about _selected, and the thumbnail tool is read asynchronously.
        string? tool = _guideMapTool;
        // If the commit fails, nothing is opened.
        if (!await CommitAsync()) return;
        if (_selected is null || OpenWorkingMap is null) return;
        CustomCampaignFile.Mission mission = _selected;
        string source = mission.SourcePath;
        // Judge the mission that was shown, not the one in view after an awaited dialog.
        string revision = EvaluationKey();
        try
        {
            // A packaged copy is recognised by its file name stem equalling the mission's
            // MapSha256, compared without regard to case.
            bool pinned = Path.GetFileNameWithoutExtension(source).Equals(mission.MapSha256, StringComparison.OrdinalIgnoreCase);
            bool packaged = pinned || CustomMapFile.IsPackagedCopy(source);
            // Packaged missions use one immutable copy of their map. When another mission uses
            // this authored file, editing it in place would silently change both missions, so
            // this mission is given its own working copy to edit. Exact authored duplicates may
            // share a working copy.
            CustomCampaignFile.Mission? sharedWith = packaged ? null : _campaign.Missions.FirstOrDefault(m => !ReferenceEquals(m, mission) && SameFile(m.SourcePath, source));
            // Choosing Cancel in the shared-map prompt abandons the edit.
            if (sharedWith is not null && MessageBox.Show(Host,
                $"Mission {_campaign.Missions.IndexOf(sharedWith) + 1} (\"{sharedWith.Name}\") also uses \"{Path.GetFileName(source)}\". Editing it would change both missions, so this mission gets its own working copy. Choose a file name for it.",
                "Shared working map", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            string? destination = null;
            if (packaged || sharedWith is not null)
            {
                string? chosen;
                // A FileDestination delegate takes precedence over the save dialog.
                if (FileDestination is not null) chosen = FileDestination("working-map", SuggestWorkingMapName(mission));
                else
                {
                    Microsoft.Win32.SaveFileDialog save = new() { Filter = "Working map|*.jwmap", DefaultExt = ".jwmap", FileName = SuggestWorkingMapName(mission) };
                    chosen = save.ShowDialog(Host) == true ? save.FileName : null;
                }
                if (chosen is null) return;
                // A destination is rejected when it is a packaged copy, or when it has a
                // 64-character stem inside a folder named Maps.
                if (CustomMapFile.IsPackagedCopy(chosen) || (Path.GetFileNameWithoutExtension(chosen).Length == 64 && Path.GetFileName(Path.GetDirectoryName(chosen))!.Equals("Maps", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Choose a working file outside the packaged Maps folder.");
                ValidateWorkingMapDestination(mission, chosen);
                destination = chosen;
            }
            Dependency loaded = await ReadDependencyAsync(source, CancellationToken.None);
            // A pinned map must still have the identity that its file name records.
            if (pinned && !loaded.Identity.Equals(mission.MapSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The packaged map has changed. Replace it with the required version.");
            if (destination is not null)
            {
                await Task.Run(() =>
                {
                    // The source identity is read before and after PrepareWorkingMap. A change
                    // between the two reads aborts the copy instead of saving a mix of versions.
                    bool stable() => ContentFileIdentity.Read(source) == loaded.Identity;
                    if (!stable()) throw new IOException("Map changed while its working copy was being prepared.");
                    CustomMapFile copy = CustomCampaignFile.PrepareWorkingMap(source);
                    if (!stable()) throw new IOException("Map changed while its working copy was being prepared.");
                    copy.Save(destination);
                });
            }
            // If the selection or evaluation key changed during the awaits, the method returns
            // without changing the mission.
            if (revision != EvaluationKey() || !ReferenceEquals(_selected, mission)) return;
            // A mission already with its own working copy (or an authored file) keeps it.
            if (destination is not null)
            {
                ValidateWorkingMapDestination(mission, destination);
                // Remember runs before the mission is changed, so undo restores the old source.
                // Clearing MapSha256 marks the new file as unpackaged.
                Remember(); mission.SourcePath = destination; mission.MapSha256 = ""; MarkDirty(); RefreshDependency();
            }
            else if (!packaged) ValidateWorkingMapDestination(mission, mission.SourcePath);
            // When a guide tool was chosen and GuideMapRequested is set, the guide path is taken
            // instead of OpenWorkingMap.
            if (tool is not null && GuideMapRequested is not null) { GuideMapRequested(mission.SourcePath, tool); return; }
            OpenWorkingMap(mission.SourcePath);
        }
        catch (Exception ex) { MessageBox.Show(Host, ex.Message, "Cannot edit map"); }
    }

    /// <summary>
    /// A null or blank path never matches, so two missing paths are not treated as the same file.
    /// Full paths are compared without regard to case, and a path that cannot be resolved counts as
    /// different.
    /// </summary>
    private static bool SameFile(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try { return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// For example, the third mission named "Raptor: Run" gives "Mission 3 - Raptor_ Run working
    /// copy.jwmap". The suffix rises to " 2", " 3" and so on while IsPlannedWorkingMapName reports
    /// a clash. A mission not in the list gets "Mission", and names longer than 60 characters are
    /// cut and trimmed.
    /// </summary>
    internal string SuggestWorkingMapName(CustomCampaignFile.Mission mission)
    {
        int number = _campaign.Missions.IndexOf(mission) + 1;
        string name = new string((mission.Name ?? "").Trim().Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray());
        string stem = (number > 0 ? $"Mission {number}" : "Mission") + (name.Length == 0 ? "" : " - " + (name.Length > 60 ? name[..60].Trim() : name)) + " working copy";
        string folder = string.IsNullOrEmpty(DocumentPath) ? "" : Path.GetDirectoryName(Path.GetFullPath(DocumentPath)) ?? "";
        int suffix = 1;
        while (_campaign.Missions.Any(m => IsPlannedWorkingMapName(m, folder, stem, suffix))) suffix++;
        return stem + (suffix == 1 ? ".jwmap" : " " + suffix + ".jwmap");
    }

    internal void ValidateWorkingMapDestination(CustomCampaignFile.Mission mission, string destination)
    {
        // Only other missions are checked, so a mission may keep its own current source file.
        CustomCampaignFile.Mission? owner = _campaign.Missions.FirstOrDefault(m => !ReferenceEquals(m, mission) && SameFile(m.SourcePath, destination));
        if (owner is not null)
            throw new InvalidDataException($"Mission {_campaign.Missions.IndexOf(owner) + 1} (\"{owner.Name}\") already uses \"{Path.GetFileName(destination)}\" as its working map. Choose a different file name so each mission keeps its own map.");
    }

    // A packaged map may back several missions; any other path another mission has as its
    // WORKING map must not be shared again.
    internal void ValidateNotAnotherWorkingMap(CustomCampaignFile.Mission? mission, string path)
    {
        // This differs from ValidateWorkingMapDestination by skipping missions whose source stem
        // equals their hash. With a null mission, every mission in the campaign is checked.
        CustomCampaignFile.Mission? owner = _campaign.Missions.FirstOrDefault(m => !ReferenceEquals(m, mission) && SameFile(m.SourcePath, path) && !Path.GetFileNameWithoutExtension(m.SourcePath).Equals(m.MapSha256, StringComparison.OrdinalIgnoreCase));
        if (owner is not null)
            throw new InvalidDataException($"Mission {_campaign.Missions.IndexOf(owner) + 1} (\"{owner.Name}\") already uses \"{Path.GetFileName(path)}\" as its working map. Save the campaign first so the map is packaged and can be shared, or choose a different map.");
    }

    /// <summary>
    /// Each path is checked against the existing missions. Within the batch, a non-packaged full
    /// path may appear only once, compared without regard to case.
    /// </summary>
    private void ValidateIncomingMapBatch(string[] paths)
    {
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            ValidateNotAnotherWorkingMap(null, path);
            string full = Path.GetFullPath(path);
            if (!CustomMapFile.IsPackagedCopy(full) && !names.Add(full))
                throw new InvalidDataException($"\"{Path.GetFileName(full)}\" is included more than once in these mission maps. Add each working map once, or save the campaign first to share its packaged version.");
        }
    }

    /// <summary>
    /// Bytes are expected only when saving to the current document path. Any other path, or an
    /// untitled document, yields null.
    /// </summary>
    private byte[]? ExpectedCampaignManifest(string path) => SameFile(path, _path) ? _campaignFileBytes : null;

    // The bytes CustomCampaignFile.Save wrote, so the next save's check compares like with like.
    private void RememberWrittenCampaign(byte[] written)
    {
        _campaignFileBytes = written;
    }

    // Save points a film at its copy beside the campaign; the live mission follows, so it outlives
    // the temporary conversion.
    private static void KeepFilmSource(CustomCampaignFile.CampaignVideo? live, CustomCampaignFile.CampaignVideo? saved)
    {
        // If either video is null, nothing is copied.
        if (live is null || saved is null) return;
        live.SourcePath = saved.SourcePath;
        live.ClassicSourcePath = saved.ClassicSourcePath;
    }

    private static byte[] ReadCampaignManifest(FileStream stream)
    {
        // The limit is 1024 × 1024 = 1,048,576 bytes. The checked cast and ReadExactly throw if
        // the length overflows or the stream ends early.
        if (stream.Length > 1024 * 1024) throw new InvalidDataException("Campaign exceeds 1 MiB.");
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    // Ordered mission identities.
    private Guid[] MissionOrder167() => _campaign.Missions.Select(static m => m.Id).ToArray();

    // Summary: one name or a mission count.
    private void ReportBranchReset167(List<CustomCampaignFile.Mission> reset)
    {
        // An empty list leaves the status text unchanged. One mission shows its name, and more
        // show the count.
        if (reset.Count == 0) return;
        _campaignStatus.Text = reset.Count == 1
            ? string.Format(CultureInfo.InvariantCulture, BranchResetOne, reset[0].Name)
            : string.Format(CultureInfo.InvariantCulture, BranchResetMany, reset.Count);
        _campaignStatus.Foreground = Brushes.Orange;
    }

    internal int LastSaveMissingPictures167 => _lastSaveMissingPictures167;

    private void ReportMissingPictures167()
    {
        // A count of zero or less leaves the status text unchanged.
        if (_lastSaveMissingPictures167 <= 0) return;
        _campaignStatus.Text = Fix167Data.MissingPicturesNote(_lastSaveMissingPictures167);
        _campaignStatus.Foreground = Brushes.Orange;
    }

    internal static string MissingPicturesNote167(CustomCampaignFile.Mission mission, CustomMapFile map, string campaignFolder)
    {
        // Returns an empty string when either feature flag is off or nothing refers to a picture.
        if (!Fix167Data.CampaignPictures || !Fix166Events.Formats166) return "";
        var refs = Fix166Events.MapPictures(map.Info).ToList();
        if (Fix166Events.IsPictureHash(mission.Picture)) refs.Add(mission.Picture!);
        if (refs.Count == 0) return "";
        var folders = new List<string> { campaignFolder };
        // The campaign folder is searched first, and then the folders derived from the mission's
        // source directory. If the path cannot be resolved, only the campaign folder is searched.
        try { if (!string.IsNullOrEmpty(mission.SourcePath)) folders.AddRange(Fix167Data.PictureFolders(Path.GetDirectoryName(Path.GetFullPath(mission.SourcePath)))); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
        // Duplicate references are counted once. For example, references {a, b, a} with only a
        // found give 1 missing.
        int missing = refs.Distinct().Count(sha => Fix166Events.FindPicture(sha, folders) is null);
        return missing == 0 ? "" : Fix167Data.MissingPicturesNote(missing);
    }
}
