/*
 * Checks a custom map's independent-asset assignments against its asset packs and active entities,
 * and decodes a fixed-size save record back into such assignments. Both paths read the packs
 * through AssetPackDependencies, collect active entity offsets from MapStartLocations, and require
 * an assigned asset's Template to equal the map's OB value at that offset. Any mismatch throws
 * InvalidDataException.
 */
using System.Buffers.Binary;

namespace JurassicWar.Core.Maps;

public static class CustomAssetInstances
{
    public static void Validate(CustomMapFile file)
    {
        var instances = file.Info.AssetInstances;
        if (instances is not { Count: > 0 }) return;

        var independent = AssetPackDependencies.Read(file.Info.AssetPacks)
            .SelectMany(p => p.Item2.Assets).Where(a => a.Independent).ToArray();
        // Ids must be unique across packs; ToDictionary below would otherwise throw on a duplicate
        // key.
        if (independent.Select(a => a.Id).Distinct().Count() != independent.Length)
            throw new InvalidDataException("Independent assets must have distinct identities across the map's packs.");
        Dictionary<Guid, CustomAssetPack.Definition> byId = independent.ToDictionary(a => a.Id);
        PwarMap pwar = file.ToMap();
        HashSet<int> active = [.. Maps.MapStartLocations.Active(pwar)];
        // Because && binds tighter than ||, an instance with Guid.Empty only needs an active
        // offset, while any other asset must also exist and match the entity's template.
        foreach (CustomMapFile.AssetInstance instance in instances)
            if (!active.Contains(instance.Offset) || instance.Asset != Guid.Empty &&
                (!byId.TryGetValue(instance.Asset, out CustomAssetPack.Definition? d) ||
                 d.Template != pwar.OB[instance.Offset]))
                throw new InvalidDataException(
                    "An independent asset is missing, assigned to an inactive entity, or has a different behaviour family. Restore its exact pack.");
    }

    public static List<CustomMapFile.AssetInstance> DecodeSave(
        ReadOnlySpan<byte> bytes,
        IReadOnlyList<AssetPackReference> references,
        PwarMap map)
    {
        // Layout is a 4-byte tag, a little-endian uint32 version of 1, then 600 uint16 slots (1208
        // bytes); slot 0 must be zero.
        if (bytes.Length != 8 + 600 * 2 || !bytes[..4].SequenceEqual("JWAI"u8) ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]) != 1 ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[8..]) != 0)
            throw new InvalidDataException("Invalid independent-asset save data.");

        IReadOnlyList<(AssetPackReference, CustomAssetPack, byte[])> packs =
            AssetPackDependencies.Read(references);
        HashSet<int> active = [.. Maps.MapStartLocations.Active(map)];
        List<CustomMapFile.AssetInstance> result = [];
        // Slot n maps to entity offset n * 96, so slot 3 is offset 288.
        for (int entity = 1; entity < 600; entity++)
        {
            int encoded = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(8 + entity * 2)..]);
            if (encoded == 0) continue;
            // ushort.MaxValue marks a restored original, stored as Guid.Empty.
            if (encoded == ushort.MaxValue)
            {
                if (!active.Contains(entity * 96))
                    throw new InvalidDataException("Original override references an inactive entity.");
                result.Add(new CustomMapFile.AssetInstance(entity * 96, Guid.Empty));
                continue;
            }
            // Codes are 1-based, with 128 assets per pack: 130 becomes 129, so pack 1, asset 1
            // among that pack's independent assets in order.
            encoded--;
            int packIndex = encoded / 128, assetIndex = encoded % 128;
            if (packIndex >= packs.Count)
                throw new InvalidDataException("This save requires the exact map and its independent asset packs.");
            CustomAssetPack.Definition[] assets = packs[packIndex].Item2.Assets.Where(a => a.Independent).ToArray();
            if (assetIndex >= assets.Length || !active.Contains(entity * 96) ||
                assets[assetIndex].Template != map.OB[entity * 96])
                throw new InvalidDataException("An independent asset in this save does not match its entity or pack.");
            result.Add(new CustomMapFile.AssetInstance(entity * 96, assets[assetIndex].Id));
        }
        return result;
    }
}
