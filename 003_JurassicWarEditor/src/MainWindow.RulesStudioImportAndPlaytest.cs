/*
 * Provides three main-window actions and a feed of scripted-event issues. Retail import copies
 * nine consecutive archive entries into a new custom map document. The rules studio loads its
 * catalog on a worker thread, then opens a modal studio wired to this window's save, diplomacy,
 * pack and animation handlers. Playtest captures either the active campaign mission or the edited
 * map, settles tribe, difficulty and view, and opens a non-modal test window. The async void
 * handlers use busy flags against re-entry and recheck window, document or campaign state after
 * their awaits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using WinMessageBox = System.Windows.MessageBox;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Turns event save problems into errors and lint lines into warnings, each group gated by its
    /// own flag, all tagged to the scripted-events area.
    /// </summary>
    private IEnumerable<MapIntegrityValidator.Issue> ScriptedEventIssues()
    {
        if (!Fix166Events.EventChecks && !Fix166Events.EventLint) yield break;
        // Custom unit choices are gathered only when event checks are on and the manifest uses
        // format 12; otherwise null goes to the save check.
        CustomUnitChoice[]? choices = Fix166Events.EventChecks && _customMapInfo is not null && CustomMapFile.UsesFormat12(_customMapInfo)
            ? CustomUnitChoices()
            : null;
        foreach (var (_, message) in EventSaveProblems(choices))
            yield return new MapIntegrityValidator.Issue(message, MapIntegrityValidator.Severity.Error, null, ScriptedEventsArea, IssueSource.Editor);
        // Warnings are produced only with lint enabled, even when errors were yielded above.
        if (!Fix166Events.EventLint) yield break;
        foreach (var line in EventWarningLines(-1))
            yield return new MapIntegrityValidator.Issue(line, MapIntegrityValidator.Severity.Warning, null, ScriptedEventsArea, IssueSource.Editor);
    }

    private async void ImportRetailMap()
    {
        // The replacement prompt comes first, so a declined prompt never touches game assets.
        if (_studioBusy || !await ConfirmDocumentReplacementAsync()) return;
        try {
            if (!await EnsureGameAssets(false)) return;
            var setup = new CustomMapSetupWindow(true, null, SourceMapNames) { Owner = this };
            if (setup.ShowDialog() != true) return;
            // SourceIndex picks one of three archives; an index outside 0 to 2 throws, and the
            // catch below shows it.
            var archiveName = new[] { "_PWAR08.TRC", "_PWAR10.TRC", "_PWAR13.TRC" }[setup.SourceIndex];
            var archive = new TrcArchive(File.ReadAllBytes(Path.Combine(_gameDataDirectory!, archiveName)));
            var maps = MapIndexFinder.FindMaps(archive);
            // MapNumber is 1-based: with 3 maps found, 1 to 3 is accepted and 3 reads maps[2].
            if (setup.MapNumber < 1 || setup.MapNumber > maps.Count)
                throw new InvalidDataException($"Choose a map from 1 to {maps.Count}.");
            var start = maps[setup.MapNumber - 1].StartIndex;
            // Takes the nine entries starting at the map's start index; Take returns fewer if the
            // archive ends sooner.
            var document = new CustomMapFile { Sections = archive.Entries.Skip(start).Take(9).Select(archive.ReadEntryBytes).ToArray() };
            document.Info.Name = setup.MapName;
            await LoadCustomDocumentAsync(document, null);
        } catch (Exception ex) {
            WinMessageBox.Show(this, ex.Message, "Cannot import map", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OpenWorldRulesStudio(bool tribes, (int, int, Guid)? caster = null)
    {
        try {
            if (_currentMap is null || _currentMapKey is null) {
                StudioStatus.Text = "Open a world to edit its spells and tribes.";
                return;
            }
            if (!await EnsureGameAssets(false)) return;
            // Captured before the background load so edits made meanwhile are caught by the
            // comparison after it.
            var fingerprint = DocumentFingerprint();
            var retailPath = Path.Combine(_gameDataDirectory!, "PWAR.EXE");
            // Builds new reference objects from the manifest's packs for the worker thread; null
            // when there is no manifest or pack list.
            var references = _customMapInfo?.AssetPacks?.Select(reference => new AssetPackReference {
                Id = reference.Id,
                Name = reference.Name,
                Sha256 = reference.Sha256,
                SourcePath = reference.SourcePath,
            }).ToArray();
            var (catalog, definitions) = await Task.Run(() => LoadWorldRulesCatalog(retailPath, references));
            // Stops if the window was hidden or closing was approved while the catalog loaded.
            if (!IsVisible || _closingApproved) return;
            if (fingerprint != DocumentFingerprint()) {
                StudioStatus.Text = "The map changed while preparing world rules. Open the studio again to edit the current map.";
                return;
            }
            var studio = new WorldRulesWindow(_customMapInfo ?? new CustomMapFile.Manifest(), catalog, definitions, WorldRulesAssetImage, ApplyWorldRules, tribes) { Owner = this };
            studio.SaveMapRequested = () => SaveCustomMapAsync(false);
            studio.DiplomacyRequested = () => OpenStudioDiplomacy(studio);
            studio.ManagePacksRequested = () => ManageStudioPacks(studio);
            // Animation editing is wired only when the palette and unit sprites are loaded,
            // preferring retail pack sprites.
            if (_pal is not null && _unitTrs is not null) {
                studio.ConfigureAnimation(_pal, _retailPackSprites ?? _unitTrs,
                    bit => _packDefinitions.GetValueOrDefault(SpellAnimationCatalog.Template(bit)),
                    AttachSpellAnimationPack);
            }
            studio.SaveAnimation = SaveSpellAnimationPack;
            studio.ValidateAnimationDestination = ValidateSpellAnimationDestination;
            if (caster is { } magic) studio.ShowCasterMagic(magic.Item1, magic.Item2, magic.Item3);
            studio.ShowDialog();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or JsonException) {
            WinMessageBox.Show(this, ex.Message, "Spell & Tribe Studio", MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    private async void StartPlaytest()
    {
        // The flag blocks a second start while awaits run; the finally clears it on every exit,
        // including early returns.
        if (_studioBusy || _preparingPlaytest) return;
        _preparingPlaytest = true;
        try {
            try {
                // Campaign mode is captured so a switch during the awaits aborts the test.
                var campaign = CampaignActive;
                if (!await PreparePlaytestWorkspaceAsync(campaign)) return;
                if (!await EnsureGameAssets(false) || _gameDataDirectory is null) return;
                if (campaign != CampaignActive || _closingApproved) return;
                var workspace = _campaignWorkspace;
                CustomCampaignFile.Mission? mission = campaign ? await workspace!.CaptureTestMissionAsync() : null;
                var backgroundRevision = workspace?.BackgroundRevision ?? "";
                // Without a campaign mission, the Inspector draft must commit; its error text is
                // appended to the message.
                if (mission is null && !CommitInspectorDraft())
                    throw new InvalidDataException("Correct or apply the Inspector changes first. " + InspectorError.Text);
                var document = mission is not null
                    ? await Task.Run(() => CustomCampaignFile.PrepareMissionMap(mission))
                    : CaptureCustomDocument();
                if (_closingApproved || campaign != CampaignActive) return;
                // A replaced workspace or changed background revision means the captured mission
                // is stale.
                if (campaign && (workspace != _campaignWorkspace || backgroundRevision != workspace!.BackgroundRevision))
                    throw new InvalidOperationException("The campaign changed while preparing the test. Test the current mission again.");
                var tribes = MapPlayability.LivingTribes(document.ToMap()).ToArray();
                if (tribes.Length == 0)
                    throw new InvalidDataException("Place a living starting unit before testing the map.");
                (int, int, int)? choice = mission is not null ? null : ReadPlaytestChoice166();
                // Uses the chosen tribe only if it is living, else the mission's player tribe,
                // else the first living tribe: living {2, 5} with choice 3 and no mission gives 2.
                var player = choice is { } chosenTribe && tribes.Contains(chosenTribe.Item1)
                    ? chosenTribe.Item1
                    : mission?.PlayerTribe ?? tribes[0];
                // A chosen difficulty outside 0 to 5 falls back to the mission's, then to 1.
                var difficulty = choice is { } chosenDifficulty && chosenDifficulty.Item2 >= 0 && chosenDifficulty.Item2 <= 5
                    ? chosenDifficulty.Item2
                    : mission?.Difficulty ?? 1;
                var view = CreateWorkspacePlaytest(campaign, tribes, player, difficulty);
                if (choice is { } chosenView) view.ChosenView = chosenView.Item3;
                if (mission is not null) view.FollowCampaignMissionDefaults(mission.Id);
                view.Owner = this;
                _playtestWindow = view;
                _playtestCampaign = campaign;
                // Only map tests get a choice key, which the close handler receives.
                var choiceKey = mission is null ? PlaytestChoiceKey166() : null;
                view.Closed += (_, _) => PlaytestWindowClosed166(view, choiceKey);
                view.Show();
            } catch (Exception ex) {
                WinMessageBox.Show(this, ex.Message, "Cannot test this map", MessageBoxButton.OK, MessageBoxImage.None);
            }
        } finally {
            _preparingPlaytest = false;
        }
    }
}
