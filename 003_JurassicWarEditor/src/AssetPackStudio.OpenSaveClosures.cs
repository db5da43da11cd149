/*
 * Opens and saves asset packs on worker threads, and holds small helper classes whose fields and
 * methods serve as captured state for predicates and event handlers used elsewhere in the studio.
 * OpenAssetAsync reads a pack and its content hash in the background, then installs it only if the
 * window is still open, the content revision counter `_guideContentChange` is unchanged and the
 * same pack object is still current. SaveAssetAsync writes a captured snapshot and records the
 * saved path, hash and stamp only for the pack that is still open. It clears the dirty flag only
 * when no edits were made after the snapshot was taken. The helper classes carry values such as a
 * slot, an id or a set of included ids, so their methods can be passed as delegates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Combat;
using JurassicWar.Render;
using Window = System.Windows.Window;

namespace JurassicWar.Editor
{
    public sealed partial class AssetPackStudio : Window
    {
        /// <summary>
        /// Returns true only when the read pack replaced the open draft. It returns false, leaving
        /// the draft untouched, when `revision` or `current` no longer match the studio's state
        /// after the background read.
        /// </summary>
        private async Task<bool> OpenAssetAsync(string path, CustomAssetPack current, long revision, CancellationToken token)
        {
            _status.Text = "Opening asset pack…";
            // Assigned inside the worker lambda and read after the await, so the stamp and the
            // hash come from the same read.
            SourceStamp? stamp = null;
            (CustomAssetPack pack, string hash) = await Task.Run(() =>
            {
                // The stamp is taken before and after the read. Only when both are equal is it
                // kept, with the read hash attached; otherwise it is null, because the file may
                // have changed during the read.
                SourceStamp? beforeStamp = SourceStamp.Of(path);
                (CustomAssetPack packFile, string readHash) = ReadAssetSourceSnapshot(path);
                stamp = beforeStamp is { } && beforeStamp == SourceStamp.Of(path)
                    ? beforeStamp.Value with { Hash = readHash }
                    : null;
                return (packFile, readHash);
            }, token);
            token.ThrowIfCancellationRequested();
            // Any open, save or edit that finished while the worker ran changes the revision or
            // the current pack, so the older result is discarded.
            if (_assetClosed || _guideContentChange != revision || !ReferenceEquals(current, _pack)) { _status.Text = "The draft changed while opening. Your edits were kept."; return false; }
            // In sound-only mode, a pack with any asset, or with any sound tied to an asset, is
            // rejected rather than opened.
            if (_soundsOnly && (pack.Assets.Count > 0 || pack.Sounds.Exists(s => s.Asset != null)))
                throw new InvalidDataException("Open a sound-only pack for a campaign mission.");
            if (_assetClosed || _guideContentChange != revision || !ReferenceEquals(current, _pack)) return false;
            // A dependency copy keeps no path, hash or stamp, so a later save cannot target the
            // copy that maps use.
            bool protectedCopy = CustomAssetPack.IsDependencyCopy(path);
            ClearAmbienceDraft();
            ClearArtworkDraft();
            _protectedSource = protectedCopy ? path : null;
            _pack = pack;
            _path = protectedCopy ? null : path;
            _assetSourceHash = protectedCopy ? null : hash;
            _assetSourceStamp = protectedCopy ? null : stamp;
            _dirty = false;
            // Bumping the revision makes any pending open or save that captured the old value
            // treat its result as stale.
            _guideContentChange++;
            Bind();
            InitializeAssetHistory();
            UpdateAssetStudioTitle();
            InvalidateSavedVerification();
            if (Fix166Assets.MirrorRule && LegacyMirrorLinkCount() > 0)
                _status.Text = LegacyMirrorNote(LegacyMirrorLinkCount());
            // Set after the legacy mirror note, so it replaces that note when both apply.
            if (protectedCopy)
                _status.Text = "This is the exact pack copy that maps use (Assets folder). " +
                    "Edits are saved under a new filename so those maps keep working.";
            return true;
        }

        /// <summary>
        /// `snapshot` is the pack captured for writing; `current` and `revision` identify the open
        /// pack and its edit count at capture time. `renewed` maps retired asset ids to their
        /// replacements. The method returns true when nothing was edited after capture, and also
        /// when the window closed during the save.
        /// </summary>
        private async Task<bool> SaveAssetAsync(string path, CustomAssetPack current, long revision, CustomAssetPack snapshot,
            bool replacesSource, string expectedSource, SourceStamp? expectedStamp, Dictionary<Guid, Guid> renewed, CancellationToken token)
        {
            _status.Text = "Saving asset pack…";
            string hash = await Task.Run(() =>
            {
                // Handed to SaveStreamed. It checks cancellation and, when overwriting the source
                // whose stamp no longer matches the expected one, runs ValidateAssetSourceEdition.
                Action validateSource = () =>
                {
                    token.ThrowIfCancellationRequested();
                    if (replacesSource && !SourceStamp.Unchanged(path, expectedSource, expectedStamp))
                        ValidateAssetSourceEdition(path, expectedSource, token);
                };
                return snapshot.SaveStreamed(path, validateSource);
            }, token);
            // The stamp of the written file is read on a worker without the token, so a cancel at
            // this point cannot skip it.
            SourceStamp? savedStamp = await Task.Run(() => SourceStamp.Of(path));
            if (_assetClosed) return true;

            // Produces-chip selections still name the ids the open pack just
            // retired.
            if (renewed is not null && ReferenceEquals(current, _pack))
            {
                // Keeps the chip selection across the id change. For example, if the selected id
                // is A and `renewed` maps A to B, B is reselected after rebinding.
                Guid? keep = (_produces.SelectedItem as ProductChoice)?.Id;
                if (keep is { } old && renewed.TryGetValue(old, out Guid replacement)) keep = replacement;
                RenewIdentity(_pack, renewed, snapshot.Id);
                // Change handlers such as OnRowChanged and OnCellEditEnding skip their work while
                // `_binding` is true, so rebinding does not mark the pack dirty. The previous
                // value is restored in `finally`, even if binding throws.
                bool wasBinding = _binding;
                try
                {
                    _binding = true;
                    BindProductionChoices(keep);
                }
                finally { _binding = wasBinding; }
                InitializeAssetHistory();
            }
            // Only the pack still open may claim the saved path as its source.
            if (ReferenceEquals(current, _pack))
            {
                _path = path;
                _assetSourceHash = hash;
                // The stamp stored for the source carries the saved hash, like the stamp
                // OpenAssetAsync keeps.
                _assetSourceStamp = savedStamp is { } ? savedStamp.Value with { Hash = hash } : null;
            }

            // True only when the same pack is open and its revision still equals the captured one,
            // meaning nothing changed after the snapshot.
            bool newerEdits = ReferenceEquals(current, _pack) && _guideContentChange == revision;
            if (newerEdits)
            {
                _pack.Name = snapshot.Name;
                _pack.Author = snapshot.Author;
                _pack.Description = snapshot.Description;
                _dirty = false;
                RetireOwnAssetRecovery();
                UpdateAssetStudioTitle();
            }
            InvalidateSavedVerification();
            _savedEncodedHash = hash;
            // -1 marks that the saved hash does not describe the current revision of the open
            // pack.
            _savedEncodedRevision = newerEdits ? _guideContentChange : -1;
            // Each game warning from the snapshot is appended on its own line. The studio
            // executable's folder is passed when `_studioExePath` is set, and null otherwise.
            _status.Text = (newerEdits
                    ? $"Saved {_pack.Assets.Count} assets and {_pack.Sounds.Count} sounds to {path}"
                    : "Saved the captured pack. Newer edits remain unsaved.")
                + string.Concat(snapshot.GameWarnings(_studioExePath is null ? null : Path.GetDirectoryName(_studioExePath)).Select(w => "\n" + w));
            UpdateWorkflowSummaries();
            return newerEdits;
        }

        /// <summary>
        /// Predicate holder. IsExcluded is true for definitions whose id is not in `included`.
        /// BelongsToIncluded is true only for sounds tied to an included asset, so sounds with no
        /// asset never belong.
        /// </summary>
        private sealed class IncludedAssets
        {
            public HashSet<Guid> included;

            internal bool IsExcluded(CustomAssetPack.Definition a)
            {
                return !included.Contains(a.Id);
            }

            internal bool BelongsToIncluded(CustomAssetPack.Sound s)
            {
                return s.Asset is Guid id && included.Contains(id);
            }
        }

        /// <summary>
        /// Predicate holder that matches definitions by exact id.
        /// </summary>
        private sealed class AssetIdMatch
        {
            public Guid id;

            internal bool Matches(CustomAssetPack.Definition a)
            {
                return a.Id == id;
            }
        }

        /// <summary>
        /// IsSharedResource matches sounds with no owning asset whose Resource is in `resources`.
        /// The delegate field `isShared` holds a predicate for reuse.
        /// </summary>
        private sealed class SharedSounds
        {
            public CustomAssetPack.Definition asset;
            public HashSet<int> resources;
            public Func<CustomAssetPack.Sound, bool> isShared;

            internal bool IsSharedResource(CustomAssetPack.Sound s)
            {
                return !s.Asset.HasValue && resources.Contains(s.Resource);
            }
        }

        /// <summary>
        /// Matches the sound owned by `owner.asset` that uses the same Resource as the shared
        /// sound.
        /// </summary>
        private sealed class SharedSoundMatch
        {
            public CustomAssetPack.Sound shared;
            public SharedSounds owner;

            internal bool Matches(CustomAssetPack.Sound s)
            {
                return s.Asset == owner.asset.Id && s.Resource == shared.Resource;
            }
        }

        /// <summary>
        /// Imports a sprite sheet as the frames of one pose slot. ReadFrames splits and converts
        /// the cells, and Apply stores them in the asset.
        /// </summary>
        private sealed class SheetImport
        {
            public string path;
            public int width;
            public int height;
            public int slot;
            public bool hd;
            public int ticks;
            public CustomAssetPack.Definition asset;
            public AssetPackStudio studio;
            public Predicate<CustomAssetPack.Clip> clipFilter;
            public Predicate<CustomAssetPack.Frame> frameFilter;

            internal CustomAssetPack.Frame[] ReadFrames(IndexedSpriteConverter converter, CancellationToken token)
            {
                var sheet = AssetImageImporter.Read(path, token);
                // Cells must be positive and divide the sheet exactly. For example, a 256x64 sheet
                // with 64x64 cells gives 4 columns and 4 cells, while 250x64 is rejected.
                if (width < 1 || height < 1 || sheet.PixelWidth % width != 0 || sheet.PixelHeight % height != 0)
                    throw new InvalidDataException(Fix166Assets.SheetProblem(sheet.PixelWidth, sheet.PixelHeight, width, height));
                int columns = sheet.PixelWidth / width;
                int cells = columns * (sheet.PixelHeight / height);
                byte[] rgba = ArtworkScaling.Rgba(sheet);
                int count = cells;
                // Trailing transparent cells are trimmed, but at least one cell is always kept.
                // With 4 cells whose last two are blank, count becomes 2.
                while (count > 1 && IsBlankCell(count - 1))
                {
                    count--;
                }
                // The limit is checked after trimming and before any frame is prepared, so an
                // oversized sheet imports nothing.
                if (count > 32)
                {
                    throw new InvalidDataException("A pose animation has at most 32 frames. Split the sheet; no frames were imported.");
                }
                // Every prepared frame is assigned the same slot.
                CustomAssetPack.Frame[] frames = PrepareSheetFrames(sheet, width, height, Enumerable.Repeat(slot, count).ToArray(), converter, token, hd);
                foreach (CustomAssetPack.Frame item in frames)
                {
                    item.Ticks = ticks;
                }
                return frames;

                bool IsBlankCell(int cell)
                {
                    // Cells are numbered row by row. With 4 columns and 64x64 cells, cell 5 starts
                    // at left 64, top 64.
                    int left = cell % columns * width;
                    int top = cell / columns * height;
                    for (int y = top; y < top + height; y++)
                    {
                        for (int x = left; x < left + width; x++)
                        {
                            // Byte +3 of each RGBA pixel is alpha. A cell counts as blank only if
                            // every pixel's alpha is below 32.
                            if (rgba[(y * sheet.PixelWidth + x) * 4 + 3] >= 32)
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
            }

            internal void Apply(CustomAssetPack.Frame[] frames)
            {
                // Slots 128 and above are rejected for assets that are not Independent.
                if (slot >= 128 && !asset.Independent)
                {
                    throw new InvalidDataException("Custom death animations require an independent asset.");
                }
                // A single frame goes through PutFrame. Several frames replace the slot's clip and
                // remove loose frames with the same slot.
                if (frames.Length == 1)
                {
                    studio.ValidatePreparedArtwork(frames, false, null);
                    studio.PutFrame(frames[0]);
                }
                else
                {
                    studio.ValidatePreparedArtwork(frames, true, null);
                    // The `??` assignment stores the method-group delegate in the field on first
                    // use and reuses it afterwards.
                    asset.Clips.RemoveAll(clipFilter ?? (clipFilter = IsSlotClip));
                    asset.Clips.Add(new CustomAssetPack.Clip
                    {
                        Slot = slot,
                        Frames = frames.ToList()
                    });
                    asset.Frames.RemoveAll(frameFilter ?? (frameFilter = IsSlotFrame));
                    // Math.Max never lowers the version. It becomes at least 3 for slots from 128
                    // or scenery templates, and at least 2 otherwise.
                    studio._pack.Version = Math.Max(studio._pack.Version, (slot >= 128 || CustomAssetPack.IsScenery(asset.Template)) ? 3 : 2);
                    studio.Changed();
                    studio._previewMode.SelectedIndex = 0;
                }
                // Any frame with HD, shadow-top or reflection variable data raises the pack
                // version to at least 8.
                if (frames.Any(frame => frame.HDVariable.Length != 0 || frame.ShadowTopVariable.Length != 0 || frame.ReflectionVariable.Length != 0))
                {
                    studio._pack.Version = Math.Max(studio._pack.Version, 8);
                }
                studio.RefreshFrames(slot);
                string text = (hd ? "The cells were HD artwork (4x); the Classic frames were made from them." : AutoHdNote(frames).Trim());
                studio._status.Text = $"Imported {frames.Length} sheet cells as this pose's animation and converted them to the game palette."
                                   + ((text.Length > 0) ? ("\n" + text) : "");
            }

            internal bool IsSlotClip(CustomAssetPack.Clip clip)
            {
                return clip.Slot == slot;
            }

            internal bool IsSlotFrame(CustomAssetPack.Frame f)
            {
                return f.Slot == slot;
            }
        }

        /// <summary>
        /// Event handlers and actions for the matchup grid, with the controls that FitGrid
        /// measures.
        /// </summary>
        private sealed class MatchupPanel
        {
            public AssetPackStudio studio;
            public ScrollViewer viewport;
            public StackPanel heading;
            public DockPanel panel;

            internal void OnFilterTextChanged(object sender, TextChangedEventArgs e)
            {
                studio.FilterMatchups();
            }

            internal void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                studio.FilterMatchups();
            }

            internal void KeepDraft()
            {
                studio.KeepWorkflowDraft();
            }

            internal void ResetSelected()
            {
                // The pending cell edit is committed first, so the reset values are not
                // overwritten by that edit afterwards.
                studio.CommitMatchupCell();
                foreach (MatchupRow item in studio._matchups.SelectedItems.Cast<MatchupRow>())
                {
                    item.Dealt = item.Received = "100";
                }
                studio._matchups.Items.Refresh();
                studio.Changed();
                studio.UpdateMatchupExample();
            }

            internal void ResetAll()
            {
                studio.CommitMatchupCell();
                foreach (MatchupRow item in studio._matchupRows)
                {
                    item.Dealt = item.Received = "100";
                }
                // ResetAll re-runs the filter over every row, while ResetSelected only refreshes
                // the grid items.
                studio.FilterMatchups();
                studio.Changed();
                studio.UpdateMatchupExample();
            }

            internal void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
            {
                if (!studio._binding)
                {
                    studio.Changed();
                    // CellEditEnding fires before the edited value reaches the row, so the example
                    // is updated later through the dispatcher.
                    studio.Dispatcher.BeginInvoke(new Action(studio.UpdateMatchupExample));
                }
            }

            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                studio.UpdateMatchupExample();
            }

            internal void FitGrid()
            {
                // The grid fills the viewport minus the heading and panel margins, with a floor of
                // 220. For example, 700 - 120 - 10 - 10 gives 560, while a 300-high viewport gives
                // 220.
                studio._matchups.MaxHeight = Math.Max(220.0, viewport.ActualHeight - heading.ActualHeight - panel.Margin.Top - panel.Margin.Bottom);
            }

            internal void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
            {
                FitGrid();
            }

            internal void OnContentSizeChanged(object sender, SizeChangedEventArgs e)
            {
                FitGrid();
            }
        }

        private sealed class MatchupSource
        {
            public CustomAssetPack.Definition asset;
            public AssetPackStudio studio;
            public PropertyChangedEventHandler rowChanged;

            /// <summary>
            /// Damage arrays are indexed by unit Id minus 1, so unit 3 reads index 2. A missing
            /// asset or array yields "100".
            /// </summary>
            internal MatchupRow RowFor(CombatCatalog.Unit u)
            {
                MatchupRow matchupRow = new MatchupRow
                {
                    Id = u.Id,
                    Family = u.Name
                };
                int dealt = 100;
                dealt = asset?.DamageDealt?[u.Id - 1] ?? dealt;
                matchupRow.Dealt = dealt.ToString();
                int received = 100;
                received = asset?.DamageReceived?[u.Id - 1] ?? received;
                matchupRow.Received = received.ToString();
                return matchupRow;
            }

            internal void OnRowChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!studio._binding)
                {
                    studio.Changed();
                    studio.UpdateMatchupExample();
                }
            }

            internal bool OwnsSound(CustomAssetPack.Sound s)
            {
                // A sound with no owning asset is never owned; otherwise it is owned only when its
                // Asset equals this asset's id.
                Guid? owner = s.Asset;
                Guid id = asset.Id;
                if (!owner.HasValue)
                {
                    return false;
                }
                return owner.GetValueOrDefault() == id;
            }
        }

        /// <summary>
        /// Per-slot shadow rendering. Shadow returns the same frame object for indexes outside
        /// `targets`, so Differs, which compares references with `frames[i]`, finds exactly the
        /// frames that were replaced.
        /// </summary>
        private sealed class ShadowPass
        {
            public int slot;
            public HashSet<int> targets;
            public AssetPackStudio studio;
            public ShadowOptions options;
            public int ground;
            public List<CustomAssetPack.Frame> frames;
            public CustomAssetPack.Clip clip;

            internal bool IsSlotClip(CustomAssetPack.Clip c)
            {
                return c.Slot == slot;
            }

            internal bool IsTarget(CustomAssetPack.Frame a, int i)
            {
                return targets.Contains(i);
            }

            internal CustomAssetPack.Frame Shadow(CustomAssetPack.Frame f, int i)
            {
                if (!targets.Contains(i))
                {
                    return f;
                }
                return studio.ShadowedFrame(f, options, ground);
            }

            internal bool Differs(CustomAssetPack.Frame f, int i)
            {
                return !ReferenceEquals(f, frames[i]);
            }

            internal bool IsClipFrame(CustomAssetPack.Frame f)
            {
                return f.Slot == clip.Slot;
            }
        }

        private sealed class CompactLayout
        {
            public bool compact;
            public Expander packDetails;
            public TabControl tabs;
            public AssetPackStudio studio;

            internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // The details expander is toggled only when the height crosses 720, so a manual
                // expand or collapse stays until the next crossing.
                bool flag = studio.ActualHeight < 720.0;
                if (flag != compact)
                {
                    compact = flag;
                    packDetails.IsExpanded = !compact;
                }
            }

            internal void OnTabChanged(object sender, SelectionChangedEventArgs e)
            {
                // SelectionChanged bubbles up from nested selectors, so only changes raised by
                // `tabs` itself are handled. Choosing any tab but the first collapses the details.
                if (e.Source == tabs && tabs.SelectedIndex > 0)
                {
                    packDetails.IsExpanded = false;
                }
            }
        }

        private sealed class TemplateUnit
        {
            public CustomAssetPack.Definition asset;

            internal bool Matches(CombatCatalog.Unit u)
            {
                // Matches only when the asset has a template and that template equals the unit id.
                // A null asset matches no unit.
                int? template = asset?.Template;
                return u.Id == template.GetValueOrDefault() && template.HasValue;
            }
        }

        private sealed partial class PoseFolderJob
        {
            public FolderPoseImport.Pose[] work;
            public int ticks;
            public bool spell;
            public AssetPackStudio studio;
            public CustomAssetPack.Definition asset;
            /// <summary>
            /// Maps an imported animation frame to the bitmap and tick count used for it.
            /// </summary>
            public Func<AssetImageImporter.AnimationFrame, (BitmapSource Source, int Ticks)> frameSource;
        }
    }
}
