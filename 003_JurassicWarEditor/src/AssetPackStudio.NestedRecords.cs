using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Maps;
using Microsoft.Win32;
using SkiaSharp;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    private sealed partial record PoseChoice;

    /// <summary>One matchup dot.</summary>
    public sealed class MatchupRow : INotifyPropertyChanged
    {
        public BitmapSource? Thumbnail { get; set; }
        public int Id { get; set; }
        public string Family { get; set; } = "";
        private string _dealt = "100";
        /// <summary>
        /// Raises PropertyChanged only when the text actually differs, so assigning the same value
        /// sends no notification.
        /// </summary>
        public string Dealt { get => _dealt; set { if (_dealt != value) { _dealt = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Dealt))); } } }
        private string _received = "100";
        public string Received { get => _received; set { if (_received != value) { _received = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Received))); } } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed record ProductChoice(Guid? Id, string Name)
    {
        /// <summary>
        /// List controls show Name; Id may be null.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// The file a cached decode was taken from: size + last write + creation, plus the content
    /// hash the cache was saved with.
    /// </summary>
    internal sealed record SourceStamp(long Length, DateTime Written, DateTime Created, string Hash = "")
    {
        /// <summary>
        /// Returns null for a missing file, a reparse point or any of the caught errors, so
        /// Unchanged treats the cache as stale. Hash stays empty here; Unchanged copies the stored
        /// hash in, so only length and times are compared.
        /// </summary>
        internal static SourceStamp? Of(string path)
        {
            try
            {
                var i = new FileInfo(path);
                // UTC times keep the stamp independent of the local time zone.
                return i.Exists && (i.Attributes & FileAttributes.ReparsePoint) == 0
                    ? new SourceStamp(i.Length, i.LastWriteTimeUtc, i.CreationTimeUtc) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            { return null; }
        }

        /// <summary>Every editor surface's "is this cache still good?" test.</summary>
        internal static bool Unchanged(string path, string? expected, SourceStamp? stamp) =>
            Fix166Assets.AssetCaches
            && expected is not null && stamp is not null
            && stamp.Hash.Equals(expected, StringComparison.OrdinalIgnoreCase)
            && Of(path) is { } current && current with { Hash = stamp.Hash } == stamp;
    }

    /// <summary>A source image's content hash.</summary>
    private sealed record PayloadHash(string Value);

    /// <summary>What the publish pipeline decided about the upscaled textures.</summary>
    internal sealed record UpscaleCounts(
        int Frames, int Tiles, int Sidebar, int Icons, int Cursors, int SkippedOriginal,
        int Menus = 0)
    {
        /// <summary>
        /// SkippedOriginal is left out. For example, 10 frames, 4 tiles, 2 sidebar, 3 icons, 1
        /// cursor and 0 menus give 20, however many were skipped.
        /// </summary>
        public int Total => Frames + Tiles + Sidebar + Icons + Cursors + Menus;
    }

    /// <summary>The authored frames, with how many were fitted and animated.</summary>
    private sealed record PreparedImages(
        CustomAssetPack.Frame[] Frames, int Fitted = 0, int Animated = 0);

    private sealed record InterfaceChoice(int Key, ImageSource Thumbnail, string Label);

    /// <summary>A sheet of cells together with the cell size, offsets and cell count.</summary>
    internal sealed partial record SheetExport(BitmapSource Bitmap, int CellWidth, int CellHeight,
        int LeftOffset, int TopOffset, int Count);
}
