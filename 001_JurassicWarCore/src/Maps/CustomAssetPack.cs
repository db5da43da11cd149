/*
 * Reads and checks a binary asset pack laid out as a 64-byte header, a JSON manifest and a payload
 * of raw records. The header holds an 8-byte magic, a version, the manifest and payload lengths, a
 * SHA-256 of everything after the header, and twelve bytes that must be zero. Decode and Verify
 * both run DecodeContent, which checks the header, parses and normalises the manifest, then walks
 * PayloadSlots to slice each record out of the payload. Decode stores a copy of each slice on its
 * manifest object, while Verify runs the same checks and keeps nothing. GameWarnings and
 * MapPackWarnings report limits on what the game will show, not damage to the file.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JurassicWar.Core.Maps;

public sealed partial class CustomAssetPack
{
    // These warnings describe what the game can visibly use with the selected
    // game folder, so they do not belong in Validate(), whose contract is
    // "is this file intact".
    public List<string> GameWarnings(string? gameFolder = null)
    {
        // An empty list means there is nothing to warn about.
        var result = new List<string>();
        if (HdFrameCount > MaximumHdCustomFrames)
            result.Add($"This pack has HD artwork for {HdFrameCount} frames; the game shows HD art for " +
                $"at most 2,048 custom frames in a battle (the others use their Classic pixels).");
        // Only applies while the Fix164.PackRules gate is on; the message switches between
        // singular and plural wording on the icon count.
        if (Fix164.PackRules && IconHdCount > 0)
            result.Add(IconHdCount == 1
                ? "1 production icon has HD artwork; the game draws production icons from their Classic pixels, so it is not shown."
                : $"{IconHdCount} production icons have HD artwork; the game draws production icons from their Classic pixels, so it is not shown.");

        // v7: HD cursor art needs the game's HD\menu-cursors.jwcu. Without it
        // the HD view shows the 32 x 32 cursors, so say so up front.
        if (Cursors?.Any(c => c?.Hd != null) == true && gameFolder != null &&
            !File.Exists(Path.Combine(gameFolder, "HD", "menu-cursors.jwcu")))
            result.Add("HD cursor art needs the game's HD\\menu-cursors.jwcu; this game folder has " +
                "none, so the HD view shows the 32 x 32 cursors.");
        // HdArtNotice gets three inputs: whether any menu has HD art, whether any HD sidebar frame
        // is one that InterfaceFrame.HdNeeds149 flags, and the game version read from the folder.
        // It returns null when there is nothing to say.
        string? hdWarning = NativeFeatureGates.HdArtNotice(
            Menus?.Any(m => m?.Hd != null) == true,
            (Interface ?? new()).Any(f => f?.Hd != null && InterfaceFrame.HdNeeds149(f.Frame)),
            NativeFeatureGates.GameVersion(gameFolder));
        if (hdWarning != null) result.Add(hdWarning);
        return result;
    }

	/// <summary>Warnings for entries that repeat across the packs a map uses
	/// and for their combined HD frame budget.</summary>
    public static List<string> MapPackWarnings(IReadOnlyList<CustomAssetPack> packs)
    {
        var warnings = new List<string>();
        // Dupe compares the keys each selector yields across all the packs, skipping null lists
        // and null entries. Terrain is keyed by (Set, Tile), and the label shows the set 1-based,
        // so set 0 tile 5 reads "Terrain 1 tile 5".
        Dupe(packs, p => (p.Tiles ?? new()).Where(t => t != null)
            .Select(t => (t.Set, t.Tile)),
            k => $"Terrain {k.Set + 1} tile {k.Tile}", warnings);
        // A sidebar cell is a (tribe, frame) pair.
        Dupe(packs, p => (p.Interface ?? new()).Where(f => f != null)
            .Select(f => (f.Tribe, f.Frame)),
            k => $"Tribe {k.Tribe + 1} sidebar frame {k.Frame + 1}", warnings);
        // Icons are keyed by sprite index alone and shown 1-based.
        Dupe(packs, p => (p.Icons ?? new()).Where(i => i != null)
            .Select(i => i.Sprite), k => $"Icon {k + 1}", warnings);
        warnings.AddRange(Fix165.SharedIdentityWarnings(packs));
        // The HD budget is checked against the combined total, so two packs that each pass
        // GameWarnings can still warn together here.
        int hd = packs.Sum(p => p.HdFrameCount);
        if (hd > MaximumHdCustomFrames)
            warnings.Add($"The map's packs have HD artwork for {hd} frames; the game shows HD art for at most " +
                $"2,048 custom frames in a battle (the others use their Classic pixels).");
        return warnings;
    }

    /// <summary>
    /// The hash that LoadWithHash also returns is dropped.
    /// </summary>
    public static CustomAssetPack Load(string path)
        => LoadWithHash(path).pack;
    public static CustomAssetPack Decode(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // Passing true makes DecodeContent keep copies of the payload records on the returned
            // pack.
            return DecodeContent(bytes, true);
        }
        catch (Exception e) when (CustomCampaignFile.IsMalformedJson(e))
        {
            // Only exceptions that IsMalformedJson accepts are rewrapped; other failures,
            // including InvalidDataException from the checks, propagate unchanged.
            throw new InvalidDataException("Invalid asset pack metadata. Check its JSON syntax, text encoding and field types.", e);
        }
    }
    public static void Verify(ReadOnlySpan<byte> bytes)
    {
        // Passing false runs every header, manifest and payload check but assigns nothing, and the
        // decoded pack is discarded.
        try { DecodeContent(bytes, false); }
        catch (Exception e) when (CustomCampaignFile.IsMalformedJson(e))
        { throw new InvalidDataException("Invalid asset pack metadata. Check its JSON syntax, text encoding and field types.", e); }
    }

	private static void CheckHeader(ReadOnlySpan<byte> header, long length)
	{
		// The header is accepted only if the length is between 64 bytes and 1 GiB, the magic
		// matches, the version is in 1..MaximumVersion and bytes 52-63 are zero. The length test
		// comes first and short-circuits, so the slices never read past a short buffer. The "newer
		// pack" text is used only when the header is otherwise well formed and just the version is
		// too high.
		if (length < 64 || length > 1024 * 1024 * 1024 || !header[..8].SequenceEqual(Magic) ||
			BinaryPrimitives.ReadInt32LittleEndian(header[8..]) < 1 || BinaryPrimitives.ReadInt32LittleEndian(header[8..]) > MaximumVersion ||
			header.Slice(52, 12).ContainsAnyExcept((byte)0))
			throw new InvalidDataException(Fix166Assets.AssetMessages && length >= 64 &&
				header[..8].SequenceEqual(Magic) && BinaryPrimitives.ReadInt32LittleEndian(header[8..]) > MaximumVersion &&
				!header.Slice(52, 12).ContainsAnyExcept((byte)0)
				? Fix166Assets.NewerPackText(BinaryPrimitives.ReadInt32LittleEndian(header[8..]), MaximumVersion)
				: "Unsupported asset pack header.");
	}

	private static CustomAssetPack DecodeContent(ReadOnlySpan<byte> bytes, bool keep)
	{
		CheckHeader(bytes, bytes.Length);
		int manifestLength = BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]);
		int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]);
		// The manifest must be 2 bytes to 1 MiB, and the three parts must add up exactly; the sum
		// is widened to long so it cannot overflow int. For example, a 500-byte manifest with a
		// 1000-byte payload requires a 1564-byte file. The hash covers the manifest and payload
		// from byte 64 on.
		if (manifestLength < 2 || manifestLength > 1024 * 1024 || payloadLength < 0 ||
			(long)manifestLength + payloadLength + 64 != bytes.Length ||
			!SHA256.HashData(bytes[64..]).AsSpan().SequenceEqual(bytes.Slice(20, 32)))
			throw new InvalidDataException("Asset pack is truncated or has a failed checksum.");
        // The header is passed along so the manifest's version can be compared with it.
        var pack = DecodeManifest(bytes[..64], bytes.Slice(64, manifestLength), payloadLength);
		var payload = bytes[(64 + manifestLength)..];
        // assign every validated payload record
        foreach (var slot in PayloadSlots(pack, payload.Length))
        {
            // PayloadSlots is lazy, so each record's bounds checks run just before that record is
            // sliced. A bad record therefore throws after earlier ones have been assigned, but the
            // pack is then never returned.
            var data = payload.Slice(slot.Offset, slot.Length);
            var wrong = slot.Check?.Invoke(data);
            if (wrong != null) throw new InvalidDataException(wrong);
            // The copy is needed because the span points into the caller's buffer.
            if (keep) slot.Assign(data.ToArray());
        }
		return pack;
	}

    private static CustomAssetPack DecodeManifest(ReadOnlySpan<byte> header, ReadOnlySpan<byte> json, int payloadLength)
    {
        // The size budget is enforced before any parsing work is done.
        ValidateJsonBudget(json);
        using var document = JsonDocument.Parse(json.ToArray());
        // Duplicate properties are rejected on the parsed tree before deserialising, so a repeated
        // key cannot be silently resolved.
        CustomCampaignFile.RejectDuplicateProperties(document.RootElement);
        ValidateManifestShape(document.RootElement);
        var pack = JsonSerializer.Deserialize<CustomAssetPack>(document.RootElement)
            ?? throw new InvalidDataException("Missing pack metadata.");
        // The manifest version must equal the header version, so one cannot be edited without the
        // other.
        if (pack.Version != System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header[8..]))
            throw new InvalidDataException("Asset pack header and manifest versions disagree.");
        // Fields from newer formats are cleared so that values present in an older pack have no
        // effect.
        if (pack.Version < 11) // these fields did not exist before version 11
        {
            foreach (var asset in pack.Assets ?? new())
                if (asset != null) { asset.TierCosts = null; asset.ProducedTierCosts = null; }
        }
        if (pack.Version < 12) // HD shading / held-until-recharge / one-shot not in these packs
        {
            foreach (var asset in pack.Assets ?? new())
            {
                if (asset == null) continue;
                asset.HdShadow = null;
                foreach (var clip in asset.Clips ?? new())
                    if (clip != null) { clip.Phase = null; clip.Once = null; }
            }
        }
        else pack.LeanHdCharge = true; // v12 declared its HD charge figure
        // Content is validated after the version normalisation, so cleared fields are not checked.
        pack.ValidateContent(true, payloadLength);
        return pack;
    }

    /// <summary>
    /// Each slot carries an offset, a length, an optional check that returns error text or null,
    /// and a setter. Slots are yielded in this order: asset frames each followed by their HD data,
    /// then tiles, sidebar slices, cursors, menus, icons, and finally sounds.
    /// </summary>
    private static IEnumerable<PayloadSlot> PayloadSlots(CustomAssetPack pack, int payloadLength)
    {
        if (pack.Assets == null || pack.Sounds == null) throw new InvalidDataException("Missing pack assets or sounds.");
        foreach (var asset in pack.Assets)
        {
            if (asset?.Frames == null || asset.Clips == null || asset.Clips.Any(c => c?.Frames == null)) throw new InvalidDataException("Missing asset frames.");
            foreach (var frame in asset.DataImages)
            {
                // Classic frame data must lie inside the payload and be 1 byte to 256 KiB.
                if (frame == null || frame.Offset < 0 || frame.Length < 1 ||
                    (long)frame.Offset + frame.Length > payloadLength || frame.Length > 256 * 1024) throw new InvalidDataException("Invalid frame data bounds.");
                // Each setter captures its own local copy of the loop variable.
                var f = frame;
                yield return new PayloadSlot(frame.Offset, frame.Length, null, d => f.Pixels = d);
                if (frame.Hd is { } hdFrame)
                {
                    if (hdFrame.Offset < 0 || hdFrame.Length < 1 ||
                        (long)hdFrame.Offset + hdFrame.Length > payloadLength) throw new InvalidDataException("Invalid HD frame data bounds.");
                    // the exact size derives from the declared dims
                    int samples = hdFrame.Width * hdFrame.Height;
                    // The expected sample count comes from the declared size; for example, a 40 x
                    // 30 HD frame passes 1200 to MaterialProblem.
                    yield return new PayloadSlot(hdFrame.Offset, hdFrame.Length,
                        d => HdArt.MaterialProblem(d, samples),
                        d => hdFrame.Data = d);
                }
            }
        }
        foreach (var tile in pack.Tiles ?? new())
        {
            // A terrain tile's Classic data must be exactly 1024 bytes.
            if (tile == null || tile.Offset < 0 || tile.Length != 1024 || (long)tile.Offset + tile.Length > payloadLength) throw new InvalidDataException("Invalid terrain tile data bounds.");
            var t = tile;
            yield return new PayloadSlot(tile.Offset, tile.Length, null, d => t.Pixels = d);
            if (tile.Hd is { } hd)
            {
                // Terrain HD data is checked against a fixed count of 16384 samples rather than
                // one taken from its length.
                yield return new PayloadSlot(hd.Offset, hd.Length, d => NoTeamColourProblem(d, 16384) ? "Terrain HD artwork takes no team colour." : null,
                    d => hd.Data = d);
            }
        }
        foreach (var slice in pack.Interface ?? new())
        {
            var s = slice;
            yield return new PayloadSlot(slice.Offset, slice.Length, null, d => s.Pixels = d);
            // Sidebar HD data takes its sample count from its own length divided by 6, so 600
            // bytes are checked as 100 samples.
            if (slice.Hd is { } hd)
                yield return new PayloadSlot(hd.Offset, hd.Length, d => NoTeamColourProblem(d, d.Length / 6) ? "Sidebar HD artwork takes no team colour." : null,
                    d => hd.Data = d);
        }
        // v7 cursors and menus
        foreach (var cursor in pack.Cursors ?? new())
        {
            var c = cursor;
            // Cursor records and their HD data are stored without any content check.
            yield return new PayloadSlot(cursor.Offset, cursor.Length, null, d => c.Record = d);
            if (cursor.Hd is { } hd)
                yield return new PayloadSlot(hd.Offset, hd.Length, null, d => hd.Data = d);
        }
        foreach (var menu in pack.Menus ?? new())
        {
            var m = menu;
            yield return new PayloadSlot(menu.Offset, menu.Length, null, d => m.Pixels = d);
            if (menu.Hd is { } hd)
                yield return new PayloadSlot(hd.Offset, hd.Length, d => NoTeamColourProblem(d, d.Length / 6) ? "Menu picture HD artwork takes no team colour." : null,
                    d => hd.Data = d);
        }
        foreach (var icon in pack.Icons ?? new())
        {
            var i = icon;
            // For example, an 8 x 8 icon gives 8 * 8 * 16 = 1024 samples for its HD check.
            int samples = icon.Width * icon.Height * 16;
            yield return new PayloadSlot(icon.Offset, icon.Length, null, d => i.Pixels = d);
            if (icon.Hd is { } hd) // exact size derives from the declared dims
                yield return new PayloadSlot(hd.Offset, hd.Length, d => HdArt.MaterialProblem(d, samples),
                    d => hd.Data = d);
        }
        foreach (var sound in pack.Sounds)
        {
            // The size cap depends on the Fix164.PackWav gate: AssetWave.MaximumWaveSlice(48000)
            // while it is on, otherwise 1,440,000 bytes.
            if (sound == null || sound.Offset < 0 || sound.Length < 1 ||
                (long)sound.Offset + sound.Length > payloadLength ||
                sound.Length > (Fix164.PackWav ? AssetWave.MaximumWaveSlice(48000) : 1440000)) throw new InvalidDataException("Invalid sound data bounds.");
            var s = sound;
            // Sound content is checked by SoundPayloadProblem only while that same gate is on.
            yield return new PayloadSlot(sound.Offset, sound.Length,
                Fix164.PackWav ? d => SoundPayloadProblem(sound, d) : null,
                d => s.Samples = d);
        }
    }
}
