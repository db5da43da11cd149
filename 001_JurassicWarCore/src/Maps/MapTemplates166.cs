/*
 * Computes start anchors for a new map from the player count and size, building mirrored copies
 * through SymmetryPlan166.ImageAnchor. Two players mirror left to right, eight get their own
 * layout, and every other count gets the four-quadrant set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JurassicWar.Core.Maps;

/// <summary>Where bases are put on a brand-new map: two mirrored left to right,
/// otherwise four mirrored four ways, or eight for eight players.</summary>
public static class MapTemplates166
{
    public static IReadOnlyList<MapPoint> StartPoints(int players, int width, int height)
    {
        // For 128 by 96 this is max(6, 96 / 10) = 9; a map whose shorter side is under 60 cells
        // keeps the floor of 6.
        int marginX = Math.Max(6, Math.Min(width, height) / 10);
        int y0 = height / 2 - 3;
        if (players == 2)
        {
            var plan = new SymmetryPlan166(SymmetryMode166.LeftToRight, width, height);
            var a = new MapPoint(marginX, y0);
            return new[] { a, plan.ImageAnchor(a.X, a.Y, 3, 2, SymmetryTurn166.H) };
        }

        var four = new SymmetryPlan166(SymmetryMode166.AllQuadrants, width, height);
        var first = new MapPoint(marginX, marginX);
        var starts = new List<MapPoint> { first };
        foreach (var turn in new[] { SymmetryTurn166.H, SymmetryTurn166.V, SymmetryTurn166.R180 })
            starts.Add(four.ImageAnchor(first.X, first.Y, 3, 2, turn));

        if (players == 8)
        {
            startsFor(8);
        }
        // Only the four- and eight-point paths reach this clamp, which keeps each Y at most height
        // minus 6; the two-player result returns earlier without it.
        return starts.Select(p => new MapPoint(p.X, Math.Min(p.Y, height - 6))).ToList();

        void startsFor(int n)
        {
            starts.Clear();
            double cx = width / 2.0, cy = height / 2.0;
            double halfX = cx - marginX - 2.0, halfY = cy - marginX - 3.0;
            // With 128 by 96 and margin 9, halfX is 53 and halfY is 36, so inner lands at (17, 16)
            // and edge at (63, 11).
            var inner = new MapPoint((int)Math.Round(cx - halfX * .85 - 1.5), (int)Math.Round(cy - halfY * .85 - 1.0));
            var edge = new MapPoint(width / 2 - 1, (int)Math.Round(cy - halfY - 1.0));
            var diag = new MapPoint((int)Math.Round(cx - halfX - 1.5), height / 2 - 1);
            starts.Add(inner);
            foreach (var turn in new[] { SymmetryTurn166.H, SymmetryTurn166.V, SymmetryTurn166.R180 })
                starts.Add(four.ImageAnchor(inner.X, inner.Y, 3, 2, turn));
            starts.Add(edge);
            starts.Add(four.ImageAnchor(edge.X, edge.Y, 3, 2, SymmetryTurn166.V));
            starts.Add(diag);
            starts.Add(four.ImageAnchor(diag.X, diag.Y, 3, 2, SymmetryTurn166.H));
        }
    }
}
