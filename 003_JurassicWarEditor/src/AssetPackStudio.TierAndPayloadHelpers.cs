/*
 * Handles the asset pack studio's artwork field edits, per-level tier price boxes, undo memory
 * accounting and Aseprite frame previews. An artwork edit first captures the selected asset and
 * frame into draft fields, then marks timing dirty and stops playback. Tier values move between
 * text boxes and int?[] arrays, where a null entry is a blank box. History size is measured over
 * all undo, redo and current drafts, counting each distinct payload array once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    private void ArtworkFieldsChanged(object sender, TextChangedEventArgs e)
    {
        // Ignore text changes raised while fields are being filled from code, so loading a frame
        // never marks it dirty.
        if (_binding || _artworkFieldsBinding) return;
        // The draft is captured only on the first edit, while neither dirty flag is set, so later
        // edits stay tied to that frame even if the selection moves.
        if (!_artworkOffsetsDirty && !_artworkTimingDirty)
        {
            _artworkDraftAsset = Selected;
            _artworkDraftFrame = Frame();
        }
        // Nothing is marked dirty unless the draft asset still has a clip in the draft frame's
        // slot.
        if (_artworkDraftFrame is null ||
            _artworkDraftAsset?.Clips.Any(c => c.Slot == _artworkDraftFrame.Slot) != true) return;
        _artworkTimingDirty = true;
        Changed();
        _play.IsChecked = false;
    }
    private bool OwnsArtworkFrame(CustomAssetPack.Clip c) => c.Slot == _artworkDraftFrame!.Slot;

    /// <summary>
    /// Returns a copy with the interaction's own level cleared; level is 1-based, so level 2 clears
    /// index 1, and a level past the array end leaves the copy unchanged.
    /// </summary>
    private static int?[]? DropOwn(int?[]? v, ref StudioInteraction a)
    {
        if (v is null || !a.dropOwnLevel) return v;
        var values = v.ToArray();
        if (a.level - 1 < values.Length) values[a.level - 1] = null;
        return values;
    }

    /// <summary>
    /// Trimmed text that parses as an int becomes a boxed int, anything else stays the trimmed
    /// string, so " 12 " gives 12.
    /// </summary>
    internal static object? ProducerFoodKey(string text)
    {
        var t = text.Trim();
        return int.TryParse(t, out var value) ? value : t;
    }

    /// <summary>
    /// Blank text gives a null filter rather than an empty-string key.
    /// </summary>
    internal static object? ProducerKeyFilter(string text) => string.IsNullOrWhiteSpace(text) ? null : ProducerFoodKey(text);

    /// <summary>
    /// Always yields three comma-separated fields, so {5, null} gives "5,,".
    /// </summary>
    internal static string ProducedTierText(int?[]? v) => string.Join(",", Enumerable.Range(0, 3).Select(i => v is not null && i < v.Length && v[i] is { } n ? n.ToString(CultureInfo.InvariantCulture) : ""));
    /// <summary>
    /// Boxes at or beyond levels contribute empty fields, so the field count always equals the box
    /// count.
    /// </summary>
    internal static string TierText(TextBox[] b, int levels) => string.Join(",", b.Select((x, i) => i < levels ? x.Text.Trim() : ""));
    private long AssetHistoryBytes()
    {
        // Reference equality counts an array shared by several snapshots once, while equal-content
        // copies each count.
        var unique = new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
        return _assetUndo.Concat(_assetRedo).Append(_assetHistoryCurrent)
            .Where(d => d is not null).SelectMany(d => d!.Payloads()).Where(unique.Add).Sum(p => p.LongLength);
    }
    /// <summary>
    /// Adds (positive step) or removes (negative step) a draft's payloads from per-payload counts;
    /// total grows when a count rises to one and shrinks when it drops to zero or below, so shared
    /// payloads are sized once.
    /// </summary>
    private static void AccumulatePayloads(AssetPackDraft draft, int step, ref PayloadAggregate a)
    {
        foreach (var payload in draft.Payloads())
        {
            if (payload is null) continue;
            a.counts.TryGetValue(payload, out var count);
            count += step;
            if (count <= 0)
            {
                a.counts.Remove(payload);
                a.total -= payload.Length;
            }
            else
            {
                if (count == 1 && step > 0) a.total += payload.LongLength;
                a.counts[payload] = count;
            }
        }
    }
    /// <summary>
    /// Leaves the box alone while it has keyboard focus, so typing is not overwritten.
    /// </summary>
    internal static void UpdateTierBox(TextBox box, int value) { if (!box.IsKeyboardFocusWithin) box.Text = value.ToString(); }
    private bool OwnsSelectedClip(CustomAssetPack.Clip c) => c.Slot == SelectedSlot;
    private bool OwnsSelectedFrame(CustomAssetPack.Clip c) => c.Slot == SelectedSlot;
    private void SetTierGrid(StackPanel host, TextBox[] boxes, TextBlock[] hints, int levels,
        int?[]? values, int unit, int? own, ref InheritApplicationState a)
    {
        host.Visibility = levels > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Rows carry their zero-based level index in Tag; only indices below levels are shown.
        foreach (var row in host.Children.OfType<DockPanel>())
            row.Visibility = row.Tag is int n && n < levels ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        for (var i = 0; i < boxes.Length; i++)
        {
            boxes[i].Text = values is not null && i < values.Length ? values[i]?.ToString(CultureInfo.InvariantCulture) ?? "" : "";
            // Boxes are editable only when the bound asset is Independent; with no asset they are
            // disabled.
            boxes[i].IsEnabled = a.asset?.Independent ?? false;
            // Levels are 1-based, hence i + 1; when PriceChain is on and an asset is bound, the
            // inherited effective price and its source replace this value.
            int? ownCost = own ?? RetailLevelCost(unit, i + 1);
            string? sourceText = null;
            if (JurassicWar.Core.Maps.Fix166Assets.PriceChain && a.asset is not null)
            {
                var (effective, source) = InheritedLevelPrice(a.asset, Array.ReferenceEquals(boxes, _producedTierCosts), i + 1);
                ownCost = effective;
                sourceText = source;
            }
            hints[i].Text = ownCost is { } inheritedValue
                ? string.Format(CultureInfo.InvariantCulture, TierInherit, inheritedValue) : TierInheritPlain;
            hints[i].ToolTip = sourceText is null ? null : PriceSourceText(sourceText);
        }
    }
    internal static int?[]? ProductionLevels(TextBox[] boxes, int levels)
    {
        // Blank boxes leave null entries; for levels 3 with "10", "", "" the result is {10, null,
        // null}, and all-blank returns null.
        if (levels <= 0) return null; var values = new int?[levels]; for (var i = 0; i < levels; i++)
        {
            var text = boxes[i].Text.Trim();
            if (text.Length == 0) continue;
            // Non-numeric text or values outside 1 to 65535 abort the whole read.
            if (!int.TryParse(text, out var n) || n is < 1 or > 65535) throw new InvalidDataException(TierProblem);
            values[i] = n;
        }
        return values.Any(v => v.HasValue) ? values : null;
    }
    /// <summary>
    /// Swaps the red and blue channels of the frame's RGBA pixels into a frozen BGRA preview.
    /// </summary>
    internal static BitmapSource FramePreview(AsepriteFile.Frame f)
    {
        // Cloned so the frame's own RGBA buffer is not altered by the swap.
        var straight = (byte[])f.Rgba.Clone();
        for (var i = 0; i < straight.Length; i += 4) (straight[i], straight[i + 2]) = (straight[i + 2], straight[i]);
        var image = BitmapSource.Create(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null, straight, f.Width * 4);
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Converts a frame's duration to 55 ms ticks, holding each frame for at least one and at most 120 ticks.
    /// </summary>
    internal static int FrameTicks(AsepriteFile.Frame f) => Math.Clamp((int)Math.Round(f.DurationMs / 55d), 1, 120);
    private sealed record SoundActionRow(int Resource, string Action, string Source, string Name, string Explanation)
    {
        /// <summary>
        /// Resource is padded to three digits, so 7 displays as 007.
        /// </summary>
        public override string ToString() => $"{Action} · {Resource:000} · {Source} · {Name}";
    }
    /// <summary>
    /// Record struct equality compares every field, so a cached image matches only the same source,
    /// sizes and all four hash words.
    /// </summary>
    private readonly record struct AssetImageKey(object Source, int Width, int Height, int OutputWidth, int OutputHeight,
        ulong Hash0, ulong Hash1, ulong Hash2, ulong Hash3);

    private sealed record AssetImageEntry(AssetImageKey Key, BitmapSource Image, long Bytes);
    /// <summary>
    /// Sha starts as an empty array, so it is never null before a digest is stored.
    /// </summary>
    private sealed class DigestEntry { internal ulong Fast; internal byte[] Sha = []; }
    private sealed partial record PoseChoice(int Slot, string Label, BitmapSource Thumbnail)
    {
        /// <summary>
        /// List controls show the label rather than the record's default text.
        /// </summary>
        public override string ToString() => Label;
    }
}
