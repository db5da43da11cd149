/*
 * Decodes a TRS sprite archive into TrsSprite objects that hold copied index pixels, placement
 * offsets and a BGRA bitmap built with a caller-supplied palette. Load reads the file and passes
 * the bytes to LoadFromBytes. LoadFromBytes walks the 16-byte directory from offset 32 and keeps
 * the whole input array on the returned TrsFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JurassicWar.Editor.Graphics
{
    /// <summary>
    /// Loader for TRS files (bitmap collections).
    /// TRS files contain multiple 8-bit indexed sprites.
    /// 
    /// File Format:
    /// - 32-byte header: "TRS\x1A" magic + metadata
    /// - Directory: [imageCount × 16-byte entries] with (pixelOffset, width, height, xOffset, yOffset)
    /// - Pixel data: 8-bit indexed color bytes concatenated in directory order
    /// </summary>
    public sealed class TrsSprite
    {
        public int Width;
        public int Height;
        /// <summary>Sprite anchor offset X (placement hot-spot, not pixel content bounds).</summary>
        public int LeftOffset;
        /// <summary>Sprite anchor offset Y (placement hot-spot, not pixel content bounds).</summary>
        public int TopOffset;
        /// <summary>
        /// Absolute position in the file: pixel data start plus the directory entry's offset.
        /// </summary>
        public int PixelOffset;
        /// <summary>
        /// Null for sprites whose width or height is zero.
        /// </summary>
        public BitmapSource? Bitmap;
        /// <summary>
        /// Row-major palette indices, Width × Height bytes.
        /// </summary>
        public byte[] Pixels = Array.Empty<byte>();
    }

    public sealed class TrsFile
    {
        public readonly List<TrsSprite> Sprites = new();
        /// <summary>
        /// The array passed to LoadFromBytes, stored by reference.
        /// </summary>
        public byte[] RawFileData = Array.Empty<byte>();
        /// <summary>Absolute file offset where pixel bytes begin.</summary>
        public int PixelDataStart;

        public TrsSprite this[int index] => Sprites[index];
        public int Count => Sprites.Count;
    }

    public static class TrsLoader
    {
        public static TrsFile Load(string path, System.Windows.Media.Color[] palette)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("TRS file not found", path);

            var data = File.ReadAllBytes(path);
            return LoadFromBytes(data, palette);
        }

        public static TrsFile LoadFromBytes(byte[] data, System.Windows.Media.Color[] palette)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (palette == null) throw new ArgumentNullException(nameof(palette));

            if (data[0] != (byte)'T' || data[1] != (byte)'R' || data[2] != (byte)'S' || data[3] != 0x1A)
                throw new InvalidDataException("Invalid TRS header");

            uint imageCount = BitConverter.ToUInt32(data, 4);
            uint imageCount2 = BitConverter.ToUInt32(data, 8);
            int pixelDataStart = BitConverter.ToInt32(data, 12);
            int dirStart = 32;

            var trs = new TrsFile { RawFileData = data, PixelDataStart = pixelDataStart };

            // After this test imageCount always equals the count at offset 8. For example, counts
            // 0 and 716, or 700 and 716, both give 716.
            if (imageCount == 0 || imageCount2 != imageCount)
                imageCount = imageCount2;

            for (int i = 0; i < imageCount; i++)
            {
                uint pixelOffset = BitConverter.ToUInt32(data, dirStart);
                ushort width = BitConverter.ToUInt16(data, dirStart + 4);
                ushort height = BitConverter.ToUInt16(data, dirStart + 6);
                short xOff = BitConverter.ToInt16(data, dirStart + 8);
                short yOff = BitConverter.ToInt16(data, dirStart + 10);

                int pixBase = (int)(pixelDataStart + pixelOffset);

                var sprite = new TrsSprite
                {
                    Width = width,
                    Height = height,
                    LeftOffset = xOff,
                    TopOffset = yOff,
                    PixelOffset = pixBase
                };

                int pixelCount = width * height;
                sprite.Pixels = new byte[pixelCount];
                // Array.Copy throws ArgumentException if the sprite's bytes run past the end of
                // data.
                Array.Copy(data, pixBase, sprite.Pixels, 0, pixelCount);

                // Empty sprites are still added, so list index always matches directory position.
                sprite.Bitmap = pixelCount > 0 ? BuildBitmap(sprite, palette) : null;

                trs.Sprites.Add(sprite);
                dirStart += 16;
            }

            return trs;
        }

        /// <summary>
        /// Index 0 becomes fully transparent and every other index is opaque. The palette must have
        /// an entry for each index used, such as 256 entries when any byte value can occur.
        /// </summary>
        private static BitmapSource BuildBitmap(TrsSprite s, System.Windows.Media.Color[] palette)
        {
            int width = s.Width;
            int height = s.Height;
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];

            int srcIdx = 0;
            int dstIdx = 0;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte colorIdx = s.Pixels[srcIdx];
                    if (colorIdx == 0)
                    {
                        // Index 0 = Transparent
                        pixels[dstIdx] = 0;
                        pixels[dstIdx + 1] = 0;
                        pixels[dstIdx + 2] = 0;
                        pixels[dstIdx + 3] = 0;
                    }
                    else
                    {
                        var c = palette[colorIdx];
                        pixels[dstIdx] = c.B;
                        pixels[dstIdx + 1] = c.G;
                        pixels[dstIdx + 2] = c.R;
                        pixels[dstIdx + 3] = 255;
                    }

                    srcIdx++;
                    dstIdx += 4;
                }
            }

            return BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
        }
    }
}
