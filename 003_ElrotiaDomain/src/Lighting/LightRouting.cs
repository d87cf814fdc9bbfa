namespace Elrotia.Domain.Lighting;

/// <summary>
/// Group lines of a room's lighting in room-frame metres: a lead from the group's switch to the trunk,
/// the trunk along the rows (through the row it lies on, or at a pinned coordinate) split at the lead,
/// and one branch per other row leaving the trunk opposite the row's nearest luminaire and running along it.
/// </summary>
public static class LightRouting
{
    /// <summary>Lines[0] is the lead; lines below <see cref="TrunkLines"/> are the trunk, the rest are branches.</summary>
    public sealed record Chain(int Group, IReadOnlyList<IReadOnlyList<(double, double)>> Lines, int TrunkLines, bool? TrunkAlongX, bool? Pinned, int Luminaires);

    /// <param name="clear">A luminaire within this distance of the trunk lies on it.</param>
    /// <param name="wallOffset">Least distance of the trunk from the walls.</param>
    public static List<Chain> Chains(IReadOnlyList<(double X, double Y, int Group)> lums, IReadOnlyDictionary<int, (double X, double Y)> start,
        bool alongX, IReadOnlyList<(double X, double Y)> outline, double clear, IReadOnlyDictionary<int, (bool AlongX, double At)> pins, double wallOffset)
    {
        var res = new List<Chain>();
        double maxX = outline.Count > 0 ? outline.Max(p => p.X) : 0, maxY = outline.Count > 0 ? outline.Max(p => p.Y) : 0;
        foreach (var grp in lums.GroupBy(l => l.Group).OrderBy(g => g.Key))
        {
            if (!start.TryGetValue(grp.Key, out var s)) continue;
            bool pinned = pins.TryGetValue(grp.Key, out var pin);
            bool ax = pinned ? pin.AlongX : alongX;
            double extent = ax ? maxY : maxX;
            // u runs along the trunk, v across it
            var pts = grp.Select(l => ax ? (U: l.X, V: l.Y) : (U: l.Y, V: l.X)).ToList();
            var (su, sv) = ax ? (s.X, s.Y) : (s.Y, s.X);
            var rows = new List<List<(double U, double V)>>();
            foreach (var p in pts.OrderBy(p => p.V))
                if (rows.Count > 0 && Math.Abs(p.V - rows[^1][0].V) < ControlGroups.RowToleranceM) rows[^1].Add(p); else rows.Add([p]);
            double t = pinned ? pin.At : rows.OrderBy(r => Math.Abs(r.Average(p => p.V) - sv)).First().Average(p => p.V);
            if (pinned && (t < 0 || t > extent)) { res.Add(new(grp.Key, [], 0, null, true, pts.Count)); continue; }
            t = extent > 2 * wallOffset ? Math.Clamp(t, wallOffset, extent - wallOffset) : t;
            var onTrunk = rows.Where(r => r.All(p => Math.Abs(p.V - t) <= clear)).SelectMany(r => r).ToList();
            var branches = rows.Where(r => !r.All(p => Math.Abs(p.V - t) <= clear)).ToList();
            var taps = branches.Select(r => r.OrderBy(p => Math.Abs(p.U - su)).First().U).ToList();
            var along = onTrunk.Select(p => p.U).Concat(taps).ToList();
            double lo = along.Min(), hi = along.Max(), entry = Math.Clamp(su, lo, hi);
            (double, double) P(double u, double v) => ax ? (u, v) : (v, u);
            var lines = new List<IReadOnlyList<(double, double)>>
            {
                Math.Abs(entry - su) < 1e-9 ? [P(su, sv), P(su, t)] : [P(su, sv), P(entry, sv), P(entry, t)],
            };
            if (hi - entry > 1e-9) lines.Add([P(entry, t), P(hi, t)]);
            if (entry - lo > 1e-9) lines.Add([P(entry, t), P(lo, t)]);
            int trunk = lines.Count;
            for (int i = 0; i < branches.Count; i++)
            {
                double v = branches[i].Average(p => p.V), bu = taps[i];
                double rlo = branches[i].Min(p => p.U), rhi = branches[i].Max(p => p.U);
                lines.Add(rhi - bu > 1e-9 ? [P(bu, t), P(bu, v), P(rhi, v)] : [P(bu, t), P(bu, v)]);
                if (bu - rlo > 1e-9) lines.Add([P(bu, v), P(rlo, v)]);
            }
            res.Add(new(grp.Key, lines, trunk, ax, pinned, pts.Count));
        }
        return res;
    }

    public static double Length(Chain c) => c.Lines.Sum(l => l.Zip(l.Skip(1), (a, b) => Math.Sqrt(Math.Pow(b.Item1 - a.Item1, 2) + Math.Pow(b.Item2 - a.Item2, 2))).Sum());

    /// <summary>Tees of the chains' lines (three or more line ends meet, or a line starts inside another) away from the known points: places for junction boxes.</summary>
    public static IEnumerable<(double X, double Y)> BranchNodes(IEnumerable<Chain> chains, IReadOnlyList<(double, double)> known)
    {
        const double tol = 0.05;
        bool Near((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < tol && Math.Abs(a.Item2 - b.Item2) < tol;
        var found = new List<(double X, double Y)>();
        foreach (var c in chains)
            foreach (var p in c.Lines.Skip(1).Select(l => l[0]))
            {
                int degree = 0;
                foreach (var l in c.Lines)
                {
                    if (Near(l[0], p) || Near(l[^1], p)) degree++;
                    else if (l.Zip(l.Skip(1)).Any(s => OnSegment(p, s.First, s.Second, tol))) degree += 2;
                }
                if (degree >= 3 && !known.Any(k => Near(k, p)) && !found.Any(f => Near(f, p))) found.Add(p);
            }
        return found;
    }

    static bool OnSegment((double X, double Y) p, (double X, double Y) a, (double X, double Y) b, double tol)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        double u = l2 < 1e-12 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
        return Math.Abs(a.X + u * dx - p.X) < tol && Math.Abs(a.Y + u * dy - p.Y) < tol;
    }
}
