/*
 * Computes working-plane illuminance for a box room lit by point luminaires described by a
 * photometric intensity table. Surfaces builds six rectangles (working plane, ceiling, four
 * walls); FormFactors, or the sampled FormFactorsNumeric, gives their exchange matrix. DirectFlux
 * samples the luminaire light landing on each rectangle, and Indirect turns it into one uniform
 * inter-reflected illuminance. Evaluate adds that value to DirectHorizontal at every grid point
 * and divides by kz. AutoLayout repeatedly calls Layout, which places a regular luminaire grid and
 * runs Evaluate, reusing one form-factor matrix because it depends only on geometry.
 */
using Obvovio.Core.Lighting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elrotia.Domain.Lighting;

public static class LightingCalc
{
    public const int MaxAutoCount = 3000;

    private static double Norm(double[] v) => Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);

    /// <summary>
    /// A parallelogram patch with corner O, edge vectors U and V, and unit normal N pointing into
    /// the room. Every rectangle built here has U perpendicular to V, so Area as |U|·|V| is exact
    /// for them.
    /// </summary>
    private sealed record Surface(double[] O, double[] U, double[] V, double[] N)
    {
        public double Area => Norm(U) * Norm(V);

        /// <summary>
        /// Maps fractions u, v in [0,1] to a point; the samplers below pass (k+0.5)/n, which gives
        /// cell centres.
        /// </summary>
        public double[] At(double u, double v) =>
        [
            O[0] + U[0] * u + V[0] * v,
            O[1] + U[1] * u + V[1] * v,
            O[2] + U[2] * u + V[2] * v
        ];
    }

    /// <summary>
    /// The index order is relied on everywhere: 0 is the horizontal rectangle at working-plane
    /// height facing up, 1 the ceiling facing down, 2 the wall y=0, 3 the wall x=A, 4 the wall y=B,
    /// 5 the wall x=0. Walls span only from the working plane to the ceiling, so their height is H
    /// − WorkPlaneH.
    /// </summary>
    private static Surface[] Surfaces(LightRoom r)
    {
        var a = r.A;
        var b = r.B;
        var z = r.WorkPlaneH;
        var h = r.H - r.WorkPlaneH;
        return
        [
            new Surface([0, 0, z], [a, 0, 0], [0, b, 0], [0, 0, 1]),
            new Surface([0, 0, r.H], [a, 0, 0], [0, b, 0], [0, 0, -1]),
            new Surface([0, 0, z], [a, 0, 0], [0, 0, h], [0, 1, 0]),
            new Surface([a, 0, z], [0, b, 0], [0, 0, h], [-1, 0, 0]),
            new Surface([0, b, z], [a, 0, 0], [0, 0, h], [0, -1, 0]),
            new Surface([0, 0, z], [0, b, 0], [0, 0, h], [1, 0, 0])
        ];
    }

    /// <summary>Площади шести поверхностей (пол, потолок, 4 стены).</summary>
    public static double[] Areas(LightRoom r) => Surfaces(r).Select(f => f.Area).ToArray();

    /// <summary>Матрица коэффициентов облучённости F[i,j] — кэшируемый промежуточный результат (зависит только от геометрии).</summary>
    public static double[,] FormFactors(LightRoom r)
    {
        // Only off-diagonal entries are filled; a flat surface cannot see itself, so F[i,i] stays
        // 0. Every pair in a box is either opposite and parallel or perpendicular with a shared
        // edge, which the two branches cover.
        var attachments = Surfaces(r);
        var f = new double[6, 6];
        for (var i = 0; i < 6; i++)
        for (var j = 0; j < 6; j++)
        {
            if (i == j) continue;
            var ni = attachments[i].N;
            var nj = attachments[j].N;
            // The dot product of unit normals is −1 for opposite faces and 0 for perpendicular
            // ones; −0.5 only separates the two cases.
            var cos = ni[0] * nj[0] + ni[1] * nj[1] + ni[2] * nj[2];
            var ei = Edges(attachments[i]);
            var ej = Edges(attachments[j]);
            if (cos < -0.5)
            {
                // параллельные противоположные поверхности (пол—потолок, противоположные стены)
                var d = Math.Abs(ni[0] * (attachments[j].O[0] - attachments[i].O[0]) + ni[1] * (attachments[j].O[1] - attachments[i].O[1]) + ni[2] * (attachments[j].O[2] - attachments[i].O[2]));
                // The dictionary holds exactly the two side lengths of surface i, and Parallel is
                // symmetric in them, so their order does not matter. Example: working plane to
                // ceiling gives Parallel(A, B, H − WorkPlaneH); wall y=0 to wall y=B gives
                // Parallel(A, H − WorkPlaneH, B).
                f[i, j] = Parallel(ei.Values.First(), ei.Values.Last(), d);
            }
            else
            {
                // перпендикулярные (стены между собой, пол—стена): аналитика по общему ребру
                var axis = ei.Keys.Intersect(ej.Keys).Single();
                // Perpendicular box faces share exactly one axis, so Single finds it: l is the
                // shared edge, side is i's other edge, c is j's other edge. Example: working plane
                // (x:A, y:B) to wall y=0 (x:A, z:h) gives l=A, side=B, c=h.
                var l = ei[axis];
                var side = ei.First(kv => kv.Key != axis).Value;
                var c = ej.First(kv => kv.Key != axis).Value;
                f[i, j] = Perpendicular(l, side, c);
            }
        }
        return f;
    }

    /// <summary>
    /// Maps axis index to absolute edge length. Every edge here is axis-aligned, so each vector
    /// adds one entry; components under 1e-12 count as zero, and a zero-length edge leaves fewer
    /// than two entries.
    /// </summary>
    private static Dictionary<int, double> Edges(Surface a)
    {
        var res = new Dictionary<int, double>();
        foreach (var w in new[] { a.U, a.V })
            for (var d = 0; d < 3; d++)
                if (Math.Abs(w[d]) > 1e-12) res[d] = Math.Abs(w[d]);
        return res;
    }

    /// <summary>F для двух параллельных коаксиальных прямоугольников a×b, расстояние c между ними (точное, Howell).</summary>
    public static double Parallel(double a, double b, double c)
    {
        // The formula works in side-to-separation ratios, so a, b and c must be positive. Example:
        // a=b=c gives x=y=1 and F≈0.200.
        var x = a / c;
        var y = b / c;
        var x1 = x * x;
        var y1 = y * y;
        return 2 / (Math.PI * x * y) * (0.5 * Math.Log((1 + x1) * (1 + y1) / (1 + x1 + y1))
            + x * Math.Sqrt(1 + y1) * Math.Atan(x / Math.Sqrt(1 + y1))
            + y * Math.Sqrt(1 + x1) * Math.Atan(y / Math.Sqrt(1 + x1))
            - x * Math.Atan(x) - y * Math.Atan(y));
    }

    /// <summary>F для двух перпендикулярных прямоугольников с общим ребром l и сторонами w и h, Howell.</summary>
    public static double Perpendicular(double l, double w, double h)
    {
        // Both sides are expressed relative to the common edge, and the leading 1/(π·h0)
        // normalises by the w-side, making the result the fraction leaving that side. Example:
        // l=w=h gives F≈0.200.
        var h0 = w / l;
        var w0 = h / l;
        var h2 = h0 * h0;
        var w2 = w0 * w0;
        var s = h2 + w2;
        var term = Math.Log((1 + h2) * (1 + w2) / (1 + s)) + h2 * Math.Log(h2 * (1 + s) / ((1 + h2) * s)) + w2 * Math.Log(w2 * (1 + s) / ((1 + w2) * s));
        return 1 / (Math.PI * h0) * (h0 * Math.Atan(1 / h0) + w0 * Math.Atan(1 / w0) - Math.Sqrt(s) * Math.Atan(1 / Math.Sqrt(s)) + 0.25 * term);
    }

    /// <summary>
    /// F методом осреднения n×n точек (контрольный численный расчёт для сравнения с <see cref="Parallel"/>/<see cref="Perpendicular"/>).
    /// </summary>
    public static double[,] FormFactorsNumeric(LightRoom r, int n = 14)
    {
        // A midpoint rule pairs every sample point of i with every one of j, so each of the 30
        // ordered pairs costs n⁴ kernel evaluations (38,416 at the default n=14).
        var attachments = Surfaces(r);
        var f = new double[6, 6];
        for (var i = 0; i < 6; i++)
        for (var j = 0; j < 6; j++)
        {
            if (i == j) continue;
            var sum = 0.0;
            var dAjj = attachments[j].Area / ((double)n * n);
            for (var a = 0; a < n; a++)
            for (var b = 0; b < n; b++)
            {
                var p = attachments[i].At((a + 0.5) / n, (b + 0.5) / n);
                for (var cI = 0; cI < n; cI++)
                for (var d = 0; d < n; d++)
                {
                    var q = attachments[j].At((cI + 0.5) / n, (d + 0.5) / n);
                    var dx = q[0] - p[0];
                    var dy = q[1] - p[1];
                    var dz = q[2] - p[2];
                    var dist2 = dx * dx + dy * dy + dz * dz;
                    if (dist2 < 1e-12) continue;
                    // косинусы углов нормалей проекциями связываем с (q−p)
                    var ci = (attachments[i].N[0] * dx + attachments[i].N[1] * dy + attachments[i].N[2] * dz);
                    var cj = -(attachments[j].N[0] * dx + attachments[j].N[1] * dy + attachments[j].N[2] * dz);
                    // Grazing or back-facing pairs contribute nothing.
                    if (ci <= 0 || cj <= 0) continue;
                    sum += ci * cj / (Math.PI * dist2 * dist2) * dAjj;
                }
            }
            // Dividing by n² averages over the source points of i, giving the fraction of i's
            // emission that reaches j.
            f[i, j] = sum / (n * n);
        }

        // симметризация A_i·F_ij = A_j·F_ji
        for (var i = 0; i < 6; i++)
        for (var j = i + 1; j < 6; j++)
        {
            // The mean of the two area-weighted estimates replaces both, so sampling disagreement
            // is split between the two directions.
            var v = 0.5 * (attachments[i].Area * f[i, j] + attachments[j].Area * f[j, i]);
            f[i, j] = v / attachments[i].Area;
            f[j, i] = v / attachments[j].Area;
        }

        return f;
    }

    /// <summary>
    /// dx, dy, dz point from the luminaire to the lit point. The table value is multiplied by
    /// LampFluxLm/1000, so p.I counts per 1000 lm of lamp flux.
    /// </summary>
    private static double Candela(Photometry p, LuminairePlace l, double dx, double dy, double dz)
    {
        var d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (d < 1e-9) return 0;
        // γ is measured from straight down: a point directly below gives −dz/d=1 and γ=0, and a
        // point level with the luminaire gives 90°. The clamp stops rounding from pushing the Acos
        // argument outside [−1,1].
        var gamma = Math.Acos(Math.Max(-1, Math.Min(1, -dz / d))) * 180 / Math.PI;
        // C is the azimuth from the +x axis minus the luminaire rotation; Layout sets that
        // rotation to align a chosen C-plane with the long side.
        var c = Math.Atan2(dy, dx) * 180 / Math.PI - l.RotationDeg;
        return p.I(c, gamma) * p.LampFluxLm / 1000;
    }

    /// <summary>
    /// Прямая освещённость горизонтальной площадки (нормаль вверх) от светильников.
    /// </summary>
    public static double DirectHorizontal(Photometry p, IReadOnlyList<LuminairePlace> lums, double x, double y, double z)
    {
        // Inverse-square cosine law summed over luminaires: E = I·cosθ/d², where cosθ = −dz/d for
        // an upward normal. Example: 500 cd straight down from 2.2 m gives 500/4.84 ≈ 103 lx.
        var e = 0.0;
        foreach (var l in lums)
        {
            var dx = x - l.X;
            var dy = y - l.Y;
            var dz = z - l.Z;
            // A luminaire at or below the point's height cannot reach an upward-facing patch.
            if (dz >= 0) continue;
            var d2 = dx * dx + dy * dy + dz * dz;
            e += Candela(p, l, dx, dy, dz) * (-dz / Math.Sqrt(d2)) / d2;
        }
        return e;
    }

    /// <summary>Прямой падающий световой поток на каждую из 6 поверхностей; переотражения учитываются отдельно в <see cref="Indirect"/>.</summary>
    public static double[] DirectFlux(LightRoom r, Photometry p, IReadOnlyList<LuminairePlace> lums, int n = 24)
    {
        // Returns incident lumens per surface as an n×n midpoint sum of I·cosθ/d²·dA; n=24 gives
        // 576 points per surface.
        var attachments = Surfaces(r);
        var flux = new double[6];
        // Small jobs run serially: at n=24, up to 34 luminaires stay under the 20,000 limit.
        var serial = lums.Count * n * n <= 20_000;
        for (var face = 0; face < 6; face++)
        {
            var dA = attachments[face].Area / ((double)n * n);
            // Each parallel task writes only its own strips[i] slot, and the sum is taken after
            // Parallel.For returns.
            var strips = new double[n];
            if (serial) for (var i = 0; i < n; i++) strips[i] = CalcStrip(i);
            else System.Threading.Tasks.Parallel.For(0, n, i => strips[i] = CalcStrip(i));
            flux[face] = strips.Sum();

            // The local function captures the current face and dA of this loop iteration.
            double CalcStrip(int i)
            {
                var strip = 0.0;
                for (var j = 0; j < n; j++)
                {
                    var pnt = attachments[face].At((i + 0.5) / n, (j + 0.5) / n);
                    foreach (var l in lums)
                    {
                        var dx = pnt[0] - l.X;
                        var dy = pnt[1] - l.Y;
                        var dz = pnt[2] - l.Z;
                        var d2 = dx * dx + dy * dy + dz * dz;
                        if (d2 < 1e-9) continue;
                        // N·(luminaire − point)/d is positive only when the luminaire is in front
                        // of the surface; a luminaire level with a wall or ceiling plane gives 0
                        // and is skipped.
                        var cosAngle = -(attachments[face].N[0] * dx + attachments[face].N[1] * dy + attachments[face].N[2] * dz) / Math.Sqrt(d2);
                        if (cosAngle <= 0) continue;
                        strip += Candela(p, l, dx, dy, dz) * cosAngle / d2 * dA;
                    }
                }
                return strip;
            }
        }
        return flux;
    }

    /// <summary>Итеративно решает B_i = ρ_i·(E_i + Σ F_ij·B_j) и возвращает непрямую освещённость рабочей поверхности Σ F_0j·B_j.</summary>
    public static double Indirect(LightRoom r, double[] directFlux, double[,] f)
    {
        var attachments = Surfaces(r);
        // The order must match the Surfaces indices; the working-plane rectangle at index 0 takes
        // RhoFloor.
        var rho = new[] { r.RhoFloor, r.RhoCeiling, r.RhoWalls, r.RhoWalls, r.RhoWalls, r.RhoWalls };
        var irr = new double[6];
        // Converts flux to mean irradiance per surface; a zero-area surface would divide by zero.
        for (var i = 0; i < 6; i++) irr[i] = directFlux[i] / attachments[i].Area;

        var total = new double[6];
        // Gauss–Seidel sweeps: total holds each surface's exitance and is overwritten in place, so
        // later rows of the same sweep already use updated values. Iteration ends when no entry
        // changes by 1e-7 or more, or after 500 sweeps with whatever was reached.
        for (var iter = 0; iter < 500; iter++)
        {
            var maxDelta = 0.0;
            for (var i = 0; i < 6; i++)
            {
                var gathered = irr[i];
                for (var j = 0; j < 6; j++) gathered += f[i, j] * total[j];
                var next = rho[i] * gathered;
                maxDelta = Math.Max(maxDelta, Math.Abs(next - total[i]));
                total[i] = next;
            }
            if (maxDelta < 1e-7) break;
        }

        // непрямой световой поток на горизонтальную рабочую поверхность по интегральному форм-фактору
        var indirect = 0.0;
        // F[0,0] is 0, so surface 0's own exitance does not feed back. The single scalar result is
        // added uniformly at every grid point by Evaluate.
        for (var j = 0; j < 6; j++) indirect += f[0, j] * total[j];
        return indirect;
    }

    /// <summary>Полная оценка освещённости в точках сетки по горизонтальной площадке. E = (Eпрям + непрямой)/kz.</summary>
    public static LightResult Evaluate(LightRoom r, Photometry p, IReadOnlyList<LuminairePlace> lums, double kz, double stepM = 0, double marginM = 0.5, double[,] formFactors = null)
    {
        // The default step is max(A,B)/20 clamped to 0.2–1.0 m, and the margin is capped at a
        // quarter of the shorter side so the inner zone stays positive. Example for a 12×6 m room:
        // step 0.6 m, margin 0.5 m.
        if (stepM <= 0) stepM = Math.Max(0.2, Math.Min(1.0, Math.Max(r.A, r.B) / 20));
        var m = Math.Min(marginM, Math.Min(r.A, r.B) / 4);

        // Form factors, surface flux and the indirect term always use the full A×B box; the
        // outline only filters grid points. A supplied matrix must belong to the same room
        // geometry.
        var f = formFactors ?? FormFactors(r);
        var direct = DirectFlux(r, p, lums);
        var indirect = Indirect(r, direct, f);

        var values = new List<(double x, double y, double e)>();
        // Interval counts are rounded and then stretched to fit, so points land on both inner
        // edges. Example 12×6 m: nx = round(11/0.6) = 18, sx ≈ 0.611; ny = round(5/0.6) = 8, sy =
        // 0.625; 19×9 points. At least one interval is always kept.
        var nx = Math.Max(1, (int)Math.Round((r.A - 2 * m) / stepM));
        var ny = Math.Max(1, (int)Math.Round((r.B - 2 * m) / stepM));
        var sx = (r.A - 2 * m) / nx;
        var sy = (r.B - 2 * m) / ny;
        // 3000 светильников × 31×31 = ~2.9 млн лучей — параллелим по строкам сетки, по светильникам в строке.
        // LuminairePlace/Photometry/r только читаются, grid[i] — своя строка: гонки нет.
        var grid = new double[nx + 1, ny + 1];
        // The cast to long comes before multiplying, so the product stays in range.
        var serial = (long)lums.Count * (nx + 1) * (ny + 1) <= 20_000;
        if (serial) for (var i = 0; i <= nx; i++) RowI(i);
        else System.Threading.Tasks.Parallel.For(0, nx + 1, RowI);
        // Collecting after the parallel loop keeps values in row-major order, independent of
        // thread scheduling.
        for (var i = 0; i <= nx; i++)
        for (var j = 0; j <= ny; j++)
            if (!double.IsNaN(grid[i, j])) values.Add((m + i * sx, m + j * sy, grid[i, j]));

        void RowI(int i)
        {
            for (var j = 0; j <= ny; j++)
            {
                var x = m + i * sx;
                var y = m + j * sy;
                // NaN, not 0, marks an excluded point, so it is not mistaken for a dark one and is
                // left out of values.
                grid[i, j] = double.NaN;
                // при заданном контуре точки вне него и ближе чем на m к его границе не считаются
                if (r.Outline is { Count: > 2 } outline && (!PointInPolygon(outline, x, y) || DistanceToBoundary(outline, x, y) < m - 1e-6)) continue;
                var direct2 = DirectHorizontal(p, lums, x, y, r.WorkPlaneH);
                // Dividing by kz lowers the result: kz=1.4 turns 420 lx into 300 lx.
                grid[i, j] = (direct2 + indirect) / kz;
            }
        }

        // The field keeps the full grid, NaN entries included, with origin (m, m) and steps sx,
        // sy. The statistics use only the collected points, and the fifth LightResult argument is
        // the x spacing.
        var field = new LightField(m, m, sx, sy, grid);
        // ни одной расчётной точки — нулевые показатели
        if (values.Count == 0) return new LightResult(0, 0, 0, indirect / kz, sx, m, values) { Field = field };
        return new LightResult(values.Average(v => v.e), values.Min(v => v.e), values.Max(v => v.e), indirect / kz, sx, m, values) { Field = field };
    }

    /// <summary>Принадлежность точки многоугольнику (метод лучей).</summary>
    private static bool PointInPolygon(IReadOnlyList<(double x, double y)> poly, double px, double py)
    {
        // Even–odd rule: a ray toward +x toggles inside at each crossed edge. The half-open test
        // counts a shared vertex once and guarantees yj ≠ yi before dividing. Example: square
        // (0,0),(4,0),(4,4),(0,4) with point (1,1) crosses only the edge at x=4, so it is inside.
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (xi, yi) = poly[i];
            var (xj, yj) = poly[j];
            if ((yi > py) == (yj > py)) continue;
            if (px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>Ближайшее расстояние от точки до границы контура — для отсечения точек в ~m от стены/узкого выступа L-контура.</summary>
    private static double DistanceToBoundary(IReadOnlyList<(double x, double y)> poly, double px, double py)
    {
        // Minimum distance over all segments. t is the projection parameter clamped to [0,1], so
        // the nearest point stays on the segment; a zero-length edge uses its start vertex.
        // Example: (1,1) in the 4×4 square is 1 m from the edges y=0 and x=0.
        var best = double.MaxValue;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (ax, ay) = poly[j];
            var (bx, by) = poly[i];
            var abx = bx - ax;
            var aby = by - ay;
            var len2 = abx * abx + aby * aby;
            var t = len2 > 0 ? Math.Max(0, Math.Min(1, ((px - ax) * abx + (py - ay) * aby) / len2)) : 0;
            var dx = (ax + t * abx) - px;
            var dy = (ay + t * aby) - py;
            best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy));
        }
        return best;
    }

    /// <summary>Автоподбор светильников: наименьшее число, при котором норма выполняется, и до двух более плотных вариантов — рядами вдоль длинной стороны.</summary>
    public static IReadOnlyList<LayoutOption> AutoLayout(LightRoom r, Photometry p, double requiredLx, double kz, double mountingZ, bool averageNorm = false, int maxCount = 3000, double lengthAxisC = 90, double marginM = 0.5)
    {
        // форм-факторы зависят только от геометрии — считаются один раз для всех перебираемых вариантов
        var f = FormFactors(r);
        // Luminaire counts are turned into rows×per grids by Key and evaluated through Cached, so
        // each distinct grid is laid out once.
        var longIsA = r.A >= r.B;
        var longSide = longIsA ? r.A : r.B;
        var shortSide = longIsA ? r.B : r.A;
        var cache = new Dictionary<(int rows, int per), LayoutOption>();

        // площадь — по контуру, если он задан, иначе A×B; уменьшается пропорционально расчётной зоне за вычетом граничного отступа
        var effectiveArea = r.Outline is { Count: > 2 } ? Area(r.Outline) : r.A * r.B;
        var m = Math.Min(marginM, Math.Min(r.A, r.B) / 4);
        // Area is scaled by the room's share inside the margin, floored at 10%. Example 12×6 m,
        // m=0.5: 55/72 ≈ 0.764, so 72 m² becomes 55 m².
        effectiveArea *= Math.Max(0.1, (r.A - 2 * m) * (r.B - 2 * m) / (r.A * r.B));

        // теоретическая оценка числа светильников — стартовая точка перебора, а не точное решение
        var start = p.LampFluxLm > 0 ? Math.Max(1, (int)Math.Floor(requiredLx * effectiveArea * kz / (1.6 * p.LampFluxLm))) : 1;
        start = Math.Min(start, maxCount);
        var lower = start;
        // A start of 40 or fewer scans every count up to start+60 (4 to 64 in the example); a
        // larger start tests only itself before growth.
        var largePresetStart = lower <= 40;
        var upper = largePresetStart ? Math.Min(maxCount, lower + 60) : lower;

        // малая оценка — линейный поиск вперёд не далее чем на 60 шагов
        var found = -1;
        for (var trial = lower; trial <= upper; trial++)
        {
            if (Satisfies(Cached(trial))) { found = trial; break; }
        }
        // иначе — расширение шагом ×1.5 до выполнения нормы, затем бинарный поиск (предполагается монотонность)
        if (found < 0 && upper < maxCount)
        {
            // Growth uses hi = max(hi+1, ⌊1.5·hi⌋), e.g. 100, 150, 225, capped at maxCount; lo
            // keeps the last failing count.
            var lo = upper;
            var hi = upper;
            while (hi < maxCount)
            {
                hi = Math.Min(maxCount, Math.Max(hi + 1, hi * 3 / 2));
                if (Satisfies(Cached(hi))) break;
                lo = hi;
            }
            if (Satisfies(Cached(hi)))
            {
                // Bisection keeps lo failing and hi passing until they are adjacent, so hi is the
                // smallest passing count when results rise with count.
                while (hi - lo > 1)
                {
                    var mid = (lo + hi) / 2;
                    if (Satisfies(Cached(mid))) hi = mid; else lo = mid;
                }
                found = hi;
            }
        }
        // An empty list means no count up to maxCount met the norm, or every tested grid fell
        // outside the outline.
        if (found < 0) return new List<LayoutOption>();

        var result = new List<LayoutOption> { Cached(found) };
        var seen = new HashSet<(int rows, int per)> { Key(found) };
        // Checks up to 399 further counts, keeps only new rows×per grids, drops null layouts and
        // adds the rest without re-testing the norm; at most three options in total.
        for (var trial = found + 1; trial <= maxCount && result.Count < 3 && trial < found + 400; trial++)
        {
            if (!seen.Add(Key(trial))) continue;
            var variant = Cached(trial);
            if (variant != null) result.Add(variant);
        }
        return result;

        // Memoises by grid key, null results included, so counts that map to the same grid share
        // one evaluation.
        LayoutOption Cached(int count)
        {
            var key = Key(count);
            if (!cache.TryGetValue(key, out var v)) cache[key] = v = Layout(r, p, key.rows, key.per, kz, mountingZ, lengthAxisC, f, marginM);
            return v;
        }

        (int rows, int per) Key(int count)
        {
            // Rows follow the aspect ratio: rows = round(√(count·short/long)), per = ⌈count/rows⌉.
            // Example 12×6 m: count 10 gives √5 ≈ 2.24, so 2×5; count 11 gives 2×6, i.e. 12
            // luminaires, more than requested.
            var rows = Math.Max(1, (int)Math.Round(Math.Sqrt(count * shortSide / longSide)));
            var per = (int)Math.Ceiling(count / (double)rows);
            return (rows, per);
        }

        bool Satisfies(LayoutOption? v) => v != null && (averageNorm ? v.Result.EAvg : v.Result.EMin) >= requiredLx - 1e-6;
    }

    /// <summary>Площадь многоугольника (формула Гаусса).</summary>
    private static double Area(IReadOnlyList<(double x, double y)> poly)
    {
        // The modulo wraps the last vertex back to the first, and Abs makes the result independent
        // of orientation. Example: the 4×4 square sums to 32, giving 16.
        var sum = 0.0;
        for (var i = 0; i < poly.Count; i++)
        {
            var (x1, y1) = poly[i];
            var (x2, y2) = poly[(i + 1) % poly.Count];
            sum += x1 * y2 - x2 * y1;
        }
        return Math.Abs(sum) / 2;
    }

    /// <summary>
    /// Конкретная компоновка: rows рядов × per светильников в ряд, ряды вдоль длинной стороны. lengthAxisC — C-плоскость фотометрии,
    /// которая совмещается с длинной стороной помещения.
    /// </summary>
    public static LayoutOption Layout(LightRoom r, Photometry p, int rows, int per, double kz, double mountingZ, double lengthAxisC = 90, double[,] formFactors = null, double marginM = 0.5)
    {
        var longIsA = r.A >= r.B;
        var longSide = longIsA ? r.A : r.B;
        var shortSide = longIsA ? r.B : r.A;
        // Luminaires sit at cell centres: for 12 m and per=5 the step is 2.4 m and positions run
        // 1.2, 3.6, … 10.8, leaving half a step at each end.
        var stepLong = longSide / per;
        var stepShort = shortSide / rows;
        // Candela subtracts rot from the azimuth. Example: long side along x with lengthAxisC=90
        // gives rot=−90, so a ray along +x reads C=90; long side along y gives rot=0, so azimuth
        // 90 reads C=90.
        var rot = (longIsA ? 0 : 90) - lengthAxisC;

        var lums = new List<LuminairePlace>();
        for (var j = 0; j < per; j++)
        for (var i = 0; i < rows; i++)
        {
            var u = (j + 0.5) * stepLong;
            var v = (i + 0.5) * stepShort;
            // u runs along the long side and v along the short side; the swap maps them to room x
            // and y.
            var (x, y) = longIsA ? (u, v) : (v, u);
            // при заданном контуре светильник вне него не ставится
            if (r.Outline is { Count: > 2 } outline && !PointInPolygon(outline, x, y)) continue;
            lums.Add(new LuminairePlace(x, y, mountingZ, rot));
        }

        // Null despite the non-nullable return type when the outline excludes every position;
        // AutoLayout treats it as failing.
        if (lums.Count == 0) return null!;
        var eval = Evaluate(r, p, lums, kz, formFactors: formFactors, marginM: marginM);
        // Spacings are given in room axes: first along A (x), then along B (y).
        return new LayoutOption(rows, per, longIsA ? stepLong : stepShort, longIsA ? stepShort : stepLong, lums, eval);
    }

    /// <summary>
    /// Выбор C-плоскости, совмещаемой с длинной стороной помещения: сравнивается сила света при γ=60..75° в плоскостях
    /// C0/C180 и C90/C270, с длинной стороной совмещается пара плоскостей с меньшей силой света.
    /// </summary>
    public static double LengthAxisC(Photometry p)
    {
        // Sums intensity at γ = 60, 65, 70 and 75° for the C0+C180 pair (down) and the C90+C270
        // pair (up). Sums within 5% of the larger give 90; otherwise the weaker pair's plane is
        // returned. Example: 400 versus 600 differ by 200 > 30, giving 0.
        double down = 0, up = 0;
        for (var gamma = 60.0; gamma <= 75; gamma += 5)
        {
            down += p.I(0, gamma) + p.I(180, gamma);
            up += p.I(90, gamma) + p.I(270, gamma);
        }
        // почти симметричное распределение — значение по умолчанию
        if (Math.Abs(down - up) < 0.05 * Math.Max(down, up)) return 90;
        return down < up ? 0 : 90;
    }
}
