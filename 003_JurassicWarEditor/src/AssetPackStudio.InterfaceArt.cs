using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace JurassicWar.Editor;

/// <summary>
/// Editor for a custom asset pack's interface artwork: sidebar frames, icons, cursors and menu
/// pictures, drawn against the game's palette, with an optional HD preview.
/// </summary>
public sealed partial class AssetPackStudio
{
    /// <summary>
    /// The 27 cursor records of _PWAR01.TRC (“TRC” + version 0x1A, MOUSECUR section), 1,032 bytes
    /// each. Read once; unreadable or unverified containers read as no records.
    /// </summary>
    private byte[] CursorRecords()
    {
        // Read once: the cached array is returned, and a null here stays null until the flag is
        // cleared.
        if (_cursorsRead)
        {
            return _cursorRecords;
        }

        // Set before the read, so a missing or malformed file is not read again on every call.
        _cursorsRead = true;
        try
        {
            var path = GameFile("_PWAR01.TRC");
            if (path == null || !File.Exists(path))
            {
                return null;
            }

            var file = File.ReadAllBytes(path);
            const int count = CustomAssetPack.SkinCursor.Count;
            const int record = CustomAssetPack.SkinCursor.RecordBytes;
            // A valid file is at least 160 bytes: the 32-byte header plus the section entry at
            // offset 128, whose fields are read up to offset 152.
            if (file.Length < 32 + 128 ||
                file[0] != 'T' || file[1] != 'R' || file[2] != 'C' || file[3] != 0x1A)
            {
                return null;
            }

            // The value at offset 12 is the base that each section's body offset is relative to.
            var sections = BitConverter.ToInt32(file, 12);
            var mouse = 128;
            var bodyOffset = BitConverter.ToInt32(file, mouse + 12);
            var length = BitConverter.ToInt32(file, mouse + 20);
            // The sum is taken as long so that large offsets cannot wrap round to a small int and
            // pass the check.
            if (!Encoding.ASCII.GetString(file, mouse, 8).Equals("MOUSECUR", StringComparison.OrdinalIgnoreCase) ||
                length < count * record || (long)sections + bodyOffset + count * record > file.Length)
            {
                return null;
            }

            // This copies 27 x 1,032 = 27,864 bytes. If a negative offset passes the sum check,
            // AsSpan throws ArgumentOutOfRangeException, and the catch below turns that into no
            // records.
            _cursorRecords = file.AsSpan(sections + bodyOffset, count * record).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _cursorRecords = null;
        }

        return _cursorRecords;
    }

    private CustomAssetPack.SkinCursor CustomCursor(int index) =>
        _pack.Cursors?.FirstOrDefault(c => c.Index == index);

    private CustomAssetPack.SkinMenu CustomMenu(int member) =>
        _pack.Menus?.FirstOrDefault(m => m.Member == member);

    private CustomAssetPack.InterfaceFrame CustomHud(int tribe, int frame) =>
        _pack.Interface?.FirstOrDefault(f => f.Tribe == tribe && f.Frame == frame);

    private CustomAssetPack.InterfaceIcon CustomIcon(int sprite) =>
        _pack.Icons?.FirstOrDefault(i => i.Sprite == sprite);

    /// <summary>
    /// The pixel size of a sidebar frame, icon, cursor or menu picture of the selected key (cursors
    /// are fixed 32 x 32; cursors and menu pictures are keyed by their record positions).
    /// </summary>
    private (int Width, int Height)? InterfaceSize(int key = -2)
    {
        // -2 means "use the selection" and is kept apart from -1, which means nothing is selected.
        if (key == -2)
        {
            key = _uiSelected;
        }

        if (key < 0)
        {
            return null;
        }

        if (UiCursors)
        {
            // Cursor keys are positions 0..26 in the record block.
            return key < CustomAssetPack.SkinCursor.Count ? (32, 32) : null;
        }

        if (UiMenus)
        {
            var bank = MenuBank();
            // Menu record N is sprite N + 1, so the last key is Count - 2. Sprites larger than 640
            // x 480 are rejected.
            if (bank == null || key + 1 >= bank.Sprites.Count)
            {
                return null;
            }

            var s = bank.Sprites[key + 1];
            return s.Width is > 0 and <= 640 && s.Height is > 0 and <= 480 ? (s.Width, s.Height) : null;
        }

        if (UiIcons)
        {
            if (key + 1 >= _retail.Sprites.Count)
            {
                return null;
            }

            var s = _retail.Sprites[key + 1];
            return s.Width is > 0 and <= CustomAssetPack.InterfaceIcon.MaximumSide && s.Height is > 0 and <= CustomAssetPack.InterfaceIcon.MaximumSide ? (s.Width, s.Height) : null;
        }

        // Each tribe has 19 sidebar frames, and their fixed sizes come from the pack type.
        return key is >= 0 and < CustomAssetPack.InterfaceFrame.FramesPerTribe ? CustomAssetPack.InterfaceFrame.Sizes[key] : null;
    }

    /// <summary>
    /// The game's own pixels of a sidebar frame, icon, cursor or menu picture. Null when the key has
    /// no size here or the game files were not found.
    /// </summary>
    private byte[] OriginalInterface(int key)
    {
        if (UiCursors)
        {
            var records = CursorRecords();
            // Each 1,032-byte record is an 8-byte head followed by 32 x 32 = 1,024 pixels. For
            // example, key 2 reads from offset 2 x 1032 + 8 = 2072.
            return records != null && key < CustomAssetPack.SkinCursor.Count ? records.AsSpan(key * CustomAssetPack.SkinCursor.RecordBytes + 8, 1024).ToArray() : null;
        }

        if (UiMenus)
        {
            if (!InterfaceSize(key).HasValue)
            {
                return null;
            }

            return MenuBank().GetIndexedPixels(key + 1);
        }

        if (UiIcons)
        {
            if (!InterfaceSize(key).HasValue)
            {
                return null;
            }

            // Icon i lives in sprite i + 1; the sized check keeps sprite 0 out.
            return _retail.GetIndexedPixels(key + 1);
        }

        var hud = HudBank();
        // Tribes have 19 frames each after the placeholder. For example, tribe 2, key 3 is sprite
        // 2 x 19 + 3 + 1 = 42.
        var sprite = UiTribe * CustomAssetPack.InterfaceFrame.FramesPerTribe + key + 1; // sprite 0 is the placeholder
        return hud == null || sprite >= hud.Sprites.Count ? null : hud.GetIndexedPixels(sprite);
    }

    /// <summary>
    /// A custom cursor stores its whole record, so the 8-byte head is skipped to leave the 1,024
    /// pixels.
    /// </summary>
    private byte[] CustomInterfacePixels(int key) =>
        UiCursors ? CustomCursor(key)?.Record.AsSpan(8).ToArray()
        : UiMenus ? CustomMenu(key)?.Pixels
        : UiIcons ? CustomIcon(key)?.Pixels
        : CustomHud(UiTribe, key)?.Pixels;

    /// <summary>The pack's HD replacement image of one interface row.</summary>
    private byte[] CustomInterfaceHd(int key) =>
        UiCursors ? CustomCursor(key)?.Hd?.Data
        : UiMenus ? CustomMenu(key)?.Hd?.Data
        : UiIcons ? CustomIcon(key)?.Hd?.Data
        : CustomHud(UiTribe, key)?.Hd?.Data;

    /// <summary>
    /// A pending stroke wins over the pack's pixels, and the pack's pixels win over the game's.
    /// </summary>
    private byte[] CurrentInterfacePixels() =>
        _uiSelected < 0 ? null : _uiStroke ?? CustomInterfacePixels(_uiSelected) ?? OriginalInterface(_uiSelected);

    /// <summary>
    /// Whether the game uses HD artwork for this key: always for menu pictures, icons and cursors
    /// (whose keys are not sidebar frames), and for the sidebar frames that
    /// <see cref="CustomAssetPack.InterfaceFrame.TakesHd"/> accepts.
    /// </summary>
    private bool InterfaceTakesHd(int key) =>
        UiMenus || UiIcons || UiCursors || CustomAssetPack.InterfaceFrame.TakesHd(key);

    /// <summary>
    /// Whether this key's HD artwork needs game version 1.12.149.0 or newer: all menu pictures and
    /// the sidebar frames that <see cref="CustomAssetPack.InterfaceFrame.HdNeeds149"/> names.
    /// </summary>
    private bool InterfaceHdNeeds149(int key) =>
        key >= 0 && (UiMenus || !UiIcons && !UiCursors && CustomAssetPack.InterfaceFrame.HdNeeds149(key));

    /// <summary>A list thumbnail, scaled down to fit 80 x 80 when larger.</summary>
    private BitmapSource InterfaceThumbnail(byte[] pixels, int w, int h)
    {
        if (w > 80 || h > 80)
        {
            // For example, 160 x 100 gives a scale of 0.5, so the thumbnail is 80 x 50.
            var scale = Math.Min(80.0 / w, 80.0 / h);
            // The Max keeps a very thin picture from scaling to zero width or height.
            var tw = Math.Max(1, (int)(w * scale));
            var th = Math.Max(1, (int)(h * scale));
            var small = new byte[tw * th];
            for (var y = 0; y < th; y++)
            {
                for (var x = 0; x < tw; x++)
                {
                    // Nearest-neighbour sampling. y * h / th stays below h, so the index stays
                    // inside the source.
                    small[y * tw + x] = pixels[(y * h / th) * w + x * w / tw];
                }
            }

            pixels = small;
            w = tw;
            h = th;
        }

        return InterfaceBitmap(pixels, w, h);
    }

    // Everything but icons draws fully opaque; an icon leaves its key colour 0 transparent.
    private BitmapSource InterfaceBitmap(byte[] pixels, int w, int h)
    {
        var bgra = new byte[w * h * 4];
        for (var i = 0; i < w * h; i++)
        {
            // Skipped pixels keep the zeroed bytes, which means alpha 0.
            if (!UiIcons || pixels[i] != 0)
            {
                var c = _palette.Colors[pixels[i]];
                bgra[i * 4] = c.B;
                bgra[i * 4 + 1] = c.G;
                bgra[i * 4 + 2] = c.R;
                bgra[i * 4 + 3] = 255;
            }
        }

        var source = BitmapSource.Create(
            w, h, 96, 96, PixelFormats.Bgra32, null, bgra, w * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Fills the artwork list for the selected kind (sidebar frames, icons, cursors or menu
    /// pictures) with a thumbnail per row.
    /// </summary>
    private void BindInterface()
    {
        var choices = new List<InterfaceChoice>();
        if (!UiIcons && !UiMenus && HudBank() == null)
        {
            _uiInfo.Text = "The sidebar artwork (_PWAR05.TRS) could not be read from the game folder.";
            _uiList.ItemsSource = null;
            return;
        }

        if (UiCursors && CursorRecords() == null)
        {
            _uiInfo.Text = "The cursors (_PWAR01.TRC) could not be read from the game folder.";
            _uiList.ItemsSource = null;
            return;
        }

        if (UiMenus && MenuBank() == null)
        {
            _uiInfo.Text = "The menu pictures (_PWAR02.TRS) could not be read from the game folder.";
            _uiList.ItemsSource = null;
            return;
        }

        var keys = UiCursors ? Enumerable.Range(0, CustomAssetPack.SkinCursor.Count)
            : UiMenus ? Enumerable.Range(0, MenuBank().Sprites.Count - 1) // record N is TRS sprite N + 1
            : UiIcons ? Enumerable.Range(CustomAssetPack.InterfaceIcon.FirstSprite, 102)
            : Enumerable.Range(0, CustomAssetPack.InterfaceFrame.FramesPerTribe);
        foreach (var key in keys)
        {
            var choice = InterfaceChoiceFor(key);
            if (choice != null)
            {
                choices.Add(choice);
            }
        }

        // The flag is set only while the list is replaced, and finally clears it even if binding
        // throws.
        _uiBinding = true;
        try
        {
            _uiList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<InterfaceChoice>(choices);
            // Keep the row being edited; otherwise fall back to the first row.
            _uiList.SelectedItem = choices.FirstOrDefault(c => c.Key == _uiSelected) ?? choices.FirstOrDefault();
            // An empty list leaves no selection, which is stored as -1.
            _uiSelected = (_uiList.SelectedItem as InterfaceChoice)?.Key ?? -1;
        }
        finally
        {
            _uiBinding = false;
        }

        _uiThumbnailBuilds += choices.Count;
        ShowInterface();
    }

    /// <summary>A key's row in the artwork list: its current picture, marked when changed or with HD art.</summary>
    private InterfaceChoice InterfaceChoiceFor(int key)
    {
        // Keys with no size here never get a row.
        if (InterfaceSize(key) is not (var w, var h))
        {
            return null;
        }

        var custom = CustomInterfacePixels(key);
        if (_uiCustomOnly.IsChecked == true && custom == null)
        {
            return null;
        }

        var pixels = custom ?? OriginalInterface(key);
        // Pixels whose count does not match the size are left out rather than drawn wrongly.
        if (pixels == null || pixels.Length != w * h)
        {
            return null;
        }

        // For example, menu key 0 at 640 x 480 with pack pixels and HD art is labelled "1 ·
        // 640×480 ✎ HD".
        var label = (UiIcons || UiMenus ? $"{key + 1}" + (UiMenus ? $" · {w}×{h}" : "") : $"{key + 1} · {w}×{h}")
            + (custom != null ? " ✎" : "")
            + (CustomInterfaceHd(key) != null ? " HD" : "");
        return new InterfaceChoice(key, InterfaceThumbnail(pixels, w, h), label);
    }

    /// <summary>
    /// Redraws one row of the artwork list (kept selected when it was) without rebuilding every row.
    /// </summary>
    private void RefreshInterfaceChoice(int key)
    {
        if (_uiList.ItemsSource is not System.Collections.ObjectModel.ObservableCollection<InterfaceChoice> list)
        {
            BindInterface();
            return;
        }

        var index = -1;
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].Key == key)
            {
                index = i;
                break;
            }
        }

        var choice = InterfaceChoiceFor(key);
        if (index < 0 || choice == null)
        {
            // Also reached when the custom-only filter now hides or shows this key.
            BindInterface(); // the row appeared or dropped out of the list — rebuild it
            return;
        }

        _uiThumbnailBuilds++;
        _uiBinding = true;
        try
        {
            // Checked before the replace, because replacing the item drops it from the selection.
            // It is then selected again below.
            var wasSelected = ReferenceEquals(_uiList.SelectedItem, list[index]);
            list[index] = choice;
            if (wasSelected)
            {
                _uiList.SelectedItem = choice;
            }
        }
        finally
        {
            _uiBinding = false;
        }

        ShowInterface();
    }

    /// <summary>
    /// Shows the selected artwork in the pixel editor — with the HD view on, the pack's HD artwork
    /// blended over the Classic pixels — and updates the info and pack coverage texts.
    /// </summary>
    private void ShowInterface()
    {
        var pixels = CurrentInterfacePixels();
        var size = InterfaceSize();
        byte[] hdData = null;
        ImageSource hdThumb = null;
        ConfigureInterfacePainter();

        if (pixels != null && size is (var w, var h) && pixels.Length == w * h)
        {
            // A disabled HD view reads no HD data; a pending stroke is Classic art, so it has no HD
            // picture either.
            hdData = _uiHdView.IsChecked == true && _uiStroke == null ? CustomInterfaceHd(_uiSelected) : null;
            // HD data holds 16 texels per Classic pixel at 4 bytes each, so it needs w x h x 64
            // bytes. A 32 x 32 cursor needs 65,536 bytes.
            if (hdData is { Length: >= 64 } && hdData.Length >= w * h * 64)
            {
                // Each Classic pixel becomes a 4 x 4 block of HD texels, alpha-blended over the
                // Classic colour; an icon's key colour 0 counts as transparent.
                var tw = w * 4;
                var bgra = new byte[w * h * 16 * 4];
                for (var i = 0; i < w * h * 16; i++)
                {
                    var a = (int)hdData[i * 4 + 3];
                    // Texel i lies at row i / tw and column i % tw, and it maps to Classic pixel
                    // (row / 4, column / 4). For example, with w = 10 (tw = 40) and i = 85, that
                    // is row 2, column 5, which is pixel 1.
                    var o = pixels[i / tw / 4 * w + i % tw / 4];
                    var clear = UiIcons && o == 0;
                    var c = _palette.Colors[o];
                    var ka = clear ? 0 : 255;
                    // Over an opaque Classic colour oa is always 255. Over a clear icon pixel oa
                    // equals a, and a texel with a = 0 stays fully transparent.
                    var oa = a + ka * (255 - a) / 255;
                    if (oa != 0)
                    {
                        // Out = (Src·Sa + Cur·Ka·(255-Sa)/255) / oa
                        bgra[i * 4] = (byte)((hdData[i * 4 + 2] * a + c.B * ka * (255 - a) / 255) / oa);
                        bgra[i * 4 + 1] = (byte)((hdData[i * 4 + 1] * a + c.G * ka * (255 - a) / 255) / oa);
                        bgra[i * 4 + 2] = (byte)((hdData[i * 4] * a + c.R * ka * (255 - a) / 255) / oa);
                        bgra[i * 4 + 3] = (byte)oa;
                    }
                }

                var b = BitmapSource.Create(tw, h * 4, 96, 96, PixelFormats.Bgra32, null, bgra, tw * 4);
                b.Freeze();
                hdThumb = b;
            }
            else
            {
                // Data that is too short counts as no HD artwork, so the texts below report that.
                hdData = null;
            }

            _uiPainter.DisplayOverride = hdThumb;
            _uiPainter.SetImage(w, h);
        }
        else
        {
            _uiPainter.DisplayOverride = null;
            // A zero size clears the editor when nothing valid is selected.
            _uiPainter.SetImage(0, 0);
        }

        _uiPainter.Refresh();

        var mode = UiCursors ? $"Cursor {_uiSelected + 1}"
            : UiMenus ? $"Menu picture {_uiSelected + 1}"
            : UiIcons ? $"Icon {_uiSelected + 1}"
            : $"Tribe {UiTribe + 1} · sidebar frame {_uiSelected + 1}";
        var custom = _uiSelected >= 0 && CustomInterfacePixels(_uiSelected) != null;
        var custom48 = _uiSelected >= 0 && CustomInterfaceHd(_uiSelected) != null;
        // The menu-cursors note appears only when the game folder is known but the file is missing
        // there.
        _uiInfo.Text = _uiSelected >= 0 && size != null
            ? $"{mode} · {size.Value.Width} × {size.Value.Height} px · {(custom ? "changed in this pack" : "original artwork")}"
                + (custom48 ? (InterfaceHdNeeds149(_uiSelected) ? " · HD artwork (4x), shown by game 1.12.149.0 or newer" : " · HD artwork (4x)")
                    : InterfaceTakesHd(_uiSelected) ? "" : " · HD view: shown from these pixels")
                + (UiCursors && _uiSelected >= 0 && CursorHotspot(_uiSelected) is var hs && hs.HasValue
                    ? $" · hotspot {hs.Value.Item1}, {hs.Value.Item2}" : "")
                + (UiCursors && custom48 && (GameFile(Path.Combine("HD", "menu-cursors.jwcu")) is { } jwcu) && !File.Exists(jwcu)
                    ? "\nHD cursor art needs the game's HD\\menu-cursors.jwcu; this game folder has none, so the HD view shows the 32 x 32 cursors."
                    : "")
                + (InterfaceIdentical(_uiSelected)
                    ? "\n" + (UiSprites ? IconIdenticalNote
                        : "Same pixels as the original: Classic is unchanged. The game's HD view draws this pack's HD artwork for it when it has one.")
                    : "")
                + (((ToggleButton)_uiHdView).IsChecked == true && _uiSelected >= 0 && size != null
                    ? "\n" + (hdData != null
                        ? "HD view: this pack's HD artwork."
                        : "HD view: no HD artwork in this pack for this one; the game shows the Classic pixels (original art keeps the game's own HD art).")
                    : "")
            : "Choose a frame or icon.";
        ShowSidebarPreview();
        ShowHotspotMark();
        _uiCount.Text = $"This pack changes {_pack.Interface?.Count ?? 0} sidebar frame(s) and {_pack.Icons?.Count ?? 0} icon(s)."
            + (_pack.Cursors?.Count > 0 || _pack.Menus?.Count > 0
                ? $"\nGame skin: {_pack.Cursors?.Count ?? 0} cursor(s), {_pack.Menus?.Count ?? 0} menu picture(s)." : "");
    }

    /// <summary>
    /// Stores the selected key's new pixels (and HD artwork) in the pack, refreshes its list row and
    /// shows the status text when one is given.
    /// </summary>
    private void CommitInterface(byte[] pixels, CustomAssetPack.InterfaceHd hd, bool hdChange, string status)
    {
        // Pixels whose count does not match the selected key's size are ignored and nothing is
        // stored.
        if (_uiSelected < 0 || InterfaceSize() is not (var cw, var ch) || pixels.Length != cw * ch)
        {
            return;
        }

        // The key is captured first, because the refresh may rebuild the list and reset
        // _uiSelected.
        var key = _uiSelected;
        ApplyInterfaceArt(_pack, key, pixels, hd, hdChange);
        Changed();
        RefreshInterfaceChoice(key);
        if (status != null)
        {
            _status.Text = status;
        }
        // With Auto on, every committed picture is shown in the running test.
        _uiLive?.Committed();
    }
}
