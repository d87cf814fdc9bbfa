/*
 * Finds short segments that close door openings in a set of wall segments, so that a room outline
 * can be traced through doorways. DoorClosers builds one WallIndex over the input and asks
 * BuildWallCandidates for jambs, which are either short segments capped by two perpendicular walls
 * or two neighbouring free wall ends. It pairs jambs that are each other's nearest facing partner
 * and emits two closers per pair. It then links free ends of long walls that face each other
 * across a door-width gap. Every lookup goes through the same index with the same tol, and Key
 * snaps points to a tol grid so that jamb endpoints can be excluded from the second pass.
 */
namespace Elrotia.Domain.Plan;

public static class RoomTrace
{
    /// <summary>
    /// Ищет закрытия дверных проёмов в наборе сегментов стен. Возвращает отрезки, которые
    /// замыкают проёмы, чтобы след комнаты мог пройти через них.
    ///
    /// Два прохода. Первый берёт откосы проёмов (см. <see cref="BuildWallCandidates"/>) и
    /// ищет для каждого ближайший откос напротив: нормали смотрят навстречу друг другу,
    /// зазор вдоль нормали лежит в пределах ширины проёма, середины почти на одной оси,
    /// толщины близки. Взаимно ближайшая пара закрывается двумя отрезками между
    /// соответствующими концами откосов. Второй проход соединяет свободные концы стен
    /// длиннее откоса, которые смотрят точно друг на друга через зазор ширины проёма,
    /// если эти концы не принадлежат уже найденным откосам.
    /// </summary>
    public static List<(P2 A, P2 B)> DoorClosers(
        IReadOnlyList<(P2 A, P2 B)> segs, double gapMin, double gapMax, double jambMin, double jambMax, double tol)
    {
        var closures = new List<(P2 A, P2 B)>();
        var index = new WallIndex(segs, Math.Max(gapMax, jambMax));
        var walls = BuildWallCandidates(index, jambMin, jambMax, tol);

        // bestWall[i] holds the index of the nearest valid facing jamb for jamb i, or -1 if there
        // is none; bestWallGap[i] holds the gap to it.
        var bestWall = new int[walls.Count];
        var bestWallGap = new double[walls.Count];
        for (var i = 0; i < walls.Count; i++) { bestWall[i] = -1; bestWallGap[i] = double.MaxValue; }
        // All ordered pairs are checked, so the cost is quadratic in the number of jambs; each i
        // gets its own best partner j.
        for (var i = 0; i < walls.Count; i++)
        for (var j = 0; j < walls.Count; j++)
        {
            if (i == j) continue;
            var wa = walls[i];
            var wb = walls[j];
            // нормали откосов пары должны смотреть навстречу друг другу
            if (Dot(wa.Out, wb.Out) > -0.985) continue;
            var gapVec = new P2(wb.Mid.X - wa.Mid.X, wb.Mid.Y - wa.Mid.Y);
            // gapX is the distance from wa's midpoint to wb's midpoint measured along wa's outward
            // normal. It is positive only when wb lies in the direction wa faces, so a jamb behind
            // wa never passes the gapMin check.
            var gapX = gapVec.X * wa.Out.X + gapVec.Y * wa.Out.Y;
            // gapY is the sideways offset between the two midpoints. For thicknesses 200 and 180,
            // thick is 200, the offset may be at most 50 + tol, and the thickness difference of 20
            // must stay within 70 + tol.
            var gapY = Math.Abs(Cross(wa.Out, gapVec));
            if (gapX < gapMin || gapX > gapMax) continue;
            var thick = Math.Max(wa.Thickness, wb.Thickness);
            if (gapY > 0.25 * thick + tol) continue;
            if (Math.Abs(wa.Thickness - wb.Thickness) > 0.35 * thick + tol) continue;
            // The comparison is strict, so on equal gaps the first j found is kept.
            if (gapX < bestWallGap[i]) { bestWallGap[i] = gapX; bestWall[i] = j; }
        }

        for (var i = 0; i < walls.Count; i++)
        {
            var j = bestWall[i];
            // A pair is closed only when each jamb is the other's best partner. The j > i test
            // emits each pair once and also skips j == -1.
            if (j <= i || bestWall[j] != i) continue;
            var wa = walls[i];
            var wb = walls[j];
            P2 a1;
            P2 a2;
            P2 b1;
            P2 b2;
            {
                // axis runs along wa. The ends of both jambs are ordered by their projection on
                // this one axis, so a1 and b1 lie on the same face of the wall and the two closers
                // do not cross.
                var axis = new P2(-wa.Out.Y, wa.Out.X);
                (a1, a2) = Dot(Sub(wa.A, wa.Mid), axis) <= Dot(Sub(wa.B, wa.Mid), axis)
                    ? (wa.A, wa.B)
                    : (wa.B, wa.A);
                (b1, b2) = Dot(Sub(wb.A, wa.Mid), axis) <= Dot(Sub(wb.B, wa.Mid), axis)
                    ? (wb.A, wb.B)
                    : (wb.B, wb.A);
            }
            closures.Add((a1, b1));
            closures.Add((a2, b2));
        }

        // Второй проход: свободные концы стен длиннее откоса с направлением наружу от стены.
        var stubs = new List<(P2 Tip, P2 Out, int Owner)>();
        // Only walls longer than jambMax give stubs. Norm(b, a) points from the far end towards
        // the free tip, which is outward along the wall.
        for (var w = 0; w < index.Count; w++)
        {
            var (p, q) = index[w];
            if (WallLength(index[w]) <= jambMax) continue;
            foreach (var (a, b) in new[] { (p, q), (q, p) })
                if (IsFreeEnd(index, a, w, tol)) stubs.Add((a, Norm(b, a), w));
        }

        // All jamb endpoints are claimed, including those of jambs that found no partner, so their
        // tips never enter the second pass.
        var claimed = new HashSet<(long, long)>(
            walls.SelectMany(wall => new[] { Key(wall.A, tol), Key(wall.B, tol) }));
        for (var i = 0; i < stubs.Count; i++)
        {
            if (claimed.Contains(Key(stubs[i].Tip, tol))) continue;
            for (var j = i + 1; j < stubs.Count; j++)
            {
                var si = stubs[i];
                var sj = stubs[j];
                if (si.Owner == sj.Owner || claimed.Contains(Key(sj.Tip, tol))) continue;

                var gapVec = new P2(sj.Tip.X - si.Tip.X, sj.Tip.Y - si.Tip.Y);
                var gap = Math.Sqrt(Dot(gapVec, gapVec));
                if (gap < gapMin || gap > gapMax) continue;
                var gapUnit = new P2(gapVec.X / gap, gapVec.Y / gap);
                // si must point at sj within about 5 degrees (cos 5° ≈ 0.996), and sj must point
                // back at si within the same angle. A stub already used in one closer is not
                // excluded from later pairs.
                if (Dot(si.Out, gapUnit) < 0.996) continue;
                if (Dot(sj.Out, gapUnit) > -0.996) continue;

                closures.Add((si.Tip, sj.Tip));
            }
        }

        return closures;
    }

    /// <summary>
    /// Откос проёма: концы <c>A</c> и <c>B</c> и нормаль <c>Out</c>, направленная в проём.
    /// </summary>
    private readonly record struct WallCandidate(P2 A, P2 B, P2 Out)
    {
        /// <summary>
        /// Mid and Thickness are recomputed on each access. The jamb's length stands for the wall
        /// thickness.
        /// </summary>
        public P2 Mid => new((A.X + B.X) / 2, (A.Y + B.Y) / 2);
        public double Thickness => A.DistanceTo(B);
    }

    /// <summary>
    /// Собирает откосы проёмов. Откос — короткий сегмент длиной от <paramref name="jambMin"/>
    /// до <paramref name="jambMax"/>, к обоим концам которого примыкают перпендикулярные стены,
    /// уходящие в одну сторону; нормаль откоса направлена против них. Откосом считается и
    /// пара свободных концов параллельных стен, стоящих рядом на расстоянии ширины откоса
    /// и смотрящих в одну сторону.
    /// </summary>
    private static List<WallCandidate> BuildWallCandidates(WallIndex index, double jambMin, double jambMax, double tol)
    {
        var result = new List<WallCandidate>();
        for (var i = 0; i < index.Count; i++)
        {
            var (a, b) = index[i];
            var len = WallLength(index[i]);
            // Only segments whose length lies in the jamb range are tested as capped wall ends.
            if (len < jambMin || len > jambMax) continue;
            var dir = Norm(a, b);
            var partnersA = CollinearPartnersAt(index, a, i, dir, len, tol);
            var partnersB = CollinearPartnersAt(index, b, i, dir, len, tol);
            foreach (var other in partnersA)
            {
                // A partner at A must have a partner at B pointing the same way (within about
                // 10°), which makes a U shape. Out is the reverse of that direction, so it points
                // away from the walls and into the opening.
                if (!partnersB.Any(o => Dot(other, o) > 0.985)) continue;
                result.Add(new WallCandidate(a, b, new P2(-other.X, -other.Y)));
                // At most one candidate is added per segment.
                break;
            }
        }

        // Свободные концы стен не короче двух минимальных откосов.
        var ends = new List<(P2 Tip, P2 Out)>();
        for (var i = 0; i < index.Count; i++)
        {
            var (p, q) = index[i];
            if (WallLength(index[i]) < 2 * jambMin) continue;
            foreach (var (a, b) in new[] { (p, q), (q, p) })
                if (IsFreeEnd(index, a, i, tol)) ends.Add((a, Norm(b, a)));
        }

        for (var i = 0; i < ends.Count; i++)
        for (var j = i + 1; j < ends.Count; j++)
        {
            var ei = ends[i];
            var ej = ends[j];
            // Two ends of the same wall have opposite Out vectors, so this test always rejects
            // them; only ends of parallel walls that point the same way remain.
            if (Dot(ei.Out, ej.Out) < 0.985) continue;
            var span = Sub(ej.Tip, ei.Tip);
            var spanLen = Math.Sqrt(Dot(span, span));
            if (spanLen < jambMin || spanLen > jambMax) continue;
            // The tips must stand side by side. For a span of 200, the span's component along Out
            // may be at most 20 + tol.
            if (Math.Abs(Dot(span, ei.Out)) > 0.1 * spanLen + tol) continue;
            result.Add(new WallCandidate(ei.Tip, ej.Tip, ei.Out));
        }

        return result;
    }

    /// <summary>
    /// Направления стен, примыкающих к вершине <paramref name="vertex"/> и перпендикулярных
    /// <paramref name="dir"/>. Стены короче 0,8 длины откоса не учитываются.
    /// </summary>
    private static List<P2> CollinearPartnersAt(
        WallIndex index, P2 vertex, int excludeIdx, P2 dir, double segLen, double tol)
    {
        var result = new List<P2>();
        // Only index entries with a reported distance of tol or less count. A segment that passes
        // near the vertex without having an endpoint there is skipped further down.
        foreach (var (i, d) in index.Near(vertex, tol))
        {
            if (i == excludeIdx || d > tol) continue;
            var (p, q) = index[i];
            P2 partner;
            if (p.DistanceTo(vertex) <= tol) partner = q;
            else if (q.DistanceTo(vertex) <= tol) partner = p;
            else continue;
            // With a 200 jamb, walls shorter than 160 are ignored, so small fragments do not count
            // as walls bounding the jamb.
            if (partner.DistanceTo(vertex) < 0.8 * segLen) continue;
            var other = Norm(vertex, partner);
            // |cos| < 0.1 accepts walls within about 5.7° of perpendicular to the segment.
            if (Math.Abs(Dot(other, dir)) < 0.1) result.Add(other);
        }
        return result;
    }

    /// <summary>
    /// Returns true when no other segment in the index reports a distance of tol or less from the
    /// tip.
    /// </summary>
    internal static bool IsFreeEnd(WallIndex index, P2 tip, int excludeIdx, double tol)
    {
        foreach (var (i, d) in index.Near(tip, tol))
            if (i != excludeIdx && d <= tol) return false;
        return true;
    }

    /// <summary>
    /// Rounds each coordinate to a multiple of tol. The 1e-9 floor keeps a zero tol from dividing
    /// by zero.
    /// </summary>
    private static (long, long) Key(P2 p, double tol) =>
        ((long)Math.Round(p.X / Math.Max(tol, 1e-9)), (long)Math.Round(p.Y / Math.Max(tol, 1e-9)));

    private static double WallLength((P2 A, P2 B) s) => s.A.DistanceTo(s.B);
    private static P2 Sub(P2 a, P2 b) => new(a.X - b.X, a.Y - b.Y);
    private static double Dot(P2 a, P2 b) => a.X * b.X + a.Y * b.Y;
    private static double Cross(P2 a, P2 b) => a.X * b.Y - a.Y * b.X;
    internal static P2 Unit(P2 a, P2 b) => Norm(a, b);
    internal static bool AtFreeEnd(WallIndex index, P2 tip, int excludeIdx, double tol) => IsFreeEnd(index, tip, excludeIdx, tol);
    /// <summary>
    /// Returns the unit vector from a to b. For coincident points it returns (1, 0) instead of
    /// dividing by zero.
    /// </summary>
    internal static P2 Norm(P2 a, P2 b)
    {
        var d = a.DistanceTo(b);
        return d < 1e-12
            ? new P2(1, 0)
            : new P2((b.X - a.X) / d, (b.Y - a.Y) / d);
    }
}
