/*
 * Describes the current creation that the guide journal checks steps against.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace JurassicWar.Editor;

internal sealed record CreationState(
    string Target, string Revision, string Name, string Status,
    Dictionary<string, bool> Ready, ImageSource? Picture, CreationTarget[] Targets,
    string Selected, string Problem = "", string TestRevision = "", string TestTarget = "")
{
    /// <summary>
    /// Blank Target and Revision and an empty Ready leave every step incomplete.
    /// </summary>
    internal static CreationState Empty(string status) => new("", "", "No creation selected",
        status, new(), null, System.Array.Empty<CreationTarget>(), "");
}
