using System.Text.Json;
using JurassicWar.Core.Maps;

namespace JurassicWar.Tests;

// The Spell & Tribe Studio's preset library (.jwrules), saved and loaded through WorldRules.Library.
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
}
