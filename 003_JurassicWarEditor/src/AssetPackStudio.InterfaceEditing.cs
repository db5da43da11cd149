using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Gives the picture at the given key the given artwork, or removes the pack's entry
    /// when it matches the game's own artwork and carries no HD picture. When the pixels
    /// change and the previous HD picture was an automatic one, a new automatic HD picture
    /// is made from the new pixels.
    /// </summary>
    private void ApplyInterfaceArt(CustomAssetPack pack, int key, byte[] pixels, CustomAssetPack.InterfaceHd hd, bool hdChange)
    {
        // Wrong-sized or unknown artwork is ignored silently. The length must be exactly w × h,
        // one byte per pixel, so no partial picture is stored.
        if (key < 0 || InterfaceSize(key) is not var (w, h) || pixels.Length != w * h) return;
        byte[] original = OriginalInterface(key);
        var asset = pack.Cursors?.FirstOrDefault(c => c.Index == key);
        var menu = pack.Menus?.FirstOrDefault(m => m.Member == key);
        var icon = pack.Icons?.FirstOrDefault(i => i.Sprite == key);
        var frame = pack.Interface?.FirstOrDefault(f => f.Tribe == UiTribe && f.Frame == key);
        // The HD picture of what was there before decides whether the new picture may
        // make one of its own; the picture that stays is the one that may. A hand-made
        // HD picture is never overwritten.
        byte[] classic = UiCursors ? asset?.Record.AsSpan(8).ToArray()
            : UiMenus ? menu?.Pixels : UiIcons ? icon?.Pixels : frame?.Pixels;
        // The old HD picture counts as automatic only if it equals what AutoInterfaceHd makes from
        // the old pixels. Any painted change breaks that equality and keeps the HD picture as it
        // is.
        byte[] hdClassic = UiCursors ? asset?.Hd?.Data
            : UiMenus ? menu?.Hd?.Data : UiIcons ? icon?.Hd?.Data : frame?.Hd?.Data;
        if (!hdChange && InterfaceTakesHd(key) && hdClassic != null && classic != null
            && !classic.AsSpan().SequenceEqual(pixels)
            && JurassicWar.Core.Maps.AutoHdArt.IsAutomatic(hdClassic, AutoInterfaceHd(classic, w, h).Data))
        {
            hd = AutoInterfaceHd(pixels, w, h);
            hdChange = true;
        }
        if (UiCursors)
        {
            var owner = asset;
            // Without an HD change, the passed hd is ignored and the entry's current HD picture
            // stays.
            hd = hdChange ? hd : owner?.Hd;
            byte[] records = CursorRecords()!;
            // A cursor record is 1032 bytes: hotspot X and Y as two Int32 in the first 8, then the
            // pixels from offset 8. Key 3 starts at 3 × 1032 = 3096.
            byte[] source = owner?.Record ?? records.AsSpan(key * CustomAssetPack.SkinCursor.RecordBytes, CustomAssetPack.SkinCursor.RecordBytes).ToArray();
            // Working on a copy leaves the pack's stored record untouched until it is assigned.
            // The hotspot already in that record carries over to the new pixels.
            byte[] record = source.ToArray();
            pixels.CopyTo(record, 8);
            // The game's own record and no HD picture — nothing to keep.
            if (records.AsSpan(key * CustomAssetPack.SkinCursor.RecordBytes, CustomAssetPack.SkinCursor.RecordBytes).SequenceEqual(record) && hd is null)
            {
                if (owner is not null) pack.Cursors!.Remove(owner);
            }
            else if (owner is not null)
            {
                owner.Record = record;
                owner.Hd = hd;
            }
            else (pack.Cursors ??= new()).Add(new CustomAssetPack.SkinCursor { Index = key, Record = record, Hd = hd });
        }
        else if (UiIcons)
        {
            var icons = icon;
            hd = hdChange ? hd : icons?.Hd;
            // With no original artwork to compare against, the entry is always kept.
            if (original is not null && original.SequenceEqual(pixels) && hd is null)
            {
                if (icons is not null) pack.Icons!.Remove(icons);
            }
            else if (icons is not null) { icons.Pixels = pixels; icons.Hd = hd; }
            else (pack.Icons ??= new()).Add(new CustomAssetPack.InterfaceIcon
            {
                Sprite = key, Width = w, Height = h, Pixels = pixels, Hd = hd,
            });
        }
        else if (UiMenus)
        {
            var owner = menu;
            hd = hdChange ? hd : owner?.Hd;
            if (original is not null && original.SequenceEqual(pixels) && hd is null)
            {
                if (owner is not null) pack.Menus!.Remove(owner);
            }
            else if (owner is not null) { owner.Pixels = pixels; owner.Hd = hd; }
            else (pack.Menus ??= new()).Add(new CustomAssetPack.SkinMenu
            {
                Member = key, Width = w, Height = h, Pixels = pixels, Hd = hd,
            });
        }
        else
        {
            var owner = frame;
            hd = hdChange ? hd : owner?.Hd;
            if (original is not null && original.SequenceEqual(pixels) && hd is null)
            {
                if (owner is not null) pack.Interface!.Remove(owner);
            }
            else if (owner is not null) { owner.Pixels = pixels; owner.Hd = hd; }
            else (pack.Interface ??= new()).Add(new CustomAssetPack.InterfaceFrame
            {
                Tribe = UiTribe, Frame = key, Pixels = pixels, Hd = hd,
            });
        }
        // Math.Max only raises the version: frames and icons need 9, cursors and menus need 10.
        // Removing entries never lowers it.
        if (pack.Interface?.Count > 0 || pack.Icons?.Count > 0) pack.Version = Math.Max(pack.Version, 9);
        if (pack.Cursors?.Count > 0 || pack.Menus?.Count > 0) pack.Version = Math.Max(pack.Version, 10);
    }

    /// <summary>An automatic HD picture made from 8-bit artwork: its own look.</summary>
    private CustomAssetPack.InterfaceHd AutoInterfaceHd(byte[] pixels, int w, int h)
        => JurassicWar.Core.Maps.AutoHdArt.ForInterface(pixels, w, h, _palette.Colors, UiSprites, UiCursors || UiMenus);

    /// <summary>The art on screen becomes the HD picture, or is removed again.</summary>
    internal void MakeInterfaceHdFromPixels()
    {
        if (_uiSelected < 0 || InterfaceSize(-2) is not var (w, h)) return;
        var pixels = CurrentInterfacePixels();
        if (pixels is null) return;
        if (!InterfaceTakesHd(_uiSelected))
        {
            _status.Text = "This artwork uses its pixels in the HD view.";
            return;
        }
        // The HD picture is 4 times the size on each side, so 32 × 32 artwork gives 128 × 128.
        CommitInterface(pixels.ToArray(), AutoInterfaceHd(pixels, w, h), true,
            $"HD artwork made from these pixels: {w * 4} × {h * 4} px (4x upscale). Classic keeps the pixels." +
            (InterfaceHdNeeds149(_uiSelected) ? "\nThe game shows it from 1.12.149.0." : ""));
    }

    /// <summary>The hotspot of a cursor: from the pack's record, or else from the game's own.</summary>
    internal (int X, int Y)? CursorHotspot(int key)
    {
        // The key < 27 bound applies only to the game's own records. A pack record is used for any
        // key.
        byte[]? record = CustomCursor(key)?.Record ?? (CursorRecords() is { } r && key < CustomAssetPack.SkinCursor.Count ? r.AsSpan(key * CustomAssetPack.SkinCursor.RecordBytes, CustomAssetPack.SkinCursor.RecordBytes).ToArray() : null);
        // A record shorter than the two Int32 fields gives no hotspot.
        return record is { Length: >= 8 } ? (BitConverter.ToInt32(record, 0), BitConverter.ToInt32(record, 4)) : null;
    }

    /// <summary>The cursor's hotspot, showing it marked on the picture.</summary>
    internal void SetCursorHotspot(int x, int y)
    {
        byte[] original;
        // (x | y) < 0 is negative when either value is, since the sign bit carries through. Both
        // must lie in 0–31, inside the 32-pixel cursor.
        if (!UiCursors || _uiSelected < 0 || CursorRecords() is not { } r || (x | y) < 0 || x > 31 || y > 31)
            return;
        int key = _uiSelected;
        var owner = CustomCursor(key);
        // The copy keeps the pack's record unchanged if the entry is then removed.
        byte[] record = (owner?.Record ?? r.AsSpan(key * CustomAssetPack.SkinCursor.RecordBytes, CustomAssetPack.SkinCursor.RecordBytes).ToArray()).ToArray();
        BitConverter.GetBytes(x).CopyTo(record, 0);
        BitConverter.GetBytes(y).CopyTo(record, 4);
        original = r.AsSpan(key * CustomAssetPack.SkinCursor.RecordBytes, CustomAssetPack.SkinCursor.RecordBytes).ToArray();
        // The game's own hotspot and no custom HD picture — nothing to keep, like the rest.
        if (original.SequenceEqual(record) && owner?.Hd is null)
        {
            if (owner is not null) _pack.Cursors!.Remove(owner);
        }
        else if (owner is not null) owner.Record = record;
        else (_pack.Cursors ??= new()).Add(new CustomAssetPack.SkinCursor { Index = key, Record = record });
        if (_pack.Cursors?.Count > 0) _pack.Version = Math.Max(_pack.Version, 10);
        Changed();
        RefreshInterfaceChoice(key);
        _status.Text = $"Cursor {key + 1} hotspot: {x}, {y}.";
    }

    /// <summary>Crosshairs marking a cursor's hotspot on its picture.</summary>
    private void ShowHotspotMark()
    {
        _uiHotspotMark.Children.Clear();
        _uiHotspot.Visibility = UiCursors ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the cursor view with the hotspot tool checked returns the painter to the pencil.
        if (!UiCursors && _uiHotspot.IsChecked == true) _uiPainter.SelectPencil();
        if (!(UiCursors && _uiSelected >= 0 && CursorHotspot(_uiSelected) is var (hx, hy))
            || _uiPainter.Scale <= 0) return;
        double z = _uiPainter.Scale;
        var brush = System.Windows.Media.Brushes.Red;
        _uiHotspotMark.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = (hx + .5) * z, X2 = (hx + .5) * z, Y1 = 0, Y2 = 32 * z,
            Stroke = brush, StrokeThickness = 1, Opacity = .7,
        });
        _uiHotspotMark.Children.Add(new System.Windows.Shapes.Line
        {
            Y1 = (hy + .5) * z, Y2 = (hy + .5) * z, X1 = 0, X2 = 32 * z,
            Stroke = brush, StrokeThickness = 1, Opacity = .7,
        });
    }

    /// <summary>Takes the pack's own entry for the selected artwork away — including its HD picture.</summary>
    private void RestoreInterface()
    {
        if (_uiSelected < 0) return;
        if (UiCursors)
        {
            // With nothing to remove there is no Changed(), so the pack is not marked edited.
            if (CustomCursor(_uiSelected) is { } cursor) _pack.Cursors!.Remove(cursor);
            else return;
        }
        else if (UiMenus)
        {
            if (CustomMenu(_uiSelected) is { } menu) _pack.Menus!.Remove(menu);
            else return;
        }
        else if (UiIcons)
        {
            if (CustomIcon(_uiSelected) is { } icon) _pack.Icons!.Remove(icon);
            else return;
        }
        else if (CustomHud(UiTribe, _uiSelected) is { } hud) _pack.Interface!.Remove(hud);
        else return;
        Changed();
        RefreshInterfaceChoice(_uiSelected);
        _status.Text = "The original artwork is used again.";
    }

    /// <summary>Takes the HD artwork away; the given version is shown again.</summary>
    private void RemoveInterfaceHd()
    {
        if (_uiSelected < 0 || CustomInterfaceHd(_uiSelected) == null) return;
        var pixels = CurrentInterfacePixels();
        if (pixels is null) return;
        CommitInterface(pixels.ToArray(), null, true, "HD artwork removed: the HD view shows these pixels.");
    }

    /// <summary>
    /// Makes the HD painter for the selected artwork and returns it, or null when the
    /// artwork takes no HD picture. The caller shows the window.
    /// </summary>
    internal HdPainterWindow? OpenInterfaceHdPainter()
    {
        if (_uiSelected >= 0
            && InterfaceSize(-2) is var (sw, sh)
            && CurrentInterfacePixels() is { } source)
        {

            if (!InterfaceTakesHd(_uiSelected))
            {
                _status.Text = UiMenus
                    ? "Menu pictures use their pixels in the HD view; HD menu art is not available yet."
                    : "HD artwork is available for sidebar frames 1–6 and for icons. This frame uses its pixels in the HD view.";
                return null;
            }
            // A stored HD picture of the right size, or else one made from the pixels.
            int n = sw * sh * 16;
            var shown = CustomInterfaceHd(_uiSelected);
            byte[] hd = shown is not null && shown.Length == n * 6 ? shown.ToArray()
                : AutoInterfaceHd(source, sw, sh).Data.ToArray();
            var kind = UiCursors || UiMenus ? HdPainterWindow.ArtKind.Picture
                : UiSprites ? HdPainterWindow.ArtKind.Sprite : HdPainterWindow.ArtKind.Masked;
            string name = UiCursors ? $"Cursor {_uiSelected + 1}"
                : UiMenus ? $"Menu picture {_uiSelected + 1}"
                : UiIcons ? $"Icon {_uiSelected + 1}"
                : $"Tribe {UiTribe + 1} · sidebar frame {_uiSelected + 1}";
            // Only this exact artwork may come back as a save from the painter; switching
            // the target or the selection in between makes the result stale.
            _uiHdOpen = (_uiTarget.SelectedIndex, _uiSelected);
            var hdWindow = new HdPainterWindow(_palette, name, kind, hd, sw * 4, sh * 4,
                source, sw, sh);
            // WPF refuses an Owner that has never been shown, so a hidden studio leaves the
            // painter unowned.
            if (IsVisible) hdWindow.Owner = this;
            LinkInterfaceHdPainter(hdWindow, _uiSelected, source.ToArray());
            return hdWindow;
        }
        return null;
    }

    /// <summary>Applies the HD painter's result to the selected artwork. Returns whether anything changed.</summary>
    internal bool ApplyInterfaceHd(HdPainterWindow window)
    {
        // The result applies only to the target and selection recorded when the painter opened.
        // Anything else is dropped as stale.
        if (window.ResultData is not { } data || _uiHdOpen is not var (target, key)
            || target != _uiTarget.SelectedIndex || key != _uiSelected
            || CurrentInterfacePixels() is not { } current)
            return false;
        // Clearing the record lets the same result apply only once.
        _uiHdOpen = null;
        // When the painter made Classic pixels, they replace the current ones.
        CommitInterface((window.ResultClassic ?? current).ToArray(), new CustomAssetPack.InterfaceHd
        {
            Data = data, Length = data.Length,
        }, true, window.ResultClassic is { }
            ? "HD artwork painted, and the Classic pixels were made from it."
            : "HD artwork painted. The game's HD view shows it; Classic keeps these pixels.");
        return true;
    }

    /// <summary>Paints the selected artwork's HD picture in a dialog.</summary>
    private void PaintInterfaceHd()
    {
        if (_uiPainter.Busy || OpenInterfaceHdPainter() is not { } window) return;
        if (window.ShowDialog() == true && window.HasChanges) ApplyInterfaceHd(window);
        else _uiHdOpen = null;
    }

    internal string? GameSkinPath => GameFile(System.IO.Path.Combine("Skin", "game-skin.jwassets"));

    /// <summary>Asks before replacing an installed game skin — the dialog by default, a test in its place.</summary>
    internal Func<string, bool>? ConfirmSkinReplace { get; set; }

    /// <summary>
    /// Installs this pack as the game's own skin: its cursors and menu pictures at the
    /// game's next start. RemoveGameSkin takes it back.
    /// </summary>
    internal void InstallGameSkin()
    {
        if (GameSkinPath is not { } path) return;
        // Only cursors and menu pictures go into the skin. Frames and icons are not installed.
        if ((_pack.Cursors?.Count ?? 0) == 0 && (_pack.Menus?.Count ?? 0) == 0)
        {
            _status.Text = "This pack has no cursors or menu pictures to install.";
            return;
        }
        var skin = new JurassicWar.Core.Maps.CustomAssetPack
        {
            Version = 10,
            Name = _packName.Text.Trim() + " (game skin)" is { Length: <= 120 } n ? n : "Game skin",
            Author = _author.Text.Trim(),
            Assets = [],

            Cursors = _pack.Cursors?.Select(c => c.Copy()).ToList(),
            Menus = _pack.Menus?.Select(m => m.Copy()).ToList(),
        };
        // Creates the Skin folder on a first install.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The skin installed now is kept as a backup.
        string? kept = null;
        if (File.Exists(path))
        {
            string installed;
            try
            {
                // An unreadable installed skin is named by its file name in the prompt instead of
                // stopping the install.
                installed = JurassicWar.Core.Maps.CustomAssetPack.Load(path).Name ?? "?";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                installed = Path.GetFileName(path);
            }
            // ConfirmSkinReplace, when set, answers in place of the dialog.
            bool replace = ConfirmSkinReplace?.Invoke(installed) ?? MessageBox.Show(this,
                $"A game skin is already installed: {installed}. Replace it? The current one is kept as a backup " +
                $"({Path.GetFileName(path)}.bak).",
                "Install game skin", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!replace)
            {
                _status.Text = "The installed game skin was kept.";
                return;
            }
            kept = path + ".bak";
            // Only one backup exists. Each replacement overwrites the previous .bak.
            File.Copy(path, kept, true);
        }
        skin.SaveStreamed(path, null, 64L * 1024 * 1024);
        // The game folder is the parent of the Skin folder.
        string gameDir = Path.GetDirectoryName(Path.GetDirectoryName(path))!;
        var warnings = skin.GameWarnings(gameDir);
        _status.Text = "Game skin installed: the game (1.12.135.0 or newer) shows these cursors and menu pictures from its next start."
            + (kept is null ? "" : "\nThe previous skin is kept as " + kept)
            + string.Concat(warnings.Select(w => "\n" + w));
    }

    /// <summary>Takes the skin back away: the next game start uses the game's own artwork.</summary>
    internal void RemoveGameSkin()
    {
        string? path = GameSkinPath;
        if (path is null || !File.Exists(path))
        {
            _status.Text = "No game skin is installed.";
            return;
        }
        // The .bak backup is left in place.
        File.Delete(path);
        _status.Text = "Game skin removed: the game uses its original cursors and menu pictures from its next start.";
    }

    /// <summary>Reads an image to exactly the requested size and returns it with a real 32-bit alpha channel — PNG, BMP, GIF, TIFF and the rest, for all the artwork forms.</summary>
    private static byte[] ReadSized(string path, int w, int h)
        => ReadSized(AssetImageImporter.Read(path), w, h);

    /// <summary>The same, from an already-decoded picture.</summary>
    private static byte[] ReadSized(BitmapSource image, int w, int h)
    {
        // Scaling is independent on each axis, so the aspect ratio is not kept. Bgra32, unlike
        // Pbgra32, holds straight alpha.
        var bitmap = new FormatConvertedBitmap(image.PixelWidth == w && image.PixelHeight == h ? image
            : new TransformedBitmap(image, new ScaleTransform((double)w / image.PixelWidth, (double)h / image.PixelHeight)),
            PixelFormats.Bgra32, null, 0);
        // Rounding in the scale can miss the exact size by a pixel. Such an image is rejected
        // rather than cropped.
        if (bitmap.PixelWidth != w || bitmap.PixelHeight != h)
            throw new InvalidDataException($"The image could not be resized to {w} × {h}.");
        var data = new byte[w * h * 4];
        // The stride is w × 4 bytes, one Bgra32 row.
        bitmap.CopyPixels(data, w * 4, 0);
        return data;
    }

    /// <summary>The game keeps HD pixels straight (not premultiplied) inside its HdPalette.</summary>
    private static byte[] StraightRgba(byte[] bgra)
    {
        var rgba = new byte[bgra.Length];
        // Steps through whole pixels of 4 bytes. Only B and R trade places, and alpha is copied
        // unchanged.
        for (int i = 0; i < bgra.Length; i += 4)
        {
            rgba[i] = bgra[i + 2]; // B G R A -> R G B A
            rgba[i + 1] = bgra[i + 1];
            rgba[i + 2] = bgra[i];
            rgba[i + 3] = bgra[i + 3];
        }

        return rgba;
    }
}
