namespace JurassicWar.Editor;

/// <summary>
/// Edits of a pack sound's unsigned 8-bit mono PCM (what AssetWave.Playback gives): silence is 128.
/// Each returns a new array and leaves the input unchanged.
/// </summary>
internal static class AssetSoundTools
{
    /// <summary>Scales the sound so its loudest sample reaches <paramref name="percent"/> of full scale.</summary>
    internal static byte[] Normalise(byte[] pcm, int percent)
    {
        int peak = pcm.Length == 0 ? 0 : pcm.Max(s => Math.Abs(s - 128));
        // A silent sound has nothing to scale.
        if (peak == 0) return pcm.ToArray();
        double gain = 127.0 * Math.Clamp(percent, 1, 100) / 100 / peak;
        return pcm.Select(s => (byte)Math.Clamp((int)Math.Round(128 + (s - 128) * gain), 0, 255)).ToArray();
    }

    /// <summary>Drops the quiet start and end: samples within <paramref name="threshold"/> of silence.</summary>
    internal static byte[] TrimSilence(byte[] pcm, int threshold)
    {
        int first = Array.FindIndex(pcm, s => Math.Abs(s - 128) > threshold);
        // An all-quiet sound keeps one sample, so the slot still holds a sound.
        if (first < 0) return pcm.Length == 0 ? [] : [128];
        int last = Array.FindLastIndex(pcm, s => Math.Abs(s - 128) > threshold);
        return pcm[first..(last + 1)];
    }

    /// <summary>Ramps the start up from silence over <paramref name="inMs"/> and the end down over <paramref name="outMs"/>.</summary>
    internal static byte[] Fade(byte[] pcm, int rate, int inMs, int outMs)
    {
        var result = pcm.ToArray();
        int fadeIn = Math.Min(result.Length, (int)((long)Math.Max(0, inMs) * rate / 1000));
        int fadeOut = Math.Min(result.Length, (int)((long)Math.Max(0, outMs) * rate / 1000));
        for (int i = 0; i < fadeIn; i++)
            result[i] = (byte)Math.Round(128 + (result[i] - 128) * (double)i / fadeIn);
        for (int i = 0; i < fadeOut; i++)
        {
            int at = result.Length - 1 - i;
            result[at] = (byte)Math.Round(128 + (result[at] - 128) * (double)i / fadeOut);
        }
        return result;
    }
}
