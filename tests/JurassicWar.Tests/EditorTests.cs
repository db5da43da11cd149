/*
 * Exercises the editor's non-WPF logic against small inputs built in place. It covers name labels,
 * creation guides, the language preference file, playtest profile cleanup, victory conditions read
 * from a hand-made LE executable, command-line parsing, event rows and templates, asset-pack
 * checks and 8-bit sound trimming. Tests that touch disk each take their own folder from
 * TempFolder. One test swaps the static EventWorkflowModel.EntityName lookup and restores it in a
 * finally block, so later tests run without it.
 */
using JurassicWar.Core.Maps;
using JurassicWar.Editor;
using JurassicWar.Editor.Combat;
using JurassicWar.Editor.Localization;

namespace JurassicWar.Tests;

// Editor classes that use no WPF, compiled into the tests by link.
public class EditorTests
{
    static string TempFolder()
    {
        // The GUID in N format (32 hex digits, no dashes) makes each call's folder distinct, so
        // tests running side by side do not share files.
        var folder = Path.Combine(Path.GetTempPath(), "jw-editor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void GameNamesLabelKnownAndUnknownIds()
    {
        // Unit 9 has a name of its own, building 42 is shown in hex as 2A, and tribe 9 falls back
        // to its number.
        Assert.Equal("Velociraptor", GameNames.GetUnitLabel(9));
        Assert.Equal("Building 2A", GameNames.GetBuildingLabelHex(42));
        Assert.Equal("Tribe 9", GameNames.GetTribeLabel(9));
    }

    [Fact]
    public void EveryCreationGuideEndsWithCheckSaveAndTest()
    {
        foreach (var guide in CreationCatalog.All)
        {
            var keys = guide.Steps.Select(s => s.Key).ToArray();
            // Asset guides have one more step after the check, so for them the check sits fourth
            // from the end and otherwise third. The save step must carry Automatic evidence.
            Assert.Equal("check", keys[^(guide.Asset ? 4 : 3)]);
            Assert.Equal(CreationEvidence.Automatic, guide.Steps.Single(s => s.Key == "save").Evidence);
            Assert.Equal("test", keys[^1]);
        }
        // The units guide puts attach just before the final test step. An unknown key throws
        // instead of returning null.
        Assert.Equal("attach", CreationCatalog.Get("units").Steps[^2].Key);
        Assert.Throws<InvalidOperationException>(() => CreationCatalog.Get("nope"));
    }

    [Fact]
    public void LanguagePreferenceRoundTripsAndIgnoresBrokenFiles()
    {
        var path = Path.Combine(TempFolder(), "editor-language.json");
        // The out error is discarded. The write must succeed and read back unchanged, while a file
        // that is not JSON reads as null instead of throwing.
        Assert.True(EditorLanguagePreference.TryWrite(path, "German", out _));
        Assert.Equal("German", EditorLanguagePreference.Read(path));
        File.WriteAllText(path, "{not json");
        Assert.Null(EditorLanguagePreference.Read(path));
    }

    [Fact]
    public async Task RetiredPlaytestProfileIsRemovedWithoutReceipt()
    {
        var game = TempFolder();
        var id = Guid.NewGuid().ToString("N");
        // With no Profiles folder yet the call reports false. Once editor-<id>.jwstudio exists, it
        // is deleted, the call returns true and the folder is left empty, with no receipt behind
        // it.
        Assert.False(await PlaytestSnapshotCleanup.RemoveProfileAsync(game, id));
        var profiles = Directory.CreateDirectory(Path.Combine(game, "Profiles")).FullName;
        File.WriteAllText(Path.Combine(profiles, "editor-" + id + ".jwstudio"), "profile");
        Assert.True(await PlaytestSnapshotCleanup.RemoveProfileAsync(game, id));
        Assert.Empty(Directory.GetFiles(profiles));
    }

    [Fact]
    public async Task LeftoverProfileReceiptIsRemovedOnRetry()
    {
        // The profile went but its receipt stayed (its delete failed): the next start's retry removes the receipt.
        var game = TempFolder();
        var profiles = Directory.CreateDirectory(Path.Combine(game, "Profiles")).FullName;
        // A receipt named .retired-editor-<id>.jwsnapshot holding the marker text, with no profile
        // file beside it.
        File.WriteAllText(Path.Combine(profiles, ".retired-editor-" + Guid.NewGuid().ToString("N") + ".jwsnapshot"),
            "JurassicWar.MapStudio.RetiredPlaytestProfile.v1");
        await PlaytestSnapshotCleanup.RetryRetiredProfilesAsync(game);
        Assert.Empty(Directory.GetFiles(profiles));
    }

    [Fact]
    public void VictoryConditionsAreReadFromTheLeDataObject()
    {
        // A minimal LE image: one object based at 0x36000 whose page starts at file offset 0x100,
        // so the victory table (0x36A60) sits at 0xB60.
        var exe = new byte[0xC00];
        exe[0] = (byte)'M'; exe[1] = (byte)'Z';
        // The MZ header's pointer at 0x3C sends the reader to the LE header at 0x40. The writes
        // below are offsets from that header.
        BitConverter.TryWriteBytes(exe.AsSpan(0x3C), 0x40);
        exe[0x40] = (byte)'L'; exe[0x41] = (byte)'E';
        BitConverter.TryWriteBytes(exe.AsSpan(0x40 + 0x28), 0x1000);
        // The value 0x90 stored at header offset 0x40 places the object table at 0x40 + 0x90 =
        // 0xD0, which is where the loop writes the single object entry.
        BitConverter.TryWriteBytes(exe.AsSpan(0x40 + 0x40), 0x90);
        BitConverter.TryWriteBytes(exe.AsSpan(0x40 + 0x44), 1);
        BitConverter.TryWriteBytes(exe.AsSpan(0x40 + 0x80), 0x100);
        foreach (var (offset, value) in new[] { (0, 0x1000), (4, 0x36000), (12, 1), (16, 1) })
            BitConverter.TryWriteBytes(exe.AsSpan(0xD0 + offset), value);
        // Two 32-bit table entries, 4 bytes apart, one for each of the two conditions requested
        // below.
        BitConverter.TryWriteBytes(exe.AsSpan(0xB60), 0x7B42);
        BitConverter.TryWriteBytes(exe.AsSpan(0xB64), 0x17989);
        var path = Path.Combine(TempFolder(), "PWAR.EXE");
        File.WriteAllBytes(path, exe);

        Assert.True(PwarExeVictoryConditions.TryReadVictoryConditions(path, 2, out var conditions, out _));
        Assert.Equal("Eliminate Kanoose (no units)", conditions[0].Label);
        Assert.StartsWith("Food victory", conditions[1].Label);
        // An all-zero file carries neither signature, so the read returns false with an empty list
        // and an error message instead of throwing.
        File.WriteAllBytes(path, new byte[0x100]);
        Assert.False(PwarExeVictoryConditions.TryReadVictoryConditions(path, 2, out conditions, out var error));
        Assert.Empty(conditions);
        Assert.Contains("not an LE executable", error);
    }

    [Fact]
    public void CombatCatalogRefusesAnUnverifiedExecutable()
    {
        var path = Path.Combine(TempFolder(), "PWAR.EXE");
        File.WriteAllBytes(path, [1, 2, 3]);
        // A three-byte file cannot pass the executable check, so the constructor throws.
        Assert.Throws<InvalidDataException>(() => new CombatCatalog(path));
    }

    [Fact]
    public void CommandLineNamesAtMostOneDocument()
    {
        // The --language option takes de as its value, which leaves world.jwmap as the one
        // document. Its path comes back absolute, resolved against the current directory, and
        // OpenEditor stays false unless --open-editor is given.
        var request = DocumentShell.ParseArguments(["--language", "de", "world.jwmap"]);
        Assert.Equal(Path.GetFullPath("world.jwmap"), request!.Path);
        Assert.False(request.OpenEditor);
        Assert.True(DocumentShell.ParseArguments(["--open-editor", "a.jwcampaign"])!.OpenEditor);
        // With --game the parse returns null. Two documents throw, and so does a .txt file given
        // to --content.
        Assert.Null(DocumentShell.ParseArguments(["--game", "x.jwmap"]));
        Assert.Throws<InvalidDataException>(() => DocumentShell.ParseArguments(["a.jwmap", "b.jwrules"]));
        Assert.Throws<InvalidDataException>(() => DocumentShell.ParseArguments(["--content", "notes.txt"]));
    }

    [Fact]
    public void ReinforcementTemplateSpawnsCrittersForWildlife()
    {
        // The two templates differ only in their last argument. With 15, a timer spawns a
        // Brachiosaurus for Wildlife at 10, 12. With 9, the spawn owner becomes 2.
        var trigger = EventWorkflowModel.Template(1, 2, 10, 12, 4, 4, 15);
        Assert.Equal("Timer", trigger.Activation);
        Assert.StartsWith("Spawn Brachiosaurus for Wildlife at 10, 12", EventWorkflowModel.ActionSummary(trigger.Events[0]));
        Assert.Equal(2, EventWorkflowModel.Template(1, 2, 10, 12, 4, 4, 9).Events[0].SpawnOwner);
    }

    [Fact]
    public void EventRowsNameALivingTargetAndFlagOneThatIsGone()
    {
        // OB slot 1 on the entity list: a living Elf. Lint has no check for a gone target; the rows
        // report it through the editor's live-slot lookup, as MainWindow.EventEntityName binds it.
        byte[] gi = new byte[194], ob = new byte[192];
        // These byte values make slot 1 a living target for IsLivingTarget. Zeroing ob[106] later
        // turns it into a gone one.
        gi[190] = 96; ob[96] = 5; ob[106] = 40;
        var trigger = new CustomMapFile.TriggerBox { Name = "Ambush", Activation = "UnitKilled", TargetEntity = 1,
            Events = [new() { Kind = "Message", Text = "Run!" }, new() { Kind = "Spawn", SpawnClass = 9, SpawnOwner = 8, X = 3, Y = 2 }] };
        // EntityName is static, so the finally block resets it to keep this lookup out of other
        // tests.
        EventWorkflowModel.EntityName = slot => CustomMapFile.IsLivingTarget(gi, ob, slot, CustomMapFile.EntityTarget.Event) ? "Elf" : null;
        try
        {
            // The rows are the name, the activation, the condition, a blank separator, then one
            // line per event. Spawn class 9 with owner 8 reads as Velociraptor for Wildlife.
            Assert.Equal(["Ambush", "UnitKilled", "Elf dies", "", "Message Run! Show “Run!”", "Spawn  Spawn Velociraptor for Wildlife at 3, 2"],
                EventWorkflowModel.DisplayedText(trigger).Split('\n'));
            ob[106] = 0;
            Assert.Equal("[Missing target, slot 1: pick it again] dies", EventWorkflowModel.ConditionSummary(trigger));
            // Deleting the entity clears the reference and names the event that needs a new target.
            Assert.Equal(["Ambush"], Fix166Events.ClearTargetReferences(new() { Triggers = [trigger] }, 1, 0, 0));
            // After the reference is cleared, the condition reports a deleted target instead of a
            // missing slot.
            Assert.Equal("[Target was deleted: pick it again] dies", EventWorkflowModel.ConditionSummary(trigger));
        }
        finally { EventWorkflowModel.EntityName = null; }
    }

    [Fact]
    public void AssetPackSourceChecksSavedPackAndRefusesDamagedBytes()
    {
        var pack = new CustomAssetPack { Name = "Check" };
        var bytes = pack.Encode();
        // A freshly encoded pack must decode, pass validation with a null result, and give the
        // same hash from the pack as from the decoded copy.
        var decoded = AssetPackSource.Decode(bytes);
        Assert.NotNull(decoded);
        Assert.Null(AssetPackSource.Validate(decoded));
        Assert.Equal(pack.EncodedSha256(), AssetPackSource.CanonicalHash(decoded!));
        // Identity is the upper-case hex SHA-256 of the raw bytes. Flipping the low bit of the
        // last byte makes Decode refuse the pack.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), AssetPackSource.Identity(bytes));
        bytes[^1] ^= 1;
        Assert.Null(AssetPackSource.Decode(bytes));
        // A folder without exactly one pack gives no bytes, which decode to nothing.
        Assert.Null(AssetPackSource.Decode(AssetPackSource.CompleteFiles(TempFolder())));
    }

    [Fact]
    public void AssetSoundToolsTrimThenNormaliseAroundSilence()
    {
        // The 8-bit unsigned samples centre on 128. With tolerance 2, the values 128, 129 and 130
        // count as silence, so only 168 and 88 survive. Normalising to 100 pushes their peak of 40
        // out to 127 either side of centre, giving 255 and 1.
        byte[] pcm = [128, 129, 168, 88, 130, 128];
        var trimmed = AssetSoundTools.TrimSilence(pcm, 2);
        Assert.Equal(new byte[] { 168, 88 }, trimmed);
        Assert.Equal(new byte[] { 255, 1 }, AssetSoundTools.Normalise(trimmed, 100));
        // When every sample is silent, the trim keeps one centre sample instead of returning an
        // empty array.
        Assert.Equal(new byte[] { 128 }, AssetSoundTools.TrimSilence([127, 128, 129], 2));
    }
}
