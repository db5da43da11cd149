/*
 * Shows a raw EV byte array as a grid of 16-byte rows with a detail pane for the selected row. The
 * constructor slices the array into Row records, the last of which may be shorter, fills the grid
 * and summary, then selects the first row so SelectionChanged fills the detail text. Each Row
 * derives its hex offset, an empty or opaque state, eight little-endian 16-bit words, and byte
 * pairs that fall inside the map bounds.
 */
using System.Buffers.Binary;
using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

public partial class EventDiagnosticsWindow : Window
{
    public EventDiagnosticsWindow(byte[] ev, int mapWidth, int mapHeight, string mapLabel)
    {
        InitializeComponent();
        // A null array is treated as empty, giving zero rows and an empty detail pane.
        ev ??= [];
        var rows = new List<Row>();
        // Example: 40 bytes give rows at offsets 0, 16 and 32, the last holding only 8 bytes.
        for (var off = 0; off < ev.Length; off += 16)
        {
            var len = Math.Min(16, ev.Length - off);
            var copy = new byte[len];
            System.Buffer.BlockCopy(ev, off, copy, 0, len);
            rows.Add(new Row(off / 16, off, copy, mapWidth, mapHeight));
        }
        RecordsGrid.ItemsSource = rows;
        SummaryText.Text = $"{mapLabel} · {ev.Length} bytes · {rows.Count} × 16-byte rows · {rows.Count(r => r.State != "Empty")} non-empty rows";
        // Selecting row 0 raises SelectionChanged, which fills the detail pane without a click.
        if (rows.Count > 0) RecordsGrid.SelectedIndex = 0;
    }

    private void RecordsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With nothing selected the detail pane is cleared.
        if (RecordsGrid.SelectedItem is not Row row) { DetailText.Text = string.Empty; return; }
        var text = new System.Text.StringBuilder();
        text.AppendLine($"EV row {row.Index}, file offset {row.OffsetHex}");
        text.AppendLine($"Raw: {row.Raw}");
        text.AppendLine($"u16 LE: {row.U0}, {row.U1}, {row.U2}, {row.U3}, {row.U4}, {row.U5}, {row.U6}, {row.U7}");
        text.AppendLine($"Byte-pair coordinate candidates inside map bounds: {row.CoordinateCandidates}");
        text.AppendLine("No semantic condition/action names are assigned because the GAME research explicitly leaves EV internals unresolved.");
        DetailText.Text = text.ToString();
    }

    private sealed record Row(int Index, int Offset, byte[] Bytes, int MapWidth, int MapHeight)
    {
        public string OffsetHex => $"0x{Offset:X2}";
        public string Raw => System.BitConverter.ToString(Bytes);
        /// <summary>
        /// A row is "Empty" only when every byte is zero; the summary counts the other rows.
        /// </summary>
        public string State => Bytes.All(b => b == 0) ? "Empty" : "Opaque";
        public ushort U0 => Read(0); public ushort U1 => Read(2); public ushort U2 => Read(4); public ushort U3 => Read(6);
        public ushort U4 => Read(8); public ushort U5 => Read(10); public ushort U6 => Read(12); public ushort U7 => Read(14);
        /// <summary>
        /// Words past the end of a short row read as 0, so an 8-byte row reports U4 to U7 as 0.
        /// </summary>
        private ushort Read(int offset) => offset + 2 > Bytes.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(offset, 2));
        public string CoordinateCandidates
        {
            get
            {
                var bits = new List<string>();
                for (var i = 0; i + 1 < Bytes.Length; i += 2)
                {
                    int x = Bytes[i], y = Bytes[i + 1];
                    // Each even/odd byte pair is read as x,y and kept if inside the map and not
                    // 0,0; bytes 05 0A on a 64×64 map give "b0/1=5,10".
                    if (x < MapWidth && y < MapHeight && (x != 0 || y != 0)) bits.Add($"b{i}/{i+1}={x},{y}");
                }
                return bits.Count == 0 ? "—" : string.Join("; ", bits);
            }
        }
    }
}
