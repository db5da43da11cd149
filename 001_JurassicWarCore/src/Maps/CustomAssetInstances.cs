/*
 * Checks and decodes independent-asset instances, each tying an entity offset to an independent
 * pack asset or, with an empty Guid, to the original. Validate checks a map file's stored
 * instances; DecodeSave rebuilds them from a fixed binary block. Both demand an active entity and
 * a template matching map.OB at that offset.
 */
using System.Buffers.Binary;

namespace JurassicWar.Core.Maps;

/// <summary>Selection and original-override instances for shareable independent entity assets.</summary>
public static class CustomAssetInstances
{
    public static void Validate(CustomMapFile file)
    {
        var assets = file.Info.AssetInstances;
        // A null or empty list needs no checks, so no packs are read.
        if(assets is not { Count: > 0 }) return;
        var packs = AssetPackDependencies.ReadPacks(file.Info.AssetPacks).Select(p => p.Pack).ToArray();
        var candidates = packs.SelectMany(p => p.Assets).Where(a => a.Independent).ToArray();
        if(Fix165.SharedIds) {
            var shared = Fix165.SharedIndependent(packs);
            foreach(var a in assets)
                if(a.Asset != Guid.Empty && shared.TryGetValue(a.Asset, out var owners))
                    throw Fix165.SharedIdentityRefusal(a.Asset, owners, false);
            // Shared ids leave the candidates, so the distinctness check below sees only unshared
            // assets.
            candidates = candidates.Where(a => !shared.ContainsKey(a.Id)).ToArray();
        }
        if(candidates.Select(a => a.Id).Distinct().Count() != candidates.Length)
            throw new InvalidDataException("Independent assets must have distinct identities across the map's packs.");
        var definitions = candidates.ToDictionary(a => a.Id);
        var map = file.ToMap();
        var active = MapStartLocations.Active(map).ToHashSet();
        // An empty Guid marks an original override, which only needs an active entity; any other
        // id must resolve to a candidate whose template equals map.OB at that offset.
        foreach(var a in assets)
            if(!active.Contains(a.Offset) || (a.Asset != Guid.Empty && (!definitions.TryGetValue(a.Asset, out var d) || d.Template != map.OB[a.Offset])))
                throw new InvalidDataException("An independent asset is missing, assigned to an inactive entity, or has a different behaviour family. Restore its exact pack.");
    }
    public static List<CustomMapFile.AssetInstance> DecodeSave(ReadOnlySpan<byte> bytes,
        IReadOnlyList<AssetPackReference> references, PwarMap map)
    {
        // The block is a 4-byte tag, uint32 version 1, then 600 uint16 slots from byte 8 (8 + 600
        // * 2 = 1208); slot 0 must be zero.
        if(bytes.Length != 1208 || !bytes[..4].SequenceEqual("JWAI"u8)
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]) != 1
            || BinaryPrimitives.ReadUInt16LittleEndian(bytes[8..]) != 0)
            throw new InvalidDataException("Invalid independent-asset save data.");
        IReadOnlyList<(AssetPackReference Reference, CustomAssetPack Pack)> packs = AssetPackDependencies.ReadPacks(references);
        HashSet<int> active = MapStartLocations.Active(map).ToHashSet();
        var result = new List<CustomMapFile.AssetInstance>();
        // Slot i stands for entity offset i * 96, so slot 3 is offset 288.
        for(var i = 1; i < 600; i++) {
            var raw = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(8 + i * 2)..]);
            // Zero means the entity has no instance.
            if(raw == 0) continue;
            // The all-ones value marks an original override, stored with an empty Guid.
            if(raw == ushort.MaxValue) {
                if(!active.Contains(i * 96)) throw new InvalidDataException("Original override references an inactive entity.");
                result.Add(new CustomMapFile.AssetInstance(i * 96, Guid.Empty));
                continue;
            }
            // Other values are 1-based: raw 130 gives encoded 129, so pack 1 and local 1, the
            // second independent asset of the second pack.
            var encoded = raw - 1;
            var pack = encoded / 128;
            var local = encoded % 128;
            if(pack >= packs.Count) throw new InvalidDataException("This save requires the exact map and its independent asset packs.");
            // Local indexes count only independent assets, in pack order.
            var definitions = packs[pack].Pack.Assets.Where(a => a.Independent).ToArray();
            if(local >= definitions.Length || !active.Contains(i * 96) || definitions[local].Template != map.OB[i * 96])
                throw new InvalidDataException("An independent asset in this save does not match its entity or pack.");
            result.Add(new CustomMapFile.AssetInstance(i * 96, definitions[local].Id));
        }
        return result;
    }
}
