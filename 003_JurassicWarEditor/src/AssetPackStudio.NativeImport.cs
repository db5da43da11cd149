/*
 * Imports a production icon in two steps: PrepareIcon does the cancellable reading and conversion
 * to a palette-indexed frame, and ApplyPreparedIcon checks that frame against an independent asset
 * and installs it.
 */
namespace JurassicWar.Editor;

using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;

public sealed partial class AssetPackStudio : Window
{
    private (CustomAssetPack.Frame Frame, string Format) PrepareIcon(string path, IndexedSpriteConverter converter, CancellationToken token)
    {
        AssetImageImporter.ImportResult imported = AssetImageImporter.ReadDetailed(path, token);
        // When both flags are set, a fresh converter over _palette with AutoHd off is used;
        // otherwise the caller's converter is used.
        IndexedSpriteConverter iconConverter = Fix166Assets.AssetBackground && converter.AutoHd
            ? new IndexedSpriteConverter(_palette) { AutoHd = false }
            : converter;
        CustomAssetPack.Frame frame = iconConverter.Convert(imported.Image, 0, false, 128, token);
        // Cleared in either case, so an icon never carries HD art.
        frame.Hd = null;
        return (frame, imported.Format);
    }

    private void ApplyPreparedIcon(CustomAssetPack.Definition asset, (CustomAssetPack.Frame Frame, string Format) prepared)
    {
        if (!asset.Independent) throw new InvalidDataException("Create an independent asset to customize its production icon.");
        ValidatePreparedIcon(prepared.Frame, asset);
        asset.Icon = prepared.Frame;
        // Raises the pack to at least version 6, never lowering it.
        _pack.Version = Math.Max(_pack.Version, 6);
        Changed();
        BindIcon();
        _status.Text = $"Production icon imported from {prepared.Format} at {prepared.Frame.Width} × {prepared.Frame.Height}, using the game palette.";
    }
}
