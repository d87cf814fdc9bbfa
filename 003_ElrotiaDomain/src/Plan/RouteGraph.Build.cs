/*
 * Working state for one group's routing, with the walks that turn the routing tree into cable
 * segments. Walk descends kids from a node and merges each run of single-child nodes that hold no
 * endpoint or own box into one segment. AddEps then hangs one segment per endpoint under that
 * segment. A segment's length is its plan length times k plus panel, box and endpoint allowances.
 * Laying runs and drops are recorded along the way, with the method chosen from tray membership,
 * the edge's laying and the level edges next to it. The null! fields must be set before any method
 * that reads them.
 */
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Plan;

public static partial class RouteGraph
{
    private sealed class BuildState
    {
        public Graph g = null!;
        public double ceiling;
        public List<RoutePolyline> trays = null!;
        public RouteSettings s = null!;
        public int groupId;
        /// <summary>
        /// Tray stretches already laid, which IsLaid matches edges against.
        /// </summary>
        public List<(P2 A, P2 B, double ElevM, long TrayHandle)> laid = new();
        public int[] deg = null!;
        public HashSet<int> attachedNodes = new();
        public double[] dist = null!;
        public IReadOnlyList<double?>? boxHeights;
        public Dictionary<int, int> boxIndexOf = new();
        public HashSet<int> myBoxes = new();
        public List<LayingRun> laying = new();
        public List<LayingDrop> layingDrops = new();
        public Dictionary<int, List<int>> kids = null!;
        public Dictionary<int, List<RouteEp>> epsAt = null!;
        public double planLen;
        public double panelDrop;
        public RoutePanel panel = null!;
        public int root;
        public double k;
        public int nextId;
        public Dictionary<int, IReadOnlyList<P2>> segPaths = null!;
        public Dictionary<int, int> segLane = null!;
        public List<LineSegment> segs = null!;
        public List<(int BoxIndex, int SegId)> boxOrder = new();
        public Dictionary<int, (RouteEp Ep, int NodeId)> dropOf = null!;
        public Dictionary<int, LineSegment> byId = null!;
        public int[] prev = null!;

        public bool OffCeiling(int node)
        {
            return System.Math.Abs(g.Z[node] - ceiling) > Graph.ZEps;
        }

        /// <summary>
        /// Only lane-0 routes qualify. A route without a tray handle gets no tray when it is marked
        /// off-tray or carries a known laying. A tray matches when it is the route's own handle,
        /// or, with no handle, when the route has no elevation or the tray's elevation (the ceiling
        /// if unset) equals it. From, to and the midpoint must then all lie within SnapM. The first
        /// match supplies the elevation and handle.
        /// </summary>
        public ValueTuple<double, long>? TrayUnder(RoutePolyline r, P2 from, P2 to)
        {
            if (r.Lane != 0) return null;
            if (r.TrayHandle == null && (r.OffTray || LayingMethods.Normalize(r.Laying) != null)) return null;
            bool near(RoutePolyline tray, P2 x) => DistanceToSymbol(tray.Points, x, null) <= s.SnapM;
            var mid = new P2((from.X + to.X) / 2, (from.Y + to.Y) / 2);
            foreach (var t in trays)
            {
                if (r.TrayHandle != null
                    ? t.Handle != r.TrayHandle.Value
                    : r.ElevationM != null && System.Math.Abs(r.ElevationM.Value - (t.ElevationM ?? ceiling)) > Graph.ZEps)
                    continue;
                if (near(t, from) && near(t, to) && near(t, mid))
                    return (t.ElevationM ?? ceiling, t.Handle);
            }

            return null;
        }

        public bool Covers(RoutePolyline route, P2 from, P2 to) => DistanceToSymbol(route.Points, from, null) <= s.SnapM && DistanceToSymbol(route.Points, to, null) <= s.SnapM
            && DistanceToSymbol(route.Points, new P2((from.X + to.X) / 2, (from.Y + to.Y) / 2), null) <= s.SnapM;

        public bool IsOwnRoute(RoutePolyline route) => !route.Tray && route.GroupIds.Contains(groupId);

        /// <summary>
        /// An edge counts as laid when its two ends and its midpoint all project within SnapM onto
        /// a single laid stretch.
        /// </summary>
        public bool IsLaid(int edge)
        {
            var (a, b, _) = g.Edges[edge];
            var at = new P2((g.Nodes[a].X + g.Nodes[b].X) / 2, (g.Nodes[a].Y + g.Nodes[b].Y) / 2);
            foreach (var (la, lb, _, _) in laid)
            {
                if (ProjectOnSegment(at, la, lb).DistanceTo(at) <= s.SnapM
                    && ProjectOnSegment(g.Nodes[a], la, lb).DistanceTo(g.Nodes[a]) <= s.SnapM
                    && ProjectOnSegment(g.Nodes[b], la, lb).DistanceTo(g.Nodes[b]) <= s.SnapM)
                    return true;
            }

            return false;
        }

        public bool IsDeadEnd(int node)
        {
            return deg[node] == 1 && !attachedNodes.Contains(node);
        }

        /// <summary>
        /// dist holds infinity for nodes the search did not reach.
        /// </summary>
        public bool Reached((RouteEp Ep, int Node) x)
        {
            return !double.IsInfinity(dist[x.Node]);
        }

        public bool Unreached((RouteEp Ep, int Node) x)
        {
            return double.IsInfinity(dist[x.Node]);
        }

        /// <summary>
        /// Zero without heights, for a node that is not a box, or for an index beyond the list. Off
        /// the ceiling with a known height, the rise is the vertical gap, e.g. node at 2.5 and box
        /// at 1.0 give 1.5. Otherwise BoxDropM decides.
        /// </summary>
        public double BoxRise(int node)
        {
            if (boxHeights is null || !boxIndexOf.TryGetValue(node, out var bi) || bi >= boxHeights.Count) return 0;
            if (OffCeiling(node) && boxHeights[bi] is { } height) return System.Math.Abs(g.Z[node] - height);
            return s.BoxDropM(boxHeights[bi]);
        }

        public double BoxAllowance(int node)
        {
            return myBoxes.Contains(node) ? s.BoxCutM + BoxRise(node) : 0d;
        }

        /// <summary>
        /// laying keeps the method as passed, while layingDrops stores its normalized key and
        /// position.
        /// </summary>
        public void AddDrop(string method, double lengthM, P2 at)
        {
            laying.Add(new(method, lengthM));
            layingDrops.Add(new(LayingMethods.Get(method).Key, lengthM, at));
        }

        /// <summary>
        /// A non-tray edge that changes height is also recorded as a drop, placed at the from node.
        /// </summary>
        public void AddRun(int from, int to)
        {
            var w = new LayingRun(MethodOf(from, to), g.Length(from, to));
            laying.Add(w);
            if (g.TrayOf(from, to) == null && !g.SameLevel(from, to))
                layingDrops.Add(new(LayingMethods.Get(w.Method).Key, w.LengthM, g.Nodes[from]));
        }

        /// <summary>
        /// Only level edges touching node count. The first non-tray level edge decides at once. A
        /// tray wins only when every level edge is a tray, and None is returned when there are
        /// none.
        /// </summary>
        public string LevelMethod(int node)
        {
            string? o = null;
            foreach (var (a, b, _) in g.Edges)
            {
                if (a != node && b != node) continue;
                if (!g.SameLevel(a, b)) continue;
                if (g.TrayOf(a, b) != null) o = LayingMethods.Tray;
                else return LayingMethods.Get(g.LayingOf(a, b)).Key;
            }
            return o ?? LayingMethods.None;
        }

        public string DropMethod(int node)
        {
            var w = LayingMethods.Get(LevelMethod(node));
            return w is { CarriesDrop: true } ? w.Key : LayingMethods.None;
        }

        /// <summary>
        /// Own laying wins when it normalizes to a method, and an explicit None is kept. Anything
        /// else falls back to the node's drop method.
        /// </summary>
        public string Pick(string? own, int node)
        {
            return own != null && LayingMethods.Normalize(own) is { } n ? n
                : own == LayingMethods.None ? own
                : DropMethod(node);
        }

        /// <summary>
        /// Priority order: tray edge, then the level edge's own laying, then the level method at
        /// from when it carries drops, then the drop method at to.
        /// </summary>
        public string MethodOf(int from, int to)
        {
            return g.TrayOf(from, to) != null ? LayingMethods.Tray
                : g.SameLevel(from, to) ? LayingMethods.Get(g.LayingOf(from, to)).Key
                : LayingMethods.Get(LevelMethod(from)).CarriesDrop ? LevelMethod(from)
                : DropMethod(to);
        }

        /// <summary>
        /// With first set, every child of node gets the panel drop added to laying, and every
        /// segment of that call gets panelDrop*k plus PanelCutM. Example: len 10 and k 1.1 with no
        /// boxes give 11. With panelDrop 1.5 and PanelCutM 0.5 on a first segment, the result is
        /// 11+1.65+0.5=13.15.
        /// </summary>
        public void Walk(int node, int? parentId, bool first)
        {
            if (!kids.TryGetValue(node, out var child)) return;
            foreach (var c in child)
            {
                var len = g.Length(node, c);
                var pts = new List<P2> { g.Nodes[node], g.Nodes[c] };
                var cur = c;
                AddRun(node, c);
                while (!epsAt.ContainsKey(cur) && !myBoxes.Contains(cur)
                    && kids.TryGetValue(cur, out var nx) && nx is [var next])
                {
                    len += g.Length(cur, next);
                    AddRun(cur, next);
                    cur = next;
                    pts.Add(g.Nodes[cur]);
                }

                planLen += len;
                if (first && panelDrop > 0) AddDrop(Pick(panel.DropLaying, root), panelDrop, panel.At);
                double mm = len * k
                    + (first ? panelDrop * k + s.PanelCutM : 0)
                    + BoxAllowance(node) + BoxAllowance(cur);
                int id = nextId++;
                segPaths[id] = pts;
                // The lane of the node where the segment ends.
                segLane[id] = g.Lanes[cur];
                segs.Add(new(id, parentId, mm));
                if (myBoxes.Contains(cur) && boxIndexOf.TryGetValue(cur, out var bx))
                    boxOrder.Add((bx, id));
                AddEps(cur, id);
                Walk(cur, id, false);
            }
        }

        /// <summary>
        /// Each endpoint segment takes the next id, and dropOf is keyed by that id before the
        /// increment. ink subtracts the part of the box rise that the drop covers. Example: BoxCutM
        /// 0.2, rise 1.0 and drop 0.4 give ink = 0.2-0.4 = -0.2.
        /// </summary>
        public void AddEps(int node, int parentId)
        {
            if (!epsAt.TryGetValue(node, out var ep)) return;
            foreach (var e in ep)
            {
                dropOf[nextId] = (e, node);
                if (e.DropM > 0)
                    AddDrop(Pick(e.DropLaying, node), e.DropM, e.At);
                double ink = myBoxes.Contains(node) ? s.BoxCutM - System.Math.Min(BoxRise(node), e.DropM) : 0d;
                segs.Add(new(nextId++, parentId, e.DropM * k + s.EpCutM + ink, ReceiverId: e.ReceiverId));
            }
        }

        /// <summary>
        /// Sums lengths up the parent chain to the root, so every ParentId must be present in byId.
        /// </summary>
        public double UpLength(LineSegment seg)
        {
            double l = 0;
            for (LineSegment? p = seg; p != null; p = p.ParentId is { } pid ? byId[pid] : null) l += p.LengthM;
            return l;
        }

        public (LineSegment Seg, double Up) WithUpLength(LineSegment seg)
        {
            return (seg, UpLength(seg));
        }

        /// <summary>
        /// True when the node was reached over a level tray edge. A prev below zero means the node
        /// has no predecessor.
        /// </summary>
        public bool OnTray(int node)
        {
            return node != root && prev[node] >= 0 && g.TrayOf(prev[node], node) != null && g.SameLevel(prev[node], node);
        }

        /// <summary>
        /// Valid only where OnTray holds; otherwise Value on the null tray throws.
        /// </summary>
        public TrayRun TrayRunTo(int node)
        {
            return new(g.TrayOf(prev[node], node)!.Value, g.Nodes[prev[node]], g.Nodes[node]);
        }
    }
}
