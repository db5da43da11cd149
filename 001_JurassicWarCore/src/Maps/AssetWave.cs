using System.Buffers.Binary;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// Sound payloads as the game reads them: raw unsigned 8-bit mono PCM at the sound's rate, or
/// (from the WAV build) a whole RIFF/WAVE file of 8- or 16-bit PCM, mono or stereo.
/// </summary>
public static class AssetWave
{
    /// <summary>The longest sound the game plays, in seconds.</summary>
    public const int MaximumSeconds = 30;
    // Room for the RIFF header and the chunks a converter adds before the data.
    private const int HeaderAllowance = 4096;

    /// <summary>Samples of a sound decoded for playback and editing: unsigned 8-bit mono.</summary>
    public sealed record Wave(byte[] Pcm, int Rate);

    /// <summary>The largest WAV payload: 30 seconds of 16-bit stereo at the rate, plus its header.</summary>
    public static int MaximumWaveSlice(int rate) => rate * 4 * MaximumSeconds + HeaderAllowance;

    public static bool IsWave(byte[] bytes) =>
        bytes is { Length: >= 12 } && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8);

    /// <summary>The format and data of a WAV file, or the reason it is not one the game plays.</summary>
    private static (int Channels, int Rate, int Bits, int Start, int Length, string Problem) Parse(byte[] bytes)
    {
        if (!IsWave(bytes)) return (0, 0, 0, 0, 0, "it is not a RIFF/WAVE file.");
        int channels = 0, rate = 0, bits = 0, format = 0;
        for (int at = 12; at + 8 <= bytes.Length;)
        {
            var id = bytes.AsSpan(at, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4));
            if (at + 8 + size > bytes.Length) return (0, 0, 0, 0, 0, "its chunks run past the end of the file.");
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 8));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 10));
                rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + 12));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at + 22));
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (format != 1 || channels is < 1 or > 2 || bits is not (8 or 16) || rate is < 1 or > 48000)
                    return (0, 0, 0, 0, 0, "the game plays 8- or 16-bit PCM WAV, mono or stereo, up to 48 kHz.");
                if (size > (long)rate * channels * bits / 8 * MaximumSeconds)
                    return (0, 0, 0, 0, 0, $"it is longer than {MaximumSeconds} seconds.");
                return (channels, rate, bits, at + 8, (int)size, null);
            }
            // Chunks are padded to an even size.
            at += 8 + (int)size + (int)(size & 1);
        }
        return (0, 0, 0, 0, 0, "it has no format or data chunk.");
    }

    /// <summary>Why a WAV payload cannot be played, or null.</summary>
    public static string Problem(byte[] bytes) => Parse(bytes).Problem;

    /// <summary>The sound as a WAV file: a WAV payload as it is, raw PCM wrapped in a header.</summary>
    public static byte[] Encode(CustomAssetPack.Sound sound)
    {
        if (sound.Format == CustomAssetPack.AudioFormat.LeeMcpContainer)
            throw new InvalidDataException("This sound is stored in the game's own container; it cannot be written as WAV.");
        return IsWave(sound.Samples) ? sound.Samples.ToArray() : TrwBank.WrapPcmToWav(sound.Samples, 1, (uint)sound.Rate, 8);
    }

    /// <summary>The sound as unsigned 8-bit mono PCM and its rate; null when it cannot be decoded here.</summary>
    public static Wave Playback(CustomAssetPack.Sound sound)
    {
        if (sound.Format == CustomAssetPack.AudioFormat.LeeMcpContainer) return null;
        if (!IsWave(sound.Samples)) return new Wave(sound.Samples, sound.Rate);
        var (channels, rate, bits, start, length, problem) = Parse(sound.Samples);
        if (problem != null) return null;
        int width = channels * bits / 8, frames = length / width;
        var pcm = new byte[frames];
        for (int i = 0; i < frames; i++)
        {
            int sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int at = start + i * width + c * bits / 8;
                // 16-bit samples are signed; 8-bit ones are unsigned around 128.
                sum += bits == 16 ? (BinaryPrimitives.ReadInt16LittleEndian(sound.Samples.AsSpan(at)) >> 8) + 128 : sound.Samples[at];
            }
            pcm[i] = (byte)(sum / channels);
        }
        return new Wave(pcm, rate);
    }
}
