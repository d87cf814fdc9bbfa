namespace Elrotia.Domain.Plan;

/// <summary>a polyline of a laying-type wire in plan coordinates</summary>
public sealed record LayingLine(long Handle, IReadOnlyList<P2> Points);

/// <summary>a covered stretch of ONE laying-type wire — from/to are distances in metres along that wire (0 ..= its own length)</summary>
public sealed record LayingPiece(long Handle, double FromM, double ToM);

/// <summary>
/// the laying job between two chosen points: one wire, or a chain of wires through the closest-by meeting points.
/// <b>Pieces</b> are covered stretches (per wire, increasing distance); <b>Points</b> is the joined walking route from
/// <i>a</i> to <i>b</i>; <b>LengthM</b> the route's length.
/// </summary>
public sealed record LayingSection(IReadOnlyList<LayingPiece> Pieces, IReadOnlyList<P2> Points, double LengthM);

/// <summary>
/// Finding the laying section under the mouse: the wire closest to the point and where on it the closest foot point is,
/// so the section marked when measuring cable is "from here to where I point".
/// </summary>
public static class LayingPath
{
    /// <summary>the wire under the point — the wire, the distance <b>along</b> it to the closest foot point, the foot point, and the distance of the point from the wire</summary>
    public static (LayingLine Line, double AlongM, P2 Foot, double DistM)? Nearest(IEnumerable<LayingLine> lines, P2 p)
    {
        (LayingLine Line, double AlongM, P2 Foot, double DistM)? best = null;
        foreach (var l in lines)
        {
            double run = 0;
            for (int i = 1; i < l.Points.Count; i++)
            {
                var a = l.Points[i - 1]; var b = l.Points[i];
                var f = FootOn(p, a, b); var d = f.DistanceTo(p);
                if (best is null || d < best.Value.DistM) best = (l, run + a.DistanceTo(f), f, d);
                run += a.DistanceTo(b);
            }
        }
        return best;
    }

    /// <summary>the point on a wire at a distance along it (clamped)</summary>
    public static P2 PointAt(LayingLine l, double alongM)
    {
        double run = 0;
        for (int i = 1; i < l.Points.Count; i++)
        {
            double seg = l.Points[i - 1].DistanceTo(l.Points[i]);
            if (alongM <= run + seg || i == l.Points.Count - 1)
            {
                double u = seg < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (alongM - run) / seg));
                return new P2(l.Points[i - 1].X + (l.Points[i].X - l.Points[i - 1].X) * u,
                              l.Points[i - 1].Y + (l.Points[i].Y - l.Points[i - 1].Y) * u);
            }
            run += seg;
        }
        return l.Points[^1];
    }

    public static double Length(LayingLine l)
    {
        double r = 0;
        for (int i = 1; i < l.Points.Count; i++) r += l.Points[i - 1].DistanceTo(l.Points[i]);
        return r;
    }

    /// <summary>The section between two points: meeting points — the joins of the wires — are the nodes of the walking graph,
    /// and the shortest walk from <i>a</i> to <i>b</i> is the section (same wire → just between the two points on it).</summary>
    public static LayingSection? Find(IReadOnlyList<LayingLine> lines, P2 a, P2 b, double snapM, double reachM)
    {
        var na = Nearest(lines, a); var nb = Nearest(lines, b);
        if (na is null || nb is null || na.Value.DistM > reachM || nb.Value.DistM > reachM) return null;
        var nodes = new List<P2>();
        int NodeAt(P2 p)
        { for (int i = 0; i < nodes.Count; i++) if (nodes[i].DistanceTo(p) <= snapM) return i; nodes.Add(p); return nodes.Count - 1; }
        var edges = new List<(int A, int B, double LenM, long Handle, double From, double To)>();
        int start = -1, finish = -1;
        foreach (var l in lines)
        {
            if (l.Points.Count < 2) continue;
            double len = Length(l);
            var breaks = new List<double> { 0 };
            double run = 0;
            for (int i = 1; i < l.Points.Count; i++) { run += l.Points[i - 1].DistanceTo(l.Points[i]); breaks.Add(run); }
            foreach (var o in lines)
            {
                if (ReferenceEquals(o, l)) continue;
                foreach (var pt in o.Points)
                {
                    var hit = Nearest(new[] { l }, pt);
                    if (hit is not null && hit.Value.DistM <= snapM) breaks.Add(hit.Value.AlongM);
                }
            }
            if (ReferenceEquals(na.Value.Line, l)) breaks.Add(na.Value.AlongM);
            if (ReferenceEquals(nb.Value.Line, l)) breaks.Add(nb.Value.AlongM);
            breaks.Sort();
            var bs = new List<double>();
            foreach (double v in breaks) if (bs.Count == 0 || v - bs[^1] > 1e-6) bs.Add(Math.Min(v, len));
            for (int i = 1; i < bs.Count; i++)
            {
                int u = NodeAt(PointAt(l, bs[i - 1])); int v = NodeAt(PointAt(l, bs[i]));
                if (u == v) continue;
                edges.Add((u, v, bs[i] - bs[i - 1], l.Handle, bs[i - 1], bs[i]));
            }
            if (ReferenceEquals(na.Value.Line, l)) start = NodeAt(na.Value.Foot);
            if (ReferenceEquals(nb.Value.Line, l)) finish = NodeAt(nb.Value.Foot);
        }
        if (start < 0 || finish < 0 || start == finish) return null;
        int n = nodes.Count;
        var dist = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
        var via = Enumerable.Repeat(-1, n).ToArray();
        var done = new bool[n];
        dist[start] = 0;
        for (int round = 0; round < n; round++)
        {
            int u = -1;
            for (int i = 0; i < n; i++) if (!done[i] && (u < 0 || dist[i] < dist[u])) u = i;
            if (u < 0 || double.IsInfinity(dist[u]) || u == finish) break;
            done[u] = true;
            for (int i = 0; i < edges.Count; i++)
            {
                var (x, y, len, _, _, _) = edges[i];
                int other = x == u ? y : y == u ? x : -1;
                if (other < 0) continue;
                if (dist[u] + len < dist[other]) { dist[other] = dist[u] + len; via[other] = i; }
            }
        }
        if (double.IsInfinity(dist[finish])) return null;
        // the walk back from finish to start, turned forward; pieces merged per wire
        var walk = new List<(int EdgeIndex, int From, int To)>();
        for (int cur = finish; cur != start;)
        {
            var (x, y, _, _, _, _) = edges[via[cur]];
            int prev = x == cur ? y : x;
            walk.Add((via[cur], prev, cur));
            cur = prev;
        }
        walk.Reverse();
        var pieces = new List<LayingPiece>();
        var outPts = new List<P2> { nodes[start] };
        foreach (var (edgeIndex, _, intoNode) in walk)
        {
            var (_, _, len, handle, from, to) = edges[edgeIndex];
            if (pieces.Count > 0 && pieces[^1] is { Handle: var h } prev && h == handle
                && (Math.Abs(prev.ToM - from) < 1e-6 || Math.Abs(prev.FromM - to) < 1e-6))
                pieces[^1] = new LayingPiece(handle, Math.Min(prev.FromM, from), Math.Max(prev.ToM, to));
            else pieces.Add(new LayingPiece(handle, from, to));
            outPts.Add(nodes[intoNode]);
        }
        return new LayingSection(pieces, outPts, dist[finish]);
    }

    static P2 FootOn(P2 p, P2 a, P2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        if (l2 < 1e-18) return a;
        double u = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
        return new P2(a.X + dx * u, a.Y + dy * u);
    }
}
