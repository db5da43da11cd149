using System.Buffers.Binary;

namespace JurassicWar.Core.Maps;

/// <summary>
/// One game map: its nine sections in stored order (Scenario, Game state, Units/wildlife/buildings,
/// Items, Object map, Terrain, Original events, Background, Movement map). The sections are the
/// live arrays, so writes through the accessors and into the arrays are the same edit.
/// </summary>
public sealed class PwarMap
{
    // The editor reads width/height as uint16 at GI 74/78, the camera origin as pixels at GI 58/62
    // and the tileset as a uint32 at GI 7068 (MainWindow.PublicMap FormatGiWithSections).
    private const int WidthOffset = 74, HeightOffset = 78, OriginXOffset = 58, OriginYOffset = 62, TilesetOffset = 7068;
    // BG holds 176 rows of 2-byte words; its row stride is the BG length / 2 / 176, else 256
    // (the editor's GetBgStrideForCurrentMap). BI is indexed with the same stride; no code shows
    // MO's stride, so the plainest choice is the same cell index.
    private const int MaxWidth = 256, MaxHeight = 176;

    public PwarMap(byte[] si, byte[] gi, byte[] ob, byte[] oi, byte[] om, byte[] bi, byte[] ev, byte[] bg, byte[] mo)
    {
        SI = si; GI = gi; OB = ob; OI = oi; OM = om; BI = bi; EV = ev; BG = bg; MO = mo;
        // Cells are addressed with a 256-wide stride over 176 rows (the renderer caps maps
        // likewise), so a larger map would alias cells.
        if (Width > MaxWidth || Height > MaxHeight)
            throw new InvalidDataException($"The map is {Width}×{Height} cells; at most {MaxWidth}×{MaxHeight} are supported.");
    }

    public byte[] SI { get; }
    public byte[] GI { get; }
    public byte[] OB { get; }
    public byte[] OI { get; }
    public byte[] OM { get; }
    public byte[] BI { get; }
    public byte[] EV { get; }
    public byte[] BG { get; }
    public byte[] MO { get; }

    public int Width => ReadU16(WidthOffset);
    public int Height => ReadU16(HeightOffset);
    public int TilesetId => GI.Length >= TilesetOffset + 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(GI.AsSpan(TilesetOffset)) : 0;
    public int OriginTileX => ReadU16(OriginXOffset) / 32;
    public int OriginTileY => ReadU16(OriginYOffset) / 32;

    private int ReadU16(int offset) => GI.Length >= offset + 2 ? BinaryPrimitives.ReadUInt16LittleEndian(GI.AsSpan(offset)) : 0;

    private int Stride
    {
        get
        {
            int detected = BG.Length / 2 / MaxHeight;
            return BG.Length % 2 == 0 && detected is >= 1 and <= 512 ? detected : 256;
        }
    }

    private int Cell(int x, int y) => y * Stride + x;

    /// <summary>The background word: low 11 bits the tile index, top 5 bits decoration flags.</summary>
    public ushort GetBg(int x, int y) => BinaryPrimitives.ReadUInt16LittleEndian(BG.AsSpan(Cell(x, y) * 2));
    public void SetBg(int x, int y, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(BG.AsSpan(Cell(x, y) * 2), value);

    public bool WriteBgIfChanged(int x, int y, ushort value)
    {
        if (GetBg(x, y) == value) return false;
        SetBg(x, y, value);
        return true;
    }

    /// <summary>
    /// Puts a foreground overlay on the cell. No code shows where overlays live; the plainest
    /// choice is the BG word's top five (decoration) bits, keeping the tile index.
    /// </summary>
    public void SetFg(int x, int y, byte overlay) => SetBg(x, y, (ushort)((GetBg(x, y) & 0x7FF) | (overlay & 0x1F) << 11));

    /// <summary>Each cell's background and whether it is open water (1) or not (0), indexed [x, y].</summary>
    public MapTile[,] Tiles
    {
        get
        {
            var tiles = new MapTile[Width, Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    ushort bg = GetBg(x, y);
                    tiles[x, y] = new MapTile(bg, MapGenerator.FullWater(bg, TilesetId) ? 1 : 0);
                }
            return tiles;
        }
    }

    public byte GetBi(int x, int y) => BI[Cell(x, y)];
    public void SetBi(int x, int y, byte value) => BI[Cell(x, y)] = value;
    public void ClearBi(int x, int y) => BI[Cell(x, y)] = 0;
    public byte GetMo(int x, int y) => MO[Cell(x, y)];
    public void ClearMo(int x, int y) => MO[Cell(x, y)] = 0;
}

/// <summary>One cell of <see cref="PwarMap.Tiles"/>.</summary>
public readonly record struct MapTile(ushort Background, int Water);
