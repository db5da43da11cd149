using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JurassicWar.Core.Maps;

/// <summary>Measures how fairly a map treats the players who share it: the
/// ground is split by which player walks to each cell first, and what each
/// player gets is compared.</summary>
public sealed class Fairness166
{
    /// <summary>One row per starting player.</summary>
    public IReadOnlyList<FairnessRow166> Rows { get; }
    /// <summary>The player nearest each cell, -1 where several are exactly as
    /// near or none can. This is the split of the ground, and it needs no
    /// assignment, because a cell has exactly one answer.</summary>
    public int[] Owner { get; }
    /// <summary>The things that show a map is uneven. Empty means fair by these.</summary>
    public IReadOnlyList<string> Uneven { get; }
    public int Width { get; }
    public int Height { get; }

    private Fairness166(IReadOnlyList<FairnessRow166> rows, int[] owner,
        IReadOnlyList<string> uneven, int w, int h)
    {
        Rows = rows;
        Owner = owner;
        Uneven = uneven;
        Width = w;
        Height = h;
    }

    /// <summary>
    /// Every row value is -1 where nothing can be reached. Reach runs from the base footprint, or
    /// from the player point when BaseOffset is 0.
    /// </summary>
    public static Fairness166 Compute(PwarMap map, TerrainCatalog terrain)
    {
        int w = map.Width, h = map.Height;
        var starts = MapStartLocations.Read(map);

        // Every cell's reach from each tribe is found by walking outwards from
        // that tribe's own footprint, not by walking from every cell.
        var reach2 = new List<int[]>();
        foreach (var s in starts)
        {
            // Walking steps from the base's footprint, or from the player where
            // there is no base.
            var from = MapGround166.WalkingSteps(terrain, map,
                s.BaseOffset == 0 ? (new[] { s.Player })
                : MapStartLocations.Footprint(26, s.Base));
            // A cell no walk reaches gets one more than its nearest walking
            // neighbour, and stays -1 where no neighbour walks.
            var land = from.ToArray();
            // Gaps are filled from the raw walk `from`, never from `land`, so only one ring of
            // unwalked cells is filled. A cell with no walking neighbour stays -1 even if its
            // neighbours were just filled.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (from[i] >= 0) continue;
                    int best = -1;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx2 = -1; dx2 <= 1; dx2++)
                        {
                            int nx = x + dx2, ny = y + dy;
                            if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                            int v = from[ny * w + nx];
                            if (v < 0) continue;
                            if (best < 0 || v + 1 < best) best = v + 1;
                        }
                    land[i] = best;
                }
            reach2.Add(land);
        }

        // Who is nearest each cell, with a tie going to nobody rather than to
        // whichever base happened to be listed first.
        var owner = new int[w * h];
        Array.Fill(owner, -1);
        for (int k = 0; k < owner.Length; k++)
        {
            int best = int.MaxValue, who = -1;
            bool tie = false;
            for (int b = 0; b < reach2.Count; b++)
            {
                int d = reach2[b][k];
                if (d < 0) continue;
                // A strictly smaller distance clears an earlier tie. So distances 5,3,3 end tied
                // and go to nobody, while 3,3,2 go to the third base.
                if (d < best) { best = d; who = b; tie = false; }
                else if (d == best) tie = true;
            }
            // `who` stays -1 when no base reaches the cell.
            owner[k] = tie ? -1 : who;
        }

        // Off-map points map to -1, so the lookups below never index outside the arrays.
        int Idx(MapPoint p) => p.X < 0 || p.Y < 0 || p.X >= w || p.Y >= h ? -1 : p.Y * w + p.X;

        // Supplies: active objects of kinds 14 to 25 that are present and not flagged.
        var supplyTop = new List<MapPoint>();
        // If InvalidDataException is thrown, collection stops there. Supplies found before the
        // throw are kept.
        try
        {
            foreach (int i in MapStartLocations.Active(map))
            {
                byte t = map.OB[i];
                // Kinds 14 to 25 are inclusive. A zero at offset 10 or bit 0 set at offset 87
                // drops the object.
                if (t < 14 || t > 25 || map.OB[i + 10] == 0 || (map.OB[i + 87] & 1) != 0) continue;
                supplyTop.Add(MapStartLocations.Position(map, i));
            }
        }
        catch (InvalidDataException) { }
        var items = MapGround166.ItemOffsets(map).Select(o => new MapPoint(map.OI[o + 1], map.OI[o + 2])).ToList();

        var rows = new List<FairnessRow166>();
        for (int r = 0; r < starts.Count; r++)
        {
            // Area counts only clear cells. Trees counts any cell with a bit of 0xF800 set in its
            // background, whether clear or not.
            int area = 0, forest = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (owner[i] != r) continue;
                    if (terrain.Clear(map, x, y)) area++;
                    if ((map.GetBg(x, y) & 0xF800) != 0) forest++;
                }
            bool cat(MapPoint p) => Idx(p) >= 0 && owner[Idx(p)] == r;
            int near(MapPoint p) => Idx(p) >= 0 ? reach2[r][Idx(p)] : -1;
            int wildlife = supplyTop.Count(cat);
            int item = items.Count(cat);
            // The nearest supply the player can reach anywhere, not only in their own ground. It
            // is -1 when none is reachable.
            int food = supplyTop.Where(p => near(p) >= 0).Select(near).DefaultIfEmpty(-1).Min();
            // Steps to the closest reachable cell of any other player's footprint. It is -1 with
            // one player or when none is reachable.
            int enemy = starts.Where((a, k) => k != r)
                .Select(s => (s.BaseOffset == 0 ? (new[] { s.Player })
                              : MapStartLocations.Footprint(26, s.Base))
                    .Select(p => Idx(p) >= 0 ? reach2[r][Idx(p)] : -1)
                    .Where(v => v >= 0).DefaultIfEmpty(-1).Min())
                .Where(v => v >= 0).DefaultIfEmpty(-1).Min();
            rows.Add(new FairnessRow166(starts[r].Tribe, starts[r].Player,
                area, wildlife, forest, item, food, enemy));
        }

        var uneven = new List<string>();
        void Check(string name, Func<FairnessRow166, int> value, int minimumGap)
        {
            var xs = rows.Select(value).Where(x => x >= 0).ToList();
            // A value counts as uneven only when both tests pass, and -1 values are dropped first.
            // Areas 100 and 120 have a gap of 20, but 120 is not above 125, so they pass. Areas
            // 100 and 130 fail. With a minimum of 0 the ratio always passes, so the gap alone
            // decides.
            if (xs.Count >= 2 && xs.Max() - xs.Min() >= minimumGap
                && xs.Max() > xs.Min() * 1.25) uneven.Add(name);
        }
        Check("Area", r => r.Area, 20);
        Check("Wildlife", r => r.Wildlife, 2);
        Check("Trees", r => r.Trees, 4);
        Check("Items", r => r.Items, 2);
        Check("NearestFood", r => r.NearestFood, 4);
        Check("NearestEnemy", r => r.NearestEnemy, 4);
        return new Fairness166(rows, owner, uneven, w, h);
    }
}
