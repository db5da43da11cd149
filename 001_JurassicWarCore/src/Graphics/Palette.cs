namespace JurassicWar.Core.Graphics;

/// <summary>An RGBA colour.</summary>
public readonly struct Rgba32
{
    public readonly byte R, G, B, A;
    public Rgba32(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
}

/// <summary>
/// The 256-colour master palette.
///
/// <para>RGB palette banks may hold 6-bit VGA components (0..63); a bank whose components
/// all fit in that range is scaled by 4 on loading.</para>
/// </summary>
public sealed class PwarPalette
{
    /// <summary>256 colours, <c>(R, G, B, A)</c>.</summary>
    public Rgba32[] Colors { get; }

    public PwarPalette(Rgba32[] colors)
    {
        // Colors refers to the caller's array, so later edits to that array show up here.
        Colors = colors ?? throw new ArgumentNullException(nameof(colors));
        if (colors.Length != 256) throw new ArgumentException("Palette must have 256 colors");
    }

    /// <summary>
    /// Parses the first bank of a palette resource: 768-byte RGB banks or 1024-byte RGBA
    /// banks.  Auto-detects whether all RGB components are 6-bit.
    /// </summary>
    public static PwarPalette FromMainPal(byte[] data) => FromMainPalBank(data, 0);

    /// <summary>
    /// Parses one 256-entry bank of a <c>MAIN.PAL</c>/<c>CALL.PAL</c> resource.
    /// </summary>
    /// <remarks>
    /// A bank index outside the resource falls back to the first bank.  In RGBA banks an
    /// alpha of 0 is read as fully opaque.
    /// </remarks>
    public static PwarPalette FromMainPalBank(byte[] data, int bankIndex)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));

        // RGB is tried first, so a length divisible by both 768 and 1024, such as 3072, is read as
        // four RGB banks.
        if (data.Length % 768 == 0)
        {
            int banks = data.Length / 768;
            if (bankIndex < 0 || bankIndex >= banks) bankIndex = 0;
            int off = bankIndex * 768;
            var result = new Rgba32[256];
            bool allSmall = true;
            // Only the chosen bank is tested. Any bank with every value at most 63 is scaled,
            // whichever format it came from.
            for (int i = 0; i < 768; i++)
                if (data[off + i] > 63) { allSmall = false; break; }

            for (int i = 0; i < 256; i++)
            {
                int o = off + i * 3;
                byte r = data[o], g = data[o + 1], b = data[o + 2];
                // Six-bit values become 0..252, e.g. 63 becomes 252.
                if (allSmall) { r = (byte)(r * 4); g = (byte)(g * 4); b = (byte)(b * 4); }
                result[i] = new Rgba32(r, g, b, 255);
            }
            return new PwarPalette(result);
        }

        if (data.Length % 1024 == 0)
        {
            int banks = data.Length / 1024;
            if (bankIndex < 0 || bankIndex >= banks) bankIndex = 0;
            int off = bankIndex * 1024;
            var result = new Rgba32[256];
            for (int i = 0; i < 256; i++)
            {
                int o = off + i * 4;
                byte r = data[o], g = data[o + 1], b = data[o + 2], a = data[o + 3];
                // An alpha of 0 becomes 255, so a bank whose fourth bytes are all zero loads as
                // fully opaque.
                if (a == 0) a = 255;
                result[i] = new Rgba32(r, g, b, a);
            }
            return new PwarPalette(result);
        }

        throw new ArgumentException($"Unexpected MAIN.PAL size: {data.Length}");
    }

    /// <summary>Converts 8-bit indexed pixels into BGRA32, four bytes per pixel.</summary>
    public void ToBgra(ReadOnlySpan<byte> indexed, Span<byte> output)
    {
        // Four output bytes per index are required; extra space after that is left untouched.
        if (output.Length < indexed.Length * 4)
            throw new ArgumentException("Pixel buffer is too small.");
        for (int i = 0; i < indexed.Length; i++)
        {
            Rgba32 c = Colors[indexed[i]];
            int o = i * 4;
            // BGRA order: blue comes first in memory.
            output[o] = c.B; output[o + 1] = c.G; output[o + 2] = c.R; output[o + 3] = c.A;
        }
    }

    /// <summary>Converts 8-bit indexed pixels into RGBA32, four bytes per pixel.</summary>
    public void ToRgba(ReadOnlySpan<byte> indexed, Span<byte> rgbaOut)
    {
        for (int i = 0; i < indexed.Length; i++)
        {
            Rgba32 c = Colors[indexed[i]];
            int o = i * 4;
            rgbaOut[o] = c.R; rgbaOut[o + 1] = c.G; rgbaOut[o + 2] = c.B; rgbaOut[o + 3] = c.A;
        }
    }
}
