/*
 * Routes circuit groups one at a time and supplies the plane geometry the routing uses. Build
 * routes one group through BuildGroup. It then checks each endpoint of another group: the endpoint
 * is recorded as foreign when one of this group's routes passes within EpSnapM of it and no route
 * of its own group does. BuildPanel routes every group once. It then rebuilds any group whose box
 * order uses a branch box that only other groups branch at, passing those boxes in as foreign.
 * When a symbol box is given, distances are measured to the box, and ties go to the distance to
 * the symbol's point.
 */
using System.Globalization;
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Plan;

public static partial class RouteGraph
{
    /// <summary>
    /// Distance from p to the nearest point of the axis-aligned box, and zero when p is inside it.
    /// Example: p=(5,1) and box (0,0)-(3,2) give dx=max(max(-5,0),2)=2 and dy=max(max(-1,0),-1)=0,
    /// so the result is 2.
    /// </summary>
    public static double DistToBox(P2 p, P2 min, P2 max)
    {
        double dx = Math.Max(Math.Max(min.X - p.X, 0), p.X - max.X),
               dy = Math.Max(Math.Max(min.Y - p.Y, 0), p.Y - max.Y);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Cached segment p→q for ProjectParam, which divides by len squared, so len must be the
    /// nonzero length of p→q.
    /// </summary>
    private struct SegmentFrame
    {
        public P2 p;
        public P2 q;
        public double len;
    }

    /// <summary>
    /// With no box this defers to Graph.Nearest. With a box it scans the usable edges (of one lane
    /// if one is given) and keeps the edge whose best point lies nearest the box. Within 1e-9 the
    /// tie goes to the smaller distance to the symbol point. The result is null when no edge
    /// qualifies.
    /// </summary>
    private static (int Edge, P2 At, double D)? NearestEdge(Graph g, P2 at, (P2 Min, P2 Max)? box, int? lane = null)
    {
        if (box == null) return g.Nearest(at, lane);
        (int Edge, P2 At, double D, double Solid)? best = null;
        for (int k = 0; k < g.Edges.Count; k++)
        {
            if (lane != null && g.EdgeLane(k) != lane) continue;
            if (!g.IsUsable(k)) continue;

            var (x, y, _) = g.Edges[k];
            var (q, d, s) = ClosestToSymbol(g.Nodes[x], g.Nodes[y], at, box);
            if (best == null || d < best.Value.D - 1e-9 || (Math.Abs(d - best.Value.D) <= 1e-9 && s < best.Value.Solid))
                best = (k, q, d, s);
        }

        if (best is not { } t) return null;
        return (t.Edge, t.At, t.D);
    }

    /// <summary>
    /// Solves a1+t(a2-a1) = b1+u(b2-b1) by Cramer's rule. Parallel or collinear segments return
    /// null, and so does a crossing with t or u outside [0,1]. Example: a=(0,0)-(2,0) and
    /// b=(1,-1)-(1,1) give d=4, t=2/4=0.5 and u=2/4=0.5, so the crossing is (1,0).
    /// </summary>
    private static P2? SegmentIntersection(P2 a1, P2 a2, P2 b1, P2 b2)
    {
        double d = (a2.X - a1.X) * (b2.Y - b1.Y) - (a2.Y - a1.Y) * (b2.X - b1.X);
        if (Math.Abs(d) < 1e-12) return null;
        double t = ((b1.X - a1.X) * (b2.Y - b1.Y) - (b1.Y - a1.Y) * (b2.X - b1.X)) / d;
        double u = ((b1.X - a1.X) * (a2.Y - a1.Y) - (b1.Y - a1.Y) * (a2.X - a1.X)) / d;
        if (!(t >= 0 && t <= 1 && u >= 0 && u <= 1)) return null;
        return new P2(a1.X + t * (a2.X - a1.X), a1.Y + t * (a2.Y - a1.Y));
    }

    /// <summary>
    /// The projection parameter is clamped to [0,1], so the result never leaves the segment, and a
    /// zero-length segment returns a. Example: p=(3,5), a=(0,0), b=(2,0) give u=6/4, clamped to 1,
    /// so the result is (2,0).
    /// </summary>
    private static P2 ProjectOnSegment(P2 p, P2 a, P2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, d = dx * dx + dy * dy;
        if (d < 1e-12) return a;
        var u = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d));
        return new P2(a.X + u * dx, a.Y + u * dy);
    }

    /// <summary>
    /// Returns the same clamped parameter as ProjectOnSegment, not the point, using the cached
    /// frame.
    /// </summary>
    private static double ProjectParam(P2 p, ref SegmentFrame f)
    {
        return Math.Max(0, Math.Min(1, ((p.X - f.p.X) * (f.q.X - f.p.X) + (p.Y - f.p.Y) * (f.q.Y - f.p.Y)) / (f.len * f.len)));
    }

    /// <summary>
    /// Culture used by FormatM.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(Strings.RuCulture);

    public static GroupRouteResult Build(int groupId, RoutePanel panel, IEnumerable<RoutePolyline> routes,
        IEnumerable<RouteEp> eps, RouteSettings s, IEnumerable<P2>? boxes = null,
        IEnumerable<(RouteEp Ep, int? GroupId)>? others = null,
        IReadOnlyCollection<int>? foreignBranchBoxes = null,
        IReadOnlyList<double?>? boxHeights = null)
    {
        // Materialized once because the routes are enumerated again for every other-group
        // endpoint.
        var rs = routes.ToList();
        var gr = BuildGroup(groupId, panel, rs, eps, s, boxes, foreignBranchBoxes, boxHeights);
        if (others == null) return gr;

        var ff = new List<(int Input, int GroupId, int? Foreign)>();
        foreach (var (ep, gid) in others)
        {
            // Skips endpoints of this group, and endpoints that no route of this group reaches
            // without also belonging to the endpoint's group.
            if (gid == groupId || !rs.Any(r => r.GroupIds.Contains(groupId)
                    && !(gid is { } other && r.GroupIds.Contains(other))
                    && NearEp(r, ep, s.EpSnapM)))
                continue;
            int id = gid ?? 0;
            // Keeps only endpoints that their own group's routes do not reach. An endpoint with a
            // null group can never be reached this way, so it is always foreign.
            if (!(gid != null && rs.Any(r => r.GroupIds.Contains(id) && NearEp(r, ep, s.EpSnapM))))
                ff.Add((ep.ReceiverId, ep.Instance, gid));
        }

        if (ff.Count == 0) return gr;
        return gr with { Foreign = ff };
    }

    private static bool NearEp(RoutePolyline route, RouteEp ep, double snap)
    {
        return DistanceToSymbol(route.Points, ep.At, ep.Box) <= snap;
    }

    /// <summary>
    /// Smallest distance over the polyline's segments. A line with fewer than two points returns
    /// double.MaxValue and so fails every snap test.
    /// </summary>
    public static double DistanceToSymbol(IReadOnlyList<P2> line, P2 at, (P2 Min, P2 Max)? box)
    {
        double d = double.MaxValue;
        for (int i = 1; i < line.Count; i++)
            d = Math.Min(d, ClosestToSymbol(line[i - 1], line[i], at, box).D);
        return d;
    }

    /// <summary>
    /// Without a box this is the plain projection, with zero as the third value. With a box, the
    /// candidates are the segment ends, the projection of the point, the projections of the four
    /// corners and any crossings with the box edges. D is the candidate's distance to the box, and
    /// the third value is its distance to the point. A segment that crosses the box therefore
    /// scores D=0 through the crossing.
    /// </summary>
    private static (P2 At, double D, double Solid) ClosestToSymbol(P2 a, P2 b, P2 at, (P2 Min, P2 Max)? box)
    {
        P2 proj = ProjectOnSegment(at, a, b);
        if (box is not { } bx) return (proj, proj.DistanceTo(at), 0d);

        var cand = new List<P2> { a, b, proj };
        // Corners in order around the box, so that ced[k] and ced[(k+1)%4] form each box edge.
        var ced = new[] { bx.Min, new P2(bx.Max.X, bx.Min.Y), bx.Max, new P2(bx.Min.X, bx.Max.Y) };
        for (int k = 0; k < 4; k++)
        {
            cand.Add(ProjectOnSegment(ced[k], a, b));
            if (SegmentIntersection(a, b, ced[k], ced[(k + 1) % 4]) is { } cross) cand.Add(cross);
        }

        var best = (At: proj, D: double.MaxValue, Solid: double.MaxValue);
        foreach (var t in cand)
        {
            double solid = DistToBox(t, bx.Min, bx.Max), euclid = t.DistanceTo(at);
            if (solid < best.D - 1e-9 || (Math.Abs(solid - best.D) <= 1e-9 && euclid < best.Solid))
                best = (t, solid, euclid);
        }

        return best;
    }

    public sealed record GroupInput(
        int GroupId, IReadOnlyList<RouteEp> Eps,
        IReadOnlyList<(RouteEp Ep, int? GroupId)>? Others);

    /// <summary>
    /// Two passes: every group is first built with no foreign boxes, then only conflicting groups
    /// are rebuilt.
    /// </summary>
    public static List<GroupRouteResult> BuildPanel(IReadOnlyList<GroupInput> groups,
        RoutePanel panel, IReadOnlyList<RoutePolyline> routes, RouteSettings s,
        IReadOnlyList<P2>? boxes, IReadOnlyList<double?>? boxHeights = null)
    {
        var all = groups.Select(g => RouteGraph.Build(g.GroupId, panel, routes, g.Eps, s,
            boxes, g.Others, null, boxHeights)).ToList();
        if (boxes == null || boxes.Count == 0) return all;

        var results = new List<GroupRouteResult>(all.Count);
        for (int i = 0; i < groups.Count; i++)
        {
            // Example: group 0 branches at {3} and group 1 at {3,5}. Group 0's foreign set is
            // {3,5} minus {3}, which is {5}, so group 0 is rebuilt only if its box order contains
            // box 5.
            var foreign = new HashSet<int>(all.Where((_, j) => j != i).SelectMany(g => g.BranchBoxes));
            foreign.ExceptWith(all[i].BranchBoxes);
            bool dirty = all[i].BoxOrder.Any(b => foreign.Contains(b.Id));
            results.Add(dirty ? Build(groups[i].GroupId, panel, routes, groups[i].Eps, s, boxes,
                groups[i].Others, foreign, boxHeights) : all[i]);
        }

        return results;
    }

    /// <summary>
    /// AddEdge rejects a==b, so each edge adds exactly one to each of its two end nodes.
    /// </summary>
    private static int[] Degrees(Graph graph)
    {
        int[] deg = new int[graph.Nodes.Count];
        foreach (var e in graph.Edges)
        {
            deg[e.A]++;
            deg[e.B]++;
        }
        return deg;
    }

    /// <summary>
    /// Result with no segments and zero lengths that lists every endpoint by receiver and instance,
    /// together with the reason.
    /// </summary>
    private static GroupRouteResult Unrouted(int groupId, List<RouteEp> eps, string reason)
    {
        return new GroupRouteResult(
            groupId, Array.Empty<LineSegment>(), 0,
            null, 0, Array.Empty<P2>(), 0, 0, false,
            eps.Select(z => (z.ReceiverId, z.Instance)).ToList(),
            0, reason);
    }

    /// <summary>
    /// Formats with Strings.OneDecimal under the Ru culture.
    /// </summary>
    private static string FormatM(double value)
    {
        return value.ToString(Strings.OneDecimal, Ru);
    }
}
