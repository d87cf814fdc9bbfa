/*
 * Builds the calculation protocol as a flat list of check rows. Each group with receivers, or
 * feeding a panel, gets rows for cable ampacity, overload protection, starting currents, voltage
 * drop and short-circuit disconnection. Each panel gets rows for its incoming breaker, selectivity
 * and phase imbalance, and an optional plug-in adds plan rows. Calculator exceptions are caught,
 * and the row then uses a stored value or becomes NoData. At the end, per-panel and overall
 * conclusion rows are added, and all rows are sorted by level and renumbered from 1.
 */
using System.Globalization;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Детальный протокол расчёта: по каждой группе — сечение, перегрузка, пуск, потеря напряжения,
/// отключение при КЗ; по щитам — ввод, селективность, фазы; проверки по плану и выводы.
/// </summary>
public static class Protocol
{
    public const string Conclusion = "ВЫВОД";

    /// <summary>
    /// Indexed by the level argument of Add; entries 0–4 are group checks, 5 is the plan section, 6
    /// panels, 7 conclusions.
    /// </summary>
    private static readonly string[] Levels =
    [
        "1. Сечение по нагреву", "2. Защита от перегрузки", "3. Пуск", "4. Потеря напряжения",
        "5. Отключение при КЗ", BundleChecks.Section, "7. Щиты", Conclusion,
    ];

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Проверки совместной прокладки по плану (подключает плагин).</summary>
    public static Func<IReadOnlyList<Panel>, DesignSettings, IEnumerable<(string, string, string, string, CheckStatus, string, string)>>? PlanRows { get; set; }

    /// <summary>
    /// Formats with the ru-RU culture, so decimals use a comma.
    /// </summary>
    private static string F(double v, string f = "0.#") => v.ToString(f, Ru);

    public static List<CheckRow> Build(IReadOnlyList<Panel> panels, SupplyData? supply, DesignSettings design,
        IReadOnlyList<ElectricalReceiver>? receivers, CalculationMethod method)
    {
        var rows = new List<CheckRow>();
        void Add(int level, string obj, string check, string value, string req, CheckStatus st, string norm, string note = "")
            => rows.Add(new CheckRow(level, Levels[level], obj, check, value, req, st, norm, note));
        var loads = new HierarchicalLoads(panels, receivers, method);
        ScNetwork? net = null;
        // If the network cannot be built, net stays null and the short-circuit checks get no bus.
        try { net = ScNetwork.Build(panels, supply, ScOptions.From(design)); } catch (Exception) { }

        foreach (var p in panels)
        {
            foreach (var g in p.Groups.OrderBy(x => x.GroupNumber))
            {
                // Empty groups are skipped unless they feed another panel.
                if (g.Receivers.Count == 0 && !loads.Tree.FeedsPanel(g)) continue;
                string obj = $"{p.Name} гр.{g.GroupNumber}";
                double ip;
                // If the hierarchical load throws, the group's stored current is used instead.
                try { ip = loads.Group(g).CurrentA; } catch (Exception) { ip = g.CalculatedCurrentA; }
                bool three = loads.IsThreePhase(g);
                // Parallel cable count is at least 1.
                double? iz = g.CableSectionMm2 is { } s
                    ? CableSelector.GetAllowedCurrent(s, three, false, g.CableType, Math.Max(1, g.CableParallel)) : null;
                string cable = g.CableSectionMm2 is { } sec ? $"{g.CableType} {F(sec, "0.##")} мм²" : g.CableType;

                Add(0, obj, "Iр ≤ Iдоп кабеля " + cable, "Iр = " + F(ip) + " А",
                    iz is { } a0 ? "Iдоп = " + F(a0) + " А" : "сечение не задано или нет в справочнике",
                    iz is { } a1 ? (ip <= a1 + 1e-9 ? CheckStatus.Pass : CheckStatus.Fail) : CheckStatus.NoData,
                    "ПУЭ 1.3.2, 1.3.10 (" + CableSelector.SourceText + ")");

                if (g.BreakerCurrentA is not { } inA)
                {
                    Add(1, obj, "Iр ≤ Iн ≤ Iдоп", "Iр = " + F(ip) + " А", "автомат не задан", CheckStatus.NoData, "ПУЭ 3.1.10, 3.1.11");
                }
                else
                {
                    Add(1, obj, "Iр ≤ Iн ≤ Iдоп", $"Iр = {F(ip)} А, Iн = {inA} А" + (iz is { } a2 ? $", Iдоп = {F(a2)} А" : ""),
                        "Iр ≤ Iн ≤ Iдоп",
                        iz is not { } a3 ? CheckStatus.NoData : ip <= inA + 1e-9 && inA <= a3 + 1e-9 ? CheckStatus.Pass : CheckStatus.Fail,
                        "ПУЭ 3.1.10, 3.1.11");
                    BreakerRequirement? req = null;
                    try { req = loads.Requirement(g); } catch (Exception) { }
                    Add(2, obj, "Iн по пусковым токам", "Iн = " + inA + " А", req is { } q0 ? "Iн ≥ " + F(q0.MinRatingA) + " А" : "требование не определено",
                        req is not { } q1 ? CheckStatus.NoData : inA + 1e-9 >= q1.MinRatingA ? CheckStatus.Pass : CheckStatus.Fail, "ПУЭ 3.1.4", req?.Basis ?? "");
                }

                double? du = null;
                // A computed drop takes precedence; the stored value is used when it returns null
                // or throws.
                try { du = GroupLineCalculator.VoltageDropPercent(g) ?? g.VoltageDropPercent; } catch (Exception) { du = g.VoltageDropPercent; }
                double lim = design.DuLimit(g);
                if (du is { } d)
                {
                    // Example: group 1.5 % + upstream 2.0 % + external 0.5 % = 4.0 %, which passes
                    // a 5 % limit.
                    double total = d + p.UpstreamVoltageDropPercent + (p.ExternalVoltageDrop?.Total ?? 0);
                    Add(3, obj, "ΔU от источника до приёмника", $"ΔU = {F(total, "0.##")} % (группа {F(d, "0.##")} %)",
                        "ΔU ≤ " + F(lim) + " %", total <= lim + 1e-9 ? CheckStatus.Pass : CheckStatus.Fail, "ГОСТ 32144-2013");
                }
                else Add(3, obj, "ΔU от источника до приёмника", "длина линии не задана", "ΔU ≤ " + F(lim) + " %", CheckStatus.NoData, "ГОСТ 32144-2013");

                ShortCircuitCheck? sc = null;
                try { sc = ShortCircuitCalculator.CheckGroup(g, out _, net?.Buses.GetValueOrDefault(p.Id), p.Name); } catch (Exception) { }
                if (sc != null)
                    Add(4, obj, "Ik1 в конце линии ≥ тока срабатывания", "Ik1 = " + F(sc.IkA, "0") + " А", "≥ " + F(sc.RequiredA, "0") + " А",
                        sc.Ok ? CheckStatus.Pass : CheckStatus.Fail, sc.ByGost ? "ПУЭ 1.7.79; ГОСТ 28249-93" : "ПУЭ 1.7.79, табл. 1.7.1", sc.Text);
                else
                    Add(4, obj, "Ik1 в конце линии ≥ тока срабатывания", "нет данных (сечение, длина, автомат или источник)", "", CheckStatus.NoData, "ПУЭ 1.7.79");
            }

            if (p.IncomingBreakerCurrentA is { } inc)
                Add(6, p.Name, "Вводной аппарат", $"Iр = {F(p.CalculatedCurrentA)} А, Iн = {inc} А", "Iн ≥ Iр",
                    inc + 1e-9 >= p.CalculatedCurrentA ? CheckStatus.Pass : CheckStatus.Fail, "ПУЭ 3.1.10");
            // Selectivity needs both an incoming breaker and a largest group breaker; a problem
            // produces Warning, not Fail.
            if (p.IncomingBreakerCurrentA != null && BreakerSelector.MaxGroupBreaker(p) is { } maxG)
            {
                string? w = BreakerSelector.SelectivityWarning(p);
                Add(6, p.Name, "Селективность ввода и групп", $"ввод {p.IncomingBreakerCurrentA} А, группа {maxG} А",
                    "ввод на 2 ступени выше", w == null ? CheckStatus.Pass : CheckStatus.Warning, "ПУЭ 3.1.8", w ?? "");
            }
            if (p.IsThreePhase && p.Groups.Count > 0)
                Add(6, p.Name, "Неравномерность нагрузки фаз", F(p.PhaseImbalancePercent) + " %", "≤ " + F(p.PhaseImbalanceLimitPercent) + " %",
                    p.PhaseImbalanceExceeded ? CheckStatus.Warning : CheckStatus.Pass, "СП 256.1325800.2016");
        }

        // Tuple fields map as object, check, value, requirement, status, note and basis; Add takes
        // the basis before the note.
        if (PlanRows != null)
            foreach (var (id, sheet, obj, reading, st, note, basis) in PlanRows(panels, design))
                Add(5, id, sheet, obj, reading, st, basis, note);

        // Snapshot taken before the summaries are added, so neither panel summaries nor the object
        // summary count other summary rows.
        var checks = rows.OrderBy(r => r.Order).ToList();
        foreach (var p in panels)
        {
            // Rows belong to a panel by exact name or by the ordinal prefix "name гр.", so plan
            // rows whose id equals the panel name count too.
            var own = checks.Where(r => r.Object == p.Name || r.Object.StartsWith(p.Name + " гр.", StringComparison.Ordinal)).ToList();
            if (own.Count > 0) Add(7, p.Name, "Итог по щиту", Summary(own), "все условия выполнены", Verdict(own), "");
        }
        Add(7, "Объект", "Итог протокола", Summary(checks), "все условия выполнены", Verdict(checks), "");
        // OrderBy is stable, so rows within one level keep insertion order before being numbered
        // 1..n.
        return rows.OrderBy(r => r.Order).Select((r, i) => r with { Order = i + 1 }).ToList();
    }

    /// <summary>
    /// Priority is Fail, then NoData, then Warning; every other status, including Assumption and
    /// Info, counts as Pass, and an empty list gives Pass.
    /// </summary>
    private static CheckStatus Verdict(IReadOnlyList<CheckRow> rows)
        => rows.Any(r => r.Status == CheckStatus.Fail) ? CheckStatus.Fail
            : rows.Any(r => r.Status == CheckStatus.NoData) ? CheckStatus.NoData
            : rows.Any(r => r.Status == CheckStatus.Warning) ? CheckStatus.Warning : CheckStatus.Pass;

    /// <summary>Сводка по статусам (строки выводов не считаются).</summary>
    public static string Summary(IReadOnlyList<CheckRow> rows)
    {
        // Conclusion rows are excluded by their level heading, so summaries never count other
        // summaries.
        var c = rows.Where(r => r.Level != Conclusion).ToList();
        int N(CheckStatus s) => c.Count(r => r.Status == s);
        string s = $"проверок {c.Count}: выполнено {N(CheckStatus.Pass)}, не выполнено {N(CheckStatus.Fail)}, "
            + $"предупреждений {N(CheckStatus.Warning)}, нет данных {N(CheckStatus.NoData)}";
        // Info and NotApplicable rows are counted in the total but have no bucket of their own.
        if (N(CheckStatus.Assumption) > 0) s += $", допущений {N(CheckStatus.Assumption)}";
        return s;
    }
}
