/*
 * Shows a read-only summary of one map's GI block next to the map's size, and lets the user change
 * only the player tribe byte and write it back. The constructor fills the labels, then builds the
 * mission text, the eight-slot food table and the tribe choices. The tribe choices come from tribe
 * bytes in OB records that lie inside the map. Saving reads the map set's TRC out of the opened
 * game ZIP, appends a patched copy of the GI bytes, and repoints that entry's table record. It
 * then writes the TRC back into the same ZIP or into a new ZIP.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class GiSummaryWindow : Window
{
    private readonly int _mapNumber;
    /// <summary>
    /// TOC index of this map's first entry; the GI entry patched on save is the one right after it.
    /// </summary>
    private readonly int _baseIndex;
    private readonly string _sourceLabel;
    /// <summary>
    /// Raw GI bytes as passed in; never written to, since saving works on a clone.
    /// </summary>
    private readonly byte[] _giOriginal;
    private readonly byte[] _ob;
    private readonly PwarMap _map;
    /// <summary>
    /// Null or empty when the window was opened without a game ZIP; then both save buttons are
    /// hidden and saving stops early.
    /// </summary>
    private readonly string? _openedZipPath;

    // GI offsets
    private const int TribeMissionOffset = 13;  // 1 byte
    private const int PlayerTribeOffset = 182;  // 1 byte
    private const int FoodOffset = 378;         // 8 x u32 food bonus, one per tribe slot

    public GiSummaryWindow(int mapNumber, string sourceLabel, int baseIndex, byte[] gi, byte[] ob, PwarMap map, string? openedZipPath)
    {
        InitializeComponent();

        _mapNumber = mapNumber;
        _sourceLabel = sourceLabel;
        _baseIndex = baseIndex;
        // Null arrays become empty, so the later length checks fall back to defaults instead of
        // throwing.
        _giOriginal = gi ?? Array.Empty<byte>();
        _ob = ob ?? Array.Empty<byte>();
        _map = map;
        _openedZipPath = openedZipPath;

        MapLabel.Text = $"GI summary – Map #{_mapNumber} ({_sourceLabel})";
        GiLengthValue.Text = _giOriginal.Length.ToString();
        MapSizeValue.Text = $"{_map.Width} x {_map.Height}";
        // The origin is shown offset by 7 tiles on each axis from the stored values.
        CameraOriginValue.Text = $"{_map.OriginTileX + 7}, {_map.OriginTileY + 7}";
        TilesetIdValue.Text = _map.TilesetId.ToString();

        // These only read _giOriginal and _ob, so their order does not matter; each tolerates a GI
        // block too short for its offset.
        InitTribeMission();
        InitFoodGrid();
        InitPlayerTribe();
        // Both saves rewrite a TRC inside a game ZIP, which only the old GAME.ZIP mode opened.
        if (string.IsNullOrEmpty(_openedZipPath))
            SaveGiOverrideBtn.Visibility = SaveGiCopyBtn.Visibility = Visibility.Collapsed;
    }

    private void InitTribeMission()
    {
        byte b = 0;
        // A GI block of 13 bytes or fewer leaves the byte at 0, shown as "0 (mission 1)".
        if (_giOriginal.Length > TribeMissionOffset)
        {
            b = _giOriginal[TribeMissionOffset];
        }
        int missionNumber = b + 1;
        TribeMissionValue.Text = $"{b} (mission {missionNumber})";
    }

    private void InitFoodGrid()
    {
        var rows = new List<FoodRow>();
        // Needs at least 410 bytes (378 + 8 × 4); a shorter block leaves the grid empty rather
        // than partly filled.
        if (_giOriginal.Length >= FoodOffset + 4 * 8)
        {
            for (int i = 0; i < 8; i++)
            {
                // Slot i sits at 378 + 4i, e.g. slot 3 at bytes 390–393, read little-endian; the
                // slot index doubles as the tribe id.
                int off = FoodOffset + i * 4;
                var val = BinaryPrimitives.ReadUInt32LittleEndian(_giOriginal.AsSpan(off, 4));
                byte tribeId = (byte)i;
                string name = GetTribeName(tribeId);
                rows.Add(new FoodRow
                {
                    Slot = i,
                    TribeId = tribeId,
                    TribeName = name,
                    Bonus = val
                });
            }
        }
        FoodGrid.ItemsSource = rows;
    }

    private static string GetTribeName(byte id)
    {
        return GameNames.GetTribeLabel(id);
    }

    private void InitPlayerTribe()
    {
        // 255 means the GI gave no tribe: it fails every <= 7 test below, so no GI option is added
        // and the first OB tribe, if any, is selected.
        byte current = 255;
        if (_giOriginal.Length > PlayerTribeOffset)
        {
            current = _giOriginal[PlayerTribeOffset];
        }

        var tribesInMap = DetectTribesFromOb();
        var items = new List<TribeOption>();

        // Only ids 0–7 are listed, matching the eight tribe slots of the food table.
        foreach (var t in tribesInMap)
        {
            if (t <= 7)
            {
                items.Add(new TribeOption { Id = t, Name = GetTribeName(t) });
            }
        }

        // A GI tribe absent from the OB records is still offered, placed first and tagged, so
        // saving without touching the combo keeps the current byte. Example: OB tribes {1, 4} and
        // GI byte 6 give "6 (GI only)" followed by the OB tribes.
        if (current <= 7 && !tribesInMap.Contains(current))
        {
            items.Insert(0, new TribeOption { Id = current, Name = GetTribeName(current) + " (GI only)" });
        }

        if (items.Count == 0 && current <= 7)
        {
            items.Add(new TribeOption { Id = current, Name = GetTribeName(current) });
        }

        PlayerTribeCombo.ItemsSource = items;
        // Prefer the GI's own tribe; otherwise fall back to the first option.
        if (current <= 7 && items.Any(o => o.Id == current))
        {
            PlayerTribeCombo.SelectedValue = current;
        }
        else if (items.Count > 0)
        {
            PlayerTribeCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Collects byte 2 of each 96-byte OB record whose 16-bit little-endian positions at bytes
    /// 43–46 fall inside Width × 32 by Height × 32.
    /// </summary>
    private HashSet<byte> DetectTribesFromOb()
    {
        var set = new HashSet<byte>();
        try
        {
            if (_ob is null || _ob.Length < 96) return set;
            // Integer division drops a trailing partial record; a buffer under 96 bytes yields an
            // empty set.
            int count = _ob.Length / 96;
            for (int i = 0; i < count; i++)
            {
                int baseOff = i * 96;
                if (baseOff + 88 > _ob.Length) break;
                var entry = new byte[88];
                Buffer.BlockCopy(_ob, baseOff, entry, 0, 88);

                if (entry.Length < 47) continue;
                byte tribeToken = entry[2];
                ushort posX = (ushort)(entry[43] | (entry[44] << 8));
                ushort posY = (ushort)(entry[45] | (entry[46] << 8));

                if (posX >= _map.Width * 32 || posY >= _map.Height * 32)
                    continue;

                set.Add(tribeToken);
            }
        }
        catch
        {
            // ignore
        }
        // Any exception during the scan is swallowed, so the tribes found before it are still
        // returned.
        return set;
    }

    /// <summary>
    /// Rewrites the TRC entry inside the opened ZIP in place.
    /// </summary>
    private void SaveGiOverrideBtn_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_openedZipPath))
        {
            MessageBox.Show(this, "Open a game ZIP first.", "GI save", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            string? trcFileName = GetMapsTrcFileName();
            if (string.IsNullOrEmpty(trcFileName))
            {
                MessageBox.Show(this, "Unknown map source, cannot determine TRC file.", "GI save", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var newTrcBytes = BuildUpdatedTrcBytes(trcFileName);
            if (newTrcBytes is null)
            {
                MessageBox.Show(this, "Failed to build updated TRC.", "GI save", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Source and destination are the same path here, unlike the copy save.
            ReplaceFileInZip(_openedZipPath!, trcFileName, newTrcBytes);
            if (SaveStatus is not null) SaveStatus.Text = "Saved GI to " + _openedZipPath;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "GI save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the patched TRC into a new ZIP chosen by the user, leaving the opened ZIP unchanged;
    /// the TRC is built only after the dialog is confirmed, so cancelling reads nothing.
    /// </summary>
    private void SaveGiCopyBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? trcFileName = GetMapsTrcFileName();
            if (string.IsNullOrEmpty(trcFileName))
            {
                MessageBox.Show(this, "Unknown map source, cannot determine TRC file.", "GI save", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "ZIP|*.zip",
                FileName = SuggestCopyName(_openedZipPath)
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            var newTrcBytes = BuildUpdatedTrcBytes(trcFileName);
            if (newTrcBytes is null)
            {
                MessageBox.Show(this, "Failed to build updated TRC.", "GI save", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!string.IsNullOrEmpty(_openedZipPath) && File.Exists(_openedZipPath!))
            {
                CopyZipWithReplacement(_openedZipPath!, dlg.FileName, trcFileName, newTrcBytes);
            }
            else
            {
                using var archive = ZipFile.Open(dlg.FileName, ZipArchiveMode.Create);
                using var dst = archive.CreateEntry(trcFileName, CompressionLevel.NoCompression).Open();
                dst.Write(newTrcBytes, 0, newTrcBytes.Length);
            }
            if (SaveStatus is not null) SaveStatus.Text = "Saved GI copy: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "GI save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Maps the source label, ignoring case, to the TRC holding that set of maps; any other label
    /// returns null, which aborts both saves.
    /// </summary>
    private string? GetMapsTrcFileName()
    {
        if (string.Equals(_sourceLabel, "Campaign", StringComparison.OrdinalIgnoreCase))
            return "_PWAR08.TRC";
        if (string.Equals(_sourceLabel, "Demo", StringComparison.OrdinalIgnoreCase))
            return "_PWAR10.TRC";
        if (string.Equals(_sourceLabel, "Multiplayer", StringComparison.OrdinalIgnoreCase))
            return "_PWAR13.TRC";
        return null;
    }

    /// <summary>
    /// For a ZIP at dir/GAME.ZIP this suggests dir/GAME_gi.zip; a missing path or a path error
    /// falls back to a bare file name.
    /// </summary>
    private static string SuggestCopyName(string? zipPath)
    {
        if (string.IsNullOrEmpty(zipPath)) return "GAME_gi_copy.zip";
        try
        {
            string dir = Path.GetDirectoryName(zipPath) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(zipPath) ?? "GAME";
            return Path.Combine(dir, name + "_gi.zip");
        }
        catch
        {
            return "GAME_gi_copy.zip";
        }
    }

    /// <summary>
    /// Reads the whole TRC entry into memory and closes the archive before patching a clone of the
    /// GI; returns null when there is no ZIP or the ZIP lacks that entry.
    /// </summary>
    private byte[]? BuildUpdatedTrcBytes(string trcFileName)
    {
        if (string.IsNullOrEmpty(_openedZipPath)) return null;

        byte[] trcOriginal;
        using (var archive = ZipFile.OpenRead(_openedZipPath!))
        {
            var entry = archive.GetEntry(trcFileName);
            if (entry is null) return null;
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            trcOriginal = ms.ToArray();
        }

        // GI modified: only player tribe byte (182)
        var giNew = (byte[])_giOriginal.Clone();
        // Only the player-tribe byte changes; with no selection, or a GI of 182 bytes or fewer,
        // the clone goes back unchanged.
        if (giNew.Length > PlayerTribeOffset)
        {
            var selected = PlayerTribeCombo.SelectedItem as TribeOption;
            if (selected != null)
            {
                giNew[PlayerTribeOffset] = selected.Id;
            }
        }

        int giIndex = _baseIndex + 1; // 0=OB, 1=GI, 2=MP

        return PatchGiEntry(trcOriginal, giNew, giIndex);
    }

    /// <summary>
    /// Appends giNew after the whole original TRC instead of overwriting the old GI data, then
    /// repoints the TOC record at the appended copy.
    /// </summary>
    private static byte[] PatchGiEntry(byte[] originalTrc, byte[] giNew, int giIndex)
    {
        if (originalTrc is null) throw new ArgumentNullException(nameof(originalTrc));
        if (giNew is null) throw new ArgumentNullException(nameof(giNew));
        if (giIndex < 0) throw new ArgumentOutOfRangeException(nameof(giIndex));

        int originalLength = originalTrc.Length;
        int newLength = originalLength + giNew.Length;
        byte[] output = new byte[newLength];
        Buffer.BlockCopy(originalTrc, 0, output, 0, originalLength);
        Buffer.BlockCopy(giNew, 0, output, originalLength, giNew.Length);

        // Checked on the copy: the first four bytes must be "TRC" followed by 0x1A.
        if (output[0] != (byte)'T' || output[1] != (byte)'R' || output[2] != (byte)'C' || output[3] != 0x1A)
        {
            throw new InvalidDataException("Invalid TRC magic in PatchGiEntry.");
        }

        // Byte 8 holds the entry count and byte 12 a base offset that stored entry offsets are
        // relative to, both little-endian u32.
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(output.AsSpan(8));
        uint firstOffset = BinaryPrimitives.ReadUInt32LittleEndian(output.AsSpan(12));
        if ((ulong)giIndex >= count)
        {
            throw new InvalidDataException($"GI index {giIndex} out of range (count={count}).");
        }

        // Example: a 5,000-byte TRC with firstOffset 200 puts the new GI at absolute 5,000, stored
        // as 4,800.
        uint newEntryOffset = (uint)originalLength - firstOffset;
        // TOC records are 32 bytes each starting at byte 32, so giIndex 4 uses bytes 160–191.
        int toc = 32 + giIndex * 32;
        if (toc + 32 > output.Length)
        {
            throw new InvalidDataException("GI TOC entry outside file in PatchGiEntry.");
        }

        // The offset goes at +12, and the GI length goes into both size fields at +16 and +20.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(toc + 12), newEntryOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(toc + 16), (uint)giNew.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(toc + 20), (uint)giNew.Length);

        // The 16-bit checksum at +24 covers the new GI alone, and byte +26 is cleared.
        ushort checksum = JurassicWar.Core.Formats.TrcArchiveWriter.CalcChecksum(giNew);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(toc + 24), checksum);
        output[toc + 26] = 0x00;

        // The length field at byte 4 is set last to the grown size.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(4), (uint)newLength);
        return output;
    }

    private static void ReplaceFileInZip(string zipPath, string fileName, byte[] content)
    {
        JurassicWar.Core.Formats.ZipDocumentWriter.Replace(zipPath, zipPath, fileName, content);
    }

    private static void CopyZipWithReplacement(string srcZip, string dstZip, string fileName, byte[] content)
    {
        JurassicWar.Core.Formats.ZipDocumentWriter.Replace(srcZip, dstZip, fileName, content);
    }

    /// <summary>
    /// One grid row per food slot; the derived columns are recomputed from Bonus on each read, e.g.
    /// Bonus 1,000 gives 6,000 for the easy player and 21,000 for the hard AI.
    /// </summary>
    public sealed class FoodRow
    {
        public int Slot { get; set; }
        public byte TribeId { get; set; }
        public string TribeName { get; set; } = string.Empty;
        public uint Bonus { get; set; }

        // players: Easy = bonus + 5000, Medium = bonus, Hard = bonus
        public uint EasyPlayer => Bonus + 5_000;
        public uint MediumPlayer => Bonus;
        public uint HardPlayer => Bonus;

        // AIs: Easy = bonus, Medium = bonus, Hard = bonus + 20000
        public uint EasyAi => Bonus;
        public uint MediumAi => Bonus;
        public uint HardAi => Bonus + 20_000;

        /// <summary>
        /// Falls back to "Tribe n" when no name was found.
        /// </summary>
        public string TribeDisplay => !string.IsNullOrEmpty(TribeName) ? TribeName : $"Tribe {TribeId}";
    }

    public sealed class TribeOption
    {
        public byte Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Shows "id – name", or "Tribe id" when the name is empty.
        /// </summary>
        public string Display => !string.IsNullOrEmpty(Name) ? $"{Id} – {Name}" : $"Tribe {Id}";
    }
}
