/*
 * Gathers the map editor's support code. Feature switches are read from environment variables, and
 * tool hotkeys come with defaults, a reserved list and gesture parsing. Ground occupancy and step
 * counts support start and item placement. Flood fill and pure-ground lookup serve painting.
 * SymmetryPlan166 decides which cells are editable and where each one is copied, and
 * TerrainMirror166 picks the tile that looks like a copied tile once it is flipped or turned. It
 * tries corner materials first, then pixel matching, and caches each answer.
 */
namespace JurassicWar.Core.Maps;

using JurassicWar.Core.Graphics;

/// <summary>
/// Each predicate is true only while Fix166Events.Formats166 is set, and the ones that take a
/// format also need format 15 or higher.
/// </summary>
public static class Fix166Contract {
  public static bool RepeatZeroDelayFixed(int format) => Fix166Events.Formats166 && format >= 15;
  public static bool TimerFromSwitchOn(CustomMapFile.TriggerBox t) => Fix166Events.Formats166;
  public static bool MessagesDoNotHoldActions(int format) => Fix166Events.Formats166 && format >= 15;
  public static bool CampaignCountsDefeat => Fix166Events.Formats166;

  public static bool MessagesInFiringOrder(int format) =>
    Fix166Events.Formats166 && format >= 15;
}

public static class Fix166MapFeatures {
  /// <summary>
  /// A switch is off only when its variable is exactly "0", so an unset variable leaves the feature
  /// on. Each field is read once, when the class is first initialised.
  /// </summary>
  private static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";
  public static readonly bool FloodFill = Read("JW_EDITOR_FLOOD_FILL");
  public static readonly bool ScatterBrush = Read("JW_EDITOR_SCATTER_BRUSH");
  public static readonly bool Symmetry = Read("JW_EDITOR_SYMMETRY");
  public static readonly bool Prefabs = Read("JW_EDITOR_PREFABS");
  public static readonly bool LayerLock = Read("JW_EDITOR_LAYER_LOCK");
  public static readonly bool FindReplace = Read("JW_EDITOR_FIND_REPLACE");
  public static readonly bool MapReadout = Read("JW_EDITOR_MAP_READOUT");
  public static readonly bool DockedMinimap = Read("JW_EDITOR_DOCKED_MINIMAP");
  public static readonly bool SharedClipboard = Read("JW_EDITOR_SHARED_CLIPBOARD");
  public static readonly bool ToolHotkeys = Read("JW_EDITOR_TOOL_HOTKEYS");
  public static readonly bool UndoHistory = Read("JW_EDITOR_UNDO_HISTORY");
  public static readonly bool PlaytestHere = Read("JW_EDITOR_PLAYTEST_HERE");
  public static readonly bool Fairness = Read("JW_EDITOR_FAIRNESS");
  public static readonly bool MapNotes = Read("JW_EDITOR_MAP_NOTES");
  public static readonly bool MapTemplates = Read("JW_EDITOR_MAP_TEMPLATES");
  public static readonly bool MapWindows = Read("JW_EDITOR_MAP_WINDOWS");
  public static readonly Version PlaytestCameraNative = new(1, 12, 166);
}

public static class Hotkeys166 {
  /// <summary>
  /// Keys are matched case-sensitively, and an empty value means the tool starts with no hotkey.
  /// </summary>
  public static readonly IReadOnlyDictionary<string, string> Defaults =
    new Dictionary<string, string>(StringComparer.Ordinal) {
      ["Select"] = "V",
      ["Place"] = "P",
      ["Terrain"] = "T",
      ["PaintMaterial"] = "B",
      ["ShapeArea"] = "M",
      ["Fill"] = "G",
      ["Erase"] = "E",
      ["AreaSelect"] = "Q",
      ["Scatter"] = "R",
      ["Starts"] = "S",
      ["Pan"] = "H",
      ["Minimap"] = "N",
      ["Grid"] = "Ctrl+G",
      ["FindReplace"] = "Ctrl+H",
      ["UndoHistory"] = "Ctrl+Alt+Z",
      ["PlaytestHere"] = "Shift+F5",
      ["Prefabs"] = "",
      ["Symmetry"] = ""
    };

  /// <summary>
  /// Matched case-insensitively, unlike Defaults, so "ctrl+z" counts as reserved too.
  /// </summary>
  public static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase) {
    "A", "F", "D1", "NumPad1", "Home", "F1", "F11", "Space", "Delete", "Escape", "Add",
    "Subtract", "OemPlus", "OemMinus", "Left", "Right", "Up", "Down", "OemOpenBrackets",
    "OemCloseBrackets", "Ctrl+Z", "Ctrl+Y", "Ctrl+C", "Ctrl+X", "Ctrl+V", "Ctrl+D", "Ctrl+S",
    "Ctrl+Shift+S", "Ctrl+O", "Ctrl+N"
  };

  /// <summary>
  /// An unknown id gives "", the same as a tool that has no default.
  /// </summary>
  public static string Default(string id) => Defaults.TryGetValue(id, out var value) ? value : "";

  /// <summary>
  /// Modifiers always come in Ctrl, Shift, Alt order, so ("Z", true, false, true) gives
  /// "Ctrl+Alt+Z", which is the form Defaults uses.
  /// </summary>
  public static string Format(string key, bool ctrl, bool shift, bool alt) =>
    (ctrl ? "Ctrl+" : "") + (shift ? "Shift+" : "") + (alt ? "Alt+" : "") + key;

  /// <summary>
  /// Parts are trimmed and empty parts dropped, so " ctrl + shift + S " sets ctrl and shift and
  /// yields key "S". Modifiers may come in any order or repeat, but any other word before the last
  /// part fails. The key keeps its case as written.
  /// </summary>
  public static bool TrySplit(string gesture, out bool ctrl, out bool shift, out bool alt,
      out string key) {
    ctrl = shift = alt = false;
    key = "";
    if (string.IsNullOrWhiteSpace(gesture)) return false;
    var parts = gesture.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    // A gesture made only of '+' signs leaves no parts.
    if (parts.Length == 0) return false;
    foreach (var part in parts[..^1]) {
      if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
      else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
      else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
      else return false;
    }
    key = parts[^1];
    return true;
  }
}

public static class MapGround166 {
  /// <summary>
  /// Returns cells packed as y*256+x, which stay distinct only while x is below 256. Starts come
  /// first and items are added after.
  /// </summary>
  public static HashSet<int> Occupied(PwarMap map, bool includeFlying, bool items) {
    var blocked = new HashSet<int>();
    try {
      foreach (var off in MapStartLocations.Active(map)) {
        int type = map.OB[off + 0], owner = map.OB[off + 10];
        // Byte 87's low bit and the high nibble of byte 39 are the flag tests that skip a start.
        int flags = map.OB[off + 87] & 0xFF;
        if (owner == 0 || (flags & 1) != 0 || (map.OB[off + 39] & 0xF0) == 0x60)
          continue; // editor-only, virtual or neutral starts do not occupy the ground
        if (!includeFlying && type == 11) continue; // flying units do not occupy the ground
        foreach (var part in MapStartLocations.Footprint(type, MapStartLocations.Position(map, off)))
          blocked.Add(part.Y * 256 + part.X);
      }
    } catch (InvalidDataException) {
      // Keep the picker usable if a damaged header slips through.
    }
    if (items) {
      // An item record stores its x at byte 1 and its y at byte 2.
      foreach (var off in ItemOffsets(map)) blocked.Add(map.OI[off + 2] * 256 + map.OI[off + 1]);
    }
    return blocked;
  }

  /// <summary>
  /// Walks a linked list of 16-byte item records in OI, starting from the pointer at byte 206 of GI
  /// and lazily yielding each record's offset.
  /// </summary>
  public static IEnumerable<int> ItemOffsets(PwarMap map) {
    if (map.GI.Length < 214) yield break;
    var seen = new HashSet<int>();
    int p = BitConverter.ToInt32(map.GI, 206);
    while (p != 0 && seen.Count < 500) {
      // The walk stops at a zero pointer, a misaligned or out-of-range offset, a repeated offset
      // (a loop), or after 500 records.
      if (p < 16 || p % 16 != 0 || p + 16 > map.OI.Length || !seen.Add(p)) yield break;
      yield return p;
      p = BitConverter.ToInt32(map.OI, p + 12); // item next pointer, absolute OBJ.INF
    }
  }

  /// <summary>
  /// Only the low 11 bits of the ground value name the tile, and cells off the map are never
  /// walkable.
  /// </summary>
  public static bool WalkableBase(TerrainCatalog terrain, PwarMap map, int x, int y)
    => x >= 0 && y >= 0 && x < map.Width && y < map.Height &&
       terrain.Walkable(map.TilesetId, (ushort)(map.GetBg(x, y) & 0x7FF));

  public static bool Clear(TerrainCatalog terrain, PwarMap map, int x, int y) =>
    terrain.Clear(map, x, y);

  public static int[] WalkingSteps(TerrainCatalog terrain, PwarMap map, int sx, int sy) =>
    WalkingSteps(terrain, map, new[] { new MapPoint(sx, sy) });

  /// <summary>
  /// Runs a breadth-first search from every start at once over eight neighbours, so a diagonal
  /// costs one step. From (0,0) on open ground, (3,2) gets 3. Cells that cannot be reached stay at
  /// -1.
  /// </summary>
  public static int[] WalkingSteps(TerrainCatalog terrain, PwarMap map,
      IEnumerable<MapPoint> starts) {
    int width = map.Width, height = map.Height;
    var step = new int[width * height];
    Array.Fill(step, -1);
    var clear = new bool[width * height];
    for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
      clear[y * width + x] = terrain.Clear(map, x, y);
    var queue = new Queue<int>();
    foreach (var start in starts) {
      int sx = start.X, sy = start.Y;
      // Starts off the map or repeated are skipped. A start is not itself checked for being clear,
      // yet still gets step 0.
      if (sx < 0 || sy < 0 || sx >= width || sy >= height || step[sy * width + sx] >= 0) continue;
      step[sy * width + sx] = 0;
      queue.Enqueue(sy * width + sx);
    }
    while (queue.Count > 0) {
      int cur = queue.Dequeue(), cx = cur % width, cy = cur / width;
      for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) {
        if (dx == 0 && dy == 0) continue;
        int nx = cx + dx, ny = cy + dy;
        if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
        int n = ny * width + nx;
        if (step[n] >= 0 || !clear[n]) continue;
        // No squeezing through a wall corner.
        if (dx != 0 && dy != 0 && (!clear[cy * width + nx] || !clear[ny * width + cx])) continue;
        // Breadth-first order means the first visit already holds the fewest steps, so a cell is
        // never updated again.
        step[n] = step[cur] + 1;
        queue.Enqueue(n);
      }
    }
    return step;
  }
}

public static class FloodFill166 {
  /// Cells whose ground matches. Non-contiguous covers the whole map. Match is caller-defined.
  public static List<MapPoint> Region(PwarMap map, int x, int y, bool contiguous,
      Func<ushort, bool> match) {
    int w = map.Width, h = map.Height;
    var result = new List<MapPoint>();
    // A start off the map, or one that does not match, gives an empty list in both modes.
    if (x < 0 || y < 0 || x >= w || y >= h || !match(map.GetBg(x, y))) return result;
    if (!contiguous) {
      // Cells come back in row order here, but in stack order in the contiguous case.
      for (int py = 0; py < h; py++) for (int px = 0; px < w; px++)
        if (match(map.GetBg(px, py))) result.Add(new MapPoint(px, py));
      return result;
    }
    var seen = new bool[w * h];
    var stack = new Stack<int>();
    void Visit(int nx, int ny) {
      if (nx < 0 || ny < 0 || nx >= w || ny >= h) return;
      int i = ny * w + nx;
      if (seen[i] || !match(map.GetBg(nx, ny))) return;
      // A cell is marked when it is pushed, not when it is popped, so each cell enters the result
      // once.
      seen[i] = true;
      stack.Push(i);
    }
    stack.Push(y * w + x);
    seen[y * w + x] = true;
    while (stack.Count > 0) {
      int cur = stack.Pop();
      int cx = cur % w, cy = cur / w;
      result.Add(new MapPoint(cx, cy));
      Visit(cx + 1, cy); Visit(cx - 1, cy); Visit(cx, cy + 1); Visit(cx, cy - 1);
    }
    return result;
  }

  /// The pure ground of a tile: only a tile whose four corners share one material is pure.
  /// Null for tiles without corner data or without a shared material.
  public static AutoTileGround? PureGround(AutoTileRules rules, ushort value) {
    // Each corner is a bitmask of the materials it allows.
    var corners = rules.Corners(value & 0x7FF);
    if (corners == null) return null;
    int common = corners[0] & corners[1] & corners[2] & corners[3];
    if (common == 0) return null;
    // Takes the lowest material among the first six. With corners 0b011, 0b010, 0b110 and 0b010,
    // the common mask is 0b010, giving material 1. Bits above 5 give null.
    for (int m = 0; m < 6; m++) if ((common & (1 << m)) != 0) return (AutoTileGround)m;
    return null;
  }
}

public sealed class SymmetryPlan166 {
  public SymmetryMode166 Mode { get; }
  public int Width { get; }
  public int Height { get; }

  /// Every non-source copy the mode stamps, in the order turned.
  public IReadOnlyList<SymmetryTurn166> Copies { get; }

  /// <summary>
  /// Copies follows the order H, V, R180 or R90, R180, R270, and Targets relies on that order to
  /// decide which copy claims a cell first.
  /// </summary>
  public SymmetryPlan166(SymmetryMode166 mode, int width, int height) {
    if (width < 2 || height < 2)
      throw new ArgumentException("The map is too small for symmetry.");
    if (mode == SymmetryMode166.AllQuadrantsTurned && width != height)
      throw new ArgumentException("Quarter turns need a square map.");
    Mode = mode;
    Width = width;
    Height = height;
    // Any mode not named here gets the three quarter turns, which only the AllQuadrantsTurned check
    // above guards for squareness.
    Copies = mode switch {
      SymmetryMode166.LeftToRight => new[] { SymmetryTurn166.H },
      SymmetryMode166.TopToBottom => new[] { SymmetryTurn166.V },
      SymmetryMode166.AllQuadrants => new[] { SymmetryTurn166.H, SymmetryTurn166.V, SymmetryTurn166.R180 },
      SymmetryMode166.LeftToRightTurned or SymmetryMode166.TopToBottomTurned => new[] { SymmetryTurn166.R180 },
      _ => new[] { SymmetryTurn166.R90, SymmetryTurn166.R180, SymmetryTurn166.R270 }
    };
  }

  /// Whether a cell sits in the editable part that turning copies onto the rest.
  public bool InSource(int x, int y) => Mode switch {
    SymmetryMode166.LeftToRight => x <= (Width - 1) / 2,
    SymmetryMode166.TopToBottom => y <= (Height - 1) / 2,
    SymmetryMode166.AllQuadrants => x <= (Width - 1) / 2 && y <= (Height - 1) / 2,
    SymmetryMode166.LeftToRightTurned => x < Width / 2 || (Width % 2 == 1 && x == Width / 2 && y <= (Height - 1) / 2),
    SymmetryMode166.TopToBottomTurned => y < Height / 2 || (Height % 2 == 1 && y == Height / 2 && x <= (Width - 1) / 2),
    _ => x < (Width + 1) / 2 && y < Width / 2 || (Width % 2 == 1 && x == Width / 2 && y == Width / 2)
  };

  /// <summary>
  /// R90 turns clockwise and R270 counter-clockwise, both over a square of side Width. With Width
  /// 4, R90 sends (0,1) to (2,0).
  /// </summary>
  public MapPoint Image(int x, int y, SymmetryTurn166 turn) => turn switch {
    SymmetryTurn166.H => new MapPoint(Width - 1 - x, y),
    SymmetryTurn166.V => new MapPoint(x, Height - 1 - y),
    SymmetryTurn166.R180 => new MapPoint(Width - 1 - x, Height - 1 - y),
    SymmetryTurn166.R90 => new MapPoint(Width - 1 - y, x),
    _ => new MapPoint(y, Width - 1 - x)
  };

  // A footprint is mapped by its centre, so the copy lands on the one spot that contains
  // all four mapped corners.
  public MapPoint ImageAnchor(int x, int y, int w, int h, SymmetryTurn166 turn) {
    // Cells are treated as unit squares, so a footprint's centre lies halfway across it.
    double cx = x + w / 2.0, cy = y + h / 2.0;
    double nx = turn switch {
      SymmetryTurn166.H or SymmetryTurn166.R180 => Width - cx,
      SymmetryTurn166.R90 => Width - cy,
      SymmetryTurn166.R270 => cy,
      _ => cx
    };
    double ny = turn switch {
      SymmetryTurn166.V or SymmetryTurn166.R180 => Height - cy,
      SymmetryTurn166.R90 => cx,
      SymmetryTurn166.R270 => Width - cx,   // square maps only, so side is Width
      _ => cy
    };
    // The small epsilon keeps a whole-number result from flooring one cell low through rounding.
    // With H on Width 10, x=2 and w=3, the centre 3.5 maps to 6.5, giving anchor 5, which covers
    // cells 5 to 7, the mirror of cells 2 to 4.
    return new MapPoint((int)Math.Floor(nx - w / 2.0 + 1e-9), (int)Math.Floor(ny - h / 2.0 + 1e-9));
  }

  /// Every cell the source stamps, with its mapped image and the turn applied.
  public IEnumerable<(MapPoint To, MapPoint From, SymmetryTurn166 Turn)> Targets() {
    // InSource keeps one share of the map. With LeftToRight and Width 5, columns 0 to 2 are
    // source. In the quarter-turn modes with side 5, the source is x 0 to 2 and y 0 to 1, plus the
    // centre cell, which makes 7 of 25 cells.
    var seen = new HashSet<int>();
    for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) {
      if (!InSource(x, y)) continue;
      foreach (var turn in Copies) {
        var at = Image(x, y, turn);
        // A cell whose image falls back inside the source, such as the middle column, is skipped.
        // The first source cell and turn to reach a target in row order claims it.
        if (!InSource(at.X, at.Y) && seen.Add(at.Y * 256 + at.X)) yield return (at, new MapPoint(x, y), turn);
      }
    }
  }
}

/// Turns a tile the same way a mirrored map has it.
///
/// Tiles with corner data take the partner the turned corner materials name, as long as its
/// walking flag agrees. Everything else matches by pixels, turned the same way and weighed
/// against every tile whose walking flag agrees. When nothing agrees the tile is kept.
public sealed class TerrainMirror166 {
  private readonly AutoTileRules? _rules;
  private readonly TerrainCatalog _terrain;
  private readonly int _set;
  /// <summary>
  /// Palette indices, 1024 per tile, laid out as 32 rows of 32 pixels.
  /// </summary>
  private readonly byte[] _shown;
  private readonly PwarPalette? _palette;
  /// <summary>
  /// Built from _shown on the first pixel match only.
  /// </summary>
  private int[]? _rgb;
  /// <summary>
  /// Holds kept results as well, so a failed search is never repeated.
  /// </summary>
  private readonly Dictionary<(int Tile, SymmetryTurn166 Turn), int> _cache = new();

  public TerrainMirror166(AutoTileRules? rules, TerrainCatalog terrain, int set,
      byte[] shownTiles, PwarPalette? palette) {
    _rules = rules;
    _terrain = terrain;
    _set = set;
    _shown = shownTiles;
    _palette = palette;
  }

  /// <summary>
  /// The three counters count distinct tile and turn pairs, since cached answers and tiles outside
  /// 20 to 590 are not counted.
  /// </summary>
  public int Solved { get; private set; }
  public int Matched { get; private set; }
  public int Kept { get; private set; }

  private bool Walk(int tile) => (_terrain.Flags(_set, tile) & 1) != 0;

  public int Turn(int tile, SymmetryTurn166 turn) {
    tile &= 0x7FF;
    // Tiles outside 20 to 590 are returned unchanged and are not cached.
    if (tile is < 20 or >= 591) return tile;
    if (_cache.TryGetValue((tile, turn), out int cached)) return cached;
    int result = ByCorners(tile, turn);
    if (result >= 0) Solved++;
    else {
      result = ByPixels(tile, turn);
      if (result >= 0) Matched++;
      else { result = tile; Kept++; }   // left as drawn
    }
    _cache[(tile, turn)] = result;
    return result;
  }

  /// Corners in NW,NE,SW,SE order; the turn moves each corner where the picture moves.
  private static int[] TurnCorners(ReadOnlySpan<int> c, SymmetryTurn166 turn) => turn switch {
    SymmetryTurn166.H => new[] { c[1], c[0], c[3], c[2] },
    SymmetryTurn166.V => new[] { c[2], c[3], c[0], c[1] },
    SymmetryTurn166.R180 => new[] { c[3], c[2], c[1], c[0] },
    SymmetryTurn166.R90 => new[] { c[2], c[0], c[3], c[1] },
    _ => new[] { c[1], c[3], c[0], c[2] }
  };

  private int ByCorners(int tile, SymmetryTurn166 turn) {
    byte[]? t = _rules?.Corners(tile);
    if (t is null) return -1;
    // Corners sharing a material take the same path as PureGround's test, and the tile counts as
    // solved.
    if ((t[0] & t[1] & t[2] & t[3]) != 0) return tile;   // uniform tile, nothing to turn
    var choice = new List<int>[4];
    for (int k = 0; k < 4; k++) {
      choice[k] = new List<int>();
      for (int m = 0; m < 6; m++)
        if ((t[k] & (1 << m)) != 0) choice[k].Add(m);
      if (choice[k].Count == 0) return -1;   // no material on this corner
    }
    var pick = new int[4];
    // Tries one material per corner, at most 6^4 combinations, starting with the lowest materials.
    // The first combination that exists and keeps the walking flag wins. For example, grass,
    // water, grass, water turned by H looks up water, grass, water, grass.
    foreach (int nw in choice[0]) foreach (int ne in choice[1])
      foreach (int sw in choice[2]) foreach (int se in choice[3]) {
        pick[0] = nw; pick[1] = ne; pick[2] = sw; pick[3] = se;
        var turned = TurnCorners(pick, turn);
        int found = _rules!.TileFor(turned);
        // Never let a solved tile change whether the ground can be walked on.
        if (found >= 0 && Walk(found) == Walk(tile)) return found;
      }
    return -1;
  }

  /// The tile is turned into its own mirror image, then found by picture. Only tiles
  /// with the same walking flag are candidates.
  private int ByPixels(int tile, SymmetryTurn166 turn) {
    // The tile's whole 1024-byte block must lie inside _shown.
    if ((tile + 1) * 1024 > _shown.Length) return -1;
    _rgb ??= BuildRgb();
    var target = new int[1024];
    for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) {
      (int sx, int sy) = turn switch {
        SymmetryTurn166.H => (31 - x, y),
        SymmetryTurn166.V => (x, 31 - y),
        SymmetryTurn166.R180 => (31 - x, 31 - y),
        SymmetryTurn166.R90 => (y, 31 - x),
        _ => (31 - y, x)
      };
      // Reading the source through the turned coordinates builds the turned picture, so target is
      // the tile as it would look after the turn.
      target[y * 32 + x] = _rgb[tile * 1024 + sy * 32 + sx];
    }
    bool walk = Walk(tile);
    long best = long.MaxValue;
    int bestTile = -1;
    // The candidates run from 20 up to the last whole tile, capped below 591, and may include the
    // tile itself.
    int total = Math.Min(591, _shown.Length / 1024);
    for (int tryTile = 20; tryTile < total; tryTile++) {
      if (Walk(tryTile) != walk) continue;
      long score = 0;
      int tryBase = tryTile * 1024;
      // The score is a sum of per-channel RGB differences. A candidate stops once it can no longer
      // beat the best so far.
      for (int i = 0; i < 1024 && score < best; i++) {
        int a = target[i], b = _rgb[tryBase + i];
        score += Math.Abs((a >> 16) - (b >> 16)) + Math.Abs(((a >> 8) & 0xFF) - ((b >> 8) & 0xFF))
                 + Math.Abs((a & 0xFF) - (b & 0xFF));
      }
      // A strict comparison keeps the lowest-numbered tile on ties, and an exact match ends the
      // search.
      if (score < best) { best = score; bestTile = tryTile; if (score == 0) break; }
    }
    // Demand a clear margin so a poor match is kept rather than swapped.
    return bestTile < 0 || best > 32L * 32 * 72 ? -1 : bestTile;
  }

  /// Without a palette the indices themselves are used as grey levels.
  private int[] BuildRgb() {
    var rgb = new int[_shown.Length];
    for (int p = 0; p < _shown.Length; p++) {
      // Multiplying by 0x010101 copies the index into all three channels, so 0x40 becomes
      // 0x404040.
      if (_palette is null) rgb[p] = _shown[p] * 0x010101;
      else {
        var colour = _palette.Colors[_shown[p]];
        // Packed as 0xRRGGBB, the same layout the score in ByPixels unpacks.
        rgb[p] = (colour.R << 16) | (colour.G << 8) | colour.B;
      }
    }
    return rgb;
  }
}
