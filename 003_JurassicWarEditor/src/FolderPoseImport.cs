namespace JurassicWar.Editor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JurassicWar.Core.Maps;

// Imports a folder of frames into one asset, pose by pose.
//
// Each file name states a pose and a frame. Poses that no file names are left out of the plan.
internal static class FolderPoseImport
{
    // Four times the classic size on both sides, or more than 512 pixels on one side, is HD.
    internal static bool IsHd(int width, int height, int targetWidth, int targetHeight)
        => width == targetWidth * 4 && height == targetHeight * 4 || Math.Max(width, height) > 512;

    private static string Normal(string text)
    {
        // Lowercasing first lets the [a-z] patterns below cover capital letters too.
        text = text.ToLowerInvariant();

        // Digits glued to letters count as a word of their own, and leading zeros are
        // dropped, so "Frame03" reads as "frame 3".
        text = Regex.Replace(text, "(?<=[a-z])(?=[0-9])|(?<=[0-9])(?=[a-z])", " ");
        // Any run of other characters, including non-ASCII letters, becomes one space, so words
        // are always separated by exactly one space.
        text = Regex.Replace(text, "[^a-z0-9]+", " ").Trim();
        // Keeps the last digit of a run, so "007" becomes "7" and "00" becomes "0".
        return Regex.Replace(text, "\\b0+(\\d)", "$1");
    }

    // "rex roar 03.png" -> pose "rex roar", frame 3. With no frame number after the pose
    // name the frame is 0.
    internal static (int Slot, int Frame)? Parse(string fileName, int template, IReadOnlyList<int> slots, Func<int, string> label)
    {
        // Padding with spaces makes the label search match whole words only, so " rex " does not
        // match inside " rexy roar ".
        var name = " " + Normal(Path.GetFileNameWithoutExtension(fileName)) + " ";

        // The longest label first, so "rex roar" is not shadowed by a "rex" pose sitting
        // later in the list.
        foreach (var (slot, text) in slots.Select(s => (s, " " + Normal(label(s)) + " ")).OrderByDescending(p => p.Item2.Length))
        {
            var start = name.IndexOf(text, StringComparison.Ordinal);
            if (start < 0)
                continue;

            // Anything left of the label is ignored; the frame is the first number after it.
            var ending = name[(start + text.Length - 1)..];
            // The slice starts on the label's closing space. For " rex roar 3 " it is " 3 ",
            // giving frame 3.
            var number = Regex.Match(ending, "\\d+");
            return (slot, number.Success && int.TryParse(number.Value, out var n) ? n : 0);
        }

        // No pose name at all: the last number is the frame and the number before it is the
        // pose, counted from 1. A single number is the pose, with frame 0.
        var numbers = Regex.Matches(name, "\\d+").Select(m => int.TryParse(m.Value, out var n) ? n : -1).Where(n => n >= 0).ToArray();
        if (numbers.Length == 0)
            return null;

        var prefix = numbers.Length >= 2 ? numbers[^2] : numbers[^1];
        var frame = numbers.Length >= 2 ? numbers[^1] : 0;
        // Numbers here are one-based poses: "2 5" gives slot 1, frame 5, and "4" gives slot 3,
        // frame 0. A pose number outside 1 to FrameCount(template), or whose slot is not in slots,
        // yields null.
        return prefix >= 1 && prefix <= CustomAssetPack.FrameCount(template) && slots.Contains(prefix - 1) ? (prefix - 1, frame) : null;
    }

    // The pixel size and frame count without a full decode, where the codec can read them.
    internal static (int Width, int Height, int Frames) Header(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var codec = SkiaSharp.SKCodec.Create(stream);
            // A null codec means the format was not recognised, and the file falls through to
            // ReadDetailed. A frame count below 1 is raised to 1, so every readable file counts as
            // at least one frame.
            if (codec != null)
                return (codec.Info.Width, codec.Info.Height, Math.Max(1, codec.FrameCount));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A container this codec does not open goes through ReadDetailed, whose
            // diagnostics name what is wrong with the file.
        }

        // Exceptions from here are not caught. Plan records the kinds it lists as Unmatched, with
        // the exception message.
        var read = AssetImageImporter.ReadDetailed(path, default);
        return (read.Image.PixelWidth, read.Image.PixelHeight, read.SourceFrameCount);
    }

    internal sealed record Pose(int Slot, string Label, Entry[] Files, bool Hd, string? Problem)
    {
        // More than one file under a pose, or a file carrying several frames: both mean
        // "animate".
        internal bool Animation => Files.Length > 1 || Files.Length == 1 && Files[0].SourceFrames > 1;
    }

    internal sealed record Entry(string Path, string File, int Slot, int Frame, int Width, int Height, int SourceFrames);

    internal sealed record Unmatched(string File, string Reason);

    /// <summary>
    /// This overload discards the unmatched list.
    /// </summary>
    internal static IReadOnlyList<Pose> Plan(string folder, int template, int[] slots, Func<int, string> label, Func<int, (int Width, int Height)> target)
        => Plan(folder, template, slots, label, target, out _);

    // Every supported file lands in a pose or is named in Unmatched with its reason.
    internal static IReadOnlyList<Pose> Plan(string folder, int template, int[] slots, Func<int, string> label, Func<int, (int Width, int Height)> target, out List<Unmatched> unmatched)
    {
        unmatched = [];
        var entries = new List<Entry>();
        // Directory enumeration order is not defined, so sorting by name makes the plan and the
        // unmatched list repeatable.
        foreach (var path in Directory.EnumerateFiles(folder).Where(AssetImageImporter.IsSupported).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var file = Path.GetFileName(path);
            var parsed = Parse(file, template, slots, label);
            if (parsed == null)
            {
                unmatched.Add(new Unmatched(file, "The name matches no pose of this asset."));
                continue;
            }

            try
            {
                var (width, height, frames) = Header(path);
                entries.Add(new Entry(path, file, parsed.Value.Slot, parsed.Value.Frame, width, height, frames));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                unmatched.Add(new Unmatched(file, exception.Message));
            }
        }

        var poses = new List<Pose>();
        foreach (var group in entries.GroupBy(e => e.Slot).OrderBy(g => g.Key))
        {
            // Files with the same frame number are ordered by name, so ties come out the same on
            // every run.
            var files = group.OrderBy(e => e.Frame).ThenBy(e => e.File, StringComparer.OrdinalIgnoreCase).ToArray();
            var (tw, th) = target(group.Key);
            var hd = files.Count(f => IsHd(f.Width, f.Height, tw, th));
            string? problem = null;

            // Checks run in this order and only the first failure is kept. A pose with a problem
            // is still added to the plan.
            if (files.Length > 1 && files.Any(f => f.SourceFrames > 1))
                problem = "Use one animated image or several still images for a pose, not both.";
            else if (files.Length > 32 || files.Length == 1 && files[0].SourceFrames > 32)
                problem = "A pose animation has at most 32 frames.";
            else if (hd != 0 && hd != files.Length)
                problem = "Mixed HD and Classic image sizes in one pose.";
            else if (files.Length > 1
                && files.Select(f => f.Frame).Distinct().Count() != files.Length
                && files.Any(f => f.Frame > 0))

                // Frame 0 is a default, so repeated frame numbers only count as a conflict
                // once some file carries a frame number.
                problem = "Two files have the same frame number.";

            // A pose is HD only when every file in it is HD.
            poses.Add(new Pose(group.Key, label(group.Key), files, hd == files.Length && files.Length > 0, problem));
        }

        return poses;
    }
}
