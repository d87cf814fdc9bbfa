/*
 * An undirected graph of plan points. Each node carries a lane and a height Z, and each edge
 * caches its length in 3D. NodeAt merges a point with any node on the same lane and height within
 * the snap distance. Edges are deduplicated regardless of direction. Side tables keyed by the
 * ordered node pair record shared edges, tray handles and laying methods, and SplitEdge carries
 * all three onto both halves. Tray edges are unusable unless OwnTray accepts them, and both
 * Nearest and the box search skip them.
 */
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Plan;

public static partial class RouteGraph
{
    private sealed class Graph
    {
        public readonly List<P2> Nodes = new();
        /// <summary>
        /// Nodes, Z and Lanes are parallel lists indexed by node id. Only AddNode appends to them,
        /// which keeps them in step.
        /// </summary>
        public readonly List<double> Z = new();
        public readonly List<int> Lanes = new();
        public readonly List<(int A, int B, double Len)> Edges = new();
        private readonly HashSet<(int, int)> _shared = new();
        private readonly Dictionary<(int, int), long> _tray = new();
        private readonly Dictionary<(int, int), string> _laying = new();
        private readonly double _snap;

        public const double ZEps = 1e-6;

        /// <summary>
        /// Null, or a false answer, makes every tray edge foreign.
        /// </summary>
        public Func<int, bool>? OwnTray;

        public Graph(double snap)
        {
            _snap = snap;
        }

        /// <summary>
        /// Order-independent pair key: (5,2) and (2,5) both become (2,5).
        /// </summary>
        private static (int, int) Key(int a, int b)
        {
            return a < b ? (a, b) : (b, a);
        }

        public bool IsShared(int a, int b) => _shared.Contains(Key(a, b));

        public long? TrayOf(int a, int b) => _tray.TryGetValue(Key(a, b), out var t) ? t : null;

        public string? LayingOf(int a, int b) => _laying.TryGetValue(Key(a, b), out var t) ? t : null;

        public bool IsTrayEdge(int edge) => _tray.Count > 0 && _tray.ContainsKey(Key(Edges[edge].A, Edges[edge].B));

        private bool IsForeignTray(int edge) => IsTrayEdge(edge) && OwnTray?.Invoke(edge) != true;

        public bool IsUsable(int edge) => !IsForeignTray(edge);

        public bool SameLevel(int a, int b) => System.Math.Abs(Z[a] - Z[b]) <= ZEps;

        /// <summary>
        /// Adds the height difference when the ends differ in Z. Example: 3 apart on plan and 4
        /// apart in height gives 5.
        /// </summary>
        public double Length(int a, int b)
        {
            var euqlide = Nodes[a].DistanceTo(Nodes[b]);
            var h2 = Z[a] - Z[b];
            return System.Math.Abs(h2) <= ZEps ? euqlide : System.Math.Sqrt(euqlide * euqlide + h2 * h2);
        }

        /// <summary>
        /// Linear scan where the first match wins. Only a node on the same lane, within ZEps in
        /// height and within the snap distance is reused.
        /// </summary>
        public int NodeAt(P2 at, int lane, double z)
        {
            for (int k = 0; k < Nodes.Count; k++)
                if (Lanes[k] == lane && System.Math.Abs(Z[k] - z) <= ZEps && Nodes[k].DistanceTo(at) <= _snap)
                    return k;
            return AddNode(at, lane, z);
        }

        public int AddNode(P2 at, int lane, double z)
        {
            Nodes.Add(at);
            Lanes.Add(lane);
            Z.Add(z);
            return Nodes.Count - 1;
        }

        /// <summary>
        /// The higher lane of the two ends, so an edge from lane 0 to lane 2 counts as lane 2.
        /// </summary>
        public int EdgeLane(int edge)
        {
            return System.Math.Max(Lanes[Edges[edge].A], Lanes[Edges[edge].B]);
        }

        public bool HasLane(int lane)
        {
            for (int i = 0; i < Edges.Count; i++)
                if (EdgeLane(i) == lane) return true;
            return false;
        }

        /// <summary>
        /// The shared flag is recorded even for an existing edge, but tray and laying are stored
        /// only for a new one. For duplicates, the first caller's tray and laying therefore stay.
        /// </summary>
        public void AddEdge(int a, int b, bool shared = false, long? tray = null, string? laying = null)
        {
            if (a == b) return;
            if (shared) _shared.Add(Key(a, b));
            var exists = Edges.Any(d => d.A == a && d.B == b || d.A == b && d.B == a);
            if (exists) return;
            if (tray is { } t) _tray[Key(a, b)] = t;
            if (laying is not null) _laying[Key(a, b)] = laying;
            Edges.Add((a, b, this.Length(a, b)));
        }

        /// <summary>
        /// RemoveAt shifts the indices of later edges and the halves are appended at the end, so
        /// edge indices held across a split are stale. Each half's length is recomputed from its
        /// own end heights.
        /// </summary>
        public void SplitEdge(int edge, int node)
        {
            var (a, b, _) = Edges[edge];
            bool shared = IsShared(a, b);
            Edges.RemoveAt(edge);
            Edges.Add((a, node, this.Length(a, node)));
            Edges.Add((node, b, this.Length(node, b)));
            if (shared) { _shared.Remove(Key(a, b)); _shared.Add(Key(a, node)); _shared.Add(Key(node, b)); }
            if (_tray.TryGetValue(Key(a, b), out var t)) { _tray.Remove(Key(a, b)); _tray[Key(a, node)] = t; _tray[Key(node, b)] = t; }
            if (_laying.TryGetValue(Key(a, b), out var ly)) { _laying.Remove(Key(a, b)); _laying[Key(a, node)] = ly; _laying[Key(node, b)] = ly; }
        }

        /// <summary>
        /// Returns null when no usable edge exists. On equal distances the earlier edge is kept.
        /// </summary>
        public (int Edge, P2 At, double D)? Nearest(P2 at, int? lane = null)
        {
            (int Edge, P2 At, double D)? best = null;
            for (int j = 0; j < Edges.Count; j++)
            {
                if (lane != null && EdgeLane(j) != lane) continue;
                if (!IsForeignTray(j))
                {
                    var (x, y, _) = Edges[j];
                    var proj = ProjectOnSegment(at, Nodes[x], Nodes[y]);
                    var d = proj.DistanceTo(at);
                    if (best == null || d < best.Value.D) best = (j, proj, d);
                }
            }
            return best;
        }

        /// <summary>
        /// Reuses an end node within the snap distance. Otherwise the new node takes the higher
        /// lane and x's height, then splits the edge, so the edge index is invalid afterwards.
        /// </summary>
        public int Attach(int edge, P2 at)
        {
            var (x, y, _) = Edges[edge];
            if (Nodes[x].DistanceTo(at) <= _snap) return x;
            if (Nodes[y].DistanceTo(at) <= _snap) return y;
            int n = AddNode(at, System.Math.Max(Lanes[x], Lanes[y]), Z[x]);
            SplitEdge(edge, n);
            return n;
        }
    }
}
