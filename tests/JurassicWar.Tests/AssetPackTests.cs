/*
 * Tests of the custom asset pack format and the tools built on it: encoding, recovery drafts,
 * version limits, merging, budgets, dependency checks, save decoding, installing into a game
 * folder, HD art, sheet slicing, and the stat and output rules. Each test instance gets its own
 * temporary folder, which Dispose deletes. Pack, Saved and Map build the fixtures that the tests
 * write into that folder and read back.
 */
using System.Buffers.Binary;
using JurassicWar.Core.Maps;
using static JurassicWar.Core.Maps.CustomAssetPack;

namespace JurassicWar.Tests;

public sealed class AssetPackTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new uniquely named folder with this prefix. xUnit creates a
    /// fresh class instance for each test, so no two tests share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("jw-packs-").FullName;
    /// <summary>
    /// Recursive, so the packs, maps and game folder a test creates go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);
    /// <summary>
    /// This helper hides System.IO.Path inside the class, which is why the tests spell out the full
    /// name when they need the library method.
    /// </summary>
    private string Path(string name) => System.IO.Path.Combine(_dir, name);

    // One independent template-5 asset with a 2×2 frame, and one map-wide sound.
    private static CustomAssetPack Pack(string name, Guid? asset = null) => new()
    {
        Name = name, Version = 2,
        Assets = [new Definition { Id = asset ?? Guid.NewGuid(), Name = "Raptor", Template = 5, Independent = true,
            Frames = [new Frame { Slot = 0, Width = 2, Height = 2, X = 3, FlippedX = 27, LinkMirrorX = true, Pixels = [1, 2, 3, 4] }] }],
        Sounds = [new Sound { Resource = 3, Name = "Roar", Samples = [128, 140, 116] }],
    };

    /// <summary>
    /// Returns the path so a test can save a pack and pass the path on in a single expression.
    /// </summary>
    private string Saved(CustomAssetPack pack, string name) { pack.SaveStreamed(Path(name)); return Path(name); }

    // A 4×3 map whose entity list holds slot 1, an entity of template 5.
    private static PwarMap Map()
    {
        // ob has room for 600 entries of 96 bytes each, so slot 1's entry starts at byte 96, where
        // the bytes below are written.
        byte[] gi = new byte[7072], ob = new byte[600 * 96];
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(74), 4);
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(78), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(190), 96);
        ob[96] = 5; ob[97] = 2; ob[98] = 2; ob[106] = 40;
        BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(96 + 43), 32);
        return new([1, 2, 3], gi, ob, new byte[64], [4], new byte[12], [5], new byte[2 * 176 * 4], new byte[12]);
    }

    /// <summary>
    /// Round trip: re-encoding the decoded pack must give identical bytes, which also makes the two
    /// hashes equal, and the pixels, samples, id, name and FlippedX must survive.
    /// </summary>
    [Fact]
    public void EncodedPackDecodesToTheSameContentAndHash()
    {
        CustomAssetPack pack = Pack("Round");
        byte[] bytes = pack.Encode();
        CustomAssetPack back = Decode(bytes);
        Assert.Equal(bytes, back.Encode());
        Assert.Equal(pack.EncodedSha256(), back.EncodedSha256());
        Assert.Equal([1, 2, 3, 4], back.Assets[0].Frames[0].Pixels);
        Assert.Equal([128, 140, 116], back.Sounds[0].Samples);
        Assert.Equal((pack.Id, "Round", 27), (back.Id, back.Name, back.Assets[0].Frames[0].FlippedX));
        // The saved file is the same bytes, and its hash is what a reference records.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), LoadWithHash(Saved(pack, "r.jwassets")).hash);
    }

    [Fact]
    public void RecoveryDraftKeepsAnUnfinishedPackAndItsSelection()
    {
        // HD art at version 2: the studio's autosave keeps work that cannot be saved as a pack yet.
        CustomAssetPack pack = Pack("Draft");
        Frame frame = pack.Assets[0].Frames[0];
        // HD art needs pack version 8 (see the recoloured copy test), so this version-2 pack
        // cannot be encoded, and only a draft can hold it.
        frame.Hd = AutoHdArt.ForFrame(frame, Enumerable.Range(0, 256).Select(i => new JurassicWar.Core.Graphics.Rgba32((byte)i, 0, 0, 255)).ToArray());
        new AssetPackDraft { Pack = pack, SelectedAsset = pack.Assets[0].Id, Fields = new() { ["text0"] = "Draft" } }.Save(Path("a.jwdraft"));
        AssetPackDraft draft = AssetPackDraft.Open(Path("a.jwdraft"));
        // SelectedKind comes back as 5, the selected asset's template, and SelectedLegacyId as
        // that asset's id.
        Assert.Equal((5, pack.Assets[0].Id, "Draft"), (draft.SelectedKind, draft.SelectedLegacyId, draft.Fields["text0"]));
        CustomAssetPack restored = draft.RestorePack(pack);
        // Both are raised to version 8 so Encode accepts the HD art; equal bytes then show that
        // the draft restored the whole pack.
        pack.Version = restored.Version = 8;
        Assert.Equal(pack.Encode(), restored.Encode());
    }

    [Fact]
    public void NewerPackVersionIsRefused()
    {
        byte[] bytes = Pack("New").Encode();
        // Overwrites the encoded version, an int at byte 8, with one past MaximumVersion. Decode
        // refuses it, and Encode refuses such a version as well.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), MaximumVersion + 1);
        Assert.Contains("Update the editor", Assert.Throws<InvalidDataException>(() => Decode(bytes)).Message);
        Assert.Throws<InvalidDataException>(() => new CustomAssetPack { Version = MaximumVersion + 1 }.Encode());
    }

    [Fact]
    public void MergeFilesRenamesAClashingIdentity()
    {
        Guid shared = Guid.NewGuid();
        // Both packs use the same asset id; merging keeps the first pack's id and gives the second
        // asset a new one.
        var result = AssetPackMerger.MergeFiles([Saved(Pack("A", shared), "a.jwassets"), Saved(Pack("B", shared), "b.jwassets")]);
        Assert.Equal(2, result.Pack.Assets.Select(a => a.Id).Distinct().Count());
        Assert.Equal(shared, result.Pack.Assets[0].Id);
        // The identical map-wide sound is kept once.
        Assert.Equal((1, 1, 1), (result.RemappedIdentities, result.SharedSounds, result.Pack.Sounds.Count));
        // The merged pack must still survive an encode and decode with both assets.
        Assert.Equal(2, Decode(result.Pack.Encode()).Assets.Count);
    }

    [Fact]
    public void SaveNewWritesTheMergedPackAsANewFileOnly()
    {
        var result = AssetPackMerger.Merge([Pack("A"), Pack("B")], "Merged");
        // The returned hash must equal the one a reference records from the file. A second SaveNew
        // to the same path throws rather than overwriting.
        string hash = AssetPackMerger.SaveNew(result, Path("m.jwassets"));
        var reference = AssetPackReference.FromFile(Path("m.jwassets"));
        Assert.Equal((hash, 2), (reference.Sha256, Assert.Single(AssetPackDependencies.ReadPacks([reference])).Pack.Assets.Count));
        Assert.Throws<IOException>(() => AssetPackMerger.SaveNew(result, Path("m.jwassets")));
    }

    [Fact]
    public void BudgetCountsThePack()
    {
        CustomAssetPack pack = Pack("Budget");
        byte[] bytes = pack.Encode();
        var report = AssetPackBudget.Measure(pack);
        // The counts trace back to Pack: one 2×2 frame gives 4 classic bytes, three samples give 3
        // sound bytes, and there are no HD frames.
        Assert.Equal((1, 4L, 1, 3L, 0), (report.Assets[0].Frames, report.Assets[0].ClassicBytes, report.SoundCount, report.SoundBytes, report.HdFrames));
        Assert.Equal(bytes.Length, report.PackBytes);
        Assert.Equal(report.PackBytes, report.ResidentCharge);
    }

    [Fact]
    public void ReadPacksRefusesAChangedPack()
    {
        CustomAssetPack pack = Pack("Dep");
        // The reference records the file's hash at this first save. Saving again under a new name
        // changes the bytes, so ReadPacks refuses the file with a message containing "changed".
        var reference = AssetPackReference.FromFile(Saved(pack, "d.jwassets"));
        Assert.Equal("Dep", Assert.Single(AssetPackDependencies.ReadPacks([reference])).Pack.Name);
        pack.Name = "Edited";
        Saved(pack, "d.jwassets");
        Assert.Contains("changed", Assert.Throws<InvalidDataException>(() => AssetPackDependencies.ReadPacks([reference])).Message);
    }

    [Fact]
    public void DecodeSaveFindsTheIndependentAsset()
    {
        CustomAssetPack pack = Pack("Save");
        var reference = AssetPackReference.FromFile(Saved(pack, "s.jwassets"));
        // The block starts with "JWAI" and then holds a two-byte value per slot from byte 8, so
        // slot 1 is at 8 + 2 and slot 2 at 8 + 4.
        var block = new byte[1208];
        "JWAI"u8.CopyTo(block);
        block[4] = 1;
        // Slot 1 takes pack 0's first independent asset (raw 1); slot 2 is an inactive entity.
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(8 + 2), 1);
        var instance = Assert.Single(CustomAssetInstances.DecodeSave(block, [reference], Map()));
        Assert.Equal(new CustomMapFile.AssetInstance(96, pack.Assets[0].Id), instance);
        // A value in slot 2, which the map holds as inactive, makes DecodeSave refuse the whole
        // block.
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(8 + 4), ushort.MaxValue);
        Assert.Throws<InvalidDataException>(() => CustomAssetInstances.DecodeSave(block, [reference], Map()));
    }

    [Fact]
    public void InstallCopiesTheMapAndItsPackAndFindsTheConflict()
    {
        var reference = AssetPackReference.FromFile(Saved(Pack("Installed"), "i.jwassets"));
        string game = Directory.CreateDirectory(Path("game")).FullName;
        CustomMapFile map = CustomMapFile.FromMap(Map(), "Island");
        map.Info.AssetPacks = [reference];
        map.Save(Path("Island.jwmap"));

        // Returns the path of the installed map. The pack is copied beside it, under Assets, named
        // by its lowercase hash.
        string installed = CustomContentDeployment.Install(Path("Island.jwmap"), game, default, InstallConflict.Refuse);
        Assert.Equal(System.IO.Path.Combine(game, "CustomContent", "Maps", "Island.jwmap"), installed);
        Assert.True(AssetPackDependencies.FileMatches(System.IO.Path.Combine(game, "CustomContent", "Maps", "Assets", reference.Sha256.ToLowerInvariant() + ".jwassets"), reference.Sha256));
        // The same map installs again without a conflict; a changed one meets the installed copy.
        Assert.Null(CustomContentDeployment.FindInstallConflict(Path("Island.jwmap"), game));
        // Renaming changes the saved map, so it no longer matches the installed copy. Refuse then
        // throws, and KeepBoth installs it as "Island (2)".
        map.Info.Name = "Island 2";
        map.Save(Path("Island.jwmap"));
        Assert.Equal(installed, CustomContentDeployment.FindInstallConflict(Path("Island.jwmap"), game));
        Assert.Throws<InstallConflictException>(() => CustomContentDeployment.Install(Path("Island.jwmap"), game, default, InstallConflict.Refuse));
        Assert.EndsWith("Island (2).jwmap", CustomContentDeployment.Install(Path("Island.jwmap"), game, default, InstallConflict.KeepBoth));
    }

    [Fact]
    public void MergeKeepsIdenticalSharedIdentitiesOnceAndSettlesDifferingOnes()
    {
        Guid id = Guid.NewGuid();
        // Two identical assets sharing an id merge into one under the FileHash rule.
        Assert.Single(AssetPackMerger.Merge([Pack("A", id), Pack("B", id)], "M", AssetPackMerger.SharedIdentity.FileHash).Pack.Assets);
        CustomAssetPack a = Pack("A", id), b = Pack("B", id);
        b.Assets[0].Frames[0].Pixels = [9, 9, 9, 9];
        // With the pixels now different, FileHash throws and reports the id, both pack names and
        // both pack ids.
        var conflict = Assert.Throws<AssetPackMerger.SharedIdentityConflict>(() => AssetPackMerger.Merge([a, b], "M", AssetPackMerger.SharedIdentity.FileHash));
        Assert.Equal((id, "A", "B", a.Id, b.Id), (conflict.Conflicts[0].Id, conflict.Conflicts[0].FirstPackName, conflict.Conflicts[0].SecondPackName, conflict.FirstPack, conflict.SecondPack));
        // DuplicateUnity keeps the first pack's copy (pixels 1–4) and lists the second pack's copy
        // as the one that lost.
        var first = AssetPackMerger.Merge([a, b], "M", AssetPackMerger.SharedIdentity.DuplicateUnity);
        Assert.Equal([1, 2, 3, 4], Assert.Single(first.Pack.Assets).Frames[0].Pixels);
        Assert.Equal([(b.Id, id)], first.LosingSharedCopies());
        // SkipConflicts keeps the later copy instead, as its pixels of 9 show.
        var second = AssetPackMerger.Merge([a, b], "M", AssetPackMerger.SharedIdentity.SkipConflicts);
        Assert.Equal([9, 9, 9, 9], Assert.Single(second.Pack.Assets).Frames[0].Pixels);
        // The older rule renames the repeat, and says which pack's identity became which.
        var renamed = AssetPackMerger.Merge([a, b]);
        Assert.Equal(renamed.Pack.Assets[1].Id, renamed.Renamed[(b.Id, id)]);
        Assert.Equal(new[] { a.Id, b.Id }.ToHashSet(), renamed.RemovedPackIds);
    }

    [Fact]
    public void AutoHdArtUpscalesAFrameWithItsTeamColour()
    {
        var palette = Enumerable.Range(0, 256).Select(i => new JurassicWar.Core.Graphics.Rgba32((byte)i, 0, 0, 255)).ToArray();
        var frame = new Frame { Width = 2, Height = 1, Pixels = [0, 192] };
        HdArt art = AutoHdArt.ForFrame(frame, palette);
        // A 2×1 frame becomes 8×4, four times larger on each side, with 6 bytes for each HD pixel:
        // 32 pixels × 6 = 192 bytes.
        Assert.Equal((8, 4, 8 * 4 * 6), (art.Width, art.Height, art.Data.Length));
        Assert.Null(art.Problem(2, 1, art.Data.Length));
        Assert.Equal(0, art.Data[3]);                          // index 0 stays clear
        // Byte 16 is the first byte of the fifth HD pixel, the first one drawn from source pixel
        // 1, and holds 192 from the test palette. Byte 128 + 8 lies past the 128 RGBA bytes and
        // reads 255 for that same pixel.
        Assert.Equal((192, 255), (art.Data[4 * 4], art.Data[8 * 4 * 4 + 4 * 2]));   // index 192 is team colour
        Assert.True(AutoHdArt.IsAutomatic(art.Data, AutoHdArt.ForFrame(frame, palette).Data));
        // A 32×32 tile becomes 128×128 at 6 bytes per pixel.
        Assert.Equal(128 * 128 * 6, AutoHdArt.ForTile(new byte[32 * 32], palette).Data.Length);
    }

    [Fact]
    public void LevelPriceFollowsTrainerThenUnitThenOriginal()
    {
        var trainer = new Definition { ProducedTierCosts = [null, 40], ProducedUnitCost = 30 };
        var unit = new Definition { TierCosts = [12], Cost = 10 };
        // Level n reads index n − 1 of a tier list. Trainer level 2 finds 40; level 1 finds null
        // and falls back to the trainer's recruit food of 30.
        Assert.Equal((40, "trainer level price"), Fix166Assets.LevelPrice(trainer, unit, 2, 5));
        Assert.Equal((30, "trainer recruit food"), Fix166Assets.LevelPrice(trainer, unit, 1, 5));
        Assert.Equal((12, "unit level price"), Fix166Assets.LevelPrice(null, unit, 1, 5));
        // With no trainer, level 2 is past the unit's one-entry list, so the unit's food of 10
        // applies. With nothing set at all, the original 5 is returned.
        Assert.Equal((10, "unit food"), Fix166Assets.LevelPrice(null, unit, 2, 5));
        Assert.Equal((5, "original"), Fix166Assets.LevelPrice(null, new Definition(), 2, 5));
    }

    [Fact]
    public void DetectCellsFindsTheGridOfASheet()
    {
        // Two 8×8 cells side by side, each with a 2×2 dot; then one dot across the cell edge.
        byte[] Sheet(params int[] xs) { var bgra = new byte[16 * 8 * 4]; foreach (int x in xs) for (int y = 3; y < 5; y++) bgra[(y * 16 + x) * 4 + 3] = bgra[(y * 16 + x + 1) * 4 + 3] = 255; return bgra; }
        // Dots at x 3–4 and 11–12 each sit inside an 8-pixel cell, so the grid is found. A dot at
        // x 7–8 straddles the edge at x 8, so no grid is found.
        Assert.Equal((8, 8), Fix166Assets.DetectCells(Sheet(3, 11), 16, 8));
        Assert.Null(Fix166Assets.DetectCells(Sheet(7), 16, 8));
    }

    [Fact]
    public void ImportedHdCountsMagentaOutsideTeamAreas()
    {
        var frame = new Frame { Width = 1, Height = 1, Pixels = [5] };
        byte[] rgba = new byte[16 * 4];
        // Sixteen magenta pixels for a 1×1 frame; only the first three are opaque.
        for (int i = 0; i < 16; i++) (rgba[i * 4], rgba[i * 4 + 2], rgba[i * 4 + 3]) = (255, 255, (byte)(i < 3 ? 255 : 0));
        Fix166Assets.HdArtForImport(rgba, frame, false, out int leftover);
        Assert.Equal(3, leftover);
        frame.Pixels = [193];
        // With index 193 in place of 5, the same opaque magenta no longer counts as leftover.
        Fix166Assets.HdArtForImport(rgba, frame, false, out leftover);
        Assert.Equal(0, leftover);
    }

    [Fact]
    public void SheetSlicesInReadingOrderAndOneGroupPerRowWithoutEmptyCells()
    {
        // Three 2×2 cells across, two down, a 1 px margin and 2 px spacing (12 × 8 px); the last cell is empty.
        byte[] rgba = new byte[12 * 8 * 4];
        // With a 1 px margin and 2 px spacing, cell lefts fall at 1, 5 and 9 and tops at 1 and 5.
        // One opaque pixel is set in each cell except (9, 5).
        foreach (var (left, top) in new[] { (1, 1), (5, 1), (9, 1), (1, 5), (5, 5) }) rgba[(top * 12 + left) * 4 + 3] = 255;
        var cells = JurassicWar.Editor.SpriteSheetSlice.Cells(rgba, 12, 8, 2, 2, false, 1, 2, true);
        Assert.Equal([(1, 1), (5, 1), (9, 1), (1, 5), (5, 5)], cells.Select(Assert.Single));
        var rows = JurassicWar.Editor.SpriteSheetSlice.Cells(rgba, 12, 8, 2, 2, true, 1, 2, true);
        Assert.Equal([[(1, 1), (5, 1), (9, 1)], [(1, 5), (5, 5)]], rows);
        // With skipEmpty off, the empty sixth cell is kept: 3 × 2 = 6 groups of one cell each.
        Assert.Equal(6, JurassicWar.Editor.SpriteSheetSlice.Cells(rgba, 12, 8, 2, 2, false, 1, 2, false).Count);
    }

    [Fact]
    public void PngFolderHdIsTheFramesArtWithoutItsTeamPlane()
    {
        var frame = new Frame { Width = 1, Height = 1, Pixels = [193] };
        byte[] rgba = Enumerable.Range(0, 16).SelectMany(i => new byte[] { (byte)i, 40, 80, 255 }).ToArray();
        // A 1×1 frame takes 4×4 HD pixels: 16 × 6 bytes of data, of which export gives back
        // exactly the 16 × 4 RGBA bytes passed in.
        HdArt art = HdArt.FromRgba(rgba, frame);
        Assert.Equal(16 * 6, art.Data.Length);
        Assert.Equal(rgba, Fix166Assets.HdExportRgba(art));
    }

    [Fact]
    public void RecolouredHdCopyNeedsVersionTwoForItsIndependenceAndEightForItsHd()
    {
        // The copy Recolour adds to a new studio pack (version 1): independent, with HD art.
        var palette = Enumerable.Range(0, 256).Select(i => new JurassicWar.Core.Graphics.Rgba32((byte)i, 0, 0, 255)).ToArray();
        var frame = new Frame { Width = 1, Height = 1, Pixels = [5] };
        frame.Hd = AutoHdArt.ForFrame(frame, palette);
        var pack = new CustomAssetPack { Assets = [new Definition { Name = "Copy", Template = 5, Independent = true, Frames = [frame] }] };
        // At version 1 the independent asset is refused first, with a message naming version 2. At
        // version 2 the HD art is refused, naming version 8.
        Assert.Contains("version 2", Assert.Throws<InvalidDataException>(pack.ValidateEncoding).Message);
        pack.Version = 2;
        Assert.Contains("version 8", Assert.Throws<InvalidDataException>(pack.ValidateEncoding).Message);
        pack.Version = 8;
        pack.ValidateEncoding();
    }

    [Fact]
    public void EveryTemplatesOriginalStatsPassTheStatLimitsAndAStatPastAByteDoesNot()
    {
        // The studio shows BaseStats (the shipped tables have no rows) and ApplyProperties checks them.
        foreach (int template in Enumerable.Range(1, 39))
            ValidateStats(template, JurassicWar.Editor.BaseStats.Ordered(template));
        // A first stat of 256 does not fit a byte and must be refused for a building template.
        Assert.Throws<InvalidDataException>(() => ValidateStats(26, [256, 0, 0, 0, 255, 200]));
    }

    [Fact]
    public void SanctuaryConstructorAndBarracksOutputsAreCompatible()
    {
        // The studio offers (and keeps) a custom output only where CanProduce allows it.
        Assert.True(CanProduce(26, 4));
        Assert.True(CanProduce(4, 30));
        Assert.True(CanProduce(27, 2));
        Assert.True(CanProduce(33, 7));
        // The pairs listed are allowed; 27 may produce 2 but not 5.
        Assert.False(CanProduce(27, 5));
    }

    [Fact]
    public void SceneryListsTheAmbienceSlot() =>
        Assert.Contains(JurassicWar.Editor.RetailSoundCatalog.ForTemplate(40, false), s => s.Resource == 0);

    [Fact]
    public void PngFolderNamesKeepTheirExtension() =>
        Assert.Equal("pose 01 02.png", Fix166Assets.NormalisedArtName("Pose 01 - 02.png"));
}
