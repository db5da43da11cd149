/*
 * Turns MAIN.PAL bytes into a 256-entry colour table and expands 8-bit palette indices into 32-bit
 * pixels. FromMainPalBank recognises two layouts by size: banks of 768 RGB bytes, scaled up when
 * they look like 6-bit VGA values, and banks of 1024 bytes whose fourth byte supplies alpha.
 * ToBgra and ToRgba look each index up in Colors and write four bytes per pixel in their channel
 * order.
 */
namespace JurassicWar.Core.Graphics;

/// <summary>
/// Alpha 255 means opaque; both palette layouts produce it by default.
/// </summary>
public readonly struct Rgba32
{
    public readonly byte R;
    public readonly byte G;
    public readonly byte B;
    public readonly byte A;
    public Rgba32(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
}

public sealed class PwarPalette
{
    public Rgba32[] Colors { get; }

    public PwarPalette(Rgba32[] colors)
    {
        Colors = colors ?? throw new ArgumentNullException(nameof(colors));
        // Exactly 256 entries means every byte index used by ToBgra and ToRgba is in range.
        if (colors.Length != 256) throw new ArgumentException("Palette must have 256 colors");
    }

    public static PwarPalette FromMainPal(byte[] data)
    {
        return FromMainPalBank(data, bankIndex: 0);
    }

    public static PwarPalette FromMainPalBank(byte[] data, int bankIndex)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        // Checked before the 1024-byte layout, so a length divisible by both, such as 3072, is
        // read as four 768-byte banks.
        if (data.Length % 768 == 0)
        {
            int maxBanks = data.Length / 768;
            // An out-of-range bank falls back to bank 0 instead of throwing.
            if (bankIndex < 0 || bankIndex >= maxBanks) bankIndex = 0;
            int offset = bankIndex * 768;
            var colors5 = new Rgba32[256];
            // If any byte of the chosen bank exceeds 63 the bank is read as full 8-bit; otherwise
            // every channel is multiplied by 4, so 63 becomes 252.
            bool is6BitVga = true;
            for (int i = 0; i < 768; i++)
            {
                if (data[offset + i] > 63)
                {
                    is6BitVga = false;
                    break;
                }
            }
            for (int i = 0; i < 256; i++)
            {
                int p = offset + i * 3;
                byte r = data[p];
                byte g = data[p + 1];
                byte b = data[p + 2];
                if (is6BitVga)
                {
                    r = (byte)(r * 4);
                    g = (byte)(g * 4);
                    b = (byte)(b * 4);
                }
                colors5[i] = new Rgba32(r, g, b, 255);
            }
            return new PwarPalette(colors5);
        }
        if (data.Length % 1024 == 0)
        {
            int maxBanks = data.Length / 1024;
            if (bankIndex < 0 || bankIndex >= maxBanks) bankIndex = 0;
            int offset = bankIndex * 1024;
            var colors = new Rgba32[256];
            for (int i = 0; i < 256; i++)
            {
                int p = offset + i * 4;
                // PWAR 4 MAIN.PAL entries are red,green,blue,flags.
                byte r = data[p];
                byte g = data[p + 1];
                byte b = data[p + 2];
                byte flags = data[p + 3];
                // A zero flags byte is read as fully opaque; any other value is used directly as
                // alpha.
                byte a = flags == 0 ? (byte)255 : flags;
                colors[i] = new Rgba32(r, g, b, a);
            }
            return new PwarPalette(colors);
        }
        throw new ArgumentException($"Unexpected MAIN.PAL size: {data.Length}");
    }

    public void ToBgra(ReadOnlySpan<byte> indexed, Span<byte> output)
    {
        // Each index produces four output bytes, so 10 indices need at least 40 bytes.
        if (output.Length < indexed.Length * 4) throw new ArgumentException("Pixel buffer is too small.");
        for (int i = 0; i < indexed.Length; i++)
        {
            var c = Colors[indexed[i]];
            int p = i * 4;
            output[p] = c.B;
            output[p + 1] = c.G;
            output[p + 2] = c.R;
            output[p + 3] = c.A;
        }
    }

    /// <summary>
    /// Same lookup as ToBgra but in R, G, B, A order; rgbaOut needs four bytes per index.
    /// </summary>
    public void ToRgba(ReadOnlySpan<byte> indexed, Span<byte> rgbaOut)
    {
        for (int i = 0; i < indexed.Length; i++)
        {
            var c = Colors[indexed[i]];
            int p = i * 4;
            rgbaOut[p] = c.R;
            rgbaOut[p + 1] = c.G;
            rgbaOut[p + 2] = c.B;
            rgbaOut[p + 3] = c.A;
        }
    }
}
