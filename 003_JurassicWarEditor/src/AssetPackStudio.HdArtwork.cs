/*
 * Manages the high-resolution artwork kept beside each custom artwork's Classic palette pixels,
 * and holds the first part of the asset undo history. Adding HD from an image file goes through
 * RunImageImportAsync, and the frame is checked again before the result is stored. Making HD from
 * pixels, removing it and the batch upscale all call CommitArtworkDraft before they read any
 * frame. The batch upscale covers sprite frames, terrain tiles, sidebar graphics, icons, cursors
 * and menu pictures, skips any artwork equal to the original data, and then raises the pack
 * version to match what the pack contains. Every change ends with Changed and ShowFrame. History
 * snapshots are AssetPackDraft captures of the pack, the selection and the editable fields, and a
 * burst of changes is merged through the dispatcher into one entry.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using JurassicWar.Core.Maps;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// The shown frame when it belongs to the selected asset, directly or through one of its
    /// clips; otherwise null (the pose still uses the original artwork).
    /// </summary>
    private CustomAssetPack.Frame? OwnedShownFrame()
    {
        // Selected is read once, so the null check and the ownership test below use the same
        // asset.
        CustomAssetPack.Definition? asset = Selected;
        // Frame() is only called when an asset is selected.
        CustomAssetPack.Frame? frame = asset != null ? Frame() : null;
        if (frame == null)
        {
            return null;
        }
        // The frame counts as owned when it is in the asset's own frame list or in the frame list
        // of any of its clips.
        if (asset!.Frames.Contains(frame)
            || asset.Clips.Any(c => c.Frames.Contains(frame)))
        {
            return frame;
        }
        return null;
    }

    /// <summary>
    /// True when the frame has exactly the original pixels, size and placement, so the game
    /// keeps its own HD art for it.
    /// </summary>
    internal bool FrameIdenticalToOriginal(CustomAssetPack.Frame f)
    {
        CustomAssetPack.Definition? asset = Selected;
        // With no selected asset this is false, because there is no template to compare the frame
        // against.
        return asset != null && IdenticalRetailFrame(asset, f);
    }

    /// <summary>
    /// Adds high resolution artwork from an image file to the shown custom frame of the
    /// selected asset: four times the frame's size. The Classic pixels stay as they are.
    /// </summary>
    private async void AddHdArtwork()
    {
        if (Selected == null)
        {
            return;
        }

        // HD artwork can only be attached to a frame that this asset owns, not to a pose that
        // still shows the original sprite.
        CustomAssetPack.Frame? frame = OwnedShownFrame();
        if (frame == null)
        {
            _status.Text = "This pose still uses the original artwork. Import or edit artwork for it first; HD artwork belongs to a custom frame.";
            return;
        }

        OpenFileDialog dialog =
            new() { Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
        // A cancelled or closed dialog returns false or null, so nothing changes.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        string path = dialog.FileName;
        await RunImageImportAsync(
            (_, token) =>
            {
                // The first delegate gets a cancellation token and passes it to both the image
                // read and the conversion. HdForFrame reports through fitted whether the image had
                // to be fitted into the frame's shape.
                var image = AssetImageImporter.Read(path, token);
                CustomAssetPack.HdArt? art = IndexedSpriteConverter.HdForFrame(image, frame, out bool fitted, token);
                return (art, fitted);
            },
            result =>
            {
                // The selection or pose may have changed while the conversion ran, so ownership is
                // checked again. Throwing here leaves the frame's HD artwork untouched.
                if (OwnedShownFrame() != frame)
                {
                    throw new InvalidDataException("The shown frame changed during conversion. Add the HD artwork again for the intended frame.");
                }
                (CustomAssetPack.HdArt art, bool resized) = result;
                frame.Hd = art;
                // A pack that gets HD frames is raised to at least version 8. Math.Max never
                // lowers it: a version 5 pack becomes 8, and a version 10 pack stays 10.
                _pack.Version = Math.Max(_pack.Version, 8);
                Changed();
                ShowFrame(true);
                _status.Text = $"HD artwork added: {art.Width} × {art.Height} px (4x this frame). The game's HD view (1.12.133.0 or newer) shows it; Classic keeps the frame's own pixels."
                    + (resized ? "\nThe image has another shape than the artwork, so it was fitted inside without stretching and the rest was left transparent." : "")
                    + (FrameIdenticalToOriginal(frame) ? "\nSame pixels and placement as the original frame: the game keeps its own HD art for it, so HD artwork here is not used. Change the pixels to use your own HD art." : "");
            },
            true);
    }

    /// <summary>
    /// Makes HD artwork for the shown custom frame from its Classic pixels: a 4x pixel-art
    /// upscale in the game palette. Classic keeps its own pixels.
    /// </summary>
    internal void MakeHdFromPixels()
    {
        if (Selected == null)
        {
            return;
        }

        // Runs before the frame is read, so the upscale goes to the frame the commit leaves in
        // the pack, not to the one it replaces.
        CommitArtworkDraft();
        CustomAssetPack.Frame? frame = OwnedShownFrame();
        if (frame == null)
        {
            _status.Text = "This pose still uses the original artwork, which has its own HD art in the game. Import or paint artwork for it first.";
            return;
        }

        // The upscale uses the current palette, so the HD result depends on _palette.Colors at the
        // time of the call.
        frame.Hd = AutoHdArt.ForFrame(frame, _palette.Colors);
        _pack.Version = Math.Max(_pack.Version, 8);
        Changed();
        ShowFrame(true);
        _status.Text = $"HD artwork made from the Classic pixels: {frame.Hd.Width} × {frame.Hd.Height} px (4x pixel-art upscale). Classic keeps its pixels."
            + (FrameIdenticalToOriginal(frame) ? "\nSame pixels and placement as the original frame: the game keeps its own HD art for it, so HD artwork here is not used. Change the pixels to use your own HD art." : "");
    }

    /// <summary>
    /// Exports the shown frame's HD artwork (its own HD art, or the automatic Classic-pixel
    /// upscale when there is none) as a PNG, to the chosen path or one picked by the user.
    /// Returns the path, or null when nothing was exported.
    /// </summary>
    internal string? ExportFrameHd(string? chosen = null)
    {
        CustomAssetPack.Frame? frame = Frame();
        // Only a frame of positive size with exactly Width*Height pixels is exported; for example,
        // a 20×30 frame needs 600 pixels. Unlike adding and removing, this uses Frame() directly,
        // with no ownership check.
        if (frame == null || frame.Width <= 0 || frame.Height <= 0 || frame.Pixels.Length != frame.Width * frame.Height)
        {
            return null;
        }

        // The automatic upscale is only made for the export; it is not stored in frame.Hd.
        CustomAssetPack.HdArt art = frame.Hd ?? AutoHdArt.ForFrame(frame, _palette.Colors);
        string source = frame.Hd != null ? "its HD artwork" : "automatic HD made from the pixels";
        string path;
        if (chosen != null)
        {
            // A path from the caller is written without showing a dialog.
            path = chosen;
        }
        else
        {
            SaveFileDialog dialog = new()
            {
                Filter = "PNG image|*.png",
                FileName = (Selected?.Name ?? "frame") + $" pose {SelectedSlot + 1}-hd.png",
            };
            if (dialog.ShowDialog(this) != true)
            {
                return null;
            }
            path = dialog.FileName;
        }
        // Only the first Width*Height*4 RGBA bytes of Data are written. For 128×96 artwork that is
        // 49152 bytes, and ToArray copies them out of the span.
        SaveRgbaPng(path, art.Data.AsSpan(0, art.Width * art.Height * 4).ToArray(), art.Width, art.Height);
        _status.Text = $"HD frame exported as PNG ({art.Width} × {art.Height}, {source}).";
        return path;
    }

    /// <summary>
    /// The editor-wide automatic HD setting, the import options and a button that adds HD
    /// artwork to every Classic-only custom artwork of the pack in one go.
    /// </summary>
    private UIElement BuildAutoHdControls()
    {
        StackPanel autoHd = new() { Margin = new Thickness(0, 6, 0, 0) };
        CheckBox check = new()
        {
            Content = new TextBlock
            {
                Text = "Make HD artwork automatically from Classic-size art (4x pixel-art upscale)",
                TextWrapping = TextWrapping.Wrap,
            },
            ToolTip = "On: Classic imports also get 4x HD artwork for the game's HD view, HD made this way follows later painting of the Classic pixels, and an image exactly 4x the target is used as HD artwork with the Classic pixels made from it. Classic pixels are never changed by the upscale. The setting applies to the whole editor.",
            IsChecked = ArtworkScaling.AutoHd,
        };
        // Ticking or unticking the box writes the editor-wide setting at once.
        check.Checked += (_, _) => ArtworkScaling.AutoHd = true;
        check.Unchecked += (_, _) => ArtworkScaling.AutoHd = false;
        // Other editor dialogs can change the same setting while the window stays open.
        IsVisibleChanged += (_, _) => check.IsChecked = ArtworkScaling.AutoHd;
        // The box is read from the setting again when it loads, so it shows the current value.
        check.Loaded += (_, _) => check.IsChecked = ArtworkScaling.AutoHd;
        autoHd.Children.Add(check);

        autoHd.Children.Add(ImportOptionsPanel());

        WrapPanel buttons = new();
        autoHd.Children.Add(buttons);
        AddButton(buttons, "Make HD for all Classic-only art", () =>
        {
            // When background processing is on, the batch runs in UpscaleAllInBackgroundAsync and
            // no status is set here. Otherwise it runs inline, and UpscaleAllClassicOnly always
            // sets LastUpscale before it returns, so the summary has counts.
            if (Fix166Assets.AssetBackground)
            {
                UpscaleAllInBackgroundAsync();
                return;
            }

            UpscaleAllClassicOnly();
            _status.Text = UpscaleSummary(LastUpscale);
        });
        return autoHd;
    }

    /// <summary>
    /// The editor-wide shadow, team colour and dithering choices used by image imports.
    /// </summary>
    internal static UIElement ImportOptionsPanel()
    {
        WrapPanel panel = new() { Margin = new Thickness(0, 4, 0, 0) };

        // Each combo box reads its value through get and writes it through set.
        ComboBox Combo(string[] labels, string tip, Func<int> get, Action<int> set)
        {
            ComboBox combo = new()
            {
                ItemsSource = labels,
                MinWidth = 150,
                Margin = new Thickness(0, 2, 6, 2),
                ToolTip = tip,
            };
            // The binding flag stays true while the code itself sets SelectedIndex, so loading the
            // value from the setting does not write it back through set.
            bool binding = true;
            combo.SelectedIndex = get();
            binding = false;
            combo.SelectionChanged += (_, _) =>
            {
                // An index of -1 means nothing is selected and is not written to the setting.
                if (!binding && combo.SelectedIndex >= 0)
                {
                    set(combo.SelectedIndex);
                }
            };
            // The combo box reloads the setting when it loads and each time its list opens.
            combo.Loaded += (_, _) =>
            {
                binding = true;
                combo.SelectedIndex = get();
                binding = false;
            };
            // Another editor window may change the setting.
            combo.DropDownOpened += (_, _) =>
            {
                binding = true;
                combo.SelectedIndex = get();
                binding = false;
            };
            panel.Children.Add(combo);
            return combo;
        }

        // The selected index is cast straight to the enum, so the order of the labels must match
        // the order of the enum values: index i becomes (ShadowMode)i, and the same holds for the
        // team and dither boxes.
        Combo(
            ArtworkScaling.ShadowLabels,
            "Automatic: a dark see-through area of at least 4 pixels that mostly does not touch the art becomes the game's sprite shadow; soft dark outline edges stay part of the art. None: no shadow. Cyan key colour: only pure cyan (00FFFF) pixels become shadow.",
            () => (int)ArtworkScaling.Shadow, i => ArtworkScaling.Shadow = (ShadowMode)i);
        Combo(
            ArtworkScaling.TeamLabels,
            "Magenta key colour: shades of magenta (such as FF00FF) become the owner's team colour by brightness, and pixels that already are a team colour stay team colour; other greens never turn into team colour. None: no team colour. Nearest palette match: the 0.80 behaviour, where green art can become team colour.",
            () => (int)ArtworkScaling.Team, i => ArtworkScaling.Team = (TeamColourMode)i);
        Combo(
            ArtworkScaling.DitherLabels,
            "Used when HD artwork is reduced to Classic pixels in the game palette. Automatic dithers ground tiles and the sidebar (ordered) and keeps sprites, icons and cursors undithered.",
            () => (int)ArtworkScaling.Dither, i => ArtworkScaling.Dither = (DitherMode)i);
        return panel;
    }

    /// <summary>
    /// This stays null until the first batch upscale, and each run replaces it.
    /// </summary>
    internal AssetPackStudio.UpscaleCounts? LastUpscale { get; private set; }

    internal static string UpscaleSummary(AssetPackStudio.UpscaleCounts c)
    {
        // The skipped line is added whenever something was skipped, including when nothing was
        // made.
        string skipped = c.SkippedOriginal > 0
            ? $"\nSkipped {c.SkippedOriginal} artwork(s) with the original pixels: the game keeps or uses its own HD art for those."
            : "";
        if (c.Total == 0)
        {
            return "Every custom artwork in this pack already has HD artwork." + skipped;
        }
        return $"HD artwork made for {c.Total} Classic-only artwork(s) in this pack (4x pixel-art upscale). Classic keeps its pixels."
            + (c.Menus > 0 ? $"\nFrames: {c.Frames}, terrain tiles: {c.Tiles}, sidebar frames: {c.Sidebar}, icons: {c.Icons}, cursors: {c.Cursors}, menu pictures: {c.Menus}." : $"\nFrames: {c.Frames}, terrain tiles: {c.Tiles}, sidebar frames: {c.Sidebar}, icons: {c.Icons}, cursors: {c.Cursors}.")
            + skipped;
    }

    /// <summary>
    /// Adds automatic HD artwork (4x pixel-art upscale) to every custom artwork of the pack
    /// that has none yet — sprite frames, terrain tiles, sidebar graphics, icons, cursors and
    /// menu pictures. Artwork equal to the original is skipped: the game keeps its own HD art
    /// for it. Returns the number of artworks that got HD artwork.
    /// </summary>
    internal int UpscaleAllClassicOnly()
    {
        // The draft is committed first, so the upscale works on the frames the pack actually
        // holds.
        CommitArtworkDraft();
        Rgba32[] palette = _palette.Colors;
        int frames = 0, tiles = 0, sidebar = 0, icons = 0, cursors = 0, skipped = 0;

        foreach (CustomAssetPack.Definition asset in _pack.Assets)
        {
            // Asset frames and clip frames are walked together. A frame that shows up twice is
            // upscaled only once, because after the first visit its Hd is no longer null.
            foreach (CustomAssetPack.Frame f in asset.Frames.Concat(asset.Clips.SelectMany(c => c.Frames)))
            {
                // Frames that already have HD, or whose pixel buffer does not match Width*Height,
                // are left out and not counted.
                if (f.Hd == null && f.Width > 0 && f.Height > 0 && f.Pixels.Length == f.Width * f.Height)
                {
                    if (IdenticalRetailFrame(asset, f))
                    {
                        // The game keeps its own HD art for unchanged frames.
                        skipped++;
                        continue;
                    }
                    f.Hd = AutoHdArt.ForFrame(f, palette);
                    frames++;
                }
            }
        }

        // A null list is treated as empty; the same applies to the interface, icon, cursor and
        // menu lists below.
        foreach (CustomAssetPack.TerrainTile tile in _pack.Tiles ?? new List<CustomAssetPack.TerrainTile>())
        {
            if (tile.Hd == null && tile.Pixels.Length == 32 * 32)
            {
                // When there is no provider or no bank, the tile is not compared and is upscaled.
                // Tile 5 needs a bank of at least 6×1024 = 6144 bytes and is compared with bytes
                // 5120 to 6143.
                byte[]? retailBank = TileBankProvider?.Invoke(tile.Set);
                if (retailBank != null && (tile.Tile + 1) * (32 * 32) <= retailBank.Length
                    && retailBank.AsSpan(tile.Tile * 1024, 1024).SequenceEqual(tile.Pixels))
                {
                    skipped++;
                    continue;
                }
                tile.Hd = AutoHdArt.ForTile(tile.Pixels, palette);
                tiles++;
            }
        }

        // When there is no HUD sheet, every eligible sidebar graphic is upscaled without a
        // comparison.
        TrsSheet? hud = HudBank();
        foreach (CustomAssetPack.InterfaceFrame gfx in _pack.Interface ?? new List<CustomAssetPack.InterfaceFrame>())
        {
            // Only the frame kinds accepted by TakesHd are considered. The pixel buffer must then
            // match the fixed size for that frame kind.
            if (gfx.Hd == null && CustomAssetPack.InterfaceFrame.TakesHd(gfx.Frame))
            {
                (int w, int h) = CustomAssetPack.InterfaceFrame.Sizes[gfx.Frame];
                if (gfx.Pixels.Length == w * h)
                {
                    // The sheet member is tribe*FramesPerTribe + frame, offset by one, just as the
                    // icon and menu lookups add one.
                    int sprite = gfx.Tribe * CustomAssetPack.InterfaceFrame.FramesPerTribe + gfx.Frame + 1;
                    if (hud != null && sprite < hud.Sprites.Count
                        && hud.GetIndexedPixels(sprite).AsSpan().SequenceEqual(gfx.Pixels))
                    {
                        skipped++;
                        continue;
                    }
                    gfx.Hd = AutoHdArt.ForInterface(gfx.Pixels, w, h, palette, false, false);
                    sidebar++;
                }
            }
        }

        foreach (CustomAssetPack.InterfaceIcon icon in _pack.Icons ?? new List<CustomAssetPack.InterfaceIcon>())
        {
            if (icon.Hd == null && icon.Pixels.Length == icon.Width * icon.Height)
            {
                // Icons are compared with the _retail sheet at Sprite + 1, and only when that
                // member exists.
                if (icon.Sprite + 1 < _retail.Sprites.Count
                    && _retail.GetIndexedPixels(icon.Sprite + 1).AsSpan().SequenceEqual(icon.Pixels))
                {
                    skipped++;
                    continue;
                }
                icon.Hd = AutoHdArt.ForInterface(icon.Pixels, icon.Width, icon.Height, palette, true, false);
                icons++;
            }
        }

        byte[]? cursorRecords = CursorRecords();
        foreach (CustomAssetPack.SkinCursor cursor in _pack.Cursors ?? new List<CustomAssetPack.SkinCursor>())
        {
            // A cursor record is an 8-byte header followed by 32×32 = 1024 pixels, 1032 bytes in
            // all. Only the pixel part after the header is compared and upscaled.
            if (cursor.Hd == null && cursor.Record.Length == 32 * 32 + 8)
            {
                // The original cursor's pixels start at Index*RecordBytes + 8, and Index must be
                // below SkinCursor.Count.
                if (cursorRecords != null && cursor.Index < CustomAssetPack.SkinCursor.Count
                    && cursorRecords.AsSpan(cursor.Index * CustomAssetPack.SkinCursor.RecordBytes + 8, 1024).SequenceEqual(cursor.Record.AsSpan(8)))
                {
                    skipped++;
                    continue;
                }
                cursor.Hd = AutoHdArt.ForInterface(cursor.Record.AsSpan(8).ToArray(), 32, 32, palette, false, true);
                cursors++;
            }
        }

        int menus = 0;
        TrsSheet? menuBank = MenuBank();
        foreach (CustomAssetPack.SkinMenu menu in _pack.Menus ?? new List<CustomAssetPack.SkinMenu>())
        {
            if (menu.Hd == null && menu.Width > 0 && menu.Height > 0 && menu.Pixels.Length == menu.Width * menu.Height)
            {
                // Menu pictures are compared with menu bank member Member + 1.
                if (menuBank != null && menu.Member + 1 < menuBank.Sprites.Count
                    && menuBank.GetIndexedPixels(menu.Member + 1).AsSpan().SequenceEqual(menu.Pixels))
                {
                    skipped++;
                    continue;
                }
                menu.Hd = AutoHdArt.ForInterface(menu.Pixels, menu.Width, menu.Height, palette, false, true);
                menus++;
            }
        }

        // LastUpscale is set even when nothing was made, so the summary can still report the
        // skipped count.
        LastUpscale = new AssetPackStudio.UpscaleCounts(frames, tiles, sidebar, icons, cursors, skipped, menus);
        int total = LastUpscale.Total;
        // When nothing was made, the version, the change flag and the views are left as they are.
        if (total == 0)
        {
            return 0;
        }
        // The version depends on what the whole pack holds, not only on this run. Any tile with
        // HD, or any cursor or menu entry, gives at least 10; otherwise interface or icon entries
        // give 9; otherwise 8. For example, a pack with only frames and icons gets 9.
        if ((_pack.Tiles?.Any(t => t.Hd != null) == true) || _pack.Cursors?.Count > 0 || _pack.Menus?.Count > 0)
        {
            _pack.Version = Math.Max(_pack.Version, 10);
        }
        else if (_pack.Interface?.Count > 0 || _pack.Icons?.Count > 0)
        {
            _pack.Version = Math.Max(_pack.Version, 9);
        }
        else
        {
            _pack.Version = Math.Max(_pack.Version, 8);
        }
        Changed();
        ShowFrame(true);
        // An open tile view or interface view is refreshed so that it shows the new HD artwork; an
        // index of -1 means none is open.
        if (_tileSelected >= 0)
        {
            RefreshTileChoice(_tileSelected);
        }
        if (_uiSelected >= 0)
        {
            BindInterface();
        }
        return total;
    }

    /// <summary>True when the frame has the size, placement and pixels of the original sprite at its pose.</summary>
    private bool IdenticalRetailFrame(CustomAssetPack.Definition asset, CustomAssetPack.Frame f)
    {
        // Spell animation templates and invalid slots never count as identical, so their frames
        // always get HD artwork.
        if (SpellAnimationCatalog.IsTemplate(asset.Template)
            || !CustomAssetPack.ValidSlot(asset.Template, f.Slot))
        {
            return false;
        }
        // A member of zero or less, or one beyond the retail sheet, means there is no original
        // sprite to match.
        int member = CustomAssetPack.SpriteIndex(asset.Template, f.Slot);
        if (member <= 0 || member >= _retail.Sprites.Count)
        {
            return false;
        }
        TrsSheet.Sprite orig = _retail.Sprites[member];
        // Width, height, origin and every pixel index must all match; a one-pixel shift in
        // placement is enough to treat the frame as custom.
        return orig.Width == f.Width && orig.Height == f.Height
            && orig.Ox == f.X && orig.Oy == f.Y
            && _retail.GetIndexedPixels(member).AsSpan().SequenceEqual(f.Pixels);
    }

    /// <summary>Removes the HD artwork from the selected frame (its Classic pixels remain).</summary>
    private void RemoveHdArtwork()
    {
        // The draft is committed first so that this removal is the only change recorded
        // afterwards. The commit replaces the frame object, so the frame is read after it.
        CommitArtworkDraft();
        CustomAssetPack.Frame? frame = OwnedShownFrame();
        // Without HD artwork there is nothing to remove, and Changed is not called.
        if (frame == null || frame.Hd == null)
        {
            return;
        }
        frame.Hd = null;
        Changed();
        ShowFrame(true);
        _status.Text = "HD artwork removed from this frame. The HD view now shows its Classic pixels.";
    }

    // --- Undo and redo --------------------------------------------------

    /// <summary>The folder for asset pack recovery drafts.</summary>
    private static string AssetRecoveryDirectory =>
        Path.Combine(StudioFolders.SettingsFolder, "Recovery", "AssetDrafts");

    /// <summary>All editable fields, for undo and recovery snapshots.</summary>
    private TextBox[] DraftTextFields() =>
        new[]
        {
            _packName, _author, _description, _name, _cost, _producedCost, _carriedFood,
            _pivotX, _pivotY, _flipX, _flipY, _animationTicks, _ambientInterval,
        }
        .Concat(_stats)
        .Concat(JurassicWar.Core.Maps.Fix166Assets.TierCopy
            ? _tierCosts.Concat(_producedTierCosts)
            : Enumerable.Empty<TextBox>())
        .ToArray();

    private AssetPackDraft CaptureAssetDraft()
    {
        // Text fields are stored as text0, text1 and so on, in their order in DraftTextFields.
        // Changing that order, or the TierCopy setting that adds the tier boxes, changes which key
        // maps to which box.
        Dictionary<string, string> fields = new();
        TextBox[] fieldSources = DraftTextFields();
        for (int i = 0; i < fieldSources.Length; i++)
        {
            fields[$"text{i}"] = fieldSources[i].Text;
        }
        fields["replace"] = _replace.IsChecked == true ? "True" : "False";
        fields["passive"] = _passive.IsChecked == true ? "True" : "False";
        // The product is stored as its Guid string, or as an empty string when nothing with an Id
        // is selected.
        fields["produces"] = (_produces.SelectedItem as ProductChoice)?.Id is Guid id ? id.ToString() : "";
        fields["offsets"] = _artworkOffsetsDirty.ToString();
        fields["timing"] = _artworkTimingDirty.ToString();
        fields["alignLoop"] = _alignLoop.IsChecked == true ? "True" : "False";
        fields["previewTicks"] = _previewTicks.ToString();
        fields["poseGroup"] = _poseGroup.SelectedIndex.ToString();
        fields["soundResource"] = SoundAction?.Resource.ToString() ?? "";
        fields["soundAction"] = SoundAction?.Action ?? "";
        fields["soundForAsset"] = _soundForAsset.IsChecked == true ? "True" : "False";
        // The sourceHash key is left out entirely when there is no hash, instead of being stored
        // empty.
        if (_assetSourceHash != null)
        {
            fields["sourceHash"] = _assetSourceHash;
        }
        fields["soundSearch"] = _soundSearch.Text;
        fields["allSoundSlots"] = _allSoundSlots.IsChecked == true ? "True" : "False";
        fields["ambientPending"] = _ambienceDraftPending.ToString();
        fields["ambientAsset"] = _ambienceDraftSound?.Asset?.ToString() ?? "";
        fields["ambientResource"] = _ambienceDraftSound?.Resource.ToString() ?? "";
        // Invariant culture keeps the decimal separator the same whatever the user's locale.
        fields["ambientVolume"] = _ambientVolume.Value.ToString(CultureInfo.InvariantCulture);
        // Each matchup row stores its two values under keys built from its Id.
        foreach (MatchupRow row in _matchupRows)
        {
            fields[$"dealt{row.Id}"] = row.Dealt;
            fields[$"received{row.Id}"] = row.Received;
        }
        // The lean charge is only recorded when Pack166 is on and the pack has a value for it.
        if (Fix166Assets.Pack166
            && _pack.LeanHdCharge is { } leanCharge)
        {
            fields["leanCharge"] = leanCharge.ToString();
        }
        return new AssetPackDraft
        {
            Pack = AssetPackDraft.Snapshot(_pack),
            SourcePath = _path,
            ProtectedSource = _protectedSource,
            SelectedAsset = Selected?.Id,
            SelectedPose = SelectedSlot,
            Fields = fields,
            SoundsOnly = _soundsOnly,
        };
    }

    /// <summary>
    /// Any undo or redo entries from earlier are dropped, and the current state becomes the base
    /// that the next change is recorded against.
    /// </summary>
    private void InitializeAssetHistory()
    {
        if (!_dirty)
        {
            // With no unsaved changes, this window's recovery draft is no longer needed.
            RetireOwnAssetRecovery();
        }
        _assetUndo.Clear();
        _assetRedo.Clear();
        _historyPending = false;
        _assetHistoryCurrent = CaptureAssetDraft();
    }

    private void QueueAssetHistory()
    {
        // Changes made while restoring history or while binding controls are not recorded. A
        // capture that is already queued covers any further changes.
        if (_historyRestoring || _binding || _historyPending)
        {
            return;
        }
        // Text changes fire per keystroke. Coalesce the burst into one history entry
        // captured at background priority, so one change is undone in one step.
        _historyPending = true;
        Dispatcher.BeginInvoke(FlushAssetHistory, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void FlushAssetHistory()
    {
        // The state is checked again because the window may have closed, or a restore may have
        // started, before the dispatcher ran this.
        if (!_historyPending || _historyRestoring || _assetClosed)
        {
            return;
        }
        _historyPending = false;
        AssetPackDraft latest = CaptureAssetDraft();
        // The previous snapshot moves onto the undo stack and the new one becomes current. Redo is
        // cleared because a new change ends the redo path, and the stack is then trimmed to its
        // limit.
        if (_assetHistoryCurrent != null)
        {
            _assetUndo.Add(_assetHistoryCurrent);
        }
        _assetHistoryCurrent = latest;
        _assetRedo.Clear();
        TrimAssetHistory();
    }
}
