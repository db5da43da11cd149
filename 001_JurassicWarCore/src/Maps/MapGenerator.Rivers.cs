/*
 * Plans candidate rivers for a map and yields one RiverPlan per successful attempt, so the caller
 * decides how many attempts run. Each attempt picks an axis and runs a row-by-row least-cost
 * search toward a noisy sine-shaped target line that avoids the starts. It then smooths the
 * channel, sets half-widths, pulls two fords onto straight stretches and carves the channel out of
 * a copy of the land mask. An attempt that finds no path or fewer than two fords is skipped, and
 * cancellation is checked before each attempt.
 */
namespace JurassicWar.Core.Maps;

public static partial class MapGenerator
{
    private static IEnumerable<RiverPlan> DivideRivers(PwarMap map, MapGenerationOptions o, TerrainCatalog? terrain,
        List<MapPoint> starts, bool[] land, CancellationToken cancellation = default)
    {
        int width = map.Width, height = map.Height;
        bool mountain = o.Landscape is Landscape.Mountains or Landscape.VolcanicMountains;
        // Casting the seed to uint keeps the remainder in 0..2 for negative seeds, so an unset
        // layout becomes value 1, 2 or 3; seed -1 gives 4294967295 % 3 = 0, hence value 1.
        LandscapeLayout layout = o.Layout == default ? (LandscapeLayout)(1 + (int)((uint)o.Seed % 3)) : o.Layout;
        // Counts half-waves of the target sine over the river's length, so 2.3 makes the meander
        // turn a little over twice.
        double loops = layout == LandscapeLayout.BrokenCountry ? 3.5 : layout == LandscapeLayout.LongRidges ? 1.1 : 2.3;
        for (int attempt = 0; attempt < (o.Landscape == Landscape.River ? 64 : 10); attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Orientation follows the parity of seed plus attempt, so consecutive attempts
            // alternate axes.
            bool horizontal = ((o.Seed + attempt) & 1) == 0;
            int breadth = horizontal ? height : width, length = horizontal ? width : height;
            // Whether a start (its hut centre, shifted by (1, 2)) lies within radius of river cell
            // (u, v); rivers keep that far from every start.
            bool AnyPoint(int breadth, int length, int u, int v, int radius)
            {
                var at = At(horizontal, u, v);
                return starts.Any(s => (s.X + 1 - at.X) * (s.X + 1 - at.X) + (s.Y + 2 - at.Y) * (s.Y + 2 - at.Y) <= radius * radius);
            }
            int step = o.Detail >= 80 && breadth >= 96 ? 2 : 1;
            // cost[v*breadth+u] is the cheapest accumulated cost of reaching column u in row v,
            // and move holds the previous-row column it came from; unreached cells stay infinite.
            double[] cost = Enumerable.Repeat(double.PositiveInfinity, (length + 1) * breadth).ToArray();
            int[] move = new int[cost.Length];
            double sinusPhase = Noise(attempt + 3.1, 17.2, o.Seed ^ 7919) * Math.PI * 2, sinusCentre = breadth * (0.3 + 0.4 * Noise(attempt + 71.2, 7.6, o.Seed ^ 1717));
            double sinusAmplitude = Math.Min(breadth * .22, length * .18);
            sinusAmplitude *= layout == LandscapeLayout.LongRidges ? .55 : layout == LandscapeLayout.BrokenCountry ? 1.1 : 1;
            for (int v = 0; v <= length; v++)
            {
                double along = v / (double)length;
                // The target is a centre somewhere in 30-70% of the breadth, plus the sine meander
                // and a noise wobble scaled by .65 of the amplitude. It also adds a tilt running
                // from -0.15 to +0.15 of the breadth along the length, scaled by sin(1.71·phase).
                double target = sinusCentre + Math.Sin(along * Math.PI * loops + sinusPhase) * sinusAmplitude + (Noise(v / 11.0, attempt + 2.7, o.Seed ^ 817) - .5) * sinusAmplitude * .65
                    + (along - .5) * breadth * .3 * Math.Sin(sinusPhase * 1.71);
                // Only columns 6..breadth-7 are scored, keeping a six-cell margin on both edges.
                for (int u = 6; u < breadth - 6; u++)
                {
                    if (AnyPoint(breadth, length, u, v, 16)) continue;
                    MapPoint point = At(horizontal, u, v); int current = v * breadth + u;
                    // The cost grows with the square of the distance from the target, so 10
                    // columns off adds 2.5; outside mountains a water cell adds .35, so the path
                    // prefers land.
                    double waterway = (u - target) * (u - target) * .025 + (!mountain && !land[point.Y * (width + 1) + point.X] ? .35 : 0);
                    if (v == 0) cost[current] = waterway;
                    else for (int d = -3; d <= 3; d++)
                    {
                        int before = (v - 1) * breadth + u + d;
                        double total = cost[before] + waterway + Math.Abs(d) * .025;
                        if (total < cost[current]) { cost[current] = total; move[current] = u + d; }
                    }
                }
            }
            // Under 13 cells across no column keeps six from both edges, so there is no river.
            if (breadth < 13) continue;
            // MinBy takes the first column on ties.
            int end = Enumerable.Range(6, breadth - 12).MinBy(u => cost[length * breadth + u]);
            if (double.IsPositiveInfinity(cost[length * breadth + end])) continue;
            int[] centres = new int[length + 1], half = new int[length + 1];
            centres[length] = end;
            // Walks the move links back from the chosen end to row 0.
            for (int v = length; v > 0; v--) centres[v - 1] = move[v * breadth + centres[v]];
            double[] smooth = centres.Select(u => (double)u).ToArray();
            // Four passes of a weighted average over nine rows, with weights 1..5..1 summing to
            // 25, each reading the previous pass. Rows 0 and length never move, and a shift is
            // dropped if its rounded column comes within 15 of a start.
            for (int pass = 0; pass < 4; pass++)
            {
                double[] next = (double[])smooth.Clone();
                for (int v = 1; v < length; v++)
                {
                    double value = 0, total = 0;
                    for (int d = -4; d <= 4; d++)
                    {
                        double weight = 5 - Math.Abs(d);
                        value += smooth[Math.Clamp(v + d, 0, length)] * weight;
                        total += weight;
                    }
                    double updated = value / total;
                    if (!AnyPoint(breadth, length, (int)Math.Round(updated), v, 15)) next[v] = updated;
                }
                smooth = next;
            }
            for (int v = 0; v <= length; v++) centres[v] = (int)Math.Round(smooth[v]);
            // Example: at the last row with noise 0.5 and Detail 80, 1.1+.65+.6+.65 = 3.0
            // truncates to 3; at row 0 with Detail below 80 it is 1.7, giving 1.
            for (int v = 0; v <= length; v++) half[v] = Math.Clamp((int)(1.1 + v / (double)length * .65 + Noise(v / (layout == LandscapeLayout.BrokenCountry ? 8.0 : 18.0), attempt + 7.1, o.Seed ^ 4157) * 1.2 + (o.Detail >= 80 ? .65 : 0)), 1, 3);
            var fords = new List<int>();
            foreach (double fraction in new[] { .25, .72 })
            {
                // With length 200, fraction .25 and noise 0.5 the target row is 50, and rows
                // 22..78 are tried nearest first.
                int desired = (int)(length * (fraction + (Noise(attempt, fraction * 10, o.Seed ^ 515) - .5) * .12));
                // Keeping v within 5..length-5 keeps the centres[v-3] and centres[v+5] lookups in
                // range.
                int from = Math.Max(5, desired - length / 7), to = Math.Min(length - 5, desired + length / 7);
                foreach (int v in Enumerable.Range(from, Math.Max(0, to - from + 1)).OrderBy(v => Math.Abs(v - desired)))
                {
                    // Fords need at least 24 rows between them, a channel within 5 columns of u over
                    // v-2..v+4 and within 3 at v-3 and v+5; terrain is dereferenced whenever the
                    // landscape is not mountainous.
                    int u = centres[v + 1];
                    if (fords.Any(s => Math.Abs(s - v) < 24) || Enumerable.Range(v - 2, 7).Any(q => Math.Abs(centres[q] - u) >= 6)
                        || Math.Abs(centres[v - 3] - u) > 3 || Math.Abs(centres[v + 5] - u) > 3) continue;
                    MapPoint beside = At(horizontal, u - step - 3, v + 1), inside = At(horizontal, u + step + 3, v + 1);
                    // Samples the cells step+3 either side of the ford column on row v+1.
                    if (!mountain && (!terrain!.Clear(map, beside.X, beside.Y) || !terrain.Clear(map, inside.X, inside.Y))) continue;
                    for (int q = Math.Max(0, v - 9); q <= Math.Min(length, v + 11); q++)
                    {
                        // Rows v-2..v+4 snap fully to column u with half-width step; outside them
                        // a smoothstep fades over seven rows, so four rows out the blend is about
                        // .39.
                        int sideDistance = q < v - 2 ? v - 2 - q : q > v + 4 ? q - v - 4 : 0;
                        double blend = Math.Clamp(1 - sideDistance / 7.0, 0, 1); blend = blend * blend * (3 - 2 * blend);
                        centres[q] = (int)Math.Round(centres[q] * (1 - blend) + u * blend);
                        half[q] = (int)Math.Round(half[q] * (1 - blend) + step * blend);
                    }
                    fords.Add(v); break;
                }
            }
            // Plans with fewer than two fords are never yielded.
            if (fords.Count != 2) continue;
            // Carved cells are set false; mountains start from an all-true grid, other landscapes
            // from a copy of land.
            bool[] mask = mountain ? Enumerable.Repeat(true, (width + 1) * (height + 1)).ToArray() : (bool[])land.Clone();
            for (int v = 0; v < length; v++)
            {
                // Sample count grows with the sideways jump, so a shift of 3 columns gives 6
                // samples and the discs overlap without gaps.
                int steps = Math.Max(2, Math.Abs(centres[v + 1] - centres[v]) * 2);
                for (int s = 0; s <= steps; s++)
                {
                    double part = s / (double)steps, u = centres[v] + (centres[v + 1] - centres[v]) * part, w = v + part;
                    // The carving radius interpolates between the two rows' half-widths and adds
                    // .25.
                    double radius = half[v] * (1 - part) + half[v + 1] * part + .25;
                    for (int q = Math.Max(0, (int)(w - radius)); q <= Math.Min(length, (int)Math.Ceiling(w + radius)); q++)
                        for (int p = Math.Max(0, (int)(u - radius)); p <= Math.Min(breadth, (int)Math.Ceiling(u + radius)); p++)
                            if ((p - u) * (p - u) + (q - w) * (q - w) <= radius * radius) { MapPoint point = At(horizontal, p, q); mask[point.Y * (width + 1) + point.X] = false; }
                }
            }
            yield return new RiverPlan(horizontal, centres, half, [.. fords], mask);
        }
    }
}
