using System.Runtime.CompilerServices;

namespace JurassicWar.Core.Graphics;

/// <summary>
/// Recolours tribe artwork.  Builds a lookup table for the indexed artwork and repaints the HD 24-bit artwork
/// through the same rule, with a cache of already repainted colours.  Two modes are supported: mapping a source
/// palette ramp onto a target ramp at the same luminance step, and shifting hue, saturation and brightness.
/// </summary>
public sealed class TribeRecolour
{
    private readonly Rgba32[] _palette;
    private readonly RecolourOptions _options;
    private readonly PaletteMatcher _matcher;

    /// <summary>
    /// A pixel is kept as shadow only when alpha is below 180 and red, green and blue are each
    /// below 40.
    /// </summary>
    public const int ShadowAlpha = 180, ShadowDark = 40;
    /// <summary>
    /// Off-ramp colours within 24 of the source ramp move fully, fading to no change at 48; colours
    /// farther out stay as they are.
    /// </summary>
    public const double RampReach = 48;

    /// <summary>Whether a palette entry is left alone by the colour shift: entries 0, 1 and 192–195.</summary>
    public static bool Protected(int index) => index is 0 or 1 or >= 192 and <= 195;

    /// <summary>Indexes from <paramref name="from"/> to <paramref name="to"/>, inclusive, in either direction.</summary>
    public static int[] Run(int from, int to)
    {
        // Run(250, 300) gives 250 to 255; Run(5, 2) gives 5, 4, 3, 2.
        from = Math.Clamp(from, 0, 255);
        to = Math.Clamp(to, 0, 255);
        int n = Math.Abs(to - from) + 1;
        int step = to >= from ? 1 : -1;
        var run = new int[n];
        for (int i = 0; i < n; i++) run[i] = from + i * step;
        return run;
    }

    /// <param name="palette">The tribe's 256 colours.</param>
    public TribeRecolour(Rgba32[] palette, RecolourOptions options)
    {
        if (palette is null || palette.Length != 256) throw new ArgumentException("A 256-colour palette is required.", nameof(palette));
        var problem = options.Problem();
        if (problem is not null) throw new ArgumentException(problem, nameof(options));
        // Works on a copy, so the caller replacing entries afterwards changes neither the table
        // nor the matcher.
        _palette = (Rgba32[])palette.Clone();
        _options = options;
        _matcher = new PaletteMatcher(_palette, TeamColourMode.None, false);
        for (int i = 0; i < 256; i++) _lut[i] = (byte)i;

        if (options.Mode == RecolourMode.HueShift)
        {
            if (IsIdentity) return;
            for (int i = 2; i < 256; i++)
            {
                if (Protected(i)) continue;
                var c = _palette[i];
                int m = Shift(c.R, c.G, c.B);
                byte r = (byte)(m >> 16), g = (byte)(m >> 8), b = (byte)m;
                _lut[i] = r == c.R && g == c.G && b == c.B ? (byte)i : _matcher.Match(r, g, b);
            }
            return;
        }

        _source = options.SourceRamp;
        _target = options.TargetRamp;
        int n = _source.Length, m2 = _target.Length;
        _sourceLuma = new double[n];
        for (int i = 0; i < n; i++)
        {
            _inSource[_source[i]] = true;
            var c = _palette[_source[i]];
            _sourceLuma[i] = Luma(c.R, c.G, c.B);
            // A repeated source index takes the target of its last step.
            _lut[_source[i]] = (byte)_target[TargetIndex(i, n, m2)];
        }
    }

    /// <summary>The rule this recolour applies.</summary>
    public RecolourOptions Options => _options;

    /// <summary>256 indexed colours: the pixel unchanged, or its target.</summary>
    private readonly byte[] _lut = new byte[256];

    public ReadOnlySpan<byte> Lut => _lut;

    /// <summary>Whether the rule leaves every colour unchanged.</summary>
    public bool IsIdentity => _options.Mode == RecolourMode.HueShift
        ? _options is { Hue: 0, Saturation: 0, Brightness: 0 }
        : _options.SourceFrom == _options.TargetFrom && _options.SourceTo == _options.TargetTo;

    private readonly int[] _source = [], _target = [];
    private readonly bool[] _inSource = new bool[256];
    private readonly double[] _sourceLuma = [];
    private readonly Dictionary<int, int> _hdCache = new();

    /// <summary>Where ramp step <paramref name="i"/> of <paramref name="n"/> lands among <paramref name="m"/> target steps.</summary>
    public static int TargetIndex(int i, int n, int m) => n <= 1 ? (m - 1) / 2 : (int)((2L * i * (m - 1) + (n - 1)) / (2L * (n - 1)));

    /// <summary>The indexed artwork with the lookup table applied.</summary>
    public byte[] Classic(byte[] pixels)
    {
        var result = new byte[pixels.Length];
        for (int i = 0; i < pixels.Length; i++) result[i] = _lut[pixels[i]];
        return result;
    }

    /// <summary>
    /// Whether an HD pixel keeps its colour: it is transparent, marked in the trailing plane, or a dark
    /// translucent shadow.
    /// </summary>
    public static bool KeepsColour(ReadOnlySpan<byte> data, int samples, int i)
    {
        int offset = i * 4;
        byte alpha = data[offset + 3];
        // After the samples RGBA quads come two bytes per pixel, and the first of pixel i's pair
        // is the mark. With 100 samples, pixel 7's mark is byte 414.
        if (alpha == 0 || data[samples * 4 + i * 2] != 0) return true;
        return alpha < ShadowAlpha && data[offset] < ShadowDark && data[offset + 1] < ShadowDark &&
            data[offset + 2] < ShadowDark;
    }

    /// <summary>An HD artwork family recoloured through <see cref="KeepsColour"/> and cached by RGB.</summary>
    public byte[] Hd(byte[] data, int samples)
    {
        if (data.Length != samples * 6) throw new ArgumentException("HD artwork data has the wrong length.", nameof(data));
        // Alpha and the trailing plane are copied unchanged. An identity rule still returns a
        // copy, never the input.
        var result = (byte[])data.Clone();
        if (IsIdentity) return result;
        for (int i = 0; i < samples; i++)
        {
            if (KeepsColour(data, samples, i)) continue;
            int offset = i * 4;
            // Alpha is not part of the key, since the new colour does not depend on it.
            int key = data[offset] << 16 | data[offset + 1] << 8 | data[offset + 2];
            if (!_hdCache.TryGetValue(key, out int colour))
            {
                colour = _options.Mode == RecolourMode.HueShift ? Shift(data[offset], data[offset + 1], data[offset + 2]) :
                    RampColour(data[offset], data[offset + 1], data[offset + 2]);
                // Past 1,048,576 entries the cache stops growing, and further colours are computed
                // each time.
                if (_hdCache.Count < 1 << 20) _hdCache[key] = colour;
            }
            result[offset] = (byte)(colour >> 16); result[offset + 1] = (byte)(colour >> 8); result[offset + 2] = (byte)colour;
        }
        return result;
    }

    private static double Luma(int r, int g, int b) => 0.299 * r + 0.587 * g + 0.114 * b;

    /// <summary>How far a colour sits from the source ramp — the least RGB distance to any segment between neighbouring ramp colours.</summary>
    public double SourceRampDistance(byte r, byte g, byte b)
    {
        // With no source colours nothing is marked either, so RampColour leaves every pixel as it
        // is.
        if (_source.Length == 0) return double.MaxValue;
        double best = double.MaxValue;
        for (int i = 0; i < _source.Length; i++)
        {
            var a = _palette[_source[i]];
            // The last colour pairs with itself. That zero-length segment gives t = 0, which is
            // the plain distance to that colour.
            var c = _palette[_source[Math.Min(i + 1, _source.Length - 1)]];
            double dr = c.R - a.R, dg = c.G - a.G, db = c.B - a.B;
            double length2 = dr * dr + dg * dg + db * db;
            double t = length2 <= 0 ? 0 : Math.Clamp(((r - a.R) * dr + (g - a.G) * dg + (b - a.B) * db) / length2, 0, 1);
            double distance = Math.Sqrt(Math.Pow(r - (a.R + t * dr), 2) + Math.Pow(g - (a.G + t * dg), 2) +
                Math.Pow(b - (a.B + t * db), 2));
            best = Math.Min(best, distance);
        }
        return best;
    }

    private int RampColour(byte r, byte g, byte b)
    {
        int n = _source.Length, m = _target.Length;
        // A pixel whose nearest palette entry is on the ramp moves fully, however far it sits from
        // the ramp's segments.
        bool ramp = _inSource[_matcher.Match(r, g, b)];
        double distance = SourceRampDistance(r, g, b);
        if (!ramp && distance > RampReach) return r << 16 | g << 8 | b;
        // A distance of 36 gives (48 - 36) / 24 = 0.5.
        double weight = ramp || distance <= RampReach / 2 ? 1 : (RampReach - distance) / (RampReach / 2);
        double luma = Luma(r, g, b);
        // the first source run the pixel sits within, between its colours in luminance; else the nearest colour's run
        double position = -1;
        // Luminance need not rise along the ramp, so the first run that spans the pixel wins. One
        // source colour gives no run, so position falls back to 0.
        for (int i = 0; i + 1 < n && position < 0; i++)
        {
            double a = _sourceLuma[i], c = _sourceLuma[i + 1];
            if (luma >= Math.Min(a, c) && luma <= Math.Max(a, c)) position = i + (c == a ? 0 : (luma - a) / (c - a));
        }
        if (position < 0)
        {
            int k = 0;
            for (int i = 1; i < n; i++) if (Math.Abs(luma - _sourceLuma[i]) < Math.Abs(luma - _sourceLuma[k])) k = i;
            position = k;
        }
        // and the target run at that position
        double tposition = n <= 1 ? (m - 1) / 2.0 : position * (m - 1) / (n - 1);
        int low = Math.Clamp((int)Math.Floor(tposition), 0, m - 1), high = Math.Min(low + 1, m - 1);
        double t = tposition - low;
        int Mix(byte x, byte y) => (int)Math.Round(x + (y - x) * t, MidpointRounding.AwayFromZero);
        var a2 = _palette[_target[low]];
        var b2 = _palette[_target[high]];
        int key = t <= 0 ? a2.R << 16 | a2.G << 8 | a2.B : Mix(a2.R, b2.R) << 16 | Mix(a2.G, b2.G) << 8 | Mix(a2.B, b2.B);
        if (weight >= 1) return key;
        int Blend(int from, int to) => (int)Math.Round(from + (to - from) * weight, MidpointRounding.AwayFromZero);
        return Blend(r, key >> 16 & 255) << 16 | Blend(g, key >> 8 & 255) << 8 | Blend(b, key & 255);
    }

    private int Shift(byte r, byte g, byte b)
    {
        if (IsIdentity) return r << 16 | g << 8 | b;
        double rr = r / 255.0, gg = g / 255.0, bb = b / 255.0;
        double max = Math.Max(rr, Math.Max(gg, bb)), min = Math.Min(rr, Math.Min(gg, bb)), delta = max - min;
        double hue = 0;
        if (delta > 0)
        {
            // % keeps the sign, so red 255, green 0, blue 128 gives about -30 here.
            if (max == rr) hue = 60 * (((gg - bb) / delta) % 6);
            else if (max == gg) hue = 60 * (((bb - rr) / delta) + 2);
            else hue = 60 * (((rr - gg) / delta) + 4);
        }
        double saturation = max <= 0 ? 0 : delta / max, value = max;
        // Wraps into [0, 360): hue 10 shifted by -400 gives -390 % 360 = -30, then 330.
        hue = ((hue + _options.Hue) % 360 + 360) % 360;
        // A percentage of the current value: +100 doubles it and -100 gives zero, with the result
        // clamped to 0..1.
        saturation = Math.Clamp(saturation * (1 + _options.Saturation / 100d), 0, 1);
        value = Math.Clamp(value * (1 + _options.Brightness / 100d), 0, 1);
        double chroma = value * saturation, secondary = chroma * (1 - Math.Abs(((hue / 60) % 2) - 1)), offset = value - chroma;
        var (tr, tg, tb) = hue switch
        {
            < 60 => (chroma, secondary, 0d), < 120 => (secondary, chroma, 0d), < 180 => (0d, chroma, secondary),
            < 240 => (0d, secondary, chroma), < 300 => (secondary, 0d, chroma), _ => (chroma, 0d, secondary)
        };
        int To(double value) => (int)Math.Clamp(Math.Round((value + offset) * 255, MidpointRounding.AwayFromZero), 0, 255);
        return To(tr) << 16 | To(tg) << 8 | To(tb);
    }
}
