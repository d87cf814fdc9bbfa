using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Несколько PDF-трасс объединяет в одну сеть: сегменты, совпадающие(или чьи
/// разрывы стыкуются) по точкам, сливаются в одну линию, несущую все группы.
/// Разрывы-стыки PDF-маршрутов: в точке, где сеть ветвится, линию проводят
/// частями(2 м, 2 м, 0,5 м…). Чтобы дерево не рвалось на эти 2,5-метровки,
/// разбиваем сегменты по всем точкам сети, сливаем совпадающие куски и склеиваем
/// соседние разбиения в прямых линиях. Разные групки лишь делят одну трассу,
/// не совпадая идеально по вершинам. Где две группы не совпадают точно(разный
/// путь, дуга в одной) — обе линии остаются (частичное совпадение); слипнуть
/// можно только идеально, тогда это уже один кабель и хвосты случайно не путаются.
/// </summary>
public static class RouteMerge
{
    public sealed record Line(IReadOnlyList<int> Groups, IReadOnlyList<P2> Pts);

    public static List<Line> Merge(IReadOnlyList<Line> lines, double tol)
    {
        // 1. все сегменты PDF -> разбить каждый по точкам всех сегментов.
        var segs = new List<(P2 A, P2 B, IReadOnlyList<int> G)>();
        foreach (var ln in lines)
            for (int i = 0; i + 1 < ln.Pts.Count; i++)
                if (D(ln.Pts[i], ln.Pts[i + 1]) > tol)
                    segs.Add((ln.Pts[i], ln.Pts[i + 1], ln.Groups));

        var eps = segs.SelectMany(s => new[] { s.A, s.B }).ToList();
        var cut = new Dictionary<(long, long, long, long), (P2 E1, P2 E2, SortedSet<int> G)>();
        foreach (var s in segs)
        {
            P2 a = s.A, b = s.B;
            double len = D(a, b);
            var ts = new List<double> { 0.0, 1.0 };
            foreach (var e in eps)
            {
                double t = ((e.X - a.X) * (b.X - a.X) + (e.Y - a.Y) * (b.Y - a.Y)) / (len * len);
                if (t <= tol / len || t >= 1 - tol / len) continue;
                var foot = new P2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                if (D(foot, e) <= tol) ts.Add(t);
            }
            ts.Sort();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if ((ts[i + 1] - ts[i]) * len <= tol) continue;
                P2 p = new P2(a.X + (b.X - a.X) * ts[i], a.Y + (b.Y - a.Y) * ts[i]);
                P2 q = new P2(a.X + (b.X - a.X) * ts[i + 1], a.Y + (b.Y - a.Y) * ts[i + 1]);
                long qx = (long)Math.Round(p.X / tol), qy = (long)Math.Round(p.Y / tol);
                long rx = (long)Math.Round(q.X / tol), ry = (long)Math.Round(q.Y / tol);
                var key = (qx, qy, rx, ry); // сначала меньший конец (симметрия)
                if ((rx, ry).CompareTo((qx, qy)) < 0) key = (rx, ry, qx, qy);
                if (!cut.TryGetValue(key, out var e0))
                    cut[key] = e0 = (p, q, new SortedSet<int>());
                foreach (var g in s.G)
                    e0.G.Add(g);
            }
        }
        var units = cut.Values.ToList();

        // 2. разбиения, стыкующиеся в вершине без ветвления и несущие ровно те же
        //    группы, склеиваем в одну линию; вершины, лежащие на прямой, убираем.
        var node = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < units.Count; i++)
            foreach (var e in new[] { units[i].E1, units[i].E2 })
            {
                if (!node.TryGetValue(Q(e), out var l0)) node[Q(e)] = l0 = new List<int>();
                l0.Add(i);
            }
        var used = new bool[units.Count];
        var res = new List<Line>();
        for (int i0 = 0; i0 < units.Count; i0++)
        {
            if (used[i0]) continue;
            used[i0] = true;
            var chain = new List<P2> { units[i0].E1, units[i0].E2 };
            var set = units[i0].G;
            foreach (bool fwdAtEnd in new[] { true, false })
            {
                while (true)
                {
                    P2 end = fwdAtEnd ? chain[^1] : chain[0];
                    var c = node[Q(end)];
                    if (c.Count != 2) break;
                    int o = c[0] == i0 || used[c[0]] ? c[1] : c[0];
                    if (used[o] || !units[o].G.SetEquals(set)) break;
                    used[o] = true;
                    var other = Q(units[o].E1) == Q(end) ? units[o].E2 : units[o].E1;
                    if (fwdAtEnd) chain.Add(other); else chain.Insert(0, other);
                }
            }
            res.Add(new Line(set.ToList(), Simplify(chain)));
        }
        return res;

        (long, long) Q(P2 p) => ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol));
    }

    static double D(P2 a, P2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static List<P2> Simplify(List<P2> p)
    {
        for (int i = p.Count - 2; i >= 1; i--)
        {
            var a = p[i - 1]; var m = p[i]; var b = p[i + 1];
            var cross = (m.X - a.X) * (b.Y - m.Y) - (m.Y - a.Y) * (b.X - m.X);
            var dot = (m.X - a.X) * (b.X - m.X) + (m.Y - a.Y) * (b.Y - m.Y);
            if (Math.Abs(cross) < 1e-9 * Math.Max(1.0, D(a, b) * D(a, b)) && dot > 0)
                p.RemoveAt(i);
        }
        return p;
    }
}
