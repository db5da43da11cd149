/*
 * Manages the editor window's in-memory caches and some window housekeeping. Sprite images sit in
 * a keyed cache stamped by a use clock, and each insert triggers a trim that evicts the least
 * recently used sprite, along with its paired WPF image, until an estimated byte total fits the
 * budget. Terrain bytes and the map renderer are reused while their archive, palette and tile
 * array stay the same instances, and pack tiles are overlaid on a cloned bank. Undo and redo
 * snapshots are measured and cut down to a 32 MiB limit, with text shared by reference when the
 * UndoShare flag is on. Startup wiring restores and saves the window layout through the settings
 * file, and a map resize clears every selection and drag state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Graphics;
using JurassicWar.Render;
using SkiaSharp;
using WinForms = System.Windows.Forms;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Encodes to PNG in memory and loads that into a BitmapImage. A null or zero-sized bitmap,
    /// missing pixel access or a failed encode all return an empty, uninitialised BitmapImage
    /// instead of throwing.
    /// </summary>
    static BitmapImage BitmapFromSkBitmap(SKBitmap bmp)
    {
        var dest = new BitmapImage();
        if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0) return dest;

        using var pixmap = bmp.PeekPixels();
        if (pixmap == null || pixmap.RowBytes == 0)
        {
            return dest;
        }

        using SKImage? img = SKImage.FromPixels(pixmap);
        if (img == null) return dest;
        using SKData? data = img.Encode(SKEncodedImageFormat.Png, 90);
        if (data == null) return dest;

        using var ms = new MemoryStream();
        data.SaveTo(ms);
        // SaveTo leaves the stream at its end, and BitmapImage reads from the current position, so
        // the stream must be rewound first.
        ms.Position = 0L;
        dest.BeginInit();
        // OnLoad reads the whole stream during EndInit, which is why disposing the stream when the
        // method returns is fine; Freeze then makes the image immutable and usable from other
        // threads.
        dest.CacheOption = BitmapCacheOption.OnLoad;
        dest.StreamSource = ms;
        dest.EndInit();
        dest.Freeze();
        return dest;
    }

    bool TryGetCachedSprite((Guid PackId, int Flat) key, out SKImage? image)
    {
        // A null entry is removed and treated as a miss. The use clock is only advanced when the
        // key differs from the previous lookup, so repeated hits on one sprite cost no dictionary
        // write.
        if (!_spriteCache.TryGetValue(key, out image))
        {
            return false;
        }

        if (image == null)
        {
            _spriteCache.Remove(key);
            _spriteCacheUse?.Remove(key);
            return false;
        }

        if (_lastSpriteCacheKey is not { } last
            || last.PackId != key.PackId
            || last.Flat != key.Flat)
        {
            _spriteCacheUse ??= new Dictionary<(Guid, int), long>();
            _spriteCacheUse[key] = ++_spriteCacheClock;
            _lastSpriteCacheKey = key;
        }

        return true;
    }

    void CacheSprite((Guid PackId, int Flat) key, SKImage? image)
    {
        if (image is null)
        {
            return;
        }

        // Storing a different image under an existing key disposes the old one and drops its WPF
        // conversion; storing the same instance again only refreshes its use stamp.
        if (_spriteCache.TryGetValue(key, out SKImage? previous) && !ReferenceEquals(previous, image))
        {
            _assetImages.Remove(previous);
            previous.Dispose();
        }

        _spriteCache[key] = image;
        _spriteCacheUse ??= new Dictionary<(Guid, int), long>();
        _spriteCacheUse[key] = ++_spriteCacheClock;
        _lastSpriteCacheKey = key;
        TrimPreviewCache();
    }

    long PreviewCacheBytes()
    {
        // Estimates 4 bytes per pixel, so a 64×48 sprite counts as 12,288 bytes. Only BitmapSource
        // values in _assetImages are counted.
        return _spriteCache.Values.Sum(image => (long)image.Width * image.Height * 4)
            + _assetImages.Values.OfType<BitmapSource>().Sum(image => (long)image.PixelWidth * image.PixelHeight * 4);
    }

    void TrimPreviewCache()
    {
        long bytes = PreviewCacheBytes();
        // At least one sprite is always kept, even when that one alone exceeds the budget. The
        // total is reduced as entries go rather than recomputed.
        while (bytes > PreviewCacheBudgetBytes && _spriteCache.Count > 1)
        {
            // The entry with the lowest use stamp goes first; entries without a stamp count as 0
            // and are evicted before any stamped one.
            var oldest = _spriteCache.MinBy(item =>
                _spriteCacheUse is { } usage ? usage.GetValueOrDefault(item.Key) : 0L);
            SKImage image = oldest.Value;
            bytes -= (long)image.Width * image.Height * 4;
            if (_assetImages.Remove(image, out ImageSource? wpf) && wpf is BitmapSource bitmap)
            {
                bytes -= (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
            }
            _spriteCache.Remove(oldest.Key);
            _spriteCacheUse?.Remove(oldest.Key);
            image.Dispose();
        }
    }

    /// <summary>
    /// Disposes every cached sprite, then empties every dictionary derived from them, including the
    /// catalog and the HD cache, so nothing refers to a disposed image.
    /// </summary>
    void ClearSpriteCache()
    {
        foreach (SKImage image in _spriteCache.Values)
        {
            image?.Dispose();
        }
        _spriteCache.Clear();
        _assetImages.Clear();
        _catalog.Clear();
        _spriteCacheUse?.Clear();
        _representativeSprites?.Clear();
        _lastSpriteCacheKey = null;
        ClearHdCache();
    }

    /// <summary>Composites the detail tiles used by <paramref name="bank"/> over its base art.</summary>
    byte[] WithPackTiles(byte[] bank, int set)
    {
        // Returns the caller's array unchanged when no pack tile targets this set. The cached
        // result is reused only when the same bank instance is passed again.
        if (_packTiles == null || !_packTiles.Keys.Any(k => k.TileSet == set)) return bank;
        if (_packTileBanks != null && _packTileBanks.TryGetValue(set, out var cached) && cached.Source == bank) return cached.Combined;
        // The bank is cloned so the base art is never overwritten.
        var combined = (byte[])bank.Clone();
        foreach (var kv in _packTiles)
        {
            // A tile that would run past the end is skipped: slot 9 needs at least 10 ×
            // TileByteSize bytes.
            if (kv.Key.TileSet != set || (kv.Key.Slot + 1) * TileByteSize > combined.Length) continue;
            kv.Value.CopyTo(combined, kv.Key.Slot * TileByteSize);
        }
        if (_packTileBanks != null) _packTileBanks[set] = (bank, combined);
        return combined;
    }

    byte[] GetCachedTerrain(int id)
    {
        // Switching to a different archive instance discards every cached tileset, since ids would
        // refer to the new archive.
        if (!ReferenceEquals(_tilesArc, _terrainArchive))
        {
            _terrainCache.Clear();
            _terrainArchive = _tilesArc;
        }
        if (!_terrainCache.TryGetValue(id, out var bytes))
        {
            _terrainCache[id] = bytes = LoadTileset(id);
        }
        return bytes;
    }

    MapRenderer GetCachedRenderer(PwarPalette palette, byte[]? tiles)
    {
        // A new renderer is built, and the old one disposed, whenever the palette instance or the
        // tile array reference changes.
        if (_terrainRenderer is null
            || !ReferenceEquals(palette, _rendererPalette)
            || tiles != _rendererTiles)
        {
            _terrainRenderer?.Dispose();
            _terrainRenderer = new MapRenderer(palette, null, tiles);
            _rendererPalette = palette;
            _rendererTiles = tiles;
        }
        return _terrainRenderer;
    }

    /// <summary>
    /// Byte arrays count one byte per element and strings two bytes per UTF-16 char.
    /// </summary>
    static long SnapshotSize(MapEditSnapshot s)
        => new[] { s.Ob, s.Oi, s.Om, s.Bi, s.Bg, s.Mo, s.Gi, s.Si, s.Ev }.Sum(a => (long)a.Length)
           + 2L * (s.Metadata.Length + s.Project.Length);

    static string SharedUndoText(string text, ref string? last)
    {
        // With sharing on, text equal to the previous snapshot's returns that earlier instance, so
        // consecutive snapshots hold one string; otherwise the new text becomes the one to compare
        // against.
        if (!Fix166Robust.UndoShare) return text;
        if (last is not null && last.Length == text.Length && string.Equals(last, text, StringComparison.Ordinal))
        {
            UndoTextShared++;
            return last;
        }
        return last = text;
    }

    long UndoMemoryBytes()
    {
        if (!Fix166Robust.UndoShare) return _undoRedoByMapKey.Values.Sum(s => s.Undo.Sum(SnapshotSize) + s.Redo.Sum(SnapshotSize));
        // Strings are counted once per instance via reference equality, so text shared by
        // SharedUndoText is not counted twice; byte arrays are counted in every snapshot.
        var seen = new HashSet<string>(ReferenceEqualityComparer.Instance);
        long total = 0;
        foreach (var s in _undoRedoByMapKey.Values.SelectMany(x => x.Undo.Concat(x.Redo)))
        {
            total += new[] { s.Ob, s.Oi, s.Om, s.Bi, s.Bg, s.Mo, s.Gi, s.Si, s.Ev }.Sum(a => (long)a.Length);
            if (seen.Add(s.Metadata)) total += (long)s.Metadata.Length * 2;
            if (seen.Add(s.Project)) total += (long)s.Project.Length * 2;
        }
        return total;
    }

    /// <summary>
    /// The limit is 32L &lt;&lt; 20 = 33,554,432 bytes. Each round drops the oldest entry (index 0)
    /// of the longest undo or redo list holding more than one entry; once every list is down to
    /// one, whole histories of other maps are cleared, and the loop stops when none remain.
    /// </summary>
    void TrimUndoMemory()
    {
        if (Fix166Robust.UndoShare)
        {
            // The current map's undo depth is recorded so a cut to it can be reported afterwards.
            int keptHere = _currentMapKey is not null && _undoRedoByMapKey.TryGetValue(_currentMapKey, out var here) ? here.Undo.Count : 0;
            // The total is recomputed each round because removing a snapshot may free no string
            // still shared with another.
            while (UndoMemoryBytes() > 32L << 20)
            {
                var steal = _undoRedoByMapKey.Values.SelectMany(s => new[] { s.Undo, s.Redo })
                    .Where(s => s.Count > 1).OrderByDescending(s => s.Count).FirstOrDefault();
                if (steal is not null) { steal.RemoveAt(0); continue; }
                var other = _undoRedoByMapKey.FirstOrDefault(p => p.Key != _currentMapKey && (p.Value.Undo.Count > 0 || p.Value.Redo.Count > 0));
                if (other.Value is null) break;
                other.Value.Undo.Clear();
                other.Value.Redo.Clear();
            }
            int shown = _currentMapKey is not null && _undoRedoByMapKey.TryGetValue(_currentMapKey, out var now) ? now.Undo.Count : 0;
            // The status notice is shown only once, and only when this map lost undo steps.
            if (shown < keptHere && !_undoTrimNoticeShown && StudioStatus is not null)
            {
                _undoTrimNoticeShown = true;
                StudioStatus.Text = $"Undo keeps the last {shown} steps of this map (memory limit for its size).";
            }
            return;
        }
        // Without sharing, every snapshot's size is exact, so a running total can be decremented.
        long bytes = _undoRedoByMapKey.Values.Sum(s => s.Undo.Sum(SnapshotSize) + s.Redo.Sum(SnapshotSize));
        while (bytes > 32L << 20)
        {
            var steal = _undoRedoByMapKey.Values.SelectMany(s => new[] { s.Undo, s.Redo })
                .Where(s => s.Count > 1).OrderByDescending(s => s.Count).FirstOrDefault();
            if (steal is not null)
            {
                bytes -= SnapshotSize(steal[0]);
                steal.RemoveAt(0);
                continue;
            }

            var other = _undoRedoByMapKey.FirstOrDefault(
                p => p.Key != _currentMapKey && (p.Value.Undo.Count > 0 || p.Value.Redo.Count > 0));
            if (other.Value is null) break;
            bytes -= other.Value.Undo.Sum(SnapshotSize) + other.Value.Redo.Sum(SnapshotSize);
            other.Value.Undo.Clear();
            other.Value.Redo.Clear();
        }
    }

    void ClearMapSelectionAfterResize()
    {
        // Clears every selection, drag, ghost and hover coordinate so none refers to cells of the
        // old map size; -1 marks no hover or paste tile.
        CompleteBrushGestures();
        EndCameraDrag();
        ResetTileSelectionDragState();
        ResetAssetSelectionDragState();
        _selectedEntry = null;
        ClearWorkflowSelection();
        _selectedGroundMap = null;
        _selectedGroundKind = null;
        _workflowDragStart = null;
        _workflowMarquee = false;
        HideWorkflowGhost();
        ClearTileSelection();
        ClearAssetSelection();
        _assetSelectionMinX = _assetSelectionMinY = _assetSelectionMaxX = _assetSelectionMaxY = 0;
        _startDragOrigin = null;
        _startDragAnchor = null;
        _startGhost = null;
        _startDragging = false;
        _lastPasteTileX = _lastPasteTileY = _hoverTileX = _hoverTileY = -1;
        if (HoverTileRect != null) HoverTileRect.Visibility = Visibility.Collapsed;
    }

    void ClearMapSelectionIfSizeChanged(int oldWidth, int oldHeight)
    {
        // Does nothing when no map is loaded or its width and height are unchanged.
        if (_currentMap is null || (_currentMap.Width == oldWidth && _currentMap.Height == oldHeight)) return;
        ClearMapSelectionAfterResize();
        UpdateSelectedOverlay();
        UpdateSelectedPanel();
    }

    /// <summary>Everything the 1.66 stability pass adds around the normal window constructor.</summary>
    void InitializeRobustness166()
    {
        StudioAccessibility.Install();
        StudioLog.InstallActionRecorder();

        // Evaluated when the log needs it, giving text such as "map (not saved) · 64 × 48 · 0
        // events · 0 packs".
        StudioLog.DocumentContext = () => CampaignActive ? "campaign workspace"
            : _currentMap is null ? "no map"
            : "map " + (_customMapPath is null ? "(not saved)" : Path.GetFileName(_customMapPath))
              + $" · {_currentMap.Width} × {_currentMap.Height} · {_customMapInfo?.Triggers?.Count ?? 0} events · {_customMapInfo?.AssetPacks?.Count ?? 0} packs";

        Loaded += (_, _) =>
        {
            // Attaching waits for Loaded, when the named menu can be found.
            if (FindName("MainMenu") is Menu mainMenu) StudioAccessibility.AttachMainMenu(mainMenu);
        };

        if (Fix166Robust.RecoveryHousekeeping)
            RecoveryAssetStore.PruneInBackground(Path.GetDirectoryName(_recoveryPath)!, [], true);

        // The layout is restored only when the running entry assembly is the App's own assembly.
        if (Assembly.GetEntryAssembly() == typeof(App).Assembly)
            RestoreWindowLayout166();
    }

    void RestoreWindowLayout166()
    {
        if (!Fix166Robust.SettingsStore) return;
        try
        {
            // A stored layout is used only if it is at least 640×420 and still on screen;
            // unreadable JSON is ignored and the default placement stays.
            if (StudioSettingsFile.Read(SettingsPath).TryGetValue("mainWindow", out var raw)
                && JsonSerializer.Deserialize<WindowLayout166>(raw) is { } l
                && l.Width >= 640 && l.Height >= 420 && FitsScreen(l))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = l.Left; Top = l.Top; Width = l.Width; Height = l.Height;
                if (l.Maximized) WindowState = WindowState.Maximized;
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { }

        // The save handler is registered only when the settings store flag is on, whether or not
        // restoring succeeded.
        Closing += (_, _) =>
        {
            // Nothing is saved unless the close was approved. When maximized or minimized,
            // RestoreBounds keeps the normal-size rectangle for next time.
            if (!_closingApproved) return;
            var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            try { StudioSettingsFile.Set(SettingsPath, "mainWindow",
                JsonSerializer.SerializeToElement(new WindowLayout166(r.Left, r.Top, r.Width, r.Height,
                    WindowState == WindowState.Maximized))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { StudioLog.Note("The window layout could not be saved", ex); }
        };
    }

    /// <summary>
    /// At least 80 px of the window must overlap the virtual screen horizontally, and its top may
    /// sit at most 10 px above it. With the screen starting at 0, left −2000 and width 1200 give
    /// −880, which fails.
    /// </summary>
    internal static bool FitsScreen(double left, double top, double width, double height) =>
        left + 80 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
        && top + 40 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight
        && left + width - 80 > SystemParameters.VirtualScreenLeft
        && top >= SystemParameters.VirtualScreenTop - 10;

    static bool FitsScreen(WindowLayout166 l) => FitsScreen(l.Left, l.Top, l.Width, l.Height);

    /// <summary>Human-readable list of the document's edited sections, for the leave dialogue.</summary>
    internal string? WhatChangedSinceSave()
    {
        // Returns null when there is no map, it was never saved or its file is gone; otherwise the
        // saved file is compared with a fresh capture of the document.
        if (_currentMap is null || _customMapPath is null || !File.Exists(_customMapPath)) return null;
        var saved = CustomMapFile.LoadRecovery(_customMapPath);
        var now = CaptureCustomDocument();
        return DescribeChanges(saved, now);
    }
}
