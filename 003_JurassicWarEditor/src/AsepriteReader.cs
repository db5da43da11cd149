using System.IO;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>Aseprite files for the studio: Core's AsepriteFile reads them (a .json sheet's image is
/// decoded here), and tags are matched to the asset's poses by their labels.</summary>
internal static class AsepriteReader
{
    internal static AsepriteFile.Document Read(string path) => AsepriteFile.Read(path, image =>
    {
        var source = AssetImageImporter.Read(image);
        return (ArtworkScaling.Rgba(source), source.PixelWidth, source.PixelHeight);
    });

    /// <summary>Each tag that names a pose, read as Import folder… reads a file name ("Pose 05", "pose5",
    /// "Fall right 1" or a pose number), gives that slot its frames; a tag that names no pose comes
    /// back with no frames. Frames outside every tag are returned by index.</summary>
    internal static (List<(string Tag, CustomAssetPack.Frame[] Frames)> Named, List<int> Anonymous) Assign(AsepriteFile.Document sheet,
        int template, IReadOnlyDictionary<int, string> labels, IReadOnlyDictionary<int, (int Width, int Height)> sizes, IndexedSpriteConverter converter)
    {
        var named = new List<(string, CustomAssetPack.Frame[])>();
        var tagged = new HashSet<int>();
        foreach (var tag in sheet.Tags)
        {
            for (int i = tag.From; i <= tag.To; i++) tagged.Add(i);
            var slot = FolderPoseImport.Parse(tag.Name + ".png", template, labels.Keys.ToArray(), k => labels[k])?.Slot;
            if (slot is not { } s) { named.Add((tag.Name, [])); continue; }
            var frames = Enumerable.Range(tag.From, tag.To - tag.From + 1).Select(i => sheet.Frames[i]).ToArray();
            if (frames.Any(f => f.Width > sizes[s].Width || f.Height > sizes[s].Height))
                throw new InvalidDataException($"Tag {tag.Name} has frames over {sizes[s].Width} x {sizes[s].Height} pixels.");
            named.Add((tag.Name, frames.Select(f =>
            {
                // Placed as every other image import places new art (IndexedSpriteConverter.MakeFrame).
                var frame = IndexedSpriteConverter.MakeFrame(converter.ClassicPixels(Bgra(f.Rgba), f.Width, f.Height),
                    f.Width, f.Height, s, SpellAnimationCatalog.IsTemplate(template));
                frame.Ticks = Math.Clamp((int)Math.Round(f.DurationMs / 55d), 1, 120);
                return frame;
            }).ToArray()));
        }
        return (named, Enumerable.Range(0, sheet.Frames.Count).Where(i => !tagged.Contains(i)).ToList());
    }

    /// <summary>RGBA to BGRA (the converter takes BGRA).</summary>
    internal static byte[] Bgra(byte[] rgba)
    {
        var bgra = (byte[])rgba.Clone();
        for (int i = 0; i + 3 < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        return bgra;
    }
}

/// <summary>The largest frame a pose takes.</summary>
internal static class FrameSize
{
    /// <summary>Every pose takes frames up to the importer's 512-pixel side.</summary>
    internal const int MaximumSide = 512;

    internal static (int Width, int Height) Dimensions(int slot) => (MaximumSide, MaximumSide);
}

/// <summary>How untagged frames form poses for a template: a spell animation is one loop, any other
/// asset takes one still frame per pose.</summary>
internal sealed record StargazerForm(int Template, bool Spell)
{
    internal static StargazerForm Of(int template, bool spell) => new(template, spell);
}

/// <summary>Splits a sheet's untagged frames into the poses their form gives, in frame order.</summary>
internal static class Stargazer
{
    internal static IEnumerable<int[]> VerifySequence(AsepriteFile.Document sheet, IReadOnlyList<int> anonymous, StargazerForm form)
    {
        if (anonymous.Any(i => i < 0 || i >= sheet.Frames.Count))
            throw new InvalidDataException("The Aseprite file names a frame it does not hold.");
        if (anonymous.Count == 0) return [];
        return form.Spell ? [anonymous.ToArray()] : anonymous.Select(i => new[] { i });
    }
}
