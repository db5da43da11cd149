/*
 * Finds asset identities that recur across custom asset packs and turns them into lookups, refusal
 * exceptions and warning texts. Two flags are read from the environment once, when the type is
 * initialized, and SharedIds gates the warnings. SharedIdentityWarnings calls SharedIndependent to
 * choose each warning's wording.
 */
namespace JurassicWar.Core.Maps;

public static class Fix165
{
    /// <summary>
    /// A flag is off only when its variable is exactly "0"; an unset variable gives null, so the
    /// flag stays on.
    /// </summary>
    private static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";

    public static readonly bool LoadOnce = Read("JW_EDITOR_LOAD_ONCE");
    public static readonly bool SharedIds = Read("JW_EDITOR_SHARED_IDS");

    // Independent assets of the given packs whose identity occurs exactly once among them, keyed by identity.
    // An identity that occurs more than once is left out entirely.
    public static Dictionary<Guid, CustomAssetPack.Definition> UniqueIndependent(IEnumerable<CustomAssetPack> packs)
    {
        var all = packs.SelectMany(p => p.Assets).Where(a => a.Independent).ToArray();
        // Grouping runs over all packs together, so an identity repeated inside one pack is
        // dropped too. For example, independent ids A, A, B give a result holding only B.
        var duplicate = all.GroupBy(a => a.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        var result = new Dictionary<Guid, CustomAssetPack.Definition>();
        foreach (var a in all)
        {
            // Every identity with more than one asset was left out, so Add never meets an existing
            // key.
            if (!duplicate.Contains(a.Id)) result.Add(a.Id, a);
        }

        return result;
    }

    // Map from the identity of an independent asset to the names of the packs holding it, for identities
    // held more than once.
    public static Dictionary<Guid, List<string>> SharedIndependent(IEnumerable<CustomAssetPack> packs)
    {
        var owners = new Dictionary<Guid, List<string>>();
        foreach (var pack in packs)
        {
            foreach (var a in pack.Assets.Where(a => a.Independent))
            {
                if (!owners.TryGetValue(a.Id, out var list)) owners[a.Id] = list = [];
                // A pack holding the same identity twice adds its name twice, so that identity
                // also passes the count filter below.
                list.Add(pack.Name);
            }
        }

        return owners.Where(o => o.Value.Count > 1).ToDictionary(o => o.Key, o => o.Value);
    }

    // The refusal given for a placed unit or tribe roster that uses an asset whose identity is in two packs.
    // The advice depends on whether Fix166Assets.MergeShared is on.
    public static InvalidDataException SharedIdentityRefusal(Guid id, IReadOnlyList<string> packs, bool roster)
    {
        // packs must have at least two entries; only the first two names appear in the message.
        // Invariant culture keeps the formatting of the Guid and the message text the same on
        // every machine.
        if (!Fix166Assets.MergeShared) return new InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            roster ? "A tribe roster uses asset {0}, which is in asset packs \"{1}\" and \"{2}\": the game refuses a roster asset whose identity is in two packs. Choose another asset for the roster, or give one copy a new identity (open its pack in the Creation Studio and use Save as), then attach that copy."
                   : "A placed unit uses asset {0}, which is in asset packs \"{1}\" and \"{2}\": the game refuses a placed asset whose identity is in two packs. Place another asset there, or give one copy a new identity (open its pack in the Creation Studio and use Save as), then attach that copy.", id, packs[0], packs[1]));
        return new InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            roster ? "A tribe roster uses asset {0}, which is in asset packs \"{1}\" and \"{2}\": the game refuses a roster asset whose identity is in two packs. Choose another asset for the roster, or select one of the packs in Map asset packs and use Give new identities…."
                   : "A placed unit uses asset {0}, which is in asset packs \"{1}\" and \"{2}\": the game refuses a placed asset whose identity is in two packs. Place another asset there, or select one of the packs in Map asset packs and use Give new identities….", id, packs[0], packs[1]));
    }

    public static List<string> SharedIdentityWarnings(IReadOnlyList<CustomAssetPack> packs)
    {
        var warnings = new List<string>();
        if (!SharedIds) return warnings;
        var seen = new Dictionary<Guid, (int no, CustomAssetPack.Definition first)>();
        var warned = new HashSet<Guid>();
        var owners = SharedIndependent(packs);
        for (var n = 0; n < packs.Count; n++)
        {
            // DistinctBy keeps an identity repeated within one pack from counting as a second
            // pack.
            foreach (var a in packs[n].Assets.DistinctBy(a => a.Id))
            {
                // The first pack seen owns the identity. For example, if packs 0, 2 and 3 hold X,
                // one warning names packs 0 and 2 and the asset name of pack 0's copy, and warned
                // stops a repeat for pack 3. The stricter wording is used when the identity is
                // shared by independent assets.
                if (!seen.TryGetValue(a.Id, out var first)) seen[a.Id] = (n, a);
                else if (first.no != n && warned.Add(a.Id)) warnings.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    owners.ContainsKey(a.Id)
                        ? "Asset \"{0}\" has the same identity in \"{1}\" and \"{2}\": the game accepts the packs, but no placed unit or tribe roster may use this asset, so it is not offered there (scripted events name the pack and can use it)."
                        : "Asset \"{0}\" has the same identity in \"{1}\" and \"{2}\": the game accepts this.", first.first.Name, packs[first.no].Name, packs[n].Name));
            }
        }

        return warnings;
    }
}
