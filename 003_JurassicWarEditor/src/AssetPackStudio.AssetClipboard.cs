/*
 * Copies the selected asset, with the chain of assets it produces and their sounds, to the
 * clipboard in a private binary format, and pastes such a payload back into the pack under fresh
 * identities. Copy runs inside AssetClipboardTransaction with restoreOnSuccess set, so committing
 * drafts and adding base artwork touch only a throwaway snapshot and the editor returns to its
 * prior state afterwards. The payload is a 28-byte header (8 magic bytes, the 16-byte root Guid, a
 * little-endian Int32 body length) followed by the encoded pack. Paste decodes and checks that
 * payload, then builds the merged pack inside a transaction that keeps the result and is recorded
 * as one history step.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using Microsoft.Win32;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
    /// <summary>
    /// Returns 1 for Ctrl+C, 2 for Ctrl+V, 3 for Ctrl+D and 0 otherwise; any extra modifier such as
    /// Shift gives 0. It also gives 0 when the event source sits inside a text box, password box,
    /// data grid or editable combo box, so those controls keep their own clipboard keys.
    /// </summary>
    private static int AssetClipboardShortcut(Key key, ModifierKeys modifiers, DependencyObject? source)
    {
        if (modifiers != ModifierKeys.Control) return 0;
        // The walk up uses the visual tree for Visuals, Parent for content elements such as text
        // runs, and the logical tree for anything else, ending at the root where the parent is
        // null.
        for (var current = source; current is not null; current = current is Visual ? VisualTreeHelper.GetParent(current) : current is FrameworkContentElement child ? child.Parent : LogicalTreeHelper.GetParent(current))
            if (current is TextBoxBase or PasswordBox or DataGrid or ComboBox { IsEditable: true }) return 0;
        return key switch { Key.C => 1, Key.V => 2, Key.D => 3, _ => 0 };
    }

    private void CopySelectedAsset()
    {
        // Does nothing while storage is busy, after the window has closed or in sounds-only mode.
        if (_assetStorageBusy || _assetClosed || _soundsOnly) return;
        var bytes = PrepareAssetClipboardPayload();
        try
        {
            var data = new DataObject();
            // The stream is read-only and autoConvert is off, so only this exact format is
            // offered; passing true to SetDataObject keeps the data on the clipboard after the
            // application exits.
            data.SetData(AssetClipboardFormat, new MemoryStream(bytes, writable: false), autoConvert: false);
            Clipboard.SetDataObject(data, true);
            _status.Text = "Asset copied with artwork, sounds and custom production outputs. Paste in this pack or another Creation Studio.";
        }
        catch (ExternalException ex) { throw new InvalidDataException("The clipboard is busy. Try Copy asset again.", ex); }
    }

    private void PasteSelectedAsset()
    {
        if (_assetStorageBusy || _assetClosed || _soundsOnly) return;
        try
        {
            // The data may come back as a stream or a byte array. The limit 1073741852 is
            // 1073741824 (1 GiB) plus the 28 header bytes, the same bound the decoder enforces.
            var item = Clipboard.GetDataObject()?.GetData(AssetClipboardFormat, autoConvert: false);
            var payload = item switch
            {
                MemoryStream { Length: <= 1073741852L } stream => stream.ToArray(),
                byte[] bytes when bytes.Length <= 1073741852L => bytes,
                _ => throw new InvalidDataException("Copy an asset from a Creation Studio first. Text and map selections stay on their own clipboard paths."),
            };
            PasteAssetClipboardPayload(payload);
        }
        catch (ExternalException ex) { throw new InvalidDataException("The clipboard is busy. Try Paste asset again.", ex); }
    }

    private byte[] PrepareAssetClipboardPayload() => AssetClipboardTransaction(() =>
    {
        var selected = Selected ?? throw new InvalidDataException("Select an asset to copy.");
        CommitArtworkDraft();
        ApplyProperties();
        var source = AssetPackDraft.Snapshot(_pack);
        var asset = source.Assets.Single(a => a.Id == selected.Id);
        // A scenery asset with no slot-0 frame or clip gets the retail base sprite for that slot
        // copied in, so the payload carries pose 0 artwork.
        if (CustomAssetPack.IsScenery(asset.Template) && !asset.Frames.Any(f => f.Slot == 0) && !asset.Clips.Any(c => c.Slot == 0))
        {
            int sprite = CustomAssetPack.SpriteIndex(asset.Template, 0);
            var base0 = _retail.Sprites[sprite];
            asset.Frames.Add(new()
            {
                Slot = 0, Width = base0.Width, Height = base0.Height, X = base0.Ox, Y = base0.Oy,
                FlippedX = base0.Oxf, FlippedY = base0.Oyf, Pixels = _retail.GetIndexedPixels(sprite),
            });
        }
        return EncodeAssetClipboardSelection(source, selected.Id);
    }, restoreOnSuccess: true);

    /// <summary>
    /// Starts at the root and follows Produces links; the included set stops the walk when a chain
    /// loops back on itself. A link to an asset that is not in the pack throws.
    /// </summary>
    private static byte[] EncodeAssetClipboardSelection(CustomAssetPack source, Guid root)
    {
        var pack = AssetPackDraft.Snapshot(source);
        var included = new HashSet<Guid>();
        var queue = new Stack<Guid>();
        queue.Push(root);
        while (queue.TryPop(out var id))
        {
            if (!included.Add(id)) continue;
            var asset = pack.Assets.SingleOrDefault(a => a.Id == id) ?? throw new InvalidDataException("A custom production output is missing. Repair it before copying this asset.");
            if (asset.Produces is { } product) queue.Push(product);
        }
        pack.Assets.RemoveAll(asset => !included.Contains(asset.Id));
        // Only sounds owned by an asset in the chain are kept; unowned pack sounds are dropped
        // unless the loop below clones them.
        var closureSounds = pack.Sounds.Where(s => s.Asset is { } owner && included.Contains(owner)).ToList();
        // Non-scenery assets become independent. Each unowned pack sound whose resource is in the
        // asset's retail sound catalog is cloned as a sound owned by that asset, unless it already
        // owns one for that resource.
        foreach (var asset in pack.Assets)
        {
            if (CustomAssetPack.IsScenery(asset.Template)) continue;
            asset.Independent = true;
            // Independent assets need pack version 2; a replacement may come from a version 1 pack.
            pack.Version = Math.Max(pack.Version, 2);
            var resources = RetailSoundCatalog.ForTemplate(asset.Template, asset.Passive).Select(static sound => sound.Resource).ToHashSet();
            foreach (var shared in pack.Sounds.Where(s => s.Asset is null && resources.Contains(s.Resource)))
                if (!closureSounds.Any(s => s.Asset == asset.Id && s.Resource == shared.Resource))
                    closureSounds.Add(new() { Asset = asset.Id, Resource = shared.Resource, Name = shared.Name, Rate = shared.Rate,
                        IntervalSeconds = shared.IntervalSeconds, VolumePercent = shared.VolumePercent, Samples = shared.Samples });
        }
        pack.Sounds = closureSounds;
        var encoded = pack.Encode();
        // Header layout: bytes 0–7 magic, 8–23 root Guid, 24–27 body length, then the body from
        // byte 28.
        var payload = new byte[28 + encoded.Length];
        AssetClipboardMagic.CopyTo(payload, 0);
        root.TryWriteBytes(payload.AsSpan(8, 16));
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(24), encoded.Length);
        encoded.CopyTo(payload, 28);
        return payload;
    }

    private static (CustomAssetPack Pack, Guid Root) DecodeAssetClipboardSelection(byte[] payload)
    {
        // Rejects payloads shorter than the header or over the 1 GiB body limit, with the wrong
        // magic, or whose stored length differs from the actual body size.
        if (payload.Length is < 28 or > 1073741852 || !payload.AsSpan(0, 8).SequenceEqual(AssetClipboardMagic) ||
            BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(24)) != payload.Length - 28)
            throw new InvalidDataException("The asset clipboard is damaged or too large. Copy the asset again.");
        var pack = CustomAssetPack.Decode(payload.AsSpan(28));
        var root = new Guid(payload.AsSpan(8, 16));
        // The root must be present, and spell animation templates are refused.
        if (!pack.Assets.Any(a => a.Id == root) || pack.Assets.Any(a => SpellAnimationCatalog.IsTemplate(a.Template)))
            throw new InvalidDataException("The clipboard does not contain an editable asset selection.");
        // Recomputes the production chain from the root. It must cover every asset in the payload,
        // and every sound must be owned by one of them, so nothing outside the copied chain can be
        // pasted in.
        var closure = new HashSet<Guid>();
        var pending = new Stack<Guid>();
        pending.Push(root);
        while (pending.TryPop(out var id))
            if (closure.Add(id) && pack.Assets.Single(a => a.Id == id).Produces is { } product) pending.Push(product);
        if (closure.Count != pack.Assets.Count || pack.Sounds.Any(s => s.Asset is not { } owner || !closure.Contains(owner)))
            throw new InvalidDataException("The clipboard contains data outside the copied asset's production chain.");
        return (pack, root);
    }

    private void PasteAssetClipboardPayload(byte[] payload)
    {
        if (_assetStorageBusy || _assetClosed || _soundsOnly) return;
        var transfer = DecodeAssetClipboardSelection(payload);
        // Flushing first keeps earlier edits in their own history step; the paste is recorded by
        // the pending flag and the flush at the end.
        FlushAssetHistory();
        AssetClipboardTransaction(() =>
        {
            CommitArtworkDraft();
            ApplyProperties();
            // The typed pack details go with the pack, since Bind below refills their boxes from it.
            var result = TypedSnapshot();
            // Each pasted asset gets a new Guid; Produces links and sound owners are rewritten
            // through this same map so the chain stays connected.
            var mapping = transfer.Pack.Assets.ToDictionary(a => a.Id, _ => Guid.NewGuid());
            var occupiedSlots = result.Assets.Where(a => CustomAssetPack.IsScenery(a.Template)).Select(a => a.Template).ToHashSet();
            var names = result.Assets.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (result.Assets.Count + transfer.Pack.Assets.Count > 128)
                throw new InvalidDataException("Pasting this asset and its production outputs would exceed 128 assets.");
            foreach (var asset in transfer.Pack.Assets)
            {
                asset.Id = mapping[asset.Id];
                if (asset.Produces is { } product) asset.Produces = mapping[product];
                if (CustomAssetPack.IsScenery(asset.Template))
                {
                    // Scenery uses templates 40 to 48. A taken slot moves to the first free one:
                    // with 40 and 41 occupied, a pasted 40 becomes 42. FirstOrDefault yields 0
                    // when all nine are taken, which the next line rejects.
                    if (occupiedSlots.Contains(asset.Template))
                        asset.Template = Enumerable.Range(40, 9).FirstOrDefault(t => !occupiedSlots.Contains(t));
                    if (asset.Template == 0) throw new InvalidDataException("All nine scenery slots are occupied. Paste into another pack or remove a scenery slot first; nothing was replaced.");
                    occupiedSlots.Add(asset.Template);
                }
                else asset.Independent = true;
                // Names are cut to 65 characters, dropping a trailing high surrogate so no
                // surrogate pair is split. Then " copy", " copy 2" and so on are tried until one
                // is unused, ignoring case: "Raptor" with "Raptor copy" taken becomes "Raptor copy
                // 2".
                var baseName = asset.Name.Length > 65 ? asset.Name[..65] : asset.Name;
                if (char.IsHighSurrogate(baseName[^1])) baseName = baseName[..^1];
                for (int copy = 1; ; copy++)
                {
                    var candidate = baseName + (copy == 1 ? " copy" : " copy " + copy);
                    if (!names.Add(candidate)) continue;
                    asset.Name = candidate;
                    break;
                }
                result.Assets.Add(asset);
            }
            foreach (var sound in transfer.Pack.Sounds) { sound.Asset = mapping[sound.Asset!.Value]; result.Sounds.Add(sound); }
            result.Version = Math.Max(result.Version, transfer.Pack.Version);
            // Validation runs before _pack is replaced; if it throws, the transaction restores the
            // earlier editor state.
            result.ValidateEncoding();
            _pack = result;
            ClearAmbienceDraft();
            ClearArtworkDraft();
            Bind();
            // Bind rebuilds the asset list, so the pasted root is selected afterwards through its
            // new id.
            _assets.SelectedItem = _pack.Assets.Single(a => a.Id == mapping[transfer.Root]);
            Changed();
            _status.Text = transfer.Pack.Assets.Count == 1 ? "Asset pasted. Its new identity is ready to edit." :
                $"Asset pasted with {transfer.Pack.Assets.Count - 1} custom production output(s). All identities are new.";
            // The transaction is generic and needs a result; the value is not used.
            return 0;
        }, restoreOnSuccess: false);
        _historyPending = true;
        FlushAssetHistory();
    }

    /// <summary>
    /// Saves the drafts, flags, selection and title, then points the editor at a snapshot of the
    /// pack so the operation works on a copy. If the operation throws, or restoreOnSuccess is set,
    /// everything is put back. _historyRestoring is always reset to its saved value.
    /// </summary>
    private T AssetClipboardTransaction<T>(Func<T> operation, bool restoreOnSuccess = false)
    {
        var state = CaptureAssetDraft();
        var dirty = _dirty;
        var approved = _assetCloseApproved;
        var history = _historyPending;
        var restoring = _historyRestoring;
        var originalPack = _pack;
        var originalEditing = _editing;
        var originalSelected = Selected;
        var originalItems = _assets.ItemsSource;
        var originalArtworkAsset = _artworkDraftAsset;
        var originalArtworkFrame = _artworkDraftFrame;
        var originalAmbience = _ambienceDraftSound;
        var guideChange = _guideContentChange;
        var title = Title;
        var completed = false;
        // Held true for the whole operation and reset only in the finally block.
        _historyRestoring = true;
        _pack = AssetPackDraft.Snapshot(originalPack);
        _editing = _pack.Assets.FirstOrDefault(a => a.Id == originalEditing?.Id);
        _binding = true;
        // The list is rebound to the snapshot's assets, without spell animation templates, while
        // _binding is set.
        _assets.ItemsSource = _pack.Assets.Where(a => !SpellAnimationCatalog.IsTemplate(a.Template)).ToArray();
        _assets.SelectedItem = _pack.Assets.FirstOrDefault(a => a.Id == originalSelected?.Id);
        _binding = false;
        // The artwork draft is moved onto the snapshot. A frame inside a clip is found by its
        // position in the matching clip; otherwise it is looked up by slot among the asset's
        // frames, and the original frame object is kept if none matches.
        if (originalArtworkAsset is not null)
        {
            _artworkDraftAsset = _pack.Assets.First(a => a.Id == originalArtworkAsset.Id);
            var originalClip = originalArtworkAsset.Clips.FirstOrDefault(c => c.Slot == originalArtworkFrame?.Slot);
            var index = originalClip?.Frames.IndexOf(originalArtworkFrame!) ?? -1;
            _artworkDraftFrame = index < 0 ? _artworkDraftAsset.Frames.FirstOrDefault(f => f.Slot == originalArtworkFrame?.Slot) ?? originalArtworkFrame
                : _artworkDraftAsset.Clips.Single(c => c.Slot == originalClip!.Slot).Frames[index];
        }
        // The ambience draft is matched in the snapshot by owner and resource, and becomes null if
        // no sound matches.
        if (originalAmbience is not null)
            _ambienceDraftSound = _pack.Sounds.FirstOrDefault(s => s.Asset == originalAmbience.Asset && s.Resource == originalAmbience.Resource);
        try { var value = operation(); completed = true; return value; }
        finally
        {
            if (!completed || restoreOnSuccess)
            {
                RestoreAssetDraft(state);
                _binding = true;
                _pack = originalPack;
                _editing = originalEditing;
                _assets.ItemsSource = originalItems;
                _assets.SelectedItem = originalSelected;
                _binding = false;
                _artworkDraftAsset = originalArtworkAsset;
                _artworkDraftFrame = originalArtworkFrame;
                _ambienceDraftSound = originalAmbience;
                _dirty = dirty;
                _assetCloseApproved = approved;
                _guideContentChange = guideChange;
                Title = title;
                _historyPending = history;
            }
            _historyRestoring = restoring;
        }
    }

    /// <summary>
    /// True only for an independent asset with a template from 14 to 23 while the passive box is
    /// checked.
    /// </summary>
    private bool PassiveAssetDraft => Selected is { Independent: true, Template: >= 14 and <= 23 } && _passive.IsChecked == true;
    /// <summary>
    /// Gives -1 when no pose is selected.
    /// </summary>
    private int SelectedSlot => (_frames.SelectedItem as PoseChoice)?.Slot ?? -1;
}
