/*
 * Handles two jobs for the asset studio window. Tribe recolour gathers the poses of a source unit
 * or building from user clips, single frames or retail sprites with matching roster HD art,
 * recolours them, and commits a copy through the clipboard transaction with history flushed before
 * and after. Sidebar preview composes the tribe HUD sidebar and its small extras into BGRA
 * buffers, using the user's interface frames or the retail HUD sheet, and caches them by tribe,
 * scale and layout. The file also sets up audio-only studios from a retail sound or a reference
 * map destination, builds the tier cost rows, and reads retail level costs from the catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using System.Text.Json;
using Frame = JurassicWar.Core.Maps.CustomAssetPack.Frame;
using HdArt = JurassicWar.Core.Maps.CustomAssetPack.HdArt;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Builds one pose for each template slot that has something to show, in the order
    /// CustomAssetPack.Slots gives. A slot gets the asset's clip when the clip has frames, else the
    /// asset's single frame, else the retail sheet sprite. Slots with none of these are left out,
    /// so the list can be shorter than the slot list. The third constructor argument is true only
    /// for a clip, and the fourth only for a retail sprite.
    /// </summary>
    internal List<RecolourPose> RecolourPoses(RecolourSource source)
    {
        Guid? id = source.Asset;
        CustomAssetPack.Definition? asset = id.HasValue
            ? _pack.Assets.FirstOrDefault(a => a.Id == id) : null;
        // A source that names an asset must still find it. Without this check the code would fall
        // back to source.Template and offer retail poses for an asset that has been removed.
        if (id.HasValue && asset is null) throw new InvalidDataException("The source asset is no longer in this pack.");
        // A live asset's own template wins over the one stored on the source.
        int t = asset?.Template ?? source.Template;
        var poses = new List<RecolourPose>();
        foreach (int slot in CustomAssetPack.Slots(t))
        {
            string label = PoseLabel(t, slot);
            if (asset?.Clips.FirstOrDefault(c => c.Slot == slot) is { Frames.Count: > 0 } clip)
                poses.Add(new RecolourPose(slot, label, true, false,
                    clip.Frames.Select(f => RecolourSourceFrame(asset!, f)).ToList()));
            else if (asset?.Frames.FirstOrDefault(f => f.Slot == slot) is { } own)
                poses.Add(new RecolourPose(slot, label, false, false,
                    [RecolourSourceFrame(asset!, own)]));
            // The game's own sprite: death and destruction slots have none in the sheet (their
            // SpriteIndex lands on another template's poses), so they get no pose.
            else if (CustomAssetPack.NativeSpriteIndex(t, slot) is { } n
                     && n > 0 && n < _retail.Sprites.Count
                     && _retail.Sprites[n] is { Width: not 0, Height: not 0 } sp)
            {
                // Builds a frame from the retail sprite: its size, its offsets as X/Y and flipped
                // offsets, and its indexed pixels.
                Frame shown = new()
                {
                    Slot = slot, Width = sp.Width, Height = sp.Height,
                    X = sp.Ox, Y = sp.Oy, FlippedX = sp.Oxf, FlippedY = sp.Oyf,
                    Pixels = _retail.GetIndexedPixels(n),
                };
                // HD art is attached only when the roster pack admits this exact sprite; otherwise
                // Hd stays null.
                shown.Hd = RosterHdArt(t, slot, shown);
                poses.Add(new RecolourPose(slot, label, false, true, [shown]));
            }
        }
        return poses;
    }

    /// <summary>
    /// Copies an asset frame for the recolour preview. The copy holds the frame's own pixel array
    /// rather than a clone, while the HD art goes through Copy(). When the frame has no HD art but
    /// IdenticalRetailFrame holds, roster HD art is borrowed for it.
    /// </summary>
    private Frame RecolourSourceFrame(CustomAssetPack.Definition asset, Frame f)
    {
        Frame shown = CopyFrame084(f, f.Pixels, f.Hd?.Copy());
        if (shown.Hd is null && IdenticalRetailFrame(asset, f))
            shown.Hd = RosterHdArt(asset.Template, f.Slot, shown);
        return shown;
    }

    /// <summary>
    /// Copies a frame field by field, with the pixels and HD art replaced by the given ones.
    /// RecolourSourceFrame and RecolourFrame both build their frames through it.
    /// </summary>
    private static Frame CopyFrame084(Frame f, byte[] pixels, HdArt? hd) => new()
    {
        Slot = f.Slot, Ticks = f.Ticks, Width = f.Width, Height = f.Height,
        X = f.X, Y = f.Y, FlippedX = f.FlippedX, FlippedY = f.FlippedY,
        LinkMirrorX = f.LinkMirrorX, LinkMirrorY = f.LinkMirrorY,
        Pixels = pixels, Hd = hd,
    };

    /// <summary>
    /// Cuts HD art for a frame out of the recolour roster pack, or returns null on any mismatch.
    /// The pack must be at density 4, and the frame must be non-empty with exactly Width*Height
    /// pixels. The native sprite index must lie inside the pack, and the origin must fit a short.
    /// The pack must also admit the frame's size, origin and pixels before the art is read.
    /// </summary>
    internal HdArt? RosterHdArt(int template, int slot, Frame f)
    {
        HdArtPack? pack = RecolourRosterPack();
        if (pack is not { Density: 4 } || f.Width <= 0 || f.Height <= 0
            || f.Pixels.Length != f.Width * f.Height) return null;
        int sprite = CustomAssetPack.NativeSpriteIndex(template, slot);
        if (sprite is < 0 or >= HdArtPack.NativeSprites
            || f.X is < short.MinValue or > short.MaxValue
            || f.Y is < short.MinValue or > short.MaxValue)
            return null;
        // The register checkbox counts only when Pack166 is on. It changes both how the art is
        // read and which validator checks the result.
        bool clear = Fix166Assets.Pack166 && _recolourRegister.IsChecked == true;
        if (!pack.Admits(sprite, f.Width, f.Height, (short)f.X, (short)f.Y, f.Pixels)
            || pack.Read(sprite, clear) is not { } art)
            return null;
        // Diffuse is applied to the art, passing the CRC-32 of the classic pixels.
        HdArtPack.ApplyDiffuse(sprite, HdArtPack.Crc32(f.Pixels), art);
        // The crop keeps at most 128 HD pixels left of and above the origin, and at most (frame
        // size + 32)*4 to the right and below. For example, art at Left -200 is clipped
        // to start at -128.
        int x0 = Math.Max(art.Left, -128);
        int y0 = Math.Max(art.Top, -128);
        // Example for a 20-pixel-wide frame: the right limit is (20+32)*4 = 208. Art with Left
        // -200 and Width 400 therefore keeps x from -128 to 200, giving w = 328.
        int x1 = Math.Min(art.Left + art.Width, (f.Width + 32) * 4);
        int y1 = Math.Min(art.Top + art.Height, (f.Height + 32) * 4);
        // When the art lies fully outside the window the crop is empty and no art is returned.
        int w = x1 - x0, h = y1 - y0;
        if (w <= 0 || h <= 0) return null;
        // w and h are positive here, so ticks is simply the HD pixel count.
        int ticks = Math.Max(1, w * h);
        int hdW = art.Width;
        // Each HD pixel takes six bytes: a block of 4-byte RGBA for all pixels, followed by a
        // block of 2-byte material values.
        byte[] hd = new byte[ticks * 6];
        for (int y = 0; y < h; y++)
        {
            // sy and sx map the crop row back into the source art. Because x0 >= Left and y0 >=
            // Top, they are never negative.
            int sy = y0 + y - art.Top, sx = x0 - art.Left;
            // RGBA rows go to the first block and material rows to the second block at offset
            // ticks*4, each with stride w.
            Buffer.BlockCopy(art.Rgba, (sy * hdW + sx) * 4, hd, y * w * 4, w * 4);
            Buffer.BlockCopy(art.Material, (sy * hdW + sx) * 2, hd, ticks * 4 + y * w * 2, w * 2);
        }
        HdArt derived = new() { Width = w, Height = h, Left = x0, Top = y0, Data = hd, Length = hd.Length };
        // The result must pass the frame-size check (the v12 one in clear mode) and the material
        // check, or it is dropped.
        if ((clear ? Fix166Assets.HdProblemV12(derived, f.Width, f.Height, hd.Length)
                   : derived.Problem(f.Width, f.Height, hd.Length)) is not null
            || HdArt.MaterialProblem(hd, ticks) is not null)
            return null;
        return derived;
    }

    /// <summary>
    /// Returns a recoloured copy of a frame. The classic pixels always go through map.Classic. HD
    /// art goes through map.Hd only when includeHd is set and the frame has art; otherwise the copy
    /// has no HD art.
    /// </summary>
    internal static Frame RecolourFrame(TribeRecolour map, Frame f, bool includeHd)
    {
        HdArt? hd = null;
        if (includeHd && f.Hd is { } art)
        {
            // map.Hd gets the whole Data buffer and the pixel count. The new art keeps the
            // source's size and origin, and its Length is taken from the returned buffer.
            byte[] rgba = map.Hd(art.Data, art.Width * art.Height);
            hd = new HdArt { Width = art.Width, Height = art.Height, Left = art.Left, Top = art.Top,
                Data = rgba, Length = rgba.Length };
        }
        return CopyFrame084(f, map.Classic(f.Pixels), hd);
    }

    /// <summary>
    /// Totals for a set of poses: classic pixel bytes, HD data bytes (counted only when includeHd
    /// is set), and the number of frames.
    /// </summary>
    internal static (long Pixels, long Hd, int Frames) RecolourSize(IEnumerable<RecolourPose> poses,
        bool includeHd)
    {
        long px = 0, hd = 0;
        int frames = 0;
        foreach (Frame f in poses.SelectMany(p => p.Frames)) { px += f.Pixels.Length; if (includeHd && f.Hd is not null) hd += f.Hd.Data.Length; frames++; }
        return (px, hd, frames);
    }

    /// <summary>
    /// Validates the request, then commits a recoloured copy as one new asset. Throws
    /// InvalidDataException when the studio is busy, closed or sounds-only, or when the trimmed
    /// name is not 1-80 characters. It also throws when the options report a problem, or when the
    /// template is scenery, a spell animation or has no frames.
    /// </summary>
    internal CustomAssetPack.Definition CreateRecolouredCopy(RecolourSource source, RecolourOptions options,
        string name, bool includeHd)
    {
        if (_assetStorageBusy || _assetClosed || _soundsOnly)
            throw new InvalidDataException("The studio is busy. Try again.");
        // A null name becomes empty and then fails the length check below.
        name = (name ?? "").Trim();
        if (name.Length is < 1 or > 80)
            throw new InvalidDataException("Use an asset name of 1-80 characters.");
        if (options.Problem() is { } problem)
            throw new InvalidDataException(problem);
        if (CustomAssetPack.IsScenery(source.Template) || SpellAnimationCatalog.IsTemplate(source.Template)
            || CustomAssetPack.FrameCount(source.Template) == 0)
            throw new InvalidDataException("Tribe recolour makes copies of units and buildings. Scenery and spell animations use their own slots.");
        // The colour map is built once from the current palette and options, and Recolour receives
        // it for the whole copy.
        TribeRecolour map = new(_palette.Colors, options);
        // History is flushed before the transaction and flushed again after it with
        // _historyPending set, so the copy is recorded separately from any earlier pending change.
        FlushAssetHistory();
        CustomAssetPack.Definition copy = AssetClipboardTransaction(
            () => Recolour(source, map, includeHd, name), false);
        _historyPending = true;
        FlushAssetHistory();
        return copy;
    }

    /// <summary>
    /// Opens the modal recolour window. Pending artwork and property edits are committed and
    /// playback is stopped first, so the sources and poses match the current pack. The create
    /// callback runs CreateRecolouredCopy and hands the resulting status text back to the window.
    /// </summary>
    private void OpenRecolour()
    {
        if (_assetStorageBusy || _assetClosed || _soundsOnly) return;
        CommitArtworkDraft();
        ApplyProperties();
        _play.IsChecked = false;
        IReadOnlyList<RecolourSource> sources = RecolourSources();
        // RecolourPoses is passed as a method group, so the dialog reads poses from the live pack
        // each time it asks.
        new RecolourWindow(_palette, sources, RecolourPoses, RecolourDefaultName,
            (source, options, name, hd) =>
            {
                CreateRecolouredCopy(source, options, name, hd);
                return _status.Text;
            })
        { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Points an audio studio at a reference map: stores the destination name, then refreshes the
    /// title and the workflow button.
    /// </summary>
    internal void ConfigureReferenceMapDestination(string name)
    {
        _referenceMapDestination = name;
        UpdateAssetStudioTitle();
        // The header text changes only when the window still has this layout. Otherwise only the
        // title and workflow update. Only a top panel is a header: the bottom one holds the problem
        // and status lines.
        if (Content is DockPanel panel
            && panel.Children.OfType<StackPanel>().FirstOrDefault(p => DockPanel.GetDock(p) == Dock.Top) is { } header)
        {
            TextBlock[] texts = header.Children.OfType<TextBlock>().ToArray();
            if (texts.Length > 0) texts[0].Text = "Map audio creation";
            if (texts.Length > 1)
                texts[1].Text = $"Separate audio override pack · destination: {name}. Save first, then attach to this map.";
        }
        RefreshWorkflowPrimary();
    }

    /// <summary>
    /// Turns a fresh audio studio into a pack holding one copied retail sound. This is allowed only
    /// when the studio is sounds-only, unsaved, not dirty and has no assets or sounds; otherwise it
    /// throws InvalidOperationException.
    /// </summary>
    internal void StartRetailSoundOverride(int resource, string name, int rate, byte[] samples)
    {
        if (!_soundsOnly || _path is not null || _dirty || _pack.Assets.Count != 0 || _pack.Sounds.Count != 0)
            throw new InvalidOperationException("Create a new audio studio before using a retail sound as a template.");
        CustomAssetPack candidate = ReferenceSoundTemplate.Create(resource, name, rate, samples);
        // The pack is swapped, rebound and marked changed. The sound list is then widened to all
        // slots with an empty search, so the new sound's row is listed before it is selected.
        WorkflowChange(() =>
        {
            _pack = candidate;
            Bind();
            Changed();
            _allSoundSlots.IsChecked = true;
            _soundSearch.Text = "";
            BindSounds();
            // Selects the tab at index 3 and the row whose Resource matches; if no row matches,
            // the selection becomes null.
            _guideTabs.SelectedIndex = 3;
            _sounds.SelectedItem = _sounds.Items.Cast<SoundActionRow>().FirstOrDefault(s => s.Resource == resource);
        });
        // The resource number is shown with at least three digits, for example 7 as 007.
        _status.Text = $"New separate audio pack · original resource {resource:000}. Replace or edit this copied sound, then save the pack. Original archive unchanged.";
    }

    /// <summary>
    /// Lays out the 200-wide preview column: title, HD and resources toggles, the bordered sidebar
    /// image, the bordered extras image and two notes. Checking or unchecking either box redraws
    /// the preview.
    /// </summary>
    private UIElement BuildSidebarPreview()
    {
        StackPanel panel = new StackPanel { Margin = new Thickness(12, 0, 0, 0), Width = 200 };
        panel.Children.Add(_uiSidebarTitle);
        panel.Children.Add(_uiSidebarHd);
        panel.Children.Add(_uiSidebarResources);
        Border crop = new Border { BorderBrush = (Brush)FindResource("StudioBorder"), BorderThickness = new Thickness(1), Child = _uiSidebar, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(crop);
        panel.Children.Add(new TextBlock { Text = "Small buttons and bar (frames 17-19):", Foreground = (Brush)FindResource("StudioMuted"), Margin = new Thickness(0, 6, 0, 0) });
        Border border = new Border { BorderBrush = (Brush)FindResource("StudioBorder"), BorderThickness = new Thickness(1), Child = _uiSidebarExtras, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(border);
        panel.Children.Add(new TextBlock { Text = "As the game shows it in battle. Buttons, text and the minimap are drawn over it by the game.", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("StudioMuted"), Margin = new Thickness(0, 6, 0, 0) });
        _uiSidebarHd.Checked += (_, _) => ShowSidebarPreview();
        _uiSidebarHd.Unchecked += (_, _) => ShowSidebarPreview();
        _uiSidebarResources.Checked += (_, _) => ShowSidebarPreview();
        _uiSidebarResources.Unchecked += (_, _) => ShowSidebarPreview();
        return panel;
    }

    /// <summary>The studio's copy of a sheet sprite: the user's frame when there is one, else retail's.</summary>
    private byte[]? SidebarPixels(int tribe, int frame)
    {
        CustomAssetPack.InterfaceFrame? own = _pack.Interface?.FirstOrDefault(f => f.Tribe == tribe && f.Frame == frame);
        if (own is not null) return own.Pixels;
        TrsSheet? sheet = HudBank();
        // Sheet sprites sit in blocks of FramesPerTribe per tribe after a leading sprite, hence
        // the +1. For example, tribe 1, frame 2 reads sprite FramesPerTribe + 3. A missing sheet
        // or an index past its end gives null.
        int s = tribe * CustomAssetPack.InterfaceFrame.FramesPerTribe + frame + 1;
        return sheet is null || s >= sheet.Sprites.Count ? null : sheet.GetIndexedPixels(s);
    }

    /// <summary>The sidebar, 128 wide by 480, out of the user's own frames where there are any and
    /// retail's where there are not.</summary>
    internal byte[]? ComposeSidebar(int tribe, int scale) => ComposeSidebar(tribe, scale, false);
    /// <summary>
    /// Draws the sidebar into a BGRA buffer of 128*scale by 480*scale. Returns null when frame 0
    /// has no pixels. Any other missing frame is skipped, leaving its area transparent black.
    /// </summary>
    internal byte[]? ComposeSidebar(int tribe, int scale, bool resources)
    {
        int width = 128 * scale, height = 480 * scale;
        byte[] bgra = new byte[width * height * 4];
        if (SidebarPixels(tribe, 0) is null) return null;

        void Draw(int frame, int ox, int oy)
        {
            // The frame's placement is the sidebar sheet's (_PWAR05.TRS), not the unit sheet's.
            if (SidebarPixels(tribe, frame) is not { } px || HudBank() is not { } hud) return;
            // Placement and size come from the retail HUD sprite even for a user frame, and the
            // user frame's pixels are read with that sprite's width as stride.
            TrsSheet.Sprite sp = hud.Sprites[tribe * CustomAssetPack.InterfaceFrame.FramesPerTribe + frame + 1];
            RetailSheetRenderer.ForEachNativeRectMappedPixel(sp.Width, sp.Height, scale, (x, y) =>
            {
                // nx and ny add the sprite's offset minus its flipped offset to the source column
                // and row.
                int nx = sp.Ox - sp.Oxf + x / scale, ny = sp.Oy - sp.Oyf + y / scale;
                // Transparent pixels and pixels that fall outside the canvas are skipped.
                if (!NativeOpaque(px, sp, nx, ny) || ox + nx < 0 || oy + ny < 0 || ox + nx >= width || oy + ny >= height) return;
                int o = ((oy + ny) * width + ox + nx) * 4;
                uint map = WorldMinimap.TribeColours(_palette)[tribe];
                // Every written pixel is opaque. With UiTransparent it is the plain tribe colour.
                // Otherwise each channel mixes 190/255 of the palette colour with 65/255 of the
                // tribe colour; for example, palette blue 200 and tribe blue 100 give
                // (200*190+100*65)/255 = 174. The tribe colour keeps blue in its low byte, green
                // next and red above.
                var classic = _palette.Colors[px[y / scale * sp.Width + x / scale]];
                (bgra[o], bgra[o + 1], bgra[o + 2]) = _pack.UiTransparent
                    ? ((byte)map, (byte)(map >> 8), (byte)(map >> 16))
                    : ((byte)((classic.B * 190 + (byte)map * 65) / 255),
                       (byte)((classic.G * 190 + (byte)(map >> 8) * 65) / 255),
                       (byte)((classic.R * 190 + (byte)(map >> 16) * 65) / 255));
                bgra[o + 3] = 255;
            });
        }
        // Frame 0 is the top. The resources layout puts frame 3 at row 128 instead of frames 1 and
        // 2 at rows 128 and 256. Frames 6, 8, 10, 12 and 14 sit in a row at y 424, spaced 25
        // apart, and frame 4 sits at y 446.
        Draw(0, 0, 0);
        if (resources) Draw(3, 0, 128);
        else { Draw(1, 0, 128); Draw(2, 0, 256); }
        Draw(6, 0, 424);
        Draw(8, 25, 424); Draw(10, 50, 424); Draw(12, 75, 424);
        Draw(14, 100, 424);
        Draw(4, 0, 446);
        return bgra;
    }

    internal byte[]? ComposeSidebarExtras(int tribe) => ComposeSidebarExtras(tribe, 1);
    /// <summary>
    /// Draws frames 16, 17 and 18 into a 128*scale by 60*scale buffer, with the same placement and
    /// tint rules as ComposeSidebar. Unlike ComposeSidebar it never returns null: missing frames
    /// just leave the buffer transparent.
    /// </summary>
    internal byte[]? ComposeSidebarExtras(int tribe, int scale)
    {
        int width = 128 * scale, height = 60 * scale;
        byte[] bgra = new byte[width * height * 4];

        void Draw(int frame, int ox, int oy)
        {
            // The frame's placement is the sidebar sheet's (_PWAR05.TRS), not the unit sheet's.
            if (SidebarPixels(tribe, frame) is not { } px || HudBank() is not { } hud) return;
            TrsSheet.Sprite sp = hud.Sprites[tribe * CustomAssetPack.InterfaceFrame.FramesPerTribe + frame + 1];
            RetailSheetRenderer.ForEachNativeRectMappedPixel(sp.Width, sp.Height, scale, (x, y) =>
            {
                int nx = sp.Ox - sp.Oxf + x / scale, ny = sp.Oy - sp.Oyf + y / scale;
                if (!NativeOpaque(px, sp, nx, ny) || ox + nx < 0 || oy + ny < 0 || ox + nx >= width || oy + ny >= height) return;
                int o = ((oy + ny) * width + ox + nx) * 4;
                uint map = WorldMinimap.TribeColours(_palette)[tribe];
                var classic = _palette.Colors[px[y / scale * sp.Width + x / scale]];
                (bgra[o], bgra[o + 1], bgra[o + 2]) = _pack.UiTransparent
                    ? ((byte)map, (byte)(map >> 8), (byte)(map >> 16))
                    : ((byte)((classic.B * 190 + (byte)map * 65) / 255),
                       (byte)((classic.G * 190 + (byte)(map >> 8) * 65) / 255),
                       (byte)((classic.R * 190 + (byte)(map >> 16) * 65) / 255));
                bgra[o + 3] = 255;
            });
        }
        Draw(16, 0, 0);
        Draw(17, 28, 0);
        Draw(18, 0, 26);
        return bgra;
    }

    /// <summary>
    /// Shows the cached sidebar and extras for the selected tribe. In icon, menu or cursor mode no
    /// tribe applies, so the image is cleared and the title asks for a tribe.
    /// </summary>
    private void ShowSidebarPreview()
    {
        if (UiIcons || UiMenus || UiCursors)
        {
            _uiSidebarTitle.Text = "Sidebar preview (choose a tribe)";
            _uiSidebar.Source = null;
            return;
        }
        int scale = _uiSidebarHd.IsChecked == true ? 4 : 1, tribe = UiTribe;
        bool resources = _uiSidebarResources.IsChecked == true;
        _uiSidebarTitle.Text = $"Tribe {tribe + 1} sidebar";
        // The cache is tied to the pack object and the current _guideContentChange value. A
        // different pack or a changed value drops every cached image.
        if (!ReferenceEquals(_sidebarCacheKey.Item1, _pack) || _sidebarCacheKey.Item2 != _guideContentChange)
        {
            _sidebarCache.Clear();
            _sidebarCacheKey = (_pack, _guideContentChange);
        }
        // Sidebar images are cached per tribe, scale and layout. A null buffer (no frame 0) clears
        // both images without caching anything.
        if (!_sidebarCache.TryGetValue((tribe, scale, resources), out BitmapSource? cached))
        {
            byte[]? bgra = ComposeSidebar(tribe, scale, resources);
            if (bgra is null) { _uiSidebar.Source = null; _uiSidebarExtras.Source = null; return; }
            cached = BitmapSource.Create(128 * scale, 480 * scale, 96, 96, PixelFormats.Bgra32, null, bgra, 128 * scale * 4);
            cached.Freeze();
            _sidebarCache[(tribe, scale, resources)] = cached;
        }
        // Extras share the dictionary under a scale of -4 (HD) or 0 (classic), which never clash
        // with the sidebar scales of 1 and 4. Their layout flag is always false, because the
        // extras image does not depend on the resources layout.
        int buttonsScale = scale == 4 ? -4 : 0;
        if (!_sidebarCache.ContainsKey((tribe, buttonsScale, false)))
        {
            BitmapSource extras = BitmapSource.Create(128 * scale, 60 * scale, 96, 96, PixelFormats.Bgra32, null,
                ComposeSidebarExtras(tribe, scale), 128 * scale * 4);
            extras.Freeze();
            _sidebarCache[(tribe, buttonsScale, false)] = extras;
        }
        // HD images are smoothed when scaled, while classic ones use nearest neighbour so their
        // pixels stay sharp.
        RenderOptions.SetBitmapScalingMode(_uiSidebar, scale == 4 ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetBitmapScalingMode(_uiSidebarExtras, scale == 4 ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        _uiSidebar.Source = cached;
        _uiSidebarExtras.Source = _sidebarCache[(tribe, buttonsScale, false)];
    }

    /// <summary>
    /// Adds two cost tables, tier and produced tier, each with one labelled text box per level,
    /// plus a shared note, to the production panel. Nothing is built when Formats164 is off.
    /// </summary>
    private void BuildTierCosts(Panel production)
    {
        void Build(StackPanel host, string caption, string tip, TextBox[] boxes,
            TextBlock[] hints)
        {
            host.Children.Add(new TextBlock { Text = caption, Margin = new Thickness(0, 10, 0, 3), ToolTip = tip });
            for (int i = 0; i < boxes.Length; i++)
            {
                // Each row holds the level label, the hint docked right and the box filling the
                // rest. Boxes and hints are paired by index, so hints must be at least as long as
                // boxes.
                DockPanel row = new DockPanel { Margin = new Thickness(0, 2, 0, 0), Tag = i };
                row.Children.Add(new TextBlock { Text = string.Format(CultureInfo.InvariantCulture, TierLevel, i + 1), Width = 70, VerticalAlignment = VerticalAlignment.Center });
                DockPanel.SetDock(hints[i], Dock.Right);
                hints[i].Margin = new Thickness(8, 0, 0, 0);
                hints[i].VerticalAlignment = VerticalAlignment.Center; hints[i].Foreground = (Brush)System.Windows.Application.Current.FindResource("StudioMuted");
                row.Children.Add(hints[i]);
                boxes[i].ToolTip = tip; boxes[i].Padding = new Thickness(6, 3, 6, 3);
                row.Children.Add(boxes[i]);
                // Edits made while _binding is set, such as when values are loaded, neither mark
                // the pack changed nor refresh the note.
                boxes[i].TextChanged += (_, _) => { if (!_binding) { Changed(); RefreshTierNote(); } };
                host.Children.Add(row);
            }
        }

        if (!Fix164.Formats164) return;
        Build(_tierPanel, TierCaption, TierTip, _tierCosts, _tierHints);
        Build(_producedTierPanel, ProducedTierCaption, ProducedTierTip, _producedTierCosts, _producedTierHints);
        _tierNote.Foreground = (Brush)System.Windows.Application.Current.FindResource("StudioMuted"); production.Children.Add(_tierPanel);
        production.Children.Add(_producedTierPanel); production.Children.Add(_tierNote);
    }

    /// <summary>
    /// Looks up the retail cost for a unit at a level in the catalog's level_variants rows. Rows
    /// without a numeric cost are skipped, and with no match the result is null. A row lacking
    /// entity_id or level makes GetProperty throw.
    /// </summary>
    private int? RetailLevelCost(int unit, int level) =>
        _catalog.Rows("level_variants")
            .Where(r => r.GetProperty("entity_id").GetInt32() == unit
                && r.GetProperty("level").GetInt32() == level
                && r.TryGetProperty("cost", out JsonElement cost)
                && cost.ValueKind == JsonValueKind.Number)
            .Select(r => (int?)r.GetProperty("cost").GetInt32())
            .FirstOrDefault();
}
