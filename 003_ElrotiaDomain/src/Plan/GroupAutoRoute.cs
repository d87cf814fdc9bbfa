/*
 * Lays cable lines from a panel to points grouped by room. Each point is assigned to the smallest
 * room outline that contains it, or failing that to the nearest room within 0.3. A graph is then
 * built from node 0 (the panel, or its projection onto a room) and two nodes per wall passage
 * between room pairs. Its edges are the passages and the routes inside each room, weighted by room
 * kind. One Dijkstra run from node 0 gives the cheapest entry node of every group room, and the
 * edges it used are merged into continuous polylines. In-room lines then go from that entry node
 * to the points, along the walls or point to point, all using RoomGeo's counter-clockwise outline
 * and its arc-length parameter on the inward-offset outline.
 */
namespace Elrotia.Domain.Plan;

/// <summary>
/// Прокладка линий от щита к точкам группы комнат. Граф:
/// вершины — щит и концы проходов сквозь стены между комнатами (смещённые
/// внутрь на WallOffset); рёбра — сами проходы и пути внутри каждой
/// комнаты (помещения с запретом перехода не проезжаем). Кратчайший путь
/// щит→все комнаты группы по Дейкстре — одного обхода хватает на все
/// линии группы.
/// </summary>
public static class GroupAutoRoute
{
    /// <summary>
    /// Shared tolerance for Dijkstra relaxation, degenerate segment lengths, perimeter-parameter
    /// comparisons and collinearity tests.
    /// </summary>
    private const double Eps = 1e-6;
    /// <summary>
    /// Joins the numbers of a passage's rooms into one string in passes, and is split on again when
    /// the used edges are scanned.
    /// </summary>
    private const string NumberSeparator = "\n";

    /// <summary>
    /// Обрезка начала линии, лежащего в прямоугольнике min–max (с допуском
    /// tol): линия начинается с точки выхода из него. Если первая точка вне
    /// прямоугольника — маршрут без изменений.
    /// </summary>
    public static List<P2> ExitBox(IReadOnlyList<P2> line, P2 min, P2 max, double tol = 1e-6)
    {
        // Box test widened by tol on every side, so points on or just past the boundary still
        // count as inside.
        bool In(P2 p) => p.X >= min.X - tol && p.X <= max.X + tol && p.Y >= min.Y - tol && p.Y <= max.Y + tol;
        // With fewer than two points, or a start outside the box, a copy of the input is returned.
        if (line.Count < 2 || !In(line[0])) return line.ToList();
        // Finds the first vertex outside the box; the segment leading to it is the one that
        // crosses the boundary.
        for (int i = 0; i + 1 < line.Count; i++)
        if (!In(line[i + 1]))
        { // эта точка уже за пределами
            var a = line[i];
            var b = line[i + 1];
            // t is the smallest fraction of the segment at which it reaches the side it is heading
            // toward, capped at 1. Example: a=(0,0), b=(4,0), max.X=1 gives t=0.25 and an exit
            // point of (1,0).
            double dx = b.X - a.X, dy = b.Y - a.Y, t = 1;
            if (dx > 0) t = Math.Min(t, (max.X - a.X) / dx);
            else if (dx < 0) t = Math.Min(t, (min.X - a.X) / dx);
            if (dy > 0) t = Math.Min(t, (max.Y - a.Y) / dy);
            else if (dy < 0) t = Math.Min(t, (min.Y - a.Y) / dy);
            // a may lie in the tolerance band beyond a side, which makes t negative; clamping to 0
            // uses a itself.
            t = Math.Max(0, t);
            // The exit point replaces every vertex inside the box, and all later vertices are
            // kept.
            var outLine = new List<P2>{ new(a.X + dx * t, a.Y + dy * t) };
            outLine.AddRange(line.Skip(i + 1));
            return outLine;
        }
        // Reached only when every vertex is inside the box, so the whole line is returned as a
        // copy.
        return line.ToList();
    }

    /// <summary>
    /// Линии от щита ко всем точкам: по кратчайшим путям графа до каждой
    /// комнаты группы, затем внутри комнат — к самим точкам.
    /// </summary>
    public static AutoRouteResult Route(P2 panel, IReadOnlyList<(int, P2)> eps, IReadOnlyList<AutoRoom> rooms, AutoRouteOptions o)
    {
        var lines = new List<List<P2>>();
        var unreached = new List<int>();
        var outside = new List<int>();
        // Ordinal sorted set, so each room number is reported once and in stable order.
        var noOpenings = new SortedSet<string>(StringComparer.Ordinal);
        // Stays -1 unless a feeder line is added to lines.
        int feederIndex = -1;
        // geo shares its indices with rooms, and these indices are the room ids stored in nodes
        // and points.
        var geo = rooms.Select(r => new RoomGeo(r, o.WallOffsetM)).ToList();

        // Preferring the smallest containing area lets a room nested in a larger one win.
        // Otherwise the nearest room whose outline edges lie within 0.3 is used, and -1 means
        // none.
        int RoomOf(P2 p)
        {
            int inside = geo.Select((g, i) => (Geo: g, Index: i))
                .Where(t => Inside(t.Geo.Outline, p))
                .OrderBy(t => t.Geo.Area)
                .Select(t => t.Index)
                .DefaultIfEmpty(-1).First();
            if (inside >= 0) return inside;
            return geo.Select((g, i) => (Index: i, D: g.Distance(p)))
                .Where(t => t.D <= 0.3)
                .OrderBy(t => t.D)
                .Select(t => t.Index)
                .DefaultIfEmpty(-1).First();
        }

        // Room of each point is computed once and reused for grouping, reporting and the in-room
        // lines.
        var points = eps.Select(e => (Id: e.Item1, P: e.Item2, Room: RoomOf(e.Item2))).ToList();
        foreach (var e in points.Where(e => e.Room < 0))
            outside.Add(e.Id);
        // Only rooms holding at least one point are routing targets.
        var groupRooms = new HashSet<int>(points.Where(e => e.Room >= 0).Select(e => e.Room));
        var nodes = new List<(P2 P, int Room)>();
        var edges = new List<(int A, int B, double W, List<P2> Path)>();

        // Cost multiplier per metre of in-room path. Group rooms are checked first, so they cost 1
        // even when forbidden. Other forbidden rooms get infinity, which suppresses their internal
        // edges. Passages cost 1 and other rooms 3, so a detour through a foreign room costs three
        // times its length.
        double RoomWeight(int room)
        {
            if (groupRooms.Contains(room)) return Weights.OwnRoom;
            if (geo[room].Room.Forbidden) return double.PositiveInfinity;
            return geo[room].Room.Passage ? Weights.Passage : Weights.OtherRoom;
        }

        int panelRoom = RoomOf(panel);
        List<P2> feeder = null;
        int start;
        // Either way the start is node 0, which the Dijkstra run and the path reconstruction rely
        // on.
        if (panelRoom >= 0)
        {
            nodes.Add((panel, panelRoom));
            start = 0;
        }
        else
        {
            // Щит вне комнат — подводим его к ближайшей точке контура.
            IEnumerable<int> candidates = groupRooms.Count <= 0 ? Enumerable.Range(0, geo.Count) : groupRooms;
            // The panel is projected onto each candidate's offset outline, and the closest
            // projection wins. The cast to a nullable tuple makes an empty candidate set yield
            // null rather than a default tuple.
            var nearest = candidates
                .Select(i => (Room: i, P: geo[i].NearestCenter(panel)))
                .OrderBy(t => Dist(t.P, panel))
                .Cast<(int Room, P2 P)?>()
                .FirstOrDefault();
            // No rooms at all: no lines, and every point id is reported as unreached.
            if (nearest == null)
                return new AutoRouteResult(lines, -1, eps.Select(e => e.Item1).ToList(), outside, new List<string>());
            nodes.Add((nearest.Value.P, nearest.Value.Room));
            // The feeder is a horizontal-then-vertical elbow from the panel to the projected
            // point.
            feeder = Elbow(panel, nearest.Value.P);
            start = 0;
        }

        // Проходы сквозь стены между парами комнат.
        var passes = new List<(int A, int B, string Numbers)>();
        // Every unordered room pair is checked. Each passage adds two fresh nodes, one per room,
        // so passages never share nodes.
        for (int i = 0; i < geo.Count; i++)
        for (int j = i + 1; j < geo.Count; j++)
        foreach (var (a, b) in WallPassages(geo[i], geo[j], o))
        {
            nodes.Add((a, i));
            nodes.Add((b, j));
            int na = nodes.Count - 2;
            int nb = nodes.Count - 1;
            double len = Dist(a, b);
            // A partition is a wall between two non-passage rooms, and crossing one carries an
            // extra penalty.
            bool partition = !geo[i].Room.Passage && !geo[j].Room.Passage;
            // Example: a 0.2 m passage between ordinary rooms costs 0.2·1+0.5+3=3.7; if either
            // room is a passage it costs 0.7.
            edges.Add((na, nb, len * Weights.Wall + Weights.WallPass + (partition ? Weights.PartitionPass : 0), new List<P2> { a, b }));
            // Collects the numbers of the pair's rooms whose Openings is null; the result is empty
            // when both rooms have openings.
            string numbers = string.Join(NumberSeparator, new[] { geo[i], geo[j] }
                .Where(g => g.Room.Openings == null)
                .Select(g => g.Room.Number));
            passes.Add((na, nb, numbers));
        }

        // Пути внутри каждой комнаты между её вершинами.
        for (int i = 0; i < nodes.Count; i++)
        for (int j = i + 1; j < nodes.Count; j++)
        {
            if (nodes[i].Room != nodes[j].Room) continue;
            double w = RoomWeight(nodes[i].Room);
            // Without internal edges, the passage nodes of a forbidden room become dead ends and
            // the room cannot be crossed.
            if (double.IsInfinity(w)) continue;
            var path = geo[nodes[i].Room].Route(nodes[i].P, nodes[j].P, o.Mode);
            // Weight is the geometric path length times the room multiplier.
            edges.Add((i, j, Length(path) * w, path));
        }

        // Дейкстра от щита.
        var dist = Enumerable.Repeat(double.PositiveInfinity, nodes.Count).ToArray();
        // Holds the predecessor node and the edge used, for walking paths back to node 0.
        var prev = new (int Node, int Edge)[nodes.Count];
        for (int i = 0; i < prev.Length; i++)
            prev[i] = (-1, -1);
        dist[start] = 0;
        var done = new bool[nodes.Count];
        var adj = Enumerable.Range(0, nodes.Count).Select(_ => new List<int>()).ToArray();
        for (int k = 0; k < edges.Count; k++)
        {
            adj[edges[k].A].Add(k);
            adj[edges[k].B].Add(k);
        }
        while (true)
        {
            int cur = -1;
            for (int i = 0; i < nodes.Count; i++)
                if (!done[i] && !double.IsInfinity(dist[i]) && (cur < 0 || dist[i] < dist[cur]))
                    cur = i;
            // Stops when no unfinished node has a finite distance; unreachable nodes keep
            // infinity.
            if (cur < 0) break;
            done[cur] = true;
            foreach (int k in adj[cur])
            {
                // Edges are undirected, so the neighbour is whichever endpoint is not cur.
                int next = edges[k].A == cur ? edges[k].B : edges[k].A;
                // Relaxes only on an improvement larger than Eps, so near-ties keep the first
                // predecessor found.
                if (dist[cur] + edges[k].W < dist[next] - Eps)
                {
                    dist[next] = dist[cur] + edges[k].W;
                    prev[next] = (cur, k);
                }
            }
        }

        var used = new HashSet<int>();
        var reached = new Dictionary<int, int>();
        foreach (int room in groupRooms)
        {
            // The cheapest reachable node of the room becomes its entry point for the in-room
            // lines.
            int best = Enumerable.Range(0, nodes.Count)
                .Where(i => nodes[i].Room == room && !double.IsInfinity(dist[i]))
                .OrderBy(i => dist[i])
                .DefaultIfEmpty(-1).First();
            if (best < 0)
            {
                // All points of a room with no reachable node are reported as unreached.
                unreached.AddRange(points.Where(e => e.Room == room).Select(e => e.Id));
            }
            else
            {
                reached[room] = best;
                // Walks predecessors back to node 0, whose prev is -1. The set means path prefixes
                // shared by several rooms are laid only once.
                for (int n = best; prev[n].Node >= 0; n = prev[n].Node)
                    used.Add(prev[n].Edge);
            }
        }
        foreach (int k in used)
        {
            // Only passage edges match an entry of passes, because room edges never join two nodes
            // of different rooms. For other edges FirstOrDefault yields a default tuple whose
            // Numbers is null.
            string numbers = passes.FirstOrDefault(x => x.A == edges[k].A && x.B == edges[k].B).Numbers;
            // Rooms lacking opening data are reported only if a used passage goes through their
            // wall.
            if (numbers != null && numbers.Length > 0)
                foreach (var number in numbers.Split(new[] { NumberSeparator }, StringSplitOptions.None))
                    noOpenings.Add(number);
        }
        // The feeder is added only if some room was reached. lines is still empty here, so
        // feederIndex becomes 0.
        if (feeder != null && reached.Count > 0)
        {
            feederIndex = lines.Count;
            lines.Add(feeder);
        }
        // Used edge paths are joined at shared endpoints into as few polylines as the greedy merge
        // finds.
        lines.AddRange(Merge(used.Select(k => edges[k].Path)));
        foreach (var kv in reached)
        {
            var g = geo[kv.Key];
            var targets = points.Where(e => e.Room == kv.Key).Select(e => e.P).ToList();
            // Walls mode runs lines along the perimeter and branches to each point; any other mode
            // visits the points in chains routed through the room.
            lines.AddRange(o.Mode == AutoRouteMode.Walls
                ? g.Along(nodes[kv.Value].P, targets)
                : g.Ring(nodes[kv.Value].P, targets));
        }
        // Точки вне комнат — от ближайшей точки уже проложенных линий.
        foreach (var e in points.Where(e => e.Room < 0))
        {
            // Starts from the nearest vertex, not the nearest segment point, of all lines so far,
            // including earlier outside-point elbows. With no lines it starts from the panel.
            var from = lines.SelectMany(l => l).DefaultIfEmpty(panel).OrderBy(p => Dist(p, e.P)).First();
            lines.Add(Elbow(from, e.P));
        }
        // Drops single-point lines and lines shorter than 1 cm.
        lines.RemoveAll(l => l.Count < 2 || Length(l) < 0.01);
        return new AutoRouteResult(lines, feederIndex, unreached, outside, noOpenings.ToList());
    }

    /// <summary>
    /// Проходы сквозь общую стену двух комнат: параллельные рёбра на
    /// расстоянии толщины стены, в середине самого длинного участка без дверей.
    /// </summary>
    private static IEnumerable<(P2, P2)> WallPassages(RoomGeo first, RoomGeo second, AutoRouteOptions o)
    {
        // Each edge of first, 0.1 m or longer, is paired with each parallel edge of second that
        // lies a wall thickness away along first's outward normal.
        for (int i = 0; i < first.Outline.Count; i++)
        {
            var a0 = first.Outline[i];
            var a1 = first.Outline[(i + 1) % first.Outline.Count];
            double len = Dist(a0, a1);
            if (len < 0.1) continue;
            var dir = new P2((a1.X - a0.X) / len, (a1.Y - a0.Y) / len);
            var normal = first.OutwardNormal(i);
            for (int j = 0; j < second.Outline.Count; j++)
            {
                var b0 = second.Outline[j];
                var b1 = second.Outline[(j + 1) % second.Outline.Count];
                double lenB = Dist(b0, b1);
                if (lenB < 0.1) continue;
                var dirB = new P2((b1.X - b0.X) / lenB, (b1.Y - b0.Y) / lenB);
                // Rejects edge pairs whose unit directions have a cross product above 0.02, that
                // is, pairs that are not nearly parallel in either orientation.
                if (Math.Abs(dir.X * dirB.Y - dir.Y * dirB.X) > 0.02) continue;
                // Signed distance of b0 from first's edge along its outward normal. It must lie
                // within the wall-thickness range, and b1 must sit at the same distance within
                // 0.02.
                double thick = (b0.X - a0.X) * normal.X + (b0.Y - a0.Y) * normal.Y;
                if (thick < o.WallMinM || thick > o.WallMaxM
                    || Math.Abs((b1.X - a0.X) * normal.X + (b1.Y - a0.Y) * normal.Y - thick) > 0.02)
                    continue;
                double t0 = Proj(b0, a0, dir);
                double t1 = Proj(b1, a0, dir);
                // Overlap of second's edge with first's edge, measured along first's edge and
                // clipped to it.
                double lo = Math.Max(0, Math.Min(t0, t1));
                double hi = Math.Min(len, Math.Max(t0, t1));
                // The margin keeps passages WallOffsetM + 5 cm away from the ends of the overlap.
                double margin = o.WallOffsetM + 0.05;
                lo += margin;
                hi -= margin;
                if (hi - lo < 0.05) continue;
                var banned = new List<(double, double)>();
                foreach (var g in new[] { first, second })
                foreach (var op in g.Room.Openings ?? Array.Empty<RoomOpening>())
                {
                    double da = (op.A.X - a0.X) * normal.X + (op.A.Y - a0.Y) * normal.Y;
                    double db = (op.B.X - a0.X) * normal.X + (op.B.Y - a0.Y) * normal.Y;
                    // Openings of either room count only if both their ends lie inside the wall
                    // slab, with 5 cm slack on each face.
                    if (Math.Min(da, db) < -0.05 || Math.Max(da, db) > thick + 0.05) continue;
                    double pa = Proj(op.A, a0, dir);
                    double pb = Proj(op.B, a0, dir);
                    // Each opening bans its span along the wall, widened by DoorClearM on both
                    // sides.
                    banned.Add((Math.Min(pa, pb) - o.DoorClearM, Math.Max(pa, pb) + o.DoorClearM));
                }
                // Only the longest free stretch of at least 5 cm is used, so each edge pair yields
                // at most one passage.
                foreach (var (f0, f1) in FreeIntervals(lo, hi, banned)
                    .Where(f => f.Item2 - f.Item1 >= 0.05)
                    .OrderByDescending(f => f.Item2 - f.Item1)
                    .Take(1))
                {
                    double mid = (f0 + f1) / 2;
                    var m = new P2(a0.X + dir.X * mid, a0.Y + dir.Y * mid);
                    // The first point lies WallOffsetM inside first; the second lies WallOffsetM
                    // beyond the far wall face, inside second. Example: thick 0.2 and offset 0.1
                    // give a 0.4 m passage.
                    yield return (new P2(m.X - normal.X * o.WallOffsetM, m.Y - normal.Y * o.WallOffsetM),
                        new P2(m.X + normal.X * (thick + o.WallOffsetM), m.Y + normal.Y * (thick + o.WallOffsetM)));
                }
            }
        }
    }

    /// <summary>Свободные участки [s0, s1] за вычетом запрещённых.</summary>
    private static IEnumerable<(double, double)> FreeIntervals(double s0, double s1, List<(double, double)> banned)
    {
        // Sweeps the banned intervals in start order with cur as the first free position. Example:
        // s0=0, s1=5, banned (1,2),(1.5,3) gives (0,1) and (3,5).
        double cur = s0;
        foreach (var (lo, hi) in banned.OrderBy(b => b.Item1))
        {
            if (hi <= cur) continue;
            if (lo >= s1) break;
            if (lo > cur) yield return (cur, Math.Min(lo, s1));
            cur = Math.Max(cur, hi);
        }
        if (cur < s1) yield return (cur, s1);
    }

    /// <summary>Склейка ломаных с общими концами в непрерывные линии.</summary>
    private static IEnumerable<List<P2>> Merge(IEnumerable<List<P2>> parts)
    {
        // Pieces are copied so that reversing them leaves the edge paths untouched.
        var rest = parts.Select(p => new List<P2>(p)).ToList();
        var result = new List<List<P2>>();
        while (rest.Count > 0)
        {
            var cur = rest[0];
            rest.RemoveAt(0);
            bool grown = true;
            // The current line grows at either end by any piece sharing an endpoint, reversing the
            // piece if needed. The scan restarts after each join, and at a branch only one piece
            // continues while the rest start new lines.
            while (grown)
            {
                grown = false;
                for (int i = 0; i < rest.Count; i++)
                {
                    var m = rest[i];
                    if (Same(m[0], cur[^1]))
                    {
                        cur.AddRange(m.Skip(1));
                    }
                    else if (Same(m[^1], cur[^1]))
                    {
                        m.Reverse();
                        cur.AddRange(m.Skip(1));
                    }
                    else if (Same(m[^1], cur[0]))
                    {
                        cur.InsertRange(0, m.Take(m.Count - 1));
                    }
                    else if (Same(m[0], cur[0]))
                    {
                        m.Reverse();
                        cur.InsertRange(0, m.Take(m.Count - 1));
                    }
                    else continue;
                    rest.RemoveAt(i);
                    grown = true;
                    break;
                }
            }
            // Simplify removes the duplicated joint vertices and straight-through bends left by
            // joining.
            result.Add(Simplify(cur));
        }
        return result;
    }

    /// <summary>
    /// Sum of segment lengths; 0 for fewer than two points.
    /// </summary>
    public static double Length(IReadOnlyList<P2> l)
    {
        double sum = 0;
        for (int i = 0; i + 1 < l.Count; i++)
            sum += Dist(l[i], l[i + 1]);
        return sum;
    }

    private static double Dist(P2 a, P2 b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Points within 0.1 mm are treated as one.
    /// </summary>
    private static bool Same(P2 a, P2 b) => Dist(a, b) < 0.0001;

    private static double Proj(P2 p, P2 origin, P2 dir)
        => (p.X - origin.X) * dir.X + (p.Y - origin.Y) * dir.Y;

    /// <summary>
    /// Result lies in [0, m), so negative arc lengths wrap: Mod(-1, 10) = 9. A non-positive
    /// perimeter yields 0.
    /// </summary>
    private static double Mod(double x, double m)
        => m <= 0 ? 0 : (x % m + m) % m;

    private static int Mod(int x, int m) => (x % m + m) % m;

    /// <summary>
    /// Shoelace area, positive for a counter-clockwise polygon; the orientation test in RoomGeo
    /// relies on this sign.
    /// </summary>
    private static double SignedArea(IReadOnlyList<P2> poly)
    {
        double sum = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    /// <summary>Вставка точки в ломаную, если она лежит на одном из отрезков.</summary>
    private static bool InsertOn(List<P2> line, P2 p)
    {
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var a = line[i];
            var b = line[i + 1];
            if (Same(a, p) || Same(b, p)) return true;
            double l2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            if (l2 < Eps) continue;
            double t = ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / l2;
            if (t <= 0 || t >= 1 || Dist(p, new P2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)) > 0.05) continue;
            line.Insert(i + 1, p);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Goes horizontally first, then vertically; Simplify collapses the corner when the two points
    /// share an axis.
    /// </summary>
    private static List<P2> Elbow(P2 a, P2 b)
        => Simplify(new List<P2> { a, new P2(b.X, a.Y), b });

    /// <summary>
    /// Even-odd ray casting; points exactly on an edge may be classed either way.
    /// </summary>
    public static bool Inside(IReadOnlyList<P2> poly, P2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if (poly[i].Y > p.Y != poly[j].Y > p.Y
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Смещение контура (против часовой) внутрь на d.</summary>
    private static List<P2> OffsetPolygon(List<P2> pts, double d)
    {
        int n = pts.Count;
        if (n < 3) return null;
        var lines = new List<(P2 Origin, P2 Dir)>();
        for (int i = 0; i < n; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % n];
            double len = Dist(a, b);
            if (len < Eps) return null;
            var dir = new P2((b.X - a.X) / len, (b.Y - a.Y) / len);
            lines.Add((new P2(a.X - dir.Y * d, a.Y + dir.X * d), dir));
        }
        var result = new List<P2>();
        for (int i = 0; i < n; i++)
        {
            var (p0, d0) = lines[(i + n - 1) % n];
            var (p1, d1) = lines[i];
            double cross = d0.X * d1.Y - d0.Y * d1.X;
            // When consecutive edges are parallel there is no intersection, so the shifted start
            // of the current edge is used.
            if (Math.Abs(cross) < 1e-9)
            {
                result.Add(p1);
            }
            else
            {
                // Parameter along the previous shifted line at which it meets the current one,
                // from the 2D cross-product line intersection.
                double t = ((p1.X - p0.X) * d1.Y - (p1.Y - p0.Y) * d1.X) / cross;
                result.Add(new P2(p0.X + d0.X * t, p0.Y + d0.Y * t));
            }
        }
        return result;
    }

    /// <summary>Без повторов подряд и без промежуточных точек на прямой.</summary>
    private static List<P2> Simplify(List<P2> pts)
    {
        // First removes consecutive duplicates.
        var r = new List<P2>();
        foreach (var p in pts)
            if (r.Count == 0 || !Same(r[^1], p))
                r.Add(p);
        // Walks from the end and removes middle vertices that continue straight on (collinear with
        // a positive dot product). U-turns, where the dot product is negative, are kept.
        for (int k = r.Count - 2; k >= 1; k--)
        {
            P2 a = r[k - 1], b = r[k], c = r[k + 1];
            double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            double dot = (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y);
            if (Math.Abs(cross) < Eps && dot > 0) r.RemoveAt(k);
        }
        return r;
    }

    /// <summary>Веса рёбер графа (Дейкстра).</summary>
    public static class Weights
    {
        /// <summary>
        /// Per-metre multipliers for in-room paths, plus the per-metre, fixed and partition costs
        /// of wall passages.
        /// </summary>
        public const double Passage = 1;
        public const double OwnRoom = 1;
        public const double OtherRoom = 3;
        public const double Wall = 1;
        public const double WallPass = 0.5;
        public const double PartitionPass = 3;
    }

    private sealed class RoomGeo
    {
        public readonly AutoRoom Room;
        public readonly List<P2> Outline;
        public readonly List<P2> Off;
        public readonly double Area;

        public RoomGeo(AutoRoom room, double wallOffset)
        {
            Room = room;
            // The outline is simplified, its closing duplicate dropped, and it is reversed if
            // clockwise, so every later normal and offset assumes counter-clockwise order.
            var pts = Simplify(room.Outline.ToList());
            if (pts.Count > 1 && Same(pts[0], pts[^1])) pts.RemoveAt(pts.Count - 1);
            if (SignedArea(pts) < 0) pts.Reverse(); // против часовой
            Outline = pts;
            Area = Math.Abs(SignedArea(pts));
            var off = OffsetPolygon(pts, wallOffset);
            // Falls back to the raw outline when offsetting fails, or leaves less than 5% of the
            // room's area.
            Off = off != null && Math.Abs(SignedArea(off)) > 0.05 * Area ? off : pts;
            // _cum[i] is the arc length to Off[i], and _cum[n] is the full perimeter; this is the
            // parameter used by ParamOf, PointAt and Walk.
            _cum = new double[Off.Count + 1];
            for (int i = 0; i < Off.Count; i++)
                _cum[i + 1] = _cum[i] + Dist(Off[i], Off[(i + 1) % Off.Count]);
            // Основная ось комнаты — направление её самого длинного ребра.
            int k = Enumerable.Range(0, pts.Count)
                .OrderByDescending(i => Dist(pts[i], pts[(i + 1) % pts.Count])).FirstOrDefault();
            // The axis is the angle of the longest outline edge, or 0 for degenerate outlines.
            _axis = pts.Count > 1
                ? Math.Atan2(pts[(k + 1) % pts.Count].Y - pts[k].Y, pts[(k + 1) % pts.Count].X - pts[k].X)
                : 0;
        }

        private readonly double[] _cum;
        private readonly double _axis;
        private double Perimeter => _cum[^1];

        /// <summary>
        /// Right-hand unit normal of the edge, which points outward on a counter-clockwise outline.
        /// </summary>
        public P2 OutwardNormal(int edge)
        {
            var a = Outline[edge];
            var b = Outline[(edge + 1) % Outline.Count];
            double len = Dist(a, b);
            return new P2((b.Y - a.Y) / len, -(b.X - a.X) / len);
        }

        /// <summary>
        /// Minimum distance from p to the raw outline's segments; RoomOf uses it for points lying
        /// just outside a room.
        /// </summary>
        public double Distance(P2 p)
        {
            double min = double.MaxValue;
            for (int i = 0; i < Outline.Count; i++)
            {
                var a = Outline[i];
                var b = Outline[(i + 1) % Outline.Count];
                double l2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
                double t = l2 < Eps ? 0
                    : Math.Max(0, Math.Min(1, ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / l2));
                min = Math.Min(min, Dist(p, new P2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)));
            }
            return min;
        }

        /// <summary>
        /// Projects p onto the offset outline through its arc parameter.
        /// </summary>
        public P2 NearestCenter(P2 p)
            => PointAt(ParamOf(p));

        /// <summary>Параметр (длина по смещённому периметру) ближайшей к точке точки контура.</summary>
        private double ParamOf(P2 p)
        {
            double best = double.MaxValue, bestS = 0;
            for (int i = 0; i < Off.Count; i++)
            {
                var a = Off[i];
                var b = Off[(i + 1) % Off.Count];
                double len = Dist(a, b);
                if (len < Eps) continue;
                // t is measured in metres along the edge and clamped to it; on near-equal
                // distances the earlier edge wins.
                double t = Math.Max(0, Math.Min(len,
                    ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / len));
                var foot = new P2(a.X + (b.X - a.X) * t / len, a.Y + (b.Y - a.Y) * t / len);
                double d = Dist(p, foot);
                if (d < best - Eps)
                {
                    best = d;
                    bestS = _cum[i] + t;
                }
            }
            return bestS;
        }

        private P2 PointAt(double s)
        {
            // Wraps s into one perimeter before finding the segment that contains it.
            s = Mod(s, Perimeter);
            for (int i = 0; i < Off.Count; i++)
            if (s <= _cum[i + 1] + Eps)
            {
                var a = Off[i];
                var b = Off[(i + 1) % Off.Count];
                double len = _cum[i + 1] - _cum[i];
                double t = len < Eps ? 0 : (s - _cum[i]) / len;
                return new P2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
            }
            // Reached only when rounding pushes s past the last cumulative length.
            return Off[0];
        }

        /// <summary>Обход по периметру от s в сторону dir (±Δs) через углы.</summary>
        private List<P2> Walk(double s, double dir)
        {
            var pts = new List<P2> { PointAt(s) };
            double p = Perimeter;
            int n = Off.Count;
            int k = IndexOf(s);
            if (dir > 0)
            {
                for (int j = 1; j <= n; j++)
                {
                    int idx = (k + j) % n;
                    double ang = Mod(_cum[idx] - s, p);
                    // Forward, the corners strictly between s and s+dir are added in order.
                    if (ang >= dir - Eps) break;
                    if (ang > Eps) pts.Add(Off[idx]);
                }
            }
            else if (dir < 0)
            {
                // Backward, the scan starts at corner k itself, since that corner lies behind s on
                // its own segment.
                for (int j = 0; j < n; j++)
                {
                    int idx = Mod(k - j, n);
                    double ang = Mod(s - _cum[idx], p);
                    if (ang <= Eps) continue;
                    if (ang >= -dir - Eps) break;
                    pts.Add(Off[idx]);
                }
            }
            pts.Add(PointAt(s + dir));
            return Simplify(pts);
        }

        private int IndexOf(double s)
        {
            // Index of the segment containing s; a position at the very end maps to the last
            // segment.
            s = Mod(s, Perimeter);
            for (int i = 0; i < Off.Count; i++)
            if (s < _cum[i + 1] - Eps) return i;
            return Off.Count - 1;
        }

        /// <summary>Ломаная a→b внутри комнаты (углы — вершины смещённого периметра).</summary>
        public List<P2> Route(P2 a, P2 b, AutoRouteMode mode)
        {
            // Direct mode first tries a one-bend route through the interior and uses it if it
            // fits.
            if (mode == AutoRouteMode.Direct)
            {
                var same = Segment(a, b);
                if (same != null) return same;
            }
            // Обход по периметру: концы сносим к ближайшим точкам контура
            // и идём в более короткую сторону.
            double sa = ParamOf(a);
            double sb = ParamOf(b);
            double p = Perimeter;
            // The walk goes whichever way round is shorter, with ties going forward. The ends are
            // linked to the offset outline by short stubs.
            double cw = Mod(sb - sa, p), ccw = Mod(sa - sb, p);
            double dir = cw <= ccw ? cw : -ccw;
            var walk = Walk(sa, dir);
            var pts = new List<P2> { a };
            pts.AddRange(walk);
            pts.Add(b);
            pts = Simplify(pts);
            // Проходное помещение: если можно пройти сквозь внутренность
            // (с одним углом) и это короче обхода по периметру, ребро идёт
            // напрямик, а не по стене.
            if (Room.Passage)
            {
                var through = Through(a, b);
                if (through != null && Length(through) < Length(pts) - Eps)
                    return through;
            }
            return pts;
        }

        /// <summary>
        /// Через внутренность с одним изгибом по оси комнаты: из вариантов,
        /// лежащих внутри, — тот, что ближе всего держится к стенам.
        /// </summary>
        private List<P2> Through(P2 a, P2 b)
        {
            List<P2> best = null;
            double bestCost = double.MaxValue;
            foreach (var v in Corners(a, b))
            {
                var pl = Simplify(new List<P2> { a, v, b });
                if (!Fits(pl)) continue;
                // Each segment's length is weighted by the distance of its midpoint from the
                // offset outline, so routes that hug the walls score lower.
                double cost = 0;
                for (int i = 0; i + 1 < pl.Count; i++)
                    cost += Dist(pl[i], pl[i + 1])
                        * WallDistance(new P2((pl[i].X + pl[i + 1].X) / 2, (pl[i].Y + pl[i + 1].Y) / 2));
                if (cost < bestCost - Eps)
                {
                    bestCost = cost;
                    best = pl;
                }
            }
            return best;
        }

        /// <summary>Расстояние от точки до смещённого периметра.</summary>
        private double WallDistance(P2 p)
            => Dist(p, PointAt(ParamOf(p)));

        /// <summary>С одним изгибом по оси комнаты: первый вариант, целиком лежащий внутри.</summary>
        private List<P2> Segment(P2 a, P2 b)
        {
            foreach (var v in Corners(a, b))
            {
                var pl = Simplify(new List<P2> { a, v, b });
                if (Fits(pl)) return pl;
            }
            return null;
        }

        /// <summary>Две точки изгиба a→b вдоль осей комнаты.</summary>
        private IEnumerable<P2> Corners(P2 a, P2 b)
        {
            // a and b are rotated into the room-axis frame. The two bends are (bu, av) and (au,
            // bv): first along the axis then across it, or the reverse.
            var r = new Rotation { Cos = Math.Cos(_axis), Sin = Math.Sin(_axis) };
            double au = a.X * r.Cos + a.Y * r.Sin;
            double av = -a.X * r.Sin + a.Y * r.Cos;
            double bu = b.X * r.Cos + b.Y * r.Sin;
            double bv = -b.X * r.Sin + b.Y * r.Cos;
            yield return FromAxis(bu, av, r);
            yield return FromAxis(au, bv, r);
        }

        /// <summary>Ломаная целиком внутри контура (проверка по точкам отрезков).</summary>
        private bool Fits(List<P2> pl)
        {
            // Tests nine interior sample points per segment against the raw outline; the endpoints
            // themselves are not tested.
            for (int i = 0; i + 1 < pl.Count; i++)
            for (int k = 1; k < 10; k++)
            {
                var p = new P2(pl[i].X + (pl[i + 1].X - pl[i].X) * k / 10.0,
                    pl[i].Y + (pl[i + 1].Y - pl[i].Y) * k / 10.0);
                if (!GroupAutoRoute.Inside(Outline, p)) return false;
            }
            return true;
        }

        /// <summary>
        /// Двери по контуру от точки: параметр точки, двери по удалению вдоль
        /// контура и место разрыва, при котором обход обеих сторон короче всего.
        /// </summary>
        private (double S0, List<(P2 P, double S, double D)> Doors, int Split) Open(P2 target, List<P2> doors)
        {
            double p = Perimeter;
            // Doors are sorted by forward arc distance D from the target's parameter.
            double s0 = ParamOf(target);
            var ptl = doors
                .Select(d => (P: d, S: ParamOf(d)))
                .Select(x => (x.P, x.S, D: Mod(x.S - s0, p)))
                .OrderBy(x => x.D)
                .ToList();
            int k = 0;
            double best = double.MaxValue;
            // Doors before m are reached going forward, costing D[m-1], and the rest going
            // backward, costing p - D[m]; the split with the smallest sum wins. Example: p=10 and
            // D=[1,8] give m=1 at cost 3.
            for (int m = 0; m <= ptl.Count; m++)
            {
                double len = (m > 0 ? ptl[m - 1].D : 0) + (m < ptl.Count ? p - ptl[m].D : 0);
                if (len < best - Eps)
                {
                    best = len;
                    k = m;
                }
            }
            return (s0, ptl, k);
        }

        /// <summary>
        /// Вдоль стены: от точки к контуру и по контуру в обе стороны до
        /// крайних дверей с разрывом в самом длинном промежутке; к дверям
        /// вне контура — отводы.
        /// </summary>
        public List<List<P2>> Along(P2 target, List<P2> doors)
        {
            var result = new List<List<P2>>();
            if (doors.Count == 0) return result;
            double p = Perimeter;
            var (s0, ptl, k) = Open(target, doors);

            // Stub from the target to its foot on the offset outline.
            var pl = Simplify(new List<P2> { target, PointAt(s0) });
            bool cont = true;
            // The stub is attached only to the first line built, so it is not drawn twice.
            if (k > 0)
            {
                result.Add(Simplify(pl.Concat(Walk(s0, ptl[k - 1].D)).ToList()));
                cont = false;
            }
            if (k < ptl.Count)
                result.Add(Simplify((cont ? pl : new List<P2>()).Concat(Walk(s0, -(p - ptl[k].D))).ToList()));

            // Each door is inserted at its foot on the first line that accepts it. A door more
            // than 5 cm off the outline also gets its own branch from the foot.
            foreach (var d in ptl)
            {
                var foot = PointAt(d.S);
                bool near = Dist(foot, d.P) <= 0.05;
                foreach (var r in result)
                if (InsertOn(r, near ? d.P : foot)) break;
                if (!near) result.Add(new List<P2> { foot, d.P });
            }
            return result;
        }

        /// <summary>
        /// Обход дверей: от точки по очереди к дверям каждой стороны
        /// разрыва, напрямую внутри комнаты.
        /// </summary>
        public List<List<P2>> Ring(P2 target, List<P2> doors)
        {
            var result = new List<List<P2>>();
            if (doors.Count == 0) return result;
            var (_, ptl, k) = Open(target, doors);
            // The forward doors form one chain; the backward doors are reversed so the nearest one
            // comes first.
            foreach (var lo in new[]
                {
                    ptl.Take(k).Select(d => d.P).ToList(),
                    ptl.Skip(k).Reverse().Select(d => d.P).ToList()
                }.Where(l => l.Count > 0))
            {
                var pl = new List<P2> { target };
                P2 prev = target;
                foreach (var v in lo)
                {
                    // Each hop is routed Direct. The route starts at prev, so its first point is
                    // skipped to avoid a duplicate.
                    pl.AddRange(Route(prev, v, AutoRouteMode.Direct).Skip(1));
                    prev = v;
                }
                result.Add(Simplify(pl));
            }
            return result;
        }

        /// <summary>
        /// Inverse of the rotation in Corners, mapping axis-frame coordinates back to plan
        /// coordinates.
        /// </summary>
        private static P2 FromAxis(double u, double v, Rotation r)
            => new P2(u * r.Cos - v * r.Sin, u * r.Sin + v * r.Cos);

        private struct Rotation
        {
            public double Cos;
            public double Sin;
        }
    }
}
