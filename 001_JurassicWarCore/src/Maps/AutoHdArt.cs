using JurassicWar.Core.Graphics;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The HD art the studio makes by itself from classic pixels: each picture magnified 4x with
/// <see cref="PixelArtUpscaler"/>, so that art left automatic can be made again when its pixels change.
/// </summary>
public static class AutoHdArt
{
    /// <summary>A frame's HD art: MMPX 4x over its indices, index 0 clear and 1 the half-transparent shadow; team colour from the frame.</summary>
    public static CustomAssetPack.HdArt ForFrame(CustomAssetPack.Frame frame, Rgba32[] palette) =>
        CustomAssetPack.HdArt.FromRgba(Colour(frame.Pixels, frame.Width, frame.Height, palette, true, true), frame);

    /// <summary>A terrain tile's HD art: an opaque texture magnified 4x, seamless where the tile is.</summary>
    public static CustomAssetPack.InterfaceHd ForTile(byte[] pixels, Rgba32[] palette)
    {
        const int side = CustomAssetPack.TerrainTile.Size;
        return CustomAssetPack.InterfaceHd.FromRgba(PixelArtUpscaler.TileTexture4x(Rgba(pixels, palette, false, false), side, side), side, side);
    }

    /// <summary>
    /// Interface art at 4x. Team colour follows the classic picture where asked; pictures drawn
    /// over the game (cursors and menus) keep index 0 see-through, as do team-coloured sprites.
    /// </summary>
    public static CustomAssetPack.InterfaceHd ForInterface(byte[] pixels, int width, int height, Rgba32[] palette, bool teamFromClassic, bool overlay) =>
        CustomAssetPack.InterfaceHd.FromRgba(Colour(pixels, width, height, palette, teamFromClassic || overlay, false), width, height,
            teamFromClassic ? pixels : null);

    /// <summary>True when HD data is exactly what the automatic art would be, so it may be made again.</summary>
    public static bool IsAutomatic(byte[] hd, byte[] automatic) => hd != null && automatic != null && hd.AsSpan().SequenceEqual(automatic);

    public static bool IsAutomaticTile(byte[] hd, byte[] pixels, Rgba32[] palette) => IsAutomatic(hd, ForTile(pixels, palette).Data);

    /// <summary>RGBA at classic size magnified 4x: textures smoothly (opaque), other art with MMPX.</summary>
    public static byte[] RgbaFromClassicSize(byte[] rgba, int width, int height, bool texture = false) =>
        texture ? PixelArtUpscaler.TileTexture4x(rgba, width, height) : PixelArtUpscaler.Rgba4x(rgba, width, height);

    // MMPX copies indices, never blends them, so the 4x picture is coloured afterwards.
    private static byte[] Colour(byte[] pixels, int width, int height, Rgba32[] palette, bool transparentZero, bool shadowOne) =>
        Rgba(PixelArtUpscaler.Indexed4x(pixels, width, height, palette, transparentZero, shadowOne), palette, transparentZero, shadowOne);

    private static byte[] Rgba(byte[] indices, Rgba32[] palette, bool transparentZero, bool shadowOne)
    {
        var rgba = new byte[indices.Length * 4];
        for (int i = 0; i < indices.Length; i++)
        {
            byte index = indices[i];
            if (transparentZero && index == 0) continue;
            Rgba32 c = palette[index];
            rgba[i * 4] = c.R; rgba[i * 4 + 1] = c.G; rgba[i * 4 + 2] = c.B;
            // The shadow index is drawn as black at the alpha Indexed4x ranks it by.
            if (shadowOne && index == 1) { rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = 0; rgba[i * 4 + 3] = 110; }
            else rgba[i * 4 + 3] = 255;
        }
        return rgba;
    }
}
