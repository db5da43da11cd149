using System.Text.Json;
using System.Text.Json.Serialization;

namespace JurassicWar.Core.Maps;

/// <summary>
/// The editor's own map document (.jwmap): a ZIP holding manifest.json and the nine PWAR map
/// sections, each stored under its name (SI, GI, OB, OI, OM, BI, EV, BG, MO).
/// </summary>
public sealed partial class CustomMapFile
{
    /// <summary>The sections in stored order, the order of the PwarMap constructor.</summary>
    public static readonly string[] SectionNames = ["SI", "GI", "OB", "OI", "OM", "BI", "EV", "BG", "MO"];

    public Manifest Info { get; set; } = new();
    public byte[][] Sections { get; set; } = [.. SectionNames.Select(_ => Array.Empty<byte>())];
    /// <summary>The folder the map's pictures resolve against (the folder it was loaded from).</summary>
    public string? SourceDirectory { get; set; }
    public string? LoadedSourcePath { get; set; }
    public string? LoadedSourceSha256 { get; set; }
    public string? LastSavedPath { get; private set; }
    public string? LastSavedSha256 { get; private set; }

    /// <summary>The sections as a map. The map shares the arrays, so edits to it are edits to this file.</summary>
    public PwarMap ToMap()
    {
        if (Sections is not { Length: 9 } s || s.Any(b => b is null))
            throw new InvalidDataException("The map needs all nine sections.");
        PwarMap map = new(s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7], s[8]);
        Origins.AddOrUpdate(map, Info);
        return map;
    }

    // Which manifest each map from ToMap belongs to: callers hand CampaignObjectives.Buildings only
    // the map, yet its buildings carry the document's entity identities.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PwarMap, Manifest> Origins = new();

    internal static Manifest? ManifestOf(PwarMap map) => Origins.TryGetValue(map, out Manifest? info) ? info : null;

    /// <summary>A new document for <paramref name="map"/>, holding copies of its sections.</summary>
    public static CustomMapFile FromMap(PwarMap map, string name) => new()
    {
        Info = new Manifest { Name = name, Width = map.Width, Height = map.Height },
        Sections = [.. SectionsOf(ClonePayload(map))]
    };

    /// <summary>A detached copy of the map: every section array is cloned.</summary>
    public static PwarMap ClonePayload(PwarMap map) => new(
        (byte[])map.SI.Clone(), (byte[])map.GI.Clone(), (byte[])map.OB.Clone(), (byte[])map.OI.Clone(),
        (byte[])map.OM.Clone(), (byte[])map.BI.Clone(), (byte[])map.EV.Clone(), (byte[])map.BG.Clone(),
        (byte[])map.MO.Clone());

    private static byte[][] SectionsOf(PwarMap map) => [map.SI, map.GI, map.OB, map.OI, map.OM, map.BI, map.EV, map.BG, map.MO];

    public sealed class Manifest
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>The map's fog rule, "Classic" or "Modern"; null leaves it to the player.</summary>
        public string? Fog { get; set; }
        public int Version { get; set; } = 1;
        public string Rules { get; set; } = RulesFor(1);
        public DateTime ModifiedUtc { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>SHA-256 of each section by name, written by Save and checked by Load.</summary>
        public Dictionary<string, string>? Sections { get; set; }
        public List<AssetPackReference> AssetPacks { get; set; } = [];
        public List<AssetInstance>? AssetInstances { get; set; }
        public List<WorldRules.Tribe>? TribeRules { get; set; }
        public List<WorldRules.Spell>? SpellRules { get; set; }
        public List<TriggerBox>? Triggers { get; set; }
        public List<Counter>? Counters { get; set; }
        public List<Alliance>? Alliances { get; set; }
        public List<CameraStart>? CameraStarts { get; set; }
        /// <summary>The editor's own project state; opaque to the game.</summary>
        public JsonElement? Editor { get; set; }
        /// <summary>Where this manifest was loaded from; never stored.</summary>
        [JsonIgnore] public string? SourcePath { get; set; }

        /// <summary>The tribe's name in this map: its rules' name, else the retail name.</summary>
        public string TribeName(int slot) =>
            TribeRules?.FirstOrDefault(t => t?.Slot == slot)?.Name is { Length: > 0 } name ? name
            : slot >= 0 && slot < Fix166Events.RetailTribeNames.Length ? Fix166Events.RetailTribeNames[slot] : $"Tribe {slot + 1}";
    }

    /// <summary>One scripted event: its condition (Activation and the fields it reads) and its actions.</summary>
    public sealed class TriggerBox
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public string Activation { get; set; } = "Area";
        public bool Once { get; set; } = true;
        public int Owner { get; set; }
        public int Tribe { get; set; }
        public int AfterSeconds { get; set; }
        public Guid SourceEvent { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool InRegion { get; set; }
        public int UnitType { get; set; }
        public int BuildingType { get; set; }
        public int ItemType { get; set; }
        // An area event needs someone inside: a new one ("From selected area", the area templates)
        // asks for one unit, as the event form does; the other conditions store 0.
        public int RequiredUnits { get; set; } = 1;
        public int RequiredBuildings { get; set; }
        public int RequiredCount { get; set; }
        public int RequiredValue { get; set; }
        public string? Stat { get; set; }
        public int CounterIndex { get; set; }
        public int CounterValue { get; set; }
        public string? Compare { get; set; }
        public Guid AssetPack { get; set; }
        public Guid AssetVariant { get; set; }
        [JsonIgnore] public int TargetEntity { get; set; }
        /// <summary>TargetEntity as stored: left out when no entity is named.</summary>
        [JsonPropertyName("TargetEntity")]
        public int? TargetEntityJson { get => TargetEntity == 0 ? null : TargetEntity; set => TargetEntity = value ?? 0; }
        public List<TriggerEvent> Events { get; set; } = [];

        [JsonIgnore] public bool UsesRegion => Activation is "Area" or "Discovery" or "UnitInRegion" or "BuildingsInRegion" || InRegion;
        [JsonIgnore] public bool UsesCustomUnit => AssetVariant != Guid.Empty;
    }

    /// <summary>One action of a scripted event; Kind says which fields it reads.</summary>
    public sealed class TriggerEvent
    {
        public string Kind { get; set; } = "Message";
        public bool Enabled { get; set; } = true;
        public string Text { get; set; } = "";
        public Dictionary<string, string>? Texts { get; set; }
        public string? Speaker { get; set; }
        public string? Portrait { get; set; }
        public int PortraitFrames { get; set; }
        public int PortraitFrameMs { get; set; }
        public bool PortraitLoop { get; set; }
        public bool Letterbox { get; set; }
        public int? Seconds { get; set; }
        public string? To { get; set; }
        public int Tribe { get; set; }
        public string? Tribes { get; set; }
        public int OtherTribe { get; set; }
        public int FromTribe { get; set; }
        public int ToTribe { get; set; }
        public string? Relation { get; set; }
        public int UnitType { get; set; }
        public int ItemType { get; set; }
        public int Amount { get; set; }
        public int Percent { get; set; }
        public Guid TargetEvent { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public bool InRegion { get; set; }
        public int RevealSeconds { get; set; }
        public int Duration { get; set; }
        public bool Return { get; set; }
        public int Sound { get; set; }
        public string? Track { get; set; }
        public int Weather { get; set; }
        public string? Order { get; set; }
        public bool Clear { get; set; }
        public bool Remove { get; set; }
        public int CounterIndex { get; set; }
        public string? CounterOp { get; set; }
        public int CounterValue { get; set; }
        public int SpawnOwner { get; set; }
        public int SpawnClass { get; set; }
        public bool IncludeBuildings { get; set; }
        public Guid AssetPack { get; set; }
        public Guid AssetVariant { get; set; }
        [JsonIgnore] public int TargetEntity { get; set; }
        [JsonPropertyName("TargetEntity")]
        public int? TargetEntityJson { get => TargetEntity == 0 ? null : TargetEntity; set => TargetEntity = value ?? 0; }
        [JsonIgnore] public int FollowEntity { get; set; }
        [JsonPropertyName("FollowEntity")]
        public int? FollowEntityJson { get => FollowEntity == 0 ? null : FollowEntity; set => FollowEntity = value ?? 0; }

        // The kinds that always act on a region, and the two that may be narrowed to one.
        [JsonIgnore] public bool UsesRegion => Kind is "RevealFog" or "Ownership" or "ConvertUnits" || Kind is "RemoveUnits" or "Order" && InRegion;
        [JsonIgnore] public bool UsesCustomUnit => AssetVariant != Guid.Empty;
    }

    /// <summary>An OB slot bound to an independent asset; Guid.Empty marks the original asset explicitly.</summary>
    public sealed record AssetInstance(int Offset, Guid Asset = default);

    public sealed class Counter
    {
        public string Name { get; set; } = "";
        public long Start { get; set; }
        public bool Show { get; set; }
    }

    public sealed record CameraStart(int Tribe, int X, int Y);

    /// <summary>Two tribes that start allied, stored lower tribe first.</summary>
    public sealed record Alliance(int A, int B)
    {
        [JsonIgnore] public int Source => A;
        [JsonIgnore] public int Target => B;
    }

    /// <summary>What an entity picker accepts.</summary>
    public enum EntityTarget { Unit, Building, UnitTarget, AttackTarget, BuildingTarget, Event, Any }
}
