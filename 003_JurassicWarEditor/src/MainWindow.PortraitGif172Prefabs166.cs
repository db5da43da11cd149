/*
 * Decodes GIF portraits into screen-sized composited frames, warns about still portraits in
 * scripted message events, keeps a JSON prefab library, and cuts, places and previews map prefabs.
 * DecodeGif172 draws every frame onto one shared canvas, honouring each frame's disposal, and
 * snapshots only a sampled subset into bitmaps that the caller then owns. Prefab saves and deletes
 * all go through ChangePrefabLibrary167, which either edits the shown list or reloads the file
 * under a lock before changing and writing it. Placement is armed by BeginPrefabPlacement166,
 * previewed by ShowPrefabGhost166 and committed by PlacePrefabAtClick166 through PlacePrefab166,
 * which keeps the tool armed until a placement succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
	/// <summary>
	/// Returns composited frames the size of the whole screen, with each frame's raw delay value
	/// and whether the animation repeats. On success the caller owns and must dispose the bitmaps.
	/// </summary>
	internal static (List<Bitmap> Frames, List<int> Delays, bool Looping) DecodeGif172(byte[] bytes)
	{
		GifBitmapDecoder decoder = new GifBitmapDecoder(new MemoryStream(bytes),
			BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
		// The declared logical screen is only a starting size; it grows so every frame's offset
		// plus size fits. For example, a 100x80 screen with a frame at left 90 and width 20
		// becomes 110 wide.
		long width = MetadataInt169(decoder.Metadata, "/logscrdesc/Width", 0);
		long height = MetadataInt169(decoder.Metadata, "/logscrdesc/Height", 0);
		foreach (BitmapFrame raw in decoder.Frames)
		{
			var metadata = raw.Metadata as BitmapMetadata;
			width = Math.Max(width, (long)MetadataInt169(metadata, "/imgdesc/Left", 0) + raw.PixelWidth);
			height = Math.Max(height, (long)MetadataInt169(metadata, "/imgdesc/Top", 0) + raw.PixelHeight);
		}
		int count = decoder.Frames.Count;
		// Math.Max keeps the sampler from seeing a zero count; below, a frame is kept when its
		// index is a multiple of stride and fewer than every frames are already kept.
		var (stride, every) = AnimatedPortraits.Subsample(Math.Max(1, count));
		if (width <= 0 || height <= 0)
			throw new InvalidDataException(PortraitFileDamaged172);
		// Refuse a picture whose declared screen is too large before the canvas and
		// the frame bitmaps are allocated.
		if (width * height > GifMaximumPixels172 ||
			width * height * 4 * ((long)every + 2) > GifFrameBudget172)
			throw new InvalidDataException(GifTooLarge172);
		// These int casts are only reached after the pixel limit check, and the budget counts the
		// kept frames plus two more screen buffers: the canvas and the disposal-3 copy.
		int screenWidth = (int)width;
		int screenHeight = (int)height;
		bool looping = false;
		try
		{
			// Only a NETSCAPE2.0 application extension sets looping: bytes 2 and 3 of its data
			// hold the loop count. A count of 1 means play once, and any other count, or missing
			// or short data, means repeat, so a count of 0 gives true.
			byte[] application = decoder.Metadata?.GetQuery("/appext/Application") as byte[];
			if (application is not null && Encoding.ASCII.GetString(application) == "NETSCAPE2.0")
			{
				byte[] payload = decoder.Metadata.GetQuery("/appext/Data") as byte[];
				looping = payload is null || payload.Length < 4 || BitConverter.ToUInt16(payload, 2) != 1;
			}
		}
		catch (Exception ex) when (ex is System.NotSupportedException or
			ArgumentException or InvalidOperationException or
			System.Runtime.InteropServices.COMException)
		{ } // unreadable extension: a one-shot animation.
		// The canvas is BGRA and starts fully transparent; pixels outside any frame stay zero.
		byte[] canvas = new byte[screenWidth * screenHeight * 4];
		List<Bitmap> frames = new List<Bitmap>();
		List<int> delays = new List<int>();
		try
		{
			for (int i = 0; i < count; i++)
			{
				BitmapFrame raw = decoder.Frames[i];
				var metadata = raw.Metadata as BitmapMetadata;
				int left = MetadataInt169(metadata, "/imgdesc/Left", 0);
				int top = MetadataInt169(metadata, "/imgdesc/Top", 0);
				int disposal = MetadataInt169(metadata, "/grctlext/Disposal", 0);
				delays.Add(MetadataInt169(metadata, "/grctlext/Delay", 0));
				FormatConvertedBitmap frame = new FormatConvertedBitmap(raw, PixelFormats.Bgra32, null, 0);
				byte[] pixels = new byte[raw.PixelWidth * raw.PixelHeight * 4];
				frame.CopyPixels(pixels, raw.PixelWidth * 4, 0);
				// Disposal 3 restores the canvas as it was before this frame, so a copy is taken
				// before drawing and swapped back after the snapshot.
				byte[] preserved = disposal == 3 ? (byte[])canvas.Clone() : null;
				// Both loops clip at the screen edge, so a frame reaching past the right or bottom
				// only draws its visible part.
				for (int y = 0; y < raw.PixelHeight && top + y < screenHeight; y++)
				{
					for (int x = 0; x < raw.PixelWidth && left + x < screenWidth; x++)
					{
						int source = (y * raw.PixelWidth + x) * 4;
						int target = ((top + y) * screenWidth + left + x) * 4;
						// Transparent pixels leave the canvas underneath untouched.
						if (pixels[source + 3] < 128)
							continue;
						canvas[target] = pixels[source];
						canvas[target + 1] = pixels[source + 1];
						canvas[target + 2] = pixels[source + 2];
						// Every drawn pixel becomes fully opaque, so with the 128 cutoff a
						// half-transparent source pixel is either dropped or made solid.
						canvas[target + 3] = 255;
					}
				}
				// Every frame is composited, even unsampled ones, so later kept frames still show
				// the right background. With stride 2 and every 3, frames 0, 2 and 4 are kept. The
				// snapshot is taken after drawing and before disposal, so it shows the frame as
				// displayed.
				if (i % stride == 0 && frames.Count < every)
				{
					Bitmap bitmap = new Bitmap(screenWidth, screenHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					// The bitmap joins the list before LockBits so the catch below also disposes
					// it if locking or copying throws.
					frames.Add(bitmap);
					System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
						new System.Drawing.Rectangle(0, 0, screenWidth, screenHeight),
						System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					try
					{
						// Rows are copied one by one because the bitmap's Stride may differ from
						// screenWidth * 4.
						for (int y = 0; y < screenHeight; y++)
							System.Runtime.InteropServices.Marshal.Copy(canvas, y * screenWidth * 4,
								data.Scan0 + y * data.Stride, screenWidth * 4);
					}
					finally
					{
						bitmap.UnlockBits(data);
					}
				}
				// Disposal 2 clears only this frame's rectangle to transparent; the loop clips the
				// bottom and Math.Min clips the right edge.
				if (disposal == 2)
				{
					for (int y = 0; y < raw.PixelHeight && top + y < screenHeight; y++)
						if (left < screenWidth)
							Array.Clear(canvas, ((top + y) * screenWidth + left) * 4,
								Math.Min(raw.PixelWidth, screenWidth - left) * 4);
				}
				else if (disposal == 3 && preserved is not null)
					canvas = preserved;
			}
		}
		catch
		{
			// Anything that goes wrong before the caller sees the frames must free
			// them: the caller cannot reach frames it never received.
			foreach (Bitmap leak in frames)
				leak.Dispose();
			// The bare throw rethrows the original exception after the partial frames are freed.
			throw;
		}
		return (frames, delays, looping);
	}
	
	/// <summary>
	/// Scales the source size, rounds it and clamps each side separately to between 1 and the box,
	/// then centres it. With a 64x32 source, a 100x100 box and scale 2, 128 clamps to 100 and 64
	/// stays, giving (0, 18, 100, 64). Clamping one side alone can change the aspect ratio.
	/// </summary>
	internal static Rectangle FitRectangle172(Bitmap source, int width, int height, double scale)
	{
		int w = Math.Clamp((int)Math.Round(source.Width * scale), 1, width);
		int h = Math.Clamp((int)Math.Round(source.Height * scale), 1, height);
		return new Rectangle((width - w) / 2, (height - h) / 2, w, h);
	}
	
	/// <summary>
	/// Lists a warning for each message event showing a still picture portrait that the picture
	/// check refuses or that has two or more frames. It returns an empty list when the picture
	/// rules are off or when the triggers are not a list.
	/// </summary>
	internal List<string> StillPortraitWarnings172(CustomMapFile.Manifest info)
	{
		List<string> list = new List<string>();
		if (!Fix172Editor.PictureRules || info.Triggers is not List<CustomMapFile.TriggerBox> triggers)
			return list;
		string folder = CurrentDocumentFolder166();
		// The largest frame count an animated message declares for each portrait.
		Dictionary<string, int> cached = triggers.Where(t => t?.Events != null)
			.SelectMany(t => t.Events).Where(e => AnimatedPortraits.IsAnimated(e))
			.GroupBy(e => e.Portrait).ToDictionary(g => g.Key, g => g.Max(e => e.PortraitFrames));
		// Check + frame count, once per reference.
		Dictionary<string, (bool Refused, int Frames)> cache = new Dictionary<string, (bool Refused, int Frames)>();
		for (int i = 0; i < triggers.Count; i++)
			foreach (CustomMapFile.TriggerEvent e in triggers[i]?.Events ?? new List<CustomMapFile.TriggerEvent>())
			{
				if (e?.Kind != "Message" || !Fix166Events.IsPictureHash(e.Portrait) ||
					AnimatedPortraits.IsAnimated(e))
					continue;
				// Only a portrait whose file was found and read gets a verdict cached. A missing
				// or unreadable file is not cached, so it is looked up again for each event that
				// uses it.
				if (!cache.TryGetValue(e.Portrait, out var verdict))
				{
					string path = Fix166Events.FindPicture(e.Portrait, new[] { folder });
					if (path is null)
						continue; // no file found: nothing to check here.
					byte[] bytes;
					try { bytes = File.ReadAllBytes(path); }
					catch (Exception ex) when (ex is IOException or
						System.UnauthorizedAccessException)
					{ continue; }
					// The frame count comes first from the largest count declared by animated
					// messages with the same portrait. Failing that, it comes from the folder
					// index when animated portraits are on, and otherwise it is 0.
					int frames = cached.TryGetValue(e.Portrait, out int f) ? f :
						Fix169Editor.AnimatedPortraits ? AnimatedPortraits.IndexFrames(folder, e.Portrait) : 0;
					cache[e.Portrait] = verdict = (Fix166Events.PictureProblem(bytes) is not null, frames);
				}
				// Events are numbered from 1 in the message.
				string where = $"Scripted event {i + 1} \"{triggers[i].Name}\": ";
				// A refused picture gets only the refusal warning, even if it also has several
				// frames.
				if (verdict.Refused)
					list.Add(where + StillRefused172);
				else if (verdict.Frames >= 2)
					list.Add(where + string.Format(CultureInfo.InvariantCulture,
						StillShowsStrip172, verdict.Frames));
			}
		return list;
	}
    // Prefabs: reusable chunks of a map, saved to the settings folder.
    private static string PrefabPath166
    {
        // In portable mode the library lives in the studio settings folder; otherwise the
        // environment variable chooses the folder, falling back to a JurassicWarEditor folder
        // under local application data.
        get
        {
            if (Fix167Map.PortableTools)
                return Path.Combine(StudioFolders.SettingsFolder, "Prefabs166.json");
            string folder = Environment.GetEnvironmentVariable("JURASSIC_WAR_STUDIO_SETTINGS");
            if (folder is null)
                folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JurassicWarEditor");
            return Path.Combine(folder, "Prefabs166.json");
        }
    }
    // --- Prefabs: a locked update-and-write, so two open windows cannot lose a prefab.
    internal static List<MapPrefab166> SavePrefabToLibrary167(List<MapPrefab166> shown, MapPrefab166 prefab)
    {
        // A save replaces any prefab with the same name, ignoring case, and puts the new one at
        // the end.
        return ChangePrefabLibrary167(shown, list =>
        {
            list.RemoveAll(p => string.Equals(p.Name, prefab.Name, StringComparison.OrdinalIgnoreCase));
            list.Add(prefab);
        });
    }
    internal static List<MapPrefab166> DeletePrefabFromLibrary167(List<MapPrefab166> shown, MapPrefab166 prefab)
    {
        return ChangePrefabLibrary167(shown, list =>
        {
            // Removing by reference works on the shown list. A freshly reloaded list holds
            // different objects, so it falls back to matching the name, ignoring case.
            if (!list.Remove(prefab))
                list.RemoveAll(p => string.Equals(p.Name, prefab.Name, StringComparison.OrdinalIgnoreCase));
        });
    }
    private static List<MapPrefab166> ChangePrefabLibrary167(
        List<MapPrefab166> shown, Action<List<MapPrefab166>> change)
    {
        // Without merging, the shown list is changed and written as it is, replacing whatever
        // another window saved in the meantime. With merging, the file is reloaded under the lock,
        // changed and written, and the returned list is the one callers should show.
        if (!Fix167Map.PrefabMerge)
        {
            change(shown);
            SavePrefabs166(shown);
            return shown;
        }
        // The folder is made before the lock is taken on the library path; the using declaration
        // holds the lock until the method returns, after the save.
        Directory.CreateDirectory(Path.GetDirectoryName(PrefabPath166));
        using PrefabLibraryLock167 gate = new PrefabLibraryLock167(PrefabPath166);
        List<MapPrefab166> latest = LoadPrefabs166();
        change(latest);
        SavePrefabs166(latest);
        return latest;
    }
    internal static List<MapPrefab166> LoadPrefabs166()
    {
        try
        {
            // A missing file or a JSON null gives an empty list; I/O errors are not caught and
            // reach the caller.
            return File.Exists(PrefabPath166)
                ? JsonSerializer.Deserialize<List<MapPrefab166>>(File.ReadAllText(PrefabPath166)) ?? new List<MapPrefab166>()
                : new List<MapPrefab166>();
        }
        catch (JsonException)
        {
            // Never turn an unreadable library into an empty list: saving that empty list
            // would destroy the prefabs the file still holds.
            throw new InvalidOperationException("The prefab library file cannot be read. It was left unchanged.");
        }
    }
    internal static void SavePrefabs166(List<MapPrefab166> prefabs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrefabPath166));
        // The list is written as UTF-8 JSON, creating the folder first when needed.
        AtomicFile.WriteAllBytes(PrefabPath166,
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(prefabs)));
    }
    // Cut a chunk out of the open map: the terrain tiles of the rectangle, the units
    // whose whole footprint lies inside it and the ground items on it, with coordinates
    // relative to its corner. A unit whose asset kind cannot be named stays out.
    internal MapPrefab166 CapturePrefab166(string name, ValueTuple<int, int, int, int> r)
    {
        PwarMap map = _currentMap;
        if (map is null)
            return null;
        // Corners are clamped into the map, and the far corner can never be less than the near
        // one. So r = (5, 5, 2, 9) gives x0 = x1 = 5, one tile wide.
        int x0 = Math.Clamp(r.Item1, 0, map.Width - 1);
        int y0 = Math.Clamp(r.Item2, 0, map.Height - 1);
        int x1 = Math.Clamp(r.Item3, x0, map.Width - 1);
        int y1 = Math.Clamp(r.Item4, y0, map.Height - 1);
        MapPrefab166 prefab = new MapPrefab166
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Prefab" : name.Trim(),
            Width = x1 - x0 + 1,
            Height = y1 - y0 + 1,
            Tileset = map.TilesetId,
        };
        prefab.Terrain = new ushort[prefab.Width * prefab.Height];
        for (int yy = 0; yy < prefab.Height; yy++)
            for (int xx = 0; xx < prefab.Width; xx++)
                prefab.Terrain[yy * prefab.Width + xx] = map.GetBg(x0 + xx, y0 + yy);
        // A unit is captured only if it has an entry at that offset, can be spawned and has a
        // nameable asset kind.
        foreach (int offset in MapStartLocations.Active(map).Reverse())
        {
            UnitEntry unit = _currentUnitEntries.FirstOrDefault(u => u.Offset == offset);
            if (unit is null || !IsSpawnable(unit) || !TryGetAssetKindForUnit(unit, out AssetKind kind))
                continue;
            MapPoint p = MapStartLocations.Position(map, offset);
            if (!MapStartLocations.Footprint(unit.Id, p).All(c => c.X >= x0 && c.X <= x1 && c.Y >= y0 && c.Y <= y1))
                continue;
            prefab.Items.Add(new MapStampItem(kind.ToString(), unit.Id, unit.Tribe,
                p.X - x0, p.Y - y0, CopyUnitPayload(unit), unit.AssetId)
            { ExplicitOriginal = IsExplicitOriginal(offset) });
        }
        // For a ground item, only its origin tile (bytes 1 and 2 of its record) must lie in the
        // rectangle. Its whole 8-byte record is stored as the payload, with no tribe (-1) and an
        // empty asset id.
        foreach (int offset in MapGround166.ItemOffsets(map))
        {
            if (map.OI[offset + 1] >= x0 && map.OI[offset + 1] <= x1
                && map.OI[offset + 2] >= y0 && map.OI[offset + 2] <= y1)
                prefab.Items.Add(new MapStampItem("Item", map.OI[offset], -1,
                    map.OI[offset + 1] - x0, map.OI[offset + 2] - y0,
                    map.OI.AsSpan(offset, 8).ToArray(), Guid.Empty));
        }
        return prefab;
    }
    // Does the whole prefab fit at this tile?
    private bool PrefabFits166(MapPrefab166 prefab, int x, int y)
    {
        // With a 64-wide map and a 10-wide prefab, x = 54 fits (64 <= 64) but x = 55 does not.
        return _currentMap is not null && x >= 0 && y >= 0
            && x + prefab.Width <= _currentMap.Width && y + prefab.Height <= _currentMap.Height;
    }
    internal string PlacePrefab166(MapPrefab166 prefab, int x, int y)
    {
        if (_currentMap is null)
            return null;
        // A terrain array whose length does not match Width x Height is treated as damaged before
        // any tile is touched.
        if (prefab.Width < 1 || prefab.Height < 1 || prefab.Terrain.Length != prefab.Width * prefab.Height)
        {
            FeatureStatus166("This prefab is damaged.");
            return null;
        }
        if (!PrefabFits166(prefab, x, y))
        {
            FeatureStatus166("The prefab does not fit there: it would cross the map edge.");
            return null;
        }
        // With one layer locked, the other is still placed; only when both are locked is the
        // placement refused.
        bool terrainOn = !IsLayerLocked166(MapLayer166.Terrain);
        bool objectsOn = !IsLayerLocked166(MapLayer166.Objects);
        if (!terrainOn && !objectsOn)
        {
            LockRefused166(MapLayer166.Terrain);
            return null;
        }
        // The pack check runs before the edit starts, and again inside it after the terrain writes
        // so items are never written without their pack.
        if (objectsOn && prefab.Items.Any(i => NeedsPackAttachment(i.Kind, i.Id, i.AssetId)))
        {
            FeatureStatus166("Attach the prefab's custom asset pack before placing it in this map.");
            return null;
        }
        int tiles = 0, objects = 0, skipped = 0;
        // A prefab from another terrain set takes this set's tiles of the same role, as a terrain
        // paste does; a tile with no counterpart goes in as it is.
        var conversion = prefab.Tileset != _currentMap.TilesetId ? TerrainConversion() : null;
        // With no conversion, or a tile the conversion rejects, the original tile id is used.
        ushort PrefabTile(ushort tile)
        {
            try { return conversion?.ConvertTile(tile, prefab.Tileset, _currentMap.TilesetId) ?? tile; }
            catch (InvalidDataException) { return tile; }
        }
        // The edit reports whether anything changed. A false result, or a failure with a recorded
        // error, leaves a status message and returns null; the counters are filled by the closure
        // and read afterwards.
        if (!RunMapEdit166("Prefab: " + prefab.Name, () =>
        {
            // Ground first, so an object placement lands on its own footprint.
            if (terrainOn)
                for (int yy = 0; yy < prefab.Height; yy++)
                    for (int xx = 0; xx < prefab.Width; xx++)
                        if (_currentMap.WriteBgIfChanged(x + xx, y + yy,
                            PrefabTile(prefab.Terrain[yy * prefab.Width + xx])))
                            tiles++;
            if (!objectsOn)
                return tiles > 0;
            if (prefab.Items.Any(i => NeedsPackAttachment(i.Kind, i.Id, i.AssetId)))
                throw new InvalidOperationException("Attach the prefab's custom asset pack before placing it in this map.");
            foreach (MapStampItem item in prefab.Items)
            {
                // The payload is checked before anything of this item is written.
                int materialX = x + item.RelX, materialY = y + item.RelY;
                // An item that would land off the map is skipped silently and is not counted in
                // skipped.
                if (materialX < 0 || materialY < 0
                    || materialX >= _currentMap.Width || materialY >= _currentMap.Height)
                    continue;
                // The payload is validated before the stamp, so a bad payload throws before that
                // item writes anything.
                ValidateEditableUnitPayload167(Enum.Parse<AssetKind>(item.Kind, true), item.Id, item.Payload);
                uint position = MapStartLocations.PositionOf(_currentMap, materialX, materialY);
                int offset = ApplyMapStampItem(item, position, out _);
                // A negative offset means the stamp could not place the item, for example on
                // blocked ground or an overlap.
                if (offset < 0)
                    skipped++;
                else
                    objects++;
            }
            return tiles > 0 || objects > 0;
        }))
        {
            FeatureStatus166(_lastMapEditError166 ?? "The prefab is already there: nothing changed.");
            return null;
        }
        string message = $"Placed prefab {prefab.Name}: {tiles} terrain tiles, {objects} objects."
            + (skipped > 0 ? $" {skipped} objects skipped (blocked ground or overlap)." : "")
            + (!terrainOn ? " Terrain is locked and was left unchanged." : "")
            + (!objectsOn ? " Objects are locked and were left unchanged." : "");
        FeatureStatus166(message + " Ctrl+Z undoes it.");
        return message;
    }
    // Arm the prefab stamp tool: the next click on the map chooses the prefab's
    // top-left tile. Hovering previews the footprint, Escape cancels.
    internal void BeginPrefabPlacement166(MapPrefab166 prefab)
    {
        if (_currentMap is null)
            return;
        // Arming switches to the inspect tool and ends any pending paste, so only the prefab tool
        // reacts to the next map click.
        InspectTool_Click(this, new RoutedEventArgs());
        EndPendingPasteForPick167();
        _prefabPlacement166 = prefab;
        FeatureStatus166("Place prefab " + prefab.Name + " · click the top-left tile on the map. Escape cancels.");
    }
    private void CancelPrefabPlacement166()
    {
        _prefabPlacement166 = null;
        ShowPrefabGhost166(null);
        FeatureStatus166("Prefab placement cancelled.");
    }
    private void PlacePrefabAtClick166(int x, int y)
    {
        MapPrefab166 prefab = _prefabPlacement166;
        if (prefab is null)
            return;
        // If placement fails, the tool stays armed and the ghost stays, so the user can click
        // another tile.
        if (PlacePrefab166(prefab, x, y) is not null)
        {
            _prefabPlacement166 = null;
            ShowPrefabGhost166(null);
        }
    }
    private void ShowPrefabGhost166((int X, int Y)? tile)
    {
        if (_overlayCanvas166 is null || MapImage is null)
            return;
        MapPrefab166 prefab = _prefabPlacement166;
        // Without an armed prefab or a hovered tile, the ghost is hidden rather than removed.
        if (prefab is null || tile is not (int tx, int ty))
        {
            if (_prefabGhost166 is not null)
                _prefabGhost166.Visibility = Visibility.Collapsed;
            return;
        }
        // The ghost rectangle is made once and reused, and re-added to the overlay only if it is
        // not already there.
        if (_prefabGhost166 is null)
            _prefabGhost166 = new System.Windows.Shapes.Rectangle
            {
                StrokeThickness = 2,
                IsHitTestVisible = false,
            };
        if (!_overlayCanvas166.Children.Contains(_prefabGhost166))
            _overlayCanvas166.Children.Add(_prefabGhost166);
        bool fits = PrefabFits166(prefab, tx, ty);
        _prefabGhost166.Stroke = fits ? System.Windows.Media.Brushes.Goldenrod : System.Windows.Media.Brushes.IndianRed;
        _prefabGhost166.Fill = new System.Windows.Media.SolidColorBrush(
            fits ? System.Windows.Media.Color.FromArgb(40, 205, 180, 90)
                : System.Windows.Media.Color.FromArgb(50, 205, 92, 92));
        // Tiles are 32 pixels in MapImage coordinates and are translated into overlay coordinates.
        // The minimum of 2 keeps the ghost visible at any zoom.
        System.Windows.Point start = MapImage.TranslatePoint(new System.Windows.Point(tx * 32, ty * 32), _overlayCanvas166);
        System.Windows.Point end = MapImage.TranslatePoint(new System.Windows.Point((tx + prefab.Width) * 32, (ty + prefab.Height) * 32), _overlayCanvas166);
        Canvas.SetLeft(_prefabGhost166, start.X);
        Canvas.SetTop(_prefabGhost166, start.Y);
        _prefabGhost166.Width = Math.Max(2, end.X - start.X);
        _prefabGhost166.Height = Math.Max(2, end.Y - start.Y);
        _prefabGhost166.Visibility = Visibility.Visible;
    }
}
