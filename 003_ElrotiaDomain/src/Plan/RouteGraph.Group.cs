/*
 * Routes one group: the group's own routes become a graph (tray-covered pieces at the tray's level,
 * level changes as vertical edges, route ends joined to routes they touch), the panel, the boxes and
 * the endpoints are attached, a shortest-path tree is grown from the panel and walked into cable
 * segments. Lmax is the longest panel-to-endpoint chain.
 */
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Plan;

public static partial class RouteGraph
{
    /// <summary>
    /// Returns an Unrouted result when the group has no usable route of its own or no edge near the
    /// panel. Otherwise it returns segments, the longest chain Lmax, unreached endpoints and box
    /// and tray data.
    /// </summary>
    private static GroupRouteResult BuildGroup(int groupId, RoutePanel panel, List<RoutePolyline> rs, IEnumerable<RouteEp> eps,
        RouteSettings s, IEnumerable<P2>? boxes, IReadOnlyCollection<int>? foreignBranchBoxes, IReadOnlyList<double?>? boxHeights)
    {
        var epList = eps.ToList();
        var g = new Graph(s.SnapM) { OwnTray = _ => true };
        var st = new BuildState
        {
            g = g, s = s, groupId = groupId, panel = panel, boxHeights = boxHeights, ceiling = s.FloorHeightM, k = s.K,
            trays = rs.Where(r => r.Tray).ToList(), kids = new(), epsAt = new(), segPaths = new(), segLane = new(), segs = new(), dropOf = new(), nextId = 1,
        };
        var own = rs.Where(st.IsOwnRoute).ToList();
        if (own.Count == 0) return Unrouted(groupId, epList, "нет трассы группы");

        var ends = new List<(int Node, RoutePolyline Route)>();
        foreach (var r in own)
        {
            int? last = null;
            for (int i = 1; i < r.Points.Count; i++)
            {
                var (a, b) = (r.Points[i - 1], r.Points[i]);
                // Pieces no longer than a tenth of SnapM are skipped; with SnapM 0.05, anything up
                // to 0.005 is dropped.
                if (a.DistanceTo(b) <= s.SnapM / 10) continue;
                var tray = st.TrayUnder(r, a, b);
                // The height is taken from the tray under the piece, then from the route's
                // elevation, then from the floor height.
                double z = tray?.Item1 ?? r.ElevationM ?? st.ceiling;
                int na = g.NodeAt(a, r.Lane, z), nb = g.NodeAt(b, r.Lane, z);
                // When the previous piece ended on a different node, for example at another height
                // because a tray covers only one piece, this joining edge becomes the level
                // change.
                if (last is { } l && l != na) g.AddEdge(l, na, r.GroupIds.Count > 1, null, r.Laying);
                g.AddEdge(na, nb, r.GroupIds.Count > 1, tray?.Item2, r.Laying);
                if (last is null) ends.Add((na, r));
                last = nb;
            }
            if (last is { } e) ends.Add((e, r));
        }
        if (g.Edges.Count == 0) return Unrouted(groupId, epList, "нет трассы группы");
        // Each route end is joined to the closest point within SnapM on an edge that does not
        // touch it. LaneBranch ends may join any lane; other ends join only their own lane.
        foreach (var (node, r) in ends)
        {
            int? lane = r.LaneBranch ? null : r.Lane;
            (int Edge, P2 At, double D)? best = null;
            for (int j = 0; j < g.Edges.Count; j++)
            {
                var (x, y, _) = g.Edges[j];
                if (x == node || y == node || lane != null && g.EdgeLane(j) != lane) continue;
                var p = ProjectOnSegment(g.Nodes[node], g.Nodes[x], g.Nodes[y]);
                if (p.DistanceTo(g.Nodes[node]) <= s.SnapM && (best is null || p.DistanceTo(g.Nodes[node]) < best.Value.D)) best = (j, p, p.DistanceTo(g.Nodes[node]));
            }
            if (best is { } hit) g.AddEdge(node, g.Attach(hit.Edge, hit.At), false, null, r.Laying);
        }

        var near = NearestEdge(g, panel.At, panel.Box);
        if (near is not { } pn) return Unrouted(groupId, epList, "щит не у трассы");
        // The panel is attached to its nearest edge at any distance, but only a gap within
        // PanelSnapM counts as reached; a larger gap is reported in the formula and in PanelGapM.
        bool panelReached = pn.D <= s.PanelSnapM;
        st.root = g.Attach(pn.Edge, pn.At);
        // With the root at 3.0 m, a panel at 1.8 m and a reserve of 0.5, the drop is 1.2 + 0.5 =
        // 1.7; a panel above the root gives 0 + reserve.
        st.panelDrop = Math.Max(0, g.Z[st.root] - (panel.HeightM ?? s.PanelHeightM)) + s.DropReserveM;

        var boxList = boxes?.ToList() ?? [];
        for (int i = 0; i < boxList.Count; i++)
            if (NearestEdge(g, boxList[i], null) is { } bh && bh.D <= s.BoxSnapM)
                st.boxIndexOf[g.Attach(bh.Edge, bh.At)] = i;

        var unreached = new List<(int RoomId, int Instance)>();
        var gaps = new Dictionary<(int, int), double>();
        var placed = new List<(RouteEp Ep, int Node)>();
        foreach (var ep in epList)
        {
            // An endpoint lane is used only when it is non-zero and the graph has it; otherwise
            // edges on any lane qualify.
            int? lane = ep.Lane != 0 && g.HasLane(ep.Lane) ? ep.Lane : null;
            if (NearestEdge(g, ep.At, ep.Box, lane) is { } eh && eh.D <= s.EpSnapM)
            {
                int node = g.Attach(eh.Edge, eh.At);
                st.attachedNodes.Add(node);
                // An endpoint with a height gets the vertical gap plus the reserve: node at 3.0,
                // height 0.3 and reserve 0.2 give DropM 2.9.
                placed.Add((ep.HeightM is { } h ? ep with { DropM = Math.Abs(g.Z[node] - h) + s.DropReserveM } : ep, node));
            }
            else
            {
                unreached.Add((ep.ReceiverId, ep.Instance));
                // The gap is measured to the nearest edge on any lane and reported for endpoints
                // left unattached.
                if (NearestEdge(g, ep.At, ep.Box) is { } gap) gaps[(ep.ReceiverId, ep.Instance)] = gap.D;
            }
        }

        int n = g.Nodes.Count;
        var adj = Enumerable.Range(0, n).Select(_ => new List<int>()).ToArray();
        for (int j = 0; j < g.Edges.Count; j++)
            if (g.IsUsable(j)) { adj[g.Edges[j].A].Add(g.Edges[j].B); adj[g.Edges[j].B].Add(g.Edges[j].A); }
        st.deg = Degrees(g);
        st.dist = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
        st.prev = Enumerable.Repeat(-1, n).ToArray();
        st.dist[st.root] = 0;
        var queue = new PriorityQueue<int, double>();
        queue.Enqueue(st.root, 0);
        while (queue.TryDequeue(out var u, out var du))
        {
            // A queue entry is stale when a shorter distance was found after it was queued, so it
            // is skipped. The 1e-12 margin below keeps equal-length paths from being re-queued.
            if (du > st.dist[u]) continue;
            foreach (var v in adj[u])
                if (du + g.Length(u, v) < st.dist[v] - 1e-12) { st.dist[v] = du + g.Length(u, v); st.prev[v] = u; queue.Enqueue(v, st.dist[v]); }
        }
        // Endpoints that are attached but cut off from the panel are also reported as unreached.
        foreach (var x in placed.Where(st.Unreached)) unreached.Add((x.Ep.ReceiverId, x.Ep.Instance));

        var keep = new HashSet<int> { st.root };
        foreach (var (ep, node) in placed.Where(st.Reached))
        {
            (st.epsAt.TryGetValue(node, out var list) ? list : st.epsAt[node] = new()).Add(ep);
            // Walks back from the endpoint through prev and stops at the first node already kept,
            // so shared stretches of the tree are added once.
            for (int v = node; keep.Add(v) && st.prev[v] >= 0; v = st.prev[v]) { }
        }
        // Children are added in increasing distance from the panel, so each parent lists nearer
        // branches first.
        foreach (var v in keep.Where(v => v != st.root && st.prev[v] >= 0).OrderBy(v => st.dist[v]))
            (st.kids.TryGetValue(st.prev[v], out var list) ? list : st.kids[st.prev[v]] = new()).Add(v);
        // Boxes count for this group only when they lie on the kept tree and their index is not
        // among foreignBranchBoxes.
        foreach (var (node, i) in st.boxIndexOf)
            if (keep.Contains(node) && foreignBranchBoxes?.Contains(i) != true) st.myBoxes.Add(node);

        // Endpoints attached at the root itself get a segment whose path is only the panel point
        // and whose length is panelDrop·k + PanelCutM.
        if (st.epsAt.ContainsKey(st.root))
        {
            int id = st.nextId++;
            st.segPaths[id] = new[] { panel.At };
            st.segLane[id] = g.Lanes[st.root];
            st.segs.Add(new(id, null, st.panelDrop * st.k + s.PanelCutM));
            st.AddEps(st.root, id);
        }
        st.Walk(st.root, null, true);
        st.byId = st.segs.ToDictionary(x => x.Id);

        var trayRuns = new List<TrayRun>();
        foreach (var v in keep.Where(st.OnTray))
        {
            trayRuns.Add(st.TrayRunTo(v));
            st.laid.Add((g.Nodes[st.prev[v]], g.Nodes[v], g.Z[v], trayRuns[^1].TrayHandle));
        }
        var far = st.segs.Where(x => x.ReceiverId != null).Select(st.WithUpLength).OrderByDescending(x => x.Up).FirstOrDefault();
        var path = new List<P2>();
        double lmax = 0, planFar = 0;
        int? farId = null; int farInst = 0;
        if (far.Seg is { } fs)
        {
            var (ep, node) = st.dropOf[fs.Id];
            (lmax, farId, farInst) = (far.Up, ep.ReceiverId, ep.Instance);
            // Follows prev from the far node up to the root and inserts each node at the front,
            // giving panel-to-node order; the endpoint's own point is then appended.
            for (int v = node; v >= 0; v = st.prev[v]) path.Insert(0, g.Nodes[v]);
            path.Add(ep.At);
            planFar = st.dist[node];
        }
        var branch = st.boxOrder.Where(b => st.boxIndexOf.FirstOrDefault(x => x.Value == b.BoxIndex) is var bn
            && (st.kids.TryGetValue(bn.Key, out var kk) && kk.Count > 1 || st.epsAt.ContainsKey(bn.Key))).Select(b => b.BoxIndex).ToList();
        // With 20 m on plan, k 1.10 and Lmax 25 m, the text reads Lmax = 20·1,10 + 3 = 25 м, where
        // 3 is everything beyond the scaled plan length.
        string formula = !panelReached ? $"щит не у трассы: {FormatM(pn.D)} м" : far.Seg is null ? "нет приёмников на трассе"
            : $"Lmax = {FormatM(planFar)}·{st.k.ToString("0.00", Ru)} + {FormatM(lmax - planFar * st.k)} = {FormatM(lmax)} м";
        return new GroupRouteResult(groupId, st.segs, lmax, farId, farInst, path, st.planLen, st.segs.Sum(x => x.LengthM), panelReached,
            unreached, Enumerable.Range(0, n).Count(v => v != st.root && st.IsDeadEnd(v)), formula)
        {
            Boxes = st.myBoxes.Count, BoxOrder = st.boxOrder, BranchBoxes = branch, UnreachedGapM = gaps,
            PanelGapM = panelReached ? null : pn.D, OnPlan = epList.Count, HasRoute = panelReached && unreached.Count == 0,
            SegmentPaths = st.segPaths, TrayRuns = trayRuns, Laying = st.laying, LayingDrops = st.layingDrops,
        };
    }
}
