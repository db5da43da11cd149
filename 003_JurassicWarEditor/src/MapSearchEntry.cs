using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

/// <summary>
/// Flat result from filtering map objects — units, buildings, critters, trees, items,
/// plus raw entity records.
/// </summary>
internal sealed record MapSearchEntry(string Kind, int Id, string Name, int Tribe, int X, int Y, int Slot, int RecordOffset, bool IsEntity, string Details)
{
    /// <summary>Result-list tribe label; <c>—</c> when the tribe is negative.</summary>
    public string TribeName => Tribe < 0 ? "—" : GameNames.GetTribeLabel(Tribe);

    /// <summary>
    /// X2 pads to at least two hex digits, e.g. 5 gives 0x05 and 300 gives 0x12C.
    /// </summary>
    public string IdHex => $"0x{Id:X2}";

    /// <summary>
    /// No space after the comma, e.g. 12,7.
    /// </summary>
    public string Position => $"{X},{Y}";

    /// <summary>
    /// Index stamp for the result list. It takes part in record equality.
    /// </summary>
    public string Revision { get; init; } = "";
}
