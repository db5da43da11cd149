using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using JurassicWar.Core.Maps;
using JurassicWar.Editor;

namespace JurassicWar.Tests;

// The Spell & Tribe Studio's preset library (.jwrules), saved and loaded through WorldRules.Library;
// the map check's item chain and overlap rules, the format a scripted event needs, and the pictures
// an installed or exported map carries, and the animated portraits stored beside it.
public class RulesTests
{
    [Fact]
    public void PresetLibraryRoundTrips()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jwrules");
        try
        {
            new WorldRules.Library
            {
                Spells = [new() { Bit = 8, Name = "Mending", UnlockMp = 40, Cost = 12, Power = 25 }],
                Tribes = [new() { Slot = 2, Name = "River clan", StartingFood = 500, ColorRgb = 0x1A2B3C }]
            }.Save(path);
            var loaded = WorldRules.Library.Load(path);
            Assert.Equal(("Mending", 40, 12, 25), (loaded.Spells[0].Name, loaded.Spells[0].UnlockMp, loaded.Spells[0].Cost, loaded.Spells[0].Power));
            Assert.Equal((2, "River clan", (uint?)500, (uint?)0x1A2B3C), (loaded.Tribes[0].Slot, loaded.Tribes[0].Name, loaded.Tribes[0].StartingFood, loaded.Tribes[0].ColorRgb));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PresetLibraryRefusesForeignFormatAndInvalidRules()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jwrules");
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(new WorldRules.Library { Format = "another-format" }));
            Assert.Throws<InvalidDataException>(() => WorldRules.Library.Load(path));
            // Two variants of one spell slot are refused before anything is written.
            File.Delete(path);
            Assert.Throws<InvalidDataException>(() => new WorldRules.Library { Spells = [new(), new()] }.Save(path));
            Assert.False(File.Exists(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void StudioCatalogOfTheShippedTablesListsTheUnits()
    {
        // The shipped tables hold no rows and no "tribes" table: the units come from GameNames and
        // BaseStats, and a tribe's heritage reads as no rows.
        var catalog = new JurassicWar.Editor.Combat.CombatCatalog();
        Assert.Equal(Enumerable.Range(1, 39), catalog.Units.Select(u => u.Id));
        Assert.Equal(("Wizard", 45, 30, 25, 25, 30), catalog.Units.Where(u => u.Id == 6).Select(u => (u.Name, u.HP, u.MP, u.OP, u.DP, u.VP)).Single());
        Assert.Equal("Barracks", catalog.Units.Single(u => u.Id == 27).Name);
        Assert.Empty(catalog.Rows("tribes"));
    }

    [Fact]
    public void ExchangeOfTheShippedTablesUsesASupplyWithoutAnItemRow()
    {
        // A Tyrannosaurus hits a 20 HP Elf for 12: below half HP, the Elf's apple has no item row
        // and restores 0 instead of ending the exchange.
        var catalog = new JurassicWar.Editor.Combat.CombatCatalog();
        var elf = new JurassicWar.Editor.Combat.CombatCatalog.Fighter(catalog.AtLevel(5, 1), 20, 0, 0, 0, 12, 1);
        var duel = new JurassicWar.Editor.Combat.CombatCatalog.Duel(catalog, new(catalog.AtLevel(14, 1), 200, 0, 0, 0), elf);
        Assert.EndsWith("supply restores 0 HP · target 8 HP", duel.Step());
        Assert.Equal(0, elf.Supplies);
    }

    // A 4×3 map: GI 190 lists OB slots 1, 2 and 3 (each a living entity of tribe 2 at the tile
    // given); OI has room for three items.
    static PwarMap Map(params (byte Id, int X, int Y)[] entities)
    {
        byte[] gi = new byte[7072], ob = new byte[600 * 96];
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(74), 4);
        BinaryPrimitives.WriteUInt16LittleEndian(gi.AsSpan(78), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(190), entities.Length == 0 ? 0u : 96);
        for (int i = 0; i < entities.Length; i++)
        {
            int o = (i + 1) * 96;
            ob[o] = entities[i].Id; ob[o + 1] = ob[o + 2] = 2; ob[o + 10] = 40;
            BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(o + 43), (ushort)(entities[i].X * 32));
            BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(o + 45), (ushort)(entities[i].Y * 32));
            if (i + 1 < entities.Length) BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(o + 92), (uint)(o + 96));
        }
        return new([1], gi, ob, new byte[4 * 16], [4], new byte[12], [5], new byte[2 * 176 * 4], new byte[12]);
    }

    [Fact]
    public void CheckFollowsTheItemChainToItsLoop()
    {
        PwarMap map = Map();
        // GI 206 starts at slot 1: item 5 at 1,1, then slot 2: item 40 at 9,9, whose link leads back to slot 1.
        map.GI[206] = 16;
        map.OI[16] = 5; map.OI[17] = map.OI[18] = 1; map.OI[28] = 32;
        map.OI[32] = 40; map.OI[33] = map.OI[34] = 9; map.OI[44] = 16;
        var result = MapIntegrityValidator.Validate(map);
        var loop = Assert.Single(result.Issues, i => i.Severity == MapIntegrityValidator.Severity.Error);
        Assert.Equal(("OI slot 2", "The item chain loops back to OI slot 1."), (loop.Area, loop.Message));
        Assert.Equal(2, result.Issues.Count(i => i.Area == "OI slot 2" && i.Severity == MapIntegrityValidator.Severity.Warning));
        Assert.Equal(32, ValidationNavigationTarget.ForIssue(loop.Area, loop.Message, map.Width).ItemOffset);
    }

    [Fact]
    public void CheckFindsGroundEntitiesThatOverlap()
    {
        // A hut covers 0-2,0-1: the unit at 1,1 stands in it, the flying unit (11) may.
        var result = MapIntegrityValidator.Validate(Map((26, 0, 0), (5, 1, 1), (11, 1, 1)));
        var overlap = Assert.Single(result.Issues);
        Assert.Equal(("OB", "Ground entities in slots 1 and 2 overlap at tile 1,1."), (overlap.Area, overlap.Message));
        Assert.Equal(96, ValidationNavigationTarget.ForIssue(overlap.Area, overlap.Message, 4).EntityOffset);
    }

    [Fact]
    public void MapWithOnePlainEventSavesAsFormat4()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jwmap");
        try
        {
            var file = CustomMapFile.FromMap(Map((5, 1, 1)), "Event");
            file.Info.Triggers = [new() { Name = "Hello", Activation = "GameStart", Events = [new() { Kind = "Message", Text = "Hi" }] }];
            file.Save(path);
            var loaded = CustomMapFile.Load(path).Info;
            Assert.Equal((4, CustomMapFile.RulesFor(4)), (loaded.Version, loaded.Rules));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void InstallAndExportCarryTheMessagePortrait()
    {
        string dir = Directory.CreateTempSubdirectory("jw-rules-").FullName;
        try
        {
            string sha = Fix166Events.StorePicture(Fix166Events.EncodeBmp24(8, 8, new byte[8 * 8 * 3]), dir);
            var file = CustomMapFile.FromMap(Map((5, 1, 1)), "Portrait");
            file.Info.Triggers = [new() { Name = "Hello", Activation = "GameStart", Events = [new() { Kind = "Message", Text = "Hi", Portrait = sha }] }];
            string source = Path.Combine(dir, "Portrait.jwmap");
            file.Save(source);
            // The install's snapshot is the document alone in another folder, its pictures copied with it.
            string cache = Directory.CreateDirectory(Path.Combine(dir, "cache")).FullName, snapshot = Path.Combine(cache, "Portrait.jwmap");
            File.Copy(source, snapshot);
            var (pictures, folders) = CustomContentDeployment.PictureSources(source);
            Fix166Events.CopyPictures(pictures, folders, cache);
            Assert.Equal(0, CustomContentDeployment.MissingPictures(snapshot));

            string game = Directory.CreateDirectory(Path.Combine(dir, "game")).FullName;
            CustomContentDeployment.Install(snapshot, game, default, InstallConflict.Refuse);
            Assert.True(File.Exists(Path.Combine(game, "CustomContent", "Maps", "Pictures", sha + ".bmp")));
            CustomContentDeployment.Export(source, Path.Combine(dir, "Portrait.zip"), default);
            using var zip = ZipFile.OpenRead(Path.Combine(dir, "Portrait.zip"));
            Assert.NotNull(zip.GetEntry("Pictures/" + sha + ".bmp"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AnAnimatedPortraitOfLargeFramesIsFittedStoredAndOffered()
    {
        string dir = Directory.CreateTempSubdirectory("jw-rules-").FullName;
        try
        {
            // Two 640x480 frames, as a GIF gives them: the import fits each frame into 512x512.
            var (w, h) = AnimatedPortraits.FitFrame(640, 480, 2);
            string sha = AnimatedPortraits.StoreStrip(AnimatedPortraits.BuildStrip([new byte[w * h * 3], new byte[w * h * 3]], w, h), 2, dir, "Wave", 120, true);
            var entry = Assert.Single(AnimatedPortraits.Library(dir, null));
            Assert.Equal((sha, 2, w * 2), (entry.Sha, entry.Frames, entry.Width));
        }
        finally { Directory.Delete(dir, true); }
    }
}
