/*
 * Levels picks the illuminance values to draw, and Trace turns a light field into polylines at one
 * such value. Levels starts from the normative scale and falls back to round steps of 50 or 100 lx
 * when the scale gives fewer than three levels inside the range. It then thins the list by a fixed
 * stride and finally adds the norm. Trace runs marching squares over the field's grid nodes,
 * splitting saddle cells by the mean of their corners. Chain then joins the loose segments into
 * lines by matching their quantized endpoints.
 */
using Obvovio.Core.Lighting;

namespace Elrotia.Domain.Lighting;

/// <summary>Изолинии освещённости: уровни с нормативной шкалой (СП 52.13330) и обход
/// полигона одной линии — по рёбрам ячеек расчётной сетки. Чистый домен, без рисования:
/// продуктовый слой переводит сегменты в свои фигуры, отчёт — в SVG.</summary>
public static class Isolines
{
    /// <summary>Рабочие уровни: нормированные, попадающие в (eMin, eMax); при их нехватке —
    /// круглые значения с шагом 50 лк (100 лк при диапазоне более 400 лк). Не более <paramref name="max"/>
    /// (прореживание), без дублей; норма добавляется, если попадает в диапазон.</summary>
    public static IReadOnlyList<double> Levels(double eMin, double eMax, double norm, int max = 6)
    {
        // The 1e-9 margin leaves out scale values equal to either bound.
        var lv = LightingNorms.Scale.Where(e => e > eMin + 1e-9 && e < eMax - 1e-9).ToList();
        if (lv.Count < 3)
        {
            double step = eMax - eMin > 400 ? 100 : 50;
            // Example: eMin=120, eMax=380 give a range of 260, so the step is 50 and the
            // candidates are 150, 200, 250, 300, 350.
            for (double v = Math.Ceiling((eMin + 1e-9) / step) * step; v < eMax - 1e-9; v += step)
                if (!lv.Contains(v)) lv.Add(v);
            lv.Sort();
        }
        IReadOnlyList<double> result = lv;
        if (result.Count > max)
        {
            // Example: with 9 levels and max=6, k=ceil(1.5)=2, so indices 0, 2, 4, 6 and 8 stay,
            // which leaves 5 levels.
            int k = (int)Math.Ceiling(result.Count / (double)max);
            result = result.Where((_, i) => i % k == 0).ToList();
        }
        // The norm is added after thinning, so the result can hold max+1 values.
        if (norm > eMin && norm < eMax && !result.Contains(norm))
        {
            result = result.Append(norm).ToList();
            result = result.OrderBy(e => e).ToList();
        }
        return result;
    }

    /// <summary>Линии уровня поля по рёбрам ячеек
    /// (седловые ячейки — по среднему углов), с цепочкой по сегментам.</summary>
    public static List<List<(double X, double Y)>> Trace(LightField f, double level)
    {
        // The small upward nudge means no node tests exactly equal to the level.
        level += 1e-9 * Math.Max(1, Math.Abs(level));
        var segs = new List<((double, double) A, (double, double) B)>();
        for (int i = 0; i < f.Nx - 1; i++)
            for (int j = 0; j < f.Ny - 1; j++)
            {
                double v00 = f.E[i, j], v10 = f.E[i + 1, j], v11 = f.E[i + 1, j + 1], v01 = f.E[i, j + 1];
                // Any NaN corner drops the whole cell, so lines break there.
                if (double.IsNaN(v00) || double.IsNaN(v10) || double.IsNaN(v11) || double.IsNaN(v01)) continue;
                // The bits are 1 for (i,j), 2 for (i+1,j), 4 for (i+1,j+1) and 8 for (i,j+1), each
                // set when that corner is at or above the level. States 0 and 15 mean the line
                // does not cross the cell.
                int st = (v00 >= level ? 1 : 0) | (v10 >= level ? 2 : 0) | (v11 >= level ? 4 : 0) | (v01 >= level ? 8 : 0);
                if (st is 0 or 15) continue;
                double x0 = f.X0 + i * f.Sx, y0 = f.Y0 + j * f.Sy, x1 = x0 + f.Sx, y1 = y0 + f.Sy;
                // The crossing points on the bottom, right, top and left edges are all computed,
                // though each case uses only some of them.
                var eB = Lerp(v00, v10, (x0, y0), (x1, y0), level);
                var eR = Lerp(v10, v11, (x1, y0), (x1, y1), level);
                var eT = Lerp(v01, v11, (x0, y1), (x1, y1), level);
                var eL = Lerp(v00, v01, (x0, y0), (x0, y1), level);
                bool inside = (v00 + v10 + v11 + v01) / 4 >= level;
                switch (st)
                {
                    // Complementary states share the same crossed edges, so they add the same
                    // segment.
                    case 1: case 14: segs.Add((eL, eB)); break;
                    case 2: case 13: segs.Add((eB, eR)); break;
                    case 3: case 12: segs.Add((eL, eR)); break;
                    case 4: case 11: segs.Add((eR, eT)); break;
                    case 6: case 9: segs.Add((eB, eT)); break;
                    case 7: case 8: segs.Add((eL, eT)); break;
                    // If the mean is above the level, the two above corners join through the
                    // centre. The segments then cut off the two below corners, (i,j+1) and
                    // (i+1,j).
                    case 5:
                        if (inside) { segs.Add((eL, eT)); segs.Add((eB, eR)); }
                        else { segs.Add((eL, eB)); segs.Add((eR, eT)); }
                        break;
                    case 10:
                        if (inside) { segs.Add((eL, eB)); segs.Add((eR, eT)); }
                        else { segs.Add((eL, eT)); segs.Add((eB, eR)); }
                        break;
                }
            }
        // Endpoint matching uses a tolerance of a millionth of the smaller cell step.
        return Chain(segs, Math.Min(f.Sx, f.Sy) * 1e-6);
    }

    /// <summary>
    /// Greedily joins segments into lines, using each segment exactly once.
    /// </summary>
    private static List<List<(double X, double Y)>> Chain(
        List<((double, double) A, (double, double) B)> segs, double eps)
    {
        (long, long) K((double X, double Y) p) => ((long)Math.Round(p.X / eps), (long)Math.Round(p.Y / eps));
        var index = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < segs.Count; i++)
            foreach (var p in new[] { segs[i].A, segs[i].B })
            {
                var k = K(p);
                // A key's bucket lists every segment with an endpoint there.
                if (!index.TryGetValue(k, out var bucket)) index[k] = bucket = [];
                bucket.Add(i);
            }
        var used = new bool[segs.Count];
        var lines = new List<List<(double, double)>>();
        for (int s0 = 0; s0 < segs.Count; s0++)
        {
            if (used[s0]) continue;
            used[s0] = true;
            var line = new LinkedList<(double, double)>();
            line.AddLast(segs[s0].A);
            line.AddLast(segs[s0].B);
            // The line first grows from its last point, then from its first. A closed contour
            // returns to its start, so its last point repeats the first.
            foreach (bool tail in new[] { true, false })
            {
                while (true)
                {
                    var end = tail ? line.Last!.Value : line.First!.Value;
                    int next = -1;
                    // The key is always present, because every end is some segment's endpoint.
                    foreach (int cand in index[K(end)])
                        if (!used[cand]) { next = cand; break; }
                    if (next < 0) break;
                    used[next] = true;
                    // A reversed segment is flipped here, so the point that does not match end is
                    // the one added.
                    var other = K(segs[next].A) == K(end) ? segs[next].B : segs[next].A;
                    if (tail) line.AddLast(other); else line.AddFirst(other);
                }
            }
            lines.Add(line.ToList());
        }
        return lines;
    }

    private static (double, double) Lerp(double va, double vb, (double x, double y) a, (double x, double y) b, double level)
    {
        // Example: va=100, vb=300, level=150 give t=0.25. Near-equal values fall back to the edge
        // midpoint.
        double t = Math.Abs(vb - va) < 1e-12 ? 0.5 : (level - va) / (vb - va);
        return (a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
    }
}
