/*
 * Handles the studio's workflow layer: it commits and validates the editing draft, saves the pack
 * and attaches it to a map or mission, builds dialogs for creating assets from a family and
 * template, links producers, compares against original modifiers, imports artwork, and moves
 * sprite offsets. Edits reach `_pack` through `WorkflowChange` or `KeepWorkflowDraft`, which flush
 * undo history around an asset clipboard transaction. `_binding` stops summary refreshes while
 * fields are filled in code. `SaveWorkflowAsync` needs `KeepWorkflowDraft` and `SaveAsync` to
 * succeed before it attaches anything.
 */
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using JurassicWar.Editor.Combat;
using Microsoft.Win32;
using SkiaSharp;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinMediaBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using Size = System.Windows.Size;
using System.Runtime.CompilerServices;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Marks the workflow as ready and hooks every stat, cost and name box and the produces list to
    /// refresh the summaries. The `_binding` guard skips refreshes while the form is being filled
    /// in code. The replace check box refreshes without that guard, and the final call fills the
    /// summaries once at start.
    /// </summary>
    private void InitializeWorkflow()
    {
        _workflowReady = true;
        _workflowProblem.Foreground = new SolidColorBrush(Color.FromRgb(235, 158, 100));
        foreach (var stat in _stats.Concat(new[] { _cost, _producedCost, _name }))
            stat.TextChanged += (_, _) => { if (!_binding) UpdateWorkflowSummaries(); };
        _produces.SelectionChanged += (_, _) => { if (!_binding) UpdateWorkflowSummaries(); };
        _replace.Checked += (_, _) => UpdateWorkflowSummaries();
        _replace.Unchecked += (_, _) => UpdateWorkflowSummaries();
        UpdateWorkflowSummaries();
    }

    /// <summary>
    /// Returns true when the draft is valid and committed. It returns false, with the message
    /// shown, when `AssetStorageError` accepts the exception; any other exception propagates to the
    /// caller.
    /// </summary>
    private bool KeepWorkflowDraft()
    {
        try
        {
            // A clean draft is only validated. `_pack` and history stay untouched.
            if (!_dirty)
            {
                ValidationCandidate().ValidateEncoding();
                _workflowProblem.Text = "";
                return true;
            }
            // Flushing first keeps earlier pending edits in their own history step, separate from
            // this commit.
            FlushAssetHistory();
            AssetClipboardTransaction(() =>
            {
                CommitMatchupCell();
                CommitArtworkDraft();
                ApplyProperties();
                var candidate = TypedSnapshot();
                // Validation runs before `_pack` is assigned, so a candidate that throws here
                // never replaces the current pack.
                candidate.ValidateEncoding();
                var selected = Selected?.Id;
                _pack = candidate;
                BindAssets();
                // Rebinding resets the list, so the asset is found again by Id. If that Id is
                // gone, whatever the list selected is kept.
                _assets.SelectedItem = _pack.Assets.FirstOrDefault(a => a.Id == selected) ?? _assets.SelectedItem;
                return 0;
            });
            // The history baseline is recaptured from the committed state, so the next undo step
            // compares against it.
            _assetHistoryCurrent = CaptureAssetDraft();
            UpdateWorkflowSummaries();
            _workflowProblem.Text = "";
            return true;
        }
        catch (Exception exception) when (AssetStorageError(exception))
        {
            _workflowProblem.Text = exception.Message;
            _status.Text = "Draft needs attention: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Wraps one user action as a single undo step. It flushes before so earlier edits stay
    /// separate, runs the action inside the clipboard transaction, then sets `_historyPending` and
    /// flushes again to record it.
    /// </summary>
    private void WorkflowChange(Action change)
    {
        FlushAssetHistory();
        AssetClipboardTransaction(() => { change(); return 0; });
        _historyPending = true;
        FlushAssetHistory();
        UpdateWorkflowSummaries();
    }

    /// <summary>
    /// Returns true only when the draft is committed and saved and, if `place` is set, the pack is
    /// attached. In `keptPreview`, true means a step failed and the studio keeps its current state.
    /// </summary>
    private async Task<bool> SaveWorkflowAsync(bool place)
    {
        if (_assetStorageBusy || _assetClosed) return false;
        bool keptPreview = !KeepWorkflowDraft();
        if (!keptPreview) keptPreview = !await SaveAsync(false);
        if (keptPreview) return false;
        if (!place) { if (!_assetClosed) UpdateWorkflowSummaries(); return true; }
        // `UseAsync` is preferred over the synchronous `_use`. A missing target or a missing
        // selection throws rather than returning false.
        if (_use == null && UseAsync == null) throw new InvalidDataException("Open a map or mission to attach this pack.");
        if (!_soundsOnly && Selected == null) throw new InvalidDataException("Select an asset before saving and placing it.");
        // These values are captured before awaiting. After the attachment returns, they reveal
        // whether the pack or guide content changed in the meantime.
        var selected = Selected?.Id;
        var name = Selected?.Name ?? _pack.Name;
        var saved = _pack;
        var revision = _guideContentChange;
        var path = _path;
        if (!await AssetStorageAsync(async token =>
        {
            bool attached;
            // A synchronous `_use` gives no result, so it is treated as attached once it returns.
            if (UseAsync != null) attached = await UseAsync(path);
            else { _use(path); attached = true; }
            token.ThrowIfCancellationRequested();
            if (_assetClosed) return false;
            if (!attached)
            {
                _status.Text = "Pack saved. Attachment did not complete; the map or mission was not reported ready.";
                return false;
            }
            // Placement is armed only if `_pack` is the same object that was saved and
            // `_guideContentChange` has not moved. Otherwise the attached pack is older than the
            // studio's draft.
            if (!ReferenceEquals(saved, _pack) || revision != _guideContentChange)
            {
                _status.Text = "The captured pack was attached. Newer edits remain in the studio; placement was not armed.";
                return false;
            }
            // A sounds-only pack is attached but never placed, so no asset Id is raised.
            if (!_soundsOnly && selected is { } selectedId) PlaceAssetRequested?.Invoke(selectedId);
            _status.Text = _soundsOnly
                ? _referenceMapDestination != null ? "Saved and attached to map · " + _referenceMapDestination : "Saved and attached to the mission."
                : "Saved and attached · " + name + " ready to place.";
            return true;
        })) return false;
        if (!_assetClosed) UpdateWorkflowSummaries();
        return true;
    }

    private int? OriginalWorkflowCost(int template)
    {
        // Only templates 1..39 have a cost row. Templates 26 and up read construction_cost and the
        // rest read base_cost; for example, 30 reads construction_cost. A missing or non-numeric
        // value gives null, and so does a template without its row (the shipped tables hold none).
        if (template is < 1 or > 39) return null;
        var row = _catalog.Rows("entities").FirstOrDefault(r => r.GetProperty("id").GetInt32() == template);
        var key = template >= 26 ? "construction_cost" : "base_cost";
        // `FirstOrDefault` over JSON rows yields a default element whose ValueKind is Undefined.
        // The Object check is how a missing row becomes null here.
        return row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : null;
    }

    /// <summary>
    /// Templates from 40 index tree labels from 1, so 40 gives label 1. A unit without its catalog
    /// row (the shipped tables hold none) takes its GameNames name.
    /// </summary>
    private string WorkflowFamilyName(int template) =>
        template < 40
            ? _catalog.Units.FirstOrDefault(u => u.Id == template)?.Name ?? AnimationExport.Key(template)
            : TreeLabels.Get(template - 39);

    /// <summary>
    /// Builds the one-line description shown in the create dialog. For example, template 41 reads
    /// as tree slot 2. For unit templates, width and height are the largest footprint X and Y plus
    /// one, taken from a footprint placed at (0, 0).
    /// </summary>
    private string WorkflowTemplateDetail(int template)
    {
        if (template >= 40)
            return $"Tree slot {template - 39} · map-wide scenery · no unit stats or attacks";
        var footprint = MapStartLocations.Footprint(template, new MapPoint(0, 0)).ToArray();
        // Templates 26 and up are buildings, 11 flies, and 24 and 25 are plants. Every other
        // template below 26 moves on the ground.
        var kind = template >= 26 ? "Stationary building" : template == 11 ? "Flying" : template is 24 or 25 ? "Stationary plant" : "Ground movement";
        var family = template switch
        {
            5 => "Healing family",
            6 => "Wizard magic family",
            7 => "Warlock magic family",
            8 => "Ranger family abilities",
            _ => "Original family abilities"
        };
        return $"{kind} · {footprint.Max(p => p.X) + 1} × {footprint.Max(p => p.Y) + 1} tiles · {family} · " +
               $"Inherited food: {(OriginalWorkflowCost(template) is int food ? food.ToString() : "not recruited")}";
    }

    /// <summary>
    /// Opens a modal chooser for a family and template. With `convertedCopy`, the create button
    /// retargets a copy of the selected asset instead of adding a new one. Nothing opens while
    /// storage is busy, the studio is closed, or the pack holds sounds only.
    /// </summary>
    private void ChooseWorkflowAsset(bool convertedCopy = false)
    {
        if (_assetStorageBusy||_assetClosed||_soundsOnly) return;
        var dialog = new Window{Owner=this,Title=convertedCopy?"Create a compatible family copy":"New asset · choose family and template",Width=820,Height=620,MinWidth=680,MinHeight=500,Background=Background,Foreground=Foreground,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var root=new DockPanel{Margin=new Thickness(16)}; dialog.Content=root;
        // The button panel is docked to the bottom before the grid is added, so the grid fills the
        // space that remains.
        var buttons=new StackPanel(); DockPanel.SetDock(buttons,Dock.Bottom); root.Children.Add(buttons);
        var detail=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)}; buttons.Children.Add(detail);
        var scope=new ComboBox{ItemsSource=new[]{"New independent asset","Replace original family"},SelectedIndex=0,Margin=new Thickness(0,4,0,8)}; buttons.Children.Add(scope);
        var actionRow=new WrapPanel(); buttons.Children.Add(actionRow);
        var create=new Button{Content=convertedCopy?"Create converted copy":"Create asset",Margin=new Thickness(0,0,8,0),Padding=new Thickness(12,6,12,6)}; actionRow.Children.Add(create);
        var close=new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(12,6,12,6)}; actionRow.Children.Add(close);
        var grid=new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(180)}); grid.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(grid);
        var family=new ListBox{ItemsSource=WorkflowFamilies,DisplayMemberPath=nameof(FamilyChoice.Name),Margin=new Thickness(0,0,12,0)}; grid.Children.Add(family);
        var templates=new ListBox{}; Grid.SetColumn(templates,1); grid.Children.Add(templates);
        // Each template entry is copied with its display name from `WorkflowFamilyName`, leaving
        // the catalog entries unchanged.
        family.SelectionChanged+=(_,_)=>templates.ItemsSource=((FamilyChoice)family.SelectedItem).Templates.Select(t=>t with{Name=WorkflowFamilyName(t.Index)}).ToArray();
        // Scenery templates, at `SceneryBase` and up, offer one scope only. For actors, index 1
        // means replacing the family. Choosing a template resets the scope to its first option and
        // enables create. Clearing the choice disables create.
        templates.SelectionChanged+=(_,_)=>{if(templates.SelectedItem is FamilyChoice c){bool scenery=c.Index>=CustomAssetPack.SceneryBase;scope.ItemsSource=scenery?new[]{"New map-wide scenery"}:new[]{"New independent asset",convertedCopy?"Create compatible copy that replaces original family":"Replace original family"};scope.SelectedIndex=0;detail.Text=WorkflowTemplateDetail(c.Index);create.IsEnabled=true;}else create.IsEnabled=false;};
        scope.SelectionChanged+=(_,_)=>{if(templates.SelectedItem is FamilyChoice c){bool scenery=c.Index>=CustomAssetPack.SceneryBase;detail.Text=scenery?$"{c.Name}: separate source art and generated map-tree shadow are tuned from off-map probes. It never acts as a unit or building and renders behind actors at its tile.":(scope.SelectedIndex==1?(convertedCopy?"A new pack-local template replaces the original family everywhere; private custom sounds move with its exact frame/eight-direction profile.":"Replaces every original unit or building that uses this family throughout the pack."):"Adds a separate unit or building template while preserving the original template.");}};
        // Errors are shown over the dialog, and the dialog stays open so another choice can be
        // tried. It closes only after a successful create.
        create.Click+=(_,_)=>{try{if(templates.SelectedItem is not FamilyChoice c)return;if(convertedCopy)CreateWorkflowFamilyCopy(c.Index);else CreateWorkflowAsset(c.Index,scope.SelectedIndex==1);dialog.Close();}catch(Exception e){MessageBox.Show(dialog,e.Message,Title,MessageBoxButton.OK,MessageBoxImage.Warning);}};
        // Selecting the first family fires its handler, so the templates list is filled before the
        // dialog appears.
        family.SelectedIndex=0;dialog.ShowDialog();
    }

    /// <summary>
    /// Rejects templates above 48 and templates with no frames, then adds the asset as one undo
    /// step after committing pending artwork and properties.
    /// </summary>
    private void CreateWorkflowAsset(int template,bool replace)
    {
        if(CustomAssetPack.FrameCount(template)==0||template>48)throw new InvalidDataException("Choose a supported unit, building or scenery template.");
        // The limit is checked before adding, so a pack already holding 128 assets throws and
        // gains nothing.
        WorkflowChange(()=>{CommitArtworkDraft();ApplyProperties();if(_pack.Assets.Count>=128)throw new InvalidDataException("A pack supports 128 assets.");
            bool scenery=CustomAssetPack.IsScenery(template);
            // Only one non-independent asset may hold a given template. A second replacement or
            // scenery asset for a template that is already taken throws, while independent assets
            // for it are still allowed.
            if((replace||scenery)&&_pack.Assets.Any(a=>a.Template==template&&!a.Independent))throw new InvalidDataException("That original family or scenery slot is already replaced. Choose another slot or create an independent asset.");
            var asset=new CustomAssetPack.Definition{Template=template,Independent=!replace&&!scenery,Name="Custom "+WorkflowFamilyName(template)};
            // Independent assets need pack version 2 and scenery 3, the floors ApplyProperties keeps.
            _pack.Version=Math.Max(_pack.Version,scenery?3:asset.Independent?2:1);
            // The whole pack is validated after the add, then rebound with the new asset selected.
            _pack.Assets.Add(asset);_pack.ValidateEncoding();Changed();BindAssets();_assets.SelectedItem=asset;});
    }

    /// <summary>
    /// Copies the selected asset through the clipboard encoding, changes the copy's root template,
    /// and pastes it back. The original asset is never edited.
    /// </summary>
    private void CreateWorkflowFamilyCopy(int template)
    {
        var transfer = DecodeAssetClipboardSelection(PrepareAssetClipboardPayload());
        var root = transfer.Pack.Assets.Single(a => a.Id == transfer.Root);
        if (CustomAssetPack.IsScenery(root.Template) != CustomAssetPack.IsScenery(template))
            throw new InvalidDataException("Scenery and actor families use different rules. Create a new asset instead of converting between them.");
        // Every private sound on the root must use a resource the new family plays. The error
        // names up to six offenders, with the resource padded to three digits, so 7 shows as 007.
        var soundSlots = RetailSoundCatalog.ForTemplate(template, root.Passive).Select(s => s.Resource).ToHashSet();
        var unsupported = transfer.Pack.Sounds.Where(s => s.Asset == root.Id && !soundSlots.Contains(s.Resource)).ToArray();
        if (unsupported.Length != 0)
            throw new InvalidDataException(WorkflowFamilyName(template) + " does not play this copy's private sound slot(s): " +
                string.Join(", ", unsupported.Select(s => $"{s.Resource:000} ({s.Name})").Take(6)) +
                ". Remove those assignments or choose a compatible family. The original asset and its sounds were kept unchanged.");
        root.Template = template;
        transfer.Pack.ValidateEncoding();
        PasteAssetClipboardPayload(EncodeAssetClipboardSelection(transfer.Pack, transfer.Root));
    }

    /// <summary>
    /// Adds a producer asset that recruits the selected independent asset. If one already produces
    /// it, that producer is selected and nothing is added.
    /// </summary>
    private void CreateWorkflowProducer()
    {
        var selected = Selected;
        if (selected is not { Independent: true }) throw new InvalidDataException("Choose an independent unit or building to link its producer.");
        // Producer mapping works like this: template 4 maps to 26, templates up to 3 map to 27,
        // and 5 to 13 add 26, so 5 gives 31 and 13 gives 39. Templates 14 to 25 give 0 and throw.
        // Any template from 26 up maps to 4.
        int producer = selected.Template < 26
            ? selected.Template == 4 ? 26 : selected.Template is <= 3 ? 27 : selected.Template is >= 5 and <= 13 ? selected.Template + 26 : 0
            : 4;
        if (producer == 0) throw new InvalidDataException("This wildlife family is placed directly; it has no native recruitment recipe.");
        var existing = _pack.Assets.FirstOrDefault(a => a.Produces == selected.Id);
        if (existing != null) { _assets.SelectedItem = existing; return; }
        WorkflowChange(() =>
        {
            CommitArtworkDraft();
            ApplyProperties();
            // The produced asset is looked up by Id in `_pack` after the commits, instead of using
            // the `Selected` value captured before them.
            var produced = _pack.Assets.Single(a => a.Id == selected.Id);
            var name = WorkflowFamilyName(producer) + " for " + produced.Name;
            var asset = new CustomAssetPack.Definition
            {
                Template = producer,
                Independent = true,
                Name = name[..Math.Min(80, name.Length)],
                Produces = produced.Id
            };
            _pack.Assets.Add(asset);
            _pack.ValidateEncoding();
            Changed();
            BindAssets();
            _assets.SelectedItem = asset;
        });
    }

    /// <summary>
    /// The pending matchup cell is committed first, so the read-only grid shows the edit in
    /// progress. Draft Dealt and Received percentages sit beside the original fixed 100% values.
    /// </summary>
    private void CompareWorkflowOriginal()
    {
        CommitMatchupCell();
        var dialog = new Window{Owner=this,Title=Selected==null?"Compare original":"Compare original · "+Selected.Name,Width=650,Height=480,Background=Background,Foreground=Foreground,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var root=new DockPanel{Margin=new Thickness(16)};dialog.Content=root;
        var advice=new TextBlock{Text="Original modifiers are 100%. This compares your current draft; original engine attacks, armour, equipment and spell rules still apply.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(advice,Dock.Top);root.Children.Add(advice);
        root.Children.Add(new DataGrid{IsReadOnly=true,AutoGenerateColumns=true,CanUserAddRows=false,ItemsSource=_matchupRows.Select(r=>new{r.Family,Damage="100%",Dealt=r.Dealt+"%",Armor="100%",Received=r.Received+"%"}).ToArray()});
        dialog.ShowDialog();
    }
    private async void ImportArtwork()
    {
        if (Selected == null) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Sprite images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp",
            Multiselect = true
        };
        // `ShowDialog` returns a nullable bool. A null or false result becomes true after `!` and
        // `?? true`, so only a confirmed choice goes on to import.
        if (!dialog.ShowDialog(this) ?? true)
            return;
        await ImportArtworkFilesAsync(dialog.FileNames);
    }

    /// <summary>
    /// Returns true after the files are imported inside a storage operation. The selection is
    /// restored by Name and StoredGroup, or else by its earlier index when that index is still in
    /// range, or else the last asset. The import is recorded as a Replace history step.
    /// </summary>
    private async Task<bool> ImportArtworkFilesAsync(string[] paths)
    {
        if (Selected == null) return false;
        var beforeSlots = Selected == null ? new HashSet<int>() : EditableSlots(Selected).ToHashSet();
        bool succeeded = await AssetStorageAsync(async token =>
        {
            var added = AddArtworkFiles(paths);
            int before = _assets.SelectedIndex;
            string selectedName = Selected.Name;
            string selectedGroup = Selected.StoredGroup;
            BindAssets();
            var selected = _pack.Assets.FirstOrDefault(a => a.Name == selectedName && a.StoredGroup == selectedGroup);
            _assets.SelectedItem = selected ?? (before >= 0 && before < _pack.Assets.Count ? _pack.Assets[before] : _pack.Assets.LastOrDefault());
            HandleAssetCommit(new AssetPackCommit(CaptureAssetDraft(), GetAssetUndo(), AssetHistoryOperation.Replace));
            if (added > 0)
            {
                _status.Text = $"Saved {added:n0} new frame{(added == 1 ? "" : "s")} left to right, preserving any existing blank artwork slot.";
                return true;
            }
            // ImportFrameFiles puts one frame per image; with none new, each replaced an existing pose.
            int changed = paths.Length;
            // The combat-pose wording is used only when the asset already had at least 48 editable
            // slots and none of them was slot 0.
            _status.Text = beforeSlots.Count >= 48 && !beforeSlots.Contains(0) && _assets.SelectedItem is CustomAssetPack.Definition replacement
                ? $"Replaced {changed:n0} existing combat {(changed == 1 ? "pose" : "poses")} from the 48-slot asset file."
                : $"Replaced {changed:n0} existing {(changed == 1 ? "pose" : "poses")}; tactical map art is not governed by the 48-slot asset cap.";
            return true;
        });
        // A failed import leaves the offsets flag and dirty state as they were. The asset scope
        // (replace or independent) is the asset's own and stays as it is.
        if (!succeeded) return false;
        // Only after success are offsets cleared and the draft marked dirty, before the frame is
        // redrawn.
        _artworkOffsetsDirty = false;
        _dirty = true;
        ShowFrame(false);
        return true;
    }

    /// <summary>
    /// Fills the pose groups and wires frame selection and preview dragging. When mouse capture is
    /// lost, a drag that moved offsets is reported as one change, then the drag state is cleared
    /// for the next drag.
    /// </summary>
    private void BindArtworkWorkflow()
    {
        _poseGroup.ItemsSource = new[] { "All poses", "Living / construction", "Death & corpse", "Modified only" };
        _poseGroup.SelectedIndex = 0;
        _frames.SelectionChanged += (_, _) => UpdatePoseInheritance();
        _preview.MouseLeftButtonDown += ArtworkDragBegin;
        _preview.MouseMove += ArtworkDragMove;
        _preview.MouseLeftButtonUp += ArtworkDragEnd;
        _preview.LostMouseCapture += (_, _) =>
        {
            if (_artworkDragging && _artworkOffsetsDirty) Changed();
            _artworkDragging = false;
            _artworkDragOffsets = null;
        };
    }

    private void UpdatePoseInheritance()
    {
        var asset = Selected;
        if (asset == null) { _poseInheritance.Text = "Add an asset to begin."; return; }
        var slots = EditableSlots(asset).ToArray();
        // A slot counts as custom when it has a frame or a clip. For example, 10 slots with frames
        // in 3 and a clip only in a fourth show 4 custom and 6 inherited.
        int custom = slots.Count(s => asset.Frames.Any(f => f.Slot == s) || asset.Clips.Any(c => c.Slot == s));
        _poseInheritance.Text = $"{custom} custom · {slots.Length - custom} inherited poses · {asset.Clips.Count} timed loops";
    }

    /// <summary>
    /// Moves the normal and flipped sprite offsets by a drag delta. Every result is clamped to the
    /// range -512 to 512, so x 510 with dx 5 gives 512.
    /// </summary>
    internal static (int X, int Y, int FlippedX, int FlippedY) TranslateArtwork(int x, int y, int flippedX, int flippedY,
        int dx, int dy, bool mirrored, bool linked)
    {
        // With `Fix166Assets.MirrorRule` set, linked pairs move horizontally in opposite
        // directions and vertically together. For example, dx 5 unmirrored gives x+5 and
        // flippedX-5. A mirrored drag negates dx first.
        if (linked && Fix166Assets.MirrorRule)
        {
            int partnerDx = mirrored ? -dx : dx;
            return (Math.Clamp(x + partnerDx, -512, 512),
                Math.Clamp(y + dy, -512, 512),
                Math.Clamp(flippedX - partnerDx, -512, 512),
                Math.Clamp(flippedY + dy, -512, 512));
        }
        // Without that rule, an unlinked drag moves only the pair being shown, flipped when
        // mirrored and normal otherwise. A linked drag moves both pairs by the same delta.
        if (mirrored || linked)
        {
            flippedX = Math.Clamp(flippedX + dx, -512, 512);
            flippedY = Math.Clamp(flippedY + dy, -512, 512);
        }
        if (!mirrored || linked)
        {
            x = Math.Clamp(x + dx, -512, 512);
            y = Math.Clamp(y + dy, -512, 512);
        }
        return (x, y, flippedX, flippedY);
    }
}
