using System.Buffers.Binary;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The victory conditions a campaign mission can have, and the authoring checks the campaign window
/// runs on them: the mission's own fields, its targets on the map, and whether it is already met
/// at the start.
/// </summary>
public static class CampaignObjectives
{
    /// <summary>One objective as the mission stores it (Id) and the window shows it.</summary>
    public sealed record Definition(string Id, string Name, string Description);

    /// <summary>
    /// A building that can be a capture target: its OB slot (the mission's TargetEntity), its
    /// identity in the map, class, owner (byte 1), controller (byte 2) and pixel position.
    /// </summary>
    public sealed record Building(int Slot, Guid? Identity, int Type, int Owner, int Controller, int X, int Y)
    {
        public int Id => Slot;
        public string Name => Type is >= FirstBuilding and <= LastBuilding ? BuildingNames[Type - FirstBuilding] : $"Building {Type:X2}";
        public string Location => $"({X / 32}, {Y / 32})";
        // The sanctuary, the barracks and the training halls bring out units; no code names the
        // set, so the plainest reading of the building names is used.
        public bool IsGenerator => Type is Sanctuary or 27 or >= 31 and <= LastBuilding;
    }

    private const int SlotBytes = 96, FirstBuilding = 26, LastBuilding = 39, Sanctuary = 26;
    private static readonly string[] BuildingNames =
    [
        "Sanctuary", "Barracks", "Armory A", "Armory B", "Food-storage", "Elf training", "Wizard training",
        "Warlock training", "Ranger training", "Velociraptor training", "Carnotaurus training",
        "Rhamphorhynchus training", "Triceratops training", "Dilophosaurus training"
    ];

    // Campaign format 1 knew only the first two; the rest came with format 2 (native 1.11E, see
    // NativeFeatureGates.CampaignObjectives). Events decide is format 5 and listed only where that
    // format is on.
    private static readonly Definition[] Definitions =
    [
        new("EliminateEnemies", "Defeat every enemy", "Win when no other tribe has a living unit."),
        new("Survive", "Survive", "Win when the player's tribe still stands after the chosen time."),
        new("EliminateTribe", "Defeat one tribe", "Win when the chosen tribe has no living unit."),
        new("AccumulateFood", "Gather food", "Win when the player's tribe holds the chosen amount of food."),
        new("ConstructBuildings", "Construct buildings", "Win when the player's tribe has built the original campaign's construction goal."),
        new("CollectItem", "Find an item", "Win when a unit of the player's tribe picks up the chosen item."),
        new("CaptureBuilding", "Capture a building", "Win when the player's tribe controls the target building."),
        new("CaptureTwoBuildings", "Capture two buildings", "Win when the player's tribe controls both target buildings."),
        new("EventsDecide", "Events decide", "The map's scripted events decide the mission with their Win and Defeat actions."),
    ];

    public static IReadOnlyList<Definition> All { get; } =
        [.. Definitions.Where(d => d.Id != "EventsDecide" || Fix166Events.Formats166)];

    public static bool HasCapture(string? id) => id is "CaptureBuilding" or "CaptureTwoBuildings";
    public static bool HasTribe(string? id) => id == "EliminateTribe";
    public static bool HasFood(string? id) => id == "AccumulateFood";
    public static bool IsExtended(string? id) => id is not (null or "EliminateEnemies" or "Survive") && All.Any(d => d.Id == id);

    /// <summary>Refuses the mission's objective fields that the game could not play.</summary>
    public static void Validate(CustomCampaignFile.Mission mission)
    {
        string id = mission.Objective;
        if (!All.Any(d => d.Id == id)) throw new InvalidDataException($"Choose a supported objective; \"{id}\" is unknown.");
        if (id == "Survive" && mission.SurvivalSeconds is < 1 or > 86400)
            throw new InvalidDataException("Enter survival seconds from 1 to 86,400.");
        if (HasFood(id) && mission.FoodTarget is < 1 or > 65535)
            throw new InvalidDataException("Enter a food target from 1 to 65,535.");
        if (HasTribe(id) && (mission.TargetTribe is < 0 or > 7 || mission.TargetTribe == mission.PlayerTribe))
            throw new InvalidDataException("Choose a target tribe other than the player's own.");
        // The length of the original campaign's goal list is shown nowhere, so only "chosen" is checked.
        if (id == "ConstructBuildings" && mission.ConstructionGoal < 0)
            throw new InvalidDataException("Choose a construction goal.");
        // Item 30 is food, which no unit can pick up (the window lists it as "cannot be obtained").
        if (id == "CollectItem" && mission.RequiredItem is < 1 or > 29)
            throw new InvalidDataException("Choose a required item that can be obtained.");
        if (HasCapture(id) && mission.TargetEntity is < 1 or > 599)
            throw new InvalidDataException("Choose capture target A.");
        if (id == "CaptureTwoBuildings" && (mission.SecondTargetEntity is < 1 or > 599 || mission.SecondTargetEntity == mission.TargetEntity))
            throw new InvalidDataException("Choose two different target buildings.");
    }

    /// <summary>Refuses capture targets the map no longer holds: the slot must be a living building with the identity the mission stored.</summary>
    public static void ValidateMap(CustomCampaignFile.Mission mission, CustomMapFile map)
    {
        if (!HasCapture(mission.Objective)) return;
        CheckTarget(map, mission.TargetEntity, mission.TargetIdentity, "A");
        if (mission.Objective == "CaptureTwoBuildings") CheckTarget(map, mission.SecondTargetEntity, mission.SecondTargetIdentity, "B");
    }

    private static void CheckTarget(CustomMapFile map, int slot, Guid? identity, string label)
    {
        PwarMap pwar = map.ToMap();
        if (!CustomMapFile.IsLivingTarget(pwar.GI, pwar.OB, slot, CustomMapFile.EntityTarget.Building))
            throw new InvalidDataException($"Capture target {label} is missing: the map has no living building in slot {slot}.");
        // A slot reused by another building keeps its number but not its identity.
        if (identity is { } stored && stored != CampaignEntityIdentity.For(map.Info, slot))
            throw new InvalidDataException($"Capture target {label} is missing: slot {slot} now holds a different building.");
    }

    /// <summary>Refuses a mission whose objective is already met when it starts.</summary>
    public static void ValidateStart(CustomCampaignFile.Mission mission, CustomMapFile map)
    {
        if (StartProblem(mission, map) is { Length: > 0 } problem)
            throw new InvalidDataException("The objective is already met at the start: " + problem + ".");
    }

    /// <summary>How the objective is already met at the start, or "" when it is not.</summary>
    public static string StartProblem(CustomCampaignFile.Mission mission, CustomMapFile map)
    {
        PwarMap pwar = map.ToMap();
        IReadOnlySet<int> living = MapPlayability.LivingTribes(pwar);
        int player = mission.PlayerTribe;
        switch (mission.Objective)
        {
            case "EliminateEnemies" when !living.Any(t => t != player):
                return "no enemy tribe has a living unit";
            case "EliminateTribe" when !living.Contains(mission.TargetTribe):
                return $"the target tribe {mission.TargetTribe + 1} has no living unit";
            case "AccumulateFood" when player is >= 0 and <= 7:
                // The mission's own balances replace the map's, as PrepareMissionMap writes them.
                uint food = mission.StartingFood is { Length: 8 } balances ? balances[player]
                    : WorldRules.StartingFood(pwar, player, map.Info.TribeRules);
                return food >= mission.FoodTarget ? $"the player starts with {food} food" : "";
            case "CaptureBuilding" or "CaptureTwoBuildings":
                bool Held(int slot) => slot is >= 1 and <= 599 && (slot + 1) * SlotBytes <= pwar.OB.Length
                    && CustomMapFile.IsLivingTarget(pwar.GI, pwar.OB, slot, CustomMapFile.EntityTarget.Building)
                    && pwar.OB[slot * SlotBytes + 2] == player;
                bool two = mission.Objective == "CaptureTwoBuildings";
                return Held(mission.TargetEntity) && (!two || Held(mission.SecondTargetEntity))
                    ? two ? "the player already controls both capture targets" : "the player already controls the capture target"
                    : "";
            default:
                return "";
        }
    }

    /// <summary>
    /// Gives capture targets stored before identities existed the identity of the building now in
    /// their slot, so a later slot reuse is noticed.
    /// </summary>
    public static void EnsureCaptureIdentities(CustomCampaignFile.Mission mission, CustomMapFile map)
    {
        if (!HasCapture(mission.Objective)) return;
        PwarMap pwar = map.ToMap();
        Guid? Identity(int slot) => CustomMapFile.IsLivingTarget(pwar.GI, pwar.OB, slot, CustomMapFile.EntityTarget.Building)
            ? CampaignEntityIdentity.For(map.Info, slot) : null;
        if (mission.TargetIdentity is null && mission.TargetEntity != 0) mission.TargetIdentity = Identity(mission.TargetEntity);
        if (mission.SecondTargetIdentity is null && mission.SecondTargetEntity != 0) mission.SecondTargetIdentity = Identity(mission.SecondTargetEntity);
    }

    /// <summary>
    /// The map's living buildings in slot order. Their identities come from the document the map
    /// was taken from (CustomMapFile.ToMap); a bare map's buildings have none.
    /// </summary>
    public static IEnumerable<Building> Buildings(PwarMap map)
    {
        CustomMapFile.Manifest? info = CustomMapFile.ManifestOf(map);
        HashSet<int> live = CustomMapFile.LiveEntitySlots(map.GI, map.OB);
        foreach (int slot in live.Order())
        {
            if (!CustomMapFile.IsLivingTarget(live, map.OB, slot, CustomMapFile.EntityTarget.Building)) continue;
            int o = slot * SlotBytes;
            yield return new Building(slot, info is null ? null : CampaignEntityIdentity.For(info, slot), map.OB[o], map.OB[o + 1], map.OB[o + 2],
                BinaryPrimitives.ReadUInt16LittleEndian(map.OB.AsSpan(o + 43)), BinaryPrimitives.ReadUInt16LittleEndian(map.OB.AsSpan(o + 45)));
        }
    }
}
