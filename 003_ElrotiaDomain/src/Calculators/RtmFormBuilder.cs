/*
 * Calculates node loads by the RTM method. Receivers are filtered, and in a three-phase node the
 * single-phase ones can be scaled up when their per-leg spread exceeds 15 %. They are then grouped
 * into identical form rows, and the totals give the group Ki and the effective count nэ. Kr is
 * read from table 1 or table 2, with linear interpolation across the Ki columns, and then gives
 * Pp, Qp, Sp and the current.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>Строка формы Ф636-92: группа одинаковых ЭП (n, pн, Ки, cos φ) и её производные.</summary>
public sealed record RtmFormRow(string Name, int N, double Pn1, double Ki, double Cos)
{
    public double Pn => N * Pn1;
    /// <summary>
    /// tg φ is 0 when cos is 1 or outside (0; 1), so such rows add no reactive power.
    /// </summary>
    public double Tg => Cos > 0 && Cos < 1 ? Math.Sqrt(1 - Cos * Cos) / Cos : 0;
    public double KiPn => Ki * Pn;
    public double KiPnTg => KiPn * Tg;
    public double NPn2 => N * Pn1 * Pn1;
}

/// <summary>Итог узла по РТМ 36.18.32.4-92.</summary>
public sealed record RtmFormTotal(int N, double SumPn, double SumKiPn, double SumKiPnTg, double SumNPn2,
    double GroupKi, int Neff, double Kr, double Pp, double Qp, double Sp, double Ip);

public sealed record RtmFormResult(string NodeName, IReadOnlyList<RtmFormRow> Rows, RtmFormTotal Total,
    bool TrunkLine, bool SinglePhase, string? Note);

/// <summary>
/// Расчёт нагрузок по РТМ 36.18.32.4-92 (форма Ф636-92): nэ = (ΣPн)²/Σnpн², Кр по табл. 1
/// (сети до 1 кВ, T0 = 10 мин) или табл. 2 (магистрали, шины ТП, T0 = 2,5 ч), Pр = Кр·ΣКиPн.
/// </summary>
public static class RtmFormBuilder
{
    /// <summary>
    /// Ki column headings shared by both tables; each table row has one value per column.
    /// </summary>
    private static readonly double[] KiCols = [0.1, 0.15, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8];

    /// <summary>
    /// Row keys of table 1, one per row of T1.
    /// </summary>
    private static readonly int[] T1N = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20,
        21, 22, 23, 24, 25, 30, 35, 40, 45, 50, 60, 70, 80, 90, 100];

    private static readonly double[][] T1 =
    [
        [8.00, 5.33, 4.00, 2.67, 2.00, 1.60, 1.33, 1.14, 1.0], [6.22, 4.33, 3.39, 2.45, 1.98, 1.60, 1.33, 1.14, 1.0],
        [4.05, 2.89, 2.31, 1.74, 1.45, 1.34, 1.22, 1.14, 1.0], [3.24, 2.35, 1.91, 1.47, 1.25, 1.21, 1.12, 1.06, 1.0],
        [2.84, 2.09, 1.72, 1.35, 1.16, 1.16, 1.08, 1.03, 1.0], [2.64, 1.96, 1.62, 1.28, 1.14, 1.13, 1.06, 1.01, 1.0],
        [2.49, 1.86, 1.54, 1.23, 1.12, 1.10, 1.04, 1.0, 1.0], [2.37, 1.78, 1.48, 1.19, 1.10, 1.08, 1.02, 1.0, 1.0],
        [2.27, 1.71, 1.43, 1.16, 1.09, 1.07, 1.01, 1.0, 1.0], [2.18, 1.65, 1.39, 1.13, 1.07, 1.05, 1.0, 1.0, 1.0],
        [2.11, 1.61, 1.35, 1.10, 1.06, 1.04, 1.0, 1.0, 1.0], [2.04, 1.56, 1.32, 1.08, 1.05, 1.03, 1.0, 1.0, 1.0],
        [1.99, 1.52, 1.29, 1.06, 1.04, 1.01, 1.0, 1.0, 1.0], [1.94, 1.49, 1.27, 1.05, 1.02, 1.0, 1.0, 1.0, 1.0],
        [1.89, 1.46, 1.25, 1.03, 1.0, 1.0, 1.0, 1.0, 1.0], [1.85, 1.43, 1.23, 1.02, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.81, 1.41, 1.21, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.78, 1.39, 1.19, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.75, 1.36, 1.17, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.72, 1.35, 1.16, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.69, 1.33, 1.15, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.67, 1.31, 1.13, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.64, 1.30, 1.12, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.62, 1.28, 1.11, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.60, 1.27, 1.10, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.51, 1.21, 1.05, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.44, 1.16, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.40, 1.13, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.35, 1.10, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.30, 1.07, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.25, 1.03, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.20, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.16, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0], [1.13, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
        [1.10, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0],
    ];

    // Табл. 2: строки nэ 1, 2, 3, 4, 5, 6–8, 9–10, 10–25, 25–50, более 50; столбец 0,7 — и для Ки ≥ 0,7.
    private static readonly int[] T2N = [1, 2, 3, 4, 5, 8, 10, 25, 50, int.MaxValue];

    /// <summary>
    /// T2N holds the upper bound of each row's nэ range, and int.MaxValue closes the last one.
    /// </summary>
    private static readonly double[][] T2 =
    [
        [8.00, 5.33, 4.00, 2.67, 2.00, 1.60, 1.33, 1.14, 1.14], [5.01, 3.44, 2.69, 1.90, 1.52, 1.24, 1.11, 1.0, 1.0],
        [2.94, 2.17, 1.80, 1.42, 1.23, 1.14, 1.08, 1.0, 1.0], [2.28, 1.73, 1.46, 1.19, 1.06, 1.04, 1.0, 0.97, 0.97],
        [1.31, 1.12, 1.02, 1.0, 0.98, 0.96, 0.94, 0.93, 0.93], [1.20, 1.0, 0.96, 0.95, 0.94, 0.93, 0.92, 0.91, 0.91],
        [1.10, 0.97, 0.91, 0.90, 0.90, 0.90, 0.90, 0.90, 0.90], [0.80, 0.80, 0.80, 0.85, 0.85, 0.85, 0.90, 0.90, 0.90],
        [0.75, 0.75, 0.75, 0.75, 0.75, 0.80, 0.85, 0.85, 0.85], [0.65, 0.65, 0.65, 0.70, 0.70, 0.75, 0.80, 0.80, 0.80],
    ];

    /// <summary>Допустимая неравномерность однофазных ЭП по фазам, % (РТМ 36.18.32.4-92).</summary>
    public const double SinglePhaseImbalancePercent = 15;

    /// <summary>Кр по табл. 1 (<paramref name="trunk"/> = false; промежуточное nэ — по меньшему) или табл. 2; между столбцами Ки — линейно.</summary>
    public static double Kr(int neff, double ki, bool trunk)
    {
        // nэ below 1, including the 0 that Build passes for an empty node, is treated as 1.
        if (neff < 1) neff = 1;
        double[] row;
        // Table 2 takes the first row whose upper bound is at least nэ, for example nэ = 7 picks
        // bound 8. Table 1 gives 1.0 above 100 and otherwise takes the last key not above nэ, for
        // example 27 picks the row for 25.
        if (trunk) row = T2[Array.FindIndex(T2N, n => neff <= n)];
        else if (neff > T1N[^1]) return 1.0;
        else row = T1[Array.FindLastIndex(T1N, n => n <= neff)];
        if (ki <= KiCols[0]) return row[0];
        if (ki >= KiCols[^1]) return row[^1];
        int i = Array.FindIndex(KiCols, k => ki <= k);
        // Example: Ki = 0.25 gives i = 3 and t = 0.5, so on table 1 row 1 the result is 4.00 +
        // 0.5·(2.67 − 4.00) = 3.335.
        double t = (ki - KiCols[i - 1]) / (KiCols[i] - KiCols[i - 1]);
        return row[i - 1] + t * (row[i] - row[i - 1]);
    }

    /// <summary>
    /// Ki comes from the receiver, then from its category's default, then 1.0; cos falls back the
    /// same way, with 0.85 last.
    /// </summary>
    private static double KiOf(ElectricalReceiver r) => r.UtilizationFactor ?? r.Category?.DefaultUtilizationFactor ?? 1.0;

    private static double CosOf(ElectricalReceiver r) => r.PowerFactor ?? r.Category?.PowerFactorFor(r.PowerKw) ?? 0.85;

    /// <param name="autoSixPlaces">Узел уровня магистрали/объекта: Кр по табл. 2, Qр = Кр·ΣКиPнtgφ.</param>
    public static RtmFormResult Build(string nodeName, IReadOnlyList<ElectricalReceiver> receivers,
        bool autoSixPlaces = false, bool threePhase = true, Func<ElectricalReceiver, PhaseLeg>? phaseOf = null)
    {
        // Reserve receivers and those with zero power or quantity are excluded.
        var eps = receivers.Where(r => !r.IsReserve && r.PowerKw > 0 && r.Quantity > 0).ToList();
        string? note = null;
        double scale = 1.0;
        // The single-phase spread is only checked in a three-phase node.
        var single = threePhase ? eps.Where(r => r.PhaseCount < 3).ToList() : [];
        double pSingle = single.Sum(r => r.TotalPowerKw);
        if (pSingle > 0 && phaseOf != null)
        {
            var legs = new double[3];
            foreach (var r in single)
            {
                var leg = phaseOf(r);
                // Receivers without a definite leg are spread equally over all three legs.
                if (leg is PhaseLeg.L1 or PhaseLeg.L2 or PhaseLeg.L3) legs[(int)leg] += r.TotalPowerKw;
                else for (int k = 0; k < 3; k++) legs[k] += r.TotalPowerKw / 3;
            }
            double total = eps.Sum(r => r.TotalPowerKw);
            // The spread is taken relative to the total power of all receivers. Example: legs 10,
            // 4, 4 kW, total 30 kW gives 20 % > 15 %, so scale = 3·10/18 ≈ 1.667, and the 18 kW of
            // single-phase power becomes 30 kW.
            double imb = (legs.Max() - legs.Min()) / total * 100;
            if (imb > SinglePhaseImbalancePercent)
            {
                scale = 3 * legs.Max() / pSingle;
                note = $"Однофазные ЭП распределены по фазам с неравномерностью {imb:0.#} % > {SinglePhaseImbalancePercent:0} %: "
                    + $"Pн эквивалентной трёхфазной группы принята равной утроенной мощности наиболее загруженной фазы, {3 * legs.Max():0.##} кВт (РТМ 36.18.32.4-92).";
            }
        }

        // Receivers with the same name, power, Ki, cos and single-phase flag become one row with
        // their quantities summed; only single-phase rows are scaled.
        var rows = eps
            .GroupBy(r => (r.Name, r.PowerKw, Ki: KiOf(r), Cos: CosOf(r), Single: threePhase && r.PhaseCount < 3))
            .Select(g => new RtmFormRow(g.Key.Name, g.Sum(r => r.Quantity), g.Key.Single ? g.Key.PowerKw * scale : g.Key.PowerKw,
                g.Key.Ki, g.Key.Cos))
            .ToList();

        int n = rows.Sum(r => r.N);
        double sumPn = rows.Sum(r => r.Pn), sumKiPn = rows.Sum(r => r.KiPn), sumKiPnTg = rows.Sum(r => r.KiPnTg);
        double sumNPn2 = rows.Sum(r => r.NPn2);
        double ki = sumPn > 0 ? sumKiPn / sumPn : 0;
        // Example: four 10 kW units and one 30 kW unit give 70²/1300 ≈ 3.77, so nэ = 3. The result
        // is clamped to [1, n], and it is 0 when there is no power.
        int neff = sumNPn2 > 0 ? Math.Clamp((int)Math.Floor(sumPn * sumPn / sumNPn2 + 1e-9), 1, Math.Max(1, n)) : 0;
        double kr = n == 0 ? 0 : Kr(neff, ki, autoSixPlaces);
        double pp = kr * sumKiPn;
        double pMax = rows.Count == 0 ? 0 : rows.Max(r => r.Pn1);
        // Pp is never below the largest single unit's power, which may already be scaled.
        if (n > 0 && pp < pMax) pp = pMax;
        // Off the trunk level, reactive load is multiplied by 1.1 when nэ ≤ 10; at trunk level it
        // is multiplied by Kr.
        double qp = autoSixPlaces ? kr * sumKiPnTg : neff <= 10 ? 1.1 * sumKiPnTg : sumKiPnTg;
        double sp = Math.Sqrt(pp * pp + qp * qp);
        double ip = threePhase ? sp / (Math.Sqrt(3) * Mains.LineKv) : sp / Mains.PhaseKv;
        var t = new RtmFormTotal(n, sumPn, sumKiPn, sumKiPnTg, sumNPn2, ki, neff, kr, pp, qp, sp, ip);
        // SinglePhase is simply the inverse of the threePhase argument.
        return new RtmFormResult(nodeName, rows, t, autoSixPlaces, !threePhase, note);
    }
}
