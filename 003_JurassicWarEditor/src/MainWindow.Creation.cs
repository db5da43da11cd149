/*
 * Backs the creation guides in the main editor window. It lazily builds the asset pack studio,
 * turns the open map and the studio into CreationState snapshots, runs authoring checks and sends
 * guide actions to the editor's tools. It also converts and applies diplomacy alliances. Map
 * snapshots are keyed by a stamp made from the document fingerprint, the save path and the
 * saved-file state. A background task computes the real state and stores it in _creationMapCache
 * on the dispatcher, but only if nothing changed meanwhile; callers get a placeholder until then.
 * Reviews and checks capture the document generation and fingerprint before awaiting, and reject
 * their result if either moved.
 */
using System.Security.Cryptography;
using JurassicWar.Core;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Microsoft.Win32;
using SkiaSharp;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Builds the studio on first use and reuses it until it closes; the Closed handler clears the
    /// field so the next call builds a new one. It requires the palette, the unit sprites and the
    /// game data directory, and prefers the retail pack sprites when they are loaded. A request for
    /// guides reopens the current guide if it belongs to an asset definition, otherwise it opens
    /// the hub.
    /// </summary>
    AssetPackStudio GetCreationAssetStudio()
    {
        if (_creationAssetStudio is null)
        {
            if (_pal is null || _unitTrs is null || _gameDataDirectory is null)
                throw new InvalidOperationException("Load the original game assets first.");
            var studio = new AssetPackStudio(
                _pal,
                _retailPackSprites ?? _unitTrs,
                Path.Combine(_gameDataDirectory, "PWAR.EXE"),
                AssetStudioMapAttachment(),
                false) { Owner = this };
            _creationAssetStudio = studio;
            BindAssetStudioPlacement(studio);
            ConfigureAssetStudioTiles169(studio);
            studio.GuideAttached = (pack, id, name) => AttachCreationGuideAsset(pack, id, name);
            studio.CreationGuidesRequested = () => { if (_creationGuide is not null && _creationDefinition?.Asset == true) { _creationGuide.Show(); _creationGuide.RefreshGuide(); _creationGuide.Activate(); } else ShowCreationGuideHub(); };
            studio.Closed += (_, _) => _creationAssetStudio = null;
        }
        return _creationAssetStudio;
    }

    /// <summary>
    /// The map tile provider reads _currentMap each time it is called, so the studio sees map
    /// switches; with no map it returns null. Background tile ids are masked with BaseTileIdMask
    /// before they are handed out.
    /// </summary>
    void ConfigureAssetStudioTiles169(AssetPackStudio studio)
    {
        studio.HdTileProvider = OriginalHdTileRgba;
        studio.MapTilesProvider = () =>
        {
            PwarMap? map = _currentMap;
            return map is null ? null
                : (map.TilesetId, map.Width, map.Height, (x, y) => map.GetBg(x, y) & BaseTileIdMask);
        };
        // Only tile sets 0 to 6 are served. Other values, or a missing tile archive, yield null.
        // Set last: setting it binds the tiles, which read the map and HD providers above.
        studio.TileBankProvider = @set =>
            (@set < 0 || @set >= 7 || _tilesArc is null) ? null : GetCachedTerrain(@set);
    }

    /// <summary>
    /// Only when the process was started with the creation-guides flag: the guides open once the
    /// window has loaded.
    /// </summary>
    void InitializeCreationGuideServices()
    {
        if (Environment.GetCommandLineArgs().Contains("--creation-guides"))
            Loaded += (_, _) => CreationGuides_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// For asset definitions the studio's state is merged with the map state: "testable" needs both
    /// the studio's "attach" and the map's "testable". For example, attach true with an unsaved map
    /// gives false. The test revision and target always come from the map, so a playtest review is
    /// tied to the map edition.
    /// </summary>
    CreationState CreationSnapshot(CreationDefinition definition)
    {
        if (definition.Asset)
        {
            if (_creationAssetStudio is null)
                return CreationState.Empty("Start a new pack or open a saved pack.");
            var assetState = _creationAssetStudio.GuideSnapshot(definition);
            var map = CreationMapSnapshot(CreationCatalog.Get("maps"));
            assetState.Ready["testable"] = assetState.Ready.GetValueOrDefault("attach")
                && map.Ready.GetValueOrDefault("testable");
            return assetState with { TestRevision = map.Revision, TestTarget = map.Target };
        }
        return CreationMapSnapshot(definition);
    }

    /// <summary>
    /// Resolved in order: no map gives an empty state; inside a batch, the batch's stored snapshot
    /// is reused; while the saved-file state is still unknown, a placeholder is returned; a
    /// matching stamp returns the cache; otherwise a background computation is started or reused.
    /// Every result passes through ForGuide.
    /// </summary>
    CreationState CreationMapSnapshot(CreationDefinition definition)
    {
        // Stores the state for the rest of a batch, then overlays pending drafts. The revision
        // hash folds in both draft flags, so the guide sees a different edition, and "save" and
        // "testable" are forced false. For the tribes guide, "identity" is replaced by
        // "tribeIdentity".
        CreationState ForGuide(CreationState state)
        {
            if (_creationSnapshotBatchDepth > 0)
                _creationBatchMapSnapshot = state;
            if (HasPendingInspectorDraft || HasPendingCreationToolDraft)
            {
                state = state with
                {
                    Revision = CreationCatalog.Hash(new { state.Revision, HasPendingInspectorDraft, HasPendingCreationToolDraft }),
                    Ready = new Dictionary<string, bool>(state.Ready) { ["save"] = false, ["testable"] = false },
                    Problem = HasPendingCreationToolDraft
                        ? "Scripted events or Spell & Tribe Studio has unapplied changes. Apply or discard them before checking this creation."
                        : "The Inspector has unapplied changes. Check this creation to validate and include them."
                };
            }
            if (definition.Id != "tribes")
                return state;

            var ready = new Dictionary<string, bool>(state.Ready);
            ready["identity"] = ready.GetValueOrDefault("tribeIdentity");
            return state with { Ready = ready };
        }

        if (_currentMap is null)
            return CreationState.Empty("Create or open a map to begin.");
        if (_creationSnapshotBatchDepth > 0 && _creationBatchMapSnapshot is not null)
            return ForGuide(_creationBatchMapSnapshot);
        CustomMapFile file = CreationGuideDocument();
        CustomMapFile.Manifest info = file.Info;
        GuideFileState? files = CreationGuideFiles();
        if (files is null)
        {
            // The cached state is only reused when its target is this map's id, so one map's
            // cached results never show on another.
            if (_creationMapCache is { } placeholder
                && placeholder.Target == "map/" + info.Id.ToString())
            {
                Dictionary<string, bool> placeholderReady = new() { ["map"] = true, ["save"] = false, ["testable"] = false };
                return ForGuide(placeholder with
                {
                    Revision = CreationMapRevision(file),
                    Ready = placeholderReady,
                    Problem = "Checking saved files and dependencies…"
                });
            }
            return ForGuide(CreationState.Empty("Checking saved files and dependencies…"));
        }

        // The stamp changes whenever the document, its path, the saved map file or its
        // dependencies change, and any such change invalidates the cached state.
        string stamp = DocumentFingerprint() + _customMapPath + files.MapFile + files.Dependencies;
        if (stamp == _creationMapStamp && _creationMapCache is not null)
            return ForGuide(_creationMapCache);
        return ForGuide(CreationMapSnapshotAsync(file, stamp));
    }

    /// <summary>
    /// The same hash is used for the open document and for the reloaded saved file, which lets the
    /// background check tell whether the file on disk matches the editor. Each section is reduced
    /// to a SHA-256 hex string; asset packs count only by id, name and hash.
    /// </summary>
    static string CreationMapRevision(CustomMapFile file)
    {
        CustomMapFile.Manifest info = file.Info;
        PwarMap map = file.ToMap();
        string[] chunks = file.Sections.Select(
            section => Convert.ToHexString(SHA256.HashData(section))).ToArray();
        return CreationCatalog.Hash(new
        {
            chunks, info.Name, info.Author, info.Description,
            map.Width, map.Height,
            info.CameraStarts,
            info.AssetInstances,
            info.Triggers,
            info.SpellRules,
            info.TribeRules,
            AssetPacks = info.AssetPacks?.Select(p => new { p.Id, p.Name, p.Sha256 }).ToArray()
        });
    }

    /// <summary>
    /// True while the trigger editor has a draft or any owned world-rules window holds unapplied
    /// changes.
    /// </summary>
    bool HasPendingCreationToolDraft =>
        HasPendingTriggerDraft
        || OwnedDescendants(this).OfType<WorldRulesWindow>().Any(w => w.HasUnappliedChanges);

    void RequireAppliedCreationTools()
    {
        if (HasPendingCreationToolDraft)
            throw new InvalidDataException("Scripted events or Spell & Tribe Studio has unapplied changes. Apply or discard them before checking this creation.");
    }

    /// <summary>
    /// The map is reviewed for every map guide and for the asset guide's test step. Generation,
    /// fingerprint and asset revision are taken before the first await, and a mismatch afterwards
    /// throws, so a review never records a state that describes an older edition. The test step
    /// also requires "testable".
    /// </summary>
    async Task<CreationState> PrepareCreationReview(CreationDefinition definition, CreationStep step)
    {
        AssetPackStudio? studio = null;
        if (definition.Asset)
        {
            studio = GetCreationAssetStudio();
            studio.GuideCommit();
        }
        if (_currentMap is null && !definition.Asset)
            throw new InvalidDataException("Create or open a map first.");

        // For asset guides only the test step depends on the map, so the other asset steps skip
        // the draft checks.
        bool reviewMap = !definition.Asset || step.Key == "test";
        if (reviewMap)
            RequireAppliedCreationTools();
        if (reviewMap && !CommitInspectorDraft())
            throw new InvalidDataException("Correct or apply the Inspector changes before reviewing this creation. " + InspectorError.Text);
        string fingerprint = DocumentFingerprint();
        long generation = _mapDocumentGeneration;
        long assetRevision = studio?.GuideChangeRevision ?? 0;
        // A false result means the document changed while the saved files were being refreshed.
        if (!await ForceCreationGuideFilesAsync())
            throw new InvalidOperationException("The creation changed while checking. Review the current edition again.");

        CreationState map = CreationState.Empty("Create or open a working map.");
        if (_currentMap is not null)
        {
            CustomMapFile file = CaptureCustomDocument();
            GuideFileState files = _creationFileState!;
            string stamp = DocumentFingerprint() + _customMapPath + files.MapFile + files.Dependencies;
            // Clearing the work key and the task forces CreationMapSnapshotAsync to start a new
            // run even when the stamp is unchanged.
            _creationMapWorkKey = "";
            _creationMapTask = null;
            _ = CreationMapSnapshotAsync(file, stamp);
            // The call assigns _creationMapTask before it returns, so this await gets the full
            // result of the run just started; the placeholder it returns is discarded.
            map = await _creationMapTask!;
            if (definition.Id == "tribes")
            {
                Dictionary<string, bool> ready = new(map.Ready);
                ready["identity"] = ready.GetValueOrDefault("tribeIdentity");
                map = map with { Ready = ready };
            }
        }
        CreationState result = map;
        if (studio is not null)
        {
            result = await studio.GuideSnapshotAsync(definition);
            result.Ready["testable"] = result.Ready.GetValueOrDefault("attach") && map.Ready.GetValueOrDefault("testable");
            result = result with { TestRevision = map.Revision, TestTarget = map.Target };
        }
        // Also rejects the result if the studio was closed or replaced, or its draft changed,
        // during the awaits.
        if (generation != _mapDocumentGeneration || fingerprint != DocumentFingerprint()
            || reviewMap && (HasPendingInspectorDraft || HasPendingCreationToolDraft)
            || studio is not null && (!ReferenceEquals(_creationAssetStudio, studio) || assetRevision != studio.GuideChangeRevision))
        {
            throw new InvalidOperationException("The creation changed while checking. Review the current edition again.");
        }
        if (step.Key == "test" && !result.Ready.GetValueOrDefault("testable"))
            throw new InvalidDataException("Save a playable map and attach the current saved asset pack before reviewing the playtest.");
        return result;
    }

    /// <summary>
    /// Returns false at once if a check is already running, instead of starting a second one.
    /// Validation errors are thrown to the caller, and the finally block clears the task so a
    /// failed check does not block later checks.
    /// </summary>
    async Task<bool> CheckCreationMapAsync()
    {
        if (_creationCheckTask is not null) return false;
        if (_currentMap is null)
            throw new InvalidDataException("Create or open a map first.");
        RequireAppliedCreationTools();
        if (!CommitInspectorDraft())
            throw new InvalidDataException("Correct or apply the Inspector changes before checking this creation. " + InspectorError.Text);
        CustomMapFile file = CaptureCustomDocument();
        string fingerprint = DocumentFingerprint();
        long generation = _mapDocumentGeneration;
        try
        {
            // Runs off the UI thread on the captured file. Structural integrity errors fail first,
            // with their formatted report; only then is the file validated.
            _creationCheckTask = Task.Run(() =>
            {
                using IDisposable _ = AssetPackDependencies.BeginReadScope();
                MapIntegrityValidator.Result integrity = MapIntegrityValidator.Validate(file.ToMap());
                if (integrity.ErrorCount > 0)
                    throw new InvalidDataException(integrity.Format("Map check failed"));
                file.Validate();
            });
            await _creationCheckTask;
            // A stale pass is reported but returns false, so nothing is recorded for an edition
            // that was not checked.
            if (generation != _mapDocumentGeneration || fingerprint != DocumentFingerprint() || HasPendingInspectorDraft || HasPendingCreationToolDraft)
            {
                StudioStatus.Text = "The map changed while checking. Check the latest edits again.";
                return false;
            }
            StudioStatus.Text = "Creation guide · authoring check passed. Playtest for gameplay quality.";
            return true;
        }
        finally
        {
            _creationCheckTask = null;
        }
    }

    void CheckCreationMap()
    {
        // Hands the async check to AwaitMapCompatibility instead of awaiting it here.
        AwaitMapCompatibility(CheckCreationMapAsync);
    }

    /// <summary>
    /// Async void, so every failure is caught here. The error goes to the open guide if there is
    /// one, otherwise to a message box. Asset definitions send their actions, except "map" and
    /// "test", to the studio; everything else switches to the map workspace first.
    /// </summary>
    async void OpenCreationTool(CreationDefinition definition, string action)
    {
        try
        {
            if (definition.Asset && action is not "map" and not "test")
            {
                AssetPackStudio studio = GetCreationAssetStudio();
                studio.Show();
                studio.Activate();
                await studio.GuideActionAsync(definition, action);
                // The studio's revision is taken before the snapshot is built, and the step is
                // recorded only if the same studio instance still has that revision.
                if (action == "check")
                {
                    long revision = studio.GuideChangeRevision;
                    CreationState state = await studio.GuideSnapshotAsync(definition);
                    if (!ReferenceEquals(_creationAssetStudio, studio) || studio.GuideChangeRevision != revision)
                        throw new InvalidDataException("The asset draft changed during verification. Check the current creation again.");
                    CreationJournal.Record(definition, state, definition.Steps.Single(s => s.Key == "check"));
                }
                return;
            }

            MapWorkspace_Click(this, new RoutedEventArgs());
            if (action is "map" or "newmap")
            {
                // "map" creates a new map only when none is open; "newmap" always creates one.
                if (_currentMap is null || action == "newmap") NewCustomMap_Click(this, new RoutedEventArgs());
                return;
            }
            if (action == "openmap")
            {
                OpenCustomMap_Click(this, new RoutedEventArgs());
                return;
            }
            if (_currentMap is null)
                throw new InvalidDataException("Create or open a working map first.");
            switch (action)
            {
                case "details": MapDetails_Click(this, new RoutedEventArgs()); break;
                case "terrain": EditTilesToggle.IsChecked = true; break;
                case "selection": EditTilesToggle.IsChecked = true; TileSelectionToolToggle.IsChecked = true; break;
                case "generate":
                    // Generation needs a tile selection, so an empty selection is reported instead
                    // of running on nothing.
                    if (_selectedTiles.Count == 0) throw new InvalidDataException("Use Terrain → Select area and drag a region first.");
                    GenerateSelectedTerrain_Click(this, new RoutedEventArgs());
                    break;
                case "starts": StartTool_Click(this, new RoutedEventArgs()); break;
                case "spells": OpenSpellStudio_Click(this, new RoutedEventArgs()); break;
                case "tribes": OpenTribeStudio_Click(this, new RoutedEventArgs()); break;
                case "events": TriggerBoxes_Click(this, new RoutedEventArgs()); break;
                case "check":
                    if (await CheckCreationMapAsync())
                    {
                        // The passed check is recorded against a fresh snapshot, as the asset check
                        // above is: the polled one is still "checking" after the check committed a draft.
                        CreationStep check = definition.Steps.Single(s => s.Key == "check");
                        CreationJournal.Record(definition, await PrepareCreationReview(definition, check), check);
                    }
                    break;
                case "save":
                    // The flag is true only when the map has a path and no unsaved edits but the
                    // snapshot still does not count it as saved, for example when the file on disk
                    // does not match the current revision.
                    await SaveCustomMapAsync(_customMapPath is not null && !HasDocumentChanges
                        && !CreationMapSnapshot(definition).Ready.GetValueOrDefault("save"));
                    break;
                case "test": PlaytestDocument_Click(this, new RoutedEventArgs()); break;
                default: throw new InvalidDataException("Unknown creation guide tool.");
            }
            StudioStatus.Text = "Creation guide · use Creation guides in the toolbar to return to your checklist.";
        }
        catch (Exception ex)
        {
            if (_creationGuide is not null)
            {
                _creationGuide.ReportToolError(ex.Message);
                return;
            }
            MessageBox.Show(this, ex.Message, "Creation guides",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    /// <summary>
    /// Returns at once despite its name. Original maps are targeted as
    /// "original/&lt;source&gt;/&lt;key&gt;" and custom maps as "map/&lt;id&gt;". A new background
    /// run starts only when the stamp differs or no task exists. Path, dirty flag, art flag,
    /// fingerprint, generation and the thumbnail factory are captured on the UI thread first, and
    /// the worker uses only those captures and the snapshot.
    /// </summary>
    CreationState CreationMapSnapshotAsync(CustomMapFile snapshot, string stamp)
    {
        string target = _customMapInfo is null
            ? ("original/" + _mapSourceLabel + "/" + _currentMapKey)
            : ("map/" + snapshot.Info.Id);
        string revision = CreationMapRevision(snapshot);
        if (_creationMapWorkKey != stamp || _creationMapTask is null)
        {
            string? path = _customMapPath;
            bool dirty = HasDocumentChanges;
            // Art counts as ready when any pack definition uses a spell animation template and has
            // at least one data frame.
            bool art = _packDefinitions.Values.Any(a => SpellAnimationCatalog.IsTemplate(a.Template) && a.DataFrames.Any());
            string fingerprint = DocumentFingerprint();
            long generation = _mapDocumentGeneration;
            Func<ImageSource?> thumbnail = CampaignThumbnailFactory(snapshot);
            _creationMapWorkKey = stamp;
            (_creationMapTask = Task.Run(() =>
            {
                using IDisposable _ = AssetPackDependencies.BeginReadScope();
                PwarMap map = snapshot.ToMap();
                CustomMapFile.Manifest info = snapshot.Info;
                MapIntegrityValidator.Result integrity = MapIntegrityValidator.Validate(map);
                bool playable = MapPlayability.LivingTribes(map).Count > 0;
                // Starts as saved only if the file exists and there are no unsaved edits; it is
                // then confirmed by reloading the file and comparing revisions.
                bool saved = path is not null && File.Exists(path) && !dirty;
                string problem = integrity.ErrorCount > 0
                    ? "Map has structural errors. Repair them before recording a review." : "";
                // Failures recognised by WorkspaceStorageError become a problem text and clear
                // "saved". Any other exception faults the task and is turned into a "could not
                // finish" state below.
                try
                {
                    snapshot.Validate();
                    AssetPackDependencies.ReadPacks(CustomCampaignFile.ResourceRestorePacks(snapshot));
                }
                catch (Exception ex) when (WorkspaceStorageError(ex))
                {
                    saved = false;
                    problem = "Map dependency needs repair: " + ex.Message;
                }
                if (saved)
                {
                    try { saved = CreationMapRevision(CustomMapFile.Load(path!)) == revision; }
                    catch (Exception ex) when (WorkspaceStorageError(ex))
                    {
                        saved = false;
                        problem = "Saved map needs repair: " + ex.Message;
                    }
                }
                // Needs at least one trigger, and each trigger needs 1 to 4 events. For example,
                // two triggers where one has 5 events give "condition" true but "actions" false.
                bool rules = info.Triggers is { Count: > 0 }
                    && info.Triggers.All(t => t.Events.Count is >= 1 and <= 4);
                // "starts" means at least one living tribe. "testable" needs a verified save, a
                // playable map and an empty problem text.
                var ready = new Dictionary<string, bool>
                {
                    ["map"] = true,
                    ["identity"] = !string.IsNullOrWhiteSpace(info.Name)
                        && !info.Name.Equals("Untitled map", StringComparison.OrdinalIgnoreCase),
                    ["tribeIdentity"] = info.TribeRules?.Any(
                        t => !string.IsNullOrWhiteSpace(t.Name)) == true,
                    ["starts"] = playable,
                    ["condition"] = info.Triggers?.Count > 0,
                    ["actions"] = rules,
                    ["art"] = art,
                    ["save"] = saved,
                    ["testable"] = saved && playable && problem.Length == 0
                };
                return new CreationState(target, revision, info.Name,
                    dirty ? "Working map has unsaved edits" : saved ? "Saved working map" : "Save this map to keep your content",
                    ready, thumbnail(),
                    [new CreationTarget(target, info.Name)], target, problem, "", "");
            })).ContinueWith(completed => Dispatcher.InvokeAsync(() =>
            {
                // Runs on the dispatcher. A result is dropped if a newer run replaced this task,
                // or if the stamp, generation, path or fingerprint changed, so stale work never
                // reaches the cache.
                if (!ReferenceEquals(_creationMapTask, completed) || stamp != _creationMapWorkKey
                    || generation != _mapDocumentGeneration || path != _customMapPath || fingerprint != DocumentFingerprint())
                    return;
                if (completed.Status == TaskStatus.RanToCompletion)
                {
                    _creationMapCache = completed.Result;
                    _creationMapStamp = stamp;
                }
                else
                {
                    // A faulted run is cached under the same stamp, so it is not retried until the
                    // document or its files change.
                    _creationMapCache = CreationState.Empty("Map check could not finish: " + completed.Exception?.GetBaseException().Message);
                    _creationMapStamp = stamp;
                }
                // Visible guide windows are told to poll again so they pick up the finished state.
                if (_creationGuide?.IsVisible == true)
                    _creationGuide.RefreshPolledGuide();
                if (_creationGuideHub?.IsVisible == true)
                    _creationGuideHub.RefreshPolledProgress();
            }), TaskScheduler.Default);
        }
        // The immediate answer always has "save" and "testable" false. A cached state is only
        // reused as a base when it is for the same target.
        return (_creationMapCache?.Target == target ? _creationMapCache : CreationState.Empty("Checking map and dependencies…"))
            with { Target = target, Revision = revision, Name = snapshot.Info.Name, Ready = new Dictionary<string, bool> { ["map"] = true, ["save"] = false, ["testable"] = false }, Problem = "Checking map and dependencies…" };
    }

    #region Map properties and diplomacy

    void Diplomacy_Click(object sender, RoutedEventArgs e) => OpenDiplomacy(this, interactive: true);

    /// <summary>
    /// Reads only the upper triangle of an 8×8 matrix, and either direction counts. For example,
    /// allied[3,1] true gives the pair (1,3). The diagonal is ignored, and no pairs gives null
    /// rather than an empty list.
    /// </summary>
    internal static List<CustomMapFile.Alliance>? AlliancesFromMatrix(bool[,] allied)
    {
        var pairs = new List<CustomMapFile.Alliance>();
        for (var a = 0; a < 8; a++)
            for (var b = a + 1; b < 8; b++)
                if (allied[a, b] || allied[b, a]) pairs.Add(new(a, b));
        return pairs.Count > 0 ? pairs : null;
    }

    /// <summary>
    /// Returns false with no map, or when the new list matches the current one regardless of order.
    /// Otherwise the list is stored sorted, or null when empty.
    /// </summary>
    internal bool ApplyAlliances(List<CustomMapFile.Alliance>? alliances)
    {
        if (_currentMapKey is null) return false;
        List<CustomMapFile.Alliance> current = _customMapInfo?.Alliances ?? [];
        List<CustomMapFile.Alliance> next = alliances ?? [];
        // Both lists are sorted by A then B, so the comparison ignores the order in which pairs
        // were given.
        var left = current.OrderBy(p => p.A).ThenBy(p => p.B);
        var right = next.OrderBy(p => p.A).ThenBy(p => p.B);
        if (current.Count == next.Count && left.SequenceEqual(right)) return false;

        // The undo snapshot is taken before the manifest is touched, so undo restores the previous
        // alliances.
        RecordUndoSnapshot(_currentMapKey);
        _customMapInfo ??= new();
        _customMapInfo.Alliances = next.Count > 0 ? next.OrderBy(p => p.A).ThenBy(p => p.B).ToList() : null;
        // When the manifest needs format 11, its version is raised to at least 11, never lowered,
        // and its rules are rebuilt for the resulting version.
        if (CustomMapFile.UsesFormat11(_customMapInfo))
        {
            _customMapInfo.Version = Math.Max(_customMapInfo.Version, 11);
            _customMapInfo.Rules = CustomMapFile.RulesFor(_customMapInfo.Version);
        }
        UpdateDocumentStatus();
        return true;
    }
    #endregion
}
