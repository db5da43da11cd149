/*
 * Helper classes nested in the main window, in three groups: small predicate holders, the symmetry
 * dialog, and the terrain generation dialog. The predicate holders test map cells, units, camera
 * starts and asset instances. The symmetry dialog builds one row of owner choices per symmetric
 * copy from the current plan, then hands the chosen tribe mappings to the editor's symmetry
 * routine. The terrain dialog takes a snapshot of the document and runs generation on a worker
 * task, using a shared generation counter and a cancellation source. It keeps a result only if no
 * newer request, cancel or close happened and the map's key and edit revision are unchanged.
 * Applying records one undo step and stores the generated background for the current map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bundles the map, terrain catalog and symmetry plan, so these cell tests can be passed around
    /// as plain methods.
    /// </summary>
    sealed class SymmetryGround
    {
        public PwarMap map;
        public TerrainCatalog terrain;
        public SymmetryPlan166 plan;

        /// <summary>
        /// True for cells off the map or cells the plan places inside its source region.
        /// </summary>
        internal bool IsOutsideSource(MapPoint c)
        {
            return c.X < 0 || c.Y < 0 || c.X >= map.Width || c.Y >= map.Height || plan.InSource(c.X, c.Y);
        }

        internal bool IsWalkable(MapPoint c)
        {
            return MapGround166.WalkableBase(terrain, map, c.X, c.Y);
        }

        internal bool IsWalkableCopy(MapPoint c)
        {
            return MapGround166.WalkableBase(terrain, map, c.X, c.Y);
        }

        internal bool IsBlocked(MapPoint c)
        {
            // Negation of the same base walkability check used by the two methods above.
            return !MapGround166.WalkableBase(terrain, map, c.X, c.Y);
        }
    }

    sealed class UnitAtOffset
    {
        /// <summary>
        /// Offset a unit entry must have to match.
        /// </summary>
        public int p;

        internal bool Matches(MainWindow.UnitEntry u)
        {
            return u.Offset == p;
        }
    }

    sealed class FreeCellFilter
    {
        /// <summary>
        /// Occupied cells are keyed as Y * 256 + X; for example, cell (5, 2) is stored as 517.
        /// </summary>
        public HashSet<int> occupied;
        public SymmetryGround ground;

        internal bool IsUnavailable(MapPoint c)
        {
            // A cell is unavailable if it is off the map, inside the plan's source region, or
            // already in the occupied set.
            return c.X < 0 || c.Y < 0 || c.X >= ground.map.Width || c.Y >= ground.map.Height || ground.plan.InSource(c.X, c.Y) || occupied.Contains(c.Y * 256 + c.X);
        }
    }

    /// <summary>
    /// Holds two tribe indices so camera starts belonging to either one can be picked out.
    /// </summary>
    sealed class TribeSwap
    {
        public int from;
        public int to;

        internal bool IsFrom(CustomMapFile.CameraStart c)
        {
            return c.Tribe == from;
        }

        internal bool IsTo(CustomMapFile.CameraStart c)
        {
            return c.Tribe == to;
        }
    }

    sealed class SymmetryDialog
    {
        public ComboBox mode;

        public MainWindow editor;

        public StackPanel owners;

        /// <summary>
        /// One row per symmetric copy, each pairing a source tribe with the combo box that picks
        /// its new owner. The rows are rebuilt together with the owners panel and read back in the
        /// same order on apply.
        /// </summary>
        public List<List<(int, ComboBox)>> boxes;

        public CheckBox terrain;

        public CheckBox objects;

        public CheckBox events;

        public TextBlock result;

        /// <summary>
        /// Returns null when the selected item carries no SymmetryMode166 tag, or when the plan
        /// constructor rejects the mode for the map's width and height by throwing
        /// ArgumentException.
        /// </summary>
        internal SymmetryPlan166 CreatePlan()
        {
            try
            {
                ComboBoxItem selected = mode.SelectedItem as ComboBoxItem;
                object tag = selected?.Tag;
                if (!(tag is SymmetryMode166 symmetry))
                {
                    return null;
                }
                return new SymmetryPlan166(symmetry, editor._currentMap.Width, editor._currentMap.Height);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        internal void RefreshOwners()
        {
            // Clearing both the panel and the box list keeps them in step, so a rebuild never
            // leaves stale combo boxes that apply would read.
            owners.Children.Clear();
            boxes.Clear();
            if (editor._currentMap == null)
            {
                return;
            }
            SymmetryPlan166 plan = CreatePlan();
            if (plan == null)
            {
                return;
            }
            List<int> tribes = editor.SymmetrySourceTribes166(plan);
            // Indexed by copy number below, so it needs at least one entry per plan copy.
            List<IReadOnlyDictionary<int, int>> defaults = editor.DefaultSymmetryOwners166(plan);
            if (tribes.Count == 0)
            {
                owners.Children.Add(StudioUi.Note("No tribe owns units or buildings in the source part.", 0.0));
                return;
            }
            for (int copy = 0; copy < plan.Copies.Count; copy++)
            {
                List<(int, ComboBox)> row = new List<(int, ComboBox)>();
                boxes.Add(row);
                owners.Children.Add(new TextBlock
                {
                    Text = $"Copy {copy + 1}",
                    Margin = new Thickness(0.0, 6.0, 0.0, 2.0)
                });
                foreach (int tribe in tribes)
                {
                    DockPanel line = new DockPanel
                    {
                        Margin = new Thickness(0.0, 1.0, 0.0, 1.0)
                    };
                    TextBlock label = new TextBlock
                    {
                        Text = $"Tribe {tribe + 1} becomes",
                        Width = 150.0,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    ComboBox box = new ComboBox();
                    // Eight choices whose tags are zero-based tribe indices while the labels are
                    // one-based, so index 0 shows "Tribe 1".
                    for (int index = 0; index < 8; index++)
                    {
                        ItemCollection items = box.Items;
                        ComboBoxItem item = new ComboBoxItem
                        {
                            Content = $"Tribe {index + 1}",
                            Tag = index
                        };
                        items.Add(item);
                    }
                    // Items are added in tag order, so the selected index equals the owner index.
                    // Without a default the tribe maps to itself; for example, tribe 2 preselects
                    // "Tribe 3".
                    box.SelectedIndex = (defaults[copy].TryGetValue(tribe, out var owner) ? owner : tribe);
                    line.Children.Add(label);
                    line.Children.Add(box);
                    owners.Children.Add(line);
                    row.Add((tribe, box));
                }
            }
        }

        internal void ModeChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshOwners();
        }

        internal void ApplyClicked(object sender, RoutedEventArgs e)
        {
            ComboBoxItem selected = mode.SelectedItem as ComboBoxItem;
            object tag = selected?.Tag;
            if (!(tag is SymmetryMode166))
            {
                return;
            }
            SymmetryMode166 symmetry = (SymmetryMode166)tag;
            // For each copy, builds a map from source tribe to chosen owner; a missing selection
            // or a non-int tag keeps the source tribe.
            List<IReadOnlyDictionary<int, int>> values = boxes.Select(delegate(List<(int, ComboBox)> row)
            {
                return (IReadOnlyDictionary<int, int>)row.ToDictionary(r => r.Item1, r => (!(r.Item2.SelectedItem is ComboBoxItem item) || !(item.Tag is int owner)) ? r.Item1 : owner);
            }).ToList();
            // IsChecked is nullable, so an unset check box counts as false.
            string message = editor.ApplySymmetry166(new MainWindow.SymmetryOptions166(symmetry, terrain.IsChecked.GetValueOrDefault(), objects.IsChecked.GetValueOrDefault(), events.IsChecked.GetValueOrDefault(), values));
            // If the symmetry routine returns no message, the editor's current status text is
            // shown instead.
            result.Text = message ?? editor.StudioStatus.Text;
            // Rebuilt after applying because the tribes in the source part may now differ.
            RefreshOwners();
        }

        internal void Closed(object sender, EventArgs e)
        {
            // Drops the editor's reference to this dialog's window once it closes.
            editor._symmetryWindow166 = null;
        }
    }

    sealed class TerrainGenerationDialog
    {
        public CustomMapFile previewSnapshot;
        public TerrainGenerationResult candidate;
        public Image image;
        public MainWindow editor;
        public HashSet<MapPoint> selectedCells;
        public CheckBox boundary;
        /// <summary>
        /// Incremented on every invalidation, cancel, close and preview start; a finished preview
        /// is used only if the number it started with is still current.
        /// </summary>
        public long generation;
        public CancellationTokenSource work;
        public Button apply;
        public ComboBox side;
        public ComboBox feature;
        public TextBlock status;
        public bool closed;
        public Button previewButton;
        public Button cancelButton;
        public TextBox seed;
        public long candidateRevision;
        public string candidateKey;
        public Window window;
        /// <summary>
        /// Cached delegate for IsOutsideSelection, created on the first successful preview.
        /// </summary>
        public Func<MapPoint, bool> outsideSelection;

        internal void RefreshPreview()
        {
            // Nothing is drawn until a preview has succeeded, because both the snapshot and the
            // candidate are needed.
            if (previewSnapshot != null && candidate != null)
            {
                image.Source = editor.TerrainBoundaryPreview(previewSnapshot, candidate.Changed, selectedCells, boundary.IsChecked.GetValueOrDefault());
            }
        }

        internal void BoundaryChecked(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        internal void BoundaryUnchecked(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// Any change of input makes the current candidate stale. Bumping the counter and
        /// cancelling discards a running job's result, and apply stays disabled until a new preview
        /// finishes.
        /// </summary>
        internal void InvalidatePreview()
        {
            generation++;
            work?.Cancel();
            candidate = null;
            apply.IsEnabled = false;
            // The side choice only matters for cliffs, so it is enabled just for that feature.
            side.IsEnabled = (TerrainFeature)feature.SelectedItem == TerrainFeature.Cliff;
            status.Text = "Update preview. Matching edges may change one tile outside your selection; thin cliff lines expand to fit complete corners. One undo step restores all changes.";
        }

        internal void FeatureChanged(object sender, SelectionChangedEventArgs e)
        {
            InvalidatePreview();
        }

        internal void SideChanged(object sender, SelectionChangedEventArgs e)
        {
            InvalidatePreview();
        }

        internal void SeedChanged(object sender, TextChangedEventArgs e)
        {
            InvalidatePreview();
        }

        internal void CancelClicked(object sender, RoutedEventArgs e)
        {
            work?.Cancel();
            // Also bumps the counter, so a job that finishes despite the cancel request is still
            // ignored.
            generation++;
            status.Text = "Cancelling terrain preview…";
        }

        internal void Closed(object sender, EventArgs e)
        {
            // Later code after the await checks this flag and leaves the closed window's controls
            // alone.
            closed = true;
            generation++;
            work?.Cancel();
        }

        internal async void PreviewClicked(object sender, RoutedEventArgs e)
        {
            // Only one job at a time: work is non-null while a preview is running.
            if (work != null || editor._currentMap == null)
            {
                return;
            }
            TerrainGenerationJob job = new TerrainGenerationJob
            {
                cancellation = new CancellationTokenSource()
            };
            try
            {
                work = job.cancellation;
                long operation = generation + 1;
                generation = operation;
                // The key and revision are captured now so that a result produced for a map that
                // was since edited or switched can be rejected.
                long revision = editor._mapEditRevision;
                string key = editor._currentMapKey;
                previewButton.IsEnabled = false;
                cancelButton.Visibility = Visibility.Visible;
                apply.IsEnabled = false;
                candidate = null;
                try
                {
                    // A bad seed is thrown into the general handler below, which shows the message
                    // in the status line.
                    if (!int.TryParse(seed.Text, out job.value))
                    {
                        throw new InvalidOperationException("Enter a whole-number seed.");
                    }
                    job.snapshot = editor.CaptureCustomDocument();
                    // Selected tiles are packed with Y in the high 16 bits and X in the low 16
                    // bits; for example, 0x00030005 unpacks to (5, 3).
                    job.cells = editor._selectedTiles.Select((int p) => new MapPoint(p & 0xFFFF, (p >> 16) & 0xFFFF)).ToArray();
                    job.material = (TerrainFeature)feature.SelectedItem;
                    job.orientation = (CliffSide)side.SelectedItem;
                    job.terrain = editor.TerrainRules();
                    status.Text = "Generating terrain preview…";
                    // All inputs were copied into the job beforehand, so the worker touches no
                    // controls. The token is passed both to Task.Run and to the generator.
                    TerrainGenerationResult result = await Task.Run(job.Generate, job.cancellation.Token);
                    // Results from a closed window, a cancelled job or a superseded request are
                    // dropped without touching the status.
                    if (closed || job.cancellation.IsCancellationRequested || operation != generation)
                    {
                        return;
                    }
                    if (editor._currentMapKey != key || editor._mapEditRevision != revision)
                    {
                        status.Text = "The map changed. Update the preview before applying it.";
                        return;
                    }
                    // Replaces section 7 of the snapshot with the generated background, so the
                    // preview image draws the new terrain.
                    job.snapshot.Sections[7] = result.Background;
                    candidate = result;
                    candidateRevision = revision;
                    candidateKey = key;
                    previewSnapshot = job.snapshot;
                    RefreshPreview();
                    IReadOnlyList<MapPoint> changed = result.Changed;
                    Func<MapPoint, bool> predicate;
                    if ((predicate = outsideSelection) == null)
                    {
                        predicate = (outsideSelection = IsOutsideSelection);
                    }
                    // Counts changed tiles outside the selection, which are shown in orange in the
                    // preview.
                    int recalculated = changed.Count(predicate);
                    status.Text = $"{result.Changed.Count:N0} tiles will change · {recalculated:N0} matching boundary tiles outside the selection (orange). Existing units and buildings stay in place. One undo restores all tiles.";
                    // Apply is enabled only when at least one tile changes.
                    apply.IsEnabled = result.Changed.Count > 0;
                }
                catch (OperationCanceledException)
                {
                    if (!closed)
                    {
                        status.Text = "Terrain preview cancelled. No map changes were applied.";
                    }
                }
                catch (Exception ex)
                {
                    if (!closed)
                    {
                        candidate = null;
                        apply.IsEnabled = false;
                        status.Text = ex.Message;
                    }
                }
                finally
                {
                    // Cleared in every outcome so Preview can run again; the button state is
                    // restored only while the window is open.
                    work = null;
                    if (!closed)
                    {
                        previewButton.IsEnabled = true;
                        cancelButton.Visibility = Visibility.Collapsed;
                    }
                }
            }
            finally
            {
                // Disposes the token source after work no longer refers to it, so later cancels
                // never reach a disposed source.
                job.cancellation?.Dispose();
            }
        }

        internal bool IsOutsideSelection(MapPoint p)
        {
            return !selectedCells.Contains(p);
        }

        internal void ApplyClicked(object sender, RoutedEventArgs e)
        {
            if (candidate == null || editor._currentMapKey == null)
            {
                return;
            }
            // Checks the map again at apply time, because edits made after the preview would be
            // overwritten by the candidate background.
            if (editor._mapEditRevision != candidateRevision || editor._currentMapKey != candidateKey)
            {
                InvalidatePreview();
                status.Text = "The map changed. Update the preview before applying it.";
                return;
            }
            // The undo snapshot is taken before the background is replaced, so a single undo
            // restores every changed tile.
            editor.RecordUndoSnapshot(editor._currentMapKey);
            editor._bgOverrides[editor._currentMapKey] = candidate.Background;
            editor.RenderMap();
            editor.UpdateDocumentStatus();
            window.Close();
        }
    }

    /// <summary>
    /// Carries everything the worker thread needs, filled in on the UI thread before Task.Run.
    /// </summary>
    sealed class TerrainGenerationJob
    {
        public CancellationTokenSource cancellation;

        public CustomMapFile snapshot;

        public TerrainCatalog terrain;

        public MapPoint[] cells;

        public TerrainFeature material;

        public int value;

        public CliffSide orientation;

        internal TerrainGenerationResult Generate()
        {
            // Converts the snapshot to a map on the worker and passes the token so generation can
            // stop early.
            return MapGenerator.GenerateSelection(snapshot.ToMap(), terrain, cells, material, value, orientation, cancellation.Token);
        }
    }

    sealed class SpawnableUnitFilter
    {
        public int classId;
        public MainWindow editor;

        /// <summary>
        /// A unit matches if it has the wanted class, is spawnable, has no ownership problem and is
        /// not tied to an asset placement at its offset.
        /// </summary>
        internal bool Matches(MainWindow.UnitEntry u)
        {
            if (u.Id == classId && MainWindow.IsSpawnable(u) && MapIntegrityValidator.OwnershipProblem(u.Id, u.TribeO, u.Tribe) == null)
            {
                List<CustomMapFile.AssetInstance> assetInstances = editor._customMapInfo?.AssetInstances;
                // With no custom map info or no asset list, the lookup is null, GetValueOrDefault
                // gives false, and the unit still matches.
                return !(assetInstances?.Any(new AssetPlacementMatch { u = u }.Matches)).GetValueOrDefault();
            }
            return false;
        }
    }

    sealed class AssetPlacementMatch
    {
        public MainWindow.UnitEntry u;

        internal bool Matches(CustomMapFile.AssetInstance i)
        {
            // Instances whose Asset is Guid.Empty are not counted as placements.
            return i.Offset == u.Offset && i.Asset != Guid.Empty;
        }
    }
}
