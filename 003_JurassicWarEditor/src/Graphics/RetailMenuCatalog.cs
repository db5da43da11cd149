/*
 * Builds a browsable list of retail menu screens, menu sprites, story screens and briefing texts
 * from three archives in a game folder. The constructor reads _PWAR02.TRS as raw bytes and opens
 * _PWAR01.TRC and _PWAR09.TRC. It takes the main palette from main-archive member 4 and checks the
 * TRS header, then appends Entry records whose Image delegates decode only when called.
 * RenderSprite reads one TRS directory entry into a frozen BGRA bitmap. Screen decodes a
 * full-screen image using the archive member just before it as palette. The composite menus draw
 * several sprites onto a DrawingVisual at fixed menu coordinates plus each sprite's own directory
 * offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Editor.Combat;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using SkiaSharp;
using System.Windows.Interop;

namespace JurassicWar.Editor.Graphics;

public sealed class RetailMenuCatalog
{
    private readonly byte[] _trs;
    private readonly PwarPalette _palette;
    private readonly TrcArchive _main;
    private readonly TrcArchive _story;
    /// <summary>
    /// Image is a factory, so nothing is decoded until an entry is shown; briefing entries carry
    /// their content in Text and their Image returns null.
    /// </summary>
    public sealed record Entry(string Name, string Group, string Source, Func<BitmapSource?> Image, string Text = "")
    {
        public override string ToString() => Name;
    }
    public List<Entry> Entries { get; } = new();
    public RetailMenuCatalog(string game)
    {
        _trs = File.ReadAllBytes(Path.Combine(game, "_PWAR02.TRS"));
        _main = new(File.ReadAllBytes(Path.Combine(game, "_PWAR01.TRC")));
        _story = new(File.ReadAllBytes(Path.Combine(game, "_PWAR09.TRC")));
        _palette = PwarPalette.FromMainPal(_main.ReadEntryBytes(_main.Entries[4]));
        // The count at offset 8 must be 716, the member count that RenderSprite and the "All menu
        // pieces" loop assume.
        if (_trs.Length < 32 || Encoding.ASCII.GetString(_trs, 0, 4) != "TRS\u001A" || BitConverter.ToUInt32(_trs, 8) != 716)
            throw new InvalidDataException("Unsupported retail menu sprite archive.");
        Entries.Add(new("Main menu", "Front menus", "SETUP.SCR + SETUP.PAL; seven TRS02 wedges at PWAR.EXE menu coordinates", () => MainMenu(false)));
        Entries.Add(new("Main menu · pressed states", "Menu states", "SETUP.SCR + original pressed wedge artwork", () => MainMenu(true)));
        // Local helper for single-sprite entries; f is the TRS member index, captured by the
        // lambda.
        void Sprite(string title, string group, int f) => Entries.Add(new(title, group, $"_PWAR02.TRS · member {f} · MAIN.PAL", () => RenderSprite(f)));
        Sprite("Multiplayer / communications", "Front menus", 33);
        Sprite("Modem configuration", "Multiplayer", 42);
        Sprite("Phone book", "Multiplayer", 69);
        Sprite("Multiplayer lobby · host", "Multiplayer", 98);
        Entries.Add(new("Multiplayer lobby · client", "Multiplayer", "_PWAR02.TRS · members 98 and 152 (client label)", ClientLobby));
        Sprite("Difficulty backdrop", "Front menus", 153);
        Entries.Add(new("Difficulty selection", "Front menus", "_PWAR02.TRS · backdrop 153, banner 154 and buttons 155–162; original menu coordinates", Difficulty));
        // Each per-tribe menu kind has a base member and a fixed stride per tribe. For example,
        // tribe 2's save-game sprite is 356 + 2 × 11 = 378. The copy into tribe gives each lambda
        // its own value instead of the shared loop variable.
        for (int t = 0; t < 8; t++) { int tribe = t; string name = GameNames.GetTribeLabel(tribe); Sprite(name + " · tribe selection", "Tribes", 163 + tribe); Entries.Add(new(name + " · in-game radial menu", "In-game menus", $"_PWAR02.TRS · tribe {tribe + 1} radial wedges", () => Radial(tribe))); Sprite(name + " · load game", "In-game menus", 284 + tribe * 9); Sprite(name + " · save game", "In-game menus", 356 + tribe * 11); Sprite(name + " · game options", "In-game menus", 444 + tribe * 6); Sprite(name + " · sound controls", "In-game menus", 492 + tribe * 16); Sprite(name + " · message panel", "Dialogs", 620 + tribe); Sprite(name + " · help panel", "Dialogs", 628 + tribe); Sprite(name + " · OK / cancel", "Dialogs", 636 + tribe * 5); Sprite(name + " · yes / no", "Dialogs", 676 + tribe * 5); }
        Sprite("Tribe selection · overview", "Tribes", 171);
        // Every .SCR member of the main archive becomes a headerless 640×480 screen, paletted by
        // the member before it; index is copied so each lambda keeps its own position.
        for (int i = 0; i < _main.Entries.Count; i++) { int index = i; var entry = _main.Entries[i]; if (entry.Name.EndsWith(".SCR", StringComparison.OrdinalIgnoreCase)) Entries.Add(new(entry.Name.Replace(".SCR", ""), "Title and logos", "_PWAR01.TRC · " + entry.Name + " + preceding palette", () => Screen(_main, index, false))); }
        // Registration makes code page 437, used for briefing text below, available through
        // Encoding.GetEncoding on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        for (int i = 0; i < _story.Entries.Count; i++)
        {
            int index = i; var entry = _story.Entries[i];
            // Names that are not .SPR are either briefings or skipped. A briefing name has 9
            // characters, starts with T, has a two-digit mission at positions 1–2 and a tribe
            // digit at position 4, and ends in .TXT. A tribe digit of 3 is shown with tribe label
            // 2. The text is decoded as code page 437, and control characters other than newline,
            // carriage return and tab are dropped.
            if (!entry.Name.EndsWith(".SPR", StringComparison.OrdinalIgnoreCase)) { if (entry.Name.Length == 9 && entry.Name[0] == 'T' && entry.Name.EndsWith(".TXT") && int.TryParse(entry.Name.Substring(1, 2), out int m) && int.TryParse(entry.Name.Substring(4, 1), out int t)) { string text = new(Encoding.GetEncoding(437).GetString(_story.ReadEntryBytes(entry)).Where(c => c == '\n' || c == '\r' || c == '\t' || c >= ' ').ToArray()); Entries.Add(new($"{GameNames.GetTribeLabel(t - 1)} · mission {m:00}", "Briefings", $"_PWAR09.TRC · {entry.Name} · original text (layout control bytes omitted)", static () => null, text)); } continue; }
            // GRPEND members take their tribe from their position by integer division, so members
            // 39 and 40 map to tribe 0 and 41 and 42 to tribe 1.
            string title = entry.Name.StartsWith("GRPEND") ? GameNames.GetTribeLabel((i - 39) / 2) + " · ending" : entry.Name.Replace(".SPR", "");
            // These screens have a 12-byte size header and use the preceding member as palette.
            Entries.Add(new(title, entry.Name.StartsWith("ST-") ? "Story screens" : "Endings and results", $"_PWAR09.TRC · member {i}: {entry.Name} + palette {i - 1}", () => Screen(_story, index, true)));
        }
        // One entry per TRS member, ids 000 to 715.
        for (int i = 0; i < 716; i++) { int id = i; Entries.Add(new($"Menu piece {id:000}", "All menu pieces", $"_PWAR02.TRS · member {id}", () => RenderSprite(id))); }
    }
    /// <summary>
    /// Directory entry id starts at 32 + id × 16, so id 3 is at byte 80. The pixel position is the
    /// base at header offset 12 plus the entry's offset, and checked turns an int overflow into
    /// OverflowException. Width is at +4 and height at +6. Zero sizes, or pixels running past the
    /// file, throw InvalidDataException.
    /// </summary>
    public BitmapSource? RenderSprite(int id) { if (id < 0 || id >= 716) throw new ArgumentOutOfRangeException(nameof(id)); int h = 32 + id * 16, o = checked((int)(BitConverter.ToUInt32(_trs, 12) + BitConverter.ToUInt32(_trs, h))), w = BitConverter.ToUInt16(_trs, h + 4), x = BitConverter.ToUInt16(_trs, h + 6); if (w == 0 || x == 0 || o < 0 || (long)o + w * x > _trs.Length) throw new InvalidDataException($"Invalid menu sprite {id}."); return Pixels(_trs.AsSpan(o, w * x).ToArray(), w, x, _palette, true); }
    /// <summary>
    /// Expands indices through the palette. With transparent set, index 0 becomes fully clear and
    /// index 1 becomes black at alpha 90, while other indices keep the palette's output. Freezing
    /// makes the bitmap immutable and usable from other threads.
    /// </summary>
    private static BitmapSource Pixels(byte[] pixels, int width, int height, PwarPalette palette, bool transparent) { byte[] b = new byte[pixels.Length * 4]; palette.ToBgra(pixels, b); if (transparent) for (int i = 0; i < pixels.Length; i++) if (pixels[i] <= 1) { b[i * 4] = b[i * 4 + 1] = b[i * 4 + 2] = 0; b[(i * 4) + 3] = pixels[i] == 0 ? (byte)0 : (byte)90; } var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, b, width * 4); bmp.Freeze(); return bmp; }
    /// <summary>
    /// With header, width and height are the first two ushorts and pixels begin at byte 12; without
    /// it the size is fixed at 640×480. The member length must match exactly, for example 640 × 480
    /// = 307200 bytes for a headerless screen.
    /// </summary>
    private static BitmapSource Screen(TrcArchive arc, int index, bool header) { var data = arc.ReadEntryBytes(arc.Entries[index]); var palette = PwarPalette.FromMainPal(arc.ReadEntryBytes(arc.Entries[index - 1])); int w = header ? BitConverter.ToUInt16(data, 0) : 640, h = header ? BitConverter.ToUInt16(data, 2) : 480; if (data.Length != w * h + (header ? 12 : 0)) throw new InvalidDataException("Screen dimensions do not match the original member."); return Pixels(data.AsSpan(header ? 12 : 0).ToArray(), w, h, palette, false); }
    /// <summary>
    /// Nearest-neighbour scaling keeps pixel art sharp, and at 96 DPI one drawing unit equals one
    /// output pixel.
    /// </summary>
    private BitmapSource Compose(int width, int height, Action<DrawingContext> draw) { var v = new DrawingVisual(); RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.NearestNeighbor); using (var dc = v.RenderOpen()) draw(dc); var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); bmp.Render(v); bmp.Freeze(); return bmp; }
    /// <summary>
    /// Draws the sprite at its natural pixel size with its top-left at (x, y).
    /// </summary>
    private void DrawSprite(DrawingContext dc, int id, int x, int y) { var bmp = RenderSprite(id)!; dc.DrawImage(bmp, new Rect(x, y, bmp.PixelWidth, bmp.PixelHeight)); }
    /// <summary>
    /// The background is main-archive member 7; pressed mode draws the member after each wedge. For
    /// example, wedge 0 uses member 19, or 20 when pressed, at (266, 202) plus that member's signed
    /// offsets at entry bytes +8 and +10.
    /// </summary>
    private BitmapSource MainMenu(bool pressed) => Compose(640, 480, dc => { dc.DrawImage(Screen(_main, 7, false), new Rect(0, 0, 640, 480)); int[] sprite = { 19, 21, 23, 25, 27, 29, 31 }, x = { 266, 360, 360, 272, 211, 207, 294 }, y = { 202, 265, 303, 342, 303, 265, 279 }; for (int i = 0; i < 7; i++) { int id = sprite[i] + (pressed ? 1 : 0), h = 32 + id * 16; DrawSprite(dc, id, x[i] + BitConverter.ToInt16(_trs, h + 8), y[i] + BitConverter.ToInt16(_trs, h + 10)); } });
    /// <summary>
    /// Draws the backdrop at the origin, then the banner and four buttons at fixed coordinates plus
    /// each member's directory offsets.
    /// </summary>
    private BitmapSource Difficulty() => Compose(640, 480, dc => { DrawSprite(dc, 153, 0, 0); int[] sprite = { 154, 155, 157, 159, 161 }, x = { 207, 212, 280, 359, 291 }, y = { 188, 282, 354, 295, 277 }; for (int i = 0; i < 5; i++) { int h = 32 + sprite[i] * 16; DrawSprite(dc, sprite[i], x[i] + BitConverter.ToInt16(_trs, h + 8), y[i] + BitConverter.ToInt16(_trs, h + 10)); } });
    /// <summary>
    /// Coordinates are shifted by (204, 148), the smallest x and y, so the menu fits a 256×232
    /// canvas. The member is 172 + tribe × 14 + wedge × 2, so tribe 1, wedge 3 uses 192. Directory
    /// offsets are not added here.
    /// </summary>
    private BitmapSource Radial(int tribe) => Compose(256, 232, dc => { int[] x = { 268, 341, 341, 229, 204, 204, 284 }, y = { 148, 162, 266, 287, 266, 161, 227 }; for (int i = 0; i < 7; i++) DrawSprite(dc, 172 + tribe * 14 + i * 2, x[i] - 204, y[i] - 148); });
    /// <summary>
    /// The host lobby backdrop with the client label member drawn over it at (420, 65).
    /// </summary>
    private BitmapSource ClientLobby() => Compose(640, 480, dc => { DrawSprite(dc, 98, 0, 0); DrawSprite(dc, 152, 420, 65); });
}
