/*
 * Turns a campaign into a guide snapshot of ten completion steps with status text, and records the
 * author's reviews, playtests and deliveries against fingerprints taken from that snapshot.
 * EvaluateGuide loads and prepares each mission map, caches per-mission results, and hashes map
 * sections and settings into fingerprints that later decide whether a stored review or playtest
 * still applies. The review, test and delivery methods first take a snapshot, either synchronously
 * or awaited, then check it, call Remember, change the campaign's CreationGuide and call
 * MarkDirty. GuideAction maps guide button names to focus changes, tab switches, map tools or
 * commands. CampaignRepair maps an issue message to a tab and field by keyword.
 */
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
namespace JurassicWar.Editor;

/// <summary>Embedded campaign composer: stable missions, map choice, overview, entrance briefing, Save As and Play.</summary>
internal sealed partial class CustomCampaignWindow : UserControl
{
    /// <summary>
    /// Builds one CampaignGuideMission per mission, in campaign order. It then derives the campaign
    /// revision, the review hashes, the ten done flags and the matching status lines. A mission
    /// that throws an exception accepted by IsDependencyReadError becomes an entry with an empty
    /// fingerprint instead of ending the whole evaluation.
    /// </summary>
    private CampaignGuideSnapshot EvaluateGuide(CampaignEvaluation input, CancellationToken cancellationToken)
    {
        // The dependency read scope stays open for the whole evaluation and is disposed when the
        // method returns.
        using var dependencyRead = AssetPackDependencies.BeginReadScope(cancellationToken);
        var c = input.Campaign;
        var path = input.Path;
        var settingsError = input.SettingsError;
        var missions = new List<CampaignGuideMission>();
        foreach (var m in c.Missions)
        {
            // Checking between missions lets a cancelled evaluation stop before the next map is
            // loaded.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // When this flag is set, EvaluateMission166 produces the entry and the rest of
                // this loop body is skipped.
                if (Fix166Events.CampaignCheck) { missions.Add(EvaluateMission166(m, input)); continue; }
                var file = new FileInfo(m.SourcePath);
                if (!file.Exists) throw new InvalidDataException("Map is missing. Replace or repair it.");
                // Without Map and MapSha256, this text and the fingerprint built from it depend on
                // the prepared map's bytes rather than on those reference fields. The hash is added
                // back to the cache key separately.
                var missionAnalysis = MissionIdentityText(m);
                // The map is loaded here only to gather its asset pack references for the cache
                // key. These are its own packs, the restore packs and the mission's sound pack, if
                // it has one.
                var analyzedMap = CustomMapFile.Load(m.SourcePath);
                var resourcePacks = (analyzedMap.Info.AssetPacks ?? new()).Concat(CustomCampaignFile.ResourceRestorePacks(analyzedMap))
                    .Concat(m.SoundPack is null ? Array.Empty<AssetPackReference>() : [m.SoundPack]).ToList();
                // Newlines separate the key parts, so a change in any one of them misses the
                // cache. A mission with no objective form serializes as null.
                var mapCacheKey = Path.GetFullPath(m.SourcePath) + "\n" + missionAnalysis + "\n" + m.MapSha256 + "\n" + AssetPackDependencies.StateFingerprint(resourcePacks) + "\n" + ContentFileIdentity.Read(m.SourcePath) + "\n" + JsonSerializer.Serialize(input.ObjectiveForms.GetValueOrDefault(m.Id));
                // A key match also needs the file's last-write ticks and length to be unchanged.
                // The cached result is reused with the current mission object put in its place.
                if (_guideMapCache.TryGetValue(mapCacheKey, out var cachedMap) && cachedMap.Modified == file.LastWriteTimeUtc.Ticks && cachedMap.Length == file.Length)
                { missions.Add(cachedMap.Mission with { Mission = m }); continue; }
                // A map whose file name equals its recorded MapSha256 is rehashed from disk, and a
                // mismatch means its content changed. ToHexString yields uppercase, so the
                // comparison ignores case.
                if (Path.GetFileNameWithoutExtension(m.SourcePath).Equals(m.MapSha256, StringComparison.OrdinalIgnoreCase) && !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(m.SourcePath))).Equals(m.MapSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Packaged map changed. Replace the damaged dependency.");
                var map = CustomCampaignFile.PrepareMissionMap(m);
                var pwar = map.ToMap();
                // The map structure counts as ready only when the integrity validator reports zero
                // errors.
                var structure = MapIntegrityValidator.Validate(pwar).ErrorCount == 0;
                var start = MapPlayability.LivingTribes(pwar).Contains(m.PlayerTribe);
                var layout = "";
                var objective = true;
                // The objective checks run in this order. The first InvalidDataException clears
                // objective and keeps its message. Any other exception type reaches the outer
                // catch.
                try
                {
                    // A recorded objective form problem must be reported instead of looking ready.
                    var formProblem = input.ObjectiveProblems.GetValueOrDefault(m.Id);
                    if (formProblem is { Length: > 0 }) throw new InvalidDataException(formProblem);
                    CampaignObjectives.Validate(m);
                    CampaignObjectives.ValidateMap(m, map);
                    CampaignObjectives.ValidateStart(m, map);
                }
                catch (InvalidDataException ex)
                {
                    objective = false; layout = ex.Message;
                }
                // The fingerprint covers the mission identity text, every section's bytes and the
                // map info JSON. The six listed properties are removed from that JSON first, so
                // changes confined to them leave the fingerprint as it is.
                using var pwarInformation = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); pwarInformation.AppendData(Encoding.UTF8.GetBytes(missionAnalysis));
                foreach (var section in map.Sections) pwarInformation.AppendData(section);
                var info = JsonSerializer.SerializeToNode(map.Info)!.AsObject();
                foreach (var recomputed in new[] { "ModifiedUtc", "CreatedUtc", "Sections", "Version", "Rules", "Editor" }) info.Remove(recomputed);
                pwarInformation.AppendData(Encoding.UTF8.GetBytes(info.ToJsonString()));
                var pwarInfo = Convert.ToHexString(pwarInformation.GetHashAndReset());
                using var environmentGeometry = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Only these section indices feed sharedSettings, hashed in this order.
                foreach (var section in new[] { 0, 2, 5, 7, 8 }) environmentGeometry.AppendData(map.Sections[section]);
                var sharedSettings = Convert.ToHexString(environmentGeometry.GetHashAndReset());
                using var missionContent = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // missionState hashes section 1 together with the mission's food, sound, weather
                // and difficulty and the map's spell, tribe, pack and trigger data.
                missionContent.AppendData(map.Sections[1]); missionContent.AppendData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { m.StartingFood, m.SoundPack, m.WeatherEvents, m.Difficulty, map.Info.SpellRules, map.Info.TribeRules, map.Info.AssetPacks, map.Info.Triggers })));
                var missionState = Convert.ToHexString(missionContent.GetHashAndReset());
                // A structural error takes precedence over a missing start, and either message
                // replaces any objective message in layout. The objective flag keeps its own
                // value.
                if (!structure) layout = "Map has structural errors.";
                else if (!start) layout = "Choose a player tribe with a living start.";
                var checkedMission = new CampaignGuideMission(m, pwarInfo, structure, start, objective, layout, sharedSettings, missionState, map.Info.Id, false, "");
                missions.Add(checkedMission);
                // Once the cache holds more than 96 entries it is cleared completely before the
                // new entry is stored.
                if (_guideMapCache.Count > 96) _guideMapCache.Clear();
                _guideMapCache[mapCacheKey] = (file.LastWriteTimeUtc.Ticks, file.Length, missionAnalysis, checkedMission);
            }
            catch (Exception failure) when (IsDependencyReadError(failure))
            {
                // A failed mission has no fingerprint, every ready flag false and the failure
                // message as its issue.
                missions.Add(new(m, "", false, false, false, failure.Message, "", "", default, false, ""));
            }
        }
        // The revision stays empty when there are no missions or any mission failed. Otherwise it
        // hashes the name, author, description and the ordered fingerprints, so reordering
        // missions changes it.
        var revision = missions.Count == 0 || missions.Any(m => m.Fingerprint.Length == 0) ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { c.Name, c.Author, c.Description, Missions = missions.Select(m => m.Fingerprint).ToArray() }))));
        var guide = c.CreationGuide; var all = missions.Count > 0;
        // A playtest mark applies only while the mission's current fingerprint is among the stored
        // ones. Any map change therefore drops it automatically.
        missions = [.. missions.Select(m => guide?.TestedMissions.Contains(m.Fingerprint) == true ? m with { PlayTested = true } : m)];
        // Each review kind has its own hash: order covers mission id, name and map id, maps covers
        // Layout, and resources covers Resources. A stored review counts only while it equals the
        // current hash.
        var reviewRevisions = new Dictionary<string, string> { ["order"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(missions.Select(m => new { m.Mission.Id, m.Mission.Name, m.MapId }).ToArray())))), ["maps"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(missions.Select(m => m.Layout).ToArray())))), ["resources"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(missions.Select(m => m.Resources).ToArray())))) };
        // Only an InvalidDataException from Validate becomes the issue text; other exceptions
        // propagate.
        var issue = ""; try { c.Validate(); } catch (InvalidDataException ex) { issue = ex.Message; }
        // There are ten steps, indexed 0 to 9. Step 0 rejects the default "Untitled campaign"
        // name. Step 7 needs CheckedRevision to equal the current revision. Step 9 needs the saved
        // file and the delivery file to exist and DeliveryRevision to match.
        var done = new[] { !string.IsNullOrWhiteSpace(c.Name) && !c.Name.Equals("Untitled campaign", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(c.Description),
            all && missions.All(m => !string.IsNullOrWhiteSpace(m.Mission.Name)) && Reviewed("order"), all && missions.All(m => m.MapReady) && Reviewed("maps"), all && missions.All(m => m.StartReady), all && missions.All(m => m.ObjectiveReady),
            all && missions.All(m => !string.IsNullOrWhiteSpace(m.Mission.Briefing)),
            all && issue.Length == 0 && settingsError.Length == 0 && Reviewed("resources"),
            all && issue.Length == 0 && settingsError.Length == 0 && missions.All(m => m.MapReady && m.StartReady && m.ObjectiveReady) && revision.Length > 0 && guide?.CheckedRevision == revision,
            all && settingsError.Length == 0 && missions.All(m => m.PlayTested),
            path is not null && File.Exists(path) && revision.Length > 0 && guide?.DeliveryRevision == revision && File.Exists(guide.DeliveryPath) };
        // Each status entry matches the done flag at the same index. Step 8 always shows a count,
        // for example 2 of 3 missions tested gives "2 / 3 missions reviewed…". Step 9 appends "ed"
        // to the delivery kind, so "export" reads "exported".
        var status = new[]{done[0]?"Campaign name and premise are present.":"Enter a campaign name and a short description.",$"{missions.Count} / 32 missions. {(done[1]?"Journey reviewed.":"Arrange the missions, then record your pacing review.")}",
            missions.All(m=>m.MapReady)&&all?(done[2]?"Maps reviewed.":"Maps load correctly. Review routes and layouts, then record your review."):Named(m=>!m.MapReady,"Repair this map."),
            done[3]?"Every mission has a living player start.":Named(m=>!m.StartReady,"Choose a living player tribe."),
            done[4]?"All mission objectives pass authoring checks.":Named(m=>!m.ObjectiveReady,"Check this objective."),
            done[5]?"Every mission has a briefing.":Named(m=>string.IsNullOrWhiteSpace(m.Mission.Briefing),"Write its briefing."),
            settingsError.Length>0?settingsError:done[6]?"Resources and atmosphere reviewed.":"Review food, sound and events. Keeping the originals is a valid choice.",
            done[7]?"Authoring check is current.":issue.Length>0?issue:missions.Any(m=>m.Issue.Length>0)?Named(m=>m.Issue.Length>0,"Repair this mission.") : "Run Check campaign for the current version.",
            settingsError.Length>0?settingsError:$"{missions.Count(m=>m.PlayTested)} / {missions.Count} missions reviewed after playtesting. Recorded by you; launching a test does not complete this step.",
            done[9]?$"Current campaign {guide!.DeliveryKind}ed: {guide.DeliveryPath}":"Save and export or install the current campaign." };
        // A final cancellation check keeps a stale evaluation from returning a snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        return new(c.Name, revision, done, status, [.. missions], input.Selected, input.Dirty, null, reviewRevisions, path is not null && File.Exists(path), settingsError);

        // False when there is no guide, no stored review of this kind, or a stored hash that
        // differs from the current one.
        bool Reviewed(string kind) => guide is not null && guide.Reviews.TryGetValue(kind, out var reviewed) && reviewed == reviewRevisions[kind];

        string Named(Func<CampaignGuideMission, bool> predicate, string action)
        {
            // Reports the first matching mission with a 1-based number, so a failing second
            // mission reads "Mission 2 (name): …". With no match it asks for a mission, the case
            // reached when the list is empty.
            var index = missions.FindIndex(m => predicate(m));
            return index < 0 ? "Add at least one mission." : $"Mission {index + 1} ({missions[index].Mission.Name}): {action}";
        }
    }
    /// <summary>
    /// The diplomacy tool is set only while EditWorkingCopy runs, and the finally block clears it
    /// even if editing throws.
    /// </summary>
    private void EditMissionDiplomacy()
    {
        if (_selected is null) { MessageBox.Show(Host, "Add and select a mission first.", "Mission diplomacy"); return; }
        _guideMapTool = "diplomacy";
        try { EditWorkingCopy(); }
        finally { _guideMapTool = null; }
    }

    /// <summary>
    /// An out-of-range index is ignored rather than changing the selection.
    /// </summary>
    internal void GuideSelectMission(int index) { if (index >= 0 && index < _missions.Items.Count) _missions.SelectedIndex = index; }

    internal void GuideReview(string kind) => ApplyGuideReview(kind, GuideSnapshot());

    internal async Task GuideReviewAsync(string kind)
    {
        var state = await GuideSnapshotAsync(default);
        ApplyGuideReview(kind, state);
    }

    /// <summary>
    /// Stores the current hash of one review kind. This needs a non-empty revision, one of the
    /// three known kinds and, for resources, no settings error.
    /// </summary>
    private void ApplyGuideReview(string kind, CampaignGuideSnapshot state)
    {
        if (state.Revision.Length == 0) throw new InvalidDataException("Add and repair the mission maps before recording a review.");
        if (kind is not ("order" or "maps" or "resources")) throw new InvalidDataException("Unknown guide review.");
        if (kind == "resources" && state.SettingsError.Length > 0) throw new InvalidDataException(state.SettingsError);
        Remember();
        (_campaign.CreationGuide ??= new()).Reviews[kind] = state.ReviewRevisions[kind];
        MarkDirty();
    }

    internal void GuideRecordTest() => ApplyGuideTest(GuideSnapshot());

    internal async Task GuideRecordTestAsync()
    {
        var state = await GuideSnapshotAsync(default);
        ApplyGuideTest(state);
    }

    /// <summary>
    /// The selected index refers to the snapshot's Missions. Recording drops stored fingerprints
    /// that no current mission has, then appends this mission's fingerprint without duplicates.
    /// </summary>
    private void ApplyGuideTest(CampaignGuideSnapshot state)
    {
        if (state.SettingsError.Length > 0) throw new InvalidDataException(state.SettingsError);
        if (state.Selected < 0) throw new InvalidDataException("Select a mission first.");
        var mission = state.Missions[state.Selected];
        if (!mission.MapReady || !mission.StartReady || !mission.ObjectiveReady) throw new InvalidDataException("Repair this mission before recording its playtest review.");
        Remember();
        var guide = _campaign.CreationGuide ??= new();
        guide.TestedMissions = [.. guide.TestedMissions.Where(f => state.Missions.Any(m => m.Fingerprint == f)).Append(mission.Fingerprint).Distinct()];
        MarkDirty();
    }

    /// <summary>
    /// Does nothing when no mission is selected or no guide exists yet; the async variant below
    /// behaves the same.
    /// </summary>
    internal void GuideForgetTest()
    {
        var state = GuideSnapshot();
        if (state.Selected < 0 || _campaign.CreationGuide is null) return;
        Remember();
        _campaign.CreationGuide.TestedMissions.Remove(state.Missions[state.Selected].Fingerprint);
        MarkDirty();
    }

    internal async Task GuideForgetTestAsync()
    {
        var state = await GuideSnapshotAsync(default);
        if (state.Selected < 0 || _campaign.CreationGuide is null) return;
        Remember();
        _campaign.CreationGuide.TestedMissions.Remove(state.Missions[state.Selected].Fingerprint);
        MarkDirty();
    }

    /// <summary>
    /// Records the delivery against a freshly taken snapshot.
    /// </summary>
    internal void GuideRecordDelivery(string path, string kind, string revision) => ApplyGuideDelivery(path, kind, revision, GuideSnapshot());

    internal async Task GuideRecordDeliveryAsync(string path, string kind, string revision)
    {
        var state = await GuideSnapshotAsync(default);
        ApplyGuideDelivery(path, kind, revision, state);
    }

    /// <summary>
    /// Unknown action names are ignored.
    /// </summary>
    internal void GuideAction(string action)
    {
        switch (action)
        {
            case "new": New(); break;
            case "open": Open(); break;
            case "details": _overview.IsExpanded = true; _name.Focus(); break;
            case "missions": _campaignTabs.SelectedIndex = 0; _missions.Focus(); break;
            case "add": Add(); break;
            case "replace": Replace(); break;
            case "newmap": GuideNewMapRequested?.Invoke(); break;
            case "objective": _campaignTabs.SelectedIndex = 0; _objective.Focus(); break;
            case "briefing": _campaignTabs.SelectedIndex = 1; _briefing.Focus(); break;
            case "resources": _campaignTabs.SelectedIndex = 2; break;
            case "weather": _campaignTabs.SelectedIndex = 3; break;
            // Map tools need a selected mission and throw otherwise. The tool name is cleared in
            // finally after editing.
            case "terrain" or "starts" or "events" or "spells" or "diplomacy":
                if (_selected is null) throw new InvalidDataException("Add and select a mission first.");
                _guideMapTool = action;
                try { EditWorkingCopy(); }
                finally { _guideMapTool = null; }
                break;
            case "check": Check(); break;
            case "test": TestRequested?.Invoke(); break;
            case "export": ExportSaved(); break;
            case "install": InstallRequested?.Invoke(); break;
            // The save task is discarded, so its result is not awaited here.
            case "save": _ = SaveAsync(false); break;
        }
    }

    // The guide's "Save & export" step: the export packages the saved file, so the campaign is saved first.
    private async void ExportSaved() { if (await SaveAsync(false)) ExportRequested?.Invoke(); }

    /// <summary>
    /// Keywords are tested in order and the first match wins. For example "starting food" reaches
    /// the balances field before the generic food check. An issue with no mission points to the
    /// campaign overview with tab -1.
    /// </summary>
    private static CampaignRepairTarget CampaignRepair(CampaignIssue issue)
    {
        if (issue.Mission is null) return new(-1, "overview", "Campaign overview");
        var message = issue.Message.ToLowerInvariant();
        if (message.Contains("briefing")) return new(1, "briefing", "Mission briefing");
        if (message.Contains("title") || message.Contains("mission name")) return new(0, "title", "Mission title");
        if (message.Contains("capture") || message.Contains("target building") || message.Contains("target is missing")) return new(0, "capture", "Capture target");
        if (message.Contains("living start") || message.Contains("player tribe")) return new(0, "player", "Player tribe / living start");
        // Weather-like messages go to tab 3, and the field is chosen by whether the text mentions
        // a region, seconds or time.
        if (message.Contains("weather") || message.Contains("region") || message.Contains("discovery") || message.Contains("event")) return new(3, message.Contains("region") ? "weatherRegion" : message.Contains("second") || message.Contains("time") ? "weatherSeconds" : "weather", "Atmosphere event");
        if (message.Contains("sound") || message.Contains("wav")) return new(2, "sound", "Mission audio");
        if (message.Contains("required item")) return new(0, "item", "Required item");
        if (message.Contains("eight food") || message.Contains("food balances") || message.Contains("starting food")) return new(2, "balances", "Starting food balances");
        if (message.Contains("food")) return new(0, "food", "Objective food target");
        if (message.Contains("surviv") || message.Contains("seconds")) return new(0, "seconds", "Survival time");
        if (message.Contains("enemy tribe") || message.Contains("target tribe")) return new(0, "enemy", "Target tribe");
        if (message.Contains("item")) return new(0, "item", "Required item");
        if (message.Contains("construction") || message.Contains("construction goal")) return new(0, "construction", "Construction goal");
        if (message.Contains("difficulty")) return new(0, "difficulty", "Mission difficulty");
        // These broad words are checked last, so a message naming both a briefing and a map goes
        // to the briefing.
        if (new[] { "missing", "dependency", "checksum", "hash", "pack", "map", "file", "version", "read", "repair" }.Any(message.Contains)) return new(0, "map", "Map dependency / repair");
        return new(0, "objective", "Mission objective");
    }
}
