/*
 * Finds the closed outline of the room around a seed point from wall segments. Find keeps segments
 * near the seed and merges collinear runs. It then adds RoomTrace door closers, any manual
 * segments and Heal's bridges. PlanarGraph splits the whole set at crossings into a node/edge
 * graph, and TraceFrom casts a ray from the seed and walks faces until one encloses it. A result
 * whose area exceeds MaxArea or whose vertices approach the search radius is still returned, but
 * flagged as leaked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrotia.Domain.Plan;

/// <summary>Hledání obrysu místnosti kolem zadaného bodu z úseček stěn.</summary>
public static class RoomFinder
{
    /// <summary>Obrys místnosti, ve které leží bod <paramref name="seed"/>.</summary>
    public static RoomFindResult Find(
        IReadOnlyList<(P2, P2)> segments, P2 seed, RoomFindOptions o,
        IReadOnlyList<(P2, P2)>? manual = null)
    {
        // Drops degenerate segments shorter than Tol and any segment whose nearest point is
        // farther than Radius from the seed, so distant walls never enter the graph.
        var near = new List<(P2, P2)>();
        foreach (var s in segments)
            if (s.Item1.DistanceTo(s.Item2) >= o.Tol
                && PointSegDist(seed, s.Item1, s.Item2) <= o.Radius)
                near.Add(s);
        // Merging first means the later passes see one segment per straight run instead of its
        // fragments.
        near = MergeCollinear(near, o.Tol);
        var auto = RoomTrace.DoorClosers(near, o.DoorMin, o.DoorMax, o.WallMin, o.WallMax, o.Tol);
        // Closers and manual segments are appended after merging, so they are never fused with
        // walls, but Heal does see them alongside the walls.
        var segs = new List<(P2, P2)>(near);
        segs.AddRange(auto);
        if (manual != null) segs.AddRange(manual);
        var healed = Heal(segs, o);
        segs.AddRange(healed);
        // Null when no ray hit leads to a positive-area cycle that contains the seed.
        var poly = PlanarGraph.Build(segs, o.Tol).TraceFrom(seed);
        if (poly == null)
            return new RoomFindResult(null, auto, healed, false, AppCopy.Room.NotClosed());
        // Example: with Radius 25, a vertex 24 units from the seed exceeds 0.95·25 = 23.75, so the
        // contour is returned flagged as leaked with a problem text.
        bool biggerThanRadius = Math.Abs(SignedArea(poly)) > o.MaxArea
            || poly.Any(p => p.DistanceTo(seed) > 0.95 * o.Radius);
        return new RoomFindResult(poly, auto, healed, biggerThanRadius,
            biggerThanRadius ? AppCopy.Room.LargerThanRadius() : null);
    }

    /// <summary>Uzavře mezery u volných konců stěn — prodloužením ke stěně, nebo spojením dvou volných konců.</summary>
    public static List<(P2, P2)> Heal(
        IReadOnlyList<(P2, P2)> segs, RoomFindOptions o)
    {
        // The index is built with the larger of 2·HealGap and 10·Tol; for Meters(1) that is
        // max(0.5, 0.05) = 0.5.
        var idx = new WallIndex(segs, Math.Max(o.HealGap * 2, o.Tol * 10));
        var healed = new List<(P2, P2)>();
        var dangling = new List<(P2 At, P2 Dir, int Wall)>();
        for (int i = 0; i < idx.Count; i++)
        {
            var (a, b) = idx[i];
            // Walls shorter than HealMinLen never contribute dangling ends, so short stubs are not
            // extended.
            if (a.DistanceTo(b) < o.HealMinLen) continue;
            // Each endpoint is tested separately and recorded with the direction Unit(far, tip)
            // and its wall index.
            foreach (var (tip, far) in new[] { (a, b), (b, a) })
                if (RoomTrace.AtFreeEnd(idx, tip, i, o.Tol))
                    dangling.Add((tip, RoomTrace.Unit(far, tip), i));
        }
        var healedTo = new HashSet<int>();
        // First pass: cast each dangling end along its direction and keep the nearest hit on
        // another wall. Requiring d2 > Tol rejects hits at the tip itself and anything behind it.
        // Example: with HealGap 0.25 and hits at 0.1 and 0.2, a 0.1 bridge is added.
        for (int i = 0; i < dangling.Count; i++)
        {
            var (at, dir, wall) = dangling[i];
            double best = double.MaxValue;
            foreach (var (j, _) in idx.Near(at, o.HealGap))
            {
                if (j == wall) continue;
                var (a, b) = idx[j];
                var h = SegIsect(at, dir, a, b);
                if (h is double d2 && d2 > o.Tol && d2 <= o.HealGap && d2 < best) best = d2;
            }
            if (best < double.MaxValue)
            {
                healed.Add((at, new P2(at.X + dir.X * best, at.Y + dir.Y * best)));
                healedTo.Add(i);
            }
        }
        // Second pass: each end not yet healed is joined to the nearest other unhealed end on a
        // different wall within HealGap. Pairing is greedy in list order, and both ends are marked
        // so neither is reused.
        for (int i = 0; i < dangling.Count; i++)
        {
            if (healedTo.Contains(i)) continue;
            int bj = -1;
            double bestGap = double.MaxValue;
            for (int j = 0; j < dangling.Count; j++)
            {
                if (j == i || healedTo.Contains(j) || dangling[j].Wall == dangling[i].Wall) continue;
                double g = dangling[i].At.DistanceTo(dangling[j].At);
                if (g > o.Tol && g <= o.HealGap && g < bestGap) { bestGap = g; bj = j; }
            }
            if (bj >= 0)
            {
                healed.Add((dangling[i].At, dangling[bj].At));
                healedTo.Add(i); healedTo.Add(bj);
            }
        }
        return healed;
    }

    /// <summary>Průsečík ray-segment; rovnoběžný/mimo dosah → null.</summary>
    static double? SegIsect(P2 origin, P2 dir, P2 a, P2 b)
    {
        // Solves origin + t·dir = a + u·(b−a) with 2D cross products. The 1e-9 slack on u keeps
        // hits exactly at segment ends. t is unbounded and may be negative, so callers filter it.
        // Parallel and collinear pairs return null.
        double ex = b.X - a.X, ey = b.Y - a.Y;
        double denom = dir.X * ey - dir.Y * ex;
        if (Math.Abs(denom) < 1e-12) return null;
        double pax = a.X - origin.X, pay = a.Y - origin.Y;
        double t = (pax * ey - pay * ex) / denom;
        double u = (pax * dir.Y - pay * dir.X) / denom;
        if (u < -1e-9 || u > 1 + 1e-9) return null;
        return t;
    }

    /// <summary>Kolineární navazující segmenty slije do jednoho.</summary>
    public static List<(P2, P2)> MergeCollinear(List<(P2, P2)> segs, double tol)
    {
        var idx = new WallIndex(segs, Math.Max(tol * 200, 1e-9));
        int n = idx.Count;
        // Union-find over segment indices; the local Find compresses paths by halving.
        var parent = Enumerable.Range(0, n).ToArray();
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < n; i++)
        {
            var (a1, a2) = idx[i];
            var da = RoomTrace.Unit(a1, a2);
            foreach (var p in new[] { a1, a2 })
                foreach (var (j, d) in idx.Near(p, tol))
                {
                    // j <= i skips pairs already handled from the other side.
                    if (j <= i || d > tol) continue;
                    var (b1, b2) = idx[j];
                    var db = RoomTrace.Unit(b1, b2);
                    // The cross product of the unit directions is the sine of the angle between
                    // them, so opposite-facing segments count as parallel too.
                    if (Math.Abs(da.X * db.Y - da.Y * db.X) > 0.0087) continue; // ~0.5°
                    // kolmá vzdálenost koncových bodů B od osy A
                    double perp1 = Math.Abs((b1.X - a1.X) * da.Y - (b1.Y - a1.Y) * da.X);
                    double perp2 = Math.Abs((b2.X - a1.X) * da.Y - (b2.Y - a1.Y) * da.X);
                    // Both endpoints of B must lie within tol of A's line, not just be parallel to
                    // it.
                    if (perp1 > tol || perp2 > tol) continue;
                    // v bodě styku navazuje jiná, nekolineární stěna — neslévat
                    bool blocked = false;
                    // Example: at a T-junction the perpendicular wall blocks the merge, so the
                    // junction point survives as a graph node.
                    foreach (var (k, kd) in idx.Near(p, tol))
                    {
                        if (k == i || k == j || kd > tol) continue;
                        var (c1, c2) = idx[k];
                        var dc = RoomTrace.Unit(c1, c2);
                        if (Math.Abs(da.X * dc.Y - da.Y * dc.X) > 0.0087) { blocked = true; break; }
                    }
                    if (blocked) continue;
                    parent[Find(i)] = Find(j);
                }
        }
        // Groups the segments by their union-find root.
        var groups = new Dictionary<int, List<int>>();
        for (int i = 0; i < n; i++)
        {
            int r = Find(i);
            if (!groups.TryGetValue(r, out var g)) groups[r] = g = new();
            g.Add(i);
        }
        var outSegs = new List<(P2, P2)>(groups.Count);
        foreach (var g in groups.Values)
        {
            if (g.Count == 1) { outSegs.Add(idx[g[0]]); continue; }
            // The longest member defines the axis, and every endpoint of the group is projected
            // onto it. Example: (0,0)-(4,0) and (4,0)-(6,0.001) project to t = 0..6, giving
            // (0,0)-(6,0). Off-axis endpoints are snapped onto the axis.
            int longest = g.OrderByDescending(i => idx[i].Item1.DistanceTo(idx[i].Item2)).First();
            var (a1, a2) = idx[longest];
            var da = RoomTrace.Unit(a1, a2);
            double tMin = double.MaxValue, tMax = double.MinValue;
            foreach (int i in g)
            {
                var (b1, b2) = idx[i];
                foreach (var p in new[] { b1, b2 })
                {
                    double t = (p.X - a1.X) * da.X + (p.Y - a1.Y) * da.Y;
                    if (t < tMin) tMin = t;
                    if (t > tMax) tMax = t;
                }
            }
            outSegs.Add((new P2(a1.X + da.X * tMin, a1.Y + da.Y * tMin),
                         new P2(a1.X + da.X * tMax, a1.Y + da.Y * tMax)));
        }
        return outSegs;
    }

    /// <summary>
    /// Counts a vertex as a corner when its two neighbours nearly coincide (a spike) or when it
    /// lies farther than tol from the chord joining them. Example: a square with an extra midpoint
    /// on one edge gives 4. Lists of fewer than three points return their count.
    /// </summary>
    public static int Corners(IReadOnlyList<P2> poly, double tol)
    {
        int n = poly.Count, c = 0;
        if (n < 3) return n;
        for (int i = 0; i < n; i++)
        {
            var pr = poly[(i + n - 1) % n];
            var cu = poly[i];
            var nx = poly[(i + 1) % n];
            if (pr.DistanceTo(nx) < tol
                || PointSegDist(cu, pr, nx) > tol) c++;
        }
        return c;
    }

    /// <summary>
    /// True only when a floor area is known, the contour covers more than 60% of it, and the
    /// contour has more than 6 corners. Example: floor 100, area 70 and 8 corners gives true.
    /// </summary>
    public static bool SuspiciouslyLarge(IReadOnlyList<P2> contour,
                                         double area, double floorArea, double tol)
        => floorArea > 0 && area > 0.6 * floorArea && Corners(contour, tol) > 6;

    /// <summary>
    /// Shoelace formula: positive for counter-clockwise order with Y pointing up. TraceFrom accepts
    /// only positive cycles.
    /// </summary>
    public static double SignedArea(IReadOnlyList<P2> poly)
    {
        double s = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return s / 2;
    }

    /// <summary>
    /// Even-odd crossing test with a ray toward +X. The strict Y comparisons count a vertex lying
    /// on the ray once. Points exactly on the boundary may land on either side.
    /// </summary>
    public static bool Inside(IReadOnlyList<P2> poly, P2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Distance from p to the point MounterMode.Project returns for segment a–b.
    /// </summary>
    static double PointSegDist(P2 p, P2 a, P2 b)
        => MounterMode.Project(p, a, b).DistanceTo(p);

    /// <summary>Rovinný graf ze stěn rozdělených v průsečících; obchází stěnu kolem bodu.</summary>
    private sealed class PlanarGraph
    {
        /// <summary>
        /// _hash buckets node ids by floor(coordinate / tol); _edges holds each undirected edge
        /// once as (smaller, larger).
        /// </summary>
        private readonly double _tol;
        private readonly List<P2> _nodes = new();
        private readonly Dictionary<(long, long), List<int>> _hash = new();
        private readonly List<List<int>> _adj = new();
        private readonly HashSet<(int, int)> _edges = new();

        private PlanarGraph(double tol)
        {
            _tol = tol;
        }

        /// <summary>
        /// Because the cells are tol wide, any node within tol lies in the 3×3 neighbourhood. The
        /// first match is returned rather than the closest, and a new node is created only when
        /// none matches.
        /// </summary>
        private int Node(P2 p)
        {
            long cx = (long)Math.Floor(p.X / _tol);
            long cy = (long)Math.Floor(p.Y / _tol);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (_hash.TryGetValue((cx + dx, cy + dy), out var bucket))
                        foreach (int k in bucket)
                            if (_nodes[k].DistanceTo(p) <= _tol) return k;
            int id = _nodes.Count;
            _nodes.Add(p);
            _adj.Add(new List<int>());
            if (!_hash.TryGetValue((cx, cy), out var cell))
                _hash[(cx, cy)] = cell = new List<int>();
            cell.Add(id);
            return id;
        }

        private void AddEdge(int a, int b)
        {
            // Self-loops and duplicate edges are ignored, so the adjacency lists stay free of
            // repeats.
            if (a == b || !_edges.Add(a < b ? (a, b) : (b, a))) return;
            _adj[a].Add(b);
            _adj[b].Add(a);
        }

        public static PlanarGraph Build(List<(P2, P2)> segs, double tol)
        {
            var graph = new PlanarGraph(tol);
            // Every segment starts with cut parameters 0 and 1, its own endpoints.
            var cuts = segs.Select(_ => new List<double> { 0, 1 }).ToList();
            // Grid cell size is the larger of 100·tol and a 64th of the drawing's extent. Example:
            // tol 0.005 with a 100-unit extent gives max(0.5, 1.5625) = 1.5625.
            double cell = Math.Max(tol * 100, Extent(segs) / 64);
            var grid = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < segs.Count; i++)
            {
                var (a, b) = segs[i];
                int x0 = (int)Math.Floor(Math.Min(a.X, b.X) / cell);
                int x1 = (int)Math.Floor(Math.Max(a.X, b.X) / cell);
                int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / cell);
                int y1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / cell);
                // A segment spanning more than 20000 cells is left out of the grid. No pair
                // involving it is ever tested, so it becomes a single edge between its endpoints.
                if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 20000) continue;
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        if (!grid.TryGetValue((x, y), out var list))
                            grid[(x, y)] = list = new List<int>();
                        list.Add(i);
                    }
            }
            // Segments sharing several cells would otherwise be tested once per shared cell.
            var tested = new HashSet<(int, int)>();
            foreach (var bucket in grid.Values)
                for (int u = 0; u < bucket.Count; u++)
                    for (int v = u + 1; v < bucket.Count; v++)
                    {
                        int si = bucket[u], sj = bucket[v];
                        if (tested.Add(si < sj ? (si, sj) : (sj, si)))
                            Intersect(segs[si], segs[sj], tol, cuts[si], cuts[sj]);
                    }
            for (int i = 0; i < segs.Count; i++)
            {
                var (a, b) = segs[i];
                // Distinct removes only exact duplicates; nearly equal cut points are merged
                // afterwards by Node's snapping.
                var ts = cuts[i].Distinct().OrderBy(t => t).ToList();
                int prev = graph.Node(a);
                for (int k = 1; k < ts.Count; k++)
                {
                    // Each cut point goes through Node, so points from different segments within
                    // tol become one node, which joins the segments into a connected graph.
                    var p = new P2(a.X + (b.X - a.X) * ts[k], a.Y + (b.Y - a.Y) * ts[k]);
                    int cur = graph.Node(p);
                    graph.AddEdge(prev, cur);
                    prev = cur;
                }
            }
            return graph;
        }

        private static double Extent(List<(P2, P2)> segs)
        {
            // An empty list returns 1 so the cell size stays positive.
            if (segs.Count == 0) return 1;
            double minX = segs.Min(s => Math.Min(s.Item1.X, s.Item2.X));
            double maxX = segs.Max(s => Math.Max(s.Item1.X, s.Item2.X));
            double minY = segs.Min(s => Math.Min(s.Item1.Y, s.Item2.Y));
            double maxY = segs.Max(s => Math.Max(s.Item1.Y, s.Item2.Y));
            return Math.Max(maxX - minX, maxY - minY);
        }

        /// <summary>Přidá parametry bodů styku obou segmentů (průsečík, nebo konec blízko druhého segmentu).</summary>
        private static void Intersect((P2, P2) s1, (P2, P2) s2, double tol,
                                      List<double> cuts1, List<double> cuts2)
        {
            var (a1, a2) = s1;
            var (b1, b2) = s2;
            double dx1 = a2.X - a1.X, dy1 = a2.Y - a1.Y;
            double dx2 = b2.X - b1.X, dy2 = b2.Y - b1.Y;
            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
            double denom = dx1 * dy2 - dy1 * dx2;
            // The denominator is compared relative to both lengths, so the parallel test does not
            // depend on scale.
            if (Math.Abs(denom) > 1e-12 * len1 * len2)
            {
                double px = b1.X - a1.X, py = b1.Y - a1.Y;
                double t = (px * dy2 - py * dx2) / denom;
                double u = (px * dy1 - py * dx1) / denom;
                // Slack of tol/len in parameter space equals tol in length, and the accepted
                // parameter is clamped into [0, 1]. A proper crossing returns before the endpoint
                // fallback runs.
                double slack1 = tol / len1, slack2 = tol / len2;
                if (t >= -slack1 && t <= 1 + slack1 && u >= -slack2 && u <= 1 + slack2)
                {
                    cuts1.Add(Math.Max(0, Math.Min(1, t)));
                    cuts2.Add(Math.Max(0, Math.Min(1, u)));
                    return;
                }
            }
            // Fallback for parallel or just-missing pairs: an endpoint lying within tol of the
            // other segment cuts that segment at its projection. This covers collinear overlaps
            // and walls that stop just short of another.
            foreach (var (pt, seg, cuts, len) in new[]
                     {
                         (b1, s1, cuts1, len1), (b2, s1, cuts1, len1),
                         (a1, s2, cuts2, len2), (a2, s2, cuts2, len2)
                     })
            {
                var proj = MounterMode.Project(pt, seg.Item1, seg.Item2);
                if (proj.DistanceTo(pt) > tol) continue;
                double t = ((proj.X - seg.Item1.X) * (seg.Item2.X - seg.Item1.X)
                          + (proj.Y - seg.Item1.Y) * (seg.Item2.Y - seg.Item1.Y)) / (len * len);
                cuts.Add(Math.Max(0, Math.Min(1, t)));
            }
        }

        /// <summary>Paprskem ze <paramref name="seed"/> najde nejbližší hrany a obejde stěnu, která bod obklopuje.</summary>
        public List<P2>? TraceFrom(P2 seed)
        {
            // The slight tilt keeps the ray off exact horizontal, so it does not run along
            // horizontal walls.
            double angle = 0.0123;
            var dir = new P2(Math.Cos(angle), Math.Sin(angle));
            var hits = new List<(double T, int A, int B)>();
            foreach (var (ia, ib) in _edges)
            {
                var t = SegIsect(seed, dir, _nodes[ia], _nodes[ib]);
                // Only hits in front of the seed count.
                if (t is double d && d > 0) hits.Add((d, ia, ib));
            }
            hits.Sort((x, y) => x.T.CompareTo(y.T));
            // The nearest 200 hits are tried in order, and the first face that has positive area
            // and contains the seed wins.
            foreach (var (_, ia, ib) in hits.Take(200))
            {
                var pa = _nodes[ia];
                var pb = _nodes[ib];
                // Orients the start edge so the seed lies to its left. Combined with Walk's
                // left-turn rule, this traces the face on the seed's side.
                bool seedLeft = (pb.X - pa.X) * (seed.Y - pa.Y) - (pb.Y - pa.Y) * (seed.X - pa.X) > 0;
                var (from, to) = seedLeft ? (ia, ib) : (ib, ia);
                var cycle = Walk(from, to);
                if (cycle == null) continue;
                var poly = Simplify(cycle.Select(k => _nodes[k]).ToList());
                if (poly.Count >= 3 && SignedArea(poly) > 0 && Inside(poly, seed))
                    return poly;
            }
            return null;
        }

        /// <summary>Obchod stěny: v každém uzlu nejostřejší zatočení; null, když se cyklus neuzavře.</summary>
        private List<int>? Walk(int start, int next)
        {
            var path = new List<int> { start };
            int prev = start;
            int cur = next;
            // The step cap ends walks that never return to the starting directed edge.
            for (int limit = 4 * _edges.Count + 10, step = 0; step < limit; step++)
            {
                path.Add(cur);
                var c = _nodes[cur];
                var pv = _nodes[prev];
                double back = Math.Atan2(pv.Y - c.Y, pv.X - c.X);
                int best = -1;
                double bestTurn = double.MaxValue;
                foreach (int nb in _adj[cur])
                {
                    double ang = Math.Atan2(_nodes[nb].Y - c.Y, _nodes[nb].X - c.X);
                    // The turn is the clockwise angle from the back direction, normalised to (0,
                    // 2π], so the smallest turn is the sharpest left turn. Example: arriving from
                    // (−1,0) at (0,0), the neighbour (0,1) turns π/2 and (0,−1) turns 3π/2, so the
                    // walk goes up.
                    double turn = back - ang;
                    while (turn <= 1e-12) turn += 2 * Math.PI;
                    while (turn > 2 * Math.PI) turn -= 2 * Math.PI;
                    // Reversing along the arrival edge is the last resort, used only at dead ends.
                    if (nb == prev) turn = 2 * Math.PI;
                    if (turn < bestTurn) { bestTurn = turn; best = nb; }
                }
                if (best < 0) return null;
                prev = cur;
                cur = best;
                // The face closes when the starting directed edge repeats. The path then ends with
                // start again, so that duplicate is dropped.
                if (prev == start && cur == next)
                {
                    path.RemoveAt(path.Count - 1);
                    return path;
                }
            }
            return null;
        }

        /// <summary>Odstraní zdvojené body, přímé vrcholy a zpáteční hroty.</summary>
        private static List<P2> Simplify(List<P2> pts)
        {
            // Modifies the list in place, first dropping a closing point that duplicates the
            // first.
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12)
                pts.RemoveAt(pts.Count - 1);
            bool changed = true;
            while (changed && pts.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
                {
                    var prev = pts[(i - 1 + pts.Count) % pts.Count];
                    var cur = pts[i];
                    var next = pts[(i + 1) % pts.Count];
                    double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                    double len1 = prev.DistanceTo(cur);
                    double len2 = cur.DistanceTo(next);
                    // A spike is a vertex whose neighbours coincide, as when the walk goes out
                    // along a wall stub and back. A straight vertex is collinear and continues
                    // forward.
                    bool spike = prev.DistanceTo(next) < 1e-9;
                    bool straight = len1 > 0 && len2 > 0
                        && Math.Abs(cross) < 1e-9 * len1 * len2
                        && (cur.X - prev.X) * (next.X - cur.X) + (cur.Y - prev.Y) * (next.Y - cur.Y) > 0;
                    if (spike)
                    {
                        pts.RemoveAt(i);
                        // After removing cur, the old next sits at index i modulo the count, so
                        // the stub's tip and the return point both go, keeping prev.
                        if (pts.Count >= 3) pts.RemoveAt(i % pts.Count);
                        changed = true;
                        // Every removal restarts the scan, because neighbours change and new
                        // spikes or straight runs can appear.
                        break;
                    }
                    if (straight || len1 < 1e-12)
                    {
                        pts.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            return pts;
        }
    }
}
