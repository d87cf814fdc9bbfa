/*
 * Groups plan markers into straight rows, one Key at a time, and returns each row as the markers'
 * Index values ordered along the row. Groups and markers are sorted first so results do not depend
 * on input order. A row is seeded from a pair and extended one marker per pass until no free
 * marker lies near the line.
 */
namespace Elrotia.Domain.Plan;

/// Marker on the plan. Key groups the markers of one logical row,
/// so that Find never joins markers of different rows.
public readonly record struct RowSymbol(int Index, string Key, P2 At);

public static class LabelRows
{
    /// Finds straight rows of markers with the same Key. A row starts from the
    /// nearest pair within <paramref name="maxGap"/> and grows along its direction
    /// while markers stay within <paramref name="tol"/> of that line.
    public static List<List<int>> Find(IReadOnlyList<RowSymbol> symbols, double tol, double maxGap, int minCount = 2)
    {
        var rows = new List<List<int>>();
        foreach (var group in symbols.GroupBy(s => s.Key).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // free and row hold positions in this sorted list, not RowSymbol.Index; Index is
            // mapped back only when a row is emitted.
            var pts = group.OrderBy(s => s.At.X).ThenBy(s => s.At.Y).ThenBy(s => s.Index).ToList();
            var free = new HashSet<int>(Enumerable.Range(0, pts.Count));
            for (int i = 0; i < pts.Count; i++)
            {
                if (!free.Contains(i)) continue;

                int j = -1;
                double best = maxGap;
                foreach (int s in free)
                {
                    if (s == i) continue;
                    double d = pts[s].At.DistanceTo(pts[i].At);
                    // Coincident points are skipped, so len below is never zero.
                    if (d <= best && d > 1e-9)
                    {
                        best = d;
                        j = s;
                    }
                }
                // No partner within maxGap: i stays free and may still join a later row as another
                // marker's partner.
                if (j < 0) continue;

                var origin = pts[i].At;
                double ux = pts[j].At.X - origin.X;
                double uy = pts[j].At.Y - origin.Y;
                double len = Math.Sqrt(ux * ux + uy * uy);
                ux /= len;
                uy /= len;

                // Keys are projections onto the seed direction, with the origin at 0 and the
                // partner at len, so Values stay ordered along the line.
                var row = new SortedList<double, int> { [0d] = i, [len] = j };
                free.Remove(i);
                free.Remove(j);

                bool grown = true;
                while (grown)
                {
                    grown = false;
                    double lo = row.Keys[0];
                    double hi = row.Keys[row.Count - 1];
                    int pick = -1;
                    double pickT = 0;
                    double pickGap = maxGap;
                    foreach (int c in free)
                    {
                        double dx = pts[c].At.X - origin.X;
                        double dy = pts[c].At.Y - origin.Y;
                        // t is the position along the line, and the cross product below is the
                        // perpendicular distance. For example, with origin (0,0), partner (3,0)
                        // and candidate (5,0.2), t is 5, the offset is 0.2 and the gap is 2.
                        double t = dx * ux + dy * uy;
                        if (Math.Abs(-dx * uy + dy * ux) > tol) continue;
                        double gap = t > hi ? t - hi : t < lo ? lo - t : double.MaxValue;
                        // A candidate strictly inside the span costs 0; a projection exactly on an
                        // end keeps gap MaxValue and is not picked.
                        if (t > lo && t < hi) gap = 0;
                        if (gap <= pickGap && (pick < 0 || gap < pickGap))
                        {
                            pick = c;
                            pickT = t;
                            pickGap = gap;
                        }
                    }
                    // A pick whose projection equals an existing key ends growth for this row.
                    if (pick >= 0 && !row.ContainsKey(pickT))
                    {
                        row[pickT] = pick;
                        free.Remove(pick);
                        grown = true;
                    }
                }

                if (row.Count >= minCount)
                {
                    rows.Add(row.Values.Select(k => pts[k].Index).ToList());
                }
                else
                {
                    // Too short: members go back to free except the seed i, which is never tried
                    // again as a seed.
                    foreach (int k in row.Values)
                        if (k != i) free.Add(k);
                }
            }
        }
        return rows;
    }
}
