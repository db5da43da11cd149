using System.Buffers.Binary;
using JurassicWar.Core.Maps;
using static JurassicWar.Core.Maps.CustomAssetPack;

namespace JurassicWar.Tests;

public sealed class AssetPackTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jw-packs-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);
    private string Path(string name) => System.IO.Path.Combine(_dir, name);

    // One independent template-5 asset with a 2×2 frame, and one map-wide sound.
    private static CustomAssetPack Pack(string name, Guid? asset = null) => new()
    {
        Name = name, Version = 2,
        Assets = [new Definition { Id = asset ?? Guid.NewGuid(), Name = "Raptor", Template = 5, Independent = true,
            Frames = [new Frame { Slot = 0, Width = 2, Height = 2, X = 3, FlippedX = 27, LinkMirrorX = true, Pixels = [1, 2, 3, 4] }] }],
        Sounds = [new Sound { Resource = 3, Name = "Roar", Samples = [128, 140, 116] }],
    };

    private string Saved(CustomAssetPack pack, string name) { pack.SaveStreamed(Path(name)); return Path(name); }

    // A 4×3 map whose entity list holds slot 1, an entity of template 5.
    private static PwarMap Map()
    {
        byte[] gi = new byte[7072], ob = new byte[600 * 96];
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(74), 4);
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(78), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(190), 96);
        ob[96] = 5; ob[97] = 2; ob[98] = 2; ob[106] = 40;
        BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(96 + 43), 32);
        return new([1, 2, 3], gi, ob, new byte[64], [4], new byte[12], [5], new byte[2 * 176 * 4], new byte[12]);
    }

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
    public void NewerPackVersionIsRefused()
    {
        byte[] bytes = Pack("New").Encode();
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), MaximumVersion + 1);
        Assert.Contains("Update the editor", Assert.Throws<InvalidDataException>(() => Decode(bytes)).Message);
        Assert.Throws<InvalidDataException>(() => new CustomAssetPack { Version = MaximumVersion + 1 }.Encode());
    }

    [Fact]
    public void MergeFilesRenamesAClashingIdentity()
    {
        Guid shared = Guid.NewGuid();
        var result = AssetPackMerger.MergeFiles([Saved(Pack("A", shared), "a.jwassets"), Saved(Pack("B", shared), "b.jwassets")]);
        Assert.Equal(2, result.Pack.Assets.Select(a => a.Id).Distinct().Count());
        Assert.Equal(shared, result.Pack.Assets[0].Id);
        // The identical map-wide sound is kept once.
        Assert.Equal((1, 1, 1), (result.RemappedIdentities, result.SharedSounds, result.Pack.Sounds.Count));
        Assert.Equal(2, Decode(result.Pack.Encode()).Assets.Count);
    }

    [Fact]
    public void BudgetCountsThePack()
    {
        CustomAssetPack pack = Pack("Budget");
        byte[] bytes = pack.Encode();
        var report = AssetPackBudget.Measure(pack);
        Assert.Equal((1, 4L, 1, 3L, 0), (report.Assets[0].Frames, report.Assets[0].ClassicBytes, report.SoundCount, report.SoundBytes, report.HdFrames));
        Assert.Equal(bytes.Length, report.PackBytes);
        Assert.Equal(report.PackBytes, report.ResidentCharge);
    }

    [Fact]
    public void ReadPacksRefusesAChangedPack()
    {
        CustomAssetPack pack = Pack("Dep");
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
        var block = new byte[1208];
        "JWAI"u8.CopyTo(block);
        block[4] = 1;
        // Slot 1 takes pack 0's first independent asset (raw 1); slot 2 is an inactive entity.
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(8 + 2), 1);
        var instance = Assert.Single(CustomAssetInstances.DecodeSave(block, [reference], Map()));
        Assert.Equal(new CustomMapFile.AssetInstance(96, pack.Assets[0].Id), instance);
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

        string installed = CustomContentDeployment.Install(Path("Island.jwmap"), game, default, InstallConflict.Refuse);
        Assert.Equal(System.IO.Path.Combine(game, "CustomContent", "Maps", "Island.jwmap"), installed);
        Assert.True(AssetPackDependencies.FileMatches(System.IO.Path.Combine(game, "CustomContent", "Maps", "Assets", reference.Sha256.ToLowerInvariant() + ".jwassets"), reference.Sha256));
        // The same map installs again without a conflict; a changed one meets the installed copy.
        Assert.Null(CustomContentDeployment.FindInstallConflict(Path("Island.jwmap"), game));
        map.Info.Name = "Island 2";
        map.Save(Path("Island.jwmap"));
        Assert.Equal(installed, CustomContentDeployment.FindInstallConflict(Path("Island.jwmap"), game));
        Assert.Throws<InstallConflictException>(() => CustomContentDeployment.Install(Path("Island.jwmap"), game, default, InstallConflict.Refuse));
        Assert.EndsWith("Island (2).jwmap", CustomContentDeployment.Install(Path("Island.jwmap"), game, default, InstallConflict.KeepBoth));
    }
}
