using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using JurassicWar.Core;

namespace JurassicWar.Core.Maps;

public sealed partial class CustomAssetPack
{
    private static readonly byte[] Magic = "JWASSET\x1A"u8.ToArray();

    public static readonly int[] SpriteStarts = { 0, 0, 65, 130, 195, 260,
        325, 390, 455, 1685, 1725, 1765, 1805, 1845, 1885, 1925, 1965, 2005,
        2045, 2085, 2125, 2165, 2205, 2245, 2285, 2293, 2442, 2466, 2490,
        2493, 2496, 2499, 2502, 2505, 2508, 2511, 2514, 2517, 2520, 2523 };

    /// <summary>
    /// Keyed by array identity: a verdict follows that exact array instance, not equal contents. It
    /// disappears once the array is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], PayloadVerdict> s_checkedPayloads = new();

    /// <summary>
    /// Warns about every key that more than one pack supplies; the game uses
    /// the first pack's version.
    /// </summary>
    private static void Conflicts<TKey>(Func<CustomAssetPack, IEnumerable<TKey>> keys,
        Func<TKey, string> describe, ref MergeResult a)
    {
        var first = new Dictionary<TKey, int>();
        for (int i = 0; i < a.packs.Count; i++)
        {
            // Distinct stops a pack that repeats its own key from warning against itself. Only the
            // first supplier is recorded, so a third pack's warning also names the first pack,
            // never the second.
            foreach (var key in keys(a.packs[i]).Distinct())
            {
                if (first.TryGetValue(key, out int winner))
                    a.warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0} is in \"{1}\" and \"{2}\": the game uses the first pack's version.",
                        describe(key), a.packs[winner].Name, a.packs[i].Name));
                else
                    first[key] = i;
            }
        }
    }

    /// <summary>Returns the named property, which must exist and be of the given kind.</summary>
    internal static JsonElement RequireProperty(JsonElement owner, string key, JsonValueKind kind)
    {
        // The kind check comes first because TryGetProperty throws on a non-object element. This
        // way any malformed owner surfaces as InvalidDataException.
        if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(key, out var value) || value.ValueKind != kind)
            throw new InvalidDataException($"Asset pack metadata requires {key} ({kind}).");
        return value;
    }

    internal static void RequireGuidProperty(JsonElement owner, string key)
    {
        var property = RequireProperty(owner, key, JsonValueKind.String);
        // The raw text includes the quotes, so 38 means exactly 36 characters with no JSON
        // escapes. An escaped but otherwise valid UUID fails here even though GetString would
        // decode it. Guid.Empty is rejected too.
        if (property.GetRawText().Length != 38 || !Guid.TryParseExact(property.GetString(), "D", out var id) || id == Guid.Empty)
            throw new InvalidDataException("Asset pack " + key + " requires a literal, nonempty hyphenated UUID.");
    }

    /// <summary>A count or an ID must be an unsigned integer literal.</summary>
    internal static void RequireIntegerProperty(JsonElement owner, string key, bool optional = false, bool nullable = false)
    {
        // Absence means the default.
        if (optional && !owner.TryGetProperty(key, out _))
            return;
        // An explicit null is accepted only where the reader allows it;
        // elsewhere it fails as malformed.
        if (nullable && owner.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Null)
            return;

        var number = RequireProperty(owner, key, JsonValueKind.Number);
        // Checks the literal rather than the value, so "-1", "3.0" and "1e2" all fail even where
        // they equal a whole number. The magnitude is not bounded here.
        if (number.GetRawText().Any(c => c is < '0' or > '9'))
            throw new InvalidDataException("Asset pack " + key + " requires an unsigned integer literal.");
    }

    /// <summary>Checks a <see cref="Frame"/>'s geometry and its optional HD
    /// block; <paramref name="slot"/> also requires the frame's slot.</summary>
    internal static void RequireFrameGeometry(JsonElement frame, bool slot)
    {
        if (slot) RequireIntegerProperty(frame, "Slot");
        foreach (var key in new[] { "Width", "Height", "Offset", "Length" })
            RequireIntegerProperty(frame, key);
        // These only need to be numbers, so negative and fractional literals pass, unlike the
        // integer fields above.
        foreach (var key in new[] { "X", "Y", "FlippedX", "FlippedY" })
            RequireProperty(frame, key, JsonValueKind.Number);
        // A missing or explicit null Hd is accepted as no HD block.
        if (frame.TryGetProperty("Hd", out var hd) && hd.ValueKind != JsonValueKind.Null)
        {
            if (hd.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Asset pack Hd requires an object.");
            foreach (var key in new[] { "Width", "Height", "Offset", "Length" })
                RequireIntegerProperty(hd, key);
            foreach (var key in new[] { "Left", "Top" })
                RequireProperty(hd, key, JsonValueKind.Number);
        }
    }

    /// <summary>A payload's length: the array's own length, or the given
    /// length when there is no data.</summary>
    internal static long PayloadLength(byte[] data, int length) => (data is { Length: > 0 }) ? data.Length : length;

    /// <summary>Records one payload's span in the layout, or marks the layout as
    /// not placed when the payload's offset or length is invalid.</summary>
    private static void Place(byte[] data, int offset, int length, ref FileLayout a)
    {
        // With no data the declared length stands in, so an empty array never triggers the size
        // mismatch.
        long size = PayloadLength(data, length);
        a.total += size;
        // The total grows even for a rejected payload. A payload with data whose array length
        // differs from the declared length is not placed, and a zero length never is.
        if (offset < 0 || length <= 0 || size != length) { a.placed = false; return; }
        // The end is computed in long, so an offset near int.MaxValue plus its length cannot wrap.
        a.spans.Add((offset, (long)offset + length));
    }

    public sealed partial class Definition
    {
        /// <summary>Rendered into the map as its own unit.</summary>
        public bool Independent { get; set; }

        /// <summary>
        /// The asset this one yields: a unit it becomes, or an item a hut dispenses.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? Produces { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Cost { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ProducedUnitCost { get; set; }
        [JsonIgnore] public int?[] TierCosts { get; set; }
        [JsonPropertyName("TierCosts"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), EditorBrowsable(EditorBrowsableState.Never)]
        public int?[] TierCostsJson
        {
            // Written only when Fix164.Formats164 is on and at least one tier has a cost, so an
            // all-null array is omitted. On read the value is dropped unless Formats164 is on.
            get => Fix164.Formats164 && TierCosts?.Any(v => v is not null) == true ? TierCosts : null;
            set => TierCosts = Fix164.Formats164 ? value : null;
        }
        [JsonIgnore] public int?[] ProducedTierCosts { get; set; }
        [JsonPropertyName("ProducedTierCosts"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), EditorBrowsable(EditorBrowsableState.Never)]
        public int?[] ProducedTierCostsJson
        {
            get => Fix164.Formats164 && ProducedTierCosts?.Any(v => v is not null) == true ? ProducedTierCosts : null;
            set => ProducedTierCosts = Fix164.Formats164 ? value : null;
        }
        /// <summary>
        /// Reports false whenever Formats164 is off, even if the arrays hold costs.
        /// </summary>
        [JsonIgnore] public bool HasTierCosts => Fix164.Formats164 && ((TierCosts?.Any(v => v is not null) == true) || (ProducedTierCosts?.Any(v => v is not null) == true));
        /// <summary>The amount carried in Food for this asset, distinct from its build cost.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? CarriedFood { get; set; }

        /// <summary>Icon art for the asset, stored at its native size.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Frame Icon { get; set; }

        /// <summary>
        /// Every new instance gets a fresh ID. Deserialization replaces it when the JSON carries
        /// one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "New asset";

        public int Template { get; set; } = 1;
        public List<Frame> Frames { get; set; } = new();
        public List<Clip> Clips { get; set; } = new();
        public int[] Stats { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int[] DamageDealt { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int[] DamageReceived { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Passive { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? HdShadow { get; set; }

        /// <summary>
        /// Every frame that carries pixel data: the headline frames followed by
        /// every clip's frames.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Frame> DataFrames =>
            Frames.Concat(Clips.SelectMany(c => c.Frames));

        /// <summary>Everything that owns art and must therefore be written
        /// and placed — <see cref="DataFrames"/> plus the icon.</summary>
        [JsonIgnore]
        public IEnumerable<Frame> DataImages => Icon == null ? DataFrames : DataFrames.Append(Icon);

        /// <summary>What the preview loads: the headline frames that no clip claims,
        /// followed by the first frame of each clip.</summary>
        [JsonIgnore]
        public IEnumerable<Frame> PreviewFrames => Frames
            .Where(f => !Clips.Any(c => c.Slot == f.Slot))
            .Concat(Clips.Select(c => c.Frames[0]));

        /// <summary>
        /// The icon when it has visible pixels, otherwise the first representative frame.
        /// </summary>
        [JsonIgnore]
        public Frame RepresentativeIcon
        {
            get
            {
                var f = Icon;
                // Falls back to the first representative frame, which is null when no frame has
                // visible pixels.
                return f != null && HasVisiblePixels(f) ? f : RepresentativeFrames.FirstOrDefault();
            }
        }

        /// <summary>
        /// Visible frames below slot 128: the headline frames no clip claims and
        /// the first visible frame of each clip, ordered by slot.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Frame> RepresentativeFrames => Frames
            .Where(f => f.Slot < 128 && !Clips.Any(c => c.Slot == f.Slot) && HasVisiblePixels(f))
            .Concat(Clips.Where(c => c.Slot < 128)
                .Select(c => c.Frames.FirstOrDefault(HasVisiblePixels))
                .OfType<Frame>())
            .OrderBy(f => f.Slot);

        /// <summary>
        /// Only bytes 0 and 1 count as invisible. An empty pixel array has no visible pixels.
        /// </summary>
        static bool HasVisiblePixels(Frame frame) =>
            ((ReadOnlySpan<byte>)frame.Pixels).ContainsAnyExcept((byte)0, (byte)1);

        public override string ToString() => Name;
    }

    /// <summary>An authored animation clip addressed by the interface slot the game chooses.</summary>
    public sealed class Clip
    {
        public int Slot { get; set; }

        /// <summary>The old lean format stored a redundant phase; it is kept for compatibility.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Phase { get; set; }

        /// <summary>The old lean format stored a redundant play mode.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Once { get; set; }

        public List<Frame> Frames { get; set; } = new();
    }

    public sealed partial class Frame
    {
        public int Slot { get; set; }

        /// <summary>Lean-format state that belongs on an exported continuation frame, not on a resting
        /// clip slot. Runtime code ignores it, so old files and the in-memory editor are unchanged.</summary>
        [JsonIgnore]
        internal bool EncodingStill { get; set; }

        [JsonPropertyName("Ticks"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), EditorBrowsable(EditorBrowsableState.Never)]
        public int? TicksJson
        {
            // Omits the default of 3 only for a lean still frame. The setter turns a missing value
            // back into 3, so the round trip keeps it.
            get => Fix166Assets.LeanJson && EncodingStill && Ticks == 3 ? null : Ticks;
            // A missing or null value in the JSON reads back as the default of 3.
            set => Ticks = value ?? 3;
        }
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int FlippedX { get; set; }
        public int FlippedY { get; set; }
        /// <summary>Optional overrides for ordinary direction linking. Null keeps the
        /// game's own rule.</summary>
        [JsonIgnore] public bool? LinkMirrorX { get; set; }
        [JsonIgnore] public bool? LinkMirrorY { get; set; }

        [JsonPropertyName("LinkMirrorX"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), EditorBrowsable(EditorBrowsableState.Never)]
        public bool? LinkMirrorXJson
        {
            // Omitted only in lean output when the stored value equals Fix166Assets.InferredLinkX
            // for this frame and the frame is not a legacy link. Otherwise the stored value,
            // including null, is written as is.
            get => Fix166Assets.LeanJson && LeanLinks &&
                LinkMirrorX is { } value && value == Fix166Assets.InferredLinkX(this) && !Fix166Assets.IsLegacyLink(this)
                    ? null : LinkMirrorX;
            set => LinkMirrorX = value;
        }
        [JsonPropertyName("LinkMirrorY"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), EditorBrowsable(EditorBrowsableState.Never)]
        public bool? LinkMirrorYJson
        {
            // The inferred Y link is FlippedY == Y. For example, with Y = 5 and FlippedY = 5 a
            // stored true is omitted, but a stored false is written.
            get => Fix166Assets.LeanJson && LeanLinks &&
                LinkMirrorY is { } value && value == (FlippedY == Y) ? null : LinkMirrorY;
            set => LinkMirrorY = value;
        }
        [JsonIgnore]
        internal bool LeanLinks { get; set; }
        [JsonIgnore] public int Ticks { get; set; } = 3;
        public int Offset { get; set; }
        public int Length { get; set; }
        [JsonIgnore] public byte[] Pixels { get; set; } = Array.Empty<byte>();

        /// <summary>Optional HD art for this frame.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HdArt Hd { get; set; }
    }

    /// <summary>An asset's art sampled at HD density: RGBA, 4 bytes a pixel,
    /// followed by a two-byte team plane.</summary>
    public sealed class HdArt
    {
        /// <summary>The density of HD art relative to the classic frame.</summary>
        public const int Density = 4;

        /// <summary>How far, in classic pixels, HD art may extend beyond its frame.</summary>
        public const int MaximumPadding = 32;

        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>Offset of the art's top-left corner from the frame's; zero or negative.</summary>
        public int Left { get; set; }
        public int Top { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        [JsonIgnore] public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// The byte array is copied, so editing the copy's data leaves the source untouched.
        /// </summary>
        public HdArt Copy() => new()
        {
            Width = Width,
            Height = Height,
            Left = Left,
            Top = Top,
            Offset = Offset,
            Length = Length,
            Data = Data.ToArray(),
        };

        /// <summary>The reason an HD frame cannot be accepted, or null.</summary>
        public string Problem(int frameWidth, int frameHeight, int dataLength)
        {
            // Example for a 10x8 frame: Width must be a multiple of 4 from 40 to (10 + 64) * 4 =
            // 296. Left lies in -128..0, and -Left + 40 must not exceed Width so the art covers
            // the frame. The Fix166Assets message takes precedence over the generic one.
            if (Width <= 0 || Height <= 0 || Width % Density != 0 || Height % Density != 0
                || Left > 0 || Top > 0 || Left % Density != 0 || Top % Density != 0
                || Left < -MaximumPadding * Density || Top < -MaximumPadding * Density
                || -Left + frameWidth * Density > Width || -Top + frameHeight * Density > Height
                || Width > (frameWidth + MaximumPadding * 2) * Density
                || Height > (frameHeight + MaximumPadding * 2) * Density)
                return Fix166Assets.HdRuleProblem(this, frameWidth, frameHeight) ??
                    $"HD artwork must be {Density}x the frame, cover the whole frame and add at most {MaximumPadding} pixels of padding.";
            // Six bytes per sample: four of RGBA and two of team plane. A 40x32 image needs 7680
            // bytes. The product is taken in long so large sides cannot overflow.
            if ((long)Width * Height * 6 != dataLength)
                return "HD artwork data has the wrong length.";
            return null;
        }

        /// <summary>Checks that team colour appears only on visible pixels.</summary>
        public static string MaterialProblem(ReadOnlySpan<byte> data, int samples)
        {
            // Layout: samples * 4 RGBA bytes, then a group byte and an amount byte per sample. The
            // data must hold at least samples * 6 bytes, or indexing throws.
            for (int i = 0; i < samples; i++)
            {
                byte alpha = data[i * 4 + 3];
                byte group = data[samples * 4 + i * 2];
                byte amount = data[samples * 4 + i * 2 + 1];
                // A transparent sample may carry no group, and a zero group may carry no amount.
                if ((alpha == 0 && group != 0) || (group == 0 && amount != 0))
                    return "HD artwork has team colour outside its visible pixels.";
            }
            return null;
        }

        /// <summary>Build the frame's HD art from RGBA art at <see cref="Density"/> times
        /// the frame's size, deriving the team channel from the classic frame's
        /// team colours (192..195) where asked.</summary>
        public static HdArt FromRgba(byte[] rgba, Frame frame, bool teamFromClassic = true)
        {
            int w = frame.Width * Density, h = frame.Height * Density;
            int pixels = w * h;
            if (rgba.Length != pixels * 4)
                throw new ArgumentException($"HD artwork must be exactly {Density}x the frame size.", nameof(rgba));
            var data = new byte[pixels * 6];
            rgba.CopyTo(data, 0);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    // A transparent sample keeps no colour.
                    if (data[i * 4 + 3] == 0)
                        data[i * 4] = data[i * 4 + 1] = data[i * 4 + 2] = 0;
                    else if (teamFromClassic)
                    {
                        // Each classic pixel covers a 4x4 block of HD samples, found by integer
                        // division. Pixels must hold Width * Height bytes.
                        byte c = frame.Pixels[y / Density * frame.Width + x / Density];
                        if (c is >= 192 and <= 195)
                        {
                            data[pixels * 4 + i * 2] = 255;
                            // Group 255 marks team colour. Index 192 maps to amount 0, 193 to 85,
                            // 194 to 170 and 195 to 255.
                            data[pixels * 4 + i * 2 + 1] = (byte)((c - 192) * 85);
                        }
                    }
                }
            // Left and Top stay 0, so the art matches the frame with no padding, which Problem
            // accepts.
            return new HdArt { Width = w, Height = h, Data = data, Length = data.Length };
        }
    }

    public sealed partial class Sound
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? Asset { get; set; }
        public int Resource { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }

        public override string ToString() => $"{Resource}: {Name}";
        public string Name { get; set; } = "Sound";
        public int Rate { get; set; } = 22050;
        public int IntervalSeconds { get; set; } = 12;
        public int VolumePercent { get; set; } = 60;
        [JsonIgnore] public byte[] Samples { get; set; } = Array.Empty<byte>();
    }

    public sealed class MergeSource
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>One replaceable terrain tile.</summary>
    public sealed class TerrainTile
    {
        public const int FirstEditable = 15, Count = 591, Size = 32;
        public int Set { get; set; }
        public int Tile { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InterfaceHd Hd { get; set; }
        [JsonIgnore] public byte[] Pixels { get; set; } = Array.Empty<byte>();
    }

    /// <summary>HD art for a classic image: RGBA at four times its size,
    /// followed by a two-byte team plane.</summary>
    public sealed class InterfaceHd
    {
        public int Offset { get; set; }
        public int Length { get; set; }

        public InterfaceHd Copy() => new() { Offset = Offset, Length = Length, Data = Data.ToArray() };

        public static InterfaceHd FromRgba(byte[] rgba, int width, int height, byte[] classic = null)
        {
            // Four times each side means 16 samples per classic pixel. For a 25x22 image that is
            // 8800 samples, 35200 RGBA bytes and 52800 bytes in all.
            int pixels = width * height * 16;
            if (rgba.Length != pixels * 4)
                throw new ArgumentException("HD artwork must be exactly 4x the size.", nameof(rgba));
            var data = new byte[pixels * 6];
            rgba.CopyTo(data, 0);
            // Transparent samples are cleared whether or not a classic image is given, so the
            // colour bytes of invisible samples are always zero.
            for (int i = 0; i < pixels; i++)
                if (data[i * 4 + 3] == 0)
                {
                    data[i * 4] = data[i * 4 + 1] = data[i * 4 + 2] = 0;
                }
            // Without a classic image the team plane stays all zero, which MaterialProblem
            // accepts.
            if (classic != null)
                for (int y = 0; y < height * 4; y++)
                    for (int x = 0; x < width * 4; x++)
                    {
                        int i = y * width * 4 + x;
                        if (data[i * 4 + 3] == 0)
                            continue;
                        byte c = classic[y / 4 * width + x / 4];
                        if (c is >= 192 and <= 195)
                        {
                            data[pixels * 4 + i * 2] = 255;
                            data[pixels * 4 + i * 2 + 1] = (byte)((c - 192) * 85);
                        }
                    }
            return new InterfaceHd { Data = data, Length = data.Length };
        }

        [JsonIgnore] public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// One replaced interface frame of a tribe.
    /// </summary>
    public sealed class InterfaceFrame
    {
        /// <summary>
        /// Sizes holds one entry per frame, so its 19 entries must stay in step with
        /// FramesPerTribe.
        /// </summary>
        public const int FramesPerTribe = 19, Tribes = 8;
        public static bool TakesHd(int frame) => frame >= 0 && frame < FramesPerTribe;
        public static bool HdNeeds149(int frame) => frame >= 6 && frame < FramesPerTribe;
        public int Tribe { get; set; }
        public int Frame { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        [JsonIgnore] public byte[] Pixels { get; set; } = Array.Empty<byte>();
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InterfaceHd Hd { get; set; }

        /// <summary>
        /// Pixels and HD data are copied as well, so the copy shares no arrays with this frame.
        /// </summary>
        public InterfaceFrame Copy() => new()
        {
            Tribe = Tribe,
            Frame = this.Frame,
            Offset = Offset,
            Length = Length,
            Pixels = Pixels.ToArray(),
            Hd = Hd?.Copy(),
        };

        /// <summary>Width and height of each stock slot.</summary>
        public static readonly (int Width, int Height)[] Sizes =
        {
            (128, 128), (128, 128), (128, 168), (128, 318), (128, 34), (100, 34),
            (25, 22), (25, 22), (25, 22), (25, 22), (25, 22), (25, 22), (25, 22), (25, 22),
            (28, 22), (28, 22), (24, 24), (24, 24), (117, 34),
        };
    }

    /// <summary>A replacement HUD icon sprite.</summary>
    public sealed partial class InterfaceIcon
    {
        /// <summary>The range of stock sprites an icon may replace.</summary>
        public const int FirstSprite = 2527, LastSprite = 2628;

        /// <summary>The largest width or height an icon may have.</summary>
        public const int MaximumSide = 64;
        public int Sprite { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InterfaceHd Hd { get; set; }

        /// <summary>
        /// Pixels and HD data are copied as well, so the copy shares no arrays with this icon.
        /// </summary>
        public InterfaceIcon Copy() => new()
        {
            Sprite = Sprite,
            Width = Width,
            Height = Height,
            Offset = Offset,
            Length = Length,
            Pixels = Pixels.ToArray(),
            Hd = Hd?.Copy(),
        };
    }
}
