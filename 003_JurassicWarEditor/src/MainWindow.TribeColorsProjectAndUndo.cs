/*
 * Derives tribe overlay colours from the loaded palette and converts them between RGB and HSV. It
 * also parses raw OB, OI and GI map bytes for diagnostics and unit lists, switches map archives,
 * fills the inventory combo boxes, and stores project data next to its zip. Per-map undo works
 * through snapshots: RecordUndoSnapshot captures every section (the override if one exists,
 * otherwise the current map's bytes) plus JSON copies of the metadata and project. It appends them
 * to a history keyed by GetActiveMapKey, and ApplySnapshot writes the bytes back into the override
 * dictionaries. _mapEditRevision is bumped both when recording and when applying a snapshot.
 */
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using JurassicWar.Render;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.ComponentModel;
using SkiaSharp;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Selects the gallery item whose Key matches the previewed library asset, or the active
    /// placement asset when no preview is set. _bindingAssetSelection is true only while that
    /// assignment runs. If no key matches, FirstOrDefault yields null and the selection is cleared.
    /// </summary>
    private void SyncActiveAssetTileHighlight()
    {
        if (AssetGallery == null)
        {
            return;
        }

        _bindingAssetSelection = true;
        AssetGallery.SelectedItem = _catalog.FirstOrDefault(a => a.Key == (_previewLibraryAsset ?? _activePlacementAsset));
        _bindingAssetSelection = false;
        UpdateAssetPreview();
    }
    
    /// <summary>
    /// Walks OI in OiEntrySize-byte records, counting those whose first byte is non-zero. It keeps
    /// the first such id and a hex dump of up to 8 bytes starting 8 bytes into that record, then
    /// reads three little-endian values from GI. Any exception is swallowed, so a malformed map
    /// never breaks loading.
    /// </summary>
    private void LogItemDiagnostics(PwarMap map, byte[] oiBytes)
    {
        try
        {
            int placed = 0;
            byte firstId = 0;
            string tail = string.Empty;
            // A trailing fragment shorter than OiEntrySize fails the loop test and is ignored.
            for (int off = 0; off + OiEntrySize <= oiBytes.Length; off += OiEntrySize)
            {
                if (oiBytes[off] == 0) continue;
                placed++;
                // Zero ids are skipped above, so firstId == 0 reliably means no placed record has
                // been seen yet.
                if (firstId == 0)
                {
                    firstId = oiBytes[off];
                    // The dump length is clamped to the bytes left, and BitConverter.ToString
                    // renders them as dash-separated hex pairs.
                    if (off + 8 <= oiBytes.Length)
                        tail = BitConverter.ToString(oiBytes, off + 8, Math.Min(8, oiBytes.Length - (off + 8)));
                }
            }

            ushort gi0 = 0, gi2 = 0;
            uint miss = 0;
            // Each read checks that its last byte exists (0xC8+2 = 202, 0xCA+2 = 204, 0xCE+4 =
            // 210), so a short GI leaves that value at zero.
            if (map.GI is { } gi)
            {
                if (gi.Length >= 202)
                    gi0 = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(0xC8, 2));
                if (gi.Length >= 204)
                    gi2 = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(0xCA, 2));
                if (gi.Length >= 210)
                    miss = BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(0xCE, 4));
            }

            AppendDiag(
                $"OI diag: items={placed} firstId={firstId} tail={tail} GI[c8]={gi0} GI[ca]={gi2} GI[ce]={miss}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the colour channels are copied; alpha is dropped.
    /// </summary>
    private static void PaletteColorToRgb(Rgba32 c, out byte r, out byte g, out byte b)
    {
        r = c.R;
        g = c.G;
        b = c.B;
    }

    /// <summary>
    /// Returns hue in degrees [0, 360) and saturation and value in [0, 1]. For example, (255, 128,
    /// 0) gives v = 1, delta = 1, s = 1 and h = 60 * 0.502 ≈ 30.1.
    /// </summary>
    private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
    {
        double rf = r / 255.0;
        double gf = g / 255.0;
        double bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double delta = max - min;
        v = max;
        // The max <= 0 guard gives black a saturation of 0 instead of dividing by zero.
        s = max <= 0 ? 0 : delta / max;
        // Grays have no chroma, so their hue is defined as 0.
        if (delta <= 0)
        {
            h = 0;
            return;
        }

        // C#'s % keeps the sign of the dividend, so the red-max branch goes negative when blue
        // exceeds green. For (255, 0, 128), h = 60 * -0.502 ≈ -30.1, which the fix-up below turns
        // into 329.9.
        if (max == rf)
            h = 60.0 * (((gf - bf) / delta) % 6.0);
        else if (max == gf)
            h = 60.0 * (((bf - rf) / delta) + 2.0);
        else
            h = 60.0 * (((rf - gf) / delta) + 4.0);
        if (h < 0)
            h += 360.0;
    }

    /// <summary>
    /// Inverse of RgbToHsv. Hue is wrapped into [0, 360), s and v are clamped to [0, 1], and each
    /// channel is rounded and clamped to 0..255.
    /// </summary>
    private static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
    {
        // Math.Round uses round-half-to-even by default, so 127.5 becomes 128 and 126.5 becomes
        // 126.
        byte ClampToByte(double x) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(x)));

        h %= 360.0;
        if (h < 0)
            h += 360.0;
        s = Math.Max(0, Math.Min(1, s));
        v = Math.Max(0, Math.Min(1, v));
        // c is the chroma, x is the middle component for the hue's position within its 60° sector,
        // and m lifts all three channels to reach value v. For h = 30, s = 1, v = 1: c = 1, x = 1
        // * (1 - |0.5 - 1|) = 0.5 and m = 0, giving (255, 128, 0).
        double c = v * s;
        double x = c * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));
        double m = v - c;
        double rr, gg, bb;
        // The six 60° sectors decide which channel gets c, which gets x and which gets 0.
        if (h < 60)
        {
            rr = c;
            gg = x;
            bb = 0;
        }
        else if (h < 120)
        {
            rr = x;
            gg = c;
            bb = 0;
        }
        else if (h < 180)
        {
            rr = 0;
            gg = c;
            bb = x;
        }
        else if (h < 240)
        {
            rr = 0;
            gg = x;
            bb = c;
        }
        else if (h < 300)
        {
            rr = x;
            gg = 0;
            bb = c;
        }
        else
        {
            rr = c;
            gg = 0;
            bb = x;
        }

        r = ClampToByte((rr + m) * 255.0);
        g = ClampToByte((gg + m) * 255.0);
        b = ClampToByte((bb + m) * 255.0);
    }

    /// <summary>
    /// For each of eight target RGB values, picks the palette entry with the smallest squared RGB
    /// distance. It stores that colour with alpha 220 and keeps its hue and saturation in
    /// _tribeHueSat. On a missing or short palette, or any exception, it falls back to a copy of
    /// DefaultTribeColors and clears _tribePaletteReady; the copy means later writes to
    /// _tribeColors cannot alter the defaults.
    /// </summary>
    private void UpdateTribeColorsFromPalette()
    {
        try
        {
            // The inner loop reads entries 0..255, so fewer than 256 colours would throw.
            if (_pal == null || _pal.Colors == null || _pal.Colors.Length < 256)
            {
                _tribeColors = (SKColor[])DefaultTribeColors.Clone();
                _tribePaletteReady = false;
                return;
            }

            // Target "tribe-like" colors based on classic Jurassic palette entries.
            var targets = new (byte R, byte G, byte B)[]
            {
                (0, 222, 0),     // green
                (48, 252, 252),  // cyan
                (252, 112, 124), // red/coral
                (152, 72, 176),  // purple/pink
                (248, 140, 128), // salmon
                (164, 0, 0),     // dark red
                (12, 72, 204),   // blue
                (252, 252, 72)   // yellow
            };


            var colors = new SKColor[9];
            for (int i = 0; i < 8; i++)
            {
                var (tr, tg, tb) = targets[i];
                // Despite its name, bestIdx holds the smallest squared distance found so far.
                // Starting at int.MaxValue guarantees the first palette entry is accepted.
                int bestIdx = int.MaxValue;
                byte outR = tr, outG = tg, outB = tb;
                for (int p = 0; p < 256; p++)
                {
                    PaletteColorToRgb(_pal.Colors[p], out var r, out var g, out var b);
                    int dr = r - tr, dg = g - tg, db = b - tb;
                    int d = dr * dr + dg * dg + db * db;
                    // Using >= keeps the earliest entry on ties. For target (0, 222, 0), an entry
                    // (0, 216, 0) scores 36 and is replaced only by a strictly closer one.
                    if (d >= bestIdx)
                    {
                        continue;
                    }

                    bestIdx = d;
                    outR = r;
                    outG = g;
                    outB = b;
                }

                colors[i] = new SKColor(outR, outG, outB, 220);
                // Value is discarded; only hue and saturation are kept per tribe.
                RgbToHsv(outR, outG, outB, out double hh, out double ss, out _);
                _tribeHueSat[i] = (hh, ss);
            }

            // The ninth slot is always semi-transparent white with zero hue and saturation,
            // whatever the palette holds.
            colors[8] = new SKColor(255, 255, 255, 200);
            _tribeHueSat[8] = (0, 0);
            _tribeColors = colors;
            _tribePaletteReady = true;
        }
        catch
        {
            _tribeColors = (SKColor[])DefaultTribeColors.Clone();
            _tribePaletteReady = false;
        }
    }

    /// <summary>
    /// Splits data into 96-byte records and copies the first entryPayloadSize bytes of each. It
    /// returns an empty list for null data, data shorter than 96 bytes, or a payload size outside
    /// 1..96. Bytes past the last full record are ignored: 200 bytes give two entries and drop 8.
    /// </summary>
    private static List<byte[]> ExtractObEntriesLinear(byte[]? data, int entryPayloadSize)
    {
        var result = new List<byte[]>();
        if (data == null)
        {
            return result;
        }

        if (data.Length < 96 || entryPayloadSize <= 0 || entryPayloadSize > 96)
            return result;

        int entryCount = data.Length / 96;
        for (int index = 0; index < entryCount; index++)
        {
            int entryOffset = index * 96;
            if (entryOffset + entryPayloadSize > data.Length)
                break;

            var entry = new byte[entryPayloadSize];
            Buffer.BlockCopy(data, entryOffset, entry, 0, entryPayloadSize);
            result.Add(entry);
        }

        return result;
    }


    /// <summary>
    /// Reads _currentMapOb as 96-byte pages. Id is taken from byte 0, tribe from byte 2 and kind
    /// from byte 87; x and y are little-endian 16-bit values at 43-44 and 45-46, each divided by
    /// 32. An exception returns whatever pages were already collected.
    /// </summary>
    private List<ObInfo> ExtractObDebug()
    {
        var list = new List<ObInfo>();
        try
        {
            if (_currentMapOb == null || _currentMapOb.Length < 96)
                return list;
            int pages = _currentMapOb.Length / 96;
            for (int page = 0; page < pages; page++)
            {
                int o = page * 96;
                // Byte 87 is the furthest one read, so each page needs at least 88 bytes.
                if (o + 88 > _currentMapOb.Length) break;
                byte id = _currentMapOb[o];
                byte tribe = _currentMapOb[o + 2];
                byte kind = _currentMapOb[o + 87];
                ushort xpx = (ushort)(_currentMapOb[o + 43] | _currentMapOb[o + 44] << 8);
                ushort ypx = (ushort)(_currentMapOb[o + 45] | _currentMapOb[o + 46] << 8);
                int xt = xpx / 32;
                int yt = ypx / 32;
                // When the map size is unknown (width or height <= 0), every page is kept;
                // otherwise both scaled coordinates must be below twice the map size. With width
                // 40, x = 2600 scales to 81, which is not below 80, so that page is dropped.
                if (_currentMapWidth <= 0 || _currentMapHeight <= 0 || (xt >= 0 && xt < _currentMapWidth * 2 && yt >= 0 && yt < _currentMapHeight * 2))
                    list.Add(new ObInfo(page, id, tribe, kind, xt, yt));
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Sort key for drawing: id 11 goes to bucket 1, after every other entity. The rest sort by y /
    /// 32 ascending, then by x / 32 descending through negation; id 3 at (100, 70) gives (0, 2,
    /// -3).
    /// </summary>
    private static (int Bucket, int Y, int NegX) EntityDrawOrder(int id, int x, int y)
    {
        return id == 11 ? (1, 0, 0) : (0, y / 32, -(x / 32));
    }


    /// <summary>
    /// Keeps spawnable entries, orders them by EntityDrawOrder, and tags each with whether its
    /// offset is explicitly original. OrderBy is stable, so entries with equal keys keep their raw
    /// order.
    /// </summary>
    private List<UnitInfo> ExtractUnits(PwarMap map)
    {
        return ExtractUnitEntries(map)
            .Where(IsSpawnable)
            .OrderBy(u => EntityDrawOrder(u.Id, u.Xpx, u.Ypx))
            .Select(u => new UnitInfo(u.Id, u.Tribe, u.Xpx, u.Ypx, u.AssetId, IsExplicitOriginal(u.Offset)))
            .ToList();
    }

    private void AppendDiag(string msg)
    {
        if (MapFix166.DiagLog)
        {
            return;
        }

        try
        {
            // Writing is skipped while the property text box does not exist, and any exception is
            // swallowed.
            if (PropText != null)
            {
                // Keep log visible by prepending so new lines are not cut off at the bottom.
                PropText.Text = msg + Environment.NewLine + PropText.Text;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Savegame and Custom share _mapsArcSave, and any unknown label falls back to the campaign
    /// archive. The map count is 1 for a custom document with sections, else the number of found
    /// groups, else the entry count divided by 9 (45 entries give 5 maps).
    /// </summary>
    private void ApplyMapSource()
    {
        _mapsArc = _mapSourceLabel switch
        {
            "Campaign" => _mapsArc08,
            "Demo" => _mapsArc10,
            "Multiplayer" => _mapsArc13,
            "Savegame" => _mapsArcSave,
            "Custom" => _mapsArcSave,
            _ => _mapsArc08
        };

        _mapGroups = _mapsArc is null ? null : MapIndexFinder.FindMaps(_mapsArc);
        _mapCount = (_documentSections != null && _mapSourceLabel == "Custom")
            ? 1
            : (_mapGroups?.Count ?? ((_mapsArc?.Entries.Count ?? 0) / 9));
        if (MapSelect != null)
        {
            // The selector is refilled with "1".."n", and the first map is selected when there is
            // at least one.
            MapSelect.ItemsSource = Enumerable.Range(1, Math.Max(0, _mapCount)).Select(i => i.ToString()).ToArray();
            MapSelect.SelectedIndex = _mapCount > 0 ? 0 : -1;
        }

        // Rendering is skipped while a map document is being bound, but the selector is still
        // refreshed.
        if (_bindingMapDocument)
        {
            return;
        }

        UpdateInfoAndMaybeRender();
    }

    /// <summary>
    /// The label comes from a ComboBoxItem's content, then the item's own text, then "Campaign".
    /// When the library is not loaded yet, this handler does not apply the source itself. Failures
    /// are shown in a message box, so nothing escapes the async void handler.
    /// </summary>
    private async void MapSourceSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_bindingMapDocument || MapSourceSelect == null)
        {
            return;
        }

        _mapSourceLabel = ((MapSourceSelect.SelectedItem as ComboBoxItem)?.Content?.ToString()
                           ?? MapSourceSelect.SelectedItem?.ToString()
                           ?? "Campaign");
        // The original maps come with the game library, which lists the chosen source once loaded.
        if (_libraryCampaign is null)
        {
            try { await EnsureGameAssets(); }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Game assets", MessageBoxButton.OK, MessageBoxImage.Error); }
            return;
        }
        ApplyMapSource();
    }

    // ---------------- Tools: Inventory (enemy object) ----------------

    private List<ItemOption> BuildOptions(IEnumerable<int> ids)
    {
        // Every list starts with Id 0 "(Empty)". Icons load lazily through LoadImage, and each
        // closure captures its own foreach id.
        var options = new List<ItemOption> { new() { Id = 0, Name = "(Empty)" } };
        foreach (int id in ids)
            options.Add(new ItemOption
            {
                Id = id, Name = GameNames.GetItemLabel(id), LoadImage = () => ItemIcon(id)
            });
        return options;
    }

    /// <summary>
    /// Null combos are ignored. TextSearch on Name gives type-ahead by label, and SelectedValuePath
    /// makes SelectedValue return the option's int Id.
    /// </summary>
    private void ConfigureCombo(ComboBox? cb, List<ItemOption> options)
    {
        if (cb == null) return;
        cb.ItemTemplate = (DataTemplate)FindResource("InventoryOption");
        cb.SetValue(TextSearch.TextPathProperty, "Name");
        cb.SelectedValuePath = "Id";
        cb.ItemsSource = options;
    }
    /// <summary>
    /// Each list instance is shared by its three slot combos. In the equipped combos, 255 means
    /// none; weapon choices use 0-2 and shield choices use 3-5.
    /// </summary>
    private void InitSelectedInventoryCombos()
    {
        var weapons = BuildOptions(WeaponItemIds);
        var shields = BuildOptions(ShieldItemIds);
        var consumables = BuildOptions(ConsumableItemIds);
        var items = BuildOptions(MiscItemIds);

        ConfigureCombo(SelWeaponSlot1, weapons);
        ConfigureCombo(SelWeaponSlot2, weapons);
        ConfigureCombo(SelWeaponSlot3, weapons);
        ConfigureCombo(SelShieldSlot1, shields);
        ConfigureCombo(SelShieldSlot2, shields);
        ConfigureCombo(SelShieldSlot3, shields);
        ConfigureCombo(SelConsumableSlot1, consumables);
        ConfigureCombo(SelConsumableSlot2, consumables);
        ConfigureCombo(SelConsumableSlot3, consumables);
        ConfigureCombo(SelItemSlot1, items);
        ConfigureCombo(SelItemSlot2, items);
        ConfigureCombo(SelItemSlot3, items);
        ConfigureCombo(SelEquippedWeapon,
        [
            new() { Id = 255, Name = "(None)" },
            new() { Id = 0, Name = "Weapon slot 1" },
            new() { Id = 1, Name = "Weapon slot 2" },
            new() { Id = 2, Name = "Weapon slot 3" }
        ]);
        ConfigureCombo(SelEquippedShield,
        [
            new() { Id = 255, Name = "(None)" },
            new() { Id = 3, Name = "Shield slot 1" },
            new() { Id = 4, Name = "Shield slot 2" },
            new() { Id = 5, Name = "Shield slot 3" }
        ]);
    }
    
    /// <summary>
    /// Checks an int SelectedValue first (from SelectedValuePath), then a byte, then the ItemOption
    /// itself. The fallback is returned when the combo is null or nothing matches.
    /// </summary>
    private static byte GetComboItemId(ComboBox? cb, byte fallback)
    {
        if (cb == null)
            return fallback;
        if (cb.SelectedValue is int intId)
            return (byte)intId;
        if (cb.SelectedValue is byte byteId)
            return byteId;
        if (cb.SelectedItem is ItemOption opt)
            return (byte)opt.Id;
        return fallback;
    }

    /// <summary>
    /// Returns the first entry whose full path ends with the suffix, ignoring case, read wholly
    /// into memory. Returns null when none matches.
    /// </summary>
    private static byte[]? ReadZipEntry(ZipArchive zip, string endsWithIgnoreCase)
    {
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.EndsWith(endsWithIgnoreCase, StringComparison.OrdinalIgnoreCase))
                continue;
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        return null;
    }

    /// <summary>
    /// Replaces _projectData with the project stored beside the zip, then migrates its stamps into
    /// the library.
    /// </summary>
    private void LoadProjectForZip(string zipPath)
    {
        _projectFilePath = GetProjectFilePath(zipPath);
        _projectData = ProjectData.Load(_projectFilePath);
        MigrateStampsToLibrary(_projectData);
    }

    /// <summary>
    /// Wraps SaveProjectDataOrThrow and shows a warning instead of propagating the error.
    /// </summary>
    private void SaveProjectData()
    {
        try
        {
            SaveProjectDataOrThrow();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to save project file:\n" + ex.Message, "Project save",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Persists project data. Throws on I/O errors.
    /// </summary>
    private void SaveProjectDataOrThrow()
    {
        // Without a project path nothing is written, but the document status is still refreshed.
        // ProjectName is filled from the file name only when it is null.
        if (!string.IsNullOrEmpty(_projectFilePath))
        {
            _projectData.ProjectName ??= Path.GetFileNameWithoutExtension(_projectFilePath);
            _projectData.Save(_projectFilePath);
        }

        if (_currentMap != null)
        {
            UpdateDocumentStatus();
        }
    }

    /// <summary>
    /// For example, maps/pack.zip maps to maps/pack.jweproj.json. A null directory becomes empty,
    /// which makes the result relative.
    /// </summary>
    private static string GetProjectFilePath(string zipPath)
    {
        string? dir = Path.GetDirectoryName(zipPath) ?? string.Empty;
        string baseName = Path.GetFileNameWithoutExtension(zipPath);
        return Path.Combine(dir, $"{baseName}.jweproj.json");
    }

    /// <summary>
    /// A loaded map's key wins. Otherwise the key is the source label plus the 1-based selection,
    /// so index 2 under Campaign gives "Campaign|3"; null means no map is selected.
    /// </summary>
    private string? GetActiveMapKey()
    {
        if (!string.IsNullOrEmpty(_currentMapKey))
        {
            return _currentMapKey;
        }

        if (MapSelect == null || MapSelect.SelectedIndex < 0 || _mapCount <= 0)
        {
            return null;
        }

        int mapNumber = MapSelect.SelectedIndex + 1;
        return $"{_mapSourceLabel}|{mapNumber}";
    }

    /// <summary>
    /// Drops every map's history, not just the active one's, then refreshes the buttons.
    /// </summary>
    private void ClearUndoRedoAll()
    {
        _undoRedoByMapKey.Clear();
        ClearAdvancedHistory();
        UpdateUndoRedoUi();
    }

    /// <summary>
    /// Creates and stores an empty history the first time a key is seen.
    /// </summary>
    private UndoRedoState GetUndoRedoState(string mapKey)
    {
        if (!_undoRedoByMapKey.TryGetValue(mapKey, out var state))
        {
            state = new UndoRedoState();
            _undoRedoByMapKey[mapKey] = state;
        }

        return state;
    }

    /// <summary>
    /// Snapshots hold their own copies, so later in-place edits to live arrays cannot change
    /// recorded history.
    /// </summary>
    private static byte[]? CloneBytes(byte[]? bytes)
    {
        if (bytes == null)
        {
            return null;
        }

        var clone = new byte[bytes.Length];
        Buffer.BlockCopy(bytes, 0, clone, 0, bytes.Length);
        return clone;
    }

    /// <summary>
    /// Each section takes the edited override when present, else the current map's bytes. SI and EV
    /// come from the current map only. Metadata and project are stored as JSON through
    /// SharedUndoText with its shared field.
    /// </summary>
    private MapEditSnapshot CaptureSnapshot(string mapKey)
    {
        _obOverrides.TryGetValue(mapKey, out var editedOb);
        _oiOverrides.TryGetValue(mapKey, out var editedOi);
        _omOverrides.TryGetValue(mapKey, out var editedOm);
        _biOverrides.TryGetValue(mapKey, out var editedBi);
        _bgOverrides.TryGetValue(mapKey, out var editedBg);
        _moOverrides.TryGetValue(mapKey, out var editedMo);
        _giOverrides.TryGetValue(mapKey, out var editedGi);

        return new MapEditSnapshot(
            mapKey,
            CloneBytes(editedOb ?? _currentMap?.OB),
            CloneBytes(editedOi ?? _currentMap?.OI),
            CloneBytes(editedOm ?? _currentMap?.OM),
            CloneBytes(editedBi ?? _currentMap?.BI),
            CloneBytes(editedBg ?? _currentMap?.BG),
            CloneBytes(editedMo ?? _currentMap?.MO),
            CloneBytes(editedGi ?? _currentMap?.GI),
            SharedUndoText(JsonSerializer.Serialize(_customMapInfo), ref _undoMetadataText),
            SharedUndoText(JsonSerializer.Serialize(_projectData), ref _undoProjectText),
            CloneBytes(_currentMap?.SI),
            CloneBytes(_currentMap?.EV));
    }

    /// <summary>
    /// A null section removes the override, so the map falls back to its base bytes.
    /// </summary>
    private static void ApplyOptionalBytesOverride(Dictionary<string, byte[]> dict, string mapKey, byte[]? bytes)
    {
        if (bytes == null)
        {
            dict.Remove(mapKey);
            return;
        }

        dict[mapKey] = bytes;
    }

    /// <summary>
    /// The restored manifest keeps the current custom map's Id, and MapStamps stay at their live
    /// value so undo never rolls back the stamp library. Pack resources are re-applied only when
    /// the pack list differs.
    /// </summary>
    private void ApplySnapshot(MapEditSnapshot snapshot)
    {
        var manifest = JsonSerializer.Deserialize<CustomMapFile.Manifest>(snapshot.Metadata);
        if (manifest != null && _customMapInfo != null && _mapSourceLabel == "Custom")
        {
            manifest.Id = _customMapInfo.Id;
        }

        // A project that fails to deserialize to an object is replaced by an empty ProjectData.
        var project = JsonSerializer.Deserialize<ProjectData>(snapshot.Project) ?? new ProjectData();
        project.MapStamps = _projectData.MapStamps;
        RestorePackSources(manifest);
        if (!AssetPackDependencies.ValidateUnchanged(manifest?.AssetPacks, _customMapInfo?.AssetPacks))
        {
            var restoredPacks = AssetPackDependencies.ReadPacksKept(manifest?.AssetPacks)
                .Select(pair => pair.Pack)
                .ToArray();
            ApplyPackResources(restoredPacks);
        }
        _mapEditRevision++;
        if (_documentSections != null)
        {
            // SI and EV are copied into the document sections only when the snapshot has them; the
            // copies keep the stored snapshot untouched by later edits.
            if (snapshot.Si != null)
            {
                _documentSections[(int)PwarSectionKind.StartZone] = (byte[])snapshot.Si.Clone();
            }

            if (snapshot.Ev != null)
            {
                _documentSections[(int)PwarSectionKind.EvilPath] = (byte[])snapshot.Ev.Clone();
            }
        }
        _customMapInfo = manifest;
        _projectData = project;
        ApplyOptionalBytesOverride(_obOverrides, snapshot.MapKey, snapshot.Ob);
        ApplyOptionalBytesOverride(_oiOverrides, snapshot.MapKey, snapshot.Oi);
        ApplyOptionalBytesOverride(_omOverrides, snapshot.MapKey, snapshot.Om);
        ApplyOptionalBytesOverride(_biOverrides, snapshot.MapKey, snapshot.Bi);
        ApplyOptionalBytesOverride(_bgOverrides, snapshot.MapKey, snapshot.Bg);
        ApplyOptionalBytesOverride(_moOverrides, snapshot.MapKey, snapshot.Mo);
        ApplyOptionalBytesOverride(_giOverrides, snapshot.MapKey, snapshot.Gi);
    }

    /// <summary>
    /// The revision and summary refresh happen on every call, even inside a compound edit, where no
    /// snapshot is taken. During a brush mutation only its first call records; outside one, pending
    /// brush gestures are completed before capturing.
    /// </summary>
    private void RecordUndoSnapshot(string mapKey)
    {
        _mapEditRevision++;
        QueueMapSummaryRefresh();
        if (_compoundEditDepth > 0)
        {
            return;
        }

        if (_brushMutation != null)
        {
            if (_brushMutation.UndoRecorded)
            {
                return;
            }
        }
        else
        {
            CompleteBrushGestures();
        }

        AppendUndoSnapshot(CaptureSnapshot(mapKey));
        if (_brushMutation != null)
        {
            _brushMutation.UndoRecorded = true;
        }
    }

    /// <summary>
    /// Appends to the map's undo list and drops the oldest entry beyond MaxUndoEdits. Any new edit
    /// empties the redo list.
    /// </summary>
    private void AppendUndoSnapshot(MapEditSnapshot snapshot)
    {
        var state = GetUndoRedoState(snapshot.MapKey);
        state.Undo.Add(snapshot);
        if (state.Undo.Count > MaxUndoEdits)
        {
            state.Undo.RemoveAt(0);
        }

        state.Redo.Clear();
        TrimUndoMemory();
        UpdateUndoRedoUi();
    }

    /// <summary>
    /// Buttons are disabled when there is no active key or no history for it. Tooltip wording
    /// follows MapFix166.Texts and includes step counts when any exist. Exceptions are swallowed.
    /// </summary>
    private void UpdateUndoRedoUi()
    {
        try
        {
            if (UndoButton == null || RedoButton == null)
                return;
            var key = GetActiveMapKey();
            if (string.IsNullOrEmpty(key) || !_undoRedoByMapKey.TryGetValue(key, out var state))
            {
                UndoButton.IsEnabled = false;
                RedoButton.IsEnabled = false;
                UndoButton.ToolTip = JurassicWar.Core.Maps.MapFix166.Texts ? "Undoes the last map change (Ctrl+Z)." : "Undo (last edit)";
                RedoButton.ToolTip = JurassicWar.Core.Maps.MapFix166.Texts ? "Redoes the change you undid (Ctrl+Y)." : "Redo";
                return;
            }

            UndoButton.IsEnabled = state.Undo.Count > 0;
            RedoButton.IsEnabled = state.Redo.Count > 0;
            if (JurassicWar.Core.Maps.MapFix166.Texts)
            {
                UndoButton.ToolTip =
                    state.Undo.Count > 0 ? $"Undoes the last map change (Ctrl+Z). {state.Undo.Count} steps can be undone." : "Undoes the last map change (Ctrl+Z).";
                RedoButton.ToolTip =
                    state.Redo.Count > 0 ? $"Redoes the change you undid (Ctrl+Y). {state.Redo.Count} steps can be redone." : "Redoes the change you undid (Ctrl+Y).";
            }
            else
            {
                UndoButton.ToolTip = state.Undo.Count > 0 ? $"Undo (last {state.Undo.Count})" : "Undo (last edit)";
                RedoButton.ToolTip = state.Redo.Count > 0 ? $"Redo (last {state.Redo.Count})" : "Redo";
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing or null stored config is replaced by a default, which is saved into project data
    /// before being returned.
    /// </summary>
    private MultiplayerMaskConfig GetOrCreateMultiplayerConfig(string mapKey)
    {
        if (!_projectData.MultiplayerConfigs.TryGetValue(mapKey, out var cfg) || cfg == null)
        {
            cfg = MultiplayerMaskConfig.CreateDefault();
            _projectData.MultiplayerConfigs[mapKey] = cfg;
        }

        return cfg;
    }

    private void Render_Click(object sender, RoutedEventArgs e)
    {
        RenderMap();
    }
}
