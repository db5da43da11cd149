/*
 * Declares the small nested data types the editor window works with: asset-library entries with
 * computed display text, state for auto-tile and brush strokes in progress, records for list and
 * dropdown choices, cached Skia images with placement and size fields, and help and tour content.
 * Apart from the computed properties on the catalog entry and the ToString overrides, the types
 * only hold data. Each stroke class keeps a map key, a generation number, the last cell and a flag
 * for whether undo was recorded.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using JurassicWar.Core.Maps;
using SkiaSharp;
using DateTime = System.DateTime;

namespace JurassicWar.Editor
{
    public partial class MainWindow
    {

        private sealed class CatalogAsset
        {
            public string Name { get; init; } = "";
            public AssetKey Key { get; init; }
            public string Category { get; init; } = "";
            /// <summary>
            /// Defaults to a loader that returns null, and Image calls the loader on every read
            /// without caching the result.
            /// </summary>
            public System.Func<ImageSource?> LoadImage { get; init; } = () => null;
            public bool IsAuthoredName { get; init; }
            public ImageSource? Image => LoadImage();
            /// <summary>
            /// The asset id is appended only when it is not Guid.Empty, so an entry with Kind Unit,
            /// Id 3, Tribe 1, Variant 0 and an empty asset id gives "Unit:3:1:0".
            /// </summary>
            public string Identity => $"{Key.Kind}:{Key.Id}:{Key.Tribe}:{Key.Variant}" + (Key.AssetId == Guid.Empty ? "" : ":" + Key.AssetId);
            /// <summary>
            /// Units and buildings show their tribe label. Every other kind shows its category.
            /// </summary>
            public string Detail => Key.Kind is AssetKind.Unit or AssetKind.Building ? GameNames.GetTribeLabel(Key.Tribe) : Category;
            public string Tooltip => Name + " · " + Detail + "\nClick to preview. Double-click or choose Place to put it on the map.";
        }

        private sealed record LibraryCategoryPreferences(int Tribe, int Scope, string Terrain);
        /// <summary>
        /// ToString returns Name, so a list that shows items by their string form displays the
        /// name.
        /// </summary>
        private sealed record AssetChoice(Guid? Id, string Name, bool IsAuthoredName = false) { public override string ToString() => Name; }

        private sealed class AutoTileStroke
        {
            public required string MapKey;
            public required long Generation;
            public required byte[] Original;
            public required AutoTileGround Ground;
            public required HashSet<MapPoint> Occupied;
            /// <summary>
            /// Being a set, Cells stores a repeated cell only once.
            /// </summary>
            public readonly HashSet<MapPoint> Cells = new();
            public AutoTileResult Result = AutoTileResult.Empty;
            /// <summary>
            /// Stays null until the stroke has touched its first cell.
            /// </summary>
            public (int X, int Y)? Last;
            public bool UndoRecorded;
        }

        private sealed class BrushStroke
        {
            public required BrushStrokeKind Kind;
            public required string MapKey;
            public required long DocumentGeneration;
            public AssetKey? Asset;
            /// <summary>
            /// Repeated coordinates are stored only once.
            /// </summary>
            public readonly HashSet<(int X, int Y)> Visited = new();
            public (int X, int Y)? Last;
            public bool UndoRecorded;
        }

        private sealed record DeploymentInfo(bool Campaign, string Native, int MapVersion, long DownloadBytes, string SourceHash,
            string? FilmNotice = null);

        private sealed record GuideFileState(string Dependencies, string MapFile, string AssetFile);
        private sealed record EventChoice(int Id, string Label) { public override string ToString() => Label; }
        private sealed record PackEditorChoice(CustomAssetPack.Definition Effect, string Label) { public override string ToString() => Label; }

        private sealed class HdImage
        {
            /// <summary>
            /// The null-forgiving default means Image must be assigned before it is used.
            /// </summary>
            public SKImage Image = null!;
            public SKImage? Shadow;
            public float Left, Top, Width, Height;
            public long Bytes, Use;
        }

        private sealed class StrongBox<T>
        {
            /// <summary>
            /// The value is set once here, and Value has no setter.
            /// </summary>
            public StrongBox(T value) { Value = value; }
            public T Value { get; }
        }

        private sealed record HelpTopic(string Title, string Text) { public override string ToString() => Title; }
        private sealed record TourStep(string Target, string Title, string Text);
    }
}
