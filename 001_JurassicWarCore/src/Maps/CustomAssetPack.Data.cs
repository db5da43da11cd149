using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using JurassicWar.Core.Formats;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The pack's data and its writer. Encode writes exactly what Decode reads: the 64-byte header,
/// the JSON manifest, then every payload record at the offset the manifest names.
/// </summary>
public sealed partial class CustomAssetPack
{
    /// <summary>The newest pack version this editor reads and writes; each switch adds its version.</summary>
    public static int MaximumVersion => Fix166Assets.Pack166 ? 12 : Fix164.Formats164 ? 11 : 10;
    /// <summary>The game shows HD art for at most this many custom frames in a battle.</summary>
    public const int MaximumHdCustomFrames = AssetPackBudget.HdFrameLimit;
    /// <summary>Combat matchups shipped with pack version 3.</summary>
    public const int MatchupSchemaVersion = 3;
    /// <summary>Scenery templates are 40–48, one per tree type.</summary>
    public const int SceneryBase = 40;
    /// <summary>The first building template: templates below it are units with falls and corpses.</summary>
    public const int BuildingTemplate = 26;
    /// <summary>The largest pack file the translator may write for the targeted game.</summary>
    public static long MaximumWriteBytes => NativeFeatureGates.MaximumWriteBytes;

    public enum AudioFormat { Pcm, LeeMcpContainer }

    public int Version { get; set; } = 1;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New asset pack";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public List<Definition> Assets { get; set; } = new();
    public List<Sound> Sounds { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<TerrainTile> Tiles { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<InterfaceFrame> Interface { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<InterfaceIcon> Icons { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<SkinCursor> Cursors { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<SkinMenu> Menus { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<MergeSource> MergedSources { get; set; }
    /// <summary>Skin interface art is drawn with the tribe colour alone instead of blended.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool UiTransparent { get; set; }
    /// <summary>Version 12 packs declare their HD charge; null leaves the older rule.</summary>
    [JsonIgnore] public bool? LeanHdCharge { get; set; }

    /// <summary>Frames with HD art, the production icons not counted.</summary>
    [JsonIgnore] public int HdFrameCount => (Assets ?? new()).Where(a => a != null).Sum(a => a.DataFrames.Count(f => f?.Hd != null));
    /// <summary>Production icons that carry HD art the game does not draw.</summary>
    [JsonIgnore] public int IconHdCount => (Assets ?? new()).Count(a => a?.Icon?.Hd != null);

    /// <summary>Bytes of every HD payload, which large packs do not charge to the resident limit.</summary>
    public long HdPayloadBytes() =>
        (Assets ?? new()).SelectMany(a => a.DataImages).Sum(f => f.Hd is { } h ? PayloadLength(h.Data, h.Length) : 0)
        + (Tiles ?? new()).Sum(t => t.Hd is { } h ? PayloadLength(h.Data, h.Length) : 0)
        + (Interface ?? new()).Sum(f => f.Hd is { } h ? PayloadLength(h.Data, h.Length) : 0)
        + (Icons ?? new()).Sum(i => i.Hd is { } h ? PayloadLength(h.Data, h.Length) : 0)
        + (Cursors ?? new()).Sum(c => c.Hd is { } h ? PayloadLength(h.Data, h.Length) : 0)
        + (Menus ?? new()).Sum(m => m.Hd is { } h ? PayloadLength(h.Data, h.Length) : 0);

    // ---- slot and sprite rules ----

    public static bool IsScenery(int template) => template is >= SceneryBase and < SceneryBase + 9;

    /// <summary>Poses below slot 128 a template has; 0 for a template the game does not know.</summary>
    public static int FrameCount(int template) => template switch
    {
        >= 1 and < 39 => Math.Min(128, SpriteStarts[template + 1] - SpriteStarts[template]),
        // Template 39's poses end where the production icons start.
        39 => InterfaceIcon.FirstSprite - SpriteStarts[39],
        _ when IsScenery(template) => 1,
        // A spell's animation is one clip in slot 0.
        _ when SpellAnimationCatalog.IsTemplate(template) => 1,
        _ => 0,
    };

    /// <summary>Units have two falls and four corpses a side at 128–139; buildings eight destruction frames.</summary>
    public static IEnumerable<int> Slots(int template)
    {
        var poses = Enumerable.Range(0, FrameCount(template));
        if (template is >= 1 and < BuildingTemplate) return poses.Concat(Enumerable.Range(128, 12));
        if (template is >= BuildingTemplate and <= 39) return poses.Concat(Enumerable.Range(128, 8));
        return poses;
    }

    public static bool ValidSlot(int template, int slot) => Slots(template).Contains(slot);

    /// <summary>The slot the studio shows for a template: its first pose.</summary>
    public static int RepresentativeSlot(int template) => 0;

    /// <summary>The sprite in the editor's sheet a slot replaces.</summary>
    public static int SpriteIndex(int template, int slot) => template switch
    {
        >= 1 and <= 39 => SpriteStarts[template] + slot,
        // Trees follow the 2808 + value rule the map view uses for tree values above 9.
        _ when IsScenery(template) => 2808 + template - (SceneryBase - 1),
        _ when SpellAnimationCatalog.IsTemplate(template) &&
            SpellAnimationCatalog.OriginalSprites(SpellAnimationCatalog.Bits[template - 49]) is { Length: > 0 } sprites &&
            slot == 0 => sprites[0],
        _ => -1,
    };

    /// <summary>The game's own sprite number for a slot; death and destruction slots have none in the sheet.</summary>
    public static int NativeSpriteIndex(int template, int slot) => slot >= 128 ? -1 : SpriteIndex(template, slot);

    /// <summary>Training levels a unit has a price for: the units trained by buildings 31–39.</summary>
    public static int TrainingLevels(int template) => template is >= 5 and <= 13 ? 3 : 0;

    /// <summary>The Sanctuary (26) makes Constructors (4), a Constructor builds buildings 26–39, the Barracks (27)
    /// trains units 1–3 and buildings 31–39 train units 5–13.</summary>
    public static bool CanProduce(int producer, int output) => producer switch
    {
        4 => output is >= 26 and <= 39,
        26 => output == 4,
        27 => output is >= 1 and <= 3,
        >= 31 and <= 39 => output == producer - 26,
        _ => false,
    };

    /// <summary>
    /// Maximum base stats (HP, initial MP, max MP, attack, defence, vision). The game keeps each in
    /// a byte, and the originals already reach 255 (buildings' HP, defence and vision), so the
    /// limit is the byte's own.
    /// </summary>
    public static int[] StatLimits(int template) => IsScenery(template) ? new[] { 200, 0, 0, 0, 0, 0 } : new[] { 255, 255, 255, 255, 255, 255 };

    public static void ValidateStats(int template, int[] stats)
    {
        var limits = StatLimits(template);
        if (stats == null || stats.Length != limits.Length)
            throw new InvalidDataException("An asset needs six stats: HP, initial MP, max MP, attack, defence and vision.");
        for (int i = 0; i < limits.Length; i++)
            if (stats[i] < 0 || stats[i] > limits[i])
                throw new InvalidDataException($"Stat {i + 1} must be from 0 to {limits[i]}.");
    }

    /// <summary>Maps keep their own copy of each pack in an Assets folder, named by its hash.</summary>
    public static bool IsDependencyCopy(string path) =>
        string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))), "Assets", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))), "AssetPacks", StringComparison.OrdinalIgnoreCase);

    /// <summary>A pack is saved as a new file of its own: never over a map's dependency copy.</summary>
    public static void ValidateSaveDestination(string path)
    {
        if (IsDependencyCopy(path))
            throw new InvalidDataException("This is a map's own copy of an asset pack. Save the pack under another name.");
        if (!path.EndsWith(".jwassets", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".jwasset", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Asset packs are saved as .jwassets files.");
        AtomicFile.ValidateName(path);
    }

    // ---- validation ----

    /// <summary>Is this pack intact: every rule Decode applies, on the data in memory.</summary>
    public void Validate() => ValidateContent(false, 0);

    /// <summary>Validate, and that the pack can be written: every payload present, the manifest within budget.</summary>
    public void ValidateEncoding()
    {
        Validate();
        foreach (var asset in Assets)
        {
            // Headline frames and the icon are stills: their Ticks are left out of lean output.
            foreach (var frame in asset.DataImages) { frame.EncodingStill = false; frame.LeanLinks = true; }
            foreach (var frame in asset.Frames) frame.EncodingStill = true;
            if (asset.Icon != null) asset.Icon.EncodingStill = true;
        }
        foreach (var record in PayloadRecords())
            if (record.Data is not { Length: > 0 })
                throw new InvalidDataException("An asset pack record has no data to write.");
        ValidateJsonBudget(JsonSerializer.SerializeToUtf8Bytes(this));
    }

    /// <summary>
    /// The rules shared by Decode and Validate. <paramref name="stored"/> means the records are
    /// still in the file, so each declared span must lie in <paramref name="payloadLength"/>.
    /// </summary>
    public void ValidateContent(bool stored, int payloadLength)
    {
        if (Version < 1 || Version > MaximumVersion)
            throw new InvalidDataException(Fix166Assets.AssetMessages && Version > MaximumVersion
                ? Fix166Assets.NewerPackText(Version, MaximumVersion) : "Unsupported asset pack version.");
        if (Id == Guid.Empty || Name == null || Author == null || Description == null)
            throw new InvalidDataException("Asset pack metadata needs an identity, a name, an author and a description.");
        if (Assets == null || Sounds == null) throw new InvalidDataException("Missing pack assets or sounds.");
        if (Assets.Count > 128) throw new InvalidDataException("A pack supports 128 assets.");
        if (Sounds.Count > 1024) throw new InvalidDataException("A pack supports 1,024 sounds.");
        var layout = new FileLayout { placed = true, spans = new() };
        foreach (var asset in Assets)
        {
            if (asset?.Frames == null || asset.Clips == null || asset.Clips.Any(c => c?.Frames == null || c.Frames.Count == 0 || c.Frames.Any(f => f == null)) || asset.Frames.Any(f => f == null))
                throw new InvalidDataException("Missing asset frames.");
            if (asset.Id == Guid.Empty || string.IsNullOrWhiteSpace(asset.Name) || FrameCount(asset.Template) == 0)
                throw new InvalidDataException($"Asset \"{asset.Name}\" needs an identity, a name and a supported template.");
            Need(asset.Independent, 2, "Independent assets");
            Need(IsScenery(asset.Template) || asset.DataFrames.Any(f => f.Slot >= 128) || asset.Passive || asset.DamageDealt != null || asset.DamageReceived != null,
                3, "Scenery, death artwork, passive wildlife and combat matchups");
            Need(asset.Cost != null || asset.ProducedUnitCost != null || asset.Icon != null, 6, "Production costs and icons");
            Need(asset.CarriedFood != null, 7, "Carried food");
            Need(asset.DataImages.Any(f => f.Hd != null), 8, "HD artwork");
            Need(asset.TierCosts != null || asset.ProducedTierCosts != null, 11, "Per-level food prices");
            Need(asset.HdShadow != null || asset.Clips.Any(c => c.Phase != null || c.Once != null), 12, "Loop phases and soft HD shadows");
            if (asset.Stats != null) ValidateStats(asset.Template, asset.Stats);
            if (asset.Produces is { } produced && !Assets.Any(a => a?.Id == produced))
                throw new InvalidDataException($"Asset \"{asset.Name}\" yields an asset that is not in this pack.");
            if ((asset.Cost ?? 0) < 0 || (asset.ProducedUnitCost ?? 0) < 0 || (asset.CarriedFood ?? 0) < 0)
                throw new InvalidDataException($"Asset \"{asset.Name}\" has a negative cost or food amount.");
            foreach (var frame in asset.DataFrames)
                if (!ValidSlot(asset.Template, frame.Slot))
                    throw new InvalidDataException($"Asset \"{asset.Name}\" has a frame in slot {frame.Slot}, which its template does not have.");
            if (asset.Clips.Any(c => !ValidSlot(asset.Template, c.Slot)) || asset.Clips.GroupBy(c => c.Slot).Any(g => g.Count() > 1))
                throw new InvalidDataException($"Asset \"{asset.Name}\" has a clip in a missing or repeated slot.");
            foreach (var frame in asset.DataImages)
            {
                long size = PayloadLength(frame.Pixels, frame.Length);
                if (frame.Width < 1 || frame.Height < 1 || size != (long)frame.Width * frame.Height || size > 256 * 1024 || frame.Ticks < 1)
                    throw new InvalidDataException($"Asset \"{asset.Name}\" has a frame whose size and pixels disagree.");
                Place(frame.Pixels, stored ? frame.Offset : 0, stored ? frame.Length : (int)size, ref layout);
                if (frame.Hd is { } hd)
                {
                    string problem = hd.Problem(frame.Width, frame.Height, (int)Math.Min(int.MaxValue, PayloadLength(hd.Data, hd.Length)));
                    if (problem != null) throw new InvalidDataException(problem);
                    if (!stored && HdMaterialProblem(hd.Data, hd.Width * hd.Height) is { } material) throw new InvalidDataException(material);
                    Place(hd.Data, stored ? hd.Offset : 0, stored ? hd.Length : hd.Data.Length, ref layout);
                }
            }
        }
        if (Sounds.Any(s => s == null)) throw new InvalidDataException("Missing pack sounds.");
        if (Sounds.GroupBy(s => (s.Asset, s.Resource)).Any(g => g.Count() > 1) || Sounds.Any(s => s.Resource < 0 || s.Resource > 1023))
            throw new InvalidDataException("Sound resource slots must be unique.");
        foreach (var sound in Sounds)
        {
            if (sound.Asset is { } owner && !Assets.Any(a => a.Id == owner))
                throw new InvalidDataException($"Sound \"{sound.Name}\" belongs to an asset that is not in this pack.");
            if (sound.Rate is < 1 or > 48000 || sound.IntervalSeconds < 0 || sound.VolumePercent is < 0 or > 100 || sound.Name == null)
                throw new InvalidDataException($"Sound \"{sound.Name}\" has an unsupported rate, interval or volume.");
            if (!stored && SoundPayloadProblem(sound, sound.Samples) is { } problem) throw new InvalidDataException(problem);
            Place(sound.Samples, stored ? sound.Offset : 0, stored ? sound.Length : sound.Samples.Length, ref layout);
        }
        if (Tiles != null)
        {
            Need(Tiles.Any(t => t?.Hd != null), 10, "HD terrain tiles");
            foreach (var tile in Tiles)
            {
                if (tile == null || tile.Set < 0 || tile.Set > 255 || tile.Tile < TerrainTile.FirstEditable || tile.Tile >= TerrainTile.Count
                    || PayloadLength(tile.Pixels, tile.Length) != TerrainTile.Size * TerrainTile.Size)
                    throw new InvalidDataException("Invalid terrain tile.");
                Place(tile.Pixels, stored ? tile.Offset : 0, stored ? tile.Length : tile.Pixels.Length, ref layout);
                PlaceHd(tile.Hd, TerrainTile.Size * TerrainTile.Size * 16, stored, ref layout);
            }
            if (Tiles.GroupBy(t => (t.Set, t.Tile)).Any(g => g.Count() > 1)) throw new InvalidDataException("A terrain tile is replaced twice.");
        }
        if (Interface != null)
        {
            Need(Interface.Count > 0, 9, "Custom sidebar artwork");
            foreach (var frame in Interface)
            {
                if (frame == null || frame.Tribe is < 0 or >= InterfaceFrame.Tribes || frame.Frame is < 0 or >= InterfaceFrame.FramesPerTribe
                    || PayloadLength(frame.Pixels, frame.Length) != InterfaceFrame.Sizes[frame.Frame].Width * InterfaceFrame.Sizes[frame.Frame].Height
                    || (frame.Hd != null && !InterfaceFrame.TakesHd(frame.Frame)))
                    throw new InvalidDataException("Invalid sidebar frame.");
                Place(frame.Pixels, stored ? frame.Offset : 0, stored ? frame.Length : frame.Pixels.Length, ref layout);
                PlaceHd(frame.Hd, InterfaceFrame.Sizes[frame.Frame].Width * InterfaceFrame.Sizes[frame.Frame].Height * 16, stored, ref layout);
            }
            if (Interface.GroupBy(f => (f.Tribe, f.Frame)).Any(g => g.Count() > 1)) throw new InvalidDataException("A sidebar frame is replaced twice.");
        }
        if (Icons != null)
        {
            Need(Icons.Count > 0, 9, "Custom icons");
            foreach (var icon in Icons)
            {
                if (icon == null || icon.Sprite is < InterfaceIcon.FirstSprite or > InterfaceIcon.LastSprite
                    || icon.Width is < 1 or > InterfaceIcon.MaximumSide || icon.Height is < 1 or > InterfaceIcon.MaximumSide
                    || PayloadLength(icon.Pixels, icon.Length) != icon.Width * icon.Height)
                    throw new InvalidDataException("Invalid icon.");
                Place(icon.Pixels, stored ? icon.Offset : 0, stored ? icon.Length : icon.Pixels.Length, ref layout);
                PlaceHd(icon.Hd, icon.Width * icon.Height * 16, stored, ref layout);
            }
            if (Icons.GroupBy(i => i.Sprite).Any(g => g.Count() > 1)) throw new InvalidDataException("An icon is replaced twice.");
        }
        if (Cursors != null)
        {
            Need(Cursors.Count > 0, 7, "Custom cursors");
            foreach (var cursor in Cursors)
            {
                if (cursor == null || cursor.Index is < 0 or >= SkinCursor.Count || PayloadLength(cursor.Record, cursor.Length) != SkinCursor.RecordBytes)
                    throw new InvalidDataException("Invalid cursor.");
                Place(cursor.Record, stored ? cursor.Offset : 0, stored ? cursor.Length : cursor.Record.Length, ref layout);
                // A cursor is 32 x 32.
                PlaceHd(cursor.Hd, 32 * 32 * 16, stored, ref layout);
            }
            if (Cursors.GroupBy(c => c.Index).Any(g => g.Count() > 1)) throw new InvalidDataException("A cursor is replaced twice.");
        }
        if (Menus != null)
        {
            Need(Menus.Count > 0, 7, "Custom menu pictures");
            foreach (var menu in Menus)
            {
                if (menu == null || menu.Member < 0 || menu.Width is < 1 or > 1024 || menu.Height is < 1 or > 1024
                    || PayloadLength(menu.Pixels, menu.Length) != menu.Width * menu.Height)
                    throw new InvalidDataException("Invalid menu picture.");
                Place(menu.Pixels, stored ? menu.Offset : 0, stored ? menu.Length : menu.Pixels.Length, ref layout);
                PlaceHd(menu.Hd, menu.Width * menu.Height * 16, stored, ref layout);
            }
            if (Menus.GroupBy(m => m.Member).Any(g => g.Count() > 1)) throw new InvalidDataException("A menu picture is replaced twice.");
        }
        Need(LeanHdCharge == true, 12, "The lean HD charge");
        if (stored)
        {
            // Every record read from a file must lie inside its payload.
            if (!layout.placed || layout.spans.Any(s => s.Item2 > payloadLength))
                throw new InvalidDataException("Asset pack payload records are out of bounds.");
        }
        else if (layout.total > MaximumWriteBytes)
            throw new InvalidDataException($"The pack's artwork and sounds exceed the {MaximumWriteBytes / (1024 * 1024)} MiB pack limit.");

        void Need(bool uses, int version, string what)
        {
            if (uses && Version < version)
                throw new InvalidDataException($"{what} need asset pack version {version} or later.");
        }
    }

    private static void PlaceHd(InterfaceHd hd, int samples, bool stored, ref FileLayout layout)
    {
        if (hd == null) return;
        if (PayloadLength(hd.Data, hd.Length) != (long)samples * 6)
            throw new InvalidDataException("HD artwork data has the wrong length.");
        Place(hd.Data, stored ? hd.Offset : 0, stored ? hd.Length : hd.Data.Length, ref layout);
    }

    /// <summary>HdArt.MaterialProblem, remembered per array while AssetCaches is on.</summary>
    private static string HdMaterialProblem(byte[] data, int samples)
    {
        if (data.Length < (long)samples * 6) return "HD artwork data has the wrong length.";
        if (Fix166Assets.AssetCaches && s_checkedPayloads.TryGetValue(data, out var verdict) && verdict.Kind == 1 && verdict.Samples == samples)
            return null;
        string problem = HdArt.MaterialProblem(data, samples);
        if (problem == null && Fix166Assets.AssetCaches) s_checkedPayloads.AddOrUpdate(data, new PayloadVerdict { Kind = 1, Samples = samples });
        return problem;
    }

    private static bool NoTeamColourProblem(ReadOnlySpan<byte> data, int samples) =>
        data.Length < samples * 6 || data.Slice(samples * 4, samples * 2).ContainsAnyExcept((byte)0);

    /// <summary>A sound payload is raw 8-bit PCM, a RIFF/WAVE file or, by its format, a LeeMcp container.</summary>
    private static string SoundPayloadProblem(Sound sound, ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return $"Sound \"{sound.Name}\" has no samples.";
        if (sound.Format == AudioFormat.LeeMcpContainer) return null;
        if (data.Length >= 4 && data[..4].SequenceEqual("RIFF"u8))
            return AssetWave.Problem(data.ToArray()) is { } wave ? $"Sound \"{sound.Name}\": {wave}" : null;
        return data.Length > 1440000 ? $"Sound \"{sound.Name}\" is longer than the game plays." : null;
    }

    private static void ValidateJsonBudget(ReadOnlySpan<byte> json) =>
        JsonMetadataBudget.Validate(json, AssetPackBudget.JsonTokenLimit, "Asset pack");

    /// <summary>The manifest's fields must have the kinds the reader expects before it is deserialized.</summary>
    private static void ValidateManifestShape(JsonElement root)
    {
        RequireIntegerProperty(root, "Version");
        RequireGuidProperty(root, "Id");
        foreach (var key in new[] { "Name", "Author", "Description" }) RequireProperty(root, key, JsonValueKind.String);
        foreach (var asset in RequireProperty(root, "Assets", JsonValueKind.Array).EnumerateArray())
        {
            RequireGuidProperty(asset, "Id");
            RequireIntegerProperty(asset, "Template");
            foreach (var frame in RequireProperty(asset, "Frames", JsonValueKind.Array).EnumerateArray()) RequireFrameGeometry(frame, true);
            foreach (var clip in RequireProperty(asset, "Clips", JsonValueKind.Array).EnumerateArray())
            {
                RequireIntegerProperty(clip, "Slot");
                foreach (var frame in RequireProperty(clip, "Frames", JsonValueKind.Array).EnumerateArray()) RequireFrameGeometry(frame, false);
            }
            if (asset.TryGetProperty("Icon", out var icon) && icon.ValueKind != JsonValueKind.Null) RequireFrameGeometry(icon, false);
        }
        foreach (var sound in RequireProperty(root, "Sounds", JsonValueKind.Array).EnumerateArray())
            foreach (var key in new[] { "Resource", "Offset", "Length" }) RequireIntegerProperty(sound, key);
        // The optional lists may be absent or null, and every record in them names its span.
        foreach (var list in new[] { "Tiles", "Interface", "Icons", "Cursors", "Menus" })
        {
            if (!root.TryGetProperty(list, out var items) || items.ValueKind == JsonValueKind.Null) continue;
            if (items.ValueKind != JsonValueKind.Array) throw new InvalidDataException($"Asset pack metadata requires {list} (Array).");
            foreach (var item in items.EnumerateArray())
            {
                RequireIntegerProperty(item, "Offset");
                RequireIntegerProperty(item, "Length");
                if (item.TryGetProperty("Hd", out var hd) && hd.ValueKind != JsonValueKind.Null)
                {
                    RequireIntegerProperty(hd, "Offset");
                    RequireIntegerProperty(hd, "Length");
                }
            }
        }
    }

    /// <summary>Warns through Conflicts for every key that more than one pack supplies.</summary>
    private static void Dupe<TKey>(IReadOnlyList<CustomAssetPack> packs, Func<CustomAssetPack, IEnumerable<TKey>> keys,
        Func<TKey, string> describe, List<string> warnings)
    {
        var a = new MergeResult { packs = packs.ToList(), warnings = warnings };
        Conflicts(keys, describe, ref a);
    }

    // ---- writer ----

    /// <summary>One payload record: its bytes, its kind for dedupe, and where its span is stored.</summary>
    private readonly record struct PayloadRecord(byte[] Data, int Kind, Action<int, int> SetSpan);

    /// <summary>Every payload record in the order Decode reads them.</summary>
    private IEnumerable<PayloadRecord> PayloadRecords()
    {
        foreach (var asset in Assets)
            foreach (var frame in asset.DataImages)
            {
                var f = frame;
                yield return new(f.Pixels, 0, (o, l) => { f.Offset = o; f.Length = l; });
                if (f.Hd is { } hd) yield return new(hd.Data, 1, (o, l) => { hd.Offset = o; hd.Length = l; });
            }
        foreach (var tile in Tiles ?? new())
        {
            var t = tile;
            yield return new(t.Pixels, 2, (o, l) => { t.Offset = o; t.Length = l; });
            if (t.Hd is { } hd) yield return new(hd.Data, 3, (o, l) => { hd.Offset = o; hd.Length = l; });
        }
        foreach (var slice in Interface ?? new())
        {
            var s = slice;
            yield return new(s.Pixels, 4, (o, l) => { s.Offset = o; s.Length = l; });
            if (s.Hd is { } hd) yield return new(hd.Data, 5, (o, l) => { hd.Offset = o; hd.Length = l; });
        }
        foreach (var cursor in Cursors ?? new())
        {
            var c = cursor;
            yield return new(c.Record, 6, (o, l) => { c.Offset = o; c.Length = l; });
            if (c.Hd is { } hd) yield return new(hd.Data, 7, (o, l) => { hd.Offset = o; hd.Length = l; });
        }
        foreach (var menu in Menus ?? new())
        {
            var m = menu;
            yield return new(m.Pixels, 8, (o, l) => { m.Offset = o; m.Length = l; });
            if (m.Hd is { } hd) yield return new(hd.Data, 9, (o, l) => { hd.Offset = o; hd.Length = l; });
        }
        foreach (var icon in Icons ?? new())
        {
            var i = icon;
            yield return new(i.Pixels, 10, (o, l) => { i.Offset = o; i.Length = l; });
            if (i.Hd is { } hd) yield return new(hd.Data, 11, (o, l) => { hd.Offset = o; hd.Length = l; });
        }
        foreach (var sound in Sounds)
        {
            var s = sound;
            yield return new(s.Samples, 12, (o, l) => { s.Offset = o; s.Length = l; });
        }
    }

    /// <summary>Every payload array in the order Decode reads them.</summary>
    internal IEnumerable<byte[]> Payloads() => PayloadRecords().Select(r => r.Data);

    /// <summary>Replaces each payload array with the one <paramref name="share"/> gives for it.</summary>
    internal void SharePayloads(Func<byte[], byte[]> share)
    {
        foreach (var asset in Assets)
            foreach (var frame in asset.DataImages)
            {
                frame.Pixels = share(frame.Pixels);
                if (frame.Hd is { } hd) hd.Data = share(hd.Data);
            }
        foreach (var tile in Tiles ?? new()) { tile.Pixels = share(tile.Pixels); if (tile.Hd is { } hd) hd.Data = share(hd.Data); }
        foreach (var slice in Interface ?? new()) { slice.Pixels = share(slice.Pixels); if (slice.Hd is { } hd) hd.Data = share(hd.Data); }
        foreach (var cursor in Cursors ?? new()) { cursor.Record = share(cursor.Record); if (cursor.Hd is { } hd) hd.Data = share(hd.Data); }
        foreach (var menu in Menus ?? new()) { menu.Pixels = share(menu.Pixels); if (menu.Hd is { } hd) hd.Data = share(hd.Data); }
        foreach (var icon in Icons ?? new()) { icon.Pixels = share(icon.Pixels); if (icon.Hd is { } hd) hd.Data = share(hd.Data); }
        foreach (var sound in Sounds) sound.Samples = share(sound.Samples);
    }

    /// <summary>Gives every record its span, identical records of one kind sharing one copy, and returns the unique records in file order.</summary>
    private List<byte[]> LayOut(out long payloadLength)
    {
        var placed = new Dictionary<PayloadKey, int>();
        var unique = new List<byte[]>();
        long offset = 0;
        foreach (var record in PayloadRecords())
        {
            var key = new PayloadKey(record.Data, record.Kind);
            if (!placed.TryGetValue(key, out int at))
            {
                if (offset + record.Data.Length > int.MaxValue) throw new InvalidDataException("The asset pack is too large to write.");
                at = (int)offset;
                placed.Add(key, at);
                unique.Add(record.Data);
                offset += record.Data.Length;
            }
            record.SetSpan(at, record.Data.Length);
        }
        payloadLength = offset;
        return unique;
    }

    private byte[] EncodeManifest(long payloadLength, long limit)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(this);
        if (json.Length > 1024 * 1024) throw new InvalidDataException("The asset pack's metadata exceeds 1 MiB.");
        if (64 + json.Length + payloadLength > limit)
            throw new InvalidDataException($"The asset pack would be {(64 + json.Length + payloadLength + 1024 * 1024 - 1) / (1024 * 1024)} MiB; at most {limit / (1024 * 1024)} MiB can be written.");
        return json;
    }

    private void WriteHeader(Span<byte> header, int manifestLength, long payloadLength, ReadOnlySpan<byte> hash)
    {
        header.Clear();
        Magic.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], Version);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..], manifestLength);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], (int)payloadLength);
        hash.CopyTo(header[20..]);
    }

    public byte[] Encode()
    {
        ValidateEncoding();
        var records = LayOut(out long payloadLength);
        byte[] json = EncodeManifest(payloadLength, Math.Max(MaximumWriteBytes, 64L * 1024 * 1024));
        var bytes = new byte[64 + json.Length + payloadLength];
        json.CopyTo(bytes, 64);
        int at = 64 + json.Length;
        foreach (var data in records) { data.CopyTo(bytes, at); at += data.Length; }
        WriteHeader(bytes.AsSpan(0, 64), json.Length, payloadLength, SHA256.HashData(bytes.AsSpan(64)));
        return bytes;
    }

    /// <summary>SHA-256 of the encoded pack, as the map's reference records it.</summary>
    public string EncodedSha256() => Convert.ToHexString(SHA256.HashData(Encode()));

    public void Save(string path) => SaveStreamed(path);

    /// <summary>
    /// Writes the pack record by record without holding the whole file, checks the written file
    /// with VerifyStream, runs <paramref name="beforeCommit"/>, then swaps it in. Returns the
    /// file's SHA-256.
    /// </summary>
    public string SaveStreamed(string path, Action beforeCommit = null, long maximumBytes = 0)
    {
        ValidateEncoding();
        var records = LayOut(out long payloadLength);
        byte[] json = EncodeManifest(payloadLength, maximumBytes > 0 ? maximumBytes : Math.Max(MaximumWriteBytes, 64L * 1024 * 1024));
        string hash = null;
        AtomicFile.WriteVerified(path, output =>
        {
            var header = new byte[64];
            output.Write(header);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            output.Write(json);
            sha.AppendData(json);
            foreach (var data in records) { output.Write(data); sha.AppendData(data); }
            WriteHeader(header, json.Length, payloadLength, sha.GetHashAndReset());
            output.Position = 0;
            output.Write(header);
        }, written =>
        {
            hash = VerifyStream(written);
            beforeCommit?.Invoke();
        });
        return hash;
    }

    /// <summary>Checks a pack file in full and returns its SHA-256.</summary>
    public static string VerifyStream(FileStream stream)
    {
        var header = new byte[64];
        stream.Position = 0;
        stream.ReadExactly(header);
        CheckHeader(header, stream.Length);
        var bytes = new byte[stream.Length];
        header.CopyTo(bytes, 0);
        stream.ReadExactly(bytes, 64, bytes.Length - 64);
        Verify(bytes);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    public static (CustomAssetPack pack, string hash) LoadWithHash(string path)
    {
        byte[] bytes;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var header = new byte[64];
            // The header is checked before a large file is read whole.
            if (stream.Length >= 64) { stream.ReadExactly(header); stream.Position = 0; }
            CheckHeader(header, stream.Length);
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
        }
        return (Decode(bytes), Convert.ToHexString(SHA256.HashData(bytes)));
    }

    /// <summary>An accumulator for Conflicts: the packs in order and the warnings found.</summary>
    private struct MergeResult
    {
        public List<CustomAssetPack> packs;
        public List<string> warnings;
    }

    /// <summary>An accumulator for Place: bytes counted, whether every span was valid, and the spans.</summary>
    private struct FileLayout
    {
        public long total;
        public bool placed;
        public List<(long, long)> spans;
    }

    /// <summary>The pack's manifest and payload without the checks of Encode, for drafts of unfinished work.</summary>
    internal (byte[] Manifest, byte[] Payload) EncodeParts()
    {
        var records = LayOut(out long payloadLength);
        var payload = new byte[payloadLength];
        int at = 0;
        foreach (var data in records) { data.CopyTo(payload, at); at += data.Length; }
        return (JsonSerializer.SerializeToUtf8Bytes(this), payload);
    }

    /// <summary>A pack from EncodeParts: each record is read back from its span, without the content checks.</summary>
    internal static CustomAssetPack DecodeParts(byte[] manifest, byte[] payload)
    {
        var pack = JsonSerializer.Deserialize<CustomAssetPack>(manifest) ?? throw new InvalidDataException("Missing pack metadata.");
        foreach (var slot in PayloadSlots(pack, payload.Length)) slot.Assign(payload.AsSpan(slot.Offset, slot.Length).ToArray());
        return pack;
    }

    public sealed partial class Definition
    {
        /// <summary>The studio's folder for the asset; null keeps it in the main list.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string StoredGroup { get; set; }
        /// <summary>The kind of object the asset is: the template it is built on.</summary>
        [JsonIgnore] public int Kind => Template;
        /// <summary>The identity drafts and older studios name the asset by.</summary>
        [JsonIgnore] public Guid LegacyId => Id;
    }

    public sealed partial class Frame
    {
        /// <summary>Studio layers kept beside the frame while it is edited; they are not written to the pack.</summary>
        [JsonIgnore] public byte[] HDVariable { get; set; } = Array.Empty<byte>();
        [JsonIgnore] public byte[] ShadowTopVariable { get; set; } = Array.Empty<byte>();
        [JsonIgnore] public byte[] ReflectionVariable { get; set; } = Array.Empty<byte>();
    }

    public sealed partial class Sound
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public AudioFormat Format { get; set; }
        /// <summary>The payload of a sound in the game's own container: the same bytes as Samples.</summary>
        [JsonIgnore] public byte[] LeeMcpBytes { get => Samples; set => Samples = value; }
    }
}
