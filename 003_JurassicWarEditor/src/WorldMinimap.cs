/*
 * Renders a map overview bitmap at two pixels per background cell. TerrainColours averages each
 * 32×32 tile graphic to one colour, giving the per-tile-ID table that Create looks up.
 * TribeColours gives one colour per tribe slot, and Create stamps markers for qualifying objects
 * over the terrain in those colours. Colours are packed 0xAARRGGBB uints, which match Bgra32 byte
 * order on little-endian hardware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor
{
    internal static class WorldMinimap
    {
        /// <summary>
        /// tiles holds consecutive 1024-byte tiles of 32×32 palette indices; trailing bytes short
        /// of a full tile are ignored. It samples an 8×8 grid at offsets 2, 6, …, 30, so dividing
        /// each sum by 64 gives the mean. Example: 64 samples of R=200 sum to 12800, and 12800 / 64
        /// = 200.
        /// </summary>
        public static uint[] TerrainColours(PwarPalette palette, byte[] tiles)
        {
            var result = new uint[tiles.Length / 1024];
            for (var tile = 0; tile < result.Length; tile++)
            {
                var red = 0;
                var green = 0;
                var blue = 0;
                for (var y = 2; y < 32; y += 4)
                {
                    for (var x = 2; x < 32; x += 4)
                    {
                        var color = palette.Colors[tiles[tile * 1024 + y * 32 + x]];
                        red += color.R;
                        green += color.G;
                        blue += color.B;
                    }
                }

                result[tile] = 0xFF000000u | (uint)(red / 64) << 16
                    | (uint)(green / 64) << 8 | (uint)(blue / 64);
            }

            return result;
        }

        /// <summary>
        /// Eight tribe slots, each starting from a palette entry at 195 plus four times the slot.
        /// The first rules entry whose Slot matches and whose ColorRgb has a value replaces it
        /// through WorldRules.Shade(…, 3). When rules is null, every slot uses the palette.
        /// </summary>
        public static uint[] TribeColours(PwarPalette palette,
            IEnumerable<WorldRules.Tribe> rules = null)
        {
            var result = new uint[8];
            for (var tribe = 0; tribe < result.Length; tribe++)
            {
                var color = palette.Colors[195 + tribe * 4];
                var fallback = (uint)color.R << 16 | (uint)color.G << 8 | color.B;
                var custom = rules?.FirstOrDefault(t => t.Slot == tribe)
                    ?.ColorRgb;
                result[tribe] = 0xFF000000u | (custom.HasValue
                    ? WorldRules.Shade(custom.Value, 3) : fallback);
            }

            return result;
        }

        public static BitmapSource Create(PwarMap map, uint[] colours,
            PwarPalette palette, IEnumerable<WorldRules.Tribe> rules = null)
        {
            // Accepts 1–256 by 1–176 cells and throws before allocating anything larger.
            if (map.Width is < 1 or > 256 || map.Height is < 1 or > 176)
            {
                throw new ArgumentException("Invalid minimap dimensions.");
            }

            var width = map.Width * 2;
            var height = map.Height * 2;
            var pixels = new uint[width * height];
            for (var y = 0; y < map.Height; y++)
            {
                for (var x = 0; x < map.Width; x++)
                {
                    var raw = map.GetBg(x, y);
                    // The low 11 bits select the terrain colour, and IDs past the table's end get
                    // dark grey. If any higher bit is set, the colour is halved. Masking with
                    // 0xFEFEFE first clears each channel's low bit so the shift cannot bleed into
                    // the next channel: 0xFF818080 becomes 0xFF404040.
                    var id = raw & 2047;
                    var colour = id < colours.Length ? colours[id] : 0xFF242424u;
                    if (raw >> 11 != 0)
                    {
                        colour = 0xFF000000u | (colour & 0x00FEFEFEu) >> 1;
                    }

                    for (var py = 0; py < 2; py++)
                    {
                        for (var px = 0; px < 2; px++)
                        {
                            pixels[(y * 2 + py) * width + x * 2 + px] = colour;
                        }
                    }
                }
            }

            var owners = TribeColours(palette, rules);
            // Skips objects that fail any of these byte tests, unit IDs 14–25 and tribes of 8 or
            // above; the tribe test also keeps owners[tribe] in range.
            foreach (var i in MapStartLocations.Active(map))
            {
                var unit = map.OB[i];
                var tribe = map.OB[i + 2];
                if (map.OB[i + 10] == 0 || (map.OB[i + 87] & 1) != 0
                    || (map.OB[i + 39] & 0xF0) == 0x60
                    || unit is >= 14 and <= 25 || tribe >= 8)
                {
                    continue;
                }

                var position = MapStartLocations.Position(map, i);
                // Unit IDs of 26 and above get a 5×5 square centred on the cell's top-left pixel;
                // all others get one pixel. Pixels outside the bitmap are clipped, so a 5×5 marker
                // at (0,0) draws only 3×3.
                var radius = unit >= 26 ? 2 : 0;
                for (var y = -radius; y <= radius; y++)
                {
                    for (var x = -radius; x <= radius; x++)
                    {
                        var mx = position.X * 2 + x;
                        var my = position.Y * 2 + y;
                        if (mx >= 0 && my >= 0 && mx < width && my < height)
                        {
                            pixels[my * width + mx] = owners[tribe];
                        }
                    }
                }
            }

            // The stride is four bytes per pixel. Freeze makes the bitmap immutable so it can be
            // shared across threads.
            var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                null, pixels, width * 4);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
