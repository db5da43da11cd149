using System.Buffers.Binary;

namespace JurassicWar.Core.Maps;

/// <summary>A tribe's start: its player start (a living unit) and its AI base (a sanctuary hut, offset 0 for none).</summary>
public sealed record TribeStart(int Tribe, MapPoint Player, MapPoint Base, int PlayerOffset, int BaseOffset, int Entities);

/// <summary>
/// Reads and edits the tribes' starts in OB. OB holds 96-byte entity records in an intrusive
/// list (as the editor walks it): the map list head is the uint at GI 190, the free list head at
/// GI 194, and each record links prev at +88 and next at +92. A record's template is byte 0, its
/// tribe byte 1, its hit points byte 10 (0 = dead), and its position pixel words at +43 and +45.
/// </summary>
public static class MapStartLocations
{
    /// <summary>The sanctuary hut, the first building template; 26 is also the base footprint.</summary>
    public const int Hut = 26;
    /// <summary>Added to a kind: the footprint also holds the player standing 4 rows below its anchor.</summary>
    public const int Player = 0x100;

    private const int Record = 96, Payload = 88, MapHead = 190, FreeHead = 194, Tribes = 8;

    private static bool Valid(PwarMap map, uint offset) => offset >= Record && offset % Record == 0 && offset + Record <= map.OB.Length;

    /// <summary>The OB offsets of the map's entity list, in list order.</summary>
    public static IReadOnlyList<int> Active(PwarMap map)
    {
        var result = new List<int>();
        if (map.GI.Length < FreeHead + 4) return result;
        var seen = new HashSet<uint>();
        uint at = BinaryPrimitives.ReadUInt32LittleEndian(map.GI.AsSpan(MapHead));
        while (at != 0 && seen.Add(at))
        {
            if (!Valid(map, at)) throw new InvalidDataException($"The entity list links to {at}, outside OB.");
            result.Add((int)at);
            at = BinaryPrimitives.ReadUInt32LittleEndian(map.OB.AsSpan((int)at + 92));
        }
        return result;
    }

    public static MapPoint Position(PwarMap map, int offset) =>
        new(BinaryPrimitives.ReadUInt16LittleEndian(map.OB.AsSpan(offset + 43)) / 32, BinaryPrimitives.ReadUInt16LittleEndian(map.OB.AsSpan(offset + 45)) / 32);

    /// <summary>The stored position of a cell: pixel X in the low word, pixel Y in the high word (OB +43..+46).</summary>
    public static uint PositionOf(PwarMap map, int x, int y) => (uint)(x * 32) | (uint)(y * 32) << 16;

    private static void SetPosition(PwarMap map, int offset, MapPoint p) =>
        BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan(offset + 43), PositionOf(map, p.X, p.Y));

    /// <summary>
    /// The cells a kind covers when anchored at p: buildings (26-39) 3 wide and 2 high (as the
    /// start templates mirror them), everything else one cell. With Player added, the cell 4 rows
    /// below the anchor's middle column too.
    /// </summary>
    public static IEnumerable<MapPoint> Footprint(int kind, MapPoint p)
    {
        int template = kind & 0xFF;
        if (template is >= 26 and <= 39)
        {
            for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 3; dx++) yield return new MapPoint(p.X + dx, p.Y + dy);
        }
        else yield return p;
        if ((kind & Player) != 0) yield return new MapPoint(p.X + 1, p.Y + 4);
    }

    private static bool Owned(PwarMap map, int offset, int tribe) =>
        map.OB[offset + 1] == tribe && map.OB[offset + 10] != 0 && (map.OB[offset + 87] & 1) == 0;

    /// <summary>
    /// Every tribe with a living unit (templates 1-13): its first unit is the player start, its
    /// first hut the AI base.
    /// </summary>
    public static IReadOnlyList<TribeStart> Read(PwarMap map)
    {
        var active = Active(map);
        var result = new List<TribeStart>();
        for (int tribe = 0; tribe < Tribes; tribe++)
        {
            var owned = active.Where(o => Owned(map, o, tribe)).ToList();
            int player = owned.FirstOrDefault(o => map.OB[o] is >= 1 and <= 13);
            if (player == 0) continue;
            int hut = owned.FirstOrDefault(o => map.OB[o] == Hut);
            var at = Position(map, player);
            result.Add(new TribeStart(tribe, at, hut == 0 ? at : Position(map, hut), player, hut, owned.Count));
        }
        return result;
    }

    /// <summary>
    /// Gives a tribe a start anchored at p: with a shared sanctuary only the hut of the Base template,
    /// else the army of tribe 0 in the Start template, placed relative to its player start so the
    /// player stands 4 rows below p. Every cell must be clear.
    /// </summary>
    public static void Add(PwarMap map, TerrainCatalog terrain, int tribe, MapPoint p, StartTemplates templates, bool sharedSanctuary = false)
    {
        var source = sharedSanctuary ? templates.Base : templates.Start;
        var start = Read(source).FirstOrDefault(s => s.Tribe == 0) ?? throw new InvalidDataException("The start template has no tribe 0.");
        var records = Active(source).Where(o => Owned(source, o, 0) && (!sharedSanctuary || source.OB[o] == Hut)).ToList();
        if (records.Count == 0) throw new InvalidDataException("The start template has no sanctuary.");
        var origin = sharedSanctuary ? Position(source, records[0]) : new MapPoint(start.Player.X, start.Player.Y - 4);
        var placed = records.Select(o => (Offset: o, At: new MapPoint(p.X + Position(source, o).X - origin.X, p.Y + Position(source, o).Y - origin.Y))).ToList();
        foreach (var (o, at) in placed)
            if (Footprint(source.OB[o], at).Any(c => !terrain.Clear(map, c.X, c.Y)))
                throw new InvalidDataException($"The start does not fit at {p.X}, {p.Y}: ground there is blocked or off the map.");
        // Allocate links each record first, so the records go in last to first and the map lists
        // them in the template's order: its first unit stays the player start.
        foreach (var (o, at) in Enumerable.Reverse(placed))
        {
            int node = Allocate(map);
            source.OB.AsSpan(o, Payload).CopyTo(map.OB.AsSpan(node));
            map.OB[node + 1] = (byte)tribe;
            SetPosition(map, node, at);
        }
    }

    /// <summary>
    /// Moves a tribe's whole army, its player start or its AI base so that the moved part lands at p;
    /// a whole army lands with its AI base (its player start without one) at p, the anchor the start tool shows.
    /// </summary>
    public static void Move(PwarMap map, TerrainCatalog terrain, int tribe, MapPoint p, StartMoveScope scope)
    {
        var start = Read(map).SingleOrDefault(s => s.Tribe == tribe) ?? throw new InvalidDataException($"Tribe {tribe + 1} has no start.");
        var moved = scope switch
        {
            StartMoveScope.StartingArmy => Active(map).Where(o => Owned(map, o, tribe)).ToList(),
            StartMoveScope.Player => [start.PlayerOffset],
            _ => start.BaseOffset == 0 ? throw new InvalidDataException("The tribe has no AI base.") : [start.BaseOffset],
        };
        var from = scope == StartMoveScope.Player ? start.Player : start.Base;
        var targets = moved.Select(o => (Offset: o, At: new MapPoint(Position(map, o).X + p.X - from.X, Position(map, o).Y + p.Y - from.Y))).ToList();
        // Cells the moved entities leave count as free.
        var leaving = moved.SelectMany(o => Footprint(map.OB[o], Position(map, o))).ToHashSet();
        foreach (var (o, at) in targets)
            if (Footprint(map.OB[o], at).Any(c => !terrain.Clear(map, c.X, c.Y) && !leaving.Contains(c) || c.X >= map.Width || c.Y >= map.Height || c.X < 0 || c.Y < 0))
                throw new InvalidDataException($"The start cannot move to {p.X}, {p.Y}: ground there is blocked or off the map.");
        foreach (var (o, at) in targets) SetPosition(map, o, at);
    }

    /// <summary>Returns every living, normally owned entity of a tribe to the free list.</summary>
    public static void RemoveArmy(PwarMap map, int tribe)
    {
        foreach (int o in Active(map).Where(o => Owned(map, o, tribe)).ToList()) Release(map, o);
    }

    /// <summary>Adds one animal: the record's first 88 bytes (template, stats) at cell p.</summary>
    public static void AddWildlife(PwarMap map, TerrainCatalog terrain, MapPoint p, byte[] animal)
    {
        if (!terrain.Clear(map, p.X, p.Y)) throw new InvalidDataException($"Wildlife cannot stand at {p.X}, {p.Y}.");
        int node = Allocate(map);
        animal.AsSpan(0, Math.Min(Payload, animal.Length)).CopyTo(map.OB.AsSpan(node));
        SetPosition(map, node, p);
    }

    // Takes the free list's head and links it first in the map list.
    private static int Allocate(PwarMap map)
    {
        uint node = BinaryPrimitives.ReadUInt32LittleEndian(map.GI.AsSpan(FreeHead));
        if (node == 0 || !Valid(map, node)) throw new InvalidDataException("The map has no free entity slot left.");
        int n = (int)node;
        uint nextFree = BinaryPrimitives.ReadUInt32LittleEndian(map.OB.AsSpan(n + 92));
        BinaryPrimitives.WriteUInt32LittleEndian(map.GI.AsSpan(FreeHead), nextFree);
        if (nextFree != 0) BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan((int)nextFree + 88), 0);
        uint head = BinaryPrimitives.ReadUInt32LittleEndian(map.GI.AsSpan(MapHead));
        Array.Clear(map.OB, n, Record);
        BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan(n + 92), head);
        if (head != 0) BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan((int)head + 88), node);
        BinaryPrimitives.WriteUInt32LittleEndian(map.GI.AsSpan(MapHead), node);
        return n;
    }

    // Unlinks a record from the map list and puts it, cleared, at the free list's head.
    private static void Release(PwarMap map, int n)
    {
        uint prev = BinaryPrimitives.ReadUInt32LittleEndian(map.OB.AsSpan(n + 88));
        uint next = BinaryPrimitives.ReadUInt32LittleEndian(map.OB.AsSpan(n + 92));
        if (prev == 0) BinaryPrimitives.WriteUInt32LittleEndian(map.GI.AsSpan(MapHead), next);
        else BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan((int)prev + 92), next);
        if (next != 0) BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan((int)next + 88), prev);
        uint free = BinaryPrimitives.ReadUInt32LittleEndian(map.GI.AsSpan(FreeHead));
        Array.Clear(map.OB, n, Record);
        BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan(n + 92), free);
        if (free != 0) BinaryPrimitives.WriteUInt32LittleEndian(map.OB.AsSpan((int)free + 88), (uint)n);
        BinaryPrimitives.WriteUInt32LittleEndian(map.GI.AsSpan(FreeHead), (uint)n);
    }
}
