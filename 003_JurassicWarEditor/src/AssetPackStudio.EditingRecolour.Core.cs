/*
 * Adds a recoloured, independent copy of an asset to the open pack. Pending edits are committed,
 * the poses gathered, and the copy built inside a snapshot with a unique name, the source's costs
 * and stats, recoloured frames, clip timing and sound entries. The snapshot replaces the pack only
 * after it validates; drafts are then cleared and the view rebound.
 */
namespace JurassicWar.Editor;

using System.IO;
using System.Windows.Controls.Primitives;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;

public sealed partial class AssetPackStudio
{
    private CustomAssetPack.Definition Recolour(RecolourSource source, TribeRecolour palette, bool includeHd, string name)
    {
        CommitArtworkDraft();
        ApplyProperties();
        List<RecolourPose> poses = RecolourPoses(source);

        // Work on a snapshot. _pack is replaced only after validation succeeds, so any throw
        // leaves the open pack untouched.
        // The typed pack details go with it, since Bind below refills their boxes from the pack.
        CustomAssetPack draft = TypedSnapshot();
        // Checked before adding, so a pack already holding 128 assets rejects the copy.
        if (draft.Assets.Count >= 128) throw new InvalidDataException("A pack supports 128 assets.");
        // Single throws unless exactly one asset has the id; without an id, the fields taken from
        // the source stay null or false.
        CustomAssetPack.Definition? from = source.Asset is { } id
            ? draft.Assets.Single(x => x.Id == id)
            : null;
        HashSet<string> names = draft.Assets.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string uniqueName = name;
        int number = 2;
        // Numbers upward, ignoring case: with "Raptor" and "Raptor 2" taken, the copy becomes
        // "Raptor 3". An 80-character name is cut to 78 characters plus " 2", holding the
        // 80-character limit.
        while (names.Contains(uniqueName))
        {
            string suffix = " " + number;
            uniqueName = (name.Length + suffix.Length > 80 ? name[..(80 - suffix.Length)] : name) + suffix;
            number++;
        }
        CustomAssetPack.Definition copy = new()
        {
            Name = uniqueName,
            Template = source.Template,
            Independent = true,
            Produces = from is { Independent: true } ? from.Produces : null,
            Cost = from?.Cost,
            ProducedUnitCost = from?.ProducedUnitCost,
            CarriedFood = from?.CarriedFood,
            Stats = from?.Stats?.ToArray(),
            TierCosts = Fix166Assets.TierCopy ? from?.TierCosts?.ToArray() : null,
            ProducedTierCosts = Fix166Assets.TierCopy ? from?.ProducedTierCosts?.ToArray() : null,
            DamageDealt = from?.DamageDealt?.ToArray(),
            DamageReceived = from?.DamageReceived?.ToArray(),
            Passive = from?.Passive ?? false,
            Icon = from?.Icon is { } icon ? RecolourFrame(palette, CopyFrame084(icon, icon.Pixels, icon.Hd?.Copy()), includeHd) : null
        };
        foreach (RecolourPose pose in poses)
        {
            // Looping poses become clips in their slot; any other pose keeps only its first
            // recoloured frame.
            List<CustomAssetPack.Frame> frames = pose.Frames.Select(f => RecolourFrame(palette, f, includeHd)).ToList();
            if (pose.Loop) copy.Clips.Add(new CustomAssetPack.Clip { Slot = pose.Slot, Frames = frames });
            else copy.Frames.Add(frames[0]);
        }
        if (from is not null)
        {
            copy.HdShadow = from.HdShadow;
            foreach (CustomAssetPack.Clip target in copy.Clips)
            {
                // Clips keep the source's Phase and Once for the same slot, otherwise their
                // defaults.
                CustomAssetPack.Clip? original = from.Clips.FirstOrDefault(c => c.Slot == target.Slot);
                if (original is not null)
                {
                    target.Phase = original.Phase;
                    target.Once = original.Once;
                }
            }
        }
        // ToList snapshots the matching sounds, since the loop adds to the same list it filters.
        if (from is not null)
            foreach (CustomAssetPack.Sound sound in draft.Sounds.Where(s => s.Asset == from.Id).ToList())
                draft.Sounds.Add(new CustomAssetPack.Sound { Asset = copy.Id, Resource = sound.Resource, Name = sound.Name, Rate = sound.Rate, IntervalSeconds = sound.IntervalSeconds, VolumePercent = sound.VolumePercent, Samples = sound.Samples });
        draft.Assets.Add(copy);
        // The copy is independent (version 2); death poses need 3 and HD art 8.
        draft.Version = Math.Max(draft.Version, copy.DataImages.Any(f => f.Hd is not null) ? 8 : copy.DataFrames.Any(f => f.Slot >= 128) ? 3 : 2);
        draft.ValidateEncoding();
        _pack = draft;
        ClearAmbienceDraft();
        ClearArtworkDraft();
        Bind();
        // Bind rebuilds the list, so the copy is reselected by Id from the new pack.
        _assets.SelectedItem = _pack.Assets.Single(a => a.Id == copy.Id);
        Changed();
        int frameCount = copy.DataFrames.Count();
        int hdFrames = copy.DataFrames.Count(f => f.Hd is not null);
        _status.Text = $"Recoloured copy made: {copy.Name}, {poses.Count} poses, {frameCount} frames ({hdFrames} with HD). The source is unchanged; Undo removes the copy.";
        return copy;
    }
}
