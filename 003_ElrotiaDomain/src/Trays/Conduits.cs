/*
 * Sizes conduit pipes and corrugated ducts for cable routes laid by a conduit method, then turns
 * the sizing into a parts list with notes. Compute is the main path. It keeps the conduit lines,
 * finds route nodes (shared vertices and line ends that meet the middle of another line) to decide
 * turns and tees, splits the lines into sections through Sections, and sizes each section, node
 * and drop group through Fit. Parts then adds up runs and fittings by catalogue code. Sizing takes
 * the first catalogue item whose allowed area holds the cables, so catalogue order decides which
 * size is chosen.
 */
namespace Elrotia.Domain.Trays;

using Elrotia.Domain.Plan;

/// <summary>Расчёт труб и гофрированных коробов для трубных способов прокладки: подбор сортамента по заполнению сечения, участки, фитинги и спецификация.</summary>
public static class Conduits
{
    /// <summary>Допустимое заполнение сечения кабелями, %.</summary>
    public const double LimitPercent = 40.0;

    /// <summary>
    /// Used only to format the area and limit numbers inside the warning texts that Fit builds.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo(zenmevel.avg.w());

    /// <summary>Трубный/гофрированный способ прокладки?</summary>
    public static bool IsConduit(string method)
    {
        // The method is normalised through LayingMethods.Get first, so any alias of the three
        // conduit keys matches; the third key is the one Fit treats as a duct.
        var key = LayingMethods.Get(method).Key;
        return key == zenmevel.avg.Ea() || key == zenmevel.avg.EB() || key == zenmevel.avg.Eb();
    }

    /// <summary>
    /// Each cable group counts as Count round cables of its diameter, with a count of zero or less
    /// treated as one. Example: diameter 10 mm, count 2 gives 2 × 78.54 = 157.08 mm².
    /// </summary>
    private static double CableArea(IEnumerable<TrayCable> cables) => cables.Sum(c => Math.Max(1, c.Count) * Math.PI * c.Diameter * c.Diameter / 4.0);

    /// <summary>Наименьшая труба из каталога, у которой площадь кабелей не превышает limitPercent внутреннего сечения.</summary>
    public static PipeSize? SelectPipe(IReadOnlyList<TrayCable> cables, double limitPercent = LimitPercent)
    {
        var area = CableArea(cables);
        // An empty list returns null rather than the first pipe. The 1e-9 margin lets an area
        // exactly on the limit pass despite rounding. Example: 157.08 mm² at 40 % needs an inner
        // area of at least 392.7 mm².
        return cables.Count == 0 ? null : ConduitCatalog.Pipes.FirstOrDefault(p => area <= p.InnerAreaMm2 * limitPercent / 100.0 + 1e-9);
    }

    /// <summary>Наименьший короб из каталога по заполнению полезного сечения; наибольший диаметр кабеля не больше меньшей стороны короба минус 3 мм.</summary>
    public static DuctSize? SelectDuct(IReadOnlyList<TrayCable> cables, double limitPercent = LimitPercent)
    {
        if (cables.Count == 0) return null;
        var area = CableArea(cables);
        var thick = cables.Max(c => c.Diameter);
        // Besides fill, the thickest cable must clear the smaller side less 3 mm. Example: a 16 ×
        // 25 duct admits cables up to 13 mm.
        return ConduitCatalog.Ducts.FirstOrDefault(d => area <= d.UsefulMm2 * limitPercent / 100.0 + 1e-9 && thick <= Math.Min(d.WidthMm, d.HeightMm) - 3);
    }

    /// <summary>Подбор изделия для участка: для короба — короб, для прочих трубных способов — труба; если размер не найден — участок с предупреждением.</summary>
    public static ConduitRun Fit(string method, double lengthM, IReadOnlyList<TrayCable> cables, bool drop)
    {
        var key = LayingMethods.Get(method).Key;
        var area = CableArea(cables);
        // No cables gives a run with no item and zero fill, so Ok is false for it in Parts.
        if (cables.Count == 0)
            return new ConduitRun(key, lengthM, cables, drop, null, null, 0, zenmevel.avg.EC());
        // короб
        if (key == zenmevel.avg.Eb())
        {
            var d = SelectDuct(cables, LimitPercent);
            // Fill is the cable area over the useful section in percent, e.g. 157.08 / 500 × 100 =
            // 31.4 %. On failure the warning quotes the area, the mark of the last duct in the
            // catalogue and the limit.
            return d != null ? new ConduitRun(key, lengthM, cables, drop, null, d, area / d.UsefulMm2 * 100, zenmevel.avg.A())
                : new ConduitRun(key, lengthM, cables, drop, null, null, 0, zenmevel.avg.Ec() + area.ToString(zenmevel.avg.o(), Ru) + zenmevel.avg.ED() + ConduitCatalog.Ducts[^1].Mark + zenmevel.avg.Ed() + LimitPercent.ToString(zenmevel.avg.o(), Ru) + zenmevel.avg.EE());
        }
        // Every key other than the duct key gets a pipe, including a key that IsConduit would
        // reject.
        var pipe = SelectPipe(cables, LimitPercent);
        return pipe != null
            ? new ConduitRun(key, lengthM, cables, drop, pipe, null, area / pipe.InnerAreaMm2 * 100, zenmevel.avg.A())
            : new ConduitRun(key, lengthM, cables, drop, null, null, 0, zenmevel.avg.Ec() + area.ToString(zenmevel.avg.o(), Ru) + zenmevel.avg.Ee() + ConduitCatalog.Pipes[^1].OuterMm + zenmevel.avg.Ed() + LimitPercent.ToString(zenmevel.avg.o(), Ru) + zenmevel.avg.EF());
    }

    /// <summary>Разбиение трубных линий на участки: совпадающие отрезки одного способа и отметки объединяются, каждый промежуток с неизменным набором групп кабелей — отдельный участок.</summary>
    public static List<(string Key, double LenM, IReadOnlyList<int> CableGroups)> Sections(IEnumerable<ConduitLine> lines, double tolM = 0.05)
    {
        // Each non-degenerate segment of a conduit line with cables is kept with its method key,
        // elevation and group ids.
        var segs = new List<(P2 A, P2 B, string Method, double? Elev, IReadOnlyList<int> Cables)>();
        foreach (var line in lines)
        {
            var key = LayingMethods.Get(line.Method).Key;
            if (!IsConduit(key) || line.GroupIds.Count == 0) continue;
            for (var i = 1; i < line.Points.Count; i++)
                if (line.Points[i - 1].DistanceTo(line.Points[i]) > 1e-6)
                    segs.Add((line.Points[i - 1], line.Points[i], key, line.ElevationM, line.GroupIds));
        }
        var n = segs.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Union-find over segment indices; path halving keeps the parent chains short.
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        bool Overlap(int s, int t)
        {
            var a = segs[s]; var b = segs[t];
            if (a.Method != b.Method || a.Elev.HasValue != b.Elev.HasValue || a.Elev.HasValue && Math.Abs(a.Elev.Value - b.Elev!.Value) > 1e-6) return false;
            var len = a.A.DistanceTo(a.B);
            // Cross divided by the segment length is the perpendicular distance, so both ends of b
            // must lie within tolM of a's line.
            if (Math.Abs(Cross(a.A, a.B, b.A)) / len > tolM || Math.Abs(Cross(a.A, a.B, b.B)) / len > tolM) return false; // параллельно и рядом
            var u1 = T(a.A, a.B, b.A); var u2 = T(a.A, a.B, b.B);
            // The projected intervals of a and b along a must share more than 1 mm.
            return Math.Min(Math.Max(u1, u2), len) - Math.Max(Math.Min(u1, u2), 0) > 0.001; // перекрытие > 1 мм
        }
        for (var s = 0; s < n; s++)
            for (var t = s + 1; t < n; t++)
                if (Find(s) != Find(t) && Overlap(s, t)) parent[Find(t)] = Find(s);
        var result = new List<(string Key, double LenM, IReadOnlyList<int> CableGroups)>();
        foreach (var grp in Enumerable.Range(0, n).GroupBy(Find))
        {
            var first = segs[grp.Key];
            // Each segment's ends are projected onto the axis of the group's root segment, giving
            // an interval in metres with its cable groups.
            var raw = grp.Select(i => (Min: Math.Min(T(first.A, first.B, segs[i].A), T(first.A, first.B, segs[i].B)), Max: Math.Max(T(first.A, first.B, segs[i].A), T(first.A, first.B, segs[i].B)), segs[i].Cables)).ToList();
            // The sorted interval ends cut the axis into elementary pieces. Each piece is
            // classified by which intervals cover its midpoint.
            var ends = raw.SelectMany(r => new[] { r.Min, r.Max }).OrderBy(x => x).ToList();
            double len = 0; string? was = null; List<int>? groups = null;
            void Flush() { if (groups != null && len > 1e-6) result.Add((first.Method, len, groups)); len = 0; groups = null; was = null; }
            for (var i = 1; i < ends.Count; i++)
            {
                if (ends[i] - ends[i - 1] < 1e-6) continue;
                var mid = (ends[i - 1] + ends[i]) / 2;
                var cover = raw.Where(r => r.Min <= mid && mid <= r.Max).SelectMany(r => r.Cables).Distinct().OrderBy(x => x).ToList();
                var current = string.Join(zenmevel.avg.Ef(), cover);
                // A section closes whenever the covering set changes; uncovered gaps close it and
                // add no length. Example: A spans 0–10 with {1} and B spans 4–10 with {2}. This
                // gives 4 m with {1} and 6 m with {1,2}. A set that recurs after a different one
                // starts a new section.
                if (current != was) { Flush(); if (cover.Count > 0) { groups = cover; was = current; } }
                if (cover.Count > 0) len += ends[i] - ends[i - 1];
            }
            Flush();
        }
        return result;
    }

    /// <summary>Изделия по трубным линиям трассы и спускам; участки без подходящего размера помечаются предупреждением.</summary>
    public static List<ConduitRun> Compute(IEnumerable<ConduitLine> lines, IEnumerable<(int Reg, LayingDrop Drop)> drops,
        Func<int, TrayCable?> cableOf) => Compute(lines, drops, cableOf, out _);

    public static List<ConduitRun> Compute(IEnumerable<ConduitLine> lines, IEnumerable<(int Reg, LayingDrop Drop)> drops,
        Func<int, TrayCable?> cableOf, out List<ConduitFitting> fittings)
    {
        // Reassigning lines makes the node loops and Sections see only lines that are conduit,
        // carry cables and have at least two points.
        var line = lines.Where(l => IsConduit(l.Method) && l.GroupIds.Count > 0 && l.Points.Count > 1).ToList();
        lines = line;
        // узлы в вершинах линий: три направления и больше — тройник, два не по прямой — поворот
        fittings = new List<ConduitFitting>();
        // Each node holds its position, method key, distinct unit directions of the attached
        // segments, and the cables passing through.
        var nodes = new List<(P2 At, string Method, List<(double X, double Y)> Dirs, HashSet<int> Cables)>();
        void Add(P2 at, P2 other, string m, IReadOnlyList<int> cables)
        {
            var dist = at.DistanceTo(other);
            if (dist < 1e-6) return;
            var dx = (other.X - at.X) / dist; var dy = (other.Y - at.Y) / dist;
            // Points of the same method within 0.1 m share a node. A direction within about 15° of
            // one already stored (cos 15° ≈ 0.966) is not added again.
            var i = nodes.FindIndex(n => n.Method == m && n.At.DistanceTo(at) <= 0.1);
            if (i < 0) { nodes.Add((at, m, new List<(double, double)>(), new HashSet<int>())); i = nodes.Count - 1; }
            if (!nodes[i].Dirs.Any(u => u.X * dx + u.Y * dy > 0.966)) nodes[i].Dirs.Add((dx, dy));
            foreach (var c in cables) nodes[i].Cables.Add(c);
        }
        foreach (var l in lines)
        {
            var m = LayingMethods.Get(l.Method).Key;
            for (var i = 0; i < l.Points.Count; i++)
            {
                if (i > 0) Add(l.Points[i], l.Points[i - 1], m, l.GroupIds);
                // An inner vertex gets two directions and a line end one; ends of different lines
                // meeting there add theirs to the same node.
                if (i < l.Points.Count - 1) Add(l.Points[i], l.Points[i + 1], m, l.GroupIds);
            }
        }
        // концы линий, примыкающие к середине отрезка другой линии того же способа
        foreach (var l in lines)
            foreach (var end in new[] { l.Points[0], l.Points[^1] })
                foreach (var o in lines)
                {
                    if (ReferenceEquals(o, l) || LayingMethods.Get(o.Method).Key != LayingMethods.Get(l.Method).Key) continue;
                    for (var i = 1; i < o.Points.Count; i++)
                    {
                        var a = o.Points[i - 1]; var b = o.Points[i]; var len = a.DistanceTo(b);
                        if (len < 1e-6) continue;
                        var u = ((end.X - a.X) * (b.X - a.X) + (end.Y - a.Y) * (b.Y - a.Y)) / (len * len);
                        var foot = new P2(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
                        // u is the projection parameter along o's segment. Ends within 0.1 m of
                        // either segment end are skipped, since vertex nodes cover them, and so
                        // are ends more than 0.05 m off the segment.
                        if (u * len <= 0.1 || (1 - u) * len <= 0.1 || foot.DistanceTo(end) > 0.05) continue;
                        var key = LayingMethods.Get(o.Method).Key;
                        Add(end, a, key, o.GroupIds);
                        // Adding both directions of o's segment to the end's own direction gives
                        // that node three directions, so it becomes a tee.
                        Add(end, b, key, o.GroupIds);
                    }
                }
        foreach (var n in nodes)
        {
            // Two directions form a turn only when their dot product exceeds -0.966, i.e. they
            // bend more than about 15° from straight.
            if (n.Dirs.Count < 3 && !(n.Dirs.Count == 2 && n.Dirs[0].X * n.Dirs[1].X + n.Dirs[0].Y * n.Dirs[1].Y > -0.966)) continue;
            var kind = n.Dirs.Count >= 3 ? ConduitFittingKind.Tee : ConduitFittingKind.Turn;
            // The fitting is sized for every cable through the node, with unknown groups dropped.
            // It is recorded only if a size is found.
            var f = Fit(n.Method, 0, n.Cables.Select(cableOf).Where(c => c != null).Select(c => c!).ToList(), false);
            if (f.Ok) fittings.Add(new ConduitFitting(kind, n.Method, f.Pipe, f.Duct));
        }
        var runs = new List<ConduitRun>();
        foreach (var (key, lenM, cables) in Sections(lines))
            runs.Add(Fit(key, lenM, cables.Select(cableOf).Where(c => c != null).Select(c => c!).ToList(), false));
        foreach (var grp in drops.Where(d => IsConduit(d.Drop.Method) && d.Drop.LengthM > 1e-6)
            .GroupBy(d => (X: Math.Round(d.Drop.At.X * 10), Y: Math.Round(d.Drop.At.Y * 10), Key: LayingMethods.Get(d.Drop.Method).Key)))
        {
            var groups = grp.GroupBy(x => x.Reg).ToList();
            var cs = groups.Select(g => cableOf(g.Key)!).Where(c => c != null).ToList();
            // Length is the largest per-Reg total, not the sum. Example: Reg 1 with 2 m + 1 m and
            // Reg 2 with 2.5 m gives 3 m carrying two cables.
            var run = Fit(grp.Key.Key, groups.Max(g => g.Sum(x => x.Drop.LengthM)), cs, true);
            runs.Add(run);
            // спуск из узла трассы: угол или тройник
            var place = grp.First().Drop.At;
            var idx = nodes.Where(n => n.Method == grp.Key.Key && n.At.DistanceTo(place) <= 0.1)
                .Select(n => n.Dirs.Count).DefaultIfEmpty(0).Max();
            // One direction, a route end, gives a drop corner; two or more give a drop tee; no
            // node gives no fitting.
            if (run.Ok && idx > 0) fittings.Add(new ConduitFitting(idx >= 2 ? ConduitFittingKind.DropTee : ConduitFittingKind.DropCorner, grp.Key.Key, run.Pipe, run.Duct));
        }
        return runs;
    }

    /// <summary>
    /// Example: p = (0,0), q = (10,0), s = (3,2) gives 20, and 20 / |pq| = 2 m from the line.
    /// </summary>
    internal static double Cross(P2 p, P2 q, P2 s) => (q.X - p.X) * (s.Y - p.Y) - (q.Y - p.Y) * (s.X - p.X);
    /// <summary>
    /// Distance of s's projection from p along pq, which can be negative or exceed |pq|. With the
    /// same points it is 30 / 10 = 3.
    /// </summary>
    internal static double T(P2 p, P2 q, P2 s) => ((s.X - p.X) * (q.X - p.X) + (s.Y - p.Y) * (q.Y - p.Y)) / p.DistanceTo(q);

    /// <summary>Спецификация по участкам и фитингам: трубы и короба с округлением до целых отрезков, держатели, муфты, отводы, соединители и фитинги коробов; примечания и число участков без решения.</summary>
    public static (IReadOnlyList<TrayPart> Parts, IReadOnlyList<string> Notes) Parts(IReadOnlyList<ConduitRun> runs, IReadOnlyList<ConduitFitting>? fittings = null)
    {
        fittings ??= Array.Empty<ConduitFitting>();
        var parts = new List<TrayPart>();
        var notes = new List<string>();
        foreach (var pipe in runs.Where(r => r.Pipe != null).GroupBy(r => r.Pipe!.Code).OrderBy(g => g.First().Pipe!.OuterMm))
        {
            var p = pipe.First().Pipe!;
            // Total length is rounded up to whole pieces. Example: 7.3 m with 3 m pieces gives 3
            // pieces, 9 m. The 1e-9 margin keeps exact multiples from gaining a piece.
            parts.Add(new TrayPart(6, p.Name, p.Code, zenmevel.avg.EG(), Math.Ceiling(pipe.Sum(r => r.LengthM) / p.LengthM - 1e-9) * p.LengthM, zenmevel.avg.Eg()));
            var step = ConduitCatalog.HolderStepM(p.OuterMm);
            // Counted per run and only for runs with the first conduit key: ceil(length / step) +
            // 1, e.g. 5 m at a 1 m step gives 6.
            var couplers = pipe.Where(r => r.Method == zenmevel.avg.Ea()).Sum(r => (int)Math.Ceiling(r.LengthM / step - 1e-9) + 1);
            if (couplers > 0)
            {
                var (code, name) = ConduitCatalog.Holder(p.OuterMm);
                var i = parts.FindIndex(x => x.Code == code);
                // If a line with this code already exists, the quantity is added to it instead of
                // adding a duplicate line.
                if (i >= 0) parts[i] = parts[i] with { Quantity = parts[i].Quantity + couplers };
                else parts.Add(new TrayPart(6, name, code, zenmevel.avg.EH(), couplers, zenmevel.avg.Eg()));
            }
            // Joints are pieces minus one, counted per run, e.g. 7.3 m at 3 m gives 2. Short runs
            // add none.
            AddPart(6, ConduitCatalog.Coupling(p.OuterMm), pipe.Sum(r => Math.Max(0, (int)Math.Ceiling(r.LengthM / p.LengthM - 1e-9) - 1)), zenmevel.avg.Eg());
            // Bends come from turn and drop-corner fittings sized to this pipe code. Without a
            // catalogue bend a note replaces the part.
            var tips = fittings.Count(f => f.Pipe?.Code == p.Code && (f.Kind == ConduitFittingKind.Turn || f.Kind == ConduitFittingKind.DropCorner));
            if (tips > 0)
            {
                var bend = ConduitCatalog.Bend(p.OuterMm);
                if (bend != null) AddPart(6, bend.Value, tips, zenmevel.avg.Eg());
                else notes.Add(zenmevel.avg.dR() + p.OuterMm + zenmevel.avg.Eh() + tips + zenmevel.avg.EI());
            }
        }
        foreach (var duct in runs.Where(r => r.Duct != null).GroupBy(r => r.Duct!.Code).OrderBy(g => g.First().Duct!.UsefulMm2))
        {
            var d = duct.First().Duct!;
            parts.Add(new TrayPart(7, d.Name, d.Code, zenmevel.avg.EG(), Math.Ceiling(duct.Sum(r => r.LengthM) / d.LengthM - 1e-9) * d.LengthM, zenmevel.avg.Ei()));
            if (ConduitCatalog.DuctJoint(d) is var j && j != null) AddPart(7, j.Value, duct.Sum(r => Math.Max(0, (int)Math.Ceiling(r.LengthM / d.LengthM - 1e-9) - 1)), zenmevel.avg.Ei());
            foreach (var kind in new[] { ConduitFittingKind.Turn, ConduitFittingKind.DropCorner, ConduitFittingKind.Tee })
            {
                // The tee line also counts drop tees, so both map to the same duct fitting.
                var n = fittings.Count(f => f.Duct?.Code == d.Code && (f.Kind == kind || kind == ConduitFittingKind.Tee && f.Kind == ConduitFittingKind.DropTee));
                if (n > 0 && ConduitCatalog.DuctFitting(d, kind) is var fit && fit != null) AddPart(7, fit.Value, n, zenmevel.avg.Ei());
            }
        }
        if (fittings.Any(f => f.Duct != null && f.Kind == ConduitFittingKind.Turn)) notes.Add(zenmevel.avg.EJ());
        if (parts.Count > 0) notes.Add(zenmevel.avg.Ej());
        var unresolved = runs.Count(r => !r.Ok);
        // Runs without a size are only counted in a note; they add no parts.
        if (unresolved > 0) notes.Add(zenmevel.avg.EK() + unresolved + zenmevel.avg.Ek());
        return (parts, notes);

        void AddPart(int kind, (string Code, string Name) item, double q, string unit)
        {
            // Non-positive quantities add no line, and an existing code gets its quantity
            // increased instead.
            if (q <= 0) return;
            var i = parts.FindIndex(x => x.Code == item.Code);
            if (i >= 0) parts[i] = parts[i] with { Quantity = parts[i].Quantity + q };
            else parts.Add(new TrayPart(kind, item.Name, item.Code, zenmevel.avg.EH(), q, unit));
        }
    }
}
