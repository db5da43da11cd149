using System.Collections.Generic;

namespace JurassicWar.Editor;

/// <summary>
/// Human-readable labels for tree IDs, used for display in the editor.
///
/// The fallback format <c>Tree N</c> is used for any ID not in the dictionary.
/// </summary>
internal static class TreeLabels
{
    /// <summary>
    /// Never modified after initialisation, so concurrent lookups need no locking.
    /// </summary>
    private static readonly Dictionary<int, string> _map = new()
    {
        { 1, "Broadleaf tree" },
        { 2, "Conifer" },
        { 3, "Small forest tree" },
        { 4, "Palm 1" },
        { 5, "Palm 2" },
        { 6, "Palm 3" },
        { 7, "Stonehenge" },
        { 8, "Cactus 1" },
        { 9, "Cactus 2" }
    };

    /// <summary>
    /// Never returns null; zero, negative and unlisted IDs all fall through, so Get(12) gives "Tree
    /// 12".
    /// </summary>
    public static string Get(int id) => _map.TryGetValue(id, out var s) ? s : $"Tree {id}";
}
