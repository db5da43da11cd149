/*
 * Holds the editor-wide artwork import preferences (automatic HD upscale, shadow, team colour and
 * dithering modes) in one cached Preference record, loaded lazily from a small JSON file and
 * rewritten on every change. Each setter copies the current record with one field changed and
 * hands it to Store. It also supplies pixel helpers for imports: Scale classifies an image as
 * target size or exactly 4x, Rgba returns tightly packed RGBA bytes, and FitPadded centres art of
 * another aspect on a canvas of the target size.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
namespace JurassicWar.Editor
{
    internal static class ArtworkScaling
    {
        /// <summary>
        /// Null means the next read of Current loads from disk, which is why setting PathOverride
        /// clears it.
        /// </summary>
        private static Preference? _preference;
        private static string? _pathOverride;
        internal static string? PathOverride   // test seam: null in the product
        {
            get => _pathOverride;
            set { _pathOverride = value; _preference = null; }
        }
        // One settings folder; a choice saved under the old AppData name
        // is still loaded after an upgrade.
        static string LegacyPreferencePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JurassicWarWorldStudio", "artwork-scaling.json");
        /// <summary>
        /// With Fix166Robust.SettingsStore true the file lives in StudioFolders.SettingsFolder,
        /// otherwise in the LocalApplicationData folder; an override replaces both.
        /// </summary>
        static string PreferencePath => PathOverride ?? (Fix166Robust.SettingsStore ? Path.Combine(StudioFolders.SettingsFolder, "artwork-scaling.json") : LegacyPreferencePath);
        /// <summary>
        /// The legacy file is read only when no override is set, Fix166Robust.SettingsStore is
        /// true, the new file is missing and the legacy one exists; Store always writes to
        /// PreferencePath, so the first change after such a read saves the choice in the new
        /// folder.
        /// </summary>
        static string ReadPath => PathOverride == null && Fix166Robust.SettingsStore && !File.Exists(PreferencePath) && File.Exists(LegacyPreferencePath) ? LegacyPreferencePath : PreferencePath;
        internal const string AutoHdLabel = "Make HD artwork automatically from Classic-size art (4x pixel-art upscale)";
        internal const string AutoHdTip = "On: Classic imports also get 4x HD artwork for the game's HD view, HD made this way follows later painting of the Classic pixels, and an image exactly 4x the target is used as HD artwork with the Classic pixels made from it. Classic pixels are never changed by the upscale. The setting applies to the whole editor.";
        internal static readonly string[] ShadowLabels =
            { "Shadow: automatic", "Shadow: none", "Shadow: cyan key colour (00FFFF)" };
        internal const string ShadowTip = "Automatic: a dark see-through area of at least 4 pixels that mostly does not touch the art becomes the game's sprite shadow; soft dark outline edges stay part of the art. None: no shadow. Cyan key colour: only pure cyan (00FFFF) pixels become shadow.";
        internal static readonly string[] TeamLabels =
            { "Team colour: magenta key colour", "Team colour: none", "Team colour: nearest palette match (0.80)" };
        internal const string TeamTip = "Magenta key colour: shades of magenta (such as FF00FF) become the owner's team colour by brightness, and pixels that already are a team colour stay team colour; other greens never turn into team colour. None: no team colour. Nearest palette match: the 0.80 behaviour, where green art can become team colour.";
        internal static readonly string[] DitherLabels =
            { "Dithering: automatic (textures ordered, sprites none)", "Dithering: none", "Dithering: ordered (4 × 4)", "Dithering: Floyd-Steinberg" };
        internal const string DitherTip = "Used when HD artwork is reduced to Classic pixels in the game palette. Automatic dithers ground tiles and the sidebar (ordered) and keeps sprites, icons and cursors undithered.";
        static Preference Current
        {
            get
            {
                if (_preference != null) return _preference;
                try
                {
                    var info = new FileInfo(ReadPath);
                    // Files shorter than 2 bytes or longer than 4096 are not parsed, and a JSON
                    // null deserializes to null; both give a Preference with AutoHd on and the
                    // other fields at their defaults.
                    _preference = info.Exists && info.Length >= 2 && info.Length <= 4096
                        ? System.Text.Json.JsonSerializer.Deserialize<Preference>(File.ReadAllBytes(info.FullName))
                            ?? new Preference(true)
                        : new Preference(true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
                    or System.Text.Json.JsonException or NotSupportedException or ArgumentException) { _preference = new Preference(true); }
                // Numbers outside the enums, for example edited into the JSON by hand, and the
                // Modelled shadow are replaced with defaults, so callers only see selectable
                // modes; the repaired record is cached but not written back.
                if (!Enum.IsDefined(_preference.Shadow) || _preference.Shadow == ShadowMode.Modelled) _preference = _preference with { Shadow = ShadowMode.Automatic };
                if (!Enum.IsDefined(_preference.Team)) _preference = _preference with { Team = TeamColourMode.KeyColour };
                if (!Enum.IsDefined(_preference.Dither)) _preference = _preference with { Dither = DitherMode.Automatic };
                return _preference;
            }
        }
        private static void Store(Preference value)
        {
            // The cache is set before the write, so the new value holds for this session even when
            // the write below fails and its exception is swallowed.
            _preference = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
                AtomicFile.WriteAllBytes(PreferencePath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException) { }
        }
        internal static bool AutoHd
        {
            get => Current.AutoHd;
            set => Store(Current with { AutoHd = value });
        }
        internal static ShadowMode Shadow
        {
            get => Current.Shadow;
            // the modelled state is part of the game files, never a user choice
            set => Store(Current with { Shadow = value == ShadowMode.Modelled ? ShadowMode.Automatic : value });
        }
        internal static TeamColourMode Team
        {
            get => Current.Team;
            set => Store(Current with { Team = value });
        }
        internal static DitherMode Dither
        {
            get => Current.Dither;
            set => Store(Current with { Dither = value });
        }
        /// <summary>
        /// With Dither at Automatic, a ground tile (texture true) gets Ordered and a sprite gets
        /// None; an explicit choice is returned for both.
        /// </summary>
        internal static DitherMode DitherFor(bool texture) => Dither != DitherMode.Automatic ? Dither
            : texture ? DitherMode.Ordered : DitherMode.None;
        /// <summary>
        /// Returns 4 when the image is exactly four times the target on both axes, 1 when it
        /// matches exactly, 0 otherwise: for a 64 x 48 target, 256 x 192 gives 4, 64 x 48 gives 1
        /// and 256 x 190 gives 0.
        /// </summary>
        internal static int Scale(BitmapSource image, int width, int height) =>
            image.PixelWidth == width * 4 && image.PixelHeight == height * 4 ? 4
            : image.PixelWidth == width && image.PixelHeight == height ? 1 : 0;
        internal static byte[] Rgba(BitmapSource image)
        {
            // Converting to Bgra32 first gives one byte layout whatever the source format; the
            // loop then swaps bytes 0 and 2 of each pixel to turn BGRA into RGBA.
            var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            // checked makes a byte count that overflows int throw OverflowException rather than
            // allocate a wrong-size buffer; the stride of w * 4 leaves no row padding.
            var data = new byte[checked(w * h * 4)];
            bgra.CopyPixels(data, w * 4, 0);
            for (int i = 0; i < data.Length; i += 4) (data[i], data[i + 2]) = (data[i + 2], data[i]);
            return data;
        }
        // Scaling one axis of non-square art changes its proportions: 128 x 48 beside a
        // 128-square art reads as a flattened wheel, 256 x 128 as a fat disc.
        internal static bool AspectDiffers(int imageWidth, int imageHeight, int targetWidth, int targetHeight) =>
            Math.Abs((double)imageWidth * targetHeight / ((double)imageHeight * targetWidth) - 1) > 0.01;
        // Fitted art keeps its proportions - scaled to fit, centred on a transparent
        // canvas of the target size instead of stretched to it.
        internal static byte[] FitPadded(BitmapSource image, int w, int h)
        {
            // The smaller ratio keeps both sides inside the target: a 256 x 128 image for a 128 x
            // 128 target gives 0.5, so 128 x 64, placed at top = 32 with 32 transparent rows above
            // and below.
            double ratio = Math.Min((double)w / image.PixelWidth, (double)h / image.PixelHeight);
            // Rounding could give zero or pass the target by a pixel; clamping keeps each side
            // between 1 and the target size.
            int nw = Math.Clamp((int)Math.Round(image.PixelWidth * ratio), 1, w), nh = Math.Clamp((int)Math.Round(image.PixelHeight * ratio), 1, h);
            // An image already at the fitted size is used as it is, without a transform.
            BitmapSource scaled = nw == image.PixelWidth && nh == image.PixelHeight ? image
                : new TransformedBitmap(image, new ScaleTransform((double)nw / image.PixelWidth, (double)nh / image.PixelHeight));
            var source = Rgba(scaled);
            // The copy uses the scaled bitmap's own pixel size, and the row count and row length
            // are capped by the canvas height and by w - left.
            int rw = scaled.PixelWidth, rh = scaled.PixelHeight;
            var fitted = new byte[w * h * 4];   // transparent where the proportions leave bare canvas
            int left = (w - rw) / 2, top = (h - rh) / 2;
            for (int y = 0; y < Math.Min(rh, h); y++)
                Buffer.BlockCopy(source, y * rw * 4, fitted, ((y + top) * w + left) * 4, Math.Min(rw, w - left) * 4);
            return fitted;
        }
        /// <summary>
        /// AutoHd has no default, so the fallback records in Current pass true; the other three
        /// defaults are the same modes Current substitutes for invalid values.
        /// </summary>
        private sealed record Preference(bool AutoHd, ShadowMode Shadow = ShadowMode.Automatic, TeamColourMode Team = TeamColourMode.KeyColour, DitherMode Dither = DitherMode.Automatic);
    }
}
