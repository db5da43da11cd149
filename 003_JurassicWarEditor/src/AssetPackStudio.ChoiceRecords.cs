/*
 * Declares the small records the asset pack studio window lists as choices: recolour sources and
 * poses, tile thumbnails, pack library entries and template families. Several override ToString so
 * a list shows their label or summary.
 */
using System.IO;
using System.Globalization;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using JurassicWar.Core.Maps;
using SkiaSharp;

namespace JurassicWar.Editor;
public sealed partial class AssetPackStudio : Window
{
    internal sealed partial record SheetExport;
    internal sealed record RecolourSource(string Label, int Template, Guid? Asset)
    {
        public override string ToString() => Label;
    }

    internal sealed record RecolourPose(int Slot, string Label, bool Loop, bool Original, IReadOnlyList<CustomAssetPack.Frame> Frames);

    private sealed record TileChoice(int Tile, ImageSource Thumbnail, string Label);
    internal sealed record LibraryEntry(string Path, string Id, string Name, string Author, string[] Assets, string[] Families,
        int Sounds, long Bytes, int Version)
    {
        public ImageSource? Thumbnail { get; init; }
        /// <summary>
        /// Same summary as ToString, exposed as a property so it can be bound.
        /// </summary>
        public string Text => ToString();
        /// <summary>
        /// Size is Bytes divided by 1,048,576 and shown to one decimal, so 3,145,728 bytes reads
        /// 3.0 MiB. The invariant culture keeps the dot, and the file name goes on a second line.
        /// </summary>
        public override string ToString() => string.Format(
            CultureInfo.InvariantCulture,
            "{0} · {1} · {2} assets · {3} sounds · {4} MiB · v{5}\n{6}",
            Name, Author, Assets.Length, Sounds, (Bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture),
            Version, System.IO.Path.GetFileName(Path));
    }
    private sealed record FamilyChoice(string Name, int First, int Last)
    {
        // One template of the family is a choice of its own: First = Last = the template.
        internal int Index => First;
        /// <summary>
        /// Expands the inclusive range First..Last into single-template choices, dropping templates
        /// whose FrameCount is not positive. First 4 and Last 6 yield up to three choices.
        /// </summary>
        internal FamilyChoice[] Templates => Enumerable.Range(First, Last - First + 1)
            .Where(t => CustomAssetPack.FrameCount(t) > 0).Select(t => new FamilyChoice($"Template {t}", t, t)).ToArray();
        public override string ToString() => Name;
    }
}
