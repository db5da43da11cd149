/*
 * Converts a chosen video into campaign films using the bundled ffmpeg. A probe run reads from
 * stderr whether the file has a video stream and how long it is. One encode then writes a 1280x720
 * file, and a second optional encode writes the low-resolution classic file. Each output is
 * renamed to its lower-case SHA-256 hex, so identical content shares one name. Progress comes from
 * ffmpeg's stdout and is reported as text and as a fraction. CleanTemporary deletes week-old films
 * unless their hash is in a keep set, such as the one RecoveryFilms collects from recovery copies.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace JurassicWar.Core.Maps;

public static class CampaignVideoImporter
{
    /// <summary>
    /// 1200 seconds. It is checked against the probed length, and when the length is unknown it
    /// caps the encode at 1201 seconds.
    /// </summary>
    public const int MaximumSeconds = 20 * 60;
    public static string TemporaryFolder => Path.Combine(Path.GetTempPath(), "SolmeRiaVideos");

    /// <summary>
    /// Returns a path only when sha is exactly 64 hex digits and the film exists. Upper-case input
    /// is lowered to match the names NameBySha writes. The hex check also keeps path separators out
    /// of the combined path.
    /// </summary>
    public static string? TemporaryCopy(string? sha)
    {
        if (sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit)) return null;
        var path = Path.Combine(TemporaryFolder, sha.ToLowerInvariant() + ".mp4");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// This overload always produces the classic edition as well.
    /// </summary>
    public static Task<Result> ConvertAsync(string source, string outputFolder,
        IProgress<string>? progress = null, CancellationToken token = default)
        => ConvertAsync(source, outputFolder, true, progress, token);

    public static Task<Result> ConvertAsync(string source, string outputFolder, bool classicEdition,
        IProgress<string>? progress = null, CancellationToken token = default)
        => ConvertAsync(source, outputFolder, classicEdition, progress, token, null);

    /// <summary>
    /// Steps run in this order: check the converter and source, probe, encode HD, settle the real
    /// length if it was unknown, optionally encode classic, then rename by hash. Any failure or
    /// cancellation after probing deletes the partial outputs and rethrows.
    /// </summary>
    public static async Task<Result> ConvertAsync(string source, string outputFolder, bool classicEdition,
        IProgress<string>? progress, CancellationToken token, IProgress<double>? fraction)
    {
        var ffmpeg = AssetAudioImporter.PortableDecoderPath;
        if (!File.Exists(ffmpeg))
            throw new IOException("The bundled video converter (MediaTools\\ffmpeg.exe) is missing. Reinstall MapStudio.");
        if (!File.Exists(source)) throw new FileNotFoundException("The video file was not found.", source);
        Directory.CreateDirectory(outputFolder);
        var (readable, seconds) = await ProbeAsync(ffmpeg, source, token);
        if (seconds > MaximumSeconds)
            throw new InvalidDataException("The video is " + Length(seconds) +
                " long. Campaign videos can be up to 20 minutes; trim it first.");
        if (!readable)
            throw new InvalidDataException("This file has no readable video. Choose an MP4, MKV, MOV, AVI, WebM or WMV video.");
        // A file with a video stream but no Duration line probes as 0 seconds. In that case
        // progress is indeterminate and the cap argument bounds the encode.
        var unknown = seconds <= 0;
        // Random GUID names keep conversions sharing a folder from overwriting each other before
        // the hash rename.
        var hd = Path.Combine(outputFolder, "hd-" + Guid.NewGuid().ToString("N") + ".mp4");
        var classic = Path.Combine(outputFolder, "classic-" + Guid.NewGuid().ToString("N") + ".mp4");
        var length = unknown ? "" : Length(seconds);
        var passes = classicEdition ? 2 : 1;
        // Without a known length, the conversion stops one second past the limit.
        var cap = unknown ? new[] { "-t", (MaximumSeconds + 1).ToString(CultureInfo.InvariantCulture) } : Array.Empty<string>();

        // Example: seconds = 100 with the classic edition, pass 1 at position 50, gives (1 + 0.5)
        // / 2 = 0.75, reported as "75 %". The clamp keeps reports at or below 99 % until the
        // result returns. An unknown length reports a fraction of -1.
        void Report(int pass, double done)
        {
            if (unknown)
            {
                progress?.Report(passes == 2
                    ? $"Converting the video (length unknown): edition {pass + 1} of {passes}"
                    : "Converting the video (length unknown)…");
                fraction?.Report(-1);
                return;
            }
            var part = (pass + Math.Min(1.0, done / Math.Max(1.0, seconds))) / passes;
            progress?.Report($"Converting the video ({length}): {(int)(Math.Clamp(part, 0.0, 0.99) * 100)} %");
            fraction?.Report(Math.Clamp(part, 0.0, 0.99));
        }

        try
        {
            Report(0, 0);
            // Letterboxes to 1280x720 at 30 fps as 6 Mbit/s H.264 with stereo 44.1 kHz AAC. The
            // -progress pipe:1 option makes ffmpeg write key=value lines to stdout, which Run
            // parses. +faststart puts the index at the front of the file.
            await Run(ffmpeg, ["-hide_banner", "-nostdin", "-y", "-progress", "pipe:1", "-nostats",
                    "-i", source, .. cap, "-vf",
                    "scale=1280:720:force_original_aspect_ratio=decrease,pad=1280:720:(ow-iw)/2:(oh-ih)/2:black,fps=30,format=yuv420p",
                    "-c:v", "libopenh264", "-b:v", "6M", "-c:a", "aac", "-b:a", "160k",
                    "-ar", "44100", "-ac", "2",
                    "-movflags", "+faststart", hd], token,
                position => Report(0, position));
            // The HD encode was capped at MaximumSeconds + 1, so a source over the limit yields a
            // file just over it, which the check below rejects.
            if (unknown)
            {
                // Use the length which was actually converted (the converter stops at the cap).
                var actual = await DurationAsync(ffmpeg, hd, token);
                seconds = actual;
                if (seconds > MaximumSeconds)
                    throw new InvalidDataException("The video is longer than 20 minutes. Campaign videos can be up to 20 minutes; trim it first.");
                if (seconds <= 0)
                    throw new InvalidDataException("This file has no readable video. Choose an MP4, MKV, MOV, AVI, WebM or WMV video.");
            }
            if (classicEdition)
            {
                Report(1, 0);
                // The classic edition is a 320x200 picture scaled up four times to 1280x800,
                // with a lower audio bitrate.
                await Run(ffmpeg, ["-hide_banner", "-nostdin", "-y", "-progress", "pipe:1", "-nostats",
                        "-i", source, .. cap, "-vf",
                        "scale=320:200:force_original_aspect_ratio=decrease:flags=area,pad=320:200:(ow-iw)/2:(oh-ih)/2:black,fps=15,scale=1280:800:flags=neighbor,format=yuv420p",
                        "-c:v", "libopenh264", "-b:v", "4M", "-c:a", "aac", "-b:a", "128k",
                        "-ar", "44100", "-ac", "2",
                        "-movflags", "+faststart", classic], token,
                    position => Report(1, position));
            }
            // The token only stops the hashing from starting; a hash already running finishes.
            var (hdPath, hdSha) = await Task.Run(() => NameBySha(hd), token);
            if (!classicEdition)
                return new Result(hdPath, hdSha, null, null, seconds);
            var (classicPath, classicSha) = await Task.Run(() => NameBySha(classic), token);
            return new Result(hdPath, hdSha, classicPath, classicSha, seconds);
        }
        catch
        {
            // The .tmp names are removed too. DeleteQuietly checks existence first, so names that
            // were never written cause no error.
            foreach (var temporary in new[] { hd, classic, hd + ".tmp", classic + ".tmp" })
                DeleteQuietly(temporary);
            throw;
        }
    }

    /// Renames the file after its SHA-256. If a file of that name with the same content already
    /// exists, it is reused and the duplicate removed.
    private static (string Path, string Sha) NameBySha(string file)
    {
        // If any rename fails, the GUID path is returned with its hash, so the caller still gets a
        // usable file.
        var sha = Sha(file);
        var destination = Path.Combine(Path.GetDirectoryName(file)!, sha + ".mp4");
        if (File.Exists(destination))
        {
            bool identical;
            // A destination that cannot be read counts as different and is replaced below.
            try { identical = Sha(destination) == sha; }
            catch (IOException) { identical = false; }
            if (identical)
            {
                DeleteQuietly(file);
                // Touching the write time stops CleanTemporary from treating the reused film as a
                // week old.
                try { File.SetLastWriteTimeUtc(destination, DateTime.UtcNow); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                return (destination, sha);
            }
            // A name is only trustworthy if the bytes match: replace what is there.
            try { File.Move(file, destination, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (file, sha); }
            return (destination, sha);
        }
        try
        {
            File.Move(file, destination);
            return (destination, sha);
        }
        catch (IOException) { return (file, sha); }
    }

    /// Deletes a converted temporary video. Cleanup is best effort and never masks the
    /// error that triggered it.
    private static void DeleteQuietly(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns 0 when there is no video stream or no readable Duration line.
    /// </summary>
    public static async Task<double> DurationAsync(string ffmpeg, string source, CancellationToken token = default)
        => (await ProbeAsync(ffmpeg, source, token)).Seconds;

    /// True when the converter reports a video stream; seconds come from the reported duration.
    public static async Task<(bool HasVideo, double Seconds)> ProbeAsync(string ffmpeg, string source,
        CancellationToken token = default)
    {
        // The exit code is never checked; only the stream and duration text on stderr matters.
        var info = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-hide_banner", "-nostdin", "-i", source }) info.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = info };
        if (!process.Start()) throw new IOException("The video converter could not start.");
        // Both pipes are drained concurrently before waiting, so a full pipe buffer cannot stall
        // the process.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { Stop(process); throw; }
        var log = await errors;
        await output;
        if (!log.Contains("Video:")) return (false, 0);
        // Example: "Duration: 00:01:30.50" gives 0*3600 + 1*60 + 30.5 = 90.5 seconds. "Duration:
        // N/A" does not match and gives 0.
        var match = Regex.Match(log, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        return (true, match.Success
            ? int.Parse(match.Groups[1].Value) * 3600 + int.Parse(match.Groups[2].Value) * 60 +
              double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)
            : 0);
    }

    public static void CleanTemporary(string folder) => CleanTemporary(folder, null);

    /// Removes converted films older than a week, except the hashes in `keep`.
    public static void CleanTemporary(string folder, IReadOnlySet<string>? keep)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.mp4"))
            {
                // Files written within the last seven days are kept. If the folder is missing or
                // cannot be enumerated, cleaning stops silently.
                if (File.GetLastWriteTimeUtc(file) >= DateTime.UtcNow.AddDays(-7)) continue;
                // Names are lowered before lookup, so keep must hold lower-case hashes, as
                // RecoveryFilms and Sha produce.
                if (keep != null && keep.Contains(Path.GetFileNameWithoutExtension(file).ToLowerInvariant())) continue;
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is DirectoryNotFoundException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Captures the 64-digit hex value of any "Sha256" or "ClassicSha256" JSON property anywhere in
    /// the text, without parsing the JSON.
    /// </summary>
    private static readonly Regex FilmName173 = new(
        "\"(?:Sha256|ClassicSha256)\"\\s*:\\s*\"([0-9a-fA-F]{64})\"", RegexOptions.CultureInvariant);

    /// Hashes of the films named in the recovery copies. An unreadable file is skipped and
    /// does not hide the rest of the film list.
    public static HashSet<string> RecoveryFilms(string recoveryFolder)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // When Fix173EdData.RecoveryFilms is false, the set stays empty and CleanTemporary
        // protects nothing on its behalf.
        if (!Fix173EdData.RecoveryFilms) return set;
        try
        {
            if (!Directory.Exists(recoveryFolder)) return set;
            // Walks subfolders without following reparse points and skips folders it cannot open.
            var walk = new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            foreach (var file in new DirectoryInfo(recoveryFolder)
                         .EnumerateFiles("*.jwcampaign-recovery", walk))
            {
                // Copies larger than the recovery limit are skipped.
                if (file.Length > CampaignRecoveryFile.MaximumRecoveryBytes) continue;
                string content;
                try { content = File.ReadAllText(file.FullName); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                foreach (Match match in FilmName173.Matches(content))
                    set.Add(match.Groups[1].Value.ToLowerInvariant());
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { }
        return set;
    }

    /// <summary>
    /// Rounds to whole seconds, so 89.6 becomes "1:30" and 3725 becomes "1:02:05". Hours are shown
    /// only from 3600 seconds up.
    /// </summary>
    public static string Length(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Round(seconds));
        return span.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Streams the file through a 1 MiB buffer with a sequential-scan hint. It returns 64
    /// lower-case hex characters, the form used in film names and lookups.
    /// </summary>
    public static string Sha(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Kills the whole process tree, then waits up to 15 seconds. Errors from a process that has
    /// already exited or can no longer be queried are ignored.
    /// </summary>
    private static void Stop(Process process)
    {
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        try { process.WaitForExit(15000); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Progress seconds go to position. A nonzero exit throws InvalidDataException carrying the
    /// last non-empty stderr line. The converter and what strings only fill in messages.
    /// </summary>
    internal static async Task Run(string exe, IEnumerable<string> args, CancellationToken token,
        Action<double>? position = null, string converter = "video converter", string what = "video")
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in args) info.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = info };
        if (!process.Start()) throw new IOException($"The {converter} could not start.");
        // The pipe reads cannot observe the cancellation token, so after a cancel the wait for
        // them is bounded.
        var errors = process.StandardError.ReadToEndAsync();
        // Example: "out_time_us=1500000" reports 1.5 seconds. Negative or unparsable values are
        // skipped.
        var output = Task.Run(async () =>
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
                if (position != null && line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                    long.TryParse(line.AsSpan(12), out var microseconds) && microseconds >= 0)
                    position(microseconds / 1000000.0);
        });
        // On cancel, the process is killed, the pipe tasks get up to 5 seconds, and the
        // cancellation is rethrown.
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { Stop(process); try { await Task.WhenAll(errors, output).WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception e) when (e is TimeoutException or IOException or ObjectDisposedException or InvalidOperationException) { } throw; }
        var log = await errors;
        await output;
        if (process.ExitCode != 0)
        {
            // Trimming and skipping blank lines picks the final message ffmpeg printed; with no
            // such line the message ends without detail.
            var last = log.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
            throw new InvalidDataException($"The {what} could not be converted. " + last);
        }
    }

    /// The files a conversion produced.
    public sealed record Result(string HdPath, string HdSha256, string? ClassicPath, string? ClassicSha256, double Seconds);
}
