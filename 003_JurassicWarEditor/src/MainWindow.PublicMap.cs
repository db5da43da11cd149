/*
 * Works on the map currently selected in the main editor window. TryGetCurrentMapChunks reads that
 * map's nine consecutive raw sections and swaps in any per-map override buffers. The GI dump, GI
 * summary, armory dump and hex viewer handlers all start from that call and use FormatHexSection
 * to render bytes. ShiftObEntries and ShiftOiEntries move object and item coordinates in place
 * when a map's size or origin changes, and clamp them to the new bounds. Victory condition text is
 * parsed from PWAR.EXE and cached by path and map count, and the toggle handlers keep edit-mode
 * flags and tool enablement consistent with each other.
 */
using System;
using System.IO;
using System.Text;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using SkiaSharp;
using System.IO.Compression;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Moves each non-empty 96-byte OB node by offsetX/offsetY tiles, in place. Node 0 is always
    /// skipped. A node counts as empty when its first 88 bytes are all zero. Example: with offsetX
    /// = 2, a node at pixel X 100 moves to 164 and from tile 3 to tile 5, unless the new width in
    /// pixels caps it.
    /// </summary>
    private static void ShiftObEntries(byte[] ob, int newWidth, int newHeight, int offsetX, int offsetY)
    {
        // Under 96 bytes not even node 0 exists. A trailing partial node is also ignored, because
        // nodeCount below uses integer division.
        if (ob == null || ob.Length < 96)
            return;

        int nodeCount = ob.Length / 96;
        // Largest valid pixel coordinate. Math.Max keeps it at 0 instead of -1 for a zero-size
        // map. For a width of 40 tiles it is 40*32-1 = 1279.
        int maxPixelX = Math.Max(0, newWidth * 32 - 1);
        int maxPixelY = Math.Max(0, newHeight * 32 - 1);

        for (int node = 1; node < nodeCount; node++)
        {
            int offset = node * 96;

            // Only bytes 0..87 are tested, so data in the last 8 bytes alone does not make a node
            // non-empty.
            bool empty = true;
            for (int k = 0; k < 88; k++)
            {
                if (ob[offset + k] != 0)
                {
                    empty = false;
                    break;
                }
            }
            if (empty)
                continue;

            // Pixel position is stored as little-endian 16-bit pairs: +43/+44 for X and +45/+46
            // for Y.
            int oldX = ob[offset + 43] | ob[offset + 44] << 8;
            int oldY = ob[offset + 45] | ob[offset + 46] << 8;
            // Example: oldX 1250 with offsetX 1 gives 1282, which clamps to 1279 on a 40-tile-wide
            // map.
            int newX = Math.Clamp(oldX + offsetX * 32, 0, maxPixelX);
            int newY = Math.Clamp(oldY + offsetY * 32, 0, maxPixelY);

            // Old tiles are taken before the write-back so the tile delta given to
            // ShiftWildlifeBounds reflects the clamped move, not the requested one.
            int oldTileX = oldX / 32;
            int oldTileY = oldY / 32;
            int newTileX = newX / 32;
            int newTileY = newY / 32;

            ob[offset + 43] = (byte)(newX & 0xFF);
            ob[offset + 44] = (byte)((newX >> 8) & 0xFF);
            ob[offset + 45] = (byte)(newY & 0xFF);
            ob[offset + 46] = (byte)((newY >> 8) & 0xFF);

            // Targets move by the actual clamped pixel delta, so a node pinned at an edge carries
            // its targets by the same amount. The resized variant also clamps targets on axes
            // whose delta is zero.
            ShiftResizedEntityTargets(ob, offset, newX - oldX, newY - oldY, newWidth, newHeight);

            // These two tile pairs store only the low byte of each tile index, so they match the
            // pixel position only for tile indices up to 255.
            ob[offset + 79] = (byte)(newTileX & 0xFF);
            ob[offset + 80] = (byte)(newTileY & 0xFF);
            ob[offset + 64] = (byte)(newTileX & 0xFF);
            ob[offset + 65] = (byte)(newTileY & 0xFF);

            // The third tile pair at +85/+86 is rewritten only when the type byte is below 26 and
            // not 4. Other node types keep those bytes unchanged.
            if (ob[offset] != 4 && ob[offset] < 26)
            {
                ob[offset + 85] = (byte)(newTileX & 0xFF);
                ob[offset + 86] = (byte)(newTileY & 0xFF);
            }

            // Wildlife bounds are tile-based, so they receive the tile delta, while the targets
            // above receive the pixel delta.
            ShiftWildlifeBounds(ob, offset, newTileX - oldTileX, newTileY - oldTileY, newWidth, newHeight);
        }
    }

    /// <summary>
    /// Shifts target coordinates and leaves an axis untouched when its pixel delta is zero.
    /// </summary>
    private static void ShiftEntityTargets(byte[] ob, int offset, int dxPixels, int dyPixels, int width, int height)
    {
        ShiftEntityTargetsCore(ob, offset, dxPixels, dyPixels, width, height, false);
    }

    /// <summary>
    /// Used after a resize. It clamps both target pairs on both axes even when the delta is zero,
    /// so targets left outside a smaller map are pulled back inside.
    /// </summary>
    private static void ShiftResizedEntityTargets(byte[] ob, int offset, int dxPixels, int dyPixels, int width, int height)
    {
        ShiftEntityTargetsCore(ob, offset, dxPixels, dyPixels, width, height, true);
    }

    /// <summary>
    /// Adjusts two X fields (+51, +71) and two Y fields (+53, +73). Each is a little-endian ushort
    /// in pixels, clamped to 0..size*32-1. Example: an X field of 1270 with dx 32 on a 40-tile-wide
    /// map gives 1302, which clamps to 1279.
    /// </summary>
    private static void ShiftEntityTargetsCore(byte[] ob, int offset, int dxPixels, int dyPixels, int width, int height, bool clampUnchanged)
    {
        if (clampUnchanged || dxPixels != 0)
        {
            foreach (int field in new[] { 51, 71 })
            {
                // Within a whole 96-byte node, each of these offsets leaves at least the two bytes
                // the 16-bit read and write need.
                var span = ob.AsSpan(offset + field);
                int value = BinaryPrimitives.ReadUInt16LittleEndian(span) + dxPixels;
                BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)Math.Clamp(value, 0, width * 32 - 1));
            }
        }

        if (clampUnchanged || dyPixels != 0)
        {
            foreach (int field in new[] { 53, 73 })
            {
                var span = ob.AsSpan(offset + field);
                int value = BinaryPrimitives.ReadUInt16LittleEndian(span) + dyPixels;
                BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)Math.Clamp(value, 0, height * 32 - 1));
            }
        }
    }

    /// <summary>
    /// Moves each OI entry's tile coordinates, single bytes at +1 (X) and +2 (Y), by the offset and
    /// clamps them to the new map. Entry 0 and entries whose first byte is zero are skipped.
    /// Example: x = 10 with offsetX = -12 clamps to 0.
    /// </summary>
    private static void ShiftOiEntries(byte[] oi, int newWidth, int newHeight, int offsetX, int offsetY)
    {
        // This minimum-length test is a fixed 32 bytes and does not depend on OiEntrySize.
        if (oi == null || oi.Length < 32)
            return;

        int entryCount = oi.Length / OiEntrySize;
        for (int entry = 1; entry < entryCount; entry++)
        {
            int offset = entry * OiEntrySize;
            // Stops at a trailing partial entry, so every write below stays within one full entry.
            if (offset + OiEntrySize > oi.Length)
                break;

            if (oi[offset] == 0)
                continue;

            // Math.Max keeps the upper bound at 0 for a zero-size map. The byte cast keeps only
            // the low 8 bits of the clamped value.
            int x = Math.Clamp(oi[offset + 1] + offsetX, 0, Math.Max(0, newWidth - 1));
            int y = Math.Clamp(oi[offset + 2] + offsetY, 0, Math.Max(0, newHeight - 1));
            oi[offset + 1] = (byte)x;
            oi[offset + 2] = (byte)y;
        }
    }

    /// <summary>
    /// Returns a one-line label for the map's victory condition. It returns a bracketed reason
    /// instead when the index or count is invalid, PWAR.EXE is missing or fails to parse, or the
    /// parsed list is shorter than the index.
    /// </summary>
    private string GetVictoryConditionDisplay(int mapIndexZeroBased, int mapCount)
    {
        if (mapIndexZeroBased < 0 || mapCount <= 0)
            return "Victory condition: (unknown)";

        if (!EnsureVictoryConditionsLoaded(mapCount))
        {
            if (string.IsNullOrWhiteSpace(_victoryConditionsError))
                return "Victory condition: (EXE parse failed)";
            return "Victory condition: (EXE parse failed: " + _victoryConditionsError + ")";
        }

        if (_victoryConditions == null || mapIndexZeroBased >= _victoryConditions.Count)
            return "Victory condition: (not available for this map index)";

        var info = _victoryConditions[mapIndexZeroBased];
        return "Victory condition: " + info.Display;
    }

    /// <summary>
    /// Reuses the cached list when it came from the same path and already holds at least mapCount
    /// entries. Otherwise it re-parses. Each failure records the path and error and clears the
    /// list, so the next call tries again instead of serving stale data.
    /// </summary>
    private bool EnsureVictoryConditionsLoaded(int mapCount)
    {
        string? exePath = ResolvePwarExePath();
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            _victoryConditionsExePath = exePath;
            _victoryConditions = null;
            _victoryConditionsError = "PWAR.EXE not found";
            return false;
        }

        // Paths are compared case-insensitively. A list parsed earlier for fewer maps is not
        // reused.
        if (string.Equals(_victoryConditionsExePath, exePath, StringComparison.OrdinalIgnoreCase) &&
            _victoryConditions != null &&
            _victoryConditions.Count >= mapCount)
        {
            return true;
        }

        if (PwarExeVictoryConditions.TryReadVictoryConditions(exePath, mapCount, out var conditions, out var error))
        {
            _victoryConditionsExePath = exePath;
            _victoryConditions = conditions;
            _victoryConditionsError = null;
            return true;
        }

        _victoryConditionsExePath = exePath;
        _victoryConditions = null;
        _victoryConditionsError = error;
        return false;
    }

    /// <summary>
    /// Uses the resolved PWAR.EXE path when that file exists, otherwise asks the user to locate it.
    /// A chosen file is stored in _pwarExePathOverride. Returns false only when the dialog is
    /// cancelled.
    /// </summary>
    private bool TryEnsurePwarExeLoadedForVictory(out string exePath)
    {
        exePath = ResolvePwarExePath() ?? string.Empty;
        if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            return true;

        var dialog = new OpenFileDialog
        {
            Title = "Locate PWAR.EXE",
            Filter = "PWAR.EXE|PWAR.EXE|EXE|*.exe|All files|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
            return false;

        exePath = dialog.FileName;
        _pwarExePathOverride = exePath;
        return true;
    }

    /// <summary>
    /// Only the one-shot fit is requested here; no separate centering step runs.
    /// </summary>
    private void RequestFitOrCenterAfterMapLoad()
    {
        RequestOneShotFitAfterMapLoad();
    }

    /// <summary>
    /// Builds the GI dump text: labelled hex ranges first, then a list of decoded fields. Each
    /// field is read only when the buffer is long enough to contain it, otherwise it shows as 0.
    /// </summary>
    private string FormatGiWithSections(byte[]? gi)
    {
        if (gi == null || gi.Length == 0)
            return "[empty]" + Environment.NewLine;

        int len = gi.Length;

        // Clips end to the buffer and copies the slice so FormatHexSection prints absolute GI
        // offsets. A range that starts past the data, or is empty, produces no text.
        string DumpRange(int start, int end, string title)
        {
            if (start >= len || start >= end)
                return string.Empty;
            if (end > len)
                end = len;

            int count = end - start;
            var slice = new byte[count];
            Buffer.BlockCopy(gi, start, slice, 0, count);

            var part = new StringBuilder();
            part.AppendLine($"=== GI[0x{start:X4}–0x{end - 1:X4}] {title} ===");
            part.Append(FormatHexSection(slice, start));
            part.AppendLine();
            return part.ToString();
        }

        // Width and height are little-endian 16-bit values at bytes 74/75 and 78/79, measured in
        // tiles.
        int mapWidth = len > 75 ? (gi[74] | gi[75] << 8) : 0;
        int mapHeight = len > 79 ? (gi[78] | gi[79] << 8) : 0;
        // Camera size is stored in pixels and is divided by 32 only when printed.
        int cameraWidthPx = len > 39 ? (gi[38] | gi[39] << 8) : 0;
        int cameraHeightPx = len > 43 ? (gi[42] | gi[43] << 8) : 0;

        int originX = 0;
        int originY = 0;
        if (len > 59)
            originX = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(58, 2));
        if (len > 63)
            originY = BinaryPrimitives.ReadUInt16LittleEndian(gi.AsSpan(62, 2));
        // Pixel origin to tile: for example, an origin X of 200 gives tile 6.
        int originTileX = originX > 0 ? originX / 32 : 0;
        int originTileY = originY > 0 ? originY / 32 : 0;

        byte missionIndex = len > 13 ? gi[13] : (byte)0;
        byte playerTribe = len > 182 ? gi[182] : (byte)0;
        uint tilesetId = 0;
        // len > 7071 ensures all four bytes at 7068..7071 exist before the 32-bit read.
        if (len > 7071)
            tilesetId = BitConverter.ToUInt32(gi, 7068);

        var sb = new StringBuilder();
        // The first five ranges use fixed bounds that DumpRange clips to the data. Later ranges
        // are added only when the buffer reaches them.
        sb.Append(DumpRange(0, 16, "Header & mission index"));
        sb.Append(DumpRange(16, 74, "Early meta / flags (unknown)"));
        sb.Append(DumpRange(74, 96, "Geometry & camera (width/height/origin)"));
        sb.Append(DumpRange(96, 192, "Mid GI (likely tribe/diplomacy region)"));
        sb.Append(DumpRange(192, 288, "Player tribe & nearby flags"));
        if (len > 288)
            sb.Append(DumpRange(288, Math.Min(len, 378), "Mid/late GI (unknown, before food)"));
        if (len > 378)
            sb.Append(DumpRange(378, Math.Min(len, 410), "Food bonus table (8 × uint32, one per tribe slot)"));
        if (len > 410)
            sb.Append(DumpRange(410, len, "Tail region (includes tileset id if present)"));

        sb.AppendLine("=== Known GI fields ===");
        sb.AppendLine($"GI+0x000D : Tribe mission index = {missionIndex} (mission {missionIndex + 1})");
        sb.AppendLine($"GI+0x004A–0x004B : Map width (tiles)  = {mapWidth}");
        sb.AppendLine($"GI+0x004E–0x004F : Map height (tiles) = {mapHeight}");
        sb.AppendLine($"GI+0x0026–0x0027 : Camera start width (tiles)  = {cameraWidthPx / 32}");
        sb.AppendLine($"GI+0x002A–0x002B : Camera start height (tiles)  = {cameraHeightPx / 32}");
        sb.AppendLine($"GI+0x003A–0x003B : Origin X = {originX} px (tile {originTileX})");
        sb.AppendLine($"GI+0x003E–0x003F : Origin Y = {originY} px (tile {originTileY})");
        sb.AppendLine($"GI+0x00B6 : Player tribe id = {playerTribe}");
        sb.AppendLine("GI+0x017A : Food bonuses base (per tribe, see GI summary window)");
        sb.AppendLine($"GI+0x1B9C : Tileset id = {tilesetId}");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Writes 16 bytes per row: a column header, an 8-digit hex offset counted from startOffset,
    /// hex bytes padded to 16 columns, and an ASCII column that shows non-printables as '.'.
    /// Example: 20 bytes give two rows, the second with 4 bytes and 12 blank columns.
    /// </summary>
    private string FormatHexSection(byte[]? data, long startOffset)
    {
        if (data == null || data.Length == 0)
            return "[empty]" + Environment.NewLine;

        var sb = new StringBuilder();
        sb.Append("          ");
        for (int col = 0; col < 16; col++)
            sb.AppendFormat("{0:X2} ", col);
        sb.AppendLine();

        for (int pos = 0; pos < data.Length; pos += 16)
        {
            int lineLen = Math.Min(16, data.Length - pos);
            sb.AppendFormat("{0:X8}: ", startOffset + pos);
            for (int k = 0; k < 16; k++)
            {
                if (k < lineLen)
                    sb.AppendFormat("{0:X2} ", data[pos + k]);
                else
                    sb.Append("   ");
            }

            sb.Append(' ');
            for (int k = 0; k < lineLen; k++)
            {
                byte b = data[pos + k];
                sb.Append(b >= 32 && b <= 126 ? (char)b : '.');
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Each map occupies nine consecutive sections in the order SI, GI, OB, OI, OM, BI, EV, BG, MO.
    /// The base index comes from _mapGroups when there is an entry for the map, else from
    /// (mapNum-1)*9; map 3 without groups starts at 18. Returns false when nothing is loaded or the
    /// nine sections do not all fit.
    /// </summary>
    private bool TryGetCurrentMapChunks(out int mapNum, out int baseIdx, out byte[] si, out byte[] gi, out byte[] ob, out byte[] oi, out byte[] om, out byte[] bi, out byte[] ev, out byte[] bg, out byte[] mo)
    {
        mapNum = 0;
        baseIdx = 0;
        si = gi = ob = oi = om = bi = ev = bg = mo = null!;

        if ((_mapsArc == null && _documentSections == null) || _mapCount <= 0 || MapSelect == null)
            return false;

        // Has a side effect: forces a selection, so a loaded map with nothing selected resolves to
        // map 1.
        if (MapSelect.SelectedIndex < 0)
            MapSelect.SelectedIndex = 0;

        mapNum = MapSelect.SelectedIndex + 1;
        baseIdx = _mapGroups != null && mapNum - 1 < _mapGroups.Count
            ? _mapGroups[mapNum - 1].StartIndex
            : (mapNum - 1) * 9;

        // When document sections exist they supply the count; otherwise the archive entry count is
        // used.
        int sectionCount = _documentSections?.Length ?? _mapsArc!.Entries.Count;
        // Requiring baseIdx + 8 to be a valid index keeps all nine reads below in range.
        if (baseIdx < 0 || baseIdx + 8 >= sectionCount)
            return false;

        si = ReadDocumentSection(baseIdx, 0);
        gi = ReadDocumentSection(baseIdx, 1);
        byte[] originalOb = ReadDocumentSection(baseIdx, 2);
        oi = ReadDocumentSection(baseIdx, 3);
        om = ReadDocumentSection(baseIdx, 4);
        bi = ReadDocumentSection(baseIdx, 5);
        ev = ReadDocumentSection(baseIdx, 6);
        bg = ReadDocumentSection(baseIdx, 7);
        mo = ReadDocumentSection(baseIdx, 8);

        // Overrides are keyed per source and map number, so the same map number in different
        // sources never shares an override.
        string key = $"{_mapSourceLabel}|{mapNum}";
        bool resized = _resizedMapKeys.Contains(key);

        // Overrides of a different size are only honoured for maps that were resized.
        byte[] WithOverride(Dictionary<string, byte[]>? overrides, byte[] section)
        {
            if (overrides != null &&
                overrides.TryGetValue(key, out var replacement) &&
                replacement != null &&
                (resized || replacement.Length == section.Length))
            {
                return replacement;
            }
            return section;
        }

        // SI and EV are never overridden; the other seven sections can be.
        gi = WithOverride(_giOverrides, gi);
        oi = WithOverride(_oiOverrides, oi);
        om = WithOverride(_omOverrides, om);
        bi = WithOverride(_biOverrides, bi);
        bg = WithOverride(_bgOverrides, bg);
        mo = WithOverride(_moOverrides, mo);
        ob = WithOverride(_obOverrides, originalOb);
        return true;
    }

    /// <summary>
    /// Shows the current map's GI as a sectioned hex dump. Editing is offered only when a ZIP is
    /// open, and saved edits go through ApplyGiBytesDirect.
    /// </summary>
    private void DumpGi_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetCurrentMapChunks(out int mapNum, out int baseIdx, out byte[] _, out byte[] gi, out var _, out var _, out var _, out var _, out var _, out var _, out var _))
        {
            MessageBox.Show(this, "No map is currently loaded. Open a map first.", "GI Dump", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var sb = new StringBuilder();
        // GI is the second section of the group, so its section index is baseIdx + 1.
        sb.AppendLine($"Source: {_mapSourceLabel}  |  Map #{mapNum}  |  GI length {gi?.Length ?? 0} bytes  |  TRC index {baseIdx + 1}");
        sb.AppendLine();
        sb.Append(FormatGiWithSections(gi));

        var win = new HexViewerWindow { Owner = this };
        win.SetHeader($"GI for Map #{mapNum} from {_mapSourceLabel} (TRC index {baseIdx + 1})");
        win.SetContext(_customMapPath ?? _openedZipPath, _mapSourceLabel + "_GI", mapNum);
        win.SetContent(sb.ToString());

        // Enable editing for GI if we have valid bytes and an open ZIP.
        if (gi != null && gi.Length > 0 && !string.IsNullOrEmpty(_openedZipPath))
        {
            // The window edits a copy, so the returned buffer, which may be an override array,
            // stays unchanged until ApplyGiBytesDirect is called.
            var copy = new byte[gi.Length];
            Buffer.BlockCopy(gi, 0, copy, 0, gi.Length);

            // Values are captured now, so switching maps before saving still writes to the map
            // that was dumped.
            int giIndex = baseIdx + 1;
            int capturedMapNum = mapNum;
            string capturedSource = _mapSourceLabel;

            win.EnableGiEditing(copy, updatedGi =>
            {
                ApplyGiBytesDirect(capturedSource, capturedMapNum, giIndex, updatedGi);
            });
        }

        win.Show();
    }

    /// <summary>
    /// Opens the GI summary for the current map. It requires GI and OB and substitutes empty arrays
    /// for any other missing section.
    /// </summary>
    private void OpenGiSummary_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetCurrentMapChunks(out int mapNum, out int baseIdx, out byte[] si, out byte[] gi, out byte[] ob, out byte[] oi, out byte[] om, out byte[] bi, out byte[] ev, out byte[] bg, out byte[] mo))
        {
            MessageBox.Show(this, "No map is currently loaded. Open a map first.", "GI Summary", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (gi == null || ob == null)
        {
            MessageBox.Show(this, "GI or OB block is missing for the current map.", "GI Summary", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Construct a temporary PwarMap view to reuse attention-point extraction.
        var tmpMap = new PwarMap(
            si ?? Array.Empty<byte>(),
            gi,
            ob,
            oi ?? Array.Empty<byte>(),
            om ?? Array.Empty<byte>(),
            bi ?? Array.Empty<byte>(),
            ev ?? Array.Empty<byte>(),
            bg ?? Array.Empty<byte>(),
            mo ?? Array.Empty<byte>());

        var win = new GiSummaryWindow(mapNum, _mapSourceLabel, baseIdx, gi, ob, tmpMap, _openedZipPath) { Owner = this };
        win.Show();
    }

    private void DumpArmories_Click(object sender, RoutedEventArgs e)
    {
        DumpArmoriesForCurrentMap();
    }

    /// <summary>
    /// async void handler: every failure, including asset loading and catalog construction, must be
    /// caught here and shown, or it would escape the event.
    /// </summary>
    private async void OpenCombatSimulator_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await EnsureGameAssets(false))
                return;
            // The combat catalog reads from PWAR.EXE in the game data directory that
            // EnsureGameAssets has just prepared.
            var catalog = new JurassicWar.Editor.Combat.CombatCatalog(System.IO.Path.Combine(_gameDataDirectory, "PWAR.EXE"));
            new JurassicWar.Editor.Windows.CombatStudioWindow(catalog, CombatUnitImage, ItemIcon)
            {
                Owner = this
            }.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cannot open combat studio");
        }
    }

    /// <summary>
    /// Ids outside 1..UnitSpriteIndex.Length get no image. Ids 14 to 25 ignore the tribe and use
    /// GetSpriteImage; other ids pass the tribe to GetUnitSpriteImage.
    /// </summary>
    private ImageSource? CombatUnitImage(int id, int tribe)
    {
        if (id < 1 || id > UnitSpriteIndex.Length) return null;
        if (id >= 14 && id <= 25)
        {
            var biped = GetSpriteImage(RepresentativeSpriteIndex(id, default, false), default);
            return biped == null ? null : ImageSourceFromSkImage(biped);
        }
        int sprite = RepresentativeSpriteIndex(id, default, false);
        var img = GetUnitSpriteImage(sprite, (byte)tribe, default);
        return img == null ? null : ImageSourceFromSkImage(img);
    }

    /// <summary>
    /// Lists each OB node whose type byte is 28 or 29, with its full 96-byte record in hex and
    /// ASCII.
    /// </summary>
    private void DumpArmoriesForCurrentMap()
    {
        if (!TryGetCurrentMapChunks(out int mapNum, out int _, out byte[] _, out byte[] _, out byte[] ob, out byte[] _, out byte[] _, out byte[] _, out byte[] _, out byte[] _, out byte[] _))
        {
            MessageBox.Show(this, "No map is currently loaded. Open a map first.", "Armory Debug", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (ob == null || ob.Length == 0)
        {
            MessageBox.Show(this, $"Map #{mapNum}: OB block is missing or empty.", "Armory Debug", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        int nodeSize = 96;
        int nodeCount = ob.Length / nodeSize;
        var sb = new StringBuilder();
        sb.AppendLine($"Map #{mapNum}: OB length={ob.Length} bytes, nodes={nodeCount}");

        for (int i = 0; i < nodeCount; i++)
        {
            int offset = i * nodeSize;
            // nodeCount comes from length/96, so every node reached here lies wholly inside the
            // buffer, including the 96 bytes printed below.
            if (offset + 88 > ob.Length)
                break;

            byte id = ob[offset];
            if (id is not 28 and not 29)
                continue;

            sb.AppendLine($"  Armory ID=0x{id:X2} at OB node #{i}, byte offset={offset}");
            sb.AppendLine("    Raw 96-byte OB struct:");

            // Six rows of 16 bytes cover the 96-byte record, so no padding is ever needed here.
            for (int j = 0; j < nodeSize; j += 16)
            {
                sb.Append($"      +{j:X2}: ");
                int lineLen = Math.Min(16, nodeSize - j);
                for (int k = 0; k < lineLen; k++)
                {
                    byte b = ob[offset + j + k];
                    sb.AppendFormat("{0:X2} ", b);
                }

                int pad = 16 - lineLen;
                for (int k = 0; k < pad; k++)
                    sb.Append("   ");

                sb.Append("  ");
                for (int k = 0; k < lineLen; k++)
                {
                    byte b = ob[offset + j + k];
                    char c = (b >= 32 && b <= 126) ? (char)b : '.';
                    sb.Append(c);
                }
                sb.AppendLine();
            }
        }

        string text = sb.ToString();
        var win = new HexViewerWindow { Owner = this };
        win.SetHeader($"Armory OB dump for Map #{mapNum} from {_mapSourceLabel}");
        win.SetContext(_customMapPath ?? _openedZipPath, _mapSourceLabel + "_Armory", mapNum);
        win.SetContent(text);
        win.Show();
    }

    /// <summary>
    /// Dumps all nine sections of the current map. Each section's offsets start at 0, and the raw
    /// arrays are passed on for section-level editing.
    /// </summary>
    private void OpenHexViewer_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetCurrentMapChunks(out int mapNum, out int baseIdx, out byte[] si, out byte[] gi, out byte[] ob, out byte[] oi, out byte[] om, out byte[] bi, out byte[] ev, out byte[] bg, out byte[] mo))
        {
            MessageBox.Show(this, "No map is currently loaded. Open a map first.", "HEX Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Source: {_mapSourceLabel}  |  Map #{mapNum}  |  baseIdx={baseIdx}");
        sb.AppendLine();

        void Append(string name, int idx, byte[] data)
        {
            sb.AppendLine($"=== {name} (TRC index {idx}) size={data.Length} bytes ===");
            sb.AppendLine(FormatHexSection(data, 0));
            sb.AppendLine();
        }

        // The index shown is the section's absolute position: baseIdx plus its place in the
        // nine-section group.
        Append("SI", baseIdx + 0, si);
        Append("GI", baseIdx + 1, gi);
        Append("OB", baseIdx + 2, ob);
        Append("OI", baseIdx + 3, oi);
        Append("OM", baseIdx + 4, om);
        Append("BI", baseIdx + 5, bi);
        Append("EV", baseIdx + 6, ev);
        Append("BG", baseIdx + 7, bg);
        Append("MO", baseIdx + 8, mo);

        var win = new HexViewerWindow { Owner = this };
        win.SetHeader($"Map #{mapNum} from {_mapSourceLabel} (baseIdx={baseIdx})");
        // A saved map's file names its notes; every custom map is "Custom" map 1, so without it
        // all of them would share one set of notes.
        win.SetContext(_customMapPath ?? _openedZipPath, _mapSourceLabel, mapNum);
        win.SetContent(sb.ToString());
        // Provide raw sections for section-level editing support.
        win.SetRawSectionsNamed(new[]
        {
            ("SI", si),
            ("GI", gi),
            ("OB", ob),
            ("OI", oi),
            ("OM", om),
            ("BI", bi),
            ("EV", ev),
            ("BG", bg),
            ("MO", mo)
        });
        win.Show();
    }

    private void ValidateCurrentMap_Click(object sender, RoutedEventArgs e)
    {
        OpenWorldValidationWorkflow();
    }

    /// <summary>
    /// A missing toggle counts as checked, so units stay visible by default.
    /// </summary>
    private void UnitsToggle_Changed(object sender, RoutedEventArgs e)
    {
        _showUnits = UnitsToggle?.IsChecked ?? true;
        RenderUnitsOverlayOnly();
    }

    private void UnitSpritesToggle_Changed(object sender, RoutedEventArgs e)
    {
        // A missing toggle counts as unchecked, so plain markers are used instead of sprites.
        _useUnitSprites = UnitSpritesToggle?.IsChecked ?? false;
        RenderUnitsOverlayOnly();
    }

    /// <summary>
    /// Edit mode and tile editing exclude each other. Turning edit mode off switches off and resets
    /// the asset brush, eraser and selection tool. It also clears a non-tile placement asset, while
    /// a tile asset stays selected.
    /// </summary>
    private void EditModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        _editMode = EditModeToggle?.IsChecked ?? false;
        if (_editMode && _editTiles)
        {
            // Mutually exclusive: entering unit/object placement disables tile editing.
            if (EditTilesToggle != null) EditTilesToggle.IsChecked = false;
        }
        if (EditTilesToggle != null) EditTilesToggle.IsEnabled = true;

        // Tile tools depend only on _editTiles, so they remain usable whether or not edit mode is
        // on.
        if (TileBrushToggle != null) TileBrushToggle.IsEnabled = _editTiles;
        if (TileSelectionToolToggle != null) TileSelectionToolToggle.IsEnabled = _editTiles;

        // Asset tools work only in edit mode with tile editing off. The selection filter also
        // needs the selection tool to be on.
        if (EraserToggle != null) EraserToggle.IsEnabled = _editMode && !_editTiles;
        if (AssetBrushToggle != null) AssetBrushToggle.IsEnabled = _editMode && !_editTiles;
        if (AssetSelectionToolToggle != null) AssetSelectionToolToggle.IsEnabled = _editMode && !_editTiles;
        if (AssetSelectionFilterSelect != null) AssetSelectionFilterSelect.IsEnabled = _editMode && !_editTiles && _assetSelectionToolEnabled;

        if (!_editMode)
        {
            _assetBrushEnabled = false;
            ResetAssetBrushDragState();
            if (AssetBrushToggle != null)
                AssetBrushToggle.IsChecked = false;

            _eraseToolEnabled = false;
            if (EraserToggle != null)
                EraserToggle.IsChecked = false;
            // Each tool's drag state is reset together with its flag, so no half-finished drag
            // survives leaving edit mode.
            ResetEraserDragState();

            _assetSelectionToolEnabled = false;
            if (AssetSelectionToolToggle != null)
                AssetSelectionToolToggle.IsChecked = false;
            ResetAssetSelectionDragState();
            ClearAssetSelection();

            // Tile selections stay active; other placement assets are cleared.
            if (_activePlacementAsset != null &&
                _activePlacementAsset.Value.Kind != AssetKind.Tile)
            {
                _activePlacementAsset = null;
                SyncActiveAssetTileHighlight();
            }

            if (PropText != null)
            {
                try
                {
                    // The status line says whether tile editing is still active after edit mode is
                    // turned off.
                    PropText.Text = _editTiles
                        ? "Edit mode off. Tile editing is active."
                        : "Edit mode off.";
                }
                catch { }
            }
        }
        else
        {
            if (PropText != null)
            {
                try
                {
                    PropText.Text = "Edit mode on. Pick a unit/building/tree/item in Assets, then click on the map.";
                }
                catch { }
            }
        }

        // Rebuild Assets panel so buttons get enabled/disabled based on _editMode.
        if (_currentMap != null)
        {
            // The Assets panel is rebuilt so its buttons pick up the new _editMode value.
            BuildAssetsPanel(_currentMap);
        }
    }
}
