/*
 * Renders map objects from a map snapshot into Skia images and caches each distinct sprite and
 * tribe variant until the artwork is disposed. A named mutex, shared across processes, serialises
 * work on one stamp-library path. A preview library builds minimaps and keeps one terrain colour
 * table per tileset. The rest are data shapes for window layout, scatter strokes, recovery offers,
 * symmetry options and a clipboard payload that is serialised between instances.
 */
using SkiaSharp;
using JurassicWar.Core;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using System.IO;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using Forms = System.Windows.Forms;
using Shapes = System.Windows.Shapes;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    private sealed record WindowLayout166(double Left, double Top, double Width, double Height, bool Maximized);
    private sealed record WorkflowTarget(AssetKind Kind, int Id, int Offset, int X, int Y);
    /// <summary>
    /// Mutable state for one stroke. The required members must be supplied at creation, while Last
    /// starts null, Visited starts empty and Placed starts at zero.
    /// </summary>
    private sealed class ScatterStroke166
    {
        public required BrushStroke Mutation;
        public required Random Random;
        public required HashSet<int> Occupied;
        public (int X, int Y)? Last;
        public readonly HashSet<int> Visited = [];
        public int Placed;
    }

    private sealed class SnapshotMapArtwork : IDisposable
    {
        private readonly TrsSheet _retail;
        private readonly PwarPalette _palette;
        private readonly CustomMapFile.Manifest _info;
        private readonly Dictionary<int, CustomAssetPack.Definition> _global;
        private readonly Dictionary<Guid, CustomAssetPack.Definition> _independent;
        /// <summary>
        /// Keyed by template, asset id, original flag and tribe, because any of these can change
        /// the decoded pixels or the chosen sprite.
        /// </summary>
        private readonly Dictionary<(int, Guid, bool, byte), (SKImage Image, int Ox, int Oy)> _images = [];

        public SnapshotMapArtwork(TrsSheet retail, PwarPalette palette, CustomMapFile snapshot)
        {
            _retail = retail;
            _palette = palette;
            _info = snapshot.Info;
            // The read scope only lasts for the constructor, so every pack is read and validated
            // inside it.
            using var dependencyScope = AssetPackDependencies.BeginReadScope();
            var validatedPacks = AssetPackDependencies.ReadPacks(snapshot.Info.AssetPacks).Select(p => p.Pack).ToArray();
            var packs = validatedPacks.SelectMany(p => p.Assets).ToArray();
            // ToDictionary throws if two non-independent definitions share a Template.
            _global = packs.Where(d => !d.Independent)
                           .ToDictionary(d => d.Template);
            _independent = JurassicWar.Core.Maps.Fix165.SharedIds
                ? JurassicWar.Core.Maps.Fix165.UniqueIndependent(validatedPacks)
                : packs.Where(d => d.Independent).ToDictionary(d => d.Id);
        }

        public void Draw(SKCanvas canvas, int template, Guid asset, bool original, byte tribe, int x, int y)
        {
            var cacheKey = (template, asset, original, tribe);
            if (!_images.TryGetValue(cacheKey, out var cached))
            {
                // Original requests skip pack definitions and fall back to retail art. A non-empty
                // asset id looks in the independent table, otherwise the template looks in the
                // global table, and a missing entry gives null.
                var definition = original ? null : asset switch
                {
                    _ when asset != Guid.Empty => _independent.GetValueOrDefault(asset),
                    _ => _global.GetValueOrDefault(template)
                };
                // A template above 48 with no asset uses a fixed retail index. For example,
                // template 50 gives 2808 + 11 = 2819.
                int sprite = template > 48 && asset == Guid.Empty ? 2808 + (template - 39) : RepresentativeSpriteForDefinition(template, definition);
                // LastOrDefault over preview frames followed by representative frames makes a
                // matching representative frame win over a preview one.
                var frame = definition?.PreviewFrames.Concat(definition.RepresentativeFrames).LastOrDefault(f => CustomAssetPack.SpriteIndex(template, f.Slot) == sprite);
                int w, h, ownX, ownY;
                byte[] pixels;
                if (frame is not null) { w = frame.Width; h = frame.Height; ownX = frame.X; ownY = frame.Y; pixels = frame.Pixels; }
                else { var retail = _retail.Sprites[sprite]; w = retail.Width; h = retail.Height; ownX = retail.Ox; ownY = retail.Oy; pixels = _retail.GetIndexedPixels(sprite); }
                // A zero-sized sprite is not cached, so the lookup runs again on every call for
                // that key.
                if (w == 0 || h == 0) return;
                // Only templates below 40 with tribe slots 0 to 7 are recoloured. The colour comes
                // from the first tribe rule for that slot, if there is one.
                uint? diversityColour = template < 40 && tribe < 8
                    ? _info.TribeRules?.FirstOrDefault(t => t.Slot == tribe)?.ColorRgb
                    : null;
                var rgba = new byte[pixels.Length * 4];
                for (int i = 0; i < pixels.Length; i++)
                {
                    int value = pixels[i], p = i * 4;
                    // Index 0 is fully transparent. Index 1 keeps zero RGB with alpha 90, so under
                    // premultiplied alpha it draws as a translucent dark pixel.
                    if (value <= 1) rgba[p + 3] = value == 0 ? (byte)0 : (byte)90;
                    else
                    {
                        int shade = value - 192;
                        // For indices 192 to 195, shade is 0 to 3. With a tribe colour the pixel
                        // comes from WorldRules.Shade. Without one, the index moves by four per
                        // tribe, so 193 for tribe 2 becomes 201 in the palette.
                        if (template < 40 && tribe < 8 && value is >= 192 and <= 195)
                        {
                            if (diversityColour is uint colour)
                            {
                                uint rendered = WorldRules.Shade(colour, shade);
                                // The low byte of the shaded colour goes into the blue slot,
                                // matching the BGRA layout below.
                                rgba[p] = (byte)rendered;
                                rgba[p + 1] = (byte)(rendered >> 8);
                                rgba[p + 2] = (byte)(rendered >> 16);
                                rgba[p + 3] = 255;
                                continue;
                            }
                            value += tribe * 4;
                        }
                        MainWindow.PaletteColorToRgb(_palette.Colors[value], out var r, out var g, out var b);
                        // Written in B, G, R, A order to match SKColorType.Bgra8888.
                        rgba[p] = b; rgba[p + 1] = g; rgba[p + 2] = r; rgba[p + 3] = 255;
                    }
                }
                using var data = SKData.CreateCopy(rgba);
                _images.Add(cacheKey, cached = (SKImage.FromPixels(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), data), ownX, ownY));
            }
            // The sprite's own offset is added to the requested position.
            canvas.DrawImage(cached.Image, x + cached.Ox, y + cached.Oy);
        }

        public void Dispose()
        {
            // Every cached image is disposed and the cache is emptied, so a later Draw decodes
            // again.
            foreach (var cached in _images.Values) cached.Image.Dispose();
            _images.Clear();
        }
    }

    private sealed class StampLibraryTransaction : IDisposable
    {
        private readonly Mutex _mutex;

        public StampLibraryTransaction(string path)
        {
            // Upper-casing the full path makes different spellings of the same path map to one
            // mutex name, and the SHA-256 hex keeps the name free of path characters.
            var fullPath = Path.GetFullPath(path).ToUpperInvariant();
            byte[] digest = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(fullPath));
            string name = @"Global\JurassicWarEditor-StampLibrary-" + Convert.ToHexString(digest);
            _mutex = new Mutex(false, name);
            bool acquired;
            // The wait lasts at most five seconds. An abandoned mutex still passes ownership to
            // this thread, so it counts as acquired.
            try { acquired = _mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { acquired = true; }
            catch { _mutex.Dispose(); throw; }
            // On timeout the handle is closed before throwing, because no Dispose call will follow
            // a failed constructor.
            if (!acquired) { _mutex.Dispose(); throw new StampLibraryUnavailableException(path, new IOException("Another studio is still saving the stamp library. Try again shortly.")); }
        }

        /// <summary>
        /// ReleaseMutex has to run on the thread that acquired the mutex.
        /// </summary>
        public void Dispose() { _mutex.ReleaseMutex(); _mutex.Dispose(); }
    }
    /// <summary>
    /// OfferedAtUtc is left out of the JSON when it is null.
    /// </summary>
    private sealed record RecoveryOffer(DateTime NewestOfferedUtc, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] DateTime? OfferedAtUtc = null);
    private sealed class SharedClipboardItem166 { public int Kind { get; set; } public int Id { get; set; } public int Tribe { get; set; } public int RelX { get; set; } public int RelY { get; set; } public byte[]? Payload { get; set; } public Guid AssetId { get; set; } public bool ExplicitOriginal { get; set; } }
    /// <summary>
    /// TileSet defaults to -1 and Assets to an empty list, so a payload that lacks them keeps these
    /// values.
    /// </summary>
    private sealed class SharedClipboard166 { public Guid Instance { get; set; } public long Stamp { get; set; } public ushort[]? Tiles { get; set; } public int TileWidth { get; set; } public int TileHeight { get; set; } public bool[]? TileMask { get; set; } public int AssetWidth { get; set; } public int AssetHeight { get; set; } public int Filter { get; set; } public int[]? ClearFilters { get; set; } public int TileSet { get; set; } = -1; public List<SharedClipboardItem166> Assets { get; set; } = []; public SharedClipboardItem166? Single { get; set; } }
    internal sealed partial record SymmetryOptions166(JurassicWar.Core.Maps.SymmetryMode166 Mode, bool Terrain, bool Objects, bool Events, IReadOnlyList<IReadOnlyDictionary<int, int>>? Owners);
    private sealed partial class PreviewLibrary
    {
        private readonly Dictionary<int, uint[]> _colours = [];
        public PreviewLibrary(string folder)
        {
            VerifyCanonicalAssets(folder);
            Folder = folder;
            var art = new TrcArchive(File.ReadAllBytes(Path.Combine(folder, "_PWAR01.TRC")));
            _palette = PwarPalette.FromMainPal(art.ReadEntryBytes(art.Entries[4]));
            _tiles = new(File.ReadAllBytes(Path.Combine(folder, "_PWAR09.TRC")));
        }
        public BitmapSource Draw(PwarMap map, IEnumerable<WorldRules.Tribe> rules)
        {
            uint[] colours;
            // The lock covers both the lookup and the build, so two threads never build colours
            // for the same tileset at once, though the build blocks other callers.
            lock (_colours)
                if (!_colours.TryGetValue(map.TilesetId, out colours!))
                    _colours[map.TilesetId] = colours = WorldMinimap.TerrainColours(_palette, _tiles.ReadEntryBytes(_tiles.Entries[TileIndexMap[map.TilesetId]]));
            return WorldMinimap.Create(map, colours, _palette, rules);
        }
    }
}
