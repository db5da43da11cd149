/*
 * Nested helper classes of MainWindow that hold the controls, state and event handlers for several
 * editor tools: the prefab library window, the scatter mix and its options, the asset pack dialog,
 * and the background loading of recent map previews. Each panel keeps references to its WPF
 * controls and to the owning MainWindow, and applies its changes through the owner's fields and
 * methods. For recent previews, RecentPreviewLoad carries one load's inputs, RecentPreviewResults
 * reads each card on the thread pool and then writes the results into the cards, and
 * RecentPreviewFailure reports errors. Apply and Report both do nothing once the token is
 * cancelled or a newer generation has started, so an older load cannot overwrite a newer one. The
 * small match classes are predicates that compare map asset instances, unit variants, tribes and
 * asset choices against one unit, offset or set of removed assets.
 */
using JurassicWar.Core.Maps;
using JurassicWar.Core.Maps.WorldRules;
using JurassicWar.Editor.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using PreviewCard = (string Path, System.Windows.Controls.Image Image, System.Windows.Controls.TextBlock Title, System.Windows.Controls.TextBlock Detail, System.Windows.Controls.TextBlock Status, System.Windows.Controls.TextBlock Unavailable);
namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>Lists, saves, places and deletes prefabs of the prefab library window.</summary>
    private sealed class PrefabLibraryPanel
    {
        /// <summary>
        /// Holds one TextBlock per prefab with the prefab in its Tag, and the click handlers read
        /// the selection back from that Tag.
        /// </summary>
        public ListBox list;
        /// <summary>
        /// The list is replaced by whatever SavePrefabToLibrary167 or DeletePrefabFromLibrary167
        /// returns, but only when that call succeeds.
        /// </summary>
        public List<MapPrefab166> prefabs;
        public MainWindow owner;
        public TextBlock message;
        public TextBox name;

        /// <summary>
        /// Rebuilds every item from scratch, so the list always shows the current prefabs. For
        /// example, a prefab "Camp" of 12 by 8 with 5 items shows as "Camp · 12 × 8 · 5 objects",
        /// with the name span passed as true and the size part as false.
        /// </summary>
        internal void Refresh()
        {
            list.Items.Clear();
            foreach (var prefab in prefabs)
            {
                var item = new TextBlock { Tag = prefab };
                EditorLocalization.SetAuthoredSpans(item, new (string, bool)[]
                {
                    (prefab.Name, true),
                    ($" · {prefab.Width} × {prefab.Height} · {prefab.Items.Count} objects", false)
                });
                list.Items.Add(item);
            }
        }

        internal void Save_Click(object sender, RoutedEventArgs e)
        {
            // A null selection fails the pattern, so nothing is captured until a region is
            // selected.
            if (owner.SelectionBounds166() is not { } bounds)
            {
                message.Text = "Select a region on the map first.";
                return;
            }
            var prefab = owner.CapturePrefab166(name.Text, bounds);
            // When capture yields null, the method returns without saving or refreshing and leaves
            // the message as it was.
            if (prefab == null) return;
            try
            {
                // On one of the caught exception types the old list stays in place and the error
                // is shown; any other exception propagates.
                prefabs = SavePrefabToLibrary167(prefabs, prefab);
                message.Text = "Saved prefab " + prefab.Name + ".";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                message.Text = "Cannot save the prefab library: " + ex.Message;
            }
            // Runs after both a successful save and a caught failure.
            Refresh();
        }

        internal void Place_Click(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is TextBlock { Tag: MapPrefab166 prefab })
            {
                owner.BeginPrefabPlacement166(prefab);
                // Copies whatever the owner's studio status shows once placement has begun.
                message.Text = owner.StudioStatus.Text;
                return;
            }
            message.Text = "Choose a prefab first.";
        }

        internal void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Does the same as Place but leaves the message alone and gives no hint when nothing
            // is selected.
            if (list.SelectedItem is TextBlock { Tag: MapPrefab166 prefab })
                owner.BeginPrefabPlacement166(prefab);
        }

        internal void Delete_Click(object sender, RoutedEventArgs e)
        {
            // With no prefab selected, the method returns silently.
            if (list.SelectedItem is not TextBlock { Tag: MapPrefab166 prefab }) return;
            try
            {
                prefabs = DeletePrefabFromLibrary167(prefabs, prefab);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                message.Text = "Cannot save the prefab library: " + ex.Message;
            }
            Refresh();
        }

        internal void Window_Closed(object sender, EventArgs e)
        {
            // Clears the owner's reference so it no longer points at the closed window.
            owner._prefabWindow166 = null;
        }
    }

    /// <summary>Matches map assets, variants and asset choices against one unit.</summary>
    private sealed class UnitAssetMatch
    {
        public UnitEntry u;
        public Guid? current;

        /// <summary>
        /// Instances match by map offset, while variants and definitions match by template id equal
        /// to the unit's Id.
        /// </summary>
        internal bool MatchesInstance(CustomMapFile.AssetInstance i) => i.Offset == u.Offset;

        /// <summary>
        /// Requires both the tribe slot to equal the unit's TribeO and at least one of that tribe's
        /// variants to match the unit's template.
        /// </summary>
        internal bool OwnsTemplate(Tribe t) => t.Slot == u.TribeO && t.Units.Any(MatchesVariant);

        internal bool MatchesVariant(UnitVariant v) => v.Template == u.Id;

        internal bool MatchesDefinition(CustomAssetPack.Definition a) => a.Template == u.Id;

        /// <summary>
        /// IsCurrentChoice and IsCurrentItem make the same comparison against current.
        /// </summary>
        internal bool IsCurrentChoice(AssetChoice c) => c.Id == current;

        internal bool IsCurrentItem(AssetChoice c) => c.Id == current;
    }

    /// <summary>State of one background load of the recent map previews.</summary>
    private sealed class RecentPreviewLoad
    {
        public MainWindow owner;
        public string configured;
        public PreviewLibrary cached;
        public CancellationToken token;
        /// <summary>
        /// Paths in this set get an unavailable preview instead of being read.
        /// </summary>
        public HashSet<string> unavailable;
        /// <summary>
        /// Compared with the owner's _recentPreviewGeneration so that results from an older load
        /// are dropped.
        /// </summary>
        public int generation;
        public List<PreviewCard> cards;

        internal bool IsUnavailable(string path) => !owner.RecentAvailable(path);

        /// <summary>
        /// Returns null when no game folder is found or when opening the library fails with a
        /// storage error; other exceptions propagate. A cached library whose Folder equals the
        /// found folder is reused rather than reopened.
        /// </summary>
        internal PreviewLibrary ResolveLibrary()
        {
            string folder = FindPreviewGameFolder(configured);
            if (folder == null) return null;
            if (cached?.Folder == folder) return cached;
            try
            {
                return new PreviewLibrary(folder);
            }
            catch (Exception ex) when (WorkspaceStorageError(ex))
            {
                return null;
            }
        }
    }

    private sealed class RecentPreviewFailure
    {
        public Exception ex;
        public RecentPreviewLoad load;

        internal void Report()
        {
            // Warns only while this load is still the current one, so a cancelled or superseded
            // load stays silent.
            if (!load.token.IsCancellationRequested && load.generation == load.owner._recentPreviewGeneration)
                load.owner.WorkspaceStorageWarning("Recent previews unavailable", ex);
        }
    }

    private sealed class RecentPreviewResults
    {
        public PreviewLibrary library;
        public RecentWorldPreview[] results;
        public RecentPreviewFailure scope;

        /// <summary>
        /// The token is passed to Task.Run, so a cancel before the work starts skips it, and the
        /// check inside covers a cancel that arrives just before reading.
        /// </summary>
        internal Task<RecentWorldPreview> ReadCardAsync(PreviewCard card)
            => Task.Run(() =>
            {
                scope.load.token.ThrowIfCancellationRequested();
                return !scope.load.unavailable.Contains(card.Path)
                    ? ReadRecentPreview(card.Path, library)
                    : UnavailablePreview(card.Path);
            }, scope.load.token);

        internal void Apply()
        {
            var load = scope.load;
            // A cancelled or outdated load changes nothing, including the owner's cached library.
            if (load.token.IsCancellationRequested || load.generation != load.owner._recentPreviewGeneration) return;
            load.owner._recentPreviewLibrary = library;
            // Expects results in the same order as cards and at least as long; index links each
            // card to its result and to its button.
            for (int index = 0; index < load.cards.Count; index++)
            {
                var card = load.cards[index];
                // Availability is checked again at apply time, so a file that disappeared after it
                // was read still shows as unavailable.
                var preview = load.owner.RecentAvailable(card.Path) ? results[index] : UnavailablePreview(card.Path);
                card.Image.Source = preview.Image;
                EditorLocalization.SetPreserveText(card.Title, true);
                card.Title.Text = preview.Title;
                card.Detail.Text = preview.Detail;
                card.Status.Text = preview.Status;
                card.Status.ToolTip = preview.Status;
                // The unavailable overlay is shown only when the preview has no image.
                card.Unavailable.Visibility = preview.Image == null ? Visibility.Visible : Visibility.Collapsed;
                card.Unavailable.Text = "Preview unavailable";
                // Assumes the child at the same index in RecentDocumentsPanel is the Button for
                // this card; any other element makes the cast throw.
                AutomationProperties.SetName((Button)load.owner.RecentDocumentsPanel.Children[index],
                    "Continue " + preview.Title + ", " + preview.Detail + ", " + preview.Status);
            }
            // The preview library's folder becomes the game data directory only when none is set
            // yet, and the compatibility status is then refreshed.
            if (library != null && load.owner._gameDataDirectory == null)
            {
                load.owner._gameDataDirectory = library.Folder;
                load.owner.UpdateCompatibilityStatus();
            }
        }
    }

    private sealed class UnitTemplateMatch
    {
        public UnitEntry u;

        /// <summary>
        /// Pairs of these predicates make identical tests under different names: instance by
        /// offset, variant by template id, tribe by owner slot.
        /// </summary>
        internal bool OwnsTemplate(Tribe t) => t.Slot == u.TribeO && t.Units.Any(MatchesVariant);

        internal bool MatchesVariant(UnitVariant v) => v.Template == u.Id;

        internal bool MatchesInstance(CustomMapFile.AssetInstance i) => i.Offset == u.Offset;

        internal bool IsSelectedInstance(CustomMapFile.AssetInstance i) => i.Offset == u.Offset;

        internal bool IsOwnerTribe(Tribe t) => t.Slot == u.TribeO;

        internal bool IsSelectedVariant(UnitVariant v) => v.Template == u.Id;
    }

    /// <summary>Keeps the scatter mix list and the scatter options in step.</summary>
    private sealed class ScatterMixPanel
    {
        public ListBox list;
        public MainWindow owner;
        public StackPanel root;

        internal void Refresh()
        {
            list.Items.Clear();
            // Each key in the owner's scatter mix is shown by its asset name and kept in the Tag
            // for removal.
            foreach (var key in owner._scatterMix166)
            {
                var item = new TextBlock { Text = owner.ScatterAssetName166(key), Tag = key };
                EditorLocalization.SetPreserveText(item, true);
                list.Items.Add(item);
            }
        }

        internal void Add_Click(object sender, RoutedEventArgs e)
        {
            // The preview-library asset takes precedence over the active placement asset, and only
            // kinds accepted by ScatterKind166 are added.
            if ((owner._previewLibraryAsset ?? owner._activePlacementAsset) is { } key && ScatterKind166(key.Kind))
            {
                // Duplicates are ignored, so each key appears in the mix at most once.
                if (!owner._scatterMix166.Contains(key)) owner._scatterMix166.Add(key);
                Refresh();
                return;
            }
            owner.FeatureStatus166("Select a tree, animal or item in the asset library first.");
        }

        internal void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is TextBlock { Tag: AssetKey key })
            {
                owner._scatterMix166.Remove(key);
                Refresh();
            }
        }

        internal void Clear_Click(object sender, RoutedEventArgs e)
        {
            owner._scatterMix166.Clear();
            Refresh();
        }

        /// <summary>
        /// Adds a caption and a combo box of labelled values to root. If current is not among
        /// values, IndexOf returns -1 and Math.Max selects the first item; for values {1, 2, 4} and
        /// current 3, item 1 is shown. The initial selection is set before the handler is attached,
        /// so building the box does not call set.
        /// </summary>
        internal ComboBox AddChoice(string caption, string tip, int[] values, int current, Func<int, string> label, Action<int> set)
        {
            root.Children.Add(StudioUi.Caption(caption, 10));
            var box = new ComboBox { ToolTip = tip };
            foreach (var value in values) box.Items.Add(new ComboBoxItem { Content = label(value), Tag = value });
            box.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is ComboBoxItem { Tag: int value }) set(value);
            };
            root.Children.Add(box);
            return box;
        }

        internal void SetRadius(int value) => owner.ScatterRadius166 = value;

        internal void SetDensity(int value) => owner.ScatterDensity166 = value;

        internal void SetSpacing(int value) => owner.ScatterSpacing166 = value;

        internal void WalkableOnly_Click(object sender, RoutedEventArgs e)
        {
            // This option and AndBlocked_Click set the same flag to true and false respectively.
            owner.ScatterWalkableOnly166 = true;
        }

        internal void AndBlocked_Click(object sender, RoutedEventArgs e)
        {
            owner.ScatterWalkableOnly166 = false;
        }

        internal void Window_Closed(object sender, EventArgs e)
        {
            owner._scatterOptions166 = null;
        }
    }

    private sealed class OffsetMatch
    {
        public int offset;

        /// <summary>
        /// Matches asset instances placed at one map offset.
        /// </summary>
        internal bool Matches(CustomMapFile.AssetInstance i) => i.Offset == offset;
    }

    /// <summary>Selects what belongs to the asset packs being removed.</summary>
    private sealed class AssetRemoval
    {
        public HashSet<Guid> removing;
        public AssetPackReference reference;
        public MainWindow owner;

        internal bool IsRemovedVariant(UnitVariant u) => removing.Contains(u.Asset);

        /// <summary>
        /// Compares by reference identity, so a separate but equal reference still counts as
        /// another pack.
        /// </summary>
        internal bool IsOtherPack(AssetPackReference p) => !ReferenceEquals(p, reference);

        internal bool IsRemovedInstance(int offset) => removing.Contains(owner.InstanceAsset(offset));

        internal Guid AssetAt(int offset) => owner.InstanceAsset(offset);

        internal bool IsForeignInstance(CustomMapFile.AssetInstance i)
            => i.Asset != Guid.Empty && !owner._independentAssets.ContainsKey(i.Asset);
    }

    /// <summary>Attaches, removes and renews the asset packs of the open map.</summary>
    private sealed partial class AssetPackDialog
    {
        public ListBox list;
        public MainWindow owner;
        public TextBlock note;
        public string baseNote;
        public Window dialog;
        public WrapPanel buttons;
        public CancellationTokenSource mergeCancellation;
        public DockPanel panel;

        internal void Refresh()
        {
            // With no map info loaded, an empty list is shown. Each item shows the pack name and
            // its SHA-256 on two lines and keeps the reference in its Tag.
            list.ItemsSource = (owner._customMapInfo?.AssetPacks ?? new List<AssetPackReference>())
                .Select(p => new ListBoxItem
                {
                    Content = new TextBlock { Text = p.Name + "\n" + p.Sha256, TextWrapping = TextWrapping.Wrap },
                    Tag = p,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                })
                .ToArray();
            // Each warning from MapPackWarnings is appended on its own line after the base note.
            note.Text = baseNote + string.Concat(owner.MapPackWarnings().Select(w => "\n" + w));
        }

        internal void AddButton(string text, Action action)
        {
            var handler = new xl { hrz = this, action = action };
            var button = new Button { Content = text, Margin = new Thickness(0, 8, 8, 0) };
            button.Click += handler.hsa;
            buttons.Children.Add(button);
        }

        internal void Attach()
        {
            var open = new Microsoft.Win32.OpenFileDialog { Filter = "Custom asset pack|*.jwassets" };
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats null as cancel.
            if (open.ShowDialog(dialog).GetValueOrDefault())
                owner.AttachAssetPack(open.FileName);
        }

        internal void Remove()
        {
            if (list.SelectedItem is ListBoxItem { Tag: AssetPackReference pack })
                owner.RemoveAssetPack(pack);
        }

        internal void GiveNewIdentities()
        {
            // Unlike Remove, which returns silently, having no selection here throws an
            // InvalidDataException carrying the GiveNewIdentitiesChoose text.
            if (list.SelectedItem is not ListBoxItem { Tag: AssetPackReference pack })
                throw new InvalidDataException(GiveNewIdentitiesChoose);
            string message = owner.GiveNewIdentities(pack, dialog, null);
            // A message box appears only when GiveNewIdentities returns text.
            if (message != null)
                System.Windows.MessageBox.Show(dialog, message, "Asset packs", MessageBoxButton.OK,
                    MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        internal void Dialog_Closed(object sender, EventArgs e)
        {
            // Closing the dialog cancels any merge that is in progress through this token source,
            // if one exists.
            mergeCancellation?.Cancel();
        }

        internal void OpenStudio()
        {
            // The dialog is closed before the studio is opened.
            dialog.Close();
            owner.OpenAssetPackStudio_Click(owner, new RoutedEventArgs());
        }
    }
}
