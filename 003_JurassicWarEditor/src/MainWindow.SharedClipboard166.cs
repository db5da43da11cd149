/*
 * Shares the editor's copy buffers between editor windows through one JSON file. A 500 ms
 * background timer, and deactivation of the window, compare a signature of the buffers. On a
 * change they write the buffers with this instance's id and an increasing stamp. When the window
 * is activated, the file is read back and restored only if it came from another instance and is
 * newer than any stamp seen. An in-memory copy also refills the buffers when a new document leaves
 * them empty. _clipboardSeen166 orders stamps for both writing and reading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// The file lives in the settings folder in portable mode. Otherwise it uses
    /// JURASSIC_WAR_STUDIO_SETTINGS, or LocalAppData\JurassicWarEditor when that variable is unset.
    /// </summary>
    static string SharedClipboardPath166 => Fix167Map.PortableTools
        ? Path.Combine(StudioFolders.SettingsFolder, "map-clipboard-166.json")
        : Path.Combine(Environment.GetEnvironmentVariable("JURASSIC_WAR_STUDIO_SETTINGS") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JurassicWarEditor"),
            "map-clipboard-166.json");

    /// <summary>
    /// Returns the process start time in UTC ticks. If the start time cannot be read, it falls back
    /// to the current time.
    /// </summary>
    static long SessionStart167()
    {
        try { return Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks; }
        catch (Exception ex) when (ex is InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException)
        { return DateTime.UtcNow.Ticks; }
    }

    void InitializeSharedClipboard166()
    {
        _clipboardTimer166 = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(500) };
        _clipboardTimer166.Tick += (_, _) => Safe166(() => { WatchClipboard166(); return false; });
        _clipboardTimer166.Start();
        // The timer is stopped on close so it no longer ticks for a closed window.
        Closed += (_, _) => _clipboardTimer166?.Stop();
        Activated += (_, _) => Safe166(ImportSharedClipboard166);
        // Publishing on deactivation writes the file before the user switches to another window.
        Deactivated += (_, _) => PublishClipboardNow167();
    }

    // 1.67: close the 500 ms gap before another window pastes.
    void PublishClipboardNow167()
    {
        // Publishing requires both feature flags and an initialized timer, which means
        // InitializeSharedClipboard166 has already run.
        if (!Fix167Map.ClipboardPublish || !Fix166MapFeatures.SharedClipboard || _clipboardTimer166 == null)
            return;
        Safe166(() => { WatchClipboard166(); return false; });
    }

    /// <summary>
    /// With ClipboardMask on, the mask is returned only when both buffers exist and have equal
    /// lengths. For example, 12 flags over 12 tiles return the mask, while 12 over 16 return null.
    /// With the flag off, the raw mask is returned.
    /// </summary>
    bool[] TileCopyMask167 => Fix167Map.ClipboardMask
        && _tileCopyMask is { } m && _tileCopyBuffer is { } b && m.Length == b.Length
            ? m : Fix167Map.ClipboardMask ? null : _tileCopyMask;

    /// <summary>
    /// The tuple components compare with Equals. Arrays and the mask compare by reference, and the
    /// asset list compares by count plus its first and last entries.
    /// </summary>
    object ClipboardSignature166() => Fix167Map.ClipboardMask
        ? ((_tileCopyBuffer, _tileCopySourceTileset, _singleObjectCopy, _assetCopyBuffer.Count,
            _assetCopyBuffer.Count > 0 ? _assetCopyBuffer[0] : null, _assetCopyBuffer.Count > 0 ? _assetCopyBuffer[^1] : null,
            _assetCopyWidth, _assetCopyHeight), TileCopyMask167)
        : (_tileCopyBuffer, _tileCopySourceTileset, _singleObjectCopy, _assetCopyBuffer.Count,
            _assetCopyBuffer.Count > 0 ? _assetCopyBuffer[0] : null, _assetCopyBuffer.Count > 0 ? _assetCopyBuffer[^1] : null,
            _assetCopyWidth, _assetCopyHeight);

    bool ClipboardEmpty166 => _tileCopyBuffer == null && _singleObjectCopy == null && _assetCopyBuffer.Count == 0;

    internal void WatchClipboard166()
    {
        // A changed document generation means a map was loaded. If the buffers are now empty and a
        // memory copy exists, that copy is restored. Its signature is recorded so the restore is
        // not written back out.
        if (_clipboardGeneration166 != _mapDocumentGeneration)
        {
            _clipboardGeneration166 = _mapDocumentGeneration;
            if (ClipboardEmpty166 && _clipboardMemory166 != null)
            {
                RestoreClipboard166(_clipboardMemory166);
                _clipboardSignature166 = ClipboardSignature166();
                return;
            }
        }
        var signature = ClipboardSignature166();
        // An unchanged signature is the usual result on each tick, and it writes nothing.
        if (Equals(signature, _clipboardSignature166))
            return;
        _clipboardSignature166 = signature;
        // Emptying the buffers updates the signature but leaves the file alone, so other windows
        // keep the last copy.
        if (ClipboardEmpty166)
            return;
        var document = CaptureClipboard166();
        _clipboardMemory166 = document;
        // Advancing the seen stamp to this window's own stamp makes any older file be ignored on
        // import.
        _clipboardSeen166 = Math.Max(_clipboardSeen166, document.Stamp);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SharedClipboardPath166)!);
            // Write failures are swallowed, and the in-memory copy stays intact.
            AtomicFile.WriteAllBytes(SharedClipboardPath166,
                System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    static SharedClipboardItem166 Item166(AssetSelectionItem i) => new()
    {
        Kind = (int)i.Kind, Id = i.Id, Tribe = i.Tribe, RelX = i.RelX, RelY = i.RelY,
        Payload = i.Payload, AssetId = i.AssetId, ExplicitOriginal = i.ExplicitOriginal
    };

    /// <summary>
    /// Kind is cast back without checking it. RestoreClipboard166 filters out undefined kinds
    /// before calling this.
    /// </summary>
    static AssetSelectionItem Item166(SharedClipboardItem166 i) => new((AssetKind)i.Kind, i.Id, i.Tribe, i.RelX, i.RelY, i.Payload, i.AssetId)
    { ExplicitOriginal = i.ExplicitOriginal };

    /// <summary>
    /// Stamp is the larger of the current time and the last seen stamp plus one. For example, with
    /// seen = 1000 and a clock reading of 900, the stamp is 1001. ToArray copies the tile arrays,
    /// so later edits do not change a captured document.
    /// </summary>
    SharedClipboard166 CaptureClipboard166() => new()
    {
        Instance = ClipboardInstance166, Stamp = Math.Max(DateTime.UtcNow.Ticks, _clipboardSeen166 + 1),
        Tiles = _tileCopyBuffer?.ToArray(), TileWidth = _tileCopyWidth, TileHeight = _tileCopyHeight,
        TileSet = _tileCopySourceTileset, TileMask = Fix167Map.ClipboardMask ? TileCopyMask167?.ToArray() : null,
        Assets = _assetCopyBuffer.Select(Item166).ToList(), AssetWidth = _assetCopyWidth,
        AssetHeight = _assetCopyHeight, Filter = (int)_assetCopyFilter,
        ClearFilters = _assetCopyClearFilters?.Select(f => (int)f).ToArray(), Single = _singleObjectCopy is { } s ? Item166(s) : null
    };

    void RestoreClipboard166(SharedClipboard166 c)
    {
        // Tiles are restored only for positive sizes with length equal to width times height, so a
        // 4×3 copy needs exactly 12 tiles. Otherwise the previous tile buffer stays.
        if (c.Tiles is { } tiles && c.TileWidth > 0 && c.TileHeight > 0 && tiles.Length == c.TileWidth * c.TileHeight)
        {
            _tileCopyBuffer = tiles.ToArray();
            _tileCopyWidth = c.TileWidth;
            _tileCopyHeight = c.TileHeight;
            _tileCopySourceTileset = c.TileSet;
            if (Fix167Map.ClipboardMask)
                _tileCopyMask = c.TileMask is { } mask && mask.Length == tiles.Length && mask.Contains(false)
                    ? mask.ToArray() : null;
        }
        // Assets are replaced as a whole, and entries whose kind is not a defined AssetKind are
        // dropped. An unknown filter falls back to All, and an invalid single object becomes null.
        _assetCopyBuffer.Clear();
        _assetCopyBuffer.AddRange(c.Assets.Where(a => Enum.IsDefined((AssetKind)a.Kind)).Select(Item166));
        _assetCopyWidth = c.AssetWidth;
        _assetCopyHeight = c.AssetHeight;
        _assetCopyFilter = Enum.IsDefined((AssetSelectionFilter)c.Filter) ? (AssetSelectionFilter)c.Filter : AssetSelectionFilter.All;
        _assetCopyClearFilters = c.ClearFilters?.Where(f => Enum.IsDefined((AssetSelectionFilter)f)).Select(f => (AssetSelectionFilter)f).ToArray();
        _singleObjectCopy = c.Single is { } only && Enum.IsDefined((AssetKind)only.Kind) ? Item166(only) : null;
    }

    internal bool ImportSharedClipboard166()
    {
        try
        {
            if (!File.Exists(SharedClipboardPath166)) return false;
            var document = JsonSerializer.Deserialize<SharedClipboard166>(File.ReadAllText(SharedClipboardPath166));
            // A missing, unreadable or malformed file returns false. So does a document from this
            // same instance, or one whose stamp is not above the seen stamp.
            if (document == null || document.Instance == ClipboardInstance166 || document.Stamp <= _clipboardSeen166)
                return false;
            _clipboardSeen166 = document.Stamp;
            _clipboardMemory166 = document;
            RestoreClipboard166(document);
            _clipboardSignature166 = ClipboardSignature166();
            // A single-object copy counts as one object. Otherwise the count is the number of
            // assets.
            int count = document.Single != null ? 1 : document.Assets.Count;
            // A stamp older than this process's start marks a copy left over from a previous
            // session, so it gets a different message. No message is shown without an open map.
            if (_currentMap != null && Fix167Map.ClipboardPublish &&
                document.Stamp < ClipboardSessionStart167)
                FeatureStatus166(document.Tiles != null && count == 0 ?
                    "The last terrain copy made in World Studio is ready: Terrain, then Ctrl+V." :
                    $"The last copy made in World Studio is ready to paste ({count} objects).");
            else if (_currentMap != null)
                FeatureStatus166(document.Tiles != null && count == 0 ?
                    "A terrain copy from another World Studio window is ready: Terrain, then Ctrl+V." :
                    $"A copy from another World Studio window is ready to paste ({count} objects).");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return false; }
    }
}
