namespace JurassicWar.Core.Maps;

/// <summary>
/// Converts a sound file of any common format into a pack sound with the ffmpeg the editor ships
/// in its MediaTools folder. Without that program the importer says so and converts nothing.
/// </summary>
public static class AssetAudioImporter
{
    /// <summary>The rate imported sounds are converted to.</summary>
    public const int Rate = 22050;

    public static string PortableDecoderPath => Path.Combine(AppContext.BaseDirectory, "MediaTools", "ffmpeg.exe");

    /// <summary>Cut a sound longer than the game plays instead of refusing it.</summary>
    public static bool TrimToLimit { get; set; } = true;

    /// <summary>Dither when a WAV's samples are reduced to 16 bits.</summary>
    public static bool DitherWav16 { get; set; } = true;

    /// <summary>
    /// Converts <paramref name="source"/> to mono at 22,050 Hz: a 16-bit WAV payload when the game
    /// takes WAV sounds, else raw 8-bit PCM.
    /// </summary>
    public static async Task<CustomAssetPack.Sound> ImportAsync(string source, int resource, CancellationToken token = default)
    {
        string ffmpeg = PortableDecoderPath;
        if (!File.Exists(ffmpeg))
            throw new IOException("The bundled audio converter (MediaTools\\ffmpeg.exe) is missing. Reinstall MapStudio.");
        if (!File.Exists(source)) throw new FileNotFoundException("The sound file was not found.", source);
        string output = Path.Combine(Path.GetTempPath(), "jw-sound-" + Guid.NewGuid().ToString("N") + ".wav");
        bool wav = Fix164.PackWav;
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-y", "-i", source, "-vn", "-ac", "1", "-ar", Rate.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        // One second past the limit shows a long sound for what it is when it is not trimmed.
        arguments.AddRange(["-t", (AssetWave.MaximumSeconds + (TrimToLimit ? 0 : 1)).ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        if (DitherWav16) arguments.AddRange(["-af", "aresample=dither_method=triangular"]);
        arguments.AddRange(["-c:a", wav ? "pcm_s16le" : "pcm_u8", "-f", "wav", output]);
        try
        {
            await CampaignVideoImporter.Run(ffmpeg, arguments, token, null, "audio converter", "sound");
            byte[] bytes = await File.ReadAllBytesAsync(output, token);
            if (AssetWave.Problem(bytes) is { } problem)
                throw new InvalidDataException("The sound could not be used: " + problem + (TrimToLimit ? "" : " Turn on trimming or shorten it."));
            var sound = new CustomAssetPack.Sound { Resource = resource, Name = Path.GetFileNameWithoutExtension(source), Rate = Rate, Samples = bytes };
            // Without WAV sounds the game reads the raw samples.
            if (!wav) sound.Samples = AssetWave.Playback(sound)!.Pcm;
            return sound;
        }
        finally { try { File.Delete(output); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    }
}
