/*
 * One tribe's row in the starting-food grid: food stays editable text, and an authored name, when
 * set, replaces the game's tribe label.
 */
namespace JurassicWar.Editor;

public sealed class FoodRow
{
    public int Tribe { get; init; }
    public string AuthoredName { get; init; }
    public bool IsAuthoredName => AuthoredName != null;
    public string TribeDisplay => AuthoredName ?? GameNames.GetTribeLabel(Tribe);
    public int Starts { get; init; }
    public string Food { get; set; } = "0";
}
