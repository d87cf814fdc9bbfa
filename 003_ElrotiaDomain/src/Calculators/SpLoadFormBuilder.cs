/*
 * Builds the load sheet of one node by the СП method. SpNode composes the receivers into parts and
 * adjustments. Each part becomes a row with its own S and current, and each adjustment becomes a
 * row with only ΔP and ΔQ. Totals come from the node itself, not from summing rows. The per-phase
 * currents are always computed from the leg powers, and the total current is raised to the largest
 * of them only when phase data exist and the design setting asks for it.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>Строка ведомости нагрузок: Pн — установленная мощность позиции, Pр = Pн·Кс.</summary>
public sealed record SpLoadRow(string Name, int N, double Pinst, double Ks, double Cos, double Tg,
    double Pp, double Qp, double Sp, double Ip, string Source);

/// <summary>Итог ведомости; при <see cref="ByMaxPhase"/> ток — по наиболее загруженной фазе.</summary>
public sealed record SpLoadTotal(double Pinst, double Pp, double Qp, double Sp, double Cos, double Ip,
    double L1, double L2, double L3, double ThreePhaseKw, bool ByMaxPhase, double IL1, double IL2, double IL3,
    double ImbalanceLimit)
{
    /// <summary>
    /// Exceeded only when strictly above the limit.
    /// </summary>
    public double Imbalance => PhaseImbalance.PercentByCurrent(L1, L2, L3, ThreePhaseKw);
    public bool ImbalanceExceeded => Imbalance > ImbalanceLimit;
}

public sealed record SpLoadResult(string NodeName, IReadOnlyList<SpLoadRow> Rows, SpLoadTotal Total);

/// <summary>Ведомость расчётных нагрузок узла по СП 4.04.04-2023 (позиции узла <see cref="SpNode"/>).</summary>
public static class SpLoadFormBuilder
{
    public const string RefSuffix = " - приёмники справочного метода";
    public const string SummaryNameRef = "Итого по приёмникам справочного метода";
    public const string SummaryNameWhole = "Итого по щиту";

    /// <summary>Ссылка на таблицу коэффициентов спроса.</summary>
    public static string DemandTableSource(DemandTableType t) => t switch
    {
        DemandTableType.AlwaysOne => "Кс = 1",
        DemandTableType.Table73_WaterHeaters => "СП 4.04.04-2023, табл. 7.3",
        DemandTableType.Table79_Lifts => "СП 4.04.04-2023, табл. 7.9",
        DemandTableType.Table710_HVAC or DemandTableType.Table710_ThermalGroup2 => DemandTable710.Source,
        DemandTableType.Formula710_Heating => "СП 4.04.04-2023, п. 7.10",
        DemandTableType.Table712_Sockets => "СП 4.04.04-2023, табл. 7.12",
        DemandTableType.Table714_Dishwashers => "СП 4.04.04-2023, табл. 7.14",
        DemandTableType.Table715_CateringHeat => "СП 4.04.04-2023, табл. 7.15",
        DemandTableType.Table716_ProcessGroupA or DemandTableType.Table716_ProcessGroupB => "СП 4.04.04-2023, табл. 7.16",
        _ => "Кс категории",
    };

    /// <summary>
    /// Always uses the three-phase formula at line voltage.
    /// </summary>
    private static double Ip(double sp) => sp / (Math.Sqrt(3) * Mains.LineKv);

    /// <param name="l1">Мощности фаз щита, кВт (0 — ток по симметричной нагрузке).</param>
    /// <param name="limitPercent">Допустимая неравномерность фаз, %.</param>
    /// <param name="threePhaseKw">Трёхфазная доля мощности на фазу, кВт.</param>
    public static SpLoadResult Build(string nodeName, IEnumerable<ElectricalReceiver> receivers,
        double l1, double l2, double l3, double limitPercent, double threePhaseKw, bool catering)
    {
        var eps = receivers.ToList();
        var node = SpNode.Compose(eps, SpLevel.Node, catering);
        var rows = new List<SpLoadRow>();
        foreach (var p in node.Parts)
        {
            double sp = Math.Sqrt(p.Pp * p.Pp + p.Qp * p.Qp);
            // tg φ is 0 for cos equal to 1 or outside (0; 1).
            double tg = p.Cos > 0 && p.Cos < 1 ? Math.Tan(Math.Acos(p.Cos)) : 0;
            rows.Add(new SpLoadRow(p.Name, p.N, p.Pinst, p.Ks, p.Cos, tg, p.Pp, p.Qp, sp, Ip(sp), p.Source));
        }
        foreach (var a in node.Adjusts)
        {
            double sp = Math.Sqrt(a.DeltaP * a.DeltaP + a.DeltaQ * a.DeltaQ);
            // Adjustment rows carry zero installed power, so the installed total comes only from
            // parts.
            rows.Add(new SpLoadRow(a.Name, 0, 0, 0, 0, 0, a.DeltaP, a.DeltaQ, sp, Ip(sp), ""));
        }
        // Total P and Q are taken from the node, not from the row sums.
        double pp = node.Pp, qp = node.Qp, s = Math.Sqrt(pp * pp + qp * qp);
        double ip = Ip(s);
        double avg = (l1 + l2 + l3) / 3;
        // Zero leg powers turn off the by-phase current even when the setting is on.
        bool byMax = avg > 0 && DesignSettings.Current.PanelCurrentByMaxPhase;
        double i1 = PhaseImbalance.PhaseCurrent(ip, l1, avg, threePhaseKw);
        double i2 = PhaseImbalance.PhaseCurrent(ip, l2, avg, threePhaseKw);
        double i3 = PhaseImbalance.PhaseCurrent(ip, l3, avg, threePhaseKw);
        // The current can only rise above the symmetric value, never fall below it.
        if (byMax) ip = Math.Max(ip, Math.Max(i1, Math.Max(i2, i3)));
        // Power factor defaults to 1 when S is zero.
        var total = new SpLoadTotal(rows.Sum(r => r.Pinst), pp, qp, s, s > 0 ? pp / s : 1.0, ip,
            l1, l2, l3, threePhaseKw, byMax, i1, i2, i3, limitPercent);
        return new SpLoadResult(nodeName, rows, total);
    }
}
