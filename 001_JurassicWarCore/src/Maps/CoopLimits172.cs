namespace JurassicWar.Core.Maps;

/// <summary>Limits the game sets on the films, pictures, maps and asset packs it sends a co-op partner,
/// and the notes the editor shows when a campaign or map goes past them. Films: 96 MiB each and
/// 96 MiB in all. Pictures: 32 MiB and 64 in all. Everything together fits in a 256 MiB download,
/// maps and asset packs first, then pictures, then films.</summary>
public static class CoopLimits172
{
    /// <summary>Largest film, in bytes, the game will send a co-op partner.</summary>
    public const long FilmMaximum = 100_663_296L;
    /// <summary>Most film data, in bytes, one partner may collect across a campaign's films.</summary>
    public const long FilmTotal = 100_663_296L;
    /// <summary>Most picture data, in bytes, one partner may collect across the pictures of a game.</summary>
    public const long PictureTotal = 32L * 1024 * 1024;
    /// <summary>Most pictures one partner may collect in a game.</summary>
    public const int PicturesMaximum = 64;

    public const string FilmsNote = "Co-op: this campaign has {0} MiB of films, but the game sends a co-op partner at most 96 MiB per film and 96 MiB in all. Films left out play in co-op only when the partner already has them; single player plays every film.";
    public const string MissionFilmNote = "its film ({0} MiB) is left out of co-op downloads.";
    public const string EndingFilmNote = "Ending film ({0} MiB): left out of co-op downloads.";
    public const string FilmPanelNote = "Co-op: this film ({0} MiB) does not fit the game's co-op film transfer (96 MiB per film, 96 MiB for all films), so a co-op partner sees it only if they already have it. Single player plays it.";
    public const string PicturesNote = "Co-op: this campaign's pictures add up to {0} MiB, but the game sends a co-op partner at most 32 MiB of pictures (64 at most). Pictures left out: {1}; the partner sees those messages and briefings without them.";

    /// <summary>Size of the whole co-op download, in bytes.</summary>
    public const long BundleBytes = 256L * 1024 * 1024;

    public const string BundleNote = "Co-op: the maps and asset packs of this campaign take {0} MiB of the game's 256 MiB co-op download, so the films and pictures that do not fit in the rest are left out of it.";
    public const string MapPicturesNote = "Scripted events (multiplayer and co-op): the message portraits of this map add up to {0} MiB, but the game sends the other players at most 32 MiB of pictures with the map (64 at most, within its 256 MiB download). Portraits left out: {1}; those players see the messages without them.";

    private static string MiB(long bytes)
    {
        // 1_048_576 bytes make one MiB, so 100_663_296 prints as "96.0".
        return (bytes / 1_048_576.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Film lines for the campaigns hub and editor.</summary>
    public static List<string> FilmNotes(IReadOnlyList<Film> films)
    {
        var notes = new List<string>();
        // An empty list also returns no notes, since All is true on it.
        if (!Fix172Editor.CoopLimits || films.All(f => f.Sent))
        {
            return notes;
        }
        // The total counts every listed film, sent or not.
        notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, FilmsNote,
            MiB(films.Sum(f => f.Bytes))));
        // The null key is the ending film.
        foreach (var mission in films.Where(f => !f.Sent).GroupBy(f => f.Mission))
        {
            notes.Add(mission.Key is { } m
                ? $"Mission '{m.Name}': " + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    MissionFilmNote, MiB(mission.Sum(f => f.Bytes)))
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, EndingFilmNote,
                    MiB(mission.Sum(f => f.Bytes))));
        }
        return notes;
    }

    /// <summary>The co-op notes for a .jwcampaign file, loaded from disk.</summary>
    public static List<string> CampaignFileNotes(string campaignPath)
    {
        // Only .jwcampaign files get notes, and only while the feature is on.
        if (!Fix172Editor.CoopLimits || !campaignPath.EndsWith(".jwcampaign", StringComparison.OrdinalIgnoreCase))
        {
            return new();
        }
        try
        {
            var campaign = CustomCampaignFile.Load(campaignPath, true);
            var folder = Path.GetDirectoryName(Path.GetFullPath(campaignPath))!;
            // -1 means the download is not counted. Any failure to size it also falls back to -1.
            var bundle = -1L;
            if (Fix173EdData.CoopBundle)
            {
                try { bundle = CustomContentDeployment.AutomaticDownloadSize(campaignPath); }
                catch (Exception ex) when (ex is InvalidDataException or IOException
                    or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
                { bundle = -1; }
            }
            // A mission without a readable map file gives no portraits. Pictures are searched in
            // the campaign folder first, then in the picture folders next to the map.
            var pictures = Pictures(campaign, m => !string.IsNullOrEmpty(m.SourcePath) && File.Exists(m.SourcePath)
                ? CustomMapFile.Load(m.SourcePath).Info : null, m => new[] { folder }.Concat(
                    string.IsNullOrEmpty(m.SourcePath) ? Array.Empty<string>()
                        : Fix167Data.PictureFolders(Path.GetDirectoryName(Path.GetFullPath(m.SourcePath)))), bundle);
            // Pictures take their share of the download before the films do, so films only get
            // what remains.
            var films = Films(campaign, BundleAfterPictures(bundle, pictures));
            var notes = FilmNotes(films);
            var pictureNote = PictureNote(pictures);
            if (pictureNote.Length > 0)
            {
                notes.Add(pictureNote);
            }
            var bundleLine = BundleLine(bundle, films, pictures);
            if (bundleLine is { Length: > 0 })
            {
                notes.Add(bundleLine);
            }
            return notes;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
        {
            // A campaign that cannot be loaded shows no co-op notes rather than an error.
            return new();
        }
    }

    public static string PictureNote(IReadOnlyList<Picture> pictures)
    {
        // Placeholders past 64 are both unsent and invalid, so only the second term counts them.
        // For example, 70 pictures with 3 valid ones left out among the first 64 give 3 + 6 = 9.
        var lost = pictures.Count(p => !p.Sent && p.Valid) + Math.Max(0, pictures.Count - PicturesMaximum);
        return !Fix172Editor.CoopLimits || lost == 0
            ? ""
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, PicturesNote,
                MiB(pictures.Where(p => p.Valid).Sum(p => p.Bytes)), lost);
    }

    /// <summary>The co-op line for one film in the campaigns hub and editor; "" when it is sent.</summary>
    public static string FilmPanelLine(IReadOnlyList<Film> films, CustomCampaignFile.CampaignVideo? video)
    {
        if (!Fix172Editor.CoopLimits || video is null)
        {
            return "";
        }
        // A film matches on either of the video's shas. When neither was listed, for example
        // because the file was missing, hit is empty and the line is "".
        var hit = films.Where(f => f.Sha.Equals(video.Sha256, StringComparison.OrdinalIgnoreCase)
                                   || video.ClassicSha256 is { } classic
                                   && f.Sha.Equals(classic, StringComparison.OrdinalIgnoreCase)).ToList();
        return hit.All(f => f.Sent) ? ""
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, FilmPanelNote,
                MiB(hit.Where(f => !f.Sent).Sum(f => f.Bytes)));
    }
    /// <summary>Bytes each file entry adds to the co-op download besides its own size.</summary>
    public const long Record = 40;
    /// <summary>Fixed bytes the co-op download starts with.</summary>
    public const long Header = 52;

    /// <summary>Gather a campaign's films, the missions' in order and then the ending film, each
    /// counted once, and mark which of them fit the film limits.</summary>
    public static List<Film> Films(CustomCampaignFile campaign)
    {
        return Films(campaign, -1);
    }

    public static List<Film> Films(CustomCampaignFile campaign, long bundleUsed)
    {
        var list = new List<Film>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        // -1 leaves the 256 MiB download out and keeps the film limits alone.
        var bundle = bundleUsed >= 0 && bundleUsed <= BundleBytes
                     && Fix173EdData.CoopBundle;
        void Add(string? sha, string? path, CustomCampaignFile.Mission? mission)
        {
            // The sha is marked seen before the file is looked for. A sha whose file is missing is
            // never listed, and a later entry with the same sha is skipped too.
            if (string.IsNullOrEmpty(sha) || !seen.Add(sha!))
            {
                return;
            }
            long bytes;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return;
                }
                bytes = new FileInfo(path).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return;
            }
            // Comparing against the room left, rather than adding to total, cannot overflow. A
            // film that misses does not raise total, so a smaller film after it can still fit.
            // With 60 MiB taken, a 40 MiB film misses because 40 > 96 − 60.
            var ok = bytes <= FilmMaximum && bytes <= FilmMaximum - total;
            // A film within the film limits can still be left out by the rest of the 256 MiB download.
            var fits = true;
            // Every film is checked on its own against the download, so a later, smaller film can
            // still fit after a larger one failed.
            if (ok && bundle && bundleUsed + Record + bytes > BundleBytes)
            {
                ok = false;
                fits = false;
            }
            if (ok)
            {
                total += bytes;
                if (bundle)
                {
                    bundleUsed += Record + bytes;
                }
            }
            // Bundle is true only for a film that passed the film limits and then failed the
            // download.
            list.Add(new Film(sha!, mission, bytes, ok, Bundle: !fits));
        }
        foreach (var mission in campaign.Missions)
        {
            if (mission.Video is { } video)
            {
                Add(video.Sha256, video.SourcePath, mission);
                Add(video.ClassicSha256, video.ClassicSourcePath, mission);
            }
        }
        if (campaign.EndVideo is { } ending)
        {
            Add(ending.Sha256, ending.SourcePath, null);
            Add(ending.ClassicSha256, ending.ClassicSourcePath, null);
        }
        return list;
    }

    public static List<Picture> Pictures(CustomCampaignFile campaign,
        Func<CustomCampaignFile.Mission, CustomMapFile.Manifest?> mapInfo,
        Func<CustomCampaignFile.Mission, IEnumerable<string>> folders)
    {
        return Pictures(campaign, mapInfo, folders, -1);
    }

    /// <summary>Gather the pictures a campaign sends a co-op partner, mission by mission: the mission's
    /// own picture first, then the map's portraits, each counted once. Every picture past 64 is left
    /// out, bad pictures are marked invalid, and valid ones are sent while they fit the 32 MiB and the
    /// rest of the 256 MiB download.</summary>
    public static List<Picture> Pictures(CustomCampaignFile campaign,
        Func<CustomCampaignFile.Mission, CustomMapFile.Manifest?> mapInfo,
        Func<CustomCampaignFile.Mission, IEnumerable<string>> folders,
        long bundleBase)
    {
        var list = new List<Picture>();
        // Picture hashes are matched case-sensitively, while film shas ignore case.
        var sent = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        // bundleBase is what the maps, asset packs and header already take; -1 leaves the download out.
        var tail = new PictureTail(bundleBase);
        foreach (var mission in campaign.Missions)
        {
            var asked = new List<string>();
            if (Fix166Events.IsPictureHash(mission.Picture))
            {
                asked.Add(mission.Picture!);
            }
            CustomMapFile.Manifest? info = null;
            try
            {
                info = mapInfo(mission);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException
                or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
            }
            if (info is not null)
            {
                asked.AddRange(Fix166Events.MapPictures(info));
            }
            List<string>? folderList = null;
            foreach (var hash in asked)
            {
                if (!sent.Add(hash))
                {
                    continue;
                }
                // The cap counts every distinct hash listed so far, including invalid and left-out
                // pictures. Duplicates are skipped before it is reached.
                if (list.Count >= PicturesMaximum)
                {
                    list.Add(new Picture(hash, 0, false, false));
                    continue;
                }
                // The folders are built only when one of this mission's pictures first needs
                // looking up.
                folderList ??= folders(mission).ToList();
                byte[]? data = null;
                try
                {
                    var path = Fix166Events.FindPicture(hash, folderList);
                    if (path is not null)
                    {
                        data = File.ReadAllBytes(path);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
                // A picture that cannot be found or read is invalid with 0 bytes, and it is not
                // counted as lost.
                var valid = data is not null && TransferOk(data);
                // Only valid pictures count toward the 32 MiB, then toward the 256 MiB download.
                var fits = valid && data!.Length <= PictureTotal - total;
                // Fits must be called even when fits is false, so the tail sees every picture in
                // order.
                var bundle = tail.Fits(fits, data?.Length ?? 0);
                fits = fits && bundle;
                if (fits)
                {
                    total += data!.Length;
                }
                list.Add(new Picture(hash, data?.Length ?? 0, fits, valid, !bundle));
            }
        }
        return list;
    }

    /// <summary>Bytes of the co-op download taken once the maps, asset packs and header and then the
    /// sent pictures are in; -1 when bundleBase is -1.</summary>
    public static long BundleAfterPictures(long bundleBase, IReadOnlyList<CoopLimits172.Picture> pictures)
    {
        // Each sent picture adds its record as well as its bytes. A 200 MiB base with two sent 1
        // MiB pictures gives 200 MiB + 2 × (40 + 1 MiB).
        return bundleBase < 0 ? -1
            : bundleBase + pictures.Where(p => p.Sent).Sum(p => Record + p.Bytes);
    }

    private static long FileBytes(string? path)
    {
        try
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return 0;
        }
    }

    /// <summary>The 256 MiB download as one line for the panels, when it leaves a film or picture out;
    /// "" otherwise.</summary>
    public static string BundleLine(long bundleBase, IReadOnlyList<CoopLimits172.Film> films, IReadOnlyList<CoopLimits172.Picture> pictures)
    {
        // The line appears only when some film or picture carries the Bundle flag.
        if (!Fix173EdData.CoopBundle || bundleBase < 0 || bundleBase > BundleBytes
            || !films.Any(f => f.Bundle) && !pictures.Any(p => p.Bundle))
        {
            return "";
        }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, BundleNote, MiB(bundleBase));
    }

    /// <summary>The portraits a map sends the other players, as one note line when some of them are
    /// left out by the 32 MiB / 64 picture limits or the 256 MiB download; "" outside the feature or
    /// when none would be lost.</summary>
    public static string MapPictureNote(CustomMapFile.Manifest info, IEnumerable<string> folders, long bundleBase)
    {
        // This note depends on the download feature alone, not on the co-op limits switch.
        if (!Fix173EdData.CoopBundle)
        {
            return "";
        }
        var list = new List<Picture>();
        var sent = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        var tail = new PictureTail(bundleBase);
        var folderList = folders.ToList();
        foreach (var hash in Fix166Events.MapPictures(info))
        {
            if (!sent.Add(hash))
            {
                continue;
            }
            if (list.Count >= PicturesMaximum)
            {
                list.Add(new Picture(hash, 0, false, false));
                continue;
            }
            byte[]? data = null;
            try
            {
                var path = Fix166Events.FindPicture(hash, folderList);
                if (path is not null)
                {
                    data = File.ReadAllBytes(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            var valid = data is not null && TransferOk(data);
            var fits = valid && data!.Length <= PictureTotal - total;
            var bundle = tail.Fits(fits, data?.Length ?? 0);
            fits = fits && bundle;
            if (fits)
            {
                total += data!.Length;
            }
            list.Add(new Picture(hash, data?.Length ?? 0, fits, valid, !bundle));
        }
        var lost = list.Count(p => !p.Sent && p.Valid) + Math.Max(0, list.Count - PicturesMaximum);
        return lost == 0
            ? ""
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, MapPicturesNote,
                MiB(list.Where(p => p.Valid).Sum(p => p.Bytes)), lost);
    }

    /// <summary>Bytes of the co-op download a map and its asset packs take, header included.</summary>
    public static long MapBundleBase(string mapPath, CustomMapFile.Manifest info)
    {
        // A 10 MiB map with one 5 MiB pack gives 52 + 40 + 10 MiB + 40 + 5 MiB.
        long total = Header + Record + FileBytes(mapPath);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in info.AssetPacks ?? new())
        {
            // Packs with neither sha nor path share the key "", so only the first of them is
            // counted.
            if (pack is not null && seen.Add(pack.Sha256 ?? pack.SourcePath ?? ""))
            {
                total += Record + FileBytes(pack.SourcePath);
            }
        }
        return total;
    }

    /// <summary>Bytes of the co-op download a campaign's maps and asset packs take before its pictures:
    /// the campaign file, then each mission's map, asset packs and sound pack, each counted once.</summary>
    public static long CampaignBundleBase(CustomCampaignFile campaign,
        Func<CustomCampaignFile.Mission, CustomMapFile.Manifest?> mapInfo)
    {
        // The campaign file is sized by its JSON serialization, not by the file on disk.
        long total = Header + Record + System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(campaign).Length;
        var maps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var packs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mission in campaign.Missions)
        {
            // A map is keyed by its sha, or by its path when it has none. A map with no file still
            // adds its 40-byte record.
            if ((!string.IsNullOrEmpty(mission.MapSha256) ? maps.Add(mission.MapSha256!) : maps.Add(mission.SourcePath ?? "")))
            {
                total += Record + FileBytes(mission.SourcePath);
            }
            CustomMapFile.Manifest? info = null;
            try { info = mapInfo(mission); }
            catch (Exception ex) when (ex is InvalidDataException or IOException
                or UnauthorizedAccessException or System.Text.Json.JsonException) { }
            // The sound pack shares one seen-set with the asset packs across the whole campaign,
            // so a pack used by several missions counts once.
            foreach (var pack in (info?.AssetPacks ?? new()).Append(mission.SoundPack))
            {
                if (pack is not null && packs.Add(pack.Sha256 ?? pack.SourcePath ?? ""))
                {
                    total += Record + FileBytes(pack.SourcePath);
                }
            }
        }
        return total;
    }

    // Running count of the 256 MiB download for pictures: once one does not fit, none after it does.
    private sealed class PictureTail
    {
        private long _used;
        private readonly bool _on;
        private bool _stopped;

        public PictureTail(long bundleBase)
        {
            _used = bundleBase;
            _on = bundleBase >= 0 && bundleBase <= BundleBytes
                  && Fix173EdData.CoopBundle;
        }

        public bool Fits(bool fits, long bytes)
        {
            // Invalid pictures and pictures over the 32 MiB take no download room and are never
            // flagged as left out by it.
            if (!_on || !fits)
            {
                return true;
            }
            // After the first picture misses the download, every later picture is left out as
            // well, even one small enough to fit.
            if (_stopped || _used + Record + bytes > BundleBytes)
            {
                _stopped = true;
                return false;
            }
            _used += Record + bytes;
            return true;
        }
    }

    /// <summary>Whether a picture is a bitmap the game will send: "BM" signature, at most 4 MiB, a
    /// header the game accepts, 24 or 32 bits uncompressed, 8 to 4096 pixels wide and 8 to 512 high,
    /// and all its pixel rows inside the file.</summary>
    public static bool TransferOk(byte[] b)
    {
        if (b.Length < 54 || b.Length > 1024 * 1024 * 4 || b[0] != (byte)'B' || b[1] != (byte)'M')
        {
            return false;
        }
        var headerSize = BitConverter.ToInt32(b, 18);
        var height = BitConverter.ToInt32(b, 22);
        var depth = BitConverter.ToUInt16(b, 28);
        if (!Fix166Events.BmpHeaderOk172(b) || (depth != 24 && depth != 32) || BitConverter.ToInt32(b, 30) != 0)
        {
            return false;
        }
        // Math.Abs throws OverflowException on int.MinValue, so that height is turned away first.
        // A negative height, meaning top-down rows, passes with its absolute value.
        if (headerSize < 8 || headerSize > 4096 || height == int.MinValue)
        {
            return false;
        }
        var frameHeight = Math.Abs(height);
        if (frameHeight < 8 || frameHeight > 512)
        {
            return false;
        }
        var pictureOffset = BitConverter.ToUInt32(b, 10);
        // The value held in headerSize is used as the pixel count of one row.
        var rowSize = ((long)headerSize * depth + 31) / 32 * 4;
        // pictureOffset is checked against the length before it is subtracted, so the room left
        // for rows is never negative. Each row is padded to 4 bytes: 100 × 24 bits gives (2400 +
        // 31) / 32 × 4 = 300 bytes per row.
        return pictureOffset >= 54 && pictureOffset <= b.Length && rowSize * frameHeight <= b.Length - pictureOffset;
    }

    /// <summary>A film, its mission (none for the ending film), and whether it is sent to a co-op
    /// partner or left out by the 256 MiB download.</summary>
    public sealed record Film(string Sha, CustomCampaignFile.Mission? Mission, long Bytes, bool Sent, bool Bundle = false);

    /// <summary>A picture, whether it is sent to a co-op partner, whether it passes the game's
    /// picture check, and whether the 256 MiB download left it out.</summary>
    public sealed record Picture(string Sha, long Bytes, bool Sent, bool Valid = true, bool Bundle = false);
}
