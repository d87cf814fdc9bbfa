namespace Elrotia.Domain.Plan;

/// <summary>A wall (plan segment) index for mounter mode — a coarse spatial grid, for looking up the walls near a point in plan coordinates.</summary>
public sealed class WallIndex
{
    readonly List<(P2 A, P2 B)> _segs = new();
    readonly Dictionary<(int, int), List<int>> _grid = new();
    readonly double _cell;
    public int Count => _segs.Count;
    /// <summary>the endpoints of a wall segment by its index (the same order as when building)</summary>
    public (P2 A, P2 B) this[int i] => _segs[i];

    public WallIndex(IEnumerable<(P2 A, P2 B)> segments, double cell)
    {
        _cell = cell > 0 ? cell : 1;
        foreach (var raw in segments)
        {
            var s = raw;
            if (s.A.DistanceTo(s.B) < 1e-9) continue;
            int id = _segs.Count;
            _segs.Add(s);
            int xa = CellOf(Math.Min(s.A.X, s.B.X)), xb = CellOf(Math.Max(s.A.X, s.B.X));
            int ya = CellOf(Math.Min(s.A.Y, s.B.Y)), yb = CellOf(Math.Max(s.A.Y, s.B.Y));
            if ((long)(xb - xa + 1) * (yb - ya + 1) > 4096) continue; // a huge segment — too many cells; it is not put into the grid
            for (int x = xa; x <= xb; x++) for (int y = ya; y <= yb; y++)
            {
                if (!_grid.TryGetValue((x, y), out var lst)) _grid[(x, y)] = lst = new List<int>();
                lst.Add(id);
            }
        }
    }

    int CellOf(double v) => (int)Math.Floor(v / _cell);

    /// <summary>the walls (indices into the index) whose distance from the point is at most <paramref name="r"/>,
    /// ordered by that distance — each with its distance</summary>
    public List<(int Index, double Dist)> Near(P2 p, double r)
    {
        var res = new List<(int, double)>();
        var seen = new HashSet<int>();
        for (int x = CellOf(p.X - r); x <= CellOf(p.X + r); x++)
            for (int y = CellOf(p.Y - r); y <= CellOf(p.Y + r); y++)
            {
                if (!_grid.TryGetValue((x, y), out var lst)) continue;
                foreach (var i in lst)
                {
                    if (!seen.Add(i)) continue;
                    double d = MounterMode.Project(p, _segs[i].A, _segs[i].B).DistanceTo(p);
                    if (d <= r) res.Add((i, d));
                }
            }
        res.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return res;
    }
}

/// <summary>
/// math of mounter mode: the cursor is pulled onto a line parallel to the nearby wall at a given offset,
/// and into the corner where two such lines cross — so the installation boxes line up along the walls
/// and the cable goes along them at a right angle, not diagonally.
/// </summary>
public static class MounterMode
{
    /// <summary>
    /// where the cursor ends up in mounter mode: outside the capture reach it stays where it is. Otherwise the nearest wall is the
    /// <b>base</b> one; the cursor is moved onto the line parallel to it, on the cursor's side, at <paramref name="offset"/>.
    /// When another, non-parallel wall is in reach, the cursor goes to the crossing of both offset lines (a corner),
    /// unless that crossing is too far away. Also returns the direction of the base wall.</summary>
    public static (P2 C, P2? Dir) Adjust(WallIndex walls, P2 c, double offset, double capture)
    {
        var near = walls.Near(c, capture);
        if (near.Count == 0) return (c, null);
        var base0 = walls[near[0].Index];
        var (p0, d0) = Axis(base0.A, base0.B, c, offset);
        var abs = p0; var axis = d0;
        foreach (var (i, _) in near.Skip(1))
        {
            var w = walls[i];
            var dw = Unit(w.A, w.B);
            if (Math.Abs(Cross(axis, dw)) < 0.5) continue; // (almost) parallel to the base wall: not a corner
            var (q0, da) = Axis(w.A, w.B, c, offset);
            var cross = CrossX(abs, axis, q0, da);
            if (cross is null) break; // the offset lines are parallel: there's no separate corner
            var o = cross.Value;
            if (o.DistanceTo(c) > capture * 1.5) break; // the "corner" is too far away: a bogus nearby wall, not a corner
            return (o, axis);
        }
        double t = (c.X - abs.X) * axis.X + (c.Y - abs.Y) * axis.Y;
        return (new P2(abs.X + axis.X * t, abs.Y + axis.Y * t), axis);
    }

    /// <summary>
    /// <b>between two points the legs</b>: the segment is not a diagonal but two courses
    /// <b>along two axes perpendicular to one another</b> — one along the base wall, one across it.
    /// When the target is already on one of the axes through the previous point (to within <paramref name="tol"/>) — one course.
    /// Which course comes first follows the last direction, if given; otherwise the shorter one comes first.</summary>
    public static List<P2> Legs(P2 prev, P2 target, P2 axis, P2? lastDir, double tol)
    {
        var b = Unit(axis);
        var n = new P2(-b.Y, b.X);
        double a1 = Dot(new P2(target.X - prev.X, target.Y - prev.Y), b);
        double a2 = Dot(new P2(target.X - prev.X, target.Y - prev.Y), n);
        if (Math.Abs(a1) <= tol || Math.Abs(a2) <= tol)
            return new List<P2> { target }; // already on one of the axes: one straight course
        var along = new P2(prev.X + b.X * a1, prev.Y + b.Y * a1);
        var across = new P2(prev.X + n.X * a2, prev.Y + n.Y * a2);
        bool firstAlong = lastDir is { } ld ? Math.Abs(Dot(Unit(ld), b)) >= Math.Abs(Dot(Unit(ld), n)) : Math.Abs(a1) <= Math.Abs(a2);
        return new List<P2> { firstAlong ? along : across, target };
    }

    /// <summary>the point straight from the previous point (<paramref name="prev"/>) towards the cursor (<paramref name="c"/>),
    /// along <paramref name="axis"/> or across it — whichever the cursor is further off in</summary>
    public static P2 Ortho(P2 prev, P2 c, P2 axis)
    {
        var b = Unit(axis);
        var n = new P2(-b.Y, b.X);
        var d = new P2(c.X - prev.X, c.Y - prev.Y);
        double a1 = Dot(d, b), a2 = Dot(d, n);
        return Math.Abs(a1) >= Math.Abs(a2)
            ? new P2(prev.X + b.X * a1, prev.Y + b.Y * a1)
            : new P2(prev.X + n.X * a2, prev.Y + n.Y * a2);
    }

    /// <summary>the point of the segment closest to the given one.</summary>
    public static P2 Project(P2 p, P2 a, P2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        if (l2 < 1e-12) return a;
        double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
        return new P2(a.X + t * dx, a.Y + t * dy);
    }

    /// <summary>A line parallel to the wall, on the side of the cursor, at distance <paramref name="offset"/> from it.</summary>
    static (P2 P0, P2 Dir) Axis(P2 a, P2 b, P2 c, double offset)
    {
        var d = Unit(a, b);                  // the wall's own direction, not flipped
        var n = new P2(-d.Y, d.X);
        double side = Dot(new P2(c.X - a.X, c.Y - a.Y), n) >= 0 ? 1 : -1;
        return ((new P2(a.X + n.X * side * offset, a.Y + n.Y * side * offset), d));
    }

    /// <summary>Intersection of the lines (p0, d) and (q0, dq); <c>null</c> — parallel.</summary>
    static P2? CrossX(P2 p0, P2 d, P2 q0, P2 dq)
    {
        double den = Cross(d, dq);
        if (Math.Abs(den) < 1e-12) return null;
        double t = Cross(new P2(q0.X - p0.X, q0.Y - p0.Y), dq) / den;
        return new P2(p0.X + d.X * t, p0.Y + d.Y * t);
    }

    static P2 Unit(P2 a, P2 b) => Unit(new P2(b.X - a.X, b.Y - a.Y));
    static P2 Unit(P2 v)
    {
        double l = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        return l < 1e-12 ? new P2(1, 0) : new P2(v.X / l, v.Y / l);
    }
    static double Dot(P2 a, P2 o) => a.X * o.X + a.Y * o.Y;
    static double Cross(P2 a, P2 o) => a.X * o.Y - a.Y * o.X;
}
