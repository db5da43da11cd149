/*
 * Saves, reloads, installs and checks the studio's documents on disk, and asserts the rules their
 * loaders, savers, installers and validators keep. Each test works in its own temporary folder,
 * which Dispose deletes with everything in it. Map() builds a tiny in-memory map from raw section
 * bytes. MapWithBarracks() adds a second entity to it, and Game() writes a stand-alone executable
 * whose file version drives the install gates. Campaign, install and playtest tests save a map
 * first, since a mission reads its map from a .jwmap path.
 */
using System.Buffers.Binary;
using JurassicWar.Core.Maps;
using static JurassicWar.Core.Maps.CustomMapFile;

namespace JurassicWar.Tests;

public sealed class DocumentsTests : IDisposable
{
    /// <summary>
    /// Directory.CreateTempSubdirectory gives every instance a fresh, uniquely named folder, and
    /// xUnit creates one instance per test, so tests never share files; Dispose removes the folder
    /// recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("jw-documents-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    // A 4×3 map whose entity list (GI 190) holds slot 1, a living Elf of tribe 2.
    private static PwarMap Map(byte entityClass = 5)
    {
        // OB holds 600 entity slots of 96 bytes each, so slot n starts at n * 96: slot 1 at 96
        // and, in MapWithBarracks, slot 2 at 192.
        byte[] gi = new byte[7072], ob = new byte[600 * 96];
        // The 16-bit values at 74 and 78 are what SavedMapLoadsBackTheSame reads back as width 4
        // and height 3.
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(74), 4);
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(78), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(190), 96);
        // Byte 106 of the slot must be non-zero for the unit to count as living, since the
        // playtest test zeroes it to leave no living tribe. Byte 2 of a slot is its controller,
        // the same offset the capture test changes at 194.
        ob[96] = entityClass; ob[97] = 2; ob[98] = 2; ob[106] = 40;
        BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(96 + 43), 32);
        // Sections keep the order the PwarMap constructor takes them in, so Sections[1] is this gi
        // and Sections[2] this ob.
        return new([1, 2, 3], gi, ob, new byte[64], [4], new byte[12], [5], new byte[2 * 176 * 4], new byte[12]);
    }

    /// <summary>
    /// Path shadows System.IO.Path inside the class, which is why every other path call here writes
    /// the namespace out in full.
    /// </summary>
    private string Path(string name) => System.IO.Path.Combine(_dir, name);

    [Fact]
    public void SavedMapLoadsBackTheSame()
    {
        CustomMapFile file = FromMap(Map(), "Round");
        TriggerBox target = new() { Name = "Target", Enabled = false };
        // The second trigger switches the first, disabled one on through target.Id, so the reload
        // must keep that generated Id or the link breaks.
        file.Info.Triggers = [target, new() { Name = "Switch", Activation = "GameStart", TargetEntity = 1,
            Events = [new() { Kind = "EventSwitch", TargetEvent = target.Id }, new() { Kind = "Message", Text = "Hi {1}", Seconds = 6 },
            new() { Kind = "Spawn", SpawnClass = 9, SpawnOwner = 8, X = 3, Y = 2 }] }];
        file.Info.Counters = [new() { Name = "Eggs", Start = 3, Show = true }];
        file.Save(Path("a.jwmap"));

        CustomMapFile loaded = Load(Path("a.jwmap"));
        // All nine raw sections must come back byte for byte.
        Assert.All(Enumerable.Range(0, 9), i => Assert.Equal(file.Sections[i], loaded.Sections[i]));
        Assert.Equal((file.Info.Id, "Round", 4, 3), (loaded.Info.Id, loaded.Info.Name, loaded.Info.Width, loaded.Info.Height));
        // Counters need format 15, so the save raised the version and the rules with it.
        Assert.Equal((15, RulesFor(15)), (loaded.Info.Version, loaded.Info.Rules));
        Assert.Equal(["Target", "Switch"], loaded.Info.Triggers!.Select(t => t.Name));
        TriggerBox row = loaded.Info.Triggers![1];
        Assert.Equal((1, target.Id, 6, false), (row.TargetEntity, row.Events[0].TargetEvent, row.Events[1].Seconds, loaded.Info.Triggers[0].Enabled));
        Assert.Equal(("Spawn", 9, 8, 3, 2), (row.Events[2].Kind, row.Events[2].SpawnClass, row.Events[2].SpawnOwner, row.Events[2].X, row.Events[2].Y));
        Assert.Equal(("Eggs", 3L, true), (loaded.Info.Counters![0].Name, loaded.Info.Counters[0].Start, loaded.Info.Counters[0].Show));
        // The hash recorded by Save equals the hash of the bytes Load read, so the loader saw
        // exactly what was written.
        Assert.Equal(file.LastSavedSha256, loaded.LoadedSourceSha256);
    }

    [Fact]
    public void DamagedSectionIsRefused()
    {
        FromMap(Map(), "Damaged").Save(Path("d.jwmap"));
        // Update mode writes the archive back when the using block disposes it, and that has to
        // happen before Load opens the file.
        using (var zip = System.IO.Compression.ZipFile.Open(Path("d.jwmap"), System.IO.Compression.ZipArchiveMode.Update))
        {
            // Deleting and re-adding the entry replaces SI with three bytes that cannot parse as
            // that section, and the load error must name SI.
            zip.GetEntry("SI")!.Delete();
            using var sink = zip.CreateEntry("SI").Open();
            sink.Write([9, 9, 9]);
        }
        Assert.Contains("SI", Assert.Throws<InvalidDataException>(() => Load(Path("d.jwmap"))).Message);
    }

    [Fact]
    public void FromMapCopiesTheSections()
    {
        PwarMap map = Map();
        CustomMapFile file = FromMap(map, "Copy");
        // Changing the file's copy leaves the source map's OB at 5, so FromMap copied the arrays
        // rather than sharing them.
        file.Sections[2][96] = 0;
        Assert.Equal(5, map.OB[96]);
        Assert.Equal((4, 3, "Copy"), (file.ToMap().Width, file.Info.Height, file.Info.Name));
        // ToMap, by contrast, hands back the file's own arrays, not copies.
        Assert.Same(file.Sections[2], file.ToMap().OB);
    }

    [Fact]
    public void FormatFollowsTheNewestFeature()
    {
        // A timed message alone needs format 14, and neither format 15 nor the separate format 11
        // feature.
        Manifest info = new() { Triggers = [new() { Events = [new() { Kind = "Message", Seconds = 5 }] }] };
        Assert.True(UsesFormat14(info));
        Assert.False(UsesFormat15(info) || UsesFormat11(info));
        // With only the timed message, SavedFormat comes out at 14.
        Assert.Equal(14, new CustomMapFile { Info = info }.SavedFormat());
        // Adding a message aimed at allies lifts the same manifest to format 15.
        info.Triggers[0].Events.Add(new() { Kind = "Message", To = "Allies" });
        Assert.True(UsesFormat15(info));
        // The audiences of a camera and a control lock, a speaker and a portrait are 1.12.166 too.
        Assert.False(UsesFormat15(new Manifest { Triggers = [new() { Events = [new() { Kind = "Camera", To = "Owner" }, new() { Kind = "LockControl", Tribes = "All" }] }] }));
        Assert.All(new TriggerEvent[] { new() { Kind = "Camera", To = "All" }, new() { Kind = "LockControl", Tribes = "Owner" },
            new() { Kind = "Message", Speaker = "Chief" }, new() { Kind = "Message", Portrait = new string('a', 64) } },
            e => Assert.True(UsesFormat15(new Manifest { Triggers = [new() { Events = [e] }] })));
        // Alliances are the feature that needs format 11.
        Assert.True(UsesFormat11(new Manifest { Alliances = [new(1, 3)] }));
        Assert.Equal("native-1.13A", RulesFor(4));
        // The action limit goes from 4 at format 10 to 8 at format 11.
        Assert.Equal((4, 8), (ActionLimit(10), ActionLimit(11)));
    }

    [Fact]
    public void CampaignWithTwoMissionsRoundTrips()
    {
        FromMap(Map(), "One").Save(Path("one.jwmap"));
        // Map(6) gives the second map a different entity class, so the two saved maps differ in
        // content and package separately.
        FromMap(Map(6), "Two").Save(Path("two.jwmap"));
        CustomCampaignFile.Mission second = new() { Name = "Second", SourcePath = Path("two.jwmap"), Objective = "Survive", SurvivalSeconds = 600 };
        CustomCampaignFile campaign = new()
        {
            Name = "Saga",
            Missions = [new() { Name = "First", SourcePath = Path("one.jwmap"), NextOnWin = 2, StartingFood = [1, 2, 3, 4, 5, 6, 7, 8],
                WeatherEvents = [new() { Name = "Storm", Activation = "Discovery", Weather = 3, X = 1, Y = 2, Width = 3, Height = 4, Message = "Rain!" }] }, second]
        };
        string path = Path("saga.jwcampaign");
        campaign.Save(path, CancellationToken.None);

        // Passing false refuses a file newer than the studio's format, as
        // MalformedDuplicateOrNewerCampaignIsRefused shows.
        CustomCampaignFile loaded = CustomCampaignFile.Load(path, false);
        // The branch after a victory needs campaign format 5.
        Assert.Equal(5, loaded.Version);
        Assert.Equal(["First", "Second"], loaded.Missions.Select(m => m.Name));
        Assert.Equal((2, 8u), (loaded.Missions[0].NextOnWin, loaded.Missions[0].StartingFood![7]));
        CustomCampaignFile.WeatherEvent storm = loaded.Missions[0].WeatherEvents.Single();
        Assert.Equal(("Storm", "Discovery", 3, 4, "Rain!"), (storm.Name, storm.Activation, storm.Weather, storm.Height, storm.Message));
        // The maps were packaged by content; a packaged copy is never a map's save destination.
        string packaged = System.IO.Path.Combine(_dir, loaded.Missions[1].Map);
        Assert.True(IsPackagedCopy(packaged));
        Assert.Equal("Two", Load(packaged).Info.Name);
        // A packaged copy is refused as a save destination, so editing it cannot overwrite the
        // campaign's own map.
        Assert.Throws<InvalidDataException>(() => ValidateSaveDestination(packaged));
        // PrepareMissionMap writes the mission's starting food into the map's second section. The
        // eighth value, 8, sits at 378 + 7 * 4 = 406.
        Assert.Equal(8u, BinaryPrimitives.ReadUInt32LittleEndian(CustomCampaignFile.PrepareMissionMap(loaded.Missions[0]).Sections[1].AsSpan(378 + 28)));
    }

    [Fact]
    public void CampaignSavesTwiceOverItsOwnFile()
    {
        // As the campaign workspace does: the second save expects the file to hold what the first one wrote.
        CustomCampaignFile campaign = new() { Name = "Twice", Missions = [new() { Name = "First" }] };
        // The bytes Save returns are what the next save over the same file must be given.
        byte[] written = campaign.Save(Path("twice.jwcampaign"), CancellationToken.None);
        campaign.Save(Path("twice.jwcampaign"), CancellationToken.None, written);
        // Defeat every enemy is format 1's own objective.
        Assert.Equal(1, CustomCampaignFile.Load(Path("twice.jwcampaign"), false).Version);
    }

    [Fact]
    public void CampaignInstallsFromItsSnapshotAndExportsWithItsPackagedMap()
    {
        FromMap(Map(), "One").Save(Path("one.jwmap"));
        CustomCampaignFile campaign = new() { Name = "Saga", Missions = [new() { Name = "First", SourcePath = Path("one.jwmap") }] };
        Directory.CreateDirectory(Path("saga"));
        campaign.Save(Path("saga/Saga.jwcampaign"), CancellationToken.None);
        // As the editor installs: the campaign file alone in a cache folder.
        Directory.CreateDirectory(Path("cache"));
        // Only the campaign file is copied into the cache; the saga folder's packaged map is not
        // beside it.
        File.Copy(Path("saga/Saga.jwcampaign"), Path("cache/Saga.jwcampaign"));
        string installed = CustomContentDeployment.Install(Path("cache/Saga.jwcampaign"), Directory.CreateDirectory(Path("game")).FullName, default, InstallConflict.Refuse);
        // Campaigns install under the game folder in CustomContent/Campaigns/<campaign name>/.
        Assert.Equal(System.IO.Path.Combine(_dir, "game", "CustomContent", "Campaigns", "Saga", "Saga.jwcampaign"), installed);
        // The installed map sits beside the installed campaign under the name in Missions[0].Map,
        // which Save set on the in-memory mission.
        Assert.Equal("One", Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(installed)!, campaign.Missions[0].Map!)).Info.Name);
        // Export reads the saved campaign from its own folder and zips the packaged map under that
        // same relative name.
        CustomContentDeployment.Export(Path("saga/Saga.jwcampaign"), Path("Saga.zip"), default);
        using var zip = System.IO.Compression.ZipFile.OpenRead(Path("Saga.zip"));
        Assert.NotNull(zip.GetEntry(campaign.Missions[0].Map!));
    }

    // A game folder whose executable carries the file version the install gates read.
    private string Game(string name, string version)
    {
        string folder = Directory.CreateDirectory(Path(name)).FullName;
        // PersistedAssemblyBuilder writes a real assembly file that carries only an
        // AssemblyFileVersion attribute. It is saved under the executable name that the gates look
        // for.
        var builder = new System.Reflection.Emit.PersistedAssemblyBuilder(new("Game"), typeof(object).Assembly);
        builder.SetCustomAttribute(new(typeof(System.Reflection.AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [version]));
        builder.DefineDynamicModule("Game");
        builder.Save(System.IO.Path.Combine(folder, "JurassicWarWin11.exe"));
        return folder;
    }

    [Fact]
    public void InstallRefusesACampaignTheGameCannotRun()
    {
        FromMap(Map(), "One").Save(Path("one.jwmap"));
        new CustomCampaignFile { Name = "Saga", Missions = [new() { Name = "First", SourcePath = Path("one.jwmap"), CarryFood = true }] }
            .Save(Path("Saga.jwcampaign"), CancellationToken.None);
        // CarryFood needs the 1.12.166 game, and the refusal uses the gate's own message, so the
        // test compares it exactly.
        Assert.Equal(NativeFeatureGates.CampaignEventsDecide.Message, Assert.Throws<InvalidDataException>(() =>
            CustomContentDeployment.Install(Path("Saga.jwcampaign"), Game("old", "1.12.165"), default, InstallConflict.Refuse)).Message);
        // The same campaign installs once the executable reports 1.12.166.
        Assert.True(File.Exists(CustomContentDeployment.Install(Path("Saga.jwcampaign"), Game("new", "1.12.166"), default, InstallConflict.Refuse)));
    }

    [Fact]
    public void InstallReadsTheFormatAnOlderSaveLeftAtOne()
    {
        FromMap(Map(), "One").Save(Path("one.jwmap"));
        new CustomCampaignFile { Name = "Old", Missions = [new() { Name = "First", SourcePath = Path("one.jwmap"), NextOnWin = 0 }] }
            .Save(Path("Old.jwcampaign"), CancellationToken.None);
        // Before Save set the format, every campaign file said 1.
        File.WriteAllText(Path("Old.jwcampaign"), File.ReadAllText(Path("Old.jwcampaign")).Replace("\"Version\": 5", "\"Version\": 1"));
        // The mission sets NextOnWin, the win branch that needs format 5, so the old game must
        // refuse it even though the file's version text was lowered to 1. The Replace only takes
        // effect while Save writes indented JSON with exactly that spacing.
        Assert.Throws<InvalidDataException>(() => CustomContentDeployment.Install(Path("Old.jwcampaign"), Game("old", "1.12.165"), default, InstallConflict.Refuse));
    }

    [Fact]
    public void SavedCampaignKeepsItsFilmBesideIt()
    {
        byte[] film = [1, 2, 3];
        // Videos are named by the lowercase hex SHA-256 of their bytes, the name Save files them
        // under in Videos/.
        string sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(film)).ToLowerInvariant();
        File.WriteAllBytes(Path(sha + ".mp4"), film);
        FromMap(Map(), "One").Save(Path("one.jwmap"));
        Directory.CreateDirectory(Path("saga"));
        new CustomCampaignFile { Name = "Saga", Missions = [new() { Name = "First", SourcePath = Path("one.jwmap") }], EndVideo = new() { SourcePath = Path(sha + ".mp4"), Sha256 = sha } }
            .Save(Path("saga/Saga.jwcampaign"), CancellationToken.None);
        // The temporary conversion is cleaned away.
        File.Delete(Path(sha + ".mp4"));
        // Even with the source file gone, the loaded campaign points at the copy Save placed under
        // saga/Videos.
        Assert.Equal(Path($"saga/Videos/{sha}.mp4"), CustomCampaignFile.Load(Path("saga/Saga.jwcampaign"), false).EndVideo!.SourcePath);
        CustomContentDeployment.Export(Path("saga/Saga.jwcampaign"), Path("Saga.zip"), default);
        using var zip = System.IO.Compression.ZipFile.OpenRead(Path("Saga.zip"));
        Assert.NotNull(zip.GetEntry($"Videos/{sha}.mp4"));
    }

    /// <summary>
    /// The three files hold a duplicate Name key, JSON cut off in the middle of an object, and a
    /// Version of 6, which is newer than loading accepts without permission.
    /// </summary>
    [Theory]
    [InlineData("{\"Name\":\"a\",\"Name\":\"b\",\"Missions\":[]}")]
    [InlineData("{\"Name\":\"a\",\"Missions\":[{\"Id\":")]
    [InlineData("{\"Name\":\"a\",\"Version\":6,\"Missions\":[]}")]
    public void MalformedDuplicateOrNewerCampaignIsRefused(string json)
    {
        File.WriteAllText(Path("bad.jwcampaign"), json);
        Assert.Throws<InvalidDataException>(() => CustomCampaignFile.Load(Path("bad.jwcampaign"), false));
    }

    /// <summary>
    /// Passing true allows a newer format, so the same version 6 file that the theory refuses loads
    /// here.
    /// </summary>
    [Fact]
    public void NewerCampaignLoadsWhenAllowed() =>
        Assert.Equal(6, CustomCampaignFile.Load(WriteText("new.jwcampaign", "{\"Name\":\"a\",\"Version\":6,\"Missions\":[]}"), true).Version);

    private string WriteText(string name, string text)
    {
        File.WriteAllText(Path(name), text);
        return Path(name);
    }

    [Fact]
    public void RecoveryFileRoundTrips()
    {
        Guid weather = Guid.NewGuid();
        // The drafts keep what was typed as strings, including blanks and the non-number "x", so
        // an unfinished form reopens as it was left.
        CampaignRecoveryFile recovery = new()
        {
            Document = new() { Name = "Draft", Missions = [new() { Name = "M" }] },
            OriginalPath = "C:/Saga.jwcampaign", Sources = ["a.jwmap"], Selected = 1, SelectedWeather = weather,
            FoodDraft = new() { Override = true, Balances = ["1", "", "", "", "", "", "", "9"] },
            ObjectiveDrafts = new() { [0] = new() { Seconds = "60", Food = "x" } }
        };
        recovery.Save(Path("r.jwcampaign-recovery"));
        CampaignRecoveryFile loaded = CampaignRecoveryFile.Load(Path("r.jwcampaign-recovery"));
        Assert.Equal(("Draft", "M", "C:/Saga.jwcampaign", 1, weather), (loaded.Document.Name, loaded.Document.Missions[0].Name, loaded.OriginalPath, loaded.Selected, loaded.SelectedWeather));
        Assert.Equal(("9", true, "60"), (loaded.FoodDraft!.Balances[7], loaded.FoodDraft.Override, loaded.ObjectiveDrafts![0].Seconds));
    }

    [Fact]
    public void ValidatorReportsABrokenEntity()
    {
        // The intact map has no errors. Class 0 in slot 1 is reported once, against that slot.
        Assert.Equal(0, MapIntegrityValidator.Validate(Map()).ErrorCount);
        MapIntegrityValidator.Result result = MapIntegrityValidator.Validate(Map(entityClass: 0));
        Assert.Equal((1, "OB slot 1"), (result.ErrorCount, result.Issues[0].Area));
        // Only slot 1 counts as active, and 598 of the 600 OB slots count as free.
        Assert.Equal((1, 598), (result.ActiveEntities, result.FreeEntities));
    }

    [Fact]
    public void LintWarnsWhenASwitchTargetIsMissing()
    {
        CustomMapFile file = FromMap(Map(), "Lint");
        // Sleeper starts disabled, and Waker switches on a random Id that matches no event, so
        // nothing ever enables Sleeper.
        file.Info.Triggers = [new() { Name = "Sleeper", Enabled = false },
            new() { Name = "Waker", Activation = "GameStart", Events = [new() { Kind = "EventSwitch", TargetEvent = Guid.NewGuid() }] }];
        Assert.Contains(Fix166Events.Lint(file), w => w.StartsWith("Scripted event 1 \"Sleeper\"") && w.Contains("never fires"));
        // Saving reports the dangling switch as exactly one problem.
        Assert.Single(file.EventSaveProblems<object>(null));
        // A started event whose action list is missing still fires in the run of the events.
        file.Info.Triggers[1].Events = null!;
        // Firings number events by position, so 1 is Waker, the second trigger.
        Assert.Equal(1, Assert.Single(Fix166Events.Simulate(file.Info, 15).Firings).Event);
        // A timer switched on at 30 s fires a full delay later, once, not also at its own time from the start.
        CustomMapFile.TriggerBox late = new() { Name = "Late", Enabled = false, Activation = "Timer", AfterSeconds = 60 };
        file.Info.Triggers = [late, new() { Name = "Waker", Activation = "Timer", AfterSeconds = 30, Events = [new() { Kind = "EventSwitch", TargetEvent = late.Id }] }];
        // Waker fires at 30 s and turns Late on. Late then fires at 30 + 60 = 90 s, and no firing
        // of Late appears at 60 s.
        Assert.Equal([(1, 30d), (0, 90d)], Fix166Events.Simulate(file.Info, 15).Firings.Select(f => (f.Event, f.Seconds)));
    }

    /// <summary>
    /// xUnit applies Timeout only to async tests, hence the async method and Task.Run. A lint that
    /// never ends then fails after 5 seconds instead of hanging the run.
    /// </summary>
    [Fact(Timeout = 5000)]
    public async Task LintEndsWhenASwitchedOnEventWaitsForOneThatNeverFires()
    {
        CustomMapFile file = FromMap(Map(), "Lint");
        // Never stays off with nothing to switch it on. Waiter, once switched on, waits for Never
        // to fire.
        CustomMapFile.TriggerBox never = new() { Name = "Never", Enabled = false },
            waiter = new() { Name = "Waiter", Enabled = false, Activation = "EventFired", SourceEvent = never.Id };
        file.Info.Triggers = [never, waiter,
            new() { Name = "Waker", Activation = "GameStart", Events = [new() { Kind = "EventSwitch", TargetEvent = waiter.Id }] }];
        List<string> warnings = await Task.Run(() => Fix166Events.Lint(file));
        // Waiter is event 2 by position and draws the can-never-fire warning.
        Assert.Contains(warnings, w => w.StartsWith("Scripted event 2 \"Waiter\"") && w.Contains("can never fire"));

        // A chain that fires in the game, whatever order its switches are read in, has no such warning.
        CustomMapFile.TriggerBox s = new() { Name = "S", Enabled = false },
            b = new() { Name = "B", Enabled = false, Activation = "EventFired", SourceEvent = s.Id },
            a = new() { Name = "A", Activation = "EventFired", SourceEvent = b.Id };
        // X switches B on before S. B waits for S, A waits for B and C waits for A, so every link
        // resolves once both switches have run, whichever is read first.
        file.Info.Triggers = [new() { Name = "X", Activation = "GameStart", Events = [new() { Kind = "EventSwitch", TargetEvent = b.Id },
            new() { Kind = "EventSwitch", TargetEvent = s.Id }] }, s, b, a, new() { Name = "C", Activation = "EventFired", SourceEvent = a.Id }];
        Assert.DoesNotContain(Fix166Events.Lint(file), w => w.Contains("can never fire"));
    }

    [Fact]
    public void PlaytestMissionIsWrittenForAMapWithALivingTribeUnit()
    {
        // As the playtest window does: the prepared map and a one-mission campaign go into the snapshot
        // folder, the player being a tribe with a living unit (none means the test is refused).
        FromMap(Map(), "Test").Save(Path("Working map.jwmap"));
        CustomCampaignFile.Mission mission = new() { Name = "Test", SourcePath = Path("Working map.jwmap"), Objective = "Survive", SurvivalSeconds = 86400, Difficulty = 2 };
        CustomMapFile prepared = CustomCampaignFile.PrepareMissionMap(mission);
        // The prepared map's single living tribe becomes the player; Map()'s Elf makes it tribe 2.
        mission.PlayerTribe = Assert.Single(MapPlayability.LivingTribes(prepared.ToMap()));
        prepared.Save(Path("Playable map.jwmap"));
        mission.SourcePath = Path("Playable map.jwmap");
        new CustomCampaignFile { Name = "Editor playtest", Missions = [mission] }.Save(Path("Test.jwcampaign"), CancellationToken.None);
        CustomCampaignFile.Mission loaded = CustomCampaignFile.Load(Path("Test.jwcampaign"), false).Missions.Single();
        Assert.Equal((2, 2, "Test"), (loaded.PlayerTribe, loaded.Difficulty, Load(System.IO.Path.Combine(_dir, loaded.Map)).Info.Name));
        PwarMap dead = Map();
        // Zeroing byte 106 of slot 1 leaves no living unit. Class 14 does not count as a living
        // tribe unit either.
        dead.OB[106] = 0;
        Assert.Empty(MapPlayability.LivingTribes(dead));
        Assert.Empty(MapPlayability.LivingTribes(Map(entityClass: 14)));
    }

    // Map() plus slot 2: a living Barracks (27) owned and controlled by tribe 3 at tile (2, 1).
    private static PwarMap MapWithBarracks()
    {
        PwarMap map = Map();
        BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan(96 + 92), 192);
        map.OB[192] = 27; map.OB[193] = 3; map.OB[194] = 3; map.OB[202] = 50;
        BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan(192 + 43), 64 | 32 << 16);
        return map;
    }

    [Fact]
    public void CaptureObjectiveIsCheckedAgainstTheMap()
    {
        CustomMapFile file = FromMap(MapWithBarracks(), "Fort");
        CustomCampaignFile.Mission mission = new() { Objective = "CaptureBuilding", PlayerTribe = 2 };
        // A capture objective without a TargetEntity is refused before any map is consulted.
        Assert.Contains("capture target", Assert.Throws<InvalidDataException>(() => CampaignObjectives.Validate(mission)).Message);
        // Entity 2 is the Barracks in OB slot 2.
        mission.TargetEntity = 2;
        CampaignObjectives.Validate(mission);
        // EnsureCaptureIdentities stamps the mission with the building's identity, which
        // ValidateMap and the later checks compare against.
        CampaignObjectives.EnsureCaptureIdentities(mission, file);
        CampaignObjectives.ValidateMap(mission, file);
        CampaignObjectives.Building barracks = Assert.Single(CampaignObjectives.Buildings(file.ToMap()));
        // Controller 3 and location (2, 1) come from the bytes MapWithBarracks wrote.
        Assert.Equal((2, mission.TargetIdentity, "Barracks", 3, "(2, 1)", true), (barracks.Id, barracks.Identity, barracks.Name, barracks.Controller, barracks.Location, barracks.IsGenerator));
        Assert.Equal("", CampaignObjectives.StartProblem(mission, file));
        // Byte 194 is slot 2's controller. Setting it to 2 puts the target under the player's own
        // tribe at the start, and ValidateStart refuses that.
        file.Sections[2][194] = 2;
        Assert.Throws<InvalidDataException>(() => CampaignObjectives.ValidateStart(mission, file));
        // A new building in the slot is a different target.
        file.Info.Editor = CampaignEntityIdentity.Invalidate(file.Info.Editor, 2);
        Assert.Contains("missing", Assert.Throws<InvalidDataException>(() => CampaignObjectives.ValidateMap(mission, file)).Message);
        // An elimination objective cannot name the player's own tribe as its target.
        Assert.Throws<InvalidDataException>(() => CampaignObjectives.Validate(new() { Objective = "EliminateTribe", PlayerTribe = 1, TargetTribe = 1 }));
    }

    [Fact]
    public void RecoveryStorePoolsPacksKeepsAndPrunes()
    {
        new CustomAssetPack { Name = "Sounds", Version = 2 }.Save(Path("s.jwassets"));
        CustomMapFile file = FromMap(Map(), "Crash");
        file.Info.AssetPacks = [AssetPackReference.FromFile(Path("s.jwassets"))];
        string folder = Path("Recovery"), copy = System.IO.Path.Combine(folder, "session-" + Guid.NewGuid().ToString("N") + ".jwmap");
        // WriteMap copies each referenced pack into the recovery folder's pack pool and points the
        // written copy at it. The in-memory file keeps its original path.
        RecoveryAssetStore.WriteMap(file, copy);
        string pooled = LoadRecovery(copy).Info.AssetPacks[0].SourcePath;
        Assert.Equal(System.IO.Path.Combine(folder, RecoveryAssetStore.PacksFolder), System.IO.Path.GetDirectoryName(pooled));
        Assert.Equal(Path("s.jwassets"), file.Info.AssetPacks[0].SourcePath);
        // TryPrune removes a pack that no recovery copy references. The pooled pack survives
        // because the copy still uses it.
        File.WriteAllText(System.IO.Path.Combine(folder, "Packs", "stray.jwassets"), "x");
        Assert.True(RecoveryAssetStore.TryPrune(folder, []));
        Assert.Equal([pooled], Directory.GetFiles(System.IO.Path.Combine(folder, "Packs")));
        // A kept copy outlives its lifetime; once deleted, its pack goes only when nobody pins it.
        RecoveryAssetStore.SetKept(folder, System.IO.Path.GetFileName(copy), true);
        // The copy's timestamp is set a day past CrashedCopyLifetime, so only the kept flag saves
        // it from expiry.
        File.SetLastWriteTimeUtc(copy, DateTime.UtcNow - RecoveryAssetStore.CrashedCopyLifetime - TimeSpan.FromDays(1));
        Assert.True(RecoveryAssetStore.ExpireAndPrune(folder, []) && File.Exists(copy));
        // While PinSources holds the pooled path, deleting the last copy that uses it leaves the
        // pack in place. Once the pin is disposed, the next prune removes it.
        using (RecoveryAssetStore.PinSources([pooled]))
        {
            RecoveryAssetStore.DeleteRecoveryFile(copy, []);
            Assert.True(File.Exists(pooled));
        }
        RecoveryAssetStore.TryPrune(folder, []);
        Assert.False(File.Exists(pooled));
    }

    [Fact]
    public void CampaignRecordsDetachedPacksAuthoredFoodAndRebasedBranches()
    {
        CustomMapFile file = FromMap(Map(), "Packs");
        AssetPackReference pack = new() { Id = Guid.NewGuid(), Name = "Voices", Sha256 = "ab", SourcePath = "v.jwassets" };
        // An authored pack that is still attached needs no restoring. Once recorded as removed, it
        // is listed for restore with its name and path.
        CustomCampaignFile.RecordAuthoredAssetPack(file, pack);
        Assert.Empty(CustomCampaignFile.ResourceRestorePacks(file));
        CustomCampaignFile.RecordRemovedAssetPack(file, pack.Id);
        Assert.Equal(("Voices", "v.jwassets"), (CustomCampaignFile.ResourceRestorePacks(file).Single().Name, CustomCampaignFile.ResourceRestorePacks(file)[0].SourcePath));
        // Tribe 3's authored food reads 700, and a tribe without a record reads 0.
        CustomCampaignFile.RecordAuthoredStartingFood(file.Info, 3, 700);
        Assert.Equal((700u, 0u), (CustomCampaignFile.AuthoredStartingFood(file)[3], CustomCampaignFile.AuthoredStartingFood(file)[4]));

        // Branches are one-based positions: A wins to C (3) and C loses to B (2).
        CustomCampaignFile campaign = new() { Missions = [new() { Name = "A", NextOnWin = 3 }, new() { Name = "B" }, new() { Name = "C", NextOnDefeat = 2 }] };
        Guid[] order = [.. campaign.Missions.Select(m => m.Id)];
        // Removing B shifts C to position 2. The order array keeps the Ids as they were before, so
        // RebaseBranches can map old positions to new ones.
        campaign.Missions.RemoveAt(1);
        // C is returned because its defeat branch lost its target and becomes null, while A's win
        // branch follows C to 2.
        Assert.Equal(["C"], campaign.RebaseBranches(order).Select(m => m.Name));
        Assert.Equal((2, null), (campaign.Missions[0].NextOnWin, campaign.Missions[1].NextOnDefeat));
    }

    [Fact]
    public void ArchiveReadFileGivesAMapsNineSections()
    {
        // Eighteen one-byte entries, entry i holding byte i, make two maps of nine sections each.
        var entries = Enumerable.Range(0, 18).Select(i => new JurassicWar.Core.Formats.TrcArchiveWriter.TrcEntryData($"E{i}", [(byte)i], 0)).ToList();
        var archive = new JurassicWar.Core.Formats.TrcArchive(JurassicWar.Core.Formats.TrcArchiveWriter.BuildArchive(entries));
        // File 1 is the second map, entries 9 to 17. File 2 would need entries past the end, so it
        // throws.
        Assert.Equal(Enumerable.Range(9, 9).Select(i => (byte)i), archive.ReadFile(1).Select(s => s[0]));
        // ParsePwar puts the ninth section, the byte 17, in MO.
        Assert.Equal(new byte[] { 17 }, TrcSerializer.ParsePwar(archive.ReadFile(1)).MO);
        Assert.Throws<ArgumentOutOfRangeException>(() => archive.ReadFile(2));
    }

    [Fact]
    public void NamedDocumentBesideAGameFolderReachesItsKind()
    {
        // The folder after --game-dir is no document; the editor opens the pack, library or recovery by its kind.
        var request = JurassicWar.Editor.DocumentShell.ParseArguments(["--game-dir", Path("Game.jwmap"), "--open-editor", Path("r.jwcampaign-recovery")])!;
        Assert.Equal((Path("r.jwcampaign-recovery"), true), (request.Path, request.OpenEditor));
        // TypeOf decides the kind from the file name alone; none of these files exists.
        Assert.Equal([JurassicWar.Editor.StudioDocumentKind.AssetPack, JurassicWar.Editor.StudioDocumentKind.Rules, JurassicWar.Editor.StudioDocumentKind.CampaignRecovery],
            new[] { "p.jwassets", "l.jwrules", "r.jwcampaign-recovery" }.Select(f => JurassicWar.Editor.DocumentShell.TypeOf(f).Kind));
    }
}
